/*
 * Starts a configured game session and builds the HUD pieces around it: the top navigation blind
 * with its time controls, the right-hand company column and a centred toast. StartConfiguredGame
 * clears score, warning, dialog and selection state, calls ResetTransientGameUiState, and hands
 * the world to the simulation. It then applies portrait, autosave, territory and spectator
 * settings, announces the players and opens the scenario briefing. The build methods replace or
 * hide scene nodes and keep references in fields for later refreshes. RefreshPauseIndicator and
 * UpdateTopNavigationAvailability re-derive pause and navigation visibility from shared state such
 * as _gameStarted.
 */
using Godot;
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Map;
using ValteBex.News;
using ValteBex.Scores;
using ValteBex.Scenarios;
using ValteBex.World;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteBex.UI;

public partial class Main
{
    /// <summary>
    /// Maps a modifier kind to a short English display label. Any kind without an arm falls back to
    /// its enum member name through ToString.
    /// </summary>
    private static string FormatModifierKind(LegacyModifierKind kind) => kind switch
    {
        LegacyModifierKind.PassengerRevenue => "Passenger revenue",
        LegacyModifierKind.CargoRevenue => "All freight revenue",
        LegacyModifierKind.GoodsRevenue => "Goods revenue",
        LegacyModifierKind.CoalRevenue => "Coal revenue",
        LegacyModifierKind.OilRevenue => "Oil revenue",
        LegacyModifierKind.SteelRevenue => "Steel revenue",
        LegacyModifierKind.TrainSpeed => "Train speed",
        LegacyModifierKind.TrainMaintenance => "Train maintenance",
        LegacyModifierKind.AdministrationCost => "Admin cost",
        LegacyModifierKind.WarehouseMaintenance => "Warehouse maintenance",
        LegacyModifierKind.WarehouseCapacity => "Warehouse capacity",
        LegacyModifierKind.TrackBuildCost => "Track cost",
        LegacyModifierKind.ContractReward => "Contract rewards",
        LegacyModifierKind.TrackBuildSpeed => "Track construction speed",
        LegacyModifierKind.CrossingBuildCost => "Bridge and tunnel cost",
        LegacyModifierKind.LoadingSpeed => "Loading speed",
        LegacyModifierKind.FreightCapacity => "Freight capacity",
        LegacyModifierKind.PassengerCapacity => "Passenger capacity",
        LegacyModifierKind.HeadquartersPassengerDemand => "HQ passenger demand",
        LegacyModifierKind.OperationsUpgradeCost => "Operations upgrade cost",
        LegacyModifierKind.TrainPurchaseCost => "Train purchase cost",
        LegacyModifierKind.DividendPriceImpact => "Earnings valuation prestige",
        LegacyModifierKind.OperatingCost => "Operating costs",
        _ => kind.ToString()
    };

