/*
 * Builds the localized text shown for a selected train, warehouse, station or company headquarters
 * by reading the simulation state and passing the values to GameLocalization format keys. The
 * train text depends on a shared position model. GetTrainCurrentHex turns a train's run state, its
 * current leg or positioning segment and its elapsed seconds into a single hex. GetTrainsAtHex and
 * FormatTrainSelection both use that model, so a train is found and labelled at the same hex the
 * panel reports. The smaller helpers produce load lists, direction text, load-type labels,
 * resource level labels and factory recipe text for these panels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Auctions;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Map;
using ValteBex.Requests;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.UI;

public partial class Main : Control
{
    /// <summary>
    /// Builds the train panel text. If the id no longer matches a company train, it returns the
    /// plain hex text instead, so a stale selection still shows something.
    /// </summary>
    private string FormatTrainSelection(HexCoordinate coordinate, Hex hex, Guid trainId, string cycleText, string modeText)
    {
        var train = _simulation.State.CompanyTrains.FirstOrDefault(t => t.Id == trainId);
        if (train == null)
        {
            return GameLocalization.Format("SELECTION_HEX_NO_CITY", coordinate.Q, coordinate.R, GameLocalization.DomainText(hex.Terrain.ToString()), cycleText, modeText);
        }

        var company = _simulation.State.Companies.FirstOrDefault(c => c.Id == train.CompanyId);
        var service = _simulation.State.TrainServices.FirstOrDefault(s => s.Id == train.AssignedServiceId);
        var route = service == null
            ? null
            : _simulation.State.TrainRoutes.FirstOrDefault(r => r.Id == service.TrainRouteId);
        // The train's own name is used when it is not blank. Otherwise the name of its train type
        // is used, and if the type id is not in TrainTypes, the raw type id is shown.
        var trainName = string.IsNullOrWhiteSpace(train.Name)
            ? _simulation.State.TrainTypes.TryGetValue(train.TrainTypeId, out var trainType) ? trainType.Name : train.TrainTypeId
            : train.Name;
        var directionText = GetTrainDirectionText(train, route);
        // With a resolved route, the reported hex follows the train's computed position. The
        // clicked coordinate is used when there is no route or no position can be computed.
        var displayCoordinate = route == null
            ? coordinate
            : GetTrainCurrentHex(train, route) ?? coordinate;
        // Warning and traffic lines are empty strings when there is no message, so the format key
        // always gets the same number of arguments.
        var warningText = string.IsNullOrWhiteSpace(train.LastLoadWarning) ? "" : GameLocalization.Format("SELECTION_WARNING", train.LastLoadWarning);
        var trafficText = string.IsNullOrWhiteSpace(train.TrafficMessage) ? "" : GameLocalization.Format("SELECTION_TRAFFIC", train.TrafficMessage);
        return GameLocalization.Format("SELECTION_TRAIN", GameLocalization.DomainText(trainName), GameLocalization.DomainText(company?.Name ?? "-"), GameLocalization.DomainText(FormatTrainOperationalState(train)), GameLocalization.DomainText(route?.Name ?? "-"),
            directionText,
            displayCoordinate.Q, displayCoordinate.R,
            FormatTrainLoadSummary(train), train.LifetimeRevenue,
            trafficText, warningText, cycleText, modeText);
    }

    /// <summary>
    /// Builds the warehouse panel text. A missing warehouse falls back to the plain hex text.
    /// </summary>
    private string FormatWarehouseSelection(HexCoordinate coordinate, Hex hex, Guid warehouseId, string cycleText, string modeText)
    {
        var warehouse = _simulation.State.Warehouses.FirstOrDefault(a => a.Id == warehouseId);
        if (warehouse == null)
        {
            return GameLocalization.Format("SELECTION_HEX_NO_CITY", coordinate.Q, coordinate.R, GameLocalization.DomainText(hex.Terrain.ToString()), cycleText, modeText);
        }

        var company = _simulation.State.Companies.FirstOrDefault(company => company.Id == warehouse.CompanyId);
        // Lists each resource that Warehouse.CanStore accepts as "name stock/capacity", for
        // example "Coal 12/40". A reserved-for-auction suffix is added only when the reserved
        // amount is above zero.
        var stocks = string.Join(", ", Enum.GetValues<ResourceType>()
            .Where(Warehouse.CanStore)
            .Select(resource =>
            {
                var reserved = warehouse.GetReservedForAuction(resource);
                return $"{GameLocalization.ResourceName(resource)} {warehouse.GetStock(resource):0}/{warehouse.CapacityPerCargo:0}" +
                    (reserved > 0 ? GameLocalization.Format("SELECTION_RESERVED", reserved) : "");
            }));
        return GameLocalization.Format("SELECTION_WAREHOUSE", warehouse.Name, GameLocalization.DomainText(company?.Name ?? "-"), coordinate.Q, coordinate.R, GameLocalization.DomainText(hex.Terrain.ToString()), warehouse.Level, warehouse.MaintenancePerYear, stocks, cycleText, modeText);
    }

    /// <summary>
    /// Builds the station panel text. A missing station has its own message and, unlike trains and
    /// warehouses, does not fall back to hex text.
    /// </summary>
    private string FormatStationSelection(HexCoordinate coordinate, Hex hex, Guid stationId, string cycleText, string modeText)
    {
        var station = _simulation.State.Stations.FirstOrDefault(candidate => candidate.Id == stationId);

        if (station == null)
        {
            return GameLocalization.Format("SELECTION_STATION_MISSING", cycleText, modeText);
        }

        var company = _simulation.State.Companies.FirstOrDefault(company => company.Id == station.OwnerCompanyId);
        // Platforms are listed 1-based, so index 0 is shown as P1. The platform at the
        // owner-reserved index from StationRules gets an asterisk. An occupied platform shows the
        // train's name, or the generic occupied text when the train id does not resolve or the
        // train has no name.
        var platforms = string.Join(", ", Enumerable.Range(0, station.PlatformCount)
            .Select(index =>
            {
                var occupied = station.OccupiedPlatforms.TryGetValue(index, out var trainId)
                    ? _simulation.State.CompanyTrains.FirstOrDefault(train => train.Id == trainId)?.Name ?? GameLocalization.Text("SELECTION_OCCUPIED")
                    : GameLocalization.Text("SELECTION_FREE");
                return $"P{index + 1}{(index == StationRules.GetOwnerReservedPlatformIndex(station.PlatformCount) ? "*" : "")} {occupied}";
            }));
        return GameLocalization.Format("SELECTION_STATION", station.Name, GameLocalization.DomainText(company?.Name ?? "-"), coordinate.Q, coordinate.R, GameLocalization.DomainText(hex.Terrain.ToString()), station.Level, station.TransferSeconds, 5m, station.LifetimeVisitors, station.LifetimeFeeIncome, platforms, cycleText, modeText);
    }

    /// <summary>
    /// Builds the headquarters panel text for a company. The city shows "-" when the company has no
    /// headquarters city id or that id matches no city.
    /// </summary>
    private string FormatHeadquartersSelection(HexCoordinate coordinate, Hex hex, Guid companyId, string cycleText, string modeText)
    {
        var company = _simulation.State.Companies.FirstOrDefault(a => a.Id == companyId);

        if (company == null)
        {
            return GameLocalization.Format("SELECTION_HEADQUARTERS_MISSING", cycleText, modeText);
        }

        var city = company.HeadquartersCityId is Guid cityId
            ? _simulation.State.World.Cities.FirstOrDefault(city => city.Id == cityId)
            : null;
        // Freight is read through AuctionHouseService for each storable resource and shown against
        // the literal 20. Any amount reserved for auction is added as a suffix.
        var stocks = string.Join(", ", Enum.GetValues<ResourceType>()
            .Where(Warehouse.CanStore)
            .Select(resource =>
            {
                var stock = AuctionHouseService.GetHeadquartersFreight(_simulation.State, company.Id, resource);
                var reserved = AuctionHouseService.GetHeadquartersFreightReservedForAuction(_simulation.State, company.Id, resource);
                return $"{GameLocalization.ResourceName(resource)} {stock}/{20}" +
                    (reserved > 0 ? GameLocalization.Format("SELECTION_RESERVED", reserved) : "");
            }));
        return GameLocalization.Format("SELECTION_HEADQUARTERS", GameLocalization.DomainText(company.Name), GameLocalization.DomainText(city?.Name ?? "-"), coordinate.Q, coordinate.R, GameLocalization.DomainText(hex.Terrain.ToString()), stocks, cycleText, modeText);
    }

    /// <summary>
    /// Returns the text for where a train is heading. It returns "-" when there is no route or the
    /// route has no legs or no stops.
    /// </summary>
    private string GetTrainDirectionText(CompanyTrain train, TrainRoute? route)
    {
        if (route == null || route.Legs.Count == 0 || route.Stops.Count == 0)
        {
            return "-";
        }

        // A train still positioning is shown as travelling from its start location to the route's
        // first stop. The start is named after the city at that location, or the current-position
        // text when no city sits there.
        if (train.RunState == TrainRunState.PositioningToRouteStart &&
            TrainStateMachine.GetPositioningStartLocation(_simulation.State, train) is { } positioningStart)
        {
            var startName = _simulation.State.World.Cities
                .FirstOrDefault(city => city.Location == positioningStart)?.Name
                ?? GameLocalization.Text("SELECTION_CURRENT_POSITION");
            return GameLocalization.DomainText(startName) + " -> " + GameLocalization.DomainText(route.Stops[0].Name);
        }

        // Any non-running state other than positioning shows only the current stop. The index is
        // clamped into range, so an index of 5 on a 3-stop route shows stop 3.
        if (train.RunState != TrainRunState.Running)
        {
            var stopIndex = Math.Clamp(train.CurrentStopIndex, 0, route.Stops.Count - 1);
            return GameLocalization.DomainText(route.Stops[stopIndex].Name);
        }

        // A running train shows "from -> to" for its current leg. The leg index is clamped, and
        // each leg's stop indices point into route.Stops.
        var legIndex = Math.Clamp(train.CurrentLegIndex, 0, route.Legs.Count - 1);
        var leg = route.Legs[legIndex];
        return GameLocalization.DomainText(route.Stops[leg.FromStopIndex].Name) + " -> " + GameLocalization.DomainText(route.Stops[leg.ToStopIndex].Name);
    }

    /// <summary>
    /// Finds the trains whose computed hex equals the given coordinate. Only services that are both
    /// enabled and running are checked, and a service is skipped when its train id or route id does
    /// not resolve.
    /// </summary>
    private List<CompanyTrain> GetTrainsAtHex(HexCoordinate coordinate)
    {
        return _simulation.State.TrainServices
            .Where(service => service.IsEnabled && service.IsRunning)
            .Select(service => new
            {
                Train = _simulation.State.CompanyTrains.FirstOrDefault(train => train.Id == service.CompanyTrainId),
                Route = _simulation.State.TrainRoutes.FirstOrDefault(route => route.Id == service.TrainRouteId)
            })
            .Where(item => item.Train != null && item.Route != null)
            .Where(item => GetTrainCurrentHex(item.Train!, item.Route!) == coordinate)
            .Select(item => item.Train!)
            .ToList();
    }

    /// <summary>
    /// Returns the hex a train is drawn at, or null when the route has no stops. The order of
    /// checks matters: headquarters-based placement for positioning and idle trains comes first,
    /// then running trains along their current leg, and last the current stop.
    /// </summary>
    private HexCoordinate? GetTrainCurrentHex(CompanyTrain train, TrainRoute route)
    {
        if (route.Stops.Count == 0)
        {
            return null;
        }

        // Headquarters placement applies only when the company's headquarters city resolves.
        // Otherwise positioning and idle trains fall through to the route-based cases below.
        if (TryGetTrainHeadquarters(train, out var headquarters))
        {
            var routeStart = route.Stops[0].Location;
            if (train.RunState == TrainRunState.PositioningToRouteStart)
            {
                var segment = TrainStateMachine.GetCurrentPositioningSegment(_simulation.State, train, route);
                var from = segment?.From ?? headquarters.Location;
                var to = segment?.To ?? routeStart;
                var duration = segment?.DurationSeconds ?? 0d;
                // Progress is elapsed over duration, clamped to 0..1. For example, 30 of 120
                // seconds gives 0.25. When there is no segment, both values default to 0, and the
                // 0.001 floor stops a division by zero, so progress is 0.
                var progress = Mathf.Clamp((float)((segment?.ElapsedSeconds ?? 0d) / Math.Max(0.001, duration)), 0f, 1f);
                // A train returning for traffic moves the other way along the same segment.
                // Swapping the ends and mirroring progress turns 0.25 into 0.75 measured from the
                // new start.
                if (train.IsReturningForTraffic)
                {
                    (from, to) = (to, from);
                    progress = 1f - progress;
                }

                // Time-based progress is converted into distance along the found track path before
                // a hex is picked. If no path is found, the train snaps to whichever end is nearer
                // in time.
                var positioningPath = TrackRouteFinder.FindPath(_simulation.State, route.CompanyId, from, to);
                if (positioningPath != null && positioningPath.Count > 0)
                {
                    progress = (float)TrainStateMachine.GetPathDistanceProgress(_simulation.State, positioningPath, progress);
                    return GetHexAlongTrackPath(from, positioningPath, progress);
                }

                return progress < 0.5f ? from : to;
            }

            // With a headquarters, an idle train, not yet positioning, is placed at the
            // headquarters city and not at a route stop.
            if (train.RunState == TrainRunState.Idle)
            {
                return headquarters.Location;
            }
        }

        // A running train with legs is placed along the track between the stops of its clamped
        // current leg. Its progress comes from GetTrainLegProgress.
        if (train.RunState == TrainRunState.Running && route.Legs.Count > 0)
        {
            var legIndex = Math.Clamp(train.CurrentLegIndex, 0, route.Legs.Count - 1);
            var leg = route.Legs[legIndex];
            var from = route.Stops[leg.FromStopIndex].Location;
            var to = route.Stops[leg.ToStopIndex].Location;
            var progress = GetTrainLegProgress(train, route);
            var trackPath = TrackRouteFinder.FindPath(_simulation.State, route.CompanyId, from, to);
            if (trackPath != null && trackPath.Count > 0)
            {
                progress = (float)TrainStateMachine.GetPathDistanceProgress(_simulation.State, trackPath, progress);
                return GetHexAlongTrackPath(from, trackPath, progress);
            }

            return progress < 0.5f ? from : to;
        }

        // Covers every remaining case: non-running trains without a usable headquarters,
        // non-positioning non-idle states, and running trains on a route with no legs. All of them
        // are placed at the clamped current stop.
        var stopIndex = Math.Clamp(train.CurrentStopIndex, 0, route.Stops.Count - 1);
        return route.Stops[stopIndex].Location;
    }

    /// <summary>
    /// Returns true only when the train's company exists, has a headquarters city id, and that id
    /// matches a city. On false the out value is null, so callers must read it only after a true
    /// result.
    /// </summary>
    private bool TryGetTrainHeadquarters(CompanyTrain train, out City headquarters)
    {
        headquarters = null!;
        if (_simulation.State.Companies.FirstOrDefault(candidate => candidate.Id == train.CompanyId)?.HeadquartersCityId is not Guid headquartersCityId)
        {
            return false;
        }

        var city = _simulation.State.World.Cities.FirstOrDefault(candidate => candidate.Id == headquartersCityId);
        if (city == null)
        {
            return false;
        }

        headquarters = city;
        return true;
    }

    /// <summary>
    /// Leg progress is the state's elapsed seconds over the leg travel time, clamped to 0..1. For
    /// example, 45 of 90 seconds gives 0.5. A zero or negative travel time gives 0, so the train
    /// stays at the leg start.
    /// </summary>
    private float GetTrainLegProgress(CompanyTrain train, TrainRoute route)
    {
        var duration = TrainStateMachine.GetLegTravelSeconds(_simulation.State, train, route);
        return duration <= 0
            ? 0f
            : Mathf.Clamp((float)(train.StateElapsedSeconds / duration), 0f, 1f);
    }

    /// <summary>
    /// Maps 0..1 progress onto an edge path starting at start. Callers only pass non-empty paths.
    /// With 4 edges and progress 0.6, scaled is 2.4, so edgeIndex is 2 and local progress is 0.4.
    /// The walk crosses two edges and returns the hex at the start of the third edge, because 0.4
    /// is below 0.5.
    /// </summary>
    private static HexCoordinate GetHexAlongTrackPath(HexCoordinate start, List<MapEdge> path, float progress)
    {
        var scaled = Mathf.Clamp(progress, 0f, 1f) * path.Count;
        var edgeIndex = Math.Min(path.Count - 1, Mathf.FloorToInt(scaled));
        // Progress of about 1 is forced to the far end of the last edge. For example, progress 1
        // with 4 edges gives edgeIndex min(3, 4) = 3 and returns the path's end hex.
        var localProgress = edgeIndex == path.Count - 1 && Mathf.IsEqualApprox(progress, 1f)
            ? 1f
            : scaled - edgeIndex;

        var current = start;
        for (var index = 0; index < edgeIndex; index++)
        {
            current = GetOtherEnd(path[index], current);
        }

        var next = GetOtherEnd(path[edgeIndex], current);
        return localProgress < 0.5f ? current : next;
    }

    /// <summary>
    /// Crosses an edge from the given hex. If the hex is neither endpoint, B is returned.
    /// </summary>
    private static HexCoordinate GetOtherEnd(MapEdge edge, HexCoordinate coordinate)
    {
        if (edge.A.Equals(coordinate))
        {
            return edge.B;
        }

        if (edge.B.Equals(coordinate))
        {
            return edge.A;
        }

        return edge.B;
    }

    /// <summary>
    /// Short label of the company name and the train type name. When the company is not found, the
    /// literal "Train" is used, and an unknown type shows its raw id.
    /// </summary>
    private string GetTrainSelectionLabel(CompanyTrain train)
    {
        var trainType = _simulation.State.TrainTypes.TryGetValue(train.TrainTypeId, out var definition) ? definition.Name : train.TrainTypeId;
        return (_simulation.State.Companies.FirstOrDefault(c => c.Id == train.CompanyId)?.Name ?? "Train") + " " + trainType;
    }

    /// <summary>
    /// Lists the cargo of each carriage and then the special requests carried on board. A carriage
    /// is skipped when it has no load entry, an empty load, or no load type.
    /// </summary>
    private string FormatTrainLoadSummary(CompanyTrain train)
    {
        var parts = train.Carriages
            .Select(carriage =>
            {
                train.LoadsByCarriageId.TryGetValue(carriage.Id, out var load);
                if (load == null || load.IsEmpty || load.LoadType is not { } loadType)
                {
                    return null;
                }

                return $"{load.Quantity} {GetLoadTypeLabel(loadType, load.Quantity)}";
            })
            .Where(text => text != null)
            .Cast<string>()
            .ToList();
        // A request without a cargo resource is shown as Goods.
        parts.AddRange(_simulation.State.Requests.Items
            .Where(request => request.Status == RailwayRequestStatus.Accepted &&
                request.Kind == RailwayRequestKind.SpecialFreight &&
                request.OnboardTrainId == train.Id)
            .Select(request => GameLocalization.Format("TRAIN_SPECIAL_REQUEST_LOAD", request.Quantity, GameLocalization.ResourceName(request.CargoResource ?? ResourceType.Goods))));
        // Accepted VIP express and connect-locations requests on this train are listed by VIP
        // name, or by the generic special passengers text when no name is set.
        parts.AddRange(_simulation.State.Requests.Items
            .Where(request => request.Status == RailwayRequestStatus.Accepted &&
                request.Kind is RailwayRequestKind.VipExpress or RailwayRequestKind.ConnectLocations &&
                request.OnboardTrainId == train.Id)
            .Select(request => GameLocalization.Format("TRAIN_SPECIAL_PASSENGER_LOAD", request.VipName ?? GameLocalization.Text("REQUEST_SPECIAL_PASSENGERS"))));

        // With nothing loaded and no onboard requests, the localized empty text is returned and
        // never an empty string.
        return parts.Count == 0 ? GameLocalization.Text("SELECTION_EMPTY") : string.Join(", ", parts);
    }

    /// <summary>
    /// Passenger and product labels use the singular only when quantity is exactly 1. Goods, coal
    /// and steel reuse the resource names, and any other load type shows its enum name.
    /// </summary>
    private static string GetLoadTypeLabel(CarriageLoadType loadType, int quantity)
    {
        return loadType switch
        {
            CarriageLoadType.Passenger => GameLocalization.Text(quantity == 1 ? "Passenger" : "Passengers"),
            CarriageLoadType.Goods => GameLocalization.ResourceName(ResourceType.Goods),
            CarriageLoadType.Coal => GameLocalization.ResourceName(ResourceType.Coal),
            CarriageLoadType.Steel => GameLocalization.ResourceName(ResourceType.Steel),
            CarriageLoadType.Products => GameLocalization.Text(quantity == 1 ? "Product" : "Products"),
            _ => loadType.ToString()
        };
    }

    /// <summary>
    /// Each threshold is an inclusive upper bound. Zero or negative values are None, 2.5 is Medium,
    /// 7 is High, and 7.01 or more is Very High.
    /// </summary>
    private static string GetResourceLevelLabel(decimal value)
    {
        if (value <= 0m)
        {
            return GameLocalization.Text("None");
        }

        if (value <= 1m)
        {
            return GameLocalization.Text("Very Low");
        }

        if (value <= 2m)
        {
            return GameLocalization.Text("Low");
        }

        if (value <= 3m)
        {
            return GameLocalization.Text("Medium");
        }

        if (value <= 7m)
        {
            return GameLocalization.Text("High");
        }

        return GameLocalization.Text("Very High");
    }

    /// <summary>
    /// A producer shows only its output. Every other factory kind is shown as converting its
    /// primary and secondary inputs into the output.
    /// </summary>
    private static string FormatFactoryRecipe(Factory factory)
    {
        return factory.Kind == FactoryKind.Producer
            ? GameLocalization.Format("SELECTION_RECIPE_PRODUCES", GameLocalization.ResourceName(factory.OutputResource))
            : GameLocalization.Format("SELECTION_RECIPE_CONVERTS", GameLocalization.ResourceName(factory.PrimaryInput), GameLocalization.ResourceName(factory.SecondaryInput), GameLocalization.ResourceName(factory.OutputResource));
    }
}
