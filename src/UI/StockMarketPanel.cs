/*
 * Shows the game's stock market in a window with two views. The market view lists railway
 * companies, public industries and ports, with a detail pane and order tickets. The trading
 * history view shows player performance and paged trade records. Refresh clears the list and
 * detail containers and rebuilds them through RefreshMarket or RefreshTradingHistory, so
 * selection, filters, history scope, sort and page are kept in fields to survive each rebuild.
 * RefreshView compares a hash of the shown game state and rebuilds only on change. Trades leave
 * the panel as commands through CommandRequested. Open or Rebind must supply state and a player
 * before anything is drawn.
 */
using Godot;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.World;
using static Godot.Control;

namespace ValteBex.UI;

public partial class StockMarketPanel : Window
{
    /// <summary>
    /// Compact portrait textures, keyed by portrait id without regard to case, so every row showing
    /// the same face shares one texture. They are disposed in _ExitTree.
    /// </summary>
    private readonly Dictionary<string, ImageTexture> _compactPortraitTextures =
        new(StringComparer.OrdinalIgnoreCase);
    private GameState? _state;
    private Player? _player;
    private VBoxContainer? _list;
    private TextureRect? _marketArtwork;
    private Label? _portfolio;
    private VBoxContainer? _detail;
    private Button? _marketTab;
    private VBoxContainer? _marketFilters;
    private OptionButton? _categoryFilter;
    private OptionButton? _producerFilter;
    private OptionButton? _sortFilter;
    private CheckBox? _ownedFilter;
    /// <summary>
    /// Together with _selectedStockMarket this identifies the selected listing. Both must match a
    /// listing in the filtered list or RefreshMarket drops the selection and shows the overview.
    /// </summary>
    private Guid? _selectedStockId;
    private StockTradeMarket? _selectedStockMarket;
    /// <summary>
    /// Chooses which of the two views Refresh builds. It is also part of the signature, so
    /// switching tabs always counts as a change.
    /// </summary>
    private bool _showHistory;
    private Button? _historyTab;
    /// <summary>
    /// Null means all markets in the history filter. Industry also takes in port trades, because
    /// the filter treats Industry as "anything but Railway".
    /// </summary>
    private StockTradeMarket? _historyMarket;
    private bool _historyAllPlayers;
    /// <summary>
    /// When set, the history view shows this player's shareholdings instead of the ranking and
    /// trade list. It falls back to the ranking if the player no longer exists.
    /// </summary>
    private Guid? _historyPlayerDetailId;
    /// <summary>
    /// Zero-based page into the sorted trade list. RefreshTradingHistory clamps it to the page
    /// count on every rebuild.
    /// </summary>
    private int _historyPage;
    private const int HistoryPageSize = 30;
    /// <summary>
    /// Hash of the state last drawn. Null forces the next RefreshView to rebuild whatever the state
    /// hash is.
    /// </summary>
    private int? _lastSignature;
    /// <summary>
    /// Raised with trade commands built by the order tickets. The panel never changes game state
    /// itself.
    /// </summary>
    public Action<ICommand>? CommandRequested;
    public Action<Guid>? FactoryViewRequested;
    public Action<Guid>? PortViewRequested;
    public event Action<Guid>? RailwayTradeRequested;
    public Action? SitesRequested;
    /// <summary>
    /// Index into the six history sort choices, where zero is newest first. It persists while
    /// switching tabs or scope, but the page is reset when it changes.
    /// </summary>
    private int _historySort;
    private static readonly Vector2I PreferredSize = new(1180, 800);
    private static readonly Vector2I MinimumPanelSize = new(760, 500);
    /// <summary>
    /// Colours for the overview chart's series, reused in order. The seventh listing takes the
    /// first colour again.
    /// </summary>
    private static readonly Color[] ChartColors =
    [
        GameTheme.BrassBright,
        new("#72BFE8"),
        new("#76C893"),
        new("#E58B78"),
        new("#B79CED"),
        new("#E0B45A")
    ];

