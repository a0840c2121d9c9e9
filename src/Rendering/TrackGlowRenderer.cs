/*
 * Draws a coloured glow strip over every owned track edge, with one mesh per owning company, so
 * company networks stand out on the terrain. Render groups track edges by owner and then by single
 * or double track. It turns each group into smoothed paths and sets their insets and tapers before
 * sampling them into flat triangle strips on a shared SurfaceTool. It then adds connecting chords
 * at three-way double-track junctions and at mixed-capacity junctions. The LOD flag set by
 * UpdateVisualDetail chooses the sample spacing for the next Render, so callers re-render after it
 * returns true.
 */
using System.Collections.Generic;
using System.Linq;
using ValteBex.Map;
using ValteBex.World;
using Godot;

namespace ValteBex.Rendering;

public partial class TrackGlowRenderer : Node3D
{
    /// <summary>
    /// Added to the sampled track height at every strip centre, so the glow sits just above the
    /// track surface rather than on it.
    /// </summary>
    private const float GlowHeightAboveGround = 0.02f;
    private const float GlowWidth = 0.26f;
    private const float DoubleTrackGlowWidth = 0.20f;
    /// <summary>
    /// Each of the two double-track lines is shifted this far to either side of the path centre,
    /// giving two 0.20-wide strips whose centres are 0.56 apart.
    /// </summary>
    private const float DoubleTrackCentreOffset = 0.28f;
    private const float DetailedGlowSampleSpacing = 0.09f;
    private const float DistantGlowSampleSpacing = 0.15f;
    /// <summary>
    /// Together with the hide size below, this forms the hysteresis band used by
    /// UpdateVisualDetail.
    /// </summary>
    private const float DetailedShowCameraSize = 23.0f;
    private const float DetailedHideCameraSize = 26.0f;
    private const float IdleIntensity = 1.15f;
    private const float SelectedIntensity = 2.8f;
    private const float HoveredIntensity = 4.0f;
    private const float IdleAlpha = 0.55f;
    private const float SelectedAlpha = 0.85f;
    private const float HoveredAlpha = 1.00f;
    private const float GlowIntensity = 1.6f;
    private const float GlowAlpha = 0.45f;

    /// <summary>
    /// Holds every glow MeshInstance3D this node has added as a child, so Clear can free them
    /// before the next Render.
    /// </summary>
    private readonly List<MeshInstance3D> _instances = [];
    /// <summary>
    /// Starts true, so the first Render uses the finer sample spacing until UpdateVisualDetail
    /// reports a larger camera size.
    /// </summary>
    private bool _detailedGeometry = true;

    /// <summary>Uses a small dead-band around the LOD trigger so glow does not flicker as the camera
    /// drifts slowly across one threshold.</summary>
    public bool UpdateVisualDetail(float cameraSize)
    {
        // While detailed, the camera size must reach 26 to switch off; while distant, it must drop
        // to 23 or below to switch on. For example, a size of 24 keeps whichever state is current.
        var detailed = _detailedGeometry
            ? cameraSize < DetailedHideCameraSize
            : cameraSize <= DetailedShowCameraSize;

        if (detailed == _detailedGeometry)
        {
            return false;
        }

        // The result is true only for a switch from distant to detailed. A switch to distant
        // updates the flag but returns false.
        var wasDetailed = detailed && !_detailedGeometry;
        _detailedGeometry = detailed;
        return wasDetailed;
    }

