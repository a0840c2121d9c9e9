/*
 * Runs a scripted trailer capture: StartTrailerCaptureFromCommandLine fixes the window, enters
 * Vista mode and asks TrailerModeBuilder for a shot setup built from the live simulation state. It
 * then sets overlays, music, speed and the shot's panels through ConfigureTrailerShotUi. The setup
 * is kept in _trailerShotSetup, and TriggerTrailerAction later reads it and applies the shot's
 * gameplay step, such as building track, buying a train or bidding at auction. Start resets
 * _trailerActionTriggered, so each capture fires its action at most once, and a trigger before any
 * setup exists does nothing. ResizeTrailerWindow centres panels, and ShowTrailerRivalsGallery
 * builds a localised portrait overlay that fades in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Ai;
using ValteBex.Auctions;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Map;
using ValteBex.Rendering;
using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.UI;

public partial class Main
{
    /// <summary>
    /// Does nothing when no capture options were parsed or a quit is already scheduled. Any
    /// exception during setup is pushed as an error and quits the game, so a shot that cannot be
    /// prepared ends the run instead of capturing a half-configured scene.
    /// </summary>
    private void StartTrailerCaptureFromCommandLine()
    {
        if (_trailerCaptureOptions is null || _quitScheduled)
            return;

        try
        {
            // Presentation shots are authored for one stable Full HD composition.
            GetWindow().ContentScaleFactor = 1f;
            GetWindow().Size = new Vector2I(1920, 1080);
            // Trailer shots are presentations of a built-up railway map. Always put the
            // capture into Vista mode.
            StartVistaMode();
            ClearScenarioBriefingOverlay(null, false);
            // The returned setup carries the shot kind, company, action ids and simulation speed
            // that every later step in this method and in TriggerTrailerAction relies on.
            TrailerWorldShotSetup setup = TrailerModeBuilder.Prepare(_simulation.State, _trailerCaptureOptions.Shot);
            if (setup.Kind is TrailerWorldShotKind.StockMarket or TrailerWorldShotKind.StockActivity)
            {
                // Stock market shots open after a simulated morning of trading.
                for (int i = 0; i < 36; i++)
                    _simulation.Update(5.0);
                // Repeated after the updates, so the stock shots begin without a briefing overlay
                // whatever the updates produced.
                ClearScenarioBriefingOverlay(null, false);
            }
            // Stored so TriggerTrailerAction acts on the same setup that configured the view.
            _trailerShotSetup = setup;
            _worldView3D.SetTrailerShot(setup);
            // Clean mode applies only when it was requested and the kind is not a UI shot. For a
            // UI shot cleanWorld stays false, so overlays and UI stay visible even with CleanWorld
            // set.
            bool cleanWorld = _trailerCaptureOptions.CleanWorld
                && !TrailerModeBuilder.IsUiShot(setup.Kind);
            _worldView3D.SetPresentationOverlaysVisible(!cleanWorld);
            // The revenue shot keeps its money markers even in a clean world, because those markers
            // are what the shot shows.
            _worldView3D.SetPresentationMoneyMarkersVisible(!cleanWorld
                || setup.Kind == TrailerWorldShotKind.Revenue);
            SetPresentationUiHidden(cleanWorld);
            // The surroundings are applied for this capture only, without saving the preference.
            ApplyMapSurroundingsMode(MapSurroundingsMode.ExtendedLandscape, savePreference: false);
            StartTrailerMusic(_trailerCaptureOptions.PlayMusic);
            SetTimeScale(setup.SimulationSpeed);
            // The general refresh runs before the shot UI is configured, so the panels opened
            // there are set up after it.
            Refresh();
            ConfigureTrailerShotUi(setup);
            // The blind is expanded without animation, so it is already open on the first captured
            // frame, with the advisor button shown beside it.
            if (_trailerCaptureOptions.OpenNavigationBlind)
            {
                _advisorButton.Show();
                _topNavigationBlind.Expand(animated: false);
            }
            // These labels and the toast are hidden so they do not appear in the captured frames.
            _fpsLabel.Hide();
            _musicTrackLabel.Hide();
            _gameplayToast.Hide();

            // The timer and flags are reset here, so a new capture can save its screenshot and
            // fire its action once, counting from zero.
            _trailerCaptureElapsed = 0.0;
            _trailerCaptureStarted = true;
            // The performance probe is attached only when a user argument begins with
            // "--vista-profile=".
            if (OS.GetCmdlineUserArgs().Any(arg => arg.StartsWith("--vista-profile=")))
                AddChild(new Tests.VistaPerformanceProbe());
            _trailerScreenshotSaved = false;
            _trailerActionTriggered = false;
            // Reports the clean flag as computed, not as requested. The duration is printed with
            // up to three decimals, so 12.5 becomes "duration=12.5s".
            GD.Print($"TRAILER_CAPTURE_READY shot={_trailerCaptureOptions.Shot.ToString().ToLowerInvariant()} " +
                     $"duration={_trailerCaptureOptions.DurationSeconds:0.###}s " +
                     $"clean={cleanWorld}");
        }
        catch (Exception exception)
        {
            GD.PushError($"Trailer capture could not start: {exception}");
            QuitGame();
        }
    }

    /// <summary>
    /// Acts only for UI shots whose company id matches an existing company. It selects that company
    /// and then opens the panel for the shot kind. Kinds with no case here keep just the company
    /// selection, and the matching gameplay step runs later in TriggerTrailerAction.
    /// </summary>
    private void ConfigureTrailerShotUi(TrailerWorldShotSetup shot)
    {
        if (!shot.CompanyId.HasValue || !TrailerModeBuilder.IsUiShot(shot.Kind))
            return;
        Guid companyId = shot.CompanyId.Value;
        Company? company = _simulation.State.Companies.FirstOrDefault(candidate => candidate.Id == companyId);
        if (company is null)
            return;
        SelectCompany(companyId);
        switch (shot.Kind)
        {
            case TrailerWorldShotKind.IndustryArrival:
                if (shot.ActionId.HasValue)
                {
                    Guid factoryId = shot.ActionId.Value;
                    Factory? factory = _simulation.State.World.Factories.FirstOrDefault(f => f.Id == factoryId);
                    // The factory must exist and its hex must be in the world map. The hex
                    // selection is then pointed at the factory with cycle index 0, and the factory
                    // entry is picked from the hex's items before the inspect drawer opens. The
                    // city lookup may be null when no city shares the hex.
                    if (factory is not null && _simulation.State.World.Hexes.TryGetValue(factory.Location, out var factoryHex))
                    {
                        _selectedHex = factory.Location;
                        _selectedCycleHex = factory.Location;
                        _selectedCycleIndex = 0;
                        City? city = _simulation.State.World.Cities.FirstOrDefault(candidate => candidate.Location == factory.Location);
                        List<HexSelectionItem> items = BuildSelectionItems(factory.Location, factoryHex, city);
                        _selectedPersistentItem = items.FirstOrDefault(item => item.Kind == HexSelectionKind.Factory && item.EntityId == factory.Id);
                        RefreshSelectedHex();
                        _leftDrawerHost.Open(InspectDrawerKey);
                    }
                }
                break;
            case TrailerWorldShotKind.Rivals:
                ShowTrailerRivalsGallery();
                break;
            // Only the route preview is shown here; the track is built later by
            // TriggerTrailerAction. The affordability flag compares treasury with cost: a treasury
            // of 500 against a cost of 650 gives false.
            case TrailerWorldShotKind.Construction:
                if (shot.ActionStart is HexCoordinate trackStart &&
                    shot.ActionEnd is HexCoordinate trackEnd)
                {
                    _mode = InteractionMode.LayTrack;
                    _trackConstructionMode = TrackConstructionMode.LayTrack;
                    _trackBuildStart = trackStart;
                    _selectedHex = trackStart;
                    GameState.TrackRoutePreview preview = _simulation.State.FindTrackRoute(
                        companyId, trackStart, trackEnd,
                        useShortestRoute: true, TrackConstructionMode.LayTrack);
                    _worldView3D.SetTrackRoutePreview(
                        preview.Edges, preview.TotalCost, preview.IsValid,
                        company.Treasury >= preview.TotalCost);
                    UpdateTrackLayingPresentation();
                    RefreshSelectedHex();
                }
                break;
            // Opens the train overview only; the purchase itself happens when the action triggers.
            case TrailerWorldShotKind.TrainPurchase:
                OpenTrainOverview(companyId);
                ResizeTrailerWindow(_trainOverviewPanel, new Vector2I(1180, 850));
                break;
            // Requires both a train and a route id. Without either, the panel is not opened.
            case TrailerWorldShotKind.ServiceSetup:
                if (shot.PrimaryTrainId is Guid trainId &&
                    shot.RouteId is Guid routeId)
                {
                    _trainOverviewPanel.OpenServiceAssignment(
                        _simulation.State, company, trainId, routeId, emphasiseRoute: true);
                    ResizeTrailerWindow(_trainOverviewPanel, new Vector2I(1180, 850));
                }
                break;
            case TrailerWorldShotKind.Request:
                // The mail panel is rebound to the shot's player before the mail drawer opens, so
                // it lists that player's requests.
                _factoryMailPanel.Rebind(_simulation.State, shot.PlayerId);
                _leftDrawerHost.Open(MailDrawerKey);
                break;
            case TrailerWorldShotKind.FactoryFunding:
                // Shows the most recent pending notice for the shot's factory, as if opened from
                // mail. If no such notice is pending, nothing is shown.
                if (shot.ActionId is Guid factoryInvestmentId)
                {
                    FactoryInvestmentNotice? notice = _simulation.State.FactoryInvestments.PendingNotices
                        .LastOrDefault(candidate => candidate.FactoryId == factoryInvestmentId);
                    if (notice is not null)
                        _factoryInvestmentNoticePanel.ShowNotice(
                            notice, openedFromMail: true);
                }
                break;
            case TrailerWorldShotKind.Auction:
                // The auction shot turns auction result notifications off.
                _railwayExchangePanel.SetResultNotificationsEnabled(false);
                _railwayExchangePanel.Open(_simulation.State, shot.PlayerId, emphasiseCredits: false);
                ResizeTrailerWindow(_railwayExchangePanel, new Vector2I(1320, 850));
                break;
            case TrailerWorldShotKind.AuctionResult:
                // The auction result shot turns them on, so the buy-now result appears during the
                // shot.
                _auctionResultNotificationsEnabled = true;
                _railwayExchangePanel.SetResultNotificationsEnabled(true);
                _railwayExchangePanel.Open(_simulation.State, shot.PlayerId, emphasiseCredits: false);
                ResizeTrailerWindow(_railwayExchangePanel, new Vector2I(1320, 850));
                break;
            case TrailerWorldShotKind.Navigation:
                // Collapsed without animation here, so the animated Expand in TriggerTrailerAction
                // is what the shot shows.
                _topNavigationBlind.Collapse(false);
                break;
            case TrailerWorldShotKind.StockMarket:
            case TrailerWorldShotKind.StockActivity:
                OpenStockMarket();
                ResizeTrailerWindow(_stockMarketPanel, new Vector2I(1460, 860));
                // Both stock kinds open the same panel; only the activity shot starts on the
                // trading history.
                if (shot.Kind == TrailerWorldShotKind.StockActivity)
                    _stockMarketPanel.ShowTradingHistory();
                else
                    _stockMarketPanel.ShowRailwayOverview();
                break;
            case TrailerWorldShotKind.Shares:
                // Reuses the regular trade-shares handler for the company, then sizes its panel.
                OnCompanyTradeSharesRequested(companyId);
                ResizeTrailerWindow(_shareTradingPanel, new Vector2I(760, 590));
                break;
            case TrailerWorldShotKind.Contract:
                _publicContractsPanel.Open(_simulation.State, shot.PlayerId, showPrivate: true);
                ResizeTrailerWindow(_publicContractsPanel, new Vector2I(1120, 760));
                break;
            case TrailerWorldShotKind.Merger:
                // The merger panel is bound to the human player, not to the shot's player id.
                _mergerVotePanel.UpdateView(_simulation.State, GetHumanPlayer());
                ResizeTrailerWindow(_mergerVotePanel, new Vector2I(900, 520));
                break;
        }
    }

    /// <summary>
    /// Centres the window inside the main window, clamping at zero when the panel is larger. In a
    /// 1920x1080 window, a 1460x860 panel lands at (230, 110), while a 2000-wide panel gets X 0.
    /// </summary>
    private void ResizeTrailerWindow(Window window, Vector2I size)
    {
        window.Size = size;
        Vector2I parent = GetWindow().Size;
        window.Position = new Vector2I(
            Math.Max(0, (parent.X - size.X) / 2),
            Math.Max(0, (parent.Y - size.Y) / 2));
    }

    /// <summary>
    /// Builds a centred overlay of five portrait cards: two playable profiles and three rivals. Any
    /// earlier gallery node is queued for freeing before the new one is added. Every element
    /// ignores the mouse, so the overlay does not take input from the scene beneath.
    /// </summary>
    private void ShowTrailerRivalsGallery()
    {
        // The three named rivals use transparent cut-out portraits.
        var rivalPortraitsNeutral = new Dictionary<string, string>
        {
            ["ada-signal"] = "res://Images/Trailer/Rivals/ada-signal-cutout.png",
            ["brunel-black"] = "res://Images/Trailer/Rivals/brunel-black-cutout.png",
            ["martha-switch"] = "res://Images/Trailer/Rivals/martha-switch-cutout.png",
        };

        // Loads the image straight from the file at the globalised path and wraps it in a new
        // ImageTexture, instead of going through GD.Load.
        Texture2D LoadTrailerPortraitCutout(string texturePath)
        {
            return ImageTexture.CreateFromImage(
                Image.LoadFromFile(ProjectSettings.GlobalizePath(texturePath)));
        }

        // Texts pick Chinese first, then Japanese, then German, and fall back to English. German
        // matches any code starting with "de", ignoring case, so "de_AT" counts as well.
        bool japanese = GameLocalization.CurrentLanguageCode == "ja";
        bool chinese = GameLocalization.CurrentLanguageCode == "zh_CN";
        bool german = GameLocalization.CurrentLanguageCode.StartsWith(
            "de", StringComparison.OrdinalIgnoreCase);

        Control? existing = GetNodeOrNull<Control>("TrailerRivalsGallery");
        existing?.QueueFree();
        PanelContainer root = new()
        {
            Name = "TrailerRivalsGallery",
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        // All anchors sit at the centre, so the offsets give a fixed 1580 by 750 box. Top -325 and
        // bottom 425 place it 50 pixels below the screen centre.
        root.AnchorLeft = 0.5f;
        root.AnchorTop = 0.5f;
        root.AnchorRight = 0.5f;
        root.AnchorBottom = 0.5f;
        root.OffsetLeft = -790f;
        root.OffsetTop = -325f;
        root.OffsetRight = 790f;
        root.OffsetBottom = 425f;
        root.AddThemeStyleboxOverride("panel", GameTheme.Panel(
            new Color(0.035f, 0.055f, 0.065f, 0.970f), GameTheme.Brass, 12, 2));
        AddChild(root);

        MarginContainer margins = new();
        margins.AddThemeConstantOverride("margin_left", 28);
        margins.AddThemeConstantOverride("margin_top", 18);
        margins.AddThemeConstantOverride("margin_right", 28);
        margins.AddThemeConstantOverride("margin_bottom", 22);
        root.AddChild(margins);

        VBoxContainer column = new();
        column.AddThemeConstantOverride("separation", 12);
        margins.AddChild(column);

        Label heading = new()
        {
            Text = chinese
                ? "选择你的经营者，挑战个性鲜明的对手"
                : (japanese
                    ? "経営者を選び、個性豊かなライバルに挑もう"
                    : (german
                        ? "WÄHLE DEINEN DIREKTOR. TRIFF AUF EINZIGARTIGE RIVALEN."
                        : "CHOOSE YOUR DIRECTOR. FACE DISTINCT RIVALS.")),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        GameTheme.ApplyDisplayFont(heading, 27, bold: true);
        heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        column.AddChild(heading);

        HBoxContainer cards = new()
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        cards.AddThemeConstantOverride("separation", 14);
        column.AddChild(cards);

        Control AddPortraitCard(
            string portraitId,
            string name,
            string role,
            Color accent)
        {
            // Rival ids found in the dictionary load their cut-out files; any other id, such as
            // the two playable profiles, comes from PlayerPortraitCatalog.
            Texture2D? portrait = rivalPortraitsNeutral.TryGetValue(
                portraitId, out string? rivalPortraitNeutralPath)
                ? LoadTrailerPortraitCutout(rivalPortraitNeutralPath)
                : PlayerPortraitCatalog.Get(portraitId).LoadTexture();
            // Cards start fully transparent and stay hidden until the tween below raises their
            // alpha.
            PanelContainer card = new()
            {
                CustomMinimumSize = new Vector2(276f, 590f),
                SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                Modulate = new Color(1f, 1f, 1f, 0f)
            };
            card.MouseFilter = Control.MouseFilterEnum.Ignore;
            card.AddThemeStyleboxOverride("panel", GameTheme.Panel(
                new Color("#111A1E"), accent, 8, 1));
            MarginContainer margin = new();
            margin.AddThemeConstantOverride("margin_left", 9);
            margin.AddThemeConstantOverride("margin_top", 9);
            margin.AddThemeConstantOverride("margin_right", 9);
            margin.AddThemeConstantOverride("margin_bottom", 10);
            card.AddChild(margin);
            VBoxContainer column = new();
            column.AddThemeConstantOverride("separation", 5);
            margin.AddChild(column);
            column.AddChild(new TextureRect
            {
                Texture = portrait,
                CustomMinimumSize = new Vector2(258f, 500f),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = Control.MouseFilterEnum.Ignore
            });
            Label title = new()
            {
                Text = name,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
            };
            GameTheme.ApplyDisplayFont(title, 18, bold: true);
            title.AddThemeColorOverride("font_color", GameTheme.Text);
            column.AddChild(title);
            Label detail = new()
            {
                Text = role,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
            };
            GameTheme.ApplyBodyFont(detail, 11, semibold: true);
            detail.AddThemeColorOverride("font_color", accent.Lightened(0.18f));
            column.AddChild(detail);
            cards.AddChild(card);
            return card;
        }

        // Each card fades up in sequence.
        Control[] revealed =
        {
            AddPortraitCard("chief-engineer",
                chinese ? "总工程师" : (japanese ? "主任技師" : (german ? "Chefingenieur" : "Chief Engineer")),
                chinese ? "可选经营者" : (japanese ? "選べる経営者" : (german ? "SPIELBARES PROFIL" : "PLAYABLE PROFILE")),
                GameTheme.BrassBright),
            AddPortraitCard("parsi-financier",
                chinese ? "帕西金融家" : (japanese ? "パールシーの金融家" : (german ? "Parsischer Finanzier" : "Parsi Financier")),
                chinese ? "可选经营者" : (japanese ? "選べる経営者" : (german ? "SPIELBARES PROFIL" : "PLAYABLE PROFILE")),
                GameTheme.BrassBright),
            AddPortraitCard("ada-signal", "Ada Signal",
                chinese ? "对手 · 客运大亨" : (japanese ? "ライバル・旅客輸送の大物" : (german ? "RIVALE · PERSONENVERKEHR" : "RIVAL · PASSENGER MAGNATE")),
                new Color("#C85A63")),
            AddPortraitCard("brunel-black", "Brunel Black",
                chinese ? "对手 · 铁路工程师" : (japanese ? "ライバル・線路建設の達人" : (german ? "RIVALE · GLEISBAUINGENIEUR" : "RIVAL · TRACK ENGINEER")),
                new Color("#8B93A6")),
            AddPortraitCard("martha-switch", "Martha Switch",
                chinese ? "对手 · 货运巨头" : (japanese ? "ライバル・貨物輸送の大物" : (german ? "RIVALE · FRACHTBARONIN" : "RIVAL · FREIGHT BARON")),
                new Color("#A77945"))
        };
        // All tweens run in parallel, each delayed by i * 0.09 seconds. The fifth card (i = 4)
        // starts at 0.36 s and is fully visible at 0.70 s.
        Tween reveal = CreateTween();
        for (int i = 0; i < revealed.Length; i++)
            reveal.Parallel()
                .TweenProperty(revealed[i], "modulate", Colors.White, 0.34)
                .SetDelay(i * 0.09);
    }

    /// <summary>
    /// Fires once per capture: the flag is set before the company check, so a shot without a
    /// company still counts as triggered. Kinds without a case do nothing.
    /// </summary>
    private void TriggerTrailerAction()
    {
        if (_trailerActionTriggered || _trailerShotSetup is null)
            return;
        _trailerActionTriggered = true;
        TrailerWorldShotSetup shot = _trailerShotSetup;
        if (shot.CompanyId is not Guid companyId)
            return;

        switch (shot.Kind)
        {
            case TrailerWorldShotKind.Construction:
                if (shot.ActionStart is HexCoordinate buildStart &&
                    shot.ActionEnd is HexCoordinate buildEnd)
                {
                    // The track is built along the same shortest route that ConfigureTrailerShotUi
                    // previewed, and then that preview is cleared.
                    ApplyGameCommand(new BuildTrackRouteCommand(
                        companyId, buildStart, buildEnd, UseShortestRoute: true,
                        TrackConstructionMode.LayTrack));
                    _worldView3D.ClearTrackRoutePreview();
                    AddGameMessage("Construction authorised - the new line is taking shape.");
                    Refresh();
                }
                break;
            case TrailerWorldShotKind.TrainPurchase:
                // A blank or whitespace train type id skips the purchase.
                if (!string.IsNullOrWhiteSpace(shot.TrainTypeId))
                {
                    ApplyGameCommand(new BuyTrainCommand(companyId, shot.TrainTypeId));
                    Refresh();
                }
                break;
            case TrailerWorldShotKind.ServiceSetup:
                if (shot.PrimaryTrainId is Guid trainId &&
                    shot.RouteId is Guid routeId)
                {
                    // The service is assigned first and the train service view reopened
                    // afterwards, so the view reflects the new assignment; the panel is then
                    // re-centred at its trailer size.
                    ApplyGameCommand(new AssignTrainServiceCommand(
                        companyId, trainId, routeId));
                    OpenTrainService(trainId);
                    ResizeTrailerWindow(_trainOverviewPanel, new Vector2I(1180, 850));
                    Refresh();
                }
                break;
            case TrailerWorldShotKind.Request:
                // Needs both the player and the request id. After the request is accepted, the
                // mail drawer is reopened to show the updated state.
                if (shot.PlayerId is Guid playerId && shot.ActionId is Guid requestId)
                {
                    ApplyGameCommand(new AcceptRailwayRequestCommand(
                        playerId, companyId, requestId));
                    Refresh();
                    _leftDrawerHost.Open(MailDrawerKey);
                }
                break;
            case TrailerWorldShotKind.FactoryFunding:
                if (shot.ActionId is Guid factoryInvestmentId)
                {
                    // Funds and opens the next factory through the service directly, not through a
                    // game command. The notice is shown only when the returned factory is the
                    // shot's factory and a pending notice for it exists.
                    Factory? expanded = FactoryInvestmentService.ForceFundAndOpenNext(
                        _simulation.State);
                    Refresh();
                    RefreshFactoryMail();
                    FactoryInvestmentNotice? notice = _simulation.State.FactoryInvestments.PendingNotices
                        .LastOrDefault(candidate => candidate.FactoryId == factoryInvestmentId);
                    if (expanded?.Id == factoryInvestmentId && notice is not null)
                        _factoryInvestmentNoticePanel.ShowNotice(
                            notice, openedFromMail: true);
                }
                break;
            case TrailerWorldShotKind.Auction:
                if (shot.ActionId is Guid lotId)
                {
                    // With no current session, or no lot with that id, no bid is placed; otherwise
                    // the bid is the lot's minimum bid.
                    AuctionLot? lot = _simulation.State.AuctionHouse.CurrentSession?.Lots
                        .FirstOrDefault(candidate => candidate.Id == lotId);
                    if (lot is not null)
                    {
                        ApplyGameCommand(new PlaceAuctionBidCommand(
                            companyId, lotId, AuctionHouseService.GetMinimumBid(lot)));
                        Refresh();
                    }
                }
                break;
            case TrailerWorldShotKind.AuctionResult:
                if (shot.ActionId is Guid purchasedLotId)
                {
                    // Result notifications were enabled for this kind in ConfigureTrailerShotUi,
                    // so the buy-now result can appear on screen.
                    ApplyGameCommand(new BuyNowAuctionLotCommand(companyId, purchasedLotId));
                    Refresh();
                }
                break;
            case TrailerWorldShotKind.Navigation:
                _topNavigationBlind.Expand(animated: true);
                break;
            case TrailerWorldShotKind.StockMarket:
                // Switches the open stock market panel to the shot company's railway.
                _stockMarketPanel.ShowRailway(companyId);
                break;
            case TrailerWorldShotKind.StockActivity:
                // Every AI player takes one turn, over a list copied first so that changes during
                // the turns do not alter the enumeration. ShowLatestTrades is deferred until after
                // the refresh, and the trade count is printed for the capture log.
                foreach (Player ai in _simulation.State.Players.Where(player => player.IsAi).ToList())
                    AiDirector.TakeTurn(_simulation, ai);
                _stockMarketPanel.RefreshView();
                Callable.From(_stockMarketPanel.ShowLatestTrades).CallDeferred();
                GD.Print($"TRAILER_STOCK_ACTIVITY trades={_simulation.State.StockTradingHistory.Count}");
                break;
            case TrailerWorldShotKind.Shares:
                if (shot.PlayerId is Guid buyerId)
                {
                    // Buys exactly one public share of the company on behalf of the shot's player.
                    OnShareTradeRequested(
                        ShareTradeAction.BuyPublic, buyerId, companyId, 1);
                    Refresh();
                }
                break;
            case TrailerWorldShotKind.Contract:
                if (shot.ActionId is Guid offerId)
                {
                    OnSecurePrivateContractRequested(companyId, offerId);
                    ResizeTrailerWindow(_publicContractsPanel, new Vector2I(1120, 760));
                }
                break;
            case TrailerWorldShotKind.Merger:
                if (shot.ActionId is Guid proposalId)
                {
                    // Votes to approve the proposal through the same handler the merger panel
                    // uses.
                    OnCompanyMergerVoteRequested(
                        proposalId, MergerVoteChoice.Approve);
                }
                break;
            case TrailerWorldShotKind.Survey:
                // The survey uses the player id and the Q and R of ActionStart; without either,
                // nothing is sent.
                if (shot.PlayerId is Guid surveyPlayerId && shot.ActionStart is HexCoordinate surveyHex)
                {
                    ApplyGameCommand(new SurveyTerritoryCommand(
                        surveyPlayerId, surveyHex.Q, surveyHex.R));
                    Refresh();
                }
                break;
        }
    }

    /// <summary>
    /// Always stops the current music first, so a capture without music runs silent. It then loads
    /// one fixed track. If loading fails, it warns and leaves the player stopped. On success it
    /// records the track and updates the track label, which Start keeps hidden.
    /// </summary>
    private void StartTrailerMusic(bool playMusic)
    {
        _musicPlayer.Stop();
        if (!playMusic)
            return;
        AudioStream? trackEight = GD.Load<AudioStream>(
            "res://Assets/Music/11_far_country_local.mp3");
        if (trackEight is null)
        {
            GD.PushWarning("Trailer music could not be loaded: " +
                           "res://Assets/Music/11_far_country_local.mp3");
            return;
        }
        _musicPlayer.Stream = trackEight;
        _musicPlayer.Play();
        _lastMusicTrack = "res://Assets/Music/11_far_country_local.mp3";
        UpdateMusicTrackLabel(_lastMusicTrack);
    }
}
