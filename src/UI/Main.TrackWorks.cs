/*
 * Builds the bottom action bars for track works and map-route drafting, runs the map-route
 * drafting flow, and sets up the contract tracker, the left drawers and the floating railcam host.
 * The drafting flow shares `_mode`, `_mapRouteDraggedStopIndex` and the draft held by
 * `_trainOverviewPanel`. Clicks, stop drags and add requests all resolve a hex into stop choices
 * through that panel. Zero choices give a message, one is applied at once, and several open a
 * picker dialog. Both bar refresh methods read `_mode`, so callers change the mode before
 * refreshing. `CreateLeftDrawerSystem` registers `_contractTrackerPanel` and other panels as
 * drawer content, so those panels must exist before it runs.
 */
namespace ValteBex.UI;

using System;
using System.Collections.Generic;
using Godot;
using ValteBex.Localization;
using ValteBex.Rendering;
using ValteBex.World;

public partial class Main
{
    /// <summary>
    /// Puts the bar in a full-rect overlay over the center panel and anchors it bottom-centre. The
    /// offsets -235..235 make it 470 px wide, and -60..-12 make it 48 px tall, 12 px above the
    /// bottom edge. It refreshes once at the end so its first state matches the current mode.
    /// </summary>
    private void CreateTrackWorksActionBar(Control centerPanel)
    {
        // `MouseFilter.Ignore` lets map clicks pass through the empty overlay. `ZIndex` 140 keeps
        // it below the map-route overlay, which uses 141.
        var overlay = new Control
        {
            Name = "ConstructionActionOverlay",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ZIndex = 140,
        };
        centerPanel.AddChild(overlay);
        // The preset is applied after the overlay has a parent, so it stretches over the whole
        // center panel.
        overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        _trackWorksActionBar = new TrackWorksActionBar();
        overlay.AddChild(_trackWorksActionBar);
        // The preset is applied without keeping offsets, and the four offsets below then set the
        // bar's size around the bottom-centre anchor.
        _trackWorksActionBar.SetAnchorsPreset(Control.LayoutPreset.CenterBottom, false);
        _trackWorksActionBar.OffsetLeft = -235f;
        _trackWorksActionBar.OffsetTop = -60f;
        _trackWorksActionBar.OffsetRight = 235f;
        _trackWorksActionBar.OffsetBottom = -12f;
        _trackWorksActionBar.ActionsRequested += OnTrackWorksActionsRequested;
        // The map-route bar uses the same cancel handler.
        _trackWorksActionBar.CancelRequested += OnCancelRequested;
        RefreshTrackWorksActionBar();
    }

    /// <summary>
    /// Does nothing if the bar was never created or has been freed. Otherwise the bar is active
    /// only when the game has started and track-works mode is on, and it shows how many edges are
    /// selected; for example, three stored edge ids show a count of 3.
    /// </summary>
    private void RefreshTrackWorksActionBar()
    {
        if (_trackWorksActionBar is null || !GodotObject.IsInstanceValid(_trackWorksActionBar))
        {
            return;
        }

        _trackWorksActionBar.SetState(_gameStarted && _mode == InteractionMode.TrackWorks, _trackWorksEdgeIds.Count);
    }

    private void RefreshMapRouteActionBar()
    {
        // The same guard as the track-works bar, so this can be called before creation or after
        // the bar is freed.
        if (_mapRouteActionBar is null || !GodotObject.IsInstanceValid(_mapRouteActionBar))
        {
            return;
        }

        // The bar is active only once the game has started and map-route mode is on. It follows
        // the draft's stop count, whether an existing route is being edited, and a stop drag.
        _mapRouteActionBar.SetState(
            _gameStarted && _mode == InteractionMode.MapRoute,
            _trainOverviewPanel?.DraftStopCount ?? 0,
            _trainOverviewPanel?.IsMapRouteEditingExisting == true,
            _mapRouteDraggedStopIndex is not null);
    }

