namespace Galvaza.Shared.AI.Models;

/// <summary>
/// One message of a conversation sent to an AI engine.
/// </summary>
public sealed class AiMessage
{
    /// <summary>
    /// Gets or sets the role: "system", "user" or "assistant".
    /// </summary>
    public string Role { get; set; } = "user";

    /// <summary>
    /// Gets or sets the text of the message.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the attached images: file paths, data URIs or http(s) URLs.
    /// </summary>
    public List<string> Images { get; set; } = [];
}
