namespace ValteBex.Economy;

/// <summary>
/// Observable result of a player's missed loan-service handling.
/// </summary>
public sealed record PlayerInsolvencyNotice(
    Guid PlayerId,
    string PlayerName,
    int ArrearsMonths,
    decimal OutstandingDebt,
    bool DeclaredBankrupt,
    IReadOnlyList<string> LostPresidencies);
