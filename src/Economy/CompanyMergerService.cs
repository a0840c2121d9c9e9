/*
 * Runs the merger of one railway company into another as a timed shareholder ballot on the shared
 * GameState. GetEligibility checks presidencies, holding, funding and cooldowns. Propose stores
 * the single ActiveProposal, and Vote records human ballots and, later, acknowledgements of the
 * result. A caller-driven Update counts down real seconds: it publishes the tally when voting
 * ends, then finalizes once the review window expires or all humans acknowledge. An approved
 * merger pays shareholders, reassigns the target's tracks, trains, contracts, ledgers and pending
 * records to the acquirer, and then removes the target.
 */
using ValteBex.Campaign;
using ValteBex.Core;
using ValteBex.World;

namespace ValteBex.Economy;

/// <summary>Shareholder-approved company mergers.</summary>
public static class CompanyMergerService
{
    /// <summary>
    /// Default tender price as a share of quoted price. The proposal screen
    /// adjusts this from 100% to 200%.
    /// </summary>
    public const int DefaultOfferPercent = 115;

    /// <summary>Shareholding required to propose and become the surviving owner.</summary>
    public const int RequiredOwnershipPercent = 51;

    /// <summary>The target's presidency must be held for a complete year.</summary>
    public const int RequiredPresidencyYears = 1;

    /// <summary>
    /// Length of the ballot in real seconds. Update counts it down, and voting can close earlier
    /// once no human vote is still pending.
    /// </summary>
    public const double VotingSeconds = 45;

    /// <summary>Short window for reviewing the ballot result.</summary>
    public const double ResultReviewSeconds = 30;

    /// <summary>
    /// Builds the checklist shown for a proposal and the derived offer figures. CanPropose is true
    /// only when every requirement is met. Propose calls this again with the same arguments, so the
    /// screen and the action apply identical rules. The offerPercent argument is clamped first, so
    /// out-of-range input is treated as 100 or 200 rather than rejected.
    /// </summary>
    public static MergerEligibility GetEligibility(
        GameState state,
        Guid playerId,
        Company acquirer,
        Company target,
        int offerPercent = DefaultOfferPercent)
    {
        offerPercent = Math.Clamp(offerPercent, 100, 200);
        int heldUnits = state.GetPlayerHeldUnits(playerId, target.Id);
        // Rounds up so a fractional majority needs the next whole unit, and never requires fewer
        // than one. For example, 1000 issued units need ceil(510) = 510, and 999 need ceil(509.49)
        // = 510.
        int requiredHolding = Math.Max(1, (int)Math.Ceiling(
            target.IssuedUnits * RequiredOwnershipPercent / 100m));
        // Rounds the per-share offer up to a whole currency unit, with a floor of 1. For example,
        // price 20 at 115% gives 23, and price 0 still gives 1.
        decimal offerPerShare = Math.Max(1m, Math.Ceiling(target.UnitPrice * offerPercent / 100m));
        int purchasableUnits = state.GetPlayerHeldUnits(playerId, target.Id);
        // Units outside the treasury and the player's own holding, floored at zero. With 1000
        // issued, 100 in treasury and 600 held, this is 300, so an offer of 23 gives a maximum
        // consideration of 6900.
        int publicFloat = Math.Max(
            0,
            target.IssuedUnits - target.TreasuryUnits - purchasableUnits);
        decimal maximumConsideration = offerPerShare * publicFloat;
        // Finds the most recent earlier attempt for this pair of companies in either direction, so
        // proposing B into A after A into B still meets the yearly cooldown.
        var previousAttempt = state.CompanyMerger.Attempts
            .Where(attempt => SamePair(
                attempt.FirstCompanyId,
                attempt.SecondCompanyId,
                acquirer.Id,
                target.Id))
            .OrderByDescending(attempt => attempt.Year)
            .FirstOrDefault();
        // Every requirement carries a pass flag and a status line. When proposing fails, these
        // status lines become the exception message.
        var requirements = new List<MergerRequirement>
        {
            new(
                "President of acquiring railway",
                acquirer.PresidentId == playerId,
                acquirer.PresidentId == playerId
                    ? "You control this railway"
                    : "You are not president"),
            new(
                "President of target railway",
                target.PresidentId == playerId,
                target.PresidentId == playerId
                    ? "You control the target"
                    : "Take its presidency first"),
            new(
                $"At least {RequiredOwnershipPercent}% of target shares",
                heldUnits >= requiredHolding,
                $"{heldUnits}/{target.IssuedUnits} held; {requiredHolding} required"),
            new(
                "Presidency held for one full year",
                target.PresidentId == playerId
                    && state.CurrentYear >= target.PresidentSinceYear + RequiredPresidencyYears,
                target.PresidentId == playerId
                    ? $"Held since {target.PresidentSinceYear}; eligible in {target.PresidentSinceYear + RequiredPresidencyYears}"
                    : "Not currently president"),
            new(
                "Acquirer can fund the offer",
                acquirer.Treasury >= maximumConsideration,
                $"{maximumConsideration:C0} maximum consideration; treasury {acquirer.Treasury:C0}"),
            new(
                "No merger ballot already active",
                state.CompanyMerger.ActiveProposal is null,
                state.CompanyMerger.ActiveProposal is null
                    ? "Board is available"
                    : "Another ballot is in progress"),
            new(
                "One year since the previous proposal",
                previousAttempt is null || state.CurrentYear > previousAttempt.Year,
                previousAttempt is null
                    ? "No earlier proposal"
                    : state.CurrentYear > previousAttempt.Year
                        ? $"Last proposed in {previousAttempt.Year}"
                        : $"The board will reconsider in {previousAttempt.Year + 1}")
        };
        return new MergerEligibility(
            requirements.All(item => item.IsMet),
            offerPerShare,
            maximumConsideration,
            requirements);
    }

