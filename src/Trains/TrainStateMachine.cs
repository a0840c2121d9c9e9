using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Requests;
using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.Trains;

/// <summary>
/// The stretch of a positioning run the train is on now. A run that resumes from the middle of
/// an old leg first finishes that leg to its far end (the via point) and then heads for the route
/// start, so it has two stretches; every other run has one.
/// </summary>
public sealed record TrainPositioningSegment(
    HexCoordinate From,
    HexCoordinate To,
    double DurationSeconds,
    double ElapsedSeconds);

/// <summary>
/// Moves the trains of running services: positioning to the route start, running each leg over
/// the company's track at the train's speed, and at every stop unloading, selling or storing
/// cargo, paying fares and buying or collecting new loads according to the carriage orders.
/// </summary>
/// <remarks>
/// A train at a stop has <see cref="CompanyTrain.CurrentStopIndex"/> set to that stop and
/// <see cref="CompanyTrain.CurrentLegIndex"/> set to the leg it will depart on, so the orders of
/// that leg are the ones applied at the stop: their unload half empties what arrived, and their
/// load half fills the carriages for the leg ahead. While running, the leg index is the leg being
/// run and <see cref="CompanyTrain.StateElapsedSeconds"/> is the time spent on it, measured from
/// its start stop; a train returning for traffic runs that time back down to zero.
/// Idle trains are not on their route yet and position from
/// <see cref="GetPositioningStartLocation"/>; Stopped trains stand at their current stop and
/// resume there when the service runs again.
/// </remarks>
public static class TrainStateMachine
{
    /// <summary>
    /// Seconds a train at 1 kph needs to cross one track edge; a 60 kph train crosses an edge a
    /// second, so a typical six-edge leg lasts five to ten seconds of a 60-second year.
    /// </summary>
    private const double EdgeSecondsAtOneKph = 60.0;
    /// <summary>
    /// Distance, in edges, over which a train accelerates out of a stop and brakes into the next.
    /// Shorter legs never reach full speed.
    /// </summary>
    private const double AccelerationEdges = 0.5;
    private const float MinimumSpeedKph = 1f;
    /// <summary>
    /// A train that cannot leave because of missing track or headquarters checks again this often.
    /// </summary>
    private const double ProblemRetrySeconds = 2.0;
    /// <summary>
    /// Full fare per passenger for each track edge travelled, the same passenger value per hex the
    /// AI planner uses when it estimates passenger revenue.
    /// </summary>
    private const decimal PassengerFarePerEdge = 4m;

    public static bool Update(GameState state, double deltaSeconds)
    {
        if (deltaSeconds <= 0d)
            return false;

        bool changed = false;
        Dictionary<Guid, CompanyTrain> trainsById = state.CompanyTrains.ToDictionary(train => train.Id);
        ReleaseStalePlatforms(state, trainsById);
        ChargeRunningMaintenance(state, deltaSeconds);
        // Traffic runs first, so the speed multipliers and messages it sets are the ones used for
        // this tick's movement.
        TrackTrafficDispatcher.Update(state);

        HashSet<Guid> advancedTrainIds = [];
        // Services are copied because finishing a deleted route at a stop removes its service.
        foreach (TrainService service in state.TrainServices.ToList())
        {
            if (!service.IsEnabled || !service.IsRunning)
                continue;
            if (!trainsById.TryGetValue(service.CompanyTrainId, out CompanyTrain? train)
                || !advancedTrainIds.Add(train.Id))
                continue;
            TrainRoute? route = state.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
            Company? company = state.Companies.FirstOrDefault(candidate => candidate.Id == service.CompanyId);
            if (route is null || company is null)
                continue;

            changed |= Advance(state, company, service, train, route, deltaSeconds);
        }

        UpdateRouteRunningFlags(state);
        return changed;
    }

    /// <summary>
    /// Travel time of the train's current leg over the company's track. Without a track path the
    /// straight hex distance between the stops is used, so the value stays finite for display.
    /// </summary>
    public static double GetLegTravelSeconds(GameState state, CompanyTrain train, TrainRoute route)
    {
        return TryGetCurrentLeg(route, train, out _, out TrainScheduleStop? from, out TrainScheduleStop? to)
            ? GetTravelSecondsForEdges(state, train, GetTrackEdgeCount(state, route.CompanyId, from.Location, to.Location))
            : 0d;
    }

    /// <summary>
    /// Travel time over the given edges at the train's effective speed, including accelerating
    /// away from the start and braking into the end. An empty or missing path takes no time.
    /// </summary>
    public static double GetLegTravelSecondsForPath(GameState state, CompanyTrain train, IReadOnlyList<MapEdge>? path) =>
        GetTravelSecondsForEdges(state, train, path?.Count ?? 0);

    /// <summary>
    /// Converts a share of the travel time (0 to 1) into a position along the path counted in
    /// edges (0 to the edge count). The train accelerates over the first half edge and brakes
    /// over the last, so the position rises slowly at both ends and never falls as time rises.
    /// </summary>
    public static double GetPathEdgePosition(GameState state, IReadOnlyList<MapEdge> path, double progress)
    {
        int edgeCount = path?.Count ?? 0;
        if (edgeCount <= 0)
            return 0d;

        double time = Math.Clamp(progress, 0d, 1d);
        double length = edgeCount;
        double accelerationDistance = Math.Min(AccelerationEdges, length / 2d);
        // Time is measured in cruise-edge units: cruising covers one edge per unit, and each
        // speed change covers its distance at half speed, so the whole run takes the length plus
        // twice the acceleration distance.
        double totalTime = length + 2d * accelerationDistance;
        double accelerationTime = 2d * accelerationDistance;
        double t = time * totalTime;
        double position;
        if (t < accelerationTime)
            position = t * t / (2d * accelerationTime);
        else if (t <= totalTime - accelerationTime)
            position = accelerationDistance + (t - accelerationTime);
        else
        {
            double remaining = totalTime - t;
            position = length - remaining * remaining / (2d * accelerationTime);
        }

        return Math.Clamp(position, 0d, length);
    }

    /// <summary>
    /// Share of the path's distance (0 to 1) covered after the given share of its travel time.
    /// Every edge is the same length, so this is the edge position divided by the edge count.
    /// </summary>
    public static double GetPathDistanceProgress(GameState state, IReadOnlyList<MapEdge> path, double progress)
    {
        int edgeCount = path?.Count ?? 0;
        return edgeCount <= 0
            ? Math.Clamp(progress, 0d, 1d)
            : GetPathEdgePosition(state, path!, progress) / edgeCount;
    }

    /// <summary>
    /// Returns null unless the train is positioning to its route start.
    /// </summary>
    public static TrainPositioningSegment? GetCurrentPositioningSegment(GameState state, CompanyTrain train, TrainRoute route)
    {
        if (train.RunState != TrainRunState.PositioningToRouteStart || route.Stops.Count == 0)
            return null;
        if ((train.PositioningStartLocation ?? GetPositioningStartLocation(state, train)) is not { } start)
            return null;

        if (train.PositioningViaLocation is { } via)
        {
            double viaDuration = Math.Max(0d, train.PositioningViaArrivalSeconds);
            return new TrainPositioningSegment(start, via, viaDuration, Math.Clamp(train.StateElapsedSeconds, 0d, viaDuration));
        }

        double duration = Math.Max(0d, train.PositioningDurationSeconds);
        return new TrainPositioningSegment(start, route.Stops[0].Location, duration, Math.Clamp(train.StateElapsedSeconds, 0d, duration));
    }

    /// <summary>
    /// Where a positioning run starts: the stored start, otherwise the company headquarters. Null
    /// when neither is known.
    /// </summary>
    public static HexCoordinate? GetPositioningStartLocation(GameState state, CompanyTrain train)
    {
        if (train.PositioningStartLocation is { } start)
            return start;

        Guid? headquartersCityId = state.Companies.FirstOrDefault(company => company.Id == train.CompanyId)?.HeadquartersCityId;
        return headquartersCityId is { } cityId
            ? state.World.Cities.FirstOrDefault(city => city.Id == cityId)?.Location
            : null;
    }

    /// <summary>
    /// Whole positioning time from the start to the route start. While positioning, the stored
    /// time of the run is returned; otherwise the time is worked out from the start the next run
    /// would use.
    /// </summary>
    public static double GetPositioningTravelSeconds(GameState state, CompanyTrain train, TrainRoute route)
    {
        if (train.RunState == TrainRunState.PositioningToRouteStart)
            return Math.Max(0d, train.PositioningDurationSeconds);
        if (route.Stops.Count == 0 || GetPositioningStartLocation(state, train) is not { } start)
            return 0d;

        return GetTravelSecondsForEdges(state, train, GetTrackEdgeCount(state, route.CompanyId, start, route.Stops[0].Location));
    }

    /// <summary>
    /// The hex the train is at or nearest to. A moving train is placed on the nearest hex of its
    /// track path; a train that has not reached its route yet is at its positioning start; any
    /// other train is at its current stop.
    /// </summary>
    public static HexCoordinate? GetCurrentRouteLocation(GameState state, CompanyTrain train, TrainRoute route)
    {
        switch (train.RunState)
        {
            case TrainRunState.Running when TryGetCurrentLeg(route, train, out _, out TrainScheduleStop? from, out TrainScheduleStop? to):
            {
                double duration = GetLegTravelSeconds(state, train, route);
                double progress = duration <= 0d ? 1d : train.StateElapsedSeconds / duration;
                return GetNearestHexOnTrack(state, route.CompanyId, from.Location, to.Location, progress);
            }
            case TrainRunState.PositioningToRouteStart when GetCurrentPositioningSegment(state, train, route) is { } segment:
            {
                double progress = segment.DurationSeconds <= 0d ? 1d : segment.ElapsedSeconds / segment.DurationSeconds;
                return GetNearestHexOnTrack(state, route.CompanyId, segment.From, segment.To, progress);
            }
            case TrainRunState.Idle:
                return GetPositioningStartLocation(state, train);
            case TrainRunState.Problem when train.PositioningStartLocation is { } start:
                return start;
        }

        return route.Stops.Count == 0
            ? null
            : route.Stops[Math.Clamp(train.CurrentStopIndex, 0, route.Stops.Count - 1)].Location;
    }

