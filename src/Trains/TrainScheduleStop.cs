/*
 * Holds a stop's city, optional warehouse or factory, kind, display name and the map hex that
 * route validation compares and searches between.
 */
using ValteBex.World;

namespace ValteBex.Trains;

public sealed class TrainScheduleStop
{
    public Guid CityId { get; init; }
    public Guid? WarehouseId { get; init; }
    public Guid? FactoryId { get; init; }
    public TrainScheduleStopKind Kind { get; init; } = TrainScheduleStopKind.City;
    public string Name { get; set; } = "";
    public HexCoordinate Location { get; set; }
}
