/*
 * Holds one company's cash, period and lifetime income records, share-unit counts and governance
 * settings. Every mutating method rejects non-positive amounts or broken limits by throwing
 * InvalidOperationException. Income arrives two ways: ReceiveRevenue and its callers credit
 * Treasury at once, while ReceiveOperatingRevenue only accrues gross revenue for the period.
 * TreasuryIncludingAccruedRevenue then nets that accrued revenue against costs and dividends.
 * ClearOperatingRevenue closes a period by copying the current figures into the previous-year
 * fields and zeroing them. The unit methods keep treasury units within issued units and issued
 * units within the authorised limit.
 */
using ValteBex.Campaign;
using ValteBex.Core;

namespace ValteBex.Economy;

public class Company : Entity
{
    public string Name { get; init; }
    public Guid? HeadquartersCityId { get; set; }
    public decimal Treasury { get; set; }
    public decimal GrossOperatingRevenue { get; set; }
    public decimal LifetimeGrossOperatingRevenue { get; set; }
    public decimal OperatingCosts { get; set; }
    public decimal CargoPurchaseCosts { get; set; }
    public decimal LifetimeCargoPurchaseCosts { get; set; }
    public decimal CommoditySalesRevenue { get; set; }
    public decimal LifetimeCommoditySalesRevenue { get; set; }
    public decimal FactoryInvestmentIncome { get; set; }
    public decimal LifetimeFactoryInvestmentIncome { get; set; }
    /// <summary>
    /// Net of both operating costs and cargo purchases; this feeds the payout figure in
    /// TreasuryIncludingAccruedRevenue.
    /// </summary>
    public decimal OperatingRevenue => GrossOperatingRevenue - OperatingCosts - CargoPurchaseCosts;
    public decimal PreviousYearGrossOperatingRevenue { get; set; }
    public decimal PreviousYearOperatingCosts { get; set; }
    public decimal PreviousYearCargoPurchaseCosts { get; set; }
    public decimal PreviousYearCommoditySalesRevenue { get; set; }
    public decimal PreviousYearFactoryInvestmentIncome { get; set; }
    public decimal PreviousYearOperatingRevenue => PreviousYearGrossOperatingRevenue - PreviousYearOperatingCosts;
    public decimal UnitPrice { get; set; }
    public int AuthorisedUnits { get; init; }
    public int IssuedUnits { get; set; }
    public int TreasuryUnits { get; set; }
    public int? PublicMarketIssueYear { get; set; }
    public int PublicMarketIssueOpeningUnits { get; set; }
    public int PublicMarketUnitsSoldThisYear { get; set; }
    public int DividendPayoutPercent { get; set; } = 50;
    public int Operations { get; set; }
    public Guid? PresidentId { get; set; }
    public int PresidentSinceYear { get; set; }
    /// <summary>
    /// Counts all issued units, including those held in treasury, at the current unit price.
    /// </summary>
    public decimal MarketCap => IssuedUnits * UnitPrice;
    /// <summary>
    /// Each operations level is worth 100 per cycle, e.g. Operations 3 gives 300.
    /// </summary>
    public decimal RevenuePerCycle => Operations * 100m;
    /// <summary>
    /// Converts the percent to a fraction, e.g. the default 50 gives 0.5.
    /// </summary>
    public decimal DividendPayoutRatio => DividendPayoutPercent / 100m;
    public decimal TreasuryIncludingAccruedRevenue
    {
        get
        {
            // Unlike OperatingRevenue, this subtracts operating costs only, not cargo purchases.
            var netOperatingRevenue = GrossOperatingRevenue - OperatingCosts;
            // Applies the payout share to positive operating revenue and rounds it to a whole
            // amount; a loss accrues no payout.
            var taxableOperatingRevenue = OperatingRevenue > 0
                ? Math.Round(OperatingRevenue * DividendPayoutRatio, 0, MidpointRounding.AwayFromZero)
                : 0m;
            // Only units held outside the treasury accrue dividends. Example: operating revenue
            // 1000 at 50% gives 500; with 100 issued and 20 in treasury, 500 × 80 / 100 = 400.
            var accruedDividends = IssuedUnits > 0
                ? taxableOperatingRevenue * Math.Max(0, IssuedUnits - TreasuryUnits) / IssuedUnits
                : 0m;

            // The accrued part is added only when positive, so a bad period never pulls the figure
            // below Treasury. Continuing the example with gross 1200, costs 200 and no cargo
            // purchases, net 1000 minus 400 adds 600.
            return Treasury + Math.Max(0m, netOperatingRevenue - accruedDividends);
        }
    }
    /// <summary>
    /// Because the accrued part is never negative, this is true only when Treasury itself is
    /// negative.
    /// </summary>
    public bool IsInsolvent => TreasuryIncludingAccruedRevenue < 0;
    public int ConsecutiveInsolventMonths { get; set; }
    public bool InsolvencyWarningIssued { get; set; }
    public bool IsInReceivership { get; set; }
    public List<decimal> ValuationProfits { get; set; } = [];

