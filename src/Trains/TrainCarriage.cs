/*
 * Holds one carriage's kind, capacity, lock flag and yearly maintenance cost, with a fresh random
 * Id unless one is set at init.
 */
using System.Text.Json.Serialization;

namespace ValteBex.Trains;

public sealed class TrainCarriage
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public CarriageKind Kind { get; init; }
    public int Capacity { get; init; }
    public bool IsLocked { get; set; }
    public decimal MaintenancePerYear { get; init; }
    /// <summary>
    /// Computed on each read from Kind alone, so IsLocked has no effect on it.
    /// </summary>
    public bool CanChangeLoad => Kind == CarriageKind.Freight;
}
