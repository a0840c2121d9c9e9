/*
 * Part of the main game screen: it holds the screen's state and switches the map between its
 * interaction modes. _mode, _selectedCompanyId, _trackBuildStart, _trackWorksEdgeIds and
 * _mapRouteDraggedStopIndex are shared by every handler here. Choosing a company, directly or
 * through one of its trains, returns any other mode to Inspect. A map-route draft is abandoned
 * without restoring the route when the company changes, but restored when the player cancels.
 * Cancel undoes one step at a time: a stop drag first, then a route draft, then any other mode.
 * Hover and hover-cleared use the same split: route stop preview, track-works preview, or a priced
 * track route.
 */
using Godot;
using ValteBex.Auctions;
using ValteBex.Core;
using ValteBex.Commands;
using ValteBex.Diagnostics;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.World;
using ValteBex.Localization;
using ValteBex.Campaign;
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using ValteBex.Trains;
using ValteBex.Scenarios;

namespace ValteBex.UI;

public partial class Main : Control
{
    /// <summary>
    /// Option ids for AI personality choices, kept negative.
    /// </summary>
    private const int VariedAiPersonalityId = -1000;
    private const int CustomAiChoiceId = -1001;
    private const float StartHeaderSideWidth = 328.0f;
    private const int MaxMessageLogEntries = 80;
    private const double SimulationRatePerDisplayedSpeed = 1.2f;
    /// <summary>
    /// 3000 seconds is 50 minutes.
    /// </summary>
    private const double ExhibitionIdleSeconds = 3000d;

    /// <summary>
    /// Decides what hovering and cancelling on the map do. Inspect is the resting mode that cancel
    /// and company changes fall back to.
    /// </summary>
    private enum InteractionMode
    {
        Inspect,
        LayTrack,
        BuyCity,
        TrackWorks,
        BuildStation,
        BuildWarehouse,
        MapRoute,
    }

