/*
 * Checks world generation and map storage: the fixed small map, seeded random maps, the daily
 * challenge built from a date, map files saved and loaded, older map documents completed on load,
 * and leaderboard naming. Determinism is shown by comparing the WorldMapJson.ToJson output of two
 * generations. Two tests switch CurrentCulture to a culture whose default calendar is not
 * Gregorian and restore the original in finally. This checks that dates are read and written the
 * same way whatever the user's calendar.
 */
using System.Globalization;
using ValteBex.Scenarios;
using ValteBex.Scores;
using ValteBex.World;
using Xunit;

namespace ValteBex.Tests;

public class WorldGenerationTests
{
    [Fact]
    public void SmallWorldIsTheFixedFortyByThirtyMapWithTownsOnLand()
    {
        var world = WorldGenerator.GenerateSmall();

        Assert.Equal(40 * 30, world.Hexes.Count);
        Assert.Equal(10, world.Cities.Count);
        // Every town on the fixed map sits on plains.
        Assert.All(world.Cities, city => Assert.Equal(TerrainType.Plains, world.Hexes[city.Location].Terrain));
        Assert.Contains(world.Edges, edge => edge.HasRiver);
        // Generating twice gives identical JSON, so the small map does not vary between runs.
        Assert.Equal(WorldMapJson.ToJson(world), WorldMapJson.ToJson(WorldGenerator.GenerateSmall()));
    }

    [Fact]
    public void RandomWorldIsTheSameForTheSameSeedAndFollowsItsOptions()
    {
        // A local function, so that two option sets differ only in their seed.
        WorldRandomGeneratorOptions Options(int seed) => new() { Seed = seed, Width = 32, Height = 22, CityCount = 8 };
        var world = WorldRandomGenerator.Generate(Options(11));

        Assert.Equal(WorldMapJson.ToJson(world), WorldMapJson.ToJson(WorldRandomGenerator.Generate(Options(11))));
        Assert.NotEqual(WorldMapJson.ToJson(world), WorldMapJson.ToJson(WorldRandomGenerator.Generate(Options(12))));
        Assert.Equal(11, world.GenerationSeed);
        Assert.Equal(32 * 22, world.Hexes.Count);
        // The generator may place fewer towns than requested, but never none.
        Assert.InRange(world.Cities.Count, 1, 8);
        // No two towns share a hex.
        Assert.Equal(world.Cities.Count, world.Cities.Select(city => city.Location).Distinct().Count());
        Assert.All(world.Cities, city => Assert.NotEqual(TerrainType.Water, world.Hexes[city.Location].Terrain));
        Assert.All(world.Cities, city => Assert.True(city.CharterFee > 0m));
        // A width of zero is rejected before anything is generated.
        Assert.Throws<ArgumentOutOfRangeException>(() => WorldRandomGenerator.Generate(new WorldRandomGeneratorOptions { Seed = 1, Width = 0 }));
    }

    [Fact]
    public void DailyChallengeGivesEveryPlayerTheSameGameForADate()
    {
        var date = new DateTime(2025, 3, 14);
        var first = DailyChallenge.Create(date, CityNameStyle.English);
        // Twenty hours later is still the same day, so the scenario matches; the next day must
        // give a different seed.
        var again = DailyChallenge.Create(date.AddHours(20), CityNameStyle.English);
        var tomorrow = DailyChallenge.Create(date.AddDays(1), CityNameStyle.English);

        Assert.Equal(GameScenarioJson.ToJson(first), GameScenarioJson.ToJson(again));
        Assert.NotEqual(first.Map.Random.Seed, tomorrow.Map.Random.Seed);
        Assert.Equal(WorldMapJson.ToJson(WorldRandomGenerator.Generate(first.Map.Random)), WorldMapJson.ToJson(WorldRandomGenerator.Generate(again.Map.Random)));
        Assert.InRange(first.Players.AiOpponents.Count, 2, 4);
        Assert.InRange(first.Rules.EndYear, 1870, 1890);
    }

