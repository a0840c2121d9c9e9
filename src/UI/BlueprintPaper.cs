/*
 * Paints a blueprint background: a blue fill, a 16-pixel grid where every fourth line is brighter
 * and thicker, and a 2-pixel ink border. It ignores the mouse, clips its children and redraws
 * whenever it is resized.
 */
using Godot;

namespace ValteBex.UI;

internal partial class BlueprintPaper : Control
{
    public static readonly Color Ink = new("#D8F3FF");
    private static readonly Color Paper = new("#174F83");
    private static readonly Color GridMinor = new(0.65f, 0.86f, 0.96f, 0.12f);
    private static readonly Color GridMajor = new(0.72f, 0.9f, 1f, 0.22f);

    public BlueprintPaper()
    {
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), Paper);
        // Major lines fall on columns 0, 4, 8…, which is x = 0, 64, 128…; the `<=` also draws a
        // line on the far edge when the width is a multiple of 16.
        for (int column = 0, x = 0; x <= Size.X; column++, x += 16)
            DrawLine(new Vector2(x, 0), new Vector2(x, Size.Y), column % 4 == 0 ? GridMajor : GridMinor, column % 4 == 0 ? 1.2f : 0.7f);
        for (int row = 0, y = 0; y <= Size.Y; row++, y += 16)
            DrawLine(new Vector2(0, y), new Vector2(Size.X, y), row % 4 == 0 ? GridMajor : GridMinor, row % 4 == 0 ? 1.2f : 0.7f);
        // The 1-pixel inset keeps the 2-pixel outline inside the rect, and Max(0) stops a negative
        // size on controls smaller than 2 pixels.
        DrawRect(new Rect2(new Vector2(1, 1), new Vector2(Mathf.Max(0, Size.X - 2), Mathf.Max(0, Size.Y - 2))), Ink, false, 2);
    }

    public override void _Notification(int what)
    {
        // Godot only calls _Draw again after a queued redraw, so without this the grid would keep
        // its old size.
        if (what == NotificationResized) QueueRedraw();
    }
}
