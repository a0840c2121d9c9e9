/*
 * Exercises the auction house end to end through commands. Listed builds a game with two human-run
 * companies in which the seller has bought and listed one train. WaitForLiveLot advances the
 * simulation until that train's lot is live. The tests then bid, pause, buy outright or submit
 * invalid commands and check lot status, ownership and treasuries. The last test builds a haulage
 * lot by hand to check that an AI that cannot take it lets the lot close instead of throwing.
 */
using ValteBex.Auctions;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;
using Xunit;
using static ValteBex.Tests.CommandTestGame;

namespace ValteBex.Tests;

public class AuctionTests
{
    /// <summary>
    /// Lakeshore lists its Pioneer; Alice, a second human at the table, presides over Alice Line.
    /// </summary>
    private static (Simulation Sim, Company Seller, Company Buyer, CompanyTrain Train) Listed(decimal openingBid, decimal? buyNow)
    {
        // The second player is made human and founds the buying company, so both sides of the sale
        // are player companies.
        var (sim, _, seller) = WithCompany();
        var alice = sim.State.Players[1];
        alice.IsHuman = true;
        sim.Apply(new FoundCompanyCommand(alice.Id, "Alice Line", City(sim, "Madison").Id, "#00aa00", 75m, 10));
        var buyer = sim.State.Companies.Single(company => company.Id != seller.Id);
        sim.Apply(new BuyTrainCommand(seller.Id, "1T"));
        var train = sim.State.CompanyTrains.Single();
        sim.Apply(new ListTrainForAuctionCommand(seller.Id, train.Id, openingBid, buyNow));
        return (sim, seller, buyer, train);
    }

    private static AuctionLot WaitForLiveLot(Simulation sim, CompanyTrain train)
    {
        // First waits until the first auction year is reached. Then it steps the auction house one
        // second at a time, for at most 300 seconds, until the current lot is live and belongs to
        // this train.
        RunUntil(sim, () => sim.State.CurrentYear >= sim.State.StartingYear + AuctionHouseService.AuctionIntervalYears, 130, 2.5);
        for (var second = 0; second < 300; second++)
        {
            if (sim.State.AuctionHouse.CurrentSession?.CurrentLot is { Status: AuctionLotStatus.Live } lot && lot.SourceTrainId == train.Id)
                return lot;
            sim.UpdateAuctionHouse(1);
        }
        throw new Xunit.Sdk.XunitException("The listed train never went live.");
    }

    [Fact]
    public void ListedTrain_GoesToTheHighestBidderOnceUnpausedAndTheSellerIsPaidLessCommission()
    {
        var (sim, seller, buyer, train) = Listed(100m, null);
        var lot = WaitForLiveLot(sim, train);
        var (sellerTreasury, buyerTreasury) = (seller.Treasury, buyer.Treasury);
        AuctionLotResult? resolved = null;
        sim.AuctionLotResolved += result => resolved = result;

        // The bid is taken from the buyer's treasury as soon as it is placed, not when the lot
        // settles.
        sim.Apply(new PlaceAuctionBidCommand(buyer.Id, lot.Id, 120m));
        Assert.Equal(buyerTreasury - 120m, buyer.Treasury);
        sim.Apply(new SetAuctionPausedCommand(seller.PresidentId!.Value, true));
        // While paused, a full lot duration passes and the lot is still live, so a pause stops the
        // lot's clock.
        sim.UpdateAuctionHouse(AuctionHouseService.LotDurationSeconds);
        Assert.Equal(AuctionLotStatus.Live, lot.Status);

        sim.Apply(new SetAuctionPausedCommand(seller.PresidentId!.Value, false));
        for (var second = 0; second < 40 && lot.Status == AuctionLotStatus.Live; second++)
            sim.UpdateAuctionHouse(1);

        Assert.Equal(AuctionLotStatus.Sold, lot.Status);
        Assert.Equal(buyer.Id, train.CompanyId);
        // The seller receives 114 of the 120 bid, which is 95% of the price after commission.
        Assert.Equal(sellerTreasury + 114m, seller.Treasury);
        Assert.Equal(buyerTreasury - 120m, buyer.Treasury);
        Assert.Equal(buyer.Id, resolved?.WinningCompanyId);
    }

