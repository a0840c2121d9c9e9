/*
 * Decides what AI players do with shares and holds the planning state they keep between turns.
 * AiProfile bundles per-player tuning values, and the static concurrent dictionaries keep pending
 * track plans, recent financing notes, committed freight projects and per-Guid year stamps.
 * PurchaseScore ranks site stocks to buy and AssessHolding flags held ones to sell, with
 * TryTradeSiteStock sending either kind of trade to the command for its market.
 * PublicTakeoverCandidates sizes stake purchases that would out-hold every other player, which
 * TryStrategicTakeover spends on and RaceDividendPolicy uses to decide on a payout.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Scenarios;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    private sealed record AiProfile(AiPersonality Personality, int DifficultyValue,
                                    int ContractChaseChance, decimal MinimumContractReward,
                                    int RouteTargetLimit, int RouteCandidateLimit,
                                    int MaxTrainsPerCompany, decimal PersonalCashReserve,
                                    decimal RouteReserve, decimal TrainPurchaseReserve,
                                    int OperationsAmbition)
    {
        /// <summary>
        /// Fallback profile: a passenger-focused player at difficulty value 3 with a 35 contract
        /// chase chance, a 700 minimum contract reward and a limit of 6 trains per company.
        /// </summary>
        public static AiProfile Default { get; } = new(AiPersonality.PassengerMagnate,
                                                       3, 35, 700m,
                                                       10, 8, 6, 100m, 500m, 150m, 0);
        public bool PrefersFreight =>
            Personality is AiPersonality.FreightBaron or AiPersonality.ContractAgent;
    }

    /// <summary>
    /// Pairs the simulation id with the company id so plans from different simulations never share
    /// an entry.
    /// </summary>
    private readonly record struct AiPlanningKey(int SimulationId, Guid CompanyId);
    /// <summary>
    /// Holds the Task itself, so a plan still being computed can be found and awaited later instead
    /// of started twice.
    /// </summary>
    private static readonly ConcurrentDictionary<AiPlanningKey, Task<AiTrackPlan>> TrackPlanningTasks = new();
    private static readonly ConcurrentDictionary<Guid, ConcurrentQueue<string>> RecentFinancingDecisions = new();
    private static readonly ConcurrentDictionary<Guid, AiCommittedFreightProject> CommittedFreightProjects = new();
    /// <summary>
    /// These year stamps are keyed by Guid alone, with no simulation id, so they are shared by
    /// every simulation in the process.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, int> LastTerritorySurveyConsiderationYear = new();
    private static readonly ConcurrentDictionary<Guid, int> LastDoubleTrackConsiderationYear = new();
    private static readonly ConcurrentDictionary<Guid, int> LastServiceRetirementYear = new();
    private static readonly ConcurrentDictionary<Guid, int> LastNoPlanDiagnosticYear = new();
    private static readonly ConcurrentDictionary<Guid, int> LastStockMarketConsiderationYear = new();

    private const decimal MinimumContractChaseReward = 700m;
    private const decimal FirstRouteReserve = 500m;
    private const decimal AiPersonalCashReserve = 100m;
    private const decimal MinimumKnownSiteYield = 0.01m;
    private const decimal SiteStockCashBuffer = 100m;

    private static decimal PurchaseScore(AiSiteStock stock, AiPersonality personality)
    {
        // A 3% yield (0.03) adds 3 points; an unknown yield adds nothing.
        var yieldScore = (stock.DividendYield ?? 0m) * 100m;
        // Rewards a price below fair value: fair 12 at price 10 gives 0.2 times
        // MaxRouteTargetCities, and a price above fair value subtracts.
        var fairValueScore = (stock.FairValue / stock.Price - 1m) * MaxRouteTargetCities;
        // ShareMogul gets 2 in any market; FreightBaron gets 1 only for industry stock and
        // ContractAgent 1 only for port stock.
        var personalityScore = (personality, stock.Market) switch
        {
            (AiPersonality.ShareMogul, _) => 2m,
            (AiPersonality.FreightBaron, StockTradeMarket.Industry) => 1m,
            (AiPersonality.ContractAgent, StockTradeMarket.Port) => 1m,
            _ => 0m
        };
        return yieldScore + fairValueScore + personalityScore;
    }

    private static AiHoldingAssessment AssessHolding(GameState state, Player player, AiSiteStock stock)
    {
        // Matching the market as well keeps an industry stock and a port stock with the same Id
        // apart.
        var trades = state.StockTradingHistory.Where(trade => trade.PlayerId == player.Id
                                                              && trade.StockId == stock.Id
                                                              && trade.Market == stock.Market).ToList();
        var purchaseCost = trades.Where(t => t.Action == StockTradeAction.Buy).Sum(t => t.TotalValue);
        var sales = trades.Where(t => t.Action == StockTradeAction.Sell).Sum(t => t.TotalValue);
        // Dividends are matched on FactoryId only, without a market check.
        var dividends = state.PersonalDividendPayments.Where(payment => payment.PlayerId == player.Id
                                                             && payment.FactoryId == stock.Id)
                                                     .Sum(payment => payment.Amount);
        var firstBuy = trades.Where(t => t.Action == StockTradeAction.Buy)
                             .Select(t => (double?)t.ElapsedSeconds).Min();
        // Minutes since the first buy; with no recorded buy, AgeYears is used unchanged.
        var ownedMinutes = firstBuy is { } elapsed
            ? Math.Max(0, state.Clock.ElapsedSeconds - elapsed) / 60d
            : stock.AgeYears;
        // Counts current value plus sale proceeds and dividends against cost: cost 1000, 5 units
        // at 200, 300 sold and 100 in dividends give 400/1000 = 0.40.
        var returnRate = purchaseCost <= 0m
            ? 0m
            : (stock.HeldUnits * stock.Price + sales + dividends - purchaseCost) / purchaseCost;
        // A price of 125 against a fair value of 100 gives 0.25, enough to flag overvalued after 2
        // minutes.
        var fairGap = stock.Price / stock.FairValue - 1m;
        var weakYield = stock.DividendYield is { } yield && yield <= 0.005m && ownedMinutes >= 4;
        var losing = returnRate <= -0.20m && ownedMinutes >= 3;
        var profitTarget = returnRate >= 0.40m && ownedMinutes >= 3;
        var overvalued = fairGap >= 0.25m && ownedMinutes >= 2;
        // The largest of overvaluation, loss size and gain beyond 25%: a return of 0.40 with a
        // fair gap of 0.1 gives max(0.1, -0.4, 0.15) = 0.15.
        var excess = Math.Max(fairGap, Math.Max(-returnRate, returnRate - 0.25m));
        // Any one trigger marks the holding for sale.
        return new(weakYield || losing || profitTarget || overvalued, excess);
    }

    private static void TryTradeSiteStock(Simulation simulation, Player player, AiSiteStock stock,
                                          int units, string message)
    {
        // Industry stock goes through the factory-share command with a null third argument; every
        // other market uses the port-share command.
        if (stock.Market == StockTradeMarket.Industry)
            TryApply(simulation, new TradeFactorySharesCommand(player.Id, stock.Id, null, units),
                     message);
        else
            TryApply(simulation, new TradePortSharesCommand(player.Id, stock.Id, units), message);
    }

    private static IEnumerable<PublicTakeover> PublicTakeoverCandidates(GameState state,
                                                                        Player player) =>
        state.Companies.Where(c => c.PresidentId is { } presidentId
                                   && presidentId != player.Id
                                   && !c.IsInReceivership
                                   && c.LifetimeGrossOperatingRevenue > 0m)
             .Select(c =>
             {
                 // The largest stake held by any other player, or 0 if there are none.
                 var currentLeader = state.Players.Where(p => p.Id != player.Id)
                     .Select(p => state.GetPlayerHeldUnits(p.Id, c.Id)).DefaultIfEmpty(0).Max();
                 // Buys one unit more than the gap to the leader: leader 30 and own 12 give 19,
                 // and never fewer than 1.
                 var units = Math.Max(1, currentLeader - state.GetPlayerHeldUnits(player.Id, c.Id) + 1);
                 return new PublicTakeover(c, units, units * c.UnitPrice);
             })
             .Where(t => t.Units <= state.GetPublicMarketUnits(t.Company));

    private static bool TryStrategicTakeover(Simulation simulation, Player player)
    {
        var state = simulation.State;
        // Takeovers are limited to Dispatcher or higher difficulty with no loans or arrears, outside
        // roguelike campaigns.
        if (player.AiDifficulty < AiDifficulty.Dispatcher || player.OutstandingLoanBalance > 0m
            || player.HasLoanArrears || state.IsRoguelikeCampaign) return false;
        // Only cash above the solvency reserve is spent, and the budget never goes below zero.
        var budget = Math.Max(0m, player.Cash - GetPersonalSolvencyReserve(player));
        // When a production race is defined, export progress ranks first; ties fall to higher
        // lifetime revenue, then to lower cost.
        var target = PublicTakeoverCandidates(state, player).Where(t => t.Cost <= budget)
            .OrderByDescending(t => ScenarioProductionRace.Definition(state) == null
                                    ? 0 : ScenarioProductionRace.Progress(state, t.Company).Exported)
            .ThenByDescending(t => t.Company.LifetimeGrossOperatingRevenue)
            .ThenBy(t => t.Cost).FirstOrDefault();
        if (target == null) return false;
        TryApply(simulation, new BuyPublicUnitsCommand(player.Id, target.Company.Id, target.Units),
                 $"{player.Name} bought a controlling public stake in {target.Company.Name}, taking advantage of its exposed presidency.");
        // Reports whether the presidency actually moved, since the purchase alone may not hand it
        // over.
        return target.Company.PresidentId == player.Id;
    }

    /// <summary>
    /// Pays 40 for Railmaster, 25 for other qualifying players and 0 otherwise; the treasury must
    /// hold twice the race reserve for the company's active service count.
    /// </summary>
    private static int RaceDividendPolicy(GameState state, Player player, Company company) =>
        player.AiDifficulty >= AiDifficulty.Dispatcher
        && player.OutstandingLoanBalance <= 0m
        && state.CountActiveServices(company.Id) >= 2
        && company.PreviousYearOperatingRevenue > company.PreviousYearCargoPurchaseCosts
        && company.Treasury >= RaceOperatingReserve(state, company, state.CountActiveServices(company.Id)) * 2m
        && PublicTakeoverCandidates(state, player).Any()
            ? player.AiDifficulty == AiDifficulty.Railmaster ? 40 : 25 : 0;
}
