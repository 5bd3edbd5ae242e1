namespace Galvaza.Shared.AI.Tools;

/// <summary>
/// A tool call requested by a model.
/// </summary>
public sealed class AiToolCallRequest
{
    /// <summary>
    /// Gets or sets the call id that the tool result refers to.
    /// </summary>
    public string CallId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the name of the tool to run.
    /// </summary>
    public string ToolName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the arguments: strings, JSON nodes or JSON arrays.
    /// </summary>
    public Dictionary<string, object?> Arguments { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
