/*
 * Data types for an auction: lots with their bidding state, train and cargo consignments, train
 * blueprints, and records that report auction updates and lot outcomes. AuctionLot carries fields
 * for every lot kind side by side. Its descriptive values are init-only, while status, bid,
 * extension and delivery counters have public setters so they can change after the lot is created.
 * The types hold data only; apart from BuildsRemaining, none contains logic.
 */
namespace ValteBex.Auctions;

using ValteBex.Campaign;
using ValteBex.World;

/// <summary>
/// A lot offered at auction: a train, a crate of cargo, a legacy modifier, a haulage
/// contract or a train blueprint, with its bidding state.
/// </summary>
public sealed class AuctionLot
{
    /// <summary>
    /// Each instance gets a fresh Guid unless an object initializer supplies one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public AuctionLotKind Kind { get; init; }
    public Guid? SellerCompanyId { get; set; }
    public Guid? ReceivershipCompanyId { get; init; }
    public string? ReceivershipCompanyName { get; init; }
    public Guid? SourceTrainId { get; init; }
    public Guid? AwardedTrainId { get; set; }
    public Guid? SourceWarehouseId { get; init; }
    public ResourceType? CargoResource { get; init; }
    public int CargoQuantity { get; init; }
    public LegacyModifierKind? ModifierKind { get; init; }
    public decimal ModifierPercent { get; init; }
    public Guid? HaulageOriginCityId { get; init; }
    public Guid? HaulageDestinationCityId { get; init; }
    public int HaulageDeadlineYear { get; init; }
    /// <summary>
    /// Defaults to 12 when not set, while HaulageDeadlineYear defaults to 0, so a deadline given
    /// only a year falls in month 12.
    /// </summary>
    public int HaulageDeadlineMonth { get; init; } = 12;
    public decimal HaulageReward { get; init; }
    public decimal OpeningBid { get; init; }
    /// <summary>
    /// A new lot starts as Upcoming unless the initializer sets another status.
    /// </summary>
    public AuctionLotStatus Status { get; set; } = AuctionLotStatus.Upcoming;
    public decimal CurrentBid { get; set; }
    public Guid? CurrentBidderCompanyId { get; set; }
    public Guid? CurrentBidDeliveryWarehouseId { get; set; }
    public int BidCount { get; set; }
    public int ExtensionCount { get; set; }
    public Guid? RequiredWinnerCompanyId { get; init; }
    public bool RequiredWinnerHoldAnnounced { get; set; }
    /// <summary>
    /// Maps a Guid to a time in seconds. Each lot gets its own empty dictionary, and the setter
    /// allows the whole map to be replaced.
    /// </summary>
    public Dictionary<Guid, double> AiNextBidAtSeconds { get; set; } = new();
    public int PassengerCapacityBonus { get; init; }
    public int CargoCapacityBonus { get; init; }
    public int BlueprintBuildAllowance { get; init; }
    public decimal BlueprintBuildCost { get; init; }
    public int CargoDeliveredToWarehouse { get; set; }
    public int CargoDeliveredToHeadquarters { get; set; }
    public int CargoDiscarded { get; set; }
    /// <summary>
    /// Nullable, so a lot can have no buy-now price at all, unlike OpeningBid, which is simply 0
    /// when unset.
    /// </summary>
    public decimal? BuyNowPrice { get; init; }
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string BaseTrainTypeId { get; init; } = "";
    /// <summary>
    /// Both multipliers default to 1, a float for speed and a decimal for maintenance, and the same
    /// pair of defaults appears on TrainBlueprint.
    /// </summary>
    public float SpeedMultiplier { get; init; } = 1f;
    public decimal MaintenanceMultiplier { get; init; } = 1m;
}

/// <summary>A company's train consigned for auction.</summary>
public sealed class AuctionTrainConsignment
{
    /// <summary>
    /// Required at construction yet settable, so the seller can be reassigned later, while TrainId
    /// stays fixed once initialized.
    /// </summary>
    public required Guid SellerCompanyId { get; set; }
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid TrainId { get; init; }
    public decimal OpeningBid { get; init; }
    public decimal? BuyNowPrice { get; init; }
    public int ListedYear { get; init; }
}

/// <summary>
/// A crate of one cargo resource consigned for auction, optionally from a company warehouse.
/// </summary>
public sealed class AuctionCargoConsignment
{
    public required Guid SellerCompanyId { get; set; }
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid? WarehouseId { get; init; }
    public required ResourceType Resource { get; init; }
    public int Quantity { get; init; }
    public decimal OpeningBid { get; init; }
    public decimal? BuyNowPrice { get; init; }
    public int ListedYear { get; init; }
}

/// <summary>
/// A named train specification held by a company, built on a base train type and limited
/// to a number of builds.
/// </summary>
public sealed class TrainBlueprint
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid CompanyId { get; set; }
    public string Name { get; init; } = "";
    public string BaseTrainTypeId { get; init; } = "";
    public float SpeedMultiplier { get; init; } = 1f;
    public int PassengerCapacityBonus { get; init; }
    public int CargoCapacityBonus { get; init; }
    public int BuildAllowance { get; init; }
    public int BuiltCount { get; set; }
    public decimal MaintenanceMultiplier { get; init; } = 1m;
    public decimal BuildCost { get; init; }

    /// <summary>
    /// Recomputed on each read and clamped at zero: with BuildAllowance 3 and BuiltCount 5 it
    /// returns 0 rather than -2.
    /// </summary>
    public int BuildsRemaining => Math.Max(0, BuildAllowance - BuiltCount);
}

/// <summary>
/// Pairs a flag saying whether anything changed with messages describing what happened.
/// </summary>
public sealed record AuctionUpdateResult(bool StateChanged, IReadOnlyList<string> Messages)
{
    /// <summary>
    /// A single shared instance with StateChanged false and an empty message array, usable whenever
    /// an update changes nothing.
    /// </summary>
    public static readonly AuctionUpdateResult None = new(false, Array.Empty<string>());
}

/// <summary>
/// A positional record whose last two parameters default to null, so callers can omit them when a
/// lot has no receivership company or awarded train.
/// </summary>
public sealed record AuctionLotResult(
    Guid LotId,
    AuctionLotKind Kind,
    string LotName,
    AuctionLotStatus Status,
    Guid? WinningCompanyId,
    string? WinningCompanyName,
    decimal Price,
    ResourceType? CargoResource,
    int CargoQuantity,
    string? DeliveryWarehouseName,
    int CargoDeliveredToWarehouse,
    int CargoDeliveredToHeadquarters,
    int CargoDiscarded,
    string? ReceivershipCompanyName = null,
    Guid? AwardedTrainId = null);

/// <summary>A player's claim in the opening auction, with its order.</summary>
public sealed record OpeningAuctionClaim(Guid PlayerId, long Order);
