/*
 * Keeps station and resource state, with each level-dependent Station figure (platform count,
 * transfer time, upgrade cost) computed on demand from Level through the static StationRules, so
 * raising Level updates them together. The first adjacent cell passed to TrySetCorridorFrom fixes
 * a station's track axis; after that, AllowsTrackFrom accepts only that direction index or its
 * opposite. StationRules also orders the non-reserved platforms from the centre outward.
 */
using System.Linq;

namespace ValteBex.World;

/// <summary>
/// Amount of each tradeable resource at a location or held by a train.
/// Missing keys are always treated as zero.
/// </summary>
public class ResourceProfile
{
    public Dictionary<ResourceType, int> Values { get; set; } = new();
    /// <summary>
    /// The setter stores the key even for zero, so Values may hold explicit zero entries alongside
    /// missing ones.
    /// </summary>
    public int this[ResourceType type]
    {
        get => Values.GetValueOrDefault(type);
        set => Values[type] = value;
    }
}

public sealed class Station
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid OwnerCompanyId { get; set; }
    public required HexCoordinate Location { get; init; }
    public string Name { get; set; } = "Station";
    public int Level { get; set; } = 1;

    // Null until the first legal track fixes the station's face.
    public int? CorridorDirection { get; set; }
    public Dictionary<int, Guid> OccupiedPlatforms { get; set; } = new();
    public int LifetimeVisitors { get; set; }
    public decimal LifetimeFeeIncome { get; set; }

    public int PlatformCount => StationRules.GetPlatformCount(Level);
    public double TransferSeconds => StationRules.GetTransferSeconds(Level);
    public decimal UpgradeCost => StationRules.GetUpgradeCost(Level);
    public bool CanUpgrade => Level < StationRules.MaximumLevel;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, an unset face accepts any neighbour, while a set
    /// face rejects a non-adjacent cell (index -1) and any direction off its axis.
    /// </summary>
    public bool AllowsTrackFrom(HexCoordinate neighbour) =>
        CorridorDirection is not int direction
        || StationRules.GetDirectionIndex(Location, neighbour) is int directionIndex
        && (directionIndex == direction || directionIndex == StationRules.GetOppositeDirection(direction));

    /// <summary>
    /// A non-adjacent cell returns false without fixing the face; once the face is fixed, later
    /// calls change nothing and only report whether the neighbour lies on the axis.
    /// </summary>
    public bool TrySetCorridorFrom(HexCoordinate neighbour)
    {
        int direction = StationRules.GetDirectionIndex(Location, neighbour);
        if (direction < 0) return false;
        CorridorDirection ??= direction;   // the first legal track defines the face
        return AllowsTrackFrom(neighbour);
    }

    /// <summary>Validation and stat mutation only.</summary>
    public void Upgrade()
    {
        if (!CanUpgrade)
            throw new InvalidOperationException("Station is already at maximum level.");
        Level++;
    }
}

/// <summary>Pure balance rules.</summary>
public static class StationRules
{
    public const decimal BuildCost = 150m;
    public const decimal VisitFee = 5m;
    public const int MaximumLevel = 3;
    public const double NoStationTransferSeconds = 6.0;
    public const decimal LevelThreeGenerationMultiplier = 1.25m;
    public const int HexDirectionCount = 6;

    public static int GetPlatformCount(int level) => Math.Clamp(level, 1, 3) * 2;
    /// <summary>
    /// Sizes 2, 4 and 6 reserve index 0, 1 and 2, the lower of the two middle platforms; counts
    /// below 2 give 0.
    /// </summary>
    public static int GetOwnerReservedPlatformIndex(int platformCount)
        => Math.Max(0, Math.Clamp(platformCount, 1, GetPlatformCount(MaximumLevel)) / 2 - 1);

    /// <summary>
    /// For 6 platforms the centre is 2.5 and index 2 is reserved, so the order is 3, 1, 4, 0, 5;
    /// ties go to the lower index.
    /// </summary>
    public static IEnumerable<int> GetSharedPlatformsCentreFirst(int platformCount)
    {
        int reserved = GetOwnerReservedPlatformIndex(platformCount);
        float centre = (Math.Max(1, platformCount) - 1) / 2f;
        return Enumerable.Range(0, Math.Max(0, platformCount))
            .Where(index => index != reserved)
            .OrderBy(index => MathF.Abs(index - centre))
            .ThenBy(index => index);
    }
    public static double GetTransferSeconds(int level) => Math.Clamp(level, 1, 3) switch { 1 => 3, 2 => 2, _ => 1 };
    /// <summary>
    /// Level 3 and any out-of-range level cost 0.
    /// </summary>
    public static decimal GetUpgradeCost(int level) => level switch { 1 => 300m, 2 => 600m, _ => 0m };
    public static int GetDirectionIndex(HexCoordinate location, HexCoordinate neighbour)
    {
        int direction = 0;
        foreach (HexCoordinate c in HexCoordinate.GetNeighbours(location))
        {
            if (c == neighbour) return direction;
            direction++;
        }
        return -1;
    }
    public static int GetOppositeDirection(int direction) => (Math.Clamp(direction, 0, 5) + 3) % 6;
}
