/*
 * Provides a bottom action bar for building or editing a map route, with a status line and Finish
 * and Cancel buttons. The constructor builds the whole control tree in code and starts hidden.
 * Callers drive it through SetState, which stores the stop count and editing flags, toggles
 * visibility and then refreshes all text. RefreshLocalisation can also be called on its own after
 * a language change. Button presses are only forwarded outward as the FinishRequested and
 * CancelRequested events.
 */
using System;
using Godot;
using ValteBex.Localization;

namespace ValteBex.UI
{
    public partial class MapRouteActionBar : PanelContainer
    {
        /// <summary>
        /// Both events are raised through a null-conditional invoke, so a press with no subscriber
        /// does nothing.
        /// </summary>
        public event Action FinishRequested;
        public event Action CancelRequested;

        private readonly Label _statusLabel;
        private readonly Button _finishButton;
        private readonly Button _cancelButton;
        private int _stopCount;
        private bool _editingExistingRoute;
        private bool _draggingStop;

        public MapRouteActionBar()
        {
            Name = "MapRouteActionBar";
            Visible = false;
            // Stop keeps clicks on the bar from reaching whatever lies under it.
            MouseFilter = MouseFilterEnum.Stop;
            CustomMinimumSize = new Vector2(780, 64);
            var style = GameTheme.Panel(new Color(0.045f, 0.055f, 0.065f, 0.97f), GameTheme.Brass, radius: 6, borderWidth: 1);
            style.ShadowColor = new Color(0, 0, 0, 0.72f);
            style.ShadowSize = 5;
            style.ShadowOffset = new Vector2(0, 2);
            AddThemeStyleboxOverride("panel", style);

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 12);
            margin.AddThemeConstantOverride("margin_top", 7);
            margin.AddThemeConstantOverride("margin_right", 9);
            margin.AddThemeConstantOverride("margin_bottom", 7);
            AddChild(margin);

            var row = new HBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                Alignment = BoxContainer.AlignmentMode.Center
            };
            row.AddThemeConstantOverride("separation", 8);
            margin.AddChild(row);

            // Long status messages wrap by word instead of being trimmed; the 40 pixel minimum
            // height leaves room for two lines.
            _statusLabel = new Label
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(0, 40),
                VerticalAlignment = VerticalAlignment.Center,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming
            };
            GameTheme.ApplyBodyFont(_statusLabel, 13, true);
            _statusLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            row.AddChild(_statusLabel);

            _finishButton = new Button { CustomMinimumSize = new Vector2(92, 34) };
            GameTheme.ApplyAccentButton(_finishButton);
            _finishButton.Pressed += () => FinishRequested?.Invoke();
            row.AddChild(_finishButton);

            _cancelButton = new Button { CustomMinimumSize = new Vector2(78, 34) };
            GameTheme.ApplyButton(_cancelButton);
            _cancelButton.Pressed += () => CancelRequested?.Invoke();
            row.AddChild(_cancelButton);

            // The buttons get text here because no SetState call has happened yet; all three state
            // fields still hold their defaults.
            RefreshLocalisation();
        }

        /// <summary>
        /// Stores the state first and then rebuilds the text, because RefreshLocalisation reads
        /// these fields.
        /// </summary>
        public void SetState(bool active, int stopCount, bool editingExistingRoute = false, bool draggingStop = false)
        {
            // Negative counts are clamped, so a count of -3 becomes 0 and shows the pick-start
            // prompt.
            _stopCount = Math.Max(0, stopCount);
            _editingExistingRoute = editingExistingRoute;
            _draggingStop = draggingStop;
            Visible = active;
            // Finishing needs at least two stops; with 0 or 1 the button is disabled.
            _finishButton.Disabled = _stopCount < 2;
            RefreshLocalisation();
        }

        public void RefreshLocalisation()
        {
            // Precedence is dragging, then editing an existing route, then the stop count; with 3
            // stops and neither flag set, the count is formatted into the stop-count message.
            _statusLabel.Text = _draggingStop
                ? GameLocalization.Text("HUD_MAP_ROUTE_EDIT_DRAGGING")
                : _editingExistingRoute
                    ? GameLocalization.Text("HUD_MAP_ROUTE_EDIT")
                    : _stopCount switch
                    {
                        0 => GameLocalization.Text("HUD_MAP_ROUTE_PICK_START"),
                        1 => GameLocalization.Text("HUD_MAP_ROUTE_CHOOSE_STOP"),
                        _ => GameLocalization.Format("HUD_MAP_ROUTE_STOP_COUNT", _stopCount)
                    };
            _finishButton.Text = GameLocalization.Text("HUD_MAP_ROUTE_FINISH");
            _finishButton.TooltipText = GameLocalization.Text(_editingExistingRoute ? "HUD_MAP_ROUTE_EDIT_FINISH_TOOLTIP" : "HUD_MAP_ROUTE_FINISH_TOOLTIP");
            _cancelButton.Text = GameLocalization.Text("Cancel");
            _cancelButton.TooltipText = GameLocalization.Text("HUD_MAP_ROUTE_CANCEL_TOOLTIP");
            // The tooltip repeats the status text.
            _statusLabel.TooltipText = _statusLabel.Text;
        }
    }
}
