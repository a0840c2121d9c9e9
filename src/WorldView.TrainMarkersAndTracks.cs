/*
 * Draws trains and rail track onto the map view. For a train, GetTrainMarkerPose picks a screen
 * position and heading from its run state, and the marker methods draw its carriages and
 * locomotive in a frame rotated to that heading. For track, DrawTracks rebuilds the shared
 * per-company endpoint caches, turns map edges into screen-space TrackRenderEdge values and culls
 * them. It then draws either a merged overview at low zoom or layered detail passes. Each marker
 * method sets its own canvas transform and resets it before returning, so drawing that follows is
 * not rotated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.UI;
using ValteBex.World;

public partial class WorldView : Control
{
    /// <summary>
    /// Lays the consist out along the local x axis, carriages first and the locomotive last, so the
    /// locomotive sits at the end the heading points to. With scale 1 and three cars the total
    /// width is 15 + 3 × 12.5 = 52.5 and left is -26.25. The cars then start at -26.25, -13.75 and
    /// -1.25, and the locomotive spans 11.25 to 26.25. The shadow is drawn first at a small offset
    /// so the cars paint over it.
    /// </summary>
    private void DrawDetailedTrainMarker(TrainService service, CompanyTrain train, Vector2 center, Vector2 direction, Color colour, float scale)
    {
        var loadTypesBySlotId = GetConfiguredCarriageLoadTypes(service, train);
        var consist = TrainConsistDisplay.CreateCars(train, loadTypesBySlotId);
        var gap = 2.0f * scale;
        var locomotiveWidth = 15.0f * scale;
        var carWidth = 10.5f * scale;
        var carHeight = 6.4f * scale;
        var totalWidth = locomotiveWidth + Mathf.Max(0, consist.Count) * (carWidth + gap);
        var left = -totalWidth / 2.0f;
        var shadow = new Color(0.0f, 0.0f, 0.0f, 0.35f);
        // A near-zero direction falls back to angle 0, facing right, instead of taking the angle
        // of a degenerate vector.
        var angle = direction.LengthSquared() <= 0.0001f ? 0.0f : direction.Angle();
        DrawSetTransform(center + new Vector2(1.5f, 2.5f), angle, Vector2.One);
        DrawRect(new Rect2(left - 3.0f * scale, -carHeight / 2.0f - 3.0f * scale, totalWidth + 6.0f * scale, carHeight + 6.0f * scale), shadow);
        DrawSetTransform(center, angle, Vector2.One);
        var x = left;
        foreach (var car in consist)
        {
            DrawOverheadCarriage(new Rect2(x, -carHeight / 2.0f, carWidth, carHeight), car, colour, scale);
            x += carWidth + gap;
        }

        DrawOverheadLocomotive(x, locomotiveWidth, carHeight, colour, scale);
        // Resets the transform, because later canvas drawing would otherwise stay rotated and
        // translated.
        DrawSetTransform(Vector2.Zero, 0.0f, Vector2.One);
    }

    /// <summary>
    /// Draws the selection frame around a train using the same layout sizes as
    /// DrawDetailedTrainMarker. Only the car count matters here, so no load types are passed. The
    /// frame is the consist box padded by 6 × scale horizontally and 5 × scale vertically. It gets
    /// an offset shadow, a gold outline and a thinner magenta ring grown by 2.5 × scale.
    /// </summary>
    private void DrawSelectedDetailedTrainMarker(Vector2 center, Vector2 direction, float scale, CompanyTrain train)
    {
        var consist = TrainConsistDisplay.CreateCars(train, configuredLoadTypes: null);
        var gap = 2.0f * scale;
        var locomotiveWidth = 15.0f * scale;
        var carWidth = 10.5f * scale;
        var carHeight = 6.4f * scale;
        var totalWidth = locomotiveWidth + Mathf.Max(0, consist.Count) * (carWidth + gap);
        var angle = direction.LengthSquared() <= 0.0001f ? 0.0f : direction.Angle();
        var rect = new Rect2(
            -totalWidth / 2.0f - 6.0f * scale,
            -carHeight / 2.0f - 5.0f * scale,
            totalWidth + 12.0f * scale,
            carHeight + 10.0f * scale);
        DrawSetTransform(center + new Vector2(1.5f, 2.5f), angle, Vector2.One);
        DrawRect(rect, new Color("#000000", 0.45f));
        DrawSetTransform(center, angle, Vector2.One);
        DrawRect(rect, new Color("#F0CB73"), false, Mathf.Max(2.2f, 2.8f * scale));
        DrawRect(rect.Grow(2.5f * scale), new Color("#ff2bff"), false, Mathf.Max(1.1f, 1.4f * scale));
        DrawSetTransform(Vector2.Zero, 0.0f, Vector2.One);
    }

    /// <summary>
    /// Scales markers linearly with zoom within 0.34 to 0.9. At zoom 1.0 the result is 0.44 + 0.6 ×
    /// 0.28 = 0.608, zoom 0.4 gives 0.44, and the upper clamp is reached at a zoom of about 2.04.
    /// </summary>
    private float GetDetailedTrainMarkerScale()
    {
        return Mathf.Clamp(0.44f + (_zoom - 0.4f) * 0.28f, 0.34f, 0.9f);
    }

    private static IReadOnlyDictionary<Guid, CarriageLoadType> GetConfiguredCarriageLoadTypes(
        TrainService service,
        CompanyTrain train)
    {
        // With no orders for the current leg, an empty map is returned, so every car is built with
        // no configured load type.
        if (!service.OrdersByLegIndex.TryGetValue(train.CurrentLegIndex, out var orders))
        {
            return new Dictionary<Guid, CarriageLoadType>();
        }

        // Orders are keyed by carriage id; orders without a load type are skipped.
        return orders
            .Where(pair => pair.Value.LoadType.HasValue)
            .ToDictionary(pair => pair.Key, pair => pair.Value.LoadType!.Value);
    }

    /// <summary>
    /// Draws the locomotive from x over the given length. The lighter cab covers 58% to 92% of the
    /// length and overhangs the body vertically. A gold panel sits near the start and a dark window
    /// sits inside the cab, and two dark lines at ±0.68 × height mark the rails beside it.
    /// </summary>
    private void DrawOverheadLocomotive(
        float x,
        float length,
        float height,
        Color colour,
        float scale)
    {
        var body = new Rect2(x, -height / 2.0f, length, height);
        var cab = new Rect2(x + length * 0.58f, -height * 0.62f, length * 0.34f, height * 1.24f);
        DrawRect(body, colour.Darkened(0.08f));
        DrawRect(cab, colour.Lightened(0.18f));
        DrawRect(body, new Color("#101418"), false, Mathf.Max(1.0f, 1.1f * scale));
        DrawRect(new Rect2(x + length * 0.12f, -height * 0.25f, length * 0.25f, height * 0.5f), new Color("#F0CB73"));
        DrawRect(new Rect2(x + length * 0.66f, -height * 0.34f, length * 0.18f, height * 0.68f), new Color("#171B1F"));
        DrawLine(new Vector2(x, -height * 0.68f), new Vector2(x + length, -height * 0.68f), new Color("#050505"), Mathf.Max(1.0f, 1.2f * scale));
        DrawLine(new Vector2(x, height * 0.68f), new Vector2(x + length, height * 0.68f), new Color("#050505"), Mathf.Max(1.0f, 1.2f * scale));
    }

    private void DrawOverheadCarriage(Rect2 rect, TrainConsistCar car, Color accent, float scale)
    {
        // Freight cars take their trim from the load colour, while other kinds use the train's
        // accent colour. The shell is always the load colour darkened.
        var isFreight = car.Kind == CarriageKind.Freight;
        var shell = GetTrainLoadColor(car.LoadType).Darkened(0.58f);
        var trim = isFreight
            ? GetTrainLoadColor(car.LoadType)
            : accent.Lightened(0.12f);
        // A capacity of zero or less gives an empty car rather than a division by zero, and
        // overfull cars clamp to 1.
        var fillRatio = car.Capacity <= 0
            ? 0.0f
            : Mathf.Clamp((float)car.Quantity / car.Capacity, 0.0f, 1.0f);
        DrawRect(rect, shell);
        DrawRect(rect, trim, false, Mathf.Max(1.0f, 1.0f * scale));

        // The dot count follows the car width and is held between 2 and 4. At scale 1 a 10.5-wide
        // car gives 10.5 / 4.2 = 2.5, which truncates to 2 dots.
        var passengerDots = Mathf.Clamp((int)(rect.Size.X / (4.2f * scale)), 2, 4);
        // Rounding up means any non-zero load lights at least one dot. For example, 3 of 10 with
        // two dots gives ceil(0.6) = 1.
        var filledPassengerDots = Mathf.CeilToInt(fillRatio * passengerDots);
        var dotWidth = Mathf.Max(2.2f, 2.8f * scale);
        var dotHeight = Mathf.Max(2.2f, 2.8f * scale);
        // Spreads the dots with equal gaps at both ends and between them. Two 2.8-wide dots in
        // 10.5 leave (10.5 - 5.6) / 3 ≈ 1.63 per gap.
        var dotGap = (rect.Size.X - passengerDots * dotWidth) / (passengerDots + 1);
        var dotY = rect.Position.Y + rect.Size.Y / 2.0f - dotHeight / 2.0f;
        for (var i = 0; i < passengerDots; i++)
        {
            var dotX = rect.Position.X + dotGap + i * (dotWidth + dotGap);
            var filled = i < filledPassengerDots;
            var dotRect = new Rect2(dotX, dotY, dotWidth, dotHeight);
            DrawRect(dotRect, filled ? trim.Lightened(0.22f) : new Color("#12171A"));
            DrawRect(dotRect, filled ? trim.Lightened(0.42f) : new Color("#4B565C"), false, 0.7f);
        }

        // These rail lines sit outside the car, 0.22 × height above its top and 0.22 × height
        // below its bottom.
        DrawLine(rect.Position + new Vector2(0.0f, -rect.Size.Y * 0.22f), rect.Position + new Vector2(rect.Size.X, -rect.Size.Y * 0.22f), new Color("#050505"), Mathf.Max(0.8f, 1.0f * scale));
        DrawLine(rect.Position + new Vector2(0.0f, rect.Size.Y * 1.22f), rect.Position + new Vector2(rect.Size.X, rect.Size.Y * 1.22f), new Color("#050505"), Mathf.Max(0.8f, 1.0f * scale));
    }

    private static Color GetTrainLoadColor(CarriageLoadType? loadType)
    {
        // A null load type or one not listed here uses the rail blue theme colour.
        return loadType switch
        {
            CarriageLoadType.Coal => new Color("#777A7D"),
            CarriageLoadType.Oil => new Color("#D18B47"),
            CarriageLoadType.Goods => new Color("#8F78C8"),
            CarriageLoadType.Passenger => new Color("#C0C8CE"),
            _ => GameTheme.RailBlue
        };
    }

    /// <summary>
    /// Chooses the marker pose by checking cases in order. First come pre-departure cases, which
    /// need game state, at least one stop and a known headquarters: positioning toward the first
    /// stop, then idle at headquarters. Next comes a running train on a leg. Anything else is
    /// parked at its current stop. Moving cases follow the company's track path when one is found,
    /// and otherwise a straight line between the hexes.
    /// </summary>
    private TrainMarkerPose GetTrainMarkerPose(CompanyTrain train, TrainRoute route)
    {
        if (_state is not null &&
            route.Stops.Count > 0 &&
            TryGetHeadquartersLocation(train.CompanyId, out var origin))
        {
            var destination = route.Stops[0].Location;
            // Only positioning (departing HQ to first stop) is pre-departure.
            // Returning for traffic happens while Running, so it uses normal busy movement.
            if (train.RunState == TrainRunState.PositioningToRouteStart)
            {
                // When the state machine reports no positioning start, the headquarters hex is
                // used.
                var start = TrainStateMachine.GetPositioningStartLocation(_state, train) ?? origin;
                var duration = TrainStateMachine.GetPositioningTravelSeconds(_state, train, route);
                // Progress is the elapsed fraction of the travel time: 4 s of a 10 s trip gives
                // 0.4.
                var progress = Mathf.Clamp((float)(train.StateElapsedSeconds / duration), 0.0f, 1.0f);
                var trackPath = TrackRouteFinder.FindPath(_state, route.CompanyId, start, destination);
                if (trackPath is not null && trackPath.Count > 0)
                {
                    // The time fraction is passed through GetPathDistanceProgress for this path
                    // before it is placed on the path.
                    progress = (float)TrainStateMachine.GetPathDistanceProgress(_state, trackPath, progress);
                    var pose = GetPoseAlongTrackPath(start, trackPath, progress);
                    // The heading is measured in screen space from the pose position toward one
                    // step along the current edge, so it matches the drawn map.
                    return new TrainMarkerPose(WorldToScreen(pose.Position), GetScreenDirection(pose.Position, pose.Position + pose.Direction));
                }

                var fromWorld = HexToWorld(start);
                var toWorld = HexToWorld(destination);
                return new TrainMarkerPose(
                    WorldToScreen(fromWorld.Lerp(toWorld, progress)),
                    GetScreenDirection(fromWorld, toWorld));
            }

            // An idle train whose first stop differs from headquarters waits at headquarters,
            // facing the first stop.
            if (train.RunState == TrainRunState.Idle && origin != destination)
            {
                var fromWorld = HexToWorld(origin);
                var toWorld = HexToWorld(destination);
                return new TrainMarkerPose(WorldToScreen(fromWorld), GetScreenDirection(fromWorld, toWorld));
            }
        }

        if (train.RunState == TrainRunState.Running && route.Legs.Count > 0)
        {
            var legIndex = Math.Clamp(train.CurrentLegIndex, 0, route.Legs.Count - 1);
            var leg = route.Legs[legIndex];
            // Without game state a fixed 5-second leg time is used.
            var duration = _state is null ? 5.0 : TrainStateMachine.GetLegTravelSeconds(_state, train, route);
            var fromIndex = leg.FromStopIndex;
            var toIndex = leg.ToStopIndex;
            var progress = Mathf.Clamp((float)(train.StateElapsedSeconds / duration), 0.0f, 1.0f);
            var companyId = route.CompanyId;
            var trackFrom = route.Stops[fromIndex].Location;
            var trackTo = route.Stops[toIndex].Location;
            // When returning for traffic, the path is searched from the leg's destination back to
            // its origin and the fraction is mirrored. An elapsed fraction of 0.3 then becomes 0.7
            // along that reversed path.
            if (train.IsReturningForTraffic)
            {
                (trackFrom, trackTo) = (trackTo, trackFrom);
                progress = 1.0f - progress;
            }

            var trackPath = _state is null
                ? null
                : TrackRouteFinder.FindPath(_state, companyId, trackFrom, trackTo);
            if (trackPath is not null && trackPath.Count > 0)
            {
                progress = (float)TrainStateMachine.GetPathDistanceProgress(_state, trackPath, progress);
                var pose = GetPoseAlongTrackPath(trackFrom, trackPath, progress);
                return new TrainMarkerPose(WorldToScreen(pose.Position), GetScreenDirection(pose.Position, pose.Position + pose.Direction));
            }

            var fromWorld = HexToWorld(trackFrom);
            var toWorld = HexToWorld(trackTo);
            return new TrainMarkerPose(
                WorldToScreen(fromWorld.Lerp(toWorld, progress)),
                GetScreenDirection(fromWorld, toWorld));
        }

        // At the last stop there is no next stop, so the marker faces the previous one. A
        // single-stop route faces itself, which GetScreenDirection turns into facing right.
        var stopIndex = Math.Clamp(train.CurrentStopIndex, 0, route.Stops.Count - 1);
        var stop = route.Stops[stopIndex];
        var nextStopIndex = route.Stops.Count <= 1
            ? stopIndex
            : Math.Clamp(stopIndex + 1, 0, route.Stops.Count - 1);
        if (nextStopIndex == stopIndex && stopIndex > 0)
        {
            nextStopIndex = stopIndex - 1;
        }

        var world = HexToWorld(stop.Location);
        var nextWorld = HexToWorld(route.Stops[nextStopIndex].Location);
        return new TrainMarkerPose(WorldToScreen(world), GetScreenDirection(world, nextWorld));
    }

    /// <summary>
    /// Returns false when there is no game state, when the company is not found or has no
    /// headquarters city, or when that city is missing from the world.
    /// </summary>
    private bool TryGetHeadquartersLocation(Guid companyId, out HexCoordinate location)
    {
        location = default;
        var headquartersCityId = _state?.Companies.FirstOrDefault(company => company.Id == companyId)?.HeadquartersCityId;
        if (headquartersCityId is not Guid cityId)
        {
            return false;
        }

        var city = _state!.World.Cities.FirstOrDefault(city => city.Id == cityId);
        if (city is null)
        {
            return false;
        }

        location = city.Location;
        return true;
    }

    /// <summary>
    /// Treats each edge as an equal share of the progress. With four edges, 0.6 scales to 2.4,
    /// giving edge 2 at local progress 0.4. Callers pass only non-empty paths, since an empty one
    /// has no edge to index.
    /// </summary>
    private (Vector2 Position, Vector2 Direction) GetPoseAlongTrackPath(
        HexCoordinate start,
        List<MapEdge> path,
        float progress)
    {
        var scaled = Mathf.Clamp(progress, 0.0f, 1.0f) * path.Count;
        var edgeIndex = Math.Min(path.Count - 1, Mathf.FloorToInt(scaled));
        // Progress approximately equal to 1 snaps to the very end of the last edge. Without this,
        // a value like 0.99999 would stop just short of the final hex.
        var localProgress = edgeIndex == path.Count - 1 && Mathf.IsEqualApprox(progress, 1.0f)
            ? 1.0f
            : scaled - edgeIndex;
        var from = start;
        // Walks from the start hex across the preceding edges to find which end of the current
        // edge the train entered from.
        for (var i = 0; i < edgeIndex; i++)
        {
            from = GetOtherEnd(path[i], from);
        }

        var to = GetOtherEnd(path[edgeIndex], from);
        var fromWorld = HexToWorld(from);
        var toWorld = HexToWorld(to);
        // The direction is the unnormalised world vector of the current edge. Callers use it only
        // to take a screen heading.
        return (fromWorld.Lerp(toWorld, localProgress), toWorld - fromWorld);
    }

    private Vector2 GetScreenDirection(Vector2 fromWorld, Vector2 toWorld)
    {
        var screenDirection = WorldToScreen(toWorld) - WorldToScreen(fromWorld);
        // A screen vector of near-zero length falls back to facing right so callers never
        // normalise a zero vector.
        return screenDirection.LengthSquared() > 0.0001f
            ? screenDirection.Normalized()
            : Vector2.Right;
    }

    private static HexCoordinate GetOtherEnd(MapEdge edge, HexCoordinate coordinate)
    {
        if (edge.A.Equals(coordinate))
        {
            return edge.B;
        }

        // If the coordinate matches neither end, B is returned.
        return edge.B.Equals(coordinate) ? edge.A : edge.B;
    }

    /// <summary>
    /// Spreads markers that share a spot by index modulo 4. Index 0 stays put, 1 moves to one side
    /// perpendicular to the heading, 2 moves to the opposite side and 3 moves ahead. The distance
    /// is 8 × scale held between 4 and 10, so scale 0.608 gives 4.864. A near-zero direction uses
    /// fixed up and right axes.
    /// </summary>
    private static Vector2 GetTrainMarkerOffset(int markerIndex, Vector2 direction, float markerScale)
    {
        var normal = direction.LengthSquared() > 0.0001f
            ? new Vector2(-direction.Y, direction.X).Normalized()
            : Vector2.Up;
        var forward = direction.LengthSquared() > 0.0001f
            ? direction.Normalized()
            : Vector2.Right;
        var distance = Mathf.Clamp(8.0f * markerScale, 4.0f, 10.0f);
        return (markerIndex % 4) switch
        {
            1 => normal * distance,
            2 => -normal * distance,
            3 => forward * distance,
            _ => Vector2.Zero
        };
    }

    /// <summary>
    /// completedOnly takes priority over dynamicOnly; with neither set, built, under-construction
    /// and queued edges are all included. In static bake mode no culling is done, so edges outside
    /// the current view are kept.
    /// </summary>
    private void DrawTracks(bool completedOnly = false, bool dynamicOnly = false)
    {
        if (_world is null)
        {
            return;
        }

        // The caches must be rebuilt before edges are converted and drawn, because the track path
        // helpers read them.
        PrepareTrackGeometryCaches();

        var tracks = _world.Edges
            .Where(edge => completedOnly
                ? IsCompletedTrackEdge(edge)
                : dynamicOnly
                    ? edge.IsUnderConstruction || edge.IsQueued
                    : edge.HasTrack || edge.IsUnderConstruction || edge.IsQueued)
            .Select(CreateTrackRenderEdge)
            .Where(track => _staticOverlayBakeMode || IsTrackVisible(track))
            .ToList();

        // Below zoom 0.95 only the merged overview lines are drawn and every detailed pass is
        // skipped.
        if (_zoom < 0.95f)
        {
            DrawOverviewTracks(tracks);
            return;
        }

        // The passes run in layers across all edges, each pass drawn over the previous one. Beds
        // come first, then sleepers, rails and structure details only for built, non-queued edges,
        // with construction progress last.
        foreach (var track in tracks)
        {
            DrawTrackBed(track);
        }

        foreach (var track in tracks.Where(track => track.Edge.HasTrack && !track.Edge.IsQueued))
        {
            DrawTrackSleepers(track);
        }

        foreach (var track in tracks.Where(track => track.Edge.HasTrack && !track.Edge.IsQueued))
        {
            DrawRailPair(track);
        }

        foreach (var track in tracks.Where(track => track.Edge.HasTrack && !track.Edge.IsQueued))
        {
            DrawTrackStructureDetails(track);
        }

        foreach (var track in tracks.Where(track => track.Edge.IsUnderConstruction))
        {
            DrawConstructionProgress(track);
        }
    }

    /// <summary>
    /// Clears and refills the shared caches from built, non-queued edges, keyed by company and hex.
    /// Only the same company's track meets at an endpoint. The company is the owner, else the
    /// builder, else the queuer, and a null company forms its own group.
    /// </summary>
    private void PrepareTrackGeometryCaches()
    {
        _trackPathByEdgeId.Clear();
        _trackEdgesByEndpoint.Clear();
        _tunnelCountByEndpoint.Clear();

        if (_world is null)
        {
            return;
        }

        foreach (var edge in _world.Edges.Where(edge => edge.HasTrack && !edge.IsQueued))
        {
            Guid? companyId = edge.OwnerCompanyId ?? edge.BuildingCompanyId ?? edge.QueuedCompanyId;
            AddTrackEndpoint(companyId, edge.A, edge);
            AddTrackEndpoint(companyId, edge.B, edge);
            if (edge.TrackStructure == TrackStructureType.Tunnel)
            {
                // Counts tunnel edges that touch each company endpoint.
                _tunnelCountByEndpoint[(companyId, edge.A)] =
                    _tunnelCountByEndpoint.GetValueOrDefault((companyId, edge.A)) + 1;
                _tunnelCountByEndpoint[(companyId, edge.B)] =
                    _tunnelCountByEndpoint.GetValueOrDefault((companyId, edge.B)) + 1;
            }
        }
    }

    /// <summary>
    /// Adds the edge to the list for this company and hex, creating the list on first use. A hex
    /// shared by several edges collects all of them.
    /// </summary>
    private void AddTrackEndpoint(Guid? companyId, HexCoordinate coordinate, MapEdge edge)
    {
        var key = (companyId, coordinate);
        if (!_trackEdgesByEndpoint.TryGetValue(key, out var edges))
        {
            edges = new List<MapEdge>();
            _trackEdgesByEndpoint[key] = edges;
        }

        edges.Add(edge);
    }

    private void DrawOverviewTracks(IReadOnlyList<TrackRenderEdge> tracks)
    {
        // Combine all tracks of the same type/colour into one MultiLine call.
        var shadowPoints = new List<Vector2>();
        // Groups are keyed by the colour's hex text including alpha, so queued and
        // under-construction edges stay separate from built ones. The stored tuple holds a list
        // reference, so points added through a lookup land in the dictionary's list.
        var completedGroups = new Dictionary<(string Colour, bool Completed), (Color Colour, float Width, List<Vector2> Points)>();

        foreach (var track in tracks)
        {
            var colour = track.Colour.Lightened(0.08f);
            var key = (colour.ToHtml(true), track.Edge.HasTrack);
            if (!completedGroups.TryGetValue(key, out var group))
            {
                // Built track draws 2.4 wide and unbuilt track 1.8 wide.
                group = (colour, track.Edge.HasTrack ? 2.4f : 1.8f, new List<Vector2>());
                completedGroups[key] = group;
            }

            foreach (var segment in GetVisibleTrackSegments(track))
            {
                var from = segment.From;
                var to = segment.To;
                shadowPoints.Add(from);
                shadowPoints.Add(to);
                group.Points.Add(from);
                group.Points.Add(to);
            }
        }

        if (shadowPoints.Count >= 2)
        {
            // A single dark multiline is drawn under all the coloured groups as a shared shadow.
            DrawMultiline(shadowPoints.ToArray(), new Color(0.02f, 0.025f, 0.03f, 0.82f), 3.6f);
        }

        foreach (var group in completedGroups.Values)
        {
            // DrawMultiline takes point pairs, so groups without at least one segment are skipped.
            if (group.Points.Count >= 2)
            {
                DrawMultiline(group.Points.ToArray(), group.Colour, group.Width);
            }
        }
    }

    /// <summary>
    /// Tests the endpoints' bounding box against the view expanded by 55 pixels. An edge that
    /// crosses the view with both ends off screen is still kept.
    /// </summary>
    private bool IsTrackVisible(TrackRenderEdge track)
    {
        return Math.Max(track.A.X, track.B.X) >= -55.0f &&
               Math.Min(track.A.X, track.B.X) <= Size.X + 55.0f &&
               Math.Max(track.A.Y, track.B.Y) >= -55.0f &&
               Math.Min(track.A.Y, track.B.Y) <= Size.Y + 55.0f;
    }

    private TrackRenderEdge CreateTrackRenderEdge(MapEdge edge)
    {
        // The company is resolved as owner, then builder, then queuer. Companies without a known
        // colour, or no company at all, use the white colour.
        Guid? companyId = edge.OwnerCompanyId ?? edge.BuildingCompanyId ?? edge.QueuedCompanyId;
        var companyIdText = companyId is Guid id && _companyColourById.TryGetValue(id, out var colour)
            ? colour
            : "white";
        var typeColour = GetCompanyColor(companyIdText);

        // Queued is checked first, so an edge that is both queued and under construction gets
        // alpha 0.35.
        if (edge.IsQueued)
        {
            typeColour = new Color(typeColour.R, typeColour.G, typeColour.B, 0.35f);
        }
        else if (edge.IsUnderConstruction)
        {
            typeColour = new Color(typeColour.R, typeColour.G, typeColour.B, 0.65f);
        }

        // At zoom 1, built track is 5 wide and track under construction is 3. At zoom 0.5 the
        // minimums give 3 and 2.
        var width = edge.IsUnderConstruction
            ? Mathf.Max(2.0f, 3.0f * _zoom)
            : Mathf.Max(3.0f, 5.0f * _zoom);

        return new TrackRenderEdge(edge, WorldToScreen(HexToWorld(edge.A)), WorldToScreen(HexToWorld(edge.B)), typeColour, width);
    }

    private void DrawTrackBed(TrackRenderEdge track)
    {
        // With a track width of 5 at zoom 1, the dark bed is 7 wide.
        var bedWidth = track.Width + Mathf.Max(2.0f, 2.0f * _zoom);
        // Major bridges draw their pier band along the whole edge from A to B beneath the bed, not
        // per visible segment. At zoom 1 with width 5 this gives 11 and 8.
        if (track.Edge.TrackStructure == TrackStructureType.MajorBridge)
        {
            var pierWidth = track.Width + Mathf.Max(5.0f, 6.0f * _zoom);
            DrawRoundedLine(track.A, track.B, new Color("#D2C39F"), pierWidth);
            var pierHighlightWidth = track.Width + Mathf.Max(2.0f, 3.0f * _zoom);
            DrawRoundedLine(track.A, track.B, new Color("#4A4032"), pierHighlightWidth);
        }

        foreach (var segment in GetVisibleTrackSegments(track))
        {
            var from = segment.From;
            var to = segment.To;
            var path = GetTrackPath(track, from, to);
            // The dark bed goes down before the coloured track in each segment so it shows as an
            // outline on both sides.
            DrawPolyline(path, new Color(0.0f, 0.0f, 0.0f, 0.52f), bedWidth, true);
            DrawPolyline(path, track.Colour.Lightened(0.10f), track.Width, true);
        }
    }

    private void DrawRailPair(TrackRenderEdge track)
    {
        // The two rails sit on either side of the centre line, at least 1.45 pixels out, and each
        // gets a dark core with a thinner light highlight over it.
        var offset = Mathf.Max(1.45f, 2.0f * _zoom);
        var lineWidth = Mathf.Max(1.0f, 1.3f * _zoom);
        var railCore = new Color("#171A1B");
        var railHighlight = new Color(0.72f, 0.76f, 0.76f, 0.55f);

        foreach (var segment in GetVisibleTrackSegments(track))
        {
            var from = segment.From;
            var to = segment.To;
            var path = GetTrackPath(track, from, to);
            var left = OffsetPolyline(path, offset);
            var right = OffsetPolyline(path, -offset);
            DrawPolyline(left, railCore, lineWidth, true);
            DrawPolyline(right, railCore, lineWidth, true);
            var highlightWidth = Mathf.Max(0.45f, 0.45f * _zoom);
            DrawPolyline(left, railHighlight, highlightWidth, true);
            DrawPolyline(right, railHighlight, highlightWidth, true);
        }
    }

    /// <summary>
    /// Draws sleepers for each visible segment along its track path, sized by the track width.
    /// </summary>
    private void DrawTrackSleepers(TrackRenderEdge track)
    {
        foreach (var segment in GetVisibleTrackSegments(track))
        {
            var from = segment.From;
            var to = segment.To;
            DrawTrackSleepers(GetTrackPath(track, from, to), track.Width);
        }
    }
}
