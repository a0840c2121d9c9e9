/*
 * Declares the Godot signals that the world view raises toward the rest of the game, and the
 * fields it keeps between frames: inspector-assigned renderers, camera nodes and UI controls, plus
 * camera, presentation, editing-mode and render-bookkeeping state. The signals carry hex axial
 * coordinates (q, r), world positions and selection ids. The fields hold the view's working state,
 * such as camera yaw, pitch and size, transition progress, drag flags and the last recorded render
 * signatures.
 */
using Godot;
using ValteBex.Rendering;
using ValteBex.UI;

/// <summary>
/// 3D miniature-world presentation layer.
///
/// The component owns terrain/track/train renderers, contract marker visuals,
/// and emits selection/hover signals.
/// </summary>
public partial class WorldView3D : Node3D
{
    /// <summary>
    /// Godot's C# source generator turns each delegate whose name ends in EventHandler into a
    /// signal named without that suffix, for example HexSelected, which is raised through
    /// EmitSignal with matching arguments in the same order as the delegate parameters.
    /// </summary>
    [Signal] public delegate void HexSelectedEventHandler(int q, int r, Vector3 worldPos);
    /// <summary>
    /// Unlike a plain selection, this signal carries a fourth value, a build cost, so a listener
    /// can act on a double click without recomputing the cost.
    /// </summary>
    [Signal] public delegate void HexDoubleClickedEventHandler(int q, int r, Vector3 worldPos, int buildCost);
    [Signal] public delegate void TrackEdgeSelectedEventHandler(int trackEdgeId, int q, int r, Vector3 worldPos);
    [Signal] public delegate void HexHoveredEventHandler(int q, int r, Vector3 worldPos);
    [Signal] public delegate void HoverClearedEventHandler();
    /// <summary>
    /// The three drag signals share a stop index so listeners can tie the start, move and finish
    /// events of one drag to the same route stop.
    /// </summary>
    [Signal] public delegate void RouteStopDragStartedEventHandler(int stopIndex, int q, int r);
    [Signal] public delegate void RouteStopDragMovedEventHandler(int stopIndex, int q, int r, Vector3 worldPos);
    [Signal] public delegate void RouteStopDragFinishedEventHandler(int stopIndex, int q, int r);
    [Signal] public delegate void RouteStopAddRequestedEventHandler(int q, int r, Vector3 worldPos);
    [Signal] public delegate void CancelRequestedEventHandler();
    [Signal] public delegate void RouteEditResetRequestedEventHandler();
    [Signal] public delegate void TrackWorksActionsRequestedEventHandler();
    [Signal] public delegate void CameraManipulatedEventHandler();
    [Signal] public delegate void CameraZoomedEventHandler(float factor, Vector2 anchorScreenPosition);
    [Signal] public delegate void ControllerPannedEventHandler(Vector2 movementDirection, float speedFraction);
    /// <summary>
    /// Six selection values travel together, and only the city selection is a string. A listener
    /// receives every kind of selection in one emit rather than one signal per kind.
    /// </summary>
    [Signal] public delegate void TerritorySurveyRequestedEventHandler(int territorySelectionHex, string citySelectionId, int trackEdgeSelectionId, int warehouseSelectionId, int customerSelectionId, int trainSelectionId);
    [Signal] public delegate void ContractMarkerSelectedEventHandler(string contractId, string cityRef, string markerKind, int loads);

    /// <summary>
    /// Export fields are filled from the scene or inspector, not by constructors, so they stay null
    /// until the scene assigns them.
    /// </summary>
    [Export] private RiverRenderer _riverRenderer;
    [Export] private TunnelRenderer _tunnelRenderer;
    [Export] private MountainRenderer _mountainRenderer;
    [Export] private TerrainRenderer _terrainRenderer;
    [Export] private TrackRenderer _trackRenderer;
    [Export] private BridgeRenderer _bridgeRenderer;
    [Export] private Node3D _structureRoot;
    [Export] private TrainRenderer _trainRenderer;
    [Export] private TerritorySurveyRenderer _territorySurveyRenderer;
    [Export] private ContractMarkerRenderer _contractMarkerRenderer;
    [Export] private RequestWatchMarkerRenderer _requestWatchMarkerRenderer;
    /// <summary>
    /// Render signatures start at int.MinValue, a value that stands for no signature recorded yet.
    /// </summary>
    private int _territoryRenderSignature = int.MinValue;
    private int _contractMarkerRenderSignature = int.MinValue;
    private int _requestWatchMarkerRenderSignature = int.MinValue;

