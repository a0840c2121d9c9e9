using ValteBex.Core;

namespace ValteBex.Economy;

/// <summary>
/// A player in the game — human or AI.
/// </summary>
public class Player : Entity
{
    public string Name { get; set; }
    /// <summary>Portrait preset id. Empty means fall back to the first player colour.</summary>
    public string PortraitId { get; set; } = "";
    public decimal Cash { get; set; }
    public bool IsHuman { get; set; }
    /// <summary>
    /// This is derived, so changing IsHuman is the only way to switch it.
    /// </summary>
    public bool IsAi => !IsHuman;
    /// <summary>True once this player has founded a company.</summary>
    public bool HasFoundedCompany { get; set; }
    public List<PlayerLoan> Loans { get; set; } = new();
    /// <summary>
    /// This is reset to 0 by any month with no arrears and set to 12 on bankruptcy.
    /// </summary>
    public int ConsecutiveArrearsMonths { get; set; }
    /// <summary>
    /// This keeps the warning to one per arrears run. It stays true after bankruptcy.
    /// </summary>
    public bool BankruptcyWarningIssued { get; set; }
    public bool IsBankrupt { get; set; }
    /// <summary>
    /// This sums the original amounts borrowed, not what is still owed. OutstandingLoanBalance
    /// gives the amount owed.
    /// </summary>
    public decimal OutstandingLoanPrincipal => Loans.Sum(loan => loan.OriginalPrincipal);
    public decimal OutstandingLoanBalance => Loans.Sum(loan => loan.RemainingBalance);
    public decimal AnnualLoanPayment => Loans.Sum(loan => loan.AnnualPayment);
    /// <summary>
    /// One loan in arrears is enough to advance the bankruptcy counter.
    /// </summary>
    public bool HasLoanArrears => Loans.Any(loan => loan.HasArrears);
    public List<Guid> WatchedPublicContractIds { get; set; } = new();
    /// <summary>Latest factory-investment notice ids this player has opened.</summary>
    public List<Guid> ReadFactoryInvestmentNoticeIds { get; set; } = new();

    /// <summary>Which behavioural archetype drives this AI. Ignored for human players.</summary>
    public AiPersonality AiPersonality { get; set; } = AiPersonality.PassengerMagnate;

    /// <summary>Which tuning preset drives this AI. Ignored for human players.</summary>
    public AiDifficulty AiDifficulty { get; set; } = AiDifficulty.Engineer;

    public Player(string name, decimal startingCash, bool isHuman = false)
    {
        Name = name;
        Cash = startingCash;
        IsHuman = isHuman;
    }

    /// <summary>Parameterless constructor for JSON deserialisation.</summary>
    public Player() : this("Player", 0, false) { }

    public override string ToString() => $"{Name} (£{Cash})";
}
