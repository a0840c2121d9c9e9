/*
 * Holds one year's issue limit, the units used and remaining, and whether a scenario overrides it.
 */
namespace ValteBex.Economy;

public sealed record PublicMarketIssueCapacity(
    int Year,
    int AnnualLimit,
    int Used,
    int Remaining,
    int OpeningIssuedUnits,
    bool IsScenarioOverride);
