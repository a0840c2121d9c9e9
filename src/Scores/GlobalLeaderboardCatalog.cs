/*
 * Maps scores and scenario ids to versioned global leaderboard keys, with separate boards for
 * assisted and unassisted runs, and turns decimal scores into the non-negative int the platform
 * board stores. Scenario, campaign and daily keys need identifiers that survive slugging or a
 * parseable date; otherwise no board is returned. Iron Road has one board per assist mode.
 */
using System.Globalization;
using System.Text;

namespace ValteBex.Scores;

public static class GlobalLeaderboardCatalog
{
    public static bool TryGetScenarioBoard(string scenarioId, out GlobalLeaderboardDefinition? board, bool assisted = false)
    {
        if (!TryIdentifier(scenarioId, out var scenario))
        {
            board = null;
            return false;
        }

        var mode = assisted ? "assisted" : "unassisted";
        board = new GlobalLeaderboardDefinition($"rc.scenario.{scenario}.{mode}.v1", true);
        return true;
    }

    public static bool TryGetBoard(GameScoreEntry score, out GlobalLeaderboardDefinition? board, bool? assisted = null)
    {
        // An explicit assisted argument overrides the score's own flag.
        var mode = (assisted ?? score.Assisted) ? "assisted" : "unassisted";
        // The mode is matched after trimming and lowercasing; any other mode returns false with a
        // null board.
        switch (score.Mode.Trim().ToLowerInvariant())
        {
            case "scenario":
                if (TryIdentifier(score.Replay?.Scenario?.Id, out var scenario))
                {
                    board = new GlobalLeaderboardDefinition($"rc.scenario.{scenario}.{mode}.v1", true);
                    return true;
                }
                break;

            case "campaign":
                if (TryIdentifier(score.Replay?.CampaignId, out var campaign) &&
                    TryIdentifier(score.Replay?.Scenario?.Id, out scenario))
                {
                    board = new GlobalLeaderboardDefinition($"rc.campaign.{campaign}.{scenario}.{mode}.v1", true);
                    return true;
                }
                break;

            case "iron road":
                board = new GlobalLeaderboardDefinition($"rc.iron-road.{mode}.v1", true);
                return true;

            case "game of the day":
                if (TryDailyDate(score.DailyDate, out var date))
                {
                    board = new GlobalLeaderboardDefinition($"rc.daily.{date}.{mode}.v1", true);
                    return true;
                }
                break;
        }

        board = null;
        return false;
    }

    /// <summary>
    /// Drops the fraction, then clamps: 1234.9 becomes 1234, -5 becomes 0, and anything above
    /// int.MaxValue becomes int.MaxValue.
    /// </summary>
    public static int ToPlatformScore(decimal score)
    {
        var bounded = decimal.Clamp(decimal.Truncate(score), 0m, int.MaxValue);
        return (int)bounded;
    }

    private static bool TryDailyDate(string? value, out string result)
    {
        if (DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            // Normalizing to yyyyMMdd lets differently formatted inputs for the same day share one
            // board key.
            result = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            return true;
        }

        result = "";
        return false;
    }

    /// <summary>
    /// Builds a slug by lowercasing, keeping ASCII letters and digits, and collapsing each run of
    /// other characters into one hyphen. Leading and trailing runs are dropped, and non-ASCII
    /// letters count as separators. For example, "  Coal Run #2 " becomes "coal-run-2", and input
    /// with only separators returns false.
    /// </summary>
    private static bool TryIdentifier(string? value, out string result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            result = "";
            return false;
        }

        var output = new StringBuilder(value.Length);
        var separatorPending = false;
        foreach (var character in value.Trim().ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(character))
            {
                if (separatorPending && output.Length > 0)
                {
                    output.Append('-');
                }

                output.Append(character);
                separatorPending = false;
            }
            else
            {
                separatorPending = true;
            }
        }

        result = output.ToString();
        return result.Length > 0;
    }
}
