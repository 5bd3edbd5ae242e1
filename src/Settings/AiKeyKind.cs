namespace Galvaza.Shared.AI.Settings;

/// <summary>
/// Billing kind of a pooled API key. Dead keys were refused by the provider and are never chosen.
/// </summary>
public enum AiKeyKind
{
    Free,
    Paid,
    Dead
}
