/*
 * Handles the return to the start menu, the dialogs shown when a multiplayer player drops out, and
 * the selected-hex panel with its action buttons. RefreshSelectedHex first lets a persistent train
 * selection follow its train to that train's current hex. Otherwise it builds the selection items
 * for _selectedHex and shows the one at _selectedCycleIndex. The Set*State and Set*Visible helpers
 * then show or hide the find, service, route-map, warehouse, station and rename controls, based on
 * _selectedCompanyId and whether the human player is president. Build and upgrade actions go
 * through ApplyGameCommand and then Refresh. Failures become game messages.
 */
using System;
using System.Linq;
using Godot;
using ValteBex.Ai;
using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Demo;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Localization;
using ValteBex.Scenarios;
using ValteBex.Steamworks;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.UI;
public partial class Main : Control
{
    /// <summary>
    /// Frees the overlay only if Godot still considers the object valid, so an already freed node
    /// is never queued again. The field is cleared in every case, so later calls return at the null
    /// check.
    /// </summary>
    void HideLegacyUpgradeOverlay()
    {
        if (_legacyUpgradeOverlay == null) return;
        if (GodotObject.IsInstanceValid(_legacyUpgradeOverlay)) _legacyUpgradeOverlay.QueueFree();
        _legacyUpgradeOverlay = null;
    }

    void ReturnToStartMenu()
    {
        // The outcome and score are recorded only for a started game that is over, and before any
        // state below is reset.
        if (_gameStarted && _simulation.State.IsGameOver)
        {
            RecordCampaignNodeOutcome();
            RecordCompletedGameScore(false);
        }
        // Resolved first, while the simulation state and score mode of the game just played are
        // still in place, so the menu reopens on that mode.
        var startMode = ResolveReturnStartMode();
        _gameStarted = false;
        _topNavigationBlind.SetGameplayAvailable(false);
        ClearScenarioBriefingOverlay();
        // Clearing the field matters because HandleMultiplayerDropout ignores new dropouts while
        // it is non-null.
        _multiplayerDropoutDialog?.QueueFree();
        _multiplayerDropoutDialog = null;
        _multiplayerLobbyNetwork?.Close();
        HideGameOverOverlay();
        HideFinishedGameInspectionControls();
        HideLegacyUpgradeOverlay();
        HideCampaignMap();
        _gameSettingsPanel?.Hide();
        _saveLoadPanel?.Hide();
        _trainOverviewPanel?.Hide();
        _playerOverviewPanel?.Hide();
        _citiesOverviewPanel?.Hide();
        _factoriesOverviewPanel?.Hide();
        _publicContractsPanel?.Hide();
        _railwayExchangePanel?.Hide();
        _advisorPanel?.Hide();
        _historyOverviewPanel?.Hide();
        _newsOverviewPanel?.Hide();
        _railwayHandbookPanel?.Hide();
        _companyOverviewPanel?.Hide();
        _shareTradingPanel?.Hide();
        _stockMarketPanel?.Hide();
        _foundCompanyPanel?.Hide();
        _celebrationPanel?.Dismiss();
        _factoryInvestmentNoticePanel?.Hide();
        _scenarioGuidePanel?.DismissForMenu();
        // The tutorial window is hidden only when it is visible and inside the scene tree.
        if (_tutorialWindow != null && _tutorialWindow.Visible && _tutorialWindow.IsInsideTree())
            _tutorialWindow.Hide();
        ClearTutorialGuidance();
        DestroyOpeningCompanyAuctionPanel();
        // A time scale of 0 leaves the simulation paused while the menu is up, as
        // HandleMultiplayerDropout does when pausing.
        _timeScale = 0;
        _mode = InteractionMode.Inspect;
        _trackConstructionMode = TrackConstructionMode.LayTrack;
        _trackBuildStart = null;
        UpdateTrackLayingPresentation();
        _gameOverShown = false;
        _campaignRun = null;
        _campaignProfile = null;
        _selectedCampaignNodeId = null;
        _campaignPreviewWorlds.Clear();
        LoadMapChoices();
        UpdateLoadGameButton();
        SelectStartMode(startMode);
        // Vista opens the home page; every other mode opens the setup page for the mode selected
        // above.
        if (startMode == StartGameMode.Vista) ShowStartHomePage(); else ShowStartSetupPage();
        _startScreen.Show();
        // For multiplayer the setup panel is reopened with the active profile and whether Steam
        // multiplayer is available.
        if (startMode == StartGameMode.Multiplayer)
            _multiplayerSetupPanel.Open(ActiveProfileName, _steamPlatform.IsSteamMultiplayerAvailable);
    }

