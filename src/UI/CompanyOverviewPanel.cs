/*
 * Builds a tabbed, per-company view of the game state out of Godot controls and turns the player's
 * clicks into events that outside code handles. Open stores the state and player and calls
 * Refresh, which frees the whole control tree and rebuilds it. RenderCompany then runs a fixed
 * chain of Render methods, each of which may append one section to the company's card. Rebuilds
 * requested from outside only set a pending flag, which _Process applies once no slider is being
 * dragged and IsUserInteracting finds no hover, open popup or focused text field. UI memory that
 * must outlast a rebuild (active tab, scroll offsets, expanded sections, chosen report year,
 * capital action, merger offers) is kept in collections keyed by company id. Control maps and
 * tutorial handles are cleared on every rebuild, and button handlers raise their event and then
 * call Refresh directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.UI;
using ValteBex.World;
using static Godot.Control;

namespace ValteBex.UI;

public partial class CompanyOverviewPanel : Window
{
    /// <summary>
    /// The game state everything is read from. It is null until Open or Rebind supplies one, and
    /// most Render and helper methods return early or fall back to a placeholder while it is null.
    /// </summary>
    private GameState? _state;
    /// <summary>
    /// Id of the player whose view this is. When it is null, every local-player lookup in this
    /// class uses the first player marked human.
    /// </summary>
    private Guid? _localPlayerId;
    /// <summary>
    /// When set, Refresh shows only the company with this id. The single-company Open sets it and
    /// the all-companies Open clears it.
    /// </summary>
    private Guid? _focusedCompanyId;
    /// <summary>
    /// Company of the tab selected in the latest rebuild, kept current by the TabChanged handler.
    /// Refresh uses it to reselect the same tab, and TelemetryCompanyId reports it first.
    /// </summary>
    private Guid? _activeCompanyId;
    /// <summary>
    /// Root container for everything Refresh builds. It is created in _Ready, and Refresh
    /// dereferences it with !, so _Ready must have run before the first Refresh.
    /// </summary>
    private VBoxContainer? _companyList;
    /// <summary>
    /// Capital action item id per company: 0 issues treasury shares, 1 sells to the public market,
    /// 2 buys back. It is rewritten on every rebuild with the choice actually shown.
    /// </summary>
    private readonly Dictionary<Guid, int> _capitalActionByCompanyId = [];
    /// <summary>
    /// Last vertical scroll offset per company tab, written by each tab's scroll bar handler and
    /// read back after a rebuild.
    /// </summary>
    private readonly Dictionary<Guid, int> _scrollPositionByCompanyId = [];
    /// <summary>
    /// Takeover warning icons by company, cleared at the start of every Refresh and refilled by
    /// RenderHeader.
    /// </summary>
    private readonly Dictionary<Guid, Control> _takeoverWarningByCompanyId = [];
    /// <summary>
    /// Companies whose merger section is open. Unlike the control maps, this set is kept across
    /// rebuilds.
    /// </summary>
    private readonly HashSet<Guid> _expandedMergerCompanyIds = [];
    /// <summary>
    /// Companies whose annual report section is open, toggled by the report button and kept across
    /// rebuilds.
    /// </summary>
    private readonly HashSet<Guid> _expandedAnnualReportCompanyIds = [];
    /// <summary>
    /// Report year last shown per company, so the year selector reopens on the same year after a
    /// rebuild.
    /// </summary>
    private readonly Dictionary<Guid, int> _annualReportYearByCompanyId = [];
    /// <summary>
    /// Merger offer percent (100 to 200 in steps of 5) keyed by target id alone, so a target listed
    /// under more than one acquirer shares one remembered offer.
    /// </summary>
    private readonly Dictionary<Guid, int> _mergerOfferPercentByTargetId = [];
    /// <summary>
    /// Control to scroll to when a merger section opens: first the section title, then the first
    /// target's panel. Cleared at every Refresh.
    /// </summary>
    private readonly Dictionary<Guid, Control> _mergerDetailsAnchorByCompanyId = [];
    /// <summary>
    /// Propose button per merger target. When several acquirers list the same target, the last one
    /// rendered is kept.
    /// </summary>
    private readonly Dictionary<Guid, Control> _mergerProposalControlByTargetId = [];
    /// <summary>
    /// Size the window asks for when it opens; the minimum below is the floor used both in _Ready
    /// and by PopupCentered.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(1020, 760);
    private static readonly Vector2I MinimumPanelSize = new(520, 360);
    /// <summary>
    /// Set by RefreshView and cleared by Refresh once state is present. While set, _Process tries
    /// the rebuild on every frame.
    /// </summary>
    private bool _refreshPending;
    /// <summary>
    /// True between a tracked slider's DragStarted and DragEnded. While it is true, pending
    /// refreshes wait.
    /// </summary>
    private bool _sliderDragActive;

    /// <summary>
    /// A plain public field rather than an event, so assigning it replaces any earlier handler. It
    /// receives the company, the requested percent and a callback that applies that percent; when
    /// it is null the slider applies the change itself.
    /// </summary>
    public Action<Company, int, Action>? DividendDecisionRequested;
    /// <summary>
    /// These tutorial handles are set while rendering and reset to null at the start of every
    /// Refresh. Each points at the control from the last company rendered that created one.
    /// </summary>
    public Control? TutorialMarketIssueActionControl { get; private set; }
    public Control? TutorialMarketIssueUnitsControl { get; private set; }
    public Control? TutorialMarketIssueExecuteControl { get; private set; }
    public Control? TutorialImproveOperationsControl { get; private set; }
    public Control? TutorialDividendControl { get; private set; }
    public Control? TutorialTakeoverWarningControl { get; private set; }
    public Control? TutorialMergerTargetsControl { get; private set; }
    /// <summary>
    /// Returns null when no merger section is open, or when the target was not rendered in the
    /// latest rebuild.
    /// </summary>
    public Control? GetMergerProposalControl(Guid targetCompanyId)
        => _mergerProposalControlByTargetId.GetValueOrDefault(targetCompanyId);
    public Control? GetTakeoverWarningControl(Guid companyId)
        => _takeoverWarningByCompanyId.GetValueOrDefault(companyId);

    /// <summary>
    /// Public for tutorial code and also used by the merger toggle to bring a newly opened section
    /// into view.
    /// </summary>
    public void EnsureTutorialControlVisible(Control control)
    {
        // A control from a tree that has been rebuilt may already be freed, so it is checked
        // before its parents are walked.
        if (!Visible || !GodotObject.IsInstanceValid(control))
            return;
        // The walk starts at the control itself, so a ScrollContainer passed in directly is used
        // as its own scroll.
        Node? parent = control;
        ScrollContainer? scroll = null;
        // The walk stops at the first ScrollContainer ancestor, which is the tab's own scroll. It
        // stops at this window if the control does not sit inside a scroll.
        while (parent is not null && parent != this)
        {
            if (parent is ScrollContainer candidate)
            {
                scroll = candidate;
                break;
            }
            parent = parent.GetParent();
        }
        if (scroll is not null)
            RevealAfterLayout(scroll, control);
    }

    /// <summary>
    /// These events carry only ids and amounts. Apart from the dividend slider, the panel never
    /// changes game state itself; it raises an event and rebuilds.
    /// </summary>
    public event Action? GameQuitRequested;
    public event Action<Guid>? TradeSharesRequested;
    public event Action<Guid>? FloatRequested;
    public event Action<Guid, int>? TreasuryIssueRequested;
    public event Action<Guid, int>? MarketIssueRequested;
    public event Action<Guid, int>? BuyBackRequested;
    public event Action<Guid>? ImproveRequested;
    public event Action<Guid>? TakeoverWarningAcknowledged;
    /// <summary>
    /// The active tab wins over the focused company; both are null before the first Open.
    /// </summary>
    public Guid? TelemetryCompanyId => _activeCompanyId ?? _focusedCompanyId;
    public event Action<Guid>? DividendChanged;
    public event Action<Guid, Guid, int>? MergerRequested;
    public event Action<Guid>? CargoFactoryViewRequested;
    public event Action<Guid>? CargoWarehouseViewRequested;
    public event Action<Guid>? CargoHeadquartersViewRequested;
    public event Action<Guid>? CargoTrainViewRequested;

    /// <summary>
    /// Passes a close request on as a quit request; the window's own CloseRequested signal is
    /// connected to Hide in _Ready.
    /// </summary>
    private void OnCloseRequested()
    {
        GameQuitRequested?.Invoke();
    }

    /// <summary>
    /// Builds only the fixed outer frame: a margin container and the company list. All company
    /// content is created later by Refresh, and the window starts hidden until Open shows it.
    /// </summary>
    public override void _Ready()
    {
        Title = GameLocalization.Text("Companies");
        Size = PreferredSize;
        MinSize = MinimumPanelSize;
        Visible = false;
        Transient = true;
        Exclusive = false;
        Unresizable = false;
        // Closing hides the window instead of freeing it, so the same instance and its remembered
        // UI state are reused by the next Open.
        CloseRequested += Hide;

        MarginContainer content = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        content.AddThemeConstantOverride("margin_left", 12);
        content.AddThemeConstantOverride("margin_top", 12);
        content.AddThemeConstantOverride("margin_right", 12);
        content.AddThemeConstantOverride("margin_bottom", 12);
        AddChild(content);
        // The full-rect preset is applied after the node is added so the margin container fills
        // the window.
        content.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Refresh clears and refills this list on every rebuild; it is the only node below the
        // margin container.
        _companyList = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _companyList.AddThemeConstantOverride("separation", 10);
        content.AddChild(_companyList);
    }

    /// <summary>
    /// Stopping _Process also stops pending refreshes from ever being applied.
    /// </summary>
    public void Shutdown()
    {
        SetProcess(false);
        SetPhysicsProcess(false);
    }

    /// <summary>
    /// Shows every company. Focus is cleared but _activeCompanyId is kept, so the tab selected last
    /// time is chosen again.
    /// </summary>
    public void Open(GameState state, Guid? localPlayerId = null)
    {
        _state = state;
        _localPlayerId = localPlayerId;
        _focusedCompanyId = null;
        Title = GameLocalization.Text("Companies");
        // The window is shown before Refresh builds content. Refresh is called directly here, so
        // the interaction checks in TryApplyPendingRefresh do not apply to opening.
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        Refresh();
        // Focus is grabbed deferred, after the popup has been shown.
        Callable.From(GrabFocus).CallDeferred();
    }

    /// <summary>
    /// Shows one company only. The window title becomes that company's name instead of the generic
    /// title.
    /// </summary>
    public void Open(GameState state, Company company, Guid? localPlayerId = null)
    {
        _state = state;
        _localPlayerId = localPlayerId;
        // The single-company overview also sets the active tab, so the telemetry id points at it.
        _focusedCompanyId = company.Id;
        _activeCompanyId = company.Id;
        Title = GameLocalization.DomainText(company.Name);
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        Refresh();
        Callable.From(GrabFocus).CallDeferred();
    }

    /// <summary>
    /// A hidden window skips the request entirely; that is enough because both Open overloads
    /// rebuild directly when the window is shown again.
    /// </summary>
    public void RefreshView()
    {
        if (!Visible)
            return;
        // Refreshes only set a flag. The rebuild itself runs from _Process, once the user is no
        // longer interacting.
        _refreshPending = true;
    }

    /// <summary>
    /// Swaps the state without clearing remembered tabs, scrolls or offers. The controls already
    /// built keep the company objects they captured until the deferred rebuild replaces them.
    /// </summary>
    public void Rebind(GameState state)
    {
        _state = state;
        RefreshView();
    }

    /// <summary>
    /// Runs every frame while processing is on; Shutdown switches it off.
    /// </summary>
    public override void _Process(double delta)
    {
        base._Process(delta);
        TryApplyPendingRefresh();
    }

    /// <summary>
    /// A pending refresh is never dropped. When a check blocks it, the flag stays set and _Process
    /// retries every frame until the user stops interacting.
    /// </summary>
    private void TryApplyPendingRefresh()
    {
        // The cheap flag checks come first so that the recursive tree walk in IsUserInteracting
        // only runs when a rebuild is actually waiting.
        if (!_refreshPending || !Visible || _sliderDragActive || IsUserInteracting(this))
            return;
        Refresh();
    }

    /// <summary>
    /// Full rebuild of the company list. Button handlers call it directly, bypassing the pending
    /// flag and the interaction checks.
    /// </summary>
    private void Refresh()
    {
        // The tutorial handles and control maps point at nodes that are about to be freed. They
        // are reset first so that no caller gets a stale control, even when the method returns
        // early because there is no state.
        TutorialMarketIssueActionControl = null;
        TutorialMarketIssueUnitsControl = null;
        TutorialMarketIssueExecuteControl = null;
        TutorialImproveOperationsControl = null;
        TutorialDividendControl = null;
        TutorialTakeoverWarningControl = null;
        TutorialMergerTargetsControl = null;
        _mergerProposalControlByTargetId.Clear();
        _mergerDetailsAnchorByCompanyId.Clear();
        _takeoverWarningByCompanyId.Clear();
        if (_state is null)
            return;

        // The flag is cleared only after the state check, so a refresh requested while no state
        // exists stays pending.
        _refreshPending = false;
        // ClearChildren uses QueueFree, so the old nodes stay in the tree until the end of the
        // frame. The new tab container is added beside them rather than in their place.
        ClearChildren(_companyList!);
        // Tabs are ordered by company name. The same list later maps tab indices to company ids,
        // so that order must not change between building tabs and handling TabChanged.
        List<Company> companies = _state.Companies
            .Where(company => !_focusedCompanyId.HasValue || company.Id == _focusedCompanyId.Value)
            .OrderBy(company => company.Name)
            .ToList();
        // A focused id that matches no company falls back to the generic title text.
        _companyList!.AddChild(CreateTitleLabel(_focusedCompanyId.HasValue
            ? companies.FirstOrDefault()?.Name ?? "Company Overview"
            : "Company Overview"));
        // The summary counts all companies, trains and services, plus every map edge owned by any
        // company, regardless of the focus filter.
        _companyList.AddChild(CreateLabel(_focusedCompanyId.HasValue
            ? GameLocalization.Text("Detailed company view")
            : GameLocalization.Format(
                "COMPANY_OVERVIEW_SUMMARY",
                _state.Companies.Count,
                _state.CompanyTrains.Count,
                _state.TrainServices.Count,
                _state.World.Edges.Count(edge => edge.OwnerCompanyId.HasValue))));
        _companyList.AddChild(new HSeparator());

        // This also covers a focused id that matches no company, because the filter then leaves
        // the list empty.
        if (companies.Count == 0)
        {
            _companyList.AddChild(CreateLabel("No companies have been founded."));
            return;
        }

        TabContainer tabs = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _companyList.AddChild(tabs);
        foreach (Company company in companies)
        {
            // Each tab is a ScrollContainer; TabContainer makes every child a tab, so
            // GetTabCount() - 1 is the index of the one just added.
            ScrollContainer tabScroll = new()
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill
            };
            tabs.AddChild(tabScroll);
            tabs.SetTabTitle(tabs.GetTabCount() - 1, GameLocalization.DomainText(company.Name));
            // The id is copied into a local so that the scroll handler below records offsets
            // against this tab's company.
            Guid tabCompanyId = company.Id;
            // Scroll offsets are kept per company so that a rebuild puts each tab back where the
            // user left it. The value is rounded to an int because that is how it is stored and
            // restored.
            tabScroll.GetVScrollBar().ValueChanged += value =>
                _scrollPositionByCompanyId[tabCompanyId] = (int)Math.Round(value);
            VBoxContainer tabContent = new()
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill
            };
            tabContent.AddThemeConstantOverride("separation", 10);
            tabScroll.AddChild(tabContent);
            // The company card is built before the scroll is restored, so the deferred restore
            // finds content to scroll.
            RenderCompany(tabContent, company);
            // A company seen for the first time gets the default 0, which is the top.
            RestoreScrollPosition(
                tabScroll,
                _scrollPositionByCompanyId.GetValueOrDefault(tabCompanyId));
        }
        // The selection prefers the focused company, then the tab active before the rebuild.
        // Guid.Empty never matches a company, so it falls back to the first tab.
        int selectedIndex = companies.FindIndex(
            company => company.Id == (_focusedCompanyId ?? _activeCompanyId ?? Guid.Empty));
        tabs.CurrentTab = selectedIndex >= 0 ? selectedIndex : 0;
        // companies cannot be empty here because of the early return above. That makes indexing by
        // CurrentTab valid.
        _activeCompanyId = companies[tabs.CurrentTab].Id;
        // The handler captures this rebuild's list. Its index bounds check guards against indices
        // outside that list.
        tabs.TabChanged += index =>
        {
            if (index >= 0 && index < companies.Count)
                _activeCompanyId = companies[(int)index].Id;
        };
    }

    /// <summary>
    /// Sets a tab's vertical offset one deferred call later. The validity check covers a tab freed
    /// by another rebuild in the meantime.
    /// </summary>
    private static void RestoreScrollPosition(ScrollContainer scroll, int position)
    {
        // The offset is applied deferred because the new content has no size yet. Setting it at
        // once would clamp it to zero.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(scroll))
                scroll.ScrollVertical = position;
        }).CallDeferred();
    }

    /// <summary>
    /// RevealAfterLayout waits two frames before scrolling. A single frame is not always enough for
    /// nested containers to settle their sizes, and EnsureControlVisible would then scroll to a
    /// stale position.
    /// </summary>
    private async void RevealAfterLayout(ScrollContainer scroll, Control control)
    {
        // Let Godot complete its re-layout and then correct the parent scroll offset.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Either node may have been freed by a refresh during the wait. This check keeps the late
        // call from touching a disposed object.
        if (GodotObject.IsInstanceValid(scroll) && GodotObject.IsInstanceValid(control))
            scroll.EnsureControlVisible(control);
    }

    /// <summary>
    /// Builds one company's card. Sections appear in the order of the calls below, and each Render
    /// method decides for itself whether it has anything to show.
    /// </summary>
    private void RenderCompany(Container parent, Company company)
    {
        if (_state is null)
            return;

        // The minimum size keeps a card readable when the window is shrunk towards its minimum
        // size.
        PanelContainer card = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(460, 210)
        };
        card.AddThemeStyleboxOverride("panel", CreatePanelStyle());
        parent.AddChild(card);

        MarginContainer margin = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_top", 10);
        margin.AddThemeConstantOverride("margin_right", 12);
        margin.AddThemeConstantOverride("margin_bottom", 10);
        card.AddChild(margin);
        margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        VBoxContainer content = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        content.AddThemeConstantOverride("separation", 8);
        margin.AddChild(content);

        RenderHeader(content, company);
        // The dividend value label from the metric grid is handed on so the dividend slider can
        // update it without a rebuild.
        Label dividendMetric = RenderMetrics(content, company);
        RenderLegacyModifiers(content, company);
        RenderDividendPolicy(content, company, dividendMetric);
        RenderFinancialHistory(content, company);
        RenderAnnualReports(content, company);
        RenderActions(content, company);
        RenderMergers(content, company);
        RenderOwnership(content, company);
        RenderNetworkAndOperations(content, company);
    }

    /// <summary>
    /// Builds the header row: colour swatch, a title row with the name and optional badges, then
    /// the headquarters and president labels.
    /// </summary>
    private void RenderHeader(VBoxContainer content, Company company)
    {
        // Without state, distress falls back to the company's insolvent flag.
        bool isInFinancialDistress = _state is not null
            ? CompanyReceivershipService.IsInFinancialDistress(_state, company)
            : company.IsInsolvent;
        HBoxContainer header = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        header.AddThemeConstantOverride("separation", 8);
        content.AddChild(header);
        header.AddChild(CreateColorSwatch(company.Color));
        HBoxContainer titleRow = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(300, 28)
        };
        titleRow.AddThemeConstantOverride("separation", 7);
        header.AddChild(titleRow);
        // The name neither wraps nor grows; it is trimmed with an ellipsis so the badges stay on
        // the same row.
        Label name = CreateTitleLabel(company.Name);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        name.AutowrapMode = TextServer.AutowrapMode.Off;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        name.ClipText = true;
        titleRow.AddChild(name);
        if (company.IsInReceivership || isInFinancialDistress)
        {
            // Auction status takes priority in the badge text. Only a receivership lot that is
            // upcoming or live counts. Sold or passed lots leave the badge as receivership or
            // distress.
            bool isInPublicAuction = _state?.AuctionHouse.CurrentSession?.Lots.Any(lot =>
                lot.Kind == AuctionLotKind.Receivership
                && lot.ReceivershipCompanyId == company.Id
                && lot.Status is AuctionLotStatus.Upcoming or AuctionLotStatus.Live) ?? false;
            // The badge shows at most one status. For example, a company in receivership whose lot
            // is live shows UNDER AUCTION; one only in distress for 7 months shows the distress
            // text with 7/12.
            CompanyFinancialStatusBadge statusBadge = new()
            {
                CustomMinimumSize = new Vector2(180, 24),
                SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                TooltipText = CompanyFinancialStatusBadge.GetTooltip(company, isInPublicAuction)
            };
            statusBadge.AddThemeStyleboxOverride("panel", GameTheme.Panel(
                new Color("#321719"),
                new Color("#77343A"),
                4,
                1));
            MarginContainer statusMargin = new();
            statusMargin.AddThemeConstantOverride("margin_left", 7);
            statusMargin.AddThemeConstantOverride("margin_right", 7);
            statusMargin.AddThemeConstantOverride("margin_top", 2);
            statusMargin.AddThemeConstantOverride("margin_bottom", 2);
            statusBadge.AddChild(statusMargin);
            Label label = CreateSmallLabel(isInPublicAuction
                ? "UNDER AUCTION"
                : company.IsInReceivership ? "IN RECEIVERSHIP" : $"FINANCIAL DISTRESS · {company.ConsecutiveInsolventMonths}/12");
            label.AutowrapMode = TextServer.AutowrapMode.Off;
            label.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            label.ClipText = true;
            label.AddThemeColorOverride("font_color", GameTheme.Danger);
            // The label ignores the mouse so that hover reaches the badge itself, which
            // IsUserInteracting checks by type.
            label.MouseFilter = MouseFilterEnum.Ignore;
            statusMargin.AddChild(label);
            titleRow.AddChild(statusBadge);
        }
        // The warning text comes from TakeoverWarningIcon; no icon is added when it reports no
        // warning.
        if (TryGetTakeoverWarning(company, out string warningText))
        {
            TakeoverWarningIcon warning = new() { TooltipText = warningText };
            // The handler captures the company from this rebuild and raises only its id.
            warning.Acknowledged += () => TakeoverWarningAcknowledged?.Invoke(company.Id);
            titleRow.AddChild(warning);
            TutorialTakeoverWarningControl = warning;
            // Warning controls are keyed by company so that tutorial code can find a specific
            // tab's icon. The single tutorial handle keeps the last company rendered.
            _takeoverWarningByCompanyId[company.Id] = warning;
        }
        header.AddChild(CreateLabel(GameLocalization.Format(
            "COMPANY_OVERVIEW_HQ", GetHeadquartersName(company))));
        // The majority badge appears only when the local player holds strictly more than half the
        // issued units.
        if (TryGetLocalMajority(company, out int majorityUnits, out decimal majorityPercent))
        {
            PanelContainer controlBadge = new()
            {
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                CustomMinimumSize = new Vector2(54, 24),
                MouseFilter = MouseFilterEnum.Stop,
                MouseDefaultCursorShape = CursorShape.Help,
                TooltipText = GameLocalization.Format(
                    "COMPANY_CARD_MAJORITY_TOOLTIP",
                    majorityUnits,
                    company.IssuedUnits,
                    majorityPercent)
            };
            controlBadge.AddThemeStyleboxOverride("panel", GameTheme.Panel(
                new Color("#272114"),
                new Color(GameTheme.Brass, 0.75f),
                4,
                1));
            MarginContainer badgeMargin = new();
            badgeMargin.AddThemeConstantOverride("margin_left", 7);
            badgeMargin.AddThemeConstantOverride("margin_right", 7);
            badgeMargin.AddThemeConstantOverride("margin_top", 2);
            badgeMargin.AddThemeConstantOverride("margin_bottom", 2);
            controlBadge.AddChild(badgeMargin);
            // P0 formats the fraction as a whole percent in the current culture; for example, 0.55
            // shows as 55 percent.
            Label percentage = CreateSmallLabel($"{majorityPercent:P0}");
            percentage.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            percentage.MouseFilter = MouseFilterEnum.Ignore;
            badgeMargin.AddChild(percentage);
            titleRow.AddChild(controlBadge);
        }
        header.AddChild(CreateLabel(GameLocalization.Format(
            "COMPANY_OVERVIEW_PRESIDENT", GetPresidentName(company))));
    }

    /// <summary>
    /// Reports whether the local player holds a majority of issued units. The out values are filled
    /// before the majority test, so a false result can still carry the holding and its fraction.
    /// </summary>
    private bool TryGetLocalMajority(Company company, out int units, out decimal percentage)
    {
        units = 0;
        percentage = 0m;
        // Zero issued units returns early, so the percentage division below never divides by zero.
        if (_state is null || company.IssuedUnits <= 0)
            return false;

        // The local player is looked up by id when one is given; otherwise the first human player
        // is used. CanHumanManage and CanSellCompanyShare apply the same rule.
        Player? player = _localPlayerId is { } localId
            ? _state.Players.FirstOrDefault(candidate => candidate.Id == localId)
            : _state.Players.FirstOrDefault(candidate => candidate.IsHuman);
        if (player is null)
            return false;

        // The two-argument call gives this player's units in this company; the fraction below is
        // units over issued units, for example 60 / 200 = 0.3.
        units = _state.GetPlayerHeldUnits(player.Id, company.Id);
        percentage = (decimal)units / company.IssuedUnits;
        // Majority means strictly more than half. 100 of 200 units is not a majority, but 101 is.
        // Integer doubling avoids any rounding of the fraction.
        return units * 2 > company.IssuedUnits;
    }

    /// <summary>
    /// Fills a four-column grid with sixteen metrics, four rows of four, and returns the Dividend
    /// value label so the slider can update it in place.
    /// </summary>
    private Label RenderMetrics(VBoxContainer content, Company company)
    {
        GridContainer metrics = new()
        {
            Columns = 4,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        metrics.AddThemeConstantOverride("h_separation", 14);
        metrics.AddThemeConstantOverride("v_separation", 4);
        content.AddChild(metrics);
        // C0 formats as currency with no decimals in the current culture.
        AddMetric(metrics, "Treasury", company.Treasury.ToString("C0"));
        AddMetric(metrics, "Share Price", company.UnitPrice.ToString("C0"));
        AddMetric(metrics, "Market cap", company.MarketCap.ToString("C0"));
        AddMetric(metrics, "Gross revenue", company.GrossOperatingRevenue.ToString("C0"));
        AddMetric(metrics, "Net revenue", company.OperatingRevenue.ToString("C0"));
        AddMetric(metrics, "Commodity sales", company.CommoditySalesRevenue.ToString("C0"));
        AddMetric(metrics, "Cargo purchases", company.CargoPurchaseCosts.ToString("C0"));
        AddMetric(metrics, "Operating costs", company.OperatingCosts.ToString("C0"));
        Label dividendValueLabel = AddMetric(metrics, "Dividend", $"{company.DividendPayoutPercent}%");
        AddMetric(metrics, "Operations", company.Operations.ToString());
        // Without state the admin cost shows a dash rather than a number.
        AddMetric(metrics, "Admin/year", _state?.CalculateCompanyAdministrationCost(company).ToString("C0") ?? "-");
        // Shown as active services over the operations level, for example 2/3 when two of three
        // allowed services are active.
        AddMetric(
            metrics,
            "Services",
            $"{_state?.CountActiveServices(company.Id) ?? 0}/{company.Operations}");
        // Issued over authorised; the gap between them is what the capital section can still
        // issue.
        AddMetric(metrics, "Issued shares", $"{company.IssuedUnits}/{company.AuthorisedUnits}");
        AddMetric(metrics, "Treasury shares", company.TreasuryUnits.ToString());
        AddMetric(metrics, "Public market shares", (_state?.GetPublicMarketUnits(company) ?? 0).ToString());
        AddMetric(
            metrics,
            "Player owned shares",
            (_state?.GetPlayerHeldUnits(company.Id) ?? 0).ToString());
        return dividendValueLabel;
    }

    /// <summary>
    /// Builds the cargo panel from CargoPortfolioService: a summary line, four stage boxes,
    /// per-resource rows with clickable locations, and commission cargo on trains. It is called
    /// from RenderNetworkAndOperations after the freight sections.
    /// </summary>
    private void RenderCargoPortfolio(VBoxContainer content, Company company)
    {
        if (_state is null)
            return;
        CargoPortfolioSummary portfolio = CargoPortfolioService.BuildForCompany(_state, company.Id);

        PanelContainer panel = new()
        {
            Name = "CargoPortfolio",
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(
            new Color("#111719"),
            new Color("#344148"),
            6,
            1));
        content.AddChild(panel);

        MarginContainer margin = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        panel.AddChild(margin);

        VBoxContainer container = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        container.AddThemeConstantOverride("separation", 7);
        margin.AddChild(container);

        HBoxContainer titleRow = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        titleRow.AddThemeConstantOverride("separation", 5);
        container.AddChild(titleRow);
        Label title = CreateSectionLabel(GameLocalization.Text("COMPANY_OVERVIEW_CARGO_TITLE"));
        title.Name = "CargoPortfolioTitle";
        title.AutowrapMode = TextServer.AutowrapMode.Off;
        title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        titleRow.AddChild(title);
        // The info icon carries the explanatory tooltip, so the title itself stays a plain label.
        titleRow.AddChild(new InfoTooltipIcon
        {
            TooltipText = GameLocalization.Text("COMPANY_OVERVIEW_CARGO_TOOLTIP")
        });

        // The summary gives the total quantity and estimated market value across all stages.
        container.AddChild(CreateSmallLabel(GameLocalization.Format(
            "COMPANY_OVERVIEW_CARGO_SUMMARY",
            portfolio.TotalQuantity,
            portfolio.EstimatedMarketValue)));
        GridContainer metrics = new()
        {
            Columns = 2,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        metrics.AddThemeConstantOverride("h_separation", 7);
        metrics.AddThemeConstantOverride("v_separation", 7);
        container.AddChild(metrics);
        // The four stage boxes fill a two-column grid, two rows of two.
        AddCargoMetric(
            metrics,
            "COMPANY_OVERVIEW_CARGO_PROCESSING",
            portfolio.AwaitingProcessing,
            portfolio.AwaitingProcessingValue);
        AddCargoMetric(
            metrics,
            "COMPANY_OVERVIEW_CARGO_PICKUP",
            portfolio.AwaitingPickup,
            portfolio.AwaitingPickupValue);
        AddCargoMetric(
            metrics,
            "COMPANY_OVERVIEW_CARGO_STORED",
            portfolio.Stored,
            portfolio.StoredValue);
        AddCargoMetric(
            metrics,
            "COMPANY_OVERVIEW_CARGO_TRAINS",
            portfolio.OnTrains,
            portfolio.OnTrainsValue);
        // Three outcomes: resource lines produce per-resource rows; no lines and no commission
        // cargo produce the empty message; commission cargo is appended whenever it is above zero,
        // even alongside resource lines.
        if (portfolio.Lines.Count > 0)
        {
            container.AddChild(new HSeparator());
            container.AddChild(CreateSmallLabel(
                GameLocalization.Text("COMPANY_OVERVIEW_CARGO_BY_RESOURCE")));
            foreach (CargoPortfolioLine line in portfolio.Lines)
            {
                // Each resource row receives only the locations holding that resource, filtered
                // from the full location list.
                container.AddChild(CreateCargoResourceRow(
                    line,
                    portfolio.Locations.Where(location => location.Resource == line.Resource)));
            }
        }
        else if (portfolio.CommissionCargoOnTrains == 0)
        {
            container.AddChild(CreateSmallLabel(
                GameLocalization.Text("COMPANY_OVERVIEW_CARGO_EMPTY")));
        }
        if (portfolio.CommissionCargoOnTrains > 0)
        {
            container.AddChild(CreateSmallLabel(GameLocalization.Format(
                "COMPANY_OVERVIEW_CARGO_COMMISSION",
                portfolio.CommissionCargoOnTrains)));
            foreach (CommissionCargoLocationLine commission in portfolio.CommissionLocations)
                container.AddChild(CreateCommissionCargoRow(commission));
        }
    }

    /// <summary>
    /// Builds one stage box with a title and a quantity-and-value line; a zero quantity is drawn in
    /// the muted colour.
    /// </summary>
    private static void AddCargoMetric(
        GridContainer metrics,
        string titleKey,
        decimal quantity,
        decimal value)
    {
        PanelContainer panel = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(180, 54)
        };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(
            GameTheme.SurfaceInset,
            GameTheme.Border,
            4,
            1));
        metrics.AddChild(panel);
        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 8);
        margin.AddThemeConstantOverride("margin_top", 5);
        margin.AddThemeConstantOverride("margin_right", 8);
        margin.AddThemeConstantOverride("margin_bottom", 5);
        panel.AddChild(margin);
        VBoxContainer column = new();
        column.AddThemeConstantOverride("separation", 1);
        margin.AddChild(column);
        column.AddChild(CreateSmallLabel(GameLocalization.Text(titleKey)));
        Label valueLabel = CreateLabel(GameLocalization.Format(
            "COMPANY_OVERVIEW_CARGO_METRIC",
            quantity,
            value));
        valueLabel.AddThemeColorOverride("font_color", quantity > 0 ? GameTheme.Text : GameTheme.MutedText);
        column.AddChild(valueLabel);
    }

    /// <summary>
    /// Builds a resource heading with its total quantity and estimated value on the right, followed
    /// by one row per location holding that resource.
    /// </summary>
    private Control CreateCargoResourceRow(
        CargoPortfolioLine line,
        IEnumerable<CargoPortfolioLocationLine> locations)
    {
        VBoxContainer container = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        container.AddThemeConstantOverride("separation", 2);

        HBoxContainer row = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        row.AddThemeConstantOverride("separation", 10);
        container.AddChild(row);
        Label resource = CreateLabel(GameLocalization.Format(
            "COMPANY_OVERVIEW_CARGO_RESOURCE",
            GameLocalization.ResourceName(line.Resource),
            line.TotalQuantity));
        GameTheme.ApplyBodyFont(resource, 13, true);
        row.AddChild(resource);
        Label value = CreateLabel(line.EstimatedMarketValue.ToString("C0"));
        value.HorizontalAlignment = HorizontalAlignment.Right;
        value.VerticalAlignment = VerticalAlignment.Center;
        value.CustomMinimumSize = new Vector2(82, 0);
        value.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        row.AddChild(value);

        foreach (CargoPortfolioLocationLine location in locations)
            container.AddChild(CreateCargoLocationRow(location));
        return container;
    }

    /// <summary>
    /// Builds one location line: stage, quantity and value, then a link to the place holding the
    /// cargo.
    /// </summary>
    private Control CreateCargoLocationRow(CargoPortfolioLocationLine location)
    {
        HBoxContainer row = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        row.AddThemeConstantOverride("separation", 5);
        Label label = CreateSmallLabel(GameLocalization.Format(
            "COMPANY_OVERVIEW_CARGO_LOCATION_DETAIL",
            GetCargoStageName(location.Stage),
            location.Quantity,
            location.EstimatedMarketValue));
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        label.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        row.AddChild(label);

        // Headquarters locations are wrapped in their own format so they read differently from
        // factories and warehouses.
        string locationName = location.LocationType == CargoPortfolioLocationType.Headquarters
            ? GameLocalization.Format(
                "COMPANY_OVERVIEW_CARGO_HQ_LOCATION",
                GameLocalization.DomainText(location.LocationName))
            : GameLocalization.DomainText(location.LocationName);
        LinkButton link = CreateCargoLocationLink(locationName);
        // A location without an entity id still shows its name, but the link is disabled because
        // there is nothing to open.
        if (location.EntityId is Guid entityId)
        {
            link.Pressed += () => ActivateCargoLocation(location.LocationType, entityId);
        }
        else
        {
            link.Disabled = true;
        }
        row.AddChild(link);
        return row;
    }

    /// <summary>
    /// Builds one commission cargo line; its link always opens the carrying train by id.
    /// </summary>
    private Control CreateCommissionCargoRow(CommissionCargoLocationLine commission)
    {
        HBoxContainer row = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        row.AddThemeConstantOverride("separation", 5);
        Label label = CreateSmallLabel(GameLocalization.Format(
            "COMPANY_OVERVIEW_CARGO_COMMISSION_DETAIL",
            GetCommissionCargoName(commission.LoadType),
            commission.Quantity));
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        label.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        row.AddChild(label);
        LinkButton link = CreateCargoLocationLink(GameLocalization.DomainText(commission.TrainName));
        link.Pressed += () => CargoTrainViewRequested?.Invoke(commission.TrainId);
        row.AddChild(link);
        return row;
    }

    /// <summary>
    /// Creates a small link styled in the brass colours; the tooltip repeats the location name
    /// through a format key.
    /// </summary>
    private static LinkButton CreateCargoLocationLink(string locationName)
    {
        LinkButton link = new()
        {
            Text = locationName,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            TooltipText = GameLocalization.Format(
                "COMPANY_OVERVIEW_CARGO_VIEW_LOCATION_TOOLTIP",
                locationName)
        };
        link.AddThemeFontSizeOverride("font_size", 11);
        link.AddThemeColorOverride("font_color", GameTheme.Brass);
        link.AddThemeColorOverride("font_hover_color", GameTheme.BrassBright);
        link.AddThemeColorOverride("font_pressed_color", GameTheme.BrassBright);
        link.AddThemeColorOverride("font_focus_color", GameTheme.BrassBright);
        return link;
    }

    /// <summary>
    /// Routes a location click to the event for its kind. A location type not listed here raises
    /// nothing.
    /// </summary>
    private void ActivateCargoLocation(CargoPortfolioLocationType locationType, Guid entityId)
    {
        switch (locationType)
        {
            case CargoPortfolioLocationType.Factory:
                CargoFactoryViewRequested?.Invoke(entityId);
                break;
            case CargoPortfolioLocationType.Warehouse:
                CargoWarehouseViewRequested?.Invoke(entityId);
                break;
            case CargoPortfolioLocationType.Headquarters:
                CargoHeadquartersViewRequested?.Invoke(entityId);
                break;
            case CargoPortfolioLocationType.Train:
                CargoTrainViewRequested?.Invoke(entityId);
                break;
        }
    }

    /// <summary>
    /// Maps a stage to the same text keys as the stage boxes; an unlisted stage uses its enum name
    /// as the key.
    /// </summary>
    private static string GetCargoStageName(CargoPortfolioStage stage)
    {
        string key = stage switch
        {
            CargoPortfolioStage.AwaitingProcessing => "COMPANY_OVERVIEW_CARGO_PROCESSING",
            CargoPortfolioStage.AwaitingPickup => "COMPANY_OVERVIEW_CARGO_PICKUP",
            CargoPortfolioStage.Stored => "COMPANY_OVERVIEW_CARGO_STORED",
            CargoPortfolioStage.OnTrain => "COMPANY_OVERVIEW_CARGO_TRAINS",
            _ => stage.ToString()
        };
        return GameLocalization.Text(key);
    }

    /// <summary>
    /// Maps a carriage load type to a resource name. Passenger loads map to the Passengers
    /// resource, and special cargo uses its own text key.
    /// </summary>
    private static string GetCommissionCargoName(CarriageLoadType loadType)
    {
        return loadType switch
        {
            CarriageLoadType.Coal => GameLocalization.ResourceName(ResourceType.Coal),
            CarriageLoadType.Goods => GameLocalization.ResourceName(ResourceType.Goods),
            CarriageLoadType.Oil => GameLocalization.ResourceName(ResourceType.Oil),
            CarriageLoadType.Passenger => GameLocalization.ResourceName(ResourceType.Passengers),
            CarriageLoadType.Steel => GameLocalization.ResourceName(ResourceType.Steel),
            CarriageLoadType.SpecialCargo => GameLocalization.Text("TRAIN_SPECIAL_CARGO_OPTION"),
            _ => GameLocalization.DomainText(loadType.ToString())
        };
    }

    /// <summary>
    /// Lists the company's bonuses, and for the roguelike campaign's company also the profile's
    /// legacy modifiers. Returns without adding anything when there are none.
    /// </summary>
    private void RenderLegacyModifiers(VBoxContainer content, Company company)
    {
        if (_state is null)
            return;

        // The modifiers are copied into a new list so that adding the profile's modifiers leaves
        // the company's own collection unchanged.
        List<LegacyCompanyModifier> displayedModifiers = company.Modifiers.ToList();
        // Campaign legacy modifiers are merged in only for the roguelike campaign's own company
        // and only when the profile has any.
        if (_state.IsRoguelikeCampaign
            && _state.CampaignCompanyId == company.Id
            && _state.LegacyCompanyProfile?.Modifiers is { Count: > 0 } profileModifiers)
        {
            displayedModifiers.AddRange(profileModifiers);
        }
        if (displayedModifiers.Count == 0)
            return;

        // The campaign title is chosen by company alone, so the campaign company keeps it even
        // when only its own bonuses are listed.
        string modifierSectionTitle = _state.IsRoguelikeCampaign
            && _state.CampaignCompanyId == company.Id
            ? "Campaign Legacy and Company Bonuses"
            : "Company Bonuses";
        content.AddChild(CreateSectionLabel(modifierSectionTitle));
        PanelContainer legacyPanel = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(420, 78)
        };
        legacyPanel.AddThemeStyleboxOverride("panel", CreateLegacyPanelStyle());
        content.AddChild(legacyPanel);
        MarginContainer margin = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        legacyPanel.AddChild(margin);
        VBoxContainer bonuses = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        bonuses.AddThemeConstantOverride("separation", 6);
        margin.AddChild(bonuses);

        // Modifiers are ordered by source and then by display name, which gives a stable listing
        // across refreshes.
        foreach (LegacyCompanyModifier modifier in displayedModifiers
            .OrderBy(modifier => modifier.Source)
            .ThenBy(modifier => FormatModifierKind(modifier.Kind)))
        {
            // Each modifier shows its localised name in bright brass and a wrapping description
            // below it.
            Label title = CreateLabel(GameLocalization.ModifierName(modifier));
            title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            bonuses.AddChild(title);
            Label description = CreateSmallLabel(GameLocalization.ModifierDescription(modifier));
            description.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            bonuses.AddChild(description);
        }
    }

    /// <summary>
    /// Builds the payout slider with a percentage label, a payout preview, an estimated share value
    /// line and the completed profit line. Only the president can move the slider.
    /// </summary>
    private void RenderDividendPolicy(VBoxContainer content, Company company, Label dividendMetric)
    {
        content.AddChild(CreateSectionLabel("Dividend Policy"));
        bool canManage = CanHumanManage(company);

        HBoxContainer policy = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        policy.AddThemeConstantOverride("separation", 10);
        content.AddChild(policy);

        Label policyLabel = CreateLabel(GameLocalization.Format(
            "COMPANY_DIVIDEND_PAYOUT",
            company.DividendPayoutPercent));
        policyLabel.CustomMinimumSize = new Vector2(90, 0);
        policy.AddChild(policyLabel);

        // Value is set in the initializer before ValueChanged is connected, so building the slider
        // raises no dividend request.
        HSlider slider = new()
        {
            MinValue = 0,
            MaxValue = 100,
            Step = 5,
            Value = company.DividendPayoutPercent,
            Editable = canManage,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        policy.AddChild(slider);
        // The tutorial handle points at the slider of the last company rendered.
        TutorialDividendControl = slider;

        Label preview = CreateSmallLabel(GetDividendPreviewText(company));
        content.AddChild(preview);
        Label priceEffect = CreateSmallLabel(GetDividendPricePreviewText(company));
        priceEffect.MouseFilter = MouseFilterEnum.Pass;
        priceEffect.TooltipText = GameLocalization.Text("COMPANY_VALUE_HELP");
        priceEffect.AddThemeColorOverride("font_color", GetDividendPriceEffectColor(company.DividendPayoutPercent));
        content.AddChild(priceEffect);

        // RenderCompany returns early without state, so _state is non-null on this path.
        Label completedProfitLabel = CreateSmallLabel(GameLocalization.Format(
            "COMPANY_COMPLETED_PROFIT",
            CompanyValuationService.Evaluate(_state!, company).AverageProfit));
        completedProfitLabel.MouseFilter = MouseFilterEnum.Pass;
        completedProfitLabel.TooltipText = GameLocalization.Text(
            "COMPANY_COMPLETED_PROFIT_HELP");
        content.AddChild(completedProfitLabel);

        // The slider may still fire for a company whose presidency changed since the panel was
        // built, so management rights are checked again.
        slider.ValueChanged += value =>
        {
            if (!CanHumanManage(company))
                return;
            // The slider steps by 5 inside 0..100, and rounding turns the double into a whole
            // percent. An unchanged value is ignored, so setting Value programmatically raises no
            // request.
            int requestedPercent = (int)Math.Round(value);
            if (requestedPercent == company.DividendPayoutPercent)
                return;

            // When a decision handler is attached, the change is handed to it with a callback that
            // applies the percent. The labels below then show whatever percent the company holds
            // now, which is the old one until the callback runs.
            if (DividendDecisionRequested is not null)
            {
                DividendDecisionRequested(
                    company,
                    requestedPercent,
                    () => company.SetDividendPayoutPercent(requestedPercent));
            }
            else
            {
                company.SetDividendPayoutPercent(requestedPercent);
            }
            // These labels update in place without a rebuild; dividendMetric is the grid label
            // returned by RenderMetrics.
            policyLabel.Text = GameLocalization.Format(
                "COMPANY_DIVIDEND_PAYOUT",
                company.DividendPayoutPercent);
            dividendMetric.Text = $"{company.DividendPayoutPercent}%";
            preview.Text = GetDividendPreviewText(company);
            priceEffect.Text = GetDividendPricePreviewText(company);
            priceEffect.AddThemeColorOverride("font_color", GetDividendPriceEffectColor(company.DividendPayoutPercent));
            // DividendChanged is raised even when a decision handler has taken the change and not
            // yet applied it.
            DividendChanged?.Invoke(company.Id);
        };
        // While this slider is dragged, background refreshes are held back so the slider being
        // dragged is not freed mid-drag.
        TrackSliderDrag(slider);
    }

    /// <summary>
    /// Shows share price and treasury charts. The section is skipped only when there is no history
    /// at all, so a company missing from every sample still gets two charts with empty series.
    /// </summary>
    private void RenderFinancialHistory(VBoxContainer content, Company company)
    {
        if (_state is null || _state.FinancialHistory.Count == 0)
            return;

        content.AddChild(CreateSectionLabel("History"));
        HBoxContainer charts = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        charts.AddThemeConstantOverride("separation", 8);
        content.AddChild(charts);

        // For example, with samples covering this company only from the third month on, the
        // chart's first point is that third month's price.
        FinancialHistoryChart sharePriceChart = new();
        // Samples without this company are skipped, so the chart starts at the first sample that
        // has its price.
        sharePriceChart.SetSeries(
            "Share price",
            _state.FinancialHistory
                .Where(sample => sample.CompanyUnitPriceById.ContainsKey(company.Id))
                .Select(sample => sample.CompanyUnitPriceById[company.Id]),
            new Color(0.48f, 0.72f, 1f));
        charts.AddChild(sharePriceChart);

        FinancialHistoryChart treasuryChart = new();
        treasuryChart.SetSeries(
            "Company cash",
            _state.FinancialHistory
                .Where(sample => sample.CompanyTreasuryById.ContainsKey(company.Id))
                .Select(sample => sample.CompanyTreasuryById[company.Id]),
            new Color(0.5f, 0.86f, 0.55f));
        charts.AddChild(treasuryChart);
    }

    /// <summary>
    /// Shows a toggle for the company's settled annual reports and, when expanded, a year selector
    /// and the chosen report. Returns before adding the toggle when the company has no reports.
    /// </summary>
    private void RenderAnnualReports(VBoxContainer content, Company company)
    {
        if (_state is null)
            return;
        List<CompanyAnnualReport> reports = _state.CompanyAnnualReports
            .Where(report => report.CompanyId == company.Id)
            .OrderByDescending(report => report.Year)
            .ToList();
        if (reports.Count == 0)
            return;

        bool isExpanded = _expandedAnnualReportCompanyIds.Contains(company.Id);
        Button toggle = new()
        {
            Text = GameLocalization.Format(
                "COMPANY_ANNUAL_REPORTS",
                reports.Count,
                isExpanded ? "▲" : "▼"),
            TooltipText = GameLocalization.Text(
                "Review settled yearly accounts and estimated company asset values."),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin
        };
        toggle.Pressed += () =>
        {
            // Same toggle idiom: when Add fails because the id is present, the id is removed
            // instead.
            if (!_expandedAnnualReportCompanyIds.Add(company.Id))
                _expandedAnnualReportCompanyIds.Remove(company.Id);
            // Refresh rebuilds at once, so the section opens or closes on the same click.
            Refresh();
        };
        content.AddChild(toggle);
        if (!isExpanded)
            return;

        content.AddChild(CreateSectionLabel("Annual Reports"));
        HBoxContainer selector = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        selector.AddThemeConstantOverride("separation", 10);
        selector.AddChild(CreateLabel("Financial year"));
        OptionButton yearSelector = new()
        {
            CustomMinimumSize = new Vector2(130, 34)
        };
        // Items are added in the same newest-first order as reports, so a selector index is also
        // an index into reports.
        foreach (CompanyAnnualReport report in reports)
            yearSelector.AddItem(report.Year.ToString());
        // When no year has been remembered, the newest report is used, since reports are sorted
        // newest first. A year that no longer exists falls back to index 0.
        int rememberedYear = _annualReportYearByCompanyId.GetValueOrDefault(company.Id, reports[0].Year);
        int selectedIndex = reports.FindIndex(report => report.Year == rememberedYear);
        yearSelector.Select(selectedIndex >= 0 ? selectedIndex : 0);
        selector.AddChild(yearSelector);
        selector.AddChild(CreateSmallLabel("Settled at year end"));
        content.AddChild(selector);

        VBoxContainer reportBody = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        reportBody.AddThemeConstantOverride("separation", 8);
        content.AddChild(reportBody);
        void RenderSelectedReport(int index)
        {
            // An OptionButton with nothing selected reports -1, which is ignored.
            if (index < 0 || index >= reports.Count)
                return;
            CompanyAnnualReport report = reports[index];
            // The chosen year is remembered so that the selection survives a refresh.
            _annualReportYearByCompanyId[company.Id] = report.Year;
            ClearChildren(reportBody);
            RenderAnnualReportBody(reportBody, report);
        }
        // The selector passes a long index; it is narrowed to int before being checked against the
        // list.
        yearSelector.ItemSelected += index => RenderSelectedReport((int)index);
        // The first render uses the index chosen above, so the body is filled before the user
        // touches the selector.
        RenderSelectedReport(yearSelector.Selected);
    }

    /// <summary>
    /// Renders one report as three grids: operating statement, estimated balance sheet and
    /// operating footprint, followed by a one-line site count. It reads only from the report.
    /// </summary>
    private static void RenderAnnualReportBody(
        VBoxContainer content,
        CompanyAnnualReport report)
    {
        content.AddChild(CreateSectionLabel("Operating Statement"));
        GridContainer statement = CreateReportGrid();
        content.AddChild(statement);
        AddMetric(statement, "Gross revenue", report.GrossOperatingRevenue.ToString("C0"));
        AddMetric(statement, "Passenger & other", report.PassengerAndOtherRevenue.ToString("C0"));
        AddMetric(statement, "Commodity sales", report.CommoditySalesRevenue.ToString("C0"));
        AddMetric(
            statement,
            GameLocalization.Text("COMPANY_REPORT_FACTORY_INVESTMENT_DIVIDENDS"),
            report.FactoryInvestmentIncome.ToString("C0"));
        AddMetric(statement, "Cargo purchases", report.CargoPurchaseCosts.ToString("C0"));
        AddMetric(statement, "Operating costs", report.OperatingCosts.ToString("C0"));
        AddMetric(statement, "Operating profit", report.OperatingProfit.ToString("C0"));
        AddMetric(
            statement,
            GameLocalization.Text("COMPANY_REPORT_TOTAL_PROFIT"),
            report.TotalProfit.ToString("C0"));
        AddMetric(statement, "Total dividend", report.DividendDeclared.ToString("C0"));
        // Per-share dividends keep two decimals, because they are often fractions of a currency
        // unit.
        AddMetric(statement, "Dividend per share", report.DividendPerShare.ToString("C2"));
        AddMetric(statement, "Retained profit", report.RetainedProfit.ToString("C0"));

        content.AddChild(CreateSectionLabel("Estimated Balance Sheet"));
        GridContainer balance = CreateReportGrid();
        content.AddChild(balance);
        AddMetric(balance, "Cash", report.ClosingTreasury.ToString("C0"));
        AddMetric(balance, "Cargo inventory", report.EstimatedCargoInventoryValue.ToString("C0"));
        AddMetric(balance, "Rolling stock", report.EstimatedRollingStockValue.ToString("C0"));
        AddMetric(balance, "Track & structures", report.EstimatedTrackValue.ToString("C0"));
        AddMetric(balance, "Stations", report.EstimatedStationValue.ToString("C0"));
        AddMetric(balance, "Warehouses", report.EstimatedWarehouseValue.ToString("C0"));
        AddMetric(balance, "Factory investment", report.EstimatedFactoryInvestment.ToString("C0"));
        AddMetric(balance, "Estimated assets", report.EstimatedTotalAssets.ToString("C0"));
        Label assetNote = CreateSmallLabel(
            "Asset values use current catalogue, replacement and cargo-market values; they are management estimates rather than sale proceeds.");
        assetNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(assetNote);

        content.AddChild(CreateSectionLabel("Operating Footprint"));
        GridContainer footprint = CreateReportGrid();
        content.AddChild(footprint);
        // Opening and closing prices are shown together, for example 40 → 46.
        AddMetric(footprint, "Share price", $"{report.OpeningUnitPrice:C0} → {report.ClosingUnitPrice:C0}");
        AddMetric(footprint, "Issued shares", report.IssuedShares.ToString());
        AddMetric(footprint, "Operations", report.OperationsLevel.ToString());
        AddMetric(footprint, "Active services", report.ActiveServices.ToString());
        AddMetric(footprint, "Trains", report.TrainCount.ToString());
        AddMetric(footprint, "Routes", report.RouteCount.ToString());
        AddMetric(footprint, "Track hexes", report.TrackHexes.ToString());
        // For example, counts of 1, 2 and 3 give 1 station | 2 warehouses | 3 factories.
        Label sites = CreateSmallLabel(
            $"Sites: {Pluralise(report.StationCount, "station")} | "
            + $"{Pluralise(report.WarehouseCount, "warehouse")} | "
            + Pluralise(report.FactoryAccounts, "factory", "factories"));
        sites.AutowrapMode = TextServer.AutowrapMode.Off;
        content.AddChild(sites);
    }

    /// <summary>
    /// The default plural appends "s"; irregular forms are passed in.
    /// </summary>
    private static string Pluralise(int count, string singular, string? plural = null)
        => $"{count} {(count == 1 ? singular : plural ?? singular + "s")}";

    /// <summary>
    /// Creates the four-column grid used by each report section, with the same spacing as the
    /// metric grid.
    /// </summary>
    private static GridContainer CreateReportGrid()
    {
        GridContainer grid = new()
        {
            Columns = 4,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        grid.AddThemeConstantOverride("h_separation", 14);
        grid.AddThemeConstantOverride("v_separation", 5);
        return grid;
    }

    /// <summary>
    /// Builds the one-line dividend preview. Without state the text is empty.
    /// </summary>
    private string GetDividendPreviewText(Company company)
    {
        if (_state is null)
            return "";

        // Losses and zero revenue return before the per-share division, as does a company with no
        // issued shares, so IssuedUnits is at least 1 when the division runs.
        if (company.OperatingRevenue < 0)
        {
            return $"Loss pending: {Math.Abs(company.OperatingRevenue):C0} will come out of treasury at year end.";
        }

        if (company.OperatingRevenue == 0)
        {
            return "No operating revenue to settle at year end.";
        }

        if (company.IssuedUnits <= 0)
        {
            return $"Keeps {company.OperatingRevenue:C0}; no issued shares for dividend payout.";
        }

        // The value is named per share but is the whole payout pool: operating revenue times the
        // payout ratio, rounded to whole currency. For example, 12,345 × 0.4 = 4,938.
        decimal dividendPerShare = Math.Round(
            company.OperatingRevenue * company.DividendPayoutRatio,
            0,
            MidpointRounding.AwayFromZero);
        // That pool is split over issued shares. For example, 4,938 / 200 = 24.69 per share, and
        // 12,345 − 4,938 = 7,407 is retained.
        decimal dividendPerShareDecimal = dividendPerShare / company.IssuedUnits;
        // This sums every equity position in the company, not just the local player's, which gives
        // the total paid out to all players.
        int playerUnits = _state.EquityPositions
            .Where(position => position.CompanyId == company.Id)
            .Sum(position => position.Units);
        // With the example above and 150 shares held in equity positions, 24.69 × 150 = 3,703.50
        // goes to players; 10 treasury shares would take 246.90.
        decimal playerPayoutPool = dividendPerShareDecimal * playerUnits;
        decimal treasuryShareValue = dividendPerShareDecimal * company.TreasuryUnits;
        // Retained profit subtracts the rounded pool, so retained plus the pool always equals
        // operating revenue.
        decimal retained = company.OperatingRevenue - dividendPerShare;

        return $"Preview: {dividendPerShareDecimal:C2}/share | {playerPayoutPool:C0} to players | " +
            $"{treasuryShareValue:C0} via treasury shares | {retained:C0} retained";
    }

    /// <summary>
    /// Shows the valuation service's target price and net assets for the company, recomputed after
    /// each slider change.
    /// </summary>
    private string GetDividendPricePreviewText(Company company)
    {
        if (_state is null)
            return "";

        CompanyValuation valuation = CompanyValuationService.Evaluate(_state, company);
        return GameLocalization.Format(
            "COMPANY_ESTIMATED_SHARE_VALUE",
            valuation.TargetPrice,
            valuation.NetAssets);
    }

    /// <summary>
    /// Every payout percent gets the same light grey.
    /// </summary>
    private static Color GetDividendPriceEffectColor(int dividendPayoutPercent)
    {
        return new Color(0.82f, 0.82f, 0.82f);
    }

    /// <summary>
    /// Builds the management frame: trade, float, improve operations, the current operations
    /// effects and, for the president, the capital controls. Spectator mode skips the whole
    /// section.
    /// </summary>
    private void RenderActions(VBoxContainer content, Company company)
    {
        if (_state?.IsSpectatorMode ?? false)
            return;
        content.AddChild(CreateSectionLabel("Management"));
        bool canManage = CanHumanManage(company);

        PanelContainer actionFrame = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(420, 58)
        };
        actionFrame.AddThemeStyleboxOverride("panel", CreateActionPanelStyle());
        content.AddChild(actionFrame);

        MarginContainer actionMargin = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        actionMargin.AddThemeConstantOverride("margin_left", 8);
        actionMargin.AddThemeConstantOverride("margin_top", 8);
        actionMargin.AddThemeConstantOverride("margin_right", 8);
        actionMargin.AddThemeConstantOverride("margin_bottom", 8);
        actionFrame.AddChild(actionMargin);
        actionMargin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        VBoxContainer actionStack = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        actionStack.AddThemeConstantOverride("separation", 8);
        actionMargin.AddChild(actionStack);

        HBoxContainer actions = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        actions.AddThemeConstantOverride("separation", 8);
        actionStack.AddChild(actions);
        // Trade is offered to every viewer, not only the president; the trading screen opened by
        // the event decides what is allowed.
        Button trade = CreateActionButton("Trade Shares", true);
        // Trade is disabled only when there is nothing to buy, because the treasury and the public
        // market are both empty, and also nothing the local player could sell.
        trade.Disabled = company.TreasuryUnits <= 0
            && (_state?.GetPublicMarketUnits(company) ?? 0) <= 0
            && !CanSellCompanyShare(company);
        trade.TooltipText = string.Join("\n", new[]
        {
            "TRADE SHARES",
            "Open the full share-trading screen.",
            "",
            "Buy issued or public-market shares, or sell shares you own."
        });
        // Refresh runs right after the event, so anything the handler changed synchronously shows
        // in the rebuilt panel.
        trade.Pressed += () =>
        {
            TradeSharesRequested?.Invoke(company.Id);
            Refresh();
        };
        actions.AddChild(trade);
        // Only a company with no issued shares offers floating.
        if (company.IssuedUnits == 0)
        {
            Button floatButton = CreateActionButton(
                GameLocalization.Format(
                    "COMPANY_FLOAT_SHARES",
                    10),
                false);
            // Only the president can float; other viewers see the button disabled.
            floatButton.Disabled = !canManage;
            floatButton.Pressed += () =>
            {
                FloatRequested?.Invoke(company.Id);
                Refresh();
            };
            actions.AddChild(floatButton);
        }
        // The next level is always one above the current one.
        int nextOperations = company.Operations + 1;
        // A cost of 500 and, on the next line, the disabled check stand in only while state is
        // null. The comparison uses the same value as the label.
        decimal operationsCost = _state?.GetOperationsUpgradeCost(company) ?? 500;
        Button improve = CreateActionButton(GameLocalization.Format(
            "COMPANY_IMPROVE_OPERATIONS_COST",
            operationsCost), true);
        // For example, a treasury of 400 against a cost of 500 disables the button even for the
        // president.
        improve.Disabled = !canManage || company.Treasury < operationsCost;
        int currentTrainLimit = TrainFleetRules.GetFleetLimit(company);
        // The next fleet limit is derived as operations + 1 rather than taken from
        // TrainFleetRules, so it can differ from what that rule would give at the next level.
        int nextTrainLimit = nextOperations + 1;
        // The contract limit is 40 per operations level, and level 0 is treated as 1. For example,
        // level 3 gives 120.
        int currentPrivateContractLimit = Math.Max(1, company.Operations) * 40;
        int nextPrivateContractLimit = Math.Max(1, nextOperations) * 40;
        // Warehouse administration is 100 per operations level, with at least one level counted.
        decimal nextWarehouseAdministration = Math.Max(1, nextOperations) * 100m;
        improve.TooltipText = string.Join("\n", new[]
        {
            $"IMPROVE OPERATIONS\nOperations {company.Operations} to {nextOperations}\n",
            $"COST\n{operationsCost:C0} from company treasury\n",
            "BENEFITS",
            $"Active services: {company.Operations} to {nextOperations}",
            $"Train fleet limit: {currentTrainLimit} to {nextTrainLimit}",
            $"Private contracts: {company.Operations} to {nextOperations}",
            $"New warehouses: {nextPrivateContractLimit} units per cargo\n",
            "ONGOING COSTS",
            $"New warehouses: {nextWarehouseAdministration:C0}/year",
            "Administration rises when the extra service is active."
        });
        improve.Pressed += () =>
        {
            ImproveRequested?.Invoke(company.Id);
            Refresh();
        };
        actions.AddChild(improve);
        TutorialImproveOperationsControl = improve;

        // Level one has its own text key. The operations level is passed three times because the
        // format uses it in three places.
        Label currentImpactLabel = CreateSmallLabel(GameLocalization.Format(
            company.Operations == 1
                ? "COMPANY_OPERATIONS_CURRENT_EFFECTS_LEVEL_ONE"
                : "COMPANY_OPERATIONS_CURRENT_EFFECTS",
            company.Operations,
            company.Operations,
            currentTrainLimit,
            company.Operations,
            currentPrivateContractLimit));
        currentImpactLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        currentImpactLabel.VerticalAlignment = VerticalAlignment.Center;
        currentImpactLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        actions.AddChild(currentImpactLabel);
        // Improve and the impact label are always added above, so this fallback never triggers on
        // its current path.
        if (actions.GetChildCount() == 0)
            actions.AddChild(CreateLabel("No management actions available."));

        // canManage is already true inside this call, so the capital controls only ever render
        // with editing enabled.
        if (canManage)
            RenderCapitalMarketControls(actionStack, company, canManage);
    }

    /// <summary>
    /// Builds the share capital controls: an action selector, a unit count, a live preview and an
    /// execute button. It returns early when nothing has been issued or when none of the three
    /// actions has units available.
    /// </summary>
    private void RenderCapitalMarketControls(VBoxContainer content, Company company, bool canManage)
    {
        if (company.IssuedUnits <= 0)
            return;
        // Issuable treasury units are the authorised units not yet issued, floored at 0.
        int maximumTreasuryIssueUnits = Math.Max(0, company.AuthorisedUnits - company.IssuedUnits);
        // The market sale cap counts treasury shares plus those that could still be issued first.
        // For example, 5 treasury and 30 unissued allow up to 35, further bounded by the annual
        // remaining allowance.
        int treasuryBeforeIssue = company.TreasuryUnits + maximumTreasuryIssueUnits;
        // Without state, a capacity with nothing remaining is used, which keeps the market sale
        // cap at zero.
        PublicMarketIssueCapacity capacity = _state is null
            ? new PublicMarketIssueCapacity(0, 0, 0, 0, company.IssuedUnits, false)
            : PublicMarketIssueService.GetCapacity(_state, company);
        // For example, a remaining allowance of 20 against 35 available shares caps a sale at 20.
        int maximumMarketSaleUnits = Math.Min(capacity.Remaining, treasuryBeforeIssue);
        // A buy-back is limited both by the shares on the public market and by how many whole
        // shares the treasury can pay for. For example, 1,000 treasury at a price of 30 gives
        // floor(33.3) = 33. A zero price skips the division.
        int maximumBuyBackUnits = _state is null || company.UnitPrice <= 0
            ? 0
            : Math.Min(
                _state.GetPublicMarketUnits(company),
                (int)Math.Floor(company.Treasury / company.UnitPrice));
        // The capital section is shown only when at least one of the three actions has units
        // available.
        if (maximumTreasuryIssueUnits <= 0 && maximumMarketSaleUnits <= 0 && maximumBuyBackUnits <= 0)
            return;

        content.AddChild(new HSeparator());
        Label heading = CreateSmallLabel("Share Capital");
        heading.AddThemeColorOverride("font_color", GameTheme.Brass);
        heading.TooltipText = GameLocalization.Text("COMPANY_CAPITAL_HEADING_HELP");
        content.AddChild(heading);
        Label capacityLabel = CreateSmallLabel(capacity.IsScenarioOverride
            ? GameLocalization.Format(
                "COMPANY_CAPITAL_SCENARIO_ALLOWANCE",
                capacity.Remaining,
                capacity.AnnualLimit,
                capacity.Year)
            : GameLocalization.Format(
                "COMPANY_CAPITAL_ANNUAL_ALLOWANCE",
                capacity.Remaining,
                capacity.AnnualLimit,
                capacity.Year,
                10));
        capacityLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(capacityLabel);

        HBoxContainer controls = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        controls.AddThemeConstantOverride("separation", 10);
        content.AddChild(controls);
        // Item ids match indices here, but the code always converts through GetItemIndex and
        // GetItemId, so reordering the items would keep it correct.
        OptionButton action = new() { CustomMinimumSize = new Vector2(230, 34) };
        action.AddItem("Issue treasury shares", 0);
        action.AddItem("Sell shares to public market", 1);
        action.AddItem("Buy back public shares", 2);
        action.GetPopup().SetItemDisabled(0, maximumTreasuryIssueUnits <= 0);
        action.GetPopup().SetItemDisabled(1, maximumMarketSaleUnits <= 0);
        action.GetPopup().SetItemDisabled(2, maximumBuyBackUnits <= 0);
        // The action is stored by item id, not by index. The default prefers selling, then
        // issuing, then buying back, using the first that has units.
        int rememberedAction = _capitalActionByCompanyId.GetValueOrDefault(
            company.Id,
            maximumMarketSaleUnits > 0 ? 1 : maximumTreasuryIssueUnits > 0 ? 0 : 2);
        // GetItemIndex returns -1 for an id that is not present, which the check below handles.
        int selectedIndex = action.GetItemIndex(rememberedAction);
        // A remembered action that is now disabled falls back in the same order, so a disabled
        // item is never selected.
        if (selectedIndex < 0 || action.GetPopup().IsItemDisabled(selectedIndex))
        {
            selectedIndex = maximumMarketSaleUnits > 0 ? action.GetItemIndex(1) :
                maximumTreasuryIssueUnits > 0 ? action.GetItemIndex(0) : action.GetItemIndex(2);
        }
        // The selector handlers are connected later, so this selection raises no ItemSelected.
        action.Select(selectedIndex);
        // The effective choice is written back at once, so the next rebuild starts from what is
        // shown.
        _capitalActionByCompanyId[company.Id] = action.GetItemId(action.Selected);
        GameTheme.ApplyButton(action);
        controls.AddChild(action);
        TutorialMarketIssueActionControl = action;
        // The unit bounds start from the sale cap. UpdateSelection below resets them for whichever
        // action is selected.
        SpinBox units = new()
        {
            MinValue = 1,
            MaxValue = Math.Max(1, maximumMarketSaleUnits),
            Step = 1,
            Value = Math.Min(10, Math.Max(1, maximumMarketSaleUnits)),
            Editable = canManage,
            CustomMinimumSize = new Vector2(82, 34)
        };
        controls.AddChild(units);
        TutorialMarketIssueUnitsControl = units;
        Label preview = CreateSmallLabel("");
        preview.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        controls.AddChild(preview);
        Button executeButton = CreateActionButton("");
        controls.AddChild(executeButton);
        TutorialMarketIssueExecuteControl = executeButton;
        Label explanation = CreateSmallLabel("");
        content.AddChild(explanation);

        // Recomputes everything that depends on the selected action: the unit bounds, whether
        // editing and execution are allowed, the button text, the preview and the explanation.
        void UpdateSelection()
        {
            int selectedId = action.GetItemId(action.Selected);
            int maximumUnits = selectedId switch
            {
                0 => maximumTreasuryIssueUnits,
                1 => maximumMarketSaleUnits,
                _ => maximumBuyBackUnits
            };
            units.MaxValue = Math.Max(1, maximumUnits);
            // The current value is clamped into 1..max, and max is at least 1 so the SpinBox range
            // stays valid. An action with no units is blocked by disabling the button rather than
            // by a zero value.
            units.Value = Math.Clamp((int)units.Value, 1, Math.Max(1, maximumUnits));
            units.Editable = canManage && maximumUnits > 0;
            executeButton.Disabled = !canManage || maximumUnits <= 0;
            executeButton.Text = selectedId switch
            {
                0 => GameLocalization.Text("COMPANY_CAPITAL_ISSUE"),
                1 => GameLocalization.Text("COMPANY_CAPITAL_SELL"),
                _ => GameLocalization.Text("COMPANY_CAPITAL_BUY_BACK")
            };
            preview.Text = GameLocalization.DomainText(selectedId switch
            {
                0 => $"Treasury shares {company.TreasuryUnits} -> {company.TreasuryUnits + (int)units.Value}",
                1 => GetMarketIssuePreview(company, (int)units.Value),
                _ => GetBuyBackPreview(company, (int)units.Value)
            });
            explanation.Text = GameLocalization.Text(selectedId switch
            {
                0 => "COMPANY_CAPITAL_ISSUE_HELP",
                1 => "COMPANY_CAPITAL_SELL_HELP",
                _ => "COMPANY_CAPITAL_BUY_BACK_HELP"
            });
        }
        // The action and unit count are read when the button is pressed, not captured when it is
        // built.
        executeButton.Pressed += () =>
        {
            int selected = action.GetItemId(action.Selected);
            if (selected == 0)
                TreasuryIssueRequested?.Invoke(company.Id, (int)units.Value);
            else if (selected == 1)
                MarketIssueRequested?.Invoke(company.Id, (int)units.Value);
            else
                BuyBackRequested?.Invoke(company.Id, (int)units.Value);
            Refresh();
        };
        // The new choice is stored before the controls update, so a rebuild triggered meanwhile
        // keeps it.
        action.ItemSelected += _ =>
        {
            _capitalActionByCompanyId[company.Id] = action.GetItemId(action.Selected);
            UpdateSelection();
        };
        // Changing units recomputes the preview, and UpdateSelection writes units.Value again.
        // Because the clamp only sets a value that is already in range, this does not loop.
        units.ValueChanged += value => UpdateSelection();
        // The first call replaces the placeholder texts and the sale-based bounds with those of
        // the selected action.
        UpdateSelection();
    }

    /// <summary>
    /// Lists merger targets for a company the local player presides over. It needs state and at
    /// least two companies, and shows only the toggle until the section is expanded.
    /// </summary>
    private void RenderMergers(VBoxContainer content, Company company)
    {
        if (_state is null || !CanHumanManage(company) || _state.Companies.Count < 2)
            return;

        Button mergerToggle = CreateActionButton(GameLocalization.Text(
            _expandedMergerCompanyIds.Contains(company.Id)
                ? "COMPANY_HIDE_MERGER_TARGETS"
                : "COMPANY_MERGER_TARGETS"));
        mergerToggle.Pressed += () =>
        {
            // HashSet.Add returns false when the id is already present. That doubles as a toggle:
            // the first press opens the section, the second removes the id and closes it.
            bool isOpening = _expandedMergerCompanyIds.Add(company.Id);
            if (!isOpening)
                _expandedMergerCompanyIds.Remove(company.Id);
            // Refresh rebuilds the panel, so the anchor looked up next belongs to the new tree,
            // not to the one whose button was just pressed.
            Refresh();
            if (isOpening
                && _mergerDetailsAnchorByCompanyId.TryGetValue(company.Id, out Control? anchor))
            {
                EnsureTutorialControlVisible(anchor);
            }
        };
        content.AddChild(mergerToggle);
        TutorialMergerTargetsControl = mergerToggle;
        if (!_expandedMergerCompanyIds.Contains(company.Id))
            return;

        Label title = CreateSectionLabel("Mergers and Acquisitions");
        content.AddChild(title);
        _mergerDetailsAnchorByCompanyId[company.Id] = title;
        content.AddChild(CreateSmallLabel(
            "Control both railways, own at least 51% of the target and hold its presidency for a full year before asking shareholders to approve a cash merger."));
        // First() throws if no player matches. Reaching this point means CanHumanManage found that
        // same player, so a match exists.
        Player player = _state.Players.First(candidate => _localPlayerId.HasValue
            ? candidate.Id == _localPlayerId.Value : candidate.IsHuman);
        // Every other company is a candidate, ordered by name; eligibility decides whether a
        // proposal can be made.
        foreach (Company target in _state.Companies
            .Where(candidate => candidate.Id != company.Id)
            .OrderBy(candidate => candidate.Name))
        {
            // An offer defaults to 115% of the target's share price. Each target keeps its own
            // slider value across refreshes.
            int offerPercent = _mergerOfferPercentByTargetId.GetValueOrDefault(
                target.Id, 115);
            // This first eligibility check builds the requirement labels; RefreshEligibility
            // replaces their text at the end of this iteration.
            MergerEligibility eligibility = CompanyMergerService.GetEligibility(
                _state, player.Id, company, target, offerPercent);
            PanelContainer panel = new();
            panel.AddThemeStyleboxOverride("panel", CreateActionPanelStyle());
            content.AddChild(panel);
            // The anchor moves from the section title to the first target's panel only. Later
            // targets see that the anchor is no longer the title and leave it alone.
            if (_mergerDetailsAnchorByCompanyId.GetValueOrDefault(company.Id) == title)
                _mergerDetailsAnchorByCompanyId[company.Id] = panel;
            MarginContainer margin = new();
            margin.AddThemeConstantOverride("margin_left", 10);
            margin.AddThemeConstantOverride("margin_top", 8);
            margin.AddThemeConstantOverride("margin_right", 10);
            margin.AddThemeConstantOverride("margin_bottom", 8);
            panel.AddChild(margin);
            VBoxContainer mergerCard = new();
            mergerCard.AddThemeConstantOverride("separation", 4);
            margin.AddChild(mergerCard);
            mergerCard.AddChild(CreateTitleLabel(target.Name));
            // The labels are kept so RefreshEligibility can rewrite them in place when the offer
            // moves.
            List<Label> requirementLabels = [];
            foreach (MergerRequirement requirement in eligibility.Requirements)
            {
                // This first text is not passed through the localised requirement format; the
                // RefreshEligibility call at the end of setup replaces it with the formatted text.
                Label requirementLabel = CreateSmallLabel($"{(requirement.IsMet ? "[OK]" : "[  ]")} {requirement.Label} - {requirement.Status}");
                requirementLabel.AddThemeColorOverride("font_color", requirement.IsMet ? new Color("#78C98A") : new Color("#D69A72"));
                mergerCard.AddChild(requirementLabel);
                requirementLabels.Add(requirementLabel);
            }
            Label offerTitle = CreateSectionLabel("Offer Price Per Share");
            mergerCard.AddChild(offerTitle);
            Label offerLabel = CreateSmallLabel("");
            mergerCard.AddChild(offerLabel);
            HBoxContainer offerRow = new();
            offerRow.AddThemeConstantOverride("separation", 10);
            mergerCard.AddChild(offerRow);
            // The end labels show the target's price at the slider's 100% and 200% bounds, for
            // example 40 and 80 for a price of 40.
            Label minimumLabel = CreateSmallLabel($"100%  {target.UnitPrice:C0}");
            minimumLabel.CustomMinimumSize = new Vector2(105, 0);
            minimumLabel.HorizontalAlignment = HorizontalAlignment.Right;
            offerRow.AddChild(minimumLabel);
            // Value is set before ValueChanged is connected, so building the slider triggers no
            // eligibility refresh.
            HSlider offerSlider = new()
            {
                MinValue = 100,
                MaxValue = 200,
                Step = 5,
                Value = offerPercent,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(360, 28)
            };
            offerRow.AddChild(offerSlider);
            Label maximumLabel = CreateSmallLabel($"200%  {target.UnitPrice * 2m:C0}");
            maximumLabel.CustomMinimumSize = new Vector2(105, 0);
            offerRow.AddChild(maximumLabel);
            Button propose = CreateActionButton("Propose Merger");
            // Reads the slider, remembers the offer for the target, and recomputes eligibility,
            // cost, public support, the propose state and every requirement line.
            void RefreshEligibility()
            {
                // The slider steps by 5 between 100 and 200, so the cast keeps a whole percent.
                int current = (int)offerSlider.Value;
                _mergerOfferPercentByTargetId[target.Id] = current;
                MergerEligibility state = CompanyMergerService.GetEligibility(
                    _state, player.Id, company, target, current);
                // Public support is derived from the offer percent alone, through the merger
                // service.
                decimal support = CompanyMergerService.GetPublicSupportPercent(current);
                offerLabel.Text = GameLocalization.Format(
                    "COMPANY_MERGER_OFFER",
                    current,
                    state.OfferPerShare,
                    state.MaximumCost,
                    support);
                propose.Disabled = !state.CanPropose;
                // This pairs labels and requirements by index. It assumes GetEligibility returns
                // the same number of requirements, in the same order, for every offer percent.
                for (int index = 0; index < requirementLabels.Count; index++)
                {
                    MergerRequirement requirement = state.Requirements[index];
                    Label label = requirementLabels[index];
                    label.Text = GameLocalization.Format(
                        "COMPANY_MERGER_REQUIREMENT",
                        requirement.IsMet ? "[OK]" : "[  ]",
                        GameLocalization.DomainText(requirement.Label),
                        GameLocalization.DomainText(requirement.Status));
                    label.AddThemeColorOverride(
                        "font_color",
                        requirement.IsMet ? new Color("#78C98A") : new Color("#D69A72"));
                }
            }
            // Each slider step recomputes eligibility and stores the percent, so a refresh
            // rebuilds the slider at the same value.
            offerSlider.ValueChanged += (double value) => RefreshEligibility();
            TrackSliderDrag(offerSlider);
            // The offer is read from the slider at press time. Unlike the other action buttons,
            // this handler does not call Refresh.
            propose.Pressed += () => MergerRequested?.Invoke(
                company.Id, target.Id, (int)offerSlider.Value);
            mergerCard.AddChild(propose);
            RefreshEligibility();
            _mergerProposalControlByTargetId[target.Id] = propose;
        }
    }

    /// <summary>
    /// Builds the preview for selling units to the public market: the discounted price per share,
    /// the amount raised, and the price moving to its projection.
    /// </summary>
    private static string GetMarketIssuePreview(Company company, int units)
    {
        decimal saleDiscount = 0.10m;
        // The preview sells at 10% below the current price, rounded to whole currency. For
        // example, a price of 45 gives 40.5, which rounds away from zero to 41, so 10 units raise
        // 410.
        decimal pricePerShare = Math.Round(
            company.UnitPrice * (1 - saleDiscount),
            0,
            MidpointRounding.AwayFromZero);
        // Selling passes negative units to the price projection and a buy-back passes positive
        // units, matching the direction of supply.
        decimal projectedPrice = ShareTradingPriceService.Project(company.UnitPrice, -units);
        return $"{pricePerShare:C0}/share | raises {pricePerShare * units:C0} | " +
               $"price {company.UnitPrice:C0} -> {projectedPrice:C0}";
    }

    /// <summary>
    /// For example, a price of 30 and 10 units shows a cost of 300, with the price moving to what
    /// the projection returns for +10 units.
    /// </summary>
    private static string GetBuyBackPreview(Company company, int units)
    {
        decimal projectedPrice = ShareTradingPriceService.Project(company.UnitPrice, units);
        return $"{company.UnitPrice:C0}/share | costs {company.UnitPrice * units:C0} | " +
               $"price {company.UnitPrice:C0} -> {projectedPrice:C0}";
    }

    /// <summary>
    /// Thin wrapper so RenderHeader reads the same as the other helpers; it passes the state
    /// through even when it is null.
    /// </summary>
    private bool TryGetTakeoverWarning(Company company, out string warningText)
    {
        return TakeoverWarningIcon.TryGetWarning(_state, company, out warningText);
    }

    /// <summary>
    /// Decides whether the local player may change this company's settings: the slider, floating,
    /// improving, capital and mergers.
    /// </summary>
    private bool CanHumanManage(Company company)
    {
        if (_state is null)
            return false;
        Player? humanPlayer = _state.Players.FirstOrDefault(player => _localPlayerId.HasValue
            ? player.Id == _localPlayerId.Value
            : player.IsHuman);
        // Management rights belong only to the president. A company with no president, or a panel
        // with no matching player, cannot be managed.
        return humanPlayer is not null && company.PresidentId == humanPlayer.Id;
    }

    /// <summary>
    /// True when the local player holds at least one unit in the company; it only feeds the Trade
    /// button's disabled check.
    /// </summary>
    private bool CanSellCompanyShare(Company company)
    {
        if (_state is null)
            return false;
        Player? localPlayer = _state.Players.FirstOrDefault(player => _localPlayerId.HasValue
            ? player.Id == _localPlayerId.Value
            : player.IsHuman);
        if (localPlayer is null)
            return false;
        return _state.EquityPositions.Any(position => position.OwnerId == localPlayer.Id &&
            position.CompanyId == company.Id &&
            position.Units > 0);
    }

    /// <summary>
    /// Writes one ownership line: each player holding units, then the public market, company
    /// treasury and unissued shares.
    /// </summary>
    private void RenderOwnership(VBoxContainer content, Company company)
    {
        if (_state is null)
            return;

        // The join keeps only positions whose owner is a player in the state. Holders are listed
        // by units, largest first, with ties broken by name.
        List<(EquityPosition Position, Player Player)> positions = _state.EquityPositions
            .Where(position => position.CompanyId == company.Id && position.Units > 0)
            .Join(
                _state.Players,
                position => position.OwnerId,
                player => player.Id,
                (position, player) => (Position: position, Player: player))
            .OrderByDescending(pair => pair.Position.Units)
            .ThenBy(pair => pair.Player.Name)
            .ToList();

        content.AddChild(CreateSectionLabel("Share Ownership"));
        List<string> ownershipLabels = positions.Select(pair =>
        {
            // Shares are guarded against division by zero. A company with no issued units shows 0%
            // for every holder.
            decimal percent = company.IssuedUnits == 0
                ? 0m
                : (decimal)pair.Position.Units / company.IssuedUnits;
            string presidentLabel = company.PresidentId == pair.Player.Id ? " president" : "";
            decimal value = pair.Position.Units * company.UnitPrice;
            // For example, 60 of 200 issued units at a price of 30 reads as 60 (30 %, 1,800), with
            // president added for the company's president.
            return $"{pair.Player.Name}: {pair.Position.Units} ({percent:P0}, {value:C0}){presidentLabel}";
        }).ToList();
        // Public market units get a line even when they are zero, unlike treasury and unissued
        // shares.
        int publicMarketUnits = _state.GetPublicMarketUnits(company);
        decimal publicPercent = company.IssuedUnits == 0
            ? 0m
            : (decimal)publicMarketUnits / company.IssuedUnits;
        ownershipLabels.Add($"Public market: {publicMarketUnits} ({publicPercent:P0}, " +
            $"{publicMarketUnits * company.UnitPrice:C0})");
        if (company.TreasuryUnits > 0)
        {
            decimal treasuryPercent = company.IssuedUnits == 0
                ? 0m
                : (decimal)company.TreasuryUnits / company.IssuedUnits;
            // Treasury shares are shown as a percentage of issued units, so they appear to be
            // counted within the issued total.
            ownershipLabels.Add($"Company treasury: {company.TreasuryUnits} ({treasuryPercent:P0}, " +
                $"{company.TreasuryUnits * company.UnitPrice:C0}) held by company");
        }
        // Unissued units are the authorised units not yet issued, floored at 0, as in the capital
        // controls.
        int unissuedUnits = Math.Max(0, company.AuthorisedUnits - company.IssuedUnits);
        if (unissuedUnits > 0)
            ownershipLabels.Add($"Unissued: {unissuedUnits}");
        // All holdings share one wrapping label, separated by three spaces.
        content.AddChild(CreateLabel(string.Join("   ", ownershipLabels)));
    }

    /// <summary>
    /// Summarises track, routes, services, admin cost, fleet and lifetime revenue, then adds the
    /// freight and cargo panels and the fleet and route lines.
    /// </summary>
    private void RenderNetworkAndOperations(VBoxContainer content, Company company)
    {
        if (_state is null)
            return;
        // Track is counted in three separate passes: owned, being built and queued.
        int ownedTrackEdges = _state.World.Edges.Count(edge => edge.OwnerCompanyId == company.Id);
        int buildingTrackEdges = _state.World.Edges.Count(edge => edge.BuildingCompanyId == company.Id);
        int queuedTrackEdges = _state.World.Edges.Count(edge => edge.QueuedCompanyId == company.Id);
        List<TrainRoute> ownedRoutes = _state.TrainRoutes
            .Where(route => route.CompanyId == company.Id)
            .OrderBy(route => route.Name)
            .ToList();
        List<TrainService> services = _state.TrainServices
            .Where(service => service.CompanyId == company.Id)
            .OrderBy(service => service.Name)
            .ToList();
        List<CompanyTrain> trains = _state.CompanyTrains
            .Where(train => train.CompanyId == company.Id)
            .ToList();
        // A service counts as active when it is either enabled or running.
        int activeServices = services.Count(service => service.IsEnabled || service.IsRunning);
        decimal lifetimeRevenue = company.LifetimeGrossOperatingRevenue;
        // Capacity is summed across the whole fleet, for example two trains of 40 passengers each
        // give 80 pax.
        string fleetSummary = trains.Count == 0
            ? "No trains"
            : $"{trains.Sum(train => train.TotalPassengerCapacity)} pax / {trains.Sum(train => train.TotalCargoCapacity)} cargo";

        content.AddChild(CreateSectionLabel("Network and Operations"));
        content.AddChild(CreateLabel(
            $"Track {ownedTrackEdges} owned, {buildingTrackEdges} building, {queuedTrackEdges} queued | " +
            $"Routes {ownedRoutes.Count} | Services {activeServices}/{company.Operations} active ({services.Count} assigned) | " +
            $"Admin {_state.CalculateCompanyAdministrationCost(company):C0}/year | " +
            $"Fleet {trains.Count} ({fleetSummary}) | Lifetime revenue {lifetimeRevenue:C0}"));

        // The freight and cargo panels come between the summary line and the fleet list, in this
        // order.
        RenderHeadquartersFreight(content, company);
        RenderWarehouseFreight(content, company);
        RenderCargoPortfolio(content, company);

        if (trains.Count > 0)
        {
            // Trains are grouped by type name and then status, so trains of the same type sit
            // together.
            string fleet = string.Join("   ", trains
                .OrderBy(train => GetTrainTypeName(train.TrainTypeId))
                .ThenBy(train => train.Status)
                .Select(train =>
                    $"{GetTrainTypeName(train.TrainTypeId)} {train.Status}, {train.RunState}, " +
                    $"{(train.IsStoppedByTraffic ? "waiting for a clear track" : $"{TrainStateMachine.GetEffectiveSpeedKph(_state, train):0} kph")}, " +
                    $"{TrainStateMachine.GetMaintenanceCostPerYear(_state, train):C0}/yr"));
            content.AddChild(CreateLabel(fleet));
        }

        if (ownedRoutes.Count > 0)
        {
            // Each route shows its stop count and whether it is running.
            string routes = string.Join(", ", ownedRoutes.Select(route =>
                $"{route.Name} ({route.Stops.Count} stops, {(route.IsRunning ? "running" : "idle")})"));
            content.AddChild(CreateLabel(routes));
        }
    }

    /// <summary>
    /// Shows the headquarters storage slots. Unlike warehouses, this panel is shown for every
    /// company, even one with nothing stored.
    /// </summary>
    private void RenderHeadquartersFreight(VBoxContainer content, Company company)
    {
        if (_state is null)
            return;

        content.AddChild(CreateSectionLabel("HQ Cargo Storage"));
        PanelContainer panel = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(
            new Color("#111719"),
            new Color("#344148"),
            6,
            1));
        panel.TooltipText =
            "HEADQUARTERS STORAGE\n" +
            "Stores cargo unloaded by trains and received from the Auction House.\n" +
            "Freight reserved for auction cannot be loaded.";
        content.AddChild(panel);

        MarginContainer margin = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        panel.AddChild(margin);

        GridContainer freightSlots = new()
        {
            Columns = 5,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        freightSlots.AddThemeConstantOverride("h_separation", 12);
        margin.AddChild(freightSlots);

        // Only resource types that warehouses can store get a slot. The HQ slot shows a capacity
        // of 20 for each of them.
        foreach (ResourceType resource in Enum.GetValues<ResourceType>().Where(Warehouse.CanStore))
        {
            // Stored and auction-reserved amounts both come from the auction house service, per
            // resource.
            int stored = AuctionHouseService.GetHeadquartersFreight(_state, company.Id, resource);
            int reserved = AuctionHouseService.GetHeadquartersFreightReservedForAuction(
                _state,
                company.Id,
                resource);
            AddFreightStorageSlot(
                freightSlots,
                resource,
                stored,
                20m,
                reserved);
        }
    }

    /// <summary>
    /// Shows one panel per warehouse the company owns, sorted by name ignoring case, each with a
    /// slot for every storable resource. Nothing is added when the company has no warehouses.
    /// </summary>
    private void RenderWarehouseFreight(VBoxContainer content, Company company)
    {
        if (_state is null)
            return;

        List<Warehouse> warehouses = _state.Warehouses
            .Where(warehouse => warehouse.CompanyId == company.Id)
            .OrderBy(warehouse => warehouse.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (warehouses.Count == 0)
            return;

        Label inventoryHeading = CreateSectionLabel("Warehouse Inventory");
        inventoryHeading.Name = "WarehouseInventoryHeading";
        content.AddChild(inventoryHeading);
        foreach (Warehouse warehouse in warehouses)
        {
            PanelContainer panel = new()
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(
                new Color("#111719"),
                new Color("#344148"),
                6,
                1));
            panel.TooltipText =
                "WAREHOUSE INVENTORY\n" +
                "Stored freight can be loaded by company trains.\n" +
                "Freight reserved for auction cannot be loaded.";
            content.AddChild(panel);

            MarginContainer margin = new()
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            margin.AddThemeConstantOverride("margin_left", 10);
            margin.AddThemeConstantOverride("margin_top", 8);
            margin.AddThemeConstantOverride("margin_right", 10);
            margin.AddThemeConstantOverride("margin_bottom", 8);
            panel.AddChild(margin);

            VBoxContainer group = new()
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            group.AddThemeConstantOverride("separation", 6);
            margin.AddChild(group);
            // The heading shows name, level, capacity per cargo and yearly maintenance.
            Label groupTitle = CreateLabel(
                $"{warehouse.Name} | Level {warehouse.Level} | {warehouse.CapacityPerCargo:0} per cargo | {warehouse.MaintenancePerYear:C0}/year");
            groupTitle.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            group.AddChild(groupTitle);

            GridContainer freightSlots = new()
            {
                Columns = 5,
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            freightSlots.AddThemeConstantOverride("h_separation", 12);
            group.AddChild(freightSlots);
            foreach (ResourceType resource in Enum.GetValues<ResourceType>().Where(Warehouse.CanStore))
            {
                AddFreightStorageSlot(
                    freightSlots,
                    resource,
                    warehouse.GetStock(resource),
                    warehouse.CapacityPerCargo,
                    warehouse.GetReservedForAuction(resource));
            }
        }
    }

    /// <summary>
    /// Adds one slot to a freight grid: the resource name, stored over capacity, and a reserved
    /// count when there is one.
    /// </summary>
    private static void AddFreightStorageSlot(
        GridContainer freightSlots,
        ResourceType resource,
        decimal stored,
        decimal capacity,
        int reserved)
    {
        VBoxContainer slot = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(112, 48)
        };
        slot.AddThemeConstantOverride("separation", 1);
        freightSlots.AddChild(slot);
        // Products are labelled Product; other resources show their raw enum name.
        slot.AddChild(CreateSmallLabel(resource == ResourceType.Products ? "Product" : resource.ToString()));
        // Both numbers are formatted without decimals, for example 12/20.
        Label inventory = CreateLabel($"{stored:0}/{capacity:0}");
        inventory.AddThemeColorOverride("font_color", stored > 0 ? GameTheme.Text : GameTheme.MutedText);
        slot.AddChild(inventory);
        // The empty label keeps every slot the same height whether or not anything is reserved.
        slot.AddChild(CreateSmallLabel(reserved > 0 ? $"{reserved} reserved" : ""));
    }

    /// <summary>
    /// Finds the headquarters city name by id. Without state, without a headquarters or with an
    /// unknown city, it returns a dash.
    /// </summary>
    private string GetHeadquartersName(Company company)
    {
        if (_state is null || company.HeadquartersCityId is not { } headquartersId)
            return "-";

        return _state.World.Cities.FirstOrDefault(city => city.Id == headquartersId)?.Name ?? "-";
    }

    /// <summary>
    /// Finds the president's name by id, with a dash for no state, no president or an unknown
    /// player.
    /// </summary>
    private string GetPresidentName(Company company)
    {
        if (_state is null || company.PresidentId is not { } presidentId)
            return "-";

        return _state.Players.FirstOrDefault(player => player.Id == presidentId)?.Name ?? "-";
    }

    /// <summary>
    /// Returns the train type's display name, or the raw id when the type or the state is missing.
    /// </summary>
    private string GetTrainTypeName(string trainTypeId)
    {
        if (_state is null)
            return trainTypeId;

        return _state.TrainTypes.TryGetValue(trainTypeId, out TrainType? trainType)
            ? trainType.Name
            : trainTypeId;
    }

    /// <summary>
    /// Adds a small caption over a value and returns the value label, so callers can update it
    /// later.
    /// </summary>
    private static Label AddMetric(GridContainer metrics, string label, string value)
    {
        VBoxContainer box = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(120, 42)
        };
        box.AddChild(CreateSmallLabel(label));
        Label valueLabel = CreateLabel(value);
        box.AddChild(valueLabel);
        metrics.AddChild(box);
        return valueLabel;
    }

    /// <summary>
    /// A fixed 18 by 18 colour square, centred vertically in the header row.
    /// </summary>
    private static Control CreateColorSwatch(string colorText)
    {
        return new ColorRect
        {
            CustomMinimumSize = new Vector2(18, 18),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            Color = GetCompanyColor(colorText)
        };
    }

    private static Color GetCompanyColor(string color)
    {
        return GameTheme.CompanyColor(color);
    }

    /// <summary>
    /// Here the labels only act as the secondary sort key for modifiers; the text shown on screen
    /// comes from GameLocalization.
    /// </summary>
    private static string FormatModifierKind(LegacyModifierKind kind)
    {
        return kind switch
        {
            LegacyModifierKind.PassengerRevenue => "Passenger revenue",
            LegacyModifierKind.CargoRevenue => "All freight revenue",
            LegacyModifierKind.GoodsRevenue => "Goods revenue",
            LegacyModifierKind.CoalRevenue => "Coal revenue",
            LegacyModifierKind.OilRevenue => "Oil revenue",
            LegacyModifierKind.SteelRevenue => "Steel revenue",
            LegacyModifierKind.TrainSpeed => "Train speed",
            LegacyModifierKind.TrainMaintenance => "Train maintenance",
            LegacyModifierKind.AdministrationCost => "Admin cost",
            LegacyModifierKind.WarehouseMaintenance => "Warehouse maintenance",
            LegacyModifierKind.WarehouseCapacity => "Warehouse capacity",
            LegacyModifierKind.TrackBuildCost => "Track cost",
            LegacyModifierKind.ContractReward => "Contract rewards",
            LegacyModifierKind.TrackBuildSpeed => "Track construction speed",
            LegacyModifierKind.CrossingBuildCost => "Bridge and tunnel cost",
            LegacyModifierKind.LoadingSpeed => "Loading speed",
            LegacyModifierKind.FreightCapacity => "Freight capacity",
            LegacyModifierKind.PassengerCapacity => "Passenger capacity",
            LegacyModifierKind.HeadquartersPassengerDemand => "HQ passenger demand",
            LegacyModifierKind.OperationsUpgradeCost => "Operations upgrade cost",
            LegacyModifierKind.TrainPurchaseCost => "Train purchase cost",
            LegacyModifierKind.DividendPriceImpact => "Earnings valuation prestige",
            LegacyModifierKind.OperatingCost => "Operating costs",
            _ => kind.ToString()
        };
    }

    /// <summary>
    /// Title, section and small labels differ only in font size and colour; all are built on
    /// CreateLabel.
    /// </summary>
    private static Label CreateTitleLabel(string text)
    {
        Label label = CreateLabel(text);
        label.AddThemeFontSizeOverride("font_size", 18);
        label.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        return label;
    }

    private static Label CreateSectionLabel(string text)
    {
        Label label = CreateLabel(text);
        label.AddThemeFontSizeOverride("font_size", 14);
        label.AddThemeColorOverride("font_color", GameTheme.Brass);
        return label;
    }

    private static Label CreateSmallLabel(string text)
    {
        Label label = CreateLabel(text);
        label.AddThemeFontSizeOverride("font_size", 11);
        label.AddThemeColorOverride("font_color", GameTheme.MutedText);
        return label;
    }

    /// <summary>
    /// StructuredTooltipButton is used where a multi-line tooltip is set; IsUserInteracting treats
    /// hovering one as interaction.
    /// </summary>
    private static Button CreateActionButton(
        string text,
        bool useStructuredTooltip = false)
    {
        Button button = useStructuredTooltip
            ? new StructuredTooltipButton()
            : new Button();
        // The text passes through DomainText here, so callers hand in either plain text or text
        // that is already localised.
        button.Text = GameLocalization.DomainText(text);
        button.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        button.CustomMinimumSize = new Vector2(112, 34);
        GameTheme.ApplyButton(button, false);
        return button;
    }

    /// <summary>
    /// Every label in the panel wraps by word, expands horizontally and routes its text through
    /// DomainText.
    /// </summary>
    private static Label CreateLabel(string text)
    {
        Label label = new()
        {
            Text = GameLocalization.DomainText(text),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(label);
        return label;
    }

    /// <summary>
    /// The three panel styles differ only in fill, border colour and corner radius.
    /// </summary>
    private static StyleBoxFlat CreatePanelStyle()
    {
        return GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, 8, 1);
    }

    private static StyleBoxFlat CreateActionPanelStyle()
    {
        return GameTheme.Panel(GameTheme.Surface, new Color("#5A4A24"), 6, 1);
    }

    private static StyleBoxFlat CreateLegacyPanelStyle()
    {
        return GameTheme.Panel(new Color("#151A17"), new Color("#6B5523"), 6, 1);
    }

    private static void ClearChildren(Node node)
    {
        // Children are freed at the end of the frame, not at once, so handlers running now can
        // still touch them.
        foreach (Node child in node.GetChildren())
            child.QueueFree();
    }

    /// <summary>
    /// The check recurses over the whole subtree and stops at the first control that signals
    /// interaction.
    /// </summary>
    private static bool IsUserInteracting(Node node)
    {
        if (Input.IsMouseButtonPressed(MouseButton.Left))
            return true;
        // Any visible control with a tooltip that does not ignore the mouse counts as hovered when
        // the mouse lies within its local rectangle.
        if (node is Control control
            && control.IsVisibleInTree()
            && control.MouseFilter != MouseFilterEnum.Ignore
            && !string.IsNullOrWhiteSpace(control.TooltipText)
            && new Rect2(Vector2.Zero, control.Size).HasPoint(control.GetLocalMousePosition()))
        {
            return true;
        }
        // These custom controls count as hovered even without tooltip text, because their tooltips
        // may be built elsewhere.
        if (node is TakeoverWarningIcon warning
            && warning.IsVisibleInTree()
            && new Rect2(Vector2.Zero, warning.Size).HasPoint(warning.GetLocalMousePosition()))
        {
            return true;
        }
        if (node is CompanyFinancialStatusBadge badge
            && badge.IsVisibleInTree()
            && new Rect2(Vector2.Zero, badge.Size).HasPoint(badge.GetLocalMousePosition()))
        {
            return true;
        }
        if (node is StructuredTooltipButton action
            && action.IsVisibleInTree()
            && new Rect2(Vector2.Zero, action.Size).HasPoint(action.GetLocalMousePosition()))
        {
            return true;
        }
        // An open OptionButton popup blocks rebuilds, so the list under the player's cursor is not
        // freed.
        if (node is OptionButton optionButton
            && optionButton.GetPopup().Visible)
        {
            return true;
        }
        // A LineEdit with keyboard focus blocks rebuilds so typing is not lost to a rebuild.
        if (node is LineEdit lineEdit
            && lineEdit.HasFocus())
        {
            return true;
        }
        // Children are walked depth first, and the first one that reports interaction ends the
        // search.
        foreach (Node child in node.GetChildren())
        {
            if (IsUserInteracting(child))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Connects a slider to the drag flag; both the dividend slider and each merger offer slider
    /// use it.
    /// </summary>
    private void TrackSliderDrag(Slider slider)
    {
        slider.DragStarted += () => _sliderDragActive = true;
        // After a drag ends, any refresh that was deferred during the drag is applied at once
        // instead of waiting for the next frame.
        slider.DragEnded += (bool _) =>
        {
            _sliderDragActive = false;
            TryApplyPendingRefresh();
        };
    }
}
