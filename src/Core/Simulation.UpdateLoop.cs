/*
 * Runs the game's time step and its year-end and monthly money rules. Update advances the clock
 * and pays scheduled investment returns. When the year rolls over, it runs the year-end sequence.
 * It then steps the monthly insolvency clock and checks the end conditions. Finally it advances
 * trains, factories, construction, contracts, requests and AI turns. Company settlement splits
 * each year's net result into dividends and retained earnings, then revalues the share price. AI
 * players take turns in name order, each with its own cooldown. Roguelike campaigns queue legacy
 * drafts at the start, on decade years and on a campaign win. Auctions and mergers have their own
 * real-time entry points.
 */
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Requests;
using System.Text.Json;
using ValteBex.Trains;
using ValteBex.World;
using ValteBex.Scenarios;
using ValteBex.Campaign;
using ValteBex.News;
using ValteBex.Ai;
namespace ValteBex.Core;

public partial class Simulation
{
    /// <summary>
    /// Charges each of the company's trains that has no assigned service 20% of its yearly
    /// maintenance cost. Trains whose share is zero or less are dropped from the list. The total is
    /// recorded once against the company and then split back across the trains.
    /// </summary>
    private void RecordCompanyParkedTrainMaintenanceCost(ValteBex.Economy.Company company)
    {
        List<(ValteBex.Trains.CompanyTrain Train, decimal Cost)> parkedTrains = State.CompanyTrains
            .Where(train => train.CompanyId == company.Id && !train.AssignedServiceId.HasValue)
            .Select(train => (train, ValteBex.Trains.TrainStateMachine.GetMaintenanceCostPerYear(State, train) * 0.20m))
            .Where(item => item.Item2 > 0m)
            .ToList();
        // The total is rounded to whole units: shares of 100.4 and 50.3 sum to 150.7 and are
        // recorded as 151. Nothing is recorded if the total is zero or less, so the weight used
        // below is never zero.
        decimal recordedCost = Math.Round(parkedTrains.Sum(item => item.Cost), 0, MidpointRounding.AwayFromZero);
        if (recordedCost <= 0m)
        {
            return;
        }

        // The amount split across trains is the change actually seen in OperatingCosts, not
        // recordedCost itself, so the per-train totals follow the company's books.
        decimal operatingCostsBeforeRecording = company.OperatingCosts;
        company.RecordOperatingCost(recordedCost);
        decimal recordedOperatingCost = company.OperatingCosts - operatingCostsBeforeRecording;
        decimal recordedWeight = parkedTrains.Sum(item => item.Cost);
        decimal apportionedCost = 0m;
        for (int index = 0; index < parkedTrains.Count; index++)
        {
            var item = parkedTrains[index];
            // Each train's share is rounded to cents and the last train takes the remainder, so
            // the shares add up exactly. For 151 over weights 100.4 and 50.3, the first train gets
            // 100.60 and the last gets 50.40.
            var allocatedCost = index == parkedTrains.Count - 1
                ? recordedOperatingCost - apportionedCost
                : Math.Round(recordedOperatingCost * item.Cost / recordedWeight, 2, MidpointRounding.AwayFromZero);
            item.Train.LifetimeOperatingCosts += allocatedCost;
            apportionedCost += allocatedCost;
        }
        DebugMessage?.Invoke($"{company.Name} parked-train maintenance: {recordedCost:C0} for {parkedTrains.Count} unassigned train(s).");
    }

