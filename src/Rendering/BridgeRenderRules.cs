/*
 * Picks the map edges drawn as bridges, hiding a trackless existing bridge when a tracked bridge
 * edge shares an endpoint with it.
 */
using System;
using System.Linq;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

internal static class BridgeRenderRules
{
    public static bool ShouldRender(World.World world, MapEdge edge)
    {
        return IsBridge(edge) && !IsSuppressedUnusedExistingBridge(world, edge);
    }

    public static bool IsBridge(MapEdge edge)
    {
        // Any one condition suffices; a river edge counts only once track is laid on it.
        return edge.Type == EdgeType.ExistingBridge ||
               edge.TrackStructure == TrackStructureType.MajorBridge ||
               (edge.HasRiver && edge.HasTrack);
    }

    private static bool IsSuppressedUnusedExistingBridge(World.World world, MapEdge edge)
    {
        if (edge.Type != EdgeType.ExistingBridge || edge.HasTrack)
        {
            return false;
        }

        // The Id check keeps an edge from matching itself, and endpoints match in either
        // orientation.
        return world.Edges.Any(other =>
            other.Id != edge.Id
            && other.HasTrack
            && IsBridge(other)
            && (other.A == edge.A || other.A == edge.B || other.B == edge.A || other.B == edge.B));
    }
}