    /// <summary>
    /// Console, idle-timer and trailer-capture state. It is declared here, but nothing in these
    /// handlers reads it.
    /// </summary>
    private int _consoleQuitState;
    private bool _consoleCancelHandlerRegistered;
    private bool _quitScheduled;
    private double _secondsSinceUserActivity;
    private bool _isDemoMode;
    private TrailerCaptureOptions? _trailerCaptureOptions;
    private double _trailerCaptureElapsed;
    private bool _trailerCaptureStarted;
    private bool _trailerScreenshotSaved;
    private bool _trailerActionTriggered;
    private TrailerWorldShotSetup? _trailerShotSetup;
    private uint _configuredDemoAppId;
    /// <summary>
    /// Null until a company is chosen. LayTrack hover previews need it and clear the preview while
    /// it is null.
    /// </summary>
    private Guid? _selectedCompanyId;
    /// <summary>
    /// First hex of a track draft. It is cleared on every company selection and on cancel, so a
    /// draft never carries over to a different company.
    /// </summary>
    private HexCoordinate? _trackBuildStart;
    private TrackConstructionMode _trackConstructionMode = TrackConstructionMode.LayTrack;
    private TrackWorksActionBar _trackWorksActionBar = null!;
    private MapRouteActionBar _mapRouteActionBar = null!;
    /// <summary>
    /// Index of the route stop being dragged while an existing route is edited. While it is set,
    /// hovering previews the moved stop and cancel only drops the drag.
    /// </summary>
    private int? _mapRouteDraggedStopIndex;
    private VBoxContainer _companyCards = null!;
    private VBoxContainer _rightColumn = null!;
    private Control _companyCardsGroupSpacer = null!;
    private Label _companiesHeaderCount = null!;
    private Control _rivalCompaniesHeader = null!;
    private PanelContainer _rivalCompaniesPanel = null!;
    private VBoxContainer _rivalCompanyCards = null!;
    private HexCoordinate? _selectedHex;
    private HexCoordinate? _selectedCycleHex;
    private int _selectedCycleIndex;
    private HBoxContainer _selectionCycleControls = null!;
    private Button _previousSelectionButton = null!;
    private Button _nextSelectionButton = null!;
    private Label _selectionCycleLabel = null!;
    private HexSelectionItem? _selectedPersistentItem;
    private RichTextLabel _playersText = null!;
    private RichTextLabel _citiesText = null!;
    private RichTextLabel _messageLogText = null!;
    private PanelContainer _selectedCompanyServicesPanel = null!;
    private Label _selectedCompanyServicesTitle = null!;
    private VBoxContainer _selectedCompanyServicesList = null!;
    private PanelContainer _contractTrackerPanel = null!;
    private Label _contractTrackerTitle = null!;
    private TabContainer _contractTrackerTabs = null!;
    private VBoxContainer _watchedContractTrackerList = null!;
    private VBoxContainer _privateContractTrackerList = null!;
    private HBoxContainer _playerCashStatusBar = null!;
    private HBoxContainer _playerCashStatusContent = null!;
    private Label _fpsLabel = null!;
    private Label _musicTrackLabel = null!;
    private PerformanceHitchLogWriter? _performanceHitchLogWriter;
    private RichTextLabel _selectedHexText = null!;
    private SelectionPreview _selectionPreview = null!;
    private SelectionCameraPanel _selectionCameraPanel = null!;
    private SlidingDrawerHost _leftDrawerHost = null!;
    private Control _railcamFloatingHost = null!;
    private Label _railcamResizeGrip = null!;
    private bool _railcamFloating;
    private bool _railcamResizeDragging;
    private string? _dismissedRailcamTarget;
    private string? _lastRailcamDrawerTarget;
    private Button _findSelectionButton = null!;
    private Button _serviceSelectionButton = null!;
    private Button _routeMapSelectionButton = null!;
    private Button _buildWarehouseButton = null!;
    private Button _stationActionButton = null!;
    private LineEdit _warehouseNameEditor = null!;
    private TrainOverviewPanel _trainOverviewPanel = null!;
    private PlayerOverviewPanel _playerOverviewPanel = null!;
    private CitiesOverviewPanel _citiesOverviewPanel = null!;
    private FactoriesOverviewPanel _factoriesOverviewPanel = null!;
    private Button _factoriesButton = null!;
    private PublicContractsPanel _publicContractsPanel = null!;
    private RailwayExchangePanel _railwayExchangePanel = null!;
    private AdvisorPanel _advisorPanel = null!;
    private HistoryOverviewPanel _historyOverviewPanel = null!;
    private RailwayHandbookPanel _railwayHandbookPanel = null!;
    private CompanyOverviewPanel _companyOverviewPanel = null!;
    private MergerVotePanel _mergerVotePanel = null!;
    private ShareTradingPanel _shareTradingPanel = null!;
    private StockMarketPanel _stockMarketPanel = null!;
    private GameSettingsPanel _gameSettingsPanel = null!;
    private FoundCompanyPanel _foundCompanyPanel = null!;
    private CelebrationPanel _celebrationPanel = null!;
    private FactoryInvestmentNoticePanel _factoryInvestmentNoticePanel = null!;
    private FactoryMailPanel _factoryMailPanel = null!;
    private Window? _firstRequestIntroductionDialog;
    private bool _firstRequestIntroductionShown;
    private Window? _firstProspectusIntroductionDialog;
    private bool _firstProspectusIntroductionShown;
    private PendingLoanCelebration? _pendingLoanCelebration;
    private PendingCapitalCelebration? _pendingCapitalCelebration;
    private PendingCompanyFoundingCelebration? _pendingCompanyFoundingCelebration;
    private OpeningCompanyAuctionPanel _openingCompanyAuctionPanel = null!;
    private ScenarioGuidePanel _scenarioGuidePanel = null!;
    private Window? _tutorialWindow;
    private Tween? _tutorialPositionTween;
    private Button _foundCompanyButton = null!;
    private Button _auctionButton = null!;
    private Button _advisorButton = null!;
    private Button _companiesNavigationButton = null!;
    private Button _playersNavigationButton = null!;
    private Button _contractsNavigationButton = null!;
    private TopNavigationBlind _topNavigationBlind = null!;
    private Label _humanCashTopLabel = null!;
    private PlayerFinancialStatusBadge _playerFinancialStatusBadge = null!;
    private Button _playPauseButton = null!;
    private RailTimeControlPanel _speedControlsContainer = null!;
    private PanelContainer _gameplayToast = null!;
    private Label _gameplayToastLabel = null!;
    private Tween? _gameplayToastTween;
    private bool _pauseToastActive;
    private Vector2 _pauseToastDragOffset;
    private Control _startScreen = null!;
    private MarginContainer _startScreenOuterMargin = null!;
    private PanelContainer _startScreenContentPanel = null!;
    private VBoxContainer _startScreenForm = null!;
    private Control _splashScreen = null!;
    private Tween? _splashTween;
    private bool _splashDismissing;
    private Control _languageChooserOverlay = null!;
    private bool _controllerFocusNavigationActive;
    private bool _controllerMapNavigationActive;
    private Control? _lastRecoveredControllerFocus;
    /// <summary>
    /// Millisecond timestamps and deadlines used to tell pointer and controller input apart. They
    /// are ulong and never negative.
    /// </summary>
    private ulong _suppressPointerClickUntilMilliseconds;
    private ulong _suppressControllerAcceptUntilMilliseconds;
    private ulong _suppressRightPointerClickUntilMilliseconds;
    private ulong _lastPointerPressMilliseconds;
    private ulong _lastRightPointerPressMilliseconds;
    private ulong _lastPointerMotionMilliseconds;
    private ulong _suppressControllerBumperWheelUntilMilliseconds;
    private ulong _suppressControllerWarpMotionUntilMilliseconds;
    private ulong _ignoreControllerWarpFeedbackUntilMilliseconds;
    private ulong _suppressControllerUiAxisUntilMilliseconds;
    private JoyAxis _lastControllerUiAxis = JoyAxis.Invalid;
    private int _lastControllerUiAxisDirection;
    private bool _suppressPointerLeftButtonSequence;
    private bool _suppressPointerRightButtonSequence;
    private bool _injectingControllerPointerClick;
    private bool _injectingControllerPointerMotion;
    private bool _rightTriggerPointerPressed;
    private bool _rightTriggerDispatchedPointerPress;
    private bool _rightTriggerMapRotationActive;
    private ulong _rightTriggerPressedAtMilliseconds;
    private bool _controllerPointerActive;
    private bool _controllerPointerPositionValid;
    private Vector2 _controllerPointerPosition;
    private ControllerSupport.PointerTarget? _controllerHoverTarget;
    private ControllerSupport.PointerTarget? _controllerPointerCapture;
    private ControllerSupport.PointerTarget? _pointerActivationCapture;
    private bool _handlingEmbeddedControllerInput;
    private Control _gameOverOverlay = null!;
    private Control _finishedGameInspectionControls = null!;
    private Control _legacyUpgradeOverlay = null!;
    private Control _campaignMapOverlay = null!;
    private CampaignMapView _campaignMapView = null!;
    private VBoxContainer _campaignNodeDetail = null!;
    private Label _campaignBankLabel = null!;
    private Label _campaignProgressLabel = null!;
    private Label _campaignRerollLabel = null!;
    private Button _campaignStartNodeButton = null!;
    private OptionButton _startProfileSelect = null!;
    private Button _startPortraitButton = null!;
    private ImageTexture? _startCompactPortraitTexture;
    private VBoxContainer _startHomePage = null!;
    private VBoxContainer _startSetupPage = null!;
    private TextureRect _startHeaderLogo = null!;
    private PanelContainer _startAccountShell = null!;
    private MarginContainer _startScreenContentMargin = null!;
    private Label _startVersionLabel = null!;
    private Label _startSetupTitle = null!;
    private Label _startSetupSubtitle = null!;
    private PanelContainer _startSetupHeaderFrame = null!;
    private MarginContainer _startSetupHeaderMargin = null!;
    private TextureRect _startSetupModeIcon = null!;
    private VBoxContainer _startModeFields = null!;
    private Control _startIronRoadOverview = null!;
    private Control _startSandboxCreationPanel = null!;
    private CampaignScenarioPreview _startSandboxMapPreview = null!;
    private Label _startSandboxMapPreviewStatus = null!;
    private Label _startSandboxPreviewTitle = null!;
    private Label _startSandboxPreviewDescription = null!;
    private Label _startSandboxPreviewMeta = null!;
    private Label _startSandboxSizeValue = null!;
    private Label _startSandboxTownsValue = null!;
    private Label _startSandboxPortsValue = null!;
    private Label _startSandboxIndustriesValue = null!;
    private Label _startSandboxTerrainValue = null!;
    private Label _startSandboxBalanceValue = null!;
    private Button _startSandboxRandomMapButton = null!;
    private Button _startSandboxCustomiseMapButton = null!;
    private Button _startSandboxSavedMapButton = null!;
    private Button _startSandboxLoadedMapButton = null!;
    private OptionButton _startSandboxMapDisplay = null!;
    private SpinBox _startSandboxSeedDisplay = null!;
    private OptionButton _startSandboxTownStyleDisplay = null!;
    private SpinBox _startSandboxAiCountDisplay = null!;
    private OptionButton _startSandboxAiDifficultyDisplay = null!;
    private OptionButton _startSandboxAiPersonalityDisplay = null!;
    private Label _startSandboxAiDifficultyDescription = null!;
    private Label _startSandboxAiPersonalityDescription = null!;
    private CheckBox _startSandboxAuctionDisplay = null!;
    private CheckBox _startSandboxAdvisorDisplay = null!;
    private PanelContainer _startOptionsPanel = null!;
    private MarginContainer _startOptionsMargin = null!;
    private VBoxContainer _startOptionsContent = null!;
    private Label _startOptionsHeading = null!;
    private OptionButton _startSandboxSourceSelect = null!;
    private OptionButton _startScenarioSelect = null!;
    private OptionButton _startCampaignSelect = null!;
    private VBoxContainer _startCampaignScenarioList = null!;
    private Label _startScenarioTitleLabel = null!;
    private Label _startScenarioDescriptionLabel = null!;
    private RichTextLabel _startScenarioMetaLabel = null!;
    private Control _startMedalGoals = null!;
    private Label _startBronzeMedalGoalLabel = null!;
    private Label _startSilverMedalGoalLabel = null!;
    private Label _startGoldMedalGoalLabel = null!;
    private Control _startScenarioDetailPanel = null!;
    private CampaignScenarioPreview _startMapPreview = null!;
    private Label _startMapPreviewStatus = null!;
    private PanelContainer _startScenarioArtworkFrame = null!;
    private TextureRect _startScenarioArtwork = null!;
    private string? _startMapPreviewKey;
    private GameScenario? _startDailyScenario;
    private string? _startDailyScenarioKey;
    private OptionButton _startCityNameStyleSelect = null!;
    private SpinBox _startSandboxAiCountInput = null!;
    private OptionButton _startSandboxAiDifficultySelect = null!;
    private OptionButton _startSandboxAiPersonalitySelect = null!;
    private SandboxAiConfigurationPanel _sandboxAiConfigurationPanel = null!;
    private SandboxAdvancedSetupPanel _sandboxAdvancedSetupPanel = null!;
    private SandboxMapConfigurationPanel _sandboxMapConfigurationPanel = null!;
    private SandboxMapSelectionPanel _sandboxMapSelectionPanel = null!;
    private SandboxMapGenerationSettings? _sandboxMapGenerationSettings;
    private string? _sandboxLoadedMapPath;
    private int _sandboxMapSettingsRevision;
    private Control _startSandboxAiBulkSettings = null!;
    private Label _startSandboxAiCustomSummary = null!;
    private Button _startSandboxAiCustomButton = null!;
    private CheckBox _startAdvisorModeToggle = null!;
    private CheckBox _startGuidedStartToggle = null!;
    private CheckBox _startCompanyAuctionToggle = null!;
    private OptionButton _startMapSelect = null!;
    private SpinBox _startRandomSeedInput = null!;
    private Label _startStatusLabel = null!;
    private HBoxContainer _startSetupStatusRow = null!;
    private HBoxContainer _startScenarioRecordsRow = null!;
    private Label _startLocalHighScoreValue = null!;
    private Label _startGlobalHighScoreValue = null!;
    private string _startScenarioLeaderboardName = string.Empty;
    private Button _startBackButton = null!;
    private Button _startButton = null!;
    private Control _startSandboxSourceField = null!;
    private Control _startScenarioField = null!;
    private Control _startCampaignField = null!;
    private Control _startCampaignScenariosField = null!;
    private Control _startMapPathField = null!;
    private Control _startSeedField = null!;
    private Control _startCityNameStyleField = null!;
    private Control _startSandboxAiCountField = null!;
    private Control _startSandboxAiDifficultyField = null!;
    private Control _startSandboxAiPersonalityField = null!;
    private Control _startAdvisorModeField = null!;
    private Control _startGuidedStartField = null!;
    private Control _startCompanyAuctionField = null!;
    private Window? _highScoresPanel;
    private string? _preferredScoreModeFilter;
    private string? _preferredScoreScenarioFilter;
    private string? _newlyAchievedLeaderboardEntryKey;
    private GameScenario? _currentReplayScenario;
    private string? _currentDailyDate;
    private bool _currentScoreRecorded;
    private Button _loadGameButton = null!;
    private SaveLoadPanel _saveLoadPanel = null!;
    private MultiplayerSetupPanel _multiplayerSetupPanel = null!;
    private MultiplayerLobbyNetwork _multiplayerLobbyNetwork = null!;
    private string _localMultiplayerPlayerName = string.Empty;
    private bool _multiplayerSnapshotPending;
    private bool _applyingMultiplayerSnapshot;
    private double _multiplayerSnapshotElapsed;
    private double _multiplayerClockSyncElapsed;
    private Window? _multiplayerDropoutDialog;
    private Window? _auctionResultDialog;
    private Guid? _lastObservedLiveAuctionLotId;
    private Window? _cargoWarningDialog;
    private AudioStreamPlayer _musicPlayer = null!;
    private AudioStreamPlayer _openingAuctionTickPlayer = null!;
    private AudioStreamPlayer _openingAuctionPriceDropPlayer = null!;
    private AudioStreamPlayer _openingAuctionHammerPlayer = null!;
    private AudioStreamPlayer _trainAcquisitionWhistlePlayer = null!;
    private bool _openingAuctionAudioInitialized;
    /// <summary>
    /// Starts at Complete, the phase the opening auction is in when none is running.
    /// </summary>
    private OpeningAuctionPhase _previousOpeningAuctionPhase = OpeningAuctionPhase.Complete;
    private Guid? _previousOpeningAuctionCompanyId;
    private int _previousOpeningAuctionSecond = -1;
    private decimal _previousOpeningAuctionPrice;
    private int _musicPlaylistIndex;
    private string? _lastMusicTrack;
    private TrainBellScope _trainBellScope;
    private bool _multiplayerSpeedConflict;
    /// <summary>
    /// Starts at 1.0, the normal speed request, before any multiplayer change.
    /// </summary>
    private double _localMultiplayerSpeedRequest = 1.0d;
    private StartGameMode _selectedStartGameMode = StartGameMode.Sandbox;
    private string? _selectedCampaignScenarioPath;
    private bool _selectedCampaignScenarioUnlocked;
    private ScrollContainer _startCampaignJourneyScroll = null!;
    private Control? _selectedCampaignJourneyCard;
    private LegacyCompanyProfile? _campaignProfile;
    private RogueliteCampaignRun? _campaignRun;
    private string? _selectedCampaignNodeId;
    private decimal _lastCampaignBanked;
    private bool _campaignNodeOutcomeRecorded;
    private bool _debugIronRoadRun;
    private bool _gameStarted;
    private bool _scenarioBriefingOpen;
    private bool _startWorldBuildInProgress;
    private bool _openingCompanyAuctionWasActive;
    private bool _gameOverShown;
    private double _servicePanelRefreshElapsed;
    private double _auctionPanelRefreshElapsed;
    private bool _presidencyBaselineEstablished;
    private string? _tutorialAutoPositionKey;
    private string? _lastServicePanelSignature;
    private double _fpsRefreshElapsed;
    private string? _lastPlayerCashStatusSignature;
    private ImageTexture _trackLayingCursor = null!;
    private ImageTexture _tunnelConstructionCursor = null!;
    private ImageTexture _majorBridgeConstructionCursor = null!;
    private ImageTexture _warehouseConstructionCursor = null!;
    private ImageTexture _stationConstructionCursor = null!;
    private Vector2I? _recentlyAppliedWindowSize;
    private ulong _windowSizeAppliedAt;
    private MainWindowPreference? _displayChangeBaseline;
    private ConfirmationDialog _displayConfirmationDialog = null!;
    private ConfirmationDialog _scenarioVictoryDecisionDialog = null!;
    private Godot.Timer _displayConfirmationTimer = null!;
    private int _displayConfirmationSecondsRemaining;
    private bool _revertingDisplayChange;
    /// <summary>
    /// The window has this many seconds, here 10, for the player to confirm a display change before
    /// it is reverted.
    /// </summary>
    private const int DisplayConfirmationSeconds = 10;
    private bool _windowPositionSavePending;
    private double _windowPositionSaveElapsed;
    private Vector2I _lastObservedWindowPosition;
    /// <summary>
    /// Keys that name the sliding drawers. Each must differ from the others, because they tell the
    /// drawers apart.
    /// </summary>
    private const string InspectDrawerKey = "inspect";
    private const string RailcamDrawerKey = "railcam";
    private const string ServicesDrawerKey = "services";
    private const string ContractsDrawerKey = "contracts";
    private const string MailDrawerKey = "mail";
    private const string DispatchDrawerKey = "dispatch";
    /// <summary>
    /// Facility ids of the company card's construction menu, beside the track construction modes.
    /// </summary>
    private const int StationConstructionModeId = 100;
    /// <summary>
    /// Follows the station id 100, so the two facility entries stay distinct from each other.
    /// </summary>
    private const int WarehouseConstructionModeId = 101;
    private WorldView3D _worldView3D = null!;
    private Control _world3DContainer = null!;
    private Button _nextExhibitionTrainButton = null!;
    private Button _cleanPresentationButton = null!;
    private bool _presentationCleanView;
    private bool _presentationUiHidden;
    private IReadOnlyDictionary<string, GameScenario>? _scoreScenariosByName;
    private InteractionMode _mode = InteractionMode.Inspect;
    private ScenarioPlaytestLog _scenarioPlaytestLog = null!;
    private bool _telemetryWasPlaying;
    private ulong _nextTelemetryDataAt;
    private OptionButton _scenarioAiLevel = null!;
    private VBoxContainer _scenarioAiLevelPanel = null!;
    private Button _scenarioAiCustomiseButton = null!;
    private SandboxAiConfigurationPanel _scenarioAiConfigurationPanel = null!;
    private GameScenario? _scenarioAiCurrentScenario;
    private string? _scenarioAiLevelSelectionKey;

