/*
 * Builds the 3D terrain for a world: one hex tile per visible hex, optional water tiles that fill
 * the unused parts of expansion survey sheets, then the boundary, coastline, shoreline dressing
 * and, in extended-landscape mode, an animated fog sheet over scenario-hidden hexes. When a shared
 * hex mesh is loaded, tiles are collected into pending batches keyed by material and 12×12 chunk,
 * and each batch is emitted as one MultiMesh by FlushTerrainBatches. Otherwise each tile is
 * instantiated as its own node. Material choice and per-tile colour variation come from a hash of
 * the coordinate and the world's generation seed, so a re-render of the same world looks the same.
 * The last world and expansion are cached so a surroundings-mode change can rebuild everything.
 */
using Godot;
using ValteBex.World;
using System.Linq;
using System.Collections.Generic;

namespace ValteBex.Rendering;

public partial class TerrainRenderer : Node3D
{
    // Materials
    StandardMaterial3D _dirtMaterial;
    /// <summary>
    /// Side length, in hex coordinates, of the square chunks that terrain tiles are grouped into
    /// for batching, so a chunk holds at most 144 tiles of any one material.
    /// </summary>
    private const int TerrainBatchChunkSize = 12;
    private const float FullMeadowDetailCameraSize = 32f;
    private const float MediumMeadowDetailCameraSize = 62f;
    StandardMaterial3D _boundaryRockMaterial;
    StandardMaterial3D _exhibitionSurfaceMaterial;
    StandardMaterial3D _backdropLandMaterial;
    ShaderMaterial _woodSurfaceMaterial;
    ShaderMaterial _coastlineMaterial;
    ShaderMaterial _hiddenTerritoryFogMaterial;
    MeshInstance3D _coastline;

    /// <summary>
    /// When set, tiles go through the MultiMesh batching path; when null, AddTerrainTile falls back
    /// to instantiating the hex scene per tile.
    /// </summary>
    ArrayMesh _hexMesh;
    /// <summary>
    /// Cached so SetSurroundingsMode can rebuild the scene without the caller passing the world
    /// again.
    /// </summary>
    World.World _lastWorld;
    TerritoryExpansionState _lastExpansion;
    /// <summary>
    /// Salt for every visual hash; a world without a generation seed uses 0, so all such worlds
    /// share one look.
    /// </summary>
    int _terrainVisualSeed;

    public void Render(World.World world, TerritoryExpansionState expansion = null)
    {
        // Cache before anything else so a later mode switch re-renders exactly this world and
        // expansion.
        _lastWorld = world;
        _lastExpansion = expansion;
        _terrainVisualSeed = world.GenerationSeed ?? 0;
        // Materials must be configured from the seed before any tile asks GetTerrainMaterial for
        // one.
        ConfigurePlainsMaterials(_terrainVisualSeed);
        ConfigureForestMaterials(_terrainVisualSeed);
        Clear();
        // Clear the pending batches too, so tiles queued by an earlier render cannot be flushed
        // into this one.
        _pendingTerrainBatches.Clear();

        // Stays empty unless expansion is enabled, so the boundary sees no gaps in the plain case.
        IReadOnlySet<HexCoordinate> decorativeSeaGaps =
            new HashSet<HexCoordinate>();
        // Hidden hexes get no terrain tile; in extended-landscape mode they are covered by the fog
        // sheet instead.
        foreach (Hex hex in world.Hexes.Values.Where(hex =>
            !hex.IsScenarioHidden))
        {
            HexCoordinate coordinate = hex.Coordinate;
            TerrainType terrain = hex.Terrain;
            AddTerrainTile(
                coordinate,
                terrain,
                $"Hex_{hex.Coordinate.Q}_{hex.Coordinate.R}");
        }
        if (expansion?.Enabled == true)
        {
            // Must run before FlushTerrainBatches, because the water tiles it adds join the same
            // pending batches.
            decorativeSeaGaps = RenderProjectedSeaGaps(
                world,
                expansion);
        }
        FlushTerrainBatches();
        RenderMapBoundary(world, expansion, decorativeSeaGaps);
        RenderCoastline(world, expansion);
        RenderShorelineDressing(world);
        if (_surroundingsMode ==
            MapSurroundingsMode.ExtendedLandscape)
        {
            RenderHiddenTerritoryFog(world);
        }
    }

