/*
 * Routes gamepad input for the main screen, drives the exhibition and showcase presentation modes,
 * and keeps the on-screen UI in sync with the simulation state. Controller cancel presses go
 * through a fixed priority chain that closes the innermost open surface first. Synthetic mouse
 * button events are injected on the controller's behalf, with an injection flag raised around each
 * dispatch and short suppression windows so a matching pointer click can be ignored. Presentation
 * modes hide most of the HUD and record exactly what they hid so leaving the mode restores only
 * those items. Refresh is the central pass that re-renders headers, panels and tutorial guidance
 * after state changes.
 */
using System;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Diagnostics;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Scenarios;

namespace ValteBex.UI;

public partial class Main
{
    /// <summary>
    /// Map rotation may start only when the game is running, the 3D view and its container still
    /// exist, the pointer is over that container, and no interactive window or blocking overlay is
    /// on top. The null checks come before the validity and rect calls, so short-circuiting never
    /// touches a missing node.
    /// </summary>
    private bool CanStartControllerMapRotation(Vector2 pointerPosition)
    {
        return _gameStarted
            && _worldView3D != null
            && GodotObject.IsInstanceValid(_worldView3D)
            && _world3DContainer != null
            && GodotObject.IsInstanceValid(_world3DContainer)
            && _world3DContainer.GetGlobalRect().HasPoint(pointerPosition)
            && ControllerSupport.FindTopmostInteractiveWindow(GetTree().Root) == null
            && GetBlockingControllerOverlay() == null;
    }

    /// <summary>
    /// Map navigation and focus navigation exclude each other. Turning map navigation on clears
    /// focus navigation and releases GUI focus. Turning it off only disables the controller camera
    /// and leaves the focus flag as it was.
    /// </summary>
    private void SetControllerMapNavigationActive(bool active)
    {
        _controllerMapNavigationActive = active;
        if (!active)
        {
            if (_worldView3D != null && GodotObject.IsInstanceValid(_worldView3D))
                _worldView3D.SetControllerCameraEnabled(false);
            return;
        }

        _controllerFocusNavigationActive = false;
        GetTree().Root.GuiReleaseFocus();
    }

    /// <summary>
    /// Resolves a cancel press through an ordered chain where the first match wins. A true result
    /// means the press was consumed. Open windows come first, then start-screen pages, then in-game
    /// surfaces (railcam, top navigation, drawer), then a non-inspect tool mode. Only when none of
    /// these apply does it open game settings.
    /// </summary>
    private bool HandleControllerCancel(InputEvent inputEvent)
    {
        Window? topmostWindow = ControllerSupport.FindTopmostInteractiveWindow(GetTree().Root);
        // Returning false while an AcceptDialog or Popup is topmost leaves the event unconsumed
        // for that window.
        if (topmostWindow is AcceptDialog or Popup)
            return false;

        if (topmostWindow != null)
        {
            // Other windows are closed by emitting CloseRequested, so their own close handlers
            // run. Focus navigation is then dropped.
            topmostWindow.EmitSignal(Window.SignalName.CloseRequested);
            _controllerFocusNavigationActive = false;
            return true;
        }

        if (_multiplayerSetupPanel is { Visible: true })
        {
            _multiplayerSetupPanel.Dismiss();
            return true;
        }

        if (!_gameStarted && _startSetupPage is { Visible: true })
        {
            ShowStartHomePage();
            return true;
        }

        if (!_gameStarted && _startScreen is { Visible: true }
            && GetBlockingControllerOverlay() == _startScreen)
        {
            OpenMainMenuOptions();
            return true;
        }

        // Before the game starts, nothing further down the chain applies.
        if (!_gameStarted)
            return false;

        if (GetBlockingControllerOverlay() != null)
            return false;

        if (_railcamFloatingHost is { Visible: true })
        {
            CloseRailcam();
            return true;
        }

        if (_topNavigationBlind is { Expanded: true })
        {
            _topNavigationBlind.CollapseAndHide();
            return true;
        }

        if (_leftDrawerHost is { HasOpenDrawer: true })
        {
            _leftDrawerHost.Close(true);
            return true;
        }

        if (_mode != InteractionMode.Inspect)
        {
            OnCancelRequested();
            return true;
        }

        // A joypad cancel while focus-navigating first returns to map navigation. That call clears
        // the focus flag, so a second press falls through to the game settings.
        if (_controllerFocusNavigationActive && inputEvent is InputEventJoypadButton)
        {
            SetControllerMapNavigationActive(true);
            return true;
        }

        OpenGameSettings();
        return true;
    }

