using ValteBex.Economy;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// Pairs a contract with the cities a new connection would join and the track preview between
    /// them; Source is kept apart from Start and Target, so the link built need not touch the
    /// contract's own city.
    /// </summary>
    private sealed record AiContractConnectionCandidate(
        AiContractSnapshot Contract,
        AiCitySnapshot Start,
        AiCitySnapshot Target,
        AiCitySnapshot Source,
        AiTrackRoutePreview Preview);

    private sealed record AiVictoryConnectionCandidate(
        AiCitySnapshot Start,
        AiCitySnapshot Target,
        AiCitySnapshot Source,
        AiCitySnapshot Destination,
        int Flow)
    {
        /// <summary>
        /// Distance between the two ends of the link to build, so among equal flows the shorter
        /// connection ranks first.
        /// </summary>
        public int EndpointRankingDistance => ApproximateDistance(Start.Location, Target.Location);
    }

    private sealed record ContractOpportunity(
        PublicContract Contract,
        AiFreightEndpoint Source,
        AiFreightEndpoint Destination);

    /// <summary>
    /// IsThreatened is stored beside the unit counts rather than derived from them, so callers must
    /// read the flag, not compare PresidentUnits with StrongestRivalUnits.
    /// </summary>
    private sealed record AiControlRisk(
        bool IsThreatened,
        int PresidentUnits,
        int StrongestRivalUnits,
        int PublicUnits,
        int PersonalUnitsToSafety,
        int CompanyUnitsToSafety);

    private sealed record PresidencyRecoveryCandidate(
        Company Company,
        int RequiredUnits,
        int AvailableUnits);
}
