/*
 * Holds the size, city, terrain-percentage, river and coast choices for a sandbox map and converts
 * them into random-generator options.
 */
using ValteBex.World;

namespace ValteBex.UI;

/// <summary>
/// As a positional record, two settings with the same values compare equal.
/// </summary>
public sealed record SandboxMapGenerationSettings(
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
    CoastOrientation CoastSide)
{
    /// <summary>
    /// Copies each setting unchanged; seed and city name style come from the caller, so one
    /// settings value can be reused with different seeds.
    /// </summary>
    public WorldRandomGeneratorOptions CreateOptions(int seed, CityNameStyle cityNameStyle)
    {
        return new WorldRandomGeneratorOptions
        {
            Seed = seed,
            CityNameStyle = cityNameStyle,
            Width = Width,
            Height = Height,
            CityCount = CityCount,
            MinimumCitySpacing = MinimumCitySpacing,
            ForestPercent = ForestPercent,
            HillsPercent = HillsPercent,
            MountainPercent = MountainPercent,
            WaterPercent = WaterPercent,
            MarshPercent = MarshPercent,
            RiverCount = RiverCount,
            CoastSide = CoastSide
        };
    }
}
