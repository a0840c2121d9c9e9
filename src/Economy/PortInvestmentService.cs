/*
 * Runs a share market for port cities. Listings are created on demand for ports that are open and
 * available by the current year. Freight sales add handling income to a listing, and players buy
 * or sell its shares at the posted price. Each January, dividends pay out the income gathered so
 * far and the share price is settled again. All of this state lives in GameState.PortInvestments,
 * keyed by port id, and each mutating method calls EnsureListings before it uses a listing. The
 * month index is StartingYear*12 plus elapsed seconds divided by 5, so one game month lasts five
 * seconds.
 */
using ValteBex.Core;
using ValteBex.World;

namespace ValteBex.Economy;

public static class PortInvestmentService
{
    /// <summary>
    /// Share of a freight sale's value that is credited as handling income. The same margin is used
    /// for the baseline local trade income.
    /// </summary>
    public const decimal HandlingMargin = .05m;
    public const decimal PayoutRatio = .75m;
    public const decimal BaselineLocalTradeUtilization = .30m;
    public const decimal InitialListingCapacityMultiple = .50m;
    public const decimal ListingBookValueFloor = 500m;
    /// <summary>
    /// Multiplies book value, share price and profits. The PublicListingScaleApplied flag makes
    /// sure a listing is scaled only once.
    /// </summary>
    public const decimal PublicListingScale = 10m;

    /// <summary>
    /// Safe to call repeatedly. It scales any listing not yet scaled, realigns dividend schedules
    /// to January, and then adds listings for eligible ports that have none.
    /// </summary>
    public static void EnsureListings(GameState state)
    {
        foreach (var existing in state.PortInvestments.Values)
        {
            if (!existing.PublicListingScaleApplied)
            {
                existing.BookValue *= PublicListingScale;
                existing.SharePrice *= PublicListingScale;
                existing.PublicListingScaleApplied = true;
            }
            EnsureJanuaryDividendSchedule(state, existing);
        }
        foreach (var port in state.World.Cities
            .Where(city => city.Role == EconomicRole.Port && city.IsMarketOpen
                && city.AvailableFromYear <= state.CurrentYear)
            .OrderBy(city => city.Name))
        {
            if (state.PortInvestments.ContainsKey(port.Id)) continue;
            // Example: StartingYear 2000 at 65s gives month 24013, and firstJanuary starts at
            // 24012. Because 24012 is not after 24013, a year is added, giving 24024. A port
            // opened exactly in January also waits a full year.
            var baseMonth = state.StartingYear * 12 + (int)(state.Clock.ElapsedSeconds / 5.0);
            var firstJanuary = baseMonth / 12 * 12;
            if (firstJanuary <= baseMonth) firstJanuary += 12;
            var annualCapacity = GetAnnualCapacityValue(state, port);
            // Example: an annual capacity of 800 gives 800*0.5*10 = 4000, which is below the floor
            // of 5000, so the book value is 5000.
            var bookValue = Math.Max(
                ListingBookValueFloor * PublicListingScale,
                Math.Round(annualCapacity * InitialListingCapacityMultiple * PublicListingScale, 0));
            // A new listing has no throughput yet, so its starting price is based on baseline
            // income alone.
            var initialProfit = GetBaselineLocalTradeIncome(state, port) * PayoutRatio
                * PublicListingScale;
            state.PortInvestments[port.Id] = new PortInvestment
            {
                PortId = port.Id,
                BookValue = bookValue,
                SharePrice = Math.Round(SiteShareValuation.EarningsTargetPrice(
                    bookValue, new[] { initialProfit }, initialProfit, PortInvestment.TotalShares), 2),
                OpenedAtSeconds = state.Clock.ElapsedSeconds,
                DividendPaymentMonth = 1,
                NextDividendMonthIndex = firstJanuary,
                PublicListingScaleApplied = true
            };
        }
    }

