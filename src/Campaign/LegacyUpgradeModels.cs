/*
 * Declares the kinds of modifier a legacy upgrade can apply and the reasons that can trigger an
 * upgrade draft. The modifiers cover revenue per resource, costs, speeds and capacities.
 */
namespace ValteBex.Campaign;

public enum LegacyModifierKind
{
    PassengerRevenue,
    CargoRevenue,
    GoodsRevenue,
    CoalRevenue,
    OilRevenue,
    SteelRevenue,
    TrainSpeed,
    TrainMaintenance,
    AdministrationCost,
    WarehouseMaintenance,
    WarehouseCapacity,
    TrackBuildCost,
    ContractReward,
    TrackBuildSpeed,
    CrossingBuildCost,
    LoadingSpeed,
    FreightCapacity,
    PassengerCapacity,
    HeadquartersPassengerDemand,
    OperationsUpgradeCost,
    TrainPurchaseCost,
    DividendPriceImpact,
    OperatingCost,
    StationBuildCost,
    PortCargoRevenue
}

public enum LegacyUpgradeDraftReason
{
    /// <summary>
    /// ScenarioStart is value zero, so an unset draft reason reads as ScenarioStart.
    /// </summary>
    ScenarioStart,
    Decade,
    ScenarioWin,
    PublicContract,
    PrivateContract,
    RequestCampaign
}
