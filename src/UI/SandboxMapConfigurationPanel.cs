/*
 * Lets the player edit the sandbox map generation settings for one seed in a modal Godot window.
 * ShowConfiguration stores the seed, fills in the localized text, loads the inputs from the given
 * settings or from the seed's resolved defaults, and pops the window up centred. The reset button
 * rebuilds the defaults from that stored seed. Confirm reads the spin boxes and coast checkboxes
 * back into a SandboxMapGenerationSettings, hides the window and raises ConfigurationConfirmed.
 * ShowConfiguration should run before any reset, because _seed stays 0 until it does.
 */
using ValteBex.Localization;
using ValteBex.World;
using System.Collections.Generic;
using Godot;

namespace ValteBex.UI;

public partial class SandboxMapConfigurationPanel : Window
{
    private readonly Label _title;
    private readonly Label _description;
    private readonly Label _seedNote;
    private readonly SpinBox _width;
    private readonly SpinBox _height;
    private readonly SpinBox _cities;
    private readonly SpinBox _citySpacing;
    private readonly SpinBox _forest;
    private readonly SpinBox _hills;
    private readonly SpinBox _mountains;
    private readonly SpinBox _water;
    private readonly SpinBox _marsh;
    private readonly SpinBox _rivers;
    private readonly Button _resetButton;
    private readonly Button _cancelButton;
    private readonly Button _applyButton;
    /// <summary>
    /// Links each coast orientation to its checkbox. SetValues and Confirm both loop over this map,
    /// so it is the only bridge between the CoastOrientation flags and the UI.
    /// </summary>
    private readonly Dictionary<CoastOrientation, CheckBox> _coastInputs = new();
    /// <summary>
    /// Set by ShowConfiguration and read by ResetToSeedDefaults, so a reset always uses the seed
    /// the panel was last opened with.
    /// </summary>
    private int _seed;
    /// <summary>
    /// Passed with MinimumPanelSize to ResponsiveWindow.PopupCentered on every show.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(820, 820);
    private static readonly Vector2I MinimumPanelSize = new(680, 620);

    /// <summary>
    /// Raised only from Confirm, after the window is hidden. Cancel and the close button never
    /// raise it.
    /// </summary>
    public System.Action<SandboxMapGenerationSettings> ConfigurationConfirmed;

