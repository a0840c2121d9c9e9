/*
 * Builds and repairs train services for AI-run companies. ReplaceMissingServiceTrains finds a
 * company's services whose train is gone or rusted. It reuses an idle train with the right
 * carriage kind or buys one, rewrites the per-leg carriage orders, and then sells the old train.
 * CreateAndStartFreightService and CreateAndStartPassengerService build a two-stop route and add
 * it, with a new running service, to the game state. They write orders where legs leaving the
 * loading stop load and the other legs unload. TrimAiFreightConsist and GetReplacementCapacityBand
 * size trains against a target capacity used by both the replacement and the creation paths.
 */
using ValteBex.Core;
using ValteBex.Commands;
using ValteBex.Economy;
using ValteBex.World;
using ValteBex.Trains;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// Handles one company. A service counts as missing its train when its CompanyTrainId matches
    /// no train, or when the matched train is Rusted. A service whose old train still holds cargo
    /// is skipped for now, so a loaded train is neither replaced nor sold.
    /// </summary>
    private static void ReplaceMissingServiceTrains(Simulation simulation, Company company)
    {
        // ToList takes a snapshot, because the loop below reassigns service trains and buys and
        // sells trains while it walks these pairs.
        var servicesMissingTrains = simulation.State.TrainServices
            .Where(service => service.CompanyId == company.Id)
            .Select(service => new
            {
                Service = service,
                CurrentTrain = simulation.State.CompanyTrains
                    .FirstOrDefault(train => train.Id == service.CompanyTrainId)
            })
            .Where(pair => pair.CurrentTrain is null || pair.CurrentTrain.Status == TrainStatus.Rusted)
            .ToList();

        foreach (var missingTrain in servicesMissingTrains)
        {
            var service = missingTrain.Service;
            CompanyTrain? brokenTrain = missingTrain.CurrentTrain;
            if (brokenTrain is not null && brokenTrain.LoadsByCarriageId.Values.Any(load => !load.IsEmpty))
            {
                // Cargo is cleared only when a buyer warning is raised and some cargo is
                // releasable. The command can fail or release only part of the load, so the load
                // is checked again below.
                if (brokenTrain.HasCargoBuyerWarning &&
                    TrainStateMachine.GetReleasableCargoQuantity(brokenTrain) > 0)
                {
                    TryApplySucceeded(
                        simulation,
                        new ClearTrainCargoCommand(company.Id, brokenTrain.Id),
                        $"{company.Name} cleared cargo before replacing {brokenTrain.Name}.");
                }

                // The train is still loaded, so the service keeps its old train until a later
                // pass.
                if (brokenTrain.LoadsByCarriageId.Values.Any(load => !load.IsEmpty))
                    continue;
            }

            // The service's load type is the first LoadType set across all legs and carriages. If
            // none is set, or it is Passenger, the service is treated as a passenger service.
            var serviceLoadType = service.OrdersByLegIndex.Values
                .SelectMany(orders => orders.Values)
                .Select(order => order.LoadType)
                .FirstOrDefault(candidate => candidate.HasValue);
            bool needsFreight = serviceLoadType.HasValue && serviceLoadType.Value != CarriageLoadType.Passenger;
            // The target copies the old train's capacity of the needed kind, with a floor of 20. A
            // missing train, or an old 12-passenger train, targets 20; an old 60-unit freight
            // train targets 60.
            int targetCapacity = needsFreight
                ? Math.Max(20, brokenTrain?.TotalCargoCapacity ?? 20)
                : Math.Max(20, brokenTrain?.TotalPassengerCapacity ?? 20);

            // Prefer the closest idle train whose capacity matches this
            // service's carriage requirements. A bigger train is not
            // automatically a better replacement.
            CompanyTrain? replacement = simulation.State.CompanyTrains
                .Where(candidate => candidate.CompanyId == company.Id)
                .Where(candidate => candidate.Status != TrainStatus.Rusted)
                .Where(candidate => candidate.AssignedServiceId is null)
                .Where(candidate => candidate.Carriages.Any(carriage =>
                    needsFreight
                        ? carriage.Kind == CarriageKind.Freight
                        : carriage.Kind == CarriageKind.Passenger))
                .OrderBy(candidate => GetReplacementCapacityBand(
                    needsFreight ? candidate.TotalCargoCapacity : candidate.TotalPassengerCapacity,
                    targetCapacity))
                .ThenBy(candidate => Math.Abs(
                    (needsFreight ? candidate.TotalCargoCapacity : candidate.TotalPassengerCapacity)
                    - targetCapacity))
                .ThenBy(candidate => simulation.State.TrainTypes.GetValueOrDefault(candidate.TrainTypeId)?.PurchaseCost ?? decimal.MaxValue)
                .FirstOrDefault();

            // The idle-train search above ranks by capacity band, then distance from target, then
            // its type's price, with unknown types last. When it finds nothing, a type is chosen
            // to buy by band, then in-stock types before sold-out ones (false sorts before true),
            // then closeness to target, then price.
            if (replacement is null)
            {
                TrainType? requestedType = simulation.State.TrainTypes.Values
                    .Where(candidate => TrainCatalogue.IsAvailable(simulation.State, candidate))
                    .Where(candidate => needsFreight
                        ? candidate.CargoCapacity > 0
                        : candidate.PassengerCapacity > 0)
                    .OrderBy(candidate => GetReplacementCapacityBand(
                        needsFreight ? candidate.CargoCapacity : candidate.PassengerCapacity,
                        targetCapacity))
                    .ThenBy(candidate => TrainCatalogue.GetRemainingQuantity(simulation.State, candidate) <= 0)
                    .ThenBy(candidate => Math.Abs(
                        (needsFreight ? candidate.CargoCapacity : candidate.PassengerCapacity)
                        - targetCapacity))
                    .ThenBy(candidate => candidate.PurchaseCost)
                    .FirstOrDefault();

                if (requestedType is not null)
                {
                    // Shares are issued only when the treasury is not negative but is short of the
                    // price, and the service has already earned at least that price. The amount
                    // asked is the shortfall: a treasury of 300 and a cost of 1000 asks for 700.
                    if (company.Treasury >= decimal.Zero &&
                        company.Treasury < requestedType.PurchaseCost &&
                        service.LifetimeRevenue >= requestedType.PurchaseCost)
                    {
                        Player? president = simulation.State.Players.FirstOrDefault(player => player.Id == company.PresidentId);
                        if (president is not null)
                        {
                            TryIssueSharesToMarket(simulation, company, president, requestedType.PurchaseCost - company.Treasury);
                        }
                    }

                    // The treasury is checked again because the share issue may raise less than
                    // asked, or nothing.
                    if (company.Treasury >= requestedType.PurchaseCost &&
                        TrainPurchaseService.TryBuyTrain(
                            simulation.State,
                            company,
                            requestedType.Id,
                            out string purchaseMessage))
                    {
                        simulation.AddDebugMessage(purchaseMessage);
                        AiStrategicEngagement.RecordCompanyAction(
                            simulation,
                            company.Id,
                            AiStrategicActionCategory.Fleet);
                        // The replacement is taken as the company's idle train of the bought type
                        // with the highest Id.
                        replacement = simulation.State.CompanyTrains
                            .Where(candidate => candidate.CompanyId == company.Id)
                            .Where(candidate => candidate.TrainTypeId == requestedType.Id)
                            .Where(candidate => candidate.AssignedServiceId is null)
                            .OrderByDescending(candidate => candidate.Id)
                            .First();
                    }
                }
            }

            TrainRoute? route = simulation.State.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
            // Without a replacement or the service's route, the service and the old train are left
            // unchanged.
            if (replacement is null || route is null)
                continue;

            // Freight trains are trimmed toward the target, capped at 40. An old 60-unit train
            // targets 60 but trims to 40.
            if (needsFreight)
                TrimAiFreightConsist(replacement, Math.Min(40, targetCapacity));

            // The old train is detached so the two trains do not both point at this service.
            if (brokenTrain is not null)
                brokenTrain.AssignedServiceId = null;

            service.CompanyTrainId = replacement.Id;
            replacement.AssignedServiceId = service.Id;
            // Progress is reset so the replacement starts at the first leg instead of where it
            // last stopped.
            replacement.CurrentLegIndex = 0;
            replacement.CurrentStopIndex = 0;
            replacement.IsLoadingOrUnloading = false;
            foreach (int legIndex in Enumerable.Range(0, route.Legs.Count))
            {
                // Legs leaving stop 0 are the loading legs, where freight carriages load the
                // service's type and keep excess cargo; other legs unload. Orders are rebuilt from
                // the replacement's carriage ids, so the old train's entries are replaced.
                bool isSourceLeg = route.Legs[legIndex].FromStopIndex == 0;
                service.OrdersByLegIndex[legIndex] = replacement.Carriages.ToDictionary(
                    carriage => carriage.Id,
                    carriage => needsFreight && carriage.Kind == CarriageKind.Freight
                        ? new CarriageLegOrder
                        {
                            Order = isSourceLeg ? CarriageOrder.Load : CarriageOrder.Unload,
                            LoadType = isSourceLeg ? serviceLoadType : null,
                            KeepExcessCargo = isSourceLeg
                        }
                        : !needsFreight && carriage.Kind == CarriageKind.Passenger
                            ? new CarriageLegOrder { Order = CarriageOrder.UnloadAndLoad, LoadType = CarriageLoadType.Passenger }
                            : new CarriageLegOrder { Order = CarriageOrder.Unload });
            }

            // The service is re-enabled only while the company runs fewer active services than its
            // Operations count; otherwise its flags stay as they were.
            if (simulation.State.CountActiveServices(company.Id) < company.Operations)
            {
                service.IsEnabled = true;
                service.IsRunning = true;
            }

            simulation.AddDebugMessage($"{company.Name} assigned {replacement.Name} to replace a rusted train on {service.Name}.");

            // Selling comes last, after the old train is detached and the replacement assigned. A
            // failed sale leaves the old train owned but unassigned.
            if (brokenTrain is not null &&
                TrainSellService.TrySellTrainToMarket(simulation.State, company, brokenTrain.Id, out string soldMessage))
            {
                simulation.AddDebugMessage(soldMessage);
            }
        }
    }

    /// <summary>
    /// Uncouples empty, unlocked freight carriages from the back of the consist while the freight
    /// capacity left still covers the wanted load, so the train runs no larger than its freight.
    /// </summary>
    private static void TrimAiFreightConsist(CompanyTrain train, int capacity)
    {
        // A negative capacity counts as 0.
        var target = Math.Max(0, capacity);
        // Walking from the back keeps RemoveAt from shifting indices still to be visited, and
        // strips rear carriages first.
        for (var index = train.Carriages.Count - 1; index >= 0; index--)
        {
            var carriage = train.Carriages[index];
            if (carriage.Kind != CarriageKind.Freight || carriage.IsLocked)
                continue;
            if (train.LoadsByCarriageId.TryGetValue(carriage.Id, out var load) && !load.IsEmpty)
                continue;
            // A carriage is kept if removing it would drop freight capacity below the target. If
            // TotalCargoCapacity sums the freight carriages left, four 10-unit cars with a target
            // of 20 lose the last two and stop at 20.
            if (train.TotalCargoCapacity - carriage.Capacity < target)
                continue;
            train.Carriages.RemoveAt(index);
            // The load entry goes too, so LoadsByCarriageId keeps no key for a removed carriage.
            train.LoadsByCarriageId.Remove(carriage.Id);
        }
    }

    /// <summary>
    /// Lower bands sort first. Band 0 covers capacity from the target up to one and a half times
    /// it, band 1 is positive but under target, band 2 is above one and a half times, and band 3 is
    /// zero or less. With integer maths a target of 25 gives a limit of 37: 37 is band 0, 38 is
    /// band 2 and 24 is band 1. A slightly small train therefore beats an oversized one.
    /// </summary>
    private static int GetReplacementCapacityBand(int capacity, int targetCapacity)
    {
        if (capacity <= 0)
            return 3;
        if (capacity > targetCapacity * 3 / 2)
            return 2;
        return capacity >= targetCapacity ? 0 : 1;
    }

    private static bool CreateAndStartFreightService(
        Simulation simulation,
        Company company,
        CompanyTrain train,
        AiFreightEndpoint source,
        AiFreightEndpoint destination,
        ResourceType resource)
    {
        // The wanted load is the lesser of source supply and destination demand, held between 20
        // and 40. Supply 55 and demand 30 give 30; supply 8 gives 20.
        int tonnes = Math.Clamp(Math.Min(GetFreightSupply(simulation.State, company, source, resource), GetFreightDemand(company, destination, resource)), 20, 40);
        TrimAiFreightConsist(train, tonnes);

        // The route starts at the source, making it stop 0, which the order loop uses to mark
        // loading legs.
        TrainRoute route = CreateFreightRoute(company, source, simulation.State.TrainRoutes);
        AddFreightRouteStop(route, destination, simulation.State.TrainRoutes);
        simulation.State.TrainRoutes.Add(route);

        var service = new TrainService
        {
            CompanyId = company.Id,
            CompanyTrainId = train.Id,
            TrainRouteId = route.Id,
            IsEnabled = true,
            IsRunning = true,
            CreatedYear = simulation.State.CurrentYear
        };

        CarriageLoadType loadType = GetLoadType(resource);
        foreach (int legIndex in Enumerable.Range(0, route.Legs.Count))
        {
            // Freight carriages load on legs leaving the source and unload elsewhere; other
            // carriage kinds only unload.
            bool isSourceLeg = route.Legs[legIndex].FromStopIndex == 0;
            service.OrdersByLegIndex[legIndex] = train.Carriages.ToDictionary(
                carriage => carriage.Id,
                carriage => carriage.Kind == CarriageKind.Freight
                    ? new CarriageLegOrder
                    {
                        Order = isSourceLeg ? CarriageOrder.Load : CarriageOrder.Unload,
                        LoadType = isSourceLeg ? loadType : null,
                        KeepExcessCargo = isSourceLeg
                    }
                    : new CarriageLegOrder { Order = CarriageOrder.Unload });
        }

        simulation.State.TrainServices.Add(service);
        train.AssignedServiceId = service.Id;
        train.CurrentLegIndex = 0;
        train.CurrentStopIndex = 0;
        simulation.AddDebugMessage($"{company.Name} started a {resource} freight service from {source.Name} to {destination.Name}.");
        AiStrategicEngagement.RecordCompanyAction(simulation, company.Id, AiStrategicActionCategory.Service);
        // The method returns true on every path.
        return true;
    }

    private static TrainRoute CreateFreightRoute(Company company, AiFreightEndpoint endpoint, IEnumerable<TrainRoute> existingRoutes)
    {
        // A factory endpoint takes precedence; the city is used only when Factory is null. Each
        // CreateFreightEndpoint overload sets exactly one of the two.
        return endpoint.Factory is not null
            ? TrainRouteBuilderService.CreateRoute(company, endpoint.Factory, existingRoutes)
            : TrainRouteBuilderService.CreateRoute(company, endpoint.City!, existingRoutes);
    }

    private static void AddFreightRouteStop(TrainRoute route, AiFreightEndpoint endpoint, IEnumerable<TrainRoute> existingRoutes)
    {
        // The same factory-before-city choice as CreateFreightRoute, applied to the added stop.
        if (endpoint.Factory is not null)
            TrainRouteBuilderService.AddStop(route, endpoint.Factory, existingRoutes);
        else
            TrainRouteBuilderService.AddStop(route, endpoint.City!, existingRoutes);
    }

    private static void CreateAndStartPassengerService(
        Simulation simulation,
        Company company,
        CompanyTrain train,
        City headquarters,
        City destination)
    {
        // Headquarters becomes stop 0 and the destination stop 1, matching the stop indices that
        // FindCompatiblePassengerRouteFreight returns.
        TrainRoute route = TrainRouteBuilderService.CreateRoute(company, headquarters, simulation.State.TrainRoutes);
        TrainRouteBuilderService.AddStop(route, destination, null);
        simulation.State.TrainRoutes.Add(route);

        var service = new TrainService
        {
            CompanyId = company.Id,
            CompanyTrainId = train.Id,
            TrainRouteId = route.Id,
            IsEnabled = true,
            IsRunning = true,
            CreatedYear = simulation.State.CurrentYear
        };
        (ResourceType resource, int sourceStopIndex)? compatibleFreight =
            FindCompatiblePassengerRouteFreight(simulation.State, headquarters, destination);

        foreach (int legIndex in Enumerable.Range(0, route.Legs.Count))
        {
            // Freight carriages load the chosen resource only on legs leaving its source stop.
            // With no profitable freight found, they and any other non-passenger carriages just
            // unload.
            bool isFreightSourceLeg = compatibleFreight.HasValue && route.Legs[legIndex].FromStopIndex == compatibleFreight.Value.sourceStopIndex;
            service.OrdersByLegIndex[legIndex] = train.Carriages.ToDictionary(
                carriage => carriage.Id,
                carriage => carriage.Kind == CarriageKind.Passenger
                    ? new CarriageLegOrder { Order = CarriageOrder.UnloadAndLoad, LoadType = CarriageLoadType.Passenger }
                    : carriage.Kind == CarriageKind.Freight && compatibleFreight.HasValue
                        ? new CarriageLegOrder
                        {
                            Order = isFreightSourceLeg ? CarriageOrder.Load : CarriageOrder.Unload,
                            LoadType = isFreightSourceLeg ? GetLoadType(compatibleFreight.Value.resource) : null,
                            KeepExcessCargo = isFreightSourceLeg
                        }
                        : new CarriageLegOrder { Order = CarriageOrder.Unload });
        }

        simulation.State.TrainServices.Add(service);
        train.AssignedServiceId = service.Id;
        train.CurrentLegIndex = 0;
        train.CurrentStopIndex = 0;
        simulation.AddDebugMessage($"{company.Name} started a passenger service between {headquarters.Name} and {destination.Name}.");
        AiStrategicEngagement.RecordCompanyAction(simulation, company.Id, AiStrategicActionCategory.Service);
    }

    private static (ResourceType resource, int sourceStopIndex)? FindCompatiblePassengerRouteFreight(
        GameState state,
        City first,
        City second)
    {
        // Each traded resource yields two options, one per direction. Flow is the source's supply
        // capped by the far end's demand, and margin is the far end's bid minus the source's ask.
        // The highest flow times margin wins: flow 5 with margin 3 scores 15 and loses to flow 2
        // with margin 10, which scores 20.
        var candidate = state.CargoMarket.TradedResources
            .SelectMany(resource => new[]
            {
                new
                {
                    Resource = resource,
                    SourceStopIndex = 0,
                    Flow = Math.Min(first.GetSupplyRate(resource),
                                    second.GetDemandRate(resource)),
                    Margin = state.CargoMarket.GetConsumerBidPrice(second, resource) -
                             state.CargoMarket.GetProducerAskPrice(first, resource)
                },
                new
                {
                    Resource = resource,
                    SourceStopIndex = 1,
                    Flow = Math.Min(second.GetSupplyRate(resource),
                                    first.GetDemandRate(resource)),
                    Margin = state.CargoMarket.GetConsumerBidPrice(first, resource) -
                             state.CargoMarket.GetProducerAskPrice(second, resource)
                }
            })
            .Where(option => option.Flow > 0 && option.Margin > 0)
            .OrderByDescending(option => option.Flow * option.Margin)
            .FirstOrDefault();
        // The result is null when no option has both positive flow and positive margin.
        return candidate is not null ? (candidate.Resource, candidate.SourceStopIndex) : null;
    }

    private static List<City> GetReachablePassengerDestinations(
        GameState state,
        Company company,
        AiOwnedNetwork network)
    {
        // A company without headquarters has no passenger destinations.
        City? headquarters = GetHeadquarters(state, company);
        if (headquarters is null)
            return new List<City>();

        // A company with no active services accepts weaker routes, needing flow 2, while one
        // already running services needs flow 4.
        int minimumFlow = state.CountActiveServices(company.Id) == 0 ? 2 : 4;
        return state.World.Cities
            .Where(city => city.Id != headquarters.Id)
            .Where(city => IsOpenPlanningCity(state, city))
            .Where(city => network.HasPath(headquarters.Location, city.Location))
            .Where(city => PassengerRouteFlow(headquarters, city) >= minimumFlow)
            .ToList();
    }

    private static AiFreightEndpoint CreateFreightEndpoint(City city)
    {
        // The endpoint keeps the city's id, name and location, with City set and Factory null.
        return new AiFreightEndpoint(city.Id, city.Name, city.Location, city, null);
    }

    private static AiFreightEndpoint CreateFreightEndpoint(Factory factory)
    {
        // The endpoint keeps the factory's id, name and location, with Factory set and City null.
        return new AiFreightEndpoint(factory.Id, factory.Name, factory.Location, null, factory);
    }
}
