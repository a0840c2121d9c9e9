/*
 * Hosts keyed drawers along the left edge, each built from a clipped panel, a vertical tab button
 * and a wrapper around caller-supplied content. Register creates these nodes and wires their
 * input. Open, Close and Toggle change a page's Open flag, then Reflow lays out all pages in
 * registration order: open drawers at their stored position with the tab on the drawer's right
 * edge, and closed drawers slid off-screen with their tabs stacked down the edge. Drag and resize
 * handlers share pointer-start fields and write back position and size, which the clamp helpers
 * keep inside the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ValteBex.UI;

/// <summary>
/// Left-side host for drawers that slide in from their tabs. Open drawers can be
/// dragged by their grip strip and resized from their corner grip.
/// </summary>
public partial class SlidingDrawerHost : Control
{
    /// <summary>
    /// Sizes are in the host's coordinate units. TabWidth also serves as the drawer's default left
    /// margin and as the room kept free to the right of every open drawer for its attached tab.
    /// </summary>
    private const float TabWidth = 31.0f;
    private const float TabHeight = 68.0f;
    private const float DrawerWidth = 390.0f;
    private const float DrawerTop = 6.0f;
    private const float DrawerGap = 6.0f;
    private const float MinimumDrawerWidth = 280.0f;
    private const float MinimumDrawerHeight = 120.0f;
    /// <summary>
    /// A press on a tab or grab strip must travel at least this far from its start before it counts
    /// as a drag; anything shorter is treated as a click.
    /// </summary>
    private const float DragThreshold = 5.0f;
    private const float GrabStripHeight = 18.0f;
    /// <summary>
    /// How far an attached tab is pulled left onto its drawer, so the tab overlaps the drawer's
    /// right edge by two units rather than butting against it.
    /// </summary>
    private const float AttachedTabOverlap = 2.0f;
    /// <summary>
    /// Duration of each slide in MovePage; the arrival animations use their own fixed timings.
    /// </summary>
    private const float AnimationSeconds = 0.18f;

    /// <summary>
    /// Per-key state: the nodes built by Register plus mutable layout state. OpenPosition is the
    /// drawer's top-left while open and is kept after closing, so a reopened drawer returns where
    /// it was. Tween holds the running slide so the next move can kill it.
    /// </summary>
    private sealed class DrawerPage
    {
        public DrawerPage(
            string title,
            string tabTextKey,
            string tooltipKey,
            PanelContainer drawer,
            Control host,
            Control content,
            Button button,
            Label label,
            Control grabStrip,
            Control resizeGrip,
            Vector2 initialSize,
            float minimumWidth)
        {
            Title = title;
            TabTextKey = tabTextKey;
            TooltipKey = tooltipKey;
            Drawer = drawer;
            Host = host;
            Content = content;
            Button = button;
            Label = label;
            GrabStrip = grabStrip;
            ResizeGrip = resizeGrip;
            MinimumWidth = minimumWidth;
            UserSize = initialSize;
            // Overwritten by FindAvailablePosition on the first Open, because HasPlacement starts
            // false.
            OpenPosition = new Vector2(DefaultDrawerX, DrawerTop);
        }

        public string Title { get; }
        public string TabTextKey { get; }
        public string TooltipKey { get; }
        public PanelContainer Drawer { get; }
        /// <summary>
        /// Host is the wrapper that Register creates around the caller's control and is what gets
        /// shown and hidden; Content is the caller's own control.
        /// </summary>
        public Control Host { get; }
        public Control Content { get; }
        public Button Button { get; }
        public Label Label { get; }
        public Control GrabStrip { get; }
        public Control ResizeGrip { get; }
        public float MinimumWidth { get; }
        public Vector2 UserSize { get; set; }
        public Vector2 OpenPosition { get; set; }
        public bool HasPlacement { get; set; }
        public bool Open { get; set; }
        public bool Attention { get; set; }
        public Tween Tween { get; set; }
    }

    private sealed partial class DrawerResizeGrip : Control
    {
        /// <summary>
        /// Draws two parallel 45-degree strokes, anchored four units in from the right and three up
        /// from the bottom. At the 30 by 18 minimum size set in Register, right is 26 and bottom is
        /// 15, giving strokes from (19, 15) to (26, 8) and from (13, 15) to (26, 2).
        /// </summary>
        public override void _Draw()
        {
            var line = new Color(GameTheme.Brass, 0.80f);

            float right = Size.X - 4f;
            float bottom = Size.Y - 3f;

            DrawLine(
                new Vector2(right - 7f, bottom),
                new Vector2(right, bottom - 7f),
                line,
                1.5f,
                true);

            DrawLine(
                new Vector2(right - 13f, bottom),
                new Vector2(right, bottom - 13f),
                line,
                1.5f,
                true);
        }
    }

    /// <summary>
    /// Keys compare ordinally, so they are case-sensitive; registering the same key twice throws in
    /// Register.
    /// </summary>
    private readonly Dictionary<string, DrawerPage> _pages = new(StringComparer.Ordinal);
    /// <summary>
    /// Registration order. It fixes the order in which closed tabs stack down the edge and the
    /// order in which Reflow visits open drawers.
    /// </summary>
    private readonly List<string> _pageOrder = new();

    /// <summary>
    /// Pointer and starting geometry captured on a left-button press and shared by the drag and
    /// resize handlers. Each motion event measures its delta from _pointerStart, not from the
    /// previous event.
    /// </summary>
    private Vector2 _pointerStart;
    private Vector2 _positionStart;
    private Vector2 _sizeStart;
    /// <summary>
    /// Set only while a left-button press on an open page is in progress; motion for any other page
    /// is ignored.
    /// </summary>
    private DrawerPage _draggingPage;
    private DrawerPage _resizingPage;
    /// <summary>
    /// Becomes true once a drag passes DragThreshold; the release handler reads it to tell a drag
    /// from a click.
    /// </summary>
    private bool _tabMoved;

    public event Action<string> DrawerClosed;
    public event Action<string> DrawerOpened;

    public bool HasOpenDrawer => _pages.Values.Any(page => page.Open);

    /// <summary>
    /// ClosedDrawerX puts a new drawer one full default width left of the host. ClosedTabX tucks a
    /// closed tab's left edge one unit past the host edge. OpenDrawerX is the left limit for
    /// dragging, which lets a drawer cover the tab column that ends before DefaultDrawerX.
    /// </summary>
    private static float ClosedDrawerX => -DrawerWidth;
    private static float ClosedTabX => -1.0f;
    private static float OpenDrawerX => 0.0f;
    private static float DefaultDrawerX => TabWidth;

    /// <summary>
    /// Ignoring the mouse on the host lets clicks on its empty area reach whatever lies beneath,
    /// while drawers, tabs and grips set their own filters to catch input. Child ZIndex values set
    /// later are added on top of this 120, since Godot z-indices are relative to the parent by
    /// default.
    /// </summary>
    public SlidingDrawerHost()
    {
        Name = "LeftDrawerHost";
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 120;
    }

    /// <summary>
    /// Builds one drawer and takes over content by reparenting it into the new wrapper.
    /// preferredHeight becomes the initial size, which later layout may clamp, and minimumWidth is
    /// the floor for resizing. A duplicate key throws before any node is created.
    /// </summary>
    public void Register(
        string key,
        string tabText,
        string title,
        string tooltip,
        Control content,
        float preferredHeight,
        float minimumWidth = MinimumDrawerWidth)
    {
        if (_pages.ContainsKey(key))
        {
            throw new InvalidOperationException(
                $"Drawer '{key}' is already registered.");
        }

        // Starts off-screen to the left; the Reflow(false) at the end then parks it in its closed
        // slot.
        var drawer = new PanelContainer
        {
            Name = $"{key}Drawer",
            MouseFilter = MouseFilterEnum.Stop,
            ClipContents = true,
            Position = new Vector2(ClosedDrawerX, DrawerTop),
            Size = new Vector2(DrawerWidth, preferredHeight),
            ZIndex = 1
        };

        var drawerStyle = GameTheme.Panel(
            GameTheme.Surface,
            GameTheme.BrassBright,
            7,
            1);

        // The square top-right corner is where GetAttachedTabPosition joins the tab to the drawer,
        // so the tab meets a straight edge.
        drawerStyle.CornerRadiusTopRight = 0;
        drawerStyle.ContentMarginRight = 1;
        drawer.AddThemeStyleboxOverride("panel", drawerStyle);
        AddChild(drawer);

        // Vertical stack inside the panel: the grab strip on top, the content wrapper taking the
        // remaining height, and the resize strip at the bottom.
        var drawerStack = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Pass
        };

        drawerStack.SetAnchorsAndOffsetsPreset(
            LayoutPreset.FullRect);

        drawerStack.AddThemeConstantOverride(
            "separation",
            0);

        drawer.AddChild(drawerStack);

        // The top strip drags the drawer. It stops mouse events so the press reaches
        // HandleDragInput instead of the content.
        var dragGrip = new Control
        {
            CustomMinimumSize = new Vector2(0f, GrabStripHeight),
            MouseFilter = MouseFilterEnum.Stop,
            MouseDefaultCursorShape = CursorShape.Move
        };

        var grabBar = new ColorRect
        {
            Color = new Color(GameTheme.Brass, 0.65f),
            MouseFilter = MouseFilterEnum.Ignore,
            Position = new Vector2(0f, 7f),
            Size = new Vector2(44f, 2f)
        };

        // The CenterTop anchors with offsets of -22 and 22 keep the 44-unit bar centred however
        // wide the drawer becomes.
        grabBar.SetAnchorsPreset(LayoutPreset.CenterTop);
        grabBar.OffsetLeft = -22f;
        grabBar.OffsetRight = 22f;

        dragGrip.AddChild(grabBar);
        drawerStack.AddChild(dragGrip);

        // Starts hidden. Open makes it visible, and MovePage hides it again once a close finishes.
        var drawerContent = new Control
        {
            Visible = false,
            MouseFilter = MouseFilterEnum.Pass,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };

        drawerStack.AddChild(drawerContent);
        // After this the caller's control lives under the drawer's wrapper, not its previous
        // parent.
        content.Reparent(drawerContent);

        // Removes the content's own panel background so only the drawer's panel style shows.
        ClearStructuralBackground(content);

        // The content fills the wrapper and is forced visible, since the wrapper now controls
        // visibility.
        content.SetAnchorsAndOffsetsPreset(
            LayoutPreset.FullRect);

        content.SizeFlagsHorizontal =
            Control.SizeFlags.ExpandFill;

        content.SizeFlagsVertical =
            Control.SizeFlags.ExpandFill;

        content.Visible = true;

        // Text stays empty because the visible caption is the rotated child label. Captions and
        // tooltips are kept as keys and resolved through GameLocalization, so RefreshLocalisation
        // can redo them.
        var tabButton = new Button
        {
            Name = $"{key}Tab",
            Text = string.Empty,
            TooltipText = ValteBex.Localization.GameLocalization.Text(tooltip),

            Position = new Vector2(ClosedTabX, DrawerTop),
            Size = new Vector2(TabWidth, TabHeight),
            CustomMinimumSize = new Vector2(TabWidth, TabHeight),

            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            ZIndex = 2
        };

        // Rotating by minus a quarter turn about the label's top-left turns the 60 by 22 box into
        // one spanning x 4 to 26 and y 4 to 64 inside the 31 by 68 tab, with text reading bottom
        // to top.
        var tabLabel = new Label
        {
            Text = ValteBex.Localization.GameLocalization.Text(tabText),
            MouseFilter = MouseFilterEnum.Ignore,

            Position = new Vector2(4f, 64f),
            Size = new Vector2(60f, 22f),
            Rotation = -Mathf.Pi / 2f,

            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        GameTheme.ApplyLabel(
            tabLabel,
            fontSize: 10);

        tabLabel.AddThemeColorOverride(
            "font_color",
            GameTheme.Brass);

        tabButton.AddChild(tabLabel);
        AddChild(tabButton);

        // An expanding spacer pushes the grip to the right end of the bottom strip, and only the
        // grip takes the mouse.
        var resizeStrip = new HBoxContainer
        {
            CustomMinimumSize = new Vector2(
                0f,
                GrabStripHeight),

            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };

        var resizeSpacer = new Control
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };

        var resizeGrip = new DrawerResizeGrip
        {
            TooltipText = ValteBex.Localization.GameLocalization.Text("DRAWER_RESIZE_TOOLTIP"),
            MouseFilter = MouseFilterEnum.Stop,
            MouseDefaultCursorShape = CursorShape.Fdiagsize,
            CustomMinimumSize = new Vector2(30f, GrabStripHeight),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd
        };

        resizeStrip.AddChild(resizeSpacer);
        resizeStrip.AddChild(resizeGrip);
        drawerStack.AddChild(resizeStrip);

        // drawerContent is passed as Host and the caller's control as Content.
        var page = new DrawerPage(
            title,
            tabText,
            tooltip,
            drawer,
            drawerContent,
            content,
            tabButton,
            tabLabel,
            dragGrip,
            resizeGrip,
            new Vector2(DrawerWidth, preferredHeight),
            minimumWidth);

        _pages.Add(key, page);
        _pageOrder.Add(key);

        // Each handler captures this page, so input is routed by closure rather than by key
        // lookup. The tab toggles on click, while the grab strip only drags.
        tabButton.GuiInput += input =>
            HandleDragInput(page, input, true);

        dragGrip.GuiInput += input =>
            HandleDragInput(page, input, false);

        resizeGrip.GuiInput += input =>
            HandleResizeInput(page, input);

        // Places the new tab in the closed stack immediately, without animation.
        StyleTab(page);
        Reflow(false);
    }

    /// <summary>
    /// Re-resolves every caption and tooltip for the current language, re-adding the marker that
    /// SetAttention appends when Attention is set.
    /// </summary>
    public void RefreshLocalisation()
    {
        foreach (var page in _pages.Values)
        {
            page.Label.Text =
                ValteBex.Localization.GameLocalization.Text(page.TabTextKey) +
                (page.Attention ? " •" : "");

            page.Button.TooltipText =
                ValteBex.Localization.GameLocalization.Text(page.TooltipKey);

            page.ResizeGrip.TooltipText =
                ValteBex.Localization.GameLocalization.Text("DRAWER_RESIZE_TOOLTIP");
        }
    }

    /// <summary>
    /// Returns early for unknown keys and for an unchanged flag. A change passes the flag to
    /// ApplyBodyFont, and StyleTab then switches the border and caption to BrassBright.
    /// </summary>
    public void SetAttention(string key, bool attention)
    {
        if (!_pages.TryGetValue(key, out var page) || page.Attention == attention)
        {
            return;
        }

        page.Attention = attention;
        page.Label.Text = ValteBex.Localization.GameLocalization.Text(page.TabTextKey) + (attention ? " •" : "");
        GameTheme.ApplyBodyFont(page.Label, 10, attention);
        StyleTab(page);
    }

    /// <summary>
    /// Drops a label from above the host onto a point near the drawer's top when it is open, or
    /// near its tab when it is closed, then frees it. Unknown keys, or a host outside the scene
    /// tree, return without creating anything.
    /// </summary>
    public void PlayRequestArrival(string key)
    {
        if (!_pages.TryGetValue(key, out var page) || !IsInsideTree())
        {
            return;
        }

        var from = page.Open
            ? page.Drawer.Position + new Vector2(page.Drawer.Size.X * 0.5f - 38f, 8f)
            : page.Button.Position + new Vector2(-23f, -2f);

        var envelope = new Label
        {
            Text = "✉",
            Position = new Vector2(from.X, -34f),
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = 40
        };

        GameTheme.ApplyBodyFont(envelope, 75, true);

        envelope.AddThemeColorOverride(
            "font_color",
            new Color("#F4EAD2"));

        AddChild(envelope);

        // The steps run in sequence: a 1.26 s bouncing drop from y -34 to from.Y; a 1.02 s tween
        // to from, where the label already sits, so it holds still; a 0.48 s fade; then QueueFree.
        // That is about 2.76 s in all, and freeing the host kills the tween bound to it.
        var tween = CreateTween();

        tween.SetEase(Tween.EaseType.Out)
             .SetTrans(Tween.TransitionType.Bounce);

        tween.TweenProperty(
            envelope,
            "position:y",
            from.Y,
            1.26);

        tween.SetEase(Tween.EaseType.InOut)
             .SetTrans(Tween.TransitionType.Cubic);

        tween.TweenProperty(
            envelope,
            "position",
            from,
            1.02);

        tween.TweenProperty(
            envelope,
            "modulate:a",
            0.0f,
            0.48);

        tween.TweenCallback(
            Callable.From(envelope.QueueFree));
    }

    /// <summary>
    /// Same drop, hold, fade and free sequence as PlayRequestArrival, but with a 30 by 30 coin
    /// texture placed slightly right of the drawer's centre.
    /// </summary>
    public void PlayDividendArrival(string key)
    {
        if (!_pages.TryGetValue(key, out DrawerPage page) || !IsInsideTree())
        {
            return;
        }

        var from = page.Open
            ? page.Drawer.Position + new Vector2(
                page.Drawer.Size.X * 0.5f + 12f,
                8f)
            : page.Button.Position + new Vector2(
                20f,
                -2f);

        var coins = new TextureRect
        {
            Name = "DividendArrivalCoins",
            Texture = Godot.GD.Load<Texture2D>(
                "res://Assets/Icons/dividend_coins.svg"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Size = new Vector2(30f, 30f),
            Position = new Vector2(from.X, -30f),
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = 45
        };

        AddChild(coins);

        var tween = CreateTween();

        tween.SetEase(Tween.EaseType.Out)
             .SetTrans(Tween.TransitionType.Bounce);

        tween.TweenProperty(
            coins,
            "position:y",
            from.Y,
            1.26);

        tween.SetEase(Tween.EaseType.InOut)
             .SetTrans(Tween.TransitionType.Cubic);

        tween.TweenProperty(
            coins,
            "position",
            from,
            1.02);

        tween.TweenProperty(
            coins,
            "modulate:a",
            0f,
            0.48);

        tween.TweenCallback(
            Callable.From(coins.QueueFree));
    }
    
    /// <summary>
    /// Same sequence again, with a 48 by 62 ProspectusDocumentIcon that starts higher, at y -76.
    /// </summary>
    public void PlayProspectusArrival(string key)
    {
        if (!_pages.TryGetValue(key, out DrawerPage page) || !IsInsideTree())
        {
            return;
        }

        var from = page.Open
            ? page.Drawer.Position + new Vector2(
                page.Drawer.Size.X * 0.5f - 30f,
                5f)
            : page.Button.Position + new Vector2(
                -16f,
                -4f);

        var document = new ProspectusDocumentIcon
        {
            Position = new Vector2(from.X, -76f),
            Size = new Vector2(48f, 62f),
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = 40
        };

        AddChild(document);

        var tween = CreateTween();

        tween.SetEase(Tween.EaseType.Out)
             .SetTrans(Tween.TransitionType.Bounce);

        tween.TweenProperty(
            document,
            "position:y",
            from.Y,
            1.26);

        tween.SetEase(Tween.EaseType.InOut)
             .SetTrans(Tween.TransitionType.Cubic);

        tween.TweenProperty(
            document,
            "position",
            from,
            1.02);

        tween.TweenProperty(
            document,
            "modulate:a",
            0f,
            0.48);

        tween.TweenCallback(
            Callable.From(document.QueueFree));
    }
    
    /// <summary>
    /// Only PanelContainer, ScrollContainer and TabContainer get their "panel" stylebox replaced
    /// with a fresh empty one; any other control keeps its look.
    /// </summary>
    private static void ClearStructuralBackground(
        Control content)
    {
        var empty = new StyleBoxEmpty();

        switch (content)
        {
            case PanelContainer panel:
                panel.AddThemeStyleboxOverride(
                    "panel",
                    empty);
                break;

            case ScrollContainer scroll:
                scroll.AddThemeStyleboxOverride(
                    "panel",
                    empty);
                break;

            case TabContainer tabContainer:
                tabContainer.AddThemeStyleboxOverride(
                    "panel",
                    empty);
                break;
        }
    }

    /// <summary>
    /// Throws for an unknown key, unlike GetTabControl, which returns null. The returned wrapper
    /// holds the caller's content, and its visibility follows the drawer's open state.
    /// </summary>
    public Control GetPageHost(string key)
    {
        return !_pages.TryGetValue(key, out var page)
            ? throw new InvalidOperationException(
                $"Drawer '{key}' is not registered.")
            : page.Host;
    }
    public Control GetTabControl(string key)
    {
        return !_pages.TryGetValue(
            key,
            out DrawerPage page)
            ? null
            : page.Button;
    }

    /// <summary>
    /// False for unknown keys as well as closed drawers, so Toggle on an unknown key reaches Open,
    /// which ignores it too.
    /// </summary>
    public bool IsOpen(string key) => _pages.TryGetValue(key, out var page) && page.Open;

    public void Toggle(string key)
    {
        if (IsOpen(key))
        {
            Close(key);
        }
        else
        {
            Open(key);
        }
    }

    /// <summary>
    /// Already-open or unknown keys return early, so DrawerOpened fires once per real opening. Host
    /// becomes visible before Reflow so the slide-in is seen, and a first-time slot is chosen
    /// before Reflow clamps the drawer and moves it there.
    /// </summary>
    public void Open(string key, bool animate = true)
    {
        if (!_pages.TryGetValue(key, out var page) || page.Open)
        {
            return;
        }

        page.Open = true;
        page.Host.Visible = true;

        if (!page.HasPlacement)
        {
            page.OpenPosition = FindAvailablePosition(page);
            page.HasPlacement = true;
        }

        BringToFront(page);
        StyleTab(page);
        Reflow(animate);
        DrawerOpened?.Invoke(key);
    }

    /// <summary>
    /// Raises the tab to 20 so the closed tab draws above every drawer. The page is then passed to
    /// Reflow as the closing page, so its content hides only after the slide-out. DrawerClosed
    /// fires before that animation ends.
    /// </summary>
    public void Close(string key, bool animate = true)
    {
        if (!_pages.TryGetValue(key, out var page) || !page.Open)
        {
            return;
        }

        page.Open = false;
        page.Button.ZIndex = 20;
        StyleTab(page);
        Reflow(animate, page);
        DrawerClosed?.Invoke(key);
    }

    /// <summary>
    /// Snapshots the open keys first, so the loop closes exactly the drawers open at the start,
    /// each firing its own DrawerClosed.
    /// </summary>
    public void Close(bool animate = true)
    {
        foreach (string key in _pageOrder.Where(IsOpen).ToList())
        {
            Close(key, animate);
        }
    }

    /// <summary>
    /// After a host resize, every open drawer is re-clamped into the new bounds and the closed tabs
    /// are restacked, without animation.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            Reflow(false);
        }
    }

    /// <summary>
    /// Open drawers go first, each clamped and moved to its stored spot. Closed ones then take
    /// successive rows at y 6, 78, 150 and so on (68 plus 4 apart), each drawer parked one full
    /// width left of the host. Only closingPage gets hideAfter, so just the drawer being closed
    /// hides its content at the end of its slide.
    /// </summary>
    private void Reflow(bool animate, DrawerPage closingPage = null)
    {
        foreach (var page in _pageOrder.Select(key => _pages[key])
            .Where(candidate => candidate.Open))
        {
            ClampPage(page);

            MovePage(
                page,
                page.OpenPosition,
                GetAttachedTabPosition(page),
                animate,
                false);
        }

        int closedRow = 0;
        foreach (var page in _pageOrder.Select(key => _pages[key])
            .Where(candidate => !candidate.Open))
        {
            float y = DrawerTop + (closedRow * (TabHeight + 4.0f));
            MovePage(
                page,
                new Vector2(-page.Drawer.Size.X, y),
                new Vector2(ClosedTabX, y),
                animate,
                page == closingPage);
            closedRow++;
        }
    }

    /// <summary>
    /// Scans columns from x 31, stepping by drawer width plus tab width plus gap. In each column it
    /// walks, top to bottom, the open drawers that overlap it horizontally, looking for the first
    /// vertical gap that fits. For a 390-wide drawer in a 1280-wide host, the columns are 31 and
    /// 458, because 885 plus 421 exceeds 1280. If nothing fits it falls back to (31, 6), which may
    /// overlap another drawer.
    /// </summary>
    private Vector2 FindAvailablePosition(DrawerPage page)
    {
        ClampPageSize(page);
        var occupiedDrawers = _pages.Values
            .Where(candidate => candidate.Open && !ReferenceEquals(candidate, page))
            .Select(candidate => new Rect2(candidate.OpenPosition, candidate.Drawer.Size))
            .ToList();

        for (
            float column = DefaultDrawerX;
            column + page.Drawer.Size.X + TabWidth <= Size.X;
            column += page.Drawer.Size.X + TabWidth + DrawerGap)
        {
            float y = DrawerTop;
            foreach (var occupied in occupiedDrawers
                .Where(rect => rect.End.X > column && rect.Position.X < column + page.Drawer.Size.X)
                .OrderBy(rect => rect.Position.Y))
            {
                // The drawer fits above this rectangle with a gap to spare, and later rectangles
                // start no higher, so the search in this column stops. Example: a 300-high drawer
                // against an occupied 200-high drawer at y 6 fails this test and moves to y 212,
                // which fits if the host is at least 518 high.
                if (y + page.Drawer.Size.Y + DrawerGap <= occupied.Position.Y)
                {
                    break;
                }

                // Max keeps y from moving back up when a rectangle ends above one already passed.
                y = Mathf.Max(y, occupied.End.Y + DrawerGap);
            }

            if (y + page.Drawer.Size.Y <= Size.Y - DrawerTop)
            {
                return new Vector2(column, y);
            }
        }

        return new Vector2(DefaultDrawerX, DrawerTop);
    }

    /// <summary>
    /// Shared by the tab (toggleOnClick true) and the grab strip (false). A press arms dragging
    /// only for an open drawer, so a closed tab can be clicked but not dragged. A release toggles
    /// only on the tab, and only if no drag passed the threshold. Positions come from the viewport,
    /// which stays fixed while the dragged control moves under the pointer.
    /// </summary>
    private void HandleDragInput(DrawerPage page, InputEvent input, bool toggleOnClick)
    {
        if (input is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left)
        {
            if (mouse.Pressed)
            {
                _pointerStart = GetViewport().GetMousePosition();
                _positionStart = page.OpenPosition;
                _tabMoved = false;
                _draggingPage = page.Open ? page : null;
                if (page.Open)
                {
                    BringToFront(page);
                }
            }
            else
            {
                // Checked before _draggingPage is cleared, so a release that ends a real drag does
                // not also toggle.
                bool moved = ReferenceEquals(_draggingPage, page) && _tabMoved;
                _draggingPage = null;
                if (!moved && toggleOnClick)
                {
                    // The key is recovered by a linear search for this page object in _pageOrder.
                    Toggle(_pageOrder.First(key => ReferenceEquals(_pages[key], page)));
                }
            }

            // Accepting both press and release keeps them from reaching controls behind the tab or
            // strip.
            if (toggleOnClick)
            {
                page.Button.AcceptEvent();
            }
            else
            {
                page.GrabStrip.AcceptEvent();
            }
            return;
        }

        // The button check ignores motion after a release this control never received, which would
        // otherwise leave _draggingPage set.
        if (input is InputEventMouseMotion && ReferenceEquals(_draggingPage, page) &&
            Input.IsMouseButtonPressed(MouseButton.Left))
        {
            var delta = GetViewport().GetMousePosition() - _pointerStart;
            // Once the threshold is passed, _tabMoved stays true, so later motion moves the drawer
            // even if the pointer returns near the start.
            if (!_tabMoved && delta.Length() < DragThreshold)
            {
                return;
            }
            _tabMoved = true;
            // Moves directly, without a tween, clamped so the drawer and its attached tab stay
            // inside the host; the tab follows the drawer.
            page.OpenPosition = ClampPagePosition(page, _positionStart + delta);
            page.Drawer.Position = page.OpenPosition;
            page.Button.Position = GetAttachedTabPosition(page);
            if (toggleOnClick)
            {
                page.Button.AcceptEvent();
            }
            else
            {
                page.GrabStrip.AcceptEvent();
            }
        }
    }

    /// <summary>
    /// The new size is the start size plus the pointer delta, clamped between the page minimum and
    /// what fits right of and below the current position. With a 1280 by 720 host and the drawer at
    /// (31, 6), the width may reach 1218 and the height 708. A release clears resizing only for the
    /// page that started it.
    /// </summary>
    private void HandleResizeInput(DrawerPage page, InputEvent input)
    {
        if (input is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left)
        {
            if (mouse.Pressed)
            {
                _pointerStart = GetViewport().GetMousePosition();
                _sizeStart = page.Drawer.Size;
                _resizingPage = page;
                BringToFront(page);
            }
            else if (ReferenceEquals(_resizingPage, page))
            {
                _resizingPage = null;
            }

            page.ResizeGrip.AcceptEvent();
            return;
        }

        if (input is InputEventMouseMotion && ReferenceEquals(_resizingPage, page) &&
            Input.IsMouseButtonPressed(MouseButton.Left))
        {
            var delta = GetViewport().GetMousePosition() - _pointerStart;
            // Max with the minimums keeps each upper bound at or above the lower bound passed to
            // Clamp.
            var maximum = new Vector2(
                Mathf.Max(page.MinimumWidth, Size.X - page.OpenPosition.X - TabWidth),
                Mathf.Max(MinimumDrawerHeight, Size.Y - page.OpenPosition.Y - DrawerTop));
            page.Drawer.Size = (_sizeStart + delta).Clamp(
                new Vector2(page.MinimumWidth, MinimumDrawerHeight),
                maximum);
            // Written back so later reflows keep the user's size.
            page.UserSize = page.Drawer.Size;
            page.Button.Position = GetAttachedTabPosition(page);
            page.ResizeGrip.AcceptEvent();
        }
    }

    private void ClampPage(DrawerPage page)
    {
        ClampPageSize(page);
        page.OpenPosition = ClampPagePosition(page, page.OpenPosition);
    }

    /// <summary>
    /// These bounds ignore position: width up to host width minus tab width, height up to host
    /// height minus the top and bottom margins. The clamped size goes back into UserSize, so a host
    /// that shrinks and grows again does not restore the earlier size.
    /// </summary>
    private void ClampPageSize(DrawerPage page)
    {
        var maximum = new Vector2(
            Mathf.Max(page.MinimumWidth, Size.X - TabWidth),
            Mathf.Max(MinimumDrawerHeight, Size.Y - (DrawerTop * 2.0f)));
        page.Drawer.Size = page.UserSize.Clamp(
            new Vector2(page.MinimumWidth, MinimumDrawerHeight),
            maximum);
        page.UserSize = page.Drawer.Size;
    }

    /// <summary>
    /// Keeps the drawer and its attached tab inside the host. For a 390 by 300 drawer in a 1280 by
    /// 720 host, x ranges from 0 to 859 and y from 6 to 414. In a host too small for the drawer,
    /// the Max calls pin it to (0, 6).
    /// </summary>
    private Vector2 ClampPagePosition(DrawerPage page, Vector2 position)
    {
        var maximum = new Vector2(
            Mathf.Max(OpenDrawerX, Size.X - page.Drawer.Size.X - TabWidth),
            Mathf.Max(DrawerTop, Size.Y - page.Drawer.Size.Y - DrawerTop));
        return position.Clamp(new Vector2(OpenDrawerX, DrawerTop), maximum);
    }

    /// <summary>
    /// A 390-wide drawer at x 31 puts its tab at x 419, level with the drawer's top.
    /// </summary>
    private static Vector2 GetAttachedTabPosition(DrawerPage page)
    {
        return new Vector2(
            page.OpenPosition.X + page.Drawer.Size.X - AttachedTabOverlap,
            page.OpenPosition.Y);
    }

    /// <summary>
    /// Only the selected drawer is raised to 5; all others drop to 1. An open drawer's tab takes
    /// its drawer's index so they stack together, while closed tabs stay at 20, above every drawer.
    /// </summary>
    private void BringToFront(DrawerPage selectedPage)
    {
        foreach (var page in _pages.Values)
        {
            page.Drawer.ZIndex = ReferenceEquals(page, selectedPage) ? 5 : 1;
            page.Button.ZIndex = page.Open ? page.Drawer.ZIndex : 20;
        }
    }

    /// <summary>
    /// Kills any slide still running on this page, which also drops its pending hide callback, so
    /// reopening mid-close leaves the content visible. Without animation, or outside the tree,
    /// positions are set at once, and the wrapper is hidden if the page is closed.
    /// </summary>
    private void MovePage(
        DrawerPage page,
        Vector2 drawerPosition,
        Vector2 tabPosition,
        bool animate,
        bool hideAfter)
    {
        page.Tween?.Kill();

        if (!animate || !IsInsideTree())
        {
            page.Drawer.Position = drawerPosition;
            page.Button.Position = tabPosition;
            if (hideAfter || !page.Open)
            {
                page.Host.Visible = false;
            }
            return;
        }

        page.Tween = CreateTween();
        page.Tween.SetEase(Tween.EaseType.Out);
        page.Tween.SetTrans(Tween.TransitionType.Cubic);
        // Drawer and tab slide together; turning parallel off afterwards makes the hide callback
        // wait until both finish.
        page.Tween.SetParallel();
        page.Tween.TweenProperty(
            page.Drawer, "position", drawerPosition, AnimationSeconds);
        page.Tween.TweenProperty(
            page.Button, "position", tabPosition, AnimationSeconds);
        page.Tween.SetParallel(false);
        if (hideAfter)
        {
            page.Tween.TweenCallback(
                Callable.From(() => page.Host.Visible = false));
        }
    }

    /// <summary>
    /// Borders go on the top, right and bottom only, with rounded right corners. The fill depends
    /// on open state, while the border and caption use BrassBright when the tab is open or has
    /// attention. Hover and pressed use copies of the same box, so the tab looks unchanged in those
    /// states.
    /// </summary>
    private static void StyleTab(DrawerPage page)
    {
        var fill = page.Open ? GameTheme.Surface : GameTheme.SurfaceRaised;
        var border = page.Open || page.Attention ? GameTheme.BrassBright : GameTheme.Brass;
        var style = new StyleBoxFlat
        {
            BgColor = fill,
            BorderColor = border,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopRight = 5,
            CornerRadiusBottomRight = 5,
            ContentMarginLeft = 2,
            ContentMarginRight = 2
        };

        page.Button.AddThemeStyleboxOverride("normal", style);
        page.Button.AddThemeStyleboxOverride("hover", style.Duplicate() as StyleBoxFlat ?? style);
        page.Button.AddThemeStyleboxOverride("pressed", style.Duplicate() as StyleBoxFlat ?? style);
        page.Label.AddThemeColorOverride(
            "font_color", page.Open || page.Attention ? GameTheme.BrassBright : GameTheme.Brass);
    }
}