    public SandboxMapConfigurationPanel()
    {
        // The window starts hidden and is shown only through ShowConfiguration. Closing it hides
        // it rather than freeing it, so the same instance and its inputs are reused.
        Visible = false;
        Transient = true;
        Exclusive = true;
        Unresizable = true;
        CloseRequested += Hide;

        var panel = new PanelContainer();
        panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#081217"), GameTheme.Brass, 8, 2));
        // The texture ignores the mouse, so clicks pass through it to the controls drawn above it.
        panel.AddChild(new CampaignBrassTexture
        {
            BrassColour = new Color("#806126"),
            Opacity = 0.09f,
            DarkSurface = true,
            DrawRivets = true,
            MouseFilter = Control.MouseFilterEnum.Ignore
        });
        AddChild(panel);
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 26);
        margin.AddThemeConstantOverride("margin_top", 22);
        margin.AddThemeConstantOverride("margin_right", 26);
        margin.AddThemeConstantOverride("margin_bottom", 22);
        panel.AddChild(margin);
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 14);
        margin.AddChild(root);

        _title = new Label();
        GameTheme.ApplyDisplayFont(_title, 27, true);
        _title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        root.AddChild(_title);
        _description = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(_description, true, 15);
        root.AddChild(_description);
        _seedNote = new Label();
        GameTheme.ApplyBodyFont(_seedNote, 13, true);
        _seedNote.AddThemeColorOverride("font_color", new Color("#BDA667"));
        root.AddChild(_seedNote);

        // The scroll area expands to fill the remaining height, which keeps the title, description
        // and action row fixed while the field groups scroll. Horizontal scrolling is off, so
        // content is laid out to the window width.
        var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        root.AddChild(scroll);
        var content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        content.AddThemeConstantOverride("separation", 14);
        scroll.AddChild(content);

        var worldGrid = CreateGroup(content, "SANDBOX_CUSTOMISE_GEOGRAPHY");
        // A SpinBox clamps its value to these bounds, so SetValues cannot show anything outside
        // them. For example, settings with Width 120 would display 100, and Confirm would then
        // return 100.
        _width = AddNumberField(worldGrid, "SANDBOX_CUSTOMISE_WIDTH", 30, 100);
        _height = AddNumberField(worldGrid, "SANDBOX_CUSTOMISE_HEIGHT", 16, 60);
        _cities = AddNumberField(worldGrid, "SANDBOX_CUSTOMISE_TOWNS", 4, 80);
        _citySpacing = AddNumberField(worldGrid, "SANDBOX_CUSTOMISE_TOWN_SPACING", 1, 12);
        _rivers = AddNumberField(worldGrid, "SANDBOX_CUSTOMISE_RIVERS", 0, 10);

        var terrainGrid = CreateGroup(content, "SANDBOX_CUSTOMISE_TERRAIN");
        // Terrain amounts are whole percentages (step 1) shown with a "%" suffix. Marsh is capped
        // at 40 while the others go to 60.
        _forest = AddNumberField(terrainGrid, "SANDBOX_CUSTOMISE_FORESTS", 0, 60, 1, "%");
        _hills = AddNumberField(terrainGrid, "SANDBOX_CUSTOMISE_HILLS", 0, 60, 1, "%");
        _mountains = AddNumberField(terrainGrid, "SANDBOX_CUSTOMISE_MOUNTAINS", 0, 60, 1, "%");
        _water = AddNumberField(terrainGrid, "SANDBOX_CUSTOMISE_WATER", 0, 60, 1, "%");
        _marsh = AddNumberField(terrainGrid, "SANDBOX_CUSTOMISE_MARSH", 0, 40, 1, "%");

        var coastGrid = CreateGroup(content, "SANDBOX_CUSTOMISE_COASTS");
        // This fixed order sets the checkbox order in the 4-column coast grid, so all four sit on
        // one row.
        foreach (var orientation in new[] { CoastOrientation.North, CoastOrientation.East, CoastOrientation.South, CoastOrientation.West })
        {
            // The checkbox text is the key plus the upper-cased enum name, for example
            // "SANDBOX_CUSTOMISE_COAST_NORTH".
            var checkBox = new CheckBox { Text = "SANDBOX_CUSTOMISE_COAST_" + orientation.ToString().ToUpperInvariant() };
            GameTheme.ApplyBodyFont(checkBox, 15, true);
            checkBox.AddThemeColorOverride("font_color", GameTheme.Text);
            _coastInputs[orientation] = checkBox;
            coastGrid.AddChild(checkBox);
        }

        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        actions.AddThemeConstantOverride("separation", 10);
        // Reset rebuilds the defaults from the seed. It does not restore the settings that were
        // passed to ShowConfiguration.
        _resetButton = new Button { CustomMinimumSize = new Vector2(210, 46) }; GameTheme.ApplyButton(_resetButton, false); GameTheme.ApplyBodyFont(_resetButton, 15, true); _resetButton.Pressed += ResetToSeedDefaults; actions.AddChild(_resetButton);
        // This expanding spacer keeps Reset on the left and pushes Cancel and Apply to the right
        // edge.
        actions.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        // Cancel only hides the window. Edited values stay in the inputs until the next
        // ShowConfiguration overwrites them.
        _cancelButton = new Button { CustomMinimumSize = new Vector2(120, 46) }; GameTheme.ApplyButton(_cancelButton, false); GameTheme.ApplyBodyFont(_cancelButton, 15, true); _cancelButton.Pressed += Hide; actions.AddChild(_cancelButton);
        _applyButton = new Button { CustomMinimumSize = new Vector2(185, 46) }; GameTheme.ApplyAccentButton(_applyButton); GameTheme.ApplyBodyFont(_applyButton, 15, true); _applyButton.Pressed += Confirm; actions.AddChild(_applyButton);
        root.AddChild(actions);
    }

    public void ShowConfiguration(int seed, SandboxMapGenerationSettings current)
    {
        _seed = seed;
        // All visible text is set on every show rather than in the constructor, so it follows the
        // language that is active when the panel opens.
        Title = GameLocalization.Text("SANDBOX_CUSTOMISE_TITLE");
        _title.Text = GameLocalization.Text("SANDBOX_CUSTOMISE_TITLE");
        _description.Text = GameLocalization.Text("SANDBOX_CUSTOMISE_DESCRIPTION");
        _seedNote.Text = GameLocalization.Format("SANDBOX_CUSTOMISE_SEED_NOTE", seed);
        _resetButton.Text = GameLocalization.Text("SANDBOX_CUSTOMISE_RESET");
        _cancelButton.Text = GameLocalization.Text("Cancel");
        _applyButton.Text = GameLocalization.Text("SANDBOX_CUSTOMISE_APPLY");

        // With no current settings, the inputs fall back to the defaults this seed would produce.
        if (current == null)
            ResetToSeedDefaults();
        else
            SetValues(current);

        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        // Focus is deferred until after the popup so that the width field's text box receives it
        // once the window is visible.
        Callable.From(_width.GetLineEdit().GrabFocus).CallDeferred();
    }

    /// <summary>
    /// Builds a framed section with a heading and returns its grid. With the default 4 columns,
    /// each AddNumberField call fills two cells (a label and its input), giving two fields per row.
    /// </summary>
    private static GridContainer CreateGroup(Container parent, string headingKey, int columns = 4)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#0A151A", .97f), new Color("#35474E"), 5, 1));
        parent.AddChild(panel);
        var margin = new MarginContainer();
        foreach (var side in new[] { "margin_left", "margin_top", "margin_right", "margin_bottom" }) margin.AddThemeConstantOverride(side, 14);
        panel.AddChild(margin);
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 10);
        margin.AddChild(root);
        var heading = new Label { Text = headingKey };
        GameTheme.ApplyDisplayFont(heading, 18, true);
        heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        root.AddChild(heading);
        var grid = new GridContainer { Columns = columns, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 14);
        grid.AddThemeConstantOverride("v_separation", 10);
        root.AddChild(grid);
        return grid;
    }

    /// <summary>
    /// Adds the label first and then the spin box. The grid relies on this order to keep each label
    /// beside its input. The spin box's inner text box gets its own normal and focused styles,
    /// which use the same content margins so the text does not shift when focus changes.
    /// </summary>
    private static SpinBox AddNumberField(GridContainer grid, string labelKey, double minimum, double maximum, double step = 1, string suffix = "")
    {
        var label = new Label { Text = labelKey, VerticalAlignment = VerticalAlignment.Center, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        GameTheme.ApplyBodyFont(label, 14, true);
        label.AddThemeColorOverride("font_color", GameTheme.MutedText);
        grid.AddChild(label);
        var input = new SpinBox { MinValue = minimum, MaxValue = maximum, Step = step, Suffix = suffix, CustomMinimumSize = new Vector2(126, 44), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var lineEdit = input.GetLineEdit();
        GameTheme.ApplyBodyFont(lineEdit, 16, true);
        lineEdit.AddThemeColorOverride("font_color", GameTheme.Text);
        var style = GameTheme.Panel(new Color("#081116"), new Color("#34464E"), 5, 1); style.ContentMarginLeft = 12; style.ContentMarginRight = 10; style.ContentMarginTop = 7; style.ContentMarginBottom = 7;
        lineEdit.AddThemeStyleboxOverride("normal", style);
        var focus = GameTheme.Panel(new Color("#101B20"), GameTheme.Brass, 5, 2); focus.ContentMarginLeft = 12; focus.ContentMarginRight = 10; focus.ContentMarginTop = 7; focus.ContentMarginBottom = 7;
        lineEdit.AddThemeStyleboxOverride("focus", focus);
        grid.AddChild(input);
        return input;
    }

    private void ResetToSeedDefaults()
    {
        // Only Seed is set here, so every other value comes from whatever ResolveOptions derives
        // for that seed. Those values are then copied, field by field, into the settings
        // constructor in its parameter order.
        var resolved = WorldRandomGenerator.ResolveOptions(new WorldRandomGeneratorOptions { Seed = _seed });
        SetValues(new SandboxMapGenerationSettings(resolved.Width, resolved.Height, resolved.CityCount, resolved.MinimumCitySpacing, resolved.ForestPercent, resolved.HillsPercent, resolved.MountainPercent, resolved.WaterPercent, resolved.MarshPercent, resolved.RiverCount, resolved.CoastSide));
    }

    private void SetValues(SandboxMapGenerationSettings settings)
    {
        _width.Value = settings.Width; _height.Value = settings.Height; _cities.Value = settings.CityCount; _citySpacing.Value = settings.MinimumCitySpacing;
        _forest.Value = settings.ForestPercent; _hills.Value = settings.HillsPercent; _mountains.Value = settings.MountainPercent; _water.Value = settings.WaterPercent; _marsh.Value = settings.MarshPercent; _rivers.Value = settings.RiverCount;
        // CoastSide may combine several orientations, so each checkbox is ticked when its own flag
        // is present. With None, all four are cleared.
        foreach (var pair in _coastInputs) pair.Value.ButtonPressed = settings.CoastSide.HasFlag(pair.Key);
    }

    private void Confirm()
    {
        var coastSide = CoastOrientation.None;
        // Ticked orientations are OR-ed together, so ticking North and West gives North | West. If
        // none are ticked, the result stays CoastOrientation.None.
        foreach (var pair in _coastInputs) if (pair.Value.ButtonPressed) coastSide |= pair.Key;
        // Count and size fields are cast from the spin box doubles to int. Because the step is 1
        // these are already whole numbers. The percentages stay doubles.
        var settings = new SandboxMapGenerationSettings((int)_width.Value, (int)_height.Value, (int)_cities.Value, (int)_citySpacing.Value, _forest.Value, _hills.Value, _mountains.Value, _water.Value, _marsh.Value, (int)_rivers.Value, coastSide);
        // The window is hidden before the callback runs, so handlers see the panel already closed.
        Hide();
        ConfigurationConfirmed?.Invoke(settings);
    }
}
