/*
 * Declares the private nested data types AiDirector works with: edge snapshots, track plans,
 * committed freight projects and route previews.
 */
using System.Text.Json;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.World;
using DomainCity = ValteBex.World.City;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// Holds one edge between hexes A and B with its cost and build time, plus owner, building and
    /// queued company ids, each of which may be null.
    /// </summary>
    private sealed record AiEdgeSnapshot(
        HexCoordinate A,
        HexCoordinate B,
        EdgeType Type,
        decimal BuildCost,
        float BuildTimeSeconds,
        Guid? OwnerCompanyId,
        Guid? BuildingCompanyId,
        Guid? QueuedCompanyId);

    /// <summary>
    /// The trailing parameters default to null or empty strings, so a plan built without them has
    /// no resource, freight cities or contract year.
    /// </summary>
    private sealed record AiTrackPlan(
        Guid CompanyId,
        string CompanyName,
        HexCoordinate Start,
        HexCoordinate Target,
        string StartCityName,
        string TargetCityName,
        decimal TotalCost,
        decimal ExpectedAnnualRevenue,
        ResourceType? Resource = null,
        Guid? SourceCityId = null,
        Guid? DestinationCityId = null,
        string SourceCityName = "",
        string DestinationCityName = "",
        int? ContractExpiresYear = null);

    /// <summary>
    /// OriginalContractExpiresYear may be null, but CommittedYear is always set.
    /// </summary>
    private sealed record AiCommittedFreightProject(
        Guid CompanyId,
        Guid SourceCityId,
        Guid DestinationCityId,
        string SourceName,
        string DestinationName,
        ResourceType Resource,
        int? OriginalContractExpiresYear,
        int CommittedYear);

    private sealed class AiTrackRoutePreview
    {
        /// <summary>
        /// Computed again on each read by summing edge costs, so an empty preview gives 0.
        /// </summary>
        public decimal TotalCost => Edges.Sum(edge => edge.BuildCost);
        /// <summary>
        /// A preview counts as valid only once it holds at least one edge.
        /// </summary>
        public bool IsValid => Edges.Count > 0;
        public List<AiEdgeSnapshot> Edges { get; } = [];
    }
}
