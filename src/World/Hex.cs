/*
 * Describes one map hex with its coordinate, terrain and optional City. A hex is playable only
 * when it is neither context terrain nor hidden by the scenario.
 */
namespace ValteBex.World;

public class Hex
{
    public HexCoordinate Coordinate { get; init; }
    public TerrainType Terrain { get; set; }
    public bool IsContext { get; set; }
    public bool IsScenarioHidden { get; set; }
    public bool IsPlayable => !IsContext && !IsScenarioHidden;
    public City? City { get; set; }

    public Hex(HexCoordinate coordinate, TerrainType terrain, bool isContext = false)
    {
        Coordinate = coordinate;
        Terrain = terrain;
        IsContext = isContext;
    }

    public Hex() { }
}
