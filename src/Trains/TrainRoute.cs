/*
 * Holds one company's train route as stored state: ordered stops, legs that point into Stops by
 * index, the run pattern and departure interval, running and deletion flags, and lifetime money
 * totals.
 */
using ValteBex.Economy;
using System.Text.Json.Serialization;
using ValteBex.Core;
using ValteBex.World;
using ValteBex.Requests;

namespace ValteBex.Trains
{
    public sealed class TrainRoute
    {
        public required Guid CompanyId { get; set; }
        public Guid Id { get; init; } = Guid.NewGuid();
        public Guid TrainRouteId { get; set; }
        public string Name { get; set; } = "New route";
        public List<TrainScheduleStop> Stops { get; set; } = [];
        public List<TrainScheduleLeg> Legs { get; set; } = [];
        public TrainRoutePattern Pattern { get; set; } = TrainRoutePattern.Circular;
        public float DepartureIntervalSeconds { get; set; } = 60f;
        public bool IsRunning { get; set; }
        public bool IsPendingDeletion { get; set; }
        public decimal LifetimeRevenue { get; set; }
        public decimal LifetimeOperatingCosts { get; set; }
        public decimal LifetimeCargoPurchaseCosts { get; set; }
        /// <summary>
        /// Computed on every read and left out of JSON. For example, revenue 1000, operating costs
        /// 300 and cargo costs 200 give 500.
        /// </summary>
        [JsonIgnore] public decimal LifetimeProfit => LifetimeRevenue - LifetimeOperatingCosts - LifetimeCargoPurchaseCosts;
        public float CycleProgressSeconds { get; set; }
    }
}