    /// <summary>
    /// The order matters here. UI and score state is cleared before _simulation.StartNewGame, and
    /// everything that reads _simulation.State (portraits, auction flag, territory, spectator
    /// flags, messages) runs after it. Spectator handling comes after StartNewGame, so it converts
    /// the humans the simulation created rather than changing how the game is set up.
    /// </summary>
    private void StartConfiguredGame(
        World.World world,
        string playerName,
        GameScenario? scenario = null,
        bool roguelikeCampaign = false,
        LegacyCompanyProfile? campaignProfile = null,
        bool spectatorMode = false,
        bool scenarioScriptEnabled = true)
    {
        EnsureOpeningCompanyAuctionPanel();
        // Navigation stays unavailable while the start sequence runs;
        // UpdateTopNavigationAvailability is what turns it back on, once _gameStarted is true and
        // no overlay or briefing is open.
        _topNavigationBlind.SetGameplayAvailable(false);
        // The local multiplayer name survives only when the score mode is already Multiplayer
        // (case-insensitive); any other mode drops it.
        if (!string.Equals(_currentScoreMode, "Multiplayer", StringComparison.OrdinalIgnoreCase))
        {
            _localMultiplayerPlayerName = null;
        }
        // Multiplayer speed negotiation restarts from a request of 1 with no summary and no
        // conflict.
        _multiplayerSpeedSummary = "";
        _multiplayerSpeedConflict = false;
        _localMultiplayerSpeedRequest = 1;
        // Sandbox overrides the score mode only outside a roguelike campaign. Because this runs
        // before the replay check below, a Sandbox game's replayability is decided by the
        // "Sandbox" mode string.
        if (_selectedStartGameMode == StartGameMode.Sandbox && !roguelikeCampaign)
        {
            _currentScoreMode = "Sandbox";
            _currentDailyDate = null;
        }
        _currentScoreRecorded = false;
        _acknowledgedCargoWarningTrainIds.Clear();
        _suppressedCargoWarningTrainIds.Clear();
        _cargoWarningDialog = null;
        _newlyAchievedLeaderboardEntryKey = null;
        // The scenario is kept for replay only when the current score mode is replayable;
        // otherwise replay has nothing to restart from.
        _currentReplayScenario = IsReplayableScoreMode(_currentScoreMode) ? scenario : null;
        _gameStarted = true;
        _messageLog.Clear();
        HideGameOverOverlay();
        _gameOverShown = false;
        _leftDrawerHost.Close(animate: false);
        ResetTransientGameUiState();
        // Games begin paused at scale 0. The last non-paused scale is 1, so the first resume runs
        // at normal speed.
        _timeScale = 0;
        _lastNonPausedTimeScale = 1;
        ClearCompanyCards();
        // In a campaign a supplied profile is used, or a fresh starting profile is created when
        // none is given; outside a campaign the field is null. It is set before StartNewGame
        // because it is passed into it.
        _campaignProfile = roguelikeCampaign
            ? campaignProfile ?? CreateStartingCampaignProfile()
            : null;
        // AI is always switched on here; only spectator mode below switches it off again.
        _simulation.EnableAiPlayers = true;
        _simulation.StartNewGame(world, playerName, scenario, roguelikeCampaign, _campaignProfile, scenarioScriptEnabled);
        Player? humanPlayer = _simulation.State.Players.FirstOrDefault(player => player.IsHuman);
        if (humanPlayer is not null)
        {
            // The saved profile is matched by player name, ignoring case. When none matches,
            // NormalizePlayerChoice receives null and picks the portrait from that.
            PlayerProfileProgress? profile = _scoreHistory.Profiles.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, playerName, StringComparison.OrdinalIgnoreCase));
            humanPlayer.PortraitId = PlayerPortraitCatalog.NormalizePlayerChoice(profile?.PortraitId);
        }
        // ResetTransientGameUiState parked _nextAutosaveMonthIndex at int.MaxValue, so no autosave
        // can trigger until this call schedules one.
        ScheduleNextAutosave();
        // The baseline is taken after the reset cleared _knownPresidentByCompanyId and
        // _presidencyBaselineEstablished, so it reflects only the new game's companies.
        EstablishPresidencyBaseline();
        if (_tutorialWindow is not null)
        {
            _tutorialWindow.Position = new Vector2I(400, 52);
        }
        // Records whether the opening company auction was active at the moment of starting.
        _openingCompanyAuctionWasActive = _simulation.State.OpeningCompanyAuction.IsActive;
        // Territory expansion is created only for randomly generated maps, and only when the rules
        // enable it or the session is multiplayer. It is seeded with the map's own seed and
        // city-name style.
        if (scenario?.Map?.Kind == ScenarioMapKind.Random &&
            (scenario.Rules.EnableTerritoryExpansion || string.Equals(_currentScoreMode, "Multiplayer", StringComparison.OrdinalIgnoreCase)))
        {
            _simulation.State.TerritoryExpansion = TerritoryExpansionService.Create(
                world,
                scenario.Map.Random.Seed,
                scenario.Map.Random.CityNameStyle);
        }
        _simulation.State.IsSpectatorMode = spectatorMode;
        // Every player becomes non-human and AI is disabled, so nobody drives companies. The
        // portrait assigned above stays on the former human.
        if (spectatorMode)
        {
            foreach (Player player in _simulation.State.Players)
            {
                player.IsHuman = false;
            }
            _simulation.EnableAiPlayers = false;
        }
        else
        {
            // AI debug reports restart only for played games; spectator sessions keep whatever was
            // there.
            ResetAiDebugReports();
        }
        // GetHumanPlayer can return null (for example after spectator conversion), in which case
        // "Player" is used. The spectator message does not use this name.
        string humanName = GetHumanPlayer()?.Name ?? "Player";
        List<string> aiNames = _simulation.State.Players.Where(player => !player.IsHuman).Select(player => player.Name).ToList();
        // The AI names become, for example, "Rival One, Rival Two as AI players", or "no AI
        // players" when the list is empty.
        string aiNameList = aiNames.Count == 0 ? "no AI players" : string.Join(", ", aiNames) + " as AI players";
        AddGameMessage(spectatorMode
            ? _simulation.State.ScenarioName + " opened in spectator mode."
            : $"{_simulation.State.ScenarioName} started. {humanName} is the human player; {aiNameList}.");
        AddGameMessage(_simulation.State.VictoryDescription);
        // The start screen is hidden before Refresh so the refresh sees the game view. The
        // briefing opens last, on top of the refreshed HUD.
        _startScreen.Hide();
        Refresh();
        ShowScenarioBriefing(scenario);
    }

    /// <summary>
    /// Resets per-session UI state (selection, track tools, interaction mode, celebrations, intro
    /// dialogs, camera view) so nothing from a previous game leaks into the new one.
    /// </summary>
    private void ResetTransientGameUiState()
    {
        // int.MaxValue acts as "never" for the autosave month check until ScheduleNextAutosave
        // sets a real month.
        _nextAutosaveMonthIndex = int.MaxValue;
        _selectedCompanyId = null;
        _selectedHex = null;
        _selectedCycleHex = null;
        _selectedCycleIndex = 0;
        _selectedPersistentItem = null;
        _trackBuildStart = null;
        _trackWorksEdgeIds.Clear();
        _trackConstructionMode = TrackConstructionMode.LayTrack;
        _mode = InteractionMode.Inspect;
        _servicePanelRefreshElapsed = 0;
        _lastServicePanelSignature = null;

        // A fresh World instance is random even when the map seed is reused, so
        // stale CompanyId→portrait assignments from the previous game must go.
        _knownPresidentByCompanyId.Clear();
        _presidencyBaselineEstablished = false;
        _tutorialAutoPositionKey = null;
        _pendingLoanCelebration = null;
        _pendingCapitalCelebration = null;
        _pendingCompanyFoundingCelebration = null;
        _firstRequestIntroductionShown = false;
        // An intro dialog is freed only if it still refers to a live Godot object. The field is
        // nulled either way, so a stale reference is never reused.
        if (_firstRequestIntroductionDialog is not null && GodotObject.IsInstanceValid(_firstRequestIntroductionDialog))
        {
            _firstRequestIntroductionDialog.QueueFree();
        }

        _firstRequestIntroductionDialog = null;
        _firstProspectusIntroductionShown = false;
        if (_firstProspectusIntroductionDialog is not null && GodotObject.IsInstanceValid(_firstProspectusIntroductionDialog))
        {
            _firstProspectusIntroductionDialog.QueueFree();
        }
        _firstProspectusIntroductionDialog = null;
        _celebrationPanel?.Dismiss();
        _legacyUpgradeResumeScale = 1;
        // The 3D view's session state is reset before the cursor is updated for the now-default
        // LayTrack/Inspect modes.
        _worldView3D.ResetSessionView();
        UpdateTrackLayingCursor();
    }

    /// <summary>
    /// Replaces the scene's fixed RightPanel with a code-built column: a scroll container holding
    /// _companyCards, which in turn holds a rival-companies panel with its header. Returns the
    /// header's actions row so the caller can add buttons to it.
    /// </summary>
    private HBoxContainer RebuildRightPanelWithHeaderActions()
    {
        HBoxContainer rootRow = GetNode<HBoxContainer>("MarginContainer/RootContainer/HBoxContainer");
        ScrollContainer previousRightPanel = GetNode<ScrollContainer>(
            "MarginContainer/RootContainer/HBoxContainer/RightPanel");
        // The old panel's minimum size is read before the panel is freed; it sets the width of the
        // new column, header and scroll area.
        Vector2 panelMinimumSize = previousRightPanel.CustomMinimumSize;

        // Detach the fixed panel from Main.tscn.
        previousRightPanel.RemoveChild(_companyCards);
        rootRow.RemoveChild(previousRightPanel);
        // Free destroys the node and its children at once, which is why _companyCards was detached
        // first; it is reparented into the new scroll container below.
        previousRightPanel.Free();

        _rightColumn = new VBoxContainer
        {
            Name = "RightColumn",
            CustomMinimumSize = panelMinimumSize,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ZIndex = 15
        };
        _rightColumn.AddThemeConstantOverride("separation", 6);
        AddChild(_rightColumn);
        _rightColumn.SetAnchorsPreset(Control.LayoutPreset.RightWide);
        // With the RightWide anchors, a minimum width of 300 gives OffsetLeft -304, so the column
        // spans 300 px and ends 4 px from the right edge. OffsetBottom of -38 leaves a 38 px strip
        // at the bottom.
        _rightColumn.OffsetLeft = -panelMinimumSize.X - 4f;
        _rightColumn.OffsetTop = 4f;
        _rightColumn.OffsetRight = -4f;
        _rightColumn.OffsetBottom = -38f;

        PanelContainer companiesHeader = new()
        {
            Name = "CompaniesHeader",
            CustomMinimumSize = new Vector2(panelMinimumSize.X, 42),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        StyleBoxFlat headerStyle = GameTheme.Panel(GameTheme.Surface, GameTheme.BorderStrong, radius: 5);
        headerStyle.ContentMarginLeft = 10;
        headerStyle.ContentMarginRight = 10;
        headerStyle.ContentMarginTop = 7;
        headerStyle.ContentMarginBottom = 6;
        companiesHeader.AddThemeStyleboxOverride("panel", headerStyle);
        VBoxContainer headerStack = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        headerStack.AddThemeConstantOverride("separation", 4);
        companiesHeader.AddChild(headerStack);

        HBoxContainer companiesTitleRow = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        companiesTitleRow.AddThemeConstantOverride("separation", 8);
        headerStack.AddChild(companiesTitleRow);
        ColorRect headerTopRule = new()
        {
            Color = new Color(GameTheme.Brass, 0.7f),
            CustomMinimumSize = new Vector2(0, 1),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        headerStack.AddChild(headerTopRule);
        // The top rule is added after the title row, then moved to index 0 so it draws above the
        // title.
        headerStack.MoveChild(headerTopRule, 0);

        Label companiesTitle = new()
        {
            Text = "HUD_RIVAL_COMPANIES",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center
        };
        GameTheme.ApplyLabel(companiesTitle, accent: false, fontSize: 16);
        companiesTitle.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        companiesTitleRow.AddChild(companiesTitle);

        _companiesHeaderCount = new Label
        {
            Text = "0",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        GameTheme.ApplyBodyFont(_companiesHeaderCount, 14, semibold: true);
        // This replaces the Right alignment set in the initializer, centring the count inside its
        // 28×28 plaque.
        _companiesHeaderCount.HorizontalAlignment = HorizontalAlignment.Center;
        _companiesHeaderCount.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        PanelContainer countPlaque = new()
        {
            CustomMinimumSize = new Vector2(28, 28),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        StyleBoxFlat countPlaqueStyle = GameTheme.Panel(
            GameTheme.SurfaceRaised,
            new Color(GameTheme.Brass, 0.65f),
            radius: 14);
        // Shadow is removed from the plaque style.
        countPlaqueStyle.ShadowSize = 0;
        countPlaque.AddThemeStyleboxOverride("panel", countPlaqueStyle);
        countPlaque.AddChild(_companiesHeaderCount);
        companiesTitleRow.AddChild(countPlaque);

        Label railwaysLabel = new()
        {
            Text = "Railways",
            VerticalAlignment = VerticalAlignment.Center
        };
        GameTheme.ApplyLabel(railwaysLabel, accent: true, fontSize: 10);
        companiesTitleRow.AddChild(railwaysLabel);

        HBoxContainer headerActions = new()
        {
            Alignment = BoxContainer.AlignmentMode.End,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        headerStack.AddChild(headerActions);
        ColorRect headerBottomRule = new()
        {
            Color = new Color(GameTheme.Brass, 0.7f),
            CustomMinimumSize = new Vector2(0, 1),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        headerStack.AddChild(headerBottomRule);
        _rivalCompaniesHeader = companiesHeader;
        _rivalCompaniesPanel = new PanelContainer
        {
            Name = "RivalCompaniesPanel",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        StyleBoxFlat rivalPanelStyle = GameTheme.Panel(
            new Color(GameTheme.Surface, 0.72f),
            GameTheme.BorderStrong,
            radius: 10);
        rivalPanelStyle.ContentMarginLeft = 6;
        rivalPanelStyle.ContentMarginRight = 6;
        rivalPanelStyle.ContentMarginTop = 6;
        rivalPanelStyle.ContentMarginBottom = 8;
        _rivalCompaniesPanel.AddThemeStyleboxOverride("panel", rivalPanelStyle);

        _rivalCompanyCards = new VBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _rivalCompanyCards.AddThemeConstantOverride("separation", 6);
        _rivalCompaniesPanel.AddChild(_rivalCompanyCards);

        _rivalCompanyCards.AddChild(companiesHeader);
        // Inside the rival panel the header's minimum width goes back to 0, so it follows the
        // panel's width instead of forcing the full column width set earlier.
        companiesHeader.CustomMinimumSize = new Vector2(0, 42);

        _companyCards.AddChild(_rivalCompaniesPanel);

        // The new scroll area expands vertically to fill the column and uses an empty stylebox, so
        // only the cards themselves are drawn.
        ScrollContainer rightPanel = new()
        {
            Name = "RightPanel",
            CustomMinimumSize = new Vector2(panelMinimumSize.X, 0),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        rightPanel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        _rightColumn.AddChild(rightPanel);
        _companyCards.MouseFilter = Control.MouseFilterEnum.Ignore;
        _companyCards.AddThemeConstantOverride("separation", 6);
        rightPanel.AddChild(_companyCards);

        // The spacer starts hidden and expands vertically when shown, filling space between card
        // groups.
        _companyCardsGroupSpacer = new Control
        {
            Name = "CompanyGroupSpacer",
            CustomMinimumSize = new Vector2(0, 18),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false
        };
        _companyCards.AddChild(_companyCardsGroupSpacer);
        return headerActions;
    }
    private static void SetupHoverAnimation(Button button)
    {
        // The pivot comes from CustomMinimumSize at call time, so the scale animation grows from
        // the centre of that size.
        button.PivotOffset = button.CustomMinimumSize / 2;

        button.MouseEntered += () =>
            AnimateScale(button, new Vector2(1.08f, 1.08f));

        button.MouseExited += () =>
            AnimateScale(button, Vector2.One);
    }

    private static void AnimateScale(
        Button button,
        Vector2 targetScale)
    {
        // Each hover change starts a new 0.12 s tween; the Back transition with ease-out slightly
        // overshoots the target scale of 1.08 or 1.
        Tween tween = button.CreateTween();
        tween.SetTrans(Tween.TransitionType.Back);
        tween.SetEase(Tween.EaseType.Out);
        tween.TweenProperty(button, "scale", targetScale, 0.12);
    }
    private void BuildStatusBar()
    {
        // Keep the legacy StatusBar node hidden; the shared top blind owns
        // every visible control.
        HBoxContainer statusBar = GetNode<HBoxContainer>("MarginContainer/RootContainer/StatusBar");
        statusBar.CustomMinimumSize = Vector2.Zero;
        statusBar.MouseFilter = Control.MouseFilterEnum.Ignore;
        statusBar.Hide();
        _topNavigationBlind = new TopNavigationBlind { ZIndex = 160, Visible = false };
        AddChild(_topNavigationBlind);
        _topNavigationBlind.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        _topNavigationBlind.OffsetLeft = 0;
        _topNavigationBlind.OffsetTop = 0;
        _topNavigationBlind.OffsetRight = 0;
        _topNavigationBlind.OffsetBottom = 100;
        ApplyPermanentHeaderOffsets();

        // Cards with a field reference are shown or changed later; the others are only clickable
        // shortcuts.
        _playersNavigationButton = AddTopNavigationCard(
            "Players",
            "players_v3.png",
            OpenPlayerOverview);

        _companiesNavigationButton = AddTopNavigationCard(
            "Companies",
            "companies_v3.png",
            OpenCompanyOverview);

        _factoriesButton = AddTopNavigationCard(
            "Sites",
            "cities_v3.png",
            OpenCitiesOverview);

        AddTopNavigationCard("Stock Market", "stock_market_v1.png", OpenStockMarket);

        _contractsNavigationButton = AddTopNavigationCard(
            "Contracts",
            "contracts_v3.png",
            OpenPublicContractsOverview);

        _auctionButton = AddTopNavigationCard(
            "HUD_NAV_AUCTIONS",
            "auction_house_v3.png",
            OpenRailwayExchange);

        _advisorButton = AddTopNavigationCard(
            "HUD_NAV_ADVISOR",
            "players_v3.png",
            OpenAdvisor);
        // The advisor card starts hidden and is revealed elsewhere.
        _advisorButton.TooltipText = GameLocalization.Text("HUD_ADVISOR_TOOLTIP");
        _advisorButton.Visible = false;

        AddTopNavigationCard("History", "history_v3.png", OpenHistoryOverview);
        // The news card reuses the history artwork.
        _newsNavigationButton = AddTopNavigationCard("News", "history_v3.png", OpenNewsOverview);
        AddTopNavigationCard("Handbook", "handbook_v3.png", OpenRailwayHandbook).TooltipText =
            GameLocalization.Text("HUD_HANDBOOK_TOOLTIP");
        AddTopNavigationCard(
            "HUD_NAV_SETTINGS",
            "settings_v5.png",
            OpenGameSettings).TooltipText =
            GameLocalization.DomainText("GAME SETTINGS\nWindow options, save and load,\nand victory conditions.");

        // Slower and faster step the time scale by one unit each; pause and play go through the
        // clock methods so the last non-paused scale is kept.
        _speedControlsContainer = new RailTimeControlPanel();
        _speedControlsContainer.SlowerRequested += () => AdjustTimeScale(-1);
        _speedControlsContainer.PauseRequested += PauseGameClock;
        _speedControlsContainer.PlayRequested += ResumeGameClock;
        _speedControlsContainer.FasterRequested += () => AdjustTimeScale(1);
        _playPauseButton = _speedControlsContainer.PlayButton;
        _topNavigationBlind.SetRailControls(_speedControlsContainer);
        // Availability follows _gameStarted, so building the bar before a game starts leaves
        // navigation disabled.
        _topNavigationBlind.SetGameplayAvailable(_gameStarted);
        // Each navigation stage change re-evaluates how the tutorial is presented.
        _topNavigationBlind.NavigationStageChanged += RefreshTutorialPresentation;
        RefreshTimeControlPanel();
    }

    private void BuildGameplayToast()
    {
        // The toast sits centred at the top: offsets −110 to 110 give 220 px width, and 118 to 164
        // give 46 px height, matching the minimum size.
        _gameplayToast = new PanelContainer
        {
            Name = "GameplayToast",
            Visible = false,
            CustomMinimumSize = new Vector2(220, 46),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ZIndex = 210
        };
        _gameplayToast.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _gameplayToast.OffsetLeft = -110;
        _gameplayToast.OffsetTop = 118;
        _gameplayToast.OffsetRight = 110;
        _gameplayToast.OffsetBottom = 164;
        StyleBoxFlat toastStyle = GameTheme.Panel(
            new Color(GameTheme.SurfaceRaised, 0.96f),
            GameTheme.BrassBright,
            radius: 7);
        toastStyle.ContentMarginLeft = 18;
        toastStyle.ContentMarginRight = 18;
        _gameplayToast.AddThemeStyleboxOverride("panel", toastStyle);
        _gameplayToastLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        GameTheme.ApplyLabel(_gameplayToastLabel, accent: false, fontSize: 17);
        _gameplayToastLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        _gameplayToast.AddChild(_gameplayToastLabel);
        // Dragging works only while the pause toast is up. A left press stores the
        // pointer-to-toast offset; motion with the left button held moves the toast, kept inside
        // the viewport. For a 1280×720 viewport and a 220×46 toast, X stays in 0–1060 and Y in
        // 0–674. Math.Max(0, …) keeps the range valid when the toast is larger than the viewport.
        _gameplayToast.GuiInput += input =>
        {
            if (!_pauseToastActive)
            {
                return;
            }

            if (input is InputEventMouseButton button &&
                button.ButtonIndex == MouseButton.Left &&
                button.Pressed)
            {
                _pauseToastDragOffset = _gameplayToast.GetGlobalMousePosition() -
                                        _gameplayToast.GlobalPosition;
            }
            else if (input is InputEventMouseMotion motion &&
                (motion.ButtonMask & MouseButtonMask.Left) != 0)
            {
                Vector2 moved = _gameplayToast.GetGlobalMousePosition() - _pauseToastDragOffset;
                Vector2 maximum = GetViewportRect().Size - _gameplayToast.Size;
                _gameplayToast.GlobalPosition = new Vector2(
                    Mathf.Clamp(moved.X, 0, Math.Max(0, maximum.X)),
                    Mathf.Clamp(moved.Y, 0, Math.Max(0, maximum.Y)));
            }

            // Every event reaching this point while pausing is consumed, so presses and drags on
            // the toast do not fall through to the map.
            _gameplayToast.AcceptEvent();
        };
        AddChild(_gameplayToast);
    }
    /// <summary>
    /// Killing the previous tween stops an earlier fade from hiding this new text. The pause toast
    /// stays visible and draggable with a move cursor. Other toasts ignore the mouse and fade: they
    /// hold for 1.15 s, fade alpha to 0 over 0.35 s, then hide, about 1.5 s in total.
    /// </summary>
    private void ShowGameplayToast(string text)
    {
        _gameplayToastTween?.Kill();
        _gameplayToastLabel.Text = text;
        _gameplayToast.Modulate = Colors.White;
        _gameplayToast.Show();
        _gameplayToast.MouseFilter = _pauseToastActive
            ? Control.MouseFilterEnum.Stop
            : Control.MouseFilterEnum.Ignore;
        _gameplayToast.MouseDefaultCursorShape = _pauseToastActive
            ? Control.CursorShape.Move
            : Control.CursorShape.Arrow;
        if (_pauseToastActive)
        {
            return;
        }
        _gameplayToastTween = CreateTween();
        _gameplayToastTween.TweenInterval(1.15);
        _gameplayToastTween.TweenProperty(_gameplayToast, "modulate:a", 0f, 0.35);
        _gameplayToastTween.TweenCallback(Callable.From(_gameplayToast.Hide));
    }

    /// <summary>
    /// Shows "Game Paused" or "Game Resumed" only when the paused state changes, so repeated calls
    /// do not restart the toast. Outside a running game, or once it is over, the toast is hidden
    /// and the pause flag is cleared.
    /// </summary>
    private void RefreshPauseIndicator()
    {
        if (_gameplayToast is null)
        {
            return;
        }

        if (!_gameStarted || _simulation.State.IsGameOver)
        {
            _gameplayToastTween?.Kill();
            _gameplayToast.Hide();
            _pauseToastActive = false;
            return;
        }

        // Any time scale of zero or below counts as paused.
        bool paused = GetSimulationTimeScale() <= 0;
        if (paused == _pauseToastActive)
        {
            return;
        }

        _pauseToastActive = paused;
        ShowGameplayToast(GameLocalization.Text(paused ? "Game Paused" : "Game Resumed"));
    }

    /// <summary>
    /// Makes the navigation blind available only while a game runs and no
    /// menu, overlay or scenario briefing is open.
    /// </summary>
    private void UpdateTopNavigationAvailability()
    {
        if (_topNavigationBlind is null || !GodotObject.IsInstanceValid(_topNavigationBlind))
        {
            return;
        }
        // Each overlay counts as open only when its reference is set, still a valid Godot object
        // and visible; a freed or never-built overlay never blocks navigation.
        bool menuOpen = _startScreen is not null &&
                        GodotObject.IsInstanceValid(_startScreen) &&
                        _startScreen.Visible;
        bool campaignMapOpen = _campaignMapOverlay is not null &&
                               GodotObject.IsInstanceValid(_campaignMapOverlay) &&
                               _campaignMapOverlay.Visible;
        bool splashOpen = _splashScreen is not null &&
                          GodotObject.IsInstanceValid(_splashScreen) &&
                          _splashScreen.Visible;
        bool languageOpen = _languageChooserOverlay is not null &&
                            GodotObject.IsInstanceValid(_languageChooserOverlay) &&
                            _languageChooserOverlay.Visible;
        _topNavigationBlind.SetGameplayAvailable(
            _gameStarted && !menuOpen && !campaignMapOpen && !splashOpen && !languageOpen &&
            !_scenarioBriefingOpen);
    }
}
