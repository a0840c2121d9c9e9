/*
 * Builds a player's investment summary from game state without changing it. Money put in is cash
 * spent on buy trades plus capital allocated to factory investments. Money taken out is cash
 * received from sell trades. Current holdings combine company units at the company unit price with
 * factory and port shares at their share prices. Personal dividend cash and the number of trades
 * are reported alongside these figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Core;

namespace ValteBex.Economy;

public static class StockMarketPerformance
{
    public static PlayerStockMarketPerformance Calculate(GameState state, Guid playerId)
    {
        var trades = state.StockTradingHistory.Where(trade => trade.PlayerId == playerId).ToList();
        // GetValueOrDefault yields 0 for investments where the player has no allocation; the same
        // applies to the share lookups below.
        decimal factoryPlayerCapital = state.FactoryInvestments.Investments.Values
            .Sum(investment => investment.PlayerAllocatedCapital.GetValueOrDefault(playerId));

        // Completed purchase cash plus capital allocated to factory investments.
        decimal actualPurchasePrice = trades.Where(trade => trade.Action == StockTradeAction.Buy).Sum(trade => trade.TotalValue) + factoryPlayerCapital;
        decimal saleProceeds = trades.Where(trade => trade.Action == StockTradeAction.Sell).Sum(trade => trade.TotalValue);

        // Current value of company units, factory shares and port shares.
        var currentMarketValue = state.EquityPositions
            .Where(position => position.OwnerId == playerId && position.Units > 0)
            .Join(state.Companies, position => position.CompanyId, company => company.Id, (position, company) => (decimal)position.Units * company.UnitPrice)
            .Sum();
        decimal currentSiteValue = state.FactoryInvestments.Investments.Values
            .Sum(investment => investment.PlayerShares.GetValueOrDefault(playerId) * investment.SharePrice);
        decimal currentPortValue = state.PortInvestments.Values
            .Sum(investment => investment.PlayerShares.GetValueOrDefault(playerId) * investment.SharePrice);
        decimal dividendCash = state.PersonalDividendPayments.Where(payment => payment.PlayerId == playerId).Sum(payment => payment.Amount);

        // The trade count includes both buys and sells across every market. Equity positions whose
        // company is absent from state.Companies were dropped by the join, so they add nothing to
        // the holdings value.
        return new(
            playerId,
            actualPurchasePrice,
            saleProceeds,
            currentMarketValue + currentSiteValue + currentPortValue,
            dividendCash,
            trades.Count);
    }
}
