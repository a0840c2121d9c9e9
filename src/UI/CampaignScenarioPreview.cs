/*
 * Renders a pannable, zoomable minimap of a world's hex grid for a chosen starting year. SetWorld
 * stores the world and year and resets the view, and _GuiInput turns wheel and drag input into
 * changes to _zoom and _pan, each of which queues a redraw. _Draw fits all hex centres into the
 * control, paints the hexes that are not hidden, and outlines the border between context and
 * non-context hexes. It then draws markers and labels for the locations that IsOpenAtStart admits
 * for the stored year.
 */
using Godot;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.UI;

public partial class CampaignScenarioPreview : Control
{
    private World.World? _world;
    /// <summary>
    /// Pixel offset added to the drawing origin. Drag motion adds to it, and ResetView or zooming
    /// back to 1 clears it.
    /// </summary>
    private Vector2 _pan;
    private bool _isPanning;
    private int _startingYear = 1820;
    /// <summary>
    /// Multiplier on the fit-to-control scale, which SetZoom keeps between 1 and 5.
    /// </summary>
    private float _zoom = 1f;

    public CampaignScenarioPreview()
    {
		CustomMinimumSize = new Vector2(360, 220);
		MouseFilter = MouseFilterEnum.Stop;
		ClipContents = true;
	}

	public void SetWorld(World.World world, int startingYear = 1820)
    {
        _world = world;
        _startingYear = startingYear;
        ResetView();
        QueueRedraw();
    }

    public void ZoomIn() => SetZoom(_zoom * 1.35f);
    public void ZoomOut() => SetZoom(_zoom / 1.35f);

    public void ResetView()
    {
        _zoom = 1f;
        _pan = Vector2.Zero;
        QueueRedraw();
    }

