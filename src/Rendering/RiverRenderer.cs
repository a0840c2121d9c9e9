/*
 * Draws the world's rivers as three stacked ribbon meshes: a flat bank strip, an animated water
 * strip and a thin translucent glint strip. _Ready builds the materials once, so Render must come
 * after the node is ready. Each Render call frees the previous meshes, then asks RiverMeshBuilder
 * for one ribbon per layer at a given width and height above the ground. Layers that come back
 * with no surface are skipped.
 */
using System.Collections.Generic;
using Godot;
using ValteBex.World;

namespace ValteBex.Rendering;

public partial class RiverRenderer : Node3D
{
    private const float BankWidth = 0.40f;
    private const float WaterWidth = 0.30f;
    private const float HighlightWidth = 0.075f;
    /// <summary>
    /// Offsets rise from bank to water to highlight (0.007, 0.014, 0.019) while widths shrink, so
    /// each narrower strip lies just above the wider one beneath it.
    /// </summary>
    private const float BankSurfaceOffset = 0.007f;
    private const float WaterSurfaceOffset = 0.014f;
    private const float HighlightSurfaceOffset = 0.019f;

    /// <summary>
    /// Holds only the nodes that AddLayer created, so Clear can remove them without touching other
    /// children.
    /// </summary>
    private readonly List<MeshInstance3D> _riverMeshInstances = new();

    private StandardMaterial3D _bankMaterial;
    private ShaderMaterial _riverMaterial;
    private ShaderMaterial _highlightMaterial;

    public override void _Ready()
    {
        _bankMaterial = new StandardMaterial3D
        {
            AlbedoColor = new Color("#263F35"),
            Roughness = 0.96f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };

        _riverMaterial = CreateRiverMaterial();
        _highlightMaterial = CreateHighlightMaterial();
    }

    public void Render(ValteBex.World.World world)
    {
        // QueueFree defers deletion, so the old meshes stay in the tree until the end of the
        // frame, alongside the new ones.
        Clear();

        AddLayer(
            world,
            "RiverBanks",
            BankWidth,
            BankSurfaceOffset,
            _bankMaterial);

        // Material cull_disabled is required. The ribbon orientation
        // depends on the local river direction and therefore cannot be
        // trusted as outward-facing geometry everywhere.
        AddLayer(
            world,
            "RiverWater",
            WaterWidth,
            WaterSurfaceOffset,
            _riverMaterial);

        AddLayer(
            world,
            "RiverHighlight",
            HighlightWidth,
            HighlightSurfaceOffset,
            _highlightMaterial);
    }

    private void AddLayer(
        ValteBex.World.World world,
        string name,
        float width,
        float surfaceOffset,
        Material material)
    {
        var mesh = RiverMeshBuilder.Build(
            world,
            width,
            surfaceOffset);

        // A mesh with no surface, such as one built for a world without rivers, gets no node and
        // no entry in the list.
        if (mesh.GetSurfaceCount() == 0) return;

        var instance = new MeshInstance3D
        {
            Name = name,
            Mesh = mesh,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };

        // The material is applied to surface 0 only.
        instance.SetSurfaceOverrideMaterial(0, material);
        AddChild(instance);
        _riverMeshInstances.Add(instance);
    }

    private static ShaderMaterial CreateRiverMaterial()
    {
        // across is 0 on the ribbon's centre line and 1 at either edge, so UV.x 0.25 gives 0.5.
        // Through centre, the current keeps its full strength in the middle and falls to 30% at
        // the edges, and edge_depth darkens the colour by up to 17% once across passes 0.48.
        var shader = new Shader
        {
            Code = @"shader_type spatial;
render_mode diffuse_burley,
	specular_schlick_ggx, cull_disabled;

uniform vec4 deep_colour : source_color =
	vec4(0.075, 0.335, 0.470, 1.0);
uniform vec4 current_colour : source_color =
	vec4(0.145, 0.535, 0.665, 1.0);

void fragment() {
	float across =
		abs(UV.x - 0.5) * 2.0;
	float centre =
		1.0 - smoothstep(0.08, 0.92, across);

	// UV.y is cumulative distance along the river.
	// Advancing both waves therefore bends the current
	// around every corner instead of sliding over the map.
	float first_wave =
		0.5 + 0.5 * sin(
			UV.y * 8.5 - TIME * 2.15 +
			across * 1.8);
	float second_wave =
		0.5 + 0.5 * sin(
			UV.y * 15.0 - TIME * 3.10 -
			across * 2.7);
	float current =
		pow(first_wave, 5.0) * 0.62 +
		pow(second_wave, 9.0) * 0.25;
	current *= 0.30 + centre * 0.70;

	float edge_depth =
		smoothstep(0.48, 1.0, across);
	vec3 colour = mix(
		deep_colour.rgb,
		current_colour.rgb,
		0.38 + current * 0.34);
	colour *= 1.0 - edge_depth * 0.17;

	ALBEDO = colour;
	ROUGHNESS = mix(0.60, 0.46, current);
	METALLIC = 0.04;
	SPECULAR = 0.18;
}",
        };

        var material = new ShaderMaterial { Shader = shader };
        // These palette colours replace the defaults written in the shader's uniform declarations.
        material.SetShaderParameter(
            "deep_colour",
            MapVisualPalette.DeepWater);
        material.SetShaderParameter(
            "current_colour",
            MapVisualPalette.ShallowWater);
        return material;
    }

    private static ShaderMaterial CreateHighlightMaterial()
    {
        var shader = new Shader
        {
            Code = @"shader_type spatial;
render_mode unshaded, blend_mix,
	depth_draw_never, cull_disabled;

uniform vec4 glint_colour : source_color =
	vec4(0.40, 0.82, 0.91, 1.0);

void fragment() {
	float across =
		abs(UV.x - 0.5) * 2.0;
	float edge_fade =
		1.0 - smoothstep(0.28, 1.0, across);
	float long_glint =
		0.5 + 0.5 * sin(
			UV.y * 7.0 - TIME * 2.15);
	float broken_glint =
		0.5 + 0.5 * sin(
			UV.y * 18.0 - TIME * 3.10 +
			across * 2.0);
	float shimmer =
		pow(long_glint, 7.0) *
		(0.36 + pow(broken_glint, 4.0) * 0.64);

	ALBEDO = glint_colour.rgb;
	EMISSION = glint_colour.rgb *
		(0.16 + shimmer * 0.34);
	ALPHA = edge_fade *
		(0.035 + shimmer * 0.34);
}",
        };

        // No parameter is set here, so glint_colour keeps its shader default.
        return new ShaderMaterial { Shader = shader };
    }

    private void Clear()
    {
        foreach (var instance in _riverMeshInstances)
        {
            // Skips nodes that were already freed elsewhere, for example together with this node's
            // parent.
            if (GodotObject.IsInstanceValid(instance))
                instance.QueueFree();
        }

        _riverMeshInstances.Clear();
    }
}
