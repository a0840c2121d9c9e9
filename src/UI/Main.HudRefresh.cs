/*
 * Refreshes the main control's heads-up display from simulation state. It covers the track-laying
 * prompt, the time control panel, the cash label, the auction button, the player standings strip,
 * the player and city text panels, and the dispatch message log. Simulation messages pass through
 * OnSimulationMessage into AddGameMessage, which stamps each one with an in-game month and year,
 * trims the log and redraws it. Auction results are filtered by the notification setting and the
 * ignore list before they enter _pendingAuctionResultNotifications. Both date calculations treat
 * 60 elapsed clock seconds as one year and 5 as one month.
 */
using Godot;
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;
using ValteBex.Diagnostics;
using ValteBex.Auctions;
using ValteBex.Localization;

namespace ValteBex.UI
{
    public partial class Main : Control
    {
        /// <summary>
        /// Returns a prompt only in LayTrack mode, and an empty string in every other mode. Before
        /// a start hex is chosen it asks for a start. Once _trackBuildStart is set, it asks for a
        /// destination and quotes the start's Q and R.
        /// </summary>
        private string GetInteractionModeText()
        {
            if (_mode == InteractionMode.LayTrack)
            {
                // The name falls back to the localized unknown-company text when no company is
                // selected or the id matches no company. Either result then passes through
                // DomainText.
                Company? company = _selectedCompanyId == null ? null : _simulation.State.Companies.FirstOrDefault(c => c.Id == _selectedCompanyId.Value);
                string companyName = company?.Name ?? GameLocalization.Text("SELECTION_UNKNOWN_COMPANY");
                companyName = GameLocalization.DomainText(companyName);
                if (_trackBuildStart == null)
                {
                    return GameLocalization.Format("SELECTION_TRACK_MODE_START", companyName);
                }
                else
                {
                    HexCoordinate start = _trackBuildStart.Value;
                    return GameLocalization.Format("SELECTION_TRACK_MODE_DESTINATION", companyName, start.Q, start.R);
                }
            }

            return "";
        }

        /// <summary>
        /// Resolves the hex in two lookups: the company by id, then the city by the company's
        /// HeadquartersCityId. The result is null when the company is missing, has no headquarters
        /// city, or names a city id that matches no city.
        /// </summary>
        private HexCoordinate? GetCompanyHeadquartersLocation(Guid companyId)
        {
            Company? company = _simulation.State.Companies.FirstOrDefault(c => c.Id == companyId);

            // The null-conditional covers both a missing company and a missing city id, so company
            // is known to be non-null past this check.
            if (company?.HeadquartersCityId == null)
                return null;

            City? hq = _simulation.State.World.Cities.FirstOrDefault(city => city.Id == company.HeadquartersCityId.Value);

            return hq?.Location;
        }


        private void RefreshHeader()
        {
        }

        private void RefreshStatusBar()
        {
            RefreshPersistentHudLocalisation();
            RefreshTopCashLabel();
            RefreshTimeControlPanel();
        }

