/*
 * Pauses play to offer legacy upgrade drafts, records the finished game's score, and keeps the
 * Iron Road checkpoint in step with the run. A draft becomes a modal overlay with one card per
 * choice. Choosing applies a command, frees the overlay, then opens the next pending draft or
 * resumes the saved speed; rerolling spends a campaign reroll and rebuilds the overlay. Score
 * recording runs at most once per game and feeds the local history and queued Steam leaderboard
 * submissions. The overlay and resume-speed fields are shared between the draft methods, and the
 * score-recorded and node-outcome flags guard against repeated recording.
 */
using System;
using System.Linq;
using System.IO;
using Godot;
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Scores;
using ValteBex.Scenarios;
using ValteBex.Saving;

namespace ValteBex.UI;

public partial class Main
{
    private void ShowLegacyUpgradeDraft(LegacyUpgradeDraft draft)
    {
        // Keeps the speed to return to later. If the game is already paused, the last non-paused
        // speed is used instead, so resuming never restores zero. A reroll rebuilds the overlay
        // while paused and so lands on this fallback too.
        _legacyUpgradeResumeScale = _timeScale > 0d ? _timeScale : _lastNonPausedTimeScale;
        SetTimeScale(0d);

        // Both the root and the dim layer stop mouse input, so the board underneath can't be
        // clicked while a draft is open. The z-index of 270 lifts the overlay above the other
        // panels.
        var overlay = new Control
        {
            Name = "LegacyUpgradeOverlay",
            MouseFilter = Control.MouseFilterEnum.Stop,
            ZIndex = 270
        };
        overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(overlay);
        // ChooseLegacyUpgrade frees the overlay through this field, and a reroll hides it before a
        // replacement is built.
        _legacyUpgradeOverlay = overlay;

        var dim = new ColorRect
        {
            Color = new Color(0f, 0f, 0f, 0.55f),
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        dim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        overlay.AddChild(dim);

        // Only campaign-complete drafts get fireworks. They sit at z 1, above the dim layer and
        // below the card container at z 2.
        if (draft.Reason == LegacyUpgradeDraftReason.RequestCampaign)
        {
            var fireworks = new CelebrationPanel.CelebrationCanvas(drawBackground: false)
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                ZIndex = 1
            };
            overlay.AddChild(fireworks);
            fireworks.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            // Uses the colour of the company that earned the draft. It falls back to bright brass
            // when the draft has no company or its id is missing from State.Companies.
            Color companyColour = draft.CompanyId is { } rewardCompanyId
                && _simulation.State.Companies.FirstOrDefault(company => company.Id == rewardCompanyId)
                is { } rewardCompany
                    ? GameTheme.CompanyColor(rewardCompany.Color)
                    : GameTheme.BrassBright;
            // Deferred to idle time, so Start runs after the rest of this overlay has been built
            // in the current call.
            Callable.From(() => fireworks.Start(companyColour)).CallDeferred();
        }

        var centre = new CenterContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            ZIndex = 2
        };
        centre.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        overlay.AddChild(centre);

