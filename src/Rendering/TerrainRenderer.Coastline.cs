/*
 * Builds terrain shader materials, an animated coastal foam mesh and scattered shoreline props,
 * and sets up and tears down the renderer's child nodes. RenderCoastline walks the world's edges,
 * and optionally the open sea beyond the expansion frontier, feeding each land/water boundary
 * through AddCoastlineSegment and AddCoastlineVertex into one SurfaceTool that becomes a single
 * MeshInstance3D. RenderShorelineDressing seeds a fresh Random per land/water side, picks a
 * recipe, and gathers transforms into five lists handed to AddShorelineBatch. The foam shader
 * depends on the UV layout that AddCoastlineSegment writes. Clear frees the coastline, tiles,
 * boundary instances and detail multimeshes and empties their lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WorldModel = ValteBex.World.World;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

public partial class TerrainRenderer : Node3D
{
	/// <summary>
	/// Returns quietly when no Plains materials are registered. Otherwise the seed's low and high
	/// 16 bits each become 0 to 255 (65535 / 257 = 255), added to fixed bases: seed 0 gives (37,
	/// 91) and seed -1 gives (292, 346). Only ShaderMaterial entries receive the offset; OfType
	/// skips any other material.
	/// </summary>
	private void ConfigurePlainsMaterials(int mapSeed)
	{
		if (
			!_terrainMaterials.TryGetValue(
				TerrainType.Plains,
				out Material[] materials))
		{
			return;
		}

		// The unchecked cast keeps a negative seed's bit pattern, so -1 becomes 0xFFFFFFFF rather
		// than throwing or clamping.
		uint unsigned = unchecked((uint)mapSeed);
		Vector2 offset = new(
			37.0f
				+ (unsigned & 0xFFFFu) / 257.0f,
			91.0f
				+ (unsigned >> 16) / 257.0f);
		foreach (
			ShaderMaterial material
			in materials.OfType<ShaderMaterial>())
		{
			material.SetShaderParameter(
				"seed_offset",
				offset);
		}
	}

	/// <summary>
	/// Same scheme as the plains offset but with bases 41 and 73, so for one seed forest and plains
	/// get different offsets.
	/// </summary>
	private void ConfigureForestMaterials(int mapSeed)
	{
		if (!_terrainMaterials.TryGetValue(
			TerrainType.Forest,
			out Material[] materials))
		{
			return;
		}

		uint unsigned = unchecked((uint)mapSeed);
		Vector2 offset = new(
			41.0f
				+ (unsigned & 0xFFFFu) / 257.0f,
			73.0f
				+ (unsigned >> 16) / 257.0f);
		foreach (ShaderMaterial material in materials.OfType<ShaderMaterial>())
		{
			material.SetShaderParameter("seed_offset", offset);
		}
	}

	/// <summary>
	/// broad_wave blends two sines at 0.62 and 0.38, so it stays within -1 to 1. The vertex stage
	/// lifts Y by at most wave_height. In the fragment stage body stays between 0.42 and 0.58, so
	/// the colour moves only about a third of the way from deep toward shallow.
	/// </summary>
	private static ShaderMaterial CreateWaterMaterial()
	{
		// Water keeps its own gentle animated wave, tinted from the shared
		// palette's deep and shallow colours.
		Shader shader = new()
		{
			Code = """
			shader_type spatial;
			render_mode diffuse_burley, specular_schlick_ggx;

			uniform vec4 water_deep : source_color =
				vec4(0.122, 0.290, 0.420, 1.0);
			uniform vec4 water_shallow : source_color =
				vec4(0.243, 0.490, 0.659, 1.0);
			uniform float wave_height = 0.006;
			uniform float wave_speed = 0.42;

			varying vec2 world_xz;
			varying float vertex_wave;

			float broad_wave(vec2 point, float time) {
				float first =
					sin(point.x * 1.20 +
						point.y * 0.34 +
						time);
				float second =
					sin(point.x * -0.42 +
						point.y * 1.05 -
						time * 0.72);
				return first * 0.62 + second * 0.38;
			}

			void vertex() {
				vec3 world_position =
					(MODEL_MATRIX *
						vec4(VERTEX, 1.0)).xyz;
				world_xz = world_position.xz;
				vertex_wave =
					broad_wave(
						world_xz,
						TIME * wave_speed);
				VERTEX.y +=
					vertex_wave * wave_height;
			}

			void fragment() {
				float time = TIME * wave_speed;
				float broad =
					broad_wave(world_xz, time);
				float body =
					clamp(
						broad * 0.08 + 0.50,
						0.0,
						1.0);

				vec3 colour =
					mix(
						water_deep.rgb,
						water_shallow.rgb,
						body * 0.52);

				ALBEDO = colour;
				ROUGHNESS = mix(0.68, 0.56, body);
				METALLIC = 0.01;
				SPECULAR = 0.12;
			}
			""",
		};
		ShaderMaterial material = new()
		{
			Shader = shader,
		};
		// These palette colours replace the uniform defaults written in the shader source.
		material.SetShaderParameter(
			"water_deep",
			MapVisualPalette.DeepWater);
		material.SetShaderParameter(
			"water_shallow",
			MapVisualPalette.ShallowWater);
		return material;
	}

	/// <summary>
	/// Every pattern is computed from world XZ, so it runs on across tile borders and no parameters
	/// need setting. Reed marks sit on a 2.15 by 1.92 grid, appear only in cells whose hash is at
	/// least 0.78 (about 22 percent), and are multiplied by (1 - pools) so they vanish over open
	/// water.
	/// </summary>
	private static ShaderMaterial CreateMarshMaterial()
	{
		// Marsh remains a ground material. The small reed grid is world-space
		// decoration on that same flat surface; it adds no geometry.
		Shader shader = new()
		{
			Code = """
			shader_type spatial;
			render_mode diffuse_burley, specular_schlick_ggx;

			varying vec2 world_xz;

			float hash21(vec2 point) {
				return fract(sin(dot(point, vec2(127.1, 311.7))) * 43758.5453);
			}

			float smooth_noise(vec2 point) {
				vec2 cell = floor(point);
				vec2 local = fract(point);
				local = local * local * (3.0 - 2.0 * local);
				return mix(
					mix(hash21(cell), hash21(cell + vec2(1.0, 0.0)), local.x),
					mix(hash21(cell + vec2(0.0, 1.0)), hash21(cell + vec2(1.0, 1.0)), local.x),
					local.y);
			}

			vec2 rotate_noise(vec2 point) {
				return vec2(
					point.x * 0.78 - point.y * 0.63,
					point.x * 0.63 + point.y * 0.78);
			}

			float marsh_noise(vec2 point) {
				float value = smooth_noise(point) * 0.50;
				point = rotate_noise(point) * 2.03 + vec2(8.4, 3.1);
				value += smooth_noise(point) * 0.27;
				point = rotate_noise(point) * 2.11 + vec2(-5.7, 11.9);
				value += smooth_noise(point) * 0.15;
				point = rotate_noise(point) * 2.07 + vec2(17.2, -4.6);
				value += smooth_noise(point) * 0.08;
				return value;
			}

			void vertex() {
				world_xz = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xz;
			}

			void fragment() {
				vec2 marsh_point = world_xz * 0.58;
				vec2 warp = vec2(
					marsh_noise(marsh_point + vec2(13.7, 2.4)),
					marsh_noise(marsh_point + vec2(-4.8, 19.1))) - vec2(0.5);
				float wetness = marsh_noise(marsh_point + warp * 1.85);
				float pool_shape = marsh_noise(
					rotate_noise(marsh_point * 0.83 - warp * 1.20) + vec2(7.3, -9.1));
				float wandering_pools = smoothstep(0.555, 0.665, wetness) *
					smoothstep(0.355, 0.525, pool_shape);
				// A second, differently oriented world-space field keeps water
				// frequent without stamping one self-contained pool per tile.
				// Both fields remain continuous across nominal hex boundaries.
				float crossflow = marsh_noise(
					rotate_noise(world_xz * 0.69 + warp * 1.12) + vec2(-15.4, 6.8));
				float basin_field =
					wetness * 0.56 + pool_shape * 0.25 + crossflow * 0.19;
				float broad_basins = smoothstep(0.485, 0.615, basin_field);
				float feeder_pools = smoothstep(
					0.555,
					0.675,
					max(wetness, crossflow));
				float pools = max(
					wandering_pools,
					max(broad_basins * 0.90, feeder_pools * 0.82));
				float saturated_margin = smoothstep(0.44, 0.59, wetness);

				vec3 peat = vec3(0.180, 0.205, 0.105);
				vec3 moss = vec3(0.285, 0.325, 0.145);
				vec3 saturated_peat = vec3(0.145, 0.205, 0.155);
				vec3 water = vec3(0.095, 0.255, 0.245);
				float ground_variation = marsh_noise(world_xz * 0.93 + vec2(3.2, 15.8));
				vec3 colour = mix(peat, moss, ground_variation * 0.72);
				colour = mix(colour, saturated_peat, saturated_margin * 0.58);
				colour = mix(colour, water, pools * 0.94);

				vec2 reed_scale = vec2(2.15, 1.92);
				vec2 reed_id = floor(world_xz * reed_scale);
				vec2 reed_cell = fract(world_xz * reed_scale) - vec2(0.5);
				float reed_random = hash21(reed_id);
				reed_cell.x += (reed_random - 0.5) * 0.44;
				float reed_line = 1.0 - smoothstep(0.016, 0.046, abs(reed_cell.x));
				float reed_height = smoothstep(-0.35, -0.16, reed_cell.y) *
					(1.0 - smoothstep(0.08, 0.32, reed_cell.y));
				float reed_seed = step(0.78, reed_random);
				float reeds = reed_line * reed_height * reed_seed * (1.0 - pools);
				colour = mix(colour, vec3(0.410, 0.365, 0.165), reeds * 0.46);

				ALBEDO = colour;
				ROUGHNESS = mix(0.96, 0.54, pools);
				METALLIC = 0.0;
				SPECULAR = mix(0.18, 0.58, pools);
			}
			""",
		};
		return new ShaderMaterial
		{
			Shader = shader,
		};
	}

	/// <summary>
	/// UV.y runs from 0 at the inner edge to 1 seaward and UV.x from 0 to 1 along the segment;
	/// UV2.x carries a per-water-hex phase. Each cycle lasts about 13.3 seconds (1 / 0.075), with
	/// the main band moving from 0.94 to 0.05 across the strip. The second band runs 0.52 of a
	/// cycle behind at 0.28 strength, and alpha never exceeds 0.42.
	/// </summary>
	private static ShaderMaterial CreateCoastlineMaterial()
	{
		// Two-cycle coastal foam. Depth writes stay off so water, foam, and
		// tile edges layer by vertex depth, never by a fragment deciding what
		// is behind it.
		//
		// World-space alongshore breakup and fades toward each segment's
		// endpoints keep abutting coasts from stacking a second band.
		Shader shader = new()
		{
			Code = """
			shader_type spatial;
			render_mode unshaded, blend_mix,
				depth_draw_never, cull_disabled;

			varying vec2 world_xz;

			void vertex() {
				world_xz =
					(MODEL_MATRIX *
						vec4(VERTEX, 1.0)).xz;
			}

			float soft_band(
				float across,
				float centre,
				float width) {
				float distance_from_line =
					abs(across - centre);
				return 1.0 -
					smoothstep(
						width * 0.35,
						width,
						distance_from_line);
			}

			void fragment() {
				float along_breakup =
					0.82 +
					0.18 *
					sin(
						world_xz.x * 2.7 +
						world_xz.y * 2.1);

				float first_cycle =
					fract(
						TIME * 0.075 +
						UV2.x);
				float first_centre =
					mix(0.94, 0.05, first_cycle);
				float first_fade =
					pow(
						max(
							0.0,
							sin(first_cycle * 3.14159265)),
						0.72);
				float first =
					soft_band(
						UV.y,
						first_centre,
						0.16) *
					first_fade;

				float second_cycle =
					fract(first_cycle + 0.52);
				float second_centre =
					mix(
						0.88,
						0.08,
						second_cycle);
				float second_fade =
					pow(
						max(
							0.0,
							sin(second_cycle * 3.14159265)),
						0.78);
				float second =
					soft_band(
						UV.y,
						second_centre,
						0.11) *
					second_fade *
					0.28;

				float edge_fade =
					smoothstep(
						0.0,
						0.07,
						UV.y) *
					(1.0 -
						smoothstep(
							0.58,
							1.0,
							UV.y));
				float end_fade =
					smoothstep(
						0.0,
						0.13,
						UV.x) *
					(1.0 -
						smoothstep(
							0.87,
							1.0,
							UV.x));
				float foam =
					max(first, second) *
					along_breakup *
					edge_fade *
					end_fade;

				ALBEDO =
					vec3(0.84, 0.94, 0.96);
				ALPHA = foam * 0.42;
			}
			""",
		};

		// With depth writes off, RenderPriority 2 makes the foam sort after transparent materials
		// of lower priority.
		ShaderMaterial material = new()
		{
			Shader = shader,
			RenderPriority = 2,
		};
		return material;
	}

	/// <summary>
	/// All segments from both passes share one SurfaceTool, so the whole coastline is one mesh and
	/// one draw.
	/// </summary>
	private void RenderCoastline(
		WorldModel world,
		TerritoryExpansionState expansion)
	{
		SurfaceTool tool = new();
		tool.Begin(Mesh.PrimitiveType.Triangles);
		int coastSegments = 0;
		// Skips edges with a missing or hidden side, edges whose sides are both water or both land
		// (the equality test catches both), and edges with no shared boundary.
		foreach (MapEdge edge in world.Edges)
		{
			if (
				!world.Hexes.TryGetValue(edge.A, out Hex hexA)
				|| !world.Hexes.TryGetValue(edge.B, out Hex hexB)
				|| hexA.IsScenarioHidden
				|| hexB.IsScenarioHidden
				|| (hexA.Terrain == TerrainType.Water)
					== (hexB.Terrain == TerrainType.Water)
				|| !HexGeometry.TryGetSharedBoundary(
					edge,
					out Vector3 boundaryStart,
					out Vector3 boundaryEnd))
			{
				continue;
			}
			// The water side is passed on so the foam strip is pushed toward the water hex's
			// centre.
			HexCoordinate waterCoordinate =
				hexA.Terrain == TerrainType.Water
					? edge.A
					: edge.B;
			if (AddCoastlineSegment(
				tool,
				boundaryStart,
				boundaryEnd,
				waterCoordinate))
			{
				coastSegments++;
			}
		}

		// In the normal start the sea immediately outside the city is available
		// before the footprint is opened. Show that inherited shore as soon as
		// the player gets the same context: water continues outside both the
		// candidate frontier and already-opened territory.
		if (expansion?.Enabled == true)
		{
			// Land from every projection is merged, so sea is drawn only past both the candidate
			// frontier and already opened land.
			HashSet<HexCoordinate> inspectableOrOpenedLand =
				expansion.Projections
					.SelectMany(projection => projection.Land)
					.ToHashSet();
			// Context land here is any visible non-water hex; IsContext is not checked in this
			// pass.
			IEnumerable<Hex> contextLand = world.Hexes.Values
				.Where(hex =>
					hex.Terrain != TerrainType.Water
					&& !hex.IsScenarioHidden);
			foreach (Hex hex in contextLand)
			{
				foreach (HexCoordinate neighbour
					in HexCoordinate.GetNeighbours(hex.Coordinate))
				{
					// A neighbour absent from world.Hexes and from every projection is treated as
					// sea, and its coordinate serves as the water centre. Land next to a missing
					// hex that a projection still covers gets no foam.
					if (
						world.Hexes.ContainsKey(neighbour)
						|| inspectableOrOpenedLand.Contains(neighbour)
						|| !HexGeometry.TryGetSharedBoundary(
							new MapEdge(hex.Coordinate, neighbour),
							out Vector3 start,
							out Vector3 end)
						|| !AddCoastlineSegment(tool, start, end, neighbour))
					{
						continue;
					}
					coastSegments++;
				}
			}
		}
		// When nothing was added the tool is never committed and no coastline node is created.
		if (coastSegments == 0)
		{
			return;
		}
		// The node is added as a child and kept in _coastline so Clear can free it.
		_coastline = new MeshInstance3D
		{
			Name = "AnimatedCoastline",
			Mesh = tool.Commit(),
		};
		_coastline.MaterialOverride = _coastlineMaterial;
		_coastline.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
		AddChild(_coastline);
	}

	/// <summary>
	/// Each exposed land side draws from its own seeded Random, so the results do not depend on the
	/// order the loops visit hexes. The output depends only on the coordinates, the generation seed
	/// and the hash.
	/// </summary>
	private void RenderShorelineDressing(WorldModel world)
	{
		List<Transform3D> reeds = [];
		List<Transform3D> stones = [];
		List<Transform3D> damp = [];
		List<Transform3D> muddy = [];
		List<Transform3D> bushy = [];
		TerrainHeightSampler sampler = new(world);
		// A world with no generation seed is hashed as seed 0.
		int generationSeed = world.GenerationSeed ?? 0;

		foreach (Hex land in world.Hexes.Values)
		{
			// City and context hexes get no shoreline dressing, unlike the coastline foam.
			if (
				land.Terrain == TerrainType.Water
				|| land.IsScenarioHidden
				|| land.IsContext
				|| land.City != null)
			{
				continue;
			}

			foreach (HexCoordinate neighbour
				in HexCoordinate.GetNeighbours(land.Coordinate))
			{
				// Unlike the foam pass, this needs a real, visible water hex; missing neighbours
				// get no dressing.
				if (
					!world.Hexes.TryGetValue(neighbour, out Hex water)
					|| water.Terrain != TerrainType.Water
					|| water.IsScenarioHidden)
				{
					continue;
				}

				MapEdge? edge = world.GetEdge(land.Coordinate, neighbour);
				// A stored edge that IsInfrastructureEdge accepts gets no props. A side with no
				// stored edge still gets a temporary MapEdge, used only for geometry.
				if (edge != null && IsInfrastructureEdge(edge))
				{
					continue;
				}
				if (
					!HexGeometry.TryGetSharedBoundary(
						edge ?? new MapEdge(land.Coordinate, neighbour),
						out Vector3 boundaryStart,
						out Vector3 boundaryEnd))
				{
					continue;
				}

				// Mixing the neighbour's Q and R in gives each of a land hex's six sides its own
				// salt; unchecked lets the products wrap instead of throwing.
				int edgeSalt =
					unchecked(
						93257
						^ (neighbour.Q * 73856093)
						^ (neighbour.R * 19349663));
				uint coastSeed =
					StableVisualHash(
						land.Coordinate,
						generationSeed,
						edgeSalt);
				// Every later draw for this side comes from this one sequence in a fixed order.
				// Adding, removing or reordering a draw changes every prop after it on the same
				// side.
				Random random = new((int)coastSeed);
				// Explicit sparseness: roughly 70 percent of exposed boundary
				// edges remain bare water and shore.
				if (random.NextDouble() >= 0.30)
				{
					continue;
				}

				// Inland points horizontally from the boundary midpoint to the land centre; insets
				// are measured along it.
				Vector3 landCentre = HexGeometry.Centre(land.Coordinate);
				Vector3 midpoint = (boundaryStart + boundaryEnd) * 0.5f;
				Vector3 inland = landCentre - midpoint;
				inland.Y = 0.0f;
				if (inland.LengthSquared() < 0.001f)
				{
					continue;
				}
				inland = inland.Normalized();
				Vector3 boundaryDirection =
					boundaryEnd - boundaryStart;
				boundaryDirection.Y = 0.0f;
				if (boundaryDirection.LengthSquared() < 0.001f)
				{
					continue;
				}
				boundaryDirection = boundaryDirection.Normalized();
				// Angle of the boundary in the XZ plane. Only mud patches use it, so they line up
				// with the shore.
				float facingRotation =
					Mathf.Atan2(boundaryDirection.Z, boundaryDirection.X);

				// Dressed sides split into reeds 32, stones 24, damp 22, muddy 14 and bushy 8
				// percent. With the 30 percent gate, about 9.6 percent of exposed sides get reeds.
				ShorelineRecipe recipe =
					ChooseShorelineRecipe(random.NextDouble());
				switch (recipe)
				{
					case ShorelineRecipe.ReedBank:
					{
						// Reed banks: tall tuft clumps sitting flush on the
						// soil at the waterline.
						int reedTuftCount = random.Next(1, 3);
						// Next's upper bound is exclusive, so this gives 1 or 2 tufts.
						for (int pair = 0; pair < reedTuftCount; pair++)
						{
							reeds.Add(CreateShorelineTransform(
								CreateShorelinePosition(
									boundaryStart,
									boundaryEnd,
									inland,
									sampler,
									random,
									0.040f,
									0.11f),
								random,
								0.72f,
								1.04f));
						}
						if (random.NextDouble() < 0.62)
						{
							damp.Add(CreateShorelineTransform(
								CreateShorelinePosition(
									boundaryStart,
									boundaryEnd,
									inland,
									sampler,
									random,
									0.20f,
									0.30f),
								random,
								0.64f,
								0.90f));
						}
						break;
					}
					case ShorelineRecipe.StonyEdge:
					{
						// Two or three stones, since 4 is excluded.
						int chipCount = random.Next(2, 4);
						for (int chip = 0; chip < chipCount; chip++)
						{
							stones.Add(CreateShorelineTransform(
								CreateShorelinePosition(
									boundaryStart,
									boundaryEnd,
									inland,
									sampler,
									random,
									0.060f,
									0.15f),
								random,
								0.68f,
								1.02f));
						}
						break;
					}
					case ShorelineRecipe.DampMargin:
					{
						for (int patch = 0; patch < random.Next(1, 3); patch++)
						{
							damp.Add(CreateShorelineTransform(
								CreateShorelinePosition(
									boundaryStart,
									boundaryEnd,
									inland,
									sampler,
									random,
									0.18f,
									0.30f),
								random,
								0.72f,
								1.02f));
						}
						if (random.NextDouble() < 0.48)
						{
							muddy.Add(CreateShorelineTransform(
								CreateShorelinePosition(
									boundaryStart,
									boundaryEnd,
									inland,
									sampler,
									random,
									0.020f,
									0.070f),
								random,
								0.38f,
								0.56f,
								facingRotation));
						}
						break;
					}
					case ShorelineRecipe.MuddyNook:
					{
						// A muddy scrape plus a sparse reed tuft: the tuft keeps
						// the batch across every recipe probability, while the
						// grass and bush detail deliberately stays absent.
						muddy.Add(CreateShorelineTransform(
							CreateShorelinePosition(
								boundaryStart,
								boundaryEnd,
								inland,
								sampler,
								random,
								0.020f,
								0.070f),
							random,
							0.44f,
							0.64f,
							facingRotation));
						reeds.Add(CreateShorelineTransform(
							CreateShorelinePosition(
								boundaryStart,
								boundaryEnd,
								inland,
								sampler,
								random,
								0.050f,
								0.12f),
							random,
							0.66f,
							0.90f));
						break;
					}
					case ShorelineRecipe.BushyBank:
					{
						bushy.Add(CreateShorelineTransform(
							CreateShorelinePosition(
								boundaryStart,
								boundaryEnd,
								inland,
								sampler,
								random,
								0.22f,
								0.34f),
							random,
							0.78f,
							1.05f));
						damp.Add(CreateShorelineTransform(
							CreateShorelinePosition(
								boundaryStart,
								boundaryEnd,
								inland,
								sampler,
								random,
								0.16f,
								0.26f),
							random,
							0.62f,
							0.86f));
						break;
					}
				}
			}
		}

		// Mud is the only batch with a white tint, vertex colours from the patch mesh, feathering
		// and no shading. The other four batches use one flat colour each.
		AddShorelineBatch(
			"ShoreReeds",
			CreateShoreReedMesh(),
			new Color("#89833B"),
			reeds,
			feathered: false,
			useVertexColours: false,
			unshaded: false);
		AddShorelineBatch(
			"ShoreStones",
			CreateShoreStoneMesh(),
			new Color("#8F8777"),
			stones,
			feathered: false,
			useVertexColours: false,
			unshaded: false);
		AddShorelineBatch(
			"ShoreDampGrass",
			CreateGrassPatchMesh(),
			new Color("#4E6938"),
			damp,
			feathered: false,
			useVertexColours: false,
			unshaded: false);
		AddShorelineBatch(
			"ShoreMud",
			CreateFieldPatchMesh(new Color("#75553B")),
			Colors.White,
			muddy,
			feathered: true,
			useVertexColours: true,
			unshaded: true);
		AddShorelineBatch(
			"ShoreBushes",
			CreateShoreBushMesh(),
			new Color("#3F5738"),
			bushy,
			feathered: false,
			useVertexColours: false,
			unshaded: false);
	}

	/// <summary>
	/// Roll is expected in [0, 1). Thresholds split it into the five recipes; for example 0.80
	/// passes 0.78 but not 0.92 and gives MuddyNook.
	/// </summary>
	private static ShorelineRecipe ChooseShorelineRecipe(double roll)
	{
		if (roll < 0.32)
		{
			return ShorelineRecipe.ReedBank;
		}
		if (roll < 0.56)
		{
			return ShorelineRecipe.StonyEdge;
		}
		if (roll < 0.78)
		{
			return ShorelineRecipe.DampMargin;
		}
		return roll < 0.92
			? ShorelineRecipe.MuddyNook
			: ShorelineRecipe.BushyBank;
	}

	/// <summary>
	/// Two draws: the first places the prop between 18 and 82 percent along the boundary, away from
	/// the corners, and the second sets its inset toward the land centre. The height is resampled
	/// and raised by 0.008 so the prop sits just above the ground.
	/// </summary>
	private static Vector3 CreateShorelinePosition(
		Vector3 boundaryStart,
		Vector3 boundaryEnd,
		Vector3 inland,
		TerrainHeightSampler sampler,
		Random random,
		float minimumInset,
		float maximumInset)
	{
		float twoColourPreference = Mathf.Lerp(
			0.18f,
			0.82f,
			(float)random.NextDouble());
		Vector3 position =
			boundaryStart.Lerp(boundaryEnd, twoColourPreference)
			+ inland * Mathf.Lerp(
				minimumInset,
				maximumInset,
				(float)random.NextDouble());
		position.Y =
			sampler.GetHeight(position)
			+ 0.008f;
		return position;
	}

	/// <summary>
	/// When fixedRotation is given, the ?? skips the rotation draw, so this call takes two draws
	/// instead of three. The depth factor stretches X and shrinks Z while keeping their product at
	/// scale squared: scale 1 and depth 1.12 give X 1.12 and Z about 0.893.
	/// </summary>
	private static Transform3D CreateShorelineTransform(
		Vector3 position,
		Random random,
		float minimumScale,
		float maximumScale,
		float? fixedRotation = null)
	{
		float rotation = fixedRotation
			?? (float)random.NextDouble() * Mathf.Tau;
		float scale = Mathf.Lerp(
			minimumScale,
			maximumScale,
			(float)random.NextDouble());
		float depth = Mathf.Lerp(
			0.88f,
			1.12f,
			(float)random.NextDouble());
		Basis basis = new Basis(Vector3.Up, rotation)
			.Scaled(new Vector3(
				scale * depth,
				scale,
				scale / depth));
		return new Transform3D(basis, position);
	}

	/// <summary>
	/// Builds one quad from 0.025 to 0.32 units seaward of the boundary. Returns false, adding
	/// nothing, when the water centre sits horizontally on the boundary midpoint and no seaward
	/// direction exists.
	/// </summary>
	private static bool AddCoastlineSegment(
		SurfaceTool tool,
		Vector3 boundaryStart,
		Vector3 boundaryEnd,
		HexCoordinate waterCoordinate)
	{
		Vector3 waterCentre = HexGeometry.Centre(waterCoordinate);
		Vector3 boundaryMiddle =
			(boundaryStart + boundaryEnd) * 0.5f;
		Vector3 seaward =
			waterCentre - boundaryMiddle;
		seaward.Y = 0.0f;
		if (seaward.LengthSquared() < 0.001f)
		{
			return false;
		}

		seaward = seaward.Normalized();
		// The hash modulo 1000 can be negative, so Math.Abs keeps the phase within [0, 0.999]; a
		// hash of -12345 gives 0.345.
		float phase =
			Math.Abs(
				StableCoordinateHash(waterCoordinate, 32491) % 1000)
			/ 1000.0f;
		Vector3 inner1 =
			boundaryStart + seaward * 0.025f;
		Vector3 inner2 =
			boundaryEnd + seaward * 0.025f;
		Vector3 outer1 =
			boundaryStart + seaward * 0.32f;
		Vector3 outer2 =
			boundaryEnd + seaward * 0.32f;
		// Each end is pushed 0.07 outward along the boundary, so neighbouring segments overlap;
		// the shader's end_fade thins those overlaps.
		Vector3 lateral =
			boundaryEnd - boundaryStart;
		lateral.Y = 0.0f;
		if (lateral.LengthSquared() > 0.001f)
		{
			lateral = lateral.Normalized() * 0.07f;
			inner1 -= lateral;
			outer1 -= lateral;
			inner2 += lateral;
			outer2 += lateral;
		}
		// The strip is pinned flat at 0.001, just above the zero plane, whatever the boundary
		// heights.
		inner1.Y = 0.001f;
		inner2.Y = 0.001f;
		outer1.Y = 0.001f;
		outer2.Y = 0.001f;

		// Two triangles, (inner1, outer2, inner2) and (inner1, outer1, outer2); the shader
		// disables culling, so winding has no visual effect. UV.x is 0 at the start and 1 at the
		// end; UV.y is 0 inner and 1 outer.
		AddCoastlineVertex(
			tool,
			inner1,
			new Vector2(0.0f, 0.0f),
			phase);
		AddCoastlineVertex(
			tool,
			outer2,
			new Vector2(1.0f, 1.0f),
			phase);
		AddCoastlineVertex(
			tool,
			inner2,
			new Vector2(1.0f, 0.0f),
			phase);
		AddCoastlineVertex(
			tool,
			inner1,
			new Vector2(0.0f, 0.0f),
			phase);
		AddCoastlineVertex(
			tool,
			outer1,
			new Vector2(0.0f, 1.0f),
			phase);
		AddCoastlineVertex(
			tool,
			outer2,
			new Vector2(1.0f, 1.0f),
			phase);
		return true;
	}

	/// <summary>
	/// Every vertex gets an upward normal; the phase travels in UV2.x, which the foam shader adds
	/// to time.
	/// </summary>
	private static void AddCoastlineVertex(
		SurfaceTool tool,
		Vector3 position,
		Vector2 uv,
		float wavePhase)
	{
		tool.SetNormal(Vector3.Up);
		tool.SetUV(uv);
		tool.SetUV2(new Vector2(wavePhase, 0.0f));
		tool.AddVertex(position);
	}

	/// <summary>
	/// Materials are built before the hex mesh is loaded.
	/// </summary>
	public override void _Ready()
	{
		BuildMaterials();
		LoadHexMesh();
	}

	/// <summary>
	/// The model scene is instantiated only to pull out its mesh and local transform. The root
	/// never enters the tree, so it is freed at once while the ArrayMesh resource stays in
	/// _hexMesh. If the mesh is not an ArrayMesh, the fields are left unchanged and a warning is
	/// logged.
	/// </summary>
	private void LoadHexMesh()
	{
		Node3D root = ModelLibrary.Hex.Instantiate<Node3D>();
		MeshInstance3D mesh = FindMeshInstance(root);
		if (mesh?.Mesh is ArrayMesh arrayMesh)
		{
			_hexMesh = arrayMesh;
			_hexMeshTransform = mesh.Transform;
		}
		else
		{
			GD.PushWarning(
				"Terrain hex mesh could not be batched; using individual tiles.");
		}
		root.Free();
	}

	/// <summary>
	/// IsInstanceValid skips nodes already freed elsewhere. QueueFree removes nodes at the end of
	/// the frame, while the lists are emptied right away so the next build starts empty.
	/// </summary>
	private void Clear()
	{
		if (
			_coastline != null
			&& GodotObject.IsInstanceValid(_coastline))
		{
			_coastline.QueueFree();
			_coastline = null;
		}
		foreach (Node3D tile in _tiles)
		{
			if (GodotObject.IsInstanceValid(tile))
			{
				tile.QueueFree();
			}
		}
		_tiles.Clear();
		foreach (Node3D boundaryInstance in _boundaryInstances)
		{
			if (GodotObject.IsInstanceValid(boundaryInstance))
			{
				boundaryInstance.QueueFree();
			}
		}
		_boundaryInstances.Clear();
		ClearShorelineDetails();
		ClearMeadowDetails();
	}

	private void ClearShorelineDetails()
	{
		foreach (MultiMeshInstance3D instance in _shorelineInstances)
		{
			if (GodotObject.IsInstanceValid(instance))
			{
				instance.QueueFree();
			}
		}
		_shorelineInstances.Clear();
	}

	private void ClearMeadowDetails()
	{
		foreach (MultiMeshInstance3D instance in _meadowInstances)
		{
			if (GodotObject.IsInstanceValid(instance))
			{
				instance.QueueFree();
			}
		}
		_meadowInstances.Clear();
	}

	/// <summary>
	/// Public static entry point that returns the same centre HexGeometry.Centre gives for a
	/// coordinate.
	/// </summary>
	public static Vector3 HexToWorld(HexCoordinate coordinate)
		=> HexGeometry.Centre(coordinate);
}
