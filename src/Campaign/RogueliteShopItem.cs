/*
 * Defines a positional record describing one purchasable shop item.
 */
namespace ValteBex.Campaign;

/// <summary>
/// ModifierKind may be null; RerollsGranted defaults to zero when omitted.
/// </summary>
public sealed record RogueliteShopItem(
    string Id,
    string Name,
    string Description,
    LegacyModifierKind? ModifierKind,
    decimal Percent,
    decimal Cost,
    int RerollsGranted = 0);
