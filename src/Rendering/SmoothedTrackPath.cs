/*
 * Holds a smoothed point list for a source TrackPath with its map edges, per-end taper flags and
 * insets, and a lazily cached total length that includes the closing segment when the source path
 * is closed.
 */
using Godot;
using ValteBex.Map;
using System.Collections.Generic;

namespace ValteBex.Rendering;

public sealed class SmoothedTrackPath
{
    /// <summary>
    /// Cached result of Length, filled on first read; Points is init-only, so the list reference
    /// stays fixed.
    /// </summary>
    private float? _length;

    public required TrackPath SourcePath { get; init; }

    public required IReadOnlyList<Vector3> Points { get; init; }

    public required IReadOnlyList<MapEdge> Edges { get; init; }

    public bool TaperStart { get; set; } = true;
    public bool TaperEnd { get; set; } = true;

    public float StartInset { get; set; }

    public float EndInset { get; set; }

    public bool IsClosed => SourcePath.IsClosed;

    public float Length
    {
        get
        {
            if (_length is { } cached) return cached;
            // A single point or an empty list has length 0, and that result is not cached.
            if (Points.Count < 2) return 0f;
            var total = 0f;
            for (var i = 0; i < Points.Count - 1; i++)
                total += Points[i].DistanceTo(Points[i + 1]);
            if (IsClosed)
                total += Points[^1].DistanceTo(Points[0]);
            _length = total;
            return total;
        }
    }
}
