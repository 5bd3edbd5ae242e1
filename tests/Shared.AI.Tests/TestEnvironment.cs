using System.Net;
using System.Runtime.CompilerServices;
using Galvaza.Shared.AI.Settings;
using ProviderStub;

namespace Galvaza.Shared.AI.Tests;

/// <summary>
/// Points XDG_CONFIG_HOME, where settings and scratch files go, at a temporary folder before any
/// test runs, and starts the providers' stand-in on loopback ports.
/// </summary>
internal static class TestEnvironment
{
    private static readonly Lazy<string> OpenStub = new(() => StartStub());
    private static readonly Lazy<string> GoodKeyStub = new(() => StartStub("--keys", "good"));

    public static string ConfigHome { get; } = Path.Combine(Path.GetTempPath(), "shared-ai-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>The stand-in, accepting every key.</summary>
    public static string StubUrl => OpenStub.Value;

    /// <summary>The stand-in, accepting only the key "good".</summary>
    public static string GoodKeyStubUrl => GoodKeyStub.Value;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(ConfigHome, recursive: true);
    }

    /// <summary>
    /// Loads stubs/settings.json pointed at <paramref name="stubUrl"/>; when engine names are given,
    /// only those stay enabled.
    /// </summary>
    public static AiSettings LoadStubSettings(string stubUrl, params string[] enabled)
    {
        var path = TempFile(".json");
        File.WriteAllText(path, File.ReadAllText("settings.json").Replace("http://127.0.0.1:5199", stubUrl.TrimEnd('/')));
        var settings = AiSettings.Load(path);
        if (enabled.Length > 0)
        {
            foreach (var engine in settings.GetAllEngineSettings())
            {
                engine.IsEnabled = enabled.Contains(engine.EngineName);
            }
        }

        return settings;
    }

    public static string TempFile(string extension, byte[]? bytes = null)
    {
        var path = Path.Combine(ConfigHome, Guid.NewGuid().ToString("N") + extension);
        if (bytes is not null)
        {
            File.WriteAllBytes(path, bytes);
        }

        return path;
    }

    private static string StartStub(params string[] args)
    {
        var app = StubServer.Create(["--urls", "http://127.0.0.1:0", .. args]);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    }
}

/// <summary>
/// Answers with the given replies in turn (the last one repeats) and records each request.
/// </summary>
internal sealed class ScriptedHandler(params (HttpStatusCode Status, string Body)[] replies) : HttpMessageHandler
{
    public List<(Uri Uri, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add((request.RequestUri!, request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken)));
        var (status, body) = replies[Math.Min(Requests.Count, replies.Length) - 1];
        return new HttpResponseMessage(status) { Content = new StringContent(body) };
    }

    public HttpClient Client() => new(this);
}
