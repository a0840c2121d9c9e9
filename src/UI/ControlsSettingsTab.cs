/*
 * Builds a two-page control settings tab container: a keyboard page with a label and binding
 * button for each rebindable definition in the map and presentation groups, and a controller page
 * of reference text only. RefreshLocalisation frees and rebuilds both pages and the button map, so
 * Initialise must run first to create the dialogue that the binding buttons open. Pressing a
 * binding button stores its definition as pending and opens the dialogue. The dialogue's key input
 * then cancels on Escape, waits past modifier keys, reports a conflict in the status label, or
 * commits the key and refreshes every button's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Localization;

namespace ValteBex.UI;

/// <summary>A compact, localisable keyboard-binding page for the settings dialogue.</summary>
internal partial class ControlsSettingsTab : TabContainer
{
	/// <summary>
	/// Keyed by action with ordinal comparison; AddBindingRow fills it and each rebuild clears it,
	/// so it only holds buttons of the current keyboard page.
	/// </summary>
	private readonly Dictionary<string, Button> _bindingButtons = new(StringComparer.Ordinal);
	private ConfirmationDialog _bindingDialog;
	/// <summary>
	/// Definition awaiting a key; while null, the dialogue's input handler ignores every event.
	/// </summary>
	private RebindableGameControl _pendingControl;
	private Label _statusLabel;

	public void Initialise()
	{
		SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		SizeFlagsVertical = Control.SizeFlags.ExpandFill;
		CreateBindingDialog();
		RefreshLocalisation();
	}

	public void RefreshLocalisation()
	{
		// Saved before the pages are freed so the same page stays selected after the rebuild.
		int selectedTab = CurrentTab;
		_bindingButtons.Clear();

		// Rebuild both pages from the same localisation source instead of maintaining two parallel UI copies.
		foreach (Control pageContainer in GetChildren().OfType<Control>().ToArray())
		{
			RemoveChild(pageContainer);
			// The binding dialogue is a Window, not a Control, so this loop leaves it in place
			// while both pages are removed.
			pageContainer.Free();
		}

		BuildKeyboardPage();
		BuildControllerPage();
		// With two pages the upper bound is 1, so a saved index of 5 becomes 1 and -1 becomes 0.
		CurrentTab = Math.Clamp(selectedTab, 0, GetTabCount() - 1);
	}

	private void BuildKeyboardPage()
	{
		VBoxContainer content = AddScrollablePage(GameInputBindings.IsMacOS
			? "CONTROLS_KEYBOARD_MOUSE_MAC"
			: "CONTROLS_KEYBOARD_MOUSE");
		content.AddChild(CreateBodyLabel("CONTROLS_REBIND_HINT"));

		AddHeading(content, "CONTROLS_GROUP_GENERAL");
		content.AddChild(CreateReferenceLabel(GameInputBindings.IsMacOS
			? "CONTROLS_MOUSE_REFERENCE_MAC"
			: "CONTROLS_MOUSE_REFERENCE"));

		// Only definitions whose GroupKey equals one of these two keys get a row.
		foreach (string groupKey in new[] { "CONTROLS_GROUP_MAP", "CONTROLS_GROUP_PRESENTATION" })
		{
			AddHeading(content, groupKey);
			// Two columns pair each label with its button, in the order AddBindingRow adds them.
			GridContainer group = new()
			{
				Columns = 2,
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
			};
			group.AddThemeConstantOverride("h_separation", 12);
			group.AddThemeConstantOverride("v_separation", 7);
			content.AddChild(group);
			foreach (RebindableGameControl definition in GameInputBindings.Definitions.Where(
				definition => definition.GroupKey == groupKey))
				AddBindingRow(group, definition);
		}

		content.AddChild(CreateBodyLabel("CONTROLS_PRESENTATION_NOTE"));

		HBoxContainer defaults = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		// Replaced on every rebuild; the reset handler and conflict messages write to the current
		// instance.
		_statusLabel = CreateBodyLabel(string.Empty);
		_statusLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		defaults.AddChild(_statusLabel);
		Button resetButton = new() { Text = "CONTROLS_RESTORE_DEFAULTS" };
		GameTheme.ApplyButton(resetButton, false);
		// Labels are updated in place rather than rebuilding the page, so the status message set
		// afterwards stays on screen.
		resetButton.Pressed += () =>
		{
			GameInputBindings.ResetDefaults();
			RefreshBindingLabels();
			_statusLabel.Text = GameLocalization.Text("CONTROLS_DEFAULTS_RESTORED");
		};
		defaults.AddChild(resetButton);
		content.AddChild(defaults);
	}

	private void BuildControllerPage()
	{
		VBoxContainer content = AddScrollablePage("CONTROLS_CONTROLLER");
		content.AddChild(CreateBodyLabel("CONTROLS_CONTROLLER_INTRO"));

		AddHeading(content, "CONTROLS_GROUP_GENERAL");
		content.AddChild(CreateReferenceLabel("CONTROLS_CONTROLLER_GENERAL"));

		AddHeading(content, "CONTROLS_GROUP_MAP");
		content.AddChild(CreateReferenceLabel("CONTROLS_CONTROLLER_MAP"));

		AddHeading(content, "CONTROLS_GROUP_PRESENTATION");
		content.AddChild(CreateReferenceLabel("CONTROLS_CONTROLLER_PRESENTATION"));
	}

	private VBoxContainer AddScrollablePage(string titleKey)
	{
		ScrollContainer scroll = new()
		{
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill
		};
		AddChild(scroll);
		// The scroll was just added as the last child, so GetTabCount() - 1 is its tab index.
		SetTabTitle(GetTabCount() - 1, GameLocalization.Text(titleKey));

		MarginContainer margin = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		margin.AddThemeConstantOverride("margin_left", 8);
		margin.AddThemeConstantOverride("margin_top", 10);
		margin.AddThemeConstantOverride("margin_right", 12);
		margin.AddThemeConstantOverride("margin_bottom", 10);
		scroll.AddChild(margin);

		VBoxContainer content = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		content.AddThemeConstantOverride("separation", 9);
		margin.AddChild(content);
		return content;
	}

	private void AddBindingRow(GridContainer grid, RebindableGameControl definition)
	{
		Label label = CreateBodyLabel(definition.LabelKey);
		label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		grid.AddChild(label);

		// Button text reports the current remapping immediately after a value is accepted.
		Button binding = new()
		{
			Text = GameInputBindings.Format(GameInputBindings.GetBinding(definition.Action)),
			CustomMinimumSize = new Vector2(170, 34),
			TooltipText = "CONTROLS_REBIND_BUTTON_TOOLTIP"
		};
		GameTheme.ApplyButton(binding, false);
		binding.Pressed += () => BeginRebinding(definition);
		grid.AddChild(binding);
		// If two definitions shared an action, only the later button would stay in the map and be
		// refreshed.
		_bindingButtons[definition.Action] = binding;
	}

	private void BeginRebinding(RebindableGameControl definition)
	{
		_pendingControl = definition;
		// The dialogue is reused for every control, so its title and text are reset before each
		// popup.
		_bindingDialog.Title = GameLocalization.Text("CONTROLS_PRESS_KEY_TITLE");
		_bindingDialog.DialogText = GameLocalization.Format(
			"CONTROLS_PRESS_KEY", GameLocalization.Text(definition.LabelKey));
		_bindingDialog.PopupCentered(new Vector2I(430, 180));
	}

	private void CreateBindingDialog()
	{
		_bindingDialog = new RailConfirmationDialog
		{
			Title = "CONTROLS_PRESS_KEY_TITLE",
			DialogText = "CONTROLS_PRESS_KEY"
		};
		AddChild(_bindingDialog);
		_bindingDialog.GetOkButton().Visible = false;
		// Clearing the pending control makes later input in the closed dialogue a no-op.
		_bindingDialog.Canceled += () => _pendingControl = null;
		// WindowInput receives key presses and releases. Accepting only presses prevents repeated events.
		_bindingDialog.WindowInput += OnBindingDialogInput;
	}

	private void OnBindingDialogInput(InputEvent inputEvent)
	{
		// Releases and held-key echoes return here, so each physical press is handled once.
		if (_pendingControl is null || inputEvent is not InputEventKey { Pressed: true, Echo: false } keyEvent)
			return;

		GameKeyBinding configuredBinding = GameInputBindings.FromInput(keyEvent);
		// Escape aborts without changing any binding and closes the dialogue.
		if (configuredBinding.Key == Key.Escape)
		{
			_pendingControl = null;
			_bindingDialog.Hide();
			_bindingDialog.SetInputAsHandled();
			return;
		}

		// Wait for the non-modifier key: Shift+F is one listener, not a modifier listener followed by F.
		if (GameInputBindings.IsModifierKey(configuredBinding.Key))
			return;

		// On failure the binding is left unchanged, and the status label names the key and the
		// control that already uses it.
		if (!GameInputBindings.TrySetBinding(_pendingControl.Action, configuredBinding, out RebindableGameControl conflictingControl))
		{
			_statusLabel.Text = GameLocalization.Format("CONTROLS_KEY_IN_USE",
				GameInputBindings.Format(configuredBinding),
				GameLocalization.Text(conflictingControl.LabelKey));
			_pendingControl = null;
			_bindingDialog.Hide();
			_bindingDialog.SetInputAsHandled();
			return;
		}

		_pendingControl = null;
		_bindingDialog.Hide();
		// Marking the event handled stops the accepted key from also acting elsewhere.
		_bindingDialog.SetInputAsHandled();
		RefreshBindingLabels();
	}

	internal void RefreshBindingLabels()
	{
		foreach (KeyValuePair<string, Button> pair in _bindingButtons)
		{
			// Skips buttons that have already been freed but are still in the map.
			if (GodotObject.IsInstanceValid(pair.Value))
				pair.Value.Text = GameInputBindings.Format(GameInputBindings.GetBinding(pair.Key));
		}
	}

	/// <summary>
	/// Returns null when no button exists for the action or it has been freed.
	/// </summary>
	internal string GetDisplayedBinding(string action) =>
		_bindingButtons.TryGetValue(action, out Button button) && GodotObject.IsInstanceValid(button)
			? button.Text
			: null;

	private static void AddHeading(VBoxContainer content, string textKey)
	{
		Label heading = CreateBodyLabel(textKey);
		GameTheme.ApplyLabel(heading, false, 16);
		heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
		content.AddChild(heading);
	}

	private static Label CreateBodyLabel(string text)
	{
		// Text is set as given; callers here pass localisation keys directly.
		Label label = new()
		{
			Text = text,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		GameTheme.ApplyLabel(label, true, 13);
		return label;
	}

	private static Label CreateReferenceLabel(string textKey)
	{
		Label label = CreateBodyLabel(textKey);
		label.AddThemeColorOverride("font_color", GameTheme.Text);
		label.AddThemeConstantOverride("line_spacing", 4);
		return label;
	}
}
