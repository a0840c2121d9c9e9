/*
 * Collects, for each AI player in each simulation, what happened during the year: commands,
 * strategic decisions, contract and ownership assessments, recovery attempts and sampled train
 * loads. At year end it sets these counts against a measure of the player's presided companies
 * taken at the previous capture. From that it builds a snapshot with deltas, five sub-scores
 * adding up to at most 100, and a list of flags, and it can write the snapshot as a CSV row. Each
 * record is created lazily with a baseline measure, kept in a static concurrent dictionary, and
 * locked by the Record methods and CaptureYearEnd. CaptureYearEnd must run after the year's
 * records, since it resets them for the next year.
 */
using System.Collections.Concurrent;
using System.Globalization;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;

namespace ValteBex.Ai;

/// <summary>
/// Records what each AI player did and assessed during the year and turns it into an
/// <see cref="AiStrategicEngagementSnapshot"/> at year end. Like AiDirector's planning state, the
/// records are static and keyed by simulation and player, so ClearSimulation must run when a game
/// ends or restarts. Company records are credited to the company's president at the moment of the
/// call; records for a company without a president are dropped.
/// </summary>
public static class AiStrategicEngagement
{
    /// <summary>
    /// One record per simulation and player. The concurrent dictionary only makes finding and
    /// adding records thread-safe; the counters inside a record are guarded by locking that record.
    /// </summary>
    private static readonly ConcurrentDictionary<(int SimulationId, Guid PlayerId), PlayerEngagement> Engagements = new();

    /// <summary>
    /// Command properties that name the acting player, tried in this order before falling back to
    /// the president of the command's CompanyId.
    /// </summary>
    private static readonly string[] ActorPropertyNames = ["PlayerId", "OwnerId", "PresidentId", "FounderId"];

    /// <summary>
    /// Removes every record whose key carries this simulation's id and leaves other simulations
    /// alone. A player recorded afterwards starts over from a new baseline taken at that moment.
    /// </summary>
    public static void ClearSimulation(Simulation simulation)
    {
        var simulationId = AiDirector.GetSimulationId(simulation);
        // The filter matches on the simulation id alone, so all players of the simulation are
        // removed together.
        foreach (var key in Engagements.Keys.Where(key => key.SimulationId == simulationId))
            Engagements.TryRemove(key, out _);
    }

    /// <summary>
    /// Starts a fresh record for the player: year-end deltas and "years since" counts are measured
    /// from the state at this moment, and anything recorded earlier is dropped.
    /// </summary>
    public static void CaptureBaseline(Simulation simulation, Player player)
        => Engagements[(AiDirector.GetSimulationId(simulation), player.Id)] = new PlayerEngagement(Measure(simulation.State, player));

    /// <summary>
    /// Counts one decision turn and samples the load of the player's trains, so the year-end load
    /// figures are averages over the turns taken.
    /// </summary>
    public static void RecordDecisionTurn(Simulation simulation, Player player)
    {
        // Get returns null for a player the state does not contain. For a known player without a
        // record, it first creates one with a baseline measured now.
        if (Get(simulation, player.Id) is not { } engagement)
            return;
        lock (engagement)
        {
            // Every recording call except a successful command clears the pending category. Only a
            // RecordAction arriving straight after the command can therefore be merged with it,
            // never one from a later turn.
            engagement.PendingCommandCategory = null;
            engagement.DecisionTurns++;
            // The sample covers the companies the player presides over at this moment. After a
            // company is gained or lost, later samples cover a different set of trains.
            engagement.Loads.Add(simulation.State, GetPresidentCompanyIds(simulation.State, player.Id));
        }
    }

    /// <summary>
    /// A successful command counts as an action in the category of its type; a rejected one counts
    /// as a failed action. The acting player is read from the command.
    /// </summary>
    public static void RecordCommand(Simulation simulation, ICommand command, bool succeeded)
    {
        // The actor is found by reflection, first from ActorPropertyNames and then from the
        // president of CompanyId. A command that names neither, or names a company without a
        // president, is not recorded at all.
        if (GetCommandPlayerId(simulation.State, command) is not Guid playerId)
            return;

        // The lookup uses the id read from the command, so a command acting on another player's
        // company is credited to whoever was found there.
        if (Get(simulation, playerId) is not { } engagement)
            return;
        lock (engagement)
        {
            engagement.PendingCommandCategory = null;
            // A rejected command adds no category count and leaves the pending category empty, so
            // a RecordAction after it counts as a new action.
            if (!succeeded)
            {
                engagement.FailedActions++;
                return;
            }

            // The category comes from the command's runtime type. Types not listed in
            // GetCommandCategory fall into Service.
            var category = GetCommandCategory(command);
            engagement.CountAction(category);
            // Example: a successful BuildTrackRouteCommand gives one Network action and leaves
            // Network pending. If RecordAction(Network) follows, SuccessfulActions stays at 1 and
            // one meaningful decision is added. If RecordAction(Fleet) follows instead,
            // SuccessfulActions becomes 2.
            engagement.PendingCommandCategory = category;
        }
    }

    /// <summary>
    /// Records a strategic decision of the player. Straight after a successful command of the same
    /// category, the call marks that command as the decision instead of counting a second action.
    /// </summary>
    public static void RecordAction(Simulation simulation, Guid playerId, AiStrategicActionCategory category)
    {
        if (Get(simulation, playerId) is not { } engagement)
            return;
        lock (engagement)
        {
            // The pending category is only skipped when it equals this category; null never
            // matches a category value. In both cases the pending marker is cleared afterwards.
            if (engagement.PendingCommandCategory != category)
                engagement.CountAction(category);
            engagement.PendingCommandCategory = null;
            // Every RecordAction counts as a meaningful decision. It is keyed by the lower-cased
            // enum name, so Network becomes "network".
            engagement.CountMeaningfulDecision(category.ToString().ToLowerInvariant());
        }
    }

    /// <summary>
    /// Credits the action to the company's current president. A company that is unknown or has no
    /// president records nothing.
    /// </summary>
    public static void RecordCompanyAction(Simulation simulation, Guid companyId, AiStrategicActionCategory category)
    {
        // GetPresidentId returns null both for an unknown company and for one without a president.
        if (GetPresidentId(simulation.State, companyId) is Guid playerId)
            RecordAction(simulation, playerId, category);
    }

    /// <summary>
    /// Records an attempt to get a stalled company going again; a successful one is also a
    /// meaningful decision, a failed one is counted under its reason.
    /// </summary>
    public static void RecordCompanyRecoveryAttempt(Simulation simulation, Guid companyId, string reason, bool succeeded)
    {
        // As with the other company records, the record is lost when the company has no president
        // at the time of the call.
        if (GetPresidentId(simulation.State, companyId) is not Guid playerId)
            return;

        if (Get(simulation, playerId) is not { } engagement)
            return;
        lock (engagement)
        {
            // The attempt counter grows on every call, so SuccessfulRecoveries never exceeds
            // RecoveryAttempts within a year. The resilience score relies on this.
            engagement.PendingCommandCategory = null;
            engagement.RecoveryAttempts++;
            if (succeeded)
            {
                engagement.SuccessfulRecoveries++;
                // The reason becomes part of the decision key, so "recovery_" plus each distinct
                // reason is a separate entry in MeaningfulDecisionsByType.
                engagement.CountMeaningfulDecision("recovery_" + reason);
            }
            else
            {
                // A failed recovery is not a meaningful decision; it only adds to the count for
                // its reason string, which is compared ordinally.
                Increment(engagement.RecoveryFailuresByReason, reason);
            }
        }
    }

