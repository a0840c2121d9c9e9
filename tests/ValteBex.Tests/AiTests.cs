using ValteBex.Ai;
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Scenarios;
using ValteBex.World;
using Xunit;

namespace ValteBex.Tests;

public class AiTests
{
    [Fact]
    public void AiRivalsFoundLayTrackAndRunEarningServices()
    {
        // Three minutes with AI enabled is long enough for rivals to found, build, earn and see
        // more than two game years pass.
        var sim = StartWithAi(seconds: 180);
        var state = sim.State;
        // AI companies are those whose president is an AI player; a human-run company would not
        // prove anything about the AI.
        var aiCompanies = state.Companies.Where(company => state.Players.Any(player => player.Id == company.PresidentId && player.IsAi)).ToList();

        Assert.Contains(aiCompanies, company =>
            state.World.Edges.Any(edge => edge.OwnerCompanyId == company.Id)
            && state.Stations.Any(station => station.OwnerCompanyId == company.Id)
            && state.TrainServices.Any(service => service.CompanyId == company.Id && service.IsRunning));
        // Positive lifetime revenue shows an AI service has actually delivered, not just started
        // running.
        Assert.Contains(state.CompanyTrains, train => aiCompanies.Any(company => company.Id == train.CompanyId) && train.LifetimeRevenue > 0m);
        Assert.True(state.CurrentYear > state.StartingYear + 2);
    }

    [Fact]
    public void TheHumanSeatIsLeftToThePlayer()
    {
        var sim = StartWithAi(seconds: 40);
        var state = sim.State;
        // Seat 0 is the human; every later seat is AI.
        var human = state.Players[0];

        Assert.True(human.IsHuman);
        Assert.All(state.Players.Skip(1), player => Assert.True(player.IsAi));
        Assert.NotEmpty(state.Companies);
        // The AI must never found a company on the human's behalf or buy shares for them.
        Assert.DoesNotContain(state.Companies, company => company.PresidentId == human.Id);
        Assert.DoesNotContain(state.EquityPositions, position => position.OwnerId == human.Id);
        // The human's starting 1500 is untouched, so nothing was spent on their account.
        Assert.Equal(1500m, human.Cash);
    }

    [Fact]
    public void RivalsWaitForTheHumansFirstTrackWhenTheScenarioDelaysThem()
    {
        // With a two-month delay the rivals stay idle until the human lays track, so no company
        // exists after 40 seconds.
        var scenario = new GameScenario { Id = "delayed", Name = "Delayed", Rules = new ScenarioRules { AiStartDelayAfterHumanTrackMonths = 2 } };
        var sim = StartWithAi(seconds: 40, scenario);
        Assert.Empty(sim.State.Companies);

        var chicago = sim.State.World.Cities.Single(city => city.Name == "Chicago");
        sim.Apply(new FoundCompanyCommand(sim.State.Players[0].Id, "Lake Line", chicago.Id, "#aa3322", 100m, 12));
        sim.Apply(new BuildTrackRouteCommand(sim.State.Companies[0].Id, chicago.Location, sim.State.World.Cities.Single(city => city.Name == "Rockford").Location, true, TrackConstructionMode.LayTrack));
        // Nine seconds after the human's first track the delay has not run out and only Lake Line
        // exists.
        Advance(sim, 9);
        Assert.Single(sim.State.Companies);
        // Thirty more seconds is well past the delay, so at least one rival has founded.
        Advance(sim, 30);
        Assert.True(sim.State.Companies.Count > 1);
    }

    [Fact]
    public void AContractAgentPresidentPicksTheContractRewardOverAnEqualPercent()
    {
        var sim = CommandTestGame.Start();
        var agent = sim.State.Players[1];
        agent.AiPersonality = AiPersonality.ContractAgent;
        sim.Apply(new FoundCompanyCommand(agent.Id, "Agent Line", CommandTestGame.City(sim, "Madison").Id, "#00aa00", 75m, 10));
        var company = sim.State.Companies.Single();
        // Both choices are worth 5, so only the ContractAgent personality can explain picking the
        // contract reward.
        sim.State.PendingLegacyUpgradeDrafts.Add(new LegacyUpgradeDraft
        {
            CompanyId = company.Id,
            Choices =
            [
                new LegacyUpgradeChoice("a-passengers", "Passengers", "", "", LegacyModifierKind.PassengerRevenue, 5m, false),
                new LegacyUpgradeChoice("b-contracts", "Contracts", "", "", LegacyModifierKind.ContractReward, 5m, false),
            ],
        });

        // A single short tick is enough for the AI president to resolve the pending draft.
        sim.Update(0.1);

        Assert.Equal(LegacyModifierKind.ContractReward, Assert.Single(company.Modifiers).Kind);
    }

    private static Simulation StartWithAi(int seconds, GameScenario? scenario = null)
    {
        var world = WorldGenerator.GenerateSmall();
        // A fixed seed keeps the asserted outcomes the same from run to run.
        world.GenerationSeed = 20;
        var sim = new Simulation { EnableAiPlayers = true };
        sim.StartNewGame(world, "Dave", scenario);
        Advance(sim, seconds);
        return sim;
    }

    private static void Advance(Simulation sim, int seconds)
    {
        for (int second = 0; second < seconds; second++)
        {
            sim.Update(1);
            // After each step, pending AI plans are drained with a ten-second limit, so results do
            // not depend on how fast plans finish.
            AiDirector.DrainPendingPlans(sim, TimeSpan.FromSeconds(10));
        }
    }
}
