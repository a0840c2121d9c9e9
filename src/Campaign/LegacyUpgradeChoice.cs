/*
 * Holds one immutable legacy upgrade option, compared by value, not reference.
 */
namespace ValteBex.Campaign;

/// <summary>
/// Positional parameters become init-only properties plus a matching Deconstruct method.
/// </summary>
public sealed record LegacyUpgradeChoice(
    string Id,
    string Name,
    string Flavour,
    string Effect,
    LegacyModifierKind Kind,
    decimal Percent,
    bool IsRandomChoice);
