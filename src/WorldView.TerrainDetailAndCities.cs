/*
 * Draws the map's decorations in a Godot Control: terrain detail textures rasterised from inline
 * SVG, hand-drawn terrain strokes, and city markers with headquarters badges for the companies
 * based there. Hex coordinates become world positions through HexToWorld, and WorldToScreen then
 * maps them to the screen. Marker sizes follow _zoom. Every Draw* call belongs inside the
 * Control's drawing pass, and each later call paints over earlier ones.
 */
using Godot;
using System.Linq;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.World;

public partial class WorldView : Control
{
	private void BuildTerrainDetailTextures()
	{
		// Clearing first means a rebuild replaces every entry. If a later symbol throws, only the
		// entries added before it remain.
		_terrainDetailTextures.Clear();
		_terrainDetailTextures[TerrainType.Forest] = CreateTerrainDetailTexture("<svg xmlns='http://www.w3.org/2000/svg' width='32' height='32' viewBox='0 0 32 32'><g opacity='.55'><path stroke='#163d29' stroke-width='2' d='M8 22v5M16 18v8M24 22v5'/><circle fill='#276b46' cx='8' cy='17' r='6'/><circle fill='#327b52' cx='16' cy='12' r='7'/><circle fill='#215d3c' cx='24' cy='17' r='6'/></g></svg>");
		_terrainDetailTextures[TerrainType.Hills] = CreateTerrainDetailTexture("<svg xmlns='http://www.w3.org/2000/svg' width='32' height='32' viewBox='0 0 32 32'><g fill='none' stroke-linecap='round'><path stroke='#5f4126' stroke-opacity='.48' stroke-width='2.4' d='M3 23Q10 8 18 23'/><path stroke='#6f4c2b' stroke-opacity='.42' stroke-width='2' d='M14 24Q21 12 29 24'/><path stroke='#f0cf8c' stroke-opacity='.40' stroke-width='1.5' d='M7 20Q11 13 15 19'/></g></svg>");
		_terrainDetailTextures[TerrainType.Mountains] = CreateTerrainDetailTexture("<svg xmlns='http://www.w3.org/2000/svg' width='32' height='32' viewBox='0 0 32 32'><path fill='#4b565c' fill-opacity='.42' stroke='#273238' stroke-opacity='.62' stroke-width='2' d='M2 26L11 8l5 8 5-10 9 20z'/><path fill='none' stroke='#f1f3ef' stroke-opacity='.58' stroke-width='1.8' d='M8 14l3-6 3 5M18 12l3-6 3 7'/></svg>");
		_terrainDetailTextures[TerrainType.Water] = CreateTerrainDetailTexture("<svg xmlns='http://www.w3.org/2000/svg' width='32' height='32' viewBox='0 0 32 32'><g fill='none' stroke='#c0e9f7' stroke-opacity='.42' stroke-width='2' stroke-linecap='round'><path d='M3 11h12M11 17h18M3 23h14'/></g></svg>");
		_terrainDetailTextures[TerrainType.Plains] = CreateTerrainDetailTexture("<svg xmlns='http://www.w3.org/2000/svg' width='32' height='32' viewBox='0 0 32 32'><g fill='none' stroke-linecap='round'><path stroke='#183d36' stroke-opacity='.62' stroke-width='2' d='M3 23q6-4 12 0t14 0'/><path stroke='#b09a48' stroke-opacity='.72' stroke-width='1.7' d='M8 23V10m0 4l-3-4m3 7 4-4M21 23V7m0 5-4-4m4 8 4-5'/></g></svg>");
	}

	private static Texture2D CreateTerrainDetailTexture(string svg)
	{
		var img = new Image();
		// A scale of 1.0 keeps each symbol at its declared 32 by 32 pixel size.
		var err = img.LoadSvgFromString(svg, scale: 1.0f);
		if (err != Error.Ok) {
			throw new System.InvalidOperationException($"Could not rasterise terrain symbol: {err}");
		}
		// The texture's rows are reversed relative to the SVG as authored, so drawing code gets
		// the image upside down.
		img.FlipY();
		return ImageTexture.CreateFromImage(img);
	}

