/*
 * Generates private supply contracts, checks whether a scenario objective has been met, and runs
 * the yearly upkeep for cities and player loans; it also forwards messages queued on State to the
 * DebugMessage, StationFeePaid and MoneyMarkerRaised events. Every method reads and changes the
 * shared State. Victory flows through TryEndGameFromScenarioObjective, which either ends the game
 * or, for a human winner allowed to continue, only records SecuredScenarioWinnerId. While that id
 * is set, later objective checks return early. ContinueSecuredScenario or FinishSecuredScenario
 * then settles the pending choice, and the deadline EndGame still prefers the secured winner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Economy;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Core;

public partial class Simulation
{
    /// <summary>
    /// Only records that the player chose to keep playing; the game does not end and the secured
    /// winner id stays set. TryEndGameFromScenarioObjective resets this flag to false when it
    /// secures a victory.
    /// </summary>
    public void ContinueSecuredScenario()
    {
        if (!State.IsScenarioVictoryDecisionPending)
        {
            return;
        }

        State.ScenarioVictoryContinuationChosen = true;
        NotifySimulationChanged();
    }

    public void FinishSecuredScenario()
    {
        // Returns silently when the game is already over, or when no secured winner id is set or
        // the id matches no player in State.Players.
        if (State.IsGameOver || GetSecuredScenarioWinner() is not { } winnerPlayer)
        {
            return;
        }

        // Uses the reason stored when the victory was secured, so the end message names the
        // objective that was actually met.
        string reason = State.SecuredScenarioVictoryReason ?? $"{winnerPlayer.Name} completed the scenario objective.";
        State.EndGame(winnerPlayer, reason);
        QueueScenarioWinLegacyDraft(winnerPlayer);
        RecordFinancialHistory("Objective completed");
        NotifySimulationChanged();
    }

    public void RefreshTutorialProgress()
    {
        // The tutorial is advanced first, so finishing its last stage in this call can satisfy a
        // TutorialCompletion victory in the same call.
        AdvanceTutorial();
        TryEndGameFromScenarioObjective();
    }

    private ValteBex.Economy.PublicContract CreatePrivateContract(int currentYear, int monthIndex, int availableCount)
    {
        // Candidates are pairs of an open, non-headquarters city and a contract resource.
        // City-role cities consider every contract resource, while other roles consider only
        // resources they demand. A pair is dropped if fewer than 8 units are feasible over three
        // years, or if any contract for it exists in State.PublicContracts, whatever its status.
        // Sorting by need and then name fixes the list order before indexing.
        var candidates = State.World.Cities
            .Where(city => FactoryInvestmentService.IsCityOpen(State, State.World, city, currentYear))
            .Where(city => !IsHeadquartersCity(city.Id))
            .SelectMany(city => ContractResourceTypes
                .Where(resource => city.Role == EconomicRole.City || city.Demand[resource] > 0)
                .Select(resource => new
                {
                    City = city,
                    Resource = resource,
                    Demand = GetContractNeed(city, resource),
                    FeasibleQuantity = GetFeasibleContractQuantity(resource, city.Id, 3)
                }))
            .Where(candidate => candidate.FeasibleQuantity >= 8)
            .Where(candidate => !HasContractForPair(candidate.Resource, candidate.City.Id))
            .OrderByDescending(candidate => candidate.Demand)
            .ThenBy(candidate => candidate.City.Name)
            .ToList();

        // Returns null when no city and resource pair qualifies.
        if (candidates.Count == 0)
        {
            return null;
        }

        // HashCode.Combine is seeded per process, so the same year, month and count give the same
        // pick only within one run. For example, with 5 candidates and a combined hash of 1234,
        // the index is 1234 % 5 = 4.
        int candidateIndex = Math.Abs(HashCode.Combine(
            State.ScenarioId,
            currentYear,
            monthIndex,
            availableCount,
            "private-contract-city")) % candidates.Count;
        var selected = candidates[candidateIndex];
        // Quantity is the need times 6, clamped to 8..60, then capped by the feasible amount. Need
        // 3 gives 18 and need 15 gives 60. With feasible 25, need 15 yields 25. Revenue is
        // quantity × unit price × multiplier, grown by year and rounded. The securing cost is that
        // revenue times the ratio, at least 50. The president bonus is 6% of the revenue, at least
        // 25.
        return new ValteBex.Economy.PublicContract
        {
            Name = $"{selected.City.Name} {selected.Resource} Supply Agreement",
            IsPrivate = true,
            Resource = selected.Resource,
            DestinationCityId = selected.City.Id,
            TargetQuantity = Math.Min(Math.Clamp(selected.Demand * 6, 8, 60), selected.FeasibleQuantity),
            CreatedYear = currentYear,
            ExpiresYear = currentYear + 3,
            SecuringCost = Math.Max(50m, RoundCurrency(ScaleContractRevenue(Math.Min(Math.Clamp(selected.Demand * 6, 8, 60), selected.FeasibleQuantity) * State.CargoMarket.GetUnitPrice(selected.Resource) * PrivateContractRewardMultiplier, currentYear) * PrivateContractSecuringCostRatio)),
            Reward = new PublicContractReward
            {
                CompanyRevenue = ScaleContractRevenue(Math.Min(Math.Clamp(selected.Demand * 6, 8, 60), selected.FeasibleQuantity) * State.CargoMarket.GetUnitPrice(selected.Resource) * PrivateContractRewardMultiplier, currentYear),
                PresidentBonus = Math.Max(25m, Math.Round(ScaleContractRevenue(Math.Min(Math.Clamp(selected.Demand * 6, 8, 60), selected.FeasibleQuantity) * State.CargoMarket.GetUnitPrice(selected.Resource) * PrivateContractRewardMultiplier, currentYear) * 0.06m, 0, MidpointRounding.AwayFromZero)),
                SharePricePercent = 3m
            }
        };
    }

    /// <summary>
    /// Feasible supply counts two sources. The first is the positive supply of every open city
    /// other than the destination. The second is the output of open factories that have their
    /// inputs and are not located in the destination. Producer factories add ProducerSupplyRate,
    /// and other kinds add ProductionCapability × 12.
    /// </summary>
    private int GetFeasibleContractQuantity(ResourceType resource, Guid destinationCityId, int durationYears)
    {
        int supplyFromOtherCities = State.World.Cities
            .Where(city => city.Id != destinationCityId)
            .Where(city => FactoryInvestmentService.IsCityOpen(State, State.World, city, State.CurrentYear))
            .Sum(city => Math.Max(0, city.Supply[resource]));
        int outputFactories = State.World.Factories
            .Where(factory => factory.OutputResource == resource)
            .Where(factory => FactoryInvestmentService.IsOpen(State, factory, State.CurrentYear))
            .Where(factory => FactoryInvestmentService.HasAvailableInputs(State, factory))
            .Where(factory => factory.ProducerCityId is not { } producerCityId || producerCityId != destinationCityId)
            .Sum(factory => factory.Kind == FactoryKind.Producer
                ? Math.Max(0, factory.ProducerSupplyRate)
                : Math.Max(0, factory.ProductionCapability * 12));
        int availableSupply = supplyFromOtherCities + outputFactories;
        // Zero tells CreatePrivateContract that the pair fails its 8-unit minimum.
        if (availableSupply <= 0)
        {
            return 0;
        }

        // Size contracts by the supply already on the board today, then apply
        // a moderate seven-tenths feasibility so players can manage deliveries.
        decimal durationMonths = Math.Max(1, durationYears);
        decimal maximum = availableSupply * 2.50m * durationMonths * 0.70m;
        return Math.Max(0, (int)Math.Floor(maximum));
    }

    /// <summary>
    /// A City-role city needs at least 2 units and at least half its population (integer division),
    /// even with low demand. For example, population 9 with demand 1 gives max(1, max(2, 4)) = 4.
    /// Other roles return their demand unchanged.
    /// </summary>
    private static int GetContractNeed(City city, ResourceType resource)
    {
        return city.Role == EconomicRole.City
            ? Math.Max(city.Demand[resource], Math.Max(2, city.Population / 2))
            : city.Demand[resource];
    }

    private ValteBex.Economy.PublicContract RepostContractWithBoost(ValteBex.Economy.PublicContract expiredContract, int currentYear)
    {
        // An expired contract is reposted with a boosted reward.
        decimal factor = 1m + Math.Max(0m, State.PublicContractRules.ExpiredRewardBoostPercent) / 100m;
        return new ValteBex.Economy.PublicContract
        {
            Name = expiredContract.Name,
            Resource = expiredContract.Resource,
            DestinationCityId = expiredContract.DestinationCityId,
            TargetQuantity = expiredContract.TargetQuantity,
            CreatedYear = currentYear,
            ExpiresYear = currentYear + Math.Max(1, State.PublicContractRules.DurationYears),
            Reward = new PublicContractReward
            {
                CompanyRevenue = RoundCurrency(expiredContract.Reward.CompanyRevenue * factor),
                PresidentBonus = RoundCurrency(expiredContract.Reward.PresidentBonus * factor),
                SharePricePercent = expiredContract.Reward.SharePricePercent
            }
        };
    }

    /// <summary>
    /// Unlike HasContractForPair, only contracts active in the given year count here.
    /// </summary>
    private bool HasActiveContractForPair(ResourceType resource, Guid destinationCityId, int currentYear)
    {
        return State.PublicContracts.Any(contract =>
            contract.IsActive(currentYear)
            && contract.Resource == resource
            && contract.DestinationCityId == destinationCityId);
    }

    /// <summary>
    /// Matches contracts of any status, so a pair that still has an expired or completed contract
    /// in the list is not offered a new private contract.
    /// </summary>
    private bool HasContractForPair(ResourceType resource, Guid destinationCityId)
    {
        return State.PublicContracts.Any(contract =>
            contract.Resource == resource
            && contract.DestinationCityId == destinationCityId);
    }

    /// <summary>
    /// True when any company has its headquarters in the city; CreatePrivateContract skips such
    /// cities.
    /// </summary>
    private bool IsHeadquartersCity(Guid cityId)
    {
        return State.Companies.Any(company => company.HeadquartersCityId == cityId);
    }

    private decimal ScaleContractRevenue(decimal baseRevenue, int currentYear)
    {
        // Years before the starting year clamp to zero, so revenue never shrinks below the base.
        int yearsElapsed = Math.Max(0, currentYear - State.StartingYear);
        decimal growthRate = Math.Max(0m, State.PublicContractRules.AnnualRewardGrowthPercent) / 100m;
        // Growth is linear, not compounded. For example, 5% a year after 4 years gives a factor of
        // 1 + 0.05 × 4 = 1.2.
        decimal factor = 1m + growthRate * yearsElapsed;
        return RoundCurrency(baseRevenue * factor);
    }

    private static decimal RoundCurrency(decimal amount)
    {
        // Rounds to whole units with halves away from zero: 2.5 becomes 3 and −2.5 becomes −3.
        return Math.Round(amount, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Lists only the positive reward parts. C0 formats money with the current culture, and
    /// "prestige only" appears when every part is zero or below.
    /// </summary>
    private static string FormatContractReward(PublicContractReward reward)
    {
        var parts = new List<string>();
        if (reward.CompanyRevenue > 0m)
        {
            parts.Add($"{reward.CompanyRevenue:C0} company revenue");
        }

        if (reward.PresidentBonus > 0m)
        {
            parts.Add($"{reward.PresidentBonus:C0} president bonus");
        }

        if (reward.SharePricePercent > 0m)
        {
            parts.Add($"+{reward.SharePricePercent:0.#}% share price");
        }

        return parts.Count == 0 ? "prestige only" : string.Join(", ", parts);
    }

    /// <summary>
    /// Forwards each queued contract message and then clears the queue. Messages are dropped even
    /// when no handler is attached, and clearing after the loop avoids changing the list while it
    /// is enumerated.
    /// </summary>
    private void DrainContractMessages()
    {
        if (State.PendingContractMessages.Count == 0)
        {
            return;
        }

        foreach (string message in State.PendingContractMessages)
        {
            DebugMessage?.Invoke(message);
        }

        State.PendingContractMessages.Clear();
    }

    private void DrainStationMessages()
    {
        if (State.PendingStationMessages.Count == 0)
        {
            return;
        }

        // Station messages go to DebugMessage, and fee payments are raised separately through
        // StationFeePaid.
        foreach (string message in State.PendingStationMessages)
        {
            DebugMessage?.Invoke(message);
        }

        State.PendingStationMessages.Clear();
        foreach (StationFeePayment notification in State.PendingStationFeeNotifications)
        {
            StationFeePaid?.Invoke(notification);
        }

        State.PendingStationFeeNotifications.Clear();
    }

    /// <summary>
    /// Raises each pending marker, then empties the queue so no marker is raised twice.
    /// </summary>
    private void DrainMoneyMarkers()
    {
        foreach (MoneyMarker marker in State.PendingMoneyMarkers)
        {
            MoneyMarkerRaised?.Invoke(marker);
        }

        State.PendingMoneyMarkers.Clear();
    }

    /// <summary>
    /// Counts, per city, the enabled or running services whose route stops there. Distinct makes a
    /// route that visits a city twice count once per service, while two services on one route count
    /// twice. Services whose route id matches no route are skipped.
    /// </summary>
    private Dictionary<Guid, int> GetServicedCityCounts()
    {
        var counts = new Dictionary<Guid, int>();
        foreach (TrainService service in State.TrainServices.Where(service => service.IsEnabled || service.IsRunning))
        {
            TrainRoute route = State.TrainRoutes.FirstOrDefault(route => route.Id == service.TrainRouteId);
            if (route is null)
            {
                continue;
            }

            foreach (Guid cityId in route.Stops.Select(stop => stop.CityId).Distinct())
            {
                // Stops with an empty city id are not counted.
                if (cityId == Guid.Empty)
                {
                    continue;
                }

                counts[cityId] = counts.GetValueOrDefault(cityId) + 1;
            }
        }

        return counts;
    }

    /// <summary>
    /// Five or more services always grow the city. Below that, the chance is 12 + 14 × services: 0
    /// gives 12, 2 gives 40 and 4 gives 68. The roll hashes the city, year and count, and the cast
    /// to uint keeps the roll between 0 and 99.
    /// </summary>
    private bool ShouldCityGrow(City city, int serviceCount)
    {
        if (serviceCount >= 5)
        {
            return true;
        }

        int chance = Math.Clamp(12 + serviceCount * 14, 12, 68);
        int random = (int)((uint)HashCode.Combine(city.Id, State.CurrentYear, serviceCount) % 100);
        return random < chance;
    }

    private void GrowCity(City city, int serviceCount)
    {
        // Population rises on every growth; cities that are not passenger settlements change
        // nothing else.
        city.Population++;
        if (!city.Role.IsPassengerSettlement())
        {
            DebugMessage?.Invoke($"{city.Name} expanded: workforce rating increased to {city.Population}.");
            return;
        }

        int oldSupply = city.Supply[ResourceType.Passengers];
        int oldDemand = city.Demand[ResourceType.Passengers];
        // Three or more services add 2 to passenger supply and demand, fewer add 1. The message
        // reads back the values the city holds after the calls.
        int targetIncrease = serviceCount >= 3 ? 2 : 1;
        city.AddSupply(ResourceType.Passengers, oldSupply + targetIncrease);
        city.AddDemand(ResourceType.Passengers, oldDemand + targetIncrease);

        DebugMessage?.Invoke(
            $"{city.Name} grew: population {city.Population}, " +
            $"passengers {oldSupply}/{oldDemand} -> {city.Supply[ResourceType.Passengers]}/{city.Demand[ResourceType.Passengers]}.");
    }

    private void RunPlayerLoanRepayments()
    {
        foreach (ValteBex.Economy.Player player in State.Players)
        {
            // A copy is iterated because ProcessLoanRepayment removes loans from player.Loans, and
            // removing from the list being enumerated would throw.
            foreach (PlayerLoan loan in player.Loans.ToList())
            {
                ProcessLoanRepayment(player, loan);
            }
        }
    }

    private void ProcessLoanRepayment(ValteBex.Economy.Player player, PlayerLoan loan)
    {
        // Loans already paid off are dropped without charging anything.
        if (loan.RemainingBalance <= 0m)
        {
            player.Loans.Remove(loan);
            return;
        }

        // The final instalment is capped at the balance. Payment is limited by the cash on hand,
        // so a partial payment is possible.
        decimal annualDue = Math.Min(loan.AnnualPayment, loan.RemainingBalance);
        decimal paidAmount = Math.Min(player.Cash, annualDue);

        if (paidAmount > 0m)
        {
            player.Cash -= paidAmount;
            loan.RemainingBalance -= paidAmount;
            DebugMessage?.Invoke($"{player.Name} paid {paidAmount:C0} loan repayment.");
        }

        if (loan.RemainingBalance <= 0m)
        {
            player.Loans.Remove(loan);
            DebugMessage?.Invoke($"{player.Name} fully repaid a loan.");
            return;
        }

        // Example: payment 100, balance 250, cash 60. The player pays 60 and the balance drops to
        // 190. The shortfall is 40 and the penalty ceil(10) = 10, so the balance becomes 200,
        // capped at twice the principal rounded up.
        if (paidAmount < annualDue)
        {
            decimal shortfall = annualDue - paidAmount;
            decimal penalty = Math.Ceiling(shortfall * 0.25m);
            decimal maximumBalance = Math.Ceiling(loan.OriginalPrincipal * 2m);
            loan.RemainingBalance = Math.Min(maximumBalance, loan.RemainingBalance + penalty);
            // A loan in arrears keeps at least one year left, so it is processed again next year.
            loan.YearsRemaining = Math.Max(1, loan.YearsRemaining);
            loan.HasArrears = true;
            DebugMessage?.Invoke($"{player.Name} missed {shortfall:C0} of loan repayment; {penalty:C0} penalty added to debt.");
        }
        else
        {
            // A full payment uses up one year, never below zero, and clears the arrears flag.
            loan.YearsRemaining = Math.Max(0, loan.YearsRemaining - 1);
            loan.HasArrears = false;
        }
    }

    private void EndGame()
    {
        // A secured winner takes precedence over the deadline choice. The winner may be null, and
        // the message below covers that case.
        ValteBex.Economy.Player winnerPlayer = GetSecuredScenarioWinner() ?? SelectDeadlineWinner();
        State.EndGame(winnerPlayer, $"Reached {State.EndYear}");
        QueueScenarioWinLegacyDraft(winnerPlayer);
        RecordFinancialHistory("Game end");
        DebugMessage?.Invoke(winnerPlayer is null
            ? $"Game ended in {State.EndYear}."
            : $"Game ended in {State.EndYear}. Winner: {winnerPlayer.Name} with {State.CalculatePlayerNetWorth(winnerPlayer):C0}.");
        NotifySimulationChanged();
    }

    private bool TryEndGameFromScenarioObjective()
    {
        // True means the game is over or was ended or secured in this call. False means no
        // objective decided the game, including while a secured victory waits for the player's
        // choice.
        if (State.IsGameOver)
        {
            return true;
        }

        // A victory already earned (but still awaiting the player's choice to
        // consolidate or continue) must never be overwritten by a later
        // objective crossing on a subsequent turn.
        if (State.SecuredScenarioWinnerId.HasValue)
        {
            return false;
        }

        if (State.VictoryCondition.Type == ScenarioVictoryConditionType.ProductionExportRace)
        {
            // Progress is observed before it is read. The first non-bankrupt player in
            // State.Players order who meets the target wins. TargetAmount must be set, or .Value
            // throws. This path ends the game even for a human winner.
            ScenarioProductionRace.ObserveCompletion(State);
            ValteBex.Economy.Player raceWinner = State.Players
                .FirstOrDefault(player => !player.IsBankrupt
                    && ScenarioProductionRace.GetProgress(State, State.VictoryCondition.ProductionRace, player)
                        >= State.VictoryCondition.TargetAmount!.Value);
            if (raceWinner is null)
            {
                return false;
            }

            string raceReason = $"{raceWinner.Name} was first to fulfil {State.VictoryCondition.ProductionRace.Name}.";
            State.EndGame(raceWinner, raceReason);
            QueueScenarioWinLegacyDraft(raceWinner);
            RecordFinancialHistory("Export race completed");
            DebugMessage?.Invoke(raceReason);
            NotifySimulationChanged();
            return true;
        }

        var victory = State.VictoryCondition;
        if (victory.Type == ScenarioVictoryConditionType.TutorialCompletion)
        {
            if (!State.ScenarioScriptProgress.IsComplete)
            {
                return false;
            }

            if (State.ScenarioScript?.RequireDismissalBeforeVictory == true && !State.ScenarioScriptProgress.IsDismissed)
            {
                // The briefing must be acknowledged before the scenario may end.
                return false;
            }

            // The first human wins, else the first non-bankrupt player; the winner may be null.
            // Unlike other endings, no legacy draft or financial history is recorded.
            ValteBex.Economy.Player tutorialWinner = State.Players.FirstOrDefault(player => player.IsHuman) ?? State.Players.FirstOrDefault(player => !player.IsBankrupt);
            State.EndGame(tutorialWinner, "Tutorial complete");
            DebugMessage?.Invoke($"{State.ScenarioScript?.Title ?? "Tutorial"} complete. {State.VictoryCondition.Description}");
            NotifySimulationChanged();
            return true;
        }

        decimal? target = victory.TargetAmount;
        // The remaining condition types need a positive target.
        if (target is null || target <= 0m)
        {
            return false;
        }

        // The target year itself still counts; only later years are rejected.
        if (victory.TargetYear is { } targetYear && State.CurrentYear > targetYear)
        {
            return false;
        }

        // Company-based conditions credit the company's president, and companies without one are
        // skipped. Ties go to the first match in list order. Unlisted types, or DeliverCargoByYear
        // without a resource, yield no winner. OwnCompanies requires MinimumCompanyTreasury to be
        // set.
        ValteBex.Economy.Player winningPlayer = victory.Type switch
        {
            ScenarioVictoryConditionType.DeliverCargoByYear when victory.Resource is { } resource =>
                State.Companies
                    .Where(company => State.GetScenarioDelivery(company.Id, resource) >= target.Value)
                    .Select(GetCompanyPresident)
                    .FirstOrDefault(player => player is not null),
            ScenarioVictoryConditionType.ReachPlayerNetWorth => State.Players.FirstOrDefault(player => State.CalculatePlayerNetWorth(player) >= target.Value),
            ScenarioVictoryConditionType.ReachCompanySharePrice => State.Companies
                .Where(company => company.UnitPrice >= target.Value)
                .Select(GetCompanyPresident)
                .FirstOrDefault(player => player is not null),
            ScenarioVictoryConditionType.ReachCompanyRevenue => State.Companies
                .Where(company => company.OperatingRevenue >= target.Value)
                .Select(GetCompanyPresident)
                .FirstOrDefault(player => player is not null),
            ScenarioVictoryConditionType.ServiceCities => State.Players.FirstOrDefault(player => State.CountPlayerServicedCities(player.Id) >= target.Value),
            ScenarioVictoryConditionType.CompleteContracts => State.Players.FirstOrDefault(player => State.CountPlayerCompletedContracts(player.Id) >= target.Value),
            ScenarioVictoryConditionType.OwnCompanies => State.Players.FirstOrDefault(player => State.CountQualifiedPlayerCompanies(player.Id, victory.MinimumCompanyTreasury!.Value) >= target.Value),
            _ => null
        };

        if (winningPlayer is null)
        {
            return false;
        }

        // Net worth, share price and revenue wins use the generic wording.
        string reason = victory.Type switch
        {
            ScenarioVictoryConditionType.DeliverCargoByYear => $"{winningPlayer.Name} was first to deliver {target:0} units of {victory.Resource}.",
            ScenarioVictoryConditionType.ServiceCities => $"{winningPlayer.Name} was first to serve {target:0} cities with active rail services.",
            ScenarioVictoryConditionType.CompleteContracts => $"{winningPlayer.Name} was first to complete {target:0} public or private contracts.",
            ScenarioVictoryConditionType.OwnCompanies => $"{winningPlayer.Name} was first to preside over {target:0} companies with at least {victory.MinimumCompanyTreasury.GetValueOrDefault():C0} treasury each.",
            _ => $"{winningPlayer.Name} completed the scenario objective."
        };

        if (victory.AllowHumanWinnerToContinue && winningPlayer.IsHuman)
        {
            // Leave the session running so the winner may continue for medals.
            State.SecuredScenarioWinnerId = winningPlayer.Id;
            State.SecuredScenarioVictoryReason = reason;
            State.ScenarioVictoryContinuationChosen = false;
            DebugMessage?.Invoke($"{reason} Victory secured; the scenario may continue for medals.");
            NotifySimulationChanged();
            return true;
        }

        State.EndGame(winningPlayer, reason);
        QueueScenarioWinLegacyDraft(winningPlayer);
        RecordFinancialHistory("Objective completed");
        DebugMessage?.Invoke(reason);
        NotifySimulationChanged();
        return true;
    }

    private ValteBex.Economy.Player GetSecuredScenarioWinner()
    {
        // Null when no id is stored or the id matches no player.
        return State.SecuredScenarioWinnerId is { } winnerId
            ? State.Players.FirstOrDefault(player => player.Id == winnerId)
            : null;
    }

    private void AdvanceTutorial()
    {
        // The stage index is read before Advance, because the completed stage is the one that was
        // current before advancing.
        int before = State.ScenarioScriptProgress.StageIndex;
        int advancedBy = ScenarioScriptRuntime.Advance(State);
        if (advancedBy <= 0)
        {
            return;
        }

        List<ScenarioScriptStage> stages = State.ScenarioScript?.Stages ?? new List<ScenarioScriptStage>();
        // Clamping to the last stage keeps the title lookup in range when advancing moves the
        // index past the end.
        int completedStageIndex = Math.Min(before, stages.Count - 1);
        DebugMessage?.Invoke($"Objective complete: {stages[completedStageIndex].Title}.");
        // The next stage is announced only while stages remain.
        if (!State.ScenarioScriptProgress.IsComplete)
        {
            DebugMessage?.Invoke($"Next: {stages[State.ScenarioScriptProgress.StageIndex].Title}");
        }

        NotifySimulationChanged();
    }
}