    /// <summary>
    /// Returns every coordinate inside a survey sheet that is not a world hex, and queues a water
    /// tile for each.
    /// </summary>
    IReadOnlySet<HexCoordinate> RenderProjectedSeaGaps(
        World.World world,
        TerritoryExpansionState expansion)
    {
        // Uses all world keys, hidden hexes included, so a hidden hex never also gets a water
        // tile.
        HashSet<HexCoordinate> playedCoordinates =
            world.Hexes.Keys.ToHashSet();
        HashSet<HexCoordinate> decorativeGaps =
            new HashSet<HexCoordinate>();

        // Slot (0, 0) is prepended so the original sheet is scanned along with every purchased
        // one. The set removes duplicates where sheets overlap or a slot repeats.
        foreach (TerritorySlot slot in
            expansion.PurchasedSlots.Prepend(new TerritorySlot(0, 0)))
        {
            (int minimumQuestionMarkQ,
             int maximumQuestionMarkQ,
             int minimumQuestionMarkR,
             int maximumQuestionMarkR) =
                GetSurveySheetBounds(expansion, slot);
            for (int q = minimumQuestionMarkQ;
                q <= maximumQuestionMarkQ;
                q++)
            {
                for (int r = minimumQuestionMarkR;
                    r <= maximumQuestionMarkR;
                    r++)
                {
                    HexCoordinate coordinate = new(q, r);
                    if (!playedCoordinates.Contains(coordinate))
                    {
                        decorativeGaps.Add(coordinate);
                    }
                }
            }
        }

        foreach (HexCoordinate coordinate in decorativeGaps)
        {
            AddTerrainTile(
                coordinate,
                TerrainType.Water,
                $"DecorativeSea_{coordinate.Q}_{coordinate.R}");
        }

        return decorativeGaps;
    }

    /// <summary>
    /// Maps a slot to an inclusive coordinate rectangle. Slot 0 on an axis uses the original
    /// bounds, and other slots are 30-wide Q bands and 16-tall R bands placed outward from them.
    /// </summary>
    static (int MinimumQuestionMarkQ,
            int MaximumQuestionMarkQ,
            int MinimumQuestionMarkR,
            int MaximumQuestionMarkR)
        GetSurveySheetBounds(
            TerritoryExpansionState expansion,
            TerritorySlot slot)
    {
        // With OriginalMinQ 0 and OriginalMaxQ 29: X 1 gives 30..59, X 2 gives 60..89, and X -1
        // gives 0 + (-1 × 30) = -30, so -30..-1. Each band sits directly next to the one before
        // it.
        int minimumQuestionMarkQ = slot.X == 0
            ? expansion.OriginalMinQ
            : slot.X > 0
                ? expansion.OriginalMaxQ
                    + 1
                    + ((slot.X - 1)
                        * 30)
                : expansion.OriginalMinQ
                    + (slot.X
                        * 30);
        int maximumQuestionMarkQ = slot.X == 0
            ? expansion.OriginalMaxQ
            : minimumQuestionMarkQ
                + 30
                - 1;
        // The R axis follows the same scheme with bands 16 tall. With OriginalMinR 0 and
        // OriginalMaxR 15, Y 1 gives 16..31 and Y -1 gives -16..-1.
        int minimumQuestionMarkR = slot.Y == 0
            ? expansion.OriginalMinR
            : slot.Y > 0
                ? expansion.OriginalMaxR
                    + 1
                    + ((slot.Y - 1)
                        * 16)
                : expansion.OriginalMinR
                    + (slot.Y
                        * 16);
        int maximumQuestionMarkR = slot.Y == 0
            ? expansion.OriginalMaxR
            : minimumQuestionMarkR
                + 16
                - 1;
        return (
            minimumQuestionMarkQ,
            maximumQuestionMarkQ,
            minimumQuestionMarkR,
            maximumQuestionMarkR);
    }

