/*
 * Turns the human player's company actions from the UI panels (share trades, buybacks, operations
 * improvements, mergers, merger votes and company founding) into game commands, applies them
 * through ApplyGameCommand and reports the outcome in the game message log. Actions that can end
 * in a celebration store a pending celebration before the command runs, try to show it afterwards,
 * and clear it when the command throws. The second half drives playtest telemetry:
 * ConfigureDecisionTelemetryUi wires panel callbacks once, and UpdateDecisionTelemetryUi reports
 * on each call which views are open. That reporting runs only in the "last-harbour" scenario, and
 * at most every 500 ms it records, through RecordStrategicViewData, the data those views expose.
 * _telemetryWasPlaying, _nextTelemetryDataAt and _telemetryMarketPrices carry state between calls.
 */
using Godot;
using System;
using System.Linq;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.UI;
using ValteBex.World;
using ValteBex.Trains;
using ValteBex.Economy;
using ValteBex.Diagnostics;
using ValteBex.Scenarios;

namespace ValteBex.UI;

public partial class Main : Control
{
    /// <summary>
    /// Selects the company before the human-player check, so the selection changes even when the
    /// trading panel is not opened; First throws if no company has the id.
    /// </summary>
    private void OnCompanyTradeSharesRequested(Guid companyId)
    {
        SelectCompany(companyId);
        var player = GetHumanPlayer();
        if (player is null) return;
        var company = _simulation.State.Companies.First(c => c.Id == companyId);
        // The panel opens on public purchase whenever the market holds any units, otherwise on
        // direct subscription; for example, 0 public units opens it on BuyCompany.
        var action = _simulation.State.GetPublicMarketUnits(company) > 0 ? ShareTradeAction.BuyPublic : ShareTradeAction.BuyCompany;
        _shareTradingPanel.Open(_simulation.State, company, player, action);
    }

