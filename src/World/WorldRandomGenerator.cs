/*
 * Builds a random hex map from a seed. Options left unset are drawn from the seed, and the grid
 * starts as plains. Water, coasts and islands are laid next, then land terrain, edge connectors
 * and rivers, and then cities, bridges, resource balancing, factories and passenger hubs. Generate
 * runs these steps in a fixed order, and later steps read what earlier ones wrote: city roles
 * weigh nearby rivers, and bridge scores count nearby cities. One main Random stream drives most
 * steps, while connectors, rivers, inlets and city names each use their own stream derived from
 * the seed, so draws in one do not shift the others.
 */
namespace ValteBex.World;

using ValteBex.Map;

public static class WorldRandomGenerator
{
    /// <summary>
    /// Smallest hex-step distance, measured with GeneratedFactoryCityDistance, allowed between a
    /// factory placed by AddFactories and any city.
    /// </summary>
    private const int MinimumGeneratedFactoryCityDistance = 3;

    /// <summary>
    /// Random.Shared.Next excludes its upper bound, so seeds fall in 1 to int.MaxValue - 1 and are
    /// never zero or negative.
    /// </summary>
    public static int CreateSeed() => Random.Shared.Next(1, int.MaxValue);

    /// <summary>
    /// Options are resolved and checked before any map work, so a bad width or height throws before
    /// reportProgress is first called.
    /// </summary>
    public static World Generate(WorldRandomGeneratorOptions options, Action<int>? reportProgress = null)
    {
        var resolved = ResolveOptions(options);
        Validate(resolved);
        // Progress is reported in rising steps from 3 to 100, and the callback may be null.
        reportProgress?.Invoke(3);
        var random = new Random(resolved.Seed);
        // Every hex starts as plains. The passes below only repaint terrain and never add or
        // remove hexes, so the grid size is fixed from here on.
        var world = CreatePlainWorld(resolved.Width, resolved.Height);
        world.GenerationSeed = resolved.Seed;
        reportProgress?.Invoke(10);
        PaintWater(world, resolved, random);
        // Islands are adjusted straight after water, while land is still only plains and water,
        // because KeepIslandsNearMainland restores land as plains.
        KeepIslandsNearMainland(world);
        reportProgress?.Invoke(24);
        // Later blob passes can repaint hexes set by earlier ones (marsh only takes plains), so
        // this order decides which terrain wins where blobs overlap.
        PaintTerrainBlobs(world, TerrainType.Mountains, resolved.MountainPercent, random);
        PaintTerrainBlobs(world, TerrainType.Hills, resolved.HillsPercent, random);
        PaintTerrainBlobs(world, TerrainType.Forest, resolved.ForestPercent, random);
        PaintTerrainBlobs(world, TerrainType.Marsh, resolved.MarshPercent, random);
        reportProgress?.Invoke(42);
        // Edges are built only once terrain is final, because the connector, river and bridge
        // steps all work on world.Edges.
        world.GenerateEdges();
        // A separate stream derived from the seed keeps connector draws out of the main sequence,
        // so changes in this step do not move cities or factories.
        var connectorRandom = new Random(resolved.Seed * 397 ^ 0x4F1BBCDC);
        AddTerrainConnectors(world, TerrainType.Forest, EdgeType.Woods, connectorRandom);
        AddTerrainConnectors(world, TerrainType.Mountains, EdgeType.Mountain, connectorRandom);
        // Rivers get their own seeded stream for the same reason, and the internal AddRivers
        // overload derives this same stream from a seed.
        var riverRandom = new Random(resolved.Seed * 397 ^ 0x62D15A9B);
        AddRivers(world, resolved, riverRandom);
        reportProgress?.Invoke(57);
        // Cities come after rivers because ChooseRole weighs nearby river edges, and before
        // bridges because bridge scores count nearby cities.
        AddCities(world, resolved, random);
        // Both steps run on the fresh role profiles before balancing, so balancing sees the
        // trimmed passenger demand and the port cargo demand.
        SuppressNearbyIndustryPassengerDemand(world);
        EnsurePortCargoDemand(world);
        reportProgress?.Invoke(70);
        AddBridges(world, random);
        // Balancing runs before AddIndustryProductionSites, which later clears the non-passenger
        // rates of industrial and steelworks cities and moves their production into factories.
        BalanceResourceProfiles(world, random);
        reportProgress?.Invoke(80);
        // Production sites come first. The chain check then adds only what is still missing, and
        // AddFactories spaces its extra factories away from all of these.
        AddIndustryProductionSites(world);
        EnsureCompleteProcessingChain(world);
        AddFactories(world, random);
        reportProgress?.Invoke(92);
        EnsurePassengerHubs(world, random);
        // Scaling is the last edit to the profiles, so each city rate set above is multiplied
        // exactly once.
        ScaleGeneratedResourceProfiles(world);
        world.AssignCharterFees();
        reportProgress?.Invoke(100);
        return world;
    }

    /// <summary>
    /// Each unset option is drawn from a Random seeded with options.Seed, in the fixed order below.
    /// The ?? operator skips the draw when a value is given, so setting one option changes the
    /// values drawn for every unset option after it, and inserting a new draw changes the results
    /// for existing seeds. Next excludes its upper bound, so forest is 10 to 26 percent, spacing 3
    /// to 5 and rivers 1 to 3.
    /// </summary>
    public static ResolvedWorldRandomGeneratorOptions ResolveOptions(WorldRandomGeneratorOptions options)
    {
        var random = new Random(options.Seed);
        var width = options.Width ?? 70;
        var height = options.Height ?? 30;
        // The default city count is the area divided by a divisor of 80 to 124, with a minimum of
        // 6. On the default 70 by 30 map this gives 2100 / 80 = 26 down to 2100 / 124 = 16 cities.
        var cityCount = options.CityCount ?? Math.Max(6, (width * height) / random.Next(80, 125));
        var minimumCitySpacing = options.MinimumCitySpacing ?? random.Next(3, 6);
        var forestPercent = options.ForestPercent ?? random.Next(10, 27);
        var hillsPercent = options.HillsPercent ?? random.Next(6, 17);
        var mountainPercent = options.MountainPercent ?? random.Next(3, 12);
        var waterPercent = options.WaterPercent ?? random.Next(14, 28);
        var riverCount = options.RiverCount ?? random.Next(1, 4);
        var minimumRiverLength = options.MinimumRiverLength ?? random.Next(6, 11);
        var maximumRiverLength = options.MaximumRiverLength ?? random.Next(14, 24);
        // An explicit CoastSide wins. Otherwise NorthCoast true means a north coast only, false
        // means no coast, and null leaves the choice to CreateRandomCoasts, whose draws come
        // before the marsh draw.
        var coastSide = options.CoastSide
            ?? (options.NorthCoast == true
                ? CoastOrientation.North
                : options.NorthCoast == false
                    ? CoastOrientation.None
                    : CreateRandomCoasts(random));
        var marshPercent = options.MarshPercent ?? random.Next(3, 9);

        return new ResolvedWorldRandomGeneratorOptions(options.Seed, options.CityNameStyle, width, height, cityCount, minimumCitySpacing,
            forestPercent, hillsPercent, mountainPercent, waterPercent, marshPercent,
            riverCount, minimumRiverLength, maximumRiverLength, coastSide);
    }

    /// <summary>
    /// Picks two coasts with probability 0.65, three with 0.25 and all four with 0.10. The array
    /// lists the sides in ring order, so for two coasts a start index stepped by one either way
    /// always gives a neighbouring side: North can pair with East or West but never with South.
    /// </summary>
    private static CoastOrientation CreateRandomCoasts(Random random)
    {
        var coastCount = random.NextDouble() switch { < 0.65 => 2, < 0.9 => 3, _ => 4 };
        var cardinalCoasts = new[]
        {
            CoastOrientation.North,
            CoastOrientation.East,
            CoastOrientation.South,
            CoastOrientation.West
        };

        if (coastCount == 4) return cardinalCoasts.Aggregate(CoastOrientation.None, (selected, side) => selected | side);
        if (coastCount == 3)
        {
            // Three coasts are all four sides minus one side chosen uniformly.
            var omitted = random.Next(cardinalCoasts.Length);
            return cardinalCoasts.Where((_, index) => index != omitted)
                .Aggregate(CoastOrientation.None, (selected, side) => selected | side);
        }

        var start = random.Next(cardinalCoasts.Length);
        var direction = random.Next(2) == 0 ? -1 : 1;
        // Adding the array length before the modulo keeps the index non-negative. When start is 0
        // and direction is -1, the result is 3, which is West.
        var adjacent = (start + direction + cardinalCoasts.Length) % cardinalCoasts.Length;
        return cardinalCoasts[start] | cardinalCoasts[adjacent];
    }

    /// <summary>
    /// Only the grid size, city count and spacing are checked. Percentages and river settings pass
    /// through unchecked, and TargetTileCount later treats a negative percentage as zero.
    /// </summary>
    private static void Validate(ResolvedWorldRandomGeneratorOptions options)
    {
        if (options.Width <= 0) throw new ArgumentOutOfRangeException(nameof(options.Width));
        if (options.Height <= 0) throw new ArgumentOutOfRangeException(nameof(options.Height));
        if (options.CityCount < 0) throw new ArgumentOutOfRangeException(nameof(options.CityCount));
        if (options.MinimumCitySpacing < 0) throw new ArgumentOutOfRangeException(nameof(options.MinimumCitySpacing));
    }

    /// <summary>
    /// Fills columns 0 to width - 1 and rows 0 to height - 1, which is why later code derives the
    /// map size from the largest Q and R.
    /// </summary>
    private static World CreatePlainWorld(int width, int height)
    {
        var world = new World();
        for (var q = 0; q < width; q++)
        {
            for (var r = 0; r < height; r++)
            {
                var coordinate = new HexCoordinate(q, r);
                world.Hexes[coordinate] = new Hex(coordinate, TerrainType.Plains);
            }
        }

        return world;
    }

    /// <summary>
    /// The water target counts all water on the map. Coasts are painted first, and
    /// PaintOrganicWaterBodies then adds only what is still missing, so maps with coasts get
    /// smaller lakes and seas.
    /// </summary>
    private static void PaintWater(World world, ResolvedWorldRandomGeneratorOptions options, Random random)
    {
        var targetTiles = TargetTileCount(world, options.WaterPercent);
        if (options.CoastSide == CoastOrientation.None)
        {
            PaintOrganicWaterBodies(world, targetTiles, random);
            return;
        }

        PaintCoasts(world, options, targetTiles, random);
        PaintOrganicWaterBodies(world, targetTiles, random);
    }

    /// <summary>
    /// With all four sides, PaintCoast ignores the target and draws a one-hex ring. With fewer
    /// sides, each side gets its edge length plus a share of the extra capacity in proportion to
    /// that length. When oppositePassageCapacity exceeds the water target, the coasts are asked for
    /// more water than the target, and PaintOrganicWaterBodies may then add nothing.
    /// </summary>
    private static void PaintCoasts(
        World world,
        ResolvedWorldRandomGeneratorOptions options,
        int target,
        Random random)
    {
        var sides = Enum.GetValues<CoastOrientation>()
            .Where(side => side != CoastOrientation.None && options.CoastSide.HasFlag(side))
            .ToList();
        // With no target or no coast flag nothing is painted here, and the organic bodies supply
        // all the water.
        if (target <= 0 || sides.Count == 0)
            return;

        if (sides.Count == 4)
        {
            foreach (var side in sides) PaintCoast(world, options, side, CoastEdgeLength(side, options), random);
            return;
        }

        var proportionalCapacity = sides.Sum(side => CoastEdgeLength(side, options));
        var oppositeSidePairs = sides.Count(side => side is CoastOrientation.North or CoastOrientation.South)
            * sides.Count(side => side is CoastOrientation.East or CoastOrientation.West);
        var requiredScarpCapacity = Math.Max(1, proportionalCapacity - oppositeSidePairs);
        var scarpnessAllowance = 1.8 + sides.Count * 0.35;
        // Worked example for a 70 by 30 map with North and East coasts and a 420-hex target:
        // capacity is 100, the product of side counts is 1, required is 99, allowance is 2.5,
        // passage is 249, minimum is 420 and extra is 321. North then gets 70 + round(224.7) = 295
        // and East gets 30 + round(96.3) = 126.
        var oppositePassageCapacity = (int)Math.Ceiling(proportionalCapacity * scarpnessAllowance) - oppositeSidePairs;
        var minimumCapacity = Math.Max(target, oppositePassageCapacity);
        var availableExtraCapacity = Math.Max(0, minimumCapacity - requiredScarpCapacity);
        foreach (var side in sides)
        {
            var edgeLength = CoastEdgeLength(side, options);
            var allocatedCapacity = edgeLength
                + (int)Math.Round((double)availableExtraCapacity * edgeLength / proportionalCapacity);
            PaintCoast(world, options, side, allocatedCapacity, random);
        }
    }

