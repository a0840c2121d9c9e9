/*
 * Defines campaigns as JSON records of ordered scenario ids. It also saves and loads them as
 * indented camelCase JSON, and builds a catalog from every *.json file in a directory. The catalog
 * sorts by Order, then by Name ignoring case. It then checks each campaign against the ids read
 * from every scenario file. Any unreadable file or broken rule throws InvalidOperationException,
 * so LoadDirectory returns either a fully checked list or nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ValteBex.World;

namespace ValteBex.Scenarios;

/// <summary>Serializable campaign/career grouping with ordered scenario IDs.</summary>
public sealed class GameCampaign
{
    public int SchemaVersion { get; init; } = 1;
    public required string Id { get; init; }
    public required string Name { get; init; }
    public int Order { get; init; }
    public string Description { get; init; } = "";
    public List<string> ScenarioIds { get; init; } = new();
}

public static class GameCampaignJson
{
    /// <summary>
    /// Shared by reading and writing, so Id is stored as "id" and ScenarioIds as "scenarioIds".
    /// System.Text.Json matches names case-sensitively by default, so files must use these
    /// camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// A bare file name has an empty directory part, so no directory is created and the file goes
    /// to the working directory.
    /// </summary>
    public static void Save(GameCampaign campaign, string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(path, ToJson(campaign));
    }

    public static string ToJson(GameCampaign campaign) =>
        JsonSerializer.Serialize(campaign, JsonOptions);

    public static GameCampaign Load(string path) => FromJson(File.ReadAllText(path));

    /// <summary>
    /// The JSON literal null deserializes to null, which is turned into an exception here. A
    /// missing required Id or Name is rejected by the serializer itself.
    /// </summary>
    public static GameCampaign FromJson(string json) =>
        JsonSerializer.Deserialize<GameCampaign>(json, JsonOptions)
        ?? throw new InvalidOperationException("Campaign file is empty or invalid.");
}

public static class GameCampaignCatalog
{
    /// <summary>
    /// A missing campaign directory yields an empty list without reading scenarios. A missing
    /// scenario directory yields an empty id set, which makes any loaded campaign fail Validate
    /// because each must list a scenario.
    /// </summary>
    public static IReadOnlyList<GameCampaign> LoadDirectory(string campaignDirectory,
        string scenarioDirectory)
    {
        if (!Directory.Exists(campaignDirectory)) return Array.Empty<GameCampaign>();
        var campaigns = Directory.GetFiles(campaignDirectory, "*.json")
            .Select(LoadCampaign)
            .OrderBy(campaign => campaign.Order)
            .ThenBy(campaign => campaign.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        Validate(campaigns, LoadScenarioIds(scenarioDirectory));
        return campaigns;
    }

    /// <summary>
    /// Ids are compared ignoring case, so "Main" and "main" collide. The scenario set is rebuilt
    /// for each campaign, so one scenario may appear in several campaigns but only once in each.
    /// The lookup in availableScenarioIds uses that set's own comparer.
    /// </summary>
    public static void Validate(IReadOnlyCollection<GameCampaign> campaigns,
        IReadOnlySet<string> availableScenarioIds)
    {
        var campaignIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var campaign in campaigns)
        {
            if (string.IsNullOrWhiteSpace(campaign.Id))
                throw new InvalidOperationException("A campaign has no id.");
            if (!campaignIds.Add(campaign.Id))
                throw new InvalidOperationException($"Duplicate campaign id '{campaign.Id}'.");
            if (string.IsNullOrWhiteSpace(campaign.Name))
                throw new InvalidOperationException($"Campaign '{campaign.Id}' has no name.");
            if (campaign.ScenarioIds.Count == 0)
                throw new InvalidOperationException($"Campaign '{campaign.Id}' contains no scenarios.");

            var scenarioIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var scenarioId in campaign.ScenarioIds)
            {
                if (string.IsNullOrWhiteSpace(scenarioId))
                    throw new InvalidOperationException($"Campaign '{campaign.Id}' contains an empty scenario id.");
                if (!scenarioIds.Add(scenarioId))
                    throw new InvalidOperationException($"Campaign '{campaign.Id}' includes scenario '{scenarioId}' more than once.");
                if (!availableScenarioIds.Contains(scenarioId))
                    throw new InvalidOperationException($"Campaign '{campaign.Id}' references missing scenario '{scenarioId}'.");
            }
        }
    }

    private static GameCampaign LoadCampaign(string path)
    {
        try { return GameCampaignJson.Load(path); }
        catch (Exception exc)
        {
            // The file name is added so that the error shows which of the many files failed.
            throw new InvalidOperationException($"Could not load campaign '{Path.GetFileName(path)}': {exc.Message}", exc);
        }
    }

    /// <summary>
    /// One invalid scenario file stops the whole catalog load. Two files with the same id collapse
    /// into one entry in the set.
    /// </summary>
    private static IReadOnlySet<string> LoadScenarioIds(string scenarioDirectory)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(scenarioDirectory)) return ids;
        foreach (var path in Directory.GetFiles(scenarioDirectory, "*.json"))
        {
            try { ids.Add(GameScenarioJson.Load(path).Id); }
            catch (Exception exc)
            {
                throw new InvalidOperationException($"Could not validate campaign scenarios because '{Path.GetFileName(path)}' is invalid: {exc.Message}", exc);
            }
        }
        return ids;
    }
}
