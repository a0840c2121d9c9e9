/*
 * Builds Godot scene nodes for each company's headquarters, warehouses and stations from a
 * GameState. Each structure goes under its own root Node3D, which is tracked so the next Render or
 * Clear can free it. Render runs three passes in that order and resolves owning companies by id,
 * then optionally hands every root to StaticMeshBatcher and reapplies the stored label visibility.
 * A single TerrainHeightSampler per render supplies heights: buildings stand on the highest
 * sampled ground under their footprint, with a foundation reaching the lowest, while station
 * ribbons, rails and sleepers are resampled point by point against track height. A station lays a
 * straight platform along its corridor unless two track edges meeting at the hex bend, in which
 * case a curved platform follows a quadratic curve; TryGetCurvedPlatformPose repeats that curve
 * geometry for callers that need a lane position.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

/// <summary>
/// Commercially visible but architecturally simple 3D representations of company
/// properties. Stations remain minimal track-side structures; warehouses and
/// headquarters have readable homogeneous company masses.
/// </summary>
public partial class CompanyStructureRenderer : Node3D
{
    /// <summary>
    /// Added to the highest footprint height to set a headquarters root; being negative, it sinks
    /// the building slightly into the ground.
    /// </summary>
    private const float GroundHeight = -0.055f;
    /// <summary>
    /// Scaled by 0.15 where it is applied, so a station building drops only about 0.005 below its
    /// computed surface.
    /// </summary>
    private const float StationBuildingGroundOffset = -0.035f;
    /// <summary>
    /// Height above track level for the station base ribbon. Sleepers start at the same height and
    /// rails ride at 0.04, above the sleeper tops at 0.009 + 0.012 = 0.021.
    /// </summary>
    private const float StationSurfaceOffset = 0.009f;
    private const float StationSleeperBaseOffset = 0.009f;
    private const float StationRailSurfaceOffset = 0.04f;

    /// <summary>
    /// Every root added by a render pass. Clear frees them, and batching and SetLabelsVisible walk
    /// them, so a new structure type must be registered here to be removed on the next render.
    /// </summary>
    private readonly List<Node3D> _structureRoots = [];
    private StandardMaterial3D _wallMaterial = null!;
    private StandardMaterial3D _roofMaterial = null!;
    private StandardMaterial3D _flagPoleMaterial = null!;
    private StandardMaterial3D _windowMaterial = null!;
    private StandardMaterial3D _doorMaterial = null!;
    /// <summary>
    /// Kept between renders so that labels built by a later Render start with the last visibility
    /// chosen.
    /// </summary>
    private bool _labelsVisible = true;

    /// <summary>
    /// The shared materials stay null until this runs, so Render depends on the node being ready;
    /// company-coloured materials are created per structure in the render methods instead.
    /// </summary>
    public override void _Ready()
    {
        _wallMaterial = CreateMaterial("#D8D0C2");
        _roofMaterial = CreateMaterial("#4B4641");
        _flagPoleMaterial = CreateMaterial("#9AA0A4");
        _windowMaterial = CreateMaterial("#9EB8B7");
        _doorMaterial = CreateMaterial("#51463D");
    }

    /// <summary>
    /// Rebuilds everything from scratch: previous roots are queued for freeing first, then
    /// headquarters, warehouses and stations are added. Passing false for batchStaticMeshes leaves
    /// each part as its own MeshInstance3D.
    /// </summary>
    public void Render(GameState state, bool batchStaticMeshes = true)
    {
        Clear();
        var terrainHeightSampler = new TerrainHeightSampler(state.World);

        foreach (var company in state.Companies)
        {
            // Companies without a headquarters city get no headquarters building.
            if (company.HeadquartersCityId is not { } cityId)
                continue;

            // Linear lookup per company; a missing city is reported and only that company is
            // skipped.
            var city = state.World.Cities.FirstOrDefault(candidate => candidate.Id == cityId);
            if (city == null)
            {
                GD.PrintErr($"Headquarters city {cityId} not found " +
                    $"for {company.Name}.");

                continue;
            }

            RenderHeadquarters(state, company, city, terrainHeightSampler);
        }

        foreach (var warehouse in state.Warehouses)
        {
            // Warehouses take their owner's colour, so an unresolved CompanyId is logged and that
            // warehouse is not drawn.
            var company = state.Companies.FirstOrDefault(candidate =>
                candidate.Id == warehouse.CompanyId);

            if (company == null)
            {
                GD.PrintErr($"Warehouse {warehouse.Name} references " +
                    $"missing company {warehouse.CompanyId}.");

                continue;
            }

            RenderWarehouse(warehouse, company, state.World, terrainHeightSampler);
        }

        foreach (var station in state.Stations)
        {
            var company = state.Companies.FirstOrDefault(candidate =>
                candidate.Id == station.OwnerCompanyId);

            // Unlike warehouses, stations with no matching owner are skipped without a message.
            if (company == null)
                continue;

            // A warehouse on the same hex stands in for the station building, so only platforms
            // and track are drawn for that station.
            var usesWarehouseBuilding = state.Warehouses.Any(warehouse =>
                warehouse.Location == station.Location);

            RenderStation(
                station,
                company,
                state.World,
                terrainHeightSampler,
                usesWarehouseBuilding);
        }

        // Batching runs only after all three passes, so each root is batched once with its full
        // set of children.
        if (batchStaticMeshes)
        {
            foreach (var structureRoot in _structureRoots)
                StaticMeshBatcher.BatchBranch(structureRoot);
        }

        // Reapplies the stored flag to the labels just built, since AddWarehouseLabel creates them
        // visible.
        SetLabelsVisible(_labelsVisible);
    }

    /// <summary>
    /// Searches every registered root recursively for Label3D nodes, including nodes without an
    /// owner, and skips roots that have already been freed.
    /// </summary>
    public void SetLabelsVisible(bool visible)
    {
        _labelsVisible = visible;

        foreach (var structureRoot in _structureRoots)
        {
            if (!GodotObject.IsInstanceValid(structureRoot))
                continue;

            foreach (var child in structureRoot.FindChildren("*", "Label3D", true, false))
            {
                if (child is Label3D label)
                    label.Visible = visible;
            }
        }
    }

    private void RenderStation(
        Station station,
        Company company,
        ValteBex.World.World world,
        TerrainHeightSampler terrainHeightSampler,
        bool usesWarehouseBuilding)
    {
        // The root uses track height rather than general terrain height, matching the height later
        // used to sample rails.
        var center = HexGeometry.Centre(station.Location);
        center.Y = terrainHeightSampler.GetTrackHeight(center);

        // A null CorridorDirection means neighbour 0, and values outside the neighbour list are
        // clamped into its range.
        var neighbours = HexCoordinate.GetNeighbours(station.Location).ToList();
        var stationCorridorIndex = System.Math.Clamp(
            station.CorridorDirection ?? 0,
            0,
            neighbours.Count - 1);

        // Flattened vector toward the corridor neighbour; a near-zero length falls back to
        // Vector3.Forward so the LookingAt basis stays defined. That basis turns local +Z along
        // the corridor.
        var corridor = HexGeometry.Centre(neighbours[stationCorridorIndex]) - center;
        corridor.Y = 0.0f;

        if (corridor.LengthSquared() < 0.001f)
            corridor = Vector3.Forward;

        // Stations bypass ordinary foundation terrain sampling and instead
        // snap to the track corridor height.
        var root = new Node3D
        {
            Name = $"Station_{SanitiseName(station.Name)}_{station.Id}",
            Position = center + Vector3.Up * 0.015f,
            Basis = Basis.LookingAt(-corridor.Normalized(), Vector3.Up)
        };

        AddChild(root);
        _structureRoots.Add(root);

        // Company colours that fail to parse fall back to mid grey.
        var companyColour = TryParseColour(company.Color, new Color("#777777"));
        // These materials are made per station; culling is disabled so both faces of the flat
        // ribbon meshes render.
        var platformMaterial = CreateMaterial("#B9B1A2");
        var railMaterial = CreateMaterial("#3D4347");
        platformMaterial.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        railMaterial.CullMode = BaseMaterial3D.CullModeEnum.Disabled;

        var trimMaterial = new StandardMaterial3D
        {
            AlbedoColor = companyColour,
            Roughness = 0.82f
        };

        var usesContinuousDoubleTrack = UsesContinuousDoubleTrack(world, station);

        // Continuous double track uses compact platforms with one walkable face
        // per separately owned track. Single track keeps the original generous
        // platforms and concourse.
        var spacing = usesContinuousDoubleTrack ? 0.05f : 0.09f;

        // Narrower gauge for continuous double track, to suit its tighter 0.05 lane spacing.
        var railHalfGauge = usesContinuousDoubleTrack ? 0.014f : 0.021f;
        // Width of the bed covering all lanes. For two platforms it is 1 × 0.09 + 0.13 = 0.22 on
        // single track and 1 × 0.05 + 0.09 = 0.14 on continuous double track.
        var trackBedWidth = (station.PlatformCount - 1) * spacing
            + (usesContinuousDoubleTrack ? 0.09f : 0.13f);

        // Curved platforms are tried first. They need at least two distinct track directions at
        // the hex that are not nearly opposite, and they report where the station building goes.
        var usesCurvedPlatforms = TryAddCurvedStationPlatforms(
            root,
            world,
            station,
            center,
            corridor.Normalized(),
            trackBedWidth,
            spacing,
            railHalfGauge,
            usesContinuousDoubleTrack,
            platformMaterial,
            railMaterial,
            trimMaterial,
            terrainHeightSampler,
            out var curvedBuildingPosition);

        // 0.78 is the platform length along local Z, centred on the root.
        if (!usesCurvedPlatforms)
        {
            AddStraightStationPlatforms(
                root,
                station.PlatformCount,
                trackBedWidth,
                spacing,
                railHalfGauge,
                0.78f,
                platformMaterial,
                railMaterial,
                trimMaterial,
                terrainHeightSampler);
        }

        // Returns after the track is built, so a station sharing a hex with a warehouse keeps its
        // platforms but gets no building.
        if (usesWarehouseBuilding)
            return;

        // The straight layout puts the building on local negative X beside the bed. For a 0.22 bed
        // that is -(0.11 + 0.14) = -0.25; continuous double track uses a fixed -0.47.
        var buildingPosition = usesCurvedPlatforms
            ? curvedBuildingPosition
            : new Vector3(usesContinuousDoubleTrack ? -0.47f : -(trackBedWidth * 0.5f + 0.14f), 0.0f, 0.0f);

        // Converts the local building position to world space to sample terrain under its 0.11 ×
        // 0.15 footprint in the station's orientation.
        var buildingWorldPosition = root.Position
            + root.Basis * new Vector3(buildingPosition.X, 0.0f, buildingPosition.Z);

        var buildingFootprint = terrainHeightSampler.GetFootprintHeights(
            buildingWorldPosition,
            root.Basis,
            new Vector2(0.11f, 0.15f));

        // Heights are relative to the root: the building stands just below the highest ground, and
        // the foundation starts 0.025 below the lowest. On flat ground at root height the surface
        // is -0.012 and the bottom -0.025, giving the minimum 0.025 thickness with its top 0.012
        // above the surface.
        var buildingSurface = buildingFootprint.Maximum - root.Position.Y - 0.012f;
        var foundationBottom = buildingFootprint.Minimum - root.Position.Y - 0.025f;
        var foundationHeight = Mathf.Max(0.025f, buildingSurface - foundationBottom + 0.012f);

        AddBox(
            root,
            "StationBuildingFoundation",
            new Vector3(buildingPosition.X, foundationBottom, buildingPosition.Z),
            new Vector3(0.22f, foundationHeight, 0.30f),
            platformMaterial);

        // The building box stands on the foundation surface, lowered by 0.035 × 0.15.
        buildingPosition.Y = buildingSurface + StationBuildingGroundOffset * 0.15f;
        AddBox(
            root,
            "StationBuilding",
            buildingPosition,
            new Vector3(0.20f, 0.17f, 0.28f),
            _wallMaterial);

        // The roof size exceeds the 0.20 × 0.28 walls, so it overhangs them, and it takes the
        // company colour.
        AddGabledRoof(
            root,
            "StationRoof",
            buildingPosition,
            new Vector3(0.23f, 0.17f, 0.32f),
            trimMaterial,
            0.055f);

        // The door sits just outside the +X wall (half width 0.10), the side facing the track bed.
        AddBox(
            root,
            "StationDoor",
            buildingPosition + new Vector3(0.106f, 0.015f, 0.0f),
            new Vector3(0.012f, 0.11f, 0.065f),
            _doorMaterial);
    }

    /// <summary>
    /// Builds a straight station along local Z from nine evenly spaced centre points between
    /// -length/2 and +length/2. Each point has normal +X and direction +Z, feeding the same ribbon
    /// and track-detail helpers as the curved layout.
    /// </summary>
    private static void AddStraightStationPlatforms(
        Node3D root,
        int platformCount,
        float trackBedWidth,
        float spacing,
        float railHalfGauge,
        float platformLength,
        Material platformMaterial,
        Material railMaterial,
        Material trimMaterial,
        TerrainHeightSampler terrainHeightSampler)
    {
        // Subdivide the straight platform so it still follows the terrain
        // along its length.
        var points = Enumerable.Range(0, 9)
            .Select(index => new Vector3(
                0.0f,
                0.0f,
                Mathf.Lerp(-platformLength * 0.5f, platformLength * 0.5f, index / 8.0f)))
            .ToList();

        // Constant normals and directions, because the straight layout never turns in local space.
        var normals = Enumerable.Repeat(Vector3.Right, 9).ToList();
        var directions = Enumerable.Repeat(Vector3.Back, 9).ToList();

        // A single solid path keeps the platform surface seamless, with no
        // visible gaps between neighbouring surface strips.
        AddTerrainFollowingRibbon(
            root,
            "StationBase",
            points,
            normals,
            (trackBedWidth + 0.08f) * 0.5f,
            StationSurfaceOffset,
            terrainHeightSampler,
            platformMaterial);

        AddStationTrackDetails(
            root,
            "Platform",
            points,
            normals,
            directions,
            platformCount,
            spacing,
            railHalfGauge,
            terrainHeightSampler,
            railMaterial,
            trimMaterial);
    }

    /// <summary>
    /// Fits a curved platform when the station hex joins track edges running in different
    /// directions. It builds the platform under root in root-local coordinates and picks a building
    /// position. It returns false, leaving buildingPosition at zero, when there are fewer than two
    /// distinct directions or the chosen pair is degenerate.
    /// </summary>
    private static bool TryAddCurvedStationPlatforms(
        Node3D root,
        ValteBex.World.World world,
        Station station,
        Vector3 center,
        Vector3 corridor,
        float trackBedWidth,
        float spacing,
        float railHalfGauge,
        bool usesDoubleTrack,
        Material platformMaterial,
        Material railMaterial,
        Material trimMaterial,
        TerrainHeightSampler terrainHeightSampler,
        out Vector3 buildingPosition)
    {
        buildingPosition = Vector3.Zero;

        // Horizontal unit directions from the station centre toward the far hex of each tracked
        // edge touching it; Distinct merges only exactly equal vectors.
        var trackDirections = world.Edges
            .Where(edge => edge.HasTrack
                && (edge.A == station.Location || edge.B == station.Location))
            .Select(edge =>
            {
                var otherCentreDirection = HexGeometry.Centre(
                    edge.A == station.Location ? edge.B : edge.A) - center;

                otherCentreDirection.Y = 0.0f;
                return otherCentreDirection.Normalized();
            })
            .Where(direction => direction.LengthSquared() > 0.001f)
            .Distinct()
            .ToList();

        if (trackDirections.Count < 2)
            return false;

        // Choose the track rays most and least aligned with the station's
        // corridor. Nearly opposite rays are left to the straight platform.
        var entry = trackDirections.MaxBy(direction => direction.Dot(corridor));
        var exit = trackDirections.MinBy(direction => direction.Dot(corridor));
        // Rejects a pair that coincides or lies within about 16 degrees of straight through (dot
        // below -0.96), leaving such stations to the straight layout.
        if (entry.IsEqualApprox(exit) || entry.Dot(exit) < -0.96f)
            return false;

        // The bisector points into the angle between the two rays and fixes which side counts as
        // outer at every sample.
        var bisector = entry + exit;
        bisector.Y = 0.0f;
        if (bisector.LengthSquared() < 0.001f)
            return false;

        bisector = bisector.Normalized();
        // Single track is shifted sideways by 0.27 plus half the bed, while continuous double
        // track lies on the curve itself.
        var lateralOffset = usesDoubleTrack
            ? 0.0f
            : 0.27f + trackBedWidth * 0.5f;

        // The curve starts 0.52 along the least corridor-aligned ray and ends 0.52 along the most
        // aligned one, with the station centre as its control point.
        var entryWorldPosition = center + exit * 0.52f;

        var exitWorldPosition = center + entry * 0.52f;

        var points = new List<Vector3>(9);
        var normals = new List<Vector3>(9);
        var directions = new List<Vector3>(9);

        for (var index = 0; index < 9; index++)
        {
            // Nine samples at t = 0, 0.125, …, 1.
            var amount = index / 8.0f;
            var oppositeAmount = 1.0f - amount;

            // Quadratic curve through the station centre between both track rays.
            var curvePoint = oppositeAmount * oppositeAmount * entryWorldPosition
                + 2.0f * oppositeAmount * amount * center
                + amount * amount * exitWorldPosition;

            // Derivative of the quadratic curve, used as the travel direction at this sample. At t
            // = 0.5 the point is centre + 0.13 × (entry + exit), because 0.25 × 0.52 = 0.13.
            var tangent = 2.0f * oppositeAmount * (center - entryWorldPosition)
                + 2.0f * amount * (exitWorldPosition - center);

            tangent.Y = 0.0f;
            tangent = tangent.Normalized();

            // Perpendicular to the tangent, flipped when needed so it always points to the
            // bisector's side.
            var outer = Vector3.Up.Cross(tangent).Normalized();
            if (outer.Dot(bisector) < 0.0f)
                outer = -outer;

            // Single track is offset away from the bisector side; continuous double track points
            // toward it, but with zero offset.
            var lateralDirection = usesDoubleTrack ? outer : -outer;
            var worldPoint = curvePoint + lateralDirection * lateralOffset;

            // Undoing the root rotation gives root-local values, so straight and curved layouts
            // share helpers; TerrainFollowingPoint later discards the Y component and resamples
            // height.
            points.Add(root.Basis.Inverse() * (worldPoint - center));
            normals.Add(root.Basis.Inverse() * lateralDirection);
            directions.Add(root.Basis.Inverse() * tangent);
        }

        // A half width of (bed + 0.08) / 2 extends the base 0.04 beyond the bed on each side.
        AddTerrainFollowingRibbon(
            root,
            "CurvedStationBase",
            points,
            normals,
            (trackBedWidth + 0.08f) * 0.5f,
            StationSurfaceOffset,
            terrainHeightSampler,
            platformMaterial);

        AddStationTrackDetails(
            root,
            "CurvedPlatform",
            points,
            normals,
            directions,
            station.PlatformCount,
            spacing,
            railHalfGauge,
            terrainHeightSampler,
            railMaterial,
            trimMaterial);

        var buildingOffset = usesDoubleTrack
            ? 0.47f
            : trackBedWidth * 0.5f + 0.1f;

        // Place the building beside one end of the curve, whichever lies
        // farther from any track.
        var candidatePositions = new[] { 1, 7 }
            .Select(sampleIndex => points[sampleIndex] + normals[sampleIndex] * buildingOffset)
            .ToList();

        // Samples 1 and 7 lie one step in from each end, offset outward by buildingOffset; the
        // candidate whose nearest tracked edge is farthest away wins.
        buildingPosition = candidatePositions
            .MaxBy(candidate => GetStationBuildingTrackClearance(root, center, candidate, world));

        // Height is reset because RenderStation samples the footprint and sets Y itself.
        buildingPosition.Y = 0.0f;
        return true;
    }

    // Returns the position and direction of a platform lane on a curved station.
    internal static bool TryGetCurvedPlatformPose(
        ValteBex.World.World world,
        Station station,
        int platformIndex,
        out Vector3 position,
        out Vector3 direction)
    {
        // These defaults are returned with false. A degenerate corridor yields no pose here,
        // whereas RenderStation falls back to Vector3.Forward.
        position = Vector3.Zero;
        direction = Vector3.Forward;

        // The result is in world space at the raw hex centre height; no terrain sampling or root
        // offset is applied.
        var centre = HexGeometry.Centre(station.Location);

        var neighbours = HexCoordinate.GetNeighbours(station.Location).ToList();
        var stationCorridorIndex = System.Math.Clamp(
            station.CorridorDirection ?? 0,
            0,
            neighbours.Count - 1);

        var corridor = HexGeometry.Centre(neighbours[stationCorridorIndex]) - centre;
        corridor.Y = 0.0f;

        if (corridor.LengthSquared() < 0.001f)
            return false;

        corridor = corridor.Normalized();

        // Uses the same direction set and entry/exit choice as TryAddCurvedStationPlatforms, so
        // both pick the same pair of rays.
        var trackDirections = world.Edges
            .Where(edge => edge.HasTrack
                && (edge.A == station.Location || edge.B == station.Location))
            .Select(edge =>
            {
                var otherCentreDirection = HexGeometry.Centre(
                    edge.A == station.Location ? edge.B : edge.A) - centre;

                otherCentreDirection.Y = 0.0f;
                return otherCentreDirection.Normalized();
            })
            .Where(value => value.LengthSquared() > 0.001f)
            .Distinct()
            .ToList();

        if (trackDirections.Count < 2)
            return false;

        var entry = trackDirections.MaxBy(value => value.Dot(corridor));
        var exit = trackDirections.MinBy(value => value.Dot(corridor));
        if (entry.IsEqualApprox(exit) || entry.Dot(exit) < -0.96f)
            return false;

        var bisector = entry + exit;
        bisector.Y = 0.0f;
        if (bisector.LengthSquared() < 0.001f)
            return false;

        bisector = bisector.Normalized();
        // The lane direction is the chord from exit to entry: one heading for the whole lane
        // rather than a per-sample tangent.
        direction = (entry - exit).Normalized();

        var outer = Vector3.Up.Cross(direction).Normalized();
        if (outer.Dot(bisector) < 0.0f)
            outer = -outer;

        // Spacing, bed width and lateral offset repeat the rendering code, so changing them in one
        // place only would separate reported lanes from the drawn rails.
        var usesDoubleTrack = UsesContinuousDoubleTrack(world, station);

        var spacing = usesDoubleTrack ? 0.05f : 0.09f;

        var trackBedWidth = (station.PlatformCount - 1) * spacing
            + (usesDoubleTrack ? 0.09f : 0.13f);

        var lateralOffset = usesDoubleTrack
            ? 0.0f
            : 0.27f + trackBedWidth * 0.5f;

        // Midpoint of the rendered curve: 0.25 × 0.52 = 0.13 along the sum of both rays.
        var outsideFaceCenter = centre + (entry + exit) * 0.13f;

        var side = usesDoubleTrack ? outer : -outer;
        // Lanes are centred on that point; with three platforms and spacing 0.09 the offsets are
        // -0.09, 0 and 0.09. Two single-track platforms (bed 0.22, lateral 0.38) put lane 0 at
        // 0.335 and lane 1 at 0.425 along side.
        var offset = (platformIndex - (station.PlatformCount - 1) / 2.0f) * spacing;

        position = outsideFaceCenter
            + side * (lateralOffset + offset);

        return true;
    }

    /// <summary>
    /// True when two or more double-track edges touching the station share one OwnerCompanyId, with
    /// a null owner counting as one group. A single such edge, or edges with different owners, are
    /// not enough.
    /// </summary>
    private static bool UsesContinuousDoubleTrack(
        ValteBex.World.World world,
        Station station)
    {
        return world.Edges
            .Where(edge => edge.HasTrack
                && edge.HasDoubleTrack
                && (edge.A == station.Location || edge.B == station.Location))
            .GroupBy(edge => edge.OwnerCompanyId)
            .Any(group => group.Count() >= 2);
    }

    private static float GetStationBuildingTrackClearance(
        Node3D stationRoot,
        Vector3 stationCentre,
        Vector3 localCandidate,
        ValteBex.World.World world)
    {
        // The local candidate is turned back into world space around the station centre, and only
        // its horizontal position is compared with each tracked edge segment.
        var worldCandidate = stationCentre + stationRoot.Basis * localCandidate;
        var horizontalCandidate = HexGeometry.ToHorizontal(worldCandidate);
        // Stays float.MaxValue when no edge has track, so every candidate then scores the same.
        var minimumDistance = float.MaxValue;

        foreach (var edge in world.Edges.Where(edge => edge.HasTrack))
        {
            var distance = HexGeometry.DistanceToSegment(
                horizontalCandidate,
                HexGeometry.ToHorizontal(HexGeometry.EdgeStart(edge)),
                HexGeometry.ToHorizontal(HexGeometry.EdgeEnd(edge)));

            minimumDistance = Mathf.Min(minimumDistance, distance);
        }

        return minimumDistance;
    }

    /// <summary>
    /// For each lane, offsets the centre line by the lane offset plus and minus the half gauge to
    /// draw two thin rail ribbons, then lays sleepers across the lane. Lane offsets are symmetric
    /// about the centre line.
    /// </summary>
    private static void AddStationTrackDetails(
        Node3D root,
        string namePrefix,
        IReadOnlyList<Vector3> points,
        IReadOnlyList<Vector3> normals,
        IReadOnlyList<Vector3> directions,
        int platformCount,
        float spacing,
        float railHalfGauge,
        TerrainHeightSampler terrainHeightSampler,
        Material railMaterial,
        Material trimMaterial)
    {
        for (var platformIndex = 0; platformIndex < platformCount; platformIndex++)
        {
            var laneOffset = (platformIndex - (platformCount - 1) / 2.0f) * spacing;

            foreach (var railOffset in new[] { -railHalfGauge, railHalfGauge })
            {
                var railPoints = points
                    .Select((point, index) => point + normals[index]
                        * (laneOffset + railOffset))
                    .ToList();

                // Rail ribbons are 0.008 wide, and the rail offset is part of the node name so the
                // two rails of a lane get distinct names.
                AddTerrainFollowingRibbon(
                    root,
                    $"{namePrefix}Rail_{platformIndex}_{railOffset}",
                    railPoints,
                    normals,
                    0.004f,
                    StationRailSurfaceOffset,
                    terrainHeightSampler,
                    railMaterial);
            }

            // Sleepers skip the end points so they stay inside the platform.
            for (var pointIndex = 1; pointIndex < points.Count - 1; pointIndex++)
            {
                // Sleepers sit on the lane centre, resampled to track height plus the sleeper base
                // offset; with nine points each lane gets seven sleepers.
                var sleeperPosition = TerrainFollowingPoint(
                    root,
                    points[pointIndex] + normals[pointIndex] * laneOffset,
                    StationSleeperBaseOffset,
                    terrainHeightSampler);

                // Each sleeper is 0.07 across the lane and 0.018 along it, turned to the local
                // travel direction.
                AddOrientedStationBox(
                    root,
                    $"{namePrefix}Sleeper_{platformIndex}_{pointIndex}",
                    sleeperPosition,
                    directions[pointIndex],
                    new Vector3(0.07f, 0.012f, 0.018f),
                    trimMaterial);
            }
        }
    }

    /// <summary>
    /// Builds one mesh with two triangles per consecutive pair of points, spanning halfWidth to
    /// either side along each point's normal, and resamples every corner to track height.
    /// </summary>
    private static void AddTerrainFollowingRibbon(
        Node3D parent,
        string name,
        IReadOnlyList<Vector3> points,
        IReadOnlyList<Vector3> normals,
        float halfWidth,
        float surfaceOffset,
        TerrainHeightSampler terrainHeightSampler,
        Material material)
    {
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);

        for (var index = 0; index < points.Count - 1; index++)
        {
            var leftFront = TerrainFollowingPoint(
                parent,
                points[index] + normals[index] * halfWidth,
                surfaceOffset,
                terrainHeightSampler);

            var rightFront = TerrainFollowingPoint(
                parent,
                points[index] - normals[index] * halfWidth,
                surfaceOffset,
                terrainHeightSampler);

            var leftBack = TerrainFollowingPoint(
                parent,
                points[index + 1] + normals[index + 1] * halfWidth,
                surfaceOffset,
                terrainHeightSampler);

            var rightBack = TerrainFollowingPoint(
                parent,
                points[index + 1] - normals[index + 1] * halfWidth,
                surfaceOffset,
                terrainHeightSampler);

            // Winding is chosen so each face normal points upward, whichever way the normals run
            // relative to the path.
            var surfaceNormal = (rightFront - leftFront)
                .Cross(rightBack - leftFront);
            var vertices = surfaceNormal.Dot(Vector3.Up) >= 0.0f
                ? new[] { leftFront, rightFront, rightBack, leftFront, rightBack, leftBack }
                : new[] { leftFront, rightBack, rightFront, leftFront, leftBack, rightBack };

            foreach (var vertex in vertices)
            {
                // Normals point straight up, so lighting stays flat across
                // the walkway.
                tool.SetNormal(Vector3.Up);
                tool.AddVertex(vertex);
            }
        }

        var meshInstance = new MeshInstance3D
        {
            Name = name,
            Mesh = tool.Commit()
        };

        meshInstance.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
        // The material is applied as an override on surface 0, the single surface the tool
        // commits.
        meshInstance.SetSurfaceOverrideMaterial(0, material);
        parent.AddChild(meshInstance);
    }

    /// <summary>
    /// Maps a root-local point to world space ignoring its height, sets world height from the track
    /// sampler plus the offset, and maps back. A ribbon under a rotated root therefore still
    /// follows sloping terrain.
    /// </summary>
    private static Vector3 TerrainFollowingPoint(
        Node3D root,
        Vector3 localPoint,
        float surfaceOffset,
        TerrainHeightSampler terrainHeightSampler)
    {
        localPoint.Y = 0.0f;
        var worldPoint = root.Position + root.Basis * localPoint;
        worldPoint.Y = terrainHeightSampler.GetTrackHeight(worldPoint) + surfaceOffset;
        return root.Basis.Inverse() * (worldPoint - root.Position);
    }

    /// <summary>
    /// As with AddBox, the position is the bottom centre. The basis sends local +Z along direction,
    /// so size.Z runs along the travel direction.
    /// </summary>
    private static void AddOrientedStationBox(
        Node3D parent,
        string name,
        Vector3 position,
        Vector3 direction,
        Vector3 size,
        Material material)
    {
        var box = new MeshInstance3D
        {
            Name = name,
            Mesh = new BoxMesh { Size = size },
            Position = position + Vector3.Up * (size.Y * 0.5f),
            Basis = Basis.LookingAt(-direction.Normalized(), Vector3.Up),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };

        box.SetSurfaceOverrideMaterial(0, material);
        parent.AddChild(box);
    }

    /// <summary>
    /// Warehouses sit on general terrain height rather than track height, shifted by an offset from
    /// StructureSitePlanner.
    /// </summary>
    private void RenderWarehouse(
        Warehouse warehouse,
        Company company,
        ValteBex.World.World world,
        TerrainHeightSampler terrainHeightSampler)
    {
        var center = HexGeometry.Centre(warehouse.Location);
        center.Y = terrainHeightSampler.GetHeight(center);

        // Prefer siting bulky storage outside the centre-to-centre corridor,
        // without moving it away from the commercial hex.
        var reservedOffset = StructureSitePlanner.GetTrackClearSiteOffset(world, warehouse.Location);
        // Any non-zero offset is rescaled to length 0.75; a zero offset leaves the warehouse at
        // the hex centre with identity orientation.
        if (reservedOffset.LengthSquared() > 0.001f)
            reservedOffset = reservedOffset.Normalized() * 0.75f;

        // This makes the root's local -Z point back toward the hex centre, the face where
        // AddLoadingDoors places the doors.
        var serviceDirection = -reservedOffset;
        serviceDirection.Y = 0.0f;
        var orientation = serviceDirection.LengthSquared() > 0.001f
            ? Basis.LookingAt(serviceDirection.Normalized(), Vector3.Up)
            : Basis.Identity;

        // A level below 1 counts as 1. Level 3 gives length 0.34 + 2 × 0.08 = 0.50 and width 0.24
        // + 2 × 0.04 = 0.32; AddWarehouseBuilding repeats these formulas, so both must change
        // together.
        var warehouseLevel = System.Math.Max(1, warehouse.Level);
        var warehouseLength = 0.34f + (warehouseLevel - 1) * 0.08f;
        var warehouseWidth = 0.24f + (warehouseLevel - 1) * 0.04f;
        var warehousePosition = center + reservedOffset;

        // The footprint is sampled slightly beyond half the building's length and width, in the
        // warehouse's orientation.
        var footprint = terrainHeightSampler.GetFootprintHeights(
            warehousePosition,
            orientation,
            new Vector2(warehouseLength * 0.52f, warehouseWidth * 0.52f));

        warehousePosition.Y = footprint.Maximum - 0.012f;

        var root = new Node3D
        {
            Name = $"Warehouse_{SanitiseName(warehouse.Name)}_{warehouse.Id}",
            Position = warehousePosition,
            Basis = orientation
        };

        AddChild(root);
        _structureRoots.Add(root);

        var companyColour = TryParseColour(company.Color, new Color("#777777"));

        // The foundation reaches down to the lowest ground under the footprint.
        var foundationBottom = footprint.Minimum - root.Position.Y - 0.025f;
        // Relative to a root set 0.012 below the highest ground, the bottom is (min − max) −
        // 0.013. Flat ground gives the 0.025 minimum, and a 0.1 height difference gives a 0.125
        // foundation; either way its top is 0.012 above the root.
        var foundationHeight = Mathf.Max(0.025f, -foundationBottom + 0.012f);

        // The foundation is 0.045 larger than the building in both horizontal directions.
        AddBox(
            root,
            "WarehouseFoundation",
            new Vector3(0.0f, foundationBottom, 0.0f),
            new Vector3(warehouseLength + 0.045f, foundationHeight, warehouseWidth + 0.045f),
            _wallMaterial);

        AddWarehouseBuilding(root, warehouse, companyColour);
        AddWarehouseLabel(root, warehouse);
    }

    /// <summary>
    /// The building grows with level: height is 0.18 plus 0.025 for each level above 1, under a
    /// company-coloured roof.
    /// </summary>
    private void AddWarehouseBuilding(Node3D parent, Warehouse warehouse, Color companyColour)
    {
        var warehouseLevel = System.Math.Max(1, warehouse.Level);
        var warehouseLength = 0.34f + (warehouseLevel - 1) * 0.08f;
        var warehouseWidth = 0.24f + (warehouseLevel - 1) * 0.04f;
        var warehouseHeight = 0.18f + (warehouseLevel - 1) * 0.025f;

        var warehouseMaterial = new StandardMaterial3D
        {
            AlbedoColor = new Color("#A49B8C"), Roughness = 0.94f, Metallic = 0f
        };
        var roofMaterial = new StandardMaterial3D
        {
            AlbedoColor = companyColour, Roughness = 0.82f, Metallic = 0f
        };

        AddBox(
            parent,
            "WarehouseBuilding",
            Vector3.Zero,
            new Vector3(warehouseLength, warehouseHeight, warehouseWidth),
            warehouseMaterial);

        AddGabledRoof(
            parent,
            "WarehouseRoof",
            Vector3.Zero,
            new Vector3(
                warehouseLength + 0.04f,
                warehouseHeight,
                warehouseWidth + 0.04f),
            roofMaterial,
            0.055f);

        AddLoadingDoors(parent, warehouseLength, warehouseWidth, warehouseHeight, companyColour);
    }

    private void AddLoadingDoors(
        Node3D parent,
        float warehouseLength,
        float warehouseWidth,
        float warehouseHeight,
        Color companyColour)
    {
        var doorMaterial = new StandardMaterial3D
        {
            AlbedoColor = companyColour.Darkened(0.3f), Roughness = 0.88f, Metallic = 0f
        };

        // Two doors once the length reaches 0.48, which first happens at level 3 (0.50); level 2
        // (0.42) has one.
        var doorCount = warehouseLength >= 0.48f ? 2 : 1;

        for (var doorIndex = 0; doorIndex < doorCount; doorIndex++)
        {
            // With two doors they sit at ±22% of the length, which is ±0.11 at level 3.
            var along = doorCount == 1
                ? 0.0f
                : doorIndex == 0
                    ? -warehouseLength * 0.22f
                    : warehouseLength * 0.22f;

            // Doors sit just outside the -Z wall, starting 12% of the wall height above the base;
            // canopies project 0.055 out at 68% of the height.
            AddBox(
                parent,
                $"LoadingDoor_{doorIndex}",
                new Vector3(along, warehouseHeight * 0.12f, -(warehouseWidth * 0.5f) - 0.006f),
                new Vector3(0.10f, warehouseHeight * 0.62f, 0.012f),
                doorMaterial);

            AddBox(
                parent,
                $"LoadingCanopy_{doorIndex}",
                new Vector3(along, warehouseHeight * 0.68f, -(warehouseWidth * 0.5f) - 0.055f),
                new Vector3(0.13f, 0.018f, 0.11f),
                doorMaterial);
        }
    }

    /// <summary>
    /// Shows the name followed by the level once it exceeds 1; the label faces the camera, draws
    /// over geometry and scales with distance.
    /// </summary>
    private static void AddWarehouseLabel(Node3D parent, Warehouse warehouse)
    {
        var label = new Label3D
        {
            Name = "WarehouseLabel",
            Text = warehouse.Level > 1 ? $"{warehouse.Name} L{warehouse.Level}" : warehouse.Name,
            Position = new Vector3(0.0f, 0.46f, 0.0f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FixedSize = false,
            FontSize = 28,
            PixelSize = 0.006f,
            Scale = Vector3.One * 0.65f,
            Modulate = Colors.White,
            OutlineModulate = new Color("#171D21"),
            OutlineSize = 10,
            NoDepthTest = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };

        parent.AddChild(label);
    }

    private static decimal GetWarehouseFillRatio(Warehouse warehouse)
    {
        var storableResources = System.Enum.GetValues<ResourceType>()
            .Where(Warehouse.CanStore)
            .ToList();

        if (storableResources.Count == 0)
            return 0m;

        var totalStock = storableResources.Sum(warehouse.GetStock);
        var totalCapacity = storableResources.Count * warehouse.CapacityPerCargo;
        if (totalCapacity <= 0m)
            return 0m;

        return System.Math.Clamp(totalStock / totalCapacity, 0m, 1m);
    }

    /// <summary>
    /// Sites a headquarters beside its city's hex centre through StructureSitePlanner, which
    /// receives every company headquartered in the same city.
    /// </summary>
    private void RenderHeadquarters(
        GameState state,
        Company company,
        City city,
        TerrainHeightSampler terrainHeightSampler)
    {
        var center = HexGeometry.Centre(city.Location);
        center.Y = terrainHeightSampler.GetHeight(center);

        // Headquarters sharing a city are given separate lots.
        var headquartersCompanyIds = state.Companies
            .Where(candidate => candidate.HeadquartersCityId == city.Id)
            .Select(candidate => candidate.Id)
            .ToList();

        var headquartersOffset = StructureSitePlanner.GetHeadquartersOffset(
            state.World,
            city,
            company.Id,
            headquartersCompanyIds);

        var headquartersPosition = center + headquartersOffset;

        var footprint = terrainHeightSampler.GetFootprintHeights(
            headquartersPosition,
            Basis.Identity,
            new Vector2(0.19f, 0.16f));

        // The root is lowered by GroundHeight from the highest ground under the 0.19 × 0.16
        // footprint sample.
        headquartersPosition.Y = footprint.Maximum + GroundHeight;

        var root = new Node3D
        {
            Name = "Headquarters_" + SanitiseName(company.Name),
            Position = headquartersPosition
        };

        AddChild(root);
        _structureRoots.Add(root);

        var companyColour = TryParseColour(company.Color, new Color("#777777"));

        // The foundation reaches 0.025 below the lowest sampled ground relative to the root and is
        // at least 0.025 thick.
        var foundationBottom = footprint.Minimum - root.Position.Y - 0.025f;
        var foundationHeight = Mathf.Max(0.025f, -foundationBottom + 0.012f);

        AddBox(
            root,
            "HeadquartersFoundation",
            new Vector3(0.0f, foundationBottom, 0.0f),
            new Vector3(0.38f, foundationHeight, 0.32f),
            _wallMaterial);

        // Headquarters roots keep identity rotation, so the door and windows face local -Z.
        AddHeadquartersBuilding(root, companyColour);
        AddFlag(root, companyColour);
    }

    /// <summary>
    /// Walls are 0.34 × 0.30 × 0.28. The door at -0.146 and windows at -0.148 stand just proud of
    /// the -0.14 front wall so the wall does not hide them.
    /// </summary>
    private void AddHeadquartersBuilding(Node3D parent, Color companyColour)
    {
        AddBox(
            parent,
            "HeadquartersBuilding",
            Vector3.Zero,
            new Vector3(0.34f, 0.30f, 0.28f),
            _wallMaterial);

        var roofMaterial = new StandardMaterial3D
        {
            AlbedoColor = companyColour,
            Roughness = 0.82f,
            Metallic = 0.0f
        };

        AddGabledRoof(
            parent,
            "HeadquartersRoof",
            Vector3.Zero,
            new Vector3(0.38f, 0.30f, 0.32f),
            roofMaterial,
            0.09f);

        AddBox(
            parent,
            "HeadquartersDoor",
            new Vector3(0.0f, 0.0f, -0.146f),
            new Vector3(0.09f, 0.16f, 0.016f),
            _doorMaterial);

        foreach (var xOffset in new[] { -0.105f, 0.105f })
        {
            AddBox(
                parent,
                "HeadquartersWindow",
                new Vector3(xOffset, 0.15f, -0.148f),
                new Vector3(0.065f, 0.075f, 0.014f),
                _windowMaterial);
        }
    }
    /// <summary>
    /// The pole is centred at half its height so its base rests on the root origin. The flag spans
    /// 0.39 to 0.49 in height because AddBox raises it by half its size.
    /// </summary>
    private void AddFlag(Node3D parent, Color companyColour)
    {
        var poleHeight = 0.48f;
        var pole = new MeshInstance3D
        {
            Name = "FlagPole",
            Mesh = new CylinderMesh
            {
                TopRadius = 0.012f,
                BottomRadius = 0.012f,
                Height = poleHeight,
                RadialSegments = 8
            },
            Position = new Vector3(0.2f, poleHeight * 0.5f, 0.0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };

        pole.SetSurfaceOverrideMaterial(0, _flagPoleMaterial);
        parent.AddChild(pole);

        var flagMaterial = new StandardMaterial3D
        {
            AlbedoColor = companyColour,
            Roughness = 0.75f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled
        };

        AddBox(
            parent,
            "CompanyFlag",
            new Vector3(0.27f, 0.39f, 0.0f),
            new Vector3(0.15f, 0.10f, 0.018f),
            flagMaterial);
    }

    private static void AddHeadquartersLabel(Node3D parent, string companyName)
    {
        var label = new Label3D
        {
            Name = "HeadquartersLabel",
            Text = "HQ",
            Position = new Vector3(0.0f, 0.58f, 0.0f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FixedSize = true,
            FontSize = 28,
            PixelSize = 0.004f,
            Modulate = Colors.White,
            OutlineModulate = new Color("#171D21"),
            OutlineSize = 10,
            NoDepthTest = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };

        parent.AddChild(label);
    }

    /// <summary>
    /// The position is the box's bottom centre; raising by half the height lets callers place boxes
    /// by their base.
    /// </summary>
    private static void AddBox(
        Node3D parent,
        string name,
        Vector3 position,
        Vector3 size,
        Material material)
    {
        var box = new MeshInstance3D
        {
            Name = name,
            Mesh = new BoxMesh { Size = size },
            Position = position + Vector3.Up * (size.Y * 0.5f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };

        box.SetSurfaceOverrideMaterial(0, material);
        parent.AddChild(box);
    }

    /// <summary>
    /// Adds two 0.025-thick slabs, one per side, each tilted about X by the pitch and centred a
    /// quarter of the depth from the ridge line, at wall top plus about half the rise. For a
    /// headquarters (depth 0.32, rise 0.09) the run is 0.1664, the slab depth sqrt(0.1664² + 0.09²)
    /// ≈ 0.189 and the pitch ≈ 0.496 radians.
    /// </summary>
    private static void AddGabledRoof(
        Node3D parent,
        string name,
        Vector3 position,
        Vector3 buildingSize,
        Material material,
        float roofRise)
    {
        var roofDepth = Mathf.Sqrt(
            Mathf.Pow(buildingSize.Z * 0.52f, 2) +
            Mathf.Pow(roofRise, 2));

        var pitch = Mathf.Atan2(roofRise, buildingSize.Z * 0.52f);

        for (var side = -1; side <= 1; side += 2)
        {
            var roofPanel = new MeshInstance3D
            {
                Name = name,
                Mesh = new BoxMesh
                {
                    Size = new Vector3(buildingSize.X, 0.025f, roofDepth)
                },
                Position = position +
                    new Vector3(
                        0.0f,
                        buildingSize.Y + roofRise * 0.52f,
                        side * buildingSize.Z * 0.255f),
                Rotation = new Vector3(side * pitch, 0.0f, 0.0f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.On
            };

            roofPanel.SetSurfaceOverrideMaterial(0, material);
            parent.AddChild(roofPanel);
        }
    }

    /// <summary>
    /// Matte, non-metallic material from a colour string that Godot's Color constructor parses.
    /// </summary>
    private static StandardMaterial3D CreateMaterial(string colour)
    {
        return new StandardMaterial3D
        {
            AlbedoColor = new Color(colour),
            Roughness = 0.92f,
            Metallic = 0.0f
        };
    }

    /// <summary>
    /// Null, empty or whitespace input, or any exception while parsing, returns the fallback.
    /// </summary>
    private static Color TryParseColour(string value, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        try
        {
            return new Color(value);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// QueueFree defers deletion to the end of the frame, while the list empties at once so the
    /// next render starts with no roots; roots already freed are skipped.
    /// </summary>
    private void Clear()
    {
        foreach (var structureRoot in _structureRoots)
        {
            if (GodotObject.IsInstanceValid(structureRoot))
                structureRoot.QueueFree();
        }

        _structureRoots.Clear();
    }


    /// <summary>
    /// Spaces and slashes become underscores, since Godot uses slashes as path separators in node
    /// names.
    /// </summary>
    private static string SanitiseName(string name) => name.Replace(" ", "_").Replace("/", "_");
}
