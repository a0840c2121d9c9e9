/*
 * Keeps an AI company's train services productive. It starts passenger services for idle trains
 * while service slots remain, and restarts freight services that stopped on rejected cargo. When a
 * priority freight route has no train or no slot, it frees one by removing a weak freight service.
 * It also retires a service that has earned nothing for a long time, at most once per company per
 * year. Every change goes through a command applied by TryApplySucceeded, and follow-up
 * bookkeeping such as AiStrategicEngagement records and LastServiceRetirementYear happens only
 * when that command succeeds.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// Pairs idle passenger-capable trains with passenger destinations the company does not yet
    /// serve, up to the number of free service slots, and starts one service per pair.
    /// </summary>
    private static void CreateAndStartSimpleServices(
        Simulation simulation,
        Company company,
        AiCompanyOpportunities opportunities)
    {
        var headquarters = GetHeadquarters(simulation.State, company);

        if (headquarters is null)
        {
            return;
        }

        // Rusted trains and trains already assigned to a service are excluded. Ordering by a bool
        // puts false first, so trains with no cargo capacity come ahead of mixed trains, and
        // within each group the largest passenger capacity comes first.
        var idlePassengerTrains = simulation.State.CompanyTrains
            .Where(train => train.CompanyId == company.Id)
            .Where(train => train.Status != TrainStatus.Rusted)
            .Where(train => train.AssignedServiceId is null)
            .Where(train => train.Carriages.Any(carriage => carriage.Kind == CarriageKind.Passenger))
            .OrderBy(train => train.TotalCargoCapacity > 0)
            .ThenByDescending(train => train.TotalPassengerCapacity)
            .ToList();

        if (idlePassengerTrains.Count == 0)
        {
            return;
        }

        var operationsLimit = company.Operations;
        var activeServiceCount = simulation.State.CountActiveServices(company.Id);
        // Math.Max clamps the count at zero when active services already exceed the limit. For
        // example, Operations 5, 3 active services and 1 reserved factory-chain slot leave 1 new
        // service.
        var newServiceCount = Math.Max(0, operationsLimit - activeServiceCount);
        newServiceCount = Math.Max(0, newServiceCount - GetReservedFactoryChainServiceCount(simulation.State, company));
        var profile = GetCompanyProfile(simulation.State, company);

        // A PassengerMagnate gives up one more slot whenever some contract opportunity has no
        // freight service yet. That slot is then not spent on passenger expansion.
        if (profile.Personality == AiPersonality.PassengerMagnate &&
            opportunities.Contracts.Count > 0 &&
            !opportunities.Contracts.Any(opportunity => HasFreightService(
                simulation.State,
                company.Id,
                opportunity.Source.Id,
                opportunity.Destination.Id,
                opportunity.Contract.Resource)))
        {
            newServiceCount = Math.Max(0, newServiceCount - 1);
        }

        if (newServiceCount <= 0)
        {
            return;
        }

        // Gathers every city that appears after the first stop of any route used by the company's
        // services. Destinations already reached this way are not offered again.
        var existingDestinationIds = simulation.State.TrainServices
            .Where(service => service.CompanyId == company.Id)
            .Join(
                simulation.State.TrainRoutes,
                service => service.TrainRouteId,
                route => route.Id,
                (service, route) => route.Stops.Skip(1).Select(stop => stop.CityId))
            .SelectMany(cityIds => cityIds)
            .ToHashSet();

        var destinations = opportunities.PassengerDestinations
            .Where(city => !existingDestinationIds.Contains(city.Id))
            .OrderByDescending(PassengerScore)
            .ToList();

        if (destinations.Count == 0)
        {
            return;
        }

        // Zip stops at the shorter sequence, so 3 allowed trains and 2 destinations start 2
        // services. The best-ranked train is paired with the highest-scoring destination.
        foreach (var (train, destination) in idlePassengerTrains
                     .Take(newServiceCount)
                     .Zip(destinations))
        {
            CreateAndStartPassengerService(simulation, company, train, headquarters, destination);
        }
    }

    /// <summary>
    /// Handles the company's trains that carry a cargo-buyer warning. Only a service that is both
    /// disabled and not running is touched.
    /// </summary>
    private static void RecoverStoppedFreightServices(Simulation simulation, Company company)
    {
        var failedTrains = simulation.State.CompanyTrains
            .Where(train => train.CompanyId == company.Id && train.HasCargoBuyerWarning)
            .ToList();

        foreach (var train in failedTrains)
        {
            var service = simulation.State.TrainServices.FirstOrDefault(
                candidate => candidate.CompanyId == company.Id && candidate.CompanyTrainId == train.Id);

            if (service is null || service.IsEnabled || service.IsRunning)
            {
                continue;
            }

            // The overflow policy is applied before any restart so the restarted service disposes
            // of surplus cargo instead of stranding again.
            ConfigureAiFreightOverflowPolicy(service, train);

            // If there is cargo to release and clearing it fails, this train is skipped for this
            // pass and is not restarted.
            if (TrainStateMachine.GetReleasableCargoQuantity(train) > 0 &&
                !TryApplySucceeded(
                    simulation,
                    new ClearTrainCargoCommand(company.Id, train.Id),
                    $"{company.Name} cleared rejected cargo from {train.Name}."))
            {
                continue;
            }

            // A restart needs every carriage load to be empty and the company to have room to
            // start a service. Cargo that could not be released therefore blocks the restart.
            if (!train.LoadsByCarriageId.Values.Any(load => !load.IsEmpty) &&
                simulation.State.CanStartService(company))
            {
                if (TryApplySucceeded(
                        simulation,
                        new SetTrainServiceRunningCommand(company.Id, service.Id, true),
                        $"{company.Name} restarted {train.Name} after clearing rejected freight."))
                {
                    // The recovery attempt is recorded only when the restart command succeeds.
                    AiStrategicEngagement.RecordCompanyRecoveryAttempt(simulation, company.Id, "rejected_freight", true);
                }
            }
        }
    }

    /// <summary>
    /// Sets the freight carriages of a service so rejected overflow cannot strand the train again:
    /// unloading orders dispose of what the buyer cannot take instead of carrying it on, and
    /// loading orders buy no more than the next stop can take.
    /// </summary>
    private static void ConfigureAiFreightOverflowPolicy(TrainService service, CompanyTrain train)
    {
        var freightCarriageIds = train.Carriages
            .Where(carriage => carriage.Kind == CarriageKind.Freight)
            .Select(carriage => carriage.Id)
            .ToHashSet();
        foreach (var orders in service.OrdersByLegIndex.Values)
        {
            foreach (var (carriageId, order) in orders)
            {
                // Passenger carriages keep their orders unchanged.
                if (!freightCarriageIds.Contains(carriageId))
                    continue;
                // An UnloadAndLoad order matches both checks and receives both settings.
                if (order.Order is CarriageOrder.Unload or CarriageOrder.UnloadAndLoad)
                    order.KeepExcessCargo = false;
                if (order.Order is CarriageOrder.Load or CarriageOrder.UnloadAndLoad)
                    order.LimitPurchasesToNextStopCapacity = true;
            }
        }
    }

    /// <summary>
    /// Removes one freight service when an unserved contract or priority market route exists but
    /// the company lacks an idle freight train or a free service slot.
    /// </summary>
    private static void MakeRoomForPriorityFreightService(
        Simulation simulation,
        Company company,
        AiCompanyOpportunities opportunities)
    {
        var missingContract = opportunities.Contracts.Any(opportunity => !HasFreightService(
            simulation.State,
            company.Id,
            opportunity.Source.Id,
            opportunity.Destination.Id,
            opportunity.Contract.Resource));
        // A market route counts as a priority only when either endpoint factory has a service
        // priority above 1 and no freight service covers it.
        var missingMarketFreight = opportunities.MarketFreight.Any(opportunity =>
            Math.Max(
                    GetFactoryServicePriority(simulation.State, company, opportunity.Source.Factory),
                    GetFactoryServicePriority(simulation.State, company, opportunity.Destination.Factory)) > 1m &&
            !HasFreightService(
                simulation.State,
                company.Id,
                opportunity.Source.Id,
                opportunity.Destination.Id,
                opportunity.Resource));

        if (!missingContract && !missingMarketFreight)
        {
            return;
        }

        var hasIdleFreightTrain = simulation.State.CompanyTrains.Any(train =>
            train.CompanyId == company.Id &&
            train.Status != TrainStatus.Rusted &&
            train.AssignedServiceId is null &&
            train.Carriages.Any(carriage => carriage.Kind == CarriageKind.Freight));
        var hasActiveServiceCapacity = simulation.State.CountActiveServices(company.Id) < company.Operations;

        if (hasIdleFreightTrain && hasActiveServiceCapacity)
        {
            return;
        }

        // True when a producer factory the company may operate has output on a route it does not
        // yet serve. This widens which running services may be replaced.
        var outputWaiting = opportunities.MarketFreight.Any(opportunity =>
            opportunity.Source.Factory is { Kind: FactoryKind.Producer } factory &&
            CanCompanyOperateFactory(simulation.State, company, factory) &&
            !HasFreightService(
                simulation.State,
                company.Id,
                opportunity.Source.Id,
                opportunity.Destination.Id,
                opportunity.Resource));

        // A candidate must have a freight carriage and be completely empty. It must also be
        // disabled or stopped, or, with output waiting, have zero lifetime revenue on a known
        // route with no factory stops. Because && binds tighter than ||, that zero-revenue clause
        // forms a single alternative. Ordering by a bool puts fully stopped services first, then
        // the lowest lifetime revenue.
        var replaceable = (
            from service in simulation.State.TrainServices
            where service.CompanyId == company.Id
            let train = simulation.State.CompanyTrains.FirstOrDefault(train => train.Id == service.CompanyTrainId)
            let route = simulation.State.TrainRoutes.FirstOrDefault(route => route.Id == service.TrainRouteId)
            where train is not null
                  && train.Carriages.Any(carriage => carriage.Kind == CarriageKind.Freight)
                  && train.LoadsByCarriageId.Values.All(load => load.IsEmpty)
                  && (!service.IsEnabled || !service.IsRunning || outputWaiting
                      && service.LifetimeRevenue == 0
                      && route is not null
                      && route.Stops.All(stop => stop.FactoryId is null))
            orderby service.IsEnabled || service.IsRunning, service.LifetimeRevenue
            select new { service, train, route }).FirstOrDefault();

        if (replaceable is null)
        {
            return;
        }

        // The action is recorded only when the removal succeeds.
        if (TryApplySucceeded(
            simulation,
            new RemoveTrainServiceCommand(company.Id, replaceable.service.Id),
            $"{company.Name} retired an unproductive freight service to pursue a priority cargo route."))
        {
            AiStrategicEngagement.RecordCompanyAction(
                simulation,
                company.Id,
                AiStrategicActionCategory.Service);
        }
    }

    /// <summary>
    /// Retires at most one long-idle, zero-revenue service per company per year, leaving its train
    /// free for reuse.
    /// </summary>
    private static void RetireMatureZeroRevenueService(Simulation simulation, Company company)
    {
        var state = simulation.State;

        // A retirement already made this year ends the call.
        if (LastServiceRetirementYear.GetValueOrDefault(company.Id) == state.CurrentYear)
        {
            return;
        }

        // Routes touching the company's priority processor factory are never retired.
        var protectedFactoryId = GetPriorityProcessorFactory(state, company)?.Id;

        // Age is counted from the later of creation and last delivery. For example, CreatedYear
        // 10, LastDeliveryYear 12 and CurrentYear 15 give 3 years, which must reach
        // MatureZeroRevenueServiceYears. A CreatedYear of 0 excludes the service. Candidates must
        // be empty and not serve an active contract. The oldest one goes first, with Id breaking
        // ties.
        var mature = (
            from service in state.TrainServices
            where service.CompanyId == company.Id
                  && service.CreatedYear > 0
                  && state.CurrentYear - Math.Max(service.CreatedYear, service.LastDeliveryYear) >= MatureZeroRevenueServiceYears
                  && service.LifetimeRevenue == 0
            let train = state.CompanyTrains.FirstOrDefault(item => item.Id == service.CompanyTrainId)
            let route = state.TrainRoutes.FirstOrDefault(item => item.Id == service.TrainRouteId)
            where train is not null
                  && train.LoadsByCarriageId.Values.All(load => load.IsEmpty)
                  && route is not null
                  && (!protectedFactoryId.HasValue || route.Stops.All(stop => !StopMatchesEndpoint(stop, protectedFactoryId.Value)))
                  && !IsActiveContractService(state, company, service, route)
            orderby Math.Max(service.CreatedYear, service.LastDeliveryYear), service.Id
            select new { service, train, route }).FirstOrDefault();

        if (mature is null)
        {
            return;
        }

        if (TryApplySucceeded(
            simulation,
            new RemoveTrainServiceCommand(company.Id, mature.service.Id),
            $"{company.Name} retired a mature zero-revenue service for future reuse."))
        {
            // The year is stored only after a successful removal, so a failed attempt can be
            // retried in the same year.
            LastServiceRetirementYear[company.Id] = state.CurrentYear;
            AiStrategicEngagement.RecordCompanyAction(
                simulation,
                company.Id,
                AiStrategicActionCategory.Service);
        }
    }

    /// <summary>
    /// A service whose route still serves an active contract at one of its endpoints
    /// must never be retired by the maturity sweep.
    /// </summary>
    private static bool IsActiveContractService(
        GameState state,
        Company company,
        TrainService service,
        TrainRoute route) =>
        state.PublicContracts.Where(contract => contract.IsActiveAt(state.CurrentYear, state.CurrentMonth)
            && (!contract.IsPrivate || contract.SecuredCompanyId == company.Id))
        .Any(contract => route.Stops.Any(stop => StopMatchesEndpoint(stop, contract.DestinationCityId))
            && (!contract.OriginCityId.HasValue
                || route.Stops.Any(stop => StopMatchesEndpoint(stop, contract.OriginCityId.Value)))
            && service.OrdersByLegIndex.Values
                .SelectMany(orders => orders.Values)
                .Any(order => order.LoadType == GetLoadType(contract.Resource)));

    /// <summary>
    /// True when any active, secured private contract is held by this company.
    /// </summary>
    private static bool HasOutstandingSecuredContract(GameState state, Company company) =>
        state.PublicContracts.Any(contract =>
            contract.IsSecuredPrivate
            && contract.SecuredCompanyId == company.Id
            && contract.IsActiveAt(state.CurrentYear, state.CurrentMonth));
}
