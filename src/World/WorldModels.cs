/*
 * Declares world and economy enumerations: city naming styles, terrain, economic roles, factory
 * kinds and opening modes, resources, money marker kinds, and coast directions. Only
 * CoastOrientation is a flags enum; every other enum holds exactly one member at a time.
 */
using System;

namespace ValteBex.World;

public enum CityNameStyle
{
    English,
    American,
    Australian,
    German,
    French,
    Japanese
}

public enum TerrainType
{
    Plains,
    Forest,
    Hills,
    Mountains,
    Water,
    Marsh
}

public enum EconomicRole
{
    City,
    Industrial,
    Coalfield,
    Oilfield,
    Port,
    Agriculture,
    Steelworks
}

public enum FactoryKind
{
    Processor,
    Producer
}

public enum FactoryOpeningMode
{
    Automatic,
    Public,
    Prospectus
}

public enum ResourceType
{
    Passengers,
    Goods,
    Coal,
    Oil,
    Steel,
    Products
}

public enum MoneyMarkerKind
{
    TrainRevenue,
    StationFee,
    CargoPurchase,
    OperatingExpense
}

/// <summary>
/// The values are powers of two, so directions combine with bitwise OR. For example, North | East
/// gives 3, and testing HasFlag(East) on that value is true. None (0) has no bits set.
/// </summary>
[Flags]
public enum CoastOrientation
{
    None = 0,
    North = 1,
    East = 2,
    South = 4,
    West = 8
}
