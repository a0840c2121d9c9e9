/*
 * Holds territory expansion data with no logic: the starting rectangle and coast sides, the seed
 * and naming style, the slots bought so far, and per-slot land projections with a version number.
 */
namespace ValteBex.World;

public sealed class TerritoryProjection
{
    /// <summary>
    /// Defaults to slot (0, 0) with no land until assigned.
    /// </summary>
    public TerritorySlot Slot { get; set; } = new TerritorySlot(0, 0);

    /// <summary>Land cells for this slot.</summary>
    public List<HexCoordinate> Land { get; set; } = [];
}

public sealed class TerritoryExpansionState
{
    public bool Enabled { get; set; }
    public int RootSeed { get; set; }

    /// <summary>Original starting rectangle.</summary>
    public int OriginalMinQ { get; set; }
    public int OriginalMaxQ { get; set; }
    public int OriginalMinR { get; set; }
    public int OriginalMaxR { get; set; }

    /// <summary>Original coast sides.</summary>
    public CoastOrientation OriginalCoastSides { get; set; }
    public CityNameStyle CityNameStyle { get; set; } = CityNameStyle.English;

    /// <summary>Slots purchased so far.</summary>
    public List<TerritorySlot> PurchasedSlots { get; set; } = [];

    public List<TerritoryProjection> Projections { get; set; } = [];
    public int ProjectionVersion { get; set; }
}