    /// <summary>
    /// Contracts are counted once each per year: offered marks the contract as considered,
    /// availableToCompany as an actionable opportunity, secured as pursued. A reason marks it as
    /// rejected for that reason; the latest reason of the year counts, and a contract pursued in
    /// the same year is not a rejection.
    /// </summary>
    public static void RecordContractAssessment(
        Simulation simulation,
        Guid companyId,
        int offered,
        int availableToCompany,
        int secured,
        string? reason,
        Guid contractId)
    {
        if (GetPresidentId(simulation.State, companyId) is not Guid playerId)
            return;

        if (Get(simulation, playerId) is not { } engagement)
            return;
        lock (engagement)
        {
            engagement.PendingCommandCategory = null;
            // The counts act only as yes/no markers, and their size is never added. Because the
            // ids go into sets, repeated reports of one contract in a year still count once.
            if (offered > 0)
                engagement.ContractsConsidered.Add(contractId);
            if (availableToCompany > 0)
                engagement.ContractsActionable.Add(contractId);
            // HashSet.Add returns false for an id already pursued this year, so the
            // "contract_pursued" decision is counted once per contract per year.
            if (secured > 0 && engagement.ContractsPursued.Add(contractId))
                engagement.CountMeaningfulDecision("contract_pursued");
            // A later reason overwrites an earlier one. Rejections of contracts that were also
            // pursued this year are filtered out at year end, not here.
            if (reason is not null)
                engagement.ContractRejections[contractId] = reason;
        }
    }

    /// <summary>
    /// One call per step of the ownership checks: a takeover threat to a presided company, units
    /// bought to defend it, a company targeted or attempted for presidency recovery, a recovered
    /// presidency, and the reason a step failed. A failure for a company whose threat was detected
    /// this turn leaves that threat unresolved.
    /// </summary>
    public static void RecordOwnershipAssessment(
        Simulation simulation,
        Guid playerId,
        Guid? companyId,
        bool takeoverThreatDetected,
        int defensiveUnitsPurchased,
        bool presidencyRecoveryTarget,
        bool presidencyRecoveryAttempt,
        bool presidencyRecovered,
        string? failureReason)
    {
        if (Get(simulation, playerId) is not { } engagement)
            return;
        lock (engagement)
        {
            engagement.PendingCommandCategory = null;
            // The threat counter rises on every call that reports a threat, even for the same
            // company. The set keeps each threatened company id only once.
            if (takeoverThreatDetected)
            {
                engagement.TakeoverThreatsDetected++;
                if (companyId is Guid threatenedId)
                    engagement.ThreatenedCompanies.Add(threatenedId);
            }
            // The purchased units are summed. The "takeover_defence" decision counts once per
            // call, however many units were bought.
            if (defensiveUnitsPurchased > 0)
            {
                engagement.DefensiveSharePurchases += defensiveUnitsPurchased;
                engagement.CountMeaningfulDecision("takeover_defence");
            }
            // A target without a company id is ignored. The attempt counter below needs no
            // company.
            if (presidencyRecoveryTarget && companyId is Guid targetId)
                engagement.PresidencyRecoveryTargets.Add(targetId);
            if (presidencyRecoveryAttempt)
                engagement.PresidencyRecoveryAttempts++;
            if (presidencyRecovered)
            {
                engagement.PresidencyRecoveries++;
                engagement.CountMeaningfulDecision("presidency_recovery");
            }
            // Every failure reason is counted, whether or not a company is named.
            if (failureReason is not null)
            {
                Increment(engagement.OwnershipFailuresByReason, failureReason);
                // Remove succeeds only for a company reported as threatened since the last year
                // reset, and only once. A second failure for the same company therefore does not
                // raise UnresolvedThreats again.
                if (companyId is Guid failedId && engagement.ThreatenedCompanies.Remove(failedId))
                    engagement.UnresolvedThreats++;
            }
        }
    }

