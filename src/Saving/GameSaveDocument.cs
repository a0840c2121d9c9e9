using ValteBex.Core;

namespace ValteBex.Saving;

/// <summary>
/// One saved game file: the header the save list shows, then the whole game state. The header is
/// written before the state so the list can read it without building the state.
/// </summary>
public sealed class GameSaveDocument
{
    public int SchemaVersion { get; init; } = GameSaveJson.CurrentSchemaVersion;
    public string Name { get; init; } = "";
    /// <summary>Score mode the game was played in, e.g. "Scenario" or "Sandbox".</summary>
    public string Mode { get; init; } = "";
    public string ScenarioId { get; init; } = "";
    /// <summary>Display name; the demo matches saves by this name rather than by id.</summary>
    public string ScenarioName { get; init; } = "";
    public int Year { get; init; }
    public DateTime SavedAtUtc { get; init; }
    public required GameState State { get; init; }
}
