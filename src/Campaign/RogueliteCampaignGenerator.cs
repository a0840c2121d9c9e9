using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.Campaign;

/// <summary>
/// Charts the Iron Road: ten stages run down the map. Stage 1 is a single opening contest, stages
/// 2 to 8 offer two or three branches in lanes 0 to 2, stage 9 is a single last contest and stage
/// 10 the final boss. Shops stand among the branches of stages 3, 5 and 8 and rival challenges
/// (mini-bosses) among those of stages 4 and 7. The same seed and templates always give the same
/// map, node ids, scenarios, modifiers and shop stock.
/// </summary>
public static class RogueliteCampaignGenerator
{
    private const int CentreLane = 1;
    private static readonly int[] ShopStages = [3, 5, 8];
    private static readonly int[] MiniBossStages = [4, 7];

    private sealed record ShopOffer(string Id, string Name, LegacyModifierKind Kind, decimal Percent, decimal Cost);

    private static readonly ShopOffer[] ShopOffers =
    [
        new("booking-office", "Booking Office", LegacyModifierKind.PassengerRevenue, 5m, 600m),
        new("freight-agency", "Freight Agency", LegacyModifierKind.CargoRevenue, 5m, 700m),
        new("valve-gear", "Improved Valve Gear", LegacyModifierKind.TrainSpeed, 4m, 600m),
        new("running-shed", "Running Shed", LegacyModifierKind.TrainMaintenance, -6m, 500m),
        new("clerical-reform", "Clerical Reform", LegacyModifierKind.AdministrationCost, -6m, 500m),
        new("contract-rates", "Contractor's Rates", LegacyModifierKind.TrackBuildCost, -6m, 550m),
        new("station-builders", "Station Builders", LegacyModifierKind.StationBuildCost, -8m, 400m),
        new("yard-cranes", "Yard Cranes", LegacyModifierKind.LoadingSpeed, 8m, 500m),
        new("bogie-wagons", "Bogie Wagons", LegacyModifierKind.FreightCapacity, 6m, 650m),
        new("corridor-coaches", "Corridor Coaches", LegacyModifierKind.PassengerCapacity, 6m, 650m),
        new("tender-office", "Tender Office", LegacyModifierKind.ContractReward, 8m, 450m),
        new("bonded-stores", "Bonded Stores", LegacyModifierKind.WarehouseCapacity, 10m, 350m),
        new("coal-economy", "Coal Economy", LegacyModifierKind.OperatingCost, -4m, 800m)
    ];

    private const decimal RerollCost = 300m;

    public static List<RogueliteCampaignNode> Generate(int seed, IReadOnlyList<GameScenario> scenarios)
    {
        var random = new Random(seed);
        // Templates are put in id order first, so the map does not depend on the order the
        // scenario files were found in.
        var templates = scenarios.OrderBy(scenario => scenario.Id, StringComparer.Ordinal)
            .ThenBy(scenario => scenario.Name, StringComparer.Ordinal).ToList();
        var used = new HashSet<GameScenario>(ReferenceEqualityComparer.Instance);
        var stages = new List<List<RogueliteCampaignNode>>();

        for (var stage = 1; stage <= RogueliteCampaignRun.FinalStage; stage++)
        {
            var lanes = ChooseLanes(stage, random);
            var shopLane = ShopStages.Contains(stage) ? lanes[random.Next(lanes.Count)] : -1;
            var laneChoices = lanes.Where(lane => lane != shopLane).ToList();
            var miniBossLane = MiniBossStages.Contains(stage) ? laneChoices[random.Next(laneChoices.Count)] : -1;
            var row = new List<RogueliteCampaignNode>();
            foreach (var lane in lanes)
            {
                var type = stage == RogueliteCampaignRun.FinalStage ? RogueliteNodeType.FinalBoss
                    : lane == shopLane ? RogueliteNodeType.Shop
                    : lane == miniBossLane ? RogueliteNodeType.MiniBoss
                    : RogueliteNodeType.Standard;
                var id = $"iron-road-{stage:00}-{lane}";
                var template = PickTemplate(templates, used, stage, type, random);
                var scenario = ForNode(template, seed, id);
                row.Add(new RogueliteCampaignNode
                {
                    Id = id,
                    Name = scenario.Name,
                    Stage = stage,
                    Lane = lane,
                    Type = type,
                    Scenario = scenario,
                    MapModifiers = PickModifiers(stage, type, random),
                    ShopItems = type == RogueliteNodeType.Shop ? CreateShopItems(stage, random) : []
                });
            }
            stages.Add(row);
        }

        for (var index = 0; index + 1 < stages.Count; index++)
            Link(stages[index], stages[index + 1], random);
        return stages.SelectMany(row => row).ToList();
    }

