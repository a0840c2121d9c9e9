/*
 * Draws a decorative spiral binding: a dark vertical spine with a pair of holes every 34 pixels,
 * each pair joined by three stacked half-sine arcs for shadow, body and highlight.
 */
using Godot;

namespace ValteBex.UI;

public partial class SpiralBinding : Control
{
    public SpiralBinding()
    {
        CustomMinimumSize = new Vector2(38, 0);
        // Ignoring the mouse lets clicks pass to controls beneath.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        float spineX = Size.X * 0.5f;
        DrawRect(new Rect2(spineX - 4, 0, 8, Size.Y), new Color("#171819"));

        // A height of 120 gives rings at 26, 60 and 94, since 128 is not below 102.
        for (float y = 26; y < Size.Y - 18; y += 34)
        {
            Vector2 left = new(4, y);
            Vector2 right = new(Size.X - 4, y);
            DrawCircle(left, 5.5f, new Color("#090B0C"));
            DrawCircle(right, 5.5f, new Color("#090B0C"));

            // The shadow sits 2 pixels lower and is drawn first, so the brighter strokes paint
            // over it.
            Vector2[] points = BuildHorizontalLoop(left, right, y + 2, 8);
            DrawPolyline(points, new Color("#4D3514"), 4.5f, true);

            points = BuildHorizontalLoop(left, right, y, 9);
            DrawPolyline(points, new Color("#C99A3F"), 3.0f, true);
            DrawPolyline(BuildHorizontalLoop(left, right, y - 0.5f, 7.5f), new Color("#F0CB73"), 1.0f, true);
        }
    }

    private static Vector2[] BuildHorizontalLoop(Vector2 left, Vector2 right, float baseline, float rise)
    {
        var points = new Vector2[21];
        for (int i = 0; i <= 20; i++)
        {
            float t = i / 20f;
            float x = Mathf.Lerp(left.X, right.X, t);
            // The endpoints stay on the baseline, and the midpoint rises by the full rise value.
            float y = baseline - Mathf.Sin(t * Mathf.Pi) * rise;
            points[i] = new Vector2(x, y);
        }
        return points;
    }
}
