/*
 * Edits the stop list of a train route and carries every train service on that route across the
 * change. Each public edit first snapshots the route's services. Each service's per-leg carriage
 * orders and departure rules are copied and keyed by the stops at each leg's ends rather than by
 * leg index, and the assigned train's run state and place are recorded. After the stops change and
 * the legs are rebuilt (or, in ReplaceRoute, taken from the replacement), the settings are written
 * back under the new leg indices. Each train is then put back on the matching leg or stop, or else
 * sent toward the new first stop. Capture must happen before the stops change, and reconciliation
 * must happen after the legs match them.
 */
using ValteBex.Core;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Trains;

public static partial class TrainRouteEditingService
{
    /// <summary>
    /// Both indices are checked against the count before removal; since Insert accepts an index
    /// equal to the count, any valid toIndex still fits the list shortened by one. Example: stops
    /// A,B,C,D with fromIndex 1 and toIndex 3 become A,C,D,B. With updateAssignedServices false the
    /// snapshot list is empty, so services keep their index-based orders and rules and trains are
    /// not touched.
    /// </summary>
    public static void MoveStop(GameState state, TrainRoute route, int fromIndex, int toIndex, bool updateAssignedServices = true)
    {
        if (fromIndex < 0 || fromIndex >= route.Stops.Count) { throw new ArgumentOutOfRangeException(nameof(fromIndex)); }
        if (toIndex < 0 || toIndex >= route.Stops.Count) { throw new ArgumentOutOfRangeException(nameof(toIndex)); }
        if (fromIndex == toIndex) { return; }
        var snapshots = updateAssignedServices ? CaptureServices(state, route) : [];
        var stop = route.Stops[fromIndex];
        route.Stops.RemoveAt(fromIndex);
        route.Stops.Insert(toIndex, stop);
        // Legs are rebuilt before reconciling because remapping walks route.Legs and reads their
        // stop indices.
        TrainRouteBuilderService.RebuildLegs(route);
        ReconcileServices(state, route, snapshots);
    }

    public static void RemoveStop(GameState state, TrainRoute route, int stopIndex, bool updateAssignedServices = true)
    {
        if (stopIndex < 0 || stopIndex >= route.Stops.Count) { throw new ArgumentOutOfRangeException(nameof(stopIndex)); }
        // A route of exactly two stops cannot lose one, so removal always leaves at least two.
        if (route.Stops.Count <= 2) { throw new InvalidOperationException("Route needs at least two stops."); }
        var snapshots = updateAssignedServices ? CaptureServices(state, route) : [];
        route.Stops.RemoveAt(stopIndex);
        TrainRouteBuilderService.RebuildLegs(route);
        ReconcileServices(state, route, snapshots);
    }

    public static void ReplaceStop(GameState state, TrainRoute route, int stopIndex, TrainScheduleStop replacement, bool updateAssignedServices = true)
    {
        if (stopIndex < 0 || stopIndex >= route.Stops.Count) { throw new ArgumentOutOfRangeException(nameof(stopIndex)); }
        ArgumentNullException.ThrowIfNull(replacement);
        var snapshots = updateAssignedServices ? CaptureServices(state, route) : [];
        // A replacement of another kind or id changes the stop key, so legs touching it no longer
        // match exactly, and TryFindLegSetting falls back to a unique match on the leg's start
        // stop.
        route.Stops[stopIndex] = replacement;
        TrainRouteBuilderService.RebuildLegs(route);
        ReconcileServices(state, route, snapshots);
    }

    /// <summary>
    /// Unlike the other edits, this one always updates services and takes Legs from the replacement
    /// instead of rebuilding them. Id and CompanyId are not copied, so services still find the
    /// route by its id.
    /// </summary>
    public static void ReplaceRoute(GameState state, TrainRoute route, TrainRoute replacement)
    {
        var snapshots = CaptureServices(state, route);
        route.Name = replacement.Name;
        route.Stops = replacement.Stops;
        route.Legs = replacement.Legs;
        route.Pattern = replacement.Pattern;
        route.IsRunning = replacement.IsRunning;
        route.DepartureIntervalSeconds = replacement.DepartureIntervalSeconds;
        route.CycleProgressSeconds = replacement.CycleProgressSeconds;
        ReconcileServices(state, route, snapshots);
    }

    /// <summary>
    /// ToList runs the capture at once; a lazy query would read orders and train positions only
    /// after the edit had already changed the stops.
    /// </summary>
    private static List<ServiceScheduleSnapshot> CaptureServices(GameState state, TrainRoute route) =>
        state.TrainServices
            .Where(service => service.TrainRouteId == route.Id)
            .Select(service => CaptureServiceSchedule(state, route, service))
            .ToList();

