/*
 * Runs one AI company's turn: it picks which management steps run, in what order, and records why
 * public and private freight contracts were or were not taken up. ManageCompany builds one
 * owned-network index and one set of reachable opportunities, then passes them to recovery,
 * contract, fleet, service and station steps. Each phase runs inside a named performance scope.
 * Debt triage and a scenario stage that needs a company warehouse both cut the turn short, and
 * every path that gets past the production race ends by setting the dividend policy.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Diagnostics;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// When debtTriage is true the turn skips private contracts, finance, network, fleet, station
    /// and double-track work. It keeps recovery, services and the dividend.
    /// </summary>
    private static void ManageCompany(Simulation simulation,
        Player president,
        Company company,
        bool debtTriage)
    {
        // A production race that handles the company ends the turn at once, so no network index or
        // opportunities are built for it.
        if (ManageProductionRace(simulation, president, company))
        {
            return;
        }

        // The index and the four opportunity sets below are built once here and shared by every
        // later step, instead of each step querying the state again.
        var ownedNetwork = CreateOwnedNetworkIndex(simulation.State, company.Id);
        var hasHeadquartersStation = simulation.State.Warehouses.Any(
            warehouse => warehouse.CompanyId == company.Id);
        // True only when the current stage wants an owned warehouse and the company has none yet.
        // While it holds, factory investment is skipped so the treasury stays available for the
        // warehouse.
        var requiresHeadquartersStation = CurrentStageRequiresOwnedWarehouse(
            simulation.State, company) && !hasHeadquartersStation;

        if (!debtTriage)
        {
            ManagePrivateContracts(simulation, company, ownedNetwork);
        }

        var opportunities = new AiCompanyOpportunities(
            GetReachablePassengerDestinations(simulation.State, company, ownedNetwork),
            GetReachableContractOpportunities(simulation.State, company, ownedNetwork),
            GetReachableVictoryFreightOpportunities(simulation.State, company, ownedNetwork),
            GetReachableMarketFreightOpportunities(simulation.State, company, ownedNetwork));
        // Runs every turn, including debt triage, so contract assessments are recorded even when
        // no new service is started.
        RecordPublicContractAssessments(
            simulation, company, ownedNetwork, opportunities.Contracts);

        // Recovery runs before any new spending, so stopped or trainless services are dealt with
        // first.
        using (var phaseScope = PerformanceDiagnostics.Measure("AI.CompanyRecovery"))
        {
        RecoverStoppedFreightServices(simulation, company);
        ReplaceMissingServiceTrains(simulation, company);
        RetireMatureZeroRevenueService(simulation, company);
        AdvanceCommittedFreightProject(simulation, company, ownedNetwork);
        }

        if (debtTriage)
        {
            using (var phaseScope = PerformanceDiagnostics.Measure("AI.CompanyServices"))
            {
            MakeRoomForPriorityFreightService(simulation, company, opportunities);
            CreateAndStartContractServices(
                simulation, company, ownedNetwork, opportunities);
            CreateAndStartSimpleServices(simulation, company, opportunities);
            ManageUnusedSpecialTrains(simulation, company, opportunities);
            }
            // Special trains are handled in debt triage, but no finance, network or fleet
            // purchases are made.
            using (var phaseScope = PerformanceDiagnostics.Measure("AI.CompanyDividend")) SetDividendPolicy(simulation, company);
            return;
        }

        using (var phaseScope = PerformanceDiagnostics.Measure("AI.CompanyFinance"))
        {
        EnsureTreasuryShares(simulation, company);
        BuyOwnTreasuryShare(simulation, president, company);
        if (!requiresHeadquartersStation)
        {
            ConsiderFactoryInvestments(simulation, president, company);
        }
        }

        if (requiresHeadquartersStation)
        {
            using (var phaseScope = PerformanceDiagnostics.Measure("AI.CompanyStations"))
            {
            ManageScenarioWarehouse(simulation, company);
            }

            // Checked again because ManageScenarioWarehouse may have just created the company's
            // warehouse.
            requiresHeadquartersStation = CurrentStageRequiresOwnedWarehouse(
                simulation.State, company) && !simulation.State.Warehouses.Any(
                warehouse => warehouse.CompanyId == company.Id);
            // Inside this branch hasHeadquartersStation is always false, so this fires exactly
            // when a warehouse was created this turn, and the turn ends with only the dividend
            // set.
            if (!hasHeadquartersStation && !requiresHeadquartersStation)
            {
                using var phaseScope = PerformanceDiagnostics.Measure("AI.CompanyDividend");
                SetDividendPolicy(simulation, company);
                return;
            }

            // The warehouse is still missing. Existing opportunities are served, but network
            // building, train buying, special trains and double track wait for a later turn.
            if (requiresHeadquartersStation)
            {
                using (var phaseScope = PerformanceDiagnostics.Measure("AI.CompanyServices"))
                {
                MakeRoomForPriorityFreightService(simulation, company, opportunities);
                CreateAndStartContractServices(
                    simulation, company, ownedNetwork, opportunities);
                CreateAndStartSimpleServices(simulation, company, opportunities);
                }
                using (var phaseScope = PerformanceDiagnostics.Measure("AI.CompanyDividend"))
                {
                SetDividendPolicy(simulation, company);
                }
                return;
            }
        }

        using (var phaseScope = PerformanceDiagnostics.Measure("AI.CompanyNetwork"))
        {
        PlanUsefulConnection(simulation, president, company);
        }

        using (var phaseScope = PerformanceDiagnostics.Measure("AI.CompanyFleet"))
        {
        // BuyUsefulTrains is called again after ImproveOperationsForUsefulCapacity, so purchases
        // get a second try once that step has run.
        BuyUsefulTrains(simulation, company, opportunities);
        ImproveOperationsForUsefulCapacity(simulation, company, opportunities);
        BuyUsefulTrains(simulation, company, opportunities);
        }
        using (var phaseScope = PerformanceDiagnostics.Measure("AI.CompanyServices"))
        {
        MakeRoomForPriorityFreightService(simulation, company, opportunities);
        CreateAndStartContractServices(simulation, company, ownedNetwork, opportunities);
        CreateAndStartSimpleServices(simulation, company, opportunities);
        ManageUnusedSpecialTrains(simulation, company, opportunities);
        }
        using (var phaseScope = PerformanceDiagnostics.Measure("AI.CompanyStations"))
        {
        ManageScenarioWarehouse(simulation, company);
        ManageStations(simulation, company);
        }
        using (var phaseScope = PerformanceDiagnostics.Measure("AI.CompanyDoubleTrack"))
        {
        ConsiderDoubleTrackUpgrade(simulation, president, company);
        }
        using var dividendScope = PerformanceDiagnostics.Measure("AI.CompanyDividend");
        SetDividendPolicy(simulation, company);
    }

    /// <summary>
    /// Commits company money to at most one factory that is still raising funds, choosing the
    /// best-scoring candidate. The commitment is never smaller than what the company still needs to
    /// reach the minimum service investment.
    /// </summary>
    private static void ConsiderFactoryInvestments(Simulation simulation, Player president, Company company)
    {
        var state = simulation.State;
        // Keeps back twice the administration cost, and at least 750. Example: an administration
        // cost of 500 reserves 1,000, so a treasury of 5,000 leaves 4,000 to invest.
        var administration = Math.Max(750m,
            state.CalculateCompanyAdministrationCost(company) * 2);
        var investableTreasury = company.Treasury - administration;
        if (investableTreasury < 1_000m)
        {
            return;
        }

        if (HasUnresolvedProcessorInvestment(state, company))
        {
            return;
        }

        // Candidates must be funding, must not yet hold the company's minimum service commitment,
        // must have a reachable supply chain and must have a positive margin. A producer's margin
        // is its output price. A processor's margin is output minus twice the primary input and
        // once the secondary input. Score is margin × capacity × (1 + 5 × royalty) ÷ distance,
        // with the distance floored at 1. Example: margin 10, capacity 4, royalty 0.1, distance 5
        // gives 10 × 4 × 1.5 ÷ 5 = 12.
        var candidate = state.World.Factories
            .Select(factory => new
            {
                Factory = factory,
                Investment = FactoryInvestmentService.Get(state, factory.Id)
            })
            .Where(item => item.Investment?.Status == FactoryFundingStatus.Funding)
            .Where(item => item.Investment.CompanyCommitments.GetValueOrDefault(company.Id)
                < FactoryInvestmentService.GetMinimumServiceInvestment(item.Investment))
            .Where(item => HasViableFactorySupplyChain(state, company, item.Factory))
            .Select(item => new
            {
                item.Factory,
                item.Investment,
                Margin = item.Factory.Kind == FactoryKind.Producer
                    ? state.CargoMarket.GetUnitPrice(item.Factory.OutputResource)
                    : state.CargoMarket.GetUnitPrice(item.Factory.OutputResource)
                        - state.CargoMarket.GetUnitPrice(item.Factory.PrimaryInput) * 2
                        - state.CargoMarket.GetUnitPrice(item.Factory.SecondaryInput),
                OutputCapacity = item.Factory.Kind == FactoryKind.Producer
                    ? Math.Max(1, item.Factory.ProducerSupplyRate)
                    : item.Factory.ProductionCapability,
                Distance = GetDistanceFromCompany(state, company, item.Factory.Location)
            })
            .Where(item => item.Margin > 0m)
            .OrderByDescending(item => item.Margin * item.OutputCapacity
                * (1m + item.Investment.RoyaltyRate * 5m) / Math.Max(1, item.Distance))
            .FirstOrDefault();
        if (candidate == null)
        {
            return;
        }

        var profile = GetCompanyProfile(state, company);
        var preferredFraction = profile.DifficultyValue >= 4 ? 0.25m : 0.10m;
        // Rounded down to a multiple of 100. Example: difficulty 2 gives a treasury rate of 0.14,
        // so 4,000 investable yields 560. A 10,000 target at 0.10 caps this at 1,000, so the
        // result is 500.
        var preferredCommitment = Math.Floor(Math.Min(
            investableTreasury * (0.08m + profile.DifficultyValue * 0.03m),
            candidate.Investment.FundingTarget * preferredFraction) / 100m) * 100m;
        var minimumServiceCommitment = FactoryInvestmentService
            .GetMinimumServiceInvestment(candidate.Investment);
        var existingCommitment = candidate.Investment.CompanyCommitments.GetValueOrDefault(company.Id);
        // Always positive for a chosen candidate, because the filter kept only those below the
        // minimum.
        var serviceNeed = Math.Max(0m, minimumServiceCommitment - existingCommitment);
        // Jumps up to the full service need when it can be afforded. Example: preferred 500, need
        // 800, investable 4,000 gives 800. If the investable amount is below the need, the
        // preferred amount stays, and the check below then rejects it.
        var amount = preferredCommitment >= serviceNeed || investableTreasury < serviceNeed
            ? preferredCommitment
            : serviceNeed;
        // The per-company cap can push the amount below the need, and then nothing is committed.
        amount = Math.Min(amount, candidate.Investment.CompanyCap - existingCommitment);
        if (amount < serviceNeed)
        {
            return;
        }
        // The command takes the company's new total commitment, not the increment.
        if (TryApplySucceeded(simulation,
            new CommitFactoryInvestmentCommand(company.Id, candidate.Factory.Id, existingCommitment + amount),
            $"{company.Name} invested {amount:C0} in the proposed {candidate.Factory.Name}."))
        {
            AiStrategicEngagement.RecordAction(
                simulation, president.Id, AiStrategicActionCategory.Investment);
        }
    }

    /// <summary>
    /// A factory counts as viable only if the company can plan track to its site and to at least
    /// one city that demands its output. For a processor, every distinct input must also have a
    /// reachable supply endpoint.
    /// </summary>
    private static bool HasViableFactorySupplyChain(GameState state, Company company, Factory factory)
    {
        if (!CanCompanyPlanConnectionTo(state, company, factory.Location))
        {
            return false;
        }

        // Cities are judged as of the year construction finishes, if that is later than now, so a
        // city that is open by then still counts.
        var planningYear = Math.Max(
            state.CurrentYear,
            FactoryInvestmentService.Get(state, factory.Id)?.ConstructionCompletionYear
                ?? state.CurrentYear);
        var hasCurrentDestination = state.World.Cities
            .Where(city => FactoryInvestmentService.IsCityOpen(
                state, state.World, city, planningYear))
            .Where(city => city.Demand[factory.OutputResource] > 0)
            .Any(city => CanCompanyPlanConnectionTo(state, company, city.Location));
        if (!hasCurrentDestination)
        {
            return false;
        }

        if (factory.Kind == FactoryKind.Producer)
        {
            return true;
        }

        // Distinct stops a processor whose two inputs are the same resource from being checked
        // twice.
        foreach (var input in new[] { factory.PrimaryInput, factory.SecondaryInput }.Distinct())
        {
            var hasReachableInput = GetFreightSupplyEndpoints(state, company, input)
                .Any(source => CanCompanyPlanConnectionTo(
                    state, company, source.Location));
            if (!hasReachableInput)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A hex already in the network is accepted at once. Otherwise the company needs a headquarters
    /// and a valid lay-track route from it to the target.
    /// </summary>
    private static bool CanCompanyPlanConnectionTo(
        GameState state, Company company, HexCoordinate target)
    {
        if (state.IsCompanyNetworkHex(company.Id, target))
        {
            return true;
        }

        var headquarters = GetHeadquarters(state, company);
        return headquarters != null
            && state.FindTrackRoute(company.Id, headquarters.Location, target, true,
                TrackConstructionMode.LayTrack).IsValid;
    }

    /// <summary>
    /// Measures the shortest approximate distance from any endpoint of the company's owned track,
    /// or from its headquarters city, to the location. A company with neither gets a fixed distance
    /// of 20.
    /// </summary>
    private static int GetDistanceFromCompany(
        GameState state, Company company, HexCoordinate location)
    {
        var nodes = state.World.Edges
            .Where(edge => edge.OwnerCompanyId == company.Id)
            .SelectMany(edge => new[] { edge.A, edge.B })
            .Concat(state.World.Cities
                .Where(city => city.Id == company.HeadquartersCityId)
                .Select(city => city.Location))
            .ToList();
        return nodes.Count == 0 ? 20 : nodes.Min(point => ApproximateDistance(point, location));
    }

    /// <summary>
    /// Secures at most one private contract per turn, trying them best first. Every contract looked
    /// at gets an "offered" assessment, and each rejected one also gets a reason code.
    /// </summary>
    private static void ManagePrivateContracts(
        Simulation simulation,
        Company company,
        AiOwnedNetwork network)
    {
        var state = simulation.State;
        var profile = GetCompanyProfile(state, company);
        // The campaign player's company skips private contracts unless the current stage counts
        // completed contracts.
        if (state.ScenarioScript != null && state.ScenarioScriptProgress.IsEnabled
            && ScenarioScriptRuntime.ResolveCompany(state, "campaign_player_company")?.Id == company.Id
            && !CurrentStageRequiresCondition(
                state, company, ScenarioConditionType.ContractsCompletedAtLeast))
        {
            return;
        }

        // A company with no active service, or with no revenue earned so far, does not take on
        // private contracts.
        if (state.CountActiveServices(company.Id) == 0
            || company.LifetimeGrossOperatingRevenue <= 0m)
        {
            return;
        }
        // While the company holds any secured private contract, it takes no new one.
        var unresolvedPrivateContracts = state.PublicContracts.Count(contract =>
            contract.SecuredCompanyId == company.Id && contract.IsSecuredPrivate);
        if (unresolvedPrivateContracts > 0)
        {
            return;
        }

        var activeServices = state.CountActiveServices(company.Id);
        var freeSlots = Math.Max(0,
            company.Operations - Math.Max(unresolvedPrivateContracts, activeServices));
        // Ranked by revenue left after the securing cost. Under the complete-contracts victory the
        // reward floor does not apply.
        var privateContracts = state.PublicContracts
            .Where(contract => contract.IsAvailablePrivate(state.CurrentYear)
                && (contract.Reward.CompanyRevenue >= profile.MinimumContractReward
                    || state.VictoryCondition.Type == ScenarioVictoryConditionType.CompleteContracts))
            .OrderByDescending(contract => contract.Reward.CompanyRevenue - contract.SecuringCost)
            .ToList();
        foreach (var contract in privateContracts)
        {
            AiStrategicEngagement.RecordContractAssessment(
                simulation, company.Id,
                offered: 1,
                availableToCompany: 0,
                secured: 0,
                reason: null,
                contractId: contract.Id);
            // freeSlots is computed once and not reduced inside the loop; the loop stops after the
            // first success, so one slot is enough.
            if (freeSlots <= 0)
            {
                AiStrategicEngagement.RecordContractAssessment(
                    simulation, company.Id, 0, 0, 0,
                    "no_operations_slot", contract.Id);
                continue;
            }
            if (contract.Reward.CompanyRevenue < profile.MinimumContractReward
                && state.VictoryCondition.Type != ScenarioVictoryConditionType.CompleteContracts)
            {
                AiStrategicEngagement.RecordContractAssessment(
                    simulation, company.Id, 0, 0, 0,
                    "low_reward", contract.Id);
                continue;
            }
            var destination = state.World.Cities.FirstOrDefault(city =>
                city.Id == contract.DestinationCityId);
            // Sources must sit on completed company network hexes away from the destination, and
            // the best-supplied come first.
            var sources = GetFreightSupplyEndpoints(state, company, contract.Resource)
                .Where(source => source.Location != destination?.Location)
                .Where(source => state.IsCompanyCompletedNetworkHex(company.Id, source.Location))
                .OrderByDescending(source => GetFreightSupply(state, company, source, contract.Resource))
                .ToList();
            if (destination == null || sources.Count == 0)
            {
                AiStrategicEngagement.RecordContractAssessment(
                    simulation, company.Id, 0, 0, 0,
                    "no_supply_source", contract.Id);
                continue;
            }

            // The treasury must cover the securing cost plus twice the annual operating buffer,
            // with a buffer of at least 300.
            var minimumBuffer = Math.Max(300m,
                GetAnnualOperatingBuffer(state, company) * 2m);
            if (company.Treasury < contract.SecuringCost + minimumBuffer)
            {
                AiStrategicEngagement.RecordContractAssessment(
                    simulation, company.Id, 0, 0, 0,
                    "insufficient_treasury", contract.Id);
                continue;
            }

            var hasReadyNetwork = sources.Any(source =>
                source.Location == destination.Location
                || network.HasPath(source.Location, destination.Location));
            // The complete-contracts victory condition and contract agents always pursue.
            // Otherwise a network that is already connected adds 15 to the chase chance, capped at
            // 100.
            var chance = state.VictoryCondition.Type == ScenarioVictoryConditionType.CompleteContracts
                    || profile.Personality == AiPersonality.ContractAgent
                ? 100
                : hasReadyNetwork
                    ? Math.Min(100, profile.ContractChaseChance + 15)
                    : profile.ContractChaseChance;
            // The roll is seeded from the AI decision seed, the company name, the contract, the
            // year and the destination. The same inputs always give the same decision, and a roll
            // at or above the chance means the contract is passed over.
            if (SeededRoll(state.AiDecisionSeed, company.Name,
                $"private-contract-{contract.Id}", state.CurrentYear, destination.Location, 100) >= chance)
            {
                AiStrategicEngagement.RecordContractAssessment(
                    simulation, company.Id, 0, 0, 0,
                    "strategic_pass", contract.Id);
                continue;
            }

            if (!TryApplySucceeded(simulation,
                new SecurePrivateContractCommand(company.Id, contract.Id),
                company.Name + " secured " + contract.Name + "."))
            {
                AiStrategicEngagement.RecordContractAssessment(
                    simulation, company.Id, 0, 0, 0,
                    "command_failed", contract.Id);
                continue;
            }

            // Secured count 1 marks success, and the loop stops here.
            AiStrategicEngagement.RecordContractAssessment(
                simulation, company.Id, 0, 0, 1, null, contract.Id);
            break;
        }
    }

    /// <summary>
    /// Records assessments only; it issues no commands. Each active public contract that is neither
    /// private nor auction haulage is logged as offered. Reachable ones are marked available with
    /// no reason. Others get the first matching reason code.
    /// </summary>
    private static void RecordPublicContractAssessments(
        Simulation simulation,
        Company company,
        AiOwnedNetwork network,
        IReadOnlyCollection<ContractOpportunity> reachableOpportunities)
    {
        var state = simulation.State;
        var profile = GetCompanyProfile(state, company);
        var reachableIds = reachableOpportunities
            .Select(opportunity => opportunity.Contract.Id)
            .ToHashSet();
        foreach (var contract in state.PublicContracts.Where(contract =>
            !contract.IsPrivate
            && !contract.IsAuctionHaulage
            && contract.IsActiveAt(state.CurrentYear, state.CurrentMonth)))
        {
            AiStrategicEngagement.RecordContractAssessment(
                simulation, company.Id, 1,
                reachableIds.Contains(contract.Id) ? 1 : 0, 0,
                null, contract.Id);
            // Reachable contracts are left to the service-creation steps, so no rejection reason
            // is recorded for them.
            if (reachableIds.Contains(contract.Id))
            {
                continue;
            }
            if (contract.Reward.CompanyRevenue < profile.MinimumContractReward
                && state.VictoryCondition.Type != ScenarioVictoryConditionType.CompleteContracts)
            {
                AiStrategicEngagement.RecordContractAssessment(
                    simulation, company.Id, 0, 0, 0,
                    "low_reward", contract.Id);
                continue;
            }

            var destination = state.World.Cities.FirstOrDefault(city =>
                city.Id == contract.DestinationCityId);
            var sources = GetFreightSupplyEndpoints(state, company, contract.Resource)
                .Where(source => source.Location != destination?.Location)
                .Where(source => state.IsCompanyCompletedNetworkHex(company.Id, source.Location))
                .ToList();
            if (destination == null || sources.Count == 0)
            {
                AiStrategicEngagement.RecordContractAssessment(
                    simulation, company.Id, 0, 0, 0,
                    "no_supply_source", contract.Id);
                continue;
            }

            // A supply source already linked to the destination, yet left out of the reachable
            // set, points to a service capacity or fleet limit. Without such a link, the limit is
            // the network.
            var hasReadyNetwork = sources.Any(source =>
                source.Location == destination.Location
                || network.HasPath(source.Location, destination.Location));
            AiStrategicEngagement.RecordContractAssessment(
                simulation, company.Id, 0, 0, 0,
                hasReadyNetwork ? "service_capacity_or_fleet" : "network_required",
                contract.Id);
        }
    }
}
