namespace ValteBex.Campaign;

public sealed class LegacyUpgradeDraft
{
    /// <summary>
    /// Each draft gets its own identity when it is created.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Null until the draft is tied to a company.
    /// </summary>
    public Guid? CompanyId { get; set; }
    public LegacyUpgradeDraftReason Reason { get; init; }
    public string Source { get; init; } = "";
    public int Year { get; init; }
    public List<LegacyUpgradeChoice> Choices { get; init; } = [];
    /// <summary>
    /// Set once a choice from this draft has been applied, so the draft is never applied twice.
    /// </summary>
    public bool IsResolved { get; set; }
}
