/*
 * Shows a modal window where the player edits a list of AI opponents, each with a name, difficulty
 * and personality, and returns the edited list. The constructor builds the fixed widget tree once.
 * ShowConfiguration refreshes the texts, rebuilds one grid row per opponent through BuildRows, and
 * pops the window up centered. Confirm reads those rows back, checks the names, hides the window
 * and raises ConfigurationConfirmed with new ScenarioAiOpponent objects. The _rows list and the
 * grid's data rows stay parallel, so the rows only hold something to confirm after
 * ShowConfiguration has run.
 */
using Godot;
using ValteBex.Economy;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Localization;
using ValteBex.Scenarios;

namespace ValteBex.UI;

public partial class SandboxAiConfigurationPanel : Window
{
    /// <summary>
    /// Fires only when both name checks pass. It receives a newly built list in row order, and by
    /// then the window is already hidden.
    /// </summary>
    public Action<IReadOnlyList<ScenarioAiOpponent>>? ConfigurationConfirmed;

    private readonly GridContainer _opponentGrid;
    private readonly Label _title;
    private readonly Label _description;
    private readonly Label _validation;
    private readonly Button _cancelButton;
    private readonly Button _confirmButton;
    /// <summary>
    /// Index i holds the editable controls for opponents[i] from the last BuildRows call. Confirm
    /// depends on this order to pair rows with trimmed names.
    /// </summary>
    private readonly List<OpponentRow> _rows = new();
    /// <summary>
    /// Both sizes are handed to ResponsiveWindow.PopupCentered on every show.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(820, 470);
    private static readonly Vector2I MinimumPanelSize = new(650, 360);