	/// <summary>
	/// Like the other Draw*Detail methods, offsets are in local units multiplied by scale, so a
	/// scale of 2 doubles both the stroke spread and the line width. The low alpha lets the terrain
	/// show through.
	/// </summary>
	private void DrawGrassDetail(Vector2 center, float scale)
	{
		var colour = new Color(0.25f, 0.39f, 0.2f, 0.2f);
		DrawLine(center + new Vector2(-3, 3) * scale, center + new Vector2(-1, -1) * scale, colour, 0.8f * scale, true);
		DrawLine(center + new Vector2(-1, 3) * scale, center + new Vector2(1, 0) * scale, colour, 0.8f * scale, true);
		DrawLine(center + new Vector2(3, 2) * scale, center + new Vector2(4, -1) * scale, colour, 0.8f * scale, true);
	}

	private void DrawForestDetail(Vector2 center, float scale)
	{
		var crown = new Color(0.18f, 0.42f, 0.29f, 0.42f);
		var shadow = new Color(0.04f, 0.16f, 0.1f, 0.3f);
		// Each tree draws its shadow first, offset down-right and slightly larger, so the crown
		// painted after it leaves only a dark rim.
		foreach (var offset in new[] { new Vector2(-4, 2), new Vector2(1, -2), new Vector2(5, 3) }) {
			var c = center + offset * scale;
			DrawCircle(c + new Vector2(0.8f, 1.2f) * scale, 3.0f * scale, shadow);
			DrawCircle(c, 2.7f * scale, crown);
			DrawLine(c + new Vector2(0, 2) * scale, c + new Vector2(0, 4) * scale, shadow, 0.9f * scale, true);
		}
	}

	private void DrawHillDetail(Vector2 center, float scale)
	{
		var shadow = new Color(0.34f, 0.22f, 0.12f, 0.24f);
		var light = new Color(0.92f, 0.77f, 0.53f, 0.24f);
		// Screen y grows downward, so angles from Pi to Tau pass through the top of the circle and
		// the arcs bulge upward like hill crests.
		DrawArc(center + new Vector2(-2, 3) * scale, 6.0f * scale, Mathf.Pi, Mathf.Tau, 16, shadow, 1.2f * scale, true);
		DrawArc(center + new Vector2(4, 4) * scale, 4.5f * scale, Mathf.Pi, Mathf.Tau, 14, shadow, 1.0f * scale, true);
		DrawArc(center + new Vector2(-2, 2.4f) * scale, 5.2f * scale, 3.45f, 5.35f, 10, light, 0.8f * scale, true);
	}

	private void DrawMountainDetail(Vector2 center, float scale)
	{
		var ink = new Color(0.18f, 0.22f, 0.24f, 0.44f);
		var snow = new Color(0.92f, 0.94f, 0.92f, 0.42f);
		// The five points give two peaks, with points[1] and points[3] as the summits and
		// points[2] as the valley between them.
		var points = new[] { center + new Vector2(-8, 5) * scale, center + new Vector2(-2, -5) * scale, center + new Vector2(1, 0) * scale, center + new Vector2(5, -4) * scale, center + new Vector2(9, 5) * scale };
		DrawPolyline(points, ink, 1.2f * scale, true);
		// The snow stroke runs from the first summit down to the valley, bending through an
		// interior point.
		DrawPolyline(new[] { points[1], center + new Vector2(-0.5f, -1.5f) * scale, points[2] }, snow, 0.9f * scale, true);
	}

	private void DrawWaterDetail(Vector2 center, float scale)
	{
		var colour = new Color(0.7f, 0.9f, 0.98f, 0.25f);
		DrawLine(center + new Vector2(-7, -2) * scale, center + new Vector2(1, -2) * scale, colour, 0.9f * scale, true);
		DrawLine(center + new Vector2(-2, 2) * scale, center + new Vector2(7, 2) * scale, colour, 0.9f * scale, true);
	}

