/*
 * Builds and refreshes the 3D world view as a Godot node. _Ready first creates the renderer child
 * nodes, then sets the surroundings, lighting and camera, and finally draws the world from
 * GameState. TryRenderWorld is the shared redraw path that the mode setters call. It redraws
 * terrain, track, hill terrain, shoulders and territory markers on every call. Cities,
 * decorations, bridges, tunnels and under-construction track are rebuilt only when a freshly
 * computed signature string differs from the one stored for that layer. The preview setters free
 * their preview nodes when switched off, and nothing shown here creates those nodes again.
 */
using Godot;
using System;
using System.Collections.Generic;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Requests;
using ValteBex.Trains;
using ValteBex.World;

public partial class WorldView3D : Node3D
{
    /// <summary>
    /// Values held in _exhibitionShotKind to tell which kind of exhibition camera shot is in use.
    /// </summary>
    private enum ExhibitionShotKind
    {
        Overview,
        Scenic,
        Industry,
        TrainDrone,
        TrainChase,
        TrainFlyby
    }

    /// <summary>
    /// Godot signals for listeners of this view; q and r are passed as hex coordinates. The only
    /// signal emitted in the code below is TrackEdgeSelected, which is forwarded from the track
    /// renderer.
    /// </summary>
    [Signal] public delegate void HexSelectedEventHandler(int q, int r);
    [Signal] public delegate void HexDoubleClickedEventHandler(int q, int r);
    [Signal] public delegate void TrackEdgeSelectedEventHandler(string edgeId);
    [Signal] public delegate void HexHoveredEventHandler(int q, int r);
    [Signal] public delegate void HoverClearedEventHandler();
    [Signal] public delegate void RouteStopDragStartedEventHandler(int q, int r);
    [Signal] public delegate void RouteStopDragMovedEventHandler(float worldX, float worldZ, int q, int r);
    [Signal] public delegate void RouteStopDragFinishedEventHandler(int q, int r, bool overMap);
    [Signal] public delegate void RouteStopAddRequestedEventHandler(int q, int r, bool overMap);
    [Signal] public delegate void CancelRequestedEventHandler();
    [Signal] public delegate void RouteEditResetRequestedEventHandler();
    [Signal] public delegate void TrackWorksActionsRequestedEventHandler();
    [Signal] public delegate void CameraManipulatedEventHandler();
    [Signal] public delegate void CameraZoomedEventHandler();
    [Signal] public delegate void ControllerPannedEventHandler(float horizontal, float vertical);
    [Signal] public delegate void TerritorySurveyRequestedEventHandler(int territoryX, int territoryY);
    [Signal] public delegate void ContractMarkerSelectedEventHandler(bool showPrivate);

    public bool IsExhibitionMode => _exhibitionMode;
    public bool IsShowcaseMode => _showcaseMode;
    /// <summary>
    /// True only in showcase mode with a trailer focus whose MarketingSeed is non-zero, so a zero
    /// seed turns the trailer camera off even while showcase mode is on.
    /// </summary>
    public bool IsTrailerCameraActive => _showcaseMode && _trailerFocus.MarketingSeed != 0;

