/*
 * Holds the map state: hexes keyed by coordinate, the edges between adjacent hexes, cities and
 * factories. It also answers track-building questions and prices city charters. GenerateEdges must
 * run before SetRiver, because SetRiver only changes edges that already exist. AssignCharterFees
 * reads the whole city list and the surrounding hexes, so it should run once cities and hexes are
 * in place.
 */
using ValteBex.Map;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteBex.World;

public class World
{
    /// <summary>
    /// Lookups by coordinate happen here; IsPlayableEdge treats an edge whose endpoint is missing
    /// from this dictionary as unplayable.
    /// </summary>
    public Dictionary<HexCoordinate, Hex> Hexes { get; set; } = new();

    public List<MapEdge> Edges { get; set; } = new();

    public List<City> Cities { get; set; } = new();

    public List<Factory> Factories { get; set; } = new();

    /// <summary>
    /// System.Text.Json neither writes nor reads this counter, so a deserialized world starts again
    /// at 0; TouchVisuals is the only way to raise it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public long VisualRevision { get; private set; }

    public int? GenerationSeed { get; set; }

    public void TouchVisuals() => VisualRevision++;

    public event Action<string>? DebugMessage;

    /// <summary>
    /// Matches regardless of endpoint order, so (a,b) and (b,a) find the same edge; returns null
    /// when no edge joins them, after a linear scan.
    /// </summary>
    public MapEdge? GetEdge(HexCoordinate a, HexCoordinate b)
    {
        return Edges.FirstOrDefault(e =>
            (e.A.Equals(a) && e.B.Equals(b)) ||
            (e.A.Equals(b) && e.B.Equals(a)));
    }

    public void AssignCharterFees()
    {
        foreach (var city in Cities)
            city.CharterFee = CalculateCharterFee(city);
    }

    /// <summary>
    /// Adds a base of 25 to weighted population, role, freight, nearby-city and terrain terms,
    /// clamps the sum to 25..250 and rounds it to a multiple of 5.
    /// </summary>
    public decimal CalculateCharterFee(City city)
    {
        int freight = city.Supply.Values.Values.Sum() + city.Demand.Values.Values.Sum();
        // Counts other cities within 6 by ApproximateDistance; the city itself is excluded by
        // reference.
        int otherCities = Cities.Count(other =>
            other != city &&
            ApproximateDistance(other.Location, city.Location) <= 6);

        // Only playable hexes within 2 count, and mountains and marsh subtract, so this term can
        // be negative.
        int landProvision = Hexes.Values
            .Where(hex => hex.IsPlayable &&
                ApproximateDistance(hex.Coordinate, city.Location) <= 2)
            .Sum(hex => hex.Terrain switch
            {
                TerrainType.Water => 8,
                TerrainType.Plains => 5,
                TerrainType.Hills => 3,
                TerrainType.Forest => 2,
                TerrainType.Mountains => -4,
                TerrainType.Marsh => -3,
                _ => 0
            });

        int roleValue = city.Role switch
        {
            EconomicRole.City => 35,
            EconomicRole.Port => 30,
            EconomicRole.Industrial => 24,
            EconomicRole.Steelworks => 18,
            EconomicRole.Coalfield => 14,
            EconomicRole.Oilfield => 14,
            EconomicRole.Agriculture => 8,
            _ => 10
        };

        int raw = 25
            + city.Population * 11
            + roleValue
            + freight * 2
            + otherCities * 12
            + landProvision;

        // Example: raw 137 gives 137/5 = 27.4, which rounds to 27, so the fee is 135; raw 138
        // gives 27.6, then 28, so 140; raw 10 clamps to 25 and 400 clamps to 250.
        int clamped = Math.Clamp(raw, 25, 250);

        return Math.Round(
            clamped / 5m,
            0,
            MidpointRounding.AwayFromZero) * 5m;
    }

    /// <summary>
    /// Takes the larger of the absolute Q and R differences; e.g. (10,8) to (12,11) gives max(2,3)
    /// = 3.
    /// </summary>
    private static int ApproximateDistance(
        HexCoordinate a,
        HexCoordinate b)
    {
        int dq = Math.Abs(a.Q - b.Q);
        int dr = Math.Abs(a.R - b.R);
        return Math.Max(dq, dr);
    }

    /// <summary>
    /// Rebuilds every edge from scratch with the Plain type, so rivers set earlier are lost on new
    /// edge objects and must be applied again.
    /// </summary>
    public void GenerateEdges()
    {
        Edges.Clear();

        HashSet<string> created = new();

        foreach (var hex in Hexes.Values)
        {
            foreach (var neighbour in HexCoordinate.GetNeighbours(hex.Coordinate))
            {
                // Neighbours off the map get no edge.
                if (!Hexes.ContainsKey(neighbour))
                    continue;

                // Each adjacent pair is reached from both sides, and this scan keeps only the
                // first edge per pair.
                bool exists = Edges.Any(e =>
                    (e.A == hex.Coordinate && e.B == neighbour) ||
                    (e.A == neighbour && e.B == hex.Coordinate));

                if (exists)
                    continue;

                Hex from = Hexes[hex.Coordinate];
                Hex to = Hexes[neighbour];

                MapEdge edge = new MapEdge(hex.Coordinate, neighbour);

                EdgeBuildRules.Apply(
                    edge,
                    from.Terrain,
                    to.Terrain,
                    EdgeType.Plain);

                Edges.Add(edge);
            }
        }
    }

    /// <summary>
    /// Blocks unplayable hexes and water, mountain and marsh terrain; every other terrain allows
    /// track.
    /// </summary>
    public bool CanBuildTrackThrough(Hex hex)
    {
        if (!hex.IsPlayable)
            return false;

        return hex.Terrain switch
        {
            TerrainType.Water => false,
            TerrainType.Mountains => false,
            TerrainType.Marsh => false,
            _ => true
        };
    }

    public bool IsPlayableEdge(MapEdge edge)
    {
        return Hexes.TryGetValue(edge.A, out var a) &&
               a.IsPlayable &&
               Hexes.TryGetValue(edge.B, out var b) &&
               b.IsPlayable;
    }

    /// <summary>
    /// Needs both endpoints present and playable; Mountain and Blocked edges refuse track, and any
    /// other type, River included, allows it.
    /// </summary>
    public bool CanBuildTrackAcross(MapEdge edge)
    {
        if (!IsPlayableEdge(edge))
            return false;

        return edge.Type switch
        {
            EdgeType.Mountain => false,
            EdgeType.Blocked => false,
            _ => true
        };
    }

    /// <summary>
    /// Reapplies the edge rules with River as the requested type, using the terrain at both ends.
    /// </summary>
    public void SetRiver(HexCoordinate a, HexCoordinate b)
    {
        MapEdge? edge = GetEdge(a, b);

        // A missing edge is reported through DebugMessage and otherwise ignored; with no handler
        // attached, nothing is reported.
        if (edge == null)
        {
            DebugMessage?.Invoke(
                $"River edge not found: {a.Q},{a.R} -> {b.Q},{b.R}");
            return;
        }

        EdgeBuildRules.Apply(
            edge,
            Hexes[edge.A].Terrain,
            Hexes[edge.B].Terrain,
            EdgeType.River);
    }

    static string EdgeKey(HexCoordinate a, HexCoordinate b)
    {
        string sa = $"{a.Q},{a.R}";
        string sb = $"{b.Q},{b.R}";

        return string.CompareOrdinal(sa, sb) < 0
            ? sa + "|" + sb
            : sb + "|" + sa;
    }
}
