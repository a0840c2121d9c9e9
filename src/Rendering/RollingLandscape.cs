/*
 * Raises the 3D scene under this node's parent onto a rolling height field built from the world's
 * hexes. The field is low near water or missing hexes and hilly inland. SetWorld bakes the field
 * into a texture for shaders and a float array for CPU queries. SetStrength scales it and queues
 * the whole branch, and OnNodeAdded queues new nodes while strength is above zero. Each frame
 * _Process swaps materials and multimesh meshes for converted copies that displace vertices, and
 * lifts labels, particles and billboards on the CPU through Height. Copies are cached against
 * their originals so strength zero can restore them, and a four-second sweep disposes copies no
 * longer in the tree.
 */
using Godot;
using ValteBex.World;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValteBex.Rendering;

public partial class RollingLandscape : Node
{
	/// <summary>
	/// Set whenever strength or the field changes, forcing every tracked node to be repositioned
	/// next frame even if it has not moved.
	/// </summary>
	private bool _labelsDirty;

	/// <summary>
	/// Source material to its displacing ShaderMaterial; _originalMaterials holds the reverse so
	/// strength zero can put the source back.
	/// </summary>
	private readonly Dictionary<Material, ShaderMaterial> _materials = new();
	/// <summary>
	/// Keyed by full shader source, so materials whose generated code is identical share one
	/// Shader.
	/// </summary>
	private readonly Dictionary<string, Shader> _shaders = new();
	/// <summary>
	/// Maps an original mesh to its converted copy and the copy to itself, so a multimesh already
	/// holding a copy is not converted again.
	/// </summary>
	private readonly Dictionary<Mesh, Mesh> _meshes = new();
	private readonly Dictionary<Mesh, Mesh> _originalMeshes = new();
	private readonly Dictionary<Material, Material> _originalMaterials = new();
	/// <summary>
	/// Local is the undisplaced local position, Expected the position last written and Global the
	/// global position after that write. Global starts as NaN so the first comparison fails and the
	/// node is placed on its first pass.
	/// </summary>
	private readonly Dictionary<Node3D, (Vector3 Local, Vector3 Expected, Vector3 Global)> _labels = new();
	/// <summary>
	/// CPU copy of the field, row-major with index y * FieldResolution + x, so Height never reads
	/// the image.
	/// </summary>
	private float[] _heightValues = Array.Empty<float>();
	private readonly HashSet<Node> _pending = new();

	private const int FieldResolution = 384;
	private Image? _field;
	private ImageTexture? _texture;
	/// <summary>
	/// World XZ corner of the field; pixel 0 sits at _minimum and pixel 383 at _minimum + _extent.
	/// </summary>
	private Vector2 _minimum;
	private Vector2 _extent;
	private World.World? _world;
	private int _hexCount;
	private float _strength;
	private double _resourceSweepElapsed;
	private const double ResourceSweepIntervalSeconds = 4.0;
	private Node? _root;

	public float Strength => _strength;
	internal int CachedMaterialCount => _materials.Count;
	internal int CachedConvertedMeshCount => _originalMeshes.Count;

	/// <summary>
	/// Points outside the bounds give zero height. The UV is remapped to texel centres, so uv 0 and
	/// 1 hit the first and last texels, matching the (FieldResolution - 1) scaling in Height.
	/// </summary>
	private const string FieldShader = """

uniform sampler2D rolling_field : filter_linear, repeat_disable;
uniform vec4 rolling_bounds;
uniform float rolling_strength = 0.0;
float rolling_height(vec2 p) {
	vec2 uv = (p - rolling_bounds.xy) / max(rolling_bounds.zw, vec2(0.001));
	if (any(lessThan(uv, vec2(0.0))) || any(greaterThan(uv, vec2(1.0)))) return 0.0;
	vec2 size = vec2(textureSize(rolling_field, 0));
	return textureLod(rolling_field, (uv * (size - 1.0) + 0.5) / size, 0.0).r * rolling_strength;
}
""";

