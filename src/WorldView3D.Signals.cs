/*
 * Declares the Godot signals through which the 3D world view reports hex selection and hovering,
 * track edge picks, route-stop dragging, camera moves and other requests. It also holds the fields
 * for render signatures, camera and presentation settings, and per-Guid track renderers. One
 * helper checks a hex's neighbours against the world's hex table to tell whether the hex borders
 * coordinates the world does not contain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Rendering;
using ValteBex.World;

public partial class WorldView3D : Node3D
{

    /// <summary>
    /// Godot's C# source generator turns each delegate whose name ends in EventHandler into a
    /// signal named without that suffix, so this one is emitted and connected as HexSelected,
    /// carrying q and r.
    /// </summary>
    [Signal]
    public delegate void HexSelectedEventHandler(int q, int r);

    [Signal]
    public delegate void HexDoubleClickedEventHandler(int q, int r);

    [Signal]
    public delegate void TrackEdgeSelectedEventHandler(string edgeId);

    [Signal]
    public delegate void HexHoveredEventHandler(int q, int r);

    [Signal]
    public delegate void HoverClearedEventHandler();

    [Signal]
    public delegate void RouteStopDragStartedEventHandler(int q, int r);

    /// <summary>
    /// Carries a world-space X and Z alongside the hex q and r, so a listener gets both the
    /// continuous position and the hex.
    /// </summary>
    [Signal]
    public delegate void RouteStopDragMovedEventHandler(float worldX, float worldZ, int q, int r);

    [Signal]
    public delegate void RouteStopDragFinishedEventHandler(int q, int r, bool overMap);

    [Signal]
    public delegate void RouteStopAddRequestedEventHandler(int q, int r, bool overMap);

    [Signal]
    public delegate void CancelRequestedEventHandler();

    [Signal]
    public delegate void RouteEditResetRequestedEventHandler();

    [Signal]
    public delegate void TrackWorksActionsRequestedEventHandler();

    [Signal]
    public delegate void CameraManipulatedEventHandler();

    [Signal]
    public delegate void CameraZoomedEventHandler();

    [Signal]
    public delegate void ControllerPannedEventHandler(float horizontal, float vertical);

    [Signal]
    public delegate void TerritorySurveyRequestedEventHandler(int territoryX, int territoryY);

    [Signal]
    public delegate void ContractMarkerSelectedEventHandler(bool showPrivate);

    /// <summary>
    /// These render signatures, like the audited revision and context below, start at their type's
    /// minimum value.
    /// </summary>
    private int _territoryRenderSignature = int.MinValue;
    private int _contractMarkerRenderSignature = int.MinValue;
    private int _requestWatchMarkerRenderSignature = int.MinValue;
    private bool _moneyMarkersVisible = true;
    private float _depthOfFieldStrength = 0.5f;
    private MapSurroundingsMode _surroundingsMode = MapSurroundingsMode.WoodenTable;
    private float _initialCameraSize = 55f;
    private float _maximumOverviewSize = 110f;
    private float _cameraPitchAngle = -53f;
    /// <summary>
    /// Camera size and smooth-zoom target start equal to the initial size of 55, below the overview
    /// maximum of 110.
    /// </summary>
    private float _cameraSize = 55f;
    private float _smoothZoomTargetSize = 55f;
    private readonly List<ExhibitionShotKind> _exhibitionPlaylist = new List<ExhibitionShotKind>();
    private int _exhibitionCycle = -1;
    private float _presentationZoomFactor = 1f;
    /// <summary>
    /// This and the next three dictionaries are keyed by Guid, pairing a completed-track or glow
    /// renderer with an int signature for the same key.
    /// </summary>
    private readonly Dictionary<Guid, TrackRenderer> _completedTrackRenderers = new Dictionary<Guid, TrackRenderer>();
    private readonly Dictionary<Guid, TrackGlowRenderer> _companyTrackGlowRenderers = new Dictionary<Guid, TrackGlowRenderer>();
    private readonly Dictionary<Guid, int> _completedTrackRenderSignatures = new Dictionary<Guid, int>();
    private readonly Dictionary<Guid, int> _trackGlowRenderSignatures = new Dictionary<Guid, int>();
    private int _lastWorldHexCount = -1;
    private int _terrainRenderSignature = int.MinValue;
    private int _cityRenderSignature = int.MinValue;
    private int _decorationRenderSignature = int.MinValue;
    private int _bridgeRenderSignature = int.MinValue;
    private int _tunnelRenderSignature = int.MinValue;
    private int _constructionTrackRenderSignature = int.MinValue;
    private int _structureRenderSignature = int.MinValue;
    private long _lastAuditedVisualRevision = long.MinValue;
    private int _lastAuditedVisualContext = int.MinValue;

    /// <summary>
    /// Returns true as soon as any neighbour coordinate is missing from _world.Hexes: a hex with
    /// one absent neighbour gives true, and one whose neighbours are all present gives false.
    /// </summary>
    private bool HasSharedBoundaryWithUnknownTerritory(Hex hex) =>
        HexCoordinate.GetNeighbours(hex.Coordinate).Any(neighbour => !_world.Hexes.ContainsKey(neighbour));
}