    /// <summary>
    /// True when demo mode was switched on at runtime, or when the running build carries the
    /// "valtebex_demo" feature tag that OS.HasFeature reports. Either one is enough.
    /// </summary>
    private bool IsDemoRestricted => _isDemoMode || OS.HasFeature("valtebex_demo");

    /// <summary>
    /// Selects a company by id. If a different company is picked while a route is being drawn, the
    /// draft is dropped first; then any non-Inspect mode is reset. Picking the same company again
    /// keeps the mode but still clears the track start.
    /// </summary>
    private void SelectCompany(Guid companyId)
    {
        // The comparison only matters when the id differs. CancelMapRouteForModeChange leaves
        // _mode at Inspect, so for MapRoute the next block is skipped and only the route is torn
        // down.
        if (_mode == InteractionMode.MapRoute && _selectedCompanyId != companyId)
        {
            CancelMapRouteForModeChange();
        }

        // Track works and track laying belong to the old company. Their selected edges and cursor
        // are cleared so that no actions are offered for another company's track.
        if (_mode is not InteractionMode.Inspect && _selectedCompanyId != companyId)
        {
            _mode = InteractionMode.Inspect;
            _trackWorksEdgeIds.Clear();
            UpdateTrackLayingCursor();
            RefreshTrackWorksActionBar();
        }

        _selectedCompanyId = companyId;
        // Cleared even when the same company is selected again, so a half-chosen track start is
        // always lost on reselection.
        _trackBuildStart = null;
        // Goes to Godot's output log only; nothing on screen shows this text.
        GD.Print($"Selected company: {companyId}");
        RefreshCompanies();
    }