    /// <summary>
    /// Opens a 250 ms suppression window from the caller's timestamp. For example, now = 10000
    /// suppresses until 10250. It also resets the left-button sequence flag.
    /// </summary>
    private void SuppressMatchingSteamPointerClick(ulong now)
    {
        _suppressPointerClickUntilMilliseconds = now + 250;
        _suppressPointerLeftButtonSequence = false;
    }

    /// <summary>
    /// Same as the left-button version, but with its own right-button deadline and sequence flag,
    /// so the two buttons never share a window.
    /// </summary>
    private void SuppressMatchingSteamRightPointerClick(ulong now)
    {
        _suppressRightPointerClickUntilMilliseconds = now + 250;
        _suppressPointerRightButtonSequence = false;
    }

    /// <summary>
    /// Forces a right-trigger release if one appears to have been missed. It acts only when the
    /// press is at least 120 ms old and the trigger strength has dropped below 0.2. For example,
    /// pressed at 5000: at 5100 it waits, and at 5130 with strength 0.1 it releases.
    /// </summary>
    private void RecoverMissedRightTriggerRelease()
    {
        if (!_rightTriggerPointerPressed)
            return;

        ulong now = Time.GetTicksMsec();
        if (now - _rightTriggerPressedAtMilliseconds < 120
            || Input.GetActionStrength("controller_pointer_click") >= 0.2f)
        {
            return;
        }

        ReleaseControllerRightTrigger(now);
    }

    /// <summary>
    /// Returns false if no trigger press is recorded. A right-button release is sent only when the
    /// press was dispatched as a pointer press and not taken over by map rotation, so the receiving
    /// control sees a matching button-up. After that, every trigger flag is cleared and the camera
    /// gesture ends. The ! on _worldView3D assumes the view exists whenever a trigger press was
    /// recorded.
    /// </summary>
    private bool ReleaseControllerRightTrigger(ulong now)
    {
        if (!_rightTriggerPointerPressed)
            return false;

        if (!_rightTriggerMapRotationActive && _rightTriggerDispatchedPointerPress)
        {
            DispatchCapturedControllerPointerButton(false, MouseButton.Right);
            SuppressMatchingSteamRightPointerClick(now);
        }

        _rightTriggerPointerPressed = false;
        _rightTriggerDispatchedPointerPress = false;
        _rightTriggerMapRotationActive = false;
        _suppressPointerRightButtonSequence = false;
        _worldView3D!.EndControllerCameraGesture();
        _worldView3D.SetControllerCameraEnabled(false);
        return true;
    }

    private void DispatchCapturedControllerPointerButton(bool pressed, MouseButton button)
    {
        // A missing capture, or one whose viewport has been freed, is discarded and nothing is
        // dispatched.
        if (_controllerPointerCapture is not { } capture
            || !GodotObject.IsInstanceValid(capture.Viewport))
        {
            _controllerPointerCapture = null;
            return;
        }

        // Uses the tracked controller pointer position when it is valid, otherwise the root
        // viewport's mouse position.
        var position = _controllerPointerPositionValid
            ? _controllerPointerPosition
            : GetTree().Root.GetMousePosition();
        var target = ControllerSupport.MovePointerTarget(capture, position);
        // The injection flag stays set only for the duration of the dispatch. The finally block
        // clears it even if dispatch throws. A release also drops the capture, so each
        // press/release pair goes to one target.
        _injectingControllerPointerClick = true;
        try
        {
            ControllerSupport.DispatchPointerButton(target, pressed, button);
        }
        finally
        {
            _injectingControllerPointerClick = false;
            if (!pressed)
                _controllerPointerCapture = default;
        }
    }

    /// <summary>
    /// Dispatches at a position in the root viewport and returns the target that was hit. The
    /// caller can keep that target so the later release reaches the same place.
    /// </summary>
    private ControllerSupport.PointerTarget? InjectControllerPointerButton(
        Vector2 position,
        bool pressed,
        MouseButton button = MouseButton.Left)
    {
        _injectingControllerPointerClick = true;
        try
        {
            return ControllerSupport.DispatchPointerButton(GetTree().Root, position, pressed, button);
        }
        finally
        {
            _injectingControllerPointerClick = false;
        }
    }

    /// <summary>
    /// Sends the button directly to a known target, with the same injection flag wrapped around the
    /// call as the position overload.
    /// </summary>
    private void InjectControllerPointerButton(
        ControllerSupport.PointerTarget target,
        bool pressed,
        MouseButton button = MouseButton.Left)
    {
        _injectingControllerPointerClick = true;
        try
        {
            ControllerSupport.DispatchPointerButton(target, pressed, button);
        }
        finally
        {
            _injectingControllerPointerClick = false;
        }
    }

