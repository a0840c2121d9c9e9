/*
 * Builds a market snapshot for one resource, listing the open sites that supply it and the open
 * cities that demand it, each with its pool amount and price. Producers are cities with a positive
 * supply rate and, except for passengers, open producer factories priced through their market
 * city. Consumers are cities with a positive demand rate. Both lists are sorted by name.
 */
using ValteBex.Core;
using ValteBex.World;

namespace ValteBex.Economy;

public static class CargoMarketOverviewService
{
    public static CargoMarketResourceOverview Build(GameState state, ResourceType resource)
    {
        ArgumentNullException.ThrowIfNull(state);

        foreach (var city in state.World.Cities)
        {
            // Runs for every city before any supply or demand pool is read below.
            city.EnsureResourcePoolsInitialized();
        }

        // Passenger quotes carry a price of 0 instead of an ask price.
        var producerCitySites = state.World.Cities
            .Where(city => city.GetSupplyRate(resource) > 0)
            .Where(city => FactoryInvestmentService.IsCityOpen(state, state.World, city, state.CurrentYear))
            .Select(city => new CargoMarketSiteQuote(
                city.Id,
                CargoMarketSiteKind.City,
                city.Name,
                city.GetSupplyPool(resource),
                resource == ResourceType.Passengers
                    ? 0m
                    : state.CargoMarket.GetProducerAskPrice(city, resource)))
            .ToList();

        var producerFactorySites = new List<CargoMarketSiteQuote>();
        // Passengers have no factory producers, so this list stays empty for them.
        if (resource != ResourceType.Passengers)
        {
            var producerFactories = state.World.Factories
                .Where(factory => factory.Kind == FactoryKind.Producer)
                .Where(factory => factory.OutputResource == resource)
                .Where(factory => factory.ProducerSupplyRate > 0)
                .Where(factory => FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear));
            foreach (var factory in producerFactories)
            {
                var marketCity = FactoryInvestmentService.GetProducerMarketCity(state.World, factory);
                // A factory without a market city has nothing to price against, so it is left out.
                if (marketCity is null)
                {
                    continue;
                }

                // For a factory that uses company service, the amount is the sum of its
                // per-company pools. The ask price comes from the market city but uses the
                // factory's own supply rate.
                producerFactorySites.Add(new CargoMarketSiteQuote(
                    factory.Id,
                    CargoMarketSiteKind.Factory,
                    factory.Name,
                    FactoryInvestmentService.UsesCompanyService(state, factory)
                        ? factory.CompanyInventories.Values.Sum(inventory => inventory.ProducerSupplyPool)
                        : factory.ProducerSupplyPool,
                    state.CargoMarket.GetProducerAskPrice(marketCity, resource, factory.ProducerSupplyRate)));
            }
        }

        // Consumers are quoted like producer cities, with the demand pool and the bid price.
        var consumerSites = state.World.Cities
            .Where(city => city.GetDemandRate(resource) > 0)
            .Where(city => FactoryInvestmentService.IsCityOpen(state, state.World, city, state.CurrentYear))
            .Select(city => new CargoMarketSiteQuote(
                city.Id,
                CargoMarketSiteKind.City,
                city.Name,
                city.GetDemandPool(resource),
                resource == ResourceType.Passengers
                    ? 0m
                    : state.CargoMarket.GetConsumerBidPrice(city, resource)))
            .ToList();

        var producerSites = producerCitySites.Concat(producerFactorySites).ToList();

        // OrderBy is stable, so sites with equal names keep cities ahead of factories.
        return new CargoMarketResourceOverview(
            resource,
            producerSites.OrderBy(site => site.Name).ToList(),
            consumerSites.OrderBy(site => site.Name).ToList());
    }
}
