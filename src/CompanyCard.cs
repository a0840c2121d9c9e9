/*
 * Shows one railway company as a clickable summary card and turns its button and menu clicks into
 * signals that carry the company id. _Ready looks up the scene nodes and builds the rest in code:
 * the identity header, the stat tiles, the stacked button captions and the construction menus. The
 * owner calls SetCompany with a company and view flags. SetCompany hashes all of them and returns
 * early when nothing changed; otherwise it refreshes texts, tooltips and menu checks. It then ends
 * in ApplySelectionState, which sets the border, the collapsed or expanded visibility, the sizes
 * and the fonts. The collapse state is shared by SetCompany, the header toggle (which only
 * collapses) and _GuiInput (which expands on click before reporting selection).
 */
using Godot;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.UI;
using ValteBex.Map;
using System;
using System.Collections.Generic;

public partial class CompanyCard : Panel
{
	/// <summary>
	/// Each signal passes the company id as a string; the listener outside the card performs the
	/// trade, construction or navigation.
	/// </summary>
	[Signal] public delegate void TradeSharesRequestedEventHandler(string companyId);
	/// <summary>
	/// constructionMode is a TrackConstructionMode value cast to int, taken straight from the id of
	/// the pressed menu item.
	/// </summary>
	[Signal] public delegate void LayTrackRequestedEventHandler(string companyIdText, int constructionMode);
	/// <summary>
	/// facilityType is the pressed menu item id: 100 for a station and 101 for a warehouse, the ids
	/// added in _Ready.
	/// </summary>
	[Signal] public delegate void FacilityConstructionRequestedEventHandler(string companyIdText, int facilityType);
	[Signal] public delegate void InfoRequestedEventHandler(string companyIdText);
	[Signal] public delegate void TrainsRequestedEventHandler(string companyIdText);
	/// <summary>
	/// Raised on a left press on the card area that no child button takes.
	/// </summary>
	[Signal] public delegate void SelectedEventHandler(string companyId);
	[Signal] public delegate void TakeoverWarningAcknowledgedEventHandler(string companyId);

	/// <summary>
	/// Hash of every input of the last SetCompany call that refreshed the view. Starting at
	/// int.MinValue makes a first call unlikely to match, so it normally forces a full refresh.
	/// </summary>
	private int _viewSignature = int.MinValue;
	private bool _isSelected;
	/// <summary>
	/// Set by SetCompany when the local player holds a strict majority; ApplySelectionState shows
	/// the badge only while this is true and the card is expanded.
	/// </summary>
	private bool _hasMajority;
	/// <summary>
	/// True only when the caller allows collapsing and the player cannot manage the company; while
	/// false, SetCompany forces _isCollapsed back to false.
	/// </summary>
	private bool _canCollapse;
	private bool _isCollapsed;
	/// <summary>
	/// Stays brass until SetCompany supplies the company colour, so the first ApplySelectionState
	/// from ApplyCardTheme still has an accent to blend.
	/// </summary>
	private Color _companyColor = GameTheme.Brass;
	/// <summary>
	/// The stat dictionaries share the keys of PrimaryStatKeys and are filled once by
	/// BuildStatGrid; SetStat ignores any key missing here.
	/// </summary>
	private readonly Dictionary<string, Label> _statNameLabels = new();
	private readonly Dictionary<string, Label> _statValueLabels = new();
	private readonly Dictionary<string, PanelContainer> _statTiles = new();
	/// <summary>
	/// Per action button: the caption and icon recorded by ConfigureActionButton, and the overlay
	/// that shows them stacked. ApplyActionButtonLayout walks the caption map to reach every
	/// button.
	/// </summary>
	private readonly Dictionary<Button, string> _actionButtonLabels = new();
	private readonly Dictionary<Button, Texture2D> _actionButtonIcons = new();
	private readonly Dictionary<Button, Control> _stackedButtonContents = new();
	/// <summary>
	/// The order sets the tile order in the two-column grid: Treasury and Share Price on the first
	/// row, Net revenue and Operations on the second.
	/// </summary>
	private static readonly string[] PrimaryStatKeys = ["Treasury", "Share Price", "Net revenue", "Operations"];

	private Label _companyName;
	private GridContainer _statsGrid;
	private ColorRect _colorSwatch;
	private Button _tradeSharesButton;
	private MenuButton _layTrackButton;
	private PopupMenu _trackMenu;
	private PopupMenu _tunnelMenu;
	private PopupMenu _bridgeMenu;
	private Button _trainsButton;
	private Button _infoButton;
	private Company _company;
	private string _companyId;
	private HBoxContainer _identityRow;
	private Label _presidentLabel;
	private Label _statusLabel;
	private CompanyFinancialStatusBadge _statusPanel;
	private Label _secondarySummaryLabel;
	private HBoxContainer _buttonContainer;
	private HBoxContainer _compactMetricsRow;
	private Label _compactTreasuryValue;
	private Control _compactTreasuryPanel;
	private Label _compactSharePriceValue;
	private Label _collapsedSharePriceLabel;
	private Button _collapseToggle;
	private TakeoverWarningIcon _takeoverWarningIcon;
	private PanelContainer _majorityBadge;
	private Label _majorityBadgeLabel;

	/// <summary>
	/// These properties expose inner controls so outside code can reach them without walking the
	/// node tree.
	/// </summary>
	public Control ConstructionControl => _layTrackButton;

	public Control TradeSharesControl => _tradeSharesButton;

	public Control InfoControl => _infoButton;

	public Control TrainsControl => _trainsButton;

	public Control TakeoverWarningControl => _takeoverWarningIcon;

	public Control TreasuryControl => _compactTreasuryPanel;

	/// <summary>
	/// A card that cannot collapse counts as expanded whatever _isCollapsed holds.
	/// </summary>
	public bool IsExpanded => !_canCollapse || !_isCollapsed;

	public Control ExpansionControl => this;

