/*
 * Limits how many units a company can issue on the public market each year. The company stores the
 * issue year, the unit count at the start of that year, and the units sold since. RecordSale
 * resets these on the first sale of a new year. GetCapacity treats a stored year that does not
 * match the current one as a fresh year.
 */
using System;
using ValteBex.Core;

namespace ValteBex.Economy;

public static class PublicMarketIssueService
{
    public static PublicMarketIssueCapacity GetCapacity(GameState state, Company company)
    {
        bool sameYear = company.PublicMarketIssueYear == state.CurrentYear;
        int opening = sameYear ? company.PublicMarketIssueOpeningUnits : company.IssuedUnits;
        int sold = sameYear ? company.PublicMarketUnitsSoldThisYear : 0;
        int? configuredMaximum = state.ScenarioMaximumMarketShareIssueUnits;
        // Without a scenario override, the cap is 25% of the opening units rounded up, capped at
        // 10. For example, 30 units gives ceil(7.5) = 8, and 60 units gives 15, which is capped to
        // 10.
        int maximum = configuredMaximum ?? Math.Min(
            10,
            (int)Math.Ceiling(opening * 0.25m));
        maximum = Math.Max(0, maximum);
        return new(state.CurrentYear, maximum, sold, Math.Max(0, maximum - sold), opening, configuredMaximum.HasValue);
    }

    /// <summary>
    /// issuedUnitsBeforeSale is used only on the year's first sale, where it becomes that year's
    /// opening count.
    /// </summary>
    public static void RecordSale(GameState state, Company company, int units, int issuedUnitsBeforeSale)
    {
        if (units <= 0)
            throw new InvalidOperationException("Public-market units sold must be positive.");
        if (company.PublicMarketIssueYear != state.CurrentYear)
        {
            company.PublicMarketIssueYear = state.CurrentYear;
            company.PublicMarketIssueOpeningUnits = issuedUnitsBeforeSale;
            company.PublicMarketUnitsSoldThisYear = 0;
        }
        company.PublicMarketUnitsSoldThisYear += units;
    }
}
