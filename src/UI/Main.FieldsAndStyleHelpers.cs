/*
 * Holds the shared state of the Main control and a set of static helpers that build styled Godot
 * panels and style boxes. The state covers the simulation and platform service, id-keyed lookup
 * tables for cards and companies, audio, autosave, tutorial, window and presentation settings. The
 * style helpers start from GameTheme.Panel and then adjust corners, shadow or content margins. The
 * section builders nest a MarginContainer and box containers inside a PanelContainer and return
 * the node that callers fill or update. FinancialMetricPanel and SandboxTile hand back their
 * changing label through an out parameter, so callers can refresh its text later without searching
 * the node tree.
 */
using Godot;
using ValteBex.Auctions;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Rendering;
using ValteBex.Scores;
using ValteBex.Scenarios;
using ValteBex.Steamworks;
using ValteBex.World;

namespace ValteBex.UI;

public partial class Main : Control
{
    private bool _isOpen = true;
    /// <summary>
    /// Created once with the control; being readonly, the reference cannot be replaced later, only
    /// the object's own state can change.
    /// </summary>
    private readonly Simulation _simulation = new();
    private readonly SteamPlatformService _steamPlatform = new();
    /// <summary>
    /// Loaded during field initialisation, so the scene resource is fetched when each Main instance
    /// is constructed rather than on first use.
    /// </summary>
    private readonly PackedScene _companyCardScene = GD.Load<PackedScene>("res://Scenes/Components/CompanyCard.tscn");
    private readonly Dictionary<Guid, CompanyCard> _companyCardById = new();
    private readonly Dictionary<Button, string> _topNavigationTextByButton = new();
    private readonly Dictionary<ResourceType, decimal> _telemetryMarketPrices = new();
    private readonly HashSet<Guid> _trackWorksEdgeIds = [];
    private string _lastContractTrackerSignature = "";
    private Vector2 _railcamFloatingPosition = new(430, 90);
    private Vector2 _railcamFloatingSize = new(560, 370);
    /// <summary>
    /// Chosen at construction: MouseAndKeyboard when GameInputBindings.IsMacOS is true, otherwise
    /// Controller.
    /// </summary>
    private TutorialInputMode _tutorialInputMode = GameInputBindings.IsMacOS ? TutorialInputMode.MouseAndKeyboard : TutorialInputMode.Controller;
    /// <summary>
    /// Keys use ordinal case-insensitive comparison, so "Alpha" and "alpha" reach the same opponent
    /// list.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<ScenarioAiOpponent>> _scenarioAiConfigurations = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<Vector2> _recentControllerWarpPositions = [];
    private readonly HashSet<ulong> _controllerInputWindowIds = [];
    /// <summary>
    /// Static, so one array of action names is shared by every Main instance.
    /// </summary>
    private static readonly string[] PresentationCameraInputActions =
    [
        "keyboard_pan_up", "keyboard_pan_down", "keyboard_pan_left", "keyboard_pan_right",
        "keyboard_rotate_left", "keyboard_rotate_right", "keyboard_tilt_up", "keyboard_tilt_down",
        "keyboard_reset_camera"
    ];
    /// <summary>
    /// Each tuple pairs an input action name with the signal string for that key; the four entries
    /// cover the pan directions only.
    /// </summary>
    private static readonly (string Action, string Signal)[] TutorialCameraInputActions =
    [
        ("keyboard_pan_up", "camera.key.w"),
        ("keyboard_pan_down", "camera.key.s"),
        ("keyboard_pan_left", "camera.key.a"),
        ("keyboard_pan_right", "camera.key.d")
    ];
    private List<ScenarioAiOpponent> _customSandboxAiOpponents = [];
    private SandboxAdvancedConfiguration _sandboxAdvancedConfiguration = SandboxAdvancedConfiguration.Default;
    private readonly List<string> _startMapPaths = [];
    private GameScoreHistory _scoreHistory = new();
    private string _scoreHistoryPath = "";
    private readonly HashSet<string> _animatedLeaderboardEntryKeys = [];
    private string _currentScoreMode = "Sandbox";
    private string _savesDirectory = "";
    private string _campaignCheckpointPath = "";
    private bool _autosaveEnabled = true;
    /// <summary>
    /// Measured in months, so the default of 24 is two years.
    /// </summary>
    private int _autosaveIntervalMonths = 24;
    /// <summary>
    /// int.MaxValue is the largest int, so no month index can exceed this starting value until a
    /// real one is assigned.
    /// </summary>
    private int _nextAutosaveMonthIndex = int.MaxValue;
    private string _multiplayerSpeedSummary = "";
    private readonly HashSet<Guid> _acknowledgedCargoWarningTrainIds = [];
    private readonly HashSet<Guid> _suppressedCargoWarningTrainIds = [];
    private readonly Queue<AuctionLotResult> _pendingAuctionResultNotifications = [];
    private bool _auctionResultNotificationsEnabled = true;
    /// <summary>
    /// Static list of fifteen resource paths.
    /// </summary>
    private static readonly string[] ShippedMusicTracks =
    [
        "res://Assets/Music/01_switchyard_shuffle.mp3",
        "res://Assets/Music/02_cargo_roll.mp3",
        "res://Assets/Music/03_local_line_jaunt.mp3",
        "res://Assets/Music/04_morning_manifest.mp3",
        "res://Assets/Music/05_branch_line_bounce.mp3",
        "res://Assets/Music/06_full_steam_ahead.mp3",
        "res://Assets/Music/07_bell_runner.mp3",
        "res://Assets/Music/08_whistle_stop_hop.mp3",
        "res://Assets/Music/09_signal_box_swing.mp3",
        "res://Assets/Music/10_daylight_limited.mp3",
        "res://Assets/Music/11_far_country_local.mp3",
        "res://Assets/Music/12_homeward_freight.mp3",
        "res://Assets/Music/14_counties_and_coast.mp3"
        ,"res://Assets/Music/16_blue_sky_limited.mp3"
        ,"res://Assets/Music/17_lantern_line_waltz.mp3"
    ];
    /// <summary>
    /// A per-instance mutable list, unlike the static track array, so its contents and order can
    /// change without touching the shared paths.
    /// </summary>
    private readonly List<string> _musicPlaylist = [];
    /// <summary>
    /// Volumes are stored as floats; the defaults are 0.45 for music and 0.75 for sound effects.
    /// </summary>
    private float _musicVolume = 0.45f;
    private float _soundEffectsVolume = 0.75f;
    private readonly Dictionary<StartGameMode, Button> _startModeButtons = [];
    private readonly Dictionary<StartGameMode, TextureRect> _startModeArtwork = [];
    private readonly List<PanelContainer> _demoFullGameFeaturePanels = [];
    private readonly List<string> _startScenarioPaths = [];
    private string _campaignPlayerName = "Player";
    /// <summary>
    /// Uses the default string comparer, so lookups here are case-sensitive, unlike the portrait
    /// texture dictionary below, which ignores case.
    /// </summary>
    private readonly Dictionary<string, World.World> _campaignPreviewWorlds = new();
    private readonly Dictionary<string, ImageTexture> _campaignRivalPortraitTextures = new(StringComparer.OrdinalIgnoreCase);
    private double _legacyUpgradeResumeScale = 1;
    /// <summary>
    /// Values are nullable, so a company stored with null is distinguishable from a company with no
    /// entry at all.
    /// </summary>
    private readonly Dictionary<Guid, Guid?> _knownPresidentByCompanyId = [];
    private readonly List<Tween> _tutorialGuidanceTweens = [];
    private readonly List<ulong> _tutorialGuidanceTargetIds = [];
    private readonly List<Control> _tutorialGuidanceFrames = [];
    private readonly List<DispatchLogEntry> _messageLog = [];
    private double _timeScale = 1;
    /// <summary>
    /// Starts equal to _timeScale at 1.
    /// </summary>
    private double _lastNonPausedTimeScale = 1;
    /// <summary>
    /// Starts windowed at the default size with a scale of 1f.
    /// </summary>
    private MainWindowPreference _windowPreference = new(MainWindowPreferences.DefaultSize, false, 1f, null, MainWindowMode.Windowed);
    private float _depthOfFieldStrength = 0.5f;
    private MapSurroundingsMode _mapSurroundingsMode = MapSurroundingsMode.WoodenTable;
    private readonly List<CanvasItem> _presentationHiddenCanvasItems = [];
    private readonly List<Window> _presentationHiddenWindows = [];
    private IReadOnlyList<GameCampaign> _campaignDefinitions = Array.Empty<GameCampaign>();
    /// <summary>
    /// Case-insensitive, matching the comparer used for the scenario AI configurations.
    /// </summary>
    private HashSet<string> _campaignScenarioIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static textures, loaded once when the class's static fields are initialised and then shared
    /// by all instances.
    /// </summary>
    private static readonly Texture2D MedalBronze = GD.Load<Texture2D>("res://Assets/Icons/medal_bronze.svg");
    private static readonly Texture2D MedalSilver = GD.Load<Texture2D>("res://Assets/Icons/medal_silver.svg");
    private static readonly Texture2D MedalGold = GD.Load<Texture2D>("res://Assets/Icons/medal_gold.svg");

