/*
 * Tests the map rendering helpers that read a World: TerrainHeightSampler heights, the bridge and
 * track visibility rules, where structures sit around a city, hex boundary geometry and mountain
 * shaping. Land builds a block of hexes from a terrain function and Add places edges on it, so
 * each test queries a small world built just for it.
 */
using Godot;
using ValteBex.Map;
using ValteBex.Rendering;
using ValteBex.World;
using Xunit;

namespace ValteBex.Tests;

public class MapSceneryTests
{
    private static readonly HexCoordinate Centre = new(0, 0);

    /// <summary>
    /// Fills every (q, r) with both values in [-radius, radius]. That is a rhombus of (2·radius+1)²
    /// hexes, so the default radius 6 gives 169.
    /// </summary>
    private static World.World Land(Func<HexCoordinate, TerrainType> terrain, int radius = 6)
    {
        var world = new World.World();
        for (int q = -radius; q <= radius; q++)
            for (int r = -radius; r <= radius; r++)
                world.Hexes[new(q, r)] = new Hex(new(q, r), terrain(new(q, r)));
        return world;
    }

    /// <summary>
    /// With track true the edge gets a new owner company id, and these tests treat an owned edge as
    /// carrying track. With false, OwnerCompanyId stays null.
    /// </summary>
    private static MapEdge Add(World.World world, HexCoordinate a, HexCoordinate b, EdgeType type = EdgeType.Plain, bool track = true)
    {
        var edge = new MapEdge(a, b) { Type = type, OwnerCompanyId = track ? Guid.NewGuid() : null };
        world.Edges.Add(edge);
        return edge;
    }

    [Fact]
    public void HillsRaiseTheGroundAndTheSpatialIndexGivesTheSameHeightsAsAFullScan()
    {
        // C# % keeps the sign, so (0,0) and (-3,0) give 0 and are Hills, while (-1,0) gives -1 and
        // is Plains.
        var world = Land(hex => (hex.Q + hex.R) % 3 == 0 ? TerrainType.Hills : TerrainType.Plains, 10);
        // A lone Plains hex far from the block, whose centre must sit exactly at the base height.
        world.Hexes[new(20, 20)] = new Hex(new(20, 20), TerrainType.Plains);
        var indexed = new TerrainHeightSampler(world);
        // The false argument builds the second sampler without the spatial index, so every sample
        // below checks the indexed lookup against a full scan.
        var scanned = new TerrainHeightSampler(world, false);
        // A fixed seed makes the 1500 sample points the same on every run.
        var random = new Random(4567);

        Assert.True(indexed.GetHeight(HexGeometry.Centre(Centre)) > TerrainHeightSampler.BaseSurfaceHeight);
        Assert.Equal(TerrainHeightSampler.BaseSurfaceHeight, indexed.GetHeight(HexGeometry.Centre(new(20, 20))));
        for (int i = 0; i < 1500; i++)
        {
            // X is drawn from [-18, 18) and Z from [-20, 20).
            var point = new Vector3((float)random.NextDouble() * 36f - 18f, 0, (float)random.NextDouble() * 40f - 20f);
            // Every third point is moved to a multiple of 4 from -20 to 16, nudged by up to
            // ±0.00003. For i = 0 that gives -20 - 0.00003 = -20.00003. The exact-equality checks
            // then test both lookups on points just either side of those X values.
            if (i % 3 == 0)
                point.X = ((i % 10) - 5) * 4f + ((i % 7) - 3) * 0.00001f;
            Assert.Equal(scanned.GetHeight(point), indexed.GetHeight(point));
            Assert.Equal(scanned.GetTrackHeight(point), indexed.GetTrackHeight(point));
            // Track height never drops below the ground and never rises above it by more than
            // MaximumTrackFormationLift, with 1e-5 allowed for float error.
            Assert.InRange(indexed.GetTrackHeight(point) - indexed.GetHeight(point), 0f, TerrainHeightSampler.MaximumTrackFormationLift + 1e-5f);
        }
    }

    [Fact]
    public void TrackOverABridgeIsCarriedAtDeckHeightAndTheRiverBelowIsKeptUnderIt()
    {
        // The river edge is added with the default track flag, so it carries track.
        var world = Land(_ => TerrainType.Plains);
        Add(world, Centre, new(0, 1), EdgeType.River);
        var sampler = new TerrainHeightSampler(world);
        // Halfway between the two hex centres, which lies on the river edge they share.
        var midSpan = (HexGeometry.Centre(Centre) + HexGeometry.Centre(new(0, 1))) * 0.5f;
        var farAway = HexGeometry.Centre(new(4, -4));

        // Over the river the track stands more than 0.04 above the ground. Far from any edge,
        // track height equals ground height.
        Assert.True(sampler.GetTrackHeight(midSpan) > sampler.GetHeight(midSpan) + 0.04f);
        Assert.Equal(sampler.GetHeight(farAway), sampler.GetTrackHeight(farAway));
        // The river surface stays at least 0.05 below the deck. Away from edges it is the ground
        // plus the 0.03 passed in, to five decimal places.
        Assert.True(sampler.GetRiverSurfaceHeight(midSpan, 0.03f) <= sampler.GetTrackHeight(midSpan) - 0.05f);
        Assert.Equal(sampler.GetHeight(farAway) + 0.03f, sampler.GetRiverSurfaceHeight(farAway, 0.03f), 5);
    }

