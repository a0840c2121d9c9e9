/*
 * Immutable command records that carry a player's identifiers, plus a bid amount or reward index,
 * for opening-company purchases and railway request actions; being records, two commands with
 * equal fields compare equal.
 */
namespace ValteBex.Commands;

public sealed record BuyOpeningCompanyCommand(Guid PlayerId, Guid CandidateId) : ICommand;

/// <summary>
/// Amount is not range-checked here.
/// </summary>
public sealed record SubmitOpeningFinalBidCommand(Guid PlayerId, Guid CandidateId, decimal Amount) : ICommand;

public sealed record AcceptRailwayRequestCommand(Guid PlayerId, Guid CompanyId, Guid RequestId) : ICommand;

public sealed record DeclineRailwayRequestCommand(Guid PlayerId, Guid CompanyId, Guid RequestId) : ICommand;

public sealed record AbandonRailwayRequestCommand(Guid PlayerId, Guid CompanyId, Guid RequestId) : ICommand;

public sealed record DismissRailwayRequestCommand(Guid PlayerId, Guid CompanyId, Guid RequestId) : ICommand;

/// <summary>
/// RewardIndex is unchecked here.
/// </summary>
public sealed record ClaimRailwayRequestRewardCommand(Guid PlayerId, Guid CompanyId, Guid RequestId, int RewardIndex) : ICommand;