	private void DrawCity(City city)
	{
		var center = WorldToScreen(HexToWorld(city.Location));
		var colour = GetCityRoleColour(city.Role);
		// The radius grows with zoom but never drops below 4 pixels. For example, zoom 0.5 gives
		// 2.6, which becomes 4, and zoom 2 gives 10.4.
		float r = Mathf.Max(4.0f, 5.2f * _zoom);
		// The layers are drawn from largest to smallest: an unscaled drop shadow, a dark ring, the
		// role colour, and a dark core at r - 1.3. This leaves a coloured band about 2.1 pixels
		// wide.
		DrawCircle(center + new Vector2(1.2f, 2.2f), r + 3f, new Color(0, 0, 0, 0.36f));
		DrawCircle(center, r + 2f, new Color("#11171a"));
		DrawCircle(center, r + 0.8f, colour);
		DrawCircle(center, r - 1.3f, new Color("#172025"));
		DrawArc(center, r + 0.4f, 3.55f, 5.85f, 18, colour.Lightened(0.34f), Mathf.Max(0.8f, 1.05f * _zoom), true);
		// The role glyph and the headquarters badges are drawn last so they sit above the disc.
		DrawCityRoleMarker(center, r, city.Role, colour);
		DrawCityHeadquarters(city, center);
	}

	private void DrawCityRoleMarker(Vector2 center, float radius, EconomicRole role, Color colour)
	{
		// When called from DrawCity, radius is at least 4, so scale is at least about 0.77. At
		// zoom 1 the radius is 5.2 and the scale is exactly 1.
		float scale = Mathf.Max(0.65f, radius / 5.2f);
		var detail = colour.Lightened(0.42f);
		switch (role) {
			case EconomicRole.City:
				DrawLine(center + new Vector2(-3, 3) * scale, center + new Vector2(-1, -4) * scale, detail, scale, false);
				DrawLine(center + new Vector2(3, 3) * scale, center + new Vector2(1, -4) * scale, detail, scale, false);
				DrawLine(center + new Vector2(-2, -2) * scale, center + new Vector2(2, -2) * scale, detail, scale, false);
				break;
			case EconomicRole.Port:
				DrawRect(new Rect2(center + new Vector2(-3, -3) * scale, new Vector2(6, 6) * scale), detail, false, scale);
				DrawLine(center + new Vector2(-3, -3) * scale, center + new Vector2(3, -3) * scale, detail, scale * 1.5f, false);
				break;
			case EconomicRole.Oilfield:
				DrawRect(new Rect2(center + new Vector2(-4, 0) * scale, new Vector2(8, 3) * scale), detail, true);
				DrawLine(center + new Vector2(-2, 0) * scale, center + new Vector2(-2, -4) * scale, detail, scale * 1.4f, false);
				DrawLine(center + new Vector2(2, 0) * scale, center + new Vector2(2, -5) * scale, detail, scale * 1.4f, false);
				break;
			// Coalfield and Industrial share one glyph.
			case EconomicRole.Coalfield:
			case EconomicRole.Industrial:
				DrawRect(new Rect2(center + new Vector2(-4, 0) * scale, new Vector2(8, 3) * scale), detail, true);
				DrawPolyline(new[] { center + new Vector2(-4, 0) * scale, center + new Vector2(-2, -3) * scale, center + new Vector2(0, 0) * scale, center + new Vector2(2, -3) * scale, center + new Vector2(4, 0) * scale }, detail, scale, false);
				break;
			case EconomicRole.Agriculture:
				DrawLine(center + new Vector2(0, -4) * scale, center + new Vector2(0, 3) * scale, detail, scale, false);
				DrawArc(center, 3.5f * scale, 0.2f, Mathf.Pi - 0.2f, 10, detail, scale, false);
				break;
			// Any role without its own case, including roles added later, gets the two-bar glyph.
			default:
				DrawRect(new Rect2(center + new Vector2(-3, -2) * scale, new Vector2(2, 5) * scale), detail, true);
				DrawRect(new Rect2(center + new Vector2(0, -4) * scale, new Vector2(3, 7) * scale), detail, true);
				break;
		}
	}