    [Fact]
    public void BridgeRules_HideAnUnusedOldBridgeOnlyBesideABridgeThatCarriesTrack()
    {
        // beside shares the Centre hex with the tracked river crossing. alone is far from any
        // track. ford is a river edge with no owner.
        var world = Land(_ => TerrainType.Plains);
        var tracked = Add(world, Centre, new(0, 1), EdgeType.River);
        var beside = Add(world, Centre, new(1, 0), EdgeType.ExistingBridge, track: false);
        var alone = Add(world, new(3, 3), new(3, 4), EdgeType.ExistingBridge, track: false);
        var ford = Add(world, new(-3, 3), new(-3, 4), EdgeType.River, track: false);

        Assert.True(BridgeRenderRules.ShouldRender(world, tracked));
        Assert.False(BridgeRenderRules.ShouldRender(world, beside));
        Assert.True(BridgeRenderRules.ShouldRender(world, alone));
        Assert.False(BridgeRenderRules.ShouldRender(world, ford));
        // An owned edge whose structure is MajorBridge is not shown as ordinary track.
        Assert.False(TrackTopologyBuilder.IsVisibleTrackEdge(new MapEdge(Centre, new(0, 1))
            { OwnerCompanyId = Guid.NewGuid(), TrackStructure = TrackStructureType.MajorBridge }));
    }

    [Fact]
    public void CityBuildingsAndHeadquartersStandClearOfTheTrackAndOfEachOther()
    {
        var world = Land(_ => TerrainType.Plains);
        var city = new City { Name = "Leeds", Location = Centre };
        // Two track edges leave the city hex, one toward (1,0) and one toward (0,-1).
        Add(world, Centre, new(1, 0));
        Add(world, Centre, new(0, -1));
        var companies = new[] { Guid.NewGuid(), Guid.NewGuid() };

        var works = StructureSitePlanner.GetEconomicSiteOffset(world, city);
        // Each company's headquarters offset is asked for with the full company list passed in
        // reverse order.
        var headquarters = companies.Select(id => StructureSitePlanner.GetHeadquartersOffset(world, city, id, companies.Reverse())).ToList();

        // The works must clear the track by more than 0.5 and each headquarters by more than 0.25.
        // All three offsets must be different.
        Assert.True(StructureSitePlanner.GetTrackClearance(world, Centre, works) > 0.5f);
        Assert.All(headquarters, offset => Assert.True(StructureSitePlanner.GetTrackClearance(world, Centre, offset) > 0.25f));
        Assert.Equal(3, new[] { works, headquarters[0], headquarters[1] }.Distinct().Count());
        // No track touches (4,4), so the clearance measured there is infinite.
        Assert.Equal(float.PositiveInfinity, StructureSitePlanner.GetTrackClearance(world, new(4, 4), works));
    }

    [Fact]
    public void EveryNeighbourOfTheRulesGridSharesOneSeamOfTheDrawnHexes()
    {
        // Sample hexes include negative coordinates in both axes.
        foreach (var hex in new HexCoordinate[] { new(0, 0), new(3, -2), new(-3, 1), new(-4, -4) })
        {
            var centre = HexGeometry.Centre(hex);
            foreach (var neighbour in HexCoordinate.GetNeighbours(hex))
            {
                Assert.True(HexGeometry.TryGetSharedBoundary(new MapEdge(hex, neighbour), out var start, out var end));
                // Each of the six neighbours shares a boundary segment of length 1, and both of
                // its ends lie HexRadius from the hex centre.
                Assert.Equal(1f, start.DistanceTo(end), 4);
                Assert.Equal(HexGeometry.HexRadius, start.DistanceTo(centre), 4);
                Assert.Equal(HexGeometry.HexRadius, end.DistanceTo(centre), 4);
            }

            // A hex two steps away along R shares no boundary.
            Assert.False(HexGeometry.TryGetSharedBoundary(new MapEdge(hex, new(hex.Q, hex.R + 2)), out _, out _));
        }
    }

    [Fact]
    public void Mountains_RiseTowardMountainNeighboursAndFallTowardRivers()
    {
        // Mountains cover q ≤ 0, so Centre is a mountain with a Plains neighbour to the east and a
        // Mountains neighbour to the west.
        var world = Land(hex => hex.Q <= 0 ? TerrainType.Mountains : TerrainType.Plains);
        var east = HexGeometry.Centre(new(1, 0)) - HexGeometry.Centre(Centre);
        // Matching untracked edges go east and west, so the asymmetry being tested comes from the
        // neighbours' terrain.
        Add(world, Centre, new(1, 0), track: false);
        Add(world, Centre, new(-1, 0), track: false);
        var shapes = new MountainShapeProvider(world);

        // Samples are taken 0.35 of the way toward each neighbour centre.
        float towardRiver = shapes.GetHeightOffset(world.Hexes[Centre], east * 0.35f);
        float towardRange = shapes.GetHeightOffset(world.Hexes[Centre], -east * 0.35f);

        Assert.True(towardRange > towardRiver);
        Assert.True(towardRiver >= 0.015f);
        // A Plains hex gets no mountain offset.
        Assert.Equal(0f, shapes.GetHeightOffset(world.Hexes[new(1, 0)], Vector3.Zero));
    }
}
