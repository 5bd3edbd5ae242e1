namespace Galvaza.Shared.AI.Models;

/// <summary>
/// Result of an image generation request.
/// </summary>
public sealed class AiImageResponse
{
    /// <summary>
    /// Gets or sets a value indicating whether images were generated.
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Gets or sets the generated images.
    /// </summary>
    public List<byte[]> Images { get; set; } = [];

    /// <summary>
    /// Gets or sets the paths the images were saved to.
    /// </summary>
    public List<string> SavedPaths { get; set; } = [];

    /// <summary>
    /// Gets or sets the name of the engine that serviced the request.
    /// </summary>
    public string EngineName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the model used.
    /// </summary>
    public string ModelUsed { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the error message if the request failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Creates a successful image response.
    /// </summary>
    public static AiImageResponse Success(List<byte[]> images, string engineName, string modelUsed, List<string> savedPaths) =>
        new()
        {
            Images = images,
            SavedPaths = savedPaths,
            EngineName = engineName,
            ModelUsed = modelUsed,
            IsSuccess = true
        };

    /// <summary>
    /// Creates a failed image response.
    /// </summary>
    public static AiImageResponse Fail(string errorMessage, string engineName, string modelUsed = "") =>
        new()
        {
            ErrorMessage = errorMessage,
            EngineName = engineName,
            ModelUsed = modelUsed,
            IsSuccess = false
        };
}
