/*
 * Draws a temporary 3D preview of a route being drafted: raised glowing tube arcs between
 * consecutive stops, sphere markers on each stop, and an optional text label at the hovered or
 * dragged position. Each SetPreview or SetEditPreview call first clears the previous preview, then
 * rebuilds everything under one fresh container node, so the preview reflects only the latest
 * call. Heights come from a TerrainHeightSampler built per call from the given world, so arcs and
 * markers sit a fixed offset above the terrain.
 */
using Godot;
using ValteBex.World;
using System;
using System.Collections.Generic;

namespace ValteBex.Rendering;

public partial class RouteDraftPreviewRenderer : Node3D
{
    private const int ArcSamples = 26;
    private const int TubeSides = 7;
    private const float TubeRadius = 0.055f;
    private const float LabelScreenScale = 0.155f;

    /// <summary>
    /// Container for every node of the current preview; the Add helpers return early while it is
    /// null, so it must be created before they run.
    /// </summary>
    private Node3D? _content;
    private float _labelScale = LabelScreenScale;

    public void SetPreview(
        World.World world,
        IReadOnlyList<HexCoordinate> selectedStops,
        HexCoordinate? hoveredHex,
        bool hoverValid,
        string? hoverLabel)
    {
        Clear();
        // With no stops and nothing hovered, the preview stays empty after the clear.
        if (selectedStops.Count == 0 && hoveredHex is null)
        {
            return;
        }

        _content = new Node3D { Name = "RouteDraftPreviewContent" };
        AddChild(_content);

        var sampler = new TerrainHeightSampler(world);
        var selectedColour = new Color("#E4B84F");
        var hoverColour = hoverValid ? new Color("#70D8E7") : new Color("#F06A63");

        for (var i = 0; i < selectedStops.Count - 1; i++)
        {
            AddArc(selectedStops[i], selectedStops[i + 1], sampler, selectedColour, 0.74f);
        }

        foreach (var stop in selectedStops)
        {
            AddStopMarker(stop, sampler, selectedColour, 0.17f);
        }

        if (hoveredHex is not { } hovered)
        {
            return;
        }

        // The hover arc extends the route from its last stop and is skipped when there are no
        // stops or the hovered hex already is the last stop.
        if (selectedStops.Count > 0 && selectedStops[^1] != hovered)
        {
            AddArc(selectedStops[^1], hovered, sampler, hoverColour, 0.88f);
        }

        // The hovered marker uses a slightly larger radius (0.20 against 0.17) so it stands out
        // from the selected stops.
        AddStopMarker(hovered, sampler, hoverColour, 0.20f);
        AddHoverLabel(HexGeometry.Centre(hovered), sampler, hoverValid, hoverLabel);
    }

    public void SetEditPreview(
        World.World world,
        IReadOnlyList<HexCoordinate> selectedStops,
        int draggedStopIndex,
        Vector3 cursorPosition,
        bool hoverValid,
        string? hoverLabel)
    {
        // An out-of-range drag index falls back to the plain preview with no hover marker or
        // label.
        if (draggedStopIndex < 0 || draggedStopIndex >= selectedStops.Count)
        {
            SetPreview(world, selectedStops, null, false, null);
            return;
        }

        Clear();
        _content = new Node3D { Name = "RouteDraftPreviewContent" };
        AddChild(_content);

        var sampler = new TerrainHeightSampler(world);
        var selectedColour = new Color("#E4B84F");
        var dragColour = hoverValid ? new Color("#70D8E7") : new Color("#F06A63");

        for (var i = 0; i < selectedStops.Count - 1; i++)
        {
            // Skips the two arcs that touch the dragged stop; for example, with four stops and
            // index 2, the arcs at i = 1 and i = 2 are skipped and only stops 0 to 1 stay
            // connected, because the dragged stop is redrawn at the cursor.
            if (i == draggedStopIndex - 1 || i == draggedStopIndex)
            {
                continue;
            }

            AddArc(selectedStops[i], selectedStops[i + 1], sampler, selectedColour, 0.74f);
        }

        for (var i = 0; i < selectedStops.Count; i++)
        {
            if (i != draggedStopIndex)
            {
                AddStopMarker(selectedStops[i], sampler, selectedColour, 0.17f);
            }
        }

        // Flattens the cursor onto the ground plane; the arc and marker helpers then replace Y
        // with the sampled terrain height.
        cursorPosition.Y = 0f;
        // The first stop has no incoming arc, and the last stop (checked below) has no outgoing
        // one.
        if (draggedStopIndex > 0)
        {
            AddArc(
                HexGeometry.Centre(selectedStops[draggedStopIndex - 1]),
                cursorPosition,
                sampler,
                dragColour,
                0.94f,
                "RouteDraftDraggedArc");
        }

        if (draggedStopIndex < selectedStops.Count - 1)
        {
            AddArc(
                cursorPosition,
                HexGeometry.Centre(selectedStops[draggedStopIndex + 1]),
                sampler,
                dragColour,
                0.94f,
                "RouteDraftDraggedArc");
        }

        AddStopMarker(cursorPosition, sampler, dragColour, 0.20f);
        AddHoverLabel(cursorPosition, sampler, hoverValid, hoverLabel);
    }

