using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Auctions;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Trains;
using ValteBex.World;
using static Godot.Control;

namespace ValteBex.UI;

public partial class TrainOverviewPanel : Window
{
	private sealed record RouteStopOption(
		TrainScheduleStopKind Kind, Guid Id, string Label, City? City, Warehouse? Warehouse,
		Factory? Factory);
	public sealed record MapRouteStopChoice(
		TrainScheduleStopKind Kind, Guid Id, string Label, HexCoordinate Location);

	private bool _canManageCompany;
	private Label? _title;
	private Label? _cashLabel;
	private TabContainer? _tabs;
	private VBoxContainer? _availableList;
	private VBoxContainer? _ownedList;
	private VBoxContainer? _routeList;
	private VBoxContainer? _serviceList;
	private VBoxContainer? _blueprintList;
	private ScrollContainer? _routesScroll;
	private ScrollContainer? _servicesScroll;
	private OptionButton? _serviceTrainSelect;
	private OptionButton? _serviceRouteSelect;
	private Label? _serviceAssignmentHeading;

	// Set while the user is picking a stop in the + Add Stop dialog.
	private bool _showAddStopPicker;
	private bool _mapRouteDraftActive;
	private bool _mapRouteEditingExisting;
	private bool _autoNameDraftRoute = true;
	private bool _draftRouteWasExisting;
	private string _draftOriginalName = "";
	private Label? _servicesOperationsLabel;
	private CheckBox? _tutorialIndividualCarriagesControl;
	private Button? _tutorialBlueprintBuildControl;
	private Control? _tutorialPassengerTrainPurchaseControl;
	private Control? _tutorialCargoTrainPurchaseControl;
	private Control? _tutorialServiceStartControl;
	private double _servicesOuterScrollPosition;
	private double _routesOuterScrollPosition;
	private bool _hasPendingServiceViewportSnapshot;
	private long _servicesInteractionUntilMilliseconds;

	public int CurrentTabIndex => _tabs?.CurrentTab ?? 0;
	public Control? TutorialTabControl => _tabs;
	public bool HasDraftRoute => _draftRouteStops.Count > 0 || !string.IsNullOrWhiteSpace(_draftRouteName);
	public int DraftStopCount => _draftRouteStops.Count;
	public bool IsMapRouteDraftActive => _mapRouteDraftActive;
	public bool IsMapRouteEditingExisting => _mapRouteEditingExisting;
	public bool IsMapRouteAwaitingStart => _mapRouteDraftActive && _draftRouteStops.Count == 0;
	public string MapRouteDraftName => _draftRouteName;
	public bool IsAddStopPickerVisible => _showAddStopPicker;
	public bool IsBlueprintServiceSelected => _tabs?.CurrentTab == 3;
	public bool IsIndividualCarriagesEnabled =>
		_tutorialIndividualCarriagesControl?.ButtonPressed == true
		|| _carriageOrders.Any(order => order != null);
	public Control? TutorialIndividualCarriagesControl => _tutorialIndividualCarriagesControl;
	public Control? TutorialBlueprintBuildControl =>
		_tutorialBlueprintBuildControl != null || _blueprintBuildControls.ContainsKey(Guid.Empty)
			? _tutorialBlueprintBuildControl ?? _blueprintBuildControls[Guid.Empty]
			: null;
	public Control? TutorialPassengerTrainPurchaseControl => _tutorialPassengerTrainPurchaseControl;
	public Control? TutorialCargoTrainPurchaseControl => _tutorialCargoTrainPurchaseControl;
	public Control? TutorialServiceStartControl => _tutorialServiceStartControl;

	public bool CanCompleteMapRouteDraft =>
		_mapRouteDraftActive
		&& _draftRouteStops.Count >= 2
		&& !string.IsNullOrWhiteSpace(_draftRouteName);

	private void BlockIfNotPresident()
	{
		// Presidents (holders of _canManageCompany) keep every control enabled. Everyone else
		// loses input in tab 3.
		if (_canManageCompany) return;

		// Find and disable every editable control in the services tab — nothing inside
		// this tab can change anything the president would not be able to change themselves.
		// The other tabs disable their own action buttons when they are rendered.
		DisableAllInputsInTab(3);
	}

	private void DisableAllInputsInTab(int tabIndex)
	{
		if (_tabs == null) return;
		// Only section bodies created by CreateTab join this group, so headings and the operations
		// label are never disabled. The lookup goes through the scene tree, so the tab must
		// already be inside the tree.
		var panels = _tabs.GetTree()!.GetNodesInGroup("ValteBex.TrainOverviewTab" + tabIndex);
		foreach (Node n in panels)
		{
			SetDescendantsDisabled(n);
		}
	}

	private static void SetDescendantsDisabled(Node n)
	{
		// The else-if chain stops at the first match. OptionButton and CheckBox derive from
		// BaseButton, so the first branch already covers them. Recursion continues below every
		// node, matched or not.
		if (n is BaseButton b) b.Disabled = true;
		else if (n is LineEdit le) le.Editable = false;
		else if (n is SpinBox sb) sb.Editable = false;
		else if (n is OptionButton ob) ob.Disabled = true;
		else if (n is CheckBox cb) cb.Disabled = true;
		else if (n is HSlider sl) sl.Editable = false;
		else if (n is CarriageSlotEditor cse) cse.Disabled = true;
		else if (n is TrainConsistPreview cp) cp.Disabled = true;
		else if (n is ScheduleDayGrid sdg) sdg.Disabled = true;

		foreach (Node child in n.GetChildren())
		{
			SetDescendantsDisabled(child);
		}
	}
	private readonly List<City> _cities = [];
	private readonly Dictionary<Guid, (OptionButton originSelect, Control originContainer, OptionButton destinationSelect, Control destinationContainer, OptionButton patternSelect, Button createButton)> _routeBuilderControls = [];
	private readonly Dictionary<Guid, Button> _blueprintBuildControls = [];
	private readonly Dictionary<Guid, ScheduleDayGrid> _serviceScheduleGrids = [];
	private readonly List<Control> _routeLiveValueControls = [];
	private readonly List<(Label builds, Label cost, Button build, TrainBlueprint blueprint)> _blueprintLiveValueControls = [];
	private ulong _structureSignature;
	private readonly List<(Label remaining, CompanyTrain train, Action refresh)> _serviceLiveValueControls = [];
	// Services-tab display state per train: the route preselected for its service assignment, and
	// the tab its service is shown at, which is rebuilt whenever the Services tab is.
	private readonly Dictionary<Guid, Guid> _serviceDisplayedRoute = [];
	private readonly Dictionary<Guid, int> _serviceDisplayedTab = [];
	private readonly Dictionary<Guid, ServiceLiveControls> _serviceCardControls = [];
	private readonly Dictionary<Guid, ScheduleListPanel> _serviceScheduleLists = [];
	private OptionButton? _blueprintTypeSelect;
	private OptionButton? _engineSelect;
	private OptionButton? _passengerCarriageSelect;
	private OptionButton? _cargoCarriageSelect;
	private SpinBox? _trackClassSelect;
	private SpinBox? _powerClassSelect;
	private OptionButton? _reliabilityClassSelect;
	private OptionButton? _safetyClassSelect;
	private TrainConsistPreview? _consistPreview;
	private readonly List<TrainConsistCar> _previewConsistComponents = [];
	// Orders set one carriage at a time in the service editor, by carriage position; null means
	// the carriage follows its kind's order.
	private readonly CarriageOrder?[] _carriageOrders = new CarriageOrder?[CarriageLimit];
	private readonly int[] _carriageQuantities = Enumerable.Repeat(1, CarriageLimit).ToArray();
	// Last signature rendered for each blueprint row.
	private readonly Dictionary<Guid, string> _lastBlueprintRenderSignature = [];

