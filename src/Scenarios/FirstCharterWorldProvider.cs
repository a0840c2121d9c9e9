/*
 * Builds a fixed 28 by 18 hex map: each (q, r) cell in that rectangle gets a hex whose terrain
 * comes from layered coordinate rules, then five towns, two producers and one converting factory
 * are placed at fixed coordinates. Edges are generated only after every hex exists. The river is
 * then marked onto those edges. The fees set by AssignCharterFees are then overwritten according
 * to each city's role. The terrain helpers depend only on q and r, so the layout is the same on
 * every call.
 */
using ValteBex.World;

namespace ValteBex.Scenarios;

public static class FirstCharterWorldProvider
{
    private const int Width = 28;
    private const int Height = 18;

    public static World.World CreateWorld()
    {
        var world = new World.World { GenerationSeed = 182014 };

        for (var q = 0; q < Width; q++)
        {
            for (var r = 0; r < Height; r++)
            {
                var coordinate = new HexCoordinate(q, r);
                // Each coordinate is visited once, so the indexer only ever fills a fresh key
                // here.
                world.Hexes[coordinate] = new Hex(coordinate, TerrainAt(q, r));
            }
        }

        // Passenger-only towns create no freight demand.
        world.Cities.Add(PassengerTown("Bellweather", 5, 6, 8, 10, 8));
        world.Cities.Add(PassengerTown("Mossley", 10, 8, 6, 7, 7));
        world.Cities.Add(PassengerTown("Kingsmere", 15, 5, 9, 12, 10));
        world.Cities.Add(PassengerTown("Aldercombe", 20, 8, 7, 8, 9));
        // The port is built directly rather than through PassengerTown because it has the Port
        // role and also demands Coal and Steel, the outputs of the two producers added below.
        world.Cities.Add(new City("Westhaven Port", new HexCoordinate(23, 12), 8)
        {
            Role = EconomicRole.Port
        }
        .AddSupply(ResourceType.Passengers, 9)
        .AddDemand(ResourceType.Passengers, 8)
        .AddDemand(ResourceType.Coal, 4)
        .AddDemand(ResourceType.Steel, 3));

        AddProducer(world, "Blackthorn Colliery", new HexCoordinate(8, 12),
            ResourceType.Coal, 6, 1824);
        AddProducer(world, "Calder Steel Works", new HexCoordinate(18, 12),
            ResourceType.Steel, 5, 1828);
        // Unlike AddProducer, this factory takes two real inputs, gets no InitializeProducerSupply
        // call and leaves Kind at Factory's default.
        world.Factories.Add(new Factory
        {
            Name = "Crown Vale Foundry",
            Location = new HexCoordinate(14, 10),
            PrimaryInput = ResourceType.Coal,
            SecondaryInput = ResourceType.Steel,
            OutputResource = ResourceType.Products,
            AvailableFromYear = 1835
        });

        // Must follow the hex loop, since edges are built from the hexes present, and must precede
        // AddRiver, which only marks pairs that GetEdge finds.
        world.GenerateEdges();
        AddRiver(world);
        world.AssignCharterFees();

        // Replaces whatever AssignCharterFees put into CharterFee: 55 for the port and 35 for each
        // passenger town.
        foreach (var city in world.Cities)
            city.CharterFee = city.Role == EconomicRole.Port
                ? 55m
                : 35m;

        return world;
    }

    /// <summary>
    /// Every town made here has the City role and trades only passengers; for example, Kingsmere
    /// sits at (15, 5) with population 9, supply 12 and demand 10.
    /// </summary>
    private static City PassengerTown(string name, int q, int r, int population,
        int passengerSupply, int passengerDemand) =>
        new City(name, new HexCoordinate(q, r), population)
        {
            Role = EconomicRole.City
        }
            .AddSupply(ResourceType.Passengers, passengerSupply)
            .AddDemand(ResourceType.Passengers, passengerDemand);

    private static void AddProducer(World.World world, string name,
        HexCoordinate location, ResourceType resource, int supply,
        int availableFromYear)
    {
        // Both inputs are set to Passengers and Kind to Producer; the supply is seeded through
        // InitializeProducerSupply before the factory joins the world.
        var factory = new Factory
        {
            Name = name,
            Location = location,
            PrimaryInput = ResourceType.Passengers,
            SecondaryInput = ResourceType.Passengers,
            OutputResource = resource,
            Kind = FactoryKind.Producer,
            AvailableFromYear = availableFromYear
        };
        factory.InitializeProducerSupply(supply);
        world.Factories.Add(factory);
    }

