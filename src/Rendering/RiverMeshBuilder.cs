/*
 * Builds one Godot triangle mesh for every river on playable map edges. Each river edge's shared
 * hex boundary becomes a flattened segment whose endpoints are snapped to integer grid keys.
 * Segments are chained through keys shared by exactly two segments into open or closed paths. Each
 * path is smoothed with Catmull-Rom splines and emitted as a flat ribbon, while discs are added at
 * junctions and dead ends. Vertex heights come from the terrain sampler: they are lifted to clear
 * nearby banks and capped at the river surface where terrain sits above it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

public static class RiverMeshBuilder
{
    /// <summary>
    /// Grid size in world units for snapping endpoints into keys, e.g. an X of 1.012 gives 1.012 /
    /// 0.025 = 40.48, which rounds to 40. Nearby points that straddle a rounding boundary can still
    /// get different keys.
    /// </summary>
    private const float PositionMergeTolerance = 0.025f;
    /// <summary>
    /// Each path segment yields 5 samples plus the final point, so n points smooth to 5(n-1)+1,
    /// e.g. 4 points become 16.
    /// </summary>
    private const int CurveSamplesPerSegment = 5;
    /// <summary>
    /// Wedge count of each disc and also the number of rim samples used for disc height.
    /// </summary>
    private const int CapSegments = 12;
    /// <summary>
    /// Half-width of the narrow cross-section sampled for terrain height, independent of the drawn
    /// river width.
    /// </summary>
    private const float TerrainClearanceHalfWidth = 0.2f;

    public static ArrayMesh Build(World.World world, float riverWidth, float surfaceOffset)
    {
        List<RiverSegment> segments = BuildSegments(world);
        if (segments.Count == 0)
            return new ArrayMesh();

        TerrainHeightSampler heightSampler = new(world);
        List<RiverPath> paths = TracePaths(segments);
        SurfaceTool tool = new();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        // Counted so that a build emitting no triangles, e.g. when every path has fewer than two
        // points, returns an empty mesh.
        int triangleCount = 0;

        foreach (RiverPath path in paths)
        {
            List<Vector3> points = Smooth(path.Points);
            if (points.Count < 2)
                continue;
            AddRibbon(tool, points, riverWidth, surfaceOffset, heightSampler, path.IsClosed, ref triangleCount);
        }

        foreach (Vector3 junction in GetJunctionPositions(segments))
            AddDisc(tool, junction, riverWidth * 0.53f, surfaceOffset, heightSampler, ref triangleCount);
        foreach (Vector3 terminal in GetTerminalPositions(segments))
            AddDisc(tool, terminal, riverWidth * 0.5f, surfaceOffset, heightSampler, ref triangleCount);

        if (triangleCount == 0)
            return new ArrayMesh();

        tool.GenerateNormals(false);
        return tool.Commit(null, 0);
    }

    private static List<RiverSegment> BuildSegments(World.World world)
    {
        List<RiverSegment> segments = [];
        // Only edges flagged as river and accepted by the world's playable check are kept; edges
        // without a shared boundary are skipped.
        foreach (MapEdge edge in world.Edges.Where(edge => edge.HasRiver && world.IsPlayableEdge(edge)))
        {
            if (!HexGeometry.TryGetSharedBoundary(edge, out Vector3 start, out Vector3 end))
                continue;

            // Flattened so keys depend only on horizontal position; heights are assigned later
            // from the sampler.
            start.Y = 0f;
            end.Y = 0f;
            // Index equals the list position, which TracePath relies on when it reads
            // segments[segmentIndex].
            segments.Add(new RiverSegment(
                segments.Count,
                QuantizedPosition.FromVector3(start, PositionMergeTolerance),
                QuantizedPosition.FromVector3(end, PositionMergeTolerance),
                start,
                end));
        }
        return segments;
    }

    private static List<RiverPath> TracePaths(IReadOnlyList<RiverSegment> segments)
    {
        // Maps each endpoint key to the indices of the segments touching it. Its count is the
        // key's degree: 1 for a dead end, 2 for a pass-through, more for a junction.
        Dictionary<QuantizedPosition, List<int>> connected = new();
        foreach (RiverSegment segment in segments)
        {
            AddConnection(connected, segment.StartKey, segment.Index);
            AddConnection(connected, segment.EndKey, segment.Index);
        }

        HashSet<int> visited = [];
        List<RiverPath> paths = [];
        // Tracing starts from ends and junctions first, so open chains run from one such key to
        // the next instead of starting mid-chain.
        foreach (KeyValuePair<QuantizedPosition, List<int>> pair in connected.Where(pair => pair.Value.Count != 2))
        {
            foreach (int segmentIndex in pair.Value)
            {
                if (visited.Contains(segmentIndex))
                    continue;
                paths.Add(TracePath(pair.Key, segmentIndex, segments, connected, visited));
            }
        }

        // Segments still unvisited lie on loops where every key has degree 2; these are traced
        // from their own start key.
        foreach (RiverSegment segment in segments)
        {
            if (!visited.Contains(segment.Index))
                paths.Add(TracePath(segment.StartKey, segment.Index, segments, connected, visited));
        }
        return paths;
    }

    private static RiverPath TracePath(
        QuantizedPosition startKey,
        int firstSegmentIndex,
        IReadOnlyList<RiverSegment> segments,
        IReadOnlyDictionary<QuantizedPosition, List<int>> connected,
        ISet<int> visited)
    {
        List<Vector3> points = [];
        QuantizedPosition currentKey = startKey;
        int segmentIndex = firstSegmentIndex;
        bool closed = false;

        // Uses the first stored position for the key, which may differ slightly from this
        // segment's own endpoint.
        points.Add(PositionForKey(segments, startKey));

        while (!visited.Contains(segmentIndex))
        {
            visited.Add(segmentIndex);
            RiverSegment segment = segments[segmentIndex];
            // Walks the segment away from the key the walk currently stands on.
            QuantizedPosition oppositeKey = segment.StartKey.Equals(currentKey) ? segment.EndKey : segment.StartKey;
            points.Add(segment.StartKey.Equals(currentKey) ? segment.End : segment.Start);

            if (oppositeKey.Equals(startKey))
            {
                closed = true;
                break;
            }

            // Stops at a dead end or junction, so paths are split there and each branch becomes
            // its own path.
            if (!connected.TryGetValue(oppositeKey, out List<int>? nextSegments) || nextSegments.Count != 2)
                break;

            // Cast to int? so FirstOrDefault yields null rather than 0 when both neighbours are
            // visited, since 0 is a valid index.
            int? next = nextSegments.Where(index => !visited.Contains(index)).Cast<int?>().FirstOrDefault();
            if (next == null)
                break;

            currentKey = oppositeKey;
            segmentIndex = next.Value;
        }

        // Drops the repeated start point of a loop, because the ribbon itself wraps from the last
        // point back to the first.
        if (closed && points.Count > 1)
            points.RemoveAt(points.Count - 1);
        return new RiverPath(points, closed);
    }

    private static List<Vector3> Smooth(IReadOnlyList<Vector3> points)
    {
        // Two or fewer points are returned as a copy without smoothing.
        if (points.Count < 3)
            return points.ToList();

        List<Vector3> result = [];
        // End control points are clamped by repeating the first or last point. Closed paths are
        // smoothed like open ones, so their wrap segment stays straight.
        for (int index = 0; index < points.Count - 1; index++)
        {
            Vector3 p0 = points[Math.Max(0, index - 1)];
            Vector3 p1 = points[index];
            Vector3 p2 = points[index + 1];
            Vector3 p3 = points[Math.Min(points.Count - 1, index + 2)];
            for (int sample = 0; sample < CurveSamplesPerSegment; sample++)
            {
                float t = sample / (float)CurveSamplesPerSegment;
                result.Add(CatmullRom(p0, p1, p2, p3, t));
            }
        }
        result.Add(points[^1]);
        return result;
    }

    /// <summary>
    /// Uniform Catmull-Rom: at t = 0 the terms reduce to p1, and at t = 1 the coefficients of p0,
    /// p1 and p3 cancel, leaving p2, so the curve passes through each original point.
    /// </summary>
    private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        float t2 = t * t;
        float t3 = t2 * t;
        return 0.5f * (
            2f * p1 +
            (-p0 + p2) * t +
            (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
            (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
    }

    private static void AddRibbon(
        SurfaceTool tool,
        IReadOnlyList<Vector3> points,
        float width,
        float surfaceOffset,
        TerrainHeightSampler heightSampler,
        bool closed,
        ref int triangleCount)
    {
        // A closed path adds one more segment, from the last point back to the first.
        int segmentCount = closed ? points.Count : points.Count - 1;
        float halfWidth = width * 0.5f;
        float distance = 0f;

        for (int index = 0; index < segmentCount; index++)
        {
            int nextIndex = (index + 1) % points.Count;
            Vector3 a = points[index];
            Vector3 b = points[nextIndex];
            // Side offsets are computed per point, so a quad's end edge matches the next quad's
            // start edge and the ribbon has no gaps at bends.
            Vector3 side = GetSideways(points, index, closed) * halfWidth;
            Vector3 nextSide = GetSideways(points, nextIndex, closed) * halfWidth;
            // Narrow offsets used only for height sampling, so a wide river does not pick up
            // far-off bank heights.
            Vector3 waterCrossSectionSide = GetSideways(points, index, closed) * TerrainClearanceHalfWidth;
            Vector3 nextWaterCrossSectionSide = GetSideways(points, nextIndex, closed) * TerrainClearanceHalfWidth;
            float length = a.DistanceTo(b);
            float startHeight = GetCrossSectionHeight(a, waterCrossSectionSide, surfaceOffset, heightSampler);
            float endHeight = GetCrossSectionHeight(b, nextWaterCrossSectionSide, surfaceOffset, heightSampler);

            // Two triangles per quad. U is 0 on the minus side and 1 on the plus side, and V is
            // the distance travelled along the path, so texture repeats with length.
            AddVertex(tool, a - side, new Vector2(0f, distance), startHeight);
            AddVertex(tool, b + nextSide, new Vector2(1f, distance + length), endHeight);
            AddVertex(tool, a + side, new Vector2(1f, distance), startHeight);

            AddVertex(tool, a - side, new Vector2(0f, distance), startHeight);
            AddVertex(tool, b - nextSide, new Vector2(0f, distance + length), endHeight);
            AddVertex(tool, b + nextSide, new Vector2(1f, distance + length), endHeight);
            triangleCount += 2;
            distance += length;
        }
    }

    /// <summary>
    /// Central-difference tangent in XZ. Ends of open paths use a one-sided difference, while
    /// closed paths wrap around. The result is rotated a quarter turn, e.g. a tangent along +X
    /// gives +Z. Near-zero tangents fall back to Vector3.Right.
    /// </summary>
    private static Vector3 GetSideways(IReadOnlyList<Vector3> points, int index, bool closed)
    {
        Vector3 before = index == 0
            ? closed ? points[^1] : points[0]
            : points[index - 1];
        Vector3 after = index == points.Count - 1
            ? closed ? points[0] : points[^1]
            : points[index + 1];
        Vector3 tangent = after - before;
        tangent.Y = 0f;

        if (tangent.LengthSquared() < 0.0001f)
            return Vector3.Right;

        tangent = tangent.Normalized();
        return new Vector3(-tangent.Z, 0f, tangent.X);
    }

    private static void AddDisc(
        SurfaceTool tool,
        Vector3 centre,
        float radius,
        float surfaceOffset,
        TerrainHeightSampler heightSampler,
        ref int triangleCount)
    {
        // The whole disc sits at one height, sampled on a ring of the clearance half-width rather
        // than the disc radius.
        float centreHeight = GetDiscHeight(centre, TerrainClearanceHalfWidth, surfaceOffset, heightSampler);
        for (int index = 0; index < CapSegments; index++)
        {
            float angle0 = Mathf.Tau * index / CapSegments;
            float angle1 = Mathf.Tau * (index + 1) / CapSegments;
            AddVertex(tool, centre, new Vector2(0.5f, 0.5f), centreHeight);
            AddVertex(tool, centre + new Vector3(Mathf.Cos(angle0) * radius, 0f, Mathf.Sin(angle0) * radius), Vector2.Zero, centreHeight);
            AddVertex(tool, centre + new Vector3(Mathf.Cos(angle1) * radius, 0f, Mathf.Sin(angle1) * radius), new Vector2(1f, 1f), centreHeight);
            triangleCount++;
        }
    }

    /// <summary>
    /// Lifts the surface to the highest of the centre and the two side samples, then passes it
    /// through bridge clearance.
    /// </summary>
    private static float GetCrossSectionHeight(Vector3 centre, Vector3 side, float surfaceOffset, TerrainHeightSampler heightSampler)
    {
        float ordinaryCentreHeight = heightSampler.GetHeight(centre);
        float raisedSurfaceHeight = Mathf.Max(
            ordinaryCentreHeight,
            Mathf.Max(heightSampler.GetHeight(centre - side), heightSampler.GetHeight(centre + side)));
        return ApplyBridgeClearance(
            centre,
            raisedSurfaceHeight + surfaceOffset,
            ordinaryCentreHeight + surfaceOffset,
            surfaceOffset,
            heightSampler);
    }

    /// <summary>
    /// Same as the cross-section height, but the highest point is taken from the centre and 12 rim
    /// samples.
    /// </summary>
    private static float GetDiscHeight(Vector3 centre, float radius, float surfaceOffset, TerrainHeightSampler heightSampler)
    {
        float ordinaryCentreHeight = heightSampler.GetHeight(centre);
        float height = ordinaryCentreHeight;
        for (int index = 0; index < CapSegments; index++)
        {
            float angle = Mathf.Tau * index / CapSegments;
            Vector3 sample = centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            height = Mathf.Max(height, heightSampler.GetHeight(sample));
        }
        return ApplyBridgeClearance(
            centre,
            height + surfaceOffset,
            ordinaryCentreHeight + surfaceOffset,
            surfaceOffset,
            heightSampler);
    }

    private static float ApplyBridgeClearance(
        Vector3 centre,
        float raisedSurfaceHeight,
        float ordinaryCentreHeight,
        float surfaceOffset,
        TerrainHeightSampler heightSampler)
    {
        // raisedAmount is how far the ordinary offset centre sits above the river surface. For
        // example, with ordinary 3, river 2 and raised 3.5, raisedAmount is 1 and the result is
        // Min(2.5, 2) = 2. At or below the surface, the raised height is returned unchanged.
        float riverSurface = heightSampler.GetRiverSurfaceHeight(centre, surfaceOffset);
        float raisedAmount = ordinaryCentreHeight - riverSurface;
        if (raisedAmount <= 0.0001f)
            return raisedSurfaceHeight;

        // Keep water on the graph surface across bridge seams without changing ordinary banks.
        return Mathf.Min(raisedSurfaceHeight - raisedAmount, riverSurface);
    }

    /// <summary>
    /// Keys appearing in more than two endpoint entries; the position is the first stored one for
    /// the key.
    /// </summary>
    private static IEnumerable<Vector3> GetJunctionPositions(IReadOnlyList<RiverSegment> segments)
    {
        return segments
            .SelectMany(segment => new[] { (segment.StartKey, segment.Start), (segment.EndKey, segment.End) })
            .GroupBy(value => value.Item1)
            .Where(group => group.Count() > 2)
            .Select(group => group.First().Item2);
    }

    /// <summary>
    /// Keys with exactly one endpoint entry, i.e. dead ends of open paths.
    /// </summary>
    private static IEnumerable<Vector3> GetTerminalPositions(IReadOnlyList<RiverSegment> segments)
    {
        return segments
            .SelectMany(segment => new[] { (segment.StartKey, segment.Start), (segment.EndKey, segment.End) })
            .GroupBy(value => value.Item1)
            .Where(group => group.Count() == 1)
            .Select(group => group.First().Item2);
    }

    /// <summary>
    /// Linear scan returning the first matching endpoint. TracePath only passes keys taken from
    /// segments, so the Vector3.Zero fallback is not reached from there.
    /// </summary>
    private static Vector3 PositionForKey(IReadOnlyList<RiverSegment> segments, QuantizedPosition key)
    {
        foreach (RiverSegment segment in segments)
        {
            if (segment.StartKey.Equals(key))
                return segment.Start;
            if (segment.EndKey.Equals(key))
                return segment.End;
        }
        return Vector3.Zero;
    }

    private static void AddConnection(IDictionary<QuantizedPosition, List<int>> connected, QuantizedPosition key, int segmentIndex)
    {
        if (!connected.TryGetValue(key, out List<int>? values))
        {
            values = [];
            connected[key] = values;
        }
        values.Add(segmentIndex);
    }

    private static void AddVertex(SurfaceTool tool, Vector3 position, Vector2 uv, float surfaceHeight)
    {
        // Overrides the flattened Y with the computed water height. Every vertex gets an Up normal
        // before it is added.
        position.Y = surfaceHeight;
        tool.SetNormal(Vector3.Up);
        tool.SetUV(uv);
        tool.AddVertex(position);
    }

    private readonly record struct RiverSegment(int Index, QuantizedPosition StartKey, QuantizedPosition EndKey, Vector3 Start, Vector3 End);

    private sealed record RiverPath(List<Vector3> Points, bool IsClosed);

    /// <summary>
    /// Y is always 0 here because BuildSegments flattens positions before they are quantized.
    /// </summary>
    private readonly record struct QuantizedPosition(int X, int Y, int Z)
    {
        public static QuantizedPosition FromVector3(Vector3 position, float tolerance) =>
            new(
                Mathf.RoundToInt(position.X / tolerance),
                Mathf.RoundToInt(position.Y / tolerance),
                Mathf.RoundToInt(position.Z / tolerance));
    }
}