    /// <summary>
    /// Builds the year's snapshot from the records and the state, then starts the next year: the
    /// current state becomes the base of the next deltas and the year's records are cleared. A
    /// player without a baseline gets one now, so the first deltas are zero.
    /// </summary>
    public static AiStrategicEngagementSnapshot CaptureYearEnd(Simulation simulation, Player player)
    {
        // When no record exists yet, the baseline is measured from this same state. Previous then
        // equals current, and every delta of this first snapshot is zero.
        var state = simulation.State;
        var engagement = Engagements.GetOrAdd(
            (AiDirector.GetSimulationId(simulation), player.Id),
            _ => new PlayerEngagement(Measure(state, player)));
        lock (engagement)
        {
            // Companies, trains and services are those presided over now, while Previous measured
            // the companies presided over at the last capture. A change of presidency therefore
            // shows up in the deltas.
            var year = state.CurrentYear;
            var previous = engagement.Previous;
            var current = Measure(state, player);
            // The list is kept because Presidencies, Treasury, AnnualNetRevenue,
            // DistressedCompanies and the "no_presidency" status are all read from it.
            var companies = state.Companies.Where(company => company.PresidentId == player.Id).ToList();
            var companyIds = companies.Select(company => company.Id).ToHashSet();
            var trains = state.CompanyTrains.Where(train => companyIds.Contains(train.CompanyId)).ToList();
            var services = state.TrainServices.Where(service => companyIds.Contains(service.CompanyId)).ToList();
            var activeServices = services.Where(service => service.IsEnabled || service.IsRunning).ToList();

            // Revenue is the growth of each service's lifetime revenue since the last capture, so
            // a retired service does not pull the total down.
            decimal RevenueGain(TrainService service) => service.LifetimeRevenue - previous.ServiceRevenue.GetValueOrDefault(service.Id);
            // Example: a service with lifetime revenue 1500 that stood at 1000 at the last capture
            // adds 500. A service absent from Previous adds its whole lifetime revenue. A service
            // gone from the state is simply not summed.
            var revenueDelta = services.Sum(RevenueGain);
            // Only enabled or running services are judged here, but revenueDelta above sums every
            // presided service.
            var revenueGenerating = activeServices.Count(service => RevenueGain(service) > 0m);
            // An active service that earned nothing still counts as productive if its last
            // delivery year is at or after the previous measure's year. Whatever is left over
            // counts as a zero-revenue service in the snapshot.
            var productiveNonRevenue = activeServices.Count(service => RevenueGain(service) <= 0m && service.LastDeliveryYear >= previous.Year);

            var problemTrains = trains.Where(IsProblemTrain).ToList();
            // The dictionary is rebuilt from the current problem trains only. A train that
            // recovers drops out and starts from 1 if it fails again; one with a problem at three
            // captures in a row reaches 3.
            engagement.ProblemTrainYears = problemTrains.ToDictionary(
                train => train.Id,
                train => engagement.ProblemTrainYears.GetValueOrDefault(train.Id) + 1);
            // A train can be both idle and a problem train. ScoreOperations caps their sum at the
            // train count for this reason.
            var idleTrains = trains.Where(train => !train.AssignedServiceId.HasValue || train.RunState == TrainRunState.Idle).ToList();

            // A player without a decision turn this year is sampled once now.
            var loads = engagement.Loads;
            // Without a sample, every load average and load factor would be 0. This gives a player
            // who never had a decision turn one reading taken at year end.
            if (loads.Samples == 0)
                loads.Add(state, companyIds);

            // Network growth is noted when owned track edges increased, or when any Network action
            // was counted this year even if it added no edge. In the second case ScoreDevelopment
            // gives 3 points instead of 6.
            var networkActions = engagement.ActionsByCategory.GetValueOrDefault(AiStrategicActionCategory.Network);
            if (current.TrackEdges > previous.TrackEdges || networkActions > 0)
                engagement.LastNetworkExpansionYear = year;
            // Service expansion is noted only when the number of active services rose. Growth in
            // trains alone does not move this year.
            if (current.ActiveServices > previous.ActiveServices)
                engagement.LastServiceExpansionYear = year;
            // A year with no meaningful decision adds one to the streak, and any such decision
            // resets it to 0.
            if (engagement.MeaningfulDecisions > 0)
            {
                engagement.LastMeaningfulDecisionYear = year;
                engagement.ConsecutiveYearsWithoutMeaningfulDecision = 0;
            }
            else
            {
                engagement.ConsecutiveYearsWithoutMeaningfulDecision++;
            }
            // SuccessfulActions includes actions added by RecordAction, so a year with only
            // strategic decisions still counts as active.
            engagement.ConsecutiveInactiveYears = engagement.SuccessfulActions == 0
                ? engagement.ConsecutiveInactiveYears + 1
                : 0;

            // The union counts a pursued contract as an opportunity even if it was never reported
            // as actionable, and a contract that is both counts once.
            var contractOpportunities = engagement.ContractsActionable.Union(engagement.ContractsPursued).Count();
            var strategicOpportunities = contractOpportunities
                + engagement.TakeoverThreatsDetected
                + engagement.PresidencyRecoveryAttempts
                + engagement.RecoveryAttempts;
            // Example: 3 actionable contracts with 1 pursued, and 2 threats with 1 unresolved,
            // give 5 opportunities and 2 resolved, so 40.0 percent. The resolved count can exceed
            // the opportunities, for instance when recoveries outnumber attempts; Share later
            // clamps the ratio to 1.
            var resolvedOpportunities = engagement.ContractsPursued.Count
                + Math.Max(0, engagement.TakeoverThreatsDetected - engagement.UnresolvedThreats)
                + engagement.PresidencyRecoveries
                + engagement.SuccessfulRecoveries;
            // The latest reason per contract is kept, and pairs for contracts pursued in the same
            // year are dropped before counting and grouping.
            var contractRejections = engagement.ContractRejections
                .Where(pair => !engagement.ContractsPursued.Contains(pair.Key))
                .ToList();
            // The ratio in the snapshot divides treasury by this sum only when the sum is
            // positive, and is 0 otherwise. A player without revenue therefore never appears to
            // hoard cash.
            var annualNetRevenue = companies.Sum(company => company.PreviousYearOperatingRevenue);
            var treasury = companies.Sum(company => company.Treasury);

            // Before any meaningful decision, the years since one are counted from BaselineYear.
            // CompetitiveStatus checks bankruptcy first; a player without presidencies who never
            // founded a company still counts as "active". The load averages divide the year's
            // totals by the number of samples.
            var snapshot = new AiStrategicEngagementSnapshot
            {
                PlayerId = player.Id,
                PlayerName = player.Name,
                Year = year,
                DecisionTurns = engagement.DecisionTurns,
                SuccessfulActions = engagement.SuccessfulActions,
                FailedActions = engagement.FailedActions,
                MeaningfulDecisions = engagement.MeaningfulDecisions,
                StrategicOpportunities = strategicOpportunities,
                RecoveryAttempts = engagement.RecoveryAttempts,
                SuccessfulRecoveries = engagement.SuccessfulRecoveries,
                YearsSinceMeaningfulDecision = year - (engagement.LastMeaningfulDecisionYear ?? engagement.BaselineYear),
                ConsecutiveYearsWithoutMeaningfulDecision = engagement.ConsecutiveYearsWithoutMeaningfulDecision,
                OpportunityResolutionPercent = Percent(resolvedOpportunities, strategicOpportunities),
                MeaningfulDecisionsByType = new Dictionary<string, int>(engagement.MeaningfulDecisionsByType),
                RecoveryFailuresByReason = new Dictionary<string, int>(engagement.RecoveryFailuresByReason),
                ActionsByCategory = new Dictionary<AiStrategicActionCategory, int>(engagement.ActionsByCategory),
                Presidencies = companies.Count,
                PlayerCash = player.Cash,
                PlayerDebt = player.OutstandingLoanBalance,
                NetWorth = current.NetWorth,
                NetWorthDelta = current.NetWorth - previous.NetWorth,
                Treasury = treasury,
                AnnualNetRevenue = annualNetRevenue,
                LifetimeServiceRevenueDelta = revenueDelta,
                TrackEdges = current.TrackEdges,
                TrackEdgesDelta = current.TrackEdges - previous.TrackEdges,
                Routes = current.Routes,
                RoutesDelta = current.Routes - previous.Routes,
                Trains = current.Trains,
                TrainsDelta = current.Trains - previous.Trains,
                ActiveServices = current.ActiveServices,
                ActiveServicesDelta = current.ActiveServices - previous.ActiveServices,
                ProblemTrains = problemTrains.Count,
                IdleTrains = idleTrains.Count,
                LoadedUnits = loads.Average(loads.Loaded),
                TotalCapacity = loads.Average(loads.Capacity),
                LoadFactorPercent = Percent(loads.Loaded, loads.Capacity),
                ActiveLoadedUnits = loads.Average(loads.ActiveLoaded),
                ActiveCapacity = loads.Average(loads.ActiveCapacity),
                ActiveLoadFactorPercent = Percent(loads.ActiveLoaded, loads.ActiveCapacity),
                PassengerLoadedUnits = loads.Average(loads.PassengerLoaded),
                PassengerCapacity = loads.Average(loads.PassengerCapacity),
                PassengerLoadFactorPercent = Percent(loads.PassengerLoaded, loads.PassengerCapacity),
                FreightLoadedUnits = loads.Average(loads.FreightLoaded),
                FreightCapacity = loads.Average(loads.FreightCapacity),
                FreightLoadFactorPercent = Percent(loads.FreightLoaded, loads.FreightCapacity),
                Deliveries = current.Deliveries,
                DeliveriesDelta = current.Deliveries - previous.Deliveries,
                ContractsCompleted = current.ContractsCompleted,
                ContractsCompletedDelta = current.ContractsCompleted - previous.ContractsCompleted,
                ContractProgressDelta = current.ContractProgress - previous.ContractProgress,
                ExternalSharesHeldDelta = current.ExternalSharesHeld - previous.ExternalSharesHeld,
                ConsecutiveInactiveYears = engagement.ConsecutiveInactiveYears,
                TreasuryToAnnualRevenueRatio = annualNetRevenue > 0m ? Math.Round(treasury / annualNetRevenue, 2) : 0m,
                YearsSinceNetworkExpansion = year - engagement.LastNetworkExpansionYear,
                YearsSinceServiceExpansion = year - engagement.LastServiceExpansionYear,
                MaximumProblemTrainYears = engagement.ProblemTrainYears.Values.DefaultIfEmpty(0).Max(),
                IdleCapacity = idleTrains.Sum(train => train.TotalPassengerCapacity + train.TotalCargoCapacity),
                RevenueGeneratingServices = revenueGenerating,
                ProductiveNonRevenueServices = productiveNonRevenue,
                ZeroRevenueServices = activeServices.Count - revenueGenerating - productiveNonRevenue,
                ServiceRevenuePerActiveService = activeServices.Count == 0 ? 0m : Math.Round(revenueDelta / activeServices.Count, 2),
                ContractOffersConsidered = engagement.ContractsConsidered.Count,
                ActionableContractOpportunities = engagement.ContractsActionable.Count,
                ContractOpportunitiesPursued = engagement.ContractsPursued.Count,
                ContractRejections = contractRejections.Count,
                DistressedCompanies = companies.Count(company => company.IsInReceivership || company.IsInsolvent || company.InsolvencyWarningIssued),
                TakeoverThreatsDetected = engagement.TakeoverThreatsDetected,
                DefensiveSharePurchases = engagement.DefensiveSharePurchases,
                PresidencyRecoveryTargets = engagement.PresidencyRecoveryTargets.Count,
                PresidencyRecoveryAttempts = engagement.PresidencyRecoveryAttempts,
                PresidencyRecoveries = engagement.PresidencyRecoveries,
                CompetitiveStatus = player.IsBankrupt ? "bankrupt"
                    : companies.Count == 0 && player.HasFoundedCompany ? "no_presidency"
                    : "active",
                OwnershipFailuresByReason = new Dictionary<string, int>(engagement.OwnershipFailuresByReason),
                ContractRejectionsByReason = contractRejections
                    .GroupBy(pair => pair.Value, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal)
            };

            // The sub-scores read only the snapshot built above and the loan-arrears flag, so they
            // can be computed in any order. Their maxima are 25, 25, 20, 15 and 15, which add up
            // to 100.
            var agency = ScoreAgency(snapshot);
            var operations = ScoreOperations(snapshot);
            var development = ScoreDevelopment(snapshot);
            var competition = ScoreCompetition(snapshot);
            var resilience = ScoreResilience(snapshot, player.HasLoanArrears);
            // A record's with-expression makes a copy carrying the scores and flags. Flags
            // receives UnresolvedThreats from the record because the snapshot has no such field.
            snapshot = snapshot with
            {
                Score = agency + operations + development + competition + resilience,
                AgencyScore = agency,
                OperationsScore = operations,
                DevelopmentScore = development,
                CompetitionScore = competition,
                ResilienceScore = resilience,
                Flags = GetFlags(snapshot, player.HasLoanArrears, engagement.UnresolvedThreats)
            };

            // This has to come after the snapshot, which reads the counters that StartNextYear
            // clears. The snapshot's dictionaries were built as new copies, so clearing the record
            // leaves them intact.
            engagement.StartNextYear(current);
            return snapshot;
        }
    }