    public static string Propose(
        GameState state,
        Guid playerId,
        Guid acquirerId,
        Guid targetId,
        int offerPercent)
    {
        // Single throws if either id is missing or appears more than once among the companies.
        if (acquirerId == targetId) throw new InvalidOperationException("A railway cannot merge with itself.");
        var acquirer = state.Companies.Single(company => company.Id == acquirerId);
        var target = state.Companies.Single(company => company.Id == targetId);
        var eligibility = GetEligibility(state, playerId, acquirer, target, offerPercent);
        if (!eligibility.CanPropose)
            throw new InvalidOperationException(string.Join(" ", eligibility.Requirements
                .Where(item => !item.IsMet)
                .Select(item => item.Status)));
        // The offer price is taken from the eligibility result, so it uses the same clamped
        // percentage and rounding as the requirement check.
        var proposal = new CompanyMergerProposal
        {
            AcquiringCompanyId = acquirerId,
            TargetCompanyId = targetId,
            ProposerPlayerId = playerId,
            OfferPerShare = eligibility.OfferPerShare,
            OfferPercent = Math.Clamp(offerPercent, 100, 200),
            SecondsRemaining = VotingSeconds,
            HumanVotes = state.Players
                .Where(player => player.IsHuman)
                .ToDictionary(player => player.Id, _ => MergerVoteChoice.Pending)
        };
        // Holding the proposal here is what blocks a second ballot through the "No merger ballot
        // already active" requirement.
        state.CompanyMerger.ActiveProposal = proposal;
        return $"{acquirer.Name} proposed a merger with {target.Name} at {proposal.OfferPerShare:C0} per share.";
    }

    public static string Vote(
        GameState state,
        Guid playerId,
        Guid proposalId,
        MergerVoteChoice vote)
    {
        var proposal = state.CompanyMerger.ActiveProposal;
        // Voting actions are accepted only for the current proposal and only while it is in the
        // Voting state. A matching proposal in the Results state instead treats Approve as
        // acknowledging the published tally.
        if (proposal is null || proposal.Id != proposalId || proposal.Status != MergerProposalStatus.Voting)
        {
            // Once voting has closed, an approval acknowledges the published
            // ballot result.
            if (proposal is not null
                && proposal.Id == proposalId
                && proposal.Status == MergerProposalStatus.Results)
            {
                // The acknowledgement dictionary is seeded by PublishResult with the humans
                // present when voting closed, so only they can acknowledge.
                if (!proposal.HumanResultAcknowledgements.ContainsKey(playerId))
                    throw new InvalidOperationException("Only human players in this game may acknowledge this result.");
                if (vote != MergerVoteChoice.Approve)
                    throw new InvalidOperationException("Acknowledge the completed ballot to continue.");
                proposal.HumanResultAcknowledgements[playerId] = true;
                return "Merger result acknowledged.";
            }
            throw new InvalidOperationException("That merger ballot is no longer active.");
        }
        if (!proposal.HumanVotes.ContainsKey(playerId))
            throw new InvalidOperationException("Only human players in this game may submit this ballot.");
        if (vote == MergerVoteChoice.Pending)
            throw new InvalidOperationException("Choose approve, reject or abstain.");
        if (playerId == proposal.ProposerPlayerId && vote != MergerVoteChoice.Approve)
            throw new InvalidOperationException("The player proposing the merger is committed to approval.");
        // A later vote by the same player overwrites the earlier one while voting remains open.
        proposal.HumanVotes[playerId] = vote;
        return "Merger vote recorded.";
    }