	public override void _GuiInput(InputEvent inputEvent)
	{
		if (inputEvent is InputEventMouseButton mouse)
		{
			if (mouse.ButtonIndex == MouseButton.WheelUp && mouse.Pressed)
			{
				ZoomIn();
				AcceptEvent();
			}
			else if (mouse.ButtonIndex == MouseButton.WheelDown && mouse.Pressed)
			{
				ZoomOut();
				AcceptEvent();
			}
			else if (mouse.ButtonIndex is MouseButton.Left or MouseButton.Middle)
			{
				// A press starts a drag and the release ends it, so panning lasts only while the
				// left or middle button is held.
				_isPanning = mouse.Pressed;
				AcceptEvent();
			}
		}
		else if (inputEvent is InputEventMouseMotion motion && _isPanning)
		{
			_pan += motion.Relative;
			QueueRedraw();
			AcceptEvent();
		}
	}

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), GameTheme.SurfaceInset);
        if (_world is null || _world.Hexes.Count == 0) return;
        // Positions are in hex-radius units and keyed by coordinate, so edges and cities can look
        // up their hex centre.
        var points = _world.Hexes.Keys.ToDictionary(coordinate => coordinate, HexPoint);
        var minimum = new Vector2(points.Values.Min(point => point.X), points.Values.Min(point => point.Y));
        var maximum = new Vector2(points.Values.Max(point => point.X), points.Values.Max(point => point.Y));
        // Adding 2 leaves one radius of room on each side, because the points are hex centres and
        // each hex reaches one unit past its centre.
        var span = maximum - minimum + new Vector2(2, 2);
        // Fits the span into the control minus 24 px of padding, using the tighter axis. For
        // example, points spanning x 0..3 and y 0..2.598 give a span of (5, 4.598); at 360x220
        // that is min(67.2, 42.6), so 42.6 px per unit before zoom.
        var scale = Math.Min((Size.X - 24) / span.X, (Size.Y - 24) / span.Y) * _zoom;
        // Centres the scaled span, shifts by one unit to undo the margin added to the span, moves
        // the minimum point to that corner, then applies the pan.
        var origin = (Size - span * scale) / 2 + new Vector2(scale, scale) - minimum * scale + _pan;

        foreach (var hex in _world.Hexes.Values.Where(candidate => !candidate.IsScenarioHidden))
        {
            var centre = origin + points[hex.Coordinate] * scale;
            var colour = TerrainColor(hex.Terrain);
            if (hex.IsContext)
            {
                // Context hexes are blended 56% toward grey and then darkened, so the playable
                // area stands out from them.
                var muted = colour.Lerp(new Color("#626865"), 0.56f);
                colour = muted.Darkened(0.08f);
            }
            // Drawing at 0.98 of the radius leaves a thin gap between neighbouring hexes.
            DrawColoredPolygon(HexPoints(centre, scale * 0.98f), colour);
        }
        // Only edges between a context hex and a non-context hex are drawn. Both endpoints must
        // exist in Hexes, or the indexer throws.
        foreach (var edge in _world.Edges.Where(candidate => _world.Hexes[candidate.A].IsContext != _world.Hexes[candidate.B].IsContext))
        {
            var points1 = HexPoints(origin + points[edge.A] * scale, scale * 0.98f);
            var edgeIndex = GetEdgeIndex(edge.A, edge.B);
            // A wide dark stroke under a narrower brass one gives the boundary an outline. Both
            // widths have pixel minimums so the line stays visible at small scales.
            DrawLine(points1[edgeIndex], points1[(edgeIndex + 1) % 6], new Color("#171A1A"), Math.Max(2, scale * 0.20f), true);
            DrawLine(points1[edgeIndex], points1[(edgeIndex + 1) % 6], GameTheme.BrassBright, Math.Max(0.8f, scale * 0.08f), true);
        }

        var locations = _world.Cities
            .Where(IsOpenAtStart)
            .OrderBy(city => city.Role == EconomicRole.City)
            .ToList();
        // Draw every location open at the start; capitals come last so their
        // markers sit on top of the others.
        foreach (var city in locations)
        {
            var centre = origin + points[city.Location] * scale;
            DrawLocationMarker(city, centre, scale);
        }

        // Capitals are always labelled; other locations are labelled only once
        // the preview has been zoomed in.
        foreach (var city in locations)
        {
            // One ZoomIn gives 1.35, which is below the 1.65 threshold; a second gives about 1.82,
            // so non-capital labels appear after two zoom steps.
            if (city.Role != EconomicRole.City && _zoom < 1.65f) continue;
            var centre = origin + points[city.Location] * scale;
            DrawLocationLabel(city, centre);
        }
    }

    private bool IsOpenAtStart(City city)
    {
        // A location that is not yet available by the starting year is excluded whatever its role.
        // With no world set, nothing is open.
        if (_world is null || city.AvailableFromYear > _startingYear) return false;
        if (city.Role == EconomicRole.City) return true;
        // Non-capitals also wait for the first factory that shares their hex. If there is no such
        // factory, they count as open.
        var factory = _world.Factories.FirstOrDefault(candidate => candidate.Location == city.Location);
        return factory is null || factory.AvailableFromYear <= _startingYear;
    }

    private void DrawLocationLabel(City city, Vector2 centre)
    {
        bool isCapital = city.Role == EconomicRole.City;
        Font font = isCapital ? GameTheme.BodySemiboldFont : GameTheme.BodyFont;
        int fontSize = isCapital ? 12 : 11;
        string text = Localization.GameLocalization.DomainText(city.Name);
        Vector2 textSize = font.GetStringSize(text, HorizontalAlignment.Left, -1f, fontSize);

        Vector2 position = centre + new Vector2(6, -5);
        // The clamps keep the label at least 4 px inside the control. Max stops the upper bound
        // from falling below the lower bound when the text is wider or taller than the control.
        position.X = Mathf.Clamp(position.X, 4f, Mathf.Max(4f, Size.X - textSize.X - 4));
        // Y is the text baseline, so the lower bound leaves the text height plus 4 px above it.
        position.Y = Mathf.Clamp(position.Y, textSize.Y + 4, Mathf.Max(textSize.Y + 4, Size.Y - 4));

        // The outline is drawn first so the coloured text sits on top of it.
        DrawStringOutline(font, position, text, HorizontalAlignment.Left, -1f, fontSize, 2,
            new Color("#101416"));
        DrawString(font, position, text, HorizontalAlignment.Left, -1f, fontSize,
            isCapital ? GameTheme.BrassBright : GameTheme.Text);
    }


    private void DrawLocationMarker(City city, Vector2 centre, float scale)
    {
        // The radius has a 3.5 px floor so markers stay visible when the map is scaled down.
        float radius = Math.Max(3.5f, scale * 0.29f);
        if (city.Role == EconomicRole.City)
        {
            // Capitals get a dark disc with a brass ring and return before the square marker is
            // drawn.
            DrawCircle(centre, radius * 0.72f, new Color("#090B0C"));
            DrawArc(centre, radius, 0, Mathf.Tau, 16, GameTheme.BrassBright, 1.5f, true);
            return;
        }

        Color fill = city.Role switch
        {
            EconomicRole.Port => new Color("#252A2C"),
            EconomicRole.City => new Color("#A2ADB3"),
            EconomicRole.Industrial => new Color("#8D6532"),
            _ => new Color("#C76F45")
        };
        // A square with sides 1.56 times the radius, centred on the hex. It is filled dark, inset
        // 1.5 px with the role colour, then outlined in brass.
        var rect = new Rect2(centre - Vector2.One * radius * 0.78f, Vector2.One * radius * 1.56f);
        DrawRect(rect, new Color("#090B0C"));
        DrawRect(rect.Grow(-1.5f), fill);
        DrawRect(rect, GameTheme.BrassBright, false, 1.2f, true);
    }

    private void SetZoom(float zoom)
    {
        _zoom = Math.Clamp(zoom, 1f, 5f);
        // At zoom 1 the map already fits the control, so any pan is discarded. The tolerance
        // absorbs rounding left over after zooming in and back out.
        if (_zoom <= 1.001f) _pan = Vector2.Zero;
        QueueRedraw();
    }

    private static Vector2 HexPoint(HexCoordinate coordinate)
    {
        // Offset layout in hex-radius units: columns are 1.5 apart, rows are √3 apart, and odd
        // columns are shifted down half a row.
        float x = 1.5f * coordinate.Q;
        float y = 1.732f * (coordinate.R + 0.5f * (coordinate.Q % 2));
        return new Vector2(x, y);
    }

    /// <summary>
    /// Vertex i sits at 60·i degrees. Because Godot's y axis points down, vertex 0 is east and the
    /// indices run clockwise, so edge i (vertex i to i+1) is 0 lower-right, 1 bottom, 2 lower-left,
    /// 3 upper-left, 4 top and 5 upper-right.
    /// </summary>
    private static Vector2[] HexPoints(Vector2 centre, float radius)
        => Enumerable.Range(0, 6).Select(index => centre + Vector2.FromAngle(Mathf.DegToRad(index * 60)) * radius).ToArray();

    private static int GetEdgeIndex(HexCoordinate a, HexCoordinate b)
    {
        int deltaQ = b.Q - a.Q;
        int deltaR = b.R - a.R;
        bool oddColumn = a.Q % 2 != 0;
        // Maps the neighbour offset to the side of a's hex it lies on. Column parity matters
        // because odd columns sit half a row lower: (1, 0) from an even column is the lower-right
        // side (0), but from an odd column it is the upper-right side (5).
        return (deltaQ, deltaR) switch
        {
            (1, -1) when !oddColumn => 5,
            (1, 0) => oddColumn ? 5 : 0,
            (1, 1) when oddColumn => 0,
            (0, 1) => 1,
            (-1, 0) => oddColumn ? 3 : 2,
            (-1, 1) when oddColumn => 2,
            (-1, -1) when !oddColumn => 3,
            (0, -1) => 4,
            _ => throw new InvalidOperationException("Preview edge endpoints are not adjacent.")
        };
    }

    /// <summary>
    /// Terrain types not listed here fall back to a light green.
    /// </summary>
    private static Color TerrainColor(TerrainType terrain) => terrain switch
    {
        TerrainType.Plains => new Color("#87A45E"),
        TerrainType.Forest => new Color("#2E5A40"),
        TerrainType.Hills => new Color("#526747"),
        TerrainType.Mountains => new Color("#70797E"),
        TerrainType.Water => new Color("#3D82AD"),
        TerrainType.Marsh => new Color("#59683D"),
        _ => new Color("#8FB56D")
    };
}