    private void CreateExhibitionControls()
    {
        // Both buttons start hidden, anchored bottom-right, with ZIndex 1000 so they draw above
        // other children. The offsets below give the next-train button a 168×44 slot 20 px in from
        // the right and bottom edges.
        _nextExhibitionTrainButton = new Button
        {
            Name = "NextExhibitionTrainButton",
            Text = GameLocalization.Text("EXHIBITION_NEXT_TRAIN") + "  ›",
            TooltipText = GameLocalization.Text("EXHIBITION_NEXT_TRAIN_TOOLTIP"),
            CustomMinimumSize = new Vector2(164, 40),
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            MouseFilter = Control.MouseFilterEnum.Stop,
            Visible = false,
            ZIndex = 1000
        };
        AddChild(_nextExhibitionTrainButton);
        _nextExhibitionTrainButton.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        _nextExhibitionTrainButton.OffsetLeft = -188;
        _nextExhibitionTrainButton.OffsetTop = -64;
        _nextExhibitionTrainButton.OffsetRight = -20;
        _nextExhibitionTrainButton.OffsetBottom = -20;
        GameTheme.ApplyAccentButton(_nextExhibitionTrainButton);
        GameTheme.ApplyButtonPadding(_nextExhibitionTrainButton, 16, 7);
        _nextExhibitionTrainButton.Pressed += OnNextExhibitionTrainPressed;

        // This button's offsets are set in UpdateExhibitionControls, because it moves depending on
        // whether the next-train button is shown. Unlike the next-train button, it gets no accent
        // styling.
        _cleanPresentationButton = new Button
        {
            Name = "CleanPresentationButton",
            Text = GameLocalization.Text("PRESENTATION_CLEAN_VIEW"),
            TooltipText = GameLocalization.Text("PRESENTATION_CLEAN_VIEW_TOOLTIP"),
            CustomMinimumSize = new Vector2(164, 40),
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            MouseFilter = Control.MouseFilterEnum.Stop,
            Visible = false,
            ZIndex = 1000
        };
        AddChild(_cleanPresentationButton);
        _cleanPresentationButton.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        GameTheme.ApplyButtonPadding(_cleanPresentationButton, 16, 7);
        _cleanPresentationButton.Pressed += TogglePresentationCleanView;
    }

    /// <summary>
    /// Reports whether an event belongs to the presentation camera or its buttons, and only while
    /// showcase or exhibition mode is on. It returns true for camera actions, any mouse motion,
    /// middle-button or wheel presses, and presses on a visible presentation button. Releases and
    /// other presses return false.
    /// </summary>
    private bool IsPresentationControlInteraction(InputEvent inputEvent)
    {
        if (!_worldView3D.IsShowcaseMode && !_worldView3D.IsExhibitionMode)
            return false;
        if (PresentationCameraInputActions.Any(action => GameInputBindings.Matches(inputEvent, action)))
            return true;
        if (inputEvent is InputEventMouseMotion)
            return true;
        if (inputEvent is not InputEventMouseButton { Pressed: true } mouse)
            return false;
        if (mouse.ButtonIndex is MouseButton.Middle
            or MouseButton.WheelUp
            or MouseButton.WheelDown)
        {
            return true;
        }

        return IsVisibleControlAt(_nextExhibitionTrainButton, mouse.Position)
            || IsVisibleControlAt(_cleanPresentationButton, mouse.Position);
    }

    /// <summary>
    /// False for null, freed or hidden controls. Otherwise it tests the position against the
    /// control's global rect.
    /// </summary>
    private static bool IsVisibleControlAt(Control? control, Vector2 position) =>
        control != null
        && GodotObject.IsInstanceValid(control)
        && control.Visible
        && control.GetGlobalRect().HasPoint(position);

    /// <summary>
    /// Resets the idle timer before asking the view for the next train. When the view reports no
    /// running train, a message is posted instead.
    /// </summary>
    private void OnNextExhibitionTrainPressed()
    {
        if (_worldView3D == null || !GodotObject.IsInstanceValid(_worldView3D) || !_worldView3D.IsExhibitionMode)
            return;
        _secondsSinceUserActivity = 0;
        if (!_worldView3D.ShowNextExhibitionTrain())
            AddGameMessage("No running train is available for the exhibition camera.");
    }

    private void TogglePresentationCleanView()
    {
        if (!_worldView3D.IsShowcaseMode && !_worldView3D.IsExhibitionMode)
            return;
        // The overlays and money markers follow the inverse of the flag. UpdateExhibitionControls
        // then hides both presentation buttons while clean view is on, because both visibility
        // expressions require it to be off.
        _presentationCleanView = !_presentationCleanView;
        _worldView3D.SetPresentationOverlaysVisible(!_presentationCleanView);
        _worldView3D.SetPresentationMoneyMarkersVisible(!_presentationCleanView);
        UpdateExhibitionControls();
    }