    /// <summary>
    /// Catalogue speed scaled by the train's own speed multiplier and the company's train speed
    /// modifiers. An unknown train type has no speed.
    /// </summary>
    public static float GetEffectiveSpeedKph(GameState state, CompanyTrain train)
    {
        if (!state.TrainTypes.TryGetValue(train.TrainTypeId, out TrainType? trainType))
            return 0f;

        Company? company = state.Companies.FirstOrDefault(candidate => candidate.Id == train.CompanyId);
        decimal legacy = company is null ? 1m : state.GetLegacyMultiplier(company, LegacyModifierKind.TrainSpeed);
        return Math.Max(0f, trainType.SpeedKph * train.SpeedMultiplier * (float)legacy);
    }

    /// <summary>
    /// Speed at this moment: the effective speed, slowed by traffic and by accelerating out of or
    /// braking into a stop. A train that is not moving runs at 0.
    /// </summary>
    public static float GetCurrentRunningSpeedKph(GameState state, CompanyTrain train, TrainRoute route)
    {
        int edgeCount;
        double progress;
        if (train.RunState == TrainRunState.Running
            && TryGetCurrentLeg(route, train, out _, out TrainScheduleStop? from, out TrainScheduleStop? to))
        {
            edgeCount = GetTrackEdgeCount(state, route.CompanyId, from.Location, to.Location);
            double duration = GetTravelSecondsForEdges(state, train, edgeCount);
            progress = duration <= 0d ? 1d : train.StateElapsedSeconds / duration;
        }
        else if (GetCurrentPositioningSegment(state, train, route) is { } segment)
        {
            edgeCount = GetTrackEdgeCount(state, route.CompanyId, segment.From, segment.To);
            progress = segment.DurationSeconds <= 0d ? 1d : segment.ElapsedSeconds / segment.DurationSeconds;
        }
        else
        {
            return 0f;
        }

        float traffic = Math.Clamp(train.TrafficSpeedMultiplier, 0f, 1f);
        return GetEffectiveSpeedKph(state, train) * traffic * (float)GetProfileSpeedFactor(edgeCount, progress);
    }

    /// <summary>
    /// Yearly upkeep following the maintenance rules: rusted trains and trains of an unknown type
    /// cost nothing and degraded trains cost double, scaled by the train's own maintenance
    /// multiplier and the company's train maintenance modifiers.
    /// </summary>
    public static decimal GetMaintenanceCostPerYear(GameState state, CompanyTrain train)
    {
        if (train.Status == TrainStatus.Rusted || !state.TrainTypes.TryGetValue(train.TrainTypeId, out TrainType? trainType))
            return 0m;

        decimal degradation = train.Status == TrainStatus.Degraded ? 2m : 1m;
        Company? company = state.Companies.FirstOrDefault(candidate => candidate.Id == train.CompanyId);
        decimal legacy = company is null ? 1m : state.GetLegacyMultiplier(company, LegacyModifierKind.TrainMaintenance);
        return Math.Max(0m, trainType.MaintenancePerYear * degradation * train.MaintenanceMultiplier * legacy);
    }

    /// <summary>
    /// Units aboard that <see cref="ClearCargo"/> would release: every loaded carriage counts.
    /// </summary>
    public static int GetReleasableCargoQuantity(CompanyTrain train) =>
        train.LoadsByCarriageId.Values.Where(load => !load.IsEmpty).Sum(load => load.Quantity);

    /// <summary>
    /// Stops the service when the route now has more stops than the train can serve. A moving
    /// train finishes at its next stop; any other train stops where it is. Returns true only when
    /// an active service was stopped, with the reason left in the train's problem message.
    /// </summary>
    public static bool StopIfRouteExceedsTrainRange(GameState state, TrainService service, CompanyTrain train, TrainRoute route)
    {
        TrainRouteValidationResult range = TrainRouteValidationService.ValidateStopRange(state, train, route);
        if (range.CanReachNextDestination)
            return false;

        train.ProblemMessage = range.Message;
        if (!service.IsEnabled && !service.IsRunning)
            return false;

        StopServiceAtCurrentStop(state, service, train);
        return true;
    }

    /// <summary>
    /// Stops the service with its train standing at its current stop. A train still on the line
    /// cannot stop there, so its service is instead flagged to stop at the next stop and keeps
    /// running until then.
    /// </summary>
    public static void StopServiceAtCurrentStop(GameState state, TrainService service, CompanyTrain train)
    {
        if (train.RunState is TrainRunState.Running or TrainRunState.PositioningToRouteStart)
        {
            service.IsStoppingAtNextStop = true;
            service.IsEnabled = true;
            service.IsRunning = true;
            return;
        }

        service.IsEnabled = false;
        service.IsRunning = false;
        service.IsStoppingAtNextStop = false;
        ReleasePlatform(state, train);
        train.IsLoadingOrUnloading = false;
        train.IsReturningForTraffic = false;
        train.IsManuallyReturningToPreviousStop = false;
        train.TrafficMessage = null;
        train.TrafficSpeedMultiplier = 1f;
        train.StateElapsedSeconds = 0;
        // A train that never reached its route stays Idle, so a restart positions it again; one on
        // the route waits at its stop and resumes there.
        train.RunState = train.RunState == TrainRunState.Idle
            || train.RunState == TrainRunState.Problem && train.PositioningStartLocation.HasValue
                ? TrainRunState.Idle
                : TrainRunState.Stopped;
    }

    /// <summary>
    /// Ends a service whose route is being deleted once its train stands at a stop: the service is
    /// removed, the train is released idle, and the route itself goes once no service refers to it.
    /// </summary>
    public static void CompleteRouteDeletionAtStop(GameState state, TrainService service, CompanyTrain train, TrainRoute route)
    {
        state.TrainServices.Remove(service);
        if (train.AssignedServiceId == service.Id)
            train.AssignedServiceId = null;

        ReleasePlatform(state, train);
        ResetToIdle(train);
        if (route.IsPendingDeletion && !state.TrainServices.Any(candidate => candidate.TrainRouteId == route.Id))
            state.TrainRoutes.Remove(route);
    }

    /// <summary>
    /// Answers a no-buyer stop by completing every valid transfer at the stop, keeping the rejected
    /// cargo aboard, and sending the train on to its next stop.
    /// </summary>
    public static string ContinueAfterCargoWarning(GameState state, Guid companyId, Guid trainId)
    {
        CompanyTrain train = FindCompanyTrain(state, companyId, trainId);
        if (!train.HasCargoBuyerWarning)
            throw new InvalidOperationException($"{train.Name} has no rejected cargo to continue with.");

        TrainService service = FindAssignedService(state, train)
            ?? throw new InvalidOperationException($"{train.Name} is not assigned to a service.");
        TrainRoute route = state.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId)
            ?? throw new InvalidOperationException($"{train.Name} has no route.");
        Company company = state.Companies.Single(candidate => candidate.Id == train.CompanyId);
        TrainScheduleStop stop = GetStop(route, train.CurrentStopIndex)
            ?? throw new InvalidOperationException($"{train.Name} is not at a stop on {route.Name}.");
        // A stopped service needs a free operations slot to run again, as with any restart.
        if (!service.IsEnabled && !service.IsRunning && !state.CanStartService(company))
            throw new InvalidOperationException($"{company.Name} has no free operations slot.");

