/*
 * Chooses one freight track connection for the AI company to build, using either a market search
 * over every freight resource or a victory search over the snapshot's victory resource. Both
 * searches pair cities that supply a resource with cities that demand it and skip pairs already
 * joined by owned track. Each pair is oriented so the route starts from the company network where
 * possible, and a track route is previewed for it. A preview counts only if it is valid, adds a
 * useful connection and fits the track budget. The winner becomes an AiTrackPlan with route ends,
 * trade ends, cost and a revenue estimate; either search returns null when nothing qualifies.
 */
using System.Text.Json;
using ValteBex.Economy;
using ValteBex.World;
using ResourceType = ValteBex.World.ResourceType;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// Scores every profitable, unconnected trade pair by flow times unit price gap, then previews
    /// routes only for a shortlist to limit route searches.
    /// </summary>
    private static AiTrackPlan? FindBestMarketFreightConnection(AiRoutePlanningSnapshot snapshot)
    {
        // Hubs are large cities (population 6 or more) or the company's own termini, the places
        // already on its network; they are only used as a starting point when neither end of a
        // trade lies on the company network.
        var commodityHubs = snapshot.Cities
            .Where(city => city.Population >= 6 || IsCompanyNetworkHex(snapshot, city.Location))
            .ToList();
        // A city on the company network would itself be a hub, so an empty list means no city lies
        // on the network and no pair would have a place to start.
        if (commodityHubs.Count == 0)
            return null;

        var candidates = new List<(
            AiCitySnapshot Start,
            AiCitySnapshot Target,
            AiCitySnapshot Source,
            AiCitySnapshot Destination,
            ResourceType Resource,
            int Flow,
            decimal UnitGap)>();

        foreach (var resource in Enum.GetValues<ResourceType>().Where(IsFreightResource))
        {
            // Sources need an ask price and positive supply; the destination loop below needs a
            // bid price and positive demand.
            foreach (var source in snapshot.Cities.Where(city => city.ProducerAskPrices.ContainsKey(resource) && city.Supply.GetValueOrDefault(resource) > 0))
            {
                foreach (var destination in snapshot.Cities.Where(city => city.ConsumerBidPrices.ContainsKey(resource) && city.Demand.GetValueOrDefault(resource) > 0))
                {
                    if (HasOwnedPath(snapshot, source.Location, destination.Location))
                        continue;

                    var unitGap = destination.ConsumerBidPrices.GetValueOrDefault(resource) - source.ProducerAskPrices.GetValueOrDefault(resource);
                    // Example: a bid of 12 against an ask of 9 gives a gap of 3; a gap of zero or
                    // less earns nothing, so the pair is dropped.
                    if (unitGap <= 0)
                        continue;
                    var knownToCompany = IsCompanyNetworkHex(snapshot, source.Location);
                    var otherKnownToCompany = IsCompanyNetworkHex(snapshot, destination.Location);
                    AiCitySnapshot? start;
                    AiCitySnapshot? target;
                    // A source on the network wins over a destination on the network, so when both
                    // ends are on it the route starts at the source.
                    if (knownToCompany)
                    {
                        start = source;
                        target = destination;
                    }
                    else if (otherKnownToCompany)
                    {
                        start = destination;
                        target = source;
                    }
                    else
                    {
                        // Example: if the hub is 3 from the source and 5 from the destination, the
                        // target is the source; a tie also goes to the source.
                        var nearestHub = commodityHubs.MinBy(hub => ApproximateDistance(hub.Location, source.Location));
                        if (nearestHub is null)
                            continue;
                        start = nearestHub;
                        target = ApproximateDistance(nearestHub.Location, source.Location) <= ApproximateDistance(nearestHub.Location, destination.Location)
                            ? source
                            : destination;
                    }

                    // Flow is the smaller of supply and demand, for example supply 5 and demand 3
                    // give 3.
                    candidates.Add((
                        start,
                        target,
                        source,
                        destination,
                        resource,
                        Math.Min(source.Supply.GetValueOrDefault(resource), destination.Demand.GetValueOrDefault(resource)),
                        unitGap));
                }
            }
        }

        // Example: a limit of 12 keeps 3 per resource; a limit of 6 or less still keeps 2.
        var perResourceLimit = Math.Max(2, snapshot.Profile.RouteCandidateLimit / 4);
        // The shortlist joins the best-flow candidates of each resource with the shortest routes
        // overall; Distinct drops tuples picked by both, since value tuples compare by their
        // fields.
        var limited = candidates
            .GroupBy(candidate => candidate.Resource)
            .SelectMany(group => group.OrderByDescending(candidate => candidate.Flow).ThenByDescending(candidate => candidate.UnitGap).Take(perResourceLimit))
            .Concat(candidates.OrderBy(candidate => ApproximateDistance(candidate.Start.Location, candidate.Target.Location)).Take(snapshot.Profile.RouteCandidateLimit))
            .Distinct()
            .ToList();

        // This query is lazy, so FindTrackRoute runs only as the filter below enumerates it.
        var previews = limited
            .Select(candidate => new { Candidate = candidate, Preview = FindTrackRoute(snapshot, candidate.Start.Location, candidate.Target.Location) });
        // A candidate must be reachable, add at least one new edge, and cost no more than the
        // track budget for its resource and source; among those, the largest flow times margin
        // wins, regardless of track cost.
        var connectionBest = previews
            .Where(item => item.Preview.IsValid && HasUsefulConnection(snapshot, item.Preview)
                && item.Preview.TotalCost <= GetTrackConstructionBudget(snapshot, item.Candidate.Resource, item.Candidate.Source.Id))
            .OrderByDescending(item => (decimal)item.Candidate.Flow * item.Candidate.UnitGap)
            .FirstOrDefault();
        if (connectionBest is null)
            return null;

        // Example: flow 3 and gap 3 give 3 × 3 × 4 = 36 before division by the competition factor.
        return new AiTrackPlan(
            snapshot.CompanyId,
            snapshot.CompanyName,
            connectionBest.Candidate.Start.Location,
            connectionBest.Candidate.Target.Location,
            connectionBest.Candidate.Start.Name,
            connectionBest.Candidate.Target.Name,
            connectionBest.Preview.TotalCost,
            connectionBest.Candidate.Flow * connectionBest.Candidate.UnitGap * 4m / MarketCompetitionFactor(connectionBest.Candidate.Source, connectionBest.Candidate.Destination),
            connectionBest.Candidate.Resource,
            connectionBest.Candidate.Source.Id,
            connectionBest.Candidate.Destination.Id,
            connectionBest.Candidate.Source.Name,
            connectionBest.Candidate.Destination.Name);
    }

    /// <summary>
    /// Unlike the market search, pairs here need no ask or bid price, and they are ranked by flow
    /// per unit of track cost rather than by margin.
    /// </summary>
    private static AiTrackPlan? FindBestVictoryFreightConnection(AiRoutePlanningSnapshot snapshot)
    {
        if (snapshot.VictoryResource is not { } resource)
            return null;

        var candidates = new List<AiVictoryConnectionCandidate>();
        foreach (var source in snapshot.Cities.Where(city => city.Supply.GetValueOrDefault(resource) > 0))
        {
            foreach (var destination in snapshot.Cities.Where(city => city.Demand.GetValueOrDefault(resource) > 0))
            {
                if (HasOwnedPath(snapshot, source.Location, destination.Location))
                    continue;

                var sourceKnown = IsCompanyNetworkHex(snapshot, source.Location);
                var destinationKnown = IsCompanyNetworkHex(snapshot, destination.Location);
                // Only pairs with exactly one end on the network qualify, so the route always
                // starts from the company network; pairs with both ends or neither on it are
                // skipped.
                if (sourceKnown == destinationKnown)
                    continue;

                var start = sourceKnown ? source : destination;
                var target = sourceKnown ? destination : source;
                candidates.Add(new AiVictoryConnectionCandidate(
                    start,
                    target,
                    source,
                    destination,
                    Math.Min(source.Supply.GetValueOrDefault(resource), destination.Demand.GetValueOrDefault(resource))));
            }
        }

        // The limit cuts the list after sorting by flow and then by endpoint distance, so only
        // those candidates cost a route preview. Math.Max keeps a zero-cost preview from dividing
        // by zero; example: flow 4 over cost 200 scores 0.02.
        var bestFromCompanyNetwork = candidates
            .OrderByDescending(candidate => candidate.Flow)
            .ThenBy(candidate => candidate.EndpointRankingDistance)
            .Take(snapshot.Profile.RouteCandidateLimit)
            .Select(candidate => new { Candidate = candidate, Preview = FindTrackRoute(snapshot, candidate.Start.Location, candidate.Target.Location) })
            .Where(item => item.Preview.IsValid && HasUsefulConnection(snapshot, item.Preview)
                && item.Preview.TotalCost <= GetTrackConstructionBudget(snapshot, resource, item.Candidate.Source.Id))
            .OrderByDescending(item => (decimal)item.Candidate.Flow / Math.Max(1m, item.Preview.TotalCost))
            .FirstOrDefault();

        if (bestFromCompanyNetwork is null)
            return null;

        // The gap is clamped at zero, so a bid of 5 against an ask of 7 yields a price of 0 and
        // the plan still goes ahead with no revenue.
        var resourcePrice = Math.Max(
            0m,
            bestFromCompanyNetwork.Candidate.Destination.ConsumerBidPrices.GetValueOrDefault(resource)
            - bestFromCompanyNetwork.Candidate.Source.ProducerAskPrices.GetValueOrDefault(resource));
        // Unlike the market plan, this estimate is not divided by a competition factor.
        var annualRevenuePotential = bestFromCompanyNetwork.Candidate.Flow * resourcePrice * 4;
        // Only the victory plan passes the snapshot's victory target year.
        return new AiTrackPlan(
            snapshot.CompanyId,
            snapshot.CompanyName,
            bestFromCompanyNetwork.Candidate.Start.Location,
            bestFromCompanyNetwork.Candidate.Target.Location,
            bestFromCompanyNetwork.Candidate.Start.Name,
            bestFromCompanyNetwork.Candidate.Target.Name,
            bestFromCompanyNetwork.Preview.TotalCost,
            annualRevenuePotential,
            resource,
            bestFromCompanyNetwork.Candidate.Source.Id,
            bestFromCompanyNetwork.Candidate.Destination.Id,
            bestFromCompanyNetwork.Candidate.Source.Name,
            bestFromCompanyNetwork.Candidate.Destination.Name,
            snapshot.VictoryTargetYear);
    }
}
