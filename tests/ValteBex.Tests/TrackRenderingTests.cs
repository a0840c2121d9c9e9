/*
 * Tests the chain that turns owned map edges into drawable track. TrackTopologyBuilder classifies
 * each hex by its connections, and TrackPathBuilder joins edges into paths that break at
 * junctions, endpoints and forced boundaries. TrackPathSmoother rounds the hex corners, and
 * TrackSampleBuilder and TrackPathSampler turn the curve into spaced positions with unit
 * directions. Helpers build straight lines and hex rings of owned edges, Smoothed wraps raw points
 * for the smoother, and a cached sampler is checked against a reference sampler at random
 * distances.
 */
using Godot;
using ValteBex.Map;
using ValteBex.Rendering;
using ValteBex.World;
using Xunit;

namespace ValteBex.Tests;

public class TrackRenderingTests
{
    private static readonly HexCoordinate Junction = new(0, 0);

    /// <summary>
    /// Each edge gets its own random owner, yet the first test still expects each line to be a
    /// single path, so differing owners do not split a path.
    /// </summary>
    private static MapEdge Track(HexCoordinate a, HexCoordinate b) => new(a, b) { OwnerCompanyId = Guid.NewGuid() };

    /// <summary>
    /// Pairs each hex with the next one, so n hexes give n-1 edges.
    /// </summary>
    private static List<MapEdge> Line(params HexCoordinate[] hexes) =>
        hexes.Zip(hexes.Skip(1), Track).ToList();

    private static List<MapEdge> Ring(HexCoordinate centre)
    {
        var ring = HexCoordinate.GetNeighbours(centre).ToList();
        // Repeating the first neighbour closes the ring, giving six edges around the centre.
        return Line([.. ring, ring[0]]);
    }

    private static SmoothedTrackPath Smoothed(bool closed, params Vector3[] points) =>
        TrackPathSmoother.Smooth(new TrackPath { Coordinates = [], Edges = [], Points = points, IsClosed = closed });

    [Fact]
    public void TrackNetwork_IsTracedIntoSmoothPathsWithEvenSamplesFromEndToEnd()
    {
        // Three two-edge arms meet at Junction. This gives a three-way node there, through and
        // bend nodes in the middle of the arms, and endpoints at their tips.
        var edges = Line(new(0, -2), new(0, -1), Junction)
            .Concat(Line(Junction, new(1, 0), new(2, 0)))
            .Concat(Line(Junction, new(-1, 0), new(-2, 0)))
            .ToList();

        var topology = TrackTopologyBuilder.Build(edges);
        var network = TrackPathBuilder.Build(topology);

        Assert.Equal(TrackNodeType.ThreeWay, topology.Nodes[Junction].Type);
        Assert.Equal(TrackNodeType.Through, topology.Nodes[new(0, -1)].Type);
        Assert.Equal(TrackNodeType.Bend, topology.Nodes[new(1, 0)].Type);
        Assert.Equal(TrackNodeType.Endpoint, topology.Nodes[new(2, 0)].Type);
        Assert.Equal(3, network.Paths.Count);
        // Every edge ends up in exactly one path: the sorted ids match, with no edge lost or
        // repeated.
        Assert.Equal(edges.Select(edge => edge.Id).Order(), network.Paths.SelectMany(path => path.Edges).Select(edge => edge.Id).Order());
        foreach (var path in network.Paths)
        {
            var smoothed = TrackPathSmoother.Smooth(path);
            // Samples every 0.2 units. The first sample sits on the first point, the last lies
            // within 0.001 of the end, and each gap is between 0.05 and 0.2.
            var samples = TrackSampleBuilder.Build(smoothed, 0.2f);

            Assert.Equal(path.Points[0], samples[0].Position);
            Assert.True(samples[^1].Position.DistanceTo(path.Points[^1]) < 0.001f);
            Assert.All(samples.Zip(samples.Skip(1)), pair =>
                Assert.InRange(pair.First.Position.DistanceTo(pair.Second.Position), 0.05f, 0.2f));
            Assert.All(samples, sample =>
            {
                // Each direction has unit length and Sideways is perpendicular to it, to three
                // decimals.
                Assert.Equal(1f, sample.Direction.Length(), 3);
                Assert.Equal(0f, sample.Direction.Dot(sample.Sideways), 3);
            });
        }
    }

    [Fact]
    public void Topology_LeavesOutViaductsKeepsQueuedWorkAndSplitsPathsAtForcedBoundaries()
    {
        // Edge 0 becomes a major bridge and edge 2 is only queued for building. The added fifth
        // hex's edge has neither an owner nor a queue entry.
        var edges = Line(new(0, -2), new(0, -1), Junction, new(0, 1));
        edges[0].TrackStructure = TrackStructureType.MajorBridge;
        edges[2].OwnerCompanyId = null;
        edges[2].QueuedCompanyId = Guid.NewGuid();
        edges.Add(new MapEdge(new(0, 1), new(0, 2)));

        // Marking Junction as a forced boundary makes it Complex and splits the two visible edges
        // into separate one-edge paths.
        var topology = TrackTopologyBuilder.Build(edges, new HashSet<HexCoordinate> { Junction });
        var paths = TrackPathBuilder.Build(topology).Paths;

        // The bridge edge and the unowned edge are left out, while the queued edge stays visible.
        Assert.Equal([edges[1], edges[2]], topology.VisibleEdges);
        Assert.Equal(TrackNodeType.Complex, topology.Nodes[Junction].Type);
        Assert.Equal(2, paths.Count);
        Assert.All(paths, path => Assert.Single(path.Edges));
    }

