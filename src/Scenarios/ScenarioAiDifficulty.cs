/*
 * Overrides a scenario's AI rivals and shifts its 1–5 difficulty rating to match. Each override
 * writes the scenario to JSON, edits the opponent entries and "difficultyRating", and reads back a
 * new scenario, so the input object is not edited in place. Apply sets one difficulty for every
 * rival, and ApplyOpponents replaces each rival's name, difficulty and personality by position.
 */
using System.Text.Json.Nodes;
using ValteBex.Economy;

namespace ValteBex.Scenarios;

public static class ScenarioAiDifficulty
{
    public static GameScenario Apply(GameScenario scenario, AiDifficulty? difficulty)
    {
        // With no setting or no rivals, the same instance comes back with its authored rating.
        if (!difficulty.HasValue || scenario.Players.AiOpponents.Count == 0) return scenario;
        if (!Enum.IsDefined(difficulty.Value)) throw new ArgumentOutOfRangeException(nameof(difficulty));
        var json = JsonNode.Parse(GameScenarioJson.ToJson(scenario))!;
        foreach (var opponent in json["players"]!["aiOpponents"]!.AsArray())
            opponent!["difficulty"] = difficulty.Value.ToString();
        // The rating is computed from the untouched input, so the shift is measured against the
        // authored rival difficulties, not the values just written.
        json["difficultyRating"] = CalculateAdjustedDifficultyRating(scenario, difficulty);
        return GameScenarioJson.FromJson(json.ToJsonString());
    }
    public static GameScenario ApplyOpponents(
        GameScenario scenario, IReadOnlyList<ScenarioAiOpponent> opponents)
    {
        if (opponents == null || scenario.Players.AiOpponents.Count == 0) return scenario;
        if (opponents.Count != scenario.Players.AiOpponents.Count)
            throw new ArgumentException(
                "The rival configuration must contain every authored rival.", nameof(opponents));
        var json = JsonNode.Parse(GameScenarioJson.ToJson(scenario))!;
        var rosterNode = json["players"]!["aiOpponents"]!.AsArray();
        for (var i = 0; i < opponents.Count; i++)
        {
            var opponent = opponents[i];
            // A throw here leaves the input scenario unchanged, since only the local JSON copy has
            // been edited.
            if (!Enum.IsDefined(opponent.Difficulty) || !Enum.IsDefined(opponent.Personality))
                throw new ArgumentOutOfRangeException(nameof(opponents));
            rosterNode[i]!["name"] = opponent.Name;
            rosterNode[i]!["difficulty"] = opponent.Difficulty.ToString();
            rosterNode[i]!["personality"] = opponent.Personality.ToString();
        }
        var baseline = scenario.Players.AiOpponents.Average(opponent => (int)opponent.Difficulty);
        var adjusted = opponents.Average(opponent => (int)opponent.Difficulty);
        // Any nonzero gap rounds away from zero to whole steps: authored average 1.5 and chosen
        // average 2 give a gap of 0.5, so the rating rises by 1.
        var adjustment = Math.Sign(adjusted - baseline) == 0
            ? 0 : (int)Math.Ceiling(Math.Abs(adjusted - baseline)) * Math.Sign(adjusted - baseline);
        json["difficultyRating"] = Math.Clamp(scenario.DifficultyRating + adjustment, 1, 5);
        return GameScenarioJson.FromJson(json.ToJsonString());
    }

    public static int CalculateAdjustedDifficultyRating(
        GameScenario scenario, AiDifficulty? difficulty)
    {
        if (!difficulty.HasValue || scenario.Players.AiOpponents.Count == 0)
            return scenario.DifficultyRating;
        if (!Enum.IsDefined(difficulty.Value)) throw new ArgumentOutOfRangeException(nameof(difficulty));
        // A single setting governs the entire opposition, so the scenario's
        // authored rating is shifted by how far the setting lies from the
        // average authored rival intensity.
        var authoredAverage = scenario.Players.AiOpponents.Average(opponent => (int)opponent.Difficulty);
        // Example: authored rivals converting to 1 and 2 average 1.5, and a setting converting to
        // 3 gives ceiling(1.5) = 2, so a rating of 4 becomes 6 and is clamped to 5.
        var adjustment = (int)Math.Ceiling(Math.Abs((int)difficulty.Value - authoredAverage))
            * Math.Sign((int)difficulty.Value - authoredAverage);
        return Math.Clamp(scenario.DifficultyRating + adjustment, 1, 5);
    }
}
