/*
 * Builds and drives the 3D map view: _Ready gathers the scene's renderer nodes, adds the renderers
 * it creates itself, then sets up the scene roots, camera, compass, lighting and rolling landscape
 * before trying a first render. SetGameState and SetWorld hand in the model; replacing either
 * object marks every cached render signature stale so the next render pass redraws everything.
 * Mode setters for track laying, route drafting, track works and warehouse construction share one
 * hovered-hex field and clear previews as the modes turn off. Preview and marker methods pass the
 * current world and camera size on to the matching renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Map;
using ValteBex.Rendering;
using ValteBex.Scenarios;
using ValteBex.UI;
using ValteBex.World;

/// <summary>
/// View-only 3D presentation for the playable map.  All legality remains in the existing game systems;
/// this node translates Godot mouse input into the same signals and HexCoordinate contracts used by 2D.
/// </summary>
public partial class WorldView3D : Node3D
{
    private const float TrackpadPanScale = 18f;

    private ValteBex.World.World? _world;
    private GameState? _state;
    private RiverRenderer? _riverRenderer;
    private TunnelRenderer? _tunnelRenderer;
    private MountainRenderer? _mountainRenderer;
    private TerrainRenderer? _terrainRenderer;
    private TrackRenderer? _trackRenderer;
    private BridgeRenderer? _bridgeRenderer;
    private Node3D? _structureRoot;
    private TrainRenderer? _trainRenderer;
    private TerrainHeightSampler? _cameraHeightSampler;
    private TerritorySurveyRenderer? _territorySurveyRenderer;
    private ContractMarkerRenderer? _contractMarkerRenderer;
    private RequestWatchMarkerRenderer? _requestWatchMarkerRenderer;
    /// <summary>
    /// Player whose request-watch markers are drawn, or null for none; SetRequestMarkerPlayer
    /// resets the request-marker signature whenever this value changes.
    /// </summary>
    private Guid? _requestMarkerPlayerId;
    private Node3D? _moneyMarkerRoot;
    private Node3D? _cameraRig;
    private Node3D? _cameraPitch;
    private Camera3D? _camera;
    private CameraAttributesPractical? _cameraAttributes;
    private Control? _compassNeedle;
    private CompassCalendar? _compassCalendar;
    private PanelContainer? _compassFrame;
    private bool _draggingCompass;
    private WorldEnvironment? _worldEnvironment;
    private RollingLandscape? _rollingLandscape;
    private const float PerspectiveFieldOfView = 30f;  // Keep the editorial lens flat while receding terrain gains perspective.
    private const float LandscapeFieldOfView = 42f;
    private const float BoardCameraPitch = -53f;      // Traditional train-game dimetric angle.
    private const float LandscapeCameraPitch = -18f;
    private const float ShallowestCameraPitch = -8f;
    private const float MinimumCameraSize = 3f;
    private const float AbsoluteMaximumCameraSize = 105f;
    private const float RotationSensitivity = 0.25f;
    private const float KeyboardPanSpeedFactor = 0.65f;
    private const float ControllerPanSpeedFactor = 0.72f;
    private const float ControllerYawDegreesPerSecond = 82f;
    private const float ControllerPitchDegreesPerSecond = 58f;
    private const float ControllerZoomResponse = 1.65f;
    private const float SmoothZoomResponse = 13f;
    private const float SmoothZoomSnapThreshold = 0.002f;
    private const float RightDragThreshold = 6f;

    private bool _isPanning;
    private bool _cameraInteractionBlocked;
    private bool _controllerCameraEnabled;
    private bool _isRotating;
    private bool _modifierRotateActive;
    private bool _rightButtonDragged;
    private Vector2 _rightPressPosition;
    private Vector2 _lastMousePosition;
    private Vector3 _initialCameraTarget;
    private float _mapMinX, _mapMaxX, _mapMinZ, _mapMaxZ;
    private bool _hasMapBounds;
    private Sprite3D? _tablePlaque;
    private float _cameraYaw;
    private bool _smoothZoomActive;
    private Vector2 _smoothZoomAnchor;

    private bool _focusTransitionActive;
    private float _focusTransitionElapsed;
    private Vector3 _focusTransitionStartTarget;
    private Vector3 _focusTransitionDestination;
    private float _focusTransitionStartSize;
    private float _focusTransitionOverviewSize;
    private float _focusTransitionCloseSize;
    private bool _focusTransitionIsDirectSwoop;
    private bool _auctionOrbitActive;
    private Vector3 _auctionOrbitTarget;
    private bool _exhibitionMode;
    private bool _showcaseMode;
    private TrailerWorldShotSetup? _trailerShot;
    private double _trailerShotElapsed;
    private Vector3 _trailerFocus;
    private double _exhibitionElapsed;
    private Vector3 _preExhibitionTarget;
    private float _preExhibitionYaw, _preExhibitionPitch, _preExhibitionSize;
    private Vector3 _exhibitionShotStartTarget;
    private float _exhibitionShotStartSize, _exhibitionShotStartPitch;
    private Vector3 _exhibitionSubjectTarget;
    private Guid? _exhibitionTrainId;
    private ExhibitionShotKind _exhibitionShotKind;
    private Vector3 _presentationPanOffset;
    private float _presentationYawOffset;
    private float _presentationPitchOffset;

    /// <summary>
    /// Forwards straight to the RollingLandscape that _Ready creates, so this must not be called
    /// before _Ready has run.
    /// </summary>
    public void SetRollingLandscape(float strength)
        => _rollingLandscape.SetStrength(strength);

    private TrackGlowRenderer? _trackGlowRenderer;
    private TrackRenderer? _constructionTrackRenderer;
    private CompanyStructureRenderer? _companyStructureRenderer;
    private HillTerrainRenderer? _hillTerrainRenderer;
    private CityRenderer? _cityRenderer;
    private TrackShoulderRenderer? _trackShoulderRenderer;
    private bool _hasInitialCameraFocus;
    private TerrainDecorationRenderer? _terrainDecorationRenderer;
    private TerrainEdgeRenderer? _terrainEdgeRenderer;
    private TrackPreviewRenderer? _trackPreviewRenderer;
    private RouteDraftPreviewRenderer? _routeDraftPreviewRenderer;
    private HexCoordinate? _hoveredHex;
    private bool _trackLayingActive;
    private bool _routeDraftingActive;
    private bool _routeStopDraggingEnabled;
    private bool _routeStopPointerDown;
    private bool _routeStopAddModifier;
    private bool _trackWorksActive;
    private bool _warehouseConstructionActive;
    private Guid? _warehouseConstructionCompanyId;

    /// <summary>
    /// Renderers placed in the scene are fetched by node name first, and the code-built renderers
    /// are added as children after them. TryRenderWorld runs last, so every renderer, root and the
    /// camera already exist before any drawing is attempted.
    /// </summary>
    public override void _Ready()
    {
        GetViewport().AudioListenerEnable3D = true;
        _mountainRenderer = GetNode<MountainRenderer>("MountainRenderer");
        _tunnelRenderer = GetNode<TunnelRenderer>("TunnelRenderer");
        _companyStructureRenderer = GetNode<CompanyStructureRenderer>("CompanyStructureRenderer");
        _terrainRenderer = GetNode<TerrainRenderer>("TerrainRenderer");
        _hillTerrainRenderer = GetNode<HillTerrainRenderer>("HillTerrainRenderer");
        _terrainDecorationRenderer = GetNode<TerrainDecorationRenderer>("TerrainDecorationRenderer");
        _terrainEdgeRenderer = GetNode<TerrainEdgeRenderer>("TerrainEdgeRenderer");
        _riverRenderer = GetNode<RiverRenderer>("RiverRenderer");
        _cityRenderer = GetNode<CityRenderer>("CityRenderer");
        _bridgeRenderer = GetNode<BridgeRenderer>("BridgeRenderer");
        _trackRenderer = GetNode<TrackRenderer>("TrackRenderer");
        // This is a second TrackRenderer, separate from the scene's TrackRenderer, so track under
        // construction is drawn in its own node and keeps its own render signature.
        _constructionTrackRenderer = new TrackRenderer { Name = "ConstructionTrackRenderer" };
        AddChild(_constructionTrackRenderer);
        _trackGlowRenderer = GetNode<TrackGlowRenderer>("TrackGlowRenderer");
        _trackPreviewRenderer = new TrackPreviewRenderer { Name = "TrackPreviewRenderer" };
        AddChild(_trackPreviewRenderer);
        _routeDraftPreviewRenderer = new RouteDraftPreviewRenderer { Name = "RouteDraftPreviewRenderer" };
        AddChild(_routeDraftPreviewRenderer);
        _territorySurveyRenderer = new TerritorySurveyRenderer { Name = "TerritorySurveyRenderer" };
        AddChild(_territorySurveyRenderer);
        _contractMarkerRenderer = new ContractMarkerRenderer { Name = "ContractMarkerRenderer" };
        AddChild(_contractMarkerRenderer);
        _requestWatchMarkerRenderer = new RequestWatchMarkerRenderer { Name = "RequestWatchMarkerRenderer" };
        AddChild(_requestWatchMarkerRenderer);
        _trackShoulderRenderer = GetNode<TrackShoulderRenderer>("TrackShoulderRenderer");
        CreateSceneRoots();
        CreateCamera();
        CreateCompassOverlay();
        CreateLighting();
        // The rolling landscape is built after the camera and lighting, and UpdateWorldEnvironment
        // follows it so the environment is set with that node present.
        _rollingLandscape = new RollingLandscape { Name = "RollingLandscape" };
        AddChild(_rollingLandscape);
        UpdateWorldEnvironment();

        // Prints only whether each renderer reference is non-null after lookup.
        GD.Print("Renderers ready: " +
            $"terrain={(_terrainRenderer != null)}, " +
            $"river={(_riverRenderer != null)}, " +
            $"decoration={(_terrainDecorationRenderer != null)}, " +
            $"track={(_trackRenderer != null)}");
        TryRenderWorld();
    }

    /// <summary>
    /// Returns null when no game state is set, when no company has this id, or when the company's
    /// colour string is blank, so callers can supply their own fallback colour.
    /// </summary>
    private Color? ResolveCompanyColour(Guid companyId)
    {
        if (_state == null) return null;
        ValteBex.Economy.Company? company = _state.Companies.FirstOrDefault(c => c.Id == companyId);
        if (company == null) return null;
        return string.IsNullOrWhiteSpace(company.Color) ? null : new Color(company.Color);
    }

    /// <summary>
    /// The check compares references: handing back the same GameState object after changing it does
    /// not invalidate anything. The state is stored before SetWorld runs, so the render that
    /// SetWorld triggers already sees the new state.
    /// </summary>
    public void SetGameState(GameState state)
    {
        if (!ReferenceEquals(_state, state)) InvalidateRenderState();
        _state = state;
        // Null-conditional because the calendar exists only once CreateCompassOverlay has run.
        _compassCalendar?.SetDate(state.CurrentYear, state.CurrentMonth);
        SetWorld(state.World);
        UpdateDepthOfField();
    }

    public void SetRequestMarkerPlayer(Guid? playerId)
    {
        if (_requestMarkerPlayerId == playerId) return;
        _requestMarkerPlayerId = playerId;
        // Sets the same stale sentinel that InvalidateRenderState uses, so only the request-watch
        // markers are marked for redraw and the other cached layers are left alone.
        _requestWatchMarkerRenderSignature = int.MinValue;
    }

    /// <summary>
    /// A new world object invalidates all render signatures and rebuilds the height sampler. The
    /// sampler is also built the first time even when the world is unchanged.
    /// </summary>
    public void SetWorld(ValteBex.World.World world)
    {
        bool worldReplaced = !ReferenceEquals(_world, world);
        if (worldReplaced) InvalidateRenderState();
        if (worldReplaced || _cameraHeightSampler == null)
            _cameraHeightSampler = new TerrainHeightSampler(world);
        _world = world;
        _rollingLandscape?.SetWorld(world);
        // The extended-landscape environment depends on the world, so it is refreshed only when
        // the world object actually changes.
        if (worldReplaced && _surroundingsMode == MapSurroundingsMode.ExtendedLandscape)
            UpdateWorldEnvironment();
        TryRenderWorld();
    }

    /// <summary>
    /// Scalar signatures are set to their type's minimum value and the per-company signature
    /// collections are emptied, so every cached layer counts as stale on the next render.
    /// </summary>
    private void InvalidateRenderState()
    {
        _terrainRenderSignature = int.MinValue;
        _cityRenderSignature = int.MinValue;
        _decorationRenderSignature = int.MinValue;
        _bridgeRenderSignature = int.MinValue;
        _tunnelRenderSignature = int.MinValue;
        _trackGlowRenderSignatures.Clear();
        _completedTrackRenderSignatures.Clear();
        _constructionTrackRenderSignature = int.MinValue;
        _structureRenderSignature = int.MinValue;
        _territoryRenderSignature = int.MinValue;
        _contractMarkerRenderSignature = int.MinValue;
        _requestWatchMarkerRenderSignature = int.MinValue;
        _lastAuditedVisualRevision = long.MinValue;
        _lastAuditedVisualContext = int.MinValue;
    }

    /// <summary>
    /// Does nothing when money markers are hidden, when no world is set, or when the location is
    /// not a hex on the map. The label starts above the terrain height at the hex centre: 0.62 up
    /// for operating expenses and 0.9 for other kinds. It then rises a further 0.88 or 1.05.
    /// </summary>
    public void ShowMoneyMarker(MoneyMarker marker)
    {
        if (!_moneyMarkersVisible || _world == null || !_world.Hexes.ContainsKey(marker.Location)) return;
        Vector3 position = HexGeometry.Centre(marker.Location);
        float lift = marker.Kind switch { MoneyMarkerKind.OperatingExpense => 0.62f, _ => 0.9f };
        float rise = marker.Kind switch { MoneyMarkerKind.OperatingExpense => 0.88f, _ => 1.05f };
        // Falls back to the hex centre's own Y when no height sampler exists yet.
        position.Y = (_cameraHeightSampler?.GetHeight(position) ?? position.Y) + lift;
        // Operating expenses always draw in the loss colour; other kinds use the company
        // colour, falling back to gold when the company has none.
        bool negative = marker.Kind is MoneyMarkerKind.OperatingExpense;
        Color colour = negative ? new Color("#F06A63") : (ResolveCompanyColour(marker.CompanyId) ?? new Color("#E9C46A"));
        // The sign is written into the text by hand, so the amount is made positive first; -1500
        // becomes "-" followed by 1500 in the current culture's currency format with no decimals.
        decimal amount = Math.Abs(marker.Amount);

        // The label shrinks as the camera zooms out. A camera size of 12 or less gives sqrt(1)
        // times 0.5, which is 0.5. A size of 48 gives 0.5 times sqrt(0.25), which is 0.25. A size
        // of 105 gives about 0.169, which the clamp raises to 0.18.
        float screenScale = Mathf.Clamp(0.5f * Mathf.Sqrt(12f / Mathf.Max(12f, _cameraSize)), 0.18f, 0.5f);
        var floating = new Label3D
        {
            Text = marker.Amount >= decimal.Zero ? $"+{amount:C0}" : $"-{amount:C0}",
            Position = position,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FixedSize = true,
            FontSize = 10,
            PixelSize = 0.005f,
            Scale = Vector3.One * screenScale,
            Modulate = colour,
            OutlineModulate = new Color("#121619"),
            OutlineSize = 3,
            NoDepthTest = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        // Labels go under the money-marker root that CreateSceneRoots creates, so they live
        // outside the renderers' node trees.
        _moneyMarkerRoot.AddChild(floating);

        Tween tween = CreateTween();
        // The rise and the fade run at the same time. The rise takes 1.8 s with sine ease-out. The
        // fade waits 0.55 s and then takes 1.8 s, so the label is fully transparent at 2.35 s.
        tween.SetParallel(true);
        tween.TweenProperty(floating, "position:y", position.Y + rise, 1.8)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        tween.TweenProperty(floating, "modulate:a", 0.0f, 1.8).SetDelay(0.55);
        // Turning parallel mode off makes the free callback wait until both property tweens have
        // finished, so the label is never freed while it is still animating.
        tween.SetParallel(false);
        tween.TweenCallback(Callable.From(floating.QueueFree));
    }

    public bool TryGetTrainCameraPose(Guid trainId, out Vector3 position, out Vector3 direction)
        => _trainRenderer.TryGetCameraPose(trainId, out position, out direction);

    /// <summary>
    /// Returns false and Vector3.Zero when there is no world, no height sampler, or the coordinate
    /// is off the map. Otherwise it returns the hex centre raised to the sampled terrain height.
    /// </summary>
    public bool TryGetLocationCameraTarget(HexCoordinate coordinate, out Vector3 position)
    {
        position = Vector3.Zero;
        if (_world == null || _cameraHeightSampler == null || !_world.Hexes.ContainsKey(coordinate)) return false;
        position = HexGeometry.Centre(coordinate);
        position.Y = _cameraHeightSampler.GetHeight(position);
        return true;
    }

    /// <summary>
    /// Track laying and route drafting share _hoveredHex, so the hover and the track preview are
    /// cleared only when route drafting is also off.
    /// </summary>
    public void SetTrackLayingActive(bool active)
    {
        _trackLayingActive = active;
        if (!active && !_routeDraftingActive)
        {
            _hoveredHex = null;
            _trackPreviewRenderer?.Clear();
        }
        UpdateDepthOfField();
    }

    /// <summary>
    /// Turning drafting off drops any stop drag in progress and its modifier state. The hover
    /// survives if track laying is still active.
    /// </summary>
    public void SetRouteDraftingActive(bool active)
    {
        _routeDraftingActive = active;
        if (!active)
        {
            _routeStopDraggingEnabled = false;
            _routeStopPointerDown = false;
            _routeStopAddModifier = false;
            _routeDraftPreviewRenderer?.Clear();
            if (!_trackLayingActive) _hoveredHex = null;
        }
        UpdateDepthOfField();
    }
    /// <summary>
    /// Stop dragging can be enabled only while drafting is active; disabling it also drops any
    /// pressed pointer and add-modifier state.
    /// </summary>
    public void SetRouteStopDraggingEnabled(bool enabled) { _routeStopDraggingEnabled = _routeDraftingActive && enabled; if (!_routeStopDraggingEnabled) { _routeStopPointerDown = false; _routeStopAddModifier = false; } }
    public void CancelRouteStopDrag() { _routeStopPointerDown = false; _routeStopAddModifier = false; }

    public void SetRouteDraftPreview(IReadOnlyList<HexCoordinate> selectedStops, HexCoordinate? hoveredHex, bool hoverValid, string? hoverLabel)
    {
        // Without a world nothing is drawn. Label zoom is refreshed right away so the new labels
        // match the current camera size.
        if (_world == null) return;
        _routeDraftPreviewRenderer.SetPreview(_world, selectedStops, hoveredHex, hoverValid, hoverLabel);
        _routeDraftPreviewRenderer.UpdateLabelZoom(_cameraSize);
    }

    public void SetRouteDraftEditPreview(IReadOnlyList<HexCoordinate> selectedStops, int draggedStopIndex,
        Vector3 cursorPosition, bool hoverValid, string? hoverLabel)
    {
        if (_world == null) return;
        _routeDraftPreviewRenderer.SetEditPreview(
            _world, selectedStops, draggedStopIndex, cursorPosition, hoverValid, hoverLabel);
        _routeDraftPreviewRenderer.UpdateLabelZoom(_cameraSize);
    }

    public void ClearRouteDraftPreview() => _routeDraftPreviewRenderer?.Clear();

    public void SetTrackWorksActive(bool active)
    {
        _trackWorksActive = active;
        // Entering track works forgets the hover; leaving the mode does not restore it.
        if (active) _hoveredHex = null;
    }
    public void SetWarehouseConstructionActive(bool active, Guid? companyId)
    {
        // The mode turns on only when a company id comes with it, and the stored company is
        // cleared whenever the mode is off.
        _warehouseConstructionActive = active && companyId.HasValue;
        _warehouseConstructionCompanyId = _warehouseConstructionActive ? companyId : null;
        UpdateWarehouseTrackGlowVisibility();
    }

    /// <summary>
    /// A company's glow stays visible when the mode is off or when that company is the one
    /// building.
    /// </summary>
    private void UpdateWarehouseTrackGlowVisibility()
    {
        // In this mode only the builder's bonus corridor remains visible, keeping selection unambiguous.
        foreach (KeyValuePair<Guid, TrackGlowRenderer> entry in _companyTrackGlowRenderers)
            entry.Value.Visible = !_warehouseConstructionActive || entry.Key == _warehouseConstructionCompanyId;
    }

    public void SetDepthOfFieldStrength(float strength)
    {
        // Values outside 0 to 1 are clamped, so 1.4 is stored as 1.0 and -0.2 as 0.0.
        _depthOfFieldStrength = Mathf.Clamp(strength, 0.0f, 1.0f);
        UpdateDepthOfField();
    }

    /// <summary>
    /// Without a world this does nothing; optional flags default to single, affordable, non-tunnel
    /// track with no validation message.
    /// </summary>
    public void SetTrackRoutePreview(IEnumerable<MapEdge> edges, decimal? cost, bool valid, bool affordable = true, bool doubleTrack = false, bool tunnel = false, string? validationMessage = null)
    {
        if (_world == null) return;
        _trackPreviewRenderer.SetPreview(_world, edges, cost, valid, affordable, doubleTrack, tunnel, validationMessage);
        _trackPreviewRenderer.UpdateLabelZoom(_cameraSize);
    }

    public void ClearTrackRoutePreview() => _trackPreviewRenderer?.Clear();

    /// <summary>
    /// Creates the structure and money-marker roots and the train renderer; ShowMoneyMarker and
    /// TryGetTrainCameraPose need these to exist.
    /// </summary>
    private void CreateSceneRoots()
    {
        _structureRoot = CreateRoot("Structures");
        _moneyMarkerRoot = CreateRoot("MoneyMarkers");
        _trainRenderer = new TrainRenderer { Name = "TrainRenderer" };
        AddChild(_trainRenderer);
    }
}
