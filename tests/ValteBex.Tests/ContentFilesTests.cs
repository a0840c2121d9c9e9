/*
 * Checks that the shipped map, scenario and campaign JSON files exist and load through the game's
 * own readers. It finds the repository root by walking up from the test output, then checks the
 * files that code names by path. It loads every map, and every scenario together with the map that
 * scenario points to. Finally it checks the scenario ids and loads the campaign folder against the
 * scenarios.
 */
using ValteBex.Demo;
using ValteBex.Scenarios;
using ValteBex.World;
using Xunit;

namespace ValteBex.Tests;

/// <summary>
/// The map, scenario and campaign files under the repository root (res://) are read in place, not
/// copied to the test output.
/// </summary>
public class ContentFilesTests
{
    [Fact]
    public void ShippedMapsScenariosAndCampaignsLoadThroughTheirReaders()
    {
        string root = FindRepositoryRoot();
        string maps = Path.Combine(root, "Maps");
        string scenarios = Path.Combine(root, "Scenarios");
        string campaigns = Path.Combine(root, "Campaigns");

        // Files the code names by path.
        foreach (string name in new[] { "small.json", "last-harbour.json", "mountain-woods-edgetest.json" })
            Assert.True(File.Exists(Path.Combine(maps, name)), $"Maps/{name} is missing.");
        foreach (string name in new[] { "01-shares-and-control-tutorial.json", "04-coal-country.json", "24-last-harbour.json" })
            Assert.True(File.Exists(Path.Combine(scenarios, name)), $"Scenarios/{name} is missing.");

        foreach (string path in Directory.GetFiles(maps, "*.json"))
        {
            World.World world = WorldMapJson.Load(path);
            // A map needs at least one hex, city and edge, and every city must stand on a hex of
            // that map.
            Assert.True(world.Hexes.Count > 0 && world.Cities.Count > 0 && world.Edges.Count > 0, $"{path} holds an empty map.");
            Assert.All(world.Cities, city => Assert.True(world.Hexes.ContainsKey(city.Location), $"{city.Name} lies off {path}."));
        }

        // GameScenarioJson.Load validates medals and setup; each scenario's map must be found too.
        var loaded = Directory.GetFiles(scenarios, "*.json").Select(GameScenarioJson.Load).ToList();
        foreach (GameScenario scenario in loaded)
        {
            World.World world = scenario.Map.Kind switch
            {
                ScenarioMapKind.Load => WorldMapJson.Load(Path.Combine(root, scenario.Map.Path.Replace("res://", ""))),
                ScenarioMapKind.Provider => ScenarioWorldProvider.Create(scenario.Map.Provider),
                _ => WorldRandomGenerator.Generate(scenario.Map.Random)
            };
            Assert.True(world.Cities.Count > 0, $"Scenario {scenario.Id} has no playable map.");
        }

        // Scenario ids the code names.
        var ids = loaded.Select(scenario => scenario.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Ids are compared without case, so a set as large as the list means no two scenarios
        // share an id in any casing.
        Assert.Equal(loaded.Count, ids.Count);
        foreach (string id in new[] { "last-harbour", "coal-country", "shares-and-control-tutorial", "green-and-pleasant", "first-rails-tutorial", "industrial-web-tutorial" })
            Assert.Contains(id, ids);
        Assert.Contains(DemoContentPolicy.FullScenarioId, ids);
        // Exactly three of the ids count as tutorials under the demo policy.
        Assert.Equal(3, ids.Count(DemoContentPolicy.IsTutorialScenario));

        // LoadDirectory validates every campaign against the scenario ids.
        IReadOnlyList<GameCampaign> shipped = GameCampaignCatalog.LoadDirectory(campaigns, scenarios);
        Assert.NotEmpty(shipped);
        // Every campaign file must come back as a loaded campaign.
        Assert.Equal(Directory.GetFiles(campaigns, "*.json").Length, shipped.Count);
    }

    private static string FindRepositoryRoot()
    {
        // Walks up from the test binaries' folder to the first folder that holds ValteBex.csproj.
        // Running out of parent folders ends in an exception.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "ValteBex.csproj")))
                return directory.FullName;
        }

        throw new DirectoryNotFoundException("No folder above the test output holds ValteBex.csproj.");
    }
}