    /// <summary>
    /// ExportCategory opens an inspector category, and every export declared after it appears under
    /// that heading until another category begins, including the camera and compass nodes below.
    /// </summary>
    [ExportCategory("Money Markers")]
    [Export] private Node3D _moneyMarkerRoot;
    /// <summary>
    /// Money markers start out visible.
    /// </summary>
    private bool _moneyMarkersVisible = true;
    [Export] private Node3D _cameraRig;
    [Export] private Node3D _cameraPitch;
    [Export] private Camera3D _camera;
    [Export] private CameraAttributesPractical _cameraAttributes;
    [Export] private Control _compassNeedle;
    [Export] private CompassCalendar _compassCalendar;
    [Export] private PanelContainer _compassFrame;
    private bool _draggingCompass;
    [Export] private WorldEnvironment _worldEnvironment;
    [Export] private RollingLandscape _rollingLandscape;
    /// <summary>
    /// Depth of field starts at a strength of 0.40.
    /// </summary>
    private float _depthOfFieldStrength = 0.40f;
    /// <summary>
    /// Surroundings start in ProvedWorldMargin mode.
    /// </summary>
    private MapSurroundingsMode _surroundingsMode = MapSurroundingsMode.ProvedWorldMargin;
    private bool _isPanning;
    private bool _cameraInteractionBlocked;
    private bool _controllerCameraEnabled;

    private bool _isRotating;
    private bool _modifierRotateActive;
    /// <summary>
    /// Tracks whether the mouse moved while the right button was held, measured against the press
    /// position stored beside it, so a drag can be told apart from a click.
    /// </summary>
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
    /// <summary>
    /// The four map extents are only meaningful once this flag is set. Before that they hold the
    /// default zero.
    /// </summary>
    private bool _hasMapBounds;
    private Sprite3D _tablePlaque;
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
    private double _trailerShotElapsed;
    private Vector3 _trailerFocus;
    private double _exhibitionElapsed;
    private Vector3 _preExhibitionTarget;
    private float _preExhibitionYaw;
    private float _preExhibitionPitch;
    private float _preExhibitionSize;
    private int _exhibitionCycle;
    private Vector3 _exhibitionShotStartTarget;
    private float _exhibitionShotStartSize;
    private float _exhibitionShotStartPitch;
    private Vector3 _exhibitionSubjectTarget;
    private ExhibitionShotKind _exhibitionShotKind = ExhibitionShotKind.Opening;
    /// <summary>
    /// The presentation adjustments start neutral: a zero pan offset, a zoom factor of 1 and zero
    /// yaw and pitch offsets, so with these defaults they leave the base camera values unchanged.
    /// </summary>
    private Vector3 _presentationPanOffset = Vector3.Zero;
    private float _presentationZoomFactor = 1f;
    private float _presentationYawOffset;
    private float _presentationPitchOffset;

    [Export] private TrackGlowRenderer _trackGlowRenderer;
    [Export] private TrackRenderer _constructionTrackRenderer;
    [Export] private CompanyStructureRenderer _companyStructureRenderer;
    [Export] private HillTerrainRenderer _hillTerrainRenderer;
    [Export] private CityRenderer _cityRenderer;
    [Export] private TrackShoulderRenderer _trackShoulderRenderer;

    /// <summary>
    /// A count of -1 can never equal a real hex count, which is zero or more, so it marks that no
    /// world size has been seen yet.
    /// </summary>
    private int _lastWorldHexCount = -1;
    private bool _hasInitialCameraFocus;

    [Export] private TerrainDecorationRenderer _terrainDecorationRenderer;
    [Export] private TerrainEdgeRenderer _terrainEdgeRenderer;
    [Export] private TrackPreviewRenderer _trackPreviewRenderer;
    [Export] private RouteDraftPreviewRenderer _routeDraftPreviewRenderer;
    private bool _trackLayingActive;
    private bool _routeDraftingActive;
    private bool _routeStopDraggingEnabled;
    private bool _routeStopPointerDown;
    private bool _routeStopAddModifier;
    private bool _trackWorksActive;
    private bool _warehouseConstructionActive;

    /// <summary>
    /// These signatures also begin at int.MinValue, one per renderer group, so each group's stored
    /// value is separate from the others.
    /// </summary>
    private int _terrainRenderSignature = int.MinValue;
    private int _cityRenderSignature = int.MinValue;
    private int _decorationRenderSignature = int.MinValue;
    private int _bridgeRenderSignature = int.MinValue;
    private int _tunnelRenderSignature = int.MinValue;
    private int _constructionTrackRenderSignature = int.MinValue;
    private int _structureRenderSignature = int.MinValue;
    /// <summary>
    /// A revision of -1 and a context of int.MinValue mean no visual audit has been recorded yet.
    /// </summary>
    private long _lastAuditedVisualRevision = -1;
    private int _lastAuditedVisualContext = int.MinValue;
}