	// Snapshot of structural state (counts and IDs of things we list) + viewport scroll
	// for the Services tab. Captured before a destructive re-render so we can restore
	// the user's scroll position even if the underlying data shifted by a frame.

	private readonly record struct StructSig(int Routes, int Blueprints, int OwnedTrains, int Services);
	private readonly record struct ServiceViewportState(
		double OuterScrollPosition,
		double HorizontalScroll,
		Dictionary<Guid, (int Tab, double Scroll)> Cards);
	public override void _Ready()
	{
		GD.Print($"[RC-TRACE] OverviewPanel._Ready called");
		// Guards against building the UI twice. _Ready can run again when the window re-enters the
		// tree, and _title is set only by the first build.
		if (_title != null) return;

		Title = "Train Depot";
		Size = PreferredSize;
		MinSize = MinimumPanelSize;
		Visible = false;
		Unresizable = false;
		CloseRequested += OnCloseRequested;
		VisibilityChanged += OnVisibilityChanged;

		AddChild(new ColorRect { Color = new Color(0.02f, 0.035f, 0.035f), AnchorsPreset = (int)LayoutPreset.FullRect });
		var margin = new MarginContainer();
		margin.AnchorsPreset = (int)LayoutPreset.FullRect;
		margin.AddThemeConstantOverride("margin_left", 28);
		margin.AddThemeConstantOverride("margin_right", 28);
		margin.AddThemeConstantOverride("margin_top", 24);
		margin.AddThemeConstantOverride("margin_bottom", 24);
		AddChild(margin);

		var root = new VBoxContainer();
		root.AddThemeConstantOverride("separation", 18);
		margin.AddChild(root);

			var header = new HBoxContainer();
			header.AddThemeConstantOverride("separation", 16);
			root.AddChild(header);
			_title = new Label { Text = "Train Depot", HorizontalAlignment = HorizontalAlignment.Center, SizeFlagsHorizontal = SizeFlags.ExpandFill };
			_title.AddThemeFontSizeOverride("font_size", 25);
			header.AddChild(_title);
			_cashLabel = new Label { Text = "" };
			_cashLabel.AddThemeFontSizeOverride("font_size", 14);
			header.AddChild(_cashLabel);

		_tabs = new TabContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
		_tabs.TabAlignment = TabBar.AlignmentMode.Left;
		root.AddChild(_tabs);
		_tabs.AddChild(CreateTab("Available", new (string, Action)[] { ("New Trains", RenderAvailableTrains), ("Used Trains", RenderUsedTrains) }, 0));
		_tabs.AddChild(CreateTab("Trains", new (string, Action)[] { ("Trains", RenderOwnedTrains) }, 1));
		_tabs.AddChild(CreateTab("Routes", new (string, Action)[] { ("Route Design", RenderRouteBuilder), ("Routes", RenderRoutes) }, 2));
		_tabs.AddChild(CreateTab("Services", new (string, Action)[] { ("Services", RenderServices) }, 3));
		_tabs.AddChild(CreateTab("Blueprints", new (string, Action)[] { ("Blueprints", RenderBlueprints) }, 4));
		_tabs.TabChanged += _ => TutorialNavigationChanged?.Invoke();
		_tabs.GetTabBar().Resized += PlaceTutorialTabTargets;
		if (_servicesScroll != null)
		{
			_servicesScroll.GuiInput += OnServicesScrollGuiInput;
		}
		// Must run after all five tabs are added, so the group lookup finds the services section
		// bodies.
		BlockIfNotPresident();
		StyleDepotTabs();
	}

	private void OnCloseRequested()
	{
		// A floating window menu close (X button / Escape) becomes an explicit request to hide
		// only this panel. HideAndSave also broadcasts the closed state to the company-level
		// toggle so other clients see the change.
		HideAndSave();
	}

	private void OnVisibilityChanged()
	{
		// Eagerly render Services on first open. The panel is runtime-created and hidden
		// by default, so the old "render when shown" path could leave the Services list
		// blank until the first user tab switch after opening it.
		if (_tabs != null && _tabs.CurrentTab == 3 && _serviceList != null
			&& _serviceList.GetChildCount() == 0)
		{
			RenderServices();
		}
	}

	private void ClearServicePanelSelection()
	{
		_serviceTrainSelect?.QueueFree();
		_serviceTrainSelect = null;
		_serviceRouteSelect?.QueueFree();
		_serviceRouteSelect = null;
		_serviceAssignmentHeading?.QueueFree();
		_serviceAssignmentHeading = null;
	}

	private void UpdateTutorialTabTargets()
	{
		if (_tabs == null)
		{
			return;
		}

		// Each call may switch the current tab. After this method, the tab last requested (3) may
		// be left selected.
		UpdateTutorialTabTarget(3, tab => _tutorialIndividualCarriagesControl = FindFirstCheckBox(tab));
		UpdateTutorialTabTarget(4, tab => _tutorialBlueprintBuildControl = FindFirstButton(tab, t => t.Contains("Build"), t => t.Contains("Add") || t.Contains("Remove")));
		UpdateTutorialTabTarget(0, tab => _tutorialPassengerTrainPurchaseControl = FindFirstVisibleButton(tab));
		UpdateTutorialTabTarget(0, tab => _tutorialCargoTrainPurchaseControl = FindNthVisibleButton(tab, 1));
		UpdateTutorialTabTarget(3, tab => _tutorialServiceStartControl = FindFirstButton(tab, t => t == "Add Service" || t.Contains("Manage")));
	}

	private void UpdateTutorialTabTarget(int index, Action<Control> assign)
	{
		if (_tabs == null)
		{
			return;
		}

		// Already on the target tab: the control is searched right away. Otherwise the tab is
		// switched and the search is deferred a frame, so layout and visibility are settled first.
		if (index == _tabs.CurrentTab)
		{
			UpdateTutorialTabTargetAfterLayout(index, Callable.From(assign));
			return;
		}

		_tabs.CurrentTab = index;
		CallDeferred(nameof(UpdateTutorialTabTargetAfterLayout), index, Callable.From(assign));
	}

	private void UpdateTutorialTabTargetAfterLayout(int index, Callable assign)
	{
		// If another tab became current before the deferred call ran, this target is skipped and
		// the field keeps its old value.
		if (_tabs == null || _tabs.CurrentTab != index)
		{
			return;
		}
		Control? tab = _tabs.GetChild(index) as Control;
		if (tab != null)
		{
			assign.Call(tab);
		}
	}

	public override void _ExitTree()
	{
		Shutdown();
		base._ExitTree();
	}

