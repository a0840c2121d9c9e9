/*
 * Draws an animated campaign-failure panel from plain shapes: a translucent spotlight beam swaying
 * over a dark silhouette, with seven vertical bars and two horizontal rails drawn on top. _Process
 * adds frame time to _elapsed and queues a redraw every frame, and _Draw reads _elapsed to set the
 * beam's sway.
 */
using Godot;

namespace ValteBex.UI;

/// <summary>
/// Self-contained campaign-failure motif, drawn entirely from simple shapes
/// instead of imported art assets.
/// </summary>
public partial class BankruptcyIllustration : Control
{
    private float _elapsed;

    public BankruptcyIllustration()
    {
        CustomMinimumSize = new Vector2(0f, 142f);
        MouseFilter = MouseFilterEnum.Ignore;
        // Always keeps _Process, and so the sway, running while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    public override void _Process(double delta)
    {
        _elapsed += (float)delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Insets 18 px sideways and 4 px vertically but never goes below 120 by 100, so a 100 px
        // wide control gets a 120 px panel that overflows.
        var panel = new Rect2(18f, 4f, Mathf.Max(120f,Size.X - 36f), Mathf.Max(100f,Size.Y - 8f));
        DrawStyleBox(GameTheme.Panel(new Color("#121619"), new Color("#503B39"),5,1),panel);
        var centre = panel.GetCenter();
        // Swings the beam by up to 22 px each way, one cycle about every 11.4 s (2π / 0.55).
        float sway = Mathf.Sin(_elapsed * .55f) * 22f;
        var spotlight = new[]
        {
            new Vector2(centre.X - 84f + sway,panel.Position.Y + 2f),
            new Vector2(centre.X - 22f + sway,panel.Position.Y + 2f),
            new Vector2(centre.X + 35f + sway,panel.End.Y - 2f),
            new Vector2(centre.X - 35f + sway,panel.End.Y - 2f)
        };
        DrawColoredPolygon(spotlight, new Color(.91f,.76f,.43f,.055f));
        DrawCircle(new Vector2(centre.X,centre.Y - 18f),12f,new Color("#292E31"));
        // A compact silhouette: head above sloping shoulders and body.
        DrawColoredPolygon(new[]
        {
            new Vector2(centre.X - 25f,centre.Y + 45f),
            new Vector2(centre.X - 17f,centre.Y - 4f),
            new Vector2(centre.X + 17f,centre.Y - 4f),
            new Vector2(centre.X + 25f,centre.Y + 45f)
        }, new Color("#252A2D"));
        var brass = new Color("#596168");
        var shadow = new Color("#252A2E");
        for (int step=0;step<7;step++)
        {
            // step/6 runs from 0 to 1, spacing the seven bars evenly with both end bars included.
            float x = Mathf.Lerp(panel.Position.X+42f,panel.End.X-42f,step/6f);
            // The shadow is drawn first, 2 px to the right and wider, so it shows as a dark edge
            // beside each brass bar.
            DrawLine(new Vector2(x+2f,panel.Position.Y+7f),new Vector2(x+2f,panel.End.Y-7f),shadow,8f,true);
            DrawLine(new Vector2(x,panel.Position.Y+7f),new Vector2(x,panel.End.Y-7f),brass,5f,true);
        }
        foreach (float y in new[]{panel.Position.Y+28f,panel.End.Y-28f})
        {
            DrawLine(new Vector2(panel.Position.X+12f,y+2f),new Vector2(panel.End.X-12f,y+2f),shadow,10f,true);
            DrawLine(new Vector2(panel.Position.X+12f,y),new Vector2(panel.End.X-12f,y),brass,6f,true);
        }
    }
}
