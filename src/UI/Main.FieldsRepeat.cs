/*
 * Holds the per-instance state of the Main control as field declarations only, with no methods.
 * The fields are nullable references to Godot nodes, windows, tweens, textures and audio players,
 * and they stay null until assigned. Alongside them sit flags, counters, timestamps and cached
 * strings, each with its starting value. Every field is private to the partial class Main, so all
 * of Main's methods share this single set of state and must null-check the nullable references
 * before use.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using Godot;
using ValteBex.Auctions;
using ValteBex.Core;
using ValteBex.Map;
using ValteBex.News;
using ValteBex.Rendering;
using ValteBex.Trains;

namespace ValteBex.UI;

public partial class Main : Control
{
    /// <summary>
    /// An int with no initializer, so it starts at 0.
    /// </summary>
    private int _consoleQuitState;
    private bool _consoleCancelHandlerRegistered;
    /// <summary>
    /// Unlike the other flags here, this one is initialized to true rather than left at false.
    /// </summary>
    private bool _isOpen = true;
    private bool _quitScheduled;
    private double _secondsSinceUserActivity;
    private bool _isDemoMode;
    private double _trailerCaptureElapsed;
    private bool _trailerCaptureStarted;
    private bool _trailerScreenshotSaved;
    private bool _trailerActionTriggered;
    /// <summary>
    /// Declared uint, so it can never hold a negative value; it starts at 0.
    /// </summary>
    private uint _configuredDemoAppId;

    /// <summary>
    /// Starts at TrackConstructionMode.None instead of the enum's implicit zero value, which makes
    /// the initial mode explicit.
    /// </summary>
    private TrackConstructionMode _trackConstructionMode = TrackConstructionMode.None;
    private TrackWorksActionBar? _trackWorksActionBar;
    private MapRouteActionBar? _mapRouteActionBar;
    private VBoxContainer? _companyCards;
    private VBoxContainer? _rightColumn;
    private Control? _companyCardsGroupSpacer;
    private Label? _companiesHeaderCount;
    private Control? _rivalCompaniesHeader;
    private PanelContainer? _rivalCompaniesPanel;
    private VBoxContainer? _rivalCompanyCards;
    /// <summary>
    /// Starts at -1, a value that no zero-based position can take, so a freshly constructed Main
    /// holds no cycle position.
    /// </summary>
    private int _selectedCycleIndex = -1;
    private HBoxContainer? _selectionCycleControls;
    private Button? _previousSelectionButton;
    private Button? _nextSelectionButton;
    private Label? _selectionCycleLabel;
    private RichTextLabel? _playersText;
    private RichTextLabel? _citiesText;
    private RichTextLabel? _messageLogText;
    private PanelContainer? _selectedCompanyServicesPanel;
    private Label? _selectedCompanyServicesTitle;
    private VBoxContainer? _selectedCompanyServicesList;
    private PanelContainer? _contractTrackerPanel;
    private Label? _contractTrackerTitle;
    private TabContainer? _contractTrackerTabs;
    private VBoxContainer? _watchedContractTrackerList;
    private VBoxContainer? _privateContractTrackerList;
    /// <summary>
    /// Initialized to string.Empty rather than left null, so comparisons against this cached text
    /// never meet a null value.
    /// </summary>
    private string _lastContractTrackerSignature = string.Empty;
    private HBoxContainer? _playerCashStatusBar;
    private HBoxContainer? _playerCashStatusContent;
    private Label? _fpsLabel;
    private Label? _musicTrackLabel;
    private RichTextLabel? _selectedHexText;
    private SelectionPreview? _selectionPreview;
    private SelectionCameraPanel? _selectionCameraPanel;
    private SlidingDrawerHost? _leftDrawerHost;
    private Control? _railcamFloatingHost;
    private Control? _railcamResizeGrip;
    private bool _railcamFloating;
    private bool _railcamResizeDragging;
    /// <summary>
    /// Both components start at -1.0f, a negative position distinct from any position at or right
    /// of and below the origin.
    /// </summary>
    private Vector2 _railcamFloatingPosition = new(-1.0f, -1.0f);
    /// <summary>
    /// Default floating size of 520 by 280 units, a width-to-height ratio of about 1.86 (520 /
    /// 280).
    /// </summary>
    private Vector2 _railcamFloatingSize = new(520.0f, 280.0f);
    private string? _dismissedRailcamTarget;
    private string? _lastRailcamDrawerTarget;
    private Button? _findSelectionButton;
    private Button? _serviceSelectionButton;
    private Button? _routeMapSelectionButton;
    private Button? _buildWarehouseButton;
    private Button? _stationActionButton;
    private LineEdit? _warehouseNameEditor;
    private TrainOverviewPanel? _trainOverviewPanel;
    private PlayerOverviewPanel? _playerOverviewPanel;
    private CitiesOverviewPanel? _citiesOverviewPanel;
    private FactoriesOverviewPanel? _factoriesOverviewPanel;
    private Button? _factoriesButton;
    private PublicContractsPanel? _publicContractsPanel;
    private RailwayExchangePanel? _railwayExchangePanel;
    private AdvisorPanel? _advisorPanel;
    private HistoryOverviewPanel? _historyOverviewPanel;
    private RailwayHandbookPanel? _railwayHandbookPanel;
    private CompanyOverviewPanel? _companyOverviewPanel;
    private MergerVotePanel? _mergerVotePanel;
    private ShareTradingPanel? _shareTradingPanel;
    private StockMarketPanel? _stockMarketPanel;
    private GameSettingsPanel? _gameSettingsPanel;
    private FoundCompanyPanel? _foundCompanyPanel;
    private CelebrationPanel? _celebrationPanel;
    private FactoryInvestmentNoticePanel? _factoryInvestmentNoticePanel;
    private FactoryMailPanel? _factoryMailPanel;
    private Window? _firstRequestIntroductionDialog;
    private bool _firstRequestIntroductionShown;
    private Window? _firstProspectusIntroductionDialog;
    private bool _firstProspectusIntroductionShown;
    private OpeningCompanyAuctionPanel? _openingCompanyAuctionPanel;
    private ScenarioGuidePanel? _scenarioGuidePanel;
    /// <summary>
    /// Has no initializer, so it holds the enum's zero value until assigned.
    /// </summary>
    private TutorialInputMode _tutorialInputMode;
    private Window? _tutorialWindow;
    private Tween? _tutorialPositionTween;
    private Button? _foundCompanyButton;
    private Button? _auctionButton;
    private Button? _advisorButton;
    private Button? _companiesNavigationButton;
    private Button? _playersNavigationButton;
    private Button? _contractsNavigationButton;
    private TopNavigationBlind? _topNavigationBlind;
    private Label? _humanCashTopLabel;
    private PlayerFinancialStatusBadge? _playerFinancialStatusBadge;
    private Button? _playPauseButton;
    private RailTimeControlPanel? _speedControlsContainer;
    private PanelContainer? _gameplayToast;
    private Label? _gameplayToastLabel;
    private Tween? _gameplayToastTween;
    private bool _pauseToastActive;
    private Vector2 _pauseToastDragOffset;
    private Control? _startScreen;
    private MarginContainer? _startScreenOuterMargin;
    private PanelContainer? _startScreenContentPanel;
    private VBoxContainer? _startScreenForm;
    private Control? _splashScreen;
    private Tween? _splashTween;
    private bool _splashDismissing;
    private Control? _languageChooserOverlay;
    private bool _controllerFocusNavigationActive;
    private bool _controllerMapNavigationActive;
    private Control? _lastRecoveredControllerFocus;
    /// <summary>
    /// The ulong timestamp fields from here on all start at 0 and are compared as unsigned values,
    /// so subtracting a larger value from a smaller one wraps around instead of going negative.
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
    /// <summary>
    /// Starts at JoyAxis.Invalid, Godot's marker for no axis, rather than at the enum's zero value,
    /// which is a real axis.
    /// </summary>
    private JoyAxis _lastControllerUiAxis = JoyAxis.Invalid;
    /// <summary>
    /// Paired with the axis above; starts at 0, which sits between the positive and negative
    /// directions.
    /// </summary>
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
    /// <summary>
    /// A Vector2 struct, so it defaults to (0, 0); the validity flag above it tells whether this
    /// value has been set.
    /// </summary>
    private Vector2 _controllerPointerPosition;
    private bool _handlingEmbeddedControllerInput;
    private Control? _gameOverOverlay;
    private Control? _finishedGameInspectionControls;
    private Control? _legacyUpgradeOverlay;
    private Control? _campaignMapOverlay;
    private CampaignMapView? _campaignMapView;
    private VBoxContainer? _campaignNodeDetail;
    private Label? _campaignBankLabel;
    private Label? _campaignProgressLabel;
    private Label? _campaignRerollLabel;
    private Button? _campaignStartNodeButton;
    private OptionButton? _startProfileSelect;
    private Button? _startPortraitButton;
    private ImageTexture? _startCompactPortraitTexture;
    private VBoxContainer? _startHomePage;
    private VBoxContainer? _startSetupPage;
    private TextureRect? _startHeaderLogo;
    private PanelContainer? _startAccountShell;
    private MarginContainer? _startScreenContentMargin;
    private Label? _startVersionLabel;
    private Label? _startSetupTitle;
    private Label? _startSetupSubtitle;
    private PanelContainer? _startSetupHeaderFrame;
    private MarginContainer? _startSetupHeaderMargin;
    private TextureRect? _startSetupModeIcon;
    private VBoxContainer? _startModeFields;
    private Control? _startIronRoadOverview;
    private Control? _startSandboxCreationPanel;
    private CampaignScenarioPreview? _startSandboxMapPreview;
    private Label? _startSandboxMapPreviewStatus;
    private Label? _startSandboxPreviewTitle;
    private Label? _startSandboxPreviewDescription;
    private Label? _startSandboxPreviewMeta;
    private Label? _startSandboxSizeValue;
    private Label? _startSandboxTownsValue;
    private Label? _startSandboxPortsValue;
    private Label? _startSandboxIndustriesValue;
    private Label? _startSandboxTerrainValue;
    private Label? _startSandboxBalanceValue;
    private Button? _startSandboxRandomMapButton;
    private Button? _startSandboxCustomiseMapButton;
    private Button? _startSandboxSavedMapButton;
    private Button? _startSandboxLoadedMapButton;
    private OptionButton? _startSandboxMapDisplay;
    private SpinBox? _startSandboxSeedDisplay;
    private OptionButton? _startSandboxTownStyleDisplay;
    private SpinBox? _startSandboxAiCountDisplay;
    private OptionButton? _startSandboxAiDifficultyDisplay;
    private OptionButton? _startSandboxAiPersonalityDisplay;
    private Label? _startSandboxAiDifficultyDescription;
    private Label? _startSandboxAiPersonalityDescription;
    private CheckBox? _startSandboxAuctionDisplay;
    private CheckBox? _startSandboxAdvisorDisplay;
    private PanelContainer? _startOptionsPanel;
    private MarginContainer? _startOptionsMargin;
    private VBoxContainer? _startOptionsContent;
    private Label? _startOptionsHeading;
    private OptionButton? _startSandboxSourceSelect;
    private OptionButton? _startScenarioSelect;
    private OptionButton? _startCampaignSelect;
    private VBoxContainer? _startCampaignScenarioList;
    private Label? _startScenarioTitleLabel;
    private Label? _startScenarioDescriptionLabel;
    private RichTextLabel? _startScenarioMetaLabel;
    private Control? _startMedalGoals;
    private Label? _startBronzeMedalGoalLabel;
    private Label? _startSilverMedalGoalLabel;
    private Label? _startGoldMedalGoalLabel;
    private Control? _startScenarioDetailPanel;
    private CampaignScenarioPreview? _startMapPreview;
    private Label? _startMapPreviewStatus;
    private PanelContainer? _startScenarioArtworkFrame;
    private TextureRect? _startScenarioArtwork;
    /// <summary>
    /// Nullable, so null is a separate state from any key string, including an empty one.
    /// </summary>
    private string? _startMapPreviewKey;
    private string? _startDailyScenarioKey;
    private OptionButton? _startCityNameStyleSelect;
    private SpinBox? _startSandboxAiCountInput;
    private OptionButton? _startSandboxAiDifficultySelect;
    private OptionButton? _startSandboxAiPersonalitySelect;
    private SandboxAiConfigurationPanel? _sandboxAiConfigurationPanel;
    private SandboxAdvancedSetupPanel? _sandboxAdvancedSetupPanel;
    private SandboxMapConfigurationPanel? _sandboxMapConfigurationPanel;
    private SandboxMapSelectionPanel? _sandboxMapSelectionPanel;
    private string? _sandboxLoadedMapPath;
    /// <summary>
    /// An int revision counter that starts at 0.
    /// </summary>
    private int _sandboxMapSettingsRevision;
    private Control? _startSandboxAiBulkSettings;
    private Label? _startSandboxAiCustomSummary;
    private Button? _startSandboxAiCustomButton;
    private CheckBox? _startAdvisorModeToggle;
    private CheckBox? _startGuidedStartToggle;
    private CheckBox? _startCompanyAuctionToggle;
    private OptionButton? _startMapSelect;
    private SpinBox? _startRandomSeedInput;
    private Label? _startStatusLabel;
    private HBoxContainer? _startSetupStatusRow;
    private HBoxContainer? _startScenarioRecordsRow;
    private Label? _startLocalHighScoreValue;
    private Label? _startGlobalHighScoreValue;
    private string? _startScenarioLeaderboardName;
    private Button? _startBackButton;
    private Button? _startButton;
    private Control? _startSandboxSourceField;
    private Control? _startScenarioField;
    private Control? _startCampaignField;
    private Control? _startCampaignScenariosField;
    private Control? _startMapPathField;
    private Control? _startSeedField;
    private Control? _startCityNameStyleField;
    private Control? _startSandboxAiCountField;
    private Control? _startSandboxAiDifficultyField;
    private Control? _startSandboxAiPersonalityField;
    private Control? _startAdvisorModeField;
    private Control? _startGuidedStartField;
    private Control? _startCompanyAuctionField;
    /// <summary>
    /// Path-like string fields start as string.Empty rather than null, so string operations on them
    /// need no null check.
    /// </summary>
    private string _scoreHistoryPath = string.Empty;
    private Window? _highScoresPanel;
    /// <summary>
    /// These default filter and mode strings are plain literals; callers that compare against them
    /// must use the same exact text.
    /// </summary>
    private string _preferredScoreModeFilter = "iron";
    private string _preferredScoreScenarioFilter = "global";
    private string _newlyAchievedLeaderboardEntryKey = string.Empty;
    private string _currentScoreMode = "custom";
    private string _currentDailyDate = string.Empty;
    private bool _currentScoreRecorded;
    private string _savesDirectory = string.Empty;
    private string _campaignCheckpointPath = string.Empty;
    private bool _autosaveEnabled;
    /// <summary>
    /// The autosave interval starts at 1; the next-autosave index beside it starts at 0.
    /// </summary>
    private int _autosaveIntervalMonths = 1;
    private int _nextAutosaveMonthIndex;
    private Button? _loadGameButton;
    private SaveLoadPanel? _saveLoadPanel;
    private MultiplayerSetupPanel? _multiplayerSetupPanel;
    private MultiplayerLobbyNetwork? _multiplayerLobbyNetwork;
    /// <summary>
    /// The local player name starts as the literal "Player", the same default used for the campaign
    /// player name.
    /// </summary>
    private string _localMultiplayerPlayerName = "Player";
    private bool _multiplayerSnapshotPending;
    private bool _applyingMultiplayerSnapshot;
    private double _multiplayerSnapshotElapsed;
    private double _multiplayerClockSyncElapsed;
    private string _multiplayerSpeedSummary = string.Empty;
    private Window? _multiplayerDropoutDialog;
    private Window? _auctionResultDialog;
    private Window? _cargoWarningDialog;
    private bool _auctionResultNotificationsEnabled;
    private AudioStreamPlayer? _musicPlayer;
    private AudioStreamPlayer? _openingAuctionTickPlayer;
    private AudioStreamPlayer? _openingAuctionPriceDropPlayer;
    private AudioStreamPlayer? _openingAuctionHammerPlayer;
    private AudioStreamPlayer? _trainAcquisitionWhistlePlayer;
    private bool _openingAuctionAudioInitialized;
    /// <summary>
    /// The previous phase starts at OpeningAuctionPhase.Complete, and the previous second below
    /// starts at -1, a value no non-negative second count can equal.
    /// </summary>
    private OpeningAuctionPhase _previousOpeningAuctionPhase = OpeningAuctionPhase.Complete;
    private int _previousOpeningAuctionSecond = -1;
    /// <summary>
    /// Starts at -1, before any zero-based playlist position; the last track name starts empty.
    /// </summary>
    private int _musicPlaylistIndex = -1;
    private string _lastMusicTrack = string.Empty;
    /// <summary>
    /// Both volume floats lack initializers, so they start at 0.0f.
    /// </summary>
    private float _musicVolume;
    private float _soundEffectsVolume;
    /// <summary>
    /// Starts at TrainBellScope.NearbyOnly rather than the enum's zero value.
    /// </summary>
    private TrainBellScope _trainBellScope = TrainBellScope.NearbyOnly;
    private bool _multiplayerSpeedConflict;
    /// <summary>
    /// A double that starts at 1.0.
    /// </summary>
    private double _localMultiplayerSpeedRequest = 1.0;
    /// <summary>
    /// The start-game mode defaults to StartGameMode.Historical.
    /// </summary>
    private StartGameMode _selectedStartGameMode = StartGameMode.Historical;
    private string? _selectedCampaignScenarioPath;
    private bool _selectedCampaignScenarioUnlocked;
    private ScrollContainer? _startCampaignJourneyScroll;
    private Control? _selectedCampaignJourneyCard;
    private string? _selectedCampaignNodeId;
    /// <summary>
    /// Starts with the same literal "Player" used for the local multiplayer name.
    /// </summary>
    private string _campaignPlayerName = "Player";
    private bool _campaignNodeOutcomeRecorded;
    private bool _debugIronRoadRun;

    private bool _gameStarted;
    private bool _scenarioBriefingOpen;
    private bool _startWorldBuildInProgress;
    private bool _openingCompanyAuctionWasActive;
    private bool _gameOverShown;
    /// <summary>
    /// A double that starts at 1.0d.
    /// </summary>
    private double _legacyUpgradeResumeScale = 1.0d;
    private double _servicePanelRefreshElapsed;
    private double _auctionPanelRefreshElapsed;
    private bool _presidencyBaselineEstablished;
    /// <summary>
    /// Initialized with "" while neighbouring fields use string.Empty; in C# both give the same
    /// empty string.
    /// </summary>
    private string _tutorialAutoPositionKey = "";
    private string _lastServicePanelSignature = "";
    private double _fpsRefreshElapsed;
    private string _lastPlayerCashStatusSignature = string.Empty;

    /// <summary>
    /// The current scale starts at 1.0 and the last non-paused scale at 16.0, so the two values
    /// differ from the outset.
    /// </summary>
    private double _timeScale = 1.0;
    private double _lastNonPausedTimeScale = 16.0;
    private ImageTexture? _trackLayingCursor;
    private ImageTexture? _tunnelConstructionCursor;
    private ImageTexture? _majorBridgeConstructionCursor;
    private ImageTexture? _warehouseConstructionCursor;
    private ImageTexture? _stationConstructionCursor;
    private ulong _windowSizeAppliedAt;
    private ConfirmationDialog? _displayConfirmationDialog;
    private ConfirmationDialog? _scenarioVictoryDecisionDialog;
    /// <summary>
    /// Fully qualified as Godot.Timer because the file also imports System.Threading, which
    /// declares its own Timer; an unqualified Timer would be ambiguous and fail to compile.
    /// </summary>
    private Godot.Timer? _displayConfirmationTimer;
    private int _displayConfirmationSecondsRemaining;
    private bool _revertingDisplayChange;
    private bool _windowPositionSavePending;
    private double _windowPositionSaveElapsed;
    /// <summary>
    /// Both components start at int.MinValue, a position that a real observed window position is
    /// very unlikely to match.
    /// </summary>
    private Vector2I _lastObservedWindowPosition = new(int.MinValue, int.MinValue);
    /// <summary>
    /// Starts from the constant WorldView3D.DefaultDepthOfFieldStrengthScale instead of a literal,
    /// so it follows that constant's value.
    /// </summary>
    private float _depthOfFieldStrength = WorldView3D.DefaultDepthOfFieldStrengthScale;
    /// <summary>
    /// Starts at MapSurroundingsMode.RandomFeatures.
    /// </summary>
    private MapSurroundingsMode _mapSurroundingsMode = MapSurroundingsMode.RandomFeatures;
    private WorldView3D? _worldView3D;
    private Control? _world3DContainer;
    private Button? _nextExhibitionTrainButton;
    private Button? _cleanPresentationButton;
    private bool _presentationCleanView;
    private bool _presentationUiHidden;

    /// <summary>
    /// The interaction mode starts at InteractionMode.Browse.
    /// </summary>
    private InteractionMode _mode = InteractionMode.Browse;
    private bool _telemetryWasPlaying;
    /// <summary>
    /// A ulong that starts at 0.
    /// </summary>
    private ulong _nextTelemetryDataAt;
    private OptionButton? _scenarioAiLevel;
    private VBoxContainer? _scenarioAiLevelPanel;
    private Button? _scenarioAiCustomiseButton;
    private SandboxAiConfigurationPanel? _scenarioAiConfigurationPanel;
    private string? _scenarioAiLevelSelectionKey;
}
