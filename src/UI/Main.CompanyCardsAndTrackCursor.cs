/*
 * Keeps the company cards in step with the simulation state, turns card button events into map
 * interaction modes, and manages the custom mouse cursors those modes use. RefreshCompanies reuses
 * one card per company id, fills it from _simulation.State, and splits cards into human-presided
 * and rival containers with a spacer between them. The selection and construction handlers reset
 * selection fields, set _mode and _trackConstructionMode, then call the Refresh methods.
 * UpdateTrackLayingPresentation pushes the current _mode to the cursor, the world view and the
 * cards, so it has to run after those fields change. _ExitTree unhooks the event subscriptions and
 * disposes textures and cursors that were created lazily.
 */
using System;
using System.Linq;
using System.Threading;
using Godot;
using ValteBex.Auctions;
using ValteBex.Economy;
using ValteBex.Map;

namespace ValteBex.UI;

public partial class Main
{
    public override void _ExitTree()
    {
        // Console.CancelKeyPress is a static event, so the flag makes sure the unhook runs once
        // and the static event stops holding a reference to this node.
        if (_consoleCancelHandlerRegistered)
        {
            Console.CancelKeyPress -= OnConsoleCancelKeyPress;
            _consoleCancelHandlerRegistered = false;
        }

        // The icon is cleared before the texture is disposed, so the button no longer points at a
        // released texture. IsInstanceValid skips a button that has already been freed.
        if (_startPortraitButton is not null && GodotObject.IsInstanceValid(_startPortraitButton))
            _startPortraitButton.Icon = null;
        _startCompactPortraitTexture?.Dispose();
        _startCompactPortraitTexture = null;
        foreach (var texture in _campaignRivalPortraitTextures.Values)
            texture.Dispose();
        _campaignRivalPortraitTextures.Clear();

        GetTree().NodeAdded -= AttachControllerInputToWindow;

        // The window may already be invalid during shutdown, so its signals are only disconnected
        // while it is still valid.
        var window = GetWindow();
        if (GodotObject.IsInstanceValid(window))
        {
            window.CloseRequested -= OnCloseRequested;
            window.SizeChanged -= OnMainWindowSizeChanged;
        }

        _steamPlatform.Dispose();
        Diagnostics.PerformanceDiagnostics.HitchDetected -= OnPerformanceHitchDetected;
        _performanceHitchLogWriter?.Dispose();
        _performanceHitchLogWriter = null;
        // The cursor images are released last, after the default arrow is restored inside
        // ReleaseCustomCursors.
        ReleaseCustomCursors();
    }

    /// <summary>
    /// Needs two Ctrl+C presses to end the process. The first press atomically moves
    /// _consoleQuitState from 0 to 1 and cancels termination. Any later press sees 1 and lets the
    /// default termination go ahead. The atomic compare-exchange matters because .NET raises this
    /// event on a thread other than the game loop.
    /// </summary>
    private void OnConsoleCancelKeyPress(object? sender, ConsoleCancelEventArgs eventArgs)
    {
        if (Interlocked.CompareExchange(ref _consoleQuitState, 1, 0) == 0)
        {
            eventArgs.Cancel = true;
            return;
        }

        eventArgs.Cancel = false;
    }

    private void OnCompanySelected(string companyIdText)
    {
        // Guid.Parse throws on malformed text rather than returning a default id.
        var companyId = Guid.Parse(companyIdText);
        // The persistent-item, hex and cycle selections are cleared so that the refreshed panels
        // reflect only the chosen company.
        _selectedPersistentItem = null;
        _selectedHex = null;
        _selectedCycleHex = null;
        _selectedCycleIndex = 0;

        SelectCompany(companyId);
        // An unknown id only skips the log line, and the refreshes still run.
        var company = _simulation.State.Companies.FirstOrDefault(c => c.Id == companyId);

        if (company is not null)
            GD.Print($"Selected company: {company.Name}");

        RefreshCompanies();
        RefreshSelectedHex();
        RefreshSelectedCompanyServices();
        RefreshTutorialPresentation();
    }

