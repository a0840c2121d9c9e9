/*
 * Describes a scenario as one record with map, rules, players, victory, medals and an optional
 * script. It adds medal tiers whose requirements must be positive, non-negative and ordered from
 * bronze to gold, plus a snapshot of measured results. None of these types checks itself;
 * ScenarioMedalThresholds.Validate must be called.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ValteBex.World;

namespace ValteBex.Scenarios;

/// <summary>
/// Serializable record of the reusable pieces that make up a game state.
/// </summary>
public sealed class GameScenario
{
    public int SchemaVersion { get; init; } = 1;
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    public string BriefingImagePath { get; init; } = "";
    public int DifficultyRating { get; init; } = 1;
    public ScenarioMapDefinition Map { get; init; } = new();
    public ScenarioRules Rules { get; init; } = new();
    public ScenarioPlayerSetup Players { get; init; } = new();
    public ScenarioVictoryCondition Victory { get; init; } = new();
    public ScenarioMedalThresholds Medals { get; init; } = new();
    /// <summary>
    /// Script is the only section that may be null; every other section defaults to a new instance.
    /// </summary>
    public ScenarioScriptDefinition? Script { get; init; }
}

/// <summary>
/// Designer-authored medal bars.
/// </summary>
public sealed class ScenarioMedalThresholds
{
    /// <summary>
    /// The default scores of 1000, 2500 and 5000 pass Validate as they stand.
    /// </summary>
    public ScenarioMedalRequirements Bronze { get; init; } =
        new() { MinimumScore = 1_000m };
    public ScenarioMedalRequirements Silver { get; init; } =
        new() { MinimumScore = 2_500m };
    public ScenarioMedalRequirements Gold { get; init; } =
        new() { MinimumScore = 5_000m };

    /// <summary>
    /// Each tier is checked on its own before the ordering checks. Equal scores are allowed: silver
    /// 2500 with gold 2500 passes, while silver 900 with bronze 1000 throws.
    /// </summary>
    public void Validate(string scenarioName)
    {
        Bronze.Validate(scenarioName, "bronze");
        Silver.Validate(scenarioName, "silver");
        Gold.Validate(scenarioName, "gold");
        if (Silver.MinimumScore < Bronze.MinimumScore)
            throw new InvalidOperationException(
                $"Scenario '{scenarioName}' silver medal score cannot be below bronze.");
        if (Gold.MinimumScore < Silver.MinimumScore)
            throw new InvalidOperationException(
                $"Scenario '{scenarioName}' gold medal score cannot be below silver.");
    }
}

/// <summary>
/// Every unset bar is ignored.
/// </summary>
public sealed class ScenarioMedalRequirements
{
    /// <summary>
    /// A tier object read from JSON without a minimumScore gets 1000 here, not the tier's default
    /// above, so a silver tier given this way can match bronze.
    /// </summary>
    public decimal MinimumScore { get; init; } = 1_000m;

    public decimal? MinimumNetWorth { get; init; }
    public int? MaximumCompletionYear { get; init; }
    public Dictionary<ResourceType, int> MinimumCargoDelivered { get; init; } = new();
    public int? MinimumTotalCargoDelivered { get; init; }
    public decimal? MinimumCompanySharePrice { get; init; }
    public decimal? MinimumCompanyLifetimeRevenue { get; init; }
    public int? MinimumCitiesServed { get; init; }
    public int? MinimumCompaniesPresided { get; init; }
    public int? MinimumContractsCompleted { get; init; }
    public decimal? MaximumOutstandingDebt { get; init; }

    public void Validate(string scenarioName, string tier)
    {
        if (MinimumScore <= 0m)
            throw new InvalidOperationException(
                $"Scenario '{scenarioName}' must define a positive {tier} medal score.");
        // Comparing an unset nullable with 0 yields false, so an unset bar never triggers this
        // error.
        if (MinimumCargoDelivered.Any(pair => pair.Value < 0) ||
            MinimumTotalCargoDelivered < 0 || MinimumCitiesServed < 0 ||
            MinimumCompaniesPresided < 0 || MinimumContractsCompleted < 0 ||
            MinimumNetWorth < 0m || MinimumCompanySharePrice < 0m ||
            MinimumCompanyLifetimeRevenue < 0m || MaximumOutstandingDebt < 0m)
            throw new InvalidOperationException(
                $"Scenario '{scenarioName}' {tier} medal requirements cannot be negative.");
    }
}

/// <summary>
/// Holds measured results laid out like the requirement bars; CargoDelivered, for example, is keyed
/// by ResourceType just like MinimumCargoDelivered. ScenarioCompleted and Assisted have no matching
/// bar.
/// </summary>
public sealed class ScenarioMedalPerformance
{
    public bool? ScenarioCompleted { get; init; }
    public decimal Score { get; init; }
    public decimal NetWorth { get; init; }
    public int CompletionYear { get; init; }
    public Dictionary<ResourceType, int> CargoDelivered { get; init; } = new();
    public int TotalCargoDelivered { get; init; }
    public decimal BestCompanySharePrice { get; init; }
    public decimal BestCompanyLifetimeRevenue { get; init; }
    public int CitiesServed { get; init; }
    public int CompaniesPresided { get; init; }
    public int ContractsCompleted { get; init; }
    public decimal OutstandingDebt { get; init; }
    public bool Assisted { get; init; }
}
