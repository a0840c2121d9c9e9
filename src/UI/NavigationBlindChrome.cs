/*
 * Draws a fabric-blind navigation chrome from one source texture by slicing fixed regions of it: a
 * 100-pixel header rail, a tiled fabric panel below that band, and seam strips that end in a brass
 * line. NavigationBlindChromeMetrics holds the source-pixel coordinates and maps them to display x
 * positions, so the three controls line up when they have the same width. Each control draws
 * nothing until SetSourceTexture is called, and each redraws on resize.
 */
using Godot;

namespace ValteBex.UI;

internal static class NavigationBlindChromeMetrics
{
    public const float RailArtworkWidth = 2172f;
    public const float RailSourceTop = 127f;
    public const float RailSourceHeight = 170f;
    public const float RailDisplayHeight = 100f;
    public const float HeaderCentreSourceLeft = 620f;
    public const float HeaderCentreSourceRight = 1552f;
    public const float FabricSourceTop = 297f;
    public const float FabricSourceHeight = 190f;

    public const float LeftSeamSourceLeft = 80f;
    public const float LeftSeamSourceWidth = 45f;
    public const float LeftFabricSourceLeft = 125f;
    public const float LeftFabricSourceRight = 850f;
    public const float RightFabricSourceLeft = 1322f;
    public const float RightFabricSourceRight = 2047f;
    public const float RightSeamSourceLeft = 2047f;
    public const float RightSeamSourceWidth = 46f;
    public const float RightPanelSourceRight = 2093f;

    /// <summary>
    /// Vertical scale from the 170-pixel source rail to the 100-pixel display rail, 100 / 170 ≈
    /// 0.588. The header centre's width also uses it, so that slice keeps its aspect ratio.
    /// </summary>
    public static float HeaderScale => RailDisplayHeight / RailSourceHeight;
    public static float HeaderCentreDisplayWidth => (HeaderCentreSourceRight - HeaderCentreSourceLeft) * HeaderScale;
    /// <summary>
    /// The centre is 932 × 0.588 ≈ 548.2 wide at every control width. The two sides share the rest
    /// equally, and the result clamps to zero when the control is narrower than the centre.
    /// </summary>
    public static float HeaderSideDisplayWidth(float width) => Mathf.Max(0f, (width - HeaderCentreDisplayWidth) / 2f);
    /// <summary>
    /// Each side stretches a 620-pixel source strip (0–620 on the left, 1552–2172 on the right) to
    /// the side width, so its horizontal scale differs from HeaderScale. At width 1200 the side is
    /// (1200 − 548.2) / 2 ≈ 325.9 and this scale is about 0.526.
    /// </summary>
    public static float HeaderSideScale(float width) => HeaderSideDisplayWidth(width) / HeaderCentreSourceLeft;

    /// <summary>
    /// Piecewise-linear map from a source x to a display x that matches how NavigationBlindHeader
    /// stretches its three slices. The left slice is scaled from 0, the right slice is measured
    /// back from the right edge, and the centre uses HeaderScale. At width 1200, source 80 maps to
    /// about 42.1 and source 2093 to 1200 − 79 × 0.526 ≈ 1158.5.
    /// </summary>
    public static float DisplayX(float sourceX, float width)
    {
        float sideWidth = HeaderSideDisplayWidth(width);
        if (sourceX <= HeaderCentreSourceLeft)
            return sourceX * HeaderSideScale(width);
        if (sourceX >= HeaderCentreSourceRight)
            return width - (RailArtworkWidth - sourceX) * HeaderSideScale(width);
        return sideWidth + (sourceX - HeaderCentreSourceLeft) * HeaderScale;
    }
    /// <summary>
    /// Display height of one fabric tile, 190 × 0.588 ≈ 111.8.
    /// </summary>
    public static float FabricTileHeight => FabricSourceHeight * HeaderScale;
}

public partial class NavigationBlindHeader : Control
{
    private Texture2D _sourceTexture;
    public void SetSourceTexture(Texture2D texture) { _sourceTexture = texture; QueueRedraw(); }
    public override void _Ready() { Resized += QueueRedraw; QueueRedraw(); }
    public override void _Draw()
    {
        const float headerHeight = 100f;
        // Controls narrower than 220 pixels draw nothing.
        if (_sourceTexture is null || Size.X < 220f) return;
        float sideWidth = NavigationBlindChromeMetrics.HeaderSideDisplayWidth(Size.X);
        float centreWidth = NavigationBlindChromeMetrics.HeaderCentreDisplayWidth;
        const float sourceTop = NavigationBlindChromeMetrics.RailSourceTop;
        const float sourceHeight = NavigationBlindChromeMetrics.RailSourceHeight;
        const float sourceLeftEnd = NavigationBlindChromeMetrics.HeaderCentreSourceLeft;   // Left fabric border ends.
        const float sourceRightStart = NavigationBlindChromeMetrics.HeaderCentreSourceRight; // Right fabric border begins.

        // The three destination rects add up to the control width only while the side width is not
        // clamped. The outer slices stretch horizontally, and every slice is squashed to the same
        // 100-pixel height.
        DrawTextureRectRegion(_sourceTexture, new Rect2(0, 0, sideWidth, headerHeight), new Rect2(0, sourceTop, sourceLeftEnd, sourceHeight));
        DrawTextureRectRegion(_sourceTexture, new Rect2(sideWidth, 0, centreWidth, headerHeight), new Rect2(sourceLeftEnd, sourceTop, sourceRightStart - sourceLeftEnd, sourceHeight));
        DrawTextureRectRegion(_sourceTexture, new Rect2(sideWidth + centreWidth, 0, sideWidth, headerHeight), new Rect2(sourceRightStart, sourceTop, NavigationBlindChromeMetrics.RailArtworkWidth - sourceRightStart, sourceHeight));
    }
}

