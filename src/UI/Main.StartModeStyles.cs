/*
 * Configures the start-game setup page of the Main control for whichever start mode is selected,
 * and supplies the style helpers that page uses. UpdateStartModeControls turns
 * _selectedStartGameMode into one flag per mode. From those flags it sets visibility, spacing,
 * sizes, fonts, texts and the enabled state of the setup fields and the start button. It refreshes
 * the localised AI choice labels first and the map preview last. The static helpers build
 * StyleBoxFlat overrides through GameTheme.Panel for mode cards and sandbox buttons, and wire a
 * hover tween that keeps a card's pivot centred. ApplyMainShellStyles styles the main shell
 * through fixed scene node paths.
 */
using Godot;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Multiplayer;
using ValteBex.Rendering;
using ValteBex.Scenarios;
using ValteBex.Scores;
using System;
using System.Linq;

namespace ValteBex.UI;

public partial class Main : Control
{
    /// <summary>
    /// Most properties here are assigned on every call, not only when the mode changes, so calling
    /// this again after any mode switch, selection or toggle brings the whole page back in step
    /// with the controls.
    /// </summary>
    private void UpdateStartModeControls()
    {
        // AI choice labels are relocalised before anything else, so a language change shows on the
        // next refresh. The helper returns early while the AI selects do not exist yet.
        RefreshStartAiLocalisation();
        // All flags compare the same enum value, so at most one is true. A mode outside these
        // eight leaves all of them false, and each chained choice below then takes its fallback.
        bool sandbox = _selectedStartGameMode == StartGameMode.Sandbox, scenario = _selectedStartGameMode == StartGameMode.Scenario, tutorial = _selectedStartGameMode == StartGameMode.Tutorial, campaign = _selectedStartGameMode == StartGameMode.Campaign, ironRoad = _selectedStartGameMode == StartGameMode.IronRoad, daily = _selectedStartGameMode == StartGameMode.GameOfTheDay, multiplayer = _selectedStartGameMode == StartGameMode.Multiplayer, vista = _selectedStartGameMode == StartGameMode.Vista;
        // Item 0 of the source select counts as the random map. Any other index is styled as a
        // loaded map on the source buttons below.
        bool sandboxRandomMap = sandbox && _startSandboxSourceSelect.Selected == 0;
        // The && short-circuits, so the scenario file read by IsGreenAndPleasantSelected only
        // happens in scenario mode. demoTutorial applies only to the tutorial in demo mode.
        bool greenAndPleasant = scenario && IsGreenAndPleasantSelected(), demoTutorial = _isDemoMode && tutorial;
        _startBackButton.Text = GameLocalization.Text("COMMON_BACK").ToUpperInvariant();
        // The status row and the records row are never shown together. Scenario and campaign show
        // records instead of status.
        _startSetupStatusRow.Visible = !scenario && !campaign;
        _startScenarioRecordsRow.Visible = scenario || campaign;
        _startSetupHeaderFrame.Visible = true;
        // compactSetupMode only changes the sandbox margins, because the ternaries test scenario
        // or campaign first. For example, margin_top is 4 for scenario, 7 for sandbox and 14 for
        // tutorial.
        bool compactSetupMode = sandbox || scenario || campaign;
        _startSetupPage.AddThemeConstantOverride("separation", (scenario || campaign) ? 7 : 12);
        _startModeFields.AddThemeConstantOverride("separation", (scenario || campaign) ? 8 : 12);
        // Header height is 78 for sandbox, 62 for scenario or campaign, and 104 for every other
        // mode.
        _startSetupHeaderFrame.CustomMinimumSize = new(0, sandbox ? 78 : ((scenario || campaign) ? 62 : 104));
        _startSetupHeaderMargin.AddThemeConstantOverride("margin_top", (scenario || campaign) ? 4 : compactSetupMode ? 7 : 14);
        _startSetupHeaderMargin.AddThemeConstantOverride("margin_bottom", (scenario || campaign) ? 4 : compactSetupMode ? 7 : 12);
        _startOptionsMargin.AddThemeConstantOverride("margin_top", scenario ? 7 : 11);
        _startOptionsMargin.AddThemeConstantOverride("margin_bottom", scenario ? 8 : 12);
        _startOptionsContent.AddThemeConstantOverride("separation", scenario ? 5 : 8);
        // The scenario select gets a fixed 620x36 in scenario mode and 360x34 in the demo
        // tutorial, and hugs the left edge in both. Otherwise it fits its longest item and
        // stretches across the row.
        bool compactScenarioSelect = scenario || demoTutorial;
        _startScenarioSelect.FitToLongestItem = !compactScenarioSelect;
        _startScenarioSelect.CustomMinimumSize = scenario ? new(620, 36) : demoTutorial ? new(360, 34) : Vector2.Zero;
        _startScenarioSelect.SizeFlagsHorizontal = compactScenarioSelect ? SizeFlags.ShrinkBegin : SizeFlags.ExpandFill;
        _startIronRoadOverview.Visible = ironRoad;
        _startSandboxCreationPanel.Visible = sandbox;
        // The sandbox form grows with the window but never drops below 560. A viewport 1080 high
        // gives 660; one 900 high gives 480, which is raised to 560. Iron Road uses no minimum,
        // and other modes use 270.
        _startModeFields.CustomMinimumSize = sandbox ? new(0, Mathf.Max(560f, GetViewportRect().Size.Y - 420f)) : (ironRoad ? Vector2.Zero : new(0, 270));
        // These inputs stay hidden in every mode. In sandbox the creation panel shows display
        // controls instead, and the sandbox branch below copies values from the hidden inputs into
        // them.
        _startSandboxSourceField.Visible = false;
        _startScenarioField.Visible = scenario || tutorial;
        _startCampaignField.Visible = campaign;
        _startCampaignScenariosField.Visible = campaign;
        _startScenarioDetailPanel.Visible = scenario || tutorial || campaign || daily;
        _startMedalGoals.Visible = scenario || tutorial || campaign;
        _startMapPathField.Visible = false;
        _startSeedField.Visible = ironRoad;
        _startCityNameStyleField.Visible = ironRoad || daily;
        _startSandboxAiCountField.Visible = false;
        _startSandboxAiDifficultyField.Visible = false;
        _startSandboxAiPersonalityField.Visible = false;
        _startCompanyAuctionField.Visible = false;
        // The advisor field is shown only for scenario, Iron Road and the daily game. The
        // guided-start field depends on greenAndPleasant, which needs scenario mode.
        _startAdvisorModeField.Visible = scenario || ironRoad || daily;
        _startGuidedStartField.Visible = greenAndPleasant;
        // The options panel appears only when one of its two fields is visible.
        _startOptionsPanel.Visible = _startAdvisorModeField.Visible || _startGuidedStartField.Visible;
        // Iron Road gets a brass border 2 wide. Every other mode gets a grey border 1 wide.
        _startOptionsPanel.AddThemeStyleboxOverride("panel", ironRoad ? GameTheme.Panel(new Color("#0A1519", .96f), new Color("#80652D"), 6, 2) : GameTheme.Panel(new Color("#0C1419", .92f), new Color("#34434A"), 6, 1));
        _startOptionsHeading.AddThemeColorOverride("font_color", ironRoad ? GameTheme.BrassBright : GameTheme.Brass);
        // Recolours the first child of the seed and city-name-style fields, but only when that
        // child is a Label. Fields without children or without a leading label are skipped.
        foreach (Control field in new[] { _startSeedField, _startCityNameStyleField })
        {
            if (field.GetChildCount() > 0 && field.GetChild(0) is Label fieldLabel) fieldLabel.AddThemeColorOverride("font_color", ironRoad ? new Color("#C2A566") : GameTheme.MutedText);
        }
        // The fallback arm covers the daily game, Vista and any unlisted mode with the generic
        // continue text.
        _startButton.Text = _selectedStartGameMode switch
        {
            StartGameMode.Sandbox => GameLocalization.Text("MAIN_BUILD_MAP"),
            StartGameMode.Scenario or StartGameMode.Tutorial or StartGameMode.Campaign or StartGameMode.IronRoad => GameLocalization.Text("MAIN_TO_BRIEFING"),
            StartGameMode.Multiplayer => GameLocalization.Text("MAIN_CREATE_JOIN"), _ => GameLocalization.Text("MAIN_CONTINUE")
        };
        // Every caption is uppercased except the multiplayer one, which keeps its localised
        // casing.
        if (_selectedStartGameMode != StartGameMode.Multiplayer) _startButton.Text = _startButton.Text.ToUpperInvariant();
        // In demo mode the scenario title uses the demo play text instead of the normal scenario
        // setup text.
        _startSetupTitle.Text = _selectedStartGameMode switch
        {
            StartGameMode.Sandbox => GameLocalization.Text("MAIN_SETUP_SANDBOX"),
            StartGameMode.Scenario => _isDemoMode ? GameLocalization.Text("DEMO_PLAY_TITLE") : GameLocalization.Text("MAIN_SETUP_SCENARIO"),
            StartGameMode.Tutorial => GameLocalization.Text("DEMO_TUTORIAL_TITLE"),
            StartGameMode.Campaign => GameLocalization.Text("MAIN_SETUP_CAMPAIGNS"),
            StartGameMode.IronRoad => GameLocalization.Text("MAIN_MODE_IRON_ROAD").ToUpperInvariant(), StartGameMode.GameOfTheDay => GameLocalization.Text("MAIN_SETUP_DAILY"), StartGameMode.Multiplayer => GameLocalization.Text("MAIN_SETUP_MULTIPLAYER"), _ => GameLocalization.Text("MAIN_SETUP_TITLE")
        };
        _startSetupModeIcon.Visible = sandbox;
        _startSetupModeIcon.Texture = sandbox ? GD.Load<Texture2D>("res://Assets/Icons/sandbox_compass.svg") : null;
        // Scenario, campaign and Iron Road titles use the body font at 25, passed with true. The
        // other modes use the display font: 38 for sandbox, 28 otherwise.
        if (scenario || campaign || ironRoad) GameTheme.ApplyBodyFont(_startSetupTitle, 25, true);
        else GameTheme.ApplyDisplayFont(_startSetupTitle, sandbox ? 38 : 28);  // M2-02: display typeface on mode title
        // Subtitle text is computed for every mode, but it is only visible for tutorial and Iron
        // Road.
        _startSetupSubtitle.Visible = tutorial || ironRoad;
        _startSetupSubtitle.Text = sandbox ? GameLocalization.Text("MAIN_SANDBOX_SETUP_DESCRIPTION") :
            ironRoad ? GameLocalization.Text("MAIN_MODE_IRON_ROAD_META") : GameLocalization.Text(tutorial ? "MAIN_TUTORIAL_SETUP_INTRO" : campaign ? "MAIN_CAMPAIGN_SETUP_INTRO" : "MAIN_SCENARIO_SETUP_INTRO");
        // Campaign rebuilds its scenario choices before the disabled check below reads the
        // campaign selection fields. Multiplayer, Iron Road and Vista refresh neither the campaign
        // choices nor the scenario details.
        if (campaign) RebuildCampaignScenarioChoices();
        else if (scenario || tutorial || sandbox || daily) UpdateSelectedScenarioDetails();
        // The daily attempt is looked up by the key for today's local date, and only in daily
        // mode.
        bool dailyAttempted = daily && _scoreHistory.HasDailyAttempt(DailyChallenge.GetDateKey(DateTime.Today));
        // A placeholder profile disables Start in every mode. A campaign also disables it when the
        // selected scenario path is blank or not unlocked; for example, a chosen but locked
        // chapter leaves Start greyed out.
        _startButton.Disabled = IsPlaceholderProfile || dailyAttempted || (campaign && (string.IsNullOrWhiteSpace(_selectedCampaignScenarioPath) || !_selectedCampaignScenarioUnlocked));
        // Status text is picked in priority order: the Vista description first (even for a
        // placeholder profile), then the rename prompt, the daily message, the sandbox ready text
        // and the advisor status. Otherwise the label is cleared.
        if (vista) { _startStatusLabel.Text = GameLocalization.Text("MAIN_VISTA_DESCRIPTION"); } else if (IsPlaceholderProfile) _startStatusLabel.Text = GameLocalization.Text("MAIN_RENAME_PLAYER_PROMPT");
        else if (daily) { DateTime today = DateTime.Today; _startStatusLabel.Text = dailyAttempted ? GameLocalization.Format("MAIN_DAILY_ALREADY_ATTEMPTED", today) : GameLocalization.Format("MAIN_DAILY_READY", today) + (_startAdvisorModeToggle.ButtonPressed ? GameLocalization.Text("MAIN_DAILY_ASSISTED_SUFFIX") : ""); }
        else if (sandbox) _startStatusLabel.Text = GameLocalization.Text("MAIN_SANDBOX_READY");
        else if (_startAdvisorModeToggle.ButtonPressed && (scenario || ironRoad || daily)) _startStatusLabel.Text = ironRoad ? GameLocalization.Text("MAIN_GUIDED_RUN_STATUS") : GameLocalization.Text("MAIN_ADVISOR_STATUS");
        else _startStatusLabel.Text = "";
        // There are three start-button looks: sandbox with a train icon at 286x66, scenario-like
        // modes at 250x58, and an accent button at 190x46 for everything else.
        if (sandbox)
        {
            // Random and loaded act as a segmented pair. Random is passed as first and loaded as
            // last, so only their outer corners are rounded. The customise and saved buttons are
            // always unselected and square-cornered.
            ApplySandboxSourceButtonStyle(_startSandboxRandomMapButton, sandboxRandomMap, true, false);
            ApplySandboxSourceButtonStyle(_startSandboxCustomiseMapButton, false, false, false);
            ApplySandboxSourceButtonStyle(_startSandboxSavedMapButton, false, false, false);
            ApplySandboxSourceButtonStyle(_startSandboxLoadedMapButton, !sandboxRandomMap, false, true);
            ((Control)_startSandboxSeedDisplay.GetParent()).Visible = sandboxRandomMap;
            ((Control)_startSandboxTownStyleDisplay.GetParent()).Visible = sandboxRandomMap;
            ((Control)_startSandboxMapDisplay.GetParent()).Visible = false;
            // The creation panel's display controls mirror the hidden form inputs, which remain
            // the values the form holds.
            _startSandboxAiCountDisplay.Value = _startSandboxAiCountInput.Value;
            // When the advanced configuration turns auctions off, the auction display is disabled
            // and shown unpressed, whatever the hidden toggle holds.
            _startSandboxAuctionDisplay.Disabled = !_sandboxAdvancedConfiguration.EnableAuctions;
            _startSandboxAuctionDisplay.ButtonPressed = _sandboxAdvancedConfiguration.EnableAuctions && _startCompanyAuctionToggle.ButtonPressed;
            _startSandboxAdvisorDisplay.Text = GameLocalization.Text("MAIN_ADVISOR_MODE_SHORT").ToUpperInvariant();
            _startSandboxAdvisorDisplay.ButtonPressed = _startAdvisorModeToggle.ButtonPressed;
            _startButton.Icon = GD.Load<Texture2D>("res://Assets/Icons/sandbox_train.svg");
            _startButton.CustomMinimumSize = new Vector2(286, 66);
            GameTheme.ApplyBodyFont(_startButton, 17);
            ApplySandboxBeginButtonStyle(_startButton);
        }
        else if (scenario || campaign || ironRoad)
        {
            _startButton.Icon = null;
            _startButton.CustomMinimumSize = new Vector2(250, 58);
            GameTheme.ApplyBodyFont(_startButton, 17);
            ApplySandboxBeginButtonStyle(_startButton);
        }
        else
        {
            _startButton.Icon = null;
            _startButton.CustomMinimumSize = new Vector2(190, 46);
            GameTheme.ApplyAccentButton(_startButton);
            GameTheme.ApplyBodyFont(_startButton, 14);
        }
        // The map preview refreshes last, after visibility and the scenario details have been
        // updated.
        UpdateStartMapPreview();
    }

