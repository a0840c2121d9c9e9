namespace ValteBex.Economy;

/// <summary>
/// Cash that a company paid directly to one shareholder.
/// </summary>
public sealed class PersonalDividendPayment
{
    /// <summary>
    /// This is the shareholder who received this single payment.
    /// </summary>
    public Guid PlayerId { get; set; }
    public Guid FactoryId { get; set; }
    public string SiteName { get; set; } = "";
    public double ElapsedSeconds { get; set; }
    public decimal Amount { get; set; }
}
