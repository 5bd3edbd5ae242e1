/*
 * One record of the scratch index, written and read with fixed JSON keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvaza.Shared.AI.Scratch;

/// <summary>
/// One saved scratch file as listed in index.json.
/// </summary>
public sealed class ScratchIndexItem
{
    /// <summary>
    /// Each JsonPropertyName pins its key, so renaming a property does not change the index.json
    /// format or stop existing files from loading.
    /// </summary>
    [JsonPropertyName("FileName")]
    public string FileName { get; set; } = string.Empty;

    [JsonPropertyName("Purpose")]
    public string Purpose { get; set; } = string.Empty;

    [JsonPropertyName("CreatedUtc")]
    public DateTime CreatedUtc { get; set; }

    [JsonPropertyName("FileSizeBytes")]
    public long FileSizeBytes { get; set; }

    [JsonPropertyName("Metadata")]
    public Dictionary<string, string> Metadata { get; set; } = new();
}
