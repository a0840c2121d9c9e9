/*
 * Runs the game simulation with AI rivals enabled and checks what they do over time. Most tests
 * start a small generated world, then step it one simulated second at a time with `Advance`,
 * draining pending AI plans after each step. They check that rivals build working, earning
 * railways, that they leave the human seat alone, and that they obey a scenario start delay. Two
 * tests build state directly through `CommandTestGame` instead. One of them calls private
 * `AiDirector` planning methods by reflection.
 */
using System.Reflection;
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
        // 180 one-second steps, each followed by a plan drain.
        var sim = StartWithAi(seconds: 180);
        var state = sim.State;
        // A company counts as an AI company when its president is a player flagged as AI.
        var aiCompanies = state.Companies.Where(company => state.Players.Any(player => player.Id == company.PresidentId && player.IsAi)).ToList();

        // One AI company must meet all three conditions at once: owned track, an owned station and
        // a running service.
        Assert.Contains(aiCompanies, company =>
            state.World.Edges.Any(edge => edge.OwnerCompanyId == company.Id)
            && state.Stations.Any(station => station.OwnerCompanyId == company.Id)
            && state.TrainServices.Any(service => service.CompanyId == company.Id && service.IsRunning));
        Assert.Contains(state.CompanyTrains, train => aiCompanies.Any(company => company.Id == train.CompanyId) && train.LifetimeRevenue > 0m);
        // Three simulated minutes must carry the game more than two years past its starting year.
        Assert.True(state.CurrentYear > state.StartingYear + 2);
    }

    [Fact]
    public void TheHumanSeatIsLeftToThePlayer()
    {
        var sim = StartWithAi(seconds: 40);
        var state = sim.State;
        // The test expects the human to take index 0 and every later seat to be AI.
        var human = state.Players[0];

        Assert.True(human.IsHuman);
        Assert.All(state.Players.Skip(1), player => Assert.True(player.IsAi));
        Assert.NotEmpty(state.Companies);
        Assert.DoesNotContain(state.Companies, company => company.PresidentId == human.Id);
        Assert.DoesNotContain(state.EquityPositions, position => position.OwnerId == human.Id);
        Assert.Equal(1500m, human.Cash);
    }

    [Fact]
    public void RivalsWaitForTheHumansFirstTrackWhenTheScenarioDelaysThem()
    {
        // Rivals are held back until two months after the human lays track, so after 40 seconds no
        // company exists yet.
        var scenario = new GameScenario { Id = "delayed", Name = "Delayed", Rules = new ScenarioRules { AiStartDelayAfterHumanTrackMonths = 2 } };
        var sim = StartWithAi(seconds: 40, scenario);
        Assert.Empty(sim.State.Companies);

        var chicago = sim.State.World.Cities.Single(city => city.Name == "Chicago");
        sim.Apply(new FoundCompanyCommand(sim.State.Players[0].Id, "Lake Line", chicago.Id, "#aa3322", 100m, 12));
        sim.Apply(new BuildTrackRouteCommand(sim.State.Companies[0].Id, chicago.Location, sim.State.World.Cities.Single(city => city.Name == "Rockford").Location, true, TrackConstructionMode.LayTrack));
        // Nine seconds after the human's route is built, the human's company is still the only
        // one; thirty more seconds let rivals found companies.
        Advance(sim, 9);
        Assert.Single(sim.State.Companies);
        Advance(sim, 30);
        Assert.True(sim.State.Companies.Count > 1);
    }

    [Fact]
    public void AContractAgentPresidentPicksTheContractRewardOverAnEqualPercent()
    {
        var sim = CommandTestGame.Start();
        var agent = sim.State.Players[1];
        // The personality is set before founding, so this player becomes the company's president
        // with that behaviour.
        agent.AiPersonality = AiPersonality.ContractAgent;
        sim.Apply(new FoundCompanyCommand(agent.Id, "Agent Line", CommandTestGame.City(sim, "Madison").Id, "#00aa00", 75m, 10));
        var company = sim.State.Companies.Single();
        // Both choices carry the same value of 5 and differ only in kind, so the personality alone
        // decides between them.
        sim.State.PendingLegacyUpgradeDrafts.Add(new LegacyUpgradeDraft
        {
            CompanyId = company.Id,
            Choices =
            [
                new LegacyUpgradeChoice("a-passengers", "Passengers", "", "", LegacyModifierKind.PassengerRevenue, 5m, false),
                new LegacyUpgradeChoice("b-contracts", "Contracts", "", "", LegacyModifierKind.ContractReward, 5m, false),
            ],
        });

        // One short update is enough for the AI to resolve the pending draft.
        sim.Update(0.1);

        Assert.Equal(LegacyModifierKind.ContractReward, Assert.Single(company.Modifiers).Kind);
    }

    [Fact]
    public void AContractRouteIsPlannedWhenTheBestRankedContractsCannotBeReached()
    {
        var (sim, _, company) = CommandTestGame.WithCompany();
        var (peoria, springfield) = (CommandTestGame.City(sim, "Peoria"), CommandTestGame.City(sim, "Springfield"));
        // Blocking every edge that touches either city walls both off from the network.
        foreach (var edge in sim.State.World.Edges.Where(edge => new[] { edge.A, edge.B }.Any(hex => hex == peoria.Location || hex == springfield.Location)))
            edge.Type = EdgeType.Blocked;
        PublicContract Goods(City destination, City origin, decimal revenue) => new()
        {
            Resource = ResourceType.Goods, DestinationCityId = destination.Id, OriginCityId = origin.Id, TargetQuantity = 10,
            ExpiresYear = sim.State.CurrentYear + 20, Reward = new PublicContractReward { CompanyRevenue = revenue },
        };
        // Five walled-off contracts give ten unreachable candidates, more than the cap of eight.
        for (int i = 0; i < 5; i++) sim.State.PublicContracts.Add(Goods(peoria, springfield, 9000m));
        // A cheaper contract between two reachable cities is the only one the planner can connect.
        sim.State.PublicContracts.Add(Goods(CommandTestGame.City(sim, "Madison"), CommandTestGame.City(sim, "Rockford"), 1000m));

        const BindingFlags privateStatic = BindingFlags.NonPublic | BindingFlags.Static;
        // Both planners are private static methods, so they are called by reflection, and the
        // snapshot feeds the second call.
        var snapshot = typeof(AiDirector).GetMethod("CreateRoutePlanningSnapshot", privateStatic)!.Invoke(null, [sim.State, company]);
        var plan = typeof(AiDirector).GetMethod("FindBestContractConnection", privateStatic)!.Invoke(null, [snapshot]);

        Assert.NotNull(plan);
        Assert.Equal(CommandTestGame.City(sim, "Madison").Id, plan.GetType().GetProperty("DestinationCityId")!.GetValue(plan));
    }

    private static Simulation StartWithAi(int seconds, GameScenario? scenario = null)
    {
        var world = WorldGenerator.GenerateSmall();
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
            // Each step gives pending AI plans up to ten seconds to be drained before the next
            // update.
            AiDirector.DrainPendingPlans(sim, TimeSpan.FromSeconds(10));
        }
    }
}
