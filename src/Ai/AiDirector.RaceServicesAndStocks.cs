/*
 * Drives two AI behaviours: starting one passenger or freight service between two endpoints for an
 * export race, and personal trading in listed factory and port shares. EnsureRaceService reuses a
 * running service that already covers both endpoints; otherwise it builds track, raises operations
 * capacity, picks or buys a train, builds a two-stop route, validates it and starts a service.
 * TryUnlockRaceFreightDesign handles the case where no freight type can be bought.
 * TryManageListedStockPortfolio snapshots listings through GetListedSiteStocks and
 * CreateSiteStock, then either sells one holding or buys into one stock. The shared
 * LastStockMarketConsiderationYear map, keyed by player id, limits each player to one
 * consideration per year.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// Returns true when a matching service already exists or a new one was started, and false when
    /// any step fails. When operations capacity is short, it may buy an upgrade but still returns
    /// false, so a later call has to retry the whole setup.
    /// </summary>
    private static bool EnsureRaceService(ValteBex.Core.Simulation simulation, Company company, AiFreightEndpoint source, AiFreightEndpoint destination, ResourceType resource)
    {
        GameState state = simulation.State;
        if (resource == ResourceType.Passengers)
        {
            // A passenger service counts only if it is enabled and running, its route has stops
            // matching both endpoints in either order, and its train carries passengers.
            if (state.TrainServices.Any(service => service.CompanyId == company.Id
                && service.IsEnabled
                && service.IsRunning
                && state.TrainRoutes.Any(route => route.Id == service.TrainRouteId
                    && route.Stops.Any(stop => StopMatchesEndpoint(stop, source.Id))
                    && route.Stops.Any(stop => StopMatchesEndpoint(stop, destination.Id)))
                && state.CompanyTrains.Any(train => train.Id == service.CompanyTrainId && train.TotalPassengerCapacity > 0)))
                return true;
        }
        else if (HasFreightService(state, company.Id, source.Id, destination.Id, resource)) return true;

        // Both endpoints need track before money is spent on trains; short-circuiting means the
        // destination track is not attempted when the source track fails.
        if (!EnsureRaceTrack(simulation, company, source.Location, source.Name) || !EnsureRaceTrack(simulation, company, destination.Location, destination.Name)) return false;

        if (!state.CanStartService(company))
        {
            // The funding target is the upgrade cost plus a 1,100 margin, so an upgrade costing
            // 2,000 asks for 3,100.
            decimal operationsFunding = state.GetOperationsUpgradeCost(company) + 1_100m;
            if (TryFundCompanyTreasuryForRoute(simulation, company, operationsFunding, Math.Max(400m, company.OperatingRevenue), out _, false, null))
                TryApply(simulation, new ImproveOperationsCommand(company.Id), company.Name + " added capacity for the export race.");
            return false;
        }

        bool passenger = resource == ResourceType.Passengers;
        // Reuses the first idle company train that has capacity of the needed kind (passenger or
        // cargo).
        CompanyTrain? train = state.CompanyTrains.FirstOrDefault(candidate => candidate.CompanyId == company.Id
            && !candidate.AssignedServiceId.HasValue
            && (passenger ? candidate.TotalPassengerCapacity > 0 : candidate.TotalCargoCapacity > 0));
        if (train is null)
        {
            // Picks the cheapest type by PurchaseCost that is released to the company, not rusted,
            // still in stock and able to carry the needed kind.
            TrainType? type = state.TrainTypes.Values
                .Where(item => TrainCatalogue.IsReleasedForCompany(state, company, item)
                    && TrainCatalogue.GetMarketStatus(state, item, company) != TrainStatus.Rusted
                    && TrainCatalogue.GetRemainingQuantity(state, item) > 0)
                .Where(item => passenger ? item.PassengerCapacity > 0 : item.CargoCapacity > 0)
                .OrderBy(item => item.PurchaseCost)
                .FirstOrDefault();
            // The operating reserve is sized for the active service count plus one, which counts
            // the service about to start.
            if (type is null
                || !TryFundCompanyTreasuryForRoute(simulation, company, type.PurchaseCost + RaceOperatingReserve(state, company, state.CountActiveServices(company.Id) + 1), Math.Max(400m, company.OperatingRevenue), out _, false, null))
                return false;
            if (!TrainPurchaseService.TryBuyTrain(state, company, type.Id, out string purchaseMessage, false)) return false;
            simulation.AddDebugMessage(purchaseMessage);
            // Takes the last unassigned company train as the one just bought; Last throws if no
            // such train exists.
            train = state.CompanyTrains.Last(candidate => candidate.CompanyId == company.Id && !candidate.AssignedServiceId.HasValue);
        }

        // The route runs from the source stop to the destination stop, and nothing starts unless
        // validation says the train can reach its next destination.
        TrainRoute route = CreateFreightRoute(company, source, state.TrainRoutes);
        AddFreightRouteStop(route, destination, state.TrainRoutes);
        if (!TrainRouteValidationService.ValidateForServiceStart(state, train, route, null).CanReachNextDestination) return false;
        // Passenger services are set up between the endpoints' cities, while freight services use
        // the endpoints themselves and the resource.
        if (passenger) CreateAndStartPassengerService(simulation, company, train, source.City, destination.City);
        else CreateAndStartFreightService(simulation, company, train, source, destination, resource);
        return true;
    }

    /// <summary>
    /// Uses the same buyability filters as the train search in EnsureRaceService, restricted to
    /// cargo-carrying types.
    /// </summary>
    private static bool CanBuyRaceFreightType(GameState state, Company company, TrainType type) =>
        type.CargoCapacity > 0
        && TrainCatalogue.IsReleasedForCompany(state, company, type)
        && TrainCatalogue.GetMarketStatus(state, type, company) != TrainStatus.Rusted
        && TrainCatalogue.GetRemainingQuantity(state, type) > 0;

    private static void TryUnlockRaceFreightDesign(ValteBex.Core.Simulation simulation, Player president, Company company)
    {
        GameState state = simulation.State;
        // Only Railmaster difficulty unlocks designs, and only when no freight type can be
        // bought normally.
        if (president.AiDifficulty < AiDifficulty.Railmaster || state.TrainTypes.Values.Any(type => CanBuyRaceFreightType(state, company, type))) return;
        // Among cargo types that can be unlocked early, picks the one whose unlock cost plus
        // purchase cost is lowest.
        TrainType? design = state.TrainTypes.Values
            .Where(type => type.CargoCapacity > 0
                && TrainCatalogue.GetRemainingQuantity(state, type) > 0
                && TrainCatalogue.CanUnlockEarly(state, company, type))
            .OrderBy(type => TrainCatalogue.GetEarlyUnlockCost(state, type) + state.GetTrainPurchaseCost(company, type))
            .FirstOrDefault();
        if (design is null) return;
        // Example: unlock 1,000 + purchase 5,000 + no operations upgrade + reserve 600 + 750
        // margin asks for 7,350. Only the unlock happens here; the train is bought later.
        decimal requiredFunding = TrainCatalogue.GetEarlyUnlockCost(state, design)
            + state.GetTrainPurchaseCost(company, design)
            + (state.CanStartService(company) ? 0m : state.GetOperationsUpgradeCost(company))
            + RaceOperatingReserve(state, company, state.CountActiveServices(company.Id) + 1)
            + 750m;
        // The unlock is attempted only after funding succeeds.
        if (TryFundCompanyTreasuryForRoute(simulation, company, requiredFunding, Math.Max(400m, company.OperatingRevenue), out _, false, null)
            && TrainPurchaseService.TryUnlockDesignEarly(state, company, design.Id, out string unlockMessage))
            simulation.AddDebugMessage(unlockMessage);
    }

    private static void TryManageListedStockPortfolio(ValteBex.Core.Simulation simulation, Player player)
    {
        GameState state = simulation.State;
        AiProfile profile = GetProfile(player);
        // Skips the starting year, low-difficulty players other than ShareMogul, and players with
        // any loan balance or arrears.
        if (state.CurrentYear <= state.StartingYear
            || (profile.DifficultyValue <= 1 && profile.Personality != AiPersonality.ShareMogul)
            || player.OutstandingLoanBalance > 0m
            || player.HasLoanArrears)
            return;

        // Non-human players sorted by name get an index as their slot. With cadence 2, one start
        // 1900 and year 1903 gives 3 % 2 = 1, so slot 5 acts and slot 4 waits. ShareMogul uses
        // cadence 1 and acts every year. A player not found gets slot 0.
        int cadence = profile.Personality == AiPersonality.ShareMogul ? 1 : 2;
        int slot = state.Players
            .Where(candidate => !candidate.IsHuman)
            .OrderBy(candidate => candidate.Name)
            .Select((candidate, index) => new { candidate.Id, Index = index })
            .FirstOrDefault(candidate => candidate.Id == player.Id)?.Index ?? 0;
        if ((state.CurrentYear - state.StartingYear) % cadence != slot % cadence
            || LastStockMarketConsiderationYear.GetValueOrDefault(player.Id, int.MinValue) == state.CurrentYear)
            return;

        // The year is recorded before any trade, so a year with a failed trade or no trade still
        // counts as considered.
        LastStockMarketConsiderationYear[player.Id] = state.CurrentYear;
        PortInvestmentService.EnsureListings(state);
        List<AiSiteStock> stocks = GetListedSiteStocks(state, player).ToList();

        // Sells the whole holding of the most urgent stock flagged for sale, breaking ties by
        // name. A sale ends the turn without a purchase.
        var sale = stocks
            .Where(stock => stock.HeldUnits > 0)
            .Select(stock => new { Stock = stock, Assessment = AssessHolding(state, player, stock) })
            .Where(candidate => candidate.Assessment.ShouldSell)
            .OrderByDescending(candidate => candidate.Assessment.Urgency)
            .ThenBy(candidate => candidate.Stock.Name)
            .FirstOrDefault();
        if (sale is not null)
        {
            int soldUnits = sale.Stock.HeldUnits;
            TryTradeSiteStock(simulation, player, sale.Stock, -soldUnits, $"{player.Name} sold {soldUnits} {PluraliseShares(soldUnits)} in {sale.Stock.Name} after reviewing its valuation and returns.");
            return;
        }

        int heldUnits = stocks.Sum(stock => stock.HeldUnits);
        // The portfolio limit counts units across all stocks: 12 for ShareMogul, otherwise the
        // larger of 3 and DifficultyValue.
        int portfolioLimit = profile.Personality == AiPersonality.ShareMogul ? 12 : Math.Max(3, profile.DifficultyValue);
        if (heldUnits >= portfolioLimit) return;

        // A stock qualifies only if one unit fits in cash minus the reserve, which is
        // PersonalCashReserve plus 100.
        decimal reserve = profile.PersonalCashReserve + 100m;
        int perStockLimit = profile.Personality == AiPersonality.ShareMogul ? 4 : 2;
        AiSiteStock? purchase = stocks
            .Where(stock => stock.PublicUnits > 0 && stock.HeldUnits < perStockLimit)
            .Where(stock => stock.Price <= player.Cash - reserve)
            .Where(stock => IsAttractivePurchase(state, player, stock, profile.Personality))
            .OrderByDescending(stock => PurchaseScore(stock, profile.Personality))
            .ThenBy(stock => stock.Name)
            .FirstOrDefault();
        if (purchase is null) return;

        // Example for ShareMogul: cash 1,000, reserve 300, price 150 gives floor(700/150) = 4
        // affordable. With a per-trade limit of 2, 10 public units, a per-stock room of 4 − 1 = 3
        // and portfolio room of 12 − 5 = 7, it buys 2. Price is at least 1, so the division is
        // defined.
        int affordableUnits = (int)Math.Floor((player.Cash - reserve) / purchase.Price);
        int perTradeLimit = profile.Personality == AiPersonality.ShareMogul ? 2 : 1;
        int units = Math.Min(perTradeLimit, Math.Min(purchase.PublicUnits, Math.Min(affordableUnits, Math.Min(perStockLimit - purchase.HeldUnits, portfolioLimit - heldUnits))));
        if (units <= 0) return;
        TryTradeSiteStock(simulation, player, purchase, units, $"{player.Name} bought {units} {PluraliseShares(units)} in {purchase.Name} as a personal investment.");
    }

    /// <summary>
    /// Lazily yields factories ordered by name, then ports ordered by port id. The listing side
    /// effects run during enumeration, and the ToList in the caller forces them once.
    /// </summary>
    private static IEnumerable<AiSiteStock> GetListedSiteStocks(GameState state, Player player)
    {
        foreach (Factory factory in state.World.Factories.OrderBy(item => item.Name))
        {
            FactoryInvestment? investment = FactoryInvestmentService.Get(state, factory.Id);
            if (investment is null) continue;
            // The listing is ensured for every factory that has an investment, including factories
            // then skipped as unlisted or closed.
            FactoryInvestmentService.EnsureMarketListing(state, factory, investment);
            if (!(investment.IsPublicListing && investment.ShareLedgerInitialized) || !FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear)) continue;

            // Without profit history, 75% of baseline local trade income stands in as both the
            // one-entry history and the latest earnings. Book value is the larger of total
            // allocated and listing book value.
            decimal baselinePayout = FactoryInvestmentService.GetBaselineLocalTradeIncome(state, factory, investment) * 0.75m;
            IEnumerable<decimal> earningsHistory = investment.DistributableProfitHistory.Count != 0
                ? investment.DistributableProfitHistory
                : new[] { baselinePayout };
            decimal fairValue = SiteShareValuation.EarningsTargetPrice(
                Math.Max(investment.TotalAllocated, investment.ListingBookValue),
                earningsHistory,
                investment.DistributableProfitHistory.Count == 0 ? baselinePayout : investment.DistributableProfitHistory.Last(),
                100);
            yield return CreateSiteStock(
                state,
                factory.Id,
                factory.Name,
                StockTradeMarket.Industry,
                investment.SharePrice,
                fairValue,
                investment.PublicShares,
                investment.PlayerShares.GetValueOrDefault(player.Id),
                SiteShareValuation.AgeYears(state.Clock.ElapsedSeconds, Math.Max(0d, investment.OperatingSinceSeconds)));
        }

        foreach (PortInvestment investment in state.PortInvestments.Values.OrderBy(item => item.PortId))
        {
            City? port = state.World.Cities.FirstOrDefault(city => city.Id == investment.PortId);
            // Ports are skipped when their city is missing, its market is closed, or it is not yet
            // available this year.
            if (port is null || !port.IsMarketOpen || port.AvailableFromYear > state.CurrentYear) continue;

            // The port baseline is additionally scaled by MaxRouteTargetCities.
            decimal baselinePayout = PortInvestmentService.GetBaselineLocalTradeIncome(state, port) * 0.75m * MaxRouteTargetCities;
            IEnumerable<decimal> earningsHistory = investment.ProfitHistory.Count != 0
                ? investment.ProfitHistory
                : new[] { baselinePayout };
            decimal fairValue = SiteShareValuation.EarningsTargetPrice(
                investment.BookValue,
                earningsHistory,
                investment.ProfitHistory.Count == 0 ? baselinePayout : investment.ProfitHistory.Last(),
                100);
            yield return CreateSiteStock(
                state,
                port.Id,
                port.Name,
                StockTradeMarket.Port,
                investment.SharePrice,
                fairValue,
                investment.PublicShares,
                investment.PlayerShares.GetValueOrDefault(player.Id),
                SiteShareValuation.AgeYears(state.Clock.ElapsedSeconds, investment.OpenedAtSeconds));
        }
    }

    private static AiSiteStock CreateSiteStock(GameState state, Guid id, string name, StockTradeMarket market, decimal price, decimal fairValue, int publicUnits, int heldUnits, double ageYears)
    {
        // Only dividends matching both the stock id and the market feed the yield.
        IEnumerable<StockDividend> dividends = state.StockDividends.Where(dividend => dividend.StockId == id && dividend.Market == market);
        // Price and fair value are floored at 1 and unit counts at 0, so the ratios and divisions
        // that follow stay defined.
        return new AiSiteStock(
            id,
            name,
            market,
            Math.Max(1m, price),
            Math.Max(1m, fairValue),
            Math.Max(0, publicUnits),
            Math.Max(0, heldUnits),
            StockDividendMetrics.Yield(dividends, state.Clock.ElapsedSeconds, price),
            ageYears);
    }

    private static bool IsAttractivePurchase(GameState state, Player player, AiSiteStock stock, AiPersonality personality)
    {
        // A stock is attractive if it yields at least 1%, its fair value is at least 108% of
        // price, or it is seasoned value in a favoured market.
        bool paysDividend = stock.DividendYield >= 0.01m;
        bool undervalued = stock.FairValue >= stock.Price * 1.08m;
        double? lastSaleSeconds = state.StockTradingHistory
            .Where(trade => trade.PlayerId == player.Id
                && trade.StockId == stock.Id
                && trade.Market == stock.Market
                && trade.Action == StockTradeAction.Sell)
            .Select(trade => (double?)trade.ElapsedSeconds)
            .Max();
        // A sale within the last 480 seconds blocks buying back unless yield reaches 2% or fair
        // value reaches 115% of price. For example, price 100 and fair value 110 is undervalued
        // but still rejected after a recent sale.
        bool recentlySold = lastSaleSeconds.HasValue
            && state.Clock.ElapsedSeconds - lastSaleSeconds.Value < 480d
            && !(stock.DividendYield >= 0.02m)
            && stock.FairValue < stock.Price * 1.15m;
        if (recentlySold) return false;

        // ShareMogul favours both markets, FreightBaron favours industry and ContractAgent favours
        // ports. Seasoned value also needs at least one year of age and a fair value of at least
        // 98% of price.
        bool favouredMarket = personality == AiPersonality.ShareMogul
            || (personality == AiPersonality.FreightBaron && stock.Market == StockTradeMarket.Industry)
            || (personality == AiPersonality.ContractAgent && stock.Market == StockTradeMarket.Port);
        bool seasonedValue = favouredMarket && stock.AgeYears >= 1d && stock.FairValue >= stock.Price * 0.98m;
        return paysDividend || undervalued || seasonedValue;
    }
}
