using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Saving;
using ValteBex.Trains;
using ValteBex.World;
using Xunit;

namespace ValteBex.Tests;

/// <summary>The game the command tests share: the seeded small map, a human "Tester" and three AI rivals.</summary>
internal static class CommandTestGame
{
    public static Simulation Start()
    {
        var world = WorldGenerator.GenerateSmall();
        world.GenerationSeed = 7;
        var simulation = new Simulation();
        simulation.StartNewGame(world, "Tester");
        return simulation;
    }

    /// <summary>
    /// The human presides over Lakeshore and, holding 6 of its 10 shares since 1820, over Alice's
    /// Prairie Line, whose other 4 shares Alice keeps.
    /// </summary>
    public static (Simulation Sim, Player Me, Player Alice, Company Acquirer, Company Target) TwoPresidencies()
    {
        var sim = Start();
        var (me, alice) = (sim.State.Players[0], sim.State.Players[1]);
        sim.Apply(new FoundCompanyCommand(me.Id, "Lakeshore", City(sim, "Chicago").Id, "#aa0000", 75m, 8));
        sim.Apply(new FoundCompanyCommand(alice.Id, "Prairie Line", City(sim, "Madison").Id, "#00aa00", 75m, 4));
        var (acquirer, target) = (sim.State.Companies[0], sim.State.Companies[1]);
        sim.Apply(new FloatCompanyCommand(target.Id, 6));
        sim.Apply(new AcquireUnitsCommand(me.Id, target.Id, 6));
        return (sim, me, alice, acquirer, target);
    }

    /// <summary>A started game in which the human has founded Lakeshore in Chicago with 10 founder shares.</summary>
    public static (Simulation Sim, Player Me, Company Co) WithCompany()
    {
        var sim = Start();
        var me = sim.State.Players[0];
        sim.Apply(new FoundCompanyCommand(me.Id, "Lakeshore", City(sim, "Chicago").Id, "#aa0000", 75m, 10));
        return (sim, me, sim.State.Companies.Single());
    }

    /// <summary>As <see cref="WithCompany"/>, with a Pioneer running a Chicago - Rockford service on finished track.</summary>
    public static (Simulation Sim, Player Me, Company Co, TrainService Service) WithService()
    {
        var (sim, me, company) = WithCompany();
        BuildTrack(sim, company, "Chicago", "Rockford");
        return (sim, me, company, StartService(sim, company, "1T", "Chicago", "Rockford").Service);
    }

    /// <summary>Buys a train of the given type and starts it at once on a new route through the named cities.</summary>
    public static (CompanyTrain Train, TrainRoute Route, TrainService Service) StartService(Simulation sim, Company company, string trainTypeId, params string[] stops)
    {
        sim.Apply(new BuyTrainCommand(company.Id, trainTypeId));
        var train = sim.State.CompanyTrains.Last(candidate => candidate.CompanyId == company.Id);
        var route = TrainRouteBuilderService.CreateRoute(company, City(sim, stops[0]), sim.State.TrainRoutes);
        foreach (var stop in stops.Skip(1))
            TrainRouteBuilderService.AddStop(route, City(sim, stop), sim.State.TrainRoutes);
        sim.Apply(new SaveTrainRouteCommand(company.Id, route));
        sim.Apply(new AssignTrainServiceCommand(company.Id, train.Id, route.Id, true));
        return (train, route, sim.State.TrainServices.Single(service => service.CompanyTrainId == train.Id));
    }

    public static City City(Simulation sim, string name) => sim.State.World.Cities.Single(city => city.Name == name);

    public static void BuildTrack(Simulation sim, Company company, string from, string to, TrackConstructionMode mode = TrackConstructionMode.LayTrack)
    {
        sim.Apply(new BuildTrackRouteCommand(company.Id, City(sim, from).Location, City(sim, to).Location, false, mode));
        RunUntil(sim, () => !sim.State.World.Edges.Any(edge => edge.QueuedCompanyId == company.Id || edge.BuildingCompanyId == company.Id), 30);
    }

    public static void RunUntil(Simulation sim, Func<bool> done, double maxSeconds, double step = 0.5)
    {
        for (double elapsed = 0; !done(); elapsed += step)
        {
            Assert.True(elapsed < maxSeconds, "The game did not reach the expected state in time.");
            sim.Update(step);
        }
    }

    /// <summary>The command is refused and the saved form of the game is exactly as before.</summary>
    public static void AssertRefused(Simulation sim, ICommand command)
    {
        var before = GameSaveJson.SerializeState(sim.State);
        Assert.Throws<InvalidOperationException>(() => sim.Apply(command));
        Assert.Equal(before, GameSaveJson.SerializeState(sim.State));
    }
}
