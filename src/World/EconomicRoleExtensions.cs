/*
 * Maps economic roles to player-facing text and to one classification, in which City and Port
 * count as passenger settlements. Display names and settlement names share the same suffixes. A
 * City shows as "Town" but keeps the bare place name, and roles without a case fall back to the
 * enum name or the place name.
 */
namespace ValteBex.World;

public static class EconomicRoleExtensions
{
    public static bool IsPassengerSettlement(this EconomicRole role) =>
        role is EconomicRole.City or EconomicRole.Port;

    public static string GetDisplayName(this EconomicRole role) => role switch
    {
        EconomicRole.City => "Town",
        EconomicRole.Industrial => "Manufacturing Works", EconomicRole.Coalfield => "Coal Mine", EconomicRole.Oilfield => "Oil Works",
        EconomicRole.Port => "Port", EconomicRole.Agriculture => "Goods Works", EconomicRole.Steelworks => "Steel Works",
        _ => role.ToString()
    };
    public static string FormatSettlementName(this EconomicRole role, string placeName) => role switch
    {
        EconomicRole.City => placeName,
        EconomicRole.Industrial => $"{placeName} Manufacturing Works",
        EconomicRole.Coalfield => $"{placeName} Coal Mine",
        EconomicRole.Oilfield => $"{placeName} Oil Works",
        EconomicRole.Port => $"{placeName} Port",
        EconomicRole.Agriculture => $"{placeName} Goods Works",
        EconomicRole.Steelworks => $"{placeName} Steel Works",
        _ => placeName
    };
}
