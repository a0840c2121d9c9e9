/*
 * Draws a floating document marker above each city that is the destination of at least one open
 * contract, coloured by whether that city's open offers are public, private or both. Render
 * rebuilds every marker from the game state, _Process animates them each frame, UpdateMarkerZoom
 * rescales them for the camera size, and TryHit picks a marker from a screen click. The marker
 * list is the state these methods share, and the three materials built in _Ready must exist before
 * Render runs.
 */
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.World;

namespace ValteBex.Rendering;

public partial class ContractMarkerRenderer : Node3D
{
    private const float MarkerHeight = 1.12f;
    private const float ReferenceCameraSize = 25.0f;
    private const float MinimumMarkerScale = 0.78f;
    private const float MaximumMarkerScale = 2.15f;
    /// <summary>
    /// Each entry keeps the node together with its resting position, so the hover offset is
    /// reapplied from that position each frame rather than added up.
    /// </summary>
    private readonly System.Collections.Generic.List<MarkerAnimation> _markers = new();
    private StandardMaterial3D _publicMaterial = null!;
    private StandardMaterial3D _privateMaterial = null!;
    private StandardMaterial3D _combinedMaterial = null!;
    /// <summary>
    /// Static and shared by every material of every instance. It is built on first use and rebuilt
    /// by the next CreateMarkerMaterial call after ReleaseRuntimeResources has disposed it.
    /// </summary>
    private static Texture2D? _softDocumentTexture;
    private double _animationTime;
    private float _zoomScale = 1.0f;

    public static void ReleaseRuntimeResources()
    {
        _softDocumentTexture?.Dispose();
        _softDocumentTexture = null;
    }

    public override void _Ready()
    {
        _publicMaterial = CreateMarkerMaterial(new Color("#D8A83E"));
        _privateMaterial = CreateMarkerMaterial(new Color("#4FB6B2"));
        _combinedMaterial = CreateMarkerMaterial(new Color("#F1C85A"));
    }

    public override void _Process(double delta)
    {
        _animationTime += delta;
        foreach (var marker in _markers)
        {
            if (!GodotObject.IsInstanceValid(marker.Root)) continue;
            // The scale pulses by up to 5.5% and the marker bobs by up to 0.035 units. Each
            // marker's phase offsets its sine waves so that markers do not move in step.
            float pulse = 1.0f + Mathf.Sin((float)_animationTime * 2.1f + marker.Phase) * 0.055f;
            float hover = Mathf.Sin((float)_animationTime * 1.55f + marker.Phase) * 0.035f;
            marker.Root.Position = marker.BasePosition + Vector3.Up * hover;
            // The zoom factor multiplies the pulse, so zoom changes take effect on the next frame
            // without the markers being rebuilt.
            marker.Root.Scale = Vector3.One * (_zoomScale * pulse);
        }
    }

    public void Render(GameState state)
    {
        // Markers are rebuilt from scratch on every call, so stale destinations disappear.
        Clear();
        var terrainSampler = new TerrainHeightSampler(state.World);
        foreach (var offer in GetOffersByDestination(state))
        {
            var destination = state.World.Cities.FirstOrDefault(candidate => candidate.Id == offer.Key);
            // Contracts whose destination id matches no city are skipped.
            if (destination is null) continue;

            var economicOffset = StructureSitePlanner.GetEconomicSiteOffset(state.World, destination);
            var position = HexGeometry.Centre(destination.Location) + economicOffset;
            // The height is sampled at the offset position, so the marker stays MarkerHeight above
            // the ground under it, not above the hex centre.
            position.Y = terrainSampler.GetHeight(position) + MarkerHeight;
            AddMarker(position, offer.Value.HasPublic, offer.Value.HasPrivate, destination.Id);
        }
    }

    public void UpdateMarkerZoom(float cameraSize)
    {
        // The size is clamped to at least 1, which keeps zero or negative sizes out of the square
        // root.
        var safeSize = Mathf.Max(1.0f, cameraSize);
        // Markers grow with the square root of the size. For example, 100 gives sqrt(4) = 2, and 4
        // gives 0.4, which is clamped up to 0.78.
        _zoomScale = Mathf.Clamp(
            Mathf.Sqrt(safeSize / ReferenceCameraSize), MinimumMarkerScale, MaximumMarkerScale);
    }

    public bool TryHit(Camera3D camera, Vector2 screenPosition, out bool showPrivate)
    {
        showPrivate = false;
        // This is a 30-pixel radius, kept squared so it can be compared without taking a square
        // root.
        const float maximumScreenDistanceSquared = 900f;
        // The first marker in list order that lies within range wins, not the nearest one.
        foreach (var marker in _markers)
        {
            if (!GodotObject.IsInstanceValid(marker.Root) || camera.IsPositionBehind(marker.Root.GlobalPosition))
                continue;
            var projected = camera.UnprojectPosition(marker.Root.GlobalPosition);
            if (projected.DistanceSquaredTo(screenPosition) > maximumScreenDistanceSquared)
                continue;

            // Private offers are shown only for a marker with no public offer. A marker with both
            // offers reports false here.
            showPrivate = marker.HasPrivate && !marker.HasPublic;
            return true;
        }

        return false;
    }

