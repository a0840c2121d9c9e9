using System;

namespace ValteBex.Economy;

/// <summary>
/// Raw financial metrics feeding the company-valuation formula.
/// </summary>
public sealed record CompanyValuation(decimal NetAssets, decimal AverageProfit, decimal TargetPrice);

/// <summary>
/// A record of a listed company that has run out of cash, with how long it has been insolvent and
/// whether it has entered receivership.
/// </summary>
public sealed record CompanyInsolvencyNotice(Guid CompanyId, string CompanyName, int InsolventMonths, decimal Treasury, bool EnteredReceivership);
