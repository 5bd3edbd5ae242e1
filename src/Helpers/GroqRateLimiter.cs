using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Galvaza.Shared.AI.Helpers;

/// <summary>
/// Sliding window rate limiter helper to prevent exceeding Groq's free tier request quotas.
/// </summary>
public sealed class GroqRateLimiter
{
    private readonly int _maxRequestsPerWindow;
    private readonly TimeSpan _windowDuration;
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly Queue<DateTimeOffset> _requestTimestamps = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="GroqRateLimiter"/> class.
    /// </summary>
    /// <param name="maxRequestsPerWindow">Maximum number of requests allowed within the time window (default: 20 requests/minute).</param>
    /// <param name="windowDuration">Time window duration (default: 1 minute).</param>
    public GroqRateLimiter(int maxRequestsPerWindow = 20, TimeSpan? windowDuration = null)
    {
        // Zero or negative limits fall back to 20 so the queue check can always admit a request.
        _maxRequestsPerWindow = maxRequestsPerWindow > 0 ? maxRequestsPerWindow : 20;
        _windowDuration = windowDuration ?? TimeSpan.FromMinutes(1);
    }

    /// <summary>
    /// Waits until a request can be safely executed without exceeding the rate limits.
    /// </summary>
    public async Task WaitAsync(CancellationToken cancellationToken = default)
    {
        // The loop re-checks after each delay because other callers may take the freed slot while
        // this one sleeps.
        while (true)
        {
            // The semaphore only guards the queue and is released before any delay, so waiting
            // callers never block others from checking.
            await _semaphore.WaitAsync(cancellationToken);

            TimeSpan waitTime = TimeSpan.Zero;

            try
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;

                // Remove timestamps that fall outside the sliding window
                while (_requestTimestamps.Count > 0 && (now - _requestTimestamps.Peek()) >= _windowDuration)
                {
                    // Timestamps are enqueued in time order, so stale ones always sit at the front
                    // and dequeuing stops at the first one still inside the window.
                    _requestTimestamps.Dequeue();
                }

                // If under the maximum threshold, register and proceed
                if (_requestTimestamps.Count < _maxRequestsPerWindow)
                {
                    _requestTimestamps.Enqueue(now);
                    break;
                }
                else
                {
                    // Calculate how long we must wait for the oldest request to drop out of the sliding window
                    DateTimeOffset oldestTimestamp = _requestTimestamps.Peek();
                    // With a one-minute window and the oldest request 45 seconds ago, the wait is
                    // 15 seconds.
                    waitTime = _windowDuration - (now - oldestTimestamp);
                }
            }
            finally
            {
                _semaphore.Release();
            }

            if (waitTime > TimeSpan.Zero)
            {
                // Cancellation during the delay throws out of the loop without registering a
                // timestamp.
                await Task.Delay(waitTime, cancellationToken);
            }
        }
    }
}