        /// <summary>
        /// Returns early when the panel was never built or has already been freed by the engine.
        /// </summary>
        private void RefreshTimeControlPanel()
        {
            if (_speedControlsContainer == null || !GodotObject.IsInstanceValid(_speedControlsContainer))
                return;

            // Any time scale of zero or below counts as paused. The requested speed is kept so it
            // can still be shown under the paused label.
            bool paused = GetSimulationTimeScale() <= 0d;
            double requestedSpeed = GetRequestedNonPausedTimeScale();
            double effectiveSpeed = GetEffectiveDisplayedTimeScale();
            // The 0.001 tolerance stops floating-point noise from reading as a limit. For example,
            // with 4 requested and 1 effective, the text reads "Speed: 1x" and then "Requested:
            // 4x".
            bool temporarilyLimited = !paused && effectiveSpeed > 0d && Math.Abs(effectiveSpeed - requestedSpeed) > 0.001;
            // The panel's own state always receives the requested speed, even when the status text
            // shows a lower effective speed.
            double displayedSpeed = requestedSpeed;
            string status = paused
                ? $"{GameLocalization.Text("PAUSED")}\n{GameLocalization.Text("SPEED")}: {GetSpeedShortText(requestedSpeed)}"
                : temporarilyLimited
                    ? $"{GameLocalization.Text("SPEED")}: {GetSpeedShortText(effectiveSpeed)}\n{GameLocalization.Text("REQUESTED")}: {GetSpeedShortText(requestedSpeed)}"
                    : GameLocalization.Text("SPEED") + ": " + GetSpeedShortText(displayedSpeed);

            // The live-auction note appears only outside the multiplayer clock, while the speed is
            // limited, auction time control is active and a human player is watching.
            if (!IsMultiplayerClockActive() && temporarilyLimited && IsAuctionTimeControlActive() && ValteBex.Auctions.AuctionHouseService.AnyHumanPlayerWatching(_simulation.State))
                status += "\n" + GameLocalization.Text("LIVE AUCTION LIMIT") + ": 1x";
            if (IsMultiplayerClockActive() && !string.IsNullOrWhiteSpace(_multiplayerSpeedSummary))
                status += "\n" + _multiplayerSpeedSummary;

            // Under the multiplayer clock, the slower control is allowed only above 1x instead of
            // following CanGoSlower. The pause button is dimmed to 45% alpha and its tooltip
            // explains why.
            _speedControlsContainer.SetState(displayedSpeed, paused, IsMultiplayerClockActive() ? requestedSpeed > 1.0 : RailTimeControlPanel.CanGoSlower(requestedSpeed), RailTimeControlPanel.CanGoFaster(requestedSpeed), status);
            _speedControlsContainer.PauseButton.Modulate = IsMultiplayerClockActive() ? new Color(1f, 1f, 1f, 0.45f) : Colors.White;
            _speedControlsContainer.PauseButton.TooltipText = GameLocalization.Text(IsMultiplayerClockActive() ? "Pause is disabled in multiplayer modes" : "PAUSE");
        }

        /// <summary>
        /// Re-applies localized text to persistent HUD chrome. Null-conditional calls skip any
        /// parts that have not been created.
        /// </summary>
        private void RefreshPersistentHudLocalisation()
        {
            _topNavigationBlind?.RefreshChromeLocalisation();
            _speedControlsContainer?.RefreshLocalisation();
            _trackWorksActionBar?.RefreshLocalisation();
            _mapRouteActionBar?.RefreshLocalisation();

            // The auction button is skipped here because RefreshAuctionButton sets its destination
            // text itself. IsInstanceValid skips dictionary keys whose buttons have been freed.
            foreach (KeyValuePair<Button, string> destination in _topNavigationTextByButton)
            {
                if (GodotObject.IsInstanceValid(destination.Key) && destination.Key != _auctionButton)
                    _topNavigationBlind?.RefreshDestinationLocalisation(destination.Key);
            }

            if (_advisorButton != null && GodotObject.IsInstanceValid(_advisorButton))
                _advisorButton.TooltipText = GameLocalization.Text("HUD_ADVISOR_TOOLTIP");

            _leftDrawerHost?.RefreshLocalisation();

            if (_nextExhibitionTrainButton != null && GodotObject.IsInstanceValid(_nextExhibitionTrainButton))
            {
                _nextExhibitionTrainButton.Text = GameLocalization.Text("EXHIBITION_NEXT_TRAIN") + "  ›";
                _nextExhibitionTrainButton.TooltipText = GameLocalization.Text("EXHIBITION_NEXT_TRAIN_TOOLTIP");
            }

            if (_cleanPresentationButton != null && GodotObject.IsInstanceValid(_cleanPresentationButton))
            {
                _cleanPresentationButton.Text = GameLocalization.Text("PRESENTATION_CLEAN_VIEW");
                _cleanPresentationButton.TooltipText = GameLocalization.Text("PRESENTATION_CLEAN_VIEW_TOOLTIP");
            }
        }

