/*
 * Lets a gamepad drive Godot UI through focus navigation and a virtual pointer. ConfigureInputMap
 * registers the joypad bindings. The pointer helpers turn a root-space point into a PointerTarget
 * by descending through embedded subwindows. DispatchPointerButton then either acts directly on a
 * close box, spin-box arrow or button, or pushes synthesized mouse events into the target's
 * viewport. A press and its release must go through the same path, because
 * _leftPressReachedViewport links them. The focus helpers choose, reveal and release focusable
 * controls, and most pointer and focus lookups share the IsFocusable, IsClippedAt and Descendants
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ValteBex.UI;

public static class ControllerSupport
{
	public const string PanLeftAction = "controller_pan_left";
	public const string PanRightAction = "controller_pan_right";
	public const string PanUpAction = "controller_pan_up";
	public const string PanDownAction = "controller_pan_down";
	public const string LookLeftAction = "controller_look_left";
	public const string LookRightAction = "controller_look_right";
	public const string LookUpAction = "controller_look_up";
	public const string LookDownAction = "controller_look_down";
	public const string ZoomInAction = "controller_zoom_in";
	public const string ZoomOutAction = "controller_zoom_out";
	public const string PointerClickAction = "controller_pointer_click";
	public const string OptionsAction = "controller_options";
	public const string TogglePauseAction = "controller_toggle_pause";
	public const string ResetCameraAction = "controller_reset_camera";
	/// <summary>
	/// Serves as the deadzone of every action that EnsureAxisAction creates and as the threshold in
	/// IsMapMotion. An action that already exists keeps its own deadzone.
	/// </summary>
	private const float StickDeadzone = 0.22f;
	/// <summary>
	/// Width of the window used by HasRecentPointerMotion.
	/// </summary>
	public const ulong PointerMotionPriorityMilliseconds = 450;
	/// <summary>
	/// True while a left press has been pushed to a viewport as a raw event, so its release is
	/// pushed there too instead of being intercepted.
	/// </summary>
	private static bool _leftPressReachedViewport;
	/// <summary>
	/// Viewport receives the events, and Window is the embedded window that was hit, or null for
	/// the root. LocalPosition is in Viewport's coordinates, and RootPosition is the root-space
	/// point it came from.
	/// </summary>
	public readonly record struct PointerTarget(Viewport Viewport, Window Window, Vector2 LocalPosition, Vector2 RootPosition);

	/// <summary>
	/// GameInputBindings runs first. Each Ensure call adds a binding only when an equivalent one is
	/// absent, so repeated calls add no duplicates. The left stick feeds both the ui_* navigation
	/// actions and the pan actions.
	/// </summary>
	public static void ConfigureInputMap()
	{
		GameInputBindings.ConfigureInputMap();
		EnsureButtonAction("ui_accept", JoyButton.A);
		EnsureButtonAction("ui_cancel", JoyButton.B);
		EnsureButtonAction("ui_up", JoyButton.DpadUp);
		EnsureButtonAction("ui_down", JoyButton.DpadDown);
		EnsureButtonAction("ui_left", JoyButton.DpadLeft);
		EnsureButtonAction("ui_right", JoyButton.DpadRight);
		EnsureAxisAction("ui_up", JoyAxis.LeftY, -1);
		EnsureAxisAction("ui_down", JoyAxis.LeftY, 1);
		EnsureAxisAction("ui_left", JoyAxis.LeftX, -1);
		EnsureAxisAction("ui_right", JoyAxis.LeftX, 1);
		EnsureAxisAction(PanLeftAction, JoyAxis.LeftX, -1);
		EnsureAxisAction(PanRightAction, JoyAxis.LeftX, 1);
		EnsureAxisAction(PanUpAction, JoyAxis.LeftY, -1);
		EnsureAxisAction(PanDownAction, JoyAxis.LeftY, 1);
		EnsureAxisAction(LookLeftAction, JoyAxis.RightX, -1);
		EnsureAxisAction(LookRightAction, JoyAxis.RightX, 1);
		EnsureAxisAction(LookUpAction, JoyAxis.RightY, -1);
		EnsureAxisAction(LookDownAction, JoyAxis.RightY, 1);
		EnsureButtonAction(ZoomOutAction, JoyButton.LeftShoulder);
		EnsureButtonAction(ZoomInAction, JoyButton.RightShoulder);
		EnsureAxisAction(ZoomOutAction, JoyAxis.TriggerLeft, 1);
		EnsureAxisAction(PointerClickAction, JoyAxis.TriggerRight, 1);
		EnsureButtonAction(OptionsAction, JoyButton.Start);
		EnsureButtonAction(TogglePauseAction, JoyButton.Back);
		EnsureButtonAction(ResetCameraAction, JoyButton.RightStick);
	}
	/// <summary>
	/// Falls back to root.Size when the visible rect has a zero or negative dimension.
	/// </summary>
	public static Vector2 GetPointerCoordinateSize(Window root)
	{
		var visibleRect = root.GetVisibleRect().Size;
		return visibleRect.X > 0 && visibleRect.Y > 0 ? visibleRect : root.Size;
	}

	/// <summary>
	/// Speed rises with the square of stick deflection. At magnitude 0.5 the weight is 0.25, giving
	/// 360 + 0.25 * 820 = 565 px/s, and full deflection gives 1180. The result is clamped to [1,
	/// size - 2] on each axis, and Max(1, ...) keeps that range valid for viewports narrower than 3
	/// pixels.
	/// </summary>
	public static Vector2 AdvancePointerPosition(
		Vector2 currentPosition,
		Vector2 direction,
		float delta,
		Vector2 viewportSize)
	{
		var magnitude = direction.Length();
		var speed = Mathf.Lerp(360, 1180, magnitude * magnitude);
		return (currentPosition + direction * speed * delta)
			.Clamp(Vector2.One, new Vector2(Mathf.Max(1, viewportSize.X - 2), Mathf.Max(1, viewportSize.Y - 2)));
	}

	/// <summary>
	/// Only press events count. Releases and echo-free axis returns give false.
	/// </summary>
	public static bool IsUiNavigation(InputEvent inputEvent)
	{
		return inputEvent.IsActionPressed("ui_up")
			|| inputEvent.IsActionPressed("ui_down")
			|| inputEvent.IsActionPressed("ui_left")
			|| inputEvent.IsActionPressed("ui_right")
			|| inputEvent.IsActionPressed("ui_focus_next")
			|| inputEvent.IsActionPressed("ui_focus_prev");
	}
	/// <summary>
	/// The or-pattern binds before &amp;&amp;, so it reads as: a left-stick or trigger axis with
	/// absolute value at or above the deadzone. Right-stick motion is never map motion.
	/// </summary>
	public static bool IsMapMotion(InputEvent inputEvent)
	{
		return inputEvent is InputEventJoypadMotion motion && motion.Axis is JoyAxis.LeftX or JoyAxis.LeftY or JoyAxis.TriggerLeft or JoyAxis.TriggerRight
			&& Math.Abs(motion.AxisValue) >= StickDeadzone;
	}
	/// <summary>
	/// Zero means no motion was recorded. A now older than lastPointerMotion returns false before
	/// the ulong subtraction. For example, last 1000 and now 1400 gives 400 ≤ 450, so true; now
	/// 1500 gives false.
	/// </summary>
	public static bool HasRecentPointerMotion(ulong now, ulong lastPointerMotion)
	{
		return lastPointerMotion > 0 && now >= lastPointerMotion && now - lastPointerMotion <= PointerMotionPriorityMilliseconds;
	}

	/// <summary>
	/// Embedded subwindows win. If none is interactive and the root embeds subwindows, nothing else
	/// is searched. Otherwise descendant Window nodes are checked, preferring the last focused one,
	/// then the last interactive one in tree order.
	/// </summary>
	public static Window? FindTopmostInteractiveWindow(Window root)
	{
		var embeddedWindow = FindTopmostEmbeddedWindow(root);
		if (embeddedWindow != null) return embeddedWindow;
		return root.GuiEmbedSubwindows ? null : Descendants(root).OfType<Window>().Where(IsInteractiveWindow).LastOrDefault(window => window.HasFocus())
			?? Descendants(root).OfType<Window>().Where(IsInteractiveWindow).LastOrDefault();
	}

	/// <summary>
	/// Scans from the last entry backwards and recurses before testing the window itself, so a
	/// popup nested inside a window beats that window. A visible non-popup window containing no
	/// popup is skipped.
	/// </summary>
	public static PopupMenu? FindTopmostOpenPopup(Viewport viewport)
	{
		var windows = viewport.GetEmbeddedSubwindows();
		for (var index = windows.Count - 1; index >= 0; index--)
		{
			var window = windows[index];
			if (!GodotObject.IsInstanceValid(window) || !window.Visible || window.IsQueuedForDeletion()) continue;
			var popup = FindTopmostOpenPopup(window);
			if (popup != null) return popup;
			if (window is PopupMenu menu) return menu;
		}
		return null;
	}
	/// <summary>
	/// Returns null when the mouse is over the root rather than an embedded window.
	/// </summary>
	public static Window? FindInteractiveWindowUnderPointer(Window root)
	{
		return ResolvePointerTarget(root, root.GetMousePosition()).Window;
	}

	/// <summary>
	/// With no embedded window under the point, the root is the target and local equals root
	/// position.
	/// </summary>
	public static PointerTarget ResolvePointerTarget(Window root, Vector2 rootPosition)
	{
		return FindEmbeddedPointerTarget(root, rootPosition, rootPosition) ?? new PointerTarget(root, null, rootPosition, rootPosition);
	}
	/// <summary>
	/// Shifts only the local position by the root-space delta without hit-testing again, so a drag
	/// stays on the window where it began. For example, local (10,20) at root (110,220) moved to
	/// root (115,220) gives local (15,20).
	/// </summary>
	public static PointerTarget MovePointerTarget(PointerTarget target, Vector2 rootPosition)
	{
		return target with { LocalPosition = target.LocalPosition + (rootPosition - target.RootPosition), RootPosition = rootPosition };
	}
	/// <summary>
	/// Returns the resolved target so the caller can move it and send the matching release to the
	/// same viewport.
	/// </summary>
	public static PointerTarget DispatchPointerButton(Window root, Vector2 rootPosition, bool pressed, MouseButton button = MouseButton.Left)
	{
		var target = ResolvePointerTarget(root, rootPosition);
		DispatchPointerButton(target, pressed, button);
		return target;
	}

	public static void DispatchPointerButton(PointerTarget target, bool pressed, MouseButton button = MouseButton.Left)
	{
		if (pressed && target.Window != null) target.Window.GrabFocus();
		if (button == MouseButton.Left && (pressed || !_leftPressReachedViewport))
		{
			// Order matters: the close box, then spin-box arrows, then buttons are handled
			// directly. Only a click that hits none of them reaches the viewport as a raw mouse
			// event. A release over one of them is swallowed so no stray release is delivered,
			// unless its press reached the viewport: that release always follows it there.
			_leftPressReachedViewport = false;
			if (TryCloseWindowAtPointer(target, pressed)) return;
			if (TryAdjustSpinBoxAtPointer(target, pressed)) return;
			var clickedButton = FindButtonAtPointer(target);
			if (clickedButton != null)
			{
				if (pressed) ActivateButton(clickedButton);
				return;
			}
		}
		// A press first pushes a zero-motion event at the point, so the viewport sees the pointer
		// there before the button event.
		if (pressed) DispatchPointerMotion(target, Vector2.Zero);
		// Only the left button updates the flag, so right and middle clicks never affect how a
		// left release is routed.
		if (button == MouseButton.Left) _leftPressReachedViewport = pressed;
		// A press carries its own button in the mask, and a release carries an empty mask because
		// no button is held afterwards. Unlisted buttons also get an empty mask.
		var mask = pressed
			? button switch
			{
				MouseButton.Left => MouseButtonMask.Left,
				MouseButton.Right => MouseButtonMask.Right,
				MouseButton.Middle => MouseButtonMask.Middle,
				_ => default(MouseButtonMask)
			}
			: default(MouseButtonMask);
		// The true argument tells PushInput the coordinates are already local to this viewport,
		// which is why both positions use LocalPosition.
		target.Viewport.PushInput(new InputEventMouseButton
		{
			ButtonIndex = button,
			ButtonMask = mask,
			Pressed = pressed,
			Position = target.LocalPosition,
			GlobalPosition = target.LocalPosition
		}, true);
	}

	/// <summary>
	/// Picks the spin box under the point with the highest ZIndex, then the highest child index.
	/// The arrow strip on the right is max(26, 0.62 × height) wide, so a 40-px box gives 26 and a
	/// 50-px box gives 31. The upper half adds Step and the lower half subtracts it. Inside the
	/// strip a release still returns true, so it is swallowed.
	/// </summary>
	private static bool TryAdjustSpinBoxAtPointer(PointerTarget target, bool pressed)
	{
		var spinBox = Descendants(target.Viewport).OfType<SpinBox>().Where(candidate =>
				candidate.GetViewport() == target.Viewport && candidate.IsVisibleInTree()
				&& candidate.GetGlobalRect().HasPoint(target.LocalPosition) && !IsClippedAt(candidate, target.LocalPosition))
			.OrderBy(candidate => candidate.ZIndex).ThenBy(candidate => candidate.GetIndex())
			.LastOrDefault();
		if (spinBox == null) return false;
		var rect = spinBox.GetGlobalRect();
		var buttonWidth = Mathf.Max(26, rect.Size.Y * 0.62f);
		if (target.LocalPosition.X < rect.End.X - buttonWidth) return false;
		if (!pressed) return true;
		var increment = target.LocalPosition.Y < rect.GetCenter().Y ? spinBox.Step : -spinBox.Step;
		spinBox.Value += increment;
		spinBox.GrabFocus();
		return true;
	}

	/// <summary>
	/// Button mask defaults to empty, meaning plain hover motion.
	/// </summary>
	public static void DispatchPointerMotion(PointerTarget target, Vector2 relative, MouseButtonMask buttonMask = default)
	{
		target.Viewport.PushInput(new InputEventMouseMotion
		{
			Position = target.LocalPosition,
			GlobalPosition = target.LocalPosition,
			Relative = relative,
			ButtonMask = buttonMask
		}, true);
	}

	/// <summary>
	/// Only visible, enabled BaseButtons activate. Anything else returns false so the caller can
	/// handle the input another way.
	/// </summary>
	public static bool TryActivateControl(Control control)
	{
		if (control is not BaseButton button || button.Disabled || !button.IsVisibleInTree()) return false;
		ActivateButton(button);
		return true;
	}

	/// <summary>
	/// Walks up from the control, itself included, to the nearest Range, so focus on an inner child
	/// such as a SpinBox's text field still adjusts it. Left and right work for every Range, while
	/// up and down work only for VSlider. A Step of 0 or less uses 1. For example, Value 5, Step
	/// 0.5, Max 5.2 and right gives 5.5, clamped to 5.2.
	/// </summary>
	public static bool TryAdjustFocusedControl(Control control, InputEvent inputEvent)
	{
		Node? candidate = control;
		while (candidate != null && candidate is not Godot.Range) candidate = candidate.GetParent();
		if (candidate is not Godot.Range range) return false;
		var direction = inputEvent.IsActionPressed("ui_right") ? 1
			: inputEvent.IsActionPressed("ui_left") ? -1
			: range is VSlider && inputEvent.IsActionPressed("ui_up") ? 1
			: range is VSlider && inputEvent.IsActionPressed("ui_down") ? -1 : 0;
		if (direction == 0) return false;
		var increment = range.Step > 0 ? range.Step : 1;
		range.Value = Math.Clamp(range.Value + direction * increment, range.MinValue, range.MaxValue);
		return true;
	}

	/// <summary>
	/// Returns null, focusing nothing, when the pointer is over the root.
	/// </summary>
	public static Window? FocusInteractiveWindowUnderPointer(Window root)
	{
		var window = FindInteractiveWindowUnderPointer(root);
		window?.GrabFocus();
		return window;
	}
	public static Viewport FindActiveViewport(Window root)
	{
		return FindTopmostInteractiveWindow(root) ?? root;
	}
	/// <summary>
	/// Climbs from the hovered control through its ancestors, so hovering a child of a button finds
	/// the button. The hit and clip tests mirror the first pass of FindButtonAtPointer, without its
	/// fallback scan.
	/// </summary>
	public static BaseButton? FindHoveredButton(Window root)
	{
		var target = ResolvePointerTarget(root, root.GetMousePosition());
		for (Node? node = target.Viewport.GuiGetHoveredControl(); node != null; node = node.GetParent())
		{
			if (node is BaseButton button && IsFocusable(button) && !button.Disabled
				&& button.GetViewport() == target.Viewport && button.GetGlobalRect().HasPoint(target.LocalPosition)
				&& !IsClippedAt(button, target.LocalPosition)) return button;
		}
		return null;
	}
	/// <summary>
	/// Returns null when the focus owner is hidden, not FocusMode.All, a scrollbar, a disabled
	/// button or being freed.
	/// </summary>
	public static Control? GetUsableFocusOwner(Viewport viewport)
	{
		var focusOwner = viewport.GuiGetFocusOwner();
		return focusOwner != null && IsFocusable(focusOwner) ? focusOwner : null;
	}
	/// <summary>
	/// Text-entry controls keep focus so typing continues in pointer mode. Nested windows are
	/// visited before their parents.
	/// </summary>
	public static void ReleasePointerModeControlFocus(Viewport root)
	{
		foreach (var viewport in EnumerateViewportsTopmostFirst(root))
		{
			var focusOwner = viewport.GuiGetFocusOwner();
			if (focusOwner is not LineEdit && focusOwner is not TextEdit && focusOwner is not SpinBox) viewport.GuiReleaseFocus();
		}
	}

	/// <summary>
	/// A dialog's enabled OK button comes first. Otherwise the lowest FocusPriority wins, then
	/// top-to-bottom, then left-to-right. Only controls in the scope's own viewport qualify, so
	/// controls inside nested windows are skipped.
	/// </summary>
	public static Control? FocusFirst(Node scope)
	{
		Control? target = null;
		var expectedViewport = scope as Viewport ?? scope.GetViewport();
		if (scope is AcceptDialog dialog)
		{
			var okButton = dialog.GetOkButton();
			if (IsFocusable(okButton) && !okButton.Disabled) target = okButton;
		}
		target ??= Descendants(scope).OfType<Control>().Where(control => control.GetViewport() == expectedViewport && IsFocusable(control))
			.OrderBy(FocusPriority).ThenBy(control => control.GlobalPosition.Y)
			.ThenBy(control => control.GlobalPosition.X).FirstOrDefault();
		if (target is null) return null;
		target.GrabFocus();
		RevealFocusedControl(target);
		return target;
	}

	/// <summary>
	/// Every ScrollContainer ancestor is told to follow focus, not just the nearest one. The
	/// deferred call checks again that both nodes still exist and the control is visible before
	/// scrolling.
	/// </summary>
	public static void RevealFocusedControl(Control control)
	{
		for (var parent = control.GetParent(); parent != null; parent = parent.GetParent())
		{
			if (parent is not ScrollContainer scroll) continue;
			scroll.FollowFocus = true;
			Callable.From(() =>
			{
				if (GodotObject.IsInstanceValid(scroll) && GodotObject.IsInstanceValid(control) && control.IsVisibleInTree())
					scroll.EnsureControlVisible(control);
			}).CallDeferred();
		}
	}

	/// <summary>
	/// Lower values are focused first. OptionButton is also a BaseButton and gets the same value.
	/// </summary>
	private static int FocusPriority(Control control)
	{
		return control switch
		{
			OptionButton => 1,
			BaseButton => 1,
			TabBar => 2,
			LineEdit => 3,
			SpinBox => 3,
			_ => 4
		};
	}

	/// <summary>
	/// Starts from the hovered control's ancestor chain. If that finds nothing valid at the point,
	/// it scans every button in the viewport and takes the highest ZIndex, then the highest child
	/// index.
	/// </summary>
	public static BaseButton? FindButtonAtPointer(PointerTarget target)
	{
		for (Node? node = target.Viewport.GuiGetHoveredControl(); node != null; node = node.GetParent())
		{
			if (node is BaseButton button && IsFocusable(button) && !button.Disabled
				&& button.GetViewport() == target.Viewport
				&& button.GetGlobalRect().HasPoint(target.LocalPosition)
				&& !IsClippedAt(button, target.LocalPosition)) return button;
		}
		return Descendants(target.Viewport)
			.OfType<BaseButton>()
			.Where(button => button.GetViewport() == target.Viewport && IsFocusable(button) && !button.Disabled
				&& button.GetGlobalRect().HasPoint(target.LocalPosition)
				&& !IsClippedAt(button, target.LocalPosition))
			.OrderBy(button => button.ZIndex).ThenBy(button => button.GetIndex())
			.LastOrDefault();
	}

	/// <summary>
	/// Any clipping ancestor whose rect excludes the point hides the control there. The walk stops
	/// at the viewport, so clipping outside the window is ignored.
	/// </summary>
	private static bool IsClippedAt(Control control, Vector2 position)
	{
		for (var parent = control.GetParent(); parent != null; parent = parent.GetParent())
		{
			if (parent is Control ancestor && ancestor.ClipContents && !ancestor.GetGlobalRect().HasPoint(position)) return true;
			if (parent is Viewport) break;
		}
		return false;
	}

	/// <summary>
	/// Option and menu buttons open their popup instead of emitting Pressed. Toggle buttons flip
	/// state before Pressed is emitted.
	/// </summary>
	private static void ActivateButton(BaseButton button)
	{
		button.GrabFocus();
		if (button is OptionButton optionButton) { optionButton.ShowPopup(); return; }
		if (button is MenuButton menuButton) { menuButton.ShowPopup(); return; }
		if (button.ToggleMode) button.ButtonPressed = !button.ButtonPressed;
		button.EmitSignal(BaseButton.SignalName.Pressed);
	}

	/// <summary>
	/// The close area is a title-height square at the top-right, above the content, at negative Y,
	/// grown by 6 on each side. For example, width 400 and title 32 give x 362–406 and y −38–6. A
	/// release there returns true and is swallowed.
	/// </summary>
	private static bool TryCloseWindowAtPointer(PointerTarget target, bool pressed)
	{
		var window = target.Window;
		if (window == null) return false;
		var titleHeight = GetEmbeddedTitleHeight(window);
		if (titleHeight <= 0) return false;
		var closeArea = new Rect2(new Vector2(window.Size.X - titleHeight, -titleHeight), new Vector2(titleHeight, titleHeight)).Grow(6);
		if (!closeArea.HasPoint(target.LocalPosition)) return false;
		if (pressed) window.EmitSignal(Window.SignalName.CloseRequested);
		return true;
	}

	/// <summary>
	/// Returns 0 for borderless or untitled windows. Otherwise it takes the larger decoration
	/// extent above or below the content, falling back to 32 when both read zero.
	/// </summary>
	public static float GetEmbeddedTitleHeight(Window window)
	{
		if (window.Borderless || string.IsNullOrWhiteSpace(window.Title)) return 0;
		var decoratedPosition = window.GetPositionWithDecorations();
		var top = Mathf.Max(0, window.Position.Y - decoratedPosition.Y);
		var bottom = Mathf.Max(0, window.GetSizeWithDecorations().Y - window.Size.Y);
		var height = Mathf.Max(top, bottom);
		return height > 0 ? height : 32;
	}

	/// <summary>
	/// Requires FocusMode.All, so click-only controls are excluded, along with scroll bars and
	/// disabled buttons.
	/// </summary>
	private static bool IsFocusable(Control control)
	{
		if (!GodotObject.IsInstanceValid(control) || !control.IsInsideTree() || control.IsQueuedForDeletion() || !control.IsVisibleInTree()
			|| control.FocusMode != Control.FocusModeEnum.All || control is ScrollBar)
			return false;
		return control is not BaseButton button || !button.Disabled;
	}

	/// <summary>
	/// Depth-first from the last entry, so an interactive nested window is preferred over its
	/// parent.
	/// </summary>
	private static Window? FindTopmostEmbeddedWindow(Viewport viewport)
	{
		var windows = viewport.GetEmbeddedSubwindows();
		for (var index = windows.Count - 1; index >= 0; index--)
		{
			var window = windows[index];

			var nested = FindTopmostEmbeddedWindow(window);
			if (nested != null) return nested;
			if (IsInteractiveWindow(window)) return window;
		}
		return null;
	}

	/// <summary>
	/// A window is hit if the point lies in its decorated rect or in its content rect stretched
	/// upward by the title height. Vector2.Down is (0,1), so subtracting it moves the origin up.
	/// The local position is measured from the content origin, so title-bar points have negative Y,
	/// matching TryCloseWindowAtPointer. Recursion continues in that window's local space with
	/// RootPosition unchanged.
	/// </summary>
	private static PointerTarget? FindEmbeddedPointerTarget(Viewport viewport, Vector2 pointerPosition, Vector2 rootPosition)
	{
		var windows = viewport.GetEmbeddedSubwindows();
		for (var index = windows.Count - 1; index >= 0; index--)
		{
			var window = windows[index];
			if (!GodotObject.IsInstanceValid(window) || !window.Visible || window.IsQueuedForDeletion()) continue;
			var titleHeight = GetEmbeddedTitleHeight(window);
			var decoratedRect = new Rect2(window.GetPositionWithDecorations(), window.GetSizeWithDecorations());
			var contentRect = new Rect2(window.Position - Vector2.Down * titleHeight, window.Size + Vector2.Down * titleHeight);
			if (!decoratedRect.HasPoint(pointerPosition) && !contentRect.HasPoint(pointerPosition)) continue;

			var localPosition = pointerPosition - window.Position;
			var nested = FindEmbeddedPointerTarget(window, localPosition, rootPosition);
			if (nested != null) return nested;
			return new PointerTarget(window, window, localPosition, rootPosition);
		}
		return null;
	}

	/// <summary>
	/// Yields nested windows, last entries first, before the viewport itself.
	/// </summary>
	private static IEnumerable<Viewport> EnumerateViewportsTopmostFirst(Viewport viewport)
	{
		var windows = viewport.GetEmbeddedSubwindows();
		for (var index = windows.Count - 1; index >= 0; index--)
			foreach (var nested in EnumerateViewportsTopmostFirst(windows[index]))
				yield return nested;
		yield return viewport;
	}

	private static bool IsInteractiveWindow(Window window)
	{
		return GodotObject.IsInstanceValid(window) && window.Visible && window.IsInsideTree() && !window.IsQueuedForDeletion() && !window.Unfocusable;
	}

	/// <summary>
	/// Pre-order walk that includes internal children, such as a dialog's own buttons.
	/// </summary>
	private static IEnumerable<Node> Descendants(Node root)
	{
		foreach (var child in root.GetChildren(true))
		{
			yield return child;
			foreach (var nested in Descendants(child)) yield return nested;
		}
	}

	private static void EnsureButtonAction(string action, JoyButton button)
	{
		EnsureAction(action);
		if (InputMap.ActionGetEvents(action).Any(inputEvent => inputEvent is InputEventJoypadButton joyButton && joyButton.ButtonIndex == button)) return;
		InputMap.ActionAddEvent(action, new InputEventJoypadButton { ButtonIndex = button });
	}

	/// <summary>
	/// Bindings match on axis and sign, so opposite directions on one axis coexist as separate
	/// events.
	/// </summary>
	private static void EnsureAxisAction(string action, JoyAxis axis, float value)
	{
		EnsureAction(action, StickDeadzone);
		if (InputMap.ActionGetEvents(action).Any(inputEvent => inputEvent is InputEventJoypadMotion motion && motion.Axis == axis && Math.Sign(motion.AxisValue) == Math.Sign(value)))
			return;
		InputMap.ActionAddEvent(action, new InputEventJoypadMotion { Axis = axis, AxisValue = value });
	}

	/// <summary>
	/// Button actions get the 0.5 default. Axis actions pass StickDeadzone.
	/// </summary>
	private static void EnsureAction(string action, float deadzone = 0.5f)
	{
		if (!InputMap.HasAction(action)) InputMap.AddAction(action, deadzone);
	}
}
