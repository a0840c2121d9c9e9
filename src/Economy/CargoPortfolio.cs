/*
 * Prices each resource's cargo across four holding states at one unit value, and the summary
 * re-sums those lines on every read, counting commission cargo separately.
 */
using ValteBex.World;

namespace ValteBex.Economy;

public sealed record CargoPortfolioLine(
    ResourceType Resource,
    decimal AwaitingProcessing,
    decimal AwaitingPickup,
    decimal Stored,
    decimal OnTrains,
    decimal UnitMarketValue)
{
    /// <summary>
    /// The four states are added as separate amounts, so a unit recorded in two states counts twice
    /// here.
    /// </summary>
    public decimal TotalQuantity => AwaitingProcessing + AwaitingPickup + Stored + OnTrains;

    /// <summary>
    /// Equals the sum of the four state values: 3 awaiting processing plus 2 stored at 10 each
    /// gives 5 units worth 50.
    /// </summary>
    public decimal EstimatedMarketValue => TotalQuantity * UnitMarketValue;

    public decimal AwaitingProcessingValue => AwaitingProcessing * UnitMarketValue;

    public decimal AwaitingPickupValue => AwaitingPickup * UnitMarketValue;

    public decimal StoredValue => Stored * UnitMarketValue;

    public decimal OnTrainsValue => OnTrains * UnitMarketValue;
}

public sealed record CargoPortfolioSummary(
    IReadOnlyList<CargoPortfolioLine> Lines,
    IReadOnlyList<CargoPortfolioLocationLine> Locations,
    IReadOnlyList<CommissionCargoLocationLine> CommissionLocations)
{
    /// <summary>
    /// Nothing is cached, so each read walks Lines again; an empty list gives zero.
    /// </summary>
    public decimal TotalQuantity => Lines.Sum(line => line.TotalQuantity);

    public decimal EstimatedMarketValue => Lines.Sum(line => line.EstimatedMarketValue);

    public decimal AwaitingProcessing => Lines.Sum(line => line.AwaitingProcessing);

    public decimal AwaitingProcessingValue => Lines.Sum(line => line.AwaitingProcessingValue);

    public decimal AwaitingPickup => Lines.Sum(line => line.AwaitingPickup);

    public decimal AwaitingPickupValue => Lines.Sum(line => line.AwaitingPickupValue);

    public decimal Stored => Lines.Sum(line => line.Stored);

    public decimal StoredValue => Lines.Sum(line => line.StoredValue);

    public decimal OnTrains => Lines.Sum(line => line.OnTrains);

    public decimal OnTrainsValue => Lines.Sum(line => line.OnTrainsValue);

    /// <summary>
    /// Counts whole units from the commission list, apart from OnTrains, which comes from Lines.
    /// </summary>
    public int CommissionCargoOnTrains => CommissionLocations.Sum(line => line.Quantity);
}
