/*
 * Runs a real-time auction house over the shared GameState.AuctionHouse record. A host calls
 * Update with elapsed real seconds, which prepares a session once two game years have passed since
 * the last one, counts it down from Upcoming to Live, opens lots one at a time for 18 seconds with
 * 4-second gaps, lets AI companies bid on a seeded schedule, and settles each lot as it closes.
 * Bids are taken from the bidder's treasury when placed and returned when outbid, so settlement
 * only delivers the prize and pays any seller 95 per cent. Companies may consign one train or
 * freight lot per sale, and freight reservations on warehouse or HQ-yard stock hold those units
 * until the lot sells, passes or is withdrawn, or the session is cancelled. Watching, ignoring and
 * pause flags on the same record decide whether game speed is capped at 1x or stopped.
 */
using ValteBex.Ai;
using ValteBex.Campaign;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;
using System.Text.RegularExpressions;

namespace ValteBex.Auctions;

/// <summary>
/// Owns the Auction House calendar, AI bidding and all lot settlement.
/// Supports a delayed live auction whose session and lot clocks can be paused locally.
/// </summary>
public static class AuctionHouseService
{
    /// <summary>Real seconds available for each lot. Late bids may extend this time.</summary>
    public const double LotDurationSeconds = 18d;
    /// <summary>Pause between one lot finishing and the next lot opening.</summary>
    public const double InterLotSeconds = 4d;
    /// <summary>Fee retained by the Auction House; the seller receives the remainder.</summary>
    public const decimal SellerCommissionRate = 0.05m;
    /// <summary>The largest freight lot accepted from a company's HQ freight stock.</summary>
    public const int MaximumHeadquartersCargoConsignment = 10;
    /// <summary>The largest freight lot that may be listed from warehouse stock.</summary>
    public const int MaximumWarehouseCargoConsignment = 20;
    /// <summary>The Auction House opens a fresh sale every alternate year.</summary>
    public const int AuctionIntervalYears = 2;
    /// <summary>
    /// Opening bid for the Economical Working Order concession. It replaces the era-scaled formula
    /// in CreateGovernmentConcessionLot, so that lot opens at 200 in every year while its Buy It
    /// Now still grows with the era.
    /// </summary>
    private const decimal TrainMaintenanceConcessionOpeningBid = 200m;
    /// <summary>
    /// PlaceBid adds time at most this many times per lot. Apart from a required-winner hold, a
    /// lot's bidding can therefore last at most 18 + 3 × 5 = 33 seconds of unpaused time.
    /// </summary>
    private const int MaximumExtensions = 3;
    /// <summary>
    /// A bid placed with this many seconds or fewer left triggers an extension of ExtensionSeconds;
    /// for example, a bid at 3.2 seconds lifts the clock to 8.2 seconds.
    /// </summary>
    private const double ExtensionWindowSeconds = 5d;
    private const double ExtensionSeconds = 5d;
    /// <summary>
    /// Clock value at which Update freezes a lot reserved for a required winner until that company
    /// leads; the Auction House is paused at the same moment.
    /// </summary>
    private const double TutorialBidHoldSeconds = 5d;
    /// <summary>
    /// First words for generated prototype names. CreateGeneratedLot picks one with the session's
    /// seeded Random and follows it with the base model name and " Prototype".
    /// </summary>
    private static readonly string[] PrototypePrefixes =
    [
        "Mercury", "Pioneer", "Comet", "Vanguard", "Firefly", "Atlantic"
    ];
    /// <summary>
    /// First words for generated blueprint names, which end in " Works Design";
    /// GetBuiltBlueprintTrainName later strips any word blueprint from a licence name when a train
    /// is built.
    /// </summary>
    private static readonly string[] BlueprintPrefixes =
    [
        "Stephenson", "Brunel", "Gresley", "Churchward", "Stanier", "Webb"
    ];
    /// <summary>
    /// Pool for CreateGovernmentConcessionLot. Percent is the modifier handed to the winner:
    /// negative values lower a cost, positive ones raise revenue, capacity or speed. Value is the
    /// base price before era scaling, which TrainMaintenance ignores for its opening bid.
    /// </summary>
    private static readonly ConcessionTemplate[] Concessions =
    [
        new("Station Building Grant", "A permanent public subsidy for the winning railway's station programme.", LegacyModifierKind.StationBuildCost, -30m, 2200m),
        new("Port Traffic Preference", "Preferential harbour handling permanently increases the railway's port freight receipts.", LegacyModifierKind.PortCargoRevenue, 25m, 2400m),
        new("Permanent Way Grant", "A permanent government contribution towards ordinary track construction.", LegacyModifierKind.TrackBuildCost, -20m, 2600m),
        new("Freight Modernisation Scheme", "A permanent capacity allowance for all newly purchased freight carriages.", LegacyModifierKind.FreightCapacity, 25m, 2100m),
        new("Rapid Handling Charter", "A permanent labour agreement accelerates loading and unloading across the railway.", LegacyModifierKind.LoadingSpeed, 25m, 1900m),
        new("Rolling Stock Rebate", "A permanent purchase rebate on brand-new catalogue trains.", LegacyModifierKind.TrainPurchaseCost, -15m, 2500m),
        new("Freight Promotion Board", "A permanent commercial campaign increases all cargo revenue.", LegacyModifierKind.CargoRevenue, 15m, 2300m),
        new("Economical Working Order", "A permanent efficiency order reduces train maintenance costs.", LegacyModifierKind.TrainMaintenance, -20m, 2200m),
        new("Network Expansion Mandate", "A permanent fast-track process accelerates track construction.", LegacyModifierKind.TrackBuildSpeed, 20m, 2000m)
    ];

    /// <summary>
    /// Immutable template for one concession; CreateGovernmentConcessionLot copies Name,
    /// Description, Kind and Percent into the lot and prices the lot from Value.
    /// </summary>
    private sealed record ConcessionTemplate(
        string Name,
        string Description,
        LegacyModifierKind Kind,
        decimal Percent,
        decimal Value);

    /// <summary>
    /// Unattended games may accelerate; watched human games are forced to Pause or 1x so that the
    /// visible auction and any AI decision timing remain synchronised.
    /// </summary>
    public static double GetEffectiveGameSpeed(GameState state, double requestedSpeed)
    {
        // Negative requests become 0, so a caller can never push time backwards through this
        // method.
        var safeSpeed = Math.Max(0d, requestedSpeed);
        // Only a scheduled or running sale limits speed; with no session or a completed one, the
        // clamped request passes through unchanged.
        if (state.AuctionHouse.CurrentSession?.Status is AuctionSessionStatus.Upcoming or AuctionSessionStatus.Live)
        {
            // A paused Auction House stops game time entirely, whoever is watching.
            if (state.AuctionHouse.IsPaused) return 0d;
            // With a human watching, a request of 4x becomes 1x while 0.5x stays 0.5x; with nobody
            // watching, the full request is kept.
            return AnyHumanPlayerWatching(state) ? Math.Min(safeSpeed, 1d) : safeSpeed;
        }

        return safeSpeed;
    }

    /// <summary>True when any human player is watching the sale live.</summary>
    public static bool AnyHumanPlayerWatching(GameState state) => state.Players.Any(
        player => player.IsHuman && state.AuctionHouse.WatchingPlayerIds.Contains(player.Id));

    /// <summary>
    /// Watching is a per-session choice before the live sale. Human players default to watching each
    /// session; a player that is no longer human, or already ignores the Auction House, remains hidden.
    /// </summary>
    public static void StartWatchingNewSession(GameState state)
    {
        // Nothing is initialised without a session. WatchingInitializedSessionId is left as it
        // was, so Update calls this again once a session exists.
        var session = state.AuctionHouse.CurrentSession;
        if (session is null) return;

        // Snapshot of the current human ids, used for both the cleanup and the re-add below.
        var humanIds = state.Players
            .Where(player => player.IsHuman)
            .Select(player => player.Id)
            .ToHashSet();

        // Drops ids that have left human control or that ignore the Auction House, so neither kind
        // can keep the game capped at 1x.
        state.AuctionHouse.WatchingPlayerIds.RemoveWhere(playerId =>
            !humanIds.Contains(playerId) || state.AuctionHouse.IgnoredPlayerIds.Contains(playerId));
        // Every non-ignoring human is added back, so a player who stopped watching the previous
        // session starts this one watching again.
        foreach (var playerId in humanIds.Where(playerId => !state.AuctionHouse.IgnoredPlayerIds.Contains(playerId)))
        {
            state.AuctionHouse.WatchingPlayerIds.Add(playerId);
        }

        // Marks this session as initialised. Update compares this id with the session id and calls
        // this method again only when they differ.
        state.AuctionHouse.WatchingInitializedSessionId = session.Id;
    }

    /// <summary>Unattended human games should complete at the highest available speed.</summary>
    public static bool ShouldFastForward(GameState state)
    {
        // Fast-forward needs at least one human, no human watching, and every human in the ignored
        // set. An all-AI game therefore returns false here.
        var humanPlayers = state.Players.Where(player => player.IsHuman).ToList();
        return humanPlayers.Count > 0
            && !AnyHumanPlayerWatching(state)
            && humanPlayers.All(player => state.AuctionHouse.IgnoredPlayerIds.Contains(player.Id));
    }

    /// <summary>Records whether a human player has this auction in their visible schedule.</summary>
    public static string SetWatching(GameState state, Guid playerId, bool watching)
    {
        // Unknown or AI-controlled ids throw before any set is changed.
        EnsureHumanPlayer(state, playerId);
        // Set semantics make repeated calls harmless: adding a present id or removing an absent
        // one changes nothing.
        if (watching) state.AuctionHouse.WatchingPlayerIds.Add(playerId);
        else state.AuctionHouse.WatchingPlayerIds.Remove(playerId);
        return "Command applied";
    }

    /// <summary>Records whether all future Auction House activity should default to hidden for a human player.</summary>
    public static string SetIgnored(GameState state, Guid playerId, bool ignored)
    {
        EnsureHumanPlayer(state, playerId);
        // Ignoring also clears watching and the live popup, so an ignored player is in neither of
        // those sets.
        if (ignored)
        {
            state.AuctionHouse.IgnoredPlayerIds.Add(playerId);
            state.AuctionHouse.WatchingPlayerIds.Remove(playerId);
            state.AuctionHouse.PopupWhenLivePlayerIds.Remove(playerId);
        }
        else state.AuctionHouse.IgnoredPlayerIds.Remove(playerId);

        return ignored
            ? "Future auctions will run unattended for this game."
            : "Future auctions are no longer ignored.";
    }

    /// <summary>Records whether the Auction House should open for a human player when a lot goes live.</summary>
    public static string SetPopupWhenLive(GameState state, Guid playerId, bool enabled)
    {
        EnsureHumanPlayer(state, playerId);
        // Enabling the popup lifts any ignore, because StartWatchingNewSession drops ignored
        // players from watching.
        if (enabled)
        {
            state.AuctionHouse.PopupWhenLivePlayerIds.Add(playerId);
            state.AuctionHouse.IgnoredPlayerIds.Remove(playerId);
        }
        else state.AuctionHouse.PopupWhenLivePlayerIds.Remove(playerId);

        return enabled
            ? "The Auction House will open when a lot goes live."
            : "Live auctions will no longer open automatically.";
    }

