/*
 * Builds a Godot window with a Public tab and a Private tab that list contracts from the bound
 * GameState, grouped by status. Button presses become events for the host to handle; the panel
 * never changes game state itself. Open or Rebind stores the state, and Refresh then frees every
 * card in both tabs and rebuilds them from scratch, so a change to contracts shows only after
 * RefreshView or Rebind runs. The card builders share _state and _localPlayerId, which must be set
 * before any of them runs. For tutorials, GetTutorialTabControl places invisible overlay controls
 * over tab buttons and keeps them aligned on resize and after layout settles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Scenarios;
using Godot;

namespace ValteBex.UI;

public partial class PublicContractsPanel : Window
{
    /// <summary>
    /// Raised with the chosen company id first and the contract id second when Secure is pressed;
    /// the panel only requests the action.
    /// </summary>
    public event Action<Guid, Guid>? SecurePrivateContractRequested;

    /// <summary>
    /// Raised with the company id and the contract id from an enabled Abandon button on a secured
    /// card.
    /// </summary>
    public event Action<Guid, Guid>? AbandonPrivateContractRequested;

    /// <summary>
    /// Carries the contract id and the new watched value, which is the negation of the watch state
    /// the card was built with.
    /// </summary>
    public event Action<Guid, bool>? PublicContractWatchChanged;

    /// <summary>
    /// Receives the meta text of a clicked city link, which is "site:" followed by the city Guid.
    /// </summary>
    public event Action<string>? LinkActivated;

    /// <summary>
    /// Fired whenever the selected tab changes, so tutorial steps can react to navigation.
    /// </summary>
    public event Action? TutorialNavigationChanged;

    /// <summary>
    /// Size requested when the window pops up; MinimumPanelSize is the floor that resizing cannot
    /// go below.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(920, 640);
    private static readonly Vector2I MinimumPanelSize = new(540, 340);
    /// <summary>
    /// Null until Open or Rebind runs; Refresh does nothing while it is null, and the card builders
    /// assume it is set.
    /// </summary>
    private GameState? _state;
    /// <summary>
    /// When null, watch buttons are not added and no company is offered for securing or counted for
    /// capacity.
    /// </summary>
    private Guid? _localPlayerId;
    private TabContainer _tabs = null!;
    private VBoxContainer _publicContent = null!;
    private VBoxContainer _privateContent = null!;
    /// <summary>
    /// Overlay controls keyed by tab index, placed over tab buttons so a tutorial can point at
    /// them; they are created lazily and reused while still valid.
    /// </summary>
    private readonly Dictionary<int, Control> _tutorialTabTargets = new();
    /// <summary>
    /// Tab indices that already have a deferred realignment waiting, so repeated requests for the
    /// same tab queue only one.
    /// </summary>
    private readonly HashSet<int> _pendingTutorialTabLayouts = new();

    /// <summary>
    /// Returns -1 before _Ready has built the tab container.
    /// </summary>
    public int CurrentTabIndex => _tabs?.CurrentTab ?? -1;

    /// <summary>
    /// Returns null for an out-of-range index or before _Ready; otherwise it returns an overlay
    /// sized to the tab's button rectangle. A cached overlay that has been freed is replaced by a
    /// new one added to the tab bar. The overlay is positioned once now and again two frames later,
    /// because the tab rectangle may not be final until layout has run.
    /// </summary>
    public Control? GetTutorialTabControl(int tabIndex)
    {
        if (_tabs is null || tabIndex < 0 || tabIndex >= _tabs.GetTabCount())
        {
            return null;
        }

        var tabBar = _tabs.GetTabBar();
        if (!_tutorialTabTargets.TryGetValue(tabIndex, out var target) || !GodotObject.IsInstanceValid(target))
        {
            // Ignore lets clicks pass through to the real tab, and the high ZIndex draws the
            // overlay above the tab bar contents.
            target = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 90 };
            tabBar.AddChild(target);
            _tutorialTabTargets[tabIndex] = target;
        }

        UpdateTutorialTabTarget(tabIndex, target);
        UpdateTutorialTabTargetAfterLayout(tabIndex, target);

        return target;
    }

    /// <summary>
    /// Godot calls this once when the node enters the tree; it builds only the fixed frame, and
    /// contract cards are built later by Refresh.
    /// </summary>
    public override void _Ready()
    {
        Title = GameLocalization.Text("Contracts");
        Size = PreferredSize;
        MinSize = MinimumPanelSize;
        // Hidden until Open pops it up; non-exclusive keeps the rest of the UI usable while it is
        // shown.
        Visible = false;
        Transient = true;
        Exclusive = false;
        Unresizable = false;
        // Closing only hides the window, so the node and its cached overlays survive for the next
        // Open.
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
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        _tabs = new TabContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        margin.AddChild(_tabs);
        _tabs.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _tabs.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, radius: 5));

        // Tab order is fixed: index 0 is Public and index 1 is Private, which Refresh relies on
        // for titles and Open relies on for choosing the tab.
        _publicContent = CreateTabContent(_tabs, "Public");
        _privateContent = CreateTabContent(_tabs, "Private");
        _tabs.TabChanged += _ => TutorialNavigationChanged?.Invoke();
        // Tab button rectangles move when the bar resizes, so every cached overlay is realigned.
        _tabs.GetTabBar().Resized += UpdateTutorialTabTargets;
    }

    private void UpdateTutorialTabTargets()
    {
        foreach (var pair in _tutorialTabTargets)
        {
            UpdateTutorialTabTarget(pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// Copies the tab button rectangle into the overlay; both share the tab bar's coordinate space
    /// because the overlay is its child. Overlays that have been freed and indices that no longer
    /// exist are skipped silently.
    /// </summary>
    private void UpdateTutorialTabTarget(int tabIndex, Control target)
    {
        if (_tabs is null || !GodotObject.IsInstanceValid(target) || tabIndex < 0 || tabIndex >= _tabs.GetTabCount())
        {
            return;
        }

        var rect = _tabs.GetTabBar().GetTabRect(tabIndex);
        target.Position = rect.Position;
        target.Size = rect.Size;
    }

    /// <summary>
    /// async void, so callers do not wait for it. It waits two process frames so container layout
    /// has settled before it reads the tab rectangle again.
    /// </summary>
    private async void UpdateTutorialTabTargetAfterLayout(int tabIndex, Control target)
    {
        // HashSet.Add returns false when the index is already pending, so a second call during the
        // wait returns at once.
        if (!_pendingTutorialTabLayouts.Add(tabIndex))
        {
            return;
        }

        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        _pendingTutorialTabLayouts.Remove(tabIndex);
        UpdateTutorialTabTarget(tabIndex, target);
    }

    /// <summary>
    /// Each tab page is a ScrollContainer named after the tab, and TabContainer takes its initial
    /// tab titles from child node names; Refresh later replaces them with localized titles. Returns
    /// the inner VBox that cards are added to.
    /// </summary>
    private VBoxContainer CreateTabContent(TabContainer tabs, string name)
    {
        var scroll = new ScrollContainer
        {
            Name = name,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        tabs.AddChild(scroll);

        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 16);
        margin.AddThemeConstantOverride("margin_top", 16);
        margin.AddThemeConstantOverride("margin_right", 16);
        margin.AddThemeConstantOverride("margin_bottom", 18);
        scroll.AddChild(margin);

        var content = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        content.AddThemeConstantOverride("separation", 12);
        margin.AddChild(content);
        return content;
    }

    /// <summary>
    /// Stops the per-frame callbacks; it does not hide the window or free its children.
    /// </summary>
    public void Shutdown()
    {
        SetProcess(false);
        SetPhysicsProcess(false);
    }

    /// <summary>
    /// Stores the state and the player, pops the window up centered, and rebuilds content before
    /// selecting a tab; showPrivate selects index 1, the Private tab.
    /// </summary>
    public void Open(GameState state, Guid? localPlayerId, bool showPrivate = false)
    {
        _state = state;
        _localPlayerId = localPlayerId;
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        Refresh();
        _tabs.CurrentTab = showPrivate ? 1 : 0;
    }

    /// <summary>
    /// Does nothing while the window is hidden, because Open rebuilds everything when the window is
    /// next shown.
    /// </summary>
    public void RefreshView()
    {
        if (Visible)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Swaps in a new GameState and keeps the current local player id.
    /// </summary>
    public void Rebind(GameState state)
    {
        _state = state;
        RefreshView();
    }

    /// <summary>
    /// Full rebuild. Titles are localized again on each run, so a language change appears on the
    /// next refresh. Old cards are only queued for deletion, so the new cards are appended while
    /// the old ones are still children until the end of the frame.
    /// </summary>
    private void Refresh()
    {
        if (_state is null)
        {
            return;
        }

        Title = GameLocalization.Text("Contracts");
        _tabs.SetTabTitle(0, GameLocalization.Text("Public"));
        _tabs.SetTabTitle(1, GameLocalization.Text("Private"));
        ClearChildren(_publicContent);
        ClearChildren(_privateContent);
        RefreshPublicContracts();
        RefreshPrivateContracts();
    }

    /// <summary>
    /// Builds three lists from state.PublicContracts, leaving out private contracts. Active
    /// contracts are sorted by soonest expiry and then by name; completed and expired contracts are
    /// sorted newest first. The active and completed sections always appear with a count, empty or
    /// not, while the expired section appears only when it has at least one contract.
    /// </summary>
    private void RefreshPublicContracts()
    {
        var state = _state!;
        _publicContent.AddChild(CreateTitleLabel(GameLocalization.Text("CONTRACTS_PUBLIC_TITLE")));
        _publicContent.AddChild(CreateLabel(GameLocalization.Text("CONTRACTS_PUBLIC_DESCRIPTION")));
        _publicContent.AddChild(CreateCadenceLabel());

        var active = state.PublicContracts
            .Where(contract => !contract.IsPrivate && contract.IsActive(state.CurrentYear))
            .OrderBy(contract => contract.ExpiresYear)
            .ThenBy(contract => contract.Name)
            .ToList();
        var completed = state.PublicContracts
            .Where(contract => !contract.IsPrivate && contract.IsCompleted)
            .OrderByDescending(contract => contract.CompletedYear)
            .ThenBy(contract => contract.Name)
            .ToList();
        var expired = state.PublicContracts
            .Where(contract => !contract.IsPrivate && contract.IsExpired(state.CurrentYear))
            .OrderByDescending(contract => contract.ExpiresYear)
            .ThenBy(contract => contract.Name)
            .ToList();

        // Section headers show the full count even where the cards below are capped; for example,
        // 11 completed contracts give a header of 11 with 8 cards.
        _publicContent.AddChild(CreateSectionLabel(GameLocalization.Format("CONTRACTS_ACTIVE_COUNT", active.Count)));
        if (active.Count == 0)
        {
            _publicContent.AddChild(CreateEmptyLabel("No active public contracts."));
        }
        else
        {
            foreach (var contract in active)
            {
                _publicContent.AddChild(CreateContractCard(contract, "Open"));
            }
        }

        _publicContent.AddChild(CreateSectionLabel(GameLocalization.Format("CONTRACTS_COMPLETED_COUNT", completed.Count)));
        if (completed.Count == 0)
        {
            _publicContent.AddChild(CreateEmptyLabel("No completed public contracts yet."));
        }
        else
        {
            // Only the 8 most recently completed contracts get cards.
            foreach (var contract in completed.Take(8))
            {
                _publicContent.AddChild(CreateContractCard(contract, "Completed"));
            }
        }

        if (expired.Count > 0)
        {
            _publicContent.AddChild(CreateSectionLabel(GameLocalization.Format("CONTRACTS_EXPIRED_COUNT", expired.Count)));
            // At most 6 expired cards, the most recently expired first.
            foreach (var contract in expired.Take(6))
            {
                _publicContent.AddChild(CreateContractCard(contract, "Expired"));
            }
        }
    }

    /// <summary>
    /// Splits contracts into available offers, secured contracts, completed private contracts, and
    /// inactive private contracts, which are neither completed, secured nor available. The
    /// available and secured sections always appear; the completed and inactive sections appear
    /// only when they are not empty. The capacity summary comes before all the lists.
    /// </summary>
    private void RefreshPrivateContracts()
    {
        _privateContent.AddChild(CreateTitleLabel(GameLocalization.Text("CONTRACTS_PRIVATE_TITLE")));
        _privateContent.AddChild(CreateLabel(GameLocalization.Text("CONTRACTS_PRIVATE_DESCRIPTION")));

        // Available offers are filtered by IsAvailablePrivate alone and secured contracts by
        // IsSecuredPrivate alone, with no IsPrivate check here.
        var available = _state!.PublicContracts
            .Where(contract => contract.IsAvailablePrivate(_state.CurrentYear))
            .OrderBy(contract => contract.ExpiresYear)
            .ThenBy(contract => contract.Name)
            .ToList();
        var secured = _state.PublicContracts
            .Where(contract => contract.IsSecuredPrivate)
            .OrderBy(contract => contract.Name)
            .ToList();
        var completed = _state.PublicContracts
            .Where(contract => contract.IsPrivate && contract.IsCompleted)
            .OrderByDescending(contract => contract.CompletedYear)
            .ThenBy(contract => contract.Name)
            .ToList();
        // Collects every private contract not in the other three groups, and each card's status is
        // Abandoned or Expired depending on the contract.
        var inactive = _state.PublicContracts
            .Where(contract => contract.IsPrivate && !contract.IsCompleted && !contract.IsSecuredPrivate && !contract.IsAvailablePrivate(_state.CurrentYear))
            .OrderByDescending(contract => contract.ExpiresYear)
            .ThenBy(contract => contract.Name)
            .ToList();

        AddPrivateContractCapacitySummary();
        _privateContent.AddChild(CreateSectionLabel(GameLocalization.Format("CONTRACTS_AVAILABLE_COUNT", available.Count)));
        if (available.Count == 0)
        {
            _privateContent.AddChild(CreateEmptyLabel("No private contracts are currently available."));
        }
        else
        {
            foreach (var contract in available)
            {
                _privateContent.AddChild(CreatePrivateContractCard(contract, "Available"));
            }
        }

        _privateContent.AddChild(CreateSectionLabel(GameLocalization.Format("CONTRACTS_SECURED_COUNT", secured.Count)));
        if (secured.Count == 0)
        {
            _privateContent.AddChild(CreateEmptyLabel("No private contracts have been secured."));
        }
        else
        {
            foreach (var contract in secured)
            {
                _privateContent.AddChild(CreatePrivateContractCard(contract, "Secured"));
            }
        }

        if (completed.Count > 0)
        {
            _privateContent.AddChild(CreateSectionLabel(GameLocalization.Format("CONTRACTS_COMPLETED_COUNT", completed.Count)));
            foreach (var contract in completed.Take(8))
            {
                _privateContent.AddChild(CreatePrivateContractCard(contract, "Completed"));
            }
        }

        if (inactive.Count > 0)
        {
            _privateContent.AddChild(CreateSectionLabel(GameLocalization.Format("CONTRACTS_INACTIVE_COUNT", inactive.Count)));
            foreach (var contract in inactive.Take(6))
            {
                _privateContent.AddChild(CreatePrivateContractCard(contract, contract.IsAbandoned ? "Abandoned" : "Expired"));
            }
        }
    }

    /// <summary>
    /// Adds one row per company whose president is the local player. Free slots are Operations
    /// minus secured private contracts, with both clamped at zero; for example, Operations 3 with 4
    /// secured contracts shows 0 free, 4 used and 3 total. With no local player or no such company,
    /// a single notice is shown instead.
    /// </summary>
    private void AddPrivateContractCapacitySummary()
    {
        var companies = GetHumanPresidentCompanies();
        _privateContent.AddChild(CreateSectionLabel(GameLocalization.Text("CONTRACTS_CAPACITY_TITLE")));
        if (companies.Count == 0)
        {
            _privateContent.AddChild(CreateEmptyLabel(GameLocalization.Text("CONTRACTS_CAPACITY_NO_COMPANY")));
            return;
        }

        foreach (var company in companies)
        {
            var used = CountSecuredPrivateContracts(company);
            // A negative operations count is treated as zero capacity.
            var operations = Math.Max(0, company.Operations);
            var free = Math.Max(0, operations - used);
            _privateContent.AddChild(CreateSmallLabel(GameLocalization.Format("CONTRACTS_CAPACITY_ROW", company.Name, free, used, operations)));
        }
    }

    /// <summary>
    /// Shows the contract generation rules when they are enabled, and a disabled notice otherwise.
    /// </summary>
    private Label CreateCadenceLabel()
    {
        var rules = _state!.PublicContractRules;
        return CreateSmallLabel(rules.Enabled
            ? GameLocalization.Format("CONTRACTS_CADENCE", rules.MinPerYear, rules.MaxPerYear, rules.MonthlyAppearanceChancePercent, rules.MaxActive)
            : GameLocalization.Text("CONTRACTS_DISABLED"));
    }

    /// <summary>
    /// status is an internal key. "Open" gives the card the raised styling and a watch toggle; any
    /// other value only changes the pill text. The watch button appears only when the local player
    /// is found in state.Players.
    /// </summary>
    private Control CreateContractCard(PublicContract contract, string status)
    {
        var panel = new PanelContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(
            status == "Open" ? GameTheme.SurfaceRaised : GameTheme.Surface,
            status == "Open" ? GameTheme.BorderStrong : GameTheme.Border,
            radius: 7));

        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", 12);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", 12);
        panel.AddChild(margin);

        var content = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        content.AddThemeConstantOverride("separation", 9);
        margin.AddChild(content);

        var header = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        header.AddThemeConstantOverride("separation", 10);
        content.AddChild(header);

        var title = CreateTitleLabel(FormatContractName(contract));
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        header.AddChild(title);

        var pill = CreatePill(status);
        header.AddChild(pill);

        if (status == "Open")
        {
            var player = GetLocalPlayer();
            if (player is not null)
            {
                // The watch state is read once when the card is built and captured by the handler,
                // so the card must be rebuilt after the host handles the event before the button
                // flips.
                var watched = player.WatchedPublicContractIds.Contains(contract.Id);
                var watchButton = new Button
                {
                    Text = GameLocalization.Text(watched ? "Unwatch" : "Watch"),
                    TooltipText = GameLocalization.Text(watched ? "CONTRACTS_UNWATCH_TOOLTIP" : "CONTRACTS_WATCH_TOOLTIP"),
                    CustomMinimumSize = new Vector2(92, 28)
                };
                GameTheme.ApplyButton(watchButton);
                if (!watched)
                {
                    // Only the unwatched state gets the bright font color; Unwatch keeps the theme
                    // default.
                    watchButton.AddThemeColorOverride("font_color", GameTheme.BrassBright);
                }
                watchButton.Pressed += () => PublicContractWatchChanged?.Invoke(contract.Id, !watched);
                header.AddChild(watchButton);
            }
        }

        // The delivery line shows the quantity and the resource, a clickable city link, and then
        // the deadline year.
        content.AddChild(CreateSiteLinkLine(
            GameLocalization.Format("CONTRACTS_DELIVERY_PREFIX", contract.TargetQuantity, GameLocalization.ResourceName(contract.Resource)),
            contract.DestinationCityId,
            GameLocalization.Format("CONTRACTS_PUBLIC_DEADLINE", contract.ExpiresYear)));
        content.AddChild(CreateSmallLabel(FormatReward(contract.Reward)));
        content.AddChild(CreateProgressRows(contract));

        return panel;
    }

    /// <summary>
    /// Available and Secured cards get the raised surface, with a brass border for Available.
    /// Auction haulage with a known origin shows a collect line and a deliver line with a month
    /// deadline. Any other contract shows one delivery line whose deadline appears only while the
    /// offer is Available. Available cards get secure controls, Secured cards get abandon controls,
    /// and other statuses get neither.
    /// </summary>
    private Control CreatePrivateContractCard(PublicContract contract, string status)
    {
        var panel = new PanelContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(
            status == "Available" || status == "Secured" ? GameTheme.SurfaceRaised : GameTheme.Surface,
            status == "Available" ? GameTheme.Brass : status == "Secured" ? GameTheme.BorderStrong : GameTheme.Border,
            radius: 7));

        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", 12);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", 12);
        panel.AddChild(margin);

        var content = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        content.AddThemeConstantOverride("separation", 9);
        margin.AddChild(content);

        var header = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        header.AddThemeConstantOverride("separation", 10);
        content.AddChild(header);

        var title = CreateTitleLabel(FormatContractName(contract));
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        header.AddChild(title);
        header.AddChild(CreatePill(status));

        // Haulage layout needs both the flag and an origin city; a haulage contract without an
        // origin falls through to the plain delivery layout.
        if (contract.IsAuctionHaulage && contract.OriginCityId is { } originId)
        {
            content.AddChild(CreateSiteLinkLine(
                GameLocalization.Format("CONTRACTS_HAULAGE_COLLECT_PREFIX", contract.TargetQuantity, GameLocalization.ResourceName(contract.Resource)),
                originId,
                GameLocalization.Text("CONTRACTS_HAULAGE_FREE_CARGO")));
            content.AddChild(CreateSiteLinkLine(
                GameLocalization.Text("CONTRACTS_HAULAGE_DELIVER_PREFIX"),
                contract.DestinationCityId,
                GameLocalization.Format("CONTRACTS_HAULAGE_DEADLINE", GameLocalization.MonthName(contract.ExpiresMonth), contract.ExpiresYear)));
            content.AddChild(CreateSmallLabel(GameLocalization.Format("CONTRACTS_HAULAGE_AWARD", FormatReward(contract.Reward))));
        }
        else
        {
            content.AddChild(CreateSiteLinkLine(
                GameLocalization.Format("CONTRACTS_DELIVERY_PREFIX", contract.TargetQuantity, GameLocalization.ResourceName(contract.Resource)),
                contract.DestinationCityId,
                status == "Available" ? GameLocalization.Format("CONTRACTS_PRIVATE_OFFER_DEADLINE", contract.ExpiresYear) : GameLocalization.Text("CONTRACTS_PRIVATE_NO_DEADLINE")));
            content.AddChild(CreateSmallLabel(GameLocalization.Format("CONTRACTS_SECURE_COST", contract.SecuringCost, FormatReward(contract.Reward))));
        }
        // Shown whenever a company id is recorded, whatever the status; an id not found in
        // state.Companies shows the unknown text.
        if (contract.SecuredCompanyId is { } companyId)
        {
            var securingCompany = _state!.Companies.FirstOrDefault(company => company.Id == companyId);
            content.AddChild(CreateSmallLabel(GameLocalization.Format("CONTRACTS_SECURED_BY", securingCompany?.Name ?? GameLocalization.Text("COMMON_UNKNOWN"))));
        }
        content.AddChild(CreateProgressRows(contract));

        if (status == "Available")
        {
            content.AddChild(CreateSecurePrivateContractControls(contract));
        }
        else if (status == "Secured")
        {
            content.AddChild(CreateAbandonPrivateContractControls(contract));
        }

        return panel;
    }

    /// <summary>
    /// Builds one wrapped BBCode line: the escaped prefix, the city name as a colored url link, and
    /// then the suffix. The url meta "site:{cityId}" is passed unchanged to LinkActivated. A city
    /// id that is not found still produces a link, labelled with the unknown-destination text.
    /// </summary>
    private RichTextLabel CreateSiteLinkLine(string prefix, Guid cityId, string suffix)
    {
        var cityName = GameLocalization.DomainText(_state!.World.Cities.FirstOrDefault(city => city.Id == cityId)?.Name ?? GameLocalization.Text("CONTRACTS_UNKNOWN_DESTINATION"));
        var label = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = true,
            ScrollActive = false,
            MetaUnderlined = true,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(0, 25),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Text = $"{EscapeBbCode(prefix.TrimEnd())} [color=#F0CB73][url=site:{cityId}]{EscapeBbCode(cityName)}[/url][/color]{FormatSiteLinkSuffix(suffix)}"
        };
        GameTheme.ApplyRichText(label);
        label.AddThemeFontSizeOverride("normal_font_size", 14);
        // meta arrives as a Variant, and AsString turns it back into the url text.
        label.MetaClicked += meta => LinkActivated?.Invoke(meta.AsString());
        return label;
    }

    /// <summary>
    /// A haulage contract whose two cities are both found is named "origin – destination" through a
    /// format key. Any other contract, including one with a missing city, falls back to its own
    /// name.
    /// </summary>
    private string FormatContractName(PublicContract contract)
    {
        if (!contract.IsAuctionHaulage || contract.OriginCityId is not { } originId)
        {
            return GameLocalization.DomainText(contract.Name);
        }

        var origin = _state!.World.Cities.FirstOrDefault(city => city.Id == originId)?.Name;
        var destination = _state.World.Cities.FirstOrDefault(city => city.Id == contract.DestinationCityId)?.Name;
        return origin is null || destination is null
            ? GameLocalization.DomainText(contract.Name)
            : GameLocalization.Format("AUCTION_NAME_HAULAGE_COMMISSION", GameLocalization.DomainText(origin) + " – " + GameLocalization.DomainText(destination));
    }

    /// <summary>
    /// Adds a leading space unless the suffix starts with punctuation. For example, ", free cargo"
    /// attaches directly after the link, while "free cargo" becomes " free cargo". An empty or
    /// whitespace-only suffix adds nothing.
    /// </summary>
    private static string FormatSiteLinkSuffix(string suffix)
    {
        var trimmed = suffix.TrimStart();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        var separator = char.IsPunctuation(trimmed[0]) ? string.Empty : " ";
        return separator + EscapeBbCode(trimmed);
    }

    /// <summary>
    /// Puts a backslash before each square bracket; it is applied to every piece of plain text
    /// placed into the BBCode line.
    /// </summary>
    private static string EscapeBbCode(string text)
    {
        return text.Replace("[", "\\[", StringComparison.Ordinal).Replace("]", "\\]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Lists each company the local player presides over, and appends the reasons it cannot secure
    /// the contract to its item text. Secure is enabled only when the selected company has a free
    /// slot and enough treasury. The first item starts selected, so the initial Disabled value
    /// mirrors companies[0]. For example, a securing cost of 500 with a treasury of 320 adds a note
    /// for the 180 shortfall.
    /// </summary>
    private Control CreateSecurePrivateContractControls(PublicContract contract)
    {
        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        row.AddThemeConstantOverride("separation", 8);

        var companies = GetHumanPresidentCompanies()
            .Select(company => new
            {
                Company = company,
                UsedSlots = CountSecuredPrivateContracts(company),
                HasTreasury = company.Treasury >= contract.SecuringCost,
                HasSlot = CountSecuredPrivateContracts(company) < Math.Max(0, company.Operations)
            })
            .ToList();
        var select = new OptionButton
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(280, 30)
        };
        GameTheme.ApplyButton(select);
        foreach (var option in companies)
        {
            var messages = new List<string>();
            if (!option.HasSlot)
            {
                messages.Add(GameLocalization.Format("CONTRACTS_NO_FREE_SLOTS", option.UsedSlots, option.Company.Operations));
            }
            if (!option.HasTreasury)
            {
                messages.Add(GameLocalization.Format("CONTRACTS_NEEDS_TREASURY", contract.SecuringCost - option.Company.Treasury));
            }

            // Item text is the company name alone, or the name followed by " - " and the reasons
            // joined with "; ".
            var suffix = messages.Count == 0 ? "" : " - " + string.Join("; ", messages);
            select.AddItem(GameLocalization.DomainText(option.Company.Name) + suffix);
        }
        row.AddChild(select);

        var secure = new Button
        {
            Text = GameLocalization.Text("Secure"),
            Disabled = companies.Count == 0 || !companies[0].HasTreasury || !companies[0].HasSlot,
            CustomMinimumSize = new Vector2(94, 30)
        };
        GameTheme.ApplyAccentButton(secure);
        secure.Pressed += () =>
        {
            // select.Selected is -1 when nothing is chosen, and the clamp maps that to the first
            // company.
            var index = Math.Clamp(select.Selected, 0, companies.Count - 1);
            if (companies.Count == 0)
            {
                return;
            }
            SecurePrivateContractRequested?.Invoke(companies[index].Company.Id, contract.Id);
        };
        row.AddChild(secure);

        // Re-evaluates the button for the chosen company; the captured list is in the same order
        // the items were added, so the index lines up.
        select.ItemSelected += index =>
        {
            var selected = companies[(int)index];
            secure.Disabled = !selected.HasTreasury || !selected.HasSlot;
        };

        // With no company, the dropdown stays empty, the button stays disabled, and a hint is
        // shown beside them.
        if (companies.Count == 0)
        {
            row.AddChild(CreateSmallLabel(GameLocalization.Text("CONTRACTS_FOUND_COMPANY")));
        }

        return row;
    }

    /// <summary>
    /// Abandon is allowed only when the scenario script does not require the contract, its securing
    /// company still exists, and that company's president is the local player. The tooltip and the
    /// label beside the button say which case applies.
    /// </summary>
    private Control CreateAbandonPrivateContractControls(PublicContract contract)
    {
        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        row.AddThemeConstantOverride("separation", 8);

        var company = contract.SecuredCompanyId is { } companyId
            ? _state!.Companies.FirstOrDefault(candidate => candidate.Id == companyId)
            : null;
        // A required contract cannot be abandoned, whoever holds it.
        var required = ValteBex.Scenarios.ScenarioScriptRuntime.IsRequiredPrivateContract(_state!, contract);
        var canAbandon = !required
            && company is not null
            && GetHumanPlayerId() == company.PresidentId;
        var button = new Button
        {
            Text = GameLocalization.Text("Abandon"),
            TooltipText = GameLocalization.Text(required ? "CONTRACTS_ABANDON_REQUIRED" : "CONTRACTS_ABANDON_TOOLTIP"),
            CustomMinimumSize = new Vector2(104, 30),
            Disabled = !canAbandon || company is null
        };
        GameTheme.ApplyButton(button);
        // The company is looked up once when the card is built, and the handler sends that
        // captured id.
        button.Pressed += () =>
        {
            if (company is not null)
            {
                AbandonPrivateContractRequested?.Invoke(company.Id, contract.Id);
            }
        };
        row.AddChild(button);
        row.AddChild(CreateSmallLabel(GameLocalization.Text(required ? "CONTRACTS_ABANDON_REQUIRED" : canAbandon ? "CONTRACTS_ABANDON_ALLOWED" : "CONTRACTS_ABANDON_DENIED")));

        return row;
    }

    /// <summary>
    /// Lists each company's delivered quantity. Entries of zero or below are skipped, and so are
    /// ids that match no company in state.Companies. Rows are sorted by quantity, largest first,
    /// and then by name.
    /// </summary>
    private Control CreateProgressRows(PublicContract contract)
    {
        var rows = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        rows.AddThemeConstantOverride("separation", 4);

        var progress = contract.ProgressByCompanyId
            .Where(pair => pair.Value > 0)
            .Join(_state!.Companies, pair => pair.Key, company => company.Id, (pair, company) => new { Company = company, Quantity = pair.Value })
            .OrderByDescending(row => row.Quantity)
            .ThenBy(row => row.Company.Name)
            .ToList();

        if (progress.Count == 0)
        {
            rows.AddChild(CreateEmptyLabel("No deliveries yet."));
            return rows;
        }

        foreach (var row in progress)
        {
            rows.AddChild(CreateProgressRow(row.Company, row.Quantity, contract.TargetQuantity));
        }

        return rows;
    }

    /// <summary>
    /// MaxValue is at least 1, so a zero target still gives a valid range, and Value is capped at
    /// the target. For example, 150 delivered against a target of 100 fills the bar and reads
    /// 150/100.
    /// </summary>
    private Control CreateProgressRow(Company company, int quantity, int target)
    {
        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        row.AddThemeConstantOverride("separation", 8);

        var backgroundSwatch = new ColorRect
        {
            Color = GameTheme.CompanyColor(company.Color),
            CustomMinimumSize = new Vector2(12, 18)
        };
        row.AddChild(backgroundSwatch);

        var name = CreateLabel(GameLocalization.DomainText(company.Name));
        name.CustomMinimumSize = new Vector2(160, 22);
        row.AddChild(name);

        var bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = Math.Max(1, target),
            Value = Math.Min(quantity, target),
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(240, 18),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        row.AddChild(bar);

        // The text uses the unclamped quantity, so over-delivery stays visible.
        var value = CreateSmallLabel($"{quantity}/{target}");
        value.CustomMinimumSize = new Vector2(74, 22);
        row.AddChild(value);

        return row;
    }

    private string GetDestinationName(PublicContract contract)
    {
        return _state!.World.Cities.FirstOrDefault(city => city.Id == contract.DestinationCityId)?.Name ?? "Unknown";
    }

    private Guid? GetHumanPlayerId()
    {
        return _localPlayerId;
    }

    /// <summary>
    /// Null when no local player id is set or when the id is not among state.Players.
    /// </summary>
    private Player? GetLocalPlayer()
    {
        if (_localPlayerId is not { } playerId)
        {
            return null;
        }

        return _state!.Players.FirstOrDefault(player => player.Id == playerId);
    }

    /// <summary>
    /// Counts contracts that are secured, private and held by this company; this is the used-slot
    /// figure for capacity.
    /// </summary>
    private int CountSecuredPrivateContracts(Company company)
    {
        return _state!.PublicContracts.Count(contract => contract.IsSecuredPrivate && contract.SecuredCompanyId == company.Id);
    }

    /// <summary>
    /// Companies whose president is the local player, sorted by name so the summary and the
    /// dropdown list them in the same order.
    /// </summary>
    private List<Company> GetHumanPresidentCompanies()
    {
        if (GetHumanPlayerId() is not { } playerId)
        {
            return new List<Company>();
        }

        return _state!.Companies
            .Where(company => company.PresidentId == playerId)
            .OrderBy(company => company.Name)
            .ToList();
    }

    /// <summary>
    /// Joins only the positive reward parts with " | "; a reward with none still produces the
    /// wrapper format around an empty list.
    /// </summary>
    private static string FormatReward(PublicContractReward reward)
    {
        var parts = new[]
        {
            reward.CompanyRevenue > 0 ? GameLocalization.Format("CONTRACTS_REWARD_REVENUE", reward.CompanyRevenue) : "",
            reward.PresidentBonus > 0 ? GameLocalization.Format("CONTRACTS_REWARD_PRESIDENT", reward.PresidentBonus) : "",
            reward.SharePricePercent > 0 ? GameLocalization.Format("CONTRACTS_REWARD_SHARE_PRICE", reward.SharePricePercent) : ""
        }.Where(part => !string.IsNullOrWhiteSpace(part));

        return GameLocalization.Format("CONTRACTS_REWARD", string.Join(" | ", parts));
    }

    /// <summary>
    /// Turns an internal status key into localized pill text; only "Open" uses the bright color.
    /// </summary>
    private static Label CreatePill(string text)
    {
        var label = CreateSmallLabel(GameLocalization.Text(GetStatusKey(text)));
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.CustomMinimumSize = new Vector2(92, 24);
        label.AddThemeColorOverride("font_color", text == "Open" ? GameTheme.BrassBright : GameTheme.MutedText);
        return label;
    }

    /// <summary>
    /// Maps internal status names to localization keys; an unknown name is passed through as its
    /// own key.
    /// </summary>
    private static string GetStatusKey(string status)
    {
        return status switch
        {
            "Open" => "CONTRACTS_STATUS_OPEN",
            "Completed" => "CONTRACTS_STATUS_COMPLETED",
            "Expired" => "CONTRACTS_STATUS_EXPIRED",
            "Available" => "CONTRACTS_STATUS_AVAILABLE",
            "Secured" => "CONTRACTS_STATUS_SECURED",
            "Inactive" => "CONTRACTS_STATUS_INACTIVE",
            "Abandoned" => "CONTRACTS_STATUS_ABANDONED",
            _ => status
        };
    }

    private static Label CreateSectionLabel(string text)
    {
        var label = CreateLabel(text);
        label.CustomMinimumSize = new Vector2(0, 30);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.AddThemeFontSizeOverride("font_size", 15);
        label.AddThemeColorOverride("font_color", GameTheme.Brass);
        return label;
    }

    private static Label CreateTitleLabel(string text)
    {
        var label = CreateLabel(text);
        label.CustomMinimumSize = new Vector2(0, 28);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.AddThemeFontSizeOverride("font_size", 18);
        label.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        return label;
    }

    private static Label CreateSmallLabel(string text)
    {
        var label = CreateLabel(text);
        label.AddThemeFontSizeOverride("font_size", 12);
        label.AddThemeColorOverride("font_color", GameTheme.MutedText);
        return label;
    }

    /// <summary>
    /// Overrides the muted theme color with a fixed dimmer one.
    /// </summary>
    private static Label CreateEmptyLabel(string text)
    {
        var label = CreateSmallLabel(text);
        label.AddThemeColorOverride("font_color", new Color("#7E898F"));
        return label;
    }

    /// <summary>
    /// Every label's text goes through DomainText, including text that callers have already
    /// localized or formatted.
    /// </summary>
    private static Label CreateLabel(string text)
    {
        var label = new Label
        {
            Text = GameLocalization.DomainText(text),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(label);
        return label;
    }

    /// <summary>
    /// QueueFree defers deletion to the end of the frame, so the children stay attached until then.
    /// </summary>
    private static void ClearChildren(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            child.QueueFree();
        }
    }
}
