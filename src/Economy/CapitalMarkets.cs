/*
 * Declares which market a stock trade targets and whether the trade buys or sells.
 */
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Economy;

public enum StockTradeMarket
{
    Railway,
    Industry,
    Port
}

public enum StockTradeAction
{
    Buy,
    Sell
}
