namespace ValteBex.Economy;

/// <summary>
/// A player loan repaid in yearly instalments.
/// </summary>
public sealed class PlayerLoan
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public decimal OriginalPrincipal { get; init; }
    public decimal RemainingBalance { get; set; }
    /// <summary>
    /// At zero or below, the whole balance falls due. Otherwise 1,000 over 3 years gives an
    /// AnnualPayment of 334.
    /// </summary>
    public int YearsRemaining { get; set; }
    public bool HasArrears { get; set; }

    /// <summary>Minimum next repayment needed to retire the remaining balance by maturity.</summary>
    public decimal AnnualPayment => YearsRemaining <= 0
        ? RemainingBalance
        : Math.Ceiling(RemainingBalance / YearsRemaining);
}
