/*
 * Sets up the whole main game shell when the node enters the scene tree, in one long ordered pass.
 * It first registers process-level hooks and parses launch arguments, then resolves demo mode,
 * language and currency. Next it loads saved window, audio and visual preferences into fields,
 * looks up scene nodes and builds the status widgets and side panels. After that it creates each
 * overview window as a child and subscribes its events to handlers on Main, then hooks simulation
 * events and picks the start flow. Preferences are loaded into fields before the panels that show
 * them are created, and the settings lambdas capture the locals languageCode and currencySymbol.
 */
using Godot;
using ValteBex.Commands;
using ValteBex.Diagnostics;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Scores;
using ValteBex.World;
using ValteBex.Auctions;
using ValteBex.Saving;
using ValteBex.Scenarios;
using System;
using System.IO;
using System.Linq;

namespace ValteBex.UI;

public partial class Main : Control
    {
public override void _Ready()
        {
            // Routes Ctrl+C in an attached terminal through OnConsoleCancelKeyPress; the flag is
            // set immediately after subscribing so it reflects that the handler is attached.
            Console.CancelKeyPress += OnConsoleCancelKeyPress;
            _consoleCancelHandlerRegistered = true;
            ControllerSupport.ConfigureInputMap();
            // Prints the active rendering method and driver name to the Godot output so the
            // graphics backend in use shows up in logs.
            GD.Print("Graphics backend: " + RenderingServer.GetCurrentRenderingMethod() + " / " +
                RenderingServer.GetCurrentRenderingDriverName());

            var root = GetTree().Root;
            // With embedded subwindows, the Window-based panels created below are drawn inside the
            // root viewport rather than opened as separate operating-system windows.
            root.GuiEmbedSubwindows = true;
            // NodeAdded fires for nodes entering the tree later, so windows created after this
            // point also get controller input; the next call covers nodes already in the tree.
            GetTree().NodeAdded += AttachControllerInputToWindow;
            AttachControllerInputToWindowsIn(GetTree().Root);
            // Disabling automatic quit means a window close request does not end the program by
            // itself; it is handled by OnCloseRequested, subscribed further down.
            GetTree().AutoAcceptQuit = false;
            // Steam is initialised before demo detection because its ConnectedAppId is one of the
            // inputs to DemoContentPolicy.IsEnabled below.
            _steamPlatform.Initialize();
            _configuredDemoAppId = LoadConfiguredDemoAppId();

            // Engine arguments and user arguments are merged into one array, so trailer options
            // and --choose-language are recognised in either set.
            var launchArguments = OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()).ToArray();
            try
            {
                // A null result means no trailer capture was requested; later code tests it with
                // ?. and != null.
                _trailerCaptureOptions = TrailerCaptureOptions.Parse(launchArguments);
            }
            catch (ArgumentException exception)
            {
                // Invalid trailer arguments end the run with exit code 2, and the return keeps the
                // rest of setup from running on a half-configured shell.
                GD.PushError("Trailer capture arguments are invalid: " + exception.Message);
                GetTree().Quit(2);
                return;
            }
            // Demo mode is decided from the launch arguments, the VALTEBEX_DEMO environment
            // variable, the Steam app id, the configured demo app id, the executable path and the
            // valtebex_demo feature tag.
            _isDemoMode = ValteBex.Demo.DemoContentPolicy.IsEnabled(
                launchArguments,
                System.Environment.GetEnvironmentVariable("VALTEBEX_DEMO"),
                _steamPlatform.ConnectedAppId,
                _configuredDemoAppId,
                OS.GetExecutablePath(),
                OS.HasFeature("valtebex_demo"));
            if (_isDemoMode)
            {
                GD.Print("ValteBex demo mode enabled.");
            }
            // Whether a language was saved before is used twice: to choose the starting language
            // code and, at the end, to decide whether the first-run chooser appears.
            var languageConfigured = MainWindowPreferences.HasLanguageSelection();
            // The flag is matched case-insensitively, so --Choose-Language also works; it forces
            // the language chooser even when a language is already saved.
            var forceLanguageChoice = launchArguments.Any(
                argument => string.Equals(
                    argument,
                    "--choose-language",
                    StringComparison.OrdinalIgnoreCase));
            // Precedence is trailer language, then the saved choice, then the system locale; with
            // no trailer option and nothing saved, OS.GetLocale decides.
            var languageCode = _trailerCaptureOptions?.LanguageCode
                ?? (languageConfigured
                    ? MainWindowPreferences.LoadLanguageCode()
                    : GameLocalization.ResolveSystemLanguageCode(OS.GetLocale()));
            // The code returned by ApplyLanguage replaces the requested one, so the settings panel
            // is later told the language actually applied.
            languageCode = GameLocalization.ApplyLanguage(languageCode);
            // The trailer currency symbol overrides the saved one, and the symbol actually applied
            // is kept for seeding the settings panel.
            var currencySymbol = GameLocalization.ApplyCurrencySymbol(
                _trailerCaptureOptions?.CurrencySymbol
                    ?? MainWindowPreferences.LoadCurrencySymbol());
            GameTheme.ApplyTooltipTheme(this);
            var performanceHitchLogPath = ProjectSettings.GlobalizePath(
                "user://debug/performance/hitches.csv");
            _performanceHitchLogWriter = new PerformanceHitchLogWriter(performanceHitchLogPath);
            // This subscribes to a static diagnostics event, so hitches are reported to this
            // instance's writer.
            PerformanceDiagnostics.HitchDetected += OnPerformanceHitchDetected;
            GD.Print("Performance hitch logging: " + performanceHitchLogPath);
            var window = GetWindow();
            // The usable area of the screen the window currently sits on is passed to the
            // preference loader along with the saved values.
            var screenSize = DisplayServer.ScreenGetUsableRect(
                DisplayServer.WindowGetCurrentScreen()).Size;
            _windowPreference = MainWindowPreferences.Load(screenSize);
            _depthOfFieldStrength = MainWindowPreferences.LoadDepthOfFieldStrength();
            _mapSurroundingsMode = MainWindowPreferences.LoadMapSurroundingsMode();
            _auctionResultNotificationsEnabled =
                MainWindowPreferences.LoadAuctionResultNotificationsEnabled();
            // The autosave preference is loaded as one value; its two fields are copied into Main,
            // and the value itself seeds the settings panel later.
            var autosavePreference = MainWindowPreferences.LoadAutosavePreference();
            _autosaveEnabled = autosavePreference.Enabled;
            _autosaveIntervalMonths = autosavePreference.IntervalMonths;
            _musicVolume = MainWindowPreferences.LoadMusicVolume();
            _soundEffectsVolume = MainWindowPreferences.LoadSoundEffectsVolume();
            _trainBellScope = MainWindowPreferences.LoadTrainBellScope();
            // InitializeAudio runs only after the music, sound-effect and bell-scope fields above
            // have been loaded.
            InitializeAudio();
            // ContentScaleFactor scales the whole UI by the saved factor before the window mode is
            // applied.
            window.ContentScaleFactor = _windowPreference.UiScale;
            // savePreference is false because this only restores a saved mode; writing it back at
            // startup would be redundant.
            ApplyWindowMode(_windowPreference.Mode, false);
            // Saved size is restored only in windowed mode; other modes leave the window size to
            // ApplyWindowMode.
            if (_windowPreference.Mode == MainWindowMode.Windowed)
            {
                window.Size = _windowPreference.Size;
            }
            // The saved position is nullable; the property pattern matches only when a position
            // was stored, and it is applied only in windowed mode.
            if (_windowPreference.Mode == MainWindowMode.Windowed &&
                _windowPreference.Position is { } position)
            {
                DisplayServer.WindowSetPosition(position);
            }
            window.CloseRequested += OnCloseRequested;
            window.SizeChanged += OnMainWindowSizeChanged;
            // Captures the position after the restore above as the starting point for later
            // position tracking.
            _lastObservedWindowPosition = DisplayServer.WindowGetPosition();
            // Deferred so the reachability check runs after this frame's size and position changes
            // have been applied.
            Callable.From(EnsureMainWindowReachable).CallDeferred();

            var centerPanel = GetNode<PanelContainer>(
                "MarginContainer/RootContainer/HBoxContainer/CenterPanel");
            _world3DContainer = GetNode<Control>(
                "MarginContainer/RootContainer/HBoxContainer/CenterPanel/World3DContainer");
            // ClipChildren Only clips the 3D view and overlays to the panel's rectangle without
            // drawing the panel itself, and the empty stylebox removes its background.
            centerPanel.ClipChildren = CanvasItem.ClipChildrenMode.Only;
            centerPanel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
            _companyCards = GetNode<VBoxContainer>(
                "MarginContainer/RootContainer/HBoxContainer/RightPanel/CompanyCards");
            // The returned header container receives the Found button further down.
            var companyCardHeader = RebuildRightPanelWithHeaderActions();
            var mainMargin = GetNode<MarginContainer>("MarginContainer");
            // Full-rect anchors with all offsets zero make the margin container exactly cover
            // Main.
            mainMargin.SetAnchorsPreset(LayoutPreset.FullRect);
            mainMargin.OffsetLeft = 0;
            mainMargin.OffsetTop = 0;
            mainMargin.OffsetRight = 0;
            mainMargin.OffsetBottom = 0;

            var mainColumns = GetNode<HBoxContainer>(
                "MarginContainer/RootContainer/HBoxContainer");
            mainColumns.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            mainColumns.SizeFlagsVertical = Control.SizeFlags.ExpandFill;

            var cityPanel = GetNode<Control>(
                "MarginContainer/RootContainer/HBoxContainer/LeftPanel");
            var rightColumn = GetNode<Control>("RightColumn");

            cityPanel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            centerPanel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            centerPanel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            rightColumn.SizeFlagsVertical = Control.SizeFlags.ExpandFill;

            BuildStatusBar();
            BuildGameplayToast();
            BuildPlayerCashStatusBar();
            BuildFpsCounter();

            // PlayersPanel is looked up with GetNodeOrNull so a scene without it still loads; when
            // present it is hidden and its minimum size cleared so it takes no layout space.
            var playersPanel = GetNodeOrNull<Control>(
                "MarginContainer/RootContainer/HBoxContainer/LeftPanel/PlayersPanel");
            if (playersPanel != null)
            {
                playersPanel.Visible = false;
                playersPanel.CustomMinimumSize = Vector2.Zero;
            }

            // The message log uses an 11-point size for both normal and bold text.
            _messageLogText = CreatePanelText(
                "MarginContainer/RootContainer/HBoxContainer/LeftPanel/ScrollContainer/CityPanel");
            _messageLogText.AddThemeFontSizeOverride("normal_font_size", 11);
            _messageLogText.AddThemeFontSizeOverride("bold_font_size", 11);
            CreateSelectedPanelContent();
            CreateSelectedCompanyServicesPanel();
            CreateContractTrackerPanel();

            // WorldView3D sits inside a SubViewport; Inherit makes it follow its parent's process
            // mode, so pausing the tree can pause it too.
            _worldView3D = GetNode<WorldView3D>(
                "MarginContainer/RootContainer/HBoxContainer/CenterPanel/World3DContainer/World3DViewport/WorldView3D");
            _worldView3D.ProcessMode = ProcessModeEnum.Inherit;
            _worldView3D.HexSelected += OnHexSelected;
            _worldView3D.HexDoubleClicked += OnHexDoubleClicked;
            _worldView3D.TrackEdgeSelected += OnTrackEdgeSelected;
            _worldView3D.HexHovered += OnTrackHexHovered;
            _worldView3D.HoverCleared += OnTrackHoverCleared;
            _worldView3D.RouteStopDragStarted += OnMapRouteStopDragStarted;
            _worldView3D.RouteStopDragMoved += OnMapRouteStopDragMoved;
            _worldView3D.RouteStopDragFinished += OnMapRouteStopDragFinished;
            _worldView3D.RouteStopAddRequested += OnMapRouteStopAddRequested;
            _worldView3D.CancelRequested += OnCancelRequested;
            _worldView3D.RouteEditResetRequested += OnMapRouteEditResetRequested;
            _worldView3D.TrackWorksActionsRequested += OnTrackWorksActionsRequested;
            // Camera and pan events feed the tutorial handlers, which track whether the player has
            // tried moving the map.
            _worldView3D.CameraManipulated += OnTutorialMouseCameraManipulated;
            _worldView3D.CameraZoomed += OnTutorialMouseCameraZoomed;
            _worldView3D.ControllerPanned += OnTutorialControllerPanned;
            _worldView3D.TerritorySurveyRequested += OnTerritorySurveyRequested;
            _worldView3D.ContractMarkerSelected += OnContractMarkerSelected;

            CreateSelectionCameraPanel();
            CreateTrackWorksActionBar(centerPanel);
            CreateMapRouteActionBar(centerPanel);
            // The mail panel's dividend lambda uses ?. so a dividend arriving while no left drawer
            // host exists is ignored instead of throwing.
            _factoryMailPanel = new FactoryMailPanel();
            _factoryMailPanel.NoticeOpened += OpenFactoryMail;
            _factoryMailPanel.CommandRequested += ApplyGameCommand;
            _factoryMailPanel.RequestArrived += OnRequestArrived;
            _factoryMailPanel.DividendArrived += () => _leftDrawerHost?.PlayDividendArrival(MailDrawerKey);
            _factoryMailPanel.ProspectusArrived += OnProspectusArrived;
            _factoryMailPanel.LinkActivated += HandleGameLink;
            AddChild(_factoryMailPanel);
            ApplyMainShellStyles();
            CreateLeftDrawerSystem();
            CreateExhibitionControls();
            // savePreference is false because these values were just loaded; applying them must
            // not write them back.
            ApplyDepthOfFieldStrength(_depthOfFieldStrength, savePreference: false);
            ApplyMapSurroundingsMode(_mapSurroundingsMode, savePreference: false);
            var trainOverviewWindow = new TrainOverviewPanel();
            trainOverviewWindow.GameQuitRequested += QuitGame;
            trainOverviewWindow.Transient = true;
            trainOverviewWindow.Exclusive = false;
            // DebugMessage and CommandRequested are assigned with = rather than +=, so any handler
            // already on those delegate members is replaced.
            trainOverviewWindow.DebugMessage = AddGameMessage;
            trainOverviewWindow.CommandRequested = ApplyGameCommand;
            trainOverviewWindow.MapRouteRequested += BeginMapRouteDraft;
            trainOverviewWindow.TrainViewRequested += ViewTrainFromDepot;
            trainOverviewWindow.TutorialNavigationChanged += RefreshTutorialPresentation;
            trainOverviewWindow.VisibilityChanged += RefreshTutorialPresentation;
            _trainOverviewPanel = trainOverviewWindow;
            AddChild(_trainOverviewPanel);
            _trainOverviewPanel.SetTransient(true);

            var playerWindow = new PlayerOverviewPanel();
            playerWindow.GameQuitRequested += QuitGame;
            playerWindow.LoanRequested += OnPlayerLoanRequested;
            playerWindow.LoanRepaymentRequested += OnPlayerLoanRepaymentRequested;
            playerWindow.VisibilityChanged += RefreshTutorialPresentation;
            playerWindow.Transient = true;
            playerWindow.Exclusive = false;
            _playerOverviewPanel = playerWindow;
            AddChild(_playerOverviewPanel);
            _playerOverviewPanel.SetTransient(true);

            var citiesWindow = new CitiesOverviewPanel();
            citiesWindow.CityActivated += OnCityOverviewActivated;
            citiesWindow.FactoryActivated += ViewFactoryOnMap;
            // Switching from settlements to industries hides this window first; the ! is valid
            // because the field is assigned just below, before any click can fire.
            citiesWindow.IndustriesRequested += () =>
            {
                _citiesOverviewPanel!.Hide();
                OpenFactoriesOverview();
            };
            citiesWindow.Transient = true;
            citiesWindow.Exclusive = false;
            _citiesOverviewPanel = citiesWindow;
            AddChild(_citiesOverviewPanel);
            _citiesOverviewPanel.SetTransient(true);

            // Mirrors the cities window: SettlementsRequested hides the factories window and opens
            // the cities overview.
            var factoriesWindow = new FactoriesOverviewPanel
            {
                Transient = true,
                Exclusive = false,
                CommandRequested = ApplyGameCommand,
                SettlementsRequested = () =>
                {
                    _factoriesOverviewPanel!.Hide();
                    OpenCitiesOverview();
                }
            };
            factoriesWindow.FactoryViewRequested += ViewFactoryOnMap;
            factoriesWindow.FactorySharesRequested += OpenIndustryStock;
            _factoriesOverviewPanel = factoriesWindow;
            AddChild(_factoriesOverviewPanel);
            _factoriesOverviewPanel.SetTransient(true);

            var publicContractsWindow = new PublicContractsPanel
            {
                Transient = true,
                Exclusive = false
            };
            _publicContractsPanel = publicContractsWindow;
            AddChild(_publicContractsPanel);
            _publicContractsPanel.SetTransient(true);
            // Contract actions and watch changes from the public contracts window are forwarded to
            // Main, while navigation and visibility changes refresh the tutorial.
            _publicContractsPanel.SecurePrivateContractRequested +=
                OnSecurePrivateContractRequested;
            _publicContractsPanel.AbandonPrivateContractRequested +=
                OnAbandonPrivateContractRequested;
            _publicContractsPanel.PublicContractWatchChanged +=
                OnPublicContractWatchChanged;
            _publicContractsPanel.LinkActivated += HandleGameLink;
            _publicContractsPanel.TutorialNavigationChanged += RefreshTutorialPresentation;
            _publicContractsPanel.VisibilityChanged += RefreshTutorialPresentation;

            // The exchange panel and the settings panel both route notification toggles to
            // SetAuctionResultNotificationsEnabled, so the two controls share one setter.
            _railwayExchangePanel = new RailwayExchangePanel();
            _railwayExchangePanel.CommandRequested += ApplyGameCommand;
            _railwayExchangePanel.ResultNotificationsChanged +=
                SetAuctionResultNotificationsEnabled;
            // Seeds the exchange panel with the saved notification choice before it is shown.
            _railwayExchangePanel.SetResultNotificationsEnabled(
                _auctionResultNotificationsEnabled);
            _railwayExchangePanel.Transient = true;
            _railwayExchangePanel.Exclusive = false;
            AddChild(_railwayExchangePanel);
            _railwayExchangePanel.SetTransient(true);

            _advisorPanel = new AdvisorPanel();
            AddChild(_advisorPanel);
            _advisorPanel.SetTransient(true);

            _historyOverviewPanel = new HistoryOverviewPanel
            {
                Transient = true,
                Exclusive = false
            };
            AddChild(_historyOverviewPanel);
            _historyOverviewPanel.SetTransient(true);

            // Reading an issue refreshes the news attention indicator.
            _newsOverviewPanel = new NewsOverviewPanel();
            _newsOverviewPanel.IssueRead += RefreshNewsAttention;
            AddChild(_newsOverviewPanel);
            _newsOverviewPanel.SetTransient(true);

            _railwayHandbookPanel = new RailwayHandbookPanel();
            _railwayHandbookPanel.LinkActivated += HandleGameLink;
            AddChild(_railwayHandbookPanel);
            _railwayHandbookPanel.SetTransient(true);

            var companyWindow = new CompanyOverviewPanel();
            companyWindow.GameQuitRequested += QuitGame;
            companyWindow.TradeSharesRequested += OnCompanyTradeSharesRequested;
            companyWindow.FloatRequested += OnCompanyFloatRequested;
            companyWindow.TreasuryIssueRequested += OnCompanyTreasuryIssueRequested;
            companyWindow.MarketIssueRequested += OnCompanyMarketIssueRequested;
            companyWindow.BuyBackRequested += OnCompanyBuyBackRequested;
            companyWindow.ImproveRequested += OnCompanyImproveRequested;
            companyWindow.TakeoverWarningAcknowledged += OnTakeoverWarningAcknowledged;
            _companyOverviewPanel = companyWindow;
            // Runs after _companyOverviewPanel is assigned but before its remaining events are
            // wired and it is added to the tree.
            ConfigureDecisionTelemetryUi();
            // Tutorial progress in the simulation is refreshed before the presentation, so the
            // presentation reads the updated progress.
            _companyOverviewPanel.DividendChanged += _ =>
            {
                _simulation.RefreshTutorialProgress();
                RefreshTutorialPresentation();
            };
            _companyOverviewPanel.MergerRequested += OnCompanyMergerRequested;
            _companyOverviewPanel.CargoFactoryViewRequested += ViewCompanyCargoFactory;
            _companyOverviewPanel.CargoWarehouseViewRequested += ViewCompanyCargoWarehouse;
            _companyOverviewPanel.CargoHeadquartersViewRequested += ViewCompanyCargoHeadquarters;
            _companyOverviewPanel.CargoTrainViewRequested += ViewCompanyCargoTrain;
            _companyOverviewPanel.VisibilityChanged += RefreshTutorialPresentation;
            _companyOverviewPanel.Transient = true;
            _companyOverviewPanel.Exclusive = false;
            AddChild(_companyOverviewPanel);
            _companyOverviewPanel.SetTransient(true);

            // The merger vote panel is added without SetTransient, unlike most overview windows
            // here.
            _mergerVotePanel = new MergerVotePanel();
            _mergerVotePanel.VoteRequested += OnCompanyMergerVoteRequested;
            AddChild(_mergerVotePanel);

            _shareTradingPanel = new ShareTradingPanel();
            _shareTradingPanel.TradeRequested += OnShareTradeRequested;
            AddChild(_shareTradingPanel);
            _shareTradingPanel.SetTransient(true);

            _stockMarketPanel = new StockMarketPanel
            {
                CommandRequested = ApplyGameCommand,
                FactoryViewRequested = ViewFactoryOnMap,
                PortViewRequested = portId =>
                {
                    _stockMarketPanel!.Hide();
                    SelectCityOnMap(portId, animated: true);
                }
            };
            _stockMarketPanel.RailwayTradeRequested += OnCompanyTradeSharesRequested;
            _stockMarketPanel.SitesRequested = OpenFactoriesOverview;
            AddChild(_stockMarketPanel);
            _stockMarketPanel.SetTransient(true);
            _celebrationPanel = new CelebrationPanel();
            _celebrationPanel.PresidencySharesRequested += OnCompanyTradeSharesRequested;
            _celebrationPanel.PresidencyRestartRequested += ConfirmRestartAfterPresidencyLoss;
            _celebrationPanel.TrainRouteRequested += BeginRouteForNewTrain;
            _celebrationPanel.VisibilityChanged += RefreshTutorialPresentation;
            AddChild(_celebrationPanel);
            _celebrationPanel.SetTransient(true);

            _factoryInvestmentNoticePanel = new FactoryInvestmentNoticePanel
            {
                ViewFactoryRequested = ViewFactoryOnMap,
                ViewFundingRequested = OpenFactoryFunding
            };
            AddChild(_factoryInvestmentNoticePanel);
            _factoryInvestmentNoticePanel.SetTransient(true);
            // While the investment notice is visible, camera interaction with the world view is
            // blocked; hiding the notice unblocks it on the next visibility change.
            _factoryInvestmentNoticePanel.VisibilityChanged += () =>
                _worldView3D.SetCameraInteractionBlocked(
                    _factoryInvestmentNoticePanel.Visible);

            // The whistle plays on the SFX bus at -9 dB, and ProcessMode Always keeps it playing
            // while the tree is paused.
            _trainAcquisitionWhistlePlayer = new AudioStreamPlayer
            {
                Name = "TrainAcquisitionWhistle",
                Bus = "SFX",
                ProcessMode = ProcessModeEnum.Always,
                VolumeDb = -9.0f,
                Stream = CreateTrainAcquisitionWhistleStream()
            };
            AddChild(_trainAcquisitionWhistlePlayer);

            _gameSettingsPanel = new GameSettingsPanel();
            _gameSettingsPanel.ReturnToMenuRequested += ReturnToStartMenu;
            _gameSettingsPanel.SaveRequested += OpenSaveBrowser;
            _gameSettingsPanel.LoadRequested += OpenLoadBrowser;
            _gameSettingsPanel.RetireRequested += RetireCurrentGame;
            _gameSettingsPanel.WindowSizeApplyRequested += ApplyMainWindowSize;
            _gameSettingsPanel.UiScaleApplyRequested += ApplyUiScale;
            // A pending display change is kept before the new mode is applied and saved.
            _gameSettingsPanel.WindowModeApplyRequested += mode =>
            {
                KeepPendingDisplayChange();
                ApplyWindowMode(mode, savePreference: true);
            };
            _gameSettingsPanel.DepthOfFieldChanged += value =>
                ApplyDepthOfFieldStrength(value, savePreference: true);
            // Rolling landscape is not held in a field: changes go straight to the world view and
            // to preferences, and the saved value seeds both controls below.
            _gameSettingsPanel.RollingLandscapeChanged += value =>
            {
                _worldView3D.SetRollingLandscape(value);
                MainWindowPreferences.SaveRollingLandscape(value);
            };
            var rollingLandscape = MainWindowPreferences.LoadRollingLandscape();
            _worldView3D.SetRollingLandscape(rollingLandscape);
            _gameSettingsPanel.SetRollingLandscape(rollingLandscape);
            _gameSettingsPanel.MapSurroundingsChanged += mode => ApplyMapSurroundingsMode(mode, savePreference: true);
            _gameSettingsPanel.MusicVolumeChanged += volume => ApplyMusicVolume(volume, savePreference: true);
            _gameSettingsPanel.SoundEffectsVolumeChanged += volume =>
                ApplySoundEffectsVolume(volume, savePreference: true);
            _gameSettingsPanel.TrainBellScopeChanged += scope => ApplyTrainBellScope(scope, savePreference: true);
            // Writes the applied code back into the captured local languageCode, then resends the
            // current autosave values to the settings panel.
            _gameSettingsPanel.LanguageChanged += selectedLanguage =>
            {
                languageCode = ApplyLanguageChoice(selectedLanguage);
                _gameSettingsPanel!.SetAutosavePreference(new AutosavePreference(
                    _autosaveEnabled,
                    _autosaveIntervalMonths));
            };
            // The symbol actually applied is saved and shown, and Refresh redraws money values in
            // the new symbol.
            _gameSettingsPanel.CurrencySymbolChanged += selectedSymbol =>
            {
                currencySymbol = GameLocalization.ApplyCurrencySymbol(selectedSymbol);
                MainWindowPreferences.SaveCurrencySymbol(currencySymbol);
                _gameSettingsPanel!.SetCurrencySymbol(currencySymbol);
                Refresh();
            };
            _gameSettingsPanel.AuctionResultNotificationsChanged += SetAuctionResultNotificationsEnabled;
            _gameSettingsPanel.AutosaveChanged += SetAutosavePreference;
            AddChild(_gameSettingsPanel);
            _gameSettingsPanel.SetTransient(true);
            // The settings panel is seeded from the restored state; window.Size is read here,
            // after windowed-mode sizing has been applied.
            _gameSettingsPanel.SetWindowSize(window.Size, _windowPreference.IsCustom);
            _gameSettingsPanel.SetWindowSizeLocked(false);
            _gameSettingsPanel.SetUiScale(_windowPreference.UiScale);
            _gameSettingsPanel.SetWindowMode(_windowPreference.Mode);
            _gameSettingsPanel.SetDepthOfFieldStrength(_depthOfFieldStrength);
            _gameSettingsPanel.SetMapSurroundingsMode(_mapSurroundingsMode);
            _gameSettingsPanel.SetMusicVolume(_musicVolume);
            _gameSettingsPanel.SetSoundEffectsVolume(_soundEffectsVolume);
            _gameSettingsPanel.SetTrainBellScope(_trainBellScope);
            _gameSettingsPanel.SetLanguage(languageCode);
            _gameSettingsPanel.SetCurrencySymbol(currencySymbol);
            _gameSettingsPanel.SetAuctionResultNotificationsEnabled(
                _auctionResultNotificationsEnabled);
            _gameSettingsPanel.SetAutosavePreference(autosavePreference);

            _foundCompanyPanel = new FoundCompanyPanel();
            _foundCompanyPanel.FoundRequested += OnFoundCompanyRequested;
            _foundCompanyPanel.Transient = true;
            _foundCompanyPanel.Exclusive = false;
            _foundCompanyPanel.VisibilityChanged += RefreshTutorialPresentation;
            AddChild(_foundCompanyPanel);
            _foundCompanyPanel.SetTransient(true);

            EnsureOpeningCompanyAuctionPanel();

            // The tutorial overlay is a borderless, transparent, unfocusable window that starts
            // hidden and hosts the scenario guide.
            var tutorialWindow = new Window
            {
                Name = "TutorialOverlay",
                Title = "",
                Borderless = true,
                TransparentBg = true,
                Transient = false,
                Exclusive = false,
                Unfocusable = true,
                Unresizable = true,
                AlwaysOnTop = false,
                Size = new Vector2I(380, 300),
                Position = new Vector2I(400, 52),
                Visible = false
            };
            _tutorialWindow = tutorialWindow;
            AddChild(tutorialWindow);
            _scenarioGuidePanel = new ScenarioGuidePanel();
            _scenarioGuidePanel.DismissRequested += DismissScenarioGuide;
            tutorialWindow.AddChild(_scenarioGuidePanel);
            _scenarioGuidePanel.AttachToWindowHost(tutorialWindow);
            // Deferred so the overlay is repositioned to x 444 after this frame, replacing the
            // initial x of 400 while keeping y at 52.
            Callable.From(() =>
            {
                const int left = 444;
                tutorialWindow.Position = new Vector2I(left, 52);
            }).CallDeferred();
            _saveLoadPanel = new SaveLoadPanel();
            _saveLoadPanel.SaveRequested += SaveCurrentGame;
            _saveLoadPanel.LoadRequested += LoadSelectedSave;
            _saveLoadPanel.DeleteRequested += DeleteSelectedSave;
            AddChild(_saveLoadPanel);
            _saveLoadPanel.SetTransient(true);

            // ActionMode Press fires the button on mouse-down rather than on release.
            _foundCompanyButton = new Button
            {
                Name = "FoundCompanyButton",
                Text = "+ Found",
                CustomMinimumSize = new Vector2(104, 32),
                SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
                ActionMode = BaseButton.ActionModeEnum.Press,
                MouseDefaultCursorShape = CursorShape.PointingHand,
                TooltipText = "FOUND COMPANY\nChoose a name, headquarters, colour,\nshare price, and founder stake."
            };
            _foundCompanyButton.Pressed += OpenFoundCompanyPanel;
            companyCardHeader.AddChild(_foundCompanyButton);
            GameTheme.ApplyAccentButton(_foundCompanyButton);
            _foundCompanyButton.AddThemeFontSizeOverride("font_size", 11);

            // Simulation events are wired only after every panel they may update has been created.
            _simulation.DebugMessage += OnSimulationMessage;
            _simulation.AuctionLotResolved += QueueAuctionResultNotification;
            _simulation.CompanyInsolvencyNoticeRaised += ShowCompanyInsolvencyNotice;
            _simulation.PlayerInsolvencyNoticeRaised += ShowPlayerInsolvencyNotice;
            _simulation.MoneyMarkerRaised += marker => _worldView3D.ShowMoneyMarker(marker);
            _simulation.SimulationChanged += OnSimulationChanged;
            _simulation.YearEnded += WriteAiYearEndReports;
            _simulation.NewsIssueGenerated += OnNewsIssueGenerated;
            _simulation.ScenarioRegionsRevealed += OnScenarioRegionsRevealed;
            _simulation.EnableAiPlayers = true;
            _scoreHistoryPath = ProjectSettings.GlobalizePath(
                _isDemoMode ? "user://demo/score_history.json" : "user://score_history.json");
            _savesDirectory = ProjectSettings.GlobalizePath(
                _isDemoMode ? "user://demo/saves" : "user://saves");
            _campaignCheckpointPath = ProjectSettings.GlobalizePath(
                _isDemoMode ? "user://demo/saves/iron-road.json" : "user://saves/iron-road.json");
            // Score history is loaded from whichever path was chosen above.
            _scoreHistory = GameScoreHistory.Load(_scoreHistoryPath);

            BuildStartScreen();
            // A trailer run starts deferred; otherwise the language chooser appears when no
            // language was saved or --choose-language was given, so a saved language plus that
            // flag still shows the chooser; else the splash.
            if (_trailerCaptureOptions != null)
            {
                CallDeferred(nameof(StartTrailerCaptureFromCommandLine));
            }
            else if (!languageConfigured || forceLanguageChoice)
            {
                ShowFirstRunLanguageChooser(languageCode);
            }
            else
            {
                ShowStartupSplash();
            }
            // One final refresh so all panels built above display the initial state.
            Refresh();
        }
}
