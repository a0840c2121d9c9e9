using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ValteBex.UI;

/// <summary>
/// Line chart over the recorded financial history samples: one line per series, one point per
/// sample, drawn under a title and a legend that shows each series' latest value.
/// </summary>
public partial class FinancialHistoryChart : Control
{
    /// <summary>One named line of the chart, its values in sample order.</summary>
    public sealed class SeriesData
    {
        public SeriesData(string name, IEnumerable<decimal> values, Color color)
        {
            Name = name;
            // The values are copied once, so lazy queries over the history are read only here.
            Values = values.ToList();
            Color = color;
        }

        public string Name { get; }
        public IReadOnlyList<decimal> Values { get; }
        public Color Color { get; }
    }

    private string _title = "";
    private IReadOnlyList<SeriesData> _series = Array.Empty<SeriesData>();
    private bool _formatAsMoney = true;

    public FinancialHistoryChart()
    {
        CustomMinimumSize = new Vector2(0, 180);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += QueueRedraw;
    }

    /// <summary>Shows one money series, such as a share price or a cash balance.</summary>
    public void SetSeries(string title, IEnumerable<decimal> values, Color color)
    {
        SetSeries(title, new[] { new SeriesData(title, values, color) }, true);
    }

    /// <summary>
    /// Shows several series on one scale. Money series label the scale in the current currency;
    /// counts (lines, trains, services) are labelled as whole numbers.
    /// </summary>
    public void SetSeries(string title, IEnumerable<SeriesData> series, bool formatAsMoney)
    {
        _title = title;
        // Series without values have nothing to draw and no latest value for the legend.
        _series = series.Where(item => item.Values.Count > 0).ToList();
        _formatAsMoney = formatAsMoney;
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawStyleBox(GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, 5, 1), new Rect2(Vector2.Zero, Size));
        Font font = GameTheme.BodyFont;
        DrawString(font, new Vector2(12, 22), _title, HorizontalAlignment.Left, Math.Max(1, Size.X - 24), 14, GameTheme.MutedText);
        if (_series.Count == 0)
        {
            DrawString(font, new Vector2(12, 48), ValteBex.Localization.GameLocalization.Text("No history recorded yet."), HorizontalAlignment.Left, Math.Max(1, Size.X - 24), 12, GameTheme.MutedText);
            return;
        }

        float legendBottom = DrawLegend(font, 44);
        var chart = new Rect2(70, legendBottom + 10, Math.Max(1, Size.X - 84), Math.Max(1, Size.Y - legendBottom - 22));
        decimal minimum = _series.SelectMany(item => item.Values).Min();
        decimal maximum = _series.SelectMany(item => item.Values).Max();
        // The scale starts at zero unless a value is below it (an overdrawn treasury); a flat
        // series still gets a band one unit high.
        if (minimum > 0)
            minimum = 0;
        decimal range = Math.Max(decimal.One, maximum - minimum);
        for (int row = 0; row <= 4; row++)
        {
            float y = chart.Position.Y + chart.Size.Y * row / 4;
            DrawLine(new Vector2(chart.Position.X, y), new Vector2(chart.End.X, y), new Color(1, 1, 1, 0.09f));
            decimal value = maximum - range * row / 4;
            DrawString(font, new Vector2(6, y + 4), FormatValue(value), HorizontalAlignment.Right, 58, 11, GameTheme.MutedText);
        }

        // Every series is spread over the longest one, so series recorded from a later sample end
        // at the same right edge as the others.
        int longest = _series.Max(item => item.Values.Count);
        foreach (var item in _series)
        {
            var pixels = new Vector2[Math.Max(2, item.Values.Count)];
            for (int index = 0; index < pixels.Length; index++)
            {
                // A single sample is drawn as a flat line across the whole chart.
                int sample = Math.Min(index, item.Values.Count - 1);
                int offset = longest - item.Values.Count;
                float time = longest > 1 ? (float)(offset + sample) / (longest - 1) : index;
                float x = chart.Position.X + chart.Size.X * Math.Clamp(time, 0f, 1f);
                float y = (float)((item.Values[sample] - minimum) / range);
                pixels[index] = new Vector2(x, chart.End.Y - y * chart.Size.Y);
            }

            DrawPolyline(pixels, item.Color, _series.Count == 1 ? 2.6f : 2f, true);
        }
    }

    private float DrawLegend(Font font, float top)
    {
        float x = 12, y = top;
        foreach (var item in _series)
        {
            string label = $"{item.Name}  {FormatValue(item.Values[^1])}";
            float width = Math.Min(Size.X - 24, 30 + font.GetStringSize(label, HorizontalAlignment.Left, -1, 12).X);
            // A new row starts only when the current row already holds an entry.
            if (x > 12 && x + width > Size.X - 12)
            {
                x = 12;
                y += 18;
            }

            DrawLine(new Vector2(x, y - 4), new Vector2(x + 14, y - 4), item.Color, 3);
            DrawString(font, new Vector2(x + 20, y), label, HorizontalAlignment.Left, Math.Max(1, width - 20), 12, GameTheme.Text);
            x += width + 8;
        }

        return y + 4;
    }

    private string FormatValue(decimal value) => _formatAsMoney ? value.ToString("C0") : value.ToString("N0");
}