    /// <summary>
    /// Paints one side's coast as a column of water at each position along the edge, reaching
    /// inland to a depth taken from CreateCoastDepthProfile, and then carves an inlet. The along
    /// position runs over Q for North and South and over R for East and West, and depth counts
    /// inward from that edge.
    /// </summary>
    private static void PaintCoast(
        World world,
        ResolvedWorldRandomGeneratorOptions options,
        CoastOrientation side,
        int target,
        Random random)
    {
        var vertical = side is CoastOrientation.North or CoastOrientation.South;
        var edgeLength = CoastEdgeLength(side, options);
        var inlandDepth = vertical ? options.Height : options.Width;
        var allCardinalCoastsSelected = CoastOrientation.North | CoastOrientation.East | CoastOrientation.South | CoastOrientation.West;

        // When every side is a coast, only the outermost ring becomes water and the target is
        // ignored. No depth profile or inlet is made.
        if (options.CoastSide == allCardinalCoastsSelected)
        {
            for (var along = 0; along < edgeLength; along++)
            {
                var coordinate = side switch
                {
                    CoastOrientation.North => new HexCoordinate(along, 0),
                    CoastOrientation.South => new HexCoordinate(along, options.Height - 1),
                    CoastOrientation.West => new HexCoordinate(0, along),
                    CoastOrientation.East => new HexCoordinate(options.Width - 1, along),
                    _ => throw new InvalidOperationException("A coast requires a map edge.")
                };

                world.Hexes[coordinate].Terrain = TerrainType.Water;
            }

            return;
        }

        var opposingSide = side switch
        {
            CoastOrientation.North => CoastOrientation.South,
            CoastOrientation.South => CoastOrientation.North,
            CoastOrientation.East => CoastOrientation.West,
            _ => CoastOrientation.East
        };
        var hasOpposingCoast = options.CoastSide.HasFlag(opposingSide);
        // A shallower cap applies when the facing side is also a coast, which leaves more land
        // between the two.
        var maximumDepthFraction = hasOpposingCoast ? 0.52 : 0.72;
        var coastDepths = CreateCoastDepthProfile(edgeLength, inlandDepth, target, maximumDepthFraction, random);
        for (var along = 0; along < edgeLength; along++)
        {
            for (var depth = 0; depth < coastDepths[along]; depth++)
            {
                var coordinate = side switch
                {
                    CoastOrientation.North => new HexCoordinate(along, depth),
                    CoastOrientation.South => new HexCoordinate(along, options.Height - 1 - depth),
                    CoastOrientation.West => new HexCoordinate(depth, along),
                    CoastOrientation.East => new HexCoordinate(options.Width - 1 - depth, along),
                    _ => throw new InvalidOperationException("A coast requires a map edge.")
                };

                world.Hexes[coordinate].Terrain = TerrainType.Water;
            }
        }

        // Each side gets its own stream, built from the seed and the side's enum value, so its
        // inlet does not depend on how many draws the other sides used.
        var inletRandom = new Random(options.Seed * 397 ^ ((int)side * 104_729) ^ 0x35A1D2C7);
        CarveWindingInlet(world, options, side, coastDepths, hasOpposingCoast, inletRandom);
    }

    /// <summary>
    /// Digs a narrow, meandering arm of water inland from near the deepest part of the coast. The
    /// mouth can be any position within one hex of the deepest profile entry. The arm runs from two
    /// rows above that depth down to a chosen depth, drifting sideways by at most one column per
    /// row.
    /// </summary>
    private static void CarveWindingInlet(
        World world,
        ResolvedWorldRandomGeneratorOptions options,
        CoastOrientation side,
        int[] coastDepths,
        bool hasOpposingCoast,
        Random random)
    {
        var vertical = side is CoastOrientation.North or CoastOrientation.South;
        var inlandDepth = vertical ? options.Height : options.Width;
        // An edge that is too short, or a map that is too shallow, leaves no room for an arm with
        // a side hex on each side, so no inlet is made.
        if (coastDepths.Length < 3 || inlandDepth < 3) return;

        var deepest = coastDepths.Max();
        var eligibleMouths = Enumerable.Range(0, coastDepths.Length)
            .Where(index => coastDepths[index] >= deepest - 1)
            .ToList();
        var axis = eligibleMouths[random.Next(eligibleMouths.Count)];
        var minimumInletDepth = hasOpposingCoast ? 0.18 : 0.27;
        var maximumInletDepth = hasOpposingCoast ? 0.30 : 0.47;
        // Example with inlandDepth 30 and no facing coast: the fraction lies between 0.27 and
        // 0.47, which gives 9 to 15 rows after rounding up. The result is then clamped to at least
        // the deepest coast and at most 28, two rows short of the far edge.
        var depth = Math.Clamp(
            (int)Math.Ceiling(inlandDepth * (minimumInletDepth + random.NextDouble()
                * (maximumInletDepth - minimumInletDepth))),
            deepest,
            Math.Max(deepest, inlandDepth - 2));
        var drift = 0;

        // Starting at deepest - 2 (but not below 1) overlaps the coast, so the arm joins water
        // that is already painted.
        for (var d = Math.Max(1, deepest - 2); d < depth; d++)
        {
            // drift is a random walk kept within -1 to 1. The axis follows it 72 percent of the
            // time and stays within 1 to length - 2, so both side hexes stay on the edge.
            if (random.NextDouble() < 0.52)
                drift = Math.Clamp(drift + random.Next(-1, 2), -1, 1);
            if (random.NextDouble() < 0.72)
                axis = Math.Clamp(axis + drift, 1, coastDepths.Length - 2);

            PaintInletHex(world, options, side, axis, d);
            // A second hex beside the axis widens the arm in most rows, and a rarer third hex on
            // the side opposite the drift thickens the bends.
            if (random.NextDouble() < 0.72)
                PaintInletHex(world, options, side, axis + (random.Next(2) == 0 ? -1 : 1), d);
            if (random.NextDouble() < 0.20)
                PaintInletHex(world, options, side, axis - drift, d);
        }

        // Sometimes the far end widens into a small head: one hex on each side, one row short of
        // the end, plus one hex past the end, capped at the last row.
        if (random.NextDouble() < 0.45)
        {
            var mouthDepth = depth - 1;
            PaintInletHex(world, options, side, axis - 1, mouthDepth);
            PaintInletHex(world, options, side, axis + 1, mouthDepth);
            PaintInletHex(world, options, side, axis, Math.Min(inlandDepth - 1, mouthDepth + 1));
        }
    }

    /// <summary>
    /// Maps an (along, depth) position to a map coordinate in the same way PaintCoast does.
    /// Positions outside the grid are skipped instead of throwing.
    /// </summary>
    private static void PaintInletHex(
        World world,
        ResolvedWorldRandomGeneratorOptions options,
        CoastOrientation side,
        int along,
        int depth)
    {
        var coordinate = side switch
        {
            CoastOrientation.North => new HexCoordinate(along, depth),
            CoastOrientation.South => new HexCoordinate(along, options.Height - 1 - depth),
            CoastOrientation.West => new HexCoordinate(depth, along),
            CoastOrientation.East => new HexCoordinate(options.Width - 1 - depth, along),
            _ => throw new InvalidOperationException("An inlet requires a map edge.")
        };

        if (world.Hexes.ContainsKey(coordinate))
            world.Hexes[coordinate].Terrain = TerrainType.Water;
    }

    /// <summary>
    /// Returns the length of the map side a coast lies on: the width for North and South, the
    /// height for East and West.
    /// </summary>
    private static int CoastEdgeLength(CoastOrientation side, ResolvedWorldRandomGeneratorOptions options) =>
        side is CoastOrientation.North or CoastOrientation.South ? options.Width : options.Height;

    /// <summary>
    /// Builds one depth for each edge position. The base sits near the average depth the target
    /// needs, bent by a random walk and a sine wave. One deep bay, one strong indentation and a few
    /// random features are then added, and the result is scaled to integers that sum to the target.
    /// </summary>
    private static int[] CreateCoastDepthProfile(
        int edgeLength,
        int inlandDepth,
        int target,
        double maximumDepthFraction,
        Random random)
    {
        // Example: inlandDepth 30 with fraction 0.72 caps the depth at ceil(21.6) = 22. The floor
        // of 2 lets even thin maps vary in depth, and a map one hex deep is capped at 1.
        var maximumDepth = inlandDepth == 1
            ? 1
            : Math.Clamp((int)Math.Ceiling(inlandDepth * maximumDepthFraction), 2, inlandDepth);
        // The average depth per position is the target divided by the edge length, for example 295
        // / 70 = 4.2, kept between 1 and the cap.
        var averageDepth = Math.Clamp((double)target / edgeLength, 1, maximumDepth);
        var rawDepths = new double[edgeLength];
        var bendStrength = 0.0;
        var phase = random.NextDouble() * Math.PI * 2;
        // The wave period is 8 to 19 positions, kept shorter than the edge where possible.
        // Math.Max(9, ...) keeps the range non-empty on edges under 8 long, where the period is
        // always 8.
        var period = random.Next(8, Math.Max(9, Math.Min(edgeLength + 1, 20)));
        for (var along = 0; along < edgeLength; along++)
        {
            // bendStrength wanders by up to ±0.75 per step, kept between -0.8 and 1.2 times the
            // average, which gives a slow drift. The sine adds regular waves with an amplitude of
            // at least 0.8.
            bendStrength = Math.Clamp(bendStrength + random.NextDouble() * 1.5 - 0.75, -averageDepth * 0.8, averageDepth * 1.2);
            var bend = Math.Sin(phase + along * Math.PI * 2 / period) * Math.Max(0.8, averageDepth * 0.65);
            rawDepths[along] = Math.Max(1, averageDepth + bendStrength + bend);
        }

        var featureRadius = Math.Clamp(edgeLength / 10, 2, 7);
        var deepCentre = random.Next(edgeLength);
        // secondDeepCentre sits near the middle of the edge, within about an eighth of the length
        // either way.
        var secondDeepCentre = edgeLength / 2
            + random.Next(-Math.Max(1, edgeLength / 8), Math.Max(2, edgeLength / 8 + 1));
        // The indentation centre is the sum of both centres wrapped onto the edge. For example, a
        // length of 70 with centres 10 and 38 gives 48.
        var stronglyIndentedCentre = (deepCentre + secondDeepCentre + edgeLength) % edgeLength;
        // One strong outward bay of 0.85 times the cap and one inward push of at least 2 give the
        // shore a clear bulge and a clear dip.
        AddCoastFeature(rawDepths, random, featureRadius, maximumDepth * 0.85, deepCentre);
        AddCoastFeature(rawDepths, random, featureRadius, -Math.Max(2, averageDepth * 1.2), stronglyIndentedCentre);

        // One extra feature is added per 24 positions, with at least one. 55 percent of them
        // deepen the coast by 2 up to half the cap plus 2, and the rest pull it back by the
        // average depth.
        for (var point = 0; point < Math.Max(1, edgeLength / 24); point++)
        {
            var deep = random.NextDouble() < 0.55;
            AddCoastFeature(
                rawDepths,
                random,
                random.Next(2, featureRadius + 2),
                deep ? maximumDepth * random.NextDouble() * 0.5 + 2 : -averageDepth);
        }

        return NormalizeCoastDepths(rawDepths, target, maximumDepth, random);
    }

    /// <summary>
    /// Adds a bump (positive strength) or a dent (negative strength) centred on one position, with
    /// a squared linear falloff. For radius 2, offsets 0, 1 and 2 get weights 1, 4/9 and 1/9 of the
    /// strength. Positions off the edge are skipped, and depths never drop below 1. When no centre
    /// is given, one is drawn from random.
    /// </summary>
    private static void AddCoastFeature(
        double[] depths,
        Random random,
        int radius,
        double strength,
        int? requestedCenter = null)
    {
        var center = requestedCenter ?? random.Next(depths.Length);
        for (var offset = -radius; offset <= radius; offset++)
        {
            var along = center + offset;
            if (along < 0 || along >= depths.Length) continue;

            var distance = 1 - Math.Abs(offset) / (radius + 1.0);
            depths[along] = Math.Max(1, depths[along] + strength * distance * distance);
        }
    }

    /// <summary>
    /// Turns raw depths into integers between 1 and maximumDepth that sum exactly to the target
    /// when the target is within range. The part of each depth above 1 is scaled so the total
    /// matches, then rounded. The rounding error is then moved one hex at a time to the entries
    /// whose rounded value strayed most from the raw shape.
    /// </summary>
    private static int[] NormalizeCoastDepths(
        double[] rawDepths,
        int requestedTarget,
        int maximumDepth,
        Random random)
    {
        // The target is clamped between one hex per position and the cap at every position, so
        // each entry can keep at least one water hex. A profile flat at 1 has no extent, so scale
        // is 0 and the correction loop below does all the work.
        var target = Math.Clamp(requestedTarget, rawDepths.Length, rawDepths.Length * maximumDepth);
        var rawExtent = rawDepths.Sum(depth => Math.Max(0, depth - 1));
        var scale = rawExtent <= 0 ? 0 : (target - rawDepths.Length) / rawExtent;
        var depths = rawDepths
            .Select(depth => Math.Clamp(1 + (int)Math.Round(Math.Max(0, depth - 1) * scale), 1, maximumDepth))
            .ToArray();

        // Example: raw depths 2, 2, 2 with target 7 give an extent of 3 and a scale of 4/3. Each
        // depth rounds to 1 + 1 = 2, for a sum of 6, so one entry, picked by the small random
        // jitter among the ties, is raised to 3.
        var difference = target - depths.Sum();
        while (difference != 0)
        {
            var adjustableDepths = Enumerable.Range(0, depths.Length)
                .Where(index => difference > 0 ? depths[index] < maximumDepth : depths[index] > 1)
                .OrderByDescending(index => difference > 0
                    ? rawDepths[index] - depths[index] + random.NextDouble() * 0.2
                    : depths[index] - rawDepths[index] + random.NextDouble() * 0.2)
                .ToList();
            // The loop stops when no entry can move further in the needed direction, so the sum
            // misses the target only when every entry sits at a bound.
            if (adjustableDepths.Count == 0) break;

            // Each pass moves each entry by at most one unit, and the outer loop repeats with a
            // fresh ranking until the difference is zero.
            foreach (var index in adjustableDepths)
            {
                depths[index] += Math.Sign(difference);
                difference -= Math.Sign(difference);
                if (difference == 0) break;
            }
        }

        return depths;
    }

