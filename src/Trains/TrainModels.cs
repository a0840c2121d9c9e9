using ValteBex.Economy;
using ValteBex.Map;

namespace ValteBex.Trains;

public enum TrainStatus
{
    Active,
    Degraded,
    Rusted
}

public enum TrainEra
{
    Early,
    Standard,
    Modern,
    Diesel,
    Electric
}

public enum TrainRole
{
    Passenger,
    Cargo,
    Freight,
    Mixed
}

public enum CarriageKind
{
    Passenger,
    Freight,
    Mail
}

public enum CarriageLoadType
{
    Passenger,
    Mail,
    Coal,
    Steel,
    Oil,
    Goods,
    Products,
    SpecialCargo,
    SpecialPassengers
}

/// <summary>
/// Keep is 0, so an unset carriage order is Keep.
/// </summary>
public enum CarriageOrder
{
    Keep,
    Load,
    Unload,
    UnloadAndLoad
}

/// <summary>
/// A TrackJunction stop is a waypoint on the company's track with no station: trains run through
/// it without loading or unloading.
/// </summary>
public enum TrainScheduleStopKind
{
    City,
    Warehouse,
    Factory,
    TrackJunction
}

/// <summary>
/// DepartAfterLoading is 0 and is therefore the default policy.
/// </summary>
public enum ServiceDeparturePolicy
{
    DepartAfterLoading,
    WaitForAnyLoad,
    WaitUntilHalfLoaded,
    WaitUntilFull
}

/// <summary>
/// Idle is 0, so a default run state is Idle.
/// </summary>
public enum TrainRunState
{
    Idle,
    PositioningToRouteStart,
    LoadingUnloading,
    Running,
    Stopped,
    Problem
}

public enum TrainRoutePattern
{
    Circular,
    Return
}