    /// <summary>
    /// Selects the company that owns a train. Unlike SelectCompany, it does nothing at all when
    /// that company is already selected: the track start, mode and company list stay as they are.
    /// </summary>
    private void SelectTrainCompany(CompanyTrain train)
    {
        if (_selectedCompanyId == train.CompanyId)
        {
            return;
        }

        // The early return above guarantees the company is changing here, so this needs no id
        // check. A route draft is still dropped without restoring the original.
        if (_mode == InteractionMode.MapRoute)
        {
            CancelMapRouteForModeChange();
        }

        // Reached for TrackWorks, LayTrack and the other building modes; MapRoute has already been
        // set to Inspect by the call above.
        if (_mode is not InteractionMode.Inspect)
        {
            _mode = InteractionMode.Inspect;
            _trackWorksEdgeIds.Clear();
            UpdateTrackLayingCursor();
            RefreshTrackWorksActionBar();
        }

        _selectedCompanyId = train.CompanyId;
        _trackBuildStart = null;
        RefreshCompanies();
    }

    /// <summary>
    /// Delegates to the id overload and then logs the company's name. RefreshCompanies therefore
    /// runs twice, once inside SelectCompany(Guid) and once here; the selected hex panel is
    /// refreshed as well.
    /// </summary>
    private void SelectCompany(Company company)
    {
        SelectCompany(company.Id);
        GD.Print($"Selected company: {company.Name}");
        RefreshCompanies();
        RefreshSelectedHex();
    }