    void AddTerrainTile(
        HexCoordinate coordinate,
        TerrainType terrain,
        string name)
    {
        // Batching path: the tile is only queued here and becomes visible after
        // FlushTerrainBatches runs.
        if (_hexMesh != null)
        {
            // The float division plus floor sends negative coordinates to negative chunks. Q -1
            // gives -0.083, which floors to chunk -1, where integer division would have truncated
            // to chunk 0. Q 13 lands in chunk 1.
            var key = (
                GetTerrainMaterial(terrain, coordinate),
                ChunkQ: Mathf.FloorToInt(coordinate.Q / (float)TerrainBatchChunkSize),
                ChunkR: Mathf.FloorToInt(coordinate.R / (float)TerrainBatchChunkSize));
            if (!_pendingTerrainBatches.TryGetValue(key, out List<TerrainInstance> instances))
            {
                instances = new List<TerrainInstance>();
                _pendingTerrainBatches[key] = instances;
            }
            Vector3 position = HexToWorld(coordinate)
                + Vector3.Up * GetTerrainElevation(terrain);
            // _hexMeshTransform is applied first, in the tile's local space, and the result is
            // then moved to the hex position.
            Transform3D transform = new Transform3D(Basis.Identity, position)
                * _hexMeshTransform;
            instances.Add(new TerrainInstance(
                transform,
                CreateTerrainVariation(coordinate)));
            return;
        }

        // Fallback path: one scene instance per tile, named after the caller's label and tracked
        // in _tiles.
        Node3D tile = ModelLibrary.Hex.Instantiate<Node3D>();
        tile.Name = name;
        tile.Position = HexToWorld(coordinate) + Vector3.Up * GetTerrainElevation(terrain);
        ApplyTerrainMaterials(tile, terrain, coordinate);
        AddChild(tile);
        _tiles.Add(tile);
    }

    /// <summary>
    /// Turns each non-empty pending batch into one MultiMeshInstance3D child and then empties the
    /// queue. It does nothing when no shared mesh is loaded.
    /// </summary>
    void FlushTerrainBatches()
    {
        if (_hexMesh == null)
        {
            return;
        }
        int batchNumber = 0;
        foreach (var (key, instances) in _pendingTerrainBatches)
        {
            if (instances.Count == 0)
            {
                continue;
            }
            // The shared mesh is copied per batch so that setting this batch's surface material
            // does not change _hexMesh or the other batches.
            if (_hexMesh.Duplicate() is not ArrayMesh batchMesh)
            {
                continue;
            }
            batchMesh.SurfaceSetMaterial(0, key.Material);
            // A second surface, if the mesh has one, always gets the dirt material, matching the
            // fallback path.
            if (batchMesh.GetSurfaceCount() > 1)
            {
                batchMesh.SurfaceSetMaterial(1, _dirtMaterial);
            }
            var multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = false,
                UseCustomData = true,
                Mesh = batchMesh,
                InstanceCount = instances.Count,
                VisibleInstanceCount = instances.Count,
            };
            for (int i = 0; i < instances.Count; i++)
            {
                multimesh.SetInstanceTransform(i, instances[i].Transform);
                // The four hash values from CreateTerrainVariation travel as per-instance custom
                // data for the material to read.
                multimesh.SetInstanceCustomData(i, instances[i].Variation);
            }
            var instance = new MultiMeshInstance3D
            {
                Name = $"TerrainBatch_{key.ChunkQ}_{key.ChunkR}_{batchNumber++}",
                Multimesh = multimesh,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(instance);
            _tiles.Add(instance);
        }
        _pendingTerrainBatches.Clear();
    }
    public static float GetTerrainElevation(TerrainType terrain)
    {
        // Only the ocean needs its own local elevation constant because
        // it is the only terrain mesh that is rendered below the shared
        // coastline/background plane.
        if (terrain == TerrainType.Water)
        {
            return -0.1f;
        }

        return 0.0f;
    }

