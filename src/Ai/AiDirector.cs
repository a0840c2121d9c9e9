/*
 * AiDirector runs the computer-controlled players. TakeTurns gives each non-human, non-bankrupt
 * player one TakeTurn. A turn repays debt first, then does control defence, company founding,
 * takeovers, management of each presided company, stock and investment moves and frontier surveys,
 * skipping most of these while the player is in debt triage. Track routes are planned as
 * background tasks held in a shared table keyed by simulation and company, and ApplyCompletedPlans
 * turns finished plans into funded track construction. Per-company and per-player tables remember
 * committed projects, financing decisions and the last year of each check between turns, and
 * ClearPlanning wipes them for one simulation.
 */
using System.Collections.Concurrent;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Diagnostics;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// MaxRouteTargetCities also sets the city count and build budget used when founding a company,
    /// and MinimumFirstPassengerRouteFlow filters which cities the pre-service reserve prices
    /// against.
    /// </summary>
    private const int MaxRouteStartCities = 3;
    private const int MaxRouteTargetCities = 10;
    private const int MaxRouteCandidatesPerTurn = 8;
    private const int MaxAiTrainsPerCompany = 6;
    private const int MinimumPassengerRouteFlow = 4;
    private const int MinimumFirstPassengerRouteFlow = 2;
    private const int ContractChaseChancePercent = 35;
    private const int MaxUnfinishedFreightProjectYears = 8;
    private const int MaxStalledFactoryProjectYears = 5;
    private const int MatureZeroRevenueServiceYears = 5;

    /// <summary>
    /// Returns a copied array, so callers cannot change the stored list; a company with no recorded
    /// decisions gets an empty list.
    /// </summary>
    public static IReadOnlyList<string> GetRecentFinancingDecisions(Guid companyId)
        => RecentFinancingDecisions.TryGetValue(companyId, out var decisions) ? decisions.ToArray() : [];

    /// <summary>
    /// Yields null when the company has no committed freight project, otherwise a line such as
    /// "Coal from A to B (committed 1850)".
    /// </summary>
    public static string? GetCommittedProjectSummary(Guid companyId)
        => CommittedFreightProjects.TryGetValue(companyId, out var project)
            ? $"{project.Resource} from {project.SourceName} to {project.DestinationName} (committed {project.CommittedYear})"
            : null;

    /// <summary>
    /// Cash to hold back while a company has no network yet. Any owned, building or queued edge, or
    /// any enabled running service, ends the reserve at zero. A company without headquarters gets a
    /// flat 500. Otherwise the reserve is the cheapest valid track from headquarters to an open
    /// city with enough passenger flow, plus the project reserve, never below 500. Example:
    /// cheapest track 320 plus reserve 100 gives 500; 900 plus 150 gives 1050. With no valid route
    /// the cheapest is 0, so only the project reserve can lift the result above 500.
    /// </summary>
    public static decimal GetPreServiceAuctionReserve(GameState state, Company company)
    {
        if (state.World.Edges.Any(edge => edge.OwnerCompanyId == company.Id || edge.BuildingCompanyId == company.Id || edge.QueuedCompanyId == company.Id)
            || state.TrainServices.Any(service => service.CompanyId == company.Id && service.IsEnabled && service.IsRunning))
        {
            return 0m;
        }

        var headquarters = GetHeadquarters(state, company);
        if (headquarters is null)
            return 500m;

        var targetAffordabilityReserve = state.World.Cities
            .Where(city => city.Id != headquarters.Id && IsOpenPlanningCity(state, city) && PassengerRouteFlow(headquarters, city) >= MinimumFirstPassengerRouteFlow)
            .Select(city => state.FindTrackRoute(company.Id, headquarters.Location, city.Location, false, TrackConstructionMode.LayTrack))
            .Where(preview => preview.IsValid)
            .Select(preview => preview.TotalCost)
            .DefaultIfEmpty(0m)
            .Min();
        var projectReserve = GetProjectBuildReserve(state, company);
        return Math.Max(500m, targetAffordabilityReserve + projectReserve);
    }

    /// <summary>
    /// Counts planning tasks for every simulation, not just one.
    /// </summary>
    public static int ActiveTrackPlanningTaskCount => TrackPlanningTasks.Count;

    /// <summary>
    /// Applies finished plans and waits on this simulation's outstanding tasks until none remain
    /// (true) or the timeout passes (false). Each wake-up loops back through ApplyCompletedPlans,
    /// which removes completed tasks, so the set shrinks over time. Task.WaitAny returns -1 on
    /// timeout, which is the negative check below.
    /// </summary>
    public static bool DrainPendingPlans(Simulation simulation, TimeSpan timeout)
    {
        var simulationId = GetSimulationId(simulation);
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            ApplyCompletedPlans(simulation);
            var tasks = TrackPlanningTasks
                .Where(pair => pair.Key.SimulationId == simulationId)
                .Select(pair => pair.Value)
                .ToArray();
            if (tasks.Length == 0)
                return true;
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero || Task.WaitAny(tasks, remaining) < 0)
                return false;
        }
    }

    public static void ClearPlanning(Simulation simulation)
    {
        AiStrategicEngagement.ClearSimulation(simulation);
        var simulationId = GetSimulationId(simulation);
        // Only this simulation's tasks are dropped; the per-company and per-player tables are
        // keyed by id alone, so they are cleared for the companies and players in this state.
        foreach (var key in TrackPlanningTasks.Keys.Where(key => key.SimulationId == simulationId))
            TrackPlanningTasks.TryRemove(key, out _);
        foreach (var company in simulation.State.Companies)
        {
            CommittedFreightProjects.TryRemove(company.Id, out _);
            RecentFinancingDecisions.TryRemove(company.Id, out _);
            LastDoubleTrackConsiderationYear.TryRemove(company.Id, out _);
            LastServiceRetirementYear.TryRemove(company.Id, out _);
            LastNoPlanDiagnosticYear.TryRemove(company.Id, out _);
        }

        foreach (var player in simulation.State.Players)
        {
            LastTerritorySurveyConsiderationYear.TryRemove(player.Id, out _);
            LastStockMarketConsiderationYear.TryRemove(player.Id, out _);
        }
    }

    /// <summary>
    /// Harvests completed background plans for one simulation and returns true if at least one
    /// started track construction. The pairs are copied to an array first because entries are
    /// removed while iterating.
    /// </summary>
    public static bool ApplyCompletedPlans(Simulation simulation)
    {
        var simulationId = GetSimulationId(simulation);
        var appliedPlans = false;
        foreach (var pair in TrackPlanningTasks
            .Where(pair => pair.Key.SimulationId == simulationId)
            .ToArray())
        {
            var task = pair.Value;
            // Unfinished tasks stay in the table for a later call.
            if (!task.IsCompleted)
                continue;

            // Removed before the result is read, so a failed, empty or rejected plan is never
            // processed twice.
            TrackPlanningTasks.TryRemove(pair.Key, out _);
            if (task.IsFaulted)
            {
                simulation.AddDebugMessage("AI track planning failed in the background.");
                continue;
            }

            var plan = task.Result;
            // A null plan means no route was found. The explanation is posted at most once per
            // company per year, and only when RecordPlanningDecisionIfChanged reports a new
            // description.
            if (plan is null)
            {
                var company = simulation.State.Companies.FirstOrDefault(company => company.Id == pair.Key.CompanyId);
                if (company is not null && LastNoPlanDiagnosticYear.GetValueOrDefault(company.Id, int.MinValue) != simulation.State.CurrentYear)
                {
                    LastNoPlanDiagnosticYear[company.Id] = simulation.State.CurrentYear;
                    var description = DescribeNoRoutePlan(simulation.State, company);
                    if (RecordPlanningDecisionIfChanged(company.Id, description))
                        simulation.AddDebugMessage($"{company.Name} AI: {description}");
                }
                continue;
            }
            var planningCompany = simulation.State.Companies.FirstOrDefault(company => company.Id == plan.CompanyId);
            if (planningCompany is null)
                continue;
            // While the company's current stage needs a warehouse it does not own, the plan is
            // discarded rather than kept, so capital stays free.
            if (CurrentStageRequiresOwnedWarehouse(simulation.State, planningCompany)
                && !simulation.State.Warehouses.Any(warehouse => warehouse.CompanyId == plan.CompanyId))
            {
                simulation.AddDebugMessage($"{plan.CompanyName} deferred its route to {plan.TargetCityName} while reserving capital for a warehouse.");
                continue;
            }

            // A plan is applied only for a present, solvent president whose initial track delay is
            // over; otherwise it is dropped.
            var president = planningCompany.PresidentId is { } presidentId
                ? simulation.State.Players.FirstOrDefault(player => player.Id == presidentId)
                : null;
            if (president is null || president.IsBankrupt)
                continue;

            if (IsInitialTrackDelayActive(simulation.State, planningCompany, president.AiDifficulty))
                continue;

            PerformanceDiagnostics.SetActivity($"AI {plan.CompanyName}: applying track plan to {plan.TargetCityName}");

            // Funding loop. Each pass prices the reserve for the plan's resource and source city
            // and asks for track cost plus reserve, allowing a bootstrap loan. Example: track 1200
            // and reserve 300 need a 1500 treasury. On failure the plan's key joins rejectedPlans
            // so FindFallbackTrackPlan cannot offer it again.
            var rejectedPlans = new HashSet<AiTrackPlanKey>();
            var repricedFallbacks = 0;
            while (true)
            {
                var projectReserve = GetProjectBuildReserve(
                    simulation.State,
                    planningCompany,
                    plan.Resource,
                    plan.SourceCityId);
                var treasuryTarget = plan.TotalCost + projectReserve;
                if (TryFundCompanyTreasuryForRoute(
                    simulation,
                    planningCompany,
                    treasuryTarget,
                    plan.ExpectedAnnualRevenue,
                    out var fundingSummary,
                    allowBootstrapLoan: true,
                    plan.Resource))
                {
                    break;
                }

                var decision = $"Route to {plan.TargetCityName} rejected: track {plan.TotalCost:C0}, "
                    + $"reserve {projectReserve:C0}, required treasury {treasuryTarget:C0}; {fundingSummary}";
                RecordFinancingDecision(planningCompany.Id, decision);
                simulation.AddDebugMessage($"{plan.CompanyName} AI track plan skipped: {decision}");
                rejectedPlans.Add(GetTrackPlanKey(plan));
                repricedFallbacks++;
                // At most three plans are tried: the original and two fallbacks. The third failure
                // gives up with no build.
                if (repricedFallbacks >= 3)
                {
                    plan = null;
                    break;
                }

                plan = FindFallbackTrackPlan(simulation.State, planningCompany, rejectedPlans);
                if (plan is null)
                    break;
                simulation.AddDebugMessage($"{planningCompany.Name} AI is trying the affordable alternative route to {plan.TargetCityName}.");
            }

            if (plan is null)
                continue;

            bool built;
            string? message;
            // Same flag and start/target as the preview, so the real build matches what was
            // priced.
            using (PerformanceDiagnostics.Measure("AI.ApplyTrackPlan"))
                built = simulation.State.TryBuildTrackRoute(plan.CompanyId, plan.Start, plan.Target, false, out message);
            if (built)
            {
                // Only freight plans that carry a resource, source and destination become the
                // committed project, replacing any earlier one for the company; display names fall
                // back to the route's start and target cities.
                if (plan.Resource is { } resource
                    && plan.SourceCityId is { } sourceCityId
                    && plan.DestinationCityId is { } destinationCityId)
                {
                    CommittedFreightProjects[planningCompany.Id] = new AiCommittedFreightProject(
                        planningCompany.Id,
                        sourceCityId,
                        destinationCityId,
                        plan.SourceCityName ?? plan.StartCityName,
                        plan.DestinationCityName ?? plan.TargetCityName,
                        resource,
                        plan.ContractExpiresYear,
                        simulation.State.CurrentYear);
                }
                simulation.AddDebugMessage($"{plan.CompanyName} started building track from {plan.StartCityName} to {plan.TargetCityName}.");
                AiStrategicEngagement.RecordAction(simulation, president.Id, AiStrategicActionCategory.Network);
                appliedPlans = true;
            }
            else if (!string.IsNullOrWhiteSpace(message))
            {
                simulation.AddDebugMessage($"{plan.CompanyName} AI track plan skipped: {message}");
            }
        }
        return appliedPlans;
    }

    public static void TakeTurns(Simulation simulation)
    {
        foreach (var player in simulation.State.Players.Where(player => !player.IsHuman && !player.IsBankrupt))
            TakeTurn(simulation, player);
    }

    /// <summary>
    /// Order matters: loans are repaid first, and only then is triage checked. In triage,
    /// non-presidency holdings are sold and loans repaid again. Triage is then re-read, because the
    /// sale may have lifted it.
    /// </summary>
    public static void TakeTurn(Simulation simulation, Player player)
    {
        AiStrategicEngagement.RecordDecisionTurn(simulation, player);
        using var turnScope = PerformanceDiagnostics.Measure("AI.TakeTurn");
        PerformanceDiagnostics.SetActivity($"AI {player.Name}: decision turn");
        bool inDebtTriage;
        using (var financeScope = PerformanceDiagnostics.Measure("AI.PlayerFinance"))
        {
            TryRepayLoanDebt(simulation, player);
            inDebtTriage = IsInDebtTriage(simulation.State, player);
            if (inDebtTriage)
            {
                TrySellNonPresidencyHoldings(simulation, player);
                TryRepayLoanDebt(simulation, player);
            }
        }

        // In triage, defence, founding, takeover, stock, investment and survey are all skipped,
        // but companies are still managed with the triage flag passed on.
        inDebtTriage = IsInDebtTriage(simulation.State, player);
        if (!inDebtTriage)
        {
            using var defenseScope = PerformanceDiagnostics.Measure("AI.DefendControl");
            DefendControlledCompanies(simulation, player);
        }
        if (!inDebtTriage)
        {
            using var founderScope = PerformanceDiagnostics.Measure("AI.FoundCompany");
            TryFoundCompany(simulation, player);
        }
        if (!inDebtTriage)
            TryStrategicTakeover(simulation, player);

        using (var managementScope = PerformanceDiagnostics.Measure("AI.ManageCompanies"))
        {
            // Sorted by name for a stable order, and copied with ToList so changes to the company
            // collection during management do not disturb the loop.
            foreach (var company in simulation.State.Companies
                .Where(company => company.PresidentId == player.Id && !company.IsInReceivership)
                .OrderBy(company => company.Name)
                .ToList())
            {
                ManageCompany(simulation, player, company, inDebtTriage);
            }
        }

        // Stock and investment moves also wait while the player still has campaign objectives
        // open.
        if (!inDebtTriage
            && !HasIncompleteCampaignObjectives(simulation.State, player))
        {
            using (var stockScope = PerformanceDiagnostics.Measure("AI.StockMarket"))
                TryManageListedStockPortfolio(simulation, player);

            using var investmentScope = PerformanceDiagnostics.Measure("AI.Invest");
            TryInvest(simulation, player);
        }

        if (!inDebtTriage)
        {
            using var surveyScope = PerformanceDiagnostics.Measure("AI.Survey");
            ConsiderTerritorySurvey(simulation, player);
        }
    }

    /// <summary>
    /// A production race scenario blocks every player. A scripted scenario that is enabled and
    /// unfinished blocks only the viewer: the first human player, or the first player when none is
    /// human.
    /// </summary>
    private static bool HasIncompleteCampaignObjectives(GameState state, Player player)
    {
        if (ValteBex.Scenarios.ScenarioProductionRace.Definition(state) is not null)
            return true;
        if (state.ScenarioScript is null || !state.ScenarioScriptProgress.IsEnabled || state.ScenarioScriptProgress.IsComplete)
            return false;
        var viewer = state.Players.FirstOrDefault(candidate => candidate.IsHuman) ?? state.Players.FirstOrDefault();
        return viewer?.Id == player.Id;
    }

    /// <summary>
    /// Runs only with territory expansion on, in years divisible by 5, with at least 700 cash, and
    /// once per player per year.
    /// </summary>
    private static void ConsiderTerritorySurvey(Simulation simulation, Player player)
    {
        var state = simulation.State;
        if (!state.TerritoryExpansion.Enabled
            || state.CurrentYear % 5 != 0
            || player.Cash < 700m)
        {
            return;
        }
        if (LastTerritorySurveyConsiderationYear.GetValueOrDefault(player.Id) == state.CurrentYear)
            return;
        // Marked before the search and roll, so an unsuccessful attempt is not repeated within the
        // same year.
        LastTerritorySurveyConsiderationYear[player.Id] = state.CurrentYear;

        var headquarters = state.Companies
            .Where(company => company.PresidentId == player.Id)
            .Select(company => state.World.Cities.FirstOrDefault(city => city.Id == company.HeadquartersCityId))
            .OfType<City>()
            .ToList();
        if (headquarters.Count == 0)
            return;

        // Picks the available preview nearest to any of the player's headquarters, within 5; ties
        // go to the one with more playable hexes.
        var frontier = ValteBex.World.TerritoryExpansionService.GetPreviews(state)
            .Where(preview => preview.Available)
            .Select(preview => new
            {
                Preview = preview,
                Distance = headquarters.Min(city => DistanceToPreview(city.Location, preview))
            })
            .Where(candidate => candidate.Distance <= 5)
            .OrderBy(candidate => candidate.Distance)
            .ThenByDescending(candidate => candidate.Preview.EstimatedPlayableHexes)
            .FirstOrDefault();
        if (frontier is null)
            return;

        var profile = GetProfile(player);
        // Chance grows with difficulty: a DifficultyValue of 2 gives 14, so draws 0 to 13
        // commission the survey.
        var chancePercent = 8 + (profile.DifficultyValue * 3);
        // The draw is a seeded roll of the seed, player, year and slot, so a replay with the same
        // seed makes the same choice without touching a shared random source. It is in 0..99.
        var draw = SeededRoll(
            state.AiDecisionSeed,
            player.Id.ToString(),
            "territory-survey",
            state.CurrentYear,
            new HexCoordinate(frontier.Preview.Slot.X, frontier.Preview.Slot.Y),
            100);
        if (draw >= chancePercent)
            return;

        TryApply(
            simulation,
            new SurveyTerritoryCommand(player.Id, frontier.Preview.Slot.X, frontier.Preview.Slot.Y),
            $"{player.Name} commissioned a cautious frontier survey.");
    }

    /// <summary>
    /// Distance from a coordinate to a preview's Q/R bounding box: the point is clamped into the
    /// box and the larger axis gap is taken, 0 inside. Example: (10,4) against Q 12..15, R 0..3
    /// clamps to (12,3), giving max(2,1) = 2.
    /// </summary>
    private static int DistanceToPreview(HexCoordinate coordinate, TerritoryPreview preview)
    {
        var clampedQ = Math.Clamp(coordinate.Q, preview.MinQ, preview.MaxQ);
        var clampedR = Math.Clamp(coordinate.R, preview.MinR, preview.MaxR);
        return Math.Max(Math.Abs(coordinate.Q - clampedQ), Math.Abs(coordinate.R - clampedR));
    }

    private static void TryFoundCompany(Simulation simulation, Player player)
    {
        // Founding happens only for a player who has never founded a company and presides over
        // none.
        if (player.HasFoundedCompany)
            return;

        var companies = simulation.State.Companies.Where(company => company.PresidentId == player.Id).ToList();
        if (companies.Count > 0)
            return;

        var headquarters = ChooseHeadquarters(simulation.State, player);
        if (headquarters is null)
            return;

        const decimal initialBuildBudget = 75m;
        var cityCount = Math.Min(MaxRouteTargetCities, 100);
        // cityCount is 10, so the requirement is the charter fee plus 750; a fee of 400 needs
        // 1150. A shortfall is borrowed and the cash re-checked, since the loan may be granted
        // only in part or not at all.
        var requiredCash = headquarters.CharterFee + (initialBuildBudget * cityCount);
        if (player.Cash < requiredCash)
        {
            TryTakeLoan(simulation, player, requiredCash - player.Cash);
            if (player.Cash < requiredCash)
                return;
        }

        var command = new FoundCompanyCommand(
            player.Id,
            GetCompanyName(simulation.State, player, headquarters),
            headquarters.Id,
            GetCompanyColor(simulation.State, player),
            initialBuildBudget,
            cityCount);
        TryApply(simulation, command, $"{player.Name} founded an AI company.");
    }
}
