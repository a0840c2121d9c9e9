/*
 * Builds a settings window whose whole node tree is created once by EnsureBuilt, which every
 * public entry point calls first, so values can be pushed in any order and before the window is
 * shown. Open and OpenDisplaySettings pick the variant by hiding either the game page or the
 * credits page and choosing the starting tab. The Set methods use the widgets' no-signal setters
 * or plain selection, so pushed values never echo back as change events. Only player edits reach
 * the public events, and actions that end or leave a game first pass through a confirmation
 * dialog. Most visible texts are set as translation keys.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Localization;
using ValteBex.Rendering;

namespace ValteBex.UI;

/// <summary>
/// The settings window shared by the main menu and the running game. Main owns every setting:
/// the panel only shows the values Main pushes through the Set methods (without raising events)
/// and reports the player's changes through its events, which Main applies and persists.
/// </summary>
public partial class GameSettingsPanel : Window
{
	/// <summary>
	/// Size the window asks for when it pops up. MinimumPanelSize is the floor it may shrink to on
	/// a small screen; both are also set as the window's own size limits in EnsureBuilt.
	/// </summary>
	private static readonly Vector2I PreferredSize = new(880, 700);
	private static readonly Vector2I MinimumPanelSize = new(660, 500);

	/// <summary>
	/// Common desktop sizes; a size outside this list is shown as an extra custom entry.
	/// </summary>
	private static readonly Vector2I[] WindowSizePresets =
	[
		new(1280, 720),
		new(1366, 768),
		new(1600, 900),
		new(1920, 1080),
		new(2560, 1440),
		new(3840, 2160)
	];

	/// <summary>
	/// The same steps MainWindowPreferences.GetRecommendedUiScale picks from, inside the 0.90 to
	/// 1.75 band Main clamps to.
	/// </summary>
	private static readonly float[] UiScaleSteps = [0.9f, 1f, 1.15f, 1.3f, 1.5f, 1.75f];

	/// <summary>
	/// Set at the start of EnsureBuilt; the query properties report false until it is set, because
	/// the tab fields are still unassigned before then.
	/// </summary>
	private bool _built;
	/// <summary>
	/// Null in the main-menu variant, which makes RefreshView do nothing.
	/// </summary>
	private GameState? _state;
	private TabContainer _tabs = null!;
	/// <summary>
	/// Tab indices are taken as the tab count just before the page is added, so each one is the
	/// index of its own page in _tabs.
	/// </summary>
	private int _gameTab;
	private int _displayTab;
	private int _creditsTab;

	private Label _gameSummary = null!;
	private Button _saveButton = null!;
	private Button _loadButton = null!;
	private Button _returnToMenuButton = null!;
	private Button _retireButton = null!;
	private Label _saveReason = null!;
	private Label _retireReason = null!;

	private OptionButton _windowMode = null!;
	private OptionButton _windowSize = null!;
	private Button _windowSizeApply = null!;
	private OptionButton _uiScale = null!;
	private Label _displayStatus = null!;
	private HSlider _depthOfField = null!;
	private Label _depthOfFieldValue = null!;
	private HSlider _rollingLandscape = null!;
	private Label _rollingLandscapeValue = null!;
	private OptionButton _mapSurroundings = null!;

	private HSlider _musicVolume = null!;
	private Label _musicVolumeValue = null!;
	private HSlider _soundEffectsVolume = null!;
	private Label _soundEffectsVolumeValue = null!;
	private OptionButton _trainBellScope = null!;

	private OptionButton _language = null!;
	private OptionButton _currency = null!;
	/// <summary>
	/// Kept apart from the option button because RebuildCurrencyItems clears the list and must find
	/// this symbol again to reselect it after a language change.
	/// </summary>
	private string _currencySymbol = GameLocalization.DefaultCurrencySymbol;

	private CheckBox _auctionResultNotifications = null!;
	private CheckBox _autosaveEnabled = null!;
	private SpinBox _autosaveInterval = null!;

	private ControlsSettingsTab _controlsTab = null!;

	/// <summary>
	/// The size shown as selected and sent again when the custom entry is applied; together with
	/// _windowSizeCustom it decides whether RebuildWindowSizeItems appends an extra entry.
	/// </summary>
	private Vector2I _windowSizeValue = MainWindowPreferences.DefaultSize;
	private bool _windowSizeCustom;

	public event Action? ReturnToMenuRequested;
	public event Action? SaveRequested;
	public event Action? LoadRequested;
	public event Action? RetireRequested;
	public event Action<Vector2I>? WindowSizeApplyRequested;
	public event Action<float>? UiScaleApplyRequested;
	public event Action<MainWindowMode>? WindowModeApplyRequested;
	public event Action<float>? DepthOfFieldChanged;
	public event Action<float>? RollingLandscapeChanged;
	public event Action<MapSurroundingsMode>? MapSurroundingsChanged;
	public event Action<float>? MusicVolumeChanged;
	public event Action<float>? SoundEffectsVolumeChanged;
	public event Action<TrainBellScope>? TrainBellScopeChanged;
	public event Action<string>? LanguageChanged;
	public event Action<string>? CurrencySymbolChanged;
	public event Action<bool>? AuctionResultNotificationsChanged;
	public event Action<bool, int>? AutosaveChanged;

	/// <summary>
	/// The credits page belongs to the main-menu variant; Open with a game hides it.
	/// </summary>
	public bool CreditsSectionVisible => _built && !_tabs.IsTabHidden(_creditsTab);

	/// <summary>
	/// The controls page holds a keyboard-and-mouse page and a separate controller page.
	/// </summary>
	public bool HasKeyboardAndControllerControlPages => _built && _controlsTab.GetTabCount() == 2;

	public override void _Ready()
	{
		// Does nothing when a Set or Open call has already built the tree.
		EnsureBuilt();
	}

	/// <summary>
	/// In-game variant: the game page (save, load, return to menu, retire) is shown and the credits
	/// are hidden.
	/// </summary>
	public void Open(GameState state)
	{
		// Build before touching _tabs, because the tab indices and _displayStatus only exist
		// afterwards.
		EnsureBuilt();
		_state = state;
		_tabs.SetTabHidden(_gameTab, false);
		_tabs.SetTabHidden(_creditsTab, true);
		_tabs.CurrentTab = _gameTab;
		// Clears any result message left from an earlier visit to the display page.
		_displayStatus.Text = "";
		ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
		// Runs after the popup so that Visible is already true; RefreshView returns early while
		// the window is hidden.
		RefreshView();
	}

	/// <summary>
	/// Main-menu variant: no game is attached, so the game page is hidden, the credits are shown,
	/// and the panel opens on the display page.
	/// </summary>
	public void OpenDisplaySettings()
	{
		EnsureBuilt();
		_state = null;
		_tabs.SetTabHidden(_gameTab, true);
		_tabs.SetTabHidden(_creditsTab, false);
		_tabs.CurrentTab = _displayTab;
		_displayStatus.Text = "";
		ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
	}

	/// <summary>
	/// Called on every game refresh; only the game summary depends on the state, and only while
	/// the in-game variant is open.
	/// </summary>
	public void RefreshView()
	{
		// All three checks are needed: the label is unassigned before the build, hidden windows
		// skip the work, and the main-menu variant has no state to summarise.
		if (!_built || !Visible || _state is null)
			return;
		_gameSummary.Text = GameLocalization.Format("SETTINGS_GAME_SUMMARY", _state.ScenarioName, _state.CurrentYear);
	}

	/// <summary>
	/// The reason is shown both as a tooltip and as a label under the buttons, and only while
	/// saving is blocked. A blank reason keeps the label hidden. Loading depends only on whether
	/// saves exist.
	/// </summary>
	public void SetSaveAvailability(bool canSave, bool hasSaves, string reason = "")
	{
		EnsureBuilt();
		_saveButton.Disabled = !canSave;
		_saveButton.TooltipText = canSave ? "" : reason;
		_saveReason.Text = canSave ? "" : reason;
		_saveReason.Visible = !canSave && !string.IsNullOrWhiteSpace(reason);
		_loadButton.Disabled = !hasSaves;
	}

	/// <summary>
	/// Follows the same pattern as SetSaveAvailability: the reason shows only while retiring is
	/// blocked and the reason is not blank.
	/// </summary>
	public void SetRetireAvailability(bool canRetire, string reason)
	{
		EnsureBuilt();
		_retireButton.Disabled = !canRetire;
		_retireButton.TooltipText = canRetire ? "" : reason;
		_retireReason.Text = canRetire ? "" : reason;
		_retireReason.Visible = !canRetire && !string.IsNullOrWhiteSpace(reason);
	}

	/// <summary>
	/// Stores the value and rebuilds the list, because the custom entry and its text depend on both
	/// arguments.
	/// </summary>
	public void SetWindowSize(Vector2I size, bool custom)
	{
		EnsureBuilt();
		_windowSizeValue = size;
		_windowSizeCustom = custom;
		RebuildWindowSizeItems();
	}

	/// <summary>
	/// Locks the selector and its Apply button together, so a size can be neither picked nor sent.
	/// </summary>
	public void SetWindowSizeLocked(bool locked)
	{
		EnsureBuilt();
		_windowSize.Disabled = locked;
		_windowSizeApply.Disabled = locked;
	}

	/// <summary>
	/// Selects the nearest listed step, so a scale stored by an older build still shows a choice.
	/// </summary>
	public void SetUiScale(float scale)
	{
		EnsureBuilt();
		// Linear search for the closest step. For example, 1.2 is 0.05 from 1.15 and 0.1 from 1.3,
		// so index 2 is selected. The strict comparison keeps the lower step on an exact tie.
		int nearest = 0;
		for (int index = 1; index < UiScaleSteps.Length; index++)
		{
			if (Math.Abs(UiScaleSteps[index] - scale) < Math.Abs(UiScaleSteps[nearest] - scale))
				nearest = index;
		}
		_uiScale.Select(nearest);
	}

	public void SetWindowMode(MainWindowMode mode)
	{
		EnsureBuilt();
		SelectById(_windowMode, (int)mode);
	}

	public void SetDepthOfFieldStrength(float strength)
	{
		EnsureBuilt();
		// SetValueNoSignal skips the ValueChanged handler, which would both update the label and
		// raise DepthOfFieldChanged, so the label is updated here by hand. The clamp matches the
		// slider's 0 to 1 range.
		_depthOfField.SetValueNoSignal(Mathf.Clamp(strength, 0f, 1f));
		_depthOfFieldValue.Text = FormatPercent(_depthOfField.Value);
	}

	public void SetRollingLandscape(float strength)
	{
		EnsureBuilt();
		// Same pattern as depth of field: the value is set silently, then its label is refreshed.
		_rollingLandscape.SetValueNoSignal(Mathf.Clamp(strength, 0f, 1f));
		_rollingLandscapeValue.Text = FormatPercent(_rollingLandscape.Value);
	}

	public void SetMapSurroundingsMode(MapSurroundingsMode mode)
	{
		EnsureBuilt();
		SelectById(_mapSurroundings, (int)mode);
	}

	public void SetMusicVolume(float volume)
	{
		EnsureBuilt();
		// Pushed volumes are clamped to the slider range and shown as a percentage without raising
		// MusicVolumeChanged.
		_musicVolume.SetValueNoSignal(Mathf.Clamp(volume, 0f, 1f));
		_musicVolumeValue.Text = FormatPercent(_musicVolume.Value);
	}

	public void SetSoundEffectsVolume(float volume)
	{
		EnsureBuilt();
		_soundEffectsVolume.SetValueNoSignal(Mathf.Clamp(volume, 0f, 1f));
		_soundEffectsVolumeValue.Text = FormatPercent(_soundEffectsVolume.Value);
	}

	public void SetTrainBellScope(TrainBellScope scope)
	{
		EnsureBuilt();
		SelectById(_trainBellScope, (int)scope);
	}

	/// <summary>
	/// Also refreshes the texts the panel formats itself, since those do not follow the locale on
	/// their own the way plain key texts do.
	/// </summary>
	public void SetLanguage(string languageCode)
	{
		EnsureBuilt();
		// Looks the code up case-insensitively. When nothing matches, FirstOrDefault returns the
		// default tuple, whose position is 0, so the first language is selected.
		int index = GameLocalization.Languages
			.Select((option, position) => (option, position))
			.FirstOrDefault(pair => string.Equals(pair.option.Code, languageCode, StringComparison.OrdinalIgnoreCase))
			.position;
		_language.Select(index);
		// The currency names and the custom size entry are built with explicit Text and Format
		// calls, so they are rebuilt here in the new language.
		RebuildCurrencyItems();
		RebuildWindowSizeItems();
		_controlsTab.RefreshLocalisation();
		RefreshView();
	}

	public void SetCurrencySymbol(string symbol)
	{
		EnsureBuilt();
		_currencySymbol = symbol;
		RebuildCurrencyItems();
	}

	public void SetAuctionResultNotificationsEnabled(bool enabled)
	{
		EnsureBuilt();
		_auctionResultNotifications.SetPressedNoSignal(enabled);
	}

	public void SetAutosavePreference(AutosavePreference preference)
	{
		EnsureBuilt();
		_autosaveEnabled.SetPressedNoSignal(preference.Enabled);
		_autosaveInterval.SetValueNoSignal(preference.IntervalMonths);
		_autosaveInterval.Editable = preference.Enabled;
	}

	public void ShowWindowSizeResult(Vector2I requestedSize, Vector2I actualSize)
	{
		EnsureBuilt();
		// When the platform gave a different size than requested, for example 2560 × 1440 for a
		// 3840 × 2160 request, the adjusted message is shown in the danger colour. An exact match
		// uses the muted colour.
		SetDisplayStatus(requestedSize == actualSize
			? GameLocalization.Format("SETTINGS_WINDOW_SIZE_APPLIED", actualSize.X, actualSize.Y)
			: GameLocalization.Format("SETTINGS_WINDOW_SIZE_ADJUSTED", requestedSize.X, requestedSize.Y, actualSize.X, actualSize.Y),
			requestedSize != actualSize);
	}

	public void ShowUiScaleResult(float scale)
	{
		EnsureBuilt();
		// The scale is shown as a percentage, so 1.15 reads "115%", and is never marked as a
		// warning.
		SetDisplayStatus(GameLocalization.Format("SETTINGS_UI_SCALE_APPLIED", FormatPercent(scale)), false);
	}

	/// <summary>
	/// Builds the node tree once; every public entry point calls this, so Main may push values
	/// before the window has entered the tree.
	/// </summary>
	private void EnsureBuilt()
	{
		if (_built)
			return;
		// Set before any child is created, so a call made during the build returns at once instead
		// of building a second tree.
		_built = true;
		Title = "SETTINGS_TITLE";
		Size = PreferredSize;
		MinSize = MinimumPanelSize;
		Exclusive = false;
		// Stays hidden until Open or OpenDisplaySettings pops it up.
		Visible = false;
		// Closing only hides the window, so the built tree and its pushed values survive until the
		// next open.
		CloseRequested += Hide;

		var panel = new PanelContainer();
		panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Surface, GameTheme.Border, 4, 1));
		AddChild(panel);

		var margin = new MarginContainer();
		margin.AddThemeConstantOverride("margin_left", 20);
		margin.AddThemeConstantOverride("margin_top", 16);
		margin.AddThemeConstantOverride("margin_right", 20);
		margin.AddThemeConstantOverride("margin_bottom", 16);
		panel.AddChild(margin);

		var body = new VBoxContainer();
		body.AddThemeConstantOverride("separation", 10);
		margin.AddChild(body);

		var heading = new Label { Text = "SETTINGS_TITLE" };
		GameTheme.ApplyLabel(heading, fontSize: 25);
		heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
		body.AddChild(heading);

		_tabs = new TabContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill
		};
		body.AddChild(_tabs);

		// Pages are added in this order, and _gameTab, _displayTab and _creditsTab capture their
		// positions as they are added.
		_gameTab = _tabs.GetTabCount();
		BuildGamePage(AddPage("SETTINGS_TAB_GAME"));
		_displayTab = _tabs.GetTabCount();
		BuildDisplayPage(AddPage("SETTINGS_TAB_DISPLAY"));
		BuildAudioPage(AddPage("SETTINGS_TAB_AUDIO"));
		BuildLanguagePage(AddPage("SETTINGS_TAB_LANGUAGE"));
		BuildGameplayPage(AddPage("SETTINGS_TAB_GAMEPLAY"));

		// The controls page is its own control rather than an AddPage scroll page, so it is added
		// directly and titled through the last tab index.
		_controlsTab = new ControlsSettingsTab { Name = "Controls" };
		_tabs.AddChild(_controlsTab);
		_tabs.SetTabTitle(_tabs.GetTabCount() - 1, "SETTINGS_TAB_CONTROLS");
		// Initialise runs after the tab is in the container; SetLanguage later calls
		// RefreshLocalisation on the same object.
		_controlsTab.Initialise();

		_creditsTab = _tabs.GetTabCount();
		BuildCreditsPage(AddPage("SETTINGS_TAB_CREDITS"));

		// The Close button sits outside the tabs, so it is reachable from every page.
		var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
		body.AddChild(actions);
		var close = CreateButton("COMMON_CLOSE");
		close.Pressed += Hide;
		actions.AddChild(close);
	}

	private VBoxContainer AddPage(string titleKey)
	{
		// Horizontal scrolling is off, so wide content is squeezed to the page width and
		// word-wrapped labels wrap, while tall pages scroll vertically.
		var scroll = new ScrollContainer
		{
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill
		};
		_tabs.AddChild(scroll);
		// The scroll container just added is the last tab, so its index is the count minus one.
		_tabs.SetTabTitle(_tabs.GetTabCount() - 1, titleKey);

		var margin = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		margin.AddThemeConstantOverride("margin_left", 10);
		margin.AddThemeConstantOverride("margin_top", 12);
		margin.AddThemeConstantOverride("margin_right", 14);
		margin.AddThemeConstantOverride("margin_bottom", 12);
		scroll.AddChild(margin);

		var content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		content.AddThemeConstantOverride("separation", 10);
		margin.AddChild(content);
		return content;
	}

	private void BuildGamePage(VBoxContainer page)
	{
		_gameSummary = CreateBodyLabel("");
		GameTheme.ApplyLabel(_gameSummary, fontSize: 16);
		page.AddChild(_gameSummary);

		var saveRow = CreateRow(page);
		_saveButton = CreateButton("SETTINGS_SAVE_GAME");
		// The panel only raises the request. Main decides whether and how to save, and reports
		// availability back through SetSaveAvailability.
		_saveButton.Pressed += () => SaveRequested?.Invoke();
		saveRow.AddChild(_saveButton);
		_loadButton = CreateButton("SETTINGS_LOAD_GAME");
		_loadButton.Pressed += () => LoadRequested?.Invoke();
		saveRow.AddChild(_loadButton);
		_saveReason = CreateBodyLabel("");
		_saveReason.Visible = false;
		page.AddChild(_saveReason);

		AddHeading(page, "SETTINGS_LEAVE_GAME");
		var leaveRow = CreateRow(page);
		_returnToMenuButton = CreateButton("SETTINGS_RETURN_TO_MENU");
		// The event fires only from the dialog's confirm path; cancelling or closing the dialog
		// raises nothing.
		_returnToMenuButton.Pressed += () => Confirm(
			"SETTINGS_RETURN_TO_MENU_CONFIRM_TITLE",
			"SETTINGS_RETURN_TO_MENU_CONFIRM",
			"SETTINGS_RETURN_TO_MENU",
			() => ReturnToMenuRequested?.Invoke());
		leaveRow.AddChild(_returnToMenuButton);
		_retireButton = CreateButton("SETTINGS_RETIRE");
		_retireButton.AddThemeColorOverride("font_color", GameTheme.Danger);
		_retireButton.Pressed += () => Confirm(
			"SETTINGS_RETIRE_CONFIRM_TITLE",
			"SETTINGS_RETIRE_CONFIRM",
			"SETTINGS_RETIRE",
			() =>
			{
				// The settings window is hidden before the event is raised, so it is no longer
				// visible while Main handles the retirement.
				Hide();
				RetireRequested?.Invoke();
			});
		leaveRow.AddChild(_retireButton);
		_retireReason = CreateBodyLabel("");
		_retireReason.Visible = false;
		page.AddChild(_retireReason);
	}

	private void BuildDisplayPage(VBoxContainer page)
	{
		AddHeading(page, "SETTINGS_WINDOW");
		// Each grid row has three cells, added by AddGridRow: a label, the field, and a trailing
		// control, which is an Apply button here.
		var grid = CreateGrid(page, 3);

		_windowMode = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_windowMode.AddItem("SETTINGS_WINDOW_MODE_WINDOWED", (int)MainWindowMode.Windowed);
		_windowMode.AddItem("SETTINGS_WINDOW_MODE_BORDERLESS", (int)MainWindowMode.Borderless);
		_windowMode.AddItem("SETTINGS_WINDOW_MODE_FULLSCREEN", (int)MainWindowMode.Fullscreen);
		var applyMode = CreateButton("SETTINGS_APPLY");
		// Item ids were added as the enum values, so the selected id casts straight back to a
		// MainWindowMode.
		applyMode.Pressed += () => WindowModeApplyRequested?.Invoke((MainWindowMode)_windowMode.GetSelectedId());
		AddGridRow(grid, "SETTINGS_WINDOW_MODE", _windowMode, applyMode);

		_windowSize = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_windowSizeApply = CreateButton("SETTINGS_APPLY");
		_windowSizeApply.Pressed += () =>
		{
			// Selected is -1 when nothing is chosen; that case also falls through to
			// _windowSizeValue.
			int index = _windowSize.Selected;
			// The custom entry, when listed, sits after the presets and re-applies the current
			// size.
			Vector2I size = index >= 0 && index < WindowSizePresets.Length ? WindowSizePresets[index] : _windowSizeValue;
			WindowSizeApplyRequested?.Invoke(size);
		};
		AddGridRow(grid, "SETTINGS_WINDOW_SIZE", _windowSize, _windowSizeApply);
		// Fills the list now that the option button exists. Calls made before this point are
		// skipped by the null guard in RebuildWindowSizeItems.
		RebuildWindowSizeItems();

		_uiScale = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		foreach (float step in UiScaleSteps)
			_uiScale.AddItem(FormatPercent(step));
		var applyScale = CreateButton("SETTINGS_APPLY");
		// Max guards against Selected being -1, which would otherwise index outside the array.
		applyScale.Pressed += () => UiScaleApplyRequested?.Invoke(UiScaleSteps[Math.Max(0, _uiScale.Selected)]);
		AddGridRow(grid, "SETTINGS_UI_SCALE", _uiScale, applyScale);

		_displayStatus = CreateBodyLabel("");
		page.AddChild(_displayStatus);
		page.AddChild(CreateBodyLabel("SETTINGS_DISPLAY_CONFIRM_NOTE"));

		AddHeading(page, "SETTINGS_MAP");
		var mapGrid = CreateGrid(page, 3);
		_depthOfField = CreateSlider();
		_depthOfFieldValue = CreateValueLabel();
		// Only player drags reach this handler, because SetDepthOfFieldStrength changes the value
		// silently.
		_depthOfField.ValueChanged += value =>
		{
			_depthOfFieldValue.Text = FormatPercent(value);
			DepthOfFieldChanged?.Invoke((float)value);
		};
		AddGridRow(mapGrid, "SETTINGS_DEPTH_OF_FIELD", _depthOfField, _depthOfFieldValue);

		_rollingLandscape = CreateSlider();
		_rollingLandscapeValue = CreateValueLabel();
		_rollingLandscape.ValueChanged += value =>
		{
			_rollingLandscapeValue.Text = FormatPercent(value);
			RollingLandscapeChanged?.Invoke((float)value);
		};
		AddGridRow(mapGrid, "SETTINGS_ROLLING_LANDSCAPE", _rollingLandscape, _rollingLandscapeValue);

		// Default and Simple are never shown or stored (Main turns both into the wooden table), so
		// only the surroundings the world view draws are offered.
		_mapSurroundings = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_mapSurroundings.AddItem("SETTINGS_MAP_SURROUNDINGS_WOODEN_TABLE", (int)MapSurroundingsMode.WoodenTable);
		_mapSurroundings.AddItem("SETTINGS_MAP_SURROUNDINGS_EXTENDED_LANDSCAPE", (int)MapSurroundingsMode.ExtendedLandscape);
		// The event carries the item id, not the position, so it stays correct if the item order
		// changes.
		_mapSurroundings.ItemSelected += index =>
			MapSurroundingsChanged?.Invoke((MapSurroundingsMode)_mapSurroundings.GetItemId((int)index));
		// An empty Control fills the third grid column, keeping later rows aligned.
		AddGridRow(mapGrid, "SETTINGS_MAP_SURROUNDINGS", _mapSurroundings, new Control());
	}

	private void BuildAudioPage(VBoxContainer page)
	{
		AddHeading(page, "SETTINGS_VOLUME");
		var grid = CreateGrid(page, 3);
		_musicVolume = CreateSlider();
		_musicVolumeValue = CreateValueLabel();
		_musicVolume.ValueChanged += value =>
		{
			_musicVolumeValue.Text = FormatPercent(value);
			MusicVolumeChanged?.Invoke((float)value);
		};
		AddGridRow(grid, "SETTINGS_MUSIC_VOLUME", _musicVolume, _musicVolumeValue);

		_soundEffectsVolume = CreateSlider();
		_soundEffectsVolumeValue = CreateValueLabel();
		_soundEffectsVolume.ValueChanged += value =>
		{
			_soundEffectsVolumeValue.Text = FormatPercent(value);
			SoundEffectsVolumeChanged?.Invoke((float)value);
		};
		AddGridRow(grid, "SETTINGS_SOUND_EFFECTS_VOLUME", _soundEffectsVolume, _soundEffectsVolumeValue);

		AddHeading(page, "SETTINGS_TRAIN_BELLS");
		var bellGrid = CreateGrid(page, 3);
		_trainBellScope = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_trainBellScope.AddItem("SETTINGS_TRAIN_BELLS_LOCAL_PLAYER", (int)TrainBellScope.LocalPlayerOnly);
		_trainBellScope.AddItem("SETTINGS_TRAIN_BELLS_ALL_TRAINS", (int)TrainBellScope.AllTrains);
		_trainBellScope.ItemSelected += index =>
			TrainBellScopeChanged?.Invoke((TrainBellScope)_trainBellScope.GetItemId((int)index));
		// An empty Control fills the third column, as the grid needs three cells per row.
		AddGridRow(bellGrid, "SETTINGS_TRAIN_BELL_SCOPE", _trainBellScope, new Control());
	}

	private void BuildLanguagePage(VBoxContainer page)
	{
		AddHeading(page, "SETTINGS_LANGUAGE_AND_CURRENCY");
		var grid = CreateGrid(page, 3);
		_language = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		// Items are added in Languages order, which is why the selected index maps straight back
		// into that list.
		foreach (LanguageOption option in GameLocalization.Languages)
			_language.AddItem(option.NameKey);
		_language.ItemSelected += index => LanguageChanged?.Invoke(GameLocalization.Languages[(int)index].Code);
		AddGridRow(grid, "SETTINGS_LANGUAGE", _language, new Control());

		_currency = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		// Assumes RebuildCurrencyItems lists the symbols in CurrencySymbols order, which it does,
		// so the index maps back to the symbol.
		_currency.ItemSelected += index => CurrencySymbolChanged?.Invoke(GameLocalization.CurrencySymbols[(int)index].Symbol);
		AddGridRow(grid, "SETTINGS_CURRENCY", _currency, new Control());
		// First fill, made after _currency exists so the null guard lets it through.
		RebuildCurrencyItems();
	}

	private void BuildGameplayPage(VBoxContainer page)
	{
		AddHeading(page, "SETTINGS_NOTIFICATIONS");
		_auctionResultNotifications = new CheckBox { Text = "SETTINGS_AUCTION_RESULT_POPUPS" };
		_auctionResultNotifications.AddThemeColorOverride("font_color", GameTheme.Text);
		_auctionResultNotifications.Toggled += enabled => AuctionResultNotificationsChanged?.Invoke(enabled);
		page.AddChild(_auctionResultNotifications);

		AddHeading(page, "SETTINGS_AUTOSAVE");
		_autosaveEnabled = new CheckBox { Text = "SETTINGS_AUTOSAVE_ENABLED" };
		_autosaveEnabled.AddThemeColorOverride("font_color", GameTheme.Text);
		page.AddChild(_autosaveEnabled);
		var grid = CreateGrid(page, 3);
		// The bounds and the starting value come from MainWindowPreferences, so the spin box
		// allows only the interval range those constants define.
		_autosaveInterval = new SpinBox
		{
			MinValue = MainWindowPreferences.MinimumAutosaveIntervalMonths,
			MaxValue = MainWindowPreferences.MaximumAutosaveIntervalMonths,
			Step = 1,
			Value = MainWindowPreferences.DefaultAutosaveIntervalMonths,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		AddGridRow(grid, "SETTINGS_AUTOSAVE_INTERVAL_MONTHS", _autosaveInterval, new Control());
		// Both controls report the pair together, so Main always receives the full preference.
		_autosaveEnabled.Toggled += enabled =>
		{
			// The interval can only be edited while autosave is on; SetAutosavePreference keeps
			// the same rule for pushed values.
			_autosaveInterval.Editable = enabled;
			AutosaveChanged?.Invoke(enabled, (int)_autosaveInterval.Value);
		};
		// The enabled flag is read from the check box, so an interval change reports the full
		// preference.
		_autosaveInterval.ValueChanged += value => AutosaveChanged?.Invoke(_autosaveEnabled.ButtonPressed, (int)value);
		page.AddChild(CreateBodyLabel("SETTINGS_AUTOSAVE_NOTE"));
	}

	/// <summary>
	/// A build without the embedded credits roster still opens the settings; the page then only
	/// says so.
	/// </summary>
	private void BuildCreditsPage(VBoxContainer page)
	{
		// Only these two exception types are caught and turned into a warning; any other exception
		// from Load is not caught here. A null result is treated the same as a failed load.
		GameCredits? credits = null;
		try
		{
			credits = GameCredits.Load();
		}
		catch (Exception exception) when (exception is InvalidOperationException or System.Text.Json.JsonException)
		{
			GD.PushWarning("Could not load the credits: " + exception.Message);
		}

		if (credits is null)
		{
			// With no roster, the page shows only an unavailable notice and no headings.
			page.AddChild(CreateBodyLabel("SETTINGS_CREDITS_UNAVAILABLE"));
			return;
		}

		AddHeading(page, "SETTINGS_CREDITS_SCENARIO_DESIGNERS");
		page.AddChild(CreateNameList(credits.ScenarioDesigners));
		AddHeading(page, "SETTINGS_CREDITS_PLAYTESTERS");
		page.AddChild(CreateNameList(credits.Playtesters));
	}

	private void RebuildWindowSizeItems()
	{
		// Returns while the window-size selector does not exist yet.
		if (_windowSize is null)
			return;
		// Clears and refills the list on every call, so the preset texts and the custom entry
		// always match the current value and language.
		_windowSize.Clear();
		foreach (Vector2I preset in WindowSizePresets)
			_windowSize.AddItem($"{preset.X} × {preset.Y}");
		// IndexOf compares the vectors by value. 1920 × 1080 gives index 3, while 1700 × 950 gives
		// -1 and receives its own entry.
		int index = Array.IndexOf(WindowSizePresets, _windowSizeValue);
		// A size that is not a preset, or one the player dragged to, gets its own entry at the end.
		if (index < 0 || _windowSizeCustom)
		{
			// Also appended when the size matches a preset but _windowSizeCustom is set, so a size
			// the player dragged to is shown as custom even if it equals 1920 × 1080. That entry
			// sits at index 6, after the six presets.
			_windowSize.AddItem(GameLocalization.Format("SETTINGS_WINDOW_SIZE_CUSTOM", _windowSizeValue.X, _windowSizeValue.Y));
			index = _windowSize.ItemCount - 1;
		}
		_windowSize.Select(index);
	}

	private void RebuildCurrencyItems()
	{
		if (_currency is null)
			return;
		// Item texts mix the symbol with the translated name from an explicit Text call, so they
		// must be rebuilt after a language change.
		_currency.Clear();
		foreach (CurrencySymbolOption option in GameLocalization.CurrencySymbols)
			_currency.AddItem($"{option.Symbol}  {GameLocalization.Text(option.NameKey)}");
		// A symbol not in the list falls back to position 0 through the default tuple, selecting
		// the first currency.
		int index = GameLocalization.CurrencySymbols
			.Select((option, position) => (option, position))
			.FirstOrDefault(pair => pair.option.Symbol == _currencySymbol)
			.position;
		_currency.Select(index);
	}

	private void SetDisplayStatus(string text, bool warning)
	{
		_displayStatus.Text = text;
		// A colour override is set on every call, so a later success message replaces an earlier
		// warning's danger colour.
		_displayStatus.AddThemeColorOverride("font_color", warning ? GameTheme.Danger : GameTheme.MutedText);
	}

	/// <summary>
	/// An id that is not listed selects the first item rather than leaving the button blank.
	/// </summary>
	private static void SelectById(OptionButton option, int id)
	{
		// GetItemIndex returns -1 for an id that is not listed, which is mapped to the first item.
		int index = option.GetItemIndex(id);
		option.Select(index >= 0 ? index : 0);
	}

	private void Confirm(string titleKey, string messageKey, string actionKey, Action confirmed)
	{
		// Each press creates a new dialog, with keys for its texts and a Back button for
		// cancelling.
		var dialog = new RailConfirmationDialog
		{
			Title = titleKey,
			DialogText = messageKey,
			OkButtonText = actionKey,
			CancelButtonText = "COMMON_BACK",
			MinSize = new Vector2I(500, 220),
			Exclusive = false
		};
		// Every way out frees the dialog, so repeated presses do not pile up hidden dialogs.
		dialog.Confirmed += () =>
		{
			// The dialog is queued for freeing before the callback runs, so a callback that hides
			// the panel leaves no dialog behind.
			dialog.QueueFree();
			confirmed();
		};
		dialog.Canceled += dialog.QueueFree;
		dialog.CloseRequested += dialog.QueueFree;
		// The dialog is added as a child of this window, so it is freed along with the panel if
		// the panel is freed first.
		AddChild(dialog);
		dialog.PopupCentered();
	}

	/// <summary>
	/// Rounds to a whole percentage: 0.35 gives "35%", and a UI scale of 1.15 gives "115%".
	/// </summary>
	private static string FormatPercent(double value) => $"{Math.Round(value * 100):0}%";

	/// <summary>
	/// A step of 0.05 over the range 0 to 1 gives 21 positions, and each slider value is reported
	/// as a float.
	/// </summary>
	private static HSlider CreateSlider() => new()
	{
		MinValue = 0,
		MaxValue = 1,
		Step = 0.05,
		SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
		SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
		CustomMinimumSize = new Vector2(240, 24)
	};

	private static Label CreateValueLabel()
	{
		var label = new Label
		{
			CustomMinimumSize = new Vector2(64, 0),
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center
		};
		GameTheme.ApplyLabel(label, muted: true, fontSize: 13);
		return label;
	}

	private static GridContainer CreateGrid(VBoxContainer page, int columns)
	{
		var grid = new GridContainer { Columns = columns, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		grid.AddThemeConstantOverride("h_separation", 12);
		grid.AddThemeConstantOverride("v_separation", 8);
		page.AddChild(grid);
		return grid;
	}

	private static void AddGridRow(GridContainer grid, string labelKey, Control field, Control trailing)
	{
		var label = CreateBodyLabel(labelKey);
		// A minimum width of 220 gives the label column a common width, so fields line up even
		// when label texts differ in length.
		label.SizeFlagsHorizontal = Control.SizeFlags.Fill;
		label.CustomMinimumSize = new Vector2(220, 0);
		label.VerticalAlignment = VerticalAlignment.Center;
		grid.AddChild(label);
		grid.AddChild(field);
		grid.AddChild(trailing);
	}

	private static HBoxContainer CreateRow(VBoxContainer page)
	{
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 10);
		page.AddChild(row);
		return row;
	}

	private static Button CreateButton(string textKey)
	{
		// Buttons share a minimum size of 150 × 34, so short keys such as Apply do not make small
		// targets.
		var button = new Button { Text = textKey, CustomMinimumSize = new Vector2(150, 34) };
		GameTheme.ApplyButton(button);
		return button;
	}

	private static void AddHeading(VBoxContainer page, string textKey)
	{
		var heading = new Label { Text = textKey };
		GameTheme.ApplyLabel(heading, fontSize: 16);
		heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
		page.AddChild(heading);
	}

	private static Label CreateBodyLabel(string text)
	{
		var label = new Label
		{
			Text = text,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		GameTheme.ApplyLabel(label, muted: true, fontSize: 13);
		return label;
	}

	private static Label CreateNameList(IReadOnlyList<string> names)
	{
		// Names are joined with commas into one wrapping label; an empty list gives an empty label
		// under its heading.
		var label = CreateBodyLabel(string.Join(", ", names));
		// Names are shown as written, never looked up as translation keys.
		label.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
		label.AddThemeColorOverride("font_color", GameTheme.Text);
		return label;
	}
}
