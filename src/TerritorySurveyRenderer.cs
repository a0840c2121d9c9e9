/*
 * Draws survey markers for every available territory expansion preview under one child node. It
 * also records a ground-plane rectangle per preview, so that a world position can be mapped back
 * to a territory slot. Render clears the previous markers and hit areas, then draws each preview
 * in one of two styles. In extended landscape mode it draws projected land, a boundary loop,
 * corner stakes and a flat label. Otherwise it draws a compact rotated plaque with two stakes,
 * pushed out past the board edge. _Ready must run first, and TryGetSlot only reflects the most
 * recent Render.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Requests;
using ValteBex.Rendering;
using ValteBex.World;

public partial class TerritorySurveyRenderer : Node3D
{
	/// <summary>
	/// The plaque is Width long along its yaw axis and Depth across it. Both sizes feed the mesh
	/// and the hit rectangle, and Clearance adds to the wall distance in GetCompactPlaquePosition.
	/// </summary>
	private const float CompactPlaqueWidth = 6.6f;
	private const float CompactPlaqueDepth = 3.4f;
	private const float CompactPlaqueClearance = 0.65f;
	/// <summary>
	/// Half-extents of the extended label, used to push it clear of the board edge. With outward =
	/// Right the push is 5.2 + 0.55 = 5.75; with outward = Back it is 1.35 + 0.55 = 1.9.
	/// </summary>
	private const float ExtendedLabelHalfWidth = 5.2f;
	private const float ExtendedLabelHalfDepth = 1.35f;
	private const float ExtendedLabelEdgeGap = 0.55f;

	private Node3D? _content;
	/// <summary>
	/// Rectangles lie in world X/Z and are rebuilt on each Render. TryGetSlot scans them in
	/// insertion order, so on overlap the earlier preview wins.
	/// </summary>
	private readonly List<(TerritoryPreview Preview, Rect2 Area)> _hitAreas = new();

	public override void _Ready()
	{
		_content = new Node3D { Name = "SurveyMarkers" };
		AddChild(_content);
	}

	public void Render(GameState state, MapSurroundingsMode mode)
	{
		// Without the content node Render returns early, leaving any old hit areas in place.
		if (_content is null || !GodotObject.IsInstanceValid(_content)) return;

		// QueueFree deletes at the end of the frame, so old markers stay in the tree until then.
		foreach (Node child in _content.GetChildren())
			child.QueueFree();
		_hitAreas.Clear();

		// When expansion is disabled the hit list stays empty, so TryGetSlot returns false
		// everywhere.
		if (!state.TerritoryExpansion.Enabled)
			return;

		IReadOnlyList<TerritoryPreview> previews = TerritoryExpansionService.GetPreviews(state)
			.Where(preview => preview.Available)
			.ToArray();
		foreach (TerritoryPreview preview in previews)
			AddPreview(state, preview, mode);
	}

	public bool TryGetSlot(Vector3 worldPosition, out TerritorySlot slot)
	{
		// The height of the world position is ignored; only X and Z are tested.
		Vector2 point = new(worldPosition.X, worldPosition.Z);
		foreach ((TerritoryPreview preview, Rect2 area) in _hitAreas)
		{
			if (area.HasPoint(point))
			{
				slot = preview.Slot;
				return true;
			}
		}

		// The (0, 0) slot is only a filler for the out parameter; callers must check the return
		// value.
		slot = new TerritorySlot(0, 0);
		return false;
	}

	private void AddPreview(GameState state, TerritoryPreview preview, MapSurroundingsMode mode)
	{
		// Centres of the four extreme hexes of the preview's q/r bounding box, in order, for the
		// boundary loop.
		Vector3 nw = HexGeometry.Centre(new HexCoordinate(preview.MinQ, preview.MinR));
		Vector3 ne = HexGeometry.Centre(new HexCoordinate(preview.MaxQ, preview.MinR));
		Vector3 se = HexGeometry.Centre(new HexCoordinate(preview.MaxQ, preview.MaxR));
		Vector3 sw = HexGeometry.Centre(new HexCoordinate(preview.MinQ, preview.MaxR));
		Vector3[] corners = { nw, ne, se, sw };
		// The one-unit margin widens the box past the hex centres to cover the outer hexes.
		float minX = corners.Min(point => point.X) - 1f;
		float maxX = corners.Max(point => point.X) + 1f;
		float minZ = corners.Min(point => point.Z) - 1f;
		float maxZ = corners.Max(point => point.Z) + 1f;
		Vector3 position = GetMarkerPosition(state, preview);
		bool requestTarget = IsRequestTarget(state, preview.Slot);

		if (mode == MapSurroundingsMode.ExtendedLandscape)
		{
			// The extended hit area covers the whole bounding box, whereas the compact one covers
			// only the plaque.
			_hitAreas.Add((preview, new Rect2(minX, minZ, maxX - minX, maxZ - minZ)));
			AddProjectedLand(preview);
			AddBoundary(corners);
			AddStakes(corners, false);
			AddGroundLabel(preview, position, true, 0f, requestTarget);
			return;
		}

		// The compact style discards the label anchor and uses the plaque position, which stands
		// off the board wall.
		position = GetCompactPlaquePosition(state, preview);
		float yawRadians = GetPlaqueYaw(state, preview, position);
		// A Y rotation by yaw maps local X to (cos, 0, -sin), so along matches the plaque's long
		// axis. across is along turned a quarter turn in the plane.
		Vector3 along = new(Mathf.Cos(yawRadians), 0f, -Mathf.Sin(yawRadians));
		Vector3 across = new(-along.Z, 0f, along.X);
		// These are the axis-aligned extents of the rotated plaque. At yaw 0, along is (1,0,0) and
		// across is (0,0,1), giving extentX 3.3 and extentZ 1.7.
		float extentX = Mathf.Abs(along.X) * CompactPlaqueWidth * 0.5f + Mathf.Abs(across.X) * CompactPlaqueDepth * 0.5f;
		float extentZ = Mathf.Abs(along.Z) * CompactPlaqueWidth * 0.5f + Mathf.Abs(across.Z) * CompactPlaqueDepth * 0.5f;
		_hitAreas.Add((preview, new Rect2(position.X - extentX, position.Z - extentZ, extentX * 2f, extentZ * 2f)));
		AddCompactPlaque(position, CompactPlaqueWidth, CompactPlaqueDepth, yawRadians, requestTarget);
		// The two stakes sit 2.904 either side of centre, 0.396 inside each end of the 6.6-long
		// plaque.
		AddStakes(new[] { position - along * 2.904f, position + along * 2.904f }, true);
		AddGroundLabel(preview, position, false, yawRadians, requestTarget);
	}

	/// <summary>
	/// A slot counts as a request target if any survey request for it is offered or accepted.
	/// </summary>
	private static bool IsRequestTarget(GameState state, TerritorySlot slot)
		=> state.Requests.Items.Any(request =>
			request.Kind == RailwayRequestKind.SurveyTerritory
			&& request.Status is RailwayRequestStatus.Offered or RailwayRequestStatus.Accepted
			&& request.TerritoryX == slot.X
			&& request.TerritoryY == slot.Y);

	public static Vector3 GetMarkerPosition(GameState state, TerritoryPreview preview)
	{
		// The label anchors to the preview hex nearest the middle of the edge
		// that touches the existing board, then steps outward far enough for the
		// label to clear that edge.
		HashSet<HexCoordinate> occupied = state.World.Hexes.Keys.ToHashSet();
		// Frontier hexes are bounding-box hexes with at least one neighbour already on the board.
		List<HexCoordinate> frontier = new();
		for (int q = preview.MinQ; q <= preview.MaxQ; q++)
		{
			for (int r = preview.MinR; r <= preview.MaxR; r++)
			{
				HexCoordinate coordinate = new(q, r);
				if (HexCoordinate.GetNeighbours(coordinate).Any(occupied.Contains))
					frontier.Add(coordinate);
			}
		}

		Vector3 position;
		if (frontier.Count > 0)
		{
			// The average of the frontier centres is snapped to the nearest frontier hex, so the
			// anchor sits on a real hex centre.
			Vector3 frontierCentre = frontier.Select(HexGeometry.Centre)
				.Aggregate(Vector3.Zero, (sum, point) => sum + point) / frontier.Count;
			position = frontier.Select(HexGeometry.Centre)
				.OrderBy(point => point.DistanceSquaredTo(frontierCentre))
				.First();
		}
		else
		{
			// With no frontier, the anchor falls back to the average of the four corner centres.
			Vector3[] corners =
			{
				HexGeometry.Centre(new HexCoordinate(preview.MinQ, preview.MinR)),
				HexGeometry.Centre(new HexCoordinate(preview.MaxQ, preview.MinR)),
				HexGeometry.Centre(new HexCoordinate(preview.MaxQ, preview.MaxR)),
				HexGeometry.Centre(new HexCoordinate(preview.MinQ, preview.MaxR))
			};
			position = corners.Aggregate(Vector3.Zero, (sum, point) => sum + point) / corners.Length;
		}

		Vector3 outward = GetBoardOutwardDirection(state, preview, position);
		float clearance = Mathf.Abs(outward.X) * ExtendedLabelHalfWidth + Mathf.Abs(outward.Z) * ExtendedLabelHalfDepth;
		position += outward * (clearance + ExtendedLabelEdgeGap);
		// The height matches the label height set in AddGroundLabel.
		position.Y = 0.22f;
		return position;
	}

	/// <summary>
	/// Unlike GetMarkerPosition, this scans only projected land hexes. It falls back to hexes
	/// within two steps of the board, then to the integer midpoint of the box. Ties are broken by Q
	/// then R, so the pick does not depend on list order.
	/// </summary>
	private static Vector3 GetFrontierPosition(GameState state, TerritoryPreview preview)
	{
		HashSet<HexCoordinate> occupied = state.World.Hexes.Keys.ToHashSet();
		List<HexCoordinate> adjacent = preview.ProjectedLand
			.Where(coordinate => HexCoordinate.GetNeighbours(coordinate).Any(occupied.Contains))
			.ToList();
		List<HexCoordinate> exposed = preview.ProjectedLand
			.Where(coordinate => HexCoordinate.GetNeighbours(coordinate)
				.SelectMany(HexCoordinate.GetNeighbours)
				.Any(occupied.Contains))
			.ToList();
		if (adjacent.Count == 0)
			adjacent = exposed;
		HexCoordinate selected;
		if (adjacent.Count > 0)
		{
			Vector3 frontierCentre = adjacent.Select(HexGeometry.Centre)
				.Aggregate(Vector3.Zero, (sum, point) => sum + point) / adjacent.Count;
			selected = adjacent
				.OrderBy(coordinate => HexGeometry.Centre(coordinate).DistanceSquaredTo(frontierCentre))
				.ThenBy(coordinate => coordinate.Q)
				.ThenBy(coordinate => coordinate.R)
				.First();
		}
		else
		{
			// Integer division truncates, so for MinQ 0 and MaxQ 3 the Q is 1.
			selected = new HexCoordinate((preview.MinQ + preview.MaxQ) / 2, (preview.MinR + preview.MaxR) / 2);
		}

		Vector3 position = HexGeometry.Centre(selected);
		position.Y = 0.22f;
		return position;
	}
	public static Vector3 GetCompactPlaquePosition(GameState state, TerritoryPreview preview)
	{
		Vector3 frontier = GetFrontierPosition(state, preview);
		Vector3 outward = GetBoardOutwardDirection(state, preview, frontier);
		Vector3 along = new(-outward.Z, 0f, outward.X);
		// The plaque starts 2.35 out and is pushed further for each board hex in a lane 4.3 to
		// either side. For a hex at outward offset 0.5 the need is 0.5 + 1 + 1.7 + 0.65 = 3.85. A
		// hex at -1.5 needs only 1.85, so 2.35 stays.
		float wallDistance = 2.35f;
		const float adjacentLaneHalfWidth = 4.3f;
		foreach (Hex hex in state.World.Hexes.Values)
		{
			Vector3 offset = HexGeometry.Centre(hex.Coordinate) - frontier;
			if (Mathf.Abs(offset.Dot(along)) > adjacentLaneHalfWidth)
				continue;
			float distanceAlongOutward = offset.Dot(outward) + 1f;
			wallDistance = Mathf.Max(wallDistance, distanceAlongOutward + 1.7f + CompactPlaqueClearance);
		}

		return frontier + outward * wallDistance;
	}

	private static float GetPlaqueYaw(GameState state, TerritoryPreview preview, Vector3 markerPosition)
	{
		// Yaw is recomputed at the plaque position. atan2(-z, x) inverts the cos/-sin mapping in
		// AddPreview, so the plaque's long side runs parallel to the board edge.
		Vector3 outward = GetBoardOutwardDirection(state, preview, markerPosition);
		Vector3 along = new(-outward.Z, 0f, outward.X);
		return Mathf.Atan2(-along.Z, along.X);
	}

	/// <summary>
	/// The result is always one of four unit axes. Slot (0, 0) and diagonal slots use the nearest
	/// board hex, and an exact tie between |X| and |Z| picks the X axis.
	/// </summary>
	private static Vector3 GetBoardOutwardDirection(GameState state, TerritoryPreview preview, Vector3 markerPosition)
	{
		// Slots on a single axis point outward along that axis; all others use
		// the dominant axis of the direction away from the nearest board hex.
		if (preview.Slot.X != 0 && preview.Slot.Y == 0)
			return preview.Slot.X >= 0 ? Vector3.Right : Vector3.Left;
		if (preview.Slot.Y != 0 && preview.Slot.X == 0)
			return preview.Slot.Y >= 0 ? Vector3.Back : Vector3.Forward;

		Vector3 outward = GetOutwardDirection(state, markerPosition);
		if (Mathf.Abs(outward.X) >= Mathf.Abs(outward.Z))
			return outward.X >= 0 ? Vector3.Right : Vector3.Left;
		return outward.Z >= 0 ? Vector3.Back : Vector3.Forward;
	}

	private static Vector3 GetOutwardDirection(GameState state, Vector3 markerPosition)
	{
		// First throws on an empty sequence, so the board must hold at least one hex.
		Vector3 center = state.World.Hexes.Values
			.Select(hex => HexGeometry.Centre(hex.Coordinate))
			.OrderBy(point => point.DistanceSquaredTo(markerPosition))
			.First();
		Vector3 outward = markerPosition - center;
		outward.Y = 0f;
		// A marker sitting on a board hex centre has no direction, so Forward is used.
		if (outward.LengthSquared() < 0.001f)
			return Vector3.Forward;
		return outward.Normalized();
	}

	private void AddProjectedLand(TerritoryPreview preview)
	{
		SurfaceTool tool = new();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		// The colour is converted from sRGB to linear before being written as vertex colour at
		// 0.44 alpha.
		Color colour = new Color("#5b7946", 0.44f).SrgbToLinear();
		for (int q = preview.MinQ; q <= preview.MaxQ; q++)
		{
			for (int r = preview.MinR; r <= preview.MaxR; r++)
			{
				if (!TerritoryExpansionService.IsProjectedLand(preview, q, r))
					continue;
				Vector3 centre = HexGeometry.Centre(new HexCoordinate(q, r));
				// At 0.175 the land fill lies below the boundary lines (0.21) and the label
				// (0.22).
				centre.Y = 0.175f;
				for (int side = 0; side < 6; side++)
					AddHexTriangle(tool, centre, side, colour);
			}
		}

		ArrayMesh mesh = tool.Commit();
		StandardMaterial3D material = new()
		{
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			AlbedoColor = Colors.White,
			VertexColorUseAsAlbedo = true,
			NoDepthTest = false
		};
		_content!.AddChild(new MeshInstance3D
		{
			Name = $"ProjectedLand_{preview.Slot}",
			Mesh = mesh,
			MaterialOverride = material,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
		});
	}

	private static void AddHexTriangle(SurfaceTool tool, Vector3 centre, int side, Color colour)
	{
		Vector3 a = HexCorner(centre, side);
		Vector3 b = HexCorner(centre, (side + 1) % 6);
		// Keep this vertex order: reversing it flips which side of the triangle is the front face.
		foreach (Vector3 vertex in new[] { centre, b, a })
		{
			tool.SetNormal(Vector3.Up);
			tool.SetColor(colour);
			tool.AddVertex(vertex);
		}
	}

	private static Vector3 HexCorner(Vector3 centre, int side)
	{
		// Corners lie at multiples of 60° with radius 0.94, so neighbouring fills leave a thin
		// gap.
		float angle = Mathf.DegToRad(60f * side);
		return centre + new Vector3(Mathf.Cos(angle) * 1f * 0.94f, 0f, Mathf.Sin(angle) * 1f * 0.94f);
	}

	private void AddBoundary(IReadOnlyList<Vector3> corners)
	{
		ImmediateMesh lines = new();
		StandardMaterial3D material = new()
		{
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			AlbedoColor = new Color("#E0C47B", 0.62f),
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha
		};
		lines.SurfaceBegin(Mesh.PrimitiveType.Lines, material);
		// The modulo closes the loop: four corners give four segments and eight vertices.
		for (int i = 0; i < corners.Count; i++)
		{
			Vector3 a = corners[i];
			Vector3 b = corners[(i + 1) % corners.Count];
			// The lines are lifted above the land fill at 0.175 so they are not hidden by it.
			a.Y = b.Y = 0.21000001f;
			lines.SurfaceAddVertex(a);
			lines.SurfaceAddVertex(b);
		}
		lines.SurfaceEnd();
		_content!.AddChild(new MeshInstance3D
		{
			Name = "SurveyBoundary",
			Mesh = lines,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
		});
	}

	private void AddStakes(IEnumerable<Vector3> corners, bool tableMounted)
	{
		StandardMaterial3D material = new()
		{
			AlbedoColor = new Color("#8A5E32"),
			Roughness = 0.85f
		};
		float tableTopY = 0.25f;
		// Table-mounted stakes span -0.76 to 0.25, a height of 1.01; ground stakes span about
		// -0.01 to 0.41. Each box is centred between its ends.
		float topY = tableMounted ? tableTopY : 0.41f;
		float bottomY = tableMounted ? -0.76f : -0.009999998f;
		foreach (Vector3 corner in corners)
		{
			float height = topY - bottomY;
			MeshInstance3D stake = new()
			{
				Name = "SurveyStake",
				Mesh = new BoxMesh { Size = new Vector3(0.12f, height, 0.12f) },
				MaterialOverride = material,
				Position = new Vector3(corner.X, (bottomY + topY) * 0.5f, corner.Z)
			};
			_content!.AddChild(stake);
		}
	}

	private void AddCompactPlaque(Vector3 position, float width, float depth, float yawRadians, bool requestTarget)
	{
		if (requestTarget)
		{
			// A slightly larger physical ground plate makes the survey pitch the
			// active destination even on the Tabletop camera, where the plaque's
			// oblique edges and the amber letters are otherwise easy to miss.
			_content!.AddChild(new MeshInstance3D
			{
				Name = "SurveyRequestHighlight",
				Mesh = new BoxMesh { Size = new Vector3(width + 0.28f, 0.05f, depth + 0.28f) },
				MaterialOverride = new StandardMaterial3D
				{
					AlbedoColor = new Color("#D7AF55"),
					Metallic = 0.16f,
					Roughness = 0.62f
				},
				Position = new Vector3(position.X, 0.155f, position.Z),
				Rotation = new Vector3(0f, yawRadians, 0f),
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			});
		}

		// The plaque is centred at 0.165 with thickness 0.08, so its top is at 0.205, under the
		// label at 0.22. The highlight plate spans 0.13 to 0.18 and is 0.14 wider on each side.
		MeshInstance3D plaque = new()
		{
			Name = "SurveyPlaque",
			Mesh = new BoxMesh { Size = new Vector3(width, 0.08f, depth) },
			MaterialOverride = new StandardMaterial3D
			{
				AlbedoColor = new Color("#202528"),
				Metallic = 0.08f,
				Roughness = 0.82f
			},
			Position = new Vector3(position.X, 0.16499999f, position.Z),
			Rotation = new Vector3(0f, yawRadians, 0f),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.On
		};
		_content!.AddChild(plaque);
	}

	private void AddGroundLabel(TerritoryPreview preview, Vector3 position, bool showEstimate, float yawRadians, bool requestTarget)
	{
		// The label height is fixed at 0.22 whatever the height of the given position.
		Vector3 labelPosition = new(position.X, 0.22f, position.Z);
		// The X-axis rotation lays the label flat on the ground; the yaw turns
		// it to face the board so the oblique plaque always reads outward.
		Basis basis = new Basis(Vector3.Up, yawRadians) * new Basis(Vector3.Right, -Mathf.Pi / 2f);
		// The price is a fixed 100, formatted with no decimals. The usable-hex estimate is shown
		// only when showEstimate is set, which is the extended mode.
		Label3D label = new()
		{
			Name = $"SurveyLabel_{preview.Slot}",
			Text = requestTarget
				? showEstimate
					? $"★ REQUEST TARGET\nSURVEY  £{100m:N0}\n{preview.EstimatedPlayableHexes:N0} usable hexes"
					: $"★ REQUEST  £{100m:N0}"
				: showEstimate
					? $"SURVEY  £{100m:N0}\n {preview.EstimatedPlayableHexes:N0} usable hexes"
					: $"SURVEY  £{100m:N0}",
			FontSize = 42,
			Modulate = requestTarget ? new Color("#FFF0B8", 0.98f) : new Color("#F1D48A", 0.92f),
			OutlineModulate = new Color("#151A1D", 0.88f),
			OutlineSize = 10,
			Transform = new Transform3D(basis, labelPosition),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			NoDepthTest = true,
			FixedSize = false,
			PixelSize = 0.018f
		};
		_content!.AddChild(label);
	}
}
