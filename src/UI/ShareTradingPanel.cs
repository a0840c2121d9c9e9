/*
 * Builds a Godot window where a player can buy shares from the public market, buy them from a
 * company's treasury, or sell them back to the public market, with a preview shown before the
 * trade is sent. _Ready builds the widget tree. Open stores the game state, company and player,
 * disables actions that have no units, picks a starting action and shows the window. Each change
 * of action or unit count re-runs RefreshAction, which reads the shared _state, _company and
 * _player fields. The panel does not change game state; Submit only raises TradeRequested for
 * subscribers.
 */
#pragma warning disable CA1416
using System;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;

namespace ValteBex.UI;

/// <summary>Professional modal-sized share trading ticket.</summary>
public partial class ShareTradingPanel : Window
{
    /// <summary>
    /// Preferred and minimum sizes, also passed to ResponsiveWindow.PopupCentered when the window
    /// opens.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(650, 510);
    private static readonly Vector2I MinimumPanelSize = new(520, 430);

    /// <summary>
    /// Null until Open binds them; every refresh method returns early while any of the three is
    /// null.
    /// </summary>
    private GameState? _state;
    private Company? _company;
    private Player? _player;
    /// <summary>
    /// Assigned in _Ready, so these widgets are usable only after the node is ready.
    /// </summary>
    private OptionButton _action = null!;
    private SpinBox _units = null!;
    private Label _marketSummary = null!;
    private Label _companySummary = null!;
    private Label _explanation = null!;
    private Label _preview = null!;
    private Button _confirm = null!;

    /// <summary>
    /// Unlike OpenCompanyId, this still reports the last bound company while the window is hidden.
    /// </summary>
    public Guid? TelemetryCompanyId => _company?.Id;
    /// <summary>
    /// Arguments are, in order, the selected action, the player Id, the company Id and the unit
    /// count, as passed by Submit.
    /// </summary>
    public event Action<ShareTradeAction, Guid, Guid, int>? TradeRequested;
    public Control TutorialActionControl => _action;
    public Control TutorialUnitsControl => _units;
    public Control TutorialConfirmControl => _confirm;

    /// <summary>Identifies the currently rendered company ticket for tutorial gating.</summary>
    public Guid? OpenCompanyId => Visible ? _company?.Id : null;