    /// <summary>
    /// Sized like the track-works bar but larger: -390..390 gives 780 px of width, and -76..-12
    /// gives 64 px of height. Its finish button calls `FinishMapRouteDraft` directly.
    /// </summary>
    private void CreateMapRouteActionBar(Control centerPanel)
    {
        var overlay = new Control
        {
            Name = "MapRouteActionOverlay",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ZIndex = 141,
        };
        centerPanel.AddChild(overlay);
        overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        _mapRouteActionBar = new MapRouteActionBar();
        overlay.AddChild(_mapRouteActionBar);
        _mapRouteActionBar.SetAnchorsPreset(Control.LayoutPreset.CenterBottom, false);
        _mapRouteActionBar.OffsetLeft = -390f;
        _mapRouteActionBar.OffsetTop = -76f;
        _mapRouteActionBar.OffsetRight = 390f;
        _mapRouteActionBar.OffsetBottom = -12f;
        _mapRouteActionBar.FinishRequested += FinishMapRouteDraft;
        _mapRouteActionBar.CancelRequested += OnCancelRequested;
        RefreshMapRouteActionBar();
    }

    /// <summary>
    /// Switches into map-route drafting. It hides overlay panels, sets the mode, and clears any
    /// stop drag, pending track-build start and selected track-works edges. In the 3D view it turns
    /// off track works and track laying and turns on route drafting. The preview is drawn from the
    /// locations already in the draft. Both bars are refreshed, so the track-works bar goes
    /// inactive.
    /// </summary>
    private void BeginMapRouteDraft()
    {
        HideTransientPanelsForMapRouteDraft();
        // The mode is set before the refresh calls below because both bar refreshes read `_mode`.
        _mode = InteractionMode.MapRoute;
        _mapRouteDraggedStopIndex = null;
        _trackBuildStart = null;
        _trackWorksEdgeIds.Clear();
        _worldView3D.ClearTrackRoutePreview();
        _worldView3D.SetTrackWorksActive(false);
        _worldView3D.SetTrackLayingActive(false);
        _worldView3D.SetRouteDraftingActive(true);
        // Stop dragging is enabled only when an existing route is being edited; each drag handler
        // checks the same flag again.
        _worldView3D.SetRouteStopDraggingEnabled(_trainOverviewPanel.IsMapRouteEditingExisting);
        // The plain preview: no hover location, not valid, and no status text.
        // `RefreshMapRoutePreview` draws it the same way.
        _worldView3D.SetRouteDraftPreview(_trainOverviewPanel.MapRouteLocations, null, false, null);
        RefreshTrackWorksActionBar();
        RefreshMapRouteActionBar();
        UpdateTrackLayingCursor();
        // The prompt asks for a start stop while the draft is still waiting for one; otherwise it
        // says drafting has started.
        AddGameMessage(GameLocalization.Text(_trainOverviewPanel.IsMapRouteAwaitingStart
            ? "TRAIN_ROUTE_MAP_PICK_START"
            : "TRAIN_ROUTE_MAP_STARTED"));
    }

    /// <summary>
    /// Collapses the top navigation, closes the left drawer and hides each overlay panel so the map
    /// is clear. The null-conditional calls skip panels that were never created. The auction panel
    /// is hidden through a `CanvasItem` cast; if the cast gives null, nothing is hidden.
    /// </summary>
    private void HideTransientPanelsForMapRouteDraft()
    {
        _topNavigationBlind?.Collapse(animated: true);
        _leftDrawerHost?.Close(animate: true);
        _trainOverviewPanel?.Hide();
        _playerOverviewPanel?.Hide();
        _citiesOverviewPanel?.Hide();
        _factoriesOverviewPanel?.Hide();
        _publicContractsPanel?.Hide();
        _railwayExchangePanel?.Hide();
        _advisorPanel?.Hide();
        _historyOverviewPanel?.Hide();
        _newsOverviewPanel?.Hide();
        _railwayHandbookPanel?.Hide();
        _companyOverviewPanel?.Hide();
        _shareTradingPanel?.Hide();
        _stockMarketPanel?.Hide();
        _foundCompanyPanel?.Hide();
        _gameSettingsPanel?.Hide();
        _saveLoadPanel?.Hide();
        _factoryInvestmentNoticePanel?.Hide();
        _mergerVotePanel?.Hide();
        (_openingCompanyAuctionPanel as CanvasItem)?.Hide();
    }

