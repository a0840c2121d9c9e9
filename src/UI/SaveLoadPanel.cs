/*
 * A Godot window that serves for both saving and loading games and reports the user's choices only
 * through its three events. _Ready builds the controls once. OpenForSave and OpenForLoad set the
 * shared _saving mode, fill the tree from the given summaries and pop the window up centred.
 * Choosing a row rebuilds a summary from that row into _selected. The primary button, Enter in the
 * name field and row activation all go through ActivatePrimary. Delete goes through a confirmation
 * dialog first, and _Ready must run before either Open method because they use the controls it
 * creates.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Localization;
using ValteBex.Saving;

namespace ValteBex.UI;

public partial class SaveLoadPanel : Window
{
    /// <summary>
    /// Both sizes are passed to ResponsiveWindow.PopupCentered each time the panel opens, and
    /// MinimumSize also becomes the window's MinSize.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(920, 620);
    private static readonly Vector2I MinimumSize = new(680, 430);

    /// <summary>
    /// These controls are created in _Ready rather than the constructor, hence the null!
    /// initialisers.
    /// </summary>
    private Label _heading = null!;
    private HBoxContainer _nameRow = null!;
    private LineEdit _nameInput = null!;
    private Tree _saveTree = null!;
    private Label _emptyLabel = null!;
    private Button _primaryButton = null!;
    private Button _deleteButton = null!;
    /// <summary>
    /// Rebuilt from the selected tree row by FindSummary, not the object handed to Populate.
    /// Populate resets it to null on every open.
    /// </summary>
    private GameSaveSummary? _selected;
    /// <summary>
    /// Set by OpenForSave and cleared by OpenForLoad. It decides what ActivatePrimary raises and
    /// which buttons are enabled.
    /// </summary>
    private bool _saving;

    public event Action<string>? SaveRequested;
    public event Action<GameSaveSummary>? LoadRequested;
    public event Action<GameSaveSummary>? DeleteRequested;

    public override void _Ready()
    {
        Title = "Saved Games";
        Size = PreferredSize;
        MinSize = MinimumSize;
        Transient = true;
        Exclusive = false;
        Visible = false;
        // Closing from the title bar only hides the window, so the same instance is reused by the
        // next Open call.
        CloseRequested += Hide;

        var panel = new PanelContainer();
        panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Surface, GameTheme.Border, 4, 1));
        AddChild(panel);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 20);
        margin.AddThemeConstantOverride("margin_top", 18);
        margin.AddThemeConstantOverride("margin_right", 20);
        margin.AddThemeConstantOverride("margin_bottom", 18);
        panel.AddChild(margin);

        var body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 12);
        margin.AddChild(body);

        _heading = new Label();
        GameTheme.ApplyLabel(_heading, accent: false, fontSize: 25);
        _heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        body.AddChild(_heading);

        _nameRow = new HBoxContainer();
        _nameRow.AddThemeConstantOverride("separation", 10);
        body.AddChild(_nameRow);
        var nameLabel = new Label
        {
            Text = "Save name",
            CustomMinimumSize = new Vector2(100, 34),
            VerticalAlignment = VerticalAlignment.Center,
        };
        GameTheme.ApplyLabel(nameLabel, accent: true, fontSize: 13);
        _nameRow.AddChild(nameLabel);

        _nameInput = new LineEdit
        {
            MaxLength = 60,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(300, 34),
        };
        // Re-evaluated on every keystroke so the Save button stays disabled while the name is
        // blank.
        _nameInput.TextChanged += _ => RefreshPrimaryButton();
        _nameInput.TextSubmitted += _ => ActivatePrimary();
        _nameRow.AddChild(_nameInput);

        _saveTree = new Tree
        {
            Columns = 5,
            ColumnTitlesVisible = true,
            HideRoot = true,
            SelectMode = Tree.SelectModeEnum.Single,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        _saveTree.SetColumnTitle(0, "Name");
        _saveTree.SetColumnTitle(1, "Type");
        _saveTree.SetColumnTitle(2, "Scenario / progress");
        _saveTree.SetColumnTitle(3, "Year");
        _saveTree.SetColumnTitle(4, "Saved");
        // Filling width goes to Name and Scenario; Type, Year and Saved keep fixed columns
        // on the right instead of absorbing the slack and drifting out of their headers.
        _saveTree.SetColumnExpand(0, true);
        _saveTree.SetColumnExpand(1, false);
        _saveTree.SetColumnCustomMinimumWidth(1, 120);
        _saveTree.SetColumnExpand(2, true);
        _saveTree.SetColumnExpand(3, false);
        _saveTree.SetColumnCustomMinimumWidth(3, 70);
        _saveTree.SetColumnExpand(4, false);
        _saveTree.SetColumnCustomMinimumWidth(4, 150);
        _saveTree.ItemSelected += OnItemSelected;
        // Activating a row acts like pressing the primary button: it loads in load mode and saves
        // under the typed name in save mode.
        _saveTree.ItemActivated += ActivatePrimary;
        body.AddChild(_saveTree);

        _emptyLabel = new Label
        {
            Text = "No saved games found.",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            CustomMinimumSize = new Vector2(0, 70),
        };
        GameTheme.ApplyLabel(_emptyLabel, accent: true, fontSize: 15);
        body.AddChild(_emptyLabel);

        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        actions.AddThemeConstantOverride("separation", 10);
        body.AddChild(actions);

        var cancel = CreateButton("Cancel");
        cancel.Pressed += Hide;
        actions.AddChild(cancel);

        _deleteButton = CreateButton("Delete");
        _deleteButton.AddThemeColorOverride("font_color", GameTheme.Danger);
        _deleteButton.Pressed += ConfirmDelete;
        actions.AddChild(_deleteButton);

        // This caption is replaced by a localized one in both Open methods.
        _primaryButton = CreateButton("Load Game");
        GameTheme.ApplyAccentButton(_primaryButton);
        _primaryButton.Pressed += ActivatePrimary;
        actions.AddChild(_primaryButton);
    }

    public void OpenForSave(IReadOnlyList<GameSaveSummary> saves, string suggestedName)
    {
        _saving = true;
        _heading.Text = GameLocalization.Text("SAVE_HEADING");
        _nameRow.Visible = true;
        _nameInput.Text = suggestedName;
        _primaryButton.Text = GameLocalization.Text("SAVE_ACTION");
        _deleteButton.Visible = false;
        Populate(saves);
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumSize);
        _nameInput.GrabFocus();
        // Selecting the suggested name lets the user's first keystroke replace it.
        _nameInput.SelectAll();
        RefreshPrimaryButton();
    }

    public void OpenForLoad(IReadOnlyList<GameSaveSummary> saves)
    {
        _saving = false;
        _heading.Text = GameLocalization.Text("LOAD_HEADING");
        _nameRow.Visible = false;
        _primaryButton.Text = GameLocalization.Text("LOAD_ACTION");
        _deleteButton.Visible = true;
        Populate(saves);
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumSize);
        RefreshPrimaryButton();
    }

    /// <summary>
    /// Adds one child of a hidden root per save. The save's Path goes into column 0 metadata as the
    /// key FindSummary later matches on.
    /// </summary>
    private void Populate(IReadOnlyList<GameSaveSummary> saves)
    {
        _selected = null;
        _saveTree.Clear();
        var root = _saveTree.CreateItem();
        foreach (var save in saves)
        {
            var item = _saveTree.CreateItem(root);
            item.SetText(0, save.Name);
            item.SetText(1, save.Mode);
            item.SetText(2, save.Scenario);
            // A year of zero or less is shown as "-", which FindSummary parses back to 0.
            item.SetText(3, save.Year > 0 ? save.Year.ToString() : "-");
            // Shown in local time as day, abbreviated month, four-digit year and 24-hour time.
            item.SetText(4, save.SavedAtUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm"));
            item.SetMetadata(0, save.Path);
            if (save.IsCampaignCheckpoint)
                item.SetCustomColor(1, GameTheme.BrassBright);
        }

        // The empty label replaces the tree when the list is empty, so the two are never shown
        // together.
        _emptyLabel.Visible = saves.Count == 0;
        _saveTree.Visible = saves.Count > 0;
    }

    private void OnItemSelected()
    {
        var item = _saveTree.GetSelected();
        var path = item?.GetMetadata(0).AsString();
        // A row without a usable path clears the selection instead of matching anything.
        _selected = string.IsNullOrWhiteSpace(path) ? null : FindSummary(path);
        // In save mode, picking an ordinary save copies its name into the field. Picking a
        // checkpoint row leaves the typed name untouched.
        if (_saving && _selected is { IsCampaignCheckpoint: false })
            _nameInput.Text = _selected.Name;
        RefreshPrimaryButton();
    }

    /// <summary>
    /// Walks the top-level rows in order and returns a new summary for the first row whose metadata
    /// equals path, or null if none does. Because the summary is built from displayed text,
    /// SavedAtUtc is left at default. The checkpoint flag is inferred from the Type text being
    /// "Iron Road", not from the original summary.
    /// </summary>
    private GameSaveSummary? FindSummary(string path)
    {
        for (var child = _saveTree.GetRoot()?.GetFirstChild(); child != null; child = child.GetNext())
        {
            if (child.GetMetadata(0).AsString() == path)
            {
                return new GameSaveSummary(
                    path,
                    child.GetText(0),
                    child.GetText(1),
                    child.GetText(2),
                    int.TryParse(child.GetText(3), out var year) ? year : 0,
                    default,
                    IsCampaignCheckpoint: child.GetText(1) == "Iron Road");
            }
        }

        return null;
    }

    private void ActivatePrimary()
    {
        // Enter and row activation reach here even when the button is disabled, so the checks are
        // repeated. A name that is only whitespace trims to empty and raises nothing.
        if (_saving)
        {
            var name = _nameInput.Text.Trim();
            if (name.Length > 0) SaveRequested?.Invoke(name);
            return;
        }

        // In load mode, nothing happens until a row is selected.
        if (_selected != null) LoadRequested?.Invoke(_selected);
    }

    private void ConfirmDelete()
    {
        // Delete is hidden in save mode, but the guard also stops the dialog from opening without
        // a selection.
        if (_saving || _selected == null) return;
        // Captured in a local so the callback deletes the row chosen now, even if _selected
        // changes while the dialog is open.
        var selected = _selected;
        var dialog = new RailConfirmationDialog();
        dialog.Title = GameLocalization.Text("SAVE_DELETE_TITLE");
        dialog.DialogText = GameLocalization.Format("SAVE_DELETE_CONFIRM", selected.Name);
        dialog.MinSize = new Vector2I(500, 220);
        dialog.Exclusive = false;
        dialog.GetOkButton().Text = GameLocalization.Text("SAVE_DELETE_ACTION");
        dialog.GetOkButton().AddThemeColorOverride("font_color", GameTheme.Danger);
        // Confirm, cancel and close each free the dialog, so every call to ConfirmDelete builds a
        // fresh one. The event fires only on confirmation.
        dialog.Confirmed += () =>
        {
            dialog.QueueFree();
            DeleteRequested?.Invoke(selected);
        };
        dialog.Canceled += dialog.QueueFree;
        dialog.CloseRequested += dialog.QueueFree;
        AddChild(dialog);
        dialog.PopupCentered();
    }

    private void RefreshPrimaryButton()
    {
        // Save mode needs a non-blank name. Load mode needs a selected row.
        _primaryButton.Disabled = _saving ? string.IsNullOrWhiteSpace(_nameInput.Text) : _selected == null;
        // Delete stays disabled in save mode and whenever nothing is selected.
        if (_deleteButton != null) _deleteButton.Disabled = _saving || _selected == null;
    }

    /// <summary>
    /// Gives every action button the same minimum size and the shared button theme.
    /// </summary>
    private static Button CreateButton(string text)
    {
        var button = new Button { Text = text, CustomMinimumSize = new Vector2(116, 34) };
        GameTheme.ApplyButton(button);
        return button;
    }
}
