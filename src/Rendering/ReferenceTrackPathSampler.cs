/*
 * Finds the position and heading at a given distance along a polyline, measuring distance on the
 * horizontal XZ plane only. Closed paths wrap the distance and open ones clamp it. Segments are
 * then walked in order, subtracting each horizontal span until the remainder falls inside one,
 * where the point is interpolated linearly.
 */
using Godot;
using System;

namespace ValteBex.Rendering;

internal static class ReferenceTrackPathSampler
{
    public static bool TrySample(SmoothedTrackPath path, float distance, out Vector3 position, out Vector3 direction)
    {
        position = default;
        direction = Vector3.Forward;

        if (path.Points.Count < 2)
            return false;

        float length = path.Length;
        if (length <= 0.0001f)
            return false;

        if (path.IsClosed)
        {
            // Wraps negatives too: length 100 and distance -30 gives -30 from %, then 70.
            distance %= length;
            if (distance < 0f)
                distance += length;
        }
        else
        {
            distance = Mathf.Clamp(distance, 0f, length);
        }

        float remaining = distance;
        int segmentCount = path.IsClosed ? path.Points.Count : path.Points.Count - 1;
        for (int i = 0; i < segmentCount; i++)
        {
            Vector3 a = path.Points[i];
            Vector3 b = path.Points[(i + 1) % path.Points.Count];
            Vector3 spanHorizontal = b - a;
            // Height is dropped, so span length and direction are horizontal, while the
            // interpolated position still keeps Y.
            spanHorizontal.Y = 0f;
            float spanLength = spanHorizontal.Length();
            if (spanLength <= 0.0001f)
                continue;

            // The last segment also takes any leftover distance, and clamping t keeps the point on
            // it.
            if (remaining <= spanLength || i == segmentCount - 1)
            {
                float t = Mathf.Clamp(remaining / spanLength, 0f, 1f);
                position = a.Lerp(b, t);
                direction = spanHorizontal / spanLength;
                return true;
            }

            remaining -= spanLength;
        }

        // Reached when no segment with horizontal length covers the distance, e.g. a degenerate
        // final span.
        return false;
    }
}
