/*
 * Immutable records capture one year's state of players, companies and cities, plus free-text
 * notable facts, as a single value.
 */
namespace ValteBex.News;

public sealed record NewsSnapshot(
    int Year,
    IReadOnlyList<NewsPlayerSnapshot> Players,
    IReadOnlyList<NewsCompanySnapshot> Companies,
    IReadOnlyList<NewsCitySnapshot> Cities,
    IReadOnlyList<string> NotableFacts);

/// <summary>
/// Cash, net worth and debt are separate decimal figures.
/// </summary>
public sealed record NewsPlayerSnapshot(Guid Id, string Name, bool IsHuman, decimal Cash, decimal NetWorth, decimal Debt);

/// <summary>
/// PreviousUnitPrice is nullable, so any comparison with UnitPrice must handle a missing earlier
/// value.
/// </summary>
public sealed record NewsCompanySnapshot(
    Guid Id,
    string Name,
    string Color,
    string Headquarters,
    decimal Treasury,
    decimal UnitPrice,
    decimal? PreviousUnitPrice,
    decimal OperatingRevenue,
    int TrackLines,
    int TrainCount,
    int ServiceCount,
    int Operations);
