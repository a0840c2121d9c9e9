using Godot;

namespace ValteBex.Rendering;

/// Position, direction and sideways axis at a point along a track, together with the
/// distance along the track at which the point lies.
public readonly record struct TrackSample(
    Vector3 Position,
    Vector3 Direction,
    Vector3 Sideways,
    float Distance);