    /// <summary>
    /// Forwards a matched camera action as a tutorial signal, but only while a scenario script is
    /// enabled, incomplete and not behind the briefing. When no pair matches, FirstOrDefault yields
    /// a default entry whose Signal is null or empty, which the next check rejects.
    /// </summary>
    private void RecordTutorialNavigation(InputEvent inputEvent)
    {
        var progress = _simulation.State.ScenarioScriptProgress;
        if (!progress.IsEnabled || progress.IsComplete || _scenarioBriefingOpen)
            return;

        var matched = TutorialCameraInputActions.FirstOrDefault(pair => GameInputBindings.Matches(inputEvent, pair.Action));
        if (string.IsNullOrEmpty(matched.Signal))
            return;

        ScenarioScriptRuntime.Signal(_simulation.State, matched.Signal);
        _simulation.RefreshTutorialProgress();
        RefreshTutorialPresentation();
    }

    /// <summary>
    /// Any mouse camera manipulation sends one fixed signal, then refreshes tutorial progress and
    /// its presentation, under the same gate as keyboard navigation.
    /// </summary>
    private void OnTutorialMouseCameraManipulated()
    {
        var progress = _simulation.State.ScenarioScriptProgress;
        if (!progress.IsEnabled || progress.IsComplete || _scenarioBriefingOpen)
            return;

        ScenarioScriptRuntime.Signal(_simulation.State, "camera.mouse");
        _simulation.RefreshTutorialProgress();
        RefreshTutorialPresentation();
    }

    /// <summary>
    /// Translates a stick pan into the keyboard tutorial signals: left gives a, right gives d, up
    /// (negative) gives w, down gives s. A zero axis records nothing. Each signal is sent at most
    /// once, and progress is refreshed only if something new was recorded. For example, (-0.6, 0)
    /// records a once, and later left pans do nothing.
    /// </summary>
    private void OnTutorialControllerPanned(float horizontal, float vertical)
    {
        var progress = _simulation.State.ScenarioScriptProgress;
        if (!progress.IsEnabled || progress.IsComplete || _scenarioBriefingOpen)
            return;

        var accepted = false;
        if (horizontal < 0f)
            accepted |= RecordTutorialSignalOnce(progress, "camera.key.a");
        else if (horizontal > 0f)
            accepted |= RecordTutorialSignalOnce(progress, "camera.key.d");

        if (vertical < 0f)
            accepted |= RecordTutorialSignalOnce(progress, "camera.key.w");
        else if (vertical > 0f)
            accepted |= RecordTutorialSignalOnce(progress, "camera.key.s");

        if (!accepted)
            return;

        _simulation.RefreshTutorialProgress();
        RefreshTutorialPresentation();
    }

    /// <summary>
    /// Returns whether the signal was newly sent. Refreshing progress is left to the caller so
    /// several signals can share one refresh.
    /// </summary>
    private bool RecordTutorialSignalOnce(ScenarioScriptProgress progress, string signal)
    {
        if (progress.Signals.Contains(signal))
            return false;

        ScenarioScriptRuntime.Signal(_simulation.State, signal);
        return true;
    }

    /// <summary>
    /// Zoom gestures send one signal under the same enabled/incomplete/no-briefing gate.
    /// </summary>
    private void OnTutorialMouseCameraZoomed()
    {
        var progress = _simulation.State.ScenarioScriptProgress;
        if (!progress.IsEnabled || progress.IsComplete || _scenarioBriefingOpen)
            return;

        ScenarioScriptRuntime.Signal(_simulation.State, "camera.zoom");
        _simulation.RefreshTutorialProgress();
        RefreshTutorialPresentation();
    }

    private void SetExhibitionMode(bool active)
    {
        if (_worldView3D == null || !GodotObject.IsInstanceValid(_worldView3D))
            return;
        // Exhibition cannot be switched on while showcase is active, but it can always be switched
        // off.
        if (active && _worldView3D.IsShowcaseMode)
            return;

        // Clean view is reset before the mode changes, so overlays come back. The HUD stays hidden
        // while either presentation mode remains on.
        ResetPresentationCleanView();
        _worldView3D.SetExhibitionMode(active);
        UpdateExhibitionControls();
        SetPresentationUiHidden(active || _worldView3D.IsShowcaseMode);
    }

