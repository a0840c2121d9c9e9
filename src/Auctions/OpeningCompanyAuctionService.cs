/*
 * Runs the opening sale of starting railway companies as a falling-price auction driven by timed
 * ticks. Create builds one more candidate than there are players. Each candidate gets a shuffled
 * headquarters town, a bonus, a colour, a hidden reserve and a share price set by headquarters
 * quality, and the auction starts in Planning. Player actions succeed only in their matching
 * phase. Update counts down timers, makes AI moves, and steps through lot preview, price drops,
 * claim resolution, sealed tie bids, intermission, final choice, allocation review and countdown.
 * All auction state lives in state.OpeningCompanyAuction, and every win goes through Award, which
 * charges the price plus ten founder shares and creates the company.
 */
using ValteBex.Campaign;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.World;

namespace ValteBex.Auctions;

/// <summary>
/// Resolves hidden-reserve opening-company auctions with stable deterministic tie-breaking.
/// </summary>
public static class OpeningCompanyAuctionService
{
    /// <summary>
    /// Each lot opens at 250 and falls by 10 per drop. A player who ends bidding without a company
    /// pays 100 for a leftover one.
    /// </summary>
    public const decimal StartingPrice = 250m;
    public const decimal PriceStep = 10m;
    public const decimal FallbackPrice = 100m;
    /// <summary>
    /// Starting share prices come in three tiers set by headquarters quality. With ten founder
    /// units, the founder purchase costs 600, 750 or 900.
    /// </summary>
    public const decimal MinimumSharePrice = 60m;
    public const decimal AverageSharePrice = 75m;
    public const decimal MaximumSharePrice = 90m;
    /// <summary>
    /// Phase durations in seconds, counted down by Update against SecondsRemaining.
    /// </summary>
    public const double PlanningSeconds = 60;
    public const double LotPreviewSeconds = 20;
    public const double IntermissionSeconds = 5;
    public const double AllocationReviewSeconds = 5;
    public const double FinalBidSeconds = 15;
    public const double CountdownSeconds = 3;
    public const int FounderUnits = 10;

    /// <summary>
    /// How long the claim window stays open after the first Buy click. Further clicks within the
    /// window join the claims and can produce a tie.
    /// </summary>
    private const double ClaimWindowSeconds = 0.18d;

    /// <summary>
    /// Throws instead of returning a partial auction when a player is short of cash or the map
    /// lacks towns. A non-positive seed becomes 1, both for the random generator and for the stored
    /// seed.
    /// </summary>
    public static OpeningCompanyAuctionState Create(GameState state, int seed)
    {
        // Each founder auction purchase is mandatory and can be at most 90 × 10.
        var maximumFounderPurchase = MaximumSharePrice * FounderUnits;
        // With the top share price of 90, the requirement is 100 + 900 = 1000, so any player
        // holding less than 1000 makes creation fail.
        if (state.Players.Any(player => player.Cash < FallbackPrice + maximumFounderPurchase))
        {
            throw new InvalidOperationException(
                $"Company auction players need at least {FallbackPrice + maximumFounderPurchase:C0} starting cash.");
        }

        // Only towns with the City role on a playable hex qualify. Sorting by name first gives the
        // seeded shuffle a fixed input, so the same seed and map yield the same towns.
        var cityCandidates = state.World.Cities
            .Where(city => city.Role == EconomicRole.City)
            .Where(city => state.World.Hexes.TryGetValue(city.Location, out var hex) && hex.IsPlayable)
            .OrderBy(city => city.Name)
            .ToList();
        // One company beyond the player count means at least one lot can go unsold. With three
        // players, four eligible towns are needed.
        var companyCount = state.Players.Count + 1;
        if (cityCandidates.Count < companyCount)
        {
            throw new InvalidOperationException(
                $"Company auction needs {companyCount} eligible towns, but this map has {cityCandidates.Count}.");
        }

        // All three shuffles draw from one generator in a fixed order, so reordering them would
        // change every outcome for a given seed.
        var random = new Random(seed <= 0 ? 1 : seed);
        Shuffle(cityCandidates, random);
        var bonuses = Bonuses.ToList();
        Shuffle(bonuses, random);
        var colours = Colours.ToList();
        Shuffle(colours, random);

        var companies = new List<OpeningCompanyCandidate>(companyCount);
        for (var index = 0; index < companyCount; index++)
        {
            var city = cityCandidates[index];
            // There are 12 bonuses and 9 colours, reused by modulo once companies outnumber them.
            // A tenth company gets the first shuffled colour again.
            var bonusDefinition = bonuses[index % bonuses.Count];
            // The bonus percent is a whole number drawn inclusively from the definition's range.
            var bonusPercent = RandomWholePercent(random, bonusDefinition.MinimumPercent, bonusDefinition.MaximumPercent);
            // Each name uses its own seed, offset by 97 per index, and receives the names already
            // produced.
            var name = CompanyNamingService.CreateDefaultName(
                "Capital",
                city.Name,
                seed + index * 97,
                companies.Select(candidate => candidate.Name));
            companies.Add(new OpeningCompanyCandidate
            {
                Name = name,
                HeadquartersCityId = city.Id,
                HeadquartersCityName = city.Name,
                Color = colours[index % colours.Count],
                Bonus = new LegacyCompanyModifier(bonusDefinition.Kind, bonusPercent, bonusDefinition.Name),
                // Hidden reserves are whole amounts in 10s. The final public sale price
                // is therefore always a whole number on the 250, 240, 230… ladder.
                HiddenReserve = random.Next(8, 15) * FounderUnits
            });
        }

        // Share prices are ranked across all candidates, so they can only be assigned once the
        // whole list exists.
        AssignStartingSharePrices(state, companies);

        // Lots are offered in a separately shuffled order, not in the order the towns were drawn.
        var auctionOrder = companies.Select(candidate => candidate.Id).ToList();
        Shuffle(auctionOrder, random);
        return new OpeningCompanyAuctionState
        {
            Phase = OpeningAuctionPhase.Planning,
            Companies = companies,
            AuctionOrder = auctionOrder,
            SecondsRemaining = PlanningSeconds,
            RandomSeed = seed <= 0 ? 1 : seed,
            LastMessage = "Review the companies and mark yourself ready."
        };
    }

