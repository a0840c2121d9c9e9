/*
 * Routes controller, mouse, keyboard and gesture input on Main between three UI modes: a
 * stick-driven pointer that warps the real mouse, focus navigation between controls, and
 * navigation of the 3D world map. HandleControllerUiInputMode is the central filter. It returns
 * true and marks the input handled when it consumes an event, and false to let Godot process the
 * event normally. Shared flags and millisecond deadlines from Time.GetTicksMsec debounce stick
 * repeats, drop wheel events during bumper presses, and drop duplicate clicks that arrive right
 * after controller ones. UpdateControllerPointer and UpdateControllerPointerHover take the
 * per-frame work of moving the pointer and sending hover motion. Synthetic pointer events are told
 * apart from real ones by the _injectingControllerPointerClick and
 * _injectingControllerPointerMotion flags, and AttachControllerInputToWindowsIn makes embedded
 * windows send their input through the same handler.
 */
using Godot;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValteBex.UI;

public partial class Main : Control
{
	/// <summary>
	/// Derives the tutorial's input mode from the latest event. Stick motion counts only at 0.22 or
	/// more, the same dead zone the UI axis debounce uses. Mouse presses injected by the controller
	/// pointer are ignored. A key press leaves controller mode only when no joypad is connected.
	/// </summary>
	private void UpdateTutorialInputMode(InputEvent inputEvent)
	{
		var nextMode = inputEvent switch
		{
			InputEventJoypadButton { Pressed: true } => TutorialInputMode.Controller,
			InputEventJoypadMotion { AxisValue: var axisValue } when Math.Abs(axisValue) >= 0.22f => TutorialInputMode.Controller,
			InputEventPanGesture or InputEventMagnifyGesture => TutorialInputMode.MacTrackpad,
			InputEventMouseButton { Pressed: true } when !_injectingControllerPointerClick =>
				GameInputBindings.IsMacOS ? TutorialInputMode.MacTrackpad : TutorialInputMode.MouseAndKeyboard,
			InputEventKey { Pressed: true, Echo: false } when _tutorialInputMode != TutorialInputMode.Controller || Input.GetConnectedJoypads().Count == 0 =>
				GameInputBindings.IsMacOS ? TutorialInputMode.MacTrackpad : TutorialInputMode.MouseAndKeyboard,
			_ => (TutorialInputMode?)null
		};
		// A null result means the event says nothing about the input device. An unchanged mode
		// returns early, so the tutorial is refreshed only on a real change.
		if (nextMode is null || nextMode.Value == _tutorialInputMode)
		{
			return;
		}
		_tutorialInputMode = nextMode.Value;
		// The refresh also needs a started game and a guide panel that has not been freed.
		if (_gameStarted && _scenarioGuidePanel is not null && GodotObject.IsInstanceValid(_scenarioGuidePanel))
		{
			RefreshTutorialPresentation();
		}
	}

