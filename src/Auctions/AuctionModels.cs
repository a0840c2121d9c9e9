/*
 * Declares how a company starts, either traditionally or through an opening auction, along with
 * the phases, company statuses, session statuses, lot kinds and lot statuses used in auctions.
 */
namespace ValteBex.Auctions;

public enum CompanyStartMode
{
    Traditional,
    Auction
}

public enum OpeningAuctionPhase
{
    /// <summary>
    /// Disabled is value zero, so default(OpeningAuctionPhase) reads as Disabled.
    /// </summary>
    Disabled,
    Planning,
    LotPreview,
    DutchAuction,
    ResolvingPurchase,
    FinalBid,
    Intermission,
    FinalCompanyChoice,
    AllocationReview,
    Countdown,
    Complete
}

public enum OpeningCompanyStatus
{
    Available,
    Sold,
    Withdrawn,
    Chosen,
    Assigned
}

public enum AuctionSessionStatus
{
    Upcoming,
    Live,
    Completed
}

public enum AuctionLotKind
{
    PrototypeTrain,
    Blueprint,
    UsedTrain,
    Cargo,
    GovernmentConcession,
    HaulageContract,
    Receivership
}

public enum AuctionLotStatus
{
    Upcoming,
    Live,
    Sold,
    Passed
}
