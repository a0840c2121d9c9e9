using System.Text.Json;
using System.Text.Json.Serialization;
using ValteBex.Map;

namespace ValteBex.World;

public static class WorldMapJson
{
    /// <summary>
    /// Shared by reading and writing, so property names are camelCase in both directions and enums
    /// are written and read as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    public const string DefaultAuthor = "ValteBex";
    public const int DefaultMapVersion = 1;

    /// <summary>
    /// Creates the target directory first when the path names one; a bare file name has an empty
    /// directory part and is written relative to the current directory, and an existing file is
    /// overwritten.
    /// </summary>
    public static void Save(World world, string path, string name = "Untitled Map", string author = DefaultAuthor, int version = DefaultMapVersion)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, ToJson(world, name, author, version));
    }

    public static string ToJson(World world, string name = "Untitled Map", string author = DefaultAuthor, int version = DefaultMapVersion)
    {
        var document = ToDocument(world, name, author, version);
        return JsonSerializer.Serialize(document, JsonOptions);
    }

    public static World Load(string path)
    {
        return FromJson(File.ReadAllText(path));
    }

    /// <summary>
    /// Returns the trimmed stored name, or the file name without extension when the stored name is
    /// blank, e.g. "maps/coast.json" with an empty name gives "coast"; the whole map is parsed even
    /// though only the name is used.
    /// </summary>
    public static string LoadName(string path)
    {
        var document = ParseDocument(File.ReadAllText(path));
        return string.IsNullOrWhiteSpace(document.Name)
            ? Path.GetFileNameWithoutExtension(path)
            : document.Name.Trim();
    }

    public static WorldMapMetadataDocument LoadMetadata(string path)
    {
        return GetMetadata(ParseDocument(File.ReadAllText(path)));
    }

    /// <summary>
    /// Malformed JSON makes the serializer throw; a document that is the JSON literal null
    /// deserializes to null and is turned into an InvalidOperationException here, so callers never
    /// receive null.
    /// </summary>
    public static WorldMapDocument ParseDocument(string json)
    {
        return JsonSerializer.Deserialize<WorldMapDocument>(json, JsonOptions)
               ?? throw new InvalidOperationException("Map file is empty or invalid.");
    }

    public static WorldMapMetadataDocument GetMetadata(WorldMapDocument document)
    {
        return document.Metadata is null
            ? new WorldMapMetadataDocument()
            : new WorldMapMetadataDocument(
                string.IsNullOrWhiteSpace(document.Metadata.Author) ? DefaultAuthor : document.Metadata.Author.Trim(),
                Math.Max(1, document.Metadata.Version));
    }

    public static World FromJson(string json)
    {
        var document = ParseDocument(json);
        return FromDocument(document);
    }

    /// <summary>
    /// Hexes, cities and factories are ordered by Q then R, and edges by both endpoints, so the
    /// same world produces the same list order regardless of storage order.
    /// </summary>
    public static WorldMapDocument ToDocument(World world, string name, string author = DefaultAuthor, int version = DefaultMapVersion)
    {
        var hexes = world.Hexes.Values
            .OrderBy(hex => hex.Coordinate.Q)
            .ThenBy(hex => hex.Coordinate.R)
            .Select(hex => new HexDocument(hex.Coordinate.Q, hex.Coordinate.R, hex.Terrain, hex.IsContext))
            .ToList();

        var cities = world.Cities
            .OrderBy(city => city.Location.Q)
            .ThenBy(city => city.Location.R)
            .Select(city => new CityDocument(
                city.Name,
                city.Location.Q,
                city.Location.R,
                city.Population,
                city.Role,
                city.CharterFee,
                city.Supply.Values.OrderBy(pair => pair.Key.ToString()).ToDictionary(pair => pair.Key, pair => pair.Value),
                city.Demand.Values.OrderBy(pair => pair.Key.ToString()).ToDictionary(pair => pair.Key, pair => pair.Value),
                city.AvailableFromYear))
            .ToList();

        var edges = world.Edges
            .OrderBy(edge => edge.A.Q)
            .ThenBy(edge => edge.A.R)
            .ThenBy(edge => edge.B.Q)
            .ThenBy(edge => edge.B.R)
            .Select(edge => new EdgeDocument(edge.A.Q, edge.A.R, edge.B.Q, edge.B.R, edge.Type, edge.BuildCost, edge.BuildTimeSeconds))
            .ToList();

        var factories = world.Factories
            .OrderBy(factory => factory.Location.Q)
            .ThenBy(factory => factory.Location.R)
            .Select(factory => new FactoryDocument(
                factory.Name,
                factory.Location.Q,
                factory.Location.R,
                factory.PrimaryInput,
                factory.SecondaryInput,
                factory.AvailableFromYear,
                factory.OutputResource,
                factory.Kind,
                factory.OpeningMode,
                factory.ProspectusYear,
                factory.ProspectusMonth,
                factory.FundingTarget,
                factory.MinimumFundingRatio,
                factory.PublicFundingAppetite,
                factory.RoyaltyRate,
                factory.ProductionCapability,
                factory.ProducerSupplyRate))
            .ToList();

        // Width and height are one past the largest Q and R, e.g. hexes reaching Q = 9 give width
        // 10; an empty map gives 0 by 0, because Max would throw on an empty list.
        var width = hexes.Count == 0 ? 0 : hexes.Max(hex => hex.Q) + 1;
        var height = hexes.Count == 0 ? 0 : hexes.Max(hex => hex.R) + 1;
        // Always written as schema version 5; on load the version matters only for the below-3
        // check that triggers legacy factory generation.
        return new WorldMapDocument(5, name, width, height, hexes, cities, edges, factories, new WorldMapMetadataDocument(string.IsNullOrWhiteSpace(author) ? DefaultAuthor : author.Trim(), Math.Max(1, version)));
    }

    public static World FromDocument(WorldMapDocument document)
    {
        var world = new World();

        // A repeated coordinate overwrites the earlier hex through the indexer, so the last entry
        // wins.
        foreach (var hexDocument in document.Hexes)
        {
            var coordinate = new HexCoordinate(hexDocument.Q, hexDocument.R);
            world.Hexes[coordinate] = new Hex(coordinate, hexDocument.Terrain, hexDocument.IsContext);
        }

        // An empty edge list makes the world generate its own edges, which happens only after
        // every hex is placed; otherwise the stored edges are used exactly as given.
        if (document.Edges.Count == 0)
        {
            world.GenerateEdges();
        }
        else
        {
            foreach (var edgeDocument in document.Edges)
            {
                var edge = new MapEdge(
                    new HexCoordinate(edgeDocument.AQ, edgeDocument.AR),
                    new HexCoordinate(edgeDocument.BQ, edgeDocument.BR))
                {
                    Type = edgeDocument.Type,
                    BuildCost = edgeDocument.BuildCost,
                    BuildTimeSeconds = edgeDocument.BuildTimeSeconds
                };

                world.Edges.Add(edge);
            }
        }

        foreach (var cityDocument in document.Cities)
        {
            var city = new City(cityDocument.Name, new HexCoordinate(cityDocument.Q, cityDocument.R), cityDocument.Population)
            {
                Role = cityDocument.Role,
                CharterFee = cityDocument.CharterFee,
                AvailableFromYear = cityDocument.AvailableFromYear
            };

            foreach (var supply in cityDocument.Supply)
            {
                city.AddSupply(supply.Key, supply.Value);
            }

            foreach (var demand in cityDocument.Demand)
            {
                city.AddDemand(demand.Key, demand.Value);
            }

            // Runs after the file's supply entries are applied, so the minimum is checked against
            // the loaded values.
            city.EnsureMinimumPassengerSupply();
            world.Cities.Add(city);

            // A city whose location has no hex stays in the city list but is not linked to any
            // hex.
            if (world.Hexes.TryGetValue(city.Location, out var hex))
            {
                hex.City = city;
            }
        }

        // Second pass over all cities: Products supply is removed from every city, and only ports
        // keep a Products demand.
        foreach (var city in world.Cities)
        {
            city.ClearSupply(ResourceType.Products);

            // Port demand scales with population, e.g. population 12 gives 4 each of Coal, Oil and
            // Steel and 6 Products, while population 4 falls back to the minimums 2 and 3.
            if (city.Role == EconomicRole.Port)
            {
                city.AddDemand(ResourceType.Coal, Math.Max(2, city.Population / 3));
                city.AddDemand(ResourceType.Oil, Math.Max(2, city.Population / 3));
                city.AddDemand(ResourceType.Steel, Math.Max(2, city.Population / 3));
                city.AddDemand(ResourceType.Products, Math.Max(3, city.Population / 2));
            }
            else
            {
                city.ClearDemand(ResourceType.Products);
            }
        }

        // A map saved without a factory list loads with none; capability is raised to at least 1
        // and supply rate to at least 0.
        foreach (var factoryDocument in document.Factories ?? new List<FactoryDocument>())
        {
            world.Factories.Add(new Factory
            {
                Name = factoryDocument.Name,
                Location = new HexCoordinate(factoryDocument.Q, factoryDocument.R),
                PrimaryInput = factoryDocument.PrimaryInput,
                SecondaryInput = factoryDocument.SecondaryInput,
                AvailableFromYear = factoryDocument.AvailableFromYear,
                OutputResource = factoryDocument.OutputResource,
                Kind = factoryDocument.Kind,
                OpeningMode = factoryDocument.OpeningMode,
                ProspectusYear = factoryDocument.ProspectusYear,
                ProspectusMonth = factoryDocument.ProspectusMonth,
                FundingTarget = factoryDocument.FundingTarget,
                MinimumFundingRatio = factoryDocument.MinimumFundingRatio,
                PublicFundingAppetite = factoryDocument.PublicFundingAppetite,
                RoyaltyRate = factoryDocument.RoyaltyRate,
                ProductionCapability = Math.Max(1, factoryDocument.ProductionCapability),
                ProducerSupplyRate = Math.Max(0, factoryDocument.ProducerSupplyRate)
            });
        }

        // Only maps from schemas before 3 that end up with no factories get generated ones; a
        // newer map with an empty list keeps none.
        if (document.SchemaVersion < 3 && world.Factories.Count == 0)
        {
            AddLegacyMapFactories(world, document.Name);
        }

        // A single city with a fee of zero or less makes AssignCharterFees run on the whole world.
        if (world.Cities.Any(city => city.CharterFee <= 0m))
        {
            world.AssignCharterFees();
        }

        return world;
    }

    /// <summary>
    /// Picks factory sites for older maps: playable land that is not water, mountains or marsh, has
    /// no city, and lies within distance 4 of some city, ordered by a hash of the map name and
    /// coordinate so a given map always gets the same sites.
    /// </summary>
    private static void AddLegacyMapFactories(World world, string mapName)
    {
        var occupied = world.Cities.Select(city => city.Location).ToHashSet();
        var candidates = world.Hexes.Values
            .Where(hex => hex.IsPlayable)
            .Where(hex => hex.Terrain is not TerrainType.Water and not TerrainType.Mountains and not TerrainType.Marsh)
            .Where(hex => !occupied.Contains(hex.Coordinate))
            .Where(hex => world.Cities.Any(city => MapDistance(city.Location, hex.Coordinate) <= 4))
            .OrderBy(hex => StableFactoryOrder(mapName, hex.Coordinate))
            .ToList();

        // Target is a sixth of the city count clamped to 2..5 and capped by the number of
        // candidates, e.g. 18 cities give 3, 40 give 5, and 5 give 2 when at least two sites
        // exist.
        var desiredCount = Math.Min(candidates.Count, Math.Clamp(world.Cities.Count / 6, 2, 5));
        var selectedCandidates = new List<Hex>();
        // The first site is the lowest hash; each later pick is the candidate whose nearest chosen
        // site is farthest away, with hash order breaking ties, which spreads factories across the
        // map.
        while (selectedCandidates.Count < desiredCount && candidates.Count > 0)
        {
            var nextCandidate = selectedCandidates.Count == 0
                ? candidates[0]
                : candidates
                    .OrderByDescending(hex => selectedCandidates.Min(selected => MapDistance(hex.Coordinate, selected.Coordinate)))
                    .ThenBy(hex => StableFactoryOrder(mapName, hex.Coordinate))
                    .First();

            selectedCandidates.Add(nextCandidate);
            candidates.Remove(nextCandidate);
        }

        // At most five factories are chosen and both this array and the name list have five
        // entries, so each factory gets its own input pair and name.
        var inputs = new[]
        {
            (Primary: ResourceType.Coal, Secondary: ResourceType.Steel),
            (Primary: ResourceType.Goods, Secondary: ResourceType.Oil),
            (Primary: ResourceType.Steel, Secondary: ResourceType.Goods),
            (Primary: ResourceType.Oil, Secondary: ResourceType.Coal),
            (Primary: ResourceType.Goods, Secondary: ResourceType.Coal)
        };

        var names = new[] { "Atlas Works", "Pioneer Manufacturing", "Union Works", "Continental Foundry", "Victory Industries" };
        for (var i = 0; i < selectedCandidates.Count; i++)
        {
            var input = inputs[i % inputs.Length];
            world.Factories.Add(new Factory
            {
                Name = names[i % names.Length],
                Location = selectedCandidates[i].Coordinate,
                PrimaryInput = input.Primary,
                SecondaryInput = input.Secondary,
                OutputResource = ResourceType.Products,
                AvailableFromYear = i < 2 ? 1820 : 1820 + (i - 1) * 10
            });
        }
    }

    /// <summary>
    /// Deterministic hash of the map name's characters followed by Q and R; string.GetHashCode is
    /// randomized per process in .NET, whereas this gives the same order on every run, and a null
    /// name hashes like an empty one.
    /// </summary>
    private static int StableFactoryOrder(string mapName, HexCoordinate coordinate)
    {
        // Overflow wraps instead of throwing, even in a checked build.
        unchecked
        {
            var hash = 17;
            var name = mapName ?? "";
            foreach (var character in name)
            {
                hash = hash * 31 + character;
            }

            hash = hash * 31 + coordinate.Q;
            hash = hash * 31 + coordinate.R;
            return hash;
        }
    }

    /// <summary>
    /// Largest of the Q and R differences, e.g. (0,0) to (3,-2) gives 3; used both for the within-4
    /// filter and for spreading sites.
    /// </summary>
    private static int MapDistance(HexCoordinate left, HexCoordinate right)
    {
        return Math.Max(Math.Abs(left.Q - right.Q), Math.Abs(left.R - right.R));
    }
}
