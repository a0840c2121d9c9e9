/*
 * Builds a snapshot of the cargo one company holds, priced at current market unit prices.
 * BuildForCompany walks headquarters freight, the company's warehouses, its per-company factory
 * inventories and its trains. It passes each quantity through AddLocation, which turns it into a
 * location line tagged with a stage. Company-owned freight on trains becomes portfolio lines,
 * while other freight loads are listed separately as commission cargo. The lines are then merged
 * by key and sorted. They are also rolled up into per-stage totals for each traded resource,
 * dropping resources with nothing held.
 */
using ValteBex.Core;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Economy;

public static class CargoPortfolioService
{
    public static CargoPortfolioSummary BuildForCompany(GameState state, Guid companyId)
    {
        ArgumentNullException.ThrowIfNull(state);

        var locations = new List<CargoPortfolioLocationLine>();
        var startedCommissionCargo = new List<CommissionCargoLocationLine>();
        // Looks up the company's headquarters city. If either the company or the city is missing
        // this is null, so headquarters freight gets a null entity id and the generic name.
        var headquarters = state.World.Cities
            .FirstOrDefault(city => city.Id == state.Companies.FirstOrDefault(company => company.Id == companyId)?.HeadquartersCityId);

        // Headquarters freight is keyed by resource; a company with no entry contributes nothing
        // here.
        if (state.AuctionHouse.HeadquartersFreightByCompanyId.TryGetValue(companyId, out var freight))
        {
            foreach (var item in freight)
            {
                AddLocation(locations, state, item.Key, CargoPortfolioStage.Stored, CargoPortfolioLocationType.Headquarters, headquarters?.Id, headquarters?.Name ?? "Headquarters", item.Value);
            }
        }

        foreach (var warehouse in state.Warehouses.Where(warehouse => warehouse.CompanyId == companyId))
        {
            foreach (var item in warehouse.Stock)
            {
                AddLocation(locations, state, item.Key, CargoPortfolioStage.Stored, CargoPortfolioLocationType.Warehouse, warehouse.Id, warehouse.Name, item.Value);
            }
        }

        foreach (var factory in state.World.Factories)
        {
            // Only factories that keep an inventory for this company are counted.
            if (!factory.CompanyInventories.TryGetValue(companyId, out var inventory)) continue;

            // Processor factories also report their two input stockpiles as awaiting processing;
            // every factory kind reports its output as awaiting pickup.
            if (factory.Kind == FactoryKind.Processor)
            {
                AddLocation(locations, state, factory.PrimaryInput, CargoPortfolioStage.AwaitingProcessing, CargoPortfolioLocationType.Factory, factory.Id, factory.Name, inventory.PrimaryInput);
                AddLocation(locations, state, factory.SecondaryInput, CargoPortfolioStage.AwaitingProcessing, CargoPortfolioLocationType.Factory, factory.Id, factory.Name, inventory.SecondaryInput);
            }

            AddLocation(locations, state, factory.OutputResource, CargoPortfolioStage.AwaitingPickup, CargoPortfolioLocationType.Factory, factory.Id, factory.Name, inventory.Products);
        }

        foreach (var train in state.CompanyTrains.Where(train => train.CompanyId == companyId))
        {
            var trainName = GetTrainName(state, train);
            // Empty carriages and loads without a type are filtered out, which is what lets the
            // body read LoadType with the null-forgiving operator.
            foreach (var load in train.LoadsByCarriageId.Values.Where(load => !load.IsEmpty && load.LoadType.HasValue))
            {
                // A load counts as owned cargo only when it is company-owned, belongs to this
                // train's company, and maps to a market resource; special cargo and non-freight
                // fail TryGetResource.
                if (load.OwnershipType == CargoOwnershipType.CompanyOwned &&
                    load.OwnerCompanyId == train.CompanyId &&
                    TryGetResource(load.LoadType!.Value, out var resource))
                {
                    AddLocation(locations, state, resource, CargoPortfolioStage.OnTrain, CargoPortfolioLocationType.Train, train.Id, trainName, load.Quantity);
                    continue;
                }

                // Remaining freight, including special cargo and freight not owned by the company,
                // is listed as commission cargo with negative quantities clamped to zero;
                // passenger loads match neither branch and are dropped.
                if (IsFreight(load.LoadType!.Value))
                {
                    startedCommissionCargo.Add(new CommissionCargoLocationLine(load.LoadType.Value, train.Id, trainName, Math.Max(0, load.Quantity)));
                }
            }
        }

        // Lines sharing resource, stage, location and unit price are merged by summing quantity,
        // so two stock entries of coal in one warehouse become a single line.
        var mergedLocations = locations
            .GroupBy(line => new { line.Resource, line.Stage, line.LocationType, line.EntityId, line.LocationName, line.UnitMarketValue })
            .Select(group => new CargoPortfolioLocationLine(group.Key.Resource, group.Key.Stage, group.Key.LocationType, group.Key.EntityId, group.Key.LocationName, group.Sum(line => line.Quantity), group.Key.UnitMarketValue))
            .OrderBy(line => line.Resource)
            .ThenBy(line => line.Stage)
            .ThenBy(line => line.LocationName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var mergedCommissionCargo = startedCommissionCargo
            .GroupBy(line => new { line.LoadType, line.TrainId, line.TrainName })
            .Select(group => new CommissionCargoLocationLine(group.Key.LoadType, group.Key.TrainId, group.Key.TrainName, group.Sum(line => line.Quantity)))
            .OrderBy(line => line.LoadType)
            .ThenBy(line => line.TrainName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Only resources the cargo market lists as traded get a summary line; other held resources
        // still appear in the location lines.
        var summary = state.CargoMarket.TradedResources
            .Select(resource =>
            {
                // Splits one resource's merged lines into the four stage totals; e.g. 10 coal
                // awaiting pickup at a factory and 5 on a train give 10 and 5 in those columns and
                // zero elsewhere.
                var resourceLocations = mergedLocations.Where(line => line.Resource == resource);
                return new CargoPortfolioLine(
                    resource,
                    resourceLocations.Where(line => line.Stage == CargoPortfolioStage.AwaitingProcessing).Sum(line => line.Quantity),
                    resourceLocations.Where(line => line.Stage == CargoPortfolioStage.AwaitingPickup).Sum(line => line.Quantity),
                    resourceLocations.Where(line => line.Stage == CargoPortfolioStage.Stored).Sum(line => line.Quantity),
                    resourceLocations.Where(line => line.Stage == CargoPortfolioStage.OnTrain).Sum(line => line.Quantity),
                    state.CargoMarket.GetUnitPrice(resource));
            })
            .Where(line => line.TotalQuantity > 0)
            .ToList();

        return new CargoPortfolioSummary(summary, mergedLocations, mergedCommissionCargo);
    }

    private static void AddLocation(
        ICollection<CargoPortfolioLocationLine> locations,
        GameState state,
        ResourceType resource,
        CargoPortfolioStage stage,
        CargoPortfolioLocationType locationType,
        Guid? entityId,
        string locationName,
        decimal quantity)
    {
        // Negative quantities are clamped to zero and zero adds no line, so the location list
        // never carries empty or negative holdings.
        quantity = Math.Max(0, quantity);
        if (quantity <= 0) return;

        // Each line records the market unit price at the moment it is built.
        locations.Add(new CargoPortfolioLocationLine(resource, stage, locationType, entityId, locationName, quantity, state.CargoMarket.GetUnitPrice(resource)));
    }

    private static string GetTrainName(GameState state, CompanyTrain train)
    {
        // Falls back to the train type's name, then to the raw type id when the type is not
        // registered.
        if (!string.IsNullOrWhiteSpace(train.Name)) return train.Name;
        return state.TrainTypes.TryGetValue(train.TrainTypeId, out var trainType) ? trainType.Name : train.TrainTypeId;
    }

    private static bool TryGetResource(CarriageLoadType loadType, out ResourceType resource)
    {
        // Non-freight load types map to Passengers only to fill the out parameter; the return
        // value says whether the mapping may be used.
        resource = loadType switch
        {
            CarriageLoadType.Coal => ResourceType.Coal,
            CarriageLoadType.Steel => ResourceType.Steel,
            CarriageLoadType.Oil => ResourceType.Oil,
            CarriageLoadType.Goods => ResourceType.Goods,
            CarriageLoadType.Products => ResourceType.Products,
            _ => ResourceType.Passengers,
        };

        // Special cargo counts as freight but has no market resource, so it returns false.
        return IsFreight(loadType) && loadType != CarriageLoadType.SpecialCargo;
    }

    /// <summary>
    /// Freight means the five market load types plus special cargo; any other load type is not
    /// freight.
    /// </summary>
    private static bool IsFreight(CarriageLoadType loadType) => loadType is CarriageLoadType.Coal or CarriageLoadType.Steel or CarriageLoadType.Oil or CarriageLoadType.Products or CarriageLoadType.Goods or CarriageLoadType.SpecialCargo;
}
