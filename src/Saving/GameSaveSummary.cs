/*
 * Immutable record carrying a file path with its name, mode, scenario, year, UTC save time and
 * checkpoint flag.
 */
using System.IO.Compression;

namespace ValteBex.Saving;

/// <summary>
/// Positional record, so two summaries are equal only when all seven values match.
/// </summary>
public sealed record GameSaveSummary(
    string Path,
    string Name,
    string Mode,
    string Scenario,
    int Year,
    DateTime SavedAtUtc,
    bool IsCampaignCheckpoint);
