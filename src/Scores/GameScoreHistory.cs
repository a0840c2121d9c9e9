/*
 * Keeps a player's score list, named profiles with their completed-scenario sets, and
 * daily-attempt keys, and round-trips all of it through an indented JSON file. A score belongs to
 * the profile named by its ProfileName, or by its PlayerName when ProfileName is blank. That same
 * fallback drives renaming, deletion, filtering and personal-best checks. Profile names are
 * trimmed, a blank name becomes "Player", and matching ignores case. Load rebuilds any profiles
 * missing for stored scores and re-resolves the active profile. "Iron Road" scores are grouped
 * across scenarios and left out of leaderboard queries unless their stage is above zero.
 */
using System.Text.Json;
using ValteBex.Scenarios;

namespace ValteBex.Scores;

public sealed class GameScoreHistory
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };
    /// <summary>
    /// Cap on stored scores; Add drops the oldest entries beyond it.
    /// </summary>
    private const int MaximumScores = 500;

    public bool HasDailyAttempt(string dateKey) => DailyAttempts.Contains(dateKey);

    public List<GameScoreEntry> Scores { get; init; } = new List<GameScoreEntry>();

    public List<PlayerProfileProgress> Profiles { get; init; } = new List<PlayerProfileProgress>();

    public HashSet<string> DailyAttempts { get; init; } = new HashSet<string>();

    public string ActiveProfileName { get; set; } = "Player";

    public void MarkDailyAttempt(string dateKey) => DailyAttempts.Add(dateKey);

    public void Add(GameScoreEntry score)
    {
        Scores.Add(score);

        // Trimming removes from the front, so the oldest scores are assumed to come first: with
        // 500 stored, adding one gives 501 and RemoveRange(0, 1) drops the first entry.
        if (Scores.Count > MaximumScores)
        {
            Scores.RemoveRange(0, Scores.Count - MaximumScores);
        }
    }

    /// <summary>
    /// Finds a profile by trimmed, case-insensitive name or appends a new one, so read-style
    /// callers such as GetScenarioCompletion can create profiles as a side effect.
    /// </summary>
    public PlayerProfileProgress EnsureProfile(string name)
    {
        var normalized = string.IsNullOrWhiteSpace(name) ? "Player" : name.Trim();
        var existing = Profiles.FirstOrDefault(profile => string.Equals(profile.Name, normalized, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var profile = new PlayerProfileProgress { Name = normalized };
        Profiles.Add(profile);
        return profile;
    }

    public void SetActiveProfile(string name)
    {
        // Stores the matched profile's own casing, so "alice" becomes "Alice" when that profile
        // already exists.
        ActiveProfileName = EnsureProfile(name).Name;
    }

    /// <summary>
    /// Throws ArgumentException for a blank new name, and InvalidOperationException when the
    /// current profile is missing or another profile already has the new name. Changing only the
    /// casing is allowed because the profile itself is excluded from the clash check.
    /// </summary>
    public void RenameProfile(string currentName, string newName)
    {
        var normalizedCurrent = string.IsNullOrWhiteSpace(currentName) ? "Player" : currentName.Trim();
        var normalizedNew = string.IsNullOrWhiteSpace(newName) ? throw new ArgumentException("Profile name cannot be empty.", nameof(newName)) : newName.Trim();
        var profile = Profiles.FirstOrDefault(candidate => string.Equals(candidate.Name, normalizedCurrent, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("Profile not found.");
        if (Profiles.Any(candidate => candidate != profile && string.Equals(candidate.Name, normalizedNew, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("A profile with that name already exists.");
        }

        var oldName = profile.Name;
        profile.Name = normalizedNew;
        // Scores matched through the PlayerName fallback get an explicit ProfileName. PlayerName
        // is rewritten only when it equalled the old name, so a distinct display name is kept.
        foreach (var score in Scores.Where(score => string.Equals(string.IsNullOrWhiteSpace(score.ProfileName) ? score.PlayerName : score.ProfileName, oldName, StringComparison.OrdinalIgnoreCase)))
        {
            score.ProfileName = normalizedNew;
            if (string.Equals(score.PlayerName, oldName, StringComparison.OrdinalIgnoreCase))
            {
                score.PlayerName = normalizedNew;
            }
        }

        if (string.Equals(ActiveProfileName, oldName, StringComparison.OrdinalIgnoreCase))
        {
            ActiveProfileName = normalizedNew;
        }
    }

    public void DeleteProfile(string name)
    {
        // Unlike the other lookups, a blank name is not mapped to "Player"; an unmatched name
        // leaves everything unchanged.
        var profile = Profiles.FirstOrDefault(candidate => string.Equals(candidate.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (profile is null)
        {
            return;
        }

        Profiles.Remove(profile);
        // Deleting a profile also removes every score attributed to it.
        Scores.RemoveAll(score => string.Equals(string.IsNullOrWhiteSpace(score.ProfileName) ? score.PlayerName : score.ProfileName, profile.Name, StringComparison.OrdinalIgnoreCase));
        // Keeps at least one profile in the list after a deletion.
        if (Profiles.Count == 0)
        {
            Profiles.Add(new PlayerProfileProgress());
        }

        if (string.Equals(ActiveProfileName, profile.Name, StringComparison.OrdinalIgnoreCase))
        {
            // A deleted active profile is replaced by the first remaining profile in default
            // string order.
            ActiveProfileName = Profiles.OrderBy(candidate => candidate.Name).First().Name;
        }
    }

    /// <summary>
    /// Blank ids are ignored. An assisted completion is recorded only when no unassisted one
    /// exists, and an unassisted completion clears any assisted record. Through this method an id
    /// therefore ends up in only one of the two sets.
    /// </summary>
    public void CompleteScenario(string profileName, string scenarioId, bool assisted = false)
    {
        if (string.IsNullOrWhiteSpace(scenarioId))
        {
            return;
        }

        var profile = EnsureProfile(profileName);
        var normalized = scenarioId.Trim();
        if (assisted)
        {
            if (!profile.CompletedScenarioIds.Contains(normalized))
            {
                profile.AssistedCompletedScenarioIds.Add(normalized);
            }

            return;
        }

        profile.CompletedScenarioIds.Add(normalized);
        profile.AssistedCompletedScenarioIds.Remove(normalized);
    }

    public bool IsScenarioComplete(string profileName, string scenarioId) => GetScenarioCompletion(profileName, scenarioId) != ScenarioCompletionStatus.None;

    public bool IsCampaignScenarioUnlocked(string profileName, GameCampaign campaign, string scenarioId)
    {
        ArgumentNullException.ThrowIfNull(campaign);
        if (string.IsNullOrWhiteSpace(scenarioId))
        {
            return false;
        }

        var index = campaign.ScenarioIds.FindIndex(candidate => string.Equals(candidate, scenarioId, StringComparison.OrdinalIgnoreCase));
        // The scenario at index 0 is always unlocked because Take(0) is empty and All returns
        // true; an id not in the campaign gives -1 and returns false.
        return index >= 0 && campaign.ScenarioIds.Take(index).All(previousScenarioId => IsScenarioComplete(profileName, previousScenarioId));
    }

    /// <summary>
    /// Unlike CompleteScenario, scenarioId is not trimmed here, so padded ids only match if stored
    /// that way.
    /// </summary>
    public ScenarioCompletionStatus GetScenarioCompletion(string profileName, string scenarioId)
    {
        var profile = EnsureProfile(profileName);
        if (profile.CompletedScenarioIds.Contains(scenarioId))
        {
            return ScenarioCompletionStatus.Unassisted;
        }

        return profile.AssistedCompletedScenarioIds.Contains(scenarioId)
            ? ScenarioCompletionStatus.Assisted
            : ScenarioCompletionStatus.None;
    }

    /// <summary>
    /// Returns null when no eligible score matches, because Max over nullable values yields null
    /// for an empty sequence.
    /// </summary>
    public decimal? GetBestScenarioScore(string profileName, string scenarioName) =>
        FilterScores(profileName, scenario: scenarioName).Select(score => (decimal?)score.Score).Max();

    /// <summary>
    /// Takes the highest medal across won, eligible scores, relying on the enum order of
    /// ScenarioMedalTier. Returns None when there are no wins.
    /// </summary>
    public ScenarioMedalTier GetScenarioMedal(string profileName, GameScenario scenario)
    {
        return FilterScores(profileName, scenario: scenario.Name)
            .Where(score => score.Won)
            .Select(score =>
            {
                // Older scores without a stored MedalPerformance are graded from their score and
                // assist flag alone.
                var performance = score.MedalPerformance ?? new ScenarioMedalPerformance
                {
                    Score = score.Score,
                    Assisted = score.Assisted
                };
                return ScenarioMedals.Evaluate(performance, scenario.Medals);
            })
            .DefaultIfEmpty(ScenarioMedalTier.None)
            .Max();
    }

    /// <summary>
    /// Unlike FilterScores, this includes Iron Road scores whose stage is zero or less.
    /// </summary>
    public IEnumerable<GameScoreEntry> ScoresForProfile(string profileName)
    {
        return Scores.Where(score => string.Equals(string.IsNullOrWhiteSpace(score.ProfileName) ? score.PlayerName : score.ProfileName, profileName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null or blank filters match everything. When mode is "Iron Road" the scenario filter is
    /// ignored, so all Iron Road runs compete together.
    /// </summary>
    public IEnumerable<GameScoreEntry> FilterScores(string? profileName = null, string? mode = null, string? scenario = null)
    {
        var combineIronRoadScenarios = string.Equals(mode, "Iron Road", StringComparison.OrdinalIgnoreCase);
        return Scores.Where(score =>
            IsLeaderboardEligible(score) &&
            (string.IsNullOrWhiteSpace(profileName) ||
             string.Equals(string.IsNullOrWhiteSpace(score.ProfileName) ? score.PlayerName : score.ProfileName, profileName, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(mode) || string.Equals(score.Mode, mode, StringComparison.OrdinalIgnoreCase)) &&
            (combineIronRoadScenarios || string.IsNullOrWhiteSpace(scenario) || string.Equals(score.Scenario, scenario, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// A tie counts against the score: if an earlier run by the same profile, mode and assist flag
    /// also scored 120, a new 120 is not a personal best. The score itself is excluded by Id.
    /// </summary>
    public bool IsPersonalBest(GameScoreEntry score)
    {
        return !Scores.Any(other =>
            IsLeaderboardEligible(other) &&
            other.Id != score.Id &&
            other.Assisted == score.Assisted &&
            string.Equals(GetProfileName(other), GetProfileName(score), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(other.Mode, score.Mode, StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(score.Mode, "Iron Road", StringComparison.OrdinalIgnoreCase) || string.Equals(other.Scenario, score.Scenario, StringComparison.OrdinalIgnoreCase)) &&
            other.Score >= score.Score);
    }

    public int GetLeaderboardRank(GameScoreEntry score, string? mode = null, string? scenario = null)
    {
        // Counts only strictly higher scores with the same assist flag across all profiles, so
        // ties share a rank: against 300, 250 and 250, a score of 250 ranks 2.
        return 1 + FilterScores(mode: mode, scenario: scenario).Count(other => other.Id != score.Id && other.Assisted == score.Assisted && other.Score > score.Score);
    }

    private static string GetProfileName(GameScoreEntry score) => string.IsNullOrWhiteSpace(score.ProfileName) ? score.PlayerName : score.ProfileName;

    /// <summary>
    /// Non-Iron Road scores always qualify; Iron Road scores need a stage above zero.
    /// </summary>
    private static bool IsLeaderboardEligible(GameScoreEntry score) =>
        !string.Equals(score.Mode, "Iron Road", StringComparison.OrdinalIgnoreCase)
        || score.IronRoadStage > 0;

    /// <summary>
    /// A missing file, malformed JSON or an IOException gives an empty history. Other exceptions,
    /// such as UnauthorizedAccessException, propagate.
    /// </summary>
    public static GameScoreHistory Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new GameScoreHistory();
            }

            // A JSON null literal deserializes to null and falls back to a fresh history.
            var history = JsonSerializer.Deserialize<GameScoreHistory>(File.ReadAllText(path), JsonOptions) ?? new GameScoreHistory();
            history.NormalizeProfiles();
            return history;
        }
        catch (JsonException) { return new GameScoreHistory(); }
        catch (IOException) { return new GameScoreHistory(); }
    }

    /// <summary>
    /// Gives every score owner a profile, then makes sure the active profile exists and uses its
    /// stored casing.
    /// </summary>
    private void NormalizeProfiles()
    {
        foreach (var score in Scores)
            EnsureProfile(string.IsNullOrWhiteSpace(score.ProfileName) ? score.PlayerName : score.ProfileName);
        SetActiveProfile(ActiveProfileName);
    }

    public void Save(string path)
    {
        // A bare file name has no directory part, so no directory is created for it.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }
}
