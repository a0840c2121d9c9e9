/*
 * Drives the sandbox half of the start screen and the player-profile controls of Main. The sandbox
 * world comes either from a generator (source item 0), built from the seed input, the town-name
 * style and optional custom map settings, or from a saved map file (source item 1), which is
 * loaded at once to draw a preview and fill the summary labels. The sandbox panel's mirrored
 * controls are copied from the start-screen inputs without raising signals. Profile actions change
 * _scoreHistory, then call SaveScoreHistory and rebuild the lists that depend on the active
 * profile. Each dialog is a Window added under Main and released with QueueFree on its cancel,
 * close-request and success paths.
 */
using Godot;
using ValteBex.Localization;
using ValteBex.Scores;
using ValteBex.World;
using System;
using System.Linq;
using Array = global::System.Array;
using FileAccess = Godot.FileAccess;

namespace ValteBex.UI;

public partial class Main : Control
{
    /// <summary>
    /// Switches the source back to generated before the panel opens, then seeds the panel with the
    /// current seed, truncated to int, and the current settings, which are null after the
    /// random-map button has dropped them.
    /// </summary>
    private void OpenSandboxMapConfiguration()
    {
        _startSandboxSourceSelect.Select(0);
        UpdateStartModeControls();
        _sandboxMapConfigurationPanel.ShowConfiguration(
            (int)_startRandomSeedInput.Value,
            _sandboxMapGenerationSettings);
    }

    /// <summary>
    /// Runs the same reset sequence as CreateSandboxFromRandomMap but keeps the given settings, so
    /// CreateSandboxWorldOptions later builds its options through settings.CreateOptions.
    /// </summary>
    private void ConfirmSandboxMapConfiguration(SandboxMapGenerationSettings settings)
    {
        _sandboxMapGenerationSettings = settings;
        _sandboxMapSettingsRevision++;
        _startSandboxSourceSelect.Select(0);
        _startMapPreviewKey = null;
        UpdateStartModeControls();
    }

    /// <summary>
    /// The random-map source button: the generated source is chosen and any customised map
    /// settings are dropped, so the world comes from the seed and town names alone. Bumping the
    /// revision and clearing the preview key regenerate the preview. Returns the options the
    /// sandbox world is now generated from.
    /// </summary>
    private WorldRandomGeneratorOptions CreateSandboxFromRandomMap()
    {
        _sandboxMapGenerationSettings = null;
        _sandboxMapSettingsRevision++;
        _startSandboxSourceSelect.Select(0);
        _startMapPreviewKey = null;
        UpdateStartModeControls();
        return CreateSandboxWorldOptions();
    }

    /// <summary>
    /// Rolls a fresh seed into the start-screen seed input; its change handler refreshes the
    /// details, the mirrored seed field and the preview.
    /// </summary>
    private void GenerateNewSandboxSeed()
    {
        _startRandomSeedInput.Value = WorldRandomGenerator.CreateSeed();
    }

    /// <summary>
    /// A map picked in the sandbox map list is loaded as the sandbox's saved map, which switches
    /// the source and redraws the preview. With no maps listed there is nothing to load.
    /// </summary>
    private void UpdateSandboxMapPreview()
    {
        if (_startMapPaths.Count == 0)
            return;
        LoadSandboxMap(GetSelectedMapPath());
    }

    /// <summary>
    /// Re-reads the sandbox choices that decide how the game starts, the rival count and the
    /// company auction, after a mirrored control changed them: a custom rival setup that no
    /// longer fits the count is dropped, and the setup page is refreshed.
    /// </summary>
    private void ApplyStartSelectionModes()
    {
        RefreshSandboxAiConfigurationState();
        UpdateStartModeControls();
    }