    public static bool SetReady(GameState state, Guid playerId)
    {
        var auction = state.OpeningCompanyAuction;
        // The id is recorded only after the phase and player checks pass, and a repeated call
        // returns false once the set already holds the id.
        return auction.Phase == OpeningAuctionPhase.Planning &&
            state.Players.Any(player => player.Id == playerId) &&
            auction.ReadyPlayerIds.Add(playerId);
    }

    public static bool SetLotReady(GameState state, Guid playerId, Guid candidateId)
    {
        var auction = state.OpeningCompanyAuction;
        // Only players who still lack a company can ready up, and only for the lot currently on
        // preview.
        return auction.Phase == OpeningAuctionPhase.LotPreview &&
            auction.CurrentCompanyId == candidateId &&
            CanAcquireCompany(state, playerId) &&
            auction.LotReadyPlayerIds.Add(playerId);
    }

    public static bool SetGameStartReady(GameState state, Guid playerId)
    {
        var auction = state.OpeningCompanyAuction;
        // Begin Game confirmations are refused until the review timer has run down to zero.
        return auction.Phase == OpeningAuctionPhase.AllocationReview &&
            auction.SecondsRemaining <= 0 &&
            state.Players.Any(player => player.Id == playerId) &&
            auction.GameStartReadyPlayerIds.Add(playerId);
    }

    /// <summary>
    /// The final player may choose any one remaining company instead of entering
    /// the price auction. The company is bought at its reserve price, plus the
    /// mandatory founder shares.
    /// </summary>
    public static bool ChooseAtReserve(GameState state, Guid playerId, Guid candidateId)
    {
        var auction = state.OpeningCompanyAuction;
        // Both never-offered (Available) and unsold (Withdrawn) companies can be chosen, as long
        // as nobody has won them.
        var company = auction.Companies.FirstOrDefault(company =>
            company.Id == candidateId &&
            !company.WinningPlayerId.HasValue &&
            company.Status is OpeningCompanyStatus.Available or OpeningCompanyStatus.Withdrawn);
        if (auction.Phase != OpeningAuctionPhase.FinalCompanyChoice ||
            auction.FinalChoosingPlayerId != playerId ||
            company is null || !CanAcquireCompany(state, playerId))
        {
            return false;
        }

        var player = state.Players.Single(item => item.Id == playerId);
        var founderSharesPrice = GetFounderSharePurchase(company);
        // The reserve is charged as the price. For example, reserve 120 with a 75 share price
        // needs 120 + 750 = 870 cash.
        if (player.Cash < company.HiddenReserve + founderSharesPrice) return false;

        // Award reads the current company, so it must point at the chosen one first.
        auction.CurrentCompanyId = company.Id;
        Award(state, playerId, company.HiddenReserve, OpeningCompanyStatus.Chosen);
        BeginAllocationReview(
            state,
            $"{player.Name} chose {company.Name} (HQ: {company.HeadquartersCityName}) " +
            $"at its {company.HiddenReserve:C0} reserve price, plus {founderSharesPrice:C0} for founder shares. " +
            "Review the final result, then confirm Begin Game.");
        return true;
    }

    public static bool Buy(GameState state, Guid playerId, Guid candidateId)
    {
        var auction = state.OpeningCompanyAuction;
        // Clicks are accepted while the price is falling and during the claim window opened by the
        // first click, but only for the lot on offer.
        if ((auction.Phase != OpeningAuctionPhase.DutchAuction &&
            auction.Phase != OpeningAuctionPhase.ResolvingPurchase) || auction.CurrentCompanyId != candidateId ||
            !CanAcquireCompany(state, playerId)) return false;
        // The buyer must afford the current price plus the founder shares. At a price of 150 with
        // a 90 share price, that is 1050.
        if (auction.CurrentPrice + GetFounderSharePurchase(auction.CurrentCompany!) >
            state.Players.Single(player => player.Id == playerId).Cash) return false;
        // Each player gets one claim per lot. PurchaseClaims is cleared only when the next lot is
        // prepared.
        if (auction.PurchaseClaims.Any(claim => claim.PlayerId == playerId)) return false;

        // A purchase interrupts the price ladder. A later, deliberately short
        // click window decides which of the clicks actually competes as the
        // winning or tied bidder.
        auction.PurchaseClaims.Add(new OpeningAuctionClaim(playerId, auction.NextClaimOrder++));
        // Only the first click opens the window and sets its timer. Later clicks join the window
        // without extending it.
        if (auction.Phase == OpeningAuctionPhase.DutchAuction)
        {
            auction.Phase = OpeningAuctionPhase.ResolvingPurchase;
            auction.SecondsRemaining = ClaimWindowSeconds;
        }

        auction.LastMessage = "Purchase received…";
        return true;
    }

