/*
 * Holds one player's figures for one year as an immutable record: counts, money amounts,
 * percentages and breakdown dictionaries, all set once through init accessors. Nothing is computed
 * at construction. The only derived members are the eligibility check and the summary properties,
 * which rebuild their strings from the dictionaries on every read. Each dictionary starts empty,
 * so a snapshot built without them reports "none" in every summary.
 */
namespace ValteBex.Ai;

/// <summary>
/// As a record it gets value equality, but the dictionary and list members compare by reference, so
/// two snapshots whose dictionaries hold equal contents in separate instances are not equal.
/// </summary>
public sealed record AiStrategicEngagementSnapshot
{
    /// <summary>
    /// PlayerId, PlayerName and Year are required, so an object initializer that omits any of them
    /// fails to compile; every other member falls back to its default.
    /// </summary>
    public required Guid PlayerId { get; init; }

    public required string PlayerName { get; init; }

    public required int Year { get; init; }

    public int Score { get; init; }

    public int AgencyScore { get; init; }

    public int OperationsScore { get; init; }

    public int DevelopmentScore { get; init; }

    public int CompetitionScore { get; init; }

    public int ResilienceScore { get; init; }

    public int DecisionTurns { get; init; }

    public int SuccessfulActions { get; init; }

    public int FailedActions { get; init; }

    public int MeaningfulDecisions { get; init; }

    public int StrategicOpportunities { get; init; }

    public int RecoveryAttempts { get; init; }

    public int SuccessfulRecoveries { get; init; }

    public int YearsSinceMeaningfulDecision { get; init; }

    public int ConsecutiveYearsWithoutMeaningfulDecision { get; init; }

    public decimal OpportunityResolutionPercent { get; init; }

    public IReadOnlyDictionary<string, int> MeaningfulDecisionsByType { get; init; }
        = new Dictionary<string, int>();

    public IReadOnlyDictionary<string, int> RecoveryFailuresByReason { get; init; }
        = new Dictionary<string, int>();

    public IReadOnlyDictionary<AiStrategicActionCategory, int> ActionsByCategory { get; init; }
        = new Dictionary<AiStrategicActionCategory, int>();

    public int Presidencies { get; init; }

    public decimal PlayerCash { get; init; }

    public decimal PlayerDebt { get; init; }

    public decimal NetWorth { get; init; }

    public decimal NetWorthDelta { get; init; }

    public decimal Treasury { get; init; }

    public decimal AnnualNetRevenue { get; init; }

    public decimal LifetimeServiceRevenueDelta { get; init; }

    public int TrackEdges { get; init; }

    public int TrackEdgesDelta { get; init; }

    public int Routes { get; init; }

    public int RoutesDelta { get; init; }

    public int Trains { get; init; }

    public int TrainsDelta { get; init; }

    public int ActiveServices { get; init; }

    public int ActiveServicesDelta { get; init; }

    public int ProblemTrains { get; init; }

    public int IdleTrains { get; init; }

    public int LoadedUnits { get; init; }

    public int TotalCapacity { get; init; }

    public decimal LoadFactorPercent { get; init; }

    public int ActiveLoadedUnits { get; init; }

    public int ActiveCapacity { get; init; }

    public decimal ActiveLoadFactorPercent { get; init; }

    public int PassengerLoadedUnits { get; init; }

    public int PassengerCapacity { get; init; }

    public decimal PassengerLoadFactorPercent { get; init; }

    public int FreightLoadedUnits { get; init; }

    public int FreightCapacity { get; init; }

    public decimal FreightLoadFactorPercent { get; init; }

    public int Deliveries { get; init; }

    public int DeliveriesDelta { get; init; }

    public int ContractsCompleted { get; init; }

    public int ContractsCompletedDelta { get; init; }

    public int ContractProgressDelta { get; init; }

    public int ExternalSharesHeldDelta { get; init; }

    public int ConsecutiveInactiveYears { get; init; }

    public decimal TreasuryToAnnualRevenueRatio { get; init; }

    public int YearsSinceNetworkExpansion { get; init; }

    public int YearsSinceServiceExpansion { get; init; }

    public int MaximumProblemTrainYears { get; init; }

    public int IdleCapacity { get; init; }

    public int RevenueGeneratingServices { get; init; }

    public int ProductiveNonRevenueServices { get; init; }

