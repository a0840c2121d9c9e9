/*
 * Runs the start screen's preview and launch flow: it shows the selected scenario's top Steam
 * leaderboard score and briefing art, draws a map preview for the chosen start mode, fills the
 * sample map list, builds scenario and medal labels, and starts games. UpdateStartMapPreview
 * builds a string key for each mode and skips the work when it equals _startMapPreviewKey; a
 * failure clears the key so the next call tries again. StartGameFromSetup checks the mode and
 * profile and passes most modes to their own starters. Only sandbox builds a world here, with
 * random generation on a worker thread while an overlay shows progress. _startWorldBuildInProgress
 * blocks a second start, and the finally block frees the overlay and re-enables the button.
 */
using Godot;
using ValteBex.Campaign;
using ValteBex.Core;
using ValteBex.Demo;
using ValteBex.Localization;
using ValteBex.Scenarios;
using ValteBex.Scores;
using ValteBex.Steamworks;
using ValteBex.World;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ValteBex.UI;

public partial class Main : Control
{
    /// <summary>
    /// Shows the top entry only when the platform's current leaderboard is the selected scenario's
    /// board and its load has finished; otherwise it shows a loading or unavailable message.
    /// </summary>
    private void RefreshStartScenarioGlobalHighScore()
    {
        // Does nothing when the label is missing, has been freed by Godot, or the selected
        // scenario has no leaderboard name.
        if (_startGlobalHighScoreValue is null
            || !GodotObject.IsInstanceValid(_startGlobalHighScoreValue)
            || string.IsNullOrWhiteSpace(_startScenarioLeaderboardName))
        {
            return;
        }

        if (!CanUseSteamLeaderboards)
        {
            _startGlobalHighScoreValue.Text = GameLocalization.Text("STEAM_GLOBAL_UNAVAILABLE");
            return;
        }

        var state = _steamPlatform.GetLeaderboardLoadState(_startScenarioLeaderboardName);
        var isCurrentLeaderboard = string.Equals(
            _steamPlatform.CurrentLeaderboardName,
            _startScenarioLeaderboardName,
            StringComparison.Ordinal);
        // Entries belong to the platform's current board, so while another board is current they
        // would be the wrong scores; None through Downloading mean the download has not finished,
        // so loading text is shown in both cases.
        if (!isCurrentLeaderboard
            || state is SteamLeaderboardLoadState.None or SteamLeaderboardLoadState.Queued
                or SteamLeaderboardLoadState.Finding or SteamLeaderboardLoadState.Downloading)
        {
            _startGlobalHighScoreValue.Text = GameLocalization.Text("STEAM_GLOBAL_LOADING");
            return;
        }

        if (state is SteamLeaderboardLoadState.Missing or SteamLeaderboardLoadState.Failed)
        {
            _startGlobalHighScoreValue.Text = GameLocalization.Text("STEAM_GLOBAL_UNAVAILABLE");
            return;
        }

        // The lowest GlobalRank counts as best, so ranks 3, 1 and 7 give the rank-1 entry; an
        // empty list yields null and the no-entries text. N0 adds group separators to the score.
        var entry = _steamPlatform.Entries
            .OrderBy(entry => entry.GlobalRank)
            .FirstOrDefault();
        _startGlobalHighScoreValue.Text = entry is null
            ? GameLocalization.Text("STEAM_GLOBAL_NO_ENTRIES")
            : $"{entry.PlayerName}  ·  {entry.Score:N0}";
    }

    /// <summary>
    /// Uses the profile name when set, and falls back to the player name when it is null or
    /// whitespace.
    /// </summary>
    private static string ScoreDisplayName(GameScoreEntry score) => string.IsNullOrWhiteSpace(score.ProfileName)
        ? score.PlayerName
        : score.ProfileName;

    private void UpdateStartScenarioArtwork(GameScenario scenario)
    {
        if (_startScenarioArtworkFrame is null || _startScenarioArtwork is null)
        {
            return;
        }

        // A null scenario or missing path becomes an empty string, which hides the frame and
        // clears the texture.
        var imagePath = scenario?.BriefingImagePath?.Trim() ?? "";
        var hasArtwork = !string.IsNullOrWhiteSpace(imagePath)
            && ResourceLoader.Exists(imagePath);
        _startScenarioArtworkFrame.Visible = hasArtwork;
        _startScenarioArtwork.Texture = hasArtwork
            ? GD.Load<Texture2D>(imagePath)
            : null;
    }

