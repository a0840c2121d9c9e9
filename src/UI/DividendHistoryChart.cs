/*
 * Draws a small bar chart with one slot per (Year, Amount) pair given at construction, inside an
 * inset panel under a fixed caption; bars scale against the largest amount.
 */
using System.Linq;
using Godot;

namespace ValteBex.UI;

public partial class DividendHistoryChart : Control
{
    private readonly (string Year, decimal Amount)[] _values;

    public DividendHistoryChart((string Year, decimal Amount)[] values)
    {
        _values = values;
        CustomMinimumSize = new Vector2(0, 112);
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        DrawStyleBox(GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, 5, 1), new Rect2(Vector2.Zero, Size));
        DrawString(GameTheme.BodyFont, new Vector2(12, 22), ValteBex.Localization.GameLocalization.Text("Dividends per share · calendar years"), modulate: GameTheme.MutedText, fontSize: 14);
        // Max throws on an empty array, so at least one value is needed; the floor of 1 means a
        // top value of 0.50 gets only a 17.5-pixel bar.
        decimal max = System.Math.Max(1m, _values.Max(item => item.Amount));
        float barWidth = (Size.X - 24) / _values.Length;
        for (int index = 0; index < _values.Length; index++)
        {
            float x = 12 + index * barWidth;
            float height = (float)(_values[index].Amount / max) * 35f;
            // Bars rise from y = 77, fill the middle 44% of their slot and stay at least 2 pixels
            // tall.
            DrawRect(new Rect2(x + barWidth * .28f, 77 - height, barWidth * .44f, System.Math.Max(2f, height)), GameTheme.Brass);
            DrawString(GameTheme.BodyFont, new Vector2(x, 70 - height), _values[index].Amount.ToString("C2"), HorizontalAlignment.Center, barWidth, 13, GameTheme.Text);
            DrawString(GameTheme.BodyFont, new Vector2(x, 101), _values[index].Year, HorizontalAlignment.Center, barWidth, 12, GameTheme.MutedText);
        }
    }
}