		private static void FreeChildrenImmediately(Node owner)
		{
			// QueueFree defers deletion by a frame, which leaves "ghost" Controls
			// occupying the same screen rect alongside the freshly-added replacements on
			// re-render. Users clicking through the still-visible ghost see disabled controls.
			// RemoveChild takes the node out of the tree synchronously; Free then drops it.
			foreach (Node child in owner.GetChildren().ToArray())
			{
				owner.RemoveChild(child);
				child.Free();
			}
		}

		private VBoxContainer CreateTab(string name, (string Title, Action Refresh)[] sections, int destinationTab)
		{
			var tab = new VBoxContainer { Name = name };
			tab.AddThemeConstantOverride("separation", 18);
			var scroll = new ScrollContainer();
			scroll.SizeFlagsVertical = SizeFlags.ExpandFill;
			// Cards wrap to the window width instead of scrolling sideways, so a narrow depot
			// still shows every card whole.
			scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
			// Available with exactly two sections takes this side-by-side layout and returns early.
			// Its lists are assigned here, and the generic loop below never runs for it.
			if (destinationTab == 0 && sections.Length == 2)
			{
				// Available has two separate vertical lists: new trains and used trains.
				// Keep them side by side instead of making one consume the full height while
				// the other waits below it.
				var sectionRow = new HBoxContainer();
				sectionRow.SizeFlagsVertical = SizeFlags.ExpandFill;
				sectionRow.AddThemeConstantOverride("separation", 24);
				tab.AddChild(sectionRow);
				scroll.SizeFlagsHorizontal = SizeFlags.ExpandFill;
				sectionRow.AddChild(scroll);
				var content = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
				content.AddThemeConstantOverride("separation", 14);
				scroll.AddChild(content);
				content.AddChild(new Label { Text = sections[0].Title, AutowrapMode = TextServer.AutowrapMode.WordSmart });
				var availableList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
				availableList.AddThemeConstantOverride("separation", 12);
				_availableList = availableList;
				content.AddChild(availableList);

				var usedScroll = new ScrollContainer();
				usedScroll.SizeFlagsVertical = SizeFlags.ExpandFill;
				usedScroll.SizeFlagsHorizontal = SizeFlags.ExpandFill;
				usedScroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
				sectionRow.AddChild(usedScroll);
				var usedContent = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
				usedContent.AddThemeConstantOverride("separation", 14);
				usedScroll.AddChild(usedContent);
				usedContent.AddChild(new Label { Text = sections[1].Title, AutowrapMode = TextServer.AutowrapMode.WordSmart });
				var usedList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
				usedList.AddThemeConstantOverride("separation", 12);
				_usedList = usedList;
				usedContent.AddChild(usedList);
				return tab;
			}
			tab.AddChild(scroll);
			var rootContent = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
			rootContent.AddThemeConstantOverride("separation", 18);
			scroll.AddChild(rootContent);
			foreach (var section in sections)
			{
				Label heading = new() { Text = section.Title, AutowrapMode = TextServer.AutowrapMode.WordSmart };
				rootContent.AddChild(heading);
				// Each section gets its own VBoxContainer so refreshes can clear that section
				// without destroying the heading label or wiping out sibling sections. Without this
				// split, the first parameter's refresh obliterates the second parameter's controls.
				VBoxContainer sectionBody = new() { Name = "Section_" + section.Title, SizeFlagsHorizontal = SizeFlags.ExpandFill };
				sectionBody.AddThemeConstantOverride("separation", 18);
				sectionBody.AddToGroup("ValteBex.TrainOverviewTab" + destinationTab);
				rootContent.AddChild(sectionBody);
				// Tab 0 only reaches this loop when it does not have exactly two sections; its
				// list is then the new-train catalogue.
				if (destinationTab == 0)
				{
					_availableList = sectionBody;
				}
				if (destinationTab == 3 && section.Title == "Services")
				{
					_servicesOperationsLabel = new Label
					{
						Text = "",
						AutowrapMode = TextServer.AutowrapMode.WordSmart,
						Visible = false
					};
					_servicesOperationsLabel.AddThemeColorOverride("font_color", new Color(0.95f, 0.48f, 0.38f));
					rootContent.AddChild(_servicesOperationsLabel);
				}
				if (destinationTab == 1 && section.Title == "Trains")
				{
					_ownedList = sectionBody;
				}
				if (destinationTab == 2 && section.Title == "Routes")
				{
					_routeList = sectionBody;
				}
				if (destinationTab == 3 && section.Title == "Services")
				{
					_serviceList = sectionBody;
				}
				if (destinationTab == 2 && section.Title == "Route Design")
				{
					// _routesScroll is the Routes tab's scroll, which holds the Route Design and
					// Routes sections.
					_routeBuilderList = sectionBody;
					_routesScroll = scroll;
				}
				if (destinationTab == 3 && section.Title == "Services")
				{
					_servicesScroll = scroll;
				}
				if (destinationTab == 4 && section.Title == "Blueprints")
				{
					_blueprintList = sectionBody;
				}
			}
			return tab;
		}

		private void OnServicesScrollGuiInput(InputEvent input)
		{
			if (input is InputEventMouseButton or InputEventMouseMotion)
			{
				// Time.GetTicksMsec returns ulong. The cast to long keeps comparisons with the
				// signed hold deadline simple.
				long now = (long)Time.GetTicksMsec();
				long hold = now + ServicesInteractionHoldMilliseconds;

				PruneRetiredRefreshNodes();

				// The deadline only moves forward, so a shorter hold can never cut off a longer
				// one already set.
				if (hold > _servicesInteractionUntilMilliseconds)
				{
					_servicesInteractionUntilMilliseconds = hold;
				}
			}
		}

		public override void _Process(double delta)
		{
			if (!Visible)
			{
				return;
			}
			// A refresh asked for by the player's own action runs at once, without waiting for the
			// pointer to leave the panel.
			if (RefreshOnNextProcess)
			{
				RefreshOnNextProcess = false;
				Refresh();
				return;
			}
			RefreshLiveValues();
			TryApplyPendingRefresh();
		}

		private void TryApplyPendingRefresh()
		{
			// Nothing to do unless a refresh is pending. It also holds off while
			// RefreshOnNextProcess is set, so the two paths never both rebuild in one frame.
			if (!_refreshPending || RefreshOnNextProcess)
			{
				return;
			}

			long now = (long)Time.GetTicksMsec();

			//  User is actively interacting with the panel; defer.
			if (IsUserInteracting(now))
			{
				return;
			}

			//  Throttle to at most once every 250 ms.
			if (now - _lastRefreshMilliseconds < 250)
			{
				return;
			}

			// Both flags are cleared before Refresh, so a ScheduleFullRefresh raised during the
			// rebuild stays pending for a later frame.
			_refreshPending = false;
			_fullRefreshScheduled = false;
			Refresh();
		}
	private void RefreshLiveValues()
	{
		// Live values update only when the window is visible and cities have loaded. An empty city
		// list skips every refresh.
		if (!Visible || _cities.Count == 0)
		{
			return;
		}

		RefreshHeaderValues();
		RefreshAvailableTrainLiveValues();
		RefreshOwnedTrainLiveValues();
		RefreshRouteLiveValues();

		// Blueprint and service values are only refreshed while their tabs are shown.
		if (_tabs == null || _tabs.CurrentTab == 4 || _tabs.CurrentTab == 3)
		{
			RefreshBlueprintLiveValues();
			RefreshServiceLiveValues();
		}
	}

