/*
 * Data holders for company mergers. A proposal tracks one offer, its countdown, per-player votes
 * and tallied unit counts, while the merger state holds at most one active proposal alongside
 * history, completed mergers and attempts.
 */
namespace ValteBex.Economy;

public sealed class CompanyMergerProposal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid AcquiringCompanyId { get; set; }
    public Guid TargetCompanyId { get; set; }
    public Guid ProposerPlayerId { get; set; }
    public decimal OfferPerShare { get; set; }
    /// <summary>
    /// By default a new proposal offers 115 percent and has a 45-second voting window.
    /// </summary>
    public int OfferPercent { get; set; } = 115;
    public double SecondsRemaining { get; set; } = 45d;
    public MergerProposalStatus Status { get; set; } = MergerProposalStatus.Voting;
    public Dictionary<Guid, MergerVoteChoice> HumanVotes { get; set; } = [];
    public Dictionary<Guid, bool> HumanResultAcknowledgements { get; set; } = [];
    public List<MergerVoteRecord> VoteRecords { get; set; } = [];
    public int VotingUnits { get; set; }
    public int CastUnits { get; set; }
    public int ApproveUnits { get; set; }
    public bool ResultApproved { get; set; }
}

public sealed class CompanyMergerState
{
    public CompanyMergerProposal? ActiveProposal { get; set; }
    public List<string> History { get; set; } = [];
    public List<CompletedCompanyMerger> Completed { get; set; } = [];
    public List<CompanyMergerAttempt> Attempts { get; set; } = [];
}
