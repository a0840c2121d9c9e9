/*
 * Shows one player's mail in three views: railway requests for the companies that player presides
 * over, factory investment notices, and a personal bank account with yearly dividend statements.
 * Rebind takes the current game state and player, compares it against remembered counters to find
 * new requests, dividend statements and proposal notices, redraws, and only then raises the
 * matching arrival events. Every redraw goes through RefreshView, which rebuilds the list at once
 * unless the left mouse button is held; in that case _Process finishes the rebuild on the first
 * frame after release. Buttons on request cards do not alter game state themselves: they raise
 * CommandRequested with a command object and redraw.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Requests;
using Godot;

namespace ValteBex.UI;

public partial class FactoryMailPanel : PanelContainer
{
    private readonly Label _title;
    private readonly Label _unreadCount;
    private readonly Button _requestsTab;
    private readonly Button _noticesTab;
    private readonly Button _bankTab;
    /// <summary>
    /// When true the bank view wins over _showRequests, so the requests/notices choice is kept
    /// underneath and comes back only through SetTab.
    /// </summary>
    private bool _showBank;
    /// <summary>
    /// Number of distinct dividend statement years seen for the tracked player at the last Rebind;
    /// a higher count next time means new statements arrived.
    /// </summary>
    private int _lastDividendCount;
    /// <summary>
    /// Statements that arrived since the bank tab was last opened; added to UnreadCount and shown
    /// in brackets on the bank tab caption.
    /// </summary>
    private int _unreadDividends;
    private readonly CheckBox _showRead;
    private readonly VBoxContainer _list;
    private GameState? _state;
    private Guid? _playerId;
    /// <summary>
    /// Player whose arrival counters are held; a different player in Rebind counts as a fresh
    /// start, so no arrival events fire for that call.
    /// </summary>
    private Guid? _trackedArrivalPlayerId;
    /// <summary>
    /// Highest request ArrivalSequence already reported; any request above it counts as newly
    /// arrived.
    /// </summary>
    private long _lastRequestArrivalSequence;
    /// <summary>
    /// Ids of every pending notice already seen for the tracked player, so each proposal raises
    /// ProspectusArrived at most once.
    /// </summary>
    private readonly HashSet<Guid> _knownNoticeIds = [];
    private bool _showRequests = true;
    /// <summary>
    /// Stays false until the first Rebind with a player, so whatever is already in the state at
    /// that first load is not reported as arrivals.
    /// </summary>
    private bool _hasBound;
    /// <summary>
    /// Set when a rebuild was put off because the mouse was held; _Process clears it by rebuilding.
    /// </summary>
    private bool _refreshPending;

    public event Action<Guid>? NoticeOpened;
    public event Action<ICommand>? CommandRequested;
    public event Action? RequestArrived;
    public event Action? DividendArrived;
    public event Action<FactoryInvestmentNotice>? ProspectusArrived;
    public event Action<string>? LinkActivated;
    public int UnreadCount { get; private set; }

    public Control TutorialNoticesControl => _noticesTab;

    /// <summary>
    /// The widget tree is built once here; afterwards only the children of _list are thrown away
    /// and rebuilt, while header, tabs and checkbox are just restyled or re-captioned.
    /// </summary>
    public FactoryMailPanel()
    {
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        AddChild(margin);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 9);
        margin.AddChild(root);

        var titleMargin = new MarginContainer();
        titleMargin.AddThemeConstantOverride("margin_left", 38);
        titleMargin.AddThemeConstantOverride("margin_right", 38);
        root.AddChild(titleMargin);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 8);
        titleMargin.AddChild(header);
        _title = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        GameTheme.ApplyLabel(_title, false, 13);
        _title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        header.AddChild(_title);
        _unreadCount = new Label { VerticalAlignment = VerticalAlignment.Center };
        GameTheme.ApplyBodyFont(_unreadCount, 12, true);
        _unreadCount.AddThemeColorOverride("font_color", GameTheme.Brass);
        header.AddChild(_unreadCount);

        var tabMargin = new MarginContainer();
        tabMargin.AddThemeConstantOverride("margin_left", 38);
        tabMargin.AddThemeConstantOverride("margin_right", 38);
        root.AddChild(tabMargin);

        var tabs = new HBoxContainer();
        tabs.AddThemeConstantOverride("separation", 6);
        tabMargin.AddChild(tabs);
        _requestsTab = CreateButton(GameLocalization.Text("MAIL_REQUESTS_TAB"), () => SetTab(true), selected: true);
        _noticesTab = CreateButton(GameLocalization.Text("MAIL_NOTICES_TAB"), () => SetTab(false), selected: false);
        tabs.AddChild(_requestsTab);
        tabs.AddChild(_noticesTab);

        // Opening the bank tab clears the unread dividend counter, so the badge and its share of
        // UnreadCount go away on this redraw.
        _bankTab = CreateButton(GameLocalization.Text("Bank account"), () =>
        {
            _showBank = true;
            _unreadDividends = 0;
            RefreshView();
        }, selected: false);
        tabs.AddChild(_bankTab);

        // The checkbox only filters the notices view; RefreshContents hides it on the other two
        // tabs.
        _showRead = new CheckBox { ButtonPressed = false };
        _showRead.ApplyBodyFont(13, false);
        _showRead.Toggled += _ => RefreshView();
        root.AddChild(_showRead);

        var separator = new HSeparator();
        separator.AddThemeColorOverride("separator", GameTheme.Border);
        root.AddChild(separator);

        // Horizontal scrolling is off so that word-wrapping labels wrap at the panel width instead
        // of widening the list.
        var scroll = new ScrollContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        root.AddChild(scroll);
        _list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_list);
        // Fills the captions that depend on the language; the bank tab caption is rewritten in
        // RefreshContents because it carries the unread count.
        RefreshText();
    }

    /// <summary>
    /// Works on a before/after comparison: each counter is read from the new state, compared with
    /// the stored one, and stored again. Example: same player, already bound, 2 statement years
    /// before and 3 now gives queuedDividendArrival true and adds 1 to _unreadDividends.
    /// </summary>
    public void Rebind(GameState state, Guid? playerId)
    {
        Show();
        _state = state;
        _playerId = playerId;
        // With no player the stored sequence is reused, so queuedArrival cannot become true; a
        // player with no requests yields 0.
        var maxRequestArrival = playerId is null
            ? _lastRequestArrivalSequence
            : GetPlayerRequests().Select(item => item.ArrivalSequence).DefaultIfEmpty(0).Max();
        // Also true when both the old and the new player are null.
        var sameBank = _trackedArrivalPlayerId == playerId;
        // Counts distinct statement years, not payments, so several payments in one year make one
        // statement and one unread mark.
        var dividendStatementCount = state.PersonalDividendPayments
            .Where(payment => playerId is { } current && payment.PlayerId == current)
            .Select(DividendStatementYear)
            .Distinct()
            .Count();
        var queuedDividendArrival = _hasBound && sameBank && dividendStatementCount > _lastDividendCount;
        // A drop in the count, as after loading another state, or a player change discards the
        // unread badge instead of letting it go stale.
        if (!sameBank || dividendStatementCount < _lastDividendCount) _unreadDividends = 0;
        if (queuedDividendArrival) _unreadDividends += dividendStatementCount - _lastDividendCount;
        _lastDividendCount = dividendStatementCount;
        var queuedArrival = _hasBound && sameBank && maxRequestArrival > _lastRequestArrivalSequence;
        // Collected before _knownNoticeIds is updated below; only proposals unseen so far count,
        // but all pending ids are remembered afterwards.
        var queuedNoticeArrivals = _hasBound && sameBank
            ? state.FactoryInvestments.PendingNotices
                .Where(notice => notice.Kind == FactoryInvestmentNoticeKind.Proposal
                    && !_knownNoticeIds.Contains(notice.Id))
                .ToList()
            : [];
        // Without a player the tracking state is left untouched, so a later Rebind for the same
        // player still compares against the old values.
        if (playerId is not null)
        {
            // A lower maximum resets the marker downward: stored 12, now 5 gives 5, so a later
            // request with sequence 6 is still reported; otherwise the higher value is kept.
            _lastRequestArrivalSequence = maxRequestArrival < _lastRequestArrivalSequence
                ? maxRequestArrival
                : Math.Max(_lastRequestArrivalSequence, maxRequestArrival);
            _trackedArrivalPlayerId = playerId;
            _hasBound = true;
            // A new player's known set starts empty and then takes every pending notice id,
            // whatever its kind, as already seen.
            if (!sameBank) _knownNoticeIds.Clear();
            _knownNoticeIds.UnionWith(state.FactoryInvestments.PendingNotices.Select(notice => notice.Id));
        }
        // The view is redrawn before the events fire so handlers read the new UnreadCount.
        RefreshView();
        if (queuedArrival) RequestArrived?.Invoke();
        if (queuedDividendArrival) DividendArrived?.Invoke();
        // One event per new proposal, in the order the state lists them.
        foreach (var notice in queuedNoticeArrivals) ProspectusArrived?.Invoke(notice);
    }

    public void ShowNotices() => SetTab(false);

    /// <summary>
    /// Captions update at once; the list rebuild waits while the left button is held, because
    /// rebuilding frees the list's controls, including one that may be mid-press.
    /// </summary>
    public void RefreshView()
    {
        RefreshText();
        if (Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _refreshPending = true;
            return;
        }

        RefreshContents();
    }

    /// <summary>
    /// Runs every frame but only acts when a rebuild is pending and the button has been released.
    /// </summary>
    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!_refreshPending || Input.IsMouseButtonPressed(MouseButton.Left)) return;
        RefreshContents();
    }

    /// <summary>
    /// Each child is removed from _list before QueueFree so that the freshly added controls are
    /// laid out without the old ones, which stay alive until the end of the frame.
    /// </summary>
    private void RefreshContents()
    {
        _refreshPending = false;
        foreach (var child in _list.GetChildren(false))
        {
            _list.RemoveChild(child);
            child.QueueFree();
        }

        // With no state the list stays empty and the counters, captions and tab styles keep their
        // previous values.
        if (_state is null) return;
        // Without a player there are no read notices to look up.
        var readIds = _playerId is { } playerId
            ? _state.Players.FirstOrDefault(player => player.Id == playerId)?.ReadFactoryInvestmentNoticeIds
              ?? []
            : [];
        var notices = _state.FactoryInvestments.PendingNotices.ToList();
        var requests = GetPlayerRequests().ToList();
        // Unread total is notices not in the player's read list, plus requests waiting on the
        // player (Accepted ones are not counted), plus unread dividend statements. Example: 2
        // unread notices, one Offered and one Accepted request, 1 new statement gives 4.
        UnreadCount = notices.Count(notice => !readIds.Contains(notice.Id)) +
            requests.Count(item =>
                item.Status is RailwayRequestStatus.Offered or RailwayRequestStatus.RewardReady or
                RailwayRequestStatus.Expired or RailwayRequestStatus.Withdrawn or
                RailwayRequestStatus.CampaignBonusReady);
        UnreadCount += _unreadDividends;
        _bankTab.Text = GameLocalization.Text("Bank account") + (_unreadDividends > 0 ? $" ({_unreadDividends})" : "");
        _unreadCount.Text = UnreadCount == 0 ? GameLocalization.Text("MAIL_NONE_UNREAD") : GameLocalization.Format("MAIL_UNREAD_COUNT", UnreadCount);
        // The read filter applies only to notices, so the checkbox shows only on that tab.
        _showRead.Visible = !_showBank && !_showRequests;
        GameTheme.ApplyButton(_requestsTab, !_showBank && _showRequests);
        GameTheme.ApplyButton(_noticesTab, !_showBank && !_showRequests);
        GameTheme.ApplyButton(_bankTab, _showBank);
        _bankTab.ApplyButtonPadding(16, 6);

        // Bank first, then requests, then notices; the same precedence as the tab highlighting
        // above.
        if (_showBank)
        {
            RefreshBank();
        }
        else if (_showRequests)
        {
            RefreshRequests(requests);
        }
        else
        {
            RefreshNotices(notices, readIds);
        }
    }

    /// <summary>
    /// A missing player shows a cash balance of 0; the total sums every payment for the player,
    /// then one panel per statement year is listed, newest first.
    /// </summary>
    private void RefreshBank()
    {
        var player = _state!.Players.FirstOrDefault(item => item.Id == _playerId);
        AddText(_list, GameLocalization.Text("Personal bank account"), 18, GameTheme.BrassBright, true);
        AddText(_list, $"{GameLocalization.Text("Cash balance")}: {player?.Cash ?? 0m:C2}", 16, GameTheme.Text, true);
        var payments = _state.PersonalDividendPayments
            .Where(payment => _playerId is { } playerId && payment.PlayerId == playerId)
            .ToList();
        AddText(_list, $"{GameLocalization.Text("Dividends received")}: {payments.Sum(payment => payment.Amount):C2}", 14, GameTheme.BrassBright);
        if (payments.Count == 0)
        {
            AddEmpty("No dividend payments yet. Dividend statements are issued each January.");
            return;
        }
        // Group by in-game year using StartingYear for the base.
        var byYear = payments
            .GroupBy(DividendStatementYear)
            .OrderByDescending(group => group.Key);
        // At most 100 year panels are built; the note below appears only when there are more.
        foreach (var group in byYear.Take(100))
        {
            var panel = new PanelContainer();
            var style = GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, 5, 1);
            style.ContentMarginLeft = style.ContentMarginRight = 12;
            style.ContentMarginTop = style.ContentMarginBottom = 10;
            panel.AddThemeStyleboxOverride("panel", style);
            var body = new VBoxContainer();
            panel.AddChild(body);
            AddText(body, $"{GameLocalization.Text("Dividends received")}: +{group.Sum(payment => payment.Amount):C2}", 16, GameTheme.BrassBright, true);
            foreach (var item in group.OrderBy(payment => payment.SiteName))
                AddText(body, $"{GameLocalization.DomainText(item.SiteName)}  +{item.Amount:C2}", 14, GameTheme.Text);
            // Each statement is dated January of its year.
            AddText(body, $"{GameLocalization.MonthName(1)} {group.Key}", 12, GameTheme.MutedText);
            _list.AddChild(panel);
        }
        if (payments.Select(DividendStatementYear).Distinct().Count() > 100)
            AddText(_list, "Showing the latest 100 statements.", 12, GameTheme.MutedText);
    }

    /// <summary>
    /// Each full 60 elapsed seconds adds one year to StartingYear. Example: StartingYear 1850 and
    /// ElapsedSeconds 185 gives floor(3.08) = 3, so 1853; negative elapsed time clamps to the
    /// starting year, and a null state uses 0 as base.
    /// </summary>
    private int DividendStatementYear(PersonalDividendPayment payment)
        => (_state?.StartingYear ?? 0) + Math.Max(0, (int)Math.Floor(payment.ElapsedSeconds / 60d));

    /// <summary>
    /// Finished requests are dropped; the rest sort by RequestOrder rank and then by deadline,
    /// falling back to the offer expiry when there is no deadline.
    /// </summary>
    private void RefreshRequests(List<RailwayRequest> requests)
    {
        var visibleRequests = requests
            .Where(item => !item.IsFinished)
            .OrderBy(item => RequestOrder(item.Status))
            .ThenBy(item => item.DeadlineMonth ?? item.OfferExpiresAtMonth)
            .ToList();
        // The empty message says whether requests are merely absent or not yet unlocked for any
        // company this player runs.
        if (visibleRequests.Count == 0)
        {
            AddEmpty(GameLocalization.Text(RequestsAreUnlockedForPlayer() ? "REQUESTS_EMPTY" : "REQUESTS_EMPTY_LOCKED"));
            return;
        }
        // GroupBy keeps first-appearance order, so headings follow the rank order; Expired and
        // Withdrawn share rank 3, so whichever has the earlier date comes first.
        foreach (var group in visibleRequests.GroupBy(item => item.Status))
        {
            // A status without its own caption is headed with the Offered caption.
            var heading = new Label
            {
                Text = group.Key switch
                {
                    RailwayRequestStatus.Offered => GameLocalization.Text("REQUEST_STATUS_OFFERED"),
                    RailwayRequestStatus.Accepted => GameLocalization.Text("REQUEST_STATUS_ACCEPTED"),
                    RailwayRequestStatus.RewardReady => GameLocalization.Text("REQUEST_STATUS_REWARD"),
                    RailwayRequestStatus.CampaignBonusReady => GameLocalization.Text("REQUEST_STATUS_CAMPAIGN_BONUS"),
                    RailwayRequestStatus.Expired => GameLocalization.Text("REQUEST_STATUS_EXPIRED"),
                    RailwayRequestStatus.Withdrawn => GameLocalization.Text("REQUEST_STATUS_WITHDRAWN"),
                    _ => GameLocalization.Text("REQUEST_STATUS_OFFERED")
                }
            };
            GameTheme.ApplyLabel(heading, fontSize: 11);
            heading.AddThemeColorOverride("font_color", GameTheme.Brass);
            _list.AddChild(heading);
            foreach (var request in group) _list.AddChild(CreateRequestCard(request));
        }
    }

    /// <summary>
    /// True only when the player presides over at least one company whose id is in the unlocked
    /// set.
    /// </summary>
    private bool RequestsAreUnlockedForPlayer()
    {
        if (_state is null || _playerId is not { } playerId) return false;
        return _state.Companies.Any(company => company.PresidentId == playerId && _state.Requests.UnlockedCompanyIds.Contains(company.Id));
    }

    /// <summary>
    /// Builds the card top to bottom: campaign header, sender row with marker, title, linked
    /// description, kind-specific instructions, grant line, timing, train and the buttons fitting
    /// the status.
    /// </summary>
    private Control CreateRequestCard(RailwayRequest request)
    {
        var card = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        card.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceRaised, GameTheme.Border, 5, 1));
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddThemeConstantOverride("margin_bottom", 9);
        card.AddChild(margin);
        var body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 5);
        margin.AddChild(body);
        if (request.IsCampaign)
        {
            AddText(body, GameLocalization.RequestCampaignTitle(request).ToUpperInvariant(), 12, GameTheme.BrassBright, true);
            AddText(body,
                $"{GameLocalization.Format("REQUEST_STEP_OF", request.CampaignStep, request.CampaignTotalSteps)}   {FormatCampaignProgress(request)}",
                10, GameTheme.Brass, true);
        }
        var senderRow = new HBoxContainer();
        senderRow.AddThemeConstantOverride("separation", 6);
        body.AddChild(senderRow);
        var senderLabel = AddText(senderRow, GameLocalization.RequestSender(request).ToUpperInvariant(),
            10, GameTheme.Brass, true);
        senderLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        if (request.OriginCityId is not null || request.DestinationCityId is not null)
            senderRow.AddChild(CreateMarkerButton(request));
        AddText(body, GameLocalization.RequestTitle(request), 14, GameTheme.Text, true);
        AddRequestText(body, request, GameLocalization.RequestDescription(request), 12, GameTheme.MutedText);
        if (request.Kind == RailwayRequestKind.SpecialFreight)
            AddText(body, GameLocalization.Format("REQUEST_SPECIAL_FREIGHT_INSTRUCTIONS", request.OriginName), 11, GameTheme.BrassBright, true);
        else if (request.Kind is RailwayRequestKind.VipExpress or
            RailwayRequestKind.ConnectLocations)
            AddText(body, GameLocalization.Format("REQUEST_SPECIAL_PASSENGER_INSTRUCTIONS", request.OriginName), 11, GameTheme.BrassBright, true);
        // The grant on acceptance is shown only while the offer stands; otherwise any unpaid grant
        // is shown as owed.
        if (request.GrantAmount > 0 && request.Status == RailwayRequestStatus.Offered)
        {
            AddText(
                body,
                GameLocalization.Format("REQUEST_GRANT_ACCEPTANCE", request.GrantAmount.ToString("C0")),
                11,
                GameTheme.BrassBright,
                true);
        }
        else if (request.GrantOutstanding > 0)
        {
            AddText(
                body,
                GameLocalization.Format("REQUEST_GRANT_REPAYMENT", request.GrantOutstanding.ToString("C0")),
                11,
                new Color("#E99A72"),
                true);
        }
        AddText(body, FormatTiming(request), 11, GameTheme.BrassBright, true);
        // Names the carrying train, or a fallback text when the id is no longer among the company
        // trains.
        if (request.OnboardTrainId is { } trainId)
            AddText(body, GameLocalization.Format("REQUEST_ABOARD", _state?.CompanyTrains.FirstOrDefault(item => item.Id == trainId)?.Name ?? GameLocalization.Text("REQUEST_TRAIN_FALLBACK")), 11, GameTheme.Text, true);
        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 6);
        body.AddChild(actions);
        // Cards exist only for requests returned by GetPlayerRequests, which needs a player, so
        // _playerId is set inside these handlers. CampaignBonusReady gets no buttons here.
        if (request.Status == RailwayRequestStatus.Offered)
        {
            actions.AddChild(CreateButton(GameLocalization.Text("REQUEST_ACTION_ACCEPT"),
                () => Send(new AcceptRailwayRequestCommand(_playerId!.Value, request.CompanyId, request.Id)), selected: true));
            actions.AddChild(CreateButton(GameLocalization.Text("REQUEST_ACTION_DECLINE"),
                () => Send(new DeclineRailwayRequestCommand(_playerId!.Value, request.CompanyId, request.Id)), selected: false));
        }
        else if (request.Status == RailwayRequestStatus.Accepted)
        {
            actions.AddChild(CreateButton(
                request.GrantOutstanding > 0
                    ? GameLocalization.Format("REQUEST_ACTION_REPAY_ABANDON", request.GrantOutstanding.ToString("C0"))
                    : GameLocalization.Text("REQUEST_ACTION_ABANDON"),
                () => Send(new AbandonRailwayRequestCommand(_playerId!.Value, request.CompanyId, request.Id)),
                selected: false));
        }
        else if (request.Status is RailwayRequestStatus.Expired or RailwayRequestStatus.Withdrawn)
        {
            actions.AddChild(CreateButton(
                request.GrantOutstanding > 0
                    ? GameLocalization.Format("REQUEST_ACTION_REPAY_DISMISS", request.GrantOutstanding.ToString("C0"))
                    : GameLocalization.Text("REQUEST_ACTION_DISMISS"),
                () => Send(new DismissRailwayRequestCommand(_playerId!.Value, request.CompanyId, request.Id)),
                selected: false));
        }
        else if (request.Status == RailwayRequestStatus.RewardReady)
        {
            for (var index = 0; index < request.RewardChoices.Count; index++)
            {
                // Copied per pass because a for-loop variable is shared by all lambdas; without
                // the copy every button would send the final value, RewardChoices.Count.
                var rewardIndex = index;
                actions.AddChild(CreateButton(GameLocalization.RequestReward(request.RewardChoices[index]),
                    () => Send(new ClaimRailwayRequestRewardCommand(_playerId!.Value, request.CompanyId, request.Id, rewardIndex)),
                    selected: true));
            }
        }
        return card;
    }

    /// <summary>
    /// Colour and tooltip name follow MarkerColour; the star is hollow and the button unselected
    /// only when the marker is Off, and each press sends a cycle command for the request.
    /// </summary>
    private Button CreateMarkerButton(RailwayRequest request)
    {
        var colour = request.MarkerColour switch
        {
            RailwayRequestMarkerColour.Red => new Color("#EF6351"),
            RailwayRequestMarkerColour.Blue => new Color("#54A7E8"),
            RailwayRequestMarkerColour.Gold => new Color("#F0C75E"),
            _ => GameTheme.MutedText
        };
        var colourName = request.MarkerColour switch
        {
            RailwayRequestMarkerColour.Red => GameLocalization.Text("REQUEST_MARKER_RED"),
            RailwayRequestMarkerColour.Blue => GameLocalization.Text("REQUEST_MARKER_BLUE"),
            RailwayRequestMarkerColour.Gold => GameLocalization.Text("REQUEST_MARKER_GOLD"),
            _ => GameLocalization.Text("REQUEST_MARKER_OFF")
        };
        var button = CreateButton(
            request.MarkerColour == RailwayRequestMarkerColour.Off ? "☆" : "★",
            () => Send(new CycleRailwayRequestMarkerCommand(_playerId!.Value, request.CompanyId, request.Id)),
            request.MarkerColour != RailwayRequestMarkerColour.Off);
        button.CustomMinimumSize = new Vector2(30, 26);
        button.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        button.TooltipText = GameLocalization.Format("REQUEST_MARKER_TOOLTIP", colourName);
        button.AddThemeColorOverride("font_color", colour);
        button.AddThemeColorOverride("font_hover_color", colour.Lightened(0.15f));
        return button;
    }

    /// <summary>
    /// Newest first by year, then month; read notices are dropped unless the checkbox is ticked.
    /// </summary>
    private void RefreshNotices(List<FactoryInvestmentNotice> notices, IReadOnlyCollection<Guid> readIds)
    {
        var displayed = notices
            .OrderByDescending(notice => notice.ReceivedYear)
            .ThenByDescending(notice => notice.ReceivedMonth)
            .Where(notice => _showRead.ButtonPressed || !readIds.Contains(notice.Id))
            .ToList();
        if (displayed.Count == 0)
        {
            // Distinguishes an empty mailbox from one whose notices are all read and hidden.
            AddEmpty(GameLocalization.Text(notices.Count == 0 ? "MAIL_EMPTY" : "MAIL_EMPTY_UNREAD"));
            return;
        }

        foreach (var notice in displayed)
            _list.AddChild(CreateNoticeLetter(notice, !readIds.Contains(notice.Id)));
    }

    /// <summary>
    /// A notice with no positive ReceivedYear is dated with the current year, or 0 without a state.
    /// Pressing only raises NoticeOpened; marking the notice read is not done here.
    /// </summary>
    private Control CreateNoticeLetter(FactoryInvestmentNotice notice, bool unread)
    {
        var year = notice.ReceivedYear > 0 ? notice.ReceivedYear : _state?.CurrentYear ?? 0;
        var button = new Button
        {
            Text = string.Empty,
            CustomMinimumSize = new Vector2(0, 68),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = GameLocalization.Text("MAIL_OPEN_TOOLTIP")
        };
        GameTheme.ApplyButton(button, unread);
        button.Pressed += () => NoticeOpened?.Invoke(notice.Id);

        // The inner containers ignore the mouse so clicks fall through to the button, and the
        // full-rect preset makes the text cover the button's area.
        var margin = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        margin.AddThemeConstantOverride("margin_left", 11);
        margin.AddThemeConstantOverride("margin_top", 7);
        margin.AddThemeConstantOverride("margin_right", 11);
        margin.AddThemeConstantOverride("margin_bottom", 7);
        button.AddChild(margin);
        var content = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        margin.AddChild(content);
        AddText(content, GameLocalization.Format("MAIL_DATE", GameLocalization.MonthName(notice.ReceivedMonth), year), 11, unread ? GameTheme.Brass : GameTheme.MutedText, unread);
        AddText(content, GameLocalization.DomainText(notice.Title), 14, unread ? GameTheme.Text : GameTheme.MutedText, unread);
        return button;
    }

    /// <summary>
    /// Requests of every company the player presides over; the result is a lazy query over the live
    /// request list, so callers evaluate it straight away.
    /// </summary>
    private IEnumerable<RailwayRequest> GetPlayerRequests()
    {
        if (_state is null || _playerId is not { } playerId) return [];
        var companyIds = _state.Companies.Where(company => company.PresidentId == playerId).Select(company => company.Id).ToHashSet();
        return _state.Requests.Items.Where(item => companyIds.Contains(item.CompanyId));
    }

    /// <summary>
    /// Any tab switch through here leaves the bank view.
    /// </summary>
    private void SetTab(bool requests)
    {
        _showBank = false;
        _showRequests = requests;
        RefreshView();
    }

    /// <summary>
    /// The command is handed to listeners and the list is redrawn at once from the current state.
    /// </summary>
    private void Send(ICommand command)
    {
        CommandRequested?.Invoke(command);
        RefreshView();
    }

    /// <summary>
    /// One symbol per step: filled for completed, ringed for the current step, hollow for the rest.
    /// Example: 4 steps, 1 completed, current 2 gives "● ◉ ○ ○"; a completed step stays filled even
    /// if it is also the current one.
    /// </summary>
    private static string FormatCampaignProgress(RailwayRequest request) =>
        string.Join(" ", Enumerable.Range(1, request.CampaignTotalSteps).Select(step =>
            step <= request.CampaignCompletedSteps
                ? "●"
                : step == request.CampaignStep
                    ? "◉"
                    : "○"));

    /// <summary>
    /// Lower ranks are listed first, so rewards ready to collect come before work in progress,
    /// closed requests and new offers.
    /// </summary>
    private static int RequestOrder(RailwayRequestStatus status) => status switch
    {
        RailwayRequestStatus.CampaignBonusReady => 0,
        RailwayRequestStatus.RewardReady => 1,
        RailwayRequestStatus.Accepted => 2,
        RailwayRequestStatus.Expired or RailwayRequestStatus.Withdrawn => 3,
        RailwayRequestStatus.Offered => 4,
        _ => 5
    };

    /// <summary>
    /// Months left are counted from the current month index: offers count to their expiry, others
    /// to their deadline, or to now when none is set. Example: now 10, deadline 13 gives 3; a
    /// passed deadline clamps to 0, and exactly 1 picks the singular text.
    /// </summary>
    private string FormatTiming(RailwayRequest request)
    {
        var now = _state is null ? 0 : RailwayRequestService.CurrentMonthIndex(_state);
        var deadline = request.Status == RailwayRequestStatus.Offered
            ? request.OfferExpiresAtMonth
            : request.DeadlineMonth ?? now;
        var remaining = Math.Max(0, deadline - now);
        return request.Status switch
        {
            RailwayRequestStatus.Offered => GameLocalization.Format(remaining == 1 ? "REQUEST_TIMING_OFFER_ONE" : "REQUEST_TIMING_OFFER", remaining),
            RailwayRequestStatus.Accepted => GameLocalization.Format(remaining == 1 ? "REQUEST_TIMING_ACCEPTED_ONE" : "REQUEST_TIMING_ACCEPTED", remaining),
            RailwayRequestStatus.RewardReady => GameLocalization.Text("REQUEST_TIMING_REWARD"),
            RailwayRequestStatus.CampaignBonusReady => GameLocalization.Text("REQUEST_TIMING_CAMPAIGN_BONUS"),
            RailwayRequestStatus.Expired => GameLocalization.Text("REQUEST_TIMING_EXPIRED"),
            RailwayRequestStatus.Withdrawn => GameLocalization.Text("REQUEST_TIMING_WITHDRAWN"),
            _ => ""
        };
    }

    private static Button CreateButton(string text, Action pressed, bool selected)
    {
        var button = new Button { Text = text, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        GameTheme.ApplyButton(button, selected);
        button.Pressed += pressed;
        return button;
    }

    /// <summary>
    /// Word-smart wrapping lets long text break within the scroll width.
    /// </summary>
    private static Label AddText(Node parent, string text, int size, Color colour, bool semibold = false)
    {
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyBodyFont(label, size, semibold);
        label.AddThemeColorOverride("font_color", colour);
        parent.AddChild(label);
        return label;
    }

    /// <summary>
    /// The description becomes a BBCode label whose place names are links; a clicked link's meta
    /// string, such as "site:" followed by the city id, is passed out through LinkActivated.
    /// </summary>
    private void AddRequestText(VBoxContainer parent, RailwayRequest request, string text, int size, Color colour, bool semibold = false)
    {
        var linkedText = BuildLinkedRequestText(request, text);
        var label = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = true,
            ScrollActive = false,
            MetaUnderlined = true,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Text = semibold ? $"[b]{linkedText}[/b]" : linkedText
        };
        GameTheme.ApplyRichText(label);
        label.AddThemeFontSizeOverride("normal_font_size", size);
        label.AddThemeFontSizeOverride("bold_font_size", size);
        label.AddThemeColorOverride("default_color", colour);
        label.MetaClicked += meta => LinkActivated?.Invoke(meta.AsString());
        parent.AddChild(label);
    }

    /// <summary>
    /// Origin and destination names are localized before searching and matched with ordinal
    /// comparison; a destination with the origin's id is skipped. Example: "Carry coal from Ash to
    /// Ashford" with origin Ash and destination Ashford links Ash at 16; from 19 both names are
    /// found at 23, and the longer one, Ashford, is linked.
    /// </summary>
    private static string BuildLinkedRequestText(RailwayRequest request, string text)
    {
        // Each endpoint is listed once, and every occurrence of its name is linked.
        var endpoints = new List<(string Name, Guid Id)>();
        if (request.OriginCityId is { } originId && !string.IsNullOrWhiteSpace(request.OriginName))
            endpoints.Add((GameLocalization.DomainText(request.OriginName), originId));
        if (request.DestinationCityId is { } destinationId &&
            !string.IsNullOrWhiteSpace(request.DestinationName) &&
            !endpoints.Any(endpoint => endpoint.Id == destinationId))
            endpoints.Add((GameLocalization.DomainText(request.DestinationName), destinationId));
        // Without a linkable endpoint the text is only escaped.
        if (endpoints.Count == 0) return EscapeBbCode(text);

        var result = new System.Text.StringBuilder();
        var cursor = 0;
        while (cursor < text.Length)
        {
            // Prefer the longest destination at a position.
            var candidates = endpoints
                .Select(endpoint => (Endpoint: endpoint,
                    Index: text.IndexOf(endpoint.Name, cursor, StringComparison.Ordinal)))
                .Where(candidate => candidate.Index >= 0)
                .OrderBy(candidate => candidate.Index)
                .ThenByDescending(candidate => candidate.Endpoint.Name.Length)
                .ToList();
            if (candidates.Count == 0)
            {
                result.Append(EscapeBbCode(text[cursor..]));
                break;
            }

            var (endpoint, index) = candidates[0];
            result.Append(EscapeBbCode(text[cursor..index]));
            result.Append("[color=#F0CB73][url=site:")
                .Append(endpoint.Id)
                .Append(']')
                .Append(EscapeBbCode(endpoint.Name))
                .Append("[/url][/color]");
            // Moving past the match means text inside a linked name is never searched again.
            cursor = index + endpoint.Name.Length;
        }
        return result.ToString();
    }

    /// <summary>
    /// Every plain fragment and endpoint name passes through here before being joined with the link
    /// tags.
    /// </summary>
    private static string EscapeBbCode(string text) =>
        text.Replace("[", "\\[", StringComparison.Ordinal).Replace("]", "\\]", StringComparison.Ordinal);

    private void AddEmpty(string text)
    {
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, HorizontalAlignment = HorizontalAlignment.Center };
        GameTheme.ApplyLabel(label, muted: true, fontSize: 13);
        _list.AddChild(label);
    }

    /// <summary>
    /// Runs on every RefreshView, so these captions follow a language change on the next redraw.
    /// </summary>
    private void RefreshText()
    {
        _title.Text = GameLocalization.Text("MAIL_TITLE");
        _showRead.Text = GameLocalization.Text("MAIL_SHOW_READ");
        _requestsTab.Text = GameLocalization.Text("MAIL_REQUESTS_TAB");
        _noticesTab.Text = GameLocalization.Text("MAIL_NOTICES_TAB");
    }
}
