using System.Text.Json.Nodes;
using Galvaza.Shared.AI.Tools;

namespace Galvaza.Shared.AI.Models;

/// <summary>
/// Describes a text generation request that every engine understands.
/// </summary>
public sealed class AiRequest
{
    /// <summary>
    /// Gets or sets the user prompt, used when <see cref="Messages"/> is empty.
    /// </summary>
    public string Prompt { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the optional system instruction.
    /// </summary>
    public string? SystemInstruction { get; set; }

    /// <summary>
    /// Gets or sets the conversation; when it holds messages, they replace <see cref="Prompt"/>.
    /// </summary>
    public List<AiMessage> Messages { get; set; } = [];

    /// <summary>
    /// Gets or sets the model; when blank, the engine's configured model is used.
    /// </summary>
    public string? Model { get; set; }

    /// <summary>
    /// Gets or sets the sampling temperature.
    /// </summary>
    public double Temperature { get; set; } = 0.7;

    /// <summary>
    /// Gets or sets the maximum number of tokens to generate.
    /// </summary>
    public int MaxTokens { get; set; } = 4096;

    /// <summary>
    /// Gets or sets the nucleus sampling value; null leaves the provider default.
    /// </summary>
    public double? TopP { get; set; }

    /// <summary>
    /// Gets or sets the JSON schema of the expected reply; when set, engines request JSON output.
    /// </summary>
    public JsonNode? ResponseSchema { get; set; }

    /// <summary>
    /// Gets or sets safety thresholds by category, matched case-insensitively.
    /// </summary>
    public Dictionary<string, string> SafetySettings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets or sets a value indicating whether the engine may call tools.
    /// </summary>
    public bool EnableTools { get; set; }

    /// <summary>
    /// Gets or sets the tools offered to the engine.
    /// </summary>
    public AiToolRegistry? ToolRegistry { get; set; }

    /// <summary>
    /// Gets the messages to send: a system message from <see cref="SystemInstruction"/> when set,
    /// then <see cref="Messages"/>, or a single user message holding <see cref="Prompt"/>.
    /// </summary>
    public List<AiMessage> GetEffectiveMessages()
    {
        var messages = new List<AiMessage>();
        if (!string.IsNullOrWhiteSpace(SystemInstruction))
        {
            messages.Add(new AiMessage { Role = "system", Content = SystemInstruction });
        }

        if (Messages.Count > 0)
        {
            messages.AddRange(Messages);
        }
        else
        {
            messages.Add(new AiMessage { Role = "user", Content = Prompt });
        }

        return messages;
    }
}
