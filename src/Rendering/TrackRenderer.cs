/*
 * Builds the 3D track visuals for a hex-map world as child nodes of this node. Render first clears
 * every node from the previous build. It then draws finished track per owner, the chords at
 * double-track junctions, and semi-transparent construction and queued track, and finally
 * refreshes the percentage labels. Each edge group goes through the same steps: it becomes a
 * topology, then paths, then smoothed paths. The inset and taper flags on each path end are
 * adjusted where the end meets a junction, a tunnel or a change between single and double track.
 * Bezier connection paths are added for junction hexes, and the result goes to TrackSkinBuilder.
 * Every skin root is recorded so that UpdateVisualDetail can switch sleepers on and off by camera
 * size and can report when a rebuild is needed.
 */
using Godot;
using ValteBex.Map;
using ValteBex.World;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteBex.Rendering;

public partial class TrackRenderer : Node3D
{
    /// <summary>
    /// Sleeper visibility uses two thresholds so the state does not flip back and forth around one
    /// camera size. Sleepers appear once the size drops to 23 or below and disappear only when it
    /// reaches 26 or more.
    /// </summary>
    private const float SleeperShowCameraSize = 23.0f;
    private const float SleeperHideCameraSize = 26.0f;
    /// <summary>
    /// Sample spacing handed to the skin builder. The finer 0.09 is used when a skin is built with
    /// sleepers visible, and the coarser 0.15 when they are hidden.
    /// </summary>
    private const float DetailedRailSampleSpacing = 0.09f;
    private const float DistantRailSampleSpacing = 0.15f;
    /// <summary>
    /// Rail centre height above the terrain base. The per-edge rails use it, and so does the
    /// placement of the junction discs.
    /// </summary>
    private const float TrackHeight = 0.2f;
    /// <summary>
    /// Lateral distance of each double-track lane from the path centre line, so the lanes sit at
    /// -0.28 and +0.28. Junction connection end points use the same offset so that they land on the
    /// lane skins.
    /// </summary>
    private const float DoubleTrackCentreOffset = 0.28f;
    private const float DoubleTrackWidthScale = 0.82f;
    /// <summary>
    /// Minimum end inset for paths that meet a single-track junction with three or more
    /// connections. Straight junction connections also start and end this far from the hex centre.
    /// </summary>
    internal const float SingleTrackJunctionInset = 0.34f;
    /// <summary>
    /// Inset at double-track junction hexes. ConfigureDoubleTrackEndpoint caps a positive inset at
    /// this value instead of raising it, and chord curves start this far from the centre.
    /// </summary>
    internal const float DoubleTrackJunctionInset = 0.46f;
    /// <summary>
    /// Inset at hexes where single and double track meet. The end points of single-to-double
    /// connection curves also lie this far from the centre.
    /// </summary>
    internal const float MixedTrackJunctionInset = 0.52f;
    /// <summary>
    /// Minimum inset for path ends at any hex touched by a tunnel edge. Tunnel edges themselves are
    /// left out of every topology.
    /// </summary>
    internal const float TunnelApproachInset = 0.34f;
    /// <summary>
    /// Bezier handle length for junction connection curves. The same value is also passed to the
    /// path smoother for ordinary paths.
    /// </summary>
    private const float JunctionCurveHandle = 0.34f;
    /// <summary>
    /// Segment count of each junction connection curve, so each connection holds 11 points.
    /// </summary>
    private const int JunctionCurveSegments = 10;

    public bool SleepersVisible => _sleepersVisible;
    /// <summary>
    /// Every skin root built by RenderTrackSkin is kept here. This lets sleeper visibility be
    /// switched without a rebuild, and lets Clear free the roots.
    /// </summary>
    private readonly List<Node3D> _trackSkinRoots = new();
    private bool _sleepersVisible = true;
    /// <summary>
    /// Set once any skin in the current set has been built with sleeper geometry. Clear resets it,
    /// and UpdateVisualDetail reads it to decide whether a rebuild is needed.
    /// </summary>
    private bool _sleepersBuilt;

    /// <summary>
    /// Construction progress labels keyed by edge id. Unlike the track nodes, they survive Clear
    /// and are updated in place by UpdateConstructionProgress.
    /// </summary>
    private readonly Dictionary<Guid, Label3D> _constructionLabels = new();
    /// <summary>
    /// Scratch sets reused by UpdateConstructionProgress. Each one is cleared at the start of its
    /// use in every call.
    /// </summary>
    private readonly HashSet<Guid> _activeConstructionIds = new();
    private readonly List<Guid> _staleConstructionIds = new();

    /// <summary>
    /// Nodes made by the per-edge rail path and by the junction discs. Clear frees them.
    /// </summary>
    private readonly List<Node3D> _trackSegments = [];
    private readonly List<Node3D> _pathDebugNodes = [];

    /// <summary>
    /// Halved in AddRails to give each rail's offset from the centre line, which puts the two rails
    /// 0.2 apart.
    /// </summary>
    private const float RailGauge = 0.20f;
    private const float RailWidth = 0.035f;
    private const float RailHeight = 0.035f;

    /// <summary>
    /// Sleeper width runs across the track and its length runs along it, once the yaw from
    /// AddSleepers is applied.
    /// </summary>
    private const float SleeperWidth = 0.38f;
    private const float SleeperLength = 0.075f;
    private const float SleeperHeight = 0.025f;
    private const float SleeperSpacing = 0.22f;

    /// <summary>
    /// Disc radius and thickness for junctions. The surface offset sets the disc centre 0.003 below
    /// the rail base.
    /// </summary>
    private const float JunctionRadius = 0.27f;
    private const float JunctionHeight = 0.025f;
    private const float JunctionSurfaceOffset = 0.003f;
    private const int JunctionRadialSegments = 16;

    private StandardMaterial3D _junctionMaterial;
    private StandardMaterial3D _railMaterial;
    private StandardMaterial3D _sleeperMaterial;
    private StandardMaterial3D _ballastMaterial;

    /// <summary>
    /// The single ballast node. RenderBallast creates it and Clear frees it.
    /// </summary>
    private MeshInstance3D _ballastMeshInstance;