    void ApplyTerrainMaterials(Node3D tile, TerrainType terrain, HexCoordinate coordinate)
    {
        // Uses the first MeshInstance3D found depth-first; a scene without one is reported and
        // left with its own materials.
        MeshInstance3D instance = FindMeshInstance(tile);
        if (instance == null)
        {
            GD.PrintErr($"No MeshInstance3D found in {tile.Name}");
            return;
        }
        instance.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
        instance.SetSurfaceOverrideMaterial(0, GetTerrainMaterial(terrain, coordinate));
        if (instance.Mesh.GetSurfaceCount() > 1)
            instance.SetSurfaceOverrideMaterial(1, _dirtMaterial);
    }

    /// <summary>
    /// Picks a terrain's material deterministically: one choice is returned as is; otherwise the
    /// seeded coordinate hash, modulo the count, selects one. The terrain must have an entry with
    /// at least one material.
    /// </summary>
    Material GetTerrainMaterial(TerrainType terrain, HexCoordinate coordinate)
    {
        Material[] choices = _terrainMaterials[terrain];
        if (choices.Length == 1)
        {
            return choices[0];
        }

        // The salt 104729 is also the one used for the alpha channel of CreateTerrainVariation, so
        // that channel comes from the same hash as this choice.
        uint hash = StableVisualHash(
            coordinate,
            _terrainVisualSeed,
            104729);
        return choices[(int)(hash % (uint)choices.Length)];
    }

    Color CreateTerrainVariation(HexCoordinate coordinate)
    {
        // Four hashes of the same coordinate with different salts give four independent values in
        // 0..1, packed as RGBA.
        return new Color(
            HashUnit(StableVisualHash(
                coordinate,
                _terrainVisualSeed,
                48611)),
            HashUnit(StableVisualHash(
                coordinate,
                _terrainVisualSeed,
                64709)),
            HashUnit(StableVisualHash(
                coordinate,
                _terrainVisualSeed,
                79283)),
            HashUnit(StableVisualHash(
                coordinate,
                _terrainVisualSeed,
                104729)));
    }

    static float HashUnit(uint hash)
    {
        // Keeps only the low 24 bits, which a float holds exactly, and scales them to 0..1
        // inclusive: 0x00FFFFFF gives 1.0, and 0x01000000 gives 0.
        return (hash & 0x00FFFFFF) / 16777215.0f;
    }