    public void UpdateLabelZoom(float cameraSize)
    {
        // Reapplies the constant screen scale to the current label, found by the name
        // AddHoverLabel gives it.
        _labelScale = LabelScreenScale;
        var label = _content?.GetNodeOrNull<Label3D>("RouteDraftStopLabel");
        if (label is not null)
        {
            label.Scale = Vector3.One * _labelScale;
        }
    }

    public void Clear()
    {
        // QueueFree only deletes at the end of the frame, so the content is hidden at once to
        // avoid it showing alongside the new preview; IsInstanceValid skips a node that has
        // already been freed.
        if (_content is not null && GodotObject.IsInstanceValid(_content))
        {
            _content.Visible = false;
            _content.QueueFree();
        }

        _content = null;
    }

    private void AddArc(
        HexCoordinate from,
        HexCoordinate to,
        TerrainHeightSampler sampler,
        Color colour,
        float alpha)
    {
        // Identical hexes would give a zero-length arc, so nothing is drawn.
        if (_content is null || from == to)
        {
            return;
        }

        AddArc(
            HexGeometry.Centre(from),
            HexGeometry.Centre(to),
            sampler,
            colour,
            alpha,
            "RouteDraftArc");
    }

    private void AddArc(
        Vector3 start,
        Vector3 end,
        TerrainHeightSampler sampler,
        Color colour,
        float alpha,
        string name = "RouteDraftArc")
    {
        if (_content is null || start.IsEqualApprox(end))
        {
            return;
        }

        // Both endpoints are lifted 0.48 above the terrain, the same offset the stop markers use,
        // so arcs meet the markers.
        start.Y = sampler.GetHeight(start) + 0.48f;
        end.Y = sampler.GetHeight(end) + 0.48f;
        var distance = new Vector2(end.X - start.X, end.Z - start.Z).Length();
        var control = (start + end) * 0.5f;
        // The midpoint control point rises above the higher endpoint by a clamped amount that
        // grows with horizontal distance: 1 unit gives 0.67, clamped to 0.75; 5 units gives 1.15;
        // 25 units gives 3.55, clamped to 3.10.
        control.Y = Mathf.Max(start.Y, end.Y) +
            Mathf.Clamp(0.55f + distance * 0.12f, 0.75f, 3.10f);

        var curve = new Vector3[ArcSamples + 1];
        // Samples a quadratic Bézier at 27 evenly spaced t values, from start at t = 0 to end at t
        // = 1.
        for (var i = 0; i <= ArcSamples; i++)
        {
            var t = i / (float)ArcSamples;
            var inverse = 1f - t;
            curve[i] =
                inverse * inverse * start +
                2f * inverse * t * control +
                t * t * end;
        }

        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        // Each of the 26 segments becomes a ring of 7 quads, each made of two triangles, with
        // radial directions computed at both ends so the tube follows the curve.
        for (var i = 0; i < ArcSamples; i++)
        {
            var tangent0 = GetTangent(curve, i);
            var tangent1 = GetTangent(curve, i + 1);
            for (var side = 0; side < TubeSides; side++)
            {
                var nextSide = (side + 1) % TubeSides;
                var normal00 = GetRadial(tangent0, side);
                var normal10 = GetRadial(tangent0, nextSide);
                var normal01 = GetRadial(tangent1, side);
                var normal11 = GetRadial(tangent1, nextSide);

                AddTriangle(
                    tool,
                    curve[i] + normal00 * TubeRadius,
                    normal00,
                    curve[i + 1] + normal11 * TubeRadius,
                    normal11,
                    curve[i + 1] + normal01 * TubeRadius,
                    normal01);
                AddTriangle(
                    tool,
                    curve[i] + normal00 * TubeRadius,
                    normal00,
                    curve[i] + normal10 * TubeRadius,
                    normal10,
                    curve[i + 1] + normal11 * TubeRadius,
                    normal11);
            }
        }

        var mesh = tool.Commit();
        // Returns with no node added when SurfaceTool produces no mesh.
        if (mesh is null)
        {
            return;
        }

        var instance = new MeshInstance3D
        {
            Name = name,
            Mesh = mesh,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        instance.SetSurfaceOverrideMaterial(0, CreateMaterial(colour, alpha));
        _content.AddChild(instance);
    }

    private void AddStopMarker(
        HexCoordinate coordinate,
        TerrainHeightSampler sampler,
        Color colour,
        float radius)
    {
        AddStopMarker(HexGeometry.Centre(coordinate), sampler, colour, radius);
    }

    private void AddStopMarker(
        Vector3 position,
        TerrainHeightSampler sampler,
        Color colour,
        float radius)
    {
        if (_content is null)
        {
            return;
        }

        // The sphere centre sits 0.48 above the terrain, level with the arc endpoints.
        position.Y = sampler.GetHeight(position) + 0.48f;
        var marker = new MeshInstance3D
        {
            Mesh = new SphereMesh
            {
                Radius = radius,
                Height = radius * 2f,
                RadialSegments = 16,
                Rings = 8
            },
            Position = position,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        marker.SetSurfaceOverrideMaterial(0, CreateMaterial(colour, 0.92f));
        _content.AddChild(marker);
    }

    private void AddHoverLabel(
        Vector3 position,
        TerrainHeightSampler sampler,
        bool hoverValid,
        string? hoverLabel)
    {
        if (_content is null || string.IsNullOrWhiteSpace(hoverLabel))
        {
            return;
        }

        // The label floats 1.05 above the terrain, higher than the markers, and is named so
        // UpdateLabelZoom can find it; with no depth test it draws over terrain.
        position.Y = sampler.GetHeight(position) + 1.05f;
        var label = new Label3D
        {
            Name = "RouteDraftStopLabel",
            Text = hoverLabel,
            Position = position,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FixedSize = true,
            FontSize = 16,
            PixelSize = 0.005f,
            Modulate = hoverValid ? new Color("#7CE7F2") : new Color("#FF8D86"),
            OutlineModulate = new Color("#071A20"),
            OutlineSize = 8,
            NoDepthTest = true,
            RenderPriority = 40,
            Scale = Vector3.One * _labelScale,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        _content.AddChild(label);
    }

    private static Vector3 GetTangent(IReadOnlyList<Vector3> points, int index)
    {
        // Central difference over the neighbouring samples; the first and last samples use a
        // one-sided difference because the index is clamped.
        var previous = points[Mathf.Max(0, index - 1)];
        var next = points[Mathf.Min(points.Count - 1, index + 1)];
        var tangent = next - previous;
        // Near-coincident neighbours fall back to Vector3.Forward instead of normalising a
        // near-zero vector.
        return tangent.LengthSquared() < 0.0001f ? Vector3.Forward : tangent.Normalized();
    }

    private static Vector3 GetRadial(Vector3 tangent, int sideIndex)
    {
        // The side axis is perpendicular to both the tangent and world up; for a vertical tangent
        // the cross product vanishes, so Vector3.Right is used.
        var side = tangent.Cross(Vector3.Up);
        if (side.LengthSquared() < 0.0001f)
        {
            side = Vector3.Right;
        }

        side = side.Normalized();
        var lift = side.Cross(tangent).Normalized();
        // Spreads the sides evenly around the tangent: with 7 sides, side 1 lies at Tau/7, about
        // 51 degrees, from the side axis.
        var angle = Mathf.Tau * sideIndex / TubeSides;
        return side * Mathf.Cos(angle) + lift * Mathf.Sin(angle);
    }

    private static StandardMaterial3D CreateMaterial(Color colour, float alpha)
    {
        // Unshaded with emission and alpha so the preview glows with the given colour; culling is
        // disabled so both faces render, and depth testing is off so it draws over terrain.
        return new StandardMaterial3D
        {
            AlbedoColor = new Color(colour.R, colour.G, colour.B, alpha),
            EmissionEnabled = true,
            Emission = colour,
            EmissionEnergyMultiplier = 1.45f,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            NoDepthTest = true,
            DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.OpaqueOnly,
            RenderPriority = -2
        };
    }

    private static void AddTriangle(
        SurfaceTool tool,
        Vector3 a,
        Vector3 normalA,
        Vector3 b,
        Vector3 normalB,
        Vector3 c,
        Vector3 normalC)
    {
        // Each vertex takes the normal set just before it, so SetNormal must precede every
        // AddVertex.
        tool.SetNormal(normalA);
        tool.AddVertex(a);
        tool.SetNormal(normalB);
        tool.AddVertex(b);
        tool.SetNormal(normalC);
        tool.AddVertex(c);
    }
}