    private void SetShowcaseMode(bool active, bool announce = true)
    {
        if (_worldView3D == null || !GodotObject.IsInstanceValid(_worldView3D))
            return;
        // Activating showcase is refused during the opening company auction. Deactivating is
        // always allowed. The announce flag controls both the refusal message and the status
        // message.
        if (active && _simulation.State.OpeningCompanyAuction.IsActive)
        {
            if (announce)
                AddGameMessage("Showcase mode is unavailable during the opening company auction.");
            return;
        }

        ResetPresentationCleanView();
        _worldView3D.SetShowcaseMode(active);
        UpdateExhibitionControls();
        SetPresentationUiHidden(active || _worldView3D.IsExhibitionMode);
        if (announce)
        {
            // The help text formats the current rotate and tilt bindings, so it follows the
            // player's rebinding.
            AddGameMessage(active
                ? $"Showcase enabled. Pan/zoom freely; {GameInputBindings.Format(GameInputBindings.GetBinding("keyboard_rotate_left"))}/{GameInputBindings.Format(GameInputBindings.GetBinding("keyboard_rotate_right"))} rotate and {GameInputBindings.Format(GameInputBindings.GetBinding("keyboard_tilt_up"))}/{GameInputBindings.Format(GameInputBindings.GetBinding("keyboard_tilt_down"))} tilt. Click the map or press Escape to return."
                : "Showcase mode disabled.");
        }
    }

    private void UpdateExhibitionControls()
    {
        if (_nextExhibitionTrainButton == null || !GodotObject.IsInstanceValid(_nextExhibitionTrainButton)
            || _cleanPresentationButton == null || !GodotObject.IsInstanceValid(_cleanPresentationButton))
        {
            return;
        }

        // The next-train button appears only in exhibition mode without showcase. The clean-view
        // button appears in either mode. Both hide while clean view is on.
        _nextExhibitionTrainButton.Visible = _worldView3D.IsExhibitionMode && !_worldView3D.IsShowcaseMode && !_presentationCleanView;
        _cleanPresentationButton.Visible = (_worldView3D.IsShowcaseMode || _worldView3D.IsExhibitionMode) && !_presentationCleanView;
        // In exhibition mode the clean button shifts left of the next-train button: -366..-198 is
        // the same 168 px width, leaving a 10 px gap before -188. Otherwise it takes the corner
        // slot.
        var singleButton = !_worldView3D.IsExhibitionMode;
        _cleanPresentationButton.OffsetLeft = singleButton ? -188 : -366;
        _cleanPresentationButton.OffsetTop = -64;
        _cleanPresentationButton.OffsetRight = singleButton ? -20 : -198;
        _cleanPresentationButton.OffsetBottom = -20;
    }

    /// <summary>
    /// Money markers are reset rather than forced visible, while overlays are explicitly shown
    /// again.
    /// </summary>
    private void ResetPresentationCleanView()
    {
        _presentationCleanView = false;
        _worldView3D.SetPresentationOverlaysVisible(true);
        _worldView3D.ResetPresentationMoneyMarkers();
    }

    /// <summary>
    /// Does nothing if the requested state is already current. Hiding records every item it
    /// actually hides, and showing again restores only recorded items that still exist. Anything
    /// hidden beforehand therefore stays hidden.
    /// </summary>
    private void SetPresentationUiHidden(bool hidden)
    {
        if (_presentationUiHidden == hidden)
            return;
        _presentationUiHidden = hidden;
        if (hidden)
        {
            _presentationHiddenCanvasItems.Clear();
            _presentationHiddenWindows.Clear();
            // MarginContainer and the two presentation buttons stay visible. Inside
            // MarginContainer, the status bar and left panel are hidden individually by path.
            MarginContainer? viewport = GetNodeOrNull<MarginContainer>("MarginContainer");
            foreach (CanvasItem child in GetChildren().OfType<CanvasItem>())
            {
                if (child == viewport
                    || child == _nextExhibitionTrainButton
                    || child == _cleanPresentationButton)
                    continue;
                HidePresentationItem(child);
            }
            HidePresentationItem(GetNodeOrNull<CanvasItem>("MarginContainer/RootContainer/StatusBar"));
            HidePresentationItem(GetNodeOrNull<CanvasItem>("MarginContainer/RootContainer/HBoxContainer/LeftPanel"));
            HidePresentationItem(GetNodeOrNull<CanvasItem>("RightColumn"));
            HidePresentationItem(_playerCashStatusBar);
            // Windows are not CanvasItems in Godot 4, so visible child windows are collected and
            // hidden in a separate pass.
            foreach (Window window in GetChildren().OfType<Window>())
            {
                if (!window.Visible)
                    continue;
                _presentationHiddenWindows.Add(window);
                window.Hide();
            }
        }
        else
        {
            foreach (CanvasItem item in _presentationHiddenCanvasItems)
                if (GodotObject.IsInstanceValid(item))
                    item.Show();
            foreach (Window window in _presentationHiddenWindows)
                if (GodotObject.IsInstanceValid(window))
                    window.Show();
            _presentationHiddenCanvasItems.Clear();
            _presentationHiddenWindows.Clear();
        }
        QueueRedraw();
    }

