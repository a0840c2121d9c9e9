/*
 * Holds mutable auction house state: completed and current sessions, pending train and cargo
 * consignments, blueprints, per-company headquarters freight and sets of player ids. A session
 * keeps its ordered lots and countdown values and exposes the current lot through an index.
 * Opening company candidates carry their own price, reserve, status and winner fields.
 */
using ValteBex.Campaign;
using ValteBex.World;

namespace ValteBex.Auctions;

public sealed class AuctionHouseState
{
    public List<AuctionSession> CompletedSessions { get; set; } = new();
    public AuctionSession? CurrentSession { get; set; }
    public List<AuctionTrainConsignment> PendingConsignments { get; set; } = new();
    public List<AuctionCargoConsignment> PendingCargoConsignments { get; set; } = new();
    public List<TrainBlueprint> Blueprints { get; set; } = new();
    /// <summary>
    /// Keyed by company id, then by resource type, giving an integer amount per resource.
    /// </summary>
    public Dictionary<Guid, Dictionary<ResourceType, int>> HeadquartersFreightByCompanyId { get; set; } = new();
    /// <summary>
    /// Kept as a separate map with the same shape as the headquarters freight map above.
    /// </summary>
    public Dictionary<Guid, Dictionary<ResourceType, int>> HeadquartersFreightReservedForAuctionByCompanyId { get; set; } = new();
    public HashSet<Guid> WatchingPlayerIds { get; set; } = new();
    public HashSet<Guid> IgnoredPlayerIds { get; set; } = new();
    public HashSet<Guid> PopupWhenLivePlayerIds { get; set; } = new();
    public bool IsPaused { get; set; }
    public Guid? WatchingInitializedSessionId { get; set; }
    public int LastPreparedYear { get; set; } = 1820;
}

public sealed class AuctionSession
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public int Year { get; init; }
    public AuctionSessionStatus Status { get; set; } = AuctionSessionStatus.Upcoming;
    public List<AuctionLot> Lots { get; set; } = new();
    /// <summary>
    /// A value of -1 means no lot is selected.
    /// </summary>
    public int CurrentLotIndex { get; set; } = -1;
    /// <summary>
    /// Yields null for any index outside 0 to Count-1; for example, index 3 with three lots returns
    /// null.
    /// </summary>
    public AuctionLot? CurrentLot => CurrentLotIndex >= 0 && CurrentLotIndex < Lots.Count ? Lots[CurrentLotIndex] : null;
    public double SecondsUntilStart { get; set; } = 12;
    public double SecondsRemaining { get; set; }
    public double SecondsUntilNextLot { get; set; }
}

public sealed class OpeningCompanyCandidate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public Guid HeadquartersCityId { get; set; }
    public string HeadquartersCityName { get; set; } = "";
    public string Color { get; set; } = "#FFFFFF";
    public LegacyCompanyModifier Bonus { get; set; } = new(LegacyModifierKind.TrackBuildCost, decimal.Zero, "Company bonus");
    public decimal StartingSharePrice { get; set; } = 75m;
    public decimal HiddenReserve { get; set; }
    public OpeningCompanyStatus Status { get; set; }
    public Guid? WinningPlayerId { get; set; }
    public decimal? PurchasePrice { get; set; }
}
