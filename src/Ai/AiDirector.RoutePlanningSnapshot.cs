/*
 * Gathers from the live GameState everything the AI route planner needs about one company and
 * packs it into a single AiRoutePlanningSnapshot. The snapshot holds the company's profile and
 * funding, its open cities and operable factories with price and competition figures, the track
 * edges with a per-hex index, the buildable hexes, rival construction pressure, eligible contracts
 * and scenario goals. Passenger pressure and rival presence are worked out first and then folded
 * into each city snapshot, so later planning reads precomputed numbers instead of querying the
 * state again.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
        /// <summary>
        /// Train ids, route ids and city locations are turned into dictionaries with ToDictionary,
        /// which throws on a duplicate key, so each of them must be unique.
        /// </summary>
        private static AiRoutePlanningSnapshot CreateRoutePlanningSnapshot(GameState state, Company company)
        {
            // When no player has the company's PresidentId, the default profile is used, and the
            // null player is still passed on to GetRouteFundingCapacity.
            var player = state.Players.FirstOrDefault(player => player.Id == company.PresidentId);
            var profile = player is null ? AiProfile.Default : GetProfile(player);
            // When this is true, contracts in the returned snapshot skip the profile's
            // minimum-reward filter.
            var contractVictory = state.VictoryCondition.Type == ScenarioVictoryConditionType.CompleteContracts ||
                                  CurrentStageRequiresCondition(state, company, ScenarioConditionType.ContractsCompletedAtLeast);
            var freightGoal = GetCurrentFreightGoal(state, company);
            var trainsById = state.CompanyTrains.ToDictionary(train => train.Id);
            var routesById = state.TrainRoutes.ToDictionary(route => route.Id);
            // Produces one entry per city stop of each enabled, running service, carrying its
            // train's passenger capacity. Services whose train or route is missing are dropped, so
            // the indexer lookups below cannot fail. A route that stops at a city twice gives two
            // entries for that city.
            var cityTrainBids = state.TrainServices
                .Where(service => service.IsEnabled && service.IsRunning &&
                                  trainsById.ContainsKey(service.CompanyTrainId) &&
                                  routesById.ContainsKey(service.TrainRouteId))
                .SelectMany(service => routesById[service.TrainRouteId].Stops
                    .Where(stop => stop.CityId != Guid.Empty)
                    .Select(stop => new
                    {
                        stop.CityId,
                        ServiceId = service.Id,
                        service.CompanyId,
                        Capacity = trainsById[service.CompanyTrainId].TotalPassengerCapacity
                    }))
                .ToList();
            // Example: service S1 (capacity 100) stops at city X twice, and rival service S2
            // (capacity 50) stops there once. This gives Services 2 and Rivals 1. Capacity is 150,
            // because each service's capacity is taken once through First() rather than once per
            // stop.
            var passengerPressure = cityTrainBids
                .GroupBy(item => item.CityId)
                .ToDictionary(
                    group => group.Key,
                    group => (
                        Services: group.Select(item => item.ServiceId).Distinct().Count(),
                        Capacity: group.GroupBy(item => item.ServiceId).Sum(service => service.First().Capacity),
                        Rivals: group.Where(item => item.CompanyId != company.Id).Select(item => item.ServiceId).Distinct().Count()));
            var cityIdsByLocation = state.World.Cities.ToDictionary(city => city.Location, city => city.Id);
            // Each city starts with an empty set that collects distinct rival company ids from
            // four sources: headquarters, stations, running services and track edges touching the
            // city. Because it is a set, a rival found through several sources counts once.
            var rivalCompaniesByCity = state.World.Cities.ToDictionary(city => city.Id, _ => new HashSet<Guid>());
            foreach (var rival in state.Companies.Where(candidate => candidate.Id != company.Id))
            {
                // A headquarters city missing from the dictionary is ignored.
                if (rival.HeadquartersCityId is { } hq && rivalCompaniesByCity.TryGetValue(hq, out var companies))
                    companies.Add(rival.Id);
            }

            // A station counts only when its location is exactly a city's hex.
            foreach (var station in state.Stations.Where(candidate => candidate.OwnerCompanyId != company.Id))
            {
                if (cityIdsByLocation.TryGetValue(station.Location, out var cityId))
                    rivalCompaniesByCity[cityId].Add(station.OwnerCompanyId);
            }

            foreach (var bid in cityTrainBids.Where(item => item.CompanyId != company.Id))
                rivalCompaniesByCity[bid.CityId].Add(bid.CompanyId);

            var rivalConstructionPressure = new Dictionary<HexCoordinate, int>();
            foreach (var edge in state.World.Edges)
            {
                // Keeps the owner, building and queued company ids of the edge, leaving out nulls
                // and this company, so a rival that both owns and queues an edge appears once.
                var rivalTags = new[] { edge.OwnerCompanyId, edge.BuildingCompanyId, edge.QueuedCompanyId }
                    .Where(companyId => companyId is {} id && id != company.Id)
                    .Select(companyId => companyId!.Value)
                    .Distinct()
                    .ToList();
                foreach (var rivalCompanyId in rivalTags)
                {
                    if (cityIdsByLocation.TryGetValue(edge.A, out var cityA)) rivalCompaniesByCity[cityA].Add(rivalCompanyId);
                    if (cityIdsByLocation.TryGetValue(edge.B, out var cityB)) rivalCompaniesByCity[cityB].Add(rivalCompanyId);
                }

                // Only building or queued rival work adds pressure; ownership alone does not. The
                // && binds tighter than ||, so each side is its own null-and-not-self test.
                if (edge.BuildingCompanyId is { } buildingCompanyId && buildingCompanyId != company.Id ||
                    edge.QueuedCompanyId is { } queuedCompanyId && queuedCompanyId != company.Id)
                {
                    // The edge endpoints are given weight 3 and every neighbouring hex of either
                    // endpoint weight 1. Hexes nearest active rival construction therefore receive
                    // the largest values.
                    AddRivalConstructionPressure(rivalConstructionPressure, edge.A, 3);
                    AddRivalConstructionPressure(rivalConstructionPressure, edge.B, 3);
                    foreach (var neighbour in HexCoordinate.GetNeighbours(edge.A))
                        AddRivalConstructionPressure(rivalConstructionPressure, neighbour, 1);
                    foreach (var neighbour in HexCoordinate.GetNeighbours(edge.B))
                        AddRivalConstructionPressure(rivalConstructionPressure, neighbour, 1);
                }
            }

            // Copies every edge, whatever its owner, so the planner sees own, rival and unowned
            // track alike.
            var currentEdges = state.World.Edges.Select(edge => new AiEdgeSnapshot(
                    edge.A,
                    edge.B,
                    edge.Type,
                    edge.BuildCost,
                    edge.BuildTimeSeconds,
                    edge.OwnerCompanyId,
                    edge.BuildingCompanyId,
                    edge.QueuedCompanyId))
                .ToList();
            var currentEdgesByHex = BuildEdgeIndex(currentEdges);
            // This target is compared below with the number of cities the president actually
            // services. With no president, realized is 0, so any positive target sets the flag.
            var currentServiced = GetCurrentServicedCitiesTarget(state, company);
            var realized = company.PresidentId is { } presidentId ? state.CountPlayerServicedCities(presidentId) : 0;
            // Open cities come first, then factories that are open this year and that this company
            // may operate. Each city carries passenger supply and demand, pressure figures, full
            // supply and demand maps, and producer ask and consumer bid prices for every traded
            // resource.
            var locations = state.World.Cities
                .Where(city => IsOpenPlanningCity(state, city))
                .Select(city =>
                {
                    // A city with no running service gets the default tuple, so Services, Capacity
                    // and Rivals are all 0.
                    var pressure = passengerPressure.GetValueOrDefault(city.Id);
                    return new AiCitySnapshot(
                        city.Id,
                        city.Name,
                        city.Location,
                        city.Population,
                        city.Supply[ResourceType.Passengers],
                        city.Demand[ResourceType.Passengers],
                        pressure.Services,
                        pressure.Capacity,
                        pressure.Rivals,
                        rivalCompaniesByCity[city.Id].Count,
                        city.Supply.Values.ToDictionary(),
                        city.Demand.Values.ToDictionary(),
                        state.CargoMarket.TradedResources.ToDictionary(
                            resource => resource,
                            resource => state.CargoMarket.GetProducerAskPrice(city, resource)),
                        state.CargoMarket.TradedResources.ToDictionary(
                            resource => resource,
                            resource => state.CargoMarket.GetConsumerBidPrice(city, resource)),
                        true,
                        null,
                        city.Id,
                        1m);
                })
                .Concat(state.World.Factories
                    .Where(factory => FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear))
                    .Where(factory => CanCompanyOperateFactory(state, company, factory))
                    .Select(factory => CreateFactoryPlanningSnapshot(state, company, factory)))
                .ToList();
            var fundingCapacity = GetRouteFundingCapacity(state, company, player, true);
            var projectReserve = GetProjectBuildReserve(state, company);
            // Holds one reserve per freight resource and site, the latter being a city or a
            // factory. If two sites share an id, GroupBy with First keeps the first reserve, so
            // ToDictionary cannot throw.
            var projectReserveByCityResource = locations
                .SelectMany(site => state.CargoMarket.TradedResources
                    .Where(IsFreightResource)
                    .Select(resource => new
                    {
                        Key = new AiProjectReserveKey(resource, site.Id),
                        Reserve = GetProjectBuildReserve(state, company, resource, site.Id)
                    }))
                .GroupBy(item => item.Key)
                .ToDictionary(group => group.Key, group => group.First().Reserve);
            // Spendable funding is capacity minus reserve, clamped at zero; for example, capacity
            // 500 with reserve 700 gives 0. Contracts are kept when active in the current month,
            // either public or secured by this company, and, unless contractVictory is set, paying
            // at least the profile minimum. With no freight goal the resource is null and the
            // target and delivered amounts are 0. The target year falls back to EndYear.
            return new AiRoutePlanningSnapshot(
                company.Id,
                company.Name,
                company.HeadquartersCityId,
                profile,
                company.Treasury,
                Math.Max(0, fundingCapacity - projectReserve),
                fundingCapacity,
                projectReserve,
                projectReserveByCityResource,
                new HashSet<AiTrackPlanKey>(),
                locations,
                currentEdges,
                currentEdgesByHex,
                state.World.Hexes.Where(pair => state.World.CanBuildTrackThrough(pair.Value)).Select(pair => pair.Key).ToHashSet(),
                rivalConstructionPressure,
                state.CargoMarket.TradedResources.ToDictionary(
                    resource => resource,
                    resource => state.CargoMarket.GetUnitPrice(resource)),
                state.PublicContracts
                    .Where(contract => contract.IsActiveAt(state.CurrentYear, state.CurrentMonth))
                    .Where(contract => !contract.IsPrivate || contract.SecuredCompanyId == company.Id)
                    .Where(contract => contractVictory || contract.Reward.CompanyRevenue >= profile.MinimumContractReward)
                    .Select(contract => new AiContractSnapshot(
                        contract.Id,
                        contract.Resource,
                        contract.OriginCityId,
                        contract.DestinationCityId,
                        contract.TargetQuantity,
                        contract.ExpiresYear,
                        contract.Reward.CompanyRevenue,
                        contract.IsAuctionHaulage,
                        contract.IsSecuredPrivate && contract.SecuredCompanyId == company.Id))
                    .ToList(),
                freightGoal?.Resource,
                freightGoal?.Target ?? 0,
                freightGoal is { } scenarioFreightGoal ? state.GetScenarioDelivery(company.Id, scenarioFreightGoal.Resource) : 0,
                state.VictoryCondition.TargetYear ?? state.EndYear,
                contractVictory,
                currentServiced > realized,
                state.AiDecisionSeed,
                state.CurrentYear);
        }
}