    /// <summary>
    /// Skips null, freed and already hidden items, so restoring never reveals something that was
    /// hidden beforehand. An item reached twice is already hidden the second time and returns
    /// early.
    /// </summary>
    private void HidePresentationItem(CanvasItem? item)
    {
        if (item == null || !GodotObject.IsInstanceValid(item) || !item.Visible)
            return;
        if (!_presentationHiddenCanvasItems.Contains(item))
            _presentationHiddenCanvasItems.Add(item);
        item.Hide();
    }

    /// <summary>
    /// Test hotkey: gives the local human another starting purse of personal cash.
    /// </summary>
    private void ApplyPresidentCashCheat()
    {
        // Without a local human player the hotkey does nothing. Refresh updates the cash displays
        // afterwards.
        var human = GetHumanPlayer();
        if (human is null)
            return;
        human.Cash += EconomyRules.StartingPlayerCash;
        AddGameMessage($"Test cash: {human.Name} received {EconomyRules.StartingPlayerCash:C0}.");
        Refresh();
    }

    /// <summary>
    /// Test hotkey: charges the selected company an operating loss, which may take its treasury
    /// below zero so insolvency handling can be exercised.
    /// </summary>
    private void ApplySelectedCompanyCashPenaltyCheat()
    {
        // No selection, or a selected id that no longer matches any company, both produce the
        // "select a company first" message.
        var company = _selectedCompanyId is Guid companyId
            ? _simulation.State.Companies.FirstOrDefault(candidate => candidate.Id == companyId)
            : null;
        if (company is null)
        {
            AddGameMessage("Test penalty: select a company first.");
            return;
        }
        company.ApplyOperatingLoss(EconomyRules.StartingPlayerCash);
        AddGameMessage($"Test penalty: {company.Name} lost {EconomyRules.StartingPlayerCash:C0}.");
        Refresh();
    }

    /// <summary>
    /// Accumulates frame time and updates the label at most about twice a second. At 60 FPS that is
    /// roughly every 30 frames. The counter resets to zero rather than subtracting 0.5, so the
    /// overshoot is dropped. While the label is invalid, time keeps accumulating.
    /// </summary>
    private void UpdateFpsCounter(double delta)
    {
        _fpsRefreshElapsed += delta;
        if (_fpsRefreshElapsed < 0.5
            || !GodotObject.IsInstanceValid(_fpsLabel))
        {
            return;
        }

        _fpsLabel.Text = $"{Engine.GetFramesPerSecond()} FPS";
        _fpsRefreshElapsed = 0;
    }

    /// <summary>
    /// Does nothing while the left button is held, so a window being dragged is not snapped
    /// mid-drag. Once released, every visible child window except the tutorial window is clamped
    /// back into the viewport.
    /// </summary>
    private void ClampFloatingWindowsAfterDrag()
    {
        if (Input.IsMouseButtonPressed(MouseButton.Left))
            return;

        foreach (Window window in GetChildren().OfType<Window>())
        {
            if (!window.Visible || window == _tutorialWindow)
                continue;
            ResponsiveWindow.ClampToViewport(window);
        }

        // Clears the railcam resize-drag flag once the left button is up, then keeps the floating
        // railcam inside the viewport if it is showing.
        if (_railcamResizeDragging && !Input.IsMouseButtonPressed(MouseButton.Left))
            _railcamResizeDragging = false;

        if (_railcamFloating && _railcamFloatingHost.Visible)
            ClampFloatingRailcam();
    }

