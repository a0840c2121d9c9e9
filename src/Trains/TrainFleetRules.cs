/*
 * Caps the number of trains a company may hold at its Operations value plus one, counting trains
 * it owns and, optionally, a train it is currently winning at auction; EnsureCanAcquireTrain
 * throws when another train would exceed the cap.
 */
using ValteBex.Auctions;
using ValteBex.Economy;

namespace ValteBex.Trains;

public static class TrainFleetRules
{
    /// <summary>
    /// Never below 1, so Operations 2 allows 3 trains.
    /// </summary>
    public static int GetFleetLimit(Company company) => Math.Max(1, company.Operations + 1);

    public static int GetOwnedTrainCount(Core.GameState state, Guid companyId) =>
        state.CompanyTrains.Count(train => train.CompanyId == companyId);

    /// <summary>
    /// Counts 1 only while the company leads a live prototype or used-train lot, so a train it may
    /// win already counts against the limit.
    /// </summary>
    public static int GetReservedIncomingTrainCount(Core.GameState state, Guid companyId)
    {
        var lot = state.AuctionHouse.CurrentSession?.CurrentLot;
        return lot is { Status: AuctionLotStatus.Live, CurrentBidderCompanyId: { } leader }
            && leader == companyId
            && lot.Kind is AuctionLotKind.PrototypeTrain or AuctionLotKind.UsedTrain
            ? 1
            : 0;
    }

    public static bool CanAcquireTrain(Core.GameState state, Company company, bool includeAuctionReservation = true) =>
        GetOwnedTrainCount(state, company.Id) + (includeAuctionReservation ? GetReservedIncomingTrainCount(state, company.Id) : 0) < GetFleetLimit(company);

    public static void EnsureCanAcquireTrain(Core.GameState state, Company company, bool includeAuctionReservation = true)
    {
        if (CanAcquireTrain(state, company, includeAuctionReservation))
            return;

        throw new InvalidOperationException(
            $"{company.Name} already owns or has reserved {GetFleetLimit(company)} trains. Improve Operations or release a train first.");
    }
}