    public override void _Ready()
    {
        Title = GameLocalization.Text("SHARES_DIALOG_TITLE");
        Size = PreferredSize;
        MinSize = MinimumPanelSize;
        Visible = false;
        Transient = true;
        Exclusive = false;
        Unresizable = false;
        // Closing only hides the window, so the bound fields stay set and Rebind or Open can reuse
        // them.
        CloseRequested += Hide;

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 18);
        margin.AddThemeConstantOverride("margin_top", 16);
        margin.AddThemeConstantOverride("margin_right", 18);
        margin.AddThemeConstantOverride("margin_bottom", 16);
        AddChild(margin);
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect, Control.LayoutPresetMode.Minsize);

        var root = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        root.AddThemeConstantOverride("separation", 12);
        margin.AddChild(root);

        var heading = CreateLabel(GameLocalization.Text("SHARES_DIALOG_HEADING"), 21, GameTheme.BrassBright);
        root.AddChild(heading);

        var markets = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        markets.AddThemeConstantOverride("separation", 10);
        root.AddChild(markets);
        _marketSummary = CreateSummaryCard(markets);
        _companySummary = CreateSummaryCard(markets);

        _action = new OptionButton
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 38)
        };
        // Item ids are the enum values, and the order here fixes indices 0, 1 and 2, which
        // RefreshAvailability disables by index.
        _action.AddItem(GameLocalization.Text("SHARES_ACTION_BUY_PUBLIC"), (int)ShareTradeAction.BuyPublic);
        _action.AddItem(GameLocalization.Text("SHARES_ACTION_BUY_COMPANY"), (int)ShareTradeAction.BuyCompany);
        _action.AddItem(GameLocalization.Text("SHARES_ACTION_SELL_PUBLIC"), (int)ShareTradeAction.SellPublic);
        GameTheme.ApplyButton(_action);
        root.AddChild(_action);

        _explanation = CreateLabel("", 13, GameTheme.Text);
        _explanation.CustomMinimumSize = new Vector2(0, 70);
        root.AddChild(_explanation);

        var quantityRow = new HBoxContainer();
        quantityRow.AddThemeConstantOverride("separation", 10);
        root.AddChild(quantityRow);
        var quantityLabel = CreateLabel(GameLocalization.Text("SHARES_UNITS_LABEL"), 13, GameTheme.MutedText);
        quantityLabel.CustomMinimumSize = new Vector2(80, 0);
        quantityRow.AddChild(quantityLabel);
        // The upper bound starts at 1 and is reset by RefreshAction for each action.
        _units = new SpinBox
        {
            MinValue = 1,
            MaxValue = 1,
            Step = 1,
            Value = 1,
            CustomMinimumSize = new Vector2(110, 36)
        };
        quantityRow.AddChild(_units);

        _preview = CreateLabel("", 13, GameTheme.MutedText);
        _preview.CustomMinimumSize = new Vector2(0, 68);
        root.AddChild(_preview);

        var spacer = new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        root.AddChild(spacer);
        var actions = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.End
        };
        actions.AddThemeConstantOverride("separation", 10);
        root.AddChild(actions);
        var cancel = new Button
        {
            Text = GameLocalization.Text("SHARES_CANCEL"),
            CustomMinimumSize = new Vector2(110, 36)
        };
        GameTheme.ApplyButton(cancel);
        cancel.Pressed += Hide;
        actions.AddChild(cancel);
        _confirm = new Button
        {
            Text = GameLocalization.Text("SHARES_TRADE"),
            CustomMinimumSize = new Vector2(150, 36)
        };
        GameTheme.ApplyAccentButton(_confirm);
        _confirm.Pressed += Submit;
        actions.AddChild(_confirm);

        // Both inputs recompute limits and the preview, so the quantity bound always follows the
        // selected action.
        _action.ItemSelected += _ => RefreshAction();
        _units.ValueChanged += _ => RefreshAction();
    }

    public void Open(
        GameState state,
        Company company,
        Player player,
        ShareTradeAction preferredAction)
    {
        _state = state;
        _company = company;
        _player = player;
        Title = GameLocalization.Format("SHARES_TITLE_COMPANY", company.Name);
        // Availability must come first so that SelectPreferredAction can skip disabled items.
        // RefreshAction runs after it so the limits match the action actually chosen.
        RefreshAvailability();
        SelectPreferredAction(preferredAction);
        RefreshAction();
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
    }

    public void Rebind(GameState state)
    {
        _state = state;
        if (!Visible || _company is null || _player is null)
            return;
        // The new state may hold different object instances, so the company and player are found
        // again by Id. The lambda reads the old field before the assignment takes effect.
        _company = state.Companies.FirstOrDefault(company => company.Id == _company.Id);
        _player = state.Players.FirstOrDefault(player => player.Id == _player.Id);
        if (_company is null || _player is null)
        {
            Hide();
            return;
        }
        RefreshAvailability();
        RefreshAction();
    }

    private void RefreshAvailability()
    {
        if (_state is null || _company is null || _player is null)
            return;
        var publicUnits = _state.GetPublicMarketUnits(_company);
        var held = _state.GetPlayerHeldUnits(_player.Id, _company.Id);
        var popup = _action.GetPopup();
        // Each action is disabled when its source has zero or fewer units.
        popup.SetItemDisabled(0, publicUnits <= 0);
        popup.SetItemDisabled(1, _company.TreasuryUnits <= 0);
        popup.SetItemDisabled(2, held <= 0);
        _marketSummary.Text = GameLocalization.Format(
            "SHARES_PUBLIC_SUMMARY",
            publicUnits,
            _company.UnitPrice);
        _companySummary.Text = GameLocalization.Format(
            "SHARES_COMPANY_SUMMARY",
            _company.TreasuryUnits,
            _company.UnitPrice);
    }

    private void SelectPreferredAction(ShareTradeAction preferredAction)
    {
        // GetItemIndex maps the enum id to a list index. If the preferred item is missing or
        // disabled, the first enabled item is selected instead. If every item is disabled, the
        // selection is left unchanged.
        var index = _action.GetItemIndex((int)preferredAction);
        if (index >= 0 && !_action.GetPopup().IsItemDisabled(index))
        {
            _action.Select(index);
            return;
        }
        for (var candidate = 0; candidate < _action.ItemCount; candidate++)
            if (!_action.GetPopup().IsItemDisabled(candidate))
            {
                _action.Select(candidate);
                return;
            }
    }

    private void RefreshAction()
    {
        if (_state is null || _company is null || _player is null)
            return;
        var action = GetSelectedAction();
        var available = action switch
        {
            ShareTradeAction.BuyPublic => _state.GetPublicMarketUnits(_company),
            ShareTradeAction.BuyCompany => _company.TreasuryUnits,
            ShareTradeAction.SellPublic => _state.GetPlayerHeldUnits(_player.Id, _company.Id),
            _ => 0
        };
        // Whole units the player's cash can cover: cash 1000 at price 30 gives floor(33.33) = 33.
        // A price of zero or less gives 0, which blocks buying.
        var affordable = _company.UnitPrice <= 0
            ? 0
            : (int)Math.Floor(_player.Cash / _company.UnitPrice);
        // Selling is limited only by the units held, not by cash.
        var maximum = action == ShareTradeAction.SellPublic
            ? available
            : Math.Min(available, affordable);
        // The spin box bounds never drop below 1, even when maximum is 0. In that case editing and
        // the confirm button are turned off instead. Example: 5 available and 33 affordable gives
        // a maximum of 5, so a value of 8 is clamped to 5.
        _units.MaxValue = Math.Max(1, maximum);
        _units.Value = Math.Clamp((int)_units.Value, 1, Math.Max(1, maximum));
        _units.Editable = maximum > 0;
        _confirm.Disabled = maximum <= 0;

        var quantity = (int)_units.Value;
        var amount = _company.UnitPrice * quantity;
        var held = _state.GetPlayerHeldUnits(_player.Id, _company.Id);
        var nextHeld = action == ShareTradeAction.SellPublic ? held - quantity : held + quantity;
        // A treasury purchase keeps the preview price unchanged, while public buys and sells step
        // the price once per unit.
        var projectedUnitPrice = action == ShareTradeAction.BuyCompany
            ? _company.UnitPrice
            : ProjectPrice(_company.UnitPrice, quantity, action == ShareTradeAction.BuyPublic);
        _explanation.Text = action switch
        {
            ShareTradeAction.BuyPublic => GameLocalization.Text("SHARES_EXPLAIN_BUY_PUBLIC"),
            ShareTradeAction.BuyCompany => GameLocalization.Text("SHARES_EXPLAIN_BUY_COMPANY"),
            _ => GameLocalization.Text("SHARES_EXPLAIN_SELL_PUBLIC")
        };
        _confirm.Text = action switch
        {
            ShareTradeAction.BuyPublic => GameLocalization.Text("SHARES_CONFIRM_BUY_PUBLIC"),
            ShareTradeAction.BuyCompany => GameLocalization.Text("SHARES_CONFIRM_BUY_COMPANY"),
            _ => GameLocalization.Text("SHARES_CONFIRM_SELL_PUBLIC")
        };
        // Selling adds the trade amount to cash and both buy actions subtract it.
        var cashAfter = action == ShareTradeAction.SellPublic ? _player.Cash + amount : _player.Cash - amount;
        // Only a treasury purchase moves company treasury, raising it by the full trade amount.
        var projectedTreasury = action == ShareTradeAction.BuyCompany
            ? GameLocalization.Format(
                "SHARES_COMPANY_TREASURY_CHANGE",
                _company.Treasury,
                _company.Treasury + amount)
            : GameLocalization.Text("SHARES_COMPANY_TREASURY_UNCHANGED");
        // The singular or plural key is chosen by quantity, and the argument order must match the
        // placeholders in both format strings.
        _preview.Text = GameLocalization.Format(
            quantity == 1 ? "SHARES_PREVIEW_ONE" : "SHARES_PREVIEW_MANY",
            quantity,
            amount,
            _player.Cash,
            cashAfter,
            held,
            nextHeld,
            _company.UnitPrice,
            projectedUnitPrice,
            projectedTreasury);
    }

    private void Submit()
    {
        // The Disabled check stops a submit when no units are tradable for the current action.
        if (_company is null || _player is null || _confirm.Disabled)
            return;
        TradeRequested?.Invoke(
            GetSelectedAction(),
            _player.Id,
            _company.Id,
            (int)_units.Value);
        // The window hides right after raising the event, whatever the handlers do.
        Hide();
    }

    /// <summary>
    /// Selected is a list index, and GetItemId turns it back into the enum value assigned in
    /// _Ready.
    /// </summary>
    private ShareTradeAction GetSelectedAction()
        => (ShareTradeAction)_action.GetItemId(_action.Selected);

    /// <summary>
    /// Compounds a 1% move per unit, rounding to a whole number at every step and never going below
    /// 1. Example: 100 up by 3 units gives 101, then 102.01 rounded to 102, then 103.02 rounded to
    /// 103. Because of the per-step rounding, a price of 40 gives 40.4, which rounds back to 40, so
    /// it never moves. A price of 1 going down stays at 1.
    /// </summary>
    private static decimal ProjectPrice(decimal price, int units, bool upwards)
    {
        var factor = upwards ? 1.01m : 0.99m;
        for (var index = 0; index < units; index++)
            price = Math.Max(1m, Math.Round(price * factor, 0, MidpointRounding.AwayFromZero));
        return price;
    }

    /// <summary>
    /// Adds an inset panel to the parent and returns only its centred label, which
    /// RefreshAvailability rewrites.
    /// </summary>
    private static Label CreateSummaryCard(Container parent)
    {
        var panel = new PanelContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 78)
        };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(
            GameTheme.SurfaceInset,
            GameTheme.Border,
            5,
            1));
        parent.AddChild(panel);
        var label = CreateLabel("", 12, GameTheme.MutedText);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        panel.AddChild(label);
        return label;
    }

    /// <summary>
    /// Text is passed through GameLocalization.DomainText, including the empty strings used for
    /// labels filled in later.
    /// </summary>
    private static Label CreateLabel(string text, int fontSize, Color color)
    {
        var label = new Label
        {
            Text = GameLocalization.DomainText(text),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }
}
