/*
 * Builds three parts of the start menu: replaying the setup behind a recorded score, the
 * high-score window with local and global Steam tabs, and the scenario and campaign-mission
 * pickers. A replay goes from a table row's button to ConfirmReplayScore, then through its dialog
 * to ReplayScore, which checks CanReplayScore again before it starts a game. The high-score window
 * is remembered in _highScoresPanel so a new table or a replay can free the old one.
 * LoadCampaignDefinitions fills _campaignDefinitions and _campaignScenarioIds; the scenario picker
 * uses them to hide campaign missions, and score replays use them to find a score's campaign.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Scores;
using ValteBex.Steamworks;
using ValteBex.Scenarios;
using ValteBex.Localization;
using ValteBex.World;
using ValteBex.Demo;

namespace ValteBex.UI;

public partial class Main
{
    /// <summary>
    /// A score is replayable only when its scenario can be resolved and its mode is Sandbox,
    /// Scenario or Campaign. A Campaign score must also have a campaign that can be found, and its
    /// scenario must be unlocked for the active profile. For example, an "Iron Road" score returns
    /// false even when its scenario resolves.
    /// </summary>
    private bool CanReplayScore(GameScoreEntry score)
    {
        // The replay record's mode is used when there is one; a missing record or a null mode
        // there falls back to the mode stored on the entry.
        string mode = score.Replay?.Mode ?? score.Mode;
        GameScenario? scenario = ResolveScoreScenario(score);
        if (scenario is null || !IsReplayableScoreMode(mode))
            return false;

        // Sandbox and Scenario scores need nothing beyond a resolved scenario.
        if (!string.Equals(mode, "Campaign", StringComparison.OrdinalIgnoreCase))
            return true;

        GameCampaign? campaign = ResolveScoreCampaign(score, scenario);
        return campaign is not null &&
            _scoreHistory.IsCampaignScenarioUnlocked(ActiveProfileName, campaign, scenario.Id);
    }

    /// <summary>
    /// Tries three lookups in turn and returns the first hit: the replay record's campaign id, then
    /// a campaign name (the replay record's name, else the entry's), then the campaign tied to the
    /// scenario id. A blank id or name skips its step. Matches ignore case, and the first match in
    /// _campaignDefinitions wins, so the sort order set in LoadCampaignDefinitions decides between
    /// duplicates.
    /// </summary>
    private GameCampaign? ResolveScoreCampaign(GameScoreEntry score, GameScenario scenario)
    {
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

        // Reached when neither the id nor the name matches a loaded campaign, including old
        // entries that have neither.
        return FindCampaignForScenario(scenario.Id);
    }

    /// <summary>
    /// Comparison ignores case, so a stored "campaign" is accepted just like "Campaign".
    /// </summary>
    private static bool IsReplayableScoreMode(string mode)
    {
        return string.Equals(mode, "Sandbox", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(mode, "Scenario", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(mode, "Campaign", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns without a dialog when the score cannot be replayed. Otherwise it shows the setup the
    /// replay will use, and only the dialog's OK button leads on to ReplayScore.
    /// </summary>
    private void ConfirmReplayScore(GameScoreEntry score)
    {
        GameScenario? scenario = ResolveScoreScenario(score);
        if (!CanReplayScore(score) || scenario is null)
            return;

        string mode = score.Replay?.Mode ?? score.Mode;
        // A random map is described by its seed. A saved map is described by its file name without
        // the extension; for example, a path ending in "Valley.json" shows as "Saved map Valley".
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

        // The dialog is added to the tree before the handlers are attached. Each of the three ways
        // out frees it, so a closed dialog does not stay under Main.
        AddChild(dialog);
        dialog.Confirmed += () =>
        {
            // The dialog is freed before the replay starts, so it does not stay over the new game.
            dialog.QueueFree();
            ReplayScore(score);
        };
        dialog.Canceled += dialog.QueueFree;
        dialog.CloseRequested += dialog.QueueFree;
        dialog.PopupCentered(new Vector2I(560, 310));
    }

    /// <summary>
    /// Tears down the current state and starts a new game from the score's scenario. It closes the
    /// high-score window, returns to the start menu, drops any campaign run and profile, and
    /// selects the matching start mode. Any exception along the way is reported on the start screen
    /// rather than thrown.
    /// </summary>
    private void ReplayScore(GameScoreEntry score)
    {
        GameScenario? scenario = ResolveScoreScenario(score);
        if (!CanReplayScore(score) || scenario is null)
            return;

        string mode = score.Replay?.Mode ?? score.Mode;
        try
        {
            if (_highScoresPanel is not null && IsInstanceValid(_highScoresPanel))
                _highScoresPanel.QueueFree();
            // Cleared even when the window was already invalid, so the field never points at a
            // freed window.
            _highScoresPanel = null;

            ReturnToStartMenu();
            // Campaign run and profile are cleared after ReturnToStartMenu so the replay starts
            // without the previous campaign attached.
            _campaignRun = null;
            _campaignProfile = null;

            // Any mode other than Campaign or Scenario maps to Sandbox; CanReplayScore has already
            // limited the mode to those three.
            StartGameMode startMode =
                string.Equals(mode, "Campaign", StringComparison.OrdinalIgnoreCase) ? StartGameMode.Campaign :
                string.Equals(mode, "Scenario", StringComparison.OrdinalIgnoreCase) ? StartGameMode.Scenario :
                StartGameMode.Sandbox;
            SelectStartMode(startMode);

            // Stores the mode in canonical spelling; a stored "campaign" is recorded again as
            // "Campaign".
            _currentScoreMode = startMode switch
            {
                StartGameMode.Scenario => "Scenario",
                StartGameMode.Campaign => "Campaign",
                _ => "Sandbox"
            };
            _currentDailyDate = null;

            // Scenario and Campaign games load the world through the scenario. Sandbox games build
            // it from the map settings: a random generator run with the stored seed settings, or a
            // load of the saved map file.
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
            // The start screen is shown again so the message is visible whichever step threw.
            _startStatusLabel.Text = "Could not replay setup: " + ex.Message;
            _startScreen.Show();
        }
    }

    /// <summary>
    /// Opens the high-score table over the start screen: the active profile's scores, every
    /// profile's scores and the matching global Steam board, filtered by game mode and scenario.
    /// The filters start on the last recorded game, whose entry is scrolled into view and flashed
    /// once. Replayable entries offer to start their setup again.
    /// </summary>
    private void OpenHighScores()
    {
        // Only one table exists at a time; the validity check covers a window already freed.
        if (_highScoresPanel is not null && IsInstanceValid(_highScoresPanel))
            _highScoresPanel.QueueFree();

        // The window opens at 1120×720 and cannot be shrunk below 860×520. It is exclusive, so the
        // start screen takes no input while the table is open.
        var window = new Window
        {
            Title = GameLocalization.Text("MAIN_HIGH_SCORES"),
            Size = new Vector2I(1120, 720),
            MinSize = new Vector2I(860, 520),
            Transient = true,
            Exclusive = true
        };
        // Stored before the window is added to the tree, so Close and ReplayScore can find and
        // free this window.
        _highScoresPanel = window;
        AddChild(window);

        var panel = new PanelContainer();
        panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Background, GameTheme.BorderStrong, 7, 1));
        window.AddChild(panel);
        var margin = new MarginContainer();
        foreach (string side in new[] { "margin_left", "margin_top", "margin_right", "margin_bottom" })
            margin.AddThemeConstantOverride(side, 16);
        panel.AddChild(margin);
        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", 10);
        margin.AddChild(content);

        var heading = new Label { Text = GameLocalization.Text("MAIN_HIGH_SCORES") };
        GameTheme.ApplyDisplayFont(heading, 24, true);
        heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        content.AddChild(heading);

        // Index 0 of both filters is null, meaning "all". The known modes come first in a fixed
        // order; any other mode found in the history follows by name.
        string[] knownModes = { "Sandbox", "Scenario", "Campaign", "Iron Road", "Game of the Day", "Multiplayer" };
        // Each known mode is offered only if at least one recorded score uses it; with no
        // Multiplayer scores, for example, there is no Multiplayer option.
        var modeValues = new List<string?> { null };
        modeValues.AddRange(knownModes.Where(mode =>
            _scoreHistory.Scores.Any(score => string.Equals(score.Mode, mode, StringComparison.OrdinalIgnoreCase))));
        // Blank modes are skipped, and a known mode spelled in another case is left out here
        // because the Contains check ignores case.
        modeValues.AddRange(_scoreHistory.Scores
            .Select(score => score.Mode)
            .Where(mode => !string.IsNullOrWhiteSpace(mode) && !knownModes.Contains(mode, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(mode => mode, StringComparer.OrdinalIgnoreCase));
        var modeSelect = new OptionButton { CustomMinimumSize = new Vector2(220, 34) };
        foreach (string? mode in modeValues)
            modeSelect.AddItem(mode is null ? "All game modes" : GameLocalization.DomainText(mode));
        GameTheme.ApplyButton(modeSelect);
        // FindIndex returns -1 when the remembered mode is no longer listed, and Math.Max turns
        // that into 0, the "all" entry.
        int preferredMode = modeValues.FindIndex(mode =>
            string.Equals(mode, _preferredScoreModeFilter, StringComparison.OrdinalIgnoreCase));
        modeSelect.Select(Math.Max(0, preferredMode));

        // Filled by RefreshScenarioOptions in step with scenarioSelect, so item i of the picker
        // always stands for scenarioValues[i].
        var scenarioValues = new List<string?>();
        var scenarioSelect = new OptionButton { CustomMinimumSize = new Vector2(320, 34) };
        GameTheme.ApplyButton(scenarioSelect);

        var filters = new HBoxContainer();
        filters.AddThemeConstantOverride("separation", 10);
        filters.AddChild(modeSelect);
        filters.AddChild(scenarioSelect);
        content.AddChild(filters);

        var tabs = new TabContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        content.AddChild(tabs);

        // Selected is -1 when nothing is picked; the clamp turns that into index 0, the null "all"
        // entry.
        string? SelectedMode() => modeValues[Math.Clamp(modeSelect.Selected, 0, modeValues.Count - 1)];
        string? SelectedScenario() => scenarioValues.Count == 0
            ? null
            : scenarioValues[Math.Clamp(scenarioSelect.Selected, 0, scenarioValues.Count - 1)];

        // Rebuilds the scenario picker and scenarioValues together for the selected mode, always
        // with null at index 0.
        void RefreshScenarioOptions(string? preferredScenario)
        {
            scenarioSelect.Clear();
            scenarioValues.Clear();
            scenarioValues.Add(null);
            string? mode = SelectedMode();
            // Iron Road runs are pooled across scenarios, so the scenario filter stays on "all".
            if (string.Equals(mode, "Iron Road", StringComparison.OrdinalIgnoreCase))
            {
                scenarioSelect.AddItem("All Iron Road runs");
                scenarioSelect.Disabled = true;
                scenarioSelect.Select(0);
                return;
            }

            scenarioSelect.Disabled = false;
            // Offers only scenarios that have scores under the selected mode. Blank names are
            // dropped, names that differ only by case are merged, and the list is sorted by name
            // ignoring case.
            scenarioValues.AddRange(_scoreHistory.FilterScores(mode: mode)
                .Select(score => score.Scenario)
                .Where(scenario => !string.IsNullOrWhiteSpace(scenario))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(scenario => scenario, StringComparer.OrdinalIgnoreCase));
            scenarioSelect.AddItem("All games and scenarios");
            foreach (string? scenario in scenarioValues.Skip(1))
                scenarioSelect.AddItem(GameLocalization.DomainText(scenario));
            // A null preferredScenario matches index 0, because string.Equals(null, null) is true;
            // an unknown name gives -1, which is then raised to 0.
            int preferredIndex = scenarioValues.FindIndex(scenario =>
                string.Equals(scenario, preferredScenario, StringComparison.OrdinalIgnoreCase));
            scenarioSelect.Select(Math.Max(0, preferredIndex));
        }

        // The newly recorded entry is flashed only on the first build; later filter changes just
        // scroll it into view.
        bool revealAnimationPending = true;
        Control? globalTab = null;

        // Replaces all three tabs for the current filters and keeps the selected tab index.
        void RefreshTabs()
        {
            int currentTab = Math.Max(0, tabs.CurrentTab);
            foreach (Node child in tabs.GetChildren())
            {
                // Each tab is removed before it is freed. QueueFree alone would leave the old tabs
                // in the container until the frame ends, and the titles set below would then land
                // on the wrong tabs.
                tabs.RemoveChild(child);
                child.QueueFree();
            }

            string? mode = SelectedMode();
            string? scenario = SelectedScenario();
            // Tab 0 holds the active profile's scores and tab 1 holds every profile's scores,
            // because a null profile name drops the profile filter.
            tabs.AddChild(BuildLocalScoresTab(ActiveProfileName, mode, scenario, revealAnimationPending));
            tabs.SetTabTitle(0, GameLocalization.DomainText(ActiveProfileName));
            tabs.AddChild(BuildLocalScoresTab(null, mode, scenario, revealAnimationPending));
            tabs.SetTabTitle(1, "All Profiles");
            globalTab = BuildGlobalScoresTab(mode, scenario);
            tabs.AddChild(globalTab);
            tabs.SetTabTitle(2, "Global");
            // The previous index is clamped to the three tabs just added.
            tabs.CurrentTab = Math.Clamp(currentTab, 0, tabs.GetTabCount() - 1);
            revealAnimationPending = false;
        }

        // Steam answers arrive later; the global tab alone is rebuilt when they do, in place, so
        // the tab order and selection stay as they are.
        void RefreshGlobalTab()
        {
            // Skips the rebuild once the window or the tab has been freed, which can happen when a
            // Steam notice arrives late.
            if (!IsInstanceValid(window) || globalTab is null || !IsInstanceValid(globalTab))
                return;
            // The index and the selected tab are read before removal, because removing and adding
            // a tab can shift both. MoveChild puts the new tab back in the old position.
            int index = globalTab.GetIndex();
            int currentTab = tabs.CurrentTab;
            tabs.RemoveChild(globalTab);
            globalTab.QueueFree();
            globalTab = BuildGlobalScoresTab(SelectedMode(), SelectedScenario());
            tabs.AddChild(globalTab);
            tabs.MoveChild(globalTab, index);
            tabs.SetTabTitle(index, "Global");
            tabs.CurrentTab = currentTab;
        }

        // A new mode resets the scenario filter to "all" before the tabs are rebuilt, since the
        // old scenario may have no scores under the new mode.
        modeSelect.ItemSelected += _ =>
        {
            RefreshScenarioOptions(null);
            RefreshTabs();
        };
        scenarioSelect.ItemSelected += _ => RefreshTabs();
        // The first build starts from the remembered filters; the scenario options must be built
        // before RefreshTabs reads them.
        RefreshScenarioOptions(_preferredScoreScenarioFilter);
        RefreshTabs();

        _steamPlatform.Changed += RefreshGlobalTab;
        // The handler is detached when the window leaves the tree, so a closed table is not kept
        // alive by the Steam service.
        window.TreeExiting += () => _steamPlatform.Changed -= RefreshGlobalTab;

        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        content.AddChild(actions);
        var closeButton = new Button { Text = GameLocalization.Text("Close"), CustomMinimumSize = new Vector2(110, 36) };
        GameTheme.ApplyButton(closeButton);
        actions.AddChild(closeButton);

        // The field is cleared only if it still points at this window, so closing an old window
        // does not forget a newer one.
        void Close()
        {
            if (IsInstanceValid(window))
                window.QueueFree();
            if (_highScoresPanel == window)
                _highScoresPanel = null;
        }

        closeButton.Pressed += Close;
        window.CloseRequested += Close;
        window.PopupCentered();
    }

    /// <summary>
    /// One local table, best score first: the given profile's scores, or every profile's when
    /// profileName is null, within the mode and scenario filters. The entry of the game just
    /// recorded is highlighted and scrolled into view.
    /// </summary>
    private Control BuildLocalScoresTab(string? profileName, string? mode, string? scenario, bool animateNewEntry)
    {
        var scroll = new ScrollContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        // Highest score first; equal scores are ordered by completion time, earliest first. For
        // example, two entries of 500 are ranked by which finished first.
        var scores = _scoreHistory.FilterScores(profileName, mode, scenario)
            .OrderByDescending(score => score.Score)
            .ThenBy(score => score.CompletedUtc)
            .ToList();
        if (scores.Count == 0)
        {
            var empty = new Label
            {
                Text = "No scores recorded yet for this selection.",
                HorizontalAlignment = HorizontalAlignment.Center,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            GameTheme.ApplyLabel(empty, true, 13);
            scroll.AddChild(empty);
            return scroll;
        }

        // Ten columns match the ten headers. Each row adds exactly ten children—eight labels, the
        // medal icon, and a replay button or an empty placeholder—so every row stays aligned.
        var grid = new GridContainer { Columns = 10, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 14);
        grid.AddThemeConstantOverride("v_separation", 6);
        scroll.AddChild(grid);
        foreach (string title in new[] { "#", "Profile", "Mode", "Scenario", "Year", "Net worth", "Score", "Result", "Medal", "" })
        {
            var header = new Label { Text = title };
            GameTheme.ApplyBodyFont(header, 11, true);
            header.AddThemeColorOverride("font_color", GameTheme.Brass);
            grid.AddChild(header);
        }

        var highlightedCells = new List<Control>();
        for (int index = 0; index < scores.Count; index++)
        {
            GameScoreEntry score = scores[index];
            // An entry is highlighted when its "local:" key matches the key recorded for the newly
            // achieved entry; the comparison is exact.
            bool highlighted = string.Equals(LocalLeaderboardEntryKey(score.Id), _newlyAchievedLeaderboardEntryKey, StringComparison.Ordinal);
            var cells = new List<Control>();
            // Each cell is added to the grid and to this row's list, so a highlighted row can be
            // revealed as a whole.
            Label AddCell(string text, bool expand = false)
            {
                var cell = new Label
                {
                    Text = text,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                    SizeFlagsHorizontal = expand ? Control.SizeFlags.ExpandFill : Control.SizeFlags.Fill
                };
                GameTheme.ApplyBodyFont(cell, 12, highlighted);
                cell.AddThemeColorOverride("font_color", highlighted ? GameTheme.BrassBright : GameTheme.Text);
                grid.AddChild(cell);
                cells.Add(cell);
                return cell;
            }

            // The rank is the entry's 1-based position in the sorted, filtered list, so it changes
            // with the filters.
            AddCell((index + 1).ToString());
            AddCell(GameLocalization.DomainText(ScoreDisplayName(score)));
            AddCell(GameLocalization.DomainText(score.Mode));
            // Iron Road entries show their stage instead of a scenario name. This is the only
            // column that expands to take spare width.
            AddCell(string.Equals(score.Mode, "Iron Road", StringComparison.OrdinalIgnoreCase)
                ? $"Stage {score.IronRoadStage}"
                : GameLocalization.DomainText(score.Scenario), expand: true);
            AddCell(score.FinalYear.ToString());
            // Net worth is shown as currency with no decimals, and the score with group
            // separators, both in the current culture.
            AddCell(score.NetWorth.ToString("C0"));
            AddCell(score.Score.ToString("N0"));
            AddCell((score.Won ? "Won" : "Finished") + (score.Assisted ? " · assisted" : ""));
            // The medal is judged again from the recorded performance and the scenario's
            // thresholds; a score without both shows no medal.
            var medal = score.MedalPerformance is not null && score.Replay?.Scenario is not null
                ? ScenarioMedals.Evaluate(score.MedalPerformance, score.Replay.Scenario.Medals)
                : ScenarioMedalTier.None;
            var medalIcon = new TextureRect
            {
                Texture = GetMedalIcon(medal),
                CustomMinimumSize = new Vector2(20, 20),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TooltipText = medal == ScenarioMedalTier.None ? "" : medal.ToString()
            };
            grid.AddChild(medalIcon);
            cells.Add(medalIcon);
            if (CanReplayScore(score))
            {
                var replayButton = new Button { Text = "Play again", TooltipText = "Start a fresh game with the setup behind this score." };
                GameTheme.ApplyButton(replayButton);
                replayButton.Pressed += () => ConfirmReplayScore(score);
                grid.AddChild(replayButton);
                cells.Add(replayButton);
            }
            else
            {
                // The placeholder keeps the row at ten cells. It is not added to the row's cells,
                // so it is never tinted.
                grid.AddChild(new Control());
            }

            if (highlighted)
                highlightedCells.AddRange(cells);
        }

        // Deferred until the rows have been laid out, as their positions are unknown before then.
        if (highlightedCells.Count > 0)
            Callable.From(() => RevealLeaderboardEntry(scroll, highlightedCells, animateNewEntry)).CallDeferred();
        return scroll;
    }

    /// <summary>
    /// The global Steam board for the filters. The board is taken from the best local score that
    /// maps to one, so a selection this profile has never scored on has no board to show; the
    /// platform loads one board at a time and the tab reads as loading until it is current.
    /// </summary>
    private Control BuildGlobalScoresTab(string? mode, string? scenario)
    {
        var column = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        column.AddThemeConstantOverride("separation", 8);
        var status = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(status, true, 13);
        column.AddChild(status);

        GlobalLeaderboardDefinition? board = null;
        // Scores are tried best first, and Any stops at the first one that maps to a board,
        // leaving that board in board. With no mode selected, no lookup is made at all.
        bool hasBoard = !string.IsNullOrWhiteSpace(mode) && _scoreHistory.FilterScores(mode: mode, scenario: scenario)
            .OrderByDescending(score => score.Score)
            .Any(score => GlobalLeaderboardCatalog.TryGetBoard(score, out board));
        if (!hasBoard || board is null)
        {
            status.Text = string.IsNullOrWhiteSpace(mode)
                ? "Choose a game mode to see its global leaderboard."
                : "There is no global leaderboard for this selection yet.";
            return column;
        }

        // Checked before any load is requested, so no board is loaded when Steam leaderboards
        // cannot be used.
        if (!CanUseSteamLeaderboards)
        {
            status.Text = GameLocalization.Text("STEAM_GLOBAL_UNAVAILABLE");
            return column;
        }

        // Compares the board name exactly with the board the platform holds now.
        bool isCurrent = string.Equals(_steamPlatform.CurrentLeaderboardName, board.Name, StringComparison.Ordinal);
        if (!isCurrent)
        {
            // The best local score for the board is queued first, so the loaded board includes it.
            QueueBestSteamScoreForBoard(board);
            _steamPlatform.LoadLeaderboard(board);
        }

        var state = _steamPlatform.GetLeaderboardLoadState(board.Name);
        // A board that was not current shows as loading even right after LoadLeaderboard is
        // called; its later answer raises Changed, and RefreshGlobalTab rebuilds this tab.
        if (!isCurrent
            || state is SteamLeaderboardLoadState.None or SteamLeaderboardLoadState.Queued
                or SteamLeaderboardLoadState.Finding or SteamLeaderboardLoadState.Downloading)
        {
            status.Text = GameLocalization.Text("STEAM_GLOBAL_LOADING");
            return column;
        }

        // A board that is missing or failed to load shows the same message as Steam being
        // unavailable.
        if (state is SteamLeaderboardLoadState.Missing or SteamLeaderboardLoadState.Failed)
        {
            status.Text = GameLocalization.Text("STEAM_GLOBAL_UNAVAILABLE");
            return column;
        }

        // Entries here belong to the current board, which the checks above have matched to this
        // selection.
        if (_steamPlatform.Entries.Count == 0)
        {
            status.Text = GameLocalization.Text("STEAM_GLOBAL_NO_ENTRIES");
            return column;
        }

        status.Visible = false;
        var scroll = new ScrollContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        column.AddChild(scroll);
        var grid = new GridContainer { Columns = 3, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 18);
        grid.AddThemeConstantOverride("v_separation", 6);
        scroll.AddChild(grid);
        foreach (string title in new[] { "Rank", "Player", "Score" })
        {
            var header = new Label { Text = title };
            GameTheme.ApplyBodyFont(header, 11, true);
            header.AddThemeColorOverride("font_color", GameTheme.Brass);
            grid.AddChild(header);
        }

        var ownCells = new List<Control>();
        // Rows are listed by global rank, ascending.
        foreach (SteamLeaderboardEntry entry in _steamPlatform.Entries.OrderBy(entry => entry.GlobalRank))
        {
            // The local player's own row is picked out by Steam id.
            bool own = entry.SteamId == _steamPlatform.SteamId;
            // Three cells per entry match the grid's three columns; only the player name expands.
            foreach ((string text, bool expand) in new[] { (entry.GlobalRank.ToString(), false), (entry.PlayerName, true), (entry.Score.ToString("N0"), false) })
            {
                var cell = new Label
                {
                    Text = text,
                    TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                    SizeFlagsHorizontal = expand ? Control.SizeFlags.ExpandFill : Control.SizeFlags.Fill
                };
                GameTheme.ApplyBodyFont(cell, 12, own);
                cell.AddThemeColorOverride("font_color", own ? GameTheme.BrassBright : GameTheme.Text);
                grid.AddChild(cell);
                if (own)
                    ownCells.Add(cell);
            }
        }

        // The player's own row is scrolled into view but never flashed.
        if (ownCells.Count > 0)
            Callable.From(() => RevealLeaderboardEntry(scroll, ownCells, false)).CallDeferred();
        return column;
    }

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens, so each key has a fixed
    /// form of "local:" plus those digits.
    /// </summary>
    private static string LocalLeaderboardEntryKey(Guid id)
    {
        return $"local:{id:N}";
    }

    /// <summary>
    /// Runs deferred, after layout, so it checks again that the scroll container and the first cell
    /// still exist; the window may have closed in the meantime. It scrolls to the row's first cell
    /// and, when asked, flashes the cells.
    /// </summary>
    private static void RevealLeaderboardEntry(ScrollContainer scroll, IReadOnlyList<Control> highlightedCells, bool animate)
    {
        if (!GodotObject.IsInstanceValid(scroll) || highlightedCells.Count == 0)
            return;

        Control firstCell = highlightedCells[0];
        if (!GodotObject.IsInstanceValid(firstCell))
            return;

        scroll.EnsureControlVisible(firstCell);
        if (!animate)
            return;

        foreach (Control cell in highlightedCells.Where(GodotObject.IsInstanceValid))
        {
            // Each cell starts with a warm, translucent tint. Its own tween then fades it back to
            // white over 0.75 seconds, easing out along a sine curve.
            cell.Modulate = new Color(1f, 0.84f, 0.46f, 0.58f);
            cell.CreateTween()
                .TweenProperty(cell, "modulate", Colors.White, 0.75)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.Out);
        }
    }

    /// <summary>
    /// Rebuilds the scenario picker and _startScenarioPaths in step, so item i of the picker opens
    /// path i. A file that fails to load is kept with a null scenario, listed last and shown by its
    /// file name.
    /// </summary>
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
                // An id of -1 lets the picker assign the item's id from its index.
                _startScenarioSelect.AddItem(GetScenarioChoiceText(choice.path, choice.scenario), -1);

                // The icon is set only when GetMedalIcon returns a texture; a null result fails
                // the type pattern.
                if (choice.scenario != null &&
                    GetMedalIcon(_scoreHistory.GetScenarioMedal(ActiveProfileName, choice.scenario)) is Texture2D scenarioMedal)
                {
                    _startScenarioSelect.SetItemIcon(_startScenarioSelect.ItemCount - 1, scenarioMedal);
                }
            }
        }

        // The picker always has at least one item, so Select(0) has something to pick; this
        // placeholder item has no path in _startScenarioPaths.
        if (_startScenarioPaths.Count == 0)
            _startScenarioSelect.AddItem("No scenarios found", -1);

        _startScenarioSelect.Select(0);
        UpdateSelectedScenarioDetails();
    }
    /// <summary>
    /// Loads every campaign, sorted by Order and then by name ignoring case, and has the catalog
    /// check them against the ids of every scenario file. Unlike LoadScenarioChoices, there is no
    /// catch here, so a file that fails to load propagates out. _campaignScenarioIds ends up as the
    /// union of all campaign mission ids, ignoring case.
    /// </summary>
    private void LoadCampaignDefinitions()
    {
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

    /// <summary>
    /// Rebuilds the campaign picker's labels and medals and the row of mission cards for the
    /// selected campaign. It also decides which mission is selected and whether the start button
    /// can be used.
    /// </summary>
    private void RebuildCampaignScenarioChoices()
    {
        if (_startCampaignScenarioList is null || _campaignDefinitions.Count == 0)
            return;

        // Free removes the old row at once, before the new one is added; a queued free would leave
        // both in the list until the frame ends.
        foreach (Node child in _startCampaignScenarioList.GetChildren())
            child.Free();

        int campaignIndex = Math.Clamp(_startCampaignSelect.Selected, 0, _campaignDefinitions.Count - 1);
        GameCampaign campaign = _campaignDefinitions[campaignIndex];

        for (int i = 0; i < _campaignDefinitions.Count; i++)
        {
            _startCampaignSelect.SetItemText(i,
                ValteBex.Localization.GameLocalization.DomainText(_campaignDefinitions[i].Name));
            _startCampaignSelect.SetItemIcon(i, GetMedalIcon(GetCampaignMedal(_campaignDefinitions[i])));
        }

        // A mission whose id has no scenario file is skipped, but Order keeps its position in the
        // campaign's list.
        var missions = new List<(string Path, GameScenario Scenario, bool Unlocked, int Order)>();
        for (int i = 0; i < campaign.ScenarioIds.Count; i++)
        {
            string? path = FindScenarioPath(campaign.ScenarioIds[i]);
            if (path is null)
                continue;

            GameScenario scenario = GameContent.LoadScenario(path);
            bool unlocked = _scoreHistory.IsCampaignScenarioUnlocked(ActiveProfileName, campaign, scenario.Id);
            missions.Add((path, scenario, unlocked, i));
        }

        // selected is a value tuple, so "not found" shows as a default tuple whose Scenario is
        // null. The fallbacks run in order: the previous path, then the first unlocked mission,
        // then the first mission.
        var selected = missions.FirstOrDefault(mission =>
            string.Equals(mission.Path, _selectedCampaignScenarioPath, StringComparison.OrdinalIgnoreCase));
        if (selected.Scenario is null)
            selected = missions.FirstOrDefault(mission => mission.Unlocked);
        if (selected.Scenario is null && missions.Count > 0)
            selected = missions[0];
        _selectedCampaignScenarioPath = selected.Scenario is null ? null : selected.Path;
        _selectedCampaignScenarioUnlocked = selected.Scenario is not null && selected.Unlocked;
        // The detail panel is shown only for an unlocked mission; a locked or missing selection
        // hides it.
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

        // Minimum width is 168 pixels per mission, for example 840 for five missions, which gives
        // the hidden-scrollbar container its horizontal range.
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

        // Deferred so the cards are laid out before the selected card is scrolled to.
        CallDeferred(nameof(RevealSelectedCampaignMission));
        UpdateSelectedScenarioDetails();

        // Only Campaign mode uses this state for the start button: it stays disabled for a
        // placeholder profile or a locked mission.
        if (_selectedStartGameMode == StartGameMode.Campaign)
            _startButton.Disabled = IsPlaceholderProfile || !_selectedCampaignScenarioUnlocked;
    }
    /// <summary>
    /// Direction is -1 for the left arrow and 1 for the right, and is passed unchanged to
    /// ScrollCampaignJourney. With FocusMode None, clicking an arrow does not take keyboard focus.
    /// </summary>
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
