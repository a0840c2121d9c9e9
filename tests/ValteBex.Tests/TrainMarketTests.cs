/*
 * Tests the used-train market. Selling a train to the market pays its market sale value and ends
 * its service, and another company can then buy it for the used purchase price. Retiring a train
 * pays its resale value and removes it entirely. NewGame, StartService and Run come from
 * TrainMovementTests, and FoundRival makes the second player president of a company at Rockford.
 * The last test checks that a closed city market keeps its pools without trading.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.World;
using Xunit;
using static ValteBex.Tests.CommandTestGame;
using static ValteBex.Tests.TrainMovementTests;

namespace ValteBex.Tests;

public class TrainMarketTests
{
    [Fact]
    public void SoldTrainGoesToTheUsedMarketAndAnotherRailwayBuysIt()
    {
        var (sim, lake) = NewGame("Chicago", "Madison");
        var (train, route, _) = StartService(sim, lake, "1T", "Chicago", "Madison");
        var rival = FoundRival(sim, 12);
        var type = sim.State.TrainTypes["1T"];
        Run(sim, 10, () => train.RunState == TrainRunState.Running);
        decimal lakeBefore = lake.Treasury;

        // The sale pays GetMarketSaleValue and moves the train to UsedTrainsForSale, taking it out
        // of the fleet and dropping its service.
        sim.Apply(new SellTrainToMarketCommand(lake.Id, train.Id));

        Assert.Equal(lakeBefore + TrainSellService.GetMarketSaleValue(train, type), lake.Treasury);
        Assert.Equal([train], sim.State.UsedTrainsForSale);
        Assert.DoesNotContain(train, sim.State.CompanyTrains);
        Assert.Empty(sim.State.TrainServices);
        Assert.False(route.IsRunning);

        decimal rivalBefore = rival.Treasury;
        // Buying charges GetUsedPurchasePrice, which is separate from the sale value, and hands
        // over the same train object with a new CompanyId.
        sim.Apply(new BuyUsedTrainCommand(rival.Id, train.Id));

        Assert.Equal(rival.Id, train.CompanyId);
        Assert.Equal(rivalBefore - TrainSellService.GetUsedPurchasePrice(train, type), rival.Treasury);
        Assert.Contains(train, sim.State.CompanyTrains);
        Assert.Empty(sim.State.UsedTrainsForSale);
        // The bought train starts idle with no releasable cargo, so no cargo passes between
        // owners.
        Assert.Equal((TrainRunState.Idle, 0), (train.RunState, TrainStateMachine.GetReleasableCargoQuantity(train)));
    }

    [Fact]
    public void RetiredTrainPaysSalvageAndEndsItsService()
    {
        var (sim, lake) = NewGame("Chicago", "Madison");
        var (train, route, _) = StartService(sim, lake, "1T", "Chicago", "Madison");
        decimal before = lake.Treasury;

        sim.Apply(new SellTrainCommand(lake.Id, train.Id));

        Assert.Equal(before + TrainSellService.GetResaleValue(train, sim.State.TrainTypes["1T"]), lake.Treasury);
        Assert.Empty(sim.State.CompanyTrains);
        Assert.Empty(sim.State.UsedTrainsForSale);
        Assert.Empty(sim.State.TrainServices);
        Assert.False(route.IsRunning);
        // Selling the same train again throws, since it is no longer in the fleet.
        Assert.Throws<InvalidOperationException>(() => sim.Apply(new SellTrainCommand(lake.Id, train.Id)));
    }

    [Fact]
    public void UsedTrainIsRefusedWithoutCashOrFleetRoomAndStaysForSale()
    {
        var (sim, lake) = NewGame("Chicago");
        // Three bought trains with one sold in between leave the company at its fleet limit, so it
        // cannot buy back the train it sold.
        sim.Apply(new BuyTrainCommand(lake.Id, "1T"));
        sim.Apply(new BuyTrainCommand(lake.Id, "1T"));
        var sold = sim.State.CompanyTrains[0];
        sim.Apply(new SellTrainToMarketCommand(lake.Id, sold.Id));
        sim.Apply(new BuyTrainCommand(lake.Id, "1T"));
        // Founded with 1 unit rather than 12, this rival does not have the cash for the used
        // train.
        var poor = FoundRival(sim, 1);
        (decimal lakeCash, decimal poorCash) = (lake.Treasury, poor.Treasury);

        var full = Assert.Throws<InvalidOperationException>(() => sim.Apply(new BuyUsedTrainCommand(lake.Id, sold.Id)));
        Assert.Contains("fleet limit", full.Message);
        Assert.Throws<InvalidOperationException>(() => sim.Apply(new BuyUsedTrainCommand(poor.Id, sold.Id)));

        // Both refusals leave the listing, both treasuries and the recorded owner unchanged. A
        // listed train keeps its seller's CompanyId until someone buys it.
        Assert.Equal([sold], sim.State.UsedTrainsForSale);
        Assert.Equal((lakeCash, poorCash), (lake.Treasury, poor.Treasury));
        Assert.Equal(lake.Id, sold.CompanyId);
    }

    [Fact]
    public void UsedTrainBoughtWhilePositioningStartsFromItsNewOwnersHeadquarters()
    {
        var (sim, lake) = NewGame("Chicago", "Madison");
        var (train, _, _) = StartService(sim, lake, "1T", "Madison", "Chicago");
        // A quarter second is enough for the train to start positioning towards its route start at
        // Madison.
        sim.Update(0.25);
        Assert.Equal(TrainRunState.PositioningToRouteStart, train.RunState);
        sim.Apply(new SellTrainToMarketCommand(lake.Id, train.Id));
        var rival = FoundRival(sim, 12);
        var rockford = City(sim, "Rockford");
        // The rival lays track from Rockford to Chicago and waits until nothing is queued or
        // building, so its new route runs on finished track.
        sim.Apply(new BuildTrackRouteCommand(rival.Id, rockford.Location, City(sim, "Chicago").Location, true, TrackConstructionMode.LayTrack));
        Run(sim, 20, () => !sim.State.World.Edges.Any(edge => edge.BuildingCompanyId == rival.Id || edge.QueuedCompanyId == rival.Id));
        sim.Apply(new BuyUsedTrainCommand(rival.Id, train.Id));

        var route = TrainRouteBuilderService.CreateRoute(rival, City(sim, "Chicago"), sim.State.TrainRoutes);
        TrainRouteBuilderService.AddStop(route, rockford, sim.State.TrainRoutes);
        sim.Apply(new SaveTrainRouteCommand(rival.Id, route));
        sim.Apply(new AssignTrainServiceCommand(rival.Id, train.Id, route.Id, true));
        sim.Update(0.25);

        // After the purchase, positioning starts from the rival's headquarters at Rockford, not
        // from where the train was when it was sold.
        Assert.Equal(rockford.Location, TrainStateMachine.GetCurrentPositioningSegment(sim.State, train, route)?.From);
    }

    /// <summary>
    /// Founds the second player's company at Rockford with the given unit count and finds it again
    /// by its president.
    /// </summary>
    private static Company FoundRival(Simulation sim, int units)
    {
        var alice = sim.State.Players.Single(player => player.Name == "Alice");
        sim.Apply(new FoundCompanyCommand(alice.Id, "Rock River", City(sim, "Rockford").Id, "#3355aa", 100m, units));
        return sim.State.Companies.Single(company => company.PresidentId == alice.Id);
    }

    [Fact]
    public void ClosedMarketKeepsItsPoolsForWhenItOpens()
    {
        var city = new City("Harbour", new HexCoordinate(0, 0), 5) { Role = EconomicRole.Port }
            .AddSupply(ResourceType.Coal, 10)
            .AddDemand(ResourceType.Steel, 8);
        // With the market closed, regeneration and takes happen below: both takes return zero.
        city.IsMarketOpen = false;

        city.RegenerateResourcePools(0.5m);
        Assert.Equal((0, 0), (city.TakeSupply(ResourceType.Coal, 3), city.TakeDemand(ResourceType.Steel, 3)));
        city.IsMarketOpen = true;

        // Once reopened, the pools still hold their starting 10 coal and 8 steel, untouched by the
        // regeneration and takes made while closed.
        Assert.Equal((10m, 8m), (city.GetSupplyPool(ResourceType.Coal), city.GetDemandPool(ResourceType.Steel)));
    }
}