    /// <summary>
    /// Asks the train panel which stops the hex offers. With none, it posts a message. With one, it
    /// applies that stop directly. With several, it opens the picker, which applies the chosen one
    /// through `ApplyMapRouteStopChoice`.
    /// </summary>
    private void HandleMapRouteClick(HexCoordinate coordinate)
    {
        IReadOnlyList<TrainOverviewPanel.MapRouteStopChoice> choices =
            _trainOverviewPanel.GetMapRouteStopChoices(coordinate);
        if (choices.Count == 0)
        {
            AddGameMessage(GameLocalization.Text("TRAIN_ROUTE_MAP_NO_STOP"));
            return;
        }

        if (choices.Count == 1)
        {
            ApplyMapRouteStopChoice(choices[0]);
        }
        else
        {
            ShowMapRouteStopPicker(choices);
        }
    }

    /// <summary>
    /// Starts a drag only in map-route mode while an existing route is edited. If no stop sits on
    /// the hex, the index stays null and later move events return early. If a stop is found, the
    /// move handler runs once at the hex centre, so the edit preview appears before the cursor
    /// moves. The bar is refreshed either way, so it picks up the drag state.
    /// </summary>
    private void OnMapRouteStopDragStarted(int q, int r)
    {
        if (_mode != InteractionMode.MapRoute || !_trainOverviewPanel.IsMapRouteEditingExisting)
        {
            return;
        }

        var coordinate = new HexCoordinate(q, r);
        _mapRouteDraggedStopIndex = _trainOverviewPanel.FindMapRouteStopIndex(coordinate);
        if (_mapRouteDraggedStopIndex.HasValue)
        {
            // `X` and `Z` of the centre are the ground-plane position passed as world coordinates;
            // `Y` is dropped.
            Vector3 origin = HexGeometry.Centre(coordinate);
            OnMapRouteStopDragMoved(origin.X, origin.Z, q, r);
        }

        RefreshMapRouteActionBar();
    }

    /// <summary>
    /// Updates the edit preview while a stop is dragged; it returns unless a drag index is set. The
    /// status text depends on the choice count. Zero gives the no-stop text, one gives that stop's
    /// label, and more gives a formatted message; for example, 3 choices format the multiple-stops
    /// text with 3. The preview follows the cursor at height 0 and is shown as valid when at least
    /// one stop is available.
    /// </summary>
    private void OnMapRouteStopDragMoved(float worldX, float worldZ, int q, int r)
    {
        if (_mode != InteractionMode.MapRoute ||
            !_trainOverviewPanel.IsMapRouteEditingExisting ||
            _mapRouteDraggedStopIndex is not { } fromIndex)
        {
            return;
        }

        var coordinate = new HexCoordinate(q, r);
        IReadOnlyList<TrainOverviewPanel.MapRouteStopChoice> choices =
            _trainOverviewPanel.GetMapRouteStopChoices(coordinate);
        string statusText = choices.Count switch
        {
            0 => GameLocalization.Text("TRAIN_ROUTE_MAP_NO_STOP"),
            1 => choices[0].Label,
            _ => GameLocalization.Format("TRAIN_ROUTE_MAP_MULTIPLE_STOPS", choices.Count),
        };
        _worldView3D.SetRouteDraftEditPreview(
            _trainOverviewPanel.MapRouteLocations,
            fromIndex,
            new Vector3(worldX, 0f, worldZ),
            choices.Count > 0,
            statusText);
    }