    /// <summary>
    /// Called each frame with elapsed real time; negative deltas are treated as zero. It returns a
    /// message only when the proposal changes state, otherwise null.
    /// </summary>
    public static string? Update(GameState state, double realDeltaSeconds)
    {
        var proposal = state.CompanyMerger.ActiveProposal;
        if (proposal is null) return null;
        if (proposal.Status == MergerProposalStatus.Results)
        {
            proposal.SecondsRemaining = Math.Max(
                0,
                proposal.SecondsRemaining - Math.Max(0, realDeltaSeconds));
            var allHumanResultsAcknowledged = proposal.HumanResultAcknowledgements
                .Values
                .All(acknowledged => acknowledged);
            // With no human players, All over an empty set is true, so the result finalizes on the
            // next Update.
            return proposal.SecondsRemaining <= 0 || allHumanResultsAcknowledged
                ? FinalizeResult(state, proposal)
                : null;
        }
        if (proposal.Status != MergerProposalStatus.Voting) return null;
        proposal.SecondsRemaining = Math.Max(
            0,
            proposal.SecondsRemaining - Math.Max(0, realDeltaSeconds));
        bool humanDecisionPending = proposal.HumanVotes.Values
            .Any(vote => vote == MergerVoteChoice.Pending);
        // Voting closes when the timer reaches zero or when no human ballot is still Pending. With
        // no humans at all, it closes on the first Update.
        if (proposal.SecondsRemaining > 0 && humanDecisionPending) return null;
        // Ballots left unanswered become Approve for the proposer, matching the commitment
        // enforced in Vote, and Abstain for everyone else. The keys are copied with ToList so the
        // dictionary can be written inside the loop.
        foreach (var pendingHumanVote in proposal.HumanVotes
                     .Where(pair => pair.Value == MergerVoteChoice.Pending)
                     .Select(pair => pair.Key)
                     .ToList())
            proposal.HumanVotes[pendingHumanVote] = pendingHumanVote == proposal.ProposerPlayerId
                ? MergerVoteChoice.Approve
                : MergerVoteChoice.Abstain;

        return PublishResult(state, proposal);
    }