    /// <summary>
    /// Advances the Auction House by real time.
    /// The calendar works in real seconds; AI bids obey those same seconds.
    /// </summary>
    public static AuctionUpdateResult Update(GameState state, double realDeltaSeconds)
    {
        // A finished game freezes the Auction House: no session is prepared or advanced.
        if (state.IsGameOver) return AuctionUpdateResult.None;

        var messages = new List<string>();
        // Called on every tick; it returns true only on the tick that creates a new session.
        var changed = EnsureAnnualSession(state, messages);
        var session = state.AuctionHouse.CurrentSession;
        // A completed session has nothing to advance. It stays as CurrentSession until
        // EnsureAnnualSession moves it into the history.
        if (session is null || session.Status == AuctionSessionStatus.Completed)
            return new AuctionUpdateResult(changed, messages);

        // A session whose watch list has not been set up gets it on the first tick that sees it.
        if (state.AuctionHouse.WatchingInitializedSessionId != session.Id)
        {
            StartWatchingNewSession(state);
            changed = true;
        }

        // A live lot whose clock already ran out on an earlier tick is resolved straight away.
        if (session.Status == AuctionSessionStatus.Live
            && session.SecondsUntilNextLot <= 0
            && session.CurrentLot is { Status: AuctionLotStatus.Live }
            && session.SecondsRemaining <= 0
            && !ShouldHoldForRequiredWinner(session.CurrentLot))
        {
            // The update ends here without subtracting time or running AI bids, so the gap before
            // the next lot starts counting on the following tick.
            ResolveCurrentLot(state, session, messages);
            return new AuctionUpdateResult(true, messages);
        }

        // The zero-time and pause checks come after the expired-lot branch above, so an exhausted
        // lot is still resolved on a paused or zero-length tick.
        if (realDeltaSeconds <= 0)
            return new AuctionUpdateResult(changed, messages);

        if (state.AuctionHouse.IsPaused)
            return new AuctionUpdateResult(changed, messages);

        if (session.Status == AuctionSessionStatus.Upcoming)
        {
            // The start countdown is clamped at zero rather than going negative.
            session.SecondsUntilStart = Math.Max(0d, session.SecondsUntilStart - realDeltaSeconds);
            // With no companies the session waits, Upcoming at zero seconds, until a company
            // exists.
            if (session.SecondsUntilStart <= 0 && state.Companies.Count > 0)
            {
                session.Status = AuctionSessionStatus.Live;
                session.CurrentLotIndex = 0;
                StartCurrentLot(state, session, messages);
                changed = true;
            }
            return new AuctionUpdateResult(changed, messages);
        }

        // During the gap between lots, no lot clock runs and AI bidding is skipped.
        if (session.SecondsUntilNextLot > 0)
        {
            session.SecondsUntilNextLot = Math.Max(0d, session.SecondsUntilNextLot - realDeltaSeconds);
            if (session.SecondsUntilNextLot <= 0)
            {
                // The index advances only after the gap. StartCurrentLot then opens the lot,
                // withdraws it, or closes the session when the index has run past the last lot.
                session.CurrentLotIndex++;
                StartCurrentLot(state, session, messages);
                changed = true;
            }
            return new AuctionUpdateResult(changed, messages);
        }

        var lot = session.CurrentLot;
        if (lot is null || lot.Status != AuctionLotStatus.Live)
            return new AuctionUpdateResult(changed, messages);

        // Time is taken off before AI bids, so bidders see the clock as it stands after this tick;
        // an extension inside PlaceBid can then lift it again.
        session.SecondsRemaining = Math.Max(0d, session.SecondsRemaining - realDeltaSeconds);
        // The |= keeps a change flagged by earlier steps even when no AI bid is made.
        changed |= ApplyAiBids(state, session, lot, messages);

        // A lot reserved for a required winner is held at five seconds, with the clock paused,
        // until that company leads the bidding.
        if (ShouldHoldForRequiredWinner(lot) && session.SecondsRemaining <= TutorialBidHoldSeconds)
        {
            // Clamping back to five seconds means a tick that overshot, say from 6.0 to 2.5, still
            // leaves five seconds once the required company bids.
            session.SecondsRemaining = TutorialBidHoldSeconds;
            // Pausing makes later ticks return early and GetEffectiveGameSpeed report 0; PlaceBid
            // clears the pause when the required company bids.
            state.AuctionHouse.IsPaused = true;
            // The flag limits the hold message to one per lot, even if the hold is entered again.
            if (!lot.RequiredWinnerHoldAnnounced)
            {
                lot.RequiredWinnerHoldAnnounced = true;
                messages.Add("The tutorial auctioneer has held " + lot.Name
                    + " at five seconds. Place your railway's bid to continue.");
            }
            return new AuctionUpdateResult(true, messages);
        }

        // A lot resolves only on a tick where no hold applies; ResolveCurrentLot also queues the
        // next lot or closes the session.
        if (session.SecondsRemaining <= 0)
        {
            ResolveCurrentLot(state, session, messages);
            changed = true;
        }

        return new AuctionUpdateResult(changed, messages);
    }

    /// <summary>Prepares the next session at least two in-game years after the previous one.</summary>
    public static bool EnsureAnnualSession(GameState state, List<string>? messages = null)
    {
        // The AuctionHouse record is read into a local under this name, and all of the scheduling
        // state below lives on it.
        var spring = state.AuctionHouse;
        // Scenarios that disable annual auctions get no regular sessions, though
        // EnsureReceivershipSale can still create one.
        if (state.ScenarioDisableAnnualAuctions) return false;
        // Two-year spacing: with LastPreparedYear 1850, the next session is prepared in 1852 at
        // the earliest, not in 1851.
        if (state.CurrentYear < spring.LastPreparedYear + AuctionIntervalYears) return false;
        // An Upcoming or Live session blocks a new one, even when two years have passed.
        if (spring.CurrentSession is { Status: not AuctionSessionStatus.Completed }) return false;

        var previous = spring.CurrentSession;
        if (previous is not null)
        {
            // History is kept newest first and trimmed to the eight most recent sessions.
            spring.CompletedSessions.Insert(0, previous);
            if (spring.CompletedSessions.Count > 8)
                spring.CompletedSessions.RemoveRange(8, spring.CompletedSessions.Count - 8);
        }

        // CreateAnnualSession also drains the pending train and freight consignments into the new
        // session.
        spring.CurrentSession = CreateAnnualSession(state, state.CurrentYear);
        StartWatchingNewSession(state);
        // Recording the year here starts the next two-year wait; RescheduleAfterCompletedSession
        // may push it later if the sale closes in a later year.
        spring.LastPreparedYear = state.CurrentYear;
        // Without this reset, a pause left over from the previous session would stop the new one
        // from counting down.
        spring.IsPaused = false;
        messages?.Add($"The {state.CurrentYear} Auction House opens shortly with {spring.CurrentSession.Lots.Count} {PluraliseLot(spring.CurrentSession.Lots.Count)}.");
        return true;
    }

    /// <summary>True when the current sale contains an outstanding company insolvency lot.</summary>
    public static bool HasPendingReceivership(GameState state)
    {
        // Counts only open receivership lots; a passed or sold one in the current session does not
        // count.
        var session = state.AuctionHouse.CurrentSession;
        return session?.Lots.Any(lot => lot.Kind == AuctionLotKind.Receivership
            && lot.Status is AuctionLotStatus.Upcoming or AuctionLotStatus.Live) == true;
    }

    /// <summary>
    /// Schedules a complete-company sale immediately after the current lot. If the annual sale has
    /// already closed, a dedicated sale is created rather than leaving the debtor in receivership.
    /// </summary>
    public static AuctionLot EnsureReceivershipSale(GameState state, Company company)
    {
        // Reuses an open lot for the same company, so repeated calls never queue the same estate
        // twice within the current session.
        var session = state.AuctionHouse.CurrentSession;
        var existing = session?.Lots.FirstOrDefault(lot => lot.Kind == AuctionLotKind.Receivership
            && lot.ReceivershipCompanyId == company.Id
            && lot.Status is AuctionLotStatus.Upcoming or AuctionLotStatus.Live);
        if (existing is not null) return existing;

        var estateValue = CompanyReceivershipService.EstimateEstateValue(state, company);
        // The opening bid is 5 per cent of the estimated estate value, at least 50, rounded up to
        // the bid increment. An estate of 12,340 gives 617, which rounds to 625; an estate of zero
        // gives 50.
        var opening = RoundToIncrement(Math.Max(50m, estateValue * 0.05m));
        var lot = new AuctionLot
        {
            Kind = AuctionLotKind.Receivership,
            Name = company.Name + " Company Auction",
            Description = "The complete operating railway is offered free of its former debt. The buyer receives its track, trains, routes, services, stations, warehouses and factory interests.",
            SellerCompanyId = company.Id,
            ReceivershipCompanyId = company.Id,
            ReceivershipCompanyName = company.Name,
            OpeningBid = opening,
        };

        // With no open session, a dedicated session is made holding only this lot.
        // LastPreparedYear is not changed when it is created.
        if (session is null || session.Status == AuctionSessionStatus.Completed)
        {
            // The closed session goes to the front of the history before it is replaced.
            if (session is not null) state.AuctionHouse.CompletedSessions.Insert(0, session);
            // The new session counts down 8 seconds from Upcoming; Update moves it to Live once
            // any company exists.
            session = new AuctionSession
            {
                Year = state.CurrentYear,
                Status = AuctionSessionStatus.Upcoming,
                SecondsUntilStart = 8d,
                Lots = [lot],
            };
            state.AuctionHouse.CurrentSession = session;
            StartWatchingNewSession(state);
        }
        else
        {
            // The lot is appended to the end of the lot list, so it opens after every lot already
            // queued in this session.
            session.Lots.Add(lot);
        }

        // Clears any pause so the sale can progress towards this lot.
        state.AuctionHouse.IsPaused = false;
        return lot;
    }

    /// <summary>The next acceptable public bid for a lot.</summary>
    public static decimal GetMinimumBid(AuctionLot lot) => lot.BidCount == 0
        ? lot.OpeningBid
        : lot.CurrentBid + GetBidIncrement(lot.CurrentBid);

    /// <summary>Bid increment applied to every ordinary public bid.</summary>
    public static decimal GetBidIncrement(decimal currentBid) => currentBid switch
    {
        < 100m => 5m,
        < 500m => 10m,
        < 1000m => 25m,
        _ => 50m
    };

    /// <summary>Places a live bid, refunding the previous leader.</summary>
    public static string PlaceBid(
        GameState state,
        Guid companyId,
        Guid lotId,
        decimal amount,
        Guid? deliveryWarehouseId = null)
    {
        // GetLiveLot rejects any lot id that is not the session's current live lot, so a bid aimed
        // at a stale lot fails.
        var (session, lot) = GetLiveLot(state, lotId);
        var company = GetCompany(state, companyId);
        // Bidder and destination are validated before any money moves, so a rejected bid leaves
        // treasuries untouched.
        ValidateBidder(state, lot, company);
        ValidateDeliveryWarehouse(state, lot, company, deliveryWarehouseId);

        // The first bid may equal the opening bid; later bids need at least the current bid plus
        // its increment.
        var minimum = GetMinimumBid(lot);
        if (amount < minimum) throw new InvalidOperationException($"The minimum bid is {minimum:C0}.");
        // The full amount must be in the treasury, because it is taken now and held until the lot
        // closes or the bidder is outbid.
        if (company.Treasury < amount) throw new InvalidOperationException($"{company.Name} does not have {amount:C0} available.");

        // Refunding before the new charge returns the previous leader's whole bid. The bidder
        // cannot be that leader, because ValidateBidder rejects the current leader.
        RefundLeadingBid(state, lot);
        company.SpendTreasury(amount);
        lot.CurrentBid = amount;
        lot.CurrentBidderCompanyId = company.Id;
        lot.CurrentBidDeliveryWarehouseId = deliveryWarehouseId;
        lot.BidCount++;

        // Only a bid from the required winner releases a required-winner hold; other bids leave
        // the pause in place.
        if (lot.RequiredWinnerCompanyId == company.Id) state.AuctionHouse.IsPaused = false;

        // Example: a bid with 4 seconds left and two earlier extensions lifts the clock to 9
        // seconds and uses the third and final extension.
        if (session.SecondsRemaining <= ExtensionWindowSeconds && lot.ExtensionCount < MaximumExtensions)
        {
            session.SecondsRemaining += ExtensionSeconds;
            lot.ExtensionCount++;
        }

        return $"{company.Name} bid {amount:C0} for {lot.Name}.";
    }

    /// <summary>True while a lot reserved for one company is not yet led by that company.</summary>
    private static bool ShouldHoldForRequiredWinner(AuctionLot lot) =>
        lot.RequiredWinnerCompanyId is { } requiredWinnerId
        && lot.CurrentBidderCompanyId != requiredWinnerId;

    /// <summary>Immediately wins a live lot at its fixed Buy It Now price, provided that no public bid has opened.</summary>
    public static string BuyNow(
        GameState state,
        Guid companyId,
        Guid lotId,
        Guid? deliveryWarehouseId = null)
    {
        // These are the same live-lot and bidder checks as PlaceBid, so the seller and the current
        // leader cannot use Buy It Now.
        var (session, lot) = GetLiveLot(state, lotId);
        var company = GetCompany(state, companyId);
        ValidateBidder(state, lot, company);
        ValidateDeliveryWarehouse(state, lot, company, deliveryWarehouseId);

        // Buy It Now closes once any bid has been placed, and lots with no price never offer it.
        if (lot.BidCount > 0 || lot.BuyNowPrice is not { } price)
            throw new InvalidOperationException("Buy It Now is no longer available for this lot.");
        if (company.Treasury < price)
            throw new InvalidOperationException($"{company.Name} does not have {price:C0} available.");

        // No refund step is made here, because the price is accepted only while no bid has been
        // placed.
        company.SpendTreasury(price);
        lot.CurrentBid = price;
        lot.CurrentBidderCompanyId = company.Id;
        lot.CurrentBidDeliveryWarehouseId = deliveryWarehouseId;
        // BidCount is set to 1 so the lot reads as bid on, and ResolveCurrentLot settles it at
        // once. Its messages go to a throwaway list, so only the return string reports the sale.
        lot.BidCount = 1;
        ResolveCurrentLot(state, session, []);
        return $"{company.Name} bought {lot.Name} for {price:C0}.";
    }