	/// <summary>
	/// Estimates the slope by central differences 0.04 either side (span 0.08), tilts the world
	/// normal by it, and adds the height along world up, taken into model space with w = 0 so
	/// translation is ignored.
	/// </summary>
	private const string DisplacementShader = """

	vec3 rolling_p = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
	float rolling_h = rolling_height(rolling_p.xz);
	vec2 rolling_slope = vec2(rolling_height(rolling_p.xz + vec2(0.04, 0.0)) - rolling_height(rolling_p.xz - vec2(0.04, 0.0)),
		rolling_height(rolling_p.xz + vec2(0.0, 0.04)) - rolling_height(rolling_p.xz - vec2(0.0, 0.04))) / 0.08;
	vec3 rolling_n = MODEL_NORMAL_MATRIX * NORMAL;
	rolling_n = normalize(vec3(rolling_n.x - rolling_slope.x * rolling_n.y, rolling_n.y, rolling_n.z - rolling_slope.y * rolling_n.y));
	NORMAL = normalize(transpose(mat3(MODEL_MATRIX)) * rolling_n);
	VERTEX += (inverse(MODEL_MATRIX) * vec4(0.0, rolling_h, 0.0, 0.0)).xyz;
""";

	public override void _Ready()
	{
		// Higher priority runs later in the frame, so nodes moved by other scripts are lifted
		// after they move.
		ProcessPriority = 100;
		_root = GetParent();
		GetTree().NodeAdded += OnNodeAdded;
	}

	public override void _ExitTree()
	{
		GetTree().NodeAdded -= OnNodeAdded;
	}

	private void OnNodeAdded(Node node)
	{
		// At strength zero new nodes are ignored; raising strength later queues the whole branch
		// anyway.
		if (_strength > 0 && _root!.IsAncestorOf(node))
			_pending.Add(node);
	}

	public void SetStrength(float strength)
	{
		// The upper limit of 3 matches the ExtraCullMargin of 3 applied in _Process.
		_strength = Mathf.Clamp(strength, 0.0f, 3.0f);
		_labelsDirty = true;
		// SetWorld drops the field while strength is zero, so turning strength on rebuilds it
		// here.
		if (_strength > 0 && _field == null && _world != null)
			SetWorld(_world);
		foreach (var material in _materials.Values)
			SetField(material);
		QueueBranch(_root!);
	}

	private void QueueBranch(Node node)
	{
		_pending.Add(node);
		foreach (var child in node.GetChildren())
			QueueBranch(child);
	}