    /// <summary>
    /// Picks the menu mode from the game just left. Demo builds map to Tutorial or Scenario by
    /// scenario id. A roguelike campaign, or the "Iron Road" score mode, gives IronRoad before any
    /// other string is checked, so a roguelike run scored as "Campaign" still returns IronRoad. The
    /// other score modes match case-insensitively, so "sandbox" gives Sandbox. An unrecognised mode
    /// falls back to _selectedStartGameMode.
    /// </summary>
    StartGameMode ResolveReturnStartMode()
    {
        if (_isDemoMode) return DemoContentPolicy.IsTutorialScenario(_simulation.State.ScenarioId) ? StartGameMode.Tutorial : StartGameMode.Scenario;
        if (_simulation.State.IsRoguelikeCampaign || string.Equals(_currentScoreMode, "Iron Road", StringComparison.OrdinalIgnoreCase)) return StartGameMode.IronRoad;
        return string.Equals(_currentScoreMode, "Sandbox", StringComparison.OrdinalIgnoreCase) ? StartGameMode.Sandbox :
            string.Equals(_currentScoreMode, "Scenario", StringComparison.OrdinalIgnoreCase) ? StartGameMode.Scenario :
            string.Equals(_currentScoreMode, "Campaign", StringComparison.OrdinalIgnoreCase) ? StartGameMode.Campaign :
            string.Equals(_currentScoreMode, "Game of the Day", StringComparison.OrdinalIgnoreCase) ? StartGameMode.GameOfTheDay :
            string.Equals(_currentScoreMode, "Multiplayer", StringComparison.OrdinalIgnoreCase) ? StartGameMode.Multiplayer :
            string.Equals(_currentScoreMode, "Vista", StringComparison.OrdinalIgnoreCase) ? StartGameMode.Vista :
            _selectedStartGameMode;
    }

    void EnsureOpeningCompanyAuctionPanel()
    {
        // An existing panel is reused only if it is valid and not queued for deletion, so a panel
        // destroyed earlier in the same frame gets replaced instead of reused.
        if (_openingCompanyAuctionPanel != null && GodotObject.IsInstanceValid(_openingCompanyAuctionPanel) && !_openingCompanyAuctionPanel.IsQueuedForDeletion())
            return;
        // The new panel sends its commands through ApplyGameCommand and reports focus changes to
        // FocusOpeningAuctionCompany.
        _openingCompanyAuctionPanel = new OpeningCompanyAuctionPanel
        {
            CommandRequested = ApplyGameCommand,
            CompanyFocused = FocusOpeningAuctionCompany
        };
        AddChild(_openingCompanyAuctionPanel);
    }

    void DestroyOpeningCompanyAuctionPanel()
    {
        if (_openingCompanyAuctionPanel != null && GodotObject.IsInstanceValid(_openingCompanyAuctionPanel))
        {
            // Hidden first because QueueFree only frees the node at the end of the frame; the
            // field is nulled even when the node was already invalid.
            _openingCompanyAuctionPanel.Hide();
            _openingCompanyAuctionPanel.QueueFree();
        }
        _openingCompanyAuctionPanel = null;
    }

