/*
 * Declares the funding lifecycle states of a factory and the kinds of notice that a factory
 * investment can produce.
 */
using ValteBex.Map;
using ValteBex.Trains;

namespace ValteBex.Economy;

public enum FactoryFundingStatus
{
    Neutral,
    Scheduled,
    Funding,
    Construction,
    Open,
    Failed,
    Abandoned
}

public enum FactoryInvestmentNoticeKind
{
    Proposal,
    Funded,
    Failed,
    Opened,
    Dividend,
    Upgraded
}