		private void RefreshHeaderValues()
		{
			if (_cashLabel != null && _tabs != null && _tabs.CurrentTab == 0 && _company != null)
			{
				_cashLabel.Text = $"Balance {FormatCurrencyForPanel(_company.Treasury)}";
			}
		}

		private void RefreshAvailableTrainLiveValues()
		{
			if (_company == null)
			{
				return;
			}
			foreach ((string trainTypeId, AvailableTrainLiveControls controls) in _availableTrainLiveValueControls)
			{
				// Cards whose controls are already queued for deletion are skipped, so stale
				// entries from a prior render are never written to.
				if (controls.Card.IsQueuedForDeletion() || !_gameState.TrainTypes.TryGetValue(trainTypeId, out TrainType? trainType)) continue;
				UpdateAvailableTrainCard(trainType, controls);
			}
			foreach ((Guid trainId, UsedTrainLiveControls controls) in _usedTrainLiveControls)
			{
				if (controls.BuyButton.IsQueuedForDeletion()) continue;
				UpdateUsedTrainBuyButton(controls);
			}
		}

		private void ApplyAvailableTrainCardStyle(StyleBoxFlat style, int tier)
		{
			style.SetBorderWidthAll(1);
			style.BorderColor = tier switch
			{
				0 => new Color(0.16f, 0.52f, 0.18f, 0.95f),
				1 => new Color(0.64f, 0.48f, 0.12f, 0.95f),
				_ => new Color(0.55f, 0.19f, 0.16f, 0.95f)
			};
		}

		private void RefreshOwnedTrainLiveValues()
		{
			if (_company == null)
			{
				return;
			}
			foreach ((Guid trainId, OwnedTrainLiveControls controls) in _ownedTrainLiveValueControls)
			{
				if (controls.Revenue.IsQueuedForDeletion()) continue;
				CompanyTrain? train = _gameState.CompanyTrains.FirstOrDefault(candidate => candidate.Id == trainId);
				if (train == null) continue;
				UpdateOwnedTrainCard(train, controls);
			}
		}

		private void RefreshRouteLiveValues()
		{
			ulong? signature = null;
			foreach (Control value in _routeLiveValueControls)
			{
				if (value.IsQueuedForDeletion())
				{
					continue;
				}
				// The signature depends only on game state, so it is the same for every control in
				// the loop and is worked out once. One mismatch queues a single deferred full Refresh
				// and stops the scan.
				signature ??= CalculateStructureSignature();
				// Controls that carry no "rc_route_signature" meta never trigger a re-render. The
				// stored value is read as Int64 and reinterpreted as ulong for the comparison.
				if (value.HasMeta("rc_route_signature") && (ulong)value.GetMeta("rc_route_signature")!.AsInt64() != signature)
				{
					CallDeferred(MethodName.Refresh);
					return;
				}
			}
		}

		private void RefreshBlueprintLiveValues()
		{
			foreach ((Label builds, Label cost, Button build, TrainBlueprint blueprint) in _blueprintLiveValueControls)
			{
				if (builds.IsQueuedForDeletion()) continue;
				builds.Text = $"{blueprint.BuildsRemaining} of {blueprint.BuildAllowance} builds left";
				cost.Text = $"Build cost {FormatCurrencyForPanel(blueprint.BuildCost)}";
				string? reason = GetBlueprintBuildBlockReason(blueprint);
				build.Disabled = reason != null;
				build.TooltipText = reason ?? $"Build a {blueprint.Name} for {FormatCurrencyForPanel(blueprint.BuildCost)}.";
			}
		}

		private ulong CalculateStructureSignature()
		{
			// Starts from zero. With no company, trains, offers, routes or services, the signature
			// stays zero. Only what decides which cards and controls exist is hashed; figures that
			// change every moment (treasury, revenue, loads) are updated in place instead.
			ulong hash = 0;
			if (_company == null || _gameState == null)
			{
				return hash;
			}

			hash = CombineStructureHash(hash, _company.Id);
			hash = CombineStructureHash(hash, _canManageCompany ? 1UL : 0UL);
			hash = CombineStructureHash(hash, _quickRouteReadyTrainId ?? Guid.Empty);

			foreach (CompanyTrain train in GetOwnedTrains())
			{
				hash = CombineStructureHash(hash, train.Id);
				hash = CombineStructureHash(hash, train.Name);
				hash = CombineStructureHash(hash, (ulong)train.Carriages.Count);
				hash = CombineStructureHash(hash, train.AssignedServiceId ?? Guid.Empty);
				hash = CombineStructureHash(hash, (ulong)TrainLifecycleService.GetEffectiveStatus(_gameState, train));
				hash = CombineStructureHash(hash, AuctionHouseService.IsTrainListed(_gameState, train.Id) ? 1UL : 0UL);
				hash = CombineStructureHash(hash, train.HasCargoBuyerWarning ? 1UL : 0UL);
			}

			foreach (TrainType trainType in GetCatalogueTypes())
			{
				hash = CombineStructureHash(hash, trainType.Id);
				hash = CombineStructureHash(hash, TrainCatalogue.IsReleasedForCompany(_gameState, _company, trainType) ? 1UL : 0UL);
				hash = CombineStructureHash(hash, TrainCatalogue.CanUnlockEarly(_gameState, _company, trainType) ? 1UL : 0UL);
			}

			foreach (CompanyTrain train in _gameState.UsedTrainsForSale)
			{
				hash = CombineStructureHash(hash, train.Id);
			}

			// Routes are hashed sorted by name, ignoring case, so a change in the collection's own
			// order alone does not alter the signature.
			foreach (TrainRoute route in GetCompanyRoutes().OrderBy(route => route.Name, StringComparer.OrdinalIgnoreCase))
			{
				hash = CombineStructureHash(hash, route.Id);
				hash = CombineStructureHash(hash, route.Name);
				hash = CombineStructureHash(hash, route.IsPendingDeletion ? 1UL : 0UL);
				hash = CombineStructureHash(hash, route.Pattern);
				hash = CombineStructureHash(hash, (ulong)route.Stops.Count);

				foreach (TrainScheduleStop stop in route.Stops)
				{
					hash = CombineStructureHash(hash, TrainRouteEditingService.StopKey(stop));
					hash = CombineStructureHash(hash, (ulong)stop.Kind);
				}
			}

			foreach (TrainService service in GetCompanyServices())
			{
				hash = CombineStructureHash(hash, service.Id);
				hash = CombineStructureHash(hash, service.CompanyTrainId);
				hash = CombineStructureHash(hash, service.TrainRouteId);
				hash = CombineStructureHash(hash, service.IsStoppingAtNextStop ? 1UL : 0UL);
				hash = CombineStructureHash(hash, service.IsRunning ? 1UL : 0UL);
			}

			foreach (TrainBlueprint blueprint in GetCompanyBlueprints())
			{
				hash = CombineStructureHash(hash, blueprint.Id);
			}

			return hash;
		}