	public override void _Ready()
	{
		_companyName = GetNode<Label>("MarginContainer/VBoxContainer/CompanyName");
		_statsGrid = GetNode<GridContainer>("MarginContainer/VBoxContainer/StatsGrid");
		_colorSwatch = GetNode<ColorRect>("MarginContainer/VBoxContainer/ColorSwatch");
		_tradeSharesButton = GetNode<Button>("MarginContainer/VBoxContainer/ButtonContainer/TradeSharesButton");
		_layTrackButton = GetNode<MenuButton>("MarginContainer/VBoxContainer/ButtonContainer/LayTrackButton");
		_trainsButton = GetNode<Button>("MarginContainer/VBoxContainer/ButtonContainer/TrainsButton");
		_infoButton = GetNode<Button>("MarginContainer/VBoxContainer/ButtonContainer/InfoButton");
		_buttonContainer = GetNode<HBoxContainer>("MarginContainer/VBoxContainer/ButtonContainer");
		// These texts are cleared again once ApplyCardTheme reaches ApplySelectionState, which
		// empties each button's own text in favour of the stacked caption overlay; the tooltips
		// stay.
		_tradeSharesButton.Text = "Shares";
		_tradeSharesButton.TooltipText = "TRADE SHARES\nBuy issued or public-market shares,\nor sell shares you own.";
		_layTrackButton.Text = "Construction";
		_layTrackButton.Flat = false;
		_trainsButton.Text = "Trains";
		_infoButton.Text = "Details";
		_infoButton.TooltipText = "COMPANY DETAILS\nOpen the full company panel.";
		_trainsButton.TooltipText = "TRAINS\nOpen this company's train depot.";
		_layTrackButton.TooltipText = "CONSTRUCTION\nBuild track, tunnels, bridges, stations and warehouses.";
		// BuildIdentityHeader must run before ApplyCardTheme. ApplyCardTheme ends in
		// ApplySelectionState, which uses the toggle, labels, badge and rows the header creates.
		BuildIdentityHeader();
		ApplyCardTheme();
		_tradeSharesButton.Pressed += OnTradeSharesPressed;
		_trainsButton.Pressed += OnTrainsPressed;
		_infoButton.Pressed += OnInfoPressed;
		// The root popup holds three submenus, Track Works and the two facility items; each item
		// id doubles as the request code sent in a signal.
		var popup = _layTrackButton.GetPopup();
		_trackMenu = CreateTrackTypeSubmenu(popup, "TrackMenu", "Track", TrackConstructionMode.LayTrack, TrackConstructionMode.LayDoubleTrack);
		_tunnelMenu = CreateTrackTypeSubmenu(popup, "TunnelMenu", "Tunnel", TrackConstructionMode.BuildTunnel, TrackConstructionMode.BuildDoubleTunnel);
		_bridgeMenu = CreateTrackTypeSubmenu(popup, "BridgeMenu", "Major Bridge", TrackConstructionMode.BuildBridge, TrackConstructionMode.BuildDoubleBridge);
		// Track Works sits in the root menu with its TrackConstructionMode value as id, so it
		// takes the track-request branch below.
		popup.AddCheckItem("Track Works", (int)TrackConstructionMode.TrackWorks);
		popup.AddSeparator();
		// Ids 100 and 101 mark facilities. SetCompany rewrites the station label with the current
		// station cost, while the warehouse price stays as set here.
		popup.AddCheckItem($"Build Station ({150m:C0})", 100);
		popup.AddCheckItem($"Build Warehouse ({1000m:C0})", 101);
		// Handles only the root items; submenu items report through their own handlers from
		// CreateTrackTypeSubmenu. Ids of 100 or more become facility requests and lower ids are
		// sent as construction modes, so every mode placed in this menu must stay below 100.
		// Nothing is sent until SetCompany has stored a company.
		popup.IdPressed += id =>
		{
			if (_company == null)
				return;
			if (id >= 100)
				EmitSignal(SignalName.FacilityConstructionRequested, _company.Id.ToString(), (int)id);
			else
				EmitSignal(SignalName.LayTrackRequested, _company.Id.ToString(), (int)id);
		};
		// Runs after all children are built, so the recursive pass covers the header, tiles and
		// button overlays. It leaves only buttons and the card taking the mouse, so clicks on
		// labels and panels reach _GuiInput.
		ConfigureMouseInput(this);
		// The recursive pass above set this panel to Ignore; setting Stop afterwards lets its help
		// cursor and tooltip work.
		_compactTreasuryPanel.MouseFilter = MouseFilterEnum.Stop;
		_compactTreasuryPanel.MouseDefaultCursorShape = CursorShape.Help;
		_compactTreasuryPanel.TooltipText = "COMPANY TREASURY\nBelongs to this railway. Pays for track, trains, stations,\noperations and company share buybacks. It cannot buy shares for you.";
		MouseDefaultCursorShape = CursorShape.PointingHand;
	}

	/// <summary>
	/// A left press first expands a collapsed card, then reports selection. AcceptEvent keeps the
	/// click from travelling further. Buttons stop their own clicks, so presses on them never
	/// arrive here.
	/// </summary>
	public override void _GuiInput(InputEvent inputEvent)
	{
		if (inputEvent is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left && mouse.Pressed)
		{
			if (_canCollapse && _isCollapsed)
			{
				_isCollapsed = false;
				ApplySelectionState();
			}
			OnSelected();
			AcceptEvent();
		}
	}

