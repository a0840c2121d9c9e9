/*
 * Picks a headquarters city for an AI player and holds helpers for naming, colouring and indexing
 * AI companies. ChooseHeadquarters keeps free, open cities that no human company is building or
 * queuing track toward. It prices each one with a cheapest-path search to a passenger partner
 * city, then narrows the list by opening cost, crowding by AI headquarters and passenger supply.
 * The survivors are ranked by a victory score, a personality score and a seeded roll. The scoring
 * helpers read only city population, supply and demand.
 */
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// GetCompanyColor walks this palette from a start derived from the player name and skips
    /// colours any company already uses.
    /// </summary>
    private static readonly string[] CompanyColors = { "red", "blue", "green", "purple", "orange", "teal", "gold", "white" };

    private static City ChooseHeadquarters(Core.GameState state, Player player)
    {
        // Only free cities qualify, as for a human founder: no company has its headquarters there
        // and no station stands on it. Opening by the current year is checked next.
        var hubCities = state.World.Cities
            .Where(city => state.Companies.All(company => company.HeadquartersCityId != city.Id) && state.GetStationAt(city.Location) is null)
            .Where(city => IsOpenPlanningCity(state, city))
            .Where(city => !IsHumanTrackConstructionTarget(state, city))
            .ToList();
        var candidates = hubCities
            .Select(city =>
            {
                // The cost is the summed build cost of existing edges to the cheapest reachable
                // passenger partner, or null when none is reachable; null-cost cities are dropped
                // next.
                var cost = EstimateOpeningRouteCost(state, city);
                return new { City = city, Cost = cost, SortCost = cost ?? decimal.MaxValue };
            })
            .Where(candidate => candidate.Cost != null)
            .ToList();
        // Openings costing at most 120 are preferred, but only if any exist: costs 80 and 150 keep
        // just the 80 city, while 150 and 200 keep both.
        var cheapCandidates = candidates
            .Where(candidate => candidate.Cost <= 120)
            .ToList();
        var viableCandidates = cheapCandidates.Count > 0 ? cheapCandidates : candidates;
        // A penalty of 40 or less means the nearest AI headquarters is more than six hexes away.
        // This filter is dropped when it would leave nothing.
        var crowdingTolerantCandidates = viableCandidates
            .Where(candidate => HeadquartersCrowdingPenalty(state, candidate.City) <= 40)
            .ToList();
        if (crowdingTolerantCandidates.Count > 0)
            viableCandidates = crowdingTolerantCandidates;
        var supplyLinkedCandidates = viableCandidates
            .Where(candidate => HasUsefulPassengerSupplyPotential(candidate.City))
            .ToList();
        // Under a cargo-delivery victory the passenger-supply filter is skipped, so the victory
        // resource score does the deciding.
        var usefulCandidates = state.VictoryCondition.Type == Scenarios.ScenarioVictoryConditionType.DeliverCargoByYear
            ? viableCandidates
            : supplyLinkedCandidates.Count > 0
                ? supplyLinkedCandidates
                : viableCandidates;
        // This branch runs when no free city has a reachable partner. The fallback ranks every
        // free city with no cost, narrowed to those with passenger supply plus demand of at least
        // 4 when any qualify.
        if (usefulCandidates.Count == 0)
        {
            var fallbackPool = hubCities;
            var passengerPool = fallbackPool
                .Where(city => HasUsefulPassengerPotential(city))
                .ToList();
            if (passengerPool.Count > 0) fallbackPool = passengerPool;
            usefulCandidates = fallbackPool
                .Select(city => new { City = city, Cost = (decimal?)null, SortCost = decimal.MaxValue })
                .ToList();
        }

        var profile = GetProfile(player);
        // Lower difficulty values give a wider random spread; difficulty 6 gives jitter 0, so the
        // roll has one value and adds nothing. For example, difficulty 2 gives jitter 16, adding a
        // seeded per-city roll from 0 to 16.
        var jitter = (6 - profile.DifficultyValue) * 4;
        // The highest combined score wins. Equal scores fall to the lower opening cost, then to
        // city name order.
        return usefulCandidates
            .OrderByDescending(candidate => VictoryHeadquartersScore(state, candidate.City)
                + HeadquartersScore(candidate.City, profile)
                + SeededRoll(state.AiDecisionSeed, player.Name, "headquarters", state.CurrentYear, candidate.City.Location, jitter + 1))
            .ThenBy(candidate => candidate.SortCost)
            .ThenBy(candidate => candidate.City.Name)
            .Select(candidate => candidate.City)
            .FirstOrDefault()!;
    }

    /// <summary>
    /// True when any edge touching the city's hex is being built or queued by a company whose
    /// president is a human player.
    /// </summary>
    private static bool IsHumanTrackConstructionTarget(Core.GameState state, City city)
    {
        var humanCompanyIds = state.Companies
            .Where(company => company.PresidentId is { } presidentId
                && state.Players.Any(player => player.Id == presidentId && player.IsHuman))
            .Select(company => company.Id)
            .ToHashSet();
        // With no human-run company, no edge can match, so the edge scan is skipped.
        if (humanCompanyIds.Count == 0)
            return false;

        return state.World.Edges.Any(edge =>
            (edge.A == city.Location || edge.B == city.Location)
            && ((edge.BuildingCompanyId is { } buildingCompanyId && humanCompanyIds.Contains(buildingCompanyId))
                || (edge.QueuedCompanyId is { } queuedCompanyId && humanCompanyIds.Contains(queuedCompanyId))));
    }

    /// <summary>
    /// Dijkstra search from the headquarters hex over existing edges, weighted by BuildCost.
    /// Targets are other open cities with a two-way passenger flow of at least 2. Returns the cost
    /// of the first target dequeued, or null when there are no targets or none is reachable.
    /// </summary>
    private static decimal? EstimateOpeningRouteCost(Core.GameState state, City headquarters)
    {
        var targets = state.World.Cities
            .Where(city => city.Id != headquarters.Id && IsOpenPlanningCity(state, city))
            .Where(city => PassengerRouteFlow(headquarters, city) >= 2)
            .Select(city => city.Location)
            .ToHashSet();
        if (targets.Count == 0)
            return null;

        // Maps each hex to every edge touching it, built once per call.
        var adjacency = state.World.Edges
            .SelectMany(edge => new[] { (Hex: edge.A, Edge: edge), (Hex: edge.B, Edge: edge) })
            .GroupBy(item => item.Hex)
            .ToDictionary(group => group.Key, group => group.Select(item => item.Edge).ToList());
        var queue = new PriorityQueue<HexCoordinate, decimal>();
        var distances = new Dictionary<HexCoordinate, decimal> { [headquarters.Location] = 0 };
        queue.Enqueue(headquarters.Location, 0);
        while (queue.TryDequeue(out var current, out var currentDistance))
        {
            // PriorityQueue has no decrease-key, so a hex may be queued several times. Only the
            // entry matching its best known distance is expanded.
            if (currentDistance > distances[current])
                continue;
            // Targets are tested when dequeued rather than when queued, so the lowest-priority
            // path to any target is the one returned. Targets are never expanded further.
            if (targets.Contains(current))
                return currentDistance;
            if (!adjacency.TryGetValue(current, out var connectedEdges))
                continue;

            foreach (var edge in connectedEdges)
            {
                if (edge.IsUnavailable)
                    continue;
                var next = edge.A == current ? edge.B : edge.A;
                // Target hexes may always be entered; any other hex must exist in the world map
                // and allow track through it.
                if (!targets.Contains(next) && (!state.World.Hexes.TryGetValue(next, out var nextHex) || !state.World.CanBuildTrackThrough(nextHex)))
                    continue;
                // For example, an edge costing 30 to a hex, then 50 to a target, gives 80.
                var nextDistance = currentDistance + edge.BuildCost;
                if (distances.TryGetValue(next, out var known) && known <= nextDistance)
                    continue;
                distances[next] = nextDistance;
                queue.Enqueue(next, nextDistance);
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the distance to the nearest headquarters of an AI-run company. With none, int.MaxValue
    /// maps to 0; a nearest one at distance 5 gives 90.
    /// </summary>
    private static int HeadquartersCrowdingPenalty(Core.GameState state, City city)
    {
        var nearestAiHqDistance = state.Companies
            .Where(company => company.PresidentId is { } presidentId && state.Players.Any(player => player.Id == presidentId && !player.IsHuman))
            .Select(company => GetHeadquarters(state, company))
            .Where(hq => hq != null)
            .Select(hq => ApproximateDistance(hq!.Location, city.Location))
            .DefaultIfEmpty(int.MaxValue)
            .Min();
        return nearestAiHqDistance switch
        {
            <= 2 => 240,
            <= 4 => 150,
            <= 6 => 90,
            <= 8 => 40,
            _ => 0
        };
    }

    /// <summary>
    /// For example, passenger supply 3 and demand 1 sum to 4, which counts as useful.
    /// </summary>
    private static bool HasUsefulPassengerPotential(City city)
        => city.Supply[ResourceType.Passengers] + city.Demand[ResourceType.Passengers] >= 4;

    private static bool HasUsefulPassengerSupplyPotential(City city)
        => city.Supply[ResourceType.Passengers] > 0 && HasUsefulPassengerPotential(city);

    private static bool IsOpenPlanningCity(Core.GameState state, City city)
        => FactoryInvestmentService.IsCityOpen(state, state.World, city, state.CurrentYear);

    private static int PassengerScore(City city)
        => city.Population * 3 + city.Supply[ResourceType.Passengers] + city.Demand[ResourceType.Passengers];

    /// <summary>
    /// Non-passenger supply counts double and non-passenger demand counts single.
    /// </summary>
    private static int FreightScore(City city)
        => city.Supply.Values.Where(pair => pair.Key != ResourceType.Passengers).Sum(pair => pair.Value) * 2
            + city.Demand.Values.Where(pair => pair.Key != ResourceType.Passengers).Sum(pair => pair.Value);

    /// <summary>
    /// For example, population 10 with passenger supply 2, demand 3 and no freight scores 35 by
    /// default and 45 for ShareMogul.
    /// </summary>
    private static int HeadquartersScore(City city, AiProfile profile)
        => profile.Personality switch
        {
            AiPersonality.ContractAgent => FreightScore(city) + PassengerScore(city),
            AiPersonality.FreightBaron => FreightScore(city) * 2 + city.Population,
            AiPersonality.TrackEngineer => PassengerScore(city) + FreightScore(city) + city.Population,
            AiPersonality.ShareMogul => city.Population * 4 + city.Supply[ResourceType.Passengers] + city.Demand[ResourceType.Passengers],
            _ => PassengerScore(city)
        };

    /// <summary>
    /// Adds nothing unless the victory is cargo delivery with a named resource. Supply of that
    /// resource is weighted by MaxRouteTargetCities and demand by 8.
    /// </summary>
    private static int VictoryHeadquartersScore(Core.GameState state, City city)
    {
        if (state.VictoryCondition.Type != Scenarios.ScenarioVictoryConditionType.DeliverCargoByYear || state.VictoryCondition.Resource is not { } resource)
            return 0;
        return city.Supply[resource] * MaxRouteTargetCities + city.Demand[resource] * 8;
    }

    /// <summary>
    /// Counts matched passengers both ways. If A has supply 3 and demand 1 and B has supply 0 and
    /// demand 5, the flow is min(3,5) + min(0,1) = 3.
    /// </summary>
    private static int PassengerRouteFlow(City first, City second)
        => Math.Min(first.Supply[ResourceType.Passengers], second.Demand[ResourceType.Passengers])
            + Math.Min(second.Supply[ResourceType.Passengers], first.Demand[ResourceType.Passengers]);

    /// <summary>
    /// The seed shifts by 31 per existing company, and existing names are passed along with it.
    /// </summary>
    private static string GetCompanyName(Core.GameState state, Player player, City city)
        => CompanyNamingService.CreateDefaultName(player.Name, city.Name, state.AiDecisionSeed + state.Companies.Count * 31, state.Companies.Select(company => company.Name));

    /// <summary>
    /// Tries each palette colour once, comparing case-insensitively against used colours, and
    /// returns gray when all eight are taken. String hash codes vary per process in .NET, so the
    /// starting colour can differ between runs.
    /// </summary>
    private static string GetCompanyColor(Core.GameState state, Player player)
    {
        var used = state.Companies.Select(company => company.Color).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var offset = Math.Abs(player.Name.GetHashCode());
        for (var i = 0; i < CompanyColors.Length; i++)
        {
            var color = CompanyColors[(offset + i) % CompanyColors.Length];
            if (!used.Contains(color))
                return color;
        }

        return "gray";
    }

    /// <summary>
    /// Null when the company has no headquarters id or no city carries that id.
    /// </summary>
    private static City? GetHeadquarters(Core.GameState state, Company company)
        => company.HeadquartersCityId is { } cityId
            ? state.World.Cities.FirstOrDefault(city => city.Id == cityId)
            : null;

    /// <summary>
    /// Numbers the connected pieces of the company's owned track by breadth-first search. Two hexes
    /// get the same number exactly when owned edges join them; hexes without owned track are
    /// absent.
    /// </summary>
    private static AiOwnedNetwork CreateOwnedNetworkIndex(Core.GameState state, Guid companyId)
    {
        var adjacency = new Dictionary<HexCoordinate, List<HexCoordinate>>();
        foreach (var edge in state.World.Edges.Where(edge => edge.OwnerCompanyId == companyId))
        {
            if (!adjacency.TryGetValue(edge.A, out var aNeighbors))
                adjacency[edge.A] = aNeighbors = [];
            if (!adjacency.TryGetValue(edge.B, out var bNeighbors))
                adjacency[edge.B] = bNeighbors = [];

            aNeighbors.Add(edge.B);
            bNeighbors.Add(edge.A);
        }

        var componentIds = new Dictionary<HexCoordinate, int>();
        var nextComponentId = 0;
        foreach (var start in adjacency.Keys)
        {
            if (componentIds.ContainsKey(start))
                continue;

            nextComponentId++;
            var queue = new Queue<HexCoordinate>();
            componentIds[start] = nextComponentId;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                foreach (var next in adjacency[current])
                {
                    // TryAdd both marks a hex visited and gates the enqueue, so each hex is queued
                    // at most once.
                    if (componentIds.TryAdd(next, nextComponentId))
                        queue.Enqueue(next);
                }
            }
        }

        return new AiOwnedNetwork(componentIds);
    }

    /// <summary>
    /// Takes the larger of the Q and R differences only; for example, (0,0) to (3,-2) gives 3.
    /// </summary>
    private static int ApproximateDistance(HexCoordinate from, HexCoordinate to)
        => Math.Max(Math.Abs(from.Q - to.Q), Math.Abs(from.R - to.R));
}