    public static bool SubmitFinalBid(GameState state, Guid playerId, Guid candidateId, decimal amount)
    {
        var auction = state.OpeningCompanyAuction;
        // Only tied bidders may bid, each only once, and a bid must exceed the tied price.
        if (auction.Phase != OpeningAuctionPhase.FinalBid || auction.CurrentCompanyId != candidateId ||
            !auction.FinalBidderIds.Contains(playerId) ||
            auction.FinalBids.Any(bid => bid.PlayerId == playerId) ||
            amount <= auction.CurrentPrice) return false;

        var player = state.Players.Single(candidate => candidate.Id == playerId);
        if (amount + GetFounderSharePurchase(auction.CurrentCompany!) > player.Cash) return false;

        // Amounts are rounded to whole units using decimal.Round's default round-half-to-even
        // rule.
        auction.FinalBids.Add(new OpeningFinalBid(playerId, decimal.Round(amount, 0)));
        // Once every tied bidder has bid, the tie resolves at once instead of waiting for the
        // timer.
        if (auction.FinalBids.Count == auction.FinalBidderIds.Count) ResolveFinalBid(state);
        return true;
    }

    /// <summary>
    /// Advances the opening-company auction. Returns false when no visible change
    /// requiring a snapshot should be broadcast.
    /// </summary>
    public static bool Update(GameState state, double deltaSeconds)
    {
        var auction = state.OpeningCompanyAuction;
        // Non-positive deltas and inactive auctions are ignored and report no change.
        if (!auction.IsActive || deltaSeconds <= 0) return false;
        // Phase, price and seconds are captured to decide at the end whether to broadcast. A timer
        // moving from 4.9 to 4.2 stays silent, but one moving from 4.2 to 3.9 is broadcast.
        var previousPhase = auction.Phase;
        var previousPrice = auction.CurrentPrice;
        var previousSeconds = auction.SecondsRemaining;

        if (auction.Phase == OpeningAuctionPhase.Planning)
        {
            // AI players are marked ready on every tick, so Planning ends as soon as every human
            // is ready or 60 seconds pass.
            foreach (var player in state.Players.Where(player => player.IsAi)) auction.ReadyPlayerIds.Add(player.Id);
            auction.SecondsRemaining = Math.Max(0, auction.SecondsRemaining - deltaSeconds);
            if (auction.SecondsRemaining <= 0 || auction.ReadyPlayerIds.Count >= state.Players.Count)
                PrepareNextAuction(state);
        }
        else if (auction.Phase == OpeningAuctionPhase.LotPreview)
        {
            foreach (var player in state.Players.Where(player => player.IsAi && CanAcquireCompany(state, player.Id)))
                auction.LotReadyPlayerIds.Add(player.Id);
            auction.SecondsRemaining = Math.Max(0, auction.SecondsRemaining - deltaSeconds);
            // Players who already own a company are not counted, so the lot starts once every
            // eligible player is ready.
            if (auction.SecondsRemaining <= 0 ||
                auction.LotReadyPlayerIds.Count >= state.Players.Count(player => CanAcquireCompany(state, player.Id)))
                StartCurrentDutchAuction(state);
        }
        else if (auction.Phase == OpeningAuctionPhase.DutchAuction)
        {
            // AI buyers may switch the phase to ResolvingPurchase here. That is why the price
            // timer only advances if the Dutch phase still holds.
            TryAiPurchase(state);
            if (auction.Phase == OpeningAuctionPhase.DutchAuction)
            {
                // SecondsToNextPriceDrop can go below zero. The price then drops once, and a fresh
                // interval of 0.8 to 1.2 seconds replaces it.
                auction.SecondsToNextPriceDrop -= deltaSeconds;
                if (auction.SecondsToNextPriceDrop <= 0) DropPriceOrWithdraw(state);
            }
        }
        else if (auction.Phase == OpeningAuctionPhase.ResolvingPurchase)
        {
            // AI players can also join during the claim window, which can produce ties with human
            // clicks.
            TryAiPurchase(state);
            auction.SecondsRemaining = Math.Max(0, auction.SecondsRemaining - deltaSeconds);
            if (auction.SecondsRemaining <= 0) ResolveClaims(state);
        }
        else if (auction.Phase == OpeningAuctionPhase.FinalBid)
        {
            // AI bids are placed on the first tick of the round. Human bids arrive through
            // SubmitFinalBid until the 15 seconds run out.
            SubmitAiFinalBids(state);
            auction.SecondsRemaining = Math.Max(0, auction.SecondsRemaining - deltaSeconds);
            if (auction.SecondsRemaining <= 0) ResolveFinalBid(state);
        }
        else if (auction.Phase == OpeningAuctionPhase.Intermission)
        {
            auction.SecondsRemaining = Math.Max(0, auction.SecondsRemaining - deltaSeconds);
            if (auction.SecondsRemaining <= 0) PrepareNextAuction(state);
        }
        else if (auction.Phase == OpeningAuctionPhase.FinalCompanyChoice)
        {
            // This phase has no timer and waits for the choosing player. An AI chooser acts on the
            // first tick.
            TryAiFinalCompanyChoice(state);
        }
        else if (auction.Phase == OpeningAuctionPhase.AllocationReview)
        {
            auction.SecondsRemaining = Math.Max(0, auction.SecondsRemaining - deltaSeconds);
            if (auction.SecondsRemaining <= 0)
            {
                // AI confirmations are added only after the review timer expires, matching the
                // rule in SetGameStartReady.
                foreach (var player in state.Players.Where(player => player.IsAi))
                    auction.GameStartReadyPlayerIds.Add(player.Id);
                if (auction.GameStartReadyPlayerIds.Count >= state.Players.Count)
                {
                    // The countdown starts only when every player has confirmed. Until then the
                    // review waits at zero seconds.
                    auction.Phase = OpeningAuctionPhase.Countdown;
                    auction.SecondsRemaining = CountdownSeconds;
                    auction.LastMessage = "Allocations accepted. All companies start together in 3…";
                }
            }
        }
        else if (auction.Phase == OpeningAuctionPhase.Countdown)
        {
            auction.SecondsRemaining = Math.Max(0, auction.SecondsRemaining - deltaSeconds);
            if (auction.SecondsRemaining <= 0)
            {
                auction.Phase = OpeningAuctionPhase.Complete;
                auction.LastMessage = "All companies are ready. The railway age begins!";
            }
        }

        // Broadcast only when something players can see has changed. Countdown
        // ticks are visible; server ticks while waiting for a human are not.
        return previousPhase != auction.Phase ||
            previousPrice != auction.CurrentPrice ||
            Math.Floor(previousSeconds) != Math.Floor(auction.SecondsRemaining);
    }