    private static void ReconcileServices(GameState state, TrainRoute route, IEnumerable<ServiceScheduleSnapshot> services)
    {
        foreach (var snapshot in services)
        {
            var train = state.CompanyTrains.FirstOrDefault(candidate => candidate.Id == snapshot.Service.CompanyTrainId);
            // The schedule is remapped even when no train matches, but legs without saved orders
            // then get no default orders, and there is no navigation to restore.
            RemapSchedule(state, route, snapshot, train);
            if (train is null)
            {
                continue;
            }
            // Preserving keeps the train on its equivalent leg or stop; when that fails, the train
            // is repositioned.
            if (TryPreserveNavigation(route, snapshot.Navigation, train))
            {
                continue;
            }
            BeginNormalRepositioning(state, route, snapshot.Navigation, train);
        }
    }

    /// <summary>
    /// Sends a train whose place on the route was lost back to the new route start. A train that
    /// was moving first finishes the stretch it was on, from the same spot and in the same
    /// direction, and heads for the route start from its far end; a standing train positions from
    /// the stop it stood at once its service runs.
    /// </summary>
    private static void BeginNormalRepositioning(GameState state, TrainRoute route, TrainNavigationSnapshot? navigation, CompanyTrain train)
    {
        // Every progress field is cleared first, so a train that takes neither branch below ends
        // idle at stop 0 of the new route.
        TrainStateMachine.ReleasePlatform(state, train);
        bool returning = navigation?.IsReturningForTraffic == true;
        train.IsReturningForTraffic = false;
        train.IsManuallyReturningToPreviousStop = false;
        train.CurrentLegIndex = 0;
        train.CurrentStopIndex = 0;
        train.HasProcessedCurrentStop = false;
        train.IsLoadingOrUnloading = false;
        train.PositioningViaLocation = null;
        train.PositioningViaArrivalSeconds = 0;
        train.PositioningDurationSeconds = 0;
        train.StateElapsedSeconds = 0;

        // Only snapshots holding both end locations and a positive duration qualify, which is a
        // running leg or a resolved positioning segment.
        if (navigation is { RunState: TrainRunState.Running or TrainRunState.PositioningToRouteStart, LegFromLocation: { } legFrom, LegToLocation: { } legTo }
            && navigation.LegDurationSeconds > 0 && route.Stops.Count > 0)
        {
            // Elapsed time always counts from the stretch's start, so a train that was backing
            // off runs the stretch the other way from the mirrored time.
            double duration = navigation.LegDurationSeconds;
            double elapsed = Math.Clamp(navigation.ElapsedSeconds, 0, duration);
            (HexCoordinate from, HexCoordinate via) = returning ? (legTo, legFrom) : (legFrom, legTo);
            HexCoordinate routeStart = route.Stops[0].Location;
            // When the far end already is the new first stop, an empty path is used and no search
            // is made.
            List<MapEdge>? onward = via == routeStart ? [] : TrackRouteFinder.FindPath(state, route.CompanyId, via, routeStart);
            train.PositioningStartLocation = from;
            train.PositioningViaLocation = via;
            // The via point is reached once the full stretch duration has passed, and the total
            // adds the onward path's travel time from there.
            train.PositioningViaArrivalSeconds = duration;
            train.PositioningDurationSeconds = duration + TrainStateMachine.GetLegTravelSecondsForPath(state, train, onward);
            train.StateElapsedSeconds = returning ? duration - elapsed : elapsed;
            train.RunState = TrainRunState.PositioningToRouteStart;
            return;
        }

        // An idle train has not left its positioning start, so that start is kept.
        if (navigation is not null && navigation.RunState != TrainRunState.Idle)
            train.PositioningStartLocation = navigation.CurrentStopLocation;
        train.RunState = TrainRunState.Idle;
    }

