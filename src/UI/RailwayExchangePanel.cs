/*
 * Runs the Auction House window for the local player. It reads sale, consignment and blueprint
 * data from a bound GameState and sends every action out as an ICommand through CommandRequested,
 * showing any refusal from the handler as feedback. Open or Rebind binds the state. Refresh, which
 * RefreshView drives while the window is shown, rebuilds each of the three tabs only when a hash
 * signature of what that tab draws has changed. UpdateLiveControls then moves clocks, limits and
 * enabled states in place. To make that possible, the live lot controls, the blueprint buttons and
 * the freight availability callback are kept in fields between rebuilds, so a bid being typed is
 * not wiped every second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.UI;

/// <summary>
/// The Auction House window: the live lot with bidding and Buy It Now, the sale's lot queue, the
/// player's watch, ignore and pop-up choices, consignments of trains and freight for the next
/// sale, and the blueprints a railway has won. Every action is sent as a command through
/// CommandRequested; everything shown is read from GameState and AuctionHouseService.
/// </summary>
public partial class RailwayExchangePanel : Window
{
    /// <summary>
    /// Every player action leaves the panel through this event. Submit invokes it synchronously and
    /// treats an InvalidOperationException thrown by a handler as the rules refusing the command,
    /// not as a crash.
    /// </summary>
    public event Action<ICommand>? CommandRequested;

    /// <summary>Raised when the player switches auction result pop-ups on or off here.</summary>
    public event Action<bool>? ResultNotificationsChanged;

    /// <summary>
    /// The size the window is opened at. MinimumPanelSize is both the resize floor set in _Ready
    /// and the minimum handed to ResponsiveWindow when the popup is centred.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(1120, 780);
    private static readonly Vector2I MinimumPanelSize = new(720, 480);
    /// <summary>
    /// Index of the first tab created in _Ready, which is the sale view. Open returns to it on
    /// every opening.
    /// </summary>
    private const int SaleTab = 0;

    /// <summary>
    /// Null until Open or Rebind binds a state. Refresh and RefreshHeader return early while it is
    /// null, and the helpers they call assume it is set.
    /// </summary>
    private GameState? _state;
    /// <summary>
    /// The player whose railways act here and whose watch, ignore and pop-up choices are shown.
    /// When it is null, no railway can act and the player choice commands are not sent.
    /// </summary>
    private Guid? _localPlayerId;
    /// <summary>
    /// The railway chosen in the Acting for list. SyncCompanies clears it when the local player no
    /// longer presides over it, and otherwise defaults it to the first railway by name.
    /// </summary>
    private Guid? _selectedCompanyId;
    /// <summary>
    /// Set by Open and SetGamePaused. It only changes the notice line, because the sale does not
    /// advance while game time is stopped.
    /// </summary>
    private bool _gamePaused;
    private bool _emphasiseCredits = true;
    /// <summary>
    /// A preference kept on this side rather than in GameState. RefreshHeader restores the results
    /// toggle from this field, and _Ready uses it for the toggle's first state.
    /// </summary>
    private bool _resultNotificationsEnabled = true;
    /// <summary>
    /// Confirmation or refusal text from the last Submit, drawn by RefreshHeader in green or red.
    /// An empty string hides the line, and Open clears it.
    /// </summary>
    private string _feedback = "";
    private bool _feedbackIsError;
    /// <summary>
    /// Becomes true only at the end of _Ready. Refresh and SetResultNotificationsEnabled can be
    /// called before that, so they check this flag and do not touch controls that do not exist yet.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Company ids in the same order as the items of the Acting for list, so a selected item index
    /// maps straight to an id. It stays empty when only the placeholder item is shown.
    /// </summary>
    private readonly List<Guid> _companyIds = new();
    /// <summary>
    /// Hash of what each part showed last time. int.MinValue marks the value as unknown, so the
    /// next check almost surely rebuilds. Rebind resets the company hash so the list is refilled
    /// from the new state's companies.
    /// </summary>
    private int _companySignature = int.MinValue;
    private int _saleSignature = int.MinValue;
    private int _consignmentSignature = int.MinValue;
    private int _blueprintSignature = int.MinValue;

    /// <summary>
    /// The delivery warehouse chosen for a freight lot, kept per lot so a rebuild of the sale view
    /// does not lose it. Null delivers to the company headquarters.
    /// </summary>
    private Guid? _deliveryLotId;
    private Guid? _deliveryWarehouseId;

    /// <summary>
    /// The header, option and tab controls are built once in _Ready and reused. Only the contents
    /// of the three tabs are torn down and rebuilt.
    /// </summary>
    private Label _sessionLabel = null!;
    private Label _clockLabel = null!;
    private Label _noticeLabel = null!;
    private Label _fundsLabel = null!;
    private Label _feedbackLabel = null!;
    private OptionButton _companySelect = null!;
    private Button _pauseButton = null!;
    private CheckBox _watchToggle = null!;
    private CheckBox _ignoreToggle = null!;
    private CheckBox _popupToggle = null!;
    private CheckBox _resultsToggle = null!;
    /// <summary>
    /// Its children are the three scroll areas made by CreateTabContent, in the order Sale,
    /// Consignments, Blueprints. Refresh uses the same index order when it retitles them.
    /// </summary>
    private TabContainer _tabs = null!;
    private VBoxContainer _saleContent = null!;
    private VBoxContainer _consignmentContent = null!;
    private VBoxContainer _blueprintContent = null!;

    // Controls of the live lot, refreshed in place every second so typed bids survive.
    private Label? _lotClockLabel;
    /// <summary>
    /// These fields are set while the live lot card or the summary card is built, and cleared at
    /// the start of RebuildSale, so UpdateLiveControls never reaches a control from a freed card. A
    /// null field means the current view has no such control.
    /// </summary>
    private Label? _bidBlockerLabel;
    private SpinBox? _bidAmount;
    private Button? _bidButton;
    private Button? _buyNowButton;
    /// <summary>
    /// The RefreshAvailability function of the freight card now shown. UpdateLiveControls calls it
    /// so the stock figures follow the game without a rebuild, and RebuildConsignments clears it
    /// before it builds new cards.
    /// </summary>
    private Action? _refreshFreightAvailability;
    /// <summary>
    /// Each build button paired with the blueprint it builds. UpdateLiveControls reads
    /// BuildsRemaining and BuildCost from the held blueprint to enable or disable the button
    /// between rebuilds of the Blueprints tab.
    /// </summary>
    private readonly List<(Button Button, TrainBlueprint Blueprint)> _blueprintButtons = new();

    /// <summary>
    /// Builds the fixed frame: a header with the session name and clock, the notice line, the
    /// acting railway row with funds and the pause button, the option toggles, the feedback line
    /// and the three tabs. The window starts hidden, and only Open shows it.
    /// </summary>
    public override void _Ready()
    {
        Title = GameLocalization.Text("Auction House");
        Size = PreferredSize;
        MinSize = MinimumPanelSize;
        Visible = false;
        Transient = true;
        Exclusive = false;
        Unresizable = false;
        // Closing only hides the window, so the built controls, the signatures and the selected
        // railway survive until the next Open.
        CloseRequested += Hide;

        var background = new PanelContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        background.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Surface, GameTheme.Border, borderWidth: 0, radius: 0));
        AddChild(background);
        background.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", 12);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", 14);
        background.AddChild(margin);

        var root = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        root.AddThemeConstantOverride("separation", 8);
        margin.AddChild(root);

        var header = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        header.AddThemeConstantOverride("separation", 12);
        root.AddChild(header);
        _sessionLabel = new Label { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center };
        GameTheme.ApplyDisplayFont(_sessionLabel, 26, bold: true);
        _sessionLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        header.AddChild(_sessionLabel);
        _clockLabel = new Label { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        GameTheme.ApplyLabel(_clockLabel, fontSize: 18);
        header.AddChild(_clockLabel);

        // Notice line for a sale that is paused, waiting on the game clock, or ignored.
        // RefreshHeader hides it whenever its text is empty.
        _noticeLabel = CreateLabel("", 13, GameTheme.BrassBright);
        root.AddChild(_noticeLabel);

        var bidder = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        bidder.AddThemeConstantOverride("separation", 10);
        root.AddChild(bidder);
        var bidderCaption = CreateLabel(GameLocalization.Text("Acting for"), 13, GameTheme.MutedText);
        bidderCaption.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        bidder.AddChild(bidderCaption);
        _companySelect = new OptionButton { CustomMinimumSize = new Vector2(240, 32) };
        // The index is checked against _companyIds because the placeholder shown when the player
        // has no railway sits at index 0 with no id behind it. Choosing a railway forces every tab
        // to rebuild for that railway.
        _companySelect.ItemSelected += index =>
        {
            _selectedCompanyId = index >= 0 && index < _companyIds.Count ? _companyIds[(int)index] : null;
            Refresh(force: true);
        };
        bidder.AddChild(_companySelect);
        _fundsLabel = CreateLabel("", 14, GameTheme.Text);
        _fundsLabel.VerticalAlignment = VerticalAlignment.Center;
        bidder.AddChild(_fundsLabel);
        _pauseButton = new Button { CustomMinimumSize = new Vector2(132, 32) };
        GameTheme.ApplyButton(_pauseButton);
        // The button reads the house's pause state at press time and sends the opposite, so it
        // does not depend on the label it showed at the last refresh.
        _pauseButton.Pressed += () =>
        {
            if (_state is null || _localPlayerId is not { } playerId)
                return;
            bool pause = !_state.AuctionHouse.IsPaused;
            Submit(new SetAuctionPausedCommand(playerId, pause), GameLocalization.Text(pause ? "The sale clock is paused." : "The sale clock is running."));
        };
        bidder.AddChild(_pauseButton);

        var options = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        options.AddThemeConstantOverride("h_separation", 18);
        root.AddChild(options);
        // The three sale choices below go out as player commands. RefreshHeader sets their checked
        // state from the house's player id sets without signals, so bringing them in line with the
        // state never sends a command back.
        _watchToggle = CreateToggle("Watch this sale",
            "WATCH THIS SALE\nA watched sale runs the game at normal speed at most, so you can follow every lot.");
        _watchToggle.Toggled += watching => SubmitPlayerChoice(playerId => new SetAuctionWatchingCommand(playerId, watching));
        options.AddChild(_watchToggle);
        _ignoreToggle = CreateToggle("Ignore future sales",
            "IGNORE FUTURE SALES\nSales run unattended. When every player ignores them, the game hurries through the sale.");
        _ignoreToggle.Toggled += ignored => SubmitPlayerChoice(playerId => new SetAuctionIgnoredCommand(playerId, ignored));
        options.AddChild(_ignoreToggle);
        _popupToggle = CreateToggle("Open when a lot goes live",
            "OPEN WHEN A LOT GOES LIVE\nThe Auction House opens by itself when the next lot starts.");
        _popupToggle.Toggled += enabled => SubmitPlayerChoice(playerId => new SetAuctionPopupWhenLiveCommand(playerId, enabled));
        options.AddChild(_popupToggle);
        _resultsToggle = CreateToggle("Show result pop-ups",
            "RESULT POP-UPS\nShow a notice each time a lot is sold or passes without a bid.");
        // Set without a signal so building the window does not raise ResultNotificationsChanged
        // with the starting value.
        _resultsToggle.SetPressedNoSignal(_resultNotificationsEnabled);
        // Unlike the other toggles, this one sends no command. It only updates the local field and
        // tells its listener.
        _resultsToggle.Toggled += enabled =>
        {
            _resultNotificationsEnabled = enabled;
            ResultNotificationsChanged?.Invoke(enabled);
        };
        options.AddChild(_resultsToggle);

        _feedbackLabel = CreateLabel("", 13, GameTheme.MutedText);
        root.AddChild(_feedbackLabel);

        _tabs = new TabContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        _tabs.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, radius: 5));
        root.AddChild(_tabs);
        // The string becomes the scroll container's node name, which the TabContainer shows as the
        // tab title until Refresh replaces it with the localized text.
        _saleContent = CreateTabContent("Sale");
        _consignmentContent = CreateTabContent("Consignments");
        _blueprintContent = CreateTabContent("Blueprints");
        // Marks the controls as ready. Values that arrived earlier, such as the results setting,
        // are already held in fields and are picked up from there.
        _built = true;
    }

    /// <summary>
    /// Shows the exchange for a player. gamePaused tells the panel that the game clock is stopped,
    /// so the sale clock is stopped too; emphasiseCredits makes the acting railway's funds stand
    /// out beside the bidding controls.
    /// </summary>
    public void Open(GameState state, Guid? localPlayerId, bool gamePaused = false, bool emphasiseCredits = true)
    {
        // The state is bound before the window is shown so the forced refresh at the end draws it.
        // Feedback from an earlier visit is cleared.
        _state = state;
        _localPlayerId = localPlayerId;
        _gamePaused = gamePaused;
        _emphasiseCredits = emphasiseCredits;
        _feedback = "";
        // The window is sized and centred on every opening, using the preferred size and the
        // minimum size.
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        // Every opening starts on the Sale tab, whatever tab was left open before.
        _tabs.CurrentTab = SaleTab;
        Refresh(force: true);
    }

    /// <summary>Swaps in a new state, for example after a load; the view rebuilds only while shown.</summary>
    public void Rebind(GameState state)
    {
        // The stored delivery choice refers to a lot of the old state, so it is dropped. The
        // company hash is reset so the Acting for list is refilled against the new companies.
        _state = state;
        _deliveryLotId = null;
        _deliveryWarehouseId = null;
        _companySignature = int.MinValue;
        if (Visible)
            Refresh(force: true);
    }

    /// <summary>Skips the work while hidden; Open always refreshes.</summary>
    public void RefreshView()
    {
        // Called from outside on a regular basis. A refresh that is not forced rebuilds only the
        // tabs whose signature changed, but the header, clocks and button states are updated on
        // every pass.
        if (Visible)
            Refresh(force: false);
    }

    public void SetGamePaused(bool paused)
    {
        // A repeat of the current value is ignored. A change only needs the header, because the
        // paused notice lives there.
        if (_gamePaused == paused)
            return;
        _gamePaused = paused;
        if (Visible)
            RefreshHeader();
    }

    /// <summary>
    /// Called by Main, including before the window is ready; the toggle is set without raising
    /// ResultNotificationsChanged, so Main's own setting is not echoed back.
    /// </summary>
    public void SetResultNotificationsEnabled(bool enabled)
    {
        // The field is written first so that a value arriving before _Ready is applied by _Ready
        // and by every later RefreshHeader.
        _resultNotificationsEnabled = enabled;
        if (_built)
            _resultsToggle.SetPressedNoSignal(enabled);
    }

    /// <summary>
    /// Runs in a fixed order. The company list comes first, since the selected railway feeds the
    /// header and every signature. Then comes the header, then each tab when forced or changed, and
    /// UpdateLiveControls last so it works on the controls the rebuilds just made.
    /// </summary>
    private void Refresh(bool force)
    {
        if (_state is null || !_built)
            return;

        // Titles are set on every pass so a language change shows at once. The language code is
        // also hashed into every signature so the tab contents follow it.
        Title = GameLocalization.Text("Auction House");
        _tabs.SetTabTitle(0, GameLocalization.Text("Sale"));
        _tabs.SetTabTitle(1, GameLocalization.Text("Consignments"));
        _tabs.SetTabTitle(2, GameLocalization.Text("Blueprints"));
        SyncCompanies();
        RefreshHeader();

        int sale = GetSaleSignature();
        if (force || sale != _saleSignature)
        {
            _saleSignature = sale;
            RebuildSale();
        }

        int consignment = GetConsignmentSignature();
        if (force || consignment != _consignmentSignature)
        {
            _consignmentSignature = consignment;
            RebuildConsignments();
        }

        int blueprints = GetBlueprintSignature();
        if (force || blueprints != _blueprintSignature)
        {
            _blueprintSignature = blueprints;
            RebuildBlueprints();
        }

        UpdateLiveControls();
    }

    /// <summary>The railways the local player presides over, which are the ones that may bid and consign.</summary>
    private void SyncCompanies()
    {
        // The hash covers each company's id and name plus the language, which are the inputs that
        // make up the list items, so a rename or a language change refills the list.
        var companies = GetActingCompanies();
        var hash = new HashCode();
        foreach (var company in companies)
        {
            hash.Add(company.Id);
            hash.Add(company.Name);
        }
        hash.Add(GameLocalization.CurrentLanguageCode);
        int signature = hash.ToHashCode();
        // The selection is corrected before the early return, so it stays valid even on calls that
        // leave the list untouched.
        if (_selectedCompanyId is { } selected && companies.All(company => company.Id != selected))
            _selectedCompanyId = null;
        // With no companies this stays null, which the header and the tabs treat as having no
        // acting railway.
        _selectedCompanyId ??= companies.FirstOrDefault()?.Id;
        if (signature == _companySignature)
            return;

        _companySignature = signature;
        _companyIds.Clear();
        _companySelect.Clear();
        foreach (var company in companies)
        {
            _companyIds.Add(company.Id);
            _companySelect.AddItem(GameLocalization.DomainText(company.Name));
        }
        // A placeholder keeps the list from being blank. It has no entry in _companyIds, so
        // selecting it yields no railway.
        if (companies.Count == 0)
            _companySelect.AddItem(GameLocalization.Text("No railway of yours"));
        // Disabled with fewer than two railways, since there is nothing to switch between.
        _companySelect.Disabled = companies.Count < 2;
        // IndexOf gives -1 when no railway is selected, and Math.Max clamps that to 0, which is
        // either the first railway or the placeholder.
        int selectedIndex = _selectedCompanyId is { } id ? _companyIds.IndexOf(id) : -1;
        _companySelect.Select(Math.Max(0, selectedIndex));
    }

    /// <summary>
    /// Sorted by name so the list items, the ids list and the default first choice all agree on
    /// order.
    /// </summary>
    private List<Company> GetActingCompanies()
    {
        if (_state is null || _localPlayerId is not { } playerId)
            return new List<Company>();
        return _state.Companies
            .Where(company => company.PresidentId == playerId)
            .OrderBy(company => company.Name)
            .ToList();
    }

    /// <summary>
    /// Looked up in the bound state at each call, so the treasury and receivership figures read
    /// come from the current state.
    /// </summary>
    private Company? GetSelectedCompany() => _state is null || _selectedCompanyId is not { } id
        ? null
        : _state.Companies.FirstOrDefault(company => company.Id == id);

    private Player? GetLocalPlayer() => _state is null || _localPlayerId is not { } id
        ? null
        : _state.Players.FirstOrDefault(player => player.Id == id);

    private void RefreshHeader()
    {
        if (_state is null || !_built)
            return;

        var house = _state.AuctionHouse;
        var session = house.CurrentSession;
        // The pause notice, the game clock notice, the ignore notice and the pause button only
        // apply to a sale that is upcoming or live. For a completed session or none, they are
        // cleared or disabled.
        bool active = session is { Status: AuctionSessionStatus.Upcoming or AuctionSessionStatus.Live };
        _sessionLabel.Text = session is null
            ? GameLocalization.Text("Auction House")
            : GameLocalization.Format("The {0} Auction House sale", session.Year);
        _clockLabel.Text = FormatSessionClock(session);

        // The house's own pause is shown first; a stopped game clock also stops the sale, because
        // the sale only advances while game time runs.
        string notice = "";
        if (active && house.IsPaused)
            notice = GameLocalization.Text("The sale clock is paused.");
        else if (active && _gamePaused)
            notice = GameLocalization.Text("The game is paused, so the sale waits until time runs again.");
        else if (active && _localPlayerId is { } playerId && house.IgnoredPlayerIds.Contains(playerId))
            notice = GameLocalization.Text("You are ignoring the Auction House: this sale runs unattended.");
        _noticeLabel.Text = notice;
        _noticeLabel.Visible = notice.Length > 0;

        var company = GetSelectedCompany();
        _fundsLabel.Text = company is null
            ? GameLocalization.Text("Only a railway you preside over can bid or consign.")
            : GameLocalization.Format("{0} can spend {1:C0}", company.Name, company.Treasury);
        // With emphasis on and a railway selected, the funds line grows from 14 to 17 and turns
        // bright brass. With no railway selected it stays at 14 and muted.
        GameTheme.ApplyLabel(_fundsLabel, fontSize: _emphasiseCredits && company is not null ? 17 : 14);
        _fundsLabel.AddThemeColorOverride("font_color", company is null
            ? GameTheme.MutedText
            : _emphasiseCredits ? GameTheme.BrassBright : GameTheme.Text);

        var player = GetLocalPlayer();
        // Only a human local player may change the sale choices. Otherwise the toggles still show
        // the player's state but stay disabled.
        bool canChoose = player is { IsHuman: true };
        _pauseButton.Text = GameLocalization.Text(house.IsPaused ? "Resume sale" : "Pause sale");
        _pauseButton.Disabled = !canChoose || !active;
        // SetPressedNoSignal keeps this sync from raising Toggled, which would submit the same
        // choice back as a command on every refresh.
        _watchToggle.SetPressedNoSignal(player is not null && house.WatchingPlayerIds.Contains(player.Id));
        _ignoreToggle.SetPressedNoSignal(player is not null && house.IgnoredPlayerIds.Contains(player.Id));
        _popupToggle.SetPressedNoSignal(player is not null && house.PopupWhenLivePlayerIds.Contains(player.Id));
        _watchToggle.Disabled = !canChoose;
        _ignoreToggle.Disabled = !canChoose;
        _popupToggle.Disabled = !canChoose;
        _resultsToggle.SetPressedNoSignal(_resultNotificationsEnabled);

        _feedbackLabel.Text = _feedback;
        _feedbackLabel.Visible = _feedback.Length > 0;
        _feedbackLabel.AddThemeColorOverride("font_color", _feedbackIsError ? GameTheme.Danger : GameTheme.Success);
    }

    /// <summary>
    /// Returns the header clock text. It is empty for no session or a completed one, a countdown to
    /// the opening for an upcoming sale, a countdown to the next lot between lots, and the lot
    /// position otherwise.
    /// </summary>
    private string FormatSessionClock(AuctionSession? session)
    {
        if (session is null || session.Status == AuctionSessionStatus.Completed)
            return "";
        if (session.Status == AuctionSessionStatus.Upcoming)
        {
            // The sale cannot open before the first railway exists, and then waits at zero.
            return _state!.Companies.Count == 0 && session.SecondsUntilStart <= 0
                ? GameLocalization.Text("Waiting for the first railway")
                : GameLocalization.Format("Opens in {0}s", Seconds(session.SecondsUntilStart));
        }
        // Between lots the gap countdown wins. Otherwise the position is shown one-based, so a
        // CurrentLotIndex of 0 in a sale of five lots reads Lot 1 of 5.
        if (session.SecondsUntilNextLot > 0)
            return GameLocalization.Format("Next lot in {0}s", Seconds(session.SecondsUntilNextLot));
        return GameLocalization.Format("Lot {0} of {1}", session.CurrentLotIndex + 1, session.Lots.Count);
    }

    /// <summary>
    /// Rounds up so a fraction of a second still shows as a full second, and never shows below
    /// zero. 2.1 gives 3, 0.0 gives 0, and -0.4 gives 0.
    /// </summary>
    private static int Seconds(double seconds) => Math.Max(0, (int)Math.Ceiling(seconds));

    // ---- Sale tab ----

    private int GetSaleSignature()
    {
        // Hashes everything the Sale tab draws except the ticking clocks, which UpdateLiveControls
        // sets in place. Any new bid, new leader or change of lot status therefore rebuilds the
        // tab.
        var state = _state!;
        var hash = new HashCode();
        var session = state.AuctionHouse.CurrentSession;
        hash.Add(session?.Id);
        hash.Add(session?.Status);
        hash.Add(session?.CurrentLotIndex);
        hash.Add(session?.Lots.Count);
        // Between lots and before the opening the view changes shape, so these count as changes.
        hash.Add(session?.SecondsUntilNextLot > 0);
        if (session is not null)
        {
            foreach (var lot in session.Lots)
            {
                hash.Add(lot.Id);
                hash.Add(lot.Status);
                hash.Add(lot.CurrentBid);
                hash.Add(lot.CurrentBidderCompanyId);
                hash.Add(lot.BidCount);
            }
        }
        // Only the number of completed sessions is hashed, which is enough to notice a sale moving
        // into the Earlier sales list.
        hash.Add(state.AuctionHouse.CompletedSessions.Count);
        hash.Add(_selectedCompanyId);
        // The acting railway's warehouse count is hashed because the delivery row of a freight lot
        // lists those warehouses.
        hash.Add(_selectedCompanyId is { } companyId ? state.Warehouses.Count(warehouse => warehouse.CompanyId == companyId) : 0);
        hash.Add(GameLocalization.CurrentLanguageCode);
        return hash.ToHashCode();
    }

    private void RebuildSale()
    {
        var state = _state!;
        ClearChildren(_saleContent);
        // Cleared before the rebuild so no field points at a control of the old cards. The card
        // built below sets the fields it has.
        _lotClockLabel = null;
        _bidBlockerLabel = null;
        _bidAmount = null;
        _bidButton = null;
        _buyNowButton = null;

        var house = state.AuctionHouse;
        var session = house.CurrentSession;
        if (session is null)
        {
            // With no session, the message depends on whether the scenario switches sales off.
            // Otherwise it names the year the next sale is prepared, which is LastPreparedYear
            // plus the auction interval.
            _saleContent.AddChild(CreateLabel(state.ScenarioDisableAuctions || state.ScenarioDisableAnnualAuctions
                ? GameLocalization.Text("No regular sales are held in this scenario.")
                : GameLocalization.Format("No sale has been announced yet. The next sale is prepared in {0}.",
                    house.LastPreparedYear + AuctionHouseService.AuctionIntervalYears), 14, GameTheme.MutedText));
        }
        else
        {
            var current = session.CurrentLot;
            // The bidding card appears only while the session is live, its current lot is live,
            // and no gap countdown runs. At every other moment, including the pause between lots,
            // the summary card is shown.
            if (session.Status == AuctionSessionStatus.Live && current is { Status: AuctionLotStatus.Live } && session.SecondsUntilNextLot <= 0)
            {
                _saleContent.AddChild(CreateLiveLotCard(current));
            }
            else
            {
                _saleContent.AddChild(CreateSessionSummaryCard(session));
            }

            _saleContent.AddChild(CreateSectionLabel(GameLocalization.Format("Lots in the {0} sale", session.Year)));
            // Every lot of the sale gets a queue row in order, and the current one is highlighted.
            for (int index = 0; index < session.Lots.Count; index++)
                _saleContent.AddChild(CreateQueueRow(session, session.Lots[index], index));
        }

        // The most recent closed sales stay readable here, newest first.
        var previous = house.CompletedSessions.Take(3).ToList();
        if (previous.Count > 0)
        {
            _saleContent.AddChild(CreateSectionLabel(GameLocalization.Text("Earlier sales")));
            foreach (var completed in previous)
            {
                _saleContent.AddChild(CreateLabel(GameLocalization.Format("{0} sale", completed.Year), 14, GameTheme.Brass));
                foreach (var lot in completed.Lots)
                    _saleContent.AddChild(CreateLabel("· " + FormatLotOutcome(lot), 12, GameTheme.MutedText));
            }
        }
    }

    private Control CreateSessionSummaryCard(AuctionSession session)
    {
        var (card, body) = CreateCard(GameTheme.SurfaceRaised, GameTheme.BorderStrong);
        // The last arm covers a completed session, and it names the year of the next sale the same
        // way as the no-session message.
        string heading = session.Status switch
        {
            AuctionSessionStatus.Upcoming => GameLocalization.Format("The {0} sale opens shortly with {1} lots.", session.Year, session.Lots.Count),
            AuctionSessionStatus.Live => GameLocalization.Text("The auctioneer is preparing the next lot."),
            _ => GameLocalization.Format("The {0} sale has closed. The next sale is prepared in {1}.", session.Year,
                _state!.AuctionHouse.LastPreparedYear + AuctionHouseService.AuctionIntervalYears)
        };
        body.AddChild(CreateLabel(heading, 16, GameTheme.BrassBright));
        if (session.Status == AuctionSessionStatus.Upcoming)
        {
            body.AddChild(CreateLabel(GameLocalization.Format(
                "Each lot runs for {0} seconds; a bid in the final seconds extends it. Railways may still consign a train or freight to this sale.",
                (int)AuctionHouseService.LotDurationSeconds), 12, GameTheme.MutedText));
        }
        // The summary card also gets a clock label, so UpdateLiveControls keeps the opening or
        // next-lot countdown ticking without a rebuild.
        _lotClockLabel = CreateLabel("", 14, GameTheme.Text);
        body.AddChild(_lotClockLabel);
        return card;
    }

    private Control CreateLiveLotCard(AuctionLot lot)
    {
        var state = _state!;
        var (card, body) = CreateCard(GameTheme.SurfaceSelected, GameTheme.Brass);

        var titleRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        titleRow.AddThemeConstantOverride("separation", 10);
        body.AddChild(titleRow);
        var name = CreateLabel(GameLocalization.DomainText(lot.Name), 20, GameTheme.BrassBright);
        titleRow.AddChild(name);
        var live = CreateLabel(GameLocalization.Text("LIVE"), 13, GameTheme.Danger);
        live.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        titleRow.AddChild(live);

        string kindLine = GetKindLabel(lot.Kind);
        // A seller is named for consigned lots. Receivership lots never get the consigned-by note,
        // even when a seller id is set.
        if (lot.SellerCompanyId is { } sellerId && lot.Kind != AuctionLotKind.Receivership)
            kindLine += " · " + GameLocalization.Format("consigned by {0}", GetCompanyName(sellerId));
        body.AddChild(CreateLabel(kindLine, 12, GameTheme.MutedText));
        if (!string.IsNullOrWhiteSpace(lot.Description))
            body.AddChild(CreateLabel(GameLocalization.DomainText(lot.Description), 13, GameTheme.Text));
        foreach (string detail in GetLotDetails(lot))
            body.AddChild(CreateLabel(detail, 12, GameTheme.MutedText));

        var metrics = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        metrics.AddThemeConstantOverride("separation", 8);
        body.AddChild(metrics);
        // Before any bid the opening bid is shown, and after the first bid the current bid. The
        // Next bid cell uses GetMinimumBid, which gives the next acceptable amount in both cases.
        metrics.AddChild(CreateMetric(GameLocalization.Text(lot.BidCount == 0 ? "Opening bid" : "Current bid"),
            (lot.BidCount == 0 ? lot.OpeningBid : lot.CurrentBid).ToString("C0"), out _));
        metrics.AddChild(CreateMetric(GameLocalization.Text("Leading"),
            lot.CurrentBidderCompanyId is { } leaderId ? GameLocalization.DomainText(GetCompanyName(leaderId)) : GameLocalization.Text("No bids yet"), out _));
        metrics.AddChild(CreateMetric(GameLocalization.Text("Next bid"), AuctionHouseService.GetMinimumBid(lot).ToString("C0"), out _));
        // Time left starts empty. Its label is kept in _lotClockLabel and filled by
        // UpdateLiveControls on each pass.
        metrics.AddChild(CreateMetric(GameLocalization.Text("Time left"), "", out var clock));
        _lotClockLabel = clock;

        // The lead notice shows for any railway of the local player, not only the selected one.
        if (lot.CurrentBidderCompanyId is { } leading && GetActingCompanies().Any(company => company.Id == leading))
            body.AddChild(CreateLabel(GameLocalization.Format("{0} leads this lot.", GetCompanyName(leading)), 14, GameTheme.Success));

        var company = GetSelectedCompany();
        // Only freight lots need a destination, and only when there is an acting railway whose
        // warehouses can be listed.
        if (lot.Kind == AuctionLotKind.Cargo && company is not null)
            body.AddChild(CreateDeliveryRow(lot, company));

        var actions = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        actions.AddThemeConstantOverride("separation", 10);
        body.AddChild(actions);
        decimal minimum = AuctionHouseService.GetMinimumBid(lot);
        // The box runs from the minimum bid up to the acting railway's treasury. It collapses to
        // the minimum alone when the treasury is lower: a minimum of 120 with a treasury of 80
        // gives a range of 120 to 120. The step is the bid increment for the current bid.
        _bidAmount = new SpinBox
        {
            MinValue = (double)minimum,
            MaxValue = (double)Math.Max(minimum, company?.Treasury ?? minimum),
            Step = (double)AuctionHouseService.GetBidIncrement(lot.CurrentBid),
            Value = (double)minimum,
            Prefix = CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol,
            CustomMinimumSize = new Vector2(150, 36)
        };
        // The box is rebuilt whenever the bidding moves, so the default is always the next
        // acceptable bid.
        _bidAmount.ValueChanged += _ => UpdateLiveControls();
        actions.AddChild(_bidAmount);
        // The lot id is copied into a local so the handlers below send commands for this lot
        // without reading the lot object again.
        Guid lotId = lot.Id;
        _bidButton = new Button { Text = GameLocalization.Text("Place bid"), CustomMinimumSize = new Vector2(130, 36) };
        GameTheme.ApplyAccentButton(_bidButton);
        _bidButton.Pressed += () =>
        {
            // The bidder is read at press time. The amount comes from the box, and the delivery
            // choice is attached only if it was made for this lot.
            if (GetSelectedCompany() is not { } bidder || _bidAmount is null)
                return;
            decimal amount = (decimal)_bidAmount.Value;
            Submit(new PlaceAuctionBidCommand(bidder.Id, lotId, amount, GetDeliveryWarehouse(lotId)),
                GameLocalization.Format("{0} bid {1:C0}.", bidder.Name, amount));
        };
        actions.AddChild(_bidButton);
        // The Buy It Now button is created only for lots with a price. UpdateLiveControls hides it
        // once bidding starts.
        if (lot.BuyNowPrice is { } buyNow)
        {
            _buyNowButton = new Button
            {
                Text = GameLocalization.Format("Buy It Now {0:C0}", buyNow),
                CustomMinimumSize = new Vector2(150, 36),
                TooltipText = GameLocalization.Text("BUY IT NOW\nWins the lot at once. It is offered only until the first bid.")
            };
            GameTheme.ApplyButton(_buyNowButton);
            _buyNowButton.Pressed += () =>
            {
                if (GetSelectedCompany() is not { } buyer)
                    return;
                Submit(new BuyNowAuctionLotCommand(buyer.Id, lotId, GetDeliveryWarehouse(lotId)),
                    GameLocalization.Format("{0} bought {1} for {2:C0}.", buyer.Name, lot.Name, buyNow));
            };
            actions.AddChild(_buyNowButton);
        }
        _bidBlockerLabel = CreateLabel("", 12, GameTheme.MutedText);
        body.AddChild(_bidBlockerLabel);
        return card;
    }

    /// <summary>
    /// The winner of freight chooses where it goes: its headquarters yard or one of its
    /// warehouses; anything that does not fit goes on to the headquarters.
    /// </summary>
    private Control CreateDeliveryRow(AuctionLot lot, Company company)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 10);
        var caption = CreateLabel(GameLocalization.Text("Deliver to"), 13, GameTheme.MutedText);
        caption.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        row.AddChild(caption);
        // Warehouses are sorted by name. This order is also the item order after the headquarters
        // entry, so item k maps to warehouses[k - 1].
        var warehouses = _state!.Warehouses
            .Where(warehouse => warehouse.CompanyId == company.Id)
            .OrderBy(warehouse => warehouse.Name)
            .ToList();
        // The saved choice falls back to headquarters when it belongs to another lot or names a
        // warehouse the railway no longer owns.
        if (_deliveryLotId != lot.Id || (_deliveryWarehouseId is { } chosen && warehouses.All(warehouse => warehouse.Id != chosen)))
        {
            _deliveryLotId = lot.Id;
            _deliveryWarehouseId = null;
        }
        var destination = new OptionButton { CustomMinimumSize = new Vector2(260, 32) };
        destination.AddItem(GameLocalization.Text("Company headquarters"));
        foreach (var warehouse in warehouses)
        {
            // Free room is the per-cargo capacity less the stock already held of the lot's
            // resource, never below zero. A capacity of 100 with 30 held shows 70 free, and with
            // 120 held shows 0.
            decimal room = Math.Max(0m, warehouse.CapacityPerCargo - (lot.CargoResource is { } resource ? warehouse.GetStock(resource) : 0m));
            destination.AddItem(GameLocalization.Format("{0} ({1:0} free)", warehouse.Name, room));
        }
        // Item 0 is headquarters. FindIndex returns -1 for a missing warehouse, so adding 1 also
        // falls back to 0.
        int selected = _deliveryWarehouseId is { } id ? warehouses.FindIndex(warehouse => warehouse.Id == id) + 1 : 0;
        destination.Select(selected);
        // The choice is stored in fields rather than read back from this control, so it survives
        // the sale tab being rebuilt while the lot runs.
        destination.ItemSelected += index =>
        {
            _deliveryLotId = lot.Id;
            _deliveryWarehouseId = index > 0 && index <= warehouses.Count ? warehouses[(int)index - 1].Id : null;
        };
        row.AddChild(destination);
        return row;
    }

    /// <summary>
    /// A choice is sent only if it was made for this very lot. Any other lot delivers to
    /// headquarters.
    /// </summary>
    private Guid? GetDeliveryWarehouse(Guid lotId) => _deliveryLotId == lotId ? _deliveryWarehouseId : null;

    /// <summary>
    /// Updates what changes from second to second without rebuilding: the clocks, the funds the
    /// acting railway has, and whether it can bid, buy, build or consign.
    /// </summary>
    private void UpdateLiveControls()
    {
        // Runs at the end of every refresh and whenever the typed bid amount changes. It works
        // only on the controls still held in fields.
        if (_state is null)
            return;
        var session = _state.AuctionHouse.CurrentSession;
        if (_lotClockLabel is not null && GodotObject.IsInstanceValid(_lotClockLabel))
        {
            // Before the opening and between lots, the card clock shows the session countdown.
            // While a lot runs, it shows that lot's remaining seconds.
            _lotClockLabel.Text = session is null ? "" : session.Status switch
            {
                AuctionSessionStatus.Upcoming => FormatSessionClock(session),
                AuctionSessionStatus.Live when session.SecondsUntilNextLot > 0 => FormatSessionClock(session),
                AuctionSessionStatus.Live => GameLocalization.Format("{0}s", Seconds(session.SecondsRemaining)),
                _ => ""
            };
        }

        var company = GetSelectedCompany();
        var lot = session is { Status: AuctionSessionStatus.Live } ? session.CurrentLot : null;
        // Bid state is touched only while a lot is live and its bid button and amount box still
        // exist.
        if (lot is { Status: AuctionLotStatus.Live } && _bidButton is not null && _bidAmount is not null
            && GodotObject.IsInstanceValid(_bidButton))
        {
            string? blocker = GetBidBlocker(lot, company);
            decimal minimum = AuctionHouseService.GetMinimumBid(lot);
            decimal amount = (decimal)_bidAmount.Value;
            // Rule blockers are checked first. After them comes a treasury below the minimum bid,
            // and then a typed amount beyond the treasury, each with its own message.
            if (blocker is null && company is not null && company.Treasury < minimum)
                blocker = GameLocalization.Format("{0} has {1:C0}, below the next bid of {2:C0}.", company.Name, company.Treasury, minimum);
            else if (blocker is null && company is not null && company.Treasury < amount)
                blocker = GameLocalization.Format("{0} has only {1:C0} to bid.", company.Name, company.Treasury);
            // The upper limit follows the treasury as it changes, with the same floor at the
            // minimum bid used when the box was made.
            _bidAmount.MaxValue = (double)Math.Max(minimum, company?.Treasury ?? minimum);
            _bidButton.Disabled = blocker is not null;
            if (_buyNowButton is not null && GodotObject.IsInstanceValid(_buyNowButton))
            {
                // Buy It Now closes with the first public bid.
                _buyNowButton.Visible = lot.BidCount == 0 && lot.BuyNowPrice is not null;
                // Buy It Now uses the rule blockers alone, not the checks on the typed amount, and
                // instead needs the treasury to cover the fixed price.
                _buyNowButton.Disabled = GetBidBlocker(lot, company) is not null
                    || company is null || lot.BuyNowPrice is not { } price || company.Treasury < price;
            }
            if (_bidBlockerLabel is not null)
            {
                _bidBlockerLabel.Text = blocker ?? "";
                _bidBlockerLabel.Visible = blocker is not null;
            }
        }

        // Blueprint build buttons are kept in step here, since treasury changes alone do not
        // rebuild that tab.
        foreach (var (button, blueprint) in _blueprintButtons)
        {
            if (GodotObject.IsInstanceValid(button))
                button.Disabled = company is null || blueprint.BuildsRemaining <= 0 || company.Treasury < blueprint.BuildCost;
        }
        _refreshFreightAvailability?.Invoke();
    }

    /// <summary>The rules' reasons a railway may not bid, checked here so the buttons explain themselves.</summary>
    private string? GetBidBlocker(AuctionLot lot, Company? company)
    {
        if (company is null)
            return GameLocalization.Text("Only a railway you preside over can bid.");
        if (company.IsInReceivership)
            return GameLocalization.Format("{0} is in receivership and cannot bid.", company.Name);
        if (lot.SellerCompanyId == company.Id)
            return GameLocalization.Format("{0} is selling this lot.", company.Name);
        if (lot.CurrentBidderCompanyId == company.Id)
            return GameLocalization.Format("{0} already leads this lot.", company.Name);
        // A haulage commission compares the public contracts this railway already holds as
        // privately secured against its operations figure, floored at zero. Operations 2 with two
        // secured contracts blocks the bid, and Operations 3 allows it.
        if (lot.Kind == AuctionLotKind.HaulageContract)
        {
            int secured = _state!.PublicContracts.Count(contract => contract.IsSecuredPrivate && contract.SecuredCompanyId == company.Id);
            if (secured >= Math.Max(0, company.Operations))
                return GameLocalization.Format("{0} needs more operations capacity to bid for this haulage commission.", company.Name);
        }
        // Null means no rule stands in the way. Funds are checked separately by
        // UpdateLiveControls.
        return null;
    }

    private Control CreateQueueRow(AuctionSession session, AuctionLot lot, int index)
    {
        // Only a live session has a current row, so in an upcoming sale the row at index 0 is not
        // highlighted.
        bool isCurrent = session.Status == AuctionSessionStatus.Live && index == session.CurrentLotIndex;
        // The preview panel draws the lot's full particulars as its tooltip.
        var row = new AuctionQueuePreviewPanel
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            TooltipText = BuildLotTooltip(lot),
            MouseDefaultCursorShape = Control.CursorShape.Help
        };
        // The current lot gets a brass border two pixels wide on the selected surface. A sold lot
        // gets a half-transparent success colour, and any other lot the plain border.
        Color border = isCurrent ? GameTheme.Brass : lot.Status == AuctionLotStatus.Sold ? new Color(GameTheme.Success, 0.5f) : GameTheme.Border;
        var style = GameTheme.Panel(isCurrent ? GameTheme.SurfaceSelected : GameTheme.Surface, border, 5, isCurrent ? 2 : 1);
        style.ContentMarginLeft = style.ContentMarginRight = 12;
        style.ContentMarginTop = style.ContentMarginBottom = 8;
        style.ShadowSize = 0;
        row.AddThemeStyleboxOverride("panel", style);

        // The child containers ignore the mouse, so hovering anywhere on the row reaches the row
        // itself and its tooltip.
        var line = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("separation", 12);
        row.AddChild(line);
        var number = CreateLabel($"{index + 1}.", 13, GameTheme.MutedText);
        number.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        number.CustomMinimumSize = new Vector2(26, 0);
        line.AddChild(number);
        var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        text.AddThemeConstantOverride("separation", 1);
        line.AddChild(text);
        text.AddChild(CreateLabel(GameLocalization.DomainText(lot.Name), 14, isCurrent ? GameTheme.BrassBright : GameTheme.Text));
        text.AddChild(CreateLabel(GetKindLabel(lot.Kind), 11, GameTheme.MutedText));
        var status = CreateLabel(GetStatusLabel(lot.Status), 12, lot.Status switch
        {
            AuctionLotStatus.Live => GameTheme.Danger,
            AuctionLotStatus.Sold => GameTheme.Success,
            _ => GameTheme.MutedText
        });
        status.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        status.CustomMinimumSize = new Vector2(70, 0);
        line.AddChild(status);
        var price = CreateLabel(FormatRowPrice(lot), 13, GameTheme.Text);
        price.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        price.HorizontalAlignment = HorizontalAlignment.Right;
        price.CustomMinimumSize = new Vector2(200, 0);
        line.AddChild(price);
        return row;
    }

    /// <summary>
    /// A sold lot shows its price and winner. A live lot with bids shows the bid and the leader. A
    /// live lot without bids and an upcoming lot both show the opening bid. GetCompanyName falls
    /// back to another railway when the bidder is not found.
    /// </summary>
    private string FormatRowPrice(AuctionLot lot) => lot.Status switch
    {
        AuctionLotStatus.Sold => GameLocalization.Format("{0:C0} to {1}", lot.CurrentBid, GetCompanyName(lot.CurrentBidderCompanyId)),
        AuctionLotStatus.Passed => GameLocalization.Text("No sale"),
        AuctionLotStatus.Live when lot.BidCount > 0 => GameLocalization.Format("{0:C0} · {1}", lot.CurrentBid, GetCompanyName(lot.CurrentBidderCompanyId)),
        _ => GameLocalization.Format("Opens at {0:C0}", lot.OpeningBid)
    };

    /// <summary>
    /// Anything other than Sold reads as passed. Its callers use it for lots of closed sales or
    /// lots already sold or passed.
    /// </summary>
    private string FormatLotOutcome(AuctionLot lot) => lot.Status == AuctionLotStatus.Sold
        ? GameLocalization.Format("{0}: sold to {1} for {2:C0}", lot.Name, GetCompanyName(lot.CurrentBidderCompanyId), lot.CurrentBid)
        : GameLocalization.Format("{0}: passed without a sale", lot.Name);

    /// <summary>
    /// The first line is the title and the second the subtitle; the headings match the ones the
    /// queue preview styles as sections.
    /// </summary>
    private string BuildLotTooltip(AuctionLot lot)
    {
        // Blank strings separate the sections, and the lines are joined with newlines at the end.
        var lines = new List<string>
        {
            lot.Name,
            $"{GetKindLabel(lot.Kind)} · {GetStatusLabel(lot.Status)}"
        };
        if (!string.IsNullOrWhiteSpace(lot.Description))
            lines.Add(GameLocalization.DomainText(lot.Description));

        lines.Add("");
        lines.Add("BIDDING");
        lines.Add(GameLocalization.Format("Opening bid {0:C0}", lot.OpeningBid));
        if (lot.BuyNowPrice is { } buyNow)
            lines.Add(GameLocalization.Format("Buy It Now {0:C0} until the first bid", buyNow));
        if (lot.BidCount > 0)
            lines.Add(GameLocalization.Format("{0} bids; {1:C0} by {2}", lot.BidCount, lot.CurrentBid, GetCompanyName(lot.CurrentBidderCompanyId)));
        if (lot.SellerCompanyId is { } sellerId)
            lines.Add(GameLocalization.Format("Seller: {0}", GetCompanyName(sellerId)));

        // Freight and haulage lots list their quantity and resource only when a resource is set.
        // The delivery line differs: haulage gives route, deadline and reward, while freight says
        // where the winner may send it.
        if (lot.Kind is AuctionLotKind.Cargo or AuctionLotKind.HaulageContract && lot.CargoResource is { } resource)
        {
            lines.Add("");
            lines.Add("FREIGHT");
            lines.Add($"{lot.CargoQuantity} {GameLocalization.ResourceName(resource)}");
            lines.Add("");
            lines.Add("DELIVERY");
            lines.Add(lot.Kind == AuctionLotKind.HaulageContract
                ? GameLocalization.Format("{0} to {1} by {2} {3}; reward {4:C0}", GetCityName(lot.HaulageOriginCityId), GetCityName(lot.HaulageDestinationCityId),
                    GameLocalization.MonthName(lot.HaulageDeadlineMonth), lot.HaulageDeadlineYear, lot.HaulageReward)
                : GameLocalization.Text("The winner chooses its headquarters or one of its warehouses."));
        }

        // Train lots describe the base model only when its id is found among the train types. The
        // specification lines come from GetLotDetails, the same lines the live card shows.
        if (lot.Kind is AuctionLotKind.PrototypeTrain or AuctionLotKind.UsedTrain or AuctionLotKind.Blueprint
            && _state!.TrainTypes.TryGetValue(lot.BaseTrainTypeId, out var trainType))
        {
            lines.Add("");
            lines.Add("BASE MODEL");
            lines.Add(GameLocalization.Format("{0}: {1:0} kph, {2} seats, {3} freight", trainType.Name, trainType.SpeedKph, trainType.PassengerCapacity, trainType.CargoCapacity));
            lines.Add("");
            lines.Add("AUCTION SPECIFICATION");
            lines.AddRange(GetLotDetails(lot));
        }

        if (lot.Kind == AuctionLotKind.Blueprint)
        {
            lines.Add("");
            lines.Add("BLUEPRINT");
            lines.Add(GameLocalization.Format("{0} builds at {1:C0} each", lot.BlueprintBuildAllowance, lot.BlueprintBuildCost));
        }

        if (lot.Kind == AuctionLotKind.GovernmentConcession)
        {
            lines.Add("");
            lines.Add("AUCTION SPECIFICATION");
            lines.AddRange(GetLotDetails(lot));
        }

        // Settled lots end the tooltip with their outcome.
        if (lot.Status == AuctionLotStatus.Sold || lot.Status == AuctionLotStatus.Passed)
        {
            lines.Add("");
            lines.Add(FormatLotOutcome(lot));
        }
        return string.Join("\n", lines);
    }

    /// <summary>The particulars of the lot: the train's improvements, or the concession's bonus.</summary>
    private IEnumerable<string> GetLotDetails(AuctionLot lot)
    {
        // An iterator, enumerated anew by each caller. Kinds with no particulars yield nothing.
        if (lot.Kind is AuctionLotKind.PrototypeTrain or AuctionLotKind.UsedTrain or AuctionLotKind.Blueprint)
        {
            yield return GameLocalization.Format("Speed ×{0:0.00} · maintenance ×{1:0.00}", lot.SpeedMultiplier, lot.MaintenanceMultiplier);
            if (lot.PassengerCapacityBonus > 0)
                yield return GameLocalization.Format("+{0} passenger seats", lot.PassengerCapacityBonus);
            if (lot.CargoCapacityBonus > 0)
                yield return GameLocalization.Format("+{0} freight capacity", lot.CargoCapacityBonus);
        }
        else if (lot.Kind == AuctionLotKind.GovernmentConcession && lot.ModifierKind is { } kind)
        {
            // A concession with no modifier kind yields nothing.
            yield return GameLocalization.ModifierDescription(new LegacyCompanyModifier(kind, lot.ModifierPercent, lot.Name));
        }
        else if (lot.Kind == AuctionLotKind.HaulageContract)
        {
            // The description already names the cargo, the route and the deadline.
            yield return GameLocalization.Format("Reward on delivery: {0:C0}", lot.HaulageReward);
        }
    }

    // ---- Consignments tab ----

    private int GetConsignmentSignature()
    {
        // Covers the selected railway's own lots in the current sale, the pending queues by count,
        // and the railway's trains and warehouses, which fill the choice lists of the consignment
        // cards.
        var state = _state!;
        var house = state.AuctionHouse;
        var hash = new HashCode();
        hash.Add(_selectedCompanyId);
        hash.Add(house.CurrentSession?.Id);
        hash.Add(house.CurrentSession?.Status);
        hash.Add(house.CurrentSession?.Lots.Count);
        if (house.CurrentSession is { } session)
        {
            foreach (var lot in session.Lots.Where(lot => lot.SellerCompanyId == _selectedCompanyId))
                hash.Add(lot.Status);
        }
        hash.Add(house.PendingConsignments.Count);
        hash.Add(house.PendingCargoConsignments.Count);
        // Stock levels are left out of the hash. The freight card refreshes its figures through
        // _refreshFreightAvailability instead.
        if (_selectedCompanyId is { } companyId)
        {
            foreach (var train in state.CompanyTrains.Where(train => train.CompanyId == companyId))
                hash.Add(train.Id);
            foreach (var warehouse in state.Warehouses.Where(warehouse => warehouse.CompanyId == companyId))
                hash.Add(warehouse.Id);
        }
        hash.Add(GameLocalization.CurrentLanguageCode);
        return hash.ToHashCode();
    }

    private void RebuildConsignments()
    {
        var state = _state!;
        ClearChildren(_consignmentContent);
        // Dropped before the old card is freed so UpdateLiveControls does not call into it. The
        // freight card built below sets it again.
        _refreshFreightAvailability = null;
        // The commission rate is shown as a percentage, so a rate of 0.1 would read 10%.
        _consignmentContent.AddChild(CreateLabel(GameLocalization.Format(
            "Each railway may place one train or one freight lot in the next sale. The Auction House keeps {0:0}% of the winning bid and pays the rest to the seller.",
            AuctionHouseService.SellerCommissionRate * 100m), 13, GameTheme.MutedText));

        var company = GetSelectedCompany();
        if (company is null)
        {
            _consignmentContent.AddChild(CreateLabel(GameLocalization.Text("Only a railway you preside over can consign."), 14, GameTheme.MutedText));
            return;
        }

        var house = state.AuctionHouse;
        var session = house.CurrentSession;
        // Lots of this railway already under the hammer or settled in the current sale are shown,
        // but cannot be withdrawn.
        if (session is not null && session.Status != AuctionSessionStatus.Upcoming)
        {
            foreach (var lot in session.Lots.Where(lot => lot.SellerCompanyId == company.Id && lot.Kind != AuctionLotKind.Receivership))
            {
                _consignmentContent.AddChild(CreateLabel(GameLocalization.Format("In the {0} sale: {1} ({2})",
                    session.Year, lot.Name, GetStatusLabel(lot.Status)), 13, GameTheme.Text));
            }
        }

        // When the service reports that the railway cannot add another consignment, its existing
        // one is described with a withdraw button instead of the forms.
        if (!AuctionHouseService.CanCompanyAddConsignment(state, company.Id))
        {
            var (card, body) = CreateCard(GameTheme.SurfaceRaised, GameTheme.BorderStrong);
            body.AddChild(CreateLabel(GameLocalization.Format("{0}'s consignment", company.Name), 16, GameTheme.BrassBright));
            body.AddChild(CreateLabel(DescribeConsignment(company), 13, GameTheme.Text));
            var withdraw = new Button { Text = GameLocalization.Text("Withdraw consignment"), SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
            GameTheme.ApplyButton(withdraw);
            // The company id is captured so the withdraw command names this railway whatever is
            // selected when the button is pressed.
            Guid companyId = company.Id;
            withdraw.Pressed += () => Submit(new WithdrawAuctionConsignmentCommand(companyId),
                GameLocalization.Text("The consignment was withdrawn."));
            body.AddChild(withdraw);
            _consignmentContent.AddChild(card);
            return;
        }

        // The message depends on the current session. If it is still upcoming, a new consignment
        // joins it; otherwise the consignment waits for the next sale.
        _consignmentContent.AddChild(CreateLabel(session is { Status: AuctionSessionStatus.Upcoming }
            ? GameLocalization.Format("A consignment made now joins the {0} sale, which has not opened yet.", session.Year)
            : GameLocalization.Text("A consignment made now waits for the next sale."), 13, GameTheme.Text));
        _consignmentContent.AddChild(CreateTrainConsignmentCard(company));
        _consignmentContent.AddChild(CreateFreightConsignmentCard(company));
    }

    private string DescribeConsignment(Company company)
    {
        var state = _state!;
        var house = state.AuctionHouse;
        // Checks in order: a lot of this railway still upcoming in an upcoming sale, then a
        // pending train, then pending freight, and finally a generic line.
        if (house.CurrentSession is { Status: AuctionSessionStatus.Upcoming } session
            && session.Lots.FirstOrDefault(lot => lot.SellerCompanyId == company.Id && lot.Status == AuctionLotStatus.Upcoming) is { } listed)
        {
            return GameLocalization.Format("{0} is listed in the {1} sale, opening at {2:C0}{3}.", listed.Name, session.Year, listed.OpeningBid,
                listed.BuyNowPrice is { } price ? GameLocalization.Format(", Buy It Now {0:C0}", price) : "");
        }
        if (house.PendingConsignments.FirstOrDefault(consignment => consignment.SellerCompanyId == company.Id) is { } train)
        {
            // A train that can no longer be found falls back to a generic name.
            string trainName = state.CompanyTrains.FirstOrDefault(candidate => candidate.Id == train.TrainId) is { } listedTrain
                ? GetTrainName(listedTrain)
                : GameLocalization.Text("A train");
            return GameLocalization.Format("{0} waits for the next sale, opening at {1:C0}{2}.", trainName, train.OpeningBid,
                train.BuyNowPrice is { } price ? GameLocalization.Format(", Buy It Now {0:C0}", price) : "");
        }
        if (house.PendingCargoConsignments.FirstOrDefault(consignment => consignment.SellerCompanyId == company.Id) is { } cargo)
        {
            // Freight with no warehouse id was consigned from headquarters. A warehouse that can
            // no longer be found gets a generic name.
            string origin = cargo.WarehouseId is { } warehouseId
                ? state.Warehouses.FirstOrDefault(warehouse => warehouse.Id == warehouseId)?.Name ?? GameLocalization.Text("a warehouse")
                : GameLocalization.Text("the company headquarters");
            return GameLocalization.Format("{0} {1} from {2} wait for the next sale, opening at {3:C0}{4}.", cargo.Quantity,
                GameLocalization.ResourceName(cargo.Resource), origin, cargo.OpeningBid,
                cargo.BuyNowPrice is { } price ? GameLocalization.Format(", Buy It Now {0:C0}", price) : "");
        }
        return GameLocalization.Text("This railway already has a consignment in the next sale.");
    }

    private Control CreateTrainConsignmentCard(Company company)
    {
        var state = _state!;
        var (card, body) = CreateCard(GameTheme.Surface, GameTheme.Border);
        body.AddChild(CreateLabel(GameLocalization.Text("Consign a train"), 16, GameTheme.BrassBright));
        // Trains already listed are left out, so the same train cannot be offered twice from here.
        var trains = state.CompanyTrains
            .Where(train => train.CompanyId == company.Id && !AuctionHouseService.IsTrainListed(state, train.Id))
            .OrderBy(GetTrainName)
            .ToList();
        if (trains.Count == 0)
        {
            body.AddChild(CreateLabel(GameLocalization.Text("This railway has no train to offer."), 13, GameTheme.MutedText));
            return card;
        }

        var train = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 32) };
        foreach (var candidate in trains)
            train.AddItem(GameLocalization.DomainText(GetTrainName(candidate)));
        body.AddChild(train);
        var (opening, buyNowEnabled, buyNow) = AddPriceRow(body);
        var consign = new Button { Text = GameLocalization.Text("Consign train"), SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        GameTheme.ApplyAccentButton(consign);
        Guid companyId = company.Id;
        consign.Pressed += () =>
        {
            // Items were added in the same order as the trains list, so the selected index is the
            // list index. -1 means nothing is chosen.
            if (train.Selected < 0 || train.Selected >= trains.Count)
                return;
            var chosen = trains[train.Selected];
            // The Buy It Now price is sent only when its box is ticked, and null otherwise.
            Submit(new ListTrainForAuctionCommand(companyId, chosen.Id, (decimal)opening.Value,
                    buyNowEnabled.ButtonPressed ? (decimal)buyNow.Value : null),
                GameLocalization.Format("{0} was consigned to the Auction House.", GetTrainName(chosen)));
        };
        body.AddChild(consign);
        return card;
    }

    private Control CreateFreightConsignmentCard(Company company)
    {
        var state = _state!;
        var (card, body) = CreateCard(GameTheme.Surface, GameTheme.Border);
        body.AddChild(CreateLabel(GameLocalization.Text("Consign freight"), 16, GameTheme.BrassBright));

        var warehouses = state.Warehouses
            .Where(warehouse => warehouse.CompanyId == company.Id)
            .OrderBy(warehouse => warehouse.Name)
            .ToList();
        // Only resources the market trades and a warehouse can store are offered.
        var resources = state.CargoMarket.TradedResources.Where(Warehouse.CanStore).ToList();
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 10);
        body.AddChild(row);
        var source = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 32) };
        source.AddItem(GameLocalization.Text("Company headquarters"));
        foreach (var warehouse in warehouses)
            source.AddItem(GameLocalization.DomainText(warehouse.Name));
        row.AddChild(source);
        var resource = new OptionButton { CustomMinimumSize = new Vector2(160, 32) };
        foreach (var candidate in resources)
            resource.AddItem(GameLocalization.ResourceName(candidate));
        row.AddChild(resource);
        // The real upper limit is set by RefreshAvailability below.
        var quantity = new SpinBox { MinValue = 1, MaxValue = 1, Step = 1, Value = 1, CustomMinimumSize = new Vector2(110, 32) };
        row.AddChild(quantity);
        var availability = CreateLabel("", 12, GameTheme.MutedText);
        body.AddChild(availability);
        var (opening, buyNowEnabled, buyNow) = AddPriceRow(body);
        var consign = new Button { Text = GameLocalization.Text("Consign freight"), SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        GameTheme.ApplyAccentButton(consign);
        body.AddChild(consign);

        Guid companyId = company.Id;
        // Item 0 of the source list is headquarters, so warehouse k sits at item k and maps to
        // warehouses[k - 1].
        Warehouse? SelectedWarehouse() => source.Selected > 0 && source.Selected <= warehouses.Count ? warehouses[source.Selected - 1] : null;
        ResourceType? SelectedResource() => resource.Selected >= 0 && resource.Selected < resources.Count ? resources[resource.Selected] : null;
        // Headquarters and warehouse lots have different size limits, and only unreserved stock
        // can be offered.
        void RefreshAvailability()
        {
            if (!GodotObject.IsInstanceValid(quantity) || SelectedResource() is not { } chosen)
                return;
            var warehouse = SelectedWarehouse();
            // Headquarters stock comes from the auction service. Warehouse stock is floored to
            // whole units, so 12.7 available reads as 12.
            int available = warehouse is null
                ? AuctionHouseService.GetHeadquartersFreightAvailableStock(state, companyId, chosen)
                : (int)Math.Floor(warehouse.GetAvailableStock(chosen));
            int limit = warehouse is null ? AuctionHouseService.MaximumHeadquartersCargoConsignment : AuctionHouseService.MaximumWarehouseCargoConsignment;
            // The lot size is the smaller of the stock and the limit. With nothing available the
            // maximum is 0: the box keeps a maximum of 1 to stay a valid range, and the button is
            // disabled.
            int maximum = Math.Min(available, limit);
            quantity.MaxValue = Math.Max(1, maximum);
            consign.Disabled = maximum <= 0;
            availability.Text = GameLocalization.Format("{0} unreserved {1} available; at most {2} in one lot.", available, GameLocalization.ResourceName(chosen), limit);
        }
        source.ItemSelected += _ => RefreshAvailability();
        resource.ItemSelected += _ => RefreshAvailability();
        _refreshFreightAvailability = RefreshAvailability;
        // Run once now so the first view shows real figures.
        RefreshAvailability();

        consign.Pressed += () =>
        {
            if (SelectedResource() is not { } chosen)
                return;
            int units = (int)quantity.Value;
            decimal openingBid = (decimal)opening.Value;
            decimal? buyNowPrice = buyNowEnabled.ButtonPressed ? (decimal)buyNow.Value : null;
            // A chosen warehouse sends the warehouse command, and headquarters sends the
            // headquarters command.
            ICommand command = SelectedWarehouse() is { } warehouse
                ? new ListWarehouseCargoForAuctionCommand(companyId, warehouse.Id, chosen, units, openingBid, buyNowPrice)
                : new ListHeadquartersCargoForAuctionCommand(companyId, chosen, units, openingBid, buyNowPrice);
            Submit(command, GameLocalization.Format("{0} {1} were consigned to the Auction House.", units, GameLocalization.ResourceName(chosen)));
        };
        return card;
    }

    /// <summary>Opening bid and an optional Buy It Now price, which may not be below the opening bid.</summary>
    private static (SpinBox Opening, CheckBox BuyNowEnabled, SpinBox BuyNow) AddPriceRow(VBoxContainer body)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 10);
        body.AddChild(row);
        string currency = CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
        var openingCaption = CreateLabel(GameLocalization.Text("Opening bid"), 13, GameTheme.MutedText);
        openingCaption.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        row.AddChild(openingCaption);
        // The rules accept opening bids from 5 and round them to the bidding increments.
        var opening = new SpinBox { MinValue = 5, MaxValue = 1000000, Step = 5, Value = 100, Prefix = currency, CustomMinimumSize = new Vector2(130, 32) };
        row.AddChild(opening);
        var buyNowEnabled = new CheckBox { Text = GameLocalization.Text("Buy It Now") };
        row.AddChild(buyNowEnabled);
        // Starts read-only and becomes editable only while the checkbox is ticked.
        var buyNow = new SpinBox { MinValue = 5, MaxValue = 1000000, Step = 5, Value = 200, Prefix = currency, Editable = false, CustomMinimumSize = new Vector2(130, 32) };
        row.AddChild(buyNow);
        buyNowEnabled.Toggled += enabled => buyNow.Editable = enabled;
        // Raising the opening bid raises the Buy It Now minimum with it. Godot's Range clamps the
        // current value up, so an opening bid of 300 lifts a price of 200 to 300.
        opening.ValueChanged += value => buyNow.MinValue = value;
        return (opening, buyNowEnabled, buyNow);
    }

    // ---- Blueprints tab ----

    private int GetBlueprintSignature()
    {
        // Built counts are hashed so a build redraws the remaining-builds line. The button's
        // enabled state follows funds through UpdateLiveControls.
        var hash = new HashCode();
        hash.Add(_selectedCompanyId);
        foreach (var blueprint in _state!.AuctionHouse.Blueprints.Where(blueprint => blueprint.CompanyId == _selectedCompanyId))
        {
            hash.Add(blueprint.Id);
            hash.Add(blueprint.BuiltCount);
        }
        hash.Add(GameLocalization.CurrentLanguageCode);
        return hash.ToHashCode();
    }

    private void RebuildBlueprints()
    {
        var state = _state!;
        ClearChildren(_blueprintContent);
        // The list is cleared along with the old cards so UpdateLiveControls does not hold buttons
        // that are being freed.
        _blueprintButtons.Clear();
        _blueprintContent.AddChild(CreateLabel(GameLocalization.Text(
            "Blueprints won at auction let a railway build its own improved trains, a fixed number of times and at a fixed cost."), 13, GameTheme.MutedText));
        var company = GetSelectedCompany();
        var blueprints = company is null
            ? new List<TrainBlueprint>()
            : state.AuctionHouse.Blueprints.Where(blueprint => blueprint.CompanyId == company.Id).OrderBy(blueprint => blueprint.Name).ToList();
        if (blueprints.Count == 0)
        {
            _blueprintContent.AddChild(CreateLabel(GameLocalization.Text("No blueprints are held."), 14, GameTheme.MutedText));
            return;
        }

        foreach (var blueprint in blueprints)
        {
            var (card, body) = CreateCard(GameTheme.Surface, GameTheme.Border);
            body.AddChild(CreateLabel(GameLocalization.DomainText(blueprint.Name), 16, GameTheme.BrassBright));
            // When the train type is unknown, the base model is shown by its raw type id.
            string model = state.TrainTypes.TryGetValue(blueprint.BaseTrainTypeId, out var trainType) ? trainType.Name : blueprint.BaseTrainTypeId;
            body.AddChild(CreateLabel(GameLocalization.Format("Based on the {0} · speed ×{1:0.00} · maintenance ×{2:0.00}", model, blueprint.SpeedMultiplier, blueprint.MaintenanceMultiplier), 12, GameTheme.MutedText));
            if (blueprint.PassengerCapacityBonus > 0 || blueprint.CargoCapacityBonus > 0)
                body.AddChild(CreateLabel(GameLocalization.Format("+{0} passenger seats · +{1} freight capacity", blueprint.PassengerCapacityBonus, blueprint.CargoCapacityBonus), 12, GameTheme.MutedText));
            body.AddChild(CreateLabel(GameLocalization.Format("{0} of {1} builds remaining · {2:C0} each", blueprint.BuildsRemaining, blueprint.BuildAllowance, blueprint.BuildCost), 13, GameTheme.Text));
            var build = new Button { Text = GameLocalization.Format("Build for {0:C0}", blueprint.BuildCost), SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
            GameTheme.ApplyAccentButton(build);
            // Values are copied into locals before the closure, so each button sends the id and
            // name of its own blueprint.
            Guid companyId = blueprint.CompanyId;
            Guid blueprintId = blueprint.Id;
            string blueprintName = blueprint.Name;
            build.Pressed += () => Submit(new BuildBlueprintTrainCommand(companyId, blueprintId),
                GameLocalization.Format("A train was built from {0}.", blueprintName));
            body.AddChild(build);
            _blueprintButtons.Add((build, blueprint));
            _blueprintContent.AddChild(card);
        }
    }

    // ---- Commands ----

    /// <summary>
    /// Sends a command through Main; a refusal from the rules is shown in the panel rather than
    /// closing it.
    /// </summary>
    private void Submit(ICommand command, string confirmation)
    {
        // Feedback is set only after the handler returns. A refusal thrown as
        // InvalidOperationException replaces it with the exception message, shown in red. Other
        // exception types are not caught here.
        try
        {
            CommandRequested?.Invoke(command);
            _feedback = confirmation;
            _feedbackIsError = false;
        }
        catch (InvalidOperationException exception)
        {
            _feedback = exception.Message;
            _feedbackIsError = true;
        }
        // The forced refresh draws the result of the command and the feedback line at once.
        Refresh(force: true);
    }

    private void SubmitPlayerChoice(Func<Guid, ICommand> create)
    {
        if (_localPlayerId is not { } playerId)
            return;
        // An empty confirmation hides the feedback line, so the toggles show no message unless the
        // rules refuse them.
        Submit(create(playerId), "");
    }

    // ---- Helpers ----

    private string GetCompanyName(Guid? companyId)
    {
        // Falls back to a neutral name when the id is null or no longer matches a company.
        if (companyId is { } id && _state?.Companies.FirstOrDefault(company => company.Id == id) is { } company)
            return company.Name;
        return GameLocalization.Text("another railway");
    }

    /// <summary>
    /// A dash is shown for a null id or a city not found in the world.
    /// </summary>
    private string GetCityName(Guid? cityId) => cityId is { } id && _state?.World.Cities.FirstOrDefault(city => city.Id == id) is { } city
        ? city.Name
        : "-";

    /// <summary>
    /// Uses the train's own name, then its type's name, then a generic word.
    /// </summary>
    private string GetTrainName(CompanyTrain train) => !string.IsNullOrWhiteSpace(train.Name)
        ? train.Name
        : _state!.TrainTypes.TryGetValue(train.TrainTypeId, out var trainType) ? trainType.Name : GameLocalization.Text("Train");

    /// <summary>
    /// Kinds not listed here read as Lot.
    /// </summary>
    private static string GetKindLabel(AuctionLotKind kind) => GameLocalization.Text(kind switch
    {
        AuctionLotKind.PrototypeTrain => "Prototype train",
        AuctionLotKind.Blueprint => "Train blueprint",
        AuctionLotKind.UsedTrain => "Used train",
        AuctionLotKind.Cargo => "Freight",
        AuctionLotKind.GovernmentConcession => "Government concession",
        AuctionLotKind.HaulageContract => "Haulage commission",
        AuctionLotKind.Receivership => "Railway in receivership",
        _ => "Lot"
    });

    /// <summary>
    /// Statuses not listed fall back to the enum name, which is passed through localization like
    /// the rest.
    /// </summary>
    private static string GetStatusLabel(AuctionLotStatus status) => GameLocalization.Text(status switch
    {
        AuctionLotStatus.Upcoming => "Upcoming",
        AuctionLotStatus.Live => "Live",
        AuctionLotStatus.Sold => "Sold",
        AuctionLotStatus.Passed => "Passed",
        _ => status.ToString()
    });

    private VBoxContainer CreateTabContent(string name)
    {
        // Horizontal scrolling is off, so wrapped labels fit the tab's width and only vertical
        // scrolling is used.
        var scroll = new ScrollContainer
        {
            Name = name,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        // Added straight to the tab container, so each scroll area becomes one tab.
        _tabs.AddChild(scroll);
        var margin = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", 12);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", 14);
        scroll.AddChild(margin);
        var content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        content.AddThemeConstantOverride("separation", 8);
        margin.AddChild(content);
        return content;
    }

    /// <summary>
    /// Returns the outer panel to add to a parent and the inner column to fill.
    /// </summary>
    private static (PanelContainer Card, VBoxContainer Body) CreateCard(Color background, Color border)
    {
        var card = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var style = GameTheme.Panel(background, border, 6);
        style.ContentMarginLeft = style.ContentMarginRight = 14;
        style.ContentMarginTop = style.ContentMarginBottom = 12;
        card.AddThemeStyleboxOverride("panel", style);
        var body = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 7);
        card.AddChild(body);
        return (card, body);
    }

    /// <summary>
    /// The value label is handed back so a caller can update it later, as the live card does with
    /// the time left.
    /// </summary>
    private static Control CreateMetric(string caption, string value, out Label valueLabel)
    {
        var cell = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var style = GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, 5);
        style.ContentMarginLeft = style.ContentMarginRight = 10;
        style.ContentMarginTop = style.ContentMarginBottom = 6;
        style.ShadowSize = 0;
        cell.AddThemeStyleboxOverride("panel", style);
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 1);
        cell.AddChild(stack);
        stack.AddChild(CreateLabel(caption, 11, GameTheme.MutedText));
        valueLabel = CreateLabel(value, 17, GameTheme.Text);
        stack.AddChild(valueLabel);
        return cell;
    }

    private static CheckBox CreateToggle(string text, string tooltip)
    {
        var toggle = new CheckBox
        {
            Text = GameLocalization.Text(text),
            TooltipText = GameLocalization.Text(tooltip)
        };
        toggle.AddThemeColorOverride("font_color", GameTheme.Text);
        toggle.AddThemeFontSizeOverride("font_size", 13);
        return toggle;
    }

    private static Label CreateSectionLabel(string text)
    {
        var label = CreateLabel(text, 15, GameTheme.Brass);
        label.CustomMinimumSize = new Vector2(0, 28);
        label.VerticalAlignment = VerticalAlignment.Bottom;
        return label;
    }

    /// <summary>
    /// Every label wraps on word boundaries and expands across its row.
    /// </summary>
    private static Label CreateLabel(string text, int fontSize, Color color)
    {
        var label = new Label
        {
            Text = text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(label, fontSize: fontSize);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    private static void ClearChildren(Node node)
    {
        // Children are detached first so the rebuilt rows do not sit beside ones waiting to be
        // freed at the end of the frame.
        foreach (Node child in node.GetChildren())
        {
            node.RemoveChild(child);
            child.QueueFree();
        }
    }
}