    /// <summary>
    /// Paints the water still missing after the coasts. It makes one body, or two when at least a
    /// tenth of the map remains and a 40 percent roll passes.
    /// </summary>
    private static void PaintOrganicWaterBodies(World world, int requestedTotalWater, Random random)
    {
        var existingWater = world.Hexes.Values.Count(hex => hex.Terrain == TerrainType.Water);
        var remainingWater = requestedTotalWater - existingWater;
        if (remainingWater <= 0) return;

        var mapSize = world.Hexes.Count;
        var includeSecondarySea = remainingWater >= mapSize * 0.10
            && random.NextDouble() < 0.40;
        var bodyCount = includeSecondarySea ? 2 : 1;
        for (var bodyIndex = 0; bodyIndex < bodyCount && remainingWater > 0; bodyIndex++)
        {
            var remainingBodies = bodyCount - bodyIndex;
            // With two bodies, the first takes 42 to 72 percent of the remainder, but at most
            // remainder - 1, so the second gets at least one hex. The last body always takes
            // everything left. Example: 300 remaining gives the first body 126 to 216.
            var bodyTarget = bodyIndex == bodyCount - 1
                ? remainingWater
                : Math.Clamp(
                    (int)Math.Round(remainingWater * random.NextDouble() * 0.30 + remainingWater * 0.42),
                    1,
                    remainingWater - remainingBodies + 1);
            var paintedWater = PaintOrganicWaterBody(world, bodyTarget, random);
            remainingWater -= paintedWater;
            // A body converts its land centre first whenever its target is positive, so painting
            // nothing means no land is left and no later body is tried.
            if (paintedWater == 0) break;
        }
    }

    /// <summary>
    /// Grows one water body outward from a random land hex in the interior, best-first, by a cost
    /// that traces a warped, randomly stretched ellipse with a noisy rim. Hexes that are already
    /// water are passed through and extend the search, but they do not count toward the target. The
    /// return value is the number of hexes actually converted.
    /// </summary>
    private static int PaintOrganicWaterBody(World world, int target, Random random)
    {
        if (target <= 0) return 0;
        var maximumQ = world.Hexes.Keys.Max(coordinate => coordinate.Q);
        var maximumR = world.Hexes.Keys.Max(coordinate => coordinate.R);
        // Margins keep the centre about a tenth of the map away from each edge, at least 2 but
        // never past the middle. With a largest Q of 69, the centre's Q lies between 6 and 63.
        var marginQ = Math.Min(Math.Max(2, maximumQ / 10), Math.Max(0, maximumQ / 2));
        var marginR = Math.Min(Math.Max(2, maximumR / 10), Math.Max(0, maximumR / 2));
        var interiorLand = world.Hexes.Values
            .Where(hex => hex.Terrain != TerrainType.Water)
            .Where(hex => hex.Coordinate.Q >= marginQ && hex.Coordinate.Q <= maximumQ - marginQ)
            .Where(hex => hex.Coordinate.R >= marginR && hex.Coordinate.R <= maximumR - marginR)
            .Select(hex => hex.Coordinate)
            .ToList();
        // If the margins leave no land, any land hex may be the centre. With no land at all,
        // nothing is painted.
        if (interiorLand.Count == 0)
            interiorLand = world.Hexes.Values.Where(hex => hex.Terrain != TerrainType.Water)
                .Select(hex => hex.Coordinate).ToList();
        if (interiorLand.Count == 0) return 0;

        var center = interiorLand[random.Next(interiorLand.Count)];
        var longAxis = 0.9 + random.NextDouble() * 1.1;
        var shortAxis = 0.78 + random.NextDouble() * 0.58;
        // shortAxis acts as an aspect ratio, so its product with and quotient of longAxis stretch
        // the shape one way and squeeze it the other.
        var xAxis = longAxis * shortAxis;
        var yAxis = longAxis / shortAxis;
        var xPhase = random.NextDouble() * Math.PI * 2;
        var yPhase = random.NextDouble() * Math.PI * 2;
        // Rim warping grows with body size, at about 0.16 times the square root of the target,
        // capped at 2.2. A 100-hex body gets 1.6.
        var boundaryNoise = Math.Min(2.2, Math.Sqrt(target) * 0.16);
        var queue = new PriorityQueue<HexCoordinate, double>();
        var queued = new HashSet<HexCoordinate> { center };
        queue.Enqueue(center, 0);
        var added = 0;

        while (queue.Count > 0 && added < target)
        {
            var coordinate = queue.Dequeue();
            if (world.Hexes[coordinate].Terrain != TerrainType.Water)
            {
                world.Hexes[coordinate].Terrain = TerrainType.Water;
                added++;
            }

            foreach (var neighbour in HexCoordinate.GetNeighbours(coordinate))
            {
                // queued keeps a hex from entering the heap twice, so each hex's priority is fixed
                // when it is first found.
                if (!world.Hexes.ContainsKey(neighbour) || !queued.Add(neighbour)) continue;
                var dq = neighbour.Q - center.Q;
                var dr = neighbour.R - center.R;
                var xPosition = dq + Math.Sin(dr * 0.48 + xPhase) * boundaryNoise
                    + Math.Sin((dq + dr) * 0.19 + yPhase) * boundaryNoise * 0.45;
                var yPosition = dr + Math.Cos(dq * 0.44 + yPhase) * boundaryNoise
                    + Math.Sin((dr - dq) * 0.21 + xPhase) * boundaryNoise * 0.4;
                // The cost is the squared, axis-weighted distance from the centre after the sine
                // warps, so low-cost hexes form a bent ellipse. The irregularity term adds up to
                // about ±3.6 of fixed ripple plus up to 1.4 of noise.
                var cost = xPosition * xPosition / xAxis + yPosition * yPosition / yAxis;
                var irregularity = Math.Sin(neighbour.Q * 0.83 + neighbour.R * 0.31 + xPhase) * 1.8
                    + Math.Cos(neighbour.R * 1.07 - neighbour.Q * 0.27 + yPhase) * 1.8
                    + random.NextDouble() * 1.4;
                queue.Enqueue(neighbour, cost + irregularity);
            }
        }

        return added;
    }

    /// <summary>
    /// Makes every island reachable across a single sea hex. The largest land mass is the mainland,
    /// with ties broken by smallest Q and then R so the choice is fixed. An island already
    /// separated from it by one water hex stays as it is. Otherwise the island is sunk and a
    /// same-sized island is grown two steps off the mainland coast. If that fails, the island is
    /// restored and the water between it and the mainland is filled in down to a one-hex strait.
    /// </summary>
    private static void KeepIslandsNearMainland(World world)
    {
        var components = GetLandComponents(world)
            .OrderByDescending(component => component.Count)
            .ThenBy(component => component.Min(coordinate => coordinate.Q))
            .ThenBy(component => component.Min(coordinate => coordinate.R))
            .ToList();
        if (components.Count < 2) return;

        // The mainland set is not extended by islands handled earlier, so each island is measured
        // against the original largest mass.
        var mainland = components[0];
        foreach (var island in components.Skip(1))
        {
            // HasOneHexStrait only looks for a water hex touching both land masses; that hex does
            // not have to be their nearest point.
            if (HasOneHexStrait(world, mainland, island)) continue;

            foreach (var coordinate in island)
                world.Hexes[coordinate].Terrain = TerrainType.Water;

            // The erased island's hexes now count as water, so the new island may reuse that
            // space.
            if (TryPlaceIslandAcrossOneHexStrait(world, mainland, island.Count, island, out var placement))
            {
                foreach (var coordinate in placement)
                    world.Hexes[coordinate].Terrain = TerrainType.Plains;
            }
            else
            {
                // Restoring as plains matches the island's terrain, because this step runs before
                // any land terrain is painted.
                foreach (var coordinate in island)
                    world.Hexes[coordinate].Terrain = TerrainType.Plains;
                NarrowGapToOneSeaHex(world, mainland, island);
            }
        }
    }

    /// <summary>
    /// Splits non-water hexes into connected groups by breadth-first search over hex neighbours.
    /// Hexes leave unvisited when they are queued, so each one joins exactly one component. Each
    /// search starts at the remaining hex with the smallest Q and then R, so components come out in
    /// a fixed order.
    /// </summary>
    private static List<HashSet<HexCoordinate>> GetLandComponents(World world)
    {
        var unvisited = world.Hexes.Values.Where(hex => hex.Terrain != TerrainType.Water)
            .Select(hex => hex.Coordinate).ToHashSet();
        var components = new List<HashSet<HexCoordinate>>();
        while (unvisited.Count > 0)
        {
            var component = new HashSet<HexCoordinate>();
            var queue = new Queue<HexCoordinate>();
            var start = unvisited.OrderBy(coordinate => coordinate.Q).ThenBy(coordinate => coordinate.R).First();
            queue.Enqueue(start);
            unvisited.Remove(start);
            while (queue.Count > 0)
            {
                var coordinate = queue.Dequeue();
                component.Add(coordinate);
                foreach (var neighbour in HexCoordinate.GetNeighbours(coordinate))
                    if (unvisited.Remove(neighbour)) queue.Enqueue(neighbour);
            }
            components.Add(component);
        }
        return components;
    }

    /// <summary>
    /// Returns true when some water hex has a neighbour in the mainland and a neighbour in the
    /// island, meaning a single sea hex separates them. It scans every water hex on the map.
    /// </summary>
    private static bool HasOneHexStrait(World world, HashSet<HexCoordinate> mainland, HashSet<HexCoordinate> island)
    {
        return world.Hexes.Values.Where(hex => hex.Terrain == TerrainType.Water).Any(hex =>
        {
            var neighbours = HexCoordinate.GetNeighbours(hex.Coordinate).ToHashSet();
            return neighbours.Overlaps(mainland) && neighbours.Overlaps(island);
        });
    }

    /// <summary>
    /// Looks for room to grow an island of the given size exactly two steps from the mainland, with
    /// one water hex between. coast holds the water hexes next to the mainland, and starts are the
    /// water hexes next to coast that touch no land at all. Starts are ordered by a hash salted
    /// with the old island's corner, so each island tries spots in its own fixed order without
    /// drawing from a Random. The first start that grows to full size wins; otherwise placement is
    /// empty.
    /// </summary>
    private static bool TryPlaceIslandAcrossOneHexStrait(
        World world,
        HashSet<HexCoordinate> mainland,
        int size,
        HashSet<HexCoordinate> originalIsland,
        out HashSet<HexCoordinate> placement)
    {
        var coast = mainland.SelectMany(HexCoordinate.GetNeighbours)
            .Where(world.Hexes.ContainsKey)
            .Where(coordinate => world.Hexes[coordinate].Terrain == TerrainType.Water)
            .ToHashSet();
        var salt = originalIsland.Min(coordinate => coordinate.Q) * 397
            ^ originalIsland.Min(coordinate => coordinate.R) * 104_729;
        var starts = coast.SelectMany(HexCoordinate.GetNeighbours)
            .Where(world.Hexes.ContainsKey)
            .Where(coordinate => world.Hexes[coordinate].Terrain == TerrainType.Water)
            .Distinct()
            .Where(coordinate => !TouchesLand(world, coordinate))
            .OrderBy(coordinate => StableCoordinateOrder(coordinate, salt))
            .ToList();

        foreach (var start in starts)
        {
            var candidate = GrowIsland(world, mainland, start, size, salt);
            if (candidate.Count != size) continue;

            placement = candidate;
            return true;
        }

        placement = [];
        return false;
    }

    /// <summary>
    /// Grows outward from start, nearest first by cube hex distance, with ties broken by the salted
    /// hash. A hex is taken only if it is water, has no mainland neighbour and touches no land.
    /// Placed hexes stay water in the world until the caller paints them, so they do not block
    /// their own neighbours. The result is smaller than size when room runs out.
    /// </summary>
    private static HashSet<HexCoordinate> GrowIsland(
        World world,
        HashSet<HexCoordinate> mainland,
        HexCoordinate start,
        int size,
        int salt)
    {
        var placed = new HashSet<HexCoordinate>();
        var queued = new HashSet<HexCoordinate> { start };
        var queue = new PriorityQueue<HexCoordinate, (int Distance, int Order)>();
        queue.Enqueue(start, (0, StableCoordinateOrder(start, salt)));
        while (queue.Count > 0 && placed.Count < size)
        {
            var coordinate = queue.Dequeue();
            if (world.Hexes[coordinate].Terrain != TerrainType.Water ||
                HexCoordinate.GetNeighbours(coordinate).Any(mainland.Contains) ||
                TouchesLand(world, coordinate)) continue;

            placed.Add(coordinate);
            foreach (var neighbour in HexCoordinate.GetNeighbours(coordinate))
            {
                if (!world.Hexes.ContainsKey(neighbour) || !queued.Add(neighbour)) continue;
                queue.Enqueue(neighbour, (GeneratedFactoryCityDistance(start, neighbour),
                    StableCoordinateOrder(neighbour, salt)));
            }
        }
        return placed;
    }

    /// <summary>
    /// Neighbours outside the grid are ignored, so the map edge counts as neither land nor water.
    /// </summary>
    private static bool TouchesLand(World world, HexCoordinate coordinate) =>
        HexCoordinate.GetNeighbours(coordinate).Where(world.Hexes.ContainsKey)
            .Any(neighbour => world.Hexes[neighbour].Terrain != TerrainType.Water);

