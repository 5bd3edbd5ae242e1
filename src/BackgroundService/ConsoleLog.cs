namespace Galvaza.Shared.BackgroundService;

/// <summary>
/// Writes progress lines for the user to standard output.
/// </summary>
public sealed class ConsoleLog
{
    /// <summary>
    /// Gets the shared instance.
    /// </summary>
    public static ConsoleLog Instance { get; } = new();

    /// <summary>
    /// Writes one line to standard output.
    /// </summary>
    public void WriteLine(string message) => Console.WriteLine(message);
}
