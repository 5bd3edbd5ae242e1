using System.Text.Json.Nodes;

namespace Galvaza.Shared.AI.Tools;

/// <summary>
/// The tools offered to models, by name.
/// </summary>
public sealed class AiToolRegistry
{
    private readonly Dictionary<string, AiTool> _tools = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the registered tools.
    /// </summary>
    public IEnumerable<AiTool> Tools => _tools.Values;

    /// <summary>
    /// Registers a tool, replacing one of the same name.
    /// </summary>
    public void Register(AiTool tool)
    {
        ArgumentNullException.ThrowIfNull(tool);
        _tools[tool.Name] = tool;
    }

    /// <summary>
    /// The tools in the OpenAI function format.
    /// </summary>
    public JsonArray ExportOpenAiFunctionSchemas() =>
        new(_tools.Values.Select(tool => (JsonNode)new JsonObject
        {
            ["type"] = "function",
            ["function"] = CreateDeclaration(tool)
        }).ToArray());

    /// <summary>
    /// The tools in the Gemini format: one entry holding all function declarations.
    /// </summary>
    public JsonArray ExportGeminiToolSchemas() =>
        new(new JsonObject
        {
            ["functionDeclarations"] = new JsonArray(_tools.Values.Select(tool => (JsonNode)CreateDeclaration(tool)).ToArray())
        });

    /// <summary>
    /// Runs the named tool. An unknown tool or a failing handler gives a result that says so, so
    /// the model can go on.
    /// </summary>
    public async Task<AiToolCallResult> ExecuteToolCallAsync(AiToolCallRequest request, CancellationToken cancellationToken = default)
    {
        if (!_tools.TryGetValue(request.ToolName, out var tool))
        {
            return new AiToolCallResult { Result = $"Error: unknown tool '{request.ToolName}'." };
        }

        try
        {
            return new AiToolCallResult { Result = await tool.Handler(request.Arguments, cancellationToken) };
        }
        catch (Exception ex)
        {
            return new AiToolCallResult { Result = $"Error: tool '{tool.Name}' failed: {ex.Message}" };
        }
    }

    private static JsonObject CreateDeclaration(AiTool tool) => new()
    {
        ["name"] = tool.Name,
        ["description"] = tool.Description,
        ["parameters"] = tool.Parameters.DeepClone()
    };
}