    /// <summary>
    /// Tallies votes by share units and moves the proposal into the Results review state. The
    /// decision is stored now, and FinalizeResult later applies it.
    /// </summary>
    private static string PublishResult(GameState state, CompanyMergerProposal proposal)
    {
        var target = state.Companies.Single(company => company.Id == proposal.TargetCompanyId);
        // Units outside the company treasury form the base for the quorum test.
        int payableUnits = Math.Max(0, target.IssuedUnits - target.TreasuryUnits);
        int castUnits = 0;
        int approvingUnits = 0;

        // The public market votes its whole float, split between approve and reject by
        // GetPublicSupportPercent, and never abstains. For example, a float of 400 at 70.59%
        // support gives round(282.35) = 282 approving and 118 rejecting.
        int publicFloatUnits = state.GetPublicMarketUnits(target);
        decimal publicSupport = GetPublicSupportPercent(proposal.OfferPercent);
        int publicApprovingUnits = Math.Clamp(
            (int)Math.Round(publicFloatUnits * publicSupport / 100m, MidpointRounding.AwayFromZero),
            0,
            publicFloatUnits);
        int publicRejectingUnits = publicFloatUnits - publicApprovingUnits;
        approvingUnits += publicApprovingUnits;
        castUnits += publicFloatUnits;
        if (publicApprovingUnits > 0)
            proposal.VoteRecords.Add(new MergerVoteRecord(
                "Public market",
                publicApprovingUnits,
                MergerVoteChoice.Approve));
        if (publicRejectingUnits > 0)
            proposal.VoteRecords.Add(new MergerVoteRecord(
                "Public market",
                publicRejectingUnits,
                MergerVoteChoice.Reject));

        foreach (var position in state.EquityPositions
                     .Where(position => position.CompanyId == target.Id && position.Units > 0))
        {
            var owner = state.Players.FirstOrDefault(candidate => candidate.Id == position.OwnerId);
            // Human owners use their recorded ballot, defaulting to Abstain if they have none.
            // Other owners, including positions whose owner is not found among the players,
            // approve only when the offer is at least the default 115%.
            var vote = owner?.IsHuman == true
                ? proposal.HumanVotes.GetValueOrDefault(owner.Id, MergerVoteChoice.Abstain)
                : proposal.OfferPercent >= DefaultOfferPercent
                    ? MergerVoteChoice.Approve
                    : MergerVoteChoice.Reject;
            proposal.VoteRecords.Add(new MergerVoteRecord(
                owner?.Name ?? "Unknown shareholder",
                position.Units,
                vote));

            // Abstaining units are recorded for display but count toward neither the quorum nor
            // the majority.
            if (vote == MergerVoteChoice.Abstain)
                continue;
            castUnits += position.Units;
            if (vote == MergerVoteChoice.Approve)
                approvingUnits += position.Units;
        }

        // Quorum needs at least half of payableUnits cast. Approval needs at least two-thirds of
        // the cast units. For example, with 1000 payable, 600 cast and 400 approving, both 1200 >=
        // 1000 and 1200 >= 1200 hold, so the merger passes.
        bool quorum = castUnits * 2 >= payableUnits;
        bool majority = approvingUnits * 3 >= castUnits * 2;
        proposal.VotingUnits = payableUnits;
        proposal.CastUnits = castUnits;
        proposal.ApproveUnits = approvingUnits;
        proposal.ResultApproved = quorum && majority;
        proposal.Status = MergerProposalStatus.Results;
        proposal.SecondsRemaining = ResultReviewSeconds;
        // The acknowledgement list is rebuilt from the current human players, independent of who
        // held a ballot.
        proposal.HumanResultAcknowledgements = state.Players
            .Where(player => player.IsHuman)
            .ToDictionary(player => player.Id, _ => false);
        // Recording the attempt here starts the one-year cooldown for this pair regardless of the
        // outcome.
        state.CompanyMerger.Attempts.Add(new CompanyMergerAttempt(
            proposal.AcquiringCompanyId,
            proposal.TargetCompanyId,
            state.CurrentYear));
        return $"Shareholder voting has closed for the proposed merger with {target.Name}. Review the ballot result.";
    }

    /// <summary>
    /// Applies the stored decision and clears ActiveProposal in both branches, so a new ballot can
    /// start afterwards.
    /// </summary>
    private static string FinalizeResult(GameState state, CompanyMergerProposal proposal)
    {
        var target = state.Companies.Single(company => company.Id == proposal.TargetCompanyId);
        if (!proposal.ResultApproved)
        {
            proposal.Status = MergerProposalStatus.Rejected;
            string rejectedText = $"The merger of {target.Name} was rejected ({proposal.ApproveUnits}/{proposal.CastUnits} votes in favour).";
            state.CompanyMerger.History.Add(rejectedText);
            state.CompanyMerger.ActiveProposal = null;
            return rejectedText;
        }

        var acquirer = state.Companies.Single(company => company.Id == proposal.AcquiringCompanyId);
        // Complete runs before the counts below, and it removes the target from Companies.
        Complete(state, proposal, acquirer, target);
        state.CompanyMerger.Completed.Add(new CompletedCompanyMerger(
            acquirer.Id,
            target.Id,
            state.CurrentYear));
        proposal.Status = MergerProposalStatus.Approved;
        // These counts are taken after absorption, so they are the surviving railway's combined
        // totals.
        int inheritedTracks = state.World.Edges.Count(edge => edge.OwnerCompanyId == acquirer.Id);
        int inheritedTrains = state.CompanyTrains.Count(train => train.CompanyId == acquirer.Id);
        int inheritedServices = state.TrainServices.Count(service => service.CompanyId == acquirer.Id);
        string text = $"{target.Name} merged into {acquirer.Name} with {proposal.ApproveUnits}/{proposal.CastUnits} votes in favour. " +
            $"The surviving railway now controls {inheritedTracks} track links, {inheritedTrains} trains and {inheritedServices} services " +
            $"at operations level {acquirer.Operations}.";
        state.CompanyMerger.History.Add(text);
        state.CompanyMerger.ActiveProposal = null;
        return text;
    }