    public string Color { get; init; } = "#FFFFFF";
    public List<LegacyCompanyModifier> Modifiers { get; set; } = [];

    /// <summary>
    /// The init-only properties are set here so the checks cover them, and Operations starts at 1.
    /// </summary>
    public Company(string name, decimal unitPrice, int authorisedUnits = 100)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Company name is required.");
        if (unitPrice <= 0) throw new InvalidOperationException("Unit price must be positive.");
        if (authorisedUnits <= 0) throw new InvalidOperationException("Authorised units must be positive.");

        Name = name;
        UnitPrice = unitPrice;
        AuthorisedUnits = authorisedUnits;
        Operations = 1;
    }

    /// <summary>
    /// Uses a default name, unit price 1 and 100 authorised units.
    /// </summary>
    public Company() : this("Company", 1m) { }

    public void IssueUnitsToTreasury(int units)
    {
        if (units <= 0) throw new InvalidOperationException("Units issued must be positive.");
        // New units go into the treasury first, and issuance never exceeds the authorised limit.
        if (IssuedUnits + units > AuthorisedUnits) throw new InvalidOperationException("Cannot issue more than authorised units.");

        IssuedUnits += units;
        TreasuryUnits += units;
    }

    public void SellTreasuryUnits(int units)
    {
        if (units <= 0) throw new InvalidOperationException("Units sold must be positive.");
        // Only the treasury count drops; issued units and cash are unchanged here.
        if (TreasuryUnits < units) throw new InvalidOperationException("Not enough treasury units.");
        TreasuryUnits -= units;
    }

    public void ReceiveTreasuryUnits(int units)
    {
        if (units <= 0) throw new InvalidOperationException("Units received must be positive.");
        // Keeps treasury units from ever exceeding issued units.
        if (TreasuryUnits + units > IssuedUnits) throw new InvalidOperationException("Cannot receive more treasury units than issued units.");
        TreasuryUnits += units;
    }

    public void ReceiveInvestment(decimal amount)
    {
        if (amount <= 0) throw new InvalidOperationException("Investment amount must be positive.");
        Treasury += amount;
    }

    public void ReceiveRevenue(decimal amount)
    {
        if (amount <= 0) throw new InvalidOperationException("Revenue amount must be positive.");
        Treasury += amount;
    }

    public void ApplyOperatingLoss(decimal amount)
    {
        if (amount <= 0) throw new InvalidOperationException("Operating loss amount must be positive.");
        Treasury -= amount;
    }

    public void ReceiveOperatingRevenue(decimal amount)
    {
        if (amount <= 0) throw new InvalidOperationException("Revenue amount must be positive.");
        GrossOperatingRevenue += amount;
        LifetimeGrossOperatingRevenue += amount;
    }

    public void ReceiveCommoditySale(decimal amount)
    {
        // Commodity sales are accrued as operating revenue rather than credited to Treasury
        // directly.
        ReceiveOperatingRevenue(amount);
        CommoditySalesRevenue += amount;
        LifetimeCommoditySalesRevenue += amount;
    }

    public void ReceiveFactoryInvestmentDividend(decimal amount)
    {
        // Factory dividends go straight into Treasury and never enter gross operating revenue.
        ReceiveRevenue(amount);
        FactoryInvestmentIncome += amount;
        LifetimeFactoryInvestmentIncome += amount;
    }

    public void PurchaseCargo(decimal amount)
    {
        // SpendTreasury runs first, so an unaffordable purchase throws before any cost is
        // recorded.
        SpendTreasury(amount);
        CargoPurchaseCosts += amount;
        LifetimeCargoPurchaseCosts += amount;
    }

    public void RecordOperatingCost(decimal amount)
    {
        if (amount <= 0) throw new InvalidOperationException("Operating cost amount must be positive.");
        // Operating-cost modifier percents are summed, so +10 and +15 turn a cost of 200 into 250.
        // The factor is floored at zero, so large negative modifiers cannot make a cost negative.
        // The cost is only recorded here and Treasury is not debited.
        var costIncrease = Modifiers
            .Where(modifier => modifier.Kind == LegacyModifierKind.OperatingCost)
            .Sum(modifier => modifier.Percent);
        OperatingCosts += amount * Math.Max(0m, 1m + costIncrease / 100m);
    }

    public void SetDividendPayoutPercent(int percent)
    {
        // Out-of-range values are clamped to 0 through 100 rather than rejected.
        DividendPayoutPercent = Math.Clamp(percent, 0, 100);
    }

    public void ClearOperatingRevenue()
    {
        // Each call overwrites the previous-year figures with the current ones before zeroing
        // them, and lifetime totals are left as they are.
        PreviousYearGrossOperatingRevenue = GrossOperatingRevenue;
        PreviousYearOperatingCosts = OperatingCosts;
        PreviousYearCargoPurchaseCosts = CargoPurchaseCosts;
        PreviousYearCommoditySalesRevenue = CommoditySalesRevenue;
        PreviousYearFactoryInvestmentIncome = FactoryInvestmentIncome;
        GrossOperatingRevenue = 0m;
        OperatingCosts = 0m;
        CargoPurchaseCosts = 0m;
        CommoditySalesRevenue = 0m;
        FactoryInvestmentIncome = 0m;
    }

    public void AdjustUnitPrice(decimal multiplier)
    {
        if (multiplier <= 0) throw new InvalidOperationException("Unit price multiplier must be positive.");
        // Rounds to a whole amount with a floor of 1, e.g. 10 × 0.04 = 0.4 rounds to 0 and becomes
        // 1.
        UnitPrice = Math.Max(1m, Math.Round(UnitPrice * multiplier, 0, MidpointRounding.AwayFromZero));
    }

    public void SpendTreasury(decimal amount)
    {
        if (amount <= 0) throw new InvalidOperationException("Spend amount must be positive.");
        if (Treasury < amount) throw new InvalidOperationException("Company does not have enough treasury.");
        Treasury -= amount;
    }

    public void AddModifier(LegacyUpgradeChoice choice)
    {
        Modifiers.Add(new LegacyCompanyModifier(choice.Kind, choice.Percent, choice.Name));
    }

    public void AddToTreasury(decimal amount)
    {
        if (amount <= 0) throw new InvalidOperationException("Spend amount must be positive.");
        Treasury += amount;
    }

    public void ImproveOperations(decimal? cost = null)
    {
        // Costs 500 unless a cost is given, and the level rises only if the spend succeeds.
        SpendTreasury(cost ?? 500m);
        Operations++;
    }

    public override string ToString() => $"{Name} ({UnitPrice})";
}
