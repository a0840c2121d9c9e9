/*
 * Builds a junction graph for drawing track from map edges. It keeps only the visible track edges,
 * groups them under both end hexes, and gives each hex a node type. The type depends on how many
 * edges meet at the hex and, when exactly two meet, on whether they leave in opposite directions.
 * Callers can force chosen hexes to be Complex. The result holds the filtered edge list together
 * with the node map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

public static class TrackTopologyBuilder
{
    public static TrackTopology Build(World.World world)
    {
        return Build(world.Edges.Where(IsVisibleTrackEdge));
    }

    public static TrackTopology Build(
        IEnumerable<MapEdge> edges,
        ISet<HexCoordinate>? forcedBoundaryCoordinates = null)
    {
        // The filtered edges are put into a list once, so the sequence is enumerated a single time
        // and the list can be exposed read-only.
        var visibleEdges = edges.Where(IsVisibleTrackEdge).ToList();
        var nodeLookup = new Dictionary<HexCoordinate, List<MapEdge>>();

        foreach (var edge in visibleEdges)
        {
            // Each edge is registered under both ends, so every node's list holds every visible
            // edge touching it; an edge whose A equals B would be added to one list twice.
            AddConnectedEdge(nodeLookup, edge.A, edge);
            AddConnectedEdge(nodeLookup, edge.B, edge);
        }

        var nodes = new Dictionary<HexCoordinate, TrackTopologyNode>();

        foreach (var (coordinate, connectedEdges) in nodeLookup)
        {
            nodes[coordinate] = new TrackTopologyNode
            {
                Coordinate = coordinate,
                ConnectedEdges = connectedEdges.AsReadOnly(),
                Type = forcedBoundaryCoordinates?.Contains(coordinate) == true
                    ? TrackNodeType.Complex
                    : ClassifyNode(coordinate, connectedEdges)
            };
        }

        return new TrackTopology
        {
            VisibleEdges = visibleEdges.AsReadOnly(),
            Nodes = nodes
        };
    }

    // Dedicated bridge edges are left out of the flat track topology. Track, active construction and queued
    // construction remain visible.
    public static bool IsVisibleTrackEdge(MapEdge edge)
    {
        if (edge.TrackStructure == TrackStructureType.MajorBridge)
            return false;

        return edge.HasTrack || edge.IsUnderConstruction || edge.IsQueued;
    }

    private static void AddConnectedEdge(
        IDictionary<HexCoordinate, List<MapEdge>> lookup,
        HexCoordinate coordinate,
        MapEdge edge)
    {
        if (!lookup.TryGetValue(coordinate, out var edges))
        {
            edges = [];
            lookup[coordinate] = edges;
        }

        edges.Add(edge);
    }

    private static TrackNodeType ClassifyNode(
        HexCoordinate coordinate,
        IReadOnlyList<MapEdge> connectedEdges)
    {
        // Zero cannot arise from Build, because every lookup entry got at least one edge; four or
        // more edges fall to Complex.
        return connectedEdges.Count switch
        {
            0 => TrackNodeType.Complex,
            1 => TrackNodeType.Endpoint,
            2 => AreOpposite(coordinate, connectedEdges[0], connectedEdges[1])
                ? TrackNodeType.Through
                : TrackNodeType.Bend,
            3 => TrackNodeType.ThreeWay,
            _ => TrackNodeType.Complex
        };
    }

    private static bool AreOpposite(
        HexCoordinate coordinate,
        MapEdge first,
        MapEdge second)
    {
        var firstDirection = GetDirectionAwayFromNode(coordinate, first);
        var secondDirection = GetDirectionAwayFromNode(coordinate, second);

        if (firstDirection == Godot.Vector3.Zero || secondDirection == Godot.Vector3.Zero)
            return false;

        // The dot of two unit vectors is the cosine of their angle, so below -0.99 means roughly
        // 172 degrees apart or more; a 120-degree turn gives -0.5 and counts as a Bend.
        return firstDirection.Dot(secondDirection) < -0.99f;
    }

    public static Godot.Vector3 GetDirectionAwayFromNode(
        HexCoordinate coordinate,
        MapEdge edge)
    {
        var nodeCenter = HexGeometry.Centre(coordinate);
        // An edge that touches neither end at this coordinate yields zero, which AreOpposite
        // treats as not opposite.
        var otherCoordinate = edge.A.Equals(coordinate)
            ? edge.B
            : edge.B.Equals(coordinate)
                ? edge.A
                : (HexCoordinate?)null;

        if (otherCoordinate == null)
            return Godot.Vector3.Zero;

        var direction = HexGeometry.Centre(otherCoordinate.Value) - nodeCenter;
        // The vector is flattened to the horizontal plane so height differences between centres do
        // not skew the angle test.
        direction.Y = 0f;

        // Near-coincident centres give no usable heading, so zero is returned instead of
        // normalising.
        if (direction.LengthSquared() < 0.0001f)
            return Godot.Vector3.Zero;

        return direction.Normalized();
    }
}
