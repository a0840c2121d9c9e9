/*
 * Builds a translucent ribbon mesh along a planned route of map edges, with an optional cost or
 * validation label above the route's last hex and box-frame portals at both ends for tunnels.
 * SetPreview first clears the previous nodes. It then rebuilds the edges into smoothed paths,
 * samples them against terrain height, and emits two triangles per sample segment into a
 * SurfaceTool. The three node fields are the shared state: Clear frees and nulls them, so each
 * SetPreview call replaces the last preview. UpdateLabelZoom stores a scale that applies to the
 * current label and to labels created later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

/// <summary>
/// Draws the translucent preview of a planned track route, with its cost label and tunnel portals.
/// </summary>
public partial class TrackPreviewRenderer : Node3D
{
    private const float PreviewHeight = 0.19f;
    private const float PreviewWidth = 0.2f;
    private const float SampleSpacing = 0.1f;
    private const float CostLabelZoomReference = 8.0f;
    private const float MaximumCostLabelScale = 12.0f;
    /// <summary>
    /// Kept across previews so a label created after a zoom change still gets the current scale.
    /// </summary>
    private float _costLabelScale = 1.0f;
    private MeshInstance3D? _preview;
    private Label3D? _costLabel;
    private Node3D? _tunnelMarkers;

    public void UpdateLabelZoom(float cameraSize)
    {
        // Example: camera size 40 gives 40 / 8 = 5. Size 4 gives 0.5, raised to 1. Size 200 gives
        // 25, clamped to 12.
        float scale = Mathf.Max(1.0f, cameraSize / CostLabelZoomReference);
        _costLabelScale = Mathf.Clamp(scale, 1.0f, MaximumCostLabelScale);
        if (_costLabel is not null && GodotObject.IsInstanceValid(_costLabel))
            _costLabel.Scale = Vector3.One * _costLabelScale;
    }

    public void SetPreview(ValteBex.World.World world, IEnumerable<ValteBex.Map.MapEdge> edges, decimal? cost, bool valid, bool affordable, bool doubleTrack = false, bool tunnel = false, string? validationMessage = null)
    {
        // Clearing first means an empty route or a route yielding no triangles leaves nothing from
        // the earlier preview on screen.
        Clear();
        // Materialised once because the edges are used for path building, portal placement and
        // label placement.
        List<MapEdge> edgeList = edges.ToList();
        if (edgeList.Count == 0) return;

        // Each edge is rebuilt as a new MapEdge keeping Id and TrackStructure but with
        // QueuedCompanyId set to Guid.Empty.
        List<SmoothedTrackPath> paths = TrackPathBuilder
            .Build(TrackTopologyBuilder.Build(edgeList.Select(edge => new ValteBex.Map.MapEdge(edge.A, edge.B)
            {
                Id = edge.Id,
                QueuedCompanyId = Guid.Empty,
                TrackStructure = edge.TrackStructure,
            }).ToList(), null)).Paths
            .Select(path => TrackPathSmoother.Smooth(path, 0.34f, 6))
            .ToList();
        TerrainHeightSampler sampler = new(world);
        // An invalid route uses one red, a valid affordable route yellow, and a valid unaffordable
        // route an orange-red.
        Color color = !valid ? new Color("#E95D58") : affordable ? new Color("#F0C85A") : new Color("#FF765F");
        SurfaceTool tool = new();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        int triangles = 0;
        foreach (SmoothedTrackPath path in paths)
        {
            List<TrackSample> samples = TrackSampleBuilder.Build(path, SampleSpacing, sampler);
            // A closed path adds a wrap-around segment. With 5 samples an open path has 4
            // segments, while a closed one has 5, the last joining sample 4 to sample (4 + 1) % 5
            // = 0.
            int segments = path.IsClosed ? samples.Count : samples.Count - 1;
            // Double track draws two ribbons, 0.28 either side of the centre line, each 0.2 * 0.72
            // = 0.144 wide.
            float[] renderedTrackOffsets = doubleTrack ? [-0.28f, 0.28f] : [0.0f];
            float renderedWidth = doubleTrack ? PreviewWidth * 0.72f : PreviewWidth;
            foreach (float renderedTrackOffset in renderedTrackOffsets)
            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % samples.Count;
                Vector3 a = samples[i].Position + samples[i].Sideways * renderedTrackOffset;
                Vector3 b = samples[next].Position + samples[next].Sideways * renderedTrackOffset;
                a.Y += PreviewHeight; b.Y += PreviewHeight;
                // Half-width sideways offsets at both ends form a quad, which is split into two
                // triangles. Culling is disabled below, so winding order does not hide either
                // face.
                Vector3 ao = samples[i].Sideways * (renderedWidth * 0.5f);
                Vector3 bo = samples[next].Sideways * (renderedWidth * 0.5f);
                AddTriangle(tool, a + ao, b - bo, a - ao);
                AddTriangle(tool, a + ao, b + bo, b - bo);
                triangles += 2;
            }
        }
        // With no triangles, the label and tunnel portals are skipped as well.
        if (triangles == 0) return;
        _preview = new MeshInstance3D { Name = "TrackRoutePreview", Mesh = tool.Commit() };
        _preview.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        _preview.SetSurfaceOverrideMaterial(0, new StandardMaterial3D
        {
            AlbedoColor = new Color(color.R, color.G, color.B, 0.72f),
            EmissionEnabled = true, Emission = color, EmissionEnergyMultiplier = 1.4f,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.OpaqueOnly,
            RenderPriority = -4,
        });
        AddChild(_preview);
        // Portals reuse the route colour so they match the ribbon's validity state.
        if (tunnel) AddTunnelMarkers(edgeList, sampler, color, doubleTrack);

        // Cost text shows when the route is valid or has no message. An invalid route with a
        // message shows the message and hides the cost. C0 formats as currency with no decimals in
        // the current culture.
        string? text = valid || string.IsNullOrWhiteSpace(validationMessage)
            ? cost.HasValue ? tunnel ? $"Tunnel cost {cost.Value:C0}" : $"Cost {cost.Value:C0}" : null
            : validationMessage;
        if (string.IsNullOrWhiteSpace(text)) return;
        // The label sits over the B hex of the last edge, 0.84 above the sampled terrain.
        Vector3 centre = HexGeometry.Centre(edgeList[^1].B);
        centre.Y = sampler.GetHeight(centre) + 0.84f;
        _costLabel = new Label3D
        {
            Name = "TrackPreviewCost", Text = text, Position = centre,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, FontSize = valid ? 24 : 20,
            PixelSize = 0.005f,
            Modulate = valid ? new Color("#FFF4D6") : new Color("#FFE9E5"), OutlineModulate = new Color("#111619"),
            OutlineSize = 11, NoDepthTest = true, Scale = Vector3.One * _costLabelScale,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_costLabel);
    }

    public void Clear()
    {
        if (_preview is not null && GodotObject.IsInstanceValid(_preview)) _preview.QueueFree();
        if (_costLabel is not null && GodotObject.IsInstanceValid(_costLabel)) _costLabel.QueueFree();
        if (_tunnelMarkers is not null && GodotObject.IsInstanceValid(_tunnelMarkers)) _tunnelMarkers.QueueFree();
        // QueueFree defers deletion, so the fields are nulled at once to stop later calls touching
        // nodes pending removal.
        _preview = null; _costLabel = null; _tunnelMarkers = null;
    }

    private void AddTunnelMarkers(IReadOnlyList<MapEdge> edges, TerrainHeightSampler sampler, Color accent, bool doubleTrack)
    {
        if (edges.Count == 0) return;
        _tunnelMarkers = new Node3D { Name = "TunnelPreviewPortals" };
        AddChild(_tunnelMarkers);
        // A single-edge route gets both portals on that edge, facing each other.
        AddTunnelPortal(edges[0].A, edges[0].B, sampler, accent, doubleTrack);
        AddTunnelPortal(edges[^1].B, edges[^1].A, sampler, accent, doubleTrack);
    }

    private void AddTunnelPortal(HexCoordinate endpoint, HexCoordinate inward, TerrainHeightSampler sampler, Color accent, bool doubleTrack)
    {
        if (_tunnelMarkers is null) return;
        Vector3 start = HexGeometry.Centre(endpoint);
        Vector3 forward = HexGeometry.Centre(inward) - start; forward.Y = 0f;
        // Skips a portal whose two hex centres coincide on the ground plane, since a zero
        // direction cannot be normalised.
        if (forward.LengthSquared() < 0.001f) return;
        forward = forward.Normalized();
        // The portal stands 0.38 along the route from the endpoint and 0.36 above the terrain
        // there.
        Vector3 centre = start + forward * 0.38f;
        centre.Y = sampler.GetHeight(centre) + 0.36f;
        float width = doubleTrack ? 1.12f : 0.72f;
        StandardMaterial3D portalMaterial = new()
        {
            AlbedoColor = new Color(0.04f, 0.055f, 0.06f, 0.9f),
            EmissionEnabled = true,
            Emission = new Color(accent.R * 0.22f, accent.G * 0.22f, accent.B * 0.22f),
            EmissionEnergyMultiplier = 0.65f,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
        Basis basis = Basis.LookingAt(forward, Vector3.Up);
        // basis.X is the sideways axis. Posts 0.56 tall are centred on the portal, so their tops
        // are at +0.28, where the lintel sits. The lintel spans width plus one post thickness,
        // covering both posts' outer faces.
        AddPortalPiece(new Vector3(SampleSpacing, 0.56f, SampleSpacing), centre + basis.X * -(width * 0.5f), basis, portalMaterial);
        AddPortalPiece(new Vector3(SampleSpacing, 0.56f, SampleSpacing), centre + basis.X * (width * 0.5f), basis, portalMaterial);
        AddPortalPiece(new Vector3(width + SampleSpacing, SampleSpacing, SampleSpacing), centre + Vector3.Up * 0.28f, basis, portalMaterial);
    }

    private void AddPortalPiece(Vector3 size, Vector3 position, Basis basis, Material material)
    {
        if (_tunnelMarkers is null) return;
        MeshInstance3D piece = new()
        {
            Mesh = new BoxMesh { Size = size },
            Position = position,
            Basis = basis,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        // The same material instance is shared by all three pieces of a portal.
        piece.SetSurfaceOverrideMaterial(0, material);
        _tunnelMarkers.AddChild(piece);
    }

    private static void AddTriangle(SurfaceTool tool, Vector3 a, Vector3 b, Vector3 c)
    {
        AddVertex(tool, a); AddVertex(tool, b); AddVertex(tool, c);
    }

    private static void AddVertex(SurfaceTool tool, Vector3 position)
    {
        // Every vertex gets a flat upward normal; the unshaded material makes lighting irrelevant.
        tool.SetNormal(Vector3.Up);
        tool.AddVertex(position);
    }
}
