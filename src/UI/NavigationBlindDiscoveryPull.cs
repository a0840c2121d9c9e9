/*
 * Draws a small grip ornament centred horizontally, using fixed pixel coordinates that fill
 * roughly the top 30 pixels, so only its horizontal position follows the control size. Shapes are
 * built in layers. A dark translucent contour offset a pixel right or down goes first, then
 * bronze, shadow or gold, then a thin light-gold highlight offset left.
 */
using Godot;

namespace ValteBex.UI;

/// Brass gesture grip.
public partial class NavigationBlindDiscoveryPull : Control
{
    public override void _Ready() { Resized += QueueRedraw; QueueRedraw(); }
    public override void _Draw()
    {
        float centre = Size.X / 2f;
        Color contour = new(0.03f, 0.02f, 0.01f, 0.90f);
        Color bronze = new("#765018");
        Color gold = new("#D4A43C");
        Color lightGold = new("#FFE09A");
        Color shadow = new("#9A6727");

        // A short vertical cord from y 0 to 10.
        DrawLine(new Vector2(centre + 1f, 0f), new Vector2(centre + 1f, 10f), contour, 5f, antialiased: true);
        DrawLine(new Vector2(centre, 0f), new Vector2(centre, 10f), shadow, 3f, antialiased: true);
        DrawLine(new Vector2(centre - 0.5f, 0f), new Vector2(centre - 0.5f, 10f), lightGold, 1f, antialiased: true);
        // Three nested circles form a knob around y 11.
        DrawCircle(new Vector2(centre + 1f, 12f), 6f, contour);
        DrawCircle(new Vector2(centre, 11f), 5f, bronze);
        DrawCircle(new Vector2(centre, 10.5f), 3.2f, gold);
        DrawCircle(new Vector2(centre - 1f, 12f - 2.5f), 1.15f, lightGold);

        // Three strokes fan out from y 14 to about y 28, with the middle one gold and wider.
        DrawLine(new Vector2(centre, 14f), new Vector2(centre - 8f, 27f + 1f), contour, 6f, antialiased: true);
        DrawLine(new Vector2(centre, 14f), new Vector2(centre, 28f + 1f), contour, 7f, antialiased: true);
        DrawLine(new Vector2(centre, 14f), new Vector2(centre + 8f, 27f + 1f), contour, 6f, antialiased: true);
        DrawLine(new Vector2(centre, 14f), new Vector2(centre - 8f, 27f), bronze, 3.5f, antialiased: true);
        DrawLine(new Vector2(centre, 14f), new Vector2(centre, 27f + 1f), gold, 4f, antialiased: true);
        DrawLine(new Vector2(centre, 14f), new Vector2(centre + 8f, 27f), bronze, 3.5f, antialiased: true);
        DrawLine(new Vector2(centre - 0.8f, 15f), new Vector2(centre - 0.8f, 26f + 1f), lightGold, 1f, antialiased: true);
    }
}