	/// <summary>
	/// The owner may call this repeatedly, because unchanged input returns early. When
	/// isFinanciallyDistressed is null, it falls back to company.IsInsolvent. Defaults such as a
	/// station cost of 150 and the summary label "HQ" apply when arguments are omitted.
	/// </summary>
	public void SetCompany(Company company, string headquartersName = null, bool canTradeShares = false, bool canManage = false, decimal administrationCost = 0m,
		int activeServices = 0, bool isLayingTrack = false, TrackConstructionMode constructionMode = TrackConstructionMode.LayTrack,
		int activeFacilityType = 0, decimal stationBuildCost = 150m, string summaryLabel = "HQ",
		string presidentName = null, bool isSelected = false, bool canCollapse = false, bool startCollapsed = false,
		string takeoverWarning = null, int localPlayerUnits = 0, bool isUnderAuction = false, bool? isFinanciallyDistressed = null)
	{
		var id = company.Id.ToString();
		// Compares with the id stored by the last full refresh; it decides whether the collapse
		// state resets to startCollapsed.
		var companyChanged = _companyId != id;
		_company = company;
		var distressedForDisplay = isFinanciallyDistressed ?? company.IsInsolvent;
		// A player who can manage the company always sees it expanded. When collapsing is allowed,
		// a newly shown company starts in the caller's startCollapsed state, while the same
		// company keeps the state the player last chose.
		_canCollapse = canCollapse && !canManage;
		if (!_canCollapse)
			_isCollapsed = false;
		else if (companyChanged)
			_isCollapsed = startCollapsed;
		// Every value the view depends on goes into the signature. The locale is included, so a
		// language switch redraws localized text. _isCollapsed is included, so a collapse reset
		// above still redraws. The colour string compares case-insensitively, so "#ff0000" and
		// "#FF0000" give the same signature.
		var hash = new HashCode();
		hash.Add(company.Id);
		hash.Add(company.Name, StringComparer.Ordinal);
		hash.Add(company.Color, StringComparer.OrdinalIgnoreCase);
		hash.Add(company.Treasury);
		hash.Add(company.Operations);
		hash.Add(company.OperatingRevenue);
		hash.Add(company.UnitPrice);
		hash.Add(company.ConsecutiveInsolventMonths);
		hash.Add(distressedForDisplay);
		hash.Add(company.IsInReceivership);
		hash.Add(isUnderAuction);
		hash.Add(headquartersName, StringComparer.Ordinal);
		hash.Add(canTradeShares);
		hash.Add(canManage);
		hash.Add(administrationCost);
		hash.Add(activeServices);
		hash.Add(isLayingTrack);
		hash.Add(constructionMode);
		hash.Add(activeFacilityType);
		hash.Add(summaryLabel, StringComparer.Ordinal);
		hash.Add(presidentName, StringComparer.Ordinal);
		hash.Add(isSelected);
		hash.Add(canCollapse);
		hash.Add(_isCollapsed);
		hash.Add(takeoverWarning, StringComparer.Ordinal);
		hash.Add(localPlayerUnits);
		hash.Add(TranslationServer.GetLocale(), StringComparer.Ordinal);
		var signature = hash.ToHashCode();
		// Identical inputs leave every label, menu and style untouched; a hash collision would
		// also skip the refresh.
		if (_viewSignature == signature)
			return;
		_viewSignature = signature;
		_companyColor = GetCompanyColor(company.Color);
		_isSelected = isSelected;
		_companyName.Text = GameLocalization.DomainText(company.Name);
		_companyName.AddThemeColorOverride("font_color", new Color("#E9D59B"));
		_presidentLabel.Text = GameLocalization.Format("COMPANY_CARD_LEADERSHIP", GameLocalization.DomainText(headquartersName ?? "-"), GameLocalization.DomainText(presidentName ?? "-"));
		_colorSwatch.Color = _companyColor;
		_companyId = id;
		// The warning icon is hidden for null, empty or whitespace-only warnings.
		_takeoverWarningIcon.Visible = !string.IsNullOrWhiteSpace(takeoverWarning);
		var warningTooltip = takeoverWarning ?? "";
		if (!string.Equals(_takeoverWarningIcon.TooltipText, warningTooltip, StringComparison.Ordinal))
			_takeoverWarningIcon.TooltipText = GameLocalization.DomainText(warningTooltip);
		// Strict majority of issued units. With 51 of 100, 102 > 100 holds and the badge reads
		// "51%"; with 50 of 100, 100 > 100 fails. The IssuedUnits > 0 check also keeps the
		// division below from running on zero units.
		_hasMajority = company.IssuedUnits > 0 && localPlayerUnits * 2 > company.IssuedUnits;
		if (_hasMajority)
		{
			var percent = (decimal)localPlayerUnits / company.IssuedUnits;
			_majorityBadgeLabel.Text = $"{percent:P0}";
			_majorityBadge.TooltipText = GameLocalization.Format("COMPANY_CARD_MAJORITY_TOOLTIP", localPlayerUnits, company.IssuedUnits, percent);
		}
		// The card counts as operating when the caller reports at least one active service,
		// whatever company.Operations holds.
		var operatingCompany = activeServices > 0;
		// Status text priority: receivership first (auction or plain), then distress with the
		// month count, then running services, then no services.
		_statusLabel.Text = company.IsInReceivership
			? GameLocalization.Text(isUnderAuction ? "COMPANY_CARD_UNDER_AUCTION" : "COMPANY_CARD_RECEIVERSHIP")
			: distressedForDisplay
				? GameLocalization.Format("COMPANY_CARD_DISTRESS", company.ConsecutiveInsolventMonths)
				: operatingCompany
					? GameLocalization.Format("COMPANY_CARD_SERVICES_RUNNING", activeServices)
					: GameLocalization.Text("COMPANY_CARD_NO_SERVICES");
		// Only a distressed or receivership company gets an explanatory tooltip. With an empty
		// tooltip the panel ignores the mouse, so it neither blocks clicks nor shows the help
		// cursor.
		_statusPanel.TooltipText = distressedForDisplay || company.IsInReceivership
			? CompanyFinancialStatusBadge.GetTooltip(company, isUnderAuction)
			: "";
		_statusPanel.MouseFilter = string.IsNullOrWhiteSpace(_statusPanel.TooltipText) ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
		_statusPanel.MouseDefaultCursorShape = string.IsNullOrWhiteSpace(_statusPanel.TooltipText) ? CursorShape.Arrow : CursorShape.Help;
		// Text and panel colours follow distress first, then operating state; receivership alone
		// does not change them.
		_statusLabel.AddThemeColorOverride("font_color", distressedForDisplay ? GameTheme.Danger : operatingCompany ? new Color("#A7D7A2") : new Color("#AFC6E8"));
		_statusPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(distressedForDisplay ? new Color("#321719") : operatingCompany ? new Color("#17291B") : new Color("#172337"), distressedForDisplay ? new Color("#77343A") : operatingCompany ? new Color("#355B3B") : new Color("#345172"), 5));
		SetStat("Treasury", FormatMoney(company.Treasury), distressedForDisplay ? GameTheme.Danger : GameTheme.Text);
		SetStat("Share Price", FormatMoney(company.UnitPrice), GameTheme.BrassBright);
		_compactTreasuryValue.Text = FormatMoney(company.Treasury);
		_compactSharePriceValue.Text = FormatMoney(company.UnitPrice);
		_collapsedSharePriceLabel.Text = FormatSharePrice(company.UnitPrice);
		SetStat("Net revenue", FormatMoney(company.OperatingRevenue),
			company.OperatingRevenue < 0m ? GameTheme.Danger : GameTheme.Text);
		// Shows active services against the company's Operations figure, for example "3 / 5".
		SetStat("Operations", $"{activeServices} / {company.Operations}");
		_secondarySummaryLabel.Text = GameLocalization.Format("COMPANY_CARD_ADMIN_YEAR", administrationCost);
		_secondarySummaryLabel.TooltipText = GameLocalization.Format("COMPANY_CARD_ADMIN_TOOLTIP", summaryLabel, GameLocalization.DomainText(headquartersName ?? "-"), administrationCost);
		_tradeSharesButton.Disabled = !canTradeShares;
		_layTrackButton.Disabled = !canManage;
		// ApplySelectionState at the end clears this text again for the stacked caption layout.
		_layTrackButton.Text = "Construction";
		// GetItemIndex returns -1 when no item has the id, so the label is only rewritten when the
		// station item exists.
		int stationIndex = _layTrackButton.GetPopup().GetItemIndex(100);
		if (stationIndex >= 0)
			_layTrackButton.GetPopup().SetItemText(stationIndex, $"Build Station ({stationBuildCost:C0})");
		UpdateConstructionMenuChecks(isLayingTrack, constructionMode, activeFacilityType);
		// A selected facility sets the tooltip first. Otherwise the chosen construction mode does,
		// and LayTrack or any other unlisted mode falls to the general construction text.
		_layTrackButton.TooltipText = activeFacilityType switch
		{
			100 => $"BUILD STATION\nSelect a connected city or industry.\nCost: {stationBuildCost:C0}.",
			101 => $"BUILD WAREHOUSE\nSelect completed company track.\nCost: {1000m:C0}.",
			_ => constructionMode switch
			{
				TrackConstructionMode.BuildTunnel => $"BUILD TUNNEL\nBuild through mountain terrain.\n" +
					$"Additional cost: {1000m:C0} per edge.",
				TrackConstructionMode.BuildBridge => $"BUILD BRIDGE\n" +
					$"Cross up to {4} water edges.\n" +
					$"Additional cost: {750m:C0} per edge.",
				TrackConstructionMode.LayDoubleTrack => "LAY DOUBLE TRACK\nBuild two tracks with left-hand running.\n" +
					"New construction costs 150% of single track.\n" +
					"Upgrading completed single track costs an additional 75%.",
				TrackConstructionMode.BuildDoubleTunnel => "BUILD DOUBLE TUNNEL\nBuild a two-track tunnel through mountains.\n" +
					"New construction costs 150%; single-track upgrades cost an additional 75%.",
				TrackConstructionMode.BuildDoubleBridge => "BUILD DOUBLE BRIDGE\nBuild a two-track major bridge across water.\n" +
					"New construction costs 150%; single-track upgrades cost an additional 75%.",
				TrackConstructionMode.TrackWorks => "TRACK WORKS\nSelect company track to upgrade or remove.",
				_ => "CONSTRUCTION\nBuild track, tunnels, bridges, stations and warehouses."
			}
		};
		// The accent style applies only while track laying is active and the player may manage.
		// The font size override follows either style call so that it is set last.
		if (isLayingTrack && canManage)
			GameTheme.ApplyAccentButton(_layTrackButton);
		else
			GameTheme.ApplyButton(_layTrackButton);
		_layTrackButton.AddThemeFontSizeOverride("font_size", 12);
		// Must stay last: it reapplies borders, visibility, sizes and fonts that depend on the
		// fields set above.
		ApplySelectionState();
	}

	/// <summary>
	/// Changes selection without a full SetCompany and leaves _viewSignature alone, so a later
	/// SetCompany with a different isSelected still redraws.
	/// </summary>
	public void SetSelected(bool selected)
	{
		_isSelected = selected;
		ApplySelectionState();
	}

	/// <summary>
	/// Builds the header under the scene's top VBox. It holds a name row with the reparented
	/// company name, a collapsed share-price line, a line with the takeover icon, president and
	/// majority badge, the status badge, and a collapse button on the right. It also inserts the
	/// compact metric row and the admin summary line.
	/// </summary>
	private void BuildIdentityHeader()
	{
		var panel = GetNode<VBoxContainer>("MarginContainer/VBoxContainer");
		_identityRow = new HBoxContainer { Name = "IdentityRow", SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_identityRow.AddThemeConstantOverride("separation", 6);
		panel.AddChild(_identityRow);
		// Index 1 places the header directly after the first child of the scene VBox.
		panel.MoveChild(_identityRow, 1);
		var identityColumn = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 0) };
		identityColumn.AddThemeConstantOverride("separation", 1);
		_identityRow.AddChild(identityColumn);
		var actionColumn = new CenterContainer { SizeFlagsVertical = SizeFlags.ShrinkBegin, CustomMinimumSize = new Vector2(18, 18) };
		_identityRow.AddChild(actionColumn);
		_takeoverWarningIcon = new TakeoverWarningIcon { Visible = false, TooltipText = "Takeover risk", Compact = true };
		// Acknowledging the warning opens company details through InfoRequested. _companyId stays
		// null until SetCompany has refreshed once, so nothing is sent before that.
		_takeoverWarningIcon.Acknowledged += () =>
		{
			if (_companyId != null)
				EmitSignal(SignalName.InfoRequested, _companyId);
		};
		_collapseToggle = new Button
		{
			Text = "▲",
			Flat = false,
			FocusMode = FocusModeEnum.None,
			CustomMinimumSize = new Vector2(20, 20),
			TooltipText = "Collapse company panel",
			Visible = false,
		};
		GameTheme.ApplyBodyFont(_collapseToggle, 13, semibold: true);
		_collapseToggle.AddThemeColorOverride("font_color", GameTheme.BrassBright);
		_collapseToggle.AddThemeColorOverride("font_hover_color", Colors.White);
		_collapseToggle.AddThemeColorOverride("font_pressed_color", Colors.White);
		_collapseToggle.AddThemeStyleboxOverride("normal", GameTheme.Panel(new Color("#11161A"), new Color("#5A533C")));
		_collapseToggle.AddThemeStyleboxOverride("hover", GameTheme.Panel(new Color("#182129"), GameTheme.Brass));
		_collapseToggle.AddThemeStyleboxOverride("pressed", GameTheme.Panel(new Color("#202A32"), GameTheme.BrassBright));
		// The button only collapses. Expanding happens by clicking the card, and
		// ApplySelectionState hides this button while collapsed.
		_collapseToggle.Pressed += ToggleCollapsed;
		actionColumn.AddChild(_collapseToggle);
		var nameRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		nameRow.AddThemeConstantOverride("separation", 6);
		identityColumn.AddChild(nameRow);
		identityColumn.MoveChild(nameRow, 0);
		// Reparent moves the scene's own name label into the new row, so _companyName keeps
		// pointing at the same node.
		_companyName.Reparent(nameRow);
		_companyName.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_majorityBadge = new PanelContainer
		{
			Visible = false,
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
			MouseFilter = MouseFilterEnum.Stop,
			MouseDefaultCursorShape = CursorShape.Help,
		};
		_majorityBadge.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#272114"), new Color(GameTheme.Brass, 0.75f)));
		var badgeMargin = new MarginContainer();
		badgeMargin.AddThemeConstantOverride("margin_left", 5);
		badgeMargin.AddThemeConstantOverride("margin_right", 5);
		badgeMargin.AddThemeConstantOverride("margin_top", 1);
		badgeMargin.AddThemeConstantOverride("margin_bottom", 1);
		_majorityBadge.AddChild(badgeMargin);
		// SetCompany writes the real percentage before the badge can become visible.
		_majorityBadgeLabel = new Label { Text = "51%+", MouseFilter = MouseFilterEnum.Ignore };
		GameTheme.ApplyBodyFont(_majorityBadgeLabel, 9, semibold: true);
		_majorityBadgeLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
		badgeMargin.AddChild(_majorityBadgeLabel);
		_collapsedSharePriceLabel = new Label
		{
			Text = "Share price: £0",
			HorizontalAlignment = HorizontalAlignment.Left,
			MouseFilter = MouseFilterEnum.Ignore,
			Visible = false,
		};
		GameTheme.ApplyBodyFont(_collapsedSharePriceLabel, 10, semibold: true);
		_collapsedSharePriceLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
		identityColumn.AddChild(_collapsedSharePriceLabel);
		var inlineMetaRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		inlineMetaRow.AddThemeConstantOverride("separation", 4);
		identityColumn.AddChild(inlineMetaRow);
		inlineMetaRow.AddChild(_takeoverWarningIcon);
		_presidentLabel = new Label
		{
			Text = "President  -",
			ClipText = true,
			TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		GameTheme.ApplyLabel(_presidentLabel, true, 11);
		GameTheme.ApplyBodyFont(_presidentLabel, 11);
		inlineMetaRow.AddChild(_presidentLabel);
		inlineMetaRow.AddChild(_majorityBadge);
		_statusPanel = new CompanyFinancialStatusBadge
		{
			SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
		};
		identityColumn.AddChild(_statusPanel);
		var statusMargin = new MarginContainer();
		statusMargin.AddThemeConstantOverride("margin_left", 8);
		statusMargin.AddThemeConstantOverride("margin_top", 2);
		statusMargin.AddThemeConstantOverride("margin_right", 8);
		statusMargin.AddThemeConstantOverride("margin_bottom", 2);
		_statusPanel.AddChild(statusMargin);
		_statusLabel = new Label { Text = "No services", MouseFilter = MouseFilterEnum.Ignore };
		GameTheme.ApplyLabel(_statusLabel, false, 9);
		GameTheme.ApplyBodyFont(_statusLabel, 9, semibold: true);
		statusMargin.AddChild(_statusLabel);

		_compactMetricsRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_compactMetricsRow.AddThemeConstantOverride("separation", 7);
		panel.AddChild(_compactMetricsRow);
		// Placed right after the identity row. ApplySelectionState keeps this row hidden in both
		// states, while TreasuryControl still exposes its treasury panel.
		panel.MoveChild(_compactMetricsRow, _identityRow.GetIndex() + 1);
		_compactTreasuryPanel = CreateCompactMetric("TREASURY", CardIcon.Treasury, out _compactTreasuryValue);
		_compactMetricsRow.AddChild(_compactTreasuryPanel);
		_compactMetricsRow.AddChild(CreateCompactMetric("SHARE PRICE", CardIcon.SharePrice,
			out _compactSharePriceValue));
		_secondarySummaryLabel = new Label
		{
			Text = "ADMIN / YEAR    £0",
			HorizontalAlignment = HorizontalAlignment.Center,
			ClipText = true,
			TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		GameTheme.ApplyLabel(_secondarySummaryLabel, true, 9);
		GameTheme.ApplyBodyFont(_secondarySummaryLabel, 9, semibold: true);
		_secondarySummaryLabel.AddThemeColorOverride("font_color", new Color("#D8D2C3"));
		panel.AddChild(_secondarySummaryLabel);
		// The index is read after the summary label was appended, so statsIndex + 1 puts the label
		// directly below the stats grid.
		var statsIndex = _statsGrid.GetIndex();
		panel.MoveChild(_secondarySummaryLabel, statsIndex + 1);
	}

	/// <summary>
	/// Builds one bordered tile with an icon and caption above a large value. The value label goes
	/// back through valueLabel so the caller can update the number later.
	/// </summary>
	private static Control CreateCompactMetric(string caption, CardIcon iconKind, out Label valueLabel)
	{
		var panel = new PanelContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			CustomMinimumSize = new Vector2(0, 46),
		};
		panel.AddThemeStyleboxOverride("panel",
			GameTheme.Panel(new Color("#111820"), new Color("#334657"), 5));
		var margin = new MarginContainer();
		margin.AddThemeConstantOverride("margin_left", 9);
		margin.AddThemeConstantOverride("margin_top", 5);
		margin.AddThemeConstantOverride("margin_right", 9);
		margin.AddThemeConstantOverride("margin_bottom", 5);
		panel.AddChild(margin);
		var stack = new VBoxContainer();
		stack.AddThemeConstantOverride("separation", 0);
		margin.AddChild(stack);
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 5);
		stack.AddChild(row);
		row.AddChild(new TextureRect
		{
			Texture = CreateIconTexture(iconKind),
			CustomMinimumSize = new Vector2(12, 12),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			MouseFilter = MouseFilterEnum.Ignore,
		});
		var name = new Label
		{
			Text = caption,
			MouseFilter = MouseFilterEnum.Ignore,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		GameTheme.ApplyLabel(name, true, 9);
		GameTheme.ApplyBodyFont(name, 9, semibold: true);
		row.AddChild(name);
		valueLabel = new Label { Text = "-", MouseFilter = MouseFilterEnum.Ignore };
		GameTheme.ApplyLabel(valueLabel, false, 16);
		GameTheme.ApplyBodyFont(valueLabel, 17, semibold: true);
		valueLabel.AddThemeColorOverride("font_color", new Color("#F1EEE5"));
		stack.AddChild(valueLabel);
		return panel;
	}

	/// <summary>
	/// Adds a submenu with single and double items whose ids are the two TrackConstructionMode
	/// values cast to int, so the pressed id is sent unchanged in LayTrackRequested. The handler
	/// does nothing until a company is stored.
	/// </summary>
	private PopupMenu CreateTrackTypeSubmenu(PopupMenu parent, string name, string label,
		TrackConstructionMode singleMode, TrackConstructionMode doubleMode)
	{
		var menu = new PopupMenu { Name = name };
		parent.AddChild(menu);
		parent.AddSubmenuNodeItem(label, menu);
		menu.AddCheckItem("Single Track", (int)singleMode);
		menu.AddCheckItem("Double Track", (int)doubleMode);
		menu.IdPressed += id =>
		{
			if (_company != null)
				EmitSignal(SignalName.LayTrackRequested, _company.Id.ToString(), (int)id);
		};
		return menu;
	}

	/// <summary>
	/// Recomputes every check mark from scratch. An item is checked only while construction is
	/// active and its id matches, so an inactive state clears them all.
	/// </summary>
	private void UpdateConstructionMenuChecks(bool active, TrackConstructionMode mode, int activeFacilityType)
	{
		// Submenu items are matched by id, not by position.
		foreach (var menu in new[] { _trackMenu, _tunnelMenu, _bridgeMenu })
			for (int index = 0; index < menu.ItemCount; index++)
				menu.SetItemChecked(index, active && menu.GetItemId(index) == (int)mode);
		var root = _layTrackButton.GetPopup();
		int trackWorksIndex = root.GetItemIndex((int)TrackConstructionMode.TrackWorks);
		if (trackWorksIndex >= 0)
			root.SetItemChecked(trackWorksIndex, active && mode == TrackConstructionMode.TrackWorks);
		// The facility items are matched by comparing their ids, 100 and 101, with
		// activeFacilityType.
		foreach (int id in new[] { 100, 101 })
		{
			int index = root.GetItemIndex(id);
			if (index >= 0)
				root.SetItemChecked(index, active && activeFacilityType == id);
		}
	}

	/// <summary>
	/// Reapplies fonts and base colours to every text element and to each stacked button caption.
	/// The name and president line get larger sizes while the card is selected.
	/// </summary>
	private void ApplyTypography()
	{
		GameTheme.ApplyBodyFont(_companyName, _isSelected ? 21 : 18, semibold: true);
		_companyName.AddThemeColorOverride("font_color", new Color("#E9D59B"));
		_companyName.AddThemeConstantOverride("outline_size", 1);
		_companyName.AddThemeColorOverride("font_outline_color", new Color("#080A0C"));
		GameTheme.ApplyBodyFont(_presidentLabel, _isSelected ? 11 : 10);
		_presidentLabel.AddThemeColorOverride("font_color", new Color("#C7CCCD"));
		GameTheme.ApplyBodyFont(_statusLabel, 9, semibold: true);
		GameTheme.ApplyBodyFont(_secondarySummaryLabel, 9, semibold: true);
		GameTheme.ApplyBodyFont(_compactTreasuryValue, 17, semibold: true);
		_compactTreasuryValue.AddThemeColorOverride("font_color", new Color("#F3EFE2"));
		GameTheme.ApplyBodyFont(_compactSharePriceValue, 17, semibold: true);
		_compactSharePriceValue.AddThemeColorOverride("font_color", GameTheme.BrassBright);
		foreach (var label in _statNameLabels)
		{
			GameTheme.ApplyBodyFont(label.Value, 9, semibold: true);
			label.Value.AddThemeColorOverride("font_color", new Color("#C9CDCD"));
		}
		foreach (var label in _statValueLabels)
		{
			GameTheme.ApplyBodyFont(label.Value, 18, semibold: true);
			if (label.Key == "Share Price")
				label.Value.AddThemeColorOverride("font_color", GameTheme.BrassBright);
			else
				label.Value.AddThemeColorOverride("font_color", new Color("#F3F0E8"));
		}
		foreach (var button in new[] { _tradeSharesButton, _layTrackButton, _trainsButton, _infoButton })
			GameTheme.ApplyBodyFont(button, 11, semibold: true);
		// Stacked captions live inside the overlays, so each one is found by searching for the
		// first Label.
		foreach (var content in _stackedButtonContents.Values)
		{
			var label = FindFirstLabel(content);
			if (label != null)
				GameTheme.ApplyBodyFont(label, 11, semibold: true);
		}
	}

	/// <summary>
	/// Depth-first search in child order. It returns the node itself when it is a Label, otherwise
	/// the first Label beneath it, or null.
	/// </summary>
	private static Label FindFirstLabel(Node node)
	{
		if (node is Label label)
			return label;
		foreach (var child in node.GetChildren())
		{
			var found = FindFirstLabel(child);
			if (found != null)
				return found;
		}
		return null;
	}

	/// <summary>
	/// Styles the card, builds the stats grid and the button overlays, and finishes with
	/// ApplySelectionState. That call runs before any company is set, so it uses a brass accent and
	/// no selection.
	/// </summary>
	private void ApplyCardTheme()
	{
		SizeFlagsVertical = SizeFlags.ShrinkBegin;
		var margin = GetNode<MarginContainer>("MarginContainer");
		margin.AddThemeConstantOverride("margin_left", 11);
		margin.AddThemeConstantOverride("margin_top", 10);
		margin.AddThemeConstantOverride("margin_right", 11);
		margin.AddThemeConstantOverride("margin_bottom", 10);
		GetNode<VBoxContainer>("MarginContainer/VBoxContainer").AddThemeConstantOverride("separation", 7);
		_companyName.AddThemeColorOverride("font_color", new Color("#E9D59B"));
		_companyName.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_companyName.ClipText = true;
		_companyName.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		_colorSwatch.CustomMinimumSize = new Vector2(0, 4);
		_colorSwatch.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		// The tiles must exist before ApplySelectionState styles them through _statTiles.
		BuildStatGrid();
		_buttonContainer.AddThemeConstantOverride("separation", 7);
		ConfigureActionButton(_tradeSharesButton, "Shares", CardIcon.Shares);
		ConfigureActionButton(_layTrackButton, "Construction", CardIcon.Build);
		ConfigureActionButton(_trainsButton, "Trains", CardIcon.Train);
		ConfigureActionButton(_infoButton, "Details", CardIcon.Details);
		_layTrackButton.Flat = false;
		ApplySelectionState();
	}

	/// <summary>
	/// Records the caption and icon, applies the shared card style, and adds a hidden full-rect
	/// overlay with the icon stacked above the caption. ApplyActionButtonLayout later shows the
	/// overlay and clears the button's own text and icon.
	/// </summary>
	private void ConfigureActionButton(Button button, string labelText, CardIcon iconKind)
	{
		var icon = CreateIconTexture(iconKind);
		_actionButtonLabels[button] = labelText;
		_actionButtonIcons[button] = icon;
		ApplyCardButtonStyle(button);
		button.AddThemeFontSizeOverride("font_size", 11);
		button.AddThemeConstantOverride("icon_max_width", 17);
		button.AddThemeConstantOverride("h_separation", 6);
		button.CustomMinimumSize = new Vector2(0, 35);
		button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		button.ClipText = true;
		button.IconAlignment = HorizontalAlignment.Left;
		button.ExpandIcon = false;
		var content = new CenterContainer
		{
			MouseFilter = MouseFilterEnum.Ignore,
			Visible = false,
		};
		button.AddChild(content);
		// The full-rect preset makes the overlay fill the button, so the centred stack sits in its
		// middle at any size.
		content.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		var stack = new VBoxContainer
		{
			MouseFilter = MouseFilterEnum.Ignore,
			Alignment = BoxContainer.AlignmentMode.Center,
		};
		stack.AddThemeConstantOverride("separation", 2);
		content.AddChild(stack);
		var textureRect = new TextureRect
		{
			Texture = icon,
			CustomMinimumSize = new Vector2(20, 20),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		stack.AddChild(textureRect);
		var label = new Label
		{
			Text = labelText,
			HorizontalAlignment = HorizontalAlignment.Center,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		// The longer Construction caption gets a smaller font than the other three.
		var labelSize = labelText == "Construction" ? 9 : 10;
		GameTheme.ApplyLabel(label, false, labelSize);
		GameTheme.ApplyBodyFont(label, labelSize, semibold: true);
		label.AddThemeColorOverride("font_color", new Color("#F0EEE7"));
		stack.AddChild(label);
		_stackedButtonContents[button] = content;
	}

	/// <summary>
	/// Every button uses the stacked overlay, collapsed or expanded. Construction is 72 pixels wide
	/// and the others 64, all 58 high.
	/// </summary>
	private void ApplyActionButtonLayout(bool expanded)
	{
		_buttonContainer.Alignment = BoxContainer.AlignmentMode.Center;
		_buttonContainer.AddThemeConstantOverride("separation", 6);
		foreach (var item in _actionButtonLabels)
		{
			var button = item.Key;
			_stackedButtonContents[button].Visible = true;
			// Clearing the button's own text and icon keeps them from drawing under the overlay.
			button.Text = "";
			button.Icon = null;
			button.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
			button.CustomMinimumSize = new Vector2(button == _layTrackButton ? 72 : 64, 58);
		}
	}

	/// <summary>
	/// The focus state reuses the hover box, so keyboard focus looks like hover.
	/// </summary>
	private static void ApplyCardButtonStyle(Button button)
	{
		var normal = GameTheme.Panel(GameTheme.Surface, GameTheme.BorderStrong);
		var hover = GameTheme.Panel(GameTheme.SurfaceRaised, new Color("#B99A50"));
		var pressed = GameTheme.Panel(GameTheme.SurfaceSelected, GameTheme.BrassBright);
		var disabled = GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border);
		button.AddThemeStyleboxOverride("normal", normal);
		button.AddThemeStyleboxOverride("hover", hover);
		button.AddThemeStyleboxOverride("pressed", pressed);
		button.AddThemeStyleboxOverride("focus", hover);
		button.AddThemeStyleboxOverride("disabled", disabled);
		button.AddThemeColorOverride("font_color", new Color("#F0EEE7"));
		button.AddThemeColorOverride("font_hover_color", GameTheme.BrassBright);
		button.AddThemeColorOverride("font_pressed_color", GameTheme.BrassBright);
		button.AddThemeColorOverride("font_disabled_color", new Color("#666A6C"));
		button.AddThemeColorOverride("icon_normal_color", new Color("#D6BD77"));
		button.AddThemeColorOverride("icon_hover_color", GameTheme.BrassBright);
		button.AddThemeColorOverride("icon_pressed_color", GameTheme.BrassBright);
		button.AddThemeColorOverride("icon_disabled_color", new Color("#5C5D59"));
	}

	/// <summary>
	/// Builds the grid only once: after the first build the value dictionary is not empty and later
	/// calls return at once. It replaces whatever the scene placed in the grid with four tiles in
	/// two columns.
	/// </summary>
	private void BuildStatGrid()
	{
		if (_statValueLabels.Count > 0)
			return;
		foreach (var child in _statsGrid.GetChildren())
			child.QueueFree();
		_statsGrid.Columns = 2;
		_statsGrid.AddThemeConstantOverride("h_separation", 7);
		_statsGrid.AddThemeConstantOverride("v_separation", 6);
		_statsGrid.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		foreach (var key in PrimaryStatKeys)
		{
			var tile = new PanelContainer
			{
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				CustomMinimumSize = new Vector2(0, 50),
			};
			_statsGrid.AddChild(tile);
			_statTiles[key] = tile;
			var margin = new MarginContainer();
			margin.AddThemeConstantOverride("margin_left", 9);
			margin.AddThemeConstantOverride("margin_top", 6);
			margin.AddThemeConstantOverride("margin_right", 9);
			margin.AddThemeConstantOverride("margin_bottom", 6);
			tile.AddChild(margin);
			var stack = new VBoxContainer();
			stack.AddThemeConstantOverride("separation", 0);
			margin.AddChild(stack);
			var captionRow = new HBoxContainer();
			captionRow.AddThemeConstantOverride("separation", 5);
			stack.AddChild(captionRow);
			captionRow.AddChild(new TextureRect
			{
				Texture = CreateIconTexture(GetMetricIcon(key)),
				CustomMinimumSize = new Vector2(14, 14),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
				MouseFilter = MouseFilterEnum.Ignore,
			});
			// The caption passes the English key through DomainText and then upper-cases it with
			// invariant rules.
			var caption = new Label
			{
				Text = GameLocalization.DomainText(key).ToUpperInvariant(),
				ClipText = true,
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				MouseFilter = MouseFilterEnum.Ignore,
			};
			GameTheme.ApplyLabel(caption, true, 9);
			GameTheme.ApplyBodyFont(caption, 9, semibold: true);
			caption.AddThemeColorOverride("font_color", new Color("#C9CDCD"));
			captionRow.AddChild(caption);
			_statNameLabels[key] = caption;
			var value = new Label
			{
				Text = "-",
				ClipText = true,
				MouseFilter = MouseFilterEnum.Ignore,
			};
			GameTheme.ApplyLabel(value, false, 18);
			GameTheme.ApplyBodyFont(value, 18, semibold: true);
			value.AddThemeColorOverride("font_color", new Color("#F3F0E8"));
			stack.AddChild(value);
			_statValueLabels[key] = value;
		}
	}

	/// <summary>
	/// Only collapses; a card that cannot collapse or is already collapsed is left unchanged.
	/// </summary>
	private void ToggleCollapsed()
	{
		if (!_canCollapse || _isCollapsed)
			return;
		_isCollapsed = true;
		ApplySelectionState();
	}

	/// <summary>
	/// Rebuilds the border, visibility and sizes from _isSelected, _canCollapse, _isCollapsed,
	/// _hasMajority and _companyColor. SetCompany, SetSelected, ToggleCollapsed, _GuiInput and
	/// ApplyCardTheme all end here.
	/// </summary>
	private void ApplySelectionState()
	{
		// The accent is the company colour moved 72% of the way toward brass, then darkened by
		// 24%, so a selected border keeps a hint of the company colour.
		var accent = _companyColor.Lerp(GameTheme.Brass, 0.72f).Darkened(0.24f);
		var borderColor = _isSelected ? accent : GameTheme.Border;
		var fillColor = _isSelected ? GameTheme.SurfaceSelected : GameTheme.SurfaceInset;
		AddThemeStyleboxOverride("panel", GameTheme.Panel(fillColor, borderColor, 7));
		foreach (var tile in _statTiles.Values)
			tile.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceRaised, GameTheme.BorderStrong));
		// A card counts as collapsed only when collapsing is allowed. Collapsing hides the
		// president line, majority badge, status, stats, admin summary and buttons, and shows the
		// share-price line.
		bool collapsed = _canCollapse && _isCollapsed;
		bool expanded = !collapsed;
		_collapseToggle.Visible = _canCollapse && expanded;
		_collapseToggle.Text = "▲";
		_collapseToggle.TooltipText = "Collapse company panel";
		_collapsedSharePriceLabel.Visible = collapsed;
		_presidentLabel.Visible = expanded;
		_majorityBadge.Visible = expanded && _hasMajority;
		_statusPanel.Visible = expanded;
		_compactMetricsRow.Visible = false;
		_statsGrid.Visible = expanded;
		_secondarySummaryLabel.Visible = expanded;
		_buttonContainer.Visible = expanded;
		_layTrackButton.Visible = expanded;
		_trainsButton.Visible = expanded;
		ApplyActionButtonLayout(expanded);
		// Keeps the current minimum width and sets the minimum height to 64 when collapsed or 304
		// when expanded.
		CustomMinimumSize = collapsed
			? new Vector2(CustomMinimumSize.X, 64)
			: new Vector2(CustomMinimumSize.X, 304);
		ApplyTypography();
		// Comes after ApplyTypography, so this name size wins: 20 expanded and 16 collapsed,
		// whatever the selection.
		GameTheme.ApplyBodyFont(_companyName, expanded ? 20 : 16, semibold: true);
		GameTheme.ApplyBodyFont(_collapsedSharePriceLabel, 10, semibold: true);
		_collapsedSharePriceLabel.AddThemeColorOverride("font_color", new Color("#BFAF7D"));
		GameTheme.ApplyBodyFont(_collapseToggle, 9, semibold: true);
		_colorSwatch.CustomMinimumSize = new Vector2(0, 3);
	}

	/// <summary>
	/// Sets mouse handling on a control and its descendant controls: buttons and the card stop
	/// events and everything else ignores them, so clicks fall through to the card. Children that
	/// are not Controls are skipped along with everything beneath them.
	/// </summary>
	private static void ConfigureMouseInput(Control control)
	{
		control.MouseFilter = control is BaseButton || control is CompanyCard ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
		foreach (var child in control.GetChildren())
			if (child is Control childControl)
				ConfigureMouseInput(childControl);
	}

	private void OnSelected()
	{
		// The id is null before the first full SetCompany, so a click then emits nothing.
		if (_companyId == null)
			return;
		EmitSignal(SignalName.Selected, _companyId);
	}

	/// <summary>
	/// Updates a value tile by key and ignores unknown keys. With no colour given, Share Price gets
	/// brass and the others the default light text.
	/// </summary>
	private void SetStat(string key, string value, Color? color = null)
	{
		if (!_statValueLabels.TryGetValue(key, out var label))
			return;
		label.Text = value;
		if (color.HasValue)
			label.AddThemeColorOverride("font_color", color.Value);
		else if (key == "Share Price")
			label.AddThemeColorOverride("font_color", GameTheme.BrassBright);
		else
			label.AddThemeColorOverride("font_color", new Color("#F3F0E8"));
	}

	private void OnTradeSharesPressed()
	{
		// The three button handlers send the stored company's id and do nothing before SetCompany
		// has run.
		if (_company == null)
			return;
		EmitSignal(SignalName.TradeSharesRequested, _company.Id.ToString());
	}

	private void OnInfoPressed()
	{
		if (_company == null)
			return;
		EmitSignal(SignalName.InfoRequested, _company.Id.ToString());
	}

	private void OnTrainsPressed()
	{
		if (_company == null)
			return;
		EmitSignal(SignalName.TrainsRequested, _company.Id.ToString());
	}

	/// <summary>
	/// A pound sign, a thin space (U+2009), then the amount with group separators and no decimals
	/// in the current culture. Under an English culture 1234567.8 becomes "£ 1,234,568", and a
	/// negative sign follows the pound.
	/// </summary>
	private static string FormatMoney(decimal value)
	{
		return $"£" + $"\u2009{value:N0}";
	}

	private static string FormatSharePrice(decimal value)
	{
		// The localized COMPANY_CARD_SHARE_PRICE pattern receives the raw decimal as its argument.
		return GameLocalization.Format("COMPANY_CARD_SHARE_PRICE", value);
	}

	/// <summary>
	/// Icon kinds for the action buttons and the metric tiles; CreateIconTexture maps each one to
	/// stroke markup.
	/// </summary>
	private enum CardIcon
	{
		Shares,
		Build,
		Train,
		Details,
		Treasury,
		SharePrice,
		Revenue,
		Operations,
	}

	/// <summary>
	/// Maps a stat key to its icon; any other key falls back to the Details icon.
	/// </summary>
	private static CardIcon GetMetricIcon(string key) => key switch
	{
		"Treasury" => CardIcon.Treasury,
		"Share Price" => CardIcon.SharePrice,
		"Net revenue" => CardIcon.Revenue,
		"Operations" => CardIcon.Operations,
		_ => CardIcon.Details,
	};

	/// <summary>
	/// Each call builds a new texture. The SVG is drawn at 48 pixels over a 24-unit view box, so
	/// the outlines rasterize at twice the view box scale and stay sharp in the 12 to 20 pixel
	/// slots they are shown in. If loading fails it returns null, and the receiving TextureRect or
	/// button draws no icon.
	/// </summary>
	private static Texture2D CreateIconTexture(CardIcon icon)
	{
		// Each arm supplies only shapes; stroke colour, width, caps and joins come from the shared
		// root element below. Values outside the named members get a fallback shape.
		var paths = icon switch
		{
			CardIcon.Shares =>
				"<circle cx='8' cy='7.5' r='2.6'/><circle cx='16.4' cy='8.5' r='2.2'/>" +
				"<path d='M2.8 20c.2-4 2.1-6.2 5.2-6.2s5 2.2 5.2 6.2'/>" +
				"<path d='M12.8 19.8c.2-3.2 1.6-5.1 3.8-5.1 2.6 0 4.2 1.9 4.4 5.1'/>",
			CardIcon.Build =>
				"<path d='M3 20.5h18'/><path d='M6.5 20.5V9.2L12 4l5.5 5.2v11.3'/>" +
				"<path d='M4.5 9h15'/><path d='M10 20.5v-5.8h4v5.8'/><path d='M15.5 4.5h4v4'/>",
			CardIcon.Train =>
				"<rect x='5' y='3' width='14' height='14.5' rx='2.5'/><path d='M8 7h8M7 12.2h10M8.5 17.5 6.5 21M15.5 17.5l2 3.5'/>" +
				"<circle cx='9' cy='14.2' r='1.1'/><circle cx='15' cy='14.2' r='1.1'/>",
			CardIcon.Details =>
				"<rect x='5' y='3' width='14' height='18' rx='1.8'/><path d='M8.5 8h7M8.5 12h7M8.5 16h5'/>" +
				"<path d='M8.5 5.5h7'/>",
			CardIcon.Treasury =>
				"<ellipse cx='12' cy='6' rx='7' ry='3'/><path d='M5 6v5c0 1.7 3.1 3 7 3s7-1.3 7-3V6'/>" +
				"<path d='M5 11v5c0 1.7 3.1 3 7 3s7-1.3 7-3v-5'/>",
			CardIcon.SharePrice =>
				"<path d='M3.5 19.5 9 14l4 3 7.5-9.5'/><path d='M15.5 7.5h5v5'/><path d='M3.5 21h17'/>",
			CardIcon.Revenue =>
				"<circle cx='12' cy='12' r='8'/><path d='M14.8 8.7c-.7-.9-1.7-1.4-2.9-1.4-1.8 0-3.2 1-3.2 2.5 0 3.5 6.6 1.7 6.6 5 0 1.6-1.4 2.8-3.4 2.8-1.3 0-2.5-.5-3.4-1.5M12 5v14'/>",
			CardIcon.Operations =>
				"<path d='M4 19h16M6 19V9.5h12V19M8 9.5V6h8v3.5'/><path d='M9 13h2M13 13h2M9 16h6'/>",
			_ => "<circle cx='12' cy='12' r='8'/><path d='M12 11v5M12 8h.01'/>"
		};
		var svg = "<svg xmlns='http://www.w3.org/2000/svg' width='48' height='48' viewBox='0 0 24 24' " +
			"fill='none' stroke='#D8BE76' stroke-width='1.55' stroke-linecap='round' stroke-linejoin='round'>" +
			paths + "</svg>";
		var image = new Image();
		if (image.LoadSvgFromString(svg) != Error.Ok)
			return null;
		return ImageTexture.CreateFromImage(image);
	}

	/// <summary>
	/// Colour parsing is left to GameTheme.CompanyColor; the result becomes the swatch colour and
	/// the base of the selection accent.
	/// </summary>
	private static Color GetCompanyColor(string color)
	{
		return GameTheme.CompanyColor(color);
	}
}
