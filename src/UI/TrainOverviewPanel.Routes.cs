/*
 * Keeps one route draft in fields shared by the Routes tab builder and by the public map methods
 * the map calls. A map session starts by capturing a backup of the whole draft, then hides the
 * panel and raises MapRouteRequested. It ends through CompleteMapRouteDraft or
 * CancelMapRouteDraft, which clear the session flags and reopen the panel on a chosen tab. Saving
 * builds a TrainRoute from the draft and sends SaveTrainRouteCommand; a quick route then sends
 * AssignTrainServiceCommand for its train. Stops are cloned whenever they enter or leave the
 * draft, so the draft, the originals and the backup never share stop objects.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Trains;
using ValteBex.World;
using static Godot.Control;

namespace ValteBex.UI;

/// <summary>
/// Route planning: the route draft edited in the Routes tab or on the map, the company's saved
/// routes, and quick routes made for one idle train.
/// </summary>
public partial class TrainOverviewPanel
{
	/// <summary>
	/// Stops in calling order. The map's route locations and every stop index used here refer to
	/// this list.
	/// </summary>
	private readonly List<TrainScheduleStop> _draftRouteStops = [];
	private string _draftRouteName = "";
	/// <summary>
	/// Non-null while a saved route is being edited. BuildDraftRoute reuses it as the route id, so
	/// saving replaces that route.
	/// </summary>
	private Guid? _draftRouteId;
	private TrainRoutePattern _draftRoutePattern = TrainRoutePattern.Circular;
	// The saved stops of the route being edited, which Reset puts back.
	private readonly List<TrainScheduleStop> _draftOriginalStops = [];
	private TrainRoutePattern _draftOriginalPattern = TrainRoutePattern.Circular;
	private DraftBackup? _mapDraftBackup;
	/// <summary>
	/// The tab to reopen when a map session ends. It is 1 for a train's route or a quick route, 2
	/// for Create on Map, and the visible tab for Edit on Map.
	/// </summary>
	private int _mapDraftReturnTab = 2;
	// The idle train a map draft is being made for, and the train whose finished quick route
	// waits for the player to choose how its service starts.
	private Guid? _quickRouteTrainId;
	/// <summary>
	/// Set only when a quick route is completed. It is cleared by ClearDraftRoute and
	/// LoadRouteIntoDraft, and restored from a backup.
	/// </summary>
	private Guid? _quickRouteReadyTrainId;

	/// <summary>
	/// The whole route draft as it stood before a map session, so cancelling can put it back.
	/// </summary>
	private sealed record DraftBackup(
		List<TrainScheduleStop> Stops,
		string Name,
		Guid? RouteId,
		TrainRoutePattern Pattern,
		List<TrainScheduleStop> OriginalStops,
		TrainRoutePattern OriginalPattern,
		bool AutoName,
		bool WasExisting,
		string OriginalName,
		Guid? QuickRouteReadyTrainId);

	/// <summary>
	/// Built fresh on each read, so callers get a copy and cannot change the draft through it.
	/// </summary>
	public IReadOnlyList<HexCoordinate> MapRouteLocations => _draftRouteStops.Select(stop => stop.Location).ToList();

	/// <summary>
	/// The draft as telemetry records it; null when there is no draft.
	/// </summary>
	public object? TelemetryRouteDraft => HasDraftRoute
		? new
		{
			name = _draftRouteName,
			route = _draftRouteId,
			pattern = _draftRoutePattern.ToString(),
			stops = _draftRouteStops.Select(stop => stop.Name).ToArray(),
			onMap = _mapRouteDraftActive
		}
		: null;

	/// <summary>
	/// The stops the company could use at a hex: a city or factory on its network, or one of its
	/// own warehouses there.
	/// </summary>
	public IReadOnlyList<MapRouteStopChoice> GetMapRouteStopChoices(HexCoordinate coordinate)
	{
		// Passes the coordinate through, so only options on that hex are returned.
		return GetRouteStopOptions(coordinate)
			.Select(option => new MapRouteStopChoice(option.Kind, option.Id, option.Label, coordinate))
			.ToList();
	}

	public int? FindMapRouteStopIndex(HexCoordinate coordinate)
	{
		// Finds the first stop at the hex and turns the -1 of FindIndex into null.
		int index = _draftRouteStops.FindIndex(stop => stop.Location == coordinate);
		return index < 0 ? null : index;
	}

	/// <summary>
	/// Adds the chosen stop to the draft. Choosing the stop just added, or the first stop, again
	/// finishes the route once it has a destination.
	/// </summary>
	public MapRouteSelectionResult SelectMapRouteStop(MapRouteStopChoice choice, out string message)
	{
		message = "";
		// Only a live map session with a bound company accepts stops.
		if (!_mapRouteDraftActive || _company == null)
		{
			message = "No route is being planned on the map.";
			return MapRouteSelectionResult.Rejected;
		}

		// The choice is resolved again against the current stop options, so a choice that no
		// longer qualifies, for example off the network, is refused.
		TrainScheduleStop? stop = CreateStopForChoice(choice);
		if (stop == null)
		{
			message = $"{choice.Label} cannot be a stop of this route.";
			return MapRouteSelectionResult.Rejected;
		}

		// Choosing the stop just added again, or the first stop of a route that already has a
		// destination, finishes the route; a circular route returns to its first stop by itself.
		if ((_draftRouteStops.Count > 0 && SameStop(_draftRouteStops[^1], stop))
			|| (_draftRouteStops.Count >= 2 && SameStop(_draftRouteStops[0], stop)))
		{
			// With stops [A, B], choosing B or A again asks CanCompleteMapRouteDraft whether the
			// route can finish. With only [A], choosing A again falls in the first test as well.
			if (CanCompleteMapRouteDraft)
				return MapRouteSelectionResult.Completed;
			message = GameLocalization.Text("TRAIN_ROUTE_MAP_NEEDS_DESTINATION");
			return MapRouteSelectionResult.Rejected;
		}

		// A stop equal to a middle stop is still added. For example, [A, B, C] plus B gives [A, B,
		// C, B].
		_draftRouteStops.Add(stop);
		ApplyDraftAutoName();
		return MapRouteSelectionResult.Added;
	}

	/// <summary>
	/// Moves a dragged stop of the draft to the chosen stop. Dropping it on a hex another stop of
	/// the route already uses merges the two, removing the dragged one.
	/// </summary>
	public bool ApplyMapRouteStopDrag(int fromIndex, MapRouteStopChoice choice, out string message)
	{
		message = "";
		// The index comes from the map at drag start, so it is checked against the current draft.
		if (!_mapRouteDraftActive || fromIndex < 0 || fromIndex >= _draftRouteStops.Count)
		{
			message = "That stop is no longer part of the route.";
			return false;
		}

		// Matches by hex only, ignoring kind, so any other stop on the target hex counts as a
		// merge.
		int existingIndex = FindOtherStopIndexAt(fromIndex, choice.Location);
		if (existingIndex >= 0)
		{
			// A merge must leave at least two stops, so with [A, B], dragging B onto A is refused.
			if (_draftRouteStops.Count <= 2)
			{
				message = "A route needs at least two stops.";
				return false;
			}
			string removed = _draftRouteStops[fromIndex].Name;
			// For example, [A, B, C] with C dropped on A's hex becomes [A, B], and the message
			// names C and the chosen label.
			_draftRouteStops.RemoveAt(fromIndex);
			ApplyDraftAutoName();
			message = $"{removed} merged into {choice.Label}.";
			return true;
		}

		TrainScheduleStop? stop = CreateStopForChoice(choice);
		if (stop == null)
		{
			message = $"{choice.Label} cannot be a stop of this route.";
			return false;
		}
		// Dropping a stop where it already is changes nothing and returns false with an empty
		// message.
		if (SameStop(stop, _draftRouteStops[fromIndex]))
			return false;

		_draftRouteStops[fromIndex] = stop;
		ApplyDraftAutoName();
		return true;
	}

	/// <summary>
	/// Mirrors ApplyMapRouteStopDrag: a hover over another stop's hex previews the merge by
	/// dropping the dragged stop, and any other hex previews a move. Whether a stop can be made at
	/// the hovered hex is not checked here. An index out of range returns the locations unchanged.
	/// </summary>
	public IReadOnlyList<HexCoordinate> GetMapRouteDragPreviewLocations(int fromIndex, HexCoordinate hovered)
	{
		List<HexCoordinate> locations = _draftRouteStops.Select(stop => stop.Location).ToList();
		if (fromIndex < 0 || fromIndex >= locations.Count)
			return locations;
		if (FindOtherStopIndexAt(fromIndex, hovered) >= 0)
			locations.RemoveAt(fromIndex);
		else
			locations[fromIndex] = hovered;
		return locations;
	}

	/// <summary>
	/// Puts the saved stops of the route being edited back into the draft. Map editing carries on.
	/// </summary>
	public bool ResetMapRouteDraft()
	{
		// Reset applies only to a saved route being edited on the map; for a new route it does
		// nothing.
		if (!_mapRouteDraftActive || !_mapRouteEditingExisting)
			return false;
		_draftRouteStops.Clear();
		// The originals are cloned again, so later edits leave them intact and Reset can be used
		// repeatedly.
		_draftRouteStops.AddRange(_draftOriginalStops.Select(CloneStop));
		_draftRoutePattern = _draftOriginalPattern;
		// The name goes back to the saved one, while the auto-name flag is left as it is.
		_draftRouteName = _draftOriginalName;
		return true;
	}

	/// <summary>
	/// Ends map drafting. With restoreOriginal the draft goes back to how it was before the map
	/// session and the depot reopens; without it the map draft is dropped and the depot stays
	/// closed.
	/// </summary>
	public void CancelMapRouteDraft(bool restoreOriginal)
	{
		if (!_mapRouteDraftActive)
			return;
		// The session flags are cleared before the draft is touched and before RouteEditCancelled
		// is raised, so handlers see the session as ended.
		_mapRouteDraftActive = false;
		_mapRouteEditingExisting = false;
		_quickRouteTrainId = null;
		if (restoreOriginal)
			RestoreDraftBackup();
		else
			ClearDraftRoute();
		// The backup belongs to one session and is dropped whichever path was taken.
		_mapDraftBackup = null;
		RouteEditCancelled?.Invoke();
		if (restoreOriginal)
			ReopenAfterMapDraft(_mapDraftReturnTab);
	}

	/// <summary>
	/// Finishes map drafting. An edited saved route is saved at once; a quick route waits on its
	/// train's card for the player to start the service; a new route stays in the Routes tab to be
	/// named and saved.
	/// </summary>
	public void CompleteMapRouteDraft()
	{
		if (!_mapRouteDraftActive)
			return;
		// Copied into locals because the fields are reset below, before the branches that need
		// them.
		bool editingExisting = _mapRouteEditingExisting;
		Guid? quickTrainId = _quickRouteTrainId;
		_mapRouteDraftActive = false;
		_mapRouteEditingExisting = false;
		_quickRouteTrainId = null;
		_mapDraftBackup = null;
		// On success the draft is cleared. If the save is refused the draft is kept for
		// correction, and the panel reopens either way.
		if (editingExisting && _draftRouteId != null)
		{
			if (SaveDraftRoute() != null)
				ClearDraftRoute();
			ReopenAfterMapDraft(_mapDraftReturnTab);
			return;
		}
		// A quick route keeps its draft and records the ready train, then reopens on tab 1.
		if (quickTrainId is Guid trainId)
		{
			_quickRouteReadyTrainId = trainId;
			ReopenAfterMapDraft(1);
			return;
		}
		ReopenAfterMapDraft(2);
	}

	/// <summary>
	/// Opens the route of the train's service on the map for editing.
	/// </summary>
	public void BeginMapRouteEdit(GameState state, Company company, Guid trainId, bool canManageCompany)
	{
		Bind(state, company, canManageCompany);
		// The train must belong to the given company; a train of another company counts as not
		// found.
		CompanyTrain? train = state.CompanyTrains.FirstOrDefault(candidate => candidate.Id == trainId && candidate.CompanyId == company.Id);
		TrainService? service = train == null ? null : GetAssignedService(train);
		TrainRoute? route = service == null ? null : FindRoute(service.TrainRouteId);
		// The message names the first problem in this order: no route, pending deletion, not
		// president. A non-president viewing a route being deleted sees the deletion message. The
		// panel still opens normally.
		if (route == null || !canManageCompany || route.IsPendingDeletion)
		{
			DebugMessage?.Invoke(route == null
				? $"{train?.Name ?? "This train"} has no route to edit."
				: route.IsPendingDeletion ? $"{route.Name} is being deleted." : "Only the company president can edit routes.");
			Open(state, company, canManageCompany);
			return;
		}
		// Edits started from a train come back to tab 1.
		_mapDraftReturnTab = 1;
		BeginExistingRouteMapEdit(route);
	}

	/// <summary>
	/// Starts a map draft for one idle train: the player picks its first stop on the map.
	/// </summary>
	public void BeginQuickRoute(Guid trainId)
	{
		if (_company == null || !_canManageCompany)
			return;
		// The backup is taken before the draft is cleared, so cancelling brings back whatever the
		// Routes tab held.
		CaptureDraftBackup();
		ClearDraftRoute();
		_quickRouteTrainId = trainId;
		_quickRouteReadyTrainId = null;
		_mapDraftReturnTab = 1;
		StartMapDraft(editingExisting: false);
	}

	private void BeginExistingRouteMapEdit(TrainRoute route)
	{
		if (_company == null || !_canManageCompany)
			return;
		// The current tab is remembered only while the panel is shown; otherwise the earlier
		// return tab stays.
		if (_tabs != null && Visible)
			_mapDraftReturnTab = _tabs.CurrentTab;
		CaptureDraftBackup();
		LoadRouteIntoDraft(route);
		StartMapDraft(editingExisting: true);
	}

	/// <summary>
	/// The Routes tab's Create on Map: an empty draft starts at the chosen first stop; a draft
	/// already begun carries on from its last stop.
	/// </summary>
	private void BeginNewRouteMapDraft(RouteStopOption? start)
	{
		if (_company == null || !_canManageCompany)
			return;
		_mapDraftReturnTab = 2;
		CaptureDraftBackup();
		// The chosen start is added only to an empty draft, and only when a stop can be made from
		// it.
		if (_draftRouteStops.Count == 0 && start != null && CreateStop(start) is { } firstStop)
			_draftRouteStops.Add(firstStop);
		_quickRouteTrainId = null;
		// A draft already loaded from a saved route is treated as an edit, so completing it on the
		// map saves it at once.
		StartMapDraft(editingExisting: _draftRouteId != null);
	}

	private void StartMapDraft(bool editingExisting)
	{
		_mapRouteDraftActive = true;
		_mapRouteEditingExisting = editingExisting;
		_showAddStopPicker = false;
		// The panel is hidden before MapRouteRequested is raised.
		HideAndSave();
		MapRouteRequested?.Invoke();
	}

	private void ReopenAfterMapDraft(int tab)
	{
		if (_company == null || _gameState == null)
			return;
		Open(_gameState, _company, _canManageCompany);
		// The tab is switched only when the index exists, so a bad index just leaves the tab Open
		// chose.
		if (_tabs != null && tab >= 0 && tab < _tabs.GetTabCount())
			_tabs.CurrentTab = tab;
	}

	private void CaptureDraftBackup()
	{
		// Every stop list is cloned, so changes made during the map session cannot reach the
		// backup.
		_mapDraftBackup = new DraftBackup(
			_draftRouteStops.Select(CloneStop).ToList(),
			_draftRouteName,
			_draftRouteId,
			_draftRoutePattern,
			_draftOriginalStops.Select(CloneStop).ToList(),
			_draftOriginalPattern,
			_autoNameDraftRoute,
			_draftRouteWasExisting,
			_draftOriginalName,
			_quickRouteReadyTrainId);
	}

	private void RestoreDraftBackup()
	{
		// With no backup, cancelling leaves an empty draft.
		if (_mapDraftBackup is not { } backup)
		{
			ClearDraftRoute();
			return;
		}
		_draftRouteStops.Clear();
		// The backup lists are taken over without cloning; the only caller here drops the backup
		// right after.
		_draftRouteStops.AddRange(backup.Stops);
		_draftRouteName = backup.Name;
		_draftRouteId = backup.RouteId;
		_draftRoutePattern = backup.Pattern;
		_draftOriginalStops.Clear();
		_draftOriginalStops.AddRange(backup.OriginalStops);
		_draftOriginalPattern = backup.OriginalPattern;
		_autoNameDraftRoute = backup.AutoName;
		_draftRouteWasExisting = backup.WasExisting;
		_draftOriginalName = backup.OriginalName;
		_quickRouteReadyTrainId = backup.QuickRouteReadyTrainId;
	}

	private void LoadRouteIntoDraft(TrainRoute route)
	{
		_draftRouteStops.Clear();
		// The draft and the originals get separate clones, so editing the draft changes neither
		// Reset's copy nor the route in the state.
		_draftRouteStops.AddRange(route.Stops.Select(CloneStop));
		_draftOriginalStops.Clear();
		_draftOriginalStops.AddRange(route.Stops.Select(CloneStop));
		_draftRouteName = route.Name;
		_draftRouteId = route.Id;
		_draftRoutePattern = route.Pattern;
		_draftOriginalPattern = route.Pattern;
		_draftRouteWasExisting = true;
		_draftOriginalName = route.Name;
		// A saved route keeps the name the player gave it.
		_autoNameDraftRoute = false;
		_quickRouteReadyTrainId = null;
	}

	private void ClearDraftRoute()
	{
		// Returns every draft field to its new-route default, including turning auto-naming back
		// on.
		_draftRouteStops.Clear();
		_draftOriginalStops.Clear();
		_draftRouteName = "";
		_draftRouteId = null;
		_draftRoutePattern = TrainRoutePattern.Circular;
		_draftOriginalPattern = TrainRoutePattern.Circular;
		_draftRouteWasExisting = false;
		_draftOriginalName = "";
		_autoNameDraftRoute = true;
		_showAddStopPicker = false;
		_quickRouteReadyTrainId = null;
	}

	private void ApplyDraftAutoName()
	{
		// No name is suggested until the draft has two stops, and never while auto-naming is off.
		if (!_autoNameDraftRoute || _company == null || _draftRouteStops.Count < 2)
			return;
		TrainRoute route = BuildDraftRoute();
		// A temporary route with legs and pattern is built, so the naming service sees the same
		// shape as a saved route, along with every route in the state.
		TrainRouteBuilderService.ApplySuggestedName(route, _gameState.TrainRoutes);
		_draftRouteName = route.Name;
	}

	/// <summary>
	/// A route object built from the draft, with fresh stop objects and its legs laid out. An
	/// edited route keeps its id, so saving it replaces the saved route.
	/// </summary>
	private TrainRoute BuildDraftRoute()
	{
		// Assumes a bound company; both callers here check _company first.
		var route = new TrainRoute
		{
			CompanyId = _company!.Id,
			Id = _draftRouteId ?? Guid.NewGuid(),
			Name = _draftRouteName.Trim(),
			Pattern = _draftRoutePattern,
			Stops = _draftRouteStops.Select(CloneStop).ToList()
		};
		// Legs are derived from the stops and the pattern, so they always match the current draft.
		TrainRouteBuilderService.RebuildLegs(route);
		return route;
	}

	/// <summary>
	/// Saves the draft as a route and returns its id, or null when the rules refused it.
	/// </summary>
	private Guid? SaveDraftRoute()
	{
		if (_company == null || _draftRouteStops.Count < 2)
			return null;
		TrainRoute route = BuildDraftRoute();
		// A blank name is left to ApplySaveName. A typed name is made unique only against the
		// company's other routes, so an edited route keeps its own name.
		if (string.IsNullOrWhiteSpace(route.Name))
		{
			TrainRouteBuilderService.ApplySaveName(route, _autoNameDraftRoute, _draftRouteWasExisting, _draftOriginalName, _gameState.TrainRoutes);
		}
		else
		{
			route.Name = RailAssetNamingService.EnsureUniqueName(
				route.Name,
				GetCompanyRoutes().Where(existing => existing.Id != route.Id).Select(existing => existing.Name));
		}
		// The id is returned only when SendCommand reports success.
		return SendCommand(new SaveTrainRouteCommand(_company.Id, route), "save_route") ? route.Id : null;
	}

	private void SaveDraftRouteFromBuilder()
	{
		// A refused save keeps the draft so the player can change it.
		if (SaveDraftRoute() != null)
		{
			ClearDraftRoute();
			ScheduleFullRefresh();
		}
	}

	private Control CreateQuickRouteOffer(CompanyTrain train)
	{
		var offer = new VBoxContainer();
		offer.AddThemeConstantOverride("separation", 6);
		// Lists the stops in draft order; the way back to the first stop is not shown.
		offer.AddChild(DepotLabel(
			$"Route ready: {_draftRouteName} ({string.Join(" → ", _draftRouteStops.Select(stop => GameLocalization.DomainText(stop.Name)))})",
			14,
			GameTheme.BrassBright));
		var buttons = new HFlowContainer();
		buttons.AddThemeConstantOverride("h_separation", 10);
		offer.AddChild(buttons);
		Guid trainId = train.Id;
		Button manual = new()
		{
			Text = GameLocalization.Text("TRAIN_QUICK_ROUTE_MANUAL_SERVICE"),
			Disabled = !_canManageCompany,
			TooltipText = "Save the route and give this train a stopped service, to set its orders before it runs."
		};
		StyleDepotAction(manual, new Color(0.1f, 0.26f, 0.34f, 0.96f), new Color(0.6f, 0.9f, 1f, 0.95f));
		// false gives the train a stopped service; the start button below passes true.
		manual.Pressed += () => CreateQuickRouteService(trainId, startImmediately: false);
		buttons.AddChild(manual);
		Button start = new()
		{
			Text = "Save and Start Service",
			Disabled = !_canManageCompany,
			TooltipText = "Save the route and start this train on it with the default orders."
		};
		StyleDepotAction(start, new Color(0.1f, 0.26f, 0.14f, 0.96f), new Color(0.55f, 0.95f, 0.55f, 0.95f));
		start.Pressed += () => CreateQuickRouteService(trainId, startImmediately: true);
		buttons.AddChild(start);
		Button discard = new() { Text = "Discard Route" };
		StyleDepotAction(discard, new Color(0.26f, 0.1f, 0.1f, 0.96f), new Color(0.95f, 0.5f, 0.45f, 0.95f));
		// Clearing also resets the ready train, so the offer is gone after the next refresh.
		discard.Pressed += () =>
		{
			ClearDraftRoute();
			RefreshOnNextProcess = true;
		};
		buttons.AddChild(discard);
		return offer;
	}

	/// <summary>
	/// Saves the quick route and assigns its train to it, running or stopped.
	/// </summary>
	private void CreateQuickRouteService(Guid trainId, bool startImmediately)
	{
		if (_company == null)
			return;
		// If the route is refused, nothing is assigned and the draft stays.
		Guid? routeId = SaveDraftRoute();
		if (routeId is not Guid savedRouteId)
			return;
		// The draft is cleared once the route is saved, before the assignment command is sent.
		ClearDraftRoute();
		SendCommand(new AssignTrainServiceCommand(_company.Id, trainId, savedRouteId, startImmediately), "assign_service");
	}

	private List<RouteStopOption> GetRouteStopOptions(HexCoordinate? at = null)
	{
		// With no company or state there are no options.
		var options = new List<RouteStopOption>();
		if (_company == null || _gameState == null)
			return options;
		Company company = _company;
		foreach (City city in _gameState.World.Cities)
		{
			// With at null every qualifying stop is listed; otherwise only those on that hex.
			// Cities must lie on the company's network.
			if ((at == null || city.Location == at) && _gameState.IsCompanyNetworkHex(company.Id, city.Location))
				options.Add(new RouteStopOption(TrainScheduleStopKind.City, city.Id, GameLocalization.DomainText(city.Name), city, null, null));
		}
		foreach (Warehouse warehouse in _gameState.Warehouses)
		{
			// Only the company's own warehouses on its network qualify.
			if (warehouse.CompanyId == company.Id && (at == null || warehouse.Location == at)
				&& _gameState.IsCompanyNetworkHex(company.Id, warehouse.Location))
				options.Add(new RouteStopOption(TrainScheduleStopKind.Warehouse, warehouse.Id, $"{GameLocalization.DomainText(warehouse.Name)} (warehouse)", null, warehouse, null));
		}
		foreach (Factory factory in _gameState.World.Factories)
		{
			// Factories qualify by the rules in IsAvailableFactoryStop, not by a network check
			// here.
			if ((at == null || factory.Location == at) && TrainRouteBuilderService.IsAvailableFactoryStop(_gameState, company, factory))
				options.Add(new RouteStopOption(TrainScheduleStopKind.Factory, factory.Id, $"{GameLocalization.DomainText(factory.Name)} (factory)", null, null, factory));
		}
		// The headquarters comes first, so it is the default start of a new route.
		return options
			.OrderBy(option => option.City != null && option.City.Id == company.HeadquartersCityId ? 0 : 1)
			.ThenBy(option => option.Label, StringComparer.CurrentCulture)
			.ToList();
	}

	/// <summary>
	/// The choice is matched by kind and id among the options at its own hex, so a stale id or a
	/// changed hex gives null.
	/// </summary>
	private TrainScheduleStop? CreateStopForChoice(MapRouteStopChoice choice) =>
		GetRouteStopOptions(choice.Location).FirstOrDefault(option => option.Kind == choice.Kind && option.Id == choice.Id) is { } option
			? CreateStop(option)
			: null;

	/// <summary>
	/// Returns null when the option's kind has no matching object.
	/// </summary>
	private static TrainScheduleStop? CreateStop(RouteStopOption option) => option.Kind switch
	{
		TrainScheduleStopKind.City when option.City != null => TrainRouteBuilderService.CreateStop(option.City),
		TrainScheduleStopKind.Warehouse when option.Warehouse != null => TrainRouteBuilderService.CreateStop(option.Warehouse),
		TrainScheduleStopKind.Factory when option.Factory != null => TrainRouteBuilderService.CreateStop(option.Factory),
		_ => null
	};

	/// <summary>
	/// Linear scan that skips the given index and returns -1 when no other stop uses the hex.
	/// </summary>
	private int FindOtherStopIndexAt(int index, HexCoordinate location)
	{
		for (int other = 0; other < _draftRouteStops.Count; other++)
		{
			if (other != index && _draftRouteStops[other].Location == location)
				return other;
		}
		return -1;
	}

	/// <summary>
	/// Two stops are the same when the rules give them the same key: the same kind at the same place.
	/// </summary>
	private static bool SameStop(TrainScheduleStop a, TrainScheduleStop b) =>
		TrainRouteEditingService.StopKey(a) == TrainRouteEditingService.StopKey(b);

	/// <summary>
	/// A field-by-field copy into a new object, so the copy and the original can change
	/// independently.
	/// </summary>
	private static TrainScheduleStop CloneStop(TrainScheduleStop stop) => new()
	{
		CityId = stop.CityId,
		WarehouseId = stop.WarehouseId,
		FactoryId = stop.FactoryId,
		Kind = stop.Kind,
		Name = stop.Name,
		Location = stop.Location
	};

	private void ClearSection(Node section)
	{
		// Children are copied to an array first, so retiring nodes cannot disturb the loop.
		foreach (Node child in section.GetChildren().ToArray())
			RetireRefreshNode(child);
	}

	private void RenderRouteBuilder()
	{
		if (_routeBuilderList == null || _company == null) return;
		// The section and its control registry are rebuilt together from the current draft.
		ClearSection(_routeBuilderList);
		_routeBuilderControls.Clear();
		BuildDepotHeader(
			_routeBuilderList,
			_draftRouteId != null ? "Editing saved route" : "New route",
			string.IsNullOrWhiteSpace(_draftRouteName) ? "Plan a route" : _draftRouteName,
			"Add stops in the order trains call at them. A circular route runs from its last stop back to the first; a return route runs back the way it came.");

		var nameRow = new HFlowContainer();
		nameRow.AddThemeConstantOverride("h_separation", 10);
		_routeBuilderList.AddChild(nameRow);
		LineEdit nameEdit = new()
		{
			Text = _draftRouteName,
			PlaceholderText = "Route name",
			CustomMinimumSize = new Vector2(220, 0),
			Editable = _canManageCompany
		};
		// Typing a name turns auto-naming off, and clearing the box to blank turns it back on. The
		// builder is not redrawn while typing.
		nameEdit.TextChanged += text =>
		{
			_draftRouteName = text;
			_autoNameDraftRoute = string.IsNullOrWhiteSpace(text);
		};
		nameRow.AddChild(nameEdit);
		CheckBox autoName = new() { Text = "Name automatically", ButtonPressed = _autoNameDraftRoute, Disabled = !_canManageCompany };
		// Turning auto-naming on renames the draft at once, then the builder is redrawn to show
		// the name.
		autoName.Toggled += pressed =>
		{
			_autoNameDraftRoute = pressed;
			ApplyDraftAutoName();
			RenderLater(RenderRouteBuilder);
		};
		nameRow.AddChild(autoName);
		OptionButton patternSelect = new() { Disabled = !_canManageCompany };
		// Items carry the enum values as ids, but the selection is read back by index: 1 means
		// Return, anything else Circular.
		patternSelect.AddItem("Circular route", (int)TrainRoutePattern.Circular);
		patternSelect.AddItem("Return route", (int)TrainRoutePattern.Return);
		patternSelect.Select(_draftRoutePattern == TrainRoutePattern.Return ? 1 : 0);
		patternSelect.ItemSelected += index =>
		{
			_draftRoutePattern = index == 1 ? TrainRoutePattern.Return : TrainRoutePattern.Circular;
			ApplyDraftAutoName();
			RenderLater(RenderRouteBuilder);
		};
		nameRow.AddChild(patternSelect);

		for (int index = 0; index < _draftRouteStops.Count; index++)
		{
			TrainScheduleStop stop = _draftRouteStops[index];
			var row = new HBoxContainer();
			row.AddThemeConstantOverride("separation", 8);
			Label label = DepotLabel($"{index + 1}. {GameLocalization.DomainText(stop.Name)} ({stop.Kind})", 14, GameTheme.Text);
			label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			row.AddChild(label);
			int stopIndex = index;
			// The first stop cannot move earlier and the last cannot move later, so their buttons
			// start disabled.
			row.AddChild(CreateDraftStopButton("↑", "Move earlier", index == 0, () => MoveDraftStop(stopIndex, stopIndex - 1)));
			row.AddChild(CreateDraftStopButton("↓", "Move later", index == _draftRouteStops.Count - 1, () => MoveDraftStop(stopIndex, stopIndex + 1)));
			row.AddChild(CreateDraftStopButton("✕", "Remove this stop", false, () =>
			{
				// Uses the index captured for this row; the redraw rebuilds every row with fresh
				// indices.
				_draftRouteStops.RemoveAt(stopIndex);
				ApplyDraftAutoName();
				RenderLater(RenderRouteBuilder);
			}));
			_routeBuilderList.AddChild(row);
		}

		List<RouteStopOption> options = GetRouteStopOptions();
		// The start picker is shown only while the draft is empty.
		var originContainer = new HBoxContainer { Visible = _draftRouteStops.Count == 0 };
		originContainer.AddThemeConstantOverride("separation", 8);
		originContainer.AddChild(DepotLabel("Start at", 14, GameTheme.MutedText));
		OptionButton originSelect = CreateStopOptionSelect(options);
		originContainer.AddChild(originSelect);
		_routeBuilderList.AddChild(originContainer);

		var destinationContainer = new HBoxContainer();
		destinationContainer.AddThemeConstantOverride("separation", 8);
		OptionButton destinationSelect = CreateStopOptionSelect(options);
		destinationSelect.Visible = _showAddStopPicker;
		// Adding takes two presses: the first shows the picker, the second adds the selected stop.
		Button addStop = new() { Text = _showAddStopPicker ? "Add" : "+ Add Stop", Disabled = !_canManageCompany || options.Count == 0 };
		StyleDepotAction(addStop, new Color(0.1f, 0.26f, 0.34f, 0.96f), new Color(0.6f, 0.9f, 1f, 0.95f));
		addStop.Pressed += () =>
		{
			if (!_showAddStopPicker)
			{
				_showAddStopPicker = true;
			}
			else if (destinationSelect.Selected >= 0 && CreateStop(options[destinationSelect.Selected]) is { } stop
				&& (_draftRouteStops.Count == 0 || !SameStop(_draftRouteStops[^1], stop)))
			{
				_draftRouteStops.Add(stop);
				ApplyDraftAutoName();
				_showAddStopPicker = false;
			}
			RenderLater(RenderRouteBuilder);
		};
		destinationContainer.AddChild(destinationSelect);
		destinationContainer.AddChild(addStop);
		_routeBuilderList.AddChild(destinationContainer);

		var actions = new HFlowContainer();
		actions.AddThemeConstantOverride("h_separation", 10);
		_routeBuilderList.AddChild(actions);
		Button createOnMap = new()
		{
			Text = GameLocalization.Text("TRAIN_ROUTE_CREATE_BY_MAP"),
			Disabled = !_canManageCompany || (_draftRouteStops.Count == 0 && options.Count == 0),
			TooltipText = "Pick the route's stops on the map."
		};
		StyleDepotAction(createOnMap, new Color(0.1f, 0.26f, 0.34f, 0.96f), new Color(0.6f, 0.9f, 1f, 0.95f));
		// The start picker was filled from the same options list, so its index maps straight into
		// it.
		createOnMap.Pressed += () => BeginNewRouteMapDraft(
			originSelect.Selected >= 0 && originSelect.Selected < options.Count ? options[originSelect.Selected] : null);
		actions.AddChild(createOnMap);
		Button save = new()
		{
			Text = _draftRouteId != null ? "Save Changes" : "Save Route",
			Disabled = !_canManageCompany || _draftRouteStops.Count < 2,
			TooltipText = _draftRouteStops.Count < 2 ? "A route needs at least two stops." : "Save this route for the company's trains."
		};
		StyleDepotAction(save, new Color(0.1f, 0.26f, 0.14f, 0.96f), new Color(0.55f, 0.95f, 0.55f, 0.95f));
		save.Pressed += SaveDraftRouteFromBuilder;
		actions.AddChild(save);
		Button clear = new() { Text = "Clear", Disabled = !HasDraftRoute };
		StyleDepotAction(clear, new Color(0.26f, 0.1f, 0.1f, 0.96f), new Color(0.95f, 0.5f, 0.45f, 0.95f));
		clear.Pressed += () =>
		{
			ClearDraftRoute();
			RenderLater(RenderRouteBuilder);
		};
		actions.AddChild(clear);
		// Registered under the company id, replacing the controls from the previous render.
		_routeBuilderControls[_company.Id] = (originSelect, originContainer, destinationSelect, destinationContainer, patternSelect, save);
	}

	private OptionButton CreateStopOptionSelect(IReadOnlyList<RouteStopOption> options)
	{
		// Items are added in options order, so Selected is an index into options.
		OptionButton select = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, Disabled = !_canManageCompany || options.Count == 0 };
		foreach (RouteStopOption option in options)
			select.AddItem(option.Label);
		if (options.Count > 0)
			select.Select(0);
		return select;
	}

	private Button CreateDraftStopButton(string text, string tooltip, bool disabled, Action pressed)
	{
		Button button = new() { Text = text, TooltipText = tooltip, Disabled = disabled || !_canManageCompany, CustomMinimumSize = new Vector2(30, 0) };
		GameTheme.ApplyButton(button);
		button.Pressed += pressed;
		return button;
	}

	private void MoveDraftStop(int fromIndex, int toIndex)
	{
		// A move to or from an index outside the draft is ignored.
		if (fromIndex < 0 || toIndex < 0 || fromIndex >= _draftRouteStops.Count || toIndex >= _draftRouteStops.Count)
			return;
		TrainScheduleStop stop = _draftRouteStops[fromIndex];
		_draftRouteStops.RemoveAt(fromIndex);
		_draftRouteStops.Insert(toIndex, stop);
		ApplyDraftAutoName();
		RenderLater(RenderRouteBuilder);
	}

	private void RenderRoutes()
	{
		if (_routeList == null || _company == null) return;
		ClearSection(_routeList);
		_routeLiveValueControls.Clear();
		// Saved routes are sorted by stored name under the current culture.
		List<TrainRoute> routes = GetCompanyRoutes().OrderBy(route => route.Name, StringComparer.CurrentCulture).ToList();
		if (routes.Count == 0)
		{
			_routeList.AddChild(DepotLabel("No saved routes yet.", 14, GameTheme.MutedText));
			return;
		}

		foreach (TrainRoute route in routes)
		{
			PanelContainer card = CreateDepotCard();
			// Assumes CreateDepotCard's layout: a VBoxContainer first, with a title Label as its
			// first child.
			var root = (VBoxContainer)card.GetChild(0);
			((Label)root.GetChild(0)).Text = GameLocalization.DomainText(route.Name);
			int services = GetCompanyServices().Count(service => service.TrainRouteId == route.Id);
			var badges = new HFlowContainer();
			badges.AddThemeConstantOverride("h_separation", 8);
			root.AddChild(badges);
			badges.AddChild(CreateBadge(route.Pattern == TrainRoutePattern.Return ? "Return" : "Circular", InfoBadge));
			badges.AddChild(CreateBadge(services == 1 ? "1 service" : $"{services} services", services > 0 ? SuccessBadge : InfoBadge));
			if (route.IsPendingDeletion)
				badges.AddChild(CreateBadge("Being deleted", DangerBadge));
			IEnumerable<string> stopNames = route.Stops.Select(stop => GameLocalization.DomainText(stop.Name));
			// A circular route repeats its first stop at the end, so A → B → C → A, while a return
			// route shows A → B → C.
			if (route.Pattern == TrainRoutePattern.Circular && route.Stops.Count > 1)
				stopNames = stopNames.Append(GameLocalization.DomainText(route.Stops[0].Name));
			root.AddChild(DepotLabel(string.Join(" → ", stopNames), 14, GameTheme.Text));
			root.AddChild(DepotLabel(
				$"Revenue {FormatCurrencyForPanel(route.LifetimeRevenue)}  •  Profit {FormatCurrencyForPanel(route.LifetimeProfit)}",
				13,
				GameTheme.MutedText));

			var actions = new HFlowContainer();
			actions.AddThemeConstantOverride("h_separation", 10);
			root.AddChild(actions);
			// Editing and deleting are locked for non-presidents and for routes already being
			// deleted.
			bool locked = !_canManageCompany || route.IsPendingDeletion;
			Guid routeId = route.Id;
			Button edit = new() { Text = "Edit", Disabled = locked, TooltipText = "Change this route's stops in Route Design." };
			StyleDepotAction(edit, new Color(0.1f, 0.26f, 0.34f, 0.96f), new Color(0.6f, 0.9f, 1f, 0.95f));
			edit.Pressed += () =>
			{
				// The route is looked up again when pressed, so the draft loads the current saved
				// version; a route gone by then is ignored.
				if (FindRoute(routeId) is { } current)
				{
					LoadRouteIntoDraft(current);
					RenderLater(RenderRouteBuilder);
				}
			};
			actions.AddChild(edit);
			Button editOnMap = new()
			{
				Text = GameLocalization.Text("TRAIN_ROUTE_EDIT_ON_MAP"),
				Disabled = locked,
				TooltipText = GameLocalization.Text("TRAIN_ROUTE_EDIT_ON_MAP_TOOLTIP")
			};
			StyleDepotAction(editOnMap, new Color(0.1f, 0.26f, 0.34f, 0.96f), new Color(0.6f, 0.9f, 1f, 0.95f));
			editOnMap.Pressed += () =>
			{
				if (FindRoute(routeId) is { } current)
					BeginExistingRouteMapEdit(current);
			};
			actions.AddChild(editOnMap);
			Button delete = new()
			{
				Text = "Delete",
				Disabled = locked,
				TooltipText = services > 0
					? "Trains on this route finish at their next stop, then their services are removed."
					: "Delete this route."
			};
			StyleDepotAction(delete, new Color(0.26f, 0.1f, 0.1f, 0.96f), new Color(0.95f, 0.5f, 0.45f, 0.95f));
			// Sends the delete for this card's route id through SendCommand.
			delete.Pressed += () => SendCommand(new DeleteTrainRouteCommand(_company.Id, routeId), "delete_route");
			actions.AddChild(delete);
			_routeList.AddChild(card);
			_routeLiveValueControls.Add(card);
		}
	}
}
