/*
 * Draws a decorative border over a Godot control: an outline rectangle inset from the edges, an
 * optional fainter inner rectangle, and four ornamented corners. _Draw computes the frame
 * rectangle and two alpha variants of the frame colour. It then calls DrawCorner once per corner,
 * with a direction vector whose signs point inward from that corner.
 */
using Godot;

namespace ValteBex.UI;

/// <summary>
/// Full-bleed drawn Art Deco border.
/// </summary>
public partial class CampaignOrnamentFrame : Control
{
    public bool LargeCorners { get; set; }

    public Color FrameColour { get; set; } = new("#8E6B2D");

    public float FrameInset { get; set; } = 4f;

    public bool DrawInnerRule { get; set; } = true;

    public CampaignOrnamentFrame()
    {
        // Ignore lets mouse events pass through to controls beneath, and ZIndex 20 draws the frame
        // above siblings with a lower z.
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 20;
    }

    public override void _Draw()
    {
        var inset = FrameInset;
        // Example: Size 200x100 with inset 4 gives a rectangle at (4,4) sized 192x92.
        var frame = new Rect2(
            new Vector2(inset, inset),
            Size - Vector2.One * inset * 2f);
        // Skips all drawing when the inset leaves too little room for a visible frame.
        if (frame.Size.X <= 2f || frame.Size.Y <= 2f)
            return;

        // Both colours keep FrameColour's RGB but replace its alpha, so any alpha set on
        // FrameColour has no effect.
        var strong = new Color(
            FrameColour.R, FrameColour.G, FrameColour.B, 0.78f);
        var fine = new Color(
            FrameColour.R, FrameColour.G, FrameColour.B, 0.32f);

        DrawRect(
            frame,
            strong,
            filled: false,
            width: LargeCorners ? 1.35f : 1f,
            antialiased: true);

        if (DrawInnerRule)
        {
            DrawRect(
                frame.Grow(-5f),
                fine,
                filled: false,
                width: 1f,
                antialiased: true);
        }

        var l = LargeCorners ? 23f : 14f;
        // For the top-right corner the direction is (-1, 1), so the arms run left and down.
        DrawCorner(frame.Position, new Vector2(1f, 1f), l, strong, fine);
        DrawCorner(
            new Vector2(frame.End.X, frame.Position.Y),
            new Vector2(-1f, 1f),
            l,
            strong,
            fine);
        DrawCorner(
            new Vector2(frame.Position.X, frame.End.Y),
            new Vector2(1f, -1f),
            l,
            strong,
            fine);
        DrawCorner(
            frame.End,
            new Vector2(-1f, -1f),
            l,
            strong,
            fine);
    }

    private void DrawCorner(
        Vector2 origin,
        Vector2 direction,
        float length,
        Color strong,
        Color fine)
    {
        var horizontal = new Vector2(direction.X, 0f);
        var vertical = new Vector2(0f, direction.Y);

        DrawLine(origin, origin + horizontal * length, strong, 1.3f, true);
        DrawLine(origin, origin + vertical * length, strong, 1.3f, true);

        // The jewel sits diagonally inside the corner, for example 5 px along each axis for small
        // corners.
        var jewel = origin + (horizontal + vertical) * (LargeCorners ? 7f : 5f);
        var radius = LargeCorners ? 3.1f : 2.2f;
        DrawCircle(jewel, radius, new Color("#101315"));
        DrawArc(
            jewel,
            radius,
            0f,
            Mathf.Tau,
            pointCount: 16,
            strong,
            1f,
            true);
        // These fine lines extend 1 px past the radius on each side, making a cross through the
        // jewel.
        DrawLine(
            jewel - horizontal * (radius + 1f),
            jewel + horizontal * (radius + 1f),
            fine,
            1f,
            true);
        DrawLine(
            jewel - vertical * (radius + 1f),
            jewel + vertical * (radius + 1f),
            fine,
            1f,
            true);

        if (!LargeCorners)
            return;

        // Large corners also get an inner L-shaped bracket 13 px in, and a dot 5 px beyond the end
        // of each arm.
        var inner = origin + (horizontal + vertical) * 13f;
        DrawLine(inner, inner + horizontal * 10f, fine, 1f, true);
        DrawLine(inner, inner + vertical * 10f, fine, 1f, true);
        DrawCircle(origin + horizontal * (length + 5f), 1.4f, fine);
        DrawCircle(origin + vertical * (length + 5f), 1.4f, fine);
    }
}
