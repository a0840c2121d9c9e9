namespace ValteBex.Steamworks;

/// <summary>
/// Where a leaderboard download stands. A board never asked for reads as None.
/// </summary>
public enum SteamLeaderboardLoadState
{
    None,
    Queued,
    Finding,
    Downloading,
    Loaded,
    Missing,
    Failed
}
