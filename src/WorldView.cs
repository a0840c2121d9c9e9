/*
 * Draws the world's hex map in a Godot control and keeps its child overlays (trains, city names
 * and the track-route preview) in step with the game state. Terrain hexes are laid out as one
 * MultiMesh and baked once into a SubViewport texture through TerrainMapBakeControl. Completed
 * track is baked into a second texture by a nested WorldView that runs in bake mode. Hash
 * signatures of the world and state decide when a redraw or re-bake is needed. The terrain bake
 * must run first, because the overlay bake reuses the world rectangle that the terrain bake
 * computes.
 */
using Godot;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.UI;
using ValteBex.World;
using ValteBex.Map;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Godot control that renders the world hex grid and handles mouse input.
/// </summary>
public partial class WorldView : Control
{
    private World                             _world;
    private GameState                         _state;
    private HexCoordinate?                    _hoverHex;
    private HexCoordinate?                    _selectedHex;
    private Guid?                             _selectedTrainId;
    private TrainMapOverlay                   _trainOverlay;
    private CityNameOverlay                   _cityNameOverlay;
    private TrackRoutePreviewOverlay          _trackPreviewOverlay;
    private MultiMesh                         _terrainMultiMesh;
    /// <summary>
    /// Holds the last value from CalculateMapRenderSignature and is compared against each newly
    /// computed value to skip needless redraws.
    /// </summary>
    private int                               _mapRenderSignature = -1;
    private bool                              _isPanning;
    private MouseButton?                      _panButton;
    private bool                              _rightButtonHeld;
    private bool                              _rightButtonDragged;
    private Vector2                           _rightPressPosition;
    private Vector2                           _lastMousePosition;
    private bool                              _leftDragHeld;
    private Vector2                           _lastLeftDragPosition;
    private HexCoordinate?                    _lastDraggedHex;
    private decimal?                          _previewTrackCost;
    private bool                              _previewTrackValid;
    private Vector2                           _mousePosition;
    private ArrayMesh                         _hexOutlineMesh;
    private SubViewport                       _terrainCacheViewport;
    private Texture2D                         _terrainCacheTexture;
    /// <summary>
    /// World-space area covered by the terrain texture. It stays zero-sized until the first terrain
    /// bake, and RebuildStaticOverlayCache refuses to run until then.
    /// </summary>
    private Rect2                             _terrainCacheWorldRect;
    private SubViewport                       _staticOverlayCacheViewport;
    private Texture2D                         _staticOverlayCacheTexture;
    private Rect2                             _staticOverlayCacheWorldRect;
    private int                               _staticOverlayCacheSignature = -1;
    /// <summary>
    /// Set only by ConfigureStaticOverlayBake on the nested renderer that paints the overlay
    /// texture. It turns off input, child overlays and further baking.
    /// </summary>
    private bool                              _staticOverlayBakeMode;
    /// <summary>
    /// Terrain is baked at two texture pixels per world unit, while the static overlay uses one.
    /// </summary>
    private const  float                      TerrainCacheScale = 2f;
    private const float StaticOverlayCacheScale = 1f;
    private const float StaticOverlayMaxZoom = 1.35f;

    public bool                    AllowContextInteraction { get; set; }
    public bool                    AllowHexDragSelection   { get; set; }
    public bool                    RightButtonPansImmediately { get; set; } = false;
    public bool ShowAllMapSites { get; set; } = false;
    public bool                    IsShiftHeld { get; private set; }
    public HexCoordinate?          HoverHex   => _hoverHex;

