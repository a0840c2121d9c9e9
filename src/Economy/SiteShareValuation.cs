using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteBex.Economy;

public static class SiteShareValuation
{
    public const decimal BookValueWeight = 0.35m;
    public const decimal AverageEarningsMultiple = 6m;
    public const decimal LatestEarningsMultiple = 2m;

    /// <summary>
    /// Age is measured in units of 60 elapsed seconds; a clock earlier than the opening time gives
    /// 0.
    /// </summary>
    public static double AgeYears(double now, double opened) => Math.Max(0, now - opened) / 60d;

    public static decimal EarningsTargetPrice(decimal bookValue, IEnumerable<decimal> earningsHistory, decimal latestEarnings, int totalShares)
    {
        var history = earningsHistory.ToList();
        decimal average = history.Count == 0 ? 0m : history.Average();
        // Negative book value and earnings count as zero.
        decimal equity = BookValueWeight * Math.Max(0m, bookValue)
            + AverageEarningsMultiple * Math.Max(0m, average)
            + LatestEarningsMultiple * Math.Max(0m, latestEarnings);
        // Dividing by at least one share avoids division by zero, and the price never falls below
        // 1: book 1000, average 50, latest 20 and 100 shares gives (350 + 300 + 40) / 100 = 6.90.
        return Math.Max(1m, equity / Math.Max(1, totalShares));
    }

    // Moves 30% of the way toward the target. Downward moves are suppressed for the first two
    // years and phase in fully by year four.
    public static decimal Settle(decimal price, decimal target, double ageYears)
    {
        // At age 3 a falling target is applied at half strength: price 10, target 6 gives 10 - 4 ×
        // 0.30 × 0.5 = 9.40.
        decimal dampening = target < price ? (decimal)Math.Clamp((ageYears - 2) / 2, 0, 1) : 1m;
        return Math.Max(1m, Math.Round(price + (target - price) * 0.30m * dampening, 2, MidpointRounding.AwayFromZero));
    }
}