    void HandleMultiplayerDropout(string playerName, bool hostLost)
    {
        // Ignored outside a running game or while a dropout dialog is already open, so several
        // dropouts in a row produce only one dialog.
        if (!_gameStarted || _multiplayerDropoutDialog != null) return;
        // The speed to resume at is the last non-paused scale, or 1 when that value is zero or
        // negative.
        var resumeSpeed = _lastNonPausedTimeScale <= 0 ? 1 : _lastNonPausedTimeScale;
        _timeScale = 0;
        RefreshStatusBar();
        // When the host is lost the session cannot continue, so the dialog offers only a return:
        // both confirming and closing go back to the menu.
        if (hostLost)
        {
            var notice = new RailAcceptDialog { Title = "Connection Lost", DialogText = "The host disconnected. This multiplayer session can no longer continue.", MinSize = new Vector2I(520, 210), Exclusive = true };
            notice.GetOkButton().Text = "Return to Menu";
            notice.Confirmed += ReturnToStartMenu;
            notice.CloseRequested += ReturnToStartMenu;
            _multiplayerDropoutDialog = notice;
            AddChild(notice);
            notice.PopupCentered(new Vector2I(520, 210));
            return;
        }
        SetTimeScale(0);
        var confirmation = new RailConfirmationDialog { Title = "Player Disconnected", DialogText = $"{playerName} disconnected. The game is paused.\n\nContinue with AI control for {playerName}?", MinSize = new Vector2I(560, 240), Exclusive = true };
        confirmation.GetOkButton().Text = "Continue with AI";
        confirmation.GetCancelButton().Text = "End Session";
        // Continue hands the player matching the name case-insensitively (first match) to the AI.
        // If no player matches, only the message is posted. The dialog field is cleared and the
        // dialog freed, the game resumes at the saved speed, and a snapshot is broadcast after the
        // change.
        confirmation.Confirmed += () =>
        {
            var player = _simulation.State.Players.FirstOrDefault(candidate => string.Equals(candidate.Name, playerName, StringComparison.OrdinalIgnoreCase));
            if (player != null) player.IsHuman = false;
            AddGameMessage($"{playerName} disconnected and is now controlled by AI.");
            _multiplayerDropoutDialog = null;
            confirmation.QueueFree();
            SetTimeScale(resumeSpeed);
            BroadcastMultiplayerSnapshot();
        };
        // Cancel and closing the window both end the session through ReturnToStartMenu.
        confirmation.Canceled += ReturnToStartMenu;
        confirmation.CloseRequested += ReturnToStartMenu;
        _multiplayerDropoutDialog = confirmation;
        AddChild(confirmation);
        confirmation.PopupCentered(new Vector2I(560, 240));
    }

    void RefreshSelectedHex()
    {
        // A persistent train selection takes priority; when it handles the refresh nothing below
        // runs.
        if (RefreshPersistentTrainSelection()) return;
        if (_selectedHex == null)
        {
            _selectedHexText.Text = "[b]Selected[/b]\n\nNone";
            _selectionPreview.Clear();
            CloseEmptySelectionDrawer();
            CloseRailcam();
            SetFindSelectionVisible(false);
            SetBuildWarehouseVisible(false);
            SetStationActionVisible(false);
            SetWarehouseNameEditor(null);
            SetSelectionCycleControls(0, false);
            return;
        }

        var coordinate = _selectedHex.Value;
        // A coordinate missing from the world's hexes gets the same reset as no selection, with
        // "Invalid hex" text.
        if (!_simulation.State.World.Hexes.TryGetValue(coordinate, out var hex))
        {
            _selectedHexText.Text = "[b]Selected[/b]\n\nInvalid hex";
            _selectionPreview.Clear();
            CloseEmptySelectionDrawer();
            CloseRailcam();
            SetFindSelectionVisible(false);
            SetBuildWarehouseVisible(false);
            SetStationActionVisible(false);
            SetWarehouseNameEditor(null);
            SetSelectionCycleControls(0, false);
            return;
        }

        var city = _simulation.State.World.Cities.FirstOrDefault(c => c.Location == coordinate);
        // Items for the hex are built first, then passed through ApplyPersistentSelection before
        // one is chosen.
        var items = ApplyPersistentSelection(BuildSelectionItems(coordinate, hex, city));
        // With no items the hex itself is still previewed, and the railcam targets it without
        // revealing the drawer.
        if (items.Count == 0)
        {
            _selectedHexText.Text = "[b]Selected[/b]\n\nNone";
            _selectionPreview.SetHex(hex);
            TargetRailcamLocation(hex.Coordinate, revealDrawer: false);
            SetFindSelectionVisible(false);
            SetBuildWarehouseState(coordinate);
            SetStationActionState(coordinate);
            SetWarehouseNameEditor(null);
            SetSelectionCycleControls(0, false);
            return;
        }

        // The modulo wraps a stale cycle index into range: with 3 items an index of 4 becomes 1.
        _selectedCycleIndex %= items.Count;
        var selected = items[_selectedCycleIndex];
        _selectedPersistentItem = selected;
        UpdateSelectionPreview(selected, hex, city);
        SetFindSelectionVisible(selected.Kind == HexSelectionKind.Train);
        SetBuildWarehouseState(coordinate);
        SetStationActionState(coordinate);
        SetWarehouseNameEditor(selected.Kind == HexSelectionKind.Warehouse ? selected.EntityId : null);
        _selectedHexText.Text = FormatSelectionItem(selected, coordinate, hex, city, items);
        // The paging controls appear only when there is more than one item to cycle through.
        SetSelectionCycleControls(items.Count, items.Count > 1);
    }

