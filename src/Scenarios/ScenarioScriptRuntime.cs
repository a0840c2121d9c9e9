/*
 * Runs a staged scenario script against the live game state. Start enables progress, runs the
 * OnStart events and enters the first stage. Each Advance then completes stages strictly in order
 * while every objective of the current stage evaluates true, running that stage's OnComplete and
 * then the next stage's OnEnter. Evaluate interprets every condition: it recurses through All and
 * Any, resolves selectors to players and companies, and sends each leaf type to a query over
 * track, routes, services, factories, auctions, contracts and money. Events change the state
 * directly or leave pending requests for pausing, camera focus and the tutorial panel. StageIndex,
 * entered stages and years, latched tasks, signals and the selector-to-company bindings all live
 * on GameState.ScenarioScriptProgress and are shared by every method here.
 */
using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Scenarios;

/// <summary>
/// Holds no state of its own. Every method reads and writes the GameState it is given, so calls on
/// different games are independent of each other.
/// </summary>
public static class ScenarioScriptRuntime
{
    /// <summary>
    /// True only while the script is running and an unfinished contract is named by some objective
    /// or task condition, including nested All/Any children.
    /// </summary>
    public static bool IsRequiredPrivateContract(GameState state, PublicContract contract)
    {
        var definition = state.ScenarioScript;
        if (definition == null || !state.ScenarioScriptProgress.IsEnabled ||
            state.ScenarioScriptProgress.IsComplete || contract.IsCompleted)
        {
            return false;
        }

        // Every stage is scanned, not only the current one. A contract that is named only in a
        // later stage therefore already counts as required while an earlier stage is running.
        return definition.Stages.Any(stage =>
            stage.Objectives.Any(condition => RequiresPrivateContract(condition, contract.Name)) ||
            stage.Tasks.Any(task => task.CompleteWhen is { } condition &&
                RequiresPrivateContract(condition, contract.Name)));
    }

    /// <summary>
    /// Recurses through the All and Any child lists whatever the parent's own Type is. The leaf
    /// name match ignores case, so a condition value "depot run" matches a contract named "Depot
    /// Run".
    /// </summary>
    private static bool RequiresPrivateContract(ScenarioScriptCondition condition, string contractName) =>
        ((condition.Type is ScenarioConditionType.PrivateContractSecured
            or ScenarioConditionType.PrivateContractCompleted
            or ScenarioConditionType.NoPendingPrivateContractReward) &&
         string.Equals(condition.Value, contractName, StringComparison.OrdinalIgnoreCase)) ||
        condition.All.Any(child => RequiresPrivateContract(child, contractName)) ||
        condition.Any.Any(child => RequiresPrivateContract(child, contractName));

    /// <summary>
    /// Returns the number of stages that Advance completes right after entry, or 0 when the call
    /// does nothing.
    /// </summary>
    public static int Start(GameState state)
    {
        var definition = state.ScenarioScript;
        var progress = state.ScenarioScriptProgress;
        // Start runs once per game; a script with no stages is never enabled.
        if (definition is not { Stages.Count: > 0 } || progress.Started)
        {
            return 0;
        }

        progress.IsEnabled = true;
        progress.Started = true;
        // OnStart runs before the first stage is entered. Companies that it creates and binds in
        // Entities can then be resolved by selector in the first stage's OnEnter events.
        Execute(state, definition.OnStart);
        // No index is reset here, so the stage entered is whatever StageIndex already holds, which
        // is 0 for fresh progress.
        EnterCurrentStage(state);
        // Advance runs straight away so stages whose objectives already hold complete at start.
        // The return value counts the stages completed.
        return Advance(state);
    }

    /// <summary>
    /// Safe to call repeatedly, for example once per tick. It returns how many stages completed in
    /// this call, and 0 when the script is absent, disabled or finished.
    /// </summary>
    public static int Advance(GameState state)
    {
        var definition = state.ScenarioScript;
        var progress = state.ScenarioScriptProgress;
        if (definition == null || !progress.IsEnabled || progress.IsComplete)
        {
            return 0;
        }

        // Repair runs before objectives are evaluated so that funding conditions in the current
        // stage see the reopened proposal.
        RepairIncompleteCurrentStageFactoryFunding(state);
        var completed = 0;
        // Several stages can complete in one call. If stage 1 passes and stage 2's objectives
        // already hold after stage 1's OnComplete and stage 2's OnEnter have run, both complete
        // and the call returns 2.
        while (progress.StageIndex < definition.Stages.Count)
        {
            var stage = definition.Stages[progress.StageIndex];
            // Stages complete strictly in order; one unmet objective stops the loop, even if later
            // stages would already pass.
            if (!stage.Objectives.All(condition => Evaluate(state, condition)))
            {
                break;
            }

            // OnComplete runs before StageIndex moves, so its events still belong to the finished
            // stage; OnEnter of the next stage follows afterwards.
            Execute(state, stage.OnComplete);
            progress.StageIndex++;
            completed++;

            // IsComplete is set only after the last stage's OnComplete, and no stage is entered
            // past the end.
            if (progress.StageIndex >= definition.Stages.Count)
            {
                progress.IsComplete = true;
                break;
            }

            // The new stage's OnEnter can change state, such as creating a company or opening
            // funding, before the next iteration checks that stage's objectives.
            EnterCurrentStage(state);
        }

        return completed;
    }

