using System;
using Godot;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

/// <summary>
/// Terrain materials and the small hashing, random-placement and mesh-building helpers shared by
/// the terrain, meadow and shoreline passes.
/// </summary>
public partial class TerrainRenderer
{
	private void BuildMaterials()
	{
		// Every terrain type needs at least one surface material, because GetTerrainMaterial
		// indexes the dictionary directly. Plains get two variants so the hash can break up
		// repeated tiles.
		_terrainMaterials[TerrainType.Plains] = new Material[]
		{
			CreatePlainsMaterial(MapVisualPalette.Plains, new Color("#7FA245"), new Color("#A78F45")),
			CreatePlainsMaterial(MapVisualPalette.Grassland, new Color("#93AE55"), new Color("#A98E4A")),
		};
		_terrainMaterials[TerrainType.Forest] = new Material[] { CreateForestFloorMaterial() };
		_terrainMaterials[TerrainType.Hills] = new Material[] { CreateGroundMaterial(MapVisualPalette.Hills) };
		_terrainMaterials[TerrainType.Mountains] = new Material[] { CreateGroundMaterial(MapVisualPalette.MountainRock) };
		_terrainMaterials[TerrainType.Water] = new Material[] { CreateWaterMaterial() };
		_terrainMaterials[TerrainType.Marsh] = new Material[] { CreateMarshMaterial() };

		// Soil bands of the board walls take an earth tone per land type; water walls are deep
		// water all the way down.
		_boundaryMaterials[TerrainType.Plains] = CreateBoundaryMaterial(new Color("#6B4A2E"));
		_boundaryMaterials[TerrainType.Forest] = CreateBoundaryMaterial(new Color("#4F3826"));
		_boundaryMaterials[TerrainType.Hills] = CreateBoundaryMaterial(new Color("#7A5531"));
		_boundaryMaterials[TerrainType.Mountains] = CreateBoundaryMaterial(new Color("#6E6A60"));
		_boundaryMaterials[TerrainType.Marsh] = CreateBoundaryMaterial(new Color("#4A4330"));
		_boundaryMaterials[TerrainType.Water] = CreateBoundaryMaterial(MapVisualPalette.DeepWater);

		_dirtMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color("#6B4A2E"),
			Roughness = 0.97f,
			Metallic = 0.0f,
		};
		_boundaryRockMaterial = CreateBoundaryMaterial(new Color("#5E5A52"));
		_exhibitionSurfaceMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color("#2C3133"),
			Roughness = 0.94f,
			Metallic = 0.0f,
		};
		// The horizon grid carries linear vertex colours whose alpha is the land coverage over
		// the horizon sea.
		_backdropLandMaterial = new StandardMaterial3D
		{
			VertexColorUseAsAlbedo = true,
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			Roughness = 0.98f,
			Metallic = 0.0f,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
		};
		_woodSurfaceMaterial = CreateWoodSurfaceMaterial();
		_coastlineMaterial = CreateCoastlineMaterial();
		_hiddenTerritoryFogMaterial = CreateHiddenTerritoryFogMaterial();
	}

	private static StandardMaterial3D CreateGroundMaterial(Color colour)
	{
		return new StandardMaterial3D
		{
			AlbedoColor = colour,
			Roughness = 0.95f,
			Metallic = 0.0f,
		};
	}

	private static ShaderMaterial CreatePlainsMaterial(Color baseColour, Color lushColour, Color dryColour)
	{
		// World-space noise keeps the grass continuous across tiles; the per-tile variation from
		// the batch's custom data only nudges the tone.
		Shader shader = new()
		{
			Code = """
			shader_type spatial;
			render_mode diffuse_burley, specular_schlick_ggx;

			uniform vec4 base_colour : source_color;
			uniform vec4 lush_colour : source_color;
			uniform vec4 dry_colour : source_color;
			uniform vec2 seed_offset = vec2(37.0, 91.0);

			varying vec2 world_xz;
			varying vec4 tile_variation;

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

			float soft_fbm(vec2 point) {
				float value = 0.0;
				float amplitude = 0.55;
				for (int octave = 0; octave < 3; octave++) {
					value += smooth_noise(point) * amplitude;
					point = mat2(vec2(0.80, -0.60), vec2(0.60, 0.80)) * point * 2.02 + vec2(5.3, 9.1);
					amplitude *= 0.47;
				}
				return value;
			}

			void vertex() {
				world_xz = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xz;
				tile_variation = INSTANCE_CUSTOM;
			}

			void fragment() {
				vec2 point = world_xz + seed_offset;
				float broad = soft_fbm(point * 0.21);
				float patches = soft_fbm(point * 0.63 + vec2(13.1, 4.7));
				float lush = smoothstep(0.50, 0.74, broad);
				float dry = smoothstep(0.62, 0.82, patches) * (1.0 - lush * 0.7);
				vec3 colour = base_colour.rgb * (0.97 + (tile_variation.r - 0.5) * 0.05);
				colour = mix(colour, lush_colour.rgb, lush * 0.42);
				colour = mix(colour, dry_colour.rgb, dry * (0.22 + tile_variation.g * 0.10));
				ALBEDO = colour;
				ROUGHNESS = clamp(0.94 + (patches - 0.5) * 0.04, 0.90, 0.98);
				METALLIC = 0.0;
			}
			""",
		};
		ShaderMaterial material = new()
		{
			Shader = shader,
		};
		material.SetShaderParameter("base_colour", baseColour);
		material.SetShaderParameter("lush_colour", lushColour);
		material.SetShaderParameter("dry_colour", dryColour);
		return material;
	}

	private static ShaderMaterial CreateForestFloorMaterial()
	{
		// Needle litter and moss under the trees; the trees themselves come from the decoration
		// pass.
		Shader shader = new()
		{
			Code = """
			shader_type spatial;
			render_mode diffuse_burley, specular_schlick_ggx;

			uniform vec4 floor_colour : source_color;
			uniform vec4 moss_colour : source_color;
			uniform vec4 litter_colour : source_color;
			uniform vec2 seed_offset = vec2(41.0, 73.0);

			varying vec2 world_xz;
			varying vec4 tile_variation;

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

			void vertex() {
				world_xz = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xz;
				tile_variation = INSTANCE_CUSTOM;
			}

			void fragment() {
				vec2 point = world_xz + seed_offset;
				float moss = smoothstep(0.45, 0.75,
					smooth_noise(point * 0.9) * 0.65 + smooth_noise(point * 2.3) * 0.35);
				float litter = smoothstep(0.58, 0.86, smooth_noise(point * 4.1 + vec2(3.7, 8.2)));
				vec3 colour = floor_colour.rgb * (0.96 + (tile_variation.b - 0.5) * 0.06);
				colour = mix(colour, moss_colour.rgb, moss * 0.45);
				colour = mix(colour, litter_colour.rgb, litter * 0.28);
				ALBEDO = colour;
				ROUGHNESS = 0.97;
				METALLIC = 0.0;
			}
			""",
		};
		ShaderMaterial material = new()
		{
			Shader = shader,
		};
		material.SetShaderParameter("floor_colour", MapVisualPalette.Forest);
		material.SetShaderParameter("moss_colour", new Color("#3E6A3A"));
		material.SetShaderParameter("litter_colour", new Color("#5A4A2C"));
		return material;
	}

	/// <summary>
	/// A hash that is the same in every run and on every platform, unlike HashCode, so detail
	/// placement never changes between sessions. The result may be negative.
	/// </summary>
	private static int StableCoordinateHash(HexCoordinate coordinate, int salt)
	{
		return unchecked((int)StableVisualHash(coordinate, 0, salt));
	}

	/// <summary>
	/// Mixes the coordinate, the map seed and a salt into a well-spread unsigned hash. The same
	/// three inputs always give the same value.
	/// </summary>
	private static uint StableVisualHash(HexCoordinate coordinate, int mapSeed, int salt)
	{
		unchecked
		{
			uint hash = 2166136261u;
			hash = (hash ^ (uint)coordinate.Q) * 16777619u;
			hash = (hash ^ (uint)coordinate.R) * 16777619u;
			hash = (hash ^ (uint)mapSeed) * 16777619u;
			hash = (hash ^ (uint)salt) * 16777619u;
			// Final avalanche (murmur3 finaliser) so neighbouring coordinates differ in every bit.
			hash ^= hash >> 16;
			hash *= 0x85EBCA6Bu;
			hash ^= hash >> 13;
			hash *= 0xC2B2AE35u;
			hash ^= hash >> 16;
			return hash;
		}
	}

	private static float RandomRange(Random random, float minimum, float maximum)
	{
		return minimum + (float)random.NextDouble() * (maximum - minimum);
	}

	/// <summary>
	/// A uniformly spread point inside a flat-topped hexagon of the given corner radius, centred
	/// on the origin. One of the six corner triangles is picked, then a point inside it.
	/// </summary>
	internal static Vector2 RandomInsideHex(Random random, float radius)
	{
		int sector = random.Next(6);
		float u = (float)random.NextDouble();
		float v = (float)random.NextDouble();
		// Folding the unit square keeps the point inside the triangle.
		if (u + v > 1f)
		{
			u = 1f - u;
			v = 1f - v;
		}
		float first = sector * Mathf.Pi / 3f;
		float second = (sector + 1) * Mathf.Pi / 3f;
		Vector2 a = new Vector2(Mathf.Cos(first), Mathf.Sin(first)) * radius;
		Vector2 b = new Vector2(Mathf.Cos(second), Mathf.Sin(second)) * radius;
		return a * u + b * v;
	}

	/// <summary>
	/// Places a detail at the hex centre plus the X/Z anchor, at a fixed height, and scales it
	/// evenly. Rotation is the ground heading of the mesh's X axis, measured from +X towards +Z,
	/// so callers can pass Atan2(direction.Z, direction.X) to lay a piece along a direction.
	/// </summary>
	private static Transform3D CreateDetailTransform(Vector3 centre, Vector2 anchor, float rotation, float scale, float height)
	{
		Vector3 position = new(centre.X + anchor.X, centre.Y + height, centre.Z + anchor.Y);
		// A positive turn about +Y swings +X towards -Z, so the heading is negated.
		Basis basis = new Basis(Vector3.Up, -rotation).Scaled(Vector3.One * scale);
		return new Transform3D(basis, position);
	}

	/// <summary>
	/// Track, construction, queued work, rivers and track structures keep scattered details away
	/// from an edge: the same rule as the hill details.
	/// </summary>
	private static bool IsInfrastructureEdge(MapEdge edge) => HillTerrainRenderer.IsInfrastructureEdge(edge);

	internal static void AddMeshTriangle(SurfaceTool tool, Vector3 a, Vector3 b, Vector3 c)
	{
		tool.AddVertex(a);
		tool.AddVertex(b);
		tool.AddVertex(c);
	}

	/// <summary>
	/// One tapering blade rising from origin and leaning out along angle. The lower half is a
	/// quad and the upper half narrows to the tip.
	/// </summary>
	private static void AddBlade(SurfaceTool tool, Vector3 origin, float angle, float height, float width)
	{
		Vector3 lean = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
		Vector3 side = new Vector3(-lean.Z, 0f, lean.X) * (width * 0.5f);
		Vector3 middle = origin + Vector3.Up * (height * 0.55f) + lean * (height * 0.08f);
		Vector3 tip = origin + Vector3.Up * height + lean * (height * 0.26f);
		AddMeshTriangle(tool, origin - side, middle + side * 0.7f, origin + side);
		AddMeshTriangle(tool, origin - side, middle - side * 0.7f, middle + side * 0.7f);
		AddMeshTriangle(tool, middle - side * 0.7f, tip, middle + side * 0.7f);
	}

	/// <summary>
	/// A faceted, slightly flattened ball: a top cap, an equator ring and a bottom cap of seven
	/// sides each. Used for shore stones and bushes.
	/// </summary>
	private static void AddLowPolyCanopy(SurfaceTool tool, Vector3 centre, float radius)
	{
		const int sides = 7;
		Vector3 top = centre + Vector3.Up * (radius * 0.82f);
		Vector3 bottom = centre - Vector3.Up * (radius * 0.62f);
		var upper = new Vector3[sides];
		var lower = new Vector3[sides];
		for (int index = 0; index < sides; index++)
		{
			float angle = index * Mathf.Tau / sides;
			// A small wobble keeps the silhouette from looking turned on a lathe.
			float wobble = 1f + Mathf.Sin(angle * 3f + radius * 40f) * 0.08f;
			upper[index] = centre + new Vector3(Mathf.Cos(angle) * radius * wobble, radius * 0.32f, Mathf.Sin(angle) * radius * wobble);
			float lowerAngle = angle + Mathf.Pi / sides;
			lower[index] = centre + new Vector3(Mathf.Cos(lowerAngle) * radius * 0.92f, -radius * 0.18f, Mathf.Sin(lowerAngle) * radius * 0.92f);
		}
		for (int index = 0; index < sides; index++)
		{
			int next = (index + 1) % sides;
			AddMeshTriangle(tool, top, upper[index], upper[next]);
			AddMeshTriangle(tool, upper[index], lower[index], upper[next]);
			AddMeshTriangle(tool, upper[next], lower[index], lower[next]);
			AddMeshTriangle(tool, lower[index], bottom, lower[next]);
		}
	}

	/// <summary>
	/// A thin flat furrow running along X at the given Z, bending gently with a sine. The stroke is
	/// split into segments; gapSegment, when not -1, leaves one segment out so a quiet row looks
	/// broken. Normals are set here because the field rows mesh does not generate them.
	/// </summary>
	private static void AddCurvedGroundStroke(SurfaceTool tool, float z, float halfLength, float width,
		float bend, float phase, int gapSegment)
	{
		const int segments = 8;
		const float strokeHeight = 0.0232f;
		for (int segment = 0; segment < segments; segment++)
		{
			if (segment == gapSegment)
			{
				continue;
			}
			float x0 = Mathf.Lerp(-halfLength, halfLength, segment / (float)segments);
			float x1 = Mathf.Lerp(-halfLength, halfLength, (segment + 1) / (float)segments);
			float z0 = z + Mathf.Sin(x0 * 4.1f + phase) * bend;
			float z1 = z + Mathf.Sin(x1 * 4.1f + phase) * bend;
			Vector3 a0 = new(x0, strokeHeight, z0 - width * 0.5f);
			Vector3 b0 = new(x0, strokeHeight, z0 + width * 0.5f);
			Vector3 a1 = new(x1, strokeHeight, z1 - width * 0.5f);
			Vector3 b1 = new(x1, strokeHeight, z1 + width * 0.5f);
			foreach (Vector3 vertex in new[] { a0, a1, b1, a0, b1, b0 })
			{
				tool.SetNormal(Vector3.Up);
				tool.AddVertex(vertex);
			}
		}
	}

	/// <summary>
	/// An axis-aligned box around centre, turned about the vertical axis by yaw.
	/// </summary>
	internal static void AddMeshBox(SurfaceTool tool, Vector3 centre, Vector3 size, float yaw = 0f)
	{
		Basis basis = new(Vector3.Up, yaw);
		Vector3 half = size * 0.5f;
		Vector3 Corner(float x, float y, float z) => centre + basis * new Vector3(x * half.X, y * half.Y, z * half.Z);
		Vector3[] v =
		{
			Corner(-1, -1, -1), Corner(1, -1, -1), Corner(1, -1, 1), Corner(-1, -1, 1),
			Corner(-1, 1, -1), Corner(1, 1, -1), Corner(1, 1, 1), Corner(-1, 1, 1),
		};
		int[][] faces =
		{
			new[] { 4, 5, 6, 7 }, new[] { 3, 2, 1, 0 }, new[] { 0, 1, 5, 4 },
			new[] { 2, 3, 7, 6 }, new[] { 1, 2, 6, 5 }, new[] { 3, 0, 4, 7 },
		};
		foreach (int[] face in faces)
		{
			AddMeshTriangle(tool, v[face[0]], v[face[1]], v[face[2]]);
			AddMeshTriangle(tool, v[face[0]], v[face[2]], v[face[3]]);
		}
	}

	/// <summary>
	/// A closed cylinder between two points, with the given number of sides.
	/// </summary>
	private static void AddMeshCylinder(SurfaceTool tool, Vector3 start, Vector3 end, float radius, int sides)
	{
		Vector3 axis = end - start;
		if (axis.LengthSquared() < 0.000001f)
		{
			return;
		}
		Vector3 direction = axis.Normalized();
		Vector3 reference = Mathf.Abs(direction.Y) < 0.9f ? Vector3.Up : Vector3.Right;
		Vector3 u = direction.Cross(reference).Normalized() * radius;
		Vector3 w = direction.Cross(u).Normalized() * radius;
		for (int index = 0; index < sides; index++)
		{
			float a0 = index * Mathf.Tau / sides;
			float a1 = (index + 1) * Mathf.Tau / sides;
			Vector3 o0 = u * Mathf.Cos(a0) + w * Mathf.Sin(a0);
			Vector3 o1 = u * Mathf.Cos(a1) + w * Mathf.Sin(a1);
			AddMeshTriangle(tool, start + o0, end + o0, end + o1);
			AddMeshTriangle(tool, start + o0, end + o1, start + o1);
			AddMeshTriangle(tool, end, end + o1, end + o0);
			AddMeshTriangle(tool, start, start + o0, start + o1);
		}
	}
}
