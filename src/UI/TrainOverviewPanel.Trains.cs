/*
 * Builds and refreshes the depot's train cards: models on sale, used trains on the market, and the
 * company's own trains with their route actions. Each Render method empties its list, builds one
 * card per entry, and records the controls that change in a dictionary keyed by type or train id.
 * The matching Update method then rewrites values, tooltips and button states in place without
 * rebuilding. Purchases, unlocks, sales and service actions are sent as command objects through
 * SendCommand. Renaming is the exception: it writes the train's name directly and then schedules a
 * full refresh.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Trains;
using ValteBex.World;
using static Godot.Control;

namespace ValteBex.UI;

/// <summary>
/// The depot's train lists: new models for sale, the used-train market and the company's own
/// fleet.
/// </summary>
public partial class TrainOverviewPanel
{
	/// <summary>
	/// Badge fills. CreateTrainConditionLabel maps a train's condition to SuccessBadge,
	/// WarningBadge or DangerBadge, and each new-model card's badge starts with InfoBadge.
	/// </summary>
	private static readonly Color SuccessBadge = new(0.16f, 0.4f, 0.2f, 0.98f);
	private static readonly Color WarningBadge = new(0.5f, 0.38f, 0.1f, 0.98f);
	private static readonly Color DangerBadge = new(0.5f, 0.16f, 0.14f, 0.98f);
	private static readonly Color InfoBadge = new(0.1f, 0.26f, 0.34f, 0.98f);

	/// <summary>
	/// Models a company can buy now, plus those close enough to release to be unlocked early.
	/// Rusted models are left out because no new stock of them is sold.
	/// </summary>
	private IEnumerable<TrainType> GetCatalogueTypes()
	{
		// With no company or game state there is nothing to filter, so the catalogue is empty.
		if (_company == null || _gameState == null)
			return [];
		// The company is copied to a local so the lambdas below use the reference that was checked
		// above.
		Company company = _company;
		// A model is kept if it is not rusted for this company and is either released or at most
		// MaximumEarlyUnlockYears from release. The result is ordered by release year, then price,
		// then id ignoring case, so models with equal year and price still keep a fixed order
		// between refreshes.
		return _gameState.TrainTypes.Values
			.Where(trainType => TrainCatalogue.GetMarketStatus(_gameState, trainType, company) != TrainStatus.Rusted)
			.Where(trainType => TrainCatalogue.IsReleasedForCompany(_gameState, company, trainType)
				|| TrainCatalogue.GetYearsUntilRelease(_gameState, trainType) <= TrainCatalogue.MaximumEarlyUnlockYears)
			.OrderBy(trainType => TrainCatalogue.GetAvailableFromYear(_gameState, trainType))
			.ThenBy(trainType => trainType.PurchaseCost)
			.ThenBy(trainType => trainType.Id, StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Rebuilds the new-model list from scratch. It also clears the live-control map, whose entries
	/// would otherwise point at cards that have been freed.
	/// </summary>
	private void RenderAvailableTrains()
	{
		if (_availableList == null || _company == null) return;
		FreeChildrenImmediately(_availableList);
		_availableTrainLiveValueControls.Clear();
		Color accent = GetCompanyAccent();
		// Materialised once so the empty check and the loop use the same list.
		List<TrainType> types = GetCatalogueTypes().ToList();
		if (types.Count == 0)
		{
			_availableList.AddChild(DepotLabel("No train models are on sale this year.", 14, GameTheme.MutedText));
			return;
		}

		foreach (TrainType trainType in types)
		{
			// CreateTrainPanelCard's first child must be the card's VBoxContainer; the cast throws
			// otherwise.
			PanelContainer card = CreateTrainPanelCard(null, trainType);
			var root = (VBoxContainer)card.GetChild(0);
			var topRow = new HBoxContainer();
			topRow.AddThemeConstantOverride("separation", 10);
			root.AddChild(topRow);
			// The badge starts blank; UpdateAvailableTrainCard sets its text, tooltip and the
			// card's style tier.
			Label badge = CreateBadge("", InfoBadge);
			topRow.AddChild(badge);
			// A RangeStops of zero or less is shown as "any number of" stops.
			Label description = DepotLabel(
				$"{trainType.Role} train, {trainType.Era} era, serves up to {(trainType.RangeStops > 0 ? trainType.RangeStops.ToString() : "any number of")} stops",
				13,
				GameTheme.MutedText);
			description.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			topRow.AddChild(description);

			var preview = new TrainConsistPreview
			{
				CustomMinimumSize = new Vector2(260, 72),
				SizeFlagsHorizontal = SizeFlags.ExpandFill
			};
			root.AddChild(preview);

			var metrics = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
			metrics.AddThemeConstantOverride("h_separation", 18);
			metrics.AddThemeConstantOverride("v_separation", 8);
			root.AddChild(metrics);
			// The metrics are created without values so UpdateAvailableTrainCard can fill and
			// later refresh them in place.
			TrainMetricValue speed = new("Speed");
			TrainMetricValue cost = new("Price");
			TrainMetricValue maintenance = new("Upkeep");
			TrainMetricValue stock = new("Stock");
			metrics.AddChild(speed);
			metrics.AddChild(cost);
			metrics.AddChild(maintenance);
			metrics.AddChild(stock);

			var actions = new HBoxContainer();
			actions.AddThemeConstantOverride("separation", 12);
			root.AddChild(actions);
			Button buy = new() { Text = GameLocalization.Text("TRAIN_BUY_BUTTON") };
			StyleDepotAction(buy, new Color(0.1f, 0.26f, 0.14f, 0.96f), new Color(0.55f, 0.95f, 0.55f, 0.95f));
			// The id is copied so the Pressed lambda captures only the string.
			string trainTypeId = trainType.Id;
			buy.Pressed += () => BuyTrain(trainTypeId);
			actions.AddChild(buy);
			// The unlock button is added only for models TrainCatalogue allows to be unlocked
			// early. It is disabled for anyone but the president, and when the treasury is below
			// the cost: a cost of 500 against a treasury of 400 disables it.
			if (TrainCatalogue.CanUnlockEarly(_gameState, _company, trainType))
			{
				decimal unlockCost = TrainCatalogue.GetEarlyUnlockCost(_gameState, trainType);
				Button unlock = new()
				{
					Text = $"Unlock Early ({FormatCurrencyForPanel(unlockCost)})",
					Disabled = !_canManageCompany || _company.Treasury < unlockCost,
					TooltipText = $"Pay to buy {trainType.Name} {TrainCatalogue.GetYearsUntilRelease(_gameState, trainType)} years before its release."
				};
				StyleDepotAction(unlock, new Color(0.26f, 0.2f, 0.08f, 0.96f), new Color(0.95f, 0.8f, 0.4f, 0.95f));
				unlock.Pressed += () => SendCommand(new UnlockTrainDesignCommand(_company.Id, trainTypeId), "unlock_train_design");
				actions.AddChild(unlock);
			}

			_availableList.AddChild(card);
			preview.SetTrainType(trainType, accent);
			// Registered by type id so a later refresh updates this card without rebuilding it; a
			// repeated id replaces the earlier entry.
			var controls = new AvailableTrainLiveControls(card, badge, speed, cost, maintenance, stock, buy);
			_availableTrainLiveValueControls[trainType.Id] = controls;
			UpdateAvailableTrainCard(trainType, controls);

			// The first passenger and first cargo model are the tutorial's purchase targets.
			if (_tutorialPassengerTrainPurchaseControl == null && trainType.PassengerCapacity > 0 && trainType.CargoCapacity == 0)
				_tutorialPassengerTrainPurchaseControl = buy;
			// The check applies only while no target has been set yet, so later cards never
			// replace it. A model that carries both passengers and cargo matches neither check.
			if (_tutorialCargoTrainPurchaseControl == null && trainType.CargoCapacity > 0 && trainType.PassengerCapacity == 0)
				_tutorialCargoTrainPurchaseControl = buy;
		}
	}

	/// <summary>
	/// Refreshes one new-model card from current state. A model's upkeep is its base upkeep times 2
	/// when the model is degraded, times the company's legacy multiplier. For example, 1000 base,
	/// degraded, with a multiplier of 0.9 gives 1000 × 2 × 0.9 = 1800 a year.
	/// </summary>
	private void UpdateAvailableTrainCard(TrainType trainType, AvailableTrainLiveControls controls)
	{
		if (_company == null) return;
		decimal price = _gameState.GetTrainPurchaseCost(_company, trainType);
		TrainStatus marketStatus = TrainCatalogue.GetMarketStatus(_gameState, trainType, _company);
		int remaining = TrainCatalogue.GetRemainingQuantity(_gameState, trainType);
		bool released = TrainCatalogue.IsReleasedForCompany(_gameState, _company, trainType);
		// A new train takes the model's market status, and a degraded train costs double to keep.
		decimal upkeep = trainType.MaintenancePerYear
			* (marketStatus == TrainStatus.Degraded ? 2m : 1m)
			* _gameState.GetLegacyMultiplier(_company, LegacyModifierKind.TrainMaintenance);

		controls.Speed.SetValue($"{trainType.SpeedKph:0} km/h");
		controls.Cost.SetValue(FormatCurrencyForPanel(price));
		controls.Maintenance.SetValue($"{FormatCurrencyForPanel(upkeep)}/yr");
		// A remaining count of int.MaxValue is read as unlimited stock, and then no "built in all"
		// tooltip is shown.
		controls.Stock.SetValue(
			remaining == int.MaxValue ? "Unlimited" : $"{remaining} left",
			remaining == int.MaxValue ? "" : $"{TrainCatalogue.GetAvailableQuantity(_gameState, trainType)} built in all.");

		// Any block reason both disables Buy and replaces its tooltip, so the player sees why the
		// button is unavailable.
		string? reason = GetPurchaseBlockReason(trainType, price, remaining, released, marketStatus);
		controls.BuyButton.Disabled = reason != null;
		controls.BuyButton.TooltipText = reason ?? $"Buy a new {trainType.Name} for {FormatCurrencyForPanel(price)}.";

		// Card style tier: 0 for a model that can be bought now, 1 for an unreleased or degraded
		// model, and 2 for a sold-out model or one on sale that this company is blocked from
		// buying.
		int tier;
		if (!released)
		{
			controls.Badge.Text = $"From {TrainCatalogue.GetAvailableFromYear(_gameState, trainType)}";
			tier = 1;
		}
		else if (remaining <= 0)
		{
			controls.Badge.Text = "Sold out";
			tier = 2;
		}
		else if (marketStatus == TrainStatus.Degraded)
		{
			controls.Badge.Text = "Degraded model";
			tier = 1;
		}
		else
		{
			controls.Badge.Text = "On sale";
			tier = reason == null ? 0 : 2;
		}
		controls.Badge.TooltipText = TrainCatalogue.GetAvailabilityText(_gameState, trainType);
		// The tier is applied only when the card's panel style is a StyleBoxFlat; otherwise the
		// card keeps its look.
		if (controls.Card.GetThemeStylebox("panel") is StyleBoxFlat style)
			ApplyAvailableTrainCardStyle(style, tier);
	}

	/// <summary>
	/// Returns the first reason that applies, in the order written. For example, an unreleased
	/// model the company also cannot afford reports its release year, not the price.
	/// </summary>
	private string? GetPurchaseBlockReason(TrainType trainType, decimal price, int remaining, bool released, TrainStatus marketStatus)
	{
		if (_company == null) return "No company is selected.";
		if (!_canManageCompany) return "Only the company president can buy trains.";
		if (!released) return $"{trainType.Name} is not available until {TrainCatalogue.GetAvailableFromYear(_gameState, trainType)}.";
		if (marketStatus == TrainStatus.Rusted) return $"{trainType.Name} is a rusted model and is no longer available new.";
		if (remaining <= 0) return $"{trainType.Name} is sold out.";
		if (_company.Treasury < price) return $"{_company.Name} cannot afford {trainType.Name}.";
		if (!TrainFleetRules.CanAcquireTrain(_gameState, _company))
			return $"{_company.Name} has reached its fleet limit of {TrainFleetRules.GetFleetLimit(_company)} trains.";
		return null;
	}

	private void BuyTrain(string trainTypeId)
	{
		if (_company == null) return;
		SendCommand(new BuyTrainCommand(_company.Id, trainTypeId), "buy_train");
	}

	/// <summary>
	/// Rebuilds the used-market list, sorted by train name. Trains whose type id is missing from
	/// TrainTypes get no card.
	/// </summary>
	private void RenderUsedTrains()
	{
		if (_usedList == null || _company == null) return;
		FreeChildrenImmediately(_usedList);
		_usedTrainLiveControls.Clear();
		Color accent = GetCompanyAccent();
		List<CompanyTrain> trains = _gameState.UsedTrainsForSale.OrderBy(train => train.Name).ToList();
		if (trains.Count == 0)
		{
			_usedList.AddChild(DepotLabel("No used trains are for sale.", 14, GameTheme.MutedText));
			return;
		}

		foreach (CompanyTrain train in trains)
		{
			if (!_gameState.TrainTypes.TryGetValue(train.TrainTypeId, out TrainType? trainType)) continue;
			// The price is worked out once here and stored in the live controls. Later refreshes
			// only re-check affordability against this stored price.
			decimal price = TrainSellService.GetUsedPurchasePrice(train, trainType);
			PanelContainer card = CreateTrainPanelCard(train, trainType);
			var root = (VBoxContainer)card.GetChild(0);
			var topRow = new HBoxContainer();
			topRow.AddThemeConstantOverride("separation", 10);
			root.AddChild(topRow);
			topRow.AddChild(CreateTrainConditionLabel(train, trainType));
			string modifiers = BuildTrainModifierSummary(train);
			// The modifier line is added only when the train has modifiers to list.
			if (modifiers != "")
			{
				Label summary = DepotLabel(modifiers, 13, GameTheme.MutedText);
				summary.SizeFlagsHorizontal = SizeFlags.ExpandFill;
				topRow.AddChild(summary);
			}
			var preview = new TrainConsistPreview
			{
				CustomMinimumSize = new Vector2(260, 72),
				SizeFlagsHorizontal = SizeFlags.ExpandFill
			};
			root.AddChild(preview);
			var metrics = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
			metrics.AddThemeConstantOverride("h_separation", 18);
			root.AddChild(metrics);
			metrics.AddChild(new TrainMetricValue("Price", FormatCurrencyForPanel(price)));
			// Shown speed is the model's speed times the train's own multiplier: 120 km/h × 0.9
			// shows 108 km/h.
			metrics.AddChild(new TrainMetricValue("Speed", $"{trainType.SpeedKph * train.SpeedMultiplier:0} km/h"));
			metrics.AddChild(new TrainMetricValue("Lifetime revenue", FormatCurrencyForPanel(train.LifetimeRevenue)));
			Button buy = new() { Text = "Buy Used" };
			StyleDepotAction(buy, new Color(0.1f, 0.26f, 0.14f, 0.96f), new Color(0.55f, 0.95f, 0.55f, 0.95f));
			Guid trainId = train.Id;
			buy.Pressed += () => SendCommand(new BuyUsedTrainCommand(_company.Id, trainId), "buy_used_train");
			root.AddChild(buy);
			_usedList.AddChild(card);
			preview.SetTrain(train, accent, trainType);
			// Registered by train id so UpdateUsedTrainBuyButton can re-enable or block the button
			// as the treasury or fleet changes.
			var controls = new UsedTrainLiveControls(buy, price);
			_usedTrainLiveControls[train.Id] = controls;
			UpdateUsedTrainBuyButton(controls);
		}
	}

	private void UpdateUsedTrainBuyButton(UsedTrainLiveControls controls)
	{
		string? reason = GetUsedTrainBlockReason(controls.Price);
		controls.BuyButton.Disabled = reason != null;
		controls.BuyButton.TooltipText = reason ?? $"Buy this train for {FormatCurrencyForPanel(controls.Price)}.";
	}

	/// <summary>
	/// The same gate as for new trains, minus release, rusting and stock, which concern only new
	/// models.
	/// </summary>
	private string? GetUsedTrainBlockReason(decimal price)
	{
		if (_company == null) return "No company is selected.";
		if (!_canManageCompany) return "Only the company president can buy trains.";
		if (_company.Treasury < price) return $"{_company.Name} cannot afford this train.";
		if (!TrainFleetRules.CanAcquireTrain(_gameState, _company))
			return $"{_company.Name} has reached its fleet limit of {TrainFleetRules.GetFleetLimit(_company)} trains.";
		return null;
	}

	/// <summary>
	/// The train's condition with what it means for running costs and for its value when it is
	/// retired or sold.
	/// </summary>
	private Label CreateTrainConditionLabel(CompanyTrain train, TrainType? trainType)
	{
		// With no known type, both values read "nothing".
		string salvage = trainType == null ? "nothing" : FormatCurrencyForPanel(TrainSellService.GetResaleValue(train, trainType));
		string market = trainType == null ? "nothing" : FormatCurrencyForPanel(TrainSellService.GetMarketSaleValue(train, trainType));
		(Color colour, string explanation) = train.Status switch
		{
			TrainStatus.Degraded => (WarningBadge, "Degraded: a newer model has superseded this design. Upkeep is doubled"),
			TrainStatus.Rusted => (DangerBadge, "Rusted: this model can no longer run"),
			_ => (SuccessBadge, "In good condition")
		};
		// The badge text is the enum name of the train's status.
		Label label = CreateBadge(train.Status.ToString(), colour);
		label.TooltipText = $"{explanation}.\nRetiring pays {salvage} salvage; the used market pays {market}.";
		string modifiers = BuildTrainModifierSummary(train);
		if (modifiers != "")
			label.TooltipText += "\n" + modifiers;
		return label;
	}

	/// <summary>
	/// Builds the sell menu for an owned train. Both buttons share one block reason, and when the
	/// type is unknown both show a value of zero.
	/// </summary>
	private PopupPanel CreateOwnedTrainMenu(CompanyTrain train, TrainType? trainType)
	{
		var menu = new PopupPanel();
		menu.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceRaised, GameTheme.Brass, 5));
		var list = new VBoxContainer();
		list.AddThemeConstantOverride("separation", 6);
		menu.AddChild(list);
		bool listed = AuctionHouseService.IsTrainListed(_gameState, train.Id);
		// The president check comes first, so someone who is not president sees that reason even
		// when the train is also listed at auction.
		string? blockReason = !_canManageCompany
			? "Only the company president can sell trains."
			: listed ? "This train is listed at the Auction House." : null;
		decimal salvage = trainType == null ? 0m : TrainSellService.GetResaleValue(train, trainType);
		decimal market = trainType == null ? 0m : TrainSellService.GetMarketSaleValue(train, trainType);
		Guid trainId = train.Id;

		Button retire = new()
		{
			Text = $"Retire for {FormatCurrencyForPanel(salvage)} salvage",
			Disabled = blockReason != null,
			TooltipText = blockReason ?? "Scrap the train. Any service it runs is removed.",
			Alignment = HorizontalAlignment.Left
		};
		Button sell = new()
		{
			Text = $"Sell to used market for {FormatCurrencyForPanel(market)}",
			Disabled = blockReason != null,
			TooltipText = blockReason ?? "Other companies can then buy the train. Any service it runs is removed.",
			Alignment = HorizontalAlignment.Left
		};
		foreach (Button button in new[] { retire, sell })
		{
			GameTheme.ApplyButton(button);
			GameTheme.ApplyButtonPadding(button);
			list.AddChild(button);
		}
		// The menu hides before sending. The company is checked again at press time because it can
		// be cleared after the menu was built.
		retire.Pressed += () =>
		{
			menu.Hide();
			if (_company != null)
				SendCommand(new SellTrainCommand(_company.Id, trainId), "retire_train");
		};
		sell.Pressed += () =>
		{
			menu.Hide();
			if (_company != null)
				SendCommand(new SellTrainToMarketCommand(_company.Id, trainId), "sell_train");
		};
		return menu;
	}

	/// <summary>
	/// The four compact actions of a train on a route: its service, its route on the map,
	/// starting or stopping it, and sending it back to the stop it last left.
	/// </summary>
	private HBoxContainer CreateRouteCardActions(CompanyTrain train, TrainService service, TrainRoute route)
	{
		// The run and return buttons are created disabled and recorded by train id.
		// UpdateOwnedTrainCard then sets whether they are enabled from the live service and train
		// state.
		var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
		actions.AddThemeConstantOverride("separation", 12);
		Guid trainId = train.Id;
		Guid serviceId = service.Id;
		actions.AddChild(CreateRouteIconButton(
			"res://Assets/Icons/service_document.svg",
			GameLocalization.Text("TRAIN_INFO_OPEN_SERVICES_TOOLTIP"),
			() => ShowServiceEditor(trainId),
			false));
		// Disabled for anyone but the president and while the route is being deleted. On press,
		// the route is looked up again by id, and nothing happens if it no longer exists.
		actions.AddChild(CreateRouteIconButton(
			"res://Assets/Icons/route_map_edit.svg",
			GameLocalization.Text("TRAIN_ROUTE_EDIT_ON_MAP"),
			() =>
			{
				if (FindRoute(route.Id) is { } current)
					BeginExistingRouteMapEdit(current);
			},
			!_canManageCompany || route.IsPendingDeletion));
		// The icon and tooltip follow the service's running state when the card is built; later
		// refreshes change only whether the button is enabled.
		Button run = CreateRouteIconButton(
			service.IsRunning ? "res://Assets/Icons/icon_pause.svg" : "res://Assets/Icons/icon_play.svg",
			service.IsRunning ? "Stop at the next stop" : "Start the service",
			() => SetServiceRunning(serviceId),
			true);
		actions.AddChild(run);
		Button returnButton = CreateRouteIconButton(
			"res://Assets/Icons/icon_chevron_left_bold.svg",
			"Return to the previous stop",
			() => ReturnToPreviousStop(serviceId),
			true);
		actions.AddChild(returnButton);
		_ownedTrainActionButtons[train.Id] = (run, returnButton);
		return actions;
	}

	/// <summary>
	/// If the icon resource is missing, the button is still created, just without an icon.
	/// </summary>
	private Button CreateRouteIconButton(string iconPath, string tooltip, Action pressed, bool disabled)
	{
		var button = new Button
		{
			Icon = ResourceLoader.Exists(iconPath) ? GD.Load<Texture2D>(iconPath) : null,
			ExpandIcon = true,
			TooltipText = tooltip,
			Disabled = disabled,
			CustomMinimumSize = new Vector2(24, 24),
			SizeFlagsHorizontal = SizeFlags.ShrinkEnd
		};
		GameTheme.ApplyButton(button);
		GameTheme.ApplyButtonPadding(button, 4, 3);
		button.Pressed += pressed;
		return button;
	}

	/// <summary>
	/// Refreshes an owned train's card. It finds the train's service and that service's route, then
	/// fills state, speed, upkeep, load, money, route check and warning from them, showing defaults
	/// when either is missing.
	/// </summary>
	private void UpdateOwnedTrainCard(CompanyTrain train, OwnedTrainLiveControls controls)
	{
		TrainService? service = GetAssignedService(train);
		TrainRoute? route = service == null ? null : FindRoute(service.TrainRouteId);
		controls.State.SetValue(
			GetRunStateText(train, service, route),
			train.IsStoppedByTraffic ? train.TrafficMessage : "",
			train.RunState == TrainRunState.Problem ? GameTheme.Danger : null);
		// With no route, the current speed is shown as 0 km/h.
		float currentSpeed = route == null ? 0f : TrainStateMachine.GetCurrentRunningSpeedKph(_gameState, train, route);
		controls.CurrentSpeed.SetValue(
			$"{currentSpeed:0} km/h",
			$"Top speed {TrainStateMachine.GetEffectiveSpeedKph(_gameState, train):0} km/h");
		controls.Maintenance.SetValue($"{FormatCurrencyForPanel(TrainStateMachine.GetMaintenanceCostPerYear(_gameState, train))}/yr");
		controls.Service.SetValue(
			route?.Name ?? "Unassigned",
			service == null ? "This train has no service." : GetServiceFlagsText(service, route));
		controls.Load.SetValue(FormatTrainLoad(train), FormatTrainCapacity(train));
		controls.Revenue.SetValue(
			FormatCurrencyForPanel(train.LifetimeRevenue),
			$"Operating costs {FormatCurrencyForPanel(train.LifetimeOperatingCosts)}, cargo bought {FormatCurrencyForPanel(train.LifetimeCargoPurchaseCosts)}.");
		controls.Profit.SetValue(
			FormatCurrencyForPanel(train.LifetimeProfit),
			null,
			train.LifetimeProfit < 0 ? GameTheme.Danger : GameTheme.Success);
		if (route == null)
		{
			controls.RouteCheck.SetValue("No route", "");
		}
		else
		{
			// Route checks go through GetRouteCheck's per-train cache rather than being run on
			// every refresh.
			TrainRouteValidationResult check = GetRouteCheck(train, route, service);
			controls.RouteCheck.SetValue(
				check.CanReachNextDestination ? "Ready" : "Blocked",
				check.Message,
				check.CanReachNextDestination ? GameTheme.Success : GameTheme.Danger);
		}
		// A problem message takes precedence over the last load warning; with neither, the warning
		// reads "None".
		string? warning = train.ProblemMessage ?? train.LastLoadWarning;
		controls.Warning.SetValue(warning ?? "None", warning ?? "", warning == null ? null : GameTheme.Danger);

		// The service preview is updated only when the train has both a service and a route, its
		// type is known, and the preview is processing.
		if (service != null && route != null
			&& _gameState.TrainTypes.TryGetValue(train.TrainTypeId, out TrainType? trainType)
			&& controls.Preview.IsProcessing())
		{
			SetServicePreview(controls.Preview, train, trainType, route);
		}

		// Buttons queued for deletion by a rebuild are skipped. Run is disabled while a stop is
		// pending, and Return follows CanReturnToPreviousStop.
		if (service != null && _ownedTrainActionButtons.TryGetValue(train.Id, out (Button Run, Button Return) buttons)
			&& !buttons.Run.IsQueuedForDeletion())
		{
			buttons.Run.Disabled = !_canManageCompany || service.IsStoppingAtNextStop;
			buttons.Return.Disabled = !CanReturnToPreviousStop(train, service);
		}
	}

	private void SetServicePreview(TrainConsistPreview preview, CompanyTrain train, TrainType trainType, TrainRoute route)
	{
		// Indices are clamped so a stale stop index still picks a real stop: index 5 on a 3-stop
		// route shows stop 2.
		TrainScheduleStop? stop = route.Stops.Count == 0
			? null
			: route.Stops[Math.Clamp(train.CurrentStopIndex, 0, route.Stops.Count - 1)];
		bool faceRight = true;
		// Example: on a leg from stop 2 to stop 1 of a non-circular route, the first part is
		// false. Without a traffic reversal, false != false gives false, so the train faces left;
		// reversing for traffic flips this to true, facing right.
		if (route.Legs.Count > 0)
		{
			TrainScheduleLeg leg = route.Legs[Math.Clamp(train.CurrentLegIndex, 0, route.Legs.Count - 1)];
			// Legs running back down the stop list, and a train reversing for traffic, face left.
			faceRight = (leg.ToStopIndex >= leg.FromStopIndex || route.Pattern == TrainRoutePattern.Circular)
				!= train.IsReturningForTraffic;
		}
		preview.SetServiceTrain(train, GetCompanyAccent(), trainType, stop?.Kind, stop?.Name ?? "", faceRight);
	}

	/// <summary>
	/// A traffic hold overrides every run state. The local helpers clamp indices, and a train
	/// returning for traffic is named as heading to its current leg's starting stop.
	/// </summary>
	private string GetRunStateText(CompanyTrain train, TrainService? service, TrainRoute? route)
	{
		if (train.IsStoppedByTraffic)
			return "Held by traffic";
		string StopName(int index) => route == null || route.Stops.Count == 0
			? "its stop"
			: route.Stops[Math.Clamp(index, 0, route.Stops.Count - 1)].Name;
		string NextStopName()
		{
			if (route == null || route.Legs.Count == 0) return "its next stop";
			TrainScheduleLeg leg = route.Legs[Math.Clamp(train.CurrentLegIndex, 0, route.Legs.Count - 1)];
			return train.IsReturningForTraffic ? StopName(leg.FromStopIndex) : StopName(leg.ToStopIndex);
		}
		// The guarded arms come before their unguarded twins: an idle train with no service is
		// "Parked at the depot", and a running train returning for traffic is "Returning".
		return train.RunState switch
		{
			TrainRunState.Idle when service == null => "Parked at the depot",
			TrainRunState.Idle => service.IsRunning ? "Waiting to start" : "Parked, service stopped",
			TrainRunState.PositioningToRouteStart => $"Heading to {StopName(0)}",
			TrainRunState.LoadingUnloading => $"Loading at {StopName(train.CurrentStopIndex)}",
			TrainRunState.Running when train.IsReturningForTraffic => $"Returning to {NextStopName()}",
			TrainRunState.Running => $"Running to {NextStopName()}",
			TrainRunState.Stopped => $"Stopped at {StopName(train.CurrentStopIndex)}",
			TrainRunState.Problem => "Problem",
			_ => train.RunState.ToString()
		};
	}

	private static string GetServiceFlagsText(TrainService service, TrainRoute? route)
	{
		// A route being deleted outranks the stop-next flag, which outranks running or stopped.
		if (route?.IsPendingDeletion == true)
			return "The route is being deleted; the train stops at its next stop.";
		if (service.IsStoppingAtNextStop)
			return "Stopping at the next stop.";
		return service.IsRunning ? "Running." : "Stopped.";
	}

	/// <summary>
	/// Checking a route walks the track for every leg, so the answer is kept for a short while
	/// rather than worked out every frame.
	/// </summary>
	private TrainRouteValidationResult GetRouteCheck(CompanyTrain train, TrainRoute route, TrainService? service)
	{
		// A cached result is reused only while it is younger than RouteCheckIntervalMilliseconds.
		// After that, the route is validated again and the cache entry is replaced with the new
		// time and result.
		long now = (long)Time.GetTicksMsec();
		if (_routeChecks.TryGetValue(train.Id, out (long AtMilliseconds, TrainRouteValidationResult Result) cached)
			&& now - cached.AtMilliseconds < RouteCheckIntervalMilliseconds)
			return cached.Result;
		TrainRouteValidationResult result = TrainRouteValidationService.ValidateForServiceStart(_gameState, train, route, service);
		_routeChecks[train.Id] = (now, result);
		return result;
	}

	/// <summary>
	/// Return is allowed only on a running, enabled service with no stop pending, for a train that
	/// is running and not already reversing for traffic.
	/// </summary>
	private static bool CanReturnToPreviousStop(CompanyTrain train, TrainService service) =>
		service.IsRunning && service.IsEnabled && !service.IsStoppingAtNextStop
		&& train.RunState == TrainRunState.Running && !train.IsReturningForTraffic;

	private void CommitTrainName(CompanyTrain train, LineEdit editor)
	{
		// Nothing is saved if the user is not president, the editor has been freed, or the train
		// is no longer in the game state.
		if (!_canManageCompany || !IsInstanceValid(editor) || !_gameState.CompanyTrains.Contains(train))
			return;
		// Blank input falls back to the model's name rather than leaving the train nameless.
		string name = string.IsNullOrWhiteSpace(editor.Text)
			? _gameState.TrainTypes.GetValueOrDefault(train.TrainTypeId)?.Name ?? train.Name
			: editor.Text.Trim();
		// An unchanged name only resets the editor text, so input like " Depot 1 " snaps back to
		// "Depot 1" without a refresh.
		if (string.Equals(name, train.Name, StringComparison.Ordinal))
		{
			editor.Text = train.Name;
			return;
		}
		// Uniqueness is checked against the company's other trains only, so the train's own
		// current name never counts as a clash.
		train.Name = RailAssetNamingService.EnsureUniqueName(
			name,
			GetOwnedTrains().Where(other => other.Id != train.Id).Select(other => other.Name));
		editor.Text = train.Name;
		DebugMessage?.Invoke($"Train renamed: {train.Name}.");
		ScheduleFullRefresh();
	}
}
