/*
 * Charges owning companies upkeep for every non-rusted train in proportion to elapsed time,
 * skipping trains with no matching company or train type.
 */
using ValteBex.Core;

namespace ValteBex.Trains;

public static class TrainMaintenanceService
{
    public static void ApplyMaintenance(GameState state, float deltaSeconds)
    {
        foreach (var train in state.CompanyTrains)
        {
            if (train.Status == TrainStatus.Rusted) continue;
            var company = state.Companies.FirstOrDefault(c => c.Id == train.CompanyId);
            if (company == null) continue;
            if (!state.TrainTypes.TryGetValue(train.TrainTypeId, out var trainType)) continue;

            decimal degradation = train.Status == TrainStatus.Degraded ? 2m : 1m;
            // Yearly rate per 60 s of delta, doubled if degraded: 1200 per year, degraded, over 30
            // s gives 1200 × 2 × 0.5 = 1200.
            decimal maintenance = trainType.MaintenancePerYear * degradation * (decimal)(deltaSeconds / 60f);
            if (maintenance > 0) company.RecordOperatingCost(maintenance);
        }
    }
}
