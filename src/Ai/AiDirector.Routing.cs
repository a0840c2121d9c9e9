/*
 * Holds routing helpers for AI track planning. They cover an endpoint-to-edges index, the decision
 * to chase contracts, picking the general connection to build, the funding left after reserves,
 * and keys for excluded plans. FindBestGeneralConnection tries its candidate searches in a fixed
 * priority order and falls back whenever one returns null. Plan keys built by GetTrackPlanKey and
 * IsTrackPlanExcluded use the same four fields, so they compare equal for the same plan.
 */
using ValteBex.Economy;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    private static Dictionary<HexCoordinate, List<AiEdgeSnapshot>> BuildEdgeIndex(
        IEnumerable<AiEdgeSnapshot> edges)
    {
        var result = new Dictionary<HexCoordinate, List<AiEdgeSnapshot>>();
        // Each edge is listed under both of its endpoints, so the edges touching a hex can be
        // found from either end.
        foreach (var edge in edges)
        {
            if (!result.TryGetValue(edge.A, out var first))
                result[edge.A] = first = [];
            first.Add(edge);
            if (!result.TryGetValue(edge.B, out var second))
                result[edge.B] = second = [];
            second.Add(edge);
        }

        return result;
    }

    /// <summary>
    /// Contracts are chased outright for a contract victory, a contract agent or any
    /// secured private contract; otherwise a seeded roll from 0 to 99 against the chase chance
    /// decides.
    /// </summary>
    private static bool ShouldChaseContract(AiRoutePlanningSnapshot snapshot)
    {
        // With no contracts on offer nothing is chased, even under a contract victory or for a
        // contract agent.
        if (snapshot.Contracts.Count == 0)
            return false;
        if (snapshot.ContractVictory
            || snapshot.Profile.Personality == AiPersonality.ContractAgent
            || snapshot.Contracts.Any(contract => contract.IsSecuredPrivate))
        {
            return true;
        }

        // The roll's inputs are the seed, company name, a fixed label, the year and a fixed origin
        // hex, and none of them depend on a location.
        var roll = SeededRoll(
            snapshot.DecisionSeed,
            snapshot.CompanyName,
            "contract-chase",
            snapshot.CurrentYear,
            new HexCoordinate(0, 0),
            100);
        return roll < snapshot.Profile.ContractChaseChance;
    }

    private static AiTrackPlan? FindBestGeneralConnection(AiRoutePlanningSnapshot snapshot)
    {
        // A victory resource skips contracts and profile preference entirely: victory freight
        // first, then market freight, then passengers.
        if (snapshot.VictoryResource is not null)
        {
            return FindBestVictoryFreightConnection(snapshot)
                   ?? FindBestMarketFreightConnection(snapshot)
                   ?? FindBestPassengerConnection(snapshot);
        }

        if (ShouldChaseContract(snapshot))
        {
            // A chased contract that finds no route falls through to the ordinary freight and
            // passenger choice.
            var contractRoute = FindBestContractConnection(snapshot);
            if (contractRoute is not null)
                return contractRoute;
        }

        var freight = FindBestMarketFreightConnection(snapshot);
        var passenger = FindBestPassengerConnection(snapshot);
        // The preferred kind wins when both exist. When one is null, the other is used.
        return snapshot.Profile.PrefersFreight
            ? freight ?? passenger
            : passenger ?? freight;
    }

    private static decimal GetTrackConstructionBudget(
        AiRoutePlanningSnapshot snapshot,
        ResourceType? resource = null,
        Guid? sourceCityId = null)
    {
        // A project reserve is looked up only when both resource and source city are given. A
        // missing entry falls back to the passenger reserve.
        var reserve = resource is { } projectResource && sourceCityId is { } cityId
            ? snapshot.ProjectBuildReserves.GetValueOrDefault(
                new AiProjectReserveKey(projectResource, cityId),
                snapshot.PassengerBuildReserve)
            : snapshot.PassengerBuildReserve;
        // Clamped at zero. Capacity 1000 with reserve 300 leaves 700; with reserve 1200 it leaves
        // 0.
        return Math.Max(0m, snapshot.RouteFundingCapacity - reserve);
    }

    private static bool IsTrackPlanExcluded(
        AiRoutePlanningSnapshot snapshot,
        HexCoordinate start,
        HexCoordinate target,
        ResourceType? resource = null,
        Guid? sourceCityId = null)
    {
        // Null resource and source city are part of the key, so a passenger plan does not match a
        // freight plan with the same endpoints.
        return snapshot.ExcludedPlans.Contains(
            new AiTrackPlanKey(start, target, resource, sourceCityId));
    }

    private static AiTrackPlanKey GetTrackPlanKey(AiTrackPlan plan)
    {
        return new AiTrackPlanKey(
            plan.Start,
            plan.Target,
            plan.Resource,
            plan.SourceCityId);
    }
}