    /// <summary>
    /// Depth-first search that checks the node itself before its children and returns the first
    /// match in child order, or null.
    /// </summary>
    static MeshInstance3D FindMeshInstance(Node node)
    {
        if (node is MeshInstance3D mi)
            return mi;

        foreach (Node child in node.GetChildren())
        {
            if (child == null) continue;

            Node safeChild = child;
            MeshInstance3D found = FindMeshInstance(safeChild);
            if (found != null)
                return found;
        }

        return null;
    }
    static ShaderMaterial CreateWoodSurfaceMaterial()
    {
        // Procedural walnut planks. The pattern is computed from world-space XZ, so it runs on
        // across mesh boundaries, with planks 7.5 units wide along Z. Each plank's tone is hashed
        // from its index. The seams darken where the distance to a plank edge falls below 0.045,
        // and roughness is clamped to 0.62..0.92.
        var shader = new Shader
        {
            Code = """
            shader_type spatial;
            varying vec3 world_position;

            float hash21(vec2 p) {
            	p = fract(p * vec2(123.34, 456.21));
            	p += dot(p, p + 45.32);
            	return fract(p.x * p.y);
            }

            float noise21(vec2 p) {
            	vec2 cell = floor(p);
            	vec2 f = fract(p);
            	f = f * f * (3.0 - 2.0 * f);
            	return mix(
            		mix(
            			hash21(cell),
            			hash21(cell + vec2(1.0, 0.0)),
            			f.x),
            		mix(
            			hash21(cell + vec2(0.0, 1.0)),
            			hash21(cell + vec2(1.0, 1.0)),
            			f.x),
            		f.y);
            }

            float fbm(vec2 p) {
            	float value = 0.0;
            	float amplitude = 0.5;
            	for (int octave = 0; octave < 4; octave++) {
            		value += noise21(p) * amplitude;
            		p = p * 2.03 + vec2(17.1, 9.2);
            		amplitude *= 0.5;
            	}
            	return value;
            }

            void vertex() {
            	world_position = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
            }

            void fragment() {
            	vec2 p = world_position.xz;
            	const float plank_width = 7.5;
            	float plank_index = floor(p.y / plank_width);
            	float across_plank = fract(p.y / plank_width);
            	float plank_tone = hash21(
            		vec2(plank_index, plank_index * 0.37));

            	// Long grain follows the plank, with broad knots and
            	// enough lateral wander to avoid a striped appearance.
            	float warp = fbm(vec2(
            		p.x * 0.026,
            		p.y * 0.115 + plank_index * 0.71));
            	float knot_field = fbm(vec2(
            		p.x * 0.055 + plank_index * 1.9,
            		p.y * 0.19));
            	float grain_phase =
            		p.y * 0.92 +
            		warp * 5.4 +
            		sin(p.x * 0.072 + knot_field * 4.0) * 1.35;
            	float broad_grain =
            		0.5 + 0.5 * sin(grain_phase * 3.15);
            	broad_grain = pow(broad_grain, 2.2);
            	float fine_grain =
            		0.5 + 0.5 * sin(
            			grain_phase * 10.7 +
            			noise21(p * vec2(0.31, 1.8)) * 2.6);
            	float pores = noise21(
            		p * vec2(1.7, 5.8) +
            		vec2(plank_index * 3.1, 0.0));

            	vec3 walnut_dark = vec3(0.055, 0.026, 0.012);
            	vec3 walnut_mid = vec3(0.135, 0.067, 0.029);
            	vec3 walnut_light = vec3(0.220, 0.116, 0.050);
            	vec3 colour = mix(
            		walnut_dark,
            		walnut_mid,
            		0.58 + plank_tone * 0.27);
            	colour = mix(
            		colour,
            		walnut_light,
            		broad_grain * 0.34);
            	colour += (fine_grain - 0.5) * 0.012;
            	colour -= max(0.0, pores - 0.78) * 0.035;

            	// A restrained shadow line separates real planks without
            	// turning the table into a floorboard grid.
            	float edge_distance =
            		min(across_plank, 1.0 - across_plank);
            	float join = 1.0 - smoothstep(
            		0.012,
            		0.045,
            		edge_distance);
            	colour = mix(colour, walnut_dark * 0.65, join * 0.48);

            	ALBEDO = colour;
            	ROUGHNESS = clamp(
            		0.72 +
            		(pores - 0.5) * 0.11 +
            		join * 0.16,
            		0.62,
            		0.92);
            	METALLIC = 0.0;
            	SPECULAR = 0.28;
            }
            """
        };

        return new ShaderMaterial
        {
            Shader = shader,
        };
    }

