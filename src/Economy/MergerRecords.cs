
/*
 * Immutable records holding a merger proposal and each voter's units and choice.
 */
namespace ValteBex.Economy;

public sealed record MergerProposalRecord(
    string AcquirerCorp,
    string TargetCorp,
    int DividendAdjustment = 0);

public sealed record MergerVoteRecord(string Voter, int Units, MergerVoteChoice Vote);
