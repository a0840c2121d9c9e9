/*
 * Retires trains for salvage, sells them into the shared used-train list and buys them back out of
 * it. Each price is a fixed multiple of the type's purchase cost chosen by condition, and it is
 * paid into or taken from the company treasury. Retiring or selling first detaches the train from
 * its services, stops routes left with no active service and clears its run state. Buying clears
 * that state again, renames the train uniquely within the buyer's fleet and registers the
 * acquisition. Trains listed at the Auction House cannot be retired or sold.
 */
using ValteBex.Auctions;
using ValteBex.Core;
using ValteBex.Economy;

namespace ValteBex.Trains;

public static class TrainSellService
{
    public static bool TrySellTrain(GameState state, Company company, Guid companyTrainId, out string message)
    {
        // Lookup also matches the owner, so a company cannot act on another company's train.
        var train = state.CompanyTrains.FirstOrDefault(t => t.Id == companyTrainId && t.CompanyId == company.Id);
        if (train == null)
        {
            message = "Train not found.";
            return false;
        }

        if (AuctionHouseService.IsTrainListed(state, train.Id))
        {
            message = "Train is listed at the Auction House and cannot be retired.";
            return false;
        }

        if (!state.TrainTypes.TryGetValue(train.TrainTypeId, out var type))
        {
            message = "Train type not found.";
            return false;
        }

        // Retirement uses the unrounded resale value, while market sale and used purchase round to
        // whole units.
        var value = GetResaleValue(train, type);
        var detached = DetachTrain(state, train);
        if (value > 0) company.AddToTreasury(value);
        // Removed from the fleet and, unlike a market sale, not added to the used list.
        state.CompanyTrains.Remove(train);

        var detachedMessage = detached.Count == 0 ? "" : $" {detached.Count} assigned service(s) retired.";
        message = $"{company.Name} retired {type.Name} for {value:C0} salvage.{detachedMessage}";
        return true;
    }

    public static bool TrySellTrainToMarket(GameState state, Company company, Guid companyTrainId, out string message)
    {
        var train = state.CompanyTrains.FirstOrDefault(candidate =>
            candidate.Id == companyTrainId && candidate.CompanyId == company.Id);
        if (train == null)
        {
            message = "Train not found.";
            return false;
        }

        if (AuctionHouseService.IsTrainListed(state, train.Id))
        {
            message = "Train is listed at the Auction House and cannot be sold.";
            return false;
        }

        if (!state.TrainTypes.TryGetValue(train.TrainTypeId, out var type))
        {
            message = "Train type not found.";
            return false;
        }

        var value = GetMarketSaleValue(train, type);
        var detached = DetachTrain(state, train);
        state.CompanyTrains.Remove(train);
        // The same object moves to the used list with its Status intact, so its condition still
        // prices it for buyers.
        state.UsedTrainsForSale.Add(train);
        if (value > 0) company.AddToTreasury(value);

        var detachedMessage = detached.Count == 0 ? "" : $" {detached.Count} assigned service(s) retired.";
        message = $"{company.Name} sold {GetDisplayName(train, type)} to the used market for {value:C0}.{detachedMessage}";
        return true;
    }

    public static bool TryBuyUsedTrain(GameState state, Company company, Guid trainId, out string message)
    {
        var train = state.UsedTrainsForSale.FirstOrDefault(candidate => candidate.Id == trainId);
        if (train == null)
        {
            message = "Used train is no longer available.";
            return false;
        }

        if (!state.TrainTypes.TryGetValue(train.TrainTypeId, out var type))
        {
            message = "Train type not found.";
            return false;
        }

        if (!TrainFleetRules.CanAcquireTrain(state, company, true))
        {
            message = $"{company.Name} has reached its fleet limit of {TrainFleetRules.GetFleetLimit(company)} trains.";
            return false;
        }

        // Price is checked before any state changes, so an unaffordable purchase leaves the train
        // listed.
        var price = GetUsedPurchasePrice(train, type);
        if (company.Treasury < price)
        {
            message = $"{company.Name} cannot afford {GetDisplayName(train, type)}.";
            return false;
        }

        company.SpendTreasury(price);
        state.UsedTrainsForSale.Remove(train);
        train.CompanyId = company.Id;
        // Uniqueness is checked against the buyer's current fleet before the train is added, so it
        // is not compared with its own name.
        train.Name = RailAssetNamingService.EnsureUniqueName(
            GetDisplayName(train, type),
            state.CompanyTrains.Where(candidate => candidate.CompanyId == company.Id).Select(candidate => candidate.Name));
        // Clears any run state the train carried into the used list before it joins the buyer's
        // fleet.
        ResetTrainForTransfer(train);
        state.CompanyTrains.Add(train);
        var lifecycleMessages = TrainLifecycleService.RegisterAcquisition(state, type, company.Id);

        var lifecycleMessage = lifecycleMessages.Count == 0
            ? ""
            : " " + string.Join(" ", lifecycleMessages);
        message = $"{company.Name} bought used {GetDisplayName(train, type)} for {price:C0}.{lifecycleMessage}";
        return true;
    }

