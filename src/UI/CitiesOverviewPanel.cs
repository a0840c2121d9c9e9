/*
 * Builds and keeps up to date a Godot window that lists visible cities and open producer works
 * with their per-resource supply and demand, cargo-market prices and world totals. Open stores the
 * game state and builds the view. RefreshView is the cheap repeated path: it hashes everything the
 * view shows and rebuilds only when that hash changes, postponing the rebuild while the pointer
 * rests on a factory-flow icon. Refresh clears the content box and rebuilds, in order, the title,
 * the live-values toggle, the market panel, the totals grid and the sortable site matrix. The
 * live-values flag, the sort settings and the selected site id are shared by every builder and
 * survive each rebuild, and double-clicking a row raises an event carrying the city or factory id.
 */
using Godot;
using ValteBex.Core;
using ValteBex.World;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Economy;
using ValteBex.Localization;
using static Godot.Control;

namespace ValteBex.UI;

public partial class CitiesOverviewPanel : Window
{
    private static readonly Vector2I PreferredSize = new(1020, 720);
    private static readonly Vector2I MinimumPanelSize = new(560, 340);
    /// <summary>
    /// Width of the site-name header column; CreateMatrixHeaderLabel also compares against this
    /// value to left-align that one header.
    /// </summary>
    private const float CityColumnWidth = 220;
    private const float PopulationColumnWidth = 40;
    private const float ResourceColumnWidth = 112;
    /// <summary>
    /// Each resource column in a row holds a supply cell and a demand cell of this width, so 55 + 2
    /// separation + 55 gives the 112 header width above.
    /// </summary>
    private const float ResourceCellWidth = 55;
    /// <summary>
    /// Besides its name, this value is reused as the content separation, the totals grid horizontal
    /// gap and the panel side margins.
    /// </summary>
    private const int MatrixFontSize = 10;
    /// <summary>
    /// Fixed column order for the totals grid, the matrix header, every row and the view signature,
    /// so all of them line up.
    /// </summary>
    private static readonly ResourceType[] ResourceTypes =
    [
        ResourceType.Coal,
        ResourceType.Oil,
        ResourceType.Goods,
        ResourceType.Steel,
        ResourceType.Products
    ];

    private GameState? _state;
    private VBoxContainer? _content;
    private bool _showActualValues;
    /// <summary>
    /// Null means no resource sort is chosen and sites are listed alphabetically by name.
    /// </summary>
    private ResourceType? _sortResource;
    private bool _sortBySupply = true;
    private bool _sortDescending = true;
    /// <summary>
    /// Holds a site id, which may be a city or a factory id; it survives Refresh so CreateSiteRow
    /// can restore the highlight on the rebuilt row.
    /// </summary>
    private Guid? _selectedCityId;
    /// <summary>
    /// Maps site id to its row button so selection can be restyled in place; cleared whenever the
    /// matrix is rebuilt because the old buttons are being freed.
    /// </summary>
    private readonly Dictionary<Guid, Button> _siteRowButtons = new();
    /// <summary>
    /// Null forces the next RefreshView to rebuild, because no computed hash can equal null.
    /// </summary>
    private int? _lastViewSignature;
    /// <summary>
    /// Set while the pointer is over a factory-flow slot; RefreshView then only marks
    /// _refreshPending instead of rebuilding.
    /// </summary>
    private bool _factoryFlowHovered;
    private bool _refreshPending;

    public event Action<Guid>? CityActivated;
    public event Action<Guid>? FactoryActivated;
    public event Action? IndustriesRequested;

    /// <summary>
    /// Builds the window frame, margins and scroll area once; the inner VBox stays empty until
    /// Refresh fills it. Closing hides the window instead of freeing it, so Open can show it again
    /// with the same nodes.
    /// </summary>
    public override void _Ready()
    {
        Title = GameLocalization.Text("Sites");
        Size = PreferredSize;
        MinSize = MinimumPanelSize;
        Visible = false;
        Transient = true;
        Exclusive = false;
        Unresizable = false;
        CloseRequested += Hide;

        var root = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        root.AddThemeConstantOverride("margin_left", 12);
        root.AddThemeConstantOverride("margin_top", 12);
        root.AddThemeConstantOverride("margin_right", 12);
        root.AddThemeConstantOverride("margin_bottom", 12);
        AddChild(root);
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        var scroll = new ScrollContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        root.AddChild(scroll);
        scroll.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        _content = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _content.AddThemeConstantOverride("separation", MatrixFontSize);
        scroll.AddChild(_content);
    }