    [Fact]
    public void BuyNow_SettlesTheLiveLotAtOnce()
    {
        var (sim, seller, buyer, train) = Listed(100m, 300m);
        var lot = WaitForLiveLot(sim, train);
        var sellerTreasury = seller.Treasury;
        AuctionLotResult? resolved = null;
        sim.AuctionLotResolved += result => resolved = result;

        sim.Apply(new BuyNowAuctionLotCommand(buyer.Id, lot.Id));

        Assert.Equal(AuctionLotStatus.Sold, lot.Status);
        Assert.Equal(buyer.Id, train.CompanyId);
        // Buy-now pays 300 and the seller receives 285, the same 95% share as a won bid.
        Assert.Equal(sellerTreasury + 285m, seller.Treasury);
        Assert.Equal(lot.Id, resolved?.LotId);
    }

    [Fact]
    public void Bids_AreRefusedFromTheSellerBelowTheMinimumBeyondTheTreasuryOrAfterBuyNowCloses()
    {
        var (sim, seller, buyer, train) = Listed(100m, 300m);
        // A train that is already listed cannot be listed again.
        AssertRefused(sim, new ListTrainForAuctionCommand(seller.Id, train.Id, 100m, null));
        var lot = WaitForLiveLot(sim, train);

        AssertRefused(sim, new PlaceAuctionBidCommand(seller.Id, lot.Id, 150m));
        // 95 is below the opening bid of 100.
        AssertRefused(sim, new PlaceAuctionBidCommand(buyer.Id, lot.Id, 95m));
        AssertRefused(sim, new PlaceAuctionBidCommand(buyer.Id, lot.Id, buyer.Treasury + 10m));
        AssertRefused(sim, new PlaceAuctionBidCommand(buyer.Id, Guid.NewGuid(), 150m));
        // Once this bid of 100 is placed, a further bid of 150 from the same buyer is refused, and
        // buy-now is refused too.
        sim.Apply(new PlaceAuctionBidCommand(buyer.Id, lot.Id, 100m));
        AssertRefused(sim, new PlaceAuctionBidCommand(buyer.Id, lot.Id, 150m));
        AssertRefused(sim, new BuyNowAuctionLotCommand(buyer.Id, lot.Id));
    }

    [Fact]
    public void Listing_IsRefusedWithABuyNowBelowTheOpeningBidOrATooLowOpening()
    {
        var (sim, seller, _, _) = Listed(100m, null);
        sim.Apply(new BuyTrainCommand(seller.Id, "1T"));
        var second = sim.State.CompanyTrains.Last();

        // A buy-now price of 150 below the opening bid of 200 is refused, as is an opening bid of
        // 4.
        AssertRefused(sim, new ListTrainForAuctionCommand(seller.Id, second.Id, 200m, 150m));
        AssertRefused(sim, new ListTrainForAuctionCommand(seller.Id, second.Id, 4m, null));
    }

    [Fact]
    public void AnAiWithoutSpareOperationsLetsAHaulageLotCloseInsteadOfThrowing()
    {
        var sim = Start();
        var rival = sim.State.Players[1];
        sim.Apply(new FoundCompanyCommand(rival.Id, "Rival Line", City(sim, "Madison").Id, "#00aa00", 75m, 10));
        var company = sim.State.Companies.Single();
        sim.Apply(new BuyTrainCommand(company.Id, "2T"));
        // The treasury is raised so money is not what stops the bid; every operation slot is
        // filled with secured private contracts instead, at least one of them.
        company.Treasury = 50_000m;
        sim.State.PublicContracts.AddRange(Enumerable.Range(0, Math.Max(1, company.Operations)).Select(_ => new PublicContract
        {
            Name = "Held", IsPrivate = true, SecuredCompanyId = company.Id,
            ExpiresYear = sim.State.CurrentYear + 5, TargetQuantity = 10,
        }));
        // The lot and session are set directly to live, so the test does not wait for a scheduled
        // session.
        var lot = new AuctionLot { Kind = AuctionLotKind.HaulageContract, Name = "Haulage", HaulageReward = 2000m, OpeningBid = 100m, Status = AuctionLotStatus.Live };
        sim.State.AuctionHouse.CurrentSession = new AuctionSession
        {
            Year = sim.State.CurrentYear, Status = AuctionSessionStatus.Live, Lots = [lot], CurrentLotIndex = 0,
            SecondsRemaining = AuctionHouseService.LotDurationSeconds,
        };

        for (var second = 0; second < 40 && lot.Status == AuctionLotStatus.Live; second++)
            sim.UpdateAuctionHouse(1);

        Assert.Equal(AuctionLotStatus.Passed, lot.Status);
    }
}