        /// <summary>
        /// Shows the local human player's cash, or a bankrupt label instead, with a tooltip
        /// summarising finances.
        /// </summary>
        private void RefreshTopCashLabel()
        {
            if (_humanCashTopLabel == null)
                return;

            Player? humanPlayer = GetHumanPlayer();

            // With no human player, the texts are cleared and the financial badge is unbound by
            // binding null.
            if (humanPlayer == null)
            {
                _humanCashTopLabel.Text = "";
                _humanCashTopLabel.TooltipText = "";
                _playerFinancialStatusBadge?.Bind(null);
                return;
            }

            _humanCashTopLabel.Text = humanPlayer.IsBankrupt
                ? GameLocalization.Text("HUD_BANKRUPT")
                : GameLocalization.Format("HUD_CASH", humanPlayer.Cash);

            decimal humanNetWorth = _simulation.State.CalculatePlayerNetWorth(humanPlayer);
            // The tooltip always shows cash and net worth. Loan debt is added only when the
            // balance is above zero, and the arrears months are added only inside that loan part.
            _humanCashTopLabel.TooltipText = GameLocalization.Format("HUD_PLAYER_FINANCES", humanPlayer.Cash, humanNetWorth)
                + (humanPlayer.OutstandingLoanBalance > decimal.Zero ? GameLocalization.Format("HUD_LOAN_DEBT", humanPlayer.OutstandingLoanBalance)
                + (humanPlayer.HasLoanArrears ? GameLocalization.Format("HUD_LOAN_ARREARS", humanPlayer.ConsecutiveArrearsMonths) : "") : "");
            _playerFinancialStatusBadge?.Bind(humanPlayer);
        }

        /// <summary>
        /// Example: 137 elapsed seconds gives 2 years, 17 seconds into the year and month index 3.
        /// That selects MONTH_04_SHORT with StartingYear + 2. Negative elapsed time is clamped to
        /// 0, and the month index is capped at 11.
        /// </summary>
        private string GetDateText()
        {
            double elapsedSeconds = Math.Max(0d, _simulation.State.Clock.ElapsedSeconds);
            int elapsedYears = (int)(elapsedSeconds / 60d);
            double secondsIntoYear = elapsedSeconds % 60d;
            double secondsPerMonth = 5d;
            int monthIndex = Math.Min(11, (int)(secondsIntoYear / secondsPerMonth));
            return GameLocalization.Format("HUD_DATE", GameLocalization.Text($"MONTH_{monthIndex + 1:00}_SHORT"), _simulation.State.StartingYear + elapsedYears);
        }

        /// <summary>
        /// Formats with up to two decimals, so 2 becomes "2x", 1.5 becomes "1.5x" and 0.333 becomes
        /// "0.33x". Zero or less returns the literal "PAUSED" without localization.
        /// </summary>
        private static string GetSpeedShortText(double speed)
            => speed <= 0d ? "PAUSED" : $"{speed:0.##}x";

