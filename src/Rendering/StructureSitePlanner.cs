/*
 * Picks building spots around a hex centre that stay clear of the track, bridge and tunnel
 * approaches leading out of that hex. It builds one candidate offset toward each neighbour, at a
 * fixed radius. The candidates are ranked by their distance to the nearest occupied approach ray,
 * with a tie-break derived from the coordinate. Economic sites take the best-ranked slot, and
 * headquarters take the following slots in company-id order. The public clearance helpers measure
 * any local offset against the same rays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Map;
using ValteBex.World;
using Godot;

namespace ValteBex.Rendering;

public static class StructureSitePlanner
{
    private const float SiteRadius = 0.57f;

    public static Vector3 GetEconomicSiteOffset(World.World world, City city)
    {
        return GetTrackClearSiteOffset(world, city.Location);
    }

    public static Vector3 GetTrackClearSiteOffset(World.World world, HexCoordinate coordinate)
    {
        // Takes the top-ranked candidate, which is the same slot that GetHeadquartersOffset skips.
        return GetRankedSiteOffsets(world, coordinate)[0];
    }

    public static bool HasVisibleTrack(World.World world, HexCoordinate coordinate)
    {
        return world.Edges.Any(edge => TrackTopologyBuilder.IsVisibleTrackEdge(edge) && (edge.A == coordinate || edge.B == coordinate));
    }

    public static bool HasRenderedBridgeApproach(World.World world, HexCoordinate coordinate)
    {
        return GetConnectedBridgeDirections(world, coordinate).Count > 0;
    }

    public static bool HasRenderedTunnelApproach(World.World world, HexCoordinate coordinate)
    {
        return GetConnectedTunnelDirections(world, coordinate).Count > 0;
    }

    public static float GetTrackClearance(World.World world, HexCoordinate coordinate, Vector3 localOffset)
    {
        var trackDirections = GetConnectedTrackDirections(world, coordinate);
        // Only visible track edges count here, while GetSiteClearance also counts bridge and
        // tunnel approaches; positive infinity means the offset is unobstructed.
        return trackDirections.Count == 0 ? float.PositiveInfinity : trackDirections.Min(direction => DistanceFromTrackRay(localOffset, direction));
    }

    public static float GetSiteClearance(World.World world, HexCoordinate coordinate, Vector3 localOffset)
    {
        var trackDirections = GetOccupiedApproachDirections(world, coordinate);
        return trackDirections.Count == 0 ? float.PositiveInfinity : trackDirections.Min(direction => DistanceFromTrackRay(localOffset, direction));
    }

    public static Vector3 GetHeadquartersOffset(World.World world, City city, Guid companyId, IEnumerable<Guid> headquartersCompanyIds)
    {
        // Sorting by id makes each company's slot independent of the order the ids arrive in.
        var headquartersIds = headquartersCompanyIds.OrderBy(id => id).ToList();
        // A company missing from the list gets IndexOf -1, which is clamped to 0, so it shares the
        // first headquarters slot.
        var headquartersIndex = Math.Max(0, headquartersIds.IndexOf(companyId));
        var offsets = GetRankedSiteOffsets(world, city.Location);
        // Slot 0, the clearest spot used by economic buildings, is always left to them.
        var firstPreferredSlot = 1;
        // With six offsets, headquarters index 2 lands in slot 3, and index 5 wraps to (1+5)%6 =
        // 0, the economic slot.
        return offsets[(firstPreferredSlot + headquartersIndex) % offsets.Count];
    }

    private static IReadOnlyList<Vector3> GetRankedSiteOffsets(World.World world, HexCoordinate coordinate)
    {
        var centre = HexGeometry.Centre(coordinate);
        var trackDirections = GetOccupiedApproachDirections(world, coordinate);

        return HexCoordinate.GetNeighbours(coordinate)
            .Select((neighbour, index) =>
            {
                var direction = (HexGeometry.Centre(neighbour) - centre);
                // Dropping Y keeps every offset horizontal, and normalising puts each candidate
                // exactly SiteRadius from the centre.
                direction.Y = 0f;
                direction = direction.Normalized();
                var offset = direction * SiteRadius;
                // With no approaches, every candidate scores 1, so the order comes down to the
                // tie-breaker alone.
                var clearance = trackDirections.Count == 0
                    ? 1f
                    : trackDirections.Min(trackDirection => DistanceFromTrackRay(offset, trackDirection));
                // The tie-breaker rotates preference per hex; for Q=1, R=0 it adds 17, so index 1
                // gives 18%6 = 0 and ranks first among equal clearances.
                return (Offset: offset, Clearance: clearance, TieBreaker: (index + Math.Abs(coordinate.Q * 17L + coordinate.R * 31L)) % 6L);
            })
            .OrderByDescending(candidate => candidate.Clearance)
            .ThenBy(candidate => candidate.TieBreaker)
            .Select(candidate => candidate.Offset)
            .ToList();
    }

    private static List<Vector3> GetConnectedTrackDirections(World.World world, HexCoordinate coordinate)
    {
        return world.Edges.Where(edge => TrackTopologyBuilder.IsVisibleTrackEdge(edge) && (edge.A == coordinate || edge.B == coordinate))
            .Select(edge => TrackTopologyBuilder.GetDirectionAwayFromNode(coordinate, edge))
            .Where(direction => direction != Vector3.Zero)
            .ToList();
    }

    private static List<Vector3> GetOccupiedApproachDirections(World.World world, HexCoordinate coordinate)
    {
        var directions = GetConnectedTrackDirections(world, coordinate);
        directions.AddRange(GetConnectedBridgeDirections(world, coordinate));
        directions.AddRange(GetConnectedTunnelDirections(world, coordinate));
        // Distinct drops exact repeats, such as a tunnel edge that also counts as visible track.
        return directions.Distinct().ToList();
    }

    private static List<Vector3> GetConnectedTunnelDirections(World.World world, HexCoordinate coordinate)
    {
        return world.Edges
            .Where(edge => edge.TrackStructure == TrackStructureType.Tunnel && (edge.HasTrack || edge.IsUnderConstruction || edge.IsQueued) && (edge.A == coordinate || edge.B == coordinate))
            .Select(edge => TrackTopologyBuilder.GetDirectionAwayFromNode(coordinate, edge))
            .Where(direction => direction != Vector3.Zero)
            .ToList()
            .SelectMany(direction => new[] { direction, -direction })
            .ToList();
    }

    private static List<Vector3> GetConnectedBridgeDirections(World.World world, HexCoordinate coordinate)
    {
        return world.Edges
            .Where(edge => ShouldReserveBridgeApproach(world, edge) && (edge.A == coordinate || edge.B == coordinate))
            .Select(edge => TrackTopologyBuilder.GetDirectionAwayFromNode(coordinate, edge))
            .Where(direction => direction != Vector3.Zero)
            .ToList();
    }

    private static bool ShouldReserveBridgeApproach(World.World world, ValteBex.Map.MapEdge edge)
    {
        return BridgeRenderRules.ShouldRender(world, edge);
    }

    private static float DistanceFromTrackRay(Vector3 offset, Vector3 trackDirection)
    {
        // The projection is clamped at zero, so points behind the centre are measured to the
        // centre itself. For example, offset (0,0,0.57) against direction (1,0,0) is 0.57 away,
        // while (0.57,0,0) lies on the ray at distance 0.
        var alongTrack = Mathf.Max(0f, offset.Dot(trackDirection));
        var trackPoint = trackDirection * alongTrack;
        return offset.DistanceTo(trackPoint);
    }
}
