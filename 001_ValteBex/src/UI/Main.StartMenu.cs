using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Scores;
using ValteBex.Scenarios;
using ValteBex.Localization;
using ValteBex.World;
using ValteBex.Demo;

namespace ValteBex.UI;

public partial class Main
{
    private bool CanReplayScore(GameScoreEntry score)
    {
        // The mode stored with the replay data wins over the entry's own mode. The same fallback
        // is used wherever the mode is read, so they all agree.
        string mode = score.Replay?.Mode ?? score.Mode;
        GameScenario? scenario = ResolveScoreScenario(score);
        if (scenario is null || !IsReplayableScoreMode(mode))
            return false;

        // Only campaign replays need more checks. A sandbox or scenario replay is allowed as soon
        // as its scenario resolves and its mode is known.
        if (!string.Equals(mode, "Campaign", StringComparison.OrdinalIgnoreCase))
            return true;

        GameCampaign? campaign = ResolveScoreCampaign(score, scenario);
        // A campaign replay is refused while the mission is still locked for the active profile,
        // so a score cannot be used to skip campaign progress.
        return campaign is not null &&
            _scoreHistory.IsCampaignScenarioUnlocked(ActiveProfileName, campaign, scenario.Id);
    }

    private GameCampaign? ResolveScoreCampaign(GameScoreEntry score, GameScenario scenario)
    {
        // Lookup runs from most to least specific: the stored id, then the stored name, then
        // whichever campaign contains the scenario. An id or name with no match falls through to
        // the next step instead of failing.
        string? campaignId = score.Replay?.CampaignId;
        if (!string.IsNullOrWhiteSpace(campaignId))
        {
            GameCampaign? byId = _campaignDefinitions.FirstOrDefault(campaign =>
                string.Equals(campaign.Id, campaignId, StringComparison.OrdinalIgnoreCase));
            if (byId is not null)
                return byId;
        }

        string? campaignName = score.Replay?.CampaignName ?? score.CampaignName;
        if (!string.IsNullOrWhiteSpace(campaignName))
        {
            GameCampaign? byName = _campaignDefinitions.FirstOrDefault(campaign =>
                string.Equals(campaign.Name, campaignName, StringComparison.OrdinalIgnoreCase));
            if (byName is not null)
                return byName;
        }

        return FindCampaignForScenario(scenario.Id);
    }

