/*
 * Runs the lobby and in-game networking between one host and its remote players, either over a
 * direct ENet UDP peer (Host/Join) or over Steam lobby messaging (HostSteam/JoinSteam). Every
 * outgoing message is a LobbyMessage serialized to UTF-8 JSON, and Send routes it to one peer or
 * to all peers. Incoming text reaches HandleMessage either from the ENet polling in _Process or
 * from the Steam message event, and HandleMessage dispatches it by message type and by role.
 * Clients send Join, Command and Speed requests, while the host seats players, raises
 * CommandReceived for its simulation and pushes lobby, start, state, clock, dispatch and speed
 * messages back. Speed preferences are shared state keyed by player name, and Close resets
 * everything before each new session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Godot;
using ValteBex.Commands;
using ValteBex.Economy;
using ValteBex.Multiplayer;
using ValteBex.Steamworks;

namespace ValteBex.UI;

/// <summary>
/// Authority-server networking for the immediate multiplayer lobby slice.
///
/// Godot remains only a transport adapter: hosts send complete state snapshots,
/// clients request named commands, and the selected host simulation owns all
/// economic decisions.
/// </summary>
public partial class MultiplayerLobbyNetwork : Node
{
    /// <summary>
    /// UDP port that Host listens on when the caller passes none.
    /// </summary>
    public const int DefaultPort = 18200;
    /// <summary>
    /// Clients send this value in Join, and a Steam host publishes it as lobby data; a peer with a
    /// different value is refused in AcceptPlayer or in OnSteamLobbyJoined.
    /// </summary>
    private const int ProtocolVersion = 1;

    private ENetMultiplayerPeer? _peer;
    private SteamPlatformService? _steam;
    /// <summary>
    /// Host-only map from a transport peer id (an ENet peer id or a Steam id) to the seat that peer
    /// took; on Steam its keys are also the recipients of every broadcast.
    /// </summary>
    private readonly Dictionary<ulong, MultiplayerPlayerSlot> _remoteSlots = [];
    /// <summary>
    /// Partial Steam transfers, keyed by sender and transfer id so that chunks from two senders
    /// never mix.
    /// </summary>
    private readonly Dictionary<(ulong Sender, string TransferId), SteamChunkAssembly> _steamChunks = [];
    /// <summary>
    /// Player name to chosen speed, compared case-insensitively so "ann" and "Ann" share one entry;
    /// 0 means paused and is the starting value for every seated player.
    /// </summary>
    private readonly Dictionary<string, double> _speedPreferences = new(StringComparer.OrdinalIgnoreCase);
    private TransportKind _transport = TransportKind.None;
    private ulong _steamLobbyId;
    /// <summary>
    /// On a client this is the lobby owner that host messages must come from; on the host it is set
    /// to its own Steam id.
    /// </summary>
    private ulong _steamHostId;
    private MultiplayerGameConfiguration? _configuration;
    private string _joiningPlayerName = "Player";
    private bool _isHost;
    private bool _joinSent;
    /// <summary>
    /// Once true, NormalizeSpeed and GetEffectiveSpeed switch from the lobby clamp and minimum to
    /// MultiplayerSpeedRules.
    /// </summary>
    private bool _gameStarted;
    /// <summary>
    /// Makes the connection-failure or host-lost report fire once, even though polling,
    /// OnPeerDisconnected and the Steam member-left event can each detect the loss.
    /// </summary>
    private bool _connectionFailureReported;

    /// <summary>
    /// The bool is true when raised on the host (Host, BroadcastLobby, lobby creation) and false
    /// when a client receives a Lobby message.
    /// </summary>
    public event Action<MultiplayerGameConfiguration, bool>? LobbyUpdated;
    /// <summary>
    /// Carries the received configuration, the decoded state JSON and the local joining player
    /// name.
    /// </summary>
    public event Action<MultiplayerGameConfiguration, string, string>? GameStartReceived;
    public event Action<ICommand, string>? CommandReceived;
    public event Action<string>? StateSnapshotReceived;
    public event Action<string>? DispatchMessageReceived;
    /// <summary>
    /// Arguments are elapsed seconds, normalized effective speed, the preference label, whether
    /// preferences differ, and the per-contract progress.
    /// </summary>
    public event Action<double, double, string, bool, IReadOnlyList<MultiplayerContractProgress>>? ClockSyncReceived;
    public event Action<double, string, bool>? EffectiveSpeedChanged;
    public event Action<string, bool>? StatusChanged;
    /// <summary>
    /// The bool is true when the client lost its host and false when the host saw a seated remote
    /// player leave.
    /// </summary>
    public event Action<string, bool>? SessionPeerDisconnected;

    /// <summary>
    /// Needs a live ENet peer or, on Steam, a lobby id, which arrives only in OnSteamLobbyCreated;
    /// until then the Broadcast methods that check IsHost do nothing.
    /// </summary>
    public bool IsHost => _isHost && (_peer is not null || _transport == TransportKind.Steam && _steamLobbyId != 0);
    /// <summary>
    /// Also requires _joinSent, so a client is not counted as connected until its Join has gone
    /// out.
    /// </summary>
    public bool IsClient => !_isHost && (_peer is not null || _transport == TransportKind.Steam && _steamHostId != 0) && _joinSent;
    public bool IsSteamLobby => _transport == TransportKind.Steam;
    public ulong SteamLobbyId => _steamLobbyId;

    public override void _ExitTree() => Close();

    public override void _Process(double delta)
    {
        // Only the ENet transport is polled here; Steam traffic arrives through the event handlers
        // attached in AttachSteam.
        if (_peer is null) return;
        _peer.Poll();
        // A client that has not joined yet watches the connection status and sends Join once, on
        // the first frame that reports Connected.
        if (!_isHost && !_joinSent)
        {
            var status = _peer.GetConnectionStatus();
            if (status == MultiplayerPeer.ConnectionStatus.Connected)
            {
                _joinSent = true;
                OnConnectedToServer();
            }
            else if (status == MultiplayerPeer.ConnectionStatus.Disconnected
                && !_connectionFailureReported)
            {
                _connectionFailureReported = true;
                StatusChanged?.Invoke("Could not connect to the host.", true);
            }
        }
        else if (!_isHost && _joinSent
            && _peer.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Disconnected
            && !_connectionFailureReported)
        {
            _connectionFailureReported = true;
            SessionPeerDisconnected?.Invoke("Host", true);
        }
        while (_peer.GetAvailablePacketCount() > 0)
        {
            // The sender is read before GetPacket because GetPacketPeer describes the packet that
            // GetPacket is about to consume.
            int sender = _peer.GetPacketPeer();
            byte[] data = _peer.GetPacket();
            HandleMessage((ulong)sender, Encoding.UTF8.GetString(data));
        }
    }

    public Error Host(MultiplayerGameConfiguration configuration, int port = DefaultPort)
    {
        // Close first, so nothing from an earlier session survives; if CreateServer fails, the
        // object stays closed with no peer.
        Close();
        configuration.Validate();
        _peer = new ENetMultiplayerPeer();
        // Allows 7 clients and 4 channels with no bandwidth limit; the channels match the 0 to 3
        // used by the Send calls in this class.
        var error = _peer.CreateServer(port, 7, 4, 0, 0);
        if (error != Error.Ok) { _peer = null; return error; }
        _isHost = true;
        _transport = TransportKind.Direct;
        _peer.PeerDisconnected += OnPeerDisconnected;
        _configuration = configuration;
        _speedPreferences.Clear();
        string? hostName = configuration.Players
            .Find(slot => slot.Control == MultiplayerPlayerControl.Host)?
            .Name;
        // The host starts paused at speed 0, so the lobby minimum stays 0 until the host picks a
        // speed.
        if (!string.IsNullOrWhiteSpace(hostName)) _speedPreferences[hostName] = 0;
        StatusChanged?.Invoke($"Lobby is listening on UDP port {port}.", false);
        LobbyUpdated?.Invoke(configuration, true);
        return Error.Ok;
    }

    public Error Join(string playerName, string address, int port)
    {
        Close();
        _joiningPlayerName = playerName;
        _peer = new ENetMultiplayerPeer();
        // Opens 4 channels to match the server; the final 0 lets the local port be chosen freely.
        var error = _peer.CreateClient(address, port, 4, 0, 0, 0);
        if (error != Error.Ok) { _peer = null; return error; }
        _isHost = false;
        _transport = TransportKind.Direct;
        // Join is not sent here; _Process sends it once the status turns Connected.
        _joinSent = false;
        _connectionFailureReported = false;
        _peer.PeerDisconnected += OnPeerDisconnected;
        StatusChanged?.Invoke($"Connecting to {address}:{port}...", false);
        return Error.Ok;
    }

    public Error HostSteam(MultiplayerGameConfiguration configuration, SteamPlatformService steam)
    {
        Close();
        configuration.Validate();
        if (!steam.IsSteamMultiplayerAvailable) return Error.Unavailable;
        _configuration = configuration;
        _isHost = true;
        _transport = TransportKind.Steam;
        AttachSteam(steam);
        InitializeHostPreferences(configuration);
        StatusChanged?.Invoke("Creating Steam lobby…", false);
        // The lobby size counts only Host and Remote seats, so other slot kinds take no Steam
        // lobby place.
        int humans = configuration.Players.Count(slot => slot.Control is MultiplayerPlayerControl.Host or MultiplayerPlayerControl.Remote);
        // Success only means the request was issued; the lobby id arrives later in
        // OnSteamLobbyCreated, or the attempt fails in OnSteamLobbyOperationFailed.
        if (steam.CreateSteamLobby(humans, (int)configuration.SteamAccess)) return Error.Ok;
        Close();
        return Error.CantConnect;
    }

    public Error JoinSteam(string playerName, ulong lobbyId, SteamPlatformService steam)
    {
        Close();
        if (!steam.IsSteamMultiplayerAvailable || lobbyId == 0) return Error.Unavailable;
        // An empty name falls back to the Steam persona name; the host trims and checks the name
        // again in AcceptPlayer.
        _joiningPlayerName = string.IsNullOrWhiteSpace(playerName) ? steam.PersonaName : playerName.Trim();
        _isHost = false;
        _transport = TransportKind.Steam;
        _joinSent = false;
        _connectionFailureReported = false;
        AttachSteam(steam);
        StatusChanged?.Invoke("Joining Steam lobby…", false);
        if (steam.JoinSteamLobby(lobbyId)) return Error.Ok;
        Close();
        return Error.CantConnect;
    }

    public bool ShowSteamInviteDialog()
    {
        return IsHost && IsSteamLobby && (_steam?.ShowSteamInviteDialog() ?? false);
    }

    public void BroadcastGameStart(string stateJson)
    {
        // Checks the raw host flag rather than IsHost, so on Steam this also works before the
        // lobby id has arrived.
        if (!_isHost || _configuration is null)
            throw new InvalidOperationException("Only the host can start the lobby game.");
        // Marks the game started before anything is sent, so the start payload and the following
        // speed broadcast both use the in-game speed rules.
        BeginGameSpeedVoting();
        // Once the game starts, new Steam members can no longer join the lobby.
        if (_transport == TransportKind.Steam) _steam?.SetSteamLobbyJoinable(false);
        Send(0, new LobbyMessage
        {
            Type = LobbyMessageType.Start,
            ProtocolVersion = ProtocolVersion,
            ConfigurationJson = MultiplayerGameConfigurationJson.ToJson(_configuration),
            StateJson = Compress(stateJson),
            StateCompressed = true,
        }, MultiplayerPeer.TransferModeEnum.Reliable, 2);
        BroadcastSpeedPreferences();
    }

    public void SendCommand(ICommand command)
    {
        // The request goes to peer 1, the ENet server; on Steam, Send maps that target to the
        // lobby owner.
        if (!IsClient) throw new InvalidOperationException("Only a connected client sends command requests.");
        Send(1, new LobbyMessage
        {
            Type = LobbyMessageType.Command,
            ProtocolVersion = ProtocolVersion,
            CommandJson = MultiplayerCommandJson.ToJson(command),
        }, MultiplayerPeer.TransferModeEnum.Reliable, 0);
    }

    public void BroadcastState(string stateJson)
    {
        // Snapshots are gzip-compressed and carry the current effective speed and preference map,
        // which clients apply through ApplyReceivedSpeed.
        if (!IsHost) return;
        Send(0, new LobbyMessage
        {
            Type = LobbyMessageType.State,
            ProtocolVersion = ProtocolVersion,
            StateJson = Compress(stateJson),
            StateCompressed = true,
            Speed = GetEffectiveSpeed(),
            SpeedPreferencesJson = JsonSerializer.Serialize(_speedPreferences),
        }, MultiplayerPeer.TransferModeEnum.Reliable, 2);
    }

    public void BroadcastDispatchMessage(string message)
    {
        if (!IsHost || string.IsNullOrWhiteSpace(message)) return;
        Send(0, new LobbyMessage
        {
            Type = LobbyMessageType.Dispatch,
            ProtocolVersion = ProtocolVersion,
            DispatchMessage = message,
        }, MultiplayerPeer.TransferModeEnum.Reliable, 3);
    }

    public void BroadcastClock(double elapsedSeconds, IEnumerable<PublicContract> contracts)
    {
        if (!IsHost) return;
        double speed = GetEffectiveSpeed();
        Send(0, new LobbyMessage
        {
            Type = LobbyMessageType.Clock,
            ProtocolVersion = ProtocolVersion,
            ElapsedSeconds = elapsedSeconds,
            Speed = speed,
            SpeedPreferencesJson = JsonSerializer.Serialize(_speedPreferences),
            ContractProgressJson = JsonSerializer.Serialize(contracts.Select(contract =>
                new MultiplayerContractProgress(
                    contract.Id,
                    new Dictionary<Guid, int>(contract.ProgressByCompanyId),
                    contract.CompletedCompanyId,
                    contract.CompletedPlayerId,
                    contract.CompletedYear))),
        }, MultiplayerPeer.TransferModeEnum.UnreliableOrdered, 1);
    }

    public void SetSpeedPreference(string playerName, double speed)
    {
        // Clamped on both sides: here first, and again by the host when a client's request
        // arrives.
        speed = NormalizeSpeed(speed);
        if (IsHost)
        {
            _speedPreferences[playerName] = speed;
            BroadcastSpeedPreferences();
        }
        else if (IsClient)
        {
            // A client only asks; the host stores the value and sends the resulting speed back to
            // everyone.
            Send(1, new LobbyMessage
            {
                Type = LobbyMessageType.Speed,
                ProtocolVersion = ProtocolVersion,
                Speed = speed,
            }, MultiplayerPeer.TransferModeEnum.Reliable, 0);
        }
    }

    public void Close()
    {
        _peer?.Close();
        _peer = null;
        // Handlers are detached before leaving, so any event raised during the leave no longer
        // reaches this object.
        if (_steam is not null)
        {
            _steam.SteamLobbyCreated -= OnSteamLobbyCreated;
            _steam.SteamLobbyJoined -= OnSteamLobbyJoined;
            _steam.SteamLobbyOperationFailed -= OnSteamLobbyOperationFailed;
            _steam.SteamLobbyMemberLeft -= OnSteamLobbyMemberLeft;
            _steam.SteamMessageReceived -= OnSteamMessageReceived;
            _steam.LeaveSteamLobby();
        }
        _steam = null;
        _transport = TransportKind.None;
        _steamLobbyId = 0;
        _steamHostId = 0;
        _configuration = null;
        _remoteSlots.Clear();
        _steamChunks.Clear();
        _speedPreferences.Clear();
        _joinSent = false;
        _gameStarted = false;
    }

    internal void BeginGameSpeedVoting()
    {
        _gameStarted = true;
        // Loops over a copy of the keys so each entry can be rewritten during the loop; lobby-time
        // values are re-normalized under the in-game rules.
        foreach (string player in _speedPreferences.Keys.ToArray())
            _speedPreferences[player] = MultiplayerSpeedRules.Normalize(_speedPreferences[player]);
    }

    private void AttachSteam(SteamPlatformService steam)
    {
        _steam = steam;
        steam.SteamLobbyCreated += OnSteamLobbyCreated;
        steam.SteamLobbyJoined += OnSteamLobbyJoined;
        steam.SteamLobbyOperationFailed += OnSteamLobbyOperationFailed;
        steam.SteamLobbyMemberLeft += OnSteamLobbyMemberLeft;
        steam.SteamMessageReceived += OnSteamMessageReceived;
    }

    private void OnSteamLobbyCreated(ulong lobbyId)
    {
        // Ignores a late callback from a session that was closed or changed role in the meantime.
        if (_transport != TransportKind.Steam || !_isHost || _steam is null) return;
        _steamLobbyId = lobbyId;
        _steamHostId = _steam.SteamId;
        // These lobby data keys are what joining clients read; the protocol key is checked in
        // OnSteamLobbyJoined.
        _steam.SetSteamLobbyData("valtebex_protocol", ProtocolVersion.ToString());
        _steam.SetSteamLobbyData("valtebex_lobby", _configuration?.LobbyName ?? "ValteBex");
        _steam.SetSteamLobbyData("valtebex_access", _configuration?.SteamAccess.ToString() ?? nameof(SteamLobbyAccess.FriendsOnly));
        StatusChanged?.Invoke("Steam lobby ready. Invite friends from the Steam overlay.", false);
        if (_configuration is not null) LobbyUpdated?.Invoke(_configuration, true);
    }

    private void OnSteamLobbyOperationFailed(string message)
    {
        if (_transport != TransportKind.Steam) return;
        StatusChanged?.Invoke($"{message} Use direct hosting or joining as a fallback.", true);
        Close();
    }

    private void OnSteamLobbyJoined(ulong lobbyId, ulong ownerId)
    {
        if (_transport != TransportKind.Steam || _isHost || _steam is null) return;
        _steamLobbyId = lobbyId;
        _steamHostId = ownerId;
        // A missing or non-numeric protocol value counts as a mismatch, so the client closes
        // instead of joining.
        if (!int.TryParse(_steam.GetSteamLobbyData("valtebex_protocol"), out int protocol)
            || protocol != ProtocolVersion)
        {
            StatusChanged?.Invoke("The host uses a different multiplayer protocol version.", true);
            Close();
            return;
        }
        // Steam has no connection-status polling, so the lobby join itself counts as connected and
        // Join is sent at once.
        _joinSent = true;
        OnConnectedToServer();
        StatusChanged?.Invoke("Connected through Steam. Waiting for the host…", false);
    }

    private void OnSteamMessageReceived(ulong sender, int channel, byte[] payload)
    {
        // Zero is reserved for broadcast in Send and means no host in IsClient, so no message is
        // keyed to it.
        if (_transport != TransportKind.Steam || sender == 0) return;
        HandleMessage(sender, Encoding.UTF8.GetString(payload));
    }

    private void OnSteamLobbyMemberLeft(ulong steamId)
    {
        if (_transport != TransportKind.Steam) return;
        // A client reacts only when the lobby owner leaves; other members leaving are not its
        // concern.
        if (!_isHost)
        {
            if (steamId == _steamHostId && !_connectionFailureReported)
            {
                _connectionFailureReported = true;
                SessionPeerDisconnected?.Invoke("Host", true);
            }
            return;
        }
        RemoveRemotePlayer(steamId);
    }

    private void InitializeHostPreferences(MultiplayerGameConfiguration configuration)
    {
        _speedPreferences.Clear();
        string? hostName = configuration.Players.Find(
            slot => slot.Control == MultiplayerPlayerControl.Host)?.Name;
        if (!string.IsNullOrWhiteSpace(hostName)) _speedPreferences[hostName] = 0;
    }

    private void OnConnectedToServer()
    {
        Send(1, new LobbyMessage
        {
            Type = LobbyMessageType.Join,
            ProtocolVersion = ProtocolVersion,
            PlayerName = _joiningPlayerName,
        });
    }

    /// <summary>
    /// Handles chunks first for either role, then host-side requests, then host-to-client messages.
    /// The host drops any other type, and a client drops anything not sent by its host.
    /// </summary>
    private void HandleMessage(ulong sender, string json)
    {
        LobbyMessage? message;
        try
        {
            message = JsonSerializer.Deserialize<LobbyMessage>(json);
        }
        catch (Exception)
        {
            // A malformed datagram is untrusted input from the wire. Drop it and
            // leave the living peer connected — do not let one bad packet tear
            // down the whole multiplayer session.
            return;
        }
        if (message is null) return;
        if (message.Type == LobbyMessageType.Chunk)
        {
            HandleSteamChunk(sender, message);
            return;
        }
        if (_isHost && message.Type == LobbyMessageType.Join)
        {
            AcceptPlayer(sender, message);
            return;
        }
        if (_isHost && message.Type == LobbyMessageType.Command)
        {
            // Commands count only from peers that hold a seat, and the player name comes from that
            // seat, never from the message.
            if (message.CommandJson is not null
                && _remoteSlots.TryGetValue(sender, out MultiplayerPlayerSlot? slot))
                CommandReceived?.Invoke(MultiplayerCommandJson.FromJson(message.CommandJson), slot.Name);
            return;
        }
        if (_isHost && message.Type == LobbyMessageType.Speed)
        {
            if (_remoteSlots.TryGetValue(sender, out MultiplayerPlayerSlot? slot))
            {
                _speedPreferences[slot.Name] = NormalizeSpeed(message.Speed);
                BroadcastSpeedPreferences();
            }
            return;
        }
        // In Godot's ENet peer, the server is always peer id 1; on Steam the host is the lobby
        // owner.
        ulong hostPeerId = _transport == TransportKind.Steam
            ? _steamHostId
            : 1;
        if (_isHost || sender != hostPeerId) return;
        if (message.Type == LobbyMessageType.Error)
        {
            StatusChanged?.Invoke(message.Error ?? "The host rejected the connection.", true);
            return;
        }
        if (message.Type == LobbyMessageType.State && message.StateJson is not null)
        {
            ApplyReceivedSpeed(message);
            StateSnapshotReceived?.Invoke(DecodeState(message));
            return;
        }
        if (message.Type == LobbyMessageType.Dispatch && message.DispatchMessage is not null)
        {
            DispatchMessageReceived?.Invoke(message.DispatchMessage);
            return;
        }
        if (message.Type == LobbyMessageType.Clock)
        {
            var preferences = DeserializeSpeedPreferences(message.SpeedPreferencesJson);
            List<MultiplayerContractProgress> contracts = string.IsNullOrWhiteSpace(message.ContractProgressJson)
                ? []
                : JsonSerializer.Deserialize<List<MultiplayerContractProgress>>(message.ContractProgressJson) ?? [];
            ClockSyncReceived?.Invoke(
                message.ElapsedSeconds,
                NormalizeSpeed(message.Speed),
                FormatSpeedPreferences(preferences),
                HasSpeedConflict(preferences),
                contracts);
            return;
        }
        if (message.Type == LobbyMessageType.Speed && message.SpeedPreferencesJson is not null)
        {
            var preferences = JsonSerializer.Deserialize<Dictionary<string, double>>(message.SpeedPreferencesJson) ?? [];
            EffectiveSpeedChanged?.Invoke(NormalizeSpeed(message.Speed), FormatSpeedPreferences(preferences), HasSpeedConflict(preferences));
            return;
        }
        // Only Lobby and Start remain, and both carry a configuration that replaces the client's
        // current one.
        if (string.IsNullOrWhiteSpace(message.ConfigurationJson)) return;
        var configuration = MultiplayerGameConfigurationJson.FromJson(message.ConfigurationJson);
        _configuration = configuration;
        if (message.Type == LobbyMessageType.Lobby)
            LobbyUpdated?.Invoke(configuration, false);
        else if (message.Type == LobbyMessageType.Start && message.StateJson is not null)
        {
            // The client switches to in-game speed rules at the same point as the host.
            BeginGameSpeedVoting();
            GameStartReceived?.Invoke(configuration, DecodeState(message), _joiningPlayerName);
        }
    }

    private void AcceptPlayer(ulong peerId, LobbyMessage message)
    {
        if (_configuration is null) return;
        // Checks run in order: protocol, name, then seat, and each failure sends the joining peer
        // a reliable Error reply.
        if (message.ProtocolVersion != ProtocolVersion)
        {
            Send(peerId, LobbyMessage.ErrorMessage("The host and client use different multiplayer protocol versions."),
                MultiplayerPeer.TransferModeEnum.Reliable, 0);
            return;
        }
        // Names are trimmed and compared case-insensitively against every named slot, so "  Ann "
        // against an existing "ann" is refused. A second Join from an already seated peer also
        // fails, because its own name is now taken.
        string name = message.PlayerName?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name)
            || _configuration.Players.Exists(slot => !string.IsNullOrWhiteSpace(slot.Name)
                && string.Equals(slot.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            Send(peerId, LobbyMessage.ErrorMessage("Choose a non-empty, unique player name."),
                MultiplayerPeer.TransferModeEnum.Reliable, 0);
            return;
        }
        // The first Remote seat with a blank name is taken; blank names mark open seats, and
        // RemoveRemotePlayer reopens a seat by blanking it.
        MultiplayerPlayerSlot? seat = _configuration.Players.Find(
            candidate => candidate.Control == MultiplayerPlayerControl.Remote
                && string.IsNullOrWhiteSpace(candidate.Name));
        if (seat is null)
        {
            Send(peerId, LobbyMessage.ErrorMessage("This lobby has no open remote seats."),
                MultiplayerPeer.TransferModeEnum.Reliable, 0);
            return;
        }
        seat.Name = name;
        _remoteSlots[peerId] = seat;
        // New players start paused, which keeps the lobby minimum at 0 until they choose a speed.
        _speedPreferences[name] = 0;
        BroadcastLobby();
        StatusChanged?.Invoke($"{name} joined the lobby.", false);
    }

    private void OnPeerDisconnected(long peerId)
    {
        if (!_isHost)
        {
            // For a client, only the loss of peer 1 (the server) after Join counts as losing the
            // host.
            if (peerId == 1 && _joinSent
                && !_connectionFailureReported)
            {
                _connectionFailureReported = true;
                SessionPeerDisconnected?.Invoke("Host", true);
            }
            return;
        }
        RemoveRemotePlayer((ulong)peerId);
    }

    private void RemoveRemotePlayer(ulong peerId)
    {
        // Peers that never got a seat, or were already removed, leave nothing to undo.
        if (_configuration is null || !_remoteSlots.Remove(peerId, out MultiplayerPlayerSlot? seat)) return;
        string disconnectedPlayer = seat.Name;
        _speedPreferences.Remove(disconnectedPlayer);
        // Clearing the name reopens the seat for the next Join, and dropping the preference lets
        // the effective speed be recomputed without that player.
        seat.Name = "";
        BroadcastLobby();
        BroadcastSpeedPreferences();
        StatusChanged?.Invoke($"{disconnectedPlayer} left the lobby.", false);
        SessionPeerDisconnected?.Invoke(disconnectedPlayer, false);
    }

    private void BroadcastLobby()
    {
        if (_configuration is null) return;
        Send(0, new LobbyMessage
        {
            Type = LobbyMessageType.Lobby,
            ProtocolVersion = ProtocolVersion,
            ConfigurationJson = MultiplayerGameConfigurationJson.ToJson(_configuration),
        }, MultiplayerPeer.TransferModeEnum.Reliable, 0);
        // The host receives none of its own broadcasts, so it raises the event locally as well.
        LobbyUpdated?.Invoke(_configuration, true);
    }

    private void BroadcastSpeedPreferences()
    {
        double speed = GetEffectiveSpeed();
        string label = FormatSpeedPreferences(_speedPreferences);
        Send(0, new LobbyMessage
        {
            Type = LobbyMessageType.Speed,
            ProtocolVersion = ProtocolVersion,
            Speed = speed,
            SpeedPreferencesJson = JsonSerializer.Serialize(_speedPreferences),
        }, MultiplayerPeer.TransferModeEnum.Reliable, 0);
        EffectiveSpeedChanged?.Invoke(speed, label, HasSpeedConflict(_speedPreferences));
    }

    /// <summary>
    /// Before start, values are clamped to 0..4 and NaN or infinities become 0: 6 becomes 4 and -1
    /// becomes 0.
    /// </summary>
    private double NormalizeSpeed(double speed) => _gameStarted ? MultiplayerSpeedRules.Normalize(speed) : double.IsFinite(speed) ? Math.Clamp(speed, 0, 4) : 0;

    /// <summary>
    /// Before start, the slowest preference wins, and with none it is 0: {Host: 2, Ann: 0} gives 0,
    /// so one paused player holds the lobby.
    /// </summary>
    private double GetEffectiveSpeed() => _gameStarted ? MultiplayerSpeedRules.Effective(_speedPreferences.Values) : _speedPreferences.Count == 0 ? 0 : _speedPreferences.Values.Min();
    private void ApplyReceivedSpeed(LobbyMessage message)
    {
        var preferences = DeserializeSpeedPreferences(message.SpeedPreferencesJson);
        EffectiveSpeedChanged?.Invoke(NormalizeSpeed(message.Speed), FormatSpeedPreferences(preferences), HasSpeedConflict(preferences));
    }

    private static Dictionary<string, double> DeserializeSpeedPreferences(string? json)
        => string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<Dictionary<string, double>>(json) ?? [];

    /// <summary>
    /// True when at least two different values exist: {A: 1, B: 2} is true, while a single entry,
    /// equal entries or an empty map are false.
    /// </summary>
    private static bool HasSpeedConflict(IReadOnlyDictionary<string, double> preferences) => preferences.Values.Distinct().Skip(1).Any();
    /// <summary>
    /// Sorted by name, with 0 shown as Paused: {Bob: 0, Ann: 1.5} gives "Ann: 1.5x, Bob: Paused".
    /// </summary>
    private static string FormatSpeedPreferences(IReadOnlyDictionary<string, double> preferences)
        => string.Join(", ", preferences.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key}: {(pair.Value == 0 ? "Paused" : $"{pair.Value:0.##}x")}"));

    private void Send(ulong peerId, LobbyMessage message,
        MultiplayerPeer.TransferModeEnum transferMode = MultiplayerPeer.TransferModeEnum.Reliable,
        int channel = 0)
    {
        byte[] payload = Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(message));
        if (_transport == TransportKind.Steam)
        {
            if (_steam is null) return;
            // Callers use ENet's server id 1 for the host; on Steam it is swapped for the owner's
            // Steam id.
            if (!_isHost && peerId == 1) peerId = _steamHostId;
            // Target 0 means everyone, and on Steam that is only seated players from _remoteSlots,
            // so unseated lobby members receive no broadcasts.
            IEnumerable<ulong> recipients = peerId == 0 ? _remoteSlots.Keys : [peerId];
            foreach (ulong recipient in recipients)
            {
                if (payload.Length <= SteamChunkPayloadBytes)
                    _steam.SendSteamMessage(recipient, channel, payload);
                else
                    SendSteamChunks(recipient, channel, payload);
            }
            return;
        }
        if (_peer is null) return;
        _peer.TransferMode = transferMode;
        _peer.TransferChannel = channel;
        // Target 0 broadcasts to all ENet peers; the checked cast throws OverflowException for ids
        // beyond the int range.
        _peer.SetTargetPeer(checked((int)peerId));
        _peer.PutPacket(payload);
    }

    private void SendSteamChunks(ulong recipient, int channel, byte[] payload)
    {
        if (_steam is null) return;
        // Ceiling division: a 716800-byte payload with 307200-byte chunks gives (716800 + 307199)
        // / 307200 = 3 chunks of 307200, 307200 and 102400 bytes.
        int count = (payload.Length + SteamChunkPayloadBytes - 1) / SteamChunkPayloadBytes;
        // Beyond 64 chunks nothing is sent at all and only a local error status is raised.
        if (count > MaximumSteamChunks)
        {
            StatusChanged?.Invoke("The multiplayer state is too large to send through Steam.", true);
            return;
        }
        // A fresh id per transfer lets the receiver keep two transfers from the same sender apart.
        string transferId = Guid.NewGuid().ToString("N");
        for (int i = 0; i < count; i++)
        {
            int offset = i * SteamChunkPayloadBytes;
            int length = Math.Min(SteamChunkPayloadBytes, payload.Length - offset);
            byte[] segment = new byte[length];
            Buffer.BlockCopy(payload, offset, segment, 0, length);
            var chunk = new LobbyMessage
            {
                Type = LobbyMessageType.Chunk,
                ProtocolVersion = ProtocolVersion,
                ChunkId = transferId,
                ChunkIndex = i,
                ChunkCount = count,
                ChunkData = Convert.ToBase64String(segment),
            };
            _steam.SendSteamMessage(recipient, channel,
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(chunk)));
        }
    }

    private void HandleSteamChunk(ulong sender, LobbyMessage message)
    {
        // Malformed chunk headers are dropped quietly, which keeps every index within the bounds
        // of the array it will fill.
        if (_transport != TransportKind.Steam || string.IsNullOrWhiteSpace(message.ChunkId)
            || message.ChunkCount is < 1 or > MaximumSteamChunks || message.ChunkIndex < 0
            || message.ChunkIndex >= message.ChunkCount || string.IsNullOrWhiteSpace(message.ChunkData))
            return;
        var key = (sender, message.ChunkId);
        if (!_steamChunks.TryGetValue(key, out SteamChunkAssembly? assembly))
        {
            // At most 8 transfers are held in progress at once; at the limit, all partial
            // transfers are discarded before the new one starts.
            if (_steamChunks.Count >= 8) _steamChunks.Clear();
            assembly = new SteamChunkAssembly(message.ChunkCount);
            _steamChunks[key] = assembly;
        }
        // A chunk whose count disagrees with the first chunk of its transfer, or whose index
        // already arrived, is ignored.
        if (assembly.Parts.Length != message.ChunkCount || assembly.Parts[message.ChunkIndex] is not null)
            return;
        try
        {
            assembly.Parts[message.ChunkIndex] = Convert.FromBase64String(message.ChunkData);
        }
        catch (FormatException)
        {
            // One undecodable chunk discards the whole transfer.
            _steamChunks.Remove(key);
            return;
        }
        assembly.Received++;
        if (assembly.Received != assembly.Parts.Length) return;
        _steamChunks.Remove(key);
        using var stream = new MemoryStream();
        // Parts are joined in index order, whatever order they arrived in, and the result is
        // handled as an ordinary message from the same sender.
        foreach (byte[] part in assembly.Parts)
            stream.Write(part, 0, part.Length);
        HandleMessage(sender, Encoding.UTF8.GetString(stream.ToArray()));
    }

    private static string Compress(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        using var output = new MemoryStream();
        // The inner using disposes the gzip stream before ToArray, which writes the final block;
        // leaveOpen keeps the output stream open for that read.
        using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.Fastest, true))
            gzip.Write(bytes, 0, bytes.Length);
        return Convert.ToBase64String(output.ToArray());
    }

    private static string DecodeState(LobbyMessage message)
    {
        // Without the flag, StateJson is plain JSON; with it, the text is base64 of
        // gzip-compressed UTF-8, the reverse of Compress.
        if (!message.StateCompressed) return message.StateJson ?? "";
        using var input = new MemoryStream(Convert.FromBase64String(message.StateJson ?? ""));
        using var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A Steam payload larger than this is split into chunks.
    /// </summary>
    private const int SteamChunkPayloadBytes = 300 * 1024;

    /// <summary>
    /// Hard ceiling on chunk count for one transfer, so a peer announcing an
    /// enormous ChunkCount cannot make us allocate without bound.
    /// </summary>
    private const int MaximumSteamChunks = 64;

    /// <summary>
    /// Reassembly state for one chunked transfer, keyed by who sent it and a
    /// random per-transfer id. Out-of-range or duplicate indexes are rejected;
    /// Received counts the distinct chunks that have landed.
    /// </summary>
    private sealed class SteamChunkAssembly
    {
        /// <summary>
        /// Each slot stays null until its chunk lands; HandleSteamChunk uses that null to detect
        /// duplicate chunks.
        /// </summary>
        public SteamChunkAssembly(int count) => Parts = new byte[count][];
        public byte[][] Parts { get; }
        public int Received { get; set; }
    }

    /// <summary>
    /// The Steam event handlers ignore any callback unless the transport is Steam; Close sets it
    /// back to None.
    /// </summary>
    private enum TransportKind { None, Direct, Steam }

    /// <summary>
    /// No enum converter is supplied, so System.Text.Json writes these as integers and their order
    /// is part of the wire format shared with peers.
    /// </summary>
    private enum LobbyMessageType
    {
        Join,
        Lobby,
        Start,
        Error,
        Command,
        State,
        Speed,
        Dispatch,
        Clock,
        Chunk,
    }

    /// <summary>
    /// JSON lobby payload.
    /// </summary>
    private sealed class LobbyMessage
    {
        public LobbyMessageType Type { get; set; }
        public int ProtocolVersion { get; set; }
        public string? PlayerName { get; set; }
        public string? ConfigurationJson { get; set; }
        public string? WorldJson { get; set; }
        public string? CommandJson { get; set; }
        public string? StateJson { get; set; }
        public bool StateCompressed { get; set; }
        public double Speed { get; set; }
        public string? SpeedPreferencesJson { get; set; }
        public string? DispatchMessage { get; set; }
        public double ElapsedSeconds { get; set; }
        public string? ChunkId { get; set; }
        public int ChunkIndex { get; set; }
        public int ChunkCount { get; set; }
        public string? ChunkData { get; set; }
        public string? ContractProgressJson { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Stamps the local protocol version so the rejected peer can read the reply.
        /// </summary>
        public static LobbyMessage ErrorMessage(string error) => new()
        {
            Type = LobbyMessageType.Error,
            ProtocolVersion = MultiplayerLobbyNetwork.ProtocolVersion,
            Error = error,
        };
    }
}