    /// <summary>
    /// Maps the offer premium to public approval in two straight-line segments: 100% gives 0, 115%
    /// gives 50 and 200% gives 100. For example, 150% gives 50 + 35/85 × 50 ≈ 70.59.
    /// </summary>
    public static decimal GetPublicSupportPercent(int offerPercent)
    {
        offerPercent = Math.Clamp(offerPercent, 100, 200);

        return offerPercent <= DefaultOfferPercent
            ? (offerPercent - 100m) / 15m * 50m
            : 50m + (offerPercent - DefaultOfferPercent) / 85m * 50m;
    }

    private static bool SamePair(Guid firstA, Guid secondA, Guid firstB, Guid secondB)
        => (firstA == firstB && secondA == secondB) || (firstA == secondB && secondA == firstB);

    /// <summary>
    /// The public float is measured before the loop below deletes the target's equity positions.
    /// </summary>
    private static void Complete(GameState state, CompanyMergerProposal proposal, Company acquirer, Company target)
    {
        int publicFloat = state.GetPublicMarketUnits(target);

        // The proposing player's own holdings represent their accepted sale
        // into the tender. All other shareholders are paid by the acquirer
        // as soon as the vote ends.
        foreach (var position in state.EquityPositions
                     .Where(position => position.CompanyId == target.Id)
                     .ToList())
        {
            if (position.OwnerId != proposal.ProposerPlayerId)
            {
                decimal consideration = proposal.OfferPerShare * position.Units;
                acquirer.SpendTreasury(consideration);
                // Single throws if a position's owner is not exactly one player, so the payout
                // depends on every non-proposer owner being a listed player.
                var holder = state.Players.Single(player => player.Id == position.OwnerId);
                holder.Cash += consideration;
            }
            // Every position in the target is deleted, including the proposer's, which receives no
            // payment in this loop. The loop iterates over a ToList copy, so removing entries is
            // allowed.
            state.EquityPositions.Remove(position);
        }

        // The acquirer's treasury is then charged the offer price for each public-market unit
        // counted above, only when that amount is positive.
        decimal proposerProceeds = proposal.OfferPerShare * publicFloat;
        if (proposerProceeds > 0) acquirer.SpendTreasury(proposerProceeds);

        AbsorbOperatingEstate(state, acquirer, target, includeTreasury: true);
    }

