/*
 * Decides what each carriage of a company train may carry at a schedule stop, and proposes a
 * default order for each leg. GetLoadableTypesAtStop collects candidate load types from the stop
 * kind (warehouse, factory or city). It adds special cargo or special passengers when railway
 * requests are waiting there, then filters the list by carriage kind through CanAssignLoad.
 * CreateDefaultOrder runs that list for a leg's departure stop and keeps only types that are in
 * stock there and accepted at the destination. Every lookup reads the shared GameState by id and
 * company, and only TrySetLegCarriageLoadType writes anything, into a leg.
 */
using System.Linq;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.World;
using ValteBex.Requests;

namespace ValteBex.Trains
{
    public static class TrainLoadoutService
    {
        /// <summary>
        /// The order here sets priority: CreateDefaultOrder takes the first surviving entry, so a
        /// warehouse holding both coal and goods defaults to Coal. The list is also the full
        /// freight set offered at warehouses and headquarters cities, and the set checked by
        /// StopCanAcceptAnyFreight.
        /// </summary>
        private static readonly CarriageLoadType[] FreightLoadTypes =
        [
            CarriageLoadType.Coal,
            CarriageLoadType.Steel,
            CarriageLoadType.Oil,
            CarriageLoadType.Goods,
            CarriageLoadType.Products
        ];

        public static IReadOnlyList<CarriageLoadType> GetLoadableTypesAtStop(GameState state, Guid companyId, TrainScheduleStop stop, TrainCarriage carriage)
        {
            // City stops and any other kind fall to the default branch. The result can be empty,
            // for example at a closed factory.
            IEnumerable<CarriageLoadType> available = stop.Kind switch
            {
                TrainScheduleStopKind.Warehouse => FreightLoadTypes,
                TrainScheduleStopKind.Factory => GetFactoryOutputTypes(state, stop),
                _ => GetCitySupplyTypes(state, companyId, stop)
            };

            // Special requests extend the list only for the matching carriage kind, so a passenger
            // carriage never gets SpecialCargo and a freight carriage never gets
            // SpecialPassengers.
            if (carriage.Kind == CarriageKind.Freight &&
                RailwayRequestService.HasWaitingSpecialFreightAtStop(state, companyId, stop))
                available = available.Append(CarriageLoadType.SpecialCargo);
            else if (carriage.Kind == CarriageKind.Passenger &&
                RailwayRequestService.HasWaitingSpecialPassengersAtStop(state, companyId, stop))
                available = available.Append(CarriageLoadType.SpecialPassengers);

            // The filter drops types the carriage cannot hold. For example, a freight carriage at
            // a city supplying passengers and coal ends with just Coal.
            return available.Where(loadType => CanAssignLoad(carriage, loadType)).Distinct().ToList();
        }

        public static CarriageLegOrder CreateDefaultOrder(
            GameState state,
            Guid companyId,
            TrainRoute route,
            int legIndex,
            TrainCarriage carriage)
        {
            // A leg index or stop index outside the route's lists yields Keep instead of throwing
            // an index error.
            if (legIndex < 0 || legIndex >= route.Legs.Count)
                return new CarriageLegOrder { Order = CarriageOrder.Keep };

            TrainScheduleLeg leg = route.Legs[legIndex];
            if (leg.FromStopIndex < 0 || leg.FromStopIndex >= route.Stops.Count ||
                leg.ToStopIndex < 0 || leg.ToStopIndex >= route.Stops.Count)
            {
                return new CarriageLegOrder { Order = CarriageOrder.Keep };
            }

            TrainScheduleStop departure = route.Stops[leg.FromStopIndex];
            TrainScheduleStop destination = route.Stops[leg.ToStopIndex];
            IReadOnlyList<CarriageLoadType> available = GetLoadableTypesAtStop(state, companyId, departure, carriage);

            // Passenger carriages skip the stock checks: they load passengers whenever the
            // departure supplies them and otherwise just unload. SpecialPassengers alone does not
            // trigger a load.
            if (carriage.Kind == CarriageKind.Passenger)
            {
                return available.Contains(CarriageLoadType.Passenger)
                    ? new CarriageLegOrder { Order = CarriageOrder.UnloadAndLoad, LoadType = CarriageLoadType.Passenger }
                    : new CarriageLegOrder { Order = CarriageOrder.Unload };
            }

            // A type survives only if it has stock at the departure and room or demand at the
            // destination. SpecialCargo never survives, because StopCanAccept returns false for
            // types without a resource.
            List<CarriageLoadType> pickup = available
                .Where(loadType => IsAvailableAtStorage(state, companyId, departure, loadType))
                .Where(loadType => StopCanAccept(state, companyId, destination, loadType))
                .ToList();

            if (pickup.Count > 0)
            {
                // Warehouses and factories get UnloadAndLoad, cities only Load. Example: the
                // departure warehouse has steel and oil and the destination factory accepts only
                // oil, so pickup is [Oil] and the order is UnloadAndLoad Oil.
                return new CarriageLegOrder
                {
                    Order = departure.Kind is TrainScheduleStopKind.Warehouse or TrainScheduleStopKind.Factory
                        ? CarriageOrder.UnloadAndLoad
                        : CarriageOrder.Load,
                    LoadType = pickup[0]
                };
            }

            // With nothing to pick up, the carriage unloads if the departure takes any of the five
            // freight types, and otherwise keeps its current cargo.
            return new CarriageLegOrder
            {
                Order = StopCanAcceptAnyFreight(state, companyId, departure) ? CarriageOrder.Unload : CarriageOrder.Keep
            };
        }