    /// <summary>
    /// Leaves the schedule alone if it already points to a positive January month index. Otherwise
    /// it resets the schedule to the first January strictly after the current month.
    /// </summary>
    private static void EnsureJanuaryDividendSchedule(GameState state, PortInvestment investment)
    {
        if (investment.DividendPaymentMonth == 1
            && investment.NextDividendMonthIndex > 0
            && investment.NextDividendMonthIndex % 12 == 0) return;
        var currentMonth = state.StartingYear * 12 + (int)(state.Clock.ElapsedSeconds / 5.0);
        investment.DividendPaymentMonth = 1;
        investment.NextDividendMonthIndex = currentMonth / 12 * 12;
        if (investment.NextDividendMonthIndex <= currentMonth) investment.NextDividendMonthIndex += 12;
    }

    public static void RecordFreightSale(
        GameState state, City port, ResourceType resource, int quantity, decimal value)
    {
        // Passenger sales and non-positive quantities or values do not count toward port
        // throughput.
        if (port.Role != EconomicRole.Port || !port.IsMarketOpen
            || resource == ResourceType.Passengers || quantity <= 0 || value <= 0m) return;
        EnsureListings(state);
        if (!state.PortInvestments.TryGetValue(port.Id, out var investment)) return;
        investment.ThroughputUnits += quantity;
        investment.ThroughputValue += value;
        // Example: a sale worth 123.45 gives 6.1725 of handling income, which rounds to 6.17.
        investment.HandlingIncome += Math.Round(value * HandlingMargin, 2, MidpointRounding.AwayFromZero);
    }

    public static void TradeShares(GameState state, Guid playerId, Guid portId, int units)
    {
        // Positive units buy and negative units sell. The size must be between 1 and 100 either
        // way.
        if (units == 0 || units is < -100 or > 100)
            throw new InvalidOperationException("Choose between 1 and 100 port shares.");
        var player = state.Players.Single(item => item.Id == playerId);
        var port = state.World.Cities.Single(item => item.Id == portId);
        if (port.Role != EconomicRole.Port || !port.IsMarketOpen || port.AvailableFromYear > state.CurrentYear)
            throw new InvalidOperationException("This port is not open for trading.");
        EnsureListings(state);
        var listing = state.PortInvestments[portId];
        var owned = listing.PlayerShares.GetValueOrDefault(playerId);
        // The cost uses the price before the trade. The price moves only after the trade is
        // logged, so the history records the price the trade ran at.
        var total = listing.SharePrice * Math.Abs(units);
        if (units > 0 && (listing.PublicShares < units || player.Cash < total))
            throw new InvalidOperationException("Not enough public shares or personal cash.");
        if (units < 0 && owned < -units)
            throw new InvalidOperationException("You do not own enough port shares.");
        player.Cash += units > 0 ? -total : total;
        listing.PlayerShares[playerId] = owned + units;
        // Buying takes shares out of the public pool and selling puts them back, which keeps the
        // player and public holdings balanced.
        listing.PublicShares -= units;
        state.StockTradingHistory.Add(new StockTrade
        {
            PlayerId = playerId,
            StockId = portId,
            StockName = port.Name,
            Market = StockTradeMarket.Port,
            Action = units > 0 ? StockTradeAction.Buy : StockTradeAction.Sell,
            Shares = Math.Abs(units),
            UnitPrice = listing.SharePrice,
            TotalValue = total,
            ElapsedSeconds = state.Clock.ElapsedSeconds
        });
        // Moves the posted price by the signed trade size, for the next trade to use.
        listing.SharePrice = ShareTradingPriceService.Project(listing.SharePrice, units);
    }