    internal static void AbsorbOperatingEstate(
        GameState state,
        Company acquirer,
        Company target,
        bool includeTreasury)
    {
        // Adds the target's cash only when includeTreasury is set. Complete passes true, after
        // shareholders have already been paid from the acquirer's treasury.
        if (includeTreasury)
            acquirer.Treasury += target.Treasury;

        // Combines operations levels as the larger value plus half the smaller, with at least one
        // added. For example, 4 and 3 give 4 + 1 = 5, 6 and 6 give 9, and 0 and 0 give 1.
        acquirer.Operations = Math.Max(acquirer.Operations, target.Operations)
            + Math.Max(1, Math.Min(acquirer.Operations, target.Operations) / 2);
        acquirer.GrossOperatingRevenue += target.GrossOperatingRevenue;
        acquirer.LifetimeGrossOperatingRevenue += target.LifetimeGrossOperatingRevenue;
        acquirer.OperatingCosts += target.OperatingCosts;
        acquirer.CargoPurchaseCosts += target.CargoPurchaseCosts;
        acquirer.LifetimeCargoPurchaseCosts += target.LifetimeCargoPurchaseCosts;
        acquirer.CommoditySalesRevenue += target.CommoditySalesRevenue;
        acquirer.LifetimeCommoditySalesRevenue += target.LifetimeCommoditySalesRevenue;
        acquirer.PreviousYearCargoPurchaseCosts += target.PreviousYearCargoPurchaseCosts;
        acquirer.PreviousYearCommoditySalesRevenue += target.PreviousYearCommoditySalesRevenue;
        acquirer.PreviousYearGrossOperatingRevenue += target.PreviousYearGrossOperatingRevenue;
        acquirer.PreviousYearOperatingCosts += target.PreviousYearOperatingCosts;
        // Valuation is evaluated at the same year-end inside both companies.
        // Preserve the full alignment by adding matching entries. A shorter
        // surviving history must not discard the target's newest entry.
        int valuationEntryCount = Math.Max(
            acquirer.ValuationProfits.Count,
            target.ValuationProfits.Count);
        // Both lists are walked from their newest end, summing entries of the same age and
        // treating missing ones as zero. Then the three newest sums are kept, in oldest-first
        // order. For example, [10, 20, 30] and [5, 7] become [10, 25, 37], and a fourth older
        // entry would be dropped.
        var mergedValuationProfits = Enumerable.Range(0, valuationEntryCount)
            .Select(index =>
                (index < acquirer.ValuationProfits.Count
                    ? acquirer.ValuationProfits[
                        acquirer.ValuationProfits.Count - 1 - index]
                    : 0m)
                + (index < target.ValuationProfits.Count
                    ? target.ValuationProfits[
                        target.ValuationProfits.Count - 1 - index]
                    : 0m))
            .Take(3)
            .Reverse()
            .ToList();
        acquirer.ValuationProfits = mergedValuationProfits;
        acquirer.Modifiers.AddRange(target.Modifiers);

        // Track ownership, construction and queued building all move to the acquirer, and the
        // world's visuals are then refreshed.
        foreach (var edge in state.World.Edges)
        {
            if (edge.OwnerCompanyId == target.Id) edge.OwnerCompanyId = acquirer.Id;
            if (edge.BuildingCompanyId == target.Id) edge.BuildingCompanyId = acquirer.Id;
            if (edge.QueuedCompanyId == target.Id) edge.QueuedCompanyId = acquirer.Id;
        }
        state.World.TouchVisuals();

        foreach (var train in state.CompanyTrains.Where(item => item.CompanyId == target.Id))
        {
            train.CompanyId = acquirer.Id;
            // Cargo loads on the transferred trains that belong to the target are reassigned to
            // the acquirer as well.
            foreach (var load in train.LoadsByCarriageId.Values.Where(load => load.OwnerCompanyId == target.Id))
                load.OwnerCompanyId = acquirer.Id;
        }
        foreach (var route in state.TrainRoutes.Where(item => item.CompanyId == target.Id))
            route.CompanyId = acquirer.Id;
        foreach (var service in state.TrainServices.Where(item => item.CompanyId == target.Id))
            service.CompanyId = acquirer.Id;
        foreach (var warehouse in state.Warehouses.Where(item => item.CompanyId == target.Id))
            warehouse.CompanyId = acquirer.Id;
        foreach (var station in state.Stations.Where(item => item.OwnerCompanyId == target.Id))
            station.OwnerCompanyId = acquirer.Id;
        // These transfers run after Operations has been raised, because TransferContracts uses
        // that value as its capacity.
        TransferFactoryInventories(state, acquirer.Id, target.Id);
        TransferContracts(state, acquirer, target.Id);
        TransferAuctionAssets(state, acquirer.Id, target.Id);
        TransferPendingState(state, acquirer.Id, target.Id);
        // Operations is raised again, if needed, so it is never below the acquirer's count of
        // active services, which now includes the target's services.
        acquirer.Operations = Math.Max(acquirer.Operations, state.CountActiveServices(acquirer.Id));
        // The target is removed last, after all references to it listed above have been
        // reassigned.
        state.Companies.Remove(target);
    }