    /// <summary>
    /// Chooses a branch by the sign of OperatingRevenue (net). In every branch, gross revenue minus
    /// operating costs is what reaches or leaves the treasury. Net drives the dividend and the
    /// valuation, and the yearly totals are cleared last.
    /// </summary>
    private void SettleCompanyOperatingRevenue(ValteBex.Economy.Company company)
    {
        decimal net = company.OperatingRevenue;
        decimal retainedRevenue = company.GrossOperatingRevenue - company.OperatingCosts;

        // On a loss no dividend is paid. The treasury still takes the retained figure, either
        // credited or charged as an operating loss, and the company is revalued with zero
        // dividends.
        if (net < 0m)
        {
            decimal loss = Math.Abs(net);
            decimal priceBeforeLoss = company.UnitPrice;

            if (retainedRevenue > 0m)
            {
                company.ReceiveRevenue(retainedRevenue);
            }
            else if (retainedRevenue < 0m)
            {
                company.ApplyOperatingLoss(Math.Abs(retainedRevenue));
            }

            RevalueCompany(company, net, 0m);

            DebugMessage?.Invoke(
                $"{company.Name} year end: revenue {company.GrossOperatingRevenue:C0}, " +
                $"cargo purchases {company.CargoPurchaseCosts:C0}, costs {company.OperatingCosts:C0}, " +
                $"loss {loss:C0}; {(retainedRevenue < 0m ? "treasury reduced, " : string.Empty)}" +
                $"no dividend, share price {priceBeforeLoss:C0} -> {company.UnitPrice:C0}.");
            // The totals are cleared only after the log, which reads them, and after revaluation,
            // so next year starts from zero.
            company.ClearOperatingRevenue();
            return;
        }

        if (net == 0m)
        {
            if (retainedRevenue > 0m)
            {
                company.ReceiveRevenue(retainedRevenue);
            }
            else if (retainedRevenue < 0m)
            {
                company.ApplyOperatingLoss(Math.Abs(retainedRevenue));
            }

            RevalueCompany(company, net, 0m);
            company.ClearOperatingRevenue();
            return;
        }

        // Insolvent companies pay nothing. Otherwise the budget is net times the payout ratio,
        // rounded to whole units: 10,000 at 0.4 gives 4,000.
        decimal payoutRatio = company.IsInsolvent ? 0m : company.DividendPayoutRatio;
        decimal dividendBudget = Math.Round(net * payoutRatio, 0, MidpointRounding.AwayFromZero);
        // Starts from the retained revenue minus the full budget. Parts of the budget that are not
        // paid out are added back below.
        decimal retainedEarnings = retainedRevenue - dividendBudget;

        decimal playerDividendTotal = 0m;
        decimal treasuryDividend = 0m;
        // The per-share amount is not rounded. For example, 4,000 over 1,000 issued units is 4 per
        // share.
        decimal perShareDividend = company.IssuedUnits > 0
            ? dividendBudget / company.IssuedUnits
            : 0m;
        // A dividend record is written whenever shares are issued, even when the per-share amount
        // is zero.
        if (company.IssuedUnits > 0)
        {
            State.StockDividends.Add(new StockDividend
            {
                StockId = company.Id,
                Market = StockTradeMarket.Railway,
                ElapsedSeconds = State.Clock.ElapsedSeconds,
                PerShare = perShareDividend
            });
        }

        if (company.IssuedUnits > 0 && dividendBudget > 0m)
        {
            // Dividends on treasury-held units stay with the company and are added back to
            // retained earnings after the loop. Units held outside player positions and the
            // treasury are not paid here, and their part of the budget does not return to retained
            // earnings.
            treasuryDividend = perShareDividend * company.TreasuryUnits;
            foreach (var position in State.EquityPositions.Where(position =>
                position.CompanyId == company.Id &&
                position.Units > 0))
            {
                // Positions whose owner is not in the player list are skipped without payment.
                var holder = State.Players.FirstOrDefault(player => player.Id == position.OwnerId);
                if (holder is null)
                {
                    continue;
                }

                decimal payment = perShareDividend * position.Units;
                holder.Cash += payment;
                State.PersonalDividendPayments.Add(new PersonalDividendPayment
                {
                    PlayerId = holder.Id,
                    FactoryId = company.Id,
                    SiteName = company.Name,
                    Amount = payment,
                    ElapsedSeconds = State.Clock.ElapsedSeconds
                });
                playerDividendTotal += payment;
            }

            retainedEarnings += treasuryDividend;
        }
        else
        {
            // With no issued units, or a zero budget, the whole budget returns to retained
            // earnings.
            retainedEarnings += dividendBudget;
        }

        // Only a positive amount is credited. A negative retained figure in this branch is not
        // applied to the treasury.
        if (retainedEarnings > 0m)
        {
            company.ReceiveRevenue(retainedEarnings);
        }

        // The valuation is told only the dividends that left the company, which excludes the
        // treasury share, or zero when no units are issued.
        RevalueCompany(company, net, company.IssuedUnits > 0 ? dividendBudget - treasuryDividend : 0m);

        DebugMessage?.Invoke(
            $"{company.Name} year end: revenue {company.GrossOperatingRevenue:C0}, " +
            $"commodity sales {company.CommoditySalesRevenue:C0}, cargo purchases {company.CargoPurchaseCosts:C0}, " +
            $"costs {company.OperatingCosts:C0}, net {net:C0}; " +
            $"dividend {dividendBudget:C0} ({perShareDividend:C2}/share, {playerDividendTotal:C0} to players); " +
            $"retained {retainedEarnings:C0}.");
        company.ClearOperatingRevenue();
    }

