/*
 * Builds a fixed small scenario: a 40 by 30 hex grid with banded terrain, ten cities with their
 * roles, supplies and demands, edges between neighbours, two chains of river edges and the charter
 * fees. The order of steps matters. Edges must exist before SetRiver can find them. Fees are
 * computed last because each fee counts the other nearby cities.
 */
namespace ValteBex.World;

public static class WorldGenerator
{
    public static World GenerateSmall()
    {
        World world = new();

        // q runs 0..39 and r runs 0..29, giving 1,200 hexes.
        for (int q = 0; q < 40; q++)
        {
            for (int r = 0; r < 30; r++)
            {
                HexCoordinate coordinate = new(q, r);
                TerrainType terrain = TerrainType.Plains;

                // The first matching band wins. Rows r < 4 are water everywhere, so (30,2) is
                // water rather than mountains. Mountains cover q 29..39 with r 4..15. Forest
                // covers q 0..7 with r 19..29. Hills cover q 21..39 with r 21..29. Every other hex
                // stays plains.
                if (r < 4)
                    terrain = TerrainType.Water;
                else if (q > 28 && r < 16)
                    terrain = TerrainType.Mountains;
                else if (q < 8 && r > 18)
                    terrain = TerrainType.Forest;
                else if (q > 20 && r > 20)
                    terrain = TerrainType.Hills;

                // Every hex is created with the same third argument, false.
                world.Hexes[coordinate] = new Hex(coordinate, terrain, false);
            }
        }

        // AddSupply and AddDemand return the City, so the chain leaves the configured city as the
        // value that is added to the list.
        world.Cities.Add(new City("Chicago", new HexCoordinate(10, 8), 10) { Role = EconomicRole.City }
            .AddSupply(ResourceType.Passengers, 10)
            .AddDemand(ResourceType.Passengers, 3)
            .AddDemand(ResourceType.Goods, 8)
            .AddDemand(ResourceType.Coal, 5)
            .AddDemand(ResourceType.Oil, 3));

        world.Cities.Add(new City("Milwaukee", new HexCoordinate(9, 4), 7) { Role = EconomicRole.Port }
            .AddSupply(ResourceType.Passengers, 3)
            .AddSupply(ResourceType.Goods, 5)
            .AddSupply(ResourceType.Oil, 6)
            .AddDemand(ResourceType.Passengers, 4)
            .AddDemand(ResourceType.Steel, 4));

        world.Cities.Add(new City("Peoria", new HexCoordinate(11, 15), 3) { Role = EconomicRole.Coalfield }
            .AddSupply(ResourceType.Coal, 9)
            .AddDemand(ResourceType.Goods, 2)
            .AddDemand(ResourceType.Passengers, 2));

        world.Cities.Add(new City("St Louis", new HexCoordinate(12, 22), 9) { Role = EconomicRole.City }
            .AddSupply(ResourceType.Passengers, 9)
            .AddDemand(ResourceType.Passengers, 3)
            .AddDemand(ResourceType.Goods, 6)
            .AddDemand(ResourceType.Oil, 3));

        world.Cities.Add(new City("Indianapolis", new HexCoordinate(17, 14), 9) { Role = EconomicRole.Industrial }
            .AddSupply(ResourceType.Passengers, 3)
            .AddSupply(ResourceType.Goods, 9)
            .AddDemand(ResourceType.Steel, 6)
            .AddDemand(ResourceType.Oil, 4)
            .AddDemand(ResourceType.Passengers, 5));

        world.Cities.Add(new City("Fort Wayne", new HexCoordinate(18, 10), 5) { Role = EconomicRole.Steelworks }
            .AddSupply(ResourceType.Steel, 8)
            .AddDemand(ResourceType.Coal, 7)
            .AddDemand(ResourceType.Passengers, 3));

        world.Cities.Add(new City("South Bend", new HexCoordinate(16, 8), 4) { Role = EconomicRole.Industrial }
            .AddSupply(ResourceType.Goods, 5)
            .AddDemand(ResourceType.Steel, 3)
            .AddDemand(ResourceType.Oil, 2));

        world.Cities.Add(new City("Springfield", new HexCoordinate(11, 19), 3) { Role = EconomicRole.Agriculture }
            .AddSupply(ResourceType.Goods, 3)
            .AddDemand(ResourceType.Passengers, 3)
            .AddDemand(ResourceType.Oil, 1));

        world.Cities.Add(new City("Rockford", new HexCoordinate(8, 7), 3) { Role = EconomicRole.Industrial }
            .AddSupply(ResourceType.Goods, 4)
            .AddDemand(ResourceType.Steel, 3));

        world.Cities.Add(new City("Madison", new HexCoordinate(7, 5), 4) { Role = EconomicRole.City }
            .AddSupply(ResourceType.Passengers, 4)
            .AddDemand(ResourceType.Passengers, 3)
            .AddDemand(ResourceType.Goods, 3));

        // Runs after all hexes exist, so each adjacent pair inside the grid gets a Plain edge
        // before any river is applied.
        world.GenerateEdges();

        // The first river chain runs from (7,4) down to (14,14) and passes (10,8). If a pair in
        // this chain is not adjacent under GetNeighbours, SetRiver finds no edge, and with no
        // DebugMessage handler attached the pair is skipped silently.
        world.SetRiver(new HexCoordinate(7, 4), new HexCoordinate(8, 4));
        world.SetRiver(new HexCoordinate(8, 4), new HexCoordinate(8, 5));
        world.SetRiver(new HexCoordinate(8, 5), new HexCoordinate(9, 4));
        world.SetRiver(new HexCoordinate(8, 5), new HexCoordinate(9, 5));
        world.SetRiver(new HexCoordinate(8, 6), new HexCoordinate(9, 5));
        world.SetRiver(new HexCoordinate(9, 5), new HexCoordinate(9, 6));
        world.SetRiver(new HexCoordinate(9, 6), new HexCoordinate(10, 7));
        world.SetRiver(new HexCoordinate(10, 7), new HexCoordinate(10, 8));
        world.SetRiver(new HexCoordinate(10, 8), new HexCoordinate(11, 7));
        world.SetRiver(new HexCoordinate(10, 8), new HexCoordinate(11, 8));
        world.SetRiver(new HexCoordinate(11, 8), new HexCoordinate(11, 9));
        world.SetRiver(new HexCoordinate(11, 9), new HexCoordinate(12, 10));
        world.SetRiver(new HexCoordinate(12, 10), new HexCoordinate(12, 11));
        world.SetRiver(new HexCoordinate(12, 11), new HexCoordinate(13, 11));
        world.SetRiver(new HexCoordinate(13, 11), new HexCoordinate(13, 12));
        world.SetRiver(new HexCoordinate(13, 12), new HexCoordinate(14, 13));
        world.SetRiver(new HexCoordinate(14, 13), new HexCoordinate(14, 14));

        // A second chain runs from (8,8) to (12,10), where it meets the first chain.
        world.SetRiver(new HexCoordinate(8, 8), new HexCoordinate(9, 8));
        world.SetRiver(new HexCoordinate(9, 8), new HexCoordinate(9, 9));
        world.SetRiver(new HexCoordinate(9, 9), new HexCoordinate(10, 10));
        world.SetRiver(new HexCoordinate(10, 10), new HexCoordinate(11, 10));
        world.SetRiver(new HexCoordinate(11, 10), new HexCoordinate(12, 10));

        // Called once every city is added, so each fee counts all the cities within 6 of it.
        world.AssignCharterFees();
        return world;
    }
}