    /// <summary>
    /// Reports whether the scenario at the select's index has the id green-and-pleasant, ignoring
    /// case. An empty path list returns false. Clamping turns a Selected of -1 into index 0 and
    /// keeps large indices in range. Any exception while loading the scenario returns false, and
    /// the file is reloaded on every call.
    /// </summary>
    private bool IsGreenAndPleasantSelected()
    {
        if (_startScenarioPaths.Count == 0) return false;
        int index = Math.Clamp(_startScenarioSelect.Selected, 0, _startScenarioPaths.Count - 1);
        try { return string.Equals(GameContent.LoadScenario(_startScenarioPaths[index]).Id, "green-and-pleasant", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }


    /// <summary>
    /// Items are found by their id through GetItemIndex, not by position, and ids missing from a
    /// list return -1 and are skipped. Both the difficulty and personality selects are required.
    /// The display copies and the custom button and summary are each optional.
    /// </summary>
    private void RefreshStartAiLocalisation()
    {
        if (_startSandboxAiDifficultySelect is null || _startSandboxAiPersonalitySelect is null) return;
        foreach (AiDifficulty difficulty in Enum.GetValues<AiDifficulty>())
        {
            int index = _startSandboxAiDifficultySelect.GetItemIndex((int)difficulty);
            if (index >= 0) _startSandboxAiDifficultySelect.SetItemText(index, GameLocalization.AiDifficultyName(difficulty));
            if (_startSandboxAiDifficultyDisplay is not null)
            {
                int displayIndex = _startSandboxAiDifficultyDisplay.GetItemIndex((int)difficulty);
                if (displayIndex >= 0) _startSandboxAiDifficultyDisplay.SetItemText(displayIndex, GameLocalization.AiDifficultyName(difficulty));
            }
        }
        if (_startSandboxAiDifficultyDisplay is not null)
        {
            // The custom entry uses CustomAiChoiceId and exists only in the display lists. The
            // varied entry appears in both personality lists.
            int customIndex = _startSandboxAiDifficultyDisplay.GetItemIndex(CustomAiChoiceId);
            if (customIndex >= 0) _startSandboxAiDifficultyDisplay.SetItemText(customIndex, GameLocalization.Text("MAIN_AI_CUSTOM"));
        }
        int variedIndex = _startSandboxAiPersonalitySelect.GetItemIndex(VariedAiPersonalityId);
        if (variedIndex >= 0) _startSandboxAiPersonalitySelect.SetItemText(variedIndex, GameLocalization.Text("MAIN_AI_VARIED"));
        if (_startSandboxAiPersonalityDisplay is not null)
        {
            int index = _startSandboxAiPersonalityDisplay.GetItemIndex(VariedAiPersonalityId);
            if (index >= 0) _startSandboxAiPersonalityDisplay.SetItemText(index, GameLocalization.Text("MAIN_AI_VARIED"));
            int customIndex = _startSandboxAiPersonalityDisplay.GetItemIndex(CustomAiChoiceId);
            if (customIndex >= 0) _startSandboxAiPersonalityDisplay.SetItemText(customIndex, GameLocalization.Text("MAIN_AI_CUSTOM"));
        }
        foreach (AiPersonality personality in Enum.GetValues<AiPersonality>())
        {
            int index = _startSandboxAiPersonalitySelect.GetItemIndex((int)personality);
            if (index >= 0) _startSandboxAiPersonalitySelect.SetItemText(index, FormatAiPersonality(personality));
            if (_startSandboxAiPersonalityDisplay is not null)
            {
                int displayIndex = _startSandboxAiPersonalityDisplay.GetItemIndex((int)personality);
                if (displayIndex >= 0) _startSandboxAiPersonalityDisplay.SetItemText(displayIndex, FormatAiPersonality(personality));
            }
        }
        if (_startSandboxAiCustomButton is not null) _startSandboxAiCustomButton.Text = GameLocalization.Text("MAIN_AI_CUSTOM");
        if (_startSandboxAiCustomSummary is not null) _startSandboxAiCustomSummary.Text = GameLocalization.Text("MAIN_AI_CUSTOM_CONFIGURATION");
        // Descriptions are refreshed after all labels are set.
        RefreshSandboxAiDescriptions();
    }





    /// <summary>
    /// A selected card gets the accent darkened by 76% as fill and the full accent as a border 3
    /// wide. An unselected card gets a dark fill and the theme border 1 wide. Hover, pressed and
    /// focus always follow the accent, whether or not the card is selected.
    /// </summary>
    private static void ApplyStartModeButtonStyle(Button button, bool selected, Color accent)
    {
        Color fill = selected ? accent.Darkened(.76f) : new("#151E24", .98f);
        Color border = selected ? accent : GameTheme.Border;
        button.AddThemeStyleboxOverride("normal", GameTheme.Panel(fill, border, 8, selected ? 3 : 1));
        button.AddThemeStyleboxOverride("hover", GameTheme.Panel(accent.Darkened(.70f), accent.Lightened(.20f), 8, 2));
        button.AddThemeStyleboxOverride("pressed", GameTheme.Panel(accent.Darkened(.62f), accent.Lightened(.30f), 8, 3));
        button.AddThemeStyleboxOverride("focus", GameTheme.Panel(fill, accent.Lightened(.26f), 8, 3));
    }
    /// <summary>
    /// All handlers share one tween held in a closure. Each new animation kills the previous one,
    /// so a pivot tween and a scale-reset tween never run at once.
    /// </summary>
    private static void SetupStartCardHoverAnimation(Button button)
    {
        Tween? hoverTween = null;
        // Moves pivot_offset to the centre of the button over 0.08 seconds, so scaling grows and
        // shrinks the card around its middle. It runs on resize and on mouse enter so the centre
        // stays current.
        void AnimatePivot()
        {
            hoverTween?.Kill();
            hoverTween = button.CreateTween();
            hoverTween.TweenProperty(button, "pivot_offset", button.Size * .5f, .08f)
                .SetTrans(Tween.TransitionType.Cubic)
                .SetEase(Tween.EaseType.Out);
        }
        button.Resized += AnimatePivot;
        button.MouseEntered += AnimatePivot;
        // On mouse exit the scale returns to one over 0.12 seconds, using a Back transition that
        // slightly overshoots before settling.
        button.MouseExited += () =>
        {
            hoverTween?.Kill();
            hoverTween = button.CreateTween();
            hoverTween.TweenProperty(button, "scale", Vector2.One, .12f)
                .SetTrans(Tween.TransitionType.Back)
                .SetEase(Tween.EaseType.Out);
        };
    }





    /// <summary>
    /// Tutorial shares RailBlue with sandbox. Any mode not listed falls back to the theme border
    /// colour.
    /// </summary>
    private static Color GetStartModeAccent(StartGameMode mode) => mode switch
    {
        StartGameMode.Sandbox => GameTheme.RailBlue, StartGameMode.Scenario => GameTheme.Brass, StartGameMode.Tutorial => GameTheme.RailBlue,
        StartGameMode.Campaign => new("#9B83D5"), StartGameMode.IronRoad => new("#D97845"), StartGameMode.GameOfTheDay => new("#54B89A"), StartGameMode.Multiplayer => new("#66A8D8"), StartGameMode.Vista => new("#A88BD8"), _ => GameTheme.Border
    };
    /// <summary>
    /// Every node is looked up by a fixed path from this control, so renaming or moving those nodes
    /// in the scene requires updating these strings.
    /// </summary>
    private void ApplyMainShellStyles()
    {
        GetNode<Control>("MarginContainer/RootContainer").AddThemeConstantOverride("separation", 0);

        GetNode<HBoxContainer>("MarginContainer/RootContainer/HBoxContainer").AddThemeConstantOverride("separation", 6);
        GetNode<VBoxContainer>("MarginContainer/RootContainer/HBoxContainer/LeftPanel").AddThemeConstantOverride("separation", 6);
        Color shellFill = GameTheme.Surface;
        GetNode<PanelContainer>("MarginContainer/RootContainer/HBoxContainer/LeftPanel/Header").AddThemeStyleboxOverride("panel", GameTheme.Panel(shellFill, GameTheme.Border, 7, 1));
        // The inner panel uses the shell fill for both fill and border, with width 0, so it blends
        // into the header frame around it.
        GetNode<Godot.Panel>("MarginContainer/RootContainer/HBoxContainer/LeftPanel/Header/Panel").AddThemeStyleboxOverride("panel", GameTheme.Panel(shellFill, shellFill, 7, 0));
        GetNode<PanelContainer>("MarginContainer/RootContainer/HBoxContainer/LeftPanel/SelectedHexPanel").AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, 7, 1));
        GetNode<PanelContainer>("MarginContainer/RootContainer/HBoxContainer/LeftPanel/ScrollContainer/CityPanel").AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, 7, 1));
        GetNode<HBoxContainer>("MarginContainer/RootContainer/StatusBar").AddThemeConstantOverride("separation", 10);
        GetNode<VBoxContainer>("RightColumn").AddThemeConstantOverride("separation", 6);
        // An empty stylebox removes the right scroll panel's own background.
        GetNode<ScrollContainer>("RightColumn/RightPanel").AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
    }

    /// <summary>
    /// Builds a row holding a label 110 wide and a field that expands to fill the rest, then
    /// appends the row to the form. The label is added first, so it is child 0 of the row. The row
    /// is returned so the caller can show or hide the label and field together.
    /// </summary>
    private static HBoxContainer AddStartField(VBoxContainer form, string labelText, Control field)
    {
        HBoxContainer row = new(); row.AddThemeConstantOverride("separation", 12);
        Label label = new() { Text = labelText, CustomMinimumSize = new(110, 0), VerticalAlignment = VerticalAlignment.Center }; GameTheme.ApplyLabel(label, true, 13); GameTheme.ApplyBodyFont(label, 13); row.AddChild(label);
        field.SizeFlagsHorizontal = SizeFlags.ExpandFill; row.AddChild(field); form.AddChild(row); return row;
    }
    /// <summary>
    /// first and last control the corner radius: 6 on the outer side of the group and 0 elsewhere.
    /// For example, first true and last false rounds only the left corners.
    /// </summary>
    private static void ApplySandboxSourceButtonStyle(Button button, bool selected, bool first, bool last)
    {
        int radiusLeft = first ? 6 : 0, radiusRight = last ? 6 : 0;
        button.AddThemeStyleboxOverride("normal", Run(selected ? new("#392B0F") : new("#10191E"), selected ? GameTheme.Brass : new("#334249"), selected ? 2 : 1));
        button.AddThemeStyleboxOverride("hover", Run(selected ? new("#493815") : new("#17262B"), selected ? GameTheme.BrassBright : new("#5A716F"), 2));
        button.AddThemeStyleboxOverride("pressed", Run(new("#554018"), GameTheme.BrassBright, 2));
        // The disabled style copies the normal one, so a disabled button still shows whether it is
        // selected.
        button.AddThemeStyleboxOverride("disabled", Run(selected ? new("#392B0F") : new("#10191E"), selected ? GameTheme.Brass : new("#334249"), selected ? 2 : 1));
        button.AddThemeColorOverride("font_disabled_color", selected ? GameTheme.BrassBright : GameTheme.MutedText);
        button.AddThemeStyleboxOverride("focus", GameTheme.ControllerFocusStyle());
        button.AddThemeColorOverride("font_color", selected ? GameTheme.BrassBright : GameTheme.MutedText);
        button.AddThemeColorOverride("font_hover_color", selected ? new("#FFF0B8") : GameTheme.Text);
        GameTheme.ApplyBodyFont(button, 13); GameTheme.ApplyButtonPadding(button, 15, 8);
        // The local function reads radiusLeft and radiusRight from the enclosing method,
        // overriding the radius of 6 from GameTheme.Panel on each side.
        StyleBoxFlat Run(Color fill, Color border, int width) { var style = GameTheme.Panel(fill, border, 6, width); style.CornerRadiusTopLeft = style.CornerRadiusBottomLeft = radiusLeft; style.CornerRadiusTopRight = style.CornerRadiusBottomRight = radiusRight; return style; }
    }

    /// <summary>
    /// Every state uses a border 2 wide and a left content margin of 12, so the label keeps its
    /// position as the colours change.
    /// </summary>
    private static void ApplySandboxTealButtonStyle(Button button)
    {
        StyleBoxFlat Style(Color fill, Color border) { var style = GameTheme.Panel(fill, border, 6, 2); style.ContentMarginLeft = 12; return style; }
        button.AddThemeStyleboxOverride("normal", Style(new("#0B2929"), new("#236F68")));
        button.AddThemeStyleboxOverride("hover", Style(new("#103837"), new("#55C7B4")));
        button.AddThemeStyleboxOverride("pressed", Style(new("#164642"), new("#A8E5DA")));
        button.AddThemeStyleboxOverride("focus", GameTheme.ControllerFocusStyle());
        button.AddThemeColorOverride("font_color", new("#D8EEE9"));
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        GameTheme.ApplyBodyFont(button, 14);
    }

    private static void ApplySandboxInputButtonStyle(Button button)
    {
        button.AddThemeStyleboxOverride("normal", Run(new("#0A1318"), new("#34464E"), 1));
        button.AddThemeStyleboxOverride("hover", Run(new("#101D22"), new("#8F7339"), 2));
        button.AddThemeStyleboxOverride("pressed", Run(new("#1E1B11"), GameTheme.Brass, 2));
        button.AddThemeStyleboxOverride("focus", GameTheme.ControllerFocusStyle());
        button.AddThemeColorOverride("font_color", GameTheme.Text);
        button.AddThemeColorOverride("font_hover_color", GameTheme.BrassBright);
        GameTheme.ApplyBodyFont(button, 13); GameTheme.ApplyButtonPadding(button, 12, 7);

        // Each state style adds content margins of 10 on the left and right on top of the panel
        // from GameTheme.Panel.
        StyleBoxFlat Run(Color fill, Color border, int width)
        {
            var style = GameTheme.Panel(fill, border, 6, width);
            style.ContentMarginLeft = 10;
            style.ContentMarginRight = 10;
            return style;
        }
    }
}
