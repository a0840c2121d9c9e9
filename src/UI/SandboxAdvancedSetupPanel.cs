/*
 * Builds a modal window for editing a sandbox scenario's advanced settings and hands back the
 * result through a callback. The constructor creates every control once, and ShowConfiguration
 * loads a given configuration into them and then pops the window up. Each edit runs Refresh, which
 * shows only the rows that apply to the chosen victory type, sets the target's step, checks that
 * the end year is after the start year and rewrites the summary. Confirm checks the years again,
 * passes a newly built configuration to ConfigurationConfirmed and hides the window. The shared
 * _updating flag keeps Refresh and the recommended-target reset from running while
 * ShowConfiguration writes values one at a time.
 */
using System;
using Godot;
using ValteBex.Localization;
using ValteBex.Scenarios;
using ValteBex.World;
using static Godot.Control;

namespace ValteBex.UI;

public partial class SandboxAdvancedSetupPanel : Window
{
    /// <summary>
    /// Both sizes go to ResponsiveWindow.PopupCentered each time the window is shown.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(680, 680);
    private static readonly Vector2I MinimumPanelSize = new(560, 480);
    private readonly SpinBox _startingYear;
    private readonly SpinBox _endYear;
    private readonly OptionButton _victory;
    private readonly SpinBox _target;
    /// <summary>
    /// The field members hold whole rows returned by AddField, so Refresh can hide the label and
    /// its input together.
    /// </summary>
    private readonly Control _targetField;
    private readonly OptionButton _cargo;
    private readonly Control _cargoField;
    private readonly SpinBox _minimumTreasury;
    private readonly Control _minimumTreasuryField;
    private readonly Label _summary;
    private readonly Label _validation;
    private readonly CheckBox _enableAuctions;
    private readonly CheckBox _enableRequests;
    private readonly CheckBox _surveyLandEnabled;
    private readonly Button _cancelButton;
    private readonly Button _confirmButton;
    /// <summary>
    /// This is true only inside ShowConfiguration's bulk load. Change handlers fired during the
    /// load then skip Refresh, which would otherwise read half-loaded values. The victory handler
    /// also skips the recommended-target reset, so a loaded target is not replaced.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// This is invoked only from Confirm, and only after the year check passes. If nothing is
    /// subscribed, confirming just hides the window.
    /// </summary>
    public Action<SandboxAdvancedConfiguration>? ConfigurationConfirmed;