    private static void TransferFactoryInventories(
        GameState state,
        Guid acquirerId,
        Guid targetId)
    {
        // The target's holdings are no longer separate businesses after the
        // vote completes. Fold their processing progress into the surviving
        // holding with the strongest improvement level.
        foreach (var factory in state.World.Factories)
        {
            // Remove detaches the target's inventory and returns it. Factories where the target
            // had no inventory are skipped.
            if (!factory.CompanyInventories.Remove(targetId, out var acquired))
                continue;

            var survivor = factory.GetInventory(acquirerId);
            // Level and processing progress take the higher value of the two, while stock
            // quantities and lifetime output are summed.
            survivor.Level = Math.Max(survivor.Level, acquired.Level);
            survivor.PrimaryInput += acquired.PrimaryInput;
            survivor.SecondaryInput += acquired.SecondaryInput;
            survivor.Products += acquired.Products;
            survivor.LifetimeProductsProduced += acquired.LifetimeProductsProduced;
            survivor.ProcessingProgressMonths = Math.Max(
                survivor.ProcessingProgressMonths,
                acquired.ProcessingProgressMonths);
            // The acquired holding loses its factory ownership, but a genuine
            // affiliated producer still supplies the survivor's receiving
            // plant. Merge that affiliated supply capacity instead of losing
            // raw-material deliveries when the target company is absorbed.
            survivor.ProducerSupplyPool += acquired.ProducerSupplyPool;
            // The survivor counts as initialized if either inventory was initialized.
            survivor.ProducerSupplyInitialized |= acquired.ProducerSupplyInitialized;
        }
    }

    /// <summary>
    /// Moves the target's contract progress, completions and secured agreements to the acquirer,
    /// abandoning secured private agreements beyond the acquirer's spare capacity.
    /// </summary>
    private static void TransferContracts(GameState state, Company acquirer, Guid targetId)
    {
        int existingCapacity = state.PublicContracts.Count(contract =>
            contract.IsSecuredPrivate && contract.SecuredCompanyId == acquirer.Id);
        // Spare capacity is the already-raised Operations value minus the private agreements the
        // acquirer already holds. For example, with operations 5 and 3 held, at most 2 are
        // inherited; if it holds more than its operations value, none are.
        int inheritedCapacity = Math.Max(0, acquirer.Operations - existingCapacity);
        // The surviving company keeps as many of the target's secured
        // agreements as its spare operations capacity allows, preferring the
        // most advanced and most lucrative; the remainder are abandoned.
        var inheritedContracts = state.PublicContracts
            .Where(contract => contract.IsSecuredPrivate && contract.SecuredCompanyId == targetId)
            .OrderByDescending(contract => contract.GetProgress(targetId))
            .ThenByDescending(contract => contract.Reward.CompanyRevenue)
            .ThenBy(contract => contract.SecuredYear)
            .Take(inheritedCapacity)
            .Select(contract => contract.Id)
            .ToHashSet();

        foreach (var contract in state.PublicContracts)
        {
            int progress = contract.ProgressByCompanyId
                .GetValueOrDefault(targetId);
            // Progress is capped at the target quantity. For example, 30 from the acquirer plus 50
            // from the target on a contract of 60 becomes 60. A zero entry is simply dropped.
            if (contract.ProgressByCompanyId.Remove(targetId) && progress > 0)
            {
                // A completion or inherited agreement may already have
                // credited the surviving company. Add, rather than overwrite,
                // its pre-merger progress and retain a fair delivery share.
                contract.ProgressByCompanyId[acquirer.Id] = Math.Min(
                    contract.TargetQuantity,
                    contract.ProgressByCompanyId.GetValueOrDefault(acquirer.Id) + progress);
            }
            if (contract.CompletedCompanyId == targetId)
                contract.CompletedCompanyId = acquirer.Id;
            if (contract.SecuredCompanyId != targetId) continue;

            // Private agreements not chosen for inheritance are abandoned in the target's name.
            // Auction haulage agreements also have their cargo removed.
            if (contract.IsSecuredPrivate && !inheritedContracts.Contains(contract.Id))
            {
                contract.Abandon(targetId, state.CurrentYear);
                if (contract.IsAuctionHaulage)
                    state.RemoveContractCargo(contract.Id);
                continue;
            }
            // Inherited private agreements and secured non-private contracts of the target both
            // pass this way to the acquirer.
            contract.SecuredCompanyId = acquirer.Id;
        }
    }