    /// <summary>
    /// Creates the shared materials. This must happen before any render call, since those calls
    /// read these fields and CreateTransparentMaterial copies from them.
    /// </summary>
    public override void _Ready()
    {
        _railMaterial = new StandardMaterial3D
        {
            AlbedoColor = new Color("#41474B"),
            Metallic = 0.82f,
            Roughness = 0.32f
        };

        _sleeperMaterial = new StandardMaterial3D
        {
            AlbedoColor = new Color("#704A30"),
            Roughness = 0.95f,
            Metallic = 0.0f
        };

        _junctionMaterial = new StandardMaterial3D
        {
            AlbedoColor = new Color("#4B4540"),
            Roughness = 1.00f,
            Metallic = 0.0f
        };

        // Ballast is partly transparent and draws both faces, so its surfaces stay visible from
        // either side.
        _ballastMaterial = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.22f, 0.22f, 0.22f, 0.72f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            Roughness = 1.0f,
            Metallic = 0.0f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled
        };
    }

    /// <summary>
    /// An edge counts as visible when it has finished track, is under construction, or is queued.
    /// </summary>
    private static bool IsVisibleTrackEdge(MapEdge edge)
    {
        return edge.HasTrack || edge.IsUnderConstruction || edge.IsQueued;
    }

    /// <summary>
    /// Builds one skin node from the paths, names it, applies the current sleeper visibility and
    /// records it. The lane offset and width scale shift and narrow the skin for double-track
    /// lanes, and heightOffset lifts junction overlays above the lanes.
    /// </summary>
    private void RenderTrackSkin(
        IReadOnlyList<SmoothedTrackPath> paths,
        TerrainHeightSampler terrainHeightSampler,
        Material railMaterial,
        Material sleeperMaterial,
        string name,
        float centreOffset = 0.0f,
        float widthScale = 1.0f,
        bool taperOpenEnds = false,
        float heightOffset = 0.0f)
    {
        // Sleeper geometry is built only if sleepers are visible at build time, with the rail
        // sampling chosen to match. A skin built while zoomed out therefore has no sleepers until
        // it is built again.
        var skinRoot = TrackSkinBuilder.Build(
            paths,
            terrainHeightSampler,
            railMaterial,
            sleeperMaterial,
            centreOffset,
            widthScale,
            taperOpenEnds,
            heightOffset,
            _sleepersVisible,
            _sleepersVisible ? DetailedRailSampleSpacing : DistantRailSampleSpacing);
        // The OR keeps the flag set when an earlier skin in this build already had sleepers.
        _sleepersBuilt |= _sleepersVisible;
        skinRoot.Name = name;

        // Sleepers are expected under a child named "Sleepers". A skin without such a child is
        // left unchanged.
        var sleepers = skinRoot.GetNodeOrNull<Node3D>("Sleepers");
        if (sleepers != null)
        {
            sleepers.Visible = _sleepersVisible;
        }

        AddChild(skinRoot);
        _trackSkinRoots.Add(skinRoot);
    }

    /// <summary>
    /// Applies the camera-size hysteresis to every skin. It returns true when sleepers should now
    /// show, the current skins were built without them, and at least one skin exists. Example:
    /// visible at size 24 stays visible, and hidden at 24 stays hidden. Hidden at 22 turns visible,
    /// and if the skins were built while zoomed out the method returns true so the caller can
    /// render again.
    /// </summary>
    public bool UpdateVisualDetail(float cameraSize)
    {
        bool shouldShowSleepers = _sleepersVisible
            ? cameraSize < SleeperHideCameraSize
            : cameraSize <= SleeperShowCameraSize;
        // When the state is unchanged the nodes already match, so only the rebuild signal is
        // reported.
        if (shouldShowSleepers == _sleepersVisible)
        {
            return shouldShowSleepers && !_sleepersBuilt && _trackSkinRoots.Count > 0;
        }

        _sleepersVisible = shouldShowSleepers;
        foreach (var skinRoot in _trackSkinRoots)
        {
            // Roots that were already freed are skipped rather than touched.
            if (!GodotObject.IsInstanceValid(skinRoot))
            {
                continue;
            }

            var sleepers = skinRoot.GetNodeOrNull<Node3D>("Sleepers");
            if (sleepers != null)
            {
                sleepers.Visible = shouldShowSleepers;
            }
        }

        return shouldShowSleepers && !_sleepersBuilt && _trackSkinRoots.Count > 0;
    }

    /// <summary>
    /// Draws magenta boxes along each smoothed path for inspection. A closed path with more than
    /// two points gets one extra segment joining its last point back to its first.
    /// </summary>
    private void RenderSmoothedPathDebug(IReadOnlyList<SmoothedTrackPath> paths)
    {
        foreach (var path in paths)
        {
            for (var index = 0; index < path.Points.Count - 1; index++)
            {
                AddPathDebugSegment(path.Points[index], path.Points[index + 1]);
            }

            if (path.IsClosed && path.Points.Count > 2)
            {
                AddPathDebugSegment(path.Points[^1], path.Points[0]);
            }
        }
    }

    /// <summary>
    /// Both ends are flattened to Y 0.32 so every debug box lies level. Segments shorter than 0.001
    /// are skipped, and the box's length axis is turned onto the segment with the same atan2 yaw
    /// that GetYaw uses.
    /// </summary>
    private void AddPathDebugSegment(Vector3 start, Vector3 end)
    {
        start.Y = 0.32f;
        end.Y = 0.32f;

        var delta = end - start;
        var length = delta.Length();
        if (length < 0.001f)
        {
            return;
        }

        var debugSegment = new MeshInstance3D
        {
            Name = "SmoothedPathDebug",
            Mesh = new BoxMesh
            {
                Size = new Vector3(0.055f, 0.025f, length)
            },
            Position = (start + end) * 0.5f,
            Rotation = new Vector3(0.0f, Mathf.Atan2(delta.X, delta.Z), 0.0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };

        // Each debug box gets its own unshaded material, so it keeps its colour regardless of
        // lighting.
        debugSegment.SetSurfaceOverrideMaterial(
            0,
            new StandardMaterial3D
            {
                AlbedoColor = Colors.Magenta,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
            });

        AddChild(debugSegment);
        _pathDebugNodes.Add(debugSegment);
    }

    /// <summary>
    /// Builds the ballast mesh from the paths and topology. A mesh with no surfaces creates no
    /// node, and the ballast material is applied to surface 0 only.
    /// </summary>
    private void RenderBallast(IReadOnlyList<SmoothedTrackPath> paths, TrackTopology topology)
    {
        var ballastMesh = TrackMeshBuilder.BuildBallast(paths, topology);
        GD.Print($"Ballast surfaces: {ballastMesh.GetSurfaceCount()}");

        if (ballastMesh.GetSurfaceCount() == 0)
            return;

        _ballastMeshInstance = new MeshInstance3D
        {
            Name = "TrackBallast",
            Mesh = ballastMesh,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };

        _ballastMeshInstance.SetSurfaceOverrideMaterial(0, _ballastMaterial);
        AddChild(_ballastMeshInstance);
    }

    /// <summary>
    /// Chooses what Render rebuilds. Completed skips construction and queued track and their
    /// labels, Construction skips finished track and its junctions, and All does both.
    /// </summary>
    public enum RenderScope
    {
        All,
        Completed,
        Construction
    }

    /// <summary>
    /// Clears every track node first, so each call replaces the previous output even when the scope
    /// limits what is drawn again. completedOwnerFilter limits finished track and double-track
    /// chords to one owner, and null includes every owner.
    /// </summary>
    public void Render(World.World world, RenderScope scope = RenderScope.All, Guid? completedOwnerFilter = null)
    {
        Clear();

        var terrainHeightSampler = new TerrainHeightSampler(world);

        if (scope != RenderScope.Construction)
        {
            // Finished edges are grouped by owner id, with all unowned edges in one group.
            // Topology, paths and junctions are then built per owner, so track of different owners
            // is never joined.
            var completedOwnerGroups = world.Edges
                .Where(edge => edge.HasTrack && MatchesCompletedOwner(edge, completedOwnerFilter))
                .GroupBy(edge => edge.OwnerCompanyId)
                .ToList();

            for (var ownerGroupIndex = 0; ownerGroupIndex < completedOwnerGroups.Count; ownerGroupIndex++)
            {
                // The group is materialised once because three calls enumerate it.
                var ownerEdges = completedOwnerGroups[ownerGroupIndex].ToList();

                // The whole owner list is passed as connectedEdges, so single-track ends that meet
                // this owner's double track get the mixed-capacity inset.
                RenderTrackGroup(
                    ownerEdges.Where(edge => !edge.HasDoubleTrack),
                    terrainHeightSampler,
                    _railMaterial,
                    _sleeperMaterial,
                    $"CompletedTrack_{ownerGroupIndex}",
                    ownerEdges);

                // Open ends of finished double track taper unless they continue into another
                // double edge.
                RenderDoubleTrackGroup(
                    ownerEdges.Where(edge => edge.HasDoubleTrack),
                    terrainHeightSampler,
                    _railMaterial,
                    _sleeperMaterial,
                    $"CompletedDoubleTrack_{ownerGroupIndex}",
                    taperOpenEnds: true,
                    connectedEdges: ownerEdges);

                // Adds curves from single-track ends into both lanes wherever this owner's single
                // and double track meet.
                RenderMixedCapacityJunctions(ownerEdges, terrainHeightSampler, $"MixedTrackJunction_{ownerGroupIndex}");
            }

            // Chords are gathered from the whole world in one pass. Grouping by owner inside the
            // method still keeps them separate per owner.
            RenderDoubleTrackJunctionChords(world, terrainHeightSampler, completedOwnerFilter);
        }

        if (scope != RenderScope.Completed)
        {
            // Under-construction and queued edges are split by target capacity, so an edge being
            // upgraded to double is drawn as two lanes. They use semi-transparent copies of the
            // rail and sleeper materials, and construction is drawn more opaque than queued. There
            // is no owner grouping here, and without connectedEdges the mixed-capacity check sees
            // only the group's own edges.
            RenderTrackGroup(
                world.Edges.Where(edge => edge.IsUnderConstruction && edge.TargetTrackCapacity != TrackCapacity.Double),
                terrainHeightSampler,
                CreateTransparentMaterial(
                    _railMaterial,
                    alpha: MixedTrackJunctionInset),
                CreateTransparentMaterial(
                    _sleeperMaterial,
                    alpha: 0.44f),
                "TrackUnderConstruction");

            // Unlike finished double track, construction and queued double track never taper at
            // open ends.
            RenderDoubleTrackGroup(
                world.Edges.Where(edge => edge.IsUnderConstruction && edge.TargetTrackCapacity == TrackCapacity.Double),
                terrainHeightSampler,
                CreateTransparentMaterial(
                    _railMaterial,
                    alpha: MixedTrackJunctionInset),
                CreateTransparentMaterial(
                    _sleeperMaterial,
                    alpha: 0.44f),
                "DoubleTrackUnderConstruction",
                taperOpenEnds: false);

            RenderTrackGroup(
                world.Edges.Where(edge => edge.IsQueued && edge.TargetTrackCapacity != TrackCapacity.Double),
                terrainHeightSampler,
                CreateTransparentMaterial(
                    _railMaterial,
                    alpha: JunctionRadius),
                CreateTransparentMaterial(
                    _sleeperMaterial,
                    alpha: SleeperSpacing),
                "QueuedTrack");

            RenderDoubleTrackGroup(
                world.Edges.Where(edge => edge.IsQueued && edge.TargetTrackCapacity == TrackCapacity.Double),
                terrainHeightSampler,
                CreateTransparentMaterial(
                    _railMaterial,
                    alpha: JunctionRadius),
                CreateTransparentMaterial(
                    _sleeperMaterial,
                    alpha: SleeperSpacing),
                "QueuedDoubleTrack",
                taperOpenEnds: false);

            // Labels are refreshed only when construction is in scope, so a Completed render
            // leaves them as they were.
            UpdateConstructionProgress(world);
        }
    }

    /// <summary>
    /// A null filter matches every edge. An edge with no owner is compared as Guid.Empty, so a
    /// filter of Guid.Empty selects the unowned edges.
    /// </summary>
    private static bool MatchesCompletedOwner(MapEdge edge, Guid? completedOwnerFilter)
    {
        return completedOwnerFilter == null
            || (edge.OwnerCompanyId ?? Guid.Empty) == completedOwnerFilter.Value;
    }

    /// <summary>
    /// Builds a topology from the non-tunnel edges, traces and smooths its paths, and adjusts the
    /// path ends. It then appends junction connection curves and renders everything as one skin.
    /// Tunnel edges still reach the tunnel inset step, so path ends next to a tunnel stop short of
    /// it.
    /// </summary>
    private void RenderTrackGroup(
        IEnumerable<MapEdge> edges,
        TerrainHeightSampler terrainHeightSampler,
        Material railMaterial,
        Material sleeperMaterial,
        string name,
        IReadOnlyCollection<MapEdge> connectedEdges = null)
    {
        IReadOnlyList<MapEdge> candidateEdges = edges.ToList();
        var singleTrackPathEdges = candidateEdges
            .Where(edge => edge.TrackStructure != TrackStructureType.Tunnel)
            .ToList();
        var topology = TrackTopologyBuilder.Build(singleTrackPathEdges);
        // If the topology has no visible edges, no skin node is created.
        if (topology.VisibleEdges.Count == 0)
        {
            return;
        }

        var pathBuilder = TrackPathBuilder.Build(topology);
        var smoothedPaths = pathBuilder.Paths
            .Select(path => TrackPathSmoother.Smooth(
                path,
                JunctionCurveHandle,
                6))
            .ToList();
        // Each of these three steps raises insets only through Math.Max, so their order does not
        // change the final insets. The mixed-capacity and junction steps also turn tapering off at
        // the ends they touch.
        ConfigureTunnelApproachInsets(smoothedPaths, candidateEdges);
        ConfigureMixedCapacityInsets(smoothedPaths, connectedEdges ?? candidateEdges);
        ConfigureSingleTrackJunctionInsets(smoothedPaths, topology);
        // Connections are appended after the end adjustments, so those steps do not alter the
        // connections' own inset and taper settings.
        smoothedPaths.AddRange(BuildSingleTrackJunctionConnections(topology));

        RenderTrackSkin(smoothedPaths, terrainHeightSampler, railMaterial, sleeperMaterial, name);
    }

    /// <summary>
    /// Applies the junction rule to the first and last source coordinates of every open path that
    /// has coordinates. Closed paths have no ends and are skipped.
    /// </summary>
    internal static void ConfigureSingleTrackJunctionInsets(
        IEnumerable<SmoothedTrackPath> paths,
        TrackTopology topology)
    {
        foreach (var path in paths.Where(path => !path.IsClosed && path.SourcePath.Coordinates.Count > 0))
        {
            ConfigureSingleTrackJunctionEndpoint(path, path.SourcePath.Coordinates[0], topology, atStart: true);
            var edgeCoordinates = path.SourcePath.Coordinates;
            ConfigureSingleTrackJunctionEndpoint(path, edgeCoordinates[^1], topology, atStart: false);
        }
    }

    private static void ConfigureSingleTrackJunctionEndpoint(
        SmoothedTrackPath path,
        HexCoordinate coordinate,
        TrackTopology topology,
        bool atStart)
    {
        // Only hexes with three or more connections count as junctions; a two-way hex, or a hex
        // missing from the topology, leaves the end alone. Example: a start inset of 0.52 stays
        // 0.52, while an inset of 0 becomes 0.34.
        if (!topology.Nodes.TryGetValue(coordinate, out var node) || node.ConnectionCount < 3)
        {
            return;
        }

        if (atStart)
        {
            path.StartInset = Math.Max(path.StartInset, SingleTrackJunctionInset);
            path.TaperStart = false;
        }
        else
        {
            path.EndInset = Math.Max(path.EndInset, SingleTrackJunctionInset);
            path.TaperEnd = false;
        }
    }

    /// <summary>
    /// Tries every unordered pair of edges at each junction, which gives up to n(n-1)/2 curves for
    /// n edges, so three edges give three. Pairs whose geometry yields no path are dropped.
    /// </summary>
    internal static IReadOnlyList<SmoothedTrackPath> BuildSingleTrackJunctionConnections(TrackTopology topology)
    {
        var connections = new List<SmoothedTrackPath>();

        foreach (var node in topology.Nodes.Values.Where(node => node.ConnectionCount >= 3))
        {
            for (var firstIndex = 0; firstIndex < node.ConnectedEdges.Count - 1; firstIndex++)
            {
                for (var secondIndex = firstIndex + 1; secondIndex < node.ConnectedEdges.Count; secondIndex++)
                {
                    var path = BuildSingleTrackJunctionConnection(
                        node.Coordinate,
                        node.ConnectedEdges[firstIndex],
                        node.ConnectedEdges[secondIndex]);
                    if (path != null)
                    {
                        connections.Add(path);
                    }
                }
            }
        }

        return connections;
    }

    private static SmoothedTrackPath BuildSingleTrackJunctionConnection(
        HexCoordinate junction,
        MapEdge first,
        MapEdge second)
    {
        // The other end of each edge gives the direction in which that edge leaves the junction.
        var firstNeighbour = first.A == junction ? first.B : first.A;
        var secondNeighbour = second.A == junction ? second.B : second.A;
        var centre = HexGeometry.Centre(junction);
        var firstDirection = HexGeometry.Centre(firstNeighbour) - centre;
        var secondDirection = HexGeometry.Centre(secondNeighbour) - centre;
        firstDirection.Y = 0.0f;
        secondDirection.Y = 0.0f;
        // If either neighbour centre coincides with the junction centre there is no direction, so
        // no connection is made.
        if (firstDirection.LengthSquared() < 0.0001f
            || secondDirection.LengthSquared() < 0.0001f)
        {
            return null;
        }
        firstDirection = firstDirection.Normalized();
        secondDirection = secondDirection.Normalized();
        // A dot product below -0.999 means the two directions are within about 2.6 degrees of
        // opposite. In that case a straight two-point piece 0.68 long joins the inset points on
        // either side, instead of a smoothed curve.
        if (firstDirection.Dot(secondDirection) < -0.999f)
        {
            Vector3[] directPoints =
            {
                centre + (firstDirection * SingleTrackJunctionInset),
                centre + (secondDirection * SingleTrackJunctionInset)
            };
            var directPath = new TrackPath
            {
                Coordinates = new[] { junction, junction },
                Points = directPoints,
                Edges = new[] { first, second }
            };
            return new SmoothedTrackPath
            {
                SourcePath = directPath,
                Points = directPoints,
                Edges = directPath.Edges,
                TaperStart = false,
                TaperEnd = false
            };
        }
        // Otherwise the path neighbour, junction, neighbour is smoothed with the same settings as
        // ordinary paths.
        var sourcePath = new TrackPath
        {
            Coordinates = new[] { firstNeighbour, junction, secondNeighbour },
            Points = new[] { HexGeometry.Centre(firstNeighbour), centre, HexGeometry.Centre(secondNeighbour) },
            Edges = new[] { first, second }
        };
        var smoothed = TrackPathSmoother.Smooth(
            sourcePath,
            JunctionCurveHandle,
            6);
        // A smoothed result with fewer than four points yields no connection.
        if (smoothed.Points.Count < 4)
        {
            return null;
        }

        // Each end's inset is set to the length of that end's first smoothed segment.
        smoothed.StartInset = smoothed.Points[0].DistanceTo(smoothed.Points[1]);
        smoothed.EndInset = smoothed.Points[^1].DistanceTo(smoothed.Points[^2]);
        smoothed.TaperStart = false;
        smoothed.TaperEnd = false;
        return smoothed;
    }

    /// <summary>
    /// Follows the single-track steps, and also passes the tunnel end hexes to the topology
    /// builder. The same paths are rendered twice as lanes at -0.28 and +0.28, narrowed to 0.82 of
    /// the normal width. Junction chords and mixed-capacity curves come from separate render steps.
    /// </summary>
    private void RenderDoubleTrackGroup(
        IEnumerable<MapEdge> edges,
        TerrainHeightSampler terrainHeightSampler,
        Material railMaterial,
        Material sleeperMaterial,
        string name,
        bool taperOpenEnds = true,
        IReadOnlyCollection<MapEdge> connectedEdges = null)
    {
        var candidateEdges = edges.ToList();
        var tunnelCoordinates = candidateEdges
            .Where(edge => edge.TrackStructure == TrackStructureType.Tunnel)
            .SelectMany(edge => new[] { edge.A, edge.B })
            .ToHashSet();

        var topology = TrackTopologyBuilder.Build(
            candidateEdges
                .Where(edge => edge.TrackStructure != TrackStructureType.Tunnel)
                .ToList(),
            tunnelCoordinates);
        if (topology.VisibleEdges.Count == 0)
        {
            return;
        }

        var pathBuilder = TrackPathBuilder.Build(topology);
        var smoothedPaths = pathBuilder.Paths
            .Select(path => TrackPathSmoother.Smooth(
                path,
                JunctionCurveHandle,
                6))
            .ToList();
        // Order matters here. The taper step can cap an inset with Math.Min, so it runs after the
        // tunnel insets and before the mixed-capacity step, which may raise the end back to 0.52.
        ConfigureTunnelApproachInsets(smoothedPaths, candidateEdges);
        if (taperOpenEnds)
        {
            ConfigureDoubleTrackTapers(smoothedPaths, candidateEdges);
        }
        ConfigureMixedCapacityInsets(smoothedPaths, connectedEdges ?? candidateEdges);

        // ── Left lane ─────────────────────────────────────────────────────
        RenderTrackSkin(
            smoothedPaths,
            terrainHeightSampler,
            railMaterial,
            sleeperMaterial,
            name + "_Left",
            centreOffset: -DoubleTrackCentreOffset,
            widthScale: DoubleTrackWidthScale,
            taperOpenEnds: taperOpenEnds);

        // ── Right lane ────────────────────────────────────────────────────
        RenderTrackSkin(
            smoothedPaths,
            terrainHeightSampler,
            railMaterial,
            sleeperMaterial,
            name + "_Right",
            centreOffset: DoubleTrackCentreOffset,
            widthScale: DoubleTrackWidthScale,
            taperOpenEnds: taperOpenEnds);
    }

    /// <summary>
    /// Applies the mixed-capacity rule to the first and last source coordinates of every open path.
    /// </summary>
    internal static void ConfigureMixedCapacityInsets(
        IEnumerable<SmoothedTrackPath> paths,
        IReadOnlyCollection<MapEdge> connectedEdges)
    {
        foreach (var path in paths.Where(path => !path.IsClosed && path.SourcePath.Coordinates.Count > 0))
        {
            ConfigureMixedCapacityEndpoint(
                path,
                path.SourcePath.Coordinates[0],
                connectedEdges,
                atStart: true);
            var edgeCoordinates = path.SourcePath.Coordinates;
            ConfigureMixedCapacityEndpoint(
                path,
                edgeCoordinates[^1],
                connectedEdges,
                atStart: false);
        }
    }

    private static void ConfigureMixedCapacityEndpoint(
        SmoothedTrackPath path,
        HexCoordinate coordinate,
        IReadOnlyCollection<MapEdge> connectedEdges,
        bool atStart)
    {
        // Only finished, non-tunnel edges touching the hex count, and the rule applies only when
        // both a double and a single edge meet there. Example: one double and two single edges
        // give an inset of at least 0.52 with no taper, while three double edges leave the end
        // unchanged.
        var connected = connectedEdges
            .Where(edge => edge.HasTrack && edge.TrackStructure != TrackStructureType.Tunnel && (edge.A == coordinate || edge.B == coordinate))
            .ToList();
        if (!connected.Any(edge => edge.HasDoubleTrack)
            || !connected.Any(edge => !edge.HasDoubleTrack))
        {
            return;
        }

        if (atStart)
        {
            path.StartInset = Math.Max(path.StartInset, MixedTrackJunctionInset);
            path.TaperStart = false;
        }
        else
        {
            path.EndInset = Math.Max(path.EndInset, MixedTrackJunctionInset);
            path.TaperEnd = false;
        }
    }

    /// <summary>
    /// Collects both ends of every tunnel edge, then raises the inset of any open path end at such
    /// a hex to at least 0.34. Taper flags are left unchanged.
    /// </summary>
    internal static void ConfigureTunnelApproachInsets(
        IEnumerable<SmoothedTrackPath> paths,
        IReadOnlyCollection<MapEdge> sourceEdges)
    {
        var tunnelCoordinates = sourceEdges
            .Where(edge => edge.TrackStructure == TrackStructureType.Tunnel)
            .SelectMany(edge => new[] { edge.A, edge.B })
            .ToHashSet();

        foreach (var path in paths.Where(path => !path.IsClosed && path.SourcePath.Coordinates.Count > 0))
        {
            if (tunnelCoordinates.Contains(path.SourcePath.Coordinates[0]))
            {
                path.StartInset = Math.Max(path.StartInset, TunnelApproachInset);
            }

            var edgeCoordinates = path.SourcePath.Coordinates;
            if (tunnelCoordinates.Contains(edgeCoordinates[^1]))
            {
                path.EndInset = Math.Max(path.EndInset, TunnelApproachInset);
            }
        }
    }

    /// <summary>
    /// The ids of each path's own edges are collected so that the continuation check ignores them.
    /// </summary>
    private static void ConfigureDoubleTrackTapers(
        IEnumerable<SmoothedTrackPath> paths,
        IReadOnlyCollection<MapEdge> allDoubleEdges)
    {
        foreach (var path in paths.Where(path => !path.IsClosed && path.SourcePath.Coordinates.Count > 0))
        {
            var pathEdgeIds = path.Edges.Select(edge => edge.Id).ToHashSet();
            ConfigureDoubleTrackEndpoint(
                path,
                path.SourcePath.Coordinates[0],
                pathEdgeIds,
                allDoubleEdges,
                atStart: true);

            var edgeCoordinates = path.SourcePath.Coordinates;
            ConfigureDoubleTrackEndpoint(
                path,
                edgeCoordinates[^1],
                pathEdgeIds,
                allDoubleEdges,
                atStart: false);
        }
    }

    private static void ConfigureDoubleTrackEndpoint(
        SmoothedTrackPath path,
        HexCoordinate coordinate,
        ISet<Guid> pathEdgeIds,
        IReadOnlyCollection<MapEdge> allDoubleEdges,
        bool atStart)
    {
        // Counts non-tunnel edges at the hex that have or target double track, including the
        // path's own edge.
        var connectedDoubleCount = allDoubleEdges.Count(edge =>
            edge.TrackStructure != TrackStructureType.Tunnel
            && (edge.A == coordinate || edge.B == coordinate)
            && (edge.HasDoubleTrack || edge.TargetTrackCapacity == TrackCapacity.Double));

        // At a double-track junction of three or more such edges, a positive inset is capped at
        // 0.46 and a zero inset becomes 0.46; tapering is turned off. Example: a tunnel inset of
        // 0.34 stays 0.34.
        if (connectedDoubleCount >= 3)
        {
            if (atStart)
            {
                path.StartInset = path.StartInset > 0.0f
                    ? Math.Min(path.StartInset, DoubleTrackJunctionInset)
                    : DoubleTrackJunctionInset;
                path.TaperStart = false;
            }
            else
            {
                path.EndInset = path.EndInset > 0.0f
                    ? Math.Min(path.EndInset, DoubleTrackJunctionInset)
                    : DoubleTrackJunctionInset;
                path.TaperEnd = false;
            }
            return;
        }

        // Otherwise the end tapers unless the track continues. Example: a dead end with no other
        // double edge tapers, while a hex with exactly one other double edge does not.
        var hasContinuingDoubleEdge = HasContinuingDoubleEdge(coordinate, pathEdgeIds, allDoubleEdges);
        var shouldTaper = !hasContinuingDoubleEdge;
        if (atStart)
        {
            path.TaperStart = shouldTaper;
        }
        else
        {
            path.TaperEnd = shouldTaper;
        }
    }

    /// <summary>
    /// True only when exactly one edge outside the path touches the hex and has or targets double
    /// track. Tunnel edges count here, unlike in the junction count. Zero matches, or two or more,
    /// return false.
    /// </summary>
    private static bool HasContinuingDoubleEdge(
        HexCoordinate coordinate,
        ISet<Guid> pathEdgeIds,
        IEnumerable<MapEdge> edges)
    {
        return edges.Count(edge =>
            !pathEdgeIds.Contains(edge.Id)
            && (edge.A == coordinate || edge.B == coordinate)
            && (edge.HasDoubleTrack || edge.TargetTrackCapacity == TrackCapacity.Double)) == 1;
    }

    /// <summary>
    /// At every hex where three or more finished, non-tunnel double-track edges of one owner meet,
    /// this builds lane curves for each pair of edges. It renders them as one narrowed skin raised
    /// by 0.008. Example: three edges give three pairs, and at two curves per pair that makes six
    /// chord paths.
    /// </summary>
    private void RenderDoubleTrackJunctionChords(
        World.World world,
        TerrainHeightSampler terrainHeightSampler,
        Guid? completedOwnerFilter = null)
    {
        var edges = world.Edges
            .Where(edge =>
                edge.HasDoubleTrack
                && edge.TrackStructure != TrackStructureType.Tunnel
                && MatchesCompletedOwner(edge, completedOwnerFilter))
            .ToList();

        // Each edge is listed under both of its end hexes, then grouped by hex.
        var endpointGroups = edges
            .SelectMany(edge => new[]
            {
                (Coordinate: edge.A, Edge: edge),
                (Coordinate: edge.B, Edge: edge)
            })
            .GroupBy(item => item.Coordinate);

        foreach (var endpointGroup in endpointGroups)
        {
            // DistinctBy stops an edge whose two ends are the same hex from being counted twice.
            // Grouping by owner keeps the junctions of different owners apart.
            foreach (var companyGroup in endpointGroup
                .Select(item => item.Edge)
                .DistinctBy(edge => edge.Id)
                .ToList()
                .GroupBy(edge => edge.OwnerCompanyId))
            {
                var junctionEdges = companyGroup.ToList();
                if (junctionEdges.Count < 3)
                {
                    continue;
                }

                var chordPaths = new List<SmoothedTrackPath>();
                for (var index = 0; index < junctionEdges.Count - 1; index++)
                {
                    for (var otherIndex = index + 1; otherIndex < junctionEdges.Count; otherIndex++)
                    {
                        chordPaths.AddRange(BuildJunctionConnections(
                            endpointGroup.Key,
                            junctionEdges[index],
                            junctionEdges[otherIndex]));
                    }
                }

                if (chordPaths.Count == 0)
                {
                    continue;
                }

                // The owner id is written without hyphens, or as "Unowned", so that each junction
                // skin gets a distinct name per hex and owner.
                var ownerSuffix = companyGroup.Key?.ToString("N") ?? "Unowned";

                RenderTrackSkin(
                    chordPaths,
                    terrainHeightSampler,
                    _railMaterial,
                    _sleeperMaterial,
                    $"DoubleTrackJunction_{endpointGroup.Key.Q}_{endpointGroup.Key.R}_{ownerSuffix}",
                    widthScale: DoubleTrackWidthScale,
                    heightOffset: 0.008f);
            }
        }
    }

    private void RenderMixedCapacityJunctions(
        IReadOnlyCollection<MapEdge> companyEdges,
        TerrainHeightSampler terrainHeightSampler,
        string name)
    {
        // No skin node is created when no hex mixes the two capacities.
        var connections = BuildMixedCapacityJunctionConnections(companyEdges);
        if (connections.Count == 0)
        {
            return;
        }

        RenderTrackSkin(
            connections,
            terrainHeightSampler,
            _railMaterial,
            _sleeperMaterial,
            name,
            widthScale: DoubleTrackWidthScale,
            heightOffset: 0.008f);
    }

    /// <summary>
    /// At each hex where the edges include finished non-tunnel track of both capacities, links
    /// every single edge to every double edge with one curve per lane. Example: one single and two
    /// double edges give four curves. The render path passes one owner's edges, so curves do not
    /// join different owners.
    /// </summary>
    internal static IReadOnlyList<SmoothedTrackPath> BuildMixedCapacityJunctionConnections(
        IEnumerable<MapEdge> companyEdges)
    {
        var paths = new List<SmoothedTrackPath>();
        var endpointGroups = companyEdges
            .Where(edge => edge.HasTrack && edge.TrackStructure != TrackStructureType.Tunnel)
            .SelectMany(edge => new[]
            {
                (Coordinate: edge.A, Edge: edge),
                (Coordinate: edge.B, Edge: edge)
            })
            .GroupBy(item => item.Coordinate);

        foreach (var endpointGroup in endpointGroups)
        {
            var edges = endpointGroup
                .Select(item => item.Edge)
                .DistinctBy(edge => edge.Id)
                .ToList();
            var doubleEdges = edges.Where(edge => edge.HasDoubleTrack).ToList();
            var singleEdges = edges.Where(edge => !edge.HasDoubleTrack).ToList();
            if (doubleEdges.Count == 0 || singleEdges.Count == 0)
            {
                continue;
            }

            foreach (var singleEdge in singleEdges)
            {
                foreach (var doubleEdge in doubleEdges)
                {
                    paths.AddRange(BuildSingleToDoubleConnections(endpointGroup.Key, singleEdge, doubleEdge));
                }
            }
        }

        return paths;
    }

    /// <summary>
    /// Both curves start on the single-track centre line, 0.52 from the hex centre. They end 0.52
    /// out along the double edge, one at each lane, offset 0.28 either side. The start tangent
    /// points into the hex and the end tangent points outward along the double edge, so the curves
    /// bend through the centre.
    /// </summary>
    internal static IReadOnlyList<SmoothedTrackPath> BuildSingleToDoubleConnections(
        HexCoordinate junction,
        MapEdge singleEdge,
        MapEdge doubleEdge)
    {
        var singleNeighbour = singleEdge.A == junction ? singleEdge.B : singleEdge.A;
        var doubleNeighbour = doubleEdge.A == junction ? doubleEdge.B : doubleEdge.A;
        var centre = HexGeometry.Centre(junction);
        var singleDirection = HexGeometry.Centre(singleNeighbour) - centre;
        var doubleDirection = HexGeometry.Centre(doubleNeighbour) - centre;
        singleDirection.Y = 0.0f;
        doubleDirection.Y = 0.0f;
        if (singleDirection.LengthSquared() < 0.0001f
            || doubleDirection.LengthSquared() < 0.0001f)
        {
            return Array.Empty<SmoothedTrackPath>();
        }

        singleDirection = singleDirection.Normalized();
        doubleDirection = doubleDirection.Normalized();
        // The lateral vector is the direction rotated a quarter turn in the XZ plane, built the
        // same way as in BuildJunctionConnections.
        var doubleLateral = new Vector3(-doubleDirection.Z, 0.0f, doubleDirection.X);
        var singleStart = centre + (singleDirection * MixedTrackJunctionInset);
        return new[]
        {
            CreateJunctionConnection(
                junction,
                singleEdge,
                doubleEdge,
                singleStart,
                -singleDirection,
                centre + (doubleDirection * MixedTrackJunctionInset) - (doubleLateral * DoubleTrackCentreOffset),
                doubleDirection),
            CreateJunctionConnection(
                junction,
                singleEdge,
                doubleEdge,
                singleStart,
                -singleDirection,
                centre + (doubleDirection * MixedTrackJunctionInset) + (doubleLateral * DoubleTrackCentreOffset),
                doubleDirection)
        };
    }

    /// <summary>
    /// Builds two lane curves between two double-track edges through a junction. By default, one
    /// curve runs from the first edge's minus-lateral lane to the second's plus-lateral lane, and
    /// the other runs the same way starting from the second edge. With preserveLaneSide, both
    /// curves start on the first edge, and its lanes are matched to the second edge's lanes in the
    /// pairing with the shorter total distance.
    /// </summary>
    internal static IReadOnlyList<SmoothedTrackPath> BuildJunctionConnections(
        HexCoordinate junction,
        MapEdge first,
        MapEdge second,
        bool preserveLaneSide = false)
    {
        var firstNeighbour = first.A == junction ? first.B : first.A;
        var secondNeighbour = second.A == junction ? second.B : second.A;

        var centre = HexGeometry.Centre(junction);
        var firstDirection = HexGeometry.Centre(firstNeighbour) - centre;
        var secondDirection = HexGeometry.Centre(secondNeighbour) - centre;
        firstDirection.Y = 0.0f;
        secondDirection.Y = 0.0f;

        // If either direction is degenerate, no curves are made.
        if (firstDirection.LengthSquared() < 0.0001f
            || secondDirection.LengthSquared() < 0.0001f)
        {
            return Array.Empty<SmoothedTrackPath>();
        }

        firstDirection = firstDirection.Normalized();
        secondDirection = secondDirection.Normalized();

        // Right-hand lateral vectors for each edge
        //   R = (-Z, 0, X)  — consistent with the left/right lane offset convention
        var firstRight = new Vector3(-firstDirection.Z, 0.0f, firstDirection.X);
        var secondRight = new Vector3(-secondDirection.Z, 0.0f, secondDirection.X);

        if (preserveLaneSide)
        {
            var firstRightStart = centre + (firstDirection * DoubleTrackJunctionInset) + (firstRight * DoubleTrackCentreOffset);
            var firstLeftStart = centre + (firstDirection * DoubleTrackJunctionInset) - (firstRight * DoubleTrackCentreOffset);
            var secondRightEnd = centre + (secondDirection * DoubleTrackJunctionInset) + (secondRight * DoubleTrackCentreOffset);
            var secondLeftEnd = centre + (secondDirection * DoubleTrackJunctionInset) - (secondRight * DoubleTrackCentreOffset);
            // Compares summed squared distances for keeping the lateral sides against swapping
            // them, and a tie keeps them. Example: straight through, the second direction is the
            // negative of the first, so its lateral flips. Keeping sums to 2×(0.92²+0.56²)=2.32
            // and swapping to 2×0.92²≈1.69, so the swap wins and each lane ends on its own
            // physical side.
            var keepRightLaneDistance = firstRightStart.DistanceSquaredTo(secondRightEnd)
                + firstLeftStart.DistanceSquaredTo(secondLeftEnd);
            var crossRightLaneDistance = firstRightStart.DistanceSquaredTo(secondLeftEnd)
                + firstLeftStart.DistanceSquaredTo(secondRightEnd);

            var rightLaneEnd = keepRightLaneDistance <= crossRightLaneDistance
                ? secondRightEnd
                : secondLeftEnd;
            var leftLaneEnd = keepRightLaneDistance <= crossRightLaneDistance
                ? secondLeftEnd
                : secondRightEnd;

            return new[]
            {
                CreateJunctionConnection(
                    junction,
                    first,
                    second,
                    firstRightStart,
                    -firstDirection,
                    rightLaneEnd,
                    secondDirection),
                CreateJunctionConnection(
                    junction,
                    first,
                    second,
                    firstLeftStart,
                    -firstDirection,
                    leftLaneEnd,
                    secondDirection)
            };
        }

        // Each curve leaves its start edge on the minus-lateral lane and arrives on the
        // plus-lateral lane of the other edge.
        return new[]
        {
            CreateJunctionConnection(
                junction,
                first,
                second,
                centre + (firstDirection * DoubleTrackJunctionInset) - (firstRight * DoubleTrackCentreOffset),
                -firstDirection,
                centre + (secondDirection * DoubleTrackJunctionInset) + (secondRight * DoubleTrackCentreOffset),
                secondDirection),
            CreateJunctionConnection(
                junction,
                second,
                first,
                centre + (secondDirection * DoubleTrackJunctionInset) - (secondRight * DoubleTrackCentreOffset),
                -secondDirection,
                centre + (firstDirection * DoubleTrackJunctionInset) + (firstRight * DoubleTrackCentreOffset),
                firstDirection)
        };
    }

    /// <summary>
    /// Samples a cubic Bezier curve from start to end at the 11 values t = 0, 0.1, …, 1. Both
    /// direction vectors are the direction of travel, so the start handle lies ahead of the start
    /// and the end handle behind the end. Example: with a handle of 0.34, the start handle is start
    /// + startDirection×0.34.
    /// </summary>
    private static SmoothedTrackPath CreateJunctionConnection(
        HexCoordinate junction,
        MapEdge first,
        MapEdge second,
        Vector3 start,
        Vector3 startDirection,
        Vector3 end,
        Vector3 endDirection)
    {
        var startHandle = start + (startDirection * JunctionCurveHandle);
        var endHandle = end - (endDirection * JunctionCurveHandle);
        var points = new List<Vector3>(JunctionCurveSegments + 1);
        for (var curveIndex = 0; curveIndex <= JunctionCurveSegments; curveIndex++)
        {
            var t = curveIndex / (float)JunctionCurveSegments;
            var inverse = 1.0f - t;
            // These are the cubic Bernstein weights, which sum to 1 for every t. The curve
            // therefore passes exactly through start at t=0 and end at t=1.
            points.Add(
                (inverse * inverse * inverse * start)
                + (3.0f * inverse * inverse * t * startHandle)
                + (3.0f * inverse * t * t * endHandle)
                + (t * t * t * end));
        }

        // Both coordinates are the junction hex, so any end rule keyed on hex coordinates would
        // treat both ends as the junction.
        var sourcePath = new TrackPath
        {
            Coordinates = new[] { junction, junction },
            Points = points,
            Edges = new[] { first, second },
            IsClosed = false
        };

        return new SmoothedTrackPath
        {
            SourcePath = sourcePath,
            Points = points,
            Edges = sourcePath.Edges,
            TaperStart = false,
            TaperEnd = false
        };
    }

    /// <summary>
    /// Makes sure each under-construction edge has a label showing its percentage, and removes
    /// labels whose edges are no longer under construction. Render calls it, and because it is
    /// public it can also refresh the labels without rebuilding track.
    /// </summary>
    public void UpdateConstructionProgress(World.World world)
    {
        _activeConstructionIds.Clear();
        // The sampler is created lazily, only when a new label needs placing, and at most once per
        // call.
        TerrainHeightSampler sampler = null;

        foreach (var edge in world.Edges)
        {
            if (!edge.IsUnderConstruction)
            {
                continue;
            }

            _activeConstructionIds.Add(edge.Id);

            // A label is made when the edge has none or its node was freed. Its position is set
            // only then, at the midpoint of the two hex centres and 0.62 above the sampled
            // terrain, so existing labels keep their place.
            if (!_constructionLabels.TryGetValue(edge.Id, out var label)
                || !GodotObject.IsInstanceValid(label))
            {
                label = CreateConstructionLabel();
                AddChild(label);
                _constructionLabels[edge.Id] = label;

                var position = (HexGeometry.Centre(edge.A) + HexGeometry.Centre(edge.B)) * 0.5f;
                sampler ??= new TerrainHeightSampler(world);
                position.Y = sampler.GetHeight(position) + 0.62f;
                label.Position = position;
            }

            // Progress is built time divided by total time. A total of zero or less counts as
            // complete, and the ratio is clamped to 0..1. Example: 30 of 120 seconds shows 25%,
            // and 150 of 120 shows 100%.
            var progress = edge.CurrentBuildTimeSeconds <= 0.0f
                ? 1.0f
                : Mathf.Clamp(edge.BuildProgressSeconds / edge.CurrentBuildTimeSeconds, 0.0f, 1.0f);
            label.Text = $"{Mathf.RoundToInt(progress * 100.0f)}%";
        }

        // Stale ids are collected first, because removing entries from the dictionary while
        // enumerating its keys would throw.
        _staleConstructionIds.Clear();
        foreach (var edgeId in _constructionLabels.Keys)
        {
            if (!_activeConstructionIds.Contains(edgeId))
            {
                _staleConstructionIds.Add(edgeId);
            }
        }

        foreach (var edgeId in _staleConstructionIds)
        {
            var label = _constructionLabels[edgeId];
            // The label is freed only if its node is still valid, but the entry is removed either
            // way.
            if (GodotObject.IsInstanceValid(label))
            {
                label.QueueFree();
            }

            _constructionLabels.Remove(edgeId);
        }
    }

    /// <summary>
    /// The label always faces the camera and skips the depth test, so terrain and track do not hide
    /// it.
    /// </summary>
    private static Label3D CreateConstructionLabel()
    {
        return new Label3D
        {
            Name = "TrackConstructionProgress",
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 26,
            PixelSize = 0.006f,
            Modulate = new Color("#F0C85A"),
            OutlineModulate = new Color("#111619"),
            OutlineSize = 8,
            NoDepthTest = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
    }

    /// <summary>
    /// Copies the colour, metallic and roughness of the source and applies the given alpha with
    /// blending and both faces drawn. Each call creates a new material.
    /// </summary>
    private static StandardMaterial3D CreateTransparentMaterial(
        StandardMaterial3D source,
        float alpha)
    {
        var color = source.AlbedoColor;
        return new StandardMaterial3D
        {
            AlbedoColor = new Color(color.R, color.G, color.B, alpha),
            Metallic = source.Metallic,
            Roughness = source.Roughness,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.OpaqueOnly
        };
    }

    /// <summary>
    /// Queues the ballast, skin roots, debug boxes and per-edge nodes for freeing, empties their
    /// lists and resets _sleepersBuilt. Construction labels are left in place.
    /// </summary>
    private void Clear()
    {
        if (_ballastMeshInstance != null && GodotObject.IsInstanceValid(_ballastMeshInstance))
        {
            _ballastMeshInstance.QueueFree();
        }
        _ballastMeshInstance = null;

        foreach (var skinRoot in _trackSkinRoots)
        {
            if (GodotObject.IsInstanceValid(skinRoot))
            {
                skinRoot.QueueFree();
            }
        }

        _trackSkinRoots.Clear();
        _sleepersBuilt = false;

        foreach (var debugNode in _pathDebugNodes)
        {
            if (GodotObject.IsInstanceValid(debugNode))
            {
                debugNode.QueueFree();
            }
        }

        _pathDebugNodes.Clear();

        foreach (var segment in _trackSegments)
        {
            if (GodotObject.IsInstanceValid(segment))
            {
                segment.QueueFree();
            }
        }

        _trackSegments.Clear();
    }

    /// <summary>
    /// Adds a disc at each topology node with two or more connections whose hex exists in the
    /// world.
    /// </summary>
    private void RenderJunctions(
        World.World world,
        TrackTopology topology)
    {
        foreach (var node in topology.Nodes.Values)
        {
            if (node.ConnectionCount < 2)
            {
                continue;
            }

            if (!world.Hexes.TryGetValue(node.Coordinate, out var hex))
            {
                continue;
            }

            AddJunction(
                node.Coordinate,
                hex.Terrain,
                node.ConnectionCount);
        }
    }

    private void AddJunction(
        HexCoordinate coordinate,
        TerrainType terrain,
        int connectionCount)
    {
        // The disc centre sits at the terrain elevation + 0.2 − 0.0175 − 0.003, which is elevation
        // + 0.1795.
        var baseY = TerrainRenderer.GetTerrainElevation(terrain);

        var centre = HexGeometry.Centre(coordinate);
        centre.Y = baseY + TrackHeight - (RailHeight * 0.5f) - JunctionSurfaceOffset;

        var junction = new MeshInstance3D
        {
            Name = $"TrackJunction_{coordinate.Q}_{coordinate.R}_{connectionCount}",
            Mesh = new CylinderMesh
            {
                TopRadius = JunctionRadius,
                BottomRadius = JunctionRadius,
                Height = JunctionHeight,
                RadialSegments = JunctionRadialSegments
            },
            Position = centre,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };

        junction.SetSurfaceOverrideMaterial(0, _junctionMaterial);

        AddChild(junction);
        _trackSegments.Add(junction);
    }

    /// <summary>
    /// Draws one straight box-rail segment between the edge end points from HexGeometry. If either
    /// hex is missing, the edge is logged as an error and skipped.
    /// </summary>
    private void RenderTrackEdge(World.World world, MapEdge edge)
    {
        if (!world.Hexes.TryGetValue(edge.A, out var from)
            || !world.Hexes.TryGetValue(edge.B, out var to))
        {
            GD.PrintErr($"Track edge references missing hex: {edge.A.Q},{edge.A.R} -> {edge.B.Q},{edge.B.R}");
            return;
        }

        var start = HexGeometry.EdgeStart(edge);
        var end = HexGeometry.EdgeEnd(edge);

        // Both ends use the higher of the two terrain elevations plus 0.2, so the segment is
        // level.
        var baseY = Mathf.Max(
            TerrainRenderer.GetTerrainElevation(from.Terrain),
            TerrainRenderer.GetTerrainElevation(to.Terrain));

        start.Y = baseY + TrackHeight;
        end.Y = baseY + TrackHeight;

        var delta = end - start;
        // Length and direction are measured in the XZ plane only.
        delta.Y = 0.0f;

        var length = delta.Length();
        // Zero-length segments create no node.
        if (length < 0.001f)
        {
            return;
        }

        var direction = delta.Normalized();

        var segmentRoot = new Node3D
        {
            Name = $"Track_{edge.A.Q}_{edge.A.R}_{edge.B.Q}_{edge.B.R}"
        };

        AddChild(segmentRoot);
        _trackSegments.Add(segmentRoot);

        AddRails(
            segmentRoot,
            start,
            end,
            direction,
            length);

        AddSleepers(
            segmentRoot,
            start,
            end,
            direction,
            length);
    }

    private void AddRails(
        Node3D parent,
        Vector3 start,
        Vector3 end,
        Vector3 direction,
        float length)
    {
        // The rails are centred on the segment's midpoint, offset ±0.1 along the lateral vector,
        // and each box spans the full length.
        var centre = (start + end) * 0.5f;

        var lateral = new Vector3(
            -direction.Z,
            0.0f,
            direction.X);
        const float visualRailGauge = RailGauge * 0.5f;

        var left = centre + (lateral * visualRailGauge);
        var right = centre - (lateral * visualRailGauge);

        AddRail(
            parent,
            left,
            direction,
            length);

        AddRail(
            parent,
            right,
            direction,
            length);
    }

    private void AddRail(
        Node3D parent,
        Vector3 position,
        Vector3 direction,
        float length)
    {
        var rail = new MeshInstance3D
        {
            Name = "Rail",
            Mesh = new BoxMesh
            {
                Size = new Vector3(
                    RailWidth,
                    RailHeight,
                    length)
            },
            Position = position,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };

        // The yaw turns the box's length axis, local Z, onto the travel direction.
        rail.Rotation = new Vector3(0.0f, GetYaw(direction), 0.0f);
        rail.SetSurfaceOverrideMaterial(0, _railMaterial);

        parent.AddChild(rail);
    }

    private void AddSleepers(
        Node3D parent,
        Vector3 start,
        Vector3 end,
        Vector3 direction,
        float length)
    {
        // There are at least two sleepers, spread evenly from end to end. Example: a length of 1.0
        // gives floor(4.55)+1 = 5 sleepers at t = 0, 0.25, …, 1, so they end up 0.25 apart rather
        // than 0.22.
        var sleeperCount = Mathf.Max(2, Mathf.FloorToInt(length / SleeperSpacing) + 1);

        for (var index = 0; index < sleeperCount; index++)
        {
            var t = sleeperCount == 1
                ? 0.5f
                : index / (float)(sleeperCount - 1);

            var position = start.Lerp(end, t);
            // Lowering by half the rail height plus half the sleeper height, 0.03, puts the
            // sleeper's top at the rail base.
            position.Y -= (RailHeight * 0.5f) + (SleeperHeight * 0.5f);

            var sleeper = new MeshInstance3D
            {
                Name = $"Sleeper_{index}",
                Mesh = new BoxMesh
                {
                    Size = new Vector3(
                        SleeperWidth,
                        SleeperHeight,
                        SleeperLength)
                },
                Position = position,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.On
            };

            sleeper.Rotation = new Vector3(0.0f, GetYaw(direction), 0.0f);
            sleeper.SetSurfaceOverrideMaterial(0, _sleeperMaterial);

            parent.AddChild(sleeper);
        }
    }

    /// <summary>
    /// The Y rotation from atan2(x, z) maps local +Z onto the direction in the XZ plane. Example:
    /// (1, 0, 0) gives π/2.
    /// </summary>
    private static float GetYaw(Vector3 direction)
    {
        return Mathf.Atan2(direction.X, direction.Z);
    }
}