    /// <summary>
    /// Adds factory investment income to the year's profit before settling the valuation. It then
    /// evaluates again only to report the net assets, the average profit and the target price next
    /// to the price change.
    /// </summary>
    private void RevalueCompany(
        ValteBex.Economy.Company company,
        decimal profit,
        decimal dividendsPaid)
    {
        decimal priceBeforeYear = company.UnitPrice;
        CompanyValuationService.SettleYear(
            State,
            company,
            profit + company.FactoryInvestmentIncome,
            dividendsPaid);
        var valuation = CompanyValuationService.Evaluate(State, company);

        DebugMessage?.Invoke(
            $"{company.Name} valuation: net assets {valuation.NetAssets:C0}, " +
            $"average annual profit {valuation.AverageProfit:C0}, target {valuation.TargetPrice:C2}/share; " +
            $"price {priceBeforeYear:C2} -> {company.UnitPrice:C2}.");
    }

    public void Update(double deltaSeconds)
    {
        // A finished game or a pending victory decision halts the simulation. An active opening
        // auction also freezes game time, because it is advanced separately by
        // UpdateOpeningCompanyAuction.
        if (State.IsGameOver || State.IsScenarioVictoryDecisionPending)
        {
            return;
        }
            if (State.OpeningCompanyAuction.IsActive)
            {
                return;
            }


        if (FactoryInvestmentService.TryOpenDueProposals(State))
        {
            NotifySimulationChanged();
        }
        // Taken before the clock moves. On a year-change tick, only these players are passed to
        // the bankruptcy step. On other ticks null is passed and every player is checked.
        HashSet<System.Guid> playersInArrearsBeforeAdvance = State.Players
            .Where(player => player.HasLoanArrears)
            .Select(player => player.Id)
            .ToHashSet();
        // Returns true when the calendar year rolled over during this advance.
        bool yearChanged = State.Clock.Advance(deltaSeconds);
        if (FactoryInvestmentService.PayScheduledReturns(State))
        {
            NotifySimulationChanged();
        }

        foreach (var city in State.World.Cities)
        {
            city.UpdateMarketAvailability(State.CurrentYear);
        }
        if (PortInvestmentService.PayScheduledReturns(State))
        {
            NotifySimulationChanged();
        }

        SimulationTick?.Invoke();

        // Year-end order matters. Revenue and investment returns are settled before the money
        // markers are drained and before the financial history sample that the news issue compares
        // against.
        if (yearChanged)
        {
            AnnounceTrainLifecycleChanges();
            AnnounceFactoryAvailability();
            RunRevenueCycle();
            FactoryInvestmentService.AdvanceYear(State);
            DrainMoneyMarkers();
            RunPlayerLoanRepayments();
            RunCityGrowth();
            RunFreightEconomyGrowth();
            RunCargoMarketYearEnd();
            QueueDecadeLegacyDraft();
            RecordFinancialHistory("Year end");
            // One issue a year, after the year-end sample so the issue compares the year just
            // closed with the one before.
            GenerateNewsIssue();
            foreach (var notice in ScenarioRegionalMapService.AdvanceYear(State))
            {
                ScenarioRegionsRevealed?.Invoke(notice);
            }
            YearEnded?.Invoke(State.CurrentYear);
            NotifySimulationChanged();
        }

        // Runs on every tick, including year-change ticks, after the year-end work.
        RunCompanyInsolvencyClock(deltaSeconds, yearChanged ? playersInArrearsBeforeAdvance : null);

        // The insolvency step can end the game when the only human player is declared bankrupt.
        if (State.IsGameOver)
        {
            return;
        }

        AdvanceTutorial();
        // Scenario objectives are checked both before and after this tick's subsystems run.
        if (TryEndGameFromScenarioObjective())
        {
            return;
        }

        // Reaching the end year ends the game before any train or factory moves in this tick.
        if (State.CurrentYear >= State.EndYear)
        {
            EndGame();
            return;
        }

        // Each subsystem runs inside a using block, so its time is measured under the given label.
        bool trainsChanged;
        using (ValteBex.Diagnostics.PerformanceDiagnostics.Measure("Simulation.Trains"))
            trainsChanged = TrainStateMachine.Update(State, deltaSeconds);
        using (ValteBex.Diagnostics.PerformanceDiagnostics.Measure("Simulation.Factories"))
            foreach (var factory in State.World.Factories)
            {
                factory.AdvanceProduction(deltaSeconds);
            }

        DrainContractMessages();
        DrainStationMessages();
        DrainMoneyMarkers();

        ResolveAiUpgradeDrafts();
        using (ValteBex.Diagnostics.PerformanceDiagnostics.Measure("Simulation.PassengerPools"))
            State.UpdatePassengerPools(deltaSeconds);
        bool constructionChanged;
        using (ValteBex.Diagnostics.PerformanceDiagnostics.Measure("Simulation.Construction"))
            constructionChanged = State.UpdateConstruction((float)deltaSeconds);
        using (ValteBex.Diagnostics.PerformanceDiagnostics.Measure("Simulation.Contracts"))
            RunPublicContracts(deltaSeconds);
        bool requestsChanged = RailwayRequestService.Advance(State);
        requestsChanged |= RailwayRequestService.CheckNonTrainCompletion(State);
        // Notifications from AI plans and turns are grouped into a batch. The finally block closes
        // the batch even if AI code throws. The change flags collected above raise at most one
        // notification.
        BeginNotificationBatch();
        bool aiPlanChanged = false;
        try
        {
            using (ValteBex.Diagnostics.PerformanceDiagnostics.Measure("AI.ApplyCompletedPlans"))
                aiPlanChanged = AiDecisionsAreAvailable() && ValteBex.Ai.AiDirector.ApplyCompletedPlans(this);
            using (ValteBex.Diagnostics.PerformanceDiagnostics.Measure("AI.RunTurns"))
                RunAiTurns(deltaSeconds);
            if (trainsChanged || aiPlanChanged || constructionChanged || requestsChanged) NotifySimulationChanged();
        }
        finally
        {
            EndNotificationBatch();
        }
        // Re-checked after the AI and construction changes of this tick.
        AdvanceTutorial();
        if (TryEndGameFromScenarioObjective())
        {
            return;
        }
    }


