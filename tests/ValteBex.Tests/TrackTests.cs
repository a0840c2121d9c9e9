/*
 * Tests how a company lays, doubles, removes and builds on track through commands applied to the
 * simulation. WithCompany provides a company with a headquarters station at Chicago and, as the
 * first test shows, a treasury of 750. BuildTrack and RunUntil from the shared fixture lay a line
 * and advance time until a condition holds. A route is paid for when it is ordered, then its edges
 * are queued and become owned over time. Doubling costs three quarters of the base cost, and
 * removal refunds 15 percent of it.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.World;
using Xunit;
using static ValteBex.Tests.CommandTestGame;

namespace ValteBex.Tests;

public class TrackTests
{
    /// <summary>
    /// Counts only finished track. Queued or building edges have no OwnerCompanyId yet, as the
    /// first test shows right after ordering.
    /// </summary>
    private static List<MapEdge> Owned(Simulation sim, Guid companyId) =>
        sim.State.World.Edges.Where(edge => edge.OwnerCompanyId == companyId).ToList();

    [Fact]
    public void BuildTrackRoute_ChargesTheRouteAndCompletesTheTrackOverTime()
    {
        var (sim, _, company) = WithCompany();
        var chicago = City(sim, "Chicago").Location;
        var rockford = City(sim, "Rockford").Location;
        // The preview supplies the cost and edge count the command is expected to match.
        var preview = sim.State.FindTrackRoute(company.Id, chicago, rockford);

        sim.Apply(new BuildTrackRouteCommand(company.Id, chicago, rockford, false, TrackConstructionMode.LayTrack));

        // Payment is taken in full when the route is ordered, while Owned is still empty.
        Assert.Equal(750m - preview.TotalCost, company.Treasury);
        Assert.Empty(Owned(sim, company.Id));
        // Waits, with a limit of 30 passed to RunUntil, until every previewed edge is owned.
        RunUntil(sim, () => Owned(sim, company.Id).Count == preview.Edges.Count, 30);
        Assert.True(sim.State.IsCompanyCompletedNetworkHex(company.Id, rockford));
        Assert.DoesNotContain(sim.State.World.Edges, edge => edge.QueuedCompanyId == company.Id);
    }

    [Fact]
    public void BuildTrackRoute_AlongTheFinishedLine_SpendsNothingAndDoesNotThrow()
    {
        var (sim, _, company) = WithCompany();
        BuildTrack(sim, company, "Chicago", "Rockford");
        var treasury = company.Treasury;

        // Ordering an already finished line leaves nothing to build, so the treasury is unchanged
        // and no exception is raised.
        sim.Apply(new BuildTrackRouteCommand(company.Id, City(sim, "Chicago").Location, City(sim, "Rockford").Location, false, TrackConstructionMode.LayTrack));

        Assert.Equal(treasury, company.Treasury);
    }

    [Fact]
    public void ModifyTrack_DoublesForThreeQuartersOfItsCostAndRemovalPaysSalvage()
    {
        var (sim, _, company) = WithCompany();
        BuildTrack(sim, company, "Chicago", "Rockford");
        var edges = Owned(sim, company.Id);
        var ids = edges.Select(edge => edge.Id).ToList();
        // The base cost is the sum of BuildCost over the line. For example, edges totalling 100
        // cost 75 to double and refund 15 when removed.
        var baseCost = edges.Sum(edge => edge.BuildCost);
        var treasury = company.Treasury;

        sim.Apply(new ModifyTrackCommand(company.Id, ids, false));
        Assert.Equal(treasury - baseCost * 0.75m, company.Treasury);
        RunUntil(sim, () => edges.All(edge => edge.TrackCapacity == TrackCapacity.Double), 30);

        treasury = company.Treasury;
        // Passing true removes the track: ownership is cleared and capacity goes back to single.
        // The 0.15 salvage is worked out on the base cost, not on the amount spent doubling.
        sim.Apply(new ModifyTrackCommand(company.Id, ids, true));
        Assert.Equal(treasury + baseCost * 0.15m, company.Treasury);
        Assert.All(edges, edge =>
        {
            Assert.Null(edge.OwnerCompanyId);
            Assert.Equal(TrackCapacity.Single, edge.TrackCapacity);
        });
    }

    [Fact]
    public void RemovingTrackUnderARunningService_StopsTheServiceAndIdlesItsTrain()
    {
        var (sim, _, company, service) = WithService();
        // Waits until the train is Running, so the removal hits an active service.
        RunUntil(sim, () => sim.State.CompanyTrains.Single().RunState == TrainRunState.Running, 30);

        sim.Apply(new ModifyTrackCommand(company.Id, Owned(sim, company.Id).Select(edge => edge.Id).ToList(), true));

        Assert.False(service.IsRunning);
        Assert.False(service.IsEnabled);
        Assert.Equal(TrainRunState.Idle, sim.State.CompanyTrains.Single().RunState);
    }

    [Fact]
    public void BuildTrackRoute_IsRefusedAwayFromTheNetworkOrBeyondTheTreasury()
    {
        var (sim, _, company) = WithCompany();

        // Rockford to Madison does not touch the company's network, so it is refused. The second
        // refusal is purely about cash.
        AssertRefused(sim, new BuildTrackRouteCommand(company.Id, City(sim, "Rockford").Location, City(sim, "Madison").Location, false, TrackConstructionMode.LayTrack));
        company.Treasury = 10m;
        AssertRefused(sim, new BuildTrackRouteCommand(company.Id, City(sim, "Chicago").Location, City(sim, "Rockford").Location, false, TrackConstructionMode.LayTrack));
    }

    [Fact]
    public void ModifyTrack_IsRefusedForTrackNotOwnedAlreadyDoubleUnaffordableOrUnderWorks()
    {
        var (sim, _, company) = WithCompany();
        var ids = sim.State.FindTrackRoute(company.Id, City(sim, "Chicago").Location, City(sim, "Rockford").Location)
            .Edges.Select(edge => edge.Id).ToList();
        // Before any line is built, the company owns none of these edges.
        AssertRefused(sim, new ModifyTrackCommand(company.Id, ids, false));

        // Track laid as double cannot be doubled again.
        BuildTrack(sim, company, "Chicago", "Rockford", TrackConstructionMode.LayDoubleTrack);
        AssertRefused(sim, new ModifyTrackCommand(company.Id, ids, false));

        // Removing and relaying the line leaves single track, ready for the cash and works checks
        // that follow.
        sim.Apply(new ModifyTrackCommand(company.Id, ids, true));
        BuildTrack(sim, company, "Chicago", "Rockford");
        var treasury = company.Treasury;
        company.Treasury = 1m;
        AssertRefused(sim, new ModifyTrackCommand(company.Id, ids, false));

        company.Treasury = treasury;
        sim.Apply(new ModifyTrackCommand(company.Id, ids, false));
        // Once doubling is ordered the edges are under works, and removal is refused while that
        // work is pending.
        AssertRefused(sim, new ModifyTrackCommand(company.Id, ids, true));
    }

    [Fact]
    public void Station_IsBuiltOnConnectedTrackAndUpgraded()
    {
        var (sim, _, company) = WithCompany();
        BuildTrack(sim, company, "Chicago", "Rockford");
        var rockford = City(sim, "Rockford").Location;
        var treasury = company.Treasury;

        // A station costs 150, and the first upgrade costs 300 and takes it to level 2.
        sim.Apply(new BuildStationCommand(company.Id, rockford));
        var station = sim.State.GetStationAt(rockford)!;
        Assert.Equal(company.Id, station.OwnerCompanyId);
        Assert.Equal(treasury - 150m, company.Treasury);

        sim.Apply(new UpgradeStationCommand(company.Id, station.Id));
        Assert.Equal(2, station.Level);
        Assert.Equal(treasury - 150m - 300m, company.Treasury);
    }

    [Fact]
    public void Warehouse_IsBuiltOnOwnTrackWithAStationAndTheCompanysOperationsLevel()
    {
        var (sim, _, company) = WithCompany();
        BuildTrack(sim, company, "Chicago", "Rockford");
        company.Treasury += 3000m;
        // Improving operations after the 3000 top-up raises the company's operations level, and
        // the warehouse is then expected at level 2.
        sim.Apply(new ImproveOperationsCommand(company.Id));
        // Picks a hex on owned track that has no station and no city, so the warehouse site is
        // free.
        var site = Owned(sim, company.Id).SelectMany(edge => new[] { edge.A, edge.B })
            .First(hex => sim.State.GetStationAt(hex) is null && !sim.State.World.Cities.Any(city => city.Location == hex));
        var treasury = company.Treasury;

        sim.Apply(new BuildWarehouseCommand(company.Id, site));

        var warehouse = Assert.Single(sim.State.Warehouses);
        Assert.Equal(site, warehouse.Location);
        Assert.Equal(2, warehouse.Level);
        Assert.Equal(treasury - 1000m, company.Treasury);
        // Building the warehouse also places a station owned by the company on that hex. A second
        // warehouse on the same hex is refused.
        Assert.Equal(company.Id, sim.State.GetStationAt(site)!.OwnerCompanyId);
        AssertRefused(sim, new BuildWarehouseCommand(company.Id, site));
    }

    [Fact]
    public void StationsAndWarehouses_AreRefusedOffTheNetworkOrForAnotherCompany()
    {
        var (sim, _, company) = WithCompany();
        BuildTrack(sim, company, "Chicago", "Rockford");
        var alice = sim.State.Players[1];
        sim.Apply(new FoundCompanyCommand(alice.Id, "Alice Line", City(sim, "Madison").Id, "#00aa00", 75m, 10));
        var rival = sim.State.Companies.Single(candidate => candidate.Id != company.Id);
        var hq = sim.State.GetStationAt(City(sim, "Chicago").Location)!;
        company.Treasury += 3000m;

        // Peoria is off the network and Chicago already has the headquarters station. The rival
        // owns neither the headquarters nor any track at Rockford.
        AssertRefused(sim, new BuildStationCommand(company.Id, City(sim, "Peoria").Location));
        AssertRefused(sim, new BuildStationCommand(company.Id, City(sim, "Chicago").Location));
        AssertRefused(sim, new UpgradeStationCommand(rival.Id, hq.Id));
        AssertRefused(sim, new BuildWarehouseCommand(company.Id, City(sim, "Peoria").Location));
        AssertRefused(sim, new BuildWarehouseCommand(rival.Id, City(sim, "Rockford").Location));
        // Two upgrades succeed and the third is refused, so the headquarters station stops after
        // two upgrades from its starting level.
        sim.Apply(new UpgradeStationCommand(company.Id, hq.Id));
        sim.Apply(new UpgradeStationCommand(company.Id, hq.Id));
        AssertRefused(sim, new UpgradeStationCommand(company.Id, hq.Id));
    }

    [Fact]
    public void BuildTrackRoute_AgainWhileTheLineIsBeingBuilt_DoesNotQueueItsEdgesTwice()
    {
        var (sim, _, company) = WithCompany();
        var (chicago, rockford) = (City(sim, "Chicago").Location, City(sim, "Rockford").Location);
        sim.Apply(new BuildTrackRouteCommand(company.Id, chicago, rockford, false, TrackConstructionMode.LayTrack));
        // Records each queued edge's QueueOrder, so the test can check that the second order
        // leaves the queue exactly as it was.
        var queue = sim.State.World.Edges.Where(edge => edge.QueuedCompanyId == company.Id)
            .ToDictionary(edge => edge.Id, edge => edge.QueueOrder);
        var treasury = company.Treasury;

        sim.Apply(new BuildTrackRouteCommand(company.Id, chicago, rockford, false, TrackConstructionMode.LayTrack));

        Assert.Equal(treasury, company.Treasury);
        // No edge may be both under construction and still queued for the company.
        Assert.DoesNotContain(sim.State.World.Edges, edge => edge.BuildingCompanyId == company.Id && edge.QueuedCompanyId == company.Id);
        Assert.Equal(queue, sim.State.World.Edges.Where(edge => edge.QueuedCompanyId == company.Id)
            .ToDictionary(edge => edge.Id, edge => edge.QueueOrder));
    }

    [Fact]
    public void BuildTrackRoute_SingleOverOwnQueuedDoubleLine_ChargesNothingAndKeepsDouble()
    {
        var (sim, _, company) = WithCompany();
        company.Treasury = 5000m;
        var (chicago, rockford) = (City(sim, "Chicago").Location, City(sim, "Rockford").Location);
        // After ordering double track, ordering single over the same planned edges must neither
        // charge again nor lower their target back to single.
        sim.Apply(new BuildTrackRouteCommand(company.Id, chicago, rockford, false, TrackConstructionMode.LayDoubleTrack));
        var treasury = company.Treasury;
        var planned = sim.State.World.Edges.Where(edge => edge.QueuedCompanyId == company.Id || edge.BuildingCompanyId == company.Id).ToList();

        sim.Apply(new BuildTrackRouteCommand(company.Id, chicago, rockford, false, TrackConstructionMode.LayTrack));

        Assert.NotEmpty(planned);
        Assert.All(planned, edge => Assert.Equal(TrackCapacity.Double, edge.TargetTrackCapacity));
        Assert.Equal(treasury, company.Treasury);
    }
}