    private static void TransferAuctionAssets(
        GameState state,
        Guid acquirerId,
        Guid targetId)
    {
        // Both the headquarters freight stock and the portion reserved for auction are summed into
        // the acquirer's ledgers.
        MergeFreightLedger(state.AuctionHouse.HeadquartersFreightByCompanyId, acquirerId, targetId);
        MergeFreightLedger(
            state.AuctionHouse.HeadquartersFreightReservedForAuctionByCompanyId,
            acquirerId,
            targetId);
        foreach (var blueprint in state.AuctionHouse.Blueprints
                     .Where(item => item.CompanyId == targetId))
            blueprint.CompanyId = acquirerId;
        foreach (var consignment in state.AuctionHouse.PendingConsignments
                     .Where(item => item.SellerCompanyId == targetId))
            consignment.SellerCompanyId = acquirerId;
        foreach (var consignment in state.AuctionHouse.PendingCargoConsignments
                     .Where(item => item.SellerCompanyId == targetId))
            consignment.SellerCompanyId = acquirerId;

        // Without a running auction session, only the ledgers, blueprints and consignments above
        // are moved.
        var session = state.AuctionHouse.CurrentSession;
        if (session is null) return;
        foreach (var lot in session.Lots)
        {
            if (lot.SellerCompanyId == targetId) lot.SellerCompanyId = acquirerId;
            if (lot.CurrentBidderCompanyId == targetId) lot.CurrentBidderCompanyId = acquirerId;
            if (lot.AiNextBidAtSeconds.Remove(targetId, out double ownNextBid))
            {
                // Whichever railway owns this AI bidder's decision timer,
                // use the earliest eligible bidding time after consolidation.
                lot.AiNextBidAtSeconds[acquirerId] = Math.Min(
                    lot.AiNextBidAtSeconds.GetValueOrDefault(acquirerId, double.MaxValue),
                    ownNextBid);
            }
        }
    }

    /// <summary>
    /// Adds the target's per-resource counts into the acquirer's entry, creating that entry if
    /// absent. For example, a Coal count of 3 for the acquirer plus Coal 2 and Steel 1 for the
    /// target becomes Coal 5 and Steel 1. It returns early if the target has no entry.
    /// </summary>
    private static void MergeFreightLedger(
        Dictionary<Guid, Dictionary<ResourceType, int>> ledger,
        Guid acquirerId,
        Guid targetId)
    {
        if (!ledger.Remove(targetId, out var acquired)) return;
        if (!ledger.TryGetValue(acquirerId, out var survivor))
        {
            survivor = new Dictionary<ResourceType, int>();
            ledger[acquirerId] = survivor;
        }
        foreach (var item in acquired)
            survivor[item.Key] = survivor.GetValueOrDefault(item.Key) + item.Value;
    }

    private static void TransferPendingState(
        GameState state,
        Guid acquirerId,
        Guid targetId)
    {
        // The acquired company's private works are consolidated into the
        // surviving railway; keep their staged work and in-progress links.
        FactoryInvestmentService.TransferCompanyInterest(state, targetId, acquirerId);
        state.MergeScenarioDeliveries(targetId, acquirerId);
        // If the target was the campaign's company, the campaign follows the merged railway.
        if (state.CampaignCompanyId == targetId)
            state.CampaignCompanyId = acquirerId;
        foreach (var draft in state.PendingLegacyUpgradeDrafts
                     .Where(item => item.CompanyId == targetId))
            draft.CompanyId = acquirerId;
        for (int index = 0; index < state.PendingMoneyMarkers.Count; index++)
        {
            if (state.PendingMoneyMarkers[index].CompanyId == targetId)
                state.PendingMoneyMarkers[index] = state.PendingMoneyMarkers[index] with
                {
                    CompanyId = acquirerId
                };
        }

        for (int index = 0; index < state.PendingStationFeeNotifications.Count; index++)
        {
            var notice = state.PendingStationFeeNotifications[index];
            // Each notice is rewritten, and either party that was the target is mapped to the
            // acquirer, so a notice between the two companies ends up naming the acquirer for
            // both.
            state.PendingStationFeeNotifications[index] = notice with
            {
                OwnerCompanyId = notice.OwnerCompanyId == targetId
                    ? acquirerId
                    : notice.OwnerCompanyId,
                VisitingCompanyId = notice.VisitingCompanyId == targetId
                    ? acquirerId
                    : notice.VisitingCompanyId
            };
        }
    }
}