		private static ulong CombineStructureHash(ulong hash, ulong value) =>
			// 64-bit FNV-style mixing. Not cryptographic.
			(hash ^ value) * 1099511628211UL;

		private static ulong CombineStructureHash<T>(ulong hash, T value) =>
			CombineStructureHash(hash, (ulong)(uint)(value is null ? 0 : value.GetHashCode()));

				private void RefreshServiceLiveValues()
		{
			foreach ((Label remaining, CompanyTrain train, Action refresh) in _serviceLiveValueControls)
			{
				if (remaining.IsQueuedForDeletion()) continue;
				refresh();
			}
		}
	private void RenderOwnedTrains()
	{
		if (_ownedList == null || _company == null) return;
		FreeChildrenImmediately(_ownedList);
		_ownedTrainLiveValueControls.Clear();
		_ownedTrainActionButtons.Clear();
		List<CompanyTrain> trains = GetOwnedTrains();
		Color accent = GetCompanyAccent();
		if (trains.Count == 0)
		{
			_ownedList.AddChild(DepotLabel("No trains yet. Buy one from the Available tab.", 14, GameTheme.MutedText));
			return;
		}

		foreach (CompanyTrain train in trains)
		{
			_gameState.TrainTypes.TryGetValue(train.TrainTypeId, out TrainType? trainType);
			TrainService? service = GetAssignedService(train);
			TrainRoute? route = service == null ? null : FindRoute(service.TrainRouteId);
			PanelContainer card = CreateTrainPanelCard(train, trainType);
			var root = (VBoxContainer)card.GetChild(0);
			var headerRow = new HBoxContainer();
			headerRow.AddThemeConstantOverride("separation", 10);
			root.AddChild(headerRow);
			LineEdit nameEditor = new()
			{
				Name = "TrainNameEditor",
				Text = train.Name,
				Editable = _canManageCompany,
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				CustomMinimumSize = new Vector2(120, 0),
				TooltipText = _canManageCompany ? "Rename this train." : "Only the company president can rename trains."
			};
			nameEditor.AddThemeStyleboxOverride("normal", GameTheme.Panel(GameTheme.SurfaceSelected, GameTheme.Border, 4));
			nameEditor.AddThemeStyleboxOverride("focus", GameTheme.Panel(GameTheme.SurfaceSelected, GameTheme.Brass, 4));
			nameEditor.AddThemeStyleboxOverride("read_only", GameTheme.Panel(GameTheme.SurfaceSelected, GameTheme.Border, 4));
			nameEditor.TextSubmitted += _ => CommitTrainName(train, nameEditor);
			nameEditor.FocusExited += () => CommitTrainName(train, nameEditor);
			headerRow.AddChild(nameEditor);
			headerRow.AddChild(CreateTrainConditionLabel(train, trainType));
			Button inspect = new() { Text = "Inspect", TooltipText = "Show this train on the map." };
			StyleDepotAction(inspect, new Color(0.1f, 0.26f, 0.34f, 0.96f), new Color(0.6f, 0.9f, 1f, 0.95f));
			inspect.Pressed += () => TrainViewRequested?.Invoke(train.Id);
			headerRow.AddChild(inspect);
			if (service != null)
			{
				Button editService = new() { Text = "Edit Service", TooltipText = "Open this train's service in the Services tab." };
				StyleDepotAction(editService, new Color(0.1f, 0.26f, 0.14f, 0.96f), new Color(0.55f, 0.95f, 0.55f, 0.95f));
				editService.Pressed += () => ShowServiceEditor(train.Id);
				headerRow.AddChild(editService);
			}
			Button overflow = new() { Text = "…", TooltipText = "More actions" };
			StyleDepotAction(overflow, new Color(0.08f, 0.12f, 0.12f, 0.96f), new Color(0.4f, 0.5f, 0.5f, 0.95f));
			headerRow.AddChild(overflow);
			PopupPanel menu = CreateOwnedTrainMenu(train, trainType);
			root.AddChild(menu);
			overflow.Pressed += () => menu.PopupOnParent(new Rect2I(
				(Vector2I)(overflow.GlobalPosition + new Vector2(0, overflow.Size.Y + 4)),
				new Vector2I(280, 0)));

			var metrics = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
			metrics.AddThemeConstantOverride("h_separation", 18);
			metrics.AddThemeConstantOverride("v_separation", 8);
			root.AddChild(metrics);
			TrainMetricValue state = new("State");
			TrainMetricValue currentSpeed = new("Speed");
			TrainMetricValue maintenance = new("Upkeep");
			TrainMetricValue serviceMetric = new("Service");
			TrainMetricValue load = new("Load");
			TrainMetricValue revenue = new("Revenue");
			TrainMetricValue profit = new("Profit");
			TrainMetricValue routeCheck = new("Route check");
			TrainMetricValue warning = new("Warning");
			foreach (TrainMetricValue metric in new[] { state, currentSpeed, maintenance, serviceMetric, load, revenue, profit, routeCheck, warning })
				metrics.AddChild(metric);

			// The consist sits at the foot of the card, with the actions for its route beneath it.
			var consistContent = new VBoxContainer
			{
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				SizeFlagsVertical = SizeFlags.ShrinkEnd
			};
			consistContent.AddThemeConstantOverride("separation", 8);
			root.AddChild(consistContent);
			var preview = new TrainConsistPreview
			{
				CustomMinimumSize = new Vector2(260, 72),
				SizeFlagsHorizontal = SizeFlags.ExpandFill
			};
			consistContent.AddChild(preview);
			if (service != null && route != null)
			{
				consistContent.AddChild(CreateRouteCardActions(train, service, route));
			}
			else if (_quickRouteReadyTrainId == train.Id && _draftRouteStops.Count >= 2)
			{
				consistContent.AddChild(CreateQuickRouteOffer(train));
			}
			else
			{
				Button pickStart = new()
				{
					Text = GameLocalization.Text("TRAIN_QUICK_ROUTE_PICK_START"),
					Disabled = !_canManageCompany,
					TooltipText = "Pick this train's stops on the map."
				};
				StyleDepotAction(pickStart, new Color(0.1f, 0.26f, 0.14f, 0.96f), new Color(0.55f, 0.95f, 0.55f, 0.95f));
				pickStart.Pressed += () => BeginQuickRoute(train.Id);
				consistContent.AddChild(pickStart);
				Button assign = new()
				{
					Text = "Assign to Route",
					Disabled = !_canManageCompany || GetCompanyRoutes().All(candidate => candidate.IsPendingDeletion),
					TooltipText = "Choose one of the company's saved routes for this train."
				};
				StyleDepotAction(assign, new Color(0.1f, 0.26f, 0.34f, 0.96f), new Color(0.6f, 0.9f, 1f, 0.95f));
				assign.Pressed += () => ShowServiceAssignment(train.Id, null, emphasiseRoute: true);
				consistContent.AddChild(assign);
			}
			_ownedList.AddChild(card);

			// Previews are set up only once they are in the tree, because their _Ready turns
			// processing off.
			if (service != null && route != null && trainType != null)
			{
				SetServicePreview(preview, train, trainType, route);
			}
			else if (trainType != null)
			{
				preview.SetParkedTrain(train, accent, trainType);
			}
			var controls = new OwnedTrainLiveControls(preview, state, currentSpeed, maintenance, serviceMetric, load, revenue, profit, routeCheck, warning);
			_ownedTrainLiveValueControls[train.Id] = controls;
			UpdateOwnedTrainCard(train, controls);
		}
	}

