/*
 * Builds a fixed 14 by 11 hex map. Terrain comes from ordered predicates. Four settlements are
 * placed. A river is then marked between columns 5 and 6 on the generated edges. One crossing is
 * restamped as an existing bridge. Finally every city's charter fee is set to the same 50.
 */
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Scenarios;

/// <summary>
/// Creates the compact metagame map used by the first playable game.
/// </summary>
public static class FirstRailsWorldProvider
{
    public static World.World CreateWorld()
    {
        var world = new World.World { GenerationSeed = 182001 };

        for (var q = 0; q < 14; q++)
        {
            for (var r = 0; r < 11; r++)
            {
                var c = new HexCoordinate(q, r);
                // The chain sets precedence: coast, then marsh, mountain and edge forest, then the
                // switch, whose first matching arm wins. For example, (13, 1) is Water through
                // IsCoast even though the (>= 9, <= 3) hills arm would also match.
                var terrain = IsCoast(q, r) ? TerrainType.Water
                    : IsNorthernRidgeMarsh(q, r) ? TerrainType.Marsh
                    : IsMountain(q, r) ? TerrainType.Mountains
                    : IsInlandEdgeForest(q, r) ? TerrainType.Forest
                    : (q, r) switch
                    {
                        (<= 2, >= 7) => TerrainType.Forest,
                        (5, 2 or 6) => TerrainType.Hills,
                        (8, 2) => TerrainType.Hills,
                        (8 or 9, >= 5 and <= 7) => TerrainType.Hills,
                        (>= 9, <= 3) => TerrainType.Hills,
                        (>= 11, >= 7) => TerrainType.Forest,
                        _ => TerrainType.Plains
                    };
                world.Hexes[c] = new Hex(c, terrain);
            }
        }

        world.Cities.Add(new City("Bramblewick", new HexCoordinate(4, 4), 8)
        {
            Role = EconomicRole.City
        }
        .AddSupply(ResourceType.Passengers, 12)
        .AddDemand(ResourceType.Passengers, 9)
        .AddDemand(ResourceType.Coal, 10));

        world.Cities.Add(new City("Alderford", new HexCoordinate(8, 4), 7)
        {
            Role = EconomicRole.City
        }
        .AddSupply(ResourceType.Passengers, 10)
        .AddDemand(ResourceType.Passengers, 10)
        .AddDemand(ResourceType.Coal, 10)
        .AddDemand(ResourceType.Goods, 5));

        // This coalfield is the only coal supply on the map (14). Bramblewick, Alderford and
        // Little Mere each demand 10.
        world.Cities.Add(new City("Foxley Colliery", new HexCoordinate(8, 8), 4)
        {
            Role = EconomicRole.Coalfield
        }
        .AddSupply(ResourceType.Coal, 14)
        .AddSupply(ResourceType.Passengers, 3)
        .AddDemand(ResourceType.Passengers, 3));

        // A small direct market near Bramblewick gives the first company a
        // playable cargo classification before traffic has been generated.
        world.Cities.Add(new City("Little Mere", new HexCoordinate(3, 8), 4)
        {
            Role = EconomicRole.Agriculture
        }
        .AddSupply(ResourceType.Passengers, 4)
        .AddDemand(ResourceType.Passengers, 4)
        .AddDemand(ResourceType.Coal, 10));

        // Must run before SetRiver and GetEdge below, which work on edges between existing hexes.
        world.GenerateEdges();

        // Each row r marks two river edges from column 5. For example, r = 3 marks (5,3)-(6,3) and
        // (5,3)-(6,4). The r + 1 pair stops at r = 9 because row 10 is the last row.
        for (var r = 1; r <= 10; r++)
        {
            world.SetRiver(new HexCoordinate(5, r), new HexCoordinate(6, r));
            if (r < 10) world.SetRiver(new HexCoordinate(5, r), new HexCoordinate(6, r + 1));
        }

        // The S5/S6 crossing is already an official bridge-capable edge; stamping
        // the valley's existing edge type preserves that single canonical boundary.
        var existingCrossing = world.GetEdge(new HexCoordinate(5, 4), new HexCoordinate(6, 4))!;
        EdgeBuildRules.Apply(existingCrossing, world.Hexes[existingCrossing.A].Terrain,
            world.Hexes[existingCrossing.B].Terrain, EdgeType.ExistingBridge);

        world.AssignCharterFees();
        // Replaces every fee set by AssignCharterFees with a flat 50.
        foreach (var city in world.Cities) city.CharterFee = 50m;
        return world;
    }

    /// <summary>
    /// Row 0 and column 0 are entirely water. Rows 1 and 2 are water at both ends. Columns 1 and 2
    /// are water in the south-west corner from rows 8 and 9 down.
    /// </summary>
    private static bool IsCoast(int q, int r)
    {
        return r == 0 || q == 0 || (r == 1 && (q <= 2 || q >= 9)) ||
            (r == 2 && (q <= 1 || q >= 11)) || (q == 1 && r >= 8) ||
            (q == 2 && r >= 9);
    }

    private static bool IsMountain(int q, int r) =>
        (q == 7 && r is >= 3 and <= 5) || (q == 6 && r is 3 or 5) ||
        (q == 11 && r is >= 5 and <= 6) || (q == 12 && r is >= 5 and <= 6);

    private static bool IsNorthernRidgeMarsh(int q, int r) =>
        r == 2 && q is >= 6 and <= 8;

    private static bool IsInlandEdgeForest(int q, int r) =>
        (r == 10 && q >= 3) || (r == 9 && q is (>= 3 and <= 4) or >= 9) ||
        (q == 13 && r >= 3) || (q == 12 && r is (>= 3 and <= 4) or >= 7) ||
        (q == 2 && r is >= 4 and <= 5) || (q == 3 && r == 2);
}