    /// <summary>
    /// Runs on real time rather than game time and notifies only when the auction service reports a
    /// change.
    /// </summary>
    public bool UpdateOpeningCompanyAuction(double realDeltaSeconds)
    {
        bool changed = ValteBex.Auctions.OpeningCompanyAuctionService.Update(State, realDeltaSeconds);
        if (changed) NotifySimulationChanged();
        return changed;
    }

    /// <summary>
    /// A lighter step for the client: it moves the clock, trains, factories, passenger pools and
    /// construction. The year change from Advance is ignored, so no year-end, insolvency, contract,
    /// AI or notification work runs.
    /// </summary>
    public void UpdateClientPrediction(double deltaSeconds)
    {
        if (State.IsGameOver || deltaSeconds <= 0d) return;
        State.Clock.Advance(deltaSeconds);
        ValteBex.Trains.TrainStateMachine.Update(State, deltaSeconds);
        foreach (var factory in State.World.Factories) factory.AdvanceProduction(deltaSeconds);
        State.UpdatePassengerPools(deltaSeconds);
        State.UpdateConstruction((float)deltaSeconds);
        SimulationTick?.Invoke();
    }

    public void UpdateAuctionHouse(double realDeltaSeconds)
    {
        // Even when a scenario disables auctions, they still run while a receivership sale is
        // pending.
        if (State.ScenarioDisableAuctions && !ValteBex.Auctions.AuctionHouseService.HasPendingReceivership(State)) return;
        var previousLot = State.AuctionHouse.CurrentSession?.CurrentLot;
        var previousStatus = previousLot?.Status;
        var result = ValteBex.Auctions.AuctionHouseService.Update(State, realDeltaSeconds);
        foreach (string message in result.Messages)
        {
            DebugMessage?.Invoke(message);
        }

        // The lot status is captured before the update. The resolved event fires only for the lot
        // that was live and became sold or passed during this update.
        bool lotClosed = previousLot is not null &&
                         previousStatus == ValteBex.Auctions.AuctionLotStatus.Live &&
                         previousLot.Status is ValteBex.Auctions.AuctionLotStatus.Sold or ValteBex.Auctions.AuctionLotStatus.Passed;
        if (lotClosed)
        {
            RaiseAuctionLotResolved(previousLot);
        }

        if (result.StateChanged)
        {
            NotifySimulationChanged();
        }
    }