        /// <summary>
        /// The button is shown only after the game has started and when the scenario allows
        /// auctions. Hiding it also hides the exchange panel.
        /// </summary>
        private void RefreshAuctionButton()
        {
            if (_auctionButton == null)
                return;

            _auctionButton.Visible = _gameStarted && !_simulation.State.ScenarioDisableAuctions;
            if (!_auctionButton.Visible)
            {
                _railwayExchangePanel?.Hide();
                return;
            }

            AuctionSession? session = _simulation.State.AuctionHouse.CurrentSession;
            bool live = session?.Status == AuctionSessionStatus.Live;
            bool upcoming = session?.Status == AuctionSessionStatus.Upcoming;
            // Paused is flagged only while a session is live, so a paused house with an upcoming
            // session gets the upcoming tooltip.
            bool paused = live && _simulation.State.AuctionHouse.IsPaused;
            string navigationDestination = GameLocalization.Text("HUD_NAV_AUCTIONS");
            _topNavigationBlind.SetDestinationText(_auctionButton, navigationDestination);
            _topNavigationBlind.SetDestinationAttention(_auctionButton, live, paused);
            if (live)
            {
                _auctionButton.TooltipText = GameLocalization.Text(paused ? "HUD_AUCTION_TOOLTIP_PAUSED" : "HUD_AUCTION_TOOLTIP_LIVE");
            }
            else
            {
                // Here session is not null, because upcoming is true only when a session has
                // Upcoming status.
                _auctionButton.TooltipText = upcoming
                    ? GameLocalization.Format("HUD_AUCTION_TOOLTIP_UPCOMING", session.Lots.Count)
                    : GameLocalization.Text("HUD_AUCTION_TOOLTIP_DEFAULT");
            }

            // Runs on every refresh while the button is visible. The callee's lot-id check stops
            // repeated openings.
            TryAutoOpenLiveAuction(session);
        }

        /// <summary>
        /// Opens the exchange at most once per live lot. The lot id is recorded before the player
        /// checks, so a lot skipped because the panel was open or no popup was requested will not
        /// open the exchange later.
        /// </summary>
        private void TryAutoOpenLiveAuction(AuctionSession? session)
        {
            AuctionLot? currentLot = session?.CurrentLot;
            if (currentLot == null || currentLot.Status != AuctionLotStatus.Live)
                return;

            if (_lastObservedLiveAuctionLotId == currentLot.Id)
                return;

            _lastObservedLiveAuctionLotId = currentLot.Id;

            Player? humanPlayer = GetHumanPlayer();
            if (humanPlayer == null
                || !_simulation.State.AuctionHouse.PopupWhenLivePlayerIds.Contains(humanPlayer.Id)
                || _simulation.State.AuctionHouse.IgnoredPlayerIds.Contains(humanPlayer.Id)
                || _railwayExchangePanel.Visible)
            {
                return;
            }

            // Deferred so the exchange opens after the current refresh call has finished.
            CallDeferred(MethodName.OpenRailwayExchange);
        }
        /// <summary>
        /// Writes a BBCode list of each player's name and cash, with a pound sign and no number
        /// formatting.
        /// </summary>
        private void RefreshPlayers()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("[b]Players[/b]");
            sb.AppendLine();

            foreach (Player player in _simulation.State.Players)
            {
                sb.AppendLine($"{player.Name}    £{player.Cash}");
            }

            _playersText.Text = sb.ToString();
        }

        /// <summary>
        /// Writes a BBCode list of each city with its population and hex coordinates.
        /// </summary>
        private void RefreshCities()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("[b]Cities[/b]");
            sb.AppendLine();

            foreach (City city in _simulation.State.World.Cities)
            {
                sb.AppendLine($"{city.Name}  Pop {city.Population}  @ {city.Location.Q},{city.Location.R}");
            }

