namespace ValteBex.UI;

/// <summary>
/// The three share trades a player can make from the trading panel. Main maps them to
/// BuyPublicUnitsCommand, AcquireUnitsCommand and SellUnitsCommand; the panel stores the value as
/// the option item id.
/// </summary>
public enum ShareTradeAction
{
    /// <summary>Buy units other holders have put on the public market.</summary>
    BuyPublic,
    /// <summary>Subscribe for new units directly from the company treasury.</summary>
    BuyCompany,
    /// <summary>Sell held units to the public market.</summary>
    SellPublic
}
