/*
 * Builds and refreshes the Services tab, where trains are given services on routes and each
 * service's orders are edited. RenderServices clears the whole section and rebuilds it. It first
 * adds an assignment row for trains that have no service, then adds one tab page per service whose
 * train and route can both be found. Each page's controls are stored in shared dictionaries keyed
 * by service id, so UpdateServicePage and RenderServiceSchedule can refresh them later without a
 * full rebuild. Handlers never edit game state directly: they copy the service with CopyService,
 * change the copy and send a command through SendCommand. The focus fields carry a requested tab
 * or selection across the deferred rebuild.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Commands;
using ValteBex.Localization;
using ValteBex.Trains;
using static Godot.Control;

namespace ValteBex.UI;

/// <summary>
/// The Services tab: giving trains services on routes, and running and ordering each service.
/// </summary>
public partial class TrainOverviewPanel
{
	/// <summary>
	/// Options of every page's wait-limit drop-down, in option order. SetServiceWaitLimit reads the
	/// chosen seconds back from this array by option index.
	/// </summary>
	private static readonly int[] WaitLimitSeconds = [30, 120];
	/// <summary>
	/// Tab container from the latest render. It stays null when there are no services, and callers
	/// check IsInstanceValid because a rebuild can free it.
	/// </summary>
	private TabContainer? _serviceTabs;
	/// <summary>
	/// Services whose schedule shows orders carriage by carriage. RenderServices never clears this
	/// set, so a checkbox keeps its state across rebuilds.
	/// </summary>
	private readonly HashSet<Guid> _individualCarriageServiceIds = [];
	/// <summary>
	/// Train whose service tab each rebuild should select. It is set by a depot link or a new
	/// assignment, and cleared when the player changes tabs by hand.
	/// </summary>
	private Guid? _focusServiceTrainId;
	/// <summary>
	/// Train to preselect in the assignment drop-down. It is cleared once an assignment command
	/// succeeds.
	/// </summary>
	private Guid? _assignmentTrainId;
	/// <summary>
	/// One-shot flag. The next assignment render highlights the route drop-down, gives it focus and
	/// then resets the flag.
	/// </summary>
	private bool _emphasiseAssignmentRoute;

	/// <summary>
	/// Shows the Services tab at the service of the train.
	/// </summary>
	private void ShowServiceEditor(Guid trainId)
	{
		// Nothing happens until the main tabs exist.
		if (_tabs == null)
			return;
		_focusServiceTrainId = trainId;
		// Index 3 of _tabs is the Services tab. If the pages have not been built yet, the focus id
		// set above makes RenderServices select the train's tab later.
		_tabs.CurrentTab = 3;
		SelectServiceTab(trainId);
	}

	/// <summary>
	/// Shows the service assignment with the train and, when given, the route already chosen.
	/// </summary>
	private void ShowServiceAssignment(Guid trainId, Guid? routeId, bool emphasiseRoute)
	{
		if (_tabs == null)
			return;
		_assignmentTrainId = trainId;
		// The route is remembered per train so that SelectRouteFor in RenderServiceAssignment
		// preselects it.
		if (routeId is Guid route)
			_serviceDisplayedRoute[trainId] = route;
		_emphasiseAssignmentRoute = emphasiseRoute;
		_tabs.CurrentTab = 3;
		// The tab is rebuilt later through RenderLater rather than now.
		RenderLater(RenderServices);
	}

	/// <summary>
	/// Selects the tab recorded for the train. It does nothing when the container is gone, the
	/// train has no page, or the recorded index is past the last tab.
	/// </summary>
	private void SelectServiceTab(Guid trainId)
	{
		if (_serviceTabs == null || !IsInstanceValid(_serviceTabs))
			return;
		if (_serviceDisplayedTab.TryGetValue(trainId, out int tabIndex) && tabIndex < _serviceTabs.GetTabCount())
			_serviceTabs.CurrentTab = tabIndex;
	}

	private void RenderServices()
	{
		if (_serviceList == null || _company == null) return;
		// The current tab is recorded before teardown, so a plain refresh returns to the same
		// page. A focused train still takes priority.
		int previousTab = _serviceTabs != null && IsInstanceValid(_serviceTabs) ? _serviceTabs.CurrentTab : -1;
		ClearServicePanelSelection();
		ClearSection(_serviceList);
		_serviceTabs = null;
		_serviceCardControls.Clear();
		_serviceScheduleGrids.Clear();
		_serviceScheduleLists.Clear();
		_serviceLiveValueControls.Clear();
		_serviceDisplayedTab.Clear();
		// Clears the carriage orders that SetServiceOrders remembered by consist position.
		Array.Clear(_carriageOrders);

		int activeServices = _gameState.CountActiveServices(_company.Id);
		if (_servicesOperationsLabel != null)
		{
			_servicesOperationsLabel.Text = $"All {_company.Operations} operations slots are in use. Improve the company's Operations to run more services at once.";
			// This warning is shown only when no operations slot is free.
			_servicesOperationsLabel.Visible = !_gameState.CanStartService(_company);
		}
		BuildDepotHeader(
			_serviceList,
			$"{activeServices} of {_company.Operations} operations slots in use",
			"Train services",
			"A service runs one train on one route. Set what each carriage loads at every stop and how long the train waits to fill.");
		RenderServiceAssignment();

		// Pairs each service with its train and route and drops any entry where either is missing.
		// Entries are sorted by localized train name, then by id so that trains with the same name
		// keep a fixed order. A list position becomes the tab index.
		var services = GetCompanyServices()
			.Select(service => (Service: service, Train: _gameState.CompanyTrains.FirstOrDefault(train => train.Id == service.CompanyTrainId), Route: FindRoute(service.TrainRouteId)))
			.Where(entry => entry.Train != null && entry.Route != null)
			.Select(entry => (entry.Service, Train: entry.Train!, Route: entry.Route!))
			.OrderBy(entry => GameLocalization.DomainText(entry.Train.Name))
			.ThenBy(entry => entry.Train.Id)
			.ToList();
		// With no services no tab container is made, so _serviceTabs stays null.
		if (services.Count == 0)
		{
			_serviceList.AddChild(DepotLabel("No services yet. Assign a train to a saved route above.", 14, GameTheme.MutedText));
			BlockIfNotPresident();
			return;
		}

		_serviceTabs = new TabContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			TabAlignment = TabBar.AlignmentMode.Left
		};
		// Previews are filled in a second pass, after the tab container has been added to the
		// list. A train whose type is not in TrainTypes keeps an empty preview.
		var pages = new List<(TrainConsistPreview Preview, CompanyTrain Train, TrainRoute Route)>();
		for (int index = 0; index < services.Count; index++)
		{
			(TrainService service, CompanyTrain train, TrainRoute route) = services[index];
			VBoxContainer page = CreateServicePage(service, train, route, index, out TrainConsistPreview preview);
			_serviceTabs.AddChild(page);
			_serviceTabs.SetTabTitle(index, GameLocalization.DomainText(train.Name));
			pages.Add((preview, train, route));
		}
		_serviceList.AddChild(_serviceTabs);
		foreach ((TrainConsistPreview preview, CompanyTrain train, TrainRoute route) in pages)
		{
			if (_gameState.TrainTypes.TryGetValue(train.TrainTypeId, out TrainType? trainType))
				SetServicePreview(preview, train, trainType, route);
		}
		// A focused train wins over the previous tab. For example, with previousTab 2 and the
		// focused train on tab 0, tab 0 is shown.
		if (_focusServiceTrainId is Guid focus)
			SelectServiceTab(focus);
		else if (previousTab >= 0 && previousTab < _serviceTabs.GetTabCount())
			_serviceTabs.CurrentTab = previousTab;
		// The handler is attached only after the tab is chosen above, so that programmatic
		// selection does not reach it and clear the focus.
		_serviceTabs.TabChanged += _ =>
		{
			// Choosing another service by hand ends the focus a depot link gave, so later rebuilds
			// keep the player's choice.
			_focusServiceTrainId = null;
			TutorialNavigationChanged?.Invoke();
		};
		// Fills every page's live labels and buttons once, straight after the build.
		foreach ((Guid serviceId, ServiceLiveControls controls) in _serviceCardControls)
			UpdateServicePage(serviceId, controls);
		BlockIfNotPresident();
	}

	private void RenderServiceAssignment()
	{
		if (_serviceList == null || _company == null) return;
		// Free trains are owned trains with no assigned service. Only routes with at least two
		// stops that are not pending deletion can be chosen, sorted by raw name in the current
		// culture.
		List<CompanyTrain> freeTrains = GetOwnedTrains().Where(train => GetAssignedService(train) == null).ToList();
		List<TrainRoute> routes = GetCompanyRoutes()
			.Where(route => !route.IsPendingDeletion && route.Stops.Count >= 2)
			.OrderBy(route => route.Name, StringComparer.CurrentCulture)
			.ToList();
		_serviceAssignmentHeading = DepotLabel("Assign a train to a route", 15, GameTheme.BrassBright);
		_serviceList.AddChild(_serviceAssignmentHeading);
		if (freeTrains.Count == 0 || routes.Count == 0)
		{
			// When both lists are empty, the message about trains is shown.
			_serviceList.AddChild(DepotLabel(
				freeTrains.Count == 0 ? "Every train already has a service." : "Save a route with at least two stops first.",
				13,
				GameTheme.MutedText));
			return;
		}

		var row = new HFlowContainer();
		row.AddThemeConstantOverride("h_separation", 10);
		row.AddThemeConstantOverride("v_separation", 8);
		_serviceList.AddChild(row);
		_serviceTrainSelect = new OptionButton { CustomMinimumSize = new Vector2(200, 0) };
		foreach (CompanyTrain train in freeTrains)
			_serviceTrainSelect.AddItem(GameLocalization.DomainText(train.Name));
		// FindIndex gives -1 when _assignmentTrainId is null or not among the free trains, and
		// Math.Max turns that into the first train.
		int trainIndex = Math.Max(0, freeTrains.FindIndex(train => train.Id == _assignmentTrainId));
		_serviceTrainSelect.Select(trainIndex);
		row.AddChild(_serviceTrainSelect);
		_serviceRouteSelect = new OptionButton { CustomMinimumSize = new Vector2(220, 0) };
		foreach (TrainRoute route in routes)
			_serviceRouteSelect.AddItem(GameLocalization.DomainText(route.Name));
		// Picks the route remembered for the train at the given index, or else the first route.
		// For example, if the train at index 1 remembers a route sorted third, option 2 is
		// selected.
		void SelectRouteFor(int index)
		{
			int routeIndex = index >= 0 && index < freeTrains.Count && _serviceDisplayedRoute.TryGetValue(freeTrains[index].Id, out Guid routeId)
				? routes.FindIndex(route => route.Id == routeId)
				: -1;
			_serviceRouteSelect!.Select(Math.Max(0, routeIndex));
		}
		SelectRouteFor(trainIndex);
		// Choosing another train re-picks the route remembered for it.
		_serviceTrainSelect.ItemSelected += index => SelectRouteFor((int)index);
		if (_emphasiseAssignmentRoute)
		{
			_serviceRouteSelect.AddThemeStyleboxOverride("normal", GameTheme.Panel(GameTheme.SurfaceSelected, GameTheme.BrassBright, 4, 2));
			OptionButton emphasised = _serviceRouteSelect;
			// Focus is taken in a deferred call, and only if the drop-down still exists and is
			// visible by then, since another render may have replaced it.
			Callable.From(() =>
			{
				if (IsInstanceValid(emphasised) && emphasised.IsVisibleInTree())
					emphasised.GrabFocus();
			}).CallDeferred();
			_emphasiseAssignmentRoute = false;
		}
		row.AddChild(_serviceRouteSelect);

		// Add needs a free operations slot. Add Stopped needs only the right to manage the
		// company.
		Button add = new()
		{
			Text = "Add Service",
			Disabled = !_canManageCompany || !_gameState.CanStartService(_company),
			TooltipText = _gameState.CanStartService(_company)
				? "Start the train on the route with the default orders."
				: "No operations slot is free; add the service stopped instead."
		};
		StyleDepotAction(add, new Color(0.1f, 0.26f, 0.14f, 0.96f), new Color(0.55f, 0.95f, 0.55f, 0.95f));
		add.Pressed += () => AssignSelectedTrain(freeTrains, routes, startImmediately: true);
		row.AddChild(add);
		Button addStopped = new()
		{
			Text = "Add Stopped",
			Disabled = !_canManageCompany,
			TooltipText = "Give the train the service without starting it, to set its orders first."
		};
		StyleDepotAction(addStopped, new Color(0.1f, 0.26f, 0.34f, 0.96f), new Color(0.6f, 0.9f, 1f, 0.95f));
		addStopped.Pressed += () => AssignSelectedTrain(freeTrains, routes, startImmediately: false);
		row.AddChild(addStopped);
		_tutorialServiceStartControl = add;
	}

	/// <summary>
	/// The lists are the ones captured when the drop-downs were filled, so option indices map
	/// straight onto them. Out-of-range indices, such as -1 when nothing is selected, are ignored.
	/// </summary>
	private void AssignSelectedTrain(List<CompanyTrain> trains, List<TrainRoute> routes, bool startImmediately)
	{
		if (_company == null || _serviceTrainSelect == null || _serviceRouteSelect == null)
			return;
		int trainIndex = _serviceTrainSelect.Selected;
		int routeIndex = _serviceRouteSelect.Selected;
		if (trainIndex < 0 || trainIndex >= trains.Count || routeIndex < 0 || routeIndex >= routes.Count)
			return;
		Guid trainId = trains[trainIndex].Id;
		// Only on success is the pending assignment and its remembered route forgotten, and the
		// train focused so the rebuild opens its new service tab. On failure the selection state
		// is kept.
		if (SendCommand(new AssignTrainServiceCommand(_company.Id, trainId, routes[routeIndex].Id, startImmediately), "assign_service"))
		{
			_assignmentTrainId = null;
			_serviceDisplayedRoute.Remove(trainId);
			_focusServiceTrainId = trainId;
		}
	}

	/// <summary>
	/// The status, journey, load, financial and route-check labels start empty and are filled by
	/// UpdateServicePage. The preview is handed back so the caller can fill it after the page
	/// enters the tree.
	/// </summary>
	private VBoxContainer CreateServicePage(TrainService service, CompanyTrain train, TrainRoute route, int tabIndex, out TrainConsistPreview preview)
	{
		var page = new VBoxContainer { Name = train.Id.ToString("N"), SizeFlagsHorizontal = SizeFlags.ExpandFill };
		page.AddThemeConstantOverride("separation", 10);
		Guid serviceId = service.Id;
		Guid trainId = train.Id;

		Label status = DepotLabel("", 15, GameTheme.Text);
		Label journey = DepotLabel("", 14, GameTheme.MutedText);
		Label load = DepotLabel("", 14, GameTheme.MutedText);
		Label financial = DepotLabel("", 14, GameTheme.MutedText);
		Label routeCheck = DepotLabel("", 13, GameTheme.MutedText);
		page.AddChild(status);
		page.AddChild(journey);
		preview = new TrainConsistPreview
		{
			CustomMinimumSize = new Vector2(260, 72),
			SizeFlagsHorizontal = SizeFlags.ExpandFill
		};
		page.AddChild(preview);
		page.AddChild(load);
		page.AddChild(financial);
		page.AddChild(routeCheck);

		var actions = new HFlowContainer();
		actions.AddThemeConstantOverride("h_separation", 10);
		actions.AddThemeConstantOverride("v_separation", 8);
		page.AddChild(actions);
		Button toggle = new() { Text = "Stop at Next" };
		StyleDepotAction(toggle, new Color(0.1f, 0.26f, 0.14f, 0.96f), new Color(0.55f, 0.95f, 0.55f, 0.95f));
		// One button both starts and stops the service. SetServiceRunning chooses which from the
		// service's current IsRunning.
		toggle.Pressed += () => SetServiceRunning(serviceId);
		actions.AddChild(toggle);
		Button returnButton = new() { Text = "Return to Previous", TooltipText = "Reverse to the stop the train last left and stop there." };
		StyleDepotAction(returnButton, new Color(0.1f, 0.26f, 0.34f, 0.96f), new Color(0.6f, 0.9f, 1f, 0.95f));
		returnButton.Pressed += () => ReturnToPreviousStop(serviceId);
		actions.AddChild(returnButton);
		Button dumpCargo = new() { Text = "Clear Cargo" };
		StyleDepotAction(dumpCargo, new Color(0.26f, 0.2f, 0.08f, 0.96f), new Color(0.95f, 0.8f, 0.4f, 0.95f));
		dumpCargo.Pressed += () =>
		{
			if (_company != null)
				SendCommand(new ClearTrainCargoCommand(_company.Id, trainId));
		};
		actions.AddChild(dumpCargo);
		// This button exists only if the warning was present when the page was built.
		// UpdateServicePage never adds or removes it, so it changes only on a rebuild.
		if (train.HasCargoBuyerWarning)
		{
			Button continueButton = new()
			{
				Text = "Keep Cargo and Continue",
				Disabled = !_canManageCompany,
				TooltipText = train.LastLoadWarning ?? ""
			};
			StyleDepotAction(continueButton, new Color(0.1f, 0.26f, 0.34f, 0.96f), new Color(0.6f, 0.9f, 1f, 0.95f));
			continueButton.Pressed += () =>
			{
				if (_company != null)
					SendCommand(new ContinueTrainAfterCargoWarningCommand(_company.Id, trainId));
			};
			actions.AddChild(continueButton);
		}
		Button remove = new()
		{
			Text = "Remove Service",
			Disabled = !_canManageCompany || service.IsStoppingAtNextStop,
			TooltipText = "Take the train off this route. It returns to the depot's idle trains."
		};
		StyleDepotAction(remove, new Color(0.26f, 0.1f, 0.1f, 0.96f), new Color(0.95f, 0.5f, 0.45f, 0.95f));
		remove.Pressed += () =>
		{
			if (_company != null)
				SendCommand(new RemoveTrainServiceCommand(_company.Id, serviceId), "remove_service");
		};
		actions.AddChild(remove);

		// Route, wait, schedule and order edits are locked while the service is stopping at its
		// next stop, or when the player cannot manage the company.
		bool editable = _canManageCompany && !service.IsStoppingAtNextStop;
		var routeRow = new HFlowContainer();
		routeRow.AddThemeConstantOverride("h_separation", 10);
		page.AddChild(routeRow);
		routeRow.AddChild(DepotLabel("Route", 14, GameTheme.MutedText));
		// The current route is kept in the list even if it is pending deletion or has too few
		// stops, so that Select below finds it.
		List<TrainRoute> routes = GetCompanyRoutes()
			.Where(candidate => candidate.Id == route.Id || (!candidate.IsPendingDeletion && candidate.Stops.Count >= 2))
			.OrderBy(candidate => candidate.Name, StringComparer.CurrentCulture)
			.ToList();
		OptionButton routeSelect = new() { CustomMinimumSize = new Vector2(220, 0), Disabled = !editable };
		foreach (TrainRoute candidate in routes)
			routeSelect.AddItem(GameLocalization.DomainText(candidate.Name));
		routeSelect.Select(routes.FindIndex(candidate => candidate.Id == route.Id));
		// Picking the route the service already runs changes nothing.
		routeSelect.ItemSelected += index =>
		{
			if (index >= 0 && index < routes.Count && routes[(int)index].Id != route.Id)
				ChangeServiceRoute(serviceId, routes[(int)index]);
		};
		routeRow.AddChild(routeSelect);
		routeRow.AddChild(DepotLabel("Longest wait to fill", 14, GameTheme.MutedText));
		// The tooltip shows the service's actual wait, which need not be one of the offered
		// options.
		OptionButton waitSelect = new() { Disabled = !editable, TooltipText = $"Now {service.MaxLoadingWaitSeconds:0} s at each stop." };
		foreach (int seconds in WaitLimitSeconds)
			waitSelect.AddItem($"{seconds} s");
		waitSelect.Select(GetWaitLimitOptionIndex((int)Math.Round(service.MaxLoadingWaitSeconds)));
		waitSelect.ItemSelected += index => SetServiceWaitLimit(serviceId, WaitLimitSeconds[(int)index]);
		routeRow.AddChild(waitSelect);

		page.AddChild(DepotLabel("Departure at each stop", 14, GameTheme.BrassBright));
		var grid = new ScheduleDayGrid { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		page.AddChild(grid);
		// The wait is rounded to whole seconds for the policy labels.
		int wait = (int)Math.Round(service.MaxLoadingWaitSeconds);
		// There is one grid column per leg, named after the stop the leg starts from. A per-leg
		// rule's policy overrides the service default. The current leg is marked only while the
		// service runs, and -1 otherwise.
		grid.SetSchedule(
			route.Legs.Select(leg => GameLocalization.DomainText(route.Stops[leg.FromStopIndex].Name)).ToList(),
			route.Legs.Select((_, legIndex) => service.DepartureRulesByLegIndex.TryGetValue(legIndex, out TrainDepartureRule? rule)
				? rule.DeparturePolicy
				: service.DeparturePolicy).ToList(),
			service.IsRunning ? train.CurrentLegIndex : -1,
			policy => GetDeparturePolicyLabel(policy, wait));
		grid.Disabled = !editable;
		grid.PolicyChanged += (legIndex, policy) => SetServiceDeparturePolicy(serviceId, legIndex, policy);
		_serviceScheduleGrids[service.Id] = grid;

		CheckBox individual = new()
		{
			Text = "Set orders for each carriage",
			ButtonPressed = _individualCarriageServiceIds.Contains(service.Id),
			Disabled = !_canManageCompany
		};
		// Toggling rebuilds only this page's schedule list, not the whole tab.
		individual.Toggled += pressed =>
		{
			if (pressed)
				_individualCarriageServiceIds.Add(serviceId);
			else
				_individualCarriageServiceIds.Remove(serviceId);
			RenderLater(() => RenderServiceSchedule(serviceId));
		};
		page.AddChild(individual);
		// Only the first page's checkbox becomes the tutorial target.
		_tutorialIndividualCarriagesControl ??= individual;
		var schedule = new ScheduleListPanel();
		page.AddChild(schedule);
		_serviceScheduleLists[service.Id] = schedule;
		schedule.OrderChanged += (legIndex, carriageIds, order) => SetServiceOrders(serviceId, legIndex, carriageIds, order);
		FillServiceSchedule(schedule, service, train, route, editable);

		// The train and route ids are fixed here, and UpdateServicePage looks them up afresh on
		// each refresh. A route change therefore shows up only after a rebuild.
		var controls = new ServiceLiveControls(
			train.Id, route.Id, status, journey, load, financial, routeCheck, preview,
			toggle, returnButton, routeSelect, dumpCargo, _serviceTabs!, tabIndex);
		_serviceCardControls[service.Id] = controls;
		_serviceDisplayedTab[train.Id] = tabIndex;
		_serviceLiveValueControls.Add((status, train, () => UpdateServicePage(serviceId, controls)));
		return page;
	}

	private void FillServiceSchedule(ScheduleListPanel schedule, TrainService service, CompanyTrain train, TrainRoute route, bool editable)
	{
		schedule.Disabled = !editable;
		schedule.SetSchedule(
			_gameState,
			route,
			train,
			service,
			_individualCarriageServiceIds.Contains(service.Id),
			GetCarriageKindLabel,
			GetCarriageOrderLabel,
			GetLoadTypeOptionLabel);
	}

	/// <summary>
	/// Refreshes one schedule list in place. It exits if the page is gone or the service, train or
	/// route can no longer be found.
	/// </summary>
	private void RenderServiceSchedule(Guid serviceId)
	{
		if (!_serviceScheduleLists.TryGetValue(serviceId, out ScheduleListPanel? schedule) || !IsInstanceValid(schedule))
			return;
		TrainService? service = _gameState.TrainServices.FirstOrDefault(candidate => candidate.Id == serviceId);
		CompanyTrain? train = service == null ? null : _gameState.CompanyTrains.FirstOrDefault(candidate => candidate.Id == service.CompanyTrainId);
		TrainRoute? route = service == null ? null : FindRoute(service.TrainRouteId);
		if (service == null || train == null || route == null)
			return;
		FillServiceSchedule(schedule, service, train, route, _canManageCompany && !service.IsStoppingAtNextStop);
	}

	/// <summary>
	/// Recomputes every live label and button from current state. It runs once after a build and
	/// again through the _serviceLiveValueControls entry.
	/// </summary>
	private void UpdateServicePage(Guid serviceId, ServiceLiveControls controls)
	{
		TrainService? service = _gameState.TrainServices.FirstOrDefault(candidate => candidate.Id == serviceId);
		CompanyTrain? train = _gameState.CompanyTrains.FirstOrDefault(candidate => candidate.Id == controls.TrainId);
		TrainRoute? route = FindRoute(controls.RouteId);
		if (service == null || train == null || route == null)
			return;

		controls.StatusLabel.Text = $"{GetRunStateText(train, service, route)}. {GetServiceFlagsText(service, route)}";
		// The stop index is clamped into the route. For example, a CurrentStopIndex of 5 on a
		// 3-stop route shows "Stop 3 of 3".
		int stopIndex = route.Stops.Count == 0 ? 0 : Math.Clamp(train.CurrentStopIndex, 0, route.Stops.Count - 1);
		controls.JourneyLabel.Text = route.Stops.Count == 0
			? "The route has no stops."
			: $"Stop {stopIndex + 1} of {route.Stops.Count}: {GameLocalization.DomainText(route.Stops[stopIndex].Name)}  •  {string.Join(" → ", route.Stops.Select(stop => GameLocalization.DomainText(stop.Name)))}";
		int releasable = TrainStateMachine.GetReleasableCargoQuantity(train);
		controls.LoadLabel.Text = $"Load {FormatTrainLoad(train)}  •  {FormatTrainCapacity(train)}";
		// Costs add operating costs and cargo purchases together. Profit is the service's own
		// LifetimeProfit value.
		controls.FinancialLabel.Text =
			$"Revenue {FormatCurrencyForPanel(service.LifetimeRevenue)}  •  Costs {FormatCurrencyForPanel(service.LifetimeOperatingCosts + service.LifetimeCargoPurchaseCosts)}  •  Profit {FormatCurrencyForPanel(service.LifetimeProfit)}";
		TrainRouteValidationResult check = GetRouteCheck(train, route, service);
		controls.RouteCheckLabel.Text = check.Message;
		// The message is green when the train can reach its next destination and red otherwise.
		controls.RouteCheckLabel.AddThemeColorOverride("font_color", check.CanReachNextDestination ? GameTheme.Success : GameTheme.Danger);

		// The button has three texts: stopping (locked), running (offers a stop) and stopped
		// (offers a start).
		controls.ToggleButton.Text = service.IsStoppingAtNextStop
			? "Stopping at Next Stop"
			: service.IsRunning ? "Stop at Next" : "Start Service";
		controls.ToggleButton.Disabled = !_canManageCompany || service.IsStoppingAtNextStop;
		controls.ToggleButton.TooltipText = service.IsRunning
			? "A moving train finishes at its next stop; a standing train stops where it is."
			: _company != null && !_gameState.CanStartService(_company)
				? "No operations slot is free."
				: "Run the service.";
		controls.ReturnButton.Disabled = !_canManageCompany || !CanReturnToPreviousStop(train, service);
		controls.DumpCargoButton.Text = releasable > 0 ? $"Clear Cargo ({releasable})" : "Clear Cargo";
		// Clearing cargo is blocked when nothing is releasable, or while the train is running or
		// positioning to the route start.
		controls.DumpCargoButton.Disabled = !_canManageCompany || releasable <= 0
			|| train.RunState is TrainRunState.Running or TrainRunState.PositioningToRouteStart;
		controls.DumpCargoButton.TooltipText = "Dump everything aboard. Company freight returns part of what it cost.";
		// The preview is redrawn only while it is processing.
		if (controls.Preview.IsProcessing() && _gameState.TrainTypes.TryGetValue(train.TrainTypeId, out TrainType? trainType))
			SetServicePreview(controls.Preview, train, trainType, route);
	}

	private void SetServiceRunning(Guid serviceId)
	{
		TrainService? service = _gameState.TrainServices.FirstOrDefault(candidate => candidate.Id == serviceId);
		if (service == null || _company == null)
			return;
		// The command asks for the opposite of the current state: a stopped service is started and
		// a running one is stopped.
		bool start = !service.IsRunning;
		SendCommand(new SetTrainServiceRunningCommand(_company.Id, serviceId, start), start ? "start_service" : "stop_service");
	}

	private void ReturnToPreviousStop(Guid serviceId)
	{
		if (_company != null)
			SendCommand(new ReturnTrainToPreviousStopCommand(_company.Id, serviceId));
	}

	/// <summary>
	/// Changes the orders of the given carriages on one leg, working on a copy of the service that
	/// is then sent as an update.
	/// </summary>
	private void SetServiceOrders(Guid serviceId, int legIndex, IReadOnlyList<Guid> carriageIds, CarriageLegOrder order)
	{
		TrainService? service = _gameState.TrainServices.FirstOrDefault(candidate => candidate.Id == serviceId);
		CompanyTrain? train = service == null ? null : _gameState.CompanyTrains.FirstOrDefault(candidate => candidate.Id == service.CompanyTrainId);
		TrainRoute? route = service == null ? null : FindRoute(service.TrainRouteId);
		if (service == null || train == null || route == null || _company == null)
			return;
		TrainService edited = CopyService(service);
		// A leg with no orders yet first gets default orders for every carriage, so the update
		// covers the whole consist. For example, with 3 carriages and 1 chosen, 2 defaults and 1
		// new order are sent.
		if (!edited.OrdersByLegIndex.TryGetValue(legIndex, out Dictionary<Guid, CarriageLegOrder>? legOrders))
		{
			legOrders = train.Carriages.ToDictionary(
				carriage => carriage.Id,
				carriage => TrainLoadoutService.CreateDefaultOrder(_gameState, _company.Id, route, legIndex, carriage));
			edited.OrdersByLegIndex[legIndex] = legOrders;
		}
		foreach (Guid carriageId in carriageIds)
			legOrders[carriageId] = CopyOrder(order);
		// An order set for one carriage on its own is remembered by the carriage's place in the
		// consist.
		if (carriageIds.Count == 1)
		{
			// Positions at or beyond CarriageLimit are not remembered.
			int position = train.Carriages.FindIndex(carriage => carriage.Id == carriageIds[0]);
			if (position >= 0 && position < CarriageLimit)
				_carriageOrders[position] = order.Order;
		}
		SendCommand(new UpdateTrainServiceCommand(_company.Id, edited), "update_service_orders");
	}

	private void SetServiceDeparturePolicy(Guid serviceId, int legIndex, ServiceDeparturePolicy policy)
	{
		TrainService? service = _gameState.TrainServices.FirstOrDefault(candidate => candidate.Id == serviceId);
		if (service == null || _company == null)
			return;
		TrainService edited = CopyService(service);
		// The rule is taken from the copy, not from the live service, so the change travels only
		// in the sent update.
		TrainDepartureRule rule = edited.GetDepartureRule(legIndex);
		rule.DeparturePolicy = policy;
		SendCommand(new UpdateTrainServiceCommand(_company.Id, edited), "update_service_departures");
	}

	private void SetServiceWaitLimit(Guid serviceId, int seconds)
	{
		TrainService? service = _gameState.TrainServices.FirstOrDefault(candidate => candidate.Id == serviceId);
		if (service == null || _company == null)
			return;
		TrainService edited = CopyService(service);
		// The limit is set on the service default and on every per-leg rule, so no leg keeps an
		// older limit.
		edited.MaxLoadingWaitSeconds = seconds;
		foreach (TrainDepartureRule rule in edited.DepartureRulesByLegIndex.Values)
			rule.MaxLoadingWaitSeconds = seconds;
		SendCommand(new UpdateTrainServiceCommand(_company.Id, edited), "update_service_departures");
	}

	/// <summary>
	/// Moves the service to another route. Its orders start again from the defaults for the new
	/// route's legs.
	/// </summary>
	private void ChangeServiceRoute(Guid serviceId, TrainRoute route)
	{
		TrainService? service = _gameState.TrainServices.FirstOrDefault(candidate => candidate.Id == serviceId);
		CompanyTrain? train = service == null ? null : _gameState.CompanyTrains.FirstOrDefault(candidate => candidate.Id == service.CompanyTrainId);
		if (service == null || train == null || _company == null)
			return;
		// Per-leg departure rules are dropped, so every leg falls back to the service's
		// DeparturePolicy. Orders are rebuilt as defaults for each of the new route's legs, and
		// the name uses the raw train and route names.
		TrainService edited = CopyService(service);
		edited.TrainRouteId = route.Id;
		edited.Name = $"{train.Name} on {route.Name}";
		edited.DepartureRulesByLegIndex = new Dictionary<int, TrainDepartureRule>();
		edited.OrdersByLegIndex = new Dictionary<int, Dictionary<Guid, CarriageLegOrder>>();
		for (int legIndex = 0; legIndex < route.Legs.Count; legIndex++)
		{
			int leg = legIndex;
			edited.OrdersByLegIndex[leg] = train.Carriages.ToDictionary(
				carriage => carriage.Id,
				carriage => TrainLoadoutService.CreateDefaultOrder(_gameState, _company.Id, route, leg, carriage));
		}
		SendCommand(new UpdateTrainServiceCommand(_company.Id, edited), "change_service_route");
	}

	/// <summary>
	/// The service as a new object with its own order and rule dictionaries, since the rules take
	/// the dictionaries of an update over as they are.
	/// </summary>
	private static TrainService CopyService(TrainService service) => new()
	{
		Id = service.Id,
		CompanyId = service.CompanyId,
		TrainRouteId = service.TrainRouteId,
		CompanyTrainId = service.CompanyTrainId,
		Name = service.Name,
		IsEnabled = service.IsEnabled,
		IsRunning = service.IsRunning,
		DeparturePolicy = service.DeparturePolicy,
		MaxLoadingWaitSeconds = service.MaxLoadingWaitSeconds,
		OrdersByLegIndex = service.OrdersByLegIndex.ToDictionary(
			leg => leg.Key,
			leg => leg.Value.ToDictionary(order => order.Key, order => CopyOrder(order.Value))),
		DepartureRulesByLegIndex = service.DepartureRulesByLegIndex.ToDictionary(
			rule => rule.Key,
			rule => new TrainDepartureRule
			{
				DeparturePolicy = rule.Value.DeparturePolicy,
				MaxLoadingWaitSeconds = rule.Value.MaxLoadingWaitSeconds
			}),
		CreatedYear = service.CreatedYear
	};

	/// <summary>
	/// Copies the four order settings into a new object, so a change to the copy does not reach the
	/// original order.
	/// </summary>
	private static CarriageLegOrder CopyOrder(CarriageLegOrder order) => new()
	{
		Order = order.Order,
		LoadType = order.LoadType,
		KeepExcessCargo = order.KeepExcessCargo,
		LimitPurchasesToNextStopCapacity = order.LimitPurchasesToNextStopCapacity
	};
}
