using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvaza.Shared.AI.Settings;

/// <summary>
/// Optional per-model tuning values. A null value means the setting is left unset.
/// </summary>
public sealed class AiModelSettings
{
    [JsonPropertyName("Temperature")]
    public double? Temperature { get; set; }

    [JsonPropertyName("MaxTokens")]
    public int? MaxTokens { get; set; }

    [JsonPropertyName("TopP")]
    public double? TopP { get; set; }

    /// <summary>
    /// Safety keys are matched case-insensitively, so "Harassment" and "harassment" refer to the
    /// same entry; loading fills this dictionary instead of replacing it, so the comparer stays.
    /// </summary>
    [JsonPropertyName("SafetySettings")]
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> SafetySettings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
