/*
 * Declares three private, immutable records nested in AiDirector, holding stock,
 * holding-assessment and takeover data.
 */
using ValteBex.Economy;

namespace ValteBex.Ai;

public static partial class AiDirector {
  /// <summary>
  /// DividendYield is nullable, so it may carry no value.
  /// </summary>
  private sealed record AiSiteStock(Guid Id, string Name, StockTradeMarket Market, decimal Price, decimal FairValue, int PublicUnits, int HeldUnits, decimal? DividendYield, double AgeYears);
  private sealed record AiHoldingAssessment(bool ShouldSell, decimal Urgency);
  private sealed record PublicTakeover(Company Company, int Units, decimal Cost);
}