	private Button CreateTrainActionButton(string text, Color color, Color borderColor)
	{
		Button b = new()
		{
			Text = text,
			ToggleMode = true,
			CustomMinimumSize = new Vector2(132, 38),
			MouseFilter = Control.MouseFilterEnum.Stop
		};
		var s = new StyleBoxFlat { BgColor = color };
		s.SetCornerRadiusAll(4);
		s.SetBorderWidthAll(1);
		s.BorderColor = borderColor;
		b.AddThemeStyleboxOverride("normal", s);
		var pressed = new StyleBoxFlat { BgColor = borderColor with { A = 0.78f } };
		pressed.SetCornerRadiusAll(4);
		pressed.BorderColor = new Color(1, 0.85f, 0.25f, 0.95f);
		pressed.SetBorderWidthAll(1);
		b.AddThemeStyleboxOverride("pressed", pressed);
		return b;
	}

	private string GetLoadTypeLabel(CarriageLoadType loadType)
	{
		return loadType switch
		{
			CarriageLoadType.Mail => "Mail",
			CarriageLoadType.SpecialCargo => "Special cargo",
			CarriageLoadType.SpecialPassengers => "Special passengers",
			_ when TrainLoadoutService.TryGetResourceType(loadType, out ResourceType resource) => GameLocalization.ResourceName(resource),
			_ => loadType.ToString()
		};
	}

	/// <summary>
	/// Market goods show today's unit price beside their name; mail and special loads have no
	/// market price.
	/// </summary>
	private string GetLoadTypeOptionLabel(CarriageLoadType loadType)
	{
		return TrainLoadoutService.TryGetResourceType(loadType, out ResourceType resource)
			? $"{GetLoadTypeLabel(loadType)} {FormatCurrencyForPanel(_gameState.CargoMarket.GetUnitPrice(resource))}/unit"
			: GetLoadTypeLabel(loadType);
	}

	private void ClearChildren(Node node)
	{
		// Same synchronous detach-then-Free as FreeChildrenImmediately, so no replaced control
		// lingers for a frame.
		foreach (Node child in node.GetChildren().ToArray())
		{
			node.RemoveChild(child);
			child.Free();
		}
	}

	/// <summary>
	/// Interaction counts while the services hold window has not expired or while the mouse is
	/// inside the window's visible rect. With the pointer resting over the panel, pending rebuilds
	/// wait indefinitely.
	/// </summary>
	private bool IsUserInteracting(long now) =>
		now < _servicesInteractionUntilMilliseconds
		|| (GetVisibleRect().HasPoint(GetMousePosition()) && Visible);

	private void ScheduleFullRefresh()
	{
		// Use a flag even if a full one is already pending so new work isn't lost.
		_refreshPending = true;
		// Both flags are set even if a refresh is already pending, so a request made mid-wait is
		// not dropped.
		_fullRefreshScheduled = true;
	}

	// Forget retired ghost nodes once they are freed or after a grace period.
	private void PruneRetiredRefreshNodes()
	{
			// Walks backwards so RemoveAt does not shift entries that are still to be visited.
			for (int i = _retiredRefreshNodes.Count - 1; i >= 0; i--)
			{
				if (!IsInstanceValid(_retiredRefreshNodes[i].Node)
					|| _retiredRefreshNodes[i].Node.IsQueuedForDeletion()
					|| (long)Time.GetTicksMsec() - _retiredRefreshNodes[i].AtMilliseconds >= 12000)
				{
					_retiredRefreshNodes.RemoveAt(i);
				}
			}
		}

		private void FreeRetiredRefreshNodes()
		{
			// Reverse iteration for the same reason: RemoveAt inside the loop. Each node is
			// detached from its parent before Free, so it leaves the tree synchronously.
			for (int i = _retiredRefreshNodes.Count - 1; i >= 0; i--)
			{
				Node node = _retiredRefreshNodes[i].Node;
				// Nodes already freed or queued for deletion are only forgotten here, never freed a
				// second time.
				if (!IsInstanceValid(node) || node.IsQueuedForDeletion())
				{
					_retiredRefreshNodes.RemoveAt(i);
					continue;
				}
				Node parent = node.GetParent();
				if (parent != null)
				{
					parent.RemoveChild(node);
				}
				node.Free();
				_retiredRefreshNodes.RemoveAt(i);
			}
		}

	private int OrderNeedsLoadType(CarriageOrder order)
	{
		return order switch
		{
			CarriageOrder.Load => 1,
			CarriageOrder.Unload => 2,
			CarriageOrder.UnloadAndLoad => 3,
			_ => 0
		};
	}

	private bool OrderUnloads(CarriageOrder order)
	{
		return order == CarriageOrder.Unload || order == CarriageOrder.UnloadAndLoad;
	}

	private string GetCarriageKindLabel(CarriageKind kind)
	{
		return kind switch
		{
			CarriageKind.Passenger => "Passenger carriage",
			CarriageKind.Freight => "Freight wagon",
			CarriageKind.Mail => "Mail van",
			_ => "Carriage"
		};
	}

	private string GetCarriageOrderLabel(CarriageOrder order)
	{
		return order switch
		{
			CarriageOrder.Keep => "Keep cargo",
			CarriageOrder.Load => "Load at stop",
			CarriageOrder.Unload => "Unload at stop",
			CarriageOrder.UnloadAndLoad => "Unload and load at stop",
			_ => order.ToString()
		};
	}

	private string GetDeparturePolicyLabel(ServiceDeparturePolicy policy, int waitSeconds)
	{
		return policy switch
		{
			ServiceDeparturePolicy.WaitUntilFull => $"Full or {waitSeconds} s",
			ServiceDeparturePolicy.WaitUntilHalfLoaded => $"Half full or {waitSeconds} s",
			ServiceDeparturePolicy.WaitForAnyLoad => $"Any load or {waitSeconds} s",
			_ => "After loading"
		};
	}

	private int GetWaitLimitOptionIndex(int seconds)
	{
		// Only 120 seconds maps to the second option. Every other value, including zero, maps to
		// index 0.
		return seconds == 120 ? 1 : 0;
	}

