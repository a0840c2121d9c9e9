/*
 * Declares the vocabulary of scenario scripting: victory condition types, the condition types a
 * scenario can test, the events it can fire, tutorial panel positions, how a scenario map is
 * obtained, and the kinds of trailer world shot. Each member carries an implicit value taken from
 * its position, so the first member of each enum is also its default value.
 */
using ValteBex.World;

namespace ValteBex.Scenarios;

public enum ScenarioVictoryConditionType
{
    /// <summary>
    /// HighestNetWorthAtEndYear is value zero, so an unset victory condition type reads as this
    /// one.
    /// </summary>
    HighestNetWorthAtEndYear,
    ReachPlayerNetWorth,
    ReachCompanySharePrice,
    DeliverCargoByYear,
    CompleteContracts,
    ReachCompanyRevenue,
    ServiceCities,
    OwnCompanies,
    TutorialCompletion,
    ProductionExportRace
}

/// <summary>
/// Values are implicit and positional, so inserting a member anywhere but the end shifts the number
/// of every later member. Any condition type stored as a number would then read back as a different
/// member; for example, Signal is 1 only while Always stays first.
/// </summary>
public enum ScenarioConditionType
{
    /// <summary>
    /// Always is value zero, so default(ScenarioConditionType) reads as Always.
    /// </summary>
    Always,
    Signal,
    UiFlag,
    CompanyExists,
    HumanPresidesCompany,
    PublicMarketUnitsAtLeast,
    OwnedTrackAtLeast,
    CompletedTrackNearCity,
    OwnedTrackStructure,
    OwnedStationAtCity,
    OwnedRouteAtLeast,
    RouteConnectsCities,
    RouteConnectsCityToOwnedWarehouse,
    OwnedTrainKind,
    AssignedServiceKind,
    RunningServiceKind,
    AssignedServiceFromCityToOwnedWarehouse,
    ConfiguredResourceServiceFromCityToOwnedWarehouse,
    RunningServiceFromCityToOwnedWarehouse,
    ServiceCarriesResourceBetweenCities,
    ScenarioDeliveryAtLeast,
    PrivateContractSecured,
    PrivateContractCompleted,
    ContractsCompletedAtLeast,
    NoPendingPrivateContractReward,
    CompanyTreasuryAtLeast,
    CompanyLifetimeRevenueAtLeast,
    CompanyLifetimeRevenueGreaterThan,
    CompanyOperationsAtLeast,
    ServicedCitiesAtLeast,
    OwnedWarehouse,
    WarehouseStockAtLeast,
    HeadquartersStockAtLeast,
    FactoryInputAtLeast,
    FactoryOutputAtLeast,
    FactoryProductionAtLeast,
    ConfiguredFactorySupplyService,
    FactoryNoticeRead,
    FactoryInvestmentAtLeast,
    FactoryFundingStatus,
    FactoryOpen,
    BlueprintOwned,
    AuctionLotWon,
    BlueprintTrainOwned,
    PassengerOrdersUnloadAndLoad,
    PlayerLoanPrincipalAtLeast,
    PlayerLoanBalanceAtMost,
    CompanyDividendAtLeast,
    PlayerCompanyUnitsAtLeast,
    MergerProposalActive,
    CompanyMergedInto,
    YearAfterStartingYear,
    YearAfterThisYear,
    CompanyPresidentIsHuman,
    All,
    Any,
    ConnectedCityWithinTrackDistance
}

/// <summary>
/// Values are positional here too, so adding a new event type at the end keeps DispatchMessage at 0
/// and every existing number unchanged.
/// </summary>
public enum ScenarioEventType
{
    DispatchMessage,
    CreateCompany,
    GrantShares,
    RecalculatePresident,
    GrantOperatingRevenue,
    GrantCompanyTreasury,
    CreateDemonstrationService,
    OfferPrivateContract,
    GrantTrain,
    CreateAuctionSession,
    OpenFactoryFunding,
    PauseGame,
    ResumeGame,
    MoveTutorialPanel,
    FocusLocation,
    FocusAndSelectLocation
}

public enum TutorialPanelPosition
{
    /// <summary>
    /// Default is value zero, so an unset panel position reads as Default.
    /// </summary>
    Default,
    Left,
    Right,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}

public enum ScenarioMapKind
{
    /// <summary>
    /// Load is value zero, so an unset map kind reads as Load.
    /// </summary>
    Load,
    Random,
    Provider
}

public enum TrailerWorldShotKind
{
    River,
    Bridge,
    Tunnel,
    Junction,
    Industry,
    IndustryArrival,
    Network,
    Revenue,
    TrainFollow,
    Survey,
    Construction,
    TrainPurchase,
    ServiceSetup,
    Request,
    FactoryFunding,
    Auction,
    AuctionResult,
    Shares,
    Navigation,
    StockMarket,
    StockActivity,
    Contract,
    Merger,
    Rivals
}