    /// <summary>Lists one of a company's trains in the next Auction House sale.</summary>
    public static string ListTrain(
        GameState state,
        Guid sellerCompanyId,
        Guid trainId,
        decimal openingBid,
        decimal? buyNowPrice)
    {
        // The company lookup and the one-consignment rule are checked before the train is searched
        // for.
        var company = GetCompany(state, sellerCompanyId);
        EnsureCompanyCanAddConsignment(state, sellerCompanyId);

        // The train must belong to the seller; another company's train is reported as not found.
        var train = state.CompanyTrains.FirstOrDefault(candidate =>
            candidate.Id == trainId && candidate.CompanyId == sellerCompanyId)
            ?? throw new InvalidOperationException("Train not found.");
        if (IsTrainListed(state, train.Id)) throw new InvalidOperationException("This train is already listed at the Auction House.");
        // Limits are checked on the entered values, and the values are rounded up afterwards; for
        // example, an opening bid of 123 is stored as 130.
        if (openingBid < 5m) throw new InvalidOperationException("Opening bid must be at least £5.");
        if (buyNowPrice is { } listedBuyNow && listedBuyNow < openingBid)
            throw new InvalidOperationException("Buy It Now cannot be below the opening bid.");

        // The train is not reserved and stays in service. TransferUsedTrain stops its services
        // only when the lot is sold.
        var consignment = new AuctionTrainConsignment
        {
            SellerCompanyId = company.Id,
            TrainId = train.Id,
            OpeningBid = RoundToIncrement(openingBid),
            BuyNowPrice = buyNowPrice is { } now ? RoundToIncrement(now) : null,
            ListedYear = state.CurrentYear,
        };
        // A train joins an Upcoming session directly. While a session is Live or closed, it waits
        // in PendingConsignments for CreateAnnualSession, which drops it if the train has gone by
        // then.
        var session = state.AuctionHouse.CurrentSession;
        if (session is not null && session.Status == AuctionSessionStatus.Upcoming)
            session.Lots.Add(CreateUsedTrainLot(state, consignment));
        else
            state.AuctionHouse.PendingConsignments.Add(consignment);
        var trainName = GetTrainName(state, train);
        return company.Name + " added " + trainName + " to the next Auction House sale.";
    }

    /// <summary>Reserves part of one warehouse's stock and lists it as one coherent freight lot.</summary>
    public static string ListWarehouseCargo(
        GameState state,
        Guid sellerCompanyId,
        Guid warehouseId,
        ResourceType resource,
        int quantity,
        decimal openingBid,
        decimal? buyNowPrice)
    {
        var company = GetCompany(state, sellerCompanyId);
        EnsureCompanyCanAddConsignment(state, sellerCompanyId);
        var warehouse = state.Warehouses.FirstOrDefault(candidate =>
            candidate.Id == warehouseId && candidate.CompanyId == sellerCompanyId)
            ?? throw new InvalidOperationException("Warehouse not found.");
        // The CanStore check is what keeps passengers out of freight lots.
        if (!Warehouse.CanStore(resource)) throw new InvalidOperationException("Passengers cannot be sold through the Auction House.");
        if (quantity <= 0) throw new InvalidOperationException("The freight lot must contain at least one unit.");
        // Warehouse lots may hold up to 20 units, twice the HQ limit.
        if (quantity > MaximumWarehouseCargoConsignment)
        {
            throw new InvalidOperationException(
                $"Warehouse freight lots are limited to {MaximumWarehouseCargoConsignment} units.");
        }
        if (openingBid < 5m) throw new InvalidOperationException("Opening bid must be at least £5.");
        if (buyNowPrice is { } listedBuyNow && listedBuyNow < openingBid)
            throw new InvalidOperationException("Buy It Now cannot be below the opening bid.");
        // Reservation comes after every check that can throw, so a rejected listing leaves no
        // stock reserved. On success the units stay in the warehouse but are held for this lot
        // until it is settled, passed or withdrawn.
        if (!warehouse.ReserveForAuction(resource, quantity))
        {
            throw new InvalidOperationException($"{warehouse.Name} has only {warehouse.GetAvailableStock(resource):0} unreserved {resource} available.");
        }

        var consignment = new AuctionCargoConsignment
        {
            SellerCompanyId = company.Id,
            WarehouseId = warehouse.Id,
            Resource = resource,
            Quantity = quantity,
            OpeningBid = RoundToIncrement(openingBid),
            BuyNowPrice = buyNowPrice is { } now ? RoundToIncrement(now) : null,
            ListedYear = state.CurrentYear,
        };
        // Placement follows ListTrain: an Upcoming session takes the lot now, and otherwise the
        // consignment waits for the next annual session with its reservation still held.
        var session = state.AuctionHouse.CurrentSession;
        if (session is not null && session.Status == AuctionSessionStatus.Upcoming)
            session.Lots.Add(CreateCargoConsignmentLot(state, consignment));
        else
            state.AuctionHouse.PendingCargoConsignments.Add(consignment);

        return $"{company.Name} added {quantity} {resource} from {warehouse.Name} to the next Auction House sale.";
    }

    /// <summary>Reserves unallocated HQ freight and lists it without round-tripping it through a train.</summary>
    public static string ListHeadquartersCargo(
        GameState state,
        Guid sellerCompanyId,
        ResourceType resource,
        int quantity,
        decimal openingBid,
        decimal? buyNowPrice)
    {
        var company = GetCompany(state, sellerCompanyId);
        EnsureCompanyCanAddConsignment(state, sellerCompanyId);
        if (!Warehouse.CanStore(resource)) throw new InvalidOperationException("Passengers cannot be sold through the Auction House.");
        if (quantity <= 0) throw new InvalidOperationException("The freight lot must contain at least one unit.");
        // HQ lots are capped at 10 units.
        if (quantity > MaximumHeadquartersCargoConsignment)
        {
            throw new InvalidOperationException(
                $"Headquarters freight lots are limited to {MaximumHeadquartersCargoConsignment} units.");
        }
        if (openingBid < 5m) throw new InvalidOperationException("Opening bid must be at least £5.");
        if (buyNowPrice is { } listedBuyNow && listedBuyNow < openingBid)
            throw new InvalidOperationException("Buy It Now cannot be below the opening bid.");
        // Reserves against the HQ yard's unreserved stock; the reservation is tracked per company
        // and resource in HeadquartersFreightReservedForAuctionByCompanyId.
        if (!ReserveHeadquartersFreightForAuction(state, sellerCompanyId, resource, quantity))
        {
            throw new InvalidOperationException($"{company.Name} HQ has only {GetHeadquartersFreightAvailableStock(state, sellerCompanyId, resource)} "
                + $"unreserved {resource} available.");
        }

        // A null WarehouseId marks the consignment as HQ freight for every later lookup,
        // reservation release and settlement.
        var consignment = new AuctionCargoConsignment
        {
            SellerCompanyId = company.Id,
            WarehouseId = null,
            Resource = resource,
            Quantity = quantity,
            OpeningBid = RoundToIncrement(openingBid),
            BuyNowPrice = buyNowPrice is { } now ? RoundToIncrement(now) : null,
            ListedYear = state.CurrentYear,
        };
        var session = state.AuctionHouse.CurrentSession;
        if (session is not null && session.Status == AuctionSessionStatus.Upcoming)
            session.Lots.Add(CreateCargoConsignmentLot(state, consignment));
        else
            state.AuctionHouse.PendingCargoConsignments.Add(consignment);

        return $"{company.Name} added {quantity} {resource} from its HQ to the next Auction House sale.";
    }

    /// <summary>Each railway can have one pending or scheduled sale consignment at a time.</summary>
    public static bool CanCompanyAddConsignment(GameState state, Guid companyId) =>
        !HasCompanyConsignmentForNextAuction(state, companyId);

    /// <summary>Withdraws a company's not-yet-auctioned train or freight consignment.</summary>
    public static string WithdrawConsignment(GameState state, Guid companyId)
    {
        // The company is looked up first, so an unknown id throws before anything is changed.
        var company = GetCompany(state, companyId);
        var session = state.AuctionHouse.CurrentSession;
        // With an Upcoming session, only its unstarted lots are searched; the pending lists are
        // not consulted on this path.
        if (session is not null && session.Status == AuctionSessionStatus.Upcoming)
        {
            var lot = session.Lots.FirstOrDefault(candidate =>
                candidate.SellerCompanyId == companyId && candidate.Status == AuctionLotStatus.Upcoming)
                ?? throw new InvalidOperationException("This company has no consignment to withdraw.");
            // The freight reservation is released before the lot is removed; for a train lot, the
            // release call does nothing.
            ReleaseCargoReservation(state, lot);
            session.Lots.Remove(lot);
            return company.Name + " withdrew " + lot.Name + " from the upcoming Auction House sale.";
        }

        // Without an Upcoming session, a pending train is withdrawn before any pending freight is
        // looked at.
        var pendingTrain = state.AuctionHouse.PendingConsignments.FirstOrDefault(consignment =>
            consignment.SellerCompanyId == companyId);
        if (pendingTrain is not null)
        {
            state.AuctionHouse.PendingConsignments.Remove(pendingTrain);
            return company.Name + " withdrew its train consignment from the next Auction House sale.";
        }

        var pendingCargo = state.AuctionHouse.PendingCargoConsignments.FirstOrDefault(consignment =>
            consignment.SellerCompanyId == companyId)
            ?? throw new InvalidOperationException("This company has no consignment to withdraw.");
        // The reserved units of a freight consignment return to available stock.
        ReleaseCargoReservation(state, pendingCargo);
        state.AuctionHouse.PendingCargoConsignments.Remove(pendingCargo);
        return company.Name + " withdrew its freight consignment from the next Auction House sale.";
    }

    /// <summary>Returns unallocated freight currently stored at a company's HQ.</summary>
    public static int GetHeadquartersFreight(GameState state, Guid companyId, ResourceType resource) =>
        state.AuctionHouse.HeadquartersFreightByCompanyId.TryGetValue(companyId, out var freight)
            ? freight.GetValueOrDefault(resource)
            : 0;

    /// <summary>Units currently reserved by an Auction House consignment or lot.</summary>
    public static int GetHeadquartersFreightReservedForAuction(GameState state, Guid companyId, ResourceType resource) =>
        state.AuctionHouse.HeadquartersFreightReservedForAuctionByCompanyId.TryGetValue(companyId, out var freight)
            ? freight.GetValueOrDefault(resource)
            : 0;

    /// <summary>Total HQ freight minus amounts reserved for Auction House settlements.</summary>
    public static int GetHeadquartersFreightAvailableStock(GameState state, Guid companyId, ResourceType resource) =>
        Math.Max(0, GetHeadquartersFreight(state, companyId, resource)
            - GetHeadquartersFreightReservedForAuction(state, companyId, resource));

    /// <summary>Unused HQ capacity for one freight type; passengers are not available in this yard.</summary>
    public static int GetHeadquartersFreightFreeCapacity(GameState state, Guid companyId, ResourceType resource)
    {
        if (!Warehouse.CanStore(resource)) return 0;
        // The yard holds at most 20 units per resource, counting reserved units, so with 15 stored
        // the free capacity is 5. Resources that CanStore rejects have no capacity.
        return Math.Max(0, MaximumWarehouseCargoConsignment - GetHeadquartersFreight(state, companyId, resource));
    }

    /// <summary>Moves delivered train freight into the company's per-resource-capped HQ yard.</summary>
    public static int StoreHeadquartersFreight(GameState state, Guid companyId, ResourceType resource, int quantity)
    {
        // Returns the amount accepted; the caller deals with any surplus.
        if (!Warehouse.CanStore(resource) || quantity <= 0) return 0;
        // Example: asking to store 8 units with 15 already held accepts 5.
        var accepted = Math.Min(quantity, GetHeadquartersFreightFreeCapacity(state, companyId, resource));
        if (accepted <= 0) return 0;
        // Per-company dictionaries are created on the first store.
        if (!state.AuctionHouse.HeadquartersFreightByCompanyId.TryGetValue(companyId, out var freight))
        {
            freight = [];
            state.AuctionHouse.HeadquartersFreightByCompanyId[companyId] = freight;
        }

        freight[resource] = freight.GetValueOrDefault(resource) + accepted;
        return accepted;
    }

