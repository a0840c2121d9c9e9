/*
 * Immutable command records, each implementing ICommand, carry the inputs for auction actions:
 * bidding on or buying a lot, listing a train or cargo for auction, and withdrawing a consignment.
 */
namespace ValteBex.Commands
{
    /// <summary>
    /// DeliveryWarehouseId is optional and is null when a caller omits it.
    /// </summary>
    public sealed record PlaceAuctionBidCommand(Guid CompanyId, Guid LotId, decimal Amount, Guid? DeliveryWarehouseId = null) : ICommand;
    public sealed record BuyNowAuctionLotCommand(Guid CompanyId, Guid LotId, Guid? DeliveryWarehouseId = null) : ICommand;
    /// <summary>
    /// BuyNowPrice is nullable but has no default, so callers must pass null explicitly.
    /// </summary>
    public sealed record ListTrainForAuctionCommand(Guid CompanyId, Guid TrainId, decimal OpeningBid, decimal? BuyNowPrice) : ICommand;
    public sealed record ListWarehouseCargoForAuctionCommand(Guid CompanyId, Guid WarehouseId, World.ResourceType Resource, int Quantity, decimal OpeningBid, decimal? BuyNowPrice) : ICommand;
    public sealed record ListHeadquartersCargoForAuctionCommand(Guid CompanyId, World.ResourceType Resource, int Quantity, decimal OpeningBid, decimal? BuyNowPrice) : ICommand;
    /// <summary>
    /// Only the company is identified; no lot or consignment id is carried.
    /// </summary>
    public sealed record WithdrawAuctionConsignmentCommand(Guid CompanyId) : ICommand;
}