    /// <summary>
    /// Returns true if any listing reached its dividend month and was paid out.
    /// </summary>
    public static bool PayScheduledReturns(GameState state)
    {
        EnsureListings(state);
        var currentMonth = state.StartingYear * 12 + (int)(state.Clock.ElapsedSeconds / 5.0);
        var changed = false;
        foreach (var investment in state.PortInvestments.Values)
        {
            if (currentMonth < investment.NextDividendMonthIndex) continue;
            var port = state.World.Cities.FirstOrDefault(city => city.Id == investment.PortId);
            if (port is null || !port.IsMarketOpen) continue;
            // Example: handling income of 200 plus a baseline of 50 gives 250*0.75*10 = 1875.
            var profit = Math.Round(
                (investment.HandlingIncome + GetBaselineLocalTradeIncome(state, port))
                * PayoutRatio * PublicListingScale,
                2);
            // The profit is split across 100 share units. Continuing the example, 1875 gives 18.75
            // per share, so a player holding 12 shares receives 225.00.
            var perShare = profit / 100m;
            state.StockDividends.Add(new StockDividend
            {
                StockId = port.Id,
                Market = StockTradeMarket.Port,
                ElapsedSeconds = state.Clock.ElapsedSeconds,
                PerShare = perShare
            });
            foreach (var holding in investment.PlayerShares.Where(pair => pair.Value > 0))
            {
                var player = state.Players.FirstOrDefault(item => item.Id == holding.Key);
                var amount = Math.Round(perShare * holding.Value, 2);
                // Holdings whose player no longer exists are skipped, and so are amounts that
                // round to zero.
                if (player is null || amount <= 0m) continue;
                player.Cash += amount;
                state.PersonalDividendPayments.Add(new PersonalDividendPayment
                {
                    PlayerId = player.Id,
                    FactoryId = port.Id,
                    SiteName = port.Name,
                    Amount = amount,
                    ElapsedSeconds = state.Clock.ElapsedSeconds
                });
            }
            var ageYears = SiteShareValuation.AgeYears(
                state.Clock.ElapsedSeconds, investment.OpenedAtSeconds);
            // A zero or negative profit is added to the history only once the listing is two years
            // old. The history keeps the three most recent entries.
            if (profit > 0m || ageYears >= 2) investment.ProfitHistory.Add(profit);
            if (investment.ProfitHistory.Count > 3)
                investment.ProfitHistory.RemoveAt(0);
            // The price moves toward an earnings-based target that uses book value and profit
            // history, with the port's age passed to Settle.
            investment.SharePrice = SiteShareValuation.Settle(
                investment.SharePrice,
                SiteShareValuation.EarningsTargetPrice(
                    investment.BookValue, investment.ProfitHistory, profit, PortInvestment.TotalShares),
                ageYears);
            // The period's throughput is kept as the last figures before the counters reset. The
            // schedule then moves forward in whole years until it is past the current month.
            investment.LastThroughputUnits = investment.ThroughputUnits;
            investment.LastThroughputValue = investment.ThroughputValue;
            investment.HandlingIncome = 0m;
            investment.ThroughputUnits = 0;
            investment.ThroughputValue = 0m;
            while (investment.NextDividendMonthIndex <= currentMonth) investment.NextDividendMonthIndex += 12;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Total yearly demand across traded cargo, with passengers left out.
    /// </summary>
    public static int GetAnnualCapacityUnits(GameState state, City port) =>
        state.CargoMarket.TradedResources.Where(resource => resource != ResourceType.Passengers)
            .Sum(port.GetDemandRate);

    /// <summary>
    /// Each resource's demand rate is priced at the cargo market's current unit price and the
    /// results are summed.
    /// </summary>
    public static decimal GetAnnualCapacityValue(GameState state, City port) =>
        state.CargoMarket.TradedResources.Where(resource => resource != ResourceType.Passengers)
            .Sum(resource => state.CargoMarket.GetUnitPrice(resource)
                * port.GetDemandRate(resource));

    /// <summary>
    /// Baseline income assumes 30% use of capacity at the handling margin. Example: a capacity
    /// value of 10000 gives 10000*0.30*0.05 = 150.00.
    /// </summary>
    public static decimal GetBaselineLocalTradeIncome(GameState state, City port) =>
        Math.Round(GetAnnualCapacityValue(state, port) * BaselineLocalTradeUtilization
            * HandlingMargin, 2, MidpointRounding.AwayFromZero);
}
