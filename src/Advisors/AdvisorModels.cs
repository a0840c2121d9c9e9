namespace ValteBex.Advisors;

public enum AdvisorTopic
{
    Overview,
    ScenarioObjectives,
    CompanyFinance,
    NewRoutes,
    ServiceOptimisation,
    Contracts,
    Auctions,
    ShareOpportunities
}

/// <summary>
/// Urgent has the lowest value, so ascending numeric order puts Urgent first and Low last.
/// </summary>
public enum AdvisorPriority
{
    Urgent,
    High,
    Medium,
    Opportunity,
    Low
}
