using System;
using Godot;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering
{
    /// <summary>
    /// Pure geometry constants and helpers for the hex grid the world map is
    /// built on.
    ///
    /// The value the codebase calls "<c>HexRadius</c>" is the hexagon's
    /// circumradius — the distance from a hex centre to any of its six vertices.
    ///
    /// Columns are indexed by Q along X (spacing 1.5 × radius) and rows by R
    /// along Z (spacing <see cref="CentreSpacing"/>); every odd column is
    /// shifted by half a row along Z.
    ///
    /// Coordinates lie on the X/Z world plane ("table" coordinates, Y = 0).
    /// </summary>
    public static class HexGeometry
    {
        /// <summary>
        /// Distance from a hex's centre to any one of its six vertices — the
        /// "radius" of the hexagon in the classic centre-to-vertex sense.
        /// </summary>
        public const float HexRadius = 1f;

        /// <summary>Distance between two adjacent centres in the same column (√3 × radius).</summary>
        public static readonly float CentreSpacing = Mathf.Sqrt(3f) * HexRadius;

        /// <summary>
        /// World-space centre of <paramref name="coordinate"/> on the table plane
        /// (X/Z; Y stays 0). Q is along X, R runs along Z, and each odd Q column
        /// is shifted half a row further along +Z.
        /// </summary>
        public static Vector3 Centre(HexCoordinate coordinate)
        {
            // The column step of 1.5 is 1.5 × HexRadius; it matches only while HexRadius is 1.
            float x = 1.5f * coordinate.Q;
            // Q & 1 is 1 for every odd column, negative ones too, since -1 & 1 is 1 in two's
            // complement. Example: (Q=1, R=0) gives z = √3 × 0.5 ≈ 0.866, and (Q=-1, R=0) gets the
            // same shift.
            float z = CentreSpacing * (coordinate.R + 0.5f * (coordinate.Q & 1));
            return new Vector3(x, 0f, z);
        }

        /// <summary>World-space centre of <paramref name="edge"/>'s first endpoint.</summary>
        public static Vector3 EdgeStart(MapEdge edge) => Centre(edge.A);

        /// <summary>World-space centre of <paramref name="edge"/>'s second endpoint.</summary>
        public static Vector3 EdgeEnd(MapEdge edge) => Centre(edge.B);

        /// <summary>
        /// World-space midpoint between the two hex centres <paramref name="edge"/> joins.
        /// </summary>
        public static Vector3 EdgeMidpoint(MapEdge edge) => (Centre(edge.A) + Centre(edge.B)) * 0.5f;

        /// <summary>
        /// Unit vector pointing from edge's <see cref="MapEdge.A"/> centre to its
        /// <see cref="MapEdge.B"/> centre on the table plane (Y component always
        /// 0), or zero when both centres coincide.
        /// </summary>
        public static Vector3 EdgeDirection(MapEdge edge)
        {
            Vector3 delta = Centre(edge.B) - Centre(edge.A);
            // Centres always have Y = 0, so this only keeps the result on the table plane.
            delta.Y = 0f;
            // This threshold is on squared length, so centres closer than 0.01 count as
            // coinciding, and a zero vector is returned instead of normalising a near-zero delta.
            if (delta.LengthSquared() < 0.0001f) return Vector3.Zero;
            return delta.Normalized();
        }

        /// <summary>Straight-line distance between the two hex centres this edge joins (table plane).</summary>
        public static float EdgeLength(MapEdge edge)
        {
            Vector3 delta = Centre(edge.B) - Centre(edge.A);
            delta.Y = 0f;
            return delta.Length();
        }

        /// <summary>
        /// Unit vector perpendicular to <see cref="EdgeDirection"/>, on the table
        /// plane.
        /// </summary>
        public static Vector3 EdgeSideways(MapEdge edge)
        {
            Vector3 toward = EdgeDirection(edge);
            // Turns the direction 90° on the X/Z plane: (x, z) becomes (-z, x). A zero direction
            // gives a zero sideways vector.
            return new Vector3(-toward.Z, 0f, toward.X);
        }

        /// <summary>
        /// World-space segment on the seam between the hexes at <see cref="MapEdge.A"/>
        /// and <see cref="MapEdge.B"/>: centred on the midpoint of the two centres,
        /// perpendicular to the centre-to-centre line and one hex radius long.
        ///
        /// <para>Returns false (with both outputs at their default) when the two
        /// centres coincide or are not exactly one <see cref="CentreSpacing"/> apart,
        /// i.e. when the two hexes are not neighbours.</para>
        /// </summary>
        public static bool TryGetSharedBoundary(MapEdge edge, out Vector3 boundaryStart, out Vector3 boundaryEnd)
        {
            Vector3 c1 = Centre(edge.A);
            Vector3 c2 = Centre(edge.B);
            Vector3 delta = c2 - c1;
            delta.Y = 0f;
            if (delta.LengthSquared() < 0.0001f)
            {
                boundaryStart = default;
                boundaryEnd = default;
                return false;
            }

            // Neighbouring hexes are exactly CentreSpacing = √3 * HexRadius apart.
            float expectedCentreSpacing = Mathf.Sqrt(3f) * HexRadius;
            // Every true neighbour sits exactly √3 away, including diagonal ones: dx = 1.5 and dz
            // = ±√3/2 give √(2.25 + 0.75) = √3. The 0.01 tolerance absorbs float error, and any
            // farther pair is rejected.
            if (Mathf.Abs(delta.Length() - expectedCentreSpacing) > 0.01f)
            {
                boundaryStart = default;
                boundaryEnd = default;
                return false;
            }

            Vector3 toward = delta.Normalized();
            Vector3 midpoint = (c1 + c2) * 0.5f;
            // This is the same 90° turn as EdgeSideways, so the seam lies across the
            // centre-to-centre line.
            Vector3 sideways = new Vector3(-toward.Z, 0f, toward.X);

            // Half of a hexagon side (side length = HexRadius).
            float halfEdgeWidth = 0.5f;
            // With a side of 1, the seam runs 0.5 to either side of the midpoint. This value must
            // change together with HexRadius.
            boundaryStart = midpoint - sideways * halfEdgeWidth;
            boundaryEnd = midpoint + sideways * halfEdgeWidth;
            return true;
        }

        /// <summary>
        /// Projects a 3D world position onto the table plane as a 2D point — the X/Z
        /// components.
        /// </summary>
        public static Vector2 ToHorizontal(Vector3 position)
        {
            return new Vector2(position.X, position.Z);
        }

        /// <summary>
        /// Closest point to <paramref name="point"/> on the 2D segment
        /// <paramref name="segmentStart"/>–<paramref name="segmentEnd"/>, clamped so the
        /// result never lies outside the segment's endpoints (degenerating to
        /// <paramref name="segmentStart"/> for a zero-length segment).
        /// </summary>
        public static Vector2 NearestPointOnSegment(Vector2 point, Vector2 segmentStart, Vector2 segmentEnd)
        {
            Vector2 segment = segmentEnd - segmentStart;
            float lengthSquared = segment.LengthSquared();
            // For a segment shorter than 0.01, the projection below would divide by nearly zero,
            // so segmentStart is returned instead.
            if (lengthSquared < 0.0001f) return segmentStart;

            // t is the projection's fraction along the segment. Example: a point (1, 5) on the
            // segment (0,0)–(2,0) gives t = 2 / 4 = 0.5.
            float t = (point - segmentStart).Dot(segment) / lengthSquared;
            // Clamping keeps the result between the endpoints, so a point beyond an end measures
            // to that end.
            t = Mathf.Clamp(t, 0f, 1f);
            return segmentStart + segment * t;
        }

        /// <summary>
        /// Shortest distance from <paramref name="point"/> to the 2D segment
        /// <paramref name="segmentStart"/>–<paramref name="segmentEnd"/> (see
        /// <see cref="NearestPointOnSegment"/>).
        /// </summary>
        public static float DistanceToSegment(Vector2 point, Vector2 segmentStart, Vector2 segmentEnd)
        {
            Vector2 nearest = NearestPointOnSegment(point, segmentStart, segmentEnd);
            return point.DistanceTo(nearest);
        }
    }
}
