using Godot;
using System.Collections.Generic;

namespace ValteBex.Rendering;

// Procedural builder for the static ballast mesh of the track network.
// The mesh merges all track pieces into a SINGLE surface, which the renderer draws
// as ONE draw call.
//
// Mesh layout:
//     • Vertices are emitted in WORLD space (Y is up) at a fixed ballast height.
//     • Path segments are flat strips joined with round discs; open ends get round caps
//       and every node with three or more connections gets a larger junction disc.
// This remains a static mesh and never participates in gameplay updates per frame.
public static class TrackMeshBuilder
{
    /// <summary>
    /// Full strip width; discs, caps and strip edges use half of it, so joints line up with the
    /// strip edges.
    /// </summary>
    private const float BallastWidth = 0.62f;
    /// <summary>
    /// Every emitted vertex takes this Y, so the mesh is flat no matter what height the path points
    /// carry.
    /// </summary>
    private const float BallastSurfaceHeight = 0.165f;
    private const int JoinSegments = 10;
    private const float JunctionRadius = 0.34f;
    private const int JunctionSegments = 12;

    private const float CompanyShoulderWidth = 0.05f;

    public static ArrayMesh BuildBallast(IReadOnlyList<SmoothedTrackPath> paths, TrackTopology topology)
    {
        // Returns an empty mesh without a surface; junction discs are then skipped too, even if
        // the topology has nodes of degree three or more.
        if (paths.Count == 0)
        {
            return new ArrayMesh();
        }

        var surfaceTool = new SurfaceTool();
        surfaceTool.Begin(Mesh.PrimitiveType.Triangles);

        foreach (var path in paths)
        {
            AddPathBallast(surfaceTool, path);
        }

        AddTopologyJunctions(surfaceTool, topology);

        // All paths and junctions go into this one surface, so the result stays a single draw
        // call.
        return surfaceTool.Commit();
    }

    private static void AddPathBallast(SurfaceTool surfaceTool, SmoothedTrackPath path)
    {
        // A single point has no strip to draw, so it also gets no end caps.
        if (path.Points.Count < 2)
        {
            return;
        }

        for (int i = 0; i < path.Points.Count - 1; i++)
        {
            Vector3 start = WithSurfaceHeight(path.Points[i]);
            Vector3 end = WithSurfaceHeight(path.Points[i + 1]);
            AddStripQuad(surfaceTool, start, end, BallastWidth);

            // Round joins only at interior points; the path ends are handled below.
            if (i < path.Points.Count - 2)
            {
                AddJoinDisc(surfaceTool, end, BallastWidth * 0.5f);
            }
        }

        if (!path.IsClosed)
        {
            AddEndCap(surfaceTool, WithSurfaceHeight(path.Points[0]), BallastWidth * 0.5f);
            AddEndCap(surfaceTool, WithSurfaceHeight(path.Points[^1]), BallastWidth * 0.5f);
            return;
        }

        // The closing strip runs from the last point back to the first, and both ends get a join
        // disc because the loop ends have none from the strip loop.
        Vector3 loopStart = WithSurfaceHeight(path.Points[^1]);
        Vector3 loopEnd = WithSurfaceHeight(path.Points[0]);
        AddStripQuad(surfaceTool, loopStart, loopEnd, BallastWidth);
        AddJoinDisc(surfaceTool, loopStart, BallastWidth * 0.5f);
        AddJoinDisc(surfaceTool, loopEnd, BallastWidth * 0.5f);
    }

    private static void AddTopologyJunctions(SurfaceTool surfaceTool, TrackTopology topology)
    {
        foreach (TrackTopologyNode node in topology.Nodes.Values)
        {
            // Only nodes with three or more connections get a junction disc; plain ends are
            // already covered by path caps.
            if (node.ConnectionCount >= 3)
            {
                // Placed at the hex centre rather than a path point, so the disc sits on the node
                // even when no path ends exactly there.
                Vector3 centre = WithSurfaceHeight(HexGeometry.Centre(node.Coordinate));
                AddJunctionDisc(surfaceTool, centre, JunctionRadius);
            }
        }
    }

    private static void AddStripQuad(SurfaceTool surfaceTool, Vector3 start, Vector3 end, float width)
    {
        Vector3 delta = end - start;
        // Width is measured in the horizontal plane only, so any height difference between points
        // does not tilt the strip.
        delta.Y = 0.0f;
        // Points closer than 0.01 in x/z have no usable direction; the quad is skipped instead of
        // normalising a near-zero vector.
        if (delta.LengthSquared() < 0.0001f)
        {
            return;
        }

        delta = delta.Normalized();
        // Horizontal left-hand normal of the run: a delta of (1,0,0) gives (0,0,1).
        var perpendicular = new Vector3(-delta.Z, 0.0f, delta.X);
        float halfWidth = width * 0.5f;

        Vector3 startLeft = start + perpendicular * halfWidth;
        Vector3 startRight = start - perpendicular * halfWidth;
        Vector3 endLeft = end + perpendicular * halfWidth;
        Vector3 endRight = end - perpendicular * halfWidth;

        // Winding order is kept consistent with the disc triangles so all faces point the same
        // way.
        AddTriangle(surfaceTool, startLeft, endRight, startRight);
        AddTriangle(surfaceTool, startLeft, endLeft, endRight);
    }

    private static void AddJoinDisc(SurfaceTool surfaceTool, Vector3 centre, float radius) =>
        AddDisc(surfaceTool, centre, radius, JoinSegments);

    private static void AddJunctionDisc(SurfaceTool surfaceTool, Vector3 centre, float radius) =>
        AddDisc(surfaceTool, centre, radius, JunctionSegments);

    private static void AddEndCap(SurfaceTool surfaceTool, Vector3 centre, float radius) =>
        AddDisc(surfaceTool, centre, radius, JoinSegments);

    private static void AddDisc(SurfaceTool surfaceTool, Vector3 centre, float radius, int segmentCount)
    {
        for (int i = 0; i < segmentCount; i++)
        {
            float a0 = Mathf.Tau * i / segmentCount;
            float a1 = Mathf.Tau * (i + 1) / segmentCount;
            Vector3 p0 = centre + new Vector3(Mathf.Cos(a0) * radius, 0.0f, Mathf.Sin(a0) * radius);
            Vector3 p1 = centre + new Vector3(Mathf.Cos(a1) * radius, 0.0f, Mathf.Sin(a1) * radius);
            // Centre, p1, p0 order keeps the winding of the discs the same as the strip quads.
            AddTriangle(surfaceTool, centre, p1, p0);
        }
    }

    // Places a point on the flat ballast surface height.
    private static Vector3 WithSurfaceHeight(Vector3 position)
    {
        position.Y = BallastSurfaceHeight;
        return position;
    }

    private static void AddTriangle(SurfaceTool surfaceTool, Vector3 a, Vector3 b, Vector3 c)
    {
        AddVertex(surfaceTool, a);
        AddVertex(surfaceTool, b);
        AddVertex(surfaceTool, c);
    }

    private static void AddVertex(SurfaceTool surfaceTool, Vector3 position)
    {
        // Every vertex faces straight up, which fits the flat surface at a fixed height.
        surfaceTool.SetNormal(Vector3.Up);
        // World-space x/z as UVs, so a texture follows the global map scale.
        surfaceTool.SetUV(new Vector2(position.X, position.Z));
        surfaceTool.AddVertex(position);
    }
}