    public int ZeroRevenueServices { get; init; }

    public decimal ServiceRevenuePerActiveService { get; init; }

    public int ContractOffersConsidered { get; init; }

    public int ActionableContractOpportunities { get; init; }

    public int ContractOpportunitiesPursued { get; init; }

    public int ContractRejections { get; init; }

    public int DistressedCompanies { get; init; }

    public int TakeoverThreatsDetected { get; init; }

    public int DefensiveSharePurchases { get; init; }

    public int PresidencyRecoveryTargets { get; init; }

    public int PresidencyRecoveryAttempts { get; init; }

    public int PresidencyRecoveries { get; init; }

    /// <summary>
    /// Defaults to "active" so a snapshot that never sets a status counts as eligible.
    /// </summary>
    public string CompetitiveStatus { get; init; } = "active";

    /// <summary>
    /// Uses ordinal, case-sensitive string equality, so "Active" or "active " with a trailing space
    /// makes the snapshot ineligible, as does any status other than exactly "active".
    /// </summary>
    public bool EngagementEligible { get => CompetitiveStatus == "active"; }

    public IReadOnlyDictionary<string, int> OwnershipFailuresByReason { get; init; }
        = new Dictionary<string, int>();

    public IReadOnlyDictionary<string, int> ContractRejectionsByReason { get; init; }
        = new Dictionary<string, int>();

    /// <summary>
    /// Defaults to an empty array rather than null, so readers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> Flags { get; init; } = Array.Empty<string>();

    public string ActionSummary
    {
        get
        {
            // The "none" test looks at the raw count, and the zero filter runs after it, so a
            // dictionary holding only zero counts yields an empty string rather than "none". Pairs
            // are sorted by the enum's underlying value, not its name. Example: {B: 2, A: 0, C: 1}
            // with A<B<C gives "B 2, C 1".
            return ActionsByCategory.Count == 0
                ? "none"
                : string.Join(
                    ", ",
                    ActionsByCategory
                        .Where(pair => pair.Value > 0)
                        .OrderBy(pair => pair.Key)
                        .Select(pair => $"{pair.Key} {pair.Value}"));
        }
    }

    public string ContractRejectionSummary
    {
        get
        {
            // Sorts by count from highest down and breaks ties by key using the default string
            // comparer, which is culture-sensitive. Zero counts are kept. Example: {"cost": 2,
            // "range": 5, "age": 2} gives "range:5|age:2|cost:2".
            return ContractRejectionsByReason.Count == 0
                ? "none"
                : string.Join(
                    "|",
                    ContractRejectionsByReason
                        .OrderByDescending(pair => pair.Value)
                        .ThenBy(pair => pair.Key)
                        .Select(pair => $"{pair.Key}:{pair.Value}"));
        }
    }

    public string MeaningfulDecisionSummary
    {
        get
        {
            // Uses the same ordering and "key:count" pairs joined by "|" as the rejection summary,
            // so output from these members can be parsed the same way.
            return MeaningfulDecisionsByType.Count == 0
                ? "none"
                : string.Join(
                    "|",
                    MeaningfulDecisionsByType
                        .OrderByDescending(pair => pair.Value)
                        .ThenBy(pair => pair.Key)
                        .Select(pair => $"{pair.Key}:{pair.Value}"));
        }
    }

    public string RecoveryFailureSummary
    {
        get
        {
            // Uses the same count-then-key ordering. An empty dictionary gives "none", so this
            // summary is never an empty string.
            return RecoveryFailuresByReason.Count == 0
                ? "none"
                : string.Join(
                    "|",
                    RecoveryFailuresByReason
                        .OrderByDescending(pair => pair.Value)
                        .ThenBy(pair => pair.Key)
                        .Select(pair => $"{pair.Key}:{pair.Value}"));
        }
    }

    public string OwnershipFailureSummary
    {
        get
        {
            // Follows the same pattern as the other reason summaries. Each read enumerates and
            // sorts the dictionary again, so repeated reads of a large dictionary repeat that
            // work.
            return OwnershipFailuresByReason.Count == 0
                ? "none"
                : string.Join(
                    "|",
                    OwnershipFailuresByReason
                        .OrderByDescending(pair => pair.Value)
                        .ThenBy(pair => pair.Key)
                        .Select(pair => $"{pair.Key}:{pair.Value}"));
        }
    }
}