    /// <summary>
    /// Central UI pass after any state change. The outer measurement covers the whole method, and
    /// the nested using blocks time the world, company and panel phases separately.
    /// ReapplyPresentationUiVisibility runs last, after every element above has been updated.
    /// </summary>
    private void Refresh()
    {
        using var refreshPhase = PerformanceDiagnostics.Measure("UI.Refresh");
        RefreshTrackWorksActionBar();
        RefreshHeader();
        RefreshStatusBar();
        RefreshAuctionButton();
        TryShowPendingLoanCelebration();
        TryShowPendingCapitalCelebration();
        TryShowPendingCompanyFoundingCelebration();
        RefreshFactoryMail();
        if (_leftDrawerHost != null)
            _leftDrawerHost.Visible = _gameStarted;
        if (_advisorButton != null)
            _advisorButton.Visible = _gameStarted && _simulation.State.AdvisorModeEnabled;
        if (_foundCompanyButton != null)
        {
            Player? localHuman = GetHumanPlayer();
            // A player who already presides over a company does not see the found-company button,
            // even if HasFoundedCompany is false.
            bool controlsCompany = localHuman != null
                && _simulation.State.Companies.Any(company => company.PresidentId == localHuman.Id);
            _foundCompanyButton.Visible = _gameStarted
                && !_simulation.State.IsSpectatorMode
                && localHuman != null
                && !localHuman.HasFoundedCompany
                && !controlsCompany;
            // A null scenario limit means no limit. With limit 1 and one company presided by the
            // local human, the button is disabled. The tooltip explains the auction first, then
            // the limit, then the normal form.
            bool hasCompanyLimit = _simulation.State.ScenarioMaximumHumanCompanies is int companyLimit
                && localHuman != null
                && _simulation.State.Companies.Count(company => company.PresidentId == localHuman.Id) >= companyLimit;
            _foundCompanyButton.Disabled = _simulation.State.OpeningCompanyAuction.IsActive
                || hasCompanyLimit;
            _foundCompanyButton.TooltipText = _simulation.State.OpeningCompanyAuction.IsActive
                ? "FOUND COMPANY\nUnavailable until the opening company auction is complete."
                : hasCompanyLimit
                    ? "FOUND COMPANY\nThe tutorial is limited to one player company."
                    : "FOUND COMPANY\nChoose a name, headquarters, colour,\nshare price, and founder stake.";
        }

        RefreshPlayerCashStatusBar();
        RefreshMessageLog();
        using (var worldPhase = PerformanceDiagnostics.Measure("UI.RefreshWorld"))
            RefreshWorldPanel();
        using (var companyPhase = PerformanceDiagnostics.Measure("UI.RefreshCompanies"))
            RefreshCompanies();
        RefreshSelectedHex();
        RefreshSelectedCompanyServices();
        RefreshContractTracker();
        using (var panelPhase = PerformanceDiagnostics.Measure("UI.RefreshPanels"))
        {
            _trainOverviewPanel?.RefreshView();
            _companyOverviewPanel?.RefreshView();
            _playerOverviewPanel?.RefreshView();
            _citiesOverviewPanel?.RefreshView();
            _factoriesOverviewPanel?.RefreshView();
            _stockMarketPanel?.RefreshView();
            _publicContractsPanel?.RefreshView();
            _railwayExchangePanel?.RefreshView();
            _historyOverviewPanel?.RefreshView();
            RefreshNewsOverview();
            _gameSettingsPanel?.RefreshView();
        }
        RefreshTutorialPresentation();
        ReapplyPresentationUiVisibility();
    }

    /// <summary>
    /// Rebinds the mail panel to the local human, or to no player. A missing panel counts as zero
    /// unread, which turns the drawer's attention marker off.
    /// </summary>
    private void RefreshFactoryMail()
    {
        _factoryMailPanel?.Rebind(_simulation.State, GetHumanPlayer()?.Id);
        _leftDrawerHost?.SetAttention(MailDrawerKey, (_factoryMailPanel?.UnreadCount ?? 0) > 0);
    }

    /// <summary>
    /// Arrivals are ignored entirely while trailer capture options are set. The arrival animation
    /// plays every time. The introduction flag is set before the drawer check, so if the drawer is
    /// open at the first request the introduction is never shown.
    /// </summary>
    private void OnRequestArrived()
    {
        if (_trailerCaptureOptions != null)
            return;

        _leftDrawerHost?.PlayRequestArrival(MailDrawerKey);
        if (_firstRequestIntroductionShown)
            return;
        _firstRequestIntroductionShown = true;
        if (_leftDrawerHost?.IsOpen(MailDrawerKey) ?? false)
            return;
        ShowFirstRequestIntroduction();
    }

    /// <summary>
    /// Same pattern as requests. When the drawer is already open at the first prospectus, the
    /// notices view is shown instead of the introduction dialog.
    /// </summary>
    private void OnProspectusArrived(FactoryInvestmentNotice notice)
    {
        if (_trailerCaptureOptions != null)
            return;

        _leftDrawerHost?.PlayProspectusArrival(MailDrawerKey);
        if (_firstProspectusIntroductionShown)
            return;
        _firstProspectusIntroductionShown = true;
        if (_leftDrawerHost?.IsOpen(MailDrawerKey) ?? false)
        {
            _factoryMailPanel!.ShowNotices();
            return;
        }
        ShowFirstProspectusIntroduction(notice);
    }