    /// <summary>
    /// Builds a tab style whose left and right corners are rounded separately; for example
    /// radiusLeft 6 and radiusRight 0 gives a tab rounded only on its left edge. A selected tab
    /// gets an 8-pixel brass shadow at 0.22 alpha, and an unselected one gets size 0 and alpha 0.
    /// The width is passed through as the border width.
    /// </summary>
    private static StyleBoxFlat TabButtonStyle(Color fill, Color border, int radiusLeft, int radiusRight, bool selected, int width = 1)
    {
        // A corner radius of 0 is passed here because all four corners are set individually just
        // below.
        StyleBoxFlat boxFlat = GameTheme.Panel(fill, border, 0, width);
        boxFlat.CornerRadiusTopLeft = radiusLeft;
        boxFlat.CornerRadiusBottomLeft = radiusLeft;
        boxFlat.CornerRadiusTopRight = radiusRight;
        boxFlat.CornerRadiusBottomRight = radiusRight;
        boxFlat.ShadowSize = selected ? 8 : 0;
        boxFlat.ShadowColor = new Color(GameTheme.Brass, selected ? 0.22f : 0f);
        return boxFlat;
    }

    /// <summary>
    /// Returns a panel style with radius 5 and inner padding of 16 pixels left and right and 8 top
    /// and bottom, so text keeps clear of the border.
    /// </summary>
    internal static StyleBoxFlat ControlButtonStyle(Color fill, Color border, int borderWidth = 1)
    {
        StyleBoxFlat boxFlat = GameTheme.Panel(fill, border, 5, borderWidth);
        boxFlat.ContentMarginLeft = 16f;
        boxFlat.ContentMarginRight = 16f;
        boxFlat.ContentMarginTop = 8f;
        boxFlat.ContentMarginBottom = 8f;
        return boxFlat;
    }