    /// <summary>
    /// Counts down game seconds and runs one monthly step each time the counter reaches zero,
    /// adding ContractCadenceSeconds back for each step. For example, with the counter at 10 and a
    /// cadence of 30, a delta of 45 gives -35, so two steps run and the counter ends at 25.
    /// </summary>
    private void RunCompanyInsolvencyClock(
        double deltaSeconds,
        IReadOnlySet<System.Guid> playersInArrearsBeforeAdvance)
    {
        if (deltaSeconds <= 0d)
        {
            return;
        }

        _insolvencySecondsUntilCheck -= deltaSeconds;
        while (_insolvencySecondsUntilCheck <= 0d)
        {
            _insolvencySecondsUntilCheck += ContractCadenceSeconds;
            // When the scenario disables receivership, every company's insolvency months and
            // warning flag are reset on each step instead.
            if (State.ScenarioDisableCompanyReceivership)
            {
                foreach (var suspendedCompany in State.Companies)
                {
                    suspendedCompany.ConsecutiveInsolventMonths = 0;
                    suspendedCompany.InsolvencyWarningIssued = false;
                }
            }
            else foreach (var company in State.Companies.ToList())
            {
                var notice = CompanyReceivershipService.AdvanceMonth(State, company);
                if (notice is null)
                {
                    continue;
                }

                if (notice.EnteredReceivership)
                {
                    // Makes sure a receivership sale exists and reports its opening bid.
                    var receivershipLot = ValteBex.Auctions.AuctionHouseService.EnsureReceivershipSale(State, company);
                    DebugMessage?.Invoke(
                        $"{company.Name} has remained below £0 for a full year and is now under auction. " +
                        $"Its complete railway will be offered from {receivershipLot.OpeningBid:C0}; " +
                        "without a buyer it will be removed from the game.");
                }
                else
                {
                    DebugMessage?.Invoke(
                        $"Financial warning: {company.Name} has spent six months below £0 treasury. " +
                        "Raise cash by selling or auctioning trains, issuing shares, selling " +
                        "shares to the market, or completing a public contract.");
                }

                CompanyInsolvencyNoticeRaised?.Invoke(notice);
                NotifySimulationChanged();
            }

            foreach (var player in State.Players.ToList())
            {
                if (playersInArrearsBeforeAdvance is not null &&
                    !playersInArrearsBeforeAdvance.Contains(player.Id))
                {
                    continue;
                }

                var notice = PlayerBankruptcyService.AdvanceMonth(State, player);
                if (notice is null)
                {
                    continue;
                }

                if (notice.DeclaredBankrupt)
                {
                    string heldPresidencies = notice.LostPresidencies.Count == 0
                        ? "They held no railway presidencies."
                        : "Lost presidencies: " + string.Join(", ", notice.LostPresidencies) + ".";
                    DebugMessage?.Invoke(
                        $"{player.Name} has remained in loan arrears for a full year and has been declared bankrupt. " +
                        $"Their shares were seized into the public market and they have gone to debtors' prison. {heldPresidencies}");
                }
                else
                {
                    DebugMessage?.Invoke(
                        $"Personal finance warning: {player.Name} has spent six months in loan arrears. " +
                        "They have six months to repay the overdue debt before bankruptcy.");
                }

                PlayerInsolvencyNoticeRaised?.Invoke(notice);
                NotifySimulationChanged();

                // A bankrupt human who is the only human player ends the game with no winner.
                if (notice.DeclaredBankrupt && player.IsHuman &&
                    State.Players.Count(candidate => candidate.IsHuman) == 1)
                {
                    State.EndGame(
                        null,
                        $"{player.Name} was declared bankrupt after twelve months in loan arrears and sent to debtors' prison.");
                    RecordFinancialHistory("Player bankruptcy");
                    NotifySimulationChanged();
                }
            }
        }
    }

