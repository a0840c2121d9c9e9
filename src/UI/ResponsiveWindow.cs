using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ValteBex.UI;

/// <summary>
/// Keeps modal windows usable when the Godot editor or exported project starts at a smaller viewport.
/// </summary>
public static class ResponsiveWindow
{
    private const int HorizontalMargin = 48;
    private const int TopReachableMargin = 92;
    private const int BottomReachableMargin = 24;
    private const int RightReachableHandleWidth = 96;
    private static readonly Dictionary<string, Vector2I> RememberedSizes = new();

    public static void PopupCentered(Window window, Vector2I preferredSize, Vector2I minimumSize)
    {
        var rootWindow = window.GetTree()?.Root;
        // Embedded subwindows are placed inside the root viewport, which the positions computed
        // below assume.
        if (rootWindow is not null) rootWindow.GuiEmbedSubwindows = true;

        window.KeepTitleVisible = true;
        // A window that is already open keeps its current size and is only pulled back into view.
        if (window.Visible)
        {
            ClampToViewport(window);
            window.GrabFocus();
            return;
        }

        var viewportSize = GetRootViewportSize(window);
        var maxWidth = Mathf.Max(minimumSize.X, viewportSize.X - HorizontalMargin);
        // The height budget leaves TopReachableMargin above and BottomReachableMargin below. For
        // example, a 720-high viewport gives 720 - 92 - 24 = 604, unless minimumSize.Y is larger,
        // and then the minimum wins.
        var maxHeight = Mathf.Max(minimumSize.Y, viewportSize.Y - TopReachableMargin - BottomReachableMargin);
        // Only resizable windows reopen at a remembered size. Fixed windows always start from
        // preferredSize.
        var requestedSize = !window.Unresizable && RememberedSizes.TryGetValue(GetWindowKey(window), out var retainedSize)
            ? retainedSize
            : preferredSize;
        var fittedSize = new Vector2I(
            Mathf.Clamp(requestedSize.X, minimumSize.X, maxWidth),
            Mathf.Clamp(requestedSize.Y, minimumSize.Y, maxHeight));

        // Godot may size a subwindow to its internal control minimum at the instant it
        // enters the tree. Applying the fitted minimum first prevents bottom controls
        // from being anchored below a reachable viewport.
        window.MinSize = window.Unresizable
            ? fittedSize
            : new Vector2I(Mathf.Min(minimumSize.X, maxWidth), Mathf.Min(minimumSize.Y, maxHeight));
        window.Size = fittedSize;
        window.PopupCentered(fittedSize);
        // Size is set again after the popup call so the fitted size holds even if PopupCentered
        // resized the window.
        window.Size = fittedSize;
        if (window.Unresizable) CenterInViewport(window, viewportSize, fittedSize);
        ClampToViewport(window);
        // The remembered size is the one left after clamping, so a window that was shrunk to fit
        // reopens at that smaller size.
        if (!window.Unresizable) RememberedSizes[GetWindowKey(window)] = window.Size;

        // Focus is requested once the popup has finished entering the tree.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(window) && window.Visible) window.GrabFocus();
        }).CallDeferred();
    }

    public static void ClampToViewport(Window window)
    {
        var viewportSize = GetRootViewportSize(window);
        if (window.Unresizable)
        {
            // Fixed-size modals are used by full-screen tools. Keep their own size, but keep
            // their position inside the viewport.
            var fixedPosition = window.Position;
            window.Position = new Vector2I(
                Mathf.Clamp(fixedPosition.X, 0, Mathf.Max(0, viewportSize.X - window.Size.X)),
                Mathf.Clamp(fixedPosition.Y, 0, Mathf.Max(0, viewportSize.Y)));
            return;
        }

        var maxHeight = Mathf.Max(window.MinSize.Y, viewportSize.Y - TopReachableMargin - BottomReachableMargin);
        if (window.Size.Y > maxHeight)
            window.Size = new Vector2I(window.Size.X, maxHeight);

        var position = window.Position;
        var maxTitleY = Mathf.Max(TopReachableMargin, viewportSize.Y);
        var fittedY = Mathf.Clamp(position.Y, TopReachableMargin, maxTitleY);
        var maxTitleX = viewportSize.X - RightReachableHandleWidth;
        // Clamping X between these bounds keeps at least RightReachableHandleWidth pixels of the
        // window on screen at either edge, so it can still be dragged back. For example, with a
        // 1280-wide viewport and a 600-wide window, X stays within -504..1184.
        var minTitleX = -window.Size.X + RightReachableHandleWidth;
        var fittedX = Mathf.Clamp(position.X, minTitleX, maxTitleX);
        var fittedPosition = new Vector2I(fittedX, fittedY);
        if (fittedPosition != position)
            window.Position = fittedPosition;
        if (!window.Unresizable)
            RememberedSizes[GetWindowKey(window)] = window.Size;
    }

    private static Vector2I GetRootViewportSize(Window window)
    {
        // Prefer the root viewport's visible size; fall back to the window's own viewport.
        var rootViewportSize = window.GetTree()?.Root is { } rootWindow
            ? (Vector2I)rootWindow.GetVisibleRect().Size
            : Vector2I.Zero;
        // A zero in either axis means the root has no usable size yet, so the window's own
        // viewport is used instead.
        if (rootViewportSize.X > 0 && rootViewportSize.Y > 0) return rootViewportSize;

        return (Vector2I)window.GetViewport().GetVisibleRect().Size;
    }

    private static void CenterInViewport(Window window, Vector2I viewportSize, Vector2I size)
    {
        var centeredX = Mathf.Max(0, (viewportSize.X - size.X) / 2);
        var centeredY = Mathf.Max(
            TopReachableMargin,
            (viewportSize.Y - size.Y) / 2);
        window.Position = new Vector2I(
            centeredX,
            centeredY);
    }

    /// <summary>
    /// Windows are keyed by type and node name, so two windows sharing both also share one
    /// remembered size.
    /// </summary>
    private static string GetWindowKey(Window window) => $"{window.GetType().FullName}:{window.Name}";
}
