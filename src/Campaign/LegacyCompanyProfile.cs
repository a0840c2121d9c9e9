/*
 * Holds a company's name, colour and a list of percentage modifiers, and reads per-kind totals
 * from that list. Modifiers are appended either directly or from an upgrade choice, and each total
 * is recomputed on every read, so later additions show up at once.
 */
namespace ValteBex.Campaign;

public sealed class LegacyCompanyProfile
{
    public string CompanyName { get; set; } = "";
    public string CompanyColor { get; set; } = "";
    /// <summary>
    /// Modifiers of the same kind stack by addition rather than replacing one another.
    /// </summary>
    public List<LegacyCompanyModifier> Modifiers { get; set; } = [];

    /// <summary>
    /// For example, PassengerRevenue modifiers of 5 and 10 give 15. Kinds with no property here are
    /// kept in the list but have no total exposed by this class.
    /// </summary>
    public decimal PassengerRevenuePercent => Sum(LegacyModifierKind.PassengerRevenue);
    public decimal CargoRevenuePercent => Sum(LegacyModifierKind.CargoRevenue);
    public decimal GoodsRevenuePercent => Sum(LegacyModifierKind.GoodsRevenue);
    public decimal CoalRevenuePercent => Sum(LegacyModifierKind.CoalRevenue);
    public decimal OilRevenuePercent => Sum(LegacyModifierKind.OilRevenue);
    public decimal SteelRevenuePercent => Sum(LegacyModifierKind.SteelRevenue);
    public decimal TrainSpeedPercent => Sum(LegacyModifierKind.TrainSpeed);
    public decimal TrainMaintenancePercent => Sum(LegacyModifierKind.TrainMaintenance);
    public decimal AdministrationCostPercent => Sum(LegacyModifierKind.AdministrationCost);
    public decimal WarehouseMaintenancePercent => Sum(LegacyModifierKind.WarehouseMaintenance);
    public decimal WarehouseCapacityPercent => Sum(LegacyModifierKind.WarehouseCapacity);
    public decimal TrackBuildCostPercent => Sum(LegacyModifierKind.TrackBuildCost);
    public decimal ContractRewardPercent => Sum(LegacyModifierKind.ContractReward);

    public void AddModifier(LegacyModifierKind kind, decimal percent, string source) =>
        Modifiers.Add(new LegacyCompanyModifier(kind, percent, source));

    /// <summary>
    /// The choice's Name becomes the modifier's source.
    /// </summary>
    public void AddModifier(LegacyUpgradeChoice choice) => AddModifier(choice.Kind, choice.Percent, choice.Name);

    /// <summary>
    /// A kind with no matching modifiers sums to 0.
    /// </summary>
    private decimal Sum(LegacyModifierKind kind) => Modifiers.Where(modifier => modifier.Kind == kind).Sum(modifier => modifier.Percent);
}