    /// <summary>
    /// Ends a stop drag. The drag index is read into a local and cleared before any other branch,
    /// so no later path sees a drag still in progress. Dropped off the map, or without a source
    /// stop, only the preview is redrawn from the unchanged route. On the map, zero choices give an
    /// invalid-drag message, one choice is applied, and several open the picker with a callback.
    /// </summary>
    private void OnMapRouteStopDragFinished(int q, int r, bool overMap)
    {
        if (_mode != InteractionMode.MapRoute || !_trainOverviewPanel.IsMapRouteEditingExisting)
        {
            // Cleared even when the mode has changed, so a later drag does not start from a stale
            // index.
            _mapRouteDraggedStopIndex = null;
            return;
        }

        int? fromIndex = _mapRouteDraggedStopIndex;
        _mapRouteDraggedStopIndex = null;
        // The bar loses its drag state before any picker opens.
        RefreshMapRouteActionBar();
        if (!overMap)
        {
            RefreshMapRoutePreview();
            return;
        }

        if (fromIndex is not { } sourceIndex)
        {
            RefreshMapRoutePreview();
            return;
        }

        var coordinate = new HexCoordinate(q, r);
        IReadOnlyList<TrainOverviewPanel.MapRouteStopChoice> choices =
            _trainOverviewPanel.GetMapRouteStopChoices(coordinate);
        if (choices.Count == 0)
        {
            AddGameMessage(GameLocalization.Text("TRAIN_ROUTE_MAP_DRAG_INVALID"));
            RefreshMapRoutePreview();
            return;
        }

        if (choices.Count == 1)
        {
            ApplyMapRouteStopDrag(sourceIndex, choices[0]);
        }
        else
        {
            // The callback captures `sourceIndex` as a local, so a stop chosen later in the dialog
            // still moves the right stop even though the field is already null.
            ShowMapRouteStopPicker(choices, choice => ApplyMapRouteStopDrag(sourceIndex, choice));
        }
    }

    /// <summary>
    /// Adds a stop to an existing route when the request lands on the map. A hex that already holds
    /// a stop only redraws the preview. Any other hex goes through the normal click path, which may
    /// post the no-stop message or open the picker.
    /// </summary>
    private void OnMapRouteStopAddRequested(int q, int r, bool overMap)
    {
        if (_mode != InteractionMode.MapRoute ||
            !_trainOverviewPanel.IsMapRouteEditingExisting ||
            !overMap)
        {
            return;
        }

        var coordinate = new HexCoordinate(q, r);
        if (_trainOverviewPanel.FindMapRouteStopIndex(coordinate).HasValue)
        {
            RefreshMapRoutePreview();
            return;
        }

        HandleMapRouteClick(coordinate);
    }

    /// <summary>
    /// The train panel applies the move and may return a message, which is posted only if it is not
    /// blank. The preview and bar are then redrawn so they match the edited route.
    /// </summary>
    private void ApplyMapRouteStopDrag(
        int fromIndex,
        TrainOverviewPanel.MapRouteStopChoice choice)
    {
        _trainOverviewPanel.ApplyMapRouteStopDrag(
            fromIndex,
            choice,
            out string message);
        if (!string.IsNullOrWhiteSpace(message))
        {
            AddGameMessage(message);
        }

        RefreshMapRoutePreview();
        RefreshMapRouteActionBar();
    }

    private void RefreshMapRoutePreview()
    {
        _worldView3D.SetRouteDraftPreview(_trainOverviewPanel.MapRouteLocations, null, false, null);
    }

