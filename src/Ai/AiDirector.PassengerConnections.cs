/*
 * Picks the next passenger rail connection for an AI company from a planning snapshot, and holds
 * the route-search and scoring helpers shared with other planning code.
 * FindBestPassengerConnection takes start cities on the company's network and builds a target
 * pool. It scores start–target pairs, drops pairs already joined by owned track (HasOwnedPath),
 * and shortlists the rest. It prices each shortlisted pair with FindTrackRoute, a cheapest-path
 * search whose edge list is rebuilt through GetEdge, and keeps routes within the construction
 * budget. The scoring, revenue and contract helpers are pure calculations over city and contract
 * snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    private static AiTrackPlan? FindBestPassengerConnection(AiRoutePlanningSnapshot snapshot)
    {
        // A company owning any edge must meet MinimumPassengerRouteFlow; a company with no track
        // yet uses MinimumFirstPassengerRouteFlow instead.
        var minimumFlow = snapshot.Edges.Any(edge => edge.OwnerCompanyId == snapshot.CompanyId) ? MinimumPassengerRouteFlow : MinimumFirstPassengerRouteFlow;
        // Start cities are passenger cities on the network (the headquarters hex or a hex touching
        // an owned edge), capped at MaxRouteStartCities by PassengerScore.
        var networkCities = (snapshot.Cities
                .Where(city => city.SupportsPassenger)
                .Where(city => IsCompanyNetworkHex(snapshot, city.Location))
                .OrderByDescending(PassengerScore)
                .Take(MaxRouteStartCities))
            .ToList();

        // Returning here also keeps the nearest-target ordering below from calling Min on an empty
        // sequence, which would throw.
        if (networkCities.Count == 0)
            return null;

        var headquartersCityId = snapshot.HeadquartersCityId;
        var headquarters = snapshot.Cities.FirstOrDefault(city => city.Id == headquartersCityId);
        // Start cities are excluded as targets, and the flow check against headquarters applies
        // only when a headquarters city exists.
        var targetPool = snapshot.Cities
            .Where(city => city.SupportsPassenger)
            .Where(city => networkCities.All(start => start.Id != city.Id))
            .Where(city => headquarters is null || PassengerRouteFlow(headquarters, city) >= minimumFlow)
            .ToList();

        // The pool unites the best-scoring targets with the nearest ones, each up to
        // RouteTargetLimit, so after de-duplication it holds at most twice that many. The jitter's
        // last argument is (6 - difficulty) * 4: 4 at difficulty 5, 20 at difficulty 1.
        var priorityPool = targetPool
            .OrderByDescending(city => RouteTargetScore(city, snapshot.Profile) - PassengerCongestionPenalty(city) + DecisionJitter(
                snapshot.DecisionSeed,
                snapshot.CompanyName,
                "passenger-target",
                snapshot.CurrentYear,
                city.Location,
                (6 - snapshot.Profile.DifficultyValue) * 4))
            .Take(snapshot.Profile.RouteTargetLimit)
            .Concat(targetPool
                .OrderBy(city => networkCities.Min(start => ApproximateDistance(start.Location, city.Location)))
                .Take(snapshot.Profile.RouteTargetLimit))
            .DistinctBy(city => city.Id)
            .ToList();

        // Each target is paired with every start not already connected to it. For example, flow 10
        // contributes 60 before the target score, the congestion penalties (the start's halved)
        // and the distance are applied.
        var candidates = priorityPool
            .SelectMany(target => networkCities
                .Where(start => !HasOwnedPath(snapshot, start.Location, target.Location))
                .Select(start => new
                {
                    Start = start,
                    City = target,
                    Score = PassengerRouteFlow(start, target) * 6
                        + RouteTargetScore(target, snapshot.Profile)
                        - PassengerCongestionPenalty(target)
                        - PassengerCongestionPenalty(start) / 2
                        - ApproximateDistance(start.Location, target.Location)
                }))
            .Where(candidate => PassengerRouteFlow(candidate.Start, candidate.City) >= minimumFlow)
            .ToList();

        // Pairs are shortlisted again by score and by distance before FindTrackRoute runs. The
        // survivors are ordered by target score with a separately salted jitter, with ties going
        // to the cheaper route, and the first becomes the plan, or null if none remains.
        return candidates
            .OrderByDescending(candidate => candidate.Score)
            .Take(snapshot.Profile.RouteCandidateLimit)
            .Concat(candidates
                .OrderBy(candidate => ApproximateDistance(candidate.Start.Location, candidate.City.Location))
                .Take(snapshot.Profile.RouteCandidateLimit))
            .DistinctBy(item => (item.Start.Id, item.City.Id))
            .Select(candidate => new
            {
                candidate.Start,
                candidate.City,
                Preview = FindTrackRoute(snapshot, candidate.Start.Location, candidate.City.Location)
            })
            .Where(candidate => candidate.Preview.IsValid
                && candidate.Preview.TotalCost <= GetTrackConstructionBudget(snapshot)
                && !IsTrackPlanExcluded(snapshot, candidate.Start.Location, candidate.City.Location))
            .OrderByDescending(candidate => RouteTargetScore(candidate.City, snapshot.Profile)
                - PassengerCongestionPenalty(candidate.City)
                + DecisionJitter(
                    snapshot.DecisionSeed,
                    snapshot.CompanyName,
                    "passenger-final",
                    snapshot.CurrentYear,
                    candidate.City.Location,
                    (6 - snapshot.Profile.DifficultyValue) * 4))
            .ThenBy(candidate => candidate.Preview.TotalCost)
            .Select(candidate => new AiTrackPlan(
                snapshot.CompanyId,
                snapshot.CompanyName,
                candidate.Start.Location,
                candidate.City.Location,
                candidate.Start.Name,
                candidate.City.Name,
                candidate.Preview.TotalCost,
                EstimatePassengerAnnualRevenue(candidate.Start, candidate.City)))
            .FirstOrDefault();
    }

    /// <summary>
    /// Runs a cheapest-path search from start to target. Owned edges cost nothing, while other
    /// edges cost their build cost plus rival construction pressure at the next hex times 500.
    /// </summary>
    private static AiTrackRoutePreview FindTrackRoute(
        AiRoutePlanningSnapshot snapshot,
        HexCoordinate start,
        HexCoordinate target)
    {
        var preview = new AiTrackRoutePreview();
        // A start off the company network yields the empty preview.
        if (!IsCompanyNetworkHex(snapshot, start))
            return preview;

        // Entries are never updated in place, so a hex may be queued several times; a later,
        // costlier dequeue just re-expands with no improvement.
        var frontier = new PriorityQueue<HexCoordinate, decimal>();
        var costs = new Dictionary<HexCoordinate, decimal>();
        var previousHexes = new Dictionary<HexCoordinate, HexCoordinate>();

        frontier.Enqueue(start, decimal.Zero);
        costs[start] = decimal.Zero;

        while (frontier.Count > 0)
        {
            var current = frontier.Dequeue();
            // The search stops as soon as the target leaves the queue.
            if (current == target)
                break;

            foreach (var edge in snapshot.EdgesByHex.GetValueOrDefault(current) ?? [])
            {
                var next = edge.A == current ? edge.B : edge.A;
                // Mountain and blocked edges, rival-owned edges, edges under construction, queued
                // edges and moves into non-buildable hexes are all skipped. The buildable check
                // applies to owned edges too.
                if (edge.Type is EdgeType.Mountain or EdgeType.Blocked)
                    continue;

                if (edge.OwnerCompanyId.HasValue && edge.OwnerCompanyId != snapshot.CompanyId)
                    continue;

                if (edge.BuildingCompanyId.HasValue)
                    continue;

                if (!snapshot.BuildableHexes.Contains(next))
                    continue;

                if (edge.QueuedCompanyId.HasValue)
                    continue;

                // Worked example: an unowned edge with build cost 100 into a hex with pressure 2
                // adds 100 + 1000 = 1100.
                var incrementalCost = edge.OwnerCompanyId == snapshot.CompanyId ? decimal.Zero : edge.BuildCost;
                var rivalCongestionCost = edge.OwnerCompanyId == snapshot.CompanyId
                    ? decimal.Zero
                    : snapshot.RivalConstructionPressure.GetValueOrDefault(next) * 500m;
                var nextCost = costs[current] + incrementalCost + rivalCongestionCost;
                if (!costs.TryGetValue(next, out var knownCost) || nextCost < knownCost)
                {
                    costs[next] = nextCost;
                    previousHexes[next] = current;
                    frontier.Enqueue(next, nextCost);
                }
            }
        }

        // An unreached target leaves the preview empty.
        if (!costs.ContainsKey(target))
            return preview;

        // The walk back follows predecessor links until start, which has none. When start equals
        // target the loop never runs and the edge list stays empty.
        var hex = target;
        while (hex != start)
        {
            var previous = previousHexes[hex];
            var edge = GetEdge(snapshot, previous, hex);
            // A missing edge discards the edges gathered so far and returns a fresh empty preview.
            if (edge is null)
                return new AiTrackRoutePreview();

            preview.Edges.Add(edge);
            hex = previous;
        }

        // Edges were collected target-first, so they are reversed into start-to-target order.
        preview.Edges.Reverse();
        return preview;
    }

    /// <summary>
    /// The headquarters hex counts even with no track, so a company without edges can still start
    /// routes there.
    /// </summary>
    private static bool IsCompanyNetworkHex(AiRoutePlanningSnapshot snapshot, HexCoordinate hex)
    {
        if (snapshot.HeadquartersCityId is { } headquartersCityId)
        {
            var headquarters = snapshot.Cities.FirstOrDefault(city => city.Id == headquartersCityId);
            if (headquarters?.Location == hex)
                return true;
        }

        return (snapshot.EdgesByHex.GetValueOrDefault(hex) ?? [])
            .Any(edge => edge.OwnerCompanyId == snapshot.CompanyId && (edge.A == hex || edge.B == hex));
    }

    /// <summary>
    /// Breadth-first search over company-owned edges only. A hex counts as reached when first
    /// discovered, and identical endpoints count as connected.
    /// </summary>
    private static bool HasOwnedPath(
        AiRoutePlanningSnapshot snapshot,
        HexCoordinate from,
        HexCoordinate to)
    {
        if (from == to)
            return true;

        var seen = new HashSet<HexCoordinate> { from };
        var queue = new Queue<HexCoordinate>();
        queue.Enqueue(from);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var edge in snapshot.EdgesByHex.GetValueOrDefault(current) ?? [])
            {
                if (edge.OwnerCompanyId != snapshot.CompanyId)
                    continue;

                var next = edge.A == current ? edge.B : edge.A;
                if (!seen.Add(next))
                    continue;

                if (next == to)
                    return true;

                queue.Enqueue(next);
            }
        }

        return false;
    }

    /// <summary>
    /// Matches the edge in either orientation, searching only the list stored for a.
    /// </summary>
    private static AiEdgeSnapshot? GetEdge(AiRoutePlanningSnapshot snapshot, HexCoordinate a, HexCoordinate b) =>
        (snapshot.EdgesByHex.GetValueOrDefault(a) ?? [])
        .FirstOrDefault(edge => (edge.A == a && edge.B == b) || (edge.A == b && edge.B == a));

    /// <summary>
    /// Worked example: population 10, supply 5, demand 7 gives 30 + 5 + 7 = 42.
    /// </summary>
    private static int PassengerScore(AiCitySnapshot city) =>
        city.Population * 3 + city.PassengerSupply + city.PassengerDemand;

    /// <summary>
    /// Symmetric in its arguments. Example: A supply 8 demand 3, B supply 2 demand 6 gives min(8,6)
    /// + min(2,3) = 8.
    /// </summary>
    private static int PassengerRouteFlow(AiCitySnapshot first, AiCitySnapshot second) =>
        Math.Min(first.PassengerSupply, second.PassengerDemand)
        + Math.Min(second.PassengerSupply, first.PassengerDemand);

    private static decimal EstimatePassengerAnnualRevenue(AiCitySnapshot first, AiCitySnapshot second)
    {
        var flow = PassengerRouteFlow(first, second);
        if (flow <= 0)
            return decimal.Zero;

        // Distance is floored at 1. Example: flow 8, distance 5 and one service at each city give
        // 120 units, divided by competition 2 to yield 240.
        var distance = Math.Max(1, ApproximateDistance(first.Location, second.Location));
        var competition = 1m + (first.PassengerServiceCount + second.PassengerServiceCount) * 0.5m;
        var unitsPerYear = flow * distance * 3;
        var annualRevenue = unitsPerYear * 4m / competition;
        return annualRevenue;
    }

    private static decimal EstimateContractAnnualRevenue(
        AiRoutePlanningSnapshot snapshot,
        AiContractSnapshot contract,
        AiCitySnapshot source,
        AiCitySnapshot destination)
    {
        // Years count inclusively, so current 10 and expiry 12 give 3; an already expired contract
        // still divides by 1.
        var expectedYears = Math.Max(1, contract.ExpiresYear - snapshot.CurrentYear + 1);
        var baseRevenue = contract.CompanyRevenue / expectedYears;
        if (contract.IsAuctionHaulage)
            return baseRevenue;

        // Non-auction contracts add the matchable units times the cargo price for the resource.
        var availableUnits = Math.Min(
            source.Supply.GetValueOrDefault(contract.Resource),
            destination.Demand.GetValueOrDefault(contract.Resource));
        var bonusPerUnit = snapshot.CargoPrices.GetValueOrDefault(contract.Resource);
        return baseRevenue + availableUnits * bonusPerUnit;
    }

    private static bool CanCompleteContractProject(
        AiRoutePlanningSnapshot snapshot,
        AiContractSnapshot contract,
        AiTrackRoutePreview preview)
    {
        var buildSeconds = preview.Edges.Sum(edge => edge.BuildTimeSeconds);
        // Every 60 seconds of build time counts as a year, rounded up with a minimum of 1; 150 s
        // gives 3 years, and the project must finish by the expiry year.
        var buildYears = Math.Max(1, (int)Math.Ceiling(buildSeconds / 60f));
        return snapshot.CurrentYear + buildYears <= contract.ExpiresYear;
    }

    /// <summary>
    /// Passengers are excluded, and supply weighs double demand.
    /// </summary>
    private static int FreightScore(AiCitySnapshot city) =>
        city.Supply.Where(pair => pair.Key != ResourceType.Passengers).Sum(pair => pair.Value) * 2
        + city.Demand.Where(pair => pair.Key != ResourceType.Passengers).Sum(pair => pair.Value);

    /// <summary>
    /// Personalities not listed fall back to PassengerScore.
    /// </summary>
    private static int RouteTargetScore(AiCitySnapshot city, AiProfile profile) => profile.Personality switch
    {
        AiPersonality.ContractAgent => FreightScore(city) + PassengerScore(city),
        AiPersonality.FreightBaron => FreightScore(city) * 2 + city.Population,
        AiPersonality.TrackEngineer => PassengerScore(city) + FreightScore(city) + city.Population,
        AiPersonality.ShareMogul => city.Population * 4 + city.PassengerSupply + city.PassengerDemand,
        _ => PassengerScore(city)
    };

    /// <summary>
    /// Capacity uses integer division. Example: 2 services, capacity 100, 1 rival service and 1
    /// rival company give 12 + 4 + 20 + 45 = 81.
    /// </summary>
    private static int PassengerCongestionPenalty(AiCitySnapshot city) =>
        city.PassengerServiceCount * 6
        + city.PassengerServiceCapacity / 25
        + city.RivalPassengerServiceCount * 20
        + city.RivalCompanyCount * 45;

    /// <summary>
    /// Example: one rival company at each city and no rival services give 1 + 2 × 0.75 = 2.5.
    /// </summary>
    private static decimal MarketCompetitionFactor(AiCitySnapshot source, AiCitySnapshot destination) =>
        1m
        + (source.RivalCompanyCount + destination.RivalCompanyCount) * 0.75m
        + (source.RivalPassengerServiceCount + destination.RivalPassengerServiceCount) * 0.2m;

    private static decimal FactoryPlanningWeight(AiCitySnapshot source, AiCitySnapshot destination) =>
        Math.Max(source.CompanyInvestmentWeight, destination.CompanyInvestmentWeight);
}
