/*
 * Turns a track topology into paths the renderer can draw. The builder first walks out from every
 * boundary node along each edge not yet claimed, stopping at the next boundary, at a coordinate
 * with no node, or where the run cannot continue. It then sweeps the leftover visible edges into
 * loops. One shared set of edge ids claims each edge as soon as a walk adds it, so no edge ends up
 * in two paths. Each path keeps its hex coordinates, their world-space centres and its edges in
 * walk order, and works out its length from the points when asked.
 */
using Godot;
using ValteBex.Map;
using ValteBex.World;
using System.Collections.Generic;
using System.Linq;

namespace ValteBex.Rendering;

// A render-time path through track topology. It holds world-space points at the hex centres
// while preserving the coordinates and topology edges the path runs through.
public sealed class TrackPath
{
    /// <summary>
    /// Coordinates are in walk order. An open path has one more coordinate than edges. A loop that
    /// closes does not repeat its start coordinate at the end, so it has as many coordinates as
    /// edges.
    /// </summary>
    public required IReadOnlyList<HexCoordinate> Coordinates { get; init; }
    /// <summary>
    /// Points holds the centre of each entry in Coordinates, in the same order.
    /// </summary>
    public required IReadOnlyList<Vector3> Points { get; init; }
    public required IReadOnlyList<MapEdge> Edges { get; init; }
    public bool IsClosed { get; init; }
    /// <summary>
    /// Only consecutive point pairs are counted, so a loop's closing segment is left out; for
    /// example, 4 points give 3. Max keeps an empty list at 0.
    /// </summary>
    public int SegmentCount => Mathf.Max(0, Points.Count - 1);

    /// <summary>
    /// Length is recomputed on every read and is not cached.
    /// </summary>
    public float Length
    {
        get
        {
            float length = 0.0f;
            for (int i = 0; i < Points.Count - 1; i++)
            {
                length += Points[i].DistanceTo(Points[i + 1]);
            }

            // The closing segment counts only with more than two points, so a two-point loop is
            // not measured back and forth. For a triangle A, B, C the length is AB + BC + CA.
            if (IsClosed && Points.Count > 2)
            {
                length += Points[^1].DistanceTo(Points[0]);
            }

            return length;
        }
    }
}

// Extracts ordered paths from Straight/Bend runs. Every other node type is a boundary;
// a path never continues through one.
public static class TrackPathBuilder
{
    public static TrackPathNetwork Build(TrackTopology topology)
    {
        var paths = new List<TrackPath>();
        // These edge ids are claimed across every walk, including the loop pass below.
        var visited = new HashSet<System.Guid>();

        foreach (var node in topology.Nodes.Values)
        {
            if (!IsPathBoundary(node))
            {
                continue;
            }

            // A run between two boundaries is claimed when it is walked from its first end, so it
            // is skipped when its other end is reached and is built only once.
            foreach (var edge in node.ConnectedEdges)
            {
                if (visited.Contains(edge.Id))
                {
                    continue;
                }

                TrackPath path = BuildPathFromBoundary(
                    topology,
                    node.Coordinate,
                    edge,
                    visited);
                if (path.Edges.Count > 0)
                {
                    paths.Add(path);
                }
            }
        }

        // Edges not reached from any boundary belong to loops without a boundary node.
        foreach (var edge in topology.VisibleEdges)
        {
            if (visited.Contains(edge.Id))
            {
                continue;
            }

            // Only edges no boundary walk could reach get here; the loop starts from the edge's A
            // end.
            TrackPath path = BuildClosedLoop(topology, edge, visited);
            if (path.Edges.Count > 0)
            {
                paths.Add(path);
            }
        }

        return new TrackPathNetwork { Topology = topology, Paths = paths.AsReadOnly() };
    }

