/*
 * Computes a company's target price per unit from its book value plus a capitalised average of up
 * to three recent yearly profits, and moves the stored unit price part of the way toward that
 * target once per settled year. Evaluate sums the treasury and discounted values of trains, track,
 * stations, warehouses, cargo, factory commitments and factory upgrades. SettleYear first updates
 * the rolling profit list and then calls Evaluate, so the target already reflects the year's
 * profit.
 */
using ValteBex.Campaign;
using ValteBex.Core;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Economy;

/// <summary>
/// Current company book value plus a capitalisation of the average recent profit.
/// </summary>
public static class CompanyValuationService
{
    /// <summary>
    /// The non-negative average profit is multiplied by this and by the legacy multiplier; an
    /// average of 400 with a multiplier of 1 adds 1200 before dividing by units.
    /// </summary>
    public const decimal EarningsMultiple = 3m;
    /// <summary>
    /// Each settlement closes 30% of the gap to the target: a current value of 50 and a target of
    /// 80 gives 59.
    /// </summary>
    public const decimal AnnualAdjustment = 0.30m;

    /// <summary>
    /// The target price is the larger of 1 and (book + capitalised earnings) / IssuedUnits, where
    /// the divisor is at least 1, so zero issued units cannot divide by zero.
    /// </summary>
    public static CompanyValuation Evaluate(GameState state, Company company)
    {
        // A train whose type id is missing from TrainTypes adds 0 instead of failing.
        var train = state.CompanyTrains.Where(x => x.CompanyId == company.Id).Sum(x =>
            state.TrainTypes.TryGetValue(x.TrainTypeId, out var type) ? TrainSellService.GetResaleValue(x, type) : 0);
        // Edges count if the company owns, is building or has queued them. For a build cost of
        // 400, a multiplier of 1, a tunnel and double track: (400 + 1000) × 1.5 = 2100, then ×
        // 0.25 = 525.
        var track = state.World.Edges.Where(e => e.OwnerCompanyId == company.Id || e.BuildingCompanyId == company.Id || e.QueuedCompanyId == company.Id)
            .Sum(e => (e.BuildCost * state.ScenarioTrackCostMultiplier
                       + e.TrackStructure switch { TrackStructureType.Tunnel => 1000, TrackStructureType.MajorBridge => 750, _ => 0 })
                      * (e.TrackCapacity == TrackCapacity.Double ? 1.5m : 1)) * 0.25m;
        // Each station is 150 plus the upgrade costs for levels 1 to Level-1, so level 1 or below
        // adds nothing; the total is halved.
        var stations = state.Stations.Where(s => s.OwnerCompanyId == company.Id).Sum(s => 150 + Enumerable.Range(1, Math.Max(0, s.Level - 1)).Sum(StationRules.GetUpgradeCost)) * 0.5m;
        // Each warehouse counts as a flat 500 whatever its level.
        var warehouses = state.Warehouses.Count(w => w.CompanyId == company.Id) * 1000 * 0.5m;
        var cargo = CargoPortfolioService.BuildForCompany(state, company.Id).EstimatedMarketValue * 0.5m;
        // Commitments still in funding count in full, public listings at half their share value,
        // and any other investment as 0.
        var commitments = state.FactoryInvestments.Investments.Values.Sum(investment =>
            investment.Status == FactoryFundingStatus.Funding
                ? investment.CompanyCommitments.GetValueOrDefault(company.Id)
                : investment.IsPublicListing
                    ? GetFactoryShareValue(investment, company.Id) * 0.5m
                    : 0);
        // A missing inventory is treated as level 1 and adds 0; level 3 gives 2 × 500 = 1000,
        // halved to 500.
        var factories = state.World.Factories.Sum(factory => Math.Max(0, (factory.CompanyInventories.GetValueOrDefault(company.Id)?.Level ?? 1) - 1) * 500m) * 0.5m;
        var book = company.Treasury + train + track + stations + warehouses + cargo + commitments + factories;
        // The average uses at most the last three entries; a negative average stays in the result
        // but is clipped to 0 when capitalised.
        var recent = company.ValuationProfits.Count == 0 ? 0m : company.ValuationProfits.TakeLast(3).Average();
        var legacy = Math.Max(0m, recent) * EarningsMultiple * state.GetLegacyMultiplier(company, LegacyModifierKind.DividendPriceImpact);
        return new CompanyValuation(book, recent, Math.Max(1m, (book + legacy) / Math.Max(1, company.IssuedUnits)));
    }

    /// <summary>
    /// Calls EnsureShareLedger first; if the ledger is still not initialised, the company's
    /// invested capital is used instead of shares × price.
    /// </summary>
    private static decimal GetFactoryShareValue(FactoryInvestment investment, Guid companyId)
    {
        FactoryInvestmentService.EnsureShareLedger(investment);
        if (!investment.ShareLedgerInitialized)
            return investment.CompanyCapitalInvested.GetValueOrDefault(companyId);

        return investment.CompanyShares.GetValueOrDefault(companyId) * investment.SharePrice;
    }

    public static void SettleYear(GameState state, Company company, decimal profit, decimal paidOutsideCompany)
    {
        // An empty list is seeded with the last two annual reports by year, each as operating
        // profit plus factory investment income, so the new profit completes a three-year window.
        if (company.ValuationProfits.Count == 0)
            company.ValuationProfits.AddRange(state.CompanyAnnualReports
                .Where(report => report.CompanyId == company.Id)
                .OrderBy(report => report.Year)
                .TakeLast(2)
                .Select(report => report.OperatingProfit + report.FactoryInvestmentIncome));
        company.ValuationProfits.Add(profit);
        // Drops the oldest entries so Evaluate averages at most three years.
        if (company.ValuationProfits.Count > 3) company.ValuationProfits.RemoveRange(0, company.ValuationProfits.Count - 3);
        // With no issued units the profit history is still updated, but the price is left
        // unchanged; this also guards the division below.
        if (company.IssuedUnits <= 0) return;
        var target = Evaluate(state, company).TargetPrice;
        // Takes the per-unit amount paid outside the company off the price: price 60, paid 200, 20
        // units gives 50, floored at 1.
        var currentValue = Math.Max(1, company.UnitPrice - paidOutsideCompany / company.IssuedUnits);
        // Rounds to two decimals, with midpoints away from zero, and never goes below 1.
        company.UnitPrice = Math.Max(1, Math.Round(currentValue + (target - currentValue) * AnnualAdjustment, 2, MidpointRounding.AwayFromZero));
    }
}
