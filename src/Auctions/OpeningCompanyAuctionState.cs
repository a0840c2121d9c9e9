
/*
 * Holds the mutable state of an opening company auction: its phase, the candidate companies and
 * their auction order, the current lot with its price and timers, per-player ready sets, purchase
 * claims and final-round bids.
 */
namespace ValteBex.Auctions;

public sealed class OpeningCompanyAuctionState
{
    public OpeningAuctionPhase Phase { get; set; } = OpeningAuctionPhase.Disabled;
    public List<OpeningCompanyCandidate> Companies { get; set; } = new();
    public List<Guid> AuctionOrder { get; set; } = new();
    /// <summary>
    /// Starts at -1, a value before any valid list position.
    /// </summary>
    public int AuctionIndex { get; set; } = -1;
    public decimal CurrentPrice { get; set; } = 250m;
    public Guid? CurrentCompanyId { get; set; }
    public double SecondsRemaining { get; set; }
    public double SecondsToNextPriceDrop { get; set; }
    public HashSet<Guid> ReadyPlayerIds { get; set; } = new();
    public HashSet<Guid> LotReadyPlayerIds { get; set; } = new();
    public HashSet<Guid> GameStartReadyPlayerIds { get; set; } = new();
    public List<OpeningAuctionClaim> PurchaseClaims { get; set; } = new();
    public Guid? FinalChoosingPlayerId { get; set; }
    public List<Guid> FinalBidderIds { get; set; } = new();
    public List<OpeningFinalBid> FinalBids { get; set; } = new();
    public long NextClaimOrder { get; set; }
    public int RandomSeed { get; set; }
    public string LastMessage { get; set; } = "";

    /// <summary>
    /// True only in phases other than Disabled and Complete, so a new state, which starts Disabled,
    /// is inactive.
    /// </summary>
    public bool IsActive => Phase is not OpeningAuctionPhase.Disabled and not OpeningAuctionPhase.Complete;
    /// <summary>
    /// Looks the current id up in Companies each time it is read, giving null when no id is set or
    /// no candidate matches.
    /// </summary>
    public OpeningCompanyCandidate? CurrentCompany => CurrentCompanyId is Guid id
        ? Companies.FirstOrDefault(company => company.Id == id)
        : null;
}
