/*
 * Drives the game clock, builds the cash status bar and the bottom-right overlay labels, runs the
 * staged shutdown, and opens overview panels or focuses the map on chosen entities. Every speed
 * change goes through SetTimeScale. In single player it sets _timeScale directly; in an active
 * multiplayer session it only sends a normalized preference to the lobby network, and the agreed
 * speed comes back through ApplyMultiplayerClock and ApplyMultiplayerSpeed. The simulation rate is
 * the displayed speed times SimulationRatePerDisplayedSpeed, and it is forced to zero by a
 * single-player scenario pause. Quitting runs in three steps: QuitGame tears down panels,
 * FinishQuit frees the scene on the next process frame, and the tree then quits.
 */
using System;
using System.Collections.Generic;
using Godot;
using ValteBex.Economy;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Rendering;
using ValteBex.Scenarios;
using ValteBex.World;
using ValteBex.Trains;
using ValteBex.Localization;
using ValteBex.Multiplayer;
using System.Linq;
using System.Text.Json;
using System.Net.Sockets;

namespace ValteBex.UI;

public partial class Main
{
	/// <summary>
	/// Records the button's text keyed by the button, so ReleaseTrackedShellButtons can later free
	/// every navigation button it created.
	/// </summary>
	private Button AddTopNavigationCard(string text, string artworkFile, Action pressed)
	{
		var button = _topNavigationBlind.AddDestination(text, "res://Images/NavigationBlind/" + artworkFile, pressed);
		_topNavigationTextByButton[button] = text;
		return button;
	}

	/// <summary>
	/// Adds a row to the root container with the human cash label (empty until filled elsewhere), a
	/// hidden financial badge, a thin brass divider and a content row.
	/// </summary>
	private void BuildPlayerCashStatusBar()
	{
		var root = GetNode<VBoxContainer>("MarginContainer/RootContainer");
		_playerCashStatusBar = new HBoxContainer
		{
			CustomMinimumSize = new Vector2(0f, 36f), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		_playerCashStatusBar.AddThemeConstantOverride("separation", 8);
		root.AddChild(_playerCashStatusBar);

		_humanCashTopLabel = new Label
		{
			Text = "",
			CustomMinimumSize = new Vector2(112f, 0f),
			VerticalAlignment = VerticalAlignment.Center,
			MouseFilter = Control.MouseFilterEnum.Stop,
			MouseDefaultCursorShape = Control.CursorShape.Help,
			TooltipText = GameLocalization.Text("HUD_PLAYER_CASH_TOOLTIP")
		};
		GameTheme.ApplyLabel(_humanCashTopLabel, false, 14);
		_humanCashTopLabel.AddThemeColorOverride("font_color", new Color("#E8F0FF"));
		_playerCashStatusBar.AddChild(_humanCashTopLabel);

		_playerFinancialStatusBadge = new PlayerFinancialStatusBadge { Visible = false };
		_playerCashStatusBar.AddChild(_playerFinancialStatusBadge);

		var status = new ColorRect { Color = new Color(GameTheme.Brass, 0.45f), CustomMinimumSize = new Vector2(1f, 20f), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
		_playerCashStatusBar.AddChild(status);
		// ClipContents stops overflowing status entries from widening the bar past its expand-fill
		// share.
		_playerCashStatusContent = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, ClipContents = true };
		_playerCashStatusContent.AddThemeConstantOverride("separation", 12);
		_playerCashStatusBar.AddChild(_playerCashStatusContent);
	}

	/// <summary>
	/// Builds two overlay labels, the music track label and the FPS label, both ignoring the mouse
	/// and drawn at z-index 100 above sibling children.
	/// </summary>
	private void BuildFpsCounter()
	{
		_musicTrackLabel = new Label
		{
			Text = "♪ --",
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center,
			TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			ZIndex = 100,
		};
		// Offsets are measured from the bottom-right corner. The track label spans 398 to 78
		// pixels left of the right edge, which leaves 70 to 8 pixels for the FPS label, so the two
		// never overlap.
		_musicTrackLabel.SetAnchorsPreset(LayoutPreset.BottomRight);
		_musicTrackLabel.OffsetLeft = -398f;
		_musicTrackLabel.OffsetTop = -25f;
		_musicTrackLabel.OffsetRight = -78f;
		_musicTrackLabel.OffsetBottom = -5f;
		GameTheme.ApplyLabel(_musicTrackLabel, true, 11);
		_musicTrackLabel.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.85f));
		_musicTrackLabel.AddThemeConstantOverride("shadow_offset_x", 1);
		_musicTrackLabel.AddThemeConstantOverride("shadow_offset_y", 1);
		AddChild(_musicTrackLabel);