        train.LastLoadWarning = null;
        train.ProblemMessage = null;
        service.IsEnabled = true;
        service.IsRunning = true;
        service.IsStoppingAtNextStop = false;
        train.RunState = TrainRunState.LoadingUnloading;
        train.IsLoadingOrUnloading = true;
        train.StateElapsedSeconds = 0;
        ProcessStop(state, company, service, train, route, stop, keepRejectedCargo: true, loadCargo: true);
        train.HasProcessedCurrentStop = true;
        return $"{train.Name} retained its rejected cargo and continued from {stop.Name}.";
    }

    /// <summary>
    /// Dumps everything aboard a train that is not on the move. Company freight returns the cargo
    /// release share of what was paid for it; passengers leave and other cargo is lost.
    /// </summary>
    public static string ClearCargo(GameState state, Guid companyId, Guid trainId)
    {
        CompanyTrain train = FindCompanyTrain(state, companyId, trainId);
        if (train.RunState is TrainRunState.Running or TrainRunState.PositioningToRouteStart)
            throw new InvalidOperationException($"{train.Name} must be standing at a stop before its cargo can be cleared.");

        int quantity = GetReleasableCargoQuantity(train);
        if (quantity <= 0)
            return $"{train.Name} has no cargo to clear.";

        decimal recovery = 0m;
        foreach (CarriageLoadState load in train.LoadsByCarriageId.Values.Where(load => !load.IsEmpty))
        {
            if (load.OwnershipType == CargoOwnershipType.CompanyOwned
                && load.LoadType is { } loadType && TryGetResource(loadType, out _))
            {
                recovery += load.AcquisitionCost * EconomyRules.CargoReleaseRecoveryRatio;
            }

            load.Clear();
        }

        recovery = Math.Round(recovery, 2, MidpointRounding.AwayFromZero);
        Company company = state.Companies.Single(candidate => candidate.Id == train.CompanyId);
        if (recovery > 0m)
        {
            company.ReceiveCommoditySale(recovery);
            TrainService? service = FindAssignedService(state, train);
            TrainRoute? route = service is null ? null : state.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
            BookRevenue(train, service, route, recovery);
        }

        if (train.HasCargoBuyerWarning)
            train.LastLoadWarning = null;
        // The stop is worked again when the service resumes, so the emptied train can load.
        if (train.RunState == TrainRunState.Stopped)
            train.HasProcessedCurrentStop = false;
        return $"{train.Name} cleared {quantity} unit(s) of cargo and recovered {recovery:C0}.";
    }

    /// <summary>
    /// Frees the station platform the train holds, if any.
    /// </summary>
    internal static void ReleasePlatform(GameState state, CompanyTrain train)
    {
        if (train.CurrentStationId is { } stationId
            && state.Stations.FirstOrDefault(candidate => candidate.Id == stationId) is { } station)
        {
            foreach (int platform in station.OccupiedPlatforms
                         .Where(pair => pair.Value == train.Id)
                         .Select(pair => pair.Key)
                         .ToList())
            {
                station.OccupiedPlatforms.Remove(platform);
            }
        }

        train.CurrentStationId = null;
        train.CurrentPlatformIndex = null;
        train.NeedsPlatformReacquisition = false;
    }

    private static bool Advance(GameState state, Company company, TrainService service, CompanyTrain train, TrainRoute route, double deltaSeconds)
    {
        switch (train.RunState)
        {
            case TrainRunState.Idle:
                return BeginPositioning(state, train, route);
            case TrainRunState.Stopped:
                // A train halted at a stop resumes there. A stop that was fully worked before the
                // halt is not worked twice.
                train.RunState = TrainRunState.LoadingUnloading;
                train.StateElapsedSeconds = 0;
                train.IsLoadingOrUnloading = true;
                AdvanceAtStop(state, company, service, train, route, 0d);
                return true;
            case TrainRunState.Problem:
                train.StateElapsedSeconds += deltaSeconds;
                if (train.StateElapsedSeconds < ProblemRetrySeconds)
                    return false;
                train.StateElapsedSeconds = 0;
                return train.PositioningStartLocation.HasValue
                    ? BeginPositioning(state, train, route)
                    : TryDepart(state, train, route);
            case TrainRunState.PositioningToRouteStart:
                return AdvancePositioning(state, company, service, train, route, deltaSeconds);
            case TrainRunState.LoadingUnloading:
                return AdvanceAtStop(state, company, service, train, route, deltaSeconds);
            case TrainRunState.Running:
                return AdvanceRunning(state, company, service, train, route, deltaSeconds);
            default:
                return false;
        }
    }

    private static bool BeginPositioning(GameState state, CompanyTrain train, TrainRoute route)
    {
        if (route.Stops.Count == 0)
            return SetProblem(train, "Route has no stops.");
        if (GetPositioningStartLocation(state, train) is not { } start)
        {
            // With nowhere to start from the train stays idle, and is tried again every tick.
            bool reported = train.ProblemMessage == "Company headquarters could not be found.";
            train.ProblemMessage = "Company headquarters could not be found.";
            return !reported;
        }

        // The start is kept even when the run cannot begin, so a retry positions from the same
        // place.
        train.PositioningStartLocation = start;
        if (train.Status == TrainStatus.Rusted)
            return SetProblem(train, $"{train.Name} is rusted and can no longer run.");

        TrainScheduleStop firstStop = route.Stops[0];
        double duration = 0d;
        if (start != firstStop.Location)
        {
            List<MapEdge>? path = TrackRouteFinder.FindPath(state, route.CompanyId, start, firstStop.Location);
            if (path is not { Count: > 0 })
                return SetProblem(train, $"Track construction is not complete to route start {firstStop.Name}.");
            duration = GetLegTravelSecondsForPath(state, train, path);
        }

        ReleasePlatform(state, train);
        train.PositioningViaLocation = null;
        train.PositioningViaArrivalSeconds = 0;
        train.PositioningDurationSeconds = duration;
        train.StateElapsedSeconds = 0;
        train.CurrentStopIndex = 0;
        train.CurrentLegIndex = 0;
        train.HasProcessedCurrentStop = false;
        train.IsLoadingOrUnloading = false;
        train.IsReturningForTraffic = false;
        train.IsManuallyReturningToPreviousStop = false;
        train.ProblemMessage = null;
        train.RunState = TrainRunState.PositioningToRouteStart;
        return true;
    }

    private static bool AdvancePositioning(GameState state, Company company, TrainService service, CompanyTrain train, TrainRoute route, double deltaSeconds)
    {
        double step = deltaSeconds * Math.Clamp(train.TrafficSpeedMultiplier, 0f, 1f);
        if (train.IsReturningForTraffic)
        {
            // Backing off along the positioning run ends at the start of the current stretch,
            // from where the run carries on forward.
            train.StateElapsedSeconds -= step;
            if (train.StateElapsedSeconds > 0d)
                return false;
            train.StateElapsedSeconds = 0;
            train.IsReturningForTraffic = false;
            train.IsManuallyReturningToPreviousStop = false;
            return true;
        }

        train.StateElapsedSeconds += step;
        if (train.PositioningViaLocation is { } via)
        {
            if (train.StateElapsedSeconds < train.PositioningViaArrivalSeconds)
                return false;

            // The via point is reached: the rest of the run starts there, with the time already
            // run past it carried over.
            double overrun = train.StateElapsedSeconds - train.PositioningViaArrivalSeconds;
            train.PositioningStartLocation = via;
            train.PositioningViaLocation = null;
            train.PositioningViaArrivalSeconds = 0;
            train.StateElapsedSeconds = 0;
            BeginPositioning(state, train, route);
            if (train.RunState != TrainRunState.PositioningToRouteStart)
                return true;
            train.StateElapsedSeconds = overrun;
        }

        if (train.StateElapsedSeconds < train.PositioningDurationSeconds)
            return false;

        // Arrival at the route start: the train now stands at stop 0, ready to depart on leg 0.
        train.PositioningStartLocation = null;
        train.PositioningViaLocation = null;
        train.PositioningViaArrivalSeconds = 0;
        train.PositioningDurationSeconds = 0;
        train.CurrentStopIndex = 0;
        train.CurrentLegIndex = 0;
        ArriveAtStop(train);
        AdvanceAtStop(state, company, service, train, route, 0d);
        return true;
    }

    private static bool AdvanceRunning(GameState state, Company company, TrainService service, CompanyTrain train, TrainRoute route, double deltaSeconds)
    {
        if (!TryGetCurrentLeg(route, train, out int legIndex, out TrainScheduleStop? from, out TrainScheduleStop? to))
            return SetProblem(train, "The route no longer has the leg this train was running.");

        TrainScheduleLeg leg = route.Legs[legIndex];
        int edgeCount = GetTrackEdgeCount(state, route.CompanyId, from.Location, to.Location);
        double duration = GetTravelSecondsForEdges(state, train, edgeCount);
        double step = deltaSeconds * Math.Clamp(train.TrafficSpeedMultiplier, 0f, 1f);

        if (train.IsReturningForTraffic)
        {
            train.StateElapsedSeconds = Math.Min(train.StateElapsedSeconds, duration) - step;
            if (train.StateElapsedSeconds > 0d)
                return false;

            // Back at the stop the leg started from; the same leg is departed on again.
            bool manual = train.IsManuallyReturningToPreviousStop;
            train.IsReturningForTraffic = false;
            train.IsManuallyReturningToPreviousStop = false;
            train.CurrentStopIndex = leg.FromStopIndex;
            ArriveAtStop(train);
            if (manual && service.IsStoppingAtNextStop)
            {
                FinishServiceAtStop(state, service, train, route);
                // The stop was worked before the train left it, so a restart only departs again.
                if (train.RunState == TrainRunState.Stopped)
                    train.HasProcessedCurrentStop = true;
                return true;
            }

            // The stop was worked before the train left it, so it only waits its turn to go again.
            train.HasProcessedCurrentStop = true;
            AdvanceAtStop(state, company, service, train, route, 0d);
            return true;
        }

        train.StateElapsedSeconds += step;
        if (train.StateElapsedSeconds < duration)
            return false;

        AddTravelledDistance(train, edgeCount);
        train.CurrentStopIndex = leg.ToStopIndex;
        train.CurrentLegIndex = FindNextLegIndex(route, legIndex, leg.ToStopIndex);
        ArriveAtStop(train);
        AdvanceAtStop(state, company, service, train, route, 0d);
        return true;
    }

    private static bool AdvanceAtStop(GameState state, Company company, TrainService service, CompanyTrain train, TrainRoute route, double deltaSeconds)
    {
        TrainScheduleStop? stop = GetStop(route, train.CurrentStopIndex);
        if (stop is null)
            return SetProblem(train, "The train's stop is no longer on the route.");

        // A junction is only a waypoint: nothing is worked there and the train runs straight on.
        if (stop.Kind == TrainScheduleStopKind.TrackJunction)
        {
            if (service.IsStoppingAtNextStop)
            {
                FinishServiceAtStop(state, service, train, route);
                return true;
            }

            return TryDepart(state, train, route);
        }

        Station? station = state.GetStationAt(stop.Location);
        if (station is not null && !TryHoldPlatform(state, train, station))
        {
            train.TrafficSpeedMultiplier = 0f;
            train.TrafficMessage = $"Waiting for a free platform at {station.Name}";
            return false;
        }

        bool changed = false;
        if (!train.HasProcessedCurrentStop)
        {
            if (station is not null)
                RecordStationVisit(state, company, service, train, route, station);

            if (service.IsStoppingAtNextStop)
            {
                // A retiring train delivers what it carries but takes on nothing new.
                ProcessStop(state, company, service, train, route, stop, keepRejectedCargo: true, loadCargo: false);
                FinishServiceAtStop(state, service, train, route);
                return true;
            }

            StopVisitResult result = ProcessStop(state, company, service, train, route, stop, keepRejectedCargo: false, loadCargo: true);
            if (result.RejectedCargo.Count > 0)
            {
                StopForRejectedCargo(state, service, train, stop, result.RejectedCargo);
                return true;
            }

            train.HasProcessedCurrentStop = true;
            train.StateElapsedSeconds = 0;
            changed = true;
        }

        train.IsLoadingOrUnloading = true;
        train.StateElapsedSeconds += deltaSeconds;
        double transferSeconds = GetTransferSeconds(state, company, station);
        if (train.StateElapsedSeconds < transferSeconds)
            return changed;

        TrainDepartureRule rule = service.GetDepartureRule(Math.Clamp(train.CurrentLegIndex, 0, Math.Max(0, route.Legs.Count - 1)));
        if (!IsDepartureConditionMet(train, service, rule)
            && train.StateElapsedSeconds < transferSeconds + Math.Max(0d, rule.MaxLoadingWaitSeconds))
        {
            // While waiting for a fuller train, loading is tried again as supply comes in.
            StopContext context = new(state, company, service, train, route, stop);
            changed |= LoadAtStop(context) > 0;
            FlushMoneyMarkers(context);
            return changed;
        }

        return TryDepart(state, train, route) || changed;
    }

    private static bool TryDepart(GameState state, CompanyTrain train, TrainRoute route)
    {
        if (train.Status == TrainStatus.Rusted)
            return SetProblem(train, $"{train.Name} is rusted and can no longer run.");

        TrainRouteValidationResult validation = TrainRouteValidationService.ValidateNextLeg(state, train, route);
        if (!validation.CanReachNextDestination)
        {
            ReleasePlatform(state, train);
            return SetProblem(train, validation.Message);
        }

        ReleasePlatform(state, train);
        train.CurrentLegIndex = Math.Clamp(train.CurrentLegIndex, 0, route.Legs.Count - 1);
        train.CurrentStopIndex = route.Legs[train.CurrentLegIndex].FromStopIndex;
        train.RunState = TrainRunState.Running;
        train.StateElapsedSeconds = 0;
        train.IsLoadingOrUnloading = false;
        train.HasProcessedCurrentStop = false;
        train.PositioningStartLocation = null;
        train.ProblemMessage = null;
        return true;
    }

    private static void ArriveAtStop(CompanyTrain train)
    {
        train.RunState = TrainRunState.LoadingUnloading;
        train.StateElapsedSeconds = 0;
        train.HasProcessedCurrentStop = false;
        train.IsLoadingOrUnloading = true;
    }

    /// <summary>
    /// A service told to stop at its next stop ends here: a deleted route lets the train go, and
    /// any other service is stopped with the train waiting at this stop.
    /// </summary>
    private static void FinishServiceAtStop(GameState state, TrainService service, CompanyTrain train, TrainRoute route)
    {
        train.HasProcessedCurrentStop = false;
        if (route.IsPendingDeletion)
            CompleteRouteDeletionAtStop(state, service, train, route);
        else
            StopServiceAtCurrentStop(state, service, train);
    }

    private static void StopForRejectedCargo(GameState state, TrainService service, CompanyTrain train, TrainScheduleStop stop, IReadOnlyList<string> rejected)
    {
        train.LastLoadWarning = $"No buyer at {stop.Name} for {string.Join(", ", rejected)}. The service has stopped with the cargo aboard.";
        StopServiceAtCurrentStop(state, service, train);
        // The stop is worked again from the start when the service resumes.
        train.HasProcessedCurrentStop = false;
    }

    private static bool SetProblem(CompanyTrain train, string message)
    {
        bool changed = train.RunState != TrainRunState.Problem || train.ProblemMessage != message;
        if (train.RunState != TrainRunState.Problem)
            train.StateElapsedSeconds = 0;
        train.RunState = TrainRunState.Problem;
        train.ProblemMessage = message;
        train.IsLoadingOrUnloading = false;
        return changed;
    }

    private static void ResetToIdle(CompanyTrain train)
    {
        train.RunState = TrainRunState.Idle;
        train.StateElapsedSeconds = 0;
        train.CurrentLegIndex = 0;
        train.CurrentStopIndex = 0;
        train.IsLoadingOrUnloading = false;
        train.HasProcessedCurrentStop = false;
        train.PositioningStartLocation = null;
        train.PositioningViaLocation = null;
        train.PositioningViaArrivalSeconds = 0;
        train.PositioningDurationSeconds = 0;
        train.IsReturningForTraffic = false;
        train.IsManuallyReturningToPreviousStop = false;
        train.TrafficMessage = null;
        train.TrafficSpeedMultiplier = 1f;
    }

    private static bool IsDepartureConditionMet(CompanyTrain train, TrainService service, TrainDepartureRule rule)
    {
        if (rule.DeparturePolicy == ServiceDeparturePolicy.DepartAfterLoading)
            return true;

        // Only carriages told to load on this leg count towards how full the train is.
        Dictionary<Guid, CarriageLegOrder> orders = GetLegOrders(service, train.CurrentLegIndex);
        List<TrainCarriage> loading = train.Carriages
            .Where(carriage => orders.TryGetValue(carriage.Id, out CarriageLegOrder? order)
                && order.Order is CarriageOrder.Load or CarriageOrder.UnloadAndLoad
                && order.LoadType is { } loadType
                && loadType is not (CarriageLoadType.SpecialCargo or CarriageLoadType.SpecialPassengers))
            .ToList();
        int capacity = loading.Sum(carriage => Math.Max(0, carriage.Capacity));
        if (capacity <= 0)
            return true;

        int loaded = loading.Sum(carriage => Math.Min(carriage.Capacity,
            train.LoadsByCarriageId.GetValueOrDefault(carriage.Id) is { IsEmpty: false } load ? load.Quantity : 0));
        return rule.DeparturePolicy switch
        {
            ServiceDeparturePolicy.WaitForAnyLoad => loaded > 0,
            ServiceDeparturePolicy.WaitUntilHalfLoaded => loaded * 2 >= capacity,
            ServiceDeparturePolicy.WaitUntilFull => loaded >= capacity,
            _ => true
        };
    }

    private static double GetTransferSeconds(GameState state, Company company, Station? station)
    {
        double seconds = station?.TransferSeconds ?? StationRules.NoStationTransferSeconds;
        // Faster loading modifiers shorten the stop; a multiplier of zero is treated as no change.
        decimal loadingSpeed = state.GetLegacyMultiplier(company, LegacyModifierKind.LoadingSpeed);
        return loadingSpeed > 0m ? seconds / (double)loadingSpeed : seconds;
    }

    private static StopVisitResult ProcessStop(
        GameState state,
        Company company,
        TrainService service,
        CompanyTrain train,
        TrainRoute route,
        TrainScheduleStop stop,
        bool keepRejectedCargo,
        bool loadCargo)
    {
        StopContext context = new(state, company, service, train, route, stop);
        if (!train.HasCargoBuyerWarning)
            train.LastLoadWarning = null;

        List<(CarriageLoadState Load, CarriageLegOrder Order)> unloading = [];
        Dictionary<Guid, CarriageLegOrder> orders = GetLegOrders(service, train.CurrentLegIndex);
        foreach (TrainCarriage carriage in train.Carriages)
        {
            if (orders.TryGetValue(carriage.Id, out CarriageLegOrder? order)
                && order.Order is CarriageOrder.Unload or CarriageOrder.UnloadAndLoad
                && train.LoadsByCarriageId.TryGetValue(carriage.Id, out CarriageLoadState? load)
                && !load.IsEmpty)
            {
                unloading.Add((load, order));
            }
        }

        // Cargo that nobody here takes at all stops the service before anything is sold,
        // stored or dumped, unless the train was told to carry such cargo on.
        if (!keepRejectedCargo)
        {
            List<string> rejected = unloading
                .Where(item => !HasBuyer(context, item.Load))
                .GroupBy(item => item.Load.LoadType!.Value)
                .Select(group => $"{group.Sum(item => item.Load.Quantity)} {group.Key}")
                .ToList();
            if (rejected.Count > 0)
                return new StopVisitResult(rejected);
        }

        foreach ((CarriageLoadState load, CarriageLegOrder order) in unloading)
            UnloadCarriage(context, load, order);

        // Requests drop off and board their special passengers and freight on the same visit.
        RailwayRequestService.ProcessTrainStop(state, service, train, route, stop);
        if (loadCargo)
            LoadAtStop(context);

        FlushMoneyMarkers(context);
        return new StopVisitResult([]);
    }

    private static Dictionary<Guid, CarriageLegOrder> GetLegOrders(TrainService service, int legIndex) =>
        service.OrdersByLegIndex.GetValueOrDefault(legIndex) ?? [];

    private static void UnloadCarriage(StopContext context, CarriageLoadState load, CarriageLegOrder order)
    {
        CarriageLoadType loadType = load.LoadType!.Value;
        if (loadType == CarriageLoadType.Passenger)
        {
            UnloadPassengers(context, load, order);
            return;
        }

        // Special loads belong to railway requests and leave with them; mail has no buyer model.
        if (!TryGetResource(loadType, out ResourceType resource))
            return;

        // Cargo with no buyer here stays aboard; cargo the buyers could only partly take is kept or
        // dumped as the order says.
        if (!HasBuyer(context, load))
            return;

        int quantity = load.Quantity;
        int accepted = load.OwnershipType == CargoOwnershipType.Contract
            ? DeliverContractCargo(context, load, quantity)
            : DeliverCompanyCargo(context, resource, quantity);
        int remaining = quantity - accepted;
        int removed = accepted;
        if (remaining > 0 && !order.KeepExcessCargo)
        {
            if (load.OwnershipType == CargoOwnershipType.CompanyOwned)
                DisposeExcessCargo(context, remaining);
            removed += remaining;
        }

        RemoveFromLoad(load, removed);
    }

    /// <summary>
    /// Whether anyone at the stop takes this load at all, even if not right now: haulage cargo is
    /// taken at its contract's destination, and company freight by the company's own warehouse, a
    /// works using it as an input, a town that demands it, a contract still needing it there, or
    /// the headquarters yard. Passengers, mail and special loads are never refused.
    /// </summary>
    private static bool HasBuyer(StopContext context, CarriageLoadState load)
    {
        if (load.LoadType is not { } loadType || !TryGetResource(loadType, out ResourceType resource))
            return true;

        GameState state = context.State;
        Guid companyId = context.Company.Id;
        if (load.OwnershipType == CargoOwnershipType.Contract)
        {
            return context.City is { } destination && load.ContractId is { } contractId
                && state.PublicContracts.Any(contract => contract.Id == contractId
                    && contract.IsAuctionHaulage
                    && contract.SecuredCompanyId == companyId
                    && contract.DestinationCityId == destination.Id
                    && contract.IsActiveAt(state.CurrentYear, state.CurrentMonth));
        }

        return context.Stop.Kind switch
        {
            TrainScheduleStopKind.Warehouse => context.Warehouse is not null && Warehouse.CanStore(resource),
            TrainScheduleStopKind.Factory => context.Factory is { } factory
                && FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear)
                && factory.Accepts(resource) && factory.IsImportEnabled(companyId),
            _ => context.City is { } city
                && (context.IsHeadquarters
                    || city.GetDemandRate(resource) > 0
                    || state.GetContractAcceptableQuantity(context.Company, city, resource) > 0
                    || GetOpenFactoriesAt(state, city.Location).Any(candidate => candidate.Accepts(resource) && candidate.IsImportEnabled(companyId)))
        };
    }

    private static int DeliverContractCargo(StopContext context, CarriageLoadState load, int quantity)
    {
        // Haulage cargo belongs to its contract and is only taken at that contract's destination.
        if (context.City is not { } city || load.ContractId is not { } contractId)
            return 0;
        GameState state = context.State;
        int delivered = state.RecordAuctionHaulageDelivery(context.Company, contractId, city, quantity);
        if (delivered > 0)
            context.Service.LastDeliveryYear = state.CurrentYear;
        return delivered;
    }

    private static int DeliverCompanyCargo(StopContext context, ResourceType resource, int quantity)
    {
        GameState state = context.State;
        Guid companyId = context.Company.Id;
        int accepted = 0;
        switch (context.Stop.Kind)
        {
            case TrainScheduleStopKind.Warehouse:
                if (context.Warehouse is { } warehouse)
                    accepted = warehouse.Store(resource, quantity);
                break;

            case TrainScheduleStopKind.Factory:
                if (context.Factory is { } factory)
                {
                    accepted = factory.Deliver(companyId, resource, quantity);
                    state.RecordScenarioDelivery(companyId, resource, accepted);
                }
                break;

            default:
                if (context.City is not { } city)
                    break;

                // Works in the city take their inputs first, then the market buys what it
                // demands, and the headquarters yard stores whatever is left; elsewhere a contract
                // takes what it still needs beyond that.
                foreach (Factory cityFactory in GetOpenFactoriesAt(state, city.Location)
                             .Where(candidate => candidate.Accepts(resource) && candidate.IsImportEnabled(companyId)))
                {
                    accepted += cityFactory.Deliver(companyId, resource, quantity - accepted);
                }

                if (city.GetDemandRate(resource) > 0)
                {
                    decimal price = state.CargoMarket.GetConsumerBidPrice(city, resource);
                    int sold = city.TakeDemand(resource, quantity - accepted);
                    if (sold > 0)
                    {
                        SellToMarket(context, city, resource, sold, price);
                        accepted += sold;
                    }
                }

                if (context.IsHeadquarters)
                    accepted += AuctionHouseService.StoreHeadquartersFreight(state, companyId, resource, quantity - accepted);
                else
                    accepted += Math.Clamp(state.GetContractAcceptableQuantity(context.Company, city, resource) - accepted, 0, quantity - accepted);

                if (accepted > 0)
                    state.RecordContractDelivery(context.Company, city, resource, accepted);
                break;
        }

        if (accepted > 0)
            context.Service.LastDeliveryYear = state.CurrentYear;
        return accepted;
    }

    private static void SellToMarket(StopContext context, City city, ResourceType resource, int sold, decimal unitPrice)
    {
        GameState state = context.State;
        decimal value = Math.Round(sold * unitPrice * state.GetLegacyRevenueMultiplier(context.Company, resource, city),
            2, MidpointRounding.AwayFromZero);
        state.CargoMarket.RecordConsumerSale(city, resource, sold);
        if (city.Role == EconomicRole.Port)
            PortInvestmentService.RecordFreightSale(state, city, resource, sold, value);
        ScenarioProductionRace.RecordDelivery(state, context.Company, city, resource, sold);
        if (value <= 0m || context.Service.SuppressRevenue)
            return;

        context.Company.ReceiveCommoditySale(value);
        BookRevenue(context.Train, context.Service, context.Route, value);
        context.Revenue += value;
    }

    private static void DisposeExcessCargo(StopContext context, int quantity)
    {
        decimal value = quantity * EconomyRules.CargoExcessDisposalPrice;
        if (value <= 0m || context.Service.SuppressRevenue)
            return;

        context.Company.ReceiveCommoditySale(value);
        BookRevenue(context.Train, context.Service, context.Route, value);
        context.Revenue += value;
    }

    private static void UnloadPassengers(StopContext context, CarriageLoadState load, CarriageLegOrder order)
    {
        if (context.City is not { } city)
            return;

        // Travellers back in their own town step off without a fare.
        if (load.PassengerOrigins.Remove(city.Id, out PassengerOriginLoad? home))
            load.Quantity = Math.Max(0, load.Quantity - home.Quantity);

        List<PassengerGroup> groups = GetPassengerGroups(load);
        int travellers = groups.Sum(group => group.Quantity);
        int alighting = travellers <= 0 ? 0 : city.TakePassengerDemand(travellers);
        int removed = 0;
        decimal fares = 0m;
        foreach (PassengerGroup group in groups)
        {
            int leaving = Math.Min(group.Quantity, alighting - removed);
            for (int passenger = 0; passenger < leaving; passenger++)
            {
                fares += PassengerFarePerEdge * (decimal)Math.Max(0d, group.Distance) * GetFareTierRatio(context.PaidPassengers++);
            }

            RemovePassengers(load, group.OriginId, leaving);
            removed += leaving;
        }

        if (removed > 0)
        {
            context.State.RecordContractDelivery(context.Company, city, ResourceType.Passengers, removed);
            context.Service.LastDeliveryYear = context.State.CurrentYear;
            decimal revenue = Math.Round(fares * context.State.GetLegacyRevenueMultiplier(context.Company, ResourceType.Passengers, city),
                2, MidpointRounding.AwayFromZero);
            if (revenue > 0m && !context.Service.SuppressRevenue)
            {
                context.Company.ReceiveOperatingRevenue(revenue);
                BookRevenue(context.Train, context.Service, context.Route, revenue);
                context.Revenue += revenue;
            }
        }

        // Travellers the town cannot take either ride on or leave unpaid, as the order says.
        if (!order.KeepExcessCargo)
        {
            load.Clear();
            return;
        }

        if (load.Quantity <= 0)
            load.Clear();
    }

    /// <summary>
    /// The first passengers of a stop pay full fare, the next ones a reduced fare, and the rest
    /// the bulk fare.
    /// </summary>
    private static decimal GetFareTierRatio(int passengerIndex) =>
        passengerIndex < EconomyRules.PassengerFullFareUnits
            ? 1m
            : passengerIndex < EconomyRules.PassengerFullFareUnits + EconomyRules.PassengerReducedFareUnits
                ? EconomyRules.PassengerReducedFareRatio
                : EconomyRules.PassengerBulkFareRatio;

    private static List<PassengerGroup> GetPassengerGroups(CarriageLoadState load)
    {
        List<PassengerGroup> groups = load.PassengerOrigins
            .Where(pair => pair.Value.Quantity > 0)
            .Select(pair => new PassengerGroup(pair.Key, pair.Value.Quantity, pair.Value.DistanceTravelled))
            .ToList();
        // Passengers with no recorded origin travel the carriage's average distance.
        int unknown = load.Quantity - groups.Sum(group => group.Quantity);
        if (unknown > 0)
            groups.Add(new PassengerGroup(null, unknown, load.AverageDistanceTravelled));
        return groups;
    }

    private static void RemovePassengers(CarriageLoadState load, Guid? originId, int quantity)
    {
        if (quantity <= 0)
            return;

        if (originId is { } id && load.PassengerOrigins.TryGetValue(id, out PassengerOriginLoad? origin))
        {
            origin.Quantity -= quantity;
            if (origin.Quantity <= 0)
                load.PassengerOrigins.Remove(id);
        }

        load.Quantity = Math.Max(0, load.Quantity - quantity);
    }

    private static int LoadAtStop(StopContext context)
    {
        int loaded = 0;
        Dictionary<Guid, CarriageLegOrder> orders = GetLegOrders(context.Service, context.Train.CurrentLegIndex);
        foreach (TrainCarriage carriage in context.Train.Carriages)
        {
            if (orders.TryGetValue(carriage.Id, out CarriageLegOrder? order))
                loaded += LoadCarriage(context, carriage, order);
        }

        return loaded;
    }

    private static int LoadCarriage(StopContext context, TrainCarriage carriage, CarriageLegOrder order)
    {
        if (order.Order is not (CarriageOrder.Load or CarriageOrder.UnloadAndLoad)
            || order.LoadType is not { } loadType
            || !TrainLoadoutService.CanAssignLoad(carriage, loadType))
        {
            return 0;
        }

        // Special loads are boarded by their railway requests, not from the market.
        if (loadType is CarriageLoadType.SpecialCargo or CarriageLoadType.SpecialPassengers)
            return 0;

        CarriageLoadState load = GetOrCreateLoad(context.Train, carriage);
        if (!load.IsEmpty && load.LoadType != loadType)
            return 0;
        int free = carriage.Capacity - Math.Max(0, load.IsEmpty ? 0 : load.Quantity);
        if (free <= 0)
            return 0;

        if (loadType == CarriageLoadType.Passenger)
            return LoadPassengers(context, load, free);
        return TryGetResource(loadType, out ResourceType resource)
            ? LoadFreight(context, load, loadType, resource, free, order.LimitPurchasesToNextStopCapacity)
            : 0;
    }

    private static int LoadPassengers(StopContext context, CarriageLoadState load, int free)
    {
        if (context.City is not { } city)
            return 0;

        int taken = city.TakePassengerSupply(free);
        if (taken <= 0)
            return 0;

        if (load.IsEmpty)
            StartLoad(context, load, CarriageLoadType.Passenger, CargoOwnershipType.CompanyOwned, null, city.Id);
        if (!load.PassengerOrigins.TryGetValue(city.Id, out PassengerOriginLoad? origin))
        {
            origin = new PassengerOriginLoad();
            load.PassengerOrigins[city.Id] = origin;
        }

        // New travellers have gone nowhere yet, so they pull the group's distance down.
        origin.DistanceTravelled = origin.DistanceTravelled * origin.Quantity / (origin.Quantity + taken);
        origin.Quantity += taken;
        AddToLoad(load, taken, 0m);
        return taken;
    }

    private static int LoadFreight(StopContext context, CarriageLoadState load, CarriageLoadType loadType, ResourceType resource, int free, bool limitPurchases)
    {
        GameState state = context.State;
        Guid companyId = context.Company.Id;
        int loaded = 0;

        // Auction haulage cargo rides only towards its contract's destination and never shares a
        // carriage with company freight or another contract's cargo.
        if (context.City is { } haulageOrigin && context.NextStopCity is { } haulageDestination
            && (load.IsEmpty || load.OwnershipType == CargoOwnershipType.Contract))
        {
            // The carriage fills from the soonest-expiring contract only.
            PublicContract? contract = state.PublicContracts
                .Where(contract => contract.IsAuctionHaulage
                    && contract.SecuredCompanyId == companyId
                    && contract.OriginCityId == haulageOrigin.Id
                    && contract.DestinationCityId == haulageDestination.Id
                    && contract.Resource == resource
                    && contract.HaulageCargoRemaining > 0
                    && contract.IsActiveAt(state.CurrentYear, state.CurrentMonth)
                    && (load.IsEmpty || load.ContractId == contract.Id))
                .OrderBy(contract => contract.ExpiresYear)
                .ThenBy(contract => contract.ExpiresMonth)
                .FirstOrDefault();
            if (contract is not null
                && state.TakeAuctionHaulageCargo(companyId, haulageOrigin.Id, resource, free, contract.Id) is { Quantity: > 0 } transfer)
            {
                if (load.IsEmpty)
                    StartLoad(context, load, loadType, CargoOwnershipType.Contract, transfer.ContractId, haulageOrigin.Id);
                AddToLoad(load, transfer.Quantity, 0m);
                loaded = transfer.Quantity;
            }

            if (loaded > 0 || load.OwnershipType == CargoOwnershipType.Contract && !load.IsEmpty)
                return loaded;
        }

        if (!load.IsEmpty && load.OwnershipType != CargoOwnershipType.CompanyOwned)
            return loaded;

        switch (context.Stop.Kind)
        {
            case TrainScheduleStopKind.Warehouse:
                if (context.Warehouse is { } warehouse)
                    loaded += CollectOwnedStock(context, load, loadType, warehouse.Id, warehouse.Take(resource, free - loaded));
                break;

            case TrainScheduleStopKind.Factory:
                if (context.Factory is { } factory && FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear))
                    loaded += TakeFactoryOutput(context, load, loadType, resource, factory, free - loaded, limitPurchases);
                break;

            default:
                if (context.City is not { } city)
                    break;
                foreach (Factory cityFactory in GetOpenFactoriesAt(state, city.Location))
                {
                    if (loaded >= free)
                        break;
                    loaded += TakeFactoryOutput(context, load, loadType, resource, cityFactory, free - loaded, limitPurchases);
                }

                if (loaded < free && context.IsHeadquarters)
                {
                    int stock = AuctionHouseService.TakeHeadquartersFreight(state, companyId, resource, free - loaded);
                    loaded += CollectOwnedStock(context, load, loadType, city.Id, stock);
                }

                if (loaded < free && city.GetSupplyRate(resource) > 0)
                {
                    decimal price = state.CargoMarket.GetProducerAskPrice(city, resource);
                    int wanted = LimitPurchase(context, resource, price, free - loaded, limitPurchases);
                    int bought = city.TakeSupply(resource, wanted);
                    if (bought > 0)
                    {
                        state.CargoMarket.RecordProducerPurchase(city, resource, bought);
                        decimal cost = PayForCargo(context, resource, bought, price);
                        if (load.IsEmpty)
                            StartLoad(context, load, loadType, CargoOwnershipType.CompanyOwned, null, city.Id);
                        AddToLoad(load, bought, cost);
                        loaded += bought;
                    }
                }
                break;
        }

        return loaded;
    }

    private static int TakeFactoryOutput(StopContext context, CarriageLoadState load, CarriageLoadType loadType, ResourceType resource, Factory factory, int wanted, bool limitPurchases)
    {
        if (wanted <= 0 || factory.OutputResource != resource)
            return 0;

        GameState state = context.State;
        Company company = context.Company;
        int taken;
        decimal cost;
        if (factory.Kind == FactoryKind.Producer)
        {
            // A producer sells at the ask of its market town, priced for its own supply rate.
            bool companyService = FactoryInvestmentService.UsesCompanyService(state, factory);
            int supplyRate = companyService
                ? FactoryInvestmentService.GetCompanyProducerSupplyRate(state, factory, company.Id)
                : factory.ProducerSupplyRate;
            City? marketCity = FactoryInvestmentService.GetProducerMarketCity(state.World, factory);
            decimal price = marketCity is null
                ? state.CargoMarket.GetUnitPrice(resource)
                : state.CargoMarket.GetProducerAskPrice(marketCity, resource, supplyRate);
            int affordable = LimitPurchase(context, resource, price, wanted, limitPurchases);
            taken = companyService
                ? factory.TakeCompanyProducerSupply(company.Id, affordable)
                : factory.TakeProducerSupply(affordable);
            if (taken <= 0)
                return 0;
            if (marketCity is not null)
                state.CargoMarket.RecordProducerPurchase(marketCity, resource, taken, factory.GetProducerSupplyCapacity());
            cost = PayForCargo(context, resource, taken, price);
            FactoryInvestmentService.RecordProducerSale(state, factory, taken, cost);
        }
        else
        {
            // A works' output already belongs to the company; only the site royalty is paid.
            int affordable = FactoryInvestmentService.GetAffordableOutputUnits(state, company, factory,
                LimitPurchase(context, resource, 0m, wanted, limitPurchases));
            // The royalty is rounded to the cent when charged, which may round above the per-unit
            // estimate; one unit fewer is taken while the rounded fee would overdraw the treasury.
            if (FactoryInvestmentService.Get(state, factory.Id) is { Status: FactoryFundingStatus.Open, RoyaltyRate: > 0m } investment)
            {
                decimal unitFee = state.CargoMarket.GetUnitPrice(factory.OutputResource) * investment.RoyaltyRate;
                while (affordable > 0 && Math.Round(unitFee * affordable, 2, MidpointRounding.AwayFromZero) > company.Treasury)
                    affordable--;
            }

            taken = factory.TakeOutput(company.Id, affordable);
            if (taken <= 0)
                return 0;
            context.ConsumePurchaseBudget(resource, taken);
            cost = FactoryInvestmentService.ChargeRoyalty(state, company, factory, taken);
            if (cost > 0m)
                BookCargoPurchase(context, cost);
        }

        if (load.IsEmpty)
            StartLoad(context, load, loadType, CargoOwnershipType.CompanyOwned, null, factory.Id);
        AddToLoad(load, taken, cost);
        return taken;
    }

    private static int CollectOwnedStock(StopContext context, CarriageLoadState load, CarriageLoadType loadType, Guid siteId, int quantity)
    {
        if (quantity <= 0)
            return 0;
        if (load.IsEmpty)
            StartLoad(context, load, loadType, CargoOwnershipType.CompanyOwned, null, siteId);
        AddToLoad(load, quantity, 0m);
        return quantity;
    }

    /// <summary>
    /// Caps a purchase by what the treasury can pay and, when the order asks for it, by what the
    /// next stop can still take after the company freight of that kind already aboard.
    /// </summary>
    private static int LimitPurchase(StopContext context, ResourceType resource, decimal unitPrice, int wanted, bool limitToNextStop)
    {
        int units = Math.Max(0, wanted);
        if (limitToNextStop)
            units = Math.Min(units, context.GetPurchaseBudget(resource));
        if (unitPrice > 0m)
        {
            int affordable = context.Company.Treasury <= 0m ? 0 : (int)Math.Floor(context.Company.Treasury / unitPrice);
            if (affordable < units && affordable <= 0)
                context.Train.LastLoadWarning ??= $"{context.Company.Name} could not afford {resource} at {context.Stop.Name}.";
            units = Math.Min(units, affordable);
        }

        return units;
    }

    private static decimal PayForCargo(StopContext context, ResourceType resource, int quantity, decimal unitPrice)
    {
        decimal cost = Math.Round(quantity * unitPrice, 2, MidpointRounding.AwayFromZero);
        context.ConsumePurchaseBudget(resource, quantity);
        if (cost <= 0m)
            return 0m;

        context.Company.PurchaseCargo(cost);
        BookCargoPurchase(context, cost);
        return cost;
    }

    private static void BookCargoPurchase(StopContext context, decimal cost)
    {
        context.Train.LifetimeCargoPurchaseCosts += cost;
        context.Service.LifetimeCargoPurchaseCosts += cost;
        context.Route.LifetimeCargoPurchaseCosts += cost;
        context.PurchaseCost += cost;
    }

    private static void BookRevenue(CompanyTrain train, TrainService? service, TrainRoute? route, decimal amount)
    {
        train.LifetimeRevenue += amount;
        if (service is not null)
            service.LifetimeRevenue += amount;
        if (route is not null)
            route.LifetimeRevenue += amount;
    }

    /// <summary>
    /// Charges the company an operating cost and books what it recorded, after its operating cost
    /// modifiers, to the train, the service and the route, if there is one.
    /// </summary>
    private static void BookOperatingCost(Company company, CompanyTrain train, TrainService service, TrainRoute? route, decimal cost)
    {
        decimal before = company.OperatingCosts;
        company.RecordOperatingCost(cost);
        decimal recorded = company.OperatingCosts - before;
        train.LifetimeOperatingCosts += recorded;
        service.LifetimeOperatingCosts += recorded;
        if (route is not null)
            route.LifetimeOperatingCosts += recorded;
    }

    private static void FlushMoneyMarkers(StopContext context)
    {
        HexCoordinate location = context.Stop.Location;
        if (context.Revenue > 0m)
            context.State.PendingMoneyMarkers.Add(new MoneyMarker(context.Company.Id, location, context.Revenue, MoneyMarkerKind.TrainRevenue));
        if (context.PurchaseCost > 0m)
            context.State.PendingMoneyMarkers.Add(new MoneyMarker(context.Company.Id, location, -context.PurchaseCost, MoneyMarkerKind.CargoPurchase));
        context.Revenue = 0m;
        context.PurchaseCost = 0m;
    }

    private static CarriageLoadState GetOrCreateLoad(CompanyTrain train, TrainCarriage carriage)
    {
        if (!train.LoadsByCarriageId.TryGetValue(carriage.Id, out CarriageLoadState? load))
        {
            load = new CarriageLoadState { CarriageId = carriage.Id };
            train.LoadsByCarriageId[carriage.Id] = load;
        }

        return load;
    }

    private static void StartLoad(StopContext context, CarriageLoadState load, CarriageLoadType loadType, CargoOwnershipType ownership, Guid? contractId, Guid? originSiteId)
    {
        load.Clear();
        load.LoadType = loadType;
        load.OwnershipType = ownership;
        load.OwnerCompanyId = context.Company.Id;
        load.ContractId = contractId;
        load.OriginSiteId = originSiteId;
    }

    private static void AddToLoad(CarriageLoadState load, int quantity, decimal cost)
    {
        if (quantity <= 0)
            return;
        int before = Math.Max(0, load.Quantity);
        // Fresh units have travelled nowhere, so the carriage average is weighted down by them.
        load.AverageDistanceTravelled = before + quantity <= 0 ? 0d : load.AverageDistanceTravelled * before / (before + quantity);
        load.Quantity = before + quantity;
        load.AcquisitionCost += cost;
    }

    private static void RemoveFromLoad(CarriageLoadState load, int quantity)
    {
        if (quantity <= 0)
            return;
        if (quantity >= load.Quantity)
        {
            load.Clear();
            return;
        }

        // The cost of what remains is kept in proportion, so it still matches the units aboard.
        load.AcquisitionCost = Math.Round(load.AcquisitionCost * (load.Quantity - quantity) / load.Quantity, 2, MidpointRounding.AwayFromZero);
        load.Quantity -= quantity;
    }

    private static void AddTravelledDistance(CompanyTrain train, int edges)
    {
        if (edges <= 0)
            return;
        foreach (CarriageLoadState load in train.LoadsByCarriageId.Values.Where(load => !load.IsEmpty))
        {
            load.AverageDistanceTravelled += edges;
            foreach (PassengerOriginLoad origin in load.PassengerOrigins.Values)
                origin.DistanceTravelled += edges;
        }
    }

    private static void RecordStationVisit(GameState state, Company company, TrainService service, CompanyTrain train, TrainRoute route, Station station)
    {
        station.LifetimeVisitors++;
        if (station.OwnerCompanyId == company.Id)
            return;

        // A visiting railway pays the owner the visit fee.
        decimal fee = StationRules.VisitFee;
        BookOperatingCost(company, train, service, route, fee);
        if (state.Companies.FirstOrDefault(candidate => candidate.Id == station.OwnerCompanyId) is { } owner)
        {
            owner.ReceiveOperatingRevenue(fee);
            station.LifetimeFeeIncome += fee;
            state.PendingStationFeeNotifications.Add(new StationFeePayment(station.Id, station.Location, owner.Id, company.Id, fee));
            state.PendingMoneyMarkers.Add(new MoneyMarker(owner.Id, station.Location, fee, MoneyMarkerKind.StationFee));
        }
    }

    /// <summary>
    /// Keeps or takes a platform for the train: the owner's trains try the owner's reserved
    /// platform first, and every train may use the shared platforms, nearest the centre first.
    /// </summary>
    private static bool TryHoldPlatform(GameState state, CompanyTrain train, Station station)
    {
        if (!train.NeedsPlatformReacquisition
            && train.CurrentStationId == station.Id
            && train.CurrentPlatformIndex is { } held
            && station.OccupiedPlatforms.TryGetValue(held, out Guid occupant)
            && occupant == train.Id)
        {
            return true;
        }

        ReleasePlatform(state, train);
        IEnumerable<int> candidates = StationRules.GetSharedPlatformsCentreFirst(station.PlatformCount);
        if (station.OwnerCompanyId == train.CompanyId)
            candidates = candidates.Prepend(StationRules.GetOwnerReservedPlatformIndex(station.PlatformCount));
        foreach (int platform in candidates)
        {
            if (station.OccupiedPlatforms.TryGetValue(platform, out Guid holder) && holder != train.Id)
                continue;
            station.OccupiedPlatforms[platform] = train.Id;
            train.CurrentStationId = station.Id;
            train.CurrentPlatformIndex = platform;
            return true;
        }

        return false;
    }

    private static void ReleaseStalePlatforms(GameState state, IReadOnlyDictionary<Guid, CompanyTrain> trainsById)
    {
        // A platform is free again once its train is gone or no longer stands at that station.
        foreach (Station station in state.Stations)
        {
            foreach (int platform in station.OccupiedPlatforms
                         .Where(pair => !trainsById.TryGetValue(pair.Value, out CompanyTrain? train) || train.CurrentStationId != station.Id)
                         .Select(pair => pair.Key)
                         .ToList())
            {
                station.OccupiedPlatforms.Remove(platform);
            }
        }
    }

    private static void ChargeRunningMaintenance(GameState state, double deltaSeconds)
    {
        // Trains with a service pay their full upkeep as time passes; parked trains pay their
        // reduced share in the yearly revenue cycle instead.
        Dictionary<Guid, TrainService> servicesById = state.TrainServices
            .GroupBy(service => service.Id)
            .ToDictionary(group => group.Key, group => group.First());
        foreach (CompanyTrain train in state.CompanyTrains)
        {
            if (train.AssignedServiceId is not { } serviceId || !servicesById.TryGetValue(serviceId, out TrainService? service))
                continue;
            decimal cost = GetMaintenanceCostPerYear(state, train) * (decimal)(deltaSeconds / EconomyRules.RevenueCycleSeconds);
            if (cost <= 0m || state.Companies.FirstOrDefault(candidate => candidate.Id == train.CompanyId) is not { } company)
                continue;

            BookOperatingCost(company, train, service, state.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId), cost);
        }
    }

    private static void UpdateRouteRunningFlags(GameState state)
    {
        HashSet<Guid> runningRouteIds = state.TrainServices
            .Where(service => service.IsEnabled && service.IsRunning)
            .Select(service => service.TrainRouteId)
            .ToHashSet();
        foreach (TrainRoute route in state.TrainRoutes)
            route.IsRunning = runningRouteIds.Contains(route.Id);
    }

    private static int FindNextLegIndex(TrainRoute route, int legIndex, int arrivalStopIndex)
    {
        // Legs run in order, so the next leg normally leaves the stop just reached; if an edited
        // route breaks that, the first later leg leaving this stop is taken.
        int count = route.Legs.Count;
        for (int offset = 1; offset <= count; offset++)
        {
            int candidate = (legIndex + offset) % count;
            if (route.Legs[candidate].FromStopIndex == arrivalStopIndex)
                return candidate;
        }

        return (legIndex + 1) % count;
    }

    private static bool TryGetCurrentLeg(
        TrainRoute route,
        CompanyTrain train,
        out int legIndex,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out TrainScheduleStop? from,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out TrainScheduleStop? to)
    {
        legIndex = 0;
        from = null;
        to = null;
        if (route.Legs.Count == 0)
            return false;
        legIndex = Math.Clamp(train.CurrentLegIndex, 0, route.Legs.Count - 1);
        TrainScheduleLeg leg = route.Legs[legIndex];
        from = GetStop(route, leg.FromStopIndex);
        to = GetStop(route, leg.ToStopIndex);
        return from is not null && to is not null;
    }

    private static TrainScheduleStop? GetStop(TrainRoute route, int stopIndex) =>
        stopIndex >= 0 && stopIndex < route.Stops.Count ? route.Stops[stopIndex] : null;

    private static double GetTravelSecondsForEdges(GameState state, CompanyTrain train, int edgeCount)
    {
        if (edgeCount <= 0)
            return 0d;
        double speed = Math.Max(MinimumSpeedKph, GetEffectiveSpeedKph(state, train));
        double accelerationDistance = Math.Min(AccelerationEdges, edgeCount / 2d);
        return EdgeSecondsAtOneKph / speed * (edgeCount + 2d * accelerationDistance);
    }

    /// <summary>
    /// Share of full speed at the given share of the travel time: rising while leaving the start,
    /// full while cruising and falling while braking into the end.
    /// </summary>
    private static double GetProfileSpeedFactor(int edgeCount, double progress)
    {
        if (edgeCount <= 0)
            return 0d;
        double accelerationDistance = Math.Min(AccelerationEdges, edgeCount / 2d);
        double totalTime = edgeCount + 2d * accelerationDistance;
        double accelerationTime = 2d * accelerationDistance;
        double t = Math.Clamp(progress, 0d, 1d) * totalTime;
        double factor = t < accelerationTime
            ? t / accelerationTime
            : t > totalTime - accelerationTime ? (totalTime - t) / accelerationTime : 1d;
        return Math.Clamp(factor, 0d, 1d);
    }

    /// <summary>
    /// Edges of the company's track path between the two hexes, or the straight hex distance when
    /// there is no path.
    /// </summary>
    private static int GetTrackEdgeCount(GameState state, Guid companyId, HexCoordinate from, HexCoordinate to)
    {
        if (from == to)
            return 0;
        List<MapEdge>? path = TrackRouteFinder.FindPath(state, companyId, from, to);
        return path is { Count: > 0 } ? path.Count : HexDistance(from, to);
    }

    private static HexCoordinate GetNearestHexOnTrack(GameState state, Guid companyId, HexCoordinate from, HexCoordinate to, double progress)
    {
        if (from == to)
            return from;
        List<MapEdge>? path = TrackRouteFinder.FindPath(state, companyId, from, to);
        if (path is not { Count: > 0 })
            return progress < 0.5d ? from : to;

        int steps = (int)Math.Round(GetPathEdgePosition(state, path, progress), MidpointRounding.AwayFromZero);
        return TrackTrafficDispatcher.GetCoordinateAt(path, from, Math.Min(steps, path.Count));
    }

    /// <summary>
    /// Hex steps between two cells of the odd-column offset grid used by
    /// <see cref="HexCoordinate.GetNeighbours"/>.
    /// </summary>
    private static int HexDistance(HexCoordinate first, HexCoordinate second)
    {
        (int x1, int y1, int z1) = WorldRandomGenerator.ToCube(first);
        (int x2, int y2, int z2) = WorldRandomGenerator.ToCube(second);
        return Math.Max(Math.Abs(x1 - x2), Math.Max(Math.Abs(y1 - y2), Math.Abs(z1 - z2)));
    }

    private static IEnumerable<Factory> GetOpenFactoriesAt(GameState state, HexCoordinate location) =>
        state.World.Factories.Where(factory => factory.Location == location
            && FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear));

    // Passengers are handled on their own; mail and special loads have no market.
    private static bool TryGetResource(CarriageLoadType loadType, out ResourceType resource) =>
        TrainLoadoutService.TryGetResourceType(loadType, out resource) && resource != ResourceType.Passengers;

    private static CompanyTrain FindCompanyTrain(GameState state, Guid companyId, Guid trainId) =>
        state.CompanyTrains.FirstOrDefault(candidate => candidate.Id == trainId && candidate.CompanyId == companyId)
        ?? throw new InvalidOperationException("Train not found.");

    private static TrainService? FindAssignedService(GameState state, CompanyTrain train) =>
        state.TrainServices.FirstOrDefault(candidate => candidate.Id == train.AssignedServiceId)
        ?? state.TrainServices.FirstOrDefault(candidate => candidate.CompanyTrainId == train.Id);

    private sealed record PassengerGroup(Guid? OriginId, int Quantity, double Distance);

    private sealed record StopVisitResult(IReadOnlyList<string> RejectedCargo);

    /// <summary>
    /// What one visit to a stop works with: the site found at the stop, the next stop's buyer, and
    /// running totals for fares, markers and purchase limits.
    /// </summary>
    private sealed class StopContext
    {
        private readonly Dictionary<ResourceType, int> _purchaseBudgets = [];

        public StopContext(GameState state, Company company, TrainService service, CompanyTrain train, TrainRoute route, TrainScheduleStop stop)
        {
            State = state;
            Company = company;
            Service = service;
            Train = train;
            Route = route;
            Stop = stop;
            City = FindOpenCity(state, stop);
            Warehouse = stop.Kind == TrainScheduleStopKind.Warehouse && stop.WarehouseId is { } warehouseId
                ? state.Warehouses.FirstOrDefault(candidate => candidate.Id == warehouseId && candidate.CompanyId == company.Id)
                : null;
            Factory = stop.Kind == TrainScheduleStopKind.Factory && stop.FactoryId is { } factoryId
                ? state.World.Factories.FirstOrDefault(candidate => candidate.Id == factoryId)
                : null;
            IsHeadquarters = City is not null && company.HeadquartersCityId == City.Id;
            NextStop = route.Legs.Count == 0
                ? null
                : GetStop(route, route.Legs[Math.Clamp(train.CurrentLegIndex, 0, route.Legs.Count - 1)].ToStopIndex);
            NextStopCity = NextStop is null ? null : FindOpenCity(state, NextStop);
        }

        public GameState State { get; }
        public Company Company { get; }
        public TrainService Service { get; }
        public CompanyTrain Train { get; }
        public TrainRoute Route { get; }
        public TrainScheduleStop Stop { get; }
        public City? City { get; }
        public Warehouse? Warehouse { get; }
        public Factory? Factory { get; }
        public bool IsHeadquarters { get; }
        public TrainScheduleStop? NextStop { get; }
        public City? NextStopCity { get; }
        public decimal Revenue { get; set; }
        public decimal PurchaseCost { get; set; }
        public int PaidPassengers { get; set; }

        /// <summary>
        /// Units of this freight the company may still buy here: what the next stop can take,
        /// less the company freight of that kind already aboard.
        /// </summary>
        public int GetPurchaseBudget(ResourceType resource)
        {
            if (!_purchaseBudgets.TryGetValue(resource, out int budget))
            {
                int aboard = Train.LoadsByCarriageId.Values
                    .Where(load => !load.IsEmpty && load.OwnershipType == CargoOwnershipType.CompanyOwned
                        && load.LoadType is { } loadType && TryGetResource(loadType, out ResourceType loaded) && loaded == resource)
                    .Sum(load => load.Quantity);
                budget = Math.Max(0, GetNextStopAcceptance(resource) - aboard);
                _purchaseBudgets[resource] = budget;
            }

            return budget;
        }

        public void ConsumePurchaseBudget(ResourceType resource, int quantity)
        {
            if (_purchaseBudgets.TryGetValue(resource, out int budget))
                _purchaseBudgets[resource] = Math.Max(0, budget - quantity);
        }

        private int GetNextStopAcceptance(ResourceType resource)
        {
            if (NextStop is null || NextStop.Kind == TrainScheduleStopKind.TrackJunction)
                return int.MaxValue;

            Guid companyId = Company.Id;
            switch (NextStop.Kind)
            {
                case TrainScheduleStopKind.Warehouse:
                    Warehouse? warehouse = NextStop.WarehouseId is { } warehouseId
                        ? State.Warehouses.FirstOrDefault(candidate => candidate.Id == warehouseId && candidate.CompanyId == companyId)
                        : null;
                    return warehouse is null ? 0 : Math.Max(0, (int)Math.Floor(warehouse.CapacityPerCargo - warehouse.GetStock(resource)));

                case TrainScheduleStopKind.Factory:
                    Factory? factory = NextStop.FactoryId is { } factoryId
                        ? State.World.Factories.FirstOrDefault(candidate => candidate.Id == factoryId)
                        : null;
                    return factory is not null && FactoryInvestmentService.IsOpen(State, factory, State.CurrentYear)
                        ? factory.GetInputFreeCapacity(companyId, resource)
                        : 0;

                default:
                    if (NextStopCity is not { } city)
                        return 0;
                    long acceptance = city.GetDemandRate(resource) > 0 ? (long)Math.Floor(city.GetDemandPool(resource)) : 0;
                    acceptance += GetOpenFactoriesAt(State, city.Location)
                        .Where(candidate => candidate.Accepts(resource))
                        .Sum(candidate => candidate.GetInputFreeCapacity(companyId, resource));
                    if (Company.HeadquartersCityId == city.Id)
                        acceptance += AuctionHouseService.GetHeadquartersFreightFreeCapacity(State, companyId, resource);
                    else
                        acceptance += State.GetContractAcceptableQuantity(Company, city, resource);
                    return (int)Math.Min(int.MaxValue, acceptance);
            }
        }

        private static City? FindOpenCity(GameState state, TrainScheduleStop stop)
        {
            if (stop.Kind != TrainScheduleStopKind.City)
                return null;
            City? city = state.World.Cities.FirstOrDefault(candidate => candidate.Id == stop.CityId)
                ?? state.World.Cities.FirstOrDefault(candidate => candidate.Location == stop.Location);
            // A town that has not opened yet neither buys nor sells.
            return city is not null && FactoryInvestmentService.IsCityOpen(state, state.World, city, state.CurrentYear)
                ? city
                : null;
        }
    }
}