    /// <summary>
    /// Cancels in steps. In MapRoute, an active stop drag is undone first and the draft stays open;
    /// a second cancel abandons the whole draft and restores the route being edited. Every other
    /// mode falls through to a full reset to Inspect.
    /// </summary>
    private void OnCancelRequested()
    {
        // A track draft being abandoned is closed in the playtest log as "track_build_cancelled"
        // before the mode is reset below.
        if (_mode == InteractionMode.LayTrack)
        {
            PlaytestLog.EndDraft(_simulation.State, "track", "track_build_cancelled", _selectedCompanyId);
        }

        if (_mode == InteractionMode.MapRoute)
        {
            // Esc during a drag only puts the stop back. The route draft and MapRoute mode are
            // kept, so the player can keep editing.
            if (_mapRouteDraggedStopIndex is not null)
            {
                _mapRouteDraggedStopIndex = null;
                _worldView3D.CancelRouteStopDrag();
                RefreshMapRoutePreview();
                RefreshMapRouteActionBar();
                AddGameMessage(GameLocalization.Text("TRAIN_ROUTE_MAP_DRAG_CANCELLED"));
                return;
            }

            // Both values are read before the draft is cancelled, because the message after the
            // cancel needs them.
            bool wasEditing = _trainOverviewPanel.IsMapRouteEditingExisting;
            string editName = _trainOverviewPanel.MapRouteDraftName;
            // restoreOriginal is true here, so an edited route goes back to its saved stops. A
            // mode change instead passes false.
            _trainOverviewPanel.CancelMapRouteDraft(restoreOriginal: true);
            _mode = InteractionMode.Inspect;
            _worldView3D.SetRouteDraftingActive(false);
            _worldView3D.ClearRouteDraftPreview();
            RefreshMapRouteActionBar();
            // The named message is used only when an existing route was being edited and its name
            // isn't blank. A new route, or a blank name, gets the generic message.
            AddGameMessage(wasEditing && !string.IsNullOrWhiteSpace(editName)
                ? GameLocalization.Format("TRAIN_ROUTE_MAP_EDIT_CANCELLED", editName)
                : GameLocalization.Text("TRAIN_ROUTE_MAP_CANCELLED"));
            // Returns before the generic reset, so _trackWorksEdgeIds and _trackBuildStart are not
            // touched when a route draft ends.
            return;
        }

        // Generic path for Inspect, LayTrack, TrackWorks and the building modes: it drops the
        // selected track-works edges, the start hex and the route preview, then redraws the cursor
        // and the selection panel.
        _mode = InteractionMode.Inspect;
        _trackWorksEdgeIds.Clear();
        _trackBuildStart = null;
        _worldView3D.ClearTrackRoutePreview();
        UpdateTrackLayingPresentation();
        RefreshSelectedHex();
    }