    /// <summary>
    /// Builds the window once: a header with the portfolio line and the way to Sites, the Market
    /// and Trading history tabs, and below them the filters and investment list on the left and
    /// the detail of the selection on the right. Refresh fills the list and the detail.
    /// </summary>
    public override void _Ready()
    {
        Title = GameLocalization.Text("Stock Market");
        Size = PreferredSize;
        MinSize = MinimumPanelSize;
        // Stays hidden until Open pops it up, and RefreshView does nothing while hidden.
        Visible = false;
        Transient = true;
        Exclusive = false;
        Unresizable = false;
        // Closing only hides the window, so its fields, filters and texture cache live on for the
        // next Open.
        CloseRequested += Hide;

        var background = new PanelContainer();
        background.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Surface, GameTheme.Border, 0, 0));
        AddChild(background);
        background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var margin = new MarginContainer();
        // Adds the same 14-pixel margin on all four sides of the content.
        foreach (var side in new[] { "left", "top", "right", "bottom" })
            margin.AddThemeConstantOverride("margin_" + side, 14);
        background.AddChild(margin);
        var root = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        root.AddThemeConstantOverride("separation", 10);
        margin.AddChild(root);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 12);
        root.AddChild(header);
        // The artwork is the navigation card's picture; Refresh keeps it hidden.
        _marketArtwork = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://Images/NavigationBlind/stock_market_v1.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(72, 48),
            Visible = false
        };
        header.AddChild(_marketArtwork);
        var titles = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        titles.AddChild(CreateHeading("Stock Market"));
        _portfolio = CreateLabel("", 14, GameTheme.MutedText);
        titles.AddChild(_portfolio);
        header.AddChild(titles);
        var sitesButton = new Button
        {
            Text = GameLocalization.Text("Sites"),
            CustomMinimumSize = new Vector2(130, 34),
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };
        GameTheme.ApplyButton(sitesButton);
        sitesButton.Pressed += () => SitesRequested?.Invoke();
        header.AddChild(sitesButton);

        var tabs = new HBoxContainer();
        tabs.AddThemeConstantOverride("separation", 8);
        root.AddChild(tabs);
        _marketTab = new Button { Text = GameLocalization.Text("Market"), SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _marketTab.Pressed += OnMarketTabPressed;
        tabs.AddChild(_marketTab);
        _historyTab = new Button { Text = GameLocalization.Text("Trading history"), SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _historyTab.Pressed += OnHistoryTabPressed;
        tabs.AddChild(_historyTab);
        // The market tab starts as the selected one. Refresh restyles both tabs on every rebuild
        // according to _showHistory.
        StyleMarketTab(_marketTab, true);
        StyleMarketTab(_historyTab, false);

        var columns = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        columns.AddThemeConstantOverride("separation", 14);
        root.AddChild(columns);
        var listScroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(280, 0),
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        columns.AddChild(listScroll);
        var listColumn = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        listColumn.AddThemeConstantOverride("separation", 8);
        listScroll.AddChild(listColumn);
        // Must run during _Ready, because it creates the filter fields that Open and Refresh use
        // with null-forgiving access.
        BuildMarketFilters(listColumn);
        _list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 6);
        listColumn.AddChild(_list);
        // The detail box is the scroll container's direct child, which ShowLatestTrades relies on.
        var detailScroll = new ScrollContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        columns.AddChild(detailScroll);
        _detail = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _detail.AddThemeConstantOverride("separation", 12);
        detailScroll.AddChild(_detail);
    }

    /// <summary>
    /// Starts a session on the market view with the category reset to all investments and the owned
    /// filter off. The selected listing is left alone, which lets OpenIndustry preselect one before
    /// calling this method.
    /// </summary>
    public void Open(GameState state, Player player, bool industries = false)
    {
        _state = state;
        _player = player;
        // Select does not raise ItemSelected, so the category handler that would clear the
        // selection does not run.
        _categoryFilter!.Select(0);
        // Sets the box without the Toggled signal for the same reason: its handler would clear a
        // selection made by OpenIndustry.
        _ownedFilter!.SetPressedNoSignal(false);
        _showHistory = false;
        _historyAllPlayers = false;
        _historyPlayerDetailId = null;
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        Refresh();
    }

    /// <summary>
    /// Switches to the history view on its first page. It assumes Open has already supplied state,
    /// otherwise Refresh returns without drawing.
    /// </summary>
    internal void ShowTradingHistory(bool allPlayers = true)
    {
        _showHistory = true;
        _historyAllPlayers = allPlayers;
        _historyPage = 0;
        Refresh();
    }

    /// <summary>
    /// Shows the railway category's overview by choosing the second category directly. Select
    /// raises no signal, so the selection is cleared here instead.
    /// </summary>
    internal void ShowRailwayOverview()
    {
        _categoryFilter!.Select(1);
        ClearMarketSelection();
        Refresh();
    }

    /// <summary>
    /// Animates the detail pane's vertical scroll to its end over 0.65 seconds. In the history view
    /// this is where the trade rows follow the ranking. The target is the scroll bar's maximum as
    /// read at the moment of the call.
    /// </summary>
    internal void ShowLatestTrades()
    {
        var scroll = (ScrollContainer)_detail!.GetParent();
        CreateTween().TweenProperty(
            scroll, "scroll_vertical", (int)scroll.GetVScrollBar().MaxValue, 0.65);
    }

    /// <summary>
    /// Selects a railway company and leaves the history view. If the company is not in the current
    /// filtered list, RefreshMarket clears the selection again and shows the overview.
    /// </summary>
    internal void ShowRailway(Guid companyId)
    {
        _selectedStockId = companyId;
        _selectedStockMarket = StockTradeMarket.Railway;
        _showHistory = false;
        Refresh();
    }

    /// <summary>
    /// Preselects an industry or a port by the same id. The id counts as a port whenever a port
    /// investment is keyed by it, and only otherwise as an industry.
    /// </summary>
    public void OpenIndustry(GameState state, Player player, Guid factoryId)
    {
        _selectedStockId = factoryId;
        _selectedStockMarket = state.PortInvestments.ContainsKey(factoryId)
            ? StockTradeMarket.Port
            : StockTradeMarket.Industry;
        Open(state, player);
    }

    /// <summary>
    /// Frees the cached portrait textures when the panel leaves the tree. The portraits already
    /// built share these textures.
    /// </summary>
    public override void _ExitTree()
    {
        foreach (var texture in _compactPortraitTextures.Values)
            texture.Dispose();
        _compactPortraitTextures.Clear();
    }

    /// <summary>
    /// Points the panel at a new game state and finds the same player by id in it. If that player
    /// is gone, _player becomes null and Refresh draws nothing until Open is called again.
    /// </summary>
    public void Rebind(GameState state)
    {
        _state = state;
        if (_player is not null)
            _player = state.Players.FirstOrDefault(
                player => player.Id == _player.Id);
        // Forgets the last hash, so a later RefreshView rebuilds even if the new state happens to
        // hash the same.
        _lastSignature = null;
        if (Visible) Refresh();
    }

    /// <summary>
    /// Polled refresh: it rebuilds only when the signature differs from the one stored by the last
    /// Refresh. Computing the hash walks every company, position and investment, but that is far
    /// cheaper than rebuilding the controls.
    /// </summary>
    public void RefreshView()
    {
        // While the left button is held, the rebuild is deferred. Refresh frees every child
        // control, including a button that is in the middle of being clicked.
        if (!Visible || Input.IsMouseButtonPressed(MouseButton.Left)) return;
        var signature = CalculateSignature();
        if (_lastSignature != signature) Refresh();
    }

    /// <summary>
    /// Rebuilds everything below the tabs. The header cash line, tab styles and filter visibility
    /// are updated first, then one view is filled. The signature is stored afterwards so
    /// RefreshView treats this state as drawn.
    /// </summary>
    private void Refresh()
    {
        // Without state and a player, as before Open or after Rebind lost the player, nothing is
        // cleared or drawn.
        if (_state is null || _player is null) return;
        Clear(_list!);
        Clear(_detail!);
        StyleMarketTab(_marketTab!, !_showHistory);
        StyleMarketTab(_historyTab!, _showHistory);
        // The filters apply only to the market view, so they are hidden while the history is
        // shown.
        _marketFilters!.Visible = !_showHistory;
        _marketArtwork!.Visible = false;
        _portfolio!.Text = GameLocalization.Text(GameLocalization.Format(
            "Personal portfolio · {0:C0} cash", _player.Cash));
        if (_showHistory) RefreshTradingHistory();
        else RefreshMarket();
        _lastSignature = CalculateSignature();
    }

    /// <summary>
    /// Returns a hash over everything either view shows: counts of dividends, payments, cities and
    /// trades, the player's cash, and each company, equity position, industry and port investment
    /// with its holdings. Each collection is ordered by id before hashing, so a change in
    /// enumeration order alone does not alter the result. An equal hash means RefreshView skips the
    /// rebuild.
    /// </summary>
    private int CalculateSignature()
    {
        if (_state is null || _player is null) return 0;
        var signature = new HashCode();
        signature.Add(_state.StockDividends.Count);
        // Advances once every 5 clock seconds, the length of a month in FormatHistoryDate.
        // Time-based text such as dates and ages is therefore redrawn at most monthly.
        signature.Add((int)(_state.Clock.ElapsedSeconds / 5d));
        signature.Add(_state.PersonalDividendPayments.Count);
        signature.Add(_state.World.Cities.Count);
        signature.Add(_showHistory);
        signature.Add(_state.StockTradingHistory.Count);
        signature.Add(_player.Cash);
        foreach (var company in _state.Companies.OrderBy(company => company.Id))
        {
            signature.Add(company.Id);
            signature.Add(company.Name);
            signature.Add(company.PresidentId);
            signature.Add(company.UnitPrice);
            signature.Add(company.Treasury);
            signature.Add(company.TreasuryUnits);
            signature.Add(_state.GetPublicMarketUnits(company));
            signature.Add(_state.GetPlayerHeldUnits(_player.Id, company.Id));
        }
        // Positions are sorted by company and then by owner, so two positions in the same company
        // still hash in a fixed order.
        foreach (var position in _state.EquityPositions
                     .OrderBy(position => position.CompanyId)
                     .ThenBy(position => position.OwnerId))
        {
            signature.Add(position.CompanyId);
            signature.Add(position.OwnerId);
            signature.Add(position.Units);
        }
        foreach (var investment in _state.FactoryInvestments.Investments.Values
                     .OrderBy(investment => investment.FactoryId))
        {
            signature.Add(investment.FactoryId);
            signature.Add(investment.Status);
            signature.Add(investment.SharePrice);
            signature.Add(investment.PublicShares);
            foreach (var holding in investment.PlayerShares.OrderBy(pair => pair.Key))
            {
                signature.Add(holding.Key);
                signature.Add(holding.Value);
            }
            foreach (var holding in investment.CompanyShares.OrderBy(pair => pair.Key))
            {
                signature.Add(holding.Key);
                signature.Add(holding.Value);
            }
        }
        foreach (var investment in _state.PortInvestments.Values
                     .OrderBy(item => item.PortId))
        {
            signature.Add(investment.PortId);
            signature.Add(investment.SharePrice);
            signature.Add(investment.PublicShares);
            signature.Add(investment.ThroughputUnits);
            signature.Add(investment.NextDividendMonthIndex);
            foreach (var holding in investment.PlayerShares.OrderBy(pair => pair.Key))
            {
                signature.Add(holding.Key);
                signature.Add(holding.Value);
            }
        }
        return signature.ToHashCode();
    }

    /// <summary>
    /// Builds the history view. The left column holds the scope toggle, three market buttons and
    /// the sort choice. The right column holds either one player's detail or the ranking followed
    /// by a paged list of trades. Changing scope, market or sort returns to the first page, and
    /// every control handler rebuilds through Refresh.
    /// </summary>
    private void RefreshTradingHistory()
    {
        var personalTrading = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        personalTrading.AddThemeConstantOverride("separation", 8);
        var myTrades = CreateLabel("My trades", 14, GameTheme.Text);
        myTrades.VerticalAlignment = VerticalAlignment.Center;
        personalTrading.AddChild(myTrades);
        var activityToggle = new CheckButton
        {
            Name = "HistoryActivityScopeToggle",
            Text = GameLocalization.Text("All market activity"),
            ButtonPressed = _historyAllPlayers,
            TooltipText = GameLocalization.Text(
                "Switch between your trades and all market activity."),
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd
        };
        GameTheme.ApplyButton(activityToggle);
        activityToggle.AddThemeFontOverride("font", GameTheme.BodyFont);
        // Switching scope also leaves any player detail and resets the page, because the trade
        // count and meaning change.
        activityToggle.Toggled += allPlayers =>
        {
            _historyAllPlayers = allPlayers;
            _historyPlayerDetailId = null;
            _historyPage = 0;
            Refresh();
        };
        personalTrading.AddChild(activityToggle);
        _list!.AddChild(personalTrading);
        // Each button sets the history market filter. A button is highlighted when its market
        // equals the current one, and null is the "All stocks" case.
        void AddMarketTab(string title, StockTradeMarket? market)
        {
            var tab = CreateButton(title, () =>
            {
                _historyMarket = market;
                _historyPlayerDetailId = null;
                _historyPage = 0;
                Refresh();
            });
            StyleStockButton(tab, _historyMarket == market);
            _list.AddChild(tab);
        }
        AddMarketTab("All stocks", null);
        AddMarketTab("Railway trades", StockTradeMarket.Railway);
        AddMarketTab("Industry and port trades", StockTradeMarket.Industry);
        _detail!.AddChild(CreateHeading("Trading history"));

        // If the detail player still exists, their holdings replace the rest of the view, and the
        // method returns before the sort choice and pager are added. A missing player quietly
        // drops back to the ranking.
        if (_historyPlayerDetailId is { } detailPlayerId)
        {
            var detailPlayer = _state!.Players.FirstOrDefault(
                player => player.Id == detailPlayerId);
            if (detailPlayer is not null)
            {
                AddPlayerMarketDetail(detailPlayer);
                return;
            }
            _historyPlayerDetailId = null;
        }

        AddPlayerMarketOverview();

        // Keeps the player's own trades unless all activity is on, then applies the market filter.
        // For example, the "Industry and port trades" button keeps a Port trade because only
        // Railway trades are excluded. Reverse flips the stored order, and the default sort
        // reorders by time anyway.
        var trades = _state!.StockTradingHistory
            .Where(trade => (_historyAllPlayers || trade.PlayerId == _player!.Id)
                && (_historyMarket is null
                    || (_historyMarket == StockTradeMarket.Industry
                        ? trade.Market != StockTradeMarket.Railway
                        : trade.Market == _historyMarket)))
            .Reverse().ToList();
        var sort = new OptionButton { TooltipText = GameLocalization.Text("History sort") };
        foreach (var label in new[] { "Newest first", "Name", "Dividends received", "Lowest trade price", "Highest trade price", "Total value" })
            sort.AddItem(GameLocalization.Text(label));
        GameTheme.ApplyButton(sort);
        sort.Select(_historySort);
        // The chosen index is stored and the page reset, then Refresh rebuilds a fresh dropdown
        // preselected from _historySort.
        sort.ItemSelected += index => { _historySort = (int)index; _historyPage = 0; Refresh(); };
        _list.AddChild(sort);
        // LINQ ordering is stable, so trades with equal keys keep the reversed stored order.
        // Option 2 ranks by the dividends the trade's own player received on that stock, not by
        // the trade itself.
        trades = (_historySort switch
        {
            1 => trades.OrderBy(trade => trade.StockName),
            2 => trades.OrderByDescending(trade => Received(trade.StockId, trade.PlayerId)),
            3 => trades.OrderBy(trade => trade.UnitPrice),
            4 => trades.OrderByDescending(trade => trade.UnitPrice),
            5 => trades.OrderByDescending(trade => trade.TotalValue),
            _ => trades.OrderByDescending(trade => trade.ElapsedSeconds)
        }).ToList();
        // An empty list returns here, which guarantees at least one page below. Math.Clamp would
        // throw if its maximum, pageCount minus one, fell below zero.
        if (trades.Count == 0)
        {
            _detail.AddChild(CreateLabel(
                "No personal trades yet. Completed share purchases and sales will appear here.",
                16, GameTheme.Text));
            return;
        }
        const int pageSize = HistoryPageSize;
        // Rounds up. For example, 61 trades give (61 + 29) / 30 = 3 pages, and a stored page of 5
        // is clamped to 2, the third page.
        var pageCount = (trades.Count + pageSize - 1) / pageSize;
        _historyPage = Math.Clamp(_historyPage, 0, pageCount - 1);
        var pager = new HBoxContainer();
        var previousPage = CreateButton("Previous", () =>
        {
            _historyPage--;
            Refresh();
        });
        // The buttons only move one page. Disabling them at the ends keeps the page within range,
        // and the clamp above repairs anything left over after the list shrinks.
        previousPage.Disabled = _historyPage == 0;
        var nextPage = CreateButton("Next", () =>
        {
            _historyPage++;
            Refresh();
        });
        nextPage.Disabled = _historyPage == pageCount - 1;
        pager.AddChild(previousPage);
        var pageLabel = CreateLabel(GameLocalization.Format(
            "{0} trades · Page {1} of {2}",
            trades.Count, _historyPage + 1, pageCount), 14, GameTheme.MutedText);
        pageLabel.HorizontalAlignment = HorizontalAlignment.Center;
        pager.AddChild(pageLabel);
        pager.AddChild(nextPage);
        _detail.AddChild(pager);
        foreach (var trade in trades.Skip(_historyPage * pageSize).Take(pageSize))
        {
            var row = CreateSurface();
            var rowStack = new VBoxContainer();
            rowStack.AddThemeConstantOverride("separation", 6);
            row.AddChild(rowStack);
            var action = trade.Action == StockTradeAction.Buy
                ? "Bought" : "Sold";
            // Trades whose player id matches no current player are labelled as the public market.
            var trader = _state.Players.FirstOrDefault(
                    player => player.Id == trade.PlayerId)?.Name
                ?? "Public market";
            // The trader's name is only needed when other players' trades are mixed in.
            var traderSuffix = _historyAllPlayers
                ? " · " + GameLocalization.DomainText(trader) : "";
            rowStack.AddChild(CreateLabel(
                GameLocalization.Text(action) + " · "
                + GameLocalization.DomainText(trade.StockName) + traderSuffix,
                17, GameTheme.BrassBright));
            rowStack.AddChild(CreateLabel(
                FormatHistoryDate(trade.ElapsedSeconds) + " · "
                + GameLocalization.Text(trade.Market == StockTradeMarket.Railway
                    ? "Railway"
                    : trade.Market == StockTradeMarket.Port
                        ? "Port" : "Industry"),
                14, GameTheme.MutedText));
            rowStack.AddChild(CreateMetrics(
                ("Shares", trade.Shares.ToString()),
                ("Trade price", trade.UnitPrice.ToString("C2")),
                ("Total value", trade.TotalValue.ToString("C2")),
                ("Trader's dividends", Received(trade.StockId,
                    trade.PlayerId).ToString("C2"))));
            _detail.AddChild(row);
        }
    }

    /// <summary>
    /// Adds a ranking card with one row per player, humans first and then by name. Each row shows
    /// the player's portrait, a Details button that opens AddPlayerMarketDetail, and the figures
    /// from StockMarketPerformance. The row index sets the alternating row colour and the fallback
    /// for AI portraits.
    /// </summary>
    private void AddPlayerMarketOverview()
    {
        var ranking = new VBoxContainer();
        ranking.AddThemeConstantOverride("separation", 8);
        ranking.AddChild(CreateLabel(
            "Player stock-market performance", 17, GameTheme.BrassBright));
        var players = _state!.Players.OrderByDescending(player => player.IsHuman)
            .ThenBy(player => player.Name).ToList();
        for (var index = 0; index < players.Count; index++)
        {
            var player = players[index];
            var performance = StockMarketPerformance.Calculate(_state, player.Id);
            var percentage = performance.Return;
            // Return can be null, and then only the profit or loss is shown. Otherwise the custom
            // format gives a signed percentage: a return of 0.125 shows as "+12.5%", a negative
            // one with a minus sign, and zero as "0.0%".
            var percentageLabel = percentage is { } value
                ? $"{performance.ProfitLoss:C2} ({value:+0.0%;-0.0%;0.0%})"
                : $"{performance.ProfitLoss:C2}";
            var row = CreatePlayerPerformanceRow(index);
            var content = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            content.AddThemeConstantOverride("separation", 10);
            row.AddChild(content);
            content.AddChild(CreatePlayerPortrait(player, index, 62));
            var details = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            details.AddThemeConstantOverride("separation", 7);
            content.AddChild(details);
            var header = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            var name = CreateLabel(
                GameLocalization.DomainText(player.Name), 15, GameTheme.Text);
            name.VerticalAlignment = VerticalAlignment.Center;
            header.AddChild(name);
            var viewDetails = CreateButton("Details", () =>
            {
                _historyPlayerDetailId = player.Id;
                Refresh();
            });
            // Gives each Details button a name derived from the player id without hyphens.
            viewDetails.Name = $"PlayerStockDetails_{player.Id:N}";
            viewDetails.CustomMinimumSize = new Vector2(88, 32);
            viewDetails.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
            header.AddChild(viewDetails);
            details.AddChild(header);
            details.AddChild(CreateMetrics(
                ("Total invested", performance.TotalInvested.ToString("C2")),
                ("Current share value", performance.CurrentShareValue.ToString("C2")),
                ("Total dividends", performance.TotalDividends.ToString("C2")),
                ("Sale proceeds", performance.SaleProceeds.ToString("C2")),
                ("Trades", performance.TradeCount.ToString()),
                ("Profit / loss", percentageLabel)));
            ranking.AddChild(row);
        }
        _detail!.AddChild(WrapSection(ranking));
    }

    /// <summary>
    /// Shows one player's performance figures and a card per current holding, with a Back button
    /// that returns to the ranking. The portrait's fallback index is the player's position in the
    /// state's player list.
    /// </summary>
    private void AddPlayerMarketDetail(Player player)
    {
        var header = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        header.AddThemeConstantOverride("separation", 12);
        header.AddChild(CreatePlayerPortrait(player, _state!.Players.IndexOf(player), 76));
        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        text.AddChild(CreateLabel(GameLocalization.DomainText(player.Name),
            20, GameTheme.BrassBright));
        text.AddChild(CreateLabel("Shareholdings", 14, GameTheme.MutedText));
        header.AddChild(text);
        var back = CreateButton("Back", () =>
        {
            _historyPlayerDetailId = null;
            Refresh();
        });
        back.CustomMinimumSize = new Vector2(88, 36);
        back.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        header.AddChild(back);
        _detail!.AddChild(header);

        var performance = StockMarketPerformance.Calculate(_state, player.Id);
        var percentage = performance.Return;
        var profitPercentage = percentage is { } value
            ? $"{performance.ProfitLoss:C2} ({value:+0.0%;-0.0%;0.0%})"
            : $"{performance.ProfitLoss:C2}";
        _detail.AddChild(CreateMetrics(
            ("Total invested", performance.TotalInvested.ToString("C2")),
            ("Current share value", performance.CurrentShareValue.ToString("C2")),
            ("Total dividends", performance.TotalDividends.ToString("C2")),
            ("Sale proceeds", performance.SaleProceeds.ToString("C2")),
            ("Trades", performance.TradeCount.ToString()),
            ("Profit / loss", profitPercentage)));

        // An empty result means the player holds nothing in any market. The performance figures
        // above are still shown for past activity.
        var holdings = GetPlayerHoldings(player.Id);
        if (holdings.Count == 0)
        {
            _detail.AddChild(CreateLabel(
                "No shares currently held.", 15, GameTheme.MutedText));
            return;
        }
        foreach (var holding in holdings)
        {
            var row = CreateSurface();
            var stack = new VBoxContainer();
            stack.AddThemeConstantOverride("separation", 7);
            row.AddChild(stack);
            stack.AddChild(CreateLabel(
                GameLocalization.DomainText(holding.Name) + " · "
            + GameLocalization.Text(holding.Market), 16, GameTheme.BrassBright));
            stack.AddChild(CreateMetrics(
                ("Shares", holding.Shares.ToString()),
                ("Current price", holding.Price.ToString("C2")),
                ("Current value", (holding.Shares * holding.Price).ToString("C2")),
                ("Total dividends", Received(holding.StockId, player.Id).ToString("C2"))));
            _detail.AddChild(row);
        }
    }

    /// <summary>
    /// One row of a player's holdings. Market is the display word Railway, Industry or Port, which
    /// is also localized when drawn.
    /// </summary>
    private sealed record PlayerHolding(
        Guid StockId, string Name, string Market, int Shares, decimal Price);

    /// <summary>
    /// Collects a player's positive holdings across all three markets. Railway units are summed
    /// over all positions with negatives counted as zero. Industry and port shares come from the
    /// investments' player share maps, with a placeholder name when the factory or port no longer
    /// exists. The result is ordered by market word and then by name, so Industry rows come before
    /// Port and Port before Railway.
    /// </summary>
    private List<PlayerHolding> GetPlayerHoldings(Guid playerId)
    {
        var holdings = new List<PlayerHolding>();
        foreach (var company in _state!.Companies)
        {
            var units = _state.EquityPositions
                .Where(position => position.OwnerId == playerId
                    && position.CompanyId == company.Id)
                .Sum(position => Math.Max(0, position.Units));
            if (units > 0)
                holdings.Add(new PlayerHolding(company.Id, company.Name,
                    "Railway", units, company.UnitPrice));
        }
        foreach (var investment in _state.FactoryInvestments.Investments.Values)
        {
            var shares = Math.Max(0,
                investment.PlayerShares.GetValueOrDefault(playerId));
            if (shares == 0) continue;
            var factory = _state.World.Factories.FirstOrDefault(
                item => item.Id == investment.FactoryId);
            holdings.Add(new PlayerHolding(investment.FactoryId,
                factory?.Name ?? "Former industry", "Industry", shares,
                investment.SharePrice));
        }
        foreach (var investment in _state.PortInvestments.Values)
        {
            var shares = Math.Max(0,
                investment.PlayerShares.GetValueOrDefault(playerId));
            if (shares == 0) continue;
            var port = _state.World.Cities.FirstOrDefault(
                item => item.Id == investment.PortId);
            holdings.Add(new PlayerHolding(investment.PortId,
                port?.Name ?? "Former port", "Port", shares,
                investment.SharePrice));
        }
        return holdings.OrderBy(holding => holding.Market)
            .ThenBy(holding => holding.Name).ToList();
    }

    /// <summary>
    /// Row panel for the ranking whose fill and border alternate on even and odd indices, with no
    /// shadow so stacked rows stay flat.
    /// </summary>
    private PanelContainer CreatePlayerPerformanceRow(int index)
    {
        var panel = new PanelContainer
        {
            Name = $"PlayerStockPerformanceRow_{index}",
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        var style = GameTheme.Panel(
            new Color(index % 2 == 0 ? "#142630" : "#0D1B23"),
            new Color(index % 2 == 0 ? "#39515B" : "#293C45"), 6);
        style.ContentMarginLeft = style.ContentMarginRight = 10;
        style.ContentMarginTop = style.ContentMarginBottom = 9;
        style.ShadowSize = 0;
        panel.AddThemeStyleboxOverride("panel", style);
        return panel;
    }

    /// <summary>
    /// Builds a square framed portrait. An AI player without a portrait id gets one from the roster
    /// by name and fallback index; everyone else uses their own id as is. Textures are loaded once
    /// per portrait id and shared through the cache.
    /// </summary>
    private Control CreatePlayerPortrait(Player player, int fallbackIndex, int size)
    {
        var assignedPortraitId = string.IsNullOrWhiteSpace(player.PortraitId)
                && player.IsAi
            ? Ai.AiCharacterRoster.GetPortraitId(player.Name, fallbackIndex)
            : player.PortraitId;
        var portrait = PlayerPortraitCatalog.Get(assignedPortraitId);
        if (!_compactPortraitTextures.TryGetValue(portrait.Id, out var texture))
        {
            texture = portrait.LoadCompactFaceTexture();
            _compactPortraitTextures[portrait.Id] = texture;
        }
        var frame = new PanelContainer
        {
            CustomMinimumSize = new Vector2(size, size),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            TooltipText = portrait.DisplayName
        };
        var style = GameTheme.Panel(
            new Color("#10181B"), GameTheme.Brass, 6);
        style.ContentMarginLeft = style.ContentMarginTop =
            style.ContentMarginRight = style.ContentMarginBottom = 3;
        frame.AddThemeStyleboxOverride("panel", style);
        // The image is 6 pixels smaller than the frame to fit inside the 3-pixel content margins.
        // It ignores the mouse so the frame's tooltip still shows when the pointer hovers it.
        frame.AddChild(new TextureRect
        {
            Texture = texture,
            CustomMinimumSize = new Vector2(size - 6, size - 6),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore
        });
        return frame;
    }

    /// <summary>
    /// Shows a railway company's figures, price chart, dividend details, ownership list and a
    /// button that hands the trade to RailwayTradeRequested. The railway order ticket lives outside
    /// this panel.
    /// </summary>
    private void CreateRailwayDetail(Company selected)
    {
        // Per-share dividends from the company's annual reports in year order. With no reports the
        // last dividend is zero and the average of the latest three is zero.
        var announcements = _state!.CompanyAnnualReports
            .Where(report => report.CompanyId == selected.Id)
            .OrderBy(report => report.Year)
            .Select(report => report.DividendPerShare)
            .ToList();
        var last = announcements.LastOrDefault();
        var recent = announcements.TakeLast(3).ToList();
        _detail!.AddChild(CreateHeading(
            GameLocalization.DomainText(selected.Name)));
        _detail.AddChild(CreateMetrics(
            ("Price", selected.UnitPrice.ToString("C2")),
            ("Shares owned: You", _state.GetPlayerHeldUnits(_player!.Id, selected.Id).ToString()),
            ("Other players", _state.EquityPositions
                .Where(position => position.CompanyId == selected.Id
                               && position.OwnerId != _player!.Id)
                .Sum(position => Math.Max(0, position.Units)).ToString()),
            ("Public market", _state.GetPublicMarketUnits(selected).ToString()),
            ("Company treasury", selected.TreasuryUnits.ToString()),
            ("Last dividend", last.ToString("C2")
                + GameLocalization.Text("/share")),
            ("Average dividend", (recent.Count == 0 ? 0m : recent.Average())
                .ToString("C2") + GameLocalization.Text("/share"))));
        _detail.AddChild(CreateChart([CreateCompanySeries(
            selected, GameTheme.BrassBright)]));
        AddDividendDetails(selected.Id, StockTradeMarket.Railway, selected.UnitPrice);
        _detail.AddChild(CreateRailwayOwnership(selected));
        _detail.AddChild(CreateButton(
            "Buy or sell railway shares",
            () => RailwayTradeRequested?.Invoke(selected.Id), true));
    }

    /// <summary>
    /// Shares this player controls: personally held plus those held by every company they preside
    /// over. For example, 10 personal shares plus 15 held by the player's railway gives 25, which
    /// is what the "Owned only" filter tests.
    /// </summary>
    private int GetControlledIndustryShares(FactoryInvestment investment)
    {
        var own = investment.PlayerShares.GetValueOrDefault(_player!.Id);
        var companies = _state!.Companies
            .Where(company => company.PresidentId == _player!.Id)
            .Sum(company => investment.CompanyShares.GetValueOrDefault(
                company.Id));
        return own + companies;
    }

    /// <summary>
    /// Shows an industry's figures, price chart, dividend and age notes, ownership, order ticket
    /// and a map button. Figures that are not stored directly, such as utilisation and dividends,
    /// are derived from the investment's histories.
    /// </summary>
    private void CreateIndustryDetail(Factory factory, FactoryInvestment investment)
    {
        _detail!.AddChild(CreateHeading(
            GameLocalization.DomainText(factory.Name)));
        _detail.AddChild(CreateLabel(
            "Industry shares earn a small return from local trade. "
            + "Railway shipments add revenue, can fund expansion and "
            + "normally provide most of the upside.",
            14, GameTheme.MutedText));
        var averageDistributable = investment.DistributableProfitHistory.Count == 0
            ? 0m
            : investment.DistributableProfitHistory.Average();
        // Dividend per share is the distributable profit divided by the 100 issued shares. For
        // example, 2,500 distributable gives 25.00 per share, and an empty history gives zero.
        var lastIndustryDividend = investment.DistributableProfitHistory.LastOrDefault()
            / 100m;
        var averageIndustryDividend = averageDistributable
            / 100m;
        var currentShipments = investment.ShipmentValueHistory.LastOrDefault();
        // Uses this year's shipped units once any exist, otherwise last year's. Early in a year
        // the rate then reflects a full year rather than a few weeks.
        var shipmentUnits = investment.ShipmentUnitsThisYear > 0
            ? investment.ShipmentUnitsThisYear
            : investment.ShipmentUnitsHistory.LastOrDefault();
        var capacity = FactoryInvestmentService.GetAnnualCapacityUnits(factory);
        // A capacity of zero or less shows 0% instead of dividing by zero. For example, 300 units
        // against a capacity of 1,200 shows 25%.
        var utilisation = capacity <= 0
            ? 0m
            : (decimal)shipmentUnits / capacity;
        _detail.AddChild(CreateMetrics(
            ("Price", investment.SharePrice.ToString("C2")),
            ("Rail utilisation", utilisation.ToString("P0")),
            ("Earnings trend", FormatTrend(investment.DistributableProfitHistory)),
            ("Output cargo", GameLocalization.Text(factory.OutputResource.ToString())),
            ("Issued", GameLocalization.Format(
                "{0} shares",
                100)),
            ("Shares owned: You", investment.PlayerShares.GetValueOrDefault(_player!.Id)
                .ToString()),
            ("Other players", investment.PlayerShares
                .Where(pair => pair.Key != _player!.Id)
                .Sum(pair => Math.Max(0, pair.Value)).ToString()),
            ("Public market", investment.PublicShares.ToString()),
            ("Last dividend", GameLocalization.Format(
                "{0:C2}/share", lastIndustryDividend)),
            ("Average dividend", GameLocalization.Format(
                "{0:C2}/share", averageIndustryDividend)),
            ("Last-period shipments", currentShipments.ToString("C0"))));
        _detail.AddChild(CreateChart([CreateFactorySeries(
            factory, investment, GameTheme.BrassBright)]));
        AddDividendDetails(
            factory.Id,
            StockTradeMarket.Industry,
            investment.SharePrice,
            investment.OperatingSinceSeconds);
        _detail.AddChild(CreateOwnership(investment));
        _detail.AddChild(CreateFactoryOrderTicket(factory, investment));
        _detail.AddChild(CreateButton(
            "View factory on map",
            () => FactoryViewRequested?.Invoke(factory.Id)));
    }

    /// <summary>
    /// Describes the change between the last two earnings figures. Fewer than two gives "Building
    /// history"; a prior value of zero or less gives "New earnings" or "Flat". Otherwise 80
    /// followed by 100 gives a change of 0.25, shown as "+25%". A fall carries its minus sign from
    /// the percent format, so the prefix stays empty.
    /// </summary>
    private static string FormatTrend(IReadOnlyList<decimal> earnings)
    {
        if (earnings.Count < 2) return "Building history";
        var prior = earnings[^2];
        var current = earnings[^1];
        if (prior <= 0) return current > 0 ? "New earnings" : "Flat";
        var change = current / prior - 1m;
        var sign = change >= 0 ? "+" : "";
        return GameLocalization.Format(
            "{0}{1:P0} last year", sign, change);
    }

    /// <summary>
    /// Lists players holding positive units in a company, largest first, with their share of issued
    /// units and value at the current price. Owners that are not players drop out in the join. The
    /// public market line follows, and a treasury line appears only when the company holds units.
    /// </summary>
    private Control CreateRailwayOwnership(Company company)
    {
        var stack = new VBoxContainer();
        stack.AddChild(CreateLabel("Share Ownership", 12, GameTheme.BrassBright));
        var holdings = from position in _state!.EquityPositions
                       where position.CompanyId == company.Id
                             && position.Units > 0
                       join player in _state.Players
                           on position.OwnerId equals player.Id
                       orderby position.Units descending, player.Name
                       select new { position.Units, player.Name,
                           Id = player.Id };
        foreach (var holding in holdings)
        {
            // A company with no issued units shows 0% instead of dividing by zero. For example, 25
            // of 200 issued units shows as 13% under the whole-percent format.
            var percentage = company.IssuedUnits <= 0
                ? 0m
                : (decimal)holding.Units / company.IssuedUnits;
            var roles = new List<string>();
            if (holding.Id == _player!.Id)
                roles.Add(GameLocalization.Text("you"));
            if (holding.Id == company.PresidentId)
                roles.Add(GameLocalization.Text("president"));
            var tags = roles.Count == 0
                ? ""
                : " (" + string.Join(", ", roles) + ")";
            stack.AddChild(CreateLabel(
                GameLocalization.Format(
                    "{0}: {1} shares ({2:P0}, {3:C0}){4}", holding.Name,
                    holding.Units, percentage, holding.Units * company.UnitPrice,
                    tags), 12, GameTheme.Text));
        }
        var publicMarket = _state.GetPublicMarketUnits(company);
        stack.AddChild(CreateLabel(
            GameLocalization.Format("Public market: {0} shares", publicMarket),
            12, GameTheme.MutedText));
        if (company.TreasuryUnits > 0)
            stack.AddChild(CreateLabel(
                GameLocalization.Format(
                    "Company treasury: {0} shares",
                    company.TreasuryUnits), 12,
                GameTheme.MutedText));
        return WrapSection(stack);
    }

    /// <summary>
    /// Lists an industry's company holders, then its player holders, each largest first, with
    /// percentages out of the 100 issued shares. Holders that no longer exist get placeholder
    /// names, and a company the player presides over is marked.
    /// </summary>
    private Control CreateOwnership(FactoryInvestment investment)
    {
        var stack = new VBoxContainer();
        stack.AddChild(CreateLabel(
            "Share Ownership", 12, GameTheme.BrassBright));
        foreach (var pair in investment.CompanyShares.OrderByDescending(
                     pair => pair.Value))
        {
            var company = _state!.Companies.FirstOrDefault(
                item => item.Id == pair.Key);
            var own = company?.PresidentId == _player!.Id
                ? GameLocalization.Text(" (your company)") : "";
            stack.AddChild(CreateLabel(
                GameLocalization.Format(
                    "{0}: {1} shares ({2:P0}){3}",
                    company?.Name ?? "Former railway",
                    pair.Value,
                    (decimal)pair.Value / 100m, own),
                14,
                GameTheme.Text));
        }
        foreach (var pair in investment.PlayerShares.OrderByDescending(
                     pair => pair.Value))
        {
            var player = _state!.Players.FirstOrDefault(
                item => item.Id == pair.Key);
            var own = player?.Id == _player!.Id
                ? GameLocalization.Text(" (you)") : "";
            stack.AddChild(CreateLabel(
                GameLocalization.Format(
                    "{0}: {1} shares ({2:P0}){3}",
                    player?.Name ?? "Former investor",
                    pair.Value, (decimal)pair.Value / 100m, own),
                12,
                GameTheme.Text));
        }
        stack.AddChild(CreateLabel(GameLocalization.Format(
            "Public market: {0} shares", investment.PublicShares),
            12, GameTheme.MutedText));
        return WrapSection(stack);
    }
    /// <summary>
    /// Builds the industry order ticket. The account list pairs each dropdown item with null for
    /// personal cash or a company id for a treasury the player presides over. UpdateLimits
    /// recomputes the allowed quantity and preview whenever account, direction or quantity changes.
    /// Pressing Trade sends a signed share count and rebuilds the panel from the state as it
    /// stands.
    /// </summary>
    private Control CreateFactoryOrderTicket(
        Factory factory, FactoryInvestment investment)
    {
        var panel = CreateSurface();
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 7);
        panel.AddChild(stack);
        stack.AddChild(CreateLabel(
            "Order ticket", 12, GameTheme.BrassBright));
        // Kept parallel to the account dropdown's items: item index n maps to accounts[n].
        var accounts = new List<Guid?>();
        var account = new OptionButton { CustomMinimumSize = new Vector2(0, 34) };
        account.AddItem(GameLocalization.Format(
            "Personal portfolio: {0:C0} cash", _player!.Cash));
        accounts.Add(null);
        foreach (var company in _state!.Companies.Where(
                     company => company.PresidentId == _player.Id)
                     .OrderBy(company => company.Name))
        {
            accounts.Add(company.Id);
            account.AddItem(GameLocalization.Format(
                "{0}: {1:C0} treasury", company.Name, company.Treasury));
        }
        GameTheme.ApplyButton(account);
        account.AddThemeFontOverride("font", GameTheme.BodyFont);
        account.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        stack.AddChild(account);
        var orderRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        orderRow.AddThemeConstantOverride("separation", 7);
        stack.AddChild(orderRow);
        var action = new OptionButton { CustomMinimumSize = new Vector2(0, 34),
            SizeFlagsHorizontal = SizeFlags.ExpandFill };
        action.AddItem(GameLocalization.Text("Buy from public market"));
        action.AddItem(GameLocalization.Text("Sell to public market"));
        GameTheme.ApplyButton(action);
        orderRow.AddChild(action);
        var units = new SpinBox { MinValue = 1, MaxValue = 100, Step = 1,
            Value = 1, CustomMinimumSize = new Vector2(80, 34) };
        units.GetLineEdit().AddThemeFontOverride("font", GameTheme.BodyFont);
        units.GetLineEdit().AddThemeStyleboxOverride("normal",
            GameTheme.Panel(new("#0C171E"), GameTheme.BorderStrong, 5));
        orderRow.AddChild(units);
        // Pressed is wired further down, once the controls it reads exist.
        var trade = CreateButton("Trade", () => { }, true);
        trade.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        trade.CustomMinimumSize = new Vector2(76, 38);
        orderRow.AddChild(trade);
        var preview = CreateLabel("", 12, GameTheme.Text);
        stack.AddChild(preview);
        void UpdateLimits()
        {
            // Selected can be -1 when nothing is chosen, so the index is clamped into the accounts
            // list.
            var selectedAccount = accounts[Math.Clamp(
                account.Selected, 0, accounts.Count - 1)];
            var buying = action.Selected == 0;
            // Selling from a company account uses that company's holding in this industry; selling
            // from the personal account uses the player's own shares.
            var own = selectedAccount is { } ownerId
                ? investment.CompanyShares.GetValueOrDefault(ownerId)
                : investment.PlayerShares.GetValueOrDefault(_player.Id);
            var accountCash = selectedAccount is { } id
                ? _state.Companies.First(company => company.Id == id).Treasury
                : _player.Cash;
            // Buying is capped by what the public market has and what the account can pay for. For
            // example, 1,000 cash at a price of 130 floors to 7 affordable, and with 5 public
            // shares the limit is 5. A price of zero or less makes nothing affordable.
            var affordable = investment.SharePrice <= 0
                ? 0
                : (int)Math.Floor(accountCash / investment.SharePrice);
            var limit = buying
                ? Math.Min(investment.PublicShares, affordable)
                : own;
            // The SpinBox minimum is 1, so the maximum never drops below it. A limit of zero
            // instead disables editing and the Trade button.
            units.MaxValue = Math.Max(1, limit);
            units.Value = Math.Clamp((int)units.Value, 1, Math.Max(1, limit));
            units.Editable = limit > 0;
            trade.Disabled = limit <= 0;
            var quantity = (int)units.Value;
            var total = quantity * investment.SharePrice;
            var verb = buying ? "Buy" : "Sell";
            var sentence = GameLocalization.Format(
                quantity == 1 ? "{0} {1} share for {2:C0}." : "{0} {1} shares for {2:C0}.",
                GameLocalization.Text(verb),
                quantity,
                total);
            // Only for a company account selling while holding at least 5 shares. The preview
            // warns when the remaining holding maps to a lower railway service factor than the
            // current one, with both factors shown as percentages.
            if (!buying && selectedAccount is Guid companyAccount && own >= 5)
            {
                var currentFactor = FactoryInvestmentService
                    .GetServiceFactorForShareCount(own);
                var remainingFactor = FactoryInvestmentService
                    .GetServiceFactorForShareCount(own - quantity);
                if (remainingFactor < currentFactor)
                    sentence += GameLocalization.Format(
                        " Railway service capacity falls from {0:P0} to {1:P0}.",
                        currentFactor,
                        remainingFactor);
            }
            preview.Text = sentence;
        }
        account.ItemSelected += _ => UpdateLimits();
        action.ItemSelected += _ => UpdateLimits();
        units.ValueChanged += _ => UpdateLimits();
        trade.Pressed += () =>
        {
            var selectedAccount = accounts[Math.Clamp(
                account.Selected, 0, accounts.Count - 1)];
            // Buying sends a positive count and selling a negative one. For example, selling 3
            // shares sends -3 with the chosen account, or null for personal cash.
            var direction = action.Selected == 0 ? 1 : -1;
            CommandRequested?.Invoke(new TradeFactorySharesCommand(
                _player.Id, factory.Id, selectedAccount,
                direction * (int)units.Value));
            Refresh();
        };
        UpdateLimits();
        return panel;
    }

    /// <summary>
    /// Lays out captioned figures as a grid of inset cells. Two values use 2 columns with larger
    /// text, four use 4, and any other count uses 3. For example, the eleven industry figures fill
    /// three full rows of three and a last row of two.
    /// </summary>
    private static Control CreateMetrics(
        params (string Caption, string Value)[] values)
    {
        var stack = new GridContainer
        {
            Columns = values.Length == 2 ? 2 : values.Length == 4 ? 4 : 3,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        stack.AddThemeConstantOverride("h_separation", 8);
        stack.AddThemeConstantOverride("v_separation", 8);
        foreach (var value in values)
        {
            var cell = new VBoxContainer
            {
                CustomMinimumSize = new Vector2(0, 45),
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            cell.AddChild(CreateLabel(value.Caption, 11, GameTheme.MutedText));
            cell.AddChild(CreateLabel(value.Value,
                values.Length == 2 ? 22 : 17, GameTheme.Text));
            var panel = CreateSurface();
            panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            panel.AddChild(cell);
            stack.AddChild(panel);
        }
        return stack;
    }

    /// <summary>
    /// Builds a company's price line from every history sample that records it, then adds the
    /// current price at the current time so the line always ends at now.
    /// </summary>
    private StockPriceChart.Series CreateCompanySeries(Company company, Color color)
    {
        var points = _state!.FinancialHistory
            .Where(sample => sample.CompanyUnitPriceById.ContainsKey(company.Id))
            .Select(sample => new StockPriceChart.Point(
                FormatHistoryDate(sample.ElapsedSeconds),
                sample.CompanyUnitPriceById[company.Id],
                sample.ElapsedSeconds)).ToList();
        points.Add(new StockPriceChart.Point(
            FormatHistoryDate(_state.Clock.ElapsedSeconds), company.UnitPrice,
            _state.Clock.ElapsedSeconds));
        return new StockPriceChart.Series(GameLocalization.DomainText(company.Name),
            color, points);
    }

    private StockPriceChart.Series CreateFactorySeries(
        Factory factory, FactoryInvestment investment, Color color)
    {
        var points = _state!.FinancialHistory
            .Where(sample => sample.FactoryUnitPriceById.ContainsKey(factory.Id))
            .Select(sample => new StockPriceChart.Point(
                FormatHistoryDate(sample.ElapsedSeconds),
                sample.FactoryUnitPriceById[factory.Id],
                sample.ElapsedSeconds)).ToList();
        points.Add(new StockPriceChart.Point(
            FormatHistoryDate(_state.Clock.ElapsedSeconds),
            investment.SharePrice,
            _state.Clock.ElapsedSeconds));
        return new StockPriceChart.Series(GameLocalization.DomainText(factory.Name),
            color, points);
    }

    /// <summary>
    /// Turns clock seconds into a month label, counting 5 seconds as a month from January of the
    /// starting year. For example, 137 seconds gives 27 months, which is two years after the start
    /// in the fourth month. The fixed year in the DateTime only supplies the culture's month
    /// abbreviation; negative times count as the first month.
    /// </summary>
    private string FormatHistoryDate(double elapsedSeconds)
    {
        var months = Math.Max(0, (int)Math.Floor(elapsedSeconds / 5));
        var year = _state!.StartingYear + months / 12;
        var month = months % 12 + 1;
        return $"{new DateTime(2000, month, 1):MMM} {year}";
    }

    /// <summary>
    /// Builds a stock chart. A single-series chart gets a 190-pixel minimum height, and the
    /// overview sets its own height for many series.
    /// </summary>
    private static StockPriceChart CreateChart(
        IEnumerable<StockPriceChart.Series> series)
    {
        var chart = new StockPriceChart { SizeFlagsVertical = SizeFlags.ExpandFill };
        var entries = series.ToList();
        chart.SetSeries(entries);
        if (entries.Count == 1)
            chart.CustomMinimumSize = new Vector2(0, 190);
        return chart;
    }

    /// <summary>
    /// Builds a stretched button with a localized label. The accent flag chooses the emphasised
    /// style used for trade and purchase actions.
    /// </summary>
    private static Button CreateButton(string text, Action pressed,
        bool accent = false)
    {
        var button = new Button
        {
            Text = GameLocalization.Text(text),
            CustomMinimumSize = new Vector2(0, 38),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        if (accent) GameTheme.ApplyAccentButton(button);
        else GameTheme.ApplyButton(button);
        button.AddThemeFontOverride("font", GameTheme.BodyFont);
        button.Pressed += pressed;
        return button;
    }

    private static Label CreateHeading(string text) =>
        CreateLabel(text, 24, GameTheme.BrassBright);

    /// <summary>
    /// Every label goes through DomainText and word wrapping. Font size is never under 14, so the
    /// 11 and 12 passed by callers render at 14, and sizes of 17 and above switch to the semibold
    /// font.
    /// </summary>
    private static Label CreateLabel(string text, int size, Color color)
    {
        var label = new Label
        {
            Text = GameLocalization.DomainText(text),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(label, false, Math.Max(14, size));
        label.AddThemeFontOverride("font",
            size >= 17
                ? GameTheme.BodySemiboldFont
                : GameTheme.BodyFont);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    /// <summary>
    /// Puts content inside an inset card so sections share the same frame.
    /// </summary>
    private static Control WrapSection(Control content)
    {
        var panel = CreateSurface();
        panel.AddChild(content);
        return panel;
    }

    /// <summary>
    /// An inset card for rows, tickets and metric cells, padded so its content clears the border.
    /// </summary>
    private static PanelContainer CreateSurface()
    {
        var panel = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var style = GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, 6);
        style.ContentMarginLeft = style.ContentMarginRight = 12;
        style.ContentMarginTop = style.ContentMarginBottom = 10;
        style.ShadowSize = 0;
        panel.AddThemeStyleboxOverride("panel", style);
        return panel;
    }

    /// <summary>
    /// Styles a list entry as a tall left-aligned button. Each state's stylebox is duplicated
    /// before its margins and left border are changed, so the shared theme style stays untouched. A
    /// selected entry gets a 3-pixel left border. The cast assumes the theme's styleboxes are flat
    /// ones.
    /// </summary>
    private static void StyleStockButton(Button button, bool selected)
    {
        GameTheme.ApplyButton(button, selected);
        button.Alignment = HorizontalAlignment.Left;
        button.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        button.CustomMinimumSize = new Vector2(0, 54);
        foreach (var state in new[] { "normal", "hover", "pressed", "disabled" })
        {
            var style = (StyleBoxFlat)button.GetThemeStylebox(state).Duplicate();
            style.ContentMarginLeft = style.ContentMarginRight = 12;
            style.ContentMarginTop = style.ContentMarginBottom = 10;
            style.BorderWidthLeft = selected ? 3 : 1;
            button.AddThemeStyleboxOverride(state, style);
        }
    }

    /// <summary>
    /// Only the normal stylebox is replaced. The selected tab gets a warmer fill, a brass border
    /// and a 3-pixel bottom edge.
    /// </summary>
    private static void StyleMarketTab(Button button, bool selected)
    {
        GameTheme.ApplyButton(button, selected);
        button.CustomMinimumSize = new Vector2(0, 46);
        button.AddThemeFontOverride("font",
            GameTheme.BodySemiboldFont);
        button.AddThemeFontSizeOverride("font_size", 16);
        var style = GameTheme.Panel(
            new Color(selected ? "#302B20" : "#111B20"),
            selected ? GameTheme.Brass : GameTheme.Border, 5);
        style.BorderWidthBottom = selected ? 3 : 1;
        button.AddThemeStyleboxOverride("normal", style);
    }

    /// <summary>
    /// Children are removed first and freed later, so the container is empty at once and the
    /// rebuild can add new children in the same frame without the old ones still being listed.
    /// </summary>
    private static void Clear(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            node.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// Creates the category, resource and sort choices in that order, then the owned-only box.
    /// Changes to the category, resource or owned filters clear the selection, because the selected
    /// listing may no longer be shown. A sort change keeps it.
    /// </summary>
    private void BuildMarketFilters(VBoxContainer parent)
    {
        _marketFilters = new VBoxContainer();
        _marketFilters.AddThemeConstantOverride("separation", 7);
        parent.AddChild(_marketFilters);
        _categoryFilter = MarketOptions(
            "Category", ["All investments", "Railways", "Producers", "Factories", "Ports"]);
        _producerFilter = MarketOptions("Resource",
            ["All resources", "Coal mines", "Oil producers", "Other resources"]);
        _sortFilter = MarketOptions("Sort",
            ["Name", "Highest dividend yield", "Lowest share price",
             "Highest dividend per share", "Most dividends received",
             "Highest share price"]);
        _ownedFilter = new CheckBox
        {
            Text = GameLocalization.Text("Owned only"),
            TooltipText = GameLocalization.Text(
                "Personal holdings and industry shares held by your companies.")
        };
        _ownedFilter.AddThemeFontOverride("font", GameTheme.BodyFont);
        _marketFilters.AddChild(_ownedFilter);
        _ownedFilter.Toggled += _ =>
        {
            ClearMarketSelection();
            Refresh();
        };
        _categoryFilter.ItemSelected += _ =>
        {
            ClearMarketSelection();
            Refresh();
        };
        _producerFilter.ItemSelected += _ =>
        {
            ClearMarketSelection();
            Refresh();
        };
        _sortFilter.ItemSelected += _ => Refresh();
    }

    /// <summary>
    /// Adds a tooltip-captioned dropdown with localized choices to the filter box. It relies on
    /// _marketFilters having been created first.
    /// </summary>
    private OptionButton MarketOptions(string caption, string[] choices)
    {
        var input = new OptionButton
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 32),
            TooltipText = GameLocalization.Text(caption)
        };
        foreach (var choice in choices)
            input.AddItem(GameLocalization.Text(choice));
        GameTheme.ApplyButton(input);
        input.AddThemeFontOverride("font", GameTheme.BodyFont);
        input.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _marketFilters!.AddChild(input);
        return input;
    }

    private void ClearMarketSelection()
    {
        _selectedStockId = null;
        _selectedStockMarket = null;
    }

    private void OnMarketTabPressed()
    {
        _showHistory = false;
        _historyPlayerDetailId = null;
        Refresh();
    }

    private void OnHistoryTabPressed()
    {
        _showHistory = true;
        _historyPlayerDetailId = null;
        _historyPage = 0;
        Refresh();
    }

    /// <summary>
    /// Matches the category dropdown's order. Producers are factories of the producer kind,
    /// factories are any other kind, and railways and ports match by market. The first choice and
    /// any unknown index match everything.
    /// </summary>
    private bool MatchesCategory(Listing item) => _categoryFilter!.Selected switch
    {
        1 => item.Market == StockTradeMarket.Railway,
        2 => item.Factory?.Kind == FactoryKind.Producer,
        3 => item.Factory is not null && item.Factory.Kind != FactoryKind.Producer,
        4 => item.Market == StockTradeMarket.Port,
        _ => true
    };

    private List<StockDividend> Dividends(Guid id, StockTradeMarket market) =>
        _state!.StockDividends.Where(item
            => item.StockId == id && item.Market == market).ToList();

    /// <summary>
    /// Dividends the current player has received for a stock.
    /// </summary>
    private decimal Received(Guid id) =>
        Received(id, _player!.Id);

    /// <summary>
    /// Sums a player's personal dividend payments whose FactoryId equals the given id, whichever
    /// market the id belongs to.
    /// </summary>
    private decimal Received(Guid id, Guid playerId) =>
        _state!.PersonalDividendPayments
            .Where(payment => payment.PlayerId == playerId
                           && payment.FactoryId == id)
            .Sum(payment => payment.Amount);

    /// <summary>
    /// Trailing dividend per share from this listing's dividend records at the current time, or
    /// null when StockDividendMetrics finds none.
    /// </summary>
    private decimal? Dividend(Listing listing) =>
        StockDividendMetrics.TrailingDividend(
            Dividends(listing.Id, listing.Market),
            _state!.Clock.ElapsedSeconds);

    private decimal? Yield(Listing listing) =>
        StockDividendMetrics.Yield(
            Dividends(listing.Id, listing.Market),
            _state!.Clock.ElapsedSeconds,
            listing.Price);

    /// <summary>
    /// Short age note for a listing. It is empty for listings without an opening time, such as
    /// railways, and "Under construction" for a negative one. Below two years it reads
    /// "Establishing", below four "Building trading history", and it is empty after that.
    /// </summary>
    private string Status(Listing listing)
    {
        if (listing.Opened is not { } opened) return "";
        if (opened < 0) return "Under construction";
        var age = SiteShareValuation.AgeYears(
            _state!.Clock.ElapsedSeconds, opened);
        if (age < 2)
            return "Establishing";
        return age < 4
            ? "Building trading history" : "";
    }

    /// <summary>
    /// One row of the market list. PersonalShares are the player's own; OwnedShares also count
    /// shares under the player's control and feed the owned-only filter. Exactly one of Company,
    /// Factory or Port is set, with its investment alongside.
    /// </summary>
    private record Listing(Guid Id, StockTradeMarket Market, string Name,
        string Category, decimal Price, int PersonalShares, int OwnedShares,
        double? Opened, Company? Company = null, Factory? Factory = null,
        FactoryInvestment? Industry = null,
        City? Port = null, PortInvestment? PortInvestment = null);

    /// <summary>
    /// Gathers all listings: every railway company, every industry with a public listing that is
    /// open this year or abandoned, and every open port available by the current year that has an
    /// investment. EnsureListings runs first so that port investments can exist before the lookup.
    /// </summary>
    private List<Listing> MarketListings()
    {
        PortInvestmentService.EnsureListings(_state!);
        var listings = _state!.Companies.Select(company => new Listing(
            company.Id, StockTradeMarket.Railway, company.Name, "Railway",
            company.UnitPrice,
            _state.GetPlayerHeldUnits(_player!.Id, company.Id),
            _state.GetPlayerHeldUnits(_player!.Id, company.Id),
            null,
            company)).ToList();
        foreach (var factory in _state.World.Factories)
        {
            var industry = FactoryInvestmentService.GetOrCreateMarketListing(
                _state, factory);
            // Factories without a market listing, or with one that is not public, are left out
            // entirely.
            if (industry is null || !industry.IsPublicListing) continue;
            // An industry is listed only while it is open in the current year, or when it is
            // abandoned so that holders can still find it.
            if (industry.Status != FactoryFundingStatus.Abandoned
                && !FactoryInvestmentService.IsOpen(
                    _state, factory, _state.CurrentYear))
                continue;
            // The category word becomes the overview tooltip. Coal and oil producers get their own
            // names, other producers a generic one, and everything else is a factory.
            var category = factory.Kind == FactoryKind.Producer
                ? factory.OutputResource switch
                {
                    ResourceType.Coal => "Coal mine",
                    ResourceType.Oil => "Oil producer",
                    _ => "Producer"
                }
                : "Factory";
            listings.Add(new Listing(
                factory.Id, StockTradeMarket.Industry,
                factory.Name, category, industry.SharePrice,
                industry.PlayerShares.GetValueOrDefault(_player!.Id),
                GetControlledIndustryShares(industry),
                industry.OperatingSinceSeconds, Factory: factory,
                Industry: industry));
        }
        foreach (var port in _state.World.Cities.Where(city
            => city.Role == EconomicRole.Port && city.IsMarketOpen
                && city.AvailableFromYear <= _state.CurrentYear))
        {
            if (!_state.PortInvestments.TryGetValue(port.Id, out var investment))
                continue;
            var shares = investment.PlayerShares.GetValueOrDefault(_player!.Id);
            listings.Add(new Listing(
                port.Id, StockTradeMarket.Port, port.Name, "Port",
                investment.SharePrice, shares, shares,
                investment.OpenedAtSeconds,
                Port: port, PortInvestment: investment));
        }
        return listings;
    }

    /// <summary>
    /// Builds the market view: filters and sorts the listings, draws the list with an overview
    /// button, then shows either the overview or the detail matching the selected listing's kind.
    /// The selection survives only if that listing is still in the filtered list.
    /// </summary>
    private void RefreshMarket()
    {
        // The resource choice only makes sense for producers, so it is visible only under the
        // Producers category.
        _producerFilter!.Visible = _categoryFilter!.Selected == 2;
        var listings = MarketListings().Where(MatchesCategory);
        // Safe to dereference Factory here because the Producers category has already kept only
        // listings with a factory. The third choice keeps producers of anything but coal and oil.
        if (_categoryFilter.Selected == 2 && _producerFilter.Selected != 0)
            listings = listings.Where(item => _producerFilter.Selected switch
            {
                1 => item.Factory!.OutputResource == ResourceType.Coal,
                2 => item.Factory!.OutputResource == ResourceType.Oil,
                _ => item.Factory!.OutputResource != ResourceType.Coal
                    && item.Factory.OutputResource != ResourceType.Oil
            });
        if (_ownedFilter!.ButtonPressed)
            listings = listings.Where(item => item.OwnedShares > 0);
        // Every sort falls back to name order. For yield, listings with a yield come first, then
        // the highest yield. Dividend sorting puts null dividends after all values, because null
        // ranks lowest.
        var entries = (_sortFilter!.Selected switch
        {
            1 => listings.OrderByDescending(item => Yield(item).HasValue)
                .ThenByDescending(Yield).ThenBy(item => item.Name),
            2 => listings.OrderBy(item => item.Price).ThenBy(item => item.Name),
            3 => listings.OrderByDescending(Dividend).ThenBy(item => item.Name),
            4 => listings.OrderByDescending(item => Received(item.Id))
                .ThenBy(item => item.Name),
            5 => listings.OrderByDescending(item => item.Price)
                .ThenBy(item => item.Name),
            _ => listings.OrderBy(item => item.Name)
        }).ToList();
        var selected = entries.FirstOrDefault(item =>
            item.Id == _selectedStockId && item.Market == _selectedStockMarket);
        if (selected is null) ClearMarketSelection();
        _list!.AddChild(CreateHeading("Investments"));
        var overviewButton = CreateButton("Market overview", () =>
        {
            ClearMarketSelection();
            Refresh();
        }, false);
        // The overview button is highlighted whenever no listing is selected.
        StyleStockButton(overviewButton, selected is null);
        _list.AddChild(overviewButton);
        foreach (var item in entries)
        {
            var button = CreateButton(
                $"{GameLocalization.DomainText(item.Name)}\n" +
                $"{item.Price:C2} · {FormatAnnualPriceChange(item)}",
                () => SelectListing(item), false);
            // Listing is a record, so this compares by value. The button whose listing equals the
            // selected one is highlighted.
            StyleStockButton(button, selected == item);
            _list.AddChild(button);
        }
        if (selected is null)
        {
            CreateMarketOverview(entries);
            return;
        }
        if (selected.Company is not null)
        {
            CreateRailwayDetail(selected.Company);
            return;
        }
        if (selected.Factory is not null)
        {
            CreateIndustryDetail(selected.Factory, selected.Industry!);
            return;
        }
        // Neither Company nor Factory is set, so the listing is a port and both port fields are
        // present.
        CreatePortDetail(selected.Port!, selected.PortInvestment!);
    }

    private void SelectListing(Listing item)
    {
        _selectedStockId = item.Id;
        _selectedStockMarket = item.Market;
        Refresh();
    }

    /// <summary>
    /// Compares the listing's price with the newest history sample at least 60 seconds old, which
    /// is 12 months at 5 seconds a month, that records a price for this listing's market and id.
    /// For example, a price of 46 against 40 twelve months ago shows "+15.0% over 12 months". With
    /// no such sample, or a previous price of zero or less, it shows "New listing".
    /// </summary>
    private string FormatAnnualPriceChange(Listing listing)
    {
        var cutoff = _state!.Clock.ElapsedSeconds - 60;
        var value = _state.FinancialHistory
            .Where(sample => sample.ElapsedSeconds <= cutoff)
            .OrderByDescending(sample => sample.ElapsedSeconds)
            .Select(sample => listing.Market switch
            {
                StockTradeMarket.Railway
                    when sample.CompanyUnitPriceById.TryGetValue(
                        listing.Id, out var price) => (decimal?)price,
                StockTradeMarket.Industry
                    when sample.FactoryUnitPriceById.TryGetValue(
                        listing.Id, out var price) => price,
                StockTradeMarket.Port
                    when sample.PortUnitPriceById.TryGetValue(
                        listing.Id, out var price) => price,
                _ => null
            })
            .FirstOrDefault(price => price.HasValue);
        if (value is not { } previous || previous <= 0)
            return GameLocalization.Text("New listing");
        var change = listing.Price / previous - 1m;
        var sign = change >= 0 ? "+" : "";
        return GameLocalization.Format(
            "{0}{1:P1} over 12 months", sign, change);
    }

    /// <summary>
    /// Chooses the chart series builder that matches the listing's kind.
    /// </summary>
    private StockPriceChart.Series Series(Listing item, Color colour) =>
        item.Company is not null
            ? CreateCompanySeries(item.Company, colour)
            : item.Factory is not null
                ? CreateFactorySeries(item.Factory, item.Industry!, colour)
                : CreatePortSeries(item.Port!, item.PortInvestment!, colour);

    /// <summary>
    /// Shows a five-column table of the filtered listings followed by one chart with a series per
    /// listing. The table is filled row by row: five headings, then a name button and four figures
    /// per listing. With nothing matching, only a message is shown.
    /// </summary>
    private void CreateMarketOverview(List<Listing> listings)
    {
        _detail!.AddChild(CreateHeading("Market overview"));
        if (listings.Count == 0)
        {
            _detail.AddChild(CreateLabel(
                "No investments match these filters.", 16, GameTheme.Text));
            return;
        }
        var table = new GridContainer
        {
            Columns = 5,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        table.AddThemeConstantOverride("h_separation", 10);
        table.AddThemeConstantOverride("v_separation", 8);
        foreach (var heading in new[]
                 {
                     "Investment", "Price", "12m dividend/share", "12m yield",
                     "Dividends received"
                 })
            table.AddChild(CreateLabel(heading, 14, GameTheme.BrassBright));
        foreach (var item in listings)
        {
            var name = CreateButton(GameLocalization.DomainText(item.Name),
                () => SelectListing(item), false);
            name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            // The tooltip shows the listing's category and, when Status gives one, its age note.
            name.TooltipText = GameLocalization.Text(item.Category)
                + (Status(item).Length > 0
                    ? " · " + GameLocalization.Text(Status(item)) : "");
            table.AddChild(name);
            table.AddChild(CreateLabel(item.Price.ToString("C2"), 14, GameTheme.Text));
            table.AddChild(CreateLabel(
                Dividend(item)?.ToString("C2") ?? GameLocalization.Text("No history"),
                14, GameTheme.Text));
            table.AddChild(CreateLabel(
                Yield(item)?.ToString("P1")
                    ?? GameLocalization.Text("No history"),
                14, GameTheme.Text));
            table.AddChild(CreateLabel(
                Received(item.Id).ToString("C2"), 14, GameTheme.Text));
        }
        _detail.AddChild(table);
        var chart = CreateChart(
            listings.Select((item, index) => Series(
                item, ChartColors[index % ChartColors.Length])));
        // The chart grows with the number of series. For example, 10 listings give 140 + 200 = 340
        // pixels, while 5 stay at the 250 minimum.
        chart.CustomMinimumSize = new Vector2(
            0, Math.Max(250, 140 + listings.Count * 20));
        _detail.AddChild(chart);
    }

    /// <summary>
    /// Adds the dividend figures, the last positive payment, an age note when an opening time is
    /// given, and a chart of three years' dividends when any records exist. It is shared by the
    /// railway, industry and port details.
    /// </summary>
    private void AddDividendDetails(
        Guid id, StockTradeMarket market, decimal price,
        double? opened = null)
    {
        var records = Dividends(id, market);
        var trailingDividend = StockDividendMetrics.TrailingDividend(
            records, _state!.Clock.ElapsedSeconds);
        var dividendYield = StockDividendMetrics.Yield(
            records, _state.Clock.ElapsedSeconds, price);
        var latest = records.LastOrDefault(item => item.PerShare > 0);
        var received = _state.PersonalDividendPayments
            .Where(item => item.PlayerId == _player!.Id && item.FactoryId == id)
            .Sum(item => item.Amount);
        _detail!.AddChild(CreateMetrics(
            ("12m dividend/share", trailingDividend?.ToString("C2")
                ?? GameLocalization.Text("No payment history")),
            ("12m dividend yield", dividendYield?.ToString("P1")
                ?? GameLocalization.Text("No payment history")),
            ("Your dividends received", received.ToString("C2"))));
        _detail.AddChild(CreateLabel(latest is null
            ? "No dividend payments yet."
            : GameLocalization.Format(
                "Last payment: {0:C2}/share · {1}", latest.PerShare,
                FormatHistoryDate(latest.ElapsedSeconds)), 14,
            GameTheme.MutedText));
        if (opened is { } openedAt)
        {
            // A negative opening time means the site is still being built. Its age counts as zero
            // and the construction note is used instead of the age notes.
            var age = openedAt < 0
                ? 0
                : SiteShareValuation.AgeYears(
                    _state.Clock.ElapsedSeconds, openedAt);
            var initialPeriodNote = openedAt < 0
                ? "Under construction. The establishment period begins when the site opens."
                : age < 2
                    ? GameLocalization.Format(
                        "Establishing operations: {0:0} months of protection from automatic downward revaluation remain. Trades still move the price.",
                        Math.Ceiling((2 - age) * 12))
                    : age < 4
                        ? "Building trading history: normal downward revaluation is being introduced gradually."
                        : "";
            if (initialPeriodNote.Length > 0)
                _detail.AddChild(CreateLabel(initialPeriodNote, 14,
                    GameTheme.MutedText));
        }
        if (records.Count > 0)
        {
            // Covers the current year and the two before it. Each record falls in the starting
            // year plus its seconds divided by 60, which is 12 months of 5 seconds. The current
            // year is labelled as "to date".
            var history = Enumerable.Range(_state.CurrentYear - 2, 3)
                .Select(year => (
                    year == _state.CurrentYear
                        ? GameLocalization.Format(
                            "{0} to date", year)
                        : year.ToString(),
                    records.Where(item =>
                            _state.StartingYear
                                + (int)(item.ElapsedSeconds / 60) == year)
                        .Sum(item => item.PerShare)))
                .ToArray();
            _detail.AddChild(new DividendHistoryChart(history));
        }
    }

    /// <summary>
    /// Builds a port's price line from history samples that record it, ending with the current
    /// price at the current time.
    /// </summary>
    private StockPriceChart.Series CreatePortSeries(
        City port, PortInvestment investment, Color colour)
    {
        var points = _state!.FinancialHistory
            .Where(sample => sample.PortUnitPriceById.ContainsKey(port.Id))
            .Select(sample => new StockPriceChart.Point(
                FormatHistoryDate(sample.ElapsedSeconds),
                sample.PortUnitPriceById[port.Id], sample.ElapsedSeconds))
            .ToList();
        points.Add(new StockPriceChart.Point(
            FormatHistoryDate(_state.Clock.ElapsedSeconds),
            investment.SharePrice,
            _state.Clock.ElapsedSeconds));
        return new StockPriceChart.Series(GameLocalization.DomainText(port.Name),
            colour, points);
    }

    /// <summary>
    /// Shows a port's figures, price chart, dividend and age notes, ownership, personal order
    /// ticket and a map button.
    /// </summary>
    private void CreatePortDetail(City port, PortInvestment investment)
    {
        _detail!.AddChild(CreateHeading(GameLocalization.DomainText(port.Name)));
        _detail.AddChild(CreateLabel(
            "Port shares earn a small return from background coastal trade. "
            + "Railway exports add a 5% handling margin, with 75% of total "
            + "handling income distributed to shareholders.",
            14, GameTheme.MutedText));
        var capacity = PortInvestmentService.GetAnnualCapacityUnits(
            _state!, port);
        // Uses this period's throughput once any exists, otherwise the last period's, and divides
        // it by capacity for the utilisation shown.
        var throughput = investment.ThroughputUnits > 0
            ? investment.ThroughputUnits
            : investment.LastThroughputUnits;
        var utilisation = capacity <= 0
            ? 0m
            : (decimal)throughput / capacity;
        // Cargo types the port has positive demand for, among those the cargo market trades, with
        // passengers excluded.
        var exports = _state.CargoMarket.TradedResources
            .Where(resource => resource != ResourceType.Passengers
                && port.GetDemandRate(resource) > 0)
            .Select(resource => GameLocalization.Text(resource.ToString()))
            .ToList();
        _detail.AddChild(CreateMetrics(
            ("Price", investment.SharePrice.ToString("C2")),
            ("Rail utilisation", utilisation.ToString("P0")),
            ("Earnings trend", FormatTrend(investment.ProfitHistory)),
            ("Export cargo", exports.Count == 0
                ? GameLocalization.Text("No cargo demand")
                : string.Join(", ", exports)),
            ("Issued", GameLocalization.Format(
                "{0} shares", 100)),
            ("Shares owned: You", investment.PlayerShares.GetValueOrDefault(
                _player!.Id).ToString()),
            ("Public market", investment.PublicShares.ToString()),
            ("Freight this period", investment.ThroughputUnits.ToString()),
            ("Last-period throughput",
                investment.LastThroughputValue.ToString("C2"))));
        _detail.AddChild(CreateChart([CreatePortSeries(
            port, investment, GameTheme.BrassBright)]));
        AddDividendDetails(
            port.Id,
            StockTradeMarket.Port,
            investment.SharePrice,
            investment.OpenedAtSeconds);
        var ownership = new VBoxContainer();
        ownership.AddChild(CreateLabel(
            "Share ownership", 16, GameTheme.BrassBright));
        // Only players with positive holdings are listed, largest first. A holder no longer among
        // the players gets a placeholder name.
        foreach (var holding in investment.PlayerShares
                     .Where(pair => pair.Value > 0)
                     .OrderByDescending(pair => pair.Value))
        {
            var player = _state.Players.FirstOrDefault(
                item => item.Id == holding.Key);
            ownership.AddChild(CreateLabel(
                GameLocalization.Format(
                    "{0}: {1} shares", player?.Name ?? "Former investor",
                    holding.Value),
                14, GameTheme.Text));
        }
        ownership.AddChild(CreateLabel(
            GameLocalization.Format(
                "Public market: {0} shares", investment.PublicShares), 14,
            GameTheme.MutedText));
        _detail.AddChild(WrapSection(ownership));
        _detail.AddChild(CreatePortOrderTicket(port, investment));
        _detail.AddChild(CreateButton("View port on map",
            () => PortViewRequested?.Invoke(port.Id)));
    }

    /// <summary>
    /// Builds the port order ticket, which always trades from the personal account. UpdateLimits
    /// sets the allowed quantity from the chosen direction, and Trade sends a signed share count,
    /// positive to buy and negative to sell, before rebuilding.
    /// </summary>
    private Control CreatePortOrderTicket(
        City port, PortInvestment investment)
    {
        var stack = new VBoxContainer();
        stack.AddChild(CreateLabel(
            GameLocalization.Format("Personal portfolio: {0:C0} cash", _player!.Cash),
            14, GameTheme.BrassBright));
        var row = new HBoxContainer();
        stack.AddChild(row);
        var action = new OptionButton
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        action.AddItem(GameLocalization.Text("Buy from public market"));
        action.AddItem(GameLocalization.Text("Sell to public market"));
        GameTheme.ApplyButton(action);
        action.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        var units = new SpinBox
        {
            MinValue = 1, MaxValue = 100, Value = 1, Step = 1,
            CustomMinimumSize = new Vector2(80, 34)
        };
        var trade = CreateButton("Trade", () => { }, true);
        trade.CustomMinimumSize = new Vector2(76, 38);
        row.AddChild(action);
        row.AddChild(units);
        row.AddChild(trade);
        var preview = CreateLabel("", 14, GameTheme.Text);
        stack.AddChild(preview);
        void UpdateLimits()
        {
            var buying = action.Selected == 0;
            // Buying is limited by the shares left on the public market and by affordable shares,
            // capped at 100. A zero share price allows the full 100, and the 100 cap keeps
            // the int cast in range.
            var maximum = buying
                ? Math.Min(investment.PublicShares,
                    investment.SharePrice == 0 ? 100 : (int)Math.Min(100, Math.Floor(_player.Cash
                        / investment.SharePrice)))
                : investment.PlayerShares.GetValueOrDefault(_player.Id);
            // Selling is limited to the player's own port shares. With nothing allowed, the
            // quantity is locked and Trade disabled, while the SpinBox maximum stays at least 1.
            trade.Disabled = maximum <= 0;
            units.Editable = maximum > 0;
            units.MaxValue = Math.Max(1, maximum);
            // The total is the quantity times the share price, calculated in double for the
            // currency text. For example, 3 shares at 12.50 show 37.50.
            preview.Text = $"{GameLocalization.Text(buying ? "Buy" : "Sell")} "
                + $"{(int)units.Value} {GameLocalization.Text("shares")} · "
                + $"{units.Value * (double)investment.SharePrice:C2}";
        }
        action.ItemSelected += _ => UpdateLimits();
        units.ValueChanged += _ => UpdateLimits();
        trade.Pressed += () =>
        {
            CommandRequested?.Invoke(new TradePortSharesCommand(
                _player.Id, port.Id,
                (action.Selected == 0 ? 1 : -1) * (int)units.Value));
            Refresh();
        };
        UpdateLimits();
        return WrapSection(stack);
    }
}
