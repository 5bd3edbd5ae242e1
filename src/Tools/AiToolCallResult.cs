namespace Galvaza.Shared.AI.Tools;

/// <summary>
/// The outcome of a tool call, handed back to the model.
/// </summary>
public sealed class AiToolCallResult
{
    /// <summary>
    /// Gets or sets the text returned to the model.
    /// </summary>
    public string Result { get; set; } = string.Empty;
}