    public void Render(
        World.World world,
        System.Func<System.Guid, Color?> resolveCompanyColour,
        System.Guid? companyFilter = null)
    {
        // Frees the previous glow meshes first, so calling Render again replaces the output
        // instead of stacking a second copy.
        Clear();
        var terrainHeightSampler = new TerrainHeightSampler(world);

        // Only edges with track and an owner are drawn. When a filter is given, edges of other
        // companies are dropped before grouping.
        var companyEdges = from edge in world.Edges
                           where edge.HasTrack
                               && edge.OwnerCompanyId.HasValue
                               && (!companyFilter.HasValue || edge.OwnerCompanyId.Value == companyFilter.Value)
                           group edge by edge.OwnerCompanyId.Value;
        var pathsRendered = 0;

        foreach (var companyGroup in companyEdges)
        {
            var edgesForCompany = companyGroup.ToList();
            var companyId = companyGroup.Key;
            // A company whose colour resolves to null falls back to grey instead of being skipped.
            var colour = resolveCompanyColour(companyId) ?? new Color("#777777");
            var surfaceTool = new SurfaceTool();
            surfaceTool.Begin(Mesh.PrimitiveType.Triangles);
            var triangleCount = 0;

            // Single and double track are built as separate topologies, so a path never mixes the
            // two line layouts.
            foreach (var structureGroup in edgesForCompany.GroupBy(edge => edge.HasDoubleTrack))
            {
                var companyEdgesForStructure = structureGroup.ToList();
                // Tunnel edges are left out of the topology, but their endpoints are still passed
                // in as tunnel nodes.
                var tunnelNodes = companyEdgesForStructure
                    .Where(edge => edge.TrackStructure == TrackStructureType.Tunnel)
                    .SelectMany(edge => new[] { edge.A, edge.B })
                    .ToHashSet();
                var structureTopology = TrackTopologyBuilder.Build(
                    companyEdgesForStructure.Where(edge => edge.TrackStructure != TrackStructureType.Tunnel).ToList(),
                    tunnelNodes);
                // Double track draws the same path twice, once on each side, while single track
                // draws once along the centre.
                var offsets = structureGroup.Key
                    ? new[] { -DoubleTrackCentreOffset, DoubleTrackCentreOffset }
                    : new float[] { 0f };

                foreach (var path in TrackPathBuilder.Build(structureTopology).Paths)
                {
                    var smoothedPath = TrackPathSmoother.Smooth(path);
                    // The inset and taper flags must be set here, before AppendPath runs, because
                    // AppendPath reads TaperStart and TaperEnd from the path. Mixed-capacity
                    // insets are checked against all of the company's edges, not only this
                    // structure group.
                    TrackRenderer.ConfigureTunnelApproachInsets([smoothedPath], companyEdgesForStructure);
                    if (structureGroup.Key)
                    {
                        ConfigureDoubleTrackTapers(smoothedPath, companyEdgesForStructure);
                    }
                    TrackRenderer.ConfigureMixedCapacityInsets([smoothedPath], edgesForCompany);

                    foreach (var offset in offsets)
                    {
                        AppendPath(
                            surfaceTool,
                            smoothedPath,
                            terrainHeightSampler,
                            ref triangleCount,
                            offset,
                            structureGroup.Key ? DoubleTrackGlowWidth : GlowWidth,
                            structureGroup.Key);
                        // Counts once per offset, so each double-track path adds two to the logged
                        // total.
                        pathsRendered++;
                    }
                }
            }

            pathsRendered += RenderDoubleTrackJunctionChords(edgesForCompany, terrainHeightSampler, surfaceTool, ref triangleCount);
            pathsRendered += RenderMixedCapacityJunctions(edgesForCompany, terrainHeightSampler, surfaceTool, ref triangleCount);

            // A company that produced no triangles gets no mesh and no child node.
            if (triangleCount == 0)
            {
                continue;
            }

            var mesh = surfaceTool.Commit();
            var glowInstance = new MeshInstance3D
            {
                Name = $"TrackGlow_{companyId}",
                Mesh = mesh,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };
            // Every company mesh uses the same glow intensity and alpha and differs only in
            // colour.
            glowInstance.SetSurfaceOverrideMaterial(0, CreateGlowMaterial(colour, GlowIntensity, GlowAlpha));
            AddChild(glowInstance);
            _instances.Add(glowInstance);
        }

        GD.Print($"Track glow paths rendered: {pathsRendered}");
    }

