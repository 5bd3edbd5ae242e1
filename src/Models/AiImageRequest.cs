namespace Galvaza.Shared.AI.Models;

/// <summary>
/// Describes an image generation request.
/// </summary>
public sealed class AiImageRequest
{
    /// <summary>
    /// Gets or sets the description of the image.
    /// </summary>
    public string Prompt { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the model; when blank, the engine's configured model is used.
    /// </summary>
    public string? Model { get; set; }

    /// <summary>
    /// Gets or sets how many images to generate.
    /// </summary>
    public int NumberOfImages { get; set; } = 1;

    /// <summary>
    /// Gets or sets the width that, with <see cref="Height"/>, gives the aspect ratio.
    /// </summary>
    public int Width { get; set; } = 1024;

    /// <summary>
    /// Gets or sets the height that, with <see cref="Width"/>, gives the aspect ratio.
    /// </summary>
    public int Height { get; set; } = 1024;

    /// <summary>
    /// Gets or sets the provider's image size, such as "1K" or "2K"; null leaves the default.
    /// </summary>
    public string? ImageSize { get; set; }

    /// <summary>
    /// Gets or sets an optional reference image.
    /// </summary>
    public byte[]? ReferenceImage { get; set; }
}