    /// <summary>
    /// Resets an existing route's draft to its saved state. It only works in MapRoute while editing
    /// an existing route.
    /// </summary>
    private void OnMapRouteEditResetRequested()
    {
        // The reset itself happens inside this condition. Because of short-circuit evaluation,
        // ResetMapRouteDraft is called only when the first two checks pass. When it returns false,
        // no drag or preview state is touched.
        if (_mode != InteractionMode.MapRoute ||
            !_trainOverviewPanel.IsMapRouteEditingExisting ||
            !_trainOverviewPanel.ResetMapRouteDraft())
        {
            return;
        }

        // Any drag in progress refers to the stops before the reset, so it is dropped before the
        // preview is rebuilt.
        _mapRouteDraggedStopIndex = null;
        _worldView3D.CancelRouteStopDrag();
        RefreshMapRoutePreview();
        RefreshMapRouteActionBar();
    }

    /// <summary>
    /// Quietly ends a route draft when the player moves to something else. No message is posted.
    /// restoreOriginal is false, unlike the Esc path. It does nothing outside MapRoute, so callers
    /// may call it without checking.
    /// </summary>
    private void CancelMapRouteForModeChange()
    {
        if (_mode != InteractionMode.MapRoute)
        {
            return;
        }

        _trainOverviewPanel.CancelMapRouteDraft(restoreOriginal: false);
        _mapRouteDraggedStopIndex = null;
        _mode = InteractionMode.Inspect;
        _worldView3D.SetRouteDraftingActive(false);
        _worldView3D.ClearRouteDraftPreview();
        RefreshMapRouteActionBar();
    }

