using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvaza.Shared.Json;

/// <summary>
/// Shared JSON options and helpers. Property names are read case-insensitively and enums are
/// written and read by name.
/// </summary>
public static class JSonHelper
{
    /// <summary>
    /// Indented output, used for files.
    /// </summary>
    public static JsonSerializerOptions Settings { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Single-line output, used for request payloads.
    /// </summary>
    public static JsonSerializerOptions Compact { get; } = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Deserializes <paramref name="json"/> into <typeparamref name="T"/>.
    /// </summary>
    public static T LoadFromJson<T>(this string json) => JsonSerializer.Deserialize<T>(json, Settings)!;

    /// <summary>
    /// Serializes <paramref name="value"/> by its runtime type; null options mean <see cref="Settings"/>.
    /// </summary>
    public static string SaveAsJson(this object value, JsonSerializerOptions? options = null) =>
        JsonSerializer.Serialize(value, value.GetType(), options ?? Settings);
}
