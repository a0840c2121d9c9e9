/*
 * Holds a service's link of company, route and train, its run flags, per-leg carriage orders and
 * departure rules, and lifetime money totals.
 */
using System.Text.Json.Serialization;

namespace ValteBex.Trains;

public sealed class TrainDepartureRule
{
    public ServiceDeparturePolicy DeparturePolicy { get; set; } = ServiceDeparturePolicy.DepartAfterLoading;
    public double MaxLoadingWaitSeconds { get; set; } = 30;
}

public sealed class TrainService
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid CompanyId { get; set; }
    public required Guid TrainRouteId { get; set; }
    public required Guid CompanyTrainId { get; set; }
    public string Name { get; set; } = "New service";
    public bool IsEnabled { get; set; }
    public bool IsRunning { get; set; }
    public ServiceDeparturePolicy DeparturePolicy { get; set; } = ServiceDeparturePolicy.DepartAfterLoading;
    public double MaxLoadingWaitSeconds { get; set; } = 30;
    public Dictionary<int, Dictionary<Guid, CarriageLegOrder>> OrdersByLegIndex { get; set; } = new();
    public Dictionary<int, TrainDepartureRule> DepartureRulesByLegIndex { get; set; } = new();
    public decimal LifetimeRevenue { get; set; }
    public decimal LifetimeOperatingCosts { get; set; }
    public decimal LifetimeCargoPurchaseCosts { get; set; }
    /// <summary>
    /// Computed from the three totals, so it is left out of JSON and never stored.
    /// </summary>
    [JsonIgnore]
    public decimal LifetimeProfit => LifetimeRevenue - LifetimeOperatingCosts - LifetimeCargoPurchaseCosts;
    public int CreatedYear { get; set; }
    public int LastDeliveryYear { get; set; }
    public bool SuppressRevenue { get; set; }
    public bool IsStoppingAtNextStop { get; set; }

    /// <summary>
    /// A leg without its own rule gets a copy of the service-wide policy and wait, stored so later
    /// calls return the same object; changing the service defaults afterwards does not touch rules
    /// already created, and even a read adds an entry.
    /// </summary>
    public TrainDepartureRule GetDepartureRule(int legIndex)
    {
        if (!DepartureRulesByLegIndex.TryGetValue(legIndex, out var rule))
        {
            rule = new TrainDepartureRule
            {
                DeparturePolicy = DeparturePolicy,
                MaxLoadingWaitSeconds = MaxLoadingWaitSeconds
            };
            DepartureRulesByLegIndex[legIndex] = rule;
        }

        return rule;
    }
}
