/*
 * Shows every player's finances, portrait, loans, presidencies and shareholdings in a Godot
 * window, with one tab per player. Open stores the game state and the local player id, pops the
 * window up centered and builds the content at once. RefreshView and Rebind only set a pending
 * flag. _Process applies that flag each frame, but only while the window is visible and the
 * pointer is not over a tooltip. Every rebuild discards all content and recreates it, then
 * restores each player's scroll offset and the previously selected tab by player id. Loan buttons
 * only raise LoanRequested or LoanRepaymentRequested; this panel never changes the state itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using ValteBex.Ai;
using ValteBex.Economy;
using ValteBex.Core;
using ValteBex.Localization;
using static Godot.Control;

namespace ValteBex.UI;

public partial class PlayerOverviewPanel : Window
{
    /// <summary>
    /// Passed to ResponsiveWindow.PopupCentered on every Open; MinimumPanelSize is also the
    /// window's MinSize, so the user cannot drag the window smaller than it.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(860, 680);
    private static readonly Vector2I MinimumPanelSize = new(640, 420);

    private GameState? _state;
    /// <summary>
    /// Keyed by player id rather than tab index, because each rebuild creates new scroll containers
    /// and may reorder the tabs. An entry persists even after that player leaves the list.
    /// </summary>
    private readonly Dictionary<Guid, int> _scrollPositionByPlayerId = [];
    /// <summary>
    /// Null means no specific local player was given, and IsLocalPlayer then treats every human
    /// player as local.
    /// </summary>
    private Guid? _localPlayerId;
    /// <summary>
    /// Tracked by id so the same player's tab stays selected when a rebuild reorders tabs by net
    /// worth.
    /// </summary>
    private Guid? _activePlayerId;
    private VBoxContainer _playerList = null!;
    /// <summary>
    /// Set by RefreshView and cleared only by Refresh, so several requests within one frame
    /// collapse into a single rebuild.
    /// </summary>
    private bool _refreshPending;

    public event Action? GameQuitRequested;

    public event Action<Guid, decimal>? LoanRequested;

    public event Action<Guid, decimal>? LoanRepaymentRequested;

    /// <summary>
    /// Points at the 250 borrow button of the latest rebuild, or stays null when no local,
    /// non-bankrupt player was rendered.
    /// </summary>
    public Control? TutorialBorrowControl { get; private set; }

    public Control? TutorialRepayControl { get; private set; }

    private void OnCloseRequested()
    {
        GameQuitRequested?.Invoke();
    }

    public override void _Ready()
    {
        Title = GameLocalization.Text("Players");
        Size = PreferredSize;
        MinSize = MinimumPanelSize;
        Visible = false;
        Transient = true;
        Exclusive = false;
        Unresizable = false;
        // Closing only hides the window, so the same instance and its saved scroll positions are
        // reused on the next Open.
        CloseRequested += Hide;

        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_top", 12);
        margin.AddThemeConstantOverride("margin_right", 12);
        margin.AddThemeConstantOverride("margin_bottom", 12);
        AddChild(margin);
        // Anchors are set after AddChild so the margin fills the window's full rect.
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        _playerList = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _playerList.AddThemeConstantOverride("separation", 10);
        margin.AddChild(_playerList);
    }


    /// <summary>
    /// With processing off, _Process no longer runs, so pending refreshes are never applied after
    /// this call.
    /// </summary>
    public void Shutdown()
    {
        SetProcess(false);
        SetPhysicsProcess(false);
    }

    public void Open(GameState state, Guid? localPlayerId = null)
    {
        _state = state;
        _localPlayerId = localPlayerId;
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        // Builds immediately instead of setting the flag, so the content exists on the first
        // visible frame.
        Refresh();
    }

    public void RefreshView()
    {
        // Requests made while hidden are dropped rather than queued; Open rebuilds anyway when the
        // window is shown again.
        if (!Visible)
        {
            return;
        }

        _refreshPending = true;
    }

    public override void _Process(double delta)
    {
        ApplyPendingRefresh();
    }

    /// <summary>
    /// Swaps in a new state; if the window is hidden, nothing is rebuilt until the next Open.
    /// </summary>
    public void Rebind(GameState state)
    {
        _state = state;
        RefreshView();
    }

    private void Refresh()
    {
        // Before the first Open there is no state, and the current content is left untouched.
        if (_state is null)
        {
            return;
        }

        _refreshPending = false;
        Title = GameLocalization.Text("Players");
        // QueueFree defers deletion, so the old nodes only leave the tree at the end of the frame.
        ClearChildren(_playerList);
        // Cleared because the old buttons are being freed; RenderLoans assigns them again when it
        // creates new buttons.
        TutorialBorrowControl = null;
        TutorialRepayControl = null;
        _playerList.AddChild(CreateLabel("Player Overview"));
        _playerList.AddChild(new HSeparator());

        // Sort order is local player first (true sorts ahead of false under descending), then net
        // worth from highest to lowest, then name. Example: a local player worth 500, an AI worth
        // 2000 and an AI worth 800 appear in that order.
        var players = _state.Players
            .OrderByDescending(IsLocalPlayer)
            .ThenByDescending(_state.CalculatePlayerNetWorth)
            .ThenBy(player => player.Name)
            .ToList();
        // With no players, no tabs are built and _activePlayerId keeps its old value.
        if (players.Count == 0)
        {
            _playerList.AddChild(CreateLabel("No players are available."));
            return;
        }

        var tabs = new TabContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _playerList.AddChild(tabs);

        foreach (var player in players)
        {
            var scroll = new ScrollContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill
            };
            tabs.AddChild(scroll);
            var title = GameLocalization.DomainText(player.Name);
            // The scroll container just added is the last tab, so its index is the count minus
            // one.
            tabs.SetTabTitle(
                tabs.GetTabCount() - 1,
                IsLocalPlayer(player) ? GameLocalization.Format("BRIEFING_LOCAL_PLAYER", title) : title);
            var playerId = player.Id;
            // Every scroll change is saved, rounded to a whole number, so the next rebuild can
            // restore it.
            scroll.GetVScrollBar().ValueChanged += value =>
                _scrollPositionByPlayerId[playerId] = (int)Math.Round(value);

            var content = new VBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill
            };
            content.AddThemeConstantOverride("separation", 10);
            scroll.AddChild(content);
            RenderPlayer(content, player);
            RestoreScrollPosition(
                scroll,
                _scrollPositionByPlayerId.GetValueOrDefault(playerId));
        }

        // If the saved player is no longer listed, FindIndex returns -1 and the first tab is
        // selected. The chosen tab's id is then stored as the new active player.
        var activePlayerId = _activePlayerId;
        var tabIndex = activePlayerId is null
            ? 0
            : players.FindIndex(player => player.Id == activePlayerId.Value);
        tabs.CurrentTab = tabIndex >= 0 ? tabIndex : 0;
        _activePlayerId = players[tabs.CurrentTab].Id;
        // This handler captures this rebuild's players list, so the index maps to the same order
        // the tabs were built in. The bounds check drops indices outside that list.
        tabs.TabChanged += index =>
        {
            if (index >= 0 && index < players.Count)
            {
                _activePlayerId = players[(int)index].Id;
            }
        };
    }

    /// <summary>
    /// The assignment runs deferred, after the current call completes; the validity check skips it
    /// if the container was freed in the meantime.
    /// </summary>
    private static void RestoreScrollPosition(ScrollContainer scroll, int position)
    {
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(scroll))
            {
                scroll.ScrollVertical = position;
            }
        }).CallDeferred();
    }

    /// <summary>
    /// With no explicit local id, every human is considered local, which can mark more than one
    /// player.
    /// </summary>
    private bool IsLocalPlayer(Player player)
    {
        return _localPlayerId is null
            ? player.IsHuman
            : player.Id == _localPlayerId.Value;
    }

    private void RenderPlayer(Container parent, Player player)
    {
        if (_state is null)
        {
            return;
        }

        var panel = new PanelContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(360, 96)
        };
        panel.AddThemeStyleboxOverride("panel", CreatePanelStyle());
        parent.AddChild(panel);

        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        panel.AddChild(margin);
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        var layout = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        layout.AddThemeConstantOverride("separation", 12);
        margin.AddChild(layout);

        var textStack = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        textStack.AddThemeConstantOverride("separation", 4);
        layout.AddChild(textStack);

        layout.AddChild(CreatePortraitCard(player));

        var netWorth = _state.CalculatePlayerNetWorth(player);
        // Bankruptcy takes precedence over the human label; otherwise an AI player's role is its
        // difficulty name followed by its personality name.
        var role = player.IsBankrupt
            ? GameLocalization.Text("PLAYER_OVERVIEW_ROLE_BANKRUPT")
            : player.IsHuman
                ? GameLocalization.Text("PLAYER_OVERVIEW_ROLE_HUMAN")
                : $"{FormatAiDifficulty(player.AiDifficulty)} {FormatAiPersonality(player.AiPersonality)}";
        var summaryRow = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        summaryRow.AddThemeConstantOverride("separation", 3);
        textStack.AddChild(summaryRow);

        // The summary is split just after the net-worth token so the info icon sits directly after
        // the net-worth figure. If the token is missing, the whole text goes into the first label
        // and no second label is created.
        var summaryText = GameLocalization.Text("PLAYER_OVERVIEW_SUMMARY");
        var netWorthTokenIndex = summaryText.IndexOf(
            "{3:C0}",
            StringComparison.Ordinal);
        var nextIndex = netWorthTokenIndex < 0
            ? summaryText.Length
            : netWorthTokenIndex + "{3:C0}".Length;
        var summaryValues = new object[]
        {
            GameLocalization.DomainText(player.Name),
            role,
            player.Cash,
            netWorth,
            player.OutstandingLoanBalance
        };
        // Both halves are formatted with the full value array, so placeholders such as {4} in the
        // second half still resolve against their original positions.
        var summaryLabel = CreateInlineLabel(string.Format(
            CultureInfo.CurrentCulture,
            summaryText[..nextIndex],
            summaryValues));
        summaryRow.AddChild(summaryLabel);

        // Treats net worth as cash plus infrastructure minus loans and solves for infrastructure.
        // Example: net worth 1500, cash 400 and loans 300 give 1500 − 400 + 300 = 1400.
        var infrastructureValue = netWorth - player.Cash +
            player.OutstandingLoanBalance;
        var infoIcon = new InfoTooltipIcon();
        infoIcon.TooltipText = GameLocalization.Format(
            "HUD_NET_WORTH_TOOLTIP",
            player.Cash,
            infrastructureValue,
            player.OutstandingLoanBalance,
            netWorth);
        summaryRow.AddChild(infoIcon);

        // Only text that follows the token produces a second label.
        if (nextIndex < summaryText.Length)
        {
            var remainingLabel = CreateInlineLabel(string.Format(
                CultureInfo.CurrentCulture,
                summaryText[nextIndex..],
                summaryValues));
            summaryRow.AddChild(remainingLabel);
        }
        RenderPlayerFinancialHistory(textStack, player);
        RenderLoans(textStack, player);
        RenderPresidencies(textStack, player);
        RenderShareholdings(textStack, player);
    }

    private static Control CreatePortraitCard(Player player)
    {
        // An AI player with a blank portrait id gets one from the roster by name. A human with a
        // blank id passes it through unchanged.
        var portrait = PlayerPortraitCatalog.Get(string.IsNullOrWhiteSpace(player.PortraitId) && player.IsAi
            ? AiCharacterRoster.GetPortraitId(player.Name, 0)
            : player.PortraitId);
        var card = new PanelContainer
        {
            CustomMinimumSize = new Vector2(218, 252),
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            TooltipText = portrait.DisplayName
        };
        card.AddThemeStyleboxOverride(
            "panel",
            GameTheme.Panel(new Color("#10181B"), GameTheme.Brass, 10));

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 7);
        margin.AddThemeConstantOverride("margin_top", 7);
        margin.AddThemeConstantOverride("margin_right", 7);
        margin.AddThemeConstantOverride("margin_bottom", 7);
        card.AddChild(margin);

        var layout = new VBoxContainer();
        layout.AddThemeConstantOverride("separation", 4);
        margin.AddChild(layout);

        var image = new TextureRect
        {
            Texture = portrait.LoadTexture(),
            CustomMinimumSize = new Vector2(202, 210),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        layout.AddChild(image);

        var label = new Label
        {
            Text = GameLocalization.DomainText(player.Name),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        GameTheme.ApplyDisplayFont(label, 16, true);
        label.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        layout.AddChild(label);

        return card;
    }

    private void RenderLoans(VBoxContainer content, Player player)
    {
        // A bankrupt player gets a fixed notice and no loan line or buttons.
        if (player.IsBankrupt)
        {
            content.AddChild(CreateLabel(
                "Bankrupt: out of the game. Shareholdings were seized into the public market and presidencies transferred."));
            return;
        }

        // Borrowing headroom is 1000 minus the principal still owed, floored at zero. Example:
        // principal 600 leaves 400, so the 250 button is enabled while the 500 and 1000 buttons
        // are disabled.
        var additionalCredit = Math.Max(
            0m,
            1000m - player.OutstandingLoanPrincipal);
        // A balance of zero or less shows the no-loans text; the arrears text is only inserted
        // when arrears exist.
        var loanText = player.OutstandingLoanBalance <= 0
            ? GameLocalization.Text("PLAYER_OVERVIEW_LOANS_NONE")
            : GameLocalization.Format(
                "PLAYER_OVERVIEW_LOANS",
                player.OutstandingLoanBalance,
                player.AnnualLoanPayment,
                player.HasLoanArrears
                    ? GameLocalization.Text("PLAYER_OVERVIEW_ARREARS")
                    : "");
        content.AddChild(CreateLabel(loanText));

        // Any player other than the local one gets only the text line; this test matches
        // IsLocalPlayer negated.
        if (_localPlayerId is null ? !player.IsHuman : player.Id != _localPlayerId.Value)
        {
            return;
        }

        var controls = new HBoxContainer();
        controls.AddThemeConstantOverride("separation", 8);
        content.AddChild(controls);
        foreach (var amount in new[] { 250m, 500m, 1000m })
        {
            var button = new Button
            {
                Text = GameLocalization.Format(
                    "PLAYER_BORROW_AMOUNT",
                    amount),
                Disabled = player.HasLoanArrears || amount > additionalCredit,
                CustomMinimumSize = new Vector2(0, 34)
            };
            GameTheme.ApplyButton(button);
            GameTheme.ApplyButtonPadding(button);
            var selectedAmount = amount;
            button.Pressed += () => LoanRequested?.Invoke(player.Id, selectedAmount);
            controls.AddChild(button);
            // Only the 250 button is exposed to the tutorial, as the borrow target.
            if (amount == 250m && IsLocalPlayer(player))
            {
                TutorialBorrowControl = button;
            }
        }

        // The label shows at most 250, capped by the balance. When pressed, the amount is further
        // capped by cash at that moment. Example: balance 180 and cash 100 show 180 but request
        // 100.
        var repayAmount = Math.Min(250m, player.OutstandingLoanBalance);
        var repayButton = new Button
        {
            Text = GameLocalization.Format(
                "PLAYER_REPAY_AMOUNT",
                repayAmount),
            Disabled = player.OutstandingLoanBalance <= 0 || player.Cash <= 0,
            CustomMinimumSize = new Vector2(0, 34)
        };
        GameTheme.ApplyButton(repayButton);
        GameTheme.ApplyButtonPadding(repayButton);
        repayButton.Pressed += () =>
            LoanRepaymentRequested?.Invoke(player.Id, Math.Min(repayAmount, player.Cash));
        controls.AddChild(repayButton);

        var repayAllButton = new Button
        {
            Text = GameLocalization.Text("Repay All"),
            Disabled = player.OutstandingLoanBalance <= 0 || player.Cash <= 0,
            CustomMinimumSize = new Vector2(0, 34)
        };
        GameTheme.ApplyButton(repayAllButton);
        GameTheme.ApplyButtonPadding(repayAllButton);
        // Requests the smaller of the whole balance and the cash on hand. Example: balance 900 and
        // cash 600 request 600.
        repayAllButton.Pressed += () => LoanRepaymentRequested?.Invoke(
            player.Id,
            Math.Min(player.OutstandingLoanBalance, player.Cash));
        controls.AddChild(repayAllButton);
        if (IsLocalPlayer(player))
        {
            TutorialRepayControl = repayAllButton;
        }
    }

    private void RenderPlayerFinancialHistory(
        VBoxContainer content,
        Player player)
    {
        // Without any samples, no charts are added.
        if (_state is null || _state.FinancialHistory.Count == 0)
        {
            return;
        }

        var cashChart = new FinancialHistoryChart();
        // Samples that lack this player's id are skipped, so a player's series can be shorter than
        // the full history.
        cashChart.SetSeries(
            GameLocalization.Text("PLAYER_OVERVIEW_CASH_HISTORY"),
            _state.FinancialHistory
                .Where(sample => sample.PlayerCashById.ContainsKey(player.Id))
                .Select(sample => sample.PlayerCashById[player.Id]),
            new Color(0.48f, 0.72f, 1.0f));
        content.AddChild(cashChart);

        var netWorthChart = new FinancialHistoryChart();
        netWorthChart.SetSeries(
            GameLocalization.Text("PLAYER_OVERVIEW_NET_WORTH_HISTORY"),
            _state.FinancialHistory
                .Where(sample => sample.PlayerNetWorthById.ContainsKey(player.Id))
                .Select(sample => sample.PlayerNetWorthById[player.Id]),
            new Color(1.0f, 0.78f, 0.32f));
        content.AddChild(netWorthChart);
    }

    private void RenderPresidencies(VBoxContainer content, Player player)
    {
        if (_state is null)
        {
            return;
        }

        // Lists companies whose president is this player, ordered by company name.
        var presidencies = _state.Companies
            .Where(company => company.PresidentId == player.Id)
            .OrderBy(company => company.Name)
            .ToList();
        content.AddChild(CreateLabel(presidencies.Count == 0
            ? GameLocalization.Text("PLAYER_OVERVIEW_PRESIDENCIES_NONE")
            : GameLocalization.Format(
                "PLAYER_OVERVIEW_PRESIDENCIES",
                string.Join(", ", presidencies.Select(company =>
                    GameLocalization.DomainText(company.Name))))));
    }

    private void RenderShareholdings(VBoxContainer content, Player player)
    {
        if (_state is null)
        {
            return;
        }

        // Only positions with positive units are kept. The inner join also drops any position
        // whose company id matches no company.
        var holdings = _state.EquityPositions
            .Where(position => position.OwnerId == player.Id && position.Units > 0)
            .Join(
                _state.Companies,
                position => position.CompanyId,
                company => company.Id,
                (position, company) => new { Position = position, Company = company })
            .OrderBy(item => item.Company.Name)
            .ToList();

        content.AddChild(CreateLabel("Shares"));
        if (holdings.Count == 0)
        {
            content.AddChild(CreateLabel("  No shares owned."));
            return;
        }

        foreach (var holding in holdings)
        {
            var company = holding.Company;
            var position = holding.Position;
            // A fraction, not a percent: 25 of 200 units gives 0.125. Zero issued units yields 0
            // instead of dividing by zero.
            var percentage = company.IssuedUnits == 0
                ? 0m
                : (decimal)position.Units / company.IssuedUnits;
            // Market value is units times the company's current unit price.
            var value = position.Units * company.UnitPrice;
            var isPresident = company.PresidentId == player.Id;
            var role = isPresident
                ? GameLocalization.Text("PLAYER_OVERVIEW_PRESIDENT_SUFFIX")
                : "";
            content.AddChild(CreateLabel(GameLocalization.Format(
                "PLAYER_OVERVIEW_HOLDING",
                company.Name,
                position.Units,
                percentage,
                value,
                role)));
        }
    }

    /// <summary>
    /// Every label passes its text through DomainText, including strings that were already
    /// localized and formatted.
    /// </summary>
    private static Label CreateLabel(string text)
    {
        var label = new Label
        {
            Text = GameLocalization.DomainText(text),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(label, fontSize: 14);
        return label;
    }

    /// <summary>
    /// Turning wrapping off and shrinking the label lets the summary pieces and the info icon sit
    /// side by side on one line.
    /// </summary>
    private static Label CreateInlineLabel(string text)
    {
        var label = CreateLabel(text);
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        label.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        return label;
    }

    private void ApplyPendingRefresh()
    {
        // A rebuild is postponed, not dropped, while a tooltip is under the pointer; the flag
        // stays set and the check repeats next frame.
        if (!_refreshPending || !Visible || HasPointerOverTooltip(_playerList))
        {
            return;
        }

        Refresh();
    }

    /// <summary>
    /// Searches depth first through the node's descendants, not the node itself. An InfoTooltipIcon
    /// counts when it reports hover. Any other visible control with tooltip text and a mouse filter
    /// other than Ignore counts when the mouse lies within its local rect.
    /// </summary>
    private static bool HasPointerOverTooltip(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is InfoTooltipIcon icon && icon.IsHovered)
            {
                return true;
            }

            if (child is Control control &&
                control.IsVisibleInTree() &&
                control.MouseFilter != Control.MouseFilterEnum.Ignore &&
                !string.IsNullOrWhiteSpace(control.TooltipText))
            {
                var rect = new Rect2(Vector2.Zero, control.Size);
                if (rect.HasPoint(control.GetLocalMousePosition()))
                {
                    return true;
                }
            }

            if (HasPointerOverTooltip(child))
            {
                return true;
            }
        }

        return false;
    }

    private static StyleBoxFlat CreatePanelStyle()
    {
        return GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, 8, 1);
    }

    private static string FormatAiPersonality(AiPersonality personality)
    {
        return GameLocalization.AiPersonalityName(personality);
    }

    private static string FormatAiDifficulty(AiDifficulty difficulty)
    {
        return GameLocalization.AiDifficultyName(difficulty);
    }

    /// <summary>
    /// Children are queued for freeing rather than removed immediately, so they stay attached until
    /// the frame ends.
    /// </summary>
    private static void ClearChildren(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            child.QueueFree();
        }
    }
}