    /// <summary>
    /// The dialog is kept in a field. Accepting opens the Mail drawer.
    /// </summary>
    private void ShowFirstRequestIntroduction()
    {
        _firstRequestIntroductionDialog = ShowMailIntroduction(
            GameLocalization.Text("MAIL_FIRST_REQUEST_TITLE"),
            GameLocalization.Text("MAIL_FIRST_REQUEST_MESSAGE"),
            () => _leftDrawerHost?.Open(MailDrawerKey));
    }

    /// <summary>
    /// Accepting opens the drawer, switches to notices and opens this specific notice.
    /// </summary>
    private void ShowFirstProspectusIntroduction(FactoryInvestmentNotice notice)
    {
        _firstProspectusIntroductionDialog = ShowMailIntroduction(
            GameLocalization.Text("MAIL_FIRST_PROSPECTUS_TITLE"),
            GameLocalization.Format("MAIL_FIRST_PROSPECTUS_MESSAGE", notice.Title),
            () =>
            {
                _leftDrawerHost?.Open(MailDrawerKey);
                _factoryMailPanel?.ShowNotices();
                OpenFactoryMail(notice.Id);
            });
    }

    /// <summary>
    /// A one-off dialog pointing the player at the Mail drawer; accepting runs openMail, and every
    /// way of closing frees the dialog.
    /// </summary>
    private Window ShowMailIntroduction(string title, string message, Action openMail)
    {
        var dialog = new RailConfirmationDialog
        {
            Title = title,
            DialogText = message,
            OkButtonText = GameLocalization.Text("MAIL_OPEN"),
            CancelButtonText = GameLocalization.Text("COMMON_CLOSE"),
            MinSize = new Vector2I(520, 240),
            Exclusive = false
        };
        // QueueFree defers deletion to the end of the frame, so the dialog is still valid while
        // openMail and the tutorial refresh run in this handler.
        dialog.Confirmed += () =>
        {
            dialog.QueueFree();
            openMail();
            RefreshTutorialPresentation();
        };
        dialog.Canceled += dialog.QueueFree;
        dialog.CloseRequested += dialog.QueueFree;
        AddChild(dialog);
        dialog.PopupCentered();
        return dialog;
    }

    private void OpenFactoryMail(Guid noticeId)
    {
        // Only notices still pending are opened. A notice that has since left the list makes this
        // a no-op.
        var notice = _simulation.State.FactoryInvestments.PendingNotices.FirstOrDefault(candidate => candidate.Id == noticeId);
        if (notice == null)
            return;
        var player = GetHumanPlayer();
        // Marks the notice read once for the local human. The Contains check keeps the read list
        // free of duplicates.
        if (player != null && !player.ReadFactoryInvestmentNoticeIds.Contains(notice.Id))
            player.ReadFactoryInvestmentNoticeIds.Add(notice.Id);

        // The panels are asserted non-null here. The unread count is refreshed before the
        // attention marker is recomputed, so opening the last unread notice clears the marker.
        _factoryMailPanel!.RefreshView();
        _leftDrawerHost!.SetAttention(MailDrawerKey, _factoryMailPanel.UnreadCount > 0);
        _factoryInvestmentNoticePanel!.ShowNotice(notice, true);
        _simulation.RefreshTutorialProgress();
        RefreshTutorialPresentation();
    }

    /// <summary>
    /// Hitch samples are forwarded only when a log writer exists.
    /// </summary>
    private void OnPerformanceHitchDetected(PerformanceHitchSample sample) =>
        _performanceHitchLogWriter?.Record(sample);

    private void RefreshTutorialPresentation()
    {
        // The tutorial window lets mouse input pass through while the top navigation blind is
        // expanded.
        if (_tutorialWindow != null && GodotObject.IsInstanceValid(_tutorialWindow))
            _tutorialWindow.MousePassthrough = _topNavigationBlind?.Expanded ?? false;
        // Scenario time, panel-position and camera-focus requests are consumed before the guide
        // panel redraws. The guide is shown only in a started game with no briefing and no
        // celebration panel visible.
        ConsumeScenarioTimeControl();
        ConsumeScenarioTutorialPanelPosition();
        ConsumeScenarioCameraFocus();
        _scenarioGuidePanel?.RefreshView(
            _simulation.State,
            BuildScenarioUiFlags(),
            _gameStarted && !_scenarioBriefingOpen && !_celebrationPanel.Visible,
            _tutorialInputMode);
        RefreshScenarioGuidance();
    }

    /// <summary>
    /// Refreshes only when the simulation reports that the guide was actually dismissed.
    /// </summary>
    private void DismissScenarioGuide()
    {
        if (!_simulation.DismissScenarioGuide())
            return;
        RefreshTutorialPresentation();
        Refresh();
    }
}
