/*
 * Tests the roguelite campaign: generating the node map, playing one node through the simulation,
 * banking its result, failing a run, restoring checkpoints and buying in shops. Every test uses
 * the shared Templates, through either RogueliteCampaignRun or RogueliteCampaignGenerator. A run
 * moves forward by calling SelectNode and then CompleteCurrentNode. Progress is saved with
 * CreateCheckpoint and restored onto a new run built from the same seed and templates.
 */
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Saving;
using ValteBex.Scenarios;
using ValteBex.World;
using Xunit;

namespace ValteBex.Tests;

public class IronRoadTests
{
    /// <summary>
    /// Three templates with difficulty 1 to 3 and random 30x20 maps seeded 1 to 3. Each has one
    /// player and a 1820 to 1821 span. The first test expects a node's game to be over within 90
    /// one-second updates.
    /// </summary>
    private static readonly List<GameScenario> Templates = Enumerable.Range(1, 3).Select(index => new GameScenario
    {
        Id = $"contest-{index}",
        Name = $"Contest {index}",
        DifficultyRating = index,
        Map = new ScenarioMapDefinition { Kind = ScenarioMapKind.Random, Random = new WorldRandomGeneratorOptions { Seed = index, Width = 30, Height = 20 } },
        Rules = new ScenarioRules { StartingYear = 1820, EndYear = 1821 },
        Players = new ScenarioPlayerSetup { Count = 1 }
    }).ToList();

    [Fact]
    public void NodeIsPlayedAndBankedAndTheRunResumesFromItsCheckpoint()
    {
        // A new run with seed 42 offers exactly one node, which Single() depends on.
        var run = new RogueliteCampaignRun(42, Templates);
        var node = run.SelectNode(run.GetAvailableNodes().Single().Id);
        var world = WorldRandomGenerator.Generate(node.Scenario.Map.Random);
        // The node's map modifiers are applied to the generated world before StartNewGame, so the
        // game begins on the modified map.
        RogueliteCampaignGenerator.ApplyMapModifiers(world, node);
        var sim = new Simulation { EnableAiPlayers = true };
        sim.StartNewGame(world, "Dave", node.Scenario, true, run.Profile, true);
        // Starting with the run's Profile gives exactly one pending legacy upgrade draft.
        var draft = sim.State.PendingLegacyUpgradeDrafts.Single();
        // Picking the first choice is what later puts a single modifier of that kind into
        // run.Profile.Modifiers.
        sim.Apply(new SelectLegacyUpgradeCommand(draft.Id, draft.Choices[0].Id));
        // At most 90 one-second ticks, stopping early once the game is over.
        for (int second = 0; second < 90 && !sim.State.IsGameOver; second++)
            sim.Update(1);
        var dave = sim.State.Players[0];

        // The node counts as won when Dave is the winning player, and his net worth is passed
        // along. The return value is the amount banked, and a loss returns 0.
        decimal banked = run.CompleteCurrentNode(sim.State.WinningPlayerId == dave.Id, sim.State.CalculatePlayerNetWorth(dave));

        Assert.True(sim.State.IsGameOver);
        Assert.Equal(draft.Choices[0].Kind, run.Profile.Modifiers.Single().Kind);
        Assert.True(banked > 0m);
        Assert.Equal([node.Id], run.CompletedNodeIds);
        // After completion, the available nodes are exactly the node's NextNodeIds, compared
        // without regard to order.
        Assert.Equal(node.NextNodeIds.Order(), run.GetAvailableNodes().Select(next => next.Id).Order());

        // The "N" format gives 32 hex digits, so each test run gets its own temporary file name.
        var path = Path.Combine(Path.GetTempPath(), $"iron-road-{Guid.NewGuid():N}.json");
        GameSaveJson.SaveCampaignCheckpoint(run.CreateCheckpoint("Dave"), path);
        var checkpoint = GameSaveJson.LoadCampaignCheckpoint(path);
        File.Delete(path);
        // The new run is built from the checkpoint's seed and the same Templates, so it
        // regenerates the same map. RestoreCheckpoint then lays the saved progress on top.
        var restored = new RogueliteCampaignRun(checkpoint.Seed, Templates);
        restored.RestoreCheckpoint(checkpoint);

        Assert.Equal(run.BankedFunds, restored.BankedFunds);
        Assert.Equal(run.CompletedNodeIds, restored.CompletedNodeIds);
        Assert.Equal(run.Profile.Modifiers, restored.Profile.Modifiers);
        // This comparison is ordered, so a restored run must list its available nodes in the same
        // order.
        Assert.Equal(run.GetAvailableNodes().Select(next => next.Id), restored.GetAvailableNodes().Select(next => next.Id));
    }