    static ShaderMaterial CreateHiddenTerritoryFogMaterial()
    {
        // Unshaded, double-sided, alpha-blended grey clouds. Domain-warped gradient noise is
        // scrolled by TIME, so the fog moves. How opaque it is at each point comes only from the
        // vertex colour alpha.
        var shader = new Shader
        {
            Code = """
shader_type spatial;
render_mode unshaded, cull_disabled, blend_mix, depth_draw_always;

varying vec3 world_position;

vec2 hash22(vec2 p) {
	vec3 p3 = fract(vec3(p.xyx) * vec3(0.1031, 0.1030, 0.0973));
	p3 += dot(p3, p3.yzx + 33.33);
	return fract((p3.xx + p3.yz) * p3.zy) * 2.0 - 1.0;
}

float noise21(vec2 p) {
	vec2 cell = floor(p);
	vec2 f = fract(p);
	vec2 blend = f * f * f * (f * (f * 6.0 - 15.0) + 10.0);
	float n00 = dot(hash22(cell), f);
	float n10 = dot(hash22(cell + vec2(1.0, 0.0)), f - vec2(1.0, 0.0));
	float n01 = dot(hash22(cell + vec2(0.0, 1.0)), f - vec2(0.0, 1.0));
	float n11 = dot(hash22(cell + vec2(1.0, 1.0)), f - vec2(1.0, 1.0));
	return 0.5 + 0.5 * mix(mix(n00, n10, blend.x), mix(n01, n11, blend.x), blend.y);
}

float fbm(vec2 p) {
	float value = 0.0;
	float amplitude = 0.52;
	mat2 rotation = mat2(vec2(0.80, -0.60), vec2(0.60, 0.80));
	for (int octave = 0; octave < 5; octave++) {
		value += noise21(p) * amplitude;
		p = rotation * p * 2.03 + vec2(17.7, 9.2);
		amplitude *= 0.49;
	}
	return value;
}

void vertex() {
	world_position = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}

void fragment() {
	vec2 position = world_position.xz;
	vec2 slow_drift = vec2(TIME * 0.010, -TIME * 0.006);
	vec2 high_drift = vec2(-TIME * 0.017, TIME * 0.012);
	vec2 warp = vec2(
		fbm(position * 0.026 + slow_drift * 0.35),
		fbm(position * 0.026 + vec2(7.3, 2.8) - slow_drift * 0.27));
	vec2 warped_position = position + (warp - vec2(0.5)) * 13.0;
	float broad = fbm(warped_position * 0.030 + slow_drift * 0.42);
	float rolling = fbm(warped_position * 0.068 + slow_drift);
	float wisps = fbm(warped_position * 0.145 + high_drift);
	float cloud = clamp(broad * 0.48 + rolling * 0.39 + wisps * 0.13, 0.0, 1.0);
	float banks = smoothstep(0.38, 0.78, rolling + (broad - 0.5) * 0.34);
	float highlights = smoothstep(0.66, 0.91, wisps + rolling * 0.18);

	vec3 shadow_colour = vec3(0.22, 0.27, 0.28);
	vec3 fog_colour = vec3(0.49, 0.55, 0.55);
	vec3 light_colour = vec3(0.73, 0.78, 0.77);
	vec3 colour = mix(shadow_colour, fog_colour, smoothstep(0.31, 0.75, cloud));
	colour = mix(colour, light_colour, banks * 0.42 + highlights * 0.16);
	ALBEDO = colour;
	ALPHA = clamp(COLOR.a, 0.0, 1.0);
}
"""
        };

        return new ShaderMaterial
        {
            Shader = shader,
        };
    }