    private static void TryAiFinalCompanyChoice(GameState state)
    {
        var auction = state.OpeningCompanyAuction;
        // Only an AI that is the designated final chooser acts here. A human chooser goes through
        // ChooseAtReserve.
        if (auction.FinalChoosingPlayerId is not { } playerId) return;
        var player = state.Players.FirstOrDefault(candidate => candidate.Id == playerId);
        // Candidates are ranked by valuation minus reserve; a valuation of 180 against reserve 120
        // scores 60. If no candidate is affordable, the method throws.
        if (player is null || !player.IsAi) return;

        // Prefer the highest estimated value above reserve. A stable tie-break
        // keeps replays deterministic and avoids alphabetical bias.
        var company = auction.Companies
            .Where(company => !company.WinningPlayerId.HasValue &&
                company.Status is OpeningCompanyStatus.Available or OpeningCompanyStatus.Withdrawn &&
                player.Cash >= company.HiddenReserve + GetFounderSharePurchase(company))
            .OrderByDescending(company =>
                GetAiValuation(player, company, auction.RandomSeed) - company.HiddenReserve)
            .ThenBy(company => StableHash($"{auction.RandomSeed}:{player.Id}:{company.Id}:final"))
            .FirstOrDefault()
            ?? throw new InvalidOperationException(
                $"{player.Name} cannot afford any remaining company at its reserve price.");
        // ChooseAtReserve repeats the phase, eligibility and cash checks before moving to
        // allocation review, so a false return here is treated as an error.
        if (!ChooseAtReserve(state, player.Id, company.Id))
            throw new InvalidOperationException($"{player.Name} could not complete the final company choice.");
    }

    private static void TryAiPurchase(GameState state)
    {
        var auction = state.OpeningCompanyAuction;
        var company = auction.CurrentCompany;
        if (company is null) return;
        // Every eligible AI whose valuation reaches the current price claims, so several AIs can
        // claim on the same tick and tie. Buy refuses repeat claims on later ticks.
        foreach (var player in state.Players.Where(player => player.IsAi && CanAcquireCompany(state, player.Id)))
        {
            var valuation = GetAiValuation(player, company, auction.RandomSeed);
            if (auction.CurrentPrice <= valuation &&
                player.Cash >= auction.CurrentPrice + GetFounderSharePurchase(company))
                Buy(state, player.Id, company.Id);
        }
    }

    private static void ResolveClaims(GameState state)
    {
        var auction = state.OpeningCompanyAuction;
        // Claims from players who have since gained a company are dropped, and the rest keep their
        // click order.
        var claims = auction.PurchaseClaims
            .Where(claim => CanAcquireCompany(state, claim.PlayerId))
            .OrderBy(claim => claim.Order)
            .ToList();
        // If every claim was dropped, the lot resumes falling from the same price with a new
        // interval.
        if (claims.Count == 0)
        {
            auction.Phase = OpeningAuctionPhase.DutchAuction;
            auction.SecondsToNextPriceDrop = NextDropInterval(auction);
        }
        else if (claims.Count == 1)
        {
            // A single claim wins at the current price without a sealed round.
            Award(state, claims[0].PlayerId, auction.CurrentPrice, OpeningCompanyStatus.Sold);
            BeginIntermission(state);
        }
        else
        {
            // Two or more claims lead to a sealed round among exactly those players, listed in
            // click order.
            auction.FinalBidderIds = claims.Select(claim => claim.PlayerId).ToList();
            auction.FinalBids.Clear();
            auction.Phase = OpeningAuctionPhase.FinalBid;
            auction.SecondsRemaining = FinalBidSeconds;
            var names = claims.Select(claim => state.Players.Single(player => player.Id == claim.PlayerId).Name);
            auction.LastMessage =
                $"Tie at {auction.CurrentPrice:C0}: {string.Join(", ", names)} clicked during the same price level. " +
                "Each tied player may submit one sealed final bid.";
        }
    }

