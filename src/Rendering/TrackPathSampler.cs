/*
 * Maps a distance along a smoothed path to a point and a horizontal direction. It does this with a
 * binary search over a per-path table of running segment distances. The table is built on the
 * first sample and kept in a weak table keyed by the path object, so the path's points must stay
 * unchanged after that.
 */
using Godot;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ValteBex.Rendering;

// Samples positions and directions by distance along a smoothed track path, either a closed
// loop (distance wraps) or an open path (distance is clamped).
//
// Segment tables are built once per path instance and cached by reference.
public static class TrackPathSampler
{
    /// <summary>
    /// Entries are keyed by object reference and last only as long as the path object is alive.
    /// </summary>
    private static readonly ConditionalWeakTable<SmoothedTrackPath, Samples> Cache = new();

    public static bool TrySample(
        SmoothedTrackPath path,
        float distance,
        out Vector3 position,
        out Vector3 direction)
    {
        position = Vector3.Zero;
        direction = Vector3.Forward;

        if (path.Points.Count < 2 || path.Length <= 0.0001f)
        {
            return false;
        }

        if (path.IsClosed)
        {
            // On a loop of length 10, a distance of 23 wraps to 3, and -3 becomes -3 + 10 = 7.
            distance %= path.Length;
            if (distance < 0.0f)
            {
                distance += path.Length;
            }
        }
        else
        {
            distance = Mathf.Clamp(distance, 0.0f, path.Length);
        }

        Segment[] segments = Cache.GetValue(path, static p => new Samples(p)).Segments;
        if (segments.Length == 0)
        {
            return false;
        }

        // Finds the first segment whose EndDistance is at least the distance. With ends 2, 5 and
        // 9, a distance of 5 picks index 1.
        int low = 0;
        int high = segments.Length - 1;
        while (low < high)
        {
            int middle = low + (high - low) / 2;
            if (distance <= segments[middle].EndDistance)
            {
                high = middle;
            }
            else
            {
                low = middle + 1;
            }
        }

        var segment = segments[low];
        if (distance > segment.EndDistance && !segment.IsLast)
        {
            return false;
        }

        // With StartDistance 5, length 4 and distance 7, t is 0.5. The clamp keeps the position on
        // the segment.
        float t = Mathf.Clamp((distance - segment.StartDistance) / segment.Length, 0.0f, 1.0f);
        position = segment.Start.Lerp(segment.End, t);
        direction = segment.Direction;
        return true;
    }

    private readonly record struct Segment(
        Vector3 Start,
        Vector3 End,
        Vector3 Direction,
        float Length,
        float StartDistance,
        float EndDistance,
        bool IsLast);

    private sealed class Samples
    {
        internal readonly Segment[] Segments;

        internal Samples(SmoothedTrackPath path)
        {
            var segments = new List<Segment>();
            float distance = 0.0f;
            // A closed path gets one extra segment from the last point back to the first, through
            // the modulo below.
            int segmentCount = path.IsClosed ? path.Points.Count : path.Points.Count - 1;

            for (int i = 0; i < segmentCount; i++)
            {
                Vector3 start = path.Points[i];
                Vector3 end = path.Points[(i + 1) % path.Points.Count];
                Vector3 delta = end - start;
                // Height is ignored, so lengths and directions are horizontal, while Start and End
                // keep their heights for the Lerp.
                delta.Y = 0.0f;
                float length = delta.Length();

                // Near-zero segments are skipped and do not add to the running distance.
                if (length <= 0.0001f)
                {
                    continue;
                }

                segments.Add(new Segment(start, end, delta / length, length, distance, distance + length, i == segmentCount - 1));
                distance += length;
            }

            Segments = segments.ToArray();
        }
    }
}
