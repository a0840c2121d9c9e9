/*
 * Picks one track link for the AI company to build so that goods can move between cities, either
 * to serve an open contract or to serve a committed freight project. FindBestContractConnection
 * takes the company's top passenger cities as starting points and gets route previews from
 * CreateContractConnectionCandidates, which are already checked against budget and deadline. It
 * keeps the previews that add unowned track, ranks them, and wraps the winner in an AiTrackPlan.
 * FindCommittedFreightConnection builds one or two stages that reach a project's source and
 * destination, and returns the cheapest stage that is affordable and not excluded. Both methods
 * return null when nothing qualifies.
 */
using System.IO.Compression;
using System.Text.Json;
using ValteBex.World;
namespace ValteBex.Ai;
public static partial class AiDirector
{
    private static AiTrackPlan FindBestContractConnection(AiRoutePlanningSnapshot snapshot)
    {
        // Only passenger-capable cities already on the company network can start a link, and just
        // the three with the highest PassengerScore are used.
        List<AiCitySnapshot> networkCities = snapshot.Cities
            .Where(city => city.SupportsPassenger)
            .Where(city => IsCompanyNetworkHex(snapshot, city.Location))
            .OrderByDescending(PassengerScore)
            .Take(3)
            .ToList();
        // With no qualifying network city there is nowhere to build from, so no plan is made.
        if (networkCities.Count == 0)
            return null;

        // Ranking runs twice. Every candidate already carries its preview, so invalid or useless
        // previews are dropped first; the first pass then ranks by contract priority, revenue and
        // supply and trims the list to RouteCandidateLimit.
        var candidates = snapshot.Contracts
            .Join(
                snapshot.Cities,
                contract => contract.DestinationCityId,
                destinationCity => destinationCity.Id,
                (contract, destination) => new { contract, destination })
            .SelectMany(node => CreateContractConnectionCandidates(snapshot, networkCities, node.contract, node.destination))
            .Where(candidate => candidate.Preview.IsValid)
            .Where(candidate => HasUsefulConnection(snapshot, candidate.Preview))
            .OrderByDescending(candidate => candidate.Contract.IsSecuredPrivate)
            .ThenByDescending(candidate => EstimateContractAnnualRevenue(snapshot, candidate.Contract, candidate.Source, snapshot.Cities.First(city => city.Id == candidate.Contract.DestinationCityId)))
            .ThenByDescending(candidate => candidate.Source.Supply.GetValueOrDefault(candidate.Contract.Resource))
            .Take(snapshot.Profile.RouteCandidateLimit)
            .Select(candidate => new
            {
                candidate.Start,
                candidate.Target,
                candidate.Source,
                candidate.Contract,
                candidate.Preview
            })
            .OrderByDescending(candidate => candidate.Contract.IsSecuredPrivate)
            .ThenByDescending(candidate => EstimateContractAnnualRevenue(snapshot, candidate.Contract, candidate.Source, snapshot.Cities.First(city => city.Id == candidate.Contract.DestinationCityId)))
            .ThenBy(candidate => candidate.Preview.TotalCost)
            .FirstOrDefault();

        // Revenue is estimated again for the winner. The destination name is taken from Target
        // when the link ends at the destination; when the link instead reaches an off-network
        // source, the name is looked up from the contract's destination city.
        return candidates == null
            ? null
            : new AiTrackPlan(
                snapshot.CompanyId,
                snapshot.CompanyName,
                candidates.Start.Location,
                candidates.Target.Location,
                candidates.Start.Name,
                candidates.Target.Name,
                candidates.Preview.TotalCost,
                EstimateContractAnnualRevenue(snapshot, candidates.Contract, candidates.Source, snapshot.Cities.First(city => city.Id == candidates.Contract.DestinationCityId)),
                candidates.Contract.Resource,
                candidates.Source.Id,
                candidates.Contract.DestinationCityId,
                candidates.Source.Name,
                candidates.Target.Id == candidates.Contract.DestinationCityId
                    ? candidates.Target.Name
                    : snapshot.Cities.First(city => city.Id == candidates.Contract.DestinationCityId).Name,
                candidates.Contract.ExpiresYear);
    }