    /// <summary>
    /// Builds a single mesh of hexagonal fans over every hidden hex and every visible hex that
    /// borders one, with per-vertex alpha from FogOpacity. It is tracked in _boundaryInstances
    /// rather than _tiles.
    /// </summary>
    void RenderHiddenTerritoryFog(World.World world)
    {
        List<Hex> hiddenHexes = world.Hexes.Values
            .Where(hex => hex.IsScenarioHidden)
            .ToList();
        if (hiddenHexes.Count == 0)
        {
            return;
        }

        var hiddenCoordinates = hiddenHexes
            .Select(hex => hex.Coordinate)
            .ToHashSet();
        // The frontier is the set of visible hexes with at least one hidden neighbour; fog fades
        // out across them so the edge is soft.
        List<Hex> visibleFrontier = world.Hexes.Values
            .Where(hex =>
                !hex.IsScenarioHidden &&
                HexCoordinate.GetNeighbours(hex.Coordinate)
                    .Any(hiddenCoordinates.Contains))
            .ToList();
        List<Vector3> hiddenCentres = hiddenHexes
            .Select(hex => HexGeometry.Centre(hex.Coordinate))
            .ToList();
        List<Vector3> visibleFrontierCentres = visibleFrontier
            .Select(hex => HexGeometry.Centre(hex.Coordinate))
            .ToList();

        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        foreach ((Hex hex, bool isHidden) in hiddenHexes
            .Select(hex => (hex, true))
            .Concat(visibleFrontier.Select(hex => (hex, false))))
        {
            Vector3 centre = HexGeometry.Centre(hex.Coordinate);
            // Lifts the fog to a fixed height of 0.28 so it sits above the ground tiles, which are
            // at 0 or below.
            centre.Y = 0.28f;
            float centreOpacity = FogOpacity(
                centre,
                isHidden,
                hiddenCentres,
                visibleFrontierCentres);
            // Six triangles fan out from the centre to corners one unit away at 0°, 60° … 300°.
            // Neighbouring fans place their corners at the same positions and so get the same
            // opacity there.
            for (int i = 0; i < 6; i++)
            {
                float angle = Mathf.DegToRad(i * 60.0f);
                float nextAngle = Mathf.DegToRad((i + 1) * 60.0f);
                Vector3 a = centre + new Vector3(
                    Mathf.Cos(angle),
                    0.0f,
                    Mathf.Sin(angle));
                Vector3 b = centre + new Vector3(
                    Mathf.Cos(nextAngle),
                    0.0f,
                    Mathf.Sin(nextAngle));

                // Vertex colour controls coverage. The shader supplies
                // its moving grey cloud structure independently here.
                float aOpacity = FogOpacity(
                    a,
                    isHidden,
                    hiddenCentres,
                    visibleFrontierCentres);
                float bOpacity = FogOpacity(
                    b,
                    isHidden,
                    hiddenCentres,
                    visibleFrontierCentres);
                tool.SetColor(new Color(1, 1, 1, centreOpacity));
                tool.SetNormal(Vector3.Up);
                tool.AddVertex(centre);
                tool.SetColor(new Color(1, 1, 1, bOpacity));
                tool.SetNormal(Vector3.Up);
                tool.AddVertex(b);
                tool.SetColor(new Color(1, 1, 1, aOpacity));
                tool.SetNormal(Vector3.Up);
                tool.AddVertex(a);
            }
        }

        // Nothing was added if there are no hidden hexes, but that case already returned early;
        // the check also guards an empty commit.
        ArrayMesh mesh = tool.Commit();
        if (mesh == null || mesh.GetSurfaceCount() == 0)
        {
            return;
        }
        var instance = new MeshInstance3D
        {
            Name = "UnsurveyedTerritoryFog",
            Mesh = mesh,
            MaterialOverride = _hiddenTerritoryFogMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(instance);
        _boundaryInstances.Add(instance);
    }

    /// <summary>
    /// Opacity uses XZ distance to the nearest centre of the opposite group: hidden points measure
    /// from frontier centres, and frontier points measure from hidden centres. With no such
    /// centres, hidden points are fully opaque and frontier points are clear.
    /// </summary>
    static float FogOpacity(
        Vector3 position,
        bool isHidden,
        IReadOnlyList<Vector3> hiddenCentres,
        IReadOnlyList<Vector3> visibleFrontierCentres)
    {
        IReadOnlyList<Vector3> sourceCentres = isHidden
            ? visibleFrontierCentres
            : hiddenCentres;
        if (sourceCentres.Count == 0)
        {
            return isHidden ? 1.0f : 0.0f;
        }

        // The square root is taken once, after the minimum squared length, which orders points the
        // same as the distances themselves.
        float nearestDistance = Mathf.Sqrt(sourceCentres
            .Min(centre =>
                new Vector2(
                    position.X - centre.X,
                    position.Z - centre.Z).LengthSquared()));
        if (!isHidden)
        {
            // Objects from played land already show through the
            // transparent centre of the fog. Do not stamp a second
            // translucent disc on top of them.
            return (1.0f - Mathf.SmoothStep(0.6f, 2.35f, nearestDistance))
                * 0.36f;
        }

        // Unsurveyed terrain is deliberately opaque. Distance from
        // the visible frontier only blends it into its outer edge.
        return Mathf.SmoothStep(0.55f, 4.45f, nearestDistance);
    }

    public void SetSurroundingsMode(MapSurroundingsMode mode)
    {
        // An unchanged mode returns at once, so a repeated call costs no rebuild.
        if (_surroundingsMode == mode) return;
        _surroundingsMode = mode;
        // Before the first Render the mode is only stored, and it takes effect on the next render.
        if (_lastWorld != null)
        {
            Render(_lastWorld, _lastExpansion);
            // Meadow details are rebuilt after the terrain, since Render does not rebuild them
            // itself.
            RenderMeadowDetails(_lastWorld);
        }
    }

    /// <summary>
    /// Matte, double-sided material in a single colour: culling is disabled so either face of a
    /// boundary surface shows.
    /// </summary>
    static StandardMaterial3D CreateBoundaryMaterial(Color colour)
    {
        return new StandardMaterial3D
        {
            AlbedoColor = colour,
            Roughness = 0.96f,
            Metallic = 0.0f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel,
        };
    }
}
