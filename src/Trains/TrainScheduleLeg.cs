/*
 * Defines a route leg between two stop indexes with per-carriage loads and orders, which cargo
 * each carriage kind accepts, and creation of a company's service record after ownership and
 * running-service checks.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.World;

namespace ValteBex.Trains;

public sealed class TrainScheduleLeg
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public int FromStopIndex { get; init; }
    public int ToStopIndex { get; init; }
    public Dictionary<Guid, CarriageLoadType> CarriageLoadsByCarriageId { get; set; } = new();
    public Dictionary<Guid, CarriageLegOrder> OrdersByCarriageId { get; set; } = new();

    /// <summary>
    /// Passenger carriages take only passenger loads, freight carriages take the six listed cargo
    /// types including mail, and any other kind accepts nothing.
    /// </summary>
    public static bool CanAssignLoad(TrainCarriage carriage, CarriageLoadType loadType)
    {
        return carriage.Kind switch
        {
            CarriageKind.Passenger => loadType == CarriageLoadType.Passenger,
            CarriageKind.Freight => loadType is CarriageLoadType.Steel
                or CarriageLoadType.Coal
                or CarriageLoadType.Oil
                or CarriageLoadType.Goods or CarriageLoadType.Products
                or CarriageLoadType.Mail,
            _ => false
        };
    }
}

public static class TrainScheduleService
{
    public static bool TryCreateSchedule(GameState state, Company company, CompanyTrain train, TrainRoute route, out TrainRoute? schedule, out string message)
    {
        // Set to null first so every failure path leaves the out value empty.
        schedule = null;
        if (train.CompanyId != company.Id)
        {
            message = "Train does not belong to this company.";
            return false;
        }

        if (route.CompanyId != company.Id)
        {
            message = "Route does not belong to this company.";
            return false;
        }

        // Only enabled services block; a disabled service assigned to the train does not.
        if (state.TrainServices.Any(s => s.CompanyTrainId == train.Id && s.IsEnabled))
        {
            message = "Train is already assigned to a running service.";
            return false;
        }

        // The new record points back at the source route by its Id and is added to state, but the
        // train is not linked to it here.
        schedule = new TrainRoute
        {
            CompanyId = company.Id,
            TrainRouteId = route.Id,
            Name = company.Name + " service"
        };
        state.TrainRoutes.Add(schedule);
        message = "Created service for " + company.Name + ".";
        return true;
    }
}
