using System.Text.Json.Nodes;

namespace Galvaza.Shared.AI.Tools;

/// <summary>
/// A tool that models may call.
/// </summary>
public sealed class AiTool
{
    /// <summary>
    /// Gets or sets the name the model calls the tool by.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets what the tool does, for the model.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the JSON schema of the arguments.
    /// </summary>
    public JsonObject Parameters { get; set; } = new() { ["type"] = "object", ["properties"] = new JsonObject() };

    /// <summary>
    /// Gets or sets the code that runs the tool and returns its result text.
    /// </summary>
    public required Func<IReadOnlyDictionary<string, object?>, CancellationToken, Task<string>> Handler { get; set; }
}
