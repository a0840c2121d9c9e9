using Godot;

namespace ValteBex.Steamworks;

/// <summary>
/// A single entry of a Steam leaderboard.
/// </summary>
/// <param name="SteamId"> Steam ID of the player. </param>
/// <param name="PlayerName"> Player name. </param>
/// <param name="GlobalRank"> Player global rank. </param>
/// <param name="Score"> Player score. </param>
public sealed record SteamLeaderboardEntry(ulong SteamId, string PlayerName, int GlobalRank, int Score);