    [Fact]
    public void NodeSharingItsTemplateStartsOnItsOwnModifiedWorld()
    {
        // Generate returns the node list directly, without creating a run.
        var map = RogueliteCampaignGenerator.Generate(42, Templates);
        // Picks a PassengerBoom node whose template already appears at an earlier stage. First()
        // throws if seed 42 yields no such node.
        var node = map.First(candidate => candidate.MapModifiers.Contains(RogueliteMapModifier.PassengerBoom)
            && map.Any(earlier => earlier.Stage < candidate.Stage && earlier.Scenario.Id == candidate.Scenario.Id));
        // Both worlds come from the same options, so cities can be matched by location. Only the
        // second one gets the node's modifiers.
        var plain = WorldRandomGenerator.Generate(node.Scenario.Map.Random);
        var world = WorldRandomGenerator.Generate(node.Scenario.Map.Random);
        RogueliteCampaignGenerator.ApplyMapModifiers(world, node);
        var sim = new Simulation();
        sim.StartNewGame(world, "Dave", node.Scenario);

        // The first city with passenger supply in the unmodified world must supply more at the
        // same location in the game's world.
        var city = plain.Cities.First(city => city.Supply[ResourceType.Passengers] > 0);
        Assert.True(sim.State.World.Cities.Single(boosted => boosted.Location == city.Location).Supply[ResourceType.Passengers] > city.Supply[ResourceType.Passengers]);
    }

    [Fact]
    public void SameSeedChartsTheSameConnectedMap()
    {
        var map = RogueliteCampaignGenerator.Generate(7, Templates);

        // Describe reduces each node to a string, so the lists are equal only when ids, types,
        // scenarios, seeds, modifiers, links and shop prices all match. Seed 8 must give a
        // different map.
        Assert.Equal(Describe(map), Describe(RogueliteCampaignGenerator.Generate(7, Templates)));
        Assert.NotEqual(Describe(map), Describe(RogueliteCampaignGenerator.Generate(8, Templates)));
        // Breadth-first walk from every stage-1 node along NextNodeIds. reached.Add skips nodes
        // already visited when several nodes lead to the same next node.
        var reached = new HashSet<string>();
        var open = new Queue<RogueliteCampaignNode>(map.Where(node => node.Stage == 1));
        while (open.TryDequeue(out var node))
            if (reached.Add(node.Id))
                foreach (var next in node.NextNodeIds)
                    open.Enqueue(map.Single(candidate => candidate.Id == next));
        Assert.Equal(map.Count, reached.Count);
        // Every node before the final stage needs a successor. The final stage holds exactly one
        // node, and it is the FinalBoss.
        Assert.All(map.Where(node => node.Stage < RogueliteCampaignRun.FinalStage), node => Assert.NotEmpty(node.NextNodeIds));
        Assert.Equal(RogueliteNodeType.FinalBoss, map.Single(node => node.Stage == RogueliteCampaignRun.FinalStage).Type);
        // One shop at each of stages 3, 5 and 8, in that order.
        Assert.Equal([3, 5, 8], map.Where(node => node.Type == RogueliteNodeType.Shop).Select(node => node.Stage));
    }

    [Fact]
    public void LostNodeFailsTheRunUntilTheCheckpointIsRestored()
    {
        var run = new RogueliteCampaignRun(42, Templates);
        // The checkpoint is taken before any node is selected.
        var checkpoint = run.CreateCheckpoint("Dave");
        run.SelectNode(run.GetAvailableNodes().Single().Id);

        // A loss banks nothing even with 50,000 of net worth. It marks the run failed and leaves
        // no available nodes.
        Assert.Equal(0m, run.CompleteCurrentNode(false, 50_000m));
        Assert.True(run.IsFailed);
        Assert.Empty(run.GetAvailableNodes());
        Assert.Equal(0m, run.BankedFunds);

        // Restoring clears the failure and brings back the single opening node.
        run.RestoreCheckpoint(checkpoint);
        Assert.False(run.IsFailed);
        Assert.Single(run.GetAvailableNodes());
    }

    [Fact]
    public void ShopSellsImprovementsForBankedFundsAndThenHoldsItsStage()
    {
        var run = new RogueliteCampaignRun(42, Templates);
        // Each pass wins the first offered node with a net worth of 60,000, until a shop is among
        // the available nodes.
        while (!run.GetAvailableNodes().Any(node => node.Type == RogueliteNodeType.Shop))
        {
            run.SelectNode(run.GetAvailableNodes().First().Id);
            run.CompleteCurrentNode(true, 60_000m);
        }
        var shop = run.GetAvailableNodes().First(node => node.Type == RogueliteNodeType.Shop);
        // Picks the first item that grants a modifier.
        var item = shop.ShopItems.First(candidate => candidate.ModifierKind is not null);
        decimal funds = run.BankedFunds;

        // The purchase deducts the item's cost and adds its modifier. Afterwards the shop is the
        // only available node, and buying the same item again throws without changing funds.
        run.Purchase(shop.Id, item.Id);

        Assert.Equal(funds - item.Cost, run.BankedFunds);
        Assert.Equal(item.ModifierKind, run.Profile.Modifiers.Single().Kind);
        Assert.Equal([shop.Id], run.GetAvailableNodes().Select(node => node.Id));
        Assert.Throws<InvalidOperationException>(() => run.Purchase(shop.Id, item.Id));
        Assert.Equal(funds - item.Cost, run.BankedFunds);
    }

    /// <summary>
    /// Builds one line per node from every field the seed comparison cares about, including shop
    /// items as id:cost pairs.
    /// </summary>
    private static List<string> Describe(IEnumerable<RogueliteCampaignNode> map) => map.Select(node =>
        $"{node.Id} {node.Type} {node.Scenario.Id} {node.Scenario.Map.Random.Seed} {string.Join(',', node.MapModifiers)} " +
        $"{string.Join(',', node.NextNodeIds)} {string.Join(',', node.ShopItems.Select(item => $"{item.Id}:{item.Cost}"))}").ToList();
}