    /// <summary>
    /// Built from the same column array as ToCsvRow, so the headers and values always line up.
    /// </summary>
    public static string CsvHeader => string.Join(",", CsvColumns.Select(column => column.Header));

    /// <summary>
    /// One line per player and year, in CsvHeader's column order. Numbers use the invariant
    /// culture; the per-key summaries keep their own formats and are quoted where they hold commas.
    /// </summary>
    public static string ToCsvRow(GameState state, Player player, AiStrategicEngagementSnapshot engagement)
        => string.Join(",", CsvColumns.Select(column => FormatCsvValue(column.Value(state, player, engagement))));

    /// <summary>
    /// Each entry pairs a header with the getter for its value. Adding, removing or moving a column
    /// here changes both the header and every row.
    /// </summary>
    private static readonly (string Header, Func<GameState, Player, AiStrategicEngagementSnapshot, object?> Value)[] CsvColumns =
    [
        ("scenario", (state, _, _) => state.ScenarioId),
        ("year", (_, _, e) => e.Year),
        ("player_id", (_, _, e) => e.PlayerId),
        ("player", (_, _, e) => e.PlayerName),
        ("difficulty", (_, player, _) => player.AiDifficulty),
        ("personality", (_, player, _) => player.AiPersonality),
        ("competitive_status", (_, _, e) => e.CompetitiveStatus),
        ("eligible", (_, _, e) => e.EngagementEligible),
        ("score", (_, _, e) => e.Score),
        ("agency_score", (_, _, e) => e.AgencyScore),
        ("operations_score", (_, _, e) => e.OperationsScore),
        ("development_score", (_, _, e) => e.DevelopmentScore),
        ("competition_score", (_, _, e) => e.CompetitionScore),
        ("resilience_score", (_, _, e) => e.ResilienceScore),
        ("decision_turns", (_, _, e) => e.DecisionTurns),
        ("successful_actions", (_, _, e) => e.SuccessfulActions),
        ("failed_actions", (_, _, e) => e.FailedActions),
        ("meaningful_decisions", (_, _, e) => e.MeaningfulDecisions),
        ("strategic_opportunities", (_, _, e) => e.StrategicOpportunities),
        ("opportunity_resolution_percent", (_, _, e) => e.OpportunityResolutionPercent),
        ("recovery_attempts", (_, _, e) => e.RecoveryAttempts),
        ("successful_recoveries", (_, _, e) => e.SuccessfulRecoveries),
        ("years_since_meaningful_decision", (_, _, e) => e.YearsSinceMeaningfulDecision),
        ("consecutive_years_without_meaningful_decision", (_, _, e) => e.ConsecutiveYearsWithoutMeaningfulDecision),
        ("presidencies", (_, _, e) => e.Presidencies),
        ("player_cash", (_, _, e) => e.PlayerCash),
        ("player_debt", (_, _, e) => e.PlayerDebt),
        ("net_worth", (_, _, e) => e.NetWorth),
        ("net_worth_delta", (_, _, e) => e.NetWorthDelta),
        ("treasury", (_, _, e) => e.Treasury),
        ("annual_net_revenue", (_, _, e) => e.AnnualNetRevenue),
        ("lifetime_service_revenue_delta", (_, _, e) => e.LifetimeServiceRevenueDelta),
        ("track_edges", (_, _, e) => e.TrackEdges),
        ("track_edges_delta", (_, _, e) => e.TrackEdgesDelta),
        ("routes", (_, _, e) => e.Routes),
        ("routes_delta", (_, _, e) => e.RoutesDelta),
        ("trains", (_, _, e) => e.Trains),
        ("trains_delta", (_, _, e) => e.TrainsDelta),
        ("active_services", (_, _, e) => e.ActiveServices),
        ("active_services_delta", (_, _, e) => e.ActiveServicesDelta),
        ("problem_trains", (_, _, e) => e.ProblemTrains),
        ("idle_trains", (_, _, e) => e.IdleTrains),
        ("loaded_units", (_, _, e) => e.LoadedUnits),
        ("total_capacity", (_, _, e) => e.TotalCapacity),
        ("load_factor_percent", (_, _, e) => e.LoadFactorPercent),
        ("active_loaded_units", (_, _, e) => e.ActiveLoadedUnits),
        ("active_capacity", (_, _, e) => e.ActiveCapacity),
        ("active_load_factor_percent", (_, _, e) => e.ActiveLoadFactorPercent),
        ("passenger_loaded_units", (_, _, e) => e.PassengerLoadedUnits),
        ("passenger_capacity", (_, _, e) => e.PassengerCapacity),
        ("passenger_load_factor_percent", (_, _, e) => e.PassengerLoadFactorPercent),
        ("freight_loaded_units", (_, _, e) => e.FreightLoadedUnits),
        ("freight_capacity", (_, _, e) => e.FreightCapacity),
        ("freight_load_factor_percent", (_, _, e) => e.FreightLoadFactorPercent),
        ("deliveries", (_, _, e) => e.Deliveries),
        ("deliveries_delta", (_, _, e) => e.DeliveriesDelta),
        ("contracts_completed", (_, _, e) => e.ContractsCompleted),
        ("contracts_completed_delta", (_, _, e) => e.ContractsCompletedDelta),
        ("contract_progress_delta", (_, _, e) => e.ContractProgressDelta),
        ("external_shares_held_delta", (_, _, e) => e.ExternalSharesHeldDelta),
        ("consecutive_inactive_years", (_, _, e) => e.ConsecutiveInactiveYears),
        ("treasury_to_annual_revenue_ratio", (_, _, e) => e.TreasuryToAnnualRevenueRatio),
        ("years_since_network_expansion", (_, _, e) => e.YearsSinceNetworkExpansion),
        ("years_since_service_expansion", (_, _, e) => e.YearsSinceServiceExpansion),
        ("maximum_problem_train_years", (_, _, e) => e.MaximumProblemTrainYears),
        ("idle_capacity", (_, _, e) => e.IdleCapacity),
        ("revenue_generating_services", (_, _, e) => e.RevenueGeneratingServices),
        ("productive_non_revenue_services", (_, _, e) => e.ProductiveNonRevenueServices),
        ("zero_revenue_services", (_, _, e) => e.ZeroRevenueServices),
        ("service_revenue_per_active_service", (_, _, e) => e.ServiceRevenuePerActiveService),
        ("contract_offers_considered", (_, _, e) => e.ContractOffersConsidered),
        ("actionable_contract_opportunities", (_, _, e) => e.ActionableContractOpportunities),
        ("contract_opportunities_pursued", (_, _, e) => e.ContractOpportunitiesPursued),
        ("contract_rejections", (_, _, e) => e.ContractRejections),
        ("distressed_companies", (_, _, e) => e.DistressedCompanies),
        ("takeover_threats_detected", (_, _, e) => e.TakeoverThreatsDetected),
        ("defensive_share_purchases", (_, _, e) => e.DefensiveSharePurchases),
        ("presidency_recovery_targets", (_, _, e) => e.PresidencyRecoveryTargets),
        ("presidency_recovery_attempts", (_, _, e) => e.PresidencyRecoveryAttempts),
        ("presidency_recoveries", (_, _, e) => e.PresidencyRecoveries),
        ("actions", (_, _, e) => e.ActionSummary),
        ("meaningful_decisions_by_type", (_, _, e) => e.MeaningfulDecisionSummary),
        ("contract_rejection_reasons", (_, _, e) => e.ContractRejectionSummary),
        ("recovery_failure_reasons", (_, _, e) => e.RecoveryFailureSummary),
        ("ownership_failure_reasons", (_, _, e) => e.OwnershipFailureSummary),
        ("flags", (_, _, e) => e.Flags.Count == 0 ? "none" : string.Join("|", e.Flags))
    ];

