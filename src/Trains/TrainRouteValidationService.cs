/*
 * Checks whether a company train can run a route on the company's track and returns a result with
 * a success flag, a message and, when a track search succeeded, the edge path it found. Service
 * start runs the checks in a fixed order and returns the first failure. The order is stop and leg
 * counts with train range, then headquarters to the first stop, then every leg, and finally
 * scenario scripts when a service is supplied. Next-leg validation repeats the shape check and
 * tests only the train's current leg.
 */
using ValteBex.Core;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Trains;

/// <summary>
/// Path is empty unless an Ok result came from a successful track search; Fail results never carry
/// a path.
/// </summary>
public sealed class TrainRouteValidationResult
{
    public bool CanReachNextDestination { get; init; }
    public string Message { get; init; } = "";
    public List<MapEdge> Path { get; init; } = new();

    public static TrainRouteValidationResult Ok(string message, IEnumerable<MapEdge>? path = null)
    {
        return new TrainRouteValidationResult
        {
            CanReachNextDestination = true,
            Message = message,
            Path = path?.ToList() ?? new List<MapEdge>()
        };
    }

    public static TrainRouteValidationResult Fail(string message)
    {
        return new TrainRouteValidationResult { CanReachNextDestination = false, Message = message };
    }
}

public static class TrainRouteValidationService
{
    /// <summary>
    /// Static event raised only by ValidateNextLeg with diagnostic text; handlers stay attached
    /// across all calls until removed.
    /// </summary>
    public static event Action<string>? DebugMessage;

    public static TrainRouteValidationResult ValidateForServiceStart(GameState state, CompanyTrain train, TrainRoute route, TrainService? service = null)
    {
        var routeShape = ValidateRouteShape(state, train, route);
        if (!routeShape.CanReachNextDestination)
            return routeShape;

        var positioning = ValidatePositioningPath(state, train, route);
        if (!positioning.CanReachNextDestination)
            return positioning;

        // Leg indexes are used directly on Stops, so each must lie within the stop list or the
        // indexer throws.
        foreach (var leg in route.Legs)
        {
            var from = route.Stops[leg.FromStopIndex];
            var to = route.Stops[leg.ToStopIndex];
            var path = ValidateCompletedPath(state, train.CompanyId, from, to);
            if (!path.CanReachNextDestination)
                return path;
        }

        // Scripts are consulted only after all track checks pass; a non-null reason blocks the
        // start.
        if (service != null)
        {
            var scriptReason = ValteBex.Scenarios.ScenarioScriptRuntime.GetServiceStartBlockReason(state, service);
            if (scriptReason != null)
                return TrainRouteValidationResult.Fail(scriptReason);
        }

        // Success carries no path, since each leg's path was only needed to prove connectivity.
        return TrainRouteValidationResult.Ok("The complete route is ready for service.");
    }

    public static TrainRouteValidationResult ValidatePositioningPath(GameState state, CompanyTrain train, TrainRoute route)
    {
        if (route.Stops.Count == 0)
            return TrainRouteValidationResult.Fail("Route has no stops.");

        var company = state.Companies.FirstOrDefault(candidate => candidate.Id == train.CompanyId);
        var headquartersCityId = company?.HeadquartersCityId;
        // A missing company and a company without a headquarters city both end as the same
        // failure.
        var headquarters = headquartersCityId is null
            ? null
            : state.World.Cities.FirstOrDefault(city => city.Id == headquartersCityId.Value);
        if (headquarters == null)
            return TrainRouteValidationResult.Fail("Company headquarters could not be found.");

        var firstStop = route.Stops[0];
        // Same hex as headquarters needs no track, so no search runs and the result has no path.
        if (headquarters.Location == firstStop.Location)
            return TrainRouteValidationResult.Ok($"{firstStop.Name} is at the company HQ.");

        var path = TrackRouteFinder.FindPath(state, train.CompanyId, headquarters.Location, firstStop.Location);
        if (path == null || path.Count == 0)
            return TrainRouteValidationResult.Fail($"Track construction is not complete from HQ {headquarters.Name} to route start {firstStop.Name}.");

        return TrainRouteValidationResult.Ok($"HQ {headquarters.Name} to {firstStop.Name} is connected.", path);
    }

    public static TrainRouteValidationResult ValidateNextLeg(GameState state, CompanyTrain train, TrainRoute route)
    {
        var routeShape = ValidateRouteShape(state, train, route);
        if (!routeShape.CanReachNextDestination)
            return routeShape;

        // Clamp keeps an out-of-range leg index usable: with 3 legs, index 5 becomes 2 and -1
        // becomes 0; the shape check guarantees at least one leg, so the upper bound is never
        // negative.
        var legIndex = Math.Clamp(train.CurrentLegIndex, 0, route.Legs.Count - 1);
        var leg = route.Legs[legIndex];
        var from = route.Stops[leg.FromStopIndex];
        var to = route.Stops[leg.ToStopIndex];

        DebugMessage?.Invoke($"Route validation: {from.Name} {from.Location} -> {to.Name} {to.Location}");
        DebugMessage?.Invoke($"Train company: {train.CompanyId}");

        return ValidateCompletedPath(state, train.CompanyId, from, to);
    }

    /// <summary>
    /// Needs at least two stops and one leg before the range check; both callers rely on the
    /// non-empty leg list.
    /// </summary>
    private static TrainRouteValidationResult ValidateRouteShape(GameState state, CompanyTrain train, TrainRoute route)
    {
        if (route.Stops.Count < 2)
            return TrainRouteValidationResult.Fail("Route needs at least two stops.");

        if (route.Legs.Count == 0)
            return TrainRouteValidationResult.Fail("Route has no legs.");

        var rangeValidation = ValidateStopRange(state, train, route);
        if (!rangeValidation.CanReachNextDestination)
            return rangeValidation;

        return TrainRouteValidationResult.Ok("Route configuration is valid.");
    }

    public static TrainRouteValidationResult ValidateStopRange(GameState state, CompanyTrain train, TrainRoute route)
    {
        // An unknown train type or a RangeStops of zero or less imposes no limit; with RangeStops
        // 3, a four-stop route fails.
        if (state.TrainTypes.TryGetValue(train.TrainTypeId, out var trainType)
            && trainType.RangeStops > 0
            && route.Stops.Count > trainType.RangeStops)
        {
            return TrainRouteValidationResult.Fail(
                $"{trainType.Name} can serve {trainType.RangeStops} stop(s); route has {route.Stops.Count}.");
        }

        return TrainRouteValidationResult.Ok("Train range is sufficient for this route.");
    }

    private static TrainRouteValidationResult ValidateCompletedPath(GameState state, Guid companyId, TrainScheduleStop from, TrainScheduleStop to)
    {
        // Two stops on the same hex count as connected without a track search.
        if (from.Location == to.Location)
            return TrainRouteValidationResult.Ok(from.Name + " and " + to.Name + " share a stop.");

        var path = TrackRouteFinder.FindPath(state, companyId, from.Location, to.Location);
        if (path == null || path.Count == 0)
            return TrainRouteValidationResult.Fail($"Track construction is not complete from {from.Name} to {to.Name}.");

        return TrainRouteValidationResult.Ok(from.Name + " to " + to.Name + " is connected.", path);
    }
}