    /// <summary>
    /// Starting value of _cameraPitch.
    /// </summary>
    private const float DefaultCameraPitch = -46.0f;
    private TerrainRenderer? _terrainRenderer;
    private TrackRenderer? _trackRenderer;
    private BridgeRenderer? _bridgeRenderer;
    private TunnelRenderer? _tunnelRenderer;
    private MountainRenderer? _mountainRenderer;
    private RiverRenderer? _riverRenderer;
    private TrainRenderer? _trainRenderer;
    private TerritorySurveyRenderer? _territorySurveyRenderer;
    private Node3D? _contractMarkerRenderer;
    private Node3D? _requestWatchMarkerRenderer;
    /// <summary>
    /// Each render-signature field holds the signature from the last time its layer was drawn.
    /// InvalidateRenderState resets the territory one to empty.
    /// </summary>
    private string _territoryRenderSignature = string.Empty;
    private string _contractMarkerRenderSignature = string.Empty;
    private string _requestWatchMarkerRenderSignature = string.Empty;
    private Node3D? _moneyMarkerRoot;
    private bool _moneyMarkersVisible;
    private Node3D? _structureRoot;
    private string _structureRenderSignature = string.Empty;
    private Node3D? _cameraRig;
    private float _cameraPitch = DefaultCameraPitch;
    private Camera3D? _camera;
    private CameraAttributesPractical? _cameraAttributes;
    private Node3D? _compassNeedle;
    private Node3D? _compassCalendar;
    private Node2D? _compassFrame;
    private bool _draggingCompass;
    private WorldEnvironment? _worldEnvironment;
    private RollingLandscapeRenderer? _rollingLandscape;
    private float _depthOfFieldStrength;
    private int _surroundingsMode;
    private bool _isPanning;
    private bool _cameraInteractionBlocked;
    private bool _controllerCameraEnabled = true;
    private bool _isRotating;
    private bool _modifierRotateActive;
    private bool _rightButtonDragged;
    private Vector2 _rightPressPosition;
    private Vector2 _lastMousePosition;
    private Vector3 _initialCameraTarget;
    private float _initialCameraSize;
    private float _maximumOverviewSize;
    private float _mapMinX;
    private float _mapMaxX;
    private float _mapMinZ;
    private float _mapMaxZ;
    private bool _hasMapBounds;
    private MeshInstance3D? _tablePlaque;
    private float _cameraYaw;
    private float _cameraPitchAngle;
    private float _cameraSize;
    private bool _smoothZoomActive;
    private float _smoothZoomTargetSize;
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
    private float _trailerShotElapsed;
    private TrailerFocus _trailerFocus;
    private float _exhibitionElapsed;
    private Vector3 _preExhibitionTarget;
    private float _preExhibitionYaw;
    private float _preExhibitionPitch;
    private float _preExhibitionSize;
    private int _exhibitionCycle;
    private Vector3 _exhibitionShotStartTarget;
    private float _exhibitionShotStartSize;
    private float _exhibitionShotStartPitch;
    private Vector3 _exhibitionSubjectTarget;
    private ExhibitionShotKind _exhibitionShotKind;
    private Vector2 _presentationPanOffset;
    private float _presentationZoomFactor = 1.0f;
    private float _presentationYawOffset;
    private float _presentationPitchOffset;
    private Node3D? _trackGlowRenderer;
    private Node3D? _constructionTrackRenderer;
    private Node3D? _companyStructureRenderer;
    private Node3D? _hillTerrainRenderer;
    private Node3D? _cityRenderer;
    private Node3D? _trackShoulderRenderer;
    /// <summary>
    /// Starts at -1, a value no real hex count can equal.
    /// </summary>
    private int _lastWorldHexCount = -1;
    private bool _hasInitialCameraFocus;
    private Node3D? _terrainDecorationRenderer;
    private Node3D? _terrainEdgeRenderer;
    private Node3D? _trackPreviewRenderer;
    private Node3D? _routeDraftPreviewRenderer;
    private bool _trackLayingActive;
    private bool _routeDraftingActive;
    private bool _routeStopDraggingEnabled;
    private bool _routeStopPointerDown;
    private bool _routeStopAddModifier;
    private bool _trackWorksActive;
    private bool _warehouseConstructionActive;
    /// <summary>
    /// TryRenderWorld compares these signatures against new ones and rebuilds a layer only when
    /// they differ.
    /// </summary>
    private string _terrainRenderSignature = "";
    private string _cityRenderSignature = "";
    private string _decorationRenderSignature = "";
    private string _bridgeRenderSignature = "";
    private string _tunnelRenderSignature = "";
    private string _constructionTrackRenderSignature = string.Empty;
    /// <summary>
    /// ulong.MaxValue is the starting value, and InvalidateRenderState sets it back to MaxValue
    /// together with the audited context.
    /// </summary>
    private ulong _lastAuditedVisualRevision = ulong.MaxValue;
    private string _lastAuditedVisualContext = string.Empty;

