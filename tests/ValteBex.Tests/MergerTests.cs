/*
 * Tests company mergers: proposal, ballot, review and settlement. TwoPresidencies gives a game
 * where me leads both the acquirer and the target and alice holds 4 units of the target. A
 * successful merger is driven as: propose, approve, advance UpdateCompanyMerger into Results,
 * approve again as acknowledgement, then advance again to settle. Settlement pays the other
 * holders, moves the treasury, stations and contracts over, and removes the target.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.World;
using Xunit;
using static ValteBex.Tests.CommandTestGame;

namespace ValteBex.Tests;

public class MergerTests
{
    [Fact]
    public void Merger_ProposedVotedAndAcknowledged_PaysOtherHoldersAndAbsorbsTheTarget()
    {
        var (sim, me, alice, acquirer, target) = TwoPresidencies();
        // Without these 60 seconds the same proposal is refused, as the second test shows.
        sim.Update(60);
        // Balances are captured before settlement so the payouts can be checked exactly.
        var (cash, acquirerTreasury, targetTreasury) = (alice.Cash, acquirer.Treasury, target.Treasury);

        // The last argument is the offer. The asserts read proposal.OfferPerShare instead of
        // assuming 115.
        sim.Apply(new ProposeCompanyMergerCommand(me.Id, acquirer.Id, target.Id, 115));
        var proposal = sim.State.CompanyMerger.ActiveProposal!;
        sim.Apply(new VoteCompanyMergerCommand(me.Id, proposal.Id, MergerVoteChoice.Approve));
        // Once the proposer has approved, one second of merger time reaches Results with an
        // approved outcome.
        sim.UpdateCompanyMerger(1);
        Assert.Equal(MergerProposalStatus.Results, proposal.Status);
        Assert.True(proposal.ResultApproved);

        // A second approving vote during Results acts as acknowledgement, and an update of zero
        // seconds then settles the merger.
        sim.Apply(new VoteCompanyMergerCommand(me.Id, proposal.Id, MergerVoteChoice.Approve));
        sim.UpdateCompanyMerger(0);

        Assert.Equal(MergerProposalStatus.Approved, proposal.Status);
        Assert.Null(sim.State.CompanyMerger.ActiveProposal);
        Assert.DoesNotContain(target, sim.State.Companies);
        // Alice's 4 units are bought at OfferPerShare each, and the acquirer pays that amount
        // while taking in the target's treasury. At 115 per share, alice gains 460 and the
        // acquirer's treasury changes by targetTreasury - 460.
        Assert.Equal(cash + 4 * proposal.OfferPerShare, alice.Cash);
        Assert.Equal(acquirerTreasury - 4 * proposal.OfferPerShare + targetTreasury, acquirer.Treasury);
        Assert.DoesNotContain(sim.State.EquityPositions, position => position.CompanyId == target.Id);
        // The target's Madison station now belongs to the acquirer.
        Assert.Equal(acquirer.Id, sim.State.GetStationAt(City(sim, "Madison").Location)!.OwnerCompanyId);
    }

    [Fact]
    public void Merger_IsRefusedBeforeAYearsPresidencyWithoutAMajorityOrByAnotherPlayer()
    {
        var (sim, me, alice, acquirer, target) = TwoPresidencies();

        AssertRefused(sim, new ProposeCompanyMergerCommand(me.Id, acquirer.Id, target.Id, 115));
        sim.Update(60);
        // After the 60 seconds, a proposal is still refused when the target is the acquirer itself
        // or when alice proposes.
        AssertRefused(sim, new ProposeCompanyMergerCommand(me.Id, acquirer.Id, acquirer.Id, 115));
        AssertRefused(sim, new ProposeCompanyMergerCommand(alice.Id, acquirer.Id, target.Id, 115));

        // After me sells one target unit, the otherwise valid proposal is refused again.
        sim.Apply(new SellUnitsCommand(me.Id, target.Id, 1));
        AssertRefused(sim, new ProposeCompanyMergerCommand(me.Id, acquirer.Id, target.Id, 115));
    }

    [Fact]
    public void MergerBallot_RefusesProposerRejectionAndOutsiders_AndALowOfferIsVotedDown()
    {
        var (sim, me, alice, acquirer, target) = TwoPresidencies();
        sim.Update(60);
        sim.Apply(new ProposeCompanyMergerCommand(me.Id, acquirer.Id, target.Id, 100));
        var proposal = sim.State.CompanyMerger.ActiveProposal!;

        // The proposer may not vote to reject, alice may not vote at all, an unknown proposal id
        // is refused, and a second proposal is refused while one is active.
        AssertRefused(sim, new VoteCompanyMergerCommand(me.Id, proposal.Id, MergerVoteChoice.Reject));
        AssertRefused(sim, new VoteCompanyMergerCommand(alice.Id, proposal.Id, MergerVoteChoice.Approve));
        AssertRefused(sim, new VoteCompanyMergerCommand(me.Id, Guid.NewGuid(), MergerVoteChoice.Approve));
        AssertRefused(sim, new ProposeCompanyMergerCommand(me.Id, acquirer.Id, target.Id, 115));

        // No approving vote was cast, so running the full voting and review periods ends in
        // Rejected. The target survives and alice keeps her 4 units.
        sim.UpdateCompanyMerger(CompanyMergerService.VotingSeconds);
        sim.UpdateCompanyMerger(CompanyMergerService.ResultReviewSeconds);

        Assert.Equal(MergerProposalStatus.Rejected, proposal.Status);
        Assert.Contains(target, sim.State.Companies);
        Assert.Equal(4, sim.State.GetPlayerHeldUnits(alice.Id, target.Id));
    }

    [Fact]
    public void Merger_AbandonedTargetContracts_AreNotRecordedAsSecuredByTheAcquirer()
    {
        var (sim, me, _, acquirer, target) = TwoPresidencies();
        sim.Update(60);
        // Thirty private contracts, each secured by the target, become part of the merger.
        var contracts = Enumerable.Range(0, 30).Select(index => new PublicContract
        {
            Name = $"Private {index}", Resource = ResourceType.Coal, DestinationCityId = City(sim, "Rockford").Id,
            TargetQuantity = 10, CreatedYear = sim.State.CurrentYear, ExpiresYear = sim.State.CurrentYear + 5,
            IsPrivate = true, SecuredCompanyId = target.Id, SecuredYear = sim.State.CurrentYear,
        }).ToList();
        sim.State.PublicContracts.AddRange(contracts);

        sim.Apply(new ProposeCompanyMergerCommand(me.Id, acquirer.Id, target.Id, 115));
        var proposal = sim.State.CompanyMerger.ActiveProposal!;
        sim.Apply(new VoteCompanyMergerCommand(me.Id, proposal.Id, MergerVoteChoice.Approve));
        sim.UpdateCompanyMerger(1);
        sim.Apply(new VoteCompanyMergerCommand(me.Id, proposal.Id, MergerVoteChoice.Approve));
        sim.UpdateCompanyMerger(0);

        Assert.DoesNotContain(target, sim.State.Companies);
        // At least one contract is abandoned and keeps the target's id. Every contract that is not
        // abandoned moves to the acquirer.
        Assert.Contains(contracts, contract => contract.IsAbandoned);
        Assert.All(contracts.Where(contract => contract.IsAbandoned), contract => Assert.Equal(target.Id, contract.SecuredCompanyId));
        Assert.All(contracts.Where(contract => !contract.IsAbandoned), contract => Assert.Equal(acquirer.Id, contract.SecuredCompanyId));
    }
}