        private static bool IsAvailableAtStorage(GameState state, Guid companyId, TrainScheduleStop stop, CarriageLoadType loadType)
        {
            // Types without a resource, and stops that are neither cities nor warehouses, pass
            // without a stock check.
            if (!TryGetResourceType(loadType, out ResourceType resource))
                return true;

            if (stop.Kind == TrainScheduleStopKind.City)
            {
                // An open factory at the city's location that produces the resource counts. A
                // producer needs at least 1 unit in its supply pool: the company's own inventory
                // when UsesCompanyService is true, otherwise the factory's shared pool. Other
                // factories need positive output for this company.
                if (GetOpenFactoriesAtCityStop(state, stop).Any(factory => factory.OutputResource == resource &&
                    (factory.Kind == FactoryKind.Producer
                        ? (FactoryInvestmentService.UsesCompanyService(state, factory)
                            ? factory.GetInventory(companyId).ProducerSupplyPool >= 1m
                            : factory.ProducerSupplyPool >= 1m)
                        : factory.GetOutput(companyId) > 0)))
                    return true;

                Guid? hqCityId = state.Companies.FirstOrDefault(candidate => candidate.Id == companyId)?.HeadquartersCityId;
                if (hqCityId == stop.CityId)
                {
                    // Headquarters freight that is reserved for auction cannot be loaded. Stock 10
                    // with 10 reserved gives 0 and returns false, and a missing company or
                    // resource entry counts as 0.
                    int stock = state.AuctionHouse.HeadquartersFreightByCompanyId
                        .GetValueOrDefault(companyId)
                        ?.GetValueOrDefault(resource) ?? 0;
                    int reserved = state.AuctionHouse.HeadquartersFreightReservedForAuctionByCompanyId
                        .GetValueOrDefault(companyId)
                        ?.GetValueOrDefault(resource) ?? 0;
                    return stock - reserved > 0;
                }

                // Other cities pass without a stock check; their candidate types already came from
                // supply rates in GetCitySupplyTypes.
                return true;
            }

            if (stop.Kind != TrainScheduleStopKind.Warehouse)
                return true;

            Warehouse? warehouse = stop.WarehouseId is Guid warehouseId
                ? state.Warehouses.FirstOrDefault(candidate =>
                    candidate.Id == warehouseId && candidate.CompanyId == companyId)
                : null;
            // Only a warehouse with this id that the company owns counts. When none is found, the
            // lifted comparison null > 0 is false.
            return warehouse?.GetAvailableStock(resource) > 0;
        }

        /// <summary>
        /// True if the stop takes at least one of the five freight types; CreateDefaultOrder uses
        /// this to choose Unload over Keep.
        /// </summary>
        private static bool StopCanAcceptAnyFreight(GameState state, Guid companyId, TrainScheduleStop stop) =>
            FreightLoadTypes.Any(loadType => StopCanAccept(state, companyId, stop, loadType));

