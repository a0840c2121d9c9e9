using System;
using Godot;

namespace ValteBex.UI;

/// <summary>
/// Optional decorative surface for panels that need more character than the
/// shared StyleBoxes. Draws only simple CanvasItem marks so every exported
/// build remains completely free of third-party embellishment assets.
/// </summary>
public partial class CampaignBrassTexture : Control
{
    public Color BrassColour { get; set; } = new("#9A6E23");

    /// <summary>
    /// Maximum opacity of the motif. Keep low: it supports readable panels
    /// instead of competing with text.
    /// </summary>
    public float Opacity { get; set; } = .72f;

    public bool DrawRivets { get; set; } = true;

    public bool DarkSurface { get; set; }

    public CampaignBrassTexture()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
    }

    public override void _Draw()
    {
        // Below 8 px the inset frame would get a negative size, so nothing is drawn.
        if (Size.X < 8f || Size.Y < 8f) return;

        // Darkened brass backdrop, deeper on dark surfaces.
        Color backdrop = DarkSurface
            ? BrassColour.Darkened(0.72f)
            : BrassColour.Darkened(0.30f);
        DrawRect(new Rect2(Vector2.Zero, Size), WithAlpha(backdrop, Opacity * 0.62f));

        // Contour bands: 14 horizontal slices whose tint varies between
        // the base brass and a lightened brass along a sine pattern.
        int contourCount = 14;
        for (int i = 0; i < contourCount; i++)
        {
            // Each band overlaps the next by 1 px so rounding leaves no gaps between the slices.
            float t = Size.Y * (float)i / contourCount;
            float bandH = Size.Y / contourCount + 1f;
            // Because 1.37 is not a simple fraction of pi, neighbouring bands get varied tints
            // between 0 and 1.
            float hueT = 0.5f + Mathf.Sin(i * 1.37f) * 0.5f;
            Color tint = BrassColour.Lerp(BrassColour.Lightened(0.26f), hueT);
            DrawRect(new Rect2(0, t, Size.X, bandH),
                WithAlpha(tint, Opacity * (DarkSurface ? 0.018f : 0.035f)));
        }

        // Scattered dots of varying size, either light brass or dark
        // brown, placed deterministically across the panel.
        int small = Mathf.Clamp(Mathf.RoundToInt(Size.X * Size.Y / 1700f), 18, 90);
        for (int i = 0; i < small; i++)
        {
            // Each dot uses four hash inputs, i*4+1 through i*4+4, so no two dots share a value;
            // Max(1) keeps the range positive on narrow panels.
            float x = 5f + Hash01(i * 4 + 1) * Math.Max(1f, Size.X - 10f);
            float y = 5f + Hash01(i * 4 + 2) * Math.Max(1f, Size.Y - 10f);
            float r = 1.2f + Hash01(i * 4 + 3) * 5.5f;
            bool solid = Hash01(i * 4 + 4) > 0.58f;
            Color mark = solid ? BrassColour.Lightened(0.38f) : new Color("#211709");
            DrawCircle(new Vector2(x, y), radius: r, color: WithAlpha(mark, Opacity * (solid ? 0.045f : 0.075f)));
        }

        // A sparse field of short horizontal segments, drawn in the
        // lightened brass tint so the graphic stays within the palette.
        {
            int dotRuns = Mathf.Clamp(Mathf.RoundToInt(Size.Y / 12f), 4, 18);
            for (int i = 0; i < dotRuns; i++)
            {
                // Seeds from 700 upward keep the segment hashes apart from the dot seeds for up to
                // 174 dots, more than the 90-dot cap.
                float y = 4f + Hash01(700 + i * 3) * Math.Max(1f, Size.Y - 8f);
                float x0 = 8f + Hash01(701 + i * 3) * Math.Max(1f, Size.X * 0.55f);
                float w = 12f + Hash01(702 + i * 3) * Mathf.Max(12f, Size.X * 0.32f);
                Vector2 p0 = new(x0, y);
                // The segment end is clamped to 7 px inside the right edge, but its start is not
                // clamped.
                Vector2 p1 = new(Math.Min(Size.X - 7f, x0 + w), y);
                DrawLine(p0, p1, WithAlpha(BrassColour.Lightened(0.42f), Opacity * 0.10f), 0.7f, true);
            }
        }

        var inset = new Rect2(4f, 4f, Size.X - 8f, Size.Y - 8f);
        DrawRect(inset, WithAlpha(BrassColour.Lightened(0.22f), Opacity * 0.50f), false, 1f, true);
        DrawRect(inset.Grow(-2f), WithAlpha(new Color("#241807"), Opacity * 0.48f), false, 1f, true);
        if (DrawRivets) DrawFasteners(inset);
    }

    private void DrawFasteners(Rect2 inset)
    {
        foreach (Vector2 p in new[]
        {
            inset.Position + new Vector2(5f, 5f),
            new Vector2(inset.End.X - 5f, inset.Position.Y + 5f),
            new Vector2(inset.Position.X + 5f, inset.End.Y - 5f),
            inset.End - new Vector2(5f, 5f)
        })
        {
            DrawCircle(p + new Vector2(1f, 1f), 3.2f, WithAlpha(new Color("#140D05"), Opacity * 0.75f));
            DrawCircle(p, 2.8f, WithAlpha(BrassColour.Lightened(0.24f), Opacity));
            DrawArc(p, 2.8f, 0, Mathf.Tau, 12, WithAlpha(new Color("#3D280B"), Opacity), 0.8f, true);
            DrawLine(p + new Vector2(-1.4f, 0f), p + new Vector2(1.4f, 0f),
                WithAlpha(new Color("#3B250A"), Opacity), 0.7f, true);
        }
    }

    private static Color WithAlpha(Color colour, float alpha) => new(colour.R, colour.G, colour.B, Mathf.Clamp(alpha, 0f, 1f));

    /// <summary>
    /// An integer hash maps to [0,1], so the pattern is identical on every redraw and every run
    /// without storing random state.
    /// </summary>
    private static float Hash01(int value)
    {
        unchecked
        {
            uint x = (uint)value * 747796405u + 2891336453u;
            x = ((x >> (int)((x >> 28) + 4u)) ^ x) * 277803737u;
            x = (x >> 22) ^ x;
            // The low 24 bits are divided by 2^24-1, so 0xFFFFFF maps exactly to 1.
            return (x & 0x00ffffffu) / 16777215f;
        }
    }
}
