/*
 * Holds a network game lobby's settings, checks them, converts them to and from JSON, and settles
 * the shared game speed. Validate throws InvalidOperationException at the first rule the settings
 * break. FromJson only deserializes, so a loaded configuration still needs Validate. The nested
 * map and player slot objects are serialized with the same camelCase, string-enum options. Speed
 * requests are snapped to 1, 2 or 4, and the smallest one wins.
 */
using ValteBex.Auctions;
using ValteBex.Economy;
using ValteBex.Scenarios;
using ValteBex.World;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValteBex.Multiplayer;

/// <summary>
/// The complete configuration for a network game.
/// </summary>
public sealed class MultiplayerGameConfiguration
{
    public int SchemaVersion { get; set; } = 1;
    public string LobbyName { get; set; } = "New ValteBex Game";
    public MultiplayerMapConfiguration Map { get; set; } = new();
    public int StartingYear { get; set; } = 1820;
    public int EndYear { get; set; } = 1900;
    public ScenarioVictoryCondition Victory { get; set; } = new();
    public decimal StartingCash { get; set; } = 1500m;
    public SteamLobbyAccess SteamAccess { get; set; } = SteamLobbyAccess.FriendsOnly;
    public CompanyStartMode CompanyStartMode { get; set; } = CompanyStartMode.Traditional;
    public List<MultiplayerPlayerSlot> Players { get; set; } = [];
    public bool AdvisorModeEnabled { get; set; }

    /// <summary>
    /// The checks run in order and the first failure throws; the method returns nothing on success.
    /// </summary>
    public void Validate()
    {
        if (StartingYear < 1820)
        {
            throw new InvalidOperationException("Games cannot start before 1820.");
        }
        // Closed slots are ignored by every later check, so their names and count never matter.
        var activePlayers = Players.Where(player => player.Control != MultiplayerPlayerControl.Closed).ToList();
        if (activePlayers.Count is < 2 or > 8)
        {
            throw new InvalidOperationException("Choose between two and eight active player slots.");
        }
        if (activePlayers.Count(player => player.Control == MultiplayerPlayerControl.Host) != 1)
        {
            throw new InvalidOperationException("Exactly one player slot must be the host.");
        }
        // Remote slots are exempt, so only remote players may have a blank name.
        if (activePlayers.Any(player => player.Control != MultiplayerPlayerControl.Remote && string.IsNullOrWhiteSpace(player.Name)))
        {
            throw new InvalidOperationException("The host and every AI player need a name.");
        }
        // Blank names are left out before the duplicate check, so several nameless remote slots
        // pass; names are trimmed and compared ignoring case, so "Rail" and " rail " clash.
        var names = activePlayers.Where(player => !string.IsNullOrWhiteSpace(player.Name)).ToList();
        if (names.Select(player => player.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count)
        {
            throw new InvalidOperationException("Player names must be unique.");
        }
        if (EndYear <= StartingYear) throw new InvalidOperationException("The end year must be later than the starting year.");
        if (CompanyStartMode == CompanyStartMode.Auction && StartingCash < 850m)
        {
            throw new InvalidOperationException("Company auction games require at least £850 starting cash.");
        }
        if (Map.Kind == ScenarioMapKind.Load && string.IsNullOrWhiteSpace(Map.Path))
        {
            throw new InvalidOperationException("Choose a map file or use a seeded random map.");
        }
    }
}

public sealed class MultiplayerMapConfiguration
{
    public ScenarioMapKind Kind { get; set; } = ScenarioMapKind.Random;
    public string Path { get; set; } = "res://Maps/small.json";
    public WorldRandomGeneratorOptions Random { get; set; } = WorldRandomGeneratorOptions.CreateDefault();
}

public sealed class MultiplayerPlayerSlot
{
    public string Name { get; set; } = "Player";
    public MultiplayerPlayerControl Control { get; set; } = MultiplayerPlayerControl.Closed;
    public AiPersonality AiPersonality { get; set; } = AiPersonality.PassengerMagnate;
    public AiDifficulty AiDifficulty { get; set; } = AiDifficulty.Engineer;
}

public static class MultiplayerGameConfigurationJson
{
    /// <summary>
    /// ToJson and FromJson share these options, so property names are camelCase and enums are
    /// written as their names, which lets a saved configuration be read back.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string ToJson(MultiplayerGameConfiguration configuration) => JsonSerializer.Serialize(configuration, Options);

    /// <summary>
    /// JSON that is the literal null deserializes to null and is turned into
    /// InvalidOperationException here.
    /// </summary>
    public static MultiplayerGameConfiguration FromJson(string json) =>
        JsonSerializer.Deserialize<MultiplayerGameConfiguration>(json, Options)
        ?? throw new InvalidOperationException("Multiplayer lobby configuration is invalid.");
}

public static class MultiplayerSpeedRules
{
    /// <summary>
    /// A value that is not finite or is below 2 becomes 1, a value in [2, 4) becomes 2, and 4 or
    /// more becomes 4; e.g. 3 gives 2, NaN gives 1 and 10 gives 4.
    /// </summary>
    public static double Normalize(double speed) =>
        !double.IsFinite(speed) || speed < 2 ? 1 : speed < 4 ? 2 : 4;

    /// <summary>
    /// The room plays at the slowest normalised pace requested.
    /// </summary>
    public static double Effective(IEnumerable<double> requests)
    {
        // An empty sequence yields 1; requests of 4 and 3 normalise to 4 and 2, so the room plays
        // at 2.
        return requests.Select(Normalize).DefaultIfEmpty(1).Min();
    }
}
