/*
 * Checks a GameScenario's setup and throws InvalidOperationException at the first broken rule,
 * returning normally if none fails. Checks run in a fixed order: the year range, then the
 * production race if that victory type is chosen, then the fixed starts, then the regional layout
 * against those starts. An empty fixed-start list or a null regional layout ends validation early,
 * so the checks after it are skipped.
 */
using ValteBex.World;

namespace ValteBex.Scenarios;

public static class ScenarioSetupValidator
{
    public static void Validate(GameScenario scenario)
    {
        if (scenario.Rules.StartingYear < 1820) throw new InvalidOperationException($"Scenario '{scenario.Name}' cannot start before {1820}.");
        if (scenario.Rules.EndYear <= scenario.Rules.StartingYear) throw new InvalidOperationException($"Scenario '{scenario.Name}' must end after its starting year.");
        if (scenario.Victory.Type == ScenarioVictoryConditionType.ProductionExportRace)
        {
            var race = scenario.Victory.ProductionRace;
            // The race needs names, a destination city and positive quantity and minimum
            // production. Zero cities served and zero revenue are accepted.
            if (race is null || string.IsNullOrWhiteSpace(race.Name) || string.IsNullOrWhiteSpace(race.Factory) || string.IsNullOrWhiteSpace(race.DestinationCity) || race.Quantity <= 0 || race.MinimumProduced <= 0 || race.MinimumCitiesServed < 0 || race.MinimumRevenue < 0)
                throw new InvalidOperationException($"Scenario '{scenario.Name}' needs a valid Products production/export race.");
            if (race.Resource != ResourceType.Products) throw new InvalidOperationException($"Scenario '{scenario.Name}' needs a valid Products production/export race.");
        }
        var starts = scenario.Players.FixedStarts;
        // With no fixed starts, none of the start or layout checks below run.
        if (starts.Count == 0) return;
        if (starts.Count != scenario.Players.Count) throw new InvalidOperationException($"Scenario '{scenario.Name}' must provide one fixed start for each of its {scenario.Players.Count} players.");
        var expected = Enumerable.Range(0, scenario.Players.Count).ToHashSet();
        // The count check alone would miss repeated indexes. For example, 3 players with indexes
        // {0,1,1} pass the count test, but the set {0,1} differs from {0,1,2}, so this throws.
        if (!starts.Select(start => start.PlayerIndex).ToHashSet().SetEquals(expected)) throw new InvalidOperationException($"Scenario '{scenario.Name}' fixed starts must cover player indexes 0 to {scenario.Players.Count - 1} exactly once.");
        // Duplicates are compared ignoring case, so "North" and "north" count as the same region.
        // The same comparison applies to headquarters and company names below.
        if (starts.Any(start => string.IsNullOrWhiteSpace(start.RegionId)) || starts.Select(start => start.RegionId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != starts.Count)
            throw new InvalidOperationException($"Scenario '{scenario.Name}' must assign each player to a unique named region.");
        if (starts.Any(start => string.IsNullOrWhiteSpace(start.HeadquartersCity)) || starts.Select(start => start.HeadquartersCity).Distinct(StringComparer.OrdinalIgnoreCase).Count() != starts.Count)
            throw new InvalidOperationException($"Scenario '{scenario.Name}' fixed headquarters must be unique and named.");
        if (starts.Any(start => string.IsNullOrWhiteSpace(start.CompanyName)) || starts.Select(start => start.CompanyName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != starts.Count)
            throw new InvalidOperationException($"Scenario '{scenario.Name}' fixed company names must be unique and non-empty.");
        // The treasury may be zero, but the share price and founder units must be positive.
        if (starts.Any(start => start.SharePrice <= 0 || start.FounderUnits <= 0 || start.CompanyTreasury < 0))
            throw new InvalidOperationException($"Scenario '{scenario.Name}' has an invalid fixed company financial setup.");
        var layout = scenario.Map.RegionalLayout;
        if (layout is null) return;
        if (layout.Columns <= 0 || layout.Rows <= 0 || layout.RegionWidth <= 0 || layout.RegionHeight <= 0)
            throw new InvalidOperationException($"Scenario '{scenario.Name}' regional map dimensions must be positive.");
        // ToDictionary throws ArgumentException if two regions share an Id differing only by case.
        var regions = layout.Regions.ToDictionary(region => region.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var start in starts)
        {
            if (!regions.TryGetValue(start.RegionId, out var region)) throw new InvalidOperationException($"Fixed start region '{start.RegionId}' is not defined.");
            if (!region.RevealedAtStart) throw new InvalidOperationException($"Fixed start region '{start.RegionId}' must be revealed at game start.");
            // A region with no headquarters city of its own accepts any headquarters from the
            // start.
            if (!string.IsNullOrWhiteSpace(region.HeadquartersCity) && !string.Equals(region.HeadquartersCity, start.HeadquartersCity, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Fixed start headquarters does not match region '{start.RegionId}'.");
        }
    }
}
