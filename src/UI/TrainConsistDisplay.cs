/*
 * Breaks train capacity into drawable cars that each hold at most a fixed number of units, so one
 * large carriage shows as several small ones. One entry point takes a train type's base passenger
 * and cargo capacities plus bonus capacities. The other takes an owned train's carriages, each
 * with the quantity it carries now. Both feed AddCapacityCars, which appends the cars in order to
 * one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Trains;

namespace ValteBex.UI;

/// <summary>
/// A single drawn car. Cars built by AddCapacityCars never have a Quantity above their Capacity.
/// </summary>
public readonly record struct TrainConsistCar(
    CarriageKind Kind,
    int Capacity,
    CarriageLoadType? LoadType = null,
    int Quantity = 0);

public static class TrainConsistDisplay
{
    /// <summary>
    /// The most units one drawn car stands for. Larger capacities spill over into further cars.
    /// </summary>
    private const int VisualCarriageCapacity = 20;

    public static IReadOnlyList<TrainConsistCar> CreateCars(TrainType trainType)
    {
        return CreateCars(trainType, 0, 0);
    }

    public static IReadOnlyList<TrainConsistCar> CreateCars(
        TrainType trainType,
        int passengerCapacityBonus,
        int cargoCapacityBonus)
    {
        var cars = new List<TrainConsistCar>();
        // Base cars come first, then bonus cars, so bonus passenger cars sit after the base
        // freight cars. For example, passenger 30, cargo 20 and a passenger bonus of 10 give the
        // cars 20P, 10P, 20F, 10P.
        AddCapacityCars(cars, CarriageKind.Passenger, trainType.PassengerCapacity, CarriageLoadType.Passenger);
        AddCapacityCars(cars, CarriageKind.Freight, trainType.CargoCapacity, null);
        AddCapacityCars(cars, CarriageKind.Passenger, passengerCapacityBonus, CarriageLoadType.Passenger);
        AddCapacityCars(cars, CarriageKind.Freight, cargoCapacityBonus, null);
        return cars;
    }

    public static IReadOnlyList<TrainConsistCar> CreateCars(
        CompanyTrain train,
        IReadOnlyDictionary<Guid, CarriageLoadType> configuredLoadTypes = null)
    {
        var cars = new List<TrainConsistCar>();
        foreach (var carriage in train.Carriages)
        {
            // If a carriage has no entry, load stays null and its quantity becomes 0. A load type
            // already on the carriage wins over a configured one.
            train.LoadsByCarriageId.TryGetValue(carriage.Id, out var load);
            var loadType = load?.LoadType;
            if (!loadType.HasValue &&
                configuredLoadTypes != null &&
                configuredLoadTypes.TryGetValue(carriage.Id, out var configuredLoadType))
            {
                loadType = configuredLoadType;
            }

            AddCapacityCars(
                cars,
                carriage.Kind,
                carriage.Capacity,
                loadType,
                load?.Quantity ?? 0);
        }

        return cars;
    }

    private static void AddCapacityCars(
        List<TrainConsistCar> cars,
        CarriageKind kind,
        int capacity,
        CarriageLoadType? loadType,
        int quantity = 0)
    {
        // A zero or negative capacity adds no cars.
        if (capacity <= 0)
        {
            return;
        }

        var remainingCapacity = capacity;
        // A negative quantity counts as zero. Any quantity above the capacity is dropped once the
        // last car is filled.
        var remainingQuantity = Math.Max(0, quantity);
        while (remainingCapacity > 0)
        {
            // Cars fill front to back: capacity 45 with quantity 30 gives (20, 20), (20, 10) and
            // (5, 0).
            var visualCapacity = Math.Min(VisualCarriageCapacity, remainingCapacity);
            var visualQuantity = Math.Min(visualCapacity, remainingQuantity);
            cars.Add(new TrainConsistCar(kind, visualCapacity, loadType, visualQuantity));
            remainingCapacity -= visualCapacity;
            remainingQuantity -= visualQuantity;
        }
    }
}
