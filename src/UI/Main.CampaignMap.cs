/*
 * Builds the Iron Road campaign map's detail panel for the selected route node and handles buying
 * from its shop. RefreshCampaignMap empties _campaignNodeDetail and refills it in a fixed order:
 * header labels, a survey-sheet map preview, the mission briefing cards, a shop card for shop
 * nodes, a spacer and the action buttons. Preview worlds are cached by node id and rival portraits
 * by portrait id, so later refreshes reuse what was already loaded. A shop purchase goes through
 * the run, saves a checkpoint quietly and then calls RefreshCampaignMap again, which rebuilds the
 * whole panel with the new fund.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using ValteBex.Ai;
using ValteBex.Economy;
using ValteBex.Campaign;
using ValteBex.Localization;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.UI;

public partial class Main : Control
{
	/// <summary>
	/// Rebuilds the panel from nothing on every call. It needs the run, the map view and the detail
	/// container to be set. The progress, bank and reroll labels are dereferenced with !, so they
	/// must exist whenever those three do.
	/// </summary>
	private void RefreshCampaignMap()
	{
		// Returns before touching any label when the run or either view is not ready, so the panel
		// keeps whatever it showed before.
		if (_campaignRun is null || _campaignMapView is null || _campaignNodeDetail is null)
		{
			return;
		}
		// The completed count is padded to two digits and shown over a fixed total of 10, so three
		// completed nodes read "03 / 10".
		_campaignProgressLabel!.Text = $"{(_campaignRun.IsGuided ? "GUIDED ROUTE" : "ROUTE")}\n{_campaignRun.CompletedNodeIds.Count:00} / {10:00}";
		_campaignBankLabel!.Text = $"RAIL FUND\n{_campaignRun.BankedFunds:C0}";
		_campaignRerollLabel!.Text = $"REROLLS\n{_campaignRun.LegacyRerolls}";
		// QueueFree deletes the old children at the end of the frame, so their handlers and
		// lambdas go with them. The new children are appended below.
		foreach (Node child in _campaignNodeDetail.GetChildren())
		{
			child.QueueFree();
		}
		// Picks the stored id if it still matches a node, otherwise the first available node,
		// otherwise the last node. Nodes must therefore be non-empty.
		RogueliteCampaignNode node = _campaignRun.Nodes.FirstOrDefault(candidate => candidate.Id == _selectedCampaignNodeId)
			?? _campaignRun.GetAvailableNodes().FirstOrDefault() ?? _campaignRun.Nodes.Last();
		// Writes the chosen id back so the fallback choice sticks on later refreshes.
		_selectedCampaignNodeId = node.Id;
		// The map view gets the same selected id, so its highlight matches the detail panel.
		_campaignMapView.SetRun(_campaignRun, _selectedCampaignNodeId);

		Label selectedBranchLabel = new()
		{
			Text = GameLocalization.Text("MAIN_IRON_ROAD_SELECTED_STAGE_BRIEFING"),
			HorizontalAlignment = HorizontalAlignment.Center
		};
		GameTheme.ApplyLabel(selectedBranchLabel, accent: true, fontSize: 12);
		GameTheme.ApplyBodyFont(selectedBranchLabel, 12);
		selectedBranchLabel.AddThemeColorOverride("font_color", new Color("#B28B47"));
		_campaignNodeDetail.AddChild(selectedBranchLabel);

		Label heading = new()
		{
			Text = node.Name,
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		GameTheme.ApplyLabel(heading, fontSize: 29);
		GameTheme.ApplyDisplayFont(heading, 29);
		heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
		_campaignNodeDetail.AddChild(heading);

		// Zero separation places the modifier text directly after the level label. The modifier
		// text supplies its own leading divider.
		HBoxContainer infoRow = new();
		infoRow.AddThemeConstantOverride("separation", 0);
		Label levelLabel = new()
		{
			Text = GameLocalization.Format("MAIN_IRON_ROAD_STAGE_TYPE", node.Stage, CampaignNodeTypeText(node.Type))
		};
		GameTheme.ApplyLabel(levelLabel, accent: true, fontSize: 13);
		GameTheme.ApplyBodyFont(levelLabel, 13);
		infoRow.AddChild(levelLabel);
		// The modifier label is added only when there are modifiers. Two modifiers A and B give "
		// |  A  |  B".
		if (node.MapModifiers.Count > 0)
		{
			Label modifierLabel = new()
			{
				Text = "  |  " + string.Join("  |  ", node.MapModifiers.Select(CampaignMapModifierText)),
				AutowrapMode = TextServer.AutowrapMode.WordSmart,
				SizeFlagsHorizontal = SizeFlags.ExpandFill
			};
			GameTheme.ApplyLabel(modifierLabel, fontSize: 12);
			GameTheme.ApplyBodyFont(modifierLabel, 12);
			modifierLabel.AddThemeColorOverride("font_color", CampaignNodeAccent(node.Type));
			infoRow.AddChild(modifierLabel);
		}
		_campaignNodeDetail.AddChild(infoRow);

		VBoxContainer routeBillets = new();
		_campaignNodeDetail.AddChild(routeBillets);

		CampaignScenarioPreview routeCameo = new()
		{
			CustomMinimumSize = new Vector2(400, 176),
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			TooltipText = GameLocalization.Text("MAIN_IRON_ROAD_MAP_PREVIEW_TOOLTIP")
		};
		// The preview world comes from the per-node cache, so only the first view of a node loads
		// its scenario.
		routeCameo.SetWorld(GetCampaignPreviewWorld(node), node.Scenario.Rules.StartingYear);

		// A PanelContainer stacks its children on top of each other. The brass texture is added
		// first and drawn underneath, and the ornament frame is added last and drawn over the
		// content.
		PanelContainer surveyFrame = new();
		surveyFrame.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#091114"), new Color("#80652D"), 2, 2));
		surveyFrame.AddChild(new CampaignBrassTexture
		{
			BrassColour = new Color("#8D6727"),
			Opacity = 0.34f,
			DarkSurface = true,
			DrawRivets = false
		});

		VBoxContainer surveyContent = new();
		surveyContent.AddThemeConstantOverride("separation", 0);
		surveyFrame.AddChild(surveyContent);

		HBoxContainer surveyHeader = new();
		surveyHeader.AddThemeConstantOverride("separation", 8);
		Label surveyKicker = new()
		{
			Text = $"SURVEY SHEET  ·  STAGE {node.Stage:00}",
			SizeFlagsHorizontal = SizeFlags.ExpandFill
		};
		GameTheme.ApplyLabel(surveyKicker, accent: true, fontSize: 11);
		GameTheme.ApplyBodyFont(surveyKicker, 11);
		surveyKicker.AddThemeColorOverride("font_color", new Color("#B79A63"));
		surveyHeader.AddChild(surveyKicker);
		Label surveyDate = new()
		{
			Text = GameLocalization.Text("MAIN_IRON_ROAD_ROUTE_OFFICE_COPY")
		};
		GameTheme.ApplyLabel(surveyDate, accent: true, fontSize: 11);
		GameTheme.ApplyBodyFont(surveyDate, 11);
		surveyHeader.AddChild(surveyDate);
		MarginContainer surveyHeaderMargin = new();
		surveyHeaderMargin.AddThemeConstantOverride("margin_left", 9);
		surveyHeaderMargin.AddThemeConstantOverride("margin_top", 4);
		surveyHeaderMargin.AddThemeConstantOverride("margin_right", 9);
		surveyHeaderMargin.AddThemeConstantOverride("margin_bottom", 4);
		surveyHeaderMargin.AddChild(surveyHeader);
		MarginContainer previewFrameMargin = new();
		previewFrameMargin.AddThemeConstantOverride("margin_left", 3);
		previewFrameMargin.AddThemeConstantOverride("margin_top", 3);
		previewFrameMargin.AddThemeConstantOverride("margin_right", 3);
		previewFrameMargin.AddChild(routeCameo);
		// The preview is added before the header, so the stage and office caption sits beneath the
		// map.
		surveyContent.AddChild(previewFrameMargin);
		surveyContent.AddChild(surveyHeaderMargin);
		surveyFrame.AddChild(new CampaignOrnamentFrame
		{
			FrameColour = new Color("#B0873E"),
			FrameInset = 4
		});
		routeBillets.AddChild(surveyFrame);

		// The briefing cards go straight into _campaignNodeDetail. The shop card follows them only
		// for shop nodes.
		BuildCampaignMissionBriefing(node);
		if (node.Type == RogueliteNodeType.Shop)
		{
			BuildCampaignShop(node);
		}

		// This expanding spacer takes the leftover height and pushes the action footer to the
		// bottom of the panel.
		Control briefingFooter = new()
		{
			SizeFlagsVertical = SizeFlags.ExpandFill
		};
		_campaignNodeDetail.AddChild(briefingFooter);

		HBoxContainer actionFooter = new()
		{
			Alignment = BoxContainer.AlignmentMode.End
		};
		actionFooter.AddThemeConstantOverride("separation", 8);
		_campaignNodeDetail.AddChild(actionFooter);

		Button abandonButton = CreateGameOverButton(GameLocalization.Text("MAIN_IRON_ROAD_ABANDON"));
		abandonButton.CustomMinimumSize = new Vector2(126, 42);
		GameTheme.ApplyBodyFont(abandonButton, 15);
		DecorateCampaignButton(abandonButton, prominent: false);
		abandonButton.Pressed += ConfirmAbandonIronRoad;
		actionFooter.AddChild(abandonButton);

		Button saveExitButton = CreateGameOverButton(GameLocalization.Text("MAIN_IRON_ROAD_SAVE_EXIT"));
		saveExitButton.CustomMinimumSize = new Vector2(126, 42);
		GameTheme.ApplyBodyFont(saveExitButton, 15);
		DecorateCampaignButton(saveExitButton, prominent: false);
		saveExitButton.Pressed += SaveAndExitIronRoad;
		actionFooter.AddChild(saveExitButton);

		// Stage 10 is the same fixed total as the progress label, and only that stage shows the
		// boss wording.
		_campaignStartNodeButton = CreateGameOverButton(GameLocalization.Text(node.Stage == 10
			? "MAIN_IRON_ROAD_FACE_BOSS" : "MAIN_TO_BRIEFING"));
		GameTheme.ApplyAccentButton(_campaignStartNodeButton);
		_campaignStartNodeButton.CustomMinimumSize = new Vector2(150, 42);
		GameTheme.ApplyBodyFont(_campaignStartNodeButton, 15);
		DecorateCampaignButton(_campaignStartNodeButton, prominent: true);
		// Any node can be viewed, but it can only be started while the run lists it as available.
		_campaignStartNodeButton.Disabled = !_campaignRun.GetAvailableNodes().Any(candidate => candidate.Id == node.Id);
		// Each refresh builds a new button, so the handler is attached once per button and never
		// stacked.
		_campaignStartNodeButton.Pressed += () => StartCampaignNode(node.Id);
		actionFooter.AddChild(_campaignStartNodeButton);
	}

	/// <summary>
	/// Returns the preview world for a node. The first request loads it through LoadScenarioWorld,
	/// and each later request returns that same instance. Entries are never removed here.
	/// </summary>
	private World.World GetCampaignPreviewWorld(RogueliteCampaignNode node)
	{
		if (_campaignPreviewWorlds.TryGetValue(node.Id, out World.World? world))
		{
			return world;
		}
		world = LoadScenarioWorld(node.Scenario, node);
		_campaignPreviewWorlds[node.Id] = world;
		return world;
	}

	/// <summary>
	/// Builds a localized text summary of a node. The map detail is either the random map's size
	/// with its settlement count or the map file's name without extension.
	/// </summary>
	private string BuildCampaignNodeText(RogueliteCampaignNode node)
	{
		GameScenario scenario = node.Scenario;
		string mapDetail = scenario.Map.Kind == ScenarioMapKind.Random
			? GameLocalization.Format(
				"MAIN_IRON_ROAD_MAP_SIZE",
				scenario.Map.Random.Width,
				scenario.Map.Random.Height,
				CountDisplayedMapSettlements(GetCampaignPreviewWorld(node)))
			: Path.GetFileNameWithoutExtension(scenario.Map.Path);
		// Expected AI count by node type: FinalBoss 3, MiniBoss 2, every other type 1.
		int expectedAi = node.Type switch { RogueliteNodeType.FinalBoss => 3, RogueliteNodeType.MiniBoss => 2, _ => 1 };
		// One line per opponent. The starting cash bonus is appended in whole currency units only
		// when it is above zero.
		IEnumerable<string> rivals = scenario.Players.AiOpponents.Select(opponent =>
			$"{GameLocalization.DomainText(opponent.Name)} - {FormatAiPersonality(opponent.Personality)}, {GameLocalization.AiDifficultyName(opponent.Difficulty)}" +
			(opponent.StartingCashBonus > 0 ? $" (+{opponent.StartingCashBonus:C0})" : ""));
		return GameLocalization.Format(
			"MAIN_IRON_ROAD_NODE_DETAILS",
			scenario.Description,
			FormatScenarioStars(scenario.DifficultyRating),
			mapDetail,
			scenario.Victory.Description,
			string.Join("\n", rivals),
			expectedAi);
	}

	/// <summary>
	/// Appends the briefing cards in this order: mission overview, fact grid, victory condition,
	/// rivals and Rail Fund reward. It does nothing when the detail container is missing.
	/// </summary>
	private void BuildCampaignMissionBriefing(RogueliteCampaignNode node)
	{
		if (_campaignNodeDetail is null)
		{
			return;
		}
		GameScenario scenario = node.Scenario;
		AddCampaignBriefingCard(_campaignNodeDetail, "MISSION OVERVIEW", GameLocalization.DomainText(scenario.Description), new Color("#66583A"));

		// Three columns, so the three metrics below fill a single row.
		GridContainer facts = new()
		{
			Columns = 3,
			SizeFlagsHorizontal = SizeFlags.ExpandFill
		};
		facts.AddThemeConstantOverride("h_separation", 7);
		facts.AddThemeConstantOverride("v_separation", 6);
		_campaignNodeDetail.AddChild(facts);
		AddCampaignMetric(facts, "DIFFICULTY", FormatScenarioStars(scenario.DifficultyRating));
		AddCampaignMetric(facts, GameLocalization.Text("MAIN_IRON_ROAD_START_YEAR"), scenario.Rules.StartingYear.ToString());
		// A random map has to build or fetch its preview world to count settlements. A file map
		// shows only its file name.
		string mapSummary = scenario.Map.Kind == ScenarioMapKind.Random
			? GameLocalization.Format(
				"MAIN_IRON_ROAD_MAP_SIZE",
				scenario.Map.Random.Width,
				scenario.Map.Random.Height,
				CountDisplayedMapSettlements(GetCampaignPreviewWorld(node)))
			: Path.GetFileNameWithoutExtension(scenario.Map.Path);
		AddCampaignMetric(facts, "MAP", mapSummary);

		AddCampaignBriefingCard(
			_campaignNodeDetail,
			"VICTORY CONDITION",
			GameLocalization.DomainText(scenario.Victory.Description),
			new Color("#80662E"));

		VBoxContainer rivalRows = new();
		rivalRows.AddThemeConstantOverride("separation", 4);
		// The opponent's index is passed on as the portrait fallback, so unnamed or unknown rivals
		// still get distinct portraits.
		for (int rivalIndex = 0; rivalIndex < scenario.Players.AiOpponents.Count; rivalIndex++)
		{
			ScenarioAiOpponent opponent = scenario.Players.AiOpponents[rivalIndex];
			PanelContainer rivalPanel = new();
			rivalPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#151C1E"), new Color("#5A513A"), 3, 1));
			MarginContainer rivalMargin = new();
			rivalMargin.AddThemeConstantOverride("margin_left", 7);
			rivalMargin.AddThemeConstantOverride("margin_top", 2);
			rivalMargin.AddThemeConstantOverride("margin_right", 7);
			rivalMargin.AddThemeConstantOverride("margin_bottom", 2);
			rivalPanel.AddChild(rivalMargin);
			HBoxContainer rivalRow = new();
			rivalRow.AddThemeConstantOverride("separation", 8);
			rivalMargin.AddChild(rivalRow);

			PanelContainer rivalPortraitContainer = new() { CustomMinimumSize = new Vector2(42, 42), TooltipText = GameLocalization.DomainText(opponent.Name) };
			rivalPortraitContainer.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#101719"), CampaignNodeAccent(node.Type), 21, 2));
			string rivalName = GameLocalization.DomainText(opponent.Name);
			MarginContainer rivalPortraitMargin = new();
			rivalPortraitMargin.AddThemeConstantOverride("margin_left", 3);
			rivalPortraitMargin.AddThemeConstantOverride("margin_top", 3);
			rivalPortraitMargin.AddThemeConstantOverride("margin_right", 3);
			rivalPortraitMargin.AddThemeConstantOverride("margin_bottom", 3);
			rivalPortraitContainer.AddChild(rivalPortraitMargin);
			// IgnoreSize with KeepAspectCovered fills the 36 by 36 area by cropping rather than
			// letterboxing. Ignoring the mouse lets the container's tooltip show on hover.
			TextureRect rivalPortrait = new()
			{
				Texture = GetCampaignRivalPortraitTexture(opponent.Name, rivalIndex),
				CustomMinimumSize = new Vector2(36, 36),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
				TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
				MouseFilter = MouseFilterEnum.Ignore
			};
			rivalPortraitMargin.AddChild(rivalPortrait);
			rivalRow.AddChild(rivalPortraitContainer);

			VBoxContainer rivalText = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
			rivalText.AddThemeConstantOverride("separation", 1);
			Label rivalTitle = new() { Text = rivalName };
			GameTheme.ApplyLabel(rivalTitle, fontSize: 16);
			GameTheme.ApplyBodyFont(rivalTitle, 15);
			rivalTitle.AddThemeColorOverride("font_color", GameTheme.Text);
			rivalText.AddChild(rivalTitle);
			// Personality is shown in upper case, then difficulty. The cash bonus is added only
			// when it is positive, matching the text summary above.
			Label rivalMeta = new()
			{
				Text = FormatAiPersonality(opponent.Personality).ToUpperInvariant() + "  ·  " +
					GameLocalization.AiDifficultyName(opponent.Difficulty) +
					(opponent.StartingCashBonus > 0 ? $"  ·  +{opponent.StartingCashBonus:C0}" : ""),
				AutowrapMode = TextServer.AutowrapMode.WordSmart,
				SizeFlagsHorizontal = SizeFlags.ExpandFill
			};
			GameTheme.ApplyLabel(rivalMeta, accent: true, fontSize: 11);
			GameTheme.ApplyBodyFont(rivalMeta, 11, semibold: false);
			rivalMeta.AddThemeColorOverride("font_color", CampaignNodeAccent(node.Type).Lightened(0.24f));
			rivalText.AddChild(rivalMeta);
			rivalRow.AddChild(rivalText);

			rivalRows.AddChild(rivalPanel);
		}
		// With no opponents the rivals card shows a single placeholder label instead of an empty
		// body.
		if (scenario.Players.AiOpponents.Count == 0)
		{
			Label noRival = new()
			{
				Text = GameLocalization.Text("MAIN_IRON_ROAD_NO_RIVALS")
			};
			GameTheme.ApplyLabel(noRival, accent: true, fontSize: 12);
			rivalRows.AddChild(noRival);
		}
		AddCampaignBriefingCard(_campaignNodeDetail, "RIVALS", rivalRows, new Color("#755036"));

		// Uses the same 3/2/1 mapping by node type as the expected AI count, so a final boss shows
		// "3%".
		int rewardPercent = node.Type switch
		{
			RogueliteNodeType.FinalBoss => 3,
			RogueliteNodeType.MiniBoss => 2,
			_ => 1
		};
		HBoxContainer rewardRow = new();
		rewardRow.AddThemeConstantOverride("separation", 12);
		PanelContainer rewardSeal = new() { CustomMinimumSize = new Vector2(44, 44) };
		rewardSeal.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#33270F"), GameTheme.BrassBright, 22, 2));
		Label rewardGlyph = new() { Text = "£", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		GameTheme.ApplyLabel(rewardGlyph, fontSize: 19);
		GameTheme.ApplyDisplayFont(rewardGlyph, 23);
		rewardGlyph.AddThemeColorOverride("font_color", GameTheme.BrassBright);
		rewardSeal.AddChild(rewardGlyph);
		rewardRow.AddChild(rewardSeal);
		Label rewardValue = new() { Text = $"{rewardPercent}%" };
		GameTheme.ApplyLabel(rewardValue, fontSize: 31);
		GameTheme.ApplyDisplayFont(rewardValue, 31);
		rewardValue.AddThemeColorOverride("font_color", GameTheme.BrassBright);
		rewardRow.AddChild(rewardValue);
		Label rewardText = new()
		{
			Text = GameLocalization.Text("MAIN_IRON_ROAD_REWARD_DESCRIPTION"),
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			VerticalAlignment = VerticalAlignment.Center
		};
		GameTheme.ApplyLabel(rewardText, fontSize: 13);
		GameTheme.ApplyBodyFont(rewardText, 13, semibold: false);
		rewardRow.AddChild(rewardText);
		// The reward card is the only prominent card, which gives it the brass texture and heavier
		// border.
		AddCampaignBriefingCard(_campaignNodeDetail, "RAIL FUND REWARD", rewardRow, new Color("#9B762A"), prominent: true);
	}

	/// <summary>
	/// Lists a Railway Exchange node's stock as a briefing card. Items are bought from the Rail
	/// Fund while the shop is offered on the route; a bought item shows as sold, and one the fund
	/// cannot cover stays disabled.
	/// </summary>
	private void BuildCampaignShop(RogueliteCampaignNode node)
	{
		// While the node is not available, every buy button stays disabled, but the stock is still
		// listed.
		bool shopOffered = _campaignRun!.GetAvailableNodes().Any(candidate => candidate.Id == node.Id);
		VBoxContainer itemRows = new();
		itemRows.AddThemeConstantOverride("separation", 6);
		foreach (RogueliteShopItem item in node.ShopItems)
		{
			// The run records purchases as "nodeId:itemId", so the same item in another shop is
			// a separate purchase.
			bool bought = _campaignRun.PurchasedShopItemIds.Contains(node.Id + ":" + item.Id);
			HBoxContainer itemRow = new();
			itemRow.AddThemeConstantOverride("separation", 10);
			Label itemText = new()
			{
				Text = GameLocalization.DomainText(item.Name) + "\n" + GameLocalization.DomainText(item.Description),
				AutowrapMode = TextServer.AutowrapMode.WordSmart,
				VerticalAlignment = VerticalAlignment.Center,
				SizeFlagsHorizontal = SizeFlags.ExpandFill
			};
			GameTheme.ApplyLabel(itemText, fontSize: 13);
			GameTheme.ApplyBodyFont(itemText, 13, semibold: false);
			itemRow.AddChild(itemText);
			Button buyButton = new()
			{
				Text = bought ? "Bought" : item.Cost.ToString("C0"),
				CustomMinimumSize = new Vector2(104, 36),
				Disabled = bought || !shopOffered || _campaignRun.BankedFunds < item.Cost,
				TooltipText = bought ? "Already bought for this run." : $"Buy for {item.Cost:C0} from the Rail Fund."
			};
			GameTheme.ApplyButton(buyButton);
			// The handler captures only the id strings, which is all PurchaseCampaignShopItem
			// needs to find the item again.
			string itemId = item.Id;
			buyButton.Pressed += () => PurchaseCampaignShopItem(node.Id, itemId);
			itemRow.AddChild(buyButton);
			itemRows.AddChild(itemRow);
		}
		AddCampaignBriefingCard(_campaignNodeDetail, "RAILWAY EXCHANGE", itemRows, CampaignNodeAccent(node.Type));
	}

	/// <summary>
	/// Buys through the run, which takes the cost from the Rail Fund and adds the reroll or company
	/// bonus; the checkpoint is then saved quietly so a resumed run keeps the purchase, and the
	/// panel is rebuilt with the new fund.
	/// </summary>
	private void PurchaseCampaignShopItem(string nodeId, string itemId)
	{
		if (_campaignRun is null)
		{
			return;
		}
		try
		{
			// If Purchase throws, the checkpoint save is skipped, so a checkpoint is saved only
			// after a successful buy.
			_campaignRun.Purchase(nodeId, itemId);
			TrySaveIronRoadCheckpoint(showError: false);
		}
		catch (InvalidOperationException exception)
		{
			ShowSaveLoadMessage("Railway Exchange", exception.Message);
		}
		// The panel is rebuilt whether or not the purchase succeeded, so the buttons and fund
		// display match the run's current state.
		RefreshCampaignMap();
	}

	/// <summary>
	/// Caches textures by portrait id rather than opponent name, so opponents that resolve to the
	/// same id share one 96-pixel texture.
	/// </summary>
	private ImageTexture GetCampaignRivalPortraitTexture(string opponentName, int fallbackIndex)
	{
		string portraitId = AiCharacterRoster.GetPortraitId(opponentName, fallbackIndex);
		if (_campaignRivalPortraitTextures.TryGetValue(portraitId, out ImageTexture? texture))
		{
			return texture;
		}
		texture = PlayerPortraitCatalog.Get(portraitId).LoadCompactFaceTexture(96);
		_campaignRivalPortraitTextures[portraitId] = texture;
		return texture;
	}

	/// <summary>
	/// Adds one titled value tile to the fact grid. ExpandFill with a 48-pixel minimum height makes
	/// the grid's tiles share its width evenly.
	/// </summary>
	private static void AddCampaignMetric(GridContainer parent, string title, string value)
	{
		PanelContainer panel = new()
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			CustomMinimumSize = new Vector2(0, 48)
		};
		panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#101719"), new Color("#5A513A"), 3, 1));
		MarginContainer margin = new();
		margin.AddThemeConstantOverride("margin_left", 9);
		margin.AddThemeConstantOverride("margin_top", 3);
		margin.AddThemeConstantOverride("margin_right", 9);
		margin.AddThemeConstantOverride("margin_bottom", 3);
		panel.AddChild(margin);
		VBoxContainer rows = new();
		rows.AddThemeConstantOverride("separation", 1);
		margin.AddChild(rows);
		Label titleLabel = new() { Text = title };
		GameTheme.ApplyLabel(titleLabel, accent: true, fontSize: 11);
		GameTheme.ApplyBodyFont(titleLabel, 11);
		titleLabel.AddThemeColorOverride("font_color", new Color("#B69A65"));
		rows.AddChild(titleLabel);
		Label valueLabel = new()
		{
			Text = value,
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		GameTheme.ApplyLabel(valueLabel, fontSize: 14);
		GameTheme.ApplyBodyFont(valueLabel, 14);
		rows.AddChild(valueLabel);
		parent.AddChild(panel);
	}
	
	/// <summary>
	/// Wraps plain text in a wrapping, non-semibold label and passes it to the Control overload, so
	/// both overloads produce the same card.
	/// </summary>
	private static void AddCampaignBriefingCard(VBoxContainer parent, string title, string body, Color border, bool prominent = false)
	{
		Label bodyLabel = new()
		{
			Text = body,
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		GameTheme.ApplyLabel(bodyLabel, fontSize: 14);
		GameTheme.ApplyBodyFont(bodyLabel, 14, semibold: false);
		AddCampaignBriefingCard(parent, title, bodyLabel, border, prominent);
	}

	/// <summary>
	/// The prominent flag changes the background, border width, margins, row spacing and title
	/// colour. It also adds a brass texture, which is added before the margin so it is drawn
	/// beneath the content.
	/// </summary>
	private static void AddCampaignBriefingCard(VBoxContainer parent, string title, Control body, Color border, bool prominent = false)
	{
		PanelContainer panel = new();
		panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(prominent ? new Color("#2A210D") : new Color("#0C171A"), border, 3, prominent ? 2 : 1));
		if (prominent)
		{
			panel.AddChild(new CampaignBrassTexture
			{
				BrassColour = new Color("#A47625"),
				Opacity = 0.82f,
				DrawRivets = true
			});
		}
		MarginContainer margin = new();
		margin.AddThemeConstantOverride("margin_left", prominent ? 12 : 10);
		margin.AddThemeConstantOverride("margin_top", prominent ? 7 : 4);
		margin.AddThemeConstantOverride("margin_right", prominent ? 12 : 10);
		margin.AddThemeConstantOverride("margin_bottom", prominent ? 8 : 5);
		panel.AddChild(margin);
		VBoxContainer rows = new();
		rows.AddThemeConstantOverride("separation", prominent ? 5 : 2);
		margin.AddChild(rows);
		Label titleLabel = new()
		{
			Text = title
		};
		GameTheme.ApplyLabel(titleLabel, accent: true, fontSize: 11);
		GameTheme.ApplyBodyFont(titleLabel, 11);
		// Non-prominent titles use a lighter shade of the card's border colour, so the title
		// matches its frame.
		titleLabel.AddThemeColorOverride("font_color", prominent ? GameTheme.BrassBright : border.Lightened(0.38f));
		rows.AddChild(titleLabel);
		rows.AddChild(body);
		parent.AddChild(panel);
	}

	/// <summary>
	/// Counts only cities whose role is a passenger settlement, so other city roles do not add to
	/// the size text on the map.
	/// </summary>
	private static int CountDisplayedMapSettlements(World.World world)
	{
		return world.Cities.Count(city => city.Role.IsPassengerSettlement());
	}
}