	/// <summary>
	/// The checks form an ordered chain, and the first branch that claims an event returns. Real
	/// mouse events reset the modes before any suppression window is tested. The trigger is handled
	/// before mouse motion, cancel before map motion, and UI navigation before accept, so
	/// reordering the branches changes which handler wins.
	/// </summary>
	private bool HandleControllerUiInputMode(InputEvent inputEvent)
	{
		var now = Time.GetTicksMsec();
		// A real mouse press or motion leaves every controller mode and resyncs the stored pointer
		// position to the actual mouse. The next stick movement then starts from where the mouse
		// is.
		if (inputEvent is InputEventMouseButton or InputEventMouseMotion &&
			!_injectingControllerPointerClick && !_injectingControllerPointerMotion)
		{
			_controllerPointerActive = false;
			_controllerFocusNavigationActive = false;
			_controllerMapNavigationActive = false;
			_controllerPointerPosition = GetTree().Root.GetMousePosition();
			_controllerPointerPositionValid = true;
			// Real motion stops here, as the motion branch below would switch the controller
			// pointer back on; buttons go on to the suppression and activation checks.
			if (inputEvent is InputEventMouseMotion)
				return false;
		}
		// Debounces left-stick UI navigation. A repeat on the same axis and in the same direction
		// within 180 ms is swallowed. For example, LeftX +0.9 at t=1000 sets a deadline of 1180,
		// so +0.95 at 1100 is dropped, while a value at 1200 passes and sets 1380.
		if (inputEvent is InputEventJoypadMotion axisMotion &&
			axisMotion.Axis is JoyAxis.LeftX or JoyAxis.LeftY)
		{
			var direction = Math.Sign(axisMotion.AxisValue);
			// Returning inside the dead zone clears the debounce for that axis, so a fresh push is
			// accepted at once. A push in the opposite direction passes at once too, because its
			// sign differs.
			if (Math.Abs(axisMotion.AxisValue) < 0.22f)
			{
				if (_lastControllerUiAxis == axisMotion.Axis)
				{
					_lastControllerUiAxisDirection = 0;
					_suppressControllerUiAxisUntilMilliseconds = 0;
				}
			}
			else if (ControllerSupport.IsUiNavigation(inputEvent))
			{
				if (_lastControllerUiAxis == axisMotion.Axis &&
					_lastControllerUiAxisDirection == direction && now <= _suppressControllerUiAxisUntilMilliseconds)
				{
					GetViewport().SetInputAsHandled();
					return true;
				}
				_lastControllerUiAxis = axisMotion.Axis;
				_lastControllerUiAxisDirection = direction;
				_suppressControllerUiAxisUntilMilliseconds = now + 180UL;
			}
		}
		// A bumper press opens a 350 ms window in which wheel up and wheel down events are
		// dropped. It also switches to map navigation when the map is usable.
		if (inputEvent is InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.LeftShoulder or JoyButton.RightShoulder })
		{
			_suppressControllerBumperWheelUntilMilliseconds = now + 350UL;
			if (CanUseControllerMap()) SetControllerMapNavigationActive(true);
		}
		if ((inputEvent is InputEventMouseButton { ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown }) &&
			now <= _suppressControllerBumperWheelUntilMilliseconds)
		{
			GetViewport().SetInputAsHandled();
			return true;
		}
		if (inputEvent is InputEventMouseButton { ButtonIndex: MouseButton.Right } rightMouse &&
			!_injectingControllerPointerClick)
		{
			// Once a press is swallowed, the sequence flag stays true until the matching release
			// arrives. That release is then swallowed as well, and the flag clears because Pressed
			// is false.
			if (_suppressPointerRightButtonSequence ||
				(rightMouse.Pressed && now <= _suppressRightPointerClickUntilMilliseconds))
			{
				_suppressPointerRightButtonSequence = rightMouse.Pressed;
				GetViewport().SetInputAsHandled();
				return true;
			}
			// Recording the press time lets a right trigger within 180 ms be treated as the same
			// click.
			if (rightMouse.Pressed)
				_lastRightPointerPressMilliseconds = now;
			_controllerFocusNavigationActive = false;
			SetControllerMapNavigationActive(false);
		}
		if (inputEvent is InputEventMouseButton { ButtonIndex: MouseButton.Left } leftMouse)
		{
			// Injected left clicks pass straight to Godot and only leave focus and map navigation.
			if (_injectingControllerPointerClick)
			{
				_controllerFocusNavigationActive = false;
				_controllerMapNavigationActive = false;
				return false;
			}
			// Uses the same press-and-release sequence suppression as the right button.
			if (_suppressPointerLeftButtonSequence ||
				(leftMouse.Pressed && now <= _suppressPointerClickUntilMilliseconds))
			{
				_suppressPointerLeftButtonSequence = leftMouse.Pressed;
				GetViewport().SetInputAsHandled();
				return true;
			}
			// A release while an activation capture is held ends the synthetic press begun below.
			// The release is injected at the capture, moved to the current mouse position, and the
			// capture is cleared.
			if (!leftMouse.Pressed && _pointerActivationCapture is { } activeCapture)
			{
				var releasePosition = GetTree().Root.GetMousePosition();
				activeCapture = ControllerSupport.MovePointerTarget(activeCapture, releasePosition);
				InjectControllerPointerButton(activeCapture, false, MouseButton.Left);
				_pointerActivationCapture = null;
				GetViewport().SetInputAsHandled();
				return true;
			}
			// While any popup is open, left clicks reach Godot unchanged.
			if (ControllerSupport.FindTopmostOpenPopup(GetTree().Root) is not null)
			{
				_controllerFocusNavigationActive = false;
				_controllerMapNavigationActive = false;
				return false;
			}
			// The press time feeds the 180 ms accept debounce below.
			if (leftMouse.Pressed)
			{
				_lastPointerPressMilliseconds = now;
				var root = GetTree().Root;
				var pointerWindow = ControllerSupport.FindInteractiveWindowUnderPointer(root);
				// This value is computed before GrabFocus, which changes HasFocus. A click on an
				// unfocused interactive window is replaced by an injected press whose capture is
				// kept, so the later real release goes to the same target.
				var needsWindowActivation = pointerWindow is not null && !pointerWindow.HasFocus();
				pointerWindow?.GrabFocus();
				if (needsWindowActivation)
				{
					var pointer = root.GetMousePosition();
					_pointerActivationCapture = InjectControllerPointerButton(
						pointer,
						true,
						MouseButton.Left);
					GetViewport().SetInputAsHandled();
					return true;
				}
			}
			_controllerFocusNavigationActive = false;
			_controllerMapNavigationActive = false;
		}
		// The right trigger acts as the right mouse button, with a threshold of 0.55. Below the
		// threshold, the press is released through ReleaseControllerRightTrigger. Because the axis
		// reports values continuously, further values above the threshold are ignored while the
		// press is held.
		if (inputEvent is InputEventJoypadMotion { Axis: JoyAxis.TriggerRight } triggerMotion)
		{
			if (triggerMotion.AxisValue < 0.55f)
			{
				var handled = ReleaseControllerRightTrigger(now);
				if (handled)
				{
					GetViewport().SetInputAsHandled();
				}
				return handled;
			}
			if (_rightTriggerPointerPressed)
			{
				return false;
			}
			var rightTriggerPosition = GetAuthoritativeControllerPointerPosition();
			// While this flag is set, CanUseControllerMap returns false. Map use stays blocked
			// until the trigger is released.
			_rightTriggerPointerPressed = true;
			_rightTriggerPressedAtMilliseconds = now;
			// Map rotation takes the press without sending any pointer press, which is why the
			// dispatched flag is false.
			if (CanStartControllerMapRotation(rightTriggerPosition))
			{
				_rightTriggerMapRotationActive = true;
				_rightTriggerDispatchedPointerPress = false;
				_worldView3D.EndControllerCameraGesture();
				_controllerFocusNavigationActive = false;
				SetControllerMapNavigationActive(false);
				SuppressMatchingSteamRightPointerClick(now);
				GetViewport().SetInputAsHandled();
				return true;
			}
			// If a real right press came within 180 ms, the trigger is taken as the same click and
			// nothing is injected. For example, a press at 5000 and the trigger at 5120 give 120 ≤
			// 180. A stored value of zero means no press has been recorded yet.
			if (_lastRightPointerPressMilliseconds > 0UL &&
				now - _lastRightPointerPressMilliseconds <= 180UL)
			{
				_rightTriggerDispatchedPointerPress = false;
				GetViewport().SetInputAsHandled();
				return true;
			}
			_controllerFocusNavigationActive = false;
			SetControllerMapNavigationActive(false);
			_controllerPointerActive = true;
			// The injected right press keeps its capture, so UpdateControllerPointer can drag the
			// target with the right-button mask.
			_controllerPointerCapture = InjectControllerPointerButton(
				rightTriggerPosition,
				true,
				MouseButton.Right);
			_rightTriggerDispatchedPointerPress = true;
			SuppressMatchingSteamRightPointerClick(now);
			GetViewport().SetInputAsHandled();
			return true;
		}
		// Motion under 0.25 px (a squared length of 0.0625) skips this branch. Other real motion
		// already returned above and injected hover motion returns just below, so motion gets past
		// 206 only while _injectingControllerPointerClick is set.
		if (inputEvent is InputEventMouseMotion mouseMotion &&
			mouseMotion.Relative.LengthSquared() > 0.0625f)
		{
			if (_injectingControllerPointerMotion)
			{
				return false;
			}
			if (_rightTriggerMapRotationActive)
			{
				GetViewport().SetInputAsHandled();
				return true;
			}
			// The 140 ms deadline is set by UpdateControllerPointer while the trigger is held or a
			// capture exists.
			if (_controllerPointerActive && now <= _suppressControllerWarpMotionUntilMilliseconds)
			{
				GetViewport().SetInputAsHandled();
				return true;
			}
			// Motion within 180 ms of a warp that lands within 6 px of one of the last 16 warp
			// positions counts as an echo of the pointer's own WarpMouse. Such motion neither
			// updates the last user-motion time nor resyncs the stored position.
			var isControllerWarpFeedback = _controllerPointerActive &&
				now <= _ignoreControllerWarpFeedbackUntilMilliseconds &&
				_recentControllerWarpPositions.Any(position => position.DistanceTo(GetTree().Root.GetMousePosition()) <= 6.0f);
			if (!isControllerWarpFeedback)
			{
				_lastPointerMotionMilliseconds = now;
			}
			// While an activation capture is held, motion is sent to the captured window with the
			// left-button mask. Its relative value is the change in the capture's local position.
			if (_pointerActivationCapture is { Viewport: { } captureWindow } activationCapture &&
				GodotObject.IsInstanceValid(captureWindow))
			{
				var pointerPosition = GetTree().Root.GetMousePosition();
				var previousLocalPosition = activationCapture.LocalPosition;
				activationCapture = ControllerSupport.MovePointerTarget(activationCapture, pointerPosition);
				_pointerActivationCapture = activationCapture;
				ControllerSupport.DispatchPointerMotion(
					activationCapture,
					activationCapture.LocalPosition - previousLocalPosition,
					MouseButtonMask.Left);
				GetViewport().SetInputAsHandled();
				return true;
			}
			if (!isControllerWarpFeedback)
			{
				// The stored position follows the mouse unless the stick is deflected by at least
				// 0.08. In that case the stick-driven position stays in charge.
				if (!CanUseControllerPointer() ||
					GetControllerPointerDirection().Length() < 0.08f)
				{
					_controllerPointerPosition = GetTree().Root.GetMousePosition();
					_controllerPointerPositionValid = true;
				}
			}
			_controllerPointerActive = true;
			_controllerFocusNavigationActive = false;
			_controllerMapNavigationActive = false;
			// Control focus is released only when the motion event reports no held buttons.
			if (mouseMotion.ButtonMask == default(MouseButtonMask))
			{
				ControllerSupport.ReleasePointerModeControlFocus(GetTree().Root);
			}
			return false;
		}
		// The options button opens the game settings during a game and the main menu options
		// otherwise.
		if (inputEvent is InputEventJoypadButton { Pressed: true } &&
			inputEvent.IsActionPressed("controller_options"))
		{
			OpenControllerOptions();
			GetViewport().SetInputAsHandled();
			return true;
		}
		if (inputEvent is InputEventJoypadButton { Pressed: true } &&
			inputEvent.IsActionPressed("controller_reset_camera") &&
			CanUseControllerMap())
		{
			_worldView3D.ResetCameraView();
			SetControllerMapNavigationActive(true);
			GetViewport().SetInputAsHandled();
			return true;
		}
		// Dialogs and popups receive the cancel event directly through PushInput. Otherwise
		// HandleControllerCancel decides, and if it declines, the event falls through the later
		// checks.
		if ((inputEvent is InputEventJoypadButton { Pressed: true } ||
			inputEvent is InputEventKey { Pressed: true, Echo: false }) &&
			inputEvent.IsActionPressed("ui_cancel"))
		{
			var window = ControllerSupport.FindTopmostInteractiveWindow(GetTree().Root);
			if (window is AcceptDialog or Popup)
			{
				window.PushInput(inputEvent, true);
				GetViewport().SetInputAsHandled();
				return true;
			}
			if (HandleControllerCancel(inputEvent))
			{
				GetViewport().SetInputAsHandled();
				return true;
			}
		}
		if (ControllerSupport.IsMapMotion(inputEvent) && CanUseControllerMap())
		{
			// Map motion that comes shortly after pointer motion is swallowed and leaves map
			// navigation off. Otherwise map navigation turns on and Godot still receives the
			// event.
			if (ControllerSupport.HasRecentPointerMotion(now, _lastPointerMotionMilliseconds))
			{
				SetControllerMapNavigationActive(false);
				GetViewport().SetInputAsHandled();
				return true;
			}
			SetControllerMapNavigationActive(true);
			return false;
		}
		if (ControllerSupport.IsUiNavigation(inputEvent) &&
			((inputEvent is InputEventJoypadButton { Pressed: true }) ||
			inputEvent is InputEventJoypadMotion ||
			(inputEvent is InputEventKey { Pressed: true, Echo: false })))
		{
			_controllerPointerActive = false;
			_controllerFocusNavigationActive = true;
			SetControllerMapNavigationActive(false);
			// If EnsureControllerFocus had to recover focus and that control is now the focus
			// owner, this press only places focus and is consumed, without also moving it.
			if (EnsureControllerFocus() is { } activationFocus)
			{
				var activationRoot = ControllerSupport.FindActiveViewport(GetTree().Root);
				var activationFocusOwner = ControllerSupport.GetUsableFocusOwner(activationRoot);
				if (activationFocusOwner is not null && activationFocusOwner == _lastRecoveredControllerFocus)
				{
					GetViewport().SetInputAsHandled();
					_lastRecoveredControllerFocus = null;
					return true;
				}
			}
			var activeViewport = ControllerSupport.FindActiveViewport(GetTree().Root);
			// TryAdjustFocusedControl gets the first chance at the event, using the focus owner of
			// the active viewport.
			if (ControllerSupport.TryAdjustFocusedControl(
				ControllerSupport.GetUsableFocusOwner(activeViewport), inputEvent))
			{
				GetViewport().SetInputAsHandled();
				return true;
			}
			// Navigation for a viewport other than the root is pushed into it and consumed. For
			// the root, returning false lets Godot's own focus handling run.
			if (!ReferenceEquals(activeViewport, GetTree().Root))
			{
				activeViewport.PushInput(inputEvent, true);
				GetViewport().SetInputAsHandled();
				return true;
			}
			return false;
		}
		// A keyboard accept counts only while a joypad is connected.
		var accepted = inputEvent switch
		{
			InputEventJoypadButton { Pressed: true } => inputEvent.IsActionPressed("ui_accept"),
			InputEventKey { Pressed: true, Echo: false } => Input.GetConnectedJoypads().Count > 0 && inputEvent.IsActionPressed("ui_accept"),
			_ => false
		};
		if (accepted)
		{
			// Accepts are debounced for 180 ms, and an accept within 180 ms of a real left press
			// is dropped. The deadline is set only after both checks, so each accepted press
			// starts a fresh window.
			if (now <= _suppressControllerAcceptUntilMilliseconds)
			{
				GetViewport().SetInputAsHandled();
				return true;
			}
			if (_lastPointerPressMilliseconds > 0UL && now - _lastPointerPressMilliseconds <= 180UL)
			{
				GetViewport().SetInputAsHandled();
				return true;
			}
			_suppressControllerAcceptUntilMilliseconds = now + 180UL;
			// In pointer mode, or whenever focus navigation is off, the button under the pointer
			// is activated directly.
			if (_controllerPointerActive || !_controllerFocusNavigationActive)
			{
				if (ControllerSupport.FindHoveredButton(GetTree().Root) is { } hoveredButton)
				{
					_controllerFocusNavigationActive = false;
					SetControllerMapNavigationActive(false);
					SuppressMatchingSteamPointerClick(now);
					ControllerSupport.TryActivateControl(hoveredButton);
					GetViewport().SetInputAsHandled();
					return true;
				}
			}
			// In map mode, a full left click is injected at the mouse position. The release is
			// sent only if the injected press returned a capture.
			if (_controllerMapNavigationActive && CanUseControllerMap())
			{
				var pointer = GetAuthoritativeControllerPointerPosition();
				var captured = InjectControllerPointerButton(pointer, true, MouseButton.Left);
				if (captured is { } activeCapture)
				{
					InjectControllerPointerButton(activeCapture, false, MouseButton.Left);
				}
				SuppressMatchingSteamPointerClick(now);
				GetViewport().SetInputAsHandled();
				return true;
			}
			// With focus navigation off and no hovered button, a click is injected at the pointer
			// in the same way.
			if (!_controllerFocusNavigationActive)
			{
				var pointer = GetAuthoritativeControllerPointerPosition();
				var captured = InjectControllerPointerButton(pointer, true, MouseButton.Left);
				if (captured is { } activeCapture)
				{
					InjectControllerPointerButton(activeCapture, false, MouseButton.Left);
				}
				SuppressMatchingSteamPointerClick(now);
				GetViewport().SetInputAsHandled();
				return true;
			}
			// In focus mode, the focused control is activated. If that fails, the event is pushed
			// into the control's viewport when that viewport is not the root; otherwise the method
			// returns false.
			var focus = EnsureControllerFocus();
			if (focus is not null)
			{
				_lastRecoveredControllerFocus = null;
				SuppressMatchingSteamPointerClick(now);
				if (ControllerSupport.TryActivateControl(focus))
				{
					GetViewport().SetInputAsHandled();
					return true;
				}
				var targetViewport = focus.GetViewport();
				if (!ReferenceEquals(targetViewport, GetTree().Root))
				{
					targetViewport.PushInput(inputEvent, true);
					GetViewport().SetInputAsHandled();
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Keeps the current focus owner when it lies within the scope of the blocking overlay, or
	/// anywhere when no overlay blocks and the scope is Main itself. It reveals that owner and
	/// returns it. Otherwise it releases focus in the topmost window and focuses the first control
	/// in the scope. _lastRecoveredControllerFocus is cleared first, so it is set only when this
	/// call recovered focus.
	/// </summary>
	private Control? EnsureControllerFocus()
	{
		_lastRecoveredControllerFocus = null;
		var root = GetTree().Root;
		var window = ControllerSupport.FindTopmostInteractiveWindow(root)
			?? (Viewport)root;
		var owner = GetBlockingControllerOverlay() ?? (Node)this;
		var currentOwner = ControllerSupport.GetUsableFocusOwner(window);
		if (currentOwner is not null &&
			(owner == this || owner == currentOwner || owner.IsAncestorOf(currentOwner)))
		{
			ControllerSupport.RevealFocusedControl(currentOwner);
			return currentOwner;
		}
		window.GuiReleaseFocus();
		var recovery = ControllerSupport.FocusFirst(owner);
		_lastRecoveredControllerFocus = recovery;
		return recovery;
	}

	/// <summary>
	/// Walks the node tree depth first and hooks every Window below the root. Windows that are
	/// already hooked are skipped by their instance ID, so repeated calls are harmless.
	/// </summary>
	private void AttachControllerInputToWindowsIn(Node node)
	{
		AttachControllerInputToWindow(node);
		foreach (var child in node.GetChildren())
		{
			AttachControllerInputToWindowsIn(child);
		}
	}

	private void AttachControllerInputToWindow(Node node)
	{
		if (node is not Window window || window == GetTree().Root)
		{
			return;
		}
		var instanceId = window.GetInstanceId();
		if (!_controllerInputWindowIds.Add(instanceId))
		{
			return;
		}
		// The re-entry flag stops a nested run while an event is already being handled here, for
		// example one raised by input the handler pushes into a window. The pause shortcut is
		// checked before the UI handler.
		window.WindowInput += inputEvent =>
		{
			if (_handlingEmbeddedControllerInput || !GodotObject.IsInstanceValid(window))
			{
				return;
			}
			_handlingEmbeddedControllerInput = true;
			try
			{
				if (TryHandlePauseShortcut(inputEvent))
				{
					window.SetInputAsHandled();
				}
				else if (HandleControllerUiInputMode(inputEvent))
				{
					window.SetInputAsHandled();
				}
			}
			finally
			{
				_handlingEmbeddedControllerInput = false;
			}
		};
	}

	/// <summary>
	/// Pause comes from the keyboard binding or the controller action. Resetting
	/// _secondsSinceUserActivity counts the toggle as user activity.
	/// </summary>
	private bool TryHandlePauseShortcut(InputEvent inputEvent)
	{
		var pausePressed =
			GameInputBindings.Matches(inputEvent, "keyboard_toggle_pause") ||
			(inputEvent is InputEventJoypadButton { Pressed: true } &&
				inputEvent.IsActionPressed("controller_toggle_pause"));
		if (!pausePressed || !CanToggleGameClockFromMap())
		{
			return false;
		}
		ToggleGameClockFromMap();
		_secondsSinceUserActivity = 0;
		return true;
	}

	private void OpenControllerOptions()
	{
		if (_gameStarted)
		{
			OpenGameSettings();
		}
		else
		{
			OpenMainMenuOptions();
		}
	}

	/// <summary>
	/// The clock can be toggled only in a started game with a live world view and no popup,
	/// blocking overlay, dialog or popup window. It is also refused while a LineEdit, TextEdit or
	/// SpinBox has focus, so the shortcut key does not toggle the clock then.
	/// </summary>
	private bool CanToggleGameClockFromMap()
	{
		if (!_gameStarted ||
			_worldView3D is null ||
			!GodotObject.IsInstanceValid(_worldView3D) ||
			ControllerSupport.FindTopmostOpenPopup(GetTree().Root) is not null ||
			GetBlockingControllerOverlay() is not null)
		{
			return false;
		}
		var window = ControllerSupport.FindTopmostInteractiveWindow(GetTree().Root);
		if (window is AcceptDialog or Popup)
		{
			return false;
		}
		var focus = (window ?? GetTree().Root).GuiGetFocusOwner();
		return focus is not LineEdit and not TextEdit and not SpinBox;
	}

	/// <summary>
	/// In multiplayer, a notice is shown instead of toggling. A time scale of zero or less is
	/// treated as paused and resumed.
	/// </summary>
	private void ToggleGameClockFromMap()
	{
		if (IsMultiplayerClockActive())
		{
			ShowMultiplayerPauseDisabled();
			return;
		}
		if (GetSimulationTimeScale() <= 0)
		{
			ResumeGameClock();
		}
		else
		{
			PauseGameClock();
		}
		RefreshPauseIndicator();
	}

	/// <summary>
	/// Returns the first visible, valid overlay in a fixed priority order. The briefing overlay is
	/// looked up by node name and counts only while _scenarioBriefingOpen is set.
	/// </summary>
	private Control? GetBlockingControllerOverlay()
	{
		if (_languageChooserOverlay is { Visible: true } &&
			GodotObject.IsInstanceValid(_languageChooserOverlay))
		{
			return _languageChooserOverlay;
		}
		if (_gameOverOverlay is { Visible: true } &&
			GodotObject.IsInstanceValid(_gameOverOverlay))
		{
			return _gameOverOverlay;
		}
		if (_legacyUpgradeOverlay is { Visible: true } &&
			GodotObject.IsInstanceValid(_legacyUpgradeOverlay))
		{
			return _legacyUpgradeOverlay;
		}
		if (_campaignMapOverlay is { Visible: true } &&
			GodotObject.IsInstanceValid(_campaignMapOverlay))
		{
			return _campaignMapOverlay;
		}
		if (_multiplayerSetupPanel is { Visible: true } &&
			GodotObject.IsInstanceValid(_multiplayerSetupPanel))
		{
			return _multiplayerSetupPanel;
		}
		if (_scenarioBriefingOpen &&
			GetNodeOrNull<Control>("ScenarioBriefingOverlay") is { Visible: true } briefingOverlay)
		{
			return briefingOverlay;
		}
		if (_openingCompanyAuctionPanel is { Visible: true } &&
			GodotObject.IsInstanceValid(_openingCompanyAuctionPanel))
		{
			return _openingCompanyAuctionPanel;
		}
		if (_startScreen is { Visible: true } &&
			GodotObject.IsInstanceValid(_startScreen))
		{
			return _startScreen;
		}
		return null;
	}

	/// <summary>
	/// The map is usable only in a started game with a live world view, no right-trigger press
	/// held, no interactive window and no blocking overlay.
	/// </summary>
	private bool CanUseControllerMap()
	{
		return _gameStarted &&
			!_rightTriggerPointerPressed &&
			_worldView3D is not null &&
			GodotObject.IsInstanceValid(_worldView3D) &&
			ControllerSupport.FindTopmostInteractiveWindow(GetTree().Root) is null &&
			GetBlockingControllerOverlay() is null;
	}

	private static bool CanUseControllerPointer() => true;

	/// <summary>
	/// Callers apply a 0.08 dead zone to the length of this look vector.
	/// </summary>
	private static Vector2 GetControllerPointerDirection()
	{
		return Input.GetVector(
			"controller_look_left",
			"controller_look_right",
			"controller_look_up",
			"controller_look_down");
	}

	/// <summary>
	/// Moves the pointer once per frame. It returns early for a delta of zero or less, when no
	/// joypad is connected, or when the stick is deflected by less than 0.08. Movement starts from
	/// the stored position when it is valid and from the mouse otherwise.
	/// </summary>
	private void UpdateControllerPointer(float delta)
	{
		if (delta <= 0 || !CanUseControllerPointer() || Input.GetConnectedJoypads().Count == 0)
		{
			return;
		}
		var motion = GetControllerPointerDirection();
		if (motion.Length() < 0.08f)
		{
			return;
		}
		_controllerPointerActive = true;
		_controllerFocusNavigationActive = false;
		_controllerMapNavigationActive = false;
		ControllerSupport.ReleasePointerModeControlFocus(GetTree().Root);
		var root = GetTree().Root;
		var coordinateSize = ControllerSupport.GetPointerCoordinateSize(root);
		var position = ControllerSupport.AdvancePointerPosition(
			_controllerPointerPositionValid ? _controllerPointerPosition : root.GetMousePosition(),
			motion,
			delta,
			coordinateSize);
		_controllerPointerPosition = position;
		_controllerPointerPositionValid = true;
		// The last 16 warp positions and the 180 ms window let HandleControllerUiInputMode
		// recognise the motion that WarpMouse causes.
		_recentControllerWarpPositions.Enqueue(position);
		while (_recentControllerWarpPositions.Count > 16)
		{
			_recentControllerWarpPositions.Dequeue();
		}
		_ignoreControllerWarpFeedbackUntilMilliseconds = Time.GetTicksMsec() + 180UL;
		if (_rightTriggerPointerPressed || _controllerPointerCapture is not null)
		{
			_suppressControllerWarpMotionUntilMilliseconds = Time.GetTicksMsec() + 140UL;
		}
		root.WarpMouse(position);
		// A held right-button capture is dragged to the new position with the right-button mask,
		// except during map rotation.
		if (!_rightTriggerMapRotationActive &&
			_controllerPointerCapture is { Viewport: { } warpedWindow } warpedCapture &&
			GodotObject.IsInstanceValid(warpedWindow))
		{
			var previousLocalPosition = warpedCapture.LocalPosition;
			warpedCapture = ControllerSupport.MovePointerTarget(warpedCapture, position);
			_controllerPointerCapture = warpedCapture;
			ControllerSupport.DispatchPointerMotion(
				warpedCapture,
				warpedCapture.LocalPosition - previousLocalPosition,
				MouseButtonMask.Right);
		}
	}

	/// <summary>
	/// Sends synthetic motion with no buttons to whatever lies under the warped pointer, so that
	/// target gets hover. Nothing is sent while a right-button capture exists or when the target
	/// moved less than 0.1 px (a squared distance of 0.01) within the same viewport. The relative
	/// value is zero when the viewport changed, and the injecting flag makes the handler ignore the
	/// event.
	/// </summary>
	private void UpdateControllerPointerHover()
	{
		if (!_controllerPointerActive || _controllerPointerCapture is not null)
		{
			return;
		}
		var root = GetTree().Root;
		var pointerPosition = root.GetMousePosition();
		var target = ControllerSupport.ResolvePointerTarget(root, pointerPosition);
		if (_controllerHoverTarget is { } previousTarget &&
			previousTarget.Viewport == target.Viewport &&
			previousTarget.LocalPosition.DistanceSquaredTo(target.LocalPosition) < 0.01f)
		{
			return;
		}
		var relative = _controllerHoverTarget is { } current && current.Viewport == target.Viewport
			? target.LocalPosition - current.LocalPosition
			: Vector2.Zero;
		_controllerHoverTarget = target;
		_injectingControllerPointerMotion = true;
		try
		{
			ControllerSupport.DispatchPointerMotion(target, relative, default(MouseButtonMask));
		}
		finally
		{
			_injectingControllerPointerMotion = false;
		}
	}

	/// <summary>
	/// The real mouse position is treated as the truth. In pointer mode, the stored position is
	/// resynced to it before it is returned.
	/// </summary>
	private Vector2 GetAuthoritativeControllerPointerPosition()
	{
		var position = GetTree().Root.GetMousePosition();
		if (_controllerPointerActive)
		{
			_controllerPointerPosition = position;
			_controllerPointerPositionValid = true;
		}
		return position;
	}
}
