/*
 * Holds the edges drawn with track and one track node per hex coordinate.
 */
using System.Collections.Generic;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

public sealed class TrackTopology
{
    public required IReadOnlyList<MapEdge> VisibleEdges { get; init; }
    public required IReadOnlyDictionary<HexCoordinate, TrackTopologyNode> Nodes { get; init; }
}