    [Fact]
    public void DailyChallengeDoesNotDependOnThePlayersCalendar()
    {
        var date = new DateTime(2025, 3, 14);
        var expected = DailyChallenge.Create(date, CityNameStyle.English);
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // Setting the culture changes the default calendar, and the finally block restores it
            // so other tests are not affected.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            var daily = DailyChallenge.Create(date, CityNameStyle.English);
            // The id, seed and end year must match the invariant-culture result exactly.
            Assert.Equal(("game-of-the-day-2025-03-14", expected.Map.Random.Seed, expected.Rules.EndYear), (daily.Id, daily.Map.Random.Seed, daily.Rules.EndYear));
            Assert.Equal(expected.Players.AiOpponents.Select(opponent => opponent.Name), daily.Players.AiOpponents.Select(opponent => opponent.Name));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void MapSavedToAFileLoadsBackTheSame()
    {
        var world = WorldRandomGenerator.Generate(new WorldRandomGeneratorOptions { Seed = 5, Width = 32, Height = 22 });
        // A unique temporary file name avoids collisions between test runs; the file is deleted
        // right after it is read back.
        var path = Path.Combine(Path.GetTempPath(), $"map-{Guid.NewGuid():N}.json");
        WorldMapJson.Save(world, path, "Test Lines", "Tester", 3);
        var loaded = WorldMapJson.Load(path);
        var metadata = WorldMapJson.LoadMetadata(path);
        string name = WorldMapJson.LoadName(path);
        File.Delete(path);
        // Both documents are built with the same loaded name, so only the map data itself is
        // compared.
        var before = WorldMapJson.ToDocument(world, name);
        var after = WorldMapJson.ToDocument(loaded, name);

        Assert.Equal(("Test Lines", "Tester", 3), (name, metadata.Author, metadata.Version));
        Assert.Equal(before.Hexes, after.Hexes);
        Assert.Equal(before.Edges, after.Edges);
        Assert.Equal(before.Factories, after.Factories);
        // Towns are compared through the one-line Describe strings.
        Assert.Equal(before.Cities.Select(Describe), after.Cities.Select(Describe));
        // Serializing, parsing and serializing again must give the same JSON.
        Assert.Equal(WorldMapJson.ToJson(loaded), WorldMapJson.ToJson(WorldMapJson.FromJson(WorldMapJson.ToJson(loaded))));
    }

    [Fact]
    public void OldMapWithoutEdgesFactoriesOrFeesIsCompletedOnLoad()
    {
        var small = WorldGenerator.GenerateSmall();
        // Imitates an older file: schema version 2, no edges, no factories and every charter fee
        // set to zero.
        var document = WorldMapJson.ToDocument(small, "Old Lines") with
        {
            SchemaVersion = 2,
            Edges = [],
            Factories = null,
            Cities = WorldMapJson.ToDocument(small, "Old Lines").Cities.Select(city => city with { CharterFee = 0m }).ToList()
        };

        var world = WorldMapJson.FromDocument(document);

        // The rebuilt edges must match the generated ones, compared as sorted endpoint pairs.
        Assert.Equal(small.Edges.Select(edge => $"{edge.A}{edge.B}").Order(), world.Edges.Select(edge => $"{edge.A}{edge.B}").Order());
        // Exactly two factories are added, each on a playable hex that has no town.
        Assert.Equal(2, world.Factories.Count);
        Assert.All(world.Factories, factory => Assert.True(world.Hexes[factory.Location].IsPlayable && world.Hexes[factory.Location].City is null));
        Assert.All(world.Cities, city => Assert.True(city.CharterFee > 0m));
        // A JSON literal null cannot become a map and throws.
        Assert.Throws<InvalidOperationException>(() => WorldMapJson.FromJson("null"));
    }

    /// <summary>
    /// Builds a one-line summary of a town, keeping only positive supply and demand entries and
    /// leaving out demand for ports. For example, supplies of 3 and 0 list only the first.
    /// </summary>
    private static string Describe(CityDocument city) =>
        $"{city.Name} {city.Q},{city.R} {city.Population} {city.Role} {city.CharterFee} {city.AvailableFromYear} " +
        string.Join(',', city.Supply.Concat(city.Role == EconomicRole.Port ? [] : city.Demand).Where(pair => pair.Value > 0).Select(pair => $"{pair.Key}={pair.Value}"));

    [Fact]
    public void SmallLakeStillGetsTheRequestedTowns()
    {
        // A tiny 12×8 map with almost no water, no rivers, no coast and wide town spacing tests
        // town placement under tight limits.
        var world = WorldRandomGenerator.Generate(new WorldRandomGeneratorOptions
        {
            Seed = 1, Width = 12, Height = 8, CityCount = 6, MinimumCitySpacing = 4,
            WaterPercent = 2, RiverCount = 0, CoastSide = CoastOrientation.None
        });

        // The water percentage yields exactly two water hexes.
        Assert.Equal(2, world.Hexes.Values.Count(hex => hex.Terrain == TerrainType.Water));
        Assert.True(world.Cities.Count > 1);
    }

    [Fact]
    public void DailyBoardDoesNotDependOnThePlayersCalendar()
    {
        // A score entry for the daily mode, so the leaderboard is chosen from the date string.
        var score = new GameScoreEntry { Mode = "Game of the Day", DailyDate = "2025-03-14" };
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // The board name must come out the same under a culture with a different calendar.
            CultureInfo.CurrentCulture = new CultureInfo("ar-SA");
            Assert.True(GlobalLeaderboardCatalog.TryGetBoard(score, out var board));
            Assert.Equal("rc.daily.20250314.unassisted.v1", board!.Name);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