    /// <summary>
    /// Copies the start-screen values into the sandbox panel's mirrored controls without raising
    /// their change signals, so the mirrors never echo a change back.
    /// </summary>
    private void RefreshSandboxControlSync()
    {
        if (_startSandboxSeedDisplay is null)
            return;
        _startSandboxSeedDisplay.SetValueNoSignal(_startRandomSeedInput.Value);
        // OptionButton.Select does not emit item_selected, so unlike the other mirrors this one
        // needs no NoSignal variant.
        _startSandboxTownStyleDisplay.Select(_startCityNameStyleSelect.Selected);
        _startSandboxAiCountDisplay.SetValueNoSignal(_startSandboxAiCountInput.Value);
        // The mirror shows pressed only when both conditions hold; with the start toggle on but
        // EnableAuctions false, it shows unpressed.
        _startSandboxAuctionDisplay.SetPressedNoSignal(
            _sandboxAdvancedConfiguration.EnableAuctions && _startCompanyAuctionToggle.ButtonPressed);
        _startSandboxAdvisorDisplay.SetPressedNoSignal(_startAdvisorModeToggle.ButtonPressed);
        RefreshSandboxAiConfigurationState();
    }

    private void OpenSandboxMapSelection()
    {
        // The lambda pairs each path with the select item at the same index, so _startMapPaths and
        // the items of _startMapSelect must match in count and order after LoadMapChoices.
        LoadMapChoices();
        var maps = _startMapPaths.Select((path, index) => new SandboxMapChoice(
            _startMapSelect.GetItemText(index),
            path)).ToList();
        // The currently loaded path goes with the list and is null or empty until a map has been
        // loaded.
        _sandboxMapSelectionPanel.ShowMaps(maps, _sandboxLoadedMapPath, null, null);
    }

    /// <summary>
    /// Loads the world before changing any state, so if LoadWorldFromPath throws, the previous
    /// path, button text and source stay as they were and only the status label reports the
    /// message. Any exception type is caught here.
    /// </summary>
    private void LoadSandboxMap(string path)
    {
        try
        {
            var world = LoadWorldFromPath(path);
            _sandboxLoadedMapPath = path;
            _startSandboxLoadedMapButton.Text = GameContent.LoadMapName(path);
            _startSandboxLoadedMapButton.TooltipText = path;
            // Item 1 is the loaded-map source; the preview is then drawn straight from the loaded
            // world, using the configured starting year.
            _startSandboxSourceSelect.Select(1);
            _startMapPreviewKey = null;
            _startSandboxMapPreview.SetWorld(world, _sandboxAdvancedConfiguration.StartingYear);
            UpdateSandboxPreviewStats(world);
            UpdateStartModeControls();
        }
        catch (Exception exception)
        {
            _startStatusLabel.Text = GameLocalization.Format(
                "SANDBOX_LOAD_MAP_FAILED",
                exception.Message);
        }
    }

    /// <summary>
    /// When custom settings exist, they build the whole options object from the seed and name
    /// style; otherwise only Seed and CityNameStyle are set and every other option keeps its
    /// default. The cast truncates the numeric input, so 1234.0 becomes 1234.
    /// </summary>
    private WorldRandomGeneratorOptions CreateSandboxWorldOptions()
    {
        var seed = (int)_startRandomSeedInput.Value;
        return _sandboxMapGenerationSettings?.CreateOptions(seed, SelectedCityNameStyle) ??
            new WorldRandomGeneratorOptions
            {
                Seed = seed,
                CityNameStyle = SelectedCityNameStyle,
            };
    }

    private string GetSandboxLoadedMapPath()
    {
        // A null, empty or whitespace path throws a localized InvalidOperationException, so
        // starting from the loaded-map source never goes ahead with a blank path.
        if (string.IsNullOrWhiteSpace(_sandboxLoadedMapPath))
        {
            throw new InvalidOperationException(
                GameLocalization.Text("SANDBOX_LOAD_MAP_REQUIRED"));
        }

        return _sandboxLoadedMapPath;
    }

