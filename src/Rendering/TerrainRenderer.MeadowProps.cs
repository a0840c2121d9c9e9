/*
 * Dresses visible plains hexes with small decorative props and draws each kind of prop as one
 * batch. RenderMeadowDetails walks the hexes and gives each one a Random seeded from the map seed
 * and its coordinate. It then sends the hex down one of three paths: a single flat patch beside
 * infrastructure, outskirt clutter beside a city, or a pasture recipe chosen by
 * ChoosePastureRecipe and laid out by AddPastureRecipe. Every placement appends a transform to a
 * list keyed by batch name, and only names that appear in the closing AddMeadowBatch calls get
 * drawn, each with one mesh built by a Create…Mesh method. Standing meshes are modelled from about
 * y 0 upward, and flat ones lie about 0.022 up, so the placement heights decide where they sit on
 * the tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

/// <summary>
/// Meadow dressing for open plains: each rural hex gets one pasture recipe, hexes beside a city
/// get outskirt clutter, and every prop type is drawn as one MultiMesh batch.
/// </summary>
public partial class TerrainRenderer
{
	// Flat ground patches are placed so their mesh (which lies 0.022 above its origin) sits just
	// above the 0.12 tile top; standing props stand on the tile top.
	private const float FlatPatchHeight = 0.1005f;
	private const float StandingPropHeight = 0.121f;

	/// <summary>
	/// Collects the hexes that touch infrastructure or border a city, places every prop as a
	/// transform in a named list, then turns each list into one batch with its own mesh and colour,
	/// and finally applies the current detail tier.
	/// </summary>
	public void RenderMeadowDetails(World.World world)
	{
		// A repeat call replaces the previous dressing instead of stacking on it.
		ClearMeadowDetails();
		// A map without a generation seed uses 0, so every unseeded map gets the same dressing on
		// the same coordinates.
		int mapSeed = world.GenerationSeed ?? 0;
		// Transforms per batch name. Placement and the closing AddMeadowBatch calls must spell
		// each name the same way, or the transforms are collected but never drawn.
		var batches = new Dictionary<string, List<Transform3D>>();
		// Returns the list for a name and creates an empty one on first use, so the closing calls
		// get a list even for a prop type no hex used.
		List<Transform3D> Batch(string name)
		{
			if (!batches.TryGetValue(name, out List<Transform3D>? list))
			{
				list = new List<Transform3D>();
				batches[name] = list;
			}
			return list;
		}

		// Hexes touching track, construction, queued work, rivers or structures keep only a flat
		// ground patch, so no prop ever stands on a route.
		HashSet<HexCoordinate> infrastructureHexes = world.Edges
			.Where(IsInfrastructureEdge)
			.SelectMany(edge => new[] { edge.A, edge.B })
			.ToHashSet();
		// Hidden cities are left out, so a plains hex next to a scenario-hidden city gets a normal
		// pasture recipe instead of outskirts.
		HashSet<HexCoordinate> cityHexes = world.Hexes.Values
			.Where(hex => hex.City != null && !hex.IsScenarioHidden)
			.Select(hex => hex.Coordinate)
			.ToHashSet();

		foreach (Hex hex in world.Hexes.Values)
		{
			// Only visible, non-context plains hexes without a city of their own are dressed;
			// every other hex keeps no meadow props at all.
			if (hex.Terrain != TerrainType.Plains || hex.IsContext || hex.IsScenarioHidden || hex.City != null)
			{
				continue;
			}

			HexCoordinate coordinate = hex.Coordinate;
			// World-space centre of the hex; each transform below is built around it.
			Vector3 centre = HexToWorld(coordinate);
			// The generator depends only on the map seed and the coordinate, so a hex keeps its
			// dressing across rebuilds. The order of draws below must stay fixed.
			Random random = new((int)StableVisualHash(coordinate, mapSeed, 52711));

			// The infrastructure check comes before the city check, so a hex beside a city that
			// also touches a route still gets only the flat patch.
			if (infrastructureHexes.Contains(coordinate))
			{
				Batch("MeadowPatches").Add(CreatePastureTransform(centre, random, 0.34f, 0.9f, 1.2f, FlatPatchHeight));
				continue;
			}

			// The neighbours keep the order GetNeighbours returns, which keeps the random pick
			// below reproducible for a given seed.
			List<HexCoordinate> cityNeighbours = coordinate.GetNeighbours().Where(cityHexes.Contains).ToList();
			if (cityNeighbours.Count > 0)
			{
				// Picks one bordering city at random to face. With two city neighbours, Next(2)
				// returns 0 or 1 and chooses between them.
				AddOutskirts(centre, cityNeighbours[random.Next(cityNeighbours.Count)], random, Batch);
				continue;
			}

			// Both rolls are drawn before any recipe draws, so the recipe's own random draws
			// always start from the same point in the sequence.
			double densityRoll = random.NextDouble();
			double recipeRoll = random.NextDouble();
			PastureRecipe recipe = ChoosePastureRecipe(world, coordinate, mapSeed, densityRoll, recipeRoll);
			AddPastureRecipe(world, coordinate, centre, recipe, random, Batch);
		}

		// The field-type batches share one patch mesh builder and differ only in the base colour
		// they pass in; the modulate colour stays white so the vertex colours show through.
		AddMeadowBatch("MeadowPatches", CreateFieldPatchMesh(new Color("#6F9B45")), Colors.White, Batch("MeadowPatches"),
			unshaded: true, useVertexColours: true, feathered: true);
		AddMeadowBatch("StrawFields", CreateFieldPatchMesh(new Color("#C9AA5B")), Colors.White, Batch("StrawFields"),
			unshaded: true, useVertexColours: true, feathered: true);
		AddMeadowBatch("OliveFields", CreateFieldPatchMesh(new Color("#7D8B46")), Colors.White, Batch("OliveFields"),
			unshaded: true, useVertexColours: true, feathered: true);
		AddMeadowBatch("WorkedEarthFields", CreateFieldPatchMesh(new Color("#7A5A3A")), Colors.White, Batch("WorkedEarthFields"),
			unshaded: true, useVertexColours: true, feathered: true);
		AddMeadowBatch("OutskirtAllotments", CreateFieldPatchMesh(new Color("#627F3A")), Colors.White, Batch("OutskirtAllotments"),
			unshaded: true, useVertexColours: true, feathered: true);
		AddMeadowBatch("OutskirtWornGround", CreateFieldPatchMesh(new Color("#9C8A66")), Colors.White, Batch("OutskirtWornGround"),
			unshaded: true, useVertexColours: true, feathered: true);
		// FieldFurrows reuses the WorkedEarthFields transforms, so this batch holds exactly one
		// entry per worked field.
		AddMeadowBatch("FieldFurrows", CreateFieldRowsMesh(), new Color("#5B4330"), Batch("FieldFurrows"));
		AddMeadowBatch("CountryPaths", CreatePathPieceMesh(), new Color("#A88B5A"), Batch("CountryPaths"),
			unshaded: true, useVertexColours: true, feathered: true);
		AddMeadowBatch("ShortGrass", CreateGrassPatchMesh(), new Color("#5F8A3A"), Batch("ShortGrass"));
		AddMeadowBatch("Wildflowers", CreateWildflowerMesh(), Colors.White, Batch("Wildflowers"), useVertexColours: true);
		AddMeadowBatch("VignetteStones", CreateShoreStoneMesh(), new Color("#8C8576"), Batch("VignetteStones"));
		AddMeadowBatch("HayBales", CreateHayBaleMesh(), new Color("#D2B15C"), Batch("HayBales"), castShadow: true);
		AddMeadowBatch("FieldGates", CreateGateMesh(), new Color("#7A6248"), Batch("FieldGates"));
		AddMeadowBatch("FenceFragments", CreateFenceMesh(), new Color("#7A6248"), Batch("FenceFragments"));
		AddMeadowBatch("Hedges", CreateHedgeMesh(), new Color("#3F5F33"), Batch("Hedges"), castShadow: true);
		AddMeadowBatch("Sheep", CreateMeadowSheepMesh(), new Color("#E1D6BD"), Batch("Sheep"));
		AddMeadowBatch("Pigs", CreatePigMesh(), new Color("#E3A9A0"), Batch("Pigs"));
		AddMeadowBatch("PigTroughs", CreateTroughMesh(), new Color("#6E5841"), Batch("PigTroughs"));
		AddMeadowBatch("Oaks", CreateOakMesh(), Colors.White, Batch("Oaks"), useVertexColours: true, castShadow: true);
		AddMeadowBatch("WoodcutterLogs", CreateLogPileMesh(), new Color("#7B5535"), Batch("WoodcutterLogs"));
		AddMeadowBatch("WoodcutterStumps", CreateStumpMesh(), new Color("#8A6A45"), Batch("WoodcutterStumps"));
		AddMeadowBatch("Ponds", CreatePondMesh(), Colors.White, Batch("Ponds"), unshaded: true, useVertexColours: true, feathered: true);
		AddMeadowBatch("PondReeds", CreateShoreReedMesh(), new Color("#89833B"), Batch("PondReeds"));
		AddMeadowBatch("ShepherdHuts", CreateCottageMesh(new Color("#8B6B4A"), new Color("#5A4636"), 0.07f), Colors.White,
			Batch("ShepherdHuts"), useVertexColours: true, castShadow: true);
		AddMeadowBatch("Cottages", CreateCottageMesh(new Color("#D8C8A8"), new Color("#8E4B35"), 0.1f), Colors.White,
			Batch("Cottages"), useVertexColours: true, castShadow: true);
		AddMeadowBatch("OutskirtCrates", CreateCrateMesh(), new Color("#8B6A42"), Batch("OutskirtCrates"));
		AddMeadowBatch("OutskirtWalls", CreateWallMesh(), new Color("#9A9382"), Batch("OutskirtWalls"));
		AddMeadowBatch("OutskirtLamps", CreateLampMesh(), Colors.White, Batch("OutskirtLamps"), useVertexColours: true);

		// The last known zoom is reapplied so the new batches start at the right detail tier.
		UpdateMeadowVisualDetail(_meadowDetailCameraSize);
	}

	/// <summary>
	/// Lays out one recipe for a hex by appending transforms to named batches through the batch
	/// function. Each case draws from the hex's Random in a fixed order, so reordering calls inside
	/// a case changes that hex's layout on every map.
	/// </summary>
	private static void AddPastureRecipe(World.World world, HexCoordinate coordinate, Vector3 centre, PastureRecipe recipe,
		Random random, Func<string, List<Transform3D>> batch)
	{
		switch (recipe)
		{
			case PastureRecipe.LoneTuft:
				// Next(1, 3) excludes its upper bound, so this gives 1 or 2 tufts; Next(2, 4)
				// elsewhere gives 2 or 3.
				for (int index = random.Next(1, 3); index > 0; index--)
					batch("ShortGrass").Add(CreatePastureTransform(centre, random, 0.62f, 0.8f, 1.2f, StandingPropHeight));
				// A 40% chance of one stone; the draw is consumed even when no stone is added.
				if (random.NextDouble() < 0.4)
					batch("VignetteStones").Add(CreatePastureTransform(centre, random, 0.6f, 0.8f, 1.1f, StandingPropHeight));
				break;
			case PastureRecipe.FlowerSpeckles:
				for (int index = random.Next(2, 4); index > 0; index--)
					batch("Wildflowers").Add(CreatePastureTransform(centre, random, 0.6f, 0.8f, 1.15f, StandingPropHeight));
				batch("ShortGrass").Add(CreatePastureTransform(centre, random, 0.6f, 0.8f, 1.1f, StandingPropHeight));
				break;
			case PastureRecipe.WornGrazing:
				batch("MeadowPatches").Add(CreatePastureTransform(centre, random, 0.3f, 0.9f, 1.2f, FlatPatchHeight));
				batch("ShortGrass").Add(CreatePastureTransform(centre, random, 0.6f, 0.8f, 1.1f, StandingPropHeight));
				if (random.NextDouble() < 0.4)
					batch("VignetteStones").Add(CreatePastureTransform(centre, random, 0.6f, 0.7f, 1.0f, StandingPropHeight));
				break;
			case PastureRecipe.OpenPasture:
				batch("MeadowPatches").Add(CreatePastureTransform(centre, random, 0.3f, 1.0f, 1.35f, FlatPatchHeight));
				for (int index = 0; index < 2; index++)
					batch("ShortGrass").Add(CreatePastureTransform(centre, random, 0.62f, 0.8f, 1.15f, StandingPropHeight));
				if (random.NextDouble() < 0.5)
					batch("Wildflowers").Add(CreatePastureTransform(centre, random, 0.6f, 0.8f, 1.1f, StandingPropHeight));
				break;
			case PastureRecipe.HayCorner:
			{
				// The anchor is one random point in the hex that the whole group clusters around.
				Vector2 anchor = RandomInsideHex(random, 0.32f);
				// The straw field and the bales share the anchor, so the bales lie on or beside
				// the field.
				batch("StrawFields").Add(CreateCompositionTransform(centre, anchor, random, 0.05f, 0.95f, 1.2f, FlatPatchHeight));
				for (int index = random.Next(2, 4); index > 0; index--)
					batch("HayBales").Add(CreateCompositionTransform(centre, anchor, random, 0.2f, 0.85f, 1.05f, StandingPropHeight));
				break;
			}
			case PastureRecipe.WorkedField:
			{
				Transform3D field = CreatePastureTransform(centre, random, 0.26f, 0.95f, 1.2f, FlatPatchHeight);
				batch("WorkedEarthFields").Add(field);
				// The furrows share the field's transform, so the rows lie on the worked earth.
				batch("FieldFurrows").Add(field);
				if (random.NextDouble() < 0.5)
					batch("FenceFragments").Add(CreatePastureTransform(centre, random, 0.58f, 0.9f, 1.05f, StandingPropHeight));
				break;
			}
			case PastureRecipe.SheepMeadow:
			{
				// Faces the flock towards a neighbouring hills hex when there is one; with no such
				// neighbour, it falls back to a random point within 0.3 of the centre.
				Vector2 anchor = FindTerrainFacingAnchor(world, coordinate, TerrainType.Hills, random) ?? RandomInsideHex(random, 0.3f);
				batch("MeadowPatches").Add(CreateCompositionTransform(centre, anchor, random, 0.08f, 0.9f, 1.15f, FlatPatchHeight));
				for (int index = random.Next(2, 4); index > 0; index--)
					batch("Sheep").Add(CreateCompositionTransform(centre, anchor, random, 0.22f, 0.8f, 1.0f, StandingPropHeight));
				// The fence uses a free pasture placement and not the anchor, so it is not tied to
				// the flock.
				batch("FenceFragments").Add(CreatePastureTransform(centre, random, 0.58f, 0.9f, 1.05f, StandingPropHeight));
				break;
			}
			case PastureRecipe.FieldGate:
			{
				// With no rural neighbour, or no shared boundary between the two hexes, the else
				// branch puts a single scattered fence in place of the gate.
				HexCoordinate? neighbour = FindRuralNeighbour(world, coordinate, random);
				if (neighbour != null &&
					HexGeometry.TryGetSharedBoundary(new MapEdge(coordinate, neighbour.Value), out Vector3 left, out Vector3 right))
				{
					// The gate stands just inside the shared boundary, with a fence run either side
					// of it along that boundary.
					Vector3 middle = (left + right) * 0.5f;
					// Pulls the gate 0.06 from the boundary towards the hex centre so it stays
					// inside this hex.
					Vector3 inward = (centre - middle).Normalized() * 0.06f;
					Vector3 along = right - left;
					// Angle of the boundary in the XZ plane; the gate and fence meshes run along
					// X, so this lines them up with the boundary.
					float rotation = Mathf.Atan2(along.Z, along.X);
					Vector3 gate = middle + inward;
					// The boundary points are already in world space, so the origin passed is
					// Vector3.Zero and not the hex centre.
					batch("FieldGates").Add(CreateDetailTransform(Vector3.Zero, new Vector2(gate.X, gate.Z), rotation, 1f, StandingPropHeight));
					// The offset is a fraction of the full boundary vector, so each fence sits 24%
					// of the boundary length from the gate, one on either side.
					foreach (float side in new[] { -0.24f, 0.24f })
					{
						Vector3 fence = gate + along * side;
						batch("FenceFragments").Add(CreateDetailTransform(Vector3.Zero, new Vector2(fence.X, fence.Z), rotation, 1f, StandingPropHeight));
					}
				}
				else
				{
					batch("FenceFragments").Add(CreatePastureTransform(centre, random, 0.55f, 0.9f, 1.05f, StandingPropHeight));
				}
				// A hedge run is added on both branches, with or without a gate.
				AddHedgeRun(world, coordinate, random, batch("Hedges"));
				break;
			}
			case PastureRecipe.OldOak:
				batch("Oaks").Add(CreatePastureTransform(centre, random, 0.35f, 0.9f, 1.15f, StandingPropHeight));
				for (int index = 0; index < 2; index++)
					batch("ShortGrass").Add(CreatePastureTransform(centre, random, 0.6f, 0.8f, 1.1f, StandingPropHeight));
				break;
			case PastureRecipe.Woodcutters:
			{
				Vector2 anchor = FindTerrainFacingAnchor(world, coordinate, TerrainType.Forest, random) ?? RandomInsideHex(random, 0.3f);
				for (int index = random.Next(1, 3); index > 0; index--)
					batch("WoodcutterLogs").Add(CreateCompositionTransform(centre, anchor, random, 0.12f, 0.85f, 1.05f, StandingPropHeight));
				for (int index = random.Next(2, 4); index > 0; index--)
					batch("WoodcutterStumps").Add(CreateCompositionTransform(centre, anchor, random, 0.22f, 0.8f, 1.1f, StandingPropHeight));
				break;
			}
			case PastureRecipe.TinyPond:
			{
				Vector2 anchor = RandomInsideHex(random, 0.28f);
				// An offset of 0 keeps the pond on its anchor, which the reed ring below relies
				// on.
				batch("Ponds").Add(CreateCompositionTransform(centre, anchor, random, 0f, 0.9f, 1.1f, FlatPatchHeight));
				for (int index = random.Next(2, 4); index > 0; index--)
				{
					// Reeds stand on the pond's rim, about 0.15 from its middle.
					float angle = (float)random.NextDouble() * Mathf.Tau;
					// The reeds are placed by hand around the anchor and not through a composition
					// offset, so they form a ring and not a cluster.
					Vector2 rim = anchor + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.15f;
					batch("PondReeds").Add(CreateDetailTransform(centre, rim, (float)random.NextDouble() * Mathf.Tau,
						RandomRange(random, 0.8f, 1.05f), StandingPropHeight));
				}
				break;
			}
			case PastureRecipe.CountryPath:
				AddCountryPath(world, coordinate, random, batch("CountryPaths"));
				batch("ShortGrass").Add(CreatePastureTransform(centre, random, 0.6f, 0.8f, 1.1f, StandingPropHeight));
				break;
			case PastureRecipe.PigCorner:
			{
				Vector2 anchor = RandomInsideHex(random, 0.3f);
				batch("PigTroughs").Add(CreateCompositionTransform(centre, anchor, random, 0.04f, 0.95f, 1.05f, StandingPropHeight));
				for (int index = random.Next(2, 4); index > 0; index--)
					batch("Pigs").Add(CreateCompositionTransform(centre, anchor, random, 0.2f, 0.85f, 1.0f, StandingPropHeight));
				for (int index = 0; index < 2; index++)
					batch("FenceFragments").Add(CreateCompositionTransform(centre, anchor, random, 0.3f, 0.9f, 1.0f, StandingPropHeight));
				break;
			}
			case PastureRecipe.ShepherdField:
			{
				Vector2 anchor = RandomInsideHex(random, 0.3f);
				batch("ShepherdHuts").Add(CreateCompositionTransform(centre, anchor, random, 0.03f, 0.95f, 1.05f, StandingPropHeight));
				batch("MeadowPatches").Add(CreatePastureTransform(centre, random, 0.3f, 0.9f, 1.2f, FlatPatchHeight));
				// Next(3, 5) gives 3 or 4 sheep, scattered over the hex and not around the hut.
				for (int index = random.Next(3, 5); index > 0; index--)
					batch("Sheep").Add(CreatePastureTransform(centre, random, 0.55f, 0.8f, 1.0f, StandingPropHeight));
				break;
			}
			case PastureRecipe.Smallholding:
			{
				Vector2 anchor = RandomInsideHex(random, 0.28f);
				batch("Cottages").Add(CreateCompositionTransform(centre, anchor, random, 0.03f, 0.95f, 1.05f, StandingPropHeight));
				// The negated anchor puts the olive field and fence on the opposite side of the
				// centre. For example, a cottage at (0.2, 0.1) gets its field near (-0.2, -0.1).
				batch("OliveFields").Add(CreateCompositionTransform(centre, -anchor, random, 0.08f, 0.85f, 1.05f, FlatPatchHeight));
				batch("HayBales").Add(CreateCompositionTransform(centre, anchor, random, 0.22f, 0.85f, 1.0f, StandingPropHeight));
				batch("FenceFragments").Add(CreateCompositionTransform(centre, -anchor, random, 0.2f, 0.9f, 1.0f, StandingPropHeight));
				break;
			}
			case PastureRecipe.RoughPasture:
			{
				Vector2 anchor = FindTerrainFacingAnchor(world, coordinate, TerrainType.Hills, random) ?? RandomInsideHex(random, 0.3f);
				// The field sits halfway between the centre and the anchor, and the stones gather
				// at the anchor itself, beyond the field on the same side.
				batch("OliveFields").Add(CreateCompositionTransform(centre, anchor * 0.5f, random, 0.1f, 0.9f, 1.2f, FlatPatchHeight));
				for (int index = random.Next(2, 4); index > 0; index--)
					batch("VignetteStones").Add(CreateCompositionTransform(centre, anchor, random, 0.2f, 0.8f, 1.15f, StandingPropHeight));
				batch("ShortGrass").Add(CreatePastureTransform(centre, random, 0.6f, 0.8f, 1.1f, StandingPropHeight));
				break;
			}
		}
	}

	/// <summary>
	/// Town-edge clutter on the side of the hex facing the city: worn ground, an allotment, a low
	/// wall, crates, a lamp and a short path leading towards the streets.
	/// </summary>
	private static void AddOutskirts(Vector3 centre, HexCoordinate city, Random random, Func<string, List<Transform3D>> batch)
	{
		// Flattens the direction to the chosen city into the XZ plane; side is that direction
		// turned a quarter turn, so the props can be spread across it.
		Vector3 toCity = HexToWorld(city) - centre;
		Vector2 direction = new Vector2(toCity.X, toCity.Z).Normalized();
		Vector2 side = new(-direction.Y, direction.X);
		float rotation = Mathf.Atan2(direction.Y, direction.X);
		// Worked example: a city straight along +X gives direction (1, 0), side (0, 1) and anchor
		// (0.42, 0). The allotment then lands at (0.168, 0.3), the wall at (0.168, -0.34), the
		// crates at (0.42, 0.18) and the lamp at (0.42, -0.14).
		Vector2 anchor = direction * 0.42f;
		batch("OutskirtWornGround").Add(CreateCompositionTransform(centre, anchor, random, 0.06f, 0.95f, 1.2f, FlatPatchHeight));
		batch("OutskirtAllotments").Add(CreateCompositionTransform(centre, anchor * 0.4f + side * 0.3f, random, 0.06f, 0.8f, 1.0f, FlatPatchHeight));
		batch("OutskirtWalls").Add(CreateDetailTransform(centre, anchor * 0.4f - side * 0.34f, rotation + Mathf.Pi * 0.5f, 1f, StandingPropHeight));
		for (int index = random.Next(1, 3); index > 0; index--)
			batch("OutskirtCrates").Add(CreateCompositionTransform(centre, anchor + side * 0.18f, random, 0.08f, 0.85f, 1.05f, StandingPropHeight));
		batch("OutskirtLamps").Add(CreateDetailTransform(centre, anchor - side * 0.14f, rotation, 1f, StandingPropHeight));
		// The path starts at 0.55 of the anchor, (0.231, 0) in the example, and heads along the
		// city direction; its pieces go into the CountryPaths batch.
		AddOutskirtPath(centre, anchor * 0.55f, direction, rotation, batch("CountryPaths"));
	}

	/// <summary>
	/// A feathered strip of trodden earth, longer along X; pieces are laid end to end.
	/// </summary>
	private static ArrayMesh CreatePathPieceMesh()
	{
		// An ellipse with radii 0.11 along X and 0.034 along Z, so a piece is 0.22 long and 0.068
		// wide.
		const int sides = 14;
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		// The core is half opaque and the rim fully transparent, so the strip fades into the grass
		// with no hard edge.
		var core = new Color(1f, 1f, 1f, 0.55f);
		var rim = new Color(1f, 1f, 1f, 0f);
		var inner = new Vector3[sides];
		var outer = new Vector3[sides];
		for (int index = 0; index < sides; index++)
		{
			float angle = index * Mathf.Tau / sides;
			outer[index] = new Vector3(Mathf.Cos(angle) * 0.11f, 0.0228f, Mathf.Sin(angle) * 0.034f);
			// The inner ring is 65% of the outer one; the heights rise slightly from rim to
			// middle, 0.0228, 0.023 and 0.0232.
			inner[index] = new Vector3(outer[index].X * 0.65f, 0.023f, outer[index].Z * 0.65f);
		}
		Vector3 middle = new(0f, 0.0232f, 0f);
		AddFeatheredDisc(tool, middle, inner, outer, core, core, rim);
		return tool.Commit()!;
	}

	/// <summary>
	/// Fans the middle out to the inner ring, then feathers the band between the inner and outer
	/// rings to the rim colour. The rings run the same way round and have the same length.
	/// </summary>
	private static void AddFeatheredDisc(SurfaceTool tool, Vector3 middle, Vector3[] inner, Vector3[] outer,
		Color middleColour, Color innerColour, Color rimColour)
	{
		// Each segment emits nine vertices without an index buffer: one fan triangle from the
		// middle, then two triangles that fill the band between the rings. The loop runs over
		// inner.Length and reads outer by the same index, so a shorter outer array throws. The
		// three triangles keep one winding so they all face the same way.
		for (int index = 0; index < inner.Length; index++)
		{
			int next = (index + 1) % inner.Length;
			AddFieldVertex(tool, middle, middleColour);
			AddFieldVertex(tool, inner[next], innerColour);
			AddFieldVertex(tool, inner[index], innerColour);
			AddFieldVertex(tool, inner[index], innerColour);
			AddFieldVertex(tool, outer[next], rimColour);
			AddFieldVertex(tool, inner[next], innerColour);
			AddFieldVertex(tool, inner[index], innerColour);
			AddFieldVertex(tool, outer[index], rimColour);
			AddFieldVertex(tool, outer[next], rimColour);
		}
	}

	private static ArrayMesh CreateWildflowerMesh()
	{
		// A few short stems, each topped with a small coloured blossom.
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		Color[] blossoms = { new("#E8D15A"), new("#F2EEE4"), new("#C86BA0"), new("#E8D15A"), new("#9B7BD0") };
		for (int index = 0; index < blossoms.Length; index++)
		{
			// Stepping by 2.4 radians spreads the five stems around the centre. The root radius
			// cycles through 0.018, 0.036 and 0.054; for example, index 2 gives 0.03 × 3 × 0.6 =
			// 0.054.
			float angle = index * 2.4f;
			Vector3 root = new(Mathf.Cos(angle) * 0.03f * (index % 3 + 1) * 0.6f, 0f, Mathf.Sin(angle) * 0.03f * (index % 3 + 1) * 0.6f);
			// In Godot, SurfaceTool.SetColor applies to the vertices added after it, so the stem
			// and the blossom each take their own colour.
			tool.SetColor(new Color("#4F7A33"));
			AddBlade(tool, root, angle, 0.03f + (index % 2) * 0.008f, 0.005f);
			tool.SetColor(blossoms[index]);
			// The blossom height follows the same index % 2 step as the blade length, 0.032 or
			// 0.04, so a longer blade gets a higher blossom.
			AddLowPolyCanopy(tool, root + new Vector3(0f, 0.032f + (index % 2) * 0.008f, 0f), 0.007f);
		}
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreateHayBaleMesh()
	{
		// A round bale lying on its side.
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		// The axis runs along X and the centre sits at a height equal to the radius, 0.028, so the
		// 0.06-long bale rests on the ground.
		AddMeshCylinder(tool, new Vector3(-0.03f, 0.028f, 0f), new Vector3(0.03f, 0.028f, 0f), 0.028f, 10);
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreateFenceMesh()
	{
		// Three posts and two rails running along X.
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		foreach (float x in new[] { -0.1f, 0f, 0.1f })
			AddMeshBox(tool, new Vector3(x, 0.022f, 0f), new Vector3(0.008f, 0.044f, 0.008f));
		foreach (float y in new[] { 0.018f, 0.034f })
			AddMeshBox(tool, new Vector3(0f, y, 0f), new Vector3(0.21f, 0.006f, 0.005f));
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreateGateMesh()
	{
		// Two gate posts with a five-bar gate and its diagonal brace between them.
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		foreach (float x in new[] { -0.065f, 0.065f })
			AddMeshBox(tool, new Vector3(x, 0.026f, 0f), new Vector3(0.012f, 0.052f, 0.012f));
		for (int bar = 0; bar < 5; bar++)
			AddMeshBox(tool, new Vector3(0f, 0.012f + bar * 0.008f, 0f), new Vector3(0.118f, 0.004f, 0.004f));
		Vector3 braceStart = new(-0.058f, 0.012f, 0f);
		Vector3 braceEnd = new(0.058f, 0.044f, 0f);
		// The brace runs from the lowest bar at one post to the top bar at the other.
		AddMeshCylinder(tool, braceStart, braceEnd, 0.0025f, 4);
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreateHedgeMesh()
	{
		// A row of overlapping bush clumps along X, about one hex side long.
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		for (int index = 0; index < 7; index++)
		{
			// Seven clumps from x -0.39 to 0.39, 0.13 apart. They alternate ±0.008 in Z, and their
			// size cycles through 0.05, 0.056 and 0.062, so the row looks uneven.
			float x = -0.39f + index * 0.13f;
			AddLowPolyCanopy(tool, new Vector3(x, 0.03f, (index % 2 == 0 ? 0.008f : -0.008f)), 0.05f + (index % 3) * 0.006f);
		}
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreateMeadowSheepMesh()
	{
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		// The body spans 0.11 along X; the head box at x 0.068 juts past the body's front end at
		// 0.055, so the sheep faces +X.
		AddMeshBox(tool, new Vector3(0f, 0.05f, 0f), new Vector3(0.11f, 0.06f, 0.06f));
		AddMeshBox(tool, new Vector3(0.068f, 0.056f, 0f), new Vector3(0.038f, 0.044f, 0.04f));
		foreach (float x in new[] { -0.034f, 0.034f })
			foreach (float z in new[] { -0.018f, 0.018f })
				AddMeshBox(tool, new Vector3(x, 0.014f, z), new Vector3(0.011f, 0.03f, 0.011f));
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreatePigMesh()
	{
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		// Same layout as the sheep but smaller: the snout box at x 0.054 juts past the body's
		// front end at 0.045, facing +X.
		AddMeshBox(tool, new Vector3(0f, 0.036f, 0f), new Vector3(0.09f, 0.044f, 0.048f));
		AddMeshBox(tool, new Vector3(0.054f, 0.036f, 0f), new Vector3(0.022f, 0.026f, 0.026f));
		foreach (float x in new[] { -0.028f, 0.028f })
			foreach (float z in new[] { -0.015f, 0.015f })
				AddMeshBox(tool, new Vector3(x, 0.009f, z), new Vector3(0.01f, 0.018f, 0.01f));
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreateTroughMesh()
	{
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		// A base slab 0.008 thick; the side and end walls are 0.02 tall from 0.004 to 0.024, so
		// they overlap the base and enclose a hollow.
		AddMeshBox(tool, new Vector3(0f, 0.004f, 0f), new Vector3(0.1f, 0.008f, 0.036f));
		foreach (float z in new[] { -0.016f, 0.016f })
			AddMeshBox(tool, new Vector3(0f, 0.014f, z), new Vector3(0.1f, 0.02f, 0.004f));
		foreach (float x in new[] { -0.048f, 0.048f })
			AddMeshBox(tool, new Vector3(x, 0.014f, 0f), new Vector3(0.004f, 0.02f, 0.036f));
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreateOakMesh()
	{
		// A short trunk under a broad crown of three clumps.
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		tool.SetColor(new Color("#5A4330"));
		// The trunk is 0.12 tall and the main clump is centred 0.05 above it; the two side clumps
		// sit lower and offset to opposite sides.
		AddMeshCylinder(tool, Vector3.Zero, new Vector3(0f, 0.12f, 0f), 0.016f, 6);
		tool.SetColor(new Color("#466A32"));
		AddLowPolyCanopy(tool, new Vector3(0f, 0.17f, 0f), 0.09f);
		tool.SetColor(new Color("#3E6130"));
		AddLowPolyCanopy(tool, new Vector3(0.06f, 0.14f, 0.03f), 0.06f);
		AddLowPolyCanopy(tool, new Vector3(-0.055f, 0.145f, -0.025f), 0.062f);
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreateLogPileMesh()
	{
		// Three logs stacked in a pyramid, lying along X.
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		foreach (float z in new[] { -0.014f, 0.014f })
			AddMeshCylinder(tool, new Vector3(-0.06f, 0.013f, z), new Vector3(0.06f, 0.013f, z), 0.013f, 7);
		// The top log's centre is √(0.014² + 0.023²) ≈ 0.0269 from each lower one, just over twice
		// the radius, so it sits in the gap between them.
		AddMeshCylinder(tool, new Vector3(-0.055f, 0.036f, 0f), new Vector3(0.055f, 0.036f, 0f), 0.013f, 7);
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreateStumpMesh()
	{
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		// A short cylinder 0.022 tall with radius 0.018, standing on y 0.
		AddMeshCylinder(tool, Vector3.Zero, new Vector3(0f, 0.022f, 0f), 0.018f, 7);
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreatePondMesh()
	{
		// A feathered water disc: deep in the middle and fading at the muddy rim.
		const int sides = 18;
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		// Builds Godot colours from the palette's water tones with their alpha replaced.
		Color deep = new(MapVisualPalette.DeepWater, 0.95f);
		Color shallow = new(MapVisualPalette.ShallowWater, 0.9f);
		Color rim = new(new Color("#5C5138"), 0f);
		var inner = new Vector3[sides];
		var outer = new Vector3[sides];
		for (int index = 0; index < sides; index++)
		{
			float angle = index * Mathf.Tau / sides;
			// Three bulges around the edge, each changing the radius by up to ±9%, so the pond is
			// not a clean ellipse.
			float wobble = 1f + Mathf.Sin(angle * 3f + 0.7f) * 0.09f;
			outer[index] = new Vector3(Mathf.Cos(angle) * 0.16f * wobble, 0.0226f, Mathf.Sin(angle) * 0.12f * wobble);
			// The outer ring has radii 0.16 by 0.12 and the inner ring is 78% of it; as in the
			// path piece, the heights rise slightly towards the middle.
			inner[index] = new Vector3(outer[index].X * 0.78f, 0.0232f, outer[index].Z * 0.78f);
		}
		Vector3 middle = new(0f, 0.0234f, 0f);
		// The water goes from deep in the middle to shallow at the inner ring, then fades to a
		// fully transparent mud colour at the rim.
		AddFeatheredDisc(tool, middle, inner, outer, deep, shallow, rim);
		return tool.Commit()!;
	}

	private static ArrayMesh CreateCottageMesh(Color wallColour, Color roofColour, float width)
	{
		// Box walls under a gabled roof whose ridge runs along X.
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		// Every size follows from the width. At 0.1: depth 0.07, walls 0.055 tall, ridge at 0.09,
		// overhang 0.008, roof half extents 0.058 by 0.043. The shepherd hut's 0.07 gives walls
		// 0.0385 tall and a ridge at 0.063.
		float depth = width * 0.7f;
		float wallHeight = width * 0.55f;
		tool.SetColor(wallColour);
		// The wall box is centred at half its height, so it stands on y 0.
		AddMeshBox(tool, new Vector3(0f, wallHeight * 0.5f, 0f), new Vector3(width, wallHeight, depth));
		tool.SetColor(roofColour);
		float overhang = width * 0.08f;
		float halfWidth = width * 0.5f + overhang;
		float halfDepth = depth * 0.5f + overhang;
		float ridge = wallHeight + width * 0.35f;
		Vector3 ridgeLeft = new(-halfWidth, ridge, 0f);
		Vector3 ridgeRight = new(halfWidth, ridge, 0f);
		// Two triangles per slope run from the eave on each long side up to the ridge, and the
		// overhang lets the roof reach past the walls.
		foreach (float z in new[] { -halfDepth, halfDepth })
		{
			Vector3 eaveLeft = new(-halfWidth, wallHeight, z);
			Vector3 eaveRight = new(halfWidth, wallHeight, z);
			AddMeshTriangle(tool, eaveLeft, ridgeLeft, ridgeRight);
			AddMeshTriangle(tool, eaveLeft, ridgeRight, eaveRight);
		}
		foreach (float x in new[] { -width * 0.5f, width * 0.5f })
		{
			// The gable triangles close the ends at the wall line, inside the overhang.
			AddMeshTriangle(tool, new Vector3(x, wallHeight, -depth * 0.5f), new Vector3(x, ridge, 0f), new Vector3(x, wallHeight, depth * 0.5f));
		}
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreateCrateMesh()
	{
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		// A 0.026 cube resting on the ground, with a smaller 0.02 crate beside it that also rests
		// on y 0.
		AddMeshBox(tool, new Vector3(0f, 0.013f, 0f), new Vector3(0.026f, 0.026f, 0.026f));
		AddMeshBox(tool, new Vector3(0.03f, 0.01f, 0.008f), new Vector3(0.02f, 0.02f, 0.02f), 0.4f);
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreateWallMesh()
	{
		// A low dry-stone wall along X with a slightly uneven top course.
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		for (int index = 0; index < 5; index++)
		{
			// Five stones 0.08 apart with a length of 0.082, so neighbours overlap by 0.002 and
			// the wall runs from about -0.2 to 0.2.
			float x = -0.16f + index * 0.08f;
			// The heights alternate between 0.022 and 0.026, which makes the top uneven; each
			// stone is centred at half its height so every base is at y 0.
			float height = 0.022f + (index % 2) * 0.004f;
			AddMeshBox(tool, new Vector3(x, height * 0.5f, 0f), new Vector3(0.082f, height, 0.018f));
		}
		tool.GenerateNormals();
		return tool.Commit()!;
	}

	private static ArrayMesh CreateLampMesh()
	{
		// A dark iron post with a warm lantern at its head.
		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		tool.SetColor(new Color("#2E2B28"));
		// The post is 0.11 tall with a small square plate at its foot.
		AddMeshCylinder(tool, Vector3.Zero, new Vector3(0f, 0.11f, 0f), 0.0035f, 5);
		AddMeshBox(tool, new Vector3(0f, 0.003f, 0f), new Vector3(0.014f, 0.006f, 0.014f));
		tool.SetColor(new Color("#F3C873"));
		// The lantern spans 0.11 to 0.126, so it starts exactly at the top of the post.
		AddMeshBox(tool, new Vector3(0f, 0.118f, 0f), new Vector3(0.014f, 0.016f, 0.014f));
		tool.GenerateNormals();
		return tool.Commit()!;
	}
}
