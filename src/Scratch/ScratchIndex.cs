/*
 * Serialisable index of one engine's scratch files, holding the engine name, the time of the last
 * save and one entry per file, under fixed JSON names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvaza.Shared.AI.Scratch;

public sealed class ScratchIndex
{
    [JsonPropertyName("EngineName")]
    public string EngineName { get; set; } = string.Empty;

    [JsonPropertyName("LastUpdatedUtc")]
    public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("Files")]
    public List<ScratchIndexItem> Files { get; set; } = new();
}