	// ── Depot Manager styling helpers ────────────────────────────────────────
	private void BuildDepotHeader(VBoxContainer list, string eyebrow, string heading, string detail)
	{
			VBoxContainer header = new()
			{
				SizeFlagsHorizontal = SizeFlags.ExpandFill
			};
			header.AddThemeConstantOverride("separation", 4);
			list.AddChild(header);
			Label id = new()
			{
				Text = eyebrow.ToUpperInvariant(),
				AutowrapMode = TextServer.AutowrapMode.WordSmart
			};
			id.AddThemeFontSizeOverride("font_size", 12);
			id.AddThemeColorOverride("font_color", new Color(0.95f, 0.78f, 0.25f, 1f));
			header.AddChild(id);
			Label hd = new()
			{
				Text = heading,
				AutowrapMode = TextServer.AutowrapMode.WordSmart
			};
			hd.AddThemeFontSizeOverride("font_size", 18);
			hd.AddThemeColorOverride("font_color", new Color(0.98f, 0.98f, 0.95f, 1f));
			header.AddChild(hd);
			Label sd = new()
			{
				Text = detail,
				AutowrapMode = TextServer.AutowrapMode.WordSmart
			};
			sd.AddThemeFontSizeOverride("font_size", 13);
			sd.AddThemeColorOverride("font_color", new Color(0.65f, 0.82f, 0.76f, 1f));
			header.AddChild(sd);
		}

	private void StyleDepotTabs()
	{
			if (_tabs == null) return;
			for (int i = 0; i < _tabs.GetTabCount(); i++)
			{
				Control? page = _tabs.GetTabControl(i);
				if (page == null) continue;
				Node? scroll = page.GetChildren().OfType<ScrollContainer>().FirstOrDefault();
				if (scroll is ScrollContainer sc)
				{
					var panel = new StyleBoxFlat { BgColor = new Color(0.03f, 0.08f, 0.06f, 0.92f) };
					panel.SetCornerRadiusAll(6);
					panel.SetContentMarginAll(10);
					sc.AddThemeStyleboxOverride("panel", panel);
				}
			}
			// Every tab state shares one set of margins, so hovering or selecting a tab never
			// shifts its text.
			foreach ((string state, Color background, Color border) in new[]
			{
				("tab_selected", GameTheme.SurfaceSelected, GameTheme.Brass),
				("tab_hovered", GameTheme.SurfaceRaised, GameTheme.BorderStrong),
				("tab_unselected", GameTheme.Surface, GameTheme.Border),
				("tab_disabled", GameTheme.SurfaceInset, GameTheme.Border)
			})
			{
				StyleBoxFlat tabStyle = GameTheme.Panel(background, border, 4);
				tabStyle.ShadowSize = 0;
				tabStyle.ContentMarginLeft = 14;
				tabStyle.ContentMarginRight = 14;
				tabStyle.ContentMarginTop = 6;
				tabStyle.ContentMarginBottom = 6;
				_tabs.AddThemeStyleboxOverride(state, tabStyle);
			}
		}

	private PanelContainer CreateDepotCard()
	{
			return CreateTrainPanelCard(null, null);
		}

		private static Label DepotLabel(string t, int s, Color c)
	{
			var label = new Label
			{
				Text = t,
				AutowrapMode = TextServer.AutowrapMode.WordSmart
			};
			label.AddThemeFontSizeOverride("font_size", s);
			label.AddThemeColorOverride("font_color", c);
			return label;
		}

		private Label DepotBadge(string t, Color c)
		{
			// Background pill for status (Temporarily improved/etc).
			return CreateBadge(t, c);
		}

		private Label DepotConditionBadge(double condition)
		{
			// Threshold colors: pass/review/block.
			Color c = condition >= 0.95 ? new Color(0.34f, 0.75f, 0.34f)
					: condition >= 0.70 ? new Color(0.78f, 0.66f, 0.18f)
					: new Color(0.78f, 0.28f, 0.28f);
			return DepotBadge($"Condition {Math.Round(condition * 100)}%", c);
		}

		private void StyleDepotAction(Button b, Color c, Color bc)
		{
			var s = new StyleBoxFlat { BgColor = c };
			s.SetCornerRadiusAll(4);
			s.SetBorderWidthAll(1);
			s.BorderColor = bc;
			b.AddThemeStyleboxOverride("normal", s);
			var p = new StyleBoxFlat { BgColor = bc with { A = 0.78f } };
			p.SetCornerRadiusAll(4);
			p.BorderColor = new Color(1, 0.85f, 0.25f, 0.95f);
			p.SetBorderWidthAll(1);
			b.AddThemeStyleboxOverride("pressed", p);
			// Padding goes on after the style boxes, since it is written into them.
			SetDepotButtonPadding(b);
		}

		private PanelContainer CreateTrainPanelCard(CompanyTrain? train, TrainType? trainType)
	{
		// A card needs a train type to show the consist's capacity. Otherwise the header reads
		// only the name.
		bool hasType = trainType != null;
		string number = train?.Name ?? trainType?.Name ?? "";
		number = number.Trim();
		// An all-whitespace name falls back to "Train", because of the Trim.
		string name = number == "" ? "Train" : number;
		int passengers = train?.TotalPassengerCapacity ?? trainType?.PassengerCapacity ?? 0;
		int cargo = train?.TotalCargoCapacity ?? trainType?.CargoCapacity ?? 0;
		string header = hasType ? name + " — " + trainType!.Name + "  •  " + FormatCapacity(passengers, cargo) : name;
		PanelContainer card = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		var style = new StyleBoxFlat { BgColor = new Color(0.05f, 0.11f, 0.09f, 0.96f) };
		style.SetCornerRadiusAll(6);
		style.SetBorderWidthAll(1);
		style.BorderColor = new Color(0.22f, 0.42f, 0.34f, 0.95f);
		style.SetContentMarginAll(12);
		card.AddThemeStyleboxOverride("panel", style);
		var root = new VBoxContainer();
		root.AddThemeConstantOverride("separation", 8);
		card.AddChild(root);
		root.AddChild(DepotLabel(header, 15, new Color(0.98f, 0.98f, 0.95f, 1f)));
		return card;
	}

		private void CaptureServiceScrollPositions()
		{
			//  Snapshot scroll offsets right before a render that is going to clear and rebuild.
			//  CaptureServiceScrollPositions -> clear -> rebuild -> RestoreScrollAfterLayout.
			_routesOuterScrollPosition = CaptureRoutesOuterScrollPosition();
			_servicesOuterScrollPosition = CaptureServicesOuterScrollPosition();
			_hasPendingServiceViewportSnapshot = true;
		}