    /// <summary>Removes freight from the HQ yard, for example when a warehouse purchaser rejects unusable quantity.</summary>
    public static int TakeHeadquartersFreight(GameState state, Guid companyId, ResourceType resource, int quantity)
    {
        // Only unreserved units can be taken, so auction reservations are never drawn down here.
        // With 12 stored and 10 reserved, a request for 5 takes 2.
        if (quantity <= 0 || !state.AuctionHouse.HeadquartersFreightByCompanyId.TryGetValue(companyId, out var freight)) return 0;
        var taken = Math.Min(quantity, GetHeadquartersFreightAvailableStock(state, companyId, resource));
        if (taken <= 0) return 0;
        var remaining = freight.GetValueOrDefault(resource) - taken;
        if (remaining <= 0) freight.Remove(resource);
        else freight[resource] = remaining;
        // Empty per-resource and per-company entries are removed, so later lookups fall back to
        // zero.
        if (freight.Count == 0) state.AuctionHouse.HeadquartersFreightByCompanyId.Remove(companyId);
        return taken;
    }

    private static bool ReserveHeadquartersFreightForAuction(
        GameState state,
        Guid companyId,
        ResourceType resource,
        int quantity)
    {
        // Reserving needs that many unreserved units; the stock itself is not moved until the lot
        // settles.
        if (!Warehouse.CanStore(resource) || quantity <= 0
            || GetHeadquartersFreightAvailableStock(state, companyId, resource) < quantity)
        {
            return false;
        }

        if (!state.AuctionHouse.HeadquartersFreightReservedForAuctionByCompanyId.TryGetValue(companyId, out var freight))
        {
            freight = [];
            state.AuctionHouse.HeadquartersFreightReservedForAuctionByCompanyId[companyId] = freight;
        }

        // Adds to any existing reservation for the resource.
        freight[resource] = freight.GetValueOrDefault(resource) + quantity;
        return true;
    }

    private static void ReleaseHeadquartersFreightReservation(
        GameState state,
        Guid companyId,
        ResourceType resource,
        int quantity)
    {
        // Non-positive amounts and companies without reservations are ignored.
        if (quantity <= 0 || !state.AuctionHouse.HeadquartersFreightReservedForAuctionByCompanyId.TryGetValue(companyId, out var freight))
            return;
        // Clamped at zero, so releasing more than is reserved simply clears the entry.
        var remaining = Math.Max(0, freight.GetValueOrDefault(resource) - quantity);
        if (remaining == 0) freight.Remove(resource);
        else freight[resource] = remaining;
        if (freight.Count == 0)
        {
            state.AuctionHouse.HeadquartersFreightReservedForAuctionByCompanyId.Remove(companyId);
        }
    }

    private static int TakeReservedHeadquartersFreight(
        GameState state,
        Guid companyId,
        ResourceType resource,
        int quantity)
    {
        // Takes the smallest of the request, the reservation and the stock, so settlement never
        // removes unreserved units. With 10 reserved, 8 stored and a request of 10, only 8 are
        // taken, and TransferCargo compares that with the lot quantity.
        var taken = Math.Min(
            quantity,
            Math.Min(
                GetHeadquartersFreightReservedForAuction(state, companyId, resource),
                GetHeadquartersFreight(state, companyId, resource)));
        if (taken <= 0) return 0;
        // The reservation is released for the units taken before the stock itself is reduced.
        ReleaseHeadquartersFreightReservation(state, companyId, resource, taken);
        if (!state.AuctionHouse.HeadquartersFreightByCompanyId.TryGetValue(companyId, out var freight)) return 0;
        var remaining = Math.Max(0, freight.GetValueOrDefault(resource) - taken);
        if (remaining == 0) freight.Remove(resource);
        else freight[resource] = remaining;
        if (freight.Count == 0) state.AuctionHouse.HeadquartersFreightByCompanyId.Remove(companyId);
        return taken;
    }

    /// <summary>Builds one registered train from a company's blueprint at its fixed per-build cost.</summary>
    public static string BuildBlueprintTrain(GameState state, Guid companyId, Guid blueprintId)
    {
        var company = GetCompany(state, companyId);
        // A blueprint is looked up by id and owning company, so another company's blueprint is
        // reported as not found.
        var blueprint = state.AuctionHouse.Blueprints.FirstOrDefault(candidate =>
            candidate.Id == blueprintId && candidate.CompanyId == companyId)
            ?? throw new InvalidOperationException("Blueprint not found.");
        if (blueprint.BuildsRemaining <= 0) throw new InvalidOperationException("This blueprint has no builds remaining.");
        // The cost check and the fleet check both run before the treasury is charged.
        if (company.Treasury < blueprint.BuildCost) throw new InvalidOperationException($"{company.Name} cannot afford the {blueprint.BuildCost:C0} build cost.");
        TrainFleetRules.EnsureCanAcquireTrain(state, company, true);

        company.SpendTreasury(blueprint.BuildCost);
        // BuiltCount records that one build of the allowance has been used.
        blueprint.BuiltCount++;
        // The built train's name drops the word blueprint from the licence name, and
        // CreateSpecialTrain makes it unique within the company's fleet.
        var trainName = GetBuiltBlueprintTrainName(state, blueprint.Name, blueprint.BaseTrainTypeId);
        CreateSpecialTrain(state, company, trainName, blueprint.BaseTrainTypeId,
            blueprint.SpeedMultiplier, blueprint.MaintenanceMultiplier,
            blueprint.PassengerCapacityBonus, blueprint.CargoCapacityBonus, true,
            sourceBlueprintId: blueprint.Id);
        return $"{company.Name} built {trainName} from its blueprint for {blueprint.BuildCost:C0}.";
    }