    /// <summary>
    /// Does nothing until CreateSceneRoots has built the landscape. The landscape shows only when
    /// the caller reports it available and the surroundings mode is 0; any other mode hides it even
    /// when available.
    /// </summary>
    public void SetRollingLandscape(bool available)
    {
        if (_rollingLandscape != null)
            _rollingLandscape.Visible = available && _surroundingsMode == 0;
    }

    /// <summary>
    /// Scene roots are created before everything else so the renderer fields are set by the time
    /// TryRenderWorld runs at the end. That render is skipped if GameState is not ready yet, and a
    /// later mode change or InvalidateRenderState will draw the world.
    /// </summary>
    public override void _Ready()
    {
        CreateSceneRoots();
        SetMapSurroundingsMode(0);
        CreateLighting();
        CreateCamera();
        ApplyCameraTransform();
        TryRenderWorld();
    }

    /// <summary>
    /// Resets the stored signatures for terrain, city, decoration, bridge, tunnel, structure and
    /// territory, then redraws, so any of those layers whose new signature is non-empty is rebuilt.
    /// The construction-track, contract-marker and request-watch signatures keep their values.
    /// </summary>
    public void InvalidateRenderState()
    {
        _terrainRenderSignature = string.Empty;
        _cityRenderSignature = string.Empty;
        _decorationRenderSignature = string.Empty;
        _bridgeRenderSignature = string.Empty;
        _tunnelRenderSignature = string.Empty;
        _structureRenderSignature = string.Empty;
        _territoryRenderSignature = string.Empty;
        _lastAuditedVisualRevision = ulong.MaxValue;
        _lastAuditedVisualContext = string.Empty;
        TryRenderWorld();
    }

    /// <summary>
    /// Switching off clears the preview through ClearTrackRoutePreview, which frees the node and
    /// nulls the field.
    /// </summary>
    public void SetTrackLayingActive(bool active)
    {
        _trackLayingActive = active;

        // The null check only skips a call that would return at once anyway.
        if (!active && _trackPreviewRenderer != null)
            ClearTrackRoutePreview();
    }

    /// <summary>
    /// The draft preview is freed only on a true-to-false change, so repeating false does nothing
    /// extra. The redraw below still runs on every call, whether or not the flag changed.
    /// </summary>
    public void SetRouteDraftingActive(bool active)
    {
        var changed = _routeDraftingActive != active;
        _routeDraftingActive = active;

        if (changed && !active)
            ClearRouteDraftPreview();

        // Redraws only while the terrain renderer exists and is visible. A hidden or missing
        // terrain renderer means the flag is stored without a redraw.
        if (_terrainRenderer?.Visible == true)
            TryRenderWorld();
    }

    /// <summary>
    /// Disabling also drops any pointer-down state, so a drag in progress does not carry over if
    /// dragging is enabled again.
    /// </summary>
    public void SetRouteStopDraggingEnabled(bool enabled)
    {
        _routeStopDraggingEnabled = enabled;

        if (!enabled)
            CancelRouteStopDrag();
    }

    public void CancelRouteStopDrag()
    {
        _routeStopPointerDown = false;
    }

    /// <summary>
    /// QueueFree defers deletion of the node until the end of the current frame. Nulling the field
    /// makes later calls return early.
    /// </summary>
    public void ClearRouteDraftPreview()
    {
        if (_routeDraftPreviewRenderer == null)
            return;

        _routeDraftPreviewRenderer.QueueFree();
        _routeDraftPreviewRenderer = null;
    }

    /// <summary>
    /// Same-value calls return before the redraw, so only real changes cost a render pass.
    /// </summary>
    public void SetTrackWorksActive(bool active)
    {
        if (_trackWorksActive == active)
            return;

        _trackWorksActive = active;
        TryRenderWorld();
    }

