/*
 * Immutable value pairing a modifier kind, a percentage and its source text.
 */
namespace ValteBex.Campaign;

public sealed record LegacyCompanyModifier(
    LegacyModifierKind Kind,
    decimal Percent,
    string Source);
