/*
 * Shows the factories that are visible in the current year as cards in a scrollable window, and
 * lets the chosen company and the human player act on them. Open stores the game state, player and
 * company and then calls Refresh. Refresh discards every card and rebuilds them all from
 * GameState. Each card comes from CreateFactoryCard, which uses FormatStatus and
 * CreateInvestmentSummary, and, for factories that are still funding, the company and personal
 * subscription controls. User actions never change the game state directly: they raise
 * CommandRequested with a command object and then rebuild. Refreshes requested from outside are
 * deferred through _refreshPending until no slider drag, mouse press or open dropdown is in
 * progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.World;

namespace ValteBex.UI;

public partial class FactoriesOverviewPanel : Window
{
    /// <summary>
    /// PreferredSize sets the initial Size in _Ready and is passed to
    /// ResponsiveWindow.PopupCentered on every Open, together with MinimumPanelSize.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(1020, 720);
    private static readonly Vector2I MinimumPanelSize = new(600, 380);

    /// <summary>
    /// These hooks are set by the host. The panel only invokes them with the null-conditional
    /// operator, so a hook left unset makes that button do nothing.
    /// </summary>
    public Action<ICommand>? CommandRequested;
    public Action<Guid>? FactoryViewRequested;
    public Action<Guid>? FactorySharesRequested;
    public Action? SettlementsRequested;
    /// <summary>
    /// Maps each factory id to its card from the latest Refresh. It is cleared at the start of
    /// every rebuild and is read only to find the card to scroll to.
    /// </summary>
    private readonly Dictionary<Guid, Control> _factoryCards = new();
    /// <summary>
    /// Unapplied slider positions, keyed by factory plus either a company id or a player id. They
    /// outlive Refresh, so a rebuild does not reset a slider the user has moved, and each entry is
    /// removed only when its Apply button is pressed.
    /// </summary>
    private readonly Dictionary<(Guid FactoryId, Guid CompanyId), int> _draftSubscriptionPercents = new();
    /// <summary>
    /// Tutorial lookups keyed by factory name, ignoring case. Only CreateSubscriptionControls fills
    /// them, so they hold entries only for factories in the Funding state while a valid company is
    /// selected.
    /// </summary>
    private readonly Dictionary<string, Control> _tutorialSubscriptionSliders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Control> _tutorialSubscriptionButtons = new(StringComparer.OrdinalIgnoreCase);
    private GameState? _state;
    private Guid? _humanPlayerId;
    private Guid? _selectedCompanyId;
    /// <summary>
    /// A one-shot scroll target: Refresh clears it once the matching card has been built and
    /// scrolled to.
    /// </summary>
    private Guid? _focusFactoryId;
    private ScrollContainer _scroll = null!;
    private VBoxContainer _content = null!;
    /// <summary>
    /// Set by RefreshView and cleared at the start of Refresh. It stays true while a refresh is
    /// being held back.
    /// </summary>
    private bool _refreshPending;
    /// <summary>
    /// True between a subscription slider's DragStarted and DragEnded, so a rebuild cannot replace
    /// the slider while it is being dragged.
    /// </summary>
    private bool _sliderDragActive;

    public Guid? TelemetryCompanyId => _selectedCompanyId;
    public Guid? TelemetryFactoryId => _focusFactoryId;

    /// <summary>
    /// Builds only the fixed shell: margin, then _scroll, then _content. All cards are later added
    /// to _content.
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
        // Closing only hides the window. The stored state and drafts remain, and Open reuses them.
        CloseRequested += Hide;

        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", 14);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", 14);
        AddChild(margin);
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        _scroll = new ScrollContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        margin.AddChild(_scroll);

        _content = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        _content.AddThemeConstantOverride("separation", 10);
        _scroll.AddChild(_content);
    }

    /// <summary>
    /// _state and _humanPlayerId must be assigned before ResolveCompanyId, because that method
    /// reads both. The window is shown before Refresh, since Refresh itself does not check Visible.
    /// </summary>
    public void Open(GameState state, Guid? humanPlayerId, Guid? preferredCompanyId, Guid? focusFactoryId = null)
    {
        _state = state;
        _humanPlayerId = humanPlayerId;
        _selectedCompanyId = ResolveCompanyId(preferredCompanyId);
        _focusFactoryId = focusFactoryId;
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        Refresh();
    }

    /// <summary>
    /// Ignored while hidden, because Open always rebuilds anyway. Otherwise it marks a refresh as
    /// pending and tries to apply it at once.
    /// </summary>
    public void RefreshView()
    {
        if (!Visible)
            return;
        _refreshPending = true;
        TryApplyPendingRefresh();
    }

    /// <summary>
    /// Polls every frame so that a refresh held back during interaction is applied on the first
    /// frame after the interaction ends.
    /// </summary>
    public override void _Process(double delta)
    {
        base._Process(delta);
        TryApplyPendingRefresh();
    }

    private void TryApplyPendingRefresh()
    {
        // A pending refresh waits while the window is hidden, while a slider is dragged, or while
        // IsUserInteracting reports a held mouse button or an open dropdown.
        if (!_refreshPending || !Visible || _sliderDragActive || IsUserInteracting())
            return;
        Refresh();
    }

    /// <summary>
    /// With processing off, a pending refresh is applied only when RefreshView or a slider's
    /// DragEnded calls TryApplyPendingRefresh.
    /// </summary>
    public void Shutdown()
    {
        SetProcess(false);
        SetPhysicsProcess(false);
    }

    /// <summary>
    /// Returns null for a name that had no subscription slider in the latest build.
    /// </summary>
    public Control? GetTutorialSubscriptionSliderControl(string factoryName) =>
        _tutorialSubscriptionSliders.GetValueOrDefault(factoryName);

    public Control? GetTutorialSubscriptionButtonControl(string factoryName) =>
        _tutorialSubscriptionButtons.GetValueOrDefault(factoryName);

    /// <summary>
    /// Keeps the preferred company if it still exists. Otherwise it picks a company whose president
    /// is the human player, and then the first by name. For example, with no preferred id and
    /// companies Alpha and Beta where the human presides over Beta, it returns Beta, because
    /// OrderByDescending puts true before false. With no companies, FirstOrDefault over Guid? gives
    /// null.
    /// </summary>
    private Guid? ResolveCompanyId(Guid? preferredCompanyId)
    {
        if (_state is null)
            return null;
        if (preferredCompanyId.HasValue)
        {
            Guid preferred = preferredCompanyId.Value;
            if (_state.Companies.Any(company => company.Id == preferred))
                return preferred;
        }
        return _state.Companies
            .OrderByDescending(company => company.PresidentId == _humanPlayerId)
            .ThenBy(company => company.Name)
            .Select(company => (Guid?)company.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Rebuilds the whole view. If _state is null it returns before clearing _refreshPending, so
    /// the request stays pending.
    /// </summary>
    private void Refresh()
    {
        if (_state is null)
            return;

        _refreshPending = false;
        // QueueFree removes the old children only at the end of the frame. The lookup dictionaries
        // are cleared here so they hold only controls from the new build.
        foreach (Node child in _content.GetChildren())
            child.QueueFree();
        _tutorialSubscriptionSliders.Clear();
        _tutorialSubscriptionButtons.Clear();
        _factoryCards.Clear();

        HBoxContainer header = new();
        // CreateLabel passes these literal strings through GameLocalization.DomainText.
        header.AddChild(CreateLabel("Sites: Industries", 20, GameTheme.BrassBright));
        Button settlementsButton = new()
        {
            Text = GameLocalization.Text("Settlements & markets"),
            CustomMinimumSize = new Vector2(190f, 34f)
        };
        GameTheme.ApplyButton(settlementsButton);
        settlementsButton.Pressed += () => SettlementsRequested?.Invoke();
        header.AddChild(settlementsButton);
        _content.AddChild(header);
        _content.AddChild(CreateLabel(
            "Public works process delivered inputs into company-exclusive cargo.",
            12,
            GameTheme.MutedText));

        _content.AddChild(CreateCompanySelector());
        // Uses only the factories that FactoryInvestmentService reports as visible in the current
        // year, ordered by AvailableFromYear and then by name.
        List<Factory> factories = _state.World.Factories
            .Where(factory => FactoryInvestmentService.IsVisible(_state, factory, _state.CurrentYear))
            .OrderBy(factory => factory.AvailableFromYear)
            .ThenBy(factory => factory.Name)
            .ToList();
        // The header and company selector are still shown when the list is empty; only the cards
        // are replaced by this message.
        if (factories.Count == 0)
        {
            _content.AddChild(CreateLabel("No factories are present on this map.", 14, GameTheme.MutedText));
            return;
        }

        foreach (Factory factory in factories)
        {
            Control card = CreateFactoryCard(factory);
            _factoryCards[factory.Id] = card;
            _content.AddChild(card);
        }

        // The scroll is deferred because the new card has no layout yet in this frame. The focus
        // id is cleared only when its card exists, so a factory that is not visible yet stays the
        // target for later refreshes.
        if (_focusFactoryId is Guid focusFactoryId &&
            _factoryCards.TryGetValue(focusFactoryId, out Control? focusCard))
        {
            _scroll.CallDeferred(ScrollContainer.MethodName.EnsureControlVisible, focusCard);
            _focusFactoryId = null;
        }
    }

    /// <summary>
    /// Sorts companies the same way as ResolveCompanyId. The handler captures this list, so
    /// dropdown indices map directly onto it.
    /// </summary>
    private Control CreateCompanySelector()
    {
        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 10);
        row.AddChild(CreateLabel("Company", 12, GameTheme.MutedText));
        OptionButton option = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(280f, 30f)
        };
        List<Company> companies = _state!.Companies
            .OrderByDescending(company => company.PresidentId == _humanPlayerId)
            .ThenBy(company => company.Name)
            .ToList();
        foreach (Company company in companies)
            option.AddItem(GameLocalization.DomainText(company.Name));
        // When the selected id is null or not in the list, FindIndex returns -1 and no item is
        // preselected.
        int selectedIndex = companies.FindIndex(company => company.Id == _selectedCompanyId);
        if (selectedIndex >= 0)
            option.Select(selectedIndex);
        // Changing the company rebuilds every card, because the metrics, toggles and subscription
        // controls all depend on the selected company.
        option.ItemSelected += index =>
        {
            int selected = (int)index;
            if (selected >= 0 && selected < companies.Count)
            {
                _selectedCompanyId = companies[selected].Id;
                Refresh();
            }
        };
        row.AddChild(option);
        return row;
    }

    /// <summary>
    /// Builds one card: a title row, the status, the recipe and the investment summary. For open
    /// factories it then adds company-specific metrics and controls. Open factories call
    /// GetOrCreateMarketListing instead of Get, so they always have an investment to show.
    /// </summary>
    private Control CreateFactoryCard(Factory factory)
    {
        PanelContainer panel = new();
        panel.AddThemeStyleboxOverride(
            "panel",
            GameTheme.Panel(GameTheme.SurfaceRaised, GameTheme.Border, 6, 1));
        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_top", 10);
        margin.AddThemeConstantOverride("margin_right", 12);
        margin.AddThemeConstantOverride("margin_bottom", 10);
        panel.AddChild(margin);
        VBoxContainer body = new();
        body.AddThemeConstantOverride("separation", 7);
        margin.AddChild(body);

        bool isOpen = FactoryInvestmentService.IsOpen(_state!, factory, _state!.CurrentYear);
        FactoryInvestment? investment = isOpen
            ? FactoryInvestmentService.GetOrCreateMarketListing(_state!, factory)
            : FactoryInvestmentService.Get(_state!, factory.Id);
        HBoxContainer title = new();
        title.AddThemeConstantOverride("separation", 8);
        Label nameLabel = CreateLabel(GameLocalization.DomainText(factory.Name), 16, new Color("#E69854"));
        nameLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        nameLabel.AutowrapMode = TextServer.AutowrapMode.Off;
        nameLabel.ClipText = true;
        nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        title.AddChild(nameLabel);
        // The share price button appears only for public listings and leaves the share view to the
        // FactorySharesRequested handler.
        if (investment?.IsPublicListing == true)
        {
            StructuredTooltipButton priceButton = new()
            {
                Text = investment.SharePrice.ToString("C2"),
                CustomMinimumSize = new Vector2(82f, 30f),
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                TooltipText = GameLocalization.Format("FACTORIES_VIEW_SHARES_TOOLTIP", GameLocalization.DomainText(factory.Name))
            };
            GameTheme.ApplyAccentButton(priceButton);
            priceButton.Pressed += () => FactorySharesRequested?.Invoke(factory.Id);
            title.AddChild(priceButton);
        }
        StructuredTooltipButton viewButton = new()
        {
            Text = GameLocalization.Text("View"),
            CustomMinimumSize = new Vector2(72f, 30f),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            TooltipText = GameLocalization.Format("FACTORIES_VIEW_TOOLTIP", GameLocalization.DomainText(factory.Name))
        };
        GameTheme.ApplyButton(viewButton);
        viewButton.Pressed += () => FactoryViewRequested?.Invoke(factory.Id);
        title.AddChild(viewButton);
        body.AddChild(title);

        string status = FormatStatus(factory, investment, isOpen);
        Label statusLabel = CreateLabel(
            status,
            12,
            isOpen ? GameTheme.Success : GameTheme.MutedText);
        statusLabel.TooltipText = status;
        statusLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        body.AddChild(statusLabel);
        body.AddChild(CreateLabel(factory.FormatRecipe(), 14, GameTheme.BrassBright));
        body.AddChild(CreateInvestmentSummary(factory, investment));

        // Cards for closed factories end after the summary. Open cards also end early if no
        // company is selected or the selected id no longer matches a company.
        if (!isOpen)
            return panel;
        if (_selectedCompanyId is not Guid companyId)
        {
            body.AddChild(CreateLabel("No company selected.", 12, GameTheme.MutedText));
            return panel;
        }
        Company? company = _state.Companies.FirstOrDefault(item => item.Id == companyId);
        if (company is null)
            return panel;

        // Producer factories show supply figures instead of the input and output grid. The cargo
        // pool is the company's own inventory pool when UsesCompanyService is true, and the
        // factory-wide pool otherwise.
        if (factory.Kind == FactoryKind.Producer)
        {
            ResourceType resource = factory.OutputResource;
            bool corporateOwnership = FactoryInvestmentService.UsesCompanyService(_state!, factory);
            int ownerSupplyRate =
                FactoryInvestmentService.GetCompanyProducerSupplyRate(_state!, factory, companyId);
            decimal ownerSupplyPool = corporateOwnership
                ? factory.GetInventory(companyId).ProducerSupplyPool
                : factory.ProducerSupplyPool;
            HBoxContainer producerMetrics = new();
            producerMetrics.AddThemeConstantOverride("separation", 18);
            producerMetrics.AddChild(CreateMetric("Output", GameLocalization.ResourceName(resource)));
            producerMetrics.AddChild(CreateMetric("Your supply", $"{ownerSupplyRate}/year"));
            producerMetrics.AddChild(CreateMetric("Cargo available", ownerSupplyPool.ToString("0")));
            producerMetrics.AddChild(CreateMetric("Market price", _state.CargoMarket.GetUnitPrice(resource).ToString("C0")));
            body.AddChild(producerMetrics);
            return panel;
        }

        // Processing factories keep a separate inventory per company, so level, stock and
        // capacities are all read for the selected company.
        FactoryCompanyInventory inventory = factory.GetInventory(companyId);
        GridContainer metrics = new()
        {
            Columns = 5
        };
        metrics.AddThemeConstantOverride("h_separation", 18);
        metrics.AddChild(CreateMetric("Level", $"{inventory.Level}/5"));
        metrics.AddChild(CreateMetric("Batch capacity", factory.GetBatchCapacity(companyId).ToString()));
        metrics.AddChild(CreateMetric(factory.PrimaryInput.ToString(), $"{inventory.PrimaryInput}/{factory.GetPrimaryCapacity(companyId)}"));
        metrics.AddChild(CreateMetric(factory.SecondaryInput.ToString(), $"{inventory.SecondaryInput}/{factory.GetSecondaryCapacity(companyId)}"));
        metrics.AddChild(CreateMetric(factory.OutputResource.ToString(), $"{inventory.Products}/{factory.GetProductCapacity(companyId)}"));
        body.AddChild(metrics);

        // Prices the recipe as two units of primary input plus one unit of secondary input. For
        // example, prices of 10 and 15 with an output of 50 give inputs of 35 and a gross margin
        // of 15. A negative margin is displayed as a negative amount.
        decimal inputValue = _state.CargoMarket.GetUnitPrice(factory.PrimaryInput) * 2m +
                             _state.CargoMarket.GetUnitPrice(factory.SecondaryInput);
        decimal outputValue = _state.CargoMarket.GetUnitPrice(factory.OutputResource);
        decimal grossMargin = outputValue - inputValue;
        HBoxContainer economics = new();
        economics.AddThemeConstantOverride("separation", 18);
        economics.AddChild(CreateMetric("Recipe inputs", inputValue.ToString("C0")));
        economics.AddChild(CreateMetric("Output value", outputValue.ToString("C0")));
        economics.AddChild(CreateMetric("Gross margin", $"{grossMargin:C0}"));
        economics.AddChild(CreateMetric("Processing", $"{inventory.ProcessingProgressMonths:0.0}/1 month"));
        body.AddChild(economics);

        HBoxContainer controls = new();
        controls.AddThemeConstantOverride("separation", 14);
        // Only the president of the selected company may change operations or upgrade. Other
        // players see the controls disabled.
        bool companyPresident = company.PresidentId == _humanPlayerId;
        CheckButton productionToggle = new()
        {
            Text = GameLocalization.Text(inventory.ProductionEnabled ? "FACTORIES_PRODUCTION" : "FACTORIES_PRODUCTION_OFF"),
            ButtonPressed = inventory.ProductionEnabled,
            Disabled = !companyPresident,
            TooltipText = GameLocalization.Text("FACTORIES_PRODUCTION_TOOLTIP")
        };
        // Every command carries both flags. The flag it does not change comes from the inventory
        // captured when the card was built. The label is updated first, and Refresh then replaces
        // the whole card.
        productionToggle.Toggled += enabled =>
        {
            productionToggle.Text = GameLocalization.Text(enabled ? "FACTORIES_PRODUCTION" : "FACTORIES_PRODUCTION_OFF");
            CommandRequested?.Invoke(
                new SetFactoryOperationsCommand(companyId, factory.Id, enabled, inventory.ImportsEnabled));
            Refresh();
        };
        controls.AddChild(productionToggle);
        CheckButton importsToggle = new()
        {
            Text = GameLocalization.Text(inventory.ImportsEnabled ? "FACTORIES_IMPORTS" : "FACTORIES_IMPORTS_OFF"),
            ButtonPressed = inventory.ImportsEnabled,
            Disabled = !companyPresident,
            TooltipText = GameLocalization.Text("FACTORIES_IMPORTS_TOOLTIP")
        };
        importsToggle.Toggled += enabled =>
        {
            importsToggle.Text = GameLocalization.Text(enabled ? "FACTORIES_IMPORTS" : "FACTORIES_IMPORTS_OFF");
            CommandRequested?.Invoke(
                new SetFactoryOperationsCommand(companyId, factory.Id, inventory.ProductionEnabled, enabled));
            Refresh();
        };
        controls.AddChild(importsToggle);
        controls.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        // Upgrade is disabled when the user is not president, when the factory cannot be upgraded,
        // or when the company treasury is below the cost. When CanUpgrade is false the label shows
        // the maximum-level text instead of a price.
        decimal upgradeCost = factory.GetUpgradeCost(companyId);
        StructuredTooltipButton upgradeButton = new()
        {
            Text = factory.CanUpgrade(companyId)
                ? GameLocalization.Format("FACTORIES_UPGRADE_COST", upgradeCost)
                : GameLocalization.Text("FACTORIES_MAXIMUM_LEVEL"),
            Disabled = !companyPresident || !factory.CanUpgrade(companyId) || !isOpen || company.Treasury < upgradeCost,
            TooltipText = !companyPresident
                ? "UPGRADE FACTORY\nOnly the company president can upgrade factory capacity."
                : $"UPGRADE FACTORY\nCost: {upgradeCost:C0}\n\n" +
                  "BENEFITS\n+12 recipe batches of input capacity.\n" +
                  $"+12 {GameLocalization.ResourceName(factory.OutputResource)} output capacity."
        };
        GameTheme.ApplyAccentButton(upgradeButton);
        // Sends the upgrade as a command and rebuilds. What the new cards show depends on whether
        // the handler has already applied the command.
        upgradeButton.Pressed += () =>
        {
            CommandRequested?.Invoke(new UpgradeFactoryCommand(companyId, factory.Id));
            Refresh();
        };
        controls.AddChild(upgradeButton);
        body.AddChild(controls);

        return panel;
    }

    /// <summary>
    /// Summarises ownership and funding. It always shows capability, then either the neutral rows
    /// or the investment terms. Depending on status it adds a funding bar with subscription
    /// controls, or the list of shareholders.
    /// </summary>
    private Control CreateInvestmentSummary(Factory factory, FactoryInvestment? investment)
    {
        VBoxContainer summary = new();
        summary.AddThemeConstantOverride("separation", 6);
        // Capability 2 maps to Enhanced and 3 to Industrial. Any other value, including 0 or 1, is
        // labelled Standard, and the raw number is shown beside the label.
        string capability = factory.ProductionCapability switch
        {
            2 => "Enhanced",
            3 => "Industrial",
            _ => "Standard"
        };
        GridContainer metrics = new()
        {
            Columns = 3
        };
        metrics.AddThemeConstantOverride("separation", 18);
        metrics.AddThemeConstantOverride("h_separation", 18);
        metrics.AddThemeConstantOverride("v_separation", 6);
        metrics.AddChild(CreateMetric(
            "Works capability",
            $"{capability} ({factory.ProductionCapability})"));
        // The annual supply of a producer is shown only while its proposal is Scheduled or
        // Funding.
        if (factory.Kind == FactoryKind.Producer &&
            investment?.Status is FactoryFundingStatus.Scheduled or FactoryFundingStatus.Funding)
        {
            metrics.AddChild(CreateMetric(
                GameLocalization.Text("FACTORIES_ANNUAL_SUPPLY"),
                GameLocalization.Format(
                    "FACTORIES_ANNUAL_SUPPLY_VALUE",
                    factory.ProducerSupplyRate,
                    GameLocalization.ResourceName(factory.OutputResource))));
        }
        // With no investment record, or one that is neutral, there is no royalty or share
        // structure to show; the text depends only on whether the site is open.
        if (investment is null || investment.Status == FactoryFundingStatus.Neutral)
        {
            bool isOpen = FactoryInvestmentService.IsOpen(_state!, factory, _state!.CurrentYear);
            metrics.AddChild(CreateMetric("Ownership", isOpen ? "Neutral public works" : "Proposal pending"));
            metrics.AddChild(CreateMetric("Royalty", isOpen ? "None" : "To be announced"));
            summary.AddChild(metrics);
            return summary;
        }

        // Formatted with P0, so a rate of 0.05 shows as about 5%, depending on the current
        // culture.
        metrics.AddChild(CreateMetric("Royalty per output", investment.RoyaltyRate.ToString("P0")));
        metrics.AddChild(CreateMetric("Funding target", investment.FundingTarget.ToString("C0")));
        metrics.AddChild(CreateMetric("Minimum to proceed", investment.MinimumFunding.ToString("C0")));
        metrics.AddChild(CreateMetric(
            "Minimum for service",
            $"5 shares ({FactoryInvestmentService.GetMinimumServiceInvestment(investment):C0})"));
        summary.AddChild(metrics);

        // The bar runs from zero to the funding target, and its value is the sum of company and
        // player commitments.
        if (investment.Status == FactoryFundingStatus.Funding)
        {
            ProgressBar progress = new()
            {
                MinValue = 0,
                MaxValue = (double)investment.FundingTarget,
                Value = (double)(investment.CompanyCommitted + investment.PlayerCommitted),
                ShowPercentage = false,
                CustomMinimumSize = new Vector2(0f, 22f),
                TooltipText = GameLocalization.Format(
                    "FACTORIES_SUBSCRIPTION_PROGRESS",
                    investment.CompanyCommitted + investment.PlayerCommitted,
                    investment.FundingTarget,
                    investment.DeadlineYear)
            };
            summary.AddChild(progress);
            // As in FormatStatus, any earlier failure switches the closing text to the
            // second-round wording.
            summary.AddChild(CreateLabel(
                $"Railways {investment.CompanyCommitted:C0} • players {investment.PlayerCommitted:C0} • public subscriptions sealed • " +
                (investment.FailureCount > 0
                    ? $"second round funding closes in {investment.DeadlineYear}"
                    : $"closes {investment.DeadlineYear}"),
                12,
                GameTheme.MutedText));
            // Company subscription controls come before the personal ones. Each returns an empty
            // container when its company or player cannot be found.
            summary.AddChild(CreateSubscriptionControls(factory, investment));
            summary.AddChild(CreatePersonalSubscriptionControls(factory, investment));
        }
        else if (investment.Status is
                 FactoryFundingStatus.Construction or
                 FactoryFundingStatus.Open)
        {
            // Called before CompanyShares and PlayerShares are read.
            FactoryInvestmentService.EnsureShareLedger(investment);
            // Company holders are listed by share count, largest first. Player holders follow in
            // dictionary order, and public shares come last. Holders whose ids no longer resolve
            // get a generic name. The lazy queries run inside string.Join.
            IEnumerable<string> resolvedCompanyHolders = investment.CompanyShares
                .OrderByDescending(pair => pair.Value)
                .Select(pair =>
                {
                    Company? holder = _state!.Companies.FirstOrDefault(item => item.Id == pair.Key);
                    return $"{holder?.Name ?? "Former company"} {pair.Value} shares";
                });
            IEnumerable<string> playerHolders = investment.PlayerShares
                .Select(pair =>
                {
                    Player? holder = _state!.Players.FirstOrDefault(player => player.Id == pair.Key);
                    return $"{holder?.Name ?? "Former investor"} {pair.Value} shares";
                });
            summary.AddChild(CreateLabel(
                "Investors: " + string.Join(" • ", resolvedCompanyHolders.Concat(playerHolders).Append(
                    $"Public {investment.PublicShares} shares")),
                12,
                GameTheme.MutedText));
            // Five shares is the threshold for dedicated service here, the same figure shown in
            // the "Minimum for service" row.
            if (_selectedCompanyId is Guid owner)
            {
                decimal serviceFactor = FactoryInvestmentService.GetCompanyServiceFactor(investment, owner);
                int ownerShares = investment.CompanyShares.GetValueOrDefault(owner);
                summary.AddChild(CreateLabel(
                    ownerShares >= 5
                        ? GameLocalization.Format("FACTORIES_DEDICATED_SERVICE", serviceFactor)
                        : GameLocalization.Format(
                            "FACTORIES_PUBLIC_SERVICE",
                            serviceFactor,
                            FactoryInvestmentService.GetMinimumServiceInvestment(investment)),
                    12,
                    ownerShares >= 5 ? GameTheme.Success : GameTheme.MutedText));
            }
        }

        return summary;
    }

    /// <summary>
    /// Builds the slider and Apply button for the selected company's commitment to a factory in the
    /// Funding state. The slider sets an absolute share of the funding target from 0% to 50%.
    /// </summary>
    private Control CreateSubscriptionControls(Factory factory, FactoryInvestment investment)
    {
        VBoxContainer controls = new();
        controls.AddThemeConstantOverride("separation", 5);
        if (_selectedCompanyId is not Guid companyId)
            return controls;
        Company? company = _state!.Companies.FirstOrDefault(item => item.Id == companyId);
        if (company is null)
            return controls;

        // A missing commitment counts as zero. The percentage is the commitment over the target,
        // so 2,500 of 10,000 gives 25. A target of zero or less gives 0, which avoids dividing by
        // zero.
        decimal existing = investment.CompanyCommitments.TryGetValue(companyId, out decimal amount) ? amount : 0m;
        int committedPercent = investment.FundingTarget <= 0m
            ? 0
            : (int)Math.Round(existing / investment.FundingTarget * 100m);
        var draftKey = (factory.Id, companyId);
        // An unapplied draft position takes priority over the percentage already committed.
        int requestedPercent = _draftSubscriptionPercents.GetValueOrDefault(draftKey, committedPercent);
        Label preview = CreateLabel(string.Empty, 12, GameTheme.Text);
        HBoxContainer sliderRow = new();
        sliderRow.AddThemeConstantOverride("separation", 10);
        sliderRow.AddChild(CreateLabel("0%", 11, GameTheme.MutedText));
        // The slider is editable only for the company president. Everyone else can see the
        // company's position but cannot move it.
        HSlider slider = new()
        {
            MinValue = 0,
            MaxValue = 50,
            Step = 1,
            Value = requestedPercent,
            Editable = company.PresidentId == _humanPlayerId,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(280f, 26f)
        };
        sliderRow.AddChild(slider);
        sliderRow.AddChild(CreateLabel("50%", 11, GameTheme.MutedText));
        StructuredTooltipButton apply = new() { Text = GameLocalization.Text("Apply subscription") };
        GameTheme.ApplyAccentButton(apply);
        sliderRow.AddChild(apply);
        // Registered by factory name, so a tutorial can find the controls of the current build.
        _tutorialSubscriptionSliders[factory.Name] = slider;
        _tutorialSubscriptionButtons[factory.Name] = apply;
        controls.AddChild(preview);
        controls.AddChild(sliderRow);

        // Recomputes the preview and the Apply state from the slider. The delta is measured
        // against the commitment captured when this card was built.
        void RefreshPreview()
        {
            int percent = (int)Math.Round(slider.Value);
            decimal target = FactoryInvestmentService.GetCommitmentForPercent(investment, percent);
            decimal delta = target - existing;
            decimal minimum = FactoryInvestmentService.GetMinimumServiceInvestment(investment);
            decimal serviceFactor = FactoryInvestmentService.GetServiceFactorForCapital(investment, target);
            // Service rights depend on whether the target commitment reaches the minimum service
            // investment. Below it, the company gets only a financial return.
            string rights = target >= minimum
                ? GameLocalization.Format("FACTORIES_DEDICATED_SERVICE", serviceFactor)
                : GameLocalization.Format("FACTORIES_FINANCIAL_ONLY", minimum);
            preview.Text = GameLocalization.Format(
                "FACTORIES_COMPANY_SUBSCRIPTION_PREVIEW",
                GameLocalization.DomainText(company.Name),
                percent,
                target,
                delta > 0m
                    ? GameLocalization.Format("FACTORIES_TREASURY_COST", delta)
                    : delta < 0m
                        ? GameLocalization.Format("FACTORIES_REFUND", -delta)
                        : GameLocalization.Text("FACTORIES_UNCHANGED"),
                rights);
            // Apply is disabled for non-presidents and when nothing would change. An increase also
            // needs enough treasury to cover the difference, while a reduction, which is a refund,
            // needs no funds.
            apply.Disabled =
                company.PresidentId != _humanPlayerId ||
                delta == 0m ||
                (delta > 0m && company.Treasury < delta);
            apply.TooltipText =
                GameLocalization.Format("FACTORIES_SET_SUBSCRIPTION_TOOLTIP", percent, target) +
                "\n\n" +
                GameLocalization.Format("FACTORIES_PROSPECTUS_SERVICE_RIGHTS", minimum);
        }

        // Every move is stored as a draft so that a later Refresh rebuilds the slider at the same
        // position.
        slider.ValueChanged += value =>
        {
            _draftSubscriptionPercents[draftKey] = (int)Math.Round(value);
            RefreshPreview();
        };
        // The drag flag holds back refreshes, and ending the drag immediately applies any refresh
        // that was held back meanwhile.
        slider.DragStarted += () => _sliderDragActive = true;
        slider.DragEnded += _ =>
        {
            _sliderDragActive = false;
            TryApplyPendingRefresh();
        };
        // Sends the absolute target amount, not the difference. The draft is removed so that the
        // rebuilt slider starts from the committed percentage in the investment record.
        apply.Pressed += () =>
        {
            int percent = (int)Math.Round(slider.Value);
            decimal target = FactoryInvestmentService.GetCommitmentForPercent(investment, percent);
            CommandRequested?.Invoke(
                new CommitFactoryInvestmentCommand(companyId, factory.Id, target));
            _draftSubscriptionPercents.Remove(draftKey);
            Refresh();
        };
        RefreshPreview();
        return controls;
    }

    /// <summary>
    /// Reports interaction when the left mouse button is held anywhere, or when the popup of any
    /// OptionButton under _content is visible. The search is recursive and matches by class name.
    /// </summary>
    private bool IsUserInteracting()
    {
        if (Input.IsMouseButtonPressed(MouseButton.Left))
            return true;
        return _content.FindChildren("*", "OptionButton", true, false)
            .OfType<OptionButton>()
            .Any(option => option.GetPopup().Visible);
    }

    /// <summary>
    /// A null investment, and the Neutral and Open statuses, fall to the last arm. There an open
    /// site reads as open, an AvailableFromYear of int.MaxValue reads as awaiting funding, and any
    /// other year is shown as the opening year.
    /// </summary>
    private static string FormatStatus(Factory factory, FactoryInvestment? investment, bool isOpen)
    {
        // Funding with earlier failures is matched first to show the second-round wording; the
        // order of those two arms matters.
        return investment?.Status switch
        {
            FactoryFundingStatus.Funding when investment.FailureCount > 0 =>
                GameLocalization.Format("FACTORIES_SECOND_ROUND_FUNDING_CLOSES", investment.DeadlineYear),
            FactoryFundingStatus.Funding => GameLocalization.Format("FACTORIES_FUNDING_CLOSES", investment.DeadlineYear),
            FactoryFundingStatus.Construction =>
                GameLocalization.Format("FACTORIES_BUILDING_FOR", investment.ConstructionCompletionYear),
            FactoryFundingStatus.Failed =>
                GameLocalization.Format("FACTORIES_FUNDING_FAILED", investment.RetryYear),
            FactoryFundingStatus.Scheduled =>
                GameLocalization.Format(
                    "FACTORIES_PROPOSAL_EXPECTED",
                    $"{GameLocalization.MonthName(investment.ProposalMonth)} {investment.ProposalYear}"),
            _ => isOpen
                ? GameLocalization.Text("FACTORIES_OPEN")
                : factory.AvailableFromYear == int.MaxValue
                    ? GameLocalization.Text("FACTORIES_AWAITING_FUNDING")
                    : GameLocalization.Format("FACTORIES_OPENS_YEAR", factory.AvailableFromYear)
        };
    }

    /// <summary>
    /// A small title above a value, with a fixed minimum size so that metrics line up in grids and
    /// rows.
    /// </summary>
    private static Control CreateMetric(string title, string value)
    {
        VBoxContainer metric = new()
        {
            CustomMinimumSize = new Vector2(135f, 42f)
        };
        metric.AddChild(CreateLabel(title, 11, GameTheme.MutedText));
        metric.AddChild(CreateLabel(value, 14, GameTheme.Text));
        return metric;
    }
    /// <summary>
    /// Every label's text passes through GameLocalization.DomainText, including strings the callers
    /// have already localized.
    /// </summary>
    private static Label CreateLabel(string text, int size, Color color)
    {
        Label label = new()
        {
            Text = GameLocalization.DomainText(text),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(label, fontSize: size);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    /// <summary>
    /// Builds the human player's own subscription, using the same 0% to 50% scale and the same
    /// draft dictionary as the company controls. It gives no service rights, and the slider is
    /// always editable.
    /// </summary>
    private Control CreatePersonalSubscriptionControls(Factory factory, FactoryInvestment investment)
    {
        VBoxContainer controls = new();
        controls.AddThemeConstantOverride("separation", 5);
        if (_humanPlayerId is not Guid playerId)
            return controls;
        Player? player = _state!.Players.FirstOrDefault(item => item.Id == playerId);
        if (player is null)
            return controls;

        controls.AddChild(CreateLabel("Personal subscription", 13, GameTheme.BrassBright));
        // GetValueOrDefault gives zero when the player has made no commitment yet.
        decimal existing = investment.PlayerCommitments.GetValueOrDefault(playerId);
        int committedPercent = investment.FundingTarget <= 0m
            ? 0
            : (int)Math.Round(existing / investment.FundingTarget * 100m);
        // The key pairs the factory with the player id, so personal drafts share the dictionary
        // with company drafts.
        var draftKey = (factory.Id, playerId);
        int requestedPercent = _draftSubscriptionPercents.GetValueOrDefault(draftKey, committedPercent);
        Label preview = CreateLabel(string.Empty, 12, GameTheme.Text);
        HBoxContainer sliderRow = new();
        sliderRow.AddThemeConstantOverride("separation", 10);
        sliderRow.AddChild(CreateLabel("0%", 11, GameTheme.MutedText));
        HSlider slider = new()
        {
            MinValue = 0,
            MaxValue = 50,
            Step = 1,
            Value = requestedPercent,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(280f, 26f)
        };
        sliderRow.AddChild(slider);
        sliderRow.AddChild(CreateLabel("50%", 11, GameTheme.MutedText));
        StructuredTooltipButton apply = new() { Text = GameLocalization.Text("Apply personal subscription") };
        GameTheme.ApplyAccentButton(apply);
        sliderRow.AddChild(apply);
        controls.AddChild(preview);
        controls.AddChild(sliderRow);

        void RefreshPreview()
        {
            int percent = (int)Math.Round(slider.Value);
            decimal target = FactoryInvestmentService.GetCommitmentForPercent(investment, percent);
            decimal delta = target - existing;
            // Unlike the company preview, this text is built here from English literals, not from
            // a localization key.
            preview.Text = $"{percent}% • {target:C0} personal investment • " +
                           (delta > 0m ? $"cost {delta:C0}" : delta < 0m ? $"refund {-delta:C0}" : "unchanged") +
                           " • financial return only; no railway service rights";
            // Apply is disabled when nothing would change, or when an increase costs more than the
            // player's cash. A reduction is always allowed.
            apply.Disabled = delta == 0m || (delta > 0m && player.Cash < delta);
        }

        slider.ValueChanged += value =>
        {
            _draftSubscriptionPercents[draftKey] = (int)Math.Round(value);
            RefreshPreview();
        };
        slider.DragStarted += () => _sliderDragActive = true;
        slider.DragEnded += _ =>
        {
            _sliderDragActive = false;
            TryApplyPendingRefresh();
        };
        // Like the company Apply, this sends the absolute target and then drops the draft so the
        // rebuilt slider reflects the record.
        apply.Pressed += () =>
        {
            int percent = (int)Math.Round(slider.Value);
            decimal target = FactoryInvestmentService.GetCommitmentForPercent(investment, percent);
            CommandRequested?.Invoke(
                new CommitPersonalFactoryInvestmentCommand(playerId, factory.Id, target));
            _draftSubscriptionPercents.Remove(draftKey);
            Refresh();
        };
        RefreshPreview();
        return controls;
    }
}
