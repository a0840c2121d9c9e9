/*
 * Draws a route preview over the map: each edge is stroked as a dark outline with a coloured core,
 * both route ends get dots, and a valid route's cost is printed beside the mouse. Callers push
 * state through SetPreview, SetCamera and SetMousePosition, which store values and queue a redraw
 * when something changed. _Draw then reads that shared state, mapping hex coordinates to world
 * positions with an offset layout and then to screen positions with zoom and pan.
 */
using System.Linq;
using Godot;
using ValteBex.Map;
using ValteBex.UI;
using ValteBex.World;

public partial class TrackRoutePreviewOverlay : Control
{
    private const float HexSize = 14f;
    /// <summary>
    /// 1.732 approximates the square root of 3, so rows are spaced about 24.25 units apart for a
    /// hex size of 14.
    /// </summary>
    private const float HexHeight = HexSize * 1.732f;

    private System.Collections.Generic.List<MapEdge> _edges = new();
    private decimal? _cost;
    private bool _valid;
    private bool _affordable = true;
    private float _zoom = 1f;
    private Vector2 _pan = new(40f, 40f);
    private Vector2 _mousePosition;

    public override void _Ready()
    {
        // Ignore lets mouse events pass through to the controls beneath the overlay.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void SetPreview(
        System.Collections.Generic.IEnumerable<MapEdge> edges,
        decimal? cost,
        bool valid,
        bool affordable
    )
    {
        var edgeList = edges.ToList();
        // The edge comparison is by Id and in order, so the same edges in a different order still
        // count as a change and trigger a redraw.
        if (
            _cost == cost
            && _valid == valid
            && _affordable == affordable
            && _edges.Count == edgeList.Count
            && _edges.Select(edge => edge.Id).SequenceEqual(edgeList.Select(edge => edge.Id))
        )
            return;

        _edges = edgeList;
        _cost = cost;
        _valid = valid;
        _affordable = affordable;
        QueueRedraw();
    }

    public void SetCamera(float zoom, Vector2 pan)
    {
        if (Mathf.IsEqualApprox(_zoom, zoom) && _pan.IsEqualApprox(pan))
            return;

        _zoom = zoom;
        _pan = pan;
        QueueRedraw();
    }

    public void SetMousePosition(Vector2 position)
    {
        _mousePosition = position;
        // A redraw is queued while a preview is held, because the cost label follows the mouse.
        if (_edges.Count > 0 || _cost is not null)
            QueueRedraw();
    }

    public override void _Draw()
    {
        if (_edges.Count == 0)
            return;

        // Invalid routes take the danger colour, valid but unaffordable ones a red, and affordable
        // ones brass.
        var lineColour = !_valid ? GameTheme.Danger :
            _affordable ? GameTheme.BrassBright : new Color("#FF665E");
        // Widths scale with zoom but stay within bounds: at zoom 2, 7 × 2 = 14 is clamped to 10.
        var lineWidth = Mathf.Clamp(7f * _zoom, 5f, 10f);
        var innerWidth = Mathf.Clamp(3.5f * _zoom, 2.5f, 5f);

        foreach (var edge in _edges)
        {
            var a = WorldToScreen(HexToWorld(edge.A));
            var b = WorldToScreen(HexToWorld(edge.B));
            DrawLine(a, b, new Color(0.02f, 0.025f, 0.03f, 0.92f), lineWidth, true);
            DrawLine(a, b, lineColour, innerWidth, true);
        }

        var (start, end) = GetRouteEndpoints();
        var endpointRadius = Mathf.Clamp(4f * _zoom, 3f, 6f);
        DrawCircle(WorldToScreen(HexToWorld(start)), endpointRadius, lineColour);
        DrawCircle(WorldToScreen(HexToWorld(end)), endpointRadius, lineColour);

        if (_valid && _cost is { } cost)
            DrawCost(cost, lineColour);
    }

    /// <summary>
    /// Route ends are the coordinates touched by exactly one edge, and a simple path has two of
    /// them. For loops or branches it falls back to the first edge's A and the last edge's B.
    /// </summary>
    private (HexCoordinate Start, HexCoordinate End) GetRouteEndpoints()
    {
        var counts = new System.Collections.Generic.Dictionary<HexCoordinate, int>();
        foreach (var edge in _edges)
        {
            counts[edge.A] = counts.GetValueOrDefault(edge.A) + 1;
            counts[edge.B] = counts.GetValueOrDefault(edge.B) + 1;
        }

        var endpoints = counts.Where(pair => pair.Value == 1).Select(pair => pair.Key).Take(2).ToList();
        if (endpoints.Count != 2)
            return (_edges[0].A, _edges[^1].B);

        return (endpoints[0], endpoints[1]);
    }

    private void DrawCost(decimal cost, Color colour)
    {
        // "C0" formats the cost as currency with no decimal places, using the current culture.
        var text = cost.ToString("C0");
        var position = _mousePosition + new Vector2(16f, 20f);
        // This black copy is offset by one pixel and drawn first, so it sits as a shadow under the
        // coloured text.
        DrawString(
            ThemeDB.FallbackFont,
            position + new Vector2(1f, 1f),
            text,
            HorizontalAlignment.Left,
            -1f,
            14,
            Colors.Black
        );
        DrawString(
            ThemeDB.FallbackFont,
            position,
            text,
            HorizontalAlignment.Left,
            -1f,
            14,
            colour
        );
    }

    private Vector2 WorldToScreen(Vector2 worldPosition) => worldPosition * _zoom + _pan;

    /// <summary>
    /// Columns are 1.5 sizes apart, and odd columns shift down half a row: Q=1, R=0 maps to (21,
    /// 12.124).
    /// </summary>
    private static Vector2 HexToWorld(HexCoordinate coordinate) => new(
        coordinate.Q * HexSize * 1.5f,
        (coordinate.R + .5f * (coordinate.Q & 1)) * HexHeight
    );
}