    private const float HexSize = 14f;
    private const float HexWidth = HexSize * 2f;
    private const float HexHeight = 24.248f;
    private const float PanDragThreshold = 6f;
    private static bool UseDetailedTrainMarkers = false;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.Click;
        // The bake renderer is configured before it enters the tree, so this check already sees
        // bake mode and skips creating overlays.
        if (_staticOverlayBakeMode)
        {
            MouseFilter = MouseFilterEnum.Ignore;
            QueueRedraw();
            return;
        }
        // ZIndex 10, 20 and 30 stack the preview above city names, and city names above trains.
        // Each overlay receives the current camera and data so it matches whatever was set before
        // the control entered the tree.
        _trainOverlay = new TrainMapOverlay { Name = "TrainOverlay", ZIndex = 10 };
        AddChild(_trainOverlay);
        _trainOverlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _trainOverlay.SetCamera(_zoom, _pan);
        _cityNameOverlay = new CityNameOverlay { Name = "CityNameOverlay", ZIndex = 20, ShowAllSites = ShowAllMapSites };
        AddChild(_cityNameOverlay);
        _cityNameOverlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _cityNameOverlay.SetWorld(_world);
        _cityNameOverlay.SetCamera(_zoom, _pan);
        _trackPreviewOverlay = new TrackRoutePreviewOverlay { Name = "TrackRoutePreviewOverlay", ZIndex = 30 };
        AddChild(_trackPreviewOverlay);
        _trackPreviewOverlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _trackPreviewOverlay.SetCamera(_zoom, _pan);
        _trackPreviewOverlay.SetPreview(_previewTrackEdges, _previewTrackCost, _previewTrackValid, _previewTrackAffordable);
        BuildTerrainDetailTextures();
        RebuildTerrainInstances();
    }

    public void SetCompanyColours(Dictionary<Guid, string> companyColourById)
    {
        // Returns early when the incoming map has the same keys with exactly equal colour strings.
        // This avoids a forced overlay re-bake when the colours have not changed.
        if (_companyColourById.Count == companyColourById.Count &&
            companyColourById.All(pair => _companyColourById.TryGetValue(pair.Key, out var colour) && colour == pair.Value))
        {
            return;
        }
        _companyColourById.Clear();
        foreach (var pair in companyColourById)
        {
            _companyColourById[pair.Key] = pair.Value;
        }
        if (_trainOverlay != null && GodotObject.IsInstanceValid(_trainOverlay))
        {
            _trainOverlay.SetCompanyColours(_companyColourById);
        }
        // Forced, because the colours feed the baked track texture.
        RebuildStaticOverlayCache(true);
        QueueRedraw();
    }

    /// <summary>
    /// Turns a fresh WorldView into the offscreen track painter. The camera is reset to zoom 1 with
    /// no pan, so world coordinates map directly onto the renderer's own transform, which
    /// RebuildStaticOverlayCache sets.
    /// </summary>
    private void ConfigureStaticOverlayBake(World world, IReadOnlyDictionary<Guid, string> companyColours)
    {
        _staticOverlayBakeMode = true;
        _world = world;
        _zoom = 1f;
        _pan = Vector2.Zero;
        _companyColourById.Clear();
        foreach (var pair in companyColours)
        {
            _companyColourById[pair.Key] = pair.Value;
        }
    }

    public void SetTrackRoutePreview(IEnumerable<MapEdge> edges, decimal? cost, bool valid, bool affordable)
    {
        // The edges are materialised once, so the comparison and the stored copy both see the same
        // sequence. The same list is then handed to the overlay.
        var edgeList = edges.ToList();
        // The edges count as unchanged only when their Ids match in the same order, so a reordered
        // route still triggers an update.
        if (_previewTrackCost == cost &&
            _previewTrackValid == valid &&
            _previewTrackAffordable == affordable &&
            _previewTrackEdges.Count == edgeList.Count &&
            _previewTrackEdges.Select(edge => edge.Id).SequenceEqual(edgeList.Select(edge => edge.Id)))
        {
            return;
        }

        _previewTrackEdges = edgeList;
        _previewTrackCost = cost;
        _previewTrackValid = valid;
        _previewTrackAffordable = affordable;
        if (_trackPreviewOverlay != null && GodotObject.IsInstanceValid(_trackPreviewOverlay))
        {
            _trackPreviewOverlay.SetPreview(edgeList, cost, valid, affordable);
        }
    }

    /// <summary>
    /// Called to pick up state changes. Recomputes the map signature and rebuilds and redraws only
    /// when it differs. With no state set, it does nothing.
    /// </summary>
    public void UpdateDynamicMapVisuals()
    {
        if (_state == null)
        {
            return;
        }

        var nextSignature = CalculateMapRenderSignature(_state);
        if (nextSignature == _mapRenderSignature)
        {
            return;
        }

        _mapRenderSignature = nextSignature;
        RebuildStaticOverlayCache();
        QueueRedraw();
    }

    public void SetSelectedHex(HexCoordinate? hex)
    {
        _selectedHex = hex;
        QueueRedraw();
    }

    public void SetSelectedTrain(Guid? trainId)
    {
        _selectedTrainId = trainId;
        if (_trainOverlay != null && GodotObject.IsInstanceValid(_trainOverlay))
        {
            _trainOverlay.SetSelectedTrain(trainId);
        }
        QueueRedraw();
    }

    public void ResetSessionView()
    {
        _hoverHex = null;
        _selectedHex = null;
        _selectedTrainId = null;
        _previewTrackEdges.Clear();
        _previewTrackCost = null;
        _previewTrackValid = false;
        _previewTrackAffordable = true;
        if (_trackPreviewOverlay != null && GodotObject.IsInstanceValid(_trackPreviewOverlay))
        {
            _trackPreviewOverlay.SetPreview(Array.Empty<MapEdge>(), null, false, true);
        }
        _isPanning = false;
        _panButton = null;
        _rightButtonHeld = false;
        _rightButtonDragged = false;
        _leftDragHeld = false;
        _lastDraggedHex = null;
        _zoom = 1f;
        // A new session starts at zoom 1 with the map offset 40 units from the top-left corner.
        _pan = new Vector2(40f, 40f);
        if (_trainOverlay != null && GodotObject.IsInstanceValid(_trainOverlay))
        {
            _trainOverlay.SetSelectedTrain(null);
        }
        SyncTerrainTransform();
        SyncTrainOverlayCamera();
        QueueRedraw();
    }

    public void FocusHex(HexCoordinate hex)
    {
        // Solves for the pan that puts the hex at the control's centre under the screen = world ×
        // zoom + pan mapping. For example, with a size of 800×600, a hex at world (100,50) and
        // zoom 2, pan becomes (200,200), and 100×2+200 = 400, 50×2+200 = 300.
        _pan = (Size / 2f) - (HexToWorld(hex) * _zoom);
        SyncTerrainTransform();
        SyncTrainOverlayCamera();
        QueueRedraw();
    }

    /// <summary>
    /// The state must not be null, because its World is read. _state is assigned before SetWorld so
    /// the terrain-detail rebuild can see the state's warehouses.
    /// </summary>
    public void SetGameState(GameState state)
    {
        _state = state;
        if (_trainOverlay != null && GodotObject.IsInstanceValid(_trainOverlay))
        {
            _trainOverlay.SetState(state);
        }
        if (_cityNameOverlay != null && GodotObject.IsInstanceValid(_cityNameOverlay))
        {
            _cityNameOverlay.SetGameState(state);
        }
        if (_world != state.World)
        {
            SetWorld(state.World);
        }
        var nextSignature = CalculateMapRenderSignature(state);
        if (_mapRenderSignature != nextSignature)
        {
            _mapRenderSignature = nextSignature;
            QueueRedraw();
        }
        // Not forced. When SetWorld has just re-baked, the signature already matches and this call
        // returns early.
        RebuildStaticOverlayCache();
    }

    /// <summary>
    /// Hashes everything that changes how the live map looks: edges with track, edges under
    /// construction or queued, warehouses, the current year, and factories that are visible this
    /// year. Edges are hashed in the world's enumeration order.
    /// </summary>
    private static int CalculateMapRenderSignature(GameState state)
    {
        var hash = new System.HashCode();
        foreach (var edge in state.World.Edges.Where(edge => edge.HasTrack || edge.IsUnderConstruction || edge.IsQueued))
        {
            hash.Add(edge.Id);
            hash.Add(edge.HasTrack);
            hash.Add(edge.IsUnderConstruction);
            hash.Add(edge.IsQueued);
            hash.Add(edge.OwnerCompanyId);
            hash.Add(edge.BuildingCompanyId);
            hash.Add(edge.QueuedCompanyId);
            hash.Add(edge.TrackStructure);
            // Construction progress is cut into 20 steps, so a redraw is triggered about every 5%.
            // For example, 7 s of 20 s gives 0.35 × 20 = 7. The BuildTimeSeconds > 0 check avoids
            // dividing by zero.
            if (edge.IsUnderConstruction && edge.BuildTimeSeconds > 0f)
            {
                hash.Add(Mathf.FloorToInt((float)(edge.BuildProgressSeconds / edge.BuildTimeSeconds) * 20f));
            }
        }
        foreach (var warehouse in state.Warehouses)
        {
            hash.Add(warehouse.Id);
            hash.Add(warehouse.Location);
            hash.Add(warehouse.Level);
        }
        // The year is included because factory visibility depends on it, even when no factory data
        // changes.
        hash.Add(state.CurrentYear);
        foreach (var factory in state.World.Factories)
        {
            if (!FactoryInvestmentService.IsVisible(state, factory, state.CurrentYear))
            {
                continue;
            }
            hash.Add(factory.Id);
            hash.Add(factory.Location);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// The check is by reference, so passing the same World instance is a no-op. A different
    /// instance rebuilds the cached hex centres, the terrain and then the forced overlay bake, in
    /// that order, because the overlay needs the terrain rectangle.
    /// </summary>
    public void SetWorld(World world)
    {
        if (_world == world)
        {
            return;
        }

        _world = world;
        if (_cityNameOverlay != null && GodotObject.IsInstanceValid(_cityNameOverlay))
        {
            _cityNameOverlay.SetWorld(world);
        }
        _hexCentres.Clear();
        foreach (var hex in _world.Hexes.Values)
        {
            _hexCentres[hex.Coordinate] = HexToWorld(hex.Coordinate);
        }
        RebuildTerrainInstances();
        RebuildStaticOverlayCache(true);
        QueueRedraw();
    }

    /// <summary>
    /// Rebuilds every baked layer whatever the signatures say, for changes they cannot detect.
    /// </summary>
    public void InvalidateStaticMap()
    {
        RebuildTerrainInstances();
        RebuildStaticOverlayCache(true);
        if (_cityNameOverlay != null && GodotObject.IsInstanceValid(_cityNameOverlay))
        {
            _cityNameOverlay.QueueRedraw();
        }
        QueueRedraw();
    }

    private void RebuildTerrainInstances()
    {
        if (_world == null)
        {
            return;
        }

        // Holds one instance per hex, in the dictionary's enumeration order. Instance indices do
        // not encode coordinates.
        var multiMesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform2D,
            UseColors = true,
            Mesh = CreateHexMesh(),
            InstanceCount = _world.Hexes.Count
        };

        var instance = 0;
        foreach (var hex in _world.Hexes.Values)
        {
            multiMesh.SetInstanceTransform2D(instance, new Transform2D(0f, HexToWorld(hex.Coordinate)));
            var terrainColour = ApplyTerrainVariation(GetTerrainColour(hex.Terrain), hex.Coordinate);
            // Context hexes get a changed colour so they can be told apart from the playable map.
            multiMesh.SetInstanceColor(instance, hex.IsContext
                ? ContextualizeTerrainColour(terrainColour)
                : terrainColour);
            instance += 1;
        }

        _terrainMultiMesh = multiMesh;
        // The order matters: detail meshes and the outline mesh must exist before
        // RebuildTerrainCache, which hands them to the bake control and returns early if a mesh is
        // null.
        RebuildTerrainDetailInstances();
        _hexOutlineMesh = CreateHexOutlineMesh();
        RebuildTerrainCache();
        QueueRedraw();
    }

    private void RebuildStaticOverlayCache(bool force = false)
    {
        // The bake-mode check keeps the nested renderer, itself a WorldView, from spawning another
        // bake viewport.
        if (_staticOverlayBakeMode || _world == null || _terrainCacheWorldRect.Size == Vector2.Zero)
        {
            return;
        }

        var signature = CalculateStaticOverlayCacheSignature();
        if (!force && signature == _staticOverlayCacheSignature && _staticOverlayCacheTexture != null)
        {
            return;
        }

        _staticOverlayCacheSignature = signature;
        if (_staticOverlayCacheViewport != null && GodotObject.IsInstanceValid(_staticOverlayCacheViewport))
        {
            // The old viewport is queued for freeing rather than freed at once. Its replacement is
            // created immediately.
            _staticOverlayCacheViewport.QueueFree();
        }

        var size = new Vector2I(
            Math.Max(1, Mathf.CeilToInt(_terrainCacheWorldRect.Size.X * StaticOverlayCacheScale)),
            Math.Max(1, Mathf.CeilToInt(_terrainCacheWorldRect.Size.Y * StaticOverlayCacheScale)));
        // The rectangle is derived back from the rounded pixel size, so texture and world area
        // match exactly. For example, a width of 1000.4 gives 1001 px and a rectangle 1001 units
        // wide.
        _staticOverlayCacheWorldRect = new Rect2(
            _terrainCacheWorldRect.Position,
            new Vector2(size.X, size.Y) / StaticOverlayCacheScale);

        var viewport = new SubViewport
        {
            Name = "StaticOverlayCacheViewport",
            Size = size,
            TransparentBg = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Once,
            Disable3D = true
        };
        AddChild(viewport);

        // Offsetting the renderer by minus the rectangle origin puts the rectangle's top-left at
        // texture pixel (0,0). UpdateMode.Once renders the contents a single time.
        var renderer = new WorldView
        {
            Name = "StaticOverlayBakeRenderer",
            Position = -_staticOverlayCacheWorldRect.Position * StaticOverlayCacheScale,
            Scale = Vector2.One * StaticOverlayCacheScale
        };
        renderer.ConfigureStaticOverlayBake(_world, _companyColourById);
        viewport.AddChild(renderer);
        _staticOverlayCacheViewport = viewport;
        _staticOverlayCacheTexture = viewport.GetTexture();
        QueueRedraw();
    }

    /// <summary>
    /// Covers only completed track and company colours, which are the inputs of the baked texture.
    /// Edges and colours are sorted by Id and key so enumeration order does not change the hash.
    /// Colour strings are compared without regard to case.
    /// </summary>
    private int CalculateStaticOverlayCacheSignature()
    {
        var hash = new System.HashCode();
        foreach (var edge in _world.Edges.Where(IsCompletedTrackEdge).OrderBy(edge => edge.Id))
        {
            hash.Add(edge.Id);
            hash.Add(edge.OwnerCompanyId);
            hash.Add(edge.TrackStructure);
        }
        foreach (var colour in _companyColourById.OrderBy(pair => pair.Key))
        {
            hash.Add(colour.Key);
            hash.Add(colour.Value, StringComparer.OrdinalIgnoreCase);
        }
        return hash.ToHashCode();
    }

    private static bool IsCompletedTrackEdge(MapEdge edge)
    {
        return edge.HasTrack && !edge.IsUnderConstruction && !edge.IsQueued;
    }

    private void RebuildTerrainCache()
    {
        if (_world == null || _terrainMultiMesh == null || _hexOutlineMesh == null || _world.Hexes.Count == 0)
        {
            return;
        }

        if (_terrainCacheViewport != null && GodotObject.IsInstanceValid(_terrainCacheViewport))
        {
            _terrainCacheViewport.QueueFree();
        }

        // The bounds are the hex centres padded by 16 units. For example, centres with X from 0 to
        // 280 give a width of 312 units, which at scale 2 is 624 px.
        var centres = _world.Hexes.Values.Select(hex => HexToWorld(hex.Coordinate)).ToList();
        const float pad = 16f;
        var min = new Vector2(centres.Min(point => point.X), centres.Min(point => point.Y)) - new Vector2(pad, pad);
        var max = new Vector2(centres.Max(point => point.X), centres.Max(point => point.Y)) + new Vector2(pad, pad);
        _terrainCacheWorldRect = new Rect2(min, max - min);

        var viewport = new SubViewport
        {
            Name = "TerrainCacheViewport",
            Size = new Vector2I(Math.Max(1, Mathf.CeilToInt(_terrainCacheWorldRect.Size.X * TerrainCacheScale)),
                Math.Max(1, Mathf.CeilToInt(_terrainCacheWorldRect.Size.Y * TerrainCacheScale))),
            TransparentBg = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Once,
            Disable3D = true
        };
        AddChild(viewport);

        var bakeRoot = new TerrainMapBakeControl
        {
            Position = -_terrainCacheWorldRect.Position * TerrainCacheScale,
            Scale = Vector2.One * TerrainCacheScale,
            MouseFilter = MouseFilterEnum.Ignore
        };
        viewport.AddChild(bakeRoot);
        bakeRoot.Configure(_terrainMultiMesh, _hexOutlineMesh, _terrainDetailMeshes.Values.Select(detail => (detail.Item1, detail.Item2)));
        _terrainCacheViewport = viewport;
        _terrainCacheTexture = viewport.GetTexture();
    }

    /// <summary>
    /// Builds decorative detail meshes for terrain, leaving out hexes with cities, track,
    /// construction or warehouses. Warehouses are only considered when a state is set. Terrains
    /// without a loaded detail texture are skipped.
    /// </summary>
    private void RebuildTerrainDetailInstances()
    {
        _terrainDetailMeshes.Clear();
        if (_world == null)
        {
            return;
        }

        var occupied = _world.Cities.Select(city => city.Location).ToHashSet();
        foreach (var edge in _world.Edges.Where(edge => edge.HasTrack || edge.IsUnderConstruction))
        {
            occupied.Add(edge.A);
            occupied.Add(edge.B);
        }
        if (_state != null)
        {
            foreach (var warehouse in _state.Warehouses)
            {
                occupied.Add(warehouse.Location);
            }
        }
        foreach (var group in _world.Hexes.Values.Where(hex => !occupied.Contains(hex.Coordinate)).GroupBy(hex => hex.Terrain))
        {
            if (!_terrainDetailTextures.TryGetValue(group.Key, out var texture))
            {
                continue;
            }

            var stride = TerrainDetailStride(group.Key);
            // Only hexes with an even Q+R sum get a marker, which halves the density. The bitwise
            // & 1 gives the right parity for negative values too.
            foreach (var cluster in group
                         .Where(hex => ((hex.Coordinate.Q + hex.Coordinate.R) & 1) == 0)
                         .GroupBy(hex => ((int)Math.Floor((double)hex.Coordinate.Q / stride), (int)Math.Floor((double)hex.Coordinate.R / stride))))
            {
                var markers = cluster.ToList();
                var mesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform2D,
                    Mesh = new QuadMesh { Size = Vector2.One * TerrainDetailSize(group.Key) },
                    InstanceCount = markers.Count
                };
                for (var index = 0; index < markers.Count; index++)
                {
                    mesh.SetInstanceTransform2D(index, new Transform2D(0f, HexToWorld(markers[index].Coordinate)));
                }
                var centres = markers.Select(hex => HexToWorld(hex.Coordinate)).ToList();
                var size = TerrainDetailSize(group.Key);
                // The cluster bounds are the marker centres padded by one detail size on each
                // side, covering every quad drawn in that mesh.
                var min = new Vector2(centres.Min(point => point.X), centres.Min(point => point.Y)) - Vector2.One * size;
                var max = new Vector2(centres.Max(point => point.X), centres.Max(point => point.Y)) + Vector2.One * size;
                // Each terrain's clusters are keyed by terrain and bucket, so each key maps to
                // exactly one mesh.
                _terrainDetailMeshes[(group.Key, cluster.Key.Item1, cluster.Key.Item2)] = (mesh, texture, new Rect2(min, max - min));
            }
        }
    }

    /// <summary>
    /// Sets how many Q and R steps share one detail cluster. A stride of 1 gives each hex its own
    /// mesh.
    /// </summary>
    private static int TerrainDetailStride(TerrainType terrain) => terrain switch
    {
        TerrainType.Forest   => 4,
        TerrainType.Hills    => 2,
        TerrainType.Mountains => 2,
        _                    => 1
    };

    private static float TerrainDetailSize(TerrainType terrain) => terrain switch
    {
        TerrainType.Mountains => 13f,
        TerrainType.Hills    => HexSize,
        TerrainType.Forest   => 11f,
        _                    => 13f
    };

    /// <summary>
    /// Mixes Q and R by multiplying each by a different constant and XOR-ing the results. Int
    /// arithmetic wraps silently and the cast to uint keeps the bits, so different coordinates can
    /// share a value.
    /// </summary>
    private static uint TerrainDetailHash(HexCoordinate coordinate) =>
        (uint)((coordinate.Q * 73856093) ^ (coordinate.R * 19349663));
}
