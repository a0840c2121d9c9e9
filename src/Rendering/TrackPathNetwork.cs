/*
 * Holds a track topology together with the paths built from it.
 */
using Godot;
using ValteBex.Map;
using System.Collections.Generic;

namespace ValteBex.Rendering;

public sealed class TrackPathNetwork
{
    public required TrackTopology Topology { get; init; }
    public required IReadOnlyList<TrackPath> Paths { get; init; }
}