    /// <summary>
    /// Opens the actions for the selected track sections, but only in TrackWorks mode.
    /// </summary>
    private void OnTrackWorksActionsRequested()
    {
        if (_mode != InteractionMode.TrackWorks)
        {
            return;
        }

        // With no sections selected there is nothing to act on, so the request becomes a cancel
        // and returns the map to Inspect.
        if (_trackWorksEdgeIds.Count == 0)
        {
            OnCancelRequested();
            return;
        }

        ShowTrackWorksActions();
    }

    /// <summary>
    /// Hover preview for two modes. In MapRoute mode it shows which route stops the hovered hex
    /// offers. In LayTrack mode it prices and checks a track route from _trackBuildStart to the
    /// hovered hex. In TrackWorks mode the selection preview is redrawn. In any other mode, or
    /// before a start hex or company is chosen, it clears the track preview.
    /// </summary>
    private void OnTrackHexHovered(int q, int r)
    {
        if (_mode == InteractionMode.MapRoute)
        {
            // Stop choices for the hovered hex set the status text. For example, 0 choices gives
            // the "no stop" text, 1 gives that stop's own label, and 3 gives the multiple-stops
            // text with 3 filled in.
            var hovered = new HexCoordinate(q, r);
            var candidates = _trainOverviewPanel.GetMapRouteStopChoices(hovered);
            string status = candidates.Count switch
            {
                0 => GameLocalization.Text("TRAIN_ROUTE_MAP_NO_STOP"),
                1 => candidates[0].Label,
                _ => GameLocalization.Format("TRAIN_ROUTE_MAP_MULTIPLE_STOPS", candidates.Count),
            };
            // The drag preview is shown only when an existing route is being edited, a stop is
            // being dragged, and the hovered hex offers at least one stop. Otherwise the current
            // route locations are drawn unchanged. The third argument marks the hex as usable when
            // there is any choice.
            _worldView3D.SetRouteDraftPreview(
                _trainOverviewPanel.IsMapRouteEditingExisting &&
                    _mapRouteDraggedStopIndex is int draggedStopIndex &&
                    candidates.Count > 0
                    ? _trainOverviewPanel.GetMapRouteDragPreviewLocations(draggedStopIndex, hovered)
                    : _trainOverviewPanel.MapRouteLocations,
                hovered,
                candidates.Count > 0,
                status);
            return;
        }

        // Track works redraws its own selection preview and ignores which hex is hovered.
        if (_mode == InteractionMode.TrackWorks)
        {
            UpdateTrackWorksPreview();
            return;
        }

        // Every other mode, a LayTrack draft without a start hex, or a missing company clears the
        // preview. The patterns bind start and companyId for the code below.
        if (_mode != InteractionMode.LayTrack ||
            _trackBuildStart is not HexCoordinate start ||
            _selectedCompanyId is not Guid companyId)
        {
            _worldView3D.ClearTrackRoutePreview();
            return;
        }

        var end = new HexCoordinate(q, r);
        // Holding Shift while hovering is passed straight to the route search. The current
        // construction mode decides what kind of track is priced.
        var preview = _simulation.State.FindTrackRoute(
            companyId,
            start,
            end,
            Input.IsKeyPressed(Key.Shift),
            _trackConstructionMode);
        // The company may not be found. In that case the preview below is marked as unaffordable
        // rather than failing.
        var company = _simulation.State.Companies.FirstOrDefault(candidate => candidate.Id == companyId);
        // A warning is built only when the route search names a city at its connection limit. The
        // message gets the localized city name, that city's current connection count and 2.
        string? warning = preview.ConnectionLimitCityName is null
            ? null
            : GameLocalization.Format(
                "TRACK_PREVIEW_CITY_CONNECTION_LIMIT",
                GameLocalization.DomainText(preview.ConnectionLimitCityName),
                preview.ExistingCityConnections,
                2);
        // Records the draft in the playtest log under "track". Both a started and a changed event
        // name are passed, with the endpoints, mode, cost, validity and edge pairs of this
        // preview.
        PlaytestLog.ObserveDraft(
            _simulation.State,
            "track",
            "track_preview_started",
            "track_preview_changed",
            new
            {
                start,
                end,
                mode = _trackConstructionMode,
                cost = preview.TotalCost,
                valid = preview.IsValid,
                edges = preview.Edges.Select(edge => new { a = edge.A, b = edge.B }).ToArray(),
            },
            companyId);
        // Affordable means the treasury is at least the total cost. For example, a treasury of 500
        // covers a cost of exactly 500 but not 501. The next two flags come from the construction
        // mode: whether it builds double track, and whether its structure is a tunnel.
        _worldView3D.SetTrackRoutePreview(
            preview.Edges,
            preview.TotalCost,
            preview.IsValid,
            company is not null && company.Treasury >= preview.TotalCost,
            _trackConstructionMode.BuildsDoubleTrack(),
            _trackConstructionMode.StructureMode() == TrackConstructionMode.BuildTunnel,
            warning);
    }

    /// <summary>
    /// Mirrors the hover split when the pointer leaves the map. MapRoute keeps the drafted stops
    /// visible but removes the hovered hex, its usable flag and its status. TrackWorks redraws its
    /// preview. Every other mode drops the track preview.
    /// </summary>
    private void OnTrackHoverCleared()
    {
        if (_mode == InteractionMode.MapRoute)
        {
            _worldView3D.SetRouteDraftPreview(
                _trainOverviewPanel.MapRouteLocations,
                null,
                false,
                null);
        }
        else if (_mode == InteractionMode.TrackWorks)
        {
            UpdateTrackWorksPreview();
        }
        else
        {
            _worldView3D.ClearTrackRoutePreview();
        }
    }
}
