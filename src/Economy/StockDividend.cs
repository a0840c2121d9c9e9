/*
 * One per-share dividend payment for a stock on a market, stamped with elapsed game time.
 */
namespace ValteBex.Economy;

public sealed class StockDividend
{
    public System.Guid StockId { get; set; }
    public StockTradeMarket Market { get; set; }
    public double ElapsedSeconds { get; set; }
    public decimal PerShare { get; set; }
}