        private static bool StopCanAccept(GameState state, Guid companyId, TrainScheduleStop stop, CarriageLoadType loadType)
        {
            // Mail and the special loads have no resource, so they are never accepted.
            if (!TryGetResourceType(loadType, out ResourceType resource))
                return false;

            if (stop.Kind == TrainScheduleStopKind.Warehouse)
            {
                Warehouse? warehouse = stop.WarehouseId is Guid warehouseId
                    ? state.Warehouses.FirstOrDefault(candidate =>
                        candidate.Id == warehouseId && candidate.CompanyId == companyId)
                    : null;
                // A warehouse accepts the resource while its stock is below the per-cargo
                // capacity, provided Warehouse.CanStore allows it. For example, 99 of 100 passes
                // and 100 of 100 fails.
                return warehouse is not null &&
                       Warehouse.CanStore(resource) &&
                       warehouse.GetStock(resource) < warehouse.CapacityPerCargo;
            }

            if (stop.Kind == TrainScheduleStopKind.Factory)
            {
                Factory? factory = stop.FactoryId is Guid factoryId
                    ? state.World.Factories.FirstOrDefault(candidate => candidate.Id == factoryId)
                    : null;
                // A factory stop needs a factory available by the current year that accepts the
                // resource and has import enabled for this company.
                return factory is not null && factory.AvailableFromYear <= state.CurrentYear && factory.Accepts(resource) && factory.IsImportEnabled(companyId);
            }

            City? city = state.World.Cities.FirstOrDefault(candidate => candidate.Id == stop.CityId);
            if (city is null)
                return false;

            // An open local factory importing the resource is enough. Otherwise the company's
            // headquarters city accepts everything, and other cities need a positive demand rate.
            if (GetOpenFactoriesAtCityStop(state, stop).Any(factory => factory.Accepts(resource) && factory.IsImportEnabled(companyId)))
                return true;

            Guid? hqCityId = state.Companies.FirstOrDefault(company => company.Id == companyId)?.HeadquartersCityId;
            return hqCityId == city.Id || city.GetDemandRate(resource) > 0;
        }

        private static IEnumerable<CarriageLoadType> GetFactoryOutputTypes(GameState state, TrainScheduleStop stop)
        {
            // Yields at most one type: the output of the stop's factory if it is open this year,
            // else nothing.
            Factory? factory = stop.FactoryId is Guid factoryId
                ? state.World.Factories.FirstOrDefault(candidate => candidate.Id == factoryId)
                : null;
            if (factory is null || !FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear))
                return [];

            return TryGetLoadType(factory.OutputResource, out CarriageLoadType loadType)
                ? [loadType]
                : [];
        }

        private static IEnumerable<CarriageLoadType> GetCitySupplyTypes(GameState state, Guid companyId, TrainScheduleStop stop)
        {
            City? city = state.World.Cities.FirstOrDefault(candidate => candidate.Id == stop.CityId);
            if (city is null || !FactoryInvestmentService.IsCityOpen(state, state.World, city, state.CurrentYear))
                return [];

            List<CarriageLoadType> loadTypes = [];
            if (city.GetSupplyRate(ResourceType.Passengers) > 0)
                loadTypes.Add(CarriageLoadType.Passenger);

            Guid? hqCityId = state.Companies.FirstOrDefault(company => company.Id == companyId)?.HeadquartersCityId;
            bool isHqCity = hqCityId == city.Id;

            foreach (CarriageLoadType loadType in FreightLoadTypes)
            {
                // && binds tighter than ||, so the headquarters city offers all five freight types
                // whatever the supply rate, while other cities offer only types with a positive
                // rate.
                if ((isHqCity || TryGetResourceType(loadType, out ResourceType resource) && city.GetSupplyRate(resource) > 0))
                    loadTypes.Add(loadType);
            }

            // Open factories at the city's location add their outputs; Distinct then removes any
            // overlap with the city's own supply.
            foreach (Factory factory in GetOpenFactoriesAtCityStop(state, stop))
            {
                if (TryGetLoadType(factory.OutputResource, out CarriageLoadType loadType))
                    loadTypes.Add(loadType);
            }

            return loadTypes.Distinct().ToList();
        }

