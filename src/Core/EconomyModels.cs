/*
 * Plain data models for the economy. Entity gives each object a fresh Guid id.
 * FinancialHistorySample is one labelled, time-stamped snapshot of values keyed by entity id or
 * cargo type. CompanyAnnualReport holds a company's year of figures and works out total profit,
 * dividend per share and total assets from them. The two records at the end carry a delivery entry
 * for saving and a cargo amount tied to a contract.
 */
using ValteBex.World;

namespace ValteBex.Core;

public abstract class Entity
{
    /// <summary>
    /// Each new instance gets a new random Guid unless an object initializer supplies one. Because
    /// the setter is init-only, the id cannot change after construction.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
}

public sealed class FinancialHistorySample
{
    public double ElapsedSeconds { get; init; }
    public string Label { get; init; } = "";
    /// <summary>
    /// Every map is keyed by entity Guid. Counts such as track lines, trains and services are also
    /// stored as decimal, so all series in a sample share one value type.
    /// </summary>
    public Dictionary<Guid, decimal> CompanyTreasuryById { get; set; } = new();
    public Dictionary<Guid, decimal> CompanyUnitPriceById { get; set; } = new();
    public Dictionary<Guid, decimal> PortUnitPriceById { get; set; } = new();
    public Dictionary<Guid, decimal> FactoryUnitPriceById { get; set; } = new();
    public Dictionary<Guid, decimal> CompanyTrackLineCountById { get; set; } = new();
    public Dictionary<Guid, decimal> CompanyTrainCountById { get; set; } = new();
    public Dictionary<Guid, decimal> CompanyServiceCountById { get; set; } = new();
    public Dictionary<Guid, decimal> PlayerCashById { get; set; } = new();
    public Dictionary<Guid, decimal> PlayerNetWorthById { get; set; } = new();
    public Dictionary<ResourceType, decimal> CargoPriceByResource { get; set; } = new();
}

public sealed class CompanyAnnualReport
{
    public Guid CompanyId { get; init; }
    public string CompanyName { get; init; } = "";
    public int Year { get; init; }
    public decimal GrossOperatingRevenue { get; init; }
    public decimal PassengerAndOtherRevenue { get; init; }
    public decimal CommoditySalesRevenue { get; init; }
    public decimal FactoryInvestmentIncome { get; init; }
    public decimal CargoPurchaseCosts { get; init; }
    public decimal OperatingCosts { get; init; }
    public decimal OperatingProfit { get; init; }
    /// <summary>
    /// Adds factory investment income on top of operating profit. For example, 500 operating profit
    /// plus 120 investment income gives 620.
    /// </summary>
    public decimal TotalProfit => OperatingProfit + FactoryInvestmentIncome;
    public decimal DividendDeclared { get; init; }
    /// <summary>
    /// A share count of zero or less returns 0 instead of dividing by zero. For example, 1000
    /// declared over 400 shares gives 2.5.
    /// </summary>
    public decimal DividendPerShare => IssuedShares > 0 ? DividendDeclared / IssuedShares : 0;
    public decimal RetainedProfit { get; init; }
    /// <summary>
    /// Unlike most report values this one is settable, so it can be changed after the report is
    /// created. EstimatedTotalAssets reads its current value.
    /// </summary>
    public decimal ClosingTreasury { get; set; }
    public decimal EstimatedCargoInventoryValue { get; init; }
    public decimal EstimatedRollingStockValue { get; init; }
    public decimal EstimatedTrackValue { get; init; }
    public decimal EstimatedStationValue { get; init; }
    public decimal EstimatedWarehouseValue { get; init; }
    public decimal EstimatedFactoryInvestment { get; init; }
    /// <summary>
    /// Recomputed on every read as the closing treasury plus the six estimated asset values. For
    /// example, a treasury of 1000 plus 200 of track and nothing else gives 1200.
    /// </summary>
    public decimal EstimatedTotalAssets =>
        ClosingTreasury + EstimatedCargoInventoryValue + EstimatedRollingStockValue
        + EstimatedTrackValue + EstimatedStationValue + EstimatedWarehouseValue + EstimatedFactoryInvestment;
    public decimal OpeningUnitPrice { get; init; }
    public decimal ClosingUnitPrice { get; set; }
    public int IssuedShares { get; init; }
    public int OperationsLevel { get; init; }
    public int TrackHexes { get; init; }
    public int TrainCount { get; init; }
    public int ActiveServices { get; init; }
    public int RouteCount { get; init; }
    public int StationCount { get; init; }
    public int WarehouseCount { get; init; }
    public int FactoryAccounts { get; init; }
}

public sealed record ScenarioDeliverySaveEntry(Guid CompanyId, ResourceType Resource, int Quantity);
public readonly record struct HaulageCargoTransfer(Guid ContractId, int Quantity);
