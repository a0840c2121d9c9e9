/*
 * Holds one junction from the topology builder: its hex, its type and the visible edges meeting
 * there, with position and count derived from them.
 */
using System.Collections.Generic;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

public sealed class TrackTopologyNode
{
    public required HexCoordinate Coordinate { get; init; }
    public required TrackNodeType Type { get; init; }
    public required IReadOnlyList<MapEdge> ConnectedEdges { get; init; }

    public Godot.Vector3 WorldPosition => HexGeometry.Centre(Coordinate);
    public int ConnectionCount => ConnectedEdges.Count;
}
