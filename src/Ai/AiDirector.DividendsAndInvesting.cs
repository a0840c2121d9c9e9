/*
 * Runs three pieces of the AI director's economic logic: checks which freight services a company
 * runs around a factory, sets a company's dividend payout, and has an AI player buy shares. The
 * freight checks join the company's train services to their routes by route id and keep services
 * that carry the resource's load type on some leg. A stop matches an endpoint when its city,
 * factory or warehouse id equals that endpoint. TryInvest buys shares only when the player already
 * presides over a company outside receivership; otherwise it hands off to TryRecoverPresidency,
 * which buys enough units to pass one company's president and records each step as an ownership
 * assessment.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;
using ValteBex.Scenarios;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// Each distinct input with no service ending at the factory counts once, and the output counts
    /// once if no service starts there. If both inputs are the same resource, Distinct leaves one,
    /// so a factory with nothing served scores 2; with two different inputs the maximum is 3.
    /// </summary>
    private static int GetMissingFactoryChainServiceCount(GameState state, Company company, Factory factory)
    {
        var missingInputs = new[] { factory.PrimaryInput, factory.SecondaryInput }
            .Distinct()
            .Count(resource => !HasFreightServiceEndingAt(state, company.Id, factory.Id, resource));
        var missingOutput = HasFreightServiceStartingAt(state, company.Id, factory.Id, factory.OutputResource) ? 0 : 1;
        return missingInputs + missingOutput;
    }

    /// <summary>
    /// Any stop after the first counts as an ending, including an intermediate stop, so a route
    /// with a single stop never matches.
    /// </summary>
    private static bool HasFreightServiceEndingAt(GameState state, Guid companyId, Guid endpointId, ResourceType resource)
    {
        return FindCompanyFreightServices(state, companyId, resource)
            .Any(pair => pair.Route.Stops.Skip(1).Any(stop => StopMatchesEndpoint(stop, endpointId)));
    }

    /// <summary>
    /// Only the first stop counts as the start; a route with no stops returns false.
    /// </summary>
    private static bool HasFreightServiceStartingAt(GameState state, Guid companyId, Guid endpointId, ResourceType resource)
    {
        return FindCompanyFreightServices(state, companyId, resource)
            .Any(pair => pair.Route.Stops.Count > 0 && StopMatchesEndpoint(pair.Route.Stops[0], endpointId));
    }

    /// <summary>
    /// The load-type test looks at every order on every leg, so the matching order need not belong
    /// to the endpoint's stop. Services whose route id has no route are dropped by the inner join.
    /// </summary>
    private static IEnumerable<(TrainService Service, TrainRoute Route)> FindCompanyFreightServices(GameState state, Guid companyId, ResourceType resource)
    {
        var loadType = GetLoadType(resource);
        return state.TrainServices
            .Where(service => service.CompanyId == companyId)
            .Join(state.TrainRoutes, service => service.TrainRouteId, route => route.Id, (service, route) => (Service: service, Route: route))
            .Where(pair => pair.Service.OrdersByLegIndex.Values.SelectMany(orders => orders.Values).Any(order => order.LoadType == loadType));
    }

    /// <summary>
    /// Both endpoints only have to appear somewhere on the route, in either order, so this does not
    /// check the direction of travel.
    /// </summary>
    private static bool HasFreightService(GameState state, Guid companyId, Guid sourceSiteId, Guid destinationSiteId, ResourceType resource)
    {
        var loadType = GetLoadType(resource);
        return state.TrainServices
            .Where(service => service.CompanyId == companyId)
            .Join(
                state.TrainRoutes,
                service => service.TrainRouteId,
                route => route.Id,
                (service, route) => new { Service = service, Route = route })
            .Any(pair =>
                pair.Route.Stops.Any(stop => StopMatchesEndpoint(stop, sourceSiteId)) &&
                pair.Route.Stops.Any(stop => StopMatchesEndpoint(stop, destinationSiteId)) &&
                pair.Service.OrdersByLegIndex.Values
                    .SelectMany(orders => orders.Values)
                    .Any(order => order.LoadType == loadType));
    }

    private static bool StopMatchesEndpoint(TrainScheduleStop stop, Guid endpointId)
    {
        return stop.CityId == endpointId
            || stop.FactoryId == endpointId
            || stop.WarehouseId == endpointId;
    }

    private static void SetDividendPolicy(Simulation simulation, Company company)
    {
        var profile = GetCompanyProfile(simulation.State, company);
        // Uses the price of the cheapest train type available now, or 250 when none is available.
        var minimumTrainCost = simulation.State.TrainTypes.Values
            .Where(trainType => TrainCatalogue.IsAvailable(simulation.State, trainType))
            .OrderBy(trainType => trainType.PurchaseCost)
            .FirstOrDefault()?.PurchaseCost ?? 250m;
        var replacementReserve = GetLifecycleReplacementReserve(simulation.State, company, profile);
        var reserve = Math.Max(minimumTrainCost, replacementReserve);
        // Example: replacement reserve 300 and minimum train cost 400 give a reserve of 400. With
        // treasury 200 the payout is 0 because it is under 300, 350 gives 25, 600 gives 50 because
        // it is under 800, and 900 gives 75. With no replacement reserve, the 0% branch can never
        // apply.
        var desiredPayout = replacementReserve > decimal.Zero && company.Treasury < replacementReserve
            ? 0
            : company.Treasury < reserve
                ? 25
                : company.Treasury < reserve * 2m ? 50 : 75;
        // The personality adjustment keeps the payout within 25 to 100, except that a track
        // engineer's zero payout stays at zero.
        if (profile.Personality == AiPersonality.ShareMogul && company.OperatingRevenue > decimal.Zero)
            desiredPayout = Math.Min(100, desiredPayout + 25);
        else if (profile.Personality == AiPersonality.TrackEngineer && desiredPayout > 0)
            desiredPayout = Math.Max(25, desiredPayout - 25);
        // This cap is applied after the personality adjustment, so it also limits a share mogul to
        // 25.
        if (simulation.State.VictoryCondition.Type == ScenarioVictoryConditionType.ReachCompanySharePrice)
            desiredPayout = Math.Min(25, desiredPayout);
        // Returning early when nothing changes means no finance action and no debug message are
        // recorded.
        if (company.DividendPayoutPercent == desiredPayout)
            return;

        company.SetDividendPayoutPercent(desiredPayout);
        AiStrategicEngagement.RecordCompanyAction(
            simulation,
            company.Id,
            AiStrategicActionCategory.Finance);
        simulation.AddDebugMessage($"{company.Name} set dividend payout to {desiredPayout}%.");
    }

    private static void TryInvest(Simulation simulation, Player player)
    {
        var profile = GetProfile(player);
        // At difficulty 1 or lower, only a share mogul invests.
        if (profile.DifficultyValue <= 1 && profile.Personality != AiPersonality.ShareMogul)
            return;

        // Once past the return below, hasPresidency is true for the rest of the method, so in
        // practice the first two ordering keys of the candidate query are constant.
        var hasPresidency = simulation.State.Companies.Any(company =>
            company.PresidentId == player.Id && !company.IsInReceivership);
        if (!hasPresidency)
        {
            TryRecoverPresidency(simulation, player);
            return;
        }

        if (player.OutstandingLoanBalance > decimal.Zero || player.HasLoanArrears)
            return;
        // Requires a margin of 50 above the personal reserve before buying anything.
        if (player.Cash < profile.PersonalCashReserve + 50m)
            return;

        // Examples: a share mogul at difficulty 3 gets 3 purchases and at difficulty 1 gets 2;
        // other personalities get 1 at difficulty 3 and 2 at difficulty 5.
        var purchaseQuota = profile.Personality == AiPersonality.ShareMogul
            ? Math.Max(2, profile.DifficultyValue)
            : Math.Max(1, profile.DifficultyValue / 2);

        for (var purchases = 0; purchases < purchaseQuota; purchases++)
        {
            // The query runs again on every pass, so candidates reflect the cash and holdings left
            // by earlier purchases. Companies the player already presides over are skipped, and so
            // are those with no units for sale or a unit price above the cash beyond the reserve.
            var candidate = simulation.State.Companies
                .Where(company => !company.IsInReceivership)
                .Where(company => company.TreasuryUnits + simulation.State.GetPublicMarketUnits(company) > 0)
                .Where(company => company.PresidentId != player.Id)
                .Where(company => company.UnitPrice <= player.Cash - profile.PersonalCashReserve)
                .Select(company =>
                {
                    var playerUnits = simulation.State.GetPlayerHeldUnits(player.Id, company.Id);
                    var presidentUnits = company.PresidentId is Guid currentPresidentId
                        ? simulation.State.GetPlayerHeldUnits(currentPresidentId, company.Id)
                        : 0;
                    // The number of units needed to hold one more than the president. With 10 for
                    // the president and 4 for the player it is 7, and it is never less than 1.
                    var unitsNeeded = Math.Max(1, presidentUnits - playerUnits + 1);
                    var availableUnits = company.TreasuryUnits + simulation.State.GetPublicMarketUnits(company);
                    return new
                    {
                        Company = company,
                        UnitsNeeded = unitsNeeded,
                        CanTakeControl = unitsNeeded <= availableUnits
                    };
                })
                .OrderByDescending(candidate => !hasPresidency && candidate.CanTakeControl)
                .ThenBy(candidate => !hasPresidency ? candidate.UnitsNeeded : 0)
                .ThenByDescending(candidate => candidate.Company.OperatingRevenue)
                .ThenByDescending(candidate => candidate.Company.DividendPayoutPercent)
                .ThenBy(candidate => candidate.Company.UnitPrice)
                .Select(candidate => candidate.Company)
                .FirstOrDefault();
            if (candidate is null)
                return;

            // With a price of zero or less this gives 0 affordable units, which makes units 0 and
            // ends the method.
            var affordableUnits = candidate.UnitPrice <= decimal.Zero
                ? 0
                : (int)Math.Floor(Math.Max(0m, player.Cash - profile.PersonalCashReserve) / candidate.UnitPrice);
            var playerHeldUnits = simulation.State.GetPlayerHeldUnits(player.Id, candidate.Id);
            var presidentHeldUnits = candidate.PresidentId is Guid presidentId
                ? simulation.State.GetPlayerHeldUnits(presidentId, candidate.Id)
                : 0;
            var controlGap = Math.Max(1, presidentHeldUnits - playerHeldUnits + 1);
            var marketableUnits = candidate.TreasuryUnits + simulation.State.GetPublicMarketUnits(candidate);
            // Example: quota 3 with no purchases yet, 20 marketable, 5 affordable and a gap of 7
            // gives 3 units.
            var units = Math.Min(
                purchaseQuota - purchases,
                Math.Min(marketableUnits, Math.Min(affordableUnits, controlGap)));
            if (units <= 0)
                return;
            if (player.OutstandingLoanBalance > decimal.Zero)
                return;

            var cashBefore = player.Cash;
            // Units come from the treasury first, and any remainder from the public market.
            var unitsToBuyFromTreasury = Math.Min(units, candidate.TreasuryUnits);
            if (unitsToBuyFromTreasury > 0)
            {
                TryApply(simulation, new AcquireUnitsCommand(player.Id, candidate.Id, unitsToBuyFromTreasury),
                    FormatSharePurchase(player, candidate, unitsToBuyFromTreasury));
            }

            var unitsToBuyOnPublicMarket = units - unitsToBuyFromTreasury;
            if (unitsToBuyOnPublicMarket > 0)
            {
                TryApply(simulation, new BuyPublicUnitsCommand(player.Id, candidate.Id, unitsToBuyOnPublicMarket),
                    FormatSharePurchase(player, candidate, unitsToBuyOnPublicMarket));
            }

            // If neither command changed the player's cash, the method stops instead of looping on
            // the same failing candidate.
            if (player.Cash == cashBefore)
                return;
            // Adds units minus one so that, with the loop's own increment, the counter advances by
            // the units bought; buying 3 against a quota of 3 ends the loop.
            purchases += units - 1;
        }
    }

    private static void TryRecoverPresidency(Simulation simulation, Player player)
    {
        var state = simulation.State;
        // Ranks companies whose required units can be supplied from the treasury plus the public
        // market first, then higher operating revenue, then the lower cost of those units. A
        // company with no president needs only enough units to exceed what the player holds, which
        // is at least 1.
        var candidates = state.Companies
            .Where(company => !company.IsInReceivership)
            .Select(company =>
            {
                var playerUnits = state.GetPlayerHeldUnits(player.Id, company.Id);
                var presidentUnits = company.PresidentId is Guid presidentId
                    ? state.GetPlayerHeldUnits(presidentId, company.Id)
                    : 0;
                var requiredUnits = Math.Max(1, presidentUnits - playerUnits + 1);
                var availableUnits = company.TreasuryUnits + state.GetPublicMarketUnits(company);
                return new PresidencyRecoveryCandidate(company, requiredUnits, availableUnits);
            })
            .OrderByDescending(candidate => candidate.RequiredUnits <= candidate.AvailableUnits)
            .ThenByDescending(candidate => candidate.Company.OperatingRevenue)
            .ThenBy(candidate => (decimal)candidate.RequiredUnits * candidate.Company.UnitPrice)
            .ToList();
        if (candidates.Count == 0)
        {
            AiStrategicEngagement.RecordOwnershipAssessment(simulation, player.Id, null, false, 0, false, false, false, "no_companies");
            return;
        }

        // Affordable here means the float can supply the units; the player's cash is checked
        // later.
        var affordable = candidates
            .Where(candidate => candidate.RequiredUnits <= candidate.AvailableUnits)
            .ToList();
        if (affordable.Count == 0)
        {
            AiStrategicEngagement.RecordOwnershipAssessment(simulation, player.Id, null, false, 0, false, false, false, "insufficient_available_float");
            return;
        }

        foreach (var candidateCompany in affordable)
        {
            AiStrategicEngagement.RecordOwnershipAssessment(
                simulation,
                player.Id,
                candidateCompany.Company.Id,
                false,
                0,
                true,
                false,
                false,
                null);
        }

        // Takes the first feasible company in ranking order, so revenue is preferred over a
        // cheaper takeover.
        var recovery = affordable.First();
        var cost = (decimal)recovery.RequiredUnits * recovery.Company.UnitPrice;
        // Uses the personal solvency reserve rather than the profile's cash reserve. Debt or too
        // little spare cash aborts with a recorded reason.
        var reserve = GetPersonalSolvencyReserve(player);
        if (player.OutstandingLoanBalance > decimal.Zero || player.Cash - reserve < cost)
        {
            AiStrategicEngagement.RecordOwnershipAssessment(
                simulation,
                player.Id,
                recovery.Company.Id,
                false,
                0,
                false,
                true,
                false,
                player.OutstandingLoanBalance > decimal.Zero ? "recovery_debt_prohibited" : "unaffordable_majority");
            return;
        }

        AiStrategicEngagement.RecordOwnershipAssessment(
            simulation,
            player.Id,
            recovery.Company.Id,
            false,
            0,
            false,
            true,
            false,
            null);

        // remainingUnits is reduced only when a command succeeds, so the public market purchase
        // can cover units that failed to come from the treasury.
        var remainingUnits = recovery.RequiredUnits;
        var unitsFromTreasury = Math.Min(remainingUnits, recovery.Company.TreasuryUnits);
        if (unitsFromTreasury > 0 && TryApplySucceeded(
            simulation,
            new AcquireUnitsCommand(player.Id, recovery.Company.Id, unitsFromTreasury),
            FormatSharePurchase(player, recovery.Company, unitsFromTreasury)))
        {
            remainingUnits -= unitsFromTreasury;
        }

        var unitsOnPublicMarket = Math.Min(remainingUnits, state.GetPublicMarketUnits(recovery.Company));
        if (unitsOnPublicMarket > 0 && TryApplySucceeded(
            simulation,
            new BuyPublicUnitsCommand(player.Id, recovery.Company.Id, unitsOnPublicMarket),
            FormatSharePurchase(player, recovery.Company, unitsOnPublicMarket)))
        {
            remainingUnits -= unitsOnPublicMarket;
        }

        // Success is judged by whether the presidency changed hands after both purchases, not by
        // how many units were bought.
        var acquiredPresidency = recovery.Company.PresidentId == player.Id;
        AiStrategicEngagement.RecordOwnershipAssessment(
            simulation,
            player.Id,
            recovery.Company.Id,
            false,
            0,
            false,
            false,
            acquiredPresidency,
            acquiredPresidency ? null : "purchase_did_not_secure_control");
    }

    /// <summary>
    /// Uses "share" for exactly one unit and "shares" for any other count.
    /// </summary>
    private static string FormatSharePurchase(Player player, Company company, int units)
        => $"{player.Name} bought {units} {(units == 1 ? "share" : "shares")} in {company.Name}.";
}