    /// <summary>
    /// Stages 1, 9 and 10 hold one node in the centre lane. Other stages hold all three lanes, or
    /// in one case of three only two of them.
    /// </summary>
    private static List<int> ChooseLanes(int stage, Random random)
    {
        if (stage is 1 or 9 or RogueliteCampaignRun.FinalStage) return [CentreLane];
        List<int> lanes = [0, 1, 2];
        if (random.Next(3) == 0) lanes.RemoveAt(random.Next(lanes.Count));
        return lanes;
    }

    /// <summary>
    /// Each node links to the next-stage nodes at most one lane away. Where two neighbouring lanes
    /// are linked both ways, one diagonal is dropped so the rails never cross; both lanes then
    /// keep their straight link. With two or three lanes in every branching stage, every node
    /// keeps a way on and every next node a way in.
    /// </summary>
    private static void Link(List<RogueliteCampaignNode> current, List<RogueliteCampaignNode> next, Random random)
    {
        var links = current.SelectMany(from => next.Where(to => Math.Abs(from.Lane - to.Lane) <= 1)
            .Select(to => (From: from, To: to))).ToList();
        for (var lane = 0; lane < 2; lane++)
        {
            var down = links.FindIndex(link => link.From.Lane == lane && link.To.Lane == lane + 1);
            var up = links.FindIndex(link => link.From.Lane == lane + 1 && link.To.Lane == lane);
            if (down >= 0 && up >= 0) links.RemoveAt(random.Next(2) == 0 ? down : up);
        }
        foreach (var (from, to) in links.OrderBy(link => link.To.Lane))
            from.NextNodeIds.Add(to.Id);
    }

    /// <summary>
    /// Difficulty climbs from 1 at stage 1 to 5 at the final boss, and a rival challenge asks one
    /// more. Templates not yet on the map are preferred until all are used; among them the
    /// nearest difficulty wins, then a rival count matching the node (1, 2 for a mini-boss, 3 for
    /// the final boss), then the seeded draw.
    /// </summary>
    private static GameScenario PickTemplate(
        List<GameScenario> templates, HashSet<GameScenario> used, int stage, RogueliteNodeType type, Random random)
    {
        var stageDifficulty = 1 + (stage - 1) * 4 / (RogueliteCampaignRun.FinalStage - 1);
        var targetDifficulty = type switch
        {
            RogueliteNodeType.FinalBoss => 5,
            RogueliteNodeType.MiniBoss => Math.Min(5, stageDifficulty + 1),
            _ => stageDifficulty
        };
        var expectedRivals = type switch { RogueliteNodeType.FinalBoss => 3, RogueliteNodeType.MiniBoss => 2, _ => 1 };
        if (templates.All(used.Contains)) used.Clear();
        var template = templates.Where(candidate => !used.Contains(candidate))
            .Select(candidate => (Template: candidate,
                Cost: Math.Abs(candidate.DifficultyRating - targetDifficulty) * 2
                    + (candidate.Players.AiOpponents.Count == expectedRivals ? 0 : 1),
                Draw: random.Next()))
            .OrderBy(candidate => candidate.Cost)
            .ThenBy(candidate => candidate.Draw)
            .First().Template;
        used.Add(template);
        return template;
    }

    /// <summary>
    /// Random-map scenarios get their own copy with a map seed drawn from the run seed and node id,
    /// so a node shows and plays the same map every time the run is rebuilt. Other maps are kept
    /// as authored.
    /// </summary>
    private static GameScenario ForNode(GameScenario template, int seed, string nodeId)
    {
        if (template.Map.Kind != ScenarioMapKind.Random) return template;
        var copy = GameScenarioJson.FromJson(GameScenarioJson.ToJson(template));
        copy.Map.Random.Seed = DeriveSeed(seed, nodeId);
        return copy;
    }

