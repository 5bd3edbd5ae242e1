using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Galvaza.Shared.AI.Settings;

/// <summary>
/// Settings of one AI engine: endpoint, key pool, models and per-model tuning.
/// </summary>
public sealed class AiEngineSettings
{
    [JsonPropertyName("EngineName")]
    public string EngineName { get; set; } = string.Empty;

    [JsonPropertyName("IsEnabled")]
    public bool IsEnabled { get; set; } = true;

    [JsonPropertyName("IsFree")]
    public bool IsFree { get; set; }

    [JsonPropertyName("EndpointUrl")]
    public string? EndpointUrl { get; set; }

    /// <summary>
    /// A single key; loading moves it into <see cref="Keys"/> and selects it.
    /// </summary>
    [JsonPropertyName("ApiKey")]
    public string? ApiKey { get; set; }

    [JsonPropertyName("Keys")]
    public List<AiKeyInfo> Keys { get; set; } = [];

    /// <summary>
    /// When set, only this key is used; when blank, the live keys are rotated.
    /// </summary>
    [JsonPropertyName("SelectedKeyName")]
    public string SelectedKeyName { get; set; } = string.Empty;

    [JsonPropertyName("Models")]
    public List<string> Models { get; set; } = [];

    [JsonPropertyName("PreferredModel")]
    public string PreferredModel { get; set; } = string.Empty;

    [JsonPropertyName("RemovedModels")]
    public List<string> RemovedModels { get; set; } = [];

    [JsonPropertyName("ObsoleteModels")]
    public List<string> ObsoleteModels { get; set; } = [];

    [JsonPropertyName("ModelSettings")]
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, AiModelSettings> ModelSettings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("IsOpenAiCompatible")]
    public bool? IsOpenAiCompatible { get; set; }

    /// <summary>
    /// The preferred model, else the first listed model, else an empty string.
    /// </summary>
    public string GetEffectiveModel()
    {
        if (!string.IsNullOrWhiteSpace(PreferredModel))
        {
            return PreferredModel;
        }

        return Models.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Picks the pooled key for one call. A selected key is used alone, and null is returned when
    /// it is dead or missing. Otherwise the least recently used live key is taken, never used keys
    /// first; with <paramref name="preferFree"/> free keys come before paid ones.
    /// </summary>
    public AiKeyInfo? SelectKey(bool preferFree)
    {
        if (!string.IsNullOrWhiteSpace(SelectedKeyName))
        {
            var selected = Keys.FirstOrDefault(key => key.Name.Equals(SelectedKeyName, StringComparison.OrdinalIgnoreCase));
            return selected is { Kind: not AiKeyKind.Dead } ? selected : null;
        }

        return Keys
            .Where(key => key.Kind != AiKeyKind.Dead && !string.IsNullOrWhiteSpace(key.Key))
            .OrderBy(key => preferFree && key.Kind != AiKeyKind.Free)
            .ThenBy(key => key.LastUsedUtc ?? DateTime.MinValue)
            .FirstOrDefault();
    }

    /// <summary>
    /// Marks every pooled entry holding <paramref name="key"/> as dead.
    /// </summary>
    public void MarkKeyDead(string key)
    {
        foreach (var entry in Keys.Where(entry => entry.Key == key))
        {
            entry.Kind = AiKeyKind.Dead;
        }
    }
}