    [Fact]
    public void LoopWithoutBoundary_BecomesOneClosedPathThatSamplesAcrossItsSeam()
    {
        // Six edges around (3, 3) with no boundary make one closed path.
        var edges = Ring(new HexCoordinate(3, 3));

        var path = Assert.Single(TrackPathBuilder.Build(TrackTopologyBuilder.Build(edges)).Paths);
        var smoothed = TrackPathSmoother.Smooth(path);

        Assert.True(path.IsClosed);
        Assert.Equal(6, path.Edges.Count);
        Assert.Equal(6, path.Coordinates.Distinct().Count());
        // Sampling 0.5 before the start wraps around the loop and lands where Length minus 0.5
        // lands.
        Assert.True(TrackPathSampler.TrySample(smoothed, -0.5f, out var behindStart, out _));
        Assert.True(TrackPathSampler.TrySample(smoothed, smoothed.Length - 0.5f, out var beforeEnd, out _));
        Assert.True(behindStart.DistanceTo(beforeEnd) < 0.001f);
        // Rounding the corners shortens the loop, so the smoothed length is less than the raw path
        // length.
        Assert.True(smoothed.Length < path.Length);
    }

    [Fact]
    public void Smoother_RoundsEveryHexTurnWithoutStepsBackAndKeepsTheEnds()
    {
        // Hex centres with several turns, ending on a two-hex straight from (0,1) to (0,3).
        var points = new HexCoordinate[] { new(0, 0), new(1, 0), new(1, 1), new(0, 1), new(0, 3) }
            .Select(HexGeometry.Centre).ToArray();

        var smoothed = Smoothed(false, points);

        Assert.Equal(points[0], smoothed.Points[0]);
        Assert.Equal(points[^1], smoothed.Points[^1]);
        for (int i = 2; i < smoothed.Points.Count; i++)
        {
            var before = (smoothed.Points[i - 1] - smoothed.Points[i - 2]).Normalized();
            var after = (smoothed.Points[i] - smoothed.Points[i - 1]).Normalized();
            // A dot product above 0.8 between neighbouring unit directions means each step turns
            // by less than about 36.9 degrees, since arccos 0.8 ≈ 36.9°.
            Assert.True(before.Dot(after) > 0.8f, $"Kink at point {i}");
        }
    }

    [Fact]
    public void CachedSampler_MatchesTheReferenceSamplerOnOpenAndClosedPaths()
    {
        // The fixed seed keeps the random paths and distances the same on every run.
        var random = new Random(672);
        foreach (var closed in new[] { false, true })
        {
            var points = new List<Vector3> { Vector3.Zero };
            for (int i = 1; i < 60; i++)
                points.Add(i % 9 == 0 ? points[^1] : points[^1] + new Vector3((float)random.NextDouble(), 0, (float)random.NextDouble() - 0.5f));
            var smoothed = Smoothed(closed, [.. points]);

            for (int i = 0; i < 400; i++)
            {
                // Distances range from -1 to 3 times the length, covering points before the start
                // and well past the end on both open and closed paths.
                float distance = (float)(random.NextDouble() * 4 - 1) * smoothed.Length;
                bool fast = TrackPathSampler.TrySample(smoothed, distance, out var position, out var direction);
                bool reference = ReferenceTrackPathSampler.TrySample(smoothed, distance, out var expected, out var expectedDirection);

                Assert.True(fast && reference, $"closed={closed} distance={distance}");
                Assert.True(position.DistanceTo(expected) < 0.002f && direction.DistanceTo(expectedDirection) < 0.002f,
                    $"closed={closed} distance={distance}: {position} / {expected}");
            }
        }
    }

    [Fact]
    public void SampleBuilder_HonoursInsetsAndLiftsSamplesOntoTheTerrain()
    {
        // A straight path of length 3, with a 0.5 start inset and an end inset of 9, which is
        // longer than the path itself.
        var smoothed = Smoothed(false, Vector3.Zero, new Vector3(0, 0, 3));
        smoothed.StartInset = 0.5f;
        smoothed.EndInset = 9f;
        var world = new World.World();
        world.Hexes[Junction] = new Hex(Junction, TerrainType.Plains);

        var samples = TrackSampleBuilder.Build(smoothed, 0.25f, new TerrainHeightSampler(world));

        Assert.Equal(0.5f, samples[0].Distance, 3);
        // The oversized end inset does not empty the path. The test expects the last sample at 3 ×
        // 0.55 = 1.65, not at 3 − 9.
        Assert.Equal(3f * 0.55f, samples[^1].Distance, 3);
        // Every sample lies over a single plains hex, so each height equals BaseSurfaceHeight.
        Assert.All(samples, sample => Assert.Equal(TerrainHeightSampler.BaseSurfaceHeight, sample.Position.Y, 4));
        // A spacing of zero produces no samples.
        Assert.Empty(TrackSampleBuilder.Build(smoothed, 0f));
    }
}