    private static void SubmitAiFinalBids(GameState state)
    {
        var auction = state.OpeningCompanyAuction;
        var company = auction.CurrentCompany;
        if (company is null) return;
        // The list is copied because SubmitFinalBid can resolve the round and change auction state
        // during the loop.
        foreach (var playerId in auction.FinalBidderIds.ToList())
        {
            var player = state.Players.Single(item => item.Id == playerId);
            if (!player.IsAi || auction.FinalBids.Any(bid => bid.PlayerId == playerId)) continue;
            // The bid is one step above the higher of the tied price and the AI's valuation,
            // capped by cash left after founder shares. Price 150, valuation 170, cash 1200 and
            // founder cost 750 give min(450, 180) = 180. A capped bid at or below the tied price
            // is refused by SubmitFinalBid.
            var bid = Math.Min(player.Cash - GetFounderSharePurchase(company),
                Math.Max(auction.CurrentPrice + PriceStep,
                    GetAiValuation(player, company, auction.RandomSeed) + PriceStep));
            SubmitFinalBid(state, playerId, company.Id, bid);
        }
    }

    private static void ResolveFinalBid(GameState state)
    {
        var auction = state.OpeningCompanyAuction;
        var candidate = auction.CurrentCompany ?? throw new InvalidOperationException("No opening company is selected.");
        // ToDictionary relies on each player holding at most one claim, which Buy enforces.
        var claimOrder = auction.PurchaseClaims.ToDictionary(claim => claim.PlayerId, claim => claim.Order);
        // Bids the bidder can no longer fund along with the founder shares are skipped. The
        // highest amount wins, and an equal amount goes to the earlier click; bidders without a
        // claim sort last.
        var winner = auction.FinalBids
            .Where(bid =>
                bid.Amount + GetFounderSharePurchase(candidate) <= state.Players.Single(player => player.Id == bid.PlayerId).Cash)
            .OrderByDescending(bid => bid.Amount)
            .ThenBy(bid => claimOrder.GetValueOrDefault(bid.PlayerId, long.MaxValue))
            .FirstOrDefault();
        if (winner is null)
        {
            // This only occurs if no sealed bid was valid. The tied click bid then
            // remains available and the earliest click wins at the tied price.
            var earliest = auction.PurchaseClaims.OrderBy(claim => claim.Order).First();
            Award(state, earliest.PlayerId, auction.CurrentPrice, OpeningCompanyStatus.Sold);
            auction.LastMessage += " No valid sealed bids were received, so the earliest Dutch-auction click decided the winner.";
        }
        else
        {
            var companyName = auction.CurrentCompany.Name;
            // Everyone at the winning amount is listed earliest click first, so the first name is
            // the winner Award receives.
            var tiedTopBids = auction.FinalBids
                .Where(bid => bid.Amount == winner.Amount)
                .OrderBy(bid => claimOrder.GetValueOrDefault(bid.PlayerId, long.MaxValue))
                .Select(bid => state.Players.Single(player => player.Id == bid.PlayerId).Name)
                .ToList();
            Award(state, winner.PlayerId, winner.Amount, OpeningCompanyStatus.Sold);
            if (tiedTopBids.Count > 1)
            {
                auction.LastMessage =
                    $"{tiedTopBids[0]} wins {companyName} for {winner.Amount:C0}. " +
                    $"The highest bid was tied by {string.Join(", ", tiedTopBids)}; " +
                    "the earliest Dutch-auction click won the tie-break.";
            }
            else
            {
                auction.LastMessage = $"{tiedTopBids[0]} wins {companyName} with the highest sealed bid of {winner.Amount:C0}.";
            }
        }

        // Every outcome, with or without a valid sealed bid, leads into an intermission before the
        // next lot.
        BeginIntermission(state);
    }

    private static void DropPriceOrWithdraw(GameState state)
    {
        var auction = state.OpeningCompanyAuction;
        var candidate = auction.CurrentCompany!;
        var nextPrice = auction.CurrentPrice - PriceStep;
        // The price never reaches the reserve. With reserve 120, a lot at 130 is withdrawn instead
        // of dropping to 120, so the lowest sale price is the reserve plus 10.
        if (nextPrice <= candidate.HiddenReserve)
        {
            // A withdrawn lot stays unowned and can later go to the final chooser or to the
            // fallback assignment.
            candidate.Status = OpeningCompanyStatus.Withdrawn;
            auction.LastMessage = $"{candidate.Name} was withdrawn at its hidden reserve.";
            BeginIntermission(state);
        }
        else
        {
            auction.CurrentPrice = nextPrice;
            // The interval is seeded by the new price, so each step gets its own deterministic
            // delay.
            auction.SecondsToNextPriceDrop = NextDropInterval(auction);
        }
    }

    private static void BeginIntermission(GameState state)
    {
        var auction = state.OpeningCompanyAuction;
        auction.Phase = OpeningAuctionPhase.Intermission;
        auction.SecondsRemaining = IntermissionSeconds;
    }