    /// <summary>
    /// Shops and the opening contest change nothing on the map. A rival challenge has one modifier
    /// and the final boss two; a contest has none one time in four, otherwise one, or two from
    /// stage 6 on.
    /// </summary>
    private static List<RogueliteMapModifier> PickModifiers(int stage, RogueliteNodeType type, Random random)
    {
        var count = type switch
        {
            RogueliteNodeType.Shop => 0,
            RogueliteNodeType.MiniBoss => 1,
            RogueliteNodeType.FinalBoss => 2,
            _ when stage == 1 => 0,
            _ => random.Next(4) == 0 ? 0 : stage >= 6 ? 2 : 1
        };
        return Enum.GetValues<RogueliteMapModifier>().OrderBy(_ => random.Next()).Take(count).ToList();
    }

    /// <summary>
    /// A shop sells one legacy reroll and two company improvements. Prices rise a tenth for each
    /// stage after the first shop, rounded to 25.
    /// </summary>
    private static List<RogueliteShopItem> CreateShopItems(int stage, Random random)
    {
        var priceScale = 1m + (stage - ShopStages[0]) * 0.1m;
        List<RogueliteShopItem> items =
        [
            new("legacy-reroll", "Survey Reprint", "Adds one legacy reroll to this run.", null, 0m,
                RoundPrice(RerollCost * priceScale), RerollsGranted: 1)
        ];
        items.AddRange(ShopOffers.OrderBy(_ => random.Next()).Take(2).Select(offer => new RogueliteShopItem(
            offer.Id,
            offer.Name,
            CompanyModifierDescription.Describe(new LegacyCompanyModifier(offer.Kind, offer.Percent, offer.Name)),
            offer.Kind,
            offer.Percent,
            RoundPrice(offer.Cost * priceScale))));
        return items;
    }

    private static decimal RoundPrice(decimal price) => Math.Round(price / 25m, MidpointRounding.AwayFromZero) * 25m;

    /// <summary>
    /// Changes the map for the node's modifiers. Towns, industries and the hexes next to them keep
    /// their terrain, so every site stays reachable. The changes are seeded by the map's own seed
    /// and the node id, so the preview and the game world of a node come out the same.
    /// </summary>
    public static void ApplyMapModifiers(ValteBex.World.World world, RogueliteCampaignNode node)
    {
        if (node.MapModifiers.Count == 0) return;
        var random = new Random(DeriveSeed(world.GenerationSeed ?? 0, node.Id));
        foreach (var modifier in node.MapModifiers)
        {
            switch (modifier)
            {
                case RogueliteMapModifier.CoalBoom:
                    BoostSupply(world, ResourceType.Coal);
                    break;
                case RogueliteMapModifier.OilRush:
                    BoostSupply(world, ResourceType.Oil);
                    break;
                case RogueliteMapModifier.PassengerBoom:
                    foreach (var city in world.Cities)
                        BoostPassengers(city);
                    break;
                case RogueliteMapModifier.DenseSettlements:
                    foreach (var city in world.Cities.Where(city => city.Population > 0))
                    {
                        city.Population = Boost(city.Population);
                        BoostPassengers(city);
                        if (city.Demand[ResourceType.Goods] > 0)
                            city.AddDemand(ResourceType.Goods, Boost(city.Demand[ResourceType.Goods]));
                    }
                    break;
                case RogueliteMapModifier.MountainCountry:
                    // Hills away from every site rise into mountains, then plains beside high
                    // ground become hills; a map without high ground gets scattered hills.
                    var sites = SiteLocations(world);
                    ChangeTerrain(world, random, TerrainType.Hills, TerrainType.Mountains, 30,
                        hex => !sites.Contains(hex.Coordinate) && !hex.Coordinate.GetNeighbours().Any(sites.Contains));
                    var nearHighGround = ChangeTerrain(world, random, TerrainType.Plains, TerrainType.Hills, 40,
                        hex => Neighbours(world, hex).Any(other => other.Terrain is TerrainType.Hills or TerrainType.Mountains));
                    if (nearHighGround == 0)
                        ChangeTerrain(world, random, TerrainType.Plains, TerrainType.Hills, 10, _ => true);
                    break;
                case RogueliteMapModifier.GreatForests:
                    // Plains touching a forest go first, so the woods spread rather than speckle.
                    ChangeTerrain(world, random, TerrainType.Plains, TerrainType.Forest, 25, _ => true,
                        hex => Neighbours(world, hex).Any(other => other.Terrain == TerrainType.Forest) ? 0 : 1);
                    break;
                case RogueliteMapModifier.RiverCountry:
                    WorldRandomGenerator.AddRivers(world, 2 + random.Next(2), random.Next(1, int.MaxValue));
                    break;
            }
        }
        world.TouchVisuals();
    }

