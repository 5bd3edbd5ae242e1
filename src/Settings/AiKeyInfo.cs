/*
 * Describes one named API key that an engine stores in its key list, with its kind and usage
 * fields, all written to and read from JSON under fixed property names; FromEntry builds a new
 * entry and infers its kind from the name.
 */
using System;
using System.Text.Json.Serialization;

namespace Galvaza.Shared.AI.Settings;

public sealed record AiKeyInfo
{
    [JsonPropertyName("Name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("Key")]
    public string Key { get; init; } = string.Empty;

    [JsonPropertyName("Kind")]
    public AiKeyKind Kind { get; set; }

    [JsonPropertyName("LastUsedUtc")]
    public DateTime? LastUsedUtc { get; set; }

    [JsonPropertyName("UsageCount")]
    public long UsageCount { get; set; }

    public static AiKeyInfo FromEntry(string name, string key, AiKeyKind defaultKind = AiKeyKind.Free)
    {
        var kind = defaultKind;
        // The name's prefix outranks defaultKind, compared case-insensitively: "paidBackup" gives
        // Paid and "DeadOld" gives Dead, and anything else keeps defaultKind. A null name throws
        // here.
        if (name.StartsWith("Paid", StringComparison.OrdinalIgnoreCase))
        {
            kind = AiKeyKind.Paid;
        }
        else if (name.StartsWith("Dead", StringComparison.OrdinalIgnoreCase))
        {
            kind = AiKeyKind.Dead;
        }

        return new AiKeyInfo
        {
            Name = name,
            Key = key,
            Kind = kind
        };
    }
}