    /// <summary>
    /// Stops the per-frame and physics callbacks for this node; it changes no view state.
    /// </summary>
    public void Shutdown()
    {
        SetProcess(false);
        SetPhysicsProcess(false);
    }

    /// <summary>
    /// Clearing the stored signature makes sure a later RefreshView cannot skip a rebuild by
    /// matching a hash taken from an earlier state. The view is then built straight away rather
    /// than waiting for a poll.
    /// </summary>
    public void Open(GameState state)
    {
        _state = state;
        _lastViewSignature = null;
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        Refresh();
    }

    /// <summary>
    /// The order of checks matters: hidden or stateless windows do nothing, an unchanged hash means
    /// nothing to redraw, and only then does a hovered factory slot postpone the work. Refresh
    /// would queue-free the hovered slot, so the rebuild is marked pending and is run later from
    /// the slot's hover-reset handler.
    /// </summary>
    public void RefreshView()
    {
        if (!Visible || _state is null)
        {
            return;
        }

        var signature = CalculateViewSignature();
        if (_lastViewSignature == signature)
        {
            return;
        }

        if (_factoryFlowHovered)
        {
            _refreshPending = true;
            return;
        }

        Refresh();
    }

    /// <summary>
    /// Rebuilds the whole view from scratch. Old children are only queued for freeing, so they stay
    /// until the frame ends while the new ones are added at once.
    /// </summary>
    private void Refresh()
    {
        if (_state is null)
        {
            return;
        }

        ClearChildren(_content!);
        var titleRow = new HBoxContainer();
        titleRow.AddChild(CreateTitleLabel("Sites: Settlements and markets"));
        var industriesButton = new Button
        {
            Text = GameLocalization.Text("Industries"),
            CustomMinimumSize = new Vector2(130, 34)
        };
        GameTheme.ApplyButton(industriesButton, false);
        industriesButton.Pressed += () => IndustriesRequested?.Invoke();
        titleRow.AddChild(industriesButton);
        _content!.AddChild(titleRow);
        _content.AddChild(CreateLabel(GameLocalization.Format("CITIES_SUMMARY", _state.World.Cities.Count)));
        _content.AddChild(CreateLiveValuesToggle());
        _content.AddChild(CreateCargoMarketPanel());
        _content.AddChild(CreateTotalsPanel());
        _content.AddChild(CreateCityMatrix());
        // The hash is taken after building, so it describes what is now on screen. Clearing the
        // pending flag makes a deferred flush that is still queued return early.
        _lastViewSignature = CalculateViewSignature();
        _refreshPending = false;
    }

    /// <summary>
    /// Combines every value the view renders into one int. Dictionaries and lists are enumerated in
    /// key or id order so the same state always gives the same hash. Pool values are added only in
    /// live mode, so pool changes shown nowhere do not trigger rebuilds. With no state it returns
    /// 0.
    /// </summary>
    private int CalculateViewSignature()
    {
        if (_state is null)
        {
            return 0;
        }

        var signature = new HashCode();
        signature.Add(_showActualValues);
        signature.Add(_state.CurrentYear);
        foreach (var resource in ResourceTypes)
        {
            signature.Add(_state.CargoMarket.GetUnitPrice(resource));
        }

        // Trades move local asks and bids through the price pressures, so they are hashed in key
        // order as well.
        foreach (KeyValuePair<string, decimal> pair in _state.CargoMarket.ProducerPricePressure
            .OrderBy(pair => pair.Key))
        {
            signature.Add(pair.Value);
        }
        foreach (KeyValuePair<string, decimal> pair in _state.CargoMarket.ConsumerPricePressure
            .OrderBy(pair => pair.Key))
        {
            signature.Add(pair.Value);
        }

        foreach (var city in _state.World.Cities.OrderBy(city => city.Id))
        {
            signature.Add(city.Id);
            signature.Add(city.Name);
            signature.Add(city.Population);
            // Called before Supply, Demand and the pools are read for each resource below, as the
            // builders also do.
            city.EnsureResourcePoolsInitialized();
            foreach (var resource in ResourceTypes)
            {
                signature.Add(city.Supply[resource]);
                signature.Add(city.Demand[resource]);
                if (_showActualValues)
                {
                    signature.Add(city.GetSupplyPool(resource));
                    signature.Add(city.GetDemandPool(resource));
                }
            }
        }

        // Covers every factory, not only open producers, because the totals tooltips list open
        // works of any kind.
        foreach (var factory in _state.World.Factories.OrderBy(factory => factory.Id))
        {
            signature.Add(factory.Id);
            signature.Add(factory.Name);
            signature.Add(factory.AvailableFromYear);
            signature.Add(factory.PrimaryInput);
            signature.Add(factory.SecondaryInput);
            signature.Add(factory.OutputResource);
            signature.Add(factory.Kind);
            signature.Add(factory.ProducerSupplyRate);
            if (_showActualValues)
            {
                // In live mode these pools mirror the two sources GetProducerAvailableSupply can
                // read, so a change in either one is noticed.
                signature.Add(factory.ProducerSupplyPool);
                foreach (var pair in factory.CompanyInventories.OrderBy(pair => pair.Key))
                {
                    signature.Add(pair.Value.ProducerSupplyPool);
                }
            }
        }

        return signature.ToHashCode();
    }

