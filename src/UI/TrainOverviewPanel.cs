using Godot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Auctions;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Trains;
using ValteBex.World;
using static Godot.Control;

namespace ValteBex.UI;

public partial class TrainOverviewPanel : Window
{
    /// <summary>
    /// Holds the controls of one for-sale train card so its badge, metrics and buy button can be
    /// refreshed in place without rebuilding the card.
    /// </summary>
    private sealed record AvailableTrainLiveControls(
        PanelContainer Card,
        Label Badge,
        TrainMetricValue Speed,
        TrainMetricValue Cost,
        TrainMetricValue Maintenance,
        TrainMetricValue Stock,
        Button BuyButton);

    /// <summary>
    /// Price is kept beside the buy button so a refresh can recheck affordability against the
    /// stored price.
    /// </summary>
    private sealed record UsedTrainLiveControls(
        Button BuyButton,
        decimal Price);

    private sealed record OwnedTrainLiveControls(
        TrainConsistPreview Preview,
        TrainMetricValue State,
        TrainMetricValue CurrentSpeed,
        TrainMetricValue Maintenance,
        TrainMetricValue Service,
        TrainMetricValue Load,
        TrainMetricValue Revenue,
        TrainMetricValue Profit,
        TrainMetricValue RouteCheck,
        TrainMetricValue Warning);

    /// <summary>
    /// TabIndex records which tab of Tabs holds this service.
    /// </summary>
    private sealed record ServiceLiveControls(
        Guid TrainId,
        Guid RouteId,
        Label StatusLabel,
        Label JourneyLabel,
        Label LoadLabel,
        Label FinancialLabel,
        Label RouteCheckLabel,
        TrainConsistPreview Preview,
        Button ToggleButton,
        Button ReturnButton,
        OptionButton RouteSelect,
        Button DumpCargoButton,
        TabContainer Tabs,
        int TabIndex);

    /// <summary>
    /// What a map click did to the route draft: a stop was added, the route was finished by
    /// choosing its last stop again, or nothing changed.
    /// </summary>
    public enum MapRouteSelectionResult
    {
        Rejected,
        Added,
        Completed
    }

    private const int ServicesInteractionHoldMilliseconds = 900;
    // Individual carriage orders are remembered for this many carriages of the edited consist,
    // which covers every catalogue consist (at most five carriages).
    private const int CarriageLimit = 16;
    private const long RouteCheckIntervalMilliseconds = 2000;
    private static readonly Vector2I PreferredSize = new(1180, 850);
    private static readonly Vector2I MinimumPanelSize = new(640, 420);

    private GameState _gameState = null!;
    private Company? _company;
    private bool _refreshPending;
    private bool _fullRefreshScheduled;
    private long _lastRefreshMilliseconds;
    private bool RefreshOnNextProcess { get; set; }
    private readonly List<(Node Node, long AtMilliseconds)> _retiredRefreshNodes = [];
    private readonly Dictionary<string, AvailableTrainLiveControls> _availableTrainLiveValueControls = [];
    private readonly Dictionary<Guid, UsedTrainLiveControls> _usedTrainLiveControls = [];
    private readonly Dictionary<Guid, OwnedTrainLiveControls> _ownedTrainLiveValueControls = [];
    private readonly Dictionary<Guid, (Button Run, Button Return)> _ownedTrainActionButtons = [];
    private readonly Dictionary<Guid, (long AtMilliseconds, TrainRouteValidationResult Result)> _routeChecks = [];
    private readonly Dictionary<int, Control> _tutorialTabTargets = [];
    private VBoxContainer? _usedList;
    private VBoxContainer? _routeBuilderList;

    // Declared like the other overview panels' quit request; the depot's own close button only
    // hides it (see OnCloseRequested), so nothing in the depot raises it.
    public event Action? GameQuitRequested;
    public event Action? MapRouteRequested;
    public event Action<Guid>? TrainViewRequested;
    public event Action? TutorialNavigationChanged;
    public event Action? RouteEditCancelled;
    public Action<string>? DebugMessage;
    public Action<ICommand>? CommandRequested;
    /// <summary>
    /// Used instead of CommandRequested for the depot's decisions that telemetry records under a
    /// category (buying, selling, routes, services).
    /// </summary>
    public Action<ICommand, string?>? StrategicCommandRequested;

    public Guid? TelemetryCompanyId => _company?.Id;

    public void Open(GameState state, Company company, bool canManageCompany)
    {
        Bind(state, company, canManageCompany);
        SetProcess(true);
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        Refresh();
        TutorialNavigationChanged?.Invoke();
    }