    private static bool IsReplayableScoreMode(string mode)
    {
        return string.Equals(mode, "Sandbox", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(mode, "Scenario", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(mode, "Campaign", StringComparison.OrdinalIgnoreCase);
    }

    private void ConfirmReplayScore(GameScoreEntry score)
    {
        GameScenario? scenario = ResolveScoreScenario(score);
        // Both checks run again here because the score or profile state may have changed since the
        // button was drawn.
        if (!CanReplayScore(score) || scenario is null)
            return;

        string mode = score.Replay?.Mode ?? score.Mode;
        string mapText = scenario.Map.Kind != ScenarioMapKind.Random
            ? "Saved map " + Path.GetFileNameWithoutExtension(scenario.Map.Path)
            : $"Random map seed {scenario.Map.Random.Seed}";

        var dialog = new RailConfirmationDialog
        {
            Title = "Replay Original Setup"
        };
        dialog.DialogText =
            $"Start a fresh {mode} game using the setup behind this score?\n\n" +
            $"{scenario.Name}\n" +
            $"{mapText}\n" +
            $"{scenario.Players.Count} player(s), {scenario.Rules.StartingYear}–{scenario.Rules.EndYear}\n" +
            $"{(scenario.Rules.AdvisorModeEnabled ? "Advisor Mode" : "Unassisted")} · " +
            $"{(scenario.Rules.CompanyStartMode == CompanyStartMode.Auction ? "Company auction" : "Traditional company start")}\n\n" +
            "Any unsaved current game progress will be lost.";
        dialog.OkButtonText = "Play Again";
        dialog.CancelButtonText = "Cancel";
        dialog.Exclusive = true;
        dialog.Transient = true;

        AddChild(dialog);
        // Every way the dialog can close frees it: confirm, cancel and the window close request.
        // Without this, each opened dialog would stay as a child of this node.
        dialog.Confirmed += () =>
        {
            dialog.QueueFree();
            ReplayScore(score);
        };
        dialog.Canceled += dialog.QueueFree;
        dialog.CloseRequested += dialog.QueueFree;
        dialog.PopupCentered(new Vector2I(560, 310));
    }

    private void ReplayScore(GameScoreEntry score)
    {
        GameScenario? scenario = ResolveScoreScenario(score);
        // The dialog may be answered after unlock state has changed, so replay eligibility is
        // checked again right before starting.
        if (!CanReplayScore(score) || scenario is null)
            return;

        string mode = score.Replay?.Mode ?? score.Mode;
        try
        {
            if (_highScoresPanel is not null && IsInstanceValid(_highScoresPanel))
                _highScoresPanel.QueueFree();
            _highScoresPanel = null;

            // Returning to the start menu comes before the campaign run and profile are cleared,
            // so any teardown it does still sees the old run.
            ReturnToStartMenu();
            _campaignRun = null;
            _campaignProfile = null;

            StartGameMode startMode =
                string.Equals(mode, "Campaign", StringComparison.OrdinalIgnoreCase) ? StartGameMode.Campaign :
                string.Equals(mode, "Scenario", StringComparison.OrdinalIgnoreCase) ? StartGameMode.Scenario :
                StartGameMode.Sandbox;
            SelectStartMode(startMode);

            _currentScoreMode = startMode switch
            {
                StartGameMode.Scenario => "Scenario",
                StartGameMode.Campaign => "Campaign",
                _ => "Sandbox"
            };
            // A replay is never recorded as a daily game, even if the original score came from
            // one.
            _currentDailyDate = null;

            bool usesScenarioWorld = startMode is StartGameMode.Scenario or StartGameMode.Campaign;
            ValteBex.World.World world = usesScenarioWorld
                ? LoadScenarioWorld(scenario)
                : scenario.Map.Kind == ScenarioMapKind.Random
                    ? WorldRandomGenerator.Generate(scenario.Map.Random, null)
                    : LoadWorldFromPath(scenario.Map.Path);

            StartConfiguredGame(world, ActiveProfileName, scenario, false, null, false, true);
        }
        catch (Exception ex)
        {
            // A failed load leaves the start screen visible with the error text, instead of a
            // half-started game.
            _startStatusLabel.Text = "Could not replay setup: " + ex.Message;
            _startScreen.Show();
        }
    }

    private static string LocalLeaderboardEntryKey(Guid id)
    {
        // The "N" format writes the Guid as 32 hex digits with no dashes, so keys for the same
        // entry always compare equal as strings.
        return $"local:{id:N}";
    }

    private static void RevealLeaderboardEntry(ScrollContainer scroll, IReadOnlyList<Control> highlightedCells, bool animate)
    {
        if (!GodotObject.IsInstanceValid(scroll) || highlightedCells.Count == 0)
            return;

        Control firstCell = highlightedCells[0];
        if (!GodotObject.IsInstanceValid(firstCell))
            return;

        // Only the first highlighted cell is scrolled into view. The remaining cells are assumed
        // to share its row.
        scroll.EnsureControlVisible(firstCell);
        if (!animate)
            return;

        foreach (Control cell in highlightedCells.Where(GodotObject.IsInstanceValid))
        {
            // Each cell starts with a translucent gold tint and fades back to plain white over
            // 0.75 seconds.
            cell.Modulate = new Color(1f, 0.84f, 0.46f, 0.58f);
            cell.CreateTween()
                .TweenProperty(cell, "modulate", Colors.White, 0.75)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.Out);
        }
    }

    private void LoadScenarioChoices()
    {
        _startScenarioSelect.Clear();
        _startScenarioPaths.Clear();

        if (DirAccess.DirExistsAbsolute("res://Scenarios"))
        {
            var scenarios = GameContent.GetJsonPaths("res://Scenarios")
                .Select(static path =>
                {
                    try
                    {
                        return (path, scenario: (GameScenario?)GameContent.LoadScenario(path));
                    }
                    catch (Exception)
                    {
                        // A scenario file that fails to load is still listed, with a null
                        // scenario, so the player can see that it exists.
                        return (path, scenario: (GameScenario?)null);
                    }
                })
                .Where(choice => choice.scenario == null || _selectedStartGameMode == StartGameMode.Tutorial || !_campaignScenarioIds.Contains(choice.scenario.Id))
                .Where(choice => !IsDemoRestricted || (choice.scenario != null && DemoContentPolicy.IsAllowedScenarioForSelection(choice.scenario.Id, _selectedStartGameMode == StartGameMode.Tutorial)))
                .OrderBy(choice => choice.scenario == null
                    ? int.MaxValue
                    : Math.Clamp(choice.scenario.DifficultyRating, 1, 5))
                .ThenBy(choice => choice.scenario?.Name ?? Path.GetFileNameWithoutExtension(choice.path))
                .ToList();

            foreach (var choice in scenarios)
            {
                _startScenarioPaths.Add(choice.path);
                _startScenarioSelect.AddItem(GetScenarioChoiceText(choice.path, choice.scenario), -1);

                if (choice.scenario != null &&
                    GetMedalIcon(_scoreHistory.GetScenarioMedal(ActiveProfileName, choice.scenario)) is Texture2D scenarioMedal)
                {
                    // The icon goes on the item that was just added, which is the last index.
                    _startScenarioSelect.SetItemIcon(_startScenarioSelect.ItemCount - 1, scenarioMedal);
                }
            }
        }

        if (_startScenarioPaths.Count == 0)
            _startScenarioSelect.AddItem("No scenarios found", -1);

        _startScenarioSelect.Select(0);
        UpdateSelectedScenarioDetails();
    }
    private void LoadCampaignDefinitions()
    {
        // Unlike the scenario list, a campaign or scenario file that fails to load here throws,
        // and the whole load stops.
        _campaignDefinitions = GameContent.GetJsonPaths("res://Campaigns")
            .Select(GameContent.LoadCampaign)
            .OrderBy(campaign => campaign.Order)
            .ThenBy(campaign => campaign.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var scenarioIds = GameContent.GetJsonPaths("res://Scenarios")
            .Select(GameContent.LoadScenario)
            .Select(scenario => scenario.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        GameCampaignCatalog.Validate(_campaignDefinitions, scenarioIds);
        _campaignScenarioIds = _campaignDefinitions
            .SelectMany(campaign => campaign.ScenarioIds)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private void RebuildCampaignScenarioChoices()
    {
        if (_startCampaignScenarioList is null || _campaignDefinitions.Count == 0)
            return;

        // Free removes the old cards immediately. QueueFree would leave them in the list for the
        // rest of the frame, next to the new row.
        foreach (Node child in _startCampaignScenarioList.GetChildren())
            child.Free();

        // The clamp keeps the index in range when nothing is selected (-1) or the list has shrunk.
        int campaignIndex = Math.Clamp(_startCampaignSelect.Selected, 0, _campaignDefinitions.Count - 1);
        GameCampaign campaign = _campaignDefinitions[campaignIndex];

        for (int i = 0; i < _campaignDefinitions.Count; i++)
        {
            _startCampaignSelect.SetItemText(i,
                ValteBex.Localization.GameLocalization.DomainText(_campaignDefinitions[i].Name));
            _startCampaignSelect.SetItemIcon(i, GetMedalIcon(GetCampaignMedal(_campaignDefinitions[i])));
        }

        var missions = new List<(string Path, GameScenario Scenario, bool Unlocked, int Order)>();
        // A mission whose file cannot be found is skipped. Order still records its position in the
        // campaign, so later missions keep their original numbers.
        for (int i = 0; i < campaign.ScenarioIds.Count; i++)
        {
            string? path = FindScenarioPath(campaign.ScenarioIds[i]);
            if (path is null)
                continue;

            GameScenario scenario = GameContent.LoadScenario(path);
            bool unlocked = _scoreHistory.IsCampaignScenarioUnlocked(ActiveProfileName, campaign, scenario.Id);
            missions.Add((path, scenario, unlocked, i));
        }

        var selected = missions.FirstOrDefault(mission =>
            string.Equals(mission.Path, _selectedCampaignScenarioPath, StringComparison.OrdinalIgnoreCase));
        // A missing remembered selection falls back to the first unlocked mission, then to the
        // first mission. Selection is null only when the campaign has no found missions.
        if (selected.Scenario is null)
            selected = missions.FirstOrDefault(mission => mission.Unlocked);
        if (selected.Scenario is null && missions.Count > 0)
            selected = missions[0];
        _selectedCampaignScenarioPath = selected.Scenario is null ? null : selected.Path;
        _selectedCampaignScenarioUnlocked = selected.Scenario is not null && selected.Unlocked;
        _startScenarioDetailPanel.Visible = _selectedCampaignScenarioUnlocked;

        var row = new HBoxContainer
        {
            CustomMinimumSize = new Vector2(0, 142),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        row.AddThemeConstantOverride("separation", 8);
        _startCampaignScenarioList.AddChild(row);
        row.AddChild(CreateCampaignJourneyArrow(
            "res://Assets/Icons/icon_chevron_left.svg", "Previous missions", -1));

        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0, 142),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.ShowNever,
            VerticalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        _startCampaignJourneyScroll = scroll;
        row.AddChild(scroll);

        var cards = new HBoxContainer
        {
            CustomMinimumSize = new Vector2(missions.Count * 168, 136),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        cards.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(cards);
        _selectedCampaignJourneyCard = null;
        foreach (var mission in missions)
        {
            bool isSelected = string.Equals(mission.Path, _selectedCampaignScenarioPath, StringComparison.OrdinalIgnoreCase);
            Button card = CreateCampaignMissionCard(campaign, mission, isSelected);
            cards.AddChild(card);
            if (isSelected)
                _selectedCampaignJourneyCard = card;
        }
        row.AddChild(CreateCampaignJourneyArrow(
            "res://Assets/Icons/icon_chevron_right.svg", "Later missions", 1));

        // Reveal is deferred until the new cards have been laid out, because before that their
        // positions are not known.
        CallDeferred(nameof(RevealSelectedCampaignMission));
        UpdateSelectedScenarioDetails();

        if (_selectedStartGameMode == StartGameMode.Campaign)
            _startButton.Disabled = IsPlaceholderProfile || !_selectedCampaignScenarioUnlocked;
    }
    private Button CreateCampaignJourneyArrow(string iconPath, string tooltip, int direction)
    {
        var button = new Button
        {
            Icon = GD.Load<Texture2D>(iconPath),
            ExpandIcon = true,
            CustomMinimumSize = new Vector2(38, 136),
            TooltipText = tooltip,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand
        };
        GameTheme.ApplyButton(button);
        button.Pressed += () => ScrollCampaignJourney(direction);
        return button;
    }
}
