using System;

namespace ValteBex.Economy;

public static class ShareTradingPriceService
{
    // 0.5% per traded unit, compounding after every individual unit (not a lump 0.5%×|units|).
    public const decimal MovementPerUnit = 0.005m;

    public static decimal Project(decimal unitPrice, int units)
    {
        // Zero units returns the price unchanged because the loop never runs.
        decimal step = units > 0 ? 1m + MovementPerUnit : 1m - MovementPerUnit;
        for (int i = 0; i < Math.Abs(units); i++)
            unitPrice = Math.Max(1m, Math.Round(unitPrice * step, 2, MidpointRounding.AwayFromZero));
        return unitPrice;
    }
}