    /// <summary>
    /// A non-null message from the merger service signals a change worth logging and notifying.
    /// </summary>
    public void UpdateCompanyMerger(double realDeltaSeconds)
    {
        string? message = CompanyMergerService.Update(State, realDeltaSeconds);
        if (message is null)
        {
            return;
        }

        DebugMessage?.Invoke(message);
        NotifySimulationChanged();
    }

    public event Action<string>? DebugMessage;

    public void AddDebugMessage(string message)
    {
        DebugMessage?.Invoke(message);
    }

    /// <summary>
    /// Builds a snapshot and generates an issue. If an issue for that year already exists, it is
    /// discarded, so each year has at most one issue.
    /// </summary>
    private void GenerateNewsIssue()
    {
        var snapshot = NewsSnapshotBuilder.Build(State);
        var issue = NewsIssueGenerator.Generate(snapshot);
        if (State.NewsIssues.Any(existing => existing.Year == issue.Year))
        {
            return;
        }

        State.NewsIssues.Add(issue);
        NewsIssueGenerated?.Invoke(issue);
        DebugMessage?.Invoke(issue.Masthead + ": " + issue.Headline);
    }

    /// <summary>
    /// Every tick lowers the shared countdown and every cooldown. Cooldowns can go below zero, and
    /// players with no entry count as zero. At most one AI turn runs per check.
    /// </summary>
    private void RunAiTurns(double deltaSeconds)
    {
        if (deltaSeconds <= 0d || !AiDecisionsAreAvailable())
        {
            return;
        }

        _aiSecondsUntilTurn -= deltaSeconds;
        foreach (var playerId in _aiCooldownByPlayerId.Keys.ToList())
        {
            _aiCooldownByPlayerId[playerId] -= deltaSeconds;
        }

        if (_aiSecondsUntilTurn <= 0d)
        {
            RunNextAiTurn();
            // The countdown is zero or less here, so the Max always resets it to exactly
            // AiDecisionCheckSeconds and any overshoot is dropped.
            _aiSecondsUntilTurn = Math.Max(_aiSecondsUntilTurn + AiDecisionCheckSeconds, AiDecisionCheckSeconds);
        }
    }