    /// <summary>
    /// The checks run in order and the first match wins: water, the two mountain blocks, ridge
    /// hills, the mixed forest/hill regions, then plains. So (14, 3), which lies in both the first
    /// mountain block and the ridge's row 3, becomes Mountains.
    /// </summary>
    private static TerrainType TerrainAt(int q, int r)
    {
        if (IsWater(q, r)) return TerrainType.Water;

        // West passenger mountain wall, east coalfield highlands, and central ridge.
        if (q is >= 12 and <= 16 && r is >= 2 and <= 4) return TerrainType.Mountains;
        if (q is >= 21 and <= 23 && r is >= 5 and <= 7) return TerrainType.Mountains;
        if (IsCentralRidge(q, r)) return TerrainType.Hills;
        if ((q is >= 2 and <= 6 && r is >= 3 and <= 5) ||
            (q <= 8 && r >= 9) ||
            (q is >= 21 and <= 25 && r is >= 4 and <= 10))
            return (q + r) % 4 == 0 ? TerrainType.Forest : TerrainType.Hills;
        return TerrainType.Plains;
    }

    /// <summary>
    /// Gives the inclusive q range of hills for each row from 3 to 13; any other row has no ridge.
    /// </summary>
    private static bool IsCentralRidge(int q, int r) => r switch
    {
        3 => q is >= 11 and <= 18,
        4 => q is >= 10 and <= 19,
        5 => q is >= 10 and <= 20,
        6 => q is >= 9 and <= 19,
        7 => q is >= 10 and <= 20,
        8 => q is >= 9 and <= 19,
        9 => q is >= 9 and <= 18,
        10 => q is >= 10 and <= 19,
        11 => q is >= 9 and <= 17,
        12 => q is >= 10 and <= 17,
        13 => q is >= 12 and <= 15,
        _ => false
    };

    private static bool IsWater(int q, int r)
    {
        // The top water band is one row deep, plus one more where q is a multiple of 7 or q is
        // between 22 and 25. For example, q = 7 gives 2, so rows 0 to 2 are water.
        var sweep = 1 + (q % 7 == 0 ? 1 : 0)
            + (q is >= 22 and <= 25 ? 1 : 0);
        // This is the first water row at the south. It moves up one row where q % 6 == 1 and two
        // rows where q <= 3. For example, q = 1 gives 16 - 1 - 2 = 13.
        var lowerEdge = 16 - (q % 6 == 1 ? 1 : 0) - (q <= 3 ? 2 : 0);
        // This is the west shore for each row band; cells with q at or below it are water.
        var lake = r switch
        {
            <= 2 => 3,
            <= 5 => 1,
            <= 8 => 2,
            <= 11 => 1,
            <= 13 => 3,
            _ => 4
        };
        // This is the east shore for each row band; cells with q at or above it are water. For
        // example, row 10 has lake 1 and right 23, which leaves q 2 to 22 open.
        var right = r switch
        {
            <= 2 => 24,
            <= 5 => 26,
            <= 8 => 25,
            <= 11 => 23,
            <= 13 => 24,
            <= 15 => 22,
            _ => 24
        };
        // The four trailing clauses add small fixed water patches inside the shorelines.
        return r <= sweep || r >= lowerEdge || q <= lake || q >= right ||
            (q == 3 && r is >= 8 and <= 9) || (q == 4 && r == 8) ||
            (q == 24 && r is >= 10 and <= 11) || (q == 23 && r == 11);
    }

    private static void AddRiver(World.World world)
    {
        var path = new[]
        {
            new HexCoordinate(13, 3), new HexCoordinate(13, 4),
            new HexCoordinate(12, 4), new HexCoordinate(12, 5),
            new HexCoordinate(11, 4), new HexCoordinate(11, 5),
            new HexCoordinate(10, 5), new HexCoordinate(10, 6),
            new HexCoordinate(9, 5), new HexCoordinate(9, 6),
            new HexCoordinate(8, 6), new HexCoordinate(8, 7),
            new HexCoordinate(7, 6), new HexCoordinate(7, 7),
            new HexCoordinate(6, 7)
        };

        // Walks consecutive pairs of the path. A pair for which GetEdge returns null is skipped
        // instead of being passed to SetRiver.
        for (var i = 1; i < path.Length; i++)
        {
            if (world.GetEdge(path[i - 1], path[i]) is not null)
                world.SetRiver(path[i - 1], path[i]);
        }
    }
}
