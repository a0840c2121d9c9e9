/*
 * Turns a company modifier into a one-sentence English description for display. The sentence is
 * chosen by the modifier's kind, and the percent is shown as an unsigned amount. Kinds without
 * their own sentence fall back to the kind name and a signed percent.
 */
namespace ValteBex.Campaign;

public static class CompanyModifierDescription
{
    /// <summary>
    /// The direction word ("higher", "lower", "faster", "less") comes from the kind alone. A
    /// modifier whose percent has the opposite sign still gets the same wording.
    /// </summary>
    public static string Describe(LegacyCompanyModifier modifier)
    {
        // Math.Abs drops the sign and "0.#" shows at most one decimal place. For example, -12.5
        // becomes "12.5" and 10 becomes "10".
        string amount = Math.Abs(modifier.Percent).ToString("0.#");
        // Unlisted kinds reach the final arm, which keeps the sign through the three-part format
        // "+0.#;-0.#;0". For example, 5 gives "+5", -2.5 gives "-2.5" and 0 gives "0".
        return modifier.Kind switch
        {
            LegacyModifierKind.PassengerRevenue => $"Passenger revenue is {amount}% higher.",
            LegacyModifierKind.CargoRevenue => $"All freight revenue, including Products, is {amount}% higher.",
            LegacyModifierKind.GoodsRevenue => $"Goods revenue is {amount}% higher.",
            LegacyModifierKind.CoalRevenue => $"Coal revenue is {amount}% higher.",
            LegacyModifierKind.OilRevenue => $"Oil revenue is {amount}% higher.",
            LegacyModifierKind.SteelRevenue => $"Steel revenue is {amount}% higher.",
            LegacyModifierKind.TrainSpeed => $"Trains run {amount}% faster.",
            LegacyModifierKind.TrainMaintenance => $"Train maintenance costs are {amount}% lower.",
            LegacyModifierKind.AdministrationCost => $"Administration costs are {amount}% lower.",
            LegacyModifierKind.WarehouseMaintenance => $"Warehouse maintenance costs are {amount}% lower.",
            LegacyModifierKind.WarehouseCapacity => $"Warehouse capacity is {amount}% higher.",
            LegacyModifierKind.TrackBuildCost => $"Track construction costs are {amount}% lower.",
            LegacyModifierKind.ContractReward => $"Public contract rewards are {amount}% higher.",
            LegacyModifierKind.TrackBuildSpeed => $"Track construction is {amount}% faster.",
            LegacyModifierKind.CrossingBuildCost => $"Bridge and tunnel construction costs are {amount}% lower.",
            LegacyModifierKind.LoadingSpeed => $"Loading and unloading are {amount}% faster.",
            LegacyModifierKind.FreightCapacity => $"New freight-carriage capacity is {amount}% higher.",
            LegacyModifierKind.PassengerCapacity => $"New passenger-carriage capacity is {amount}% higher.",
            LegacyModifierKind.HeadquartersPassengerDemand => $"Passenger demand generated at the company HQ is {amount}% higher.",
            LegacyModifierKind.OperationsUpgradeCost => $"Operations upgrades cost {amount}% less.",
            LegacyModifierKind.TrainPurchaseCost => $"Brand-new catalogue trains cost {amount}% less. Used trains, auction purchases and blueprint construction are not discounted.",
            LegacyModifierKind.DividendPriceImpact => $"Profitable earnings contribute {amount}% more to company valuation.",
            LegacyModifierKind.OperatingCost => $"All operating expenses are {amount}% lower.",
            LegacyModifierKind.StationBuildCost => $"Station construction costs are {amount}% lower.",
            LegacyModifierKind.PortCargoRevenue => $"Cargo delivered to ports earns {amount}% more revenue.",
            _ => $"{modifier.Kind}: {modifier.Percent:+0.#;-0.#;0}%"
        };
    }
}
