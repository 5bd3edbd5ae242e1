using Galvaza.Shared.AI.Models;
using Galvaza.Shared.AI.Settings;

namespace Galvaza.Shared.AI.Engines;

/// <summary>
/// An AI provider behind the common API.
/// </summary>
public interface IAiEngine
{
    /// <summary>
    /// Gets the unique engine name.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the capabilities supported by the engine.
    /// </summary>
    AiCapabilities Capabilities { get; }

    /// <summary>
    /// Gets a value indicating whether the engine is free or local.
    /// </summary>
    bool IsFree { get; }

    /// <summary>
    /// Gets a value indicating whether the engine is enabled and has a key or endpoint.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Gets the engine settings.
    /// </summary>
    AiEngineSettings Settings { get; }

    /// <summary>
    /// Generates text.
    /// </summary>
    Task<AiResponse> GenerateTextAsync(AiRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates images.
    /// </summary>
    Task<AiImageResponse> GenerateImageAsync(AiImageRequest request, CancellationToken cancellationToken = default);
}