    private int RenderDoubleTrackJunctionChords(
        IEnumerable<MapEdge> companyEdges,
        TerrainHeightSampler terrainHeightSampler,
        SurfaceTool surfaceTool,
        ref int triangleCount)
    {
        var pathsRendered = 0;
        // Each non-tunnel double edge is listed once under each of its endpoints, so grouping
        // gives the double edges that meet at each node.
        var doubleEdgesByNode = companyEdges
            .Where(edge => edge.HasDoubleTrack && edge.TrackStructure != TrackStructureType.Tunnel)
            .SelectMany(edge => new[] { (Coordinate: edge.A, Edge: edge), (Coordinate: edge.B, Edge: edge) })
            .GroupBy(item => item.Coordinate);

        foreach (var nodeGroup in doubleEdgesByNode)
        {
            // DistinctBy keeps an edge from being counted twice at one node, for example when both
            // of its ends share that coordinate.
            var incidentEdges = nodeGroup.Select(item => item.Edge).DistinctBy(edge => edge.Id).ToList();

            // Chords are drawn only at nodes where exactly three double edges meet. Those
            // endpoints are the ones ConfigureDoubleTrackEndpoint insets by 0.46 without tapering.
            if (incidentEdges.Count != 3)
            {
                continue;
            }

            // With three edges this visits the three pairs (0,1), (0,2) and (1,2).
            for (var left = 0; left < incidentEdges.Count - 1; left++)
            {
                for (var right = left + 1; right < incidentEdges.Count; right++)
                {
                    var chords = TrackRenderer.BuildJunctionConnections(
                        nodeGroup.Key,
                        incidentEdges[left],
                        incidentEdges[right]);

                    foreach (var chord in chords)
                    {
                        // Chords use the default centre offset of zero and no taper, so each one
                        // is a single centred strip.
                        AppendPath(
                            surfaceTool,
                            chord,
                            terrainHeightSampler,
                            ref triangleCount,
                            width: DoubleTrackGlowWidth);
                        pathsRendered++;
                    }
                }
            }
        }

        return pathsRendered;
    }

    private int RenderMixedCapacityJunctions(
        IEnumerable<MapEdge> companyEdges,
        TerrainHeightSampler terrainHeightSampler,
        SurfaceTool surfaceTool,
        ref int triangleCount)
    {
        var pathsRendered = 0;
        var connections = TrackRenderer.BuildMixedCapacityJunctionConnections(companyEdges);

        foreach (var connection in connections)
        {
            AppendPath(
                surfaceTool,
                connection,
                terrainHeightSampler,
                ref triangleCount,
                width: DoubleTrackGlowWidth);
            pathsRendered++;
        }

        return pathsRendered;
    }

    private static void ConfigureDoubleTrackTapers(
        SmoothedTrackPath path,
        IReadOnlyCollection<MapEdge> allDoubleEdges)
    {
        // Closed paths have no ends to taper, and an empty coordinate list has no endpoints to
        // look up.
        if (path.IsClosed || path.SourcePath.Coordinates.Count == 0)
        {
            return;
        }

        var pathEdgeIds = path.Edges.Select(edge => edge.Id).ToHashSet();
        ConfigureDoubleTrackEndpoint(
            path,
            path.SourcePath.Coordinates[0],
            pathEdgeIds,
            allDoubleEdges,
            atStart: true);
        ConfigureDoubleTrackEndpoint(
            path,
            path.SourcePath.Coordinates[^1],
            pathEdgeIds,
            allDoubleEdges,
            atStart: false);
    }

