/*
 * Loads the credits roster from JSON embedded in the assembly, matching property names
 * case-insensitively, and returns a fresh instance with each name list cleaned. A missing resource
 * or a JSON null throws InvalidOperationException.
 */
using System.Text.Json;

namespace ValteBex.UI;

internal sealed class GameCredits
{
    private const string ResourceName = "ValteBex.Content.credits.json";

    public string[] Playtesters { get; init; } = [];
    public string[] ScenarioDesigners { get; init; } = [];

    public static GameCredits Load()
    {
        using var stream = typeof(GameCredits).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"The compiled credits resource '{ResourceName}' could not be found.");
        using var reader = new StreamReader(stream);
        var json = reader.ReadToEnd();
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var credits = JsonSerializer.Deserialize<GameCredits>(json, options)
            ?? throw new InvalidOperationException("The compiled credits roster is empty.");

        return new GameCredits
        {
            Playtesters = CleanNames(credits.Playtesters),
            ScenarioDesigners = CleanNames(credits.ScenarioDesigners)
        };
    }

    /// <summary>
    /// The null guard covers a list given as null in the JSON. Blank names are dropped, the rest
    /// are trimmed, and names equal apart from case keep only the first, so [" x ", "X", ""] gives
    /// ["x"].
    /// </summary>
    private static string[] CleanNames(IEnumerable<string> names) =>
        [.. (names ?? Array.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)];
}
