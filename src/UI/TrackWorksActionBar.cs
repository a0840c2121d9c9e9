/*
 * Shows a bar, hidden until activated, with a status line and two buttons: the status prompts for
 * a track selection or reports how many are selected. The constructor builds the panel, margin and
 * row once. Callers drive the bar through SetState, which stores the count, sets visibility and
 * whether the actions button is enabled, then rewrites the text. Button presses are passed on as
 * the ActionsRequested and CancelRequested events.
 */
using System;
using Godot;
using ValteBex.Localization;

namespace ValteBex.UI;

public partial class TrackWorksActionBar : PanelContainer
{
    private const float BarWidth = 470f;
    private const float BarHeight = 48f;

    private readonly Label _statusLabel;
    private readonly Button _actionsButton;
    private readonly Button _cancelButton;
    /// <summary>
    /// Kept so RefreshLocalisation can rebuild the status text on a language change without another
    /// SetState call.
    /// </summary>
    private int _selectedCount;

    public TrackWorksActionBar()
    {
        Name = nameof(TrackWorksActionBar);
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(BarWidth, BarHeight);
        Size = CustomMinimumSize;

        StyleBoxFlat panel = GameTheme.Panel(new Color(0.045f, 0.055f, 0.065f, 0.96f), GameTheme.Brass);
        panel.ShadowColor = new Color(0, 0, 0, 0.72f);
        panel.ShadowSize = 5;
        panel.ShadowOffset = new Vector2(0, 2);
        AddThemeStyleboxOverride("panel", panel);

        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_top", 6);
        margin.AddThemeConstantOverride("margin_right", 8);
        margin.AddThemeConstantOverride("margin_bottom", 6);
        AddChild(margin);

        HBoxContainer row = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Center
        };
        row.AddThemeConstantOverride("separation", 7);
        margin.AddChild(row);

        // Expand-fill gives the label the width the buttons leave, and long translations are
        // trimmed with an ellipsis instead of widening the bar.
        _statusLabel = new Label
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
        };
        GameTheme.ApplyBodyFont(_statusLabel, 13, true);
        _statusLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        row.AddChild(_statusLabel);

        _actionsButton = new Button
        {
            CustomMinimumSize = new Vector2(100, 32)
        };
        GameTheme.ApplyAccentButton(_actionsButton);
        // The event is looked up at press time, so handlers added after construction still fire,
        // and a press with no subscribers does nothing.
        _actionsButton.Pressed += () => ActionsRequested?.Invoke();
        row.AddChild(_actionsButton);

        _cancelButton = new Button
        {
            CustomMinimumSize = new Vector2(76, 32)
        };
        GameTheme.ApplyButton(_cancelButton);
        _cancelButton.Pressed += () => CancelRequested?.Invoke();
        row.AddChild(_cancelButton);

        // The count starts at zero here, so a new bar already shows the select prompt before any
        // SetState.
        RefreshLocalisation();
    }

    public event Action? ActionsRequested;
    public event Action? CancelRequested;

    public Button ActionsButton => _actionsButton;
    public Button CancelButton => _cancelButton;
    public string StatusText => _statusLabel.Text;

    public void SetState(bool active, int selectedCount)
    {
        // Negative input clamps to zero, so -3 disables the actions button and shows the prompt.
        _selectedCount = Math.Max(0, selectedCount);
        Visible = active;
        _actionsButton.Disabled = _selectedCount == 0;
        RefreshLocalisation();
    }

    public void RefreshLocalisation()
    {
        // For example, a count of 2 fills the count format with 2; only zero uses the plain
        // prompt.
        _statusLabel.Text = _selectedCount == 0
            ? GameLocalization.Text("HUD_TRACK_WORKS_SELECT_TRACK")
            : GameLocalization.Format("HUD_TRACK_WORKS_SELECTED_COUNT", _selectedCount);
        _actionsButton.Text = GameLocalization.Text("HUD_TRACK_WORKS_ACTIONS");
        _actionsButton.TooltipText = GameLocalization.Text("HUD_TRACK_WORKS_ACTIONS_TOOLTIP");
        _cancelButton.Text = GameLocalization.Text("Cancel");
        _cancelButton.TooltipText = GameLocalization.Text("HUD_TRACK_WORKS_CANCEL_TOOLTIP");
    }
}