    private static void ConfigureDoubleTrackEndpoint(
        SmoothedTrackPath path,
        HexCoordinate coordinate,
        ISet<System.Guid> pathEdgeIds,
        IReadOnlyCollection<MapEdge> allDoubleEdges,
        bool atStart)
    {
        // Counts the non-tunnel edges at this endpoint that are double or are targeted to become
        // double. The count includes the path's own edge.
        var incidentCapacityPath = allDoubleEdges
            .Where(edge => edge.TrackStructure != TrackStructureType.Tunnel)
            .Where(edge => (edge.A == coordinate || edge.B == coordinate)
                && (edge.HasDoubleTrack || edge.TargetTrackCapacity == TrackCapacity.Double))
            .Count();

        // Three or more such edges at the endpoint mean a junction. The two lines stop 0.46 short
        // without converging, and the junction chords fill the gap.
        if (incidentCapacityPath >= 3)
        {
            if (atStart)
            {
                path.StartInset = 0.46f;
                path.TaperStart = false;
            }
            else
            {
                path.EndInset = 0.46f;
                path.TaperEnd = false;
            }

            return;
        }

        // An endpoint tapers unless exactly one other double edge continues from it. For example,
        // a dead end with no other double edge has a count of 0, so its lines merge to the centre.
        var leavesPath = !HasContinuingDoubleEdge(coordinate, pathEdgeIds, allDoubleEdges);

        if (atStart)
        {
            path.TaperStart = leavesPath;
        }
        else
        {
            path.TaperEnd = leavesPath;
        }
    }

    private static bool HasContinuingDoubleEdge(
        HexCoordinate coordinate,
        ISet<System.Guid> pathEdgeIds,
        IEnumerable<MapEdge> edges)
    {
        // Only exactly one qualifying edge outside the path counts as a continuation. Unlike the
        // junction count, tunnel edges are not filtered out here.
        return edges.Count(edge => !pathEdgeIds.Contains(edge.Id)
            && (edge.A == coordinate || edge.B == coordinate)
            && (edge.HasDoubleTrack || edge.TargetTrackCapacity == TrackCapacity.Double)) == 1;
    }

    private void AppendPath(
        SurfaceTool surfaceTool,
        SmoothedTrackPath path,
        TerrainHeightSampler terrainHeightSampler,
        ref int triangleCount,
        float centreOffset = 0f,
        float width = GlowWidth,
        bool taperOpenEnds = false)
    {
        // The spacing follows the current LOD flag: 0.09 apart when detailed and 0.15 when
        // distant.
        var samples = TrackSampleBuilder.Build(
            path,
            _detailedGeometry ? DetailedGlowSampleSpacing : DistantGlowSampleSpacing,
            terrainHeightSampler);
        // At least two samples are needed to form one segment, so shorter paths add nothing.
        if (samples.Count < 2)
        {
            return;
        }

        AddGlowGeometry(
            surfaceTool,
            samples,
            terrainHeightSampler,
            path.IsClosed,
            centreOffset,
            width,
            taperOpenEnds && path.TaperStart,
            taperOpenEnds && path.TaperEnd,
            ref triangleCount);
    }

    private static void AddGlowGeometry(
        SurfaceTool surfaceTool,
        IReadOnlyList<TrackSample> samples,
        TerrainHeightSampler terrainHeightSampler,
        bool isClosed,
        float centreOffset,
        float width,
        bool taperStart,
        bool taperEnd,
        ref int triangleCount)
    {
        // A closed path adds one more segment, and the modulo below wraps its last sample back to
        // the first.
        var segmentCount = isClosed ? samples.Count : samples.Count - 1;
        for (var index = 0; index < segmentCount; index++)
        {
            var nextIndex = (index + 1) % samples.Count;
            var a = samples[index];
            var b = samples[nextIndex];
            var aCentre = a.Position + a.Sideways * GetCentreOffset(index, samples.Count, isClosed, centreOffset, taperStart, taperEnd);
            var bCentre = b.Position + b.Sideways * GetCentreOffset(nextIndex, samples.Count, isClosed, centreOffset, taperStart, taperEnd);
            // The height is sampled again at the shifted centre, because a double-track line lies
            // beside the path centre and can be at a different height.
            aCentre.Y = terrainHeightSampler.GetTrackHeight(aCentre) + GlowHeightAboveGround;
            bCentre.Y = terrainHeightSampler.GetTrackHeight(bCentre) + GlowHeightAboveGround;

            // The 0.26 single width gives 0.13 on each side of the centre.
            var halfWidth = width * 0.5f;
            var aLeft = aCentre + a.Sideways * halfWidth;
            var aRight = aCentre - a.Sideways * halfWidth;
            var bLeft = bCentre + b.Sideways * halfWidth;
            var bRight = bCentre - b.Sideways * halfWidth;

            // Each segment becomes a quad made of two triangles. Culling is disabled in the
            // material, so the winding does not hide either side.
            AddTriangle(surfaceTool, aLeft, bRight, aRight);
            AddTriangle(surfaceTool, aLeft, bLeft, bRight);
            triangleCount += 2;
        }
    }