    /// <summary>
    /// Example: purchase cost 80,000 gives 40,000 when active, 20,000 when degraded and nothing
    /// when rusted.
    /// </summary>
    public static decimal GetResaleValue(CompanyTrain train, TrainType trainType)
    {
        return train.Status switch
        {
            TrainStatus.Active => trainType.PurchaseCost * 0.5m,
            TrainStatus.Degraded => trainType.PurchaseCost * 0.25m,
            TrainStatus.Rusted => 0m,
            _ => 0m
        };
    }

    /// <summary>
    /// Example: purchase cost 12,345 degraded gives 12,345 × 0.35 = 4,320.75, rounded to 4,321.
    /// </summary>
    public static decimal GetMarketSaleValue(CompanyTrain train, TrainType trainType)
    {
        decimal conditionMultiplier = train.Status switch
        {
            TrainStatus.Active => 0.6m,
            TrainStatus.Degraded => 0.35m,
            TrainStatus.Rusted => 0.1m,
            _ => 0m
        };

        return RoundValue(trainType.PurchaseCost * conditionMultiplier);
    }

    /// <summary>
    /// Each multiplier exceeds the market-sale one for the same condition, so buying a train back
    /// costs more than selling it paid: an active 10,000 train sells for 6,000 and is bought for
    /// 7,500.
    /// </summary>
    public static decimal GetUsedPurchasePrice(CompanyTrain train, TrainType trainType)
    {
        decimal conditionMultiplier = train.Status switch
        {
            TrainStatus.Active => 0.75m,
            TrainStatus.Degraded => 0.5m,
            TrainStatus.Rusted => 0.2m,
            _ => 0m
        };

        return RoundValue(trainType.PurchaseCost * conditionMultiplier);
    }

    private static List<TrainService> DetachTrain(GameState state, CompanyTrain train)
    {
        // Matching services are copied to a list first so they can be removed from
        // state.TrainServices without looping over the collection being changed.
        var assignedServices = state.TrainServices
            .Where(service => service.CompanyTrainId == train.Id)
            .ToList();

        foreach (var service in assignedServices)
        {
            service.IsEnabled = false;
            service.IsRunning = false;
            state.TrainServices.Remove(service);

            var route = state.TrainRoutes.FirstOrDefault(r => r.Id == service.TrainRouteId);
            // Checked after removal, so the detached service itself never keeps its route marked
            // running; other enabled or running services on that route do.
            if (route != null && !state.TrainServices.Any(candidate =>
                candidate.TrainRouteId == route.Id && (candidate.IsEnabled || candidate.IsRunning)))
            {
                route.IsRunning = false;
            }
        }

        // Runs even when no services matched, so a sold or retired train always leaves with idle,
        // cleared state.
        ResetTrainForTransfer(train);
        return assignedServices;
    }

    private static void ResetTrainForTransfer(CompanyTrain train)
    {
        train.AssignedServiceId = null;
        train.RunState = TrainRunState.Idle;
        train.StateElapsedSeconds = 0;
        train.CurrentLegIndex = 0;
        train.CurrentStopIndex = 0;
        train.IsLoadingOrUnloading = false;
        train.HasProcessedCurrentStop = false;
        train.PositioningStartLocation = null;
        train.LoadsByCarriageId.Clear();
        train.ProblemMessage = null;
        train.LastLoadWarning = null;
    }

    /// <summary>
    /// Halves round away from zero, so 2.5 becomes 3 rather than the banker's 2.
    /// </summary>
    private static decimal RoundValue(decimal value) => Math.Round(value, 0, MidpointRounding.AwayFromZero);
    private static string GetDisplayName(CompanyTrain train, TrainType trainType) =>
        string.IsNullOrWhiteSpace(train.Name) ? trainType.Name : train.Name;
}
