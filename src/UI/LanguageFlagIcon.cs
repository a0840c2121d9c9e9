/*
 * Draws a small language flag icon entirely in code, with no textures, inside the control's own
 * rectangle. _Draw fills a pale background, picks one painting helper by matching LanguageCode
 * against eight fixed codes, and then draws a thin dark outline on top. Every helper takes the
 * same area rectangle and sizes its bands, circles and lines as fractions of that rectangle's
 * width or height, so the icon scales with the control. The two vertical tricolours share
 * DrawVerticalTricolour.
 */
using Godot;

namespace ValteBex.UI
{
    public partial class LanguageFlagIcon : Control
    {
        /// <summary>
        /// Any value not matched in _Draw falls to DrawBritish, including this default "en" and
        /// null. The setter does not request a redraw by itself.
        /// </summary>
        public string LanguageCode { get; set; } = "en";

        public override void _Ready()
        {
            // Ignore lets mouse input pass through the icon to the controls beneath it;
            // QueueRedraw schedules the first _Draw.
            MouseFilter = MouseFilterEnum.Ignore;
            QueueRedraw();
        }

        public override void _Draw()
        {
            // The rectangle runs from the local origin to Size, so every helper draws in the
            // control's own coordinates.
            var area = new Rect2(Vector2.Zero, Size);
            // The background is painted first so any helper that leaves gaps still shows a solid
            // base.
            DrawRect(area, new Color("#F5F2E8"));

            switch (LanguageCode)
            {
                case "de":
                    DrawGerman(area);
                    break;
                case "zh_CN":
                    DrawChinese(area);
                    break;
                case "ja":
                    DrawJapanese(area);
                    break;
                case "ko":
                    DrawKorean(area);
                    break;
                case "pl":
                    DrawPolish(area);
                    break;
                case "fr":
                    DrawFrench(area);
                    break;
                case "it":
                    DrawItalian(area);
                    break;
                case "es":
                    DrawSpanish(area);
                    break;
                default:
                    DrawBritish(area);
                    break;
            }

            // The outline is drawn last and unfilled, one pixel wide, so it sits over every flag's
            // edges.
            DrawRect(area, new Color(0, 0, 0, 0.36f), false, 1.0f);
        }

        private void DrawGerman(Rect2 area)
        {
            // For an 18 pixel high icon, unit is 6, giving three full-width bands starting at y 0,
            // 6 and 12.
            float unit = area.Size.Y / 3.0f;
            DrawRect(new Rect2(area.Position, new Vector2(area.Size.X, unit)), new Color("#161616"));
            DrawRect(new Rect2(area.Position + new Vector2(0, unit), new Vector2(area.Size.X, unit)), new Color("#C9353B"));
            DrawRect(new Rect2(area.Position + new Vector2(0, unit * 2), new Vector2(area.Size.X, unit)), new Color("#F0C548"));
        }

        private void DrawChinese(Rect2 area)
        {
            DrawRect(area, new Color("#D9363E"));
            // Both the centre offset and the radius are fractions of the rectangle, and the radius
            // uses height only, so the circle stays round on wide icons.
            DrawCircle(area.Position + area.Size * new Vector2(0.25f, 0.32f), area.Size.Y * 0.13f, new Color("#F5D34F"));
        }

        private void DrawJapanese(Rect2 area)
        {
            DrawRect(area, new Color("#F7F6F1"));
            DrawCircle(area.GetCenter(), area.Size.Y * 0.23f, new Color("#C93648"));
        }

        private void DrawKorean(Rect2 area)
        {
            DrawRect(area, new Color("#F7F6F1"));
            var c = area.GetCenter();
            DrawCircle(c, area.Size.Y * 0.22f, new Color("#D9484A"));
            // The rectangle spans the circle's diameter and runs from its centre down by one
            // radius, covering the lower half of the disc and the corners beside it.
            DrawColoredPolygon(new Vector2[]
            {
                c + new Vector2(-area.Size.Y * 0.22f, 0),
                c + new Vector2(area.Size.Y * 0.22f, 0),
                c + new Vector2(area.Size.Y * 0.22f, area.Size.Y * 0.22f),
                c + new Vector2(-area.Size.Y * 0.22f, area.Size.Y * 0.22f)
            }, new Color("#315E9E"));
        }

        private void DrawPolish(Rect2 area)
        {
            DrawRect(new Rect2(area.Position, new Vector2(area.Size.X, area.Size.Y / 2)), new Color("#F7F6F1"));
            DrawRect(new Rect2(area.Position + new Vector2(0, area.Size.Y / 2), new Vector2(area.Size.X, area.Size.Y / 2)), new Color("#D33D55"));
        }

        private void DrawFrench(Rect2 area)
        {
            DrawVerticalTricolour(area, new Color("#284B8F"), new Color("#F7F6F1"), new Color("#D33C45"));
        }

        private void DrawItalian(Rect2 area)
        {
            DrawVerticalTricolour(area, new Color("#33935D"), new Color("#F7F6F1"), new Color("#CF3D43"));
        }

        private void DrawSpanish(Rect2 area)
        {
            // With a height of 20, strong is 5: the red fill shows as 5 pixel bands at top and
            // bottom around a 10 pixel yellow band.
            float strong = area.Size.Y * 0.25f;
            DrawRect(area, new Color("#BF3038"));
            DrawRect(new Rect2(area.Position + new Vector2(0, strong), new Vector2(area.Size.X, area.Size.Y - strong * 2)), new Color("#E8C34C"));
        }

        private void DrawBritish(Rect2 area)
        {
            // Order matters: the white diagonals come first, then the white cross, then the
            // narrower red cross on top.
            DrawRect(area, new Color("#27477C"));
            var white = new Color("#F4F2E8");
            var red = new Color("#C83D4B");
            DrawLine(area.Position, area.End, white, area.Size.Y * 0.22f);
            DrawLine(new Vector2(area.End.X, area.Position.Y), new Vector2(area.Position.X, area.End.Y), white, area.Size.Y * 0.22f);
            DrawRect(new Rect2(area.Position + new Vector2(0, area.Size.Y * 0.37f), new Vector2(area.Size.X, area.Size.Y * 0.26f)), white);
            DrawRect(new Rect2(area.Position + new Vector2(area.Size.X * 0.38f, 0), new Vector2(area.Size.X * 0.24f, area.Size.Y)), white);
            // The red bars (0.42 to 0.58 of height, 0.43 to 0.57 of width) sit centred inside the
            // white bars drawn just before them, leaving white edging.
            DrawRect(new Rect2(area.Position + new Vector2(0, area.Size.Y * 0.42f), new Vector2(area.Size.X, area.Size.Y * 0.16f)), red);
            DrawRect(new Rect2(area.Position + new Vector2(area.Size.X * 0.43f, 0), new Vector2(area.Size.X * 0.14f, area.Size.Y)), red);
        }

        private void DrawVerticalTricolour(Rect2 area, Color left, Color middle, Color right)
        {
            // For a 30 pixel wide icon, unit is 10 and the stripes begin at x 0, 10 and 20.
            float unit = area.Size.X / 3.0f;
            DrawRect(new Rect2(area.Position, new Vector2(unit, area.Size.Y)), left);
            DrawRect(new Rect2(area.Position + new Vector2(unit, 0), new Vector2(unit, area.Size.Y)), middle);
            DrawRect(new Rect2(area.Position + new Vector2(unit * 2, 0), new Vector2(unit, area.Size.Y)), right);
        }
    }
}
