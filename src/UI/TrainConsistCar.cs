using ValteBex.Trains;

namespace ValteBex.UI;

/// <summary>A captured row of a displayed consist — kind, capacity, load type, quantity.</summary>
public sealed record TrainConsistCar(CarriageKind Kind, int Capacity, CarriageLoadType? LoadType, int Quantity);
