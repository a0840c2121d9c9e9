/*
 * Provides a debug-build-only editor with a form of common scenario fields on one side and the
 * complete scenario JSON on the other. The JSON text is the document itself. LoadFormFromJson
 * parses it through GameScenarioJson and copies values into the controls. TryApplyFormToJson
 * writes the form values into the raw JsonNode tree, so keys the form does not know are kept, then
 * round-trips the tree through GameScenarioJson to validate and reformat it. Saving applies the
 * form, checks the years, and then either writes the file directly or stores a pending path and
 * waits for the overwrite dialog to confirm.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using ValteBex.Auctions;
using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.UI;

/// <summary>Debug-only level editor for scenario JSON and generated map settings.</summary>
public partial class ScenarioDesigner : Control
{
    private const string ScenariosDirectory = "res://Scenarios";
    /// <summary>
    /// Used for new documents and whenever the file input normalizes to an empty name.
    /// </summary>
    private const string DefaultFileName = "new-scenario.json";
    /// <summary>
    /// Holds resource paths in the same order as the _scenarioSelect items, so a dropdown index is
    /// also an index into this list; RefreshScenarioList rebuilds both together.
    /// </summary>
    private readonly List<string> _scenarioPaths = new();

    /// <summary>
    /// The controls start as null! because BuildUi assigns every one during _Ready before any
    /// handler can run.
    /// </summary>
    private OptionButton _scenarioSelect = null!;
    private LineEdit _fileInput = null!;
    private LineEdit _idInput = null!;
    private LineEdit _nameInput = null!;
    private TextEdit _descriptionInput = null!;
    private LineEdit _briefingImageInput = null!;
    private SpinBox _difficultyInput = null!;

    private OptionButton _mapKindInput = null!;
    private LineEdit _mapPathInput = null!;
    private LineEdit _mapProviderInput = null!;
    private SpinBox _seedInput = null!;
    private OptionButton _cityNameStyleInput = null!;
    private SpinBox _mapWidthInput = null!;
    private SpinBox _mapHeightInput = null!;
    private SpinBox _cityCountInput = null!;
    private SpinBox _citySpacingInput = null!;

    private SpinBox _startingYearInput = null!;
    private SpinBox _endYearInput = null!;
    private SpinBox _startingCashInput = null!;
    private OptionButton _companyStartModeInput = null!;
    private SpinBox _playerCountInput = null!;
    private SpinBox _trackCostInput = null!;
    private SpinBox _trackBuildTimeInput = null!;
    private CheckBox _advisorInput = null!;
    private CheckBox _publicContractsInput = null!;
    private CheckBox _disableAiInput = null!;
    private CheckBox _disableAuctionsInput = null!;
    private CheckBox _disableTrainAgingInput = null!;
    private CheckBox _territoryExpansionInput = null!;

    private OptionButton _victoryTypeInput = null!;
    private TextEdit _victoryDescriptionInput = null!;
    private SpinBox _targetAmountInput = null!;
    private SpinBox _targetYearInput = null!;
    private OptionButton _resourceInput = null!;
    private CheckBox _continueAfterVictoryInput = null!;
    private SpinBox _bronzeScoreInput = null!;
    private SpinBox _silverScoreInput = null!;
    private SpinBox _goldScoreInput = null!;

    /// <summary>
    /// Holds the whole scenario document; the form controls show and edit only a subset of it.
    /// </summary>
    private CodeEdit _jsonInput = null!;
    private Label _statusLabel = null!;
    private ConfirmationDialog _overwriteDialog = null!;
    /// <summary>
    /// Keeps the absolute target path between SaveScenario finding an existing file and
    /// ConfirmOverwrite writing it; ConfirmOverwrite clears it when it finishes.
    /// </summary>
    private string? _pendingSavePath;
    /// <summary>
    /// Stays false until BuildUi has created the controls, so RefreshScenarioList does nothing
    /// before then.
    /// </summary>
    private bool _readyForEditing;

    public override void _Ready()
    {
        // In a release build the node is queued for deletion, and the return stops it from
        // building any UI in the meantime.
        if (!OS.IsDebugBuild())
        {
            QueueFree();
            return;
        }

        // The order matters: the controls must exist before the flag is set, the list refresh
        // needs the flag, and the editor then starts filled with a default document.
        BuildUi();
        _readyForEditing = true;
        RefreshScenarioList();
        CreateNewScenario();
    }

    private void BuildUi()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        GameTheme.ApplyTooltipTheme(this);

        var background = new PanelContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        // Draws the full-size backdrop; the layout containers below sit inside it.
        background.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Background, GameTheme.Brass, 6));
        AddChild(background);
        background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var margin = new MarginContainer();
        // Gives the margin container the same 12-pixel inset on all four sides through its theme
        // constants.
        foreach (var property in new[] { "margin_left", "margin_top", "margin_right", "margin_bottom" })
            margin.AddThemeConstantOverride(property, 12);
        background.AddChild(margin);

        var root = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        root.AddThemeConstantOverride("separation", 10);
        margin.AddChild(root);

        var heading = new Label { Text = "Scenario Designer" };
        heading.AddThemeFontOverride("font", GameTheme.DisplayBoldFont);
        heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        heading.AddThemeFontSizeOverride("font_size", 26);
        root.AddChild(heading);

        var toolbar = new HBoxContainer();
        toolbar.AddThemeConstantOverride("separation", 8);
        root.AddChild(toolbar);
        _scenarioSelect = new OptionButton
        {
            CustomMinimumSize = new Vector2(310, 36),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = "Scenarios discovered in the Scenarios directory."
        };
        toolbar.AddChild(_scenarioSelect);
        // Each toolbar button calls its method directly on Pressed; only Save gets the accent
        // style.
        AddButton(toolbar, "Refresh", RefreshScenarioList);
        AddButton(toolbar, "Load", LoadSelectedScenario);
        AddButton(toolbar, "New", CreateNewScenario);
        AddButton(toolbar, "Validate JSON", ValidateJson);
        AddButton(toolbar, "JSON → Form", LoadFormFromJson);
        AddButton(toolbar, "Form → JSON", ApplyFormToJson);
        AddButton(toolbar, "Save", SaveScenario, true);

        // The split starts 570 pixels in, leaving room for the form pane and its 520-pixel minimum
        // width.
        var split = new HSplitContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SplitOffset = 570
        };
        root.AddChild(split);

        var editorPanel = new PanelContainer { CustomMinimumSize = new Vector2(520, 0) };
        editorPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.BorderStrong, 6));
        split.AddChild(editorPanel);
        var editorMargin = new MarginContainer();
        foreach (var property in new[] { "margin_left", "margin_top", "margin_right", "margin_bottom" })
            editorMargin.AddThemeConstantOverride(property, 10);
        editorPanel.AddChild(editorMargin);
        var scroll = new ScrollContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        editorMargin.AddChild(scroll);
        var form = new VBoxContainer { CustomMinimumSize = new Vector2(485, 0), SizeFlagsHorizontal = SizeFlags.ExpandFill };
        form.AddThemeConstantOverride("separation", 7);
        scroll.AddChild(form);

        AddSection(form, "FILE & BRIEFING");
        // These starting values are replaced almost at once, because _Ready calls
        // CreateNewScenario.
        _fileInput = AddLineEdit(form, "File in Scenarios/", DefaultFileName);
        _idInput = AddLineEdit(form, "Scenario id", "new-scenario");
        _nameInput = AddLineEdit(form, "Name", "New Scenario");
        _descriptionInput = AddTextEdit(form, "Description", 76);
        _briefingImageInput = AddLineEdit(form, "Briefing image", "");
        // The spin boxes refuse values outside their ranges, so a loaded value outside a range is
        // clamped when the form shows it. A later Form → JSON then writes the clamped number.
        _difficultyInput = AddSpinBox(form, "Difficulty (1–5)", 1, 5, 1, 1);

        AddSection(form, "MAP");
        // Items are added in Enum.GetValues order, and SelectEnum and SelectedEnum depend on that
        // order to turn an item index into a value and back.
        _mapKindInput = AddEnumOptions<ScenarioMapKind>(form, "Source");
        _mapPathInput = AddLineEdit(form, "Loaded map path", "res://Maps/small.json");
        _mapProviderInput = AddLineEdit(form, "Provider id", "");
        // Seeds can be at least 1 and at most int.MaxValue, so the value always fits the int cast
        // used when applying the form.
        _seedInput = AddSpinBox(form, "Random seed", 1, int.MaxValue, 1, 1);
        _cityNameStyleInput = AddEnumOptions<CityNameStyle>(form, "Town names");
        _mapWidthInput = AddSpinBox(form, "Width", 1, 200, 1, 80);
        _mapHeightInput = AddSpinBox(form, "Height", 1, 200, 1, 30);
        _cityCountInput = AddSpinBox(form, "Towns", 0, 200, 1, 24);
        _citySpacingInput = AddSpinBox(form, "Town spacing", 0, 30, 1, 4);

        AddSection(form, "RULES & PLAYERS");
        // The starting year cannot go below 1820, while the end year field accepts values from
        // 1700.
        _startingYearInput = AddSpinBox(form, "Starting year", 1820, 2200, 1, 1820);
        _endYearInput = AddSpinBox(form, "End year", 1700, 2300, 1, 1830);
        // Cash moves in steps of 50 and is shown with a "£" prefix; the form writes it to JSON as
        // a decimal.
        _startingCashInput = AddSpinBox(form, "Starting cash", 0, 1000000000, 50, 1500, "£");
        _companyStartModeInput = AddEnumOptions<CompanyStartMode>(form, "Company start");
        _playerCountInput = AddSpinBox(form, "Total players", 1, 12, 1, 4);
        // Both multipliers move in steps of 0.05, from 0 to 100.
        _trackCostInput = AddSpinBox(form, "Track cost multiplier", 0, 100, .05, 1);
        _trackBuildTimeInput = AddSpinBox(form, "Build time multiplier", 0, 100, .05, 1);
        _advisorInput = AddCheckBox(form, "Advisor mode enabled");
        _publicContractsInput = AddCheckBox(form, "Public contracts enabled");
        _disableAiInput = AddCheckBox(form, "Disable AI decisions");
        _disableAuctionsInput = AddCheckBox(form, "Disable auctions");
        _disableTrainAgingInput = AddCheckBox(form, "Disable train aging");
        _territoryExpansionInput = AddCheckBox(form, "Enable territory expansion");

        AddSection(form, "VICTORY");
        _victoryTypeInput = AddEnumOptions<ScenarioVictoryConditionType>(form, "Condition");
        _victoryDescriptionInput = AddTextEdit(form, "Player-facing description", 64);
        // A value of 0 here reaches SetOptionalNumber, which writes the JSON key as null.
        _targetAmountInput = AddSpinBox(form, "Target amount (0 = unset)", 0, 1000000000, 1, 0);
        _targetYearInput = AddSpinBox(form, "Target year (0 = unset)", 0, 2300, 1, 0);
        // Index 0 is a "None" entry, so each enum member sits one place later than its position in
        // Enum.GetValues.
        _resourceInput = AddOptionalEnumOptions<ResourceType>(form, "Cargo resource");
        _continueAfterVictoryInput = AddCheckBox(form, "Allow winner to continue");

        AddSection(form, "MEDAL SCORES");
        // Medal thresholds are at least 1, so a loaded score of 0 is shown as 1.
        _bronzeScoreInput = AddSpinBox(form, "Bronze", 1, 1000000000, 1, 1);
        _silverScoreInput = AddSpinBox(form, "Silver", 1, 1000000000, 1, 1);
        _goldScoreInput = AddSpinBox(form, "Gold", 1, 1000000000, 1, 1);
        var notes = new Label
        {
            Text = "AI personalities, detailed medal requirements, contracts, train overrides and scripted stages remain editable in Advanced JSON.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        GameTheme.ApplyLabel(notes, true, 12);
        form.AddChild(notes);

        var jsonPanel = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        jsonPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.BorderStrong, 6));
        split.AddChild(jsonPanel);
        var jsonMargin = new MarginContainer();
        foreach (var property in new[] { "margin_left", "margin_top", "margin_right", "margin_bottom" })
            jsonMargin.AddThemeConstantOverride(property, 10);
        jsonPanel.AddChild(jsonMargin);
        var jsonBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        jsonBox.AddThemeConstantOverride("separation", 7);
        jsonMargin.AddChild(jsonBox);
        var jsonHeading = new Label { Text = "ADVANCED JSON" };
        jsonHeading.AddThemeFontOverride("font", GameTheme.DisplayBoldFont);
        jsonHeading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        jsonHeading.AddThemeFontSizeOverride("font_size", 19);
        jsonBox.AddChild(jsonHeading);
        var jsonNotes = new Label
        {
            Text = "This is the complete scenario document. Validate after editing; JSON → Form imports common fields without removing advanced content.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        GameTheme.ApplyLabel(jsonNotes, true, 12);
        jsonBox.AddChild(jsonNotes);
        // The code editor holds the raw document; every parse, validation and save starts from its
        // Text.
        _jsonInput = new CodeEdit
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            PlaceholderText = "Scenario JSON",
            MinimapDraw = true
        };
        _jsonInput.AddThemeFontSizeOverride("font_size", 14);
        jsonBox.AddChild(_jsonInput);

        // One shared status line reports the result of every action, coloured by SetStatus.
        _statusLabel = new Label { Text = "Ready.", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(0, 24) };
        GameTheme.ApplyLabel(_statusLabel, true, 13);
        root.AddChild(_statusLabel);

        // Pressing Overwrite calls ConfirmOverwrite, which writes the file that SaveScenario left
        // in _pendingSavePath.
        _overwriteDialog = new RailConfirmationDialog
        {
            Title = "Overwrite scenario?",
            OkButtonText = "Overwrite"
        };
        _overwriteDialog.Confirmed += ConfirmOverwrite;
        AddChild(_overwriteDialog);
    }

    private void RefreshScenarioList()
    {
        // This guard matters because the Refresh button and _Ready can reach this method, and the
        // controls may not exist yet.
        if (!_readyForEditing)
            return;

        // The current selection is kept by path, not by index, so after re-sorting the same file
        // stays selected if it still exists.
        var previousPath = GetSelectedScenarioPath();
        _scenarioPaths.Clear();
        _scenarioPaths.AddRange(GameContent.GetJsonPaths(ScenariosDirectory).OrderBy(path => path, StringComparer.OrdinalIgnoreCase));
        _scenarioSelect.Clear();
        foreach (var path in _scenarioPaths)
            _scenarioSelect.AddItem(DisplayPath(path));
        // The comparison ignores case; if the old path is gone, the first file is selected. With
        // no files nothing is selected, and GetSelectedScenarioPath then returns null.
        var previousIndex = _scenarioPaths.FindIndex(path => string.Equals(path, previousPath, StringComparison.OrdinalIgnoreCase));
        if (previousIndex >= 0)
            _scenarioSelect.Select(previousIndex);
        else if (_scenarioPaths.Count > 0)
            _scenarioSelect.Select(0);
        SetStatus($"Found {_scenarioPaths.Count} scenario file(s).", success: true);
    }

    private void LoadSelectedScenario()
    {
        var path = GetSelectedScenarioPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            SetStatus("No scenario file is selected.", error: true);
            return;
        }

        try
        {
            var json = GameContent.ReadAllText(path);
            // The parsed result is thrown away; this call only checks the file. If it throws, the
            // editor text and file name stay as they were.
            GameScenarioJson.FromJson(json);
            _jsonInput.Text = json;
            // Only the file name is kept, because saving always puts it back under
            // ScenariosDirectory.
            _fileInput.Text = Path.GetFileName(path);
            // LoadFormFromJson sets its own status, which the next line replaces with the load
            // message.
            LoadFormFromJson();
            SetStatus($"Loaded {DisplayPath(path)}.", success: true);
        }
        catch (Exception ex)
        {
            SetStatus($"Could not load scenario: {ex.Message}", error: true);
        }
    }

    private void CreateNewScenario()
    {
        // The default document loads a bundled map and gives the victory type its enum zero value.
        // Every property not set here comes from the GameScenario defaults.
        var scenario = new GameScenario
        {
            Id = "new-scenario",
            Name = "New Scenario",
            Description = "Describe the contest and its objective.",
            Map = new ScenarioMapDefinition
            {
                Kind = ScenarioMapKind.Load,
                Path = "res://Maps/small.json"
            },
            Rules = new ScenarioRules { StartingYear = 1820, EndYear = 1830 },
            Victory = new ScenarioVictoryCondition { Type = default, Description = "Highest net worth at the end year wins." }
        };
        _fileInput.Text = DefaultFileName;
        // Serializing the whole model gives the new document the full set of keys, not just the
        // ones set above.
        _jsonInput.Text = GameScenarioJson.ToJson(scenario);
        // Filling the form from that text makes the form and the JSON agree from the start.
        LoadFormFromJson();
        SetStatus("Created an unsaved scenario document.", success: true);
    }

    private void ValidateJson()
    {
        try
        {
            // Only parses; the editor text is never rewritten here.
            var scenario = GameScenarioJson.FromJson(_jsonInput.Text);
            SetStatus($"Valid scenario: {scenario.Name} ({scenario.Id}).", success: true);
        }
        catch (Exception ex)
        {
            SetStatus($"Scenario JSON is invalid: {ex.Message}", error: true);
        }
    }

    private void LoadFormFromJson()
    {
        try
        {
            // Values are read from the parsed model, and the JSON text itself is not touched, so
            // advanced sections stay exactly as written.
            var scenario = GameScenarioJson.FromJson(_jsonInput.Text);
            _idInput.Text = scenario.Id;
            _nameInput.Text = scenario.Name;
            _descriptionInput.Text = scenario.Description;
            _briefingImageInput.Text = scenario.BriefingImagePath;
            _difficultyInput.Value = scenario.DifficultyRating;

            SelectEnum(_mapKindInput, scenario.Map.Kind);
            _mapPathInput.Text = scenario.Map.Path;
            _mapProviderInput.Text = scenario.Map.Provider;
            _seedInput.Value = scenario.Map.Random.Seed;
            SelectEnum(_cityNameStyleInput, scenario.Map.Random.CityNameStyle);
            // ResolveOptions supplies the generator's effective settings, so a missing width,
            // height, town count or spacing shows the value the generator would use. Applying the
            // form afterwards writes that number into the JSON explicitly.
            var resolved = WorldRandomGenerator.ResolveOptions(scenario.Map.Random);
            _mapWidthInput.Value = scenario.Map.Random.Width ?? resolved.Width;
            _mapHeightInput.Value = scenario.Map.Random.Height ?? resolved.Height;
            _cityCountInput.Value = scenario.Map.Random.CityCount ?? resolved.CityCount;
            _citySpacingInput.Value = scenario.Map.Random.MinimumCitySpacing ?? resolved.MinimumCitySpacing;

            _startingYearInput.Value = scenario.Rules.StartingYear;
            _endYearInput.Value = scenario.Rules.EndYear;
            _startingCashInput.Value = (double)scenario.Rules.StartingPlayerCash;
            SelectEnum(_companyStartModeInput, scenario.Rules.CompanyStartMode);
            // Shows how many entries the parsed Players collection holds, while applying the form
            // writes this field to a "count" key inside a "players" object.
            _playerCountInput.Value = scenario.Players.Count;
            _trackCostInput.Value = (double)scenario.Rules.TrackCostMultiplier;
            _trackBuildTimeInput.Value = scenario.Rules.TrackBuildTimeMultiplier;
            _advisorInput.ButtonPressed = scenario.Rules.AdvisorModeEnabled;
            _publicContractsInput.ButtonPressed = scenario.Rules.PublicContracts.Enabled;
            _disableAiInput.ButtonPressed = scenario.Rules.DisableAiDecisions;
            _disableAuctionsInput.ButtonPressed = scenario.Rules.DisableAuctions;
            _disableTrainAgingInput.ButtonPressed = scenario.Rules.DisableTrainAging;
            _territoryExpansionInput.ButtonPressed = scenario.Rules.EnableTerritoryExpansion;

            SelectEnum(_victoryTypeInput, scenario.Victory.Type);
            _victoryDescriptionInput.Text = scenario.Victory.Description;
            // A null target is shown as 0, which matches the "0 = unset" labels and turns back
            // into null when applied.
            _targetAmountInput.Value = (double)(scenario.Victory.TargetAmount ?? 0);
            _targetYearInput.Value = scenario.Victory.TargetYear ?? 0;
            // A null resource selects the "None" item at index 0.
            SelectOptionalEnum(_resourceInput, scenario.Victory.Resource);
            _continueAfterVictoryInput.ButtonPressed = scenario.Victory.AllowHumanWinnerToContinue;
            _bronzeScoreInput.Value = (double)scenario.Medals.Bronze.MinimumScore;
            _silverScoreInput.Value = (double)scenario.Medals.Silver.MinimumScore;
            _goldScoreInput.Value = (double)scenario.Medals.Gold.MinimumScore;
            SetStatus("Imported the common fields from JSON. Advanced fields were left intact.", success: true);
        }
        catch (Exception ex)
        {
            SetStatus($"Could not import JSON: {ex.Message}", error: true);
        }
    }

    /// <summary>
    /// The button handler ignores the success flag; SaveScenario calls TryApplyFormToJson directly
    /// because it needs that flag.
    /// </summary>
    private void ApplyFormToJson() => TryApplyFormToJson();

    private bool TryApplyFormToJson()
    {
        try
        {
            // Parse returns null for the literal "null", and AsObject throws for an array or
            // scalar, so any root that is not an object ends up in the catch below.
            var root = JsonNode.Parse(_jsonInput.Text)?.AsObject()
                ?? throw new InvalidOperationException("Scenario JSON must contain an object.");
            // An existing schemaVersion is kept; only a missing or null one becomes 1.
            root["schemaVersion"] ??= 1;
            // RequiredText throws for blank input; the catch turns that into a status message and
            // leaves the editor text unchanged.
            root["id"] = RequiredText(_idInput, "Scenario id");
            root["name"] = RequiredText(_nameInput, "Name");
            root["description"] = _descriptionInput.Text.Trim();
            root["briefingImagePath"] = _briefingImageInput.Text.Trim();
            root["difficultyRating"] = (int)_difficultyInput.Value;

            // EnsureObject reuses existing objects, so only the keys written below change and the
            // other keys in each section survive.
            var map = EnsureObject(root, "map");
            // Enums are stored as member names, for example "Load", not as numbers.
            map["kind"] = SelectedEnum<ScenarioMapKind>(_mapKindInput).ToString();
            map["path"] = _mapPathInput.Text.Trim();
            map["provider"] = _mapProviderInput.Text.Trim();
            var random = EnsureObject(map, "random");
            random["seed"] = (int)_seedInput.Value;
            random["cityNameStyle"] = SelectedEnum<CityNameStyle>(_cityNameStyleInput).ToString();
            random["width"] = (int)_mapWidthInput.Value;
            random["height"] = (int)_mapHeightInput.Value;
            random["cityCount"] = (int)_cityCountInput.Value;
            random["minimumCitySpacing"] = (int)_citySpacingInput.Value;

            var rules = EnsureObject(root, "rules");
            rules["startingYear"] = (int)_startingYearInput.Value;
            rules["endYear"] = (int)_endYearInput.Value;
            // DecimalValue turns the spin box's double into a decimal; for example 1500 becomes
            // 1500 and 1.05 becomes 1.05.
            rules["startingPlayerCash"] = DecimalValue(_startingCashInput);
            rules["companyStartMode"] = SelectedEnum<CompanyStartMode>(_companyStartModeInput).ToString();
            rules["trackCostMultiplier"] = DecimalValue(_trackCostInput);
            // This multiplier is written as the raw double, unlike the track cost multiplier,
            // which is converted to a decimal.
            rules["trackBuildTimeMultiplier"] = _trackBuildTimeInput.Value;
            rules["advisorModeEnabled"] = _advisorInput.ButtonPressed;
            rules["disableAiDecisions"] = _disableAiInput.ButtonPressed;
            rules["disableAuctions"] = _disableAuctionsInput.ButtonPressed;
            rules["disableTrainAging"] = _disableTrainAgingInput.ButtonPressed;
            rules["enableTerritoryExpansion"] = _territoryExpansionInput.ButtonPressed;
            var contracts = EnsureObject(rules, "publicContracts");
            contracts["enabled"] = _publicContractsInput.ButtonPressed;

            var players = EnsureObject(root, "players");
            players["count"] = (int)_playerCountInput.Value;

            var victory = EnsureObject(root, "victory");
            victory["type"] = SelectedEnum<ScenarioVictoryConditionType>(_victoryTypeInput).ToString();
            victory["description"] = _victoryDescriptionInput.Text.Trim();
            // A value of 0 is written as JSON null; for example a target year of 1900 is written
            // as 1900, and 0 is written as null.
            SetOptionalNumber(victory, "targetAmount", DecimalValue(_targetAmountInput));
            SetOptionalNumber(victory, "targetYear", (int)_targetYearInput.Value);
            var resource = SelectedOptionalEnum<ResourceType>(_resourceInput);
            // Choosing "None" writes an explicit JSON null instead of removing the key.
            victory["resource"] = resource is null ? null : JsonValue.Create(resource.Value.ToString());
            victory["allowHumanWinnerToContinue"] = _continueAfterVictoryInput.ButtonPressed;

            var medals = EnsureObject(root, "medals");
            // EnsureObject returns the child object, so each medal's minimumScore can be set in
            // one line even if that medal object was missing.
            EnsureObject(medals, "bronze")["minimumScore"] = DecimalValue(_bronzeScoreInput);
            EnsureObject(medals, "silver")["minimumScore"] = DecimalValue(_silverScoreInput);
            EnsureObject(medals, "gold")["minimumScore"] = DecimalValue(_goldScoreInput);

            // The round trip checks the edited tree against the scenario model and reformats it.
            // The editor text is replaced only if parsing succeeds; on failure it keeps the
            // previous text.
            var scenario = GameScenarioJson.FromJson(root.ToJsonString());
            _jsonInput.Text = GameScenarioJson.ToJson(scenario);
            SetStatus("Applied the form and validated the complete scenario.", success: true);
            return true;
        }
        catch (Exception ex)
        {
            SetStatus($"Could not apply form: {ex.Message}", error: true);
            return false;
        }
    }

    private void SaveScenario()
    {
        // Applying first means the saved file includes form edits that were never applied. A
        // failure has already set an error status, so the method just returns.
        if (!TryApplyFormToJson())
            return;

        GameScenario scenario;
        try
        {
            // After a successful apply, this reparses the normalized text that TryApplyFormToJson
            // just wrote.
            scenario = GameScenarioJson.FromJson(_jsonInput.Text);
        }
        catch (Exception ex)
        {
            SetStatus($"Scenario was not saved: {ex.Message}", error: true);
            return;
        }
        // The year order is checked only when saving; equal years pass, for example 1820 to 1820.
        if (scenario.Rules.EndYear < scenario.Rules.StartingYear)
        {
            SetStatus("Scenario was not saved: end year cannot be before starting year.", error: true);
            return;
        }

        var fileName = NormalizeFileName(_fileInput.Text);
        // The cleaned name is shown back in the field, so the user sees exactly which file will be
        // written.
        _fileInput.Text = fileName;
        var resourcePath = ScenariosDirectory + "/" + fileName;
        var absolutePath = ProjectSettings.GlobalizePath(resourcePath);
        // If the file already exists, nothing is written now; the path is stored and the dialog
        // asks first, and ConfirmOverwrite does the write.
        if (File.Exists(absolutePath))
        {
            _pendingSavePath = absolutePath;
            _overwriteDialog.DialogText = $"{DisplayPath(resourcePath)} already exists. Replace it?";
            _overwriteDialog.PopupCentered(new Vector2I(520, 190));
            return;
        }

        WriteScenario(scenario, absolutePath, resourcePath);
    }

    private void ConfirmOverwrite()
    {
        // Does nothing if no save is waiting for confirmation.
        if (string.IsNullOrWhiteSpace(_pendingSavePath))
            return;

        try
        {
            // The document is parsed again from the current editor text at confirmation time, not
            // taken from the object SaveScenario built.
            var scenario = GameScenarioJson.FromJson(_jsonInput.Text);
            // The resource path is rebuilt from the file name so the list selection and status
            // message use the same form as RefreshScenarioList.
            var resourcePath = ScenariosDirectory + "/" + Path.GetFileName(_pendingSavePath);
            WriteScenario(scenario, _pendingSavePath, resourcePath);
        }
        finally
        {
            // The finally block clears the pending path even if parsing throws, so a later
            // confirmation cannot reuse an old target.
            _pendingSavePath = null;
        }
    }

    private void WriteScenario(GameScenario scenario, string absolutePath, string resourcePath)
    {
        try
        {
            // After writing, the editor shows the serialized model, and the list is refreshed so a
            // newly created file appears.
            GameScenarioJson.Save(scenario, absolutePath);
            _jsonInput.Text = GameScenarioJson.ToJson(scenario);
            RefreshScenarioList();
            // RefreshScenarioList restores the previous selection and sets its own status; this
            // step selects the file just saved, and the status below replaces the refresh message.
            var index = _scenarioPaths.FindIndex(path => string.Equals(path, resourcePath, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                _scenarioSelect.Select(index);
            SetStatus($"Saved {DisplayPath(resourcePath)}.", success: true);
        }
        catch (Exception ex)
        {
            SetStatus($"Could not save scenario: {ex.Message}", error: true);
        }
    }

    private string? GetSelectedScenarioPath()
    {
        var index = _scenarioSelect.Selected;
        // Selected is -1 when nothing is chosen; the bounds check also returns null if the
        // dropdown and the path list ever differ in length.
        return index >= 0 && index < _scenarioPaths.Count ? _scenarioPaths[index] : null;
    }

    private static string NormalizeFileName(string? input)
    {
        // Only the last path segment is kept; for example " sub/desert " becomes "desert" and then
        // "desert.json", while a blank input or a trailing slash falls back to DefaultFileName.
        var fileName = Path.GetFileName(input?.Trim() ?? "");
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = DefaultFileName;
        // The extension check ignores case, so "Map.JSON" is left as it is.
        if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            fileName += ".json";
        return fileName;
    }

    private static string DisplayPath(string path)
        => path.Replace("res://", "", StringComparison.OrdinalIgnoreCase).Replace('\\', '/');

    private static JsonObject EnsureObject(JsonObject parent, string name)
    {
        // A missing key, or a value that is not an object (array, number, null), is replaced by a
        // new empty object attached to the parent.
        if (parent[name] is JsonObject existing)
            return existing;
        var created = new JsonObject();
        parent[name] = created;
        return created;
    }

    private static void SetOptionalNumber(JsonObject parent, string name, decimal value)
    {
        // Any value of 0 or below sets the key to JSON null, not removing it; for example 250 is
        // written as 250 and 0 as null.
        parent[name] = value <= 0 ? null : JsonValue.Create(value);
    }

    private static string RequiredText(LineEdit input, string label)
    {
        // The trimmed text is what gets stored, so surrounding spaces never reach the JSON.
        var value = input.Text.Trim();
        if (!string.IsNullOrWhiteSpace(value))
            return value;
        throw new InvalidOperationException($"{label} is required.");
    }

    /// <summary>
    /// Formatting and parsing with the invariant culture keeps "." as the decimal separator
    /// whatever the system locale; for example 0.05 becomes the string "0.05" and then the decimal
    /// 0.05.
    /// </summary>
    private static decimal DecimalValue(SpinBox input) => decimal.Parse(input.Value.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    private void SetStatus(string message, bool error = false, bool success = false)
    {
        _statusLabel.Text = message;
        // Error wins if both flags are set; with neither flag the muted colour is used.
        _statusLabel.AddThemeColorOverride("font_color",
            error ? GameTheme.Danger : success ? GameTheme.Success : GameTheme.MutedText);
    }

    private static void AddSection(VBoxContainer parent, string title)
    {
        // A separator is added only before the second and later sections, so the first heading
        // sits at the top.
        if (parent.GetChildCount() > 0)
            parent.AddChild(new HSeparator());
        var label = new Label { Text = title };
        label.AddThemeFontOverride("font", GameTheme.DisplayBoldFont);
        label.AddThemeColorOverride("font_color", GameTheme.Brass);
        label.AddThemeFontSizeOverride("font_size", 18);
        parent.AddChild(label);
    }

    private static LineEdit AddLineEdit(VBoxContainer parent, string label, string value)
    {
        var input = new LineEdit { Text = value, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        AddField(parent, label, input);
        return input;
    }

    private static TextEdit AddTextEdit(VBoxContainer parent, string label, float height)
    {
        var input = new TextEdit
        {
            CustomMinimumSize = new Vector2(0, height),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            WrapMode = TextEdit.LineWrappingMode.Boundary
        };
        // Multi-line fields put their label above the input instead of in a side-by-side row.
        parent.AddChild(new Label { Text = label });
        parent.AddChild(input);
        return input;
    }

    private static SpinBox AddSpinBox(VBoxContainer parent, string label, double minimum, double maximum,
        double step, double value, string prefix = "")
    {
        // With AllowGreater and AllowLesser off, typed or assigned values are clamped to the
        // range.
        var input = new SpinBox
        {
            MinValue = minimum,
            MaxValue = maximum,
            Step = step,
            Value = value,
            Prefix = prefix,
            AllowGreater = false,
            AllowLesser = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        AddField(parent, label, input);
        return input;
    }

    private static OptionButton AddEnumOptions<TEnum>(VBoxContainer parent, string label) where TEnum : struct, Enum
    {
        var input = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Items are added in declaration-value order, the same order the select helpers index
        // into.
        foreach (var value in Enum.GetValues<TEnum>())
            input.AddItem(value.ToString());
        AddField(parent, label, input);
        return input;
    }

    private static OptionButton AddOptionalEnumOptions<TEnum>(VBoxContainer parent, string label) where TEnum : struct, Enum
    {
        var input = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // This extra first item is the reason the optional helpers shift indices by one.
        input.AddItem("None");
        foreach (var value in Enum.GetValues<TEnum>())
            input.AddItem(value.ToString());
        AddField(parent, label, input);
        return input;
    }

    private static CheckBox AddCheckBox(VBoxContainer parent, string label)
    {
        // Checkboxes carry their own caption, so they skip the labelled row layout.
        var input = new CheckBox { Text = label };
        parent.AddChild(input);
        return input;
    }

    private static void AddField(VBoxContainer parent, string label, Control input)
    {
        // Each row gets a 185-pixel label column so the inputs line up down the form.
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        var title = new Label
        {
            Text = label,
            CustomMinimumSize = new Vector2(185, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        GameTheme.ApplyLabel(title, true, 13);
        row.AddChild(title);
        row.AddChild(input);
        parent.AddChild(row);
    }

    private static void AddButton(Control parent, string text, Action action, bool accent = false)
    {
        var button = new Button { Text = text, CustomMinimumSize = new Vector2(92, 36) };
        // Accent styling is used only for the Save button.
        if (accent) GameTheme.ApplyAccentButton(button);
        else GameTheme.ApplyButton(button, false);
        button.Pressed += action;
        parent.AddChild(button);
    }

    private static void SelectEnum<TEnum>(OptionButton input, TEnum value) where TEnum : struct, Enum
        => input.Select(Array.IndexOf(Enum.GetValues<TEnum>(), value));

    private static TEnum SelectedEnum<TEnum>(OptionButton input) where TEnum : struct, Enum
        => Enum.GetValues<TEnum>()[Math.Max(0, input.Selected)];

    private static void SelectOptionalEnum<TEnum>(OptionButton input, TEnum? value) where TEnum : struct, Enum
        => input.Select(value is null ? 0 : Array.IndexOf(Enum.GetValues<TEnum>(), value.Value) + 1);

    private static TEnum? SelectedOptionalEnum<TEnum>(OptionButton input) where TEnum : struct, Enum
        => input.Selected <= 0 ? null : Enum.GetValues<TEnum>()[input.Selected - 1];
}
