/*
 * Rounds the corners of a track polyline into circular arcs for rendering. Smooth chooses a
 * wrapping walk for closed paths or an end-preserving walk for open ones. Each walk feeds
 * consecutive point triples to AddSmoothedCorner, which appends an entry point, arc points and an
 * exit point to one shared output list. AddPointIfDistinct guards every append, so points within
 * 0.001 of the previous one collapse. Turn angles are measured in the XZ plane only, and height
 * along an arc is interpolated linearly from entry to exit.
 */
using Godot;
using System.Collections.Generic;
using System;

namespace ValteBex.Rendering;

public static class TrackPathSmoother
{
    private const float DefaultCornerDistance = 0.34f;
    private const int DefaultCurveSegments = 6;

    public static SmoothedTrackPath Smooth(
        TrackPath path,
        float cornerDistance = DefaultCornerDistance,
        int curveSegments = DefaultCurveSegments)
    {
        // With fewer than two points there is no corner to round, so the source points and edges
        // are passed through unchanged.
        if (path.Points.Count < 2)
        {
            return new SmoothedTrackPath
            {
                SourcePath = path,
                Points = path.Points,
                Edges = path.Edges
            };
        }

        List<Vector3> points = path.IsClosed
            ? SmoothClosedPath(path.Points, cornerDistance, curveSegments)
            : SmoothOpenPath(path.Points, cornerDistance, curveSegments);

        return new SmoothedTrackPath
        {
            SourcePath = path,
            Points = points.AsReadOnly(),
            Edges = path.Edges
        };
    }

    private static List<Vector3> SmoothOpenPath(
        IReadOnlyList<Vector3> points,
        float cornerDistance,
        int curveSegments)
    {
        var output = new List<Vector3>();
        // An open path keeps its exact first and last points; only the interior points become
        // arcs.
        output.Add(points[0]);

        for (int pointIndex = 1; pointIndex < points.Count - 1; pointIndex++)
        {
            AddSmoothedCorner(
                output,
                points[pointIndex - 1],
                points[pointIndex],
                points[pointIndex + 1],
                cornerDistance,
                curveSegments);
        }

        AddPointIfDistinct(output, points[^1]);
        return output;
    }

    private static List<Vector3> SmoothClosedPath(
        IReadOnlyList<Vector3> points,
        float cornerDistance,
        int curveSegments)
    {
        var output = new List<Vector3>();

        // A closed loop needs at least three points to have real corners, so shorter input is
        // copied as it is.
        if (points.Count < 3)
        {
            output.AddRange(points);
            return output;
        }

        for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
        {
            // Adding Count before the modulo keeps the index non-negative, so corner 0 uses the
            // last point as its predecessor.
            Vector3 previous = points[(pointIndex - 1 + points.Count) % points.Count];
            Vector3 corner = points[pointIndex];
            Vector3 next = points[(pointIndex + 1) % points.Count];

            AddSmoothedCorner(output, previous, corner, next, cornerDistance, curveSegments);
        }

        // Drops a final exit point that lands on the first entry point, so the loop does not
        // repeat its start.
        if (output.Count > 1 && output[0].DistanceSquaredTo(output[^1]) < 0.000001f)
        {
            output.RemoveAt(output.Count - 1);
        }

        return output;
    }

