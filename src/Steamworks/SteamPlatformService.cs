/*
 * Wraps the Steamworks flat C API for a Godot game. It initialises Steam, runs leaderboard uploads
 * and downloads one at a time from a queue, and separately tracks one lobby create or join call
 * plus peer-to-peer messages. Callers invoke Initialize once and then Update every frame; Update
 * pumps manually dispatched callbacks, polls the pending leaderboard call, and then polls the
 * lobby call and message channels. A leaderboard request moves from _requests into _active in
 * StartNext, goes through a Find step unless _handles already caches its handle, runs its action
 * in BeginAction, and ends in Finish, which clears the slot and starts the next request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using ValteBex.Scores;

namespace ValteBex.Steamworks;

/// <summary>
/// Owns the native Steam session. After Dispose, Initialize, Update and both leaderboard queue
/// methods return at once, and the lobby methods see IsSteamMultiplayerAvailable as false.
/// </summary>
public sealed class SteamPlatformService : IDisposable
{
    /// <summary>
    /// In this class the value is used only in Initialize, and only when the SteamAppId or
    /// SteamGameId environment variables are not already set.
    /// </summary>
    public const uint AppId = 5_095_810;
    public const string TestLeaderboardName = "rc.dev.test-score.v1";

    /// <summary>
    /// Pending leaderboard work in execution order; StartNext always takes the first node.
    /// QueueScoreSubmission keeps at most one queued upload per board, and LoadLeaderboard drops
    /// every queued download before inserting its own.
    /// </summary>
    private readonly LinkedList<Request> _requests = new();
    /// <summary>
    /// Board name to native leaderboard handle, filled after a successful Find so later requests
    /// for the same board skip the lookup in StartNext.
    /// </summary>
    private readonly Dictionary<string, ulong> _handles = new(StringComparer.Ordinal);
    /// <summary>
    /// Download progress per board, read by GetLeaderboardLoadState. It is written by
    /// SetActiveDownloadState for active downloads, and set to Queued by LoadLeaderboard and
    /// CompleteUpload.
    /// </summary>
    private readonly Dictionary<string, SteamLeaderboardLoadState> _loadStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Highest score queued so far per board. A later submission that is not strictly higher is
    /// dropped. Entries are never lowered when an upload fails, so the same score is not queued
    /// again.
    /// </summary>
    private readonly Dictionary<string, int> _scoreAttempts = new(StringComparer.Ordinal);

    /// <summary>
    /// Interface pointers returned by Steam in Initialize; they stay zero until Init succeeds.
    /// </summary>
    private IntPtr _user;
    private IntPtr _friends;
    private IntPtr _utils;
    private IntPtr _stats;
    /// <summary>
    /// The request now in flight. While it is non-null, StartNext starts nothing else, so only one
    /// leaderboard call is outstanding at a time.
    /// </summary>
    private Request? _active;
    /// <summary>
    /// Handle of the outstanding asynchronous call for _active; zero means there is nothing to
    /// poll. _pendingOperation tells ProcessPending which result struct to read and which
    /// completion method to run.
    /// </summary>
    private ulong _pendingCall;
    private SteamPlatformService.NativeOperation _pendingOperation = SteamPlatformService.NativeOperation.None;
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// Describes the outcome of Initialize; _operationSummary holds the latest leaderboard step,
    /// and StatusMessage joins the two.
    /// </summary>
    private string _connectionSummary = "Steam has not been initialised.";
    private string _operationSummary;
    /// <summary>
    /// Replaced as a whole, never edited in place. LoadLeaderboard empties it, and CompleteDownload
    /// fills it only for the board that is still current.
    /// </summary>
    private IReadOnlyList<SteamLeaderboardEntry> _entries = Array.Empty<SteamLeaderboardEntry>();

    public event Action Changed;

    public string PersonaName { get; private set; } = "";

    public bool IsAvailable => _initialized;

    /// <summary>
    /// Counts only leaderboard work; a pending lobby call does not make the service busy.
    /// </summary>
    public bool IsBusy => _active is not null || _requests.Count > 0;

    public ulong SteamId { get; private set; }

    public uint ConnectedAppId { get; private set; }

    public string CurrentLeaderboardName { get; private set; }

    public IReadOnlyList<SteamLeaderboardEntry> Entries => _entries;

    /// <summary>
    /// A blank name gives None. A board that has never been queued gives the default value of the
    /// enum from GetValueOrDefault.
    /// </summary>
    public SteamLeaderboardLoadState GetLeaderboardLoadState(string boardName) =>
        string.IsNullOrWhiteSpace(boardName)
            ? SteamLeaderboardLoadState.None
            : _loadStates.GetValueOrDefault(boardName);

    /// <summary>
    /// With an operation running this gives two lines, for example "Steam connected as
    /// &lt;name&gt;, app &lt;id&gt;." followed by "Downloading global rankings '&lt;board&gt;'…";
    /// with no operation text it gives only the first line.
    /// </summary>
    public string StatusMessage => string.IsNullOrWhiteSpace(_operationSummary)
        ? _connectionSummary
        : $"{_connectionSummary}\n{_operationSummary}";

    /// <summary>
    /// Returns false without calling Steam when Steam is not initialised, an interface is missing,
    /// or the overlay is disabled. It returns true once the store request has been handed to the
    /// overlay.
    /// </summary>
    public bool OpenStorePage(uint appId)
    {
        if (!_initialized || _friends == IntPtr.Zero || _utils == IntPtr.Zero || !SteamPlatformService.Native.IsOverlayEnabled(_utils))
        {
            return false;
        }

        try
        {
            SteamPlatformService.Native.ActivateGameOverlayToStore(_friends, appId, 0);
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _operationSummary = $"Steam Overlay unavailable: {ex.Message}";
            Notify();
            return false;
        }
    }

    /// <summary>
    /// Does nothing once Steam is initialised or the service is disposed. After a failure
    /// _initialized stays false, so Initialize can be called again.
    /// </summary>
    public void Initialize()
    {
        if (_initialized || _disposed)
        {
            return;
        }

        try
        {
            // An existing value is kept, so an app id supplied by the launcher or environment wins
            // over AppId. The variables must be set before Init reads them.
            Environment.SetEnvironmentVariable("SteamAppId", Environment.GetEnvironmentVariable("SteamAppId") ?? AppId.ToString());
            Environment.SetEnvironmentVariable("SteamGameId", Environment.GetEnvironmentVariable("SteamGameId") ?? AppId.ToString());

            // Init writes a zero-terminated diagnostic into this buffer, which DecodeError turns
            // into text.
            var error = new byte[1024];
            var result = SteamPlatformService.Native.Init(error);
            // Any nonzero result is a failure; the numeric code appears in the summary along with
            // the decoded text.
            if (result != 0)
            {
                _connectionSummary = $"Steam unavailable ({result}): {DecodeError(error)}";
                Notify();
                return;
            }

            _user = SteamPlatformService.Native.User();
            _friends = SteamPlatformService.Native.Friends();
            _utils = SteamPlatformService.Native.Utils();
            _stats = SteamPlatformService.Native.Stats();
            // The matchmaking and networking interfaces are optional and are not part of the check
            // below. If either is zero, only IsSteamMultiplayerAvailable turns false.
            InitializeMultiplayerInterfaces();

            // Shutdown undoes the successful Init, and _initialized stays false so Update and
            // StartNext do nothing.
            if (_user == IntPtr.Zero || _friends == IntPtr.Zero || _utils == IntPtr.Zero || _stats == IntPtr.Zero)
            {
                SteamPlatformService.Native.Shutdown();
                _connectionSummary = "Steam initialised, but a required interface was unavailable.";
                Notify();
                return;
            }

            // Set before StartNext, because StartNext returns early while this is false. Requests
            // queued before Initialize wait in _requests and start here.
            _initialized = true;
            SteamId = SteamPlatformService.Native.SteamId(_user);
            ConnectedAppId = SteamPlatformService.Native.AppId(_utils);
            PersonaName = SteamPlatformService.Native.Utf8(SteamPlatformService.Native.PersonaName(_friends));
            _connectionSummary = $"Steam connected as {PersonaName}, app {ConnectedAppId}.";
            Notify();
            StartNext();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or InvalidOperationException)
        {
            _connectionSummary = $"Steam unavailable: {ex.Message}";
            Notify();
        }
    }

    /// <summary>
    /// Runs every frame. Callbacks are dispatched first, then the leaderboard call is polled, then
    /// the lobby call and incoming messages are handled.
    /// </summary>
    public void Update()
    {
        if (!_initialized || _disposed)
        {
            return;
        }

        try
        {
            UpdateSteamCallbacks();
            ProcessPending();
            UpdateMultiplayer();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            _operationSummary = $"Steam callback failure: {ex.Message}";
            Finish();
        }
    }

    /// <summary>
    /// Negative scores are clamped to 0. Example: queue 500 and then 300 for the same board, and
    /// 300 is dropped by _scoreAttempts. Queue 500 and then 800 while 500 is still waiting, and the
    /// 500 node is removed and 800 is appended at the back. If 500 is already active, it is not in
    /// the list, so both uploads run.
    /// </summary>
    public void QueueScoreSubmission(GlobalLeaderboardDefinition board, int score)
    {
        if (_disposed)
        {
            return;
        }

        score = Math.Max(0, score);

        if (_scoreAttempts.TryGetValue(board.Name, out var knownScore) && knownScore >= score)
        {
            return;
        }

        _scoreAttempts[board.Name] = score;

        // Looks for the queued upload for this board, of which there is at most one.
        for (var node = _requests.First; node is not null; node = node.Next)
        {
            if (node.Value.Kind != SteamPlatformService.RequestKind.Upload || node.Value.Board.Name != board.Name)
            {
                continue;
            }

            if (node.Value.Score >= score)
            {
                return;
            }

            // Removing the node and appending a new request moves this board's upload to the back
            // of the queue.
            _requests.Remove(node);
            break;
        }

        _requests.AddLast(new Request(SteamPlatformService.RequestKind.Upload, board, score));
        // Has no effect while another request is active or before Initialize succeeds; the upload
        // then waits in the queue.
        StartNext();
    }

    /// <summary>
    /// Makes this board current and queues a download for it. An active download for another board
    /// is not cancelled, but CompleteDownload publishes its entries only if its board is still
    /// current.
    /// </summary>
    public void LoadLeaderboard(GlobalLeaderboardDefinition board)
    {
        if (_disposed)
        {
            return;
        }

        // Reads next before removing, because a removed node's Next is no longer valid for the
        // walk.
        for (var node = _requests.First; node is not null;)
        {
            var next = node.Next;

            if (node.Value.Kind == SteamPlatformService.RequestKind.Download)
            {
                _requests.Remove(node);
            }

            node = next;
        }

        // The current board is set and the entries cleared before the download runs, so listeners
        // see an empty list while it is queued.
        CurrentLeaderboardName = board.Name;
        _entries = Array.Empty<SteamLeaderboardEntry>();
        _loadStates[board.Name] = SteamLeaderboardLoadState.Queued;

        var request = new Request(SteamPlatformService.RequestKind.Download, board);
        // Searches backwards for a queued upload to the same board, so the download can run after
        // it and show the submitted score.
        var scoreSubmission = _requests.Last;

        while (scoreSubmission is not null && (scoreSubmission.Value.Kind != SteamPlatformService.RequestKind.Upload || scoreSubmission.Value.Board.Name != board.Name))
        {
            scoreSubmission = scoreSubmission.Previous;
        }

        // Placement example: with [Upload A, Upload B] queued, loading B gives [Upload A, Upload
        // B, Download B]; loading C gives [Download C, Upload A, Upload B]. If an upload to this
        // board is already active, the download goes first so it runs straight after that upload.
        if (_active is { Kind: RequestKind.Upload } active && active.Board.Name == board.Name)
        {
            _requests.AddFirst(request);
        }
        else if (scoreSubmission is not null)
        {
            _requests.AddAfter(scoreSubmission, request);
        }
        else
        {
            _requests.AddFirst(request);
        }

        _operationSummary = $"Queued global rankings for '{board.Name}'.";
        Notify();
        StartNext();
    }

    /// <summary>
    /// Starts the first queued request if nothing is active. When a start fails, Finish calls
    /// StartNext again. Each failure removes one request, so the chain ends once a call is pending
    /// or the queue is empty.
    /// </summary>
    private void StartNext()
    {
        if (!_initialized || _active is not null || _requests.Count == 0)
        {
            return;
        }

        _active = _requests.First!.Value;
        _requests.RemoveFirst();
        // Writes Finding only if the request is a download; uploads do not touch load states.
        SetActiveDownloadState(SteamLeaderboardLoadState.Finding);

        // A cached handle skips the asynchronous lookup and starts the upload or download at once.
        if (_handles.TryGetValue(_active.Board.Name, out var handle))
        {
            BeginAction(handle);
            return;
        }

        // Boards with CreateIfMissing use FindOrCreate, with fixed sort and display arguments.
        // Other boards use Find, and a board that does not exist later reports Missing in
        // CompleteFind.
        _pendingCall = _active.Board.CreateIfMissing
            ? SteamPlatformService.Native.FindOrCreate(_stats, _active.Board.Name, 2, 1)
            : SteamPlatformService.Native.Find(_stats, _active.Board.Name);
        _pendingOperation = SteamPlatformService.NativeOperation.Find;

        // A zero call handle means Steam did not start the call, so there will be no result to
        // poll.
        if (_pendingCall == 0)
        {
            SetActiveDownloadState(SteamLeaderboardLoadState.Failed);
            _operationSummary = $"Steam rejected the lookup for '{_active.Board.Name}'.";
            Finish();
            return;
        }

        _operationSummary = $"Finding global rankings '{_active.Board.Name}'…";
        Notify();
    }

    /// <summary>
    /// Receives a handle either from _handles or from a Find that just completed, and starts the
    /// matching native call for _active.
    /// </summary>
    private void BeginAction(ulong handle)
    {
        if (_active is null)
        {
            return;
        }

        if (_active.Kind == SteamPlatformService.RequestKind.Upload)
        {
            // Uploads the single score with method argument 1 and without detail values (null
            // pointer, count 0).
            _pendingCall = SteamPlatformService.Native.Upload(_stats, handle, 1, _active.Score, IntPtr.Zero, 0);
            _pendingOperation = SteamPlatformService.NativeOperation.Upload;
            _operationSummary = $"Submitting best score to '{_active.Board.Name}'…";
        }
        else
        {
            SetActiveDownloadState(SteamLeaderboardLoadState.Downloading);
            // Requests the entry range with start 1 and end 20; the entry count actually returned
            // is read in CompleteDownload.
            _pendingCall = SteamPlatformService.Native.Download(_stats, handle, 0, 1, 20);
            _pendingOperation = SteamPlatformService.NativeOperation.Download;
            _operationSummary = $"Downloading global rankings '{_active.Board.Name}'…";
        }

        // For an upload, SetActiveDownloadState does nothing; only the summary records the
        // rejection.
        if (_pendingCall == 0)
        {
            SetActiveDownloadState(SteamLeaderboardLoadState.Failed);
            _operationSummary = $"Steam rejected the request for '{_active.Board.Name}'.";
            Finish();
            return;
        }

        Notify();
    }

    /// <summary>
    /// Returns until Steam reports the pending call as completed, so a result is handled in the
    /// first Update after it finishes.
    /// </summary>
    private void ProcessPending()
    {
        if (_pendingOperation == SteamPlatformService.NativeOperation.None ||
            _pendingCall == 0 ||
            !SteamPlatformService.Native.IsCompleted(_utils, _pendingCall, out var failed))
        {
            return;
        }

        // The pending fields are cleared before the handlers run, because CompleteFind (through
        // BeginAction) and Finish (through StartNext) may start a new call. Clearing them
        // afterwards would lose that new call.
        var operation = _pendingOperation;
        var call = _pendingCall;
        _pendingCall = 0;
        _pendingOperation = SteamPlatformService.NativeOperation.None;

        // A failed call drops the request without retrying it.
        if (failed)
        {
            SetActiveDownloadState(SteamLeaderboardLoadState.Failed);
            _operationSummary = $"Steam {operation.ToString().ToLowerInvariant()} request failed.";
            Finish();
            return;
        }

        switch (operation)
        {
            case SteamPlatformService.NativeOperation.Find:
                CompleteFind(call);
                break;

            case SteamPlatformService.NativeOperation.Upload:
                CompleteUpload(call);
                break;

            case SteamPlatformService.NativeOperation.Download:
                CompleteDownload(call);
                break;
        }
    }

    /// <summary>
    /// Reads the lookup result by its callback id. A missing active request or an unreadable result
    /// fails the request.
    /// </summary>
    private void CompleteFind(ulong call)
    {
        if (_active is null || !CallResult(call, FindCallback, out SteamPlatformService.FindResult result))
        {
            SetActiveDownloadState(SteamLeaderboardLoadState.Failed);
            _operationSummary = "Steam returned an invalid leaderboard lookup result.";
            Finish();
            return;
        }

        // A zero Found flag or a zero handle both count as the board not existing, reported as
        // Missing rather than Failed.
        if (result.Found == 0 || result.Leaderboard == 0)
        {
            SetActiveDownloadState(SteamLeaderboardLoadState.Missing);
            _operationSummary = _active.Board.CreateIfMissing
                ? $"Steam app {ConnectedAppId} returned no handle while finding or creating leaderboard '{_active.Board.Name}'."
                : $"Leaderboard '{_active.Board.Name}' does not exist in Steamworks app {ConnectedAppId}.";
            Finish();
            return;
        }

        // The handle is cached before BeginAction, so the upload or download starts in the same
        // Update without another lookup.
        _handles[_active.Board.Name] = result.Leaderboard;
        BeginAction(result.Leaderboard);
    }

    /// <summary>
    /// The name falls back to "leaderboard" only for messages when no request is active.
    /// </summary>
    private void CompleteUpload(ulong call)
    {
        var boardName = _active?.Board.Name ?? "leaderboard";

        if (!CallResult(call, UploadCallback, out SteamPlatformService.UploadResult result) || result.Success == 0)
        {
            _operationSummary = $"Steam did not accept the score for '{boardName}'.";
            Finish();
            return;
        }

        // Rank and score use N0 formatting, so 1234 is shown with a group separator for the
        // current culture, for example "1,234".
        _operationSummary = result.ScoreChanged != 0
            ? $"Global best updated to {result.Score:N0}; rank {result.GlobalRankNew:N0}."
            : "Global score checked; the existing score remains better.";

        // If the uploaded board is the one being shown and no download for it is queued, a refresh
        // is put at the front and marked Queued. Finish then starts it right away, so the list
        // shows the submitted score.
        if (string.Equals(CurrentLeaderboardName, boardName, StringComparison.Ordinal) &&
            !_requests.Any(request =>
                request.Kind == SteamPlatformService.RequestKind.Download && request.Board.Name == boardName))
        {
            var active = _active;

            if (active is not null)
            {
                _loadStates[boardName] = SteamLeaderboardLoadState.Queued;
                _requests.AddFirst(new Request(SteamPlatformService.RequestKind.Download, active.Board));
            }
        }

        Finish();
    }

    /// <summary>
    /// The board name is captured before Finish clears _active, and is compared with
    /// CurrentLeaderboardName below.
    /// </summary>
    private void CompleteDownload(ulong call)
    {
        var boardName = _active?.Board.Name;

        if (!CallResult(call, DownloadCallback, out SteamPlatformService.DownloadResult result))
        {
            SetActiveDownloadState(SteamLeaderboardLoadState.Failed);
            _operationSummary = "Steam returned an invalid leaderboard download result.";
            Finish();
            return;
        }

        // EntryCount sets both the list capacity and the number of entries read. An entry that
        // DownloadedEntry cannot read is skipped rather than failing the whole download.
        var downloaded = new List<SteamLeaderboardEntry>(result.EntryCount);

        for (var index = 0; index < result.EntryCount; index++)
        {
            if (SteamPlatformService.Native.DownloadedEntry(_stats, result.Entries, index, out var native, IntPtr.Zero, 0))
            {
                var name = SteamPlatformService.Native.Utf8(SteamPlatformService.Native.FriendName(_friends, native.SteamId));

                // A blank name or the literal "[unknown]" is replaced with the decimal Steam id,
                // so every entry has a displayable name.
                if (string.IsNullOrWhiteSpace(name) || name == "[unknown]")
                {
                    name = native.SteamId.ToString();
                }

                downloaded.Add(new SteamLeaderboardEntry(native.SteamId, name, native.GlobalRank, native.Score));
            }
        }

        // If LoadLeaderboard switched boards during the download, these entries are discarded; the
        // load state is still marked Loaded for the downloaded board.
        if (CurrentLeaderboardName == boardName)
        {
            _entries = downloaded;
        }

        SetActiveDownloadState(SteamLeaderboardLoadState.Loaded);
        // Pluralises by count: 1 gives "entry", and 0 gets its own message, so 3 gives "Downloaded
        // 3 global leaderboard entries."
        _operationSummary = downloaded.Count == 0
            ? "This global leaderboard currently has no entries."
            : $"Downloaded {downloaded.Count} global leaderboard entr{(downloaded.Count == 1 ? "y" : "ies")}.";
        Finish();
    }

    /// <summary>
    /// Common end of every leaderboard request. Listeners are notified of the idle state before
    /// StartNext starts the next request, which may notify again.
    /// </summary>
    private void Finish()
    {
        _active = null;
        _pendingCall = 0;
        _pendingOperation = SteamPlatformService.NativeOperation.None;
        Notify();
        StartNext();
    }

    /// <summary>
    /// Load states track downloads only, so uploads pass through here without any effect.
    /// </summary>
    private void SetActiveDownloadState(SteamLeaderboardLoadState state)
    {
        if (_active?.Kind == SteamPlatformService.RequestKind.Download)
        {
            _loadStates[_active.Board.Name] = state;
        }
    }

    /// <summary>
    /// Allocates an unmanaged buffer the marshalled size of T, zeroes it, and asks Steam to copy
    /// the result for this call and callback id into it. It returns false and a default result if
    /// the copy fails or Steam flags an I/O failure. The buffer is freed on every path.
    /// </summary>
    private bool CallResult<T>(ulong call, int callback, out T result)
        where T : struct
    {
        var size = Marshal.SizeOf<T>();
        var pointer = Marshal.AllocHGlobal(size);
        try
        {
            for (var index = 0; index < size; index++)
            {
                Marshal.WriteByte(pointer, index, 0);
            }

            if (!SteamPlatformService.Native.CallResult(_utils, call, pointer, size, callback, out var failed) || failed)
            {
                result = default;
                return false;
            }

            result = Marshal.PtrToStructure<T>(pointer);
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Stops at the first zero byte, or uses the whole buffer when there is none. For example bytes
    /// "abc" followed by zeros give "abc", and an empty or whitespace message gives "no diagnostic
    /// supplied".
    /// </summary>
    private static string DecodeError(byte[] buffer)
    {
        var length = Array.IndexOf(buffer, (byte)0);
        if (length < 0)
        {
            length = buffer.Length;
        }

        var text = Encoding.UTF8.GetString(buffer, 0, length).Trim();
        return string.IsNullOrWhiteSpace(text) ? "no diagnostic supplied" : text;
    }

    /// <summary>
    /// Logs the status on one line to the Godot output and then raises Changed synchronously, so
    /// handlers run inside whatever method changed the state.
    /// </summary>
    private void Notify()
    {
        Godot.GD.Print("Steam: " + StatusMessage.Replace('\n', ' '));
        Changed?.Invoke();
    }

    /// <summary>
    /// Leaves any lobby before Shutdown, because leaving uses the live matchmaking and networking
    /// interfaces. Shutdown is called only if Init fully succeeded, and a second Dispose does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        ShutdownMultiplayer();

        if (_initialized)
        {
            SteamPlatformService.Native.Shutdown();
        }

        _initialized = false;
    }

    /// <summary>
    /// Score is meaningful only for uploads; downloads keep the default 0.
    /// </summary>
    private sealed record Request(SteamPlatformService.RequestKind Kind, GlobalLeaderboardDefinition Board, int Score = 0);

    private enum RequestKind
    {
        Upload,
        Download
    }

    /// <summary>
    /// None means no leaderboard call is outstanding.
    /// </summary>
    private enum NativeOperation
    {
        None,
        Find,
        Upload,
        Download
    }

    /// <summary>
    /// The result structs are filled from raw bytes that Steam writes, so field order, types and
    /// packing must match the native layout. Marshal.SizeOf on them gives the buffer size used by
    /// CallResult.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct FindResult
    {
        public ulong Leaderboard;
        public byte Found;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct DownloadResult
    {
        public ulong Leaderboard;
        public ulong Entries;
        public int EntryCount;
    }

    /// <summary>
    /// Filled by DownloadedEntry; no detail buffer is requested, so DetailCount is never followed
    /// up.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct NativeEntry
    {
        public ulong SteamId;
        public int GlobalRank;
        public int Score;
        public int DetailCount;
        public ulong Ugc;
    }

    /// <summary>
    /// Each public method forwards to one DllImport declaration. Utf8 and Resolve are the only
    /// helpers with logic of their own.
    /// </summary>
    private static class Native
    {
        /// <summary>
        /// Logical library name; Resolve maps it to the platform's actual file.
        /// </summary>
        private const string Library = "valtebex_steam_api";

        /// <summary>
        /// Registers the resolver for this assembly before the first native call is bound. Resolve
        /// returns zero for other library names, so they keep the default lookup.
        /// </summary>
        static Native()
        {
            NativeLibrary.SetDllImportResolver(typeof(SteamPlatformService.Native).Assembly, Resolve);
        }

        /// <summary>
        /// [Out] makes the runtime copy the diagnostic text that Init writes back into the managed
        /// buffer.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_InitFlat")]
        private static extern int InitNative([Out] byte[] error);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_Shutdown")]
        private static extern void ShutdownNative();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_RunCallbacks")]
        private static extern void RunCallbacksNative();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_GetHSteamPipe")]
        private static extern int SteamPipeNative();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ManualDispatch_Init")]
        private static extern void ManualDispatchInitNative();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ManualDispatch_RunFrame")]
        private static extern void ManualDispatchRunFrameNative(int pipe);

        /// <summary>
        /// Native bools here are one byte, so these signatures marshal them as I1.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ManualDispatch_GetNextCallback")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ManualDispatchNextNative(int pipe, out SteamPlatformService.CallbackMessage callback);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ManualDispatch_FreeLastCallback")]
        private static extern void ManualDispatchFreeNative(int pipe);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_SteamUser_v023")]
        private static extern IntPtr UserNative();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_SteamFriends_v018")]
        private static extern IntPtr FriendsNative();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_SteamUtils_v011")]
        private static extern IntPtr UtilsNative();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_SteamUserStats_v013")]
        private static extern IntPtr StatsNative();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_SteamMatchmaking_v009")]
        private static extern IntPtr MatchmakingNative();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_SteamNetworkingMessages_SteamAPI_v002")]
        private static extern IntPtr NetworkMessagesNative();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUser_GetSteamID")]
        private static extern ulong SteamIdNative(IntPtr self);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamFriends_GetPersonaName")]
        private static extern IntPtr PersonaNameNative(IntPtr self);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamFriends_GetFriendPersonaName")]
        private static extern IntPtr FriendNameNative(IntPtr self, ulong id);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamFriends_ActivateGameOverlayToStore")]
        private static extern void ActivateGameOverlayToStoreNative(IntPtr self, uint appId, int flag);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog")]
        private static extern void ShowInviteDialogNative(IntPtr self, ulong lobbyId);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUtils_GetAppID")]
        private static extern uint AppIdNative(IntPtr self);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUtils_IsOverlayEnabled")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsOverlayEnabledNative(IntPtr self);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUtils_IsAPICallCompleted")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsCompletedNative(IntPtr self, ulong call, [MarshalAs(UnmanagedType.I1)] out bool failed);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUtils_GetAPICallResult")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CallResultNative(IntPtr self, ulong call, IntPtr data, int size, int callback, [MarshalAs(UnmanagedType.I1)] out bool failed);

        /// <summary>
        /// Board names are sent as UTF-8 strings.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUserStats_FindLeaderboard")]
        private static extern ulong FindNative(IntPtr self, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUserStats_FindOrCreateLeaderboard")]
        private static extern ulong FindOrCreateNative(IntPtr self, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int sort, int display);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUserStats_UploadLeaderboardScore")]
        private static extern ulong UploadNative(IntPtr self, ulong board, int method, int score, IntPtr details, int count);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUserStats_DownloadLeaderboardEntries")]
        private static extern ulong DownloadNative(IntPtr self, ulong board, int request, int start, int end);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUserStats_GetDownloadedLeaderboardEntry")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool DownloadedEntryNative(IntPtr self, ulong entries, int index, out SteamPlatformService.NativeEntry entry, IntPtr details, int count);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamMatchmaking_CreateLobby")]
        private static extern ulong CreateLobbyNative(IntPtr self, int type, int maximumMembers);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamMatchmaking_JoinLobby")]
        private static extern ulong JoinLobbyNative(IntPtr self, ulong lobbyId);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamMatchmaking_LeaveLobby")]
        private static extern void LeaveLobbyNative(IntPtr self, ulong lobbyId);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamMatchmaking_SetLobbyData")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SetLobbyDataNative(
            IntPtr self,
            ulong lobbyId,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string key,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamMatchmaking_SetLobbyJoinable")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SetLobbyJoinableNative(
            IntPtr self,
            ulong lobbyId,
            [MarshalAs(UnmanagedType.I1)] bool joinable);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamMatchmaking_GetLobbyData")]
        private static extern IntPtr GetLobbyDataNative(
            IntPtr self,
            ulong lobbyId,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string key);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamMatchmaking_GetLobbyOwner")]
        private static extern ulong GetLobbyOwnerNative(IntPtr self, ulong lobbyId);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamMatchmaking_GetNumLobbyMembers")]
        private static extern int LobbyMemberCountNative(IntPtr self, ulong lobbyId);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex")]
        private static extern ulong LobbyMemberNative(IntPtr self, ulong lobbyId, int index);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamMatchmaking_SetLobbyMemberLimit")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SetLobbyMemberLimitNative(IntPtr self, ulong lobbyId, int maximumMembers);

        /// <summary>
        /// The identity is passed by reference, which matches the pointer parameter of the native
        /// function.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamNetworkingMessages_SendMessageToUser")]
        private static extern int SendNetworkMessageNative(
            IntPtr self,
            ref SteamPlatformService.SteamNetworkingIdentity remote,
            [In] byte[] data,
            uint size,
            int flags,
            int channel);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamNetworkingMessages_ReceiveMessagesOnChannel")]
        private static extern int ReceiveNetworkMessageNative(IntPtr self, int channel, out IntPtr messages, int maximumMessages);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamNetworkingMessages_AcceptSessionWithUser")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool AcceptNetworkSessionNative(IntPtr self, ref SteamPlatformService.SteamNetworkingIdentity remote);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamNetworkingMessages_CloseSessionWithUser")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CloseNetworkSessionNative(IntPtr self, ref SteamPlatformService.SteamNetworkingIdentity remote);

        public static int Init(byte[] error) => InitNative(error);
        public static void Shutdown() => ShutdownNative();
        public static void RunCallbacks() => RunCallbacksNative();
        public static IntPtr User() => UserNative();
        public static IntPtr Friends() => FriendsNative();
        public static IntPtr Utils() => UtilsNative();
        public static IntPtr Stats() => StatsNative();
        public static ulong SteamId(IntPtr self) => SteamIdNative(self);
        public static IntPtr PersonaName(IntPtr self) => PersonaNameNative(self);
        public static IntPtr FriendName(IntPtr self, ulong id) => FriendNameNative(self, id);
        public static void ActivateGameOverlayToStore(IntPtr self, uint appId, int flag) => ActivateGameOverlayToStoreNative(self, appId, flag);
        public static uint AppId(IntPtr self) => AppIdNative(self);
        public static bool IsCompleted(IntPtr self, ulong call, out bool failed) => IsCompletedNative(self, call, out failed);
        public static bool CallResult(IntPtr self, ulong call, IntPtr data, int size, int callback, out bool failed) =>
            CallResultNative(self, call, data, size, callback, out failed);
        public static ulong Find(IntPtr self, string name) => FindNative(self, name);
        public static ulong FindOrCreate(IntPtr self, string name, int sort, int display) => FindOrCreateNative(self, name, sort, display);
        public static ulong Upload(IntPtr self, ulong board, int method, int score, IntPtr details, int count) => UploadNative(self, board, method, score, details, count);
        public static ulong Download(IntPtr self, ulong board, int request, int start, int end) => DownloadNative(self, board, request, start, end);
        public static bool DownloadedEntry(IntPtr self, ulong entries, int index, out SteamPlatformService.NativeEntry entry, IntPtr details, int count) =>
            DownloadedEntryNative(self, entries, index, out entry, details, count);
        public static int GetSteamPipe() => SteamPipeNative();
        public static void ManualDispatchInit() => ManualDispatchInitNative();
        public static void ManualDispatchRunFrame(int pipe) => ManualDispatchRunFrameNative(pipe);
        public static bool ManualDispatchNext(int pipe, out SteamPlatformService.CallbackMessage callback) =>
            ManualDispatchNextNative(pipe, out callback);
        public static void ManualDispatchFree(int pipe) => ManualDispatchFreeNative(pipe);
        public static IntPtr Matchmaking() => MatchmakingNative();
        public static IntPtr NetworkMessages() => NetworkMessagesNative();
        public static ulong CreateLobby(IntPtr self, int type, int max) => CreateLobbyNative(self, type, max);
        public static ulong JoinLobby(IntPtr self, ulong lobby) => JoinLobbyNative(self, lobby);
        public static void LeaveLobby(IntPtr self, ulong lobby) => LeaveLobbyNative(self, lobby);
        public static bool SetLobbyData(IntPtr self, ulong lobby, string key, string value) =>
            SetLobbyDataNative(self, lobby, key, value);
        public static bool SetLobbyJoinable(IntPtr self, ulong lobby, bool joinable) =>
            SetLobbyJoinableNative(self, lobby, joinable);
        public static IntPtr GetLobbyData(IntPtr self, ulong lobby, string key) => GetLobbyDataNative(self, lobby, key);
        public static ulong GetLobbyOwner(IntPtr self, ulong lobby) => GetLobbyOwnerNative(self, lobby);
        public static int GetLobbyMemberCount(IntPtr self, ulong lobby) => LobbyMemberCountNative(self, lobby);
        public static ulong GetLobbyMember(IntPtr self, ulong lobby, int index) => LobbyMemberNative(self, lobby, index);
        public static bool SetLobbyMemberLimit(IntPtr self, ulong lobby, int max) => SetLobbyMemberLimitNative(self, lobby, max);
        public static void ShowInviteDialog(IntPtr self, ulong lobby) => ShowInviteDialogNative(self, lobby);
        public static bool IsOverlayEnabled(IntPtr self) => IsOverlayEnabledNative(self);
        public static int SendNetworkMessage(IntPtr self, ref SteamPlatformService.SteamNetworkingIdentity remote, byte[] data, uint size, int flags, int channel) =>
            SendNetworkMessageNative(self, ref remote, data, size, flags, channel);
        public static int ReceiveNetworkMessage(IntPtr self, int channel, out IntPtr message, int max) =>
            ReceiveNetworkMessageNative(self, channel, out message, max);
        public static bool AcceptNetworkSession(IntPtr self, ref SteamPlatformService.SteamNetworkingIdentity remote) =>
            AcceptNetworkSessionNative(self, ref remote);
        public static bool CloseNetworkSession(IntPtr self, ref SteamPlatformService.SteamNetworkingIdentity remote) =>
            CloseNetworkSessionNative(self, ref remote);

        /// <summary>
        /// A null pointer gives an empty string instead of null, so callers can test with
        /// IsNullOrWhiteSpace.
        /// </summary>
        public static string Utf8(IntPtr pointer) => pointer == IntPtr.Zero
            ? ""
            : Marshal.PtrToStringUTF8(pointer) ?? "";

        private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (libraryName != Library)
            {
                return IntPtr.Zero;
            }

            var name = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "steam_api64.dll"
                : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                    ? "libsteam_api.dylib"
                    : "libsteam_api.so";
            var candidates = new List<string>();
            var overridePath = Environment.GetEnvironmentVariable("VALTEBEX_STEAM_API_PATH");

            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                candidates.Add(overridePath);
            }

            candidates.Add(System.IO.Path.Combine(AppContext.BaseDirectory, name));

            var executableDirectory = System.IO.Path.GetDirectoryName(Godot.OS.GetExecutablePath());

            if (!string.IsNullOrWhiteSpace(executableDirectory))
            {
                candidates.Add(System.IO.Path.Combine(executableDirectory, name));

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    candidates.Add(System.IO.Path.GetFullPath(
                        System.IO.Path.Combine(executableDirectory, "..", "Frameworks", name)));
                }
            }

            // Folder name under the project's native directory for the current operating system.
            var platform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "win64"
                : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                    ? "osx"
                    : "linux64";

            // GlobalizePath can throw where the Godot project settings are not usable; the
            // exception is swallowed and the other candidates are still tried.
            try
            {
                candidates.Add(Godot.ProjectSettings.GlobalizePath($"res://Steamworks/native/{platform}/{name}"));
            }
            catch (Exception)
            {
                // The environment override and application directory paths still apply.
            }

            // Blank entries are skipped, and paths that differ only in letter case are tried once.
            foreach (var candidate in candidates.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (System.IO.File.Exists(candidate) &&
                    NativeLibrary.TryLoad(candidate, out var handle))
                {
                    return handle;
                }
            }

            throw new DllNotFoundException($"Could not find {name}. Checked: {string.Join(", ", candidates)}");
        }
    }

    /// <summary>
    /// Lobby callback structs are read from raw native memory, so their layout must match what
    /// Steam writes, just like the leaderboard result structs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct LobbyCreated
    {
        public int Result;
        public ulong LobbyId;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct LobbyEnter
    {
        public ulong LobbyId;
        public uint ChatPermissions;
        public byte Locked;
        public uint EnterResponse;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct GameLobbyJoinRequested
    {
        public ulong LobbyId;
        public ulong FriendId;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct LobbyChatUpdate
    {
        public ulong LobbyId;
        public ulong UserChanged;
        public ulong MakingChange;
        public uint StateChange;
    }

    /// <summary>
    /// Holds a 128-byte inline data block. SteamId reads the first eight bytes in machine byte
    /// order only when Type is the Steam-id identity type, and returns 0 otherwise.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct SteamNetworkingIdentity
    {
        public int Type;
        public int Size;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] Data;

        public ulong SteamId => Type == SteamIdentityTypeSteamId && Data.Length >= 8
            ? BitConverter.ToUInt64(Data, 0)
            : 0;

        /// <summary>
        /// Builds an identity for SendNetworkMessage and session calls: the id goes into the first
        /// eight bytes and Size is set to 8.
        /// </summary>
        public static SteamPlatformService.SteamNetworkingIdentity ForSteamId(ulong steamId)
        {
            var data = new byte[128];
            BitConverter.GetBytes(steamId).CopyTo(data, 0);
            return new SteamPlatformService.SteamNetworkingIdentity
            {
                Type = SteamPlatformService.SteamIdentityTypeSteamId,
                Size = 8,
                Data = data
            };
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct NetworkingSessionRequest
    {
        public SteamPlatformService.SteamNetworkingIdentity Remote;
    }

    /// <summary>
    /// Header of a received message, read from the pointer that ReceiveNetworkMessage returns. Data
    /// points to the payload, and Release is the native function that frees the message.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct SteamNetworkingMessage
    {
        public IntPtr Data;
        public int Size;
        public uint Connection;
        public SteamPlatformService.SteamNetworkingIdentity Peer;
        public long ConnectionUserData;
        public long TimeReceived;
        public long MessageNumber;
        public IntPtr FreeData;
        public IntPtr Release;
        public int Channel;
        public int Flags;
        public long UserData;
        public ushort Lane;
        public ushort Padding;
    }

    private struct CallbackMessage
    {
        public int SteamUser;
        public int CallbackId;
        public IntPtr Parameters;
        public int ParameterSize;
    }

    /// <summary>
    /// Signature used to call a message's Release function pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReleaseMessage(IntPtr message);

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct UploadResult
    {
        public byte Success;
        public ulong Leaderboard;
        public int Score;
        public byte ScoreChanged;
        public int GlobalRankNew;
        public int GlobalRankPrevious;
    }

    /// <summary>
    /// Nonzero only between a successful create or join result and LeaveSteamLobby.
    /// </summary>
    public ulong CurrentLobbyId { get; private set; }
    /// <summary>
    /// Multiplayer needs both optional interfaces as well as a successful Initialize.
    /// </summary>
    public bool IsSteamMultiplayerAvailable => _initialized && _matchmaking != IntPtr.Zero && _networkMessages != IntPtr.Zero;
    /// <summary>
    /// Asks Steam each time it is read, so the result can change while the game runs.
    /// </summary>
    public bool IsSteamOverlayAvailable => _initialized && _utils != IntPtr.Zero && SteamPlatformService.Native.IsOverlayEnabled(_utils);

    /// <summary>
    /// These events are raised from Update, through ProcessLobbyCall, HandleSteamCallback and
    /// UpdateMultiplayer, on the thread that calls Update.
    /// </summary>
    public event Action<ulong> SteamLobbyCreated;
    public event Action<ulong, ulong> SteamLobbyJoined;
    public event Action<string> SteamLobbyOperationFailed;
    public event Action<ulong> SteamLobbyJoinRequested;
    public event Action<ulong> SteamLobbyMemberLeft;
    public event Action<ulong, int, byte[]> SteamMessageReceived;

    /// <summary>
    /// Callback ids passed to GetAPICallResult or compared with a dispatched CallbackId. Each must
    /// match the struct that is read for it.
    /// </summary>
    private const int FindCallback = 1104;
    private const int DownloadCallback = 1105;
    private const int UploadCallback = 1106;
    private const int GameLobbyJoinRequestedCallback = 333;
    private const int LobbyEnterCallback = 504;
    private const int LobbyChatUpdateCallback = 506;
    private const int LobbyCreatedCallback = 513;
    private const int NetworkingSessionRequestCallback = 1251;
    private const int SteamIdentityTypeSteamId = 16;
    private const int SteamSendReliable = 8;
    /// <summary>
    /// Tested against a chat update's StateChange; any matching bit raises SteamLobbyMemberLeft.
    /// </summary>
    private const uint LobbyMemberLeftMask = 0b11110u;

    private IntPtr _matchmaking;
    private IntPtr _networkMessages;
    /// <summary>
    /// Pipe used for manual callback dispatch; while it is zero, UpdateSteamCallbacks does nothing.
    /// </summary>
    private int _steamPipe;
    /// <summary>
    /// Only one lobby call is tracked at a time. _requestedLobbyMembers keeps the clamped limit so
    /// it can be applied once creation completes.
    /// </summary>
    private ulong _lobbyCall;
    private LobbyOperation _lobbyOperation = LobbyOperation.None;
    private int _requestedLobbyMembers;

    private enum LobbyOperation
    {
        None,
        Create,
        Join
    }

    /// <summary>
    /// Manual dispatch is initialised before the pipe is read, so UpdateSteamCallbacks can pull
    /// callbacks itself each frame.
    /// </summary>
    private void InitializeMultiplayerInterfaces()
    {
        SteamPlatformService.Native.ManualDispatchInit();
        _steamPipe = SteamPlatformService.Native.GetSteamPipe();
        _matchmaking = SteamPlatformService.Native.Matchmaking();
        _networkMessages = SteamPlatformService.Native.NetworkMessages();
    }

    /// <summary>
    /// Returns true only when the request was started; the outcome arrives in a later Update as
    /// SteamLobbyCreated or SteamLobbyOperationFailed. Any current lobby is left first, even if the
    /// create call then fails. Members are clamped to 2..8, so 12 becomes 8 and 1 becomes 2, and
    /// the type is clamped to 0..2.
    /// </summary>
    public bool CreateSteamLobby(int maximumMembers, int lobbyType = 1)
    {
        if (!IsSteamMultiplayerAvailable || _lobbyOperation != LobbyOperation.None)
        {
            return false;
        }

        LeaveSteamLobby();
        _requestedLobbyMembers = Math.Clamp(maximumMembers, 2, 8);
        _lobbyCall = SteamPlatformService.Native.CreateLobby(_matchmaking, Math.Clamp(lobbyType, 0, 2), _requestedLobbyMembers);
        if (_lobbyCall == 0)
        {
            return false;
        }

        _lobbyOperation = LobbyOperation.Create;
        return true;
    }

    /// <summary>
    /// Same contract as CreateSteamLobby; a zero id or an in-flight lobby call returns false before
    /// the current lobby is left.
    /// </summary>
    public bool JoinSteamLobby(ulong lobbyId)
    {
        if (!IsSteamMultiplayerAvailable || lobbyId == 0 || _lobbyOperation != LobbyOperation.None)
        {
            return false;
        }

        LeaveSteamLobby();
        _lobbyCall = SteamPlatformService.Native.JoinLobby(_matchmaking, lobbyId);
        if (_lobbyCall == 0)
        {
            return false;
        }

        _lobbyOperation = LobbyOperation.Join;
        return true;
    }

    /// <summary>
    /// These setters do nothing while no lobby is joined; the native return value is ignored.
    /// </summary>
    public void SetSteamLobbyData(string key, string value)
    {
        if (CurrentLobbyId != 0)
        {
            SteamPlatformService.Native.SetLobbyData(_matchmaking, CurrentLobbyId, key, value);
        }
    }

    public void SetSteamLobbyJoinable(bool joinable)
    {
        if (CurrentLobbyId != 0)
        {
            SteamPlatformService.Native.SetLobbyJoinable(_matchmaking, CurrentLobbyId, joinable);
        }
    }

    public string GetSteamLobbyData(string key)
    {
        return CurrentLobbyId == 0
            ? ""
            : SteamPlatformService.Native.Utf8(SteamPlatformService.Native.GetLobbyData(_matchmaking, CurrentLobbyId, key));
    }

    public ulong GetSteamLobbyOwner() =>
        CurrentLobbyId == 0 ? 0 : SteamPlatformService.Native.GetLobbyOwner(_matchmaking, CurrentLobbyId);

    /// <summary>
    /// Reads the member list fresh from Steam on each call. A count of zero or less gives an empty
    /// list.
    /// </summary>
    public IReadOnlyList<ulong> GetSteamLobbyMembers()
    {
        if (CurrentLobbyId == 0)
        {
            return Array.Empty<ulong>();
        }

        var count = SteamPlatformService.Native.GetLobbyMemberCount(_matchmaking, CurrentLobbyId);
        var members = new List<ulong>(Math.Max(0, count));
        for (var i = 0; i < count; i++)
        {
            members.Add(SteamPlatformService.Native.GetLobbyMember(_matchmaking, CurrentLobbyId, i));
        }

        return members;
    }

    /// <summary>
    /// Uses the same fallback as leaderboard entries: a blank or "[unknown]" name becomes the
    /// decimal id.
    /// </summary>
    public string GetSteamPersonaName(ulong steamId)
    {
        var name = SteamPlatformService.Native.Utf8(SteamPlatformService.Native.FriendName(_friends, steamId));
        return string.IsNullOrWhiteSpace(name) || name == "[unknown]" ? steamId.ToString() : name;
    }

    public bool ShowSteamInviteDialog()
    {
        if (CurrentLobbyId == 0 || _friends == IntPtr.Zero || !IsSteamOverlayAvailable)
        {
            return false;
        }

        SteamPlatformService.Native.ShowInviteDialog(_friends, CurrentLobbyId);
        return true;
    }

    /// <summary>
    /// Sends one reliable message. It returns true only when the native send returns 1; an empty
    /// payload or a zero recipient is refused without calling Steam.
    /// </summary>
    public bool SendSteamMessage(ulong recipient, int channel, byte[] payload)
    {
        if (!IsSteamMultiplayerAvailable || recipient == 0 || payload.Length == 0)
        {
            return false;
        }

        var identity = SteamPlatformService.SteamNetworkingIdentity.ForSteamId(recipient);
        return SteamPlatformService.Native.SendNetworkMessage(_networkMessages, ref identity, payload, (uint)payload.Length, SteamSendReliable, channel) == 1;
    }

    /// <summary>
    /// Sessions with every other member are closed before leaving, because the member list is read
    /// from the lobby that is still joined.
    /// </summary>
    public void LeaveSteamLobby()
    {
        if (CurrentLobbyId == 0 || _matchmaking == IntPtr.Zero)
        {
            return;
        }

        foreach (var member in GetSteamLobbyMembers().Where(member => member != SteamId))
        {
            var identity = SteamPlatformService.SteamNetworkingIdentity.ForSteamId(member);
            SteamPlatformService.Native.CloseNetworkSession(_networkMessages, ref identity);
        }

        SteamPlatformService.Native.LeaveLobby(_matchmaking, CurrentLobbyId);
        CurrentLobbyId = 0;
    }

    /// <summary>
    /// Runs a dispatch frame and then drains every queued callback. Free is called after each
    /// callback, even if its handler throws, before the next one is requested.
    /// </summary>
    private void UpdateSteamCallbacks()
    {
        if (_steamPipe == 0)
        {
            return;
        }

        SteamPlatformService.Native.ManualDispatchRunFrame(_steamPipe);

        while (SteamPlatformService.Native.ManualDispatchNext(_steamPipe, out var callback))
        {
            try
            {
                HandleSteamCallback(callback);
            }
            finally
            {
                SteamPlatformService.Native.ManualDispatchFree(_steamPipe);
            }
        }
    }

    /// <summary>
    /// Only invites, chat updates and session requests are handled; other callback ids are ignored.
    /// </summary>
    private void HandleSteamCallback(SteamPlatformService.CallbackMessage callback)
    {
        switch (callback.CallbackId)
        {
            case GameLobbyJoinRequestedCallback:
                var invite = Marshal.PtrToStructure<SteamPlatformService.GameLobbyJoinRequested>(callback.Parameters);
                SteamLobbyJoinRequested?.Invoke(invite.LobbyId);
                break;

            case LobbyChatUpdateCallback:
                var update = Marshal.PtrToStructure<SteamPlatformService.LobbyChatUpdate>(callback.Parameters);
                // Only updates for the current lobby count; with no lobby joined, CurrentLobbyId
                // is 0 and real lobby ids do not match.
                if (update.LobbyId == CurrentLobbyId && (update.StateChange & LobbyMemberLeftMask) != 0)
                {
                    SteamLobbyMemberLeft?.Invoke(update.UserChanged);
                }

                break;

            case NetworkingSessionRequestCallback:
                var request = Marshal.PtrToStructure<SteamPlatformService.NetworkingSessionRequest>(callback.Parameters);
                // A session is accepted only from a member of the current lobby. Other requests
                // are left unanswered, and with no lobby joined none are accepted.
                if (GetSteamLobbyMembers().Contains(request.Remote.SteamId))
                {
                    SteamPlatformService.Native.AcceptNetworkSession(_networkMessages, ref request.Remote);
                }

                break;
        }
    }

    /// <summary>
    /// The lobby call is polled before the availability check. Channels 0 to 3 are drained one
    /// message at a time until none remain.
    /// </summary>
    private void UpdateMultiplayer()
    {
        ProcessLobbyCall();

        if (!IsSteamMultiplayerAvailable)
        {
            return;
        }

        for (var channel = 0; channel <= 3; channel++)
        {
            while (SteamPlatformService.Native.ReceiveNetworkMessage(_networkMessages, channel, out var messagePointer, 1) > 0)
            {
                try
                {
                    var message = Marshal.PtrToStructure<SteamPlatformService.SteamNetworkingMessage>(messagePointer);
                    // Sizes outside 1 to 16,777,216 bytes are skipped. The continue still runs the
                    // finally block, so the skipped message is released.
                    if (message.Size <= 0 || message.Size > 16 * 1024 * 1024)
                    {
                        continue;
                    }

                    var payload = new byte[message.Size];
                    // The payload is copied before release, because Data belongs to the native
                    // message.
                    Marshal.Copy(message.Data, payload, 0, payload.Length);
                    SteamMessageReceived?.Invoke(message.Peer.SteamId, message.Channel, payload);
                }
                finally
                {
                    ReleaseNetworkMessage(messagePointer);
                }
            }
        }
    }

    /// <summary>
    /// Mirrors ProcessPending. The call is cleared before its result is handled, and a create or
    /// join counts as successful only when its result code is 1 and the lobby id is nonzero.
    /// </summary>
    private void ProcessLobbyCall()
    {
        if (_lobbyOperation == LobbyOperation.None || _lobbyCall == 0 ||
            !SteamPlatformService.Native.IsCompleted(_utils, _lobbyCall, out var failed))
        {
            return;
        }

        var operation = _lobbyOperation;
        var call = _lobbyCall;
        _lobbyOperation = LobbyOperation.None;
        _lobbyCall = 0;

        if (failed)
        {
            SteamLobbyOperationFailed?.Invoke("Steam could not complete the lobby request.");
            return;
        }

        if (operation == LobbyOperation.Create)
        {
            if (!CallResult(call, LobbyCreatedCallback, out SteamPlatformService.LobbyCreated created) ||
                created.Result != 1 || created.LobbyId == 0)
            {
                SteamLobbyOperationFailed?.Invoke("Steam could not create the lobby.");
                return;
            }

            CurrentLobbyId = created.LobbyId;
            // The requested limit is applied after creation; the bool result of this call is
            // ignored.
            SteamPlatformService.Native.SetLobbyMemberLimit(_matchmaking, CurrentLobbyId, _requestedLobbyMembers);
            SteamLobbyCreated?.Invoke(CurrentLobbyId);
        }
        else
        {
            if (!CallResult(call, LobbyEnterCallback, out SteamPlatformService.LobbyEnter entered) ||
                entered.EnterResponse != 1 || entered.LobbyId == 0)
            {
                SteamLobbyOperationFailed?.Invoke("The Steam lobby could not be joined. It may be full or no longer available.");
                return;
            }

            CurrentLobbyId = entered.LobbyId;
            // Passes the lobby owner along with the id, so a joiner can tell who hosts.
            SteamLobbyJoined?.Invoke(CurrentLobbyId, GetSteamLobbyOwner());
        }
    }

    /// <summary>
    /// Reads the message header again to find its Release function, then calls it with the
    /// message's own pointer. A null pointer or a null Release does nothing.
    /// </summary>
    private static void ReleaseNetworkMessage(IntPtr pointer)
    {
        if (pointer == IntPtr.Zero)
        {
            return;
        }

        var message = Marshal.PtrToStructure<SteamPlatformService.SteamNetworkingMessage>(pointer);
        if (message.Release != IntPtr.Zero)
        {
            Marshal.GetDelegateForFunctionPointer<SteamPlatformService.ReleaseMessage>(message.Release)(pointer);
        }
    }

    /// <summary>
    /// Leaves the lobby and abandons any pending lobby call without waiting for its result.
    /// </summary>
    private void ShutdownMultiplayer()
    {
        LeaveSteamLobby();
        _lobbyOperation = LobbyOperation.None;
        _lobbyCall = 0;
    }

}