    /// <summary>
    /// Lists the unfinished tasks of the current stage and of every later stage, in stage order and
    /// then task order. Unlike IsTaskComplete, nothing is latched here, so calling this has no side
    /// effect on progress.
    /// </summary>
    public static IReadOnlyList<ScenarioIncompleteTask> GetIncompleteTasks(GameState state)
    {
        var definition = state.ScenarioScript;
        if (definition is not { Stages.Count: > 0 } || state.ScenarioScriptProgress.IsComplete)
        {
            return Array.Empty<ScenarioIncompleteTask>();
        }

        // StageIndex is clamped so a saved index outside the range still lists tasks from the last
        // stage.
        var firstStageIndex = Math.Clamp(
            state.ScenarioScriptProgress.StageIndex,
            0,
            definition.Stages.Count - 1);
        var results = new List<ScenarioIncompleteTask>();
        for (var stageIndex = firstStageIndex; stageIndex < definition.Stages.Count; stageIndex++)
        {
            var stage = definition.Stages[stageIndex];
            for (var taskIndex = 0; taskIndex < stage.Tasks.Count; taskIndex++)
            {
                var task = stage.Tasks[taskIndex];
                // Uses the same "stageId:taskIndex" key that IsTaskComplete writes. Task 2 of
                // stage "intro" is therefore "intro:2".
                var taskKey = $"{stage.Id}:{taskIndex}";
                // Tasks already latched as complete by IsTaskComplete stay complete even if their
                // condition no longer holds. Evaluation here passes no UI flags, so UiFlag tasks
                // count as incomplete unless latched.
                var complete = state.ScenarioScriptProgress.CompletedTasks.Contains(taskKey) ||
                    (task.CompleteWhen != null && Evaluate(state, task.CompleteWhen));
                // A task without CompleteWhen is listed unless its key has been latched, and
                // IsTaskComplete never latches such a task.
                if (!complete)
                {
                    results.Add(new ScenarioIncompleteTask(stage.Id, stage.Title, task.Text, task.CompleteWhen));
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Makes sure that each OpenFactoryFunding event of the current stage's OnEnter is still in
    /// effect. When the factory's investment record is missing, is not in Funding status, or has a
    /// target or appetite different from what the event implies, the event is run again.
    /// </summary>
    private static void RepairIncompleteCurrentStageFactoryFunding(GameState state)
    {
        var definition = state.ScenarioScript;
        var progress = state.ScenarioScriptProgress;
        if (definition is not null &&
            progress.StageIndex >= 0 &&
            progress.StageIndex < definition.Stages.Count)
        {
            var stage = definition.Stages[progress.StageIndex];
            // Repair runs only for a stage whose OnEnter has already fired and whose objectives
            // are still unmet; a stage about to complete is left alone.
            if (!progress.EnteredStages.Contains(stage.Id) ||
                stage.Objectives.All(condition => Evaluate(state, condition)))
            {
                return;
            }

            // Only OpenFactoryFunding events from the current stage's OnEnter are considered.
            // Funding opened by OnStart, by OnComplete or by earlier stages is never repaired.
            foreach (var scriptEvent in stage.OnEnter.Where(scriptEvent =>
                scriptEvent.Type == ScenarioEventType.OpenFactoryFunding))
            {
                var factory = FindFactory(state, scriptEvent.City);
                // A factory with no investment record gives a null investment. Its null Status
                // does not equal Funding, so funding is opened again.
                var investment = factory is null ? null : FactoryInvestmentService.Get(state, factory.Id);

                // Must mirror the values OpenFactoryFunding passes, or the repair would reopen
                // funding on every Advance. The amount is floored at 100 and rounded to the
                // nearest hundred: 1249 becomes 1200, 1250 becomes 1300 (banker's rounding gives
                // 1200 at 1250 only if the quotient is exactly x.5 and x is even; 12.5 rounds to
                // 12, giving 1200).
                var expectedTarget = Math.Round(Math.Max(100m, scriptEvent.Amount) / 100m, 0) * 100m;
                // Count is a percentage clamped to 0..1, so 40 becomes 0.4 and 150 becomes 1.
                var expectedAppetite = Math.Clamp(
                    scriptEvent.Count / 100m,
                    0m,
                    1m);
                // A missing factory is skipped here instead of reaching OpenFactoryFunding, which
                // would throw.
                if (factory != null &&
                    (investment?.Status != FactoryFundingStatus.Funding ||
                     investment.FundingTarget != expectedTarget ||
                     investment.PublicFundingAppetite != expectedAppetite))
                {
                    // Target and appetite are compared with exact decimal equality. Any difference
                    // in scale-independent value, however small, triggers a reopen.
                    OpenFactoryFunding(state, scriptEvent);
                }
            }
        }
    }

    /// <summary>
    /// Records a named signal so that a Signal condition can see it later. Nothing is recorded
    /// while the script is not enabled, which includes the time before Start. Enabled progress
    /// stays enabled after completion, so signals are still recorded then.
    /// </summary>
    public static void Signal(GameState state, string signal, string subject = "")
    {
        if (!state.ScenarioScriptProgress.IsEnabled)
        {
            return;
        }

        // Evaluate builds its lookup key from ResolveSignalSubject. A subject bound in Entities is
        // compared as the company id in 32-digit "N" form, so callers have to pass that id string
        // for bound subjects, or the plain subject text otherwise.
        state.ScenarioScriptProgress.Signals.Add(SignalKey(signal, subject));
    }

    /// <summary>
    /// uiFlags only matters for UiFlag leaves. When the flags are omitted, or the flag is missing
    /// or false, those leaves are false, and the flags are passed down unchanged through All and
    /// Any.
    /// </summary>
    public static bool Evaluate(GameState state, ScenarioScriptCondition condition,
        IReadOnlyDictionary<string, bool>? uiFlags = null)
    {
        // Composite conditions return before any player or company is resolved. All over an empty
        // child list is true.
        if (condition.Type == ScenarioConditionType.All)
        {
            return condition.All.All(child => Evaluate(state, child, uiFlags));
        }

        // Any over an empty child list is false, so an empty Any condition never holds.
        if (condition.Type == ScenarioConditionType.Any)
        {
            return condition.Any.Any(child => Evaluate(state, child, uiFlags));
        }

        // The first human player and the subject company are resolved once for every leaf
        // condition, even for condition types that use neither.
        var human = state.Players.FirstOrDefault(player => player.IsHuman);
        // Resolving the subject can bind it as a side effect. The "campaign_player_company"
        // selector is written into Entities the first time it finds a company, even when this
        // condition type never reads the company.
        var company = ResolveCompany(state, condition.Subject);
        // Unknown types fall through to false. Count thresholds of zero or less become 1 for owned
        // track, owned routes and owned train kinds. ServiceCarriesResourceBetweenCities reads
        // Count > 0 as requireRunning. Year conditions are strict: with a starting year of 1850
        // and Count 2, YearAfterStartingYear first holds in 1853.
        return condition.Type switch
        {
            ScenarioConditionType.Always => true,
            ScenarioConditionType.Signal => state.ScenarioScriptProgress.Signals.Contains(
                SignalKey(condition.Value, ResolveSignalSubject(state, condition.Subject))),
            ScenarioConditionType.UiFlag => uiFlags?.GetValueOrDefault(condition.Value) == true,
            ScenarioConditionType.CompanyExists => company != null,
            ScenarioConditionType.HumanPresidesCompany => human != null &&
                state.Companies.Any(candidate => candidate.PresidentId == human.Id),
            ScenarioConditionType.PublicMarketUnitsAtLeast =>
                company != null && state.GetPublicMarketUnits(company) >= condition.Count,
            ScenarioConditionType.OwnedTrackAtLeast => company != null &&
                state.World.Edges.Count(edge => edge.OwnerCompanyId == company.Id) >= Math.Max(1, condition.Count),
            ScenarioConditionType.ConnectedCityWithinTrackDistance =>
                company != null && HasConnectedCityWithinTrackDistance(state, company, condition.Count),
            ScenarioConditionType.CompletedTrackNearCity => company != null &&
                HasCompletedTrackNearCity(state, company, condition.Value, condition.Count),
            ScenarioConditionType.OwnedTrackStructure => company != null &&
                state.World.Edges.Any(edge => edge.OwnerCompanyId == company.Id &&
                    edge.TrackStructure == condition.TrackStructure),
            ScenarioConditionType.OwnedStationAtCity =>
                company != null && HasStationAtCity(state, company, condition.Value),
            ScenarioConditionType.OwnedRouteAtLeast =>
                company != null && state.TrainRoutes.Count(route => route.CompanyId == company.Id) >= Math.Max(1, condition.Count),
            ScenarioConditionType.RouteConnectsCities =>
                company != null && HasRoute(state, company, condition.Value, condition.Other),
            ScenarioConditionType.RouteConnectsCityToOwnedWarehouse =>
                company != null && HasRouteFromCityToOwnedWarehouse(state, company, condition.Value),
            ScenarioConditionType.OwnedTrainKind =>
                company != null && CountTrains(state, company, condition.CarriageKind) >= Math.Max(1, condition.Count),
            ScenarioConditionType.AssignedServiceKind =>
                company != null && HasService(state, company, condition.CarriageKind, running: false),
            ScenarioConditionType.RunningServiceKind =>
                company != null && HasService(state, company, condition.CarriageKind, running: true),
            ScenarioConditionType.AssignedServiceFromCityToOwnedWarehouse =>
                company != null && HasServiceFromCityToOwnedWarehouse(state, company, condition.Value),
            ScenarioConditionType.ConfiguredResourceServiceFromCityToOwnedWarehouse =>
                company != null && HasServiceFromCityToOwnedWarehouse(
                    state, company, condition.Value, condition.Resource),
            ScenarioConditionType.RunningServiceFromCityToOwnedWarehouse =>
                company != null && HasServiceFromCityToOwnedWarehouse(
                    state, company, condition.Value, requireRunning: true),
            ScenarioConditionType.ServiceCarriesResourceBetweenCities =>
                company != null && HasResourceService(
                    state, company, condition.Resource, condition.Value, condition.Other,
                    condition.Count > 0),
            ScenarioConditionType.ScenarioDeliveryAtLeast => company != null &&
                state.GetScenarioDelivery(company.Id, condition.Resource) >= condition.Count,
            ScenarioConditionType.PrivateContractSecured =>
                company != null && FindContract(state, condition.Value)?.SecuredCompanyId == company.Id,
            ScenarioConditionType.PrivateContractCompleted =>
                company != null && FindContract(state, condition.Value)?.CompletedCompanyId == company.Id,
            ScenarioConditionType.ContractsCompletedAtLeast => company != null && state.PublicContracts.Count(
                contract => contract.CompletedCompanyId == company.Id) >= condition.Count,
            ScenarioConditionType.NoPendingPrivateContractReward =>
                company != null && !state.PendingLegacyUpgradeDrafts.Any(draft =>
                    draft.CompanyId == company.Id &&
                    draft.Reason == LegacyUpgradeDraftReason.PrivateContract &&
                    string.Equals(draft.Source, condition.Value, StringComparison.Ordinal)),
            ScenarioConditionType.CompanyTreasuryAtLeast =>
                company != null && company.Treasury >= condition.Amount,
            ScenarioConditionType.CompanyLifetimeRevenueAtLeast =>
                company != null && company.LifetimeGrossOperatingRevenue >= condition.Amount,
            ScenarioConditionType.CompanyLifetimeRevenueGreaterThan =>
                company != null && ResolveCompany(state, condition.Other) is { } reference &&
                company.LifetimeGrossOperatingRevenue > reference.LifetimeGrossOperatingRevenue,
            ScenarioConditionType.CompanyOperationsAtLeast =>
                company != null && company.Operations >= condition.Count,
            ScenarioConditionType.ServicedCitiesAtLeast =>
                company?.PresidentId is { } presidentId &&
                state.CountPlayerServicedCities(presidentId) >= condition.Count,
            ScenarioConditionType.OwnedWarehouse =>
                company != null && state.Warehouses.Any(warehouse => warehouse.CompanyId == company.Id),
            ScenarioConditionType.WarehouseStockAtLeast =>
                company != null && state.Warehouses.Where(warehouse => warehouse.CompanyId == company.Id)
                    .Sum(warehouse => warehouse.GetStock(condition.Resource)) >= condition.Count,
            ScenarioConditionType.HeadquartersStockAtLeast =>
                company != null && (state.AuctionHouse.HeadquartersFreightByCompanyId.GetValueOrDefault(company.Id)
                    ?.GetValueOrDefault(condition.Resource) ?? 0) >= condition.Count,
            ScenarioConditionType.FactoryInputAtLeast =>
                company != null && FactoryInput(state, company, condition.Value, condition.Resource) >= condition.Count,
            ScenarioConditionType.FactoryOutputAtLeast =>
                company != null && (FindFactory(state, condition.Value)?.GetOutput(company.Id) ?? 0) >= condition.Count,
            ScenarioConditionType.FactoryProductionAtLeast =>
                company != null && FactoryProduction(state, company, condition.Value) >= condition.Count,
            ScenarioConditionType.ConfiguredFactorySupplyService =>
                company != null && HasConfiguredFactorySupplyService(state, company, condition.Value),
            ScenarioConditionType.FactoryNoticeRead =>
                human != null && HasReadFactoryNotice(state, human, condition.Value, condition.Other),
            ScenarioConditionType.FactoryInvestmentAtLeast =>
                company != null &&
                FactoryCompanyCommitment(state, company, condition.Value) >= condition.Amount,
            ScenarioConditionType.FactoryFundingStatus =>
                FactoryHasFundingStatus(state, condition.Value, condition.Other),
            ScenarioConditionType.FactoryOpen =>
                FindFactory(state, condition.Value) is { } factory &&
                factory.AvailableFromYear <= state.CurrentYear &&
                FactoryInvestmentService.Get(state, factory.Id)?.Status is
                    FactoryFundingStatus.Neutral or FactoryFundingStatus.Open,
            ScenarioConditionType.BlueprintOwned =>
                company != null && state.AuctionHouse.Blueprints.Any(blueprint => blueprint.CompanyId == company.Id &&
                    (string.IsNullOrWhiteSpace(condition.Value) ||
                        blueprint.Name.Contains(condition.Value, StringComparison.OrdinalIgnoreCase))),
            ScenarioConditionType.AuctionLotWon =>
                company != null && AuctionLotWon(state, company, condition.Value),
            ScenarioConditionType.BlueprintTrainOwned =>
                company != null && state.CompanyTrains.Any(train =>
                    train.CompanyId == company.Id && train.SourceBlueprintId != null),
            ScenarioConditionType.PassengerOrdersUnloadAndLoad =>
                company != null && HasPassengerOrders(state, company),
            ScenarioConditionType.PlayerLoanPrincipalAtLeast =>
                human != null && human.OutstandingLoanPrincipal >= condition.Amount,
            ScenarioConditionType.PlayerLoanBalanceAtMost =>
                human != null && human.OutstandingLoanBalance <= condition.Amount,
            ScenarioConditionType.CompanyDividendAtLeast =>
                company != null && company.DividendPayoutPercent >= condition.Count,
            ScenarioConditionType.PlayerCompanyUnitsAtLeast =>
                human != null && company != null &&
                state.GetPlayerHeldUnits(human.Id, company.Id) >= condition.Count,
            ScenarioConditionType.MergerProposalActive =>
                state.CompanyMerger.ActiveProposal is { } proposal &&
                proposal.AcquiringCompanyId == ResolveCompanyId(state, condition.Subject) &&
                proposal.TargetCompanyId == ResolveCompanyId(state, condition.Other),
            ScenarioConditionType.CompanyMergedInto =>
                state.CompanyMerger.Completed.Any(merger =>
                    merger.AcquiringCompanyId == ResolveCompanyId(state, condition.Subject) &&
                    merger.TargetCompanyId == ResolveCompanyId(state, condition.Other)),
            ScenarioConditionType.YearAfterStartingYear =>
                state.CurrentYear > state.StartingYear + condition.Count,
            ScenarioConditionType.YearAfterThisYear =>
                state.CurrentYear > CurrentStageEnteredYear(state) + condition.Count,
            ScenarioConditionType.CompanyPresidentIsHuman =>
                company != null && human != null && company.PresidentId == human.Id,
            _ => false
        };
    }

    /// <summary>
    /// Holds when some other city can be reached from the company's headquarters by the company's
    /// own track in at most the allowed number of path steps. Each city gets its own path search,
    /// stopping at the first one that qualifies.
    /// </summary>
    private static bool HasConnectedCityWithinTrackDistance(GameState state, Company company,
        int maximumTrackEdges)
    {
        // A company without a headquarters city, or whose headquarters city id matches no city,
        // never qualifies.
        if (company.HeadquartersCityId is not { } headquartersId)
        {
            return false;
        }

        var headquarters = state.World.Cities.FirstOrDefault(city => city.Id == headquartersId);
        if (headquarters == null)
        {
            return false;
        }

        // Distance is counted in path steps returned by the route finder, and at least one step is
        // always allowed.
        var maximum = Math.Max(1, maximumTrackEdges);
        return state.World.Cities
            .Where(city => city.Id != headquartersId)
            .Any(city =>
            {
                var path = TrackRouteFinder.FindPath(state, company.Id, headquarters.Location, city.Location);
                // A null or empty path means the city cannot be reached on this company's track.
                return path is { Count: > 0 } && path.Count <= maximum;
            });
    }

    /// <summary>
    /// Checks whether a single task is complete and records that it is. Once its CompleteWhen
    /// evaluates true, the task stays complete for good, even if the condition later becomes false.
    /// </summary>
    public static bool IsTaskComplete(GameState state, ScenarioScriptStage stage, int taskIndex,
        IReadOnlyDictionary<string, bool>? uiFlags = null)
    {
        // An index outside the stage's task list is reported as incomplete instead of throwing.
        if (taskIndex < 0 || taskIndex >= stage.Tasks.Count)
        {
            return false;
        }

        var task = stage.Tasks[taskIndex];
        // A task with no CompleteWhen never completes and is never latched.
        if (task.CompleteWhen == null)
        {
            return false;
        }

        var key = $"{stage.Id}:{taskIndex}";
        var completed = state.ScenarioScriptProgress.CompletedTasks;
        if (completed.Contains(key))
        {
            return true;
        }

        // The UI flags supplied here are what let UiFlag tasks latch. GetIncompleteTasks never
        // passes flags, so it depends on this latch.
        if (!Evaluate(state, task.CompleteWhen, uiFlags))
        {
            return false;
        }

        // Completion is latched by "stageId:taskIndex", so reordering a stage's tasks changes
        // which saved tasks count as done.
        completed.Add(key);
        return true;
    }

    /// <summary>
    /// Looks up in this order: a selector bound in Entities, then the "human_company" and
    /// "campaign_player_company" keywords, then an exact company name. A plain name is never bound,
    /// so it is looked up again on every call.
    /// </summary>
    public static Company? ResolveCompany(GameState state, string selector)
    {
        // Ids bound by CreateCompany or campaign resolution take precedence over the keyword and
        // name matching below.
        if (state.ScenarioScriptProgress.Entities.TryGetValue(selector, out var id))
        {
            // A bound id whose company no longer exists returns null. It does not fall through to
            // keyword or name matching.
            return state.Companies.FirstOrDefault(company => company.Id == id);
        }

        var human = state.Players.FirstOrDefault(player => player.IsHuman);
        // Falls back to the first player when there is no human, so campaigns without a human
        // still resolve a company.
        var campaignPlayer = human ?? state.Players.FirstOrDefault();
        // Keyword matching ignores case; plain names are matched with ordinal, case-sensitive
        // comparison.
        return selector.ToLowerInvariant() switch
        {
            // Scenario-created human companies remain bound to the same player if
            // that player later loses presidency. Do not re-resolve them by name.
            "human_company" when human != null => state.Companies
                .FirstOrDefault(company => company.PresidentId == human.Id),
            "human_company" => null,
            "campaign_player_company" =>
                ResolveAndBindCampaignCompany(state, selector, campaignPlayer),
            _ => state.Companies.FirstOrDefault(company =>
                string.Equals(company.Name, selector, StringComparison.Ordinal))
        };
    }

    /// <summary>
    /// Returns the first company presided over by the campaign player and binds the selector to it.
    /// When there is no player or no such company, it returns null and binds nothing, so later
    /// calls try again.
    /// </summary>
    private static Company? ResolveAndBindCampaignCompany(
        GameState state,
        string selector,
        Player? campaignPlayer)
    {
        if (campaignPlayer is null)
        {
            return null;
        }

        var company = state.Companies.FirstOrDefault(candidate =>
            candidate.PresidentId == campaignPlayer.Id);
        if (company is not null)
        {
            // Once bound, the selector keeps pointing to this company even if presidency changes
            // later; TryAdd never overwrites an earlier binding.
            state.ScenarioScriptProgress.Entities.TryAdd(selector, company.Id);
        }
        return company;
    }

    /// <summary>
    /// Entities is checked here and again inside ResolveCompany. A selector that resolves to
    /// nothing becomes Guid.Empty, which merger conditions then compare against real proposal and
    /// merger ids.
    /// </summary>
    private static Guid ResolveCompanyId(GameState state, string selector) =>
        state.ScenarioScriptProgress.Entities.TryGetValue(selector, out var id)
            ? id
            : ResolveCompany(state, selector)?.Id ?? Guid.Empty;

    /// <summary>
    /// The caller must make sure ScenarioScript is set and StageIndex is in range. Start and
    /// Advance only call it after their own checks, and an out-of-range index would throw here.
    /// </summary>
    private static void EnterCurrentStage(GameState state)
    {
        var definition = state.ScenarioScript!;
        var progress = state.ScenarioScriptProgress;
        var stage = definition.Stages[progress.StageIndex];
        // The entry year is recorded even when the stage was entered before, but TryAdd keeps the
        // first year. OnEnter runs only on the first entry of each stage id.
        progress.EnteredStageYears.TryAdd(stage.Id, state.CurrentYear);
        // The Add result decides whether this is the first entry: it returns false when the stage
        // id was recorded before, so OnEnter events are not replayed.
        if (!progress.EnteredStages.Add(stage.Id))
        {
            return;
        }

        Execute(state, stage.OnEnter);
    }

    /// <summary>
    /// Supplies the base year for YearAfterThisYear. Outside a valid stage it returns the current
    /// year, so "CurrentYear &gt; CurrentYear + Count" is false for any Count of 0 or more.
    /// </summary>
    private static int CurrentStageEnteredYear(GameState state)
    {
        var definition = state.ScenarioScript;
        var progress = state.ScenarioScriptProgress;
        if (definition is null ||
            progress.StageIndex < 0 ||
            progress.StageIndex >= definition.Stages.Count)
        {
            return state.CurrentYear;
        }

        var stageId = definition.Stages[progress.StageIndex].Id;
        if (progress.EnteredStageYears.TryGetValue(stageId, out var enteredYear))
        {
            return enteredYear;
        }

        // Compatibility for already-running saves that predate stage-entry years.
        progress.EnteredStageYears[stageId] = state.CurrentYear;
        return state.CurrentYear;
    }

    /// <summary>
    /// Runs events in list order. If one throws, the events after it do not run, and changes made
    /// by earlier events stay in place.
    /// </summary>
    private static void Execute(GameState state, IEnumerable<ScenarioScriptEvent> events)
    {
        foreach (var scriptEvent in events)
        {
            Execute(state, scriptEvent);
        }
    }

    /// <summary>
    /// Event types not handled by the switch are ignored without error.
    /// </summary>
    private static void Execute(GameState state, ScenarioScriptEvent scriptEvent)
    {
        switch (scriptEvent.Type)
        {
            case ScenarioEventType.DispatchMessage:
                state.PendingContractMessages.Add(scriptEvent.Message);
                break;
            case ScenarioEventType.CreateCompany:
                CreateCompany(state, scriptEvent);
                break;
            case ScenarioEventType.GrantShares:
                GrantShares(state, scriptEvent);
                break;
            case ScenarioEventType.RecalculatePresident:
                // Unresolved companies are skipped silently here, whereas GrantTrain, GrantShares
                // and CreateDemonstrationService throw.
                if (ResolveCompany(state, scriptEvent.Subject) is { } companyToRecalculate)
                {
                    RecalculatePresident(state, companyToRecalculate);
                }
                break;
            case ScenarioEventType.GrantOperatingRevenue:
                // Any amount is passed through, unlike GrantCompanyTreasury, which ignores amounts
                // of zero or less. An unresolved company means nothing happens.
                ResolveCompany(state, scriptEvent.Subject)?.ReceiveOperatingRevenue(scriptEvent.Amount);
                break;
            case ScenarioEventType.GrantCompanyTreasury:
                if (ResolveCompany(state, scriptEvent.Subject) is { } treasuryCompany &&
                    scriptEvent.Amount > 0m)
                {
                    treasuryCompany.AddToTreasury(scriptEvent.Amount);
                }
                break;
            case ScenarioEventType.CreateDemonstrationService:
                CreateDemonstrationService(state, scriptEvent);
                break;
            case ScenarioEventType.OfferPrivateContract:
                // A null contract definition, or a contract name that already exists, does
                // nothing.
                OfferPrivateContract(state, scriptEvent.Contract);
                break;
            case ScenarioEventType.GrantTrain:
                GrantTrain(state, scriptEvent);
                break;
            case ScenarioEventType.CreateAuctionSession:
                CreateAuctionSession(state, scriptEvent);
                break;
            case ScenarioEventType.OpenFactoryFunding:
                OpenFactoryFunding(state, scriptEvent);
                break;
            // Pause and resume are mutually exclusive; each clears the other's pending flag.
            case ScenarioEventType.PauseGame:
                state.ScenarioScriptProgress.ForceGamePaused = true;
                state.ScenarioScriptProgress.PendingGameResume = false;
                break;
            case ScenarioEventType.ResumeGame:
                state.ScenarioScriptProgress.ForceGamePaused = false;
                state.ScenarioScriptProgress.PendingGameResume = true;
                break;
            case ScenarioEventType.MoveTutorialPanel:
                state.ScenarioScriptProgress.PendingTutorialPanelPosition = scriptEvent.Position;
                break;
            case ScenarioEventType.FocusLocation:
                // FocusLocation sets the target and zoom flag but leaves PendingCameraSelect as it
                // was, whereas FocusAndSelectLocation sets it to true.
                state.ScenarioScriptProgress.PendingCameraFocus = scriptEvent.City;
                state.ScenarioScriptProgress.PendingCameraPreserveZoom = scriptEvent.PreserveCameraZoom;
                break;
            case ScenarioEventType.FocusAndSelectLocation:
                state.ScenarioScriptProgress.PendingCameraFocus = scriptEvent.City;
                state.ScenarioScriptProgress.PendingCameraSelect = true;
                state.ScenarioScriptProgress.PendingCameraPreserveZoom = scriptEvent.PreserveCameraZoom;
                break;
        }
    }

    /// <summary>
    /// Holds when a lot in any completed or current session was sold to this company. A blank lot
    /// name matches every such lot; otherwise the lot name must contain the text, ignoring case.
    /// </summary>
    private static bool AuctionLotWon(GameState state, Company company, string lotName)
    {
        IEnumerable<AuctionSession> sessions = state.AuctionHouse.CompletedSessions;
        var current = state.AuctionHouse.CurrentSession;
        if (current != null)
        {
            // The current session is checked alongside completed ones, so a lot sold in an
            // unfinished session already counts.
            sessions = sessions.Prepend(current);
        }
        return sessions
            .SelectMany(session => session.Lots)
            .Any(lot =>
                lot.Status == AuctionLotStatus.Sold &&
                lot.CurrentBidderCompanyId == company.Id &&
                (string.IsNullOrWhiteSpace(lotName) ||
                 lot.Name.Contains(lotName, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Gives the company a stopped, active train with its type's default carriages and no assigned
    /// service. It throws when the company or the train type name cannot be resolved.
    /// </summary>
    private static void GrantTrain(GameState state, ScenarioScriptEvent scriptEvent)
    {
        var company = ResolveCompany(state, scriptEvent.Subject) ??
            throw new InvalidOperationException($"Scenario company '{scriptEvent.Subject}' was not found.");
        if (!state.TrainTypes.TryGetValue(scriptEvent.Name, out var trainType))
        {
            throw new InvalidOperationException($"Scenario train type '{scriptEvent.Name}' was not found.");
        }

        // A blank Other gives the default name built from the type name, so type "1T" becomes "1T
        // Tutorial #1".
        var train = new CompanyTrain
        {
            CompanyId = company.Id,
            TrainTypeId = trainType.Id,
            Name = string.IsNullOrWhiteSpace(scriptEvent.Other) ? trainType.Name + " Tutorial #1" : scriptEvent.Other,
            Status = TrainStatus.Active,
            RunState = TrainRunState.Stopped
        };
        train.Carriages.AddRange(TrainCatalogue.CreateDefaultCarriages(trainType));
        state.CompanyTrains.Add(train);
    }

    /// <summary>
    /// Each lot is copied from its definition. A RequiredWinner that is blank or that resolves to
    /// no company leaves RequiredWinnerCompanyId null. The session starts as Upcoming with a
    /// two-second countdown.
    /// </summary>
    private static void CreateAuctionSession(GameState state, ScenarioScriptEvent scriptEvent)
    {
        // This replaces any current session. The house is paused and marked prepared for this
        // year, so the regular yearly session does not follow straight after the scripted one.
        state.AuctionHouse.CurrentSession = new AuctionSession
        {
            Year = state.CurrentYear,
            Status = AuctionSessionStatus.Upcoming,
            SecondsUntilStart = 2,
            Lots = scriptEvent.AuctionLots.Select(definition =>
                new AuctionLot
                {
                    Kind = definition.Kind,
                    Status = AuctionLotStatus.Upcoming,
                    Name = definition.Name,
                    Description = definition.Description,
                    BaseTrainTypeId = definition.BaseTrainTypeId,
                    CargoResource = definition.CargoResource,
                    CargoQuantity = definition.CargoQuantity,
                    OpeningBid = definition.OpeningBid,
                    BuyNowPrice = definition.BuyNowPrice,
                    SpeedMultiplier = definition.SpeedMultiplier,
                    MaintenanceMultiplier = definition.MaintenanceMultiplier,
                    PassengerCapacityBonus = definition.PassengerCapacityBonus,
                    CargoCapacityBonus = definition.CargoCapacityBonus,
                    BlueprintBuildAllowance = definition.BlueprintBuildAllowance,
                    BlueprintBuildCost = definition.BlueprintBuildCost,
                    RequiredWinnerCompanyId = string.IsNullOrWhiteSpace(definition.RequiredWinner)
                        ? null
                        : ResolveCompany(state, definition.RequiredWinner)?.Id
                }).ToList()
        };
        // Called only after CurrentSession holds the new session, so it works on the scripted
        // lots.
        AuctionHouseService.StartWatchingNewSession(state);
        state.AuctionHouse.LastPreparedYear = state.CurrentYear;
        state.AuctionHouse.IsPaused = true;
    }

    /// <summary>
    /// Matches factory names ignoring case and returns the first match, or null.
    /// </summary>
    private static Factory? FindFactory(GameState state, string name) =>
        state.World.Factories.FirstOrDefault(factory =>
            string.Equals(factory.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the company's committed amount. It returns 0 when the factory, its investment record
    /// or the company's commitment is missing.
    /// </summary>
    private static decimal FactoryCompanyCommitment(
        GameState state,
        Company company,
        string factoryName)
    {
        var factory = FindFactory(state, factoryName);
        var investment = factory is null
            ? null
            : FactoryInvestmentService.Get(state, factory.Id);
        return investment?.CompanyCommitments.GetValueOrDefault(company.Id) ?? 0m;
    }

    /// <summary>
    /// The status text is parsed ignoring case, so "funding" matches FactoryFundingStatus.Funding.
    /// Text that does not parse, a missing factory or a missing investment record gives false.
    /// </summary>
    private static bool FactoryHasFundingStatus(GameState state, string factoryName, string status)
    {
        var factory = FindFactory(state, factoryName);
        return factory is not null &&
            Enum.TryParse<FactoryFundingStatus>(status, ignoreCase: true, out var expected) &&
            FactoryInvestmentService.Get(state, factory.Id) is { } investment &&
            investment.Status == expected;
    }

    /// <summary>
    /// Only notices still listed in PendingNotices count. A blank notice kind matches any kind, and
    /// a kind that does not parse matches none.
    /// </summary>
    private static bool HasReadFactoryNotice(
        GameState state,
        Player player,
        string factoryName,
        string? noticeKind)
    {
        var factory = FindFactory(state, factoryName);
        if (factory is null)
        {
            return false;
        }

        return state.FactoryInvestments.PendingNotices.Any(notice =>
            notice.FactoryId == factory.Id &&
            (string.IsNullOrWhiteSpace(noticeKind) ||
             Enum.TryParse<FactoryInvestmentNoticeKind>(noticeKind, ignoreCase: true, out var expectedKind) &&
             notice.Kind == expectedKind) &&
            player.ReadFactoryInvestmentNoticeIds.Contains(notice.Id));
    }

    /// <summary>
    /// Throws when the factory is missing. Count is a percentage handed over as a fraction, so 40
    /// is passed as 0.4, and Amount is passed as given.
    /// </summary>
    private static void OpenFactoryFunding(
        GameState state,
        ScenarioScriptEvent scriptEvent)
    {
        var factory = FindFactory(state, scriptEvent.City) ??
            throw new InvalidOperationException(
                $"Scenario factory '{scriptEvent.City}' was not found.");
        FactoryInvestmentService.OpenScenarioProposal(
            state,
            factory.Id,
            scriptEvent.Amount,
            scriptEvent.Count / 100m);
    }

    /// <summary>
    /// Returns the company's stored amount of the resource for the named factory, or 0 when the
    /// factory or the company's inventory is missing.
    /// </summary>
    private static int FactoryInput(GameState state, Company company, string factoryName, ResourceType resource)
    {
        var factory = FindFactory(state, factoryName);
        // A resource that is neither input of the factory yields 0.
        return factory != null && factory.CompanyInventories.TryGetValue(company.Id, out var inventory)
            ? resource == factory.PrimaryInput
                ? inventory.PrimaryInput
                : resource == factory.SecondaryInput ? inventory.SecondaryInput : 0
            : 0;
    }

    /// <summary>
    /// Reads the company's lifetime product count at the factory, not its current stock, so
    /// spending output never lowers it.
    /// </summary>
    private static int FactoryProduction(GameState state, Company company, string factoryName)
    {
        var factory = FindFactory(state, factoryName);
        return factory != null && factory.CompanyInventories.TryGetValue(company.Id, out var inventory)
            ? inventory.LifetimeProductsProduced
            : 0;
    }

    /// <summary>
    /// Builds a complete working line between two named cities for the subject company. It claims
    /// track along the shortest land path, adds and orients stations, creates a two-stop route, and
    /// adds a running train with a service whose orders load and unload on every leg.
    /// </summary>
    private static void CreateDemonstrationService(GameState state, ScenarioScriptEvent scriptEvent)
    {
        var company = ResolveCompany(state, scriptEvent.Subject) ??
            throw new InvalidOperationException($"Scenario company '{scriptEvent.Subject}' was not found.");
        // Single throws if the city name is missing or duplicated; names match case-sensitively.
        var start = state.World.Cities.Single(city => city.Name == scriptEvent.City);
        var end = state.World.Cities.Single(city => city.Name == scriptEvent.Other);
        // The path search ignores ownership and build state. Edges owned by other companies along
        // the path are handed to this company by the loop below.
        var path = FindHexPath(state, start.Location, end.Location);
        // One hex means the two cities share a location, and no hexes means there is no land path.
        // Both cases throw.
        if (path.Count < 2)
        {
            throw new InvalidOperationException($"No demonstration route exists from {start.Name} to {end.Name}.");
        }

        // Each consecutive pair of hexes must be joined by exactly one edge in either direction.
        // The edge is handed to the company fully built as single track, overriding any build or
        // queue in progress.
        for (var index = 0; index < path.Count - 1; index++)
        {
            var edge = state.World.Edges.Single(candidate =>
                candidate.A == path[index] && candidate.B == path[index + 1] ||
                candidate.B == path[index] && candidate.A == path[index + 1]);
            edge.OwnerCompanyId = company.Id;
            edge.BuildingCompanyId = null;
            edge.QueuedCompanyId = null;
            edge.BuildProgressSeconds = edge.CurrentBuildTimeSeconds;
            edge.TrackCapacity = TrackCapacity.Single;
            edge.TargetTrackCapacity = TrackCapacity.Single;
        }

        // Visuals are refreshed after ownership changes and before stations are oriented from the
        // new track.
        state.World.TouchVisuals();
        // A free station is added only at the end city; the start city is expected to have one
        // already, from CreateCompany.
        if (state.GetStationAt(end.Location) == null)
        {
            state.AddFreeStation(company.Id, end.Location, 1);
        }
        state.OrientStationFromExistingTrack(state.GetStationAt(start.Location));
        state.OrientStationFromExistingTrack(state.GetStationAt(end.Location));

        // The route starts at the start city and gets the end city as its second stop. The orders
        // below rely on the legs that this creates.
        var route = TrainRouteBuilderService.CreateRoute(company, start, state.TrainRoutes);
        route.Name = start.Name + " - " + end.Name + " Line";
        TrainRouteBuilderService.AddStop(route, end);
        state.TrainRoutes.Add(route);

        // A blank event name falls back to the type named "1T".
        var trainTypeName = string.IsNullOrWhiteSpace(scriptEvent.Name) ? "1T" : scriptEvent.Name;
        if (!state.TrainTypes.TryGetValue(trainTypeName, out var trainType))
        {
            // Falls back to the first catalogue type if the name is unknown; this throws if the
            // catalogue is empty.
            trainType = state.TrainTypes.Values.First();
        }
        var train = new CompanyTrain
        {
            CompanyId = company.Id,
            TrainTypeId = trainType.Id,
            Name = company.Name + " Demonstrator",
            Status = TrainStatus.Active,
            RunState = TrainRunState.Running
        };
        train.Carriages.AddRange(TrainCatalogue.CreateDefaultCarriages(trainType));
        state.CompanyTrains.Add(train);

        // Revenue is suppressed unless Count is positive. Count 0 gives a service that runs
        // without earning.
        var service = new TrainService
        {
            CompanyId = company.Id,
            CompanyTrainId = train.Id,
            TrainRouteId = route.Id,
            Name = company.Name + " Demonstration Service",
            IsEnabled = true,
            IsRunning = true,
            SuppressRevenue = scriptEvent.Count <= 0
        };
        // Orders are set for every leg index of the route, keyed by carriage id, and any orders
        // already present at those indexes are replaced.
        for (var index = 0; index < route.Legs.Count; index++)
        {
            // Every carriage gets UnloadAndLoad on every leg, with its cargo picked from the event
            // resource.
            service.OrdersByLegIndex[index] = train.Carriages.ToDictionary(
                carriage => carriage.Id,
                carriage => new CarriageLegOrder
                {
                    Order = CarriageOrder.UnloadAndLoad,
                    LoadType = GetDemonstrationLoadType(carriage.Kind, scriptEvent.Resource)
                });
        }

        // Freight demos start at the last stop already loading, so the first run carries cargo
        // instead of running empty.
        if (scriptEvent.Resource != ResourceType.Passengers &&
            train.Carriages.Any(carriage => carriage.Kind == CarriageKind.Freight))
        {
            train.CurrentStopIndex = route.Stops.Count - 1;
            train.CurrentLegIndex = route.Legs.Count - 1;
            train.RunState = TrainRunState.LoadingUnloading;
            train.HasProcessedCurrentStop = false;
        }

        state.TrainServices.Add(service);
        // The service and train are linked only after both are registered in the state.
        train.AssignedServiceId = service.Id;
    }

    /// <summary>
    /// The carriage kind wins for passenger and mail carriages. Every other carriage takes its load
    /// type from the resource, and resources without their own case, Passengers included, give
    /// Goods. A freight carriage with resource Passengers therefore loads Goods.
    /// </summary>
    private static CarriageLoadType GetDemonstrationLoadType(CarriageKind carriageKind, ResourceType resource)
    {
        return carriageKind switch
        {
            CarriageKind.Passenger => CarriageLoadType.Passenger,
            CarriageKind.Mail => CarriageLoadType.Mail,
            _ => resource switch
            {
                ResourceType.Coal => CarriageLoadType.Coal,
                ResourceType.Steel => CarriageLoadType.Steel,
                ResourceType.Oil => CarriageLoadType.Oil,
                ResourceType.Products => CarriageLoadType.Products,
                _ => CarriageLoadType.Goods
            }
        };
    }

    /// <summary>
    /// Breadth-first search over edges that avoids water hexes and unknown hexes, so the path has
    /// the fewest edges. It returns an empty list when end is unreachable and a one-hex list when
    /// start equals end.
    /// </summary>
    private static List<HexCoordinate> FindHexPath(GameState state, HexCoordinate start, HexCoordinate end)
    {
        var queue = new Queue<HexCoordinate>();
        var previous = new Dictionary<HexCoordinate, HexCoordinate>();
        queue.Enqueue(start);
        // The start maps to itself, which gives path reconstruction a node whose predecessor is
        // already known. The reconstruction loop stops when it reaches start, not on a missing
        // key.
        previous[start] = start;
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // Stops as soon as the end is dequeued, so the first path found has the fewest edges.
            if (current == end)
            {
                break;
            }

            // Every edge is scanned for each dequeued hex, so the cost grows with the number of
            // visited hexes times the number of edges.
            var edges = state.World.Edges.Where(edge => edge.A == current || edge.B == current);
            foreach (var edge in edges)
            {
                var next = edge.A == current ? edge.B : edge.A;
                // A hex already in previous is skipped, which keeps each hex from being queued
                // more than once and keeps its first, shortest predecessor.
                if (previous.ContainsKey(next) || !state.World.Hexes.TryGetValue(next, out var nextHex) ||
                    nextHex.Terrain == TerrainType.Water)
                {
                    continue;
                }

                previous[next] = current;
                queue.Enqueue(next);
            }
        }

        if (!previous.ContainsKey(end))
        {
            return new List<HexCoordinate>();
        }

        var path = new List<HexCoordinate>();
        var cursor = end;
        while (true)
        {
            path.Add(cursor);
            if (cursor == start)
            {
                break;
            }

            cursor = previous[cursor];
        }
        // Hexes are collected from end back to start, so the list is reversed to run from start to
        // end.
        path.Reverse();
        return path;
    }

    /// <summary>
    /// Creates a company headquartered at the named city, with a free station there and a president
    /// resolved from Other, binds it under Subject in Entities and grants Count units to the
    /// president.
    /// </summary>
    private static void CreateCompany(GameState state, ScenarioScriptEvent scriptEvent)
    {
        // The subject key makes this idempotent, so replaying OnStart does not create a second
        // company.
        if (state.ScenarioScriptProgress.Entities.ContainsKey(scriptEvent.Subject))
        {
            return;
        }

        // Single throws unless exactly one city has this exact name. ResolvePlayer below throws
        // the same way for the president.
        var city = state.World.Cities.Single(candidate => candidate.Name == scriptEvent.City);
        var president = ResolvePlayer(state, scriptEvent.Other);
        // A zero or negative amount becomes 100; the trailing 100 is passed as given.
        var company = new Company(
            scriptEvent.Name,
            scriptEvent.Amount <= 0m ? 100m : scriptEvent.Amount,
            100)
        {
            Color = scriptEvent.Color,
            HeadquartersCityId = city.Id,
            PresidentId = president.Id,
            PresidentSinceYear = state.CurrentYear
        };
        // Twenty units are issued and sold, and 1500 is invested; the scripted shares are granted
        // to the president afterwards.
        company.IssueUnitsToTreasury(20);
        company.SellTreasuryUnits(20);
        company.ReceiveInvestment(1500m);
        state.Companies.Add(company);
        state.AddFreeStation(company.Id, city.Location, 1);

        // The binding is written only after the company and its station exist, so a throw earlier
        // in this method leaves no binding and a later replay tries again.
        state.ScenarioScriptProgress.Entities[scriptEvent.Subject] = company.Id;
        AddShares(state, president.Id, company.Id, scriptEvent.Count);
    }

    /// <summary>
    /// Throws when the company cannot be resolved, and ResolvePlayer throws for an unmatched
    /// player. Count is passed to AddUnits unchanged.
    /// </summary>
    private static void GrantShares(GameState state, ScenarioScriptEvent scriptEvent)
    {
        var company = ResolveCompany(state, scriptEvent.Subject) ??
            throw new InvalidOperationException($"Scenario company '{scriptEvent.Subject}' was not found.");
        var player = ResolvePlayer(state, scriptEvent.Other);
        AddShares(state, player.Id, company.Id, scriptEvent.Count);
    }

    /// <summary>
    /// Keeps one position per owner and company. Repeated grants add to the same position, for
    /// example 10 and then 5 gives 15 units.
    /// </summary>
    private static void AddShares(GameState state, Guid ownerId, Guid companyId, int units)
    {
        var position = state.EquityPositions.FirstOrDefault(candidate =>
            candidate.OwnerId == ownerId && candidate.CompanyId == companyId);
        if (position == null)
        {
            position = new EquityPosition(ownerId, companyId);
            state.EquityPositions.Add(position);
        }
        position.AddUnits(units);
    }

    /// <summary>
    /// Picks the holder with the most units and changes PresidentSinceYear only when the president
    /// actually changes.
    /// </summary>
    private static void RecalculatePresident(GameState state, Company company)
    {
        var previous = company.PresidentId;
        var positions = state.EquityPositions
            .Where(position => position.CompanyId == company.Id && position.Units > 0)
            .ToList();
        // With no holders left the company has no president.
        if (positions.Count == 0)
        {
            company.PresidentId = null;
            return;
        }

        // Example: A and B both hold 30 and C holds 10. If A is the sitting president, A stays. If
        // C was sitting, the post goes to whichever of A and B has the lower Guid.
        var maximum = positions.Max(position => position.Units);
        // The sitting president keeps the post on a tie for the most units; otherwise the tie goes
        // to the lowest owner Guid, so the result is deterministic.
        company.PresidentId = positions
            .FirstOrDefault(position => position.OwnerId == company.PresidentId && position.Units == maximum)
            ?.OwnerId ?? positions.Where(position => position.Units == maximum)
                .OrderBy(position => position.OwnerId).First().OwnerId;
        if (company.PresidentId != previous)
        {
            company.PresidentSinceYear = state.CurrentYear;
        }
    }

    /// <summary>
    /// "human" and named selectors use Single and throw unless exactly one player matches;
    /// "first_ai" throws when there are no AI players.
    /// </summary>
    private static Player ResolvePlayer(GameState state, string selector) =>
        selector.ToLowerInvariant() switch
        {
            "human" => state.Players.Single(player => player.IsHuman),
            "first_ai" => state.Players.First(player => !player.IsHuman),
            _ => state.Players.Single(player => string.Equals(player.Name, selector, StringComparison.Ordinal))
        };

    /// <summary>
    /// Adds a private, unsecured contract that expires in the game's end year. Single throws unless
    /// exactly one city carries the destination name.
    /// </summary>
    private static void OfferPrivateContract(GameState state, ScenarioPrivateContractDefinition? definition)
    {
        // Contract names are unique, so offering the same contract twice is ignored.
        if (definition == null || state.PublicContracts.Any(contract => contract.Name == definition.Name))
        {
            return;
        }

        var destination = state.World.Cities.Single(city => city.Name == definition.DestinationCity);
        state.PublicContracts.Add(new PublicContract
        {
            Name = definition.Name,
            IsPrivate = true,
            Resource = definition.Resource,
            DestinationCityId = destination.Id,
            TargetQuantity = definition.Quantity,
            CreatedYear = state.CurrentYear,
            ExpiresYear = state.EndYear,
            SecuringCost = definition.SecuringCost,
            Reward = new PublicContractReward
            {
                CompanyRevenue = definition.CompanyRevenue,
                PresidentBonus = definition.PresidentBonus,
                SharePricePercent = definition.SharePricePercent
            }
        });
    }

    /// <summary>
    /// Matches names exactly, with case-sensitive ordinal comparison, and returns the first match
    /// or null.
    /// </summary>
    private static PublicContract? FindContract(GameState state, string name) =>
        state.PublicContracts.FirstOrDefault(contract => string.Equals(contract.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Holds when the company owns a station on the location of any city with this exact name.
    /// </summary>
    private static bool HasStationAtCity(GameState state, Company company, string cityName) =>
        state.Stations.Any(station => station.OwnerCompanyId == company.Id &&
            state.World.Cities.Any(city => city.Name == cityName && city.Location == station.Location));

    /// <summary>
    /// Holds when any of the company's routes stops at both named cities, in any order. Blank names
    /// are handled by RouteContainsCities.
    /// </summary>
    private static bool HasRoute(GameState state, Company company, string first, string second)
    {
        return state.TrainRoutes.Where(route => route.CompanyId == company.Id)
            .Any(route => RouteContainsCities(state, route, first, second));
    }

    /// <summary>
    /// Checks route stops only; no service or train has to use the route. The city name must match
    /// exactly, and the city stop and warehouse stop can come in either order.
    /// </summary>
    private static bool HasRouteFromCityToOwnedWarehouse(
        GameState state,
        Company company,
        string cityName)
    {
        var city = state.World.Cities.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, cityName, StringComparison.Ordinal));
        if (city is null)
        {
            return false;
        }

        var ownedWarehouseIds = state.Warehouses
            .Where(warehouse => warehouse.CompanyId == company.Id)
            .Select(warehouse => warehouse.Id)
            .ToHashSet();
        return ownedWarehouseIds.Count > 0 &&
               state.TrainRoutes
                   .Where(route => route.CompanyId == company.Id)
                   .Any(route => route.Stops.Any(stop =>
                       stop.CityId == city.Id) &&
                       route.Stops.Any(stop =>
                           stop.WarehouseId is { } warehouseId &&
                           ownedWarehouseIds.Contains(warehouseId)));
    }

    /// <summary>
    /// Example: "Ashford" and "" require only Ashford, so a route through Ashford and Bellmere
    /// passes.
    /// </summary>
    private static bool RouteContainsCities(GameState state, TrainRoute route, string first, string second)
    {
        // Blank names are dropped, so a single city or none still matches; with none required, any
        // route passes.
        var required = new HashSet<string>(new[] { first, second }
            .Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.Ordinal);
        // A stop with no matching city falls back to its own name.
        var actual = route.Stops.Select(stop => state.World.Cities.FirstOrDefault(city => city.Id == stop.CityId)?.Name ?? stop.Name)
            .OfType<string>().ToHashSet(StringComparer.Ordinal);
        return required.IsSubsetOf(actual);
    }

    /// <summary>
    /// Counts the company's trains that have at least one carriage of the given kind.
    /// </summary>
    private static int CountTrains(GameState state, Company company, CarriageKind kind) =>
        state.CompanyTrains.Count(train => train.CompanyId == company.Id &&
            train.Carriages.Any(carriage => carriage.Kind == kind));

    /// <summary>
    /// With running set, a service counts when either IsEnabled or IsRunning is true. Without it,
    /// any service of the company counts. The train is found through the service's CompanyTrainId.
    /// </summary>
    private static bool HasService(GameState state, Company company, CarriageKind kind, bool running) =>
        state.TrainServices.Any(service => service.CompanyId == company.Id &&
            (!running || service.IsEnabled || service.IsRunning) &&
            state.CompanyTrains.Any(train => train.Id == service.CompanyTrainId &&
                train.Carriages.Any(carriage => carriage.Kind == kind)));

    /// <summary>
    /// Finds a company service whose route stops both at the named city, matched ignoring case, and
    /// at one of the company's own warehouses. With a resource, the same carriage must also load it
    /// at the city and unload at a warehouse.
    /// </summary>
    private static bool HasServiceFromCityToOwnedWarehouse(
        GameState state,
        Company company,
        string cityName,
        ResourceType? resource = null,
        bool requireRunning = false)
    {
        var city = state.World.Cities.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, cityName, StringComparison.OrdinalIgnoreCase));
        if (city is null)
        {
            return false;
        }

        var ownedWarehouseIds = state.Warehouses
            .Where(warehouse => warehouse.CompanyId == company.Id)
            .Select(warehouse => warehouse.Id)
            .ToHashSet();
        if (ownedWarehouseIds.Count == 0)
        {
            return false;
        }

        foreach (var service in state.TrainServices.Where(candidate =>
            candidate.CompanyId == company.Id &&
            (!requireRunning || candidate.IsEnabled || candidate.IsRunning)))
        {
            var route = state.TrainRoutes.FirstOrDefault(candidate =>
                candidate.Id == service.TrainRouteId);
            if (route is null)
            {
                continue;
            }

            var cityStopIndexes = route.Stops
                .Select((stop, index) => (Stop: stop, Index: index))
                .Where(item => item.Stop.CityId == city.Id)
                .Select(item => item.Index)
                .ToHashSet();
            var warehouseStopIndexes = route.Stops
                .Select((stop, index) => (Stop: stop, Index: index))
                .Where(item => item.Stop.WarehouseId is { } warehouseId &&
                               ownedWarehouseIds.Contains(warehouseId))
                .Select(item => item.Index)
                .ToHashSet();
            if (cityStopIndexes.Count == 0 || warehouseStopIndexes.Count == 0)
            {
                continue;
            }
            // Without a resource, a service whose route visits both kinds of stop is enough.
            if (resource is null)
            {
                return true;
            }

            // Resources and load types are matched by enum name, ignoring case; this relies on the
            // two enums sharing names.
            var loadType = resource.Value.ToString();
            // A leg's orders are treated as applying at the stop given by its FromStopIndex. These
            // are the ids of carriages ordered to load the resource when leaving a city stop.
            var pickupCarriages = route.Legs
                .Select((leg, index) => (Leg: leg, Index: index))
                .Where(item => cityStopIndexes.Contains(item.Leg.FromStopIndex))
                .Select(item => item.Index)
                .SelectMany(index => service.OrdersByLegIndex.ContainsKey(index)
                    ? service.OrdersByLegIndex[index]
                    : [])
                .Where(pair => pair.Value.Order is CarriageOrder.Load or CarriageOrder.UnloadAndLoad &&
                               string.Equals(pair.Value.LoadType?.ToString(), loadType,
                                   StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Key)
                .ToHashSet();
            // These are the ids of carriages whose orders on legs leaving an owned warehouse stop
            // are plain Unload.
            var deliveryCarriages = route.Legs
                .Select((leg, index) => (Leg: leg, Index: index))
                .Where(item => warehouseStopIndexes.Contains(item.Leg.FromStopIndex))
                .Select(item => item.Index)
                .SelectMany(index => service.OrdersByLegIndex.ContainsKey(index)
                    ? service.OrdersByLegIndex[index]
                    : [])
                .Where(pair => pair.Value.Order == CarriageOrder.Unload)
                .Select(pair => pair.Key)
                .ToHashSet();
            // The same carriage must load at the city and unload at an owned warehouse, so a train
            // whose loading and unloading fall on different carriages does not count.
            if (pickupCarriages.Overlaps(deliveryCarriages))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The route has to contain both named cities. For Passengers, any UnloadAndLoad order is
    /// enough. For other resources, any order whose load type name equals the resource name counts,
    /// whatever kind of order it is and on whichever leg it sits.
    /// </summary>
    private static bool HasResourceService(GameState state, Company company,
        ResourceType resource, string first, string second, bool requireRunning) =>
        state.TrainServices.Any(service =>
        {
            if (service.CompanyId != company.Id || (requireRunning && !service.IsEnabled && !service.IsRunning))
            {
                return false;
            }

            var route = state.TrainRoutes.FirstOrDefault(route => route.Id == service.TrainRouteId);
            if (route == null || !RouteContainsCities(state, route, first, second))
            {
                return false;
            }

            return service.OrdersByLegIndex.Values
                .SelectMany(orders => orders.Values)
                .Any(order => resource == ResourceType.Passengers
                    ? order.Order == CarriageOrder.UnloadAndLoad
                    : string.Equals(order.LoadType?.ToString(), resource.ToString(),
                        StringComparison.OrdinalIgnoreCase));
        });

    /// <summary>
    /// Holds when any service of the company has an UnloadAndLoad order for any carriage, whatever
    /// the carriage kind.
    /// </summary>
    private static bool HasPassengerOrders(GameState state, Company company) =>
        state.TrainServices.Where(service => service.CompanyId == company.Id)
            .SelectMany(service => service.OrdersByLegIndex.Values)
            .SelectMany(orders => orders.Values)
            .Any(order => order.Order == CarriageOrder.UnloadAndLoad);

    /// <summary>
    /// Returns the text to show when a start is refused, or null when the start may go ahead.
    /// </summary>
    public static string? GetServiceStartBlockReason(GameState state, TrainService service)
    {
        // Only the "factory-inputs" stage of the "industrial-web-tutorial" scenario blocks service
        // starts; every other scenario or stage returns null, meaning the start is allowed.
        if (!string.Equals(state.ScenarioId, "industrial-web-tutorial", StringComparison.OrdinalIgnoreCase) ||
            state.ScenarioScript is not { } scenario ||
            state.ScenarioScriptProgress.StageIndex < 0 ||
            state.ScenarioScriptProgress.StageIndex >= scenario.Stages.Count ||
            !string.Equals(
                scenario.Stages[state.ScenarioScriptProgress.StageIndex].Id,
                "factory-inputs",
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var company = state.Companies.FirstOrDefault(candidate => candidate.Id == service.CompanyId);
        var route = state.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
        // Services whose route has no stop at the foundry, or whose company or route is missing,
        // are never blocked.
        if (company is null || route is null || !RouteContainsFactory(state, route, "Meridian Foundry"))
        {
            return null;
        }
        // Passing service.Id limits the check to this one service, so a correctly configured
        // sibling service cannot unblock a misconfigured one.
        return HasConfiguredFactorySupplyService(
                state, company, "Meridian Foundry", service.Id)
            ? null
            : "Before starting the foundry supply train, load two Coal carriages and one Steel carriage at the warehouse, then set every freight carriage at Meridian Foundry to Unload. Do not load Products there; a later export train will take them to Seabourne Port.";
    }

    /// <summary>
    /// Looks for a company service whose route stops at an owned warehouse and at the factory.
    /// Every freight carriage must unload at the factory, and the warehouse loads must cover the
    /// factory's inputs. requiredServiceId narrows the search to that one service.
    /// </summary>
    private static bool HasConfiguredFactorySupplyService(
        GameState state,
        Company company,
        string factoryName,
        Guid? requiredServiceId = null)
    {
        var factory = FindFactory(state, factoryName);
        if (factory is null)
        {
            return false;
        }

        // A company with no warehouses gets an empty set here, so every service is skipped and the
        // result is false.
        var ownedWarehouseIds = state.Warehouses
            .Where(warehouse => warehouse.CompanyId == company.Id)
            .Select(warehouse => warehouse.Id)
            .ToHashSet();

        foreach (var service in state.TrainServices.Where(candidate =>
            candidate.CompanyId == company.Id &&
            (requiredServiceId is null || candidate.Id == requiredServiceId)))
        {
            var route = state.TrainRoutes.FirstOrDefault(
                candidate => candidate.Id == service.TrainRouteId);
            var train = state.CompanyTrains.FirstOrDefault(
                candidate => candidate.Id == service.CompanyTrainId);
            if (route is null || train is null)
            {
                continue;
            }

            var warehouseStopIndexes = route.Stops
                .Select((stop, index) => (Stop: stop, Index: index))
                .Where(item => item.Stop.WarehouseId is { } warehouseId &&
                               ownedWarehouseIds.Contains(warehouseId))
                .Select(item => item.Index)
                .ToHashSet();
            var factoryStopIndexes = route.Stops
                .Select((stop, index) => (Stop: stop, Index: index))
                .Where(item => StopMatchesFactory(item.Stop, factory))
                .Select(item => item.Index)
                .ToHashSet();
            if (warehouseStopIndexes.Count == 0 || factoryStopIndexes.Count == 0)
            {
                continue;
            }

            // When legs share a carriage, the last order seen wins.
            var warehouseOrders = route.Legs
                .Select((leg, index) => (Leg: leg, Index: index))
                .Where(item => warehouseStopIndexes.Contains(item.Leg.FromStopIndex))
                .Select(item => item.Index)
                .SelectMany(index => service.OrdersByLegIndex.ContainsKey(index)
                    ? service.OrdersByLegIndex[index]
                    : [])
                .GroupBy(pair => pair.Key)
                .ToDictionary(group => group.Key, group => group.Last().Value);
            var factoryOrders = route.Legs
                .Select((leg, index) => (Leg: leg, Index: index))
                .Where(item => factoryStopIndexes.Contains(item.Leg.FromStopIndex))
                .Select(item => item.Index)
                .SelectMany(index => service.OrdersByLegIndex.ContainsKey(index)
                    ? service.OrdersByLegIndex[index]
                    : [])
                .GroupBy(pair => pair.Key)
                .ToDictionary(group => group.Key, group => group.Last().Value);

            // Only freight carriages are checked at the factory and counted at the warehouse.
            // Passenger and mail carriages on the train are ignored.
            var freightCarriageIds = train.Carriages
                .Where(carriage => carriage.Kind == CarriageKind.Freight)
                .Select(carriage => carriage.Id)
                .ToHashSet();
            // Every freight carriage must unload at the factory; a train with no freight carriages
            // never qualifies.
            if (freightCarriageIds.Count == 0 ||
                !freightCarriageIds.All(carriageId => factoryOrders.TryGetValue(
                    carriageId,
                    out var order) && order.Order == CarriageOrder.Unload))
            {
                continue;
            }

            // Example: with Coal as primary input and Steel as secondary, warehouse loads of Coal,
            // Coal and Steel pass, while Coal, Steel and Steel fail for having only one primary
            // load.
            var incomingOrders = warehouseOrders
                .Where(pair => freightCarriageIds.Contains(pair.Key))
                .Select(pair => pair.Value)
                .Where(order => order.Order is CarriageOrder.Load or CarriageOrder.UnloadAndLoad)
                .ToList();
            // At least two primary-input loads and one secondary-input load are required at the
            // warehouse, and no carriage may load Products there.
            if (incomingOrders.Count(order => order.LoadType?.ToString() ==
                    factory.PrimaryInput.ToString()) >= 2 &&
                incomingOrders.Count(order => order.LoadType?.ToString() ==
                    factory.SecondaryInput.ToString()) >= 1 &&
                incomingOrders.All(order => order.LoadType.GetValueOrDefault() !=
                    CarriageLoadType.Products))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns false when no factory has this name. Otherwise a stop matches by factory id, or by
    /// location when it has no factory id.
    /// </summary>
    private static bool RouteContainsFactory(GameState state, TrainRoute route, string factoryName)
    {
        var factory = FindFactory(state, factoryName);
        return factory is not null && route.Stops.Any(stop => StopMatchesFactory(stop, factory));
    }

    /// <summary>
    /// Stops without a factory id match by location instead.
    /// </summary>
    private static bool StopMatchesFactory(TrainScheduleStop stop, Factory factory) =>
        stop.FactoryId == factory.Id || (stop.FactoryId is null && stop.Location == factory.Location);

    /// <summary>
    /// Checks both endpoints of every edge the company owns against the target location. A distance
    /// below zero acts as 0, so an endpoint must sit on the location itself.
    /// </summary>
    private static bool HasCompletedTrackNearCity(GameState state, Company company,
        string cityName, int distance)
    {
        var city = state.World.Cities.FirstOrDefault(candidate => candidate.Name == cityName);
        // The name is tried as a city first, then as a factory.
        var location = city?.Location ??
                       state.World.Factories.FirstOrDefault(candidate => candidate.Name == cityName)?.Location;
        if (location is null)
        {
            return false;
        }

        return state.World.Edges
            .Where(edge => edge.OwnerCompanyId == company.Id)
            .SelectMany(edge => new[] { edge.A, edge.B })
            .Any(coordinate => HexDistance(coordinate, location.Value) <= Math.Max(0, distance));
    }

    private static int HexDistance(HexCoordinate left, HexCoordinate right)
    {
        var deltaQ = left.Q - right.Q;
        var deltaR = left.R - right.R;
        // Axial hex distance: from (0,0) to (2,-1) gives max(2, 1, 1) = 2.
        return Math.Max(Math.Abs(deltaQ), Math.Max(Math.Abs(deltaR), Math.Abs(deltaQ + deltaR)));
    }

    /// <summary>
    /// A selector bound in Entities becomes its company id in "N" format, 32 hex digits without
    /// hyphens. Unbound subjects are used as given.
    /// </summary>
    private static string ResolveSignalSubject(GameState state, string subject) =>
        state.ScenarioScriptProgress.Entities.TryGetValue(subject, out var id)
            ? id.ToString("N")
            : subject;

    /// <summary>
    /// Example: "arrived" with subject "Ashford" gives "arrived:Ashford", and a blank subject
    /// leaves just "arrived".
    /// </summary>
    private static string SignalKey(string signal, string subject) =>
        string.IsNullOrWhiteSpace(subject) ? signal : signal + ":" + subject;
}