		_fpsLabel = new Label
		{
			Text = "-- FPS",
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			ZIndex = 100,
		};
		_fpsLabel.SetAnchorsPreset(LayoutPreset.BottomRight);
		_fpsLabel.OffsetLeft = -70f;
		_fpsLabel.OffsetTop = -25f;
		_fpsLabel.OffsetRight = -8f;
		_fpsLabel.OffsetBottom = -5f;
		GameTheme.ApplyLabel(_fpsLabel, true, 11);
		_fpsLabel.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.85f));
		_fpsLabel.AddThemeConstantOverride("shadow_offset_x", 1);
		_fpsLabel.AddThemeConstantOverride("shadow_offset_y", 1);
		AddChild(_fpsLabel);
	}


	private void SetTimeScale(double scale)
	{
		// Outside multiplayer, a scenario-forced pause rejects any positive speed; only the status
		// bar refreshes, so the controls keep showing the paused state.
		if (!IsMultiplayerClockActive() && scale > 0 &&
			_simulation.State.ScenarioScriptProgress.ForceGamePaused)
		{
			RefreshStatusBar();
			return;
		}

		// In multiplayer this only records and sends a request, and pause requests (scale <= 0)
		// are dropped. _timeScale itself changes later, when ApplyMultiplayerSpeed delivers the
		// agreed speed.
		if (IsMultiplayerClockActive())
		{
			if (scale <= 0) return;
			scale = MultiplayerSpeedRules.Normalize(scale);
			if (scale > 0) _lastNonPausedTimeScale = scale;
			_localMultiplayerSpeedRequest = scale;
			_multiplayerLobbyNetwork.SetSpeedPreference(_localMultiplayerPlayerName, scale);
			RefreshStatusBar();
			return;
		}
		_timeScale = scale;
		// Logs the effective rate converted back to displayed units, so auction and scenario
		// adjustments show up rather than the raw request.
		PlaytestLog.ObserveSpeed(_simulation.State, GetSimulationTimeScale() / SimulationRatePerDisplayedSpeed, "clock_control_or_script");
		// The last running speed is remembered so that a later resume returns to it.
		if (scale > 0) _lastNonPausedTimeScale = scale;
		RefreshStatusBar();
	}

	/// <summary>
	/// Normalizes the agreed speed only while the multiplayer clock is active; otherwise the value
	/// is applied exactly as given.
	/// </summary>
	private void ApplyMultiplayerSpeed(double effectiveSpeed, string summary, bool hasConflict)
	{
		_timeScale = IsMultiplayerClockActive()
			? MultiplayerSpeedRules.Normalize(effectiveSpeed)
			: effectiveSpeed;
		_multiplayerSpeedSummary = summary;
		_multiplayerSpeedConflict = hasConflict;
		RefreshStatusBar();
	}

	/// <summary>
	/// Overwrites local elapsed time with the received value and copies the progress and completion
	/// fields onto each matching public contract. Updates whose contract id is not found locally
	/// are skipped, and the progress map is rebuilt as a new instance rather than shared with the
	/// update.
	/// </summary>
	private void ApplyMultiplayerClock(
		double elapsedSeconds,
		double effectiveSpeed,
		string summary,
		bool hasConflict,
		IReadOnlyList<MultiplayerContractProgress> contractProgress)
	{
		_simulation.State.Clock.ElapsedSeconds = elapsedSeconds;
		foreach (var update in contractProgress)
		{
			var contract = _simulation.State.PublicContracts.FirstOrDefault(contract => contract.Id == update.ContractId);
			if (contract is not null)
			{
				contract.ProgressByCompanyId = new(update.ProgressByCompanyId);
				contract.CompletedCompanyId = update.CompletedCompanyId;
				contract.CompletedPlayerId = update.CompletedPlayerId;
				contract.CompletedYear = update.CompletedYear;
			}
		}
		_publicContractsPanel.RefreshView();
		ApplyMultiplayerSpeed(effectiveSpeed, summary, hasConflict);
	}

	/// <summary>
	/// Stepping starts from the requested running speed, so stepping while paused moves from the
	/// last running speed. If the step, after multiplayer normalization, changes the speed by less
	/// than 0.001, only the status bar refreshes.
	/// </summary>
	private void AdjustTimeScale(int direction)
	{
		var current = GetRequestedNonPausedTimeScale();
		var next = RailTimeControlPanel.StepSpeed(current, direction);
		if (IsMultiplayerClockActive()) next = MultiplayerSpeedRules.Normalize(next);
		if (Math.Abs(next - current) < 0.001) { RefreshStatusBar(); return; }
		SetTimeScale(next);
	}

	/// <summary>
	/// Uses the current request when it is positive, otherwise the last running speed. Single
	/// player snaps that value to the nearest speed the time control panel supports; multiplayer
	/// normalizes it with the multiplayer rules.
	/// </summary>
	private double GetRequestedNonPausedTimeScale()
	{
		var scale = IsMultiplayerClockActive()
			? (_localMultiplayerSpeedRequest > 0 ? _localMultiplayerSpeedRequest : _lastNonPausedTimeScale)
			: (_timeScale > 0 ? _timeScale : _lastNonPausedTimeScale);
		if (!IsMultiplayerClockActive())
		{
			return RailTimeControlPanel.ClosestSupportedSpeed(scale);
		}
		return MultiplayerSpeedRules.Normalize(scale);
	}

	/// <summary>
	/// The multiplayer clock path applies only after the game has started, with a local player name
	/// set and the lobby acting as host or client; in every other case the single-player logic
	/// runs.
	/// </summary>
	private bool IsMultiplayerClockActive()
	{
		return _gameStarted &&
			!string.IsNullOrWhiteSpace(_localMultiplayerPlayerName) &&
			(_multiplayerLobbyNetwork.IsHost || _multiplayerLobbyNetwork.IsClient);
	}

	private void ShowMultiplayerPauseDisabled()
	{
		_pauseToastActive = false;
		ShowGameplayToast(GameLocalization.Text("Pause is disabled in multiplayer modes"));
	}

	/// <summary>
	/// Multiplayer shows a toast instead of pausing. If the simulation rate is already zero, only
	/// the status bar refreshes.
	/// </summary>
	private void PauseGameClock()
	{
		if (IsMultiplayerClockActive())
		{
			ShowMultiplayerPauseDisabled();
			return;
		}
		if (GetSimulationTimeScale() <= 0) { RefreshStatusBar(); return; }
		SetTimeScale(0);
	}

	/// <summary>
	/// Order of checks: first a paused auction is unpaused by a command for the human player, which
	/// also releases any scenario pause. Next, a forced scenario pause is released. Last, a zero
	/// speed is restored to the requested running speed. With no human player, a paused auction
	/// falls through to the later checks.
	/// </summary>
	private void ResumeGameClock()
	{
		if (_simulation.State.AuctionHouse.IsPaused)
		{
			var configuredPlayer = GetHumanPlayer();
			if (configuredPlayer is not null)
			{
				ApplyGameCommand(new SetAuctionPausedCommand(configuredPlayer.Id, false));
				ReleaseScenarioPauseFromUser();
				RefreshTutorialPresentation(); RefreshAuctionButton();
				return;
			}
		}
		if (_simulation.State.ScenarioScriptProgress.ForceGamePaused)
		{
			ReleaseScenarioPauseFromUser();
			return;
		}
		if (GetSimulationTimeScale() <= 0) SetTimeScale(GetRequestedNonPausedTimeScale()); else RefreshStatusBar();
	}

	/// <summary>
	/// Both pause flags are cleared before SetTimeScale, because SetTimeScale rejects positive
	/// speeds while ForceGamePaused is still set. Falls back to speed 1 when no running speed has
	/// been recorded.
	/// </summary>
	private void ReleaseScenarioPauseFromUser()
	{
		var progress = _simulation.State.ScenarioScriptProgress;
		progress.ForceGamePaused = false; progress.PendingGameResume = false;
		SetTimeScale(_lastNonPausedTimeScale > 0 ? _lastNonPausedTimeScale : 1);
		RefreshStatusBar();
	}

	/// <summary>
	/// True only when a current auction session exists and its status is Live; a null session gives
	/// false.
	/// </summary>
	private bool IsAuctionTimeControlActive()
	{
		return _simulation.State.AuctionHouse.CurrentSession?.Status is ValteBex.Auctions.AuctionSessionStatus.Live;
	}

	/// <summary>
	/// Multiplayer normalizes _timeScale; single player lets the auction house service derive the
	/// speed from the state and the requested scale.
	/// </summary>
	private double GetEffectiveDisplayedTimeScale()
	{
		return IsMultiplayerClockActive()
			? MultiplayerSpeedRules.Normalize(_timeScale)
			: ValteBex.Auctions.AuctionHouseService.GetEffectiveGameSpeed(
				_simulation.State, _timeScale);
	}

	/// <summary>
	/// Example: a displayed speed of 2 yields 2 × SimulationRatePerDisplayedSpeed. A single-player
	/// scenario pause yields 0 whatever _timeScale is, while multiplayer ignores that flag.
	/// </summary>
	private double GetSimulationTimeScale()
	{
		var displayed = !IsMultiplayerClockActive() &&
				_simulation.State.ScenarioScriptProgress.ForceGamePaused
			? 0
			: GetEffectiveDisplayedTimeScale();
		return displayed * SimulationRatePerDisplayedSpeed;
	}

	/// <summary>
	/// A window close request follows the same path as an in-game quit.
	/// </summary>
	public override void _Notification(int what)
	{
		if (what == NotificationWMCloseRequest)
			QuitGame();
	}

	/// <summary>
	/// Telemetry is closed on every call; everything after the _quitScheduled guard runs only once.
	/// </summary>
	private void QuitGame()
	{
		_scenarioPlaytestLog?.CloseTelemetry(
			_simulation.State, "application_quit");
		if (_quitScheduled)
			return;
		_quitScheduled = true;
		GD.Print("Quitting game...");
		// The autosave is written before processing stops and the panels are dropped, while state
		// and UI still exist.
		TryWriteAutosave(true);
		ReleaseCustomCursors();
		_isOpen = false;
		// Stopping process callbacks keeps per-frame updates from touching the panels that are
		// nulled below.
		SetProcess(false);
		SetPhysicsProcess(false);
		_musicPlayer?.Stop();
		_openingAuctionTickPlayer?.Stop();
		_openingAuctionPriceDropPlayer?.Stop();
		_openingAuctionHammerPlayer?.Stop();
		_displayConfirmationTimer?.Stop();
		_trainOverviewPanel?.Hide();
		// Panels that have Shutdown are hidden, shut down and nulled; the rest are only hidden and
		// nulled.
		_trainOverviewPanel?.Shutdown(); _trainOverviewPanel = null;
		_playerOverviewPanel?.Hide();
		_playerOverviewPanel?.Shutdown();
		_playerOverviewPanel = null;
		_citiesOverviewPanel?.Hide();
		_citiesOverviewPanel?.Shutdown();
		_citiesOverviewPanel = null;
		_factoriesOverviewPanel?.Hide();
		_factoriesOverviewPanel?.Shutdown();
		_factoriesOverviewPanel = null;
		_advisorPanel?.Hide(); _advisorPanel = null;
		_historyOverviewPanel?.Hide();
		_historyOverviewPanel?.Shutdown();
		_historyOverviewPanel = null;
		_newsOverviewPanel?.Hide(); _newsOverviewPanel = null;
		_railwayHandbookPanel?.Hide();
		_railwayHandbookPanel = null;
		_companyOverviewPanel?.Hide();
		_companyOverviewPanel?.Shutdown();
		_companyOverviewPanel = null;
		_shareTradingPanel?.Hide();
		_shareTradingPanel = null;
		_stockMarketPanel?.Hide();
		_stockMarketPanel = null;
		_foundCompanyPanel?.Hide();
		_scenarioGuidePanel?.DismissForMenu();
		ClearTutorialGuidance(true);
		_openingCompanyAuctionPanel?.Hide();
		_openingCompanyAuctionPanel = null;
		_foundCompanyPanel = null;
		if (_legacyUpgradeOverlay is not null)
			_legacyUpgradeOverlay.Hide();
		_legacyUpgradeOverlay = null;
		// Deferred so that freeing happens after the current call stack, such as the close
		// notification, has unwound.
		CallDeferred(nameof(FinishQuit));
	}

	private void FinishQuit()
	{
		// Without a tree there is no SceneTree to hook the frame callbacks onto.
		if (!IsInsideTree())
			return;
		SceneTree tree = GetTree();
		Action freeSceneAndQuit = null;
		freeSceneAndQuit = () =>
		{
			// The handler unsubscribes itself first, so it runs on exactly one frame.
			tree.ProcessFrame -= freeSceneAndQuit;
			bool headless = DisplayServer.GetName() == "headless";
			// With a display, quitting waits for the next post-draw and a rendering sync so
			// rendering finishes first. Headless mode has no frame to wait for, so it quits at the
			// end of this handler instead.
			if (!headless)
			{
				Action quitAfterRender = null;
				quitAfterRender = () =>
				{
					RenderingServer.FramePostDraw -= quitAfterRender;
					RenderingServer.ForceSync();
					tree.Quit();
				};
				RenderingServer.FramePostDraw += quitAfterRender;
			}
			ReleaseTrackedShellButtons();
			// The scene is removed and freed immediately, so its nodes are gone before the static
			// renderer and theme resources below are released.
			if (GodotObject.IsInstanceValid(tree.CurrentScene))
			{
				Node scene = tree.CurrentScene;
				tree.Root.RemoveChild(scene);
				scene.Free();
			}
			ReleaseStaticResources();
			CityRenderer.ReleaseRuntimeResources();
			ContractMarkerRenderer.ReleaseRuntimeResources();
			TrainRenderer.ReleaseRuntimeResources();
			GameTheme.ReleaseRuntimeResources();
			// Collecting again after WaitForPendingFinalizers also reclaims objects that became
			// unreachable only once the finalizers had run.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			if (headless)
			{
				RenderingServer.ForceSync();
				tree.Quit();
			}
		};
		tree.ProcessFrame += freeSceneAndQuit;
	}

	/// <summary>
	/// The set means a button stored in both maps is freed only once, and IsInstanceValid skips
	/// buttons that are no longer valid. The maps and fields are cleared at the end so nothing
	/// keeps referring to freed nodes.
	/// </summary>
	private void ReleaseTrackedShellButtons()
	{
		var buttons = new HashSet<Button>(_topNavigationTextByButton.Keys);
		_topNavigationBlind?.ReleaseTrackedDestinations();
		buttons.UnionWith(_startModeButtons.Values);
		if (_speedControlsContainer is not null &&
			GodotObject.IsInstanceValid(_speedControlsContainer))
		{
			_speedControlsContainer.Free();
		}
		foreach (var button in buttons)
		{
			if (GodotObject.IsInstanceValid(button))
				button.Free();
		}
		_topNavigationTextByButton.Clear();
		_startModeButtons.Clear();
		_startModeArtwork.Clear();
		_demoFullGameFeaturePanels.Clear();
		_speedControlsContainer = null; _playPauseButton = null;
	}

	private static void ReleaseStaticResources()
	{
		MedalBronze.Dispose();
		MedalSilver.Dispose();
		MedalGold.Dispose();
	}

	/// <summary>
	/// Both a missing selection and a selected id that no longer exists print the same message and
	/// open nothing.
	/// </summary>
	private void OpenTrainOverview()
	{
		if (_selectedCompanyId is null)
		{
			GD.Print("Select a company first.");
			return;
		}

		var company = _simulation.State.Companies.FirstOrDefault(c => c.Id == _selectedCompanyId);
		if (company is null)
		{
			GD.Print("Select a company first.");
			return;
		}

		_trainOverviewPanel.Open(_simulation.State, company, HumanPlayerIsPresident(company));
	}

	/// <summary>
	/// Unlike the parameterless overload, this selects the company first; unknown ids are ignored
	/// silently.
	/// </summary>
	private void OpenTrainOverview(Guid companyId)
	{
		var company = _simulation.State.Companies.FirstOrDefault(c => c.Id == companyId);
		if (company is null)
		{
			return;
		}

		SelectCompany(companyId);
		_trainOverviewPanel.Open(_simulation.State, company, HumanPlayerIsPresident(company));
	}

	/// <summary>
	/// Resolves the owning company and selects it before opening that train's service view; if
	/// either lookup fails, nothing happens.
	/// </summary>
	private void OpenTrainService(Guid trainId)
	{
		var train = _simulation.State.CompanyTrains.FirstOrDefault(candidate => candidate.Id == trainId);
		if (train is null)
			return;
		var company = _simulation.State.Companies.FirstOrDefault(candidate => candidate.Id == train.CompanyId);
		if (company is null)
			return;
		SelectCompany(company.Id);
		_trainOverviewPanel.OpenService(_simulation.State, company, train.Id, HumanPlayerIsPresident(company));
	}
	private void OpenPlayerOverview()
	{
		_playerOverviewPanel.Open(_simulation.State, GetHumanPlayer()?.Id);
	}

	private void OpenCitiesOverview()
	{
		_citiesOverviewPanel.Open(_simulation.State);
	}

	private void OpenStockMarket()
	{
		var player = GetHumanPlayer();
		if (player is not null)
			_stockMarketPanel.Open(_simulation.State, player, false);
	}

	/// <summary>
	/// The factories overview is hidden before the industry stock view opens over it.
	/// </summary>
	private void OpenIndustryStock(Guid factoryId)
	{
		var player = GetHumanPlayer();
		if (player is null)
			return;
		_factoriesOverviewPanel.Hide();
		_stockMarketPanel.OpenIndustry(_simulation.State, player, factoryId);
	}

	private void OnCityOverviewActivated(Guid cityId)
	{
		SelectCityOnMap(cityId, false);
	}

	private void FocusOpeningAuctionCompany(Guid cityId)
	{
		SelectCityOnMap(cityId, animated: true);
	}

	/// <summary>
	/// Does nothing if the city or its hex is missing. Cycling restarts at index 0 on the city hex.
	/// The persistent selection prefers the city entry, then the first factory on that hex, and
	/// otherwise stays null.
	/// </summary>
	private void SelectCityOnMap(Guid cityId, bool animated)
	{
		var city = _simulation.State.World.Cities.FirstOrDefault(candidate => candidate.Id == cityId);
		if (city is null || !_simulation.State.World.Hexes.TryGetValue(city.Location, out var hex))
		{
			return;
		}

		_citiesOverviewPanel.Hide();
		_dismissedRailcamTarget = null;
		_selectedHex = city.Location;
		_selectedCycleHex = city.Location;
		_selectedCycleIndex = 0;
		var items = BuildSelectionItems(city.Location, hex, city);
		_selectedPersistentItem = items.FirstOrDefault(item =>
			item.Kind == HexSelectionKind.City && item.EntityId == city.Id);
		_selectedPersistentItem ??= items.FirstOrDefault(item =>
			item.Kind == HexSelectionKind.Factory);

		if (animated)
		{
			_worldView3D.FocusHexWithOverviewTransition(city.Location, 18f);
		}
		else
		{
			_worldView3D.FocusHex(city.Location);
		}

		RefreshSelectedHex();
	}

	private void OpenFactoriesOverview()
	{
		_factoriesOverviewPanel.Open(_simulation.State, GetHumanPlayer()?.Id,
			_selectedCompanyId);
		// The signal lets scenario scripts react to the panel opening, and tutorial progress is
		// recomputed before the presentation redraws, so a step that waits on the signal can
		// advance.
		ScenarioScriptRuntime.Signal(_simulation.State, "factories.opened");
		_simulation.RefreshTutorialProgress();
		RefreshTutorialPresentation();
	}

	private void OpenFactoryFunding(Guid factoryId)
	{
		_factoriesOverviewPanel.Open(
			_simulation.State, GetHumanPlayer()?.Id, _selectedCompanyId,
			factoryId);
		ScenarioScriptRuntime.Signal(_simulation.State, "factories.opened");
		// Both signals are raised because the funding view is the factories overview opened at one
		// factory.
		ScenarioScriptRuntime.Signal(_simulation.State, "factory.funding.opened");
		_simulation.RefreshTutorialProgress();
		RefreshTutorialPresentation();
	}

	/// <summary>
	/// Same flow as SelectCityOnMap, except the persistent item is this factory's entry. A city
	/// sharing the hex is passed along for the item list.
	/// </summary>
	private void ViewFactoryOnMap(Guid factoryId)
	{
		var factory = _simulation.State.World.Factories.FirstOrDefault(
			item => item.Id == factoryId);
		if (factory is null || !_simulation.State.World.Hexes.TryGetValue(
			factory.Location, out var hex))
		{
			return;
		}
		_stockMarketPanel?.Hide();
		_factoriesOverviewPanel?.Hide();
		_selectedHex = factory.Location;
		_selectedCycleHex = factory.Location;
		_selectedCycleIndex = 0;
		var city = _simulation.State.World.Cities.FirstOrDefault(
			item => item.Location == factory.Location);
		var items = BuildSelectionItems(factory.Location, hex, city);
		_selectedPersistentItem = items.FirstOrDefault(item =>
			item.Kind == HexSelectionKind.Factory &&
			item.EntityId == factory.Id);
		_worldView3D.FocusHexWithOverviewTransition(factory.Location, 18f);
		RefreshSelectedHex();
	}

	private void ViewCompanyCargoFactory(Guid factoryId)
	{
		_companyOverviewPanel.Hide();
		ViewFactoryOnMap(factoryId);
	}

	/// <summary>
	/// Follows the factory flow, with the warehouse entry as the persistent selection.
	/// </summary>
	private void ViewCompanyCargoWarehouse(Guid warehouseId)
	{
		var warehouse = _simulation.State.Warehouses.FirstOrDefault(item => item.Id == warehouseId);
		if (warehouse is null || !_simulation.State.World.Hexes.TryGetValue(warehouse.Location, out var hex))
			return;
		_companyOverviewPanel.Hide();
		_selectedHex = warehouse.Location;
		_selectedCycleHex = warehouse.Location;
		_selectedCycleIndex = 0;
		var city = _simulation.State.World.Cities.FirstOrDefault(item => item.Location == warehouse.Location);
		var items = BuildSelectionItems(warehouse.Location, hex, city);
		_selectedPersistentItem = items.FirstOrDefault(item => item.Kind == HexSelectionKind.Warehouse && item.EntityId == warehouse.Id);
		_worldView3D.FocusHexWithOverviewTransition(warehouse.Location, 18f);
		RefreshSelectedHex();
	}

	private void ViewCompanyCargoHeadquarters(Guid cityId)
	{
		_companyOverviewPanel.Hide();
		SelectCityOnMap(cityId, animated: true);
	}

	/// <summary>
	/// A train with an assigned service, a known route and a current hex is selected and found on
	/// the map. Otherwise, for example when the train is unassigned, it falls back to the train's
	/// service view, which itself does nothing if the train is unknown.
	/// </summary>
	private void ViewCompanyCargoTrain(Guid trainId)
	{
		_companyOverviewPanel.Hide();
		var train = _simulation.State.CompanyTrains
			.FirstOrDefault(candidate => candidate.Id == trainId);
		var service = train is null ? null : _simulation.State.TrainServices
			.FirstOrDefault(candidate => candidate.Id == train.AssignedServiceId);
		var route = service is null ? null : _simulation.State.TrainRoutes
			.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
		if (train is not null && route is not null &&
			GetTrainCurrentHex(train, route) is not null)
		{
			SelectTrainWithoutMapJump(trainId);
			FindSelectedTrain();
			return;
		}
		OpenTrainService(trainId);
	}

	/// <summary>
	/// Hides the train overview and then locates the train zoomed in.
	/// </summary>
	private void ViewTrainFromDepot(Guid trainId)
	{
		_trainOverviewPanel.Hide();
		SelectTrainWithoutMapJump(trainId);
		FindSelectedTrainFromDepot();
	}

	private void FindSelectedTrainFromDepot()
	{
		FindSelectedTrain(zoomIn: true);
	}
}
