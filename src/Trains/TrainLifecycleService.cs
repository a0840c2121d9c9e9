/*
 * Stores acquired train types as lifecycle triggers and degrades or rusts the older types each
 * trigger names, across company fleets and used trains for sale. A type acquired after public
 * release triggers globally, and one acquired early triggers only for its company.
 * GetEffectiveStatus merges a train's stored status with the market status.
 */
namespace ValteBex.Trains;

public static class TrainLifecycleService
{
    /// <summary>
    /// Stores one trigger per scope and type id, but applies the changes on every call and returns
    /// their summary messages.
    /// </summary>
    public static IReadOnlyList<string> RegisterAcquisition(
        Core.GameState state,
        TrainType acquiredType,
        Guid companyId)
    {
        if (state.ScenarioDisableTrainAging)
            return Array.Empty<string>();

        // A type not yet released can only be held through an early unlock, so its trigger is tied
        // to the acquiring company.
        var triggerCompanyId = TrainCatalogue.IsReleased(state, acquiredType) ? (Guid?)null : companyId;
        if (state.TrainLifecycleTriggers.Any(trigger =>
            trigger.CompanyId == triggerCompanyId
            && string.Equals(trigger.TrainTypeId, acquiredType.Id, StringComparison.OrdinalIgnoreCase)) == false)
        {
            state.TrainLifecycleTriggers.Add(new TrainLifecycleTrigger(triggerCompanyId, acquiredType.Id));
        }

        return ApplyAcquisitionChanges(state, acquiredType, triggerCompanyId);
    }

    public static void ApplyPurchasedTrainChanges(Core.GameState state)
    {
        if (state.ScenarioDisableTrainAging)
            return;

        // Replays every stored trigger and discards the resulting messages.
        foreach (var trigger in state.TrainLifecycleTriggers.ToList())
        {
            if (state.TrainTypes.TryGetValue(trigger.TrainTypeId, out var acquiredType))
                ApplyAcquisitionChanges(state, acquiredType, trigger.CompanyId);
        }

        // An owned train whose type has no matching global or same-company trigger gets one
        // registered, so holding a type ages other models just as acquiring it does.
        foreach (var train in state.CompanyTrains
                     .Where(train => !train.IsSpecialEdition)
                     .ToList())
        {
            if (!state.TrainTypes.TryGetValue(train.TrainTypeId, out var sourceType))
                continue;

            if (state.TrainLifecycleTriggers.Any(trigger =>
                string.Equals(trigger.TrainTypeId, train.TrainTypeId, StringComparison.OrdinalIgnoreCase)
                && (!trigger.CompanyId.HasValue || trigger.CompanyId == train.CompanyId)))
            {
                continue;
            }

            RegisterAcquisition(state, sourceType, train.CompanyId);
        }
    }

    public static TrainStatus GetEffectiveStatus(Core.GameState state, CompanyTrain train)
    {
        if (!state.TrainTypes.TryGetValue(train.TrainTypeId, out var trainType))
            return train.Status;

        var company = state.Companies.FirstOrDefault(candidate => candidate.Id == train.CompanyId);
        var marketStatus = company == null
            ? TrainCatalogue.GetMarketStatus(state, trainType)
            : TrainCatalogue.GetMarketStatus(state, trainType, company);

        // Takes whichever of the stored or market status has the larger enum value, so the market
        // status never lowers the stored one.
        return (TrainStatus)Math.Max((int)train.Status, (int)marketStatus);
    }

    public static IReadOnlyList<string> ApplyAcquisitionChanges(Core.GameState state, TrainType acquiredType, Guid? restrictToCompanyId = null)
    {
        if (state.ScenarioDisableTrainAging)
            return Array.Empty<string>();

        var degradedCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var rustedCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var degradeIds = acquiredType.DegradesTrainTypeIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rustIds = acquiredType.RustsTrainTypeIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Used trains for sale are also filtered by CompanyId when a restriction is given.
        foreach (var train in state.CompanyTrains.Concat(state.UsedTrainsForSale).Where(train => restrictToCompanyId == null || train.CompanyId == restrictToCompanyId.Value).ToList())
        {
            // Only Active trains degrade. A type in both lists is degraded and then rusted, and
            // counts in both tallies.
            if (degradeIds.Contains(train.TrainTypeId) && train.Status == TrainStatus.Active)
            {
                train.Status = TrainStatus.Degraded;
                degradedCounts[train.TrainTypeId] = degradedCounts.GetValueOrDefault(train.TrainTypeId) + 1;
            }

            if (rustIds.Contains(train.TrainTypeId) && train.Status != TrainStatus.Rusted)
            {
                train.Status = TrainStatus.Rusted;
                rustedCounts[train.TrainTypeId] = rustedCounts.GetValueOrDefault(train.TrainTypeId) + 1;
            }
        }

        // Gives one line per type, with degraded lines before rusted ones and each group ordered
        // by type id.
        var messages = new List<string>();
        foreach (var pair in degradedCounts.OrderBy(pair => pair.Key))
            messages.Add($"{pair.Value} {pair.Key} train(s) degraded.");
        foreach (var pair in rustedCounts.OrderBy(pair => pair.Key))
            messages.Add($"{pair.Value} {pair.Key} train(s) rusted.");
        return messages;
    }
}