    private void AddMarker(Vector3 position, bool hasPublic, bool hasPrivate, System.Guid cityId)
    {
        var root = new Node3D
        {
            Name = $"ContractMarker_{cityId:N}",
            Position = position,
            Scale = Vector3.One * _zoomScale
        };
        AddChild(root);

        // A marker with both kinds of offer uses the combined colour, and a marker with only a
        // private offer uses the private colour. Anything else falls back to the public colour.
        var material = hasPublic && hasPrivate ? _combinedMaterial :
            hasPrivate ? _privateMaterial : _publicMaterial;
        var card = new MeshInstance3D
        {
            Name = "ContractDocument",
            Mesh = new QuadMesh { Size = new Vector2(0.34f, 0.43f) },
            Layers = 2u,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        card.SetSurfaceOverrideMaterial(0, material);
        root.AddChild(card);

        // The symbol skips depth testing so that it stays visible through terrain, like the card
        // material.
        var symbol = new Label3D
        {
            Name = "ContractSymbol",
            Text = "!",
            Position = new Vector3(0.0f, -0.005f, 0.008f),
            FontSize = 42,
            PixelSize = 0.0065f,
            Modulate = new Color("#171D21"),
            OutlineModulate = new Color(1.0f, 1.0f, 1.0f, 0.22f),
            OutlineSize = 5,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            Layers = 2u,
            FixedSize = false
        };
        root.AddChild(symbol);
        _markers.Add(new MarkerAnimation(root, position, PhaseFor(cityId), hasPublic, hasPrivate));
    }

    private static System.Collections.Generic.Dictionary<System.Guid, ContractOffers> GetOffersByDestination(
        GameState state)
    {
        var offers = new System.Collections.Generic.Dictionary<System.Guid, ContractOffers>();
        foreach (var contract in state.PublicContracts)
        {
            bool publicAvailable = !contract.IsPrivate && contract.IsActive(state.CurrentYear);
            bool privateAvailable = contract.IsAvailablePrivate(state.CurrentYear);
            if (!publicAvailable && !privateAvailable) continue;
            // When the city has no entry yet, existing is the default, with both flags false, so
            // the OR below starts from nothing.
            offers.TryGetValue(contract.DestinationCityId, out var existing);
            offers[contract.DestinationCityId] = new ContractOffers(
                existing.HasPublic || publicAvailable,
                existing.HasPrivate || privateAvailable);
        }

        return offers;
    }

    private static StandardMaterial3D CreateMarkerMaterial(Color colour)
    {
        // Lazily creates the shared texture so that all three materials sample the same image.
        _softDocumentTexture ??= CreateSoftDocumentTexture();
        return new StandardMaterial3D
        {
            AlbedoColor = new Color(colour.R, colour.G, colour.B, 0.94f),
            AlbedoTexture = _softDocumentTexture,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.OpaqueOnly,
            EmissionEnabled = true,
            Emission = colour,
            EmissionTexture = _softDocumentTexture,
            EmissionEnergyMultiplier = 1.65f,
            Roughness = 0.28f,
            Metallic = 0.18f,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            NoDepthTest = true,
            RenderPriority = 8
        };
    }

    private static Texture2D CreateSoftDocumentTexture()
    {
        const int width = 96;
        const int height = 120;
        var image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            // Maps each pixel centre into the range -1 to 1 on both axes.
            var uv = new Vector2((x + 0.5f) / width * 2f - 1f, (y + 0.5f) / height * 2f - 1f);
            // Builds a signed distance to a rounded rectangle with half extents 0.5 and 0.62 and
            // corner radius 0.18. The distance is negative inside the rectangle.
            var q = new Vector2(Mathf.Abs(uv.X) - 0.5f + 0.18f, Mathf.Abs(uv.Y) - 0.62f + 0.18f);
            var outside = new Vector2(Mathf.Max(q.X, 0f), Mathf.Max(q.Y, 0f));
            float distance = outside.Length() + Mathf.Min(Mathf.Max(q.X, q.Y), 0f) - 0.18f;
            float fill = 1f - Mathf.SmoothStep(-0.025f, 0.035f, distance);
            float glow = 1f - Mathf.SmoothStep(0.020f, 0.42f, distance);
            // The solid card fades out over a thin edge band, while a fainter glow at 34% alpha
            // extends to a distance of 0.42 outside it. Pixels are white, so the colour comes from
            // the material.
            float alpha = Mathf.Max(fill * 0.96f, glow * 0.34f);
            image.SetPixel(x, y, new Color(1, 1, 1, alpha));
        }

        return ImageTexture.CreateFromImage(image);
    }

    private static float PhaseFor(System.Guid id)
    {
        var bytes = id.ToByteArray();
        // Reads the first two bytes as a little-endian value from 0 to 65535. For example, 0 maps
        // to a phase of 0, and 65535 maps to Tau.
        int value = bytes[0] | (bytes[1] << 8);
        return value / 65535.0f * Mathf.Tau;
    }

    private void Clear()
    {
        foreach (var marker in _markers)
            if (GodotObject.IsInstanceValid(marker.Root)) marker.Root.QueueFree();
        _markers.Clear();
    }

    private readonly record struct ContractOffers(bool HasPublic, bool HasPrivate);
    private readonly record struct MarkerAnimation(
        Node3D Root, Vector3 BasePosition, float Phase, bool HasPublic, bool HasPrivate);
}
