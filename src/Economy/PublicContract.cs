/*
 * Models a delivery contract for a resource to a destination city, with progress tracked per
 * company and a lifecycle kept in nullable year fields. Completion wins over everything else: once
 * CompletedYear is set, the contract is never expired or active, whatever its dates. Private
 * contracts add a secure-then-abandon path. Securing pushes ExpiresYear to int.MaxValue, so after
 * that the contract expires only through MarkExpired or Abandon setting ExpiredYear. Callers are
 * expected to add progress and then call Complete once a company reaches TargetQuantity, since
 * AddProgress never completes the contract itself.
 */
using System;
using System.Collections.Generic;
using ValteBex.World;

namespace ValteBex.Economy;

public sealed partial class PublicContract
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public ResourceType Resource { get; init; }
    public Guid DestinationCityId { get; init; }
    // Null when the route origin is not fixed.
    public Guid? OriginCityId { get; init; }
    public int TargetQuantity { get; init; }
    public int CreatedYear { get; init; }
    public int ExpiresYear { get; set; }
    // Month (1-12) within ExpiresYear after which the contract is no longer active. Defaults to
    // December.
    public int ExpiresMonth { get; set; } = 12;
    public PublicContractReward Reward { get; init; } = new();
    /// <summary>
    /// Keyed by company id; companies with no entry read as 0 through GetProgress.
    /// </summary>
    public Dictionary<Guid, int> ProgressByCompanyId { get; set; } = [];

    // Auction haulage contract. False for ordinary player-secured private contracts.
    public bool IsAuctionHaulage { get; init; }
    // Haulage cargo not yet allocated; TargetQuantity remains the full haulage obligation.
    public int HaulageCargoRemaining { get; set; }

    public bool IsPrivate { get; init; }
    public decimal SecuringCost { get; init; }
    public Guid? SecuredCompanyId { get; set; }
    public int? SecuredYear { get; set; }
    public Guid? CompletedCompanyId { get; set; }
    public Guid? CompletedPlayerId { get; set; }
    public int? CompletedYear { get; set; }
    public int? ExpiredYear { get; set; }
    public int? AbandonedYear { get; set; }
    public bool IsCompleted => CompletedYear.HasValue;
    public bool IsAbandoned => AbandonedYear.HasValue;

    // IsExpired tracks the year only; the month-level decision is IsExpiredAt.
    public bool IsExpired(int currentYear) => !IsCompleted && (ExpiredYear.HasValue || currentYear > ExpiresYear);
    /// <summary>
    /// Example with ExpiresYear 2030 and ExpiresMonth 6: at 2030/6 the contract is still live, at
    /// 2030/7 it is expired, and in 2031 it is expired. The clamp makes a stored month of 0 act as
    /// 1 and 13 act as 12.
    /// </summary>
    public bool IsExpiredAt(int currentYear, int currentMonth) => !IsCompleted && (
        (ExpiredYear.HasValue || currentYear > ExpiresYear)
        || (currentYear == ExpiresYear && currentMonth > Math.Clamp(ExpiresMonth, 1, 12)));
    public bool IsActive(int currentYear) => !IsCompleted && !IsExpired(currentYear);
    public bool IsActiveAt(int currentYear, int currentMonth) => !IsCompleted && !IsExpiredAt(currentYear, currentMonth);
    public bool IsAvailablePrivate(int currentYear) => IsPrivate && !SecuredCompanyId.HasValue && IsActive(currentYear);
    /// <summary>
    /// Checks ExpiredYear directly because it takes no year. After Secure the year comparison can
    /// no longer fire, so only an explicit expiry or abandonment ends it.
    /// </summary>
    public bool IsSecuredPrivate => IsPrivate && SecuredCompanyId.HasValue && !IsCompleted && !IsAbandoned && !ExpiredYear.HasValue;
    public int GetProgress(Guid companyId) => ProgressByCompanyId.GetValueOrDefault(companyId);
    public void AddProgress(Guid companyId, int quantity)
    {
        if (quantity <= 0 || IsCompleted)
            return;
        // Progress is capped at the target. For example, with a target of 100, existing progress
        // of 90 plus 25 stores 100. Zero or negative quantities, and any progress after
        // completion, are ignored.
        ProgressByCompanyId[companyId] = Math.Min(TargetQuantity, GetProgress(companyId) + quantity);
    }

    /// <summary>
    /// Records the finishing company and player and forces that company's progress to full. It has
    /// no guard, so a second call overwrites the recorded winner.
    /// </summary>
    public void Complete(Guid companyId, Guid? playerId, int year)
    {
        CompletedCompanyId = companyId;
        CompletedPlayerId = playerId;
        CompletedYear = year;
        ProgressByCompanyId[companyId] = TargetQuantity;
    }

    public void Complete(Guid companyId, int year)
        => Complete(companyId, null, year);

    /// <summary>
    /// Only the first expiry year is kept, and completed contracts are left untouched.
    /// </summary>
    public void MarkExpired(int year)
    {
        if (!IsCompleted && ExpiredYear is null)
            ExpiredYear = year;
    }

    /// <summary>
    /// Checks run in this order: must be private, must not already be secured, and must not be
    /// year-expired (month is not checked). Setting ExpiresYear to int.MaxValue removes the date
    /// limit for the securing company.
    /// </summary>
    public void Secure(Guid companyId, int year)
    {
        if (!IsPrivate)
            throw new InvalidOperationException("Only private contracts can be secured.");
        if (SecuredCompanyId is not null)
            throw new InvalidOperationException("Private contract is already secured.");
        if (IsExpired(year))
            throw new InvalidOperationException("Private contract offer has expired.");
        SecuredCompanyId = companyId;
        SecuredYear = year;
        ExpiresYear = int.MaxValue;
    }

    /// <summary>
    /// A null SecuredCompanyId also fails the company check, so unsecured offers cannot be
    /// abandoned. Setting ExpiredYear as well makes IsExpired true and IsSecuredPrivate false. The
    /// ??= operators keep the first year if Abandon is called again.
    /// </summary>
    public void Abandon(Guid companyId, int year)
    {
        if (!IsPrivate)
            throw new InvalidOperationException("Only private contracts can be abandoned.");
        if (SecuredCompanyId != companyId)
            throw new InvalidOperationException("Only the securing company can abandon this contract.");
        if (IsCompleted)
            throw new InvalidOperationException("Completed contracts cannot be abandoned.");
        AbandonedYear ??= year;
        ExpiredYear ??= year;
    }
}

public sealed class PublicContractReward
{
    // Personal cash bonus for the president.
    public decimal PresidentBonus { get; set; }
    // Revenue paid for the delivery.
    public decimal CompanyRevenue { get; set; }
    // Share-price change, in percent.
    public decimal SharePricePercent { get; set; }
}
