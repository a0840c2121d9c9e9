/*
 * One executed buy or sell in the trading history. TotalValue is summed directly by
 * StockMarketPerformance rather than recomputed from Shares and UnitPrice.
 */
using System;

namespace ValteBex.Economy;

public sealed class StockTrade
{
    public Guid PlayerId { get; set; }
    public Guid StockId { get; set; }
    public string StockName { get; set; } = "";
    public StockTradeMarket Market { get; set; }
    public StockTradeAction Action { get; set; }
    public double ElapsedSeconds { get; set; }
    public int Shares { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TotalValue { get; set; }
}