        var panel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(880f, 460f)
        };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#111519"), GameTheme.Brass, 8, 1));
        centre.AddChild(panel);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 24);
        margin.AddThemeConstantOverride("margin_top", 22);
        margin.AddThemeConstantOverride("margin_right", 24);
        margin.AddThemeConstantOverride("margin_bottom", 22);
        panel.AddChild(margin);

        var box = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        box.AddThemeConstantOverride("separation", 14);
        margin.AddChild(box);

        // A campaign-complete draft reads "<company> - Campaign Complete". A draft with no company
        // shows the catalogue text for its reason, and any other draft reads "<company> Reward".
        var title = new Label
        {
            Text = draft.Reason == LegacyUpgradeDraftReason.RequestCampaign
                ? $"{GetDraftCompanyName(draft)} - Campaign Complete"
                : draft.CompanyId is null
                    ? LegacyUpgradeCatalogue.FormatReason(draft.Reason)
                    : $"{GetDraftCompanyName(draft)} Reward",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        title.AddThemeFontSizeOverride("font_size", 28);
        title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        box.AddChild(title);

        var subtitle = new Label
        {
            Text = GetLegacyUpgradeSubtitle(draft),
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        GameTheme.ApplyLabel(subtitle, muted: true, fontSize: 14);
        box.AddChild(subtitle);

        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        row.AddThemeConstantOverride("separation", 12);
        box.AddChild(row);

        // The row expands to fill, so the cards share the panel width; each card has a 260 px
        // minimum.
        foreach (var choice in draft.Choices)
        {
            row.AddChild(CreateLegacyUpgradeCard(draft, choice));
        }

        // The reroll button exists only during a campaign run and is disabled when no rerolls
        // remain. Its handler captures this draft's id, so it rerolls exactly the draft on screen.
        if (_campaignRun is not null)
        {
            var actionRow = new HBoxContainer
            {
                Alignment = BoxContainer.AlignmentMode.End
            };
            box.AddChild(actionRow);

            var rerollButton = new Button
            {
                Text = $"Reroll choices ({_campaignRun.LegacyRerolls})",
                TooltipText = "REROLL UPGRADES\nSpend one campaign reroll to replace\nall three choices.",
                Disabled = _campaignRun.LegacyRerolls <= 0,
                CustomMinimumSize = new Vector2(170f, 34f)
            };
            GameTheme.ApplyButton(rerollButton);
            rerollButton.Pressed += () => RerollLegacyUpgrade(draft.Id);
            actionRow.AddChild(rerollButton);
        }
    }

    /// <summary>
    /// In a scripted scenario, a public-contract draft looks up the contract whose name matches
    /// draft.Source by ordinal comparison and lists rewards that were already paid. If scripting is
    /// off or no contract matches, it falls back to the generic "&lt;source&gt; - choose one
    /// permanent company/campaign bonus" line.
    /// </summary>
    private string GetLegacyUpgradeSubtitle(LegacyUpgradeDraft draft)
    {
        if (_simulation.State.ScenarioScriptProgress.IsEnabled
            && draft.Reason == LegacyUpgradeDraftReason.PublicContract)
        {
            var contract = _simulation.State.PublicContracts.FirstOrDefault(
                contract => string.Equals(contract.Name, draft.Source, StringComparison.Ordinal));
            if (contract is not null)
            {
                // C0 prints currency with no decimals. The 0.# format prints 12.5 as "12.5" and 12
                // as "12".
                return $"Contract complete: {contract.Reward.CompanyRevenue:C0} company revenue, " +
                       $"{contract.Reward.PresidentBonus:C0} personal cash and " +
                       $"+{contract.Reward.SharePricePercent:0.#}% share price have already been awarded. " +
                       "Now choose one permanent company bonus.";
            }
        }

        return $"{draft.Source} - choose one permanent {GetDraftUpgradeScopeText(draft)} bonus.";
    }

    private string GetDraftCompanyName(LegacyUpgradeDraft draft)
    {
        // Returns "Legacy" when the draft has no company and "Company" when the id no longer
        // matches any company.
        return draft.CompanyId is not { } companyId
            ? "Legacy"
            : _simulation.State.Companies.FirstOrDefault(company => company.Id == companyId)?.Name ?? "Company";
    }

    private static string GetDraftUpgradeScopeText(LegacyUpgradeDraft draft)
    {
        return draft.CompanyId is not null ? "company" : "campaign";
    }

    /// <summary>
    /// The flavour label expands vertically, which pushes the effect line and the Choose button to
    /// the bottom of the card. Cards in a row therefore line up even when their text lengths
    /// differ.
    /// </summary>
    private Control CreateLegacyUpgradeCard(LegacyUpgradeDraft draft, LegacyUpgradeChoice choice)
    {
        var panel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(260f, 260f),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#17201D"), GameTheme.Brass, 7, 1));

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", 14);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", 14);
        panel.AddChild(margin);

        var box = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        box.AddThemeConstantOverride("separation", DisplayConfirmationSeconds);
        margin.AddChild(box);

        var name = new Label { Text = choice.Name, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        name.AddThemeFontSizeOverride("font_size", 20);
        name.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        box.AddChild(name);

        var flavour = new Label
        {
            Text = choice.Flavour,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(flavour, muted: true, fontSize: 13);
        box.AddChild(flavour);

        var effect = new Label { Text = choice.Effect, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(effect, fontSize: 15);
        // A non-negative Percent shows the effect in the success colour; a negative one shows it
        // in brass. For example, 5 is green and -3 is brass.
        effect.AddThemeColorOverride("font_color",
            choice.Percent >= 0m ? GameTheme.Success : GameTheme.BrassBright);
        box.AddChild(effect);

        var button = new Button
        {
            Text = "Choose",
            CustomMinimumSize = new Vector2(0f, 34f),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        GameTheme.ApplyAccentButton(button);
        // The closure captures both ids, so the command names exactly the card that was pressed.
        button.Pressed += () => ChooseLegacyUpgrade(draft.Id, choice.Id);
        box.AddChild(button);

        return panel;
    }

    /// <summary>
    /// The command is applied before anything is torn down. If it throws InvalidOperationException,
    /// the overlay stays up and time stays paused, so the player can pick again.
    /// </summary>
    private void ChooseLegacyUpgrade(Guid draftId, string choiceId)
    {
        try
        {
            ApplyGameCommand(new SelectLegacyUpgradeCommand(draftId, choiceId));

            if (_legacyUpgradeOverlay is not null)
            {
                _legacyUpgradeOverlay.QueueFree();
                // Clearing the field keeps later code from touching a node already queued for
                // freeing.
                _legacyUpgradeOverlay = null;
            }

            // Refresh runs before the pending-draft check, so the UI reflects the chosen upgrade
            // before any next draft opens.
            Refresh();
            // Time resumes only when no further draft was opened, since opening one pauses again,
            // and the game isn't over.
            if (!TryShowPendingLegacyUpgradeDraft() && !_simulation.State.IsGameOver)
            {
                // Falls back to 1x when the stored speed isn't positive.
                SetTimeScale(_legacyUpgradeResumeScale <= 0d ? 1d : _legacyUpgradeResumeScale);
            }
        }
        catch (InvalidOperationException ex)
        {
            AddGameMessage("Could not choose legacy upgrade: " + ex.Message);
        }
    }

    private void RerollLegacyUpgrade(Guid draftId)
    {
        // Does nothing when there is no run or when no reroll can be spent.
        if (_campaignRun?.TrySpendLegacyReroll() != true)
        {
            return;
        }

        try
        {
            // The seed string joins the run seed and the count of rerolls spent. For example, seed
            // 42 after the first reroll gives "42:1", so each reroll in a run passes a different
            // string.
            var replacement = _simulation.State.RerollLegacyUpgradeDraft(
                draftId,
                $"{_campaignRun.Seed}:{_campaignRun.LegacyRerollsSpent}");
            // The old overlay is hidden before the replacement is built. Otherwise two overlays
            // would stack, and the field would point only at the new one.
            HideLegacyUpgradeOverlay();
            ShowLegacyUpgradeDraft(replacement);
        }
        catch (InvalidOperationException ex)
        {
            AddGameMessage("Could not reroll legacy upgrades: " + ex.Message);
        }
    }

    private void ShowDemoScenarioSetup()
    {
        ReturnToStartMenu();
        SelectStartMode(StartGameMode.Scenario);
        ShowStartSetupPage();
    }

    /// <summary>
    /// Clears every overview and trading panel before the game-over screen appears. The tutorial
    /// window is hidden only when it is visible and still in the tree, and tutorial guidance is
    /// always cleared.
    /// </summary>
    private void HideTransientPanelsForGameOver()
    {
        _trainOverviewPanel?.Hide();
        _playerOverviewPanel?.Hide();
        _citiesOverviewPanel?.Hide();
        _factoriesOverviewPanel?.Hide();
        _publicContractsPanel?.Hide();
        _railwayExchangePanel?.Hide();
        _advisorPanel?.Hide();
        _historyOverviewPanel?.Hide();
        _newsOverviewPanel?.Hide();
        _railwayHandbookPanel?.Hide();
        _companyOverviewPanel?.Hide();
        _shareTradingPanel?.Hide();
        _stockMarketPanel?.Hide();
        _foundCompanyPanel?.Hide();
        ((CanvasItem)_openingCompanyAuctionPanel)?.Hide();
        _celebrationPanel?.Dismiss();
        _scenarioGuidePanel?.DismissForMenu();
        if (_tutorialWindow is not null && _tutorialWindow.Visible && _tutorialWindow.IsInsideTree())
        {
            _tutorialWindow.Hide();
        }

        ClearTutorialGuidance();
    }

    /// <summary>
    /// Records at most once per game through _currentScoreRecorded. Debug Iron Road runs and Vista
    /// games are marked recorded without writing an entry. A missing human player returns without
    /// marking, so a later call can still record.
    /// </summary>
    private void RecordCompletedGameScore(bool endingIronRoadEarly = false)
    {
        if (_currentScoreRecorded)
        {
            return;
        }

        if (_debugIronRoadRun
            && string.Equals(_currentScoreMode, "Iron Road", StringComparison.OrdinalIgnoreCase))
        {
            _currentScoreRecorded = true;
            return;
        }

        if (string.Equals(_currentScoreMode, "Vista", StringComparison.OrdinalIgnoreCase))
        {
            _currentScoreRecorded = true;
            return;
        }

        var human = GetHumanPlayer();
        if (human is null)
        {
            return;
        }

        var ironRoadRun = string.Equals(_currentScoreMode, "Iron Road", StringComparison.OrdinalIgnoreCase);
        // An Iron Road run still in progress (not failed, not complete) is not scored unless the
        // player is ending it early.
        if (ironRoadRun
            && _campaignRun is not null
            && !_campaignRun.IsFailed
            && !_campaignRun.IsComplete
            && !endingIronRoadEarly)
        {
            return;
        }

        var ironRoadStage = ironRoadRun ? GetIronRoadScoreStage() : 0;
        // Skips the entry when no stage has been reached, for example an Iron Road run with no
        // current node and no completed nodes.
        if (ironRoadRun && ironRoadStage <= 0)
        {
            return;
        }

        var score = GameScoreCalculator.Calculate(_simulation.State, human);
        var replayScenario = _currentScoreMode is "Scenario" or "Campaign"
            ? _currentReplayScenario
            : null;
        var won = _simulation.State.WinningPlayerId == human.Id;
        // Iron Road scores come from banked campaign funds. A lost scenario or campaign replay
        // scores 0, and every other game uses the calculated score.
        var completedScore = ironRoadRun
            ? GameScoreCalculator.CalculateIronRoadScore(_campaignRun?.BankedFunds ?? 0m)
            : replayScenario is not null && !won
                ? 0m
                : score.Score;
        // Medal performance is captured only for scenario or campaign replays, and is graded
        // against that scenario's medal thresholds.
        var performance = replayScenario is null
            ? null
            : ScenarioMedals.Capture(
                _simulation.State,
                human,
                score.Score,
                _simulation.State.AdvisorModeEnabled);
        var medalTier = replayScenario is not null && performance is not null
            ? ScenarioMedals.Evaluate(performance, replayScenario.Medals)
            : ScenarioMedalTier.None;
        // Campaign games look up the saved campaign by scenario id, so the entry and replay data
        // can carry its name and id.
        var savedCampaign = string.Equals(_currentScoreMode, "Campaign", StringComparison.OrdinalIgnoreCase)
            ? FindCampaignForScenario(_simulation.State.ScenarioId)
            : null;

        var entry = new GameScoreEntry
        {
            Mode = _currentScoreMode,
            Scenario = ironRoadRun ? "Iron Road" : _simulation.State.ScenarioName,
            CampaignName = savedCampaign?.Name,
            PlayerName = human.Name,
            ProfileName = ActiveProfileName,
            NetWorth = score.RawNetWorth,
            Score = completedScore,
            TotalMultiplier = ironRoadRun ? 1m : score.TotalMultiplier,
            OpponentMultiplier = score.OpponentMultiplier,
            ScenarioMultiplier = score.ScenarioMultiplier,
            ResultMultiplier = score.ResultMultiplier,
            DominanceMultiplier = score.DominanceMultiplier,
            AiOpponentCount = score.AiOpponentCount,
            AiSummary = score.AiSummary,
            FinalYear = _simulation.State.CurrentYear,
            Won = won,
            DailyDate = _currentDailyDate,
            Assisted = _simulation.State.AdvisorModeEnabled,
            IronRoadStage = ironRoadStage,
            Replay = replayScenario is null
                ? null
                : new GameScoreReplayConfiguration
                {
                    Mode = _currentScoreMode,
                    CampaignId = savedCampaign?.Id,
                    CampaignName = savedCampaign?.Name,
                    Scenario = replayScenario
                },
            MedalPerformance = performance
        };

        _scoreHistory.Add(entry);
        // Highlights the new entry and sets the leaderboard filters to it. Iron Road clears the
        // scenario filter, since all its entries share the "Iron Road" name.
        _newlyAchievedLeaderboardEntryKey = LocalLeaderboardEntryKey(entry.Id);
        _preferredScoreModeFilter = entry.Mode;
        _preferredScoreScenarioFilter = ironRoadRun ? null : entry.Scenario;
        // A scenario counts as completed only when it was won in scenario or campaign mode with at
        // least one medal tier. The choice lists are then rebuilt so the completion shows up.
        if (won && _currentScoreMode is "Scenario" or "Campaign"
            && medalTier != ScenarioMedalTier.None)
        {
            _scoreHistory.CompleteScenario(
                ActiveProfileName,
                _simulation.State.ScenarioId,
                _simulation.State.AdvisorModeEnabled);
            LoadScenarioChoices();
            RebuildCampaignScenarioChoices();
        }

        // Marked recorded before saving, so a failed write only logs a warning and doesn't cause a
        // second entry.
        _currentScoreRecorded = true;
        SaveScoreHistory();
        QueueSteamScore(entry);
    }

    /// <summary>
    /// Resubmits the highest stored score that maps to the given board. Lost scenario and campaign
    /// games are skipped, and when nothing matches, the default tuple has a null score and nothing
    /// is queued.
    /// </summary>
    private void QueueBestSteamScoreForBoard(GlobalLeaderboardDefinition board)
    {
        if (!CanUseSteamLeaderboards)
        {
            return;
        }

        var best = _scoreHistory.Scores
            .Where(score => score.Won || score.Mode is not "Scenario" and not "Campaign")
            .Select(score => (score, isMapped: GlobalLeaderboardCatalog.TryGetBoard(score, out var scoreBoard), scoreBoard))
            .Where(item => item.isMapped && string.Equals(item.scoreBoard.Name, board.Name, StringComparison.Ordinal))
            .OrderByDescending(item => item.score.Score)
            .FirstOrDefault();
        if (best.score is not null)
        {
            QueueSteamScore(best.score);
        }
    }

    private void QueueSteamScore(GameScoreEntry score)
    {
        // Applies the same rule as the board lookup: lost scenario and campaign games never go to
        // Steam. Scores with no mapped board are dropped.
        if (!CanUseSteamLeaderboards
            || (!score.Won && score.Mode is "Scenario" or "Campaign"))
        {
            return;
        }

        if (GlobalLeaderboardCatalog.TryGetBoard(score, out var board))
        {
            _steamPlatform.QueueScoreSubmission(board, GlobalLeaderboardCatalog.ToPlatformScore(score.Score));
        }
    }

    /// <summary>
    /// Requires Steam to be available. Demo builds also need a non-zero configured demo app id that
    /// matches the connected app id.
    /// </summary>
    private bool CanUseSteamLeaderboards =>
        _steamPlatform.IsAvailable
        && (!_isDemoMode
            || (_configuredDemoAppId != 0
                && _steamPlatform.ConnectedAppId == _configuredDemoAppId));

    private int GetIronRoadScoreStage()
    {
        if (_campaignRun is null)
        {
            return 0;
        }

        // Uses the current node's stage. Failing that, it takes the highest stage among completed
        // nodes, or 0 when none are completed. For example, completed stages 1, 2 and 3 with no
        // current node give 3.
        return _campaignRun.CurrentNode?.Stage
            ?? _campaignRun.Nodes
                .Where(node => _campaignRun.CompletedNodeIds.Contains(node.Id))
                .Select(node => node.Stage)
                .DefaultIfEmpty(0)
                .Max();
    }

    private void SaveScoreHistory()
    {
        try
        {
            // Only IOException is caught, and it is reported as a warning rather than interrupting
            // the game-over flow.
            _scoreHistory.Save(_scoreHistoryPath);
        }
        catch (IOException ex)
        {
            GD.PushWarning("Could not save score history: " + ex.Message);
        }
    }

    /// <summary>
    /// Settles the current campaign node once, guarded by _campaignNodeOutcomeRecorded. Survival
    /// means the human is the winning player. Net worth is 0 when there is no human, and the amount
    /// banked is kept for display.
    /// </summary>
    private void RecordCampaignNodeOutcome()
    {
        if (_campaignRun is null || _campaignNodeOutcomeRecorded || _campaignRun.CurrentNode is null)
        {
            return;
        }

        var human = GetHumanPlayer();
        var survived = human is not null && _simulation.State.WinningPlayerId == human.Id;
        var netWorth = human is null ? 0m : _simulation.State.CalculatePlayerNetWorth(human);
        _lastCampaignBanked = _campaignRun.CompleteCurrentNode(survived, netWorth);
        _campaignNodeOutcomeRecorded = true;

        // A surviving, unfinished run is checkpointed silently. A lost or finished run has its
        // checkpoint deleted, so it can't be resumed.
        if (survived && !_campaignRun.IsComplete)
        {
            TrySaveIronRoadCheckpoint(showError: false);
        }
        else
        {
            DeleteCampaignCheckpoint();
        }
    }

    /// <summary>
    /// The score is recorded before the checkpoint is removed. The early-ending flag lets an
    /// unfinished run be scored.
    /// </summary>
    private void AbandonIronRoad()
    {
        RecordCompletedGameScore(endingIronRoadEarly: true);
        DeleteCampaignCheckpoint();
        ReturnToStartMenu();
    }

    private void ConfirmAbandonIronRoad()
    {
        if (_campaignRun is null)
        {
            return;
        }

        var dialog = new RailConfirmationDialog
        {
            Title = GameLocalization.Text("MAIN_IRON_ROAD_ABANDON_TITLE"),
            DialogText = GameLocalization.Text("MAIN_IRON_ROAD_ABANDON_CONFIRMATION"),
            OkButtonText = GameLocalization.Text("MAIN_IRON_ROAD_ABANDON"),
            Exclusive = true,
            Transient = true
        };
        AddChild(dialog);
        // The dialog is freed on confirm, cancel and close alike, so no hidden dialog is left in
        // the tree.
        dialog.Confirmed += () =>
        {
            dialog.QueueFree();
            AbandonIronRoad();
        };
        dialog.Canceled += dialog.QueueFree;
        dialog.CloseRequested += dialog.QueueFree;
        dialog.PopupCentered();
    }

    private void SaveAndExitIronRoad()
    {
        // Leaves for the menu only after a successful save; on failure the error dialog shows and
        // the player stays in the game.
        if (TrySaveIronRoadCheckpoint(showError: true))
        {
            ReturnToStartMenu();
        }
    }

    /// <summary>
    /// The showError flag chooses between a visible save/load message and a console warning. The
    /// load button is updated after a successful write so it reflects the new checkpoint.
    /// </summary>
    private bool TrySaveIronRoadCheckpoint(bool showError)
    {
        if (_campaignRun is null)
        {
            return false;
        }

        try
        {
            GameSaveJson.SaveCampaignCheckpoint(
                _campaignRun.CreateCheckpoint(_campaignPlayerName),
                _campaignCheckpointPath);
            UpdateLoadGameButton();
            return true;
        }
        catch (IOException ex)
        {
            if (showError)
            {
                ShowSaveLoadMessage(
                    "Could not save Iron Road",
                    ex.Message);
            }
            else
            {
                GD.PushWarning("Could not save Iron Road checkpoint: " + ex.Message);
            }

            return false;
        }
    }

    private void DeleteCampaignCheckpoint()
    {
        try
        {
            // A missing checkpoint is not an error; the load button is refreshed either way.
            if (File.Exists(_campaignCheckpointPath))
            {
                File.Delete(_campaignCheckpointPath);
            }

            UpdateLoadGameButton();
        }
        catch (IOException ex)
        {
            GD.PushWarning("Could not remove Iron Road checkpoint: " + ex.Message);
        }
    }

    private RichTextLabel CreateLegacyGameOverSummary(bool humanBankrupt)
    {
        var summary = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = true,
            ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(740f, humanBankrupt ? 150f : 220f),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Text = BuildGameOverText()
        };
        GameTheme.ApplyRichText(summary);
        return summary;
    }
}