    private static ServiceScheduleSnapshot CaptureServiceSchedule(GameState state, TrainRoute route, TrainService service)
    {
        // Fresh copies keep the values after RemapSchedule clears the service's index-keyed
        // dictionaries. If two legs join the same pair of stops, they share a key, and the later
        // leg's settings overwrite the earlier one's.
        var orders = new Dictionary<string, Dictionary<Guid, CarriageLegOrder>>();
        var departures = new Dictionary<string, TrainDepartureRule>();
        for (var legIndex = 0; legIndex < route.Legs.Count; legIndex++)
        {
            var leg = route.Legs[legIndex];
            var key = LegKey(route, leg);
            if (service.OrdersByLegIndex.TryGetValue(legIndex, out var legOrders))
            {
                orders[key] = legOrders.ToDictionary(pair => pair.Key, pair => new CarriageLegOrder
                {
                    Order = pair.Value.Order,
                    LoadType = pair.Value.LoadType,
                    KeepExcessCargo = pair.Value.KeepExcessCargo,
                    LimitPurchasesToNextStopCapacity = pair.Value.LimitPurchasesToNextStopCapacity
                });
            }
            if (service.DepartureRulesByLegIndex.TryGetValue(legIndex, out var rule))
            {
                departures[key] = new TrainDepartureRule
                {
                    DeparturePolicy = rule.DeparturePolicy,
                    MaxLoadingWaitSeconds = rule.MaxLoadingWaitSeconds
                };
            }
        }

        // Navigation is recorded only when the service's train exists; otherwise it stays null.
        var train = state.CompanyTrains.FirstOrDefault(candidate => candidate.Id == service.CompanyTrainId);
        return new ServiceScheduleSnapshot(
            service,
            orders,
            departures,
            train is null ? null : CaptureNavigation(state, route, train));
    }

    /// <summary>
    /// Three shapes are recorded. A positioning train stores its current segment's ends, elapsed
    /// time and duration. A train that is not running, or a route with no legs, stores only its
    /// stop, so it cannot take the moving branch of BeginNormalRepositioning. A running train
    /// stores its leg's end keys and locations.
    /// </summary>
    private static TrainNavigationSnapshot CaptureNavigation(GameState state, TrainRoute route, CompanyTrain train)
    {
        // Clamping makes a stale index still name a real stop; for example, index 5 on a
        // three-stop route reads stop 2.
        var currentStopIndex = Math.Clamp(train.CurrentStopIndex, 0, route.Stops.Count - 1);
        var currentStop = route.Stops[currentStopIndex];
        // A positioning train whose segment cannot be resolved falls through and is recorded like
        // a standing train.
        if (train.RunState == TrainRunState.PositioningToRouteStart
            && TrainStateMachine.GetCurrentPositioningSegment(state, train, route) is { } positioning)
        {
            return new TrainNavigationSnapshot(
                train.RunState,
                StopKey(currentStop),
                currentStop.Location,
                null,
                null,
                positioning.From,
                positioning.ElapsedSeconds,
                positioning.DurationSeconds,
                positioning.To,
                train.IsReturningForTraffic);
        }
        if (train.RunState != TrainRunState.Running || route.Legs.Count == 0)
        {
            return new TrainNavigationSnapshot(train.RunState, StopKey(currentStop), currentStop.Location, null, null, null, train.StateElapsedSeconds, TrainStateMachine.GetLegTravelSeconds(state, train, route));
        }

        var leg = route.Legs[Math.Clamp(train.CurrentLegIndex, 0, route.Legs.Count - 1)];
        var from = route.Stops[leg.FromStopIndex];
        var to = route.Stops[leg.ToStopIndex];
        return new TrainNavigationSnapshot(train.RunState, StopKey(currentStop), currentStop.Location, StopKey(from), StopKey(to), from.Location, train.StateElapsedSeconds, TrainStateMachine.GetLegTravelSeconds(state, train, route), to.Location, train.IsReturningForTraffic);
    }

    /// <summary>
    /// A running train keeps its place only if the first new leg whose end keys equal the old ones
    /// exists. Only indices are set, so its elapsed time on that leg carries over. An unmatched
    /// running train or any positioning train returns false and is repositioned. Other states are
    /// matched by stop key.
    /// </summary>
    private static bool TryPreserveNavigation(TrainRoute route, TrainNavigationSnapshot? navigation, CompanyTrain train)
    {
        if (navigation is null) { return false; }
        if (navigation.RunState == TrainRunState.Running && navigation.LegFromKey is not null && navigation.LegToKey is not null)
        {
            var legIndex = route.Legs.FindIndex(leg =>
                StopKey(route.Stops[leg.FromStopIndex]) == navigation.LegFromKey &&
                StopKey(route.Stops[leg.ToStopIndex]) == navigation.LegToKey);
            if (legIndex >= 0)
            {
                train.CurrentLegIndex = legIndex;
                train.CurrentStopIndex = route.Legs[legIndex].FromStopIndex;
                return true;
            }
        }
        if (navigation.RunState is TrainRunState.PositioningToRouteStart or TrainRunState.Running)
        {
            return false;
        }
        // Example: a train standing at a factory that moved from index 2 to 0 gets stop and leg
        // index 0. If the route visits that stop twice, FindIndex takes the first visit.
        var stopIndex = route.Stops.FindIndex(stop => StopKey(stop) == navigation.CurrentStopKey);
        if (stopIndex < 0) { return false; }
        train.CurrentStopIndex = stopIndex;
        train.CurrentLegIndex = stopIndex;
        return true;
    }

