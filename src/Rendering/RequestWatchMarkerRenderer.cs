/*
 * Draws a spinning star above each city where an unfinished, colour-marked railway request of the
 * local player's companies starts or ends. Render rebuilds everything. It clears old markers,
 * picks one colour per city, places a star above the terrain at the city's economic site, and
 * records each root with a phase. _Process then turns every recorded root at one shared rate,
 * offset by its phase, and applies the scale that UpdateMarkerZoom last computed. Markers stay
 * until the next Render call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Economy;
using ValteBex.Core;
using ValteBex.Requests;
using ValteBex.World;

namespace ValteBex.Rendering;

public partial class RequestWatchMarkerRenderer : Node3D
{
    private const float MarkerHeight = 2.15f;
    private const float StarOuterRadius = 0.36f;
    private const float StarInnerRadius = 0.16f;
    private const float StarDepth = 0.09f;
    private const float ReferenceCameraSize = 25.0f;

    /// <summary>
    /// Holds the roots that AddMarker creates; Clear frees them and empties the list.
    /// </summary>
    private readonly List<MarkerAnimation> _markers = new();
    private double _animationTime;
    private float _zoomScale = 1.0f;

    public override void _Process(double delta)
    {
        _animationTime += delta;
        foreach (MarkerAnimation marker in _markers)
        {
            // The list can still hold roots that were freed elsewhere until Clear runs, so those
            // are skipped.
            if (GodotObject.IsInstanceValid(marker.Root))
            {
                marker.Root.Rotation = new Vector3(
                    0.0f, (float)_animationTime * 0.85f + marker.Phase, 0.0f);
                marker.Root.Scale = Vector3.One * _zoomScale;
            }
        }
    }

    public void Render(GameState state, Guid? playerId)
    {
        Clear();
        // Old markers are already cleared, so a null player leaves no markers at all.
        if (playerId is not { } localPlayerId)
        {
            return;
        }

        HashSet<Guid> companyIds = state.Companies
            .Where(company => company.PresidentId == localPlayerId)
            .Select(company => company.Id)
            .ToHashSet();
        var watched = new Dictionary<Guid, RailwayRequestMarkerColour>();
        // Requests that are finished or set to Off never mark a city.
        foreach (RailwayRequest request in state.Requests.Items.Where(item =>
            companyIds.Contains(item.CompanyId)
            && !item.IsFinished
            && item.MarkerColour != RailwayRequestMarkerColour.Off))
        {
            AddWatchedSite(watched, request.OriginCityId, request.MarkerColour);
            AddWatchedSite(watched, request.DestinationCityId, request.MarkerColour);
        }

        var heightSampler = new TerrainHeightSampler(state.World);
        foreach (KeyValuePair<Guid, RailwayRequestMarkerColour> pair in watched)
        {
            // A city id with no matching city in the world is skipped.
            City? city = state.World.Cities.FirstOrDefault(candidate => candidate.Id == pair.Key);
            if (city is null)
            {
                continue;
            }

            Vector3 position = HexGeometry.Centre(city.Location)
                + StructureSitePlanner.GetEconomicSiteOffset(state.World, city);
            // Only the height is replaced, so the star sits MarkerHeight above the sampled terrain
            // at the site's X and Z.
            position.Y = heightSampler.GetHeight(position) + MarkerHeight;
            AddMarker(position, pair.Key, pair.Value);
        }
    }

    public void UpdateMarkerZoom(float cameraSize)
    {
        // Scale grows with the square root of camera size. A size of 25 gives 1 and 100 gives 2. A
        // size of 4 gives 0.4, which is clamped to 0.82. Max(1) keeps the root's argument positive
        // when the size is zero or negative.
        _zoomScale = Mathf.Clamp(
            Mathf.Sqrt(Mathf.Max(1.0f, cameraSize) / ReferenceCameraSize),
            0.82f,
            2.05f);
    }

    private static void AddWatchedSite(
        Dictionary<Guid, RailwayRequestMarkerColour> watched,
        Guid? cityId,
        RailwayRequestMarkerColour colour)
    {
        if (cityId is not { } id)
        {
            return;
        }

        // When several requests share a city, the colour with the larger enum value wins. A
        // request with no city id adds nothing.
        if (!watched.TryGetValue(id, out RailwayRequestMarkerColour existing)
            || colour > existing)
        {
            watched[id] = colour;
        }
    }

    private void AddMarker(
        Vector3 position,
        Guid cityId,
        RailwayRequestMarkerColour markerColour)
    {
        Node3D root = new()
        {
            Name = $"RequestWatchMarker_{cityId:N}",
            Position = position,
            Scale = Vector3.One * _zoomScale
        };
        AddChild(root);

        // Any value other than Red or Blue gets the third colour.
        Color colour = markerColour switch
        {
            RailwayRequestMarkerColour.Red => new Color("#EF6351"),
            RailwayRequestMarkerColour.Blue => new Color("#54A7E8"),
            _ => new Color("#F0C75E")
        };
        StandardMaterial3D material = new()
        {
            AlbedoColor = colour,
            Metallic = 0.42f,
            Roughness = 0.28f,
            EmissionEnabled = true,
            Emission = colour.Darkened(0.42f),
            EmissionEnergyMultiplier = 0.45f,
            // Let the colour show through terrain folds and city/station meshes.
            NoDepthTest = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled
        };

        // Layers = 2 places the star only on render layer 2, so it shows only through cameras
        // whose cull mask includes that layer.
        root.AddChild(new MeshInstance3D
        {
            Name = "Star",
            Mesh = CreateStarMesh(),
            MaterialOverride = material,
            Layers = 2
        });
        _markers.Add(new MarkerAnimation(root, PhaseFor(cityId)));
    }

    private static ArrayMesh CreateStarMesh()
    {
        // Ten points start at the top and sit 36 degrees apart, alternating outer and inner
        // radius, which outlines a five-pointed star.
        var points = new Vector2[10];
        for (int index = 0; index < points.Length; index++)
        {
            float angle = Mathf.Pi * 0.5f + index * Mathf.Pi / 5.0f;
            float radius = index % 2 == 0 ? StarOuterRadius : StarInnerRadius;
            points[index] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }

        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        float half = StarDepth * 0.5f;
        float back = -half;
        // Each of the ten outline edges adds a front triangle fanned from the centre, a mirrored
        // back triangle, and a side quad made of two triangles.
        for (int index = 0; index < points.Length; index++)
        {
            int next = (index + 1) % points.Length;
            AddVertex(tool, new Vector3(0.0f, 0.0f, half), Vector3.Back);
            AddVertex(tool, new Vector3(points[next].X, points[next].Y, half), Vector3.Back);
            AddVertex(tool, new Vector3(points[index].X, points[index].Y, half), Vector3.Back);

            AddVertex(tool, new Vector3(0.0f, 0.0f, back), Vector3.Forward);
            AddVertex(tool, new Vector3(points[index].X, points[index].Y, back), Vector3.Forward);
            AddVertex(tool, new Vector3(points[next].X, points[next].Y, back), Vector3.Forward);

            Vector2 edge = points[next] - points[index];
            // The outline runs counterclockwise, so turning the edge by (y, -x) points the side
            // normal away from the centre.
            Vector3 normal = new Vector3(edge.Y, -edge.X, 0.0f).Normalized();
            Vector3 a = new(points[index].X, points[index].Y, half);
            Vector3 b = new(points[next].X, points[next].Y, half);
            Vector3 c = new(points[index].X, points[index].Y, back);
            Vector3 d = new(points[next].X, points[next].Y, back);
            AddVertex(tool, a, normal);
            AddVertex(tool, c, normal);
            AddVertex(tool, d, normal);
            AddVertex(tool, a, normal);
            AddVertex(tool, d, normal);
            AddVertex(tool, b, normal);
        }

        return tool.Commit();
    }

    private static void AddVertex(SurfaceTool surface, Vector3 vertex, Vector3 normal)
    {
        surface.SetNormal(normal);
        surface.AddVertex(vertex);
    }

    private static float PhaseFor(Guid id)
    {
        byte[] bytes = id.ToByteArray();
        // The first two Guid bytes form a value from 0 to 65535, which is scaled to 0 to Tau. For
        // example, 32768 gives about pi, and the same city always starts at the same angle.
        int value = bytes[0] | (bytes[1] << 8);
        return value / 65535.0f * Mathf.Tau;
    }

    private void Clear()
    {
        foreach (MarkerAnimation marker in _markers)
        {
            if (GodotObject.IsInstanceValid(marker.Root))
            {
                // QueueFree frees the node later in the frame, but the list is emptied at once so
                // Render can refill it.
                marker.Root.QueueFree();
            }
        }

        _markers.Clear();
    }

    private readonly record struct MarkerAnimation(Node3D Root, float Phase);
}
