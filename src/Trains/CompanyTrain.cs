/*
 * Holds one company train's identity, route position, run state, lifetime money totals,
 * per-carriage loads, positioning, platform and traffic data. Several read-only members are
 * computed from these stored values rather than kept separately.
 */
using System.Linq;
using System.Text.Json.Serialization;
using ValteBex.World;

namespace ValteBex.Trains;

public sealed class CompanyTrain
{
    /// <summary>
    /// Each new instance gets a fresh random id; an object initializer can supply an existing one
    /// instead.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid CompanyId { get; set; }
    public string Name { get; set; } = "";
    public required string TrainTypeId { get; init; }
    public bool IsSpecialEdition { get; set; }
    public Guid? SourceBlueprintId { get; set; }
    public float SpeedMultiplier { get; set; } = 1f;
    public decimal MaintenanceMultiplier { get; set; } = 1m;
    public TrainStatus Status { get; set; } = TrainStatus.Active;
    public Guid? AssignedServiceId { get; set; }
    public int CurrentStopIndex { get; set; }
    public int CurrentLegIndex { get; set; }
    public TrainRunState RunState { get; set; } = TrainRunState.Idle;
    public bool IsLoadingOrUnloading { get; set; }
    public bool HasProcessedCurrentStop { get; set; }
    /// <summary>
    /// Derived as revenue minus operating costs minus cargo purchases, for example 1000 - 300 - 200
    /// = 500, so it is left out of JSON.
    /// </summary>
    [JsonIgnore]
    public decimal LifetimeProfit => LifetimeRevenue - LifetimeOperatingCosts - LifetimeCargoPurchaseCosts;
    public decimal LifetimeRevenue { get; set; }
    public decimal LifetimeOperatingCosts { get; set; }
    public decimal LifetimeCargoPurchaseCosts { get; set; }
    public double StateElapsedSeconds { get; set; }
    public Dictionary<Guid, CarriageLoadState> LoadsByCarriageId { get; set; } = new();
    public List<TrainCarriage> Carriages { get; set; } = new();
    public HexCoordinate? PositioningStartLocation { get; set; }
    public HexCoordinate? PositioningViaLocation { get; set; }
    public double PositioningViaArrivalSeconds { get; set; }
    public double PositioningDurationSeconds { get; set; }
    public Guid? CurrentStationId { get; set; }
    public int? CurrentPlatformIndex { get; set; }
    public bool NeedsPlatformReacquisition { get; set; }
    public string? ProblemMessage { get; set; }
    public string? LastLoadWarning { get; set; }
    /// <summary>
    /// True only when the last load warning starts with the exact, case-sensitive text "No buyer at
    /// "; a null warning gives false.
    /// </summary>
    [JsonIgnore]
    public bool HasCargoBuyerWarning => LastLoadWarning?.StartsWith("No buyer at ", StringComparison.Ordinal) == true;
    public string? TrafficMessage { get; set; }
    public float TrafficSpeedMultiplier { get; set; } = 1f;
    public bool IsReturningForTraffic { get; set; }
    public bool IsManuallyReturningToPreviousStop { get; set; }
    /// <summary>
    /// Needs both a multiplier at or below 0.01 and a non-blank message; a multiplier of 0 with no
    /// message does not count as stopped.
    /// </summary>
    public bool IsStoppedByTraffic => TrafficSpeedMultiplier <= 0.01f && !string.IsNullOrWhiteSpace(TrafficMessage);
    /// <summary>
    /// Counts passenger carriages only; every other kind goes into cargo capacity below, so the two
    /// totals split all carriages between them.
    /// </summary>
    public int TotalPassengerCapacity => Carriages
        .Where(c => c.Kind == CarriageKind.Passenger)
        .Sum(c => c.Capacity);

    public int TotalCargoCapacity => Carriages
        .Where(c => c.Kind != CarriageKind.Passenger)
        .Sum(c => c.Capacity);
}
