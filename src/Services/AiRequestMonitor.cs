using System.Diagnostics;

namespace Galvaza.Shared.AI.Services;

/// <summary>
/// Monitors AI request activity and reports status updates through progress while the request is running.
/// </summary>
public sealed class AiRequestMonitor(IProgress<string> progress)
{
    /// <summary>
    /// Example: with the 15 s heartbeat, silence is checked at about 15 s and 30 s, so a 30 s
    /// timeout fires on the second heartbeat.
    /// </summary>
    private static readonly TimeSpan FeedbackTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan CancellationGracePeriod = TimeSpan.FromSeconds(5);

    private IProgress<string> _progress = progress;
    private long _lastFeedbackTimestamp;

    /// <summary>
    /// Reports AI feedback and resets the watchdog timer.
    /// </summary>
    /// <param name="message"> The feedback message to report. </param>
    public void ReportFeedback(string message)
    {
        // The timestamp is written atomically because feedback may arrive on another thread while
        // RunAsync reads it.
        Interlocked.Exchange(ref _lastFeedbackTimestamp, Stopwatch.GetTimestamp());
        _progress?.Report("AI: " + message);
    }

    /// <summary>
    /// Runs an AI request and reports progress until completion, failure, or cancellation.
    /// </summary>
    /// <typeparam name="T"> The result type of the request. </typeparam>
    /// <param name="operation"> The operation name used in progress updates. </param>
    /// <param name="request"> The request to run. </param>
    /// <param name="cancellationToken"> The cancellation token. </param>
    /// <param name="feedbackTimeout"> The timeout for missing AI feedback. If null, defaults to <see cref="FeedbackTimeout"/>. </param>
    /// <returns> The result of the request. </returns>
    /// <exception cref="TimeoutException"> Thrown when the AI stops reporting feedback for too long. </exception>
    public async Task<T> RunAsync<T>(
        string operation,
        Func<CancellationToken, Task<T>> request,
        CancellationToken cancellationToken = default,
        TimeSpan? feedbackTimeout = null)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The clock is reset before starting so a previous run's last feedback does not count
        // against this one.
        Interlocked.Exchange(ref _lastFeedbackTimestamp, Stopwatch.GetTimestamp());
        var task = request(cts.Token);
        var elapsed = TimeSpan.Zero;
        var effectiveTimeout = feedbackTimeout ?? FeedbackTimeout;

        while (!task.IsCompleted)
        {
            // Each heartbeat creates a new delay; a timer that loses WhenAny is not cancelled and
            // simply expires.
            var heartbeat = Task.Delay(HeartbeatInterval);
            var completedTask = await Task.WhenAny(task, heartbeat);

            if (completedTask == heartbeat)
            {
                // Elapsed time is measured since the last feedback, not since the start, so each
                // ReportFeedback postpones the timeout.
                elapsed = StopwatchElapsed(Stopwatch.GetTimestamp() - Interlocked.Read(ref _lastFeedbackTimestamp));
                _progress?.Report($"{operation} läuft noch ({elapsed.TotalSeconds:0}s)...");

                // Timeouts are only noticed at heartbeat boundaries, so a 20 s timeout fires at
                // about 30 s.
                if (elapsed >= effectiveTimeout)
                {
                    // The request is cancelled before throwing so it does not keep running; it is
                    // not awaited afterwards.
                    await cts.CancelAsync();
                    throw new TimeoutException($"Die KI-Antwort für '{operation}' wurde nach {elapsed.TotalSeconds:0}s abgebrochen, weil keine Rückmeldung mehr kam.");
                }
            }
            else
            {
                // Awaiting here rethrows a fault or cancellation from the request immediately, so
                // the checks after the loop are rarely reached.
                _ = await task;
            }
        }

        if (task.IsCanceled)
        {
            // The caller's token is attached even when the cancellation came from the linked
            // source.
            throw new OperationCanceledException(cancellationToken);
        }

        if (task.IsFaulted)
        {
            _ = await task;
        }

        return await task;

        static TimeSpan StopwatchElapsed(long timestampDifference)
        {
            // Example: a difference equal to Stopwatch.Frequency gives 1.0 and thus 10,000,000
            // ticks, one second, whatever the timer resolution.
            var elapsedSeconds = timestampDifference / (double)Stopwatch.Frequency;
            return TimeSpan.FromTicks((long)(elapsedSeconds * TimeSpan.TicksPerSecond));
        }
    }
}
