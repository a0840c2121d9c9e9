namespace ValteBex.Economy;

/// <summary>
/// Tracks investment shares in a port — the public and player-held share
/// counts, the last share-price calculation, and the rolling profit history.
/// </summary>
public sealed class PortInvestment
{
    public const int TotalShares = 100;

    public Guid PortId { get; set; }
    /// <summary>
    /// A new port starts with all 100 shares public and no player holdings.
    /// </summary>
    public int PublicShares { get; set; } = TotalShares;
    /// <summary>
    /// Share counts keyed by player id.
    /// </summary>
    public Dictionary<Guid, int> PlayerShares { get; set; } = new();
    public decimal SharePrice { get; set; }
    public decimal BookValue { get; set; }
    /// <summary>Set when an empty/fallback port is first promoted to its configured public market.</summary>
    public bool PublicListingScaleApplied { get; set; }
    /// <summary>Simulation time at which this port opened.</summary>
    public double OpenedAtSeconds { get; set; }
    /// <summary>Simulation month on which direct-company shareholders receive cash.</summary>
    public int DividendPaymentMonth { get; set; }
    /// <summary>Global monthly parity boundary for the next direct investor payment.</summary>
    public int NextDividendMonthIndex { get; set; }
    public List<decimal> ProfitHistory { get; set; } = new();

    /// <summary>Port charges earned from delivered serviceable cargo during the month.</summary>
    public decimal HandlingIncome { get; set; }
    /// <summary>Ex-works/factory value of serviceable cargo that actually called here.</summary>
    public decimal ThroughputValue { get; set; }
    /// <summary>Whole serviceable cargo units transhipped here during the month.</summary>
    public int ThroughputUnits { get; set; }
    /// <summary>Completed prior month used for the directors' dividend decision.</summary>
    public decimal LastThroughputValue { get; set; }
    /// <summary>
    /// This is the unit count for the same completed month as LastThroughputValue.
    /// </summary>
    public int LastThroughputUnits { get; set; }
}