    /// <summary>
    /// Players are sorted by name, so turn order is stable. The search starts at the stored index,
    /// wraps around, and the first player whose cooldown has expired takes the turn. With A, B and
    /// C, an index of 1 and B cooling down, C plays and the index becomes 0. Returns false if
    /// nobody is ready.
    /// </summary>
    private bool RunNextAiTurn()
    {
        var aiPlayers = State.Players
            .Where(player => !player.IsHuman && !player.IsBankrupt)
            .OrderBy(player => player.Name)
            .ToList();
        if (aiPlayers.Count == 0)
        {
            return false;
        }

        if (_nextAiPlayerIndex >= aiPlayers.Count)
        {
            // The index refers to a position in the sorted list, so it is wrapped when the list
            // has shrunk.
            _nextAiPlayerIndex = 0;
        }

        for (int offset = 0; offset < aiPlayers.Count; offset++)
        {
            int index = (_nextAiPlayerIndex + offset) % aiPlayers.Count;
            var player = aiPlayers[index];
            if (_aiCooldownByPlayerId.GetValueOrDefault(player.Id) > 0d)
            {
                continue;
            }

            _nextAiPlayerIndex = (index + 1) % aiPlayers.Count;
            ValteBex.Ai.AiDirector.TakeTurn(this, player);
            _aiCooldownByPlayerId[player.Id] = GetAiTurnCooldownSeconds(player.AiDifficulty);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Restarts the schedule. While the scenario start delay is active, cooldowns are set to zero
    /// so that AI players can act as soon as the delay ends. Otherwise each player gets the opening
    /// delay or the normal cooldown for its difficulty.
    /// </summary>
    private void ResetAiTurnSchedule(bool useOpeningDelay)
    {
        _aiSecondsUntilTurn = AiDecisionCheckSeconds;
        _nextAiPlayerIndex = 0;
        _aiCooldownByPlayerId.Clear();
        bool delayCompetition = IsScenarioAiStartDelayActive();
        foreach (var player in State.Players.Where(player => !player.IsHuman && !player.IsBankrupt))
        {
            _aiCooldownByPlayerId[player.Id] = delayCompetition
                ? 0d
                : useOpeningDelay ? GetAiOpeningDelaySeconds(player.AiDifficulty) : GetAiTurnCooldownSeconds(player.AiDifficulty);
        }
    }

    /// <summary>
    /// AI players act only when they are enabled, the scenario allows their decisions and no start
    /// delay is running.
    /// </summary>
    private bool AiDecisionsAreAvailable() => EnableAiPlayers && !State.ScenarioDisableAiDecisions && !IsScenarioAiStartDelayActive();

    /// <summary>
    /// A delay of zero or less never blocks. Otherwise the delay holds while no human track has
    /// been recorded, and then for delayMonths times AiMonthSeconds after it was recorded.
    /// </summary>
    private bool IsScenarioAiStartDelayActive()
    {
        int delayMonths = State.ScenarioAiStartDelayAfterHumanTrackMonths;
        if (delayMonths <= 0) return false;
        RecordScenarioAiDelayStartIfHumanTrackExists();
        return State.ScenarioAiStartDelayBeganAtElapsedSeconds is not { } delayStart ||
            State.Clock.ElapsedSeconds < delayStart + delayMonths * AiMonthSeconds;
    }

    /// <summary>
    /// Records the start time once, on the first tick where any edge is owned by a company whose
    /// president is a human player.
    /// </summary>
    private void RecordScenarioAiDelayStartIfHumanTrackExists()
    {
        if (State.ScenarioAiStartDelayAfterHumanTrackMonths <= 0 || State.ScenarioAiStartDelayBeganAtElapsedSeconds.HasValue) return;
        var humanPlayerIds = State.Players.Where(player => player.IsHuman).Select(player => player.Id).ToHashSet();
        var humanCompanyIds = State.Companies.Where(company => company.PresidentId is { } playerId &&
            humanPlayerIds.Contains(playerId)).Select(company => company.Id).ToHashSet();
        if (State.World.Edges.Any(edge => edge.OwnerCompanyId is { } companyId &&
            humanCompanyIds.Contains(companyId)))
            State.ScenarioAiStartDelayBeganAtElapsedSeconds = State.Clock.ElapsedSeconds;
    }

    /// <summary>
    /// The listed difficulties wait between 25 and 12.5 seconds before their first turn; any other
    /// value waits 10.
    /// </summary>
    private static double GetAiOpeningDelaySeconds(AiDifficulty difficulty) => difficulty switch
    {
        AiDifficulty.Porter => 25d,
        AiDifficulty.Fireman => 20d,
        AiDifficulty.Engineer => 15d,
        AiDifficulty.Dispatcher => 12.5d,
        _ => 10d
    };

    /// <summary>
    /// Seconds between turns for the same player, from 20 down to 12.5 for the listed difficulties;
    /// any other value waits 10.
    /// </summary>
    private static double GetAiTurnCooldownSeconds(AiDifficulty difficulty) => difficulty switch
    {
        AiDifficulty.Porter => 20d,
        AiDifficulty.Fireman => 17.5d,
        AiDifficulty.Engineer => 15d,
        AiDifficulty.Dispatcher => 12.5d,
        _ => 10d
    };



    /// <summary>
    /// For roguelike campaigns only. The key combines the scenario id with the starting year.
    /// </summary>
    private void QueueStartingLegacyDraft()
    {
        if (!State.IsRoguelikeCampaign)
        {
            return;
        }

        State.QueueLegacyUpgradeDraft(
            LegacyUpgradeDraftReason.ScenarioStart,
            State.StartingYear,
            State.ScenarioName,
            $"{State.ScenarioId}:start:{State.StartingYear}");
        DebugMessage?.Invoke("Legacy charter choice available.");
    }

    /// <summary>
    /// Queues a draft only on years that are a whole number of decades after the start, never on
    /// the starting year itself: a start of 1850 gives 1860, 1870 and so on. The HashSet Add stops
    /// the same year from being queued twice.
    /// </summary>
    private void QueueDecadeLegacyDraft()
    {
        if (!State.IsRoguelikeCampaign)
        {
            return;
        }

        int year = State.CurrentYear;
        if (year <= State.StartingYear ||
            (year - State.StartingYear) % 10 != 0 ||
            !_queuedLegacyDecadeDraftYears.Add(year))
        {
            return;
        }

        State.QueueLegacyUpgradeDraft(
            LegacyUpgradeDraftReason.Decade,
            year,
            $"{year}s board review",
            $"{State.ScenarioId}:decade:{year}");
        DebugMessage?.Invoke($"Legacy decade choice available for {year}.");
    }

    /// <summary>
    /// Queues a draft only when the winner is the campaign player of a roguelike campaign. A null
    /// winner or any other winner is ignored.
    /// </summary>
    private void QueueScenarioWinLegacyDraft(Player? winner)
    {
        if (!State.IsRoguelikeCampaign ||
            winner is null ||
            State.CampaignPlayerId != winner.Id)
        {
            return;
        }

        State.QueueLegacyUpgradeDraft(
            LegacyUpgradeDraftReason.ScenarioWin,
            State.CurrentYear,
            State.ScenarioName,
            $"{State.ScenarioId}:win:{State.CurrentYear}");
        DebugMessage?.Invoke("Legacy victory choice available.");
    }
}