    private static void AddSmoothedCorner(
        List<Vector3> output,
        Vector3 previous,
        Vector3 corner,
        Vector3 next,
        float requestedCornerDistance,
        int curveSegments)
    {
        // Both legs are flattened to XZ so that slope never changes the measured turn or the
        // inset.
        Vector3 toCorner = corner - previous;
        Vector3 fromCorner = next - corner;
        toCorner.Y = 0f;
        fromCorner.Y = 0f;

        float toCornerLength = toCorner.Length();
        float fromCornerLength = fromCorner.Length();

        // A zero-length leg, such as a repeated point, has no heading, so the corner is kept as a
        // plain point.
        if (toCornerLength < 0.0001f || fromCornerLength < 0.0001f)
        {
            AddPointIfDistinct(output, corner);
            return;
        }

        Vector3 enter = toCorner / toCornerLength;
        Vector3 leave = fromCorner / fromCornerLength;
        float alignment = enter.Dot(leave);

        // A dot product above 0.999 means the legs are almost straight, so an arc would add only
        // noise.
        if (alignment > 0.999f)
        {
            AddPointIfDistinct(output, corner);
            return;
        }

        // Sharper turns need more inset; otherwise the inside radius duplicates
        // the turn heading and creates small back-steps in the centerline.
        float sharpness = alignment >= 0.25f
            ? 1f
            : Mathf.Lerp(1f, 2.15f, Mathf.Clamp((0.25f - alignment) / 1.25f, 0f, 1f));
        // The inset is capped at 45% of the shorter leg, so two corners sharing a leg use at most
        // 90% of it and their arcs cannot overlap. For example, with the default 0.34 and
        // alignment -0.5, sharpness is lerp(1, 2.15, 0.6) = 1.69, giving a request of 0.575. Legs
        // of 1.0 and 0.5 then cap the inset at 0.225.
        float cornerInset = Mathf.Min(requestedCornerDistance * sharpness, Mathf.Min(toCornerLength, fromCornerLength) * 0.45f);
        Vector3 entry = corner - enter * cornerInset;
        Vector3 exit = corner + leave * cornerInset;

        AddPointIfDistinct(output, entry);

        // This is the Y component of the cross product. Its sign gives the turn side, and Atan2
        // with the dot product gives a signed turn angle.
        float cross = enter.X * leave.Z - enter.Z * leave.X;
        float turn = Mathf.Atan2(cross, alignment);
        float angle = Mathf.Abs(turn);

        // A near-zero cross that got past the alignment test means an almost full reversal, where
        // no tangent circle fits, so the corner point follows the entry instead.
        if (angle < 0.0001f || Mathf.Abs(cross) < 0.0001f)
        {
            AddPointIfDistinct(output, corner);
            return;
        }

        // A circle tangent to both legs at distance cornerInset from the corner has radius inset /
        // tan(angle/2). For a 90° turn, tan 45° = 1, so the radius equals the inset.
        float radius = cornerInset / Mathf.Tan(angle * 0.5f);
        float rotationDirection = Mathf.Sign(cross);
        // The radial direction is perpendicular to enter and is flipped by the turn sign, so the
        // centre lies on the inside of the turn.
        Vector3 radialDirection = new Vector3(-enter.Z, 0f, enter.X) * rotationDirection;
        Vector3 centre = entry + radialDirection * radius;
        float startAngle = Mathf.Atan2(entry.Z - centre.Z, entry.X - centre.X);
        // The method uses curveSegments segments per 60° of turn, with a minimum of 2. With the
        // default 6 and a 90° turn, this gives ceil(9) = 9 segments, which is 8 interior arc
        // points between entry and exit.
        int segments = Math.Max(2, Mathf.CeilToInt(curveSegments * angle / (Mathf.Pi / 3f)));

        for (int segment = 1; segment < segments; segment++)
        {
            float t = segment / (float)segments;
            // Adding the signed turn sweeps around the centre in the turn direction, so at t = 1
            // the arc would reach the exit point, which is added separately.
            float segmentAngle = startAngle + turn * t;
            var point = new Vector3(
                centre.X + Mathf.Cos(segmentAngle) * radius,
                Mathf.Lerp(entry.Y, exit.Y, t),
                centre.Z + Mathf.Sin(segmentAngle) * radius
            );

            AddPointIfDistinct(output, point);
        }

        AddPointIfDistinct(output, exit);
    }

    private static void AddPointIfDistinct(ICollection<Vector3> points, Vector3 point)
    {
        // Deduplication applies only when the collection is a List; any other ICollection always
        // receives the point.
        if (points is List<Vector3> list && list.Count > 0
            && list[^1].DistanceSquaredTo(point) < 0.000001f)
        {
            return;
        }

        points.Add(point);
    }
}
