/*
 * Draws moving train markers over a hex map as Godot sprites. The host pushes data in through
 * setters: game state, company colours, the selected train and the camera. SetState rebuilds
 * lookup indexes of trains, routes and tunnel endpoints. Each frame, _Process walks the enabled,
 * running services and works out each train's pose from its run state, elapsed time and a cached
 * track path. It then places a train sprite and a shadow sprite, and the shadow is shown only for
 * the selected train. Locomotive, carriage and whole-consist textures are painted pixel by pixel
 * into Images and cached under string keys. Each service also keeps a hash signature, so its
 * texture is rebuilt only when what it depicts changes.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Core;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.UI;

public partial class TrainMapOverlay : Control
{
    /// <summary>
    /// Horizontal hex scale: HexToWorld places columns 1.5 * 14 = 21 world units apart.
    /// </summary>
    private const float HexSize = 14.0f;
    /// <summary>
    /// Row spacing used by HexToWorld; odd columns are offset by half of it.
    /// </summary>
    private const float HexHeight = 24.248f;
    /// <summary>
    /// Colour strings from SetCompanyColours, turned into a Color through GameTheme.CompanyColor
    /// when used; services whose company has no entry are drawn white.
    /// </summary>
    private readonly Dictionary<Guid, string> _companyColourById = new();
    /// <summary>
    /// Whatever TrackRouteFinder returns is stored under the company and end hexes, including a
    /// null or empty result, so a lookup with no route is not repeated. Cleared in SetState only
    /// when a different World is supplied.
    /// </summary>
    private readonly Dictionary<PathKey, List<MapEdge>> _pathCache = new();
    private readonly Dictionary<string, Texture2D> _locomotiveTextures = new();
    private readonly Dictionary<string, Texture2D> _carriageTextures = new();
    /// <summary>
    /// Whole-consist textures keyed by colour, era, special flag and each car's kind, load type and
    /// fill level, so services with matching consists share one texture.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _consistTextures = new();
    /// <summary>
    /// The last visual built for each service, with the signature it was built from; reused while
    /// the signature still matches.
    /// </summary>
    private readonly Dictionary<Guid, CachedConsistVisual> _consistVisualByServiceId = new();
    private readonly Dictionary<Guid, CompanyTrain> _trainsById = new();
    private readonly Dictionary<Guid, TrainRoute> _routesById = new();
    /// <summary>
    /// How many tunnel edges touch each hex, split by the company the edge is attributed to (null
    /// when it has none); read by HasConnectedTunnelAt.
    /// </summary>
    private readonly Dictionary<(Guid? CompanyId, HexCoordinate Coordinate), int> _tunnelCounts = new();
    /// <summary>
    /// Created lazily in UpdateTrainSprite. When a service stops running its entries are kept and
    /// hidden, not freed.
    /// </summary>
    private readonly Dictionary<Guid, (Sprite2D Train, Sprite2D Shadow)> _serviceSprites = new();
    /// <summary>
    /// Refilled each frame with the services that received a pose, and used to hide every other
    /// sprite.
    /// </summary>
    private readonly HashSet<Guid> _visibleServiceIds = new();
    private GameState? _state;
    private World.World? _world;
    private Guid? _selectedTrainId;
    private float _zoom = 1.0f;
    /// <summary>
    /// Screen offset added after zoom in WorldToScreen.
    /// </summary>
    private Vector2 _pan = new(40, 40);

    public override void _Ready()
    {
        // With Ignore the overlay receives no mouse events, so clicks reach the controls beneath
        // it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Call again whenever trains, routes or tunnel edges change, because _Process reads only the
    /// indexes built here.
    /// </summary>
    public void SetState(GameState state)
    {
        // Cached paths depend on the world's edges, so they are dropped only when a different
        // World object is supplied; calls with the same world keep them.
        if (_world != state.World)
        {
            _world = state.World;
            _pathCache.Clear();
        }

        _state = state;
        RebuildStateIndexes(state);
    }

    /// <summary>
    /// Rebuilds the id lookups and tunnel counts from scratch; earlier contents are discarded, not
    /// merged.
    /// </summary>
    private void RebuildStateIndexes(GameState state)
    {
        _trainsById.Clear();
        foreach (var train in state.CompanyTrains)
            _trainsById[train.Id] = train;
        _routesById.Clear();
        foreach (var route in state.TrainRoutes)
            _routesById[route.Id] = route;
        _tunnelCounts.Clear();
        // Each tunnel edge adds one to both endpoint hexes. For example, two tunnel edges of the
        // same company meeting at hex H leave a count of 2 at H.
        foreach (var edge in state.World.Edges.Where(edge => edge.TrackStructure == TrackStructureType.Tunnel))
        {
            // Attribution order is owner, then builder, then queued; HasConnectedTunnelAt uses the
            // same order so its keys line up with these.
            var company = edge.OwnerCompanyId ?? edge.BuildingCompanyId ?? edge.QueuedCompanyId;
            IncrementTunnelCount(company, edge.A);
            IncrementTunnelCount(company, edge.B);
        }
    }

    private void IncrementTunnelCount(Guid? companyId, HexCoordinate coordinate)
    {
        var key = (companyId, coordinate);
        // GetValueOrDefault yields 0 for a new key, so the first edge stores 1.
        _tunnelCounts[key] = _tunnelCounts.GetValueOrDefault(key) + 1;
    }

    /// <summary>
    /// Replaces the whole colour table; companies left out fall back to white.
    /// </summary>
    public void SetCompanyColours(IReadOnlyDictionary<Guid, string> colours)
    {
        _companyColourById.Clear();
        foreach (var pair in colours)
            _companyColourById[pair.Key] = pair.Value;
    }

    /// <summary>
    /// Takes effect on the next frame, when UpdateTrainSprite sets shadow visibility from it.
    /// </summary>
    public void SetSelectedTrain(Guid? trainId) => _selectedTrainId = trainId;

    /// <summary>
    /// Both values are read on the next frame by WorldToScreen and GetMarkerScale.
    /// </summary>
    public void SetCamera(float zoom, Vector2 pan)
    {
        _zoom = zoom;
        _pan = pan;
    }

    public override void _Process(double delta)
    {
        // Nothing is drawn until SetState has been called.
        if (_state is null) return;
        _visibleServiceIds.Clear();
        // Counts only services that get a marker, in TrainServices order. GetTrainMarkerOffset
        // cycles this index through four offsets, so a marker can change offset when an earlier
        // service starts or stops.
        var marker = 0;
        foreach (var service in _state.TrainServices)
        {
            if (!service.IsEnabled || !service.IsRunning)
                continue;
            // Skipped services would otherwise break the pose code, which indexes route.Stops and
            // looks trains and routes up by id.
            if (!_trainsById.TryGetValue(service.CompanyTrainId, out var train)
                || !_routesById.TryGetValue(service.TrainRouteId, out var route)
                || route.Stops.Count == 0)
                continue;
            _visibleServiceIds.Add(service.Id);
            UpdateTrainSprite(service, train, route, marker++);
        }
        // Sprites of services not updated this frame are hidden. Visible ones keep the shadow
        // visibility that UpdateTrainSprite just set.
        foreach (var pair in _serviceSprites)
        {
            var visible = _visibleServiceIds.Contains(pair.Key);
            pair.Value.Train.Visible = visible;
            if (!visible) pair.Value.Shadow.Visible = false;
        }
    }

    /// <summary>
    /// Places one service's train and shadow sprites from the current pose, zoom-based scale,
    /// company colour and cached consist texture.
    /// </summary>
    private void UpdateTrainSprite(TrainService service, CompanyTrain train, TrainRoute route, int markerIndex)
    {
        // The shadow is added first and given a lower ZIndex, so it draws beneath the train.
        if (!_serviceSprites.TryGetValue(service.Id, out var sprites))
        {
            // This modulate is overwritten on every update below.
            var shadow = new Sprite2D { Centered = true, ZIndex = 0, Modulate = new Color("#F0CB73", 0.42f) };
            var spriteNode = new Sprite2D { Centered = true, ZIndex = 1 };
            sprites = (spriteNode, shadow);
            AddChild(shadow);
            AddChild(spriteNode);
            _serviceSprites[service.Id] = sprites;
        }

        var pose = GetTrainMarkerPose(train, route);
        var scale = GetMarkerScale();
        // The pose is already in screen pixels; the marker offset spreads trains that share a
        // spot.
        var screenPosition = pose.Position + GetTrainMarkerOffset(markerIndex, pose.Direction, scale);
        var companyColour = _companyColourById.TryGetValue(service.CompanyId, out var hex) ? GameTheme.CompanyColor(hex) : Colors.White;
        var visual = GetCachedConsistVisual(service, train, companyColour);
        var texture = visual.Texture;
        // Locomotive length plus 12.1 per car, times scale. At scale 0.5 with 3 cars: 7.5 + 3 *
        // 6.05 = 25.65 px.
        var width = 15.0f * scale + visual.CarCount * (10.5f * scale + 1.6f * scale);
        var height = 12.8f * scale;
        // Non-uniform scale maps the texture's pixel size (40 plus 35 per car wide, 18 tall) onto
        // the computed on-screen size.
        var spriteScale = new Vector2(width / texture.GetWidth(), height / texture.GetHeight());
        // Underground trains are drawn mostly transparent rather than hidden.
        var opacity = pose.IsUnderground ? 0.15f : 1.0f;
        sprites.Train.Texture = texture;
        sprites.Train.Position = screenPosition;
        // A near-zero direction would give no meaningful angle, so rotation falls back to 0.
        sprites.Train.Rotation = pose.Direction.LengthSquared() > 0.0001f ? pose.Direction.Angle() : 0.0f;
        sprites.Train.Scale = spriteScale;
        sprites.Train.Modulate = new Color(1f, 1f, 1f, opacity);
        sprites.Train.Visible = true;
        sprites.Shadow.Texture = texture;
        // The shadow sits slightly down and right, is 22% larger, and is shown only for the
        // selected train, so it serves as the selection highlight.
        sprites.Shadow.Position = screenPosition + new Vector2(1.2f, 2f);
        sprites.Shadow.Rotation = sprites.Train.Rotation;
        sprites.Shadow.Scale = spriteScale * 1.22f;
        sprites.Shadow.Modulate = new Color(0.94f, 0.8f, 0.45f, 0.38f * opacity);
        sprites.Shadow.Visible = _selectedTrainId == train.Id;
    }

    /// <summary>
    /// Returns the cached visual when this service's signature is unchanged; otherwise it builds
    /// the cars, fetches or paints the consist texture, and stores the result.
    /// </summary>
    private CachedConsistVisual GetCachedConsistVisual(TrainService service, CompanyTrain train, Color colour)
    {
        // A train type that is missing from TrainTypes gives the default era.
        var locomotiveEra = _state?.TrainTypes.GetValueOrDefault(train.TrainTypeId)?.Era ?? default;
        var signature = CalculateConsistVisualSignature(service, train, colour, locomotiveEra);
        if (_consistVisualByServiceId.TryGetValue(service.Id, out var cached) && cached.Signature == signature)
            return cached;

        var configuredLoadTypes = GetConfiguredCarriageLoadTypes(service, train);
        var cars = TrainConsistDisplay.CreateCars(train, configuredLoadTypes);
        var visual = new CachedConsistVisual(signature, GetConsistTexture(cars, colour, locomotiveEra, train.IsSpecialEdition), cars.Count);
        _consistVisualByServiceId[service.Id] = visual;
        return visual;
    }

    /// <summary>
    /// Hashes every input that changes the consist image: colour, era, special flag, current leg
    /// and, for each carriage, its id, kind, capacity and either its load or the load type ordered
    /// for this leg.
    /// </summary>
    private static int CalculateConsistVisualSignature(TrainService service, CompanyTrain train, Color colour, TrainEra locomotiveEra)
    {
        var hash = new HashCode();
        hash.Add(colour);
        hash.Add(locomotiveEra);
        hash.Add(train.IsSpecialEdition);
        hash.Add(train.CurrentLegIndex);
        // orders stays null when the service has no orders for the current leg.
        service.OrdersByLegIndex.TryGetValue(train.CurrentLegIndex, out var orders);
        foreach (var carriage in train.Carriages)
        {
            hash.Add(carriage.Id);
            hash.Add(carriage.Kind);
            hash.Add(carriage.Capacity);
            // A carriage's actual load takes precedence over its ordered load type in the
            // signature.
            if (train.LoadsByCarriageId.TryGetValue(carriage.Id, out var load))
            {
                hash.Add(load.LoadType);
                hash.Add(load.Quantity);
            }
            else if (orders is not null && orders.TryGetValue(carriage.Id, out var order))
                hash.Add(order.LoadType);
        }
        return hash.ToHashCode();
    }

    public override void _Draw()
    {
        // Main train rendering is sprite based in _Process().
    }

    /// <summary>
    /// Immediate-mode version of the sprite path. It skips poses more than 80 px outside the
    /// control, then draws an optional selection box and the consist. Its draw calls are only valid
    /// while the control is drawing.
    /// </summary>
    private void DrawTrainMarker(TrainService service, CompanyTrain train, TrainRoute route, int markerIndex)
    {
        var pose = GetTrainMarkerPose(train, route);
        // The cull test uses the pose position before the marker offset is added.
        if (pose.Position.X < -80.0f || pose.Position.Y < -80.0f
            || pose.Position.X > Size.X + 80.0f || pose.Position.Y > Size.Y + 80.0f)
            return;

        var colour = _companyColourById.TryGetValue(service.CompanyId, out var hex)
            ? GameTheme.CompanyColor(hex)
            : Colors.White;
        var scale = GetMarkerScale();
        var screenPosition = pose.Position + GetTrainMarkerOffset(markerIndex, pose.Direction, scale);
        var opacity = pose.IsUnderground ? 0.15f : 1.0f;
        var configuredLoadTypes = GetConfiguredCarriageLoadTypes(service, train);
        var cars = TrainConsistDisplay.CreateCars(train, configuredLoadTypes);
        var locomotiveEra = _state?.TrainTypes.GetValueOrDefault(train.TrainTypeId)?.Era ?? default;

        if (_selectedTrainId == train.Id)
            DrawSelection(screenPosition, pose.Direction, scale, cars.Count, opacity);
        DrawSpriteConsist(cars, screenPosition, pose.Direction, colour, scale, opacity, locomotiveEra, train.IsSpecialEdition);
    }

    /// <summary>
    /// Draws the consist texture centred on the marker and rotated to the direction of travel.
    /// </summary>
    private void DrawSpriteConsist(
        IReadOnlyList<TrainConsistCar> cars,
        Vector2 center,
        Vector2 direction,
        Color companyColour,
        float scale,
        float opacity,
        TrainEra locomotiveEra,
        bool isSpecialEdition)
    {
        var locomotiveWidth = 15.0f * scale;
        var carriageWidth = 10.5f * scale;
        var gap = 1.6f * scale;
        var height = 6.4f * scale;
        // Same length formula as the sprite; the rect spans from -height to +height, giving 12.8 *
        // scale in total, which matches the sprite's height.
        var totalWidth = locomotiveWidth + cars.Count * (carriageWidth + gap);
        var angle = direction.LengthSquared() > 0.0001f ? direction.Angle() : 0.0f;
        // The canvas is rotated about the marker so the rect can be given relative to the origin;
        // the reset afterwards keeps later draws unrotated.
        DrawSetTransform(center, angle, Vector2.One);
        DrawTextureRect(
            GetConsistTexture(cars, companyColour, locomotiveEra, isSpecialEdition),
            new Rect2(-totalWidth / 2.0f, -height, totalWidth, height * 2.0f),
            false,
            new Color(1, 1, 1, opacity));
        DrawSetTransform(Vector2.Zero, 0.0f, Vector2.One);
    }

    /// <summary>
    /// Draws a translucent drop box and an outline around a consist of carCount cars.
    /// </summary>
    private void DrawSelection(Vector2 center, Vector2 direction, float scale, int carCount, float opacity)
    {
        var length = 15.0f * scale + carCount * (10.5f * scale + 1.6f * scale);
        var height = 6.4f * scale;
        var angle = direction.LengthSquared() > 0.0001f ? direction.Angle() : 0.0f;
        // Consist bounds padded by 3 * scale on each end and 2 * scale above and below.
        var rect = new Rect2(-length / 2.0f - 3.0f * scale, -height - 2.0f * scale, length + 6.0f * scale, height * 2.0f + 4.0f * scale);
        // The dark box goes down first at the same offset as the sprite shadow, then the outline
        // is drawn at the true position.
        DrawSetTransform(center + new Vector2(1.2f, 2.0f), angle, Vector2.One);
        DrawRect(rect, new Color(0, 0, 0, 0.38f * opacity));
        DrawSetTransform(center, angle, Vector2.One);
        // The outline width never drops below 1.4 px when zoomed out.
        DrawRect(rect, new Color(0.94f, 0.80f, 0.45f, opacity), false, Mathf.Max(1.4f, 2.0f * scale));
        DrawSetTransform(Vector2.Zero, 0.0f, Vector2.One);
    }

    /// <summary>
    /// Paints the cars left to right, 35 px apart, and then the locomotive at the right end. With
    /// zero rotation pointing along +x, the locomotive leads in the direction of travel.
    /// </summary>
    private Texture2D GetConsistTexture(
        IReadOnlyList<TrainConsistCar> cars,
        Color colour,
        TrainEra locomotiveEra,
        bool isSpecialEdition)
    {
        // Fill is load in quarters, rounded up. Quantity 30 of capacity 100 gives ceil(1.2) = 2;
        // zero or negative capacity gives 0.
        var carKey = string.Join(';', cars.Select(car =>
        {
            var fill = car.Capacity <= 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt((float)car.Quantity / car.Capacity * 4.0f), 0, 4);
            return $"{car.Kind}:{car.LoadType}:{fill}";
        }));
        // Built from the same parts as the locomotive and carriage keys, so an identical consist
        // on another service reuses this texture.
        var key = $"{colour.ToHtml()}|era:{locomotiveEra}|special:{isSpecialEdition}|{carKey}";
        if (_consistTextures.TryGetValue(key, out var cached)) return cached;
        var widthPerCar = 32;
        var height = 18;
        // Width is 40 for the locomotive plus 32 + 3 per car; 3 cars give 145 x 18 px.
        var image = Image.CreateEmpty(40 + cars.Count * (widthPerCar + 3), height, false, Image.Format.Rgba8);
        image.Fill(Colors.Transparent);
        var offset = 0;
        foreach (var car in cars)
        {
            var carriageImage = GetCarriageTexture(car, colour).GetImage();
            image.BlendRect(carriageImage, new Rect2I(0, 0, widthPerCar, height), new Vector2I(offset, 0));
            offset += widthPerCar + 3;
        }
        var locomotiveImage = GetLocomotiveTexture(colour, locomotiveEra, isSpecialEdition).GetImage();
        // After the loop, offset equals cars.Count * 35, which places the locomotive right after
        // the last car.
        image.BlendRect(locomotiveImage, new Rect2I(0, 0, 40, height), new Vector2I(offset, 0));
        var texture = ImageTexture.CreateFromImage(image);
        _consistTextures[key] = texture;
        return texture;
    }

    /// <summary>
    /// Paints and caches one locomotive image per colour, era and special flag.
    /// </summary>
    private Texture2D GetLocomotiveTexture(Color colour, TrainEra locomotiveEra, bool isSpecialEdition)
    {
        var key = $"{colour.ToHtml()}|era:{locomotiveEra}|special:{isSpecialEdition}";
        if (_locomotiveTextures.TryGetValue(key, out var cached)) return cached;

        var image = Image.CreateEmpty(40, 18, false, Image.Format.Rgba8);
        image.Fill(Colors.Transparent);

        // The translucent shadow block goes down first so the body painted over it leaves only its
        // edges showing.
        image.FillRect(new Rect2I(3, 5, 35, 12), new Color(0, 0, 0, 0.34f));
        // TrainConsistRenderer maps the era to a profile; any profile other than Diesel or
        // Electric is drawn as steam.
        switch (TrainConsistRenderer.GetLocomotiveProfile(locomotiveEra))
        {
            case TrainLocomotiveProfile.Diesel:
                DrawDieselLocomotiveTexture(image, colour);
                break;
            case TrainLocomotiveProfile.Electric:
                DrawElectricLocomotiveTexture(image, colour);
                break;
            default:
                DrawSteamLocomotiveTexture(image, colour);
                break;
        }

        // Special editions get an extra overlay: eight 2x2 squares stepping from (5,11) up to
        // (12,4), plus a small gold mark.
        if (isSpecialEdition)
        {
            var cyan = new Color("#60E0E5");
            for (var offset = 0; offset < 8; offset++)
                image.FillRect(new Rect2I(5 + offset, 11 - offset, 2, 2), cyan);
            var gold = new Color("#F0CB73");
            image.FillRect(new Rect2I(29, 8, 5, 1), gold);
            image.FillRect(new Rect2I(31, 6, 1, 5), gold);
            image.SetPixel(30, 7, gold);
            image.SetPixel(32, 7, gold);
            image.SetPixel(30, 9, gold);
            image.SetPixel(32, 9, gold);
        }

        var texture = ImageTexture.CreateFromImage(image);
        _locomotiveTextures[key] = texture;
        return texture;
    }

    /// <summary>
    /// Each FillRect overwrites earlier ones, so the layers run back to front: outline, body, tall
    /// block on the right, then top details and wheels.
    /// </summary>
    private static void DrawSteamLocomotiveTexture(Image image, Color colour)
    {
        var outline = new Color("#101418");
        var gold = new Color("#F0CB73");
        image.FillRect(new Rect2I(1, 4, 37, 10), outline);
        image.FillRect(new Rect2I(2, 5, 24, 8), colour.Darkened(0.08f));
        image.FillRect(new Rect2I(5, 6, 18, 6), colour.Lightened(0.04f));
        image.FillRect(new Rect2I(26, 2, 10, 13), outline);
        image.FillRect(new Rect2I(27, 3, 8, 11), colour.Lightened(0.18f));
        image.FillRect(new Rect2I(29, 5, 4, 5), new Color("#172025"));
        image.FillRect(new Rect2I(5, 1, 5, 4), outline);
        image.FillRect(new Rect2I(4, 0, 7, 2), outline);
        image.FillRect(new Rect2I(17, 2, 5, 3), gold);
        image.FillRect(new Rect2I(6, 7, 15, 3), gold);
        // Wheel pairs at x 4 and 15, each 7 px wide.
        DrawTopDownWheelPair(image, 4, 7);
        DrawTopDownWheelPair(image, 15, 7);
    }

    private static void DrawDieselLocomotiveTexture(Image image, Color colour)
    {
        var outline = new Color("#101418");
        var cab = new Color("#172A32");
        var roof = colour.Lightened(0.18f);
        image.FillRect(new Rect2I(1, 4, 37, 10), outline);
        image.FillRect(new Rect2I(2, 5, 35, 8), colour.Darkened(0.08f));
        image.FillRect(new Rect2I(25, 2, 11, 13), outline);
        image.FillRect(new Rect2I(26, 3, 9, 11), roof);
        image.FillRect(new Rect2I(28, 5, 5, 5), cab);
        image.FillRect(new Rect2I(4, 6, 20, 2), roof);
        // Four dark slats at x 7, 11, 15 and 19.
        for (var slat = 0; slat < 4; slat++)
            image.FillRect(new Rect2I(7 + slat * 4, 9, 2, 3), outline);
        image.FillRect(new Rect2I(20, 3, 3, 2), outline);
        DrawTopDownWheelPair(image, 4, 7);
        DrawTopDownWheelPair(image, 27, 7);
    }

    private static void DrawElectricLocomotiveTexture(Image image, Color colour)
    {
        var outline = new Color("#101418");
        var cab = new Color("#17313B");
        var gold = new Color("#F0CB73");
        image.FillRect(new Rect2I(3, 3, 34, 12), outline);
        image.FillRect(new Rect2I(1, 6, 38, 6), outline);
        image.FillRect(new Rect2I(4, 4, 32, 10), colour.Darkened(0.04f));
        image.FillRect(new Rect2I(2, 7, 36, 4), colour.Darkened(0.04f));
        image.FillRect(new Rect2I(5, 5, 6, 4), cab);
        image.FillRect(new Rect2I(29, 5, 6, 4), cab);
        image.FillRect(new Rect2I(6, 11, 28, 2), gold);
        image.FillRect(new Rect2I(18, 1, 5, 1), gold);
        // Single gold pixels arranged around the strip drawn on row 1.
        image.SetPixel(17, 2, gold); image.SetPixel(21, 2, gold);
        image.SetPixel(16, 3, gold); image.SetPixel(22, 3, gold);
        image.SetPixel(17, 4, gold); image.SetPixel(21, 4, gold);
        DrawTopDownWheelPair(image, 5, 7);
        DrawTopDownWheelPair(image, 28, 7);
    }

    /// <summary>
    /// Wheels show as strips along the top (rows 0–1) and bottom (rows 14–15) edges over the same x
    /// range, as seen from above.
    /// </summary>
    private static void DrawTopDownWheelPair(Image image, int x, int width)
    {
        var wheel = new Color("#090B0C");
        image.FillRect(new Rect2I(x, 0, width, 2), wheel);
        image.FillRect(new Rect2I(x, 14, width, 2), wheel);
    }

    /// <summary>
    /// Paints and caches one 32x18 carriage image per kind, load type, fill level and accent
    /// colour.
    /// </summary>
    private Texture2D GetCarriageTexture(TrainConsistCar car, Color accent)
    {
        // Same quarter rounding as the consist key, so each cached consist matches its carriage
        // images.
        var fill = car.Capacity <= 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt((float)car.Quantity / car.Capacity * 4.0f), 0, 4);
        var key = $"{car.Kind}:{car.LoadType}:{fill}:{accent.ToHtml()}";
        if (_carriageTextures.TryGetValue(key, out var cached)) return cached;

        var load = TrainConsistRenderer.GetLoadColor(car.LoadType);
        // Freight bodies take the load colour and the other kinds take the lightened company
        // accent; the frame colour is fixed for Passenger and Mail and is a darkened load colour
        // for everything else.
        var body = car.Kind == CarriageKind.Freight ? load : accent.Lightened(0.12f);
        var frame = car.Kind switch
        {
            CarriageKind.Passenger => new Color("#A85F37"),
            CarriageKind.Mail => new Color("#556A8F"),
            _ => load.Darkened(0.58f)
        };

        var image = Image.CreateEmpty(32, 18, false, Image.Format.Rgba8);
        image.Fill(Colors.Transparent);
        image.FillRect(new Rect2I(3, 4, 27, 12), new Color(0, 0, 0, 0.30f));
        image.FillRect(new Rect2I(1, 2, 28, 12), new Color("#101418"));
        image.FillRect(new Rect2I(2, 3, 26, 10), body);
        image.FillRect(new Rect2I(3, 4, 24, 8), frame);
        // Four pips, with the first fill of them lit; fill 2 lights pips 0 and 1.
        for (int pip = 0; pip < 4; pip++)
        {
            var colour = pip < fill ? body.Lightened(0.30f) : new Color("#151B1F");
            image.FillRect(new Rect2I(5 + pip * 6, 6, 4, 4), colour);
        }
        image.FillRect(new Rect2I(4, 0, 5, 2), new Color("#090B0C"));
        image.FillRect(new Rect2I(20, 0, 5, 2), new Color("#090B0C"));
        image.FillRect(new Rect2I(4, 14, 5, 2), new Color("#090B0C"));
        image.FillRect(new Rect2I(20, 14, 5, 2), new Color("#090B0C"));
        var texture = ImageTexture.CreateFromImage(image);
        _carriageTextures[key] = texture;
        return texture;
    }

    /// <summary>
    /// Cases are tried in this order: positioning toward the first stop, stopped at headquarters
    /// away from the first stop, running along a leg, and finally parked at the current stop. The
    /// first two need a known headquarters.
    /// </summary>
    private TrainMarkerPose GetTrainMarkerPose(CompanyTrain train, TrainRoute route)
    {
        if (_state is not null && route.Stops.Count > 0
            && TryGetHeadquartersLocation(train.CompanyId, out var headquarters))
        {
            var destination = route.Stops[0].Location;
            if (train.RunState == TrainRunState.PositioningToRouteStart)
            {
                // Starts from the state machine's positioning location, or from headquarters when
                // it has none.
                var positioningStart = TrainStateMachine.GetPositioningStartLocation(_state, train) ?? headquarters;
                var positioningDuration = TrainStateMachine.GetPositioningTravelSeconds(_state, train, route);
                var positioningProgress = Mathf.Clamp((float)(train.StateElapsedSeconds / positioningDuration), 0.0f, 1.0f);
                var positioningPath = GetCachedPath(route.CompanyId, positioningStart, destination);
                if (positioningPath is not null && positioningPath.Count > 0)
                {
                    // Turns the time fraction into a fraction of distance along the path before
                    // sampling.
                    positioningProgress = (float)TrainStateMachine.GetPathDistanceProgress(_state, positioningPath, positioningProgress);
                    var sample = GetPoseAlongTrackPath(positioningStart, positioningPath, positioningProgress);
                    return new TrainMarkerPose(WorldToScreen(sample.Position), GetScreenDirection(sample.Position, sample.Position + sample.Direction), sample.IsUnderground);
                }

                // With no track path, the marker moves in a straight line between hex centres.
                var fromPositioning = HexToWorld(positioningStart);
                var toPositioning = HexToWorld(destination);
                return new TrainMarkerPose(WorldToScreen(fromPositioning.Lerp(toPositioning, positioningProgress)), GetScreenDirection(fromPositioning, toPositioning));
            }
            // A stopped train whose headquarters is the first stop falls through to the later
            // cases.
            if (train.RunState == TrainRunState.Stopped && headquarters != destination)
            {
                var fromHome = HexToWorld(headquarters);
                var toHome = HexToWorld(destination);
                return new TrainMarkerPose(WorldToScreen(fromHome), GetScreenDirection(fromHome, toHome));
            }
        }

        if (train.RunState == TrainRunState.Running && route.Legs.Count > 0)
        {
            // The clamp keeps an out-of-range leg index from indexing past route.Legs.
            var legIndex = Math.Clamp(train.CurrentLegIndex, 0, route.Legs.Count - 1);
            var leg = route.Legs[legIndex];
            var duration = _state is null ? 5.0 : TrainStateMachine.GetLegTravelSeconds(_state, train, route);
            var progress = Mathf.Clamp((float)(train.StateElapsedSeconds / duration), 0.0f, 1.0f);
            var start = route.Stops[leg.FromStopIndex].Location;
            var end = route.Stops[leg.ToStopIndex].Location;
            // The ends are swapped and progress is inverted. In the straight-line case the point
            // stays the same fraction from the original start while the marker faces back toward
            // it; 0.25 becomes 0.75 along the reversed path.
            if (train.IsReturningForTraffic)
            {
                (start, end) = (end, start);
                progress = 1.0f - progress;
            }
            var path = GetCachedPath(route.CompanyId, start, end);
            if (path is not null && path.Count > 0)
            {
                // The path is non-null only when _state is set, since GetCachedPath returns null
                // otherwise.
                progress = (float)TrainStateMachine.GetPathDistanceProgress(_state!, path, progress);
                var sample = GetPoseAlongTrackPath(start, path, progress);
                return new TrainMarkerPose(WorldToScreen(sample.Position), GetScreenDirection(sample.Position, sample.Position + sample.Direction), sample.IsUnderground);
            }

            var from = HexToWorld(start);
            var to = HexToWorld(end);
            return new TrainMarkerPose(WorldToScreen(from.Lerp(to, progress)), GetScreenDirection(from, to));
        }

        // Parked pose at the current stop, facing the next stop, or the previous one at the last
        // stop. With 3 stops at index 2, next clamps to 2, so stop 1 is used. With a single stop
        // both points coincide and the direction falls back to Right.
        var fallbackStopIndex = Math.Clamp(train.CurrentStopIndex, 0, route.Stops.Count - 1);
        var fallbackLocation = route.Stops[fallbackStopIndex].Location;
        var nextIndex = route.Stops.Count <= 1 ? fallbackStopIndex : Math.Clamp(fallbackStopIndex + 1, 0, route.Stops.Count - 1);
        if (nextIndex == fallbackStopIndex && fallbackStopIndex > 0) nextIndex = fallbackStopIndex - 1;
        var fallback = HexToWorld(fallbackLocation);
        var nextWorld = HexToWorld(route.Stops[nextIndex].Location);
        return new TrainMarkerPose(WorldToScreen(fallback), GetScreenDirection(fallback, nextWorld));
    }

    /// <summary>
    /// Resolves company, then headquarters city, then location; returns false if either lookup
    /// fails.
    /// </summary>
    private bool TryGetHeadquartersLocation(Guid companyId, out HexCoordinate location)
    {
        location = default;
        var headquartersCityId = _state?.Companies.FirstOrDefault(company => company.Id == companyId)?.HeadquartersCityId;
        if (!headquartersCityId.HasValue) return false;
        var city = _state!.World.Cities.FirstOrDefault(city => city.Id == headquartersCityId.Value);
        if (city is null) return false;
        location = city.Location;
        return true;
    }

    private List<MapEdge>? GetCachedPath(Guid companyId, HexCoordinate from, HexCoordinate to)
    {
        if (_state is null)
            return null;
        var key = new PathKey(companyId, from, to);
        if (_pathCache.TryGetValue(key, out var existing))
            return existing;

        var path = TrackRouteFinder.FindPath(_state, companyId, from, to);
        _pathCache[key] = path;
        return path;
    }

    /// <summary>
    /// Gives every edge an equal share of progress regardless of its length. With 4 edges and
    /// progress 0.6, scaled is 2.4, so the result is segment 2 at local progress 0.4.
    /// </summary>
    private (Vector2 Position, Vector2 Direction, bool IsUnderground) GetPoseAlongTrackPath(
        HexCoordinate start,
        List<MapEdge> path,
        float progress)
    {
        var scaled = Mathf.Clamp(progress, 0.0f, 1.0f) * path.Count;
        var segmentIndex = Math.Min(path.Count - 1, Mathf.FloorToInt(scaled));
        // At progress 1 the floor gives 4 and is clamped to segment 3, and local progress is
        // forced to exactly 1.
        var localProgress = segmentIndex == path.Count - 1 && Mathf.IsEqualApprox(progress, 1.0f)
            ? 1.0f
            : scaled - segmentIndex;
        var segmentStart = start;
        // Edges are unordered pairs, so the segment's start hex is found by walking from the path
        // start across each earlier edge.
        for (var index = 0; index < segmentIndex; index++)
            segmentStart = GetOtherEnd(path[index], segmentStart);
        var segmentEnd = GetOtherEnd(path[segmentIndex], segmentStart);
        var a = HexToWorld(segmentStart);
        var b = HexToWorld(segmentEnd);
        var edge = path[segmentIndex];
        var startsInTunnel = HasConnectedTunnelAt(edge, segmentStart);
        var endsInTunnel = HasConnectedTunnelAt(edge, segmentEnd);
        // A tunnel edge is underground only between 44% and 56% of its length, unless an endpoint
        // joins another tunnel, in which case the underground span reaches that end.
        var tunnelEntry = startsInTunnel ? 0.0f : 0.44f;
        var tunnelExit = endsInTunnel ? 1.0f : 0.56f;
        var isUnderground = edge.TrackStructure == TrackStructureType.Tunnel
            && localProgress > tunnelEntry
            && localProgress < tunnelExit;
        // Direction is the raw world vector b - a; callers add it to the position to derive a
        // screen direction.
        return (a.Lerp(b, localProgress), b - a, isUnderground);
    }

    private bool HasConnectedTunnelAt(MapEdge edge, HexCoordinate coordinate)
    {
        var company = edge.OwnerCompanyId ?? edge.BuildingCompanyId ?? edge.QueuedCompanyId;
        var endpointCount = _tunnelCounts.GetValueOrDefault((company, coordinate));
        // On a tunnel edge the count includes the edge itself, so more than 1 means another tunnel
        // of the same company meets it here.
        return edge.TrackStructure == TrackStructureType.Tunnel ? endpointCount > 1 : endpointCount > 0;
    }

    private readonly record struct PathKey(Guid CompanyId, HexCoordinate From, HexCoordinate To);
    private readonly record struct CachedConsistVisual(int Signature, Texture2D Texture, int CarCount);

    /// <summary>
    /// Straight-line and parked poses leave IsUnderground false.
    /// </summary>
    private readonly record struct TrainMarkerPose(Vector2 Position, Vector2 Direction, bool IsUnderground = false);

    /// <summary>
    /// Keeps only this leg's orders that name a load type; with no orders for the leg the result is
    /// empty.
    /// </summary>
    private static IReadOnlyDictionary<Guid, CarriageLoadType> GetConfiguredCarriageLoadTypes(TrainService service, CompanyTrain train)
    {
        if (!service.OrdersByLegIndex.TryGetValue(train.CurrentLegIndex, out var orders))
            return new Dictionary<Guid, CarriageLoadType>();
        return orders
            .Where(pair => pair.Value.LoadType.HasValue)
            .ToDictionary(pair => pair.Key, pair => pair.Value.LoadType!.Value);
    }

    private float GetMarkerScale()
    {
        // Zoom 1 gives 0.44 + 0.6 * 0.28 = 0.608. Up to zoom 2 the extra factor is 1, and it rises
        // to 1.3 at zoom 3.5 (0.9 * 1.3 = 1.17).
        var zoomFactor = Mathf.Clamp(0.44f + (_zoom - 0.4f) * 0.280f, 0.34f, 0.9f);
        var t = Mathf.Clamp((_zoom - 2.0f) / 1.5f, 0.0f, 1.0f);
        return zoomFactor * Mathf.Lerp(1.0f, 1.3f, t);
    }

    private Vector2 GetScreenDirection(Vector2 fromWorld, Vector2 toWorld)
    {
        // When both points map to the same screen spot, Right is returned so rotation and offsets
        // stay defined.
        var screenDirection = WorldToScreen(toWorld) - WorldToScreen(fromWorld);
        return screenDirection.LengthSquared() > 0.0001f ? screenDirection.Normalized() : Vector2.Right;
    }

    private static HexCoordinate GetOtherEnd(MapEdge edge, HexCoordinate coordinate) =>
        edge.A.Equals(coordinate) ? edge.B : edge.B.Equals(coordinate) ? edge.A : edge.B;

    private static Vector2 GetTrainMarkerOffset(int markerIndex, Vector2 direction, float markerScale)
    {
        var normal = direction.LengthSquared() > 0.0001f ? new Vector2(-direction.Y, direction.X).Normalized() : Vector2.Up;
        var forward = direction.LengthSquared() > 0.0001f ? direction.Normalized() : Vector2.Right;
        // The sideways or forward shift is 8 * scale, kept between 4 and 10 px. Indexes 0, 4, 8
        // and so on stay centred.
        var offset = Mathf.Clamp(8.0f * markerScale, 4.0f, 10.0f);
        return (markerIndex % 4) switch
        {
            1 => normal * offset,
            2 => -normal * offset,
            3 => forward * offset,
            _ => Vector2.Zero
        };
    }

    /// <summary>
    /// Odd columns sit half a row lower. Q=3, R=2 gives (63, 60.62). For negative odd Q the C#
    /// remainder is -1, so those columns shift up by half a row.
    /// </summary>
    private Vector2 HexToWorld(HexCoordinate coordinate)
    {
        var x = HexSize * 1.5f * coordinate.Q;
        var y = HexHeight * (coordinate.R + 0.5f * (coordinate.Q % 2));
        return new Vector2(x, y);
    }

    /// <summary>
    /// At zoom 2 with pan (40,40), world (63,60) maps to (166,160).
    /// </summary>
    private Vector2 WorldToScreen(Vector2 worldPosition) => worldPosition * _zoom + _pan;
}