	private void DrawCityHeadquarters(City city, Vector2 cityCenter)
	{
		if (_state == null) {
			return;
		}

		// Sorting by name keeps each company in the same slot from frame to frame whatever order
		// the collection holds.
		var headquarters = _state.Companies
			.Where(company => company.HeadquartersCityId == city.Id)
			.OrderBy(company => company.Name)
			.ToList();

		for (int i = 0; i < headquarters.Count; i++) {
			var company = headquarters[i];
			var offset = GetHeadquartersOffset(i);
			// The offset scales with zoom, but the marker's own size is clamped, so markers can
			// crowd together when zoomed out.
			var markerCenter = cityCenter + offset * _zoom;
			var colour = GetCompanyColor(company.Color);
			DrawHeadquartersMarker(markerCenter, colour);
		}
	}

	private static Vector2 GetHeadquartersOffset(int index)
	{
		// Slots form two rows of three below the city. Indices wrap every six, so a seventh
		// company (index 6) is drawn on top of the first.
		return (index % 6) switch
		{
			0 => new Vector2(-12, 11),
			1 => new Vector2(0, 13),
			2 => new Vector2(12, 11),
			3 => new Vector2(-12, 23),
			4 => new Vector2(0, 25),
			_ => new Vector2(12, 23),
		};
	}

	private void DrawHeadquartersMarker(Vector2 center, Color colour)
	{
		// Clamping keeps the badge readable at low zoom and stops it from swelling at high zoom.
		float scale = Mathf.Clamp(_zoom, 0.65f, 1.8f);
		float width = 4.6f * scale;
		float legHeight = 5.2f * scale;
		float roof = 4.2f * scale;
		float top = center.Y - legHeight / 2f;
		// The body is 2 × width wide and legHeight tall, centred vertically on center. At zoom 1
		// it is 9.2 by 5.2, with its top at center.Y - 2.6 and the roof apex at center.Y - 6.8.
		var rect = new Rect2(center.X - width, top, width * 2f, legHeight);
		var points = new[] { new Vector2(center.X - width - 1.5f * scale, top), new Vector2(center.X, top - roof), new Vector2(center.X + width + 1.5f * scale, top) };

		// The black backing rectangle and the roof raised by 0.5 × scale are drawn before the
		// coloured shapes, so they show as an outline around them.
		DrawRect(rect.Grow(1.4f * scale), new Color(0, 0, 0, 0.8f));
		DrawPolygon(points.Select(point => point + new Vector2(0, -0.5f * scale)).ToArray(), [new Color(0, 0, 0, 0.8f)]);
		DrawRect(rect, colour);
		DrawPolygon(points, [colour.Lightened(0.22f)]);
		DrawLine(new Vector2(center.X - width, center.Y + legHeight / 2f), new Vector2(center.X + width, center.Y + legHeight / 2f), Colors.Black, Mathf.Max(1f, scale));
	}

	private string GetCityRoleCode(EconomicRole role)
	{
		// Roles not listed map to "?".
		return role switch
		{
			EconomicRole.City => "C",
			EconomicRole.Industrial => "I",
			EconomicRole.Port => "O",
			EconomicRole.Agriculture => "P",
			EconomicRole.Coalfield => "A",
			EconomicRole.Oilfield => "S",
			_ => "?",
		};
	}

	private Vector2 HexToWorld(HexCoordinate coordinate)
	{
		var hexWidth = 21f;
		var x = hexWidth * coordinate.Q;
		// Odd columns sit half a row lower. For Q = 3 and R = 2, x is 63 and y is HexHeight × 2.5.
		// For a negative odd Q the C# remainder is -1, so that column shifts up by half a row
		// instead.
		var y = HexHeight * (coordinate.R + 0.5f * (coordinate.Q % 2));
		return new Vector2(x, y);
	}

	private Vector2[] GetHexPoints(Vector2 center, float size)
	{
		var points = new Vector2[6];

		// Vertices start at 0 degrees, on the right, and step 60 degrees, giving a flat-topped
		// hexagon. Because y points down, the points run clockwise on screen. The first point is
		// not repeated at the end.
		for (int i = 0; i < 6; i++) {
			var angle = Mathf.DegToRad(60 * i);
			points[i] = new Vector2(
				center.X + size * Mathf.Cos(angle),
				center.Y + size * Mathf.Sin(angle)
			);
		}

		return points;
	}
}