    /// <summary>
    /// Mixes Q, R and the salt by multiplication and XOR, then masks off the sign bit. This gives a
    /// non-negative key that orders coordinates in a scattered but repeatable way.
    /// </summary>
    private static int StableCoordinateOrder(HexCoordinate coordinate, int salt) =>
        (coordinate.Q * 73_856_093 ^ coordinate.R * 19_349_663 ^ salt) & int.MaxValue;

    /// <summary>
    /// Finds a shortest path from the island across water to the mainland, using a breadth-first
    /// search started from every island hex at once. Every water hex on that path except the middle
    /// one is then turned into plains, leaving a one-hex strait. If water never reaches the
    /// mainland, nothing changes.
    /// </summary>
    private static void NarrowGapToOneSeaHex(World world, HashSet<HexCoordinate> mainland, HashSet<HexCoordinate> island)
    {
        var queue = new Queue<HexCoordinate>();
        var previous = new Dictionary<HexCoordinate, HexCoordinate?>();
        foreach (var coordinate in island)
        {
            queue.Enqueue(coordinate);
            previous[coordinate] = null;
        }

        HexCoordinate? opposite = null;
        // Land that is neither mainland nor this island blocks the search, so the path never
        // crosses another island.
        while (queue.Count > 0 && opposite is null)
        {
            var coordinate = queue.Dequeue();
            foreach (var neighbour in HexCoordinate.GetNeighbours(coordinate))
            {
                if (!world.Hexes.ContainsKey(neighbour) || previous.ContainsKey(neighbour))
                    continue;
                if (!mainland.Contains(neighbour) &&
                    world.Hexes[neighbour].Terrain != TerrainType.Water)
                    continue;

                previous[neighbour] = coordinate;
                if (mainland.Contains(neighbour))
                {
                    opposite = neighbour;
                    break;
                }
                queue.Enqueue(neighbour);
            }
        }

        if (opposite is null) return;
        var strait = new List<HexCoordinate>();
        // Walking back from the mainland hex through previous ends at an island hex, whose entry
        // is null. Only the water hexes along the way are kept, so strait is the run of water from
        // the mainland side to the island side.
        for (HexCoordinate? current = opposite; current is not null; current = previous[current.Value])
        {
            if (world.Hexes[current.Value].Terrain == TerrainType.Water)
                strait.Add(current.Value);
        }

        // Example: three water hexes on the path keep index 1, the middle one, as water, and fill
        // indices 0 and 2.
        var corridor = strait.Count / 2;
        for (var index = 0; index < strait.Count; index++)
        {
            if (index != corridor)
                world.Hexes[strait[index]].Terrain = TerrainType.Plains;
        }
    }

    /// <summary>
    /// Raises the count of one terrain toward a percentage of the map by painting random, roughly
    /// round blobs. Water is never overwritten and marsh only replaces plains. Other terrains may
    /// overwrite earlier land terrains, which lowers those terrains' counts.
    /// </summary>
    private static void PaintTerrainBlobs(World world, TerrainType terrain, double percent, Random random)
    {
        var target = TargetTileCount(world, percent);
        var painted = world.Hexes.Values.Count(hex => hex.Terrain == terrain);
        var attempts = 0;
        // attempts bounds the loop at 8 blobs per target hex plus 40, so the target can be missed
        // when too little land qualifies, such as marsh on a map with few plains left.
        while (painted < target && attempts < target * 8 + 40)
        {
            attempts++;
            var center = RandomCoordinate(world, random);
            var radius = terrain switch
            {
                TerrainType.Water => random.Next(2, 5),
                TerrainType.Mountains => random.Next(2, 5),
                TerrainType.Forest => random.Next(3, 7),
                TerrainType.Hills => random.Next(2, 5),
                TerrainType.Marsh => random.Next(2, 5),
                _ => random.Next(2, 4)
            };

            foreach (var candidate in CoordinatesWithin(world, center, radius))
            {
                if (terrain != TerrainType.Water && world.Hexes[candidate].Terrain == TerrainType.Water)
                    continue;
                if (terrain == TerrainType.Marsh && world.Hexes[candidate].Terrain != TerrainType.Plains)
                    continue;

                var distance = ApproximateDistance(center, candidate);
                // The chance falls from the centre toward the rim. For radius 3 at distance 3 it
                // is 0.9 - 3/4 × 0.55 = 0.4875, and at distance 0 it is 0.9.
                var chance = 0.9 - (distance / Math.Max(1.0, radius + 1.0) * 0.55);
                if (random.NextDouble() > chance) continue;

                // Only real changes count, so hexes that already have this terrain do not advance
                // painted.
                if (world.Hexes[candidate].Terrain != terrain)
                {
                    world.Hexes[candidate].Terrain = terrain;
                    painted++;
                }

                // Stops in the middle of a blob once the target is met.
                if (painted >= target) break;
            }
        }
    }

    /// <summary>
    /// Marks a few plain edges as woods or mountain borders. Each chosen edge lies between two
    /// non-terrain land hexes whose neighbours include two terrain hexes that do not touch each
    /// other. Candidates with more nearby terrain come first, with random order among ties.
    /// </summary>
    private static void AddTerrainConnectors(World world, TerrainType terrain, EdgeType edgeType, Random random)
    {
        var terrainCount = world.Hexes.Values.Count(hex => hex.Terrain == terrain);
        // Fewer than four hexes of the terrain gives no connectors at all.
        if (terrainCount < 4) return;

        var artifactsPerTile = terrain == TerrainType.Forest ? 30 : 20;
        var maximumArtifacts = terrain == TerrainType.Forest ? 10 : 8;
        // Example: 300 forest hexes give 300 / 30 = 10 connectors, the forest maximum, and 45
        // mountain hexes give 45 / 20 = 2.
        var target = Math.Clamp(terrainCount / artifactsPerTile, 1, maximumArtifacts);
        // Edges touching the terrain are excluded, so the anchors come only from the neighbours of
        // the edge's two hexes.
        var candidates = world.Edges
            .Where(edge => edge.Type == EdgeType.Plain)
            .Where(edge => world.Hexes[edge.A].Terrain != TerrainType.Water)
            .Where(edge => world.Hexes[edge.B].Terrain != TerrainType.Water)
            .Where(edge => world.Hexes[edge.A].Terrain != terrain && world.Hexes[edge.B].Terrain != terrain)
            .Select(edge => new
            {
                Edge = edge,
                AnchorsA = NearbyTerrainHexes(world, edge.A, terrain),
                AnchorsB = NearbyTerrainHexes(world, edge.B, terrain),
                TieBreaker = random.Next()
            })
            .Where(candidate => ConnectsSeparateTerrain(candidate.AnchorsA, candidate.AnchorsB))
            .OrderByDescending(candidate => candidate.AnchorsA.Count + candidate.AnchorsB.Count)
            .ThenBy(candidate => candidate.TieBreaker)
            .ToList();

        // occupied lets each hex take part in at most one connector.
        var occupied = new HashSet<HexCoordinate>();
        var added = 0;
        foreach (var candidate in candidates)
        {
            if (occupied.Contains(candidate.Edge.A) || occupied.Contains(candidate.Edge.B)) continue;

            SetEdgeType(world, candidate.Edge, edgeType);
            occupied.Add(candidate.Edge.A);
            occupied.Add(candidate.Edge.B);
            added++;
            if (added >= target) break;
        }
    }

    /// <summary>
    /// Returns the hex itself plus its in-grid neighbours, keeping only those whose terrain
    /// matches.
    /// </summary>
    private static HashSet<HexCoordinate> NearbyTerrainHexes(World world, HexCoordinate coordinate, TerrainType terrain)
    {
        return HexCoordinate.GetNeighbours(coordinate).Append(coordinate)
            .Where(candidate => world.Hexes.TryGetValue(candidate, out var hex) && hex.Terrain == terrain)
            .ToHashSet();
    }

    private static bool ConnectsSeparateTerrain(
        HashSet<HexCoordinate> anchorsA,
        HashSet<HexCoordinate> anchorsB)
    {
        // Returns true when some anchor on one side and some anchor on the other are different
        // hexes that are not adjacent.
        return anchorsA.Any(a => anchorsB.Any(b => a != b && !HexCoordinate.GetNeighbours(a).Contains(b)));
    }

    /// <summary>
    /// Tries up to 40 times per requested river to trace a river along hex borders, from corner to
    /// corner. Each attempt starts on forest, hills or mountains when any exist, and steers toward
    /// a waypoint that swaps sides every 5 to 7 steps. An attempt is kept only if it reaches the
    /// minimum length and has a bend. Rejected attempts change nothing, because edges are typed
    /// only once a path is accepted.
    /// </summary>
    private static void AddRivers(World world, ResolvedWorldRandomGeneratorOptions options, Random random)
    {
        var placed = 0;
        var attempts = options.RiverCount * 40;
        // The corner index is built once. The candidate filters read each edge's current Type, so
        // they see the types set by rivers accepted earlier.
        var riversByPoint = BuildRiverEdgeIndex(world.Edges);
        for (var attempt = 0; attempt < attempts && placed < options.RiverCount; attempt++)
        {
            var start = ChooseRiverStart(world, random);
            var initialEdge = world.Edges
                .Where(edge => edge.A == start || edge.B == start)
                .Where(edge => edge.Type is not (EdgeType.River or EdgeType.ExistingBridge))
                .Where(edge => IsLandRiverEdge(world, edge))
                .OrderBy(_ => random.Next())
                .FirstOrDefault();

            if (initialEdge is null)
                continue;

            var initialPoints = RiverRenderPoints(initialEdge);
            // A river begins on one border and grows from one of its two end corners.
            var activePoint = random.Next(0, 2) == 0 ? initialPoints.First : initialPoints.Second;
            var path = new List<MapEdge> { initialEdge };
            var visited = new HashSet<MapEdge> { initialEdge };
            var lateralDirection = random.Next(0, 2) == 0 ? -1 : 1;
            // Waypoints lie 5 to 8 units to one side and 6 to 9 units further along Y, so rivers
            // tend toward larger Y while zigzagging sideways.
            var target = RiverWaypoint(activePoint, lateralDirection, random);
            var stepsUntilTarget = random.Next(5, 8);
            // Example: minimum 8 and maximum 18 give a desiredLength of 12 and a cap of 12 to 18
            // edges. The initial edge counts toward the cap, so a path holds at most
            // desiredMaximum edges.
            var desiredLength = Math.Min(options.MaximumRiverLength, Math.Max(options.MinimumRiverLength, 12));
            var desiredMaximum = random.Next(desiredLength, Math.Max(desiredLength + 1, options.MaximumRiverLength + 1));

            for (var step = 1; step < desiredMaximum; step++)
            {
                if (stepsUntilTarget <= 0)
                {
                    lateralDirection *= -1;
                    target = RiverWaypoint(activePoint, lateralDirection, random);
                    stepsUntilTarget = random.Next(5, 8);
                }

                var next = ChooseRiverContinuation(world, riversByPoint, activePoint, visited, target, random);
                if (next is null) break;

                path.Add(next.Value.Edge);
                visited.Add(next.Value.Edge);
                activePoint = next.Value.NextPoint;
                stepsUntilTarget--;
            }

            // Dead ends can leave a path short. Short paths and nearly straight paths are
            // discarded.
            if (path.Count < options.MinimumRiverLength) continue;
            if (!RiverPathHasBend(path)) continue;

            foreach (var edge in path) SetEdgeType(world, edge, EdgeType.River);
            placed++;
        }
    }

    /// <summary>
    /// Lays extra rivers on a finished map the way generation does, for changes made after a map
    /// exists; the river lengths are drawn from the seed as unset options would be.
    /// </summary>
    internal static void AddRivers(World world, int riverCount, int seed) =>
        AddRivers(world, ResolveOptions(new WorldRandomGeneratorOptions { Seed = seed, RiverCount = riverCount }),
            new Random(seed * 397 ^ 0x62D15A9B));

    /// <summary>
    /// Shuffling and taking the first item picks uniformly among forest, hills and mountains. When
    /// there are none, any land hex is used.
    /// </summary>
    private static HexCoordinate ChooseRiverStart(World world, Random random)
    {
        var highAndMiddle = world.Hexes.Values
            .Where(hex => hex.Terrain is TerrainType.Forest or TerrainType.Hills or TerrainType.Mountains)
            .OrderBy(_ => random.Next())
            .Select(hex => hex.Coordinate)
            .ToList();

        return highAndMiddle.Count > 0 ? highAndMiddle[0] : RandomLandCoordinate(world, random);
    }

    /// <summary>
    /// Turns about one river edge in twelve, with at least one, into a bridge. For example, 30
    /// river edges give 2. Only edges with no water, mountain or marsh on either side qualify.
    /// Edges near more cities and on easier terrain come first, and a candidate within 3 of any
    /// bridge already on the map is skipped. If every candidate was skipped, the best one is still
    /// passed to SetEdgeType.
    /// </summary>
    private static void AddBridges(World world, Random random)
    {
        var riverEdges = world.Edges.Where(edge => edge.Type == EdgeType.River).ToList();
        if (riverEdges.Count == 0) return;

        var target = Math.Max(1, riverEdges.Count / 12);
        var candidateEdges = riverEdges
            .Where(edge => IsEligibleExistingBridge(world, edge))
            .OrderByDescending(edge => BridgeCandidateScore(world, edge))
            .ThenBy(_ => random.Next())
            .ToList();
        if (candidateEdges.Count == 0) return;

        var placed = 0;
        foreach (var bridgeCandidate in candidateEdges)
        {
            if (placed >= target) break;
            if (IsNearExistingBridge(world, bridgeCandidate)) continue;
            SetEdgeType(world, bridgeCandidate, EdgeType.ExistingBridge);
            placed++;
        }

        if (placed == 0)
            SetEdgeType(world, candidateEdges[0], EdgeType.ExistingBridge);
    }

