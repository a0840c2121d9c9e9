/*
 * Draws a framed line chart of one or more named price series, with a legend, horizontal value
 * gridlines and up to three date labels along the bottom. Callers pass data through SetSeries or
 * SetValues, which store the non-empty series and queue a redraw; _Draw then does all layout. Both
 * axes are scaled together across every series: x comes from each point's Position and y from its
 * Value.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;

namespace ValteBex.UI;

/// <summary>
/// Line chart for a company's historical and projected share price.
/// </summary>
public partial class StockPriceChart : Control
{
	/// <summary>
	/// Position sets the horizontal placement of a point, measured across the span of all
	/// positions; Label is only used for the date labels at the bottom.
	/// </summary>
	public sealed record Point(string Label, decimal Value, double Position = 0);
	public sealed record Series(string Name, Color Color, IReadOnlyList<Point> Points);

	private IReadOnlyList<Series> _series;

	public StockPriceChart()
	{
		_series = Array.Empty<Series>();
		CustomMinimumSize = new Vector2(0, 230);
		Resized += QueueRedraw;
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public void SetSeries(IEnumerable<Series> series)
	{
		// Series with no points are dropped here, so Min, Max and Last in the drawing code always
		// have data.
		_series = series.Where(item => item.Points.Count > 0).ToList();
		QueueRedraw();
	}

	public void SetValues(IEnumerable<decimal> values)
	{
		// Each value becomes a point whose Position is its index and whose Label is that index
		// plus one.
		SetSeries(new[] { new Series("Share price", GameTheme.BrassBright, values.Select((value, index) => new Point((index + 1).ToString(), value, index)).ToList()) });
	}

	public override void _Draw()
	{
		var rect = new Rect2(Vector2.Zero, Size);
		DrawStyleBox(GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, 5, 1), rect);
		if (_series.Count == 0)
			return;

		float legendHeight = DrawLegend();
		var chart = new Rect2(64, legendHeight + 12, Math.Max(1, Size.X - 82), Math.Max(1, Size.Y - legendHeight - 44));
		var allValues = _series.SelectMany(item => item.Points).Select(point => point.Value).ToList();
		var allPositions = _series.SelectMany(item => item.Points).Select(point => point.Position).ToList();
		double min = allPositions.Min();
		double domainDays = Math.Max(0, allPositions.Max() - min);
		decimal minimum = allValues.Min(), maximum = allValues.Max();
		// The padding is 8% of the span, but at least one. For example, values 10 to 20 get a
		// margin of 1, giving an axis from 9 to 21. The lower bound is never allowed below zero.
		decimal margin = Math.Max(decimal.One, (maximum - minimum) * 0.08m);
		minimum = Math.Max(decimal.Zero, minimum - margin);
		maximum += margin;
		decimal range = Math.Max(decimal.One, maximum - minimum);
		for (int row = 0; row <= 4; row++)
		{
			// Five gridlines run from the top (row 0, the maximum) to the bottom.
			float y = chart.Position.Y + chart.Size.Y * row / 4;
			DrawLine(new Vector2(chart.Position.X, y), new Vector2(chart.End.X, y), new Color(1, 1, 1, 0.09f));
			decimal value = maximum - range * row / 4;
			// Cents are shown only when the axis covers less than 8 currency units.
			DrawString(GameTheme.BodyFont, new Vector2(7, y + 4), value.ToString(range < 8 ? "C2" : "C0"), HorizontalAlignment.Right, 54, 12, GameTheme.MutedText);
		}

		foreach (var item in _series)
		{
			// A lone point is doubled so the polyline gets two vertices.
			var renderedPoints = item.Points.Count == 1 ? new[] { item.Points[0], item.Points[0] } : item.Points;
			var pixels = new Vector2[renderedPoints.Count];
			for (int index = 0; index < pixels.Length; index++)
			{
				// When all positions are equal, points are spread evenly by index instead.
				var time = domainDays > 0 ? (float)((renderedPoints[index].Position - min) / domainDays) : (float)index / Math.Max(1, pixels.Length - 1);
				float x = chart.Position.X + chart.Size.X * time;
				float y = (float)((renderedPoints[index].Value - minimum) / range);
				pixels[index] = new Vector2(x, chart.End.Y - y * chart.Size.Y);
			}

			DrawPolyline(pixels, item.Color, _series.Count == 1 ? 3 : 2.2f, true);
			foreach (var pixel in pixels)
				DrawCircle(pixel, _series.Count == 1 ? 3.5f : 2.5f, item.Color);
		}

		// Points sharing a Position keep only the first label. The first label is always drawn, a
		// middle one only when there are more than two, and the last one when there are more than
		// one.
		var timelinePoints = _series.SelectMany(item => item.Points).OrderBy(point => point.Position).DistinctBy(point => point.Position).ToList();
		DrawDateLabel(timelinePoints.First().Label, chart.Position.X, HorizontalAlignment.Left);
		if (timelinePoints.Count > 2)
			DrawDateLabel(timelinePoints[timelinePoints.Count / 2].Label, chart.Position.X + chart.Size.X / 2, HorizontalAlignment.Center);
		if (timelinePoints.Count > 1)
			DrawDateLabel(timelinePoints.Last().Label, chart.End.X, HorizontalAlignment.Right);
	}

	private float DrawLegend()
	{
		float x = 16, y = 26;
		foreach (var item in _series)
		{
			string label = $"{item.Name}  {item.Points.Last().Value:C2}";
			float width = Math.Min(Size.X - 32, 32 + GameTheme.BodyFont.GetStringSize(label, HorizontalAlignment.Left, -1, 13).X);
			// An entry moves to a new row only if it is not already first in its row.
			if (x > 16 && x + width > Size.X - 12)
			{
				x = 16;
				y += 20;
			}

			DrawLine(new Vector2(x, y), new Vector2(x + 14, y), item.Color, 3);
			DrawString(GameTheme.BodyFont, new Vector2(x + 20, y + 4), label, HorizontalAlignment.Left, width - 20, 13, GameTheme.Text);
			x += width;
		}

		// The returned value is the y just below the last legend row, which sets the chart's top
		// edge.
		return y + 4;
	}

	private void DrawDateLabel(string label, float x, HorizontalAlignment alignment)
	{
		// The left edge is shifted so that the 100-pixel text box centres on x or ends at it.
		float left = alignment == HorizontalAlignment.Center ? x - 50 : alignment == HorizontalAlignment.Right ? x - 100 : x;
		DrawString(GameTheme.BodyFont, new Vector2(left, Size.Y - 10), label, alignment, 100, 12, GameTheme.MutedText);
	}
}
