/*
 * Resolves portrait ids to their definitions for players and rivals, falling back to the default
 * portrait for blank or unknown ids. NormalizePlayerChoice builds on Get to turn any stored id
 * into a canonical player choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteBex.UI;

internal static class PlayerPortraitCatalog
{
    public const string DefaultPlayerPortraitId = "young-director";

    /// <summary>
    /// Keep DefaultPlayerPortraitId in this list, because Get and NormalizePlayerChoice both fall
    /// back to it.
    /// </summary>
    public static IReadOnlyList<PlayerPortraitDefinition> PlayerChoices { get; } =
    [
        new(DefaultPlayerPortraitId, "Young Director", "res://Images/Players/young-director.png", true, 0.53f, 0.40f, 0.42f),
        new("veteran-investor", "Veteran Investor", "res://Images/Players/veteran-investor.png", true, 0.55f, 0.39f, 0.42f),
        new("stationmaster", "Stationmaster", "res://Images/Players/stationmaster.png", true, 0.59f, 0.38f, 0.42f),
        new("chief-engineer", "Chief Engineer", "res://Images/Players/chief-engineer.png", true, 0.48f, 0.40f, 0.42f),
        new("parsi-financier", "Parsi Financier", "res://Images/Players/parsi-financier.png", true, 0.55f, 0.39f, 0.42f),
        new("anglo-indian-merchant", "Anglo-Indian Merchant", "res://Images/Players/anglo-indian-merchant.png", true, 0.56f, 0.38f, 0.42f),
        new("scottish-surveyor", "Scottish Surveyor", "res://Images/Players/scottish-surveyor.png", true, 0.54f, 0.39f, 0.42f),
        new("british-chinese-entrepreneur", "British-Chinese Entrepreneur", "res://Images/Players/british-chinese-entrepreneur.png", true, 0.55f, 0.38f, 0.42f),
        new("tim-the-capitalist", "Tim the Capitalist", "res://Images/Players/tim-the-Capitalist.png", true, 0.52f, 0.35f, 0.42f),
        new("railroad-veteran", "Railroad Veteran", "res://Images/Players/railroad-veteran.png", true, 0.50f, 0.38f, 0.42f),
        new("unscrupulous-financier", "Unscrupulous Financier", "res://Images/Players/unscrupulous-financier.png", true, 0.48f, 0.40f, 0.42f),
    ];

    private static IReadOnlyList<PlayerPortraitDefinition> RivalPortraits { get; } =
    [
        new("martha-switch", "Martha Switch", "res://Images/Rivals/martha-switch.png", false, 0.5f, 0.4f, 0.42f),
        new("brunel-black", "Brunel Black", "res://Images/Rivals/brunel-black.png", false, 0.5f, 0.4f, 0.42f),
        new("ada-signal", "Ada Signal", "res://Images/Rivals/ada-signal.png", false, 0.5f, 0.4f, 0.42f),
        new("george-gauge", "George Gauge", "res://Images/Rivals/george-gauge.png", false, 0.5f, 0.4f, 0.42f),
        new("clara-junction", "Clara Junction", "res://Images/Rivals/clara-junction.png", false, 0.5f, 0.4f, 0.42f),
    ];

    /// <summary>
    /// This must stay below both lists, since static initializers run in text order and would
    /// otherwise read null. Ids must be unique ignoring case across both lists, or ToDictionary
    /// throws when the type first loads.
    /// </summary>
    private static IReadOnlyDictionary<string, PlayerPortraitDefinition> ById { get; } =
        PlayerChoices.Concat(RivalPortraits)
            .ToDictionary(portrait => portrait.Id, StringComparer.OrdinalIgnoreCase);

    public static PlayerPortraitDefinition Get(string? portraitId)
    {
        // Blank or unknown ids yield the default. Lookup is trimmed and case-insensitive, so "
        // Stationmaster " finds "stationmaster". Rival ids also resolve here.
        return string.IsNullOrWhiteSpace(portraitId) ||
               !ById.TryGetValue(portraitId.Trim(), out var portrait)
            ? ById[DefaultPlayerPortraitId]
            : portrait;
    }

    public static string NormalizePlayerChoice(string? portraitId)
    {
        var portrait = Get(portraitId);
        // Returning portrait.Id gives the catalog's own casing, so "STATIONMASTER" becomes
        // "stationmaster". Any resolved portrait that is not player-selectable falls back to the
        // default id.
        return portrait.PlayerSelectable ? portrait.Id : DefaultPlayerPortraitId;
    }
}
