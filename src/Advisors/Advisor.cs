/*
 * Immutable records hold advisor output: each report has a title, a summary and read-only
 * recommendations.
 */
using System.Collections.Generic;

namespace ValteBex.Advisors;

public sealed record AdvisorRecommendation(
    AdvisorPriority Priority,
    string Title,
    string Detail,
    string Evidence);

/// <summary>
/// The record keeps the list reference it is given.
/// </summary>
public sealed record AdvisorReport(
    string Title,
    string Summary,
    IReadOnlyList<AdvisorRecommendation> Recommendations);