    /// <summary>
    /// Opens the depot on the service editor with the train's service shown.
    /// </summary>
    public void OpenService(GameState state, Company company, Guid trainId, bool canManageCompany)
    {
        Open(state, company, canManageCompany);
        ShowServiceEditor(trainId);
    }

    /// <summary>
    /// Opens the depot on the service assignment with the train and route already chosen. The
    /// assignment is shown to the company's manager, so its controls are enabled.
    /// </summary>
    public void OpenServiceAssignment(GameState state, Company company, Guid trainId, Guid routeId, bool emphasiseRoute = false)
    {
        Open(state, company, true);
        ShowServiceAssignment(trainId, routeId, emphasiseRoute);
    }

    /// <summary>
    /// Points the depot at a new game state, for example after a save is loaded. The company is
    /// looked up again by id; if it no longer exists the depot closes.
    /// </summary>
    public void Rebind(GameState state)
    {
        _gameState = state;
        _company = _company == null ? null : state.Companies.FirstOrDefault(candidate => candidate.Id == _company.Id);
        _routeChecks.Clear();
        if (_company == null)
        {
            if (_mapRouteDraftActive)
                CancelMapRouteDraft(false);
            ClearDraftRoute();
            Hide();
            return;
        }
        ScheduleFullRefresh();
    }

    /// <summary>
    /// Called whenever the game state may have changed. Cards are rebuilt only when what they
    /// show has changed shape; otherwise their figures are updated in place, so a control the
    /// player is pressing survives the refresh.
    /// </summary>
    public void RefreshView()
    {
        if (!Visible || _company == null)
            return;
        if (CalculateStructureSignature() != _structureSignature)
        {
            ScheduleFullRefresh();
            return;
        }
        RefreshLiveValues();
    }

    public void Shutdown()
    {
        SetProcess(false);
        SetPhysicsProcess(false);
        FreeRetiredRefreshNodes();
        _availableTrainLiveValueControls.Clear();
        _usedTrainLiveControls.Clear();
        _ownedTrainLiveValueControls.Clear();
        _ownedTrainActionButtons.Clear();
        _serviceLiveValueControls.Clear();
        _serviceCardControls.Clear();
        _blueprintLiveValueControls.Clear();
        _routeLiveValueControls.Clear();
    }

