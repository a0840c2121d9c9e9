/*
 * Maps AI character names to portrait ids, ignoring case and surrounding whitespace. Unknown or
 * blank names get a portrait from a fallback pool chosen by index. Names exposes the five display
 * names, which are the same five keys as the portrait map.
 */
using System;
using System.Collections.Generic;

namespace ValteBex.Ai;

public static class AiCharacterRoster
{
    private static readonly IReadOnlyDictionary<string, string> PortraitIdsByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Martha Switch"] = "martha-switch",
        ["Brunel Black"] = "brunel-black",
        ["Ada Signal"] = "ada-signal",
        ["George Gauge"] = "george-gauge",
        ["Clara Junction"] = "clara-junction"
    };

    private static readonly IReadOnlyList<string> FallbackPortraitIds =
    [
        "veteran-investor",
        "stationmaster",
        "chief-engineer",
        "parsi-financier",
        "anglo-indian-merchant",
        "scottish-surveyor",
        "british-chinese-entrepreneur",
        "railroad-veteran",
        "young-director"
    ];

    public static IReadOnlyList<string> Names { get; } =
    [
        "Martha Switch",
        "Brunel Black",
        "Ada Signal",
        "George Gauge",
        "Clara Junction"
    ];

    public static string GetPortraitId(string name, int fallbackIndex = 0)
    {
        // A name that is blank or not in the map takes the fallback pool entry at |fallbackIndex|
        // modulo the pool size; for example, -10 gives 10 % 9 = 1, which is "stationmaster".
        // Math.Abs throws OverflowException for int.MinValue.
        return !string.IsNullOrWhiteSpace(name) && PortraitIdsByName.TryGetValue(name.Trim(), out var portraitId)
            ? portraitId
            : FallbackPortraitIds[Math.Abs(fallbackIndex) % FallbackPortraitIds.Count];
    }
}