    /// <summary>
    /// Returns without touching the flag when there is no player railway company (Guid.Empty) or
    /// either service is missing. Otherwise it checks each warehouse owned by the player and asks
    /// whether its location is fully enclosed in construction for that player. Only whether any
    /// such warehouse was found matters. For example, with two player warehouses of which one is
    /// enclosed, the set count is 1 and active is true.
    /// </summary>
    public void UpdateWarehouseTrackGlowVisibility()
    {
        var railwayCompany = GameState.PlayerRailwayCompany();
        var playerId = railwayCompany == null ? Guid.Empty : railwayCompany.Id;
        if (playerId == Guid.Empty
            || Engine.UnderConstructionTrackService == null
            || Engine.CompanyService == null)
            return;

        var withTrack = new HashSet<HexCoordinate>();
        foreach (var warehouse in Engine.CompanyService.AllWarehouses())
        {
            if (warehouse.OwnerCompanyId != playerId)
                continue;

            if (Engine.UnderConstructionTrackService.IsSegmentFullyEnclosedInConstruction(
                    warehouse.Location, playerId))
                withTrack.Add(warehouse.Location);
        }

        var active = withTrack.Count > 0;
        // A redraw happens only when the flag flips. Calling this again with the same result is
        // cheap.
        if (_warehouseConstructionActive == active)
            return;

        _warehouseConstructionActive = active;
        TryRenderWorld();
    }

    public void SetDepthOfFieldStrength(float depthOfFieldStrength)
    {
        // Keeps the strength in the 0 to 1 range, so 1.4 becomes 1.0 and -0.2 becomes 0.0.
        _depthOfFieldStrength = Mathf.Clamp(depthOfFieldStrength, 0.0f, 1.0f);
        UpdateDepthOfField();
    }

    public void ClearTrackRoutePreview()
    {
        // Nulling the field after QueueFree makes repeated clears no-ops, and the preview root
        // made in CreateSceneRoots is not recreated here.
        if (_trackPreviewRenderer == null)
            return;

        _trackPreviewRenderer.QueueFree();
        _trackPreviewRenderer = null;
    }

    /// <summary>
    /// Children are added in this order, so the order of these lines decides their order in the
    /// scene tree.
    /// </summary>
    private void CreateSceneRoots()
    {
        _terrainRenderer = new TerrainRenderer();
        AddChild(_terrainRenderer);

        _moneyMarkerRoot = CreateRoot("PresentationMoneyMarkers");
        _moneyMarkerRoot.Visible = _moneyMarkersVisible;

        _rollingLandscape = new RollingLandscapeRenderer();
        AddChild(_rollingLandscape);

        _riverRenderer = new RiverRenderer();
        AddChild(_riverRenderer);

        _bridgeRenderer = new BridgeRenderer();
        AddChild(_bridgeRenderer);

        _tunnelRenderer = new TunnelRenderer();
        AddChild(_tunnelRenderer);

        _trackRenderer = new TrackRenderer();
        // Edge clicks on the track renderer are re-emitted as this node's TrackEdgeSelected signal
        // carrying the same edge id.
        _trackRenderer.EdgeSelected += edgeId => EmitSignal(SignalName.TrackEdgeSelected, edgeId);
        AddChild(_trackRenderer);

        _constructionTrackRenderer = CreateRoot("UnderConstructionTrack");
        // A Disabled process mode stops the engine from processing this root, and it also stops
        // its children that keep the default inherited mode.
        _constructionTrackRenderer.ProcessMode = ProcessModeEnum.Disabled;

        _companyStructureRenderer = CreateRoot("CompanyStructures");

        _hillTerrainRenderer = CreateRoot("HillTerrain");

        _cityRenderer = CreateRoot("Cities");

        _terrainDecorationRenderer = CreateRoot("TerrainDecorations");

        _terrainEdgeRenderer = CreateRoot("TerrainEdges");

        _trackPreviewRenderer = CreateRoot("TrackPreview");

        _routeDraftPreviewRenderer = CreateRoot("RouteDraftPreview");

        _mountainRenderer = new MountainRenderer();
        AddChild(_mountainRenderer);

        _trackShoulderRenderer = CreateRoot("TrackShoulders");

        _territorySurveyRenderer = new TerritorySurveyRenderer(this);
        AddChild(_territorySurveyRenderer);

        _trackGlowRenderer = CreateRoot("TrackGlowRenderer");

        _trainRenderer = new TrainRenderer();
        AddChild(_trainRenderer);

        _structureRoot = CreateRoot("CompanyStructures");

        _compassNeedle = CreateRoot("CompassNeedle");
        _compassCalendar = CreateRoot("CompanyCalendar");
    }