    public SandboxAdvancedSetupPanel()
    {
        // Closing from the title bar or with Cancel only hides the window, so the instance and its
        // control values stay alive for the next ShowConfiguration.
        Visible = false;
        Transient = true;
        Exclusive = true;
        Unresizable = true;
        CloseRequested += Hide;

        var root = new PanelContainer();
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        root.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Surface, GameTheme.Brass, 7));
        AddChild(root);

        var rootMargin = new MarginContainer();
        rootMargin.AddThemeConstantOverride("margin_left", 28);
        rootMargin.AddThemeConstantOverride("margin_top", 24);
        rootMargin.AddThemeConstantOverride("margin_right", 28);
        rootMargin.AddThemeConstantOverride("margin_bottom", 22);
        root.AddChild(rootMargin);

        var layout = new VBoxContainer();
        layout.AddThemeConstantOverride("separation", 14);
        rootMargin.AddChild(layout);

        var title = new Label { Text = GameLocalization.Text("MAIN_AI_ADVANCED_SETUP") };
        GameTheme.ApplyBodyFont(title, 22, true);
        title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        layout.AddChild(title);
        var description = new Label
        {
            Text = GameLocalization.Text("MAIN_ADVANCED_SETUP_DESCRIPTION"),
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        GameTheme.ApplyLabel(description, muted: true, fontSize: 13);
        layout.AddChild(description);

        var formPanel = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        formPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border));
        var formMargin = new MarginContainer();
        formMargin.AddThemeConstantOverride("margin_left", 16);
        formMargin.AddThemeConstantOverride("margin_top", 14);
        formMargin.AddThemeConstantOverride("margin_right", 16);
        formMargin.AddThemeConstantOverride("margin_bottom", 14);
        var scroller = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        formMargin.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroller.AddChild(formMargin);
        formPanel.AddChild(scroller);
        var fields = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        fields.AddThemeConstantOverride("separation", 11);
        formMargin.AddChild(fields);
        layout.AddChild(formPanel);

        // The spin ranges alone allow a start of 1950 with an end of 1900. That pairing is caught
        // by the year check in Refresh and Confirm, not here.
        _startingYear = CreateSpin(1820, 2000, 1820, 1);
        AddField(fields, "MAIN_STARTING_YEAR", _startingYear);
        _endYear = CreateSpin(1821, 2000, 1900, 1);
        AddField(fields, "MAIN_END_YEAR", _endYear);

        // Each item's id is the enum's integer value. SelectedVictoryType and ShowConfiguration
        // convert through GetItemId and GetItemIndex rather than list position.
        _victory = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        AddVictory("MAIN_VICTORY_HIGHEST_NET_WORTH", ScenarioVictoryConditionType.HighestNetWorthAtEndYear);
        AddVictory("MAIN_VICTORY_REACH_NET_WORTH", ScenarioVictoryConditionType.ReachPlayerNetWorth);
        AddVictory("MAIN_VICTORY_REACH_SHARE_PRICE", ScenarioVictoryConditionType.ReachCompanySharePrice);
        AddVictory("MAIN_VICTORY_DELIVER_CARGO", ScenarioVictoryConditionType.DeliverCargoByYear);
        AddVictory("MAIN_VICTORY_COMPLETE_CONTRACTS", ScenarioVictoryConditionType.CompleteContracts);
        AddVictory("MAIN_VICTORY_REACH_REVENUE", ScenarioVictoryConditionType.ReachCompanyRevenue);
        AddVictory("MAIN_VICTORY_SERVICE_CITIES", ScenarioVictoryConditionType.ServiceCities);
        AddVictory("MAIN_VICTORY_OWN_COMPANIES", ScenarioVictoryConditionType.OwnCompanies);
        GameTheme.ApplyButton(_victory);
        AddField(fields, "MAIN_VICTORY_CONDITION", _victory);

        // The target starts with step 1 over 1 to 10,000,000, and Refresh changes the step to suit
        // the chosen victory type.
        _target = CreateSpin(1, 10000000, 25000, 1);
        _targetField = AddField(fields, "MAIN_VICTORY_TARGET", _target);
        _cargo = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // Every ResourceType value becomes an item whose id is its integer value. Passengers is
        // selected until a configuration is loaded.
        foreach (ResourceType resource in Enum.GetValues<ResourceType>())
        {
            _cargo.AddItem(GameLocalization.DomainText(resource.ToString()), (int)resource);
        }
        _cargo.Select(_cargo.GetItemIndex((int)ResourceType.Passengers));
        GameTheme.ApplyButton(_cargo);
        _cargoField = AddField(fields, "MAIN_VICTORY_CARGO", _cargo);
        // The treasury moves in steps of 100 and only matters for the OwnCompanies victory, where
        // Refresh shows its row.
        _minimumTreasury = CreateSpin(0, 10000000, 1000, 100);
        _minimumTreasuryField = AddField(fields, "MAIN_MINIMUM_COMPANY_TREASURY", _minimumTreasury);
        _enableAuctions = AddToggle(fields, "MAIN_ENABLE_AUCTIONS");
        _enableRequests = AddToggle(fields, "MAIN_ENABLE_REQUESTS");
        _surveyLandEnabled = AddToggle(fields, "MAIN_SURVEY_LAND_ENABLED");

        _summary = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(_summary, fontSize: 13);
        _summary.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        layout.AddChild(_summary);
        _validation = new Label { Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(_validation, fontSize: 12);
        _validation.AddThemeColorOverride("font_color", GameTheme.Danger);
        layout.AddChild(_validation);

        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        actions.AddThemeConstantOverride("separation", 10);
        _cancelButton = new Button { CustomMinimumSize = new Vector2(110, 40) };
        GameTheme.ApplyButton(_cancelButton);
        GameTheme.ApplyButtonPadding(_cancelButton, 18, 7);
        _cancelButton.Pressed += Hide;
        actions.AddChild(_cancelButton);
        _confirmButton = new Button { CustomMinimumSize = new Vector2(170, 40) };
        GameTheme.ApplyAccentButton(_confirmButton);
        GameTheme.ApplyButtonPadding(_confirmButton, 20, 7);
        _confirmButton.Pressed += Confirm;
        actions.AddChild(_confirmButton);
        layout.AddChild(actions);

        // Every edit re-runs Refresh, so row visibility, validation and the summary always match
        // the current inputs.
        _startingYear.ValueChanged += _ =>
        {
            Refresh();
        };
        _endYear.ValueChanged += _ =>
        {
            Refresh();
        };
        // A user change of victory type resets the target to that type's recommended value before
        // Refresh. The summary then describes the new target.
        _victory.ItemSelected += _ =>
        {
            if (!_updating) ApplyRecommendedTarget(SelectedVictoryType);
            Refresh();
        };
        _target.ValueChanged += _ =>
        {
            Refresh();
        };
        _cargo.ItemSelected += _ =>
        {
            Refresh();
        };
        _minimumTreasury.ValueChanged += _ =>
        {
            Refresh();
        };
    }

    /// <summary>
    /// Localized texts are set on every show rather than in the constructor. Values are written
    /// under _updating, and Refresh runs once after all of them are in place.
    /// </summary>
    public void ShowConfiguration(SandboxAdvancedConfiguration configuration)
    {
        Title = GameLocalization.Text("MAIN_AI_ADVANCED_SETUP");
        _cancelButton.Text = GameLocalization.Text("Cancel");
        _confirmButton.Text = GameLocalization.Text("MAIN_USE_ADVANCED_SETUP");
        _updating = true;
        _startingYear.Value = configuration.StartingYear;
        _endYear.Value = configuration.EndYear;
        _victory.Select(_victory.GetItemIndex((int)configuration.VictoryType));
        // The step drops to 1 before the target is assigned. Otherwise a coarser step left over
        // from an earlier victory type would snap the stored amount.
        _target.Step = 1;
        _target.Value = (double)configuration.TargetAmount;
        _cargo.Select(_cargo.GetItemIndex((int)configuration.Resource));
        _minimumTreasury.Value = (double)configuration.MinimumCompanyTreasury;
        _enableAuctions.ButtonPressed = configuration.EnableAuctions;
        _enableRequests.ButtonPressed = configuration.EnableRequests;
        _surveyLandEnabled.ButtonPressed = configuration.SurveyLandEnabled;
        _updating = false;
        Refresh();
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        // Focus is requested deferred, so it runs after the popup call has finished.
        Callable.From(_victory.GrabFocus).CallDeferred();
    }

    /// <summary>
    /// This reads the selected item's id, not its index. Refresh guards the case where nothing is
    /// selected and Selected is -1.
    /// </summary>
    private ScenarioVictoryConditionType SelectedVictoryType =>
        (ScenarioVictoryConditionType)_victory.GetItemId(_victory.Selected);

    /// <summary>
    /// Spin values are doubles and are cast to int years and decimal amounts. Refresh and Confirm
    /// both use this, so the summary describes exactly what Confirm would send.
    /// </summary>
    private SandboxAdvancedConfiguration BuildConfiguration()
    {
        return new SandboxAdvancedConfiguration(
            (int)_startingYear.Value,
            (int)_endYear.Value,
            SelectedVictoryType,
            (decimal)_target.Value,
            (ResourceType)_cargo.GetItemId(_cargo.Selected),
            (decimal)_minimumTreasury.Value)
        {
            EnableAuctions = _enableAuctions.ButtonPressed,
            EnableRequests = _enableRequests.ButtonPressed,
            SurveyLandEnabled = _surveyLandEnabled.ButtonPressed
        };
    }

    private void Confirm()
    {
        // This repeats Refresh's year check, which already disables the button. On failure it
        // shows the message and keeps the window open.
        if ((int)_endYear.Value <= (int)_startingYear.Value)
        {
            _validation.Text = GameLocalization.Text("MAIN_END_YEAR_AFTER_START");
            _validation.Visible = true;
            return;
        }
        ConfigurationConfirmed?.Invoke(BuildConfiguration());
        Hide();
    }

    private void Refresh()
    {
        // This skips work during a bulk load, and when no victory item is selected so
        // SelectedVictoryType would be invalid.
        if (_updating || _victory.Selected < 0) return;
        var victory = SelectedVictoryType;
        // The target is hidden only for HighestNetWorthAtEndYear. Cargo appears only for
        // DeliverCargoByYear, and the treasury only for OwnCompanies.
        _targetField.Visible = victory != ScenarioVictoryConditionType.HighestNetWorthAtEndYear;
        _cargoField.Visible = victory == ScenarioVictoryConditionType.DeliverCargoByYear;
        _minimumTreasuryField.Visible = victory == ScenarioVictoryConditionType.OwnCompanies;
        // Net worth and revenue step by 500, share price by 10, and everything else by 1. For
        // example, with ReachCompanySharePrice one arrow click moves the target by 10.
        _target.Step = victory == ScenarioVictoryConditionType.ReachPlayerNetWorth || victory == ScenarioVictoryConditionType.ReachCompanyRevenue ? 500 : victory == ScenarioVictoryConditionType.ReachCompanySharePrice ? 10 : 1;
        bool invalid = (int)_endYear.Value <= (int)_startingYear.Value;
        // The message text is reassigned on each refresh, and only the visibility depends on the
        // check. For example, start 1900 with end 1900 is invalid because the end must be strictly
        // later.
        _validation.Text = GameLocalization.Text("MAIN_END_YEAR_AFTER_START");
        _validation.Visible = invalid;
        _confirmButton.Disabled = invalid;
        // The summary is built from a full configuration, including values in hidden rows, and
        // relies on that configuration's DescribeVictory.
        _summary.Text = BuildConfiguration().DescribeVictory();
    }

    private void ApplyRecommendedTarget(ScenarioVictoryConditionType type)
    {
        // Fixed recommendations are used for most types. CompleteContracts depends on the current
        // start and end years. The fallback of 25000 covers HighestNetWorthAtEndYear, whose target
        // row is hidden.
        int target = type switch
        {
            ScenarioVictoryConditionType.ReachPlayerNetWorth => 25000,
            ScenarioVictoryConditionType.ReachCompanySharePrice => 250,
            ScenarioVictoryConditionType.DeliverCargoByYear => 50,
            ScenarioVictoryConditionType.CompleteContracts => ScenarioVictoryTargets.RecommendedContractTarget((int)_startingYear.Value, (int)_endYear.Value),
            ScenarioVictoryConditionType.ReachCompanyRevenue => 15000,
            ScenarioVictoryConditionType.ServiceCities => 10,
            ScenarioVictoryConditionType.OwnCompanies => 2,
            _ => 25000
        };
        // The step is reset to 1 so the recommended value is assigned exactly. Refresh then sets
        // the type's own step.
        _target.Step = 1;
        _target.Value = target;
    }

    private void AddVictory(string textKey, ScenarioVictoryConditionType type)
    {
        _victory.AddItem(GameLocalization.Text(textKey), (int)type);
    }
    /// <summary>
    /// The returned row lets callers hide the label and input as one unit. The fixed 210-pixel
    /// label width lines up the inputs across rows.
    /// </summary>
    private static Control AddField(Container fields, string labelKey, Control input)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 18);
        var label = new Label
        {
            Text = GameLocalization.Text(labelKey),
            VerticalAlignment = VerticalAlignment.Center,
            CustomMinimumSize = new Vector2(210, 0)
        };
        GameTheme.ApplyLabel(label, muted: true, fontSize: 13);
        row.AddChild(label);
        row.AddChild(input);
        fields.AddChild(row);
        return row;
    }
    private static CheckBox AddToggle(Container parent, string textKey)
    {
        // Every toggle starts checked, and ShowConfiguration overwrites all three from the loaded
        // configuration.
        var toggle = new CheckBox { Text = GameLocalization.Text(textKey), ButtonPressed = true };
        GameTheme.ApplyBodyFont(toggle, fontSize: 14);
        parent.AddChild(toggle);
        return toggle;
    }
    private static SpinBox CreateSpin(double min, double max, double value, double step)
    {
        // Rounded keeps values whole, so the int and decimal casts in BuildConfiguration get whole
        // numbers.
        var spin = new SpinBox { MinValue = min, MaxValue = max, Value = value, Step = step, Rounded = true, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(220, 36) };
        return spin;
    }
}