			private ServiceViewportState CaptureServiceViewportState()
{
	Dictionary<Guid, (int tab, double scroll)> cardDetails = [];
	if (_serviceList != null)
	{
		foreach (Node child in _serviceList.GetChildren())
		{
			if (child is not PanelContainer) continue;

			CompanyTrain? ownerTrain = null;
			foreach (Node node in child.GetChildren())
			{
				if (node is VBoxContainer vb)
				{
					//  Look for the tab child + its scroll container by walking children once.
					TabContainer? tc = null;
					ScrollContainer? sc = null;
					for (int i = 0; i < vb.GetChildCount(); i++)
					{
						Node stack = vb.GetChild(i);
						if (stack is TabContainer maybeTab) { tc = maybeTab; continue; }
						if (stack is ScrollContainer maybeScroll) { sc = maybeScroll; continue; }
					}
					if (tc != null && sc != null)
					{
						// Cards are matched to trains by comparing the VBox node name with the
						// train's id. Cards with no match are left out.
						ownerTrain = GetOwnedTrains().FirstOrDefault(train => train.Id.ToString("N") == vb.Name);
						if (ownerTrain != null)
						{
							// Only the card's horizontal scroll is kept, along with its current
							// sub-tab.
							cardDetails[ownerTrain.Id] = (tc.CurrentTab, sc.ScrollHorizontal);
						}
					}
				}
			}
		}
	}

	return new ServiceViewportState(CaptureServicesOuterScrollPosition(), _servicesScroll?.ScrollHorizontal ?? 0, cardDetails);
}

private void RestoreServicesOuterScrollPosition(double position)
{
	if (_servicesScroll == null)
	{
		return;
	}

	VScrollBar scrollBar = _servicesScroll.GetVScrollBar();
	// The largest scroll offset is the bar range minus one page. Clamped at 0 so short content
	// cannot yield a negative target. For example, max 1200, page 400, min 0 gives 800.
	double maximum = Mathf.Max(0, scrollBar.MaxValue - scrollBar.Page - scrollBar.MinValue);
	_servicesScroll.ScrollVertical = Mathf.RoundToInt(Math.Clamp(position, 0, maximum));
}

private static ScrollContainer? FindParentScrollContainer(Node node)
{
	Node? current = node.GetParent();

	while (current != null)
	{
		if (current is ScrollContainer scrollContainer)
		{
			return scrollContainer;
		}

		current = current.GetParent();
	}

	return null;
}

private void RestoreScrollAfterLayout(double position)
{
	double applied = position;

	if (_servicesScroll != null)
	{
	 //  Snapshot the current position against a potential layout change: content rebuilds
	 //  may grow or shrink the inner content, which can shift the current value. Taking
	 //  both before applying means we restore to the pre-change request, not whatever
	 //  value happens to land after the engine adjusts scroll internally.
	 double snapshotHorizontal = _servicesScroll.ScrollHorizontal;

	 // The Route Design scroll's parent is restored only while a captured snapshot is pending.
	 // Nothing here clears that flag.
	 if (_hasPendingServiceViewportSnapshot && _routesScroll != null)
	 {
	 ScrollContainer? parent = FindParentScrollContainer(_routesScroll);
	 if (parent != null)
	 {
	 parent.ScrollVertical = Mathf.RoundToInt(_routesOuterScrollPosition);
	 parent.ScrollHorizontal = Mathf.RoundToInt(_servicesScroll.ScrollHorizontal);
	 }
			}

			VScrollBar vertical = _servicesScroll.GetVScrollBar();
	double servicesMax = Mathf.Max(0, vertical.MaxValue - vertical.Page - vertical.MinValue);
	_servicesScroll.ScrollVertical = Mathf.RoundToInt(Math.Clamp(applied, 0, servicesMax));

	//  Restore horizontal scroll on every ScrollContainer in the services tree, but use the
	//  snapshotted value captured at the start of this call. This handles the case where
	//  engine layout shifted our positions: we always aim for the user's intended spot.
	void RestoreScrollSubTree(Node node, double target)
	{
		if (node is ScrollContainer scroll)
		{
			HScrollBar hb = scroll.GetHScrollBar();
			double hMax = Mathf.Max(0, hb.MaxValue - hb.Page - hb.MinValue);

			// Clamp the snapshotted horizontal target to the current range.
			scroll.ScrollHorizontal = Mathf.RoundToInt(Math.Clamp(target, 0, hMax));
		}

		foreach (Node child in node.GetChildren())
		{
			RestoreScrollSubTree(child, target);
		}
	}

	RestoreScrollSubTree(_servicesScroll, snapshotHorizontal);

	 //  Re-apply the outer horizontal directly so a later layout pass from a nested
	 //  container doesn't leave it at the wrong position.
	 if (_servicesScroll != null)
	 {
	  // The outer container is set last so a nested container's clamp cannot leave it at a
	  // different value.
	  _servicesScroll.ScrollHorizontal = Mathf.RoundToInt(snapshotHorizontal);
	 }
	}
	//  Deferred outer: handles late admin passes from nested containers that may squash
	//  our vertical frame's scroll between two render cycles.
CallDeferred(MethodName.OnApplyScrollAfterLayout, position, false);
}

	/// <summary>
	/// verticalOnly false also re-reads the current largest horizontal scroll, rather than the one
	/// captured earlier, and clamps it to the new range.
	/// </summary>
	private void OnApplyScrollAfterLayout(double position, bool verticalOnly)
{
	// Restore scroll. verticalOnly distinguishes a vertical-only restore from a full one,
	// so later state changes (picker open, warning insert) don't snap the user's
	// horizontal view to the old position.
	if (_servicesScroll == null)
	{
		return;
	}

	VScrollBar vertical = _servicesScroll.GetVScrollBar();
	double servicesMax = Mathf.Max(0, vertical.MaxValue - vertical.Page - vertical.MinValue);
	_servicesScroll.ScrollVertical = Mathf.RoundToInt(Math.Clamp(position, 0, servicesMax));

	if (!verticalOnly)
	{
		HScrollBar horizontal = _servicesScroll.GetHScrollBar();
		double hServices = CaptureServicesHorizontalScroll();
		double hServicesMax = Mathf.Max(0, horizontal.MaxValue - horizontal.Page - horizontal.MinValue);
		_servicesScroll.ScrollHorizontal = Mathf.RoundToInt(Math.Clamp(hServices, 0, hServicesMax));

			if (_hasPendingServiceViewportSnapshot && _routesScroll != null)
			{
				ScrollContainer? parent = FindParentScrollContainer(_routesScroll);
				if (parent != null)
				{
					HScrollBar parentHorizontal = parent.GetHScrollBar();
					double parentMax = Mathf.Max(0, parentHorizontal.MaxValue - parentHorizontal.Page - parentHorizontal.MinValue);
					parent.ScrollHorizontal = Mathf.RoundToInt(Math.Clamp(_servicesScroll.ScrollHorizontal, 0, parentMax));
				}
			}
		}
	}

	private double CaptureRoutesOuterScrollPosition() => _routesScroll != null ? (double)_routesScroll.ScrollVertical : 0;

	// Reads the horizontal scroll of the outer services container and of every
	// ScrollContainer nested inside it, and keeps the largest value so the user
	// doesn't lose their place when a re-render fires mid-scroll.
	private double CaptureServicesHorizontalScroll()
	{
		double leftValue = _servicesScroll != null ? _servicesScroll.ScrollHorizontal : 0;
		double rightValue = 0;

		if (_servicesScroll != null)
		{
			var stack = new Stack<Node>();
			stack.Push(_servicesScroll);

			while (stack.Count > 0)
			{
				Node? node = stack.Pop();
				// The root is skipped for the inner maximum because its own value is already in
				// leftValue.
				if (ReferenceEquals(node, _servicesScroll))
				{
					foreach (Node child in node.GetChildren())
					{
						stack.Push(child);
					}
					continue;
				}

				if (node is ScrollContainer innerScroll)
				{
					rightValue = Math.Max(rightValue, innerScroll.ScrollHorizontal);
				}

				foreach (Node child in node.GetChildren())
				{
					stack.Push(child);
				}
			}
		}

		return Math.Max(leftValue, rightValue);
	}

	private double CaptureServicesOuterScrollPosition() => _servicesScroll != null
		? _servicesScroll.ScrollVertical
		: 0;


}
