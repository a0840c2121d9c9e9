/*
 * Carries one game score result: raw net worth, each multiplier, the score and AI-opponent
 * details.
 */
namespace ValteBex.Scores;

/// <summary>
/// Positional record: properties are init-only, and equality compares every field.
/// </summary>
public sealed record GameScoreCalculation(
    decimal RawNetWorth,
    decimal OpponentMultiplier,
    decimal ScenarioMultiplier,
    decimal ResultMultiplier,
    decimal DominanceMultiplier,
    decimal TotalMultiplier,
    decimal Score,
    int AiOpponentCount,
    string AiSummary);