        /// <summary>
        /// A factory counts as being at a city when its Location equals the city's. Non-city stops
        /// and unknown cities give an empty sequence, and the result is a lazy query over the
        /// world's factories.
        /// </summary>
        private static IEnumerable<Factory> GetOpenFactoriesAtCityStop(GameState state, TrainScheduleStop stop)
        {
            if (stop.Kind != TrainScheduleStopKind.City)
                return [];

            City? city = state.World.Cities.FirstOrDefault(candidate => candidate.Id == stop.CityId);
            return city is null
                ? []
                : state.World.Factories.Where(factory => factory.Location == city.Location && FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear));
        }

        private static bool TryGetLoadType(ResourceType resource, out CarriageLoadType loadType)
        {
            // Resources outside the six listed return false with Passenger only as a placeholder,
            // so callers must check the result.
            switch (resource)
            {
                case ResourceType.Passengers:
                    loadType = CarriageLoadType.Passenger;
                    return true;

                case ResourceType.Coal:
                    loadType = CarriageLoadType.Coal;
                    return true;

                case ResourceType.Steel:
                    loadType = CarriageLoadType.Steel;
                    return true;

                case ResourceType.Oil:
                    loadType = CarriageLoadType.Oil;
                    return true;

                case ResourceType.Goods:
                    loadType = CarriageLoadType.Goods;
                    return true;

                case ResourceType.Products:
                    loadType = CarriageLoadType.Products;
                    return true;

                default:
                    loadType = CarriageLoadType.Passenger;
                    return false;
            }
        }

        internal static bool TryGetResourceType(CarriageLoadType loadType, out ResourceType resource)
        {
            // Mail, SpecialCargo and SpecialPassengers report false and leave resource as
            // Passengers, which callers treat as having no resource.
            resource = loadType switch
            {
                CarriageLoadType.Passenger => ResourceType.Passengers,
                CarriageLoadType.Coal => ResourceType.Coal,
                CarriageLoadType.Steel => ResourceType.Steel,
                CarriageLoadType.Oil => ResourceType.Oil,
                CarriageLoadType.Goods => ResourceType.Goods,
                CarriageLoadType.Products => ResourceType.Products,
                _ => ResourceType.Passengers
            };

            return loadType is not CarriageLoadType.Mail and
                not CarriageLoadType.SpecialCargo and
                not CarriageLoadType.SpecialPassengers;
        }

        public static bool TrySetLegCarriageLoadType(
            CompanyTrain train,
            TrainScheduleLeg leg,
            Guid carriageId,
            CarriageLoadType loadType,
            out string message)
        {
            // The carriage must belong to this train. The leg is written as given, replacing any
            // earlier load for that carriage, and message describes the outcome.
            TrainCarriage? carriage = train.Carriages.FirstOrDefault(c => c.Id == carriageId);
            if (carriage is null)
            {
                message = "Carriage not found.";
                return false;
            }

            if (!CanAssignLoad(carriage, loadType))
            {
                message = $"{carriage.Kind} carriage cannot carry {loadType}.";
                return false;
            }

            leg.CarriageLoadsByCarriageId[carriageId] = loadType;
            message = $"Carriage load set to {loadType}.";
            return true;
        }

        public static bool CanAssignLoad(TrainCarriage carriage, CarriageLoadType loadType)
        {
            // Passenger carriages take only Passenger or SpecialPassengers. Freight carriages take
            // the five freight types plus SpecialCargo. Any other kind takes nothing, and no kind
            // here accepts Mail.
            return carriage.Kind switch
            {
                CarriageKind.Passenger => loadType is CarriageLoadType.Passenger or CarriageLoadType.SpecialPassengers,
                CarriageKind.Freight => IsFreightLoad(loadType),
                _ => false
            };
        }

        private static bool IsFreightLoad(CarriageLoadType loadType)
        {
            return loadType is CarriageLoadType.Coal
                or CarriageLoadType.Steel
                or CarriageLoadType.Oil
                or CarriageLoadType.Goods
                or CarriageLoadType.Products
                or CarriageLoadType.SpecialCargo;
        }
    }
}
