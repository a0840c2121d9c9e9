/*
 * Immutable value records describing company mergers, each keyed by company Guids and a year.
 */
namespace ValteBex.Economy;

public sealed record CompletedCompanyMerger(Guid AcquiringCompanyId, Guid TargetCompanyId, int Year);
public sealed record CompanyMergerAttempt(Guid FirstCompanyId, Guid SecondCompanyId, int Year);
public sealed record MergerRequirement(string Label, bool IsMet, string Status);
/// <summary>
/// Combines a proposal flag and two decimal amounts with per-requirement checks, each carrying a
/// met flag and status text.
/// </summary>
public sealed record MergerEligibility(
  bool CanPropose,
  decimal OfferPerShare,
  decimal MaximumCost,
  IReadOnlyList<MergerRequirement> Requirements);
