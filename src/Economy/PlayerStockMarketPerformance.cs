/*
 * Summarizes one player's stock market results, deriving profit or loss and return from them.
 */
using System;

namespace ValteBex.Economy;

public sealed record PlayerStockMarketPerformance(
    Guid PlayerId,
    decimal TotalInvested,
    decimal SaleProceeds,
    decimal CurrentShareValue,
    decimal TotalDividends,
    int TradeCount)
{
    public decimal ProfitLoss =>
        CurrentShareValue + SaleProceeds + TotalDividends - TotalInvested;

    /// <summary>
    /// Null when nothing was invested; for example, 150 profit on 1000 invested gives 0.15.
    /// </summary>
    public decimal? Return =>
        TotalInvested > 0m ? ProfitLoss / TotalInvested : null;
}