    /// <summary>
    /// Window.Position is a Vector2I, so each coordinate is rounded to the nearest integer; for
    /// example (10.6, 3.4) becomes (11, 3). Nothing happens if the tutorial window is null or has
    /// been freed.
    /// </summary>
    private void MovePromptWindow(Vector2 position)
    {
        // IsInstanceValid catches a Godot object that has been freed while the C# reference is
        // still non-null.
        if (_tutorialWindow is not null && GodotObject.IsInstanceValid(_tutorialWindow))
        {
            _tutorialWindow.Position = new Vector2I(Mathf.RoundToInt(position.X), Mathf.RoundToInt(position.Y));
        }
    }

    /// <summary>
    /// Compares the company's Id with the value held in the current selection field.
    /// </summary>
    private bool IsSelectedCompany(Company company)
    {
        return company.Id == _selectedCompanyId.Value;
    }

    /// <summary>
    /// stretchRatio sets this section's share of space against siblings that also expand; for
    /// example a ratio of 2 beside a ratio of 1 gets about two thirds of the width. The brass
    /// texture and ornament frame ignore the mouse, so clicks pass through to the content added
    /// later.
    /// </summary>
    internal static PanelContainer FinancialSection(float stretchRatio = 1)
    {
        PanelContainer section = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = stretchRatio
        };
        section.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#081217", 0.98f), new Color("#765B22"), 5, 2));
        // The texture is added before the frame, so the frame is drawn on top of it.
        section.AddChild(new CampaignBrassTexture
        {
            BrassColour = new Color("#806126"),
            Opacity = 0.1f,
            DarkSurface = true,
            DrawRivets = true,
            MouseFilter = MouseFilterEnum.Ignore
        }, false, Node.InternalMode.Disabled);
        section.AddChild(new CampaignOrnamentFrame
        {
            FrameColour = new Color("#95702B"),
            FrameInset = 2,
            DrawInnerRule = false,
            MouseFilter = MouseFilterEnum.Ignore
        }, false, Node.InternalMode.Disabled);
        return section;
    }

    /// <summary>
    /// Adds a margin with equal padding on all four sides, plus a vertical box with 11 pixels
    /// between rows, and returns that box for the caller to fill. On a panel from FinancialSection,
    /// this margin comes after the two decoration children, so the content is drawn above them.
    /// </summary>
    internal static VBoxContainer FinancialSectionBody(PanelContainer panel, int padding = 16)
    {
        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", padding);
        margin.AddThemeConstantOverride("margin_top", padding);
        margin.AddThemeConstantOverride("margin_right", padding);
        margin.AddThemeConstantOverride("margin_bottom", padding);
        panel.AddChild(margin);
        VBoxContainer body = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 11);
        margin.AddChild(body);
        return body;
    }

    /// <summary>
    /// Plain panel with a thinner border and no decorations or body; the caller adds its own
    /// content.
    /// </summary>
    internal static PanelContainer CompactFinancialSection()
    {
        PanelContainer section = new();
        section.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#0B151A", 0.97f), new Color("#35474E"), 5, 1));
        return section;
    }

    /// <summary>
    /// Builds an icon with a caption and a value line, at least 48 pixels tall. The value label
    /// starts as "-" and is returned through value so the caller can update it.
    /// </summary>
    internal static PanelContainer FinancialMetricPanel(string title, string iconPath, out Label value)
    {
        PanelContainer panel = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 48)
        };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#0A1216", 0.88f), new Color("#29383E"), 4, 1));
        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 7);
        margin.AddThemeConstantOverride("margin_top", 5);
        margin.AddThemeConstantOverride("margin_right", 7);
        margin.AddThemeConstantOverride("margin_bottom", 5);
        panel.AddChild(margin);
        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 6);
        margin.AddChild(row);
        row.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>(iconPath),
            CustomMinimumSize = new Vector2(24, 24),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore
        });
        VBoxContainer text = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        text.AddThemeConstantOverride("separation", 0);
        row.AddChild(text);
        Label caption = new()
        {
            Text = title
        };
        GameTheme.ApplyBodyFont(caption, 9, true);
        caption.AddThemeColorOverride("font_color", new Color("#B9AA86"));
        text.AddChild(caption);
        // ClipText cuts off long values instead of letting the label widen the panel.
        value = new Label
        {
            Text = "-",
            ClipText = true
        };
        GameTheme.ApplyBodyFont(value, 12, true);
        value.AddThemeColorOverride("font_color", GameTheme.Text);
        text.AddChild(value);
        return panel;
    }

    /// <summary>
    /// Takes an OptionButton the caller already created, resizes and restyles it, then parents it
    /// inside the tile. The selector must not already have a parent, because Godot refuses AddChild
    /// for a node that has one. The wrapped detail label is returned through detail.
    /// </summary>
    internal static PanelContainer SandboxTile(string kicker, string detailText, string iconPath, OptionButton selector, out Label detail)
    {
        PanelContainer panel = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 112)
        };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#082021", 0.90f), new Color("#1D7167"), 6, 2));
        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", DisplayConfirmationSeconds);
        margin.AddThemeConstantOverride("margin_top", 7);
        margin.AddThemeConstantOverride("margin_right", DisplayConfirmationSeconds);
        margin.AddThemeConstantOverride("margin_bottom", 7);
        panel.AddChild(margin);
        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 9);
        margin.AddChild(row);
        // ShrinkBegin keeps the 34-pixel icon at the top of the row instead of centring it against
        // the taller body.
        row.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>(iconPath),
            CustomMinimumSize = new Vector2(34, 34),
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore
        });
        VBoxContainer body = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        body.AddThemeConstantOverride("separation", 1);
        row.AddChild(body);
        Label label = new()
        {
            Text = kicker
        };
        GameTheme.ApplyBodyFont(label, 9, true);
        label.AddThemeColorOverride("font_color", new Color("#B5B3A6"));
        body.AddChild(label);
        selector.CustomMinimumSize = new Vector2(0, 35);
        selector.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        ApplySandboxTealButtonStyle(selector);
        body.AddChild(selector);
        // The extra margin adds 3 pixels above the detail text, on top of the body's 1-pixel
        // separation.
        MarginContainer detailMargin = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        detailMargin.AddThemeConstantOverride("margin_top", 3);
        body.AddChild(detailMargin);
        // WordSmart wrapping breaks at word boundaries, and the 20-pixel minimum height keeps one
        // line of space even when the text is empty.
        detail = new Label
        {
            Text = detailText,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 20)
        };
        GameTheme.ApplyLabel(detail, true, 11);
        detailMargin.AddChild(detail);
        return panel;
    }

    /// <summary>
    /// Stores the player's cash and balance taken before a loan action, with Borrowing telling a
    /// new loan from a repayment; as a record it compares by value.
    /// </summary>
    private sealed record PendingLoanCelebration(Guid PlayerId, bool Borrowing, decimal CashBefore, decimal BalanceBefore);

    private sealed partial record PendingCapitalCelebration(
        CapitalCelebrationKind Kind,
        Guid CompanyId,
        Guid? PlayerId,
        int Units,
        decimal PlayerCashBefore,
        decimal CompanyTreasuryBefore,
        int PlayerHoldingBefore,
        int PublicUnitsBefore,
        int TreasuryUnitsBefore,
        decimal UnitPriceBefore,
        int OperationsBefore,
        Guid? PresidentBefore);
}