    /// <summary>
    /// Player and company lookups sit outside the try, so a missing id throws from First instead of
    /// producing a "Share trade failed" message.
    /// </summary>
    private void OnShareTradeRequested(ShareTradeAction action, Guid playerId, Guid companyId, int units)
    {
        var player = _simulation.State.Players.First(p => p.Id == playerId);
        var company = _simulation.State.Companies.First(c => c.Id == companyId);

        try
        {
            // An unknown action throws here, before any celebration is captured, and the catch
            // turns it into a failure message.
            var celebrationKind = action switch
            {
                ShareTradeAction.BuyPublic => CapitalCelebrationKind.TradeBuyPublic,
                ShareTradeAction.BuyCompany => CapitalCelebrationKind.TradeBuyCompany,
                ShareTradeAction.SellPublic => CapitalCelebrationKind.TradeSellPublic,
                _ => throw new InvalidOperationException("Unknown share trade action."),
            };
            // The celebration is captured before the command changes state; the catch resets it,
            // so a failed trade never leaves a celebration waiting to be shown later.
            _pendingCapitalCelebration = CaptureCapitalCelebration(celebrationKind, company, player, units);
            ICommand command = action switch
            {
                ShareTradeAction.BuyPublic => new BuyPublicUnitsCommand(playerId, companyId, units),
                ShareTradeAction.BuyCompany => new AcquireUnitsCommand(playerId, companyId, units),
                ShareTradeAction.SellPublic => new SellUnitsCommand(playerId, companyId, units),
                _ => throw new InvalidOperationException("Unknown share trade action."),
            };
            ApplyGameCommand(command);
            TryShowPendingCapitalCelebration();
            // The default arm covers SellPublic; no other value can reach this point because the
            // first switch has already thrown for it.
            var verb = action switch
            {
                ShareTradeAction.BuyPublic => "bought from the public market",
                ShareTradeAction.BuyCompany => "subscribed directly from the company",
                _ => "sold to the public market",
            };
            // Chooses singular or plural from the count, e.g. 1 gives "1 share" and 3 gives "3
            // shares".
            AddGameMessage($"{player.Name} {verb}: {units} {(units == 1 ? "share" : "shares")} in {company.Name}.");
            RefreshSelectedCompanyServices();
        }
        catch (InvalidOperationException exception)
        {
            _pendingCapitalCelebration = null;
            AddGameMessage("Share trade failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Presidency is checked before anything is captured or applied, so a refused buyback leaves no
    /// pending celebration behind.
    /// </summary>
    private void OnCompanyBuyBackRequested(Guid companyId, int units)
    {
        var company = _simulation.State.Companies.First(candidate => candidate.Id == companyId);
        var human = GetHumanPlayer();
        if (human is null || company.PresidentId != human.Id)
        {
            AddGameMessage("Only " + company.Name + "'s president can buy back public shares.");
            return;
        }

        try
        {
            _pendingCapitalCelebration = CaptureCapitalCelebration(
                CapitalCelebrationKind.MarketBuyback,
                company,
                human,
                units);
            ApplyGameCommand(new BuyBackPublicUnitsCommand(human.Id, companyId, units));
            TryShowPendingCapitalCelebration();
            // Unlike a share trade, a buyback adds no success message; the full Refresh is the
            // only visible result apart from the celebration.
            Refresh();
        }
        catch (InvalidOperationException exception)
        {
            _pendingCapitalCelebration = null;
            AddGameMessage("Could not buy back public shares: " + exception.Message);
        }
    }

    /// <summary>
    /// The presidency check comes first and reports a message, while a missing human player
    /// afterwards returns without any message.
    /// </summary>
    private void OnCompanyImproveRequested(Guid companyId)
    {
        var company = _simulation.State.Companies.First(c => c.Id == companyId);
        if (!HumanPlayerIsPresident(company))
        {
            AddGameMessage("Only " + company.Name + "'s president can improve operations.");
            return;
        }

        var player = GetHumanPlayer();
        if (player is null)
        {
            return;
        }

        try
        {
            // Passes 0 units because improving operations involves no share count.
            _pendingCapitalCelebration = CaptureCapitalCelebration(
                CapitalCelebrationKind.ImproveOperations,
                company,
                player,
                0);
            ApplyGameCommand(new ImproveOperationsCommand(companyId));
            TryShowPendingCapitalCelebration();
            AddGameMessage(company.Name + " improved operations.");
        }
        catch (InvalidOperationException exception)
        {
            _pendingCapitalCelebration = null;
            AddGameMessage("Could not improve " + company.Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Mergers capture no celebration and add no success message; Refresh runs only when the
    /// proposal command succeeds.
    /// </summary>
    private void OnCompanyMergerRequested(Guid acquiringCompanyId, Guid targetCompanyId, int offerPercent)
    {
        var player = GetHumanPlayer();
        if (player is null)
        {
            return;
        }

        try
        {
            ApplyGameCommand(new ProposeCompanyMergerCommand(player.Id, acquiringCompanyId, targetCompanyId, offerPercent));
            Refresh();
        }
        catch (InvalidOperationException exception)
        {
            AddGameMessage("Could not announce merger: " + exception.Message);
        }
    }

    /// <summary>
    /// A recorded vote triggers neither a refresh nor a message; only a failure is reported.
    /// </summary>
    private void OnCompanyMergerVoteRequested(Guid proposalId, MergerVoteChoice vote)
    {
        var player = GetHumanPlayer();
        if (player is null)
        {
            return;
        }

        try
        {
            ApplyGameCommand(new VoteCompanyMergerCommand(player.Id, proposalId, vote));
        }
        catch (InvalidOperationException exception)
        {
            AddGameMessage("Could not record merger vote: " + exception.Message);
        }
    }

    /// <summary>
    /// Catches every exception type, not just InvalidOperationException, and writes the failure
    /// both to Godot's error output and to the game log.
    /// </summary>
    private void OnFoundCompanyRequested(FoundCompanyCommand command)
    {
        try
        {
            // The pending founding celebration is built from the command's founder, name and
            // headquarters city before the company exists, because the command has not been
            // applied yet.
            _pendingCompanyFoundingCelebration = new PendingCompanyFoundingCelebration(
                command.FounderId,
                command.Name,
                command.HeadquartersCityId);
            ApplyGameCommand(command);
            TryShowPendingCompanyFoundingCelebration();
            AddGameMessage(command.Name + " founded.");
        }
        catch (Exception exception)
        {
            _pendingCompanyFoundingCelebration = null;
            GD.PrintErr("Could not found company: " + exception.Message);
            AddGameMessage("Could not found company: " + exception.Message);
        }
    }

    /// <summary>
    /// StrategicCommandRequested is assigned and so replaced, but RouteEditCancelled is subscribed
    /// with +=, so each extra call to this method adds another cancellation handler.
    /// </summary>
    private void ConfigureDecisionTelemetryUi()
    {
        // Strategic commands from the train overview go through ApplyGameCommandWithCategory,
        // which takes the subject along with the command.
        _trainOverviewPanel.StrategicCommandRequested =
            (command, subject) => ApplyGameCommandWithCategory(command, subject);
        _trainOverviewPanel.RouteEditCancelled += () =>
            PlaytestLog.EndDraft(_simulation.State, "route", "route_edit_cancelled", _trainOverviewPanel.TelemetryCompanyId);
        // Records speed, opens a human decision holding the old and new payout percentages, runs
        // apply, then closes the decision as committed; if apply throws, the decision is never
        // closed here.
        _companyOverviewPanel.DividendDecisionRequested = (company, to, apply) =>
        {
            // Speed is logged as the simulation time scale divided by
            // SimulationRatePerDisplayedSpeed, so the value is on the displayed speed scale rather
            // than the raw rate.
            PlaytestLog.ObserveSpeed(
                _simulation.State,
                GetSimulationTimeScale() / SimulationRatePerDisplayedSpeed,
                "effective_clock_observed");
            var decision = PlaytestLog.BeginHumanDecision(
                _simulation.State,
                GetHumanPlayer()?.Id,
                "change_dividend",
                company.Id,
                new { from = company.DividendPayoutPercent, to });
            apply();
            PlaytestLog.EndHumanDecision(_simulation.State, decision, "committed");
        };
    }

    /// <summary>
    /// Telemetry counts as playing only while a game is running and no trailer capture is
    /// configured; _telemetryWasPlaying makes closing and resuming happen once per transition, not
    /// on every call.
    /// </summary>
    private void UpdateDecisionTelemetryUi()
    {
        var state = _simulation.State;
        var telemetryVisible = _gameStarted && _trailerCaptureOptions is null;
        if (!telemetryVisible)
        {
            if (_telemetryWasPlaying)
            {
                // Closing goes through the scenario log, so it does nothing when
                // _scenarioPlaytestLog is null, while resuming uses the static PlaytestLog.
                _scenarioPlaytestLog?.CloseTelemetry(_simulation.State, "left_game");
            }

            _telemetryWasPlaying = false;
            return;
        }
        if (!_telemetryWasPlaying)
        {
            PlaytestLog.ResumeTelemetry();
        }

        _telemetryWasPlaying = true;

        // The playing flag is kept for every scenario, but views and data are observed only for
        // "last-harbour".
        if (state.ScenarioId != "last-harbour")
        {
            return;
        }

        PlaytestLog.ObserveSpeed(state, GetSimulationTimeScale() / SimulationRatePerDisplayedSpeed, "effective_clock_observed");
        PlaytestLog.ObserveFocus(state, DisplayServer.GetWindowList().Any(DisplayServer.WindowIsFocused));
        var trainDepotVisible = _trainOverviewPanel?.Visible == true;
        // Route editing counts as active whenever the depot is shown, or when a route draft is
        // active on the map with the depot hidden.
        var routeEditingActive = trainDepotVisible || _trainOverviewPanel?.IsMapRouteDraftActive == true;
        // The train market is tab 0 of the depot, so it is visible only when the depot is shown on
        // that tab.
        var marketVisible = trainDepotVisible && _trainOverviewPanel?.CurrentTabIndex == 0;
        PlaytestLog.ObserveView(state, "train_market", marketVisible, _trainOverviewPanel?.TelemetryCompanyId);
        PlaytestLog.ObserveView(
            state,
            "train_depot",
            trainDepotVisible,
            _trainOverviewPanel?.TelemetryCompanyId,
            new { tab = _trainOverviewPanel?.CurrentTabIndex });

        // The route editor counts as visible only while editing is active and a draft route
        // exists.
        var routeVisible = _trainOverviewPanel is not null
            && routeEditingActive
            && _trainOverviewPanel.HasDraftRoute;
        PlaytestLog.ObserveView(state, "route_editor", routeVisible, _trainOverviewPanel?.TelemetryCompanyId);
        // On every call the route draft is either observed or ended, so closing the editor or
        // dropping the draft ends the draft as closed without commit.
        if (routeVisible && _trainOverviewPanel?.TelemetryRouteDraft is { } routeDraft)
        {
            PlaytestLog.ObserveDraft(
                state,
                "route",
                "route_edit_started",
                "route_edit_changed",
                routeDraft,
                _trainOverviewPanel.TelemetryCompanyId);
        }
        else
        {
            PlaytestLog.EndDraft(state, "route", "route_edit_closed_without_commit", _trainOverviewPanel?.TelemetryCompanyId);
        }
        // Any interaction mode other than LayTrack ends the track draft as cancelled.
        if (_mode != InteractionMode.LayTrack)
        {
            PlaytestLog.EndDraft(state, "track", "track_build_cancelled");
        }
        PlaytestLog.ObserveView(
            state,
            "company_details",
            _companyOverviewPanel?.Visible == true,
            _companyOverviewPanel?.TelemetryCompanyId);
        PlaytestLog.ObserveView(state, "stock_market", _railwayExchangePanel?.Visible == true);
        PlaytestLog.ObserveView(
            state,
            "share_trade",
            _shareTradingPanel?.Visible == true,
            _shareTradingPanel?.TelemetryCompanyId);
        PlaytestLog.ObserveView(state, ContractsDrawerKey, _publicContractsPanel?.Visible == true);
        // The `is var _` pattern always matches, so the company argument is simply the factories
        // panel's TelemetryCompanyId, null when the panel is null.
        PlaytestLog.ObserveView(
            state,
            "factory_details",
            _factoriesOverviewPanel?.Visible == true,
            _factoriesOverviewPanel?.TelemetryFactoryId is var _ ? _factoriesOverviewPanel?.TelemetryCompanyId : null,
            new { factoryId = _factoriesOverviewPanel?.TelemetryFactoryId });
        // The map factory panel counts as open only when the preview is visible in the tree and a
        // factory is selected in it.
        PlaytestLog.ObserveView(
            state,
            "factory_map_panel",
            _selectionPreview?.IsVisibleInTree() == true && _selectionPreview.TelemetryFactoryId is not null,
            _selectionPreview?.TelemetryCompanyId,
            new { factoryId = _selectionPreview?.TelemetryFactoryId });
        // The race panel counts as open only when the guide is visible in the tree and expanded.
        var racePanelOpen = _scenarioGuidePanel?.IsVisibleInTree() == true && _scenarioGuidePanel.TelemetryExpanded;
        PlaytestLog.ObserveView(state, "race_panel", racePanelOpen);
        PlaytestLog.ObserveView(state, "freight_prices", _citiesOverviewPanel?.Visible == true);
        var dispatchLogOpen = _messageLogText?.IsVisibleInTree() == true;
        PlaytestLog.ObserveView(state, "dispatch_log", dispatchLogOpen);
        // Views are observed on every call, but data is recorded at most once per 500 ms; for
        // example, a pass at 1200 ms moves the next allowed pass to 1700 ms.
        if (Time.GetTicksMsec() < _nextTelemetryDataAt)
        {
            return;
        }

        _nextTelemetryDataAt = Time.GetTicksMsec() + 500UL;
        RecordStrategicViewData();
        // Records the progress of every company in one notification, and only for scenarios where
        // a production race definition exists.
        if (racePanelOpen && ScenarioProductionRace.Definition(state) is not null)
        {
            PlaytestLog.RecordNotification(
                state,
                "charter_progress_displayed",
                "race_panel",
                "rendered_view_not_proof_of_attention",
                state.Companies.Select(company => ScenarioProductionRace.Progress(
                    state,
                    company)).ToArray(),
                "race_panel_progress");
        }
        if (dispatchLogOpen)
        {
            // Each data pass records the last 30 log entries again while the dispatch log is open.
            foreach (var entry in _messageLog.TakeLast(30))
            {
                RecordDispatchTelemetry(entry, "available_in_open_scrollable_view");
            }
        }
    }

    /// <summary>
    /// Records only the data that is on screen: cargo prices, train status for the depot's company,
    /// factory inventories and the inspected warehouse's stock.
    /// </summary>
    private void RecordStrategicViewData()
    {
        var state = _simulation.State;
        if (_citiesOverviewPanel?.Visible == true)
        {
            foreach (var resource in Enum.GetValues<ResourceType>())
            {
                var price = state.CargoMarket.GetUnitPrice(resource);
                // The first sight of a price is logged as displayed, a different price as changed
                // with the previous value, and an unchanged price not at all; for example, 10 then
                // 12 logs a change with previous 10.
                var hadPreviousPrice = _telemetryMarketPrices.TryGetValue(resource, out var previousPrice);
                if (!hadPreviousPrice || previousPrice != price)
                {
                    PlaytestLog.RecordNotification(
                        state,
                        hadPreviousPrice ? "cargo_price_changed" : "cargo_price_displayed",
                        "freight_prices",
                        "available_in_open_view_not_proof_of_attention",
                        new
                        {
                            resource,
                            price,
                            previous = hadPreviousPrice ? previousPrice : (decimal?)null,
                            change = "last_exposed_price_not_previous_simulation_tick",
                        });
                }

                _telemetryMarketPrices[resource] = price;
            }
        }
        else
        {
            // Closing the freight price view clears the cache, so reopening it logs every price
            // again as displayed.
            _telemetryMarketPrices.Clear();
        }

        var depot = _trainOverviewPanel;
        // Train status is logged only on depot tabs 1 or 3; the Visible check short-circuits, so
        // depot is non-null when CurrentTabIndex is read.
        var operationsVisible = depot?.Visible == true && depot.CurrentTabIndex is 1 or 3;
        if (operationsVisible)
        {
            foreach (var train in state.CompanyTrains.Where(t => t.CompanyId == depot!.TelemetryCompanyId))
            {
                PlaytestLog.RecordNotification(
                    state,
                    "train_status_displayed",
                    "train_depot",
                    "available_in_open_view_not_proof_of_attention",
                    new
                    {
                        train = train.Id,
                        company = train.CompanyId,
                        train.RunState,
                        loadWarning = train.LastLoadWarning,
                        lifetimeProfit = train.LifetimeProfit,
                        unassigned = train.AssignedServiceId is null || train.RunState == TrainRunState.Idle,
                    },
                    "train-status:" + train.Id);
            }
        }

        var mapFactoryId = _selectionPreview?.IsVisibleInTree() == true
            ? _selectionPreview.TelemetryFactoryId
            : null;
        // The company comes from the map preview when it has a factory selected, otherwise from
        // the factories panel.
        var telemetryCompanyId = mapFactoryId is not null
            ? _selectionPreview!.TelemetryCompanyId
            : _factoriesOverviewPanel?.TelemetryCompanyId;
        var factoryPanel = _factoriesOverviewPanel?.Visible == true;
        // Matches the map preview's factory and, while the factories panel is visible, either its
        // selected factory or, when none is selected, every factory.
        foreach (var factory in state.World.Factories.Where(f => f.Id == mapFactoryId
            || factoryPanel && (_factoriesOverviewPanel!.TelemetryFactoryId is null
                || f.Id == _factoriesOverviewPanel.TelemetryFactoryId)))
        {
            // Without a company id no factory is logged, because inventories are keyed by company.
            if (telemetryCompanyId is not { } companyId)
            {
                continue;
            }

            if (factory.CompanyInventories.TryGetValue(companyId, out var inventory))
            {
                // Logged only for factories holding an inventory for that company; inputShortage
                // is true when the primary input is below 2 or the secondary input is below 1,
                // e.g. primary 1 and secondary 5 gives true.
                PlaytestLog.RecordNotification(
                    state,
                    "factory_inventory_displayed",
                    "factory_details",
                    "available_in_open_view_not_proof_of_attention",
                    new
                    {
                        factory = factory.Id,
                        company = telemetryCompanyId,
                        inventory.PrimaryInput,
                        inventory.SecondaryInput,
                        inventory.Products,
                        inventory.ProductionEnabled,
                        inventory.ImportsEnabled,
                        inputShortage = inventory.PrimaryInput < 2 || inventory.SecondaryInput < 1,
                        inference = "derived_from_inventory_values_not_a_starvation_alert",
                    },
                    "factory-stock:" + factory.Id + ":" + companyId);
            }
        }

        // Warehouse stock is logged only while the hex inspector is visible, a warehouse is
        // selected and it still exists in the state.
        if (_selectedHexText?.IsVisibleInTree() == true
            && _selectedPersistentItem?.Kind == HexSelectionKind.Warehouse
            && _selectedPersistentItem.EntityId is { } warehouseId
            && state.Warehouses.FirstOrDefault(w => w.Id == warehouseId) is { } warehouse)
        {
            // Lists only the resources Warehouse.CanStore accepts and marks one full when its
            // stock reaches capacity, e.g. a stock of 20 against a capacity of 20 is full.
            PlaytestLog.RecordNotification(
                state,
                "warehouse_inventory_displayed",
                "map_inspector",
                "available_in_open_view_not_proof_of_attention",
                new
                {
                    warehouse = warehouse.Id,
                    company = warehouse.CompanyId,
                    capacityPerCargo = warehouse.CapacityPerCargo,
                    resources = Enum.GetValues<ResourceType>()
                        .Where(Warehouse.CanStore)
                        .Select(resource => new
                        {
                            resource,
                            stock = warehouse.GetStock(resource),
                            full = warehouse.GetStock(resource) >= warehouse.CapacityPerCargo,
                        }).ToArray(),
                },
                "warehouse-stock:" + warehouse.Id);
        }
    }
}