    public SandboxAiConfigurationPanel()
    {
        Visible = false;
        Transient = true;
        Exclusive = true;
        Unresizable = true;
        // Closing the window only hides it, as Cancel does, so the same instance and its controls
        // are reused on the next ShowConfiguration.
        CloseRequested += Hide;

        var panel = new PanelContainer();
        panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Surface, GameTheme.Brass, radius: 7));
        AddChild(panel);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 28);
        margin.AddThemeConstantOverride("margin_top", 24);
        margin.AddThemeConstantOverride("margin_right", 28);
        margin.AddThemeConstantOverride("margin_bottom", 22);
        panel.AddChild(margin);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 14);
        margin.AddChild(root);

        _title = new Label();
        GameTheme.ApplyBodyFont(_title, 22, true);
        _title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        root.AddChild(_title);

        _description = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(_description, true, 13);
        root.AddChild(_description);

        var scrollPanel = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        scrollPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, radius: 5));
        var scrollMargin = new MarginContainer();
        scrollMargin.AddThemeConstantOverride("margin_left", 14);
        scrollMargin.AddThemeConstantOverride("margin_top", 12);
        scrollMargin.AddThemeConstantOverride("margin_right", 14);
        scrollMargin.AddThemeConstantOverride("margin_bottom", 12);
        scrollPanel.AddChild(scrollMargin);

        // The four columns match the header order: rival number, name, difficulty, personality.
        // Every opponent adds exactly four children, which keeps each row aligned.
        _opponentGrid = new GridContainer { Columns = 4, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _opponentGrid.AddThemeConstantOverride("h_separation", 12);
        _opponentGrid.AddThemeConstantOverride("v_separation", 10);
        scrollMargin.AddChild(_opponentGrid);
        root.AddChild(scrollPanel);

        // Stays hidden until a check in Confirm fails. Typing in any name field hides it again.
        _validation = new Label { Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(_validation, false, 12);
        _validation.AddThemeColorOverride("font_color", GameTheme.Danger);
        root.AddChild(_validation);

        var buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        buttons.AddThemeConstantOverride("separation", 10);
        _cancelButton = new Button { CustomMinimumSize = new Vector2(110, 40) };
        GameTheme.ApplyButton(_cancelButton);
        GameTheme.ApplyButtonPadding(_cancelButton, 18, 7);
        _cancelButton.Pressed += Hide;
        buttons.AddChild(_cancelButton);
        _confirmButton = new Button { CustomMinimumSize = new Vector2(170, 40) };
        GameTheme.ApplyAccentButton(_confirmButton);
        GameTheme.ApplyButtonPadding(_confirmButton, 20, 7);
        // Confirm hides the window only on success, so a failed check leaves the panel open with
        // the message showing.
        _confirmButton.Pressed += Confirm;
        buttons.AddChild(_confirmButton);
        root.AddChild(buttons);
    }

    public void ShowConfiguration(IReadOnlyList<ScenarioAiOpponent> opponents)
    {
        // All texts are set on each show rather than in the constructor, so they follow the
        // current localization every time the panel opens.
        Title = GameLocalization.Text("MAIN_AI_CONFIGURATION_TITLE");
        _title.Text = GameLocalization.Text("MAIN_AI_CONFIGURATION_TITLE");
        _description.Text = GameLocalization.Text("MAIN_AI_CONFIGURATION_DESCRIPTION");
        _cancelButton.Text = GameLocalization.Text("Cancel");
        _confirmButton.Text = GameLocalization.Text("MAIN_AI_CONFIRM_CONFIGURATION");
        _validation.Visible = false;
        BuildRows(opponents);
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        // The focus grab is deferred so it runs after the popup call has taken effect. It is
        // skipped when there are no opponents.
        if (_rows.Count > 0) Callable.From(_rows[0].Name.GrabFocus).CallDeferred();
    }

    private void BuildRows(IReadOnlyList<ScenarioAiOpponent> opponents)
    {
        // QueueFree frees the old children later, but _rows is cleared at once, so Confirm can
        // never read stale controls.
        foreach (var child in _opponentGrid.GetChildren())
            child.QueueFree();
        _rows.Clear();

        // The blank header sits above the rival-number column and keeps the header row at four
        // cells.
        _opponentGrid.AddChild(CreateHeader(""));
        _opponentGrid.AddChild(CreateHeader(GameLocalization.Text("MAIN_AI_NAME")));
        _opponentGrid.AddChild(CreateHeader(GameLocalization.Text("MAIN_AI_LEVEL")));
        _opponentGrid.AddChild(CreateHeader(GameLocalization.Text("MAIN_AI_STYLE")));
        for (var i = 0; i < opponents.Count; i++)
        {
            var opponent = opponents[i];
            // Numbering is 1-based, so the opponent at index 0 is shown as rival 1.
            var number = new Label
            {
                Text = GameLocalization.Format("MAIN_AI_RIVAL_NUMBER", i + 1),
                VerticalAlignment = VerticalAlignment.Center,
                CustomMinimumSize = new Vector2(48, 36)
            };
            GameTheme.ApplyLabel(number, true, 12);
            _opponentGrid.AddChild(number);

            var nameEdit = new LineEdit
            {
                Text = opponent.Name,
                CustomMinimumSize = new Vector2(210, 36),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                MaxLength = 32
            };
            // MaxLength caps names at 32 characters.
            nameEdit.TextChanged += _ => _validation.Visible = false;
            _opponentGrid.AddChild(nameEdit);

            var difficulty = new OptionButton { CustomMinimumSize = new Vector2(145, 36) };
            // Item IDs are the enum's integer values. Selection uses GetItemIndex, and Confirm
            // uses GetItemId, so the mapping holds even if the enum values are not 0..n-1.
            foreach (var entry in Enum.GetValues<AiDifficulty>())
                difficulty.AddItem(GameLocalization.AiDifficultyName(entry), (int)entry);
            difficulty.Select(difficulty.GetItemIndex((int)opponent.Difficulty));
            _opponentGrid.AddChild(difficulty);

            var personality = new OptionButton { CustomMinimumSize = new Vector2(190, 36) };
            foreach (var entry in Enum.GetValues<AiPersonality>())
                personality.AddItem(GameLocalization.AiPersonalityName(entry), (int)entry);
            personality.Select(personality.GetItemIndex((int)opponent.Personality));
            _opponentGrid.AddChild(personality);

            _rows.Add(new OpponentRow(nameEdit, difficulty, personality));
        }
    }

    private void Confirm()
    {
        // Names are trimmed once here, and the trimmed form is what gets stored in the result.
        var names = _rows.Select(row => row.Name.Text.Trim()).ToList();
        if (names.Any(string.IsNullOrWhiteSpace))
        {
            ShowValidation("MAIN_AI_NAME_REQUIRED");
            return;
        }
        // Duplicates are compared without regard to case. For example, "Rex" and " rex " trim to
        // "Rex" and "rex", which count as one distinct name against two entries, so the check
        // fails. An empty row list passes both checks and yields an empty result.
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count)
        {
            ShowValidation("MAIN_AI_NAMES_UNIQUE");
            return;
        }
        var opponents = _rows.Select((row, index) => new ScenarioAiOpponent
        {
            Name = names[index],
            Difficulty = (AiDifficulty)row.Difficulty.GetItemId(row.Difficulty.Selected),
            Personality = (AiPersonality)row.Personality.GetItemId(row.Personality.Selected)
        }).ToList();
        // The window is hidden before the callback runs, so a handler can open other windows
        // without this exclusive one in the way.
        Hide();
        ConfigurationConfirmed?.Invoke(opponents);
    }

    private void ShowValidation(string key)
    {
        _validation.Text = GameLocalization.Text(key);
        _validation.Visible = true;
    }

    /// <summary>
    /// Header labels use a smaller font at size 11 and the brass color to set them apart from the
    /// data rows.
    /// </summary>
    private static Label CreateHeader(string text)
    {
        var label = new Label { Text = text };
        GameTheme.ApplyLabel(label, true, 11);
        label.AddThemeColorOverride("font_color", GameTheme.Brass);
        return label;
    }

    /// <summary>
    /// Holds one grid row's three editable controls; the number label is not kept because Confirm
    /// never reads it.
    /// </summary>
    private sealed record OpponentRow(LineEdit Name, OptionButton Difficulty, OptionButton Personality);
}
