/*
 * Builds the scenery around the hex map. It draws either skirt walls and a table-top slab under
 * the map's edge or, in extended-landscape mode, a sea disc and a vertex-coloured countryside grid
 * reaching toward the horizon. RenderMapBoundary picks the mode. Both paths batch triangles in
 * SurfaceTools and pass them to AddBoundaryMesh, which commits each batch as a child
 * MeshInstance3D recorded in _boundaryInstances. Each countryside sample gets a colour first; that
 * colour's alpha marks land coverage and then drives HorizonRelief, so only land rises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.World;

namespace ValteBex.Rendering;

/// <summary>Renders the complete loaded Baravia hex map as batched 3D terrain.</summary>
public partial class TerrainRenderer : Node3D
{
	/// <summary>
	/// Draws vertical skirts along each edge where a drawn hex meets one that is not drawn, then
	/// lays the exhibition surface beneath them. The early return on an empty map also keeps
	/// AddExhibitionSurface from taking Min and Max of an empty point list.
	/// </summary>
	private void RenderMapBoundary(
		World.World world,
		TerritoryExpansionState? expansion,
		IReadOnlySet<HexCoordinate> decorativeSea)
	{
		if (world.Hexes.Count == 0)
		{
			return;
		}

		// Extended landscape replaces both the skirts and the surface; nothing below runs in that
		// mode.
		if (_surroundingsMode == MapSurroundingsMode.ExtendedLandscape)
		{
			RenderExtendedLandscape(world, expansion);
			return;
		}

		// Soil belongs to the hex it masks, so each land type keeps its own material in one
		// render system. Rock faces share one mesh batch and material across every land type.
		var soilTools = new Dictionary<TerrainType, SurfaceTool>();
		var rockTool = CreateBoundarySurfaceTool();
		var deepWaterTool = CreateBoundarySurfaceTool();
			// Decorative sea counts as drawn, so land next to it gets no skirt on that side.
			// Scenario-hidden hexes count as missing, so their visible neighbours do get one.
			var renderedLand = world.Hexes.Values
				.Where(hex => !hex.IsScenarioHidden)
				.Select(hex => hex.Coordinate)
				.Concat(decorativeSea)
				.ToHashSet();
			// Decorative sea coordinates are walked as water and get the same deep-water skirt as
			// real water hexes.
			foreach (var (coordinate, terrain) in world.Hexes.Values
				.Where(hex => !hex.IsScenarioHidden)
				.Select(hex => (hex.Coordinate, hex.Terrain))
				.Concat(decorativeSea.Select(coordinate => (coordinate, TerrainType.Water))))
		{
			var centre = HexGeometry.Centre(coordinate);
			// Skirts start 0.12 above the terrain's elevation. Soil runs down to -0.16 and rock
			// from there to -0.64, which is where the exhibition surface's top sits, so the walls
			// meet the slab without a gap.
			var top = 0.12f + GetTerrainElevation(terrain);
			foreach (var neighbour in HexCoordinate.GetNeighbours(coordinate))
			{
				if (renderedLand.Contains(neighbour))
				{
					continue;
				}

				// Only the horizontal direction matters. A neighbour whose centre coincides with
				// this one would give a zero vector, so it is skipped before normalising.
				var outward = HexGeometry.Centre(neighbour) - centre;
				outward.Y = 0f;
				if (outward.LengthSquared() < 0.001f)
				{
					continue;
				}

				outward = outward.Normalized();
				// The wall sits halfway between the two centres and spans one unit across: the
				// tangent reaches 0.5 to each side of boundaryCentre.
				var boundaryCentre = centre + outward * (HexGeometry.CentreSpacing * 0.5f);
				var tangent = new Vector3(-outward.Z, 0f, outward.X) * 0.5f;
				var first = boundaryCentre - tangent;
				var second = boundaryCentre + tangent;
				// Water gets one wall from its top straight down to -0.64, with no soil and rock
				// split.
				if (terrain == TerrainType.Water)
				{
					AddBoundaryWall(deepWaterTool, first, second, top, -0.64f);
					continue;
				}

				// Soil tools are created only on first use, so only terrain types that actually
				// touch the edge produce a mesh.
				if (!soilTools.TryGetValue(terrain, out var soilTool))
				{
					soilTool = CreateBoundarySurfaceTool();
					soilTools[terrain] = soilTool;
				}

				AddBoundaryWall(soilTool, first, second, top, -0.16f);
				AddBoundaryWall(rockTool, first, second, -0.16f, -0.64f);
			}
		}

		// The indexer is used directly, so _boundaryMaterials must hold an entry for every land
		// terrain that reaches the edge.
		foreach (var pair in soilTools)
		{
			AddBoundaryMesh($"{pair.Key}BoundarySoil", pair.Value, _boundaryMaterials[pair.Key]);
		}

		AddBoundaryMesh("BoundaryRock", rockTool, _boundaryRockMaterial);
		AddBoundaryMesh("DeepWaterBoundary", deepWaterTool, _boundaryMaterials[TerrainType.Water]);
		AddExhibitionSurface(world, decorativeSea, -0.64f);
	}
	private static SurfaceTool CreateBoundarySurfaceTool()
	{
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		return tool;
	}

	/// <summary>
	/// Emits one vertical quad as the triangles top-start, bottom-end, top-end and top-start,
	/// bottom-start, bottom-end. Only X and Z of start and end are used, while top and bottom
	/// supply the heights. The winding decides which side GenerateNormals treats as the front.
	/// </summary>
	private static void AddBoundaryWall(SurfaceTool tool, Vector3 start, Vector3 end, float top, float bottom)
	{
		var topStart = new Vector3(start.X, top, start.Z);
		var topEnd = new Vector3(end.X, top, end.Z);
		var bottomStart = new Vector3(start.X, bottom, start.Z);
		var bottomEnd = new Vector3(end.X, bottom, end.Z);
		tool.AddVertex(topStart);
		tool.AddVertex(bottomEnd);
		tool.AddVertex(topEnd);
		tool.AddVertex(topStart);
		tool.AddVertex(bottomStart);
		tool.AddVertex(bottomEnd);
	}

	/// <summary>
	/// When the tool holds no vertices, the commit has no surface and nothing is added. For
	/// example, a map with no land edges leaves rockTool empty, so no BoundaryRock node appears.
	/// </summary>
	private void AddBoundaryMesh(string name, SurfaceTool tool, Material material)
	{
		// Wall vertices carry no normals of their own, so they are generated before Commit.
		tool.GenerateNormals();
		var mesh = tool.Commit();
		if (mesh == null || mesh.GetSurfaceCount() == 0)
		{
			return;
		}

		var meshInstance = new MeshInstance3D
		{
			Name = name,
			Mesh = mesh,
			MaterialOverride = material,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
		};
		AddChild(meshInstance);
		_boundaryInstances.Add(meshInstance);
	}

	/// <summary>
	/// Sizes a 0.1-thick slab to the bounding rectangle of all hex centres, hidden ones included,
	/// plus decorative sea, padded by 8 (1 + 7) on each side. For example, centres spanning X 0 to
	/// 40 give a slab 56 wide centred at 20. Its centre sits 0.05 below topHeight, so the top face
	/// lies at topHeight.
	/// </summary>
	private void AddExhibitionSurface(World.World world, IEnumerable<HexCoordinate> decorativeSea, float topHeight)
	{
		var points = world.Hexes.Values
			.Select(hex => hex.Coordinate)
			.Concat(decorativeSea)
			.Distinct()
			.Select(HexGeometry.Centre)
			.ToList();
		var minimumX = points.Min(point => point.X) - 1f - 7f;
		var maximumX = points.Max(point => point.X) + 1f + 7f;
		var minimumZ = points.Min(point => point.Z) - 1f - 7f;
		var maximumZ = points.Max(point => point.Z) + 1f + 7f;
		var surface = new MeshInstance3D
		{
			Name = "DioramaSurface",
			Mesh = new BoxMesh
			{
				Size = new Vector3(maximumX - minimumX, 0.1f, maximumZ - minimumZ),
			},
			Position = new Vector3((minimumX + maximumX) * 0.5f, topHeight - 0.05f, (minimumZ + maximumZ) * 0.5f),
			MaterialOverride = _surroundingsMode == MapSurroundingsMode.WoodenTable
				? _woodSurfaceMaterial
				: _exhibitionSurfaceMaterial,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
		};
		AddChild(surface);
		MoveChild(surface, 0);
		_boundaryInstances.Add(surface);
	}

	private void RenderExtendedLandscape(World.World world, TerritoryExpansionState? expansion)
	{
		AddDirectionalHorizon(world, expansion);
	}

	/// <summary>
	/// Averages the outline hexes' centres and centres both the sea disc and the countryside grid
	/// there, each with radius 1100. With expansion enabled, the outline is the hexes lying on a
	/// side of the original Q/R rectangle. Otherwise it is every hex with a neighbour missing from
	/// world.Hexes.
	/// </summary>
	private void AddDirectionalHorizon(World.World world, TerritoryExpansionState? expansion)
	{
		var boundary = expansion?.Enabled == true
			? world.Hexes.Values.Where(hex =>
				hex.Coordinate.Q >= expansion.OriginalMinQ
				&& hex.Coordinate.Q <= expansion.OriginalMaxQ
				&& hex.Coordinate.R >= expansion.OriginalMinR
				&& hex.Coordinate.R <= expansion.OriginalMaxR
				&& (hex.Coordinate.Q == expansion.OriginalMinQ
					|| hex.Coordinate.Q == expansion.OriginalMaxQ
					|| hex.Coordinate.R == expansion.OriginalMinR
					|| hex.Coordinate.R == expansion.OriginalMaxR)).ToList()
			: world.Hexes.Values.Where(hex =>
				HexCoordinate.GetNeighbours(hex.Coordinate).Any(
					neighbour => !world.Hexes.ContainsKey(neighbour))).ToList();
		// Without outline hexes there is no centroid, and returning here also avoids dividing by
		// zero.
		if (boundary.Count == 0)
		{
			return;
		}

		var centroid = boundary
			.Select(hex => HexGeometry.Centre(hex.Coordinate))
			.Aggregate(Vector3.Zero, (sum, point) => sum + point) / boundary.Count;
		AddHorizonSea(centroid, 1100f);
		AddHorizonCountryside(world, boundary, centroid, 1100f, expansion);
	}

	private void AddHorizonCountryside(
		World.World world,
		IReadOnlyList<Hex> boundary,
		Vector3 centre,
		float radius,
		TerritoryExpansionState? expansion)
	{
		// Only outline hexes act as seeds. Without a land seed there is nothing to grow, so the
		// sea disc stands alone.
		var landSeeds = boundary
			.Where(hex => hex.Terrain != TerrainType.Water)
			.Select(hex => HexGeometry.Centre(hex.Coordinate))
			.ToList();
		if (landSeeds.Count == 0)
		{
			return;
		}

		var waterSeeds = boundary
			.Where(hex => hex.Terrain == TerrainType.Water)
			.Select(hex => HexGeometry.Centre(hex.Coordinate))
			.ToList();
		// Land from projections in purchased slots counts as island land outside the original
		// rectangle. The value stays null when expansion is off, which selects HorizonLandColour
		// below.
		var projectedLand = expansion?.Enabled == true
			? expansion.Projections
				.Where(projection => expansion.PurchasedSlots.Contains(projection.Slot))
				.SelectMany(projection => projection.Land)
				.ToHashSet()
			: null;
		// A 192 by 192 quad grid needs 193 samples per side, so neighbouring quads share their
		// edge samples.
		const int resolution = 192;
		var heightSamples = new Vector3[resolution + 1, resolution + 1];
		var colourSamples = new Color[resolution + 1, resolution + 1];

		for (var row = 0; row <= resolution; row++)
		{
			for (var column = 0; column <= resolution; column++)
			{
				// Samples start at Y -0.01, just above the sea disc's top at -0.0225 (centre
				// -0.035 plus half of 0.025), so unraised water parts of the grid stay above the
				// sea.
				var position = new Vector3(
					centre.X + HorizonGridOffset(column, resolution, radius),
					-0.01f,
					centre.Z + HorizonGridOffset(row, resolution, radius));
				var landColour = expansion?.Enabled == true && projectedLand != null
					? IslandLandColour(world, expansion, projectedLand, landSeeds, waterSeeds, position, out var nearestBoundary)
					: HorizonLandColour(position, landSeeds, waterSeeds, out nearestBoundary);
				// Relief reads the colour's alpha as land coverage, so the colour has to be
				// computed before the height.
				position.Y += HorizonRelief(position, nearestBoundary, landColour.A, expansion);
				heightSamples[column, row] = position;
				colourSamples[column, row] = landColour;
			}
		}

		var tool = CreateBoundarySurfaceTool();
		// Each cell takes its four corner samples; "top" means the lower row index, which is the
		// smaller Z.
		for (var row = 0; row < resolution; row++)
		{
			for (var column = 0; column < resolution; column++)
			{
				AddHorizonGridQuad(
					tool,
					heightSamples[column, row],
					heightSamples[column + 1, row],
					heightSamples[column, row + 1],
					heightSamples[column + 1, row + 1],
					colourSamples[column, row],
					colourSamples[column + 1, row],
					colourSamples[column, row + 1],
					colourSamples[column + 1, row + 1]);
			}
		}

		AddBoundaryMesh("HorizonCountryside", tool, _backdropLandMaterial);
	}

	/// <summary>
	/// Maps index 0..resolution to -radius..+radius through an exponent of 1.65, packing samples
	/// near the centre and spreading them toward the rim. With 192 and 1100, index 144 (normalised
	/// 0.5) lands about 350 out, while index 97 is only about 0.6 from the centre.
	/// </summary>
	private static float HorizonGridOffset(int index, int resolution, float radius)
	{
		var normalised = index / (float)resolution * 2f - 1f;
		return Mathf.Sign(normalised) * radius * Mathf.Pow(Mathf.Abs(normalised), 1.65f);
	}

	/// <summary>
	/// Colours a sample from its distances to the nearest land and water seed. Alpha is 0.5 +
	/// margin/28, clamped, which gives 0 at a margin of -14 or below, 1 at 14 or above, and a
	/// 28-unit shore band between. With no water seeds the margin is fixed at 100, so every sample
	/// is full land and float.MaxValue never enters the arithmetic.
	/// </summary>
	private static Color HorizonLandColour(
		Vector3 position,
		IReadOnlyList<Vector3> landSeeds,
		IReadOnlyList<Vector3> waterSeeds,
		out float nearestBoundary)
	{
		var nearestLand = landSeeds.Min(seed => position.DistanceTo(seed));
		var nearestWater = waterSeeds.Count == 0
			? float.MaxValue
			: waterSeeds.Min(seed => position.DistanceTo(seed));
		nearestBoundary = Mathf.Min(nearestLand, nearestWater);
		// The first sine's amplitude grows from 7 to 41 and the second's from 3 to 15 with
		// distance from the outline, so the coast wanders more the farther it lies from the map.
		var coastNoise = Mathf.Sin(position.X * 0.019f + Mathf.Sin(position.Z * 0.008f) * 2.2f)
			* (7f + Mathf.Min(nearestBoundary * 0.055f, 34f))
			+ Mathf.Sin(position.Z * 0.027f - position.X * 0.006f)
				* (3f + Mathf.Min(nearestBoundary * 0.02f, 12f));
		var coastalMargin = waterSeeds.Count == 0
			? 100f
			: nearestWater - nearestLand + coastNoise;
		// The shoreline remains an organic transition band rather than a hard cliff. Its width
		// varies with the surrounding noise and is wide enough to contain the gentle bank.
		var landAlpha = Mathf.Clamp(0.5f + coastalMargin / 28f, 0f, 1f);
		// Three slow sines choose one of four field colours at thresholds 0.52, 0.12 and -0.55.
		var terrainNoise = Mathf.Sin(position.X * 0.014f) * 0.5f
			+ Mathf.Sin(position.Z * 0.017f) * 0.35f
			+ Mathf.Sin((position.X + position.Z) * 0.007f) * 0.25f;
		var adjacentIndependentField = MapVisualPalette.Plains;
		var independentField = terrainNoise > 0.52f
			? MapVisualPalette.Grassland
			: terrainNoise < -0.55f
				? new Color("#A06B32")
				: terrainNoise > 0.12f
					? new Color("#91A63E")
					: adjacentIndependentField;
		// Blend rises from 0 at distance 24 to 0.68 at 180, so samples near the outline stay plain
		// and far ones move at most 68% toward the noise colour.
		var blend = Mathf.SmoothStep(24f, 180f, nearestBoundary) * 0.68f;
		var linear = adjacentIndependentField.Lerp(independentField, blend).SrgbToLinear();
		linear.A = landAlpha;
		return linear;
	}

	/// <summary>
	/// Handles island mode. Near the original rectangle, land is decided hex by hex through
	/// IsIslandLand; farther out, HorizonLandColour takes over. tileDistance is the larger of the
	/// column and row steps from the closest hex to the rectangle widened by 60 columns and 32
	/// rows, and is 0 inside it.
	/// </summary>
	private static Color IslandLandColour(
		World.World world,
		TerritoryExpansionState expansion,
		IReadOnlySet<HexCoordinate> projectedLand,
		IReadOnlyList<Vector3> distantLandSeeds,
		IReadOnlyList<Vector3> distantWaterSeeds,
		Vector3 position,
		out float nearestBoundary)
	{
		var closest = ClosestHexCoordinate(position);
		var minimumQ = expansion.OriginalMinQ - 60;
		var maximumQ = expansion.OriginalMaxQ + 60;
		var minimumR = expansion.OriginalMinR - 32;
		var maximumR = expansion.OriginalMaxR + 32;
		var outsideX = Math.Max(Math.Max(minimumQ - closest.Q, 0), closest.Q - maximumQ);
		var outsideZ = Math.Max(Math.Max(minimumR - closest.R, 0), closest.R - maximumR);
		var tileDistance = Math.Max(outsideX, outsideZ);
		// Once outside a multi-hex coastal/projection transition, an infinite warped shoreline
		// around a square island becomes a clearly artificial frame. Hand the far field back to
		// the natural world horizon after a broad transition; projected land remains above, with
		// normal horizon relief rather than inheriting the island's artificial terrace platforms.
		if (tileDistance > 10)
		{
			var farField = HorizonLandColour(position, distantLandSeeds, distantWaterSeeds, out nearestBoundary);
			// SmoothStep(12, 27, d) is 0 up to 12, so samples at distance 11 or 12 are pure water.
			// The far field then reaches half alpha at 19.5 and full alpha at 27.
			farField.A *= Mathf.SmoothStep(12f, 27f, tileDistance);
			return farField;
		}

		var nearestLand = float.MaxValue;
		var nearestWater = float.MaxValue;
		// Scans the 11 by 11 block of coordinates around the closest hex for the nearest land and
		// non-land centres; coordinates that are neither world land nor projected land count as
		// water.
		for (var q = closest.Q - 5; q <= closest.Q + 5; q++)
		{
			for (var r = closest.R - 5; r <= closest.R + 5; r++)
			{
				var coordinate = new HexCoordinate(q, r);
				var centre = HexGeometry.Centre(coordinate);
				var planarDistance = new Vector2(position.X - centre.X, position.Z - centre.Z).Length();
				if (IsIslandLand(world, expansion, projectedLand, coordinate))
				{
					nearestLand = Mathf.Min(nearestLand, planarDistance);
				}
				else
				{
					nearestWater = Mathf.Min(nearestWater, planarDistance);
				}
			}
		}

		nearestBoundary = Mathf.Min(nearestLand, nearestWater);
		// A block with no land gives 0 and one with no water gives 1. Otherwise the band is 2.8
		// units: land 0.5 away and water 1.9 away give 0.5 + 1.4/2.8 = 1.0.
		var coastalMargin = nearestLand == float.MaxValue
			? 0f
			: nearestWater == float.MaxValue
				? 1f
				: Mathf.Clamp(0.5f + (nearestWater - nearestLand) / 2.8f, 0f, 1f);
		var landColour = HorizonFieldColour(position, nearestBoundary);
		landColour.A = coastalMargin;
		return landColour;
	}
	/// <summary>
	/// Inside the original rectangle the live world decides, and a missing hex there counts as
	/// water. Outside it, only purchased projection land counts.
	/// </summary>
	private static bool IsIslandLand(
		World.World world,
		TerritoryExpansionState expansion,
		IReadOnlySet<HexCoordinate> projectedLand,
		HexCoordinate coordinate)
	{
		if (coordinate.Q >= expansion.OriginalMinQ
			&& coordinate.Q <= expansion.OriginalMaxQ
			&& coordinate.R >= expansion.OriginalMinR
			&& coordinate.R <= expansion.OriginalMaxR)
		{
			return world.Hexes.TryGetValue(coordinate, out var hex) && hex.Terrain != TerrainType.Water;
		}

		return projectedLand.Contains(coordinate);
	}

	/// <summary>
	/// Guesses a column from X/1.5 and a row from Z, then tests the 3 by 3 block around the guess
	/// by squared XZ distance. Odd columns shift the row guess by half a step, and q &amp; 1 is
	/// also 1 for negative odd q. approximateR holds the best coordinate found so far.
	/// </summary>
	internal static HexCoordinate ClosestHexCoordinate(Vector3 position)
	{
		var approximateQ = Mathf.RoundToInt(position.X / 1.5f);
		var approximateR = new HexCoordinate(approximateQ, 0);
		var bestDistance = float.MaxValue;
		for (var q = approximateQ - 1; q <= approximateQ + 1; q++)
		{
			var approximateRow = Mathf.RoundToInt(position.Z / HexGeometry.CentreSpacing - 0.5f * (q & 1));
			for (var r = approximateRow - 1; r <= approximateRow + 1; r++)
			{
				var coordinate = new HexCoordinate(q, r);
				var centre = HexGeometry.Centre(coordinate);
				var distance = new Vector2(position.X - centre.X, position.Z - centre.Z).LengthSquared();
				if (distance < bestDistance)
				{
					approximateR = coordinate;
					bestDistance = distance;
				}
			}
		}

		return approximateR;
	}

	/// <summary>
	/// Uses the same noise, thresholds and blend as HorizonLandColour, so equal inputs give the
	/// same field colour. The caller sets the alpha.
	/// </summary>
	private static Color HorizonFieldColour(Vector3 position, float nearestBoundary)
	{
		var terrainNoise = Mathf.Sin(position.X * 0.014f) * 0.5f
			+ Mathf.Sin(position.Z * 0.017f) * 0.35f
			+ Mathf.Sin((position.X + position.Z) * 0.007f) * 0.25f;
		var independentField = MapVisualPalette.Plains;
		var adjacentField = terrainNoise > 0.52f
			? MapVisualPalette.Grassland
			: terrainNoise < -0.55f
				? new Color("#A06B32")
				: terrainNoise > 0.12f
					? new Color("#91A63E")
					: independentField;
		var fieldBlend = Mathf.SmoothStep(24f, 180f, nearestBoundary) * 0.68f;
		return independentField.Lerp(adjacentField, fieldBlend).SrgbToLinear();
	}

	/// <summary>
	/// Samples under 8% land stay flat at the grid base. The base term scales with SmoothStep(34,
	/// 260) of the distance to the outline and with land alpha. Its hill factor peaks near 1.48
	/// with all three sines at their maximum, so base hills stay below about 5.6.
	/// </summary>
	private static float HorizonRelief(Vector3 position, float nearestBoundary, float landAlpha, TerritoryExpansionState? expansion)
	{
		if (landAlpha < 0.08f)
		{
			return 0f;
		}

		var inland = Mathf.SmoothStep(34f, 260f, nearestBoundary);
		var broad = Mathf.Sin(position.X * 0.0065f + position.Z * 0.0021f) * 0.52f
			+ Mathf.Sin(position.Z * 0.0082f - position.X * 0.0017f) * 0.31f
			+ Mathf.Sin((position.X + position.Z) * 0.0034f) * 0.24f;
		var hill = Mathf.Pow(Mathf.Max(0f, broad + 0.22f), 1.55f);
		var landscapeHeight = inland * landAlpha * hill * 3.8f;
		if (expansion?.Enabled != true)
		{
			return landscapeHeight;
		}

		// Once the original Baravia/Gauntlet coasts are far enough behind the player, the live
		// map may rise above the original four-tile sheet plinth.
		var closest = ClosestHexCoordinate(position);
		var minimumQ = expansion.OriginalMinQ - 60;
		var maximumQ = expansion.OriginalMaxQ + 60;
		var minimumR = expansion.OriginalMinR - 32;
		var maximumR = expansion.OriginalMaxR + 32;
		var tileDistance = Math.Max(
			Math.Max(Math.Max(minimumQ - closest.Q, 0), closest.Q - maximumQ),
			Math.Max(Math.Max(minimumR - closest.R, 0), closest.R - maximumR));
		// With expansion on, samples within TerrainBatchChunkSize steps of the widened rectangle
		// return 0, which drops the base term too.
		if (tileDistance <= TerrainBatchChunkSize)
		{
			return 0f;
		}

		// Far hills fade in between distance 14 and 34, scaled by land alpha. distantMountain
		// appears only where distantHill exceeds 0.32 and reaches about 8 at its maximum of 1.0.
		var farField = Mathf.SmoothStep(14f, 34f, tileDistance);
		var mainHill = Mathf.Sin(position.X * 0.010f + position.Z * 0.003f) * 0.56f
			+ Mathf.Sin(position.Z * 0.012f - position.X * 0.002f) * 0.43f
			+ Mathf.Sin((position.X - position.Z) * 0.005f) * 0.31f;
		var hills = Mathf.Pow(Mathf.Max(0f, mainHill + 0.34f), 1.7f) * 8.5f;
		var distantHill = Mathf.Sin(position.X * 0.019f + Mathf.Sin(position.Z * 0.0045f) * 2.4f) * 0.62f
			+ Mathf.Sin(position.Z * 0.015f) * 0.38f;
		var distantMountain = Mathf.Pow(Mathf.Max(0f, distantHill - 0.32f), 2.25f) * 19f;
		return landscapeHeight + farField * landAlpha * (hills + distantMountain);
	}

	/// <summary>
	/// Splits a grid cell into two triangles wound like AddBoundaryWall, with a colour per corner
	/// so the shore alpha interpolates across the cell.
	/// </summary>
	private static void AddHorizonGridQuad(
		SurfaceTool tool,
		Vector3 topLeft,
		Vector3 topRight,
		Vector3 bottomLeft,
		Vector3 bottomRight,
		Color topLeftColour,
		Color topRightColour,
		Color bottomLeftColour,
		Color bottomRightColour)
	{
		AddColouredHorizonVertex(tool, topLeft, topLeftColour);
		AddColouredHorizonVertex(tool, bottomRight, bottomRightColour);
		AddColouredHorizonVertex(tool, topRight, topRightColour);
		AddColouredHorizonVertex(tool, topLeft, topLeftColour);
		AddColouredHorizonVertex(tool, bottomLeft, bottomLeftColour);
		AddColouredHorizonVertex(tool, bottomRight, bottomRightColour);
	}

	/// <summary>
	/// A flat cylinder whose top lies below the countryside base. It uses the first water terrain
	/// material and casts no shadow.
	/// </summary>
	private void AddHorizonSea(Vector3 centre, float radius)
	{
		var sea = new MeshInstance3D
		{
			Name = "ContinuousHorizonSea",
			Mesh = new CylinderMesh
			{
				TopRadius = radius,
				BottomRadius = radius,
				Height = 0.025f,
				RadialSegments = 128,
				Rings = 1,
			},
			Position = new Vector3(centre.X, -0.035f, centre.Z),
			MaterialOverride = _terrainMaterials[TerrainType.Water][0],
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		};
		AddChild(sea);
		MoveChild(sea, 0);
		_boundaryInstances.Add(sea);
	}

	/// <summary>
	/// Sector sets the angle and band sets the fraction of maximumRadius. Interior bands wobble
	/// with five lobes per turn by at most 12 or 38% of a band's width, whichever is smaller; at
	/// radius 1100 with 20 bands, 38% is 20.9, so 12 applies. Band 0 and the outermost band stay
	/// exact circles.
	/// </summary>
	private static Vector3 HorizonPoint(Vector3 centre, int sector, int band, int sectors, int bands, float maximumRadius)
	{
		var angle = Mathf.Tau * sector / sectors;
		var bandFraction = band / (float)bands;
		var radius = maximumRadius * bandFraction;
		if (band > 0 && band < bands)
		{
			radius += Mathf.Sin(angle * 5f + band * 0.71f) * Mathf.Min(12f, maximumRadius / bands * 0.38f);
		}
		return new Vector3(centre.X + Mathf.Cos(angle) * radius, -0.01f, centre.Z + Mathf.Sin(angle) * radius);
	}

	/// <summary>
	/// Emits a single-colour quad between an inner edge (innerA, innerB) and an outer edge, wound
	/// like the grid quads.
	/// </summary>
	private static void AddHorizonQuad(SurfaceTool tool, Vector3 innerA, Vector3 innerB, Vector3 outerA, Vector3 outerB, Color colour)
	{
		AddColouredHorizonVertex(tool, innerA, colour);
		AddColouredHorizonVertex(tool, outerB, colour);
		AddColouredHorizonVertex(tool, outerA, colour);
		AddColouredHorizonVertex(tool, innerA, colour);
		AddColouredHorizonVertex(tool, innerB, colour);
		AddColouredHorizonVertex(tool, outerB, colour);
	}

	/// <summary>
	/// SurfaceTool applies the current normal and colour to the next AddVertex, so both are set
	/// before each vertex.
	/// </summary>
	private static void AddColouredHorizonVertex(SurfaceTool tool, Vector3 position, Color colour)
	{
		tool.SetNormal(Vector3.Up);
		tool.SetColor(colour);
		tool.AddVertex(position);
	}
}