/// Sampled from the authored seams to the panel's visible right edge.
public partial class NavigationBlindPanelSurface : Control
{
    private Texture2D _sourceTexture;
    public void SetSourceTexture(Texture2D texture) { _sourceTexture = texture; QueueRedraw(); }
    public override void _Ready() { Resized += QueueRedraw; QueueRedraw(); }
    public override void _Draw()
    {
        const float headerHeight = 100f, sourceTop = NavigationBlindChromeMetrics.FabricSourceTop, sourceHeight = NavigationBlindChromeMetrics.FabricSourceHeight;
        const float sourceLeft = NavigationBlindChromeMetrics.LeftFabricSourceLeft, sourceLeftEnd = NavigationBlindChromeMetrics.LeftFabricSourceRight, sourceRightStart = NavigationBlindChromeMetrics.RightFabricSourceLeft, sourceRightEnd = NavigationBlindChromeMetrics.RightFabricSourceRight;
        // Nothing is drawn until the control is taller than the 100-pixel header band it leaves
        // clear.
        if (_sourceTexture is null || Size.X < 220f || Size.Y <= headerHeight)
            return;
        // Both bounds pass the left seam's outer edge (source 80) and the right seam's right edge
        // (source 2093) through DisplayX. This keeps the fabric aligned with
        // NavigationBlindStitching and the header at the same width.
        float leftEdge = NavigationBlindChromeMetrics.DisplayX(NavigationBlindChromeMetrics.LeftSeamSourceLeft, Size.X);
        float rightEdge = NavigationBlindChromeMetrics.DisplayX(NavigationBlindChromeMetrics.RightPanelSourceRight, Size.X);
        // Each half of the span gets its own 725-pixel fabric strip stretched to fit, so this
        // panel never samples source x 850–1322.
        float splitX = (leftEdge + rightEdge) / 2f;
        float tileHeight = NavigationBlindChromeMetrics.FabricTileHeight;

        // Tiles stack from y 100 in steps of about 111.8. The last tile starts above Size.Y and
        // can run past it.
        for (float y = headerHeight; y < Size.Y; y += tileHeight)
        {
            DrawTextureRectRegion(_sourceTexture, new Rect2(leftEdge, y, splitX - leftEdge, tileHeight), new Rect2(sourceLeft, sourceTop, sourceLeftEnd - sourceLeft, sourceHeight));
            DrawTextureRectRegion(_sourceTexture, new Rect2(splitX, y, rightEdge - splitX, tileHeight), new Rect2(sourceRightStart, sourceTop, sourceRightEnd - sourceRightStart, sourceHeight));
        }
    }
}

public partial class NavigationBlindStitching : Control
{
    private Texture2D _sourceTexture;
    public void SetSourceTexture(Texture2D texture) { _sourceTexture = texture; QueueRedraw(); }
    public override void _Ready() { Resized += QueueRedraw; QueueRedraw(); }
    public override void _Draw()
    {
        const float sourceTop = NavigationBlindChromeMetrics.FabricSourceTop, sourceHeight = NavigationBlindChromeMetrics.FabricSourceHeight;
        const float leftSourceX = NavigationBlindChromeMetrics.LeftSeamSourceLeft, leftSourceWidth = NavigationBlindChromeMetrics.LeftSeamSourceWidth, rightSourceX = NavigationBlindChromeMetrics.RightSeamSourceLeft, rightSourceWidth = NavigationBlindChromeMetrics.RightSeamSourceWidth;
        // Drawing is skipped when the control is too narrow or under 12 pixels tall.
        if (_sourceTexture is null || Size.X < 220f || Size.Y < 12f)
            return;
        const float headerHeight = 100f;
        // Seam widths use the side scale rather than HeaderScale, because both seams lie in the
        // outer source slices (80–125 and 2047–2093), where DisplayX applies that scale.
        float scale = NavigationBlindChromeMetrics.HeaderSideScale(Size.X);
        float leftX = NavigationBlindChromeMetrics.DisplayX(leftSourceX, Size.X);
        float leftWidth = leftSourceWidth * scale;
        float rightX = NavigationBlindChromeMetrics.DisplayX(rightSourceX, Size.X);
        float rightWidth = rightSourceWidth * scale;
        // Tiling stops one pixel above the bottom, where the brass line goes.
        float bottom = Size.Y - 1f;
        float tileHeight = NavigationBlindChromeMetrics.FabricTileHeight;

        for (float y = headerHeight; y < bottom; y += tileHeight)
        {
            DrawTextureRectRegion(_sourceTexture, new Rect2(leftX, y, leftWidth, tileHeight), new Rect2(leftSourceX, sourceTop, leftSourceWidth, sourceHeight));
            DrawTextureRectRegion(_sourceTexture, new Rect2(rightX, y, rightWidth, tileHeight), new Rect2(rightSourceX, sourceTop, rightSourceWidth, sourceHeight));
        }
        Color brass = new("#B19769");
        // HeaderScale is about 0.588, so the line is 1 pixel wide.
        float seamWidth = Mathf.Max(1f, NavigationBlindChromeMetrics.HeaderScale);
        // The line spans from the left seam's outer edge to the right seam's outer edge, the same
        // span the panel surface fills.
        DrawLine(new Vector2(leftX, bottom), new Vector2(rightX + rightWidth, bottom), brass, seamWidth);
    }
}