    private static bool IsEligibleExistingBridge(World world, MapEdge edge) =>
        world.Hexes[edge.A].Terrain is not (TerrainType.Water or TerrainType.Mountains or TerrainType.Marsh)
            && world.Hexes[edge.B].Terrain is not (TerrainType.Water or TerrainType.Mountains or TerrainType.Marsh);

    /// <summary>
    /// Each city within distance 5 of either end adds 6, and each side adds its terrain score. An
    /// edge between two plains near one city scores 6 + 4 + 4 = 14.
    /// </summary>
    private static int BridgeCandidateScore(World world, MapEdge edge)
    {
        var networkScore = world.Cities.Count(city =>
            ApproximateDistance(city.Location, edge.A) <= 5 ||
            ApproximateDistance(city.Location, edge.B) <= 5) * 6;
        return networkScore + BridgeTerrainScore(world.Hexes[edge.A].Terrain)
            + BridgeTerrainScore(world.Hexes[edge.B].Terrain);
    }

    private static int BridgeTerrainScore(TerrainType terrain) => terrain switch
    {
        TerrainType.Plains => 4,
        TerrainType.Hills => 3,
        TerrainType.Forest => 2,
        TerrainType.Mountains => 1,
        _ => 0
    };

    /// <summary>
    /// Checks every bridge edge on the map, so the spacing also holds against bridges placed
    /// earlier in the same loop.
    /// </summary>
    private static bool IsNearExistingBridge(World world, MapEdge edge)
    {
        return world.Edges.Any(candidate =>
            candidate.Type == EdgeType.ExistingBridge &&
            (ApproximateDistance(candidate.A, edge.A) <= 3 ||
             ApproximateDistance(candidate.A, edge.B) <= 3 ||
             ApproximateDistance(candidate.B, edge.A) <= 3 ||
             ApproximateDistance(candidate.B, edge.B) <= 3));
    }

    /// <summary>
    /// Finds borders that share the river's current end corner. It drops borders already in this
    /// path, already river or bridge, or beside water, then scores each by how close its far corner
    /// comes to the waypoint. The best border is taken 82 percent of the time, otherwise the
    /// runner-up. Returns the chosen edge and the corner the river moves to, or null at a dead end.
    /// </summary>
    private static (MapEdge Edge, (double X, double Y) NextPoint)? ChooseRiverContinuation(
        World world,
        IReadOnlyDictionary<(long X, long Y), List<MapEdge>> edgesByPoint,
        (double X, double Y) activePoint,
        HashSet<MapEdge> visitedEdges,
        (double X, double Y) targetPoint,
        Random random)
    {
        // Corners are looked up by rounded key and then confirmed with the distance tolerance in
        // RiverPointsMatch.
        if (!edgesByPoint.TryGetValue(RiverPointKey(activePoint), out var connectedEdges))
            return null;

        var candidates = connectedEdges
            .Where(edge => !visitedEdges.Contains(edge))
            .Where(edge => edge.Type is not (EdgeType.River or EdgeType.ExistingBridge))
            .Where(edge => IsLandRiverEdge(world, edge))
            .Select(edge => (Edge: edge, Points: RiverRenderPoints(edge)))
            .Where(candidate => RiverPointsMatch(candidate.Points.First, activePoint)
                || RiverPointsMatch(candidate.Points.Second, activePoint))
            .Select(candidate => (
                candidate.Edge,
                NextPoint: RiverPointsMatch(candidate.Points.First, activePoint)
                    ? candidate.Points.Second
                    : candidate.Points.First))
            .Select(candidate => (
                candidate.Edge,
                candidate.NextPoint,
                Score: RiverContinuationScore(world, candidate.Edge, candidate.NextPoint, targetPoint, random)))
            .ToList();
        if (candidates.Count == 0) return null;

        var ranked = candidates.OrderByDescending(candidate => candidate.Score).ToList();
        var selected = ranked.Count == 1 || random.NextDouble() < 0.82
            ? ranked[0]
            : ranked[1];
        return (selected.Edge, selected.NextPoint);
    }

    /// <summary>
    /// Indexes every edge under both of its corner keys, so all the borders meeting at a corner can
    /// be found from that corner.
    /// </summary>
    private static Dictionary<(long X, long Y), List<MapEdge>> BuildRiverEdgeIndex(IEnumerable<MapEdge> edges)
    {
        var index = new Dictionary<(long X, long Y), List<MapEdge>>();
        foreach (var edge in edges)
        {
            var points = RiverRenderPoints(edge);
            AddRiverEdgeToIndex(index, points.First, edge);
            AddRiverEdgeToIndex(index, points.Second, edge);
        }
        return index;
    }

    private static void AddRiverEdgeToIndex(
        IDictionary<(long X, long Y), List<MapEdge>> index,
        (double X, double Y) point,
        MapEdge edge)
    {
        var key = RiverPointKey(point);
        if (!index.TryGetValue(key, out var edges))
        {
            edges = [];
            index[key] = edges;
        }
        edges.Add(edge);
    }

    /// <summary>
    /// Rounding to thousandths makes a corner computed from different hex centres land on the same
    /// key despite floating-point error.
    /// </summary>
    private static (long X, long Y) RiverPointKey((double X, double Y) point) =>
        ((long)Math.Round(point.X * 1000), (long)Math.Round(point.Y * 1000));

    /// <summary>
    /// Returns true when two edges share a hex and, around that hex, lead to neighbours on adjacent
    /// sides, so the two borders meet at a corner of the shared hex. Edges with no hex in common
    /// return false.
    /// </summary>
    public static bool RiverEdgesShareRenderedCorner(MapEdge a, MapEdge b)
    {
        if (a.A == b.A) return RiverStepContinuesAtRenderedCorner(a.B, a.A, b.B);
        if (a.A == b.B) return RiverStepContinuesAtRenderedCorner(a.B, a.A, b.A);
        if (a.B == b.A) return RiverStepContinuesAtRenderedCorner(a.A, a.B, b.B);
        if (a.B == b.B) return RiverStepContinuesAtRenderedCorner(a.A, a.B, b.A);
        return false;
    }

    private static bool RiverStepContinuesAtRenderedCorner(
        HexCoordinate previous,
        HexCoordinate current,
        HexCoordinate next)
    {
        var incomingCorner = GetEdgeIndex(current, previous);
        var outgoingCorner = GetEdgeIndex(current, next);
        var distance = Math.Abs(incomingCorner - outgoingCorner);
        // Side indices wrap at 6: sides 0 and 5 differ by 5, and min(5, 1) = 1 counts them as
        // adjacent.
        return Math.Min(distance, 6 - distance) == 1;
    }

    /// <summary>
    /// Distance to the waypoint dominates, at 3 points per unit, while the random part adds less
    /// than 1. Terrain adds 2 when either side is plains, otherwise 1 for forest, and takes away 2
    /// when both sides are mountains.
    /// </summary>
    private static double RiverContinuationScore(
        World world,
        MapEdge candidate,
        (double X, double Y) nextPoint,
        (double X, double Y) targetPoint,
        Random random)
    {
	        var aTerrain = world.Hexes[candidate.A].Terrain;
	        var bTerrain = world.Hexes[candidate.B].Terrain;
	        var adjacentTerrain = new[] { aTerrain, bTerrain };
        var score = random.NextDouble();
        var targetX = nextPoint.X - targetPoint.X;
        var targetY = nextPoint.Y - targetPoint.Y;
        score -= Math.Sqrt(targetX * targetX + targetY * targetY) * 3;
	        if (adjacentTerrain.Contains(TerrainType.Plains)) score += 2;
	        else if (adjacentTerrain.Contains(TerrainType.Forest)) score += 1;
	        else if (adjacentTerrain.All(terrain => terrain == TerrainType.Mountains)) score -= 2;
        return score;
    }

    /// <summary>
    /// Both sides must be land, so rivers never run along a shoreline.
    /// </summary>
    private static bool IsLandRiverEdge(World world, MapEdge edge) =>
        world.Hexes[edge.A].Terrain != TerrainType.Water && world.Hexes[edge.B].Terrain != TerrainType.Water;

    private static (double X, double Y) RiverWaypoint((double X, double Y) origin, int lateralDirection, Random random)
    {
        return (origin.X + lateralDirection * random.Next(5, 9), origin.Y + random.Next(6, 10));
    }

    /// <summary>
    /// A path counts as bent when some corner lies at least 1.15 units off the line through its two
    /// farthest-apart corners. Hex corners sit one unit from their centres in this geometry.
    /// </summary>
    public static bool RiverPathHasBend(IReadOnlyList<MapEdge> path)
    {
        return RiverPathExcursion(path) >= 1.15;
    }

    /// <summary>
    /// Chains the path's border segments into one line of corners, growing it from the first
    /// segment at the back end and then at the front, and measures how far the line strays
    /// sideways. Segments that never connect to the chain are ignored. Paths of fewer than three
    /// segments give fewer than four corners and return 0.
    /// </summary>
    public static double RiverPathExcursion(IReadOnlyList<MapEdge> path)
    {
        var points = path.Select(RiverRenderPoints).ToList();
        if (points.Count == 0) return 0;

        var sequence = new LinkedList<(double X, double Y)>();
        sequence.AddLast(points[0].First);
        sequence.AddLast(points[0].Second);
        points.RemoveAt(0);
        ExtendRiverPoints(sequence, points, extendFront: false);
        ExtendRiverPoints(sequence, points, extendFront: true);
        if (sequence.Count < 4) return 0;

        var allPoints = sequence.ToList();
        var lineStart = allPoints[0];
        var lineEnd = allPoints[1];
        var maxDistance = 0.0;
        // The farthest pair of corners, found by comparing every pair, defines the reference line.
        for (var firstIndex = 0; firstIndex < allPoints.Count; firstIndex++)
        {
            for (var secondIndex = firstIndex + 1; secondIndex < allPoints.Count; secondIndex++)
            {
                var deltaX = allPoints[firstIndex].X - allPoints[secondIndex].X;
                var deltaY = allPoints[firstIndex].Y - allPoints[secondIndex].Y;
                var distance = deltaX * deltaX + deltaY * deltaY;
                if (distance <= maxDistance) continue;
                maxDistance = distance;
                lineStart = allPoints[firstIndex];
                lineEnd = allPoints[secondIndex];
            }
        }

        var lineX = lineEnd.X - lineStart.X;
        var lineY = lineEnd.Y - lineStart.Y;
        var lineLength = Math.Sqrt(lineX * lineX + lineY * lineY);
        // Coincident end points give no line, so the excursion is 0.
        if (lineLength <= 0.0001) return 0;

        // The perpendicular distance is the cross product of the line direction and the offset to
        // the point, divided by the line length.
        var maxExcursion = allPoints.Max(point =>
            Math.Abs(lineX * (point.Y - lineStart.Y) - lineY * (point.X - lineStart.X)) / lineLength);
        return maxExcursion;
    }

    /// <summary>
    /// The border between A and B is the side of A with index GetEdgeIndex. It runs between corner
    /// index and corner index + 1, wrapping after 5.
    /// </summary>
    private static ((double X, double Y) First, (double X, double Y) Second) RiverRenderPoints(MapEdge edge)
    {
        var origin = RiverWorldPoint(edge.A);
        var index = GetEdgeIndex(edge.A, edge.B);
        return (RiverHexCorner(origin, index), RiverHexCorner(origin, (index + 1) % 6));
    }

    /// <summary>
    /// Repeatedly finds a remaining segment that touches the chosen end, appends its other corner
    /// and removes it from the list. It stops when no segment touches that end. Segments are
    /// consumed, so the later front pass sees only what the back pass left.
    /// </summary>
    private static void ExtendRiverPoints(
        LinkedList<(double X, double Y)> points,
        List<((double X, double Y), (double X, double Y))> segments,
        bool extendFront)
    {
        while (segments.Count > 0)
        {
            var endpoint = extendFront ? points.First!.Value : points.Last!.Value;
            var index = segments.FindIndex(segment =>
                RiverPointsMatch(segment.Item1, endpoint) || RiverPointsMatch(segment.Item2, endpoint));
            if (index < 0) break;
            var segment = segments[index];
            segments.RemoveAt(index);
            var next = RiverPointsMatch(segment.Item1, endpoint) ? segment.Item2 : segment.Item1;
            if (extendFront) points.AddFirst(next);
            else points.AddLast(next);
        }
    }

    /// <summary>
    /// Two points match when they are within 0.01 units, tested as a squared distance under 0.0001.
    /// </summary>
    private static bool RiverPointsMatch((double X, double Y) a, (double X, double Y) b)
    {
        var deltaX = a.X - b.X;
        var deltaY = a.Y - b.Y;
        return deltaX * deltaX + deltaY * deltaY < 0.0001;
    }

    /// <summary>
    /// Uses a flat-topped layout with odd columns shifted: columns sit 1.5 units apart, and odd
    /// columns move half a row toward larger Y. This matches the odd-column rules in GetEdgeIndex
    /// and ToCube.
    /// </summary>
    private static (double X, double Y) RiverWorldPoint(HexCoordinate coordinate) =>
        (1.5 * coordinate.Q, 1.732 * (coordinate.R + 0.5 * (coordinate.Q & 1)));

