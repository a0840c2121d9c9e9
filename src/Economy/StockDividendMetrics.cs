using System.Collections.Generic;
using System.Linq;

namespace ValteBex.Economy;

public static class StockDividendMetrics
{
    // Dividends paid in the 60 seconds before `now`. Before the first payment exists there
    // is no yield to report, so the caller gets no value.
    public static decimal? TrailingDividend(IEnumerable<StockDividend> records, double now)
    {
        var paid = records.Where(item => item.ElapsedSeconds <= now).ToList();
        if (paid.Count == 0) return null;
        // The window is the half-open range (now - 60, now]; payments exist but none fall in it
        // gives 0 rather than null.
        return paid.Where(item => item.ElapsedSeconds > now - 60).Sum(item => item.PerShare);
    }

    public static decimal? Yield(IEnumerable<StockDividend> records, double now, decimal price)
        => price > 0 ? TrailingDividend(records, now) / price : null;
}