    private void UpdateSandboxPreviewStats(World.World world)
    {
        // Only the size label is checked: if it was never built or has already been freed, no
        // label is written at all, and the others are assumed to exist when it does.
        if (_startSandboxSizeValue == null ||
            !GodotObject.IsInstanceValid(_startSandboxSizeValue))
            return;

        var playableHexes = world.Hexes.Values.Where(hex => hex.IsPlayable).ToList();
        // An empty set of playable hexes sets every label to "-" and returns, before Max and Min
        // would throw on an empty sequence and terrainGroups[0] would fail.
        if (playableHexes.Count == 0)
        {
            foreach (var label in new[]
            {
                _startSandboxSizeValue,
                _startSandboxTownsValue,
                _startSandboxPortsValue,
                _startSandboxIndustriesValue,
                _startSandboxTerrainValue,
                _startSandboxBalanceValue,
            })
            {
                label.Text = "-";
            }
            return;
        }

        // Width and height are the inclusive spans of the Q and R coordinates over the playable
        // hexes: Q running from -3 to 5 gives 5 - (-3) + 1 = 9.
        var width = playableHexes.Max(hex => hex.Coordinate.Q) -
            playableHexes.Min(hex => hex.Coordinate.Q) + 1;
        var height = playableHexes.Max(hex => hex.Coordinate.R) -
            playableHexes.Min(hex => hex.Coordinate.R) + 1;
        // Groups are sorted largest first, so [0] is the most common terrain; OrderByDescending is
        // stable, so a tie keeps the order in which the terrains first appear in Hexes.Values.
        var terrainGroups = playableHexes.GroupBy(hex => hex.Terrain)
            .OrderByDescending(group => group.Count()).ToList();
        var dominantTerrain = terrainGroups[0];
        // Mixed means more than two terrain kinds and a top kind under 70%: with 100 hexes in
        // three kinds and 60 of the top kind, 60 < 70 gives mixed. With one or two kinds it is
        // never mixed, whatever the split.
        var mixedTerrain = terrainGroups.Count > 2 &&
            dominantTerrain.Count() < playableHexes.Count * 0.7f;
        _startSandboxSizeValue.Text = $"{width} × {height}";
        // Size and terrain count only playable hexes, but these counts cover every city in the
        // world.
        _startSandboxTownsValue.Text = world.Cities.Count(city =>
            city.Role == EconomicRole.City).ToString();
        _startSandboxPortsValue.Text = world.Cities.Count(city =>
            city.Role == EconomicRole.Port).ToString();
        // Every role other than City and Port counts as an industry here, so any new role lands in
        // this count.
        _startSandboxIndustriesValue.Text = world.Cities.Count(city =>
            city.Role != EconomicRole.City &&
            city.Role != EconomicRole.Port).ToString();
        _startSandboxTerrainValue.Text = mixedTerrain
            ? GameLocalization.Text("MAIN_SANDBOX_TERRAIN_MIXED")
            : dominantTerrain.Key.ToString();
        // The balance label gets the same localized text for every world; nothing from the world
        // is read for it.
        _startSandboxBalanceValue.Text = GameLocalization.Text("MAIN_SANDBOX_BALANCED");
    }

