/*
 * Tests company insolvency and player bankruptcy over simulated months. StartLossMakingRailway
 * founds a railway that starts its service with only 10 in the treasury. RunWithAuctions advances
 * both the simulation and the auction house, so a receivership lot can open, take bids and settle.
 * Tests follow the notices the simulation raises and check what becomes of the company's track,
 * trains and shares.
 */
using ValteBex.Auctions;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Scenarios;
using ValteBex.World;
using Xunit;
using static ValteBex.Tests.CommandTestGame;
using static ValteBex.Tests.TrainMovementTests;

namespace ValteBex.Tests;

public class InsolvencyTests
{
    [Fact]
    public void RailwayBelowZeroForAYearGoesToAuctionAndIsWoundUpWithoutABuyer()
    {
        var (sim, company) = StartLossMakingRailway(null);
        var notices = new List<CompanyInsolvencyNotice>();
        sim.CompanyInsolvencyNoticeRaised += notices.Add;

        // With no rival railway to bid, the receivership lot goes unsold. The company is then
        // removed along with its track ownership, trains and shareholdings.
        RunWithAuctions(sim, 300, () => !sim.State.Companies.Contains(company));

        // The first notice is the warning, the second the entry into receivership.
        Assert.Equal([false, true], notices.Select(notice => notice.EnteredReceivership));
        Assert.DoesNotContain(company, sim.State.Companies);
        Assert.DoesNotContain(sim.State.World.Edges, edge => edge.OwnerCompanyId == company.Id);
        Assert.Empty(sim.State.CompanyTrains);
        Assert.DoesNotContain(sim.State.EquityPositions, position => position.CompanyId == company.Id);
    }

    [Fact]
    public void BidderTakesOverTheFailedRailwayAndShareholdersShareWhatIsLeftAfterItsDebt()
    {
        var (sim, company) = StartLossMakingRailway(null);
        var alice = sim.State.Players.Single(player => player.Name == "Alice");
        sim.Apply(new FoundCompanyCommand(alice.Id, "Port Line", City(sim, "Milwaukee").Id, "#3355aa", 100m, 10));
        var rival = sim.State.Companies.Single(candidate => candidate.PresidentId == alice.Id);
        var dave = sim.State.Players[0];
        // Waits for the receivership lot to go live. Alice's Port Line, with 1000 in its treasury
        // from 10 shares at 100, is the bidder.
        RunWithAuctions(sim, 200, () => sim.State.AuctionHouse.CurrentSession?.CurrentLot is { Kind: AuctionLotKind.Receivership, Status: AuctionLotStatus.Live });
        var lot = sim.State.AuctionHouse.CurrentSession!.CurrentLot!;
        (decimal debt, decimal cash, decimal treasury) = (-company.Treasury, dave.Cash, rival.Treasury);
        var edges = sim.State.World.Edges.Where(edge => edge.OwnerCompanyId == company.Id).ToList();

        // The bid of 300 pays the debt first. Dave gets the rest, rounded to a whole amount, so a
        // debt of 120 would leave him 180.
        sim.Apply(new PlaceAuctionBidCommand(rival.Id, lot.Id, 300m));
        RunWithAuctions(sim, 60, () => !sim.State.Companies.Contains(company));

        Assert.Equal(AuctionLotStatus.Sold, lot.Status);
        Assert.DoesNotContain(company, sim.State.Companies);
        // The winner takes over every edge the failed railway owned and every train in the game.
        Assert.All(edges, edge => Assert.Equal(rival.Id, edge.OwnerCompanyId));
        Assert.All(sim.State.CompanyTrains, train => Assert.Equal(rival.Id, train.CompanyId));
        Assert.Equal(treasury - 300m, rival.Treasury);
        Assert.Equal(cash + Math.Round(300m - debt, 0, MidpointRounding.AwayFromZero), dave.Cash);
    }

