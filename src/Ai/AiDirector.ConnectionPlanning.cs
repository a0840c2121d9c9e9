/*
 * Manages an AI-run company's train purchases, operations upgrades and track-route planning. A
 * freight purchase picks a cargo-carrying type the company can afford above its reserve. If the
 * treasury is short, the president first issues shares to the market, then buys treasury units
 * with personal cash, taking a loan if needed. An operations upgrade is bought only when the
 * target or service demand exceeds current capacity and the treasury also covers a train and an
 * operating buffer. Route planning copies the state into a snapshot and runs the search on a
 * background task keyed by simulation and company, while a synchronous fallback and a diagnostic
 * describer repeat the same candidate logic.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.World;
using System.Collections.Concurrent;
using ValteBex.Diagnostics;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    private static bool TryBuyFreightTrain(
        Simulation simulation,
        Company company,
        AiProfile profile,
        bool preferCheapest = false)
    {
        // The FreightBaron personality buys with no reserve; every other personality must keep
        // TrainPurchaseReserve in the treasury on top of the purchase cost.
        decimal reserve = profile.Personality == AiPersonality.FreightBaron
            ? 0m
            : profile.TrainPurchaseReserve;
        // Only types that are available, still in stock and able to carry cargo qualify, so types
        // with zero cargo capacity are dropped here.
        List<TrainType> eligible = simulation.State.TrainTypes.Values
            .Where(trainType => TrainCatalogue.IsAvailable(simulation.State, trainType))
            .Where(trainType => TrainCatalogue.GetRemainingQuantity(
                simulation.State,
                trainType) > 0)
            .Where(trainType => trainType.CargoCapacity > 0)
            .ToList();

        // With preferCheapest the list is ordered by cost, with larger capacity breaking ties;
        // otherwise the largest capacity comes first, with the cheaper type breaking ties.
        List<TrainType> prioritized = preferCheapest
            ? eligible
                .OrderBy(trainType => trainType.PurchaseCost)
                .ThenByDescending(trainType => trainType.CargoCapacity)
                .ToList()
            : eligible
                .OrderByDescending(trainType => trainType.CargoCapacity)
                .ThenBy(trainType => trainType.PurchaseCost)
                .ToList();
        // Picks the first type affordable including the reserve, otherwise the cheapest type
        // overall so funding can be tried for it. Example: treasury 500, reserve 100, types
        // costing 450 and 300: 450 + 100 exceeds 500, so the 300 type is picked (400 ≤ 500).
        TrainType? selected = prioritized
            .FirstOrDefault(candidate => candidate.PurchaseCost + reserve <= company.Treasury)
            ?? prioritized.MinBy(candidate => candidate.PurchaseCost);
        // Null only when no type passed the eligibility filters.
        if (selected is null)
        {
            return false;
        }

        // Funding is attempted only when the chosen type plus reserve is not already covered; a
        // failed funding attempt stops before any purchase.
        if (company.Treasury < selected.PurchaseCost + reserve &&
            !TryFundCompanyTreasuryForTrain(
                simulation,
                company,
                selected.PurchaseCost + reserve))
        {
            return false;
        }

        // The purchase service can still refuse; only a successful purchase logs its message and
        // counts as a fleet action for strategic engagement.
        if (!TrainPurchaseService.TryBuyTrain(
            simulation.State,
            company,
            selected.Id,
            out string message))
        {
            return false;
        }

        simulation.AddDebugMessage(message);
        AiStrategicEngagement.RecordCompanyAction(
            simulation,
            company.Id,
            AiStrategicActionCategory.Fleet);
        return true;
    }

    /// <summary>
    /// Returns true as soon as the treasury reaches requiredTreasury, trying a market share issue
    /// first and then a direct unit purchase by the president.
    /// </summary>
    private static bool TryFundCompanyTreasuryForTrain(
        Simulation simulation,
        Company company,
        decimal requiredTreasury)
    {
        if (company.Treasury >= requiredTreasury)
        {
            return true;
        }

        // A company whose PresidentId matches no player cannot be funded by this path.
        Player? president = simulation.State.Players.FirstOrDefault(player =>
            player.Id == company.PresidentId);
        if (president is null)
        {
            return false;
        }

        decimal shortfall = requiredTreasury - company.Treasury;
        // The outcome of the issue is judged by rechecking the treasury rather than by a return
        // value.
        TryIssueSharesToMarket(simulation, company, president, shortfall);
        if (company.Treasury >= requiredTreasury)
        {
            return true;
        }

        // Rounds the remaining gap up to whole units, with at least one. Example: gap 250 at unit
        // price 100 gives ceiling(2.5) = 3 units costing 300.
        int unitsNeeded = Math.Max(1,
            (int)Math.Ceiling((requiredTreasury - company.Treasury) /
                company.UnitPrice));
        // May add treasury shares; if the company still holds fewer units than needed, the sale
        // cannot happen.
        EnsureTreasurySharesForFunding(simulation, company, unitsNeeded);
        if (company.TreasuryUnits < unitsNeeded)
        {
            return false;
        }

        decimal cost = unitsNeeded * company.UnitPrice;
        // Spendable cash excludes the president's personal reserve and is floored at zero.
        decimal availableCash = Math.Max(
            0m,
            president.Cash - GetProfile(president).PersonalCashReserve);
        if (availableCash < cost)
        {
            // The loan covers only the part of the cost above spendable cash; the next check
            // compares against total cash, so the personal reserve can be used to finish the
            // purchase.
            TryTakeLoan(simulation, president, cost - availableCash);
        }

        if (president.Cash < cost)
        {
            return false;
        }

        // Success depends on the acquisition command actually applying.
        return TryApplySucceeded(
            simulation,
            new AcquireUnitsCommand(president.Id, company.Id, unitsNeeded),
            president.Name + " funded " + company.Name +
            " to purchase a freight train.");
    }

    /// <summary>
    /// Buys an operations improvement when the target level is above current operations, or when
    /// service demand plus ambition outgrows capacity and enough trains exist to use it.
    /// </summary>
    private static void ImproveOperationsForUsefulCapacity(
        Simulation simulation,
        Company company,
        AiCompanyOpportunities opportunities)
    {
        AiProfile profile = GetCompanyProfile(simulation.State, company);
        int target = GetCurrentOperationsTarget(simulation.State, company);
        bool capacityNeedsUpgrade = target > company.Operations;
        int usableTrains = simulation.State.CompanyTrains.Count(train =>
            train.CompanyId == company.Id && train.Status != TrainStatus.Rusted);
        // With no upgrade due, fewer non-rusted trains than operations slots means extra capacity
        // would sit idle.
        if (!capacityNeedsUpgrade && usableTrains < company.Operations)
        {
            return;
        }

        // Demand is the largest of the four opportunity counts, raised to active plus reserved
        // factory-chain services when those already exceed it.
        int demandTarget = Math.Max(
            opportunities.PassengerDestinations.Count,
            Math.Max(opportunities.MarketFreight.Count,
                Math.Max(opportunities.Contracts.Count,
                    opportunities.VictoryFreight.Count)));
        if (simulation.State.CountActiveServices(company.Id) +
            GetReservedFactoryChainServiceCount(simulation.State, company) >
            demandTarget)
        {
            demandTarget = simulation.State.CountActiveServices(company.Id) +
                GetReservedFactoryChainServiceCount(simulation.State, company);
        }

        // Without a due upgrade, improve only when demand plus ambition exceeds current
        // operations. Example: demand 3, ambition 1, operations 4 gives 4 ≤ 4, so nothing is
        // bought.
        if (!capacityNeedsUpgrade &&
            demandTarget + profile.OperationsAmbition <= company.Operations)
        {
            return;
        }

        // The required treasury covers the upgrade plus the train reserve, the cheapest usable
        // train and a year of operating costs, so the company can still buy and run a train
        // afterwards.
        decimal trainBuffer = profile.TrainPurchaseReserve +
            GetCheapestUsableTrainCost(simulation.State, profile) +
            GetAnnualOperatingBuffer(simulation.State, company);
        decimal requiredTreasury =
            simulation.State.GetOperationsUpgradeCost(company) + trainBuffer;
        // Shares are issued for the gap only when an upgrade is due and the company has a
        // president.
        if (capacityNeedsUpgrade &&
            company.Treasury < requiredTreasury &&
            company.PresidentId is Guid presidentId)
        {
            Player? president = simulation.State.Players.FirstOrDefault(player =>
                player.Id == presidentId);
            if (president is not null)
            {
                TryIssueSharesToMarket(
                    simulation,
                    company,
                    president,
                    requiredTreasury - company.Treasury);
            }
        }

        // An unsuccessful or skipped issue leaves the treasury short, and then no upgrade is
        // bought.
        if (company.Treasury < requiredTreasury)
        {
            return;
        }

        TryApply(
            simulation,
            new ImproveOperationsCommand(company.Id),
            company.Name + " improved operations for more services.");
    }

    private static void PlanUsefulConnection(Simulation simulation, Player president, Company company)
    {
        // No planning happens during the difficulty-based delay before a company's first track.
        if (IsInitialTrackDelayActive(simulation.State, company, president.AiDifficulty))
        {
            return;
        }

        // Skips while any edge is being built or queued for this company, so only one construction
        // job is pursued at a time.
        if (simulation.State.World.Edges.Any(edge =>
            edge.BuildingCompanyId == company.Id || edge.QueuedCompanyId == company.Id))
        {
            return;
        }

        var key = new AiPlanningKey(GetSimulationId(simulation), company.Id);
        // A task still held in the dictionary for this simulation and company blocks starting
        // another search.
        if (TrackPlanningTasks.ContainsKey(key))
        {
            return;
        }

        AiRoutePlanningSnapshot snapshot;
        // The snapshot is taken on the calling thread and timed; the background task reads only
        // the snapshot, not live game state.
        using (PerformanceDiagnostics.Measure("AI.CreateSnapshot"))
        {
            snapshot = CreateRoutePlanningSnapshot(simulation.State, company);
        }

        // The committed project is read before Task.Run so the task uses the value present at
        // scheduling time.
        CommittedFreightProjects.TryGetValue(company.Id, out AiCommittedFreightProject? committedProject);
        // A committed freight project is tried first; without one, passenger connections are tried
        // when serviced cities are prioritized; the general search is the fallback in each case.
        TrackPlanningTasks[key] = Task.Run(() => committedProject is null
            ? !snapshot.PrioritizeServicedCities
                ? FindBestGeneralConnection(snapshot)
                : FindBestPassengerConnection(snapshot) ??
                  FindBestGeneralConnection(snapshot)
            : FindCommittedFreightConnection(snapshot, committedProject) ??
              FindBestGeneralConnection(snapshot));
    }

    private static AiTrackPlan? FindFallbackTrackPlan(
        GameState state,
        Company company,
        IEnumerable<AiTrackPlanKey> excludedPlans)
    {
        AiRoutePlanningSnapshot snapshot = CreateRoutePlanningSnapshot(state, company);
        // Adding the excluded plans to the snapshot makes the search skip plans already rejected
        // by the caller.
        snapshot.ExcludedPlans.UnionWith(excludedPlans);
        CommittedFreightProjects.TryGetValue(company.Id, out AiCommittedFreightProject? committedProject);
        return committedProject is null
            ? !snapshot.PrioritizeServicedCities
                ? FindBestGeneralConnection(snapshot)
                : FindBestPassengerConnection(snapshot) ??
                    FindBestGeneralConnection(snapshot)
            : FindCommittedFreightConnection(snapshot, committedProject) ??
                FindBestGeneralConnection(snapshot);
    }

    private static string DescribeNoRoutePlan(GameState state, Company company)
    {
        // Builds a readable explanation by repeating the candidate search and reporting the
        // cheapest valid route against its budget.
        AiRoutePlanningSnapshot snapshot = CreateRoutePlanningSnapshot(state, company);
        List<AiCitySnapshot> companyCities = snapshot.Cities
            .Where(city => IsCompanyNetworkHex(snapshot, city.Location))
            .ToList();
        var candidates = new List<(string Purpose, decimal Cost, decimal Budget, decimal ProjectReserve)>();
        // A company that already owns track uses MinimumPassengerRouteFlow; a company without
        // owned track uses MinimumFirstPassengerRouteFlow.
        int minimumPassengerFlow = snapshot.Edges.Any(edge =>
            edge.OwnerCompanyId == snapshot.CompanyId) ? MinimumPassengerRouteFlow : MinimumFirstPassengerRouteFlow;
        // Passenger pairs start from passenger cities on the company network and exclude targets
        // already reached by owned track; the nearest pairs are kept, max(12, 2 ×
        // RouteCandidateLimit), e.g. a limit of 10 keeps 20.
        foreach ((AiCitySnapshot first, AiCitySnapshot second) in companyCities
            .Where(city => city.SupportsPassenger)
            .SelectMany(start => snapshot.Cities
                .Where(target => target.SupportsPassenger &&
                    target.Id != start.Id &&
                    !HasOwnedPath(snapshot, start.Location, target.Location) &&
                    PassengerRouteFlow(start, target) >= minimumPassengerFlow)
                .Select(target => (start, target)))
            .OrderBy(pair => ApproximateDistance(pair.start.Location, pair.target.Location))
            .Take(Math.Max(12, snapshot.Profile.RouteCandidateLimit * 2)))
        {
            AiTrackRoutePreview preview = FindTrackRoute(
                snapshot,
                first.Location,
                second.Location);
            if (!preview.IsValid)
            {
                continue;
            }

            candidates.Add((
                "passenger connection " + first.Name + " to " + second.Name,
                preview.TotalCost,
                GetTrackConstructionBudget(snapshot),
                snapshot.PassengerBuildReserve));
        }

        // For each freight resource, pairs qualify only when the destination's bid exceeds the
        // source's ask; the nearest max(6, RouteCandidateLimit) pairs are examined.
        foreach (ResourceType resource in Enum.GetValues<ResourceType>()
            .Where(IsFreightResource))
        {
            foreach ((AiCitySnapshot source, AiCitySnapshot destination) in snapshot.Cities
                .Where(city => city.Supply.GetValueOrDefault(resource) > 0)
                .SelectMany(source => snapshot.Cities
                    .Where(destination => destination.Id != source.Id)
                    .Where(destination => destination.Demand.GetValueOrDefault(resource) > 0)
                    .Where(destination =>
                        destination.ConsumerBidPrices.GetValueOrDefault(resource) >
                        source.ProducerAskPrices.GetValueOrDefault(resource))
                    .Select(destination => (source, destination)))
                .OrderBy(pair => ApproximateDistance(pair.source.Location, pair.destination.Location))
                .Take(Math.Max(6, snapshot.Profile.RouteCandidateLimit)))
            {
                bool firstHasNetwork = IsCompanyNetworkHex(
                    snapshot,
                    source.Location);
                bool secondHasNetwork = IsCompanyNetworkHex(
                    snapshot,
                    destination.Location);
                // The anchor is whichever endpoint is already on the network, source first;
                // otherwise the company city nearest either endpoint, or null when the company has
                // no network cities.
                var hq = firstHasNetwork
                    ? source
                    : secondHasNetwork
                        ? destination
                    : companyCities.MinBy(site =>
                        Math.Min(
                            ApproximateDistance(site.Location, source.Location),
                            ApproximateDistance(site.Location, destination.Location)));
                if (hq is null)
                {
                    continue;
                }

                // The target is the other endpoint, or, when neither endpoint is on the network,
                // the one closer to the anchor, with ties going to the source.
                AiCitySnapshot target = firstHasNetwork
                    ? destination
                    : secondHasNetwork
                        ? source
                    : ApproximateDistance(hq.Location, source.Location) <=
                        ApproximateDistance(hq.Location, destination.Location)
                        ? source
                        : destination;
                if (HasOwnedPath(
                    snapshot,
                    hq.Location,
                    target.Location))
                {
                    continue;
                }

                AiTrackRoutePreview preview = FindTrackRoute(
                    snapshot,
                    hq.Location,
                    target.Location);
                if (!preview.IsValid)
                {
                    continue;
                }

                // Uses the reserve held for this resource and source city, falling back to the
                // passenger build reserve.
                decimal projectReserve = snapshot.ProjectBuildReserves
                    .GetValueOrDefault(
                        new AiProjectReserveKey(resource, source.Id),
                        snapshot.PassengerBuildReserve);
                candidates.Add((
                    $"{resource} connection {hq.Name} to {target.Name}",
                    preview.TotalCost,
                    GetTrackConstructionBudget(snapshot, resource, source.Id),
                    projectReserve));
            }
        }

        if (candidates.Count == 0)
        {
            return "No route plan found: no reachable passenger or profitable freight " +
                "connection meets the current flow rules.";
        }

        // Only the cheapest candidate is reported; it counts as unaffordable when its cost exceeds
        // its own budget.
        var cheapest = candidates.MinBy(candidate => candidate.Cost);
        string reason = cheapest.Cost > cheapest.Budget
            ? "is not affordable"
            : "was not selected by the current strategic priorities";
        return $"No route plan found: cheapest viable {cheapest.Purpose} costs {cheapest.Cost:C0} " +
            $"against a {cheapest.Budget:C0} track budget (funding capacity {snapshot.RouteFundingCapacity:C0}, " +
            $"project reserve {cheapest.ProjectReserve:C0}) and {reason}.";
    }

    /// <summary>
    /// Skips recording when the decision matches the most recent entry for the company, so repeated
    /// identical outcomes are logged once.
    /// </summary>
    private static bool RecordPlanningDecisionIfChanged(Guid companyId, string decision)
    {
        if (RecentFinancingDecisions.TryGetValue(companyId, out ConcurrentQueue<string>? history) &&
            history.ToArray().LastOrDefault() == decision)
        {
            return false;
        }

        RecordFinancingDecision(companyId, decision);
        return true;
    }

    private static bool IsInitialTrackDelayActive(
        GameState state,
        Company company,
        AiDifficulty difficulty)
    {
        bool hasInitialTrack = state.World.Edges.Any(edge =>
            edge.OwnerCompanyId == company.Id ||
            edge.BuildingCompanyId == company.Id ||
            edge.QueuedCompanyId == company.Id);
        if (hasInitialTrack)
        {
            return false;
        }

        // Five clock seconds make one month; the small epsilon keeps floating rounding at the
        // boundary from extending the delay. Example: Engineer waits 12 months, i.e. 60 seconds.
        double elapsedMonths = state.Clock.ElapsedSeconds / 5d;
        return elapsedMonths + 0.000001d < GetInitialTrackDelayMonths(difficulty);
    }

    private static int GetInitialTrackDelayMonths(AiDifficulty difficulty)
    {
        // Any difficulty not listed gets a six-month delay.
        return difficulty switch
        {
            AiDifficulty.Porter => 24,
            AiDifficulty.Fireman => 18,
            AiDifficulty.Engineer => 12,
            AiDifficulty.Dispatcher => 8,
            _ => 6
        };
    }

}