    private static void PrepareNextAuction(GameState state)
    {
        var auction = state.OpeningCompanyAuction;
        // Per-lot claims, bids and readiness are reset before choosing what comes next, so none
        // carry into the next lot.
        auction.PurchaseClaims.Clear();
        auction.FinalBidderIds.Clear();
        auction.FinalBids.Clear();
        auction.LotReadyPlayerIds.Clear();
        var playersWithoutCompany = state.Players.Where(player => CanAcquireCompany(state, player.Id)).ToList();
        var companiesStillForSale = auction.Companies
            .Where(company => !company.WinningPlayerId.HasValue && company.Status is OpeningCompanyStatus.Available or OpeningCompanyStatus.Withdrawn)
            .ToList();
        // A losing player may be able to afford one company through a withdrawn
        // auction, then land in a later auction they cannot afford. That final
        // player is not out of the game: after all scheduled auctions have been
        // resolved, offer the remaining companies at their now-revealed reserves.
        if (playersWithoutCompany.Count == 1 && companiesStillForSale.Count > 0)
        {
            // With no current company, no lot is shown as on offer while the final player chooses.
            auction.CurrentCompanyId = null;
            auction.FinalChoosingPlayerId = playersWithoutCompany[0].Id;
            auction.Phase = OpeningAuctionPhase.FinalCompanyChoice;
            auction.SecondsRemaining = 0;
            auction.LastMessage = playersWithoutCompany[0].Name + " is the final player without a company. Choose any remaining company at its now-revealed reserve price.";
        }
        else
        {
            // Bidding ends when the index passes the last scheduled lot or when every player owns
            // a company. Any players still without a company are then given leftovers at the
            // fallback price.
            auction.AuctionIndex++;
            if (auction.AuctionIndex >= auction.AuctionOrder.Count || state.Players.All(player => !CanAcquireCompany(state, player.Id)))
            {
                var assignedPlayers = AssignWithdrawnCompanies(state);
                var message = assignedPlayers.Count == 0
                    ? "All players won a company through bidding. Review the final headquarters below, then confirm Begin Game."
                    : "Bidding has ended. Players still without a company receive a withdrawn company " +
                      $"for {FallbackPrice:C0}, plus each company's mandatory founder-share purchase: " +
                      string.Join("; ", assignedPlayers) +
                      ". Review the allocations, then confirm Begin Game.";
                BeginAllocationReview(state, message);
            }
            else
            {
                auction.CurrentCompanyId = auction.AuctionOrder[auction.AuctionIndex];
                // The price resets to 250 during preview, so the opening price is shown before the
                // ladder starts.
                auction.CurrentPrice = StartingPrice;
                auction.SecondsRemaining = LotPreviewSeconds;
                auction.Phase = OpeningAuctionPhase.LotPreview;
                auction.LastMessage = "Next company: " + auction.CurrentCompany!.Name + ". Inspect its headquarters and get ready.";
            }
        }

    }

    private static void BeginAllocationReview(GameState state, string message)
    {
        var auction = state.OpeningCompanyAuction;
        // Headquarters stations are placed before the review, so every headquarters is on the map
        // while allocations are checked.
        CreateHeadquartersMarkers(state);
        auction.CurrentCompanyId = null;
        auction.FinalChoosingPlayerId = null;
        auction.Phase = OpeningAuctionPhase.AllocationReview;
        auction.SecondsRemaining = AllocationReviewSeconds;
        // Earlier confirmations are cleared, so readiness for Begin Game is collected fresh for
        // this review.
        auction.GameStartReadyPlayerIds.Clear();
        auction.LastMessage = message;
    }

    private static void StartCurrentDutchAuction(GameState state)
    {
        var auction = state.OpeningCompanyAuction;
        auction.CurrentPrice = StartingPrice;
        // The first drop waits one seeded interval at the full 250 price.
        auction.SecondsToNextPriceDrop = NextDropInterval(auction);
        auction.Phase = OpeningAuctionPhase.DutchAuction;
        auction.LastMessage = $"{auction.CurrentCompany!.Name} is now offered at {StartingPrice:C0}.";
    }

    private static List<string> AssignWithdrawnCompanies(GameState state)
    {
        var auction = state.OpeningCompanyAuction;
        var assignedPlayers = new List<string>();
        // Unsold companies are taken in seeded hash order instead of list or name order.
        var withdrawn = auction.Companies
            .Where(company => company.Status is OpeningCompanyStatus.Available or OpeningCompanyStatus.Withdrawn)
            .OrderBy(company => StableHash($"{auction.RandomSeed}:{company.Id}"))
            .ToList();
        // Players are served in player-list order, each taking the next company. Running out of
        // companies throws.
        foreach (var player in state.Players.Where(player => CanAcquireCompany(state, player.Id)))
        {
            if (withdrawn.Count == 0) throw new InvalidOperationException("There are not enough withdrawn companies to complete the auction.");
            // Award works on the current company, so each assignment points it at the next company
            // first.
            auction.CurrentCompanyId = withdrawn[0].Id;
            withdrawn.RemoveAt(0);
            // Fallback buyers pay 100 plus founder shares, whatever the reserve.
            Award(state, player.Id, FallbackPrice, OpeningCompanyStatus.Assigned);
            assignedPlayers.Add($"{player.Name} → {auction.CurrentCompany!.Name} ({auction.CurrentCompany.HeadquartersCityName})");
        }

        return assignedPlayers;
    }