    [Fact]
    public void RailwayThatRaisesCashAfterItsWarningLeavesDistress()
    {
        var (sim, company) = StartLossMakingRailway(null);
        var notices = new List<CompanyInsolvencyNotice>();
        sim.CompanyInsolvencyNoticeRaised += notices.Add;
        RunWithAuctions(sim, 120, () => notices.Count > 0);
        Assert.True(company.InsolvencyWarningIssued);

        // Issuing three shares to the market brings the treasury back above zero after the
        // warning.
        sim.Apply(new IssueCompanySharesCommand(sim.State.Players[0].Id, company.Id, 3));
        RunWithAuctions(sim, 10, () => false);

        Assert.True(company.Treasury > 0m);
        // Ten more seconds reset the insolvency counters, and no second notice is raised.
        Assert.Equal((0, false, false), (company.ConsecutiveInsolventMonths, company.InsolvencyWarningIssued, company.IsInReceivership));
        Assert.Single(notices);
    }

    [Fact]
    public void PlayerInArrearsForAYearIsDeclaredBankruptAndTheGameEnds()
    {
        var (sim, dave) = YearEndTests.StartInArrears();
        var company = sim.State.Companies.Single();
        var notices = new List<PlayerInsolvencyNotice>();
        sim.PlayerInsolvencyNoticeRaised += notices.Add;

        // Dave starts in arrears, and the run stops as soon as the game is over.
        Run(sim, 90, () => sim.State.IsGameOver);

        Assert.Equal([false, true], notices.Select(notice => notice.DeclaredBankrupt));
        // The bankruptcy notice lists the presidency Dave lost. His cash, loans and shares are
        // cleared, and the company is left without a president.
        Assert.Equal([company.Name], notices[1].LostPresidencies);
        Assert.True(dave.IsBankrupt);
        Assert.Equal(0m, dave.Cash);
        Assert.Empty(dave.Loans);
        Assert.DoesNotContain(sim.State.EquityPositions, position => position.OwnerId == dave.Id);
        Assert.Null(company.PresidentId);
        Assert.True(sim.State.IsGameOver);
    }

    [Fact]
    public void ReceivershipIsSuspendedWhenTheScenarioDisablesIt()
    {
        // With receivership disabled, the treasury stays negative, yet no insolvent months are
        // counted and the company stays in the game.
        var (sim, company) = StartLossMakingRailway(new ScenarioRules { DisableCompanyReceivership = true });

        RunWithAuctions(sim, 200, () => false);

        Assert.True(company.Treasury < 0m);
        Assert.False(company.IsInReceivership);
        Assert.Equal(0, company.ConsecutiveInsolventMonths);
        Assert.Contains(company, sim.State.Companies);
    }

    /// <summary>A passenger service to Rockford, where nobody alights, leaves a ten-pound treasury to meet a year of costs.</summary>
    private static (Simulation Sim, Company Company) StartLossMakingRailway(ScenarioRules? rules)
    {
        var sim = new Simulation();
        // With no rules, no scenario is passed and the game starts as a plain new game.
        sim.StartNewGame(WorldGenerator.GenerateSmall(), "Dave", rules is null ? null : new GameScenario { Id = "insolvency", Name = "Insolvency", Rules = rules });
        var (chicago, rockford) = (City(sim, "Chicago"), City(sim, "Rockford"));
        // Ten shares at 52 give a treasury of 520. Track to Rockford, a station there and a 1T
        // train bring it down to the asserted 10.
        sim.Apply(new FoundCompanyCommand(sim.State.Players[0].Id, "Lake Line", chicago.Id, "#aa3322", 52m, 10));
        var company = sim.State.Companies.Single();
        sim.Apply(new BuildTrackRouteCommand(company.Id, chicago.Location, rockford.Location, true, TrackConstructionMode.LayTrack));
        Run(sim, 30, () => !sim.State.World.Edges.Any(edge => edge.BuildingCompanyId == company.Id));
        sim.Apply(new BuildStationCommand(company.Id, rockford.Location));
        StartService(sim, company, "1T", "Chicago", "Rockford");
        Assert.Equal(10m, company.Treasury);
        return (sim, company);
    }

    private static void RunWithAuctions(Simulation sim, double seconds, Func<bool> until)
    {
        // Unlike RunUntil, this loop stops quietly when time runs out and leaves the verdict to
        // the test's own asserts. Each half-second step updates the simulation and then the
        // auction house.
        for (double elapsed = 0; elapsed < seconds && !until(); elapsed += 0.5)
        {
            sim.Update(0.5);
            sim.UpdateAuctionHouse(0.5);
        }
    }
}
