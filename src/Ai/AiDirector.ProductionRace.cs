/*
 * Runs one AI turn for a company in a production-race scenario. It keeps cash and dividends in
 * order and repairs trains, then works through an ordered chain of goals: a passenger line from
 * headquarters, then enough served cities, then track and freight feeders to the race factory,
 * then export of its output. Each goal that cannot be finished yet ends the turn early, so the
 * next call resumes at the first unmet goal. The helpers reroute existing trains instead of buying
 * new ones where possible, size a cash reserve from yearly fixed costs, and lay track out from
 * headquarters one project at a time.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;
using System;
using System.Linq;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// Returns false only when the state has no race definition; every other path returns true,
    /// meaning the turn was handled here even when nothing could be done this time.
    /// </summary>
    static bool ManageProductionRace(Simulation simulation, Player president, Company company)
    {
        var state = simulation.State;
        var race = ScenarioProductionRace.Definition(state);
        if (race is null) return false;
        EnsureTreasuryShares(simulation, company);
        // The reserve is never below 2500; if RaceOperatingReserve gives 1800, 2500 is used.
        var raceReserve = Math.Max(2500, RaceOperatingReserve(state, company, state.CountActiveServices(company.Id)));
        // Treasury is topped up only once two or more services run, and only when the president's
        // funding capacity exceeds the current treasury; the target is the smaller of reserve and
        // capacity.
        if (state.CountActiveServices(company.Id) >= 2 && company.Treasury < raceReserve)
        {
            var routeCapacity = GetRouteFundingCapacity(state, company, president);
            if (routeCapacity > company.Treasury)
                TryFundCompanyTreasuryForRoute(simulation, company, Math.Min(raceReserve, routeCapacity), Math.Max(400, company.OperatingRevenue), out _);
        }
        ReplaceMissingServiceTrains(simulation, company);
        RecoverStoppedFreightServices(simulation, company);
        // Factory investment is considered only with at least two recorded valuation profits whose
        // average is positive.
        if (company.ValuationProfits.Count >= 2 && company.ValuationProfits.Average() > 0)
            ConsiderFactoryInvestments(simulation, president, company);
        var desiredDividend = RaceDividendPolicy(state, president, company);
        // The dividend is written only when it changes, so the debug message appears once per
        // change rather than every turn.
        if (company.DividendPayoutPercent != desiredDividend)
        {
            company.SetDividendPayoutPercent(desiredDividend);
            simulation.AddDebugMessage(desiredDividend == 0 ? $"{company.Name} is retaining earnings for {race.Name}." : $"{company.Name} set dividends to {desiredDividend}% to fund its president's takeover opportunities while retaining operating reserves.");
        }
        // During the initial track delay, upkeep above still runs but no new goal is pursued.
        if (IsInitialTrackDelayActive(state, company, president.AiDifficulty)) return true;
        var hq = GetHeadquarters(state, company);
        if (hq is null) return true;
        var progress = ScenarioProductionRace.Progress(state, company);
        // First goal: a passenger service from headquarters to the nearest other city that
        // supplies passengers. Nothing else happens until it runs, even if no such city exists.
        if (!progress.PassengerRunning)
        {
            var passengerTown = state.World.Cities.Where(city => city.Id != hq.Id && city.PassengerSupplyRate > 0)
                .OrderBy(city => ApproximateDistance(hq.Location, city.Location)).FirstOrDefault();
            if (passengerTown is not null)
                EnsureRaceService(simulation, company, CreateFreightEndpoint(hq), CreateFreightEndpoint(passengerTown), ResourceType.Passengers);
            return true;
        }
        // At least three cities must be served even when the race asks for fewer.
        if (progress.CitiesServed < Math.Max(3, race.MinimumCitiesServed))
        {
            var served = state.TrainServices.Where(service => service.CompanyId == company.Id && service.IsEnabled && service.IsRunning)
                .SelectMany(service => state.TrainRoutes.First(route => route.Id == service.TrainRouteId).Stops)
                .Select(stop => stop.CityId).ToHashSet();
            // Only towns within MaxRouteTargetCities distance of headquarters qualify; if none do,
            // the turn falls through to the factory goals.
            var nearestUnservedTown = state.World.Cities
                .Where(city => !served.Contains(city.Id) && city.PassengerSupplyRate > 0)
                .Where(city => ApproximateDistance(hq.Location, city.Location) <= MaxRouteTargetCities)
                .OrderBy(city => ApproximateDistance(hq.Location, city.Location))
                .FirstOrDefault();
            if (nearestUnservedTown is not null)
            {
                // Extending a running passenger route is tried before a new service from
                // headquarters.
                if (!TryExtendRacePassengerRoute(simulation, company, nearestUnservedTown))
                    EnsureRaceService(simulation, company, CreateFreightEndpoint(hq), CreateFreightEndpoint(nearestUnservedTown), ResourceType.Passengers);
                return true;
            }
        }
        var factory = ScenarioProductionRace.Factory(state);
        if (factory is null) return true;
        // With a single service, factory work waits until the company has a positive average
        // profit.
        if (state.CountActiveServices(company.Id) == 1 && (company.ValuationProfits.Count < 2 || company.ValuationProfits.Average() <= 0)) return true;
        // EnsureRaceTrack reports true only once track already connects, so each call here ends
        // the turn while track is still being built or funded.
        if (!EnsureRaceTrack(simulation, company, factory.Location, factory.Name)) return true;
        if (!FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear)) return true;
        var destination = state.World.Cities.FirstOrDefault(city => city.Name == race.DestinationCity);
        // Export begins once the race's minimum production is reached and stops once exports reach
        // the race quantity or an export service already exists.
        if (destination is not null && progress.Produced >= race.MinimumProduced)
        {
            if (progress.Exported >= race.Quantity) return true;
            if (HasFreightService(state, company.Id, factory.Id, destination.Id, race.Resource)) return true;
            // The company's factory output must cover what is still owed; with quantity 10 and 4
            // exported, an output of 6 or more qualifies.
            if (factory.GetOutput(company.Id) >= race.Quantity - progress.Exported)
            {
                if (!EnsureRaceTrack(simulation, company, destination.Location, destination.Name)) return true;
                // An existing empty feeder is reused for export before a new export service is
                // created.
                if (TryReassignCharterFeeder(simulation, company, factory, destination, race.Resource)) return true;
                EnsureRaceService(simulation, company, CreateFreightEndpoint(factory), CreateFreightEndpoint(destination), race.Resource);
                return true;
            }
        }
        // Distinct merges the two inputs when they are the same resource. Each source is the
        // nearest supply site other than the factory and may be null.
        var inputs = new[] { factory.PrimaryInput, factory.SecondaryInput }.Distinct()
            .Select(resource => new
            {
                Resource = resource,
                Source = GetFreightSupplyEndpoints(state, company, resource)
                    .Where(site => site.Id != factory.Id)
                    .OrderBy(site => ApproximateDistance(site.Location, factory.Location))
                    .FirstOrDefault()
            }).ToList();
        foreach (var input in inputs)
        {
            // A missing source or unfinished track for any input ends the turn.
            if (input.Source is null || !EnsureRaceTrack(simulation, company, input.Source.Location, input.Source.Name)) return true;
        }
        var ownedFreightTrains = state.CompanyTrains.Where(train => train.CompanyId == company.Id && train.TotalCargoCapacity > 0).ToList();
        if (!ownedFreightTrains.Any()) TryUnlockRaceFreightDesign(simulation, president, company);
        // Charter funding is raised only when no input feeder exists and the company still owns no
        // freight train after the unlock attempt.
        if (!inputs.Any(input => HasFreightService(state, company.Id, input.Source.Id, factory.Id, input.Resource))
            && !state.CompanyTrains.Any(train => train.CompanyId == company.Id && train.TotalCargoCapacity > 0))
        {
            // The cheapest buyable types are repeated up to the input count or their remaining
            // stock, then the first inputs.Count are kept. With two inputs, if the cheapest type
            // has 1 left and the next has 5, one of each is chosen.
            var chartered = state.TrainTypes.Values
                .Where(type => CanBuyRaceFreightType(state, company, type))
                .OrderBy(type => state.GetTrainPurchaseCost(company, type))
                .SelectMany(type => Enumerable.Repeat(type, Math.Min(inputs.Count, TrainCatalogue.GetRemainingQuantity(state, type))))
                .Take(inputs.Count).ToList();
            if (chartered.Count == 0) return true;
            int additionalTrains = chartered.Count;
            // Operations upgrades are needed only beyond current capacity: 1 active service plus 2
            // new trains against 2 operations gives one upgrade.
            int additionalOperations = Math.Max(0, state.CountActiveServices(company.Id) + additionalTrains - company.Operations);
            var charterBatches = Math.Max(race.Quantity, race.MinimumProduced);
            decimal charterPurchases = chartered.Sum(type => state.GetTrainPurchaseCost(company, type));
            // Each input is costed for at least 20 units, with the primary input counted twice per
            // batch. At 15 batches that is 30 primary and 20 secondary units; at 8 batches both
            // are 20.
            decimal charterFuel = inputs.Sum(input => GetFreightProducerCost(state, input.Source, input.Resource) * Math.Max(20, charterBatches * (input.Resource == factory.PrimaryInput ? 2 : 1)));
            // The target sums purchases, upgrades, the reserve at the planned service count, four
            // years of train maintenance and input costs; a failed funding attempt ends the turn.
            decimal charterCost = charterPurchases + additionalOperations * state.GetOperationsUpgradeCost(company) + RaceOperatingReserve(state, company, state.CountActiveServices(company.Id) + additionalTrains) + chartered.Sum(type => type.MaintenancePerYear) * 4 + charterFuel;
            if (!TryFundCompanyTreasuryForRoute(simulation, company, charterCost, Math.Max(400, company.OperatingRevenue), out _)) return true;
        }
        // This runs before the per-input services so a lone train alternates inputs instead of
        // being asked to start a second service.
        if (TryAlternateSingleRaceFeeder(simulation, company, factory)) return true;
        foreach (var input in inputs)
        {
            // Services are ensured in input order and the turn stops at the first one not yet in
            // place.
            if (!EnsureRaceService(simulation, company, input.Source, CreateFreightEndpoint(factory), input.Resource)) return true;
        }
        // After the factory has produced anything and the export service is in place, one more
        // passenger service is added if served cities are still below the race minimum. Here there
        // is no floor of three and no distance limit.
        if (destination is not null && factory.GetInventory(company.Id).LifetimeProductsProduced > 0
            && EnsureRaceService(simulation, company, CreateFreightEndpoint(factory), CreateFreightEndpoint(destination), race.Resource)
            && ScenarioProductionRace.Progress(state, company).CitiesServed < race.MinimumCitiesServed)
        {
            var serviced = state.TrainServices.Where(service => service.CompanyId == company.Id && service.IsEnabled && service.IsRunning)
                .SelectMany(service => state.TrainRoutes.First(route => route.Id == service.TrainRouteId).Stops)
                .Select(stop => stop.CityId).ToHashSet();
            var nearestUnservedTown = state.World.Cities
                .Where(city => !serviced.Contains(city.Id) && city.PassengerSupplyRate > 0)
                .OrderBy(city => ApproximateDistance(hq.Location, city.Location))
                .FirstOrDefault();
            if (nearestUnservedTown is not null)
                EnsureRaceService(simulation, company, CreateFreightEndpoint(hq), CreateFreightEndpoint(nearestUnservedTown), ResourceType.Passengers);
        }
        return true;
    }

    /// <summary>
    /// With a single freight train and two different inputs, that train feeds both in turn: once
    /// the factory holds more batches' worth of the input it carries than of the other, the empty
    /// feeder is switched to the other input's nearest source. Returns true while this single
    /// feeder is being managed, so the caller does not start a second input service.
    /// </summary>
    static bool TryAlternateSingleRaceFeeder(Simulation simulation, Company company, Factory factory)
    {
        var state = simulation.State;
        if (factory.PrimaryInput == factory.SecondaryInput) return false;
        var freightTrains = state.CompanyTrains.Where(train => train.CompanyId == company.Id && train.TotalCargoCapacity > 0).ToList();
        if (freightTrains.Count != 1) return false;
        var train = freightTrains[0];
        var service = state.TrainServices.FirstOrDefault(candidate => candidate.CompanyId == company.Id && candidate.CompanyTrainId == train.Id);
        var route = service is null ? null : state.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
        // Without a feeder into this factory yet, the caller starts the first input service.
        if (service is null || route is null || !route.Stops.Any(stop => stop.FactoryId == factory.Id)) return false;
        // The input carried is read from the load types in the service's orders. A train whose
        // orders name both inputs or neither is left to the caller.
        var carried = new[] { factory.PrimaryInput, factory.SecondaryInput }
            .Where(resource => service.OrdersByLegIndex.Values.Any(orders => orders.Values.Any(order => order.LoadType == GetLoadType(resource))))
            .ToList();
        if (carried.Count != 1) return false;
        var currentInput = carried[0];
        var otherInput = currentInput == factory.PrimaryInput ? factory.SecondaryInput : factory.PrimaryInput;
        var inventory = factory.GetInventory(company.Id);
        // The primary input is used two to one, so its stock counts in batches of two.
        decimal Batches(ResourceType resource) => resource == factory.PrimaryInput ? inventory.PrimaryInput / 2m : inventory.SecondaryInput;
        // The train keeps its input while the factory has room for it and holds no more batches of
        // it than of the other. Primary stock 6 means 3 batches; against secondary stock 2, the
        // train is switched.
        if (factory.GetInputFreeCapacity(company.Id, currentInput) > 0 && Batches(currentInput) <= Batches(otherInput)) return true;
        // Only an empty train standing at a stop is switched, so no cargo is carried to the wrong place.
        if (train.LoadsByCarriageId.Values.Any(load => !load.IsEmpty) || train.RunState is TrainRunState.Running or TrainRunState.PositioningToRouteStart) return true;
        var source = GetFreightSupplyEndpoints(state, company, otherInput)
            .Where(site => site.Id != factory.Id)
            .OrderBy(site => ApproximateDistance(site.Location, factory.Location))
            .FirstOrDefault();
        if (source is null) return true;
        // The replacement route runs from the other input's source to the factory.
        var replacement = CreateFreightRoute(company, source, state.TrainRoutes);
        AddFreightRouteStop(replacement, CreateFreightEndpoint(factory), state.TrainRoutes);
        // An unreachable route leaves the old one in place but still returns true, so the caller
        // starts no extra service.
        if (!TrainRouteValidationService.ValidateForServiceStart(state, train, replacement).CanReachNextDestination) return true;
        TrainRouteEditingService.ReplaceRoute(state, route, replacement);
        var loadType = GetLoadType(otherInput);
        // Legs leaving the first stop, the source, load the new input and keep excess cargo. All
        // other legs and all non-freight carriages unload.
        for (var leg = 0; leg < route.Legs.Count; leg++)
        {
            var isSourceLeg = route.Legs[leg].FromStopIndex == 0;
            service.OrdersByLegIndex[leg] = train.Carriages.ToDictionary(carriage => carriage.Id, carriage => carriage.Kind == CarriageKind.Freight
                ? new CarriageLegOrder { Order = isSourceLeg ? CarriageOrder.Load : CarriageOrder.Unload, LoadType = isSourceLeg ? loadType : null, KeepExcessCargo = isSourceLeg }
                : new CarriageLegOrder { Order = CarriageOrder.Unload });
        }
        simulation.AddDebugMessage($"{company.Name} switched its single feeder to carry {otherInput} to {factory.Name}.");
        return true;
    }

    /// <summary>
    /// Turns an enabled, running, empty train that stops at the factory and loads the race resource
    /// into an export train from factory to destination. It returns true on the first service
    /// rerouted and false if none qualifies or none can reach the new route.
    /// </summary>
    static bool TryReassignCharterFeeder(Simulation simulation, Company company, Factory factory, City destination, ResourceType resource)
    {
        var state = simulation.State;
        foreach (var service in state.TrainServices.Where(existing => existing.CompanyId == company.Id && existing.IsEnabled && existing.IsRunning))
        {
            var train = state.CompanyTrains.FirstOrDefault(candidate => candidate.Id == service.CompanyTrainId);
            var route = state.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
            if (train is null || route is null || train.LoadsByCarriageId.Values.Any(load => !load.IsEmpty)) continue;
            // Stops are matched by map location, not by factory id.
            if (!route.Stops.Any(stop => stop.Location == factory.Location)) continue;
            if (!service.OrdersByLegIndex.Values.Any(orders => orders.Values.Any(order => order.LoadType == GetLoadType(resource) && order.Order is CarriageOrder.Load or CarriageOrder.UnloadAndLoad))) continue;

            var replacement = CreateFreightRoute(company, CreateFreightEndpoint(factory), state.TrainRoutes);
            AddFreightRouteStop(replacement, CreateFreightEndpoint(destination), state.TrainRoutes);
            // A failed validation moves on to the next candidate service instead of giving up.
            if (!TrainRouteValidationService.ValidateForServiceStart(state, train, replacement).CanReachNextDestination) continue;
            TrainRouteEditingService.ReplaceRoute(state, route, replacement);
            // The legs counted here come from the route passed to ReplaceRoute. Leg 0 loads the
            // resource to full carriage capacity; later legs carry no freight orders and unload.
            for (var leg = 0; leg < route.Legs.Count; leg++)
                service.OrdersByLegIndex[leg] = train.Carriages.ToDictionary(carriage => carriage.Id, carriage => leg == 0
                    ? new CarriageLegOrder { Order = CarriageOrder.Load, LoadType = GetLoadType(resource) }
                    : new CarriageLegOrder { Order = CarriageOrder.Unload });
            simulation.AddDebugMessage($"{company.Name} reassigned an empty feeder to export its completed charter batch to {destination.Name}.");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Yearly fixed cost is the one-period administration cost times the planned services (at least
    /// one), plus warehouse maintenance and all train upkeep. Four years of it, floored at 750, is
    /// added to the lifecycle replacement reserve. With administration 100, two services, warehouse
    /// 50 and upkeep 200, that is 1800 plus the replacement reserve.
    /// </summary>
    static decimal RaceOperatingReserve(GameState state, Company company, int plannedServices)
    {
        var trainUpkeepPerYear = state.CompanyTrains.Where(train => train.CompanyId == company.Id)
            .Sum(train => TrainStateMachine.GetMaintenanceCostPerYear(state, train));
        var yearlyFixedCost = state.CalculateCompanyAdministrationCost(company, 1) * Math.Max(1, plannedServices)
            + state.CalculateCompanyWarehouseMaintenanceCost(company) + trainUpkeepPerYear;
        return Math.Max(750, yearlyFixedCost * 4) + GetLifecycleReplacementReserve(state, company, GetCompanyProfile(state, company));
    }

    /// <summary>
    /// Extends the first suitable running passenger service with one more stop at the given town.
    /// Returning true means the town was added or track toward it is still pending; false means no
    /// service could take it.
    /// </summary>
    static bool TryExtendRacePassengerRoute(Simulation simulation, Company company, City town)
    {
        var state = simulation.State;
        foreach (var service in state.TrainServices.Where(existing => existing.CompanyId == company.Id && existing.IsEnabled && existing.IsRunning))
        {
            var train = state.CompanyTrains.FirstOrDefault(candidate => candidate.Id == service.CompanyTrainId);
            var route = state.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
            if (train is null || route is null || !state.TrainTypes.TryGetValue(train.TrainTypeId, out var type)) continue;
            // Any order loading a non-passenger type rules the service out, so freight feeders are
            // never extended.
            if (service.OrdersByLegIndex.Values.Any(orders => orders.Values.Any(order => order.LoadType is not null and not CarriageLoadType.Passenger))) continue;
            // A RangeStops of zero places no limit on the number of stops.
            if (type.RangeStops > 0 && route.Stops.Count >= type.RangeStops) continue;
            // Unfinished track returns true rather than trying another service, because the track
            // is needed whichever service is extended.
            if (!EnsureRaceTrack(simulation, company, town.Location, town.Name)) return true;
            var extended = new TrainRoute { CompanyId = company.Id, Pattern = route.Pattern, Stops = route.Stops.ToList() };
            TrainRouteBuilderService.AddStop(extended, town, state.TrainRoutes);
            if (!TrainRouteValidationService.ValidateForServiceStart(state, train, extended).CanReachNextDestination) continue;
            TrainRouteEditingService.ReplaceRoute(state, route, extended);
            // Every leg gets passenger carriages unloading and loading passengers; other carriages
            // only unload.
            foreach (var leg in Enumerable.Range(0, route.Legs.Count)) service.OrdersByLegIndex[leg] = train.Carriages.ToDictionary(carriage => carriage.Id, carriage => carriage.Kind == CarriageKind.Passenger ? new CarriageLegOrder { Order = CarriageOrder.UnloadAndLoad, LoadType = CarriageLoadType.Passenger } : new CarriageLegOrder { Order = CarriageOrder.Unload });
            simulation.AddDebugMessage($"{company.Name} extended its passenger service to {town.Name}, reserving its next train for factory inputs.");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true only when the target is headquarters or a company path already reaches it.
    /// Otherwise it may start building and returns false, so callers wait until the track exists.
    /// </summary>
    static bool EnsureRaceTrack(Simulation simulation, Company company, HexCoordinate target, string targetName)
    {
        var state = simulation.State;
        var hq = GetHeadquarters(state, company);
        if (target == hq.Location || (TrackRouteFinder.FindPath(state, company.Id, hq.Location, target)?.Count ?? 0) > 0) return true;
        // Only one construction project at a time: any edge the company is building or has queued
        // blocks a new one.
        if (state.World.Edges.Any(edge => edge.BuildingCompanyId == company.Id || edge.QueuedCompanyId == company.Id)) return false;
        var preview = state.FindTrackRoute(company.Id, hq.Location, target, false, TrackConstructionMode.LayTrack, false);
        if (!preview.IsValid) return false;
        var reserve = RaceOperatingReserve(state, company, state.CountActiveServices(company.Id));
        // Funding must cover the previewed track cost plus the operating reserve, so building
        // never drains operating cash.
        if (!TryFundCompanyTreasuryForRoute(simulation, company, preview.TotalCost + reserve, Math.Max(400, company.OperatingRevenue), out var funding)) return false;
        if (state.TryBuildTrackRoute(company.Id, hq.Location, target, false, out var error)) simulation.AddDebugMessage($"{company.Name} is building toward {targetName} for {state.VictoryCondition.ProductionRace.Name}.");
        else if (!string.IsNullOrEmpty(error)) RecordFinancingDecision(company.Id, error);
        return false;
    }
}