    private static void Award(GameState state, Guid playerId, decimal price, OpeningCompanyStatus status)
    {
        var auction = state.OpeningCompanyAuction;
        var candidate = auction.CurrentCompany ?? throw new InvalidOperationException("No opening company is selected.");
        var player = state.Players.Single(item => item.Id == playerId);
        var founderSharesPrice = GetFounderSharePurchase(candidate);
        // The cash check uses the price before it is clamped at zero.
        if (player.Cash < price + founderSharesPrice)
            throw new InvalidOperationException($"{player.Name} cannot fund the auction price and mandatory founder shares.");
        price = Math.Max(0, price);
        // The player pays both the price and the founder shares. Only the founder-share amount
        // becomes the company treasury; the auction price is not credited to the company here.
        player.Cash -= price + founderSharesPrice;
        var company = new Company(candidate.Name, candidate.StartingSharePrice, 100)
        {
            Id = candidate.Id,
            HeadquartersCityId = candidate.HeadquartersCityId,
            Color = candidate.Color,
            PresidentId = player.Id,
            Treasury = founderSharesPrice,
            Modifiers = [candidate.Bonus]
        };
        // Ten founder shares are issued to the treasury and immediately
        // purchased by the president at the company's starting share price.
        company.IssueUnitsToTreasury(FounderUnits);
        company.SellTreasuryUnits(FounderUnits);
        state.Companies.Add(company);
        // The president's holding records the ten founder units, and the trade entry is valued at
        // the founder-share total.
        state.EquityPositions.Add(new EquityPosition(player.Id, company.Id) { Units = FounderUnits });
        state.StockTradingHistory.Add(new StockTrade
        {
            PlayerId = player.Id,
            StockId = company.Id,
            StockName = company.Name,
            Market = StockTradeMarket.Railway,
            Action = StockTradeAction.Buy,
            Shares = FounderUnits,
            UnitPrice = candidate.StartingSharePrice,
            TotalValue = founderSharesPrice,
            ElapsedSeconds = state.Clock.ElapsedSeconds
        });
        player.HasFoundedCompany = true;
        // The status and WinningPlayerId set here keep the candidate out of later final-choice and
        // leftover lists.
        candidate.Status = status;
        candidate.WinningPlayerId = player.Id;
        candidate.PurchasePrice = price;
        auction.LastMessage =
            $"Winner: {player.Name} acquired {company.Name} (HQ: {candidate.HeadquartersCityName}) " +
            $"for {price:C0} and bought {FounderUnits} founder shares at {candidate.StartingSharePrice:C0} " +
            $"for {founderSharesPrice:C0}.";
    }

    /// <summary>
    /// Places a free station in each company's headquarters city from game start,
    /// unless a station already stands there.
    /// </summary>
    private static void CreateHeadquartersMarkers(GameState state)
    {
        foreach (var company in state.Companies)
        {
            // Companies without a headquarters city are skipped. Single throws if no city matches
            // the id.
            if (company.HeadquartersCityId is not { } cityId) continue;
            var city = state.World.Cities.Single(city => city.Id == cityId);
            if (state.GetStationAt(city.Location) is null)
                state.AddFreeStation(company.Id, city.Location, level: 1);
        }
    }

    /// <summary>
    /// A player may acquire only if they exist and preside over no company yet, so winning any lot
    /// removes them from later lots.
    /// </summary>
    private static bool CanAcquireCompany(GameState state, Guid playerId) =>
        state.Players.Any(player => player.Id == playerId) &&
        state.Companies.All(company => company.PresidentId != playerId);

    private static decimal GetAiValuation(Player player, OpeningCompanyCandidate company, int seed)
    {
        // A lightweight, stable estimate: a fixed base value plus a small seeded
        // personality differential, capped by what the player can afford.
        var playerSpread = (int)(StableHash($"{seed}:{player.Id}:{company.Id}") % 81);
        return Math.Min(player.Cash - GetFounderSharePurchase(company), FallbackPrice + 40 + playerSpread);
    }

    /// <summary>Cost of subscribing to the compulsory ten-share founder issue.</summary>
    public static decimal GetFounderSharePurchase(OpeningCompanyCandidate candidate) =>
        candidate.StartingSharePrice * FounderUnits;

    /// <summary>
    /// Ranks headquarters by quality and assigns the minimum, average or maximum
    /// starting share price by thirds of that ranking.
    /// </summary>
    private static void AssignStartingSharePrices(
        GameState state,
        IReadOnlyCollection<OpeningCompanyCandidate> candidates)
    {
        // The best headquarters rank first, and equal scores are ordered by town name using
        // ordinal comparison.
        var ranked = candidates
            .OrderByDescending(candidate => HeadquartersQuality(state.World, candidate.HeadquartersCityId))
            .ThenBy(candidate => candidate.HeadquartersCityName, StringComparer.Ordinal)
            .ToList();
        // With four companies, 4 / 3 = 1: rank 0 gets 60, ranks 1 and 2 get 75, and rank 3 gets
        // 90, so the best headquarters get the lowest share price. With two companies there is no
        // middle tier.
        var extremeCount = Math.Max(1, ranked.Count / 3);
        for (var index = 0; index < ranked.Count; index++)
        {
            ranked[index].StartingSharePrice = index < extremeCount
                ? MinimumSharePrice
                : index >= ranked.Count - extremeCount ? MaximumSharePrice : AverageSharePrice;
        }
    }

