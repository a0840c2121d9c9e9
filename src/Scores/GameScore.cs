/*
 * Turns a finished game's state into a score for one player: Calculate reads the player's net
 * worth from GameState, multiplies it by four factors (AI opponent difficulty, scenario rating,
 * win or finishing rank, and win margin), and returns every factor with the rounded result so that
 * GameScoreEntry can store them. CalculateIronRoadScore scores from a bank value alone, with no
 * multipliers. The remaining classes are plain data holders for saved score entries, replay
 * settings and per-profile completion sets.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Scenarios;

namespace ValteBex.Scores;

public static class GameScoreCalculator
{
    /// <summary>
    /// Negative bank values score zero, and the result is rounded half away from zero, so 1234.5
    /// becomes 1235.
    /// </summary>
    public static decimal CalculateIronRoadScore(decimal bankValue)
    {
        return decimal.Round(
            Math.Max(0m, bankValue),
            0,
            MidpointRounding.AwayFromZero);
    }

    public static GameScoreCalculation Calculate(GameState state, Player player)
    {
        var netWorth = state.CalculatePlayerNetWorth(player);
        // Only AI players other than the scored player count toward the opponent factor, so human
        // opponents leave it unchanged.
        var aiOpponents = state.Players
            .Where(candidate => candidate.Id != player.Id && candidate.IsAi)
            .ToList();

        var opponentMultiplier = CalculateOpponentMultiplier(aiOpponents);
        var scenarioMultiplier = CalculateScenarioMultiplier(state.ScenarioDifficultyRating);
        var won = state.WinningPlayerId == player.Id;
        var resultMultiplier = CalculateResultMultiplier(state, player, netWorth, won);
        var dominanceMultiplier = CalculateDominanceMultiplier(state, player, netWorth, won);
        var totalMultiplier = opponentMultiplier * scenarioMultiplier * resultMultiplier * dominanceMultiplier;
        // Negative net worth is floored at zero before the multipliers are applied, so a score is
        // never negative.
        var score = decimal.Round(
            Math.Max(0m, netWorth) * totalMultiplier,
            0,
            MidpointRounding.AwayFromZero);

        return new GameScoreCalculation(
            netWorth,
            opponentMultiplier,
            scenarioMultiplier,
            resultMultiplier,
            dominanceMultiplier,
            totalMultiplier,
            score,
            aiOpponents.Count,
            FormatAiSummary(aiOpponents));
    }

    public static decimal CalculateOpponentMultiplier(IReadOnlyCollection<Player> aiOpponents)
    {
        if (aiOpponents.Count == 0)
        {
            return 1.00m;
        }

        // Example: three Railmaster opponents give an average weight of 1.65 times a count
        // adjustment of 1.08, which is 1.782, so the result is 0.75 + 0.4455 = 1.1955. A single
        // Porter gives 0.45 × 0.25 + 0.75 = 0.8625.
        var averageWeight = aiOpponents.Average(opponent => GetDifficultyWeight(opponent.AiDifficulty));
        var countAdjustment = GetOpponentCountAdjustment(aiOpponents.Count);
        var weightedDifficulty = averageWeight * countAdjustment;

        return decimal.Clamp(0.75m + weightedDifficulty * 0.25m, 0.85m, 1.30m);
    }

    public static decimal CalculateScenarioMultiplier(int difficultyRating)
    {
        return difficultyRating switch
        {
            <= 0 => 1.00m,
            1 => 0.90m,
            2 => 0.95m,
            3 => 1.00m,
            4 => 1.08m,
            _ => 1.18m
        };
    }

    private static decimal CalculateResultMultiplier(GameState state, Player player, decimal netWorth, bool won)
    {
        if (won)
        {
            // Both terms are floored so that a zero-length scenario cannot divide by zero and play
            // past EndYear cannot give a negative bonus. Example: a scenario running from 1850 to
            // 1900 and won in 1880 gives 0.15 × 20 / 50 = 0.06, so the multiplier is 1.06.
            var scenarioYears = Math.Max(1, state.EndYear - state.StartingYear);
            var yearsRemaining = Math.Max(0, state.EndYear - state.CurrentYear);
            var speedBonus = 0.15m * yearsRemaining / scenarioYears;
            return 1.00m + speedBonus;
        }

        if (netWorth <= 0)
        {
            return 0.25m;
        }

        // Players are ranked by net worth, with ties broken by name. First throws if the player is
        // not in state.Players.
        var rank = state.Players
            .OrderByDescending(state.CalculatePlayerNetWorth)
            .ThenBy(candidate => candidate.Name)
            .Select((candidate, index) => new { candidate.Id, Rank = index + 1 })
            .First(candidate => candidate.Id == player.Id)
            .Rank;

        // Second place gets 0.75 and every other rank gets 0.50.
        return rank == 2 ? 0.75m : 0.50m;
    }

    private static decimal CalculateDominanceMultiplier(GameState state, Player player, decimal netWorth, bool won)
    {
        if (!won)
        {
            return 1.00m;
        }

        // Returns 0 when there are no other players, which then takes the branch for zero or
        // negative opponents below.
        var strongestOpponent = state.Players
            .Where(candidate => candidate.Id != player.Id)
            .Select(state.CalculatePlayerNetWorth)
            .DefaultIfEmpty(0m)
            .Max();

        if (strongestOpponent <= 0m)
        {
            return netWorth > 0 ? 1.15m : 1.00m;
        }

        // Example: a winner at 150,000 against a best opponent at 100,000 has a margin of 1.5,
        // giving 1.075. The clamp is reached at a margin of 2.0 (1.15) and at a margin of 0
        // (0.85).
        var winMargin = netWorth / strongestOpponent;
        return decimal.Clamp(1.00m + (winMargin - 1m) * 0.15m, 0.85m, 1.15m);
    }

    private static decimal GetDifficultyWeight(AiDifficulty difficulty)
    {
        return difficulty switch
        {
            AiDifficulty.Porter => 0.50m,
            AiDifficulty.Fireman => 0.75m,
            AiDifficulty.Engineer => 1.00m,
            AiDifficulty.Dispatcher => 1.30m,
            AiDifficulty.Railmaster => 1.65m,
            _ => 1.00m
        };
    }

    private static decimal GetOpponentCountAdjustment(int opponentCount)
    {
        return opponentCount switch
        {
            <= 1 => 0.90m,
            2 => 1.00m,
            3 => 1.08m,
            4 => 1.14m,
            _ => 1.18m
        };
    }

    /// <summary>
    /// Produces text such as "2x Railmaster, 1x Porter", with groups ordered by descending
    /// AiDifficulty enum value.
    /// </summary>
    private static string FormatAiSummary(IReadOnlyCollection<Player> opponents)
    {
        if (opponents.Count == 0)
        {
            return "No AI opponents";
        }

        return string.Join(", ", opponents
            .GroupBy(opponent => opponent.AiDifficulty)
            .OrderByDescending(group => group.Key)
            .Select(group => $"{group.Count()}x {group.Key}"));
    }
}

public sealed class GameScoreReplayConfiguration
{
    public string Mode { get; init; } = "Sandbox";

    public string? CampaignId { get; init; }

    public string? CampaignName { get; init; }

    public GameScenario? Scenario { get; init; }
}

public sealed class GameScoreEntry
{
    /// <summary>
    /// Each new entry gets a fresh Id and is stamped with the UTC time at construction, unless an
    /// initializer supplies these values.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public DateTime CompletedUtc { get; init; } = DateTime.UtcNow;

    public string Mode { get; init; } = "Sandbox";

    public string Scenario { get; init; } = "Sandbox";

    public string? CampaignName { get; init; }

    public string PlayerName { get; set; } = "Player";

    public string ProfileName { get; set; } = "";

    public decimal NetWorth { get; init; }

    public decimal Score { get; init; }

    public decimal TotalMultiplier { get; init; } = 1.00m;

    public decimal OpponentMultiplier { get; init; } = 1.00m;

    public decimal ScenarioMultiplier { get; init; } = 1.00m;

    public decimal ResultMultiplier { get; init; } = 1.00m;

    public decimal DominanceMultiplier { get; init; } = 1.00m;

    public int AiOpponentCount { get; init; }

    public string AiSummary { get; init; } = "No AI opponents";

    public int FinalYear { get; init; }

    public bool Won { get; init; }

    public string? DailyDate { get; init; }

    public bool Assisted { get; init; }

    public int IronRoadStage { get; init; }

    public GameScoreReplayConfiguration? Replay { get; init; }

    public ScenarioMedalPerformance? MedalPerformance { get; init; }
}

public sealed class PlayerProfileProgress
{
    public string Name { get; set; } = "Player";

    public string PortraitId { get; set; } = "young-director";

    /// <summary>
    /// Both sets compare scenario ids case-insensitively, so ids that differ only in letter case
    /// are stored once.
    /// </summary>
    public HashSet<string> CompletedScenarioIds { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> AssistedCompletedScenarioIds { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
}