    /// <summary>
    /// Rebuilds the preview only when the key for the current selection differs from the last shown
    /// one. A thrown exception, including the deliberate ones for locked or missing maps, is shown
    /// in the status label.
    /// </summary>
    private void UpdateStartMapPreview()
    {
        if (_startMapPreview is null || _startMapPreviewStatus is null)
        {
            return;
        }

        try
        {
            World.World preview;
            GameScenario previewScenario = null;
            string key;
            var aiStartYear = 1820;
            if (_selectedStartGameMode == StartGameMode.Sandbox)
            {
                aiStartYear = _sandboxAdvancedConfiguration.StartingYear;
                if (_startSandboxSourceSelect.Selected == 0)
                {
                    var seed = (int)_startRandomSeedInput.Value;
                    var options = CreateSandboxWorldOptions();
                    // The key holds every input that changes the random world, so changing any of
                    // them regenerates it. For example, seed 42, style 1, revision 3 and year 1830
                    // give "sandbox:random:42:1:3:1830".
                    key =
                        $"sandbox:random:{seed}:{(int)SelectedCityNameStyle}:{_sandboxMapSettingsRevision}:{aiStartYear}";
                    // The same key means this exact preview is already on screen, so generation is
                    // skipped.
                    if (string.Equals(key, _startMapPreviewKey, StringComparison.Ordinal))
                    {
                        return;
                    }

                    preview = WorldRandomGenerator.Generate(options);
                    previewScenario = CreateSandboxScenario(new ScenarioMapDefinition
                    {
                        Kind = ScenarioMapKind.Random,
                        Random = options
                    });
                }
                else
                {
                    var mapPath = GetSandboxLoadedMapPath();
                    key = $"sandbox:map:{mapPath}:{aiStartYear}";
                    if (string.Equals(key, _startMapPreviewKey, StringComparison.Ordinal))
                    {
                        return;
                    }

                    preview = LoadWorldFromPath(mapPath);
                    previewScenario = CreateSandboxScenario(new ScenarioMapDefinition
                    {
                        Kind = ScenarioMapKind.Load,
                        Path = mapPath
                    });
                }
            }
            else if (_selectedStartGameMode is StartGameMode.Campaign or StartGameMode.Scenario or StartGameMode.Tutorial or StartGameMode.IronRoad)
            {
                // Locked campaign missions throw, so the catch shows the message instead of
                // revealing the map.
                if (_selectedStartGameMode == StartGameMode.Campaign && !_selectedCampaignScenarioUnlocked)
                {
                    throw new InvalidOperationException(
                        "This mission is locked. Complete the previous campaign mission to reveal its map.");
                }

                // Campaign uses its own selected path. Other modes index the scenario list with a
                // clamp, so a selection of -1 reads the first path and a too-large index reads the
                // last.
                var selectedPath = _selectedStartGameMode == StartGameMode.Campaign
                    ? _selectedCampaignScenarioPath
                    : _startScenarioPaths.Count == 0
                        ? null
                        : _startScenarioPaths[Math.Clamp(_startScenarioSelect.Selected, 0, _startScenarioPaths.Count - 1)];
                if (string.IsNullOrWhiteSpace(selectedPath))
                {
                    throw new InvalidOperationException("No unlocked map is available to preview.");
                }

                // The key is only the path, so selecting the same scenario again keeps the preview
                // already shown.
                key = "scenario:" + selectedPath;
                if (string.Equals(key, _startMapPreviewKey, StringComparison.Ordinal))
                {
                    return;
                }

                var scenario = GameContent.LoadScenario(selectedPath);
                previewScenario = scenario;
                aiStartYear = scenario.Rules.StartingYear;
                preview = CreateStartPreviewWorld(scenario);
            }
            else if (_selectedStartGameMode == StartGameMode.GameOfTheDay)
            {
                // The daily scenario and its starting year are read before the cache check, and
                // the key comes from _startDailyScenarioKey.
                var scenario = GetStartDailyScenario();
                previewScenario = scenario;
                aiStartYear = scenario.Rules.StartingYear;
                key = "daily:" + _startDailyScenarioKey;
                if (string.Equals(key, _startMapPreviewKey, StringComparison.Ordinal))
                {
                    return;
                }

                preview = CreateStartPreviewWorld(scenario);
            }
            else
            {
                // Modes without a preview clear the key, so returning to a previewable mode always
                // redraws.
                _startMapPreviewKey = null;
                return;
            }

            // Both preview controls get the same prepared world; the sandbox preview is optional.
            // The key is stored last, so it is set only after every step has succeeded.
            preview = Simulation.PrepareWorldForPreview(preview, previewScenario);
            _startMapPreview.SetWorld(preview, aiStartYear);
            _startMapPreviewStatus.Visible = false;
            if (_startSandboxMapPreview is not null)
            {
                _startSandboxMapPreview.SetWorld(preview, aiStartYear);
                _startSandboxMapPreviewStatus.Visible = false;
                UpdateSandboxPreviewStats(preview);
            }
            _startMapPreviewKey = key;
        }
        catch (Exception error)
        {
            // Clearing the key on failure makes the next call retry instead of skipping it as
            // cached.
            _startMapPreviewKey = null;
            _startMapPreviewStatus.Text = "Preview unavailable\n" + error.Message;
            _startMapPreviewStatus.Visible = true;
            if (_startSandboxMapPreviewStatus is not null)
            {
                // The sandbox status mirrors the main status text when that control exists.
                _startSandboxMapPreviewStatus.Text = _startMapPreviewStatus.Text;
                _startSandboxMapPreviewStatus.Visible = true;
            }
        }
    }