    private static int HeadquartersQuality(ValteBex.World.World world, Guid cityId)
    {
        var city = world.Cities.Single(candidate => candidate.Id == cityId);
        var passengerActivity = city.Supply[ResourceType.Passengers] +
            city.Demand[ResourceType.Passengers];
        // Connection points count neighbouring playable hexes that track can be built through.
        var connectionPoints = HexCoordinate.GetNeighbours(city.Location).Count(coordinate =>
            world.Hexes.TryGetValue(coordinate, out var hex) && hex.IsPlayable && world.CanBuildTrackThrough(hex));
        // Each other passenger settlement within 11 hexes adds 12 minus its distance, so a town 3
        // hexes away adds 9.
        var roadworthyCities = world.Cities
            .Where(other => other.Id != city.Id && other.Role.IsPassengerSettlement())
            .Sum(other => Math.Max(0, 12 - HexDistance(city.Location, other.Location)));
        // Each factory within 7 hexes adds 8 minus its distance.
        var factories = world.Factories
            .Sum(factory => Math.Max(0, 8 - HexDistance(city.Location, factory.Location)));

        // Population 5, passenger activity 10, 4 connection points, settlement score 20 and
        // factory score 6 give 40 + 50 + 72 + 80 + 18 = 260.
        return city.Population * 8 + passengerActivity * 5 + connectionPoints * 18 +
            roadworthyCities * 4 + factories * 3;
    }

    private static int HexDistance(HexCoordinate first, HexCoordinate second)
    {
        // Offset column and row values are converted to cube coordinates, with & 1 adjusting odd
        // columns. The distance is the largest absolute difference along a cube axis.
        var firstRow = first.R - (first.Q - (first.Q & 1)) / 2;
        var secondRow = second.R - (second.Q - (second.Q & 1)) / 2;
        var firstThird = -first.Q - firstRow;
        var secondThird = -second.Q - secondRow;
        return Math.Max(Math.Abs(first.Q - second.Q),
            Math.Max(Math.Abs(firstThird - secondThird), Math.Abs(firstRow - secondRow)));
    }

    private static double NextDropInterval(OpeningCompanyAuctionState state)
    {
        // The delay depends only on seed, lot index and price, so replays with the same seed drop
        // prices at the same moments.
        var hash = StableHash($"{state.RandomSeed}:{state.AuctionIndex}:{state.CurrentPrice}");
        // hash % 401 falls between 0 and 400, giving a delay of 0.8 to 1.2 seconds.
        return 0.8 + hash % 401 / 1000d;
    }

    /// <summary>
    /// Next's upper bound is exclusive, hence the + 1: a range of -6 to -4 calls Next(-6, -3) and
    /// yields -6, -5 or -4. The casts truncate any fractional limits.
    /// </summary>
    private static decimal RandomWholePercent(Random random, decimal minimum, decimal maximum) =>
        random.Next((int)minimum, (int)maximum + 1);

    /// <summary>
    /// A Fisher–Yates shuffle driven by the supplied generator, so results repeat for the same
    /// seed.
    /// </summary>
    private static void Shuffle<T>(IList<T> items, Random random)
    {
        for (var index = items.Count - 1; index > 0; index--)
        {
            var other = random.Next(index + 1);
            (items[index], items[other]) = (items[other], items[index]);
        }
    }

    /// <summary>
    /// 32-bit FNV-1a over the string's UTF-16 characters. Unlike string.GetHashCode, it gives the
    /// same value in every process, which the seeded tie-breaks, spreads and delays depend on.
    /// </summary>
    private static uint StableHash(string value)
    {
        var hash = 2166136261u;
        foreach (var character in value)
        {
            hash ^= character;
            // The unchecked block lets the multiplication wrap modulo 2^32 even when overflow
            // checking is enabled for the build.
            unchecked
            {
                hash *= 16777619;
            }
        }

        return hash;
    }

    private static readonly string[] Colours =
    [
        "#D89A3D", "#D94A8C", "#34B7C8", "#77B84B", "#7D8DE3",
        "#E06D54", "#A97BD4", "#D5C34B", "#4BB49A"
    ];

    /// <summary>
    /// Each entry pairs a modifier kind with an inclusive whole-percent range. Cost modifiers use
    /// negative ranges.
    /// </summary>
    private static readonly BonusDefinition[] Bonuses =
    [
        new("Surveyors", LegacyModifierKind.TrackBuildCost, -6, -4),
        new("Master Builders", LegacyModifierKind.TrackBuildSpeed, 45, 55),
        new("Bridge Engineers", LegacyModifierKind.CrossingBuildCost, -45, -35),
        new("Precision Dispatch", LegacyModifierKind.LoadingSpeed, 15, 25),
        new("Heavy Haul", LegacyModifierKind.FreightCapacity, 8, 12),
        new("Express Services", LegacyModifierKind.PassengerCapacity, 8, 12),
        new("City Influence", LegacyModifierKind.HeadquartersPassengerDemand, 10, 20),
        new("Regional Reputation", LegacyModifierKind.ContractReward, 8, 12),
        new("Operations Experts", LegacyModifierKind.OperationsUpgradeCost, -35, -25),
        new("Rolling Stock Buyers", LegacyModifierKind.TrainPurchaseCost, -25, -15),
        new("Dividend Prestige", LegacyModifierKind.DividendPriceImpact, 8, 12),
        new("Efficient Administration", LegacyModifierKind.OperatingCost, -6, -4)
    ];

    private sealed record BonusDefinition(
        string Name,
        LegacyModifierKind Kind,
        decimal MinimumPercent,
        decimal MaximumPercent);
}