    void SetSelectionCycleControls(int count, bool visible)
    {
        // Without the cycle controls nothing is changed, including the preview's paging controls.
        if (_selectionCycleControls == null) return;
        _selectionCycleControls.Visible = visible;
        _selectionPreview.SetPagingControlsVisible(visible);
        if (!visible) return;
        // The label is 1-based: index 0 of 3 items reads "1 / 3".
        _selectionCycleLabel.Text = $"{_selectedCycleIndex + 1} / {count}";
    }

    bool RefreshPersistentTrainSelection()
    {
        // Only a persistent selection that is a train with an entity id is followed; anything else
        // leaves RefreshSelectedHex to do the normal refresh.
        if (_selectedPersistentItem is not { Kind: HexSelectionKind.Train, EntityId: not null } persistent)
            return false;
        var train = _simulation.State.CompanyTrains.FirstOrDefault(candidate => candidate.Id == persistent.EntityId);
        // A train no longer in CompanyTrains drops the persistent selection, and the caller falls
        // back to the hex view.
        if (train == null)
        {
            _selectedPersistentItem = null;
            return false;
        }
        var service = _simulation.State.TrainServices.FirstOrDefault(candidate => train.AssignedServiceId == candidate.Id);
        var route = service is null ? null : _simulation.State.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
        // The train's hex comes from its service, then the route, then GetTrainCurrentHex. With no
        // route, or no current hex, the previously selected hex is used.
        var currentCoordinate = route is null ? _selectedHex : GetTrainCurrentHex(train, route) ?? _selectedHex;
        // If that hex is unknown this returns false but keeps the persistent selection for later
        // refreshes.
        if (currentCoordinate == null || !_simulation.State.World.Hexes.TryGetValue(currentCoordinate.Value, out var hex))
            return false;

        var city = _simulation.State.World.Cities.FirstOrDefault(c => c.Location == currentCoordinate);
        var item = new HexSelectionItem(HexSelectionKind.Train, train.Id, GetTrainSelectionLabel(train));
        var items = BuildSelectionItems(currentCoordinate.Value, hex, city);
        // The train may not be among the items built for its current hex; it is then appended so
        // the cycle index still points at it.
        var itemIndex = items.FindIndex(candidate => candidate.Kind == HexSelectionKind.Train && candidate.EntityId == train.Id);
        if (itemIndex < 0)
        {
            items.Add(item);
            itemIndex = items.Count - 1;
        }
        // The selection, cycle hex and cycle index move with the train, so the next ordinary
        // refresh lands on the same item.
        _selectedHex = currentCoordinate;
        _selectedCycleHex = currentCoordinate;
        _selectedCycleIndex = itemIndex;
        _selectedPersistentItem = item;
        SelectTrainCompany(train);
        UpdateSelectionPreview(item, hex, city);
        SetFindSelectionVisible(true);
        SetBuildWarehouseState(currentCoordinate.Value);
        SetStationActionState(currentCoordinate.Value);
        SetWarehouseNameEditor(null);
        _selectedHexText.Text = FormatSelectionItem(item, currentCoordinate.Value, hex, city, items);
        RefreshSelectedCompanyServices();
        SetSelectionCycleControls(items.Count, items.Count > 1);
        return true;
    }

