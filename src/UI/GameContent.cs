using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.UI;

internal static class GameContent
{
    public static IReadOnlyList<string> GetJsonPaths(string directoryPath) =>
        [.. Godot.DirAccess.GetFilesAt(directoryPath)
            .Where(file => string.Equals(Path.GetExtension(file), ".json", StringComparison.OrdinalIgnoreCase))
            .Select(file => $"{directoryPath.TrimEnd('/')}/{file}")];

    public static GameScenario LoadScenario(string path) =>
        GameScenarioJson.FromJson(ReadAllText(path));

    public static GameCampaign LoadCampaign(string path) =>
        GameCampaignJson.FromJson(ReadAllText(path));

    public static World.World? LoadWorld(string path) => WorldMapJson.FromJson(ReadAllText(path));

    public static WorldMapDocument? LoadWorldDocument(string path) =>
        WorldMapJson.ParseDocument(ReadAllText(path));

    /// <summary>
    /// Uses the JSON "name" only when it is a non-blank string, trimmed, and otherwise the file
    /// name without its extension; malformed JSON throws from Parse.
    /// </summary>
    public static string LoadMapName(string path)
    {
        using var document = System.Text.Json.JsonDocument.Parse(ReadAllText(path));
        return document.RootElement.TryGetProperty("name", out var name)
            && name.ValueKind == System.Text.Json.JsonValueKind.String
            && !string.IsNullOrWhiteSpace(name.GetString())
                ? name.GetString()!.Trim()
                : Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>
    /// Turns a content file path into a readable label from its file name alone, so
    /// "res://Maps/small-britain.json" gives "Small Britain".
    /// </summary>
    public static string ToDisplayName(string path) =>
        string.Join(' ', Path.GetFileNameWithoutExtension(path)
            .Split(['-', '_', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(word => char.ToUpperInvariant(word[0]) + word[1..]));

    public static bool FileExists(string path) =>
        path.StartsWith("res://", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("user://", StringComparison.OrdinalIgnoreCase)
            ? Godot.FileAccess.FileExists(path)
            : File.Exists(path);

    public static string ReadAllText(string path)
    {
        if (!IsGodotPath(path))
            return File.ReadAllText(path);

        // Open gives null when the file cannot be opened, and that is turned into an IOException
        // naming the path.
        using var file = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read);
        return file is null
            ? throw new IOException($"Could not open game content file '{path}'.")
            : file.GetAsText();
    }

    private static bool IsGodotPath(string path) =>
        path.StartsWith("res://", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("user://", StringComparison.OrdinalIgnoreCase);
}