    /// <summary>
    /// Enums, Guids and numbers go through IFormattable with the invariant culture, so decimals
    /// always use a dot.
    /// </summary>
    private static string FormatCsvValue(object? value)
    {
        // Booleans are written in lower case, because bool.ToString would give "True" or "False".
        var text = value switch
        {
            null => "",
            bool flag => flag ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? ""
        };
        // Fields holding a separator, quote or line break are quoted, with quotes doubled.
        return text.IndexOfAny([',', '"', '\n', '\r']) < 0
            ? text
            : "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Agency, out of 25: meaningful decisions (2 each, up to 10), the share of commands and
    /// actions that went through (5), the number of action categories used (up to 5), and the share
    /// of strategic opportunities resolved (5, full when none arose). No decision turn scores 0.
    /// </summary>
    private static int ScoreAgency(AiStrategicEngagementSnapshot engagement)
    {
        // A player with no decision turns scores 0 in agency, whatever commands or decisions were
        // recorded for them.
        if (engagement.DecisionTurns == 0)
            return 0;

        // Example: 3 meaningful decisions give 6; 4 successes out of 5 attempts give Share(5, 4,
        // 5) = 4; 2 categories used give 2; a resolution of 40 percent gives 2; the total is 14.
        // Share rounds half away from zero, so 2.5 becomes 3, and it gives 0 when there were no
        // attempts.
        var attempts = engagement.SuccessfulActions + engagement.FailedActions;
        return Math.Min(10, engagement.MeaningfulDecisions * 2)
            + Share(5, engagement.SuccessfulActions, attempts)
            + Math.Min(5, engagement.ActionsByCategory.Count(pair => pair.Value > 0))
            + (engagement.StrategicOpportunities == 0 ? 5 : Share(5, engagement.OpportunityResolutionPercent, 100m));
    }

    /// <summary>
    /// Operations, out of 25: active services (2 each, up to 8), the sampled load factor (7), the
    /// share of active services that earn or deliver (5) and the share of trains neither idle nor
    /// reporting a problem (5).
    /// </summary>
    private static int ScoreOperations(AiStrategicEngagementSnapshot engagement)
    {
        // A service counts as earning if its revenue grew this year or it delivered since the
        // previous capture.
        var earningServices = engagement.RevenueGeneratingServices + engagement.ProductiveNonRevenueServices;
        // Example: 5 trains, 1 problem and 2 idle give 3 troubled trains and Share(5, 2, 5) = 2.
        // With 3 active services, a 30 percent load and 2 earning services, the total is 6 + 2 + 3
        // + 2 = 13.
        var troubledTrains = Math.Min(engagement.Trains, engagement.ProblemTrains + engagement.IdleTrains);
        return Math.Min(8, engagement.ActiveServices * 2)
            + Share(7, Math.Min(100m, engagement.LoadFactorPercent), 100m)
            + Share(5, earningServices, engagement.ActiveServices)
            + Share(5, engagement.Trains - troubledTrains, engagement.Trains);
    }

    /// <summary>
    /// Development, out of 20: track grown this year (6, or 3 for building work only), services grown
    /// (6, or 3 when they grew the year before), positive annual net revenue (4) and a rising net
    /// worth (4).
    /// </summary>
    private static int ScoreDevelopment(AiStrategicEngagementSnapshot engagement)
    {
        // Growth in track edges gives 6. Otherwise 3 is given when the network year was set this
        // year, which happens after a Network action without growth, and also in the year the
        // baseline was taken.
        var network = engagement.TrackEdgesDelta > 0 ? 6 : engagement.YearsSinceNetworkExpansion == 0 ? 3 : 0;
        // A rise in active services or in trains gives 6. Otherwise 3 is given when active
        // services last grew this year or the year before, or when the baseline is at most a year
        // old.
        var service = engagement.ActiveServicesDelta > 0 || engagement.TrainsDelta > 0 ? 6
            : engagement.YearsSinceServiceExpansion <= 1 ? 3 : 0;
        return network
            + service
            + (engagement.AnnualNetRevenue > 0m ? 4 : 0)
            + (engagement.NetWorthDelta > 0m ? 4 : 0);
    }

    /// <summary>
    /// Competition, out of 15: contracts (5 for one completed, 3 for progress, 2 for one pursued),
    /// deliveries made (4), share moves (3 for buying outside stakes, defending control or
    /// recovering a presidency) and holding at least one presidency (3).
    /// </summary>
    private static int ScoreCompetition(AiStrategicEngagementSnapshot engagement)
    {
        // Only the first matching case counts: a completed contract gives 5 even if progress or
        // pursuit also happened, and the cases are never added together.
        var contracts = engagement.ContractsCompletedDelta > 0 ? 5
            : engagement.ContractProgressDelta > 0 ? 3
            : engagement.ContractOpportunitiesPursued > 0 ? 2 : 0;
        // Any one of the three share moves earns the full 3 points.
        var ownership = engagement.ExternalSharesHeldDelta > 0
            || engagement.DefensiveSharePurchases > 0
            || engagement.PresidencyRecoveries > 0;
        return contracts
            + (engagement.DeliveriesDelta > 0 ? 4 : 0)
            + (ownership ? 3 : 0)
            + (engagement.Presidencies > 0 ? 3 : 0);
    }

    /// <summary>
    /// Resilience, out of 15: personal debt (4 debt-free, 2 when paying on time), no distressed
    /// presidency (4), the share of recovery attempts that worked (3, full when none were needed)
    /// and company cash (4 when in credit and put to use, 1 when hoarded, 0 when overdrawn).
    /// </summary>
    private static int ScoreResilience(AiStrategicEngagementSnapshot engagement, bool hasLoanArrears)
    {
        // Zero or negative personal debt gives 4. With debt, loan arrears give 0 and on-time
        // payment gives 2.
        var debt = engagement.PlayerDebt <= 0m ? 4 : hasLoanArrears ? 0 : 2;
        // A player with no presidencies gets 0 here, since there is no company to be free of
        // distress.
        var distress = engagement.Presidencies > 0 && engagement.DistressedCompanies == 0 ? 4 : 0;
        // Example: 3 attempts with 2 successes give Share(3, 2, 3) = 2.
        var recovery = engagement.RecoveryAttempts == 0 ? 3 : Share(3, engagement.SuccessfulRecoveries, engagement.RecoveryAttempts);
        // Treasury is the sum over presided companies, so one overdrawn company can be offset by
        // another in credit.
        var capital = engagement.Treasury < 0m ? 0 : IsHoardingCash(engagement) ? 1 : 4;
        return debt + distress + recovery + capital;
    }

    /// <summary>
    /// Each flag is checked on its own and added in a fixed order. GetFlags returns an empty list
    /// when nothing applies, which the CSV writes as "none".
    /// </summary>
    private static IReadOnlyList<string> GetFlags(AiStrategicEngagementSnapshot engagement, bool hasLoanArrears, int unresolvedThreats)
    {
        var flags = new List<string>();
        if (engagement.DecisionTurns == 0)
            flags.Add("no_decision_turns");
        if (engagement.MeaningfulDecisions == 0)
            flags.Add("no_meaningful_decision");
        if (engagement.ConsecutiveInactiveYears > 0)
            flags.Add("inactive");
        if (engagement.FailedActions > engagement.SuccessfulActions)
            flags.Add("mostly_rejected_actions");
        if (engagement.Presidencies > 0 && engagement.ActiveServices == 0)
            flags.Add("no_active_service");
        if (engagement.IdleTrains > 0)
            flags.Add("idle_trains");
        if (engagement.ProblemTrains > 0)
            flags.Add("problem_trains");
        if (engagement.MaximumProblemTrainYears >= 2)
            flags.Add("persistent_train_problem");
        // TotalCapacity is the average sampled capacity. The guard keeps a player without
        // carriages from being flagged because of a 0 percent load factor.
        if (engagement.TotalCapacity > 0 && engagement.LoadFactorPercent < 25m)
            flags.Add("low_load");
        if (engagement.ZeroRevenueServices > 0)
            flags.Add("zero_revenue_services");
        // The stalled flags use three years, while IsHoardingCash uses two, so cash hoarding can
        // be flagged before a stall is.
        if (engagement.YearsSinceNetworkExpansion >= 3)
            flags.Add("stalled_network");
        if (engagement.YearsSinceServiceExpansion >= 3)
            flags.Add("stalled_services");
        if (IsHoardingCash(engagement))
            flags.Add("cash_hoarding");
        if (engagement.DistressedCompanies > 0)
            flags.Add("distressed_company");
        if (hasLoanArrears)
            flags.Add("loan_arrears");
        if (unresolvedThreats > 0)
            flags.Add("unresolved_takeover_threat");
        // Offers that were considered but never pursued raise the flag whatever the rejection
        // reasons were.
        if (engagement.ContractOffersConsidered > 0 && engagement.ContractOpportunitiesPursued == 0)
            flags.Add("no_contract_pursued");
        return flags;
    }

    /// <summary>
    /// More than five years of net revenue in the treasury while neither track nor services grew for
    /// two years.
    /// </summary>
    private static bool IsHoardingCash(AiStrategicEngagementSnapshot engagement)
        => engagement.TreasuryToAnnualRevenueRatio > 5m
            && engagement.YearsSinceNetworkExpansion >= 2
            && engagement.YearsSinceServiceExpansion >= 2;

    /// <summary>
    /// Points in proportion to part/whole, rounded to the nearest point; an empty whole gives 0.
    /// </summary>
    private static int Share(int points, decimal part, decimal whole)
        => whole <= 0m ? 0 : (int)Math.Round(points * Math.Clamp(part / whole, 0m, 1m), MidpointRounding.AwayFromZero);

    /// <summary>
    /// Rounded to one decimal, so 1 of 3 gives 33.3. A zero or negative whole gives 0. Callers
    /// other than the scores may get values above 100.
    /// </summary>
    private static decimal Percent(decimal part, decimal whole)
        => whole <= 0m ? 0m : Math.Round(part * 100m / whole, 1);

    /// <summary>
    /// Any one of the three is enough; a non-blank load warning alone marks the train as a problem
    /// train.
    /// </summary>
    private static bool IsProblemTrain(CompanyTrain train)
        => train.RunState == TrainRunState.Problem
            || !string.IsNullOrWhiteSpace(train.ProblemMessage)
            || !string.IsNullOrWhiteSpace(train.LastLoadWarning);

    /// <summary>
    /// Matched on the runtime type, first matching arm first; each type appears in only one arm.
    /// Every other command type, including ones added later, counts as Service.
    /// </summary>
    private static AiStrategicActionCategory GetCommandCategory(ICommand command)
        => command switch
        {
            TakePlayerLoanCommand or RepayPlayerLoanCommand or FloatCompanyCommand or IssueCompanySharesCommand
                or SellUnitsCommand or BuyBackPublicUnitsCommand => AiStrategicActionCategory.Finance,
            AcquireUnitsCommand or BuyPublicUnitsCommand or FoundCompanyCommand or CommitFactoryInvestmentCommand
                or CommitPersonalFactoryInvestmentCommand or TradeFactorySharesCommand or TradePortSharesCommand
                or ProposeCompanyMergerCommand or VoteCompanyMergerCommand => AiStrategicActionCategory.Investment,
            BuildTrackRouteCommand or ModifyTrackCommand or SurveyTerritoryCommand => AiStrategicActionCategory.Network,
            BuyTrainCommand or BuyUsedTrainCommand or BuildBlueprintTrainCommand or SellTrainCommand
                or SellTrainToMarketCommand or UnlockTrainDesignCommand => AiStrategicActionCategory.Fleet,
            BuildStationCommand or UpgradeStationCommand or BuildWarehouseCommand or UpgradeFactoryCommand
                or SetFactoryOperationsCommand => AiStrategicActionCategory.Infrastructure,
            SecurePrivateContractCommand or AbandonPrivateContractCommand or AcceptRailwayRequestCommand
                or ClaimRailwayRequestRewardCommand => AiStrategicActionCategory.Contract,
            PlaceAuctionBidCommand or BuyNowAuctionLotCommand or ListHeadquartersCargoForAuctionCommand
                or ListTrainForAuctionCommand or ListWarehouseCargoForAuctionCommand or WithdrawAuctionConsignmentCommand
                or BuyOpeningCompanyCommand or SubmitOpeningFinalBidCommand
                or ChooseOpeningCompanyAtReserveCommand => AiStrategicActionCategory.Auction,
            // Routes, services, cargo clearing and operations upgrades.
            _ => AiStrategicActionCategory.Service
        };

    /// <summary>
    /// Reflection runs on every recorded command. An id that does not belong to a known player,
    /// such as a company id held in OwnerId, is skipped and the next property name is tried.
    /// </summary>
    private static Guid? GetCommandPlayerId(GameState state, ICommand command)
    {
        var type = command.GetType();
        foreach (var propertyName in ActorPropertyNames)
        {
            // A missing property gives null through ?. and fails the pattern. A nullable Guid
            // property holding no value also fails it.
            if (type.GetProperty(propertyName)?.GetValue(command) is Guid playerId
                && state.Players.Any(player => player.Id == playerId))
            {
                return playerId;
            }
        }

        // The fallback credits the company's current president and returns null when the company
        // is unknown or has none.
        return type.GetProperty("CompanyId")?.GetValue(command) is Guid companyId
            ? GetPresidentId(state, companyId)
            : null;
    }

    /// <summary>
    /// Returns null both for an unknown company id and for a company with no president.
    /// </summary>
    private static Guid? GetPresidentId(GameState state, Guid companyId)
        => state.Companies.FirstOrDefault(company => company.Id == companyId)?.PresidentId;

    /// <summary>
    /// A set built at the time of the call. LoadTotals.Add and Measure use it for fast lookups by
    /// company id.
    /// </summary>
    private static HashSet<Guid> GetPresidentCompanyIds(GameState state, Guid playerId)
        => state.Companies.Where(company => company.PresidentId == playerId).Select(company => company.Id).ToHashSet();

    /// <summary>
    /// A record arriving before any baseline starts one from the state at that moment. Null for a
    /// player the state does not know.
    /// </summary>
    private static PlayerEngagement? Get(Simulation simulation, Guid playerId)
    {
        // Records for a player the state does not contain are dropped. For a known player, the
        // first record of any kind fixes the baseline at that moment.
        var player = simulation.State.Players.FirstOrDefault(player => player.Id == playerId);
        return player is null
            ? null
            : Engagements.GetOrAdd(
                (AiDirector.GetSimulationId(simulation), playerId),
                _ => new PlayerEngagement(Measure(simulation.State, player)));
    }

    /// <summary>
    /// A key that is absent counts from 0, so the first call stores 1.
    /// </summary>
    private static void Increment(Dictionary<string, int> counts, string key)
        => counts[key] = counts.GetValueOrDefault(key) + 1;

    /// <summary>
    /// The year-to-year totals the deltas are taken from, for the companies the player presides
    /// over at the time of measuring.
    /// </summary>
    private static EngagementMeasure Measure(GameState state, Player player)
    {
        // Every total except net worth and completed contracts is limited to the companies the
        // player presides over now. ExternalSharesHeld counts the player's units in every other
        // company.
        var companyIds = GetPresidentCompanyIds(state, player.Id);
        return new EngagementMeasure(
            state.CurrentYear,
            state.CalculatePlayerNetWorth(player),
            state.World.Edges.Count(edge => edge.OwnerCompanyId is Guid ownerId && companyIds.Contains(ownerId)),
            state.TrainRoutes.Count(route => companyIds.Contains(route.CompanyId)),
            state.CompanyTrains.Count(train => companyIds.Contains(train.CompanyId)),
            companyIds.Sum(state.CountActiveServices),
            state.ScenarioDeliveries.Where(entry => companyIds.Contains(entry.CompanyId)).Sum(entry => entry.Quantity),
            state.CountPlayerCompletedContracts(player.Id),
            state.PublicContracts.Sum(contract => companyIds.Sum(contract.GetProgress)),
            state.EquityPositions
                .Where(position => position.OwnerId == player.Id && !companyIds.Contains(position.CompanyId))
                .Sum(position => position.Units),
            state.TrainServices
                .Where(service => companyIds.Contains(service.CompanyId))
                .GroupBy(service => service.Id)
                .ToDictionary(group => group.Key, group => group.Sum(service => service.LifetimeRevenue)));
    }

    /// <summary>
    /// A fixed set of totals from one moment. CaptureYearEnd subtracts the Previous measure from
    /// the current one field by field, and Year anchors the productive-delivery check.
    /// </summary>
    private sealed record EngagementMeasure(
        int Year,
        decimal NetWorth,
        int TrackEdges,
        int Routes,
        int Trains,
        int ActiveServices,
        int Deliveries,
        int ContractsCompleted,
        int ContractProgress,
        int ExternalSharesHeld,
        IReadOnlyDictionary<Guid, decimal> ServiceRevenue);

    /// <summary>
    /// Running totals of carried units and capacity over the samples taken, split into trains on an
    /// active service, passenger carriages and all other carriages.
    /// </summary>
    private sealed class LoadTotals
    {
        /// <summary>
        /// Running sums over every sample of the year, stored as longs because capacities add up on
        /// every decision turn.
        /// </summary>
        public int Samples { get; private set; }
        public long Loaded { get; private set; }
        public long Capacity { get; private set; }
        public long ActiveLoaded { get; private set; }
        public long ActiveCapacity { get; private set; }
        public long PassengerLoaded { get; private set; }
        public long PassengerCapacity { get; private set; }
        public long FreightLoaded { get; private set; }
        public long FreightCapacity { get; private set; }

        /// <summary>
        /// Each call is one sample of all presided trains. Capacity counts for every carriage,
        /// while a missing or empty load adds 0 units.
        /// </summary>
        public void Add(GameState state, IReadOnlySet<Guid> companyIds)
        {
            var activeServiceIds = state.TrainServices
                .Where(service => companyIds.Contains(service.CompanyId) && (service.IsEnabled || service.IsRunning))
                .Select(service => service.Id)
                .ToHashSet();
            foreach (var train in state.CompanyTrains.Where(train => companyIds.Contains(train.CompanyId)))
            {
                // A train counts as active only when it is assigned to an enabled or running
                // service of these companies.
                var isActive = train.AssignedServiceId is Guid serviceId && activeServiceIds.Contains(serviceId);
                foreach (var carriage in train.Carriages)
                {
                    // Carriages without an entry in the load map count as carrying nothing.
                    var load = train.LoadsByCarriageId.GetValueOrDefault(carriage.Id);
                    var quantity = load is null || load.IsEmpty ? 0 : load.Quantity;
                    Loaded += quantity;
                    Capacity += carriage.Capacity;
                    if (isActive)
                    {
                        ActiveLoaded += quantity;
                        ActiveCapacity += carriage.Capacity;
                    }
                    // Every carriage goes into exactly one of passenger or freight, so those two
                    // totals together equal Loaded and Capacity.
                    if (carriage.Kind == CarriageKind.Passenger)
                    {
                        PassengerLoaded += quantity;
                        PassengerCapacity += carriage.Capacity;
                    }
                    else
                    {
                        FreightLoaded += quantity;
                        FreightCapacity += carriage.Capacity;
                    }
                }
            }
            // The sample count is raised once per call, even when the player has no trains, so an
            // empty fleet still lowers the averages.
            Samples++;
        }

        /// <summary>
        /// Example: 5 loaded units over 2 samples give 2.5, which rounds to 3. Without samples the
        /// result is 0.
        /// </summary>
        public int Average(long total) => Samples == 0 ? 0 : (int)Math.Round((decimal)total / Samples, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// One player's records in one simulation. Callers lock the instance while reading or changing
    /// it, because decision turns and year-end captures may come from different threads.
    /// </summary>
    private sealed class PlayerEngagement(EngagementMeasure baseline)
    {
        /// <summary>
        /// Fixed for the life of the record. It is used for the years since a meaningful decision
        /// until the first one happens.
        /// </summary>
        public int BaselineYear { get; } = baseline.Year;
        /// <summary>
        /// Replaced at each year end by the measure that CaptureYearEnd took, so deltas always
        /// cover one capture interval.
        /// </summary>
        public EngagementMeasure Previous { get; private set; } = baseline;
        /// <summary>
        /// Null until the first year end that saw a meaningful decision.
        /// </summary>
        public int? LastMeaningfulDecisionYear { get; set; }
        public int ConsecutiveYearsWithoutMeaningfulDecision { get; set; }
        public int ConsecutiveInactiveYears { get; set; }
        /// <summary>
        /// Both start at the baseline year, so the years-since counts begin at 0.
        /// </summary>
        public int LastNetworkExpansionYear { get; set; } = baseline.Year;
        public int LastServiceExpansionYear { get; set; } = baseline.Year;
        /// <summary>
        /// Replaced as a whole at each year end rather than cleared, and kept across years so that
        /// problem streaks can grow.
        /// </summary>
        public Dictionary<Guid, int> ProblemTrainYears { get; set; } = [];

        /// <summary>
        /// Holds the category of the last successful command until any other recording call.
        /// </summary>
        public AiStrategicActionCategory? PendingCommandCategory { get; set; }
        public int DecisionTurns { get; set; }
        public int SuccessfulActions { get; private set; }
        public int FailedActions { get; set; }
        public int MeaningfulDecisions { get; private set; }
        public Dictionary<AiStrategicActionCategory, int> ActionsByCategory { get; } = [];
        public Dictionary<string, int> MeaningfulDecisionsByType { get; } = new(StringComparer.Ordinal);
        public int RecoveryAttempts { get; set; }
        public int SuccessfulRecoveries { get; set; }
        public Dictionary<string, int> RecoveryFailuresByReason { get; } = new(StringComparer.Ordinal);
        public HashSet<Guid> ContractsConsidered { get; } = [];
        public HashSet<Guid> ContractsActionable { get; } = [];
        public HashSet<Guid> ContractsPursued { get; } = [];
        public Dictionary<Guid, string> ContractRejections { get; } = [];
        public int TakeoverThreatsDetected { get; set; }
        public int UnresolvedThreats { get; set; }
        public HashSet<Guid> ThreatenedCompanies { get; } = [];
        public int DefensiveSharePurchases { get; set; }
        public HashSet<Guid> PresidencyRecoveryTargets { get; } = [];
        public int PresidencyRecoveryAttempts { get; set; }
        public int PresidencyRecoveries { get; set; }
        public Dictionary<string, int> OwnershipFailuresByReason { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Replaced by a fresh instance each year, so averages only cover the year's samples.
        /// </summary>
        public LoadTotals Loads { get; private set; } = new();

        /// <summary>
        /// Every counted action also raises its category's count. ScoreAgency counts categories
        /// above 0 to reward variety.
        /// </summary>
        public void CountAction(AiStrategicActionCategory category)
        {
            SuccessfulActions++;
            ActionsByCategory[category] = ActionsByCategory.GetValueOrDefault(category) + 1;
        }

        /// <summary>
        /// Keeps the total and the per-type counts in step; the type keys are compared ordinally.
        /// </summary>
        public void CountMeaningfulDecision(string type)
        {
            MeaningfulDecisions++;
            Increment(MeaningfulDecisionsByType, type);
        }

        /// <summary>
        /// Keeps the history and clears everything counted during the year.
        /// </summary>
        public void StartNextYear(EngagementMeasure measure)
        {
            // BaselineYear, the last-year markers, the consecutive-year counters and
            // ProblemTrainYears are kept. Everything else counted during the year starts again
            // from empty.
            Previous = measure;
            PendingCommandCategory = null;
            DecisionTurns = 0;
            SuccessfulActions = 0;
            FailedActions = 0;
            MeaningfulDecisions = 0;
            ActionsByCategory.Clear();
            MeaningfulDecisionsByType.Clear();
            RecoveryAttempts = 0;
            SuccessfulRecoveries = 0;
            RecoveryFailuresByReason.Clear();
            ContractsConsidered.Clear();
            ContractsActionable.Clear();
            ContractsPursued.Clear();
            ContractRejections.Clear();
            TakeoverThreatsDetected = 0;
            UnresolvedThreats = 0;
            ThreatenedCompanies.Clear();
            DefensiveSharePurchases = 0;
            PresidencyRecoveryTargets.Clear();
            PresidencyRecoveryAttempts = 0;
            PresidencyRecoveries = 0;
            OwnershipFailuresByReason.Clear();
            Loads = new LoadTotals();
        }
    }
}