    /// <summary>
    /// Corner index i lies at an angle of i × 60 degrees at unit distance, so corner 0 is at +X and
    /// the indices increase toward +Y.
    /// </summary>
    private static (double X, double Y) RiverHexCorner((double X, double Y) center, int index)
    {
        var angle = Math.PI / 3 * index;
        return (center.X + Math.Cos(angle), center.Y + Math.Sin(angle));
    }

    /// <summary>
    /// Candidates are shuffled once, and each round takes the first one far enough from all cities.
    /// While fewer ports exist than required, only water-side candidates are tried, with spacing
    /// relaxed by one but not below 2; if none fits, placement goes on without the port
    /// requirement. CityCount is an upper bound: the loop ends when no candidate
    /// fits.
    /// </summary>
    private static void AddCities(World world, ResolvedWorldRandomGeneratorOptions options, Random random)
    {
        // Names come from a separately shuffled list, so name order does not depend on the main
        // stream.
        var cityNames = CreateShuffledCityNames(options);
        var candidates = world.Hexes.Values
            .Where(hex => hex.Terrain is not (TerrainType.Water or TerrainType.Mountains or TerrainType.Marsh))
            .Select(hex => hex.Coordinate)
            .OrderBy(_ => random.Next())
            .ToList();
        // At most two ports are required, and none when no candidate touches water.
        var requiredWaterCities = candidates.Any(candidate => IsAdjacentToWater(world, candidate))
            ? Math.Min(2, options.CityCount)
            : 0;

        var selected = 0;
        while (selected < options.CityCount && candidates.Count > 0)
        {
            HexCoordinate? selectedCoordinate = null;
            var needsPort = world.Cities.Count(city => city.Role == EconomicRole.Port) < requiredWaterCities;
            var roleCandidates = needsPort
                ? candidates.Where(candidate => IsAdjacentToWater(world, candidate)).ToList()
                : candidates;
            foreach (var candidate in roleCandidates)
            {
                var minimumSpacing = needsPort
                    ? Math.Max(2, options.MinimumCitySpacing - 1)
                    : options.MinimumCitySpacing;
                if (!IsFarEnoughFromCities(world, candidate, minimumSpacing)) continue;

                selectedCoordinate = candidate;
                break;
            }
            if (selectedCoordinate is null && needsPort)
            {
                requiredWaterCities = 0;
                continue;
            }
            if (selectedCoordinate is null) break;

            var role = needsPort ? EconomicRole.Port : ChooseRole(world, selectedCoordinate.Value, options.CoastSide, random);
            // Two processing cities must be at least max(7, 2 × spacing) apart, otherwise the
            // newcomer becomes a plain City. For example, a spacing of 4 needs them 8 apart.
            if (IsProcessingRole(role) && world.Cities.Any(city =>
                IsProcessingRole(city.Role) && ApproximateDistance(city.Location, selectedCoordinate.Value) < Math.Max(7, options.MinimumCitySpacing * 2)))
            {
                role = EconomicRole.City;
            }

            // Names cycle through the shuffled list and gain a number after the first pass. With
            // 47 names, the 48th city reuses the first name with suffix 2.
            var roleName = cityNames[selected % cityNames.Count];
            var suffix = selected < cityNames.Count ? "" : $" {selected / cityNames.Count + 1}";
            var cityName = roleName + suffix;
            var city = CreateCity(selectedCoordinate.Value, role.FormatSettlementName(cityName), role, random);
            world.Cities.Add(city);
            world.Hexes[selectedCoordinate.Value].City = city;
            // Candidates closer than the full spacing to the new city are dropped, so later rounds
            // only scan spots that keep the spacing.
            candidates.RemoveAll(candidate => ApproximateDistance(candidate, selectedCoordinate.Value) < options.MinimumCitySpacing);
            selected++;
        }
    }

    private static bool IsProcessingRole(EconomicRole role) =>
        role is EconomicRole.Industrial or EconomicRole.Steelworks;

    /// <summary>
    /// Runs a Fisher–Yates shuffle with a stream built from the seed and the style, so each style
    /// gets its own fixed order for a given seed.
    /// </summary>
    private static IReadOnlyList<string> CreateShuffledCityNames(ResolvedWorldRandomGeneratorOptions options)
    {
        var names = (options.CityNameStyle switch
        {
            CityNameStyle.American => AmericanCityNames,
            CityNameStyle.Australian => AustralianCityNames,
            CityNameStyle.German => GermanCityNames,
            CityNameStyle.French => FrenchCityNames,
            CityNameStyle.Japanese => JapaneseCityNames,
            _ => EnglishCityNames
        }).ToList();
        var seed = options.Seed * 397 ^ (((int)options.CityNameStyle + 1) * 7919) ^ 0x4A17C9;
        var random = new Random(seed);

        for (var i = names.Count - 1; i > 0; i--)
        {
            var swapIndex = random.Next(i + 1);
            (names[i], names[swapIndex]) = (names[swapIndex], names[i]);
        }

        return names;
    }

    private static bool IsFarEnoughFromCities(World world, HexCoordinate coordinate, int minimumSpacing)
    {
        return world.Cities.All(city => ApproximateDistance(city.Location, coordinate) >= minimumSpacing);
    }

    /// <summary>
    /// Makes a weighted random choice of role from the terrain around the hex. Example for a
    /// central plain near a river, with no coast, hills, forest or mountains nearby: the weights
    /// 5.5, 8, 2.5, 0.15, 0.15, 10 and 0 sum to 26.3, and a roll of 13.15 drops to zero or below at
    /// Industrial. The final return only covers rounding leftovers.
    /// </summary>
    private static EconomicRole ChooseRole(World world, HexCoordinate coordinate, CoastOrientation coastSides, Random random)
    {
        var terrain = world.Hexes[coordinate].Terrain;
        // On a map with no coasts, water never adds weight for ports or steelworks.
        var nearWater = coastSides != CoastOrientation.None && IsAdjacentToWater(world, coordinate);
        var nearRiver = IsNearRiver(world, coordinate, 2);
        var nearMountains = HasNearbyTerrain(world, coordinate, TerrainType.Mountains, 2);
        var nearHills = HasNearbyTerrain(world, coordinate, TerrainType.Hills, 2);
        var nearForest = HasNearbyTerrain(world, coordinate, TerrainType.Forest, 1);
        var centralPlain = IsCentralPlain(world, coordinate);

        var roleScores = new[]
        {
            (EconomicRole.City, 5.5),
            (EconomicRole.Industrial, centralPlain ? 8.0 : terrain == TerrainType.Plains ? 1.8 : 0.4),
            (EconomicRole.Agriculture, centralPlain ? 2.5 : terrain == TerrainType.Plains ? 1.2 : 0.3),
            (EconomicRole.Oilfield, terrain == TerrainType.Forest ? 10.0 : nearForest ? 2.0 : 0.15),
            (EconomicRole.Coalfield, nearMountains ? 10.0 : nearHills ? 1.5 : 0.15),
            (EconomicRole.Steelworks, nearRiver ? 10.0 : nearWater ? 6.0 : 0.15),
            (EconomicRole.Port, nearWater ? 8.0 : 0.0)
        };

        var roll = random.NextDouble() * roleScores.Sum(entry => entry.Item2);
        foreach (var entry in roleScores)
        {
            roll -= entry.Item2;
            if (roll <= 0) return entry.Item1;
        }
        return EconomicRole.City;
    }

    /// <summary>
    /// Neighbours outside the grid are ignored.
    /// </summary>
    private static bool IsAdjacentToWater(World world, HexCoordinate coordinate)
    {
        return HexCoordinate.GetNeighbours(coordinate)
            .Where(world.Hexes.ContainsKey)
            .Any(neighbour => world.Hexes[neighbour].Terrain == TerrainType.Water);
    }

    /// <summary>
    /// Bridges count as river, and the distance is ApproximateDistance to either end hex.
    /// </summary>
    private static bool IsNearRiver(World world, HexCoordinate coordinate, int radius)
    {
        return world.Edges.Any(edge => edge.Type is EdgeType.River or EdgeType.ExistingBridge &&
            (ApproximateDistance(coordinate, edge.A) <= radius || ApproximateDistance(coordinate, edge.B) <= radius));
    }

    /// <summary>
    /// A central plain is a plains hex inside the middle 60 percent of both width and height. On a
    /// 70 by 30 map that is Q 14 to 56 and R 6 to 24.
    /// </summary>
    private static bool IsCentralPlain(World world, HexCoordinate coordinate)
    {
        if (world.Hexes[coordinate].Terrain != TerrainType.Plains) return false;
        var width = world.Hexes.Keys.Max(candidate => candidate.Q) + 1;
        var height = world.Hexes.Keys.Max(candidate => candidate.R) + 1;
        return coordinate.Q >= width * 0.2 && coordinate.Q <= width * 0.8 &&
               coordinate.R >= height * 0.2 && coordinate.R <= height * 0.8;
    }

    /// <summary>
    /// Population ranges are 6 to 11 for City, 5 to 9 for Port, 4 to 8 for Industrial and 2 to 6
    /// for the other roles.
    /// </summary>
    private static City CreateCity(HexCoordinate coordinate, string name, EconomicRole role, Random random)
    {
        var population = role switch
        {
            EconomicRole.City => random.Next(6, 12),
            EconomicRole.Port => random.Next(5, 10),
            EconomicRole.Industrial => random.Next(4, 9),
            _ => random.Next(2, 7)
        };
        var city = new City(name, coordinate, population) { Role = role };
        ApplyResourceProfile(city);
        return city;
    }

    /// <summary>
    /// Sets each role's starting supply and demand from its population. Producers get population
    /// plus a fixed bonus, and demand is often a fraction of population with a floor. For example,
    /// a City of 7 supplies 7 passengers and demands 3 passengers and 5 goods.
    /// </summary>
    private static void ApplyResourceProfile(City city)
    {
        switch (city.Role)
        {
            case EconomicRole.City:
                city.AddSupply(ResourceType.Passengers, city.Population)
                    .AddDemand(ResourceType.Passengers, Math.Max(2, city.Population / 2))
                    .AddDemand(ResourceType.Goods, Math.Max(2, city.Population - 2));
                break;
            case EconomicRole.Industrial:
                city.AddSupply(ResourceType.Goods, city.Population)
                    .AddDemand(ResourceType.Steel, Math.Max(3, city.Population))
                    .AddDemand(ResourceType.Oil, Math.Max(1, city.Population / 3))
                    .AddDemand(ResourceType.Passengers, 1);
                break;
            case EconomicRole.Coalfield:
                city.AddSupply(ResourceType.Coal, city.Population + 4)
                    .AddDemand(ResourceType.Goods, 1)
                    .AddDemand(ResourceType.Passengers, 1);
                break;
            case EconomicRole.Oilfield:
                city.AddSupply(ResourceType.Oil, city.Population + 4)
                    .AddDemand(ResourceType.Steel, Math.Max(1, city.Population / 3))
                    .AddDemand(ResourceType.Passengers, 1);
                break;
            case EconomicRole.Port:
                city.AddSupply(ResourceType.Passengers, Math.Max(2, city.Population / 2))
                    .AddDemand(ResourceType.Passengers, Math.Max(2, city.Population / 2))
                    .AddDemand(ResourceType.Goods, 3)
                    .AddDemand(ResourceType.Coal, Math.Max(2, city.Population / 3))
                    .AddDemand(ResourceType.Oil, Math.Max(2, city.Population / 3))
                    .AddDemand(ResourceType.Steel, Math.Max(2, city.Population / 3))
                    .AddDemand(ResourceType.Products, Math.Max(3, city.Population / 2));
                break;
            case EconomicRole.Agriculture:
                city.AddSupply(ResourceType.Goods, Math.Max(2, city.Population))
                    .AddDemand(ResourceType.Steel, Math.Max(2, city.Population / 2))
                    .AddDemand(ResourceType.Passengers, 1);
                break;
            case EconomicRole.Steelworks:
                city.AddSupply(ResourceType.Steel, city.Population + 3)
                    .AddDemand(ResourceType.Coal, Math.Max(3, city.Population))
                    .AddDemand(ResourceType.Passengers, 1);
                break;
        }
    }

    /// <summary>
    /// Products are left out here, because EnsurePortCargoDemand already limits them to port
    /// demand.
    /// </summary>
    private static void BalanceResourceProfiles(World world, Random random)
    {
        if (world.Cities.Count == 0) return;
        foreach (var resource in Enum.GetValues<ResourceType>().Where(resource => resource != ResourceType.Products))
        {
            BalanceResource(world, resource, random);
        }
    }

    /// <summary>
    /// Non-passenger roles within distance 2 of a passenger settlement lose their passenger demand.
    /// </summary>
    private static void SuppressNearbyIndustryPassengerDemand(World world)
    {
        var passengerSettlements = world.Cities.Where(city => city.Role.IsPassengerSettlement()).ToList();
        foreach (var industry in world.Cities.Where(city => !city.Role.IsPassengerSettlement()))
        {
            if (passengerSettlements.Any(city => ApproximateDistance(industry.Location, city.Location) <= 2))
            {
                industry.ClearDemand(ResourceType.Passengers);
            }
        }
    }

    /// <summary>
    /// After this step no city supplies Products and only ports demand them. Port cargo demand is
    /// written again with the same formulas ApplyResourceProfile uses.
    /// </summary>
    private static void EnsurePortCargoDemand(World world)
    {
        foreach (var city in world.Cities)
        {
            city.ClearSupply(ResourceType.Products);
            if (city.Role == EconomicRole.Port)
            {
                city.AddDemand(ResourceType.Coal, Math.Max(2, city.Population / 3));
                city.AddDemand(ResourceType.Oil, Math.Max(2, city.Population / 3));
                city.AddDemand(ResourceType.Steel, Math.Max(2, city.Population / 3));
                city.AddDemand(ResourceType.Products, Math.Max(3, city.Population / 2));
            }
            else
            {
                city.ClearDemand(ResourceType.Products);
            }
        }
    }