    private static float GetCentreOffset(
        int sampleIndex,
        int sampleCount,
        bool isClosed,
        float centreOffset,
        bool taperStart,
        bool taperEnd)
    {
        // Without a taper, on closed paths, or with fewer than three samples, the full offset
        // applies along the whole line.
        if ((!taperStart && !taperEnd) || isClosed || sampleCount < 3)
        {
            return centreOffset;
        }

        // Integer division sets the taper length, clamped to 2 to 7 samples. For example, 20
        // samples give 4, so with an offset of 0.28, index 0 gets 0, index 2 gets 0.14, and index
        // 4 onward gets the full 0.28. With 8 samples the value 1 is raised to 2, and with 50
        // samples the value 10 is capped at 7.
        var taperSamples = Mathf.Clamp(sampleCount / 5, 2, 7);
        var startWeight = taperStart
            ? Mathf.Clamp(sampleIndex / (float)taperSamples, 0f, 1f)
            : 1f;
        var endWeight = taperEnd
            ? Mathf.Clamp((sampleCount - 1 - sampleIndex) / (float)taperSamples, 0f, 1f)
            : 1f;
        // Taking the smaller weight lets a short path with tapers at both ends never reach the
        // full offset if the two ramps overlap.
        return centreOffset * Mathf.Min(startWeight, endWeight);
    }

    private static StandardMaterial3D CreateGlowMaterial(Color colour, float intensity, float alpha)
    {
        // Alpha is carried only by the albedo colour, while the emission uses the opaque company
        // colour.
        var emissionColour = new Color(colour.R, colour.G, colour.B, alpha);
        return new StandardMaterial3D
        {
            AlbedoColor = emissionColour,
            EmissionEnabled = true,
            Emission = colour,
            EmissionEnergyMultiplier = intensity,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Always
        };
    }

    /// <summary>
    /// Collects the distinct owners of the path's owned track edges. It succeeds only when exactly
    /// one owner is found, and it logs an error when there are several.
    /// </summary>
    private static bool TryGetCompanyId(SmoothedTrackPath path, out System.Guid companyId)
    {
        companyId = default;

        var ownerIds = path.Edges
            .Where(edge => edge.HasTrack && edge.OwnerCompanyId.HasValue)
            .Select(edge => edge.OwnerCompanyId!.Value)
            .Distinct()
            .ToList();

        if (ownerIds.Count == 0)
        {
            return false;
        }

        if (ownerIds.Count > 1)
        {
            GD.PrintErr("Skipping glow for a track path containing multiple company owners.");
            return false;
        }

        companyId = ownerIds[0];
        return true;
    }

    private static void AddTriangle(SurfaceTool surfaceTool, Vector3 a, Vector3 b, Vector3 c)
    {
        AddVertex(surfaceTool, a);
        AddVertex(surfaceTool, b);
        AddVertex(surfaceTool, c);
    }

    private static void AddVertex(SurfaceTool surfaceTool, Vector3 position)
    {
        surfaceTool.SetNormal(Vector3.Up);
        // UVs are the world X and Z coordinates, so any texture would be projected flat in world
        // space rather than stretched along the path.
        surfaceTool.SetUV(new Vector2(position.X, position.Z));
        surfaceTool.AddVertex(position);
    }

    private void Clear()
    {
        foreach (var instance in _instances)
        {
            // Instances that are already freed are skipped. QueueFree defers deletion, so old
            // nodes stay in the tree until the end of the frame.
            if (GodotObject.IsInstanceValid(instance))
            {
                instance.QueueFree();
            }
        }

        _instances.Clear();
    }
}
