/*
 * Declares the Godot signals this partial WorldView raises for hex selection, dragging, drag end
 * and cancel, plus a small record pairing a map edge with two points.
 */
using Godot;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.World;

public partial class WorldView
{
    [Signal]
    public delegate void HexSelectedEventHandler(int q, int r);

    [Signal]
    public delegate void HexDraggedEventHandler(int q, int r);

    [Signal]
    public delegate void HexDragFinishedEventHandler();

    [Signal]
    public delegate void CancelRequestedEventHandler();

    /// <summary>
    /// Record struct, so two segments compare equal when their edge and both endpoints match.
    /// </summary>
    private readonly record struct RiverRenderSegment(MapEdge Edge, Vector2 A, Vector2 B);
}
