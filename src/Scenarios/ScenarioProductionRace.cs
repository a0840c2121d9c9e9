/*
 * Runs the production-export race victory condition. Definition returns the race targets only when
 * the victory type is the export race. RecordDelivery adds qualifying deliveries to a per-company
 * tally, and Progress combines that tally with factory output, running services, revenue and the
 * president's standing to decide completion. ObserveCompletion stores the first completed company
 * as the winner, and GetProgress reports per player.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Scenarios;

public sealed class ScenarioProductionRaceDefinition
{
    public string Name { get; init; } = "Export charter";
    public string Factory { get; set; } = "";
    public string DestinationCity { get; init; } = "";
    public HexCoordinate DestinationLocation { get; init; }
    public ResourceType Resource { get; init; } = ResourceType.Products;
    public int Quantity { get; init; } = 12;
    public int MinimumProduced { get; init; } = 12;
    public int MinimumCitiesServed { get; init; } = 3;
    public decimal MinimumRevenue { get; init; } = 18_000m;
    public bool RequirePassengerService { get; init; } = true;
}

/// <summary>
/// A company has no ExportsByCompany entry until its first qualifying delivery, and readers treat a
/// missing entry as 0; the winner ids stay null until ObserveCompletion sets them.
/// </summary>
public sealed class ScenarioProductionRaceState
{
    public Guid? WinnerPlayerId { get; set; }
    public Guid? WinnerCompanyId { get; set; }
    public Dictionary<Guid, int> ExportsByCompany { get; set; } = new();
}

public static class ScenarioProductionRace
{
    public static ScenarioProductionRaceDefinition? Definition(GameState state) =>
        state.VictoryCondition.Type == ScenarioVictoryConditionType.ProductionExportRace
            ? state.VictoryCondition.ProductionRace
            : null;

    public static Factory? Factory(GameState state)
    {
        var definition = Definition(state);
        // The first factory whose name matches exactly is used; null comes back when the race is
        // inactive or no factory has that name.
        return definition is null ? null : state.World.Factories.FirstOrDefault(factory =>
            factory.Name == definition.Factory);
    }
    public static ScenarioProductionRaceProgress Progress(GameState state, Company company)
    {
        // The race must be active here, because the definition is dereferenced without a check.
        var definition = Definition(state)!;
        var factory = Factory(state);
        // Production is 0 when the factory is missing or the company has no inventory there.
        var produced = factory?.CompanyInventories
            .GetValueOrDefault(company.Id)?.LifetimeProductsProduced ?? 0;
        var exported = state.ProductionRace.ExportsByCompany.GetValueOrDefault(company.Id);
        // Only enabled, running services whose train still exists count toward cities served and
        // passenger service.
        var services = state.TrainServices.Where(service => service.CompanyId == company.Id
            && service.IsEnabled && service.IsRunning
            && state.CompanyTrains.Any(train => train.Id == service.CompanyTrainId)).ToList();
        // Stops are pooled over the counted services, kept only if their city exists, and counted
        // once per city: two routes that both stop at the same city add 1.
        var citiesServed = services
            .SelectMany(service => state.TrainRoutes.FirstOrDefault(route =>
                route.Id == service.TrainRouteId)?.Stops ?? new List<TrainScheduleStop>())
            .Where(stop => state.World.Cities.Any(city => city.Id == stop.CityId))
            .Select(stop => stop.CityId).Distinct().Count();
        // This needs one counted service whose train has passenger capacity and which has a
        // passenger unload-and-load order on some leg.
        var passengerService = services.Any(service =>
            state.CompanyTrains.Any(train => train.Id == service.CompanyTrainId
                && train.TotalPassengerCapacity > 0)
            && service.OrdersByLegIndex.Values.Any(orders => orders.Values.Any(order =>
                order.LoadType == CarriageLoadType.Passenger
                && order.Order == CarriageOrder.UnloadAndLoad)));
        var revenue = company.LifetimeGrossOperatingRevenue;
        var eligible = !company.IsInReceivership && state.Players.Any(player =>
            player.Id == company.PresidentId && !player.IsBankrupt);
        return new ScenarioProductionRaceProgress(
            company.Id, company.Name, company.PresidentId,
            produced, exported, citiesServed, revenue, passengerService,
            eligible && produced >= definition.MinimumProduced
            && exported >= definition.Quantity
            && citiesServed >= definition.MinimumCitiesServed
            && revenue >= definition.MinimumRevenue
            && (!definition.RequirePassengerService || passengerService));
    }

    /// <summary>
    /// A player's race progress is the most units exported by one company they preside over. A
    /// company's exports count only once it meets every other target of the race (production,
    /// cities served, revenue, passenger service, not in receivership), so a target equal to the
    /// race quantity is reached exactly when one of the player's companies completes the race.
    /// </summary>
    public static int GetProgress(GameState state, ScenarioProductionRaceDefinition definition, Player player) =>
        state.Companies
            .Where(company => company.PresidentId == player.Id && !company.IsInReceivership)
            .Select(company => Progress(state, company))
            .Where(progress => progress.Produced >= definition.MinimumProduced
                && progress.CitiesServed >= definition.MinimumCitiesServed
                && progress.Revenue >= definition.MinimumRevenue
                && (!definition.RequirePassengerService || progress.PassengerRunning))
            .Select(progress => progress.Exported)
            .DefaultIfEmpty(0)
            .Max();

    public static void RecordDelivery(
        GameState state, Company company, City destination,
        ResourceType resource, int quantity)
    {
        var definition = Definition(state);
        // A delivery counts only while the race is active and the game is running, with a positive
        // quantity, a matching resource and destination name, and a destination city that is
        // available this year and still in the world.
        if (definition is null || state.IsGameOver || quantity <= 0
            || resource != definition.Resource || destination.Name != definition.DestinationCity
            || state.CurrentYear < destination.AvailableFromYear
            || !state.World.Cities.Any(city => city.Id == destination.Id)) return;
        state.ProductionRace.ExportsByCompany[company.Id] =
            state.ProductionRace.ExportsByCompany.GetValueOrDefault(company.Id) + quantity;
    }

    public static void ObserveCompletion(GameState state)
    {
        // Once a winner is set, or after the final year, no further winner is chosen.
        if (Definition(state) is null || state.IsGameOver
            || state.ProductionRace.WinnerPlayerId is not null
            || state.CurrentYear > state.EndYear) return;
        // Companies are checked in list order, so when several are complete in the same check, the
        // earliest in the list wins.
        foreach (var company in state.Companies)
        {
            var progress = Progress(state, company);
            if (!progress.Complete) continue;
            state.ProductionRace.WinnerPlayerId = company.PresidentId;
            state.ProductionRace.WinnerCompanyId = company.Id;
            return;
        }
    }
}
