/*
 * Sealed positional records carry the ids and amounts for buying public units and buybacks,
 * company merger proposals and votes, factory investments and factory share trades, each marked as
 * an ICommand.
 */
using ValteBex.Economy;

namespace ValteBex.Commands;

public sealed record BuyBackPublicUnitsCommand(Guid PresidentId, Guid CompanyId, int Units) : ICommand;

public sealed record BuyPublicUnitsCommand(Guid OwnerId, Guid CompanyId, int Units) : ICommand;

public sealed record ProposeCompanyMergerCommand(Guid PlayerId, Guid AcquiringCompanyId, Guid TargetCompanyId, int OfferPercent) : ICommand;

public sealed record VoteCompanyMergerCommand(Guid PlayerId, Guid ProposalId, MergerVoteChoice Vote) : ICommand;

public sealed record CommitFactoryInvestmentCommand(Guid CompanyId, Guid FactoryId, decimal TargetAmount) : ICommand;

public sealed record CommitPersonalFactoryInvestmentCommand(Guid PlayerId, Guid FactoryId, decimal TargetAmount) : ICommand;

/// <summary>
/// CompanyId is nullable, so a trade can be sent without naming a company.
/// </summary>
public sealed record TradeFactorySharesCommand(Guid PlayerId, Guid FactoryId, Guid? CompanyId, int Units) : ICommand;
