/*
 * Paints a decorative, non-interactive backdrop: a dark panel with a 24-pixel grid, then a
 * line-art scene authored in a fixed 760 by 200 coordinate space that is uniformly scaled and
 * centered to fit the control. _Draw sets a drawing transform, has DrawTemplatePreview emit every
 * shape in those design coordinates, then resets the transform, and any resize triggers a full
 * repaint.
 */
using Godot;

namespace ValteBex.UI;

public partial class CompanyFoundingIllustration : Control
{
    public CompanyFoundingIllustration()
    {
        // Ignoring the mouse lets clicks fall through to whatever sits under the illustration.
        MouseFilter = MouseFilterEnum.Ignore;
        // The grid and the scale factor both come from Size, so a resize must repaint.
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        // With no area the scale below would be zero or negative, so nothing is drawn.
        if (Size.X <= 0 || Size.Y <= 0) return;

        DrawRect(new Rect2(Vector2.Zero, Size), new Color("#132630"));
        Color ruleColor = new("#25414D");
        for (int x = 0; x < Size.X; x += 24) DrawLine(new Vector2(x, 0), new Vector2(x, Size.Y), ruleColor, 1);
        for (int y = 0; y < Size.Y; y += 24) DrawLine(new Vector2(0, y), new Vector2(Size.X, y), ruleColor, 1);

        var content = new Vector2(760, 200);
        // The smaller ratio keeps the aspect ratio: for a 380 by 200 control the scale is min(0.5,
        // 1) = 0.5, so the 380 by 100 scene is offset by (0, 50) to center it vertically.
        float scale = Mathf.Min(Size.X / content.X, Size.Y / content.Y);
        DrawSetTransform((Size - content * scale) / 2.0f, 0, Vector2.One * scale);
        DrawTemplatePreview();
        // Restores the identity transform so this scale and offset do not carry into any later
        // drawing in this pass.
        DrawSetTransform(Vector2.Zero, 0, null);
    }

    /// <summary>
    /// Draws four groups left to right in design space: an outlined building (x 30 to 260), a
    /// wheeled machine (280 to 508), a framed card holding a four-point line chart (548 to 702) and
    /// a slanted outline (710 to 734).
    /// </summary>
    private void DrawTemplatePreview()
    {
        Color blueprint = new("#91B9C8");
        Color brass = GameTheme.BrassBright;
        DrawRect(new Rect2(48, 79, 190, 82), blueprint, false, 2, true);
        DrawPolyline([new Vector2(35, 79), new Vector2(143, 31), new Vector2(251, 79)], brass, 2, true);
        DrawLine(new Vector2(48, 92), new Vector2(238, 92), blueprint, 2, true);
        DrawCircle(new Vector2(143, 65), 13, brass, width: 2, filled: false, antialiased: true);
        DrawPolyline([new Vector2(143, 56), new Vector2(143, 65), new Vector2(149, 69)], brass, 2, true);
        // Steps of 44 give four panels, at x = 65, 109, 153 and 197.
        for (int x = 65; x < 220; x += 44)
        {
            DrawRect(new Rect2(x, 105, 24, 36), blueprint, false, 2, true);
            DrawLine(new Vector2(x + 12, 105), new Vector2(x + 12, 141), blueprint, 1, true);
        }
        DrawLine(new Vector2(30, 167), new Vector2(260, 167), brass, 2, true);

        DrawRect(new Rect2(299, 76, 56, 66), blueprint, false, 2, true);
        DrawRect(new Rect2(310, 86, 31, 24), brass, false, 2, true);
        DrawLine(new Vector2(291, 72), new Vector2(364, 72), brass, 3, true);
        DrawRect(new Rect2(355, 104, 123, 37), blueprint, false, 2, true);
        DrawRect(new Rect2(451, 76, 15, 28), brass, false, 2, true);
        DrawLine(new Vector2(445, 75), new Vector2(472, 75), brass, 3, true);
        DrawArc(new Vector2(392, 104), 13, Mathf.Pi, Mathf.Pi * 2, 24, brass, 2, true);
        DrawPolyline([new Vector2(291, 143), new Vector2(482, 143), new Vector2(496, 157), new Vector2(482, 157)], blueprint, 2, true);
        foreach (int x in new[] { 320, 374, 428 })
        {
            DrawCircle(new Vector2(x, 150), 18, brass, width: 2, filled: false, antialiased: true);
            DrawCircle(new Vector2(x, 150), 4, blueprint, width: 2, filled: false, antialiased: true);
        }
        DrawLine(new Vector2(320, 150), new Vector2(428, 150), blueprint, 2, true);
        DrawLine(new Vector2(280, 173), new Vector2(508, 173), brass, 2, true);
        DrawPolyline([new Vector2(459, 62), new Vector2(469, 53), new Vector2(450, 43), new Vector2(465, 31)], blueprint, 2, true);

        DrawPolyline([new Vector2(558, 45), new Vector2(702, 45), new Vector2(702, 160), new Vector2(548, 160), new Vector2(548, 55), new Vector2(558, 45)], blueprint, 2, true);
        DrawArc(new Vector2(558, 55), 10, Mathf.Pi, Mathf.Pi * 3, 32, brass, 2, true);
        DrawLine(new Vector2(560, 67), new Vector2(687, 67), blueprint, 1, true);
        Vector2[] chart = [new Vector2(574, 136), new Vector2(597, 111), new Vector2(632, 119), new Vector2(674, 87)];
        DrawPolyline(chart, brass, 2, true);
        foreach (Vector2 point in chart) DrawCircle(point, 4, brass, width: 2, filled: false, antialiased: true);
        DrawCircle(new Vector2(672, 140), 10, blueprint, width: 1, filled: false, antialiased: true);
        DrawLine(new Vector2(672, 125), new Vector2(672, 155), blueprint, 1, true);
        DrawLine(new Vector2(657, 140), new Vector2(687, 140), blueprint, 1, true);
        DrawPolyline(
            [new Vector2(710, 152), new Vector2(727, 74), new Vector2(731, 65), new Vector2(734, 76), new Vector2(717, 154), new Vector2(710, 152)],
            brass,
            2,
            true);
    }
}
