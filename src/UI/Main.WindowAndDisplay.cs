/*
 * Manages the main window's size, mode and UI scale, with a countdown dialog that undoes an
 * unconfirmed change, and also handles contract, panel, map-loading and hex-selection actions for
 * the main screen. A size request records the requested size and a timestamp, resizes the window
 * and defers FinalizeMainWindowSize, which reads the size the OS actually granted. Size, scale and
 * mode changes share _windowPreference (the live setting), _displayChangeBaseline (the setting to
 * return to while a change is unconfirmed) and _revertingDisplayChange (set while a revert is
 * being applied). While a baseline exists, resize and position handlers skip saving, so only Keep
 * or Revert writes the confirmed preference. Window moves are saved after the position has stayed
 * still for a short time.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.World;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValteBex.UI;

public partial class Main : Control
{
    /// <summary>
    /// Returns early when the window is already windowed at the requested size, so no confirmation
    /// starts and only the settings panel is synced. Otherwise the change always ends in windowed
    /// mode, clearing borderless and full screen.
    /// </summary>
    private void ApplyMainWindowSize(Vector2I size)
    {
        if (DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Windowed && DisplayServer.WindowGetSize() == size)
        {
            _gameSettingsPanel.SetWindowSize(size, false);
            return;
        }

        // Must run before _windowPreference is modified below, because the confirmation captures
        // the current preference as the baseline to revert to.
        BeginDisplayChangeConfirmation();
        // OnMainWindowSizeChanged compares incoming resizes against this size and timestamp to
        // tell the requested resize from a manual one.
        _recentlyAppliedWindowSize = size;
        _windowSizeAppliedAt = Time.GetTicksMsec();
        if (_windowPreference.Mode != MainWindowMode.Windowed)
        {
            DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);
            _windowPreference = _windowPreference with { Mode = MainWindowMode.Windowed };
            _gameSettingsPanel?.SetWindowMode(MainWindowMode.Windowed);
        }
        if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed)
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        DisplayServer.WindowSetSize(size);
        // Deferred so the OS has applied the resize; FinalizeMainWindowSize then reads the size
        // that was actually granted, which may differ from the request.
        Callable.From(FinalizeMainWindowSize).CallDeferred();
    }

    /// <summary>
    /// Clearing borderless first stops the flag from staying set when leaving Borderless for
    /// another mode. Borderless covers the whole current screen, and windowed restores the stored
    /// size and any stored position. No confirmation starts here; savePreference is false when a
    /// revert reapplies an earlier mode, because the revert saves on its own.
    /// </summary>
    private void ApplyWindowMode(MainWindowMode mode, bool savePreference)
    {
        DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);

        switch (mode)
        {
            case MainWindowMode.Borderless:
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
                DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, true);
                DisplayServer.WindowSetPosition(DisplayServer.ScreenGetPosition(DisplayServer.WindowGetCurrentScreen()));
                DisplayServer.WindowSetSize(DisplayServer.ScreenGetSize(DisplayServer.WindowGetCurrentScreen()));
                break;
            case MainWindowMode.Fullscreen:
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
                break;
            default:
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
                DisplayServer.WindowSetSize(_windowPreference.Size);
                if (_windowPreference.Position is Vector2I position)
                    DisplayServer.WindowSetPosition(position);
                break;
        }

        // Only the mode changes in the stored preference; size and position stay as they were.
        _windowPreference = _windowPreference with { Mode = mode, Position = _windowPreference.Position };
        if (savePreference) MainWindowPreferences.Save(_windowPreference);
        _gameSettingsPanel?.SetWindowMode(mode);
    }

    /// <summary>
    /// Returns when no request is pending, for example after a revert cleared it. If the OS granted
    /// less than was asked, e.g. 1920x1040 instead of 1920x1080, the size is stored as custom and
    /// the panel shows both values.
    /// </summary>
    private void FinalizeMainWindowSize()
    {
        if (_recentlyAppliedWindowSize is not Vector2I requestedSize)
            return;

        var actualSize = DisplayServer.WindowGetSize();
        var custom = actualSize != requestedSize;
        // Cleared before the window is moved back on screen, so resize events caused by that move
        // are not read as the requested resize.
        _recentlyAppliedWindowSize = null;
        EnsureMainWindowReachable();
        _windowPreference = new MainWindowPreference(
            actualSize,
            custom,
            _windowPreference.UiScale,
            DisplayServer.WindowGetPosition(),
            _windowPreference.Mode);
        // While a confirmation is pending, saving is left to KeepPendingDisplayChange or
        // RevertPendingDisplayChange.
        if (_displayChangeBaseline is null) MainWindowPreferences.Save(_windowPreference);
        _gameSettingsPanel.SetWindowSize(actualSize, custom);
        _gameSettingsPanel.ShowWindowSizeResult(requestedSize, actualSize);
    }

    /// <summary>
    /// Scale is clamped to 0.90–1.75, so 2.0 becomes 1.75 and 0.5 becomes 0.90. A value equal to
    /// the current scale only syncs the panel. Otherwise a confirmation starts before the scale
    /// changes, and the preference is not saved here.
    /// </summary>
    private void ApplyUiScale(float scale)
    {
        float clamped = Mathf.Clamp(scale, 0.90f, 1.75f);
        if (Mathf.IsEqualApprox(GetWindow().ContentScaleFactor, clamped))
        {
            _gameSettingsPanel.SetUiScale(clamped);
            return;
        }

        BeginDisplayChangeConfirmation();
        GetWindow().ContentScaleFactor = clamped;
        _windowPreference = new MainWindowPreference(GetWindow().Size, _windowPreference.IsCustom, clamped, _windowPreference.Position, _windowPreference.Mode);
        _gameSettingsPanel.SetUiScale(clamped);
        _gameSettingsPanel.ShowUiScaleResult(clamped);
        // Deferred so the viewport rectangle reflects the new content scale when the layout is
        // recalculated.
        Callable.From(UpdateStartScreenLayout).CallDeferred();
    }

    /// <summary>
    /// Returns when the outer margin or content panel is missing or freed. Breakpoints: narrow
    /// below 1280 px wide, short1024 below 1020 px high, short768 below 800 px high. Both short
    /// flags stay false on the setup page. Example: home page at 1366x768 gives horizontal inset 24
    /// and vertical inset 6.
    /// </summary>
    private void UpdateStartScreenLayout()
    {
        if (_startScreenOuterMargin is null || _startScreenContentPanel is null
            || !GodotObject.IsInstanceValid(_startScreenOuterMargin)
            || !GodotObject.IsInstanceValid(_startScreenContentPanel))
            return;

        Vector2 viewport = GetViewportRect().Size;
        float width = viewport.X;
        bool narrow = width < 1280f;
        bool setupPage = _startSetupPage is not null && GodotObject.IsInstanceValid(_startSetupPage)
            && _startSetupPage.Visible;
        bool short1024 = !setupPage && viewport.Y < 1020f;
        bool short768 = !setupPage && viewport.Y < 800f;

        int horizontalInset = setupPage ? (narrow ? 7 : 14) : narrow ? 12 : short1024 ? 24 : 42;
        int verticalInset = setupPage ? 8 : short768 ? 6 : (short1024 || narrow) ? 12 : 34;
        _startScreenOuterMargin.AddThemeConstantOverride("margin_left", horizontalInset);
        _startScreenOuterMargin.AddThemeConstantOverride("margin_top", verticalInset);
        _startScreenOuterMargin.AddThemeConstantOverride("margin_right", horizontalInset);
        _startScreenOuterMargin.AddThemeConstantOverride("margin_bottom", verticalInset);

        // Width never drops below 640 even on smaller viewports. For the 1366 px example: 1366 −
        // 48 − 10 = 1308, and min(1320, 1308) gives 1308.
        float availableWidth = Mathf.Max(640f, width - horizontalInset * 2f - 10f);
        float preferredWidth = setupPage ? 1480f : 1320f;
        // Only the setup page gets a fixed height, the viewport minus insets and 4 px with 720 as
        // the floor (1080 − 16 − 4 = 1060). A height of 0 leaves the home page height to its
        // content.
        float preferredHeight = setupPage
            ? Mathf.Max(720f, viewport.Y - verticalInset * 2f - 4f)
            : 0f;
        _startScreenContentPanel.CustomMinimumSize = new Vector2(
            Mathf.Min(preferredWidth, availableWidth),
            preferredHeight);

        if (_startScreenContentMargin is not null && GodotObject.IsInstanceValid(_startScreenContentMargin))
        {
            int horizontalPadding = setupPage ? 22 : short1024 ? 24 : 34;
            int verticalPadding = setupPage ? 14 : short1024 ? 14 : 22;
            _startScreenContentMargin.AddThemeConstantOverride("margin_left", horizontalPadding);
            _startScreenContentMargin.AddThemeConstantOverride("margin_top", verticalPadding);
            _startScreenContentMargin.AddThemeConstantOverride("margin_right", horizontalPadding);
            _startScreenContentMargin.AddThemeConstantOverride("margin_bottom", verticalPadding);
        }

        // Home page only: spacing, logo, mode cards, artwork and feature panels shrink in steps as
        // the height falls below 1020 and then 800 px. Demo mode uses taller mode cards and
        // artwork at every step.
        if (!setupPage && _startScreenForm is not null && _startHomePage is not null && _startHeaderLogo is not null
            && GodotObject.IsInstanceValid(_startScreenForm)
            && GodotObject.IsInstanceValid(_startHomePage)
            && GodotObject.IsInstanceValid(_startHeaderLogo))
        {
            _startScreenForm.AddThemeConstantOverride("separation", short1024 ? 8 : 14);
            _startHomePage.AddThemeConstantOverride("separation", short1024 ? 8 : 12);
            _startHeaderLogo.CustomMinimumSize = new Vector2(0f, short768 ? 96f : short1024 ? 128f : 170f);

            int modeCardHeight = _isDemoMode
                ? (short768 ? 244 : short1024 ? 270 : 316)
                : (short768 ? 184 : short1024 ? 204 : 224);
            int artHeight = _isDemoMode
                ? (short768 ? 104 : short1024 ? 128 : 164)
                : (short768 ? 66 : short1024 ? 78 : 96);
            foreach (var button in _startModeButtons.Values)
                button.CustomMinimumSize = new Vector2(300f, modeCardHeight);
            foreach (var artwork in _startModeArtwork.Values)
                if (GodotObject.IsInstanceValid(artwork))
                    artwork.CustomMinimumSize = new Vector2(0f, artHeight);
            foreach (var featurePanel in _demoFullGameFeaturePanels)
                if (GodotObject.IsInstanceValid(featurePanel))
                    featurePanel.CustomMinimumSize = new Vector2(0f, short768 ? 50f : short1024 ? 58f : 68f);
        }

        if (setupPage && _selectedStartGameMode == StartGameMode.Sandbox && _startModeFields is not null
            && GodotObject.IsInstanceValid(_startModeFields))
        {
            // The sandbox new-game fields fill the height left after 370 px of surrounding layout, with
            // 560 as the lower limit.
            _startModeFields.CustomMinimumSize = new Vector2(0f, Mathf.Max(560f, viewport.Y - 370f));
        }
    }

    /// <summary>
    /// ??= keeps the earliest baseline when several changes are made before confirming, so Revert
    /// returns to the state before the first unconfirmed change. Every call resets the countdown
    /// and restarts the timer. The dialog and timer are created only when absent or freed. Cancel
    /// and closing the dialog both revert.
    /// </summary>
    private void BeginDisplayChangeConfirmation()
    {
        var baseline = _displayChangeBaseline ??= _windowPreference;
        _displayConfirmationSecondsRemaining = DisplayConfirmationSeconds;

        if (_displayConfirmationDialog is null || !GodotObject.IsInstanceValid(_displayConfirmationDialog))
        {
            _displayConfirmationDialog = new RailConfirmationDialog
            {
                Title = GameLocalization.Text("SETTINGS_DISPLAY_CONFIRM_TITLE"),
                MinSize = new Vector2I(520, 220),
                Exclusive = false,
            };
            _displayConfirmationDialog.GetOkButton().Text = GameLocalization.Text("SETTINGS_DISPLAY_KEEP");
            _displayConfirmationDialog.GetCancelButton().Text = GameLocalization.Text("SETTINGS_DISPLAY_REVERT");
            _displayConfirmationDialog.Confirmed += KeepPendingDisplayChange;
            _displayConfirmationDialog.Canceled += RevertPendingDisplayChange;
            _displayConfirmationDialog.CloseRequested += RevertPendingDisplayChange;
            AddChild(_displayConfirmationDialog);
        }

        if (_displayConfirmationTimer is null || !GodotObject.IsInstanceValid(_displayConfirmationTimer))
        {
            _displayConfirmationTimer = new Godot.Timer
            {
                WaitTime = 1,
                OneShot = false,
                ProcessMode = ProcessModeEnum.Always,
            };
            _displayConfirmationTimer.Timeout += OnDisplayConfirmationTick;
            AddChild(_displayConfirmationTimer);
        }

        UpdateDisplayConfirmationText();
        _displayConfirmationTimer.Start();
        _displayConfirmationDialog.PopupCentered(new Vector2I(520, 220));
    }

    /// <summary>
    /// Runs once per second. Returns when no change is pending. The change reverts when the count
    /// reaches zero, i.e. DisplayConfirmationSeconds ticks after the latest change.
    /// </summary>
    private void OnDisplayConfirmationTick()
    {
        if (_displayChangeBaseline is null) return;
        _displayConfirmationSecondsRemaining--;
        if (_displayConfirmationSecondsRemaining <= 0)
        {
            RevertPendingDisplayChange();
            return;
        }

        UpdateDisplayConfirmationText();
    }

    private void UpdateDisplayConfirmationText()
    {
        if (_displayConfirmationDialog is null) return;
        _displayConfirmationDialog.DialogText = GameLocalization.Format(
            "SETTINGS_DISPLAY_CONFIRM_MESSAGE",
            _displayConfirmationSecondsRemaining);
    }

    /// <summary>
    /// Clearing the baseline first makes later signals from the same dialog return early. The
    /// current preference, including any size stored while unconfirmed, is saved only here.
    /// </summary>
    private void KeepPendingDisplayChange()
    {
        if (_displayChangeBaseline is null) return;
        _displayChangeBaseline = null;
        MainWindowPreferences.Save(_windowPreference);
        ClearDisplayConfirmation();
    }

    /// <summary>
    /// Clearing the baseline first makes later signals return early. This covers Canceled followed
    /// by CloseRequested, or a timer tick after a button press. _revertingDisplayChange makes the
    /// resize and position handlers ignore the window events the restore causes. Clearing
    /// _recentlyAppliedWindowSize makes a still-queued FinalizeMainWindowSize return without
    /// saving.
    /// </summary>
    private void RevertPendingDisplayChange()
    {
        if (_displayChangeBaseline is not MainWindowPreference previous) return;
        _displayChangeBaseline = null;
        _revertingDisplayChange = true;
        _recentlyAppliedWindowSize = null;
        _windowPreference = previous;
        GetWindow().ContentScaleFactor = previous.UiScale;
        // Windowed mode restores size and position here; other modes are reapplied without
        // saving.
        if (previous.Mode == MainWindowMode.Windowed)
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
            DisplayServer.WindowSetSize(previous.Size);
            if (previous.Position is Vector2I position)
                DisplayServer.WindowSetPosition(position);
        }
        else
            ApplyWindowMode(previous.Mode, false);
        // Saved explicitly because ApplyWindowMode was told not to save.
        MainWindowPreferences.Save(previous);
        _gameSettingsPanel.SetWindowSize(previous.Size, previous.IsCustom);
        _gameSettingsPanel.SetUiScale(previous.UiScale);
        ClearDisplayConfirmation();
        // Deferred so the resize events from the restore arrive while the reverting flag is still
        // set. After that the window is moved back on screen.
        Callable.From(() =>
        {
            _revertingDisplayChange = false;
            EnsureMainWindowReachable();
        }).CallDeferred();
    }

    /// <summary>
    /// Both nodes are freed and their fields nulled, so the next BeginDisplayChangeConfirmation
    /// builds a fresh dialog and timer.
    /// </summary>
    private void ClearDisplayConfirmation()
    {
        if (_displayConfirmationTimer is not null && GodotObject.IsInstanceValid(_displayConfirmationTimer))
        {
            _displayConfirmationTimer.Stop();
            _displayConfirmationTimer.QueueFree();
        }

        _displayConfirmationTimer = null;

        if (_displayConfirmationDialog is not null && GodotObject.IsInstanceValid(_displayConfirmationDialog))
        {
            _displayConfirmationDialog.Hide();
            _displayConfirmationDialog.QueueFree();
        }

        _displayConfirmationDialog = null;
    }

    /// <summary>
    /// Only plain windowed mode is adjusted. The window is clamped into the screen's usable
    /// rectangle with an 8 px top margin. A window wider than the screen is pinned to the left
    /// edge. Example: usable 1920x1040 at the origin, 1280x720 window at (1800, −50), gives maxX
    /// 640, minY 8, maxY 320, so it moves to (640, 8).
    /// </summary>
    private static void EnsureMainWindowReachable()
    {
        if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed
            || DisplayServer.WindowGetFlag(DisplayServer.WindowFlags.Borderless))
            return;

        var screen = DisplayServer.WindowGetCurrentScreen();
        var bounds = DisplayServer.ScreenGetUsableRect(screen);
        var size = DisplayServer.WindowGetSize();
        var position = DisplayServer.WindowGetPosition();
        int minX = bounds.Position.X;
        int maxX = size.X <= bounds.Size.X ? bounds.End.X - size.X : minX;
        int minY = bounds.Position.Y + 8;
        // Math.Max keeps maxY at least minY when the window is nearly as tall as the usable area;
        // otherwise the 8 px offset could make the clamp bounds cross.
        int maxY = size.Y <= bounds.Size.Y ? Math.Max(minY, bounds.End.Y - size.Y) : minY;
        var adjusted = new Vector2I(
            Math.Clamp(position.X, minX, maxX),
            Math.Clamp(position.Y, minY, maxY));
        if (adjusted != position)
            DisplayServer.WindowSetPosition(adjusted);
    }

    /// <summary>
    /// Debounces saving the window position from frame deltas. Every observed move restarts the
    /// wait, and the position is saved once it has stayed unchanged for 0.35 s. While dragging,
    /// each frame resets the timer, so only the final position is written. Skipped outside windowed
    /// mode, while a confirmation is pending or while reverting.
    /// </summary>
    private void UpdateWindowPositionPersistence(double delta)
    {
        if (_windowPreference.Mode != MainWindowMode.Windowed || _displayChangeBaseline is not null
            || _revertingDisplayChange) return;

        var position = DisplayServer.WindowGetPosition();
        if (position != _lastObservedWindowPosition)
        {
            _lastObservedWindowPosition = position;
            _windowPositionSavePending = true;
            _windowPositionSaveElapsed = 0;
            return;
        }

        if (!_windowPositionSavePending) return;
        _windowPositionSaveElapsed += delta;
        if (_windowPositionSaveElapsed < 0.35) return;
        SaveMainWindowPosition();
    }

    /// <summary>
    /// Also stores the current size, so a save here keeps size and position in step.
    /// </summary>
    private void SaveMainWindowPosition()
    {
        if (_windowPreference.Mode != MainWindowMode.Windowed) return;
        _windowPositionSavePending = false;
        _windowPositionSaveElapsed = 0;
        _lastObservedWindowPosition = DisplayServer.WindowGetPosition();
        _windowPreference = _windowPreference with
        {
            Size = GetWindow().Size,
            Position = DisplayServer.WindowGetPosition(),
        };
        MainWindowPreferences.Save(_windowPreference);
    }

    /// <summary>
    /// The layout update is queued in every mode, before the checks that stop saving. A resize
    /// counts as custom unless it matches the pending requested size and arrives within 2000 ms of
    /// the request. Example: requesting 1600x900 and receiving 1600x900 after 100 ms is not custom,
    /// while a manual drag to 1610x900 is.
    /// </summary>
    private void OnMainWindowSizeChanged()
    {
        var updateAdaptiveLayout = Callable.From(UpdateStartScreenLayout);
        updateAdaptiveLayout.CallDeferred();

        if (_windowPreference.Mode != MainWindowMode.Windowed) return;
        if (_revertingDisplayChange) return;
        var size = GetWindow().Size;
        bool custom = _recentlyAppliedWindowSize is not Vector2I requestedSize
            || requestedSize != size
            || Time.GetTicksMsec() - _windowSizeAppliedAt >= 2000;
        _windowPreference = new MainWindowPreference(
            size,
            custom,
            _windowPreference.UiScale,
            _windowPreference.Position,
            _windowPreference.Mode);
        if (_displayChangeBaseline is null)
            MainWindowPreferences.Save(_windowPreference);
        if (_gameSettingsPanel is not null)
            _gameSettingsPanel.SetWindowSize(size, custom);
    }

    /// <summary>
    /// Only InvalidOperationException is caught and shown as a game message; the view refreshes
    /// only when the command succeeds. The abandon handler below works the same way.
    /// </summary>
    private void OnSecurePrivateContractRequested(Guid companyId, Guid contractId)
    {
        try
        {
            ApplyGameCommand(new SecurePrivateContractCommand(companyId, contractId));
            Refresh();
        }
        catch (InvalidOperationException exception)
        {
            AddGameMessage("Could not secure private contract: " + exception.Message);
        }
    }

    private void OnAbandonPrivateContractRequested(Guid companyId, Guid contractId)
    {
        try
        {
            ApplyGameCommand(new AbandonPrivateContractCommand(companyId, contractId));
            Refresh();
        }
        catch (InvalidOperationException exception)
        {
            AddGameMessage("Could not abandon private contract: " + exception.Message);
        }
    }

    /// <summary>
    /// Returns without a human player. Adding checks membership first so a contract id is stored at
    /// most once.
    /// </summary>
    private void OnPublicContractWatchChanged(Guid contractId, bool watched)
    {
        var player = GetHumanPlayer();
        if (player is null) return;
        if (watched)
        {
            if (!player.WatchedPublicContractIds.Contains(contractId)) player.WatchedPublicContractIds.Add(contractId);
        }
        else
        {
            player.WatchedPublicContractIds.Remove(contractId);
        }

        _lastContractTrackerSignature = "";
        RefreshContractTracker();
        _publicContractsPanel!.RefreshView();
    }

    private void OpenHistoryOverview()
    {
        _historyOverviewPanel!.Open(_simulation.State);
    }

    private void OpenCompanyOverview()
    {
        _companyOverviewPanel!.Open(_simulation.State, GetHumanPlayer()?.Id);
        RefreshTutorialPresentation();
    }

    private void OpenCompanyOverview(Company company)
    {
        _companyOverviewPanel!.Open(_simulation.State, company, GetHumanPlayer()?.Id);
        RefreshTutorialPresentation();
    }

    /// <summary>
    /// Does nothing in spectator mode, without a human player, or when the human has founded or
    /// presides over a company. It also stops when the scenario's maximum number of human companies
    /// is reached. A selected city is passed as the preferred location.
    /// </summary>
    private void OpenFoundCompanyPanel()
    {
        if (_simulation.State.IsSpectatorMode) return;
        var human = GetHumanPlayer();
        if (human is null || human.HasFoundedCompany
            || _simulation.State.Companies.Any(company => company.PresidentId == human.Id)) return;

        int? maximum = _simulation.State.ScenarioMaximumHumanCompanies;
        if (maximum.HasValue && _simulation.State.Companies.Count(company => company.PresidentId == human.Id)
                >= maximum.Value)
            return;

        Guid? preferredCity = _selectedPersistentItem?.Kind == HexSelectionKind.City
            ? _selectedPersistentItem.EntityId
            : null;
        _foundCompanyPanel!.Open(_simulation.State, human?.Id, preferredCity);
        RefreshTutorialPresentation();
    }

    private ValteBex.World.World LoadStartupWorld()
    {
        return LoadWorldFromPath("res://Maps/small.json");
    }

    private ValteBex.World.World LoadWorldFromPath(string pathText)
    {
        string normalized = string.IsNullOrWhiteSpace(pathText) ? "Maps/small.json" : pathText.Trim();
        string resPath = normalized.StartsWith("res://", StringComparison.OrdinalIgnoreCase) ||
                          normalized.StartsWith("user://", StringComparison.OrdinalIgnoreCase)
            ? normalized
            : "res://" + normalized.Replace('\\', '/').TrimStart('/');
        string probePath = Path.IsPathRooted(normalized) ? normalized : resPath;

        if (!GameContent.FileExists(probePath))
            throw new FileNotFoundException("Map file not found: " + normalized);

        try
        {
            return GameContent.LoadWorld(probePath);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("Could not load map JSON: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// The editor fills a separate non-exclusive window that frees itself on close. The window is
    /// shown centered with a preferred size of 1180x760 and a smaller size of 720x480.
    /// </summary>
    private void OpenMapEditor()
    {
        var window = new Godot.Window
        {
            Title = "Map Editor",
            InitialPosition = Godot.Window.WindowInitialPosition.CenterMainWindowScreen,
            Size = new Vector2I(1180, 760),
            Transient = true,
            Exclusive = false,
        };

        var editor = new MapEditor();
        window.AddChild(editor);
        editor.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        window.CloseRequested += window.QueueFree;
        AddChild(window);
        ResponsiveWindow.PopupCentered(window, new Vector2I(1180, 760), new Vector2I(720, 480));
    }

    private void OpenScenarioDesigner()
    {
        // The scenario designer opens only in debug builds.
        if (!OS.IsDebugBuild()) return;
        var window = new Godot.Window
        {
            Title = GameLocalization.Text("MAIN_SCENARIO_DESIGNER"),
            InitialPosition = Godot.Window.WindowInitialPosition.CenterMainWindowScreen,
            Size = new Vector2I(1480, 900),
            Transient = true,
            Exclusive = false,
        };

        var designer = new ScenarioDesigner();
        window.AddChild(designer);
        designer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        window.CloseRequested += window.QueueFree;
        AddChild(window);
        ResponsiveWindow.PopupCentered(window, new Vector2I(1480, 900), new Vector2I(960, 640));
    }

    /// <summary>
    /// Clicks outside the map are ignored. Route mode handles the click before any selection state
    /// changes. In inspect mode, clicking the same hex again cycles through its items, and a new
    /// hex restarts the cycle and drops the persistent selection. Build modes act on the clicked
    /// hex.
    /// </summary>
    private void OnHexSelected(int q, int r)
    {
        var coordinate = new HexCoordinate(q, r);
        if (!_simulation.State.World.Hexes.TryGetValue(coordinate, out var hex))
            return;

        if (_mode == InteractionMode.MapRoute)
        {
            HandleMapRouteClick(coordinate);
            return;
        }

        _dismissedRailcamTarget = null;
        var city = _simulation.State.World.Cities.FirstOrDefault(c => c.Location == coordinate);

        if (_mode == InteractionMode.Inspect && _selectedCycleHex == coordinate)
        {
            AdvanceSelectionCycle(coordinate);
        }
        else if (_mode == InteractionMode.Inspect)
        {
            _selectedCycleHex = coordinate;
            _selectedCycleIndex = 0;
            _selectedPersistentItem = null;
        }

        _selectedHex = coordinate;
        if (_mode == InteractionMode.LayTrack)
            HandleTrackClick(coordinate);
        else if (_mode == InteractionMode.BuildStation)
            TryBuildStationAt(coordinate);
        else if (_mode == InteractionMode.BuildWarehouse)
            TryBuildWarehouseAt(coordinate);

        GD.Print($"Selected hex {q},{r} terrain {hex.Terrain} city {city?.Name ?? "-"}");
        RefreshSelectedHex();

        // The inspect drawer opens only when the hex holds something beyond terrain and no
        // floating railcam is shown.
        if (_mode == InteractionMode.Inspect && !(_railcamFloating && _railcamFloatingHost.Visible)
            && BuildSelectionItems(coordinate, hex, city).Any(item => item.Kind != HexSelectionKind.Hex))
        {
            _leftDrawerHost!.Open(InspectDrawerKey, true);
        }

        RefreshTutorialPresentation();
        // Opening the drawer or refreshing panels can show UI again, so hidden presentation
        // elements are hidden once more after each selection.
        ReapplyPresentationUiVisibility();
    }

    private void ReapplyPresentationUiVisibility()
    {
        if (!_presentationUiHidden) return;
        HidePresentationItem(_leftDrawerHost);
        HidePresentationItem(GetNodeOrNull<CanvasItem>("MarginContainer/RootContainer/StatusBar"));
        HidePresentationItem(GetNodeOrNull<CanvasItem>("MarginContainer/RootContainer/HBoxContainer/LeftPanel"));
        HidePresentationItem(GetNodeOrNull<CanvasItem>("RightColumn"));
        HidePresentationItem(_playerCashStatusBar);
    }

    /// <summary>
    /// Only in inspect mode: when the selected item is a train, the railcam follows that train;
    /// otherwise it moves to the clicked hex.
    /// </summary>
    private void OnHexDoubleClicked(int q, int r)
    {
        if (_mode != InteractionMode.Inspect) return;
        var coordinate = new HexCoordinate(q, r);
        if (_selectedPersistentItem?.Kind == HexSelectionKind.Train
            && _selectedPersistentItem.EntityId is Guid trainId)
        {
            TargetRailcamTrain(trainId, true);
            return;
        }

        TargetRailcamLocation(coordinate, true);
    }
}