    /// <summary>
    /// The find and service buttons are toggled together, and only when the find button exists.
    /// </summary>
    void SetFindSelectionVisible(bool visible)
    {
        if (_findSelectionButton == null) return;
        _findSelectionButton.Visible = visible;
        _findSelectionButton.Disabled = !visible;
        if (_serviceSelectionButton != null)
        {
            _serviceSelectionButton.Visible = visible;
            _serviceSelectionButton.Disabled = !visible;
        }
        if (_routeMapSelectionButton == null) return;
        _routeMapSelectionButton.Visible = visible;
        // The route-map button starts disabled with the generic tooltip. It is enabled below only
        // for a visible, persistent train whose service leads to a route.
        _routeMapSelectionButton.Disabled = true;
        _routeMapSelectionButton.TooltipText = GameLocalization.Text("TRAIN_ROUTE_EDIT_ON_MAP");
        if (!visible
            || _selectedPersistentItem is not { Kind: HexSelectionKind.Train, EntityId: not null } persistent)
            return;
        var train = _simulation.State.CompanyTrains.FirstOrDefault(candidate => candidate.Id == persistent.EntityId);
        var service = train is null ? null : _simulation.State.TrainServices.FirstOrDefault(candidate => train.AssignedServiceId == candidate.Id);
        var route = service is null ? null : _simulation.State.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
        if (train == null || route == null) return;
        _routeMapSelectionButton.TooltipText = GameLocalization.Format("TRAIN_ROUTE_EDIT_ON_MAP_TOOLTIP", route.Name);
        // Editing also needs the human player to be president of the train's company, a route not
        // pending deletion, and a train not listed in the auction house.
        _routeMapSelectionButton.Disabled = !HumanPlayerIsPresident(train.CompanyId) || route.IsPendingDeletion || AuctionHouseService.IsTrainListed(_simulation.State, train.Id);
    }

    void SetBuildWarehouseVisible(bool visible)
    {
        if (_buildWarehouseButton == null) return;
        _buildWarehouseButton.Visible = visible;
        _buildWarehouseButton.Disabled = !visible;
    }

    /// <summary>
    /// Whatever the coordinate, the build-warehouse button ends up hidden here; warehouses are
    /// placed through TryBuildWarehouseAt.
    /// </summary>
    void SetBuildWarehouseState(HexCoordinate coordinate)
    {
        if (_buildWarehouseButton == null)
            return;
        SetBuildWarehouseVisible(false);
    }

    void OnBuildWarehouseRequested()
    {
        // Needs both a selected company and a selected hex; without either the request is silently
        // ignored.
        if (_selectedCompanyId is not { } companyId || _selectedHex is not { } location)
            return;

        var company = _simulation.State.Companies.FirstOrDefault(company => company.Id == companyId);
        if (company == null)
            return;
        if (!HumanPlayerIsPresident(company))
        {
            AddGameMessage($"Only {company.Name}'s president can build warehouses.");
            return;
        }
        // Only InvalidOperationException from the command becomes a game message; Refresh runs
        // only when the command succeeds.
        try
        {
            ApplyGameCommand(new BuildWarehouseCommand(companyId, location));
            Refresh();
        }
        catch (InvalidOperationException exception)
        {
            AddGameMessage($"Could not build warehouse: {exception.Message}");
        }
    }

    void TryBuildWarehouseAt(HexCoordinate location)
    {
        if (_selectedCompanyId is not { } companyId)
            return;
        // Placement is checked first so the player sees the specific reason instead of a failed
        // command.
        if (!_simulation.State.CanPlaceWarehouse(companyId, location, out var reason))
        {
            AddGameMessage($"Could not build warehouse: {reason}");
            return;
        }
        // _selectedHex is set because OnBuildWarehouseRequested reads the location from it.
        // Inspect mode is restored even if the build then fails.
        _selectedHex = location;
        OnBuildWarehouseRequested();
        _mode = InteractionMode.Inspect;
        UpdateTrackLayingPresentation();
    }

    void SetStationActionVisible(bool visible)
    {
        if (_stationActionButton == null) return;
        _stationActionButton.Visible = visible;
        _stationActionButton.Disabled = !visible;
    }

