/*
 * Runs the request system of the game: it turns out timed offers for companies led by human
 * presidents, moves each request through its statuses, and spots when a request has been
 * fulfilled. Advance is the monthly driver. It unlocks companies, withdraws or expires stale
 * requests, and then generates new offers through Generate, which makes either a single request or
 * the first stage of a multi-stage campaign. Player actions (Accept, Decline, Abandon, Dismiss,
 * Claim, CycleMarker) first pass the ownership checks in RequireOwned or RequireActionable and
 * then change the same request objects. The train simulation calls ProcessTrainStop and the
 * capacity helpers, and CheckNonTrainCompletion handles goals that need no train, both through
 * Complete. All shared bookkeeping lives in state.Requests: the item list, VIP travellers,
 * per-company next-offer months, unlocked company ids, the last generation month and an arrival
 * counter.
 */
using ValteBex.Campaign;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Requests;

/// <summary>
/// A stateless static service. Every method reads and writes only the GameState it is passed, and
/// the only static data is the VIP name table and the timing constants below. Apart from the lazy
/// creation in Advance, the methods read state.Requests without a null check. They therefore assume
/// that Advance, or the code that builds the state, has already created it.
/// </summary>
public static class RailwayRequestService
{
    /// <summary>
    /// Candidate passengers for single VIP express offers. GetAvailableVip shuffles this list with
    /// the seeded Random and creates a VipTraveller record for each name the first time it sees it.
    /// Campaign VIP stages do not draw from this table. ConfigureVipStage makes its own names from
    /// the stage's cities.
    /// </summary>
    private static readonly string[] VipNames =
    [
        "Sir Joseph Locke",
        "Lady Ada Lovelace",
        "Major-General Pasley",
        "Isambard Kingdom Brunel",
        "George Stephenson",
        "The Postmaster General"
    ];

    /// <summary>
    /// Months an Offered request waits before ExpireAndWithdraw marks it Expired. The same window
    /// applies to every re-offered campaign stage. Example: offered at month 10,
    /// OfferExpiresAtMonth is 34, so the offer expires when month 34 begins.
    /// </summary>
    private const int OfferLifetimeMonths = 24;
    /// <summary>
    /// Months an accepted request has before it expires. Accept adds this to the month of
    /// acceptance. Example: accepted at month 14 gives DeadlineMonth 62.
    /// </summary>
    private const int AcceptedLifetimeMonths = 48;
    /// <summary>
    /// Wait after a company unlocks before its first offer in ordinary scenarios.
    /// GetFirstRequestDelayMonths returns it, and Advance adds it to the unlock month.
    /// </summary>
    public const int FirstRequestDelayMonths = 3;
    /// <summary>
    /// First-offer wait for the green-and-pleasant scenario when its scenario script is not
    /// enabled. With the script enabled the wait is 0.
    /// </summary>
    public const int GreenAndPleasantFirstRequestDelayMonths = 6;
    /// <summary>
    /// Gap between offers for a president. Advance applies it after generating an offer, and
    /// DelayReplacement applies it after a decline, abandon, dismiss or plain claim.
    /// </summary>
    public const int RequestRefillDelayMonths = 6;

    /// <summary>
    /// This is a zero-based month count from the scenario start, clamped so it is never negative.
    /// Example: start 1850, now March 1851 gives 12 + 3 - 1 = 14.
    /// </summary>
    public static int CurrentMonthIndex(GameState state) =>
        Math.Max(0, (state.CurrentYear - state.StartingYear) * 12 + state.CurrentMonth - 1);

    /// <summary>
    /// Returns true when any request, unlock or delay bookkeeping changed, so the caller knows
    /// there is state to save or redraw. The steps run in this order: unlock newly eligible
    /// companies, run the same-month short-circuit, expire and withdraw, then generate. Unlocking
    /// comes before the short-circuit so that a company becoming eligible mid-month still gets its
    /// delay recorded. Expiry runs before generation so that the slot checks see this pass's
    /// statuses.
    /// </summary>
    public static bool Advance(GameState state)
    {
        // When requests are disabled the request state is left exactly as it is. Nothing expires
        // and nothing is withdrawn.
        if (state.ScenarioDisableRequests)
            return false;

        // Lazily created here. Later methods such as ProcessTrainStop and CheckNonTrainCompletion
        // read state.Requests without a null check, so they depend on this having happened.
        state.Requests ??= new();
        // Tutorial completion scenarios never show requests. Any existing request is dropped, and
        // VIPs are freed so they are not left tied to removed requests.
        if (state.VictoryCondition.Type == ScenarioVictoryConditionType.TutorialCompletion)
        {
            // Reports a change only when items actually existed. Clearing VIP links on their own
            // does not make the call return true.
            var removed = state.Requests.Items.Count > 0;
            state.Requests.Items.Clear();
            foreach (var traveller in state.Requests.VipTravellers)
                traveller.ActiveRequestId = null;
            return removed;
        }
        // Both collections are read and written below, so they are created on first use.
        state.Requests.NextOfferMonthByCompany ??= new();
        state.Requests.UnlockedCompanyIds ??= new();
        // The same month index is used for unlocking, the short-circuit, expiry and every offer
        // generated in this pass, so all of them agree on the month.
        var month = CurrentMonthIndex(state);
        // A company is newly eligible when it is not yet unlocked, its president is a human who is
        // not bankrupt, and CanUnlockRequests passes. The set is built up front because
        // UnlockedCompanyIds is changed after the loop.
        var newlyEligibleCompanyIds = state.Companies
            .Where(company => !state.Requests.UnlockedCompanyIds.Contains(company.Id))
            .Where(company =>
                company.PresidentId is { } presidentId &&
                state.Players.Any(player =>
                    player.Id == presidentId && player.IsHuman && !player.IsBankrupt))
            .Where(company => CanUnlockRequests(state, company))
            .Select(company => company.Id)
            .ToHashSet();
        foreach (var companyId in newlyEligibleCompanyIds)
        {
            // Math.Max keeps a later refill month that was already recorded, so unlocking never
            // shortens a pending delay.
            state.Requests.NextOfferMonthByCompany[companyId] = Math.Max(
                state.Requests.NextOfferMonthByCompany.GetValueOrDefault(companyId),
                month + GetFirstRequestDelayMonths(state));
        }
        // Nothing in this service removes ids from this set, so once unlocked, a company stays
        // unlocked even if its president later changes or goes bankrupt. The per-pass president
        // check below still stops generation in those cases.
        state.Requests.UnlockedCompanyIds.UnionWith(newlyEligibleCompanyIds);
        // This makes Advance idempotent within one month. A second call in the same month does
        // nothing unless a company has just become eligible.
        if (state.Requests.LastGenerationMonth == month && newlyEligibleCompanyIds.Count == 0)
            return false;
        // Recorded before expiry and generation run, so a second call in the same month returns at
        // the check above.
        state.Requests.LastGenerationMonth = month;
        // Withdrawn or expired requests stay in Items with their new status. They are not removed,
        // so the player can still see them and Dismiss can act on them.
        var changed = ExpireAndWithdraw(state, month);
        // Unlocking alone counts as a change, so callers persist the new unlock set and delays
        // even when no offer is generated.
        changed |= newlyEligibleCompanyIds.Count > 0;
        // Ordering by Id makes the pass deterministic. When a president holds several companies,
        // the order in which they are considered does not depend on the order of the company list.
        foreach (var hq in state.Companies.OrderBy(item => item.Id))
        {
            // A company's offers are generated only while its president is a human who is not
            // bankrupt and the company has been unlocked.
            if (hq.PresidentId is not Guid presidentId ||
                state.Players.FirstOrDefault(player => player.Id == presidentId) is not
                {
                    IsHuman: true,
                    IsBankrupt: false
                } president ||
                !state.Requests.UnlockedCompanyIds.Contains(hq.Id))
                continue;
            // Covers every company with this president, including hq itself. The slot count below
            // and the refill delays are shared across all of them.
            var playerCompanyIds = state.Companies
                .Where(candidate => candidate.PresidentId == president.Id)
                .Select(candidate => candidate.Id)
                .ToHashSet();
            // Only one slot-occupying request is allowed per president. The count covers every
            // company that player presides over, not just this headquarters company.
            if (state.Requests.Items.Count(item =>
                playerCompanyIds.Contains(item.CompanyId) &&
                item.OccupiesSlot) >= 1)
                continue;
            // Every unlocked company has an entry, because unlocking writes one. Example: a stored
            // month of 16 skips months 14 and 15, and month 16 proceeds.
            if (state.Requests.NextOfferMonthByCompany
                    .GetValueOrDefault(hq.Id) > month)
                continue;
            // Generate returns null when no campaign fits and fewer than two open cities exist.
            // The refill month is then left unchanged, so the company is tried again on the next
            // monthly pass.
            if (Generate(state, hq, month) is not { } request)
                continue;
            // ArrivalSequence starts at 1. Generate relies on a value above 0 meaning the request
            // has arrived, so it must be set before the request is added.
            request.ArrivalSequence = ++state.Requests.LastArrivalSequence;
            // Offers are only ever added here. Campaign stages after the first reuse the same
            // object in Claim and are not added again.
            state.Requests.Items.Add(request);
            // A successful offer pushes the next one back by the refill delay. Since the slot
            // check covers all of the player's companies, only one offer can appear per pass.
            state.Requests.NextOfferMonthByCompany[hq.Id] =
                month + RequestRefillDelayMonths;
            // A generated offer always reports a change, even if nothing expired.
            changed = true;
        }
        // True if anything was unlocked, expired, withdrawn, unboarded or generated during this
        // pass.
        return changed;
    }

    /// <summary>
    /// A company counts as having started service only when at least one of its train services is
    /// both enabled and running. A service that is merely enabled does not count.
    /// </summary>
    private static bool HasStartedFirstTrainService(GameState state, Company company) =>
        state.TrainServices.Any(service =>
            service.CompanyId == company.Id &&
            service.IsEnabled &&
            service.IsRunning);

    /// <summary>
    /// In the scripted Green and Pleasant run, requests unlock only after the script is both
    /// complete and dismissed. Otherwise a company unlocks once it has an enabled, running train
    /// service.
    /// </summary>
    private static bool CanUnlockRequests(GameState state, Company company)
    {
        // While the green-and-pleasant script is enabled, train services are ignored entirely. The
        // company waits for both flags on the script progress.
        if (IsGreenAndPleasant(state) && state.ScenarioScriptProgress.IsEnabled)
        {
            return state.ScenarioScriptProgress.IsComplete &&
                   state.ScenarioScriptProgress.IsDismissed;
        }

        // For every other scenario, and for green-and-pleasant with its script off, running the
        // first train is what unlocks requests.
        return HasStartedFirstTrainService(state, company);
    }

    /// <summary>
    /// Green and Pleasant without its script waits 6 months. With its script it waits 0, because
    /// unlocking already waited for the script. All other scenarios wait 3.
    /// </summary>
    private static int GetFirstRequestDelayMonths(GameState state)
    {
        if (IsGreenAndPleasant(state) &&
            !state.ScenarioScriptProgress.IsEnabled)
            return GreenAndPleasantFirstRequestDelayMonths;
        // Reached only when the scenario is not green-and-pleasant, or it is green-and-pleasant
        // with its script enabled, which returns 0.
        return IsGreenAndPleasant(state)
            ? 0
            : FirstRequestDelayMonths;
    }

