/*
 * Loads multiplayer snapshots into the simulation and starts each kind of game from the start
 * screen: the daily challenge, an Iron Road roguelite run, or a chosen scenario. Daily and
 * scenario starts build a world through LoadScenarioWorld or GenerateScenarioWorld and pass it to
 * StartConfiguredGame. The roguelite start instead resets the campaign fields and opens the
 * campaign map overlay. Each path sets _currentScoreMode and _currentDailyDate before play begins.
 * The map overlay is rebuilt from scratch on every ShowCampaignMap call, and RefreshCampaignMap
 * fills its labels and detail column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Core;
using ValteBex.Demo;
using ValteBex.Economy;
using ValteBex.Scenarios;
using ValteBex.Scores;
using ValteBex.World;

namespace ValteBex.UI
{
    public partial class Main : Control
    {
        /// <summary>
        /// Replaces the whole simulation state with a received snapshot, then re-points panels,
        /// queues auction results and refreshes the screen, in that order.
        /// </summary>
        private void ApplyMultiplayerState(GameState state)
        {
            // Lot statuses must be read before LoadGame, because afterwards State holds the
            // snapshot's lots; with no current session the comparison runs against an empty map.
            var previousLotStatuses = _simulation.State.AuctionHouse.CurrentSession?.Lots.ToDictionary(lot => lot.Id, lot => lot.Status)
                                      ?? new Dictionary<Guid, AuctionLotStatus>();
            // The flag is true only while the snapshot loads and players are marked; the finally
            // block clears it even when LoadGame throws.
            _applyingMultiplayerSnapshot = true;
            try
            {
                _simulation.LoadGame(state);
                // Marks the local player as human by a case-insensitive name match; the OR keeps
                // any player already human, so no flag is ever cleared here.
                foreach (var player in _simulation.State.Players)
                    player.IsHuman = player.IsHuman || string.Equals(player.Name, _localMultiplayerPlayerName, StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                _applyingMultiplayerSnapshot = false;
            }
            // Panels keep their own state reference, so they must be rebound to the new state
            // before the refresh draws them.
            RebindStatePanels();
            // Gets the pre-load statuses so it can compare them with the lots that are now loaded.
            QueueNewMultiplayerAuctionResults(previousLotStatuses);
            CheckForLocalPresidencyChanges();
            Refresh();
        }

        /// <summary>
        /// Points the panels that keep a state of their own at the simulation's current state,
        /// after a multiplayer snapshot or a loaded game has replaced it.
        /// </summary>
        private void RebindStatePanels()
        {
            _trainOverviewPanel.Rebind(_simulation.State);
            _companyOverviewPanel.Rebind(_simulation.State);
            _shareTradingPanel.Rebind(_simulation.State);
            _stockMarketPanel.Rebind(_simulation.State);
            _playerOverviewPanel.Rebind(_simulation.State);
            _publicContractsPanel.Rebind(_simulation.State);
            _railwayExchangePanel.Rebind(_simulation.State);
        }

        /// <summary>
        /// Throws if the mode is not allowed or today's challenge was already attempted; otherwise
        /// it starts the game with guided start on and no campaign.
        /// </summary>
        private void StartDailyChallenge()
        {
            EnsureGameModeAllowed(StartGameMode.GameOfTheDay);
            var scenario = _startDailyScenario ?? GetStartDailyScenario();
            // The date key is the scenario id minus its fixed prefix, so an id of
            // "game-of-the-day-X" gives "X"; an id shorter than the prefix throws.
            var dateKey = scenario.Id["game-of-the-day-".Length..];
            if (_scoreHistory.HasDailyAttempt(dateKey))
                throw new InvalidOperationException("Today's Game of the Day has already been attempted.");
            var selectedScenario = WithAdvisorMode(scenario, _startAdvisorModeToggle.ButtonPressed);
            // The world is generated before the attempt is recorded, so a generation failure does
            // not use up the day's attempt, but a failure inside StartConfiguredGame does.
            var world = GenerateScenarioWorld(selectedScenario.Map.Random);
            // The attempt is saved at once rather than at game end, so quitting mid-game still
            // counts as the day's attempt.
            _scoreHistory.MarkDailyAttempt(dateKey);
            SaveScoreHistory();
            _currentScoreMode = "Game of the Day";
            _currentDailyDate = dateKey;
            StartConfiguredGame(world, ActiveProfileName, selectedScenario, false, null, false, true);
        }

        /// <summary>
        /// Caches the daily scenario and rebuilds it only when the date key or the selected city
        /// name style changes.
        /// </summary>
        private GameScenario GetStartDailyScenario()
        {
            var today = DateTime.Today;
            // For example, if the style changes from item id 0 to 1 on the same day, the key
            // differs and a fresh scenario is created.
            var key = $"{DailyChallenge.GetDateKey(today)}:{(int)SelectedCityNameStyle}";
            if (_startDailyScenario is null || !string.Equals(_startDailyScenarioKey, key, StringComparison.Ordinal))
            {
                _startDailyScenario = DailyChallenge.Create(today, SelectedCityNameStyle);
                _startDailyScenarioKey = key;
            }
            return _startDailyScenario;
        }

        private void BeginRogueliteCampaign()
        {
            // Iron Road starts on the campaign map rather than in a game; the game itself starts
            // later from a selected node.
            EnsureGameModeAllowed(StartGameMode.IronRoad);
            if (_startScenarioPaths.Count == 0)
                throw new InvalidOperationException("No scenario JSON files were found in res://Scenarios.");
            // Every scenario file is loaded, and ids ending in "-tutorial" (any case) are left out
            // of the run's pool.
            var scenarios = _startScenarioPaths.Select(GameContent.LoadScenario).Where(scenario => !scenario.Id.EndsWith("-tutorial", StringComparison.OrdinalIgnoreCase)).ToList();
            // Starting a new run discards any saved checkpoint of the previous one.
            DeleteCampaignCheckpoint();
            _debugIronRoadRun = false;
            _campaignPlayerName = ActiveProfileName;
            // The seed comes from the start screen's numeric input, cast to int, which drops any
            // fractional part.
            _campaignRun = new RogueliteCampaignRun((int)_startRandomSeedInput.Value, scenarios, _startAdvisorModeToggle.ButtonPressed);
            _campaignProfile = _campaignRun.Profile;
            // First() throws if the new run offers no available node.
            _selectedCampaignNodeId = _campaignRun.GetAvailableNodes().First().Id;
            // Preview worlds belong to the previous run's nodes, so they are cleared along with
            // the other per-run values.
            _campaignPreviewWorlds.Clear();
            _lastCampaignBanked = 0;
            _campaignNodeOutcomeRecorded = false;
            _currentScoreMode = "Iron Road";
            _currentDailyDate = null;
            _startScreen.Hide();
            ShowCampaignMap();
        }

        /// <summary>
        /// The roguelikeCampaign flag changes only the score mode label and the flag passed to
        /// StartConfiguredGame.
        /// </summary>
        private void StartScenarioFromSetup(bool roguelikeCampaign)
        {
            if (_startScenarioPaths.Count == 0)
                throw new InvalidOperationException("No scenario JSON files were found in res://Scenarios.");
            // Clamping means a selection of -1 (nothing chosen) loads the first scenario, and an
            // index past the end loads the last.
            var scenarioIndex = Math.Clamp(_startScenarioSelect.Selected, 0, _startScenarioPaths.Count - 1);
            var scenarioPath = _startScenarioPaths[scenarioIndex];
            var scenario = ApplySelectedScenarioAiDifficulty(GameContent.LoadScenario(scenarioPath));
            // In the demo, whether a scenario is allowed also depends on whether the start mode is
            // Tutorial.
            if (IsDemoRestricted && !DemoContentPolicy.IsAllowedScenarioForSelection(scenario.Id, _selectedStartGameMode == StartGameMode.Tutorial))
                throw new InvalidOperationException("That scenario is not available in this part of the ValteBex demo.");
            var selectedScenario = WithAdvisorMode(scenario, _startAdvisorModeToggle.ButtonPressed);
            var world = LoadScenarioWorld(selectedScenario);
            var usesManualGeneratedBriefing = string.Equals(scenario.Id, "green-and-pleasant", StringComparison.OrdinalIgnoreCase);
            // Guided start is always on except for the "green-and-pleasant" scenario, where the
            // guided-start toggle decides.
            var guidedStart = !usesManualGeneratedBriefing || _startGuidedStartToggle.ButtonPressed;
            _currentScoreMode = roguelikeCampaign ? "Iron Road" : "Scenario";
            _currentDailyDate = null;
            StartConfiguredGame(world, ActiveProfileName, selectedScenario, roguelikeCampaign, null, false, guidedStart);
        }

        /// <summary>
        /// Builds a scenario's world by its map kind, then applies map modifiers from a campaign
        /// node if one is found.
        /// </summary>
        private World.World LoadScenarioWorld(GameScenario scenario, RogueliteCampaignNode? campaignNode = null)
        {
            // Random maps in sandbox mode with no campaign run skip the selected city name style;
            // every other random map uses it.
            var world = scenario.Map.Kind switch
            {
                ScenarioMapKind.Random when _selectedStartGameMode == StartGameMode.Sandbox && _campaignRun is null => WorldRandomGenerator.Generate(scenario.Map.Random),
                ScenarioMapKind.Random => GenerateScenarioWorld(scenario.Map.Random),
                ScenarioMapKind.Provider => ScenarioWorldProvider.Create(scenario.Map.Provider),
                _ => LoadWorldFromPath(scenario.Map.Path)
            };
            // Map modifiers come from the given campaign node. Without one they apply only when a
            // campaign run has a node for this scenario id, and the first match wins; nodes share
            // their template's id, so a node's own preview and game pass the node itself.
            var node = campaignNode ?? _campaignRun?.Nodes.FirstOrDefault(item => item.Scenario.Id == scenario.Id);
            // Modifiers change the world in place after it is built, so the generators never see
            // them.
            if (node is not null) RogueliteCampaignGenerator.ApplyMapModifiers(world, node);
            return world;
        }

        /// <summary>
        /// Reads the item id, not the list index, of the selected entry and casts it to the enum,
        /// so entries can be in any order.
        /// </summary>
        private CityNameStyle SelectedCityNameStyle => (CityNameStyle)_startCityNameStyleSelect.GetItemId(_startCityNameStyleSelect.Selected);

        private World.World GenerateScenarioWorld(WorldRandomGeneratorOptions options)
        {
            // Writes the style into the options object that is passed in, so the scenario's own
            // random options keep the new style afterwards.
            options.CityNameStyle = SelectedCityNameStyle;
            return WorldRandomGenerator.Generate(options);
        }

        /// <summary>
        /// Returns without effect when no campaign run exists. Otherwise it removes any earlier
        /// overlay, marks the game as not started, and sets the time scale to zero.
        /// </summary>
        private void ShowCampaignMap()
        {
            if (_campaignRun is null) return;
            HideCampaignMap();
            _gameStarted = false;
            _topNavigationBlind.SetGameplayAvailable(false);
            _timeScale = 0;
            // MouseFilter Stop keeps clicks from reaching controls underneath, and the z-index
            // draws the overlay above them.
            _campaignMapOverlay = new Control { Name = "RogueliteCampaignMap", MouseFilter = Control.MouseFilterEnum.Stop, ZIndex = 270 };
            _campaignMapOverlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            AddChild(_campaignMapOverlay);
            var backdrop = new ColorRect { Color = new Color("#070D10") };
            backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            _campaignMapOverlay.AddChild(backdrop);
            var outerFrame = new CampaignOrnamentFrame { FrameColour = new Color("#8D6828"), FrameInset = 5, LargeCorners = true };
            outerFrame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            _campaignMapOverlay.AddChild(outerFrame);
            var root = new MarginContainer();
            root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            root.AddThemeConstantOverride("margin_left", 20);
            root.AddThemeConstantOverride("margin_top", 10);
            root.AddThemeConstantOverride("margin_right", 20);
            root.AddThemeConstantOverride("margin_bottom", 16);
            _campaignMapOverlay.AddChild(root);
            var column = new VBoxContainer();
            column.AddThemeConstantOverride("separation", 10);
            root.AddChild(column);
            var heading = new HBoxContainer();
            heading.AddThemeConstantOverride("separation", 18);
            column.AddChild(heading);
            var title = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            title.AddThemeConstantOverride("separation", 1);
            heading.AddChild(title);
            var titleLabel = new Label { Text = "THE IRON ROAD" };
            GameTheme.ApplyLabel(titleLabel, false, 42);
            GameTheme.ApplyDisplayFont(titleLabel, 42);
            titleLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            title.AddChild(titleLabel);
            // The chapter shown is completed nodes plus one, capped at 10: 3 completed gives 4,
            // and 12 completed still gives 10.
            var runLabel = new Label { Text = $"RAILWAY EXPEDITION  ·  RUN {_campaignRun.Seed}  ·  {CampaignChapterText(Math.Min(10, _campaignRun.CompletedNodeIds.Count + 1))}" };
            GameTheme.ApplyLabel(runLabel, true, 11);
            GameTheme.ApplyBodyFont(runLabel, 11, false);
            runLabel.AddThemeColorOverride("font_color", new Color("#BFB8A8"));
            title.AddChild(runLabel);
            // These stat labels are created empty; RefreshCampaignMap writes their text.
            _campaignProgressLabel = new Label();
            GameTheme.ApplyLabel(_campaignProgressLabel, false, 11);
            GameTheme.ApplyBodyFont(_campaignProgressLabel, 11);
            heading.AddChild(CreateCampaignHudStat(_campaignProgressLabel, new Color("#6E5427"), "⚙"));
            _campaignBankLabel = new Label();
            GameTheme.ApplyLabel(_campaignBankLabel, false, 11);
            GameTheme.ApplyBodyFont(_campaignBankLabel, 11);
            _campaignBankLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            heading.AddChild(CreateCampaignHudStat(_campaignBankLabel, new Color("#7A5B24"), "£"));
            _campaignRerollLabel = new Label();
            GameTheme.ApplyLabel(_campaignRerollLabel, false, 11);
            GameTheme.ApplyBodyFont(_campaignRerollLabel, 11);
            _campaignRerollLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            heading.AddChild(CreateCampaignHudStat(_campaignRerollLabel, new Color("#6E5427"), "⚄"));
            var split = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
            split.AddThemeConstantOverride("separation", 8);
            column.AddChild(split);
            var mapPanel = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
            mapPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#081215"), new Color("#86652B"), 3, 2));
            split.AddChild(mapPanel);
            // Horizontal scrolling is turned off, so the map view scrolls only vertically.
            var scroll = new ScrollContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
            mapPanel.AddChild(scroll);
            _campaignMapView = new CampaignMapView();
            // Clicking a node on the map selects it for preview and rebuilds the map and detail
            // panel.
            _campaignMapView.NodeSelected += SelectCampaignNodeForPreview;
            scroll.AddChild(_campaignMapView);
            // The frame is added after the scroll container, so it is drawn over the map's edges.
            mapPanel.AddChild(new CampaignOrnamentFrame { FrameColour = new Color("#927035"), FrameInset = 5 });
            // The detail column keeps at least 490 pixels of width, and the map panel takes the
            // rest of the row.
            var detailPanel = new PanelContainer { CustomMinimumSize = new Vector2(490, 0), SizeFlagsVertical = Control.SizeFlags.ExpandFill };
            detailPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#0A171C"), new Color("#86652B"), 3, 2));
            split.AddChild(detailPanel);
            var detailScroll = new ScrollContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
            detailPanel.AddChild(detailScroll);
            var detailMargin = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            detailMargin.AddThemeConstantOverride("margin_left", 22);
            detailMargin.AddThemeConstantOverride("margin_top", 11);
            detailMargin.AddThemeConstantOverride("margin_right", 22);
            detailMargin.AddThemeConstantOverride("margin_bottom", 11);
            detailScroll.AddChild(detailMargin);
            _campaignNodeDetail = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
            _campaignNodeDetail.AddThemeConstantOverride("separation", 5);
            detailMargin.AddChild(_campaignNodeDetail);
            detailPanel.AddChild(new CampaignOrnamentFrame { FrameColour = new Color("#927035"), FrameInset = 5 });
            // Fills the labels, map and detail column for the currently selected node.
            RefreshCampaignMap();
        }

        /// <summary>
        /// Stores the id as given, without checking that the node is available, and redraws so the
        /// detail panel shows it.
        /// </summary>
        private void SelectCampaignNodeForPreview(string nodeId)
        {
            _selectedCampaignNodeId = nodeId;
            RefreshCampaignMap();
        }
    }
}
