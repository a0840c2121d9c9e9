using Godot;
using ResourceLoader = Godot.ResourceLoader;
using Vector2 = Godot.Vector2;
using ValteBex.Localization;
using ValteBex.Scenarios;
using ValteBex.Scores;
using ValteBex.World;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;

namespace ValteBex.UI;

public partial class Main : Control {
	/// <summary>
	/// Builds one 160x136 card for a campaign mission. mission.Index is zero-based and is shown as
	/// Index + 1. Its tooltip, artwork, lock overlay, medal badge and title colour all depend on
	/// Unlocked, medal and selected.
	/// </summary>
	private Button CreateCampaignMissionCard(GameCampaign campaign, (string Path, GameScenario Scenario, bool Unlocked, int Index) mission, bool selected) {
			// The previous mission's name is only needed for the locked tooltip. The first mission
			// has no predecessor, and an id that matches no scenario file also leaves this null,
			// so the generic text is used.
			string? previousPath = mission.Index > 0
			? FindScenarioPath(campaign.ScenarioIds[mission.Index - 1])
			: null;
		string previousName = previousPath == null ? GameLocalization.Text("SCENARIO_PREVIOUS_MISSION") : GameLocalization.DomainText(GameContent.LoadScenario(previousPath).Name);
			ScenarioMedalTier medal = _scoreHistory.GetScenarioMedal(ActiveProfileName, mission.Scenario);
			decimal? bestScore = _scoreHistory.GetBestScenarioScore(ActiveProfileName, mission.Scenario.Name);
			// Locked takes precedence over any recorded score. For an unlocked mission, a score of
			// 12345 with no medal gives "Best score: 12,345" in a culture using comma grouping. A
			// medal appends " · " and its name, and no score gives the "no score" text.
			string tooltip = mission.Unlocked
				? bestScore is { } score
					? medal == ScenarioMedalTier.None
						? $"Best score: {score:N0}"
						: $"Best score: {score:N0} · {FormatMedal(medal)}"
					: "No score recorded yet."
				: "Locked - complete " + previousName + " first.";

		var button = new Button {
			CustomMinimumSize = new Vector2(160, 136),
			FocusMode = Control.FocusModeEnum.None,
			TooltipText = tooltip,
			MouseDefaultCursorShape = Control.CursorShape.PointingHand,
			ClipContents = true
		};
		GameTheme.ApplyButton(button, selected);
			// The normal stylebox is replaced so a selected card gets the selected surface and a
			// brass border 2 pixels wide, against 1 pixel for the standard border.
			button.AddThemeStyleboxOverride("normal", GameTheme.Panel(selected ? GameTheme.SurfaceSelected : GameTheme.Surface, selected ? GameTheme.Brass : GameTheme.Border, 5, selected ? 2 : 1));

		// Every child of the button ignores the mouse so that clicks pass through to the button
		// and fire Pressed.
		var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		margin.AddThemeConstantOverride("margin_left", 6);
		margin.AddThemeConstantOverride("margin_top", 6);
		margin.AddThemeConstantOverride("margin_right", 6);
		margin.AddThemeConstantOverride("margin_bottom", 6);
		button.AddChild(margin);

		var content = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		content.AddThemeConstantOverride("separation", 5);
		margin.AddChild(content);

		// The frame holds the artwork and every overlay. ClipContents keeps the covered image and
		// the badges inside its 148x92 minimum area.
		var renderFrame = new Control {
			CustomMinimumSize = new Vector2(148, 92),
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			ClipContents = true,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		content.AddChild(renderFrame);

		// Falls back to the mini logo when the briefing path is null, blank after trimming, or not
		// an existing resource.
		string? renderPath = mission.Scenario.BriefingImagePath?.Trim();
		string imagePath = !string.IsNullOrWhiteSpace(renderPath)
			&& ResourceLoader.Exists(renderPath)
				? renderPath
				: "res://Images/mini-logo.png";
			var render = new TextureRect {
				Texture = GD.Load<Texture2D>(imagePath),
				TextureFilter = TextureFilterEnum.LinearWithMipmaps,
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
				MouseFilter = Control.MouseFilterEnum.Ignore,
				Material = mission.Unlocked ? null : CreateLockedMissionMaterial()
			};
		render.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		renderFrame.AddChild(render);

		var number = new Label {
			Text = $"{mission.Index + 1}",
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			CustomMinimumSize = new Vector2(24, 22),
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		// The number badge is pinned 5 pixels in from the top-left corner of the render frame.
		number.SetAnchorsPreset(Control.LayoutPreset.TopLeft, false);
		number.Position = new Vector2(5, 5);
		number.AddThemeStyleboxOverride("normal", GameTheme.Panel(new Color("#101417", .90f), GameTheme.Brass, 3));
		GameTheme.ApplyBodyFont(number, DisplayConfirmationSeconds, true);
		number.AddThemeColorOverride("font_color", GameTheme.BrassBright);
		renderFrame.AddChild(number);

			// Children are added in order, so the lock plate is drawn above the dark shade, which
			// sits above the artwork and the number badge.
			if (!mission.Unlocked)
			{
				var lockedShade = new ColorRect {
					Color = new Color(.02f, .025f, .03f, .44f),
					MouseFilter = Control.MouseFilterEnum.Ignore
				};
				lockedShade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
				renderFrame.AddChild(lockedShade);

				var lockCenter = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
				lockCenter.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
				var lockPlate = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
				lockPlate.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#101417", .90f), GameTheme.Brass, 4));
				var lockMargin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
				lockMargin.AddThemeConstantOverride("margin_left", 8);
				lockMargin.AddThemeConstantOverride("margin_top", 6);
				lockMargin.AddThemeConstantOverride("margin_right", 8);
				lockMargin.AddThemeConstantOverride("margin_bottom", 6);
				lockPlate.AddChild(lockMargin);
				lockMargin.AddChild(new TextureRect { Texture = GD.Load<Texture2D>("res://Assets/Icons/icon_lock.svg"), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(25, 25), MouseFilter = Control.MouseFilterEnum.Ignore });
				lockCenter.AddChild(lockPlate);
				renderFrame.AddChild(lockCenter);
			}
		// The badge is shown only when GetMedalIcon returns a texture for this tier.
		var medalBackground = GetMedalIcon(medal);
		if (medalBackground is not null) {
			var medalIcon = new TextureRect {
				Texture = medalBackground,
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
				MouseFilter = Control.MouseFilterEnum.Ignore,
				TooltipText = "Best result: " + FormatMedal(medal)
			};
			medalIcon.SetAnchorsPreset(Control.LayoutPreset.TopRight, false);
			// These offsets from the top-right anchor give a 28x28 box, inset 5 pixels from the
			// top and right edges.
			medalIcon.OffsetLeft = -33;
			medalIcon.OffsetTop = 5;
			medalIcon.OffsetRight = -5;
			medalIcon.OffsetBottom = 33;
			renderFrame.AddChild(medalIcon);
		}
		var title = new Label {
			Text = GameLocalization.DomainText(mission.Scenario.Name),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
			CustomMinimumSize = new Vector2(0, 28),
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		GameTheme.ApplyBodyFont(title, 11, selected);
		// Locked titles are muted, and unlocked titles are bright brass when selected or normal
		// text colour otherwise.
		title.AddThemeColorOverride("font_color", mission.Unlocked ? selected ? GameTheme.BrassBright : GameTheme.Text : GameTheme.MutedText);
		content.AddChild(title);

		// The path is copied into a local so the lambda keeps this card's own value.
		string capturedPath = mission.Path;
		button.Pressed += () => {
			// Selection is recorded before the rebuild so the rebuilt choices can see the new
			// path.
			_selectedCampaignScenarioPath = capturedPath;
			RebuildCampaignScenarioChoices();
		};

		return button;
	}

	/// <summary>
	/// Converts each texel to grey with the 0.299/0.587/0.114 luma weights, then darkens it to 64
	/// percent. Alpha is kept, and the result is multiplied by COLOR so modulate still applies. A
	/// white texel becomes 0.64 grey.
	/// </summary>
	private static ShaderMaterial CreateLockedMissionMaterial() {
		var shader = new Shader {
			Code = "shader_type canvas_item;\nvoid fragment() {\n\tvec4 source = texture(TEXTURE, UV);\n\tfloat grey = dot(source.rgb, vec3(0.299, 0.587, 0.114));\n\tCOLOR = vec4(vec3(grey * 0.64), source.a) * COLOR;\n}"
		};
		return new ShaderMaterial { Shader = shader };
	}

	/// <summary>
	/// Moves the journey strip 168 pixels per unit of direction, negative meaning left. The value
	/// is clamped at 0, and any upper limit is left to the ScrollContainer. The call is skipped if
	/// the scroll node was never built or has been freed.
	/// </summary>
	private void ScrollCampaignJourney(int direction) {
		if (_startCampaignJourneyScroll is null || !GodotObject.IsInstanceValid(_startCampaignJourneyScroll))
			return;
		_startCampaignJourneyScroll.ScrollHorizontal = Math.Max(0, _startCampaignJourneyScroll.ScrollHorizontal + (direction * 168));
	}

	private void RevealSelectedCampaignMission() {
		if (_startCampaignJourneyScroll is null
			|| _selectedCampaignJourneyCard is null
			|| !GodotObject.IsInstanceValid(_startCampaignJourneyScroll)
			|| !GodotObject.IsInstanceValid(_selectedCampaignJourneyCard))
			return;
		// Scrolls only as far as needed to bring the selected card into view. The guard above
		// skips this when either node is missing or freed.
		_startCampaignJourneyScroll.EnsureControlVisible(_selectedCampaignJourneyCard);
	}

	/// <summary>
	/// Maps each campaign scenario id to the profile's medal for it, counting an id with no
	/// scenario file as None, then lets ScenarioMedals.EvaluateCampaign combine the sequence.
	/// </summary>
	private ScenarioMedalTier GetCampaignMedal(GameCampaign campaign) {
		return ScenarioMedals.EvaluateCampaign(campaign.ScenarioIds.Select(scenarioId => {
			string? path = FindScenarioPath(scenarioId);
			return path == null
				? ScenarioMedalTier.None
				: _scoreHistory.GetScenarioMedal(ActiveProfileName, GameContent.LoadScenario(path));
		}));
	}

	/// <summary>
	/// Linear search that loads every scenario JSON on each call. Ids are compared
	/// case-insensitively and the first matching file wins. Files that fail to load are skipped,
	/// and null is returned when the folder is missing or nothing matches.
	/// </summary>
	private string? FindScenarioPath(string scenarioId) {
		if (!DirAccess.DirExistsAbsolute("res://Scenarios"))
			return null;
		foreach (string path in GameContent.GetJsonPaths("res://Scenarios")) {
			try {
				if (string.Equals(GameContent.LoadScenario(path).Id, scenarioId, StringComparison.OrdinalIgnoreCase))
					return path;
			} catch {
			}
		}
		return null;
	}

	private GameScenario? ResolveScoreScenario(GameScoreEntry score) {
		// A scenario embedded in the score's replay is used directly. Otherwise the replay's mode,
		// or the score's own mode, decides whether a by-name lookup is allowed at all.
		if (score.Replay?.Scenario is { } scenario)
			return scenario;
		string mode = score.Replay?.Mode ?? score.Mode;
		if (!IsReplayableScoreMode(mode))
			return null;
		// The name dictionary is built once on first need and reused afterwards, so scenario files
		// added later are not seen.
		_scoreScenariosByName ??= LoadScoreScenariosByName();
		return _scoreScenariosByName.GetValueOrDefault(score.Scenario);
	}

	/// <summary>
	/// Keys are scenario names compared case-insensitively. TryAdd keeps the first file loaded for
	/// a duplicate name, and files that fail to load are skipped.
	/// </summary>
	private static IReadOnlyDictionary<string, GameScenario> LoadScoreScenariosByName() {
		var scenarios = new Dictionary<string, GameScenario>(StringComparer.OrdinalIgnoreCase);
		if (!DirAccess.DirExistsAbsolute("res://Scenarios"))
			return scenarios;
		foreach (string path in GameContent.GetJsonPaths("res://Scenarios")) {
			try {
				GameScenario scenario = GameContent.LoadScenario(path);
				scenarios.TryAdd(scenario.Name, scenario);
			} catch {
			}
		}
		return scenarios;
	}

	/// <summary>
	/// Returns the first campaign in definition order whose id list contains the scenario, ignoring
	/// case, or null if none does.
	/// </summary>
	private GameCampaign? FindCampaignForScenario(string scenarioId) =>
		_campaignDefinitions.FirstOrDefault(campaign =>
			campaign.ScenarioIds.Contains(scenarioId, StringComparer.OrdinalIgnoreCase));

	/// <summary>
	/// Tutorial mode finds the campaign that holds the scenario, while Campaign mode uses the
	/// dropdown's selection clamped into range. Other modes, and campaigns with fewer than two
	/// missions, show the plain localized name.
	/// </summary>
	private string GetScenarioSelectionTitle(GameScenario scenario) {
		GameCampaign? campaign = _selectedStartGameMode switch {
			StartGameMode.Tutorial => FindCampaignForScenario(scenario.Id),
			StartGameMode.Campaign when _campaignDefinitions.Count > 0
				=> _campaignDefinitions[Math.Clamp(_startCampaignSelect.Selected, 0, _campaignDefinitions.Count - 1)],
			_ => null
		};
		if (campaign is null || campaign.ScenarioIds.Count < 2)
			return GameLocalization.DomainText(scenario.Name);
		// FirstOrDefault on a value tuple yields index 0 when nothing matches, so the following
		// check confirms that the entry at that index really is this scenario.
		int index = campaign.ScenarioIds
			.Select((scenarioId, index) => (scenarioId, index))
			.FirstOrDefault(entry => string.Equals(entry.scenarioId, scenario.Id, StringComparison.OrdinalIgnoreCase))
			.index;
		if (!string.Equals(campaign.ScenarioIds[index], scenario.Id, StringComparison.OrdinalIgnoreCase))
			return GameLocalization.DomainText(scenario.Name);
		// For ids [a, b, c] and scenario b, the index is 1, and the scenario is formatted as
		// position 2 of 3.
		return GameLocalization.Format(
			"MAIN_SCENARIO_POSITION",
			scenario.Name,
			index + 1,
			campaign.ScenarioIds.Count);
	}

	/// <summary>
	/// Fills the start screen's title, description and meta labels for the current mode, then
	/// refreshes the map preview. It returns early for Sandbox, Game of the Day, a missing path and
	/// a locked campaign mission.
	/// </summary>
	private void UpdateSelectedScenarioDetails() {
		if (_startScenarioDescriptionLabel is null)
			return;

		_scenarioAiLevelPanel?.Hide();
		// The stored AI level selection survives only in the Scenario and Campaign modes.
		if (_selectedStartGameMode is not (StartGameMode.Scenario or StartGameMode.Campaign))
			_scenarioAiLevelSelectionKey = null;

		if (_selectedStartGameMode == StartGameMode.Sandbox) {
			UpdateStartScenarioArtwork(null);
			// Source index 0 means a seeded random map. Any other index means a saved map, which
			// needs _sandboxLoadedMapPath to be set.
			bool seededSandbox = _startSandboxSourceSelect.Selected == 0;
			_startScenarioTitleLabel.Text = GameLocalization.Text(seededSandbox ? "MAIN_SEEDED_SANDBOX_TITLE" : "MAIN_SAVED_MAP_TITLE");
			_startScenarioDescriptionLabel.Text = seededSandbox ? GameLocalization.Text("MAIN_SEEDED_SANDBOX_DESCRIPTION") : GameLocalization.Text("MAIN_SAVED_MAP_DESCRIPTION");
			_startScenarioMetaLabel.Text = seededSandbox
				? GameLocalization.Format("MAIN_SEEDED_SANDBOX_META", (int)_startRandomSeedInput.Value, GameLocalization.Text(SelectedCityNameStyle switch {
					CityNameStyle.American => "MAIN_TOWNS_US",
					CityNameStyle.Australian => "MAIN_TOWNS_AUSTRALIAN",
					CityNameStyle.German => "MAIN_TOWNS_GERMAN",
					CityNameStyle.French => "MAIN_TOWNS_FRENCH",
					CityNameStyle.Japanese => "MAIN_TOWNS_JAPANESE",
					_ => "MAIN_TOWNS_ENGLISH"
				}))
				: string.IsNullOrWhiteSpace(_sandboxLoadedMapPath)
					? GameLocalization.Text("SANDBOX_LOAD_MAP_REQUIRED")
					: GameLocalization.Format("MAIN_SELECTED_MAP", GameContent.LoadMapName(_sandboxLoadedMapPath));
			// The sandbox preview copies the labels just set, so it has to come after them.
			if (_startSandboxPreviewTitle is not null) {
				_startSandboxPreviewTitle.Text = _startScenarioTitleLabel.Text;
				_startSandboxPreviewDescription.Text = _startScenarioDescriptionLabel.Text;
				_startSandboxPreviewMeta.Text = _startScenarioMetaLabel.Text;
				_startSandboxSeedDisplay.Value = _startRandomSeedInput.Value;
				_startSandboxTownStyleDisplay.Select(_startCityNameStyleSelect.Selected);
			}
			UpdateStartMapPreview();
			return;
		}
		if (_selectedStartGameMode == StartGameMode.GameOfTheDay) {
			GameScenario dailyScenario = GetStartDailyScenario();
			UpdateStartScenarioArtwork(dailyScenario);
			_startScenarioDetailPanel.Visible = true;
			_startScenarioTitleLabel.Text = GameLocalization.DomainText(dailyScenario.Name);
			_startScenarioDescriptionLabel.Text = GameLocalization.DomainText(dailyScenario.Description);
			// Rivals are joined into one line, each showing its name, difficulty and personality.
			string opponents = string.Join("   |   ", dailyScenario.Players.AiOpponents.Select(opponent => $"{GameLocalization.DomainText(opponent.Name)}: {GameLocalization.AiDifficultyName(opponent.Difficulty)}, {FormatAiPersonality(opponent.Personality)}"));
			_startScenarioMetaLabel.Text =
				$"[color=#71D48A]VICTORY[/color]  {GameLocalization.DomainText(dailyScenario.Victory.Description)}\n" +
				$"[color=#D7A943]RIVALS[/color]  {opponents}\n" +
				$"{dailyScenario.Rules.StartingYear}-{dailyScenario.Rules.EndYear}   |   {dailyScenario.Rules.CompanyStartMode} company start   |   {dailyScenario.Rules.PublicContracts.MonthlyAppearanceChancePercent}% monthly contract chance";
			UpdateStartMapPreview();
			return;
		}

		string? path = null;
		// Tutorial and Scenario take the path from the dropdown, clamped into the list. Campaign
		// uses the path stored when a mission card was pressed.
		if (_selectedStartGameMode is StartGameMode.Tutorial or StartGameMode.Scenario && _startScenarioPaths.Count > 0) {
			int index = Math.Clamp(_startScenarioSelect.Selected, 0, _startScenarioPaths.Count - 1);
			path = _startScenarioPaths[index];
		} else if (_selectedStartGameMode == StartGameMode.Campaign) {
			path = _selectedCampaignScenarioPath;
		}

		if (string.IsNullOrWhiteSpace(path)) {
			UpdateStartScenarioArtwork(null);
			_startScenarioTitleLabel.Text = "No mission available";
			_startScenarioDescriptionLabel.Text = "No scenario is available.";
			_startScenarioMetaLabel.Text = "";
			UpdateStartMapPreview();
			return;
		}

		// A locked campaign mission hides the detail panel and clears the preview key, and it
		// skips the map preview refresh.
		if (_selectedStartGameMode == StartGameMode.Campaign && !_selectedCampaignScenarioUnlocked) {
			UpdateStartScenarioArtwork(null);
			_startScenarioDetailPanel.Visible = false;
			_startMapPreviewKey = null;
			return;
		}

		_startScenarioDetailPanel.Visible = _selectedStartGameMode is StartGameMode.Tutorial or StartGameMode.Scenario or StartGameMode.Campaign;

		var scenario = GameContent.LoadScenario(path);
		UpdateStartScenarioArtwork(scenario);
		_startScenarioTitleLabel.Text = GetScenarioSelectionTitle(scenario);
		UpdateScenarioAiDifficulty(scenario);
		// In Campaign mode the campaign's description comes before the mission's, separated by a
		// blank line.
		string campaignDetails = _selectedStartGameMode == StartGameMode.Campaign
			? GameLocalization.DomainText(_campaignDefinitions[Math.Clamp(_startCampaignSelect.Selected, 0, _campaignDefinitions.Count - 1)].Description) + "\n\n"
			: "";
		_startScenarioDescriptionLabel.Text = campaignDetails + GameLocalization.DomainText(scenario.Description);
		ScenarioCompletionStatus completion = _scoreHistory.GetScenarioCompletion(ActiveProfileName, scenario.Id);
		string completionText = completion switch {
			ScenarioCompletionStatus.Assisted => GameLocalization.Text("SCENARIO_COMPLETED_ASSISTED"),
			ScenarioCompletionStatus.Unassisted => GameLocalization.Text("SCENARIO_COMPLETED"),
			_ => GameLocalization.Text("SCENARIO_NOT_COMPLETED")
		};
		decimal? bestScore = _scoreHistory.GetBestScenarioScore(ActiveProfileName, scenario.Name);
		string scoreText = bestScore is null ? GameLocalization.Text("SCENARIO_NO_SCORE") : GameLocalization.Format("SCENARIO_BEST_SCORE", bestScore.Value);
		int rivalCount = scenario.Players.AiOpponents.Count;
		// The difficulty stars come from the AI-adjusted result of
		// ApplySelectedScenarioAiDifficulty rather than from the raw scenario.
		var immersive = ApplySelectedScenarioAiDifficulty(scenario);
		string rivalText = rivalCount == 1 ? GameLocalization.Text("SCENARIO_ONE_RIVAL") : GameLocalization.Format("SCENARIO_RIVALS", rivalCount);
		_startScenarioMetaLabel.Text =
			$"[color=#D7A943][b]{GameLocalization.Text("MAIN_SCENARIO_OVERVIEW")}[/b][/color]\n" +
			$"{scenario.Rules.StartingYear}–{scenario.Rules.EndYear}   •   {rivalText}   •   {GameLocalization.Format("BRIEFING_DIFFICULTY", FormatScenarioStars(immersive.DifficultyRating))}   •   {completionText}   •   {scoreText}\n\n" +
			$"[color=#71D48A][b]{GameLocalization.Text("Victory").ToUpperInvariant()}[/b][/color]\n" +
			$"{GameLocalization.DomainText(scenario.Victory.Description)}";
		_startBronzeMedalGoalLabel.Text = FormatMedalRequirements(scenario.Medals.Bronze);
		_startSilverMedalGoalLabel.Text = FormatMedalRequirements(scenario.Medals.Silver);
		_startGoldMedalGoalLabel.Text = FormatMedalRequirements(scenario.Medals.Gold);
		// High scores are shown only for Scenario and Campaign, and only Campaign passes the
		// selected campaign so its board is used.
		if (_selectedStartGameMode is StartGameMode.Scenario or StartGameMode.Campaign) {
			GameCampaign? campaign = _selectedStartGameMode == StartGameMode.Campaign
				? _campaignDefinitions[Math.Clamp(_startCampaignSelect.Selected, 0, _campaignDefinitions.Count - 1)]
				: null;
			UpdateStartScenarioHighScores(scenario, campaign);
		}
		UpdateStartMapPreview();
	}

	/// <summary>
	/// Shows the best local unassisted score and then the Steam global one. Nothing happens if the
	/// local label was never built or has been freed.
	/// </summary>
	private void UpdateStartScenarioHighScores(GameScenario scenario, GameCampaign? campaign = null) {
		if (_startLocalHighScoreValue is null || !GodotObject.IsInstanceValid(_startLocalHighScoreValue))
			return;
		string mode = campaign is null ? "Scenario" : "Campaign";
		// For a campaign, a score counts if its replay's campaign id matches or its campaign name
		// matches, both ignoring case. The highest score wins, and ties go to the earliest
		// completion.
		var referenceScore = _scoreHistory.FilterScores(mode: mode, scenario: scenario.Name)
			.Where(score => !score.Assisted)
			.Where(score => campaign is null
				|| string.Equals(score.Replay?.CampaignId, campaign.Id, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(score.Replay?.CampaignName ?? score.CampaignName, campaign.Name, StringComparison.OrdinalIgnoreCase))
			.OrderByDescending(score => score.Score)
			.ThenBy(score => score.CompletedUtc)
			.FirstOrDefault();
		_startLocalHighScoreValue.Text = referenceScore is null
			? GameLocalization.Text("SCENARIO_NO_SCORE")
			: $"{ScoreDisplayName(referenceScore)}  ·  {referenceScore.Score:N0}";
		// A synthetic campaign score entry, used only to ask the leaderboard catalog which board a
		// campaign run of this scenario would post to.
		GameScoreEntry? scoreShape = campaign is null
			? null
			: new GameScoreEntry {
				Mode = "Campaign",
				Scenario = scenario.Name,
				CampaignName = campaign.Name,
				Replay = new GameScoreReplayConfiguration {
					Mode = "Campaign",
					CampaignId = campaign.Id,
					CampaignName = campaign.Name,
					Scenario = scenario
				}
			};
		// When no board exists, the leaderboard name is cleared and the global line shows the
		// unavailable text.
		if (!(campaign is null
			? GlobalLeaderboardCatalog.TryGetScenarioBoard(scenario.Id, out var definition, false)
			: GlobalLeaderboardCatalog.TryGetBoard(scoreShape, out definition, false))) {
			_startScenarioLeaderboardName = null;
			_startGlobalHighScoreValue.Text = GameLocalization.Text("STEAM_GLOBAL_UNAVAILABLE");
			return;
		}

		_startScenarioLeaderboardName = definition.Name;
		// The board is loaded only when Steam leaderboards are usable and a different board is
		// current, which avoids reloading the same one. The global display is refreshed in every
		// case.
		if (CanUseSteamLeaderboards && _steamPlatform.CurrentLeaderboardName != definition.Name) {
			QueueBestSteamScoreForBoard(definition);
			_steamPlatform.LoadLeaderboard(definition);
		}
		RefreshStartScenarioGlobalHighScore();
	}
}