    /// <summary>
    /// Links that would move a contract's cargo, from each network start city (and the source when
    /// it is already on the network) toward the destination and toward a source still off the
    /// network. Only the three sources with the most deliverable cargo are tried, and sources
    /// already joined to the destination by owned track are skipped. Excluded plans, links over
    /// the project's track budget and links that could not be built before the contract expires
    /// are left out.
    /// </summary>
    private static IEnumerable<AiContractConnectionCandidate> CreateContractConnectionCandidates(
        AiRoutePlanningSnapshot snapshot,
        IReadOnlyList<AiCitySnapshot> networkCities,
        AiContractSnapshot contract,
        AiCitySnapshot destination)
    {
        // When the contract names an origin, only that city or cities associated with it count.
        // Worked example: supply 50 against demand 30 scores 30, and supply 100 against demand 30
        // also scores 30, so the tie goes to the city nearer the destination.
        var sources = snapshot.Cities
            .Where(city => city.Id != destination.Id && city.Supply.GetValueOrDefault(contract.Resource) > 0)
            .Where(city => contract.OriginCityId is not { } originCityId
                || city.Id == originCityId
                || city.AssociatedCityId == originCityId)
            .Where(city => !HasOwnedPath(snapshot, city.Location, destination.Location))
            .OrderByDescending(city => Math.Min(
                city.Supply.GetValueOrDefault(contract.Resource),
                destination.Demand.GetValueOrDefault(contract.Resource)))
            .ThenBy(city => ApproximateDistance(city.Location, destination.Location))
            .Take(3)
            .ToList();
        foreach (var source in sources)
        {
            // A source on the network only needs the destination reached, and it may start the
            // link itself. A source off the network gives two targets: the destination, or the
            // source itself so that it joins the network.
            var sourceOnNetwork = IsCompanyNetworkHex(snapshot, source.Location);
            var targets = sourceOnNetwork ? new[] { destination } : new[] { destination, source };
            var starts = sourceOnNetwork ? networkCities.Append(source).Distinct() : networkCities;
            foreach (var target in targets)
            {
                // A start equal to the target is skipped; this happens, for example, when the
                // destination is itself a network city.
                foreach (var start in starts.Where(city => city.Id != target.Id))
                {
                    // Excluded plans are dropped before the route search runs for this pair.
                    if (IsTrackPlanExcluded(snapshot, start.Location, target.Location, contract.Resource, source.Id))
                        continue;

                    var preview = FindTrackRoute(snapshot, start.Location, target.Location);
                    // The budget is keyed by resource and source city. Because this method yields
                    // lazily, these checks run only as the caller's query enumerates it.
                    if (preview.TotalCost <= GetTrackConstructionBudget(snapshot, contract.Resource, source.Id)
                        && CanCompleteContractProject(snapshot, contract, preview))
                    {
                        yield return new AiContractConnectionCandidate(contract, start, target, source, preview);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A preview is useful only when it lays at least one edge the company does not own yet; a path
    /// made wholly of owned track adds nothing.
    /// </summary>
    private static bool HasUsefulConnection(AiRoutePlanningSnapshot snapshot, AiTrackRoutePreview preview)
        => preview.Edges.Any(edge => edge.OwnerCompanyId != snapshot.CompanyId);

    private static AiTrackPlan FindCommittedFreightConnection(
        AiRoutePlanningSnapshot snapshot,
        AiCommittedFreightProject project)
    {
        AiCitySnapshot source = snapshot.Cities.FirstOrDefault(city => city.Id == project.SourceCityId);
        AiCitySnapshot destination = snapshot.Cities.FirstOrDefault(city => city.Id == project.DestinationCityId);
        // The first contract with the project's resource and destination whose origin is unset or
        // equal to the project's source is used; it may be null.
        AiContractSnapshot contract = snapshot.Contracts.FirstOrDefault(item =>
            item.Resource == project.Resource &&
            item.DestinationCityId == project.DestinationCityId &&
            (!item.OriginCityId.HasValue || item.OriginCityId.Value == project.SourceCityId));
        bool hasContract = contract != null;
        // Since && binds tighter than ||, a project passes without a contract only when the source
        // has supply and the destination has demand. A project whose ends are already joined by
        // owned track is also rejected.
        if (source == null || destination == null || !(hasContract ||
            source.Supply.GetValueOrDefault(project.Resource) > 0 && destination.Demand.GetValueOrDefault(project.Resource) > 0) ||
            HasOwnedPath(snapshot, source.Location, destination.Location))
            return null;

        bool sourceOnNetwork = IsCompanyNetworkHex(snapshot, source.Location);
        bool destinationOnNetwork = IsCompanyNetworkHex(snapshot, destination.Location);
        List<AiCitySnapshot> networkCities = snapshot.Cities
            .Where(city => IsCompanyNetworkHex(snapshot, city.Location))
            .ToList();
        // Without any network city there is no track to extend from.
        if (networkCities.Count == 0)
            return null;

        // If one end is on the network, a single stage runs from that end to the other. Otherwise
        // two stages run from the network cities nearest each end, but only the cheapest passing
        // stage is returned, so the cities are linked one side at a time.
        var stages = new List<(AiCitySnapshot Start, AiCitySnapshot Target)>();
        if (sourceOnNetwork)
            stages.Add((source, destination));
        else if (destinationOnNetwork)
            stages.Add((destination, source));
        else
        {
            AiCitySnapshot networkStart = networkCities.MinBy(city => ApproximateDistance(city.Location, source.Location));
            AiCitySnapshot networkEnd = networkCities.MinBy(city => ApproximateDistance(city.Location, destination.Location));
            if (networkStart != null)
                stages.Add((networkStart, source));
            if (networkEnd != null)
                stages.Add((networkEnd, destination));
        }

        // Every stage is previewed before filtering. It must be valid, within the budget for the
        // project's resource and source, and not excluded; ties go to the lowest cost.
        var plan = stages
            .Select(stage => new
            {
                stage.Start,
                stage.Target,
                Preview = FindTrackRoute(snapshot, stage.Start.Location, stage.Target.Location)
            })
            .Where(stage => stage.Preview.IsValid)
            .Where(stage => stage.Preview.TotalCost <= GetTrackConstructionBudget(snapshot, project.Resource, project.SourceCityId))
            .Where(stage => !IsTrackPlanExcluded(
                snapshot,
                stage.Start.Location,
                stage.Target.Location,
                project.Resource,
                project.SourceCityId))
            .OrderBy(stage => stage.Preview.TotalCost)
            .FirstOrDefault();
        if (plan == null)
            return null;

        // Auction haulage contracts use their target quantity; everything else uses the smaller of
        // supply and demand, e.g. supply 40 and demand 25 give 25.
        int quantity = contract?.IsAuctionHaulage == true
            ? contract.TargetQuantity
            : Math.Min(
            source.Supply.GetValueOrDefault(project.Resource),
            destination.Demand.GetValueOrDefault(project.Resource));
        // A negative price gap is floored at zero. For example, bid 12 and ask 9 give a spread of
        // 3, so with quantity 25 the revenue estimate is 25 × 3 × 4 = 300.
        decimal spread = Math.Max(
            0m,
            destination.ConsumerBidPrices.GetValueOrDefault(project.Resource) -
                source.ProducerAskPrices.GetValueOrDefault(project.Resource));
        // Source and destination ids, names and the expiry year come from the project rather than
        // from the stage cities, so the plan names the project's endpoints even when the stage
        // starts elsewhere.
        return new AiTrackPlan(
            snapshot.CompanyId,
            snapshot.CompanyName,
            plan.Start.Location,
            plan.Target.Location,
            plan.Start.Name,
            plan.Target.Name,
            plan.Preview.TotalCost,
            quantity * spread * 4m,
            project.Resource,
            project.SourceCityId,
            project.DestinationCityId,
            project.SourceName,
            project.DestinationName,
            project.OriginalContractExpiresYear);
    }
}