    /// <summary>
    /// Places extra Products factories on open land at least 3 hex steps from every city and within
    /// 7 of at least one. The first site is random only when no factory exists yet. Each later site
    /// is the candidate farthest from all factories so far, and ties keep the shuffled order
    /// because OrderByDescending is stable.
    /// </summary>
    private static void AddFactories(World world, Random random)
    {
        if (world.Cities.Count == 0) return;

        var occupied = world.Cities.Select(city => city.Location).ToHashSet();
        var candidates = world.Hexes.Values
            .Where(hex => hex.IsPlayable && hex.Terrain != TerrainType.Water && hex.Terrain != TerrainType.Mountains &&
                          hex.Terrain != TerrainType.Marsh && !occupied.Contains(hex.Coordinate))
            .Where(hex => world.Cities.All(city =>
                GeneratedFactoryCityDistance(city.Location, hex.Coordinate) >= MinimumGeneratedFactoryCityDistance)
                && world.Cities.Any(city => GeneratedFactoryCityDistance(city.Location, hex.Coordinate) <= 7))
            .OrderBy(_ => random.Next())
            .ToList();

        // Example: a 70 by 30 map has 2100 hexes, so the target is 5. With 20 cities, max(20 / 4,
        // 5) = 5, which lies within 3 to 10, and the count is then capped by the number of
        // candidates.
        var factoryTarget = world.Hexes.Count >= 1_800 ? 5 : 3;
        var factoryCount = Math.Min(candidates.Count, Math.Clamp(
            Math.Max(world.Cities.Count / 4, factoryTarget),
            3,
            10));
        var suppliers = new[] { ResourceType.Goods, ResourceType.Coal, ResourceType.Oil, ResourceType.Steel };
        var names = new[]
        {
            "Atlas Works", "Pioneer Manufacturing", "Union Works", "Continental Foundry",
            "Victory Industries", "Crown Engineering", "Mercury Works", "Pioneer Foundry",
            "Meridian Industries", "Exchange Manufacturing"
        };
        var selectedLocations = world.Factories.Select(factory => factory.Location).ToList();
        // The spacing is a sixth of the shorter map side, with a minimum of 4. A 70 by 30 map gets
        // 30 / 6 = 5.
        var minimumSpacing = Math.Max(4, Math.Min(world.Hexes.Keys.Max(coordinate => coordinate.Q) + 1,
            world.Hexes.Keys.Max(coordinate => coordinate.R) + 1) / 6);

        for (var index = 0; index < factoryCount; index++)
        {
            var candidate = candidates
                .Where(candidate => selectedLocations.All(location => ApproximateDistance(location, candidate.Coordinate) >= minimumSpacing))
                .OrderByDescending(candidate => selectedLocations.Count == 0
                    ? random.NextDouble()
                    : selectedLocations.Min(location => ApproximateDistance(location, candidate.Coordinate)))
                .FirstOrDefault();
            if (candidate is null) break;

            // The primary and secondary inputs are two different resources from goods, coal, oil
            // and steel.
            var primary = suppliers[random.Next(suppliers.Length)];
            var alternatives = suppliers.Where(resource => resource != primary).ToArray();
            var secondary = alternatives[random.Next(alternatives.Length)];
            // Availability is staggered. The first two factories open in the base year and later
            // ones open 10 years apart, so index 3 opens 20 years after the base year.
            world.Factories.Add(new Factory
            {
                Name = names[index % names.Length],
                Location = candidate.Coordinate,
                PrimaryInput = primary,
                SecondaryInput = secondary,
                OutputResource = ResourceType.Products,
                AvailableFromYear = index < 2 ? 1820 : 1820 + (index - 1) * 10
            });
            selectedLocations.Add(candidate.Coordinate);
            candidates.Remove(candidate);
        }
    }

    /// <summary>
    /// Moves industrial and steelworks production out of the city profile into a factory on the
    /// city's own hex, and the city keeps only its passenger rates. Steelworks become steel
    /// producers with both inputs set to passengers, tied to the city and seeded with population +
    /// 3 supply. Industrial cities become processors that turn steel and oil into goods.
    /// </summary>
    private static void AddIndustryProductionSites(World world)
    {
        var industryHosts = world.Cities
            .Where(city => city.Role is EconomicRole.Industrial or EconomicRole.Steelworks)
            .ToList();
        foreach (var city in industryHosts)
        {
            var produced = city.Role == EconomicRole.Steelworks ? ResourceType.Steel : ResourceType.Goods;
            var required = city.Role == EconomicRole.Steelworks ? ResourceType.Coal : ResourceType.Steel;

            foreach (var resource in Enum.GetValues<ResourceType>().Where(resource => resource != ResourceType.Passengers))
            {
                city.ClearSupply(resource);
                city.ClearDemand(resource);
            }

            var factory = new Factory
            {
                Name = city.Name,
                Location = city.Location,
                ProducerCityId = city.Role == EconomicRole.Steelworks ? city.Id : null,
                PrimaryInput = city.Role == EconomicRole.Steelworks ? ResourceType.Passengers : required,
                SecondaryInput = city.Role == EconomicRole.Steelworks ? ResourceType.Passengers : ResourceType.Oil,
                OutputResource = produced,
                Kind = city.Role == EconomicRole.Steelworks ? FactoryKind.Producer : FactoryKind.Processor,
                AvailableFromYear = 1820
            };
            if (factory.Kind == FactoryKind.Producer)
                factory.InitializeProducerSupply(Math.Max(1, city.Population + 3));
            world.Factories.Add(factory);
        }
    }

    /// <summary>
    /// Makes sure there is a steel producer and a goods factory that accepts steel, adding each one
    /// only when it is missing.
    /// </summary>
    private static void EnsureCompleteProcessingChain(World world)
    {
        EnsureProducerFactory(world, ResourceType.Steel, "Steel Works");
        EnsureProcessingFactory(world, ResourceType.Steel, ResourceType.Oil, ResourceType.Goods, "Manufacturing Works");
    }

    /// <summary>
    /// The host is the most populous passenger settlement, or the most populous city of any role
    /// when there are none. The site is the unused open playable land hex nearest the host that is
    /// at least 3 steps from every city, with ties broken by Q and then R, so no randomness is
    /// used.
    /// </summary>
    private static void EnsureProducerFactory(World world, ResourceType output, string suffix)
    {
        if (world.Factories.Any(factory => factory.Kind == FactoryKind.Producer && factory.OutputResource == output)) return;

        var occupied = world.Cities.Select(city => city.Location)
            .Concat(world.Factories.Select(factory => factory.Location)).ToHashSet();
        var host = world.Cities.OrderByDescending(city => city.Role.IsPassengerSettlement())
            .ThenByDescending(city => city.Population).FirstOrDefault();
        if (host is null) return;

        var hex = world.Hexes.Values
            .Where(hex => hex.IsPlayable && hex.Terrain != TerrainType.Water && hex.Terrain != TerrainType.Mountains
                && hex.Terrain != TerrainType.Marsh && !occupied.Contains(hex.Coordinate)
                && world.Cities.All(city => GeneratedFactoryCityDistance(city.Location, hex.Coordinate) >= 3))
            .OrderBy(hex => GeneratedFactoryCityDistance(host.Location, hex.Coordinate))
            .ThenBy(hex => hex.Coordinate.Q).ThenBy(hex => hex.Coordinate.R).FirstOrDefault();
        if (hex is null) return;

        var factory = new Factory
        {
            Name = host.Name + " " + suffix,
            Location = hex.Coordinate,
            ProducerCityId = host.Id,
            PrimaryInput = ResourceType.Passengers,
            SecondaryInput = ResourceType.Passengers,
            OutputResource = output,
            Kind = FactoryKind.Producer,
            AvailableFromYear = 1820
        };
        factory.InitializeProducerSupply(Math.Max(1, host.Population + 3));
        world.Factories.Add(factory);
    }

    /// <summary>
    /// Uses the same host and site choice as EnsureProducerFactory. The added factory leaves Kind
    /// unset and has no producer city.
    /// </summary>
    private static void EnsureProcessingFactory(World world, ResourceType primaryInput, ResourceType secondaryInput, ResourceType output, string suffix)
    {
        if (world.Factories.Any(factory => factory.OutputResource == output && factory.Accepts(primaryInput))) return;

        var occupied = world.Cities.Select(city => city.Location)
            .Concat(world.Factories.Select(factory => factory.Location)).ToHashSet();
        var host = world.Cities.OrderByDescending(city => city.Role.IsPassengerSettlement())
            .ThenByDescending(city => city.Population).FirstOrDefault();
        if (host is null) return;
        var hex = world.Hexes.Values
            .Where(hex => hex.IsPlayable && hex.Terrain != TerrainType.Water && hex.Terrain != TerrainType.Mountains
                && hex.Terrain != TerrainType.Marsh && !occupied.Contains(hex.Coordinate)
                && world.Cities.All(city => GeneratedFactoryCityDistance(city.Location, hex.Coordinate) >= 3))
            .OrderBy(hex => GeneratedFactoryCityDistance(host.Location, hex.Coordinate))
            .ThenBy(hex => hex.Coordinate.Q).ThenBy(hex => hex.Coordinate.R).FirstOrDefault();
        if (hex is null) return;

        world.Factories.Add(new Factory
        {
            Name = host.Name + " " + suffix,
            Location = hex.Coordinate,
            PrimaryInput = primaryInput,
            SecondaryInput = secondaryInput,
            OutputResource = output,
            AvailableFromYear = 1820
        });
    }

    /// <summary>
    /// Makes sure there are 3 hubs, or 4 when there are 8 or more cities, but never more hubs than
    /// cities. A hub is a passenger settlement whose passenger supply and demand are both at least
    /// 3, and the most populous non-hub settlements are raised to that level. There may be fewer
    /// hubs than the target when too few passenger settlements exist.
    /// </summary>
    private static void EnsurePassengerHubs(World world, Random random)
    {
        if (world.Cities.Count == 0) return;
        var target = Math.Min(world.Cities.Count, world.Cities.Count >= 8 ? 4 : 3);
        var existing = world.Cities.Count(IsPassengerHub);
        if (existing >= target) return;

        var additions = world.Cities
            .Where(city => city.Role.IsPassengerSettlement() && !IsPassengerHub(city))
            .OrderByDescending(city => city.Population)
            .ThenBy(_ => random.Next())
            .Take(target - existing);
        foreach (var city in additions)
        {
            city.AddSupply(ResourceType.Passengers, Math.Max(3, city.Supply[ResourceType.Passengers]));
            city.AddDemand(ResourceType.Passengers, Math.Max(3, city.Demand[ResourceType.Passengers]));
        }
    }

    private static bool IsPassengerHub(City city) =>
        city.Role.IsPassengerSettlement()
        && city.Supply[ResourceType.Passengers] >= 3
        && city.Demand[ResourceType.Passengers] >= 3;

    /// <summary>
    /// Multiplies every positive city rate by 1.5, rounding up. Factory supply set earlier is not
    /// touched here.
    /// </summary>
    private static void ScaleGeneratedResourceProfiles(World world)
    {
        foreach (var city in world.Cities)
        {
            foreach (var resource in Enum.GetValues<ResourceType>())
            {
                var supply = city.GetSupplyRate(resource);
                if (supply > 0) city.AddSupply(resource, ScaleGeneratedRate(supply));
                var demand = city.GetDemandRate(resource);
                if (demand > 0) city.AddDemand(resource, ScaleGeneratedRate(demand));
            }
        }
    }

    /// <summary>
    /// The decimal literal keeps 1.5 exact before Math.Ceiling, so 3 becomes 5 and 2 becomes 3.
    /// </summary>
    private static int ScaleGeneratedRate(int rate) =>
        (int)Math.Ceiling(Math.Max(0, rate) * 1.50m);

    /// <summary>
    /// Keeps total supply and demand of one resource within a factor of two. A missing side is
    /// created first. Then, if supply is under half the demand, it is raised to half, and demand is
    /// raised the same way. Example: supply 3 and demand 10 adds ceil(10 / 2) - 3 = 2 supply,
    /// ending at 5.
    /// </summary>
    private static void BalanceResource(World world, ResourceType resource, Random random)
    {
        var supply = TotalSupply(world, resource);
        var demand = TotalDemand(world, resource);
        if (supply == 0 && demand == 0)
        {
            AddSupplyToBestCity(world, resource, 2, random);
            AddDemandToBestCity(world, resource, 2, random);
            return;
        }
        if (supply == 0)
        {
            AddSupplyToBestCity(world, resource, Math.Max(2, demand / 2), random);
            supply = TotalSupply(world, resource);
        }
        if (demand == 0)
        {
            AddDemandToBestCity(world, resource, Math.Max(2, supply / 2), random);
            demand = TotalDemand(world, resource);
        }

        if (supply * 2 < demand) AddSupplyToBestCity(world, resource, (int)Math.Ceiling(demand / 2.0) - supply, random);
        if (demand * 2 < supply) AddDemandToBestCity(world, resource, (int)Math.Ceiling(supply / 2.0) - demand, random);
    }

    private static int TotalSupply(World world, ResourceType resource)
    {
        return world.Cities.Sum(city => city.Supply[resource]);
    }

    private static int TotalDemand(World world, ResourceType resource)
    {
        return world.Cities.Sum(city => city.Demand[resource]);
    }

