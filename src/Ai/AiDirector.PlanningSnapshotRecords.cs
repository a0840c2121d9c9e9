/*
 * Declares the private positional records that hold one company's state for AI route planning
 * inside the AiDirector partial class.
 */
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// Gathers one company's data for a planning pass: money figures, excluded plans, cities, edges
    /// with a per-hex edge index, buildable hexes, rival pressure counts, prices, contracts and
    /// victory goals. Its collections are shared references, so copies of a snapshot see the same
    /// contents.
    /// </summary>
    private sealed record AiRoutePlanningSnapshot(
        Guid CompanyId,
        string CompanyName,
        Guid? HeadquartersCityId,
        AiProfile Profile,
        decimal CompanyTreasury,
        decimal TrackConstructionBudget,
        decimal RouteFundingCapacity,
        decimal PassengerBuildReserve,
        Dictionary<AiProjectReserveKey, decimal> ProjectBuildReserves,
        HashSet<AiTrackPlanKey> ExcludedPlans,
        List<AiCitySnapshot> Cities,
        List<AiEdgeSnapshot> Edges,
        Dictionary<HexCoordinate, List<AiEdgeSnapshot>> EdgesByHex,
        HashSet<HexCoordinate> BuildableHexes,
        Dictionary<HexCoordinate, int> RivalConstructionPressure,
        Dictionary<ResourceType, decimal> CargoPrices,
        List<AiContractSnapshot> Contracts,
        ResourceType? VictoryResource,
        int VictoryTarget,
        int VictoryProgress,
        int VictoryTargetYear,
        bool ContractVictory,
        bool PrioritizeServicedCities,
        int DecisionSeed,
        int CurrentYear);

    /// <summary>
    /// Record struct equality compares both the resource and the source city, so each pair gets its
    /// own entry in ProjectBuildReserves.
    /// </summary>
    private readonly record struct AiProjectReserveKey(ResourceType Resource, Guid SourceCityId);
}