    private static TrackPath BuildPathFromBoundary(
        TrackTopology topology,
        HexCoordinate startCoordinate,
        MapEdge firstEdge,
        ISet<System.Guid> visitedEdgeIds)
    {
        var coordinates = new List<HexCoordinate> { startCoordinate };
        var edges = new List<MapEdge>();
        var previous = startCoordinate;
        var currentEdge = firstEdge;

        while (true)
        {
            // Add returns false when the edge is already claimed, which ends the walk before that
            // edge is added twice.
            if (!visitedEdgeIds.Add(currentEdge.Id))
            {
                break;
            }

            edges.Add(currentEdge);
            HexCoordinate nextCoordinate = GetOtherCoordinate(currentEdge, previous);
            coordinates.Add(nextCoordinate);

            // The stopping coordinate is still recorded as the path's last entry, whether it is a
            // boundary or has no node.
            if (!topology.Nodes.TryGetValue(nextCoordinate, out var nextNode) ||
                IsPathBoundary(nextNode))
            {
                break;
            }

            // Picks the first edge other than the one just used. If that edge is already claimed,
            // the next pass through the loop ends the walk.
            var continuation = nextNode.ConnectedEdges.FirstOrDefault(edge => edge.Id != currentEdge.Id);
            if (continuation is null)
            {
                break;
            }

            previous = nextCoordinate;
            currentEdge = continuation;
        }

        return CreateTrackPath(coordinates, edges, isClosed: false);
    }

    private static TrackPath BuildClosedLoop(
        TrackTopology topology,
        MapEdge firstEdge,
        ISet<System.Guid> visitedEdgeIds)
    {
        HexCoordinate start = firstEdge.A;
        var coordinates = new List<HexCoordinate> { start };
        var edges = new List<MapEdge>();
        var previous = start;
        var currentEdge = firstEdge;
        bool isClosed = false;

        while (true)
        {
            if (!visitedEdgeIds.Add(currentEdge.Id))
            {
                break;
            }

            edges.Add(currentEdge);
            HexCoordinate nextCoordinate = GetOtherCoordinate(currentEdge, previous);
            // Arriving back at the start closes the loop without appending the start a second
            // time.
            if (nextCoordinate.Equals(start))
            {
                isClosed = true;
                break;
            }

            coordinates.Add(nextCoordinate);

            if (!topology.Nodes.TryGetValue(nextCoordinate, out var nextNode))
            {
                break;
            }

            // Unlike the boundary walk, this skips claimed edges here, so the walk ends once no
            // unclaimed edge remains at the node.
            var continuation = nextNode.ConnectedEdges.FirstOrDefault(
                edge => edge.Id != currentEdge.Id && !visitedEdgeIds.Contains(edge.Id));
            if (continuation is null)
            {
                break;
            }

            previous = nextCoordinate;
            currentEdge = continuation;
        }

        return CreateTrackPath(coordinates, edges, isClosed);
    }

    private static TrackPath CreateTrackPath(
        IReadOnlyList<HexCoordinate> coordinates,
        IReadOnlyList<MapEdge> edges,
        bool isClosed) =>
        new()
        {
            Coordinates = coordinates.ToList().AsReadOnly(),
            Points = coordinates.Select(HexGeometry.Centre).ToList().AsReadOnly(),
            Edges = edges.ToList().AsReadOnly(),
            IsClosed = isClosed
        };

    /// <summary>
    /// Every type other than Through and Bend is a boundary, including types added later.
    /// </summary>
    private static bool IsPathBoundary(TrackTopologyNode node) =>
        node.Type is not TrackNodeType.Through and not TrackNodeType.Bend;

    /// <summary>
    /// Throws when the coordinate is at neither end, since the walk would then have lost its place.
    /// </summary>
    private static HexCoordinate GetOtherCoordinate(MapEdge edge, HexCoordinate coordinate)
    {
        if (edge.A.Equals(coordinate))
        {
            return edge.B;
        }

        if (edge.B.Equals(coordinate))
        {
            return edge.A;
        }

        throw new System.InvalidOperationException(
            $"Coordinate {coordinate.Q},{coordinate.R} " +
            $"does not belong to edge {edge.A.Q},{edge.A.R} -> {edge.B.Q},{edge.B.R}.");
    }
}
