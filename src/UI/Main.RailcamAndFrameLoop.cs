/*
 * Moves the shared railcam panel between a left-drawer page and a floating window, and runs the
 * per-frame loop and input routing for the main scene. PopOutRailcam and DockRailcam reparent the
 * same panel and carry the floating position and size across moves. The target methods only
 * retarget a railcam that is already showing or is asked to reveal itself. _Process logs
 * diagnostics and picks one of three simulation update paths, then drives auction audio,
 * multiplayer broadcasts, decision overlays and throttled panel refreshes. _Input passes an event
 * through splash, pause, controller, presentation and debug handlers in order, and resets the idle
 * timer that starts the exhibition camera.
 */
using Godot;
using System;
using System.Linq;
using System.Threading;
using ValteBex.Ai;
using ValteBex.Auctions;
using ValteBex.Core;
using ValteBex.Diagnostics;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.UI;

public partial class Main
{
/// <summary>
/// Returns at once if already floating, so the panel is never reparented twice. The offsets are
/// zeroed after the FullRect preset so the panel fills the host exactly, and the host takes the
/// last saved floating position and size.
/// </summary>
private void PopOutRailcam()
{
if (_railcamFloating)
{
return;
}

_selectionCameraPanel.Reparent(_railcamFloatingHost);
_selectionCameraPanel.SetAnchorsPreset(LayoutPreset.FullRect);
_selectionCameraPanel.OffsetLeft = 0;
_selectionCameraPanel.OffsetTop = 0;
_selectionCameraPanel.OffsetRight = 0;
_selectionCameraPanel.OffsetBottom = 0;
_selectionCameraPanel.CustomMinimumSize = Vector2.Zero;
_selectionCameraPanel.Visible = true;
_railcamFloating = true;
_selectionCameraPanel.SetFloating(true);
if (_leftDrawerHost.IsOpen(RailcamDrawerKey))
{
_leftDrawerHost.Close(RailcamDrawerKey);
}
_railcamFloatingHost.Position = _railcamFloatingPosition;
_railcamFloatingHost.Size = _railcamFloatingSize;
_railcamFloatingHost.Visible = true;
// Moving the resize grip to the last child index draws it above the panel that was just added, so
// it stays on top and can be grabbed.
_railcamFloatingHost.MoveChild(_railcamResizeGrip, _railcamFloatingHost.GetChildCount() - 1);
ClampFloatingRailcam();
}

/// <summary>
/// The host's current geometry is saved before it is hidden, so the next PopOutRailcam restores the
/// same window. The panel then fills the drawer page and the drawer is opened on it.
/// </summary>
private void DockRailcam()
{
if (!_railcamFloating)
{
return;
}

_railcamFloatingPosition = _railcamFloatingHost.Position;
_railcamFloatingSize = _railcamFloatingHost.Size;
_railcamFloatingHost.Visible = false;
var drawerHost = _leftDrawerHost.GetPageHost(RailcamDrawerKey);
_selectionCameraPanel.Reparent(drawerHost);
_selectionCameraPanel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
_selectionCameraPanel.CustomMinimumSize = Vector2.Zero;
_selectionCameraPanel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
_railcamFloating = false;
_selectionCameraPanel.SetFloating(false);
_selectionCameraPanel.Visible = true;
_leftDrawerHost.Open(RailcamDrawerKey);
}

private void CloseRailcam()
{
    // Records the target being viewed as dismissed. Later TargetRailcam calls for that same key
    // without revealDrawer are ignored until an explicit reveal clears it.
    _dismissedRailcamTarget = GetCurrentRailcamTargetKey();
    _selectionCameraPanel.ReleasePin();
    _selectionCameraPanel.SetActive(false);
    _selectionCameraPanel.Visible = false;
    _railcamFloatingHost.Visible = false;
    if (_leftDrawerHost.IsOpen(RailcamDrawerKey))
    {
        _leftDrawerHost.Close(RailcamDrawerKey);
    }
}

/// <summary>
/// The drawer opens only for a docked panel when asked. A floating host is always shown and
/// re-clamped, in case the viewport changed while it was hidden.
/// </summary>
private void OpenRailcam(bool revealDrawer)
{
    _selectionCameraPanel.SetActive(true);
    _selectionCameraPanel.Visible = true;
    if (revealDrawer && !_railcamFloating)
    {
        _leftDrawerHost.Open(RailcamDrawerKey);
    }

    if (_railcamFloating)
    {
        _railcamFloatingHost.Visible = true;
        ClampFloatingRailcam();
    }
}

private void TargetRailcamTrain(Guid trainId, bool revealDrawer = false)
{
    var targetKey = GetRailcamTrainTargetKey(trainId);
    // Without revealDrawer the call passes two gates: the target must not be the dismissed one,
    // and the railcam must already be visible, either floating and shown or open in the drawer.
    // With revealDrawer true both gates are skipped and the dismissal is cleared.
    if (!revealDrawer && string.Equals(_dismissedRailcamTarget, targetKey, StringComparison.Ordinal))
    {
        return;
    }

    if (!revealDrawer && !(_railcamFloating && _railcamFloatingHost.Visible) && !_leftDrawerHost.IsOpen(RailcamDrawerKey))
    {
        return;
    }

    _dismissedRailcamTarget = null;
    _lastRailcamDrawerTarget = targetKey;
    OpenRailcam(revealDrawer);
    // A pinned panel keeps its current view. Otherwise FollowTrain is told whether any train
    // service references this train.
    if (!_selectionCameraPanel.IsPinned)
    {
        _selectionCameraPanel.FollowTrain(trainId, _simulation.State.TrainServices.Any(service => service.CompanyTrainId == trainId));
    }
}

private void TargetRailcamLocation(HexCoordinate location, bool revealDrawer = false)
{
    // Uses the same two gates as TargetRailcamTrain, but the key is built from hex coordinates.
    var targetKey = GetRailcamLocationTargetKey(location);
    if (!revealDrawer && string.Equals(_dismissedRailcamTarget, targetKey, StringComparison.Ordinal))
    {
        return;
    }

    if (!revealDrawer && !(_railcamFloating && _railcamFloatingHost.Visible) && !_leftDrawerHost.IsOpen(RailcamDrawerKey))
    {
        return;
    }

    _dismissedRailcamTarget = null;
    _lastRailcamDrawerTarget = targetKey;
    OpenRailcam(revealDrawer);
    if (!_selectionCameraPanel.IsPinned)
    {
        _selectionCameraPanel.ViewLocation(location);
    }
}

private string? GetCurrentRailcamTargetKey()
{
    // A selected train takes precedence over a selected hex. With neither selected the key is
    // null, so CloseRailcam then dismisses nothing.
    if (_selectedPersistentItem?.Kind == HexSelectionKind.Train &&
        _selectedPersistentItem.EntityId is { } trainId)
    {
        return GetRailcamTrainTargetKey(trainId);
    }

    return _selectedHex is { } location
        ? GetRailcamLocationTargetKey(location)
        : null;
}

/// <summary>
/// The prefixes keep train and hex keys from colliding under the ordinal comparison. For example,
/// hex Q=3, R=-2 gives "hex:3:-2".
/// </summary>
private static string GetRailcamTrainTargetKey(Guid trainId) => $"train:{trainId}";

private static string GetRailcamLocationTargetKey(HexCoordinate location) =>
    $"hex:{location.Q}:{location.R}";

/// <summary>
/// Does nothing while docked. The position is clamped before it is saved, so the stored position is
/// inside the viewport at the time of saving.
/// </summary>
private void DragFloatingRailcam(Vector2 relative)
{
if (!_railcamFloating)
{
return;
}

_railcamFloatingHost.Position += relative;
ClampFloatingRailcam();
_railcamFloatingPosition = _railcamFloatingHost.Position;
}

private void HandleRailcamResizeInput(InputEvent inputEvent)
{
// A left press starts the resize drag and a release ends it. Both are accepted, so the click does
// not reach controls underneath.
if (inputEvent is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left)
{
_railcamResizeDragging = button.Pressed;
AcceptEvent();
return;
}

if (inputEvent is InputEventMouseMotion && _railcamResizeDragging)
{
// While dragging, each mouse delta grows or shrinks the host. The result is clamped before it is
// saved as the floating size.
_railcamFloatingHost.Size += ((InputEventMouseMotion)inputEvent).Relative;
ClampFloatingRailcam();
_railcamFloatingSize = _railcamFloatingHost.Size;
AcceptEvent();
}
}

/// <summary>
/// Does nothing when the host is null or already freed.
/// </summary>
private void ClampFloatingRailcam()
{
if (_railcamFloatingHost == null || !GodotObject.IsInstanceValid(_railcamFloatingHost))
{
return;
}

var viewport = GetViewportRect().Size;
var minimum = new Vector2(330, 230);
// The size is kept between 330x230 and the viewport minus 12 horizontally and 47 vertically, and
// the maximum never drops below the minimum. For a 1280x720 viewport the maximum is 1268x673.
var maximum = new Vector2(Mathf.Max(minimum.X, viewport.X - 12), Mathf.Max(minimum.Y, viewport.Y - 47));
_railcamFloatingHost.Size = _railcamFloatingHost.Size.Clamp(minimum, maximum);
var margin = new Vector2(0, 35);
// The position stays at least 35 from the top, and its upper bound is raised to at least that
// margin so Clamp always gets min <= max. Example: a 400x300 host at (1000,500) in 1280x720 has
// maximum position (880,420) and moves there.
var maximumPosition = new Vector2(Mathf.Max(0, viewport.X - _railcamFloatingHost.Size.X), Mathf.Max(margin.Y, viewport.Y - _railcamFloatingHost.Size.Y));
_railcamFloatingHost.Position = _railcamFloatingHost.Position.Clamp(margin, maximumPosition);
}
public override void _Process(double delta)
{
UpdateDecisionTelemetryUi();
if (_gameStarted)
{
PlaytestLog.Tick(_simulation.State, delta);
}

// Atomically swaps the quit state from 1 to 2, so only the first frame that sees 1 quits. Later
// frames see 2 and carry on.
if (Interlocked.CompareExchange(ref _consoleQuitState, 2, 1) == 1)
{
    GD.Print("Ctrl-C received; closing ValteBex cleanly...");
    QuitGame();
    return;
}

        _steamPlatform.Update();

        // Maps the position within each 60-second span of elapsed time onto months 1 to 12. The
        // clamp keeps any out-of-range result inside that range.
        var month = Math.Clamp((int)(_simulation.State.Clock.ElapsedSeconds % 60 / 60 * 12) + 1, 1, 12);
var frameContext = new PerformanceFrameContext(_simulation.State.CurrentYear, month, _timeScale, delta * 1000d, _simulation.State.ScenarioName,
_simulation.State.Companies.Count, _simulation.State.CompanyTrains.Count, _simulation.State.TrainServices.Count, _simulation.State.World.Edges.Count,
AiDirector.ActiveTrackPlanningTaskCount);
// The using declaration keeps the frame scope open until the method exits, including every early
// return below.
using var frameScope = PerformanceDiagnostics.BeginFrame(frameContext, _gameStarted);
UpdateWindowPositionPersistence(delta);
if (!_isOpen || !IsInsideTree())
{
return;
}

if (_worldView3D == null || !GodotObject.IsInstanceValid(_worldView3D))
{
return;
}


RecoverMissedRightTriggerRelease();
UpdateControllerPointer((float)delta);
UpdateControllerPointerHover();
// The controller camera is enabled for controller map navigation when the map can be used, or
// while a right-trigger rotation is in progress.
var controllerMapActive = (_controllerMapNavigationActive && CanUseControllerMap()) || _rightTriggerMapRotationActive;
_worldView3D.SetControllerCameraEnabled(controllerMapActive);
UpdateFpsCounter(delta);
RefreshPauseIndicator();
// Before a game starts, the merger, guide and tutorial UI and both presentation camera modes are
// torn down on every frame.
if (!_gameStarted)
{
_mergerVotePanel?.Dismiss();
_scenarioGuidePanel?.DismissForMenu();
if (_tutorialWindow is { Visible: true } && _tutorialWindow.IsInsideTree())
{
_tutorialWindow.Hide();
}

if (_worldView3D.IsExhibitionMode)
{
    SetExhibitionMode(false);
}

if (_worldView3D.IsShowcaseMode)
{
    SetShowcaseMode(false, false);
}
return;
}

_secondsSinceUserActivity += delta;
// Idle time builds up from real frame time. Exhibition starts only when neither presentation mode
// is already running.
if (_secondsSinceUserActivity >= ExhibitionIdleSeconds && !_worldView3D.IsExhibitionMode && !_worldView3D.IsShowcaseMode)
{
    SetExhibitionMode(true);
    AddGameMessage("Exhibition camera started after two minutes of inactivity.");
}
// The auction state is read before the update and chooses the path. A client runs prediction only
// when no opening auction is active. Host or single-player runs only the auction while it is
// active and the briefing is closed. Any other case, including an active auction with the briefing
// open, gets the full update.
var openingAuctionBefore = _simulation.State.OpeningCompanyAuction.IsActive;
using (PerformanceDiagnostics.Measure("Simulation.Update"))
{
    if (_multiplayerLobbyNetwork is { IsClient: true })
{
if (!openingAuctionBefore)
{
_simulation.UpdateClientPrediction(delta * GetSimulationTimeScale());
}
}
else if (openingAuctionBefore && !_scenarioBriefingOpen)
{
_simulation.UpdateOpeningCompanyAuction(delta);
}
else
{
var timeScale = GetSimulationTimeScale();
_simulation.Update(delta * timeScale);
// The auction house gets the real frame delta while time runs or a script forces the pause.
// Otherwise it gets zero, so a user pause freezes it.
var auctionDelta = timeScale > 0d || _simulation.State.ScenarioScriptProgress.ForceGamePaused ? delta : 0d;
if (auctionDelta > 0d && AuctionHouseService.ShouldFastForward(_simulation.State))
{
// Fast-forward advances the auction house one simulated hour per step. It stops after at most 96
// steps (four simulated days) per frame, or as soon as the session is no longer live. A paused
// auction house or a false ShouldFastForward also stops it.
for (var attempt = 0;
attempt < 96 &&
_simulation.State.AuctionHouse.CurrentSession?.Status is AuctionSessionStatus.Live &&
!_simulation.State.AuctionHouse.IsPaused &&
AuctionHouseService.ShouldFastForward(_simulation.State);
attempt++)
{
_simulation.UpdateAuctionHouse(3600d);
}
}
else
{
_simulation.UpdateAuctionHouse(auctionDelta);
}
// The merger always advances by the raw frame delta, whatever the time scale.
_simulation.UpdateCompanyMerger(delta);
}
}

        ShowNoBuyerCargoWarningIfNeeded();
UpdateOpeningAuctionAudio(_simulation.State.OpeningCompanyAuction);
_mergerVotePanel.UpdateView(_simulation.State, GetHumanPlayer());
_openingCompanyAuctionPanel.UpdateView(_simulation.State, GetHumanPlayer());
// The flag is read again after the update. Its active-to-inactive edge with phase Complete resets
// time to 1x once, and the stored value detects that edge on the next frame.
var openingAuctionIsActive = _simulation.State.OpeningCompanyAuction.IsActive;
if (_openingCompanyAuctionWasActive && !openingAuctionIsActive &&
_simulation.State.OpeningCompanyAuction.Phase == OpeningAuctionPhase.Complete)
{
SetTimeScale(1d);
AddGameMessage("Company auction complete. All railways begin simultaneously.");
Refresh();
}
_openingCompanyAuctionWasActive = openingAuctionIsActive;
// Host only. The clock and public contracts are sent every 0.25 s. Snapshots are due every 0.1 s
// during the opening auction and every 2 s otherwise.
if (_multiplayerLobbyNetwork is { IsHost: true })
{
_multiplayerSnapshotElapsed += delta;
_multiplayerClockSyncElapsed += delta;
if (_multiplayerClockSyncElapsed >= 0.25)
{
_multiplayerLobbyNetwork.BroadcastClock(_simulation.State.Clock.ElapsedSeconds, _simulation.State.PublicContracts);
_multiplayerClockSyncElapsed = 0;
}

var snapshotInterval = openingAuctionIsActive ? 0.1 : 2d;
if (_multiplayerSnapshotElapsed >= snapshotInterval)
{
BroadcastMultiplayerSnapshot();
}
}

// A pending legacy upgrade draft or an open upgrade overlay holds back the game-over overlay.
// _gameOverShown limits that overlay to one showing.
var legacyDecisionIsPending = TryShowPendingLegacyUpgradeDraft() || _legacyUpgradeOverlay != null;
ShowScenarioVictoryDecisionIfNeeded();
if (_simulation.State.IsGameOver && !_gameOverShown && !legacyDecisionIsPending)
{
ShowGameOverOverlay();
}
_servicePanelRefreshElapsed += delta;
// Service panels refresh at most every 0.25 s and never while the left button is held. The timer
// keeps growing during a press, so the refresh runs on the first frame after release.
if (_servicePanelRefreshElapsed >= 0.25 && !Input.IsMouseButtonPressed(MouseButton.Left))
{
RefreshSelectedCompanyServices();
RefreshContractTracker();
_servicePanelRefreshElapsed = 0;
}
_auctionPanelRefreshElapsed += delta;
if (_auctionPanelRefreshElapsed >= 1d)
{
// The exchange panel shows as paused when time is stopped, unless a script forces the pause or an
// industry-arrival trailer shot is in control of time.
var screenplayWorldCameraOwnsTime = _trailerShotSetup?.Kind is TrailerWorldShotKind.IndustryArrival;
_railwayExchangePanel.SetGamePaused(!screenplayWorldCameraOwnsTime && _timeScale <= 0d && !_simulation.State.ScenarioScriptProgress.ForceGamePaused);
_railwayExchangePanel.RefreshView();
RefreshAuctionButton();
RefreshStatusBar();
_auctionPanelRefreshElapsed = 0;
}

ClampFloatingWindowsAfterDrag();
UpdateTrailerCapture(delta);
}

/// <summary>
/// Called every frame. A dialog is built only while a decision is pending, no live dialog exists
/// and the secured winner is among the players.
/// </summary>
private void ShowScenarioVictoryDecisionIfNeeded()
{
    if (!_simulation.State.IsScenarioVictoryDecisionPending)
    {
        return;
    }

    if (_scenarioVictoryDecisionDialog != null && GodotObject.IsInstanceValid(_scenarioVictoryDecisionDialog))
    {
        return;
    }

    var winner = _simulation.State.Players.FirstOrDefault(player => player.Id == _simulation.State.SecuredScenarioWinnerId);
    if (winner == null)
    {
        return;
    }

    var dialog = new RailConfirmationDialog();
    dialog.Title = GameLocalization.Text("SCENARIO_VICTORY_SECURED_TITLE");
    dialog.DialogText = GameLocalization.Format(
        "SCENARIO_VICTORY_SECURED_MESSAGE",
        winner.Name,
        _simulation.State.EndYear);
    dialog.MinSize = new Vector2I(600, 250);
    dialog.Exclusive = true;
    dialog.Transient = true;
    dialog.GetOkButton().Text = GameLocalization.Text("SCENARIO_FINISH_NOW");
    dialog.GetCancelButton().Text = GameLocalization.Text("SCENARIO_CONTINUE_FOR_MEDALS");

    // Set by either button. CloseRequested therefore posts the reminder only when the window is
    // closed without a choice.
    var resolved = false;
    dialog.Confirmed += () =>
    {
        resolved = true;
        _simulation.FinishSecuredScenario();
        AddGameMessage(GameLocalization.Format("SCENARIO_VICTORY_FINISH_MESSAGE", winner.Name));
        Refresh();
    };
    dialog.Canceled += () =>
    {
        resolved = true;
        _simulation.ContinueSecuredScenario();
        AddGameMessage(GameLocalization.Format("SCENARIO_VICTORY_CONTINUE_MESSAGE", winner.Name));
        Refresh();
    };
    dialog.CloseRequested += () =>
    {
        if (!resolved)
        {
            AddGameMessage(GameLocalization.Text("SCENARIO_VICTORY_REQUIRED_MESSAGE"));
        }
    };

    AddChild(dialog);
    _scenarioVictoryDecisionDialog = dialog;
    dialog.PopupCentered(new Vector2I(600, 250));
}

private void UpdateOpeningAuctionAudio(OpeningCompanyAuctionState auction)
{
// Clearing the flag when no auction is active makes the next auction start from a fresh baseline.
if (!auction.IsActive)
{
_openingAuctionAudioInitialized = false;
return;
}
// The ceiling matches the displayed countdown. For example, 4.2 seconds remaining shows as 5, so a
// tick plays when it turns to 4. Values below zero show as 0.
var displayedSecond = Math.Max(0, (int)Math.Ceiling(auction.SecondsRemaining));
// On the first active frame the baseline is only recorded and the camera centred on the
// headquarters city. No sound plays.
if (!_openingAuctionAudioInitialized)
{
_openingAuctionAudioInitialized = true;
if (auction.Phase == OpeningAuctionPhase.DutchAuction &&
auction.CurrentCompany is { } loadedOpeningCompany &&
_simulation.State.World.Cities.FirstOrDefault(city => city.Id == loadedOpeningCompany.HeadquartersCityId) is { } loadedHeadquartersCity)
{
SelectCityOnMap(loadedHeadquartersCity.Id, animated: false);
        _worldView3D.BeginAuctionOrbit(loadedHeadquartersCity.Location);
}
_previousOpeningAuctionPhase = auction.Phase;
_previousOpeningAuctionCompanyId = auction.CurrentCompanyId;
_previousOpeningAuctionSecond = displayedSecond;
_previousOpeningAuctionPrice = auction.CurrentPrice;
return;
}
// True when either the phase or the lot company differs from the previous frame.
var companyChanged = auction.Phase != _previousOpeningAuctionPhase ||
auction.CurrentCompanyId != _previousOpeningAuctionCompanyId;
if (companyChanged && auction.Phase == OpeningAuctionPhase.DutchAuction &&
auction.CurrentCompany is { } newOpeningCompany &&
_simulation.State.World.Cities.FirstOrDefault(city => city.Id == newOpeningCompany.HeadquartersCityId) is { } newHeadquartersCity)
{
    SelectCityOnMap(newHeadquartersCity.Id, animated: false);
    _worldView3D.BeginAuctionOrbit(newHeadquartersCity.Location);
}
else if (companyChanged &&
auction.Phase is not OpeningAuctionPhase.DutchAuction and not OpeningAuctionPhase.ResolvingPurchase and not OpeningAuctionPhase.FinalBid)
{
_worldView3D.EndAuctionOrbit();
}
// At most one sound plays per frame, from the first matching branch. The hammer plays on entering
// Intermission with a sold lot. The price drop plays when the price falls within the same Dutch
// lot. A tick plays on entering FinalBid, or when the countdown second falls in FinalBid,
// Intermission or LotPreview.
if (companyChanged && auction.Phase == OpeningAuctionPhase.Intermission &&
auction.CurrentCompany?.Status == OpeningCompanyStatus.Sold)
{
_openingAuctionHammerPlayer.Play();
}
else if (!companyChanged && auction.Phase == OpeningAuctionPhase.DutchAuction && auction.CurrentPrice < _previousOpeningAuctionPrice)
{
_openingAuctionPriceDropPlayer.Play();
}
else if (companyChanged && auction.Phase == OpeningAuctionPhase.FinalBid)
{
_openingAuctionTickPlayer.Play();
}
else if (!companyChanged && displayedSecond < _previousOpeningAuctionSecond &&
auction.Phase is OpeningAuctionPhase.FinalBid or OpeningAuctionPhase.Intermission or OpeningAuctionPhase.LotPreview)
{
_openingAuctionTickPlayer.Play();
}
// These values become the baseline that the next frame compares against.
_previousOpeningAuctionPhase = auction.Phase;
_previousOpeningAuctionCompanyId = auction.CurrentCompanyId;
_previousOpeningAuctionSecond = displayedSecond;
_previousOpeningAuctionPrice = auction.CurrentPrice;
}
public override void _Input(InputEvent inputEvent)
{
switch (inputEvent)
{
    // While the splash exists, any key, button or mouse press only dismisses it and is consumed.
    case InputEventKey { Pressed: true, Echo: false }:
    case InputEventJoypadButton { Pressed: true }:
    case InputEventMouseButton { Pressed: true }:
        if (_splashScreen != null && GodotObject.IsInstanceValid(_splashScreen))
        {
            DismissStartupSplash();
            GetViewport().SetInputAsHandled();
            return;
        }

        break;
}
UpdateTutorialInputMode(inputEvent);
if (TryHandlePauseShortcut(inputEvent))
{
GetViewport().SetInputAsHandled();
return;
}
if (HandleControllerUiInputMode(inputEvent))
{
return;
}
if (!_gameStarted || _worldView3D == null || !GodotObject.IsInstanceValid(_worldView3D))
{
return;
}
RecordTutorialNavigation(inputEvent);
// Counts as user activity: mouse motion longer than 0.1 pixels, presses, stick movement of 0.22 or
// more, and pan or magnify gestures.
var controlInput = inputEvent is InputEventMouseMotion mouseMotion && mouseMotion.Relative.LengthSquared() > 0.01f ||
inputEvent is InputEventMouseButton { Pressed: true } ||
inputEvent is InputEventKey { Pressed: true, Echo: false } ||
inputEvent is InputEventJoypadButton { Pressed: true } ||
inputEvent is InputEventJoypadMotion { AxisValue: var motionValue } && Math.Abs(motionValue) >= 0.22f ||
inputEvent is InputEventPanGesture or InputEventMagnifyGesture;
var presentationControlInput = IsPresentationControlInteraction(inputEvent);
// The presentation toggles are checked before the showcase exit below, so pressing them does not
// end the showcase.
if (GameInputBindings.Matches(inputEvent, "keyboard_toggle_presentation_ui") &&
(_worldView3D.IsShowcaseMode || _worldView3D.IsExhibitionMode))
{
TogglePresentationCleanView();
_secondsSinceUserActivity = 0;
GetViewport().SetInputAsHandled();
return;
}
if (GameInputBindings.Matches(inputEvent, "keyboard_toggle_money_markers") &&
(_worldView3D.IsShowcaseMode || _worldView3D.IsExhibitionMode) &&
!_presentationCleanView)
{
    var enabled = _worldView3D.TogglePresentationMoneyMarkers();
    AddGameMessage(enabled ? "Presentation money pop-ups enabled." : "Presentation money pop-ups hidden.");
    _secondsSinceUserActivity = 0;
    GetViewport().SetInputAsHandled();
    return;
}
// In showcase mode, any other control input ends the showcase. Only Escape or the showcase key is
// consumed, and other input propagates unhandled.
if (controlInput && _worldView3D.IsShowcaseMode && !presentationControlInput)
{
_secondsSinceUserActivity = 0;
SetShowcaseMode(false, false);
if (inputEvent is InputEventKey { Keycode: Key.Escape } || GameInputBindings.Matches(inputEvent, "keyboard_toggle_showcase"))
{
GetViewport().SetInputAsHandled();
}
return;
}
if (inputEvent is InputEventKey { Pressed: true, Echo: false } showcaseKey)
{
if (_worldView3D.IsExhibitionMode && GameInputBindings.Matches(inputEvent, "keyboard_next_exhibition_train"))
{
OnNextExhibitionTrainPressed();
GetViewport().SetInputAsHandled();
return;
}
// Escape ends both presentation modes at once.
if (showcaseKey.Keycode == Key.Escape && (_worldView3D.IsShowcaseMode || _worldView3D.IsExhibitionMode))
{
SetExhibitionMode(false);
SetShowcaseMode(false, false);
AddGameMessage("Presentation camera ended.");
_secondsSinceUserActivity = 0;
GetViewport().SetInputAsHandled();
return;
}
if (GameInputBindings.Matches(inputEvent, "keyboard_toggle_showcase"))
{
_secondsSinceUserActivity = 0;
SetShowcaseMode(!_worldView3D.IsShowcaseMode, true);
GetViewport().SetInputAsHandled();
return;
}
if (GameInputBindings.Matches(inputEvent, "keyboard_toggle_exhibition"))
{
_secondsSinceUserActivity = 0;
SetExhibitionMode(!_worldView3D.IsExhibitionMode);
AddGameMessage(_worldView3D.IsExhibitionMode ? "Exhibition camera enabled." : "Exhibition camera disabled.");
GetViewport().SetInputAsHandled();
return;
}
// Ctrl+Shift+F5 to F8 run test commands on cash and factory proposals. Each consumes the key.
if (showcaseKey.CtrlPressed && showcaseKey.ShiftPressed && showcaseKey.Keycode == Key.F5)
{
ApplyPresidentCashCheat();
_secondsSinceUserActivity = 0;
GetViewport().SetInputAsHandled();
return;
}
if (showcaseKey.CtrlPressed && showcaseKey.ShiftPressed && showcaseKey.Keycode == Key.F6)
{
ApplySelectedCompanyCashPenaltyCheat();
_secondsSinceUserActivity = 0;
GetViewport().SetInputAsHandled();
return;
}
if (showcaseKey.CtrlPressed && showcaseKey.ShiftPressed && showcaseKey.Keycode == Key.F7)
{
var proposal = FactoryInvestmentService.ForceNextProposal(_simulation.State);
AddGameMessage(proposal == null
? "Factory test: no scheduled proposal remains."
: $"Factory test: {proposal.Name} is now seeking subscriptions.");
Refresh();
GetViewport().SetInputAsHandled();
return;
}
if (showcaseKey.CtrlPressed && showcaseKey.ShiftPressed && showcaseKey.Keycode == Key.F8)
{
var factory = FactoryInvestmentService.ForceFundAndOpenNext(_simulation.State);
AddGameMessage(factory == null
? "Factory test: no live proposal is available to fund."
: $"Factory test: {factory.Name} was fully funded and opened.");
Refresh();
GetViewport().SetInputAsHandled();
return;
}
}
// Remaining user activity resets the idle timer and ends exhibition mode. The event is not
// consumed, so it still reaches the game.
if (controlInput && !presentationControlInput)
{
_secondsSinceUserActivity = 0;
if (_worldView3D.IsExhibitionMode)
{
SetExhibitionMode(false);
AddGameMessage("Exhibition camera ended.");
}
}
}
}
