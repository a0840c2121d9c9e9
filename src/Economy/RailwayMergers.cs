/*
 * Declares merger proposal states and vote choices. Pending is value zero, so an unset vote reads
 * as Pending.
 */
namespace ValteBex.Economy;

public enum MergerProposalStatus
{
    Voting,
    Results,
    Approved,
    Rejected
}

public enum MergerVoteChoice
{
    Pending,
    Approve,
    Reject,
    Abstain
}