    private static string GetBuiltBlueprintTrainName(GameState state, string blueprintName, string baseTrainTypeId)
    {
        // Example: "Gresley Pacific [Blueprints]" loses the bracketed word and becomes "Gresley
        // Pacific ", and the trim then removes trailing spaces and any leading or trailing dash,
        // colon or pipe.
        var name = System.Text.RegularExpressions.Regex
            .Replace(blueprintName, @"\s*[\(\[]?\bblueprints?\b[\)\]]?\s*", " ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            .Trim([' ', '-', '–', '-', ':', '|']);
        if (!string.IsNullOrWhiteSpace(name)) return name;
        // A name that was only the blueprint word falls back to the base model name plus "
        // Special", or to "Special Train" if the model is unknown.
        return state.TrainTypes.TryGetValue(baseTrainTypeId, out var trainType) ? trainType.Name + " Special" : "Special Train";
    }

    /// <summary>True while a train is in either the pending or live sale.</summary>
    public static bool IsTrainListed(GameState state, Guid trainId) =>
        state.AuctionHouse.PendingConsignments.Any(consignment => consignment.TrainId == trainId)
        || state.AuctionHouse.CurrentSession?.Lots.Any(lot =>
            lot.SourceTrainId == trainId && lot.Status is AuctionLotStatus.Upcoming or AuctionLotStatus.Live) == true;

    /// <summary>Pauses or resumes the Auction House clock.</summary>
    public static string SetPaused(GameState state, bool isPaused)
    {
        // Pausing needs an Upcoming or Live session; otherwise this throws.
        var session = state.AuctionHouse.CurrentSession;
        if (session is null || session.Status == AuctionSessionStatus.Completed)
            throw new InvalidOperationException("There is no active Auction House session.");
        // Asking for the current state is reported without changing anything.
        if (state.AuctionHouse.IsPaused == isPaused)
            return isPaused ? "The Auction House is already paused." : "The Auction House is already running.";

        state.AuctionHouse.IsPaused = isPaused;
        return isPaused ? "The Auction House clock was paused." : "The Auction House clock resumed.";
    }

    private static void EnsureHumanPlayer(GameState state, Guid playerId)
    {
        // Players that exist but are AI-controlled are rejected in the same way as unknown ids.
        if (!state.Players.Any(player => player.Id == playerId && player.IsHuman))
            throw new InvalidOperationException("Only a human player can change Auction House viewing options.");
    }

    /// <summary>Closes the current or scheduled sale, passing every open lot.</summary>
    public static void CancelOpenSession(GameState state)
    {
        // With no open session, only pending freight reservations are released; pending train
        // consignments stay.
        var session = state.AuctionHouse.CurrentSession;
        if (session is null || session.Status == AuctionSessionStatus.Completed)
        {
            ReleasePendingCargoConsignments(state);
            return;
        }

        // Only the current lot can hold a leading bid, because bids are accepted on the live lot
        // alone.
        var live = session.CurrentLot;
        if (live is { Status: AuctionLotStatus.Live })
        {
            // The live lot's leading bid is refunded and its reserved freight released before it passes.
            RefundLeadingBid(state, live);
            ReleaseCargoReservation(state, live);
            live.CurrentBid = 0m;
            live.CurrentBidderCompanyId = null;
            live.CurrentBidDeliveryWarehouseId = null;
            live.Status = AuctionLotStatus.Passed;
        }

        // Any live lot was passed above; this loop passes the remaining Upcoming lots and releases
        // their freight reservations.
        foreach (var lot in session.Lots.Where(lot => lot.Status is AuctionLotStatus.Upcoming or AuctionLotStatus.Live))
        {
            ReleaseCargoReservation(state, lot);
            lot.Status = AuctionLotStatus.Passed;
        }

        // Consignments waiting for a future sale are also released and discarded, not only those
        // in this session.
        ReleasePendingCargoConsignments(state);
        // Marking Completed lets EnsureAnnualSession prepare the next session once the two-year
        // spacing allows; LastPreparedYear is not changed here.
        session.Status = AuctionSessionStatus.Completed;
        state.AuctionHouse.IsPaused = false;
        session.SecondsRemaining = 0d;
        session.SecondsUntilNextLot = 0d;
    }

    /// <summary>Releases reservations for unsold consignments.</summary>
    private static void ReleasePendingCargoConsignments(GameState state)
    {
        // Each reservation is released before the list is cleared, so no units stay held without a
        // consignment.
        foreach (var consignment in state.AuctionHouse.PendingCargoConsignments)
        {
            ReleaseCargoReservation(state, consignment);
        }
        state.AuctionHouse.PendingCargoConsignments.Clear();
    }

    private static AuctionSession CreateAnnualSession(GameState state, int year)
    {
        // Seeded from the AI decision seed and the year, so the same game seed and year produce
        // the same lots. Multiplication binds tighter than XOR in this expression.
        var random = new Random(state.AiDecisionSeed * 397 ^ year * 7919 ^ 23063);
        // Sorting by release year, generation and id makes index-based random picks reproducible
        // whatever the dictionary order.
        var availableTypes = state.TrainTypes.Values
            .Where(trainType => TrainCatalogue.IsReleased(state, trainType))
            // Rusted models are not offered at auction.
            .Where(trainType => TrainCatalogue.GetMarketStatus(state, trainType) != TrainStatus.Rusted)
            .OrderBy(trainType => TrainCatalogue.GetAvailableFromYear(state, trainType))
            .ThenBy(trainType => trainType.Generation)
            .ThenBy(trainType => trainType.Id)
            .ToList();
        // If no model qualifies, the earliest model is offered anyway, whatever its release or
        // market status.
        if (availableTypes.Count == 0)
            availableTypes.Add(state.TrainTypes.Values.OrderBy(trainType => TrainCatalogue.GetAvailableFromYear(state, trainType)).First());

        // Each generator runs at most once, and the fill-up loop below adds only cargo, so a
        // session holds at most one prototype, blueprint, concession and haulage lot.
        var generators = new List<Func<AuctionLot?>>
        {
            () => CreateGeneratedLot(availableTypes[random.Next(availableTypes.Count)], random, AuctionLotKind.PrototypeTrain, year),
            () => CreateGeneratedLot(availableTypes[random.Next(availableTypes.Count)], random, AuctionLotKind.Blueprint, year),
            () => CreateGeneratedCargoLot(state, random, year),
            () => CreateGovernmentConcessionLot(random, year),
            () => CreateHaulageContractLot(state, random, year)
        };

        var lots = new List<AuctionLot>();
        // Shuffling by random keys decides which lot kinds appear. Of these generators only the
        // haulage one returns null, and the loop then moves on to the next.
        foreach (var generate in generators.OrderBy(_ => random.Next()).ToList())
        {
            var generated = generate();
            if (generated is not null) lots.Add(generated);
            if (lots.Count == 3) break;
        }
        while (lots.Count < 3) lots.Add(CreateGeneratedCargoLot(state, random, year));

        // Generated lots come first, followed by consigned lots in listing order.
        var session = new AuctionSession { Year = year, Lots = lots };
        foreach (var consignment in state.AuctionHouse.PendingConsignments.ToList())
        {
            // A consigned train that no longer exists is dropped; either way, the consignment
            // leaves the pending list.
            if (state.CompanyTrains.Any(train => train.Id == consignment.TrainId))
                session.Lots.Add(CreateUsedTrainLot(state, consignment));
            state.AuctionHouse.PendingConsignments.Remove(consignment);
        }
        foreach (var consignment in state.AuctionHouse.PendingCargoConsignments.ToList())
        {
            // For warehouse stock, a missing warehouse makes the lifted comparison false. The
            // consignment must still have at least its quantity reserved; otherwise its
            // reservation is released and it is dropped.
            var reservationIsIntact = consignment.WarehouseId is { } warehouseId
                ? state.Warehouses.FirstOrDefault(candidate => candidate.Id == warehouseId && candidate.CompanyId == consignment.SellerCompanyId)?.GetReservedForAuction(consignment.Resource) >= consignment.Quantity
                : GetHeadquartersFreightReservedForAuction(state, consignment.SellerCompanyId, consignment.Resource) >= consignment.Quantity;
            if (reservationIsIntact)
            {
                session.Lots.Add(CreateCargoConsignmentLot(state, consignment));
            }
            else
            {
                ReleaseCargoReservation(state, consignment);
            }
            state.AuctionHouse.PendingCargoConsignments.Remove(consignment);
        }
        return session;
    }

    private static AuctionLot CreateGovernmentConcessionLot(Random random, int year)
    {
        // The concession, and so the lot's price, comes from the session's seeded Random passed in
        // by the caller.
        var concession = Concessions[random.Next(Concessions.Length)];
        // The era multiplier grows by 1 per cent for each year after 1820, and decimal division
        // keeps fractions: 1835 gives 1.15 and 1870 gives 1.5.
        var eraMultiplier = 1m + Math.Max(0, year - 1820) / 100m;
        // Example for 1870: the Station Building Grant opens at 2200 × 1.5 × 0.35 = 1155, rounded
        // to 1200, with a Buy It Now of 2970, rounded to 3000.
        var openingBid = concession.Kind == LegacyModifierKind.TrainMaintenance
            ? TrainMaintenanceConcessionOpeningBid
            : RoundToIncrement(concession.Value * eraMultiplier * 0.35m);
        var buyNow = RoundToIncrement(concession.Value * eraMultiplier * 0.9m);
        return new AuctionLot
        {
            Kind = AuctionLotKind.GovernmentConcession,
            Name = concession.Name,
            Description = concession.Description,
            ModifierKind = concession.Kind,
            ModifierPercent = concession.Percent,
            OpeningBid = openingBid,
            BuyNowPrice = buyNow
        };
    }

    private static AuctionLot? CreateHaulageContractLot(GameState state, Random random, int year)
    {
        // Only cities open in the session year qualify, sorted by name so the route list is stable
        // for the seeded Random.
        var cities = state.World.Cities
            .Where(city => FactoryInvestmentService.IsCityOpen(state, state.World, city, year))
            .OrderBy(city => city.Name)
            .ToList();
        // Returning null lets CreateAnnualSession try another generator.
        if (cities.Count < 2) return null;

        // Routes are ordered pairs, so A–B and B–A are separate candidates. Pairs closer than 5
        // hexes are dropped, and the longest max(4, city count) pairs are kept.
        var routes = cities
            .SelectMany(origin => cities
                .Where(destination => destination.Id != origin.Id)
                .Select(destination => new
                {
                    Origin = origin,
                    Destination = destination,
                    Distance = HexDistance(origin.Location, destination.Location)
                }))
            .Where(pair => pair.Distance >= 5)
            .OrderByDescending(pair => pair.Distance)
            .Take(Math.Max(4, cities.Count))
            .ToList();
        if (routes.Count == 0) return null;

        var route = routes[random.Next(routes.Count)];
        var resources = new[] { ResourceType.Goods, ResourceType.Coal, ResourceType.Oil, ResourceType.Steel, ResourceType.Products };
        var resource = resources[random.Next(resources.Length)];
        var eraYears = Math.Max(0, year - 1820);
        // Quantity is 18, plus half the years since 1820 by integer division, plus 0–12, clamped
        // to 18–70; in 1860 that gives 38–50 units.
        var quantity = Math.Clamp(18 + eraYears / 2 + random.Next(0, 13), 18, 70);
        var monthsToComplete = random.Next(24, 49);
        // Months are counted as one running index so the deadline carries across years. Session
        // year 1860, CurrentMonth 3 and 30 months give index 22352, which is September 1862.
        var deadlineMonthIndex = year * 12 + state.CurrentMonth - 1 + monthsToComplete;
        var deadlineYear = deadlineMonthIndex / 12;
        var deadlineMonth = deadlineMonthIndex % 12 + 1;
        // This holds the market price of the whole quantity, not of one unit.
        var unitValue = state.CargoMarket.GetUnitPrice(resource) * quantity;
        // The reward is three times that value plus 12 per unit per hex. Price 10, 30 units and 8
        // hexes give 900 + 2880 = 3780, rounded to 3800, so the lot opens at 460 with a Buy It Now
        // of 1350.
        var reward = RoundToIncrement(unitValue * 3m + route.Distance * quantity * 12m);
        // The DateTime in the description only formats the deadline month's name; its year is not
        // used.
        return new AuctionLot
        {
            Kind = AuctionLotKind.HaulageContract,
            Name = route.Origin.Name + " – " + route.Destination.Name + " Haulage Commission",
            Description = $"Carry {quantity} free-issued {resource} from {route.Origin.Name} to {route.Destination.Name} by "
                + $"{new DateTime(2000, deadlineMonth, 1):MMM} {deadlineYear}. The cargo may only be delivered there.",
            CargoResource = resource,
            CargoQuantity = quantity,
            HaulageOriginCityId = route.Origin.Id,
            HaulageDestinationCityId = route.Destination.Id,
            HaulageDeadlineYear = deadlineYear,
            HaulageDeadlineMonth = deadlineMonth,
            HaulageReward = reward,
            OpeningBid = Math.Max(50m, RoundToIncrement(reward * 0.12m)),
            BuyNowPrice = RoundToIncrement(reward * 0.35m)
        };
    }

    private static AuctionLot CreateGeneratedCargoLot(GameState state, Random random, int year)
    {
        // Products appear once; every other freight appears twice and so is drawn more often.
        var resources = new[]
        {
            ResourceType.Goods, ResourceType.Goods, ResourceType.Coal, ResourceType.Coal,
            ResourceType.Oil, ResourceType.Oil, ResourceType.Steel, ResourceType.Steel,
            ResourceType.Products
        };
        var resource = resources[random.Next(resources.Length)];
        // Quantities are Goods 3–6, Steel 5–10, Products 2–5, and Coal or Oil 10–20, since Next
        // excludes its upper bound.
        var quantity = resource switch
        {
            ResourceType.Goods => random.Next(3, 7),
            ResourceType.Steel => random.Next(5, 11),
            ResourceType.Products => random.Next(2, 6),
            _ => random.Next(MaximumHeadquartersCargoConsignment, 21)
        };
        // marketPrice is the value of the whole quantity.
        var marketPrice = state.CargoMarket.GetUnitPrice(resource) * quantity;
        // Example: Coal at 6 with 15 units is worth 90, so it opens at 49.5, rounded to 50, with a
        // Buy It Now of 103.5, rounded to 110. The floors below are 5 and 10.
        var openingBid = RoundToIncrement(marketPrice * 0.55m);
        var buyNow = RoundToIncrement(marketPrice * 1.15m);
        return new AuctionLot
        {
            Kind = AuctionLotKind.Cargo,
            Name = $"{year} {resource} Merchant Lot",
            Description =
                $"{quantity} units of {resource} from an independent merchant. " +
                "The winning company chooses delivery to its headquarters or an owned warehouse.",
            CargoResource = resource,
            CargoQuantity = quantity,
            OpeningBid = Math.Max(5m, openingBid),
            BuyNowPrice = Math.Max(MaximumHeadquartersCargoConsignment, buyNow)
        };
    }

    private static AuctionLot CreateCargoConsignmentLot(GameState state, AuctionCargoConsignment consignment)
    {
        // A null WarehouseId names the lot after the company HQ; otherwise the warehouse must
        // still exist for First to succeed.
        var originName = consignment.WarehouseId is { } warehouseId
            ? state.Warehouses.First(warehouse => warehouse.Id == warehouseId).Name
            : "Company HQ";
        return new AuctionLot
        {
            Kind = AuctionLotKind.Cargo,
            Name = $"{consignment.Quantity} {consignment.Resource} from {originName}",
            Description =
                $"{consignment.Quantity} units of {consignment.Resource} offered by "
                + $"{state.Companies.First(company => company.Id == consignment.SellerCompanyId).Name}. "
                + "The winning company chooses delivery to its headquarters or an owned warehouse.",
            SellerCompanyId = consignment.SellerCompanyId,
            SourceWarehouseId = consignment.WarehouseId,
            CargoResource = consignment.Resource,
            CargoQuantity = consignment.Quantity,
            OpeningBid = consignment.OpeningBid,
            BuyNowPrice = consignment.BuyNowPrice
        };
    }

    private static AuctionLot? CreateGeneratedLot(
        TrainType baseType,
        Random random,
        AuctionLotKind kind,
        int year)
    {
        // Speed ranges from 1.10 to 1.30 and maintenance from 0.65 to 0.90, in steps of 0.05. The
        // order of Random calls in this method shapes every later draw in the session.
        var speed = 1.10f + random.Next(0, 5) * 0.05f;
        var maintenance = 0.65m + random.Next(0, 6) * 0.05m;
        // If the model carries passengers, there is a 65 per cent chance of an extra carriage
        // holding 20 per cent of that capacity, rounded up to tens and at least 10; a capacity of
        // 120 gives 30.
        var passengerBonus = baseType.PassengerCapacity > 0 && random.NextDouble() < 0.65
            ? Math.Max(MaximumHeadquartersCargoConsignment, (int)Math.Ceiling(baseType.PassengerCapacity * 0.20d / 10d) * MaximumHeadquartersCargoConsignment)
            : 0;
        // A 20-unit freight bonus is given whenever the model has cargo capacity and no passenger
        // bonus was drawn, and otherwise with a 45 per cent chance. Short-circuiting means
        // NextDouble is drawn only in that second case.
        var cargoBonus = baseType.CargoCapacity > 0 && (passengerBonus == 0 || random.NextDouble() < 0.45)
            ? MaximumWarehouseCargoConsignment
            : 0;
        var prefix = kind == AuctionLotKind.Blueprint
            ? BlueprintPrefixes[random.Next(BlueprintPrefixes.Length)]
            : PrototypePrefixes[random.Next(PrototypePrefixes.Length)];
        var suffix = kind == AuctionLotKind.Blueprint ? " Works Design" : " Prototype";
        var name = prefix + " " + baseType.Name + suffix;

        // Quality example: speed 1.20, maintenance 0.70 and a 30-seat bonus give 1 + 0.36 + 0.24 +
        // 0.30 = 1.90.
        var quality = 1m + (decimal)(speed - 1f) * 1.8m + (1m - maintenance) * 0.8m
                      + (passengerBonus + cargoBonus) / 100m;
        var unitValue = baseType.PurchaseCost * quality;
        // For a base cost of 1000 and quality 1.90, a prototype opens at 1235, rounded to 1250,
        // with a Buy It Now of 3325, rounded to 3350. A blueprint opens at 1710, rounded to 1750,
        // with a Buy It Now of 4180, rounded to 4200.
        var openingBid = RoundToIncrement(unitValue * (kind == AuctionLotKind.Blueprint ? 0.9m : 0.65m));
        var buyNowPrice = RoundToIncrement(unitValue * (kind == AuctionLotKind.Blueprint ? 2.2m : 1.75m));
        // A blueprint allows 2–4 builds, each costing 80 per cent of the base purchase price;
        // prototypes have neither.
        var buildAllowance = kind == AuctionLotKind.Blueprint ? random.Next(2, 5) : 0;
        var buildCost = kind == AuctionLotKind.Blueprint
            ? RoundToIncrement(baseType.PurchaseCost * 0.8m)
            : 0m;
        return new AuctionLot
        {
            Kind = kind,
            Name = name,
            Description = kind == AuctionLotKind.Blueprint
                ? $"Exclusive {buildAllowance}-build engineering licence, based on the {baseType.Name}."
                : "A one-off works demonstrator based on the " + baseType.Name + ".",
            BaseTrainTypeId = baseType.Id,
            OpeningBid = Math.Max(5m, openingBid),
            BuyNowPrice = Math.Max(MaximumHeadquartersCargoConsignment, buyNowPrice),
            SpeedMultiplier = speed,
            MaintenanceMultiplier = maintenance,
            PassengerCapacityBonus = passengerBonus,
            CargoCapacityBonus = cargoBonus,
            BlueprintBuildAllowance = buildAllowance,
            BlueprintBuildCost = buildCost
        };
    }

    private static AuctionLot CreateUsedTrainLot(GameState state, AuctionTrainConsignment consignment)
    {
        // First throws if the train is missing. CreateAnnualSession checks that the train exists
        // before calling this, and the listing path passes a train it has just found.
        var train = state.CompanyTrains.First(train => train.Id == consignment.TrainId);
        // Capacity bonuses are not copied, because the existing train, carriages and all, is what
        // transfers on sale.
        return new AuctionLot
        {
            Kind = AuctionLotKind.UsedTrain,
            Name = GetTrainName(state, train),
            Description = $"Used {train.Status.ToString().ToLowerInvariant()} train offered by "
                          + $"{state.Companies.First(company => company.Id == consignment.SellerCompanyId).Name}.",
            BaseTrainTypeId = train.TrainTypeId,
            SellerCompanyId = consignment.SellerCompanyId,
            SourceTrainId = train.Id,
            OpeningBid = consignment.OpeningBid,
            BuyNowPrice = consignment.BuyNowPrice,
            SpeedMultiplier = train.SpeedMultiplier,
            MaintenanceMultiplier = train.MaintenanceMultiplier
        };
    }

    private static void StartCurrentLot(GameState state, AuctionSession session, ICollection<string> messages)
    {
        var lot = session.CurrentLot;
        // Running past the last lot closes the session, for example after the final lot was
        // withdrawn here and its gap expired.
        if (lot is null)
        {
            session.Status = AuctionSessionStatus.Completed;
            state.AuctionHouse.IsPaused = false;
            RescheduleAfterCompletedSession(state);
            messages.Add($"The {session.Year} Auction House has closed.");
            return;
        }

        // A used-train lot is withdrawn when it has no source train or the train no longer exists;
        // the gap then moves on to the next lot without a live phase.
        if (lot.Kind == AuctionLotKind.UsedTrain
            && lot.SourceTrainId is not { } sourceTrainId
            || (lot.Kind == AuctionLotKind.UsedTrain
                && lot.SourceTrainId is { } candidateTrainId
                && !state.CompanyTrains.Any(train => train.Id == candidateTrainId)))
        {
            lot.Status = AuctionLotStatus.Passed;
            messages.Add(lot.Name + " was withdrawn before auction.");
            session.SecondsUntilNextLot = InterLotSeconds;
            return;
        }

        // Only seller consignments are checked; generated merchant lots have no seller and no
        // reservation.
        if (lot.Kind == AuctionLotKind.Cargo && lot.SellerCompanyId is not null
            && !CargoConsignmentIsAvailable(state, lot))
        {
            // Whatever reservation remains is released before the lot is passed.
            ReleaseCargoReservation(state, lot);
            lot.Status = AuctionLotStatus.Passed;
            messages.Add(lot.Name + " was withdrawn before auction.");
            session.SecondsUntilNextLot = InterLotSeconds;
            return;
        }

        lot.Status = AuctionLotStatus.Live;
        // Each lot starts with the full 18 seconds. AI bid timings are stored on the lot itself,
        // in AiNextBidAtSeconds.
        session.SecondsRemaining = LotDurationSeconds;
        // Lot numbers in messages start at 1.
        messages.Add($"Auction House lot {session.CurrentLotIndex + 1}: {lot.Name} is now open.");
    }

    /// <summary>
    /// Closes the current lot by settling it with the leader or passing it, then starts the
    /// inter-lot gap or closes the session.
    /// </summary>
    private static void ResolveCurrentLot(GameState state, AuctionSession session, ICollection<string> messages)
    {
        var lot = session.CurrentLot;
        if (lot is null) return;

        // No leading bidder means no money is held, so the lot passes and any seller reservation
        // is freed.
        if (lot.CurrentBidderCompanyId is not { } winnerId)
        {
            ReleaseCargoReservation(state, lot);
            lot.Status = AuctionLotStatus.Passed;
            // A receivership lot that draws no bidder forces the railway's liquidation.
            if (lot.Kind == AuctionLotKind.Receivership
                && lot.ReceivershipCompanyId is { } failedId
                && state.Companies.FirstOrDefault(company => company.Id == failedId) is { } estate)
            {
                // An unsold receivership lot liquidates the failed company instead of reporting a
                // pass.
                messages.Add(CompanyReceivershipService.Liquidate(state, estate));
            }
            else
            {
                messages.Add(lot.Name + " passed without a bid.");
            }
        }
        else
        {
            // The winner paid when bidding, so settlement only hands over the prize and pays any
            // seller.
            var buyer = GetCompany(state, winnerId);
            SettleLot(state, buyer, lot);
            // Sold is set only after SettleLot returns.
            lot.Status = AuctionLotStatus.Sold;
            messages.Add($"{buyer.Name} won {lot.Name} for {lot.CurrentBid:C0}.");
        }

        // Completion is checked by index, so the final lot closes the session at once, without an
        // inter-lot gap.
        if (session.CurrentLotIndex >= session.Lots.Count - 1)
        {
            session.Status = AuctionSessionStatus.Completed;
            state.AuctionHouse.IsPaused = false;
            session.SecondsRemaining = 0d;
            RescheduleAfterCompletedSession(state);
            messages.Add($"The {session.Year} Auction House has closed.");
        }
        else
        {
            // Otherwise the clock is cleared and the 4-second gap starts; Update advances the
            // index when it expires.
            session.SecondsRemaining = 0d;
            session.SecondsUntilNextLot = InterLotSeconds;
        }
    }

    /// <summary>
    /// Example: a session prepared in 1850 that closes in 1851 moves LastPreparedYear to 1851, so
    /// the next session waits until 1853.
    /// </summary>
    private static void RescheduleAfterCompletedSession(GameState state)
    {
        // The next sale is timed from the later of the preparation year and the closing year.
        state.AuctionHouse.LastPreparedYear = Math.Max(state.AuctionHouse.LastPreparedYear, state.CurrentYear);
    }

    private static void SettleLot(GameState state, Company buyer, AuctionLot lot)
    {
        switch (lot.Kind)
        {
            case AuctionLotKind.PrototypeTrain:
                // A prototype win creates a new special train for the buyer and records its id on
                // the lot.
                lot.AwardedTrainId = CreateSpecialTrain(state, buyer, lot.Name, lot.BaseTrainTypeId,
                    lot.SpeedMultiplier, lot.MaintenanceMultiplier,
                    lot.PassengerCapacityBonus, lot.CargoCapacityBonus, false).Id;
                break;
            case AuctionLotKind.Blueprint:
                // A blueprint win stores a licence for later builds through BuildBlueprintTrain;
                // no train is created now.
                state.AuctionHouse.Blueprints.Add(new TrainBlueprint
                {
                    CompanyId = buyer.Id,
                    Name = lot.Name,
                    BaseTrainTypeId = lot.BaseTrainTypeId,
                    SpeedMultiplier = lot.SpeedMultiplier,
                    MaintenanceMultiplier = lot.MaintenanceMultiplier,
                    PassengerCapacityBonus = lot.PassengerCapacityBonus,
                    CargoCapacityBonus = lot.CargoCapacityBonus,
                    BuildAllowance = lot.BlueprintBuildAllowance,
                    BuildCost = lot.BlueprintBuildCost
                });
                break;
            case AuctionLotKind.UsedTrain:
                // A used train moves to the buyer, and the seller receives its share inside
                // TransferUsedTrain.
                TransferUsedTrain(state, buyer, lot);
                lot.AwardedTrainId = lot.SourceTrainId;
                break;
            case AuctionLotKind.Cargo:
                TransferCargo(state, buyer, lot);
                break;
            case AuctionLotKind.GovernmentConcession:
                // A concession without a kind, or with a zero percent, throws rather than granting
                // nothing.
                if (lot.ModifierKind is not { } concessionKind || lot.ModifierPercent == 0m)
                    throw new InvalidOperationException("Government concession has no company bonus.");
                // The buyer gains the concession's modifier, labelled with the lot name.
                buyer.Modifiers.Add(new LegacyCompanyModifier(concessionKind, lot.ModifierPercent, lot.Name));
                break;
            case AuctionLotKind.HaulageContract:
                AwardHaulageContract(state, buyer, lot);
                break;
            case AuctionLotKind.Receivership:
            {
                // Receivership settles by handing the failed company to the buyer at the winning
                // bid; a missing estate throws.
                if (lot.ReceivershipCompanyId is not { } failedId)
                    throw new InvalidOperationException("Receivership lot has no railway estate.");
                var estate = state.Companies.FirstOrDefault(company => company.Id == failedId)
                    ?? throw new InvalidOperationException("The railway in receivership no longer exists.");
                CompanyReceivershipService.Acquire(state, buyer, estate, lot.CurrentBid);
                break;
            }
        }
    }

    private static void AwardHaulageContract(GameState state, Company buyer, AuctionLot lot)
    {
        // Every haulage field must be present; any gap throws before a contract is added.
        if (lot.CargoResource is not { } resource
            || lot.CargoQuantity <= 0
            || lot.HaulageOriginCityId is not { } originId
            || lot.HaulageDestinationCityId is not { } destinationId)
        {
            throw new InvalidOperationException("Haulage commission is incomplete.");
        }

        // The win becomes a private contract already secured by the buyer, with the lot's full
        // quantity to carry, the lot's deadline, and its reward plus a 3 per cent share-price
        // bonus.
        state.PublicContracts.Add(new PublicContract
        {
            Name = lot.Name,
            Resource = resource,
            OriginCityId = originId,
            DestinationCityId = destinationId,
            TargetQuantity = lot.CargoQuantity,
            CreatedYear = state.CurrentYear,
            ExpiresYear = lot.HaulageDeadlineYear,
            ExpiresMonth = lot.HaulageDeadlineMonth,
            IsPrivate = true,
            IsAuctionHaulage = true,
            SecuredCompanyId = buyer.Id,
            SecuredYear = state.CurrentYear,
            HaulageCargoRemaining = lot.CargoQuantity,
            Reward = new PublicContractReward
            {
                CompanyRevenue = lot.HaulageReward,
                SharePricePercent = 3m
            }
        });
    }

    private static void TransferCargo(GameState state, Company buyer, AuctionLot lot)
    {
        if (lot.CargoResource is not { } resource || lot.CargoQuantity <= 0)
            throw new InvalidOperationException("Cargo lot is incomplete.");
        var quantity = lot.CargoQuantity;

        // Only consigned lots have a seller; generated merchant freight takes no stock and pays no
        // one.
        if (lot.SellerCompanyId is { } sellerId)
        {
            // A warehouse lot uses only that source warehouse's separate stock. A consignment from
            // company HQ can never remove freight reserved for that company's own warehouses.
            var sourceTaken = lot.SourceWarehouseId is { } warehouseId
                ? state.Warehouses.FirstOrDefault(candidate =>
                    candidate.Id == warehouseId && candidate.CompanyId == sellerId)?.TakeReservedForAuction(resource, quantity) ?? 0
                : TakeReservedHeadquartersFreight(state, sellerId, resource, quantity);
            // Settlement needs the whole listed quantity; a shortfall throws.
            if (sourceTaken != quantity)
            {
                throw new InvalidOperationException("The listed freight is no longer available.");
            }

            // As with trains, the venue keeps 5 per cent.
            var seller = GetCompany(state, sellerId);
            // The seller gets 95 per cent, rounded to whole units with halves away from zero: a
            // winning bid of 245 pays 232.75, rounded to 233.
            var sellerPayment = Math.Round(lot.CurrentBid * (1m - SellerCommissionRate),
                0, MidpointRounding.AwayFromZero);
            if (sellerPayment > 0m) seller.AddToTreasury(sellerPayment);
        }

        var deliveredToWarehouse = 0;
        // The chosen warehouse takes what it can; Store returns the amount actually stored.
        if (lot.CurrentBidDeliveryWarehouseId is { } deliveryWarehouseId
            && state.Warehouses.FirstOrDefault(warehouse =>
                warehouse.Id == deliveryWarehouseId && warehouse.CompanyId == buyer.Id) is { } warehouse)
        {
            deliveredToWarehouse = warehouse.Store(resource, quantity);
        }

        // The rest goes to the buyer's HQ yard, capped at 20 units per resource, and anything
        // beyond that is recorded as discarded. For example, 15 units with a warehouse taking 6
        // and HQ already holding 18 gives 6, 2 and 7 discarded.
        var remainingForHeadquarters = quantity - deliveredToWarehouse;
        var deliveredToHeadquarters = StoreHeadquartersFreight(state, buyer.Id, resource, remainingForHeadquarters);
        lot.CargoDeliveredToWarehouse = deliveredToWarehouse;
        lot.CargoDeliveredToHeadquarters = deliveredToHeadquarters;
        lot.CargoDiscarded = Math.Max(0, remainingForHeadquarters - deliveredToHeadquarters);
    }

    private static bool CargoConsignmentIsAvailable(GameState state, AuctionLot lot)
    {
        // Incomplete lots count as unavailable, so StartCurrentLot withdraws them.
        if (lot.CargoResource is not { } resource
            || lot.SellerCompanyId is not { } sellerId
            || lot.CargoQuantity <= 0)
        {
            return false;
        }

        // Both the stock and the reservation must cover the quantity; stock drawn down, or a
        // reservation released elsewhere, withdraws the lot.
        if (lot.SourceWarehouseId is not { } warehouseId)
        {
            return GetHeadquartersFreight(state, sellerId, resource) >= lot.CargoQuantity
                && GetHeadquartersFreightReservedForAuction(state, sellerId, resource) >= lot.CargoQuantity;
        }
        var warehouse = state.Warehouses.FirstOrDefault(candidate =>
            candidate.Id == warehouseId && candidate.CompanyId == sellerId);
        return warehouse is not null
            && warehouse.GetStock(resource) >= lot.CargoQuantity
            && warehouse.GetReservedForAuction(resource) >= lot.CargoQuantity;
    }

    private static void ReleaseCargoReservation(GameState state, AuctionLot lot)
    {
        // Only freight lots from a seller hold a reservation. Other lots return here, so this can
        // be called on any lot.
        if (lot.Kind != AuctionLotKind.Cargo
            || lot.CargoResource is not { } resource
            || lot.SellerCompanyId is not { } sellerId
            || lot.CargoQuantity <= 0)
        {
            return;
        }

        // A warehouse that has gone or changed owner is skipped by the null-conditional call.
        if (lot.SourceWarehouseId is { } warehouseId)
        {
            state.Warehouses.FirstOrDefault(warehouse =>
                    warehouse.Id == warehouseId && warehouse.CompanyId == sellerId)
                ?.ReleaseAuctionReservation(resource, lot.CargoQuantity);
        }
        else
        {
            ReleaseHeadquartersFreightReservation(state, sellerId, resource, lot.CargoQuantity);
        }
    }

    /// <summary>
    /// This overload releases the reservation of a consignment that is still pending outside a
    /// session.
    /// </summary>
    private static void ReleaseCargoReservation(GameState state, AuctionCargoConsignment consignment)
    {
        if (consignment.WarehouseId is { } warehouseId)
        {
            state.Warehouses.FirstOrDefault(warehouse =>
                    warehouse.Id == warehouseId && warehouse.CompanyId == consignment.SellerCompanyId)
                ?.ReleaseAuctionReservation(consignment.Resource, consignment.Quantity);
        }
        else
        {
            ReleaseHeadquartersFreightReservation(state, consignment.SellerCompanyId, consignment.Resource,
                consignment.Quantity);
        }
    }

    private static void TransferUsedTrain(GameState state, Company buyer, AuctionLot lot)
    {
        // Fleet limits are checked before the train is touched.
        TrainFleetRules.EnsureCanAcquireTrain(state, buyer, false);
        if (lot.SourceTrainId is not { } trainId)
            throw new InvalidOperationException("Used train lot has no source train.");
        var train = state.CompanyTrains.FirstOrDefault(candidate => candidate.Id == trainId)
            ?? throw new InvalidOperationException("The listed train is no longer available.");
        // A lot without a seller pays no one.
        var seller = lot.SellerCompanyId is { } sellerId ? GetCompany(state, sellerId) : null;

        // Sale of a moving train vacates the old service and its routes. Otherwise the original owner
        // could keep the completed consignment operating after ownership transferred.
        foreach (var service in state.TrainServices.Where(service => service.CompanyTrainId == train.Id).ToList())
        {
            // Services are disabled and removed one by one, and a route is stopped once none of
            // its services remain.
            service.IsEnabled = false;
            service.IsRunning = false;
            state.TrainServices.Remove(service);
            var route = state.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
            if (route is not null
                && !state.TrainServices.Any(candidate => candidate.TrainRouteId == route.Id))
                route.IsRunning = false;
        }

        train.AssignedServiceId = null;
        // The train is reset to idle at the start of its schedule, and its loads are cleared, so
        // cargo aboard at the time of sale is lost.
        train.RunState = TrainRunState.Idle;
        train.StateElapsedSeconds = 0d;
        train.CurrentLegIndex = 0;
        train.CurrentStopIndex = 0;
        train.LoadsByCarriageId.Clear();
        train.CompanyId = buyer.Id;
        // The name is kept where possible but made unique among the buyer's other trains.
        train.Name = RailAssetNamingService.EnsureUniqueName(
            string.IsNullOrWhiteSpace(train.Name) ? GetTrainName(state, train) : train.Name,
            state.CompanyTrains.Where(candidate => candidate.CompanyId == buyer.Id && candidate.Id != train.Id).Select(candidate => candidate.Name));
        if (seller is not null)
        {
            var sellerPayment = Math.Round(lot.CurrentBid * (1m - SellerCommissionRate),
                0, MidpointRounding.AwayFromZero);
            if (sellerPayment > 0m) seller.AddToTreasury(sellerPayment);
        }
    }

    /// <summary>
    /// Builds a new special-edition train for prototype wins and blueprint builds, adds it to
    /// CompanyTrains and registers the acquisition.
    /// </summary>
    private static CompanyTrain CreateSpecialTrain(
        GameState state,
        Company company,
        string name,
        string baseTrainTypeId,
        float speedMultiplier,
        decimal maintenanceMultiplier,
        int passengerCapacityBonus,
        int cargoCapacityBonus,
        bool includeAuctionReservation,
        Guid? sourceBlueprintId = null)
    {
        TrainFleetRules.EnsureCanAcquireTrain(state, company, includeAuctionReservation);
        // The base model must exist; this is checked after the fleet check.
        if (!state.TrainTypes.TryGetValue(baseTrainTypeId, out var baseType))
            throw new InvalidOperationException("Auction train base model not found.");

        var train = new CompanyTrain
        {
            CompanyId = company.Id,
            TrainTypeId = baseTrainTypeId,
            Name = RailAssetNamingService.EnsureUniqueName(
                name,
                state.CompanyTrains.Where(candidate => candidate.CompanyId == company.Id).Select(candidate => candidate.Name)),
            Status = TrainStatus.Active,
            SpeedMultiplier = speedMultiplier,
            MaintenanceMultiplier = maintenanceMultiplier,
            IsSpecialEdition = true,
            SourceBlueprintId = sourceBlueprintId
        };
        // Bonus capacity is added as extra carriages, with no yearly maintenance, on top of the
        // model's default carriages.
        train.Carriages.AddRange(TrainCatalogue.CreateDefaultCarriages(baseType));
        if (passengerCapacityBonus > 0)
        {
            train.Carriages.Add(new TrainCarriage
            {
                Kind = CarriageKind.Passenger,
                Capacity = passengerCapacityBonus,
                MaintenancePerYear = 0m
            });
        }
        if (cargoCapacityBonus > 0)
        {
            train.Carriages.Add(new TrainCarriage
            {
                Kind = CarriageKind.Freight,
                Capacity = cargoCapacityBonus,
                MaintenancePerYear = 0m
            });
        }

        state.CompanyTrains.Add(train);
        // The acquisition is registered against the base model once the train is in the fleet.
        TrainLifecycleService.RegisterAcquisition(state, baseType, company.Id);
        return train;
    }

    /// <summary>
    /// Runs on each tick of a live lot, after the clock has been reduced, and lets AI-led companies
    /// place minimum bids when their planned time arrives.
    /// </summary>
    private static bool ApplyAiBids(
        GameState state,
        AuctionSession session,
        AuctionLot lot,
        ICollection<string> messages)
    {
        // Scenarios that disable AI decisions stop all AI bidding; human bids are unaffected.
        if (state.ScenarioDisableAiDecisions) return false;

        var changed = false;
        // Candidates are ordered by id, so the bidding order, and so who leads after a tick, is
        // the same for the same state.
        var eligible = state.Companies.Where(company =>
                company.PresidentId is not null && !company.IsInReceivership)
            .OrderBy(company => company.Id)
            .ToList();
        foreach (var company in eligible)
        {
            // Only companies with an AI president bid; the seller and the current leader are
            // skipped as well.
            var president = state.Players.FirstOrDefault(player =>
                player.IsHuman == false && player.Id == company.PresidentId);
            if (president is null
                || lot.SellerCompanyId == company.Id
                || lot.CurrentBidderCompanyId == company.Id)
                continue;

            // On first sight of a lot, a company plans its first bid at a seeded delay below the
            // current clock, but not below 1 second. With 18 seconds left and a 4-second delay, it
            // waits until 14.
            if (!lot.AiNextBidAtSeconds.TryGetValue(company.Id, out var nextBidAt))
            {
                nextBidAt = Math.Max(1d, session.SecondsRemaining - GetAiBidDelay(state, lot, company, lot.BidCount));
                lot.AiNextBidAtSeconds[company.Id] = nextBidAt;
            }

            // Times are compared as seconds remaining, so a bid is due once the clock falls to the
            // planned value.
            if (session.SecondsRemaining > nextBidAt)
                continue;

            var maximumBid = GetAiMaximumBid(state, company, president, lot);
            var bid = GetMinimumBid(lot);
            // AI bids are exactly the next minimum, and only within the company's cap and
            // treasury.
            if (bid <= maximumBid && company.Treasury >= bid)
            {
                var deliveryWarehouse = GetPreferredCargoDeliveryWarehouse(state, company, lot);
                messages.Add(PlaceBid(state, company.Id, lot.Id, bid, deliveryWarehouse));
                changed = true;
            }

            // The next attempt is rescheduled whether or not a bid was made, with a fresh delay
            // for the next bid number, so a company that could not bid checks again later in the
            // same lot.
            lot.AiNextBidAtSeconds[company.Id] = Math.Max(
                0d,
                session.SecondsRemaining - GetAiBidDelay(state, lot, company, lot.BidCount + 1));
        }

        return changed;
    }

    /// <summary>
    /// Caps an AI company's bid by lot kind; each branch keeps back a treasury reserve and compares
    /// what is left with a valuation of the lot.
    /// </summary>
    private static decimal GetAiMaximumBid(GameState state, Company company, Player president, AuctionLot lot)
    {
        // Every branch except train lots is trimmed by LimitToPreServiceReserve; train lots fold
        // the same reserve into their operating reserve.
        var preServiceReserve = AiDirector.GetPreServiceAuctionReserve(state, company);
        decimal LimitToPreServiceReserve(decimal maximum) =>
            Math.Min(maximum, Math.Max(0m, company.Treasury - preServiceReserve));

        if (lot.Kind == AuctionLotKind.Receivership)
        {
            if (lot.ReceivershipCompanyId is not { } failedId
                || state.Companies.FirstOrDefault(candidate => candidate.Id == failedId) is not { } estate)
            {
                return 0m;
            }

            // Example: Operations 3 gives a reserve of max(150, 225) = 225, so with a treasury of
            // 5000 the company can offer up to 4775 before the estate cap.
            var reserve = Math.Max(150m, company.Operations * 75m);
            // Aggression starts at 0.48 and rises by 0.08 per step of the president's difficulty
            // value; the cap is that fraction of the estimated estate value.
            var aggression = 0.48m + (int)president.AiDifficulty * 0.08m;
            var intrinsicCap = CompanyReceivershipService.EstimateEstateValue(state, estate) * aggression;
            return LimitToPreServiceReserve(
                Math.Min(Math.Max(0m, company.Treasury - reserve), RoundToIncrement(intrinsicCap)));
        }

        if (lot.Kind == AuctionLotKind.Cargo)
        {
            // Do not compete for goods this company cannot move or store.
            return LimitToPreServiceReserve(GetAiMaximumCargoBid(state, company, president, lot));
        }

        if (lot.Kind == AuctionLotKind.GovernmentConcession)
        {
            // Freight and track personalities value matching concessions 25 per cent higher.
            var personalityFit = lot.ModifierKind switch
            {
                LegacyModifierKind.CargoRevenue or LegacyModifierKind.FreightCapacity or LegacyModifierKind.PortCargoRevenue
                    when president.AiPersonality == AiPersonality.FreightBaron => 1.25m,
                LegacyModifierKind.TrackBuildCost or LegacyModifierKind.TrackBuildSpeed or LegacyModifierKind.StationBuildCost
                    when president.AiPersonality == AiPersonality.TrackEngineer => 1.25m,
                _ => 1m
            };
            // Value is 85 per percentage point: the 30 per cent Station Building Grant is worth
            // 2550 to most presidents and 3187.5, rounded to 3200, to a track engineer.
            var value = Math.Abs(lot.ModifierPercent) * 85m * personalityFit;
            var reserve = Math.Max(250m, company.Operations * 150m);
            return LimitToPreServiceReserve(
                Math.Min(Math.Max(0m, company.Treasury - reserve), RoundToIncrement(value)));
        }

        if (lot.Kind == AuctionLotKind.HaulageContract)
        {
            var reserve = Math.Max(250m, lot.HaulageReward * 0.08m);
            // True when the company owns any train with a freight carriage.
            var needsOwnedFreight = state.CompanyTrains.Any(train =>
                train.CompanyId == company.Id
                && train.Carriages.Any(carriage => carriage.Kind == CarriageKind.Freight));
            var securedContracts = state.PublicContracts.Count(contract =>
                contract.IsSecuredPrivate && contract.SecuredCompanyId == company.Id);
            // Companies with no freight carriage or no spare operations capacity never bid for a haulage commission.
            if (!needsOwnedFreight || securedContracts >= Math.Max(0, company.Operations)) return 0m;
            // Passenger and freight personalities cap at 45 per cent of the reward times 1.15, and
            // others times 0.90. A reward of 3800 gives 1966.5, rounded to 2000, or 1539, rounded
            // to 1550.
            var ambition = president.AiPersonality is AiPersonality.PassengerMagnate or AiPersonality.FreightBaron ? 1.15m : 0.90m;
            return LimitToPreServiceReserve(
                Math.Min(Math.Max(0m, company.Treasury - reserve),
                         RoundToIncrement(lot.HaulageReward * 0.45m * ambition)));
        }

        // Prototype and used-train lots are skipped when the fleet is full; blueprints are not
        // checked here.
        var acquiresTrain = lot.Kind is AuctionLotKind.PrototypeTrain or AuctionLotKind.UsedTrain;
        if (acquiresTrain && !TrainFleetRules.CanAcquireTrain(state, company, true))
            return 0m;
        if (!state.TrainTypes.TryGetValue(lot.BaseTrainTypeId, out var baseType))
            return 0m;
        // This valuation weights speed at 1.5 and divides bonuses by 120. Speed 1.20, maintenance
        // 0.70, a bonus of 30 and a cost of 1000 give 1000 × 1.79 = 1790.
        var unitValue = baseType.PurchaseCost
                        * (1m + (decimal)(lot.SpeedMultiplier - 1f) * 1.5m + (1m - lot.MaintenanceMultiplier) * 0.8m
                           + (lot.PassengerCapacityBonus + lot.CargoCapacityBonus) / 120m);
        var personality = president.AiPersonality switch
        {
            AiPersonality.PassengerMagnate when baseType.PassengerCapacity > 0 => 1.15m,
            AiPersonality.FreightBaron when baseType.CargoCapacity > 0 => 1.15m,
            AiPersonality.TrackEngineer => 1.06m,
            _ => 1m
        };
        // Difficulty starts at 0.72 and adds 0.07 per step of the president's difficulty value.
        var difficulty = 0.72m + (int)president.AiDifficulty * 0.07m;
        // A blueprint's worth grows with its build allowance: 3 builds give 0.65 + 1.35 = 2.0,
        // capped at 2.4. Used trains are valued at 0.72.
        var lotTypeValue = lot.Kind switch
        {
            AuctionLotKind.Blueprint => Math.Min(2.4m, 0.65m + lot.BlueprintBuildAllowance * 0.45m),
            AuctionLotKind.UsedTrain => 0.72m,
            _ => 1m
        };
        // The company keeps back at least 100, a quarter of the base model's cost, or the
        // pre-service reserve, whichever is largest.
        var operatingReserve = Math.Max(100m, baseType.PurchaseCost * 0.25m);
        operatingReserve = Math.Max(operatingReserve, preServiceReserve);
        var cap = unitValue * personality * difficulty * lotTypeValue;
        return Math.Min(Math.Max(0m, company.Treasury - operatingReserve), RoundToIncrement(cap));
    }

    private static decimal GetAiMaximumCargoBid(
        GameState state,
        Company company,
        Player president,
        AuctionLot lot)
    {
        // Freight with no resource or no quantity is worth nothing to AI bidders.
        if (lot.CargoResource is not { } resource || lot.CargoQuantity <= 0) return 0m;
        var ownsFreightTrain = state.CompanyTrains.Any(train =>
            train.CompanyId == company.Id
            && train.Carriages.Any(carriage => carriage.Kind == CarriageKind.Freight));
        var ownsWarehouse = state.Warehouses.Any(warehouse => warehouse.CompanyId == company.Id);
        // A company with neither a freight train nor a warehouse does not bid; one with only a
        // warehouse has its valuation cut to 72 per cent.
        if (!ownsFreightTrain && !ownsWarehouse) return 0m;

        var estimatedSaleValue = state.CargoMarket.GetUnitPrice(resource) * lot.CargoQuantity;
        var demandAlignment = president.AiPersonality == AiPersonality.FreightBaron ? 1.12m : 1m;
        var difficulty = 0.72m + (int)president.AiDifficulty * 0.06m;
        var destinationPenalty = ownsFreightTrain ? 1m : 0.72m;
        var reserve = Math.Max(100m, estimatedSaleValue * 0.2m);
        // Example: price 8 and 15 units give 120. A freight baron with difficulty value 1 caps at
        // 120 × 0.9 × 1.12 × 0.78 ≈ 94.35, rounded to 95, while keeping back at least 100.
        return Math.Min(Math.Max(0m, company.Treasury - reserve),
                        RoundToIncrement(estimatedSaleValue * 0.9m * demandAlignment * difficulty * destinationPenalty));
    }

    private static double GetAiBidDelay(GameState state, AuctionLot lot, Company company, int bidNumber)
    {
        // The seed mixes the game seed, lot, company and bid number, so each company gets its own
        // repeatable delay for each bid; the result lies between 1.5 and 6 seconds.
        var seed = state.AiDecisionSeed * 31 + lot.Id.GetHashCode() * 17 + company.Id.GetHashCode() * 13 + bidNumber * 101;
        return 1.5d + new Random(seed).NextDouble() * 4.5d;
    }

    private static void RefundLeadingBid(GameState state, AuctionLot lot)
    {
        // Nothing is refunded when there is no leader or the bid is zero.
        if (lot.CurrentBidderCompanyId is not { } leadingCompanyId || lot.CurrentBid <= 0m) return;
        var company = state.Companies.FirstOrDefault(company => company.Id == leadingCompanyId);
        company?.AddToTreasury(lot.CurrentBid);
        // The refunded bid may choose a different destination; stale stock assumptions must not survive.
        lot.CurrentBidDeliveryWarehouseId = null;
    }

    private static Guid? GetPreferredCargoDeliveryWarehouse(
        GameState state,
        Company company,
        AuctionLot lot)
    {
        // Only freight lots have a destination; null means delivery to HQ.
        if (lot.Kind != AuctionLotKind.Cargo || lot.CargoResource is not { } resource) return null;
        // Prefers the owned warehouse with the most free room for this resource, breaks ties by
        // name, and skips full warehouses.
        return state.Warehouses
            .Where(warehouse => warehouse.CompanyId == company.Id)
            .OrderByDescending(warehouse => warehouse.CapacityPerCargo - warehouse.GetStock(resource))
            .ThenBy(warehouse => warehouse.Name)
            .FirstOrDefault(warehouse => warehouse.GetStock(resource) < warehouse.CapacityPerCargo)
            ?.Id;
    }

    private static void ValidateDeliveryWarehouse(
        GameState state,
        AuctionLot lot,
        Company company,
        Guid? deliveryWarehouseId)
    {
        // A null destination is allowed for every lot and means HQ.
        if (deliveryWarehouseId is null) return;
        if (lot.Kind != AuctionLotKind.Cargo)
            throw new InvalidOperationException("Only freight lots have a delivery destination.");
        if (!state.Warehouses.Any(warehouse =>
                warehouse.Id == deliveryWarehouseId && warehouse.CompanyId == company.Id))
        {
            throw new InvalidOperationException("The selected delivery warehouse does not belong to the bidding company.");
        }
    }

    /// <summary>One consignment per company per sale.</summary>
    private static void EnsureCompanyCanAddConsignment(GameState state, Guid companyId)
    {
        // The company is looked up only to name it in the error.
        if (!HasCompanyConsignmentForNextAuction(state, companyId)) return;
        var company = GetCompany(state, companyId);
        throw new InvalidOperationException(company.Name + " already has a consignment in the next Auction House sale.");
    }

    /// <summary>True when a pending consignment or unstarted listed lot already occupies this sale.</summary>
    private static bool HasCompanyConsignmentForNextAuction(GameState state, Guid companyId)
    {
        // While a session is Upcoming, only its unstarted lots with this seller count; otherwise
        // the pending train and freight lists are checked.
        var session = state.AuctionHouse.CurrentSession;
        if (session is not null && session.Status == AuctionSessionStatus.Upcoming)
        {
            return session.Lots.Any(lot => lot.SellerCompanyId == companyId
                                           && lot.Status == AuctionLotStatus.Upcoming);
        }

        return state.AuctionHouse.PendingConsignments.Any(consignment => consignment.SellerCompanyId == companyId)
            || state.AuctionHouse.PendingCargoConsignments.Any(consignment => consignment.SellerCompanyId == companyId);
    }

    private static (AuctionSession Session, AuctionLot Lot) GetLiveLot(GameState state, Guid lotId)
    {
        var session = state.AuctionHouse.CurrentSession
            ?? throw new InvalidOperationException("There is no Auction House session.");
        var lot = session.CurrentLot;
        // The lot id must match the current lot, and both the session and the lot must be Live.
        if (session.Status != AuctionSessionStatus.Live || lot is null || lot.Id != lotId || lot.Status != AuctionLotStatus.Live)
            throw new InvalidOperationException("That auction lot is not live.");
        return (session, lot);
    }

    /// <summary>
    /// Throws for unknown ids, so commands that use it fail before changing anything.
    /// </summary>
    private static Company GetCompany(GameState state, Guid companyId) =>
        state.Companies.FirstOrDefault(company => company.Id == companyId)
        ?? throw new InvalidOperationException("Company not found.");

    private static void ValidateBidder(GameState state, AuctionLot lot, Company company)
    {
        if (company.IsInReceivership) throw new InvalidOperationException("A company in receivership cannot bid.");
        if (lot.SellerCompanyId == company.Id) throw new InvalidOperationException("The selling company cannot bid on its own lot.");
        if (lot.CurrentBidderCompanyId == company.Id)
            throw new InvalidOperationException($"{company.Name} already leads this lot.");

        // Train lots need fleet room at bid time, not only at settlement.
        if (lot.Kind is AuctionLotKind.PrototypeTrain or AuctionLotKind.UsedTrain)
            TrainFleetRules.EnsureCanAcquireTrain(state, company, true);
        // A haulage bid needs fewer secured private contracts than the company's Operations value;
        // with Operations 2 and two secured contracts, the bid is refused.
        if (lot.Kind == AuctionLotKind.HaulageContract)
        {
            var securedContracts = state.PublicContracts.Count(contract =>
                contract.IsSecuredPrivate && contract.SecuredCompanyId == company.Id);
            if (securedContracts >= Math.Max(0, company.Operations))
            {
                throw new InvalidOperationException(company.Name + " needs more operations capacity to bid for this haulage commission.");
            }
        }
    }

    private static decimal RoundToIncrement(decimal amount)
    {
        // The increment is chosen from the unrounded amount, and the amount is then rounded up to
        // a multiple of it, with the increment as the floor: 1234 becomes 1250, 498 becomes 500,
        // 97 becomes 100, and zero or less becomes 5.
        var increment = GetBidIncrement(amount);
        return Math.Max(increment, Math.Ceiling(amount / increment) * increment);
    }

    /// <summary>
    /// Falls back to the model name, and then to "Train", when the train has no name.
    /// </summary>
    private static string GetTrainName(GameState state, CompanyTrain train) =>
        !string.IsNullOrWhiteSpace(train.Name)
            ? train.Name
            : state.TrainTypes.TryGetValue(train.TrainTypeId, out var trainType) ? trainType.Name : "Train";

    private static string PluraliseLot(int count) => count == 1 ? "lot" : "lots";

    private static int HexDistance(HexCoordinate first, HexCoordinate second)
    {
        var q = first.Q - second.Q;
        var r = first.R - second.R;
        // Axial hex distance: from (0,0) to (3,-1), the differences are -3 and 1 with sum -2,
        // giving 3.
        return Math.Max(Math.Abs(q), Math.Max(Math.Abs(r), Math.Abs(q + r)));
    }
}