    /// <summary>
    /// Coal or oil sources yield half as much again: town supply and the rate of producers
    /// already set up.
    /// </summary>
    private static void BoostSupply(ValteBex.World.World world, ResourceType resource)
    {
        foreach (var city in world.Cities.Where(city => city.Supply[resource] > 0))
            city.AddSupply(resource, Boost(city.Supply[resource]));
        foreach (var factory in world.Factories.Where(factory => factory.Kind == FactoryKind.Producer
                     && factory.OutputResource == resource && factory.ProducerSupplyInitialized))
            factory.InitializeProducerSupply(Boost(factory.ProducerSupplyRate), factory.ProducerSupplyPool);
    }

    private static void BoostPassengers(City city)
    {
        if (city.Supply[ResourceType.Passengers] > 0)
            city.AddSupply(ResourceType.Passengers, Boost(city.Supply[ResourceType.Passengers]));
        if (city.Demand[ResourceType.Passengers] > 0)
            city.AddDemand(ResourceType.Passengers, Boost(city.Demand[ResourceType.Passengers]));
    }

    /// <summary>
    /// Half as much again, rounded up: 3 becomes 5.
    /// </summary>
    private static int Boost(int value) => (int)Math.Ceiling(value * 1.5m);

    /// <summary>
    /// Turns the given percent (at least one hex) of the playable, site-free hexes of one terrain
    /// that pass the filter into another terrain, in seeded order after the optional preference,
    /// and re-prices the edges around them. Returns how many hexes changed.
    /// </summary>
    private static int ChangeTerrain(
        ValteBex.World.World world,
        Random random,
        TerrainType from,
        TerrainType to,
        int percent,
        Func<Hex, bool> filter,
        Func<Hex, int>? preference = null)
    {
        var sites = SiteLocations(world);
        var eligible = world.Hexes.Values
            .Where(hex => hex.IsPlayable && hex.Terrain == from && hex.City is null && !sites.Contains(hex.Coordinate))
            .Where(filter)
            .OrderBy(hex => hex.Coordinate.Q).ThenBy(hex => hex.Coordinate.R)
            .ToList();
        if (eligible.Count == 0) return 0;
        var count = Math.Max(1, eligible.Count * percent / 100);
        var changed = eligible
            .Select(hex => (Hex: hex, Preference: preference?.Invoke(hex) ?? 0, Draw: random.Next()))
            .OrderBy(item => item.Preference).ThenBy(item => item.Draw)
            .Take(count)
            .Select(item => item.Hex)
            .ToList();
        foreach (var hex in changed) hex.Terrain = to;
        var changedCoordinates = changed.Select(hex => hex.Coordinate).ToHashSet();
        foreach (var edge in world.Edges.Where(edge => changedCoordinates.Contains(edge.A) || changedCoordinates.Contains(edge.B)))
        {
            if (world.Hexes.TryGetValue(edge.A, out var a) && world.Hexes.TryGetValue(edge.B, out var b))
                EdgeBuildRules.Apply(edge, a.Terrain, b.Terrain, edge.Type);
        }
        return changed.Count;
    }

    private static HashSet<HexCoordinate> SiteLocations(ValteBex.World.World world) =>
        world.Cities.Select(city => city.Location).Concat(world.Factories.Select(factory => factory.Location)).ToHashSet();

    private static IEnumerable<Hex> Neighbours(ValteBex.World.World world, Hex hex) =>
        hex.Coordinate.GetNeighbours().Select(coordinate => world.Hexes.GetValueOrDefault(coordinate)).OfType<Hex>();

    /// <summary>
    /// A positive seed from a 32-bit FNV-1a hash of the seed and key, the same in every run of the
    /// program.
    /// </summary>
    private static int DeriveSeed(int seed, string key)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (var character in $"{seed}|{key}")
            {
                hash ^= character;
                hash *= 16777619u;
            }
            return (int)(hash % (int.MaxValue - 1)) + 1;
        }
    }
}
