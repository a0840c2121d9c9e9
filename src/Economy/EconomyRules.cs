/*
 * Holds the fixed tuning values for the economy: the game's year span, share unit counts, prices,
 * ratios, capacities, growth intervals and player loan terms. Int values are compile-time
 * constants and most decimals are static read-only fields. Several unit limits are derived from
 * DefaultAuthorisedUnits, so changing it rescales them.
 */
namespace ValteBex.Economy;

public static class EconomyRules
{
    public const int StartingYear = 1820;
    /// <summary>
    /// The span from StartingYear to EndYear is 80 years.
    /// </summary>
    public const int EndYear = 1900;
    public const int DefaultAuthorisedUnits = 100;
    /// <summary>
    /// Integer division of the authorised units: 100 / 10 = 10, and 105 would still give 10.
    /// </summary>
    public const int InitialFloatUnits = DefaultAuthorisedUnits / 10;
    /// <summary>
    /// Also 10 with the default of 100 authorised units.
    /// </summary>
    public const int DefaultFounderUnits = DefaultAuthorisedUnits / 10;
    /// <summary>
    /// Static read-only values are read at run time, while const values are copied into referencing
    /// assemblies when they are compiled.
    /// </summary>
    public static readonly decimal StartingCompanySharePrice = 75m;
    public static readonly decimal RevenuePerOperation = 100m;
    public static readonly decimal OperationsUpgradeCost = 500m;
    public static readonly decimal FirstServiceAdminCostHqFeeMultiplier = 0.25m;
    public static readonly decimal AdditionalServiceAdminCostHqFeeMultiplier = 0.50m;


    /// <summary>
    /// Share of a route's assigned train operating costs that the AI requires to be covered.
    /// </summary>
    public static readonly decimal AiRouteOperatingCostCoverageRatio = 1.25m;
    public static readonly decimal MarketShareIssuePriceRatio = 0.90m;
    /// <summary>
    /// Like the float and founder units, this is 10 when 100 units are authorised.
    /// </summary>
    public const int MaxMarketShareIssueUnitsPerYear = DefaultAuthorisedUnits / 10;
    public static readonly decimal AnnualMarketShareIssueRatio = 0.25m;
    public static readonly decimal OpeningTrackSubsidyRate = 0.20m;
    public const int OpeningTrackSubsidyEdges = 12;
    public static readonly decimal GeneratedResourceRateMultiplier = 1.50m;
    public static readonly decimal PassengerPoolRegenerationMultiplier = 2.00m;
    public static readonly decimal CargoPoolRegenerationMultiplier = 2.50m;
    public static readonly decimal CargoExcessDisposalPrice = 1m;
    public static readonly decimal CargoReleaseRecoveryRatio = 0.40m;
    public static readonly decimal PassengerReducedFareRatio = 0.75m;
    /// <summary>
    /// The full-fare and reduced-fare unit counts are both 20, next to ratios of 0.75 and 0.50.
    /// </summary>
    public const int PassengerFullFareUnits = 20;
    public const int PassengerReducedFareUnits = 20;
    public static readonly decimal PassengerBulkFareRatio = 0.50m;
    public const int WarehouseCapacityPerLevel = 40;
    public const int HeadquartersCapacityPerCargo = 20;
    public static readonly decimal WarehouseBuildCost = 1000m;
    public static readonly decimal WarehouseMaintenancePerLevel = 100m;
    public const int FactoryBatchesPerLevel = 12;
    public const int FactoryMaximumLevel = 5;
    public static readonly decimal FactoryUpgradeBaseCost = 500m;
    public const int MaxCompanyConnectionsPerCity = 2;
    public static readonly decimal ParkedTrainMaintenanceRatio = 0.20m;
    public const int FreightSupplyGrowthIntervalYears = 5;
    public const int ServicedFreightSupplyGrowthIntervalYears = 4;
    public const int FreightDemandGrowthIntervalYears = 6;
    public const int MaximumFreightRate = 30;
    public const int RevenueCycleSeconds = 60;
    public const int PlayerLoanTermYears = 4;
    public static readonly decimal StartingPlayerCash = 1500m;
    /// <summary>
    /// The maximum principal of 1000 is four PlayerLoanIncrement steps of 250.
    /// </summary>
    public static readonly decimal MaximumPlayerLoanPrincipal = 1000m;
    /// <summary>
    /// Applied to the 1000 maximum principal, this factor gives 1300, and the maximum balance
    /// multiplier gives 2000.
    /// </summary>
    public static readonly decimal PlayerLoanRepaymentMultiplier = 1.30m;
    public static readonly decimal PlayerLoanMissedPaymentPenaltyMultiplier = 1.25m;
    public static readonly decimal PlayerLoanMaximumBalanceMultiplier = 2.00m;
    public static readonly decimal PlayerLoanIncrement = 250m;
}