    /// <summary>
    /// The static string.Equals returns false when ScenarioId is null, so a missing id is treated
    /// as a different scenario.
    /// </summary>
    private static bool IsGreenAndPleasant(GameState state) =>
        string.Equals(
            state.ScenarioId,
            "green-and-pleasant",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns an Offered request into an Accepted one. It starts the 48-month delivery clock, pays
    /// any construction grant and links the named VIP. After this, ProcessTrainStop or
    /// CheckNonTrainCompletion can complete the request.
    /// </summary>
    public static void Accept(
        GameState state,
        Guid playerId,
        Guid companyId,
        Guid requestId)
    {
        // Throws unless the caller is the company's human, non-bankrupt president and the request
        // is still Offered.
        var request = RequireActionable(
            state,
            playerId,
            companyId,
            requestId,
            RailwayRequestStatus.Offered);
        var month = CurrentMonthIndex(state);
        // The check uses >=, so an offer cannot be accepted in the very month it expires. This
        // matches the expiry rule in ExpireAndWithdraw.
        if (month >= request.OfferExpiresAtMonth)
            throw new InvalidOperationException("That request offer has expired.");
        // From here on, ExpireAndWithdraw reads DeadlineMonth instead of OfferExpiresAtMonth,
        // because it picks the deadline field by status.
        request.Status = RailwayRequestStatus.Accepted;
        request.AcceptedAtMonth = month;
        request.DeadlineMonth = month + AcceptedLifetimeMonths;
        // A construction grant is paid into the treasury on acceptance. It is recorded as
        // outstanding until the stage completes, and must be repaid if the request is abandoned or
        // dismissed.
        if (request.GrantAmount > 0m)
        {
            // RequireOwned has already found this company, so Single finds it here as well.
            var company = state.Companies.Single(item => item.Id == companyId);
            company.AddToTreasury(request.GrantAmount);
            request.GrantOutstanding = request.GrantAmount;
        }
        // A VIP traveller is tied to the accepted request by name. If no traveller has that name,
        // the request proceeds without a link.
        if (request.VipName is not null)
        {
            // Generate and ConfigureVipStage already point the traveller at this request. This
            // lookup writes the same id again, and does nothing if no traveller has that name.
            var traveller = state.Requests.VipTravellers
                .FirstOrDefault(item => item.Name == request.VipName);
            if (traveller is not null)
                traveller.ActiveRequestId = request.Id;
        }
    }

    /// <summary>
    /// Refuses an Offered request. It never had a grant paid, so nothing is repaid.
    /// FinishAndDelayReplacement sets Declined, clears the train and marker, frees any VIP where
    /// they stand, and pushes back the next offer for all of the president's companies.
    /// </summary>
    public static void Decline(
        GameState state,
        Guid playerId,
        Guid companyId,
        Guid requestId)
    {
        var request = RequireActionable(
            state,
            playerId,
            companyId,
            requestId,
            RailwayRequestStatus.Offered);
        FinishAndDelayReplacement(
            request,
            RailwayRequestStatus.Declined,
            state);
    }

    /// <summary>
    /// Gives up an Accepted request. Unlike Decline, a grant may be outstanding here, so it must be
    /// repaid before the request can close.
    /// </summary>
    public static void Abandon(
        GameState state,
        Guid playerId,
        Guid companyId,
        Guid requestId)
    {
        var request = RequireActionable(
            state,
            playerId,
            companyId,
            requestId,
            RailwayRequestStatus.Accepted);
        // The grant is repaid before the status changes. If the treasury cannot cover it,
        // RepayGrant throws and the request stays Accepted.
        RepayGrant(state, request);
        FinishAndDelayReplacement(
            request,
            RailwayRequestStatus.Abandoned,
            state);
    }

    /// <summary>
    /// Clears away a request that ended on its own through Expired or Withdrawn. It uses
    /// RequireOwned instead of RequireActionable because two statuses are allowed.
    /// </summary>
    public static void Dismiss(
        GameState state,
        Guid playerId,
        Guid companyId,
        Guid requestId)
    {
        var request = RequireOwned(state, playerId, companyId, requestId);
        // Only Expired or Withdrawn requests can be dismissed. Dismissing collects any outstanding
        // grant, which expiry and withdrawal left in place.
        if (request.Status is not RailwayRequestStatus.Expired and
            not RailwayRequestStatus.Withdrawn)
            throw new InvalidOperationException("That request does not need to be dismissed.");
        // Repayment comes before the status change. A treasury that cannot cover the grant throws,
        // and the request stays Expired or Withdrawn for a later attempt.
        RepayGrant(state, request);
        request.Status = RailwayRequestStatus.Dismissed;
        request.MarkerColour = RailwayRequestMarkerColour.Off;
        // The refill delay starts only when the player dismisses, not when the request expired. A
        // request that sits undismissed does not start its own replacement timer.
        DelayReplacement(state, companyId);
    }

    /// <summary>
    /// Steps an unfinished request's map marker to the next free colour, so the player can tell
    /// several requests apart.
    /// </summary>
    public static void CycleMarker(
        GameState state,
        Guid playerId,
        Guid companyId,
        Guid requestId)
    {
        // Finished requests keep no marker. Every finishing path in this service sets it to Off.
        var request = RequireOwned(state, playerId, companyId, requestId);
        if (request.IsFinished)
            throw new InvalidOperationException("That request can no longer be marked.");
        // Marker colours are shared across all of this player's companies. Each colour marks at
        // most one unfinished request at a time.
        var companyIds = state.Companies
            .Where(company => company.PresidentId == playerId)
            .Select(company => company.Id)
            .ToHashSet();
        // The request's own current colour is left out of the set, so it never blocks itself.
        // Finished requests are ignored too, since their markers are Off.
        var usedColours = state.Requests.Items
            .Where(item =>
                item.Id != request.Id &&
                companyIds.Contains(item.CompanyId) &&
                !item.IsFinished &&
                item.MarkerColour != RailwayRequestMarkerColour.Off)
            .Select(item => item.MarkerColour)
            .ToHashSet();
        // Colours cycle Off, Red, Blue, Gold and back to Off, skipping any colour already in use.
        // If every later colour is taken, the marker returns to Off.
        var next = request.MarkerColour switch
        {
            RailwayRequestMarkerColour.Off =>
                new[]
                {
                    RailwayRequestMarkerColour.Red,
                    RailwayRequestMarkerColour.Blue,
                    RailwayRequestMarkerColour.Gold
                },
            RailwayRequestMarkerColour.Red =>
                new[]
                {
                    RailwayRequestMarkerColour.Blue,
                    RailwayRequestMarkerColour.Gold
                },
            RailwayRequestMarkerColour.Blue =>
                new[] { RailwayRequestMarkerColour.Gold },
            _ => Array.Empty<RailwayRequestMarkerColour>()
        };
        // Example: the marker is Off and another request holds Red, so Blue is chosen. If Blue and
        // Gold were also taken, the marker would fall back to Off.
        request.MarkerColour = next.FirstOrDefault(
            candidate => !usedColours.Contains(candidate),
            RailwayRequestMarkerColour.Off);
    }

    /// <summary>
    /// Pays the chosen reward of a RewardReady request. A plain request then closes. A campaign
    /// either moves on to its next stage on the same object or, after the last stage, tries to
    /// queue a completion bonus draft.
    /// </summary>
    public static void Claim(
        GameState state,
        Guid playerId,
        Guid companyId,
        Guid requestId,
        int rewardIndex)
    {
        // Only RewardReady requests can be claimed, so a request cannot be paid twice. Claimed and
        // the other later statuses fail this check.
        var request = RequireActionable(
            state,
            playerId,
            companyId,
            requestId,
            RailwayRequestStatus.RewardReady);
        // The reward index comes from the caller and is range-checked before use, so a stale index
        // cannot read past the choices.
        if (rewardIndex < 0 || rewardIndex >= request.RewardChoices.Count)
            throw new InvalidOperationException("That reward is not available.");
        // RequireOwned has already found the company, so Single finds it here as well.
        var company = state.Companies.Single(item => item.Id == companyId);
        var reward = request.RewardChoices[rewardIndex];
        switch (reward.Kind)
        {
            // Company cash goes through ReceiveRevenue, while the Accept grant goes through
            // AddToTreasury.
            case RequestRewardKind.CompanyCash:
                company.ReceiveRevenue(reward.Amount);
                break;
            case RequestRewardKind.PersonalCash:
                // RequireOwned has already checked that this player exists, so Single finds them
                // here as well.
                state.Players.Single(item => item.Id == playerId).Cash +=
                    reward.Amount;
                break;
            case RequestRewardKind.SharePrice:
                // A share-price reward can never push the unit price below 1.
                company.UnitPrice = Math.Max(1m, company.UnitPrice + reward.Amount);
                break;
        }
        // The index is stored for every kind of request. For campaigns it is cleared again by
        // PrepareNextStage when the next stage is set up.
        request.ClaimedRewardIndex = rewardIndex;
        // A plain request closes at once. It releases its marker and starts the shared refill
        // delay for the president's companies.
        if (!request.IsCampaign)
        {
            request.Status = RailwayRequestStatus.Claimed;
            request.MarkerColour = RailwayRequestMarkerColour.Off;
            DelayReplacement(state, companyId);
            return;
        }

        // Completed steps are recorded before advancing, because AdvanceCampaignStage increments
        // CampaignStep.
        request.CampaignCompletedSteps = request.CampaignStep;
        // Example: Frontier Development has three steps. Claiming step 1 records 1 completed step
        // and advances to step 2. Claiming step 3 records 3, and since 3 is not less than 3, the
        // code goes on to the completion bonus.
        if (request.CampaignStep < request.CampaignTotalSteps)
        {
            // A stage that advances reuses the same request object and is re-offered with a fresh
            // arrival sequence. If it cannot advance, the campaign ends early as a plain claim.
            if (AdvanceCampaignStage(state, company, request))
            {
                // The re-offered stage gets a fresh arrival sequence, but it is not re-checked
                // against the slot or refill rules that Advance applies to new offers.
                request.ArrivalSequence = ++state.Requests.LastArrivalSequence;
            }
            else
            {
                request.Status = RailwayRequestStatus.Claimed;
                request.MarkerColour = RailwayRequestMarkerColour.Off;
                DelayReplacement(state, companyId);
            }
            return;
        }

        // The key ties the draft to this campaign, this company and this year. A null draft is
        // treated as nothing queued, and the campaign simply closes.
        var draft = state.QueueLegacyUpgradeDraft(
            LegacyUpgradeDraftReason.RequestCampaign,
            state.CurrentYear,
            request.CampaignTitle,
            $"request-campaign:{request.CampaignId}:{company.Id}:{state.CurrentYear}",
            company.Id);
        // Both outcomes clear the marker. Only the null branch closes the campaign as an ordinary
        // claim.
        if (draft is null)
        {
            request.Status = RailwayRequestStatus.Claimed;
            request.MarkerColour = RailwayRequestMarkerColour.Off;
            DelayReplacement(state, companyId);
        }
        else
        {
            // The draft id is kept on the request, which links the campaign to its queued bonus.
            request.CompletionBonusDraftId = draft.Id;
            // CampaignBonusReady does not call DelayReplacement. The refill delay is left to
            // whatever handles the queued draft.
            request.Status = RailwayRequestStatus.CampaignBonusReady;
            request.MarkerColour = RailwayRequestMarkerColour.Off;
        }
    }

    /// <summary>
    /// Called when a train calls at a stop. It drops off any boarded request whose destination this
    /// stop matches, then boards waiting requests whose origin matches, if there is room. Returns
    /// true when any request boarded or completed.
    /// </summary>
    public static bool ProcessTrainStop(
        GameState state,
        TrainService service,
        CompanyTrain train,
        TrainRoute route,
        TrainScheduleStop stop)
    {
        // Set by either a completion or a boarding, so the caller learns whether request state
        // moved at this stop.
        var changed = false;
        // Completion months come from the game calendar, not from the train.
        var month = CurrentMonthIndex(state);
        // Only Accepted requests of the train's company are checked. The loop may call Complete,
        // which changes a request's status, but does not add or remove items.
        foreach (var request in state.Requests.Items.Where(item =>
            item.CompanyId == service.CompanyId &&
            item.Status == RailwayRequestStatus.Accepted))
        {
            // Survey and connect-site requests carry nothing, so trains ignore them.
            // CheckNonTrainCompletion completes those.
            if (request.Kind is not (
                    RailwayRequestKind.VipExpress or
                    RailwayRequestKind.SpecialFreight or
                    RailwayRequestKind.ConnectLocations))
                continue;

            // Drop-off is checked before pick-up. This way a request already on this train
            // completes at its destination and is never reloaded there.
            if (request.OnboardTrainId == train.Id &&
                StopMatches(
                    stop,
                    request.DestinationCityId,
                    request.DestinationLocation))
            {
                Complete(state, request, month);
                changed = true;
                continue;
            }

            // Skips a request already on some train (on this one, the stop is not its
            // destination), and any request whose origin is not this stop.
            if (request.OnboardTrainId is not null ||
                !StopMatches(stop, request.OriginCityId, request.OriginLocation))
                continue;
            // Boarding needs free space in carriages that are ordered to load the matching special
            // load on the current leg. Requests already reserved on this train count against it.
            if (!HasCapacity(state, service, train, request))
                continue;
            // An express request boards only if the very next stop on the route is its
            // destination. This enforces the direct-journey rule.
            if (request.Express &&
                !NextStopMatches(
                    route,
                    train.CurrentStopIndex,
                    request.DestinationCityId,
                    request.DestinationLocation))
                continue;
            // Boarding only records the train id. From now on GetReservedCapacity counts this
            // request against the train, until Complete or FinishWithoutReward clears the id.
            request.OnboardTrainId = train.Id;
            changed = true;
        }
        // Returns whether any request completed or boarded at this stop.
        return changed;
    }

    /// <summary>
    /// Completes accepted requests whose goal is a state of the world and not a delivery. Returns
    /// true when at least one completed.
    /// </summary>
    public static bool CheckNonTrainCompletion(GameState state)
    {
        var changed = false;
        var month = CurrentMonthIndex(state);
        // Complete changes statuses but not the list itself, so the lazy Where enumeration over
        // Items stays valid while the loop runs.
        foreach (var request in state.Requests.Items.Where(item =>
            item.Status == RailwayRequestStatus.Accepted))
        {
            // Survey and connect-site requests have no cargo. They complete as soon as the world
            // reaches the required state, whatever train is running.
            var complete = request.Kind switch
            {
                RailwayRequestKind.SurveyTerritory =>
                    request.TerritoryX is { } x &&
                     request.TerritoryY is { } y &&
                     state.TerritoryExpansion.PurchasedSlots.Any(slot =>
                         slot.X == x && slot.Y == y),
                RailwayRequestKind.ConnectSite => IsSiteConnected(state, request),
                _ => false
            };
            // Incomplete requests wait. ExpireAndWithdraw expires them at their deadline.
            if (!complete)
                continue;
            Complete(state, request, month);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Each passenger-type request reserves 1 unit of passenger capacity. Special freight reserves
    /// its full quantity in freight capacity.
    /// </summary>
    public static int GetReservedCapacity(
        GameState state,
        Guid trainId,
        CarriageKind kind) =>
        state.Requests.Items
            .Where(item =>
                item.Status == RailwayRequestStatus.Accepted &&
                item.OnboardTrainId == trainId)
            .Where(item => kind == CarriageKind.Passenger
                ? item.Kind is
                    RailwayRequestKind.VipExpress or
                    RailwayRequestKind.ConnectLocations
                : item.Kind == RailwayRequestKind.SpecialFreight)
            .Sum(item => item.Kind == RailwayRequestKind.SpecialFreight
                ? item.Quantity
                : 1);

    /// <summary>
    /// True when at least one accepted special-freight request of this company is waiting, not yet
    /// on any train, at the origin that this stop matches by city id or location. It does not look
    /// at capacity or the express rule.
    /// </summary>
    public static bool HasWaitingSpecialFreightAtStop(
        GameState state,
        Guid companyId,
        TrainScheduleStop stop) =>
        state.Requests.Items.Any(request =>
            request.CompanyId == companyId &&
            request.Status == RailwayRequestStatus.Accepted &&
            request.Kind == RailwayRequestKind.SpecialFreight &&
            !request.OnboardTrainId.HasValue &&
            StopMatches(stop, request.OriginCityId, request.OriginLocation));

    /// <summary>
    /// The passenger counterpart of the freight check, covering VIP and connection requests. In C#
    /// the 'is A or B' pattern binds tighter than &amp;&amp;, so the kind test is complete before
    /// the onboard and stop conditions are applied.
    /// </summary>
    public static bool HasWaitingSpecialPassengersAtStop(
        GameState state,
        Guid companyId,
        TrainScheduleStop stop) =>
        state.Requests.Items.Any(request =>
            request.CompanyId == companyId &&
            request.Status == RailwayRequestStatus.Accepted &&
            request.Kind is
                RailwayRequestKind.VipExpress or
                RailwayRequestKind.ConnectLocations &&
            !request.OnboardTrainId.HasValue &&
            StopMatches(stop, request.OriginCityId, request.OriginLocation));

    /// <summary>
    /// Builds at most one new offer for a company. When the player's arrived-request count is even
    /// and no campaign holds a slot, it first tries the campaign kinds in a seeded order.
    /// Otherwise, or if no campaign fits, it makes a single request between two random open cities.
    /// Returns null when there are fewer than two open cities and no campaign was made.
    /// </summary>
    private static RailwayRequest? Generate(
        GameState state,
        Company company,
        int month)
    {
        // Seed mixes the scenario seed, the company and the month, so the same company in the same
        // month always rolls the same request and reloading a save does not reroll it. Example:
        // seed 10, month 5 gives 3970 ^ hash ^ 39595.
        var seed = state.AiDecisionSeed * 397 ^
                   company.Id.GetHashCode() ^
                   month * 7919;
        // A single Random drives every pick in this method and in the campaign creators, in a
        // fixed order. Adding or reordering a random.Next call changes what a given seed produces.
        var random = new Random(seed);
        // Only cities open in the current year are candidates. Sorting by name makes an index
        // picked by the seed land on the same city whatever the order of the world list.
        var cities = state.World.Cities
            .Where(city => FactoryInvestmentService.IsCityOpen(
                state,
                state.World,
                city,
                state.CurrentYear))
            .OrderBy(city => city.Name).ToList();
        // Campaign and arrival checks count every company this president holds. A company with no
        // president counts only itself.
        var playerCompanyIds = company.PresidentId is { } presidentId ? state.Companies
            .Where(candidate => candidate.PresidentId == presidentId)
            .Select(candidate => candidate.Id).ToHashSet() : [company.Id];
        // Campaigns that hold a slot for any of this player's companies. Any non-empty result
        // skips the campaign branch.
        var activeCampaigns = state.Requests.Items.Where(request =>
            playerCompanyIds.Contains(request.CompanyId) &&
            request.IsCampaign &&
            request.OccupiesSlot).ToList();
        // Counts every request of the player that ever arrived, whatever its status now, so
        // finished requests still shape the campaign/single alternation.
        var arrivedCount = state.Requests.Items.Count(request =>
            playerCompanyIds.Contains(request.CompanyId) &&
            request.ArrivalSequence > 0);
        // A campaign is only tried when this player has an even number of arrived requests,
        // counted across all their companies, and has no campaign holding a slot. Counts of 0, 2,
        // 4 offer campaigns first, and odd counts go straight to single requests.
        if (arrivedCount % 2 == 0 && activeCampaigns.Count < 1)
        {
            // When a campaign is active the branch above is skipped, so this set is always empty
            // here. The skip of active kinds only has an effect if the one-campaign limit is
            // raised.
            var activeKinds = activeCampaigns
                .Select(request => request.CampaignKind)
                .ToHashSet();
            // The sign bit is masked off first so the modulo is never negative. The campaign
            // search then starts at a seed-chosen kind and wraps through all ten kinds
            // (preferences 0..9).
            var preferredStart = (seed & int.MaxValue) % 10;
            // Example: preferredStart 7 tries preferences 7, 8, 9, 0, 1 and so on up to 6. The
            // first creator that returns a request wins.
            for (var offset = 0; offset < 10; offset++)
            {
                // The modulo wraps the offset back into 0 to 9.
                var preferred = (preferredStart + offset) % 10;
                // Maps 0 to 9 onto the ten campaign kinds in the fixed order of
                // CampaignKindForPreference.
                var campaignKind = CampaignKindForPreference(preferred);
                if (activeKinds.Contains(campaignKind))
                    continue;
                // Campaign creators may consume random numbers even when they return null, so a
                // failed attempt shifts the later picks for this seed.
                var campaign = CreateCampaign(
                    state,
                    company,
                    cities,
                    month,
                    random,
                    preferred);
                if (campaign is not null)
                    return campaign;
            }
        }
        // At least two open cities are needed for a single request, so origin and destination
        // always differ.
        if (cities.Count < 2)
            return null;
        // The origin is picked uniformly among the open cities sorted by name.
        var origin = cities[random.Next(cities.Count)];
        // Cities are compared by id, so the destination always differs from the origin.
        var candidates = cities
            .Where(city => city.Id != origin.Id)
            .ToList();
        // This guard returns null if no other city remains.
        if (candidates.Count == 0)
            return null;
        // The destination is picked uniformly from the remaining cities.
        var destination = candidates[random.Next(candidates.Count)];
        // Casting the masked seed modulo 3 relies on the first three RailwayRequestKind values
        // being the single-request kinds. Anything other than VipExpress or SpecialFreight falls
        // back to a connection request.
        var kind = (RailwayRequestKind)((seed & int.MaxValue) % 3);
        // The offer starts its 24-month window now. RewardChoices is built for the rolled kind and
        // is replaced if the request falls back to a connection request.
        var request = new RailwayRequest
        {
            CompanyId = company.Id,
            Kind = kind,
            OriginCityId = origin.Id,
            DestinationCityId = destination.Id,
            OriginLocation = origin.Location,
            DestinationLocation = destination.Location,
            OriginName = origin.Name,
            DestinationName = destination.Name,
            OfferedAtMonth = month,
            OfferExpiresAtMonth = month + OfferLifetimeMonths,
            RewardChoices = CreateRewards(kind)
        };
        // Both the kind and the campaign start come from the same masked seed, so they are linked.
        // Example: masked seed 25 gives campaign start 5 and kind value 1.
        switch (kind)
        {
            // The VIP express branch needs a free VIP standing at the origin city.
            case RailwayRequestKind.VipExpress:
                // If no VIP is free at the origin, the request falls back to a connection request
                // instead of failing.
                var vip = GetAvailableVip(state, origin, random);
                // GetAvailableVip may already have added new traveller records while searching,
                // even when this fallback is taken.
                if (vip is null)
                    return CreateConnectionRequest(request);
                // Express makes ProcessTrainStop board this request only when the route's next
                // stop is its destination.
                request.VipName = vip.Name;
                request.Express = true;
                request.Sender = "The Railway Liaison Office";
                request.Title = $"Express passage for {vip.Name}";
                request.Description =
                    DescribeDirectJourney(vip.Name, origin, destination);
                // The VIP is claimed at generation time. Other offers cannot reuse them while this
                // offer is pending.
                vip.ActiveRequestId = request.Id;
                break;
            // Special freight needs a crate quantity and one of four resources, and does not use
            // the local economy.
            case RailwayRequestKind.SpecialFreight:
                // The crate quantity is 4 to 8 inclusive.
                request.Quantity = 4 + random.Next(5);
                // Each of the four resources is equally likely. The pick is the next random draw
                // after the quantity.
                request.CargoResource = new[]
                {
                    ResourceType.Goods,
                    ResourceType.Coal,
                    ResourceType.Oil,
                    ResourceType.Steel
                }[random.Next(4)];
                request.Sender = "War Department";
                request.Title = "Priority government consignment";
                // The resource name is lower-cased to fit into the sentence, for example Steel
                // becomes "steel".
                request.Description =
                    $"Carry {request.Quantity} crates of reserved " +
                    $"{request.CargoResource.ToString()!.ToLowerInvariant()} from {origin.Name} " +
                    $"to {destination.Name}. This consignment does not use local supply or demand.";
                break;
            default:
                // Any kind value other than VipExpress or SpecialFreight becomes a passenger
                // connection between the two cities.
                return CreateConnectionRequest(request);
        }
        // The completed single request. Advance gives it an arrival sequence and adds it to Items.
        return request;
    }

    /// <summary>
    /// Fixed mapping from search position to campaign kind. Any value outside 0 to 8, including 9,
    /// yields InvestorTour.
    /// </summary>
    private static RailwayRequestCampaignKind CampaignKindForPreference(
        int preference) =>
        preference switch
        {
            0 => RailwayRequestCampaignKind.FrontierDevelopment,
            1 => RailwayRequestCampaignKind.IndustrialCommission,
            2 => RailwayRequestCampaignKind.MunicipalRailwayCampaign,
            3 => RailwayRequestCampaignKind.WarDepartmentMobilisation,
            4 => RailwayRequestCampaignKind.GreatExhibition,
            5 => RailwayRequestCampaignKind.PortExportCharter,
            6 => RailwayRequestCampaignKind.RoyalMailFranchise,
            7 => RailwayRequestCampaignKind.PassengerExcursion,
            8 => RailwayRequestCampaignKind.IndustrialEmergency,
            _ => RailwayRequestCampaignKind.InvestorTour
        };

    /// <summary>
    /// Builds step 1 of the campaign chosen by preferred, or returns null when the world cannot
    /// support it. Preference 0 needs a territory slot. Every other preference needs the company's
    /// headquarters to be among the open cities passed in as sites, plus whatever sites its kind
    /// requires.
    /// </summary>
    private static RailwayRequest? CreateCampaign(
        GameState state,
        Company company,
        IReadOnlyList<City> sites,
        int month,
        Random random,
        int preferred)
    {
        // Preference 0 is the frontier survey. It needs territory expansion and at least one
        // available slot, and never falls through to the other campaign kinds.
        if (preferred == 0 && state.TerritoryExpansion.Enabled)
        {
            // Only slots that the territory preview marks Available are candidates for the survey.
            var available = TerritoryExpansionService.GetPreviews(state)
                .Where(item => item.Available)
                .ToList();
            // When no slot is available, the code falls to the preferred == 0 return below and
            // yields null.
            if (available.Count > 0)
            {
                // The slot is chosen with the shared seeded Random, so the same seed surveys the
                // same slot.
                var frontier = available[random.Next(available.Count)];
                // The direction is only used in the text. Example: slot X -1, Y 2 gives
                // "south-west".
                var direction = GetSurveyDirection(frontier.Slot);
                // The survey stage has no city endpoints. HasAvailableEndpoints skips it, and
                // CheckNonTrainCompletion finishes it once the matching slot is purchased.
                var survey = new RailwayRequest
                {
                    CompanyId = company.Id,
                    CampaignId = Guid.NewGuid(),
                    CampaignKind = RailwayRequestCampaignKind.FrontierDevelopment,
                    CampaignTitle = "Frontier Development",
                    CampaignStep = 1,
                    CampaignTotalSteps = 3,
                    Kind = RailwayRequestKind.SurveyTerritory,
                    Sender = "Royal Geographical Society",
                    Title = $"Survey the marked {direction} approaches",
                    Description =
                        $"Reports suggest viable land and settlements beyond the {direction} edge of the known map. Survey the territory whose plaque is marked REQUEST.",
                    TerritoryX = frontier.Slot.X,
                    TerritoryY = frontier.Slot.Y,
                    OfferedAtMonth = month,
                    OfferExpiresAtMonth = month + OfferLifetimeMonths,
                    RewardChoices =
                    [
                        new RequestReward
                        {
                            // This is the only reward list in the service that offers personal
                            // cash. All campaign stages after it use CreateCampaignRewards.
                            Kind = RequestRewardKind.PersonalCash,
                            Amount = 250m,
                            Label = "£250 personal cash"
                        },
                        new RequestReward
                        {
                            Kind = RequestRewardKind.CompanyCash,
                            Amount = 300m,
                            Label = "£300 company cash"
                        }
                    ]
                };
                return survey;
            }
        }
        // Frontier Development never falls through to other kinds, even if territory expansion is
        // off.
        if (preferred == 0)
            return null;

        // A headquarters city that is closed this year is missing from sites, so no campaign other
        // than the frontier survey can start.
        var headquartersId = company.HeadquartersCityId;
        var headquarters = sites.FirstOrDefault(city => city.Id == headquartersId);
        if (headquarters is null)
            return null;
        // Preferences 3 to 9 each have a dedicated creator. 1 and 2 fall to the default null and
        // are built inline below.
        RailwayRequest? request = preferred switch
        {
            3 => CreateWarDepartmentCampaign(
                state,
                company,
                sites,
                month,
                random,
                headquarters),
            4 => CreateGreatExhibitionCampaign(
                company,
                sites,
                month,
                random,
                headquarters),
            5 => CreatePortExportCampaign(
                state,
                company,
                sites,
                month,
                random,
                headquarters),
            6 => CreateRoyalMailCampaign(
                company,
                sites,
                month,
                random,
                headquarters),
            7 => CreatePassengerExcursionCampaign(
                state,
                company,
                sites,
                month,
                random,
                headquarters),
            8 => CreateIndustrialEmergencyCampaign(
                state,
                company,
                sites,
                month,
                random,
                headquarters),
            9 => CreateInvestorTourCampaign(
                state,
                company,
                sites,
                month,
                random,
                headquarters),
            _ => null
        };
        // A creator's null result for preferences 3 to 9 is returned as is by the check that
        // follows.
        if (request is not null)
            return request;
        // Preferences 3 to 9 are fully handled by their own creators. Only 1 and 2 continue below.
        if (preferred >= 3)
            return null;

        // The Industrial Commission begins by carrying an inspector from headquarters to an open
        // non-headquarters city that has any factory on its location.
        if (preferred == 1)
        {
            // A city counts as a works site when any factory shares its location, whatever its
            // kind.
            var works = sites
                .Where(city => city.Id != headquarters.Id &&
                               state.World.Factories.Any(factory =>
                                   factory.Location == city.Location))
                .ToList();
            if (works.Count == 0)
                return null;
            // The anchor is kept as CampaignAnchorCityId, and later stages of this campaign return
            // to it.
            var anchor = works[random.Next(works.Count)];
            // This campaign has three stages: the inspector journey, then steel to the works, then
            // the first finished goods to a market.
            var commission = CreateCampaignShell(
                company,
                "Industrial Commission",
                RailwayRequestCampaignKind.IndustrialCommission,
                month,
                headquarters,
                anchor,
                3);
            // The VIP's name is tied to the anchor city, so a second campaign aimed at the same
            // works reuses the same traveller record.
            ConfigureVipStage(
                state,
                commission,
                headquarters,
                anchor,
                $"Inspector for {anchor.Name}");
            commission.Sender = "Board of Trade";
            commission.Title = $"Carry an inspector to {anchor.Name}";
            commission.Description =
                DescribeDirectJourney(
                    "the Board of Trade inspector",
                    headquarters,
                    anchor) +
                " The works cannot proceed to its supply trial until the inspection is complete.";
            // Step 1 pays £500 company cash or +£2 share price.
            commission.RewardChoices = CreateCampaignRewards(500m, 2m);
            return commission;
        }

        if (preferred != 2)
            return null;
        // The municipal campaign targets only towns that are not yet linked. A town counts as
        // linked when it has both a company station and a company track path to headquarters.
        var sparse = sites
            .Where(city => city.Id != headquarters.Id &&
                           !IsCompanyConnectedTo(state, company, headquarters, city))
            .ToList();
        // When every other open town is already linked, there is nothing to build and no campaign
        // is offered.
        if (sparse.Count == 0)
            return null;
        // The target town is picked at random among those not yet linked.
        var destination = sparse[random.Next(sparse.Count)];
        // The three municipal stages are: build the link, run a passenger service, and carry the
        // mayor back to headquarters.
        var municipal = CreateCampaignShell(
            company,
            "Municipal Railway Campaign",
            RailwayRequestCampaignKind.MunicipalRailwayCampaign,
            month,
            headquarters,
            destination,
            3);
        // The first stage pays a £600 grant on acceptance and rewards £1,200 cash or +£5 share
        // price when completed. The grant is forgiven if the stage completes.
        ConfigureConnectionStage(
            municipal,
            headquarters,
            destination,
            600m,
            1_200m,
            5m);
        // The committee and title text name the destination town.
        municipal.Sender = $"{destination.Name} Railway Committee";
        municipal.Title = $"Connect {destination.Name} to your railway";
        municipal.Description =
            $"Build a continuous company railway from {headquarters.Name} to {destination.Name} and construct a company station at {destination.Name}. A £600 construction grant is paid on acceptance and must be repaid if this stage is abandoned or expires.";
        return municipal;
    }

    /// <summary>
    /// Five-stage campaign: coal from headquarters to a steel works, steel from works to an
    /// arsenal, an inspector to the arsenal, stores from arsenal to a garrison, and a quartermaster
    /// back to the works. Returns null unless open sites include both a steel-producing works and a
    /// processor site other than headquarters.
    /// </summary>
    private static RailwayRequest? CreateWarDepartmentCampaign(
        GameState state,
        Company company,
        IReadOnlyList<City> sites,
        int month,
        Random random,
        City headquarters)
    {
        // Works sites are cities other than headquarters with a factory whose output is steel.
        var works = FactorySites(
                state,
                sites,
                factory => factory.OutputResource == ResourceType.Steel,
                headquarters.Id)
            .ToList();
        // Arsenal candidates are cities other than headquarters with a processor factory. A city
        // can be both a works and an arsenal.
        var arsenals = FactorySites(
                state,
                sites,
                factory => factory.Kind == FactoryKind.Processor,
                headquarters.Id)
            .ToList();
        // Both lists must be non-empty before any random draw is spent on picking.
        if (works.Count == 0 || arsenals.Count == 0)
            return null;
        // The works city is picked uniformly from the steel sites.
        var worksCity = works[random.Next(works.Count)];
        // If no other arsenal exists, the works city doubles as the arsenal.
        var arsenal = arsenals
            .Where(city => city.Id != worksCity.Id)
            .OrderBy(_ => random.Next()).FirstOrDefault() ?? worksCity;
        // A port other than the arsenal is preferred for the garrison. Otherwise any other open
        // site is used, which may be headquarters or the works city.
        var garrison = sites
            .Where(city => city.Id != arsenal.Id &&
                           city.Role == EconomicRole.Port)
            .OrderBy(_ => random.Next()).FirstOrDefault() ??
            sites.Where(city => city.Id != arsenal.Id)
                .OrderBy(_ => random.Next()).FirstOrDefault();
        // Null only when the arsenal is the only open site.
        if (garrison is null)
            return null;
        // The works city is the anchor. Arsenal and garrison are stored as secondary and tertiary
        // ids, and AdvanceWarDepartmentCampaign reads them back.
        var request = CreateCampaignShell(
            company,
            "War Department Mobilisation",
            RailwayRequestCampaignKind.WarDepartmentMobilisation,
            month,
            headquarters,
            worksCity,
            5);
        // These ids are resolved again at each stage. If a city disappears, the campaign ends
        // early.
        request.CampaignSecondaryCityId = arsenal.Id;
        request.CampaignTertiaryCityId = garrison.Id;
        // Stage 1 carries 8 coal from headquarters to the works and rewards £700 or +£3.
        ConfigureFreightStage(
            request,
            headquarters,
            worksCity,
            ResourceType.Coal,
            8,
            700m,
            3m);
        request.Sender = "War Department";
        request.Title = $"Fuel the mobilisation at {worksCity.Name}";
        request.Description =
            $"Carry 8 wagons of reserved coal from {headquarters.Name} to {worksCity.Name}. The military consignment does not use local supply or demand.";
        return request;
    }

    /// <summary>
    /// Four-stage campaign: exhibits from headquarters to a non-port city, the commissioner there,
    /// an opening passenger excursion, and the commissioner's return.
    /// </summary>
    private static RailwayRequest? CreateGreatExhibitionCampaign(
        Company company,
        IReadOnlyList<City> sites,
        int month,
        Random random,
        City headquarters)
    {
        // Any open non-port city other than headquarters can host the exhibition.
        var destinations = sites
            .Where(city => city.Id != headquarters.Id && city.Role != EconomicRole.Port)
            .ToList();
        if (destinations.Count == 0)
            return null;
        var destination = destinations[random.Next(destinations.Count)];
        // The destination is the anchor that every later stage of this campaign reuses.
        var request = CreateCampaignShell(
            company,
            "Great Exhibition",
            RailwayRequestCampaignKind.GreatExhibition,
            month,
            headquarters,
            destination,
            4);
        // Stage 1 carries 8 goods from headquarters to the destination and rewards £700 or +£3.
        ConfigureFreightStage(
            request,
            headquarters,
            destination,
            ResourceType.Goods,
            8,
            700m,
            3m);
        request.Sender = "Royal Commission for the Exhibition";
        request.Title = $"Deliver exhibits to {destination.Name}";
        request.Description =
            $"Carry 8 crates of reserved exhibits from {headquarters.Name} to {destination.Name}. The exhibits do not use local supply or demand.";
        return request;
    }

    /// <summary>
    /// Four-stage campaign: the works' input from headquarters to a processor works, its output to
    /// a port, and an export agent to the port and back. Needs at least one port and one processor
    /// site other than headquarters.
    /// </summary>
    private static RailwayRequest? CreatePortExportCampaign(
        GameState state,
        Company company,
        IReadOnlyList<City> sites,
        int month,
        Random random,
        City headquarters)
    {
        // Port candidates exclude headquarters, even if headquarters is itself a port.
        var ports = sites
            .Where(city => city.Role == EconomicRole.Port &&
                           city.Id != headquarters.Id)
            .ToList();
        // Processor sites other than headquarters are the export works.
        var works = FactorySites(
                state,
                sites,
                factory => factory.Kind == FactoryKind.Processor,
                headquarters.Id)
            .ToList();
        if (ports.Count == 0 || works.Count == 0)
            return null;
        // The works is drawn before the port, which fixes the order in which this seed's random
        // numbers are used.
        var worksCity = works[random.Next(works.Count)];
        var port = ports[random.Next(ports.Count)];
        // FactoryAt takes the first factory at the works' location. With no factory found, the
        // cargo falls back to Goods.
        var factory = FactoryAt(state, worksCity);
        var request = CreateCampaignShell(
            company,
            "Port Export Charter",
            RailwayRequestCampaignKind.PortExportCharter,
            month,
            headquarters,
            worksCity,
            4);
        // The port is kept as the secondary city for the later stages.
        request.CampaignSecondaryCityId = port.Id;
        // Stage 1 carries 8 of the works' primary input from headquarters to the works and rewards
        // £700 or +£3.
        ConfigureFreightStage(
            request,
            headquarters,
            worksCity,
            factory?.PrimaryInput ?? ResourceType.Goods,
            8,
            700m,
            3m);
        request.Sender = $"{port.Name} Export Board";
        request.Title = $"Supply the export works at {worksCity.Name}";
        request.Description =
            $"Carry 8 wagons of reserved {FormatResource(factory?.PrimaryInput ?? ResourceType.Goods)} from {headquarters.Name} to {worksCity.Name}. This charter cargo does not use local supply or demand.";
        return request;
    }

    /// <summary>
    /// Five-stage campaign that runs a mail road headquarters → first → second → third →
    /// headquarters, and then brings a surveyor home.
    /// </summary>
    private static RailwayRequest? CreateRoyalMailCampaign(
        Company company,
        IReadOnlyList<City> sites,
        int month,
        Random random,
        City headquarters)
    {
        // Shuffling and then taking three gives three distinct open non-port towns other than
        // headquarters.
        var destinations = sites
            .Where(city =>
                city.Id != headquarters.Id &&
                city.Role != EconomicRole.Port)
            .OrderBy(_ => random.Next())
            .Take(3)
            .ToList();
        // The mail road needs three distinct non-port towns other than headquarters. Fewer than
        // three means no campaign is offered.
        if (destinations.Count < 3)
            return null;
        // The first town is the anchor. The second and third are stored as secondary and tertiary
        // ids.
        var request = CreateCampaignShell(
            company,
            "Royal Mail Franchise",
            RailwayRequestCampaignKind.RoyalMailFranchise,
            month,
            headquarters,
            destinations[0],
            5);
        // These ids are resolved at each stage. If any one disappears, the campaign ends.
        request.CampaignSecondaryCityId = destinations[1].Id;
        request.CampaignTertiaryCityId = destinations[2].Id;
        // Stage 1 carries 4 goods as mail from headquarters to the first town and rewards £650 or
        // +£3.
        ConfigureFreightStage(
            request,
            headquarters,
            destinations[0],
            ResourceType.Goods,
            4,
            650m,
            3m);
        request.Sender = "General Post Office";
        request.Title = $"Open the mail road to {destinations[0].Name}";
        request.Description =
            $"Carry 4 bags of reserved mail from {headquarters.Name} to {destinations[0].Name}. Mail is represented by special goods and does not use local supply or demand.";
        return request;
    }

    /// <summary>
    /// Four-stage campaign: an organiser to the destination, an excursion there, an excursion back,
    /// and the organiser's return.
    /// </summary>
    private static RailwayRequest? CreatePassengerExcursionCampaign(
        GameState state,
        Company company,
        IReadOnlyList<City> sites,
        int month,
        Random random,
        City headquarters)
    {
        // Any open non-port city other than headquarters can be the destination.
        var destinations = sites
            .Where(city => city.Id != headquarters.Id &&
                           city.Role != EconomicRole.Port)
            .ToList();
        if (destinations.Count == 0)
            return null;
        var destination = destinations[random.Next(destinations.Count)];
        // The destination is the anchor for the whole campaign.
        var request = CreateCampaignShell(
            company,
            "Passenger Excursion",
            RailwayRequestCampaignKind.PassengerExcursion,
            month,
            headquarters,
            destination,
            4);
        // Stage 1 is a VIP journey from headquarters to the destination. It must be direct,
        // because ConfigureVipStage sets Express.
        ConfigureVipStage(
            state,
            request,
            headquarters,
            destination,
            $"Excursion organiser for {destination.Name}");
        request.Sender = $"{destination.Name} Excursion Committee";
        request.Title = $"Inspect the excursion route to {destination.Name}";
        request.Description =
            DescribeDirectJourney(
                "the excursion organiser",
                headquarters,
                destination);
        // ConfigureVipStage sets no rewards, so they are assigned here: £650 or +£3.
        request.RewardChoices = CreateCampaignRewards(650m, 3m);
        return request;
    }

    /// <summary>
    /// Three-stage campaign: an engineer to a processor works, its input rushed in, and its output
    /// cleared back to headquarters.
    /// </summary>
    private static RailwayRequest? CreateIndustrialEmergencyCampaign(
        GameState state,
        Company company,
        IReadOnlyList<City> sites,
        int month,
        Random random,
        City headquarters)
    {
        // Only open cities other than headquarters with a processor factory qualify.
        var processorSites = FactorySites(
                state,
                sites,
                factory => factory.Kind == FactoryKind.Processor,
                headquarters.Id)
            .ToList();
        if (processorSites.Count == 0)
            return null;
        // The works is picked uniformly from those processor sites.
        var worksCity = processorSites[random.Next(processorSites.Count)];
        // Three steps, with the works as the anchor.
        var request = CreateCampaignShell(
            company,
            "Industrial Emergency",
            RailwayRequestCampaignKind.IndustrialEmergency,
            month,
            headquarters,
            worksCity,
            3);
        // Stage 1 is the direct engineer journey from headquarters to the works.
        ConfigureVipStage(
            state,
            request,
            headquarters,
            worksCity,
            $"Emergency engineer for {worksCity.Name}");
        request.Sender = $"Managers of {worksCity.Name}";
        request.Title = $"Rush an engineer to {worksCity.Name}";
        request.Description =
            DescribeDirectJourney(
                "the emergency engineer",
                headquarters,
                worksCity);
        request.RewardChoices = CreateCampaignRewards(700m, 3m);
        return request;
    }

    /// <summary>
    /// Four-stage campaign: investors to a works, a sample of its output to a market, the investors
    /// to that market, and their return to headquarters.
    /// </summary>
    private static RailwayRequest? CreateInvestorTourCampaign(
        GameState state,
        Company company,
        IReadOnlyList<City> sites,
        int month,
        Random random,
        City headquarters)
    {
        // Any factory of any kind qualifies, as long as its city is not headquarters.
        var works = FactorySites(
                state,
                sites,
                _ => true,
                headquarters.Id)
            .ToList();
        if (works.Count == 0)
            return null;
        // The works is picked uniformly from those sites.
        var worksCity = works[random.Next(works.Count)];
        // The market is any other open site and may be headquarters itself. The fallback to
        // headquarters applies only when the works is the sole open site.
        var secondary = sites
            .Where(city => city.Id != worksCity.Id)
            .OrderBy(_ => random.Next()).FirstOrDefault() ?? headquarters;
        // Four steps, with the works as the anchor.
        var request = CreateCampaignShell(
            company,
            "Investor Tour",
            RailwayRequestCampaignKind.InvestorTour,
            month,
            headquarters,
            worksCity,
            4);
        // The market is stored as the secondary city for stages 2 to 4.
        request.CampaignSecondaryCityId = secondary.Id;
        ConfigureVipStage(
            state,
            request,
            headquarters,
            worksCity,
            $"Railway investors for {worksCity.Name}");
        request.Sender = "Railway Exchange";
        request.Title = $"Show investors the railway to {worksCity.Name}";
        request.Description =
            DescribeDirectJourney(
                "the visiting investors",
                headquarters,
                worksCity);
        request.RewardChoices = CreateCampaignRewards(600m, 4m);
        return request;
    }

    /// <summary>
    /// Creates step 1 of a campaign with a new campaign id, an offer window starting now, and
    /// endpoints from origin to anchor. Kind, cargo, sender, text and rewards are left for the
    /// caller, which sets them through a Configure*Stage helper.
    /// </summary>
    private static RailwayRequest CreateCampaignShell(
        Company company,
        string title,
        RailwayRequestCampaignKind kind,
        int month,
        City origin,
        City anchor,
        int totalSteps = 3) =>
        new()
        {
            CompanyId = company.Id,
            CampaignId = Guid.NewGuid(),
            CampaignKind = kind,
            CampaignTitle = title,
            CampaignStep = 1,
            CampaignTotalSteps = totalSteps,
            CampaignAnchorCityId = anchor.Id,
            OriginCityId = origin.Id,
            OriginLocation = origin.Location,
            OriginName = origin.Name,
            DestinationCityId = anchor.Id,
            DestinationLocation = anchor.Location,
            DestinationName = anchor.Name,
            OfferedAtMonth = month,
            OfferExpiresAtMonth = month + OfferLifetimeMonths
        };

    /// <summary>
    /// Called by Claim after a stage is claimed while steps remain. It sets up the next stage on
    /// the same request and returns false if the campaign cannot continue, in which case Claim
    /// closes it as a plain claim.
    /// </summary>
    private static bool AdvanceCampaignStage(
        GameState state,
        Company company,
        RailwayRequest request)
    {
        // Headquarters is looked up among all world cities here, not only open ones as at
        // creation.
        var headquartersId = company.HeadquartersCityId;
        // A company whose headquarters city no longer exists cannot continue any campaign.
        var headquarters = state.World.Cities
            .FirstOrDefault(city => city.Id == headquartersId);
        if (headquarters is null)
            return false;
        // Each kind has its own stage script. A kind not listed returns false and ends the
        // campaign.
        return request.CampaignKind switch
        {
            RailwayRequestCampaignKind.FrontierDevelopment =>
                AdvanceFrontierCampaign(state, request, headquarters),
            RailwayRequestCampaignKind.IndustrialCommission =>
                AdvanceIndustrialCampaign(state, request, headquarters),
            RailwayRequestCampaignKind.MunicipalRailwayCampaign =>
                AdvanceMunicipalCampaign(state, request, headquarters),
            RailwayRequestCampaignKind.WarDepartmentMobilisation =>
                AdvanceWarDepartmentCampaign(state, request),
            RailwayRequestCampaignKind.GreatExhibition =>
                AdvanceGreatExhibitionCampaign(state, request, headquarters),
            RailwayRequestCampaignKind.PortExportCharter =>
                AdvancePortExportCampaign(state, request, headquarters),
            RailwayRequestCampaignKind.RoyalMailFranchise =>
                AdvanceRoyalMailCampaign(state, request, headquarters),
            RailwayRequestCampaignKind.PassengerExcursion =>
                AdvancePassengerExcursionCampaign(state, request, headquarters),
            RailwayRequestCampaignKind.IndustrialEmergency =>
                AdvanceIndustrialEmergencyCampaign(state, request, headquarters),
            RailwayRequestCampaignKind.InvestorTour =>
                AdvanceInvestorTourCampaign(state, request, headquarters),
            _ => false
        };
    }

    /// <summary>
    /// Frontier stages: after the survey, connect a newly revealed open town. After that
    /// connection, deliver 8 goods there. Step 3 is the last, so claiming it leads to the
    /// completion bonus.
    /// </summary>
    private static bool AdvanceFrontierCampaign(
        GameState state,
        RailwayRequest request,
        City headquarters)
    {
        // The survey stage stored only territory coordinates. The anchor town is chosen now from
        // the surveyed land.
        if (request.CampaignStep == 1)
        {
            // Without both coordinates the survey target is unknown and the campaign stops.
            if (request.TerritoryX is not { } x ||
                request.TerritoryY is not { } y)
                return false;
            // The preview's projected land says which map cells the purchased slot covers, and
            // towns on those cells are candidates.
            var preview = TerritoryExpansionService.GetPreview(
                state,
                new TerritorySlot(x, y));
            // Sorting by a hash of the campaign and city ids gives a stable choice for each
            // campaign.
            var destinations = state.World.Cities
                .Where(city => preview.ProjectedLand.Contains(city.Location) &&
                               FactoryInvestmentService.IsCityOpen(
                                   state,
                                   state.World,
                                   city,
                                   state.CurrentYear))
                .OrderBy(city => HashCode.Combine(
                    request.CampaignId,
                    city.Id))
                .ToList();
            // If the surveyed land holds no open town, the campaign ends rather than advancing.
            if (destinations.Count == 0)
                return false;
            // The first city after the hash sort is always taken, so the random generator is not
            // used here.
            var destination = destinations[0];
            // The step is advanced and the old fields reset before the new endpoints and grant are
            // written.
            PrepareNextStage(state, request);
            // The campaign created by the survey had no anchor, so it is set here for step 3 to
            // find.
            request.CampaignAnchorCityId = destination.Id;
            ConfigureConnectionStage(
                request,
                headquarters,
                destination,
                600m,
                1_200m,
                5m);
            request.Sender = "Frontier Development Commission";
            request.Title = $"Connect the newly surveyed {destination.Name}";
            request.Description =
                $"Build a continuous company railway from {headquarters.Name} to {destination.Name} " +
                "and construct a company station there. A £600 construction grant is paid on acceptance " +
                "and must be repaid if this stage is abandoned or expires.";
            return true;
        }
        // Step 2's freight stage needs the anchor from step 1. If that city is gone, the campaign
        // ends.
        if (request.CampaignStep == 2 &&
            GetCampaignAnchor(state, request) is { } anchor)
        {
            // Stage 3 carries 8 goods to the new town and rewards £1,800 or +£8.
            PrepareNextStage(state, request);
            ConfigureFreightStage(
                request,
                headquarters,
                anchor,
                ResourceType.Goods,
                8,
                1_800m,
                8m);
            request.Sender = "Frontier Development Commission";
            request.Title = $"Deliver the first supplies to {anchor.Name}";
            request.Description =
                $"Carry 8 crates of reserved construction goods from {headquarters.Name} to {anchor.Name}. " +
                "The consignment does not use local supply or demand.";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Industrial Commission stages after the inspector: 8 steel from headquarters to the works,
    /// then 10 goods from the works to a market.
    /// </summary>
    private static bool AdvanceIndustrialCampaign(
        GameState state,
        RailwayRequest request,
        City headquarters)
    {
        // The works anchor must still exist for either stage.
        if (GetCampaignAnchor(state, request) is not { } works)
            return false;
        // Step 1 was the inspector journey, so step 2 brings trial steel to the works for £1,100
        // or +£5.
        if (request.CampaignStep == 1)
        {
            PrepareNextStage(state, request);
            ConfigureFreightStage(
                request,
                headquarters,
                works,
                ResourceType.Steel,
                8,
                1_100m,
                5m);
            request.Sender = "Board of Trade";
            request.Title = $"Supply the trial at {works.Name}";
            request.Description =
                $"Carry 8 crates of reserved steel from {headquarters.Name} to {works.Name}. " +
                "This trial consignment does not use local supply or demand.";
            return true;
        }
        // Step 3 ships finished goods from the works to a market city.
        if (request.CampaignStep == 2)
        {
            // The market is any open city other than the works. Headquarters sorts last, so it is
            // used only when no other city is open. Ties are broken by a hash of the campaign and
            // city ids.
            var market = state.World.Cities
                .Where(city => city.Id != works.Id &&
                               FactoryInvestmentService.IsCityOpen(
                                   state,
                                   state.World,
                                   city,
                                   state.CurrentYear))
                .OrderBy(city => city.Id == headquarters.Id ? 1 : 0)
                .ThenBy(city => HashCode.Combine(
                    request.CampaignId,
                    city.Id))
                .FirstOrDefault();
            // No open market means the campaign ends without a third stage.
            if (market is null)
                return false;
            PrepareNextStage(state, request);
            ConfigureFreightStage(
                request,
                works,
                market,
                ResourceType.Goods,
                10,
                1_800m,
                8m);
            request.Sender = "Board of Trade";
            request.Title = $"Carry the first output from {works.Name}";
            request.Description =
                $"Carry 10 crates of reserved finished goods from {works.Name} to {market.Name}. " +
                "This ceremonial first output does not use local supply or demand.";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Municipal stages after the connection: a passenger service from headquarters to the town,
    /// then the mayor's direct journey from the town to headquarters.
    /// </summary>
    private static bool AdvanceMunicipalCampaign(
        GameState state,
        RailwayRequest request,
        City headquarters)
    {
        if (GetCampaignAnchor(state, request) is not { } destination)
            return false;
        // Step 2 uses ConnectLocations, which is not express, so intermediate calls are allowed.
        if (request.CampaignStep == 1)
        {
            PrepareNextStage(state, request);
            // Rewards are £1,300 or +£6. No grant is set, since PrepareNextStage reset it to 0.
            ConfigurePassengerStage(
                request,
                headquarters,
                destination,
                1_300m,
                6m);
            request.Sender = $"{destination.Name} Railway Committee";
            request.Title = $"Inaugurate the {destination.Name} passenger service";
            request.Description =
                $"Have a passenger train call at {headquarters.Name}, then carry on to " +
                $"{destination.Name}. Intermediate station calls are permitted.";
            return true;
        }
        // Step 3 reverses the direction: the mayor starts at the destination and goes to
        // headquarters.
        if (request.CampaignStep == 2)
        {
            PrepareNextStage(state, request);
            // ConfigureVipStage moves the mayor's traveller record to the destination before the
            // offer appears.
            ConfigureVipStage(
                state,
                request,
                destination,
                headquarters,
                $"Mayor of {destination.Name}");
            request.Sender = $"Mayor of {destination.Name}";
            request.Title = $"The mayoral journey from {destination.Name}";
            request.Description =
                DescribeDirectJourney(
                    $"the Mayor of {destination.Name}",
                    destination,
                    headquarters);
            request.RewardChoices = CreateCampaignRewards(1_800m, 8m);
            return true;
        }
        return false;
    }

    /// <summary>
    /// War Department stages 2 to 5 use only the three stored cities, not headquarters. Any one of
    /// them missing ends the campaign.
    /// </summary>
    private static bool AdvanceWarDepartmentCampaign(
        GameState state,
        RailwayRequest request)
    {
        // All three cities are resolved up front, so a missing garrison also stops stage 2.
        if (GetCampaignAnchor(state, request) is not { } works ||
            GetCampaignSecondary(state, request) is not { } arsenal ||
            GetCampaignTertiary(state, request) is not { } garrison)
            return false;
        // Step 2 carries 10 steel from the works to the arsenal for £1,250 or +£6.
        if (request.CampaignStep == 1)
        {
            PrepareNextStage(state, request);
            ConfigureFreightStage(
                request,
                works,
                arsenal,
                ResourceType.Steel,
                10,
                1_250m,
                6m);
            request.Sender = "War Department";
            request.Title = $"Move military steel to {arsenal.Name}";
            request.Description =
                $"Carry 10 wagons of reserved steel from {works.Name} to {arsenal.Name}. " +
                "The military consignment does not use local supply or demand.";
            return true;
        }
        // Step 3 is the inspector's direct journey from the works to the arsenal, for £1,650 or
        // +£8.
        if (request.CampaignStep == 2)
        {
            PrepareNextStage(state, request);
            ConfigureVipStage(
                state,
                request,
                works,
                arsenal,
                $"Ordnance inspector for {arsenal.Name}");
            request.Sender = "War Department";
            request.Title = $"Convey the ordnance inspector to {arsenal.Name}";
            request.Description =
                DescribeDirectJourney("the ordnance inspector", works, arsenal);
            request.RewardChoices = CreateCampaignRewards(1_650m, 8m);
            return true;
        }
        // Step 4 carries 12 goods of stores from the arsenal to the garrison, for £2,100 or +£10.
        if (request.CampaignStep == 3)
        {
            PrepareNextStage(state, request);
            ConfigureFreightStage(
                request,
                arsenal,
                garrison,
                ResourceType.Goods,
                12,
                2_100m,
                10m);
            request.Sender = "War Department";
            request.Title = $"Dispatch the mobilisation stores to {garrison.Name}";
            request.Description =
                $"Carry 12 crates of reserved military stores from {arsenal.Name} to {garrison.Name}. " +
                "The consignment does not use local supply or demand.";
            return true;
        }
        // Step 5, the last of five, brings the quartermaster from the garrison back to the works
        // for £2,800 or +£14.
        if (request.CampaignStep == 4)
        {
            PrepareNextStage(state, request);
            ConfigureVipStage(
                state,
                request,
                garrison,
                works,
                $"War Department quartermaster for {garrison.Name}");
            request.Sender = "War Department";
            request.Title = $"Return the quartermaster from {garrison.Name}";
            request.Description =
                DescribeDirectJourney(
                    "the War Department quartermaster",
                    garrison,
                    works);
            request.RewardChoices = CreateCampaignRewards(2_800m, 14m);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Great Exhibition stages 2 to 4: the commissioner to the destination, a passenger excursion
    /// there, and the commissioner's return.
    /// </summary>
    private static bool AdvanceGreatExhibitionCampaign(
        GameState state,
        RailwayRequest request,
        City headquarters)
    {
        if (GetCampaignAnchor(state, request) is not { } destination)
            return false;
        // Step 2 is the commissioner's direct journey out, for £1,200 or +£6.
        if (request.CampaignStep == 1)
        {
            PrepareNextStage(state, request);
            ConfigureVipStage(
                state,
                request,
                headquarters,
                destination,
                $"Exhibition commissioner for {destination.Name}");
            request.Sender = "Royal Commission for the Exhibition";
            request.Title = $"Convey the commissioner to {destination.Name}";
            request.Description =
                DescribeDirectJourney(
                    "the Exhibition commissioner",
                    headquarters,
                    destination);
            request.RewardChoices = CreateCampaignRewards(1_200m, 6m);
            return true;
        }
        // Step 3 is a non-express passenger run from headquarters to the destination, for £2,000
        // or +£10.
        if (request.CampaignStep == 2)
        {
            PrepareNextStage(state, request);
            ConfigurePassengerStage(
                request,
                headquarters,
                destination,
                2_000m,
                10m);
            request.Sender = "Royal Commission for the Exhibition";
            request.Title = $"Run the opening excursion to {destination.Name}";
            request.Description =
                $"Have a passenger train call at {headquarters.Name}, then carry its visitors " +
                $"to {destination.Name}. Intermediate station calls are permitted.";
            return true;
        }
        // Step 4 reuses the same commissioner name, so the same traveller record is moved to the
        // destination and carried back.
        if (request.CampaignStep == 3)
        {
            PrepareNextStage(state, request);
            ConfigureVipStage(
                state,
                request,
                destination,
                headquarters,
                $"Exhibition commissioner for {destination.Name}");
            request.Sender = "Royal Commission for the Exhibition";
            request.Title = $"Return the commissioner from {destination.Name}";
            request.Description =
                DescribeDirectJourney(
                    "the Exhibition commissioner",
                    destination,
                    headquarters);
            request.RewardChoices = CreateCampaignRewards(2_600m, 13m);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Port Export stages 2 to 4: the works' output to the port, an export agent to the port, and
    /// the agent's return to headquarters.
    /// </summary>
    private static bool AdvancePortExportCampaign(
        GameState state,
        RailwayRequest request,
        City headquarters)
    {
        if (GetCampaignAnchor(state, request) is not { } works ||
            GetCampaignSecondary(state, request) is not { } port)
            return false;
        // The works' factory supplies the output resource for step 2. When there is none, Goods is
        // used.
        var factory = FactoryAt(state, works);
        // Step 2 carries 12 of the output from the works to the port, for £1,350 or +£6.
        if (request.CampaignStep == 1)
        {
            PrepareNextStage(state, request);
            ConfigureFreightStage(
                request,
                works,
                port,
                factory?.OutputResource ?? ResourceType.Goods,
                12,
                1_350m,
                6m);
            request.Sender = $"{port.Name} Export Board";
            request.Title = $"Carry the export order to {port.Name}";
            request.Description =
                $"Carry 12 wagons of reserved {FormatResource(factory?.OutputResource ?? ResourceType.Goods)} " +
                $"from {works.Name} to {port.Name}. The export order does not use local supply or demand.";
            return true;
        }
        // Step 3 is the agent's direct journey from headquarters to the port.
        if (request.CampaignStep == 2)
        {
            PrepareNextStage(state, request);
            ConfigureVipStage(
                state,
                request,
                headquarters,
                port,
                $"Export agent for {port.Name}");
            request.Sender = $"{port.Name} Export Board";
            request.Title = $"Convey the export agent to {port.Name}";
            request.Description =
                DescribeDirectJourney("the export agent", headquarters, port);
            request.RewardChoices = CreateCampaignRewards(1_900m, 9m);
            return true;
        }
        // Step 4 uses the same agent name, so the traveller is moved to the port and carried home.
        if (request.CampaignStep == 3)
        {
            PrepareNextStage(state, request);
            ConfigureVipStage(
                state,
                request,
                port,
                headquarters,
                $"Export agent for {port.Name}");
            request.Sender = $"{port.Name} Export Board";
            request.Title = $"Return the export agent from {port.Name}";
            request.Description =
                DescribeDirectJourney("the export agent", port, headquarters);
            request.RewardChoices = CreateCampaignRewards(2_600m, 13m);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Royal Mail stages 2 to 5 continue the loop through the three stored towns, with growing
    /// loads, and end with a surveyor journey.
    /// </summary>
    private static bool AdvanceRoyalMailCampaign(
        GameState state,
        RailwayRequest request,
        City headquarters)
    {
        if (GetCampaignAnchor(state, request) is not { } first ||
            GetCampaignSecondary(state, request) is not { } second ||
            GetCampaignTertiary(state, request) is not { } third)
            return false;
        // Step 2 carries 6 mail from the first town to the second.
        if (request.CampaignStep == 1)
        {
            PrepareNextStage(state, request);
            // Rewards are £1,200 or +£6.
            ConfigureFreightStage(request, first, second, ResourceType.Goods, 6, 1_200m, 6m);
            request.Sender = "General Post Office";
            request.Title = $"Extend the mail road to {second.Name}";
            request.Description = $"Carry 6 bags of reserved mail from {first.Name} to {second.Name}. Mail is represented by special goods and does not use local supply or demand.";
            return true;
        }
        if (request.CampaignStep == 2)
        {
            PrepareNextStage(state, request);
            ConfigureFreightStage(request, second, third, ResourceType.Goods, 8, 1_650m, 8m);
            request.Sender = "General Post Office";
            request.Title = $"Complete the cross-country mail road to {third.Name}";
            request.Description = $"Carry 8 bags of reserved mail from {second.Name} to {third.Name}. Mail is represented by special goods and does not use local supply or demand.";
            return true;
        }
        // Step 4 closes the loop from the third town back to headquarters with 10 bags.
        if (request.CampaignStep == 3)
        {
            PrepareNextStage(state, request);
            ConfigureFreightStage(request, third, headquarters, ResourceType.Goods, 10, 2_100m, 10m);
            request.Sender = "General Post Office";
            request.Title = $"Bring the return mail from {third.Name}";
            request.Description = $"Carry 10 bags of reserved mail from {third.Name} to {headquarters.Name}. Mail is represented by special goods and does not use local supply or demand.";
            return true;
        }
        // Step 5, the last of five, is a direct VIP journey from the third town to headquarters.
        if (request.CampaignStep == 4)
        {
            PrepareNextStage(state, request);
            ConfigureVipStage(state, request, third, headquarters, $"Mail surveyor for {third.Name}");
            request.Sender = "General Post Office";
            request.Title = $"Return the mail surveyor from {third.Name}";
            request.Description = DescribeDirectJourney("the mail surveyor", third, headquarters);
            request.RewardChoices = CreateCampaignRewards(2_800m, 14m);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Passenger Excursion stages 2 to 4: an outbound excursion, a return excursion, and the
    /// organiser's journey home.
    /// </summary>
    private static bool AdvancePassengerExcursionCampaign(
        GameState state,
        RailwayRequest request,
        City headquarters)
    {
        if (GetCampaignAnchor(state, request) is not { } destination)
            return false;
        // Step 2 runs headquarters to the destination without the express rule.
        if (request.CampaignStep == 1)
        {
            PrepareNextStage(state, request);
            ConfigurePassengerStage(request, headquarters, destination, 1_350m, 7m);
            request.Sender = $"{destination.Name} Excursion Committee";
            request.Title = $"Run the public excursion to {destination.Name}";
            request.Description =
                $"Have a passenger train call at {headquarters.Name}, then carry its excursionists " +
                $"to {destination.Name}. Intermediate station calls are permitted.";
            return true;
        }
        // Step 3 runs the same pair in reverse, so the origin is now the destination city.
        if (request.CampaignStep == 2)
        {
            PrepareNextStage(state, request);
            ConfigurePassengerStage(request, destination, headquarters, 1_900m, 9m);
            request.Sender = $"{destination.Name} Excursion Committee";
            request.Title = $"Prove the return excursion from {destination.Name}";
            request.Description =
                $"Have a passenger train call at {destination.Name}, then carry its excursionists " +
                $"back to {headquarters.Name}. Intermediate station calls are permitted.";
            return true;
        }
        // Step 4 reuses the organiser's name from step 1, so the same traveller is moved back to
        // the destination.
        if (request.CampaignStep == 3)
        {
            PrepareNextStage(state, request);
            ConfigureVipStage(
                state,
                request,
                destination,
                headquarters,
                $"Excursion organiser for {destination.Name}");
            request.Sender = $"{destination.Name} Excursion Committee";
            request.Title = $"Bring the organiser home from {destination.Name}";
            request.Description =
                DescribeDirectJourney("the excursion organiser", destination, headquarters);
            request.RewardChoices = CreateCampaignRewards(2_600m, 13m);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Industrial Emergency stages 2 and 3: the works' primary input from headquarters, then its
    /// output back to headquarters.
    /// </summary>
    private static bool AdvanceIndustrialEmergencyCampaign(
        GameState state,
        RailwayRequest request,
        City headquarters)
    {
        // This campaign needs a factory at the works for its input and output resources. Without
        // one, it stops.
        if (GetCampaignAnchor(state, request) is not { } works ||
            FactoryAt(state, works) is not { } factory)
            return false;
        // Step 2 carries 10 of the factory's primary input, for £1,300 or +£6.
        if (request.CampaignStep == 1)
        {
            PrepareNextStage(state, request);
            ConfigureFreightStage(
                request,
                headquarters,
                works,
                factory.PrimaryInput,
                10,
                1_300m,
                6m);
            request.Sender = $"Managers of {works.Name}";
            request.Title = $"Rush emergency {FormatResource(factory.PrimaryInput)} to {works.Name}";
            request.Description =
                $"Carry 10 wagons of reserved {FormatResource(factory.PrimaryInput)} " +
                $"from {headquarters.Name} to {works.Name}. The emergency load does not use local supply or demand.";
            return true;
        }
        // Step 3, the last of three, clears 12 of the output from the works to headquarters for
        // £2,000 or +£10.
        if (request.CampaignStep == 2)
        {
            PrepareNextStage(state, request);
            ConfigureFreightStage(
                request,
                works,
                headquarters,
                factory.OutputResource,
                12,
                2_000m,
                10m);
            request.Sender = $"Managers of {works.Name}";
            request.Title = $"Clear the recovered output from {works.Name}";
            request.Description =
                $"Carry 12 wagons of reserved {FormatResource(factory.OutputResource)} " +
                $"from {works.Name} to {headquarters.Name}. The recovery load does not use local supply or demand.";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Investor Tour stages 2 to 4: a sample of the works' output to the market, the investors to
    /// the market, and their return to headquarters.
    /// </summary>
    private static bool AdvanceInvestorTourCampaign(
        GameState state,
        RailwayRequest request,
        City headquarters)
    {
        if (GetCampaignAnchor(state, request) is not { } works ||
            GetCampaignSecondary(state, request) is not { } market)
            return false;
        // The output falls back to Goods if no factory stands at the works.
        var output = FactoryAt(state, works)?.OutputResource ??
                     ResourceType.Goods;
        // Step 2 carries 6 of the output from the works to the market, for £1,250 or +£7.
        if (request.CampaignStep == 1)
        {
            PrepareNextStage(state, request);
            ConfigureFreightStage(
                request,
                works,
                market,
                output,
                6,
                1_250m,
                7m);
            request.Sender = "Railway Exchange";
            request.Title = $"Demonstrate a commercial run to {market.Name}";
            request.Description =
                $"Carry 6 wagons of reserved {FormatResource(output)} from {works.Name} " +
                $"to {market.Name} as a demonstration for the visiting investors. The sample does not use local supply or demand.";
            return true;
        }
        // Step 3 is a direct VIP journey from the works to the market.
        if (request.CampaignStep == 2)
        {
            PrepareNextStage(state, request);
            ConfigureVipStage(
                state,
                request,
                works,
                market,
                $"Railway investors for {works.Name}");
            request.Sender = "Railway Exchange";
            request.Title = $"Let the investors inspect the market at {market.Name}";
            request.Description =
                DescribeDirectJourney("the visiting investors", works, market);
            request.RewardChoices = CreateCampaignRewards(1_900m, 11m);
            return true;
        }
        // Step 4, the last of four, brings the investors from the market back to headquarters.
        if (request.CampaignStep == 3)
        {
            PrepareNextStage(state, request);
            ConfigureVipStage(
                state,
                request,
                market,
                headquarters,
                $"Railway investors for {works.Name}");
            request.Sender = "Railway Exchange";
            request.Title = $"Return the investors from {market.Name}";
            request.Description =
                DescribeDirectJourney("the visiting investors", market, headquarters);
            request.RewardChoices = CreateCampaignRewards(2_700m, 15m);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Resets every per-stage field so that nothing from the claimed stage leaks into the next. The
    /// grant, train and VIP fields especially must be cleared. Callers then set endpoints and
    /// rewards.
    /// </summary>
    private static void PrepareNextStage(
        GameState state,
        RailwayRequest request)
    {
        // Incremented first. The Advance* method already branched on the old value, and Claim
        // compares the new value with the total the next time a stage is claimed.
        request.CampaignStep++;
        // The stage returns to Offered, so it needs a fresh Accept before any train or world check
        // can complete it.
        request.Status = RailwayRequestStatus.Offered;
        request.Sender = "";
        request.Title = "";
        request.Description = "";
        // Endpoints are cleared so that a stage which forgets to set them shows no cities.
        // HasAvailableEndpoints would then withdraw it.
        request.OriginCityId = null;
        request.DestinationCityId = null;
        request.OriginLocation = null;
        request.DestinationLocation = null;
        request.OriginName = "";
        request.DestinationName = "";
        request.CargoResource = null;
        // Quantity 1 is what HasCapacity and GetReservedCapacity assume for passenger and VIP
        // stages. Freight stages overwrite it.
        request.Quantity = 1;
        request.VipName = null;
        request.Express = false;
        request.AcceptedAtMonth = null;
        request.DeadlineMonth = null;
        request.CompletedAtMonth = null;
        // Any train link from the claimed stage must not carry over. A stale id would count as
        // reserved capacity on that train.
        request.OnboardTrainId = null;
        request.ClaimedRewardIndex = null;
        // Grant fields return to zero. Only ConfigureConnectionStage sets a new GrantAmount, and
        // the grant is paid out only when the stage is accepted.
        request.GrantAmount = 0m;
        request.GrantOutstanding = 0m;
        // The new stage gets its own 24-month offer window from the current month.
        request.OfferedAtMonth = CurrentMonthIndex(state);
        request.OfferExpiresAtMonth = request.OfferedAtMonth + OfferLifetimeMonths;
        // Configure*Stage replaces RewardChoices, so the list is only cleared here for stages that
        // build new rewards.
        request.RewardChoices.Clear();
    }

    /// <summary>
    /// Sets up a ConnectSite stage. It completes in CheckNonTrainCompletion once the company has a
    /// station at the destination and a track path from headquarters.
    /// </summary>
    private static void ConfigureConnectionStage(
        RailwayRequest request,
        City origin,
        City destination,
        decimal grant,
        decimal cashReward,
        decimal shareReward)
    {
        SetEndpoints(request, origin, destination);
        request.Kind = RailwayRequestKind.ConnectSite;
        // Only GrantAmount is set. Accept pays it out and copies it into GrantOutstanding.
        request.GrantAmount = grant;
        request.RewardChoices = CreateCampaignRewards(cashReward, shareReward);
    }

    /// <summary>
    /// Sets up a ConnectLocations stage. It is not express, so a train may call at intermediate
    /// stops before reaching the destination.
    /// </summary>
    private static void ConfigurePassengerStage(
        RailwayRequest request,
        City origin,
        City destination,
        decimal cashReward,
        decimal shareReward)
    {
        SetEndpoints(request, origin, destination);
        // It boards as a special passenger load and reserves 1 unit of capacity.
        request.Kind = RailwayRequestKind.ConnectLocations;
        request.RewardChoices = CreateCampaignRewards(cashReward, shareReward);
    }

    /// <summary>
    /// Sets up a SpecialFreight stage. The quantity is the number of freight capacity units that
    /// HasCapacity requires free before boarding.
    /// </summary>
    private static void ConfigureFreightStage(
        RailwayRequest request,
        City origin,
        City destination,
        ResourceType resource,
        int quantity,
        decimal cashReward,
        decimal shareReward)
    {
        SetEndpoints(request, origin, destination);
        request.Kind = RailwayRequestKind.SpecialFreight;
        request.CargoResource = resource;
        request.Quantity = quantity;
        request.RewardChoices = CreateCampaignRewards(cashReward, shareReward);
    }

    /// <summary>
    /// Sets up an express VIP stage. The caller must then assign RewardChoices, because this helper
    /// leaves the list empty after PrepareNextStage.
    /// </summary>
    private static void ConfigureVipStage(
        GameState state,
        RailwayRequest request,
        City origin,
        City destination,
        string vipName)
    {
        SetEndpoints(request, origin, destination);
        request.Kind = RailwayRequestKind.VipExpress;
        request.Express = true;
        // A campaign VIP is found by name, or created on first use, and then moved to the origin.
        // This lets one named person be reused across stages.
        var traveller = state.Requests.VipTravellers
            .FirstOrDefault(item => item.Name == vipName);
        // A name seen for the first time creates a new traveller record, which is kept in state
        // for later reuse.
        if (traveller is null)
        {
            traveller = new VipTraveller
            {
                Name = vipName,
                CurrentCityId = origin.Id
            };
            state.Requests.VipTravellers.Add(traveller);
        }
        // The traveller is placed at the origin every time, even if the previous stage left them
        // elsewhere.
        traveller.CurrentCityId = origin.Id;
        traveller.ActiveRequestId = request.Id;
        // The request stores the traveller's name, and ReleaseVip later finds the traveller by
        // this name.
        request.VipName = traveller.Name;
    }

    /// <summary>
    /// Copies id, location and display name for both ends. StopMatches and IsEndpointAvailable use
    /// the id and location, and the text uses the names.
    /// </summary>
    private static void SetEndpoints(
        RailwayRequest request,
        City origin,
        City destination)
    {
        request.OriginCityId = origin.Id;
        request.OriginLocation = origin.Location;
        request.OriginName = origin.Name;
        request.DestinationCityId = destination.Id;
        request.DestinationLocation = destination.Location;
        request.DestinationName = destination.Name;
    }

    /// <summary>
    /// Looks through all world cities, not just open ones. Returns null when no anchor id is set or
    /// the city no longer exists.
    /// </summary>
    private static City? GetCampaignAnchor(
        GameState state,
        RailwayRequest request) =>
        request.CampaignAnchorCityId is { } anchorId
            ? state.World.Cities.FirstOrDefault(
                city => city.Id == anchorId)
            : null;

    /// <summary>
    /// Same lookup for the secondary campaign city, used by War Department, Port Export, Royal Mail
    /// and Investor Tour.
    /// </summary>
    private static City? GetCampaignSecondary(
        GameState state,
        RailwayRequest request) =>
        request.CampaignSecondaryCityId is { } cityId
            ? state.World.Cities.FirstOrDefault(city => city.Id == cityId)
            : null;

    /// <summary>
    /// Same lookup for the tertiary city, used by War Department and Royal Mail.
    /// </summary>
    private static City? GetCampaignTertiary(
        GameState state,
        RailwayRequest request) =>
        request.CampaignTertiaryCityId is { } cityId
            ? state.World.Cities.FirstOrDefault(city => city.Id == cityId)
            : null;

    /// <summary>
    /// Returns the candidate sites, minus the excluded city, that have at least one factory on
    /// their location matching the predicate.
    /// </summary>
    private static List<City> FactorySites(
        GameState state,
        IReadOnlyList<City> sites,
        Func<Factory, bool> predicate,
        Guid excludedCityId) =>
        sites.Where(city =>
                city.Id != excludedCityId &&
                state.World.Factories.Any(factory =>
                    factory.Location == city.Location &&
                    predicate(factory)))
            .ToList();

    /// <summary>
    /// Returns the first factory found at the city's location, or null. A city with several
    /// factories yields whichever comes first in the world list.
    /// </summary>
    private static Factory? FactoryAt(GameState state, City city) =>
        state.World.Factories.FirstOrDefault(factory =>
            factory.Location == city.Location);

    /// <summary>
    /// Example: ResourceType.Coal becomes "coal" for use in sentences.
    /// </summary>
    private static string FormatResource(ResourceType resource) =>
        resource.ToString().ToLowerInvariant();

    /// <summary>
    /// Shared text for VIP stages. It states in words the express rule that NextStopMatches
    /// enforces.
    /// </summary>
    private static string DescribeDirectJourney(
        string passenger,
        City origin,
        City destination) =>
        $"Carry {passenger} from {origin.Name} to {destination.Name}. " +
        $"The train must travel to {destination.Name} directly. " +
        "It may pass through other locations without stopping.";

    /// <summary>
    /// A town counts as linked only when the company owns a station on its location and
    /// TrackRouteFinder finds a company path from headquarters. The station check runs first, so no
    /// path search runs when no station exists.
    /// </summary>
    private static bool IsCompanyConnectedTo(
        GameState state,
        Company company,
        City headquarters,
        City destination) =>
        state.Stations.Any(station =>
            station.OwnerCompanyId == company.Id &&
            station.Location == destination.Location) &&
        TrackRouteFinder.FindPath(
            state,
            company.Id,
            headquarters.Location,
            destination.Location) is not null;

    /// <summary>
    /// Campaign stages offer two choices: company cash or a share price rise. N0 formats with the
    /// current culture's grouping, for example £1,200 under English cultures.
    /// </summary>
    private static List<RequestReward> CreateCampaignRewards(
        decimal cash,
        decimal sharePrice) =>
        [
            new RequestReward
            {
                Kind = RequestRewardKind.CompanyCash,
                Amount = cash,
                Label = $"£{cash:N0} company cash"
            },
            new RequestReward
            {
                Kind = RequestRewardKind.SharePrice,
                Amount = sharePrice,
                Label = $"+£{sharePrice:N0} share price"
            }
        ];

    /// <summary>
    /// Turns a request into a passenger link between its existing endpoints and replaces its text
    /// and rewards. It modifies and returns the same object, so the endpoints and offer months set
    /// earlier are kept.
    /// </summary>
    private static RailwayRequest CreateConnectionRequest(
        RailwayRequest request)
    {
        // Also the fallback when no VIP is free and for any other rolled kind.
        request.Kind = RailwayRequestKind.ConnectLocations;
        request.Sender = "Local Railway Committee";
        request.Title = $"A railway link for {request.DestinationName}";
        request.Description =
            $"Have a passenger train call at {request.OriginName}, then carry on to {request.DestinationName}. Intermediate station calls are permitted.";
        request.RewardChoices = CreateRewards(RailwayRequestKind.ConnectLocations);
        return request;
    }

    /// <summary>
    /// Rewards for single requests: £550 company cash for special freight, £450 otherwise, or +£3
    /// share price in both cases.
    /// </summary>
    private static List<RequestReward> CreateRewards(
        RailwayRequestKind kind)
    {
        // Example: a connection request offers "£450 company cash" or "+£3 share price".
        var cash = kind == RailwayRequestKind.SpecialFreight ? 550m : 450m;
        return
        [
            new RequestReward
            {
                Kind = RequestRewardKind.CompanyCash,
                Amount = cash,
                Label = $"£{cash:N0} company cash"
            },
            new RequestReward
            {
                Kind = RequestRewardKind.SharePrice,
                Amount = 3m,
                Label = "+£3 share price"
            }
        ];
    }

    /// <summary>
    /// Builds a compass word from the slot offset. Negative X is west and negative Y is north.
    /// </summary>
    private static string GetSurveyDirection(TerritorySlot slot)
    {
        var horizontal = slot.X switch
        {
            < 0 => "west",
            > 0 => "east",
            _ => ""
        };
        var vertical = slot.Y switch
        {
            < 0 => "north",
            > 0 => "south",
            _ => ""
        };
        // Example: slot (3, -1) gives "north-east", and (0, 2) gives "south". Slot (0, 0) gives an
        // empty string.
        return string.IsNullOrEmpty(horizontal)
            ? vertical
            : string.IsNullOrEmpty(vertical)
                ? horizontal
                : $"{vertical}-{horizontal}";
    }

    /// <summary>
    /// Finds a VIP who is free and standing at the origin. Names are tried in seeded random order,
    /// and any name without a record is created at the origin, which makes it qualify at once.
    /// </summary>
    private static VipTraveller? GetAvailableVip(
        GameState state,
        City origin,
        Random random)
    {
        // The shuffle uses the shared Random, so it shifts every later pick Generate makes with
        // this seed.
        foreach (var name in VipNames.OrderBy(_ => random.Next()))
        {
            var traveller = state.Requests.VipTravellers
                .FirstOrDefault(item => item.Name == name);
            // A newly created record starts at the origin. Records are created only until a
            // qualifying VIP is returned.
            if (traveller is null)
            {
                traveller = new VipTraveller
                {
                    Name = name,
                    CurrentCityId = origin.Id
                };
                state.Requests.VipTravellers.Add(traveller);
            }
            // A VIP tied to another request, or left in another city by an earlier completion, is
            // skipped.
            if (traveller.ActiveRequestId is null &&
                traveller.CurrentCityId == origin.Id)
                return traveller;
        }
        // Null only when all six named VIPs already exist and each is busy or elsewhere.
        return null;
    }

    /// <summary>
    /// The order of checks matters: missing endpoints withdraw first, then a train that is gone is
    /// unset, then a president who has left withdraws, and only then do deadlines expire. Each
    /// request ends up with at most one terminal status per pass.
    /// </summary>
    private static bool ExpireAndWithdraw(GameState state, int month)
    {
        // Set whenever any request is withdrawn, unboarded or expired during this pass.
        var changed = false;
        // Only Offered and Accepted requests are checked. Finishing a request changes its status
        // but not the list, so the enumeration stays valid.
        foreach (var request in state.Requests.Items.Where(item =>
            item.Status is RailwayRequestStatus.Offered or
            RailwayRequestStatus.Accepted))
        {
            // An origin or destination city that is missing or closed this year withdraws the
            // request at once.
            if (!HasAvailableEndpoints(state, request))
            {
                FinishWithoutReward(
                    request,
                    RailwayRequestStatus.Withdrawn,
                    state);
                changed = true;
                continue;
            }
            // A train that no longer exists or has changed company is unset. The request stays
            // Accepted and ProcessTrainStop can board it again at its origin.
            if (request.OnboardTrainId is { } onboardTrainId &&
                !state.CompanyTrains.Any(train =>
                    train.Id == onboardTrainId &&
                    train.CompanyId == request.CompanyId))
            {
                request.OnboardTrainId = null;
                changed = true;
            }
            // A company that is missing or has no president yields a null id. The lookup below
            // then finds nobody, and the request is withdrawn.
            var presidentId = state.Companies
                .FirstOrDefault(item => item.Id == request.CompanyId)?
                .PresidentId;
            // The president must still be a human who is not bankrupt, otherwise the request is
            // withdrawn.
            var president = state.Players
                .FirstOrDefault(item => item.Id == presidentId);
            if (president is not { IsHuman: true, IsBankrupt: false })
            {
                FinishWithoutReward(
                    request,
                    RailwayRequestStatus.Withdrawn,
                    state);
                changed = true;
                continue;
            }
            // The deadline field is picked by status: the offer window for Offered, the delivery
            // deadline for Accepted.
            var deadline = request.Status == RailwayRequestStatus.Offered
                ? request.OfferExpiresAtMonth
                : request.DeadlineMonth;
            // A request expires at the start of its deadline month, using >=.
            if (deadline is not null && month >= deadline)
            {
                FinishWithoutReward(
                    request,
                    RailwayRequestStatus.Expired,
                    state);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// True when both ends of the request resolve to open cities. The survey kind has no city ends
    /// and always passes.
    /// </summary>
    private static bool HasAvailableEndpoints(
        GameState state,
        RailwayRequest request)
    {
        // Survey requests are never withdrawn for missing cities.
        if (request.Kind == RailwayRequestKind.SurveyTerritory)
            return true;
        return IsEndpointAvailable(
                   state,
                   request.OriginCityId,
                   request.OriginLocation) &&
               IsEndpointAvailable(
                   state,
                   request.DestinationCityId,
                   request.DestinationLocation);
    }

    /// <summary>
    /// Resolves an endpoint by id, or by location if there is no id, and requires the city to be
    /// open in the current year.
    /// </summary>
    private static bool IsEndpointAvailable(
        GameState state,
        Guid? cityId,
        HexCoordinate? location)
    {
        // The city id takes priority over the coordinate. A location alone is used only when there
        // is no id.
        var city = cityId is { } id
            ? state.World.Cities.FirstOrDefault(item => item.Id == id)
            : location is { } coordinate
                ? state.World.Cities.FirstOrDefault(item => item.Location == coordinate)
                : null;
        // A null endpoint, or one that matches no city, counts as unavailable.
        return city is not null &&
               FactoryInvestmentService.IsCityOpen(
                   state,
                   state.World,
                   city,
                   state.CurrentYear);
    }

    /// <summary>
    /// Adds a status check on top of ownership, so each action works only from its one allowed
    /// status.
    /// </summary>
    private static RailwayRequest RequireActionable(
        GameState state,
        Guid playerId,
        Guid companyId,
        Guid requestId,
        RailwayRequestStatus status)
    {
        // Ownership is checked before status, so an unauthorised caller gets the president error
        // even for a request whose status is wrong.
        var request = RequireOwned(state, playerId, companyId, requestId);
        if (request.Status != status)
            throw new InvalidOperationException(
                "That request is no longer available.");
        return request;
    }

    /// <summary>
    /// Finds the company, checks that the caller is its human, non-bankrupt president, and returns
    /// the request only if it belongs to that company.
    /// </summary>
    private static RailwayRequest RequireOwned(
        GameState state,
        Guid playerId,
        Guid companyId,
        Guid requestId)
    {
        // A company id that is not found throws before any player check.
        var company = state.Companies
            .FirstOrDefault(item => item.Id == companyId) ??
            throw new InvalidOperationException("Company not found.");
        // Only a human, non-bankrupt president of the company may act on its requests.
        if (company.PresidentId != playerId ||
            !state.Players.Any(item => item.Id == playerId &&
                                       item.IsHuman &&
                                       !item.IsBankrupt))
            throw new InvalidOperationException(
                "Only the human company president may manage requests.");
        // Matching on company as well as id stops a president from acting on another company's
        // request by its id.
        return state.Requests.Items.FirstOrDefault(item =>
            item.Id == requestId && item.CompanyId == companyId) ??
            throw new InvalidOperationException(
                "That request is no longer available.");
    }

    /// <summary>
    /// Ends a request without paying out. GrantOutstanding is not touched, so an expired or
    /// withdrawn request keeps its debt until Dismiss collects it.
    /// </summary>
    private static void FinishWithoutReward(
        RailwayRequest request,
        RailwayRequestStatus status,
        GameState state)
    {
        // The status is set first. The train link and marker are then cleared, so the request no
        // longer reserves capacity or holds a colour.
        request.Status = status;
        request.OnboardTrainId = null;
        request.MarkerColour = RailwayRequestMarkerColour.Off;
        // Releasing a VIP without moving them leaves the traveller where they started.
        ReleaseVip(state, request, false);
    }

    /// <summary>
    /// Used for player-chosen endings (Decline and Abandon), which also push back the next offer.
    /// </summary>
    private static void FinishAndDelayReplacement(
        RailwayRequest request,
        RailwayRequestStatus status,
        GameState state)
    {
        FinishWithoutReward(request, status, state);
        DelayReplacement(state, request.CompanyId);
    }

    /// <summary>
    /// Pushes the next offer month to now + 6 for the company and all of its president's sibling
    /// companies. A later delay already recorded is never shortened.
    /// </summary>
    private static void DelayReplacement(GameState state, Guid companyId)
    {
        state.Requests.NextOfferMonthByCompany ??= new();
        // Example: a finish at month 20 sets the next offer month to at least 26.
        var month = CurrentMonthIndex(state) + RequestRefillDelayMonths;
        var presidentId = state.Companies
            .FirstOrDefault(company => company.Id == companyId)?.PresidentId;
        // A refill delay applies to every company held by the same president, matching the
        // one-slot-per-player rule.
        var companyIds = presidentId is { } playerId
            ? state.Companies.Where(company => company.PresidentId == playerId)
                .Select(company => company.Id)
            : [companyId];
        // A company without a president falls back to just its own id.
        foreach (var id in companyIds)
        {
            // Math.Max never shortens an existing delay.
            state.Requests.NextOfferMonthByCompany[id] = Math.Max(
                state.Requests.NextOfferMonthByCompany.GetValueOrDefault(id),
                month);
        }
    }

    /// <summary>
    /// Marks a request as delivered or achieved and ready to claim. It unboards it, forgives any
    /// grant, and releases any VIP at the destination.
    /// </summary>
    private static void Complete(
        GameState state,
        RailwayRequest request,
        int month)
    {
        // RewardReady stops this request from being found by the Accepted-only loops, so it cannot
        // complete twice.
        request.Status = RailwayRequestStatus.RewardReady;
        request.CompletedAtMonth = month;
        request.OnboardTrainId = null;
        // Completing a stage forgives the grant, so it is never repaid afterwards.
        request.GrantOutstanding = 0m;
        // Moving the VIP to the destination city means later single VIP offers can only use them
        // from there.
        ReleaseVip(state, request, true);
    }

    /// <summary>
    /// Complete when the company owns a station at the destination and a company track path leads
    /// there from its headquarters city.
    /// </summary>
    private static bool IsSiteConnected(
        GameState state,
        RailwayRequest request)
    {
        // With no destination location, or no company station there, the path search is skipped.
        if (request.DestinationLocation is not { } destination ||
            !state.Stations.Any(station =>
                station.OwnerCompanyId == request.CompanyId &&
                station.Location == destination))
            return false;
        // A missing company or headquarters city makes the check fail instead of throwing.
        var company = state.Companies
            .FirstOrDefault(item => item.Id == request.CompanyId);
        var headquartersId = company?.HeadquartersCityId;
        var headquarters = state.World.Cities
            .FirstOrDefault(city => city.Id == headquartersId);
        // TrackRouteFinder is asked for a path over this company's track only, from headquarters
        // to the destination.
        return headquarters is not null &&
               TrackRouteFinder.FindPath(
                   state,
                   request.CompanyId,
                   headquarters.Location,
                   destination) is not null;
    }

    /// <summary>
    /// Takes back an outstanding grant from the company treasury, or throws if the treasury is
    /// short. Called by Abandon and Dismiss before they change status.
    /// </summary>
    private static void RepayGrant(GameState state, RailwayRequest request)
    {
        // Nothing is owed for requests that never had a grant, or whose grant was forgiven by
        // Complete.
        if (request.GrantOutstanding <= 0m)
            return;
        var company = state.Companies
            .Single(item => item.Id == request.CompanyId);
        // Repayment refuses to overdraw the treasury. The caller's action fails, and the request
        // stays unchanged.
        if (company.Treasury < request.GrantOutstanding)
            throw new InvalidOperationException(
                $"The company needs £{request.GrantOutstanding:N0} to repay this request's grant before it can be closed.");
        // The outstanding amount is cleared only after the payment, so a failed attempt leaves the
        // debt in place.
        company.SpendTreasury(request.GrantOutstanding);
        request.GrantOutstanding = 0m;
    }

    /// <summary>
    /// Frees the VIP tied to a request, if any. On completion the VIP is also moved to the
    /// request's destination city.
    /// </summary>
    private static void ReleaseVip(
        GameState state,
        RailwayRequest request,
        bool moveToDestination)
    {
        // Requests without a VIP, such as freight and survey, are left alone.
        if (request.VipName is null)
            return;
        var traveller = state.Requests.VipTravellers
            .FirstOrDefault(item => item.Name == request.VipName);
        if (traveller is null)
            return;
        // The link is cleared without checking that it points at this request.
        traveller.ActiveRequestId = null;
        // The VIP moves only on completion. Expiry, withdrawal, decline and abandon leave them
        // where they are.
        if (moveToDestination &&
            request.DestinationCityId is { } cityId)
            traveller.CurrentCityId = cityId;
    }

    /// <summary>
    /// Decides whether the train can take this request now. It sums the free space in carriages of
    /// the matching kind that are ordered to load the special load on the current leg, then checks
    /// that space against what is already reserved plus this request's need.
    /// </summary>
    private static bool HasCapacity(
        GameState state,
        TrainService service,
        CompanyTrain train,
        RailwayRequest request)
    {
        // VIP and connection requests ride in passenger carriages, and everything else in freight
        // carriages.
        var kind = request.Kind is
            RailwayRequestKind.VipExpress or
            RailwayRequestKind.ConnectLocations
                ? CarriageKind.Passenger
                : CarriageKind.Freight;
        // The order must name the special load type. Carriages loading ordinary passengers or
        // cargo do not count.
        var specialLoad = kind == CarriageKind.Passenger
            ? CarriageLoadType.SpecialPassengers
            : CarriageLoadType.SpecialCargo;
        // Freight needs its full quantity, and passenger-type requests need 1.
        var needed = request.Kind == RailwayRequestKind.SpecialFreight
            ? request.Quantity
            : 1;
        // With no orders for the current leg, the train has no capacity for special loads.
        if (!service.OrdersByLegIndex.TryGetValue(
                train.CurrentLegIndex,
                out var orders))
            return false;
        // Only carriages ordered to load the matching special load type count. Their free space is
        // capacity minus the current load.
        var capacity = train.Carriages
            .Where(carriage => carriage.Kind == kind)
            .Where(carriage =>
                orders.TryGetValue(carriage.Id, out var order) &&
                order.Order is CarriageOrder.Load or CarriageOrder.UnloadAndLoad &&
                order.LoadType == specialLoad)
            .Sum(carriage => carriage.Capacity -
                              (train.LoadsByCarriageId.GetValueOrDefault(carriage.Id)
                                   ?.Quantity ?? 0));
        // Capacity already reserved by other boarded requests on this train is subtracted before
        // this one is admitted.
        return GetReservedCapacity(state, train.Id, kind) + needed <= capacity;
    }

    private static bool StopMatches(
        TrainScheduleStop stop,
        Guid? cityId,
        HexCoordinate? location)
    {
        // Matching either the city id or the location is enough. A null id or location simply
        // skips that part of the test.
        return cityId is { } id && stop.CityId == id ||
               location is { } coordinate && stop.Location == coordinate;
    }

    /// <summary>
    /// Checks whether the stop after the train's current one is the request's destination. Used for
    /// the express rule.
    /// </summary>
    private static bool NextStopMatches(
        TrainRoute route,
        int currentStopIndex,
        Guid? cityId,
        HexCoordinate? location)
    {
        // A route with fewer than two stops has no distinct next stop, so express requests never
        // board on it.
        if (route.Stops.Count < 2)
            return false;
        // The next stop wraps around to the start, so on a looping route the last stop's next stop
        // is index 0.
        var nextIndex = (currentStopIndex + 1) % route.Stops.Count;
        // Example: a route of 4 stops with the train at index 3 checks stop 0.
        return StopMatches(
            route.Stops[nextIndex],
            cityId,
            location);
    }
}