    /// <summary>
    /// Opens an exclusive, transient window with one button per choice. Pressing a button frees the
    /// dialog, then passes the choice to `selected` if one was given, or to
    /// `ApplyMapRouteStopChoice` otherwise. Closing the window frees it without applying any
    /// choice.
    /// </summary>
    private void ShowMapRouteStopPicker(
        IReadOnlyList<TrainOverviewPanel.MapRouteStopChoice> choices,
        Action<TrainOverviewPanel.MapRouteStopChoice>? selected = null)
    {
        // The window is exclusive, so input stays on the dialog until it is closed; its minimum
        // size is 430 by 150.
        var dialog = new Window
        {
            Title = GameLocalization.Text("TRAIN_ROUTE_MAP_CHOOSE_TITLE"),
            Transient = true,
            Exclusive = true,
            Unresizable = true,
            MinSize = new Vector2I(430, 150),
        };
        var panel = new PanelContainer();
        // The panel, margin and vertical layout give the dialog its themed background, 14/12 px
        // padding and 8 px spacing between rows.
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Surface, GameTheme.Brass, 6));
        dialog.AddChild(panel);
        panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", 12);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", 12);
        panel.AddChild(margin);
        var layout = new VBoxContainer();
        layout.AddThemeConstantOverride("separation", 8);
        margin.AddChild(layout);

        var prompt = new Label { Text = GameLocalization.Text("TRAIN_ROUTE_MAP_CHOOSE_PROMPT") };
        GameTheme.ApplyLabel(prompt);
        prompt.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        layout.AddChild(prompt);

        foreach (TrainOverviewPanel.MapRouteStopChoice choice in choices)
        {
            var button = new Button
            {
                Text = choice.Label,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            GameTheme.ApplyButton(button);
            var selectedChoice = choice;
            // Each button's handler captures its own choice through `selectedChoice`.
            button.Pressed += () =>
            {
                // `QueueFree` removes the dialog at the end of the frame, so the rest of this
                // handler still runs.
                dialog.QueueFree();
                if (selected is not null)
                {
                    selected(selectedChoice);
                    return;
                }

                ApplyMapRouteStopChoice(selectedChoice);
            };
            layout.AddChild(button);
        }

        dialog.CloseRequested += dialog.QueueFree;
        AddChild(dialog);
        // The width is fixed at 430. The height grows by 42 px per choice and is never less than
        // 150.
        dialog.PopupCentered(new Vector2I(
            430,
            Math.Max(150, MaxMessageLogEntries + choices.Count * 42)));
    }

    /// <summary>
    /// The train panel decides what the chosen stop does to the draft, and its message is posted if
    /// not blank. `Completed` finishes the draft. `Added` redraws the preview with the new stop
    /// marked valid and prompts for what comes next: after the first stop it asks for the next one,
    /// otherwise it says to click again. Any other result only shows the message.
    /// </summary>
    private void ApplyMapRouteStopChoice(TrainOverviewPanel.MapRouteStopChoice choice)
    {
        TrainOverviewPanel.MapRouteSelectionResult result =
            _trainOverviewPanel.SelectMapRouteStop(choice, out string message);
        if (!string.IsNullOrWhiteSpace(message))
        {
            AddGameMessage(message);
        }

        if (result == TrainOverviewPanel.MapRouteSelectionResult.Completed)
        {
            FinishMapRouteDraft();
        }
        else if (result == TrainOverviewPanel.MapRouteSelectionResult.Added)
        {
            _worldView3D.SetRouteDraftPreview(
                _trainOverviewPanel.MapRouteLocations,
                choice.Location,
                true,
                GameLocalization.Text(_trainOverviewPanel.DraftStopCount == 1
                    ? "TRAIN_ROUTE_MAP_CHOOSE_NEXT"
                    : "TRAIN_ROUTE_MAP_CLICK_AGAIN"));
            RefreshMapRouteActionBar();
        }
    }

    /// <summary>
    /// Does nothing outside map-route mode. If the panel says the draft cannot complete yet, it
    /// posts a needs-destination message and stays in drafting. Otherwise it returns to inspect
    /// mode, clears any drag, turns off drafting and its preview, and refreshes the bar, which goes
    /// inactive. The train panel then completes the draft.
    /// </summary>
    private void FinishMapRouteDraft()
    {
        if (_mode != InteractionMode.MapRoute)
        {
            return;
        }

        if (!_trainOverviewPanel.CanCompleteMapRouteDraft)
        {
            AddGameMessage(GameLocalization.Text("TRAIN_ROUTE_MAP_NEEDS_DESTINATION"));
            return;
        }

        _mode = InteractionMode.Inspect;
        _mapRouteDraggedStopIndex = null;
        _worldView3D.SetRouteDraftingActive(false);
        _worldView3D.ClearRouteDraftPreview();
        RefreshMapRouteActionBar();
        _trainOverviewPanel.CompleteMapRouteDraft();
    }

    /// <summary>
    /// Builds the contract tracker. It is a hidden panel with a clickable title, a row of compact
    /// tab buttons and a tab container with its built-in tabs hidden. The panel is inserted into
    /// the left panel just before the city scroll container and is filled once by
    /// `RefreshContractTracker`.
    /// </summary>
    private void CreateContractTrackerPanel()
    {
        VBoxContainer leftPanel = GetNode<VBoxContainer>(
            "MarginContainer/RootContainer/HBoxContainer/LeftPanel");
        ScrollContainer cityScroll = GetNode<ScrollContainer>(
            "MarginContainer/RootContainer/HBoxContainer/LeftPanel/ScrollContainer");

        _contractTrackerPanel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(0f, 108f),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = false,
        };
        _contractTrackerPanel.AddThemeStyleboxOverride(
            "panel",
            GameTheme.Panel(GameTheme.Surface, GameTheme.Surface, 0, 0));

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_top", 7);
        margin.AddThemeConstantOverride("margin_right", 8);
        margin.AddThemeConstantOverride("margin_bottom", 7);
        _contractTrackerPanel.AddChild(margin);

        var layout = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        layout.AddThemeConstantOverride("separation", 5);
        margin.AddChild(layout);

        _contractTrackerTitle = new Label
        {
            Text = "Contract Progress",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Stop,
            TooltipText = "CONTRACT BOARD\nClick to open the full contracts panel.",
        };
        GameTheme.ApplyLabel(_contractTrackerTitle, muted: false, fontSize: 13);
        _contractTrackerTitle.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        // A left mouse press on the title opens the full contracts overview. The label's
        // `MouseFilter.Stop` lets it receive this input.
        _contractTrackerTitle.GuiInput += @event =>
        {
            if (@event is InputEventMouseButton mouse &&
                mouse.Pressed &&
                mouse.ButtonIndex == MouseButton.Left)
            {
                OpenPublicContractsOverview();
            }
        };
        layout.AddChild(_contractTrackerTitle);

        var tabRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        tabRow.AddThemeConstantOverride("separation", 3);
        layout.AddChild(tabRow);
        // The built-in tabs are hidden, so pages change only through the compact buttons.
        _contractTrackerTabs = new TabContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            TabsVisible = false,
        };
        _contractTrackerTabs.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        layout.AddChild(_contractTrackerTabs);
        // The creation order fixes the page indices: Watched is 0 and Private is 1, which match
        // the indices passed to `SelectTab`.
        _watchedContractTrackerList = CreateContractTrackerTab("Watched");
        _privateContractTrackerList = CreateContractTrackerTab("Private");
        Button watchedTab = CreateCompactContractTabButton("Watched");
        Button privateTab = CreateCompactContractTabButton("Private");
        tabRow.AddChild(watchedTab);
        tabRow.AddChild(privateTab);
        // Switches the page and restyles both buttons together, so exactly one of them looks
        // selected.
        void SelectTab(int index)
        {
            _contractTrackerTabs.CurrentTab = index;
            StyleCompactContractTabButton(watchedTab, index == 0);
            StyleCompactContractTabButton(privateTab, index == 1);
        }
        watchedTab.Pressed += () => SelectTab(0);
        privateTab.Pressed += () => SelectTab(1);
        // Watched is the first page shown.
        SelectTab(0);

        leftPanel.AddChild(_contractTrackerPanel);
        // Moving the panel to the scroll container's index places it directly before the scroll
        // container.
        leftPanel.MoveChild(_contractTrackerPanel, cityScroll.GetIndex());
        RefreshContractTracker();
    }

    /// <summary>
    /// Reuses scene nodes from the left panel as drawer content. It makes the scroll and city panel
    /// fill their space with no minimum size, removes the city panel background, and hides the
    /// header. The drawer host fills the screen, inset 104 px from the top and 38 px from the
    /// bottom, and reports opening and closing. Six drawers are registered, each with a key, three
    /// localization keys, a content control and two size values. The original left panel is then
    /// hidden with no minimum size, so it takes no layout room.
    /// </summary>
    private void CreateLeftDrawerSystem()
    {
        VBoxContainer leftPanel = GetNode<VBoxContainer>(
            "MarginContainer/RootContainer/HBoxContainer/LeftPanel");
        Control header = GetNode<Control>(
            "MarginContainer/RootContainer/HBoxContainer/LeftPanel/Header");
        Control selection = GetNode<Control>(
            "MarginContainer/RootContainer/HBoxContainer/LeftPanel/SelectedHexPanel");
        Control contractsScroll = GetNode<Control>(
            "MarginContainer/RootContainer/HBoxContainer/LeftPanel/ScrollContainer");
        Control cityPanel = GetNode<Control>(
            "MarginContainer/RootContainer/HBoxContainer/LeftPanel/ScrollContainer/CityPanel");
        contractsScroll.CustomMinimumSize = Vector2.Zero;
        contractsScroll.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        contractsScroll.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        cityPanel.CustomMinimumSize = Vector2.Zero;
        cityPanel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        cityPanel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        if (cityPanel is PanelContainer contentPanel)
        {
            contentPanel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        }

        header.Visible = false;

        _leftDrawerHost = new SlidingDrawerHost { Visible = false };
        _leftDrawerHost.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _leftDrawerHost.OffsetTop = 104f;
        _leftDrawerHost.OffsetBottom = -38f;
        _leftDrawerHost.DrawerOpened += OnLeftDrawerOpened;
        _leftDrawerHost.DrawerClosed += OnLeftDrawerClosed;
        AddChild(_leftDrawerHost);
        // Applies the same 104 px top inset again, together with the right column's top offset.
        ApplyPermanentHeaderOffsets();

        _leftDrawerHost.Register(
            InspectDrawerKey,
            "DRAWER_TAB_INFO",
            "DRAWER_TITLE_SELECTION",
            "DRAWER_TOOLTIP_SELECTION",
            selection,
            270f,
            280f);
        _leftDrawerHost.Register(
            RailcamDrawerKey,
            "DRAWER_TAB_CAMERA",
            "DRAWER_TITLE_RAILCAM",
            "DRAWER_TOOLTIP_RAILCAM",
            _selectionCameraPanel,
            340f,
            390f);
        _leftDrawerHost.Register(
            ServicesDrawerKey,
            "DRAWER_TAB_SERVICES",
            "DRAWER_TITLE_SERVICES",
            "DRAWER_TOOLTIP_SERVICES",
            _selectedCompanyServicesPanel,
            220f,
            280f);
        _leftDrawerHost.Register(
            ContractsDrawerKey,
            "DRAWER_TAB_CONTRACTS",
            "DRAWER_TITLE_CONTRACTS",
            "DRAWER_TOOLTIP_CONTRACTS",
            _contractTrackerPanel,
            220f,
            280f);
        _leftDrawerHost.Register(
            MailDrawerKey,
            "DRAWER_TAB_MAIL",
            "DRAWER_TITLE_MAIL",
            "DRAWER_TOOLTIP_MAIL",
            _factoryMailPanel,
            420f,
            280f);
        _leftDrawerHost.Register(
            DispatchDrawerKey,
            "DRAWER_TAB_LOG",
            "DRAWER_TITLE_LOG",
            "DRAWER_TOOLTIP_LOG",
            contractsScroll,
            420f,
            280f);

        leftPanel.Visible = false;
        leftPanel.CustomMinimumSize = Vector2.Zero;
    }

    /// <summary>
    /// Sets the right column's top offset to 4 and the drawer's to 104. Either one is skipped if it
    /// was never created or has been freed.
    /// </summary>
    private void ApplyPermanentHeaderOffsets()
    {
        if (_rightColumn is not null && GodotObject.IsInstanceValid(_rightColumn))
        {
            _rightColumn.OffsetTop = 4f;
        }

        if (_leftDrawerHost is not null && GodotObject.IsInstanceValid(_leftDrawerHost))
        {
            _leftDrawerHost.OffsetTop = 104f;
        }
    }

    /// <summary>
    /// The selection drawer closes itself right away when nothing is selected, so it never stays
    /// open empty.
    /// </summary>
    private void OnLeftDrawerOpened(string key)
    {
        if (key == InspectDrawerKey && !_selectionPreview.HasSelection)
        {
            _leftDrawerHost.Close(InspectDrawerKey, animate: true);
        }
    }

    /// <summary>
    /// The same rule applies when the selection is cleared while the drawer is already open.
    /// </summary>
    private void CloseEmptySelectionDrawer()
    {
        if (!_selectionPreview.HasSelection && _leftDrawerHost.IsOpen(InspectDrawerKey))
        {
            _leftDrawerHost.Close(InspectDrawerKey, animate: true);
        }
    }

    /// <summary>
    /// Only closing the docked railcam drawer matters here. The current target is remembered as
    /// dismissed, and the camera panel releases its pin, stops and is hidden. While the railcam
    /// floats, closing the drawer leaves the camera running.
    /// </summary>
    private void OnLeftDrawerClosed(string key)
    {
        if (key != RailcamDrawerKey || _railcamFloating)
        {
            return;
        }

        _dismissedRailcamTarget = GetCurrentRailcamTargetKey();
        _selectionCameraPanel.ReleasePin();
        _selectionCameraPanel.SetActive(false);
        _selectionCameraPanel.Visible = false;
    }

    /// <summary>
    /// The tab label is localized through `DomainText`. The button is at least 55 by 17 px with a
    /// size 8 font, and `FocusMode.None` keeps clicks from taking keyboard focus.
    /// </summary>
    private static Button CreateCompactContractTabButton(string text)
    {
        var button = new Button
        {
            Text = GameLocalization.DomainText(text),
            CustomMinimumSize = new Vector2(55f, 17f),
            FocusMode = Control.FocusModeEnum.None,
        };
        button.AddThemeFontSizeOverride("font_size", 8);
        return button;
    }

    /// <summary>
    /// Only the normal style and the font colour depend on `selected`; the hover and pressed styles
    /// are the same for both buttons. The local helper pads 5 px on each side and 0 px vertically,
    /// which fits the 17 px button height.
    /// </summary>
    private static void StyleCompactContractTabButton(Button button, bool selected)
    {
        StyleBoxFlat Style(Color background, Color border)
        {
            StyleBoxFlat style = GameTheme.Panel(background, border, radius: 2);
            style.ContentMarginLeft = 5f;
            style.ContentMarginRight = 5f;
            style.ContentMarginTop = 0f;
            style.ContentMarginBottom = 0f;
            return style;
        }

        button.AddThemeStyleboxOverride(
            "normal",
            Style(
                selected ? new Color("#252B2F") : new Color("#111518"),
                selected ? GameTheme.Brass : new Color("#303940")));
        button.AddThemeStyleboxOverride(
            "hover",
            Style(new Color("#20262A"), new Color("#59656B")));
        button.AddThemeStyleboxOverride(
            "pressed",
            Style(new Color("#2B3236"), GameTheme.Brass));
        button.AddThemeColorOverride(
            "font_color",
            selected ? GameTheme.Text : GameTheme.MutedText);
    }

    /// <summary>
    /// Adds a named page to the tracker's tab container. Horizontal scrolling is off, so the page
    /// scrolls only vertically. It returns the inner list, which is where tracker entries go.
    /// </summary>
    private VBoxContainer CreateContractTrackerTab(string name)
    {
        var scroll = new ScrollContainer
        {
            Name = name,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        scroll.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        _contractTrackerTabs.AddChild(scroll);
        var list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(list);
        return list;
    }

    /// <summary>
    /// Creates the hidden floating railcam host at its stored position and size, with a 330 by 230
    /// minimum. The host ignores the mouse itself, and `ZIndex` 180 draws it above the 140 and 141
    /// action overlays. A resize grip in the bottom-right corner uses `MouseFilter.Stop` and a
    /// diagonal resize cursor, and passes its input to `HandleRailcamResizeInput`.
    /// </summary>
    private void CreateFloatingRailcamHost()
    {
        _railcamFloatingHost = new Control
        {
            Name = "FloatingRailcam",
            Position = _railcamFloatingPosition,
            Size = _railcamFloatingSize,
            CustomMinimumSize = new Vector2(330f, 230f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
            ZIndex = 180,
        };
        AddChild(_railcamFloatingHost);

        _railcamResizeGrip = new Label
        {
            Text = "",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Stop,
            MouseDefaultCursorShape = Control.CursorShape.Fdiagsize,
            ZIndex = 2,
        };
        _railcamResizeGrip.SetAnchorsPreset(Control.LayoutPreset.BottomRight, false);
        // The offsets make the grip 24 by 20 px, inset 3 px from the right edge and 2 px from the
        // bottom edge.
        _railcamResizeGrip.OffsetLeft = -27f;
        _railcamResizeGrip.OffsetTop = -22f;
        _railcamResizeGrip.OffsetRight = -3f;
        _railcamResizeGrip.OffsetBottom = -2f;
        GameTheme.ApplyLabel(_railcamResizeGrip, muted: true, fontSize: DisplayConfirmationSeconds);
        _railcamResizeGrip.GuiInput += HandleRailcamResizeInput;
        _railcamFloatingHost.AddChild(_railcamResizeGrip);
    }

    /// <summary>
    /// Docks the railcam while it is floating; otherwise pops it out.
    /// </summary>
    private void ToggleRailcamDock()
    {
        if (_railcamFloating)
        {
            DockRailcam();
            return;
        }

        PopOutRailcam();
    }
}