            _citiesText.Text = sb.ToString();
        }

        /// <summary>
        /// Ranks players by net worth, highest first. On ties, humans come first because descending
        /// order puts true before false, and then names are ordered alphabetically.
        /// </summary>
        private void RefreshPlayerCashStatusBar()
        {
            if (_playerCashStatusContent == null)
                return;

            List<(Player Player, decimal NetWorth)> rankedPlayers = _simulation.State.Players
                .Select(player => (Player: player, NetWorth: _simulation.State.CalculatePlayerNetWorth(player)))
                .OrderByDescending(row => row.NetWorth)
                .ThenByDescending(row => row.Player.IsHuman)
                .ThenBy(row => row.Player.Name)
                .ToList();

            // The signature holds every value drawn below, plus the game-over state, the winner
            // and the language code. An unchanged signature skips the rebuild, and a language
            // switch forces one.
            string signature = string.Join("|", rankedPlayers
                .Select(row => $"{row.Player.Id:N}:{row.Player.Name}:{row.Player.Cash}:{row.NetWorth}:{row.Player.OutstandingLoanBalance}:{row.Player.HasLoanArrears}:{row.Player.IsBankrupt}:{IsLocalPlayer(row.Player)}"))
                + $"|gameover:{_simulation.State.IsGameOver}:{_simulation.State.WinningPlayerId}"
                + $"|language:{GameLocalization.CurrentLanguageCode}";

            if (_lastPlayerCashStatusSignature == signature)
                return;

            _lastPlayerCashStatusSignature = signature;

            // QueueFree removes the old labels at the end of the frame, so they briefly sit beside
            // the new ones.
            foreach (Node child in _playerCashStatusContent.GetChildren())
                child.QueueFree();

            Label playersLabel = CreateCashStatusLabel(GameLocalization.DomainText("Players"));
            playersLabel.CustomMinimumSize = new Vector2(70f, 0f);
            playersLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            _playerCashStatusContent.AddChild(playersLabel);

            // After game over, a results button naming the winner, when one is found, is placed
            // before the player rows and reopens the game-over overlay.
            if (_simulation.State.IsGameOver)
            {
                Player? winner = _simulation.State.WinningPlayerId == null
                    ? null
                    : _simulation.State.Players.FirstOrDefault(player => player.Id == _simulation.State.WinningPlayerId.Value);
                var resultsButton = new Button
                {
                    Text = winner == null ? "Results" : "Results: " + winner.Name + " wins",
                    TooltipText = "FINAL STANDINGS\nReturn to the game results.",
                    CustomMinimumSize = new Vector2(210f, 26f)
                };
                GameTheme.ApplyButton(resultsButton);
                resultsButton.AddThemeColorOverride("font_color", new Color(1.0f, 0.84f, 0.45f, 1.0f));
                resultsButton.Pressed += ShowGameOverOverlay;
                _playerCashStatusContent.AddChild(resultsButton);
            }

            foreach ((Player player, decimal netWorth) in rankedPlayers)
            {
                decimal loanBalance = player.OutstandingLoanBalance;
                bool arrears = player.HasLoanArrears;
                bool bankrupt = player.IsBankrupt;

                // Bankruptcy takes precedence over debt. The debt suffix carries a "!" when the
                // player is in arrears.
                string status = bankrupt
                    ? GameLocalization.Text("HUD_PLAYER_BANKRUPT_SUFFIX")
                    : loanBalance > decimal.Zero
                        ? GameLocalization.Format("HUD_PLAYER_DEBT_SUFFIX", loanBalance, arrears ? "!" : "")
                        : "";

                // Spectator mode shows no roles. Otherwise the local player is marked as you,
                // other humans get no tag and AI players are tagged.
                string roleText = _simulation.State.IsSpectatorMode
                    ? ""
                    : IsLocalPlayer(player)
                        ? GameLocalization.Text("HUD_ROLE_YOU")
                        : player.IsHuman ? "" : GameLocalization.Text("HUD_ROLE_AI");

                Label label = CreateCashStatusLabel(GameLocalization.Format(
                    "HUD_PLAYER_STATUS",
                    GameLocalization.DomainText(player.Name),
                    roleText,
                    player.Cash,
                    netWorth,
                    status));

                // Colour precedence runs bankrupt, then arrears, then the local player, then
                // everyone else.
                label.AddThemeColorOverride("font_color", bankrupt
                    ? GameTheme.Danger
                    : arrears
                        ? new Color(1.0f, 0.55f, 0.35f, 1.0f)
                        : (IsLocalPlayer(player) ? new Color(0.90f, 0.94f, 1.00f, 1.0f) : new Color(0.72f, 0.72f, 0.72f, 1.0f)));

                _playerCashStatusContent.AddChild(label);
            }
        }

        /// <summary>
        /// Builds a vertically centred label with a 190-pixel minimum width, styled by GameTheme at
        /// font size 13.
        /// </summary>
        private static Label CreateCashStatusLabel(string text)
        {
            var label = new Label
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
                CustomMinimumSize = new Vector2(190f, 0f)
            };

            GameTheme.ApplyLabel(label, true, 13);
            return label;
        }


        /// <summary>
        /// Shows at most the 30 latest entries, newest first, each dated with the month and year
        /// stored when it was logged.
        /// </summary>
        private void RefreshMessageLog()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[font_size=13][color=#F0CB73][b]{GameLocalization.Text("DISPATCH_LOG_TITLE")}[/b][/color][/font_size]");
            sb.AppendLine();

            foreach (DispatchLogEntry entry in _messageLog.TakeLast(30).Reverse())
            {
                string timeText = GameLocalization.Format("HUD_DATE", GameLocalization.Text($"MONTH_{entry.MonthIndex + 1:00}_SHORT"), entry.Year);
                sb.AppendLine($"[color=#E6B85C]{timeText}[/color]  {GameLocalization.DomainText(entry.Message)}");
            }

            _messageLogText.Text = sb.ToString();
        }

        /// <summary>
        /// Blank or whitespace messages are ignored. The date uses the same 60-second year and
        /// 5-second month as GetDateText.
        /// </summary>
        private void AddGameMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            double elapsedSeconds = Math.Max(0d, _simulation.State.Clock.ElapsedSeconds);
            int elapsedYears = (int)(elapsedSeconds / 60d);
            double secondsIntoYear = elapsedSeconds % 60d;

            double secondsPerMonth = 5d;
            int monthIndex = Math.Min(11, (int)(secondsIntoYear / secondsPerMonth));

            _messageLog.Add(new DispatchLogEntry(monthIndex, _simulation.State.StartingYear + elapsedYears, message));
            // Telemetry reads the entry just appended, before any trimming can shift indices.
            RecordDispatchTelemetry(_messageLog[^1], "available_in_dispatch_log");

            // Trimming drops the oldest entries from the front, so at most MaxMessageLogEntries
            // remain.
            if (_messageLog.Count > MaxMessageLogEntries)
                _messageLog.RemoveRange(0, _messageLog.Count - MaxMessageLogEntries);

            RefreshMessageLog();
        }

        private ValteBex.Diagnostics.ScenarioPlaytestLog PlaytestLog =>
            _scenarioPlaytestLog ??= new ValteBex.Diagnostics.ScenarioPlaytestLog(
                ProjectSettings.GlobalizePath("user://debug/playtests"),
                message =>
                {
                    GD.PrintErr(message);
                    return;
                });
        /// <summary>
        /// Every message is recorded to the playtest log and printed before command
        /// acknowledgements are filtered out of the dispatch log.
        /// </summary>
        private void OnSimulationMessage(string message)
        {
            PlaytestLog.RecordEvent(_simulation.State, message);
            GD.Print(message);

            if (message == "Command applied" || message.EndsWith("command applied", StringComparison.OrdinalIgnoreCase))
                return;

            AddGameMessage(message);
            // Only the host rebroadcasts, so peers receive dispatch messages from the host.
            if (_multiplayerLobbyNetwork.IsHost)
                _multiplayerLobbyNetwork.BroadcastDispatchMessage(message);
        }

        private void QueueAuctionResultNotification(AuctionLotResult result)
        {
            // Prototype train results skip both the notification setting and the ignore list.
            // Every other kind is dropped when notifications are off or the human player ignores
            // the auction house.
            bool alwaysShow = result.Kind == AuctionLotKind.PrototypeTrain;
            Player? humanPlayer = GetHumanPlayer();
            bool ignored = humanPlayer != null && _simulation.State.AuctionHouse.IgnoredPlayerIds.Contains(humanPlayer.Id);
            if (!alwaysShow && (!_auctionResultNotificationsEnabled || ignored))
                return;

            // Each enqueue immediately asks for the next notification to be shown.
            _pendingAuctionResultNotifications.Enqueue(result);
            ShowNextAuctionResultNotification();
        }

        /// <summary>
        /// Stores the preference, saves it and pushes it to the exchange and settings panels, which
        /// the null-conditional calls skip if they are absent.
        /// </summary>
        private void SetAuctionResultNotificationsEnabled(bool enabled)
        {
            _auctionResultNotificationsEnabled = enabled;

            if (!enabled)
            {
                // Prototype train results are kept when notifications are switched off, in
                // their original order, because QueueAuctionResultNotification shows that kind
                // even when notifications are disabled.
                List<AuctionLotResult> alwaysShow = _pendingAuctionResultNotifications.Where(result => result.Kind == AuctionLotKind.PrototypeTrain).ToList();
                _pendingAuctionResultNotifications.Clear();
                foreach (AuctionLotResult result in alwaysShow)
                    _pendingAuctionResultNotifications.Enqueue(result);
            }
            MainWindowPreferences.SaveAuctionResultNotificationsEnabled(enabled);

            _railwayExchangePanel?.SetResultNotificationsEnabled(enabled);
            _gameSettingsPanel?.SetAuctionResultNotificationsEnabled(enabled);
        }

        private void QueueNewMultiplayerAuctionResults(IReadOnlyDictionary<Guid, AuctionLotStatus> previousStatuses)
        {
            AuctionSession? session = _simulation.State.AuctionHouse.CurrentSession;
            if (session == null)
                return;

            foreach (AuctionLot lot in session.Lots)
            {
                if (lot.Status is not (AuctionLotStatus.Sold or AuctionLotStatus.Passed))
                    continue;

                // A lot is reported when it moved from Live to Sold or Passed since the previous
                // snapshot. A lot already settled in that snapshot is skipped, so each result is
                // queued once.
                bool settledFromLiveState = previousStatuses.TryGetValue(lot.Id, out AuctionLotStatus previousStatus)
                    && previousStatus == AuctionLotStatus.Live;
                // The second case covers a lot missing from the previous snapshot that is still
                // the current lot while the countdown to the next lot runs.
                bool settledInCurrentResultWindow = !previousStatuses.ContainsKey(lot.Id)
                    && session.CurrentLot?.Id == lot.Id
                    && session.SecondsUntilNextLot > 0d;

                if (!settledFromLiveState && !settledInCurrentResultWindow)
                    continue;

                QueueAuctionResultNotification(CreateAuctionLotResult(lot));
            }
        }

        /// <summary>
        /// Copies a lot into a result record. Bidder and warehouse names are resolved from their
        /// ids, and they are null when an id is absent or matches nothing.
        /// </summary>
        private AuctionLotResult CreateAuctionLotResult(AuctionLot lot)
        {
            Company? bidder = lot.CurrentBidderCompanyId == null
                ? null
                : _simulation.State.Companies.FirstOrDefault(company => company.Id == lot.CurrentBidderCompanyId.Value);
            string? warehouseName = lot.CurrentBidDeliveryWarehouseId == null
                ? null
                : _simulation.State.Warehouses.FirstOrDefault(warehouse => warehouse.Id == lot.CurrentBidDeliveryWarehouseId.Value)?.Name;

            return new AuctionLotResult(
                lot.Id,
                lot.Kind,
                lot.Name,
                lot.Status,
                bidder?.Id,
                bidder?.Name,
                lot.CurrentBid,
                lot.CargoResource,
                lot.CargoQuantity,
                warehouseName,
                lot.CargoDeliveredToWarehouse,
                lot.CargoDeliveredToHeadquarters,
                lot.CargoDiscarded,
                lot.ReceivershipCompanyName,
                lot.AwardedTrainId);
        }

    }
}
