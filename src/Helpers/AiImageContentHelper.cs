using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Galvaza.Shared.AI.Helpers;

/// <summary>
/// Helper class for loading and preparing images for AI multimodal requests.
/// </summary>
public static class AiImageContentHelper
{
    /// <summary>
    /// Gets the MIME type string corresponding to the image file extension.
    /// </summary>
    /// <param name="imagePath">Target image path.</param>
    /// <returns>MIME type string.</returns>
    public static string GetMimeType(string imagePath)
    {
        // Only the extension is checked, lowercased so ".PNG" and ".png" both match; the file
        // contents are never inspected.
        string extension = Path.GetExtension(imagePath).ToLowerInvariant();

        // Unknown extensions throw NotSupportedException instead of falling back to a generic
        // type, so callers see an unsupported image before any bytes are read.
        return extension switch
        {
            ".png" => "image/png",
            ".jpg" => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => throw new NotSupportedException($"Image format '{extension}' is not supported for AI image analysis.")
        };
    }

    /// <summary>
    /// Reads an image file asynchronously and converts its contents into a Base64 string.
    /// </summary>
    /// <param name="imagePath">Physical target image path.</param>
    /// <param name="cancellationToken">Token to monitor for cancellation.</param>
    /// <returns>Task containing the Base64 encoded file content string.</returns>
    public static async Task<string> ReadBase64Async(string imagePath, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace paths throw here before any file access is attempted.
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);

        // The whole file is loaded into memory, and Base64 then grows it by about a third, so 3 MB
        // of bytes becomes 4 MB of text.
        byte[] imageBytes = await File.ReadAllBytesAsync(imagePath, cancellationToken);
        return Convert.ToBase64String(imageBytes);
    }

    /// <summary>
    /// Reads an image file asynchronously and formats it as a complete data URL string.
    /// </summary>
    /// <param name="imagePath">Physical target image path.</param>
    /// <param name="cancellationToken">Token to monitor for cancellation.</param>
    /// <returns>Task containing the data URL string.</returns>
    public static async Task<string> ReadDataUrlAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        // The MIME type is resolved first, so an unsupported extension fails without reading the
        // file.
        string mimeType = GetMimeType(imagePath);
        string base64 = await ReadBase64Async(imagePath, cancellationToken);
        return $"data:{mimeType};base64,{base64}";
    }
}
