namespace Galvaza.Shared.AI.Models;

/// <summary>
/// Features an AI engine supports. Engines combine the flags, and callers select engines whose
/// capabilities include every required flag.
/// </summary>
[Flags]
public enum AiCapabilities
{
    /// <summary>Plain text completion.</summary>
    TextGeneration = 1,

    /// <summary>Images attached to messages are understood.</summary>
    Vision = 2,

    /// <summary>The model can call registered tools.</summary>
    ToolCalling = 4,

    /// <summary>The reply can be forced to JSON.</summary>
    StructuredJson = 8,

    /// <summary>The model offers extended reasoning.</summary>
    Reasoning = 16,

    /// <summary>The engine generates images.</summary>
    ImageGeneration = 32
}