    /// <summary>
    /// The checkbox starts from the current flag. The equality guard skips a rebuild when the
    /// toggle reports the value already stored. Refresh then rebuilds this row too, so the caption
    /// label picks up the new mode.
    /// </summary>
    private Control CreateLiveValuesToggle()
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);
        var toggle = new CheckBox { Text = GameLocalization.Text("Live values") };
        toggle.ButtonPressed = _showActualValues;
        toggle.Toggled += pressed =>
        {
            if (_showActualValues == pressed)
            {
                return;
            }

            _showActualValues = pressed;
            Refresh();
        };
        row.AddChild(toggle);
        row.AddChild(new Label
        {
            Text = GameLocalization.Text(_showActualValues ? "CITIES_SHOWING_CURRENT" : "CITIES_SHOWING_RATES"),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        });
        return row;
    }

    /// <summary>
    /// Draws one cell per resource the market trades, taken from CargoMarket.TradedResources rather
    /// than the fixed ResourceTypes list. Each cell shows the reference unit price and the range of
    /// producer asks and consumer bids.
    /// </summary>
    private Control CreateCargoMarketPanel()
    {
        if (_state is null)
        {
            return new Control();
        }

        var container = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        container.AddThemeStyleboxOverride("panel", CreatePanelStyle(new Color("#11171B")));
        var margin = CreatePanelMargin();
        container.AddChild(margin);
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 12);
        margin.AddChild(row);
        var header = CreateSmallLabel("Cargo market");
        header.CustomMinimumSize = new Vector2(92, 28);
        row.AddChild(header);
        foreach (var resource in _state.CargoMarket.TradedResources)
        {
            var cell = new VBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(120, 36)
            };
            cell.AddChild(CreateSmallLabel(GetResourceLabel(resource)));
            // Asks come from every city with a positive supply rate plus every open producer works
            // whose output is this resource and whose market city resolves. Factory asks are
            // priced at that city using the factory's own supply rate, and non-positive prices are
            // dropped.
            var askPrices = _state.World.Cities.Where(city => city.GetSupplyRate(resource) > 0)
                .Select(city => _state.CargoMarket.GetProducerAskPrice(city, resource))
                .Concat(_state.World.Factories.Where(factory => factory.Kind == FactoryKind.Producer &&
                                                               factory.OutputResource == resource &&
                                                               FactoryInvestmentService.IsOpen(_state, factory,
                                                                   _state.CurrentYear))
                    .Select(factory => (Factory: factory,
                        City: FactoryInvestmentService.GetProducerMarketCity(_state.World, factory)))
                    .Where(item => item.City is not null)
                    .Select(item => _state.CargoMarket.GetProducerAskPrice(item.City!, resource,
                        item.Factory.ProducerSupplyRate)))
                .Where(price => price > 0)
                .ToList();
            // Bids come only from cities with a positive demand rate; works are not counted as
            // buyers here.
            var bidPrices = _state.World.Cities.Where(city => city.GetDemandRate(resource) > 0)
                .Select(city => _state.CargoMarket.GetConsumerBidPrice(city, resource))
                .Where(price => price > 0)
                .ToList();
            var line = CreateLabel(GameLocalization.Format("CITIES_REFERENCE_PRICE",
                _state.CargoMarket.GetUnitPrice(resource)))!;
            line.TooltipText =
                $"Producer asks: {FormatPriceRange(askPrices)}\n" +
                $"Consumer bids: {FormatPriceRange(bidPrices)}\n" +
                "Local prices respond to purchases and sales, then recover gradually each year.";
            cell.AddChild(line);

            cell.AddChild(CreateSmallLabel(GameLocalization.Format("CITIES_ASK_BID",
                FormatPriceRange(askPrices),
                FormatPriceRange(bidPrices))));
            row.AddChild(cell);
        }

        return container;
    }

    /// <summary>
    /// Uses the current culture's currency format with no decimals. For example, prices 12, 15 and
    /// 9 give min 9 and max 15, shown as a "9-15" range; a single distinct price is shown once, and
    /// an empty list gives "-".
    /// </summary>
    private static string FormatPriceRange(IReadOnlyCollection<decimal> prices)
    {
        if (prices.Count == 0)
        {
            return "-";
        }

        var min = prices.Min();
        var max = prices.Max();
        return min == max ? min.ToString("C0") : $"{min:C0}-{max:C0}";
    }

    /// <summary>
    /// Uses one grid column per resource, so all resources sit in a single row. Supply totals add
    /// every city's supply (rate or pool) to each open producer works of that resource (rate or
    /// available supply); demand totals count cities only. For example, cities supplying 3 and 5
    /// plus one open producer at rate 4 give a supply total of 12.
    /// </summary>
    private Control CreateTotalsPanel()
    {
        if (_state is null)
        {
            return new Control();
        }

        var container = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        container.AddThemeStyleboxOverride("panel", CreatePanelStyle(new Color(0.10f, 0.10f, 0.10f, 1.0f)));
        var margin = CreatePanelMargin();
        container.AddChild(margin);
        var grid = new GridContainer
        {
            Columns = ResourceTypes.Length,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        grid.AddThemeConstantOverride("h_separation", MatrixFontSize);
        grid.AddThemeConstantOverride("v_separation", 4);
        margin.AddChild(grid);

        foreach (var resource in ResourceTypes)
        {
            // Pools are made ready before they are summed; this runs again for each resource
            // column.
            foreach (var city in _state.World.Cities)
            {
                city.EnsureResourcePoolsInitialized();
            }

            var totalSupply = _showActualValues
                ? _state.World.Cities.Sum(city => city.GetSupplyPool(resource))
                : _state.World.Cities.Sum(city => city.Supply[resource]);
            totalSupply += _state.World.Factories.Where(factory => factory.Kind == FactoryKind.Producer &&
                                                                  factory.OutputResource == resource &&
                                                                  FactoryInvestmentService.IsOpen(_state,
                                                                      factory,
                                                                      _state.CurrentYear))
                .Sum(factory => _showActualValues ? GetProducerAvailableSupply(factory) : factory.ProducerSupplyRate);
            var totalDemand = _showActualValues
                ? _state.World.Cities.Sum(city => city.GetDemandPool(resource))
                : _state.World.Cities.Sum(city => city.Demand[resource]);
            var flows = new VBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(135, 64)
            };
            flows.AddChild(CreateSmallLabel(GetResourceLabel(resource)));
            flows.AddChild(CreateTotalFlowRow(resource, totalSupply, true));
            flows.AddChild(CreateTotalFlowRow(resource, totalDemand, false));
            grid.AddChild(flows);
        }

        return container;
    }

    /// <summary>
    /// Lays out a caption, the total and a spacer, then optionally a slot that counts the open
    /// works producing (supply) or accepting (demand) this resource. Coal rows never get a slot,
    /// and rows whose list of works is empty get none either.
    /// </summary>
    private Control CreateTotalFlowRow(ResourceType resource, decimal value, bool isSupply)
    {
        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 18)
        };
        row.AddThemeConstantOverride("separation", 3);

        var label = CreateSmallLabel(GameLocalization.Text(isSupply ? "CITIES_SUPPLY" : "CITIES_DEMAND"));
        label.CustomMinimumSize = new Vector2(48, 18);
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        label.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        row.AddChild(label);

        var number = CreateLabel(FormatTotalValue(value))!;
        number.CustomMinimumSize = new Vector2(30, 18);
        number.AutowrapMode = TextServer.AutowrapMode.Off;
        number.HorizontalAlignment = HorizontalAlignment.Right;
        number.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        row.AddChild(number);

        var spacer = new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddChild(spacer);

        if (_state is null || resource == ResourceType.Coal)
        {
            return row;
        }

        var factories = _state.World.Factories
            .Where(factory => FactoryInvestmentService.IsOpen(_state, factory, _state.CurrentYear))
            .Where(factory => isSupply
                ? factory.OutputResource == resource
                : factory.Accepts(resource)).ToList();
        if (factories.Count == 0)
        {
            return row;
        }

        var tooltip = isSupply
            ? $"Produced by {factories.Count} works\n{string.Join("\n", factories.Select(factory => GameLocalization.DomainText(factory.Name)))}"
            : $"Used by {factories.Count} works\n{string.Join("\n", factories.Select(factory => GameLocalization.DomainText(factory.Name)))}";
        var slot = new FactoryFlowSlot { TooltipText = tooltip };
        // Each slot has its own flag, so only the slot that set the shared hover flag can clear
        // it.
        var slotHovered = false;
        slot.MouseEntered += () =>
        {
            slotHovered = true;
            _factoryFlowHovered = true;
        };
        // Clears the shared hover flag and, if a rebuild was postponed, schedules it.
        void ResetFactoryFlowHover()
        {
            if (!slotHovered)
            {
                return;
            }

            slotHovered = false;
            _factoryFlowHovered = false;
            if (_refreshPending)
            {
                // Deferred so the rebuild, which frees this slot, runs after the current signal
                // dispatch rather than inside it.
                Callable.From(FlushPendingRefresh).CallDeferred();
            }
        }

        slot.MouseExited += ResetFactoryFlowHover;
        // Also run when the slot leaves the tree, so the shared flag is cleared when the slot is
        // freed without a mouse-exit event.
        slot.TreeExiting += ResetFactoryFlowHover;
        slot.AddChild(new FactoryFlowIcon
        {
            Accent = isSupply ? new Color("#61B979") : GameTheme.BrassBright
        });
        var countLabel = CreateSmallLabel($"x{factories.Count}");
        countLabel.AutowrapMode = TextServer.AutowrapMode.Off;
        // The count label ignores the mouse so hover events and the tooltip belong to the slot.
        countLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        slot.AddChild(countLabel);
        row.AddChild(slot);
        return row;
    }

    /// <summary>
    /// Runs deferred, so every condition is checked again: the panel may have been hidden, or a new
    /// slot hovered, in the meantime. If the hash has returned to the one on screen, the pending
    /// mark is dropped without a rebuild.
    /// </summary>
    private void FlushPendingRefresh()
    {
        if (!_refreshPending || !Visible || _state is null || _factoryFlowHovered)
        {
            return;
        }

        var signature = CalculateViewSignature();
        if (_lastViewSignature != signature)
        {
            Refresh();
        }
        else
        {
            _refreshPending = false;
        }
    }

    /// <summary>
    /// The header row is built even without state. Rows follow in the order GetSortedSites yields,
    /// and each row registers its button in _siteRowButtons.
    /// </summary>
    private Control CreateCityMatrix()
    {
        var outer = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        outer.AddThemeConstantOverride("separation", 2);
        _siteRowButtons.Clear();

        var header = new HBoxContainer
        {
            CustomMinimumSize = new Vector2(0, 48),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        header.AddThemeConstantOverride("separation", 2);
        header.AddChild(CreateMatrixHeaderLabel(GameLocalization.Text("CITIES_SITE"), CityColumnWidth));
        header.AddChild(CreateMatrixHeaderLabel("Pop", PopulationColumnWidth));
        foreach (var resource in ResourceTypes)
        {
            header.AddChild(CreateResourceSortHeader(resource));
        }

        outer.AddChild(header);
        if (_state is null)
        {
            return outer;
        }

        foreach (var site in GetSortedSites())
        {
            outer.AddChild(CreateSiteRow(site));
        }

        return outer;
    }

    /// <summary>
    /// Lists cities that pass the visibility check together with open producer works. With no sort
    /// resource the order is alphabetical. Otherwise a works scores its own supply only when
    /// sorting by supply of its output resource and 0 in every other case, and ties fall back to
    /// name. For example, when sorting Steel supply descending, a Steel works at rate 8 comes
    /// before a city supplying 5, and an Oil works scores 0.
    /// </summary>
    private IEnumerable<OverviewSite> GetSortedSites()
    {
        if (_state is null)
        {
            return Array.Empty<OverviewSite>();
        }

        var sites = _state.World.Cities
            .Where(city => FactoryInvestmentService.IsCityVisible(_state, _state.World, city, _state.CurrentYear))
            .Select(city => new OverviewSite(city, null))
            .Concat(_state.World.Factories
                .Where(factory => factory.Kind == FactoryKind.Producer)
                .Where(factory => FactoryInvestmentService.IsOpen(_state, factory, _state.CurrentYear))
                .Select(factory => new OverviewSite(null, factory)))
            .ToList();

        if (_sortResource is not { } resource)
        {
            // Returned unmaterialized: the order is evaluated when CreateCityMatrix enumerates it.
            return sites.OrderBy(site => site.Name);
        }

        if (_showActualValues)
        {
            // Pools are only read in live mode, so only then are the city pools made ready before
            // sorting reads them.
            foreach (var city in sites.Where(site => site.City is not null).Select(site => site.City!))
            {
                city.EnsureResourcePoolsInitialized();
            }
        }

        decimal Value(OverviewSite site)
        {
            switch (site.Factory)
            {
                case { } factory when _sortBySupply && factory.OutputResource == resource:
                    return _showActualValues ? GetProducerAvailableSupply(factory) : factory.ProducerSupplyRate;
                case { } factory:
                    return 0;
            }

            var city = site.City!;
            return _showActualValues
                ? (_sortBySupply ? city.GetSupplyPool(resource) : city.GetDemandPool(resource))
                : (_sortBySupply ? city.Supply[resource] : city.Demand[resource]);
        }

        return _sortDescending
            ? sites.OrderByDescending(Value).ThenBy(site => site.Name)
            : sites.OrderBy(Value).ThenBy(site => site.Name);
    }

    private Control CreateResourceSortHeader(ResourceType resource)
    {
        var column = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(ResourceColumnWidth, 48)
        };
        column.AddThemeConstantOverride("separation", 2);
        var label = CreateSmallLabel(GetResourceLabel(resource));
        label.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(label);

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 2);
        buttons.AddChild(CreateSortButton(resource, true));
        buttons.AddChild(CreateSortButton(resource, false));
        column.AddChild(buttons);
        return column;
    }

    /// <summary>
    /// Only the button for the active resource and metric shows the direction arrow. Its tooltip
    /// reads "lowest first" only when it is active and ascending, because a first click on any
    /// other button starts descending.
    /// </summary>
    private Button CreateSortButton(ResourceType resource, bool bySupply)
    {
        var selected = _sortResource == resource && _sortBySupply == bySupply;
        var direction = _sortDescending ? "v" : "^";
        var metric = GameLocalization.Text(bySupply ? "CITIES_SUPPLY" : "CITIES_DEMAND");
        var button = new Button
        {
            Text = selected ? $"{metric} {direction}" : metric,
            TooltipText = $"SORT CITIES\n{GetResourceLabel(resource)} {metric.ToLowerInvariant()}, {
                (selected && !_sortDescending ? "lowest first" : "highest first")}.",
            CustomMinimumSize = new Vector2(ResourceCellWidth, 25),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            FocusMode = Control.FocusModeEnum.None
        };
        GameTheme.ApplyButton(button, selected);
        button.AddThemeFontSizeOverride("font_size", 9);
        button.Pressed += () => SetCitySort(resource, bySupply);
        return button;
    }

    /// <summary>
    /// Pressing the active button flips the direction; pressing any other sets that resource and
    /// metric and starts descending. For example, a second click on Oil supply switches from
    /// highest-first to lowest-first.
    /// </summary>
    private void SetCitySort(ResourceType resource, bool bySupply)
    {
        if (_sortResource == resource && _sortBySupply == bySupply)
        {
            _sortDescending = !_sortDescending;
        }
        else
        {
            _sortResource = resource;
            _sortBySupply = bySupply;
            _sortDescending = true;
        }

        Refresh();
    }

    /// <summary>
    /// The row is a text-free Button with a mouse-ignoring box over it, so clicks reach the button
    /// while the cells only draw. A click selects the row. A left double-click also selects it,
    /// raises FactoryActivated or CityActivated, and marks the input handled. The cells are the
    /// name, the population ("-" for works), then a supply and a demand cell for each resource.
    /// </summary>
    private Button CreateSiteRow(OverviewSite site)
    {
        var row = new Button
        {
            Text = "",
            TooltipText = GameLocalization.DomainText(site.Name),
            CustomMinimumSize = new Vector2(0, 28),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            FocusMode = Control.FocusModeEnum.None
        };
        ApplyCityRowStyle(row, _selectedCityId == site.Id);
        row.Pressed += () => SelectSiteRow(site.Id);
        row.GuiInput += input =>
        {
            if (input is not InputEventMouseButton mouse ||
                mouse.ButtonIndex != MouseButton.Left ||
                !mouse.Pressed ||
                !mouse.DoubleClick)
            {
                return;
            }

            SelectSiteRow(site.Id);
            if (site.Factory is not null)
            {
                FactoryActivated?.Invoke(site.Factory.Id);
            }
            else
            {
                CityActivated?.Invoke(site.City!.Id);
            }
            GetViewport().SetInputAsHandled();
        };
        _siteRowButtons[site.Id] = row;
        var content = new HBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        content.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        content.OffsetLeft = 4;
        content.OffsetRight = -4;
        content.AddThemeConstantOverride("separation", 2);
        row.AddChild(content);
        content.AddChild(CreateCityCell(GameLocalization.DomainText(site.Name), 216));
        var population = CreateCityCell(site.Population?.ToString() ?? "-", PopulationColumnWidth);
        population.HorizontalAlignment = HorizontalAlignment.Center;
        content.AddChild(population);
        foreach (var resource in ResourceTypes)
        {
            content.AddChild(CreateResourceCell(site, resource, true, _showActualValues));
            content.AddChild(CreateResourceCell(site, resource, false, _showActualValues));
        }

        return row;
    }

    /// <summary>
    /// Restyles every registered row in place instead of rebuilding, so the list keeps its order
    /// and scroll position.
    /// </summary>
    private void SelectSiteRow(Guid siteId)
    {
        _selectedCityId = siteId;
        foreach (var pair in _siteRowButtons)
        {
            ApplyCityRowStyle(pair.Value, pair.Key == siteId);
        }
    }

    /// <summary>
    /// The pressed look always uses the selected style, whatever the row's current selection.
    /// </summary>
    private static void ApplyCityRowStyle(Button row, bool selected)
    {
        row.AddThemeStyleboxOverride("normal", CreateCityRowStyle(selected));
        row.AddThemeStyleboxOverride("hover", CreateCityRowStyle(selected, true));
        row.AddThemeStyleboxOverride("pressed", CreateCityRowStyle(true));
    }

    private static StyleBoxFlat CreateCityRowStyle(bool selected, bool hovered = false)
    {
        var border = selected ? GameTheme.Brass : hovered ? new Color("#56646C") : new Color("#283137");
        return new StyleBoxFlat
        {
            BgColor = selected ? new Color("#302710") : hovered ? new Color("#20272B") : new Color("#111519"),
            BorderColor = border,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 3,
            CornerRadiusTopRight = 3,
            CornerRadiusBottomLeft = 3,
            CornerRadiusBottomRight = 3
        };
    }

    /// <summary>
    /// A works supplies only its output resource and never shows demand, so its demand cells read
    /// "-". Rate mode shows a level word and live mode a rounded number. The text colour follows
    /// the chosen value through GetResourceValueColor.
    /// </summary>
    private Label CreateResourceCell(OverviewSite site, ResourceType resource, bool bySupply, bool showActualValues)
    {
        decimal supply;
        decimal demand;
        if (site.Factory is { } factory)
        {
            supply = factory.OutputResource == resource
                ? showActualValues ? GetProducerAvailableSupply(factory) : factory.ProducerSupplyRate
                : 0;
            demand = 0;
        }
        else
        {
            var city = site.City!;
            city.EnsureResourcePoolsInitialized();
            supply = showActualValues ? city.GetSupplyPool(resource) : city.Supply[resource];
            demand = showActualValues ? city.GetDemandPool(resource) : city.Demand[resource];
        }

        var cell = CreateCityCell(
            showActualValues
                ? FormatSingleActualValue(bySupply ? supply : demand)
                : FormatSingleRatedValue(bySupply ? supply : demand));
        cell.CustomMinimumSize = new Vector2(ResourceCellWidth, 24);
        cell.HorizontalAlignment = HorizontalAlignment.Center;

        var value = bySupply ? supply : demand;
        cell.AddThemeColorOverride("font_color", GetResourceValueColor(value));
        return cell;
    }

    /// <summary>
    /// When the company service applies to a works, its supply is the sum of all company inventory
    /// pools (0 if there are none); otherwise it is the works' own pool.
    /// </summary>
    private decimal GetProducerAvailableSupply(Factory factory)
    {
        if (_state is null || !FactoryInvestmentService.UsesCompanyService(_state, factory))
        {
            return factory.ProducerSupplyPool;
        }

        return factory.CompanyInventories.Values.Sum(inventory => inventory.ProducerSupplyPool);
    }

    /// <summary>
    /// Bands: 8 and above bright green, 4 up to 8 green, 3 up to 4 amber, below 3 grey. For
    /// example, 3.5 is amber and 2.9 is grey.
    /// </summary>
    private static Color GetResourceValueColor(decimal value)
    {
        if (value >= 8)
        {
            return new Color("#77E58C");
        }

        if (value >= 4)
        {
            return new Color("#61B979");
        }

        if (value >= 3)
        {
            return new Color("#E1A65A");
        }

        return new Color("#9AA2A7");
    }

    /// <summary>
    /// Zero or negative values show "-" rather than the "none" level word.
    /// </summary>
    private static string FormatSingleRatedValue(decimal value)
    {
        return value <= 0 ? "-" : GetLevelLabel(value);
    }

    /// <summary>
    /// Rounds to a whole number, so 12.4 shows as "12"; a small positive value such as 0.3 shows
    /// "0", while zero or below shows "-".
    /// </summary>
    private static string FormatSingleActualValue(decimal value)
    {
        return value <= 0 ? "-" : $"{value:0}";
    }

    private static string FormatTotalValue(decimal value)
    {
        return value <= 0 ? "-" : $"{value:0}";
    }

    /// <summary>
    /// Gives "-" only when both values are zero or below; for example, supply 0 and demand 5 give
    /// the none label and the high label joined by a slash.
    /// </summary>
    private static string FormatRatedResourceValue(int supply, int demand)
    {
        return supply <= 0 && demand <= 0
            ? "-"
            : $"{GetLevelLabel(supply)} / {GetLevelLabel(demand)}";
    }

    /// <summary>
    /// As above, but with rounded numbers, so supply 2.4 and demand 0 give "2 / 0".
    /// </summary>
    private static string FormatActualResourceValue(decimal supply, decimal demand)
    {
        return supply <= 0 && demand <= 0 ? "-" : $"{supply:0} / {demand:0}";
    }

    private static MarginContainer CreatePanelMargin()
    {
        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };

        margin.AddThemeConstantOverride("margin_left", MatrixFontSize);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_right", MatrixFontSize);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        return margin;
    }

    /// <summary>
    /// Alignment is chosen by comparing the width with CityColumnWidth, so only a header of exactly
    /// that width is left-aligned.
    /// </summary>
    private static Label CreateMatrixHeaderLabel(string text, float width)
    {
        var label = CreateSmallLabel(text);
        label.CustomMinimumSize = new Vector2(width, 48);
        label.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.HorizontalAlignment = width == CityColumnWidth ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        return label;
    }

    /// <summary>
    /// Text is clipped and never wraps, so long names cannot widen the column. The 11-point size is
    /// set after ApplyLabel and takes precedence over the size that call sets.
    /// </summary>
    private static Label CreateCityCell(string text, float width = 65)
    {
        var cell = new Label
        {
            Text = GameLocalization.DomainText(text),
            CustomMinimumSize = new Vector2(width, 24),
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.Off,
            ClipText = true
        };
        GameTheme.ApplyLabel(cell, false, 14);
        cell.AddThemeFontSizeOverride("font_size", 11);
        return cell;
    }

    private static Label CreateTitleLabel(string text)
    {
        var label = CreateLabel(text)!;
        label.AddThemeFontSizeOverride("font_size", 18);
        label.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        return label;
    }

    private static Label CreateSmallLabel(string text)
    {
        var label = CreateLabel(text)!;
        label.AddThemeFontSizeOverride("font_size", 11);
        label.AddThemeColorOverride("font_color", GameTheme.MutedText);
        return label;
    }

    /// <summary>
    /// Word-smart wrapping lets the summary and price lines break inside narrow panels.
    /// </summary>
    private static Label? CreateLabel(string text)
    {
        var label = new Label
        {
            Text = GameLocalization.DomainText(text),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(label, false, 14);
        return label;
    }

    private static string GetResourceLabel(ResourceType resource)
    {
        return GameLocalization.ResourceName(resource, true);
    }

    /// <summary>
    /// Bands: up to 0 none, above 0 to 1 very low, above 1 to 2 low, above 2 to 3 medium, above 3
    /// to 7 high, above 7 very high. For example, 2.5 is medium and 7.5 is very high.
    /// </summary>
    private static string GetLevelLabel(decimal value)
    {
        if (value <= 0)
        {
            return GameLocalization.Text("CITIES_LEVEL_NONE");
        }

        if (value <= 1)
        {
            return GameLocalization.Text("CITIES_LEVEL_VERY_LOW");
        }

        if (value <= 2)
        {
            return GameLocalization.Text("CITIES_LEVEL_LOW");
        }

        if (value <= 3)
        {
            return GameLocalization.Text("CITIES_LEVEL_MEDIUM");
        }

        if (value <= 7)
        {
            return GameLocalization.Text("CITIES_LEVEL_HIGH");
        }

        return GameLocalization.Text("CITIES_LEVEL_VERY_HIGH");
    }

    private static StyleBoxFlat CreatePanelStyle(Color background)
    {
        return GameTheme.Panel(background, GameTheme.Border, 8, 1);
    }

    /// <summary>
    /// Children are only queued for freeing, so they are removed at the end of the frame, not
    /// during this loop.
    /// </summary>
    private static void ClearChildren(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            child.QueueFree();
        }
    }

    /// <summary>
    /// Wraps either a city or a factory; GetSortedSites always sets exactly one of them. Each
    /// accessor reads the city first and falls back to the factory, and Population is null for a
    /// factory, which the row shows as "-".
    /// </summary>
    private sealed record OverviewSite(City? City, Factory? Factory)
    {
        public Guid Id => City?.Id ?? Factory!.Id;
        public string Name => City?.Name ?? Factory!.Name;
        public int? Population => City?.Population;
    }
}
