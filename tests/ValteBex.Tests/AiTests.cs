using ValteBex.Ai;
using ValteBex.Core;
using ValteBex.World;
using Xunit;

namespace ValteBex.Tests;

public class AiTests
{
    [Fact]
    public void AiRivalsFoundLayTrackAndRunEarningServices()
    {
        var sim = StartWithAi(seconds: 180);
        var state = sim.State;
        var aiCompanies = state.Companies.Where(company => state.Players.Any(player => player.Id == company.PresidentId && player.IsAi)).ToList();

        Assert.Contains(aiCompanies, company =>
            state.World.Edges.Any(edge => edge.OwnerCompanyId == company.Id)
            && state.Stations.Any(station => station.OwnerCompanyId == company.Id)
            && state.TrainServices.Any(service => service.CompanyId == company.Id && service.IsRunning));
        Assert.Contains(state.CompanyTrains, train => aiCompanies.Any(company => company.Id == train.CompanyId) && train.LifetimeRevenue > 0m);
        Assert.True(state.CurrentYear > state.StartingYear + 2);
    }

    [Fact]
    public void TheHumanSeatIsLeftToThePlayer()
    {
        var sim = StartWithAi(seconds: 40);
        var state = sim.State;
        var human = state.Players[0];

        Assert.True(human.IsHuman);
        Assert.All(state.Players.Skip(1), player => Assert.True(player.IsAi));
        Assert.NotEmpty(state.Companies);
        Assert.DoesNotContain(state.Companies, company => company.PresidentId == human.Id);
        Assert.DoesNotContain(state.EquityPositions, position => position.OwnerId == human.Id);
        Assert.Equal(1500m, human.Cash);
    }

    private static Simulation StartWithAi(int seconds)
    {
        var world = WorldGenerator.GenerateSmall();
        world.GenerationSeed = 20;
        var sim = new Simulation { EnableAiPlayers = true };
        sim.StartNewGame(world, "Dave", null);
        for (int second = 0; second < seconds; second++)
        {
            sim.Update(1);
            AiDirector.DrainPendingPlans(sim, TimeSpan.FromSeconds(10));
        }
        return sim;
    }
}
