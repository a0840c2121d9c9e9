/*
 * Settings for random world generation; nullable values stay unset unless given, while the seed
 * and city name style always start with a value.
 */
namespace ValteBex.World;

public sealed class WorldRandomGeneratorOptions
{
    /// <summary>
    /// Filled from WorldRandomGenerator.CreateSeed unless a seed is set explicitly.
    /// </summary>
    public int Seed { get; set; } = WorldRandomGenerator.CreateSeed();
    public int? Width { get; set; }
    public int? Height { get; set; }
    public int? CityCount { get; set; }
    public int? MinimumCitySpacing { get; set; }
    public double? ForestPercent { get; set; }
    public double? HillsPercent { get; set; }
    public double? MountainPercent { get; set; }
    public double? WaterPercent { get; set; }
    public double? MarshPercent { get; set; }
    public int? RiverCount { get; set; }
    public int? MinimumRiverLength { get; set; }
    public int? MaximumRiverLength { get; set; }
    public CoastOrientation? CoastSide { get; set; }
    public bool? NorthCoast { get; set; }
    public CityNameStyle CityNameStyle { get; set; } = CityNameStyle.English;

    /// <summary>
    /// A null seed falls back to CreateSeed; every other setting keeps its property default.
    /// </summary>
    public static WorldRandomGeneratorOptions CreateDefault(int? seed = null)
    {
        return new WorldRandomGeneratorOptions
        {
            Seed = seed ?? WorldRandomGenerator.CreateSeed()
        };
    }
}
