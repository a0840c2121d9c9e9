/*
 * Draws a compact preview panel for the current map selection, which can be a hex, city, train,
 * headquarters, warehouse, factory or station. Each public Set method, and Clear, first hides or
 * resets the child controls, then stores the selection as plain text fields, lists and a mode, and
 * queues a redraw. _Draw then switches on that mode to a drawing routine that reads only those
 * stored fields. A few real child controls are built in _Ready: a funding button, a share price
 * button with its change label, and the factory production and imports toggles. The Set methods
 * show or hide them, and their presses are passed on through the public action fields using the
 * ids stored at that moment.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Auctions;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Requests;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.UI;

public partial class SelectionPreview : Control
{
    /// <summary>
    /// Selects the drawing routine _Draw uses. None draws the "nothing selected" message, and
    /// HasSelection is false only in that mode.
    /// </summary>
    private enum PreviewMode { None, Hex, City, Train, Headquarters, Warehouse, Factory, Station }
    /// <summary>
    /// One row of a resource table. Callers clamp SupplyRatio and DemandRatio to 0..1 because they
    /// are bar fill fractions. Value is the text shown beside single-bar rows. The two prices are
    /// filled only for city cargo rows, and IsPassenger separates the city's passenger row from its
    /// cargo rows.
    /// </summary>
    private sealed record ResourceRow(string Label, float SupplyRatio, float DemandRatio, string Value, decimal? BuyPrice = null, decimal? SellPrice = null, bool IsPassenger = false);

    /// <summary>
    /// Each Set method overwrites this. Fields used only by other modes can keep stale values
    /// because each draw routine reads only what its own mode needs.
    /// </summary>
    private PreviewMode _mode;
    private readonly List<ResourceRow> _resources = new();
    private string _title = "";
    private string _subtitle = "";
    private string _detail = "";
    private string _status = "";
    private string _loadSummary = "";
    private string _revenue = "";
    private string _warning = "";
    /// <summary>
    /// The three text lines under the factory header. They are built in SetFactory and drawn only
    /// in Factory mode.
    /// </summary>
    private string _factoryCompany = "";
    private string _factoryInputs = "";
    private string _factoryOutput = "";
    /// <summary>
    /// Chooses between the working and planned factory glyphs, and between the recipe and the
    /// availability text in the detail line.
    /// </summary>
    private bool _factoryIsOpen;
    private string _factoryAvailability = "";
    private TerrainType _terrain;
    private EconomicRole _role;
    /// <summary>
    /// Tints the glyph, or the train consist. Set methods that leave it alone keep the previous
    /// selection's colour.
    /// </summary>
    private Color _accent = GameTheme.Brass;
    /// <summary>
    /// The train's seat and cargo totals and its current loads. DrawTrainPreview turns each load
    /// and capacity pair into a bar ratio, and a capacity of zero gives an empty bar.
    /// </summary>
    private int _passengerCapacity;
    private int _cargoCapacity;
    private int _passengerLoad;
    private int _cargoLoad;
    private bool _isSpecialTrain;
    private TrainEra _locomotiveEra;
    /// <summary>
    /// The car list handed to TrainConsistRenderer. Only SetTrain fills it, and every other Set
    /// method empties it.
    /// </summary>
    private readonly List<TrainConsistCar> _consist = new();
    /// <summary>
    /// One "P&lt;n&gt;: &lt;train&gt;" string per platform, drawn in a grid in Station mode only.
    /// </summary>
    private readonly List<string> _platformSummary = new();
    /// <summary>
    /// These are assigned in _Ready. SetFactory and ShowSharePrice use them without null checks, so
    /// both need _Ready to have run first.
    /// </summary>
    private Button _factoryFundingButton = null!;
    private Button _factorySharesButton = null!;
    private Label _sharePriceChange = null!;
    /// <summary>
    /// Non-null only while the shown factory's investment is in Funding status. The funding button
    /// reads it when pressed.
    /// </summary>
    private Guid? _factoryFundingId;
    /// <summary>
    /// Holds either a factory id or a port city id, whichever ShowSharePrice last displayed. The
    /// shares button sends this id.
    /// </summary>
    private Guid? _factorySharesId;

    /// <summary>
    /// Subscribers receive the id stored when the button is pressed. Nothing is raised when that id
    /// is null.
    /// </summary>
    public Action<Guid>? FactoryFundingRequested;
    public Action<Guid>? FactorySharesRequested;
    /// <summary>
    /// Raised with the complete production and imports pair whenever either toggle changes from
    /// user input.
    /// </summary>
    public Action<SetFactoryOperationsCommand>? FactoryOperationsRequested;

    private HBoxContainer _factoryOperationsControls = null!;
    private CheckButton _factoryProductionToggle = null!;
    private CheckButton _factoryImportsToggle = null!;
    private Label _factoryProductionToggleLabel = null!;
    private Label _factoryImportsToggleLabel = null!;
    /// <summary>
    /// Both ids are set only while the toggles are visible for an open factory with a selected
    /// company. RequestFactoryOperations sends nothing unless both are present.
    /// </summary>
    private Guid? _factoryOperationsFactoryId;
    private Guid? _factoryOperationsCompanyId;
    /// <summary>
    /// True while SetFactory copies the inventory flags into the toggles. Assigning ButtonPressed
    /// in code raises Toggled, and this flag stops that sync from sending a command.
    /// </summary>
    private bool _updatingFactoryOperationsControls;
    /// <summary>
    /// Affects the minimum height only in City mode (see RefreshMinimumHeight).
    /// </summary>
    private bool _pagingControlsVisible;

    /// <summary>
    /// Uses the operations factory id when the toggles are active, otherwise the funding id. It is
    /// null when neither is set.
    /// </summary>
    public Guid? TelemetryFactoryId => _factoryOperationsFactoryId ?? _factoryFundingId;
    public Guid? TelemetryCompanyId => _factoryOperationsCompanyId;
    public bool HasSelection => _mode != PreviewMode.None;

    /// <summary>
    /// Recomputes the minimum height at once. Nothing is redrawn because the drawn content does not
    /// change.
    /// </summary>
    public void SetPagingControlsVisible(bool visible)
    {
        _pagingControlsVisible = visible;
        RefreshMinimumHeight();
    }

    /// <summary>
    /// Creates the child controls at fixed offsets that line up with the drawn layout. The funding
    /// button sits bottom-left at the text column, x 92. The share button and change label occupy a
    /// 132-pixel strip at the top right, which DrawHeader keeps clear. The toggle row spans y 132
    /// to 160.
    /// </summary>
    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(0, 180);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _factoryFundingButton = new Button { Text = GameLocalization.Text("SELECTION_PREVIEW_VIEW_FUNDING"), Visible = false, TooltipText = GameLocalization.Text("SELECTION_PREVIEW_VIEW_FUNDING_TOOLTIP") };
        _factoryFundingButton.SetAnchorsPreset(LayoutPreset.BottomLeft);
        _factoryFundingButton.OffsetLeft = 92; _factoryFundingButton.OffsetTop = -35; _factoryFundingButton.OffsetRight = 222; _factoryFundingButton.OffsetBottom = -5;
        GameTheme.ApplyAccentButton(_factoryFundingButton);
        // The id is read at press time, so after a reset clears the funding id a press does
        // nothing.
        _factoryFundingButton.Pressed += () => { if (_factoryFundingId is Guid id) FactoryFundingRequested?.Invoke(id); };
        AddChild(_factoryFundingButton);

        // The text is set later by ShowSharePrice, and the tooltip by SetFactory.
        _factorySharesButton = new Button { Name = "FactorySharePriceButton", Visible = false, CustomMinimumSize = new Vector2(0, 22), TooltipText = "" };
        _factorySharesButton.SetAnchorsPreset(LayoutPreset.TopRight);
        _factorySharesButton.OffsetLeft = -140; _factorySharesButton.OffsetTop = 18; _factorySharesButton.OffsetRight = -8; _factorySharesButton.OffsetBottom = 40;
        GameTheme.ApplyAccentButton(_factorySharesButton);
        GameTheme.ApplyBodyFont(_factorySharesButton, 11);
        // Each state's style box is duplicated before its vertical margins are cut to 2 px. The
        // override then edits a copy rather than the theme's own resource.
        foreach (var state in new[] { "normal", "hover", "pressed", "disabled" })
        {
            var box = (StyleBox)_factorySharesButton.GetThemeStylebox(state,null).Duplicate(); box.ContentMarginTop = 2; box.ContentMarginBottom = 2; _factorySharesButton.AddThemeStyleboxOverride(state, box);
        }
        _factorySharesButton.Pressed += () => { if (_factorySharesId is Guid id) FactorySharesRequested?.Invoke(id); };
        AddChild(_factorySharesButton);
        // Shown just under the share button, where ShowSharePrice places the arrow and percent
        // change since the previous recorded price.
        _sharePriceChange = new Label { Visible = false, HorizontalAlignment = HorizontalAlignment.Right, MouseFilter = MouseFilterEnum.Ignore, TooltipText = "Change since the previous recorded share price" };
        _sharePriceChange.SetAnchorsPreset(LayoutPreset.TopRight);
        _sharePriceChange.OffsetLeft = -140; _sharePriceChange.OffsetRight = -8; _sharePriceChange.OffsetTop = 41; _sharePriceChange.OffsetBottom = 57;
        GameTheme.ApplyBodyFont(_sharePriceChange, 10);
        AddChild(_sharePriceChange);

        // Stop keeps clicks on the toggle row from reaching controls behind the panel.
        _factoryOperationsControls = new HBoxContainer { Visible = false, MouseFilter = MouseFilterEnum.Stop };
        _factoryOperationsControls.SetAnchorsPreset(LayoutPreset.TopWide);
        _factoryOperationsControls.OffsetLeft = 92; _factoryOperationsControls.OffsetTop = 132; _factoryOperationsControls.OffsetRight = -8; _factoryOperationsControls.OffsetBottom = 160;
        _factoryOperationsControls.AddThemeConstantOverride("separation", 10);
        // The toggle has no text of its own. The label beside it carries the text, which
        // UpdateFactoryOperationLabels swaps between the on and off wording.
        _factoryProductionToggle = new CheckButton { Text = "", CustomMinimumSize = new Vector2(34, 24), SizeFlagsVertical = SizeFlags.ShrinkCenter, Scale = new Vector2(.82f, .82f), TooltipText = GameLocalization.Text("FACTORIES_PRODUCTION_TOOLTIP") };
        // The changed flag comes from the event and the other is read from its toggle, so each
        // command carries both settings.
        _factoryProductionToggle.Toggled += enabled => { UpdateFactoryOperationLabels(); RequestFactoryOperations(enabled, _factoryImportsToggle.ButtonPressed); };
        _factoryOperationsControls.AddChild(CreateCompactFactoryToggle(GameLocalization.Text("FACTORIES_PRODUCTION"), GameLocalization.Text("FACTORIES_PRODUCTION_TOOLTIP"), _factoryProductionToggle, out _factoryProductionToggleLabel));
        _factoryImportsToggle = new CheckButton { Text = "", CustomMinimumSize = new Vector2(34, 24), SizeFlagsVertical = SizeFlags.ShrinkCenter, Scale = new Vector2(.82f, .82f), TooltipText = GameLocalization.Text("FACTORIES_IMPORTS_TOOLTIP") };
        _factoryImportsToggle.Toggled += enabled => { UpdateFactoryOperationLabels(); RequestFactoryOperations(_factoryProductionToggle.ButtonPressed, enabled); };
        _factoryOperationsControls.AddChild(CreateCompactFactoryToggle(GameLocalization.Text("FACTORIES_IMPORTS"), GameLocalization.Text("FACTORIES_IMPORTS_TOOLTIP"), _factoryImportsToggle, out _factoryImportsToggleLabel));
        AddChild(_factoryOperationsControls);
    }

    /// <summary>
    /// Builds a row of a label followed by the toggle. The label expands and trims with an
    /// ellipsis, and it is returned through the out parameter so its text can be rewritten later.
    /// </summary>
    private static Control CreateCompactFactoryToggle(string text, string tooltip, CheckButton toggle, out Label label)
    {
        var row = new HBoxContainer { TooltipText = tooltip, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        row.AddThemeConstantOverride("separation", 3);
        label = new Label { Text = text, TooltipText = tooltip, VerticalAlignment = VerticalAlignment.Center, SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
        GameTheme.ApplyLabel(label, true, 12); label.AddThemeColorOverride("font_color", GameTheme.MutedText); row.AddChild(label); row.AddChild(toggle);
        return row;
    }

    /// <summary>
    /// Picks the "_OFF" key for any toggle that is not pressed. It runs on user toggles and during
    /// the SetFactory sync.
    /// </summary>
    private void UpdateFactoryOperationLabels()
    {
        _factoryProductionToggleLabel.Text = GameLocalization.Text(_factoryProductionToggle.ButtonPressed ? "FACTORIES_PRODUCTION" : "FACTORIES_PRODUCTION_OFF");
        _factoryImportsToggleLabel.Text = GameLocalization.Text(_factoryImportsToggle.ButtonPressed ? "FACTORIES_IMPORTS" : "FACTORIES_IMPORTS_OFF");
    }

    /// <summary>
    /// Besides clearing text and lists, this hides every child control and resets the minimum
    /// height to 180 through HideFactoryFundingButton.
    /// </summary>
    public void Clear()
    {
        HideFactoryFundingButton();
        _mode = PreviewMode.None;
        _title = ""; _subtitle = ""; _detail = ""; _status = ""; _loadSummary = ""; _revenue = ""; _warning = ""; _factoryCompany = ""; _factoryInputs = ""; _factoryOutput = ""; _isSpecialTrain = false;
        _resources.Clear(); _consist.Clear(); _platformSummary.Clear();
        QueueRedraw();
    }

    /// <summary>
    /// Shows bare terrain. Accent, role and platform list are left as they were because the hex
    /// drawing reads only terrain and header text.
    /// </summary>
    public void SetHex(Hex hex)
    {
        HideFactoryFundingButton();
        _mode = PreviewMode.Hex;
        _title = GameLocalization.DomainText(hex.Terrain.ToString());
        _subtitle = GameLocalization.Text("SELECTION_PREVIEW_OPEN_TERRAIN");
        _detail = GameLocalization.Text("SELECTION_PREVIEW_NOTHING_ON_HEX");
        _status = ""; _loadSummary = ""; _revenue = ""; _warning = ""; _isSpecialTrain = false;
        _terrain = hex.Terrain;
        _resources.Clear(); _consist.Clear();
        QueueRedraw();
    }

    /// <summary>
    /// With a null cargoMarket, rows get no prices and the price columns are blank.
    /// infrastructureMultiplier scales the pool capacities behind the bars. With isOpen false there
    /// are no resource rows and no share price. The port share price also needs state.
    /// </summary>
    public void SetCity(
        City city,
        Hex hex,
        CargoMarket? cargoMarket = null,
        decimal infrastructureMultiplier = 1m,
        bool showHeadquartersFee = true,
        bool isOpen = true,
        GameState? state = null)
    {
        // Share controls survive only when the same open city is shown again while the button
        // already belongs to it. Any other selection hides them.
        HideFactoryFundingButton(_mode == PreviewMode.City && _factorySharesId == city.Id && isOpen);
        _mode = PreviewMode.City;
        // Only an open port city with game state gets a share price.
        if (isOpen && city.Role == EconomicRole.Port && state is not null)
        {
            // Called before the lookup. If no entry exists for the city afterwards, no share price
            // is shown.
            PortInvestmentService.EnsureListings(state);
            if (state.PortInvestments.TryGetValue(city.Id, out var portInvestment))
            {
                // Takes the newest history sample recorded strictly before the current clock that
                // has a price for this city. With none, book value / 100 is used, so a book value
                // of 5000 gives a previous price of 50.
                var previous = state.FinancialHistory.Where(sample => sample.ElapsedSeconds < state.Clock.ElapsedSeconds && sample.PortUnitPriceById.ContainsKey(city.Id)).LastOrDefault()?.PortUnitPriceById[city.Id] ?? portInvestment.BookValue / 100m;
                ShowSharePrice(city.Id, portInvestment.SharePrice, previous);
            }
        }
        _title = GameLocalization.DomainText(city.Name);
        _subtitle = GameLocalization.Format("SELECTION_PREVIEW_CITY_SUMMARY", GameLocalization.DomainText(city.Role.GetDisplayName()), city.Population);
        // When the fee is hidden the detail line is empty, and DrawHeader draws nothing there.
        _detail = showHeadquartersFee
            ? GameLocalization.Format("SELECTION_PREVIEW_HQ_FEE", city.CharterFee)
            : string.Empty;
        _status = GameLocalization.DomainText(hex.Terrain.ToString());
        _loadSummary = ""; _revenue = ""; _warning = ""; _isSpecialTrain = false;
        _terrain = hex.Terrain; _role = city.Role; _accent = GetCityRoleColor(city.Role);
        _resources.Clear(); _consist.Clear();

        // The Where on isOpen yields no values when the city is closed, which leaves the table
        // empty.
        foreach (var resource in Enum.GetValues<ResourceType>().Where(_ => isOpen))
        {
            // Capacities are floored at 1 so the ratios below never divide by zero. For example, a
            // pool of 30 in a capacity of 120 fills a quarter of the bar. A capacity of 0 becomes
            // 1, so a pool of 3 clamps to a full bar.
            var supplyCapacity = Math.Max(1m, city.GetSupplyPoolCapacity(resource, infrastructureMultiplier));
            var demandCapacity = Math.Max(1m, city.GetDemandPoolCapacity(resource, infrastructureMultiplier));
            var supplyPool = city.GetSupplyPool(resource);
            var demandPool = city.GetDemandPool(resource);
            // A resource with no supply or demand rate and nothing in either pool gets no row.
            if (city.GetSupplyRate(resource) <= 0
                && city.GetDemandRate(resource) <= 0
                && supplyPool <= 0
                && demandPool <= 0)
            {
                continue;
            }

            // Passenger rows get null prices, which leaves their price text blank. Cargo rows take
            // the producer ask as BuyPrice and the consumer bid as SellPrice when a market is
            // given.
            _resources.Add(new ResourceRow(
                GetResourceLabel(resource),
                (float)Math.Clamp(supplyPool / supplyCapacity, 0m, 1m),
                (float)Math.Clamp(demandPool / demandCapacity, 0m, 1m),
                FormatRatedResourceValue(city.Supply[resource], city.Demand[resource]),
                resource == ResourceType.Passengers ? null : cargoMarket?.GetProducerAskPrice(city, resource),
                resource == ResourceType.Passengers ? null : cargoMarket?.GetConsumerBidPrice(city, resource),
                resource == ResourceType.Passengers));
        }

        // Only this method and SetPagingControlsVisible grow the panel. Other Set methods put the
        // height back to 180 through HideFactoryFundingButton.
        RefreshMinimumHeight();
        QueueRedraw();
    }

    /// <summary>
    /// In City mode with paging shown, height is the cargo header position plus the header row, 14
    /// px per cargo row, and a 35 px margin, never less than 180. With a passenger row and 3 cargo
    /// rows that is 108 + 14 + 42 + 35 = 199. Without a passenger row and with 2 cargo rows it is
    /// 147, so 180 is kept.
    /// </summary>
    private void RefreshMinimumHeight()
    {
        float height = 180f;

        if (_pagingControlsVisible && _mode == PreviewMode.City)
        {
            bool hasPassengerRow = _resources.Any(resource => resource.IsPassenger);
            int cargoRows = _resources.Count(resource => !resource.IsPassenger);
            // 108 and 70 are the cargo header y positions DrawCityPreview uses with and without a
            // passenger row.
            float resourceTableHeight = (hasPassengerRow ? 108f : 70f) + 14f + (cargoRows * 14f);
            height = Mathf.Max(180f, resourceTableHeight + 35f);
        }

        CustomMinimumSize = new Vector2(0, height);
    }
    /// <summary>
    /// The direction, when present, replaces the load summary in the detail line. The load summary
    /// still appears in its own "load" field.
    /// </summary>
    public void SetTrain(CompanyTrain train, Company? company, TrainType? trainType, GameState state, string direction, string loadSummary)
    {
        HideFactoryFundingButton();
        _mode = PreviewMode.Train;
        // Falls back from the train's name to its type's name and then to the raw type id.
        _title = GameLocalization.DomainText(string.IsNullOrWhiteSpace(train.Name) ? trainType?.Name ?? train.TrainTypeId : train.Name);
        _subtitle = company is null ? GameLocalization.Text("SELECTION_PREVIEW_UNOWNED_TRAIN") : GameLocalization.DomainText(company.Name);
        _detail = string.IsNullOrWhiteSpace(direction) ? loadSummary : direction;
        // Used only for the status suffix below, which is added when the train is not Active.
        var lifecycle = TrainLifecycleService.GetEffectiveStatus(state, train);
        // Priority order: a missing cargo buyer wins over a traffic stop, which wins over the run
        // state. The lifecycle status is added only when it is not Active.
        _status = train.HasCargoBuyerWarning
            ? GameLocalization.Text("Stopped - no cargo buyer")
            : train.IsStoppedByTraffic
                ? GameLocalization.Text("SELECTION_PREVIEW_WAITING_CLEAR_TRACK")
                : lifecycle == TrainStatus.Active ? $"{train.RunState}" : $"{train.RunState} | {lifecycle}";
        // The status chosen above passes through DomainText in every branch.
        _status = GameLocalization.DomainText(_status);
        _loadSummary = string.IsNullOrWhiteSpace(loadSummary) ? GameLocalization.Text("SELECTION_EMPTY") : loadSummary;
        // The route is found only if the train has an assigned service that exists in state. The
        // running speed needs that route and a Running state; otherwise the effective speed is
        // shown.
        var service = train.AssignedServiceId is { } assignedServiceId ? state.TrainServices.FirstOrDefault(candidate => candidate.Id == assignedServiceId) : null;
        var route = service is null ? null : state.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
        var speed = route is not null && train.RunState is TrainRunState.Running
            ? TrainStateMachine.GetCurrentRunningSpeedKph(state, train, route)
            : TrainStateMachine.GetEffectiveSpeedKph(state, train);
        // Lifetime revenue is always shown, followed by either the waiting text or the current
        // speed.
        _revenue = train.IsStoppedByTraffic
            ? GameLocalization.Format("SELECTION_PREVIEW_TRAIN_WAITING", train.LifetimeRevenue)
            : GameLocalization.Format("SELECTION_PREVIEW_TRAIN_SPEED", train.LifetimeRevenue, speed);
        // A null warning becomes empty, and DrawTrainPreview then draws no warning line.
        _warning = GameLocalization.DomainText(train.LastLoadWarning ?? "");
        _isSpecialTrain = train.IsSpecialEdition;
        // When the train type is unknown, the locomotive is drawn as Standard.
        _locomotiveEra = trainType?.Era ?? TrainEra.Standard;
        // Unowned trains are drawn in rail blue, and owned trains in their company colour.
        _accent = company is null ? GameTheme.RailBlue : GameTheme.CompanyColor(company.Color);
        // Every carriage that is not of the Passenger kind counts toward cargo capacity.
        _passengerCapacity = train.Carriages.Where(carriage => carriage.Kind == CarriageKind.Passenger).Sum(carriage => carriage.Capacity);
        _cargoCapacity = train.Carriages.Where(carriage => carriage.Kind != CarriageKind.Passenger).Sum(carriage => carriage.Capacity);
        // Seats reserved by requests count even before anyone boards. Taking the larger of the
        // special passenger load and the reservation counts them once, not twice: a special load
        // of 3 with 5 reserved adds 5.
        _passengerLoad = SumLoad(train, CarriageLoadType.Passenger)
            + Math.Max(SumLoad(train, CarriageLoadType.SpecialPassengers), RailwayRequestService.GetReservedCapacity(state, train.Id, CarriageKind.Passenger));
        // Loads with no type, passenger loads and special cargo are left out here. Special cargo
        // is added below as the larger of the special cargo carried and the reserved special
        // freight.
        _cargoLoad = train.LoadsByCarriageId.Values
                .Where(load => load.LoadType is { } loadType && loadType is not (CarriageLoadType.Passenger or CarriageLoadType.SpecialPassengers or CarriageLoadType.SpecialCargo))
                .Sum(load => load.Quantity)
            + Math.Max(SumLoad(train, CarriageLoadType.SpecialCargo), RailwayRequestService.GetReservedCapacity(state, train.Id, CarriageKind.Freight));
        // The train view uses the consist instead of resource rows.
        _resources.Clear();
        _consist.Clear();
        _consist.AddRange(TrainConsistDisplay.CreateCars(train));
        QueueRedraw();
    }

    /// <summary>
    /// Adds one single-bar row per storable resource. The bar is stock divided by capacity, floored
    /// at 1 and clamped, and the text is both rounded to whole numbers with any auction reservation
    /// appended. For example, stock 12.4 in capacity 40 gives "12/40" and a bar about 0.31 full.
    /// </summary>
    public void SetWarehouse(Warehouse warehouse, Company? company, Hex hex)
    {
        HideFactoryFundingButton();
        _mode = PreviewMode.Warehouse;
        _title = warehouse.Name;
        _subtitle = company is null ? GameLocalization.Text("SELECTION_PREVIEW_UNOWNED") : GameLocalization.DomainText(company.Name);
        _detail = GameLocalization.Format("SELECTION_PREVIEW_WAREHOUSE_SUMMARY", warehouse.Level, warehouse.CapacityPerCargo);
        _status = GameLocalization.DomainText(hex.Terrain.ToString());
        // The maintenance line is kept in _revenue, and DrawWarehousePreview draws it under the
        // header.
        _loadSummary = ""; _revenue = GameLocalization.Format("SELECTION_PREVIEW_MAINTENANCE", warehouse.MaintenancePerYear); _warning = ""; _isSpecialTrain = false;
        _terrain = hex.Terrain;
        _accent = company is null ? GameTheme.Brass : GameTheme.CompanyColor(company.Color);
        _resources.Clear(); _consist.Clear();
        foreach (var resource in Enum.GetValues<ResourceType>().Where(Warehouse.CanStore))
        {
            var reserved = warehouse.GetReservedForAuction(resource);
            var value = $"{warehouse.GetStock(resource):0}/{warehouse.CapacityPerCargo:0}" + (reserved > 0 ? GameLocalization.Format("SELECTION_RESERVED", reserved) : "");
            _resources.Add(new ResourceRow(GetResourceLabel(resource),
                (float)Math.Clamp(warehouse.GetStock(resource) / Math.Max(1m, warehouse.CapacityPerCargo), 0m, 1m), 0, value));
        }
        QueueRedraw();
    }

    /// <summary>
    /// Headquarters storage is drawn against a fixed 20 per cargo. The same number appears in the
    /// detail text, in the "x/20" row text and in the bar ratio, so freight 5 shows "5/20" with a
    /// quarter-full bar.
    /// </summary>
    public void SetHeadquarters(Company company, City city, Hex hex, GameState state)
    {
        HideFactoryFundingButton();
        _mode = PreviewMode.Headquarters;
        _title = GameLocalization.DomainText(company.Name) + " " + GameLocalization.Text("HQ");
        _subtitle = GameLocalization.DomainText(city.Name);
        _detail = GameLocalization.Format("SELECTION_PREVIEW_CARGO_STORAGE", 20);
        _status = GameLocalization.DomainText(hex.Terrain.ToString()); _loadSummary = ""; _revenue = ""; _warning = ""; _isSpecialTrain = false;
        _terrain = hex.Terrain; _accent = GameTheme.CompanyColor(company.Color);
        _resources.Clear(); _consist.Clear();
        foreach (var resource in Enum.GetValues<ResourceType>().Where(Warehouse.CanStore))
        {
            var freight = AuctionHouseService.GetHeadquartersFreight(state, company.Id, resource);
            var reserved = AuctionHouseService.GetHeadquartersFreightReservedForAuction(state, company.Id, resource);
            var value = $"{freight}/20" + (reserved > 0 ? GameLocalization.Format("SELECTION_RESERVED", reserved) : "");
            // Rows have a zero demand ratio because the single-bar layout draws only the supply
            // bar.
            _resources.Add(new ResourceRow(GetResourceLabel(resource), Math.Clamp(freight / 20f, 0, 1), 0, value));
        }
        QueueRedraw();
    }
    /// <summary>
    /// Shows an open or planned factory. It drives the funding button, share button and operations
    /// toggles as well as the drawn text.
    /// </summary>
    public void SetFactory(Factory factory, Company? company, Hex hex, GameState state, bool canManageCompany)
    {
        // Controls are reset only when the factory or company differs from the one the toggles
        // were last bound to. When the toggles were not shown last time, the stored id is null, so
        // the reset always happens.
        if (_factoryOperationsFactoryId != factory.Id
            || _factoryOperationsCompanyId != company?.Id)
            HideFactoryFundingButton();
        var investment = FactoryInvestmentService.Get(state, factory.Id);
        // The funding button appears only while the factory's investment is in Funding status. A
        // null investment hides it.
        _factoryFundingId = investment?.Status == FactoryFundingStatus.Funding ? factory.Id : null;
        _factoryFundingButton.Text = GameLocalization.Text("SELECTION_PREVIEW_VIEW_FUNDING");
        _factoryFundingButton.TooltipText = GameLocalization.Text("SELECTION_PREVIEW_VIEW_FUNDING_TOOLTIP");
        _factoryFundingButton.Visible = _factoryFundingId.HasValue;
        _mode = PreviewMode.Factory;
        _title = GameLocalization.DomainText(factory.Name);
        // An open factory's investment is replaced by its market listing below, so the share
        // button depends on that listing being public.
        _factoryIsOpen = FactoryInvestmentService.IsOpen(state, factory, state.CurrentYear);
        if (_factoryIsOpen)
        {
            investment = FactoryInvestmentService.GetOrCreateMarketListing(state, factory);
        }
        _factoryAvailability = GameLocalization.DomainText(FactoryInvestmentService.GetAvailabilityText(state, factory));
        // An open factory has no subtitle, so DrawHeader moves the recipe up into the subtitle
        // slot.
        _subtitle = _factoryIsOpen ? "" : GetPlannedFactoryLabel(state, factory);
        _detail = _factoryIsOpen ? FormatFactoryRecipe(factory) : _factoryAvailability;
        _factorySharesId = investment?.IsPublicListing == true ? factory.Id : null;
        if (_factorySharesId.HasValue && investment is not null)
        {
            // Same previous-price rule as for ports. The newest earlier history sample for this
            // factory is used, or else the listing book value / 100.
            var previous = state.FinancialHistory.Where(sample => sample.ElapsedSeconds < state.Clock.ElapsedSeconds && sample.FactoryUnitPriceById.ContainsKey(factory.Id)).LastOrDefault()?.FactoryUnitPriceById[factory.Id]
                ?? investment.ListingBookValue / 100m;
            ShowSharePrice(factory.Id, investment.SharePrice, previous);
        }
        _factorySharesButton.TooltipText = GameLocalization.Format("FACTORIES_VIEW_SHARES_TOOLTIP", GameLocalization.DomainText(factory.Name));
        _factorySharesButton.Visible = _factorySharesId.HasValue;
        _status = $"{GameLocalization.DomainText(hex.Terrain.ToString())} | {_factoryAvailability}"; _loadSummary = ""; _warning = ""; _isSpecialTrain = false;
        // Factories use a fixed accent rather than the owner's company colour.
        _terrain = hex.Terrain; _accent = new Color("#D98642");
        _resources.Clear(); _consist.Clear();
        // Looked up without calling GetInventory. A null result shows as zero stock and level 1 in
        // the text below.
        FactoryCompanyInventory? inventory = company is null ? null : factory.CompanyInventories.GetValueOrDefault(company.Id);
        // The toggles appear only for an open factory whose kind equals the enum's default value,
        // and only when a company is selected.
        if (_factoryIsOpen && factory.Kind == default(FactoryKind) && company is not null)
        {
            inventory ??= factory.GetInventory(company.Id);
            _factoryOperationsFactoryId = factory.Id;
            _factoryOperationsCompanyId = company.Id;
            // The guard stays up while ButtonPressed and the labels are synced, so the Toggled
            // events raised here send no command.
            _updatingFactoryOperationsControls = true;
            _factoryProductionToggle.ButtonPressed = inventory.ProductionEnabled;
            _factoryImportsToggle.ButtonPressed = inventory.ImportsEnabled;
            UpdateFactoryOperationLabels();
            _updatingFactoryOperationsControls = false;
            // Without management rights the toggles still show the current settings but cannot be
            // changed.
            _factoryProductionToggle.Disabled = !canManageCompany;
            _factoryImportsToggle.Disabled = !canManageCompany;
            _factoryOperationsControls.Visible = true;
            CustomMinimumSize = new Vector2(0, 180);
        }
        else
        {
            // Clearing the ids makes any later Toggled event a no-op in RequestFactoryOperations.
            _factoryOperationsControls.Visible = false;
            _factoryOperationsFactoryId = null;
            _factoryOperationsCompanyId = null;
        }
        // With no linked market city, the price below is 0.
        City? linkedCity = FactoryInvestmentService.GetProducerMarketCity(state.World, factory);
        bool usesCompanyService = FactoryInvestmentService.UsesCompanyService(state, factory);
        // Without a company the factory-wide supply rate is used; with one, the company's own
        // rate.
        int companySupplyRate = company is null
            ? factory.ProducerSupplyRate
            : FactoryInvestmentService.GetCompanyProducerSupplyRate(state, factory, company.Id);
        // The company's pool is used only when a company is selected and company service applies.
        // Otherwise the factory-wide pool is used.
        decimal producerPool = company is null || !usesCompanyService
            ? factory.ProducerSupplyPool
            : factory.GetInventory(company.Id).ProducerSupplyPool;
        // Under company service, capacity comes from the company rate, which is the factory rate
        // when no company is selected. Otherwise it is the factory's own capacity.
        decimal producerCapacity = usesCompanyService
            ? Factory.GetCompanyProducerSupplyCapacity(companySupplyRate)
            : factory.GetProducerSupplyCapacity();
        // The ask price always uses the factory-wide supply rate, even when a company is selected.
        decimal price = linkedCity is null
            ? 0
            : state.CargoMarket.GetProducerAskPrice(linkedCity, factory.OutputResource, factory.ProducerSupplyRate);
        // Open producer: a prompt to pick a company when company service needs one,
        // otherwise the stock line. Other open factory: a prompt when there is no company,
        // otherwise the company name. Closed factory: the proposed supply or proposed works.
        _factoryCompany = _factoryIsOpen && factory.Kind == FactoryKind.Producer
            ? company is null && usesCompanyService
            ? GameLocalization.Text("SELECTION_SELECT_COMPANY_FOR_STOCK")
            : GameLocalization.Format("SELECTION_PREVIEW_PRODUCER_STOCK", producerPool, producerCapacity, GameLocalization.ResourceName(factory.OutputResource)) : _factoryIsOpen
            ? company is null ? GameLocalization.Text("SELECTION_SELECT_COMPANY_FOR_STOCK") : GameLocalization.DomainText(company.Name) : factory.Kind == FactoryKind.Producer ? GameLocalization.Format("SELECTION_PREVIEW_PROPOSED_SUPPLY", factory.ProducerSupplyRate, GameLocalization.ResourceName(factory.OutputResource)) : GameLocalization.Format("SELECTION_PREVIEW_PROPOSED_WORKS", FormatFactoryRecipe(factory));
        // A producer shows its supply rate, and a closed factory shows the closed text. An open
        // converter with no company gets an empty string, which makes DrawFactoryPreview skip both
        // this line and the output line.
        _factoryInputs = _factoryIsOpen && factory.Kind == FactoryKind.Producer
            ? GameLocalization.Format("SELECTION_PREVIEW_PRODUCER_RATE", companySupplyRate)
            : !_factoryIsOpen ? GameLocalization.Text("SELECTION_PREVIEW_FACTORY_CLOSED")
            : company is null ? ""
            : GameLocalization.Format("SELECTION_PREVIEW_INPUTS",
            GameLocalization.ResourceName(factory.PrimaryInput), inventory?.PrimaryInput ?? 0, factory.GetPrimaryCapacity(company.Id),
            GameLocalization.ResourceName(factory.SecondaryInput), inventory?.SecondaryInput ?? 0, factory.GetSecondaryCapacity(company.Id));
        // An open producer shows its price. For converters the line holds product stock against
        // capacity and the inventory level, which defaults to 1 when there is no inventory.
        _factoryOutput = _factoryIsOpen && factory.Kind == FactoryKind.Producer
            ? GameLocalization.Format("SELECTION_PREVIEW_PRODUCER_PRICE", price)
            : !_factoryIsOpen || company is null ? "" : GameLocalization.Format("SELECTION_PREVIEW_OUTPUT",
            GameLocalization.ResourceName(factory.OutputResource), inventory?.Products ?? 0, factory.GetProductCapacity(company.Id), inventory?.Level ?? 1);
        _revenue = "";
        QueueRedraw();
    }

    /// <summary>
    /// Maps the funding status to a subtitle. A missing investment, or any other status, reads as
    /// proposed.
    /// </summary>
    private static string GetPlannedFactoryLabel(GameState state, Factory factory)
    {
        var investment = FactoryInvestmentService.Get(state, factory.Id);
        return investment?.Status switch
        {
            FactoryFundingStatus.Funding => GameLocalization.Text("SELECTION_PREVIEW_FACTORY_FUNDING"),
            FactoryFundingStatus.Construction => GameLocalization.Text("SELECTION_PREVIEW_FACTORY_CONSTRUCTION"),
            FactoryFundingStatus.Failed => GameLocalization.Text("SELECTION_PREVIEW_FACTORY_DELAYED"),
            _ => GameLocalization.Text("SELECTION_PREVIEW_FACTORY_PROPOSED")
        };
    }
    /// <summary>
    /// Lists every platform with its occupant. The owner's reserved platform is marked in both the
    /// warning line and the platform list.
    /// </summary>
    public void SetStation(Station station, Company? owner, Hex hex, GameState state)
    {
        HideFactoryFundingButton();
        _mode = PreviewMode.Station;
        _title = station.Name;
        _subtitle = owner is null ? GameLocalization.Text("SELECTION_PREVIEW_UNKNOWN_OWNER") : GameLocalization.DomainText(owner.Name);
        _detail = GameLocalization.Format("SELECTION_PREVIEW_STATION_SUMMARY", station.Level, station.PlatformCount, station.TransferSeconds);
        _status = GameLocalization.Format("SELECTION_PREVIEW_STATION_VISITS", 5m, station.LifetimeVisitors);
        _revenue = GameLocalization.Format("SELECTION_PREVIEW_STATION_INCOME", station.LifetimeFeeIncome);
        int ownerPlatformIndex = StationRules.GetOwnerReservedPlatformIndex(station.PlatformCount);
        // The index is shown 1-based, so index 0 reads as platform 1.
        _warning = GameLocalization.Format("SELECTION_PREVIEW_OWNER_PLATFORM", ownerPlatformIndex + 1);
        _terrain = hex.Terrain;
        _accent = owner is null ? GameTheme.Brass : GameTheme.CompanyColor(owner.Color);
        _resources.Clear(); _consist.Clear(); _platformSummary.Clear();
        // An occupied platform shows the train's name. If the train is not found or has no name it
        // shows "occupied", and an unoccupied platform shows "free".
        for (int platform = 0; platform < station.PlatformCount; platform++)
        {
            string trainName = station.OccupiedPlatforms.TryGetValue(platform, out var trainId)
                ? state.CompanyTrains.FirstOrDefault(train => train.Id == trainId)?.Name ?? GameLocalization.Text("SELECTION_OCCUPIED")
                : GameLocalization.Text("SELECTION_FREE");
            _platformSummary.Add($"P{platform + 1}{(platform == ownerPlatformIndex ? GameLocalization.Text("SELECTION_PREVIEW_OWNER_SUFFIX") : "")}: {trainName}");
        }
        QueueRedraw();
    }

    /// <summary>
    /// Serves both ports and factories, and takes over the shares id. The change is a fraction of
    /// the previous price: 55 against 50 gives "↑ 10.0%" in green. A previous price of 0 or less
    /// counts as no change and shows "0.0%" in muted text, the leading space trimmed because there
    /// is no arrow. The text uses the current culture's currency and percent formats.
    /// </summary>
    private void ShowSharePrice(System.Guid id, decimal price, decimal previous)
    {
        _factorySharesId = id; _factorySharesButton.Text = $"{GameLocalization.Text("Share price")}: {price:C2}"; _factorySharesButton.Visible = true;
        var change = previous > 0 ? (price - previous) / previous : 0m;
        _sharePriceChange.Text = $"{(change > 0 ? "↑" : change < 0 ? "↓" : "")} {Math.Abs(change):P1}".Trim();
        _sharePriceChange.AddThemeColorOverride("font_color", change > 0 ? new Color("#74C995") : change < 0 ? new Color("#E77D76") : GameTheme.MutedText);
        _sharePriceChange.Visible = true;
    }
    /// <summary>
    /// Clears the funding id, optionally the share controls, and always the operations ids and
    /// toggles, then resets the height to 180. The null checks let this run before _Ready has
    /// created the children.
    /// </summary>
    private void HideFactoryFundingButton(bool preserveShares = false)
    {
        _factoryFundingId = null;
        if (_factoryFundingButton is not null) _factoryFundingButton.Visible = false;
        if (!preserveShares)
        {
            _factorySharesId = null;
            if (_sharePriceChange is not null) _sharePriceChange.Visible = false;
            if (_factorySharesButton is not null) _factorySharesButton.Visible = false;
        }
        _factoryOperationsFactoryId = null; _factoryOperationsCompanyId = null;
        if (_factoryOperationsControls is not null) _factoryOperationsControls.Visible = false;
        CustomMinimumSize = new Vector2(0, 180);
    }

    /// <summary>
    /// Sends nothing while SetFactory is syncing the toggles or while no factory and company are
    /// bound.
    /// </summary>
    private void RequestFactoryOperations(bool productionEnabled, bool importsEnabled)
    {
        if (_updatingFactoryOperationsControls
            || _factoryOperationsFactoryId is not Guid factoryId
            || _factoryOperationsCompanyId is not Guid companyId)
            return;
        FactoryOperationsRequested?.Invoke(new SetFactoryOperationsCommand(companyId, factoryId, productionEnabled, importsEnabled));
    }
    /// <summary>
    /// Fills the panel background first, then draws the mode's content over it.
    /// </summary>
    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        DrawRect(rect, GameTheme.Surface);
        switch (_mode)
        {
            case PreviewMode.City: DrawCityPreview(rect); break;
            case PreviewMode.Train: DrawTrainPreview(rect); break;
            case PreviewMode.Headquarters: DrawHeadquartersPreview(rect); break;
            case PreviewMode.Warehouse: DrawWarehousePreview(rect); break;
            case PreviewMode.Factory: DrawFactoryPreview(rect); break;
            case PreviewMode.Station: DrawStationPreview(rect); break;
            case PreviewMode.Hex: DrawHexPreview(rect); break;
            default: DrawEmpty(rect); break;
        }
    }

    /// <summary>
    /// An optional passenger row with its own supply and demand headers comes first and pushes the
    /// cargo table down to y 108. Only the first five cargo rows are drawn. The header x positions
    /// match the column offsets in DrawResourceBars, so BuyPrice text falls under the
    /// SELECTION_PREVIEW_SELL header and SellPrice under SELECTION_PREVIEW_BUY.
    /// </summary>
    private void DrawCityPreview(Rect2 rect)
    {
        DrawTerrainBand(rect);
        DrawCityGlyph(new Vector2(41, 70), _accent, _role);
        DrawHeader(new Vector2(92, 24));
        var passenger = _resources.FirstOrDefault(resource => resource.IsPassenger);
        float cargoHeaderY = 70f;
        if (passenger is not null)
        {
            DrawString(ThemeDB.FallbackFont, new Vector2(92, 70), GameLocalization.Text("RESOURCE_PASSENGERS"),
                HorizontalAlignment.Left, 92, 9, GameTheme.BrassBright);
            DrawString(ThemeDB.FallbackFont, new Vector2(190, 70), GameLocalization.Text("SELECTION_PREVIEW_SUPPLY"),
                HorizontalAlignment.Center, 44, 9, GameTheme.MutedText);
            DrawString(ThemeDB.FallbackFont, new Vector2(238, 70), GameLocalization.Text("SELECTION_PREVIEW_DEMAND"),
                HorizontalAlignment.Center, 44, 9, GameTheme.MutedText);
            DrawResourceBars(new Vector2(92, 84), passenger);
            // The divider stops at x 336 or 8 px from the right edge, whichever is nearer.
            DrawLine(new Vector2(92, 95), new Vector2(Mathf.Min(rect.Size.X - 8, 336), 95), GameTheme.Border);
            cargoHeaderY = 108f;
        }
        DrawString(ThemeDB.FallbackFont, new Vector2(92, cargoHeaderY), GameLocalization.Text("SELECTION_PREVIEW_CARGO"), HorizontalAlignment.Left, 48, 9, GameTheme.BrassBright);
        DrawString(ThemeDB.FallbackFont, new Vector2(142, cargoHeaderY), GameLocalization.Text("SELECTION_PREVIEW_SELL"), HorizontalAlignment.Right, 44, 9, GameTheme.MutedText);
        DrawString(ThemeDB.FallbackFont, new Vector2(190, cargoHeaderY), GameLocalization.Text("SELECTION_PREVIEW_SUPPLY"), HorizontalAlignment.Center, 44, 9, GameTheme.MutedText);
        DrawString(ThemeDB.FallbackFont, new Vector2(238, cargoHeaderY), GameLocalization.Text("SELECTION_PREVIEW_DEMAND"), HorizontalAlignment.Center, 44, 9, GameTheme.MutedText);
        DrawString(ThemeDB.FallbackFont, new Vector2(286, cargoHeaderY), GameLocalization.Text("SELECTION_PREVIEW_BUY"), HorizontalAlignment.Right, 50, 9, GameTheme.MutedText);
        float y = cargoHeaderY + 14;
        foreach (var resource in _resources.Where(resource => !resource.IsPassenger).Take(5))
        {
            DrawResourceBars(new Vector2(92, y), resource);
            y += 14;
        }
    }

    /// <summary>
    /// The title block is on the left and two capacity bars are on the right. Below them come
    /// detail, status and load side by side, then revenue, an optional warning, and the consist
    /// strip at the bottom.
    /// </summary>
    private void DrawTrainPreview(Rect2 rect)
    {
        float passengerRatio = _passengerCapacity <= 0 ? 0 : Math.Clamp(_passengerLoad / (float)_passengerCapacity, 0, 1);
        float cargoRatio = _cargoCapacity <= 0 ? 0 : Math.Clamp(_cargoLoad / (float)_cargoCapacity, 0, 1);
        // The capacity column starts 188 px from the right edge but never left of the middle. A
        // 400 px panel gives max(200, 212) = 212 and a 188 px title width. A 300 px panel gives
        // 150.
        float capacityX = Mathf.Max(rect.Size.X * 0.5f, rect.Size.X - 188);
        float titleWidth = Mathf.Max(90, capacityX - 24);
        float fullWidth = Mathf.Max(90, rect.Size.X - 28);
        DrawString(ThemeDB.FallbackFont, new Vector2(14, 22), FitText(_title, titleWidth, 15), HorizontalAlignment.Left, titleWidth, 15, GameTheme.Text);
        DrawString(ThemeDB.FallbackFont, new Vector2(14, 40), FitText(_subtitle, titleWidth, 11), HorizontalAlignment.Left, titleWidth, 11, GameTheme.MutedText);
        DrawLoadBar(new Vector2(capacityX, 24), GameLocalization.Text("RESOURCE_PASSENGERS_SHORT"), passengerRatio, $"{_passengerLoad}/{_passengerCapacity}", new Color("#F0CB73"));
        DrawLoadBar(new Vector2(capacityX, 43), GameLocalization.Text("SELECTION_PREVIEW_CARGO"), cargoRatio, $"{_cargoLoad}/{_cargoCapacity}", GameTheme.RailBlue);
        DrawString(ThemeDB.FallbackFont, new Vector2(14, 68), FitText(_detail, fullWidth, 11), HorizontalAlignment.Left, fullWidth, 11, GameTheme.BrassBright);
        // Status and load share the full width equally, each at least 80 px.
        float halfWidth = Mathf.Max(80, (fullWidth - 10) * 0.5f);
        DrawString(ThemeDB.FallbackFont, new Vector2(14, 86), FitText(_status, halfWidth, 10), HorizontalAlignment.Left, halfWidth, 10, GameTheme.MutedText);
        DrawString(ThemeDB.FallbackFont, new Vector2(24 + halfWidth, 86), FitText(GameLocalization.Format("SELECTION_PREVIEW_LOAD", _loadSummary), halfWidth, 10), HorizontalAlignment.Left, halfWidth, 10, GameTheme.Text);
        DrawString(ThemeDB.FallbackFont, new Vector2(14, 101), FitText(_revenue, fullWidth, 10), HorizontalAlignment.Left, fullWidth, 10, GameTheme.MutedText);
        if (!string.IsNullOrWhiteSpace(_warning))
            DrawString(ThemeDB.FallbackFont, new Vector2(14, 116), FitText(_warning, fullWidth, 10), HorizontalAlignment.Left, fullWidth, 10, GameTheme.Danger);

        // The consist is drawn in the bottom 43 px, under a divider, with its baseline 9 px above
        // the bottom edge.
        var consistY = rect.Size.Y - 43;
        DrawLine(new Vector2(14, consistY), new Vector2(rect.Size.X - 14, consistY), new Color("#2B3439"));
        TrainConsistRenderer.Draw(this, new Vector2(18, rect.Size.Y - 9), Mathf.Max(110, rect.Size.X - 36), _consist, _accent, _locomotiveEra, _isSpecialTrain);
    }

    /// <summary>
    /// A flat-topped hexagon with a 35 px radius, lightened from the terrain colour and outlined by
    /// closing the polyline back to its first point.
    /// </summary>
    private void DrawHexPreview(Rect2 rect)
    {
        DrawTerrainBand(rect);
        var center = new Vector2(55, 62);
        var hex = GetHexPoints(center, 35);
        DrawPolygon(hex, [GetTerrainColor(_terrain).Lightened(.05f)]);
        DrawPolyline([.. hex, hex[0]], new Color(0, 0, 0, .42f), 1.5f);
        DrawHeader(new Vector2(108, 40));
    }

    /// <summary>
    /// The maintenance text sits under the header. Then every resource row is drawn from y 94 down,
    /// with no limit on the count.
    /// </summary>
    private void DrawWarehousePreview(Rect2 rect)
    {
        DrawTerrainBand(rect);
        DrawWarehouseGlyph(new Vector2(42, 72), _accent);
        DrawHeader(new Vector2(92, 22));
        DrawString(ThemeDB.FallbackFont, new Vector2(92, 72), _revenue, HorizontalAlignment.Left, -1, 11, GameTheme.MutedText);
        float y = 94;
        foreach (var resource in _resources)
        {
            DrawSingleResourceBar(new Vector2(92, y), resource);
            y += 14;
        }
    }

    /// <summary>
    /// Same layout as the warehouse without the maintenance line, so rows start at y 88.
    /// </summary>
    private void DrawHeadquartersPreview(Rect2 rect)
    {
        DrawTerrainBand(rect);
        DrawHeadquartersGlyph(new Vector2(42, 72), _accent);
        DrawHeader(new Vector2(92, 22));
        float y = 88;
        foreach (var resource in _resources)
        {
            DrawSingleResourceBar(new Vector2(92, y), resource);
            y += 14;
        }
    }

    /// <summary>
    /// The company or stock line is always drawn. The inputs and output lines are drawn only when
    /// the inputs text is not blank.
    /// </summary>
    private void DrawFactoryPreview(Rect2 rect)
    {
        DrawTerrainBand(rect);
        if (_factoryIsOpen)
            DrawFactoryGlyph(new Vector2(42, 72), _accent);
        else
            DrawPlannedFactoryGlyph(new Vector2(42, 72));
        DrawHeader(new Vector2(92, 22));
        // The width keeps 12 px clear at the right edge and is never negative.
        float width = Mathf.Max(0, rect.Size.X - 104);
        DrawString(ThemeDB.FallbackFont, new Vector2(92, 76), FitText(_factoryCompany, width, 11), HorizontalAlignment.Left, width, 11, GameTheme.Text);
        if (!string.IsNullOrWhiteSpace(_factoryInputs))
        {
            DrawString(ThemeDB.FallbackFont, new Vector2(92, 94), FitText(_factoryInputs, width, 11), HorizontalAlignment.Left, width, 11, GameTheme.MutedText);
            DrawString(ThemeDB.FallbackFont, new Vector2(92, 112), FitText(_factoryOutput, width, 11), HorizontalAlignment.Left, width, 11, GameTheme.BrassBright);
        }
    }

    /// <summary>
    /// The planned or unbuilt factory glyph: an outlined frame, a roof, cross lines and a small
    /// plan label, all in one fixed accent colour.
    /// </summary>
    private void DrawPlannedFactoryGlyph(Vector2 center)
    {
        var accent = new Color("#62D1EA");
        DrawCircle(center + new Vector2(0, 27), 31, new Color(0, 0, 0, .22f));
        DrawRect(new Rect2(center.X - 29, center.Y - 20, 58, 55), new Color("#173643"));
        DrawRect(new Rect2(center.X - 24, center.Y - 14, 48, 43), accent, false, 2);
        DrawLine(center + new Vector2(-24, -14), center + new Vector2(0, -29), accent, 2);
        DrawLine(center + new Vector2(24, -14), center + new Vector2(0, -29), accent, 2);
        DrawLine(center + new Vector2(0, -29), center + new Vector2(0, 29), accent);
        DrawLine(center + new Vector2(-24, 8), center + new Vector2(24, 8), accent);
        DrawString(ThemeDB.FallbackFont, center + new Vector2(-18, 24), GameLocalization.Text("SELECTION_PREVIEW_PLAN"), HorizontalAlignment.Center, 36, 8, accent);
    }

    /// <summary>
    /// Reuses the warehouse glyph. Platforms are laid out in up to three columns, 15 px per row
    /// starting at y 115. With 5 platforms, entry index 4 lands in column 1 of row 1, at y 130.
    /// </summary>
    private void DrawStationPreview(Rect2 rect)
    {
        DrawTerrainBand(rect);
        DrawWarehouseGlyph(new Vector2(42, 72), _accent);
        DrawHeader(new Vector2(92, 22));
        float width = Mathf.Max(0, rect.Size.X - 104);
        DrawString(ThemeDB.FallbackFont, new Vector2(92, 76), FitText(_status, width, 11), HorizontalAlignment.Left, width, 11, GameTheme.Text);
        DrawString(ThemeDB.FallbackFont, new Vector2(92, 93), FitText(_revenue, width, 11), HorizontalAlignment.Left, width, 11, GameTheme.BrassBright);
        int columns = Math.Max(1, Math.Min(3, _platformSummary.Count));
        float columnWidth = width / columns;
        for (int index = 0; index < _platformSummary.Count; index++)
        {
            float x = 92 + (index % columns) * columnWidth;
            int row = 115 + (index / columns) * 15;
            DrawString(ThemeDB.FallbackFont, new Vector2(x, row), FitText(_platformSummary[index], columnWidth - 6, 10),
                HorizontalAlignment.Left, columnWidth - 6, 10, GameTheme.MutedText);
        }
    }

    /// <summary>
    /// Returns the text as it is if it fits. Otherwise a binary search finds the longest prefix
    /// that still fits once trailing spaces are trimmed and "..." added. If no prefix fits, only
    /// "..." is returned. Measuring uses the same fallback font the draw calls use.
    /// </summary>
    private static string FitText(string text, float availableWidth, int fontSize)
    {
        if (string.IsNullOrEmpty(text) || availableWidth <= 0)
            return "";
        if (ThemeDB.FallbackFont.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize).X <= availableWidth)
            return text;
        int low = 0, high = text.Length;
        while (low < high)
        {
            // Rounding the midpoint up makes each step shrink the range. With low 4 and high 5,
            // the candidate is 5, and either low becomes 5 or high becomes 4.
            int candidate = (low + high + 1) / 2;
            string value = text[..candidate].TrimEnd() + "...";
            if (ThemeDB.FallbackFont.GetStringSize(value, HorizontalAlignment.Left, -1, fontSize).X <= availableWidth)
                low = candidate;
            else
                high = candidate - 1;
        }
        return text[..low].TrimEnd() + "...";
    }

    private void DrawEmpty(Rect2 rect)
    {
        DrawString(ThemeDB.FallbackFont, new Vector2(14, 52), GameLocalization.Text("SELECTION_PREVIEW_NOTHING_SELECTED"), HorizontalAlignment.Left, -1, 14, GameTheme.MutedText);
    }

    /// <summary>
    /// Draws title, subtitle and detail from the given origin. It reserves 148 px at the right
    /// while the share button is visible, and 8 px otherwise.
    /// </summary>
    private void DrawHeader(Vector2 position)
    {
        float width = Math.Max(0, Size.X - position.X - (_factorySharesButton.Visible ? 148 : 8));
        DrawString(ThemeDB.FallbackFont, position, FitText(_title, width, 15), HorizontalAlignment.Left, width, 15, GameTheme.Text);
        DrawString(ThemeDB.FallbackFont, position + new Vector2(0, 18), FitText(_subtitle, width, 12), HorizontalAlignment.Left, width, 12, GameTheme.MutedText);
        // With a blank subtitle, the detail moves up into the subtitle slot and keeps the narrowed
        // width. Lower down it may use the full width up to the 8 px margin.
        int detailY = string.IsNullOrWhiteSpace(_subtitle) ? 18 : 34;
        DrawString(ThemeDB.FallbackFont, position + new Vector2(0, detailY), FitText(_detail, detailY < 34 ? width : Size.X - position.X - 8, 12), HorizontalAlignment.Left, -1, 12, GameTheme.BrassBright);
    }

    /// <summary>
    /// An 82 px column in the selection's terrain colour runs behind the glyph.
    /// </summary>
    private void DrawTerrainBand(Rect2 rect)
    {
        DrawRect(new Rect2(Vector2.Zero, new Vector2(82, rect.Size.Y)), GetTerrainColor(_terrain).Darkened(.05f));
    }

    /// <summary>
    /// Draws a shadow under the glyph, picks the glyph by economic role (other roles get the town
    /// glyph), then draws a dark ground line beneath it.
    /// </summary>
    private void DrawCityGlyph(Vector2 center, Color color, EconomicRole role)
    {
        DrawCircle(center + new Vector2(0, 22), 28, new Color(0, 0, 0, .2f));
        switch (role)
        {
            case EconomicRole.Coalfield: DrawMineGlyph(center, color); break;
            case EconomicRole.Oilfield: DrawOilWorksGlyph(center, color); break;
            case EconomicRole.Steelworks: DrawSteelWorksGlyph(center, color); break;
            // Agriculture and Industrial share the manufacturing glyph.
            case EconomicRole.Agriculture:
            case EconomicRole.Industrial: DrawManufacturingGlyph(center, color); break;
            case EconomicRole.Port: DrawPortGlyph(center, color); break;
            default: DrawTownGlyph(center, color); break;
        }
        DrawLine(new Vector2(center.X - 28, center.Y + 24), new Vector2(center.X + 32, center.Y + 24), new Color("#171B1F"), 3);
    }

    /// <summary>
    /// Three blocks drawn in darker, base and lighter shades of the accent.
    /// </summary>
    private void DrawTownGlyph(Vector2 center, Color color)
    {
        DrawRect(new Rect2(center.X - 24, center.Y - 6, 14, 30), color.Darkened(.2f));
        DrawRect(new Rect2(center.X - 6, center.Y - 18, 16, 42), color);
        DrawRect(new Rect2(center.X + 14, center.Y - 2, 14, 26), color.Lightened(.16f));
    }

    /// <summary>
    /// Crossed beams in three shades with a wheel-like ring drawn on top.
    /// </summary>
    private void DrawMineGlyph(Vector2 center, Color color)
    {
        DrawLine(center + new Vector2(-22, 22), center + new Vector2(-10, -17), color, 5);
        DrawLine(center + new Vector2(10, 22), center + new Vector2(-2, -17), color, 5);
        DrawLine(center + new Vector2(-14, -10), center + new Vector2(3, -10), color.Lightened(.25f), 5);
        DrawLine(center + new Vector2(-18, 7), center + new Vector2(6, 7), color.Darkened(.2f), 4);
        DrawCircle(center + new Vector2(13, 3), 10, color.Lightened(.2f));
        DrawCircle(center + new Vector2(13, 3), 5, new Color("#171B1F"));
    }

    /// <summary>
    /// Two tanks with arched tops in different heights, each with a dark centre line.
    /// </summary>
    private void DrawOilWorksGlyph(Vector2 center, Color color)
    {
        DrawRect(new Rect2(center.X - 26, center.Y - 5, 22, 29), color.Darkened(.12f));
        DrawArc(center + new Vector2(-15, -5), 11, Mathf.Pi, Mathf.Tau, 16, color.Lightened(.24f), 5);
        DrawRect(new Rect2(center.X + 5, center.Y - 16, 20, 40), color);
        DrawArc(center + new Vector2(15, -16), 10, Mathf.Pi, Mathf.Tau, 16, color.Lightened(.24f), 5);
        DrawLine(center + new Vector2(-15, 2), center + new Vector2(-15, 18), new Color("#171B1F"), 2);
        DrawLine(center + new Vector2(15, -8), center + new Vector2(15, 18), new Color("#171B1F"), 2);
    }

    /// <summary>
    /// A low hall with two stacks of different heights and a light stripe across.
    /// </summary>
    private void DrawSteelWorksGlyph(Vector2 center, Color color)
    {
        DrawRect(new Rect2(center.X - 28, center.Y + 2, 56, 22), color.Darkened(.16f));
        DrawRect(new Rect2(center.X - 20, center.Y - 21, 10, 28), color);
        DrawRect(new Rect2(center.X + 7, center.Y - 29, 11, 36), color.Lightened(.1f));
        DrawLine(center + new Vector2(-24, 9), center + new Vector2(24, 9), color.Lightened(.32f), 4);
    }

    /// <summary>
    /// A saw-tooth roof line with a dark stack at its right end.
    /// </summary>
    private void DrawManufacturingGlyph(Vector2 center, Color color)
    {
        var points = new[]
        {
            center + new Vector2(-28, -2), center + new Vector2(-18, -13), center + new Vector2(-8, -2),
            center + new Vector2(2, -13), center + new Vector2(12, -2), center + new Vector2(22, -13)
        };
        DrawPolyline(points, color.Lightened(.2f), 6);
        DrawRect(new Rect2(center.X + 18, center.Y - 29, 8, 31), color.Darkened(.28f));
    }

    /// <summary>
    /// Quay line, mast, boom and a curved arc, drawn in lines and arcs of the accent.
    /// </summary>
    private void DrawPortGlyph(Vector2 center, Color color)
    {
        DrawLine(center + new Vector2(-20, 18), center + new Vector2(20, 18), color, 6);
        DrawLine(center + new Vector2(0, -24), center + new Vector2(0, 17), color.Lightened(.2f), 5);
        DrawLine(center + new Vector2(0, -20), center + new Vector2(20, -6), color, 4);
        DrawLine(center + new Vector2(20, -6), center + new Vector2(20, 8), color, 4);
        DrawArc(center, 18, .15f, Mathf.Pi - .15f, 20, color.Lightened(.25f), 4);
    }

    /// <summary>
    /// Shadow, roof triangle, body, door and window, then dark outlines over the roof and body.
    /// </summary>
    private void DrawWarehouseGlyph(Vector2 center, Color color)
    {
        var roof = new[] { center + new Vector2(-30, -4), center + new Vector2(0, -26), center + new Vector2(30, -4) };
        DrawCircle(center + new Vector2(0, 26), 30, new Color(0, 0, 0, .22f));
        DrawPolygon(roof, [color.Lightened(.12f)]);
        DrawRect(new Rect2(center.X - 24, center.Y - 4, 48, 42), color.Darkened(.08f));
        DrawRect(new Rect2(center.X - 18, center.Y + 10, 14, 28), new Color("#171B1F"));
        DrawRect(new Rect2(center.X + 4, center.Y + 8, 15, 12), color.Lightened(.32f));
        DrawPolyline([.. roof, roof[0]], new Color("#101418"), 2);
        DrawRect(new Rect2(center.X - 24, center.Y - 4, 48, 42), new Color("#101418"), false, 2);
    }

    /// <summary>
    /// Like the warehouse but with two windows, a central door, and a brass flag on a short pole
    /// above the roof.
    /// </summary>
    private void DrawHeadquartersGlyph(Vector2 center, Color color)
    {
        DrawCircle(center + new Vector2(0, 25), 30, new Color(0, 0, 0, .22f));
        var roof = new[] { center + new Vector2(-31, -4), center + new Vector2(0, -29), center + new Vector2(31, -4) };
        DrawPolygon(roof, [color.Lightened(.14f)]);
        DrawRect(new Rect2(center.X - 25, center.Y - 4, 50, 42), color.Darkened(.08f));
        DrawRect(new Rect2(center.X - 8, center.Y + 12, 16, 26), new Color("#171B1F"));
        DrawRect(new Rect2(center.X - 20, center.Y + 7, 10, 10), color.Lightened(.36f));
        DrawRect(new Rect2(center.X + 10, center.Y + 7, 10, 10), color.Lightened(.36f));
        DrawLine(center + new Vector2(0, -29), center + new Vector2(0, -39), color.Lightened(.2f), 2);
        DrawPolygon(new[] { center + new Vector2(0, -39), center + new Vector2(17, -34), center + new Vector2(0, -29) }, [GameTheme.BrassBright]);
        DrawPolyline(roof, new Color("#101418"), 2);
        DrawRect(new Rect2(center.X - 25, center.Y - 4, 50, 42), new Color("#101418"), false, 2);
    }

    /// <summary>
    /// Body, saw-tooth roof, stack with two translucent smoke puffs, and an outline around body and
    /// roof.
    /// </summary>
    private void DrawFactoryGlyph(Vector2 center, Color color)
    {
        DrawCircle(center + new Vector2(0, 27), 31, new Color(0, 0, 0, .22f));
        DrawRect(new Rect2(center.X - 29, center.Y - 2, 58, 38), color.Darkened(.15f));
        var points = new[]
        {
            new Vector2(center.X - 29, center.Y - 2), new Vector2(center.X - 17, center.Y - 14),
            new Vector2(center.X - 5, center.Y - 2), new Vector2(center.X + 7, center.Y - 14),
            new Vector2(center.X + 19, center.Y - 2)
        };
        DrawPolyline(points, color.Lightened(.18f), 7);
        DrawRect(new Rect2(center.X + 18, center.Y - 34, 9, 40), color.Darkened(.28f));
        DrawCircle(center + new Vector2(23, -40), 5, new Color(.68f, .72f, .72f, .42f));
        DrawCircle(center + new Vector2(29, -48), 7, new Color(.68f, .72f, .72f, .25f));
        DrawRect(new Rect2(center.X - 29, center.Y - 14, 58, 50), new Color("#101418"), false, 2);
    }

    /// <summary>
    /// Price text is blank only when both prices are missing. A missing or non-positive price
    /// alongside the other shows "-", and positive prices use the currency format with no decimals.
    /// </summary>
    private void DrawResourceBars(Vector2 position, ResourceRow resource)
    {
        DrawString(ThemeDB.FallbackFont, position, resource.Label, HorizontalAlignment.Left, 48, 10, GameTheme.MutedText);
        bool hasPrice = resource.BuyPrice.HasValue || resource.SellPrice.HasValue;
        string buy = hasPrice ? (resource.BuyPrice > 0 ? resource.BuyPrice.Value.ToString("C0") : "-") : string.Empty;
        string sell = hasPrice ? (resource.SellPrice > 0 ? resource.SellPrice.Value.ToString("C0") : "-") : string.Empty;
        DrawString(ThemeDB.FallbackFont, position + new Vector2(50, 0), buy, HorizontalAlignment.Right, 44, 9, GameTheme.Text);
        DrawBar(new Rect2(position + new Vector2(98, -8), new Vector2(44, 5)), resource.SupplyRatio, GameTheme.Success);
        DrawBar(new Rect2(position + new Vector2(146, -8), new Vector2(44, 5)), resource.DemandRatio, GameTheme.Brass);
        DrawString(ThemeDB.FallbackFont, position + new Vector2(194, 0), sell, HorizontalAlignment.Right, 50, 9, GameTheme.Text);
    }

    /// <summary>
    /// Label at the left, then a 70x6 bar, then the value text to its right.
    /// </summary>
    private void DrawLoadBar(Vector2 position, string label, float ratio, string value, Color color)
    {
        DrawString(ThemeDB.FallbackFont, position, label, HorizontalAlignment.Left, 44, 11, GameTheme.MutedText);
        DrawBar(new Rect2(position + new Vector2(50, -8), new Vector2(70, 6)), ratio, color);
        DrawString(ThemeDB.FallbackFont, position + new Vector2(128, 0), value, HorizontalAlignment.Left, -1, 11, GameTheme.Text);
    }

    /// <summary>
    /// Draws only SupplyRatio, which is the stock fill for warehouse and headquarters rows, and the
    /// row's Value text.
    /// </summary>
    private void DrawSingleResourceBar(Vector2 position, ResourceRow resource)
    {
        DrawString(ThemeDB.FallbackFont, position, resource.Label, HorizontalAlignment.Left, 42, 11, GameTheme.MutedText);
        DrawBar(new Rect2(position + new Vector2(48, -8), new Vector2(82, 6)), resource.SupplyRatio, GameTheme.Success);
        DrawString(ThemeDB.FallbackFont, position + new Vector2(138, 0), resource.Value, HorizontalAlignment.Left, -1, 11, GameTheme.Text);
    }

    /// <summary>
    /// Callers clamp the ratio to 0..1, so the fill never runs past the outline drawn last.
    /// </summary>
    private void DrawBar(Rect2 rect, float ratio, Color color)
    {
        DrawRect(rect, new Color("#171B1F"));
        DrawRect(new Rect2(rect.Position, new Vector2(rect.Size.X * ratio, rect.Size.Y)), color);
        DrawRect(rect, new Color("#3B454A"), false);
    }

    /// <summary>
    /// Vertices are at 0°, 60° and onward to 300° from the positive x axis, giving a flat-topped
    /// hexagon. Because screen y grows downward, they run clockwise on screen.
    /// </summary>
    private static Vector2[] GetHexPoints(Vector2 center, float size)
    {
        var points = new Vector2[6];
        for (int index = 0; index < 6; index++)
        {
            float angle = Mathf.DegToRad(60 * index);
            points[index] = new Vector2(center.X + size * Mathf.Cos(angle), center.Y + size * Mathf.Sin(angle));
        }
        return points;
    }

    /// <summary>
    /// Sums the carried quantities of every carriage load with exactly this type.
    /// </summary>
    private static int SumLoad(CompanyTrain train, CarriageLoadType type)
    {
        return train.LoadsByCarriageId.Values.Where(load => load.LoadType == type).Sum(load => load.Quantity);
    }

    private static string GetResourceLabel(ResourceType resource) => GameLocalization.ResourceName(resource, true);

    /// <summary>
    /// Returns "-" when both levels are non-positive; otherwise "supply / demand" labels, so 2 and
    /// 5 give the low and high labels.
    /// </summary>
    private static string FormatRatedResourceValue(int supply, int demand)
    {
        if (supply <= 0 && demand <= 0)
            return "-";
        return $"{GetLevelLabel(supply)} / {GetLevelLabel(demand)}";
    }

    /// <summary>
    /// Bands the value: 0 or less gives "-", and 1, 2 and 3 each get their own label. 4 through 7
    /// map to High, and anything above 7 to the very-high label.
    /// </summary>
    private static string GetLevelLabel(int value) => value switch
    {
        <= 0 => "-",
        1 => GameLocalization.Text("SELECTION_LEVEL_VERY_LOW_SHORT"),
        2 => GameLocalization.Text("Low"),
        3 => GameLocalization.Text("SELECTION_LEVEL_MEDIUM_SHORT"),
        >= 4 and <= 7 => GameLocalization.Text("High"),
        _ => GameLocalization.Text("SELECTION_LEVEL_VERY_HIGH_SHORT")
    };

    /// <summary>
    /// Producers list only their output. Converters list both inputs and the output.
    /// </summary>
    private static string FormatFactoryRecipe(Factory factory)
    {
        return factory.Kind == FactoryKind.Producer
            ? GameLocalization.Format("SELECTION_RECIPE_PRODUCES", GameLocalization.ResourceName(factory.OutputResource))
            : GameLocalization.Format("SELECTION_RECIPE_CONVERTS", GameLocalization.ResourceName(factory.PrimaryInput), GameLocalization.ResourceName(factory.SecondaryInput), GameLocalization.ResourceName(factory.OutputResource));
    }

    /// <summary>
    /// Roles not listed fall back to the theme's brass.
    /// </summary>
    private static Color GetCityRoleColor(EconomicRole role) => role switch
    {
        EconomicRole.City => GameTheme.BrassBright,
        EconomicRole.Agriculture => new Color("#D18B47"),
        EconomicRole.Coalfield => new Color("#4F5254"),
        EconomicRole.Oilfield => new Color("#8F78C8"),
        EconomicRole.Port => GameTheme.RailBlue,
        EconomicRole.Industrial => new Color("#8BC56A"),
        EconomicRole.Steelworks => new Color("#C0C8CE"),
        _ => GameTheme.Brass,
    };

    /// <summary>
    /// Unlisted terrain falls back to the raised surface colour.
    /// </summary>
    private static Color GetTerrainColor(TerrainType terrain) => terrain switch
    {
        TerrainType.Plains => new Color("#A8C86A"),
        TerrainType.Forest => new Color("#3F7448"),
        TerrainType.Hills => new Color("#4d694d"),
        TerrainType.Mountains => new Color("#8D9294"),
        TerrainType.Water => new Color("#4C91D9"),
        _ => GameTheme.SurfaceRaised
    };
}