    void SetStationActionState(HexCoordinate coordinate)
    {
        // The station button is hidden unless a company is selected, the human player is its
        // president, and a station stands on the coordinate.
        if (_stationActionButton == null || _selectedCompanyId is not { } companyId)
        {
            SetStationActionVisible(false);
            return;
        }
        var company = _simulation.State.Companies.FirstOrDefault(candidate => candidate.Id == companyId);
        if (company == null || !HumanPlayerIsPresident(company))
        {
            SetStationActionVisible(false);
            return;
        }
        var station = _simulation.State.GetStationAt(coordinate);
        if (station == null)
        {
            SetStationActionVisible(false);
            return;
        }
        // The button is shown only to the owning company. It is enabled only when the station can
        // still be upgraded and the treasury covers the cost: a cost of 50000 with 40000 in the
        // treasury leaves it visible but disabled.
        var canAfford = station.OwnerCompanyId == companyId && station.CanUpgrade && company.Treasury >= station.UpgradeCost;
        _stationActionButton.Visible = station.OwnerCompanyId == companyId;
        _stationActionButton.Disabled = !canAfford;
        _stationActionButton.Text = station.CanUpgrade ? $"Upgrade Station ({station.UpgradeCost:C0})" : "Station Fully Upgraded";
        // For an upgradable station the tooltip describes the next level, using StationRules for
        // its platform count and transfer time.
        _stationActionButton.TooltipText = station.OwnerCompanyId != companyId
            ? "Only the station owner may upgrade it."
            : station.CanUpgrade
                ? $"UPGRADE STATION\nLevel {station.Level + 1}: {StationRules.GetPlatformCount(station.Level + 1)} platforms, {StationRules.GetTransferSeconds(station.Level + 1):0.#}-second transfers."
                : "This station is already level 3.";
    }

    void TryBuildStationAt(HexCoordinate location)
    {
        if (_selectedCompanyId is not { } companyId)
            return;
        // CanBuildStation is checked first so its reason is shown as a message before any command
        // is applied.
        if (!_simulation.State.CanBuildStation(companyId, location, out var reason))
        {
            AddGameMessage($"Could not build station: {reason}");
            return;
        }
        _selectedHex = location;
        ApplyGameCommand(new BuildStationCommand(companyId, location));
        _mode = InteractionMode.Inspect;
        UpdateTrackLayingPresentation();
        Refresh();
    }

    void OnStationActionRequested()
    {
        if (_selectedCompanyId is not { } companyId || _selectedHex is not { } location) return;
        try
        {
            var station = _simulation.State.GetStationAt(location);
            // An existing station at the hex is upgraded; an empty hex gets a new station for the
            // selected company.
            ICommand command = station != null
                ? new UpgradeStationCommand(companyId, station.Id)
                : new BuildStationCommand(companyId, location);
            ApplyGameCommand(command);
            Refresh();
        }
        catch (InvalidOperationException exception)
        {
            AddGameMessage($"Could not change station: {exception.Message}");
        }
    }

    void SetWarehouseNameEditor(Guid? warehouseId)
    {
        if (_warehouseNameEditor == null)
            return;
        // A null id hides the editor and empties its text.
        if (warehouseId is not { } id)
        {
            _warehouseNameEditor.Visible = false;
            _warehouseNameEditor.Text = "";
            return;
        }

        var warehouse = _simulation.State.Warehouses.FirstOrDefault(a => a.Id == id);
        var owner = warehouse != null
            ? _simulation.State.Companies.FirstOrDefault(company => company.Id == warehouse.CompanyId)
            : null;
        var editable = owner != null && HumanPlayerIsPresident(owner);
        // The editor is shown only when the warehouse exists, and is editable only by the
        // president of the owning company.
        _warehouseNameEditor.Visible = warehouse != null;
        _warehouseNameEditor.Editable = editable;
        _warehouseNameEditor.TooltipText = editable
            ? "RENAME WAREHOUSE\nEnter a new name, then press Enter."
            : "RENAME WAREHOUSE\nOnly the company president can rename this.";
        // The name is not overwritten while the editor has focus, so a refresh does not replace
        // text the player is typing.
        if (warehouse is not null && !_warehouseNameEditor.HasFocus())
            _warehouseNameEditor.Text = warehouse.Name;
    }
}