    /// <summary>
    /// The chosen city's new value is its current rate plus the amount, and always at least one
    /// more than before.
    /// </summary>
    private static void AddSupplyToBestCity(World world, ResourceType resource, int amount, Random random)
    {
        var city = ChooseBalancingCity(world, resource, preferProducer: true, random);
        city.AddSupply(resource, city.Supply[resource] + Math.Max(1, amount));
    }

    private static void AddDemandToBestCity(World world, ResourceType resource, int amount, Random random)
    {
        var city = ChooseBalancingCity(world, resource, preferProducer: false, random);
        city.AddDemand(resource, city.Demand[resource] + Math.Max(1, amount));
    }

    /// <summary>
    /// Prefers cities whose role can make or use the resource. Among those it prefers cities with
    /// nothing on the opposite side, then the highest BalancingRoleScore, with random order among
    /// ties. It falls back to all cities, so a non-empty city list always yields a city.
    /// </summary>
    private static City ChooseBalancingCity(World world, ResourceType resource, bool preferProducer, Random random)
    {
        var preferred = world.Cities
            .Where(city => preferProducer ? CanProduce(city.Role, resource) : CanConsume(city.Role, resource))
            .ToList();
        var candidates = preferred.Count > 0 ? preferred : world.Cities;
        var missing = candidates
            .Where(city => preferProducer ? city.Demand[resource] == 0 : city.Supply[resource] == 0)
            .ToList();
        var orderedCandidates = (missing.Count > 0 ? missing : candidates)
            .OrderByDescending(city => BalancingRoleScore(city.Role, resource, preferProducer))
            .ThenBy(_ => random.Next())
            .ToList();
        return orderedCandidates[0];
    }

    private static bool CanProduce(EconomicRole role, ResourceType resource)
    {
        return resource switch
        {
            ResourceType.Passengers => role.IsPassengerSettlement(),
            ResourceType.Coal => role == EconomicRole.Coalfield,
            ResourceType.Oil => role == EconomicRole.Oilfield,
            ResourceType.Steel => role == EconomicRole.Steelworks,
            ResourceType.Goods => role is EconomicRole.Industrial or EconomicRole.Agriculture,
            _ => false
        };
    }

    private static bool CanConsume(EconomicRole role, ResourceType resource)
    {
        return resource switch
        {
            ResourceType.Passengers => role.IsPassengerSettlement(),
            ResourceType.Coal => role == EconomicRole.Steelworks,
            ResourceType.Oil => role == EconomicRole.Industrial,
            ResourceType.Steel => role is EconomicRole.Industrial or EconomicRole.Oilfield or EconomicRole.Agriculture,
            ResourceType.Goods => role is EconomicRole.City or EconomicRole.Coalfield or EconomicRole.Port,
            _ => false
        };
    }

    /// <summary>
    /// Combinations not listed score 1.
    /// </summary>
    private static int BalancingRoleScore(EconomicRole role, ResourceType resource, bool preferProducer)
    {
        return (role, resource, preferProducer) switch
        {
            (EconomicRole.City, ResourceType.Passengers, true) => 5,
            (EconomicRole.City, ResourceType.Passengers, false) => 5,
            (EconomicRole.City, ResourceType.Goods, false) => 4,
            (EconomicRole.Oilfield, ResourceType.Oil, true) => 5,
            (EconomicRole.Oilfield, ResourceType.Steel, false) => 4,
            (EconomicRole.Coalfield, ResourceType.Coal, true) => 5,
            (EconomicRole.Steelworks, ResourceType.Steel, true) => 5,
            (EconomicRole.Steelworks, ResourceType.Coal, false) => 5,
            (EconomicRole.Industrial, ResourceType.Goods, true) => 4,
            (EconomicRole.Industrial, ResourceType.Steel, false) => 5,
            (EconomicRole.Industrial, ResourceType.Oil, false) => 4,
            (EconomicRole.Agriculture, ResourceType.Goods, true) => 4,
            (EconomicRole.Port, ResourceType.Passengers, false) => 4,
            (EconomicRole.Port, ResourceType.Goods, false) => 4,
            _ => 1
        };
    }

    private static bool HasNearbyTerrain(World world, HexCoordinate center, TerrainType terrain, int radius)
    {
        return CoordinatesWithin(world, center, radius).Any(coordinate => world.Hexes[coordinate].Terrain == terrain);
    }

    /// <summary>
    /// Indexes into the dictionary's key enumeration, so the pick depends on the dictionary's
    /// enumeration order.
    /// </summary>
    private static HexCoordinate RandomCoordinate(World world, Random random)
    {
        var index = random.Next(world.Hexes.Count);
        return world.Hexes.Keys.ElementAt(index);
    }

    private static HexCoordinate RandomLandCoordinate(World world, Random random)
    {
        var landCoordinates = world.Hexes.Values
            .Where(hex => hex.Terrain != TerrainType.Water)
            .Select(hex => hex.Coordinate)
            .ToList();
        return landCoordinates.Count == 0
            ? RandomCoordinate(world, random)
            : landCoordinates[random.Next(landCoordinates.Count)];
    }

    /// <summary>
    /// Scans every hex, so each call takes time in proportion to the map size.
    /// </summary>
    private static IEnumerable<HexCoordinate> CoordinatesWithin(World world, HexCoordinate center, int radius)
    {
        foreach (var coordinate in world.Hexes.Keys)
        {
            if (ApproximateDistance(center, coordinate) <= radius)
                yield return coordinate;
        }
    }

    /// <summary>
    /// Example: 20 percent of 2100 hexes is 420. A negative percentage gives 0, and results above
    /// the map size are clamped.
    /// </summary>
    private static int TargetTileCount(World world, double percent)
    {
        return Math.Clamp((int)Math.Round(world.Hexes.Count * Math.Max(0, percent) / 100.0), 0, world.Hexes.Count);
    }

    /// <summary>
    /// Returns the larger of the column and row differences in offset coordinates. This can differ
    /// from GeneratedFactoryCityDistance: (0,0) to (3,2) is 3 here and 4 there.
    /// </summary>
    private static int ApproximateDistance(HexCoordinate a, HexCoordinate b)
    {
        return Math.Max(Math.Abs(a.Q - b.Q), Math.Abs(a.R - b.R));
    }

    /// <summary>
    /// Counts hex steps through cube coordinates.
    /// </summary>
    private static int GeneratedFactoryCityDistance(HexCoordinate first, HexCoordinate second)
    {
        var (firstX, firstY, firstZ) = ToCube(first);
        var (secondX, secondY, secondZ) = ToCube(second);
        return Math.Max(Math.Abs(firstX - secondX), Math.Max(Math.Abs(firstY - secondY), Math.Abs(firstZ - secondZ)));
    }

    /// <summary>
    /// Converts odd-column offset coordinates to cube coordinates. x is the column, z is the row
    /// minus half of the column rounded down to even, and y keeps x + y + z = 0. Example: (3, 2)
    /// gives z = 2 - 1 = 1, so the cube coordinate is (3, -4, 1).
    /// </summary>
    internal static (int X, int Y, int Z) ToCube(HexCoordinate coordinate)
    {
        var x = coordinate.Q;
        var z = coordinate.R - (coordinate.Q - (coordinate.Q & 1)) / 2;
        return (x, -x - z, z);
    }

    /// <summary>
    /// Each style has its own name pool. A style with fewer names starts repeating them, with
    /// numeric suffixes, sooner.
    /// </summary>
    private static readonly string[] EnglishCityNames =
    {
        "Ashford", "Banbury", "Bedford", "Beverley", "Blackburn", "Bolton", "Bradford", "Bridgwater",
        "Buxton", "Carlisle", "Chester", "Colchester", "Crewe", "Darlington", "Derby", "Doncaster",
        "Durham", "Exeter", "Grantham", "Harrogate", "Hereford", "Huddersfield", "Kendal", "Lancaster",
        "Leicester", "Lincoln", "Loughborough", "Macclesfield", "Mansfield", "Newark", "Norwich", "Penrith",
        "Preston", "Reading", "Rugby", "Salisbury", "Shrewsbury", "Skipton", "Stafford", "Stockport",
        "Taunton", "Wakefield", "Warwick", "Whitby", "Winchester", "Worcester", "York"
    };

    private static readonly string[] AmericanCityNames =
    {
        "Albion", "Ashbury", "Benton", "Brighton", "Canton", "Clayton", "Dayton", "Fairview",
        "Franklin", "Georgetown", "Hamilton", "Kingston", "Lafayette", "Madison", "Milton", "Newport",
        "Oakdale", "Riverside", "Springfield", "Union", "Victoria", "Westport", "Winchester", "York"
    };

    private static readonly string[] AustralianCityNames =
    {
        "Albany", "Albury", "Ararat", "Ballarat", "Bathurst", "Bendigo", "Broken Hill", "Bundaberg",
        "Cairns", "Castlemaine", "Dubbo", "Echuca", "Geelong", "Geraldton", "Gladstone", "Goulburn",
        "Gympie", "Hobart", "Horsham", "Ipswich", "Kalgoorlie", "Katoomba", "Launceston", "Lismore",
        "Lithgow", "Mackay", "Maitland", "Maryborough", "Mildura", "Newcastle", "Orange", "Port Augusta",
        "Rockhampton", "Shepparton", "Tamworth", "Toowoomba", "Townsville", "Traralgon", "Wagga Wagga",
        "Warrnambool", "Whyalla", "Wollongong"
    };

    private static readonly string[] GermanCityNames =
    {
        "Aachen", "Augsburg", "Bamberg", "Bielefeld", "Bochum", "Bonn", "Braunschweig", "Bremen",
        "Chemnitz", "Cottbus", "Darmstadt", "Dortmund", "Dresden", "Duisburg", "Erfurt", "Essen",
        "Flensburg", "Frankfurt", "Freiburg", "Fulda", "Gera", "Giessen", "Goslar", "Gotha", "Göttingen",
        "Hagen", "Halle", "Hannover", "Heidelberg", "Jena", "Kassel", "Kiel", "Koblenz", "Konstanz",
        "Leipzig", "Lübeck", "Magdeburg", "Mainz", "Mannheim", "Münster", "Nürnberg", "Oldenburg",
        "Osnabrück", "Potsdam", "Regensburg", "Rostock", "Schwerin", "Ulm", "Weimar", "Würzburg"
    };

    private static readonly string[] FrenchCityNames =
    {
        "Amiens", "Angers", "Angouleme", "Annecy", "Arras", "Auxerre", "Avignon", "Bayonne",
        "Beauvais", "Belfort", "Besancon", "Bethune", "Biarritz", "Blois", "Bourges", "Brest",
        "Caen", "Calais", "Cambrai", "Chartres", "Cherbourg", "Clermont", "Colmar", "Compiegne",
        "Dijon", "Dieppe", "Dunkerque", "Grenoble", "Le Havre", "Le Mans", "Lens", "Limoges",
        "Lorient", "Metz", "Mulhouse", "Nancy", "Nantes", "Narbonne", "Nevers", "Nimes",
        "Orleans", "Perpignan", "Poitiers", "Reims", "Rennes", "Rouen", "Saint-Malo", "Tours",
        "Troyes", "Vichy"
    };

    private static readonly string[] JapaneseCityNames =
    {
        "Aomori", "Asahikawa", "Chiba", "Fukui", "Fukuoka", "Fukushima", "Gifu", "Hachinohe",
        "Hakodate", "Hamamatsu", "Himeji", "Hiroshima", "Iwakuni", "Kagoshima", "Kanazawa", "Kobe",
        "Kochi", "Koriyama", "Kumamoto", "Kurashiki", "Kure", "Kyoto", "Maebashi", "Matsue",
        "Matsumoto", "Matsuyama", "Mito", "Miyazaki", "Morioka", "Nagano", "Nagasaki", "Nagoya",
        "Nara", "Niigata", "Numazu", "Okayama", "Otsu", "Saitama", "Sakai", "Sapporo",
        "Sendai", "Shizuoka", "Takamatsu", "Takasaki", "Tokushima", "Toyama", "Tsu", "Utsunomiya",
        "Wakayama", "Yamagata"
    };

    /// <summary>
    /// Returns the side of hex a that faces neighbour b, from 0 to 5. Side i runs between
    /// RiverHexCorner corners i and i + 1. Moves straight along R are the same for every column,
    /// while diagonal moves depend on the parity of a's column. Pairs that are not adjacent throw.
    /// </summary>
    private static int GetEdgeIndex(HexCoordinate a, HexCoordinate b)
    {
        var dq = b.Q - a.Q;
        var dr = b.R - a.R;
        var aIsOddColumn = a.Q % 2 != 0;

        return (dq, dr, aIsOddColumn) switch
        {
            (0, -1, _) => 4,
            (0, 1, _) => 1,
            (1, -1, false) => 5,
            (1, 0, false) => 0,
            (1, 0, true) => 5,
            (1, 1, true) => 0,
            (-1, -1, false) => 3,
            (-1, 0, false) => 2,
            (-1, 0, true) => 3,
            (-1, 1, true) => 2,
            _ => throw new InvalidOperationException($"Hexes are not adjacent: {a.Q},{a.R} -> {b.Q},{b.R}")
        };
    }

    /// <summary>
    /// Edge types are applied through EdgeBuildRules.Apply, which is given both hexes' terrain,
    /// instead of being assigned directly.
    /// </summary>
    private static void SetEdgeType(World world, MapEdge edge, EdgeType type)
    {
        var first = world.Hexes[edge.A];
        var second = world.Hexes[edge.B];
        EdgeBuildRules.Apply(edge, first.Terrain, second.Terrain, type);
    }
}
