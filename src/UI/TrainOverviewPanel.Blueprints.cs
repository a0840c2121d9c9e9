/*
 * Renders the company's blueprints as cards, sorted by name. Each card shows the base type's
 * figures adjusted by the blueprint's multipliers and bonuses, plus a count of trains already
 * built. The remaining-builds label, the cost label and the Build button are registered in
 * _blueprintLiveValueControls. RefreshBlueprintLiveValues fills them in after the cards exist and
 * can refresh them later without a rebuild. GetBlueprintBuildBlockReason gives the first rule that
 * refuses a build, or null when a build is allowed.
 */
using Godot;
using System;
using System.Linq;
using ValteBex.Auctions;
using ValteBex.Commands;
using ValteBex.Localization;
using ValteBex.Trains;
using static Godot.Control;

namespace ValteBex.UI;

/// <summary>
/// The Blueprints tab: works designs the company holds, each building improved trains a limited
/// number of times at a fixed cost.
/// </summary>
public partial class TrainOverviewPanel
{
	private void RenderBlueprints()
	{
		// Nothing is drawn until the list control exists and a company is bound.
		if (_blueprintList == null || _company == null) return;
		ClearSection(_blueprintList);
		// Both registries refer to controls that ClearSection has just retired, so they are
		// emptied before new cards are registered.
		_blueprintLiveValueControls.Clear();
		_blueprintBuildControls.Clear();
		BuildDepotHeader(
			_blueprintList,
			"Blueprints",
			"Works designs",
			"Blueprints are won at the Auction House. Each builds a limited number of improved trains at a fixed cost.");
		// Sorting uses the stored name under the current culture, while the card shows the
		// localised name.
		var blueprints = GetCompanyBlueprints().OrderBy(blueprint => blueprint.Name, StringComparer.CurrentCulture).ToList();
		if (blueprints.Count == 0)
		{
			_blueprintList.AddChild(DepotLabel("The company holds no blueprints.", 14, GameTheme.MutedText));
			return;
		}

		foreach (TrainBlueprint blueprint in blueprints)
		{
			// The base type can be missing. In that case the card shows the raw base type id, and
			// the speed, upkeep and capacity figures and the preview are left out.
			_gameState.TrainTypes.TryGetValue(blueprint.BaseTrainTypeId, out TrainType? baseType);
			var card = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
			card.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
			card.AddChild(new BlueprintPaper());
			var margin = new MarginContainer();
			margin.AddThemeConstantOverride("margin_left", 14);
			margin.AddThemeConstantOverride("margin_right", 14);
			margin.AddThemeConstantOverride("margin_top", 12);
			margin.AddThemeConstantOverride("margin_bottom", 12);
			card.AddChild(margin);
			var root = new VBoxContainer();
			root.AddThemeConstantOverride("separation", 8);
			margin.AddChild(root);
			root.AddChild(DepotLabel(GameLocalization.DomainText(blueprint.Name), 17, BlueprintPaper.Ink));
			root.AddChild(DepotLabel($"Based on the {baseType?.Name ?? blueprint.BaseTrainTypeId}", 13, BlueprintPaper.Ink));
			var preview = new TrainConsistPreview
			{
				CustomMinimumSize = new Vector2(260, 72),
				SizeFlagsHorizontal = SizeFlags.ExpandFill
			};
			root.AddChild(preview);
			var metrics = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
			metrics.AddThemeConstantOverride("h_separation", 18);
			root.AddChild(metrics);
			if (baseType != null)
			{
				// Speed is the base speed times the multiplier, rounded by the 0 format. For
				// example, 80 km/h × 1.25 shows "100 km/h".
				metrics.AddChild(new TrainMetricValue("Speed", $"{baseType.SpeedKph * blueprint.SpeedMultiplier:0} km/h"));
				metrics.AddChild(new TrainMetricValue("Upkeep", $"{FormatCurrencyForPanel(baseType.MaintenancePerYear * blueprint.MaintenanceMultiplier)}/yr"));
				// A bonus applies only to a side the base type already carries. A base type with
				// 120 passengers and 0 cargo, given bonuses of 20 and 30, shows 140 passengers and
				// 0 cargo.
				metrics.AddChild(new TrainMetricValue("Capacity", FormatCapacity(
					baseType.PassengerCapacity > 0 ? baseType.PassengerCapacity + blueprint.PassengerCapacityBonus : 0,
					baseType.CargoCapacity > 0 ? baseType.CargoCapacity + blueprint.CargoCapacityBonus : 0)));
			}
			// Counts every train in the state whose source blueprint is this one.
			int built = _gameState.CompanyTrains.Count(train => train.SourceBlueprintId == blueprint.Id);
			metrics.AddChild(new TrainMetricValue("In the fleet", built.ToString()));
			// Left blank here; RefreshBlueprintLiveValues writes the builds-remaining and cost
			// text.
			Label builds = DepotLabel("", 14, BlueprintPaper.Ink);
			Label cost = DepotLabel("", 14, BlueprintPaper.Ink);
			root.AddChild(builds);
			root.AddChild(cost);
			Button build = new() { Text = "Build Train" };
			StyleDepotAction(build, new Color(0.05f, 0.2f, 0.36f, 0.96f), BlueprintPaper.Ink);
			Guid blueprintId = blueprint.Id;
			// The company is read again when the button is pressed, because the panel may have
			// been rebound since the card was built.
			build.Pressed += () =>
			{
				if (_company != null)
					SendCommand(new BuildBlueprintTrainCommand(_company.Id, blueprintId), "build_blueprint_train");
			};
			root.AddChild(build);
			_blueprintList.AddChild(card);
			if (baseType != null)
				preview.SetTrainType(baseType, BlueprintPaper.Ink, true, blueprint.PassengerCapacityBonus, blueprint.CargoCapacityBonus);
			_blueprintLiveValueControls.Add((builds, cost, build, blueprint));
			_blueprintBuildControls[blueprint.Id] = build;
			// Set only while it is null, so an existing reference is kept; otherwise it takes the
			// first card's button in name order.
			_tutorialBlueprintBuildControl ??= build;
		}
		// Runs after the loop, once every card is registered, so all live values are filled in one
		// pass.
		RefreshBlueprintLiveValues();
	}

	/// <summary>
	/// The checks run in order and the first failure is returned. A blueprint with no builds left
	/// that the company also cannot afford reports the builds message. A treasury exactly equal to
	/// the build cost passes.
	/// </summary>
	private string? GetBlueprintBuildBlockReason(TrainBlueprint blueprint)
	{
		if (_company == null) return "No company is selected.";
		if (!_canManageCompany) return "Only the company president can build trains.";
		if (!_gameState.TrainTypes.ContainsKey(blueprint.BaseTrainTypeId)) return "The blueprint's base model is unknown.";
		if (blueprint.BuildsRemaining <= 0) return "This blueprint has no builds remaining.";
		if (_company.Treasury < blueprint.BuildCost) return $"{_company.Name} cannot afford the {FormatCurrencyForPanel(blueprint.BuildCost)} build cost.";
		if (!TrainFleetRules.CanAcquireTrain(_gameState, _company))
			return $"{_company.Name} has reached its fleet limit of {TrainFleetRules.GetFleetLimit(_company)} trains.";
		return null;
	}
}
