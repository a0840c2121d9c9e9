/*
 * Holds the sandbox's advanced settings as an immutable record: the year range, the chosen victory
 * goal with its parameters, and three feature toggles. CreateVictoryCondition turns these settings
 * into a ScenarioVictoryCondition and calls DescribeVictory for its text, so the stored fields and
 * the description come from the same values. Default supplies the starting values, and callers can
 * change them with a with-expression.
 */
using System.Globalization;
using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.UI;

public sealed record SandboxAdvancedConfiguration(
    int StartingYear,
    int EndYear,
    ScenarioVictoryConditionType VictoryType,
    decimal TargetAmount,
    ResourceType Resource,
    decimal MinimumCompanyTreasury)
{
    /// <summary>
    /// The default goal is HighestNetWorthAtEndYear, so its TargetAmount and Resource only matter once
    /// another goal is picked.
    /// </summary>
    public static SandboxAdvancedConfiguration Default { get; } = new(
        StartingYear: 1820,
        EndYear: 1900,
        VictoryType: ScenarioVictoryConditionType.HighestNetWorthAtEndYear,
        TargetAmount: 25_000m,
        Resource: ResourceType.Passengers,
        MinimumCompanyTreasury: 1_000m);

    /// <summary>
    /// These init-only toggles are set by their initializers whatever the constructor arguments, so
    /// Default and every new record start with all three true.
    /// </summary>
    public bool EnableAuctions { get; init; } = true;

    public bool EnableRequests { get; init; } = true;

    public bool SurveyLandEnabled { get; init; } = true;

    public ScenarioVictoryCondition CreateVictoryCondition()
    {
        // Only HighestNetWorthAtEndYear has no target. Every other type copies TargetAmount and uses
        // EndYear as its deadline. Resource and MinimumCompanyTreasury are set only for their own
        // type and stay null otherwise.
        bool requiresOutcome = VictoryType != ScenarioVictoryConditionType.HighestNetWorthAtEndYear;
        // Which fields are filled depends only on VictoryType. For example, with
        // DeliverCargoByYear, a TargetAmount of 500 and an EndYear of 1850, the condition gets
        // those numbers and the Resource, while MinimumCompanyTreasury stays null.
        var victory = new ScenarioVictoryCondition
        {
            Type = VictoryType,
            TargetAmount = requiresOutcome ? TargetAmount : null,
            TargetYear = requiresOutcome ? EndYear : null,
            Resource = VictoryType == ScenarioVictoryConditionType.DeliverCargoByYear ? Resource : null,
            MinimumCompanyTreasury = VictoryType == ScenarioVictoryConditionType.OwnCompanies
                ? MinimumCompanyTreasury
                : null,
            Description = DescribeVictory()
        };
        return victory;
    }

    /// <summary>
    /// Money goals are formatted with C0 in the current culture, so they show as whole currency
    /// units with no decimals. Count goals use N0, which gives grouped whole numbers. Any type not
    /// listed, including HighestNetWorthAtEndYear, gets the net-worth text.
    /// </summary>
    public string DescribeVictory() => VictoryType switch
    {
        ScenarioVictoryConditionType.ReachPlayerNetWorth =>
            $"First player to reach {TargetAmount.ToString("C0", CultureInfo.CurrentCulture)} net worth by the end of {EndYear} wins.",
        ScenarioVictoryConditionType.ReachCompanySharePrice =>
            $"First company to reach a {TargetAmount.ToString("C0", CultureInfo.CurrentCulture)} share price by the end of {EndYear} wins.",
        ScenarioVictoryConditionType.DeliverCargoByYear =>
            $"First to deliver {TargetAmount:N0} units of {Resource.ToString().ToLowerInvariant()} by the end of {EndYear} wins.",
        ScenarioVictoryConditionType.CompleteContracts =>
            $"First to complete {TargetAmount:N0} public or private contracts by the end of {EndYear} wins.",
        ScenarioVictoryConditionType.ReachCompanyRevenue =>
            $"First company to earn {TargetAmount.ToString("C0", CultureInfo.CurrentCulture)} operating revenue by the end of {EndYear} wins.",
        ScenarioVictoryConditionType.ServiceCities =>
            $"First player to serve {TargetAmount:N0} cities with active rail services by the end of {EndYear} wins.",
        ScenarioVictoryConditionType.OwnCompanies =>
            $"First player to preside over {TargetAmount:N0} companies with at least {MinimumCompanyTreasury.ToString("C0", CultureInfo.CurrentCulture)} treasury each wins.",
        _ => $"Highest player net worth at the end of {EndYear} wins."
    };
}