    public Control? GetTutorialTabControl(int tabIndex)
    {
        if (_tabs == null || tabIndex < 0 || tabIndex >= _tabs.GetTabCount())
            return null;
        // Targets are overlays on the tab bar, cached per tab and rebuilt once freed, so the
        // tutorial always gets a live control covering the tab's title.
        if (!_tutorialTabTargets.TryGetValue(tabIndex, out Control? target) || !IsInstanceValid(target))
        {
            target = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 90 };
            _tabs.GetTabBar().AddChild(target);
            _tutorialTabTargets[tabIndex] = target;
        }
        PlaceTutorialTabTarget(tabIndex, target);
        return target;
    }

    private void PlaceTutorialTabTargets()
    {
        foreach ((int tabIndex, Control target) in _tutorialTabTargets)
            PlaceTutorialTabTarget(tabIndex, target);
    }

    private void PlaceTutorialTabTarget(int tabIndex, Control target)
    {
        if (_tabs == null || !IsInstanceValid(target) || tabIndex >= _tabs.GetTabCount())
            return;
        Rect2 rect = _tabs.GetTabBar().GetTabRect(tabIndex);
        target.Position = rect.Position;
        target.Size = rect.Size;
    }

    private void Bind(GameState state, Company company, bool canManageCompany)
    {
        // A draft belongs to the company it was made for, so changing company drops it.
        if (_company != null && _company.Id != company.Id)
        {
            if (_mapRouteDraftActive)
                CancelMapRouteDraft(false);
            ClearDraftRoute();
            _quickRouteReadyTrainId = null;
        }
        if (!ReferenceEquals(_gameState, state))
            _routeChecks.Clear();
        _gameState = state;
        _company = company;
        _canManageCompany = canManageCompany;
    }

    /// <summary>
    /// Rebuilds every section from the game state.
    /// </summary>
    private void Refresh()
    {
        if (_tabs == null || _company == null || _gameState == null)
            return;
        CaptureServiceScrollPositions();
        double servicesScroll = _servicesOuterScrollPosition;
        PruneRetiredRefreshNodes();
        _refreshPending = false;
        _fullRefreshScheduled = false;
        _lastRefreshMilliseconds = (long)Time.GetTicksMsec();
        _cities.Clear();
        _cities.AddRange(_gameState.World.Cities);
        _tutorialPassengerTrainPurchaseControl = null;
        _tutorialCargoTrainPurchaseControl = null;
        _tutorialServiceStartControl = null;
        _tutorialIndividualCarriagesControl = null;
        _tutorialBlueprintBuildControl = null;
        Title = GameLocalization.DomainText(_company.Name) + " — Train Depot";
        if (_title != null)
            _title.Text = GameLocalization.DomainText(_company.Name) + " Train Depot";
        if (_cashLabel != null)
            _cashLabel.Text = $"Balance {FormatCurrencyForPanel(_company.Treasury)}";

        RenderAvailableTrains();
        RenderUsedTrains();
        RenderOwnedTrains();
        RenderRouteBuilder();
        RenderRoutes();
        RenderServices();
        RenderBlueprints();
        _structureSignature = CalculateStructureSignature();
        // Route cards carry the signature they were built for, so a change of shape found while
        // their live values are read rebuilds the depot.
        foreach (Control value in _routeLiveValueControls)
            value.SetMeta("rc_route_signature", (long)_structureSignature);
        RestoreScrollAfterLayout(servicesScroll);
        TutorialNavigationChanged?.Invoke();
    }

    /// <summary>
    /// Sends a command to the simulation. Rules that refuse it throw, and the reason is shown
    /// instead. After a command the depot rebuilds on the next frame.
    /// </summary>
    private bool SendCommand(ICommand command, string? category = null)
    {
        try
        {
            if (category != null && StrategicCommandRequested != null)
                StrategicCommandRequested(command, category);
            else if (CommandRequested != null)
                CommandRequested(command);
            else
                return false;
        }
        catch (Exception exception)
        {
            DebugMessage?.Invoke(exception.Message);
            RefreshOnNextProcess = true;
            return false;
        }

        RefreshOnNextProcess = true;
        return true;
    }

    private List<CompanyTrain> GetOwnedTrains()
    {
        if (_company == null || _gameState == null)
            return [];
        Guid companyId = _company.Id;
        return _gameState.CompanyTrains
            .Where(train => train.CompanyId == companyId)
            .OrderBy(train => train.Name)
            .ThenBy(train => train.Id)
            .ToList();
    }

    private IEnumerable<TrainRoute> GetCompanyRoutes()
    {
        if (_company == null || _gameState == null)
            return [];
        Guid companyId = _company.Id;
        return _gameState.TrainRoutes.Where(route => route.CompanyId == companyId);
    }

    private IEnumerable<TrainService> GetCompanyServices()
    {
        if (_company == null || _gameState == null)
            return [];
        Guid companyId = _company.Id;
        return _gameState.TrainServices.Where(service => service.CompanyId == companyId);
    }

    private IEnumerable<TrainBlueprint> GetCompanyBlueprints()
    {
        if (_company == null || _gameState == null)
            return [];
        Guid companyId = _company.Id;
        return _gameState.AuctionHouse.Blueprints.Where(blueprint => blueprint.CompanyId == companyId);
    }

    private TrainRoute? FindRoute(Guid routeId) =>
        _gameState.TrainRoutes.FirstOrDefault(route => route.Id == routeId);

    private TrainService? GetAssignedService(CompanyTrain train) =>
        _gameState.TrainServices.FirstOrDefault(service => service.CompanyTrainId == train.Id);

    private Color GetCompanyAccent() =>
        _company != null && Color.HtmlIsValid(_company.Color) ? Color.FromHtml(_company.Color) : GameTheme.Brass;

    private static string FormatCurrencyForPanel(decimal amount) => amount.ToString("C0");

    private static string FormatCapacity(int passengers, int cargo)
    {
        if (passengers > 0 && cargo > 0)
            return $"{passengers} seats, {cargo} cargo";
        if (passengers > 0)
            return $"{passengers} seats";
        return cargo > 0 ? $"{cargo} cargo" : "no capacity";
    }

    private static string FormatTrainCapacity(CompanyTrain train) =>
        FormatCapacity(train.TotalPassengerCapacity, train.TotalCargoCapacity);

    private static string FormatTrainLoad(CompanyTrain train)
    {
        int capacity = train.Carriages.Sum(carriage => carriage.Capacity);
        int loaded = train.LoadsByCarriageId.Values.Where(load => !load.IsEmpty).Sum(load => load.Quantity);
        return capacity <= 0 ? "Empty" : $"{loaded} / {capacity}";
    }

    /// <summary>
    /// The train's own differences from its model: special editions and blueprint builds may run
    /// faster or cost less to keep.
    /// </summary>
    private string BuildTrainModifierSummary(CompanyTrain train)
    {
        var parts = new List<string>();
        if (train.IsSpecialEdition)
            parts.Add("Special edition");
        if (train.SourceBlueprintId is Guid blueprintId
            && _gameState.AuctionHouse.Blueprints.FirstOrDefault(blueprint => blueprint.Id == blueprintId) is { } blueprint)
            parts.Add($"Built from {blueprint.Name}");
        if (Math.Abs(train.SpeedMultiplier - 1f) > 0.001f)
            parts.Add($"Speed ×{train.SpeedMultiplier:0.##}");
        if (train.MaintenanceMultiplier != 1m)
            parts.Add($"Upkeep ×{train.MaintenanceMultiplier:0.##}");
        return string.Join("  •  ", parts);
    }

    private Label CreateBadge(string text, Color background)
    {
        var badge = new Label
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Pass
        };
        var style = new StyleBoxFlat { BgColor = background };
        style.SetCornerRadiusAll(9);
        style.ContentMarginLeft = 9;
        style.ContentMarginRight = 9;
        style.ContentMarginTop = 2;
        style.ContentMarginBottom = 2;
        badge.AddThemeStyleboxOverride("normal", style);
        badge.AddThemeFontSizeOverride("font_size", 12);
        badge.AddThemeColorOverride("font_color", GameTheme.Text);
        return badge;
    }

    /// <summary>
    /// Writes the depot's button padding into whichever style boxes the button overrides, so the
    /// text keeps clear of the border in every state.
    /// </summary>
    private static void SetDepotButtonPadding(Button button)
    {
        foreach (string state in new[] { "normal", "hover", "pressed", "disabled", "focus" })
        {
            if (button.HasThemeStyleboxOverride(state) && button.GetThemeStylebox(state) is StyleBoxFlat style)
            {
                style.ContentMarginLeft = 14;
                style.ContentMarginRight = 14;
                style.ContentMarginTop = 6;
                style.ContentMarginBottom = 6;
            }
        }
    }

    private static Button? FindFirstButton(Node root, Func<string, bool> include, Func<string, bool>? exclude = null)
    {
        foreach (Node child in root.GetChildren())
        {
            if (child is Button button && include(button.Text) && (exclude == null || !exclude(button.Text)))
                return button;
            if (FindFirstButton(child, include, exclude) is { } found)
                return found;
        }
        return null;
    }

    private static Button? FindFirstVisibleButton(Node root) => FindNthVisibleButton(root, 0);

    /// <summary>
    /// Counts visible, enabled buttons in tree order and returns the one at the zero-based index.
    /// </summary>
    private static Button? FindNthVisibleButton(Node root, int index)
    {
        int seen = 0;
        Button? Search(Node node)
        {
            foreach (Node child in node.GetChildren())
            {
                if (child is Button { Disabled: false } button && button.IsVisibleInTree() && seen++ == index)
                    return button;
                if (Search(child) is { } found)
                    return found;
            }
            return null;
        }
        return Search(root);
    }

    private static CheckBox? FindFirstCheckBox(Node root)
    {
        foreach (Node child in root.GetChildren())
        {
            if (child is CheckBox checkBox)
                return checkBox;
            if (FindFirstCheckBox(child) is { } found)
                return found;
        }
        return null;
    }

    private void HideAndSave()
    {
        // The scroll positions are kept so the next opening comes back to the same place.
        CaptureServiceScrollPositions();
        Hide();
        TutorialNavigationChanged?.Invoke();
    }

    /// <summary>
    /// Detaches a node that is being replaced and frees it at the end of the frame, so a button
    /// whose own press caused the rebuild is not freed while its signal is still running.
    /// </summary>
    private void RetireRefreshNode(Node node)
    {
        node.GetParent()?.RemoveChild(node);
        node.QueueFree();
        _retiredRefreshNodes.Add((node, (long)Time.GetTicksMsec()));
    }

    /// <summary>
    /// Rebuilds one section after the current signal has finished, for edits that change only
    /// that section.
    /// </summary>
    private void RenderLater(Action render)
    {
        Callable.From(() =>
        {
            if (IsInstanceValid(this) && _company != null)
                render();
        }).CallDeferred();
    }
}