    private void TryRenderWorld()
    {
        // Returns before any drawing when the game state is not ready or has no world.
        if (!GameState.IsReady || GameState.Simulation.World == null)
            return;

        var world = GameState.Simulation.World;
        // Terrain and track are redrawn on every call, with no signature check.
        _terrainRenderer?.Render(world);

        var citySignature = CityRenderSignature(world);
        if (_cityRenderSignature != citySignature)
        {
            _cityRenderSignature = citySignature;
            CityMarkerRenderer.Render(world.AllCities(), _cityRenderer);
        }

        var decorationSignature = DecorationRenderSignature(world);
        if (_decorationRenderSignature != decorationSignature)
        {
            _decorationRenderSignature = decorationSignature;
            TerrainDecorationRenderer.Render(world, _terrainDecorationRenderer);
        }

        // The collection expression gives an empty list when there is no track service, so the
        // renderer gets nothing to draw instead of a null.
        _trackRenderer?.Render(Engine.TrackService?.AllEdges() ?? []);

        // Both signatures are computed before either comparison. Each layer is then checked on its
        // own, so a bridge change does not rebuild tunnels.
        var bridgeSignature = BridgeRenderSignature(world);
        var tunnelSignature = TunnelRenderSignature(world);

        if (_bridgeRenderSignature != bridgeSignature)
        {
            _bridgeRenderSignature = bridgeSignature;
            _bridgeRenderer?.Render(Engine.TrackService?.AllEdges() ?? []);
        }

        if (_tunnelRenderSignature != tunnelSignature)
        {
            _tunnelRenderSignature = tunnelSignature;
            _tunnelRenderer?.Render(Engine.TrackService?.AllEdges() ?? []);
        }

        var constructionTrackSignature = ConstructionTrackRenderSignature(world);
        if (_constructionTrackRenderSignature != constructionTrackSignature)
        {
            _constructionTrackRenderSignature = constructionTrackSignature;
            // The track-works flag is passed into this render, but it is not part of the
            // comparison above. Toggling it alone redraws this layer only if the signature also
            // changes.
            UnderConstructionTrackRenderer.Render(world, Engine.TrackService, Engine.UnderConstructionTrackService, _trackWorksActive, _constructionTrackRenderer);
        }

        _hillTerrainRenderer?.Replace(() => HillTerrainRenderer.Build(world));
        _trackShoulderRenderer?.Replace(() => TrackShoulderRenderer.Build(world, Engine.TrackService, _trackRenderer?.SelectedEdgeId));

        // Track glow is drawn only while company segment care is active and the glow root and both
        // services exist. When this check fails, the glow root keeps whatever it last showed.
        if (UnderConstruction.IsCompanySegmentCareActive
            && _trackGlowRenderer != null
            && Engine.CompanyService != null
            && Engine.TrackWorkService != null)
        {
            var playerId = GameState.PlayerRailwayCompany()?.Id ?? Guid.Empty;
            var projectName = Engine.ProjectLifecycleService?.CurrentActiveNameFor(playerId);
            // An active project is looked up only when no manual press transition is running,
            // track works are on and the player has a current project name. In every other case
            // the glow renderer gets null.
            var activeProject = (!UnderConstruction.IsCompanySegmentManualPressTransitionActive
                && _trackWorksActive
                && projectName != null)
                ? Engine.ProjectLifecycleService?.FindProject(playerId, projectName)
                : null;
            UnderConstructionTrackGlowRenderer.RenderActiveWork(
                world,
                Engine.TrackService,
                Engine.TrackWorkService,
                Engine.DemolitionService,
                _trackGlowRenderer,
                activeProject);
        }

        // While the continuous simulation runs, static structures and trains are left to be
        // updated by other code instead of this pass.
        if (!UnderConstruction.IsContinuousSimulationActive)
        {
            RenderStaticStructureAndTrains(world);
        }

        // Territory markers are refreshed on every pass, after all other layers.
        RenderTerritoryMarkers(world);
    }
}
