/*
 * Tests the supporting services: scratch files saved by an engine, AiRequestMonitor's feedback and
 * timeout handling, GroqRateLimiter's sliding window, AddGalvazaAi service registration,
 * tool-registry error handling, and image data URLs. Apart from the registration test, which
 * builds a ServiceProvider, each test constructs its service directly.
 */
using System.Diagnostics;
using Galvaza.Shared.AI.Engines;
using Galvaza.Shared.AI.Helpers;
using Galvaza.Shared.AI.Models;
using Galvaza.Shared.AI.Scratch;
using Galvaza.Shared.AI.Services;
using Galvaza.Shared.AI.Settings;
using Galvaza.Shared.AI.Tools;
using Microsoft.Extensions.DependencyInjection;
using static Galvaza.Shared.AI.Tests.TestEnvironment;

namespace Galvaza.Shared.AI.Tests;

/// <summary>
/// Scratch files, the request monitor, the rate limiter, DI registration and image content.
/// </summary>
public class ServicesTests
{
    /// <summary>
    /// Keeps every progress report so the test can compare the exact strings the monitor sent.
    /// </summary>
    private sealed class Recorder : IProgress<string>
    {
        public List<string> Reports { get; } = [];

        public void Report(string value) => Reports.Add(value);
    }

    /// <summary>
    /// An empty handler, used only to check that the same instance reaches the manager.
    /// </summary>
    private sealed class CallbackHandler : IUserCallbackHandler;

    [Fact]
    public async Task ScratchFilesAreSavedIndexedAndCleared()
    {
        // The name ScratchProbe gives this engine its own scratch directory and index. One text
        // call is expected to save a single file there containing the prompt.
        var engine = new OpenAiCompatibleEngine(new AiEngineSettings { EngineName = "ScratchProbe", EndpointUrl = StubUrl, ApiKey = "k", Models = ["m"] });
        var directory = AiScratchManager.GetScratchDirectory("ScratchProbe");

        await engine.GenerateTextAsync(new AiRequest { Prompt = "keep this" });
        var item = Assert.Single(AiScratchManager.LoadIndex("ScratchProbe").Files);
        Assert.Contains("keep this", File.ReadAllText(Path.Combine(directory, item.FileName)));
        // The index records the file's real size on disk.
        Assert.Equal(new FileInfo(Path.Combine(directory, item.FileName)).Length, item.FileSizeBytes);

        // Saves of different files at the same time each keep their index entry.
        await Task.WhenAll(Enumerable.Range(0, 16).Select(n => Task.Run(() => AiScratchManager.SaveScratchFileAsync("ScratchProbe", $"same-time-{n}.txt", "x", "test"))));
        Assert.Equal(17, AiScratchManager.LoadIndex("ScratchProbe").Files.Count);

        // Clearing deletes the saved files but keeps index.json, and the index it holds is empty.
        AiScratchManager.ClearScratchDirectory("ScratchProbe");
        Assert.Equal(["index.json"], Directory.GetFiles(directory).Select(Path.GetFileName));
        Assert.Empty(AiScratchManager.LoadIndex("ScratchProbe").Files);
        // A file name that climbs out of the directory is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => AiScratchManager.SaveScratchFileAsync("ScratchProbe", "../escape.txt", "x", "test"));
    }

    [Fact]
    public async Task MonitorPassesTheResultAndReportsFeedback()
    {
        var recorder = new Recorder();
        var monitor = new AiRequestMonitor(recorder);

        // RunAsync passes a cancellation token to the work and returns the work's result. Each
        // feedback report reaches the progress sink with the "AI: " prefix.
        var result = await monitor.RunAsync("Summary", async cancellationToken =>
        {
            monitor.ReportFeedback("thinking");
            await Task.Delay(10, cancellationToken);
            return 42;
        });

        Assert.Equal(42, result);
        Assert.Equal(["AI: thinking"], recorder.Reports);
    }

    [Fact]
    public async Task MonitorThrowsWhenFeedbackStopsPastTheTimeout()
    {
        var cancelled = false;
        var monitor = new AiRequestMonitor(new Recorder());

        // The work never reports feedback and waits forever. After the one-second feedback
        // timeout, the monitor cancels the token and throws TimeoutException; the cancelled flag
        // confirms the token fired.
        await Assert.ThrowsAsync<TimeoutException>(() => monitor.RunAsync("Summary", async cancellationToken =>
        {
            cancellationToken.Register(() => cancelled = true);
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return 0;
        }, feedbackTimeout: TimeSpan.FromSeconds(1)));
        Assert.True(cancelled);
    }

    [Fact]
    public async Task RateLimiterWaitsUntilTheOldestCallLeavesTheWindow()
    {
        // The limit is two calls per 500 ms, so the third call waits until the first is 500 ms
        // old. The 450 ms lower bound leaves room for timer slack.
        var limiter = new GroqRateLimiter(2, TimeSpan.FromMilliseconds(500));
        var watch = Stopwatch.StartNew();

        await limiter.WaitAsync();
        await limiter.WaitAsync();
        await limiter.WaitAsync();

        Assert.InRange(watch.ElapsedMilliseconds, 450, 5000);
    }

    [Fact]
    public void RegistrationResolvesManagerEnginesByKeyAndAll()
    {
        var handler = new CallbackHandler();
        using var provider = new ServiceCollection().AddGalvazaAi(userCallbackHandler: handler).BuildServiceProvider();

        var manager = provider.GetRequiredService<AiManager>();

        Assert.Same(handler, manager.UserCallbackHandler);
        Assert.Same(provider.GetRequiredService<AiToolRegistry>(), manager.ToolRegistry);
        // The engine resolved by its concrete type and by the key "Groq" is the same instance.
        Assert.Same(provider.GetRequiredService<GroqEngine>(), provider.GetRequiredKeyedService<IAiEngine>("Groq"));
        // Eleven distinct engine names among all registered IAiEngine services.
        Assert.Equal(11, provider.GetServices<IAiEngine>().Select(engine => engine.Name).Distinct().Count());
    }

    [Fact]
    public async Task ToolFailuresBecomeResultsAndANameIsRegisteredOnce()
    {
        var registry = new AiToolRegistry();
        registry.Register(new AiTool { Name = "clock", Handler = (_, _) => Task.FromResult("old") });
        // Registering "clock" a second time replaces the first entry. The failing result shows
        // that the later, throwing handler is the one that runs.
        registry.Register(new AiTool { Name = "clock", Handler = (_, _) => throw new InvalidOperationException("stopped") });

        // A throwing handler and an unknown tool name both come back as result text instead of an
        // exception.
        var failing = await registry.ExecuteToolCallAsync(new AiToolCallRequest { ToolName = "clock" });
        var unknown = await registry.ExecuteToolCallAsync(new AiToolCallRequest { ToolName = "weather" });

        Assert.Single(registry.Tools);
        Assert.Contains("stopped", failing.Result);
        Assert.Contains("unknown tool 'weather'", unknown.Result);
    }

    [Fact]
    public async Task ImageContentIsADataUrlOfASupportedType()
    {
        // The upper-case ".PNG" extension still maps to image/png, and the data URL carries the
        // file's bytes in base64; an unsupported extension such as .bmp throws
        // NotSupportedException.
        var path = TempFile(".PNG", [1, 2, 3]);

        Assert.Equal("data:image/png;base64,AQID", await AiImageContentHelper.ReadDataUrlAsync(path));
        Assert.Throws<NotSupportedException>(() => AiImageContentHelper.GetMimeType("photo.bmp"));
    }
}
