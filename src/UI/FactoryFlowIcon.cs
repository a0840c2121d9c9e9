/*
 * Draws a 20 by 16 factory glyph (sawtooth roof, body, chimney and two windows), each part a
 * lighter or darker shade of Accent under a dark outline.
 */
using Godot;

namespace ValteBex.UI;

public partial class FactoryFlowIcon : Control
{
    public Color Accent { get; set; } = GameTheme.BrassBright;

    public FactoryFlowIcon()
    {
        CustomMinimumSize = new Vector2(20, 16);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        Color outline = new("#101418");
        Vector2[] process =
        [
            new(2, 8), new(2, 5), new(6, 8), new(6, 5), new(10, 8), new(10, 5), new(14, 8), new(18, 8)
        ];
        // Each part is filled before its outline so the outline stays on top.
        DrawPolygon(process, [Accent.Lightened(.12f)]);
        DrawPolyline(process, outline, 1);
        Rect2 body = new(2, 8, 16, 7);
        DrawRect(body, Accent.Darkened(.16f));
        DrawRect(body, outline, false, 1);
        Rect2 chimney = new(14, 2, 3, 6);
        DrawRect(chimney, Accent.Darkened(.28f));
        DrawRect(chimney, outline, false, 1);
        DrawRect(new Rect2(5, 10, 3, 3), new Color("#20282D"));
        DrawRect(new Rect2(10, 10, 3, 3), new Color("#20282D"));
    }
}
