/*
 * Draws a campaign run as a vertical survey map and turns mouse input over it into hover and
 * selection. SetRun stores the run and the selected id, and _Process keeps a wrapped animation
 * clock and redraws every frame while a run is shown. Each _Draw paints layers from back to front:
 * the backdrop, the chapter bands, the rail connections, the chapter labels and then the node
 * plaques. _Draw also rebuilds the id-to-rectangle table that _GuiInput later uses for hit
 * testing. Hit testing therefore always works against the layout of the most recent draw, and
 * finds nothing before the first draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Campaign;

namespace ValteBex.UI;

/// <summary>
/// Renders the branching campaign route map.
/// Stages run down the screen.
/// </summary>
public partial class CampaignMapView : Control
{
    /// <summary>
    /// Raised with the node id on a left-button press inside a node rectangle, after the view has
    /// stored that id as its own selection.
    /// </summary>
    [Signal] public delegate void NodeSelectedEventHandler(string nodeId);

    /// <summary>
    /// Layout constants in pixels: stage 1 sits at y 70, and each later stage sits 126 lower.
    /// </summary>
    private const float StageStartY = 70;
    private const float StageSpacing = 126f;
    /// <summary>
    /// Horizontal positions are laid out against this width and scaled up when the control is
    /// wider; the height never scales.
    /// </summary>
    private const float MapMinimumWidth = 1040;
    private const float MapHeight = 1335;
    /// <summary>
    /// Node id to on-screen rectangle, cleared and refilled at the start of every _Draw and read by
    /// _GuiInput and DrawNode.
    /// </summary>
    private readonly Dictionary<string, Rect2> _nodeRects = new();
    private RogueliteCampaignRun? _run;
    private string? _selectedNodeId;
    private string? _hoveredNodeId;
    /// <summary>
    /// Seconds of animation, wrapped into the range 0 to 10 by _Process; it drives the pulsing
    /// glows and the moving signal dot.
    /// </summary>
    private float _animationTime;

    /// <summary>
    /// Style class of one connection: Completed when the target is cleared, Open when the source is
    /// cleared and the target is available, Locked otherwise.
    /// </summary>
    private enum RouteState { Locked, Open, Completed }

    public CampaignMapView()
    {
        // Reserves the full map size so the control keeps at least the 1040 by 1335 drawing area
        // that the backdrop paints.
        CustomMinimumSize = new Vector2(MapMinimumWidth, MapHeight);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Stop makes the control receive and consume mouse events, so _GuiInput sees motion and
        // clicks over the map.
        MouseFilter = MouseFilterEnum.Stop;
        SetProcess(true);
        // When the pointer leaves the control, the hover is cleared; otherwise the last hovered
        // plaque would keep its highlight and hand cursor.
        MouseExited += () =>
        {
            _hoveredNodeId = null;
            MouseDefaultCursorShape = CursorShape.Arrow;
            QueueRedraw();
        };
    }

    public override void _Process(double delta)
    {
        // No redraw is queued when there is no run or the control is hidden, so an idle map costs
        // nothing per frame.
        if (_run == null || !IsVisibleInTree()) return;
        // PosMod keeps the clock small. For example, 9.98 plus 0.05 becomes 0.03.
        _animationTime = Mathf.PosMod(_animationTime + (float)delta, 10f);
        QueueRedraw();
    }

    /// <summary>
    /// Replaces the run and the selection and queues a redraw. The id is not checked against the
    /// run; an unknown id simply matches no node.
    /// </summary>
    public void SetRun(RogueliteCampaignRun run, string? selectedNodeId)
    {
        _run = run;
        _selectedNodeId = selectedNodeId;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Without a run nothing is drawn and _nodeRects keeps its previous contents.
        if (_run == null) return;
        _nodeRects.Clear();
        DrawMapBackdrop();
        DrawChapterBands();

        // Available ids are compared without regard to case here. Completion and selection checks
        // elsewhere use exact comparison.
        var available = _run.GetAvailableNodes().Select(n => n.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // All rectangles are built before any connection is drawn, because a connection reads its
        // target's rectangle and the target can come later in the node list.
        foreach (var node in _run.Nodes) _nodeRects[node.Id] = NodeRect(node);

        foreach (var node in _run.Nodes)
        {
            var from = _nodeRects[node.Id];
            foreach (var nextId in node.NextNodeIds)
            {
                var target = _run.Nodes.First(candidate => candidate.Id == nextId);
                var to = _nodeRects[nextId];
                // Example: a route from a cleared stage-3 node to an available stage-4 node is
                // Open, and it becomes Completed once the stage-4 node is cleared.
                var state = _run.CompletedNodeIds.Contains(nextId) ? RouteState.Completed :
                    _run.CompletedNodeIds.Contains(node.Id) && available.Contains(nextId) ? RouteState.Open : RouteState.Locked;
                // The rail runs from the bottom centre of the source plaque to the top centre of
                // the target. Its code reads like IR 03.2–04.1, which is two-digit stages and
                // one-based lanes.
                DrawRailConnection(new Vector2(from.GetCenter().X, from.End.Y - 1), new Vector2(to.GetCenter().X, to.Position.Y + 1), state,
                    node.Id == _selectedNodeId || nextId == _selectedNodeId, $"IR {node.Stage:00}.{node.Lane + 1}–{target.Stage:00}.{target.Lane + 1}");
            }
        }

        // Labels are drawn after the rails so their tabs cover them, and the nodes go last so the
        // plaques sit on top of everything.
        DrawChapterLabels();
        foreach (var node in _run.Nodes) DrawNode(node, available.Contains(node.Id));
    }

    public override void _GuiInput(InputEvent inputEvent)
    {
        // Motion only updates the hover and returns, so it never reaches the click handling below.
        if (inputEvent is InputEventMouseMotion motion)
        {
            // FirstOrDefault on the dictionary yields a pair with a null key when no rectangle
            // contains the point. When rectangles overlap, the first entry enumerated wins.
            var hovered = _nodeRects.FirstOrDefault(pair => pair.Value.HasPoint(motion.Position)).Key;
            hovered = string.IsNullOrWhiteSpace(hovered) ? null : hovered;
            // A redraw and cursor change happen only when the hovered id actually changes.
            if (_hoveredNodeId != hovered)
            {
                _hoveredNodeId = hovered;
                MouseDefaultCursorShape = hovered == null ? CursorShape.Arrow : CursorShape.PointingHand;
                QueueRedraw();
            }
            return;
        }
        // Only a left-button press selects. Releases, other buttons and wheel events fall through
        // unhandled.
        if (inputEvent is not InputEventMouseButton click || click.ButtonIndex != MouseButton.Left || !click.Pressed) return;
        var selected = _nodeRects.FirstOrDefault(pair => pair.Value.HasPoint(click.Position));
        // A click on empty map leaves the selection unchanged and does not accept the event, so it
        // can propagate.
        if (string.IsNullOrWhiteSpace(selected.Key)) return;
        _selectedNodeId = selected.Key;
        EmitSignal(SignalName.NodeSelected, selected.Key);
        QueueRedraw();
        // Accepting stops the click from reaching controls behind the map.
        AcceptEvent();
    }

    private Rect2 NodeRect(RogueliteCampaignNode node)
    {
        // Boss and shop plaques have fixed sizes. Other nodes on stage 1 or 9 get the wider 270 by
        // 88 plaque, and the rest are 230 by 80.
        var size = node.Type switch
        {
            RogueliteNodeType.FinalBoss => new Vector2(304, 92),
            RogueliteNodeType.MiniBoss => new Vector2(240, 82),
            RogueliteNodeType.Shop => new Vector2(236, 80),
            _ when node.Stage is 1 or 9 => new Vector2(270, 88),
            _ => new Vector2(230, 80),
        };
        var mapWidth = MapWidth;
        // Stages 1, 9 and 10 are pinned to the centre. Other lanes sit at 24, 50 and 76 percent of
        // the width, for example x 249.6, 520 and 790.4 at width 1040.
        var forcedCentre = node.Stage is 1 or 9 or 10;
        var x = forcedCentre ? mapWidth * .5f : mapWidth * (.24f + node.Lane * .26f);
        // Centred stages stay on the centre line; other nodes get a small irregular survey offset.
        var driftX = forcedCentre ? 0 : Mathf.Sin(node.Stage * 1.13f + node.Lane * 2.21f) * 7f;
        // The drift comes from sines of stage and lane, not random numbers, so a node lands in the
        // same place on every redraw. It stays within 7 px horizontally and 5 px vertically.
        var driftY = forcedCentre ? 0 : Mathf.Sin(node.Stage * 1.71f + node.Lane * 2.37f) * 5f;
        // The x value is the plaque centre, so half the width is subtracted; the top edge is the
        // stage baseline plus the drift.
        return new Rect2(x + driftX - size.X * .5f, StageY(node.Stage) + driftY, size.X, size.Y);
    }

    /// <summary>
    /// Example: StageY(3) = 70 + 2 × 126 = 322.
    /// </summary>
    private static float StageY(int stage) => StageStartY + (stage - 1) * StageSpacing;
    private float MapWidth => Math.Max(MapMinimumWidth, Size.X);
    /// <summary>
    /// Scales a coordinate designed for the 1040-px width. At width 1300, x 912 becomes 1140, while
    /// y is unchanged.
    /// </summary>
    private Vector2 MapPoint(float x, float y) => new(x / MapMinimumWidth * MapWidth, y);

    private void DrawMapBackdrop()
    {
        var bounds = new Rect2(Vector2.Zero, new Vector2(MapWidth, MapHeight));
        // Surveyor's draughting table with a small grid.
        DrawRect(bounds, new Color("#091417"));
        DrawRect(new Rect2(0, 0, MapWidth, 54), new Color("#0A1113"));

        // Grid lines every 62 px, starting at 34, with very low alpha.
        for (var x = 34f; x < MapWidth; x += 62f)
            DrawLine(new Vector2(x, 0), new Vector2(x, MapHeight), new Color(.39f, .53f, .48f, .032f), 1f);
        for (var y = 34f; y < MapHeight; y += 62f)
            DrawLine(new Vector2(0, y), new Vector2(MapWidth, y), new Color(.39f, .53f, .48f, .028f), 1f);

        // At least 8 column letters, one per 128 px when wider. At width 1040 that gives
        // floor(8.125) = 8, spread between x 68 and width minus 68; letters restart at A after Z.
        var columns = Math.Max(8, Mathf.FloorToInt(MapWidth / 128f));
        for (var c = 0; c < columns; c++)
        {
            var x = 68f + c * (MapWidth - 136f) / Math.Max(1, columns - 1);
            DrawString(GameTheme.BodyFont, new Vector2(x, 51), ((char)('A' + c % 26)).ToString(),
                HorizontalAlignment.Center, 20, 8, new Color(.55f, .66f, .6f, .20f));
        }
        // Twelve row numbers, 01 to 12, every 108 px down the left margin.
        for (var r = 0; r < 12; r++)
        {
            var y = 108f + r * 108f;
            DrawString(GameTheme.BodyFont, new Vector2(5, y), $"{r + 1:00}", HorizontalAlignment.Left, 20, 8,
                new Color(.55f, .66f, .6f, .20f));
        }
        // Faint ruled survey baselines.
        for (var y = 92f; y < MapHeight; y += 210f)
        {
            DrawLine(new Vector2(13, y), new Vector2(21, y), new Color(.73f, .63f, .39f, .24f), 1);
            DrawLine(new Vector2(MapWidth - 21, y), new Vector2(MapWidth - 13, y), new Color(.73f, .63f, .39f, .24f), 1);
        }
        // Six faint crosshairs at x 84 + 121i, cycling through y 46, 432 and 818. These use fixed
        // coordinates and do not scale with width.
        for (var i = 0; i < 6; i++)
        {
            var c = new Vector2(84 + i * 121, 46 + (i % 3) * 386);
            DrawLine(c - new Vector2(6, 0), c + new Vector2(6, 0), new Color(.72f, .61f, .37f, .10f), 1);
            DrawLine(c - new Vector2(0, 6), c + new Vector2(0, 6), new Color(.72f, .61f, .37f, .10f), 1);
            DrawCircle(c, 2f, new Color(.72f, .61f, .37f, .08f));
        }
        // A broad abstract river ribbon running down the survey sheet.
        var river = new[] { MapPoint(912, 24), MapPoint(858, 150), MapPoint(930, 278), MapPoint(872, 410), MapPoint(936, 555),
            MapPoint(852, 720), MapPoint(928, 890), MapPoint(866, 1050), MapPoint(920, 1230), MapPoint(848, 1320) };
        // A wide translucent stroke is drawn first, then a thin brighter one along the same
        // points.
        DrawPolyline(river, new Color(.18f, .45f, .56f, .075f), 18, true);
        DrawPolyline(river, new Color(.30f, .66f, .75f, .090f), 2, true);
        DrawContourCluster(MapPoint(138, 228), 6, 28f, new Vector2(1.42f, .72f));
        DrawContourCluster(MapPoint(714, 426), 5, 28f, new Vector2(1.30f, .84f));
        DrawContourCluster(MapPoint(205, 746), 7, 24f, new Vector2(1.62f, .68f));
        DrawContourCluster(MapPoint(742, 980), 5, 28f, new Vector2(1.42f, .76f));
        DrawContourCluster(MapPoint(236, 1220), 6, 25f, new Vector2(1.55f, .70f));
        DrawSurveySettlements();

        // Survey roundel and drafting detail.
        var plateWidth = 330f;
        // The header rule is split around a centred 330-px title gap. At width 1040 the gap starts
        // at x 355, and each rule stops 28 px short of it.
        var centralGapStart = (MapWidth - plateWidth) * .5f;
        DrawLine(new Vector2(28, 29), new Vector2(centralGapStart - 28, 29), new Color(.68f, .56f, .31f, .24f), 1);
        DrawLine(new Vector2(centralGapStart + plateWidth + 28, 29), new Vector2(MapWidth - 28, 29), new Color(.68f, .56f, .31f, .24f), 1);
        DrawCircle(new Vector2(centralGapStart - 20, 29), 2, new Color(.74f, .60f, .30f, .48f));
        DrawCircle(new Vector2(centralGapStart + plateWidth + 20, 29), 2, new Color(.74f, .60f, .30f, .48f));
        DrawString(GameTheme.DisplayFont, new Vector2(centralGapStart, 36), "IRON ROAD ROUTE SURVEY", HorizontalAlignment.Center,
            plateWidth, 17, new Color(.86f, .7f, .36f, .82f));
        DrawCompassRose(new Vector2(MapWidth - 43, 29));
        DrawString(GameTheme.BodyFont, new Vector2(MapWidth - 240, 1317), "SURVEYOR'S COPY  ·  SCALE OF MILES", HorizontalAlignment.Right,
            200, 9, new Color(.74f, .67f, .47f, .30f));
        // Outline-only frame (transparent fill) inset 7 px, ending at y 1328, inside the 1335 map
        // height.
        DrawStyleBox(GameTheme.Panel(new Color(0, 0, 0, 0), new Color(.67f, .55f, .3f, .25f)), new Rect2(7, 7, MapWidth - 14, 1321));
    }

    private void DrawSurveySettlements()
    {
        var points = new (Vector2 Position, string Name)[]
        {
            (MapPoint(116, 146), "RIVERGATE"), (MapPoint(842, 224), "EASTBANK"), (MapPoint(202, 370), "COALBROOK"),
            (MapPoint(826, 500), "FOUNDRY CROSS"), (MapPoint(108, 638), "WESTERLEY"), (MapPoint(812, 750), "KING'S JUNCTION"),
            (MapPoint(184, 900), "IRONMERE"), (MapPoint(842, 1035), "PORT VICTORIA"), (MapPoint(138, 1180), "ENGINEERS' CAMP"),
            (MapPoint(806, 1280), "NORTHERN TERMINUS"),
        };
        // Joins each settlement to the next in list order with a dashed line, forming one chain
        // from the first settlement to the last.
        for (var i = 1; i < points.Length; i++) DrawSurveyMapLine(points[i - 1].Position, points[i].Position);
        foreach (var (p, name) in points)
        {
            var ink = new Color(.35f, .69f, .62f, .21f);
            DrawCircle(p, 5f, new Color(.04f, .08f, .09f, .5f));
            DrawArc(p, 5f, 0, Mathf.Tau, 16, ink, 1.2f, true);
            DrawCircle(p, 1.5f, ink);
            DrawString(GameTheme.BodyFont, p + new Vector2(9, 3), name, HorizontalAlignment.Left, -1, 8,
                new Color(.55f, .68f, .62f, .21f));
        }
    }

    private void DrawSurveyMapLine(Vector2 from, Vector2 to)
    {
        const int segments = 16;
        // Only even-numbered sixteenths are drawn, which gives 8 dashes with equal gaps.
        for (var i = 0; i < segments; i += 2)
        {
            var a = from.Lerp(to, i / (float)segments);
            var b = from.Lerp(to, (i + 1) / (float)segments);
            DrawLine(a, b, new Color(.32f, .61f, .57f, .095f), 1, true);
        }
    }

    private void DrawContourCluster(Vector2 centre, int rings, float spacing, Vector2 stretch)
    {
        for (var ring = 1; ring <= rings; ring++)
        {
            var points = new Vector2[40];
            for (var i = 0; i < 40; i++)
            {
                // Dividing by 39 rather than 40 puts the last point exactly at a full turn, on top
                // of the first, so the polyline closes.
                var angle = Mathf.Tau * i / 39f;
                // Three lobes of plus or minus 8 percent, phase-shifted per ring so the rings are
                // not concentric copies.
                var wobble = 1f + Mathf.Sin(angle * 3f + ring * .7f) * .08f;
                points[i] = centre + new Vector2(Mathf.Cos(angle) * spacing * ring * stretch.X * wobble,
                    Mathf.Sin(angle) * spacing * ring * stretch.Y * wobble);
            }
            // Outer rings are slightly more opaque: ring 1 has alpha 0.06 and ring 6 has alpha
            // 0.085.
            DrawPolyline(points, new Color(.62f, .55f, .38f, .055f + ring * .005f), 1, true);
        }
    }

    private void DrawCompassRose(Vector2 centre)
    {
        var ink = new Color(.74f, .67f, .47f, .34f);
        DrawCircle(centre, 14f, new Color(.04f, .07f, .08f, .34f));
        DrawArc(centre, 14f, 0, Mathf.Tau, 28, ink, 1f, true);
        DrawLine(centre + new Vector2(0, -11), centre + new Vector2(0, 11), ink, 1f, true);
        DrawLine(centre + new Vector2(-11, 0), centre + new Vector2(11, 0), ink, 1f, true);
        // The filled triangle points up, marking N above the rose.
        DrawColoredPolygon(new[] { centre + new Vector2(0, -12), centre + new Vector2(-3, 1), centre + new Vector2(3, 1) },
            new Color(.8f, .66f, .32f, .46f));
        DrawString(GameTheme.DisplayBoldFont, centre + new Vector2(-4, -18), "N", HorizontalAlignment.Center, 8, 8, ink);
    }

    private void DrawChapterBands()
    {
        // The stage ranges are contiguous (1–2, 3–4, 5–7, 8–10), so the bands tile from y 58 to
        // 1317 without gaps. DrawChapterLabels uses the same first stages.
        DrawChapterBand(1, 2, new Color("#16302E"));
        DrawChapterBand(3, 4, new Color("#2D251B"));
        DrawChapterBand(5, 7, new Color("#182832"));
        DrawChapterBand(8, 10, new Color("#30201D"));
    }

    private void DrawChapterBand(int firstStage, int lastStage, Color colour)
    {
        var top = ChapterTop(firstStage);
        var bottom = ChapterBottom(lastStage);
        // Only the hue is taken from the given colour; alpha is forced to 0.09.
        DrawRect(new Rect2(8, top, MapWidth - 16, bottom - top), new Color(colour.R, colour.G, colour.B, .09f));
        // Survey section line.
        DrawLine(new Vector2(14, top + 1), new Vector2(MapWidth - 14, top + 1), new Color(.68f, .57f, .34f, .20f), 1);
    }

    private void DrawChapterLabels()
    {
        DrawChapterLabel(1, "I  ·  RIVER COUNTRY");
        DrawChapterLabel(3, "II  ·  FOUNDRY LANDS");
        DrawChapterLabel(5, "III  ·  JUNCTION WARS");
        DrawChapterLabel(8, "IV  ·  THE FINAL PUSH");
    }

    private void DrawChapterLabel(int firstStage, string title)
    {
        var top = ChapterTop(firstStage);
        var textWidth = GameTheme.DisplayFont.GetStringSize(title, HorizontalAlignment.Left, -1, 13).X;
        // The tab is the title width plus 72 px and 22 px tall, anchored at the band's top edge.
        var tab = new Rect2(16, top + 1, textWidth + 72, 22);
        // Seven points trace a hexagonal tab with pointed ends. The last repeats the first so the
        // outline polyline closes.
        var points = new[]
        {
            new Vector2(tab.Position.X, tab.GetCenter().Y),
            new Vector2(tab.Position.X + 7, tab.Position.Y),
            new Vector2(tab.End.X - 7, tab.Position.Y),
            new Vector2(tab.End.X, tab.GetCenter().Y),
            new Vector2(tab.End.X - 7, tab.End.Y),
            new Vector2(tab.Position.X + 7, tab.End.Y),
            new Vector2(tab.Position.X, tab.GetCenter().Y),
        };
        DrawColoredPolygon(points, new Color(.055f, .085f, .09f, .94f));
        DrawPolyline(points, new Color(.66f, .54f, .28f, .36f), 1, true);
        var x = GameTheme.DisplayFont.GetStringSize(title, HorizontalAlignment.Left, -1, 13).X + 28;
        var origin = new Vector2(tab.Position.X + 2, top + 2);
        DrawCircle(origin + new Vector2(8, 9), 2, new Color("#A78642"));
        DrawLine(origin + new Vector2(13, 9), origin + new Vector2(23, 9), new Color(.66f, .54f, .28f, .42f), 1);
        DrawString(GameTheme.DisplayFont, origin + new Vector2(28, 15), title, HorizontalAlignment.Left, -1, 13, new Color(.91f, .78f, .49f, .88f));
        // Trailing rule starts just after the title, whose width is measured again at the same
        // 13-pt size.
        DrawLine(origin + new Vector2(x + 6, 9), origin + new Vector2(x + 30, 9), new Color(.66f, .54f, .28f, .24f), 1);
    }

    /// <summary>
    /// For later chapters the band starts 39 px below the midpoint between the two stage baselines.
    /// Example: ChapterTop(3) = (196 + 322) / 2 + 39 = 298.
    /// </summary>
    private static float ChapterTop(int firstStage) => firstStage == 1 ? 58f : (StageY(firstStage - 1) + StageY(firstStage)) * .5f + 39f;
    /// <summary>
    /// A chapter ends where the next one starts. The last chapter (stage 10) ends at the fixed
    /// 1317.
    /// </summary>
    private float ChapterBottom(int lastStage) => lastStage == 10 ? 1317f : ChapterTop(lastStage + 1);

    private void DrawRailConnection(Vector2 from, Vector2 to, RouteState state, bool emphasized, string routeCode)
    {
        var path = BuildRailPath(from, to);
        var shade = state == RouteState.Open ? new Color("#665024") : state == RouteState.Completed ? new Color("#564425") : new Color("#352F23");
        var ballast = state == RouteState.Open ? new Color("#BD9148") : state == RouteState.Completed ? new Color("#9B783D") : new Color("#745E38");
        var rail = state == RouteState.Open ? GameTheme.BrassBright : state == RouteState.Completed ? new Color("#C9A454") : new Color("#9B793C");
        // The gold glow appears under every open route, and under completed ones only while
        // emphasized. Locked routes never glow.
        if (state == RouteState.Open || emphasized && state != RouteState.Locked)
        {
            // When emphasized, alpha pulses between 0.22 and 0.31 with the animation clock;
            // otherwise it is a steady 0.13.
            var surveyMarks = emphasized ? .22f + (Mathf.Sin(_animationTime * 3f) + 1f) * .045f : .13f;
            DrawPolyline(path, new Color(.96f, .72f, .22f, surveyMarks), emphasized ? 15f : 11f, true);
        }
        // Layers from bottom up: dark underlay, bed, sleepers, two rails offset 2.2 px either
        // side, then the end caps.
        DrawPolyline(path, new Color(0, 0, 0, .44f), 9f, true);
        DrawPolyline(path, shade, 7f, true);
        DrawRailSleepers(path, ballast);
        var railWidth = emphasized ? 1.8f : 1.35f;
        var railColour = emphasized ? rail.Lightened(.18f) : rail;
        DrawPolyline(OffsetPath(path, 2.2f), railColour, railWidth, true);
        DrawPolyline(OffsetPath(path, -2.2f), railColour, railWidth, true);
        DrawJunctionCap(from, state, emphasized);
        DrawJunctionCap(to, state, emphasized);
        if (state == RouteState.Open) DrawSurveyCentreLine(path);
        if (state == RouteState.Open) DrawRouteSignal(path);
        // The route code sits beside the middle sample. With 19 points that is index 9.
        if (emphasized && state != RouteState.Locked) DrawString(GameTheme.BodyFont, path[path.Length / 2] + new Vector2(8, -5),
            routeCode, HorizontalAlignment.Left, -1, 8, new Color(.9f, .76f, .44f, .58f));
    }

    private void DrawJunctionCap(Vector2 position, RouteState state, bool emphasized)
    {
        var colour = state == RouteState.Open ? GameTheme.BrassBright : state == RouteState.Completed ? new Color("#C6A85B") : new Color("#8B7243");
        var radius = emphasized ? 5f : 4f;
        DrawCircle(position, radius, new Color(.03f, .05f, .05f, .92f));
        DrawArc(position, radius, 0, Mathf.Tau, 18, colour, emphasized ? 1.7f : 1.1f, true);
        DrawCircle(position, 1.4f, colour.Darkened(.12f));
    }

    private void DrawSurveyCentreLine(Vector2[] path)
    {
        // Draws segments 0–1, 2–3 and so on, leaving alternate gaps. A 19-point path gives 9
        // dashes.
        for (var i = 1; i < path.Length; i += 2)
            DrawLine(path[i - 1], path[i], new Color(.33f, .75f, .68f, .26f), .8f, true);
    }

    private void DrawRouteSignal(Vector2[] path)
    {
        // The dot travels the path once every 1/0.22 ≈ 4.5 s. Example: clock 2.5 gives 0.55 × 18 =
        // 9.9, so index 9 is used with 0.9 of the way to point 10.
        var t = Mathf.PosMod(_animationTime * .22f, 1f) * (path.Length - 1);
        // Clamping keeps index + 1 inside the array even when t reaches the last point.
        var index = Math.Min(path.Length - 2, Mathf.FloorToInt(t));
        var position = path[index].Lerp(path[index + 1], t - index);
        DrawCircle(position, 8f, new Color(.96f, .72f, .24f, .10f));
        DrawCircle(position, 3.2f, new Color("#FFD36A"));
        DrawCircle(position, 1.2f, Colors.White);
    }

    private static Vector2[] BuildRailPath(Vector2 from, Vector2 to)
    {
        // A cubic Bézier sampled at 19 points. Both control points lie straight below the start
        // and straight above the end, so rails leave and enter plaques vertically.
        const int segments = 18;
        var points = new Vector2[segments + 1];
        // Example: a drop of 127 px gives a bend of 60.96. Short or upward drops fall back to 18
        // so the curve keeps some vertical lead.
        var bend = Math.Max(18, (to.Y - from.Y) * .48f);
        var c1 = from + Vector2.Down * bend;
        var c2 = to - Vector2.Down * bend;
        for (var i = 0; i <= segments; i++)
        {
            var t = i / (float)segments;
            var inverse = 1 - t;
            points[i] = inverse * inverse * inverse * from + 3 * inverse * inverse * t * c1 +
                3 * inverse * t * t * c2 + t * t * t * to;
        }
        return points;
    }

    private void DrawRailSleepers(Vector2[] path, Color colour)
    {
        // Sleepers are placed by arc length, every 9 px starting at 4.95. The distance is carried
        // across segments so the spacing stays even through the curve.
        float distance = 0, nextSleeper = 4.95f;
        for (var i = 1; i < path.Length; i++)
        {
            var segment = path[i] - path[i - 1];
            var length = segment.Length();
            // Zero-length segments are skipped before dividing by the length.
            if (length <= .001f) continue;
            var direction = segment / length;
            var normal = new Vector2(-direction.Y, direction.X);
            // Places every sleeper whose arc position falls within this segment. A long segment
            // can hold several, and a short one none.
            for (; nextSleeper <= distance + length; nextSleeper += 9f)
            {
                var centre = path[i - 1] + direction * (nextSleeper - distance);
                DrawLine(centre - normal * 4.8f, centre + normal * 4.8f, new Color(0, 0, 0, .48f), 2.4f, true);
                DrawLine(centre - normal * 4.4f, centre + normal * 4.4f, colour, 1.45f, true);
            }
            distance += length;
        }
    }

    /// <summary>
    /// Shifts each point sideways along the perpendicular of its local tangent. Interior points use
    /// their two neighbours, and the ends use their single neighbour.
    /// </summary>
    private static Vector2[] OffsetPath(Vector2[] path, float offset)
    {
        var result = new Vector2[path.Length];
        for (var i = 0; i < path.Length; i++)
        {
            var previous = path[Math.Max(0, i - 1)];
            var next = path[Math.Min(path.Length - 1, i + 1)];
            var tangent = (next - previous).Normalized();
            // (-y, x) is the tangent turned 90 degrees. A positive offset and a negative offset
            // give the two parallel rails.
            result[i] = path[i] + new Vector2(-tangent.Y, tangent.X) * offset;
        }
        return result;
    }

    /// <summary>
    /// Expects _nodeRects to hold this node, which _Draw guarantees by filling it before calling
    /// here after its null check on _run.
    /// </summary>
    private void DrawNode(RogueliteCampaignNode node, bool available)
    {
        var rect = _nodeRects[node.Id];
        var completed = _run!.CompletedNodeIds.Contains(node.Id);
        var current = _run.CurrentNodeId == node.Id;
        var selected = _selectedNodeId == node.Id;
        var hovered = _hoveredNodeId == node.Id;
        var accent = NodeTypeColour(node.Type);

        // Selection takes precedence over hover for the outer glow. The selected glow pulses,
        // while the hover glow is steady and tinted with the type colour.
        if (selected)
        {
            var surveyGlow = .18f + (Mathf.Sin(_animationTime * 3.2f) + 1f) * .045f;
            DrawStyleBox(GameTheme.Panel(new Color(.91f, .69f, .24f, surveyGlow), new Color(.91f, .69f, .24f, 0), 11, 0),
                rect.Grow(8));
        }
        else if (hovered)
        {
            DrawStyleBox(GameTheme.Panel(new Color(accent.R, accent.G, accent.B, .09f), new Color(accent.R, accent.G, accent.B, 0), 10, 0), rect.Grow(5));
        }

        // Fill precedence is completed, then current, then available (type enamel), then locked.
        // Selection then replaces it, and hover and selection each lighten the result.
        var fill = completed ? new Color("#172D20") : current ? new Color("#382B13") : available ? NodeEnamelColour(node.Type) : new Color("#121719");
        if (selected) fill = new Color("#302812");
        if (hovered) fill = fill.Lightened(.07f);
        if (selected) fill = fill.Lightened(.035f);
        // Border precedence is selected, then completed, then available or current, then the plain
        // border.
        var border = selected ? GameTheme.BrassBright : completed ? GameTheme.Success : available || current ? GameTheme.Brass : GameTheme.Border;
        var cornerRadius = node.Type == RogueliteNodeType.FinalBoss ? 12 : 7;
        // The drop shadow falls further when selected, at 5 by 8 px instead of 4 by 5.
        var shadowRect = new Rect2(rect.Position + new Vector2(selected ? 5 : 4, selected ? 8 : 5), rect.Size);
        DrawStyleBox(GameTheme.Panel(new Color(0, 0, 0, .42f), new Color(0, 0, 0, 0), 7, 0), shadowRect);
        DrawStyleBox(GameTheme.Panel(fill, border, cornerRadius, selected || node.Type == RogueliteNodeType.FinalBoss ? 2 : 1), rect);
        if (selected)
        {
            DrawStyleBox(GameTheme.Panel(new Color(0, 0, 0, 0), new Color(1, .82f, .39f, .32f), Math.Max(3, cornerRadius - 2), 1),
                rect.Grow(-4));
            DrawSelectedCornerHardware(rect);
        }
        DrawLine(rect.Position + new Vector2(10, 7), rect.Position + new Vector2(rect.Size.X - 10, 7),
            new Color(1, 1, 1, available ? .075f : .035f), 1, true);
        DrawRect(new Rect2(rect.Position + new Vector2(8, 0), new Vector2(rect.Size.X - 16, node.Type == RogueliteNodeType.FinalBoss ? 5 : 3)),
            selected ? GameTheme.BrassBright : accent);
        DrawNodeTypeDecoration(node.Type, rect, accent);

        var iconCenter = rect.Position + new Vector2(26, 34);
        DrawNodeIcon(node, iconCenter, accent, completed, available || current);
        if (selected) DrawSelectedStageMedallion(new Vector2(rect.GetCenter().X, rect.Position.Y));

        var label = selected ? GameTheme.BrassBright : completed || available || current ? GameTheme.Text : new Color("#C1C5BD");
        // Text runs from x 49, right of the icon at x 26. A 230-px plaque leaves 166 px for the
        // name.
        var textWidth = rect.Size.X - 64;
        // Long map names are shrunk to fit inside the plaque.
        var preferred = node.Type == RogueliteNodeType.FinalBoss ? 18 : 15;
        var fitted = FitFontSize(node.Name, textWidth, preferred, 11);
        DrawString(GameTheme.DisplayFont, rect.Position + new Vector2(49, 37), node.Name, HorizontalAlignment.Left,
            textWidth, fitted, label);
        // Produces a footer such as "04  ·  OPEN", using the same precedence as the fill.
        var status = completed ? "CLEARED" : current ? "ACTIVE" : available ? "OPEN" : "LOCKED";
        var statusColour = completed ? GameTheme.Success : available || current ? new Color("#5BC0A3") : new Color("#A8AAA1");
        DrawString(GameTheme.BodyFont, rect.Position + new Vector2(14, rect.Size.Y - 14), $"{node.Stage:00}  ·  {status}",
            HorizontalAlignment.Left, 80, 10, statusColour);

        var typeTag = NodeTag(node);
        // Tag width follows the text plus 16 px of padding, clamped between 70 and the plaque
        // width minus 104; that is 126 for a 230-px plaque.
        var tagWidth = Mathf.Clamp(GameTheme.BodyFont.GetStringSize(typeTag, HorizontalAlignment.Left, -1, 8).X + 16, 70, rect.Size.X - 104);
        var tag = new Rect2(rect.End.X - tagWidth - 12, rect.End.Y - 25, tagWidth, 17);
        DrawStyleBox(GameTheme.Panel(accent.Darkened(.72f), new Color(accent.R, accent.G, accent.B, .72f), 4),
            tag);
        DrawString(GameTheme.BodyFont, tag.Position + new Vector2(0, 12), typeTag,
            HorizontalAlignment.Center, tag.Size.X, 8, new Color("#DAE5DD"));

        // Cleared plaques get a green check badge in the top-right corner.
        if (completed)
        {
            var badge = rect.Position + new Vector2(rect.Size.X - 18, 18);
            DrawCircle(badge, 9f, new Color("#153B2A"));
            DrawArc(badge, 9f, 0, Mathf.Tau, 20, GameTheme.Success, 1.5f, true);
            DrawLine(badge + new Vector2(-4, 0), badge + new Vector2(-1, 4), GameTheme.Success, 1.8f, true);
            DrawLine(badge + new Vector2(-1, 4), badge + new Vector2(5, -4), GameTheme.Success, 1.8f, true);
        }
    }

    private void DrawSelectedCornerHardware(Rect2 rect)
    {
        var brass = new Color("#D5A848");
        var dark = new Color("#2A1E0B");
        // Rivets inset 6 px from each corner. Short brass strokes then run 13 to 28 px in from the
        // corners along the top and bottom edges.
        var corners = new[]
        {
            rect.Position + new Vector2(6, 6),
            new Vector2(rect.End.X - 6, rect.Position.Y + 6),
            new Vector2(rect.Position.X + 6, rect.End.Y - 6),
            rect.End - new Vector2(6, 6),
        };
        foreach (var corner in corners)
        {
            DrawCircle(corner + new Vector2(1, 1), 5f, new Color(0, 0, 0, .38f));
            DrawCircle(corner, 4.2f, brass.Darkened(.18f));
            DrawArc(corner, 4.2f, 0, Mathf.Tau, 14, brass.Lightened(.24f), 1f, true);
            DrawCircle(corner, 1.25f, dark);
        }
        DrawLine(rect.Position + new Vector2(13, 5), rect.Position + new Vector2(28, 5), brass, 1.2f, true);
        DrawLine(rect.End - new Vector2(28, 5), rect.End - new Vector2(13, 5), brass, 1.2f, true);
        DrawLine(new Vector2(rect.Position.X + 13, rect.End.Y - 5), new Vector2(rect.Position.X + 28, rect.End.Y - 5), brass, 1.2f, true);
        DrawLine(new Vector2(rect.End.X - 28, rect.End.Y - 5), new Vector2(rect.End.X - 13, rect.End.Y - 5), brass, 1.2f, true);
    }

    private static Color NodeEnamelColour(RogueliteNodeType type) => type switch
    {
        RogueliteNodeType.Shop => new Color("#142A3A"),
        RogueliteNodeType.MiniBoss => new Color("#38231D"),
        RogueliteNodeType.FinalBoss => new Color("#381A20"),
        _ => new Color("#17302E"),
    };

    private void DrawNodeTypeDecoration(RogueliteNodeType type, Rect2 rect, Color colour)
    {
        if (type == RogueliteNodeType.Shop)
        {
            DrawLine(rect.Position + new Vector2(8, 8), rect.Position + new Vector2(8, rect.Size.Y - 8), colour, 3);
            DrawLine(rect.End - new Vector2(8, rect.Size.Y - 8), rect.End - new Vector2(8, 8), colour, 3);
        }
        else if (type == RogueliteNodeType.MiniBoss)
        {
            DrawLine(rect.Position + new Vector2(5, 8), rect.Position + new Vector2(5, rect.Size.Y - 8), new Color("#D76F3F"), 3);
            // Hatch stripes every 10 px while x is below the right edge minus 8, which gives four
            // stripes starting 46, 36, 26 and 16 px from the right.
            for (var x = rect.End.X - 46; x < rect.End.X - 8; x += 10)
                DrawLine(new Vector2(x, rect.Position.Y + 5), new Vector2(x + 8, rect.Position.Y + 13), new Color(colour.R, colour.G, colour.B, .42f), 3);
        }
        else if (type == RogueliteNodeType.FinalBoss)
        {
            DrawStyleBox(GameTheme.Panel(new Color(0, 0, 0, 0), colour.Darkened(.22f), 9, 1), rect.Grow(-6));
        }
    }

    /// <summary>
    /// Special types have fixed tags. Contests take the tag of their first map modifier only; an
    /// empty list or a modifier not listed reads CONTEST.
    /// </summary>
    private static string NodeTag(RogueliteCampaignNode node)
    {
        if (node.Type == RogueliteNodeType.Shop) return "RAILWAY EXCHANGE";
        if (node.Type == RogueliteNodeType.MiniBoss) return "RIVAL CHALLENGE";
        if (node.Type == RogueliteNodeType.FinalBoss) return "FINAL SHOWDOWN";
        if (node.MapModifiers.Count == 0) return "CONTEST";
        return node.MapModifiers[0] switch
        {
            RogueliteMapModifier.CoalBoom => "COAL BOOM",
            RogueliteMapModifier.OilRush => "OIL RUSH",
            RogueliteMapModifier.PassengerBoom => "PASSENGERS",
            RogueliteMapModifier.MountainCountry => "MOUNTAINS",
            RogueliteMapModifier.GreatForests => "FORESTS",
            RogueliteMapModifier.RiverCountry => "RIVER COUNTRY",
            RogueliteMapModifier.DenseSettlements => "DENSE CITIES",
            _ => "CONTEST",
        };
    }

    private void DrawNodeIcon(RogueliteCampaignNode node, Vector2 center, Color colour, bool completed, bool enabled)
    {
        // The icon is dimmed unless the node is open, current or cleared.
        var c = enabled || completed ? colour : colour.Darkened(.55f);
        DrawCircle(center + new Vector2(1.5f, 2), 13f, new Color(0, 0, 0, .42f));
        DrawCircle(center, 12f, new Color("#0C1113"));
        DrawArc(center, 10f, 0, Mathf.Tau, 24, c, 2f, true);
        // Boss and shop types have their own glyphs; every other type is drawn by its first map
        // modifier.
        switch (node.Type)
        {
            case RogueliteNodeType.Shop:
                DrawRect(new Rect2(center + new Vector2(-6, -2), new Vector2(12, 8)), c, false, 1.5f);
                DrawLine(center + new Vector2(-7, -3), center + new Vector2(7, -3), c, 2, true);
                DrawLine(center + new Vector2(-5, -7), center + new Vector2(5, -7), c, 2, true);
                break;
            case RogueliteNodeType.MiniBoss:
                DrawPolyline(new[] { center + new Vector2(0, -7), center + new Vector2(7, 0), center + new Vector2(0, 7), center + new Vector2(-7, 0), center + new Vector2(0, -7) }, c, 1.8f, true);
                break;
            case RogueliteNodeType.FinalBoss:
                DrawPolyline(new[] { center + new Vector2(-7, 5), center + new Vector2(-6, -5), center + new Vector2(-2, -1), center + new Vector2(0, -7), center + new Vector2(2, -1), center + new Vector2(6, -5), center + new Vector2(7, 5) }, c, 1.8f, true);
                DrawLine(center + new Vector2(-7, 5), center + new Vector2(7, 5), c, 1.8f, true);
                break;
            default:
                DrawContestIcon(node, center, c);
                break;
        }
        if (completed) DrawCircle(center, 3f, GameTheme.Success);
    }

    private void DrawContestIcon(RogueliteCampaignNode node, Vector2 center, Color colour)
    {
        // Only the first modifier picks the glyph. Three modifiers have glyphs of their own, and
        // the rest share the dot-and-bar default.
        var modifier = node.MapModifiers.FirstOrDefault();
        switch (modifier)
        {
            case RogueliteMapModifier.MountainCountry:
                DrawPolyline(new[] { center + new Vector2(-7, 5), center + new Vector2(-2, -5), center + new Vector2(1, 1), center + new Vector2(4, -4), center + new Vector2(8, 5) }, colour, 1.5f, true);
                break;
            case RogueliteMapModifier.PassengerBoom:
                DrawCircle(center + new Vector2(-4, -2), 2.2f, colour);
                DrawCircle(center + new Vector2(4, -2), 2.2f, colour);
                DrawLine(center + new Vector2(-7, 5), center + new Vector2(-4, 1), colour, 1.5f, true);
                DrawLine(center + new Vector2(7, 5), center + new Vector2(4, 1), colour, 1.5f, true);
                break;
            case RogueliteMapModifier.RiverCountry:
                // Three stacked arcs at y −3, 0 and 3 form the wave glyph.
                for (var y = -3f; y <= 3f; y += 3f)
                    DrawArc(center + new Vector2(0, y), 6, .15f, MathF.PI - .15f, 12, colour, 1.2f, true);
                break;
            default:
                DrawCircle(center, 4f, colour);
                DrawLine(center + new Vector2(-7, 0), center + new Vector2(7, 0), colour, 1.4f, true);
                break;
        }
    }

    /// <summary>
    /// A medallion centred on the plaque's top edge, drawn only for the selected node.
    /// </summary>
    private void DrawSelectedStageMedallion(Vector2 center)
    {
        DrawCircle(center + new Vector2(1.5f, 2.5f), 18f, new Color(0, 0, 0, .48f));
        DrawCircle(center, 17f, new Color("#2C210F"));
        DrawArc(center, 17f, 0, Mathf.Tau, 32, GameTheme.BrassBright, 2f, true);
        DrawArc(center, 13f, 0, Mathf.Tau, 28, new Color("#8B682A"), 1f, true);
        var inked = new Color("#F0C766");
        DrawRect(new Rect2(center + new Vector2(-7, -2), new Vector2(12, 7)), inked, false, 1.5f);
        DrawCircle(center + new Vector2(-4, 6), 2.2f, inked);
        DrawCircle(center + new Vector2(5, 6), 2.2f, inked);
        DrawLine(center + new Vector2(2, -7), center + new Vector2(5, -2), inked, 1.5f, true);
    }

    /// <summary>
    /// Tries each size from preferred down to minimum + 1 and returns the first that fits. If none
    /// fits, minimum is returned without measuring, so the text may still be wider than maxWidth.
    /// </summary>
    private static int FitFontSize(string text, float maxWidth, int preferred, int minimum)
    {
        for (var size = preferred; size > minimum; size--)
        {
            if (GameTheme.DisplayFont.GetStringSize(text, HorizontalAlignment.Left, -1, size).X <= maxWidth)
            {
                return size;
            }
        }
        return minimum;
    }

    private static Color NodeTypeColour(RogueliteNodeType type) => type switch
    {
        RogueliteNodeType.Shop => new Color("#4D87B9"),
        RogueliteNodeType.MiniBoss => new Color("#C7653C"),
        RogueliteNodeType.FinalBoss => new Color("#E84855"),
        _ => new Color("#4F947D"),
    };

    /// <summary>
    /// Two rows of swatches in the fallback font: node types at y 16 and statuses at y 50.
    /// </summary>
    private void DrawLegend()
    {
        DrawString(ThemeDB.FallbackFont, new Vector2(15, 20), "NODE TYPE", HorizontalAlignment.Left, -1, 11, GameTheme.MutedText);
        DrawLegendItem(new Vector2(96, 16), new Color("#59C2A6"), "Contest");
        DrawLegendItem(new Vector2(205, 16), new Color("#5AA3E8"), "Shop");
        DrawLegendItem(new Vector2(295, 16), new Color("#E77946"), "Mini-boss");
        DrawLegendItem(new Vector2(415, 16), new Color("#E84855"), "Final boss");

        DrawString(ThemeDB.FallbackFont, new Vector2(15, 54), "STATUS", HorizontalAlignment.Left, -1, 11, GameTheme.MutedText);
        DrawLegendItem(new Vector2(96, 50), new Color("#1D536D"), "Available");
        DrawLegendItem(new Vector2(215, 50), GameTheme.Success, "Completed");
        DrawLegendItem(new Vector2(345, 50), GameTheme.Border, "Locked");
        DrawLegendItem(new Vector2(440, 50), GameTheme.BrassBright, "Selected");
    }

    private void DrawLegendItem(Vector2 position, Color color, string label)
    {
        DrawCircle(position + new Vector2(6, 0), 5, color);
        DrawString(ThemeDB.FallbackFont, position + new Vector2(17, 5), label, HorizontalAlignment.Left, -1, 11, GameTheme.MutedText);
    }

    /// <summary>
    /// Upper-case type name; every type other than the three special ones reads CONTEST.
    /// </summary>
    private static string TypeLabel(RogueliteNodeType type) => type switch
    {
        RogueliteNodeType.Shop => "SHOP",
        RogueliteNodeType.MiniBoss => "MINI-BOSS",
        RogueliteNodeType.FinalBoss => "FINAL BOSS",
        _ => "CONTEST",
    };
}
