using System.Runtime.CompilerServices;

namespace Galvaza.Shared.AI.Tests;

/// <summary>
/// Points XDG_CONFIG_HOME, where settings and scratch files go, at a temporary folder before any
/// test runs.
/// </summary>
internal static class TestEnvironment
{
    public static string ConfigHome { get; } = Path.Combine(Path.GetTempPath(), "shared-ai-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }
}
