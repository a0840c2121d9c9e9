/*
 * Maps each terrain type to a build cost and a build time.
 */
namespace ValteBex.World;

public static class TerrainBuildRules
{
    /// <summary>
    /// Water and Marsh both give zero, and any unlisted type falls back to the Plains figures.
    /// </summary>
    public static decimal Cost(TerrainType terrain) => terrain switch
    {
        TerrainType.Plains => 100m, TerrainType.Forest => 200m, TerrainType.Hills => 150m,
        TerrainType.Mountains => 500m, TerrainType.Water => 0m, TerrainType.Marsh => 0m, _ => 100m
    };
    public static float Seconds(TerrainType terrain) => terrain switch
    {
        TerrainType.Plains => 3f, TerrainType.Forest => 5f, TerrainType.Hills => 4f,
        TerrainType.Mountains => 12f, TerrainType.Water => 0f, TerrainType.Marsh => 0f, _ => 3f
    };
}
