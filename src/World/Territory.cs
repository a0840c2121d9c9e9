namespace ValteBex.World;

public sealed record TerritorySlot(int X, int Y)
{
    /// <summary>
    /// Example: slot (3, -2) prints as "3,-2".
    /// </summary>
    public override string ToString() => $"{X},{Y}";
}

/// <summary>
/// Footprint and availability of a territory slot.
/// </summary>
public sealed record TerritoryPreview(
    TerritorySlot Slot,
    int MinQ, int MaxQ,
    int MinR, int MaxR,
    int EstimatedPlayableHexes,
    bool Available,
    string UnavailableReason)
{
    /// <summary>
    /// Empty unless set by an initializer.
    /// </summary>
    public HashSet<HexCoordinate> ProjectedLand { get; init; } = [];
}
