/*
 * Draws a small round info glyph, a dot over a short bar inside an outlined disc, and repaints it
 * brighter while the mouse hovers.
 */
using Godot;

namespace ValteBex.UI;

/// <summary>
/// Compact round info icon drawn as a dot over a short bar.
/// It brightens its accent while hovered.
/// </summary>
internal partial class InfoTooltipIcon : Control
{
    private bool _hovered;

    public bool IsHovered => _hovered;

    public InfoTooltipIcon()
    {
        CustomMinimumSize = new Vector2(20, 20);
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.Help;
        // _Draw runs again only when asked, so each hover change queues a redraw to swap the
        // accent.
        MouseEntered += () => { _hovered = true; QueueRedraw(); };
        MouseExited += () => { _hovered = false; QueueRedraw(); };
    }

    public override void _Draw()
    {
        var center = Size * 0.5f;
        // At the 20x20 minimum size this gives a radius of 7.8, just inside the half-width of 10.
        float radius = Mathf.Min(Size.X, Size.Y) * 0.39f;
        Color accent = _hovered ? GameTheme.BrassBright : GameTheme.Brass;
        DrawCircle(center, radius, new Color("#172026"));
        DrawCircle(center, radius, accent, filled: false, width: 1.5f, antialiased: true);
        // The dot and bar offsets are fixed pixels, so they do not scale when the control grows.
        DrawCircle(center + new Vector2(0f, -3.6f), 1.15f, accent);
        DrawLine(
            center + new Vector2(0f, -0.5f),
            center + new Vector2(0f, 4.5f),
            accent,
            width: 2.0f,
            antialiased: true);
    }
}
