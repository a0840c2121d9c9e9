/*
 * Builds and runs a full-screen multiplayer setup overlay in Godot, with three modes: hosting
 * through Steam, hosting over direct IP, and joining a direct-IP game. In host modes the form's
 * widgets are read into a MultiplayerGameConfiguration and validated. That configuration is then
 * shown in a lobby waiting room and handed out through events; the caller later pushes updates
 * back with ApplyLobbyConfiguration. The panel opens no network connection itself: it raises
 * HostRequested, SteamHostRequested, JoinRequested, StartRequested and the invite, edit and close
 * events, and callers report progress through SetJoinStatus and SetLobbyAddress. The shared state
 * is _pendingConfiguration, which decides whether the primary button creates a lobby or starts the
 * game, and the three content boxes, of which SelectMode and the lobby methods keep one visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Godot;
using ValteBex.Localization;
using ValteBex.Multiplayer;
using ValteBex.Economy;
using ValteBex.Scenarios;
using ValteBex.UI;

namespace ValteBex.UI;

public partial class MultiplayerSetupPanel : Control
{
    /// <summary>
    /// Folder whose JSON files are offered as loadable maps by LoadMapChoices and SelectInitialMap.
    /// </summary>
    private const string MapsDirectory = "res://Maps";
    /// <summary>
    /// Holds the widgets of one player-seat row together with its zero-based seat index.
    /// RefreshSlot and BuildConfiguration read the chosen values through each OptionButton's item
    /// ids.
    /// </summary>
    private sealed record SlotRow(
        int Index,
        OptionButton Control,
        LineEdit Name,
        OptionButton Personality,
        OptionButton Difficulty);

    /// <summary>
    /// Decides which content box SelectMode shows, what the primary button does, and whether the
    /// Steam access option is visible.
    /// </summary>
    private enum SetupMode
    {
        SteamHost,
        DirectHost,
        DirectJoin
    }

    private readonly List<SlotRow> _slots = new();
    private OptionButton _mapSource = null!;
    private Button _mapButton = null!;
    private SandboxMapSelectionPanel _mapSelectionPanel = null!;
    /// <summary>
    /// Stays empty until SelectMap runs, and only SelectMap sets it. SelectInitialMap leaves it
    /// empty when no map files exist. BuildConfiguration copies it into the map path even when a
    /// random map is chosen.
    /// </summary>
    private string _mapPath = "";
    private SpinBox _seed = null!;
    private OptionButton _townNames = null!;
    private OptionButton _victory = null!;
    private SpinBox _target = null!;
    private OptionButton _cargo = null!;
    private SpinBox _endYear = null!;
    private CheckBox _advisorMode = null!;
    private CheckBox _companyAuction = null!;
    private OptionButton _steamAccess = null!;
    private Control _steamAccessShell = null!;
    private Label _status = null!;
    private VBoxContainer _hostContent = null!;
    private VBoxContainer _joinContent = null!;
    private VBoxContainer _lobbyContent = null!;
    private Label _lobbySeats = null!;
    private Label _lobbyAddress = null!;
    private LineEdit _joinName = null!;
    private LineEdit _joinAddress = null!;
    private SpinBox _joinPort = null!;
    private Button _primaryAction = null!;
    private Button _inviteFriends = null!;
    private Button _steamHostModeButton = null!;
    private Button _directHostModeButton = null!;
    /// <summary>
    /// Starts as SteamHost, but Open and the mode buttons replace it through SelectMode.
    /// </summary>
    private SetupMode _setupMode = SetupMode.SteamHost;
    /// <summary>
    /// False until Open sets it, so the Steam host button built during _Ready starts disabled.
    /// </summary>
    private bool _steamAvailable;
    /// <summary>
    /// Non-null only while the lobby view shows a configuration from ApplyLobbyConfiguration. Then
    /// PrimaryAction starts the game instead of creating a new lobby. Open, SelectMode,
    /// BeginSteamJoin and EditLobbySetup all reset it to null.
    /// </summary>
    private MultiplayerGameConfiguration? _pendingConfiguration;

    public event Action<MultiplayerGameConfiguration>? StartRequested;
    public event Action<MultiplayerGameConfiguration>? HostRequested;
    public event Action<MultiplayerGameConfiguration>? SteamHostRequested;
    /// <summary>
    /// Arguments are the trimmed player name, the trimmed host address and the port.
    /// </summary>
    public event Action<string, string, int>? JoinRequested;
    public event Action? SteamInviteRequested;
    public event Action? LobbyClosedRequested;
    public event Action? LobbyEditRequested;

    /// <summary>
    /// Covers the whole viewport, draws above siblings with a low ZIndex, and stops mouse input
    /// from reaching controls underneath.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        ZIndex = 280;
        BuildUi();
    }

    /// <summary>
    /// Resets the panel for a new session. The host seat's name is the trimmed hostName, or "Host"
    /// when it is blank, and the join form's name copies it. Without Steam, the Steam host button
    /// is disabled and direct hosting is selected, so SelectMode runs again with the current
    /// availability.
    /// </summary>
    public void Open(string hostName, bool steamAvailable = false)
    {
        _steamAvailable = steamAvailable;
        Show();
        _status.Text = "Remote seats are reserved until a player joins the lobby.";
        _status.RemoveThemeColorOverride("font_color");
        _slots[0].Name.Text = string.IsNullOrWhiteSpace(hostName) ? "Host" : hostName.Trim();
        _joinName.Text = _slots[0].Name.Text;
        _pendingConfiguration = null;
        _steamHostModeButton.Disabled = !steamAvailable;
        _steamHostModeButton.ButtonPressed = steamAvailable;
        _directHostModeButton.ButtonPressed = !steamAvailable;
        SelectMode(steamAvailable ? SetupMode.SteamHost : SetupMode.DirectHost);
    }

    public void Dismiss() => ClosePanel();

    /// <summary>
    /// Non-error messages still get an explicit muted colour, so a red colour left by an earlier
    /// error does not carry over.
    /// </summary>
    public void SetJoinStatus(string message, bool error = false)
    {
        _status.Text = GameLocalization.DomainText(message);
        _status.AddThemeColorOverride("font_color", error ? GameTheme.Danger : GameTheme.MutedText);
    }

    /// <summary>
    /// Replaces the whole label text, including any Steam note set by ApplyLobbyConfiguration.
    /// </summary>
    public void SetLobbyAddress(string address) => _lobbyAddress.Text = $"Direct connection: {address}";

    /// <summary>
    /// Switches straight to the lobby view for a client waiting on a Steam lobby. Both action
    /// buttons are hidden until the host's configuration arrives through ApplyLobbyConfiguration.
    /// </summary>
    public void BeginSteamJoin()
    {
        _pendingConfiguration = null;
        _hostContent.Hide();
        _joinContent.Hide();
        _lobbyContent.Show();
        _lobbyAddress.Text = GameLocalization.Text("MULTIPLAYER_STEAM_CONNECTING");
        _lobbySeats.Text = GameLocalization.Text("MULTIPLAYER_CONNECTING_HOST");
        _inviteFriends.Hide();
        _primaryAction.Hide();
        SetJoinStatus("Joining the invited Steam lobby…");
    }

    /// <summary>
    /// Called by CreateLobby after ApplyLobbyConfiguration. It overrides the address text, hides
    /// the invite button and replaces the status message, including any Advisor Mode note, until
    /// the caller applies the lobby configuration again.
    /// </summary>
    private void BeginSteamHost()
    {
        _lobbyAddress.Text = GameLocalization.Text("MULTIPLAYER_STEAM_CREATING");
        _inviteFriends.Hide();
        SetJoinStatus("Creating a friends-only Steam lobby…");
    }

    public void ApplyLobbyConfiguration(MultiplayerGameConfiguration configuration, bool isHost, bool isSteam = false)
    {
        _pendingConfiguration = configuration;
        _hostContent.Hide();
        _joinContent.Hide();
        _lobbyContent.Show();
        var players = configuration.Players.Where(slot => slot.Control != MultiplayerPlayerControl.Closed).ToList();
        _lobbySeats.Text = string.Join("\n", players.Select((slot, index) => slot.Control switch
        {
            MultiplayerPlayerControl.Host => $"{index + 1}. {slot.Name} - Host, ready",
            MultiplayerPlayerControl.Ai => $"{index + 1}. {slot.Name} - AI {slot.AiDifficulty}, ready",
            _ when string.IsNullOrWhiteSpace(slot.Name) => $"{index + 1}. Waiting for remote player...",
            _ => $"{index + 1}. {slot.Name} - Remote, ready"
        }));
        // Counts the seats still waiting. It blocks starting the game and enables inviting.
        var missingRemoteSeats = players.Count(slot =>
            slot.Control == MultiplayerPlayerControl.Remote && string.IsNullOrWhiteSpace(slot.Name));
        // Clients never see the primary button, so only the host can start the game.
        _primaryAction.Text = isHost ? "Start Game" : "Waiting for Host";
        _primaryAction.Visible = isHost;
        _primaryAction.Disabled = missingRemoteSeats > 0;
        _inviteFriends.Visible = isHost && isSteam;
        _inviteFriends.Disabled = missingRemoteSeats == 0;
        _inviteFriends.Text = GameLocalization.Text(missingRemoteSeats > 0 ? "MULTIPLAYER_INVITE_STEAM" : "MULTIPLAYER_NO_REMOTE_SEATS");
        _inviteFriends.TooltipText = GameLocalization.Text(missingRemoteSeats > 0 ? "MULTIPLAYER_INVITE_STEAM_TOOLTIP" : "MULTIPLAYER_NO_REMOTE_SEATS_TOOLTIP");
        // For direct hosting the address label is left as it is, so a value set through
        // SetLobbyAddress stays.
        if (isSteam)
        {
            _lobbyAddress.Text = GameLocalization.Text(configuration.SteamAccess == SteamLobbyAccess.InviteOnly ? "MULTIPLAYER_STEAM_PRIVATE_NOTE" : "MULTIPLAYER_STEAM_INVITE_NOTE");
        }
        SetJoinStatus(missingRemoteSeats > 0
            ? $"Waiting for {missingRemoteSeats} remote player{(missingRemoteSeats == 1 ? "" : "s")}."
            : isHost ? "All seats are ready. You can start the game." : "All seats are ready. Waiting for the host to start.");
        // Appended after SetJoinStatus so the note follows the status message and takes its
        // colour.
        if (configuration.AdvisorModeEnabled)
        {
            _status.Text += " Advisor Mode is enabled; results will be recorded as Assisted.";
        }
    }

    /// <summary>
    /// Builds the whole widget tree once, in this order: mode buttons, the host form with eight
    /// seat rows, the lobby view, the join form, then the shared status label and action buttons.
    /// RefreshFields runs at the end because the conditional fields depend on the option values set
    /// here.
    /// </summary>
    private void BuildUi()
    {
        var dim = new ColorRect { Color = new Color("#080B0D", 0.97f) };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);
        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(940, 730) };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Surface, GameTheme.Brass, 8, 1));
        center.AddChild(panel);
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 22);
        margin.AddThemeConstantOverride("margin_top", 20);
        margin.AddThemeConstantOverride("margin_right", 22);
        margin.AddThemeConstantOverride("margin_bottom", 20);
        panel.AddChild(margin);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 11);
        margin.AddChild(box);

        var title = new HBoxContainer();
        box.AddChild(title);
        var heading = new Label { Text = "Multiplayer", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        GameTheme.ApplyLabel(heading, false, 24);
        heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        title.AddChild(heading);
        var close = new Button { Text = "X", TooltipText = "CLOSE\nClose multiplayer setup.", CustomMinimumSize = new Vector2(34, 34) };
        GameTheme.ApplyButton(close);
        close.Pressed += ClosePanel;
        title.AddChild(close);

        var modes = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        modes.AddThemeConstantOverride("separation", 8);
        box.AddChild(modes);
        _steamHostModeButton = new Button { Text = "MULTIPLAYER_HOST_STEAM", CustomMinimumSize = new Vector2(190, 38), ToggleMode = true };
        _directHostModeButton = new Button { Text = "MULTIPLAYER_HOST_DIRECT", CustomMinimumSize = new Vector2(190, 38), ToggleMode = true };
        var directJoin = new Button { Text = "MULTIPLAYER_JOIN_DIRECT", CustomMinimumSize = new Vector2(190, 38), ToggleMode = true };
        // Placing the three toggles in one ButtonGroup keeps exactly one mode looking pressed.
        var modeGroup = new ButtonGroup();
        _steamHostModeButton.ButtonGroup = modeGroup;
        _directHostModeButton.ButtonGroup = modeGroup;
        directJoin.ButtonGroup = modeGroup;
        GameTheme.ApplyButton(_steamHostModeButton);
        GameTheme.ApplyButton(_directHostModeButton);
        GameTheme.ApplyButton(directJoin);
        _steamHostModeButton.Pressed += () => SelectMode(SetupMode.SteamHost);
        _directHostModeButton.Pressed += () => SelectMode(SetupMode.DirectHost);
        directJoin.Pressed += () => SelectMode(SetupMode.DirectJoin);
        modes.AddChild(_steamHostModeButton);
        modes.AddChild(_directHostModeButton);
        modes.AddChild(directJoin);
        _steamHostModeButton.ButtonPressed = true;
        // Runs during _Ready, before Open, so _steamAvailable is still false here.
        _steamHostModeButton.Disabled = !_steamAvailable;

        _hostContent = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _hostContent.AddThemeConstantOverride("separation", 9);
        box.AddChild(_hostContent);
        var config = new GridContainer { Columns = 4, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        config.AddThemeConstantOverride("h_separation", 10);
        config.AddThemeConstantOverride("v_separation", 8);
        _hostContent.AddChild(config);

        _mapSource = AddOption(config, "Map", "Seeded random map", "Load map file");
        _mapButton = new Button
        {
            Text = "MAIN_LOAD_MAP",
            TooltipText = "MAIN_LOAD_MAP_TOOLTIP",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true
        };
        GameTheme.ApplyButton(_mapButton);
        _mapButton.Pressed += OpenMapSelection;
        // Shell returns the labelled box, which RefreshFields later shows or hides as the button's
        // parent.
        Shell(config, "Map file").AddChild(_mapButton);
        // The selection panel calls SelectMap when a map is chosen, which is the same path
        // SelectInitialMap uses.
        _mapSelectionPanel = new SandboxMapSelectionPanel { MapSelected = SelectMap };
        AddChild(_mapSelectionPanel);
        SelectInitialMap();
        // The seed range starts at 1 and ends at int.MaxValue, so the cast to int in
        // BuildConfiguration cannot overflow.
        _seed = AddSpin(config, "Seed", 1, int.MaxValue, ValteBex.World.WorldRandomGenerator.CreateSeed());
        _townNames = AddOption(config, "Town names", "English towns", "US towns", "Australian towns", "German towns", "French towns", "Japanese towns");
        _victory = AddOption(config, "Victory", "Highest net worth", "Reach net worth", "Reach share price", "Deliver cargo", "Complete contracts");
        _target = AddSpin(config, "Target", 1, 10_000_000, 25_000);
        _cargo = AddOption(config, "Cargo", "Goods", "Coal", "Oil", "Steel");
        _endYear = AddSpin(config, "End year", 1821, 2100, 1900);
        _advisorMode = new CheckBox
        {
            Text = "Strategic Advisor",
            TooltipText = "ADVISOR MODE\nAll human players can request live strategic advice.\nResults from this lobby are recorded as Assisted."
        };
        _advisorMode.AddThemeColorOverride("font_color", GameTheme.Text);
        Shell(config, "Assistance").AddChild(_advisorMode);
        _companyAuction = new CheckBox
        {
            Text = "Opening company auction",
            TooltipText = "Generate N+1 companies and allocate them through the pre-game Dutch auction."
        };
        _companyAuction.AddThemeColorOverride("font_color", GameTheme.Text);
        Shell(config, "Company start").AddChild(_companyAuction);
        _steamAccess = AddOption(config,
            "Steam access",
            "Invite only",
            "Friends can join");
        _steamAccess.TooltipText = "MULTIPLAYER_STEAM_ACCESS_TOOLTIP";
        // Keeps the labelled shell around the Steam access option so SelectMode can hide the
        // option together with its label in direct modes.
        _steamAccessShell = _steamAccess.GetParent<Control>();
        _mapSource.ItemSelected += _ => RefreshFields();
        // Index 4 is "Complete contracts" in the victory list above. Picking it resets the target
        // from RecommendedContractTarget, using the fixed first argument and the current end year.
        _victory.ItemSelected += index =>
        {
            if (index == 4)
            {
                _target.Value = (double)ScenarioVictoryTargets.RecommendedContractTarget(
                    1820,
                    (int)_endYear.Value);
            }

            RefreshFields();
        };
        // Keeps the recommended contract target in step with the end year, but only while
        // contracts is the selected victory type. Any other target value is left alone.
        _endYear.ValueChanged += _ =>
        {
            if (_victory.Selected == 4)
            {
                _target.Value = (double)ScenarioVictoryTargets.RecommendedContractTarget(
                    1820,
                    (int)_endYear.Value);
            }
        };

        var seats = new Label { Text = "Player seats" };
        GameTheme.ApplyLabel(seats, false, 16);
        seats.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        _hostContent.AddChild(seats);
        var headers = new GridContainer { Columns = 5 };
        headers.AddThemeConstantOverride("h_separation", 8);
        foreach (var text in new[] { "Seat", "Control", "Name", "AI personality", "Strength" })
        {
            // HeaderSize returns the same widths that AddSeat gives its seat row widgets, so each
            // header sits over its column.
            var header = new Label { Text = text, CustomMinimumSize = HeaderSize(text) };
            GameTheme.ApplyLabel(header, true, 11);
            headers.AddChild(header);
        }
        _hostContent.AddChild(headers);
        var scroll = new VBoxContainer();
        scroll.AddThemeConstantOverride("separation", 5);
        _hostContent.AddChild(scroll);
        // Always exactly eight seats. BuildConfiguration sends all of them, Closed ones included.
        for (var index = 0; index < 8; index++)
        {
            AddSeat(scroll, index);
        }

        _lobbyContent = new VBoxContainer
        {
            Visible = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _lobbyContent.AddThemeConstantOverride("separation", 14);
        box.AddChild(_lobbyContent);
        var lobbyTitle = new Label { Text = "Lobby waiting room" };
        GameTheme.ApplyLabel(lobbyTitle, false, 18);
        lobbyTitle.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        _lobbyContent.AddChild(lobbyTitle);
        // Placeholder text until SetLobbyAddress or a Steam note replaces it.
        _lobbyAddress = new Label { Text = "Direct connection: port 18200" };
        GameTheme.ApplyLabel(_lobbyAddress, true, 12);
        _lobbyContent.AddChild(_lobbyAddress);
        _lobbySeats = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(_lobbySeats, false, 14);
        _lobbyContent.AddChild(_lobbySeats);
        _inviteFriends = new Button
        {
            Text = "MULTIPLAYER_INVITE_STEAM",
            CustomMinimumSize = new Vector2(190, 36),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            Visible = false
        };
        GameTheme.ApplyAccentButton(_inviteFriends);
        _inviteFriends.Pressed += () => SteamInviteRequested?.Invoke();
        _lobbyContent.AddChild(_inviteFriends);
        var edit = new Button
        {
            Text = "Edit Setup",
            CustomMinimumSize = new Vector2(120, 34),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin
        };
        GameTheme.ApplyButton(edit);
        edit.Pressed += EditLobbySetup;
        _lobbyContent.AddChild(edit);

        _joinContent = new VBoxContainer
        {
            Visible = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _joinContent.AddThemeConstantOverride("separation", 14);
        box.AddChild(_joinContent);
        var joinTitle = new Label { Text = "Join a direct-IP game" };
        GameTheme.ApplyLabel(joinTitle, false, 18);
        joinTitle.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        _joinContent.AddChild(joinTitle);
        var join = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        join.AddThemeConstantOverride("h_separation", 12);
        join.AddThemeConstantOverride("v_separation", 12);
        _joinContent.AddChild(join);
        _joinName = AddLine(join, "Player name", "Player");
        _joinAddress = AddLine(join, "Host address", "127.0.0.1");
        _joinPort = AddSpin(join, "Port", 1024, 65535, 18200);
        var hint = new Label { Text = "Enter the address shown by the host. LAN and direct-IP connections will use this screen." };
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        GameTheme.ApplyLabel(hint, true, 12);
        _joinContent.AddChild(hint);

        _status = new Label { SizeFlagsVertical = SizeFlags.ExpandFill };
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        GameTheme.ApplyLabel(_status, true, 12);
        box.AddChild(_status);
        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        actions.AddThemeConstantOverride("separation", 10);
        box.AddChild(actions);
        var cancel = new Button { Text = "Cancel", CustomMinimumSize = new Vector2(100, 36) };
        GameTheme.ApplyButton(cancel);
        cancel.Pressed += ClosePanel;
        actions.AddChild(cancel);
        _primaryAction = new Button { Text = "Create Lobby", CustomMinimumSize = new Vector2(150, 36) };
        GameTheme.ApplyAccentButton(_primaryAction);
        _primaryAction.Pressed += PrimaryAction;
        actions.AddChild(_primaryAction);
        // Makes the map, seed, town, target and cargo fields match the initial option selections.
        RefreshFields();
    }

    /// <summary>
    /// Adds one seat row and records it in _slots. Seat 0 is fixed as the host with a disabled
    /// control. Seats 1 to 3 default to AI, which is item 1, and seats 4 to 7 default to Closed,
    /// which is item 2. RefreshSlot then clears the preset names of Closed seats.
    /// </summary>
    private void AddSeat(Container parent, int index)
    {
        var grid = new GridContainer { Columns = 5, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 8);
        parent.AddChild(grid);
        var seat = new Label { Text = (index + 1).ToString(), CustomMinimumSize = new Vector2(70, 30) };
        GameTheme.ApplyLabel(seat, false, 14);
        grid.AddChild(seat);
        var control = new OptionButton { CustomMinimumSize = new Vector2(150, 30) };
        if (index == 0)
        {
            control.AddItem("Host (you)", (int)MultiplayerPlayerControl.Host);
            control.Disabled = true;
        }
        else
        {
            control.AddItem("Remote", (int)MultiplayerPlayerControl.Remote);
            control.AddItem("AI", (int)MultiplayerPlayerControl.Ai);
            control.AddItem("Closed", (int)MultiplayerPlayerControl.Closed);
            // Items are Remote, AI and Closed, so item index 1 is AI and item index 2 is Closed.
            control.Select(index <= 3 ? 1 : 2);
        }
        grid.AddChild(control);
        // Indexed by seat, so it must have one entry per seat, eight in all. The empty entries at
        // seats 6 and 7 are filled by RefreshSlot if those seats are switched to AI.
        var names = new[] { "Host", "Martha Switch", "Brunel Black", "Ada Signal", "George Gauge", "Clara Junction", "", "" };
        var name = new LineEdit { Text = names[index], CustomMinimumSize = new Vector2(190, 30) };
        grid.AddChild(name);
        var personality = new OptionButton { CustomMinimumSize = new Vector2(190, 30) };
        foreach (var value in Enum.GetValues<AiPersonality>())
        {
            // Item ids keep the enum values, so BuildConfiguration can cast them back without
            // relying on list position.
            personality.AddItem(SeparateWords(value.ToString()), (int)value);
        }
        // Cycles personalities by seat. For example, with three personalities seat 4 gets item 1.
        personality.Select(index % personality.ItemCount);
        grid.AddChild(personality);
        var difficulty = new OptionButton { CustomMinimumSize = new Vector2(140, 30) };
        foreach (var value in Enum.GetValues<AiDifficulty>())
        {
            difficulty.AddItem(value.ToString(), (int)value);
        }
        // Gives seat N the Nth difficulty, capped at the last one. With four difficulties, seats 3
        // to 7 all get item 3.
        difficulty.Select(Math.Clamp(index, 0, difficulty.ItemCount - 1));
        grid.AddChild(difficulty);

        var slot = new SlotRow(index, control, name, personality, difficulty);
        _slots.Add(slot);
        // Each row's handler captures its own SlotRow record, so changing one seat's control only
        // refreshes that row.
        control.ItemSelected += _ => RefreshSlot(slot);
        RefreshSlot(slot);
    }

    /// <summary>
    /// In join mode it only checks that the name and address are not blank before raising
    /// JoinRequested. The port needs no check because the SpinBox keeps it between 1024 and 65535.
    /// In host modes a null _pendingConfiguration means no lobby is shown yet.
    /// </summary>
    private void PrimaryAction()
    {
        if (_setupMode == SetupMode.DirectJoin)
        {
            if (string.IsNullOrWhiteSpace(_joinName.Text) || string.IsNullOrWhiteSpace(_joinAddress.Text))
            {
                SetJoinStatus("Enter your player name and the host address.", true);
                return;
            }

            JoinRequested?.Invoke(_joinName.Text.Trim(), _joinAddress.Text.Trim(), (int)_joinPort.Value);
            return;
        }
        if (_pendingConfiguration is null)
        {
            CreateLobby();
        }
        else
        {
            StartPendingLobby();
        }
    }

    /// <summary>
    /// Any exception, whether from Validate or from an event handler, is shown as a red status.
    /// When Validate throws, ApplyLobbyConfiguration is never reached, so the host form stays
    /// visible with its values. The lobby view is shown before the events are raised, so the caller
    /// can update it from inside the handler.
    /// </summary>
    private void CreateLobby()
    {
        try
        {
            var configuration = BuildConfiguration();
            configuration.Validate();
            var isSteam = _setupMode == SetupMode.SteamHost;
            ApplyLobbyConfiguration(configuration, true, isSteam);
            if (isSteam)
            {
                BeginSteamHost();
                SteamHostRequested?.Invoke(configuration);
            }
            else
            {
                HostRequested?.Invoke(configuration);
            }
        }
        catch (Exception exception)
        {
            SetJoinStatus(exception.Message, true);
        }
    }

    /// <summary>
    /// The null check protects against a configuration cleared between the button check and this
    /// call.
    /// </summary>
    private void StartPendingLobby()
    {
        if (_pendingConfiguration is null)
        {
            return;
        }
        StartRequested?.Invoke(_pendingConfiguration);
    }

    /// <summary>
    /// Raises the edit event while the old configuration is still held, then returns to the host
    /// form. All form widgets keep their values, so the host can adjust the settings and create the
    /// lobby again.
    /// </summary>
    private void EditLobbySetup()
    {
        LobbyEditRequested?.Invoke();
        _pendingConfiguration = null;
        _lobbyContent.Hide();
        _hostContent.Show();
        _primaryAction.Text = "Create Lobby";
        _primaryAction.Disabled = false;
        SetJoinStatus("The player creating this lobby is automatically the host.");
    }

    /// <summary>
    /// Shared by the X button, Cancel and Dismiss, so every way of closing also raises
    /// LobbyClosedRequested.
    /// </summary>
    private void ClosePanel()
    {
        LobbyClosedRequested?.Invoke();
        Hide();
    }

    /// <summary>
    /// Switching mode always leaves the lobby view and drops any pending configuration, so the next
    /// primary press creates a lobby or connects instead of starting a game.
    /// </summary>
    private void SelectMode(SetupMode mode)
    {
        _setupMode = mode;
        var joining = mode == SetupMode.DirectJoin;
        _pendingConfiguration = null;
        _hostContent.Visible = !joining;
        _joinContent.Visible = joining;
        _lobbyContent.Visible = false;
        _primaryAction.Text = joining ? "Connect" : "Create Lobby";
        _primaryAction.Visible = true;
        _primaryAction.Disabled = false;
        _steamAccessShell.Visible = mode == SetupMode.SteamHost;
        _status.Text = "";
        _status.RemoveThemeColorOverride("font_color");
    }

    private void Submit()
    {
        try
        {
            var configuration = BuildConfiguration();
            configuration.Validate();
            _status.Text = "Creating lobby...";
            StartRequested?.Invoke(configuration);
        }
        catch (Exception exception)
        {
            _status.Text = exception.Message;
            _status.AddThemeColorOverride("font_color", GameTheme.Danger);
        }
    }

    /// <summary>
    /// Turns the host form into a configuration. The victory and cargo options are mapped by list
    /// position, with any other index falling back to highest net worth and goods. Fields that do
    /// not apply stay null: no target for highest net worth, a target year only for contracts and
    /// cargo delivery, and a resource only for cargo delivery. Town names are cast straight from
    /// the option index, so that list must follow the enum's order.
    /// </summary>
    private MultiplayerGameConfiguration BuildConfiguration()
    {
        var type = _victory.Selected switch
        {
            1 => ScenarioVictoryConditionType.ReachPlayerNetWorth,
            2 => ScenarioVictoryConditionType.ReachCompanySharePrice,
            3 => ScenarioVictoryConditionType.DeliverCargoByYear,
            4 => ScenarioVictoryConditionType.CompleteContracts,
            _ => ScenarioVictoryConditionType.HighestNetWorthAtEndYear
        };
        var resource = _cargo.Selected switch
        {
            1 => ValteBex.World.ResourceType.Coal,
            2 => ValteBex.World.ResourceType.Oil,
            3 => ValteBex.World.ResourceType.Steel,
            _ => ValteBex.World.ResourceType.Goods
        };
        var target = (decimal)_target.Value;
        var year = (int)_endYear.Value;
        var configuration = new MultiplayerGameConfiguration
        {
            EndYear = year,
            AdvisorModeEnabled = _advisorMode.ButtonPressed,
            SteamAccess = _steamAccess.Selected == 0 ? SteamLobbyAccess.InviteOnly : SteamLobbyAccess.FriendsOnly,
            CompanyStartMode = _companyAuction.ButtonPressed
                ? ValteBex.Auctions.CompanyStartMode.Auction
                : ValteBex.Auctions.CompanyStartMode.Traditional,
            Map = new MultiplayerMapConfiguration
            {
                Kind = _mapSource.Selected == 0 ? ScenarioMapKind.Random : ScenarioMapKind.Load,
                Path = _mapPath,
                Random = new ValteBex.World.WorldRandomGeneratorOptions
                {
                    Seed = (int)_seed.Value,
                    CityNameStyle = (ValteBex.World.CityNameStyle)_townNames.Selected
                }
            },
            Victory = new ScenarioVictoryCondition
            {
                Type = type,
                TargetAmount = type == ScenarioVictoryConditionType.HighestNetWorthAtEndYear ? null : target,
                TargetYear = type is ScenarioVictoryConditionType.CompleteContracts or ScenarioVictoryConditionType.DeliverCargoByYear ? year : null,
                Resource = type == ScenarioVictoryConditionType.DeliverCargoByYear ? resource : null,
                Description = DescribeVictory(type, target, resource, year)
            }
        };
        // Seat control, personality and difficulty are read through item ids rather than
        // positions. Seat 0 has only the Host item, and the others use the enum values stored by
        // AddSeat.
        foreach (var slot in _slots)
        {
            configuration.Players.Add(new MultiplayerPlayerSlot
            {
                Control = (MultiplayerPlayerControl)slot.Control.GetItemId(slot.Control.Selected),
                Name = slot.Name.Text.Trim(),
                AiPersonality = (AiPersonality)slot.Personality.GetItemId(slot.Personality.Selected),
                AiDifficulty = (AiDifficulty)slot.Difficulty.GetItemId(slot.Difficulty.Selected)
            });
        }
        return configuration;
    }

    /// <summary>
    /// Each widget sits inside a Shell box, so hiding its parent hides the widget together with its
    /// label. Option index 1 of the map source means a file is loaded, and index 0 means a seeded
    /// random map. Victory index 0 needs no target, and index 3 is the only one that needs a cargo.
    /// </summary>
    private void RefreshFields()
    {
        _mapButton.GetParent<Control>().Visible = _mapSource.Selected == 1;
        _seed.GetParent<Control>().Visible = _mapSource.Selected == 0;
        _townNames.GetParent<Control>().Visible = _mapSource.Selected == 0;
        _target.GetParent<Control>().Visible = _victory.Selected != 0;
        _cargo.GetParent<Control>().Visible = _victory.Selected == 3;
    }

    /// <summary>
    /// Rescans the maps folder each time the panel opens, so files added while the game runs are
    /// picked up. The current path is passed so the panel can mark it.
    /// </summary>
    private void OpenMapSelection()
    {
        var maps = LoadMapChoices();
        _mapSelectionPanel.ShowMaps(
            maps,
            _mapPath,
            GameLocalization.Text("MAIN_LOAD_MAP"),
            GameLocalization.Text("SANDBOX_MAP_SELECTION_DESCRIPTION"));
    }

    /// <summary>
    /// Prefers small.json, matched without regard to case, and otherwise takes the first map in
    /// name order. When there are no maps the path stays empty.
    /// </summary>
    private void SelectInitialMap()
    {
        var maps = LoadMapChoices();
        if (maps.Count == 0)
        {
            return;
        }

        var selected = maps.FirstOrDefault(candidate =>
            string.Equals(candidate.Path, "res://Maps/small.json", StringComparison.OrdinalIgnoreCase))
            ?? maps[0];
        SelectMap(selected.Path);
    }

    /// <summary>
    /// Returns an empty list when the folder is missing. Otherwise maps are sorted by display name,
    /// ignoring case and using the current culture.
    /// </summary>
    private static List<SandboxMapChoice> LoadMapChoices()
    {
        if (!DirAccess.DirExistsAbsolute(MapsDirectory))
        {
            return new List<SandboxMapChoice>();
        }

        return GameContent.GetJsonPaths(MapsDirectory)
            .Select(path => new SandboxMapChoice(LoadMapName(path), path))
            .OrderBy(choice => choice.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static string LoadMapName(string path)
    {
        try
        {
            return GameContent.LoadMapName(path);
        }
        catch
        {
            return Path.GetFileNameWithoutExtension(path);
        }
    }

    private void SelectMap(string path)
    {
        _mapPath = path;
        _mapButton.Text = LoadMapName(path);
        _mapButton.TooltipText = SandboxMapSelectionPanel.DisplayPath(path);
    }

    /// <summary>
    /// Only Host and AI names can be edited. Switching to Remote or Closed wipes the name, and
    /// switching to AI with a blank name fills in a 1-based default, so seat index 6 becomes "AI
    /// Player 7". Personality and strength are shown only for AI seats.
    /// </summary>
    private static void RefreshSlot(SlotRow row)
    {
        var type = (MultiplayerPlayerControl)row.Control.GetItemId(row.Control.Selected);
        row.Name.Editable = type is MultiplayerPlayerControl.Host or MultiplayerPlayerControl.Ai;
        row.Name.PlaceholderText = type == MultiplayerPlayerControl.Remote
            ? "Filled when player joins"
            : "Player name";
        if (type is MultiplayerPlayerControl.Remote or MultiplayerPlayerControl.Closed)
        {
            row.Name.Text = "";
        }
        else if (type == MultiplayerPlayerControl.Ai && string.IsNullOrWhiteSpace(row.Name.Text))
        {
            row.Name.Text = $"AI Player {row.Index + 1}";
        }
        row.Personality.Visible = type == MultiplayerPlayerControl.Ai;
        row.Difficulty.Visible = type == MultiplayerPlayerControl.Ai;
    }

    /// <summary>
    /// Returns the box holding the label, and callers add their widget as its second child. That is
    /// why GetParent on those widgets returns this box.
    /// </summary>
    private static VBoxContainer Shell(GridContainer grid, string text)
    {
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var label = new Label { Text = text };
        GameTheme.ApplyLabel(label, true, 11);
        box.AddChild(label);
        grid.AddChild(box);
        return box;
    }

    private static OptionButton AddOption(GridContainer grid, string label, params string[] items)
    {
        var option = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        foreach (var item in items)
        {
            option.AddItem(item);
        }
        Shell(grid, label).AddChild(option);
        return option;
    }

    private static LineEdit AddLine(GridContainer grid, string label, string value)
    {
        var line = new LineEdit { Text = value, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        Shell(grid, label).AddChild(line);
        return line;
    }

    /// <summary>
    /// MinValue and MaxValue are set before Value in the initializer, so the start value is not cut
    /// down to Godot's default range. For example, 25,000 would otherwise be clamped to 100.
    /// </summary>
    private static SpinBox AddSpin(GridContainer grid, string label, double min, double max, double value)
    {
        var spin = new SpinBox { MinValue = min, MaxValue = max, Value = value, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        Shell(grid, label).AddChild(spin);
        return spin;
    }

    /// <summary>
    /// The widths match the minimum sizes AddSeat gives each seat row widget. Anything not matched,
    /// which is "Strength", gets 140.
    /// </summary>
    private static Vector2 HeaderSize(string text) => text switch
    {
        "Seat" => new Vector2(70, 20),
        "Control" => new Vector2(150, 20),
        "Name" => new Vector2(190, 20),
        "AI personality" => new Vector2(190, 20),
        _ => new Vector2(140, 20)
    };

    /// <summary>
    /// Builds the text stored in the victory condition's Description. For example, reaching net
    /// worth with a target of 25000 gives "First player to reach £25,000 net worth wins." in a
    /// culture that uses a comma to group thousands.
    /// </summary>
    private static string DescribeVictory(ScenarioVictoryConditionType type, decimal target, ValteBex.World.ResourceType resource, int year) => type switch
    {
        ScenarioVictoryConditionType.ReachPlayerNetWorth => $"First player to reach £{target:N0} net worth wins.",
        ScenarioVictoryConditionType.ReachCompanySharePrice => $"First company to reach a £{target:N0} share price wins.",
        ScenarioVictoryConditionType.DeliverCargoByYear => $"First to deliver {target:N0} units of {resource.ToString().ToLowerInvariant()} by the end of {year} wins.",
        ScenarioVictoryConditionType.CompleteContracts => $"First to complete {target:N0} public or private contracts by the end of {year} wins.",
        _ => $"Highest player net worth at the end of {year} wins."
    };

    /// <summary>
    /// Puts a space wherever a lowercase letter is followed by an uppercase one, so "VeryHard"
    /// becomes "Very Hard". Runs of capitals are left joined.
    /// </summary>
    private static string SeparateWords(string value)
        => System.Text.RegularExpressions.Regex.Replace(value, "([a-z])([A-Z])", "$1 $2");
}
