/*
 * Tracks how many units one owner holds directly in one company. Additions must be positive, and
 * removal takes one unit at a time and stops at zero.
 */
namespace ValteBex.Economy;

/// <summary>
/// Directly-held units of one owner in a company.
/// </summary>
public class EquityPosition
{
    public Guid OwnerId { get; init; }
    public Guid CompanyId { get; init; }
    public int Units { get; set; }

    public EquityPosition(Guid ownerId, Guid companyId)
    {
        OwnerId = ownerId;
        CompanyId = companyId;
    }

    public EquityPosition() { }

    public void AddUnits(int units)
    {
        // A zero or negative count throws before Units changes.
        if (units <= 0) throw new InvalidOperationException("Units added must be positive.");
        Units += units;
    }

    public void RemoveUnit()
    {
        // At zero this does nothing and does not throw.
        if (Units > 0) --Units;
    }
}
