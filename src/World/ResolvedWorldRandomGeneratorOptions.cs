/*
 * Holds concrete world-generation settings in a record: seed, map size, cities, terrain
 * percentages, rivers and coast side.
 */
namespace ValteBex.World;

public sealed record ResolvedWorldRandomGeneratorOptions(
    int Seed,
    CityNameStyle CityNameStyle,
    int Width,
    int Height,
    int CityCount,
    int MinimumCitySpacing,
    double ForestPercent,
    double HillsPercent,
    double MountainPercent,
    double WaterPercent,
    double MarshPercent,
    int RiverCount,
    int MinimumRiverLength,
    int MaximumRiverLength,
    CoastOrientation CoastSide)
{
    /// <summary>
    /// True when CoastSide includes North, alone or combined with other flags.
    /// </summary>
    public bool NorthCoast => CoastSide.HasFlag(CoastOrientation.North);
}