	public void SetWorld(World.World world)
	{
		// The same world with an unchanged hex count and an existing field is not rebuilt.
		if (ReferenceEquals(world, _world) && _hexCount == world.Hexes.Count && _field != null)
			return;
		_world = world;
		if (_strength == 0.0f) { _field = null; return; }
		_hexCount = world.Hexes.Count;
		if (_hexCount == 0) return;
		var centres = world.Hexes.Values.Select(h => HexGeometry.Centre(h.Coordinate)).ToArray();
		// Hex centres are padded by 4 units on every side so edge hexes sit inside the texture.
		_minimum = new Vector2(centres.Min(p => p.X) - 4.0f, centres.Min(p => p.Z) - 4.0f);
		_extent = new Vector2(centres.Max(p => p.X) + 4.0f, centres.Max(p => p.Z) + 4.0f) - _minimum;
		_heightValues = new float[FieldResolution * FieldResolution];
		_field = Image.CreateEmpty(FieldResolution, FieldResolution, false, Image.Format.Rf);
		// A missing seed gives phase 0; the seed only shifts the sine waves below.
		float phase = (world.GenerationSeed ?? 0) % 997 * 0.017f;
		for (int y = 0; y < FieldResolution; y++)
			for (int x = 0; x < FieldResolution; x++)
			{
				var p = _minimum + _extent * new Vector2(x, y) / (FieldResolution - 1);
				// Nearest column estimate. The loops then scan 9 columns by 7 rows around it, with
				// odd columns offset half a row, for hexes that are missing or water.
				int column = Mathf.RoundToInt(p.X / 1.5f);
				// Starting at 5 caps the distance, so points with no coast nearby count as fully
				// inland.
				float distance = 5.0f;
				for (int dq = -4; dq <= 4; dq++)
				{
					int q = column + dq;
					int centreRow = Mathf.RoundToInt(p.Y / HexGeometry.CentreSpacing - 0.5f * (q & 1));
					for (int dr = -3; dr <= 3; dr++)
					{
						var coordinate = new HexCoordinate(q, centreRow + dr);
						if (!world.Hexes.TryGetValue(coordinate, out var candidate) || candidate.Terrain == TerrainType.Water)
						{
							var centre = HexGeometry.Centre(coordinate);
							distance = Mathf.Min(distance, p.DistanceTo(new Vector2(centre.X, centre.Z)));
						}
					}
				}
				// 0 within 1.4 units of coast and 1 from 5 units onward; for distance 3.2, (3.2 -
				// 1.4) / 3.6 = 0.5 and SmoothStep gives 0.5.
				float coast = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp((distance - 1.4f) / 3.6f, 0.0f, 1.0f));
				// Ranges from 0.52 - 0.28 - 0.20 = 0.04 to 0.52 + 0.28 + 0.20 = 1.0, so stored
				// heights stay within 0..1 and lifted heights within 0..strength.
				float shaping = 0.52f + 0.28f * Mathf.Sin(p.X * 0.23f + phase) * Mathf.Cos(p.Y * 0.19f - phase)
					+ 0.20f * Mathf.Sin(p.X * 0.39f + p.Y * 0.27f + phase);
				_field.SetPixel(x, y, new Color(coast * shaping, 0.0f, 0.0f));
				_heightValues[y * FieldResolution + x] = coast * shaping;
			}
		_texture = ImageTexture.CreateFromImage(_field);
		_labelsDirty = true;
		foreach (var material in _materials.Values) SetField(material);
		QueueBranch(_root!);
	}

	public float Height(Vector3 point)
	{
		if (_field == null || _strength == 0.0f) return 0.0f;
		var uv = (new Vector2(point.X, point.Z) - _minimum) / _extent;
		if (uv.X < 0 || uv.Y < 0 || uv.X > 1 || uv.Y > 1) return 0.0f;
		var cell = uv * (FieldResolution - 1);
		// x0 and y0 are clamped to 382 so the +1 neighbours stay in the array; at uv 1, cell.X -
		// x0 is 1 and the last texel is returned.
		int x0 = Mathf.Min((int)cell.X, FieldResolution - 2), y0 = Mathf.Min((int)cell.Y, FieldResolution - 2);
		int i = y0 * FieldResolution + x0;
		return _strength * Mathf.Lerp(Mathf.Lerp(_heightValues[i], _heightValues[i + 1], cell.X - x0),
			Mathf.Lerp(_heightValues[i + FieldResolution], _heightValues[i + FieldResolution + 1], cell.X - x0), cell.Y - y0);
	}

	public bool IntersectRay(Vector3 origin, Vector3 direction, out Vector3 point)
	{
		point = Vector3.Zero;
		const float Clearance = 0.12f;
		const float Step = 0.10f;
		// Only downward rays can hit.
		if (direction.Y >= -0.0001f) return false;
		// The surface lies between 0 and _strength, so the search spans travel from the _strength
		// + Clearance plane to the Clearance plane. For origin.Y 10, direction.Y -1 and strength
		// 1, that span is 8.88 to 9.88.
		float high = (origin.Y - _strength - Clearance) / -direction.Y;
		float low = (origin.Y - Clearance) / -direction.Y;
		if (low < 0) return false;
		float start = Mathf.Max(0.0f, high);
		float end = low;
		// Marches in 0.10 steps, one step past end, stopping at the first sample at or below
		// surface plus clearance.
		for (float travel = start; travel <= end + Step; travel += Step)
		{
			var sample = origin + direction * travel;
			if (sample.Y > Height(sample) + Clearance) continue;
			// Ten halvings narrow the 0.10 bracket to about 0.0001, and the midpoint is returned.
			float nearSide = Mathf.Max(start, travel - Step), farSide = travel;
			for (int iteration = 0; iteration < 10; iteration++)
			{
				float middle = (nearSide + farSide) * 0.5f;
				sample = origin + direction * middle;
				if (sample.Y > Height(sample) + Clearance) nearSide = middle; else farSide = middle;
			}
			point = origin + direction * ((nearSide + farSide) * 0.5f);
			return true;
		}
		return false;
	}

	public override void _Process(double delta)
	{
		// At strength zero with cached materials the loop still runs, so originals get restored.
		if (_texture == null || (_strength == 0.0f && _materials.Count == 0)) { _pending.Clear(); return; }
		foreach (var node in _pending.ToArray())
		{
			if (!GodotObject.IsInstanceValid(node) || node.IsQueuedForDeletion()) continue;
			// Particles, labels and billboarded graphics are raised whole through _labels instead
			// of by shader.
			if (node is GpuParticles3D particles)
			{
				if (!_labels.ContainsKey(particles)) _labels[particles] = (particles.Position, particles.Position, new Vector3(float.NaN, 0, 0));
				continue;
			}
			// Label3D is a GeometryInstance3D, so after being tracked it still continues to
			// material conversion.
			if (node is Label3D label && !_labels.ContainsKey(label))
				_labels[label] = (label.Position, label.Position, new Vector3(float.NaN, 0, 0));
			if (node is not GeometryInstance3D graphic || Excluded(node)) continue;
			if (graphic.MaterialOverride is StandardMaterial3D { BillboardMode: not BaseMaterial3D.BillboardModeEnum.Disabled })
			{
				if (!_labels.ContainsKey(graphic)) _labels[graphic] = (graphic.Position, graphic.Position, new Vector3(float.NaN, 0, 0));
				continue;
			}
			// Geometry can rise up to 3 units above its flat bounds, so this margin stops it being
			// culled early.
			graphic.ExtraCullMargin = Mathf.Max(graphic.ExtraCullMargin, 3.0f);
			var overrideMaterial = graphic.MaterialOverride;
			if (overrideMaterial != null) graphic.MaterialOverride = ConvertMaterial(overrideMaterial);
			if (node is MeshInstance3D mesh && mesh.Mesh != null)
			{
				for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
				{
					var active = mesh.GetActiveMaterial(surface);
					// Set as a surface override so the shared mesh resource is not changed.
					if (active != null) mesh.SetSurfaceOverrideMaterial(surface, ConvertMaterial(active));
				}
			}
			if (node is MultiMeshInstance3D multimesh && multimesh.Multimesh?.Mesh is { } original)
			{
				if (_strength == 0.0f)
				{
					// At zero a converted copy is swapped back for its original; any other mesh
					// stays.
					if (_originalMeshes.TryGetValue(original, out var pristine)) multimesh.Multimesh.Mesh = pristine;
					continue;
				}
				if (!_meshes.TryGetValue(original, out var converted))
				{
					// Terrain batches are subdivided so per-vertex lifting has enough vertices to
					// follow the field. Other meshes are duplicated so their materials can change
					// without touching the shared original.
					converted = node.Name.ToString().StartsWith("TerrainBatch_") ? SubdivideTerrain(original)
						: (Mesh)original.Duplicate();
					for (int surface = 0; surface < converted.GetSurfaceCount(); surface++)
					{
						var active = original.SurfaceGetMaterial(surface);
						if (active != null) converted.SurfaceSetMaterial(surface, ConvertMaterial(active));
					}
					_meshes[original] = converted;
					_meshes[converted] = converted;
					_originalMeshes[converted] = original;
				}
				multimesh.Multimesh.Mesh = converted;
			}
		}
		_pending.Clear();
		foreach (var label in _labels.Keys.ToArray())
		{
			if (!GodotObject.IsInstanceValid(label) || label.IsQueuedForDeletion()) { _labels.Remove(label); continue; }
			var cached = _labels[label];
			// Repositions only when the field changed or the node's global position differs from
			// the one cached after the last write.
			if (!_labelsDirty && label.GlobalPosition.IsEqualApprox(cached.Global)) continue;
			// If Position still equals what was last written, the stored undisplaced Local is
			// reused; otherwise the new Position becomes the base, so lifts never stack.
			var local = label.Position.IsEqualApprox(cached.Expected) ? cached.Local : label.Position;
			var global = label.GetParentNode3D()?.ToGlobal(local) ?? local;
			var rise = Vector3.Up * Height(global);
			var parentBasis = label.GetParentNode3D()?.GlobalBasis ?? Basis.Identity;
			// The world-up rise is turned into parent space through the inverse of the parent's
			// global basis.
			var adjusted = local + parentBasis.Inverse() * rise;
			label.Position = adjusted;
			_labels[label] = (local, adjusted, label.GlobalPosition);
		}
		_labelsDirty = false;
		_resourceSweepElapsed += delta;
		if (_resourceSweepElapsed >= ResourceSweepIntervalSeconds)
		{
			_resourceSweepElapsed = 0.0;
			PruneUnusedResources();
		}
	}

	internal void PruneUnusedResources()
	{
		// Gathers every material and mesh referenced in the branch, then disposes unreferenced
		// converted copies and drops all their cache entries. Originals are not disposed.
		if (_materials.Count == 0 && _originalMeshes.Count == 0) return;
		var activeMaterials = new HashSet<Material>();
		var activeMeshes = new HashSet<Mesh>();
		CollectActiveResources(_root!, activeMaterials, activeMeshes);
		foreach (var entry in _originalMeshes.ToArray())
		{
			var converted = entry.Key;
			if (activeMeshes.Contains(converted)) continue;
			_originalMeshes.Remove(converted);
			_meshes.Remove(entry.Value);
			_meshes.Remove(converted);
			converted.Dispose();
		}
		foreach (var entry in _materials.ToArray())
		{
			var converted = entry.Value;
			if (activeMaterials.Contains(converted)) continue;
			_materials.Remove(entry.Key);
			_originalMaterials.Remove(converted);
			converted.Dispose();
		}
	}

	private static void CollectActiveResources(Node node, HashSet<Material> materials, HashSet<Mesh> meshes)
	{
		if (node is GeometryInstance3D graphic && graphic.MaterialOverride is { } overrideMaterial)
			materials.Add(overrideMaterial);
		if (node is MeshInstance3D mesh && mesh.Mesh is { } mesh3D)
		{
			meshes.Add(mesh3D);
			for (int surface = 0; surface < mesh3D.GetSurfaceCount(); surface++)
			{
				var active = mesh.GetActiveMaterial(surface);
				if (active != null) materials.Add(active);
			}
		}
		else if (node is MultiMeshInstance3D multimesh && multimesh.Multimesh?.Mesh is { } multiMesh)
		{
			meshes.Add(multiMesh);
			for (int surface = 0; surface < multiMesh.GetSurfaceCount(); surface++)
			{
				var active = multiMesh.SurfaceGetMaterial(surface);
				if (active != null) materials.Add(active);
			}
		}
		foreach (var child in node.GetChildren()) CollectActiveResources(child, materials, meshes);
	}

	private static bool Excluded(Node node)
	{
		string name = node.Name.ToString();
		return name.Contains("DioramaSurface") || name.Contains("Horizon") || name.Contains("Plaque") || name.Contains("Unsurveyed");
	}

	private void SetField(ShaderMaterial material)
	{
		// The texture is set only once it exists; bounds pack the minimum in xy and the extent in
		// zw, as rolling_height expects.
		if (_texture != null) material.SetShaderParameter("rolling_field", _texture);
		material.SetShaderParameter("rolling_bounds", new Vector4(_minimum.X, _minimum.Y, _extent.X, _extent.Y));
		material.SetShaderParameter("rolling_strength", _strength);
	}

	private Material ConvertMaterial(Material original)
	{
		// At strength zero a converted material maps back to its source, and any other material is
		// returned unchanged.
		if (_strength == 0.0f) return _originalMaterials.GetValueOrDefault(original, original);
		// The meta tag marks converted materials, so passing one in again returns it as is.
		if (original.HasMeta("rolling_landscape")) return original;
		if (_materials.TryGetValue(original, out var existing)) return existing;
		ShaderMaterial converted;
		if (original is ShaderMaterial shaderOriginal)
		{
			// Duplicate keeps the parameters, and the material's own code gets the displacement
			// inserted.
			converted = (ShaderMaterial)shaderOriginal.Duplicate();
			string code = shaderOriginal.Shader.Code;
			converted.Shader = GetShader(InjectDisplacement(code));
		}
		else if (original is StandardMaterial3D standard)
		{
			// Builds a shader reproducing tint, optional albedo texture, vertex colour, UV1 scale
			// and offset, roughness, metallic, emission, and alpha when transparency is on, with
			// culling disabled.
			bool translucent = standard.Transparency != BaseMaterial3D.TransparencyEnum.Disabled;
			string code = "shader_type spatial;\nrender_mode cull_disabled"
				+ (standard.ShadingMode == BaseMaterial3D.ShadingModeEnum.Unshaded ? ", unshaded" : "") + ";\n";
			code += "uniform vec4 tint : source_color; uniform sampler2D colour_texture : source_color, filter_linear_mipmap;\n"
				+ "uniform float roughness_value; uniform float metallic_value; uniform vec4 glow : source_color; uniform vec3 uv_scale; uniform vec3 uv_offset;\n";
			code += "\nvoid vertex() { UV = UV * uv_scale.xy + uv_offset.xy; }\nvoid fragment() { vec4 c = tint;";
			if (standard.AlbedoTexture != null) code += "c *= texture(colour_texture, UV);";
			if (standard.VertexColorUseAsAlbedo) code += "c *= COLOR;";
			code += "ALBEDO = c.rgb; ROUGHNESS = roughness_value; METALLIC = metallic_value; EMISSION = glow.rgb;";
			if (translucent) code += "ALPHA = c.a;";
			code += "}";
			converted = new ShaderMaterial { Shader = GetShader(InjectDisplacement(code)) };
			converted.RenderPriority = original.RenderPriority;
			converted.SetShaderParameter("tint", standard.AlbedoColor);
			converted.SetShaderParameter("uv_scale", standard.Uv1Scale);
			converted.SetShaderParameter("uv_offset", standard.Uv1Offset);
			if (standard.AlbedoTexture != null) converted.SetShaderParameter("colour_texture", standard.AlbedoTexture);
			converted.SetShaderParameter("roughness_value", standard.Roughness);
			converted.SetShaderParameter("metallic_value", standard.Metallic);
			converted.SetShaderParameter("glow", standard.EmissionEnabled ? standard.Emission * standard.EmissionEnergyMultiplier : Colors.Black);
		}
		else
		{
			// Other material types are returned unconverted.
			return original;
		}
		converted.SetMeta("rolling_landscape", true);
		// Recorded both ways, then SetField hands over the current texture, bounds and strength.
		_materials[original] = converted;
		_originalMaterials[converted] = original;
		SetField(converted);
		return converted;
	}

	private Shader GetShader(string code)
	{
		if (_shaders.TryGetValue(code, out var existing)) return existing;
		return _shaders[code] = new Shader { Code = code };
	}

	private static Mesh SubdivideTerrain(Mesh source)
	{
		var output = new ArrayMesh();
		for (int surface = 0; surface < source.GetSurfaceCount(); surface++)
		{
			var arrays = source.SurfaceGetArrays(surface);
			var p = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
			var n = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
			var uv = arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array();
			var indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
			// Unindexed surfaces are read as consecutive vertex triples.
			if (indices.Length == 0) indices = Enumerable.Range(0, p.Length).ToArray();
			var tool = new SurfaceTool();
			// Splits at edge midpoints into four triangles with interpolated UVs and recurses.
			// Depth 2 turns each source triangle into 16, all sharing the normal passed in.
			void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc, Vector3 normal, int depth)
			{
				if (depth > 0)
				{
					var ab = (a + b) * 0.5f; var bc = (b + c) * 0.5f; var ca = (c + a) * 0.5f;
					var uab = (ua + ub) * 0.5f; var ubc = (ub + uc) * 0.5f; var uca = (uc + ua) * 0.5f;
					Triangle(a, ab, ca, ua, uab, uca, normal, depth - 1);
					Triangle(ab, b, bc, uab, ub, ubc, normal, depth - 1);
					Triangle(ca, bc, c, uca, ubc, uc, normal, depth - 1);
					Triangle(ab, bc, ca, uab, ubc, uca, normal, depth - 1);
					return;
				}
				tool.SetNormal(normal); tool.SetUV(ua); tool.AddVertex(a);
				tool.SetUV(ub); tool.AddVertex(b); tool.SetUV(uc); tool.AddVertex(c);
			}
			tool.Begin(Mesh.PrimitiveType.Triangles);
			for (int i = 0; i < indices.Length; i += 3)
			{
				int a = indices[i], b = indices[i + 1], c = indices[i + 2];
				// A missing UV becomes zero and a missing normal becomes up.
				Triangle(p[a], p[b], p[c], uv.Length > a ? uv[a] : Vector2.Zero, uv.Length > b ? uv[b] : Vector2.Zero,
					uv.Length > c ? uv[c] : Vector2.Zero, n.Length > a ? n[a] : Vector3.Up, 2);
			}
			tool.SetMaterial(source.SurfaceGetMaterial(surface));
			tool.Commit(output);
		}
		return output;
	}

	private static string InjectDisplacement(string code)
	{
		var match = Regex.Match(code, @"void\s+vertex\s*\(\s*\)\s*\{");
		// Without a vertex function, the helper and a new vertex function holding only the
		// displacement are appended.
		if (!match.Success) return code + FieldShader + "\nvoid vertex() {\n" + DisplacementShader + "\n}";
		// Brace counting from the opening brace finds its match; index ends one past it.
		int depth = 1, index = match.Index + match.Length;
		while (index < code.Length && depth > 0)
		{
			if (code[index] == '{') depth++;
			if (code[index] == '}') depth--;
			index++;
		}
		// Inserting at the later position first keeps match.Index valid. The helper then lands
		// ahead of the vertex function, so rolling_height is declared before use.
		return code.Insert(index - 1, DisplacementShader).Insert(match.Index, FieldShader);
	}
}