    /// <summary>
    /// The service's dictionaries are rebuilt from scratch for the new leg indices. A leg with no
    /// saved orders gets a default order per carriage when the train is known, and a leg with no
    /// saved departure rule gets none.
    /// </summary>
    private static void RemapSchedule(GameState state, TrainRoute route, ServiceScheduleSnapshot snapshot, CompanyTrain? train)
    {
        snapshot.Service.OrdersByLegIndex.Clear();
        snapshot.Service.DepartureRulesByLegIndex.Clear();
        for (var legIndex = 0; legIndex < route.Legs.Count; legIndex++)
        {
            if (TryFindLegSetting(snapshot.OrdersByLeg, route, route.Legs[legIndex], out Dictionary<Guid, CarriageLegOrder> legOrders))
            {
                snapshot.Service.OrdersByLegIndex[legIndex] = legOrders;
            }
            else if (train is not null)
            {
                snapshot.Service.OrdersByLegIndex[legIndex] = train.Carriages.ToDictionary(
                    carriage => carriage.Id,
                    carriage => TrainLoadoutService.CreateDefaultOrder(state, route.CompanyId, route, legIndex, carriage));
            }
            if (TryFindLegSetting(snapshot.DeparturesByLeg, route, route.Legs[legIndex], out TrainDepartureRule departureRule))
            {
                snapshot.Service.DepartureRulesByLegIndex[legIndex] = departureRule;
            }
        }
    }

    /// <summary>
    /// An exact from-&gt;to key wins; otherwise a saved leg is used only if it is the single one
    /// starting at the same stop. Example: old leg city:A-&gt;factory:B whose end became
    /// warehouse:C is found by the prefix city:A-&gt;, but two saved legs leaving city:A give no
    /// match. The trailing arrow keeps city:1 from matching city:10.
    /// </summary>
    private static bool TryFindLegSetting<T>(
        IReadOnlyDictionary<string, T> settings,
        TrainRoute route,
        TrainScheduleLeg leg,
        out T value)
    {
        if (settings.TryGetValue(LegKey(route, leg), out value!)) { return true; }
        var prefix = StopKey(route.Stops[leg.FromStopIndex]) + "->";
        var matches = settings.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal)).ToList();
        if (matches.Count == 1)
        {
            value = matches[0].Value;
            return true;
        }
        value = default!;
        return false;
    }

    private static string LegKey(TrainRoute route, TrainScheduleLeg leg) =>
        StopKey(route.Stops[leg.FromStopIndex]) + "->" + StopKey(route.Stops[leg.ToStopIndex]);

    /// <summary>
    /// Stops are keyed by kind and id rather than position, so a stop keeps its key when its index
    /// changes. Any kind other than warehouse or factory is keyed as a city.
    /// </summary>
    internal static string StopKey(TrainScheduleStop stop) => stop.Kind switch
    {
        TrainScheduleStopKind.Warehouse => $"warehouse:{stop.WarehouseId}",
        TrainScheduleStopKind.Factory => $"factory:{stop.FactoryId}",
        _ => $"city:{stop.CityId}"
    };

    /// <summary>
    /// Service is the live object that RemapSchedule writes into, while both dictionaries are
    /// copies keyed by LegKey.
    /// </summary>
    private sealed record ServiceScheduleSnapshot(
        TrainService Service,
        Dictionary<string, Dictionary<Guid, CarriageLegOrder>> OrdersByLeg,
        Dictionary<string, TrainDepartureRule> DeparturesByLeg,
        TrainNavigationSnapshot? Navigation);

    /// <summary>
    /// Leg keys are filled only for a running train, while the leg locations also carry a
    /// positioning segment's ends.
    /// </summary>
    private sealed record TrainNavigationSnapshot(
        TrainRunState RunState,
        string CurrentStopKey,
        HexCoordinate CurrentStopLocation,
        string? LegFromKey,
        string? LegToKey,
        HexCoordinate? LegFromLocation,
        double ElapsedSeconds,
        double LegDurationSeconds,
        HexCoordinate? LegToLocation = null,
        bool IsReturningForTraffic = false);
}