    /// <summary>
    /// Builds a standalone banner: a shadowed root panel with a brass overlay, then a margin
    /// holding a row with the scenario image on the left and a text column on the right. The labels
    /// hold translation keys as text, which Godot's automatic control translation replaces when a
    /// matching translation is loaded.
    /// </summary>
    private static Control CreateIronRoadSetupOverview()
    {
        var root = new PanelContainer { CustomMinimumSize = new Vector2(0, 132),
            SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipContents = true };
        var rootStyle = GameTheme.Panel(new Color("#0A1519", .97f),
            new Color("#8E6C2D"), 7, 2);
        rootStyle.ShadowColor = new Color(0f, 0f, 0f, .48f);
        rootStyle.ShadowSize = 10;
        rootStyle.ShadowOffset = new Vector2(0, 3);
        root.AddThemeStyleboxOverride("panel", rootStyle);
        // Added before the margin, so as the PanelContainer's first child it is drawn beneath the
        // content, and Ignore lets clicks pass through it.
        root.AddChild(new CampaignBrassTexture
        {
            BrassColour = new Color("#8D6727"), Opacity = .16f,
            DarkSurface = true, DrawRivets = true, MouseFilter = MouseFilterEnum.Ignore,
        });
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 8);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_right", 16);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        root.AddChild(margin);
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 18);
        margin.AddChild(row);

        // ClipContents, together with KeepAspectCovered below, fills the frame while keeping the
        // image's aspect and crops whatever overflows. IgnoreSize lets the rect shrink below the
        // texture's own size.
        var scenarioImageFrame = new PanelContainer
        {
            CustomMinimumSize = new Vector2(330, 116),
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ClipContents = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        scenarioImageFrame.AddThemeStyleboxOverride("panel",
            GameTheme.Panel(new Color("#070B0D"),
                new Color(GameTheme.Brass, .74f), 4, 1));
        scenarioImageFrame.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://Images/Scenarios/iron-road.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        row.AddChild(scenarioImageFrame);

        var copy = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        copy.AddThemeConstantOverride("separation", 3);
        row.AddChild(copy);
        var kicker = new Label { Text = "MAIN_MODE_IRON_ROAD_KICKER" };
        GameTheme.ApplyBodyFont(kicker, 10, true);
        kicker.AddThemeColorOverride("font_color", new Color("#B89550"));
        copy.AddChild(kicker);
        var title = new Label { Text = "MAIN_MODE_IRON_ROAD_DESCRIPTION",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill };
        GameTheme.ApplyBodyFont(title, 18, true);
        title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        copy.AddChild(title);
        var meta = new Label { Text = "MAIN_MODE_IRON_ROAD_META",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill };
        GameTheme.ApplyBodyFont(meta, 11, true);
        meta.AddThemeColorOverride("font_color", new Color("#76BFAE"));
        copy.AddChild(meta);
        return root;
    }

    /// <summary>
    /// Stacks the toggle above a wrapped description, appends the pair to options and returns the
    /// pair's container, so hiding or showing it affects the toggle and its text together.
    /// </summary>
    private static VBoxContainer AddStartOption(VBoxContainer options, CheckBox toggle,
        string descriptionText)
    {
        var container = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        container.AddThemeConstantOverride("separation", 1);
        toggle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        GameTheme.ApplyBodyFont(toggle, 13, true);
        container.AddChild(toggle);
        var description = new Label
        {
            Text = descriptionText,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        GameTheme.ApplyLabel(description, true, 11);
        description.AddThemeConstantOverride("outline_size", 2);
        container.AddChild(description);
        options.AddChild(container);
        return container;
    }

    /// <summary>
    /// Adds a label and then the field to the row; expand chooses between filling the remaining
    /// width and keeping the field at its minimum size at the start.
    /// </summary>
    private static void AddCompactStartField(HBoxContainer row, string labelText,
        Control field, bool expand = false)
    {
        var label = new Label
        {
            Text = labelText,
            VerticalAlignment = VerticalAlignment.Center,
        };
        GameTheme.ApplyLabel(label, true, 12);
        row.AddChild(label);
        field.SizeFlagsHorizontal = expand ? SizeFlags.ExpandFill : SizeFlags.ShrinkBegin;
        row.AddChild(field);
    }

    /// <summary>
    /// Falls back to "Player" when the history's active name is null, empty or whitespace, so
    /// profile lookups always get a name.
    /// </summary>
    private string ActiveProfileName => string.IsNullOrWhiteSpace(_scoreHistory.ActiveProfileName) ? "Player" : _scoreHistory.ActiveProfileName;

    /// <summary>
    /// True while the active profile still carries the default "Player" name (compared without
    /// case, as profile lookups are), so the player is asked to choose a name before starting.
    /// </summary>
    private bool IsPlaceholderProfile => string.Equals(ActiveProfileName, "Player", StringComparison.OrdinalIgnoreCase);

    private void RefreshProfileChoices()
    {
        // Guarantees at least one profile exists before the list is filled.
        if (_scoreHistory.Profiles.Count == 0)
            _scoreHistory.EnsureProfile("Player");
        _startProfileSelect.Clear();
        // The list is sorted by name with the default string comparer, so item indexes follow that
        // order and not the stored order.
        var profiles = _scoreHistory.Profiles.OrderBy(profile => profile.Name).ToList();
        foreach (var profile in profiles)
            _startProfileSelect.AddItem(profile.Name);
        // A case-insensitive match finds the active profile; if none matches, FindIndex gives -1
        // and Math.Max turns it into item 0. This only changes what the select shows, not the
        // active profile in the history.
        var activeIndex = profiles.FindIndex(profile =>
            string.Equals(profile.Name, ActiveProfileName, StringComparison.OrdinalIgnoreCase));
        _startProfileSelect.Select(Math.Max(0, activeIndex));
        RefreshProfilePortraitButton();
        // The start button can be null when this runs, and the mode controls are only updated once
        // it exists.
        if (_startButton != null)
            UpdateStartModeControls();
    }

    /// <summary>
    /// Saves the new active profile first, then rebuilds the portrait button and both scenario
    /// lists so they show that profile's data.
    /// </summary>
    private void SelectProfile(string profileName)
    {
        _scoreHistory.SetActiveProfile(profileName);
        SaveScoreHistory();
        RefreshProfilePortraitButton();
        LoadScenarioChoices();
        RebuildCampaignScenarioChoices();
        UpdateStartModeControls();
    }

    /// <summary>
    /// Skips the update when the portrait button is missing or freed. The portrait id is normalized
    /// before the catalog lookup, so the lookup receives the normalized form and not the raw stored
    /// id.
    /// </summary>
    private void RefreshProfilePortraitButton()
    {
        if (_startPortraitButton == null ||
            !GodotObject.IsInstanceValid(_startPortraitButton))
            return;

        var profile = _scoreHistory.EnsureProfile(ActiveProfileName);
        var portrait = PlayerPortraitCatalog.Get(
            PlayerPortraitCatalog.NormalizePlayerChoice(
                profile.PortraitId));
        // The icon is detached before the old texture is disposed, so the button never points at a
        // disposed texture, and the new texture is assigned after it has loaded.
        _startPortraitButton.Icon = null;
        _startCompactPortraitTexture?.Dispose();
        _startCompactPortraitTexture = portrait.LoadCompactFaceTexture(64);
        _startPortraitButton.Icon = _startCompactPortraitTexture;
        _startPortraitButton.TooltipText = GameLocalization.Format(
            "PLAYER_PORTRAIT_SELECTED_TOOLTIP",
            portrait.DisplayName);
    }

    /// <summary>
    /// Opens a modal window with a four-column grid holding each player-choice portrait, with the
    /// current one highlighted. The profile object is captured when the dialog opens, and a press
    /// writes the id onto it, saves, refreshes the button and frees the dialog.
    /// </summary>
    private void OpenPortraitSelectorDialog()
    {
        var profile = _scoreHistory.EnsureProfile(ActiveProfileName);
        var selectedPortraitId = PlayerPortraitCatalog.NormalizePlayerChoice(
            profile.PortraitId);
        var dialog = new Window
        {
            Title = GameLocalization.Format(
                "PLAYER_PORTRAIT_DIALOG_TITLE",
                profile.Name),
            Size = new Vector2I(780, 590),
            MinSize = new Vector2I(640, 510),
            Transient = true,
            Exclusive = true,
            Unresizable = false,
        };
        // The window joins the scene tree under Main before its content is built and before
        // PopupCentered.
        AddChild(dialog);

        var panelRoot = new PanelContainer();
        panelRoot.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        panelRoot.AddThemeStyleboxOverride("panel", GameTheme.Panel(
            GameTheme.Background, GameTheme.BorderStrong, 7, 1));
        dialog.AddChild(panelRoot);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 18);
        margin.AddThemeConstantOverride("margin_top", 16);
        margin.AddThemeConstantOverride("margin_right", 18);
        margin.AddThemeConstantOverride("margin_bottom", 16);
        panelRoot.AddChild(margin);
        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", DisplayConfirmationSeconds);
        margin.AddChild(content);

        var heading = new Label { Text = GameLocalization.Text("PLAYER_PORTRAIT_HEADING") };
        GameTheme.ApplyDisplayFont(heading, 24, true);
        heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        content.AddChild(heading);

        var scroll = new ScrollContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        content.AddChild(scroll);
        var grid = new GridContainer
        {
            Columns = 4,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 8);
        scroll.AddChild(grid);

        // Remembers the highlighted portrait's button, so focus can move to it once the window is
        // shown.
        Button selectedButton = null;
        foreach (var portrait in PlayerPortraitCatalog.PlayerChoices)
        {
            var selected = string.Equals(
                portrait.Id,
                selectedPortraitId,
                StringComparison.OrdinalIgnoreCase);
            var button = new Button
            {
                CustomMinimumSize = new Vector2(168, 192),
                TooltipText = portrait.DisplayName,
            };
            GameTheme.ApplyButton(button, selected);
            GameTheme.ApplyButtonPadding(button, 5, 5);
            grid.AddChild(button);
            var buttonContent = new MarginContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
            };
            buttonContent.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            buttonContent.AddThemeConstantOverride("margin_left", 6);
            buttonContent.AddThemeConstantOverride("margin_top", 6);
            buttonContent.AddThemeConstantOverride("margin_right", 6);
            buttonContent.AddThemeConstantOverride("margin_bottom", 6);
            button.AddChild(buttonContent);
            var buttonBox = new VBoxContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
            };
            buttonBox.AddThemeConstantOverride("separation", 4);
            buttonContent.AddChild(buttonBox);
            buttonBox.AddChild(new TextureRect
            {
                Texture = portrait.LoadTexture(),
                CustomMinimumSize = new Vector2(150, 154),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            });
            var name = new Label
            {
                Text = portrait.DisplayName,
                HorizontalAlignment = HorizontalAlignment.Center,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            GameTheme.ApplyLabel(name, false, 11);
            if (selected)
                name.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            // Each loop iteration captures its own portrait, so each button writes its own id.
            button.Pressed += () =>
            {
                profile.PortraitId = portrait.Id;
                SaveScoreHistory();
                RefreshProfilePortraitButton();
                dialog.QueueFree();
            };
            if (selected)
                selectedButton = button;
        }

        var cancel = new Button
        {
            Text = GameLocalization.Text("Cancel"),
            CustomMinimumSize = new Vector2(100, 34),
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
        };
        GameTheme.ApplyButton(cancel, false);
        cancel.Pressed += dialog.QueueFree;
        content.AddChild(cancel);

        // With cancel, the title-bar close and a portrait press all calling QueueFree, no path
        // leaves the window alive.
        dialog.CloseRequested += dialog.QueueFree;
        dialog.PopupCentered();
        // GrabFocus is deferred to the next idle step, after PopupCentered has shown the window.
        if (selectedButton != null)
            Callable.From(selectedButton.GrabFocus).CallDeferred();
    }

    private void OpenNewProfileDialog()
    {
        // Starts with an empty name; the entered name becomes the active profile, and
        // OpenProfileNameDialog then saves and refreshes.
        OpenProfileNameDialog("Create Profile", "", "Create", newName =>
        {
            _scoreHistory.SetActiveProfile(newName);
        });
    }

    private void OpenRenameProfileDialog()
    {
        // ActiveProfileName is read again when the confirm runs, not when the dialog opens, so the
        // rename targets whichever profile is active at that moment.
        OpenProfileNameDialog("Rename Profile", ActiveProfileName, "Rename", newName =>
        {
            _scoreHistory.RenameProfile(ActiveProfileName, newName);
        });
    }

    /// <summary>
    /// Asks before deleting the active profile, because its scores and scenario progress go with
    /// it. Deleting the last profile leaves a fresh "Player" profile, which then asks for a name.
    /// </summary>
    private void OpenDeleteProfileDialog()
    {
        // The name is read now, so the dialog deletes the profile it names even if the selection
        // changes while it is open.
        string profileName = ActiveProfileName;
        var dialog = new RailConfirmationDialog
        {
            Title = "Delete Profile",
            DialogText = $"Delete the profile \"{profileName}\"?\n\n" +
                "Its scores, medals and scenario progress are deleted with it.",
            OkButtonText = "Delete",
            CancelButtonText = "Cancel",
            Exclusive = true,
            Transient = true
        };
        AddChild(dialog);
        // Every way the dialog can close frees it.
        dialog.Confirmed += () =>
        {
            // QueueFree only takes effect at the end of the frame, so the rest of this handler
            // still runs after it.
            dialog.QueueFree();
            _scoreHistory.DeleteProfile(profileName);
            SaveScoreHistory();
            RefreshProfileChoices();
            LoadScenarioChoices();
            RebuildCampaignScenarioChoices();
            // Runs after RefreshProfileChoices, so it checks the active name left behind by the
            // deletion.
            PromptForDefaultProfileRename();
        };
        dialog.Canceled += dialog.QueueFree;
        dialog.CloseRequested += dialog.QueueFree;
        dialog.PopupCentered();
    }

    private void PromptForDefaultProfileRename()
    {
        if (IsPlaceholderProfile)
            OpenRenameProfileDialog();
    }

    /// <summary>
    /// A shared name dialog in which applyName makes the actual change. Whitespace-only input is
    /// ignored, and an InvalidOperationException from applyName is shown in the label while the
    /// dialog stays open; other exception types are not caught here. On success it saves, refreshes
    /// the profile and scenario choices, and closes.
    /// </summary>
    private void OpenProfileNameDialog(string title, string initialName, string actionText, Action<string> applyName)
    {
        var dialog = new Window
        {
            Title = title,
            Size = new Vector2I(440, 190),
            MinSize = new Vector2I(400, 170),
            Transient = true,
            Exclusive = true,
            Unresizable = true,
        };
        AddChild(dialog);

        var panel = new PanelContainer();
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Surface, GameTheme.Brass, 8, 1));
        dialog.AddChild(panel);

        var margin = new MarginContainer();
        margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        margin.AddThemeConstantOverride("margin_left", 18);
        margin.AddThemeConstantOverride("margin_top", 16);
        margin.AddThemeConstantOverride("margin_right", 18);
        margin.AddThemeConstantOverride("margin_bottom", 16);
        panel.AddChild(margin);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 12);
        margin.AddChild(box);

        var label = new Label { Text = "Profile name" };
        GameTheme.ApplyLabel(label, true, 13);
        box.AddChild(label);
        // Names are limited to 32 characters.
        var input = new LineEdit { PlaceholderText = "Enter a player name", MaxLength = 32, Text = initialName };
        box.AddChild(input);

        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        actions.AddThemeConstantOverride("separation", 8);
        box.AddChild(actions);
        var cancel = new Button { Text = "Cancel", CustomMinimumSize = new Vector2(90, 34) };
        GameTheme.ApplyButton(cancel, false);
        cancel.Pressed += dialog.QueueFree;
        actions.AddChild(cancel);
        var confirm = new Button { Text = actionText, CustomMinimumSize = new Vector2(90, 34) };
        GameTheme.ApplyAccentButton(confirm);
        confirm.Pressed += () =>
        {
            // Text is passed on untrimmed, so leading and trailing spaces reach applyName as
            // typed.
            if (string.IsNullOrWhiteSpace(input.Text))
                return;
            try
            {
                applyName(input.Text);
            }
            catch (InvalidOperationException exception)
            {
                // The error replaces the label text and stays red; a later successful confirm
                // closes the dialog without resetting it.
                label.Text = exception.Message;
                label.AddThemeColorOverride("font_color", GameTheme.Danger);
                return;
            }
            SaveScoreHistory();
            RefreshProfileChoices();
            LoadScenarioChoices();
            dialog.QueueFree();
        };
        actions.AddChild(confirm);

        dialog.CloseRequested += dialog.QueueFree;
        dialog.PopupCentered();
        // Focus and a full selection let typing replace the initial name at once.
        input.GrabFocus();
        input.SelectAll();
    }
}