    /// <summary>
    /// Random maps are generated, Provider maps come from the provider, and any other kind is
    /// loaded from Path; the result is then masked by the scenario's regional layout.
    /// </summary>
    private World.World CreateStartPreviewWorld(GameScenario scenario)
    {
        var preview = scenario.Map.Kind switch
        {
            ScenarioMapKind.Random => WorldRandomGenerator.Generate(scenario.Map.Random),
            ScenarioMapKind.Provider => ScenarioWorldProvider.Create(scenario.Map.Provider),
            _ => LoadWorldFromPath(scenario.Map.Path)
        };
        ScenarioRegionalMapService.MaskPreview(preview, scenario.Map.RegionalLayout);
        return preview;
    }

    /// <summary>
    /// Handles a region reveal during play: it can pause, move the camera to the revealed regions,
    /// and then always shows the notice.
    /// </summary>
    private void OnScenarioRegionsRevealed(ScenarioRegionRevealNotice notice)
    {
        if (notice.PauseOnReveal)
        {
            SetTimeScale(0);
        }

        if (notice.FocusRevealedRegions)
        {
            // Region ids are matched ignoring case, and ids with no matching region are dropped.
            var revealed = _simulation.State.ScenarioRegionalMap.Regions
                .Where(region => notice.RegionIds.Contains(region.Id, StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (revealed.Count > 0)
            {
                // A region's centre hex is its index times the region size plus (size - 1) / 2,
                // and the camera targets the mean centre. With width 10 and columns 1 and 2, the
                // centres are 14.5 and 24.5, the mean is 19.5, and Math.Round gives 20.
                var column = (int)Math.Round(revealed.Average(region =>
                    region.Column * _simulation.State.ScenarioRegionalMap.RegionWidth
                    + (_simulation.State.ScenarioRegionalMap.RegionWidth - 1) / 2d));
                var row = (int)Math.Round(revealed.Average(region =>
                    region.Row * _simulation.State.ScenarioRegionalMap.RegionHeight
                    + (_simulation.State.ScenarioRegionalMap.RegionHeight - 1) / 2d));
                // The close size equals the overview size (52), so the camera travels to the
                // revealed regions without zooming in on them.
                _worldView3D.FocusHexWithOverviewTransition(new HexCoordinate(column, row), 52f);
            }
        }

        // The message is shown whether or not the camera moved.
        ShowSaveLoadMessage(notice.Title, notice.Message, true);
    }

    /// <summary>
    /// Both lists are cleared and filled together, so item i in the selector matches path i. Sample
    /// maps are sorted by label.
    /// </summary>
    private void LoadMapChoices()
    {
        _startMapSelect.Clear();
        _startMapPaths.Clear();
        if (DirAccess.DirExistsAbsolute("res://Maps"))
        {
            var sampleChoices = GameContent.GetJsonPaths("res://Maps")
                .Select(path => (Path: path, Label: GameContent.ToDisplayName(path) + " (sample)"))
                .OrderBy(choice => choice.Label)
                .ToList();
            foreach (var choice in sampleChoices)
            {
                _startMapPaths.Add(choice.Path);
                _startMapSelect.AddItem(choice.Label);
            }
        }

        if (_startMapPaths.Count == 0)
        {
            // The placeholder item has no matching path, so _startMapPaths stays empty and
            // GetSelectedMapPath throws.
            _startMapSelect.AddItem("No maps found");
        }

        _startMapSelect.Select(0);
        RefreshSandboxMapChoices();
    }

    private string GetSelectedMapPath()
    {
        if (_startMapPaths.Count == 0)
        {
            throw new InvalidOperationException("No saved maps were found in res://Maps.");
        }

        // The clamp turns a selection of -1 or a stale index into a valid index.
        var selected = Math.Clamp(_startMapSelect.Selected, 0, _startMapPaths.Count - 1);
        return _startMapPaths[selected];
    }

    /// <summary>
    /// Builds a list label from difficulty stars, the localized name (or the file name when the
    /// name is blank) and an assisted marker. Passing loadedScenario avoids loading the file again.
    /// </summary>
    private string GetScenarioChoiceText(string path, GameScenario loadedScenario = null)
    {
        try
        {
            var scenario = loadedScenario ?? GameContent.LoadScenario(path);
            var name = string.IsNullOrWhiteSpace(scenario.Name)
                ? Path.GetFileNameWithoutExtension(path)
                : GameLocalization.DomainText(scenario.Name);
            var completion = _scoreHistory.GetScenarioCompletion(ActiveProfileName, scenario.Id);
            // Only an assisted completion adds a suffix; unassisted and any other status add
            // nothing.
            var status = completion switch
            {
                ScenarioCompletionStatus.Assisted => "  " + GameLocalization.Text("SCENARIO_ASSISTED"),
                ScenarioCompletionStatus.Unassisted => "",
                _ => ""
            };
            return FormatScenarioStars(scenario.DifficultyRating) + "  " + name + status;
        }
        catch
        {
            // Any failure while loading the scenario or reading its completion falls back to the
            // bare file name.
            return Path.GetFileNameWithoutExtension(path);
        }
    }

    private static string FormatScenarioStars(int difficultyRating)
    {
        // Ratings are kept within 1 to 5, so 3 gives ★★★☆☆, 0 gives ★☆☆☆☆ and 9 gives ★★★★★.
        var clampedRating = Math.Clamp(difficultyRating, 1, 5);
        return new string('★', clampedRating) + new string('☆', 5 - clampedRating);
    }

    private static string FormatMedal(ScenarioMedalTier medal) => medal switch
    {
        ScenarioMedalTier.Gold => "Gold medal",
        ScenarioMedalTier.Silver => "Silver medal",
        ScenarioMedalTier.Bronze => "Bronze medal",
        _ => "No medal"
    };

    /// <summary>
    /// The score is always listed first, and each other requirement is added only when it has a
    /// value. With score 5000 and year 1850 the result is "score 5,000, by 1850". Currency and
    /// number formats follow the current culture.
    /// </summary>
    private static string FormatMedalRequirements(ScenarioMedalRequirements value)
    {
        var parts = new List<string> { $"score {value.MinimumScore:N0}" };
        if (value.MinimumNetWorth is { } minimumNetWorth)
        {
            parts.Add($"net worth {minimumNetWorth:C0}");
        }

        if (value.MaximumCompletionYear is { } maximumYear)
        {
            parts.Add($"by {maximumYear}");
        }

        if (value.MinimumTotalCargoDelivered is { } minimumTotalCargo)
        {
            parts.Add($"{minimumTotalCargo:N0} total cargo");
        }

        // Adds one part per cargo type, in the dictionary's enumeration order.
        parts.AddRange(value.MinimumCargoDelivered.Select(pair => $"{pair.Value:N0} {pair.Key}"));
        if (value.MinimumCompanySharePrice is { } minimumSharePrice)
        {
            parts.Add($"share price {minimumSharePrice:C0}");
        }

        if (value.MinimumCompanyLifetimeRevenue is { } minimumRevenue)
        {
            parts.Add($"company revenue {minimumRevenue:C0}");
        }

        if (value.MinimumCitiesServed is { } minimumCities)
        {
            parts.Add($"{minimumCities} cities served");
        }

        if (value.MinimumCompaniesPresided is { } minimumCompanies)
        {
            parts.Add($"{minimumCompanies} presidencies");
        }

        if (value.MinimumContractsCompleted is { } minimumContracts)
        {
            // Exactly one contract uses the singular word; any other count uses ContractsDrawerKey
            // as the plural.
            parts.Add($"{minimumContracts} completed {(minimumContracts == 1 ? "contract" : ContractsDrawerKey)}");
        }

        if (value.MaximumOutstandingDebt is { } maximumDebt)
        {
            // A maximum debt of exactly zero is worded as debt-free.
            parts.Add(maximumDebt == 0m ? "debt-free" : $"debt at most {maximumDebt:C0}");
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// No medal has no icon, so callers receive null.
    /// </summary>
    private static Texture2D GetMedalIcon(ScenarioMedalTier medal) => medal switch
    {
        ScenarioMedalTier.Gold => MedalGold,
        ScenarioMedalTier.Silver => MedalSilver,
        ScenarioMedalTier.Bronze => MedalBronze,
        _ => null
    };

    /// <summary>
    /// Throws only in the restricted demo, and only when the policy rejects the mode's enum name.
    /// </summary>
    private void EnsureGameModeAllowed(StartGameMode mode)
    {
        if (IsDemoRestricted && !DemoContentPolicy.IsAllowedGameMode(mode.ToString()))
        {
            throw new InvalidOperationException("This game mode is not included in the ValteBex demo.");
        }
    }

/// <summary>
/// Because this is async void, every exception is caught inside and shown in the status label. The
/// in-progress flag ignores repeated presses while a sandbox world is being built.
/// </summary>
private async void StartGameFromSetup()
    {
        if (_startWorldBuildInProgress)
        {
            return;
        }

        _startStatusLabel.Text = "";
        Control buildingOverlay = null;
        try
        {
            EnsureGameModeAllowed(_selectedStartGameMode);
            // Vista is checked before the profile check because StartVistaMode runs under
            // "Visitor" when the profile is a placeholder.
            if (_selectedStartGameMode == StartGameMode.Vista)
            {
                StartVistaMode();
                return;
            }

            // Every other mode needs a renamed profile, so the rename dialog opens instead.
            if (IsPlaceholderProfile)
            {
                _startStatusLabel.Text = "Rename the Player profile before starting a game.";
                OpenRenameProfileDialog();
                return;
            }

            if (_selectedStartGameMode == StartGameMode.Multiplayer)
            {
                _multiplayerSetupPanel.Open(ActiveProfileName, _steamPlatform.IsSteamMultiplayerAvailable);
                return;
            }

            if (_selectedStartGameMode == StartGameMode.GameOfTheDay)
            {
                StartDailyChallenge();
                return;
            }

            if (_selectedStartGameMode == StartGameMode.IronRoad)
            {
                BeginRogueliteCampaign();
                return;
            }

            // Tutorials and scenarios start from the scenario list; campaign missions start
            // through their own branch below.
            if (_selectedStartGameMode is StartGameMode.Scenario or StartGameMode.Tutorial)
            {
                StartScenarioFromSetup(roguelikeCampaign: false);
                return;
            }

            if (_selectedStartGameMode == StartGameMode.Campaign)
            {
                StartCampaignScenarioFromSetup();
                return;
            }

            // The flag and the disabled button are set only on the sandbox path, which is the only
            // path where the finally block resets them.
            _startWorldBuildInProgress = true;
            _startButton.Disabled = true;

            buildingOverlay = ShowWorldBuildingOverlay();
            // Waiting for a process frame and then a finished draw means the overlay has been
            // rendered before the heavy work starts.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);

            World.World world;
            ScenarioMapDefinition map;
            if (_startSandboxSourceSelect.Selected == 0)
            {
                var options = CreateSandboxWorldOptions();
                var generationProgress = 0;
                // Generation runs on the thread pool. Its progress callback writes with
                // Interlocked.Exchange, and the main thread reads with Volatile.Read once per
                // frame to update the bar without a lock.
                var generationTask = Task.Run(() => WorldRandomGenerator.Generate(
                    options,
                    progress => Interlocked.Exchange(ref generationProgress, progress)));
                while (!generationTask.IsCompleted)
                {
                    SetWorldBuildingProgress(buildingOverlay, Volatile.Read(in generationProgress));
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }

                // Awaiting the finished task rethrows any generation error into the catch.
                world = await generationTask;
                map = new ScenarioMapDefinition
                {
                    Kind = ScenarioMapKind.Random,
                    Random = options
                };
            }
            else
            {
                var mapPath = GetSandboxLoadedMapPath();
                // Loading a map from a file runs on the main thread, so the bar stays at its
                // starting value until it finishes.
                world = LoadWorldFromPath(mapPath);
                map = new ScenarioMapDefinition
                {
                    Kind = ScenarioMapKind.Load,
                    Path = mapPath
                };
            }

            // The bar is set to full and held for one frame before the game starts.
            SetWorldBuildingProgress(buildingOverlay, 100);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            StartConfiguredGame(
                world,
                ActiveProfileName,
                CreateSandboxScenario(map));
        }
        catch (Exception error)
        {
            _startStatusLabel.Text = "Could not start game: " + error.Message;
        }
        finally
        {
            // The overlay is removed even after an error. IsInstanceValid skips a node that has
            // already been freed.
            if (buildingOverlay is not null && GodotObject.IsInstanceValid(buildingOverlay))
            {
                buildingOverlay.Hide();
                buildingOverlay.QueueFree();
            }

            if (_startWorldBuildInProgress)
            {
                _startWorldBuildInProgress = false;
                _startButton.Disabled = false;
            }
        }
    }

    private Control ShowWorldBuildingOverlay()
    {
        // Any existing overlay with this name is queued for removal first.
        GetNodeOrNull<Control>("WorldBuildingOverlay")?.QueueFree();

        // MouseFilter Stop and ZIndex 500 make the overlay draw above the start screen and stop
        // clicks from reaching it.
        var overlay = new Control
        {
            Name = "WorldBuildingOverlay",
            MouseFilter = MouseFilterEnum.Stop,
            ZIndex = 500
        };
        overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(overlay);

        var scrim = new ColorRect
        {
            Color = new Color(0f, 0f, 0f, 0.68f),
            MouseFilter = MouseFilterEnum.Stop
        };
        scrim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        overlay.AddChild(scrim);

        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        overlay.AddChild(center);

        var panel = new PanelContainer { CustomMinimumSize = new Vector2(470f, 176f) };
        var panelStyle = GameTheme.Panel(new Color("#0D1418"), new Color("#80652D"), 8, 2);
        panelStyle.ShadowColor = new Color(0f, 0f, 0f, 0.72f);
        panelStyle.ShadowSize = 18;
        panelStyle.ShadowOffset = new Vector2(0f, 6f);
        panel.AddThemeStyleboxOverride("panel", panelStyle);
        center.AddChild(panel);

        var padding = new MarginContainer();
        padding.AddThemeConstantOverride("margin_left", 26);
        padding.AddThemeConstantOverride("margin_top", 22);
        padding.AddThemeConstantOverride("margin_right", 26);
        padding.AddThemeConstantOverride("margin_bottom", 22);
        panel.AddChild(padding);

        var content = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        content.AddThemeConstantOverride("separation", 12);
        padding.AddChild(content);

        var title = new Label
        {
            Text = GameLocalization.Text("MAIN_BUILDING_WORLD"),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        GameTheme.ApplyBodyFont(title, 24, semibold: true);
        title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        content.AddChild(title);

        var description = new Label
        {
            Text = GameLocalization.Text("MAIN_BUILDING_WORLD_DESCRIPTION"),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        GameTheme.ApplyLabel(description, muted: true, fontSize: 13);
        content.AddChild(description);

        // The name lets SetWorldBuildingProgress find the bar, which starts at 3 so it is not
        // empty.
        content.AddChild(new ProgressBar
        {
            Name = "WorldGenerationProgress",
            MinValue = 0,
            MaxValue = 100,
            Value = 3,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(0f, 8f)
        });

        return overlay;
    }

    private static void SetWorldBuildingProgress(Control overlay, int progress)
    {
        // owned is false because nodes created in code have no owner, and an owned search would
        // skip them. Progress is clamped to 0 to 100.
        if (overlay.FindChild("WorldGenerationProgress", recursive: true, owned: false) is ProgressBar progressBar)
        {
            progressBar.Value = Math.Clamp(progress, 0, 100);
        }
    }

    /// <summary>
    /// Sets the Vista score mode and clears the daily date. Populate fills _simulation.State after
    /// StartConfiguredGame has run, and AI players are then turned off.
    /// </summary>
    private void StartVistaMode()
    {
        EnsureGameModeAllowed(StartGameMode.Vista);
        _currentScoreMode = "Vista";
        _currentDailyDate = null;

        var scenario = VistaModeBuilder.CreateScenario();
        var world = VistaModeBuilder.CreateWorld();
        var profileName = IsPlaceholderProfile ? "Visitor" : ActiveProfileName;
        StartConfiguredGame(world, profileName, scenario);
        VistaModeBuilder.Populate(_simulation.State);
        _simulation.EnableAiPlayers = false;

        AddGameMessage(GameLocalization.Text("VISTA_PREPARED"));
        AddGameMessage(GameLocalization.Text("VISTA_INSTRUCTIONS"));
        Refresh();
    }
}
