/*
 * Summarizes one resource's market from per-site quotes split into suppliers and buyers. Totals
 * and averages are recomputed from those lists on every access.
 */
using ValteBex.World;

namespace ValteBex.Economy;

public sealed record CargoMarketSiteQuote(Guid SiteId, CargoMarketSiteKind SiteKind, string Name, decimal AvailableQuantity, decimal UnitPrice);

public sealed record CargoMarketResourceOverview(ResourceType Resource, IReadOnlyList<CargoMarketSiteQuote> Suppliers, IReadOnlyList<CargoMarketSiteQuote> Buyers)
{
    public decimal CurrentSupply => Suppliers.Sum(site => site.AvailableQuantity);

    public decimal CurrentDemand => Buyers.Sum(site => site.AvailableQuantity);

    /// <summary>
    /// The buy price is averaged over supplier quotes and the sell price over buyer quotes.
    /// </summary>
    public decimal? AverageBuyPrice => AveragePositivePrice(Suppliers);

    public decimal? AverageSellPrice => AveragePositivePrice(Buyers);

    private static decimal? AveragePositivePrice(IEnumerable<CargoMarketSiteQuote> sites)
    {
        // Prices of zero or less are left out, so quotes of 4, 0 and 6 average to 5. With no
        // positive price the result is null rather than zero.
        List<decimal> prices = sites.Select(site => site.UnitPrice).Where(price => price > 0m).ToList();
        return prices.Count == 0 ? null : prices.Average();
    }
}