    private void RefreshCompanies()
    {
        var humanPlayer = GetHumanPlayer();
        var currentCompanyIds = _simulation.State.Companies.Select(company => company.Id).ToHashSet();

        // The keys are copied with ToList before removal, because removing from the dictionary
        // while it is being enumerated would throw.
        foreach (var companyId in _companyCardById.Keys.Where(companyId => !currentCompanyIds.Contains(companyId)).ToList())
        {
            var obsoleteCard = _companyCardById[companyId];
            _companyCardById.Remove(companyId);
            obsoleteCard.QueueFree();
        }

        // Descending on a bool puts true first, so human-presided companies lead and each group is
        // sorted by name, ignoring case. For example, a human-run "Zeta" with rivals "beta" and
        // "Alpha" gives Zeta, Alpha, beta.
        var orderedCompanies = _simulation.State.Companies
            .OrderByDescending(company => humanPlayer is not null && company.PresidentId == humanPlayer.Id)
            .ThenBy(company => company.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var playerCompanyCount = orderedCompanies.Count(company => humanPlayer is not null && company.PresidentId == humanPlayer.Id);
        // The header shows only the rival count. With no human player, every company counts as a
        // rival.
        var rivalCompanyCount = orderedCompanies.Count - playerCompanyCount;
        if (_companiesHeaderCount is not null && GodotObject.IsInstanceValid(_companiesHeaderCount))
            _companiesHeaderCount.Text = rivalCompanyCount.ToString();

        for (var i = 0; i < orderedCompanies.Count; i++)
        {
            var company = orderedCompanies[i];
            // A card is created only the first time an id appears, so its event handlers are
            // subscribed exactly once and later refreshes just update it.
            if (!_companyCardById.TryGetValue(company.Id, out var card))
            {
                card = _companyCardScene.Instantiate<CompanyCard>();
                card.Selected += OnCompanySelected;
                card.TradeSharesRequested += OnCompanyTradeSharesRequested;
                card.LayTrackRequested += OnCompanyLayTrackRequested;
                card.FacilityConstructionRequested += OnCompanyFacilityConstructionRequested;
                card.TrainsRequested += OnCompanyTrainsRequested;
                card.InfoRequested += OnCompanyInfoRequested;
                card.TakeoverWarningAcknowledged += OnCompanyTakeoverWarningAcknowledged;
                _companyCards.AddChild(card);
                _companyCardById[company.Id] = card;
            }

            // Single throws if the headquarters city id matches no city or more than one.
            var hqName = company.HeadquartersCityId is null
                ? null
                : _simulation.State.World.Cities.Single(c => c.Id == company.HeadquartersCityId.Value).Name;
            var humanIsPresident = humanPlayer is not null && company.PresidentId == humanPlayer.Id;
            var presidentName = company.PresidentId is { } presidentId
                ? _simulation.State.Players.FirstOrDefault(player => player.Id == presidentId)?.Name
                : null;
            // This is false when the company has no president or the president's player record is
            // missing.
            var presidentIsAi = _simulation.State.Players.FirstOrDefault(player => player.Id == company.PresidentId)?.IsAi == true;
            // The holding falls back to 0 when there is no human player or no equity position for
            // this company.
            var humanShareholding = humanPlayer is null
                ? 0
                : _simulation.State.EquityPositions.FirstOrDefault(position => position.OwnerId == humanPlayer.Id && position.CompanyId == company.Id)?.Units ?? 0;
            // Buying needs a solvent company, enough cash for one unit and at least one unit in
            // treasury or on the public market. For example, with UnitPrice 50 and Cash 40 the
            // result is false however many units are available.
            var canBuyPlayerShares = !company.IsInReceivership
                && humanPlayer is not null
                && humanPlayer.Cash >= company.UnitPrice
                && (company.TreasuryUnits > 0 || _simulation.State.GetPublicMarketUnits(company) > 0);
            var canSellPlayerShares = !company.IsInReceivership && humanShareholding > 0;
            var canLayTrack = !company.IsInReceivership && humanPlayer is not null &&
                company.PresidentId == humanPlayer.Id;
            var activeAuction = _simulation.State.AuctionHouse.CurrentSession;
            // Only lots still Upcoming or Live count as an active receivership auction. With no
            // current session the result is false.
            var hasActiveReceivershipAuction = activeAuction?.Lots.Any(lot =>
                lot.Kind == AuctionLotKind.Receivership
                && lot.ReceivershipCompanyId == company.Id
                && lot.Status is AuctionLotStatus.Upcoming or AuctionLotStatus.Live) == true;
            var isSelected = _selectedCompanyId == company.Id;
            TakeoverWarningIcon.TryGetWarning(_simulation.State, company, out var takeoverWarningMessage);
            // The trade button is enabled if either buying or selling is possible. The active-mode
            // highlight is shown only outside Inspect mode and only on the selected company. The
            // facility id is the station or warehouse mode id, or 0 in any other mode.
            card.SetCompany(
                company,
                hqName,
                canBuyPlayerShares || canSellPlayerShares,
                canLayTrack,
                _simulation.State.CalculateCompanyAdministrationCost(company),
                _simulation.State.CountActiveServices(company.Id),
                _mode != InteractionMode.Inspect && _selectedCompanyId == company.Id,
                _trackConstructionMode,
                _mode == InteractionMode.BuildStation ? StationConstructionModeId : _mode == InteractionMode.BuildWarehouse ? WarehouseConstructionModeId : 0,
                _simulation.State.GetStationBuildCost(company),
                "HQ",
                presidentName,
                isSelected,
                presidentIsAi,
                presidentIsAi,
                takeoverWarningMessage,
                humanShareholding,
                hasActiveReceivershipAuction,
                Economy.CompanyReceivershipService.IsInFinancialDistress(_simulation.State, company));
        }

        // The divider is used only when both groups are non-empty. For example, 2 player companies
        // out of 5 gives true, while 0 or 5 out of 5 gives false.
        var useCompanyGroupDivider = playerCompanyCount > 0 && playerCompanyCount < orderedCompanies.Count;
        _companyCardsGroupSpacer.Visible = useCompanyGroupDivider;
        foreach (var company in orderedCompanies)
        {
            var card = _companyCardById[company.Id];
            // Human-presided cards live directly in _companyCards and rival cards in
            // _rivalCompanyCards. A card moves whenever its president changes.
            var targetParent = humanPlayer is not null && company.PresidentId == humanPlayer.Id
                ? _companyCards
                : _rivalCompanyCards;
            if (card.GetParent() != targetParent)
                card.Reparent(targetParent);
        }

        // Rival cards are placed from index 1 onward, so index 0 of _rivalCompanyCards is left to
        // whatever child already sits there.
        var rivalCompanies = orderedCompanies.Skip(playerCompanyCount).ToList();
        for (var i = 0; i < rivalCompanies.Count; i++)
            _rivalCompanyCards.MoveChild(_companyCardById[rivalCompanies[i].Id], i + 1);

        // This builds the wanted child order of _companyCards: player cards, then the spacer if it
        // is used, then the rivals panel, with the spacer parked at the end otherwise. With 0
        // player cards the order is [rivals panel, spacer]. With 2 player cards and no rivals it
        // is [p1, p2, rivals panel, spacer].
        var containerOrder = orderedCompanies
            .Take(playerCompanyCount)
            .Select(company => (Control)_companyCardById[company.Id])
            .ToList();
        if (useCompanyGroupDivider)
            containerOrder.Insert(playerCompanyCount, _companyCardsGroupSpacer);
        else
            containerOrder.Add(_companyCardsGroupSpacer);
        containerOrder.Insert(playerCompanyCount + (useCompanyGroupDivider ? 1 : 0), _rivalCompaniesPanel);
        for (var i = 0; i < containerOrder.Count; i++)
        {
            // A child is moved only when its index differs, which avoids needless reordering on
            // every refresh.
            if (containerOrder[i].GetIndex() != i)
                _companyCards.MoveChild(containerOrder[i], i);
        }
    }

    private void ClearCompanyCards()
    {
        // QueueFree defers deletion to the end of the frame, while the dictionary is emptied at
        // once so the next refresh creates fresh cards.
        foreach (var card in _companyCardById.Values)
            card.QueueFree();

        _companyCardById.Clear();
        if (_companiesHeaderCount is not null && GodotObject.IsInstanceValid(_companiesHeaderCount))
            _companiesHeaderCount.Text = "0";
    }

    /// <summary>
    /// A non-blank local multiplayer name is matched first, ignoring case. If it is blank or
    /// unmatched, the first player flagged IsHuman is used, and null is returned when there is
    /// neither.
    /// </summary>
    private Player? GetHumanPlayer()
    {
        if (!string.IsNullOrWhiteSpace(_localMultiplayerPlayerName))
        {
            var localPlayer = _simulation.State.Players.FirstOrDefault(player =>
                string.Equals(player.Name, _localMultiplayerPlayerName, StringComparison.OrdinalIgnoreCase));
            if (localPlayer is not null)
                return localPlayer;
        }

        return _simulation.State.Players.FirstOrDefault(player => player.IsHuman);
    }

    /// <summary>
    /// This is false when there is no human player, since a null id never equals player.Id.
    /// </summary>
    private bool IsLocalPlayer(Player player)
        => GetHumanPlayer()?.Id == player.Id;

    private bool HumanPlayerIsPresident(Company company)
        => GetHumanPlayer() is { } humanPlayer && company.PresidentId == humanPlayer.Id;

    private bool HumanPlayerIsPresident(Guid companyId)
    {
        var company = _simulation.State.Companies.FirstOrDefault(c => c.Id == companyId);
        // An unknown company id gives false.
        return company is not null && HumanPlayerIsPresident(company);
    }

    private void OnCompanyLayTrackRequested(string companyIdText, int constructionMode)
    {
        var companyId = Guid.Parse(companyIdText);
        // Requests for companies the human does not preside over are ignored silently.
        if (!HumanPlayerIsPresident(companyId))
            return;
        // Any route being drawn is cancelled before the mode switches.
        CancelMapRouteForModeChange();
        SelectCompany(companyId);
        // The int from the card is cast straight to the enum. Values outside the listed cases fall
        // to the "Lay track" label below.
        _trackConstructionMode = (Map.TrackConstructionMode)constructionMode;
        // Track Works starts with no build start and no selected edges, and it returns before the
        // lay-track setup.
        if (_trackConstructionMode == Map.TrackConstructionMode.TrackWorks)
        {
            _mode = InteractionMode.TrackWorks;
            _trackBuildStart = null;
            _trackWorksEdgeIds.Clear();
            UpdateTrackLayingPresentation();
            AddGameMessage("Track Works: click company track to select it; Shift-click toggles segments; use Actions for upgrade or removal.");
            ShowTrackWorksTipIfNeeded();
            RefreshSelectedHex();
            RefreshTutorialPresentation();
            return;
        }

        _mode = InteractionMode.LayTrack;
        UpdateTrackLayingPresentation();
        // A company without a track network starts its first segment at its headquarters hex,
        // which also becomes the selected hex. With an existing network the start is left open.
        _trackBuildStart = CompanyHasTrackNetwork(companyId)
            ? null
            : GetCompanyHeadquartersLocation(companyId);
        if (_trackBuildStart is { } start)
            _selectedHex = start;
        GD.Print($"Lay track mode for company {companyId}");

        var company = _simulation.State.Companies.FirstOrDefault(c => c.Id == companyId);
        var modeLabel = _trackConstructionMode switch
        {
            Map.TrackConstructionMode.BuildTunnel => "Tunnel construction",
            Map.TrackConstructionMode.BuildBridge => "Major bridge construction",
            Map.TrackConstructionMode.LayDoubleTrack => "Double-track construction",
            Map.TrackConstructionMode.BuildDoubleTunnel => "Double-track tunnel construction",
            Map.TrackConstructionMode.BuildDoubleBridge => "Double-track bridge construction",
            _ => "Lay track",
        };
        AddGameMessage($"{modeLabel} mode: {company?.Name ?? "selected company"}.");
        RefreshSelectedHex();
        RefreshTutorialPresentation();
    }

    private void OnCompanyFacilityConstructionRequested(string companyIdText, int facilityType)
    {
        var companyId = Guid.Parse(companyIdText);
        if (!HumanPlayerIsPresident(companyId))
            return;
        CancelMapRouteForModeChange();
        SelectCompany(companyId);
        // Any facilityType other than the station id selects warehouse construction.
        _mode = facilityType == StationConstructionModeId ? InteractionMode.BuildStation : InteractionMode.BuildWarehouse;
        _trackBuildStart = null;
        _trackWorksEdgeIds.Clear();
        UpdateTrackLayingPresentation();
        // First cannot miss here, because HumanPlayerIsPresident has already found this company.
        var company = _simulation.State.Companies.First(candidate => candidate.Id == companyId);
        AddGameMessage(_mode == InteractionMode.BuildStation
            ? $"Station construction: select a connected city or industry. Cost {_simulation.State.GetStationBuildCost(company):C0}."
            : $"Warehouse construction: select completed company track. Cost {1000m:C0}.");
        RefreshSelectedHex();
        RefreshTutorialPresentation();
    }

    private void ShowTrackWorksTipIfNeeded()
    {
        // The tip appears only while the saved preference is enabled.
        if (!MainWindowPreferences.LoadTrackWorksTipEnabled()) return;
        var dialog = new Window
        {
            Title = "Using Track Works", Size = new Vector2I(480, 270), MinSize = new Vector2I(430, 250), Transient = true, Exclusive = true, Unresizable = true, TransparentBg = true
        };
        var panel = new PanelContainer();
        panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color(.055f, .065f, .075f, .93f), new Color(.34f, .39f, .42f, .95f), 6, 1));
        dialog.AddChild(panel);
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 18); margin.AddThemeConstantOverride("margin_top", 14); margin.AddThemeConstantOverride("margin_right", 18); margin.AddThemeConstantOverride("margin_bottom", 14);
        panel.AddChild(margin);
        var layout = new VBoxContainer();
        layout.AddThemeConstantOverride("separation", DisplayConfirmationSeconds);
        margin.AddChild(layout);
        var title = new Label { Text = "Select the railway first" };
        GameTheme.ApplyLabel(title, false, 16); title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        layout.AddChild(title);
        var body = new Label { Text = Localization.GameLocalization.Text("HUD_TRACK_WORKS_TIP_BODY"), AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        GameTheme.ApplyLabel(body, true, 13);
        layout.AddChild(body);
        var buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        buttons.AddThemeConstantOverride("separation", 12);
        layout.AddChild(buttons);
        var dontShowAgain = new CheckBox { Text = "Don't show this tip again", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        dontShowAgain.AddThemeFontSizeOverride("font_size", 12);
        dontShowAgain.AddThemeColorOverride("font_color", GameTheme.MutedText);
        buttons.AddChild(dontShowAgain);
        var got = new Button { Text = "Got It", CustomMinimumSize = new Vector2(86, 32) }; GameTheme.ApplyAccentButton(got);
        buttons.AddChild(got);
        // Both the button and the window's close request go through Close. It saves the
        // preference, which a ticked checkbox turns off, and frees the dialog.
        got.Pressed += Close;
        dialog.CloseRequested += Close;
        AddChild(dialog);
        dialog.PopupCentered();

        void Close()
        {
            MainWindowPreferences.SaveTrackWorksTipEnabled(!dontShowAgain.ButtonPressed);
            dialog.QueueFree();
        }
    }

    private void UpdateTrackLayingPresentation()
    {
        // The cursor and action bars are updated before the world view flags, all from the same
        // _mode value.
        UpdateTrackLayingCursor();
        RefreshTrackWorksActionBar();
        _worldView3D.SetTrackLayingActive(_mode is InteractionMode.LayTrack or InteractionMode.TrackWorks);
        _worldView3D.SetTrackWorksActive(_mode == InteractionMode.TrackWorks);
        _worldView3D.SetWarehouseConstructionActive(_mode == InteractionMode.BuildWarehouse, _selectedCompanyId);
        _worldView3D.SetRouteDraftingActive(_mode == InteractionMode.MapRoute);
        _worldView3D.SetRouteStopDraggingEnabled(_mode == InteractionMode.MapRoute
            && _trainOverviewPanel?.IsMapRouteEditingExisting == true);
        // Previews are cleared when their mode is left, so stale routes do not stay on the map.
        if (_mode is not (InteractionMode.LayTrack or InteractionMode.TrackWorks))
            _worldView3D.ClearTrackRoutePreview();
        if (_mode != InteractionMode.MapRoute)
            _worldView3D.ClearRouteDraftPreview();
        RefreshMapRouteActionBar();
        // The guard covers calls made before the card container exists or after it has been freed.
        if (_companyCards is not null && GodotObject.IsInstanceValid(_companyCards))
            RefreshCompanies();
    }

    /// <summary>
    /// Station and warehouse modes get their own cursors. Lay Track and Track Works pick tunnel,
    /// major-bridge or plain track cursors by the mode's structure mode. Each cursor is built on
    /// first use and cached, and all of them use the hotspot (2, 1).
    /// </summary>
    private void UpdateTrackLayingCursor()
    {
        if (_mode == InteractionMode.BuildStation)
        {
            _stationConstructionCursor ??= CreateStationConstructionCursor();
            Input.SetCustomMouseCursor(_stationConstructionCursor, Input.CursorShape.Arrow, new Vector2(2, 1));
            return;
        }

        if (_mode == InteractionMode.BuildWarehouse)
        {
            _warehouseConstructionCursor ??= CreateWarehouseConstructionCursor();
            Input.SetCustomMouseCursor(_warehouseConstructionCursor, Input.CursorShape.Arrow, new Vector2(2, 1));
            return;
        }

        // Every other mode restores the default arrow.
        if (_mode is not (InteractionMode.LayTrack or InteractionMode.TrackWorks))
        {
            ClearTrackLayingCursor();
            return;
        }

        var structureMode = _trackConstructionMode.StructureMode();
        var cursor = structureMode switch
        {
            Map.TrackConstructionMode.BuildTunnel => _tunnelConstructionCursor ??= CreateTunnelConstructionCursor(),
            Map.TrackConstructionMode.BuildBridge => _majorBridgeConstructionCursor ??= CreateMajorBridgeConstructionCursor(),
            _ => _trackLayingCursor ??= CreateTrackLayingCursor(),
        };
        Input.SetCustomMouseCursor(cursor, Input.CursorShape.Arrow, new Vector2(2, 1));
    }

    private static void ClearTrackLayingCursor()
    {
        // Passing null resets the Arrow shape to the system default.
        Input.SetCustomMouseCursor(null, Input.CursorShape.Arrow);
    }

    /// <summary>
    /// The default cursor is restored before the cached images are disposed. Each field is set back
    /// to null, so a later UpdateTrackLayingCursor creates a new image instead of reusing a
    /// disposed one.
    /// </summary>
    private void ReleaseCustomCursors()
    {
        ClearTrackLayingCursor();
        _trackLayingCursor?.Dispose();
        _trackLayingCursor = null;
        _tunnelConstructionCursor?.Dispose();
        _tunnelConstructionCursor = null;
        _majorBridgeConstructionCursor?.Dispose();
        _majorBridgeConstructionCursor = null;
        _warehouseConstructionCursor?.Dispose();
        _warehouseConstructionCursor = null;
        _stationConstructionCursor?.Dispose();
        _stationConstructionCursor = null;
    }
}
