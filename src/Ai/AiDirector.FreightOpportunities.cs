/*
 * Finds freight work for AI companies by gathering the cities and factories that can supply or
 * take a resource, sizing how much each can move and pricing each end from the cargo market.
 * Contract, freight-goal and market opportunities are each built from these endpoints and kept
 * only where the company's own network joins source to destination. They are then ranked by flow,
 * margin and factory priorities. A priority processor factory, picked by service factor and
 * lead-investor standing, lifts routes that touch it, and projects left untouched for too long
 * stop counting. Nothing is cached, so every call reads the current game state afresh.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// Cities come first in the result, followed by factories, which matters when later orderings
    /// tie. A producer counts only when the company's own producer supply rate is positive; any
    /// other factory kind counts only when its output for the company is positive.
    /// </summary>
    private static List<AiFreightEndpoint> GetFreightSupplyEndpoints(GameState state, Company company, ResourceType resource)
    {
        return state.World.Cities
            .Where(city => IsOpenPlanningCity(state, city) && city.GetSupplyRate(resource) > 0)
            .Select(CreateFreightEndpoint)
            .Concat(state.World.Factories
                .Where(factory => FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear))
                .Where(factory => CanCompanyOperateFactory(state, company, factory))
                .Where(factory => factory.OutputResource == resource)
                .Where(factory => factory.Kind == FactoryKind.Producer
                    ? FactoryInvestmentService.GetCompanyProducerSupplyRate(state, factory, company.Id) > 0
                    : factory.GetOutput(company.Id) > 0)
                .Select(CreateFreightEndpoint))
            .ToList();
    }

    /// <summary>
    /// Only processors can be factory destinations, and only while they still have free input
    /// capacity for this resource and company. Cities need a positive demand rate.
    /// </summary>
    private static List<AiFreightEndpoint> GetFreightDemandEndpoints(GameState state, Company company, ResourceType resource)
    {
        return state.World.Cities
            .Where(city => IsOpenPlanningCity(state, city) && city.GetDemandRate(resource) > 0)
            .Select(CreateFreightEndpoint)
            .Concat(state.World.Factories
                .Where(factory => factory.Kind == FactoryKind.Processor)
                .Where(factory => FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear))
                .Where(factory => CanCompanyOperateFactory(state, company, factory))
                .Where(factory => factory.Accepts(resource))
                .Where(factory => GetProcessorInputFreeCapacity(factory, company.Id, resource) > 0)
                .Select(CreateFreightEndpoint))
            .ToList();
    }

    /// <summary>
    /// For a city, the larger of its supply rate and the auction haulage supply the company holds
    /// there. A producer uses the larger of its company supply rate and its whole-unit supply pool;
    /// for example, a rate of 4 and a pool of 6.7 floor to 6 and give 6. Any other factory gives
    /// its company output.
    /// </summary>
    private static int GetFreightSupply(GameState state, Company company, AiFreightEndpoint endpoint, ResourceType resource)
    {
        if (endpoint.City != null)
        {
            return Math.Max(endpoint.City.GetSupplyRate(resource),
                state.GetAuctionHaulageSupply(company.Id, endpoint.City.Id, resource));
        }

        var factory = endpoint.Factory;
        if (factory == null || factory.OutputResource != resource)
        {
            return 0;
        }

        // The pool read is the company's own inventory pool when the factory runs on company
        // service, otherwise the factory-wide pool.
        return factory.Kind == FactoryKind.Producer
            ? Math.Max(FactoryInvestmentService.GetCompanyProducerSupplyRate(state, factory, company.Id),
                (int)Math.Floor(FactoryInvestmentService.UsesCompanyService(state, factory) ? factory.GetInventory(company.Id).ProducerSupplyPool : factory.ProducerSupplyPool))
            : factory.GetOutput(company.Id);
    }

    /// <summary>
    /// A city reports its demand rate, a factory its free input capacity for the company, and an
    /// empty endpoint 0. The factory kind is not checked here.
    /// </summary>
    private static int GetFreightDemand(Company company, AiFreightEndpoint endpoint, ResourceType resource)
    {
        return endpoint.City == null
            ? endpoint.Factory == null ? 0 : GetProcessorInputFreeCapacity(endpoint.Factory, company.Id, resource)
            : endpoint.City.GetDemandRate(resource);
    }

    private static int GetProcessorInputFreeCapacity(Factory factory, Guid companyId, ResourceType resource)
    {
        return factory.GetInputFreeCapacity(companyId, resource);
    }

    /// <summary>
    /// Price paid at the source. A city uses its producer ask price and a bare endpoint uses the
    /// plain unit price. A producer is priced at its market city's ask, given its supply rate, or
    /// at the unit price when it has no market city.
    /// </summary>
    private static decimal GetFreightProducerCost(GameState state, AiFreightEndpoint endpoint, ResourceType resource)
    {
        if (endpoint.City != null)
        {
            return state.CargoMarket.GetProducerAskPrice(endpoint.City, resource);
        }

        if (endpoint.Factory == null)
        {
            return state.CargoMarket.GetUnitPrice(resource);
        }

        if (endpoint.Factory.Kind == FactoryKind.Producer)
        {
            var marketCity = FactoryInvestmentService.GetProducerMarketCity(state.World, endpoint.Factory);
            return marketCity == null
                ? state.CargoMarket.GetUnitPrice(resource)
                : state.CargoMarket.GetProducerAskPrice(
                    marketCity,
                    resource,
                    endpoint.Factory.ProducerSupplyRate);
        }

        // Other factories cost only a royalty share of the unit price: a unit price of 50 with a
        // royalty rate of 0.1 gives 5. With no investment record, or a negative rate, the cost is
        // 0.
        var investment = FactoryInvestmentService.Get(state, endpoint.Factory.Id);
        var royaltyRate = Math.Max(0m, investment?.RoyaltyRate ?? 0m);
        return state.CargoMarket.GetUnitPrice(resource) * royaltyRate;
    }

    /// <summary>
    /// Value earned at the destination. A city pays its consumer bid price, and a factory that does
    /// not accept the resource is worth 0.
    /// </summary>
    private static decimal GetFreightConsumerValue(GameState state, AiFreightEndpoint endpoint, ResourceType resource)
    {
        if (endpoint.City != null)
        {
            return state.CargoMarket.GetConsumerBidPrice(endpoint.City, resource);
        }

        var factory = endpoint.Factory;
        if (factory == null || !factory.Accepts(resource))
        {
            return 0m;
        }

        // A factory's input is valued from the price of its output. The primary input takes half,
        // so an output price of 80 values the primary input at 40 and any other accepted input at
        // 80.
        var inputMultiplier = resource == factory.PrimaryInput
            ? 2m
            : 1m;
        return state.CargoMarket.GetUnitPrice(factory.OutputResource) / inputMultiplier;
    }

    /// <summary>
    /// Multiplier for market ranking, returning 1 when there is no factory, no investment or a
    /// service factor of 0.10 or less. Otherwise, with a service factor of 0.5, the company's
    /// priority processor scores 8 + 2 = 10 and any other factory 1 + 1.5 = 2.5, rounded to two
    /// places.
    /// </summary>
    private static decimal GetFactoryServicePriority(GameState state, Company company, Factory? factory)
    {
        if (factory == null)
        {
            return 1m;
        }

        var investment = FactoryInvestmentService.Get(state, factory.Id);
        if (investment == null)
        {
            return 1m;
        }

        var serviceFactor = FactoryInvestmentService.GetCompanyServiceFactor(investment, company.Id);
        if (serviceFactor <= 0.10m)
        {
            return 1m;
        }

        var focusBonus = GetPriorityProcessorFactory(state, company)?.Id == factory.Id
            ? 8m + (serviceFactor * 4m)
            : 1m + (serviceFactor * 3m);
        return Math.Round(focusBonus, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Being open in the current year is the only test applied.
    /// </summary>
    private static bool CanCompanyOperateFactory(GameState state, Company company, Factory factory)
    {
        return FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear);
    }

    /// <summary>
    /// Investors are the union of companies with allocated or invested capital, grouped so each
    /// appears once. They are ranked by capital support, then ordinal name, then id, and companies
    /// with no positive support are dropped. The recorded lead wins only while it still has
    /// support; otherwise the top-ranked investor is lead. With no investors at all the result is
    /// false.
    /// </summary>
    private static bool IsLeadFactoryOperator(GameState state, FactoryInvestment investment, Guid companyId)
    {
        var investorIds = investment.CompanyAllocatedCapital
            .Concat(investment.CompanyCapitalInvested)
            .GroupBy(pair => pair.Key)
            .Select(group => new
            {
                CompanyId = group.Key,
                Capital = FactoryInvestmentService.GetCompanyCapitalSupport(investment, group.Key),
                Name = state.Companies.FirstOrDefault(entity => entity.Id == group.Key)?.Name ?? group.Key.ToString("N")
            })
            .Where(investor => investor.Capital > 0m)
            .OrderByDescending(investor => investor.Capital)
            .ThenBy(investor => investor.Name, StringComparer.Ordinal)
            .ThenBy(investor => investor.CompanyId)
            .ToList();
        var lead = investorIds.FirstOrDefault(investor => investor.CompanyId == investment.LeadCompanyId)
            ?? investorIds.FirstOrDefault();
        return lead?.CompanyId == companyId;
    }

    /// <summary>
    /// Ids are matched against cities before factories. The result is null when neither list holds
    /// the id.
    /// </summary>
    private static AiFreightEndpoint? FindFreightEndpoint(GameState state, Guid endpointId)
    {
        var city = state.World.Cities.FirstOrDefault(candidate => candidate.Id == endpointId);
        if (city != null)
        {
            return CreateFreightEndpoint(city);
        }

        var factory = state.World.Factories.FirstOrDefault(candidate => candidate.Id == endpointId);
        return factory == null ? null : CreateFreightEndpoint(factory);
    }

    /// <summary>
    /// Secured private contracts come first, then higher company revenue, then the units the source
    /// can still deliver.
    /// </summary>
    private static List<ContractOpportunity> GetReachableContractOpportunities(
        GameState state,
        Company company,
        AiOwnedNetwork network)
    {
        var profile = GetCompanyProfile(state, company);
        // Public contracts are open to every company; private ones, auction haulage included, only
        // to the company that secured them.
        return state.PublicContracts
            .Where(contract => !contract.IsPrivate || contract.SecuredCompanyId == company.Id)
            .SelectMany(contract => GetContractOpportunities(state, company, network, profile, contract))
            .OrderByDescending(opportunity => opportunity.Contract.IsSecuredPrivate)
            .ThenByDescending(opportunity => opportunity.Contract.Reward.CompanyRevenue)
            .ThenByDescending(opportunity => GetContractOpportunityPriority(state, company, profile, opportunity))
            .ToList();
    }

    /// <summary>
    /// The contract's best source for this company, the one supplying most: an open supply of the
    /// contract's resource (its fixed origin when it has one) joined to the destination by the
    /// company's own track. None when the contract is no longer active, the company has already
    /// delivered the target, the reward is below the profile's floor (outside a complete-contracts
    /// victory or a contract the company secured) or no source is reachable.
    /// </summary>
    private static IEnumerable<ContractOpportunity> GetContractOpportunities(
        GameState state,
        Company company,
        AiOwnedNetwork network,
        AiProfile profile,
        PublicContract contract)
    {
        // A contract whose target the company has already met yields nothing, even while it stays
        // active.
        if (!contract.IsActiveAt(state.CurrentYear, state.CurrentMonth)
            || contract.GetProgress(company.Id) >= contract.TargetQuantity)
        {
            yield break;
        }
        // The reward floor is waived for secured private contracts and when the victory condition
        // is completing contracts.
        if (!contract.IsSecuredPrivate
            && contract.Reward.CompanyRevenue < profile.MinimumContractReward
            && state.VictoryCondition.Type != Scenarios.ScenarioVictoryConditionType.CompleteContracts)
        {
            yield break;
        }

        var destinationCity = state.World.Cities.FirstOrDefault(city => city.Id == contract.DestinationCityId);
        if (destinationCity == null)
        {
            yield break;
        }

        var destination = CreateFreightEndpoint(destinationCity);
        // A fixed origin is taken as found, as a city or a factory, without the open and operable
        // filters used for general supply. An origin that cannot be found leaves no candidates.
        List<AiFreightEndpoint> candidates = contract.OriginCityId is { } originCityId
            ? FindFreightEndpoint(state, originCityId) is { } origin ? [origin] : []
            : GetFreightSupplyEndpoints(state, company, contract.Resource);
        // Candidates are filtered by network path and positive supply, and the single
        // highest-supply one wins. On equal supply the stable ordering keeps the earlier
        // candidate, so cities beat factories.
        var source = candidates
            .Where(candidate => candidate.Id != destination.Id)
            .Where(candidate => network.HasPath(candidate.Location, destination.Location))
            .Select(candidate => new { Endpoint = candidate, Supply = GetFreightSupply(state, company, candidate, contract.Resource) })
            .Where(candidate => candidate.Supply > 0)
            .OrderByDescending(candidate => candidate.Supply)
            .Select(candidate => candidate.Endpoint)
            .FirstOrDefault();
        if (source != null)
        {
            yield return new ContractOpportunity(contract, source, destination);
        }
    }

    /// <summary>
    /// The units the source can put toward what the company still owes. A contract agent also
    /// counts the progress already made, so it finishes contracts it has started first.
    /// </summary>
    private static int GetContractOpportunityPriority(
        GameState state,
        Company company,
        AiProfile profile,
        ContractOpportunity opportunity)
    {
        // With a target of 100, progress of 30 and a source supply of 20, deliverable is 20. A
        // contract agent then scores 50. Progress beyond the target clamps the remaining amount to
        // 0.
        var contract = opportunity.Contract;
        var progress = contract.GetProgress(company.Id);
        var deliverable = Math.Min(
            GetFreightSupply(state, company, opportunity.Source, contract.Resource),
            Math.Max(0, contract.TargetQuantity - progress));
        return profile.Personality == AiPersonality.ContractAgent ? deliverable + progress : deliverable;
    }

    /// <summary>
    /// Empty when the company has no current freight goal. The goal's first item is the resource to
    /// move.
    /// </summary>
    private static List<VictoryFreightOpportunity> GetReachableVictoryFreightOpportunities(
        GameState state,
        Company company,
        AiOwnedNetwork network)
    {
        var goal = GetCurrentFreightGoal(state, company);
        if (goal == null)
        {
            return [];
        }

        var resource = goal.Value.Item1;
        var sourceEndpoints = GetFreightSupplyEndpoints(state, company, resource);
        var destinationEndpoints = GetFreightDemandEndpoints(state, company, resource);
        // Every source is paired with every reachable destination other than itself and ranked by
        // the smaller of supply and demand. Only the top two pairs are kept, and pairs with zero
        // flow are not removed.
        return sourceEndpoints
            .SelectMany(source => destinationEndpoints
                .Where(destination => destination.Id != source.Id)
                .Where(destination => network.HasPath(source.Location, destination.Location))
                .Select(destination => new VictoryFreightOpportunity(resource, source, destination)))
            .OrderByDescending(opportunity => Math.Min(
                GetFreightSupply(state, company, opportunity.Source, resource),
                GetFreightDemand(company, opportunity.Destination, resource)))
            .Take(2)
            .ToList();
    }

    /// <summary>
    /// Across every traded resource, each reachable source and destination pair is priced. Unit
    /// margin is consumer value minus producer cost, and flow is the smaller of supply and demand.
    /// </summary>
    private static List<MarketFreightOpportunity> GetReachableMarketFreightOpportunities(
        GameState state,
        Company company,
        AiOwnedNetwork network)
    {
        var profile = GetCompanyProfile(state, company);
        return state.CargoMarket.TradedResources
            .SelectMany(resource =>
            {
                var sourceEndpoints = GetFreightSupplyEndpoints(state, company, resource);
                var destinationEndpoints = GetFreightDemandEndpoints(state, company, resource);
                return sourceEndpoints.SelectMany(source => destinationEndpoints
                    .Where(destination => destination.Id != source.Id)
                    .Where(destination => network.HasPath(source.Location, destination.Location))
                    .Select(destination =>
                    {
                        var consumerValue = GetFreightConsumerValue(state, destination, resource);
                        var producerCost = GetFreightProducerCost(state, source, resource);
                        return new MarketFreightOpportunity(
                            resource,
                            source,
                            destination,
                            consumerValue - producerCost,
                            Math.Min(
                                GetFreightSupply(state, company, source, resource),
                                GetFreightDemand(company, destination, resource)));
                    }));
            })
            .Where(opportunity => opportunity.UnitMargin > 0m && opportunity.Flow > 0)
            .OrderByDescending(opportunity => GetFactoryChainOpportunityPriority(state, company, opportunity))
            .ThenByDescending(opportunity => opportunity.UnitMargin * opportunity.Flow
                * Math.Max(
                    GetFactoryServicePriority(state, company, opportunity.Source.Factory),
                    GetFactoryServicePriority(state, company, opportunity.Destination.Factory)))
            .ThenByDescending(opportunity => opportunity.Flow)
            .Take(Math.Max(2, profile.RouteCandidateLimit))
            .ToList();
    }

    /// <summary>
    /// The source end is checked first, so a route between two processors scores by its source: 6
    /// or 3. A processor destination scores 5 or 2, and the higher value goes to the priority
    /// processor. Routes touching no processor score 1.
    /// </summary>
    private static int GetFactoryChainOpportunityPriority(
        GameState state,
        Company company,
        MarketFreightOpportunity opportunity)
    {
        var priorityFactoryId = GetPriorityProcessorFactory(state, company)?.Id;
        if (opportunity.Source.Factory is { Kind: FactoryKind.Processor } sourceProcessor
            && CanCompanyOperateFactory(state, company, sourceProcessor))
        {
            return priorityFactoryId == sourceProcessor.Id ? 6 : 3;
        }

        if (opportunity.Destination.Factory is { Kind: FactoryKind.Processor } processor
            && CanCompanyOperateFactory(state, company, processor))
        {
            return priorityFactoryId == processor.Id ? 5 : 2;
        }

        return 1;
    }

    /// <summary>
    /// Looks only at processors where the company has committed, allocated or invested capital.
    /// Funding or construction always counts as unresolved. An open factory counts only while it is
    /// operable, not timed out and still missing services in its chain.
    /// </summary>
    private static bool HasUnresolvedProcessorInvestment(GameState state, Company company)
    {
        return state.World.Factories
            .Where(factory => factory.Kind == FactoryKind.Processor)
            .Select(factory => new
            {
                Factory = factory,
                Investment = FactoryInvestmentService.Get(state, factory.Id)
            })
            .Where(item => item.Investment != null)
            .Where(item => item.Investment!.CompanyCommitments.GetValueOrDefault(company.Id) > 0m
                || item.Investment.CompanyAllocatedCapital.GetValueOrDefault(company.Id) > 0m
                || item.Investment.CompanyCapitalInvested.GetValueOrDefault(company.Id) > 0m)
            .Any(item => item.Investment!.Status is FactoryFundingStatus.Funding
                or FactoryFundingStatus.Construction
                || item.Investment.Status == FactoryFundingStatus.Open
                    && CanCompanyOperateFactory(state, company, item.Factory)
                    && !IsFactoryProjectTimedOut(state, company, item.Factory)
                    && !HasCompleteFactoryServiceChain(state, company, item.Factory));
    }

    /// <summary>
    /// The number of chain services still missing at the priority processor, or 0 when the company
    /// has none.
    /// </summary>
    private static int GetReservedFactoryChainServiceCount(GameState state, Company company)
    {
        var priorityFactory = GetPriorityProcessorFactory(state, company);
        return priorityFactory == null ? 0 : GetMissingFactoryChainServiceCount(state, company, priorityFactory);
    }

    /// <summary>
    /// Candidates must be open processors with open shares, not timed out and with a service factor
    /// above 0.80. Factories where the company is lead operator come first, then those with a
    /// higher service factor.
    /// </summary>
    private static Factory? GetPriorityProcessorFactory(GameState state, Company company)
    {
        return state.World.Factories
            .Where(factory => factory.Kind == FactoryKind.Processor)
            .Where(factory => FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear))
            .Where(factory => CanCompanyOperateFactory(state, company, factory))
            .Where(factory => FactoryInvestmentService.GetOpenShares(state, factory.Id) > 0)
            .Where(factory => !IsFactoryProjectTimedOut(state, company, factory))
            .Where(factory => FactoryInvestmentService.GetCompanyServiceFactor(
                FactoryInvestmentService.Get(state, factory.Id), company.Id) > 0.80m)
            .OrderByDescending(factory => IsLeadFactoryOperator(
                state, FactoryInvestmentService.Get(state, factory.Id)!, company.Id))
            .ThenByDescending(factory => FactoryInvestmentService.GetCompanyServiceFactor(
                FactoryInvestmentService.Get(state, factory.Id), company.Id))
            .FirstOrDefault();
    }

    /// <summary>
    /// The last touch year starts at the year the factory became available. It is raised to the
    /// latest creation or delivery year of any of the company's services whose route stops at the
    /// factory. For example, a last delivery three years ago counts as three idle years, and the
    /// project times out once that reaches the stall limit.
    /// </summary>
    private static bool IsFactoryProjectTimedOut(GameState state, Company company, Factory factory)
    {
        var touchedYear = factory.AvailableFromYear;
        foreach (var pair in state.TrainServices
            .Where(service => service.CompanyId == company.Id)
            .Join(
                state.TrainRoutes,
                service => service.TrainRouteId,
                route => route.Id,
                (service, route) => new { Service = service, Route = route })
            .Where(pair => pair.Route.Stops.Any(stop => StopMatchesEndpoint(stop, factory.Id))))
        {
            touchedYear = Math.Max(touchedYear, Math.Max(pair.Service.CreatedYear, pair.Service.LastDeliveryYear));
        }

        return state.CurrentYear - touchedYear >= MaxStalledFactoryProjectYears;
    }

    /// <summary>
    /// The chain is complete only when no service in it is missing.
    /// </summary>
    private static bool HasCompleteFactoryServiceChain(GameState state, Company company, Factory factory)
    {
        return GetMissingFactoryChainServiceCount(state, company, factory) == 0;
    }
}
