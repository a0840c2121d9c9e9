/*
 * Builds the 3D look of hill terrain for a World: one shaded surface mesh for each connected group
 * of hill hexes, plus instanced grass, stones, scrub, pines, sheep, footpaths and soft ground
 * patches. Render first frees the nodes from the last call and seeds the hill shader from the
 * world's generation seed. It then flood-fills hill regions, triangulates each one against a
 * shared TerrainHeightSampler, and collects detail transforms into lists that become one
 * MultiMeshInstance3D per kind. Each hex and each hill–plains boundary gets its own System.Random
 * seeded from the map seed and coordinates, so the same world gives the same layout.
 * UpdateVisualDetail shows or hides the detail batches by node name according to camera size.
 * _Ready must run before Render, because Render uses the materials and meshes that _Ready creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering
{
    public partial class HillTerrainRenderer : Node3D
    {
        /// <summary>
        /// Small lift added to every sampled terrain height used for the hill surface and its
        /// details, so they sit just above the sampled ground.
        /// </summary>
        private const float SurfaceOffset = 0.006f;
        /// <summary>
        /// Distance from a hex centre to each corner, as used by GetHexCorners to build the outline
        /// of each hex.
        /// </summary>
        private const float HexRadius = 1.0f;
        /// <summary>
        /// Camera sizes at or below this use tier 0, where every detail batch is shown.
        /// </summary>
        private const float FullUplandDetailCameraSize = 32.0f;
        /// <summary>
        /// Camera sizes above the full-detail limit and up to this value use tier 1. Anything
        /// larger uses tier 2.
        /// </summary>
        private const float MediumUplandDetailCameraSize = 62.0f;

        private readonly List<MeshInstance3D> _regionMeshes = new();
        private readonly List<MultiMeshInstance3D> _detailInstances = new();
        private ShaderMaterial _hillMaterial;
        private StandardMaterial3D _dryGrassMaterial;
        private StandardMaterial3D _darkGrassMaterial;
        private StandardMaterial3D _stoneMaterial;
        private StandardMaterial3D _scrubMaterial;
        private StandardMaterial3D _pineMaterial;
        private StandardMaterial3D _sheepMaterial;
        private StandardMaterial3D _footpathMaterial;
        private StandardMaterial3D _transitionGroundMaterial;
        private ArrayMesh _dryGrassMesh;
        private ArrayMesh _stoneMesh;
        private ArrayMesh _scrubMesh;
        private ArrayMesh _pineMesh;
        private ArrayMesh _sheepMesh;
        private ArrayMesh _footpathMesh;
        private ArrayMesh _transitionGroundMesh;
        /// <summary>
        /// Last camera size passed to UpdateVisualDetail. Render reuses it, so before any camera
        /// update the start value of 25 selects full detail.
        /// </summary>
        private float _uplandDetailCameraSize = 25.0f;
        /// <summary>
        /// -1 means no tier has been applied yet. AddDetailBatch resets it to -1 so that the next
        /// UpdateVisualDetail call sets visibility on newly added batches, even when the tier has
        /// not changed.
        /// </summary>
        private int _detailTier = -1;

        public override void _Ready()
        {
            _hillMaterial = CreateHillMaterial();
            _dryGrassMaterial = CreateDetailMaterial(new Color("#C4A252"));
            _darkGrassMaterial = CreateDetailMaterial(new Color("#6D7135"));
            _stoneMaterial = CreateDetailMaterial(new Color("#958572"));
            _scrubMaterial = CreateDetailMaterial(new Color("#797536"));
            _pineMaterial = CreateDetailMaterial(new Color("#344B35"));
            _sheepMaterial = CreateDetailMaterial(new Color("#E1D6BD"));
            _footpathMaterial = CreateFootpathMaterial();
            _transitionGroundMaterial = CreateTransitionGroundMaterial();
            _dryGrassMesh = CreateDryGrassMesh();
            _stoneMesh = CreateStoneMesh();
            _scrubMesh = CreateScrubMesh();
            _pineMesh = CreateUplandPineMesh();
            _sheepMesh = CreateSheepMesh();
            _footpathMesh = CreateFootpathMesh();
            // Transition ground reuses the footpath shape, a flat oval that fades at its edge. It
            // is a separate mesh instance drawn with its own material.
            _transitionGroundMesh = CreateFootpathMesh();
        }

        /// <summary>
        /// Rebuilds everything from scratch for the given world. It may be called again for a new
        /// world, because Clear removes the earlier nodes first.
        /// </summary>
        public void Render(World.World world)
        {
            Clear();
            // A world without a generation seed is treated as seed 0, which leaves the shader
            // offset at its default (23, 67).
            ConfigureHillMaterial(world.GenerationSeed ?? 0);

            // One sampler serves both the region meshes and the detail placement, so details are
            // placed on the same heights the surface was built from.
            var sampler = new TerrainHeightSampler(world);
            var regions = FindConnectedHillRegions(world);
            int regionIndex = 0;

            foreach (var region in regions)
            {
                var mesh = BuildRegionMesh(world, region, sampler);
                // BuildRegionMesh returns an ArrayMesh with no surfaces when it produced no
                // triangles. Such regions get no node and do not use up a region index in the node
                // names.
                if (mesh.GetSurfaceCount() == 0)
                {
                    continue;
                }

                var regionMeshInstance = new MeshInstance3D
                {
                    Name = $"HillRegion_{regionIndex++}",
                    Mesh = mesh,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.On
                };
                // Surface 0 is the only surface SurfaceTool.Commit produces here, so the hill
                // shader covers the whole region.
                regionMeshInstance.SetSurfaceOverrideMaterial(0, _hillMaterial);
                AddChild(regionMeshInstance);
                _regionMeshes.Add(regionMeshInstance);
            }

            RenderUplandDetails(world, sampler);
            // The detail batches were just added, which reset _detailTier to -1. Calling this with
            // the stored camera size therefore always applies visibility to the new batches.
            UpdateVisualDetail(_uplandDetailCameraSize);
            // The count printed includes any regions that were skipped for having no triangles.
            GD.Print($"Rendered {regions.Count} connected hill regions.");
        }

        /// <summary>
        /// Maps the camera size to a tier and changes visibility only when the tier changes. For
        /// example, 40 gives tier 1: every batch except HillFootpaths and HillDarkGrass is shown.
        /// 80 gives tier 2: only HillPastureTransitionGround and HillPines stay visible.
        /// </summary>
        public void UpdateVisualDetail(float cameraSize)
        {
            _uplandDetailCameraSize = cameraSize;
            int tier = cameraSize <= FullUplandDetailCameraSize ? 0
                : cameraSize <= MediumUplandDetailCameraSize ? 1
                : 2;
            if (_detailTier == tier)
            {
                return;
            }
            _detailTier = tier;
            foreach (var detail in _detailInstances)
            {
                // Nodes already freed elsewhere are skipped rather than touched.
                if (!GodotObject.IsInstanceValid(detail))
                {
                    continue;
                }
                // Visibility is keyed on the node names given in RenderUplandDetails, so renaming
                // a batch there changes which tiers show it.
                string name = detail.Name.ToString();
                detail.Visible = cameraSize <= FullUplandDetailCameraSize
                    || (cameraSize <= MediumUplandDetailCameraSize
                        && name != "HillFootpaths" && name != "HillDarkGrass")
                    || (cameraSize > MediumUplandDetailCameraSize
                        && (name == "HillPastureTransitionGround" || name == "HillPines"));
            }
        }

        /// <summary>
        /// Builds a two-sided surface shader that colours hills with layered value noise sampled at
        /// the mesh UVs. AddVertex sets those UVs to world X and Z, so the pattern runs on without
        /// seams across hexes and regions. A broad noise field, nudged by a finer "broken" field,
        /// blends in the golden colour. A third field adds heath, which is weakened wherever golden
        /// is strong. Roughness varies slightly with the broken field and is clamped to 0.90–0.97.
        /// </summary>
        private static ShaderMaterial CreateHillMaterial()
        {
            var shader = new Shader
            {
                Code = """
shader_type spatial;
render_mode cull_disabled, diffuse_burley, specular_schlick_ggx;

uniform vec4 base_colour : source_color;
uniform vec4 golden_colour : source_color;
uniform vec4 heath_colour : source_color;
uniform vec2 seed_offset = vec2(23.0, 67.0);

float hash21(vec2 point) {
	return fract(
		sin(dot(point, vec2(127.1, 311.7))) *
		43758.5453);
}

float smooth_noise(vec2 point) {
	vec2 cell = floor(point);
	vec2 local = fract(point);
	local = local * local * (3.0 - 2.0 * local);
	return mix(
		mix(
			hash21(cell),
			hash21(cell + vec2(1.0, 0.0)),
			local.x),
		mix(
			hash21(cell + vec2(0.0, 1.0)),
			hash21(cell + vec2(1.0, 1.0)),
			local.x),
		local.y);
}

float soft_fbm(vec2 point) {
	float value = 0.0;
	float amplitude = 0.58;
	for (int octave = 0; octave < 3; octave++) {
		value += smooth_noise(point) * amplitude;
		point =
			mat2(vec2(0.84, -0.54), vec2(0.54, 0.84)) *
			point * 1.91 + vec2(11.3, 7.7);
		amplitude *= 0.45;
	}
	return value;
}

void fragment() {
	vec2 point = UV + seed_offset;
	float broad = soft_fbm(point * 0.17);
	float broken = soft_fbm(point * 0.43 + vec2(31.7, 12.1));
	float golden = smoothstep(
		0.57,
		0.79,
		broad + (broken - 0.5) * 0.11);
	float heath = smoothstep(
		0.65,
		0.84,
		soft_fbm(point * 0.31 + vec2(8.9, 43.2))) *
		(1.0 - golden * 0.66);

	vec3 colour = base_colour.rgb *
		(0.988 + broad * 0.024);
	colour = mix(colour, golden_colour.rgb, golden * 0.48);
	colour = mix(colour, heath_colour.rgb, heath * 0.42);
	ALBEDO = colour;
	ROUGHNESS = clamp(
		0.93 + (broken - 0.5) * 0.025,
		0.90,
		0.97);
	METALLIC = 0.0;
}
"""
            };
            var material = new ShaderMaterial
            {
                Shader = shader
            };
            // The base colour comes from the shared map palette, so hills match the colour used
            // for hills elsewhere on the map.
            material.SetShaderParameter("base_colour", MapVisualPalette.Hills);
            material.SetShaderParameter("golden_colour", new Color("#C19B4D"));
            material.SetShaderParameter("heath_colour", new Color("#946C3E"));
            return material;
        }

        /// <summary>
        /// Turns the map seed into a shader offset so that different maps show different noise
        /// patterns. The low 16 bits shift X and the high 16 bits shift Y, each by at most
        /// 65535/257 = 255. Seed 0 gives (23, 67), the shader default. Seed 65537 gives about
        /// (23.0039, 67.0039). Seed -1 wraps to 0xFFFFFFFF and gives (278, 322).
        /// </summary>
        private void ConfigureHillMaterial(int mapSeed)
        {
            uint seed = unchecked((uint)mapSeed);
            float offsetX = 23.0f + (seed & 0xffff) / 257.0f;
            float offsetY = 67.0f + (seed >> 16) / 257.0f;
            _hillMaterial.SetShaderParameter("seed_offset", new Vector2(
                offsetX,
                offsetY));
        }

        /// <summary>
        /// Shared settings for the solid detail meshes. Culling is disabled because the pine, stone
        /// and scrub shapes are open cones with no base, and their inner faces would otherwise
        /// vanish.
        /// </summary>
        private static StandardMaterial3D CreateDetailMaterial(Color colour)
        {
            return new StandardMaterial3D
            {
                AlbedoColor = colour,
                Roughness = 0.96f,
                Metallic = 0.0f,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel
            };
        }

        /// <summary>
        /// CreateFootpathMesh gives vertices white RGB with an alpha of 0.34 at the core and 0 at
        /// the rim. With vertex colour used as albedo, the tint comes from AlbedoColor and the fade
        /// comes from the vertex alpha, which only shows because alpha transparency is enabled.
        /// </summary>
        private static StandardMaterial3D CreateFootpathMaterial()
        {
            return new StandardMaterial3D
            {
                AlbedoColor = new Color("#B68B50"),
                VertexColorUseAsAlbedo = true,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                Roughness = 0.98f,
                Metallic = 0.0f,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
            };
        }

        /// <summary>
        /// Same fading setup as the footpath material, with a different tint. It is applied to the
        /// soft patches placed where hills meet plains.
        /// </summary>
        private static StandardMaterial3D CreateTransitionGroundMaterial()
        {
            return new StandardMaterial3D
            {
                AlbedoColor = new Color("#A99D4E"),
                VertexColorUseAsAlbedo = true,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                Roughness = 0.98f,
                Metallic = 0.0f,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
            };
        }

        /// <summary>
        /// Places detail instances on each eligible hill hex, then along hill–plains boundaries,
        /// and finally creates one instanced batch per detail kind.
        /// </summary>
        private void RenderUplandDetails(World.World world, TerrainHeightSampler sampler)
        {
            // Both end hexes of any edge that carries a track, river, structure or queued or
            // ongoing construction are left free of interior details.
            var infrastructureHexes = world.Edges
                .Where(IsInfrastructureEdge)
                .SelectMany(edge => new[] { edge.A, edge.B })
                .ToHashSet();
            var dryGrass = new List<Transform3D>();
            var darkGrass = new List<Transform3D>();
            var stones = new List<Transform3D>();
            var scrub = new List<Transform3D>();
            var pines = new List<Transform3D>();
            var sheep = new List<Transform3D>();
            var footpaths = new List<Transform3D>();
            var transitionGround = new List<Transform3D>();
            int mapSeed = world.GenerationSeed ?? 0;

            foreach (var hex in world.Hexes.Values)
            {
                if (hex.Terrain != TerrainType.Hills ||
                    hex.IsContext ||
                    hex.IsScenarioHidden ||
                    hex.City != null ||
                    infrastructureHexes.Contains(hex.Coordinate))
                {
                    continue;
                }

                // Each hex has its own generator. The order and number of draws below fix that
                // hex's layout, so adding or reordering a draw changes that hex's layout but not
                // the layout of other hexes.
                var random = CreateDetailRandom(hex.Coordinate, mapSeed);
                var hexCentre = HexGeometry.Centre(hex.Coordinate);

                // The composition roll must stay the first draw from the generator, because
                // ChooseUplandComposition relies on it being a uniform value in [0, 1).
                var composition = ChooseUplandComposition(random.NextDouble());
                switch (composition)
                {
                    // The radius argument is the furthest an item may land from the hex centre. It
                    // is followed by the scale range and a small extra height lift (smaller for
                    // stones).
                    case UplandComposition.OpenHeath:
                        darkGrass.Add(CreateDetailTransform(
                            hexCentre, sampler, random, 0.55f, 0.84f, 1.12f, 0.004f));
                        if (random.NextDouble() < 0.58)
                        {
                            scrub.Add(CreateDetailTransform(
                                hexCentre, sampler, random, 0.53f, 0.78f, 1.10f, 0.004f));
                        }
                        if (random.NextDouble() < 0.30)
                        {
                            dryGrass.Add(CreateDetailTransform(
                                hexCentre, sampler, random, 0.55f, 0.78f, 1.06f, 0.004f));
                        }
                        break;

                    case UplandComposition.RockyRise:
                        // Stones are grouped into one cluster: the cluster centre lies within 0.34
                        // of the hex centre and each stone within 0.13 of that, so a stone is at
                        // most 0.47 from the centre. Next(2, 5) gives 2 to 4 stones.
                        var stoneCentre = RandomInsideRadius(random, 0.34f);
                        int stoneCount = random.Next(2, 5);
                        for (int index = 0; index < stoneCount; index++)
                        {
                            var cluster = stoneCentre + RandomInsideRadius(random, 0.13f);
                            stones.Add(CreateDetailTransformAtLocal(
                                hexCentre, sampler, random, cluster, 0.72f, 1.12f, 0.003f));
                        }
                        if (random.NextDouble() < 0.54)
                        {
                            scrub.Add(CreateDetailTransform(
                                hexCentre, sampler, random, 0.50f, 0.76f, 1.05f, 0.004f));
                        }
                        break;

                    case UplandComposition.PineShoulder:
                        pines.Add(CreateDetailTransform(
                            hexCentre, sampler, random, 0.40f, 0.84f, 1.08f, 0.004f));
                        darkGrass.Add(CreateDetailTransform(
                            hexCentre, sampler, random, 0.52f, 0.82f, 1.08f, 0.004f));
                        if (random.NextDouble() < 0.38)
                        {
                            stones.Add(CreateDetailTransform(
                                hexCentre, sampler, random, 0.49f, 0.72f, 1.02f, 0.003f));
                        }
                        break;

                    // Always adds two sheep, one stone and one dry-grass tuft. A footpath is added
                    // first with a 42% chance.
                    case UplandComposition.UplandFlock:
                        if (random.NextDouble() < 0.42)
                        {
                            AddFootpath(footpaths, hexCentre, sampler, random);
                        }
                        for (int index = 0; index < 2; index++)
                        {
                            sheep.Add(CreateDetailTransform(
                                hexCentre, sampler, random, 0.40f, 0.72f, 0.92f, 0.004f));
                        }
                        stones.Add(CreateDetailTransform(
                            hexCentre, sampler, random, 0.44f, 0.70f, 0.96f, 0.003f));
                        dryGrass.Add(CreateDetailTransform(
                            hexCentre, sampler, random, 0.50f, 0.74f, 1.00f, 0.004f));
                        break;

                    // RoughMoor takes the remaining rolls. Next(1, 3) gives one or two dry-grass
                    // tufts, then one scrub, and a stone 34% of the time.
                    default:
                        int tussockCount = random.Next(1, 3);
                        for (int index = 0; index < tussockCount; index++)
                        {
                            dryGrass.Add(CreateDetailTransform(
                                hexCentre, sampler, random, 0.57f, 0.82f, 1.14f, 0.004f));
                        }
                        scrub.Add(CreateDetailTransform(
                            hexCentre, sampler, random, 0.53f, 0.78f, 1.12f, 0.004f));
                        if (random.NextDouble() < 0.34)
                        {
                            stones.Add(CreateDetailTransform(
                                hexCentre, sampler, random, 0.52f, 0.72f, 1.04f, 0.003f));
                        }
                        break;
                }
            }

            // Boundary details are added to the same lists, so this call must come before the
            // batches below are built.
            RenderHillTransitions(
                world,
                sampler,
                mapSeed,
                dryGrass,
                stones,
                scrub,
                transitionGround);

            AddDetailBatch("HillPastureTransitionGround", _transitionGroundMesh, _transitionGroundMaterial, transitionGround);
            AddDetailBatch("HillDryGrass", _dryGrassMesh, _dryGrassMaterial, dryGrass);
            // Dark grass reuses the dry-grass mesh and differs only in its material.
            AddDetailBatch("HillDarkGrass", _dryGrassMesh, _darkGrassMaterial, darkGrass);
            AddDetailBatch("HillStones", _stoneMesh, _stoneMaterial, stones);
            AddDetailBatch("HillScrub", _scrubMesh, _scrubMaterial, scrub);
            AddDetailBatch("HillPines", _pineMesh, _pineMaterial, pines);
            AddDetailBatch("HillSheep", _sheepMesh, _sheepMaterial, sheep);
            AddDetailBatch("HillFootpaths", _footpathMesh, _footpathMaterial, footpaths);
        }

        private enum UplandComposition
        {
            OpenHeath,
            RockyRise,
            PineShoulder,
            UplandFlock,
            RoughMoor
        }

        /// <summary>
        /// Expects a roll in [0, 1). The thresholds give roughly 34% OpenHeath, 25% RockyRise, 14%
        /// PineShoulder, 11% UplandFlock and 16% RoughMoor. For example, a roll of 0.60 falls past
        /// 0.59 and gives PineShoulder.
        /// </summary>
        private static UplandComposition ChooseUplandComposition(double roll)
        {
            return roll switch
            {
                < 0.34 => UplandComposition.OpenHeath,
                < 0.59 => UplandComposition.RockyRise,
                < 0.73 => UplandComposition.PineShoulder,
                < 0.84 => UplandComposition.UplandFlock,
                _ => UplandComposition.RoughMoor
            };
        }

        /// <summary>
        /// For every visible, non-context hill hex without a city, it looks at each plains
        /// neighbour with the same restrictions. With a 52% chance per pair, it dresses the shared
        /// boundary with one ground patch, one grass tuft, one scrub and one or two stones. Unlike
        /// the interior pass, only the edge between the pair is checked for infrastructure, not the
        /// hill's other edges.
        /// </summary>
        private static void RenderHillTransitions(
            World.World world,
            TerrainHeightSampler sampler,
            int mapSeed,
            ICollection<Transform3D> dryGrass,
            ICollection<Transform3D> stones,
            ICollection<Transform3D> scrub,
            ICollection<Transform3D> transitionGround)
        {
            foreach (var hill in world.Hexes.Values)
            {
                if (hill.Terrain != TerrainType.Hills ||
                    hill.IsScenarioHidden ||
                    hill.IsContext ||
                    hill.City != null)
                {
                    continue;
                }

                foreach (var neighbourCoordinate in HexCoordinate.GetNeighbours(hill.Coordinate))
                {
                    if (!world.Hexes.TryGetValue(neighbourCoordinate, out var pasture) ||
                        pasture.Terrain != TerrainType.Plains ||
                        pasture.IsScenarioHidden ||
                        pasture.IsContext ||
                        pasture.City != null)
                    {
                        continue;
                    }

                    // GetEdge can return null when no edge record exists. A temporary MapEdge is
                    // then built only to look up the shared boundary line.
                    var edge = world.GetEdge(hill.Coordinate, neighbourCoordinate);
                    if (edge != null && IsInfrastructureEdge(edge))
                    {
                        continue;
                    }

                    if (!HexGeometry.TryGetSharedBoundary(
                            edge ?? new MapEdge(hill.Coordinate, neighbourCoordinate),
                            out var first,
                            out var second))
                    {
                        continue;
                    }

                    // Seeded from the ordered pair (hill, pasture) plus a fixed salt, so each
                    // boundary gets its own repeatable generator, separate from the per-hex one.
                    var random = CreateBoundaryRandom(
                        hill.Coordinate,
                        neighbourCoordinate,
                        mapSeed,
                        53887);
                    if (random.NextDouble() >= 0.52)
                    {
                        continue;
                    }

                    // The inward vector runs from the boundary midpoint toward the hill centre,
                    // flattened onto the ground. Pairs where it is almost zero are skipped to
                    // avoid normalising a degenerate vector.
                    var midpoint = (first + second) * 0.5f;
                    var inward = HexGeometry.Centre(hill.Coordinate) - midpoint;
                    inward.Y = 0.0f;
                    if (inward.LengthSquared() < 0.001f)
                    {
                        continue;
                    }
                    inward = inward.Normalized();
                    var boundary = second - first;
                    boundary.Y = 0.0f;
                    boundary = boundary.Normalized();
                    // The anchor point is kept to the middle 60% of the boundary, away from its
                    // corners.
                    float boundaryDistance = Mathf.Lerp(
                        0.2f,
                        0.8f,
                        (float)random.NextDouble());
                    var boundaryPoint = first.Lerp(second, boundaryDistance);
                    float boundaryRotation = Mathf.Atan2(boundary.Z, boundary.X);
                    // Subtracting inward pushes the patch onto the plains side, 0.13–0.22 from the
                    // boundary. Its height is fixed just above the 0.126 rim height that the hill
                    // mesh uses at region borders, instead of being sampled.
                    var patchLocalPosition = boundaryPoint -
                        inward * Mathf.Lerp(0.13f, 0.22f, (float)random.NextDouble());
                    patchLocalPosition.Y = 0.127f;
                    transitionGround.Add(CreateTransitionPatchTransform(
                        patchLocalPosition,
                        boundaryRotation,
                        random));

                    // Grass lands 0.21–0.31 into the plains hex and scrub 0.05–0.13 into it, each
                    // with a small sideways jitter along the boundary. Both sit at a fixed height
                    // of 0.13.
                    var grassPosition = boundaryPoint -
                        inward * Mathf.Lerp(0.21f, 0.31f, (float)random.NextDouble()) +
                        boundary * Mathf.Lerp(-0.10f, 0.10f, (float)random.NextDouble());
                    grassPosition.Y = 0.13f;
                    dryGrass.Add(CreateWorldDetailTransform(
                        grassPosition,
                        random,
                        0.70f,
                        0.98f));

                    var scrubPosition = boundaryPoint -
                        inward * Mathf.Lerp(0.05f, 0.13f, (float)random.NextDouble()) +
                        boundary * Mathf.Lerp(-0.09f, 0.09f, (float)random.NextDouble());
                    scrubPosition.Y = 0.13f;
                    scrub.Add(CreateWorldDetailTransform(
                        scrubPosition,
                        random,
                        0.70f,
                        0.98f));

                    // Stones are the one item pushed the other way, 0.10–0.22 into the hill hex.
                    // Their height is sampled from the terrain because the hill surface rises
                    // there.
                    int stoneCount = random.NextDouble() < 0.32 ? 2 : 1;
                    for (int index = 0; index < stoneCount; index++)
                    {
                        var position = boundaryPoint +
                            inward * Mathf.Lerp(0.10f, 0.22f, (float)random.NextDouble()) +
                            boundary * Mathf.Lerp(-0.11f, 0.11f, (float)random.NextDouble());
                        position.Y = sampler.GetHeight(position) + SurfaceOffset + 0.003f;
                        stones.Add(CreateWorldDetailTransform(
                            position,
                            random,
                            0.66f,
                            0.98f));
                    }
                }
            }
        }

        /// <summary>
        /// An edge counts as infrastructure if it has any of a track, construction in progress, a
        /// queued build, a river, or a track structure other than None.
        /// </summary>
        internal static bool IsInfrastructureEdge(MapEdge edge)
        {
            return edge.HasTrack ||
                edge.IsUnderConstruction ||
                edge.IsQueued ||
                edge.HasRiver ||
                edge.TrackStructure != TrackStructureType.None;
        }

        /// <summary>
        /// Mixes the map seed, a fixed constant and the hex coordinates with wrapping
        /// multiplication. For map seed 0 at Q=0, R=0, the steps give 92311, then 36647467, then
        /// 1664142511 after the 32-bit wrap.
        /// </summary>
        private static Random CreateDetailRandom(HexCoordinate coordinate, int mapSeed)
        {
            int seed = mapSeed;
            unchecked
            {
                seed = (seed * 397) ^ 92311;
                seed = (seed * 397) ^ (coordinate.Q * 73856093);
                seed = (seed * 397) ^ (coordinate.R * 19349663);
            }
            return new Random(seed);
        }

        /// <summary>
        /// Places one item at a random point in a disc around the hex centre. Taking the square
        /// root of the distance roll spreads points evenly over the disc's area instead of bunching
        /// them at the centre. It uses five draws, in this order: angle, distance, yaw, scale,
        /// aspect.
        /// </summary>
        private static Transform3D CreateDetailTransform(
            Vector3 hexCentre,
            TerrainHeightSampler sampler,
            Random random,
            float radius,
            float minimumScale,
            float maximumScale,
            float surfaceOffset)
        {
            float angle = (float)random.NextDouble() * Mathf.Tau;
            float distance = Mathf.Sqrt((float)random.NextDouble()) * radius;
            var position = hexCentre + new Vector3(
                Mathf.Cos(angle) * distance,
                0.0f,
                Mathf.Sin(angle) * distance);
            position.Y = sampler.GetHeight(position) + SurfaceOffset + surfaceOffset;
            float yaw = (float)random.NextDouble() * Mathf.Tau;
            float baseScale = Mathf.Lerp(minimumScale, maximumScale, (float)random.NextDouble());
            // The aspect stretches X and shrinks Z by the same factor, so the footprint area stays
            // near baseScale². With aspect 1.12 and scale 1, X becomes 1.12 and Z about 0.893.
            float aspect = Mathf.Lerp(0.88f, 1.12f, (float)random.NextDouble());
            var basis = new Basis(Vector3.Up, yaw)
                .Scaled(new Vector3(baseScale * aspect, baseScale, baseScale / aspect));
            return new Transform3D(basis, position);
        }

        /// <summary>
        /// Same as CreateDetailTransform, but the caller supplies the offset from the hex centre.
        /// Only three draws are used: yaw, scale and aspect.
        /// </summary>
        private static Transform3D CreateDetailTransformAtLocal(
            Vector3 hexCentre,
            TerrainHeightSampler sampler,
            Random random,
            Vector2 localPosition,
            float minimumScale,
            float maximumScale,
            float surfaceOffset)
        {
            var position = hexCentre + new Vector3(
                localPosition.X,
                0.0f,
                localPosition.Y);
            position.Y = sampler.GetHeight(position) + SurfaceOffset + surfaceOffset;
            float yaw = (float)random.NextDouble() * Mathf.Tau;
            float baseScale = Mathf.Lerp(
                minimumScale,
                maximumScale,
                (float)random.NextDouble());
            float aspect = Mathf.Lerp(0.88f, 1.12f, (float)random.NextDouble());
            var basis = new Basis(Vector3.Up, yaw)
                .Scaled(new Vector3(baseScale * aspect, baseScale, baseScale / aspect));
            return new Transform3D(basis, position);
        }

        /// <summary>
        /// The caller supplies the full position, including its height. Only the orientation and
        /// scale are randomised, using three draws.
        /// </summary>
        private static Transform3D CreateWorldDetailTransform(
            Vector3 position,
            Random random,
            float minimumScale,
            float maximumScale)
        {
            float yaw = (float)random.NextDouble() * Mathf.Tau;
            float baseScale = Mathf.Lerp(
                minimumScale,
                maximumScale,
                (float)random.NextDouble());
            float aspect = Mathf.Lerp(0.88f, 1.12f, (float)random.NextDouble());
            var basis = new Basis(Vector3.Up, yaw)
                .Scaled(new Vector3(baseScale * aspect, baseScale, baseScale / aspect));
            return new Transform3D(basis, position);
        }

        /// <summary>
        /// Stretches the footpath-shaped mesh into a wider patch, 2.5 times along X and 2.15 times
        /// along Z. It turns the patch to follow the boundary, within ±0.16 radians, so the patch
        /// lies roughly along the hex edge.
        /// </summary>
        private static Transform3D CreateTransitionPatchTransform(
            Vector3 position,
            float boundaryRotation,
            Random random)
        {
            float scale = Mathf.Lerp(0.88f, 1.12f, (float)random.NextDouble());
            float yaw = boundaryRotation +
                Mathf.Lerp(-0.16f, 0.16f, (float)random.NextDouble());
            var basis = new Basis(Vector3.Up, yaw)
                .Scaled(new Vector3(scale * 2.5f, scale, scale * 2.15f));
            return new Transform3D(basis, position);
        }

        /// <summary>
        /// Returns a point spread evenly over a disc of the given radius, using two draws: angle,
        /// then distance.
        /// </summary>
        private static Vector2 RandomInsideRadius(Random random, float radius)
        {
            float angle = (float)random.NextDouble() * Mathf.Tau;
            float distance = Mathf.Sqrt((float)random.NextDouble()) * radius;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
        }

        /// <summary>
        /// Each of the two coordinates is mixed in with its own multipliers, so swapping first and
        /// second gives a different seed. The salt keeps separate uses for the same pair of hexes
        /// from sharing a sequence.
        /// </summary>
        internal static Random CreateBoundaryRandom(
            HexCoordinate first,
            HexCoordinate second,
            int mapSeed,
            int salt)
        {
            unchecked
            {
                int seed = mapSeed;
                seed = (seed * 397) ^ salt;
                seed = (seed * 397) ^ (first.Q * 73856093);
                seed = (seed * 397) ^ (first.R * 19349663);
                seed = (seed * 397) ^ (second.Q * 83492791);
                seed = (seed * 397) ^ (second.R * 297121507);
                return new Random(seed);
            }
        }

        /// <summary>
        /// Lays 3 or 4 footpath pieces in a gently winding line through a point near the hex
        /// centre. The index is centred around zero; with 4 pieces it becomes -1.5, -0.5, 0.5, 1.5.
        /// Pieces are spaced 0.16 apart along the chosen direction and swing sideways by up to
        /// 0.025 along a sine. Each piece's yaw follows that sine so the line appears to bend.
        /// </summary>
        private static void AddFootpath(
            ICollection<Transform3D> transforms,
            Vector3 hexCentre,
            TerrainHeightSampler sampler,
            Random random)
        {
            float angle = (float)random.NextDouble() * Mathf.Tau;
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            var tangent = new Vector2(-direction.Y, direction.X);
            var origin = RandomInsideRadius(random, 0.10f);
            int segments = random.Next(3, 5);

            for (int index = 0; index < segments; index++)
            {
                float normalised = index - (segments - 1) * 0.5f;
                var local = origin + direction * (normalised * 0.16f) +
                    tangent * (Mathf.Sin(normalised * 1.4f) * 0.025f);
                var position = hexCentre + new Vector3(local.X, 0.0f, local.Y);
                position.Y = sampler.GetHeight(position) + SurfaceOffset + 0.003f;
                float yaw = angle + Mathf.Sin(normalised * 1.4f) * 0.16f;
                float scale = Mathf.Lerp(0.84f, 1.08f, (float)random.NextDouble());
                var basis = new Basis(Vector3.Up, yaw).Scaled(Vector3.One * scale);
                transforms.Add(new Transform3D(basis, position));
            }
        }

        /// <summary>
        /// Turns one list of transforms into a single MultiMeshInstance3D child. An empty list
        /// creates no node, so some named batches may not exist for a given world.
        /// </summary>
        private void AddDetailBatch(
            string name,
            Mesh mesh,
            Material material,
            IReadOnlyList<Transform3D> transforms)
        {
            if (transforms.Count == 0)
            {
                return;
            }

            // The format flags and mesh are set before InstanceCount, because Godot does not allow
            // the transform format to change while instances exist.
            var multiMesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = false,
                UseCustomData = false,
                Mesh = mesh,
                InstanceCount = transforms.Count,
                VisibleInstanceCount = transforms.Count
            };
            for (int index = 0; index < transforms.Count; index++)
            {
                multiMesh.SetInstanceTransform(index, transforms[index]);
            }

            var instance = new MultiMeshInstance3D
            {
                Name = name,
                Multimesh = multiMesh,
                MaterialOverride = material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };
            AddChild(instance);
            _detailInstances.Add(instance);
            // Forces the next UpdateVisualDetail call to apply visibility, including to this new
            // batch.
            _detailTier = -1;
        }

        /// <summary>
        /// Reuses the grass patch mesh defined in TerrainRenderer, so hill grass matches the grass
        /// used elsewhere.
        /// </summary>
        private static ArrayMesh CreateDryGrassMesh()
        {
            return TerrainRenderer.CreateGrassPatchMesh();
        }

        private static ArrayMesh CreateStoneMesh()
        {
            var tool = new SurfaceTool();
            tool.Begin(Mesh.PrimitiveType.Triangles);
            AddLowPolyClump(tool, Vector3.Zero, new Vector2(0.070f, 0.052f), 0.060f, 0.4f);
            tool.GenerateNormals(false);
            return tool.Commit();
        }

        /// <summary>
        /// Two overlapping clumps of different size and phase make an uneven bush shape instead of
        /// a single cone.
        /// </summary>
        private static ArrayMesh CreateScrubMesh()
        {
            var tool = new SurfaceTool();
            tool.Begin(Mesh.PrimitiveType.Triangles);
            AddLowPolyClump(
                tool,
                new Vector3(-0.035f, 0.0f, 0.0f),
                new Vector2(0.075f, 0.060f),
                0.072f,
                0.8f);
            AddLowPolyClump(
                tool,
                new Vector3(0.045f, 0.0f, 0.018f),
                new Vector2(0.060f, 0.050f),
                0.055f,
                2.1f);
            tool.GenerateNormals(false);
            return tool.Commit();
        }

        /// <summary>
        /// Three stacked open cones, each starting higher and narrower than the one below. That
        /// gives 24 triangles and no base.
        /// </summary>
        private static ArrayMesh CreateUplandPineMesh()
        {
            var tool = new SurfaceTool();
            tool.Begin(Mesh.PrimitiveType.Triangles);
            AddPineTier(tool, 0.035f, 0.105f, 0.205f, 8);
            AddPineTier(tool, 0.115f, 0.082f, 0.275f, 8);
            AddPineTier(tool, 0.195f, 0.058f, 0.345f, 8);
            tool.GenerateNormals(false);
            return tool.Commit();
        }

        /// <summary>
        /// Adds a fan of triangles from a ring of the given radius and height up to a single peak.
        /// Each side adds one triangle.
        /// </summary>
        private static void AddPineTier(
            SurfaceTool tool,
            float ringHeight,
            float radius,
            float peakHeight,
            int sides)
        {
            var peak = new Vector3(0.0f, peakHeight, 0.0f);
            for (int index = 0; index < sides; index++)
            {
                float first = index * Mathf.Tau / sides;
                float second = (index + 1) * Mathf.Tau / sides;
                var a = new Vector3(
                    Mathf.Cos(first) * radius,
                    ringHeight,
                    Mathf.Sin(first) * radius);
                var b = new Vector3(
                    Mathf.Cos(second) * radius,
                    ringHeight,
                    Mathf.Sin(second) * radius);
                AddTriangle(tool, a, b, peak);
            }
        }

        /// <summary>
        /// Built from a body, a head pushed forward along +X, and four legs at X ±0.042 and Z
        /// ±0.021. The body's lower face is at 0.025 and the legs reach up to 0.037, so the legs
        /// overlap the body instead of leaving a gap.
        /// </summary>
        private static ArrayMesh CreateSheepMesh()
        {
            var tool = new SurfaceTool();
            tool.Begin(Mesh.PrimitiveType.Triangles);
            AddCuboid(tool, new Vector3(0.0f, 0.062f, 0.0f), new Vector3(0.135f, 0.074f, 0.074f));
            AddCuboid(tool, new Vector3(0.082f, 0.068f, 0.0f), new Vector3(0.046f, 0.054f, 0.048f));
            foreach (float x in new[] { -0.042f, 0.042f })
            {
                foreach (float z in new[] { -0.021f, 0.021f })
                {
                    AddCuboid(tool, new Vector3(x, 0.018f, z), new Vector3(0.013f, 0.038f, 0.013f));
                }
            }
            tool.GenerateNormals(false);
            return tool.Commit();
        }

        /// <summary>
        /// Makes a flat 16-sided oval, 0.110 across in X and 0.038 in Z, whose outline wobbles by
        /// ±7% in five lobes. An inner ring at 62% of the outline has alpha 0.34 and the outer ring
        /// has alpha 0. A centre fan and a band of two triangles per side give 48 triangles that
        /// fade out toward the edge. Normals come from AddColouredVertex rather than
        /// GenerateNormals.
        /// </summary>
        private static ArrayMesh CreateFootpathMesh()
        {
            const int sides = 16;
            var tool = new SurfaceTool();
            tool.Begin(Mesh.PrimitiveType.Triangles);

            var coreVertices = new Vector3[sides];
            var boundaryVertices = new Vector3[sides];
            for (int index = 0; index < sides; index++)
            {
                float angle = index * Mathf.Tau / sides;
                float scale = 1.0f + Mathf.Sin(angle * 5.0f + 0.8f) * 0.07f;
                boundaryVertices[index] = new Vector3(
                    Mathf.Cos(angle) * 0.110f * scale,
                    0.0f,
                    Mathf.Sin(angle) * 0.038f * scale);
                coreVertices[index] = boundaryVertices[index] * 0.62f;
            }

            var coreColour = new Color(1.0f, 1.0f, 1.0f, 0.34f);
            var boundaryColour = new Color(1.0f, 1.0f, 1.0f, 0.0f);
            for (int index = 0; index < sides; index++)
            {
                int next = (index + 1) % sides;
                AddColouredVertex(tool, Vector3.Zero, coreColour);
                AddColouredVertex(tool, coreVertices[next], coreColour);
                AddColouredVertex(tool, coreVertices[index], coreColour);

                AddColouredVertex(tool, coreVertices[index], coreColour);
                AddColouredVertex(tool, boundaryVertices[next], boundaryColour);
                AddColouredVertex(tool, coreVertices[next], coreColour);

                AddColouredVertex(tool, coreVertices[index], coreColour);
                AddColouredVertex(tool, boundaryVertices[index], boundaryColour);
                AddColouredVertex(tool, boundaryVertices[next], boundaryColour);
            }
            return tool.Commit();
        }

        private static void AddColouredVertex(
            SurfaceTool tool,
            Vector3 position,
            Color colour)
        {
            // Every vertex gets an upward normal, so the flat oval is treated as facing straight
            // up.
            tool.SetNormal(Vector3.Up);
            tool.SetColor(colour);
            tool.AddVertex(position);
        }

        /// <summary>
        /// Corners 0–3 form the bottom face and 4–7 the top. Each of the six faces is split into
        /// two triangles, giving 12 in all.
        /// </summary>
        private static void AddCuboid(SurfaceTool tool, Vector3 centre, Vector3 size)
        {
            var half = size * 0.5f;
            var vertices = new[]
            {
                centre + new Vector3(-half.X, -half.Y, -half.Z),
                centre + new Vector3( half.X, -half.Y, -half.Z),
                centre + new Vector3( half.X, -half.Y,  half.Z),
                centre + new Vector3(-half.X, -half.Y,  half.Z),
                centre + new Vector3(-half.X,  half.Y, -half.Z),
                centre + new Vector3( half.X,  half.Y, -half.Z),
                centre + new Vector3( half.X,  half.Y,  half.Z),
                centre + new Vector3(-half.X,  half.Y,  half.Z)
            };
            var faces = new[]
            {
                new[] {4, 5, 6, 7}, new[] {1, 0, 3, 2}, new[] {0, 4, 7, 3},
                new[] {5, 1, 2, 6}, new[] {3, 7, 6, 2}, new[] {0, 1, 5, 4}
            };
            foreach (var face in faces)
            {
                AddTriangle(tool, vertices[face[0]], vertices[face[1]], vertices[face[2]]);
                AddTriangle(tool, vertices[face[0]], vertices[face[2]], vertices[face[3]]);
            }
        }

        /// <summary>
        /// Builds a seven-sided ground-level rim, scaled by the two radii and wobbled by ±11% in
        /// three lobes. Each rim edge is joined to a peak that is offset by 13% of the radii in a
        /// direction set by the phase. It adds 7 triangles and no base.
        /// </summary>
        private static void AddLowPolyClump(
            SurfaceTool tool,
            Vector3 centre,
            Vector2 radii,
            float height,
            float phase)
        {
            var around = new Vector3[7];
            for (int index = 0; index < 7; index++)
            {
                float angle = Mathf.Tau * index / 7.0f;
                float scale = 1.0f + Mathf.Sin(angle * 3.0f + phase) * 0.11f;
                around[index] = centre + new Vector3(
                    Mathf.Cos(angle) * radii.X * scale,
                    0.0f,
                    Mathf.Sin(angle) * radii.Y * scale);
            }
            var peak = centre + new Vector3(
                Mathf.Sin(phase) * radii.X * 0.13f,
                height,
                Mathf.Cos(phase) * radii.Y * 0.13f);
            for (int index = 0; index < 7; index++)
            {
                AddTriangle(tool, around[index], around[(index + 1) % 7], peak);
            }
        }

        /// <summary>
        /// Breadth-first flood fill over hill hexes that are not scenario-hidden. Each such hex
        /// ends up in exactly one region. Unlike the detail passes, context hexes and city hexes
        /// are included here.
        /// </summary>
        private static List<HashSet<HexCoordinate>> FindConnectedHillRegions(World.World world)
        {
            var remaining = world.Hexes.Values
                .Where(hex => hex.Terrain == TerrainType.Hills && !hex.IsScenarioHidden)
                .Select(hex => hex.Coordinate)
                .ToHashSet();
            var regions = new List<HashSet<HexCoordinate>>();

            while (remaining.Count > 0)
            {
                // The starting hex, and so the order of the regions, follows HashSet enumeration
                // order.
                var start = remaining.First();
                var region = new HashSet<HexCoordinate>();
                var pending = new Queue<HexCoordinate>();
                pending.Enqueue(start);
                remaining.Remove(start);

                while (pending.Count > 0)
                {
                    var coordinate = pending.Dequeue();
                    region.Add(coordinate);

                    foreach (var neighbour in GetNeighbourCoordinates(coordinate))
                    {
                        // Only hexes still in the remaining set are taken, so each hex is queued
                        // at most once.
                        if (!remaining.Contains(neighbour) ||
                            !world.Hexes.TryGetValue(neighbour, out var hex) ||
                            hex.Terrain != TerrainType.Hills)
                        {
                            continue;
                        }

                        remaining.Remove(neighbour);
                        pending.Enqueue(neighbour);
                    }
                }

                regions.Add(region);
            }

            return regions;
        }

        /// <summary>
        /// Triangulates every hex in the region into one surface. If no triangles were added, it
        /// returns an ArrayMesh with no surfaces, which Render skips. Normals are generated from
        /// the finished triangles.
        /// </summary>
        private static ArrayMesh BuildRegionMesh(
            World.World world,
            IReadOnlySet<HexCoordinate> region,
            TerrainHeightSampler sampler)
        {
            var tool = new SurfaceTool();
            tool.Begin(Mesh.PrimitiveType.Triangles);

            int triangleCount = 0;
            foreach (var coordinate in region)
            {
                AddHillHex(tool, world, region, coordinate, sampler, ref triangleCount);
            }

            if (triangleCount == 0)
            {
                return new ArrayMesh();
            }

            tool.GenerateNormals(false);
            return tool.Commit();
        }

        /// <summary>
        /// Splits each of the six wedges of a hex into six triangles, 36 per hex. Each wedge uses
        /// three kinds of point: the centre, an inner ring 52% of the way out toward the corners
        /// and edge midpoint, and the outer corners and midpoint. Inner points always follow the
        /// sampled terrain. Outer points drop to a flat 0.126 wherever the region ends, so every
        /// region meets its surroundings at a level rim.
        /// </summary>
        private static void AddHillHex(
            SurfaceTool surfaceTool,
            World.World world,
            IReadOnlySet<HexCoordinate> region,
            HexCoordinate coordinate,
            TerrainHeightSampler sampler,
            ref int triangleCount)
        {
            var centre = HexGeometry.Centre(coordinate);
            // The centre follows the sampled terrain, lifted by SurfaceOffset.
            centre.Y = sampler.GetHeight(centre) + SurfaceOffset;

            var corners = GetHexCorners(coordinate);

            for (int index = 0; index < 6; index++)
            {
                int nextIndex = (index + 1) % 6;
                var corner = corners[index];
                var nextCorner = corners[nextIndex];
                var edgeMidpoint = (corner + nextCorner) * 0.5f;

                var neighbourAcrossEdge = FindNeighbourAcrossEdge(coordinate, edgeMidpoint);
                // If the hex across this edge is outside the region (or missing from the world),
                // the edge's midpoint becomes part of the flat rim.
                bool shouldBeFlat = !region.Contains(neighbourAcrossEdge);

                corner.Y = GetCornerHeight(world, region, coordinate, index, corner, sampler);
                nextCorner.Y = GetCornerHeight(world, region, coordinate, nextIndex, nextCorner, sampler);
                // 0.126 matches the rim height in GetCornerHeight, so border midpoints and border
                // corners line up.
                edgeMidpoint.Y = shouldBeFlat
                    ? 0.126f
                    : sampler.GetHeight(edgeMidpoint) + SurfaceOffset;

                const float ridgeInset = 0.52f;
                var ridgeCentre = centre.Lerp(corner, ridgeInset);
                var ridgeEdge = centre.Lerp(edgeMidpoint, ridgeInset);
                var ridgeNext = centre.Lerp(nextCorner, ridgeInset);
                ridgeCentre.Y = sampler.GetHeight(ridgeCentre) + SurfaceOffset;
                ridgeEdge.Y = sampler.GetHeight(ridgeEdge) + SurfaceOffset;
                ridgeNext.Y = sampler.GetHeight(ridgeNext) + SurfaceOffset;

                // The first pair of triangles covers the inner part of the wedge. The next two
                // pairs join the inner ring to the outer corners and midpoint on either side.
                AddTriangle(surfaceTool, centre, ridgeEdge, ridgeCentre);
                AddTriangle(surfaceTool, centre, ridgeNext, ridgeEdge);

                AddTriangle(surfaceTool, ridgeCentre, edgeMidpoint, corner);
                AddTriangle(surfaceTool, ridgeCentre, ridgeEdge, edgeMidpoint);

                AddTriangle(surfaceTool, ridgeEdge, nextCorner, edgeMidpoint);
                AddTriangle(surfaceTool, ridgeEdge, ridgeNext, nextCorner);

                triangleCount += 6;
            }
        }

        /// <summary>
        /// A corner is flattened to 0.126 if either of the hexes across its two adjacent edges lies
        /// outside the region. Those two hexes are the other two hexes sharing the corner. So every
        /// in-region hex that shares a corner checks the same three hexes and gives that corner the
        /// same height.
        /// </summary>
        private static float GetCornerHeight(
            World.World world,
            IReadOnlySet<HexCoordinate> region,
            HexCoordinate coordinate,
            int cornerIndex,
            Vector3 corner,
            TerrainHeightSampler sampler)
        {
            var corners = GetHexCorners(coordinate);
            var previousCorner = corners[(cornerIndex - 1 + 6) % 6];
            var nextCorner = corners[(cornerIndex + 1) % 6];

            var previousMidpoint = (previousCorner + corner) * 0.5f;
            var nextMidpoint = (corner + nextCorner) * 0.5f;

            var coveringNeighbourA = FindNeighbourAcrossEdge(coordinate, previousMidpoint);
            var coveringNeighbourB = FindNeighbourAcrossEdge(coordinate, nextMidpoint);

            bool cornerIsAdjacentToPasture =
                !region.Contains(coveringNeighbourA) ||
                !region.Contains(coveringNeighbourB);

            return cornerIsAdjacentToPasture
                ? 0.126f
                : sampler.GetHeight(corner) + SurfaceOffset;
        }

        /// <summary>
        /// Corners lie at 0°, 60° … 300° around the centre in the X–Z plane, with corner 0 on +X.
        /// Corner i and corner i+1 bound edge i.
        /// </summary>
        private static Vector3[] GetHexCorners(HexCoordinate coordinate)
        {
            var centre = HexGeometry.Centre(coordinate);
            var corners = new Vector3[6];
            for (int index = 0; index < 6; index++)
            {
                float angle = Mathf.DegToRad(60.0f * index);
                corners[index] = new Vector3(
                    centre.X + HexRadius * Mathf.Cos(angle),
                    0.0f,
                    centre.Z + HexRadius * Mathf.Sin(angle));
            }
            return corners;
        }

        /// <summary>
        /// Returns the neighbour whose centre is closest to the given edge midpoint. Because the
        /// midpoint lies halfway between the two centres, that neighbour is the hex across the
        /// edge. The starting coordinate is only a placeholder until the first neighbour is
        /// compared.
        /// </summary>
        private static HexCoordinate FindNeighbourAcrossEdge(
            HexCoordinate coordinate,
            Vector3 edgeMidpoint)
        {
            var best = coordinate;
            float bestDistance = float.MaxValue;

            foreach (var neighbour in GetNeighbourCoordinates(coordinate))
            {
                var centre = HexGeometry.Centre(neighbour);
                float distance = new Vector2(centre.X, centre.Z)
                    .DistanceSquaredTo(new Vector2(edgeMidpoint.X, edgeMidpoint.Z));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = neighbour;
                }
            }

            return best;
        }

        /// <summary>
        /// Neighbour offsets depend on whether the column Q is even or odd. For example, (2,3)
        /// gives (3,3), (3,2), (2,2), (1,2), (1,3), (2,4), while (3,3) gives (4,4), (4,3), (3,2),
        /// (2,3), (2,4), (3,4). Because the test uses "&amp; 1", negative odd columns such as -1
        /// also take the odd table.
        /// </summary>
        private static IEnumerable<HexCoordinate> GetNeighbourCoordinates(HexCoordinate coordinate)
        {
            var evenQOffsets = new[]
            {
                (1, 0), (1, -1), (0, -1),
                (-1, -1), (-1, 0), (0, 1)
            };
            var oddQOffsets = new[]
            {
                (1, 1), (1, 0), (0, -1),
                (-1, 0), (-1, 1), (0, 1)
            };

            var offsets = (coordinate.Q & 1) == 0 ? evenQOffsets : oddQOffsets;
            foreach (var offset in offsets)
            {
                yield return new HexCoordinate(
                    coordinate.Q + offset.Item1,
                    coordinate.R + offset.Item2);
            }
        }

        private static void AddTriangle(
            SurfaceTool surfaceTool,
            Vector3 a,
            Vector3 b,
            Vector3 c)
        {
            AddVertex(surfaceTool, a);
            AddVertex(surfaceTool, b);
            AddVertex(surfaceTool, c);
        }

        private static void AddVertex(SurfaceTool surfaceTool, Vector3 position)
        {
            // The UV is the vertex's world X and Z, which the hill shader samples, so its noise
            // pattern is continuous across hexes and regions.
            surfaceTool.SetUV(new Vector2(position.X, position.Z));
            surfaceTool.AddVertex(position);
        }

        /// <summary>
        /// Queues every node made by the last Render for deletion and empties both lists, so later
        /// calls neither reuse nor change freed nodes. Nodes already freed elsewhere are skipped.
        /// </summary>
        private void Clear()
        {
            foreach (var meshInstance in _regionMeshes)
            {
                if (GodotObject.IsInstanceValid(meshInstance))
                {
                    meshInstance.QueueFree();
                }
            }
            _regionMeshes.Clear();

            foreach (var detail in _detailInstances)
            {
                if (GodotObject.IsInstanceValid(detail))
                {
                    detail.QueueFree();
                }
            }
            _detailInstances.Clear();
        }
    }
}
