/*
 * Builds and edits a company's train routes. A route starts from one city, warehouse or factory
 * stop, and further stops are appended to it. Every create or add ends with RebuildLegs, so the
 * leg list matches the current stops. Route names come from RailAssetNamingService and are checked
 * only against other routes of the same company.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.World;

namespace ValteBex.Trains;

public static class TrainRouteBuilderService
{
    /// <summary>
    /// A factory qualifies as a stop only if it is open in the current year and its hex lies on the
    /// company's network.
    /// </summary>
    public static bool IsAvailableFactoryStop(GameState state, Company company, Factory factory)
        => FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear)
           && state.IsCompanyNetworkHex(company.Id, factory.Location);

    /// <summary>
    /// Passenger carriages take only passenger loads, and freight carriages take only the five
    /// freight goods. Any other carriage kind accepts nothing.
    /// </summary>
    public static bool CanAssignLoad(TrainCarriage carriage, CarriageLoadType loadType)
        => carriage.Kind switch
        {
            CarriageKind.Passenger => loadType == CarriageLoadType.Passenger,
            CarriageKind.Freight => IsFreightLoad(loadType),
            _ => false
        };

    private static bool IsFreightLoad(CarriageLoadType loadType)
        => loadType is CarriageLoadType.Coal
            or CarriageLoadType.Oil
            or CarriageLoadType.Steel
            or CarriageLoadType.Goods
            or CarriageLoadType.Products;

    public static TrainRoute CreateRoute(Company company, City headquarters, IEnumerable<TrainRoute>? existingRoutes = null)
        => CreateRoute(company, CreateStop(headquarters), existingRoutes);

    public static TrainRoute CreateRoute(Company company, Warehouse warehouse, IEnumerable<TrainRoute>? existingRoutes = null)
        => CreateRoute(company, CreateStop(warehouse), existingRoutes);

    public static TrainRoute CreateRoute(Company company, Factory factory, IEnumerable<TrainRoute>? existingRoutes = null)
        => CreateRoute(company, CreateStop(factory), existingRoutes);

    /// <summary>
    /// The name is numbered against this company's routes only, and a null existingRoutes counts as
    /// none. With a single stop, RebuildLegs leaves the leg list empty.
    /// </summary>
    private static TrainRoute CreateRoute(Company company, TrainScheduleStop firstStop, IEnumerable<TrainRoute>? existingRoutes)
    {
        var route = new TrainRoute
        {
            CompanyId = company.Id,
            Name = RailAssetNamingService.CreateNumberedName(company.Name + " route", (existingRoutes ?? []).Where(existing => existing.CompanyId == company.Id).Select(existing => existing.Name))
        };

        route.Stops.Add(firstStop);

        RebuildLegs(route);
        return route;
    }

    public static void AddStop(TrainRoute route, City city, IEnumerable<TrainRoute>? existingRoutes = null)
    {
        // The name is replaced only while it still looks like a generated placeholder, so a name
        // the user chose is kept. Legs are rebuilt last so they cover the new stop.
        var reApply = IsGeneratedPlaceholderName(route.Name);
        route.Stops.Add(CreateStop(city));
        if (reApply)
        {
            ApplySuggestedName(route, existingRoutes);
        }
        RebuildLegs(route);
    }

    public static void AddStop(TrainRoute route, Warehouse warehouse, IEnumerable<TrainRoute>? existingRoutes = null)
    {
        var reApply = IsGeneratedPlaceholderName(route.Name);
        route.Stops.Add(CreateStop(warehouse));
        if (reApply)
        {
            ApplySuggestedName(route, existingRoutes);
        }
        RebuildLegs(route);
    }

    public static void AddStop(TrainRoute route, Factory factory, IEnumerable<TrainRoute>? existingRoutes = null)
    {
        var reApply = IsGeneratedPlaceholderName(route.Name);
        route.Stops.Add(CreateStop(factory));
        if (reApply)
        {
            ApplySuggestedName(route, existingRoutes);
        }
        RebuildLegs(route);
    }

    public static void ApplySuggestedName(TrainRoute route, IEnumerable<TrainRoute>? existingRoutes = null)
    {
        // With fewer than two stops there is nothing to name from, so the current name stays.
        if (route.Stops.Count < 2)
        {
            return;
        }

        var start = route.Stops[0].Name;
        // Return routes are named from the first and last stops. Other routes are named from the
        // stop count: 3 stops starting at Alder give "Alder Triangle", and 4 or more give "Alder
        // Grand Circuit".
        var suggested = route.Pattern == TrainRoutePattern.Return
            ? start + " - " + route.Stops[^1].Name + " Line"
            : route.Stops.Count switch
            {
                2 => start + " - " + route.Stops[1].Name + " Line",
                3 => start + " Triangle",
                _ => start + " Grand Circuit"
            };

        // The route is excluded by Id, so renaming it does not clash with its own current name.
        var namingSource = (existingRoutes ?? [])
            .Where(existing => existing.CompanyId == route.CompanyId && existing.Id != route.Id)
            .Select(existing => existing.Name);
        route.Name = RailAssetNamingService.EnsureUniqueName(suggested, namingSource);
    }

    /// <summary>
    /// Auto naming comes first. Otherwise an existing route keeps its original name if that name is
    /// not blank, and every other case gets a numbered "Route" name.
    /// </summary>
    public static void ApplySaveName(TrainRoute route, bool autoName, bool wasExisting, string originalName, IEnumerable<TrainRoute>? existingRoutes = null)
    {
        if (autoName)
        {
            ApplySuggestedName(route, existingRoutes);
        }
        else if (wasExisting && !string.IsNullOrWhiteSpace(originalName))
        {
            route.Name = originalName;
        }
        else
        {
            route.Name = RailAssetNamingService.CreateNumberedName(
                "Route",
                (existingRoutes ?? [])
                    .Where(existing => existing.CompanyId == route.CompanyId && existing.Id != route.Id)
                    .Select(existing => existing.Name));
        }
    }

    /// <summary>
    /// Case-insensitive substring test, so "Acme ROUTE #3" also counts as a placeholder.
    /// </summary>
    private static bool IsGeneratedPlaceholderName(string name) =>
        name.Contains(" route #", StringComparison.OrdinalIgnoreCase);

    public static TrainScheduleStop CreateStop(City city) => new() { CityId = city.Id, Name = city.Name, Location = city.Location };

    /// <summary>
    /// Warehouse and factory stops set CityId to Guid.Empty and mark their Kind. City stops set no
    /// Kind and keep its default.
    /// </summary>
    public static TrainScheduleStop CreateStop(Warehouse warehouse) => new()
    {
        CityId = Guid.Empty,
        WarehouseId = warehouse.Id,
        Kind = TrainScheduleStopKind.Warehouse,
        Name = warehouse.Name,
        Location = warehouse.Location
    };

    public static TrainScheduleStop CreateStop(Factory factory) => new()
    {
        CityId = Guid.Empty,
        FactoryId = factory.Id,
        Kind = TrainScheduleStopKind.Factory,
        Name = factory.Name,
        Location = factory.Location
    };

    /// <summary>
    /// Legs are cleared and then rebuilt as forward steps between neighbouring stops. For 3 stops,
    /// a Return route adds the way back, giving 0→1, 1→2, 2→1 and 1→0. Any other pattern closes the
    /// loop with a single leg, giving 0→1, 1→2 and 2→0.
    /// </summary>
    public static void RebuildLegs(TrainRoute route)
    {
        route.Legs.Clear();
        if (route.Stops.Count < 2)
        {
            return;
        }

        for (var index = 0; index < route.Stops.Count - 1; index++)
        {
            route.Legs.Add(new TrainScheduleLeg { FromStopIndex = index, ToStopIndex = index + 1 });
        }

        if (route.Pattern == TrainRoutePattern.Return)
        {
            for (var index = route.Stops.Count - 1; index > 0; index--)
            {
                route.Legs.Add(new TrainScheduleLeg { FromStopIndex = index, ToStopIndex = index - 1 });
            }
            return;
        }

        route.Legs.Add(new TrainScheduleLeg { FromStopIndex = route.Stops.Count - 1, ToStopIndex = 0 });
    }
}
