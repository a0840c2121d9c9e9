/*
 * Holds the funding-round and equity state for factories: the proposal schedule, capital committed
 * and allocated by companies, players and the public, share counts, dividend records and yearly
 * shipment and profit history. The derived totals sum the dictionaries again on every read.
 * Ownership reads are worked out from allocated capital until ShareLedgerInitialized is set, and
 * from share counts after that. FactoryInvestmentState gathers one record per factory Guid, along
 * with pending notices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteBex.Economy;

public sealed class FactoryInvestment
{
    /// <summary>
    /// Share counts in CompanyShares and PlayerShares are read as fractions of this fixed total, so
    /// 25 shares reads as 0.25 ownership.
    /// </summary>
    public const int TotalShares = 100;

    public Guid FactoryId { get; set; }
    public FactoryFundingStatus Status { get; set; } = FactoryFundingStatus.Scheduled;

    public int ProposalYear { get; set; }
    public int ProposalMonth { get; set; } = 1;
    public int LatestProposalMonthIndex { get; set; }
    public bool UseReadinessDeferral { get; set; }
    public int RetryYear { get; set; }
    public int RetryMonth { get; set; } = 1;
    public int DeadlineYear { get; set; }
    public int ConstructionCompletionYear { get; set; }
    public int FailureCount { get; set; }

    public decimal FundingTarget { get; set; }
    /// <summary>
    /// MinimumFunding multiplies FundingTarget by this ratio, so a target of 1000 with the default
    /// 0.80 gives 800.
    /// </summary>
    public decimal MinimumFundingRatio { get; set; } = 0.80m;
    public decimal RoyaltyRate { get; set; } = 0.10m;

    /// <summary>
    /// Uncapped capital committed during one proposal window.
    /// </summary>
    public Dictionary<Guid, decimal> CompanyCommitments { get; set; } = new();
    /// <summary>
    /// The first company to subscribe, which leads the works' operators while it keeps capital in
    /// it; null until a company subscribes.
    /// </summary>
    public Guid? LeadCompanyId { get; set; }
    public Dictionary<Guid, decimal> PlayerCommitments { get; set; } = new();
    public decimal PublicCommitment { get; set; }
    public decimal PublicFundingAppetite { get; set; }
    public decimal PublicAllocatedCapital { get; set; }

    public decimal RoyaltyIncomeThisYear { get; set; }
    public decimal CumulativeLocalTradeIncome { get; set; }
    public decimal RetainedCapital { get; set; }
    public decimal CumulativeRoyaltyIncome { get; set; }
    public decimal CumulativeRetainedProfit { get; set; }
    public int CapabilityUpgradesFunded { get; set; }

    /// <summary>
    /// Equity ledger.
    /// </summary>
    public Dictionary<Guid, decimal> CompanyAllocatedCapital { get; set; } = new();
    public Dictionary<Guid, decimal> PlayerAllocatedCapital { get; set; } = new();
    public Dictionary<Guid, decimal> CompanyCapitalInvested { get; set; } = new();
    /// <summary>
    /// These totals are recomputed from the dictionaries on each read, so they always match the
    /// current entries.
    /// </summary>
    public decimal CompanyCommitted => CompanyCommitments.Values.Sum();
    public decimal PlayerCommitted => PlayerCommitments.Values.Sum();
    public decimal TotalCommitted => CompanyCommitted + PlayerCommitted + PublicCommitment;
    public decimal TotalAllocated => CompanyAllocatedCapital.Values.Sum()
        + PlayerAllocatedCapital.Values.Sum()
        + PublicAllocatedCapital;
    public decimal MinimumFunding => FundingTarget * MinimumFundingRatio;
    /// <summary>
    /// This is half of FundingTarget, so a target of 1000 gives a cap of 500.
    /// </summary>
    public decimal CompanyCap => FundingTarget * 0.50m;
    /// <summary>
    /// Before the share ledger is set up, ownership is the company's allocated capital divided by
    /// TotalAllocated, so 200 of 800 gives 0.25. A total of zero or less returns 0 rather than
    /// dividing by zero. A company missing from the dictionary counts as zero.
    /// </summary>
    public decimal GetCompanyOwnership(Guid companyId) => ShareLedgerInitialized
        ? CompanyShares.GetValueOrDefault(companyId) / (decimal)TotalShares
        : TotalAllocated <= 0m ? 0m : CompanyAllocatedCapital.GetValueOrDefault(companyId) / TotalAllocated;

    /// <summary>
    /// Uses the same two-way rule as company ownership, keyed by player and read from the player
    /// dictionaries.
    /// </summary>
    public decimal GetPlayerOwnership(Guid playerId) => ShareLedgerInitialized
        ? PlayerShares.GetValueOrDefault(playerId) / (decimal)TotalShares
        : TotalAllocated <= 0m ? 0m : PlayerAllocatedCapital.GetValueOrDefault(playerId) / TotalAllocated;

    public int PublicShares { get; set; }
    public bool ShareLedgerInitialized { get; set; }

    public bool IsPublicListing { get; set; }

    public decimal ListingBookValue { get; set; }

    public bool PublicListingScaleApplied { get; set; }
    public int ShipmentUnitsThisYear { get; set; }
    public decimal ShipmentValueThisYear { get; set; }
    public List<decimal> DistributableProfitHistory { get; set; } = new();

    public decimal SharePrice { get; set; } = 1.00m;
    public List<int> ShipmentUnitsHistory { get; set; } = new();
    public List<decimal> ShipmentValueHistory { get; set; } = new();
    /// <summary>
    /// Starts at -1 rather than 0.
    /// </summary>
    public double OperatingSinceSeconds { get; set; } = -1d;
    /// <summary>
    /// Starts at int.MinValue, so any real year compares as later.
    /// </summary>
    public int LastSharePriceSettlementYear { get; set; } = int.MinValue;

    public Dictionary<Guid, decimal> CompanyDividendsPaid { get; set; } = new();
    public Dictionary<Guid, decimal> PlayerDividendsPaid { get; set; } = new();
    public int DividendPaymentMonth { get; set; }
    public int NextDividendMonthIndex { get; set; }
    public Dictionary<Guid, int> CompanyShares { get; set; } = new();
    public Dictionary<Guid, int> PlayerShares { get; set; } = new();

}

/// <summary>
/// Holds one investment record per factory Guid. Both month index fields start at int.MinValue, so
/// any real month index is greater than them.
/// </summary>
public sealed class FactoryInvestmentState
{
    public Dictionary<Guid, FactoryInvestment> Investments { get; set; } = new();
    public List<FactoryInvestmentNotice> PendingNotices { get; set; } = new();
    public int LastDividendCheckMonthIndex { get; set; } = int.MinValue;
    public int LastProspectusMonthIndex { get; set; } = int.MinValue;
}
