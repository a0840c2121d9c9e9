/*
 * Builds and drives the Main node's selection UI: a fixed-size dialog for commissioning a
 * territory survey, the selected-hex preview with item cycling and train, warehouse and station
 * actions, a scrolling company services list, and a railcam panel. The Create methods each build a
 * control tree once and keep the controls they update later in fields. They locate their hosts by
 * hard-coded scene paths under LeftPanel. CreateSelectionCameraPanel places itself after
 * _selectedCompanyServicesPanel, so CreateSelectedCompanyServicesPanel has to run first.
 * AdvanceSelectionCycle and CycleSelection share _selectedCycleHex, _selectedCycleIndex and
 * _selectedPersistentItem, and RefreshSelectedHex turns that state into the displayed item.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.UI;

public partial class Main
{
    /// <summary>
    /// Presents popup for OnTerritorySurveyRequested.
    /// </summary>
    private void OnTerritorySurveyRequested(int territoryX, int territoryY)
    {
        // Survey requests are acted on only in Inspect mode; in any other mode the request is
        // ignored.
        if (_mode != InteractionMode.Inspect) return;

        // A human player is needed because the survey command is issued in that player's name.
        Player? player = GetHumanPlayer();
        if (player == null) return;

        // The slot is built up front so the commission handler can later check whether this exact
        // slot became purchased.
        TerritorySlot slot = new(territoryX, territoryY);
        TerritoryPreview preview;
        try
        {
            // Single throws InvalidOperationException when no preview matches these coordinates
            // and also when more than one does.
            preview = TerritoryExpansionService.GetPreviews(_simulation.State)
                .Single(candidate => candidate.Slot.X == territoryX && candidate.Slot.Y == territoryY);
        }
        catch (InvalidOperationException)
        {
            // In either of those cases the request is dropped and no dialog is shown.
            return;
        }

        // MinSize and MaxSize are the same, so the window is fixed at 610 by 390, the same size
        // later passed to PopupCentered.
        Window dialog = new()
        {
            Title = "Survey New Territory",
            Transient = true,
            Exclusive = true,
            Unresizable = true,
            MinSize = new Vector2I(610, 390),
            MaxSize = new Vector2I(610, 390)
        };

        PanelContainer panel = new();
        panel.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#10191D"), GameTheme.Brass, 7, 2));
        dialog.AddChild(panel);

        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 22);
        margin.AddThemeConstantOverride("margin_top", 18);
        margin.AddThemeConstantOverride("margin_right", 22);
        margin.AddThemeConstantOverride("margin_bottom", 18);
        panel.AddChild(margin);

        VBoxContainer content = new();
        content.AddThemeConstantOverride("separation", DisplayConfirmationSeconds);
        margin.AddChild(content);

        Label eyebrow = new() { Text = "TERRITORY SURVEY COMMISSION" };
        GameTheme.ApplyLabel(eyebrow, false, 11);
        eyebrow.AddThemeColorOverride("font_color", GameTheme.Brass);
        content.AddChild(eyebrow);

        Label title = new() { Text = "Chart the railway's next frontier" };
        GameTheme.ApplyLabel(title, false, 21);
        title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        content.AddChild(title);

        Label intro = new()
        {
            Text = "Commission surveyors to chart this adjoining territory and prepare it for railway construction.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        GameTheme.ApplyLabel(intro, true, 13);
        content.AddChild(intro);

        PanelContainer detailsPanel = new();
        detailsPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceRaised, new Color("#536169"), 5));
        MarginContainer details = new();
        details.AddThemeConstantOverride("margin_left", 14);
        details.AddThemeConstantOverride("margin_top", 12);
        details.AddThemeConstantOverride("margin_right", 14);
        details.AddThemeConstantOverride("margin_bottom", 12);
        detailsPanel.AddChild(details);

        HBoxContainer detailRow = new();
        detailRow.AddThemeConstantOverride("separation", 18);
        details.AddChild(detailRow);
        // The fee text comes from the literal 100 formatted with N0, so it reads £100 and is not
        // taken from the preview; only the land estimate is.
        detailRow.AddChild(CreateSurveyCommissionStat("SURVEY FEE", $"£{100m:N0}", GameTheme.BrassBright));
        VSeparator separator = new();
        detailRow.AddChild(separator);
        detailRow.AddChild(CreateSurveyCommissionStat("ESTIMATED LAND", $"{preview.EstimatedPlayableHexes:N0} usable hexes", GameTheme.Text));
        content.AddChild(detailsPanel);

        Label fairness = new()
        {
            Text = "PUBLIC SURVEY  ·  Once charted, the territory is available to every railway.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        GameTheme.ApplyLabel(fairness, false, 12);
        fairness.AddThemeColorOverride("font_color", GameTheme.MutedText);
        content.AddChild(fairness);

        // The progress panel stays hidden until Commission Survey is pressed.
        PanelContainer progressPanel = new() { Visible = false };
        progressPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#17232C"), GameTheme.RailBlue, 4));
        MarginContainer progressMargin = new();
        progressMargin.AddThemeConstantOverride("margin_left", 12);
        progressMargin.AddThemeConstantOverride("margin_top", 9);
        progressMargin.AddThemeConstantOverride("margin_right", 12);
        progressMargin.AddThemeConstantOverride("margin_bottom", 9);
        progressPanel.AddChild(progressMargin);
        Label progress = new()
        {
            Text = "Surveyors are charting the territory…",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        GameTheme.ApplyLabel(progress, false, 13);
        progress.AddThemeColorOverride("font_color", new Color("#9CCCF4"));
        progressMargin.AddChild(progress);
        content.AddChild(progressPanel);

        // The expanding spacer takes the leftover height, which pushes the action row to the
        // bottom of the dialog.
        Control spacer = new() { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        content.AddChild(spacer);
        HBoxContainer actions = new()
        {
            Alignment = BoxContainer.AlignmentMode.End,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        actions.AddThemeConstantOverride("separation", 9);
        content.AddChild(actions);
        Button cancel = new() { Text = "Cancel", CustomMinimumSize = new Vector2(105, 36) };
        GameTheme.ApplyButton(cancel);
        GameTheme.ApplyButtonPadding(cancel, 14);
        actions.AddChild(cancel);
        Button commission = new()
        {
            Text = "Commission Survey",
            CustomMinimumSize = new Vector2(180, 36)
        };
        GameTheme.ApplyAccentButton(commission);
        GameTheme.ApplyButtonPadding(commission, 16);
        actions.AddChild(commission);

        // This local is captured by both the close handler and the commission handler, which ties
        // the two together while a survey is being applied.
        bool surveyInProgress = false;

        // Cancel frees the dialog at once; it is disabled as soon as the commission starts, so it
        // cannot cut a survey short.
        cancel.Pressed += dialog.QueueFree;
        // Closing from the window frame is honoured only before the survey starts; after that the
        // request is ignored.
        dialog.CloseRequested += () =>
        {
            if (!surveyInProgress)
                dialog.QueueFree();
        };
        commission.Pressed += () =>
        {
            // The flag is set and both buttons are disabled before the command runs, so the dialog
            // cannot be closed or resubmitted while it is applied.
            surveyInProgress = true;
            cancel.Disabled = true;
            commission.Disabled = true;
            commission.Text = "Chartering…";
            progressPanel.Visible = true;

            // The player captured here was checked for null when the dialog opened.
            ApplyGameCommand(new SurveyTerritoryCommand(player.Id, territoryX, territoryY));
            // The command may be rejected, so the dialog closes only once the slot is among the
            // purchased territory slots; otherwise it stays open with both buttons disabled and
            // the progress panel showing.
            if (_simulation.State.TerritoryExpansion.PurchasedSlots.Contains(slot) && !dialog.IsQueuedForDeletion())
                dialog.QueueFree();
        };

        // The dialog is parented to Main so it lives in the scene tree before PopupCentered shows
        // it in the middle of the viewport.
        AddChild(dialog);
        dialog.PopupCentered(new Vector2I(610, 390));
    }

    /// <summary>
    /// Creates survey commission stat for presentation in the UI.
    /// </summary>
    private static Control CreateSurveyCommissionStat(string caption, string value, Color valueColour)
    {
        // ExpandFill lets each stat take an equal share of the row on either side of the
        // separator.
        VBoxContainer stat = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        stat.AddThemeConstantOverride("separation", 3);
        Label captionLabel = new() { Text = caption };
        GameTheme.ApplyLabel(captionLabel, false, DisplayConfirmationSeconds);
        captionLabel.AddThemeColorOverride("font_color", GameTheme.MutedText);
        stat.AddChild(captionLabel);
        Label valueLabel = new() { Text = value };
        GameTheme.ApplyLabel(valueLabel, false, 18);
        valueLabel.AddThemeColorOverride("font_color", valueColour);
        stat.AddChild(valueLabel);
        return stat;
    }

    /// <summary>
    /// Applies selection cycle.
    /// </summary>
    private void AdvanceSelectionCycle(HexCoordinate coordinate)
    {
        // Selecting the same hex again moves to the next item there; in both branches the
        // persistent item is cleared so the index alone picks the item.
        if (_selectedCycleHex == coordinate)
        {
            _selectedCycleIndex++;
            _selectedPersistentItem = null;
        }
        else
        {
            // The selected hex changed, so start the next cycle from the primary feature.
            _selectedCycleIndex = 0;
            _selectedPersistentItem = null;
        }
        // The hex is stored so the next call can tell whether the same hex was chosen again.
        _selectedCycleHex = coordinate;
    }

    /// <summary>
    /// Applies selection Cycle.
    /// </summary>
    private void CycleSelection(int direction)
    {
        // Cycling needs a selected hex that still exists in the world's hex map; otherwise nothing
        // happens.
        if (_selectedHex is not HexCoordinate coordinate
            || !_simulation.State.World.Hexes.TryGetValue(coordinate, out Hex hex))
            return;
        // A city standing on the hex, if any, is passed along so its entries are among the cycle
        // items.
        City? inspectedCity = _simulation.State.World.Cities.FirstOrDefault(candidate => candidate.Location == coordinate);
        List<HexSelectionItem> items = BuildSelectionItems(coordinate, hex, inspectedCity);
        // With one item or none there is nothing to step through, so the state and display are
        // left unchanged.
        if (items.Count <= 1)
            return;
        _selectedPersistentItem = null;
        _selectedCycleHex = coordinate;
        // Adding items.Count keeps the sum non-negative before the modulo, so stepping back from
        // the first item wraps: with 3 items, (0 - 1 + 3) % 3 = 2, and forward from the last, (2 +
        // 1 + 3) % 3 = 0. An index raised past the end by repeated clicks also wraps: (7 + 1 + 3)
        // % 3 = 2.
        _selectedCycleIndex = (_selectedCycleIndex + direction + items.Count) % items.Count;
        // Redraws the panel from the updated cycle state.
        RefreshSelectedHex();
    }

    /// <summary>
    /// Creates a rich text label that fills the given panel.
    /// </summary>
    /// <param name="panelPath">Scene path of the Panel that should host the content.</param>
    /// <returns>The RichTextLabel added to the panel.</returns>
    private RichTextLabel CreatePanelText(string panelPath)
    {
        // The host panel is looked up by the caller's scene path; the new label is added as its
        // child.
        Control panel = GetNode<Control>(panelPath);
        RichTextLabel content = new()
        {
            BbcodeEnabled = true,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        // FullRect anchors plus 8 px offsets leave an 8-pixel inset on every side; the right and
        // bottom offsets are negative because they are measured inward from the right and bottom
        // anchors.
        content.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        content.OffsetLeft = 8f;
        content.OffsetTop = 8f;
        content.OffsetRight = -8f;
        content.OffsetBottom = -8f;
        panel.AddChild(content);
        GameTheme.ApplyRichText(content);
        return content;
    }

    /// <summary>
    /// Creates selected panel content for presentation in the UI.
    /// </summary>
    private void CreateSelectedPanelContent()
    {
        // Everything created below goes into the SelectedHexPanel found at this scene path.
        Control selectedPanel = GetNode<Control>("MarginContainer/RootContainer/HBoxContainer/LeftPanel/SelectedHexPanel");
        MarginContainer selectedMargin = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        selectedMargin.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        selectedMargin.OffsetLeft = 8f;
        selectedMargin.OffsetTop = 8f;
        selectedMargin.OffsetRight = -8f;
        selectedMargin.OffsetBottom = -8f;
        selectedPanel.AddChild(selectedMargin);

        VBoxContainer selectedContent = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        selectedContent.AddThemeConstantOverride("separation", 8);
        selectedMargin.AddChild(selectedContent);

        // The preview's factory events are routed here: funding and shares open their screens,
        // while operations requests are applied straight away as game commands.
        _selectionPreview = new SelectionPreview { };
        _selectionPreview.FactoryFundingRequested += OpenFactoryFunding;
        _selectionPreview.FactorySharesRequested += OpenIndustryStock;
        _selectionPreview.FactoryOperationsRequested += ApplyGameCommand;
        selectedContent.AddChild(_selectionPreview);

        // The cycle controls start hidden, and the Stop mouse filter keeps clicks on the arrows
        // from passing through to the preview beneath.
        _selectionCycleControls = new HBoxContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        // Anchored to the preview's bottom-right corner, the offsets give a strip 80 px wide (-88
        // to -8) and 22 px tall (-27 to -5).
        _selectionCycleControls.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        _selectionCycleControls.OffsetLeft = -88f;
        _selectionCycleControls.OffsetTop = -27f;
        _selectionCycleControls.OffsetRight = -8f;
        _selectionCycleControls.OffsetBottom = -5f;
        _selectionCycleControls.AddThemeConstantOverride("separation", 2);
        _selectionPreview.AddChild(_selectionCycleControls);
        _previousSelectionButton = new Button { Text = "<", CustomMinimumSize = new Vector2(18f, 18f), TooltipText = "Previous item in this hex" };
        _nextSelectionButton = new Button { Text = ">", CustomMinimumSize = new Vector2(18f, 18f), TooltipText = "Next item in this hex" };
        _selectionCycleLabel = new Label
        {
            Text = "1 / 1",
            VerticalAlignment = VerticalAlignment.Center,
            CustomMinimumSize = new Vector2(32f, 18f),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _previousSelectionButton.AddThemeFontSizeOverride("font_size", 11);
        _nextSelectionButton.AddThemeFontSizeOverride("font_size", 11);
        _selectionCycleLabel.AddThemeFontSizeOverride("font_size", DisplayConfirmationSeconds);
        GameTheme.ApplyButton(_previousSelectionButton);
        GameTheme.ApplyButton(_nextSelectionButton);
        _selectionCycleControls.AddChild(_previousSelectionButton);
        _selectionCycleControls.AddChild(_selectionCycleLabel);
        _selectionCycleControls.AddChild(_nextSelectionButton);
        // The arrows step one item back or forward through CycleSelection, which handles wrapping
        // at either end.
        _previousSelectionButton.Pressed += () => CycleSelection(-1);
        _nextSelectionButton.Pressed += () => CycleSelection(1);
        _findSelectionButton = new Button
        {
            Text = "⌕",
            TooltipText = "FIND TRAIN\nCentre the map on the selected train.",
            Visible = false,
            CustomMinimumSize = new Vector2(28f, 26f)
        };
        // The three train buttons share the top-right corner, each 28 px wide with 4 px gaps: find
        // at -36 to -8, route edit at -68 to -40, services at -100 to -72.
        _findSelectionButton.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        _findSelectionButton.OffsetLeft = -36f;
        _findSelectionButton.OffsetTop = 128f;
        _findSelectionButton.OffsetRight = -8f;
        _findSelectionButton.OffsetBottom = 34f;
        GameTheme.ApplyButton(_findSelectionButton);
        GameTheme.ApplyButtonPadding(_findSelectionButton, 7, 3);
        _findSelectionButton.Pressed += FindSelectedTrain;
        _selectionPreview.AddChild(_findSelectionButton);

        // The icon is loaded from the project resources and the tooltip comes from the
        // localisation table; like the find button, it starts hidden.
        _serviceSelectionButton = new Button
        {
            Icon = GD.Load<Texture2D>("res://Assets/Icons/service_document.svg"),
            ExpandIcon = true,
            TooltipText = GameLocalization.Text("TRAIN_INFO_OPEN_SERVICES_TOOLTIP"),
            Visible = false,
            CustomMinimumSize = new Vector2(28f, 26f)
        };
        _serviceSelectionButton.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        _serviceSelectionButton.OffsetLeft = -100f;
        _serviceSelectionButton.OffsetTop = 128f;
        _serviceSelectionButton.OffsetRight = -72f;
        _serviceSelectionButton.OffsetBottom = 34f;
        GameTheme.ApplyButton(_serviceSelectionButton);
        GameTheme.ApplyButtonPadding(_serviceSelectionButton, 4, 3);
        _serviceSelectionButton.Pressed += OpenSelectedTrainService;
        _selectionPreview.AddChild(_serviceSelectionButton);
        // This button sits between the services and find buttons and opens route editing on the
        // map for the selected train.
        _routeMapSelectionButton = new Button
        {
            Icon = GD.Load<Texture2D>("res://Assets/Icons/route_map_edit.svg"),
            ExpandIcon = true,
            TooltipText = GameLocalization.Text("TRAIN_ROUTE_EDIT_ON_MAP"),
            Visible = false,
            CustomMinimumSize = new Vector2(28f, 26f)
        };
        _routeMapSelectionButton.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        _routeMapSelectionButton.OffsetLeft = -68f;
        _routeMapSelectionButton.OffsetTop = 128f;
        _routeMapSelectionButton.OffsetRight = -40f;
        _routeMapSelectionButton.OffsetBottom = 34f;
        GameTheme.ApplyButton(_routeMapSelectionButton);
        GameTheme.ApplyButtonPadding(_routeMapSelectionButton, 4, 3);
        _routeMapSelectionButton.Pressed += EditSelectedTrainRouteOnMap;
        _selectionPreview.AddChild(_routeMapSelectionButton);

        // C0 formats with the current culture's currency symbol, unlike the survey dialog, which
        // writes £ explicitly.
        _buildWarehouseButton = new Button
        {
            Text = $"Build Warehouse ({1000m:C0})",
            Visible = false,
            TooltipText = "BUILD WAREHOUSE\nPlace freight storage on the selected\ncompany's completed track."
        };
        GameTheme.ApplyAccentButton(_buildWarehouseButton);
        _buildWarehouseButton.Pressed += OnBuildWarehouseRequested;
        selectedContent.AddChild(_buildWarehouseButton);

        // The station button starts hidden with the build label; OnStationActionRequested handles
        // presses.
        _stationActionButton = new Button
        {
            Text = $"Build Station ({150m:C0})",
            Visible = false
        };
        GameTheme.ApplyAccentButton(_stationActionButton);
        _stationActionButton.Pressed += OnStationActionRequested;
        selectedContent.AddChild(_stationActionButton);

        // The warehouse name editor starts hidden, and separate normal and focus styleboxes give
        // it a brass border while it has focus.
        _warehouseNameEditor = new LineEdit
        {
            Visible = false,
            PlaceholderText = "Warehouse name",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0f, 28f)
        };
        _warehouseNameEditor.AddThemeColorOverride("font_color", GameTheme.Text);
        _warehouseNameEditor.AddThemeColorOverride("font_uneditable_color", GameTheme.MutedText);
        _warehouseNameEditor.AddThemeStyleboxOverride(
            "normal",
            GameTheme.Panel(GameTheme.SurfaceInset, new Color("#2B343A"), 4));
        _warehouseNameEditor.AddThemeStyleboxOverride(
            "focus",
            GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Brass, 4));
        // Pressing Enter or moving focus away both commit the name, so an edit is saved either
        // way.
        _warehouseNameEditor.TextSubmitted += _ => CommitWarehouseName();
        _warehouseNameEditor.FocusExited += CommitWarehouseName;
        selectedContent.AddChild(_warehouseNameEditor);

        // FitContent is off, so the label takes the height given by ExpandFill instead of growing
        // to fit its text.
        _selectedHexText = new RichTextLabel
        {
            Visible = false,
            BbcodeEnabled = true,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            FitContent = false
        };
        GameTheme.ApplyRichText(_selectedHexText);
        selectedContent.AddChild(_selectedHexText);
    }

    /// <summary>
    /// Creates selected company services panel for presentation in the UI.
    /// </summary>
    private void CreateSelectedCompanyServicesPanel()
    {
        // Both nodes are fetched because the new panel is inserted into LeftPanel relative to
        // SelectedHexPanel's position.
        VBoxContainer leftPanel = GetNode<VBoxContainer>("MarginContainer/RootContainer/HBoxContainer/LeftPanel");
        PanelContainer selectedHexPanel = GetNode<PanelContainer>("MarginContainer/RootContainer/HBoxContainer/LeftPanel/SelectedHexPanel");

        // A minimum height of 115 px keeps room for the title and a few rows even when the list is
        // short.
        _selectedCompanyServicesPanel = new PanelContainer
        {
            Visible = true,
            CustomMinimumSize = new Vector2(0f, 115f),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _selectedCompanyServicesPanel.AddThemeStyleboxOverride(
            "panel",
            GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, 7));

        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_top", 7);
        margin.AddThemeConstantOverride("margin_right", 8);
        margin.AddThemeConstantOverride("margin_bottom", 7);
        _selectedCompanyServicesPanel.AddChild(margin);

        VBoxContainer content = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        content.AddThemeConstantOverride("separation", 5);
        margin.AddChild(content);

        _selectedCompanyServicesTitle = new Label
        {
            Text = "Services",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(_selectedCompanyServicesTitle, false, 13);
        _selectedCompanyServicesTitle.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        content.AddChild(_selectedCompanyServicesTitle);

        // Horizontal scrolling is disabled so rows are held to the panel width and only vertical
        // scrolling is possible.
        ScrollContainer scrollContainer = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        // The empty stylebox removes the scroll container's own background so the surrounding
        // panel style shows through.
        scrollContainer.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        content.AddChild(scrollContainer);

        _selectedCompanyServicesList = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _selectedCompanyServicesList.AddThemeConstantOverride("separation", 3);
        scrollContainer.AddChild(_selectedCompanyServicesList);

        // AddChild appends at the end, so MoveChild then puts the panel directly after
        // SelectedHexPanel.
        leftPanel.AddChild(_selectedCompanyServicesPanel);
        leftPanel.MoveChild(_selectedCompanyServicesPanel, selectedHexPanel.GetIndex() + 1);
        // The list is filled at once so the panel does not appear empty before the first selection
        // change.
        RefreshSelectedCompanyServices();
    }

    /// <summary>
    /// Creates selection camera panel for presentation in the UI.
    /// </summary>
    private void CreateSelectionCameraPanel()
    {
        VBoxContainer leftPanel = GetNode<VBoxContainer>("MarginContainer/RootContainer/HBoxContainer/LeftPanel");
        ScrollContainer infoScroll = GetNode<ScrollContainer>("MarginContainer/RootContainer/HBoxContainer/LeftPanel/ScrollContainer");
        _selectionCameraPanel = new SelectionCameraPanel { Visible = false };
        leftPanel.AddChild(_selectionCameraPanel);
        // Placing it right after the services panel gives the order: selected hex, services,
        // camera; this needs the services panel to exist already.
        leftPanel.MoveChild(_selectionCameraPanel, _selectedCompanyServicesPanel.GetIndex() + 1);
        // The panel is given the 3D world view before any of its events are connected.
        _selectionCameraPanel.Initialise(_worldView3D);
        _selectionCameraPanel.FloatingDragRequested += DragFloatingRailcam;
        _selectionCameraPanel.ServiceRequested += OpenTrainService;
        // Deferred, because docking or floating reparents the panel that holds the pressed button.
        _selectionCameraPanel.DockToggleRequested += () => Callable.From(ToggleRailcamDock).CallDeferred();
        // The floating host is created here, after the docked panel has been built and wired.
        CreateFloatingRailcamHost();
        // The info scroll keeps its width but is held to at least 72 px tall, and ExpandFill lets
        // it take whatever height the panels above leave.
        infoScroll.CustomMinimumSize = new Vector2(infoScroll.CustomMinimumSize.X, 72f);
        infoScroll.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
    }
}
