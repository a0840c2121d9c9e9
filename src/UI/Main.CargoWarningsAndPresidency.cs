/*
 * Builds three parts of the main screen from simulation state. The first is a warning dialog for a
 * stopped train that belongs to a company the human presides over and whose cargo has no buyer.
 * The second reports presidencies the human has won or lost by comparing each company's president
 * against a stored baseline. The third is a company services list that is rebuilt only when a
 * signature string built from the same state changes. The dialog reference and the sets of
 * acknowledged and suppressed train ids persist between checks and decide whether a warning is
 * shown again.
 */
using Godot;
using Godot.Collections;
using System;
using System.Linq;
using System.Text.Json;
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Diagnostics;
using ValteBex.Economy;
using ValteBex.Saving;
using ValteBex.Trains;

namespace ValteBex.UI;

public partial class Main
{
    private void ShowNoBuyerCargoWarningIfNeeded()
    {
        // Returns early before the game starts, while trailer capture options are set, or while a
        // warning dialog is already open, so at most one of these dialogs exists at a time.
        if (!_gameStarted || _trailerCaptureOptions is not null || _cargoWarningDialog is not null) return;
        // Drops acknowledged ids whose train is gone or no longer warns. If the same train warns
        // again later, it gets a fresh dialog.
        _acknowledgedCargoWarningTrainIds.RemoveWhere(trainId => _simulation.State.CompanyTrains.All(train => train.Id != trainId || !train.HasCargoBuyerWarning));
        // Suppression is pruned the same way, so "Don't warn again" lasts only until that train's
        // current warning clears.
        _suppressedCargoWarningTrainIds.RemoveWhere(trainId => _simulation.State.CompanyTrains.All(train => train.Id != trainId || !train.HasCargoBuyerWarning));
        var human = GetHumanPlayer();
        if (human is null) return;
        // Both locals are nullable because FirstOrDefault on a value tuple yields (null, null)
        // when nothing matches, and that is checked just below.
        CompanyTrain? train = null;
        Company? company = null;
        (train, company) = _simulation.State.CompanyTrains
            .Select(candidate => (Train: candidate, Company: _simulation.State.Companies.FirstOrDefault(item => item.Id == candidate.CompanyId)))
            .FirstOrDefault(item => item.Train.HasCargoBuyerWarning && item.Company?.PresidentId == human.Id && !_suppressedCargoWarningTrainIds.Contains(item.Train.Id) && !_acknowledgedCargoWarningTrainIds.Contains(item.Train.Id));
        // No train owned by a company the human presides over is currently warning, or every such
        // train is suppressed or already acknowledged.
        if (train is null || company is null) return;
        // Sums quantities per load type across non-empty carriages. For example, two Goods
        // carriages holding 12 and 3.5 become "Goods 15.5", because the format shows at most one
        // decimal place. A non-empty load is assumed to have a load type.
        var cargoSummary = train.LoadsByCarriageId.Values.Where(load => !load.IsEmpty).GroupBy(load => load.LoadType!.Value)
            .Select(group => $"{FormatCargoWarningLoadType(group.Key)} {group.Sum(load => load.Quantity):0.#}")
            .ToList();
        // If every carriage is empty, the summary list is empty and this fixed text is used
        // instead.
        var cargoText = cargoSummary.Count > 0 ? string.Join("  |  ", cargoSummary) : "Cargo remains aboard";
        // The popup size used below, 580 by 440, lies inside these minimum and maximum bounds.
        var dialog = new Window
        {
            Title = "Service stopped - no cargo buyer",
            Transient = true,
            Exclusive = false,
            Unresizable = true,
            MinSize = new Vector2I(520, 390),
            MaxSize = new Vector2I(620, 500)
        };
        var root = new PanelContainer();
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#10161D"), GameTheme.Brass, 7));
        dialog.AddChild(root);
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 18);
        margin.AddThemeConstantOverride("margin_top", 14);
        margin.AddThemeConstantOverride("margin_right", 18);
        margin.AddThemeConstantOverride("margin_bottom", 14);
        root.AddChild(margin);
        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", 9);
        margin.AddChild(content);
        // The local helper appends each label to the content box in call order, so the order of
        // the Add calls is the on-screen order. Sizes of 13 or less pass true as the second
        // ApplyLabel argument.
        Label Add(string text, Color color, int size)
        {
            var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            GameTheme.ApplyLabel(label, size <= 13, size);
            label.AddThemeColorOverride("font_color", color);
            content.AddChild(label);
            return label;
        }
        Add($"{train.Name}  |  {company.Name}", GameTheme.BrassBright, 16);
        Add($"CARGO ABOARD   {cargoText}", GameTheme.Text, 13);
        // Shows the train's own load warning in a danger-styled box placed between the header
        // labels and the guidance text.
        var messageBackground = new PanelContainer();
        messageBackground.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#241719"), GameTheme.Danger, 4));
        var messageMargin = new MarginContainer();
        messageMargin.AddThemeConstantOverride("margin_left", 10);
        messageMargin.AddThemeConstantOverride("margin_top", 7);
        messageMargin.AddThemeConstantOverride("margin_right", 10);
        messageMargin.AddThemeConstantOverride("margin_bottom", 7);
        messageBackground.AddChild(messageMargin);
        var message = new Label { Text = train.LastLoadWarning, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(message, false, 13);
        message.AddThemeColorOverride("font_color", new Color("#F0A09A"));
        messageMargin.AddChild(message);
        content.AddChild(messageBackground);
        Add("Cargo remains aboard and the service is safely stopped. Nothing was sold or discarded.", GameTheme.Success, 12);
        Add("CHOOSE WHAT HAPPENS NEXT", GameTheme.Brass, 12);
        // The decimal 0.40 is formatted as a whole-number percentage under the current culture,
        // for example 40%.
        Add("Review Service lets you redirect the cargo or change its carriage orders.\nContinue completes every valid transfer at this stop, keeps rejected cargo aboard, then departs for the next stop.\n" + $"You can also leave the train stopped and later dump cargo for {0.40m:P0} recovery.", GameTheme.Text, 12);
        // The spacer expands vertically so the action row and the checkbox sit at the bottom of
        // the window.
        var spacer = new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        content.AddChild(spacer);
        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        actions.AddThemeConstantOverride("separation", 8);
        content.AddChild(actions);
        var reviewButton = new Button { Text = "Review Service" };
        GameTheme.ApplyButtonPadding(reviewButton);
        actions.AddChild(reviewButton);
        var stopButton = new Button { Text = "Leave Stopped" };
        GameTheme.ApplyButtonPadding(stopButton);
        actions.AddChild(stopButton);
        var continueButton = new Button { Text = "Continue to Next Stop" };
        GameTheme.ApplyAccentButton(continueButton);
        GameTheme.ApplyButtonPadding(continueButton);
        actions.AddChild(continueButton);
        // The checkbox is read only when the dialog closes, so ticking it applies to whichever
        // action closes the dialog.
        var suppressCheckBox = new CheckBox { Text = $"Don't warn again for {train.Name}", ButtonPressed = false, SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        suppressCheckBox.AddThemeColorOverride("font_color", GameTheme.MutedText);
        suppressCheckBox.AddThemeColorOverride("font_hover_color", GameTheme.Text);
        suppressCheckBox.AddThemeFontSizeOverride("font_size", 12);
        content.AddChild(suppressCheckBox);
        // This flag is shared by every handler below, so a second click, or a close request after
        // an action, does nothing.
        var closed = false;

        // This is the single exit path. The acknowledgement, and suppression if requested, are
        // recorded before the dialog is freed, so the next check already skips this train.
        void CloseAndSuppressIfRequested()
        {
            // Repeat calls are ignored, so ids are added and the suppression event is logged at
            // most once.
            if (closed) return;
            closed = true;
            _acknowledgedCargoWarningTrainIds.Add(train.Id);

            if (suppressCheckBox.ButtonPressed)
            {
                _suppressedCargoWarningTrainIds.Add(train.Id);
                PlaytestLog.RecordNotification(_simulation.State, "cargo_warning_suppressed", "cargo_warning_dialog", "suppressed_train_warning", new { train.Id, TrainName = train.Name, CompanyId = company.Id }, null);
            }

            dialog.QueueFree();
            _cargoWarningDialog = null;
        }

        // This handler serves both the Leave Stopped button and the window close request. Closing
        // the window therefore counts as leaving the train stopped and still acknowledges the
        // warning.
        void LeaveStopped()
        {
            if (closed) return;
            PlaytestLog.RecordNotification(_simulation.State, "cargo_buyer_warning", "cargo_warning_dialog", "left_train_stopped", new { train.Id, TrainName = train.Name, CompanyId = company.Id }, null);
            CloseAndSuppressIfRequested();
            // The message is added after the dialog closes and repeats the cargo summary computed
            // above.
            AddGameMessage($"{train.Name} is stopped with {cargoText} aboard. It will not depart until you sell or dump the cargo or provide a valid transfer.");
        }
        // Closes the dialog first, then opens the service view for this train so its orders can be
        // changed.
        reviewButton.Pressed += () =>
        {
            if (closed) return;
            PlaytestLog.RecordNotification(_simulation.State, "cargo_buyer_warning", "cargo_warning_dialog", "opened_service_panel", new { train.Id, TrainName = train.Name, CompanyId = company.Id, ResumesNextStop = true }, null);
            CloseAndSuppressIfRequested();
            OpenTrainService(train.Id);
        };
        stopButton.Pressed += LeaveStopped;
        continueButton.Pressed += () =>
        {
            if (closed) return;
            PlaytestLog.RecordNotification(_simulation.State, "cargo_buyer_warning", "cargo_warning_dialog", "continued_to_next_stop", new { train.Id, TrainName = train.Name, CompanyId = company.Id }, null);
            CloseAndSuppressIfRequested();
            // The continue command is issued for the train's company, which the human presides
            // over. The panel is refreshed right after so that it reflects the new run state.
            ApplyGameCommand(new ContinueTrainAfterCargoWarningCommand(company.Id, train.Id));
            Refresh();
        };
        // Routes the title-bar close through the same path as Leave Stopped, so no exit skips
        // acknowledgement.
        dialog.CloseRequested += LeaveStopped;
        AddChild(dialog);
        // The reference is stored only after the window is in the tree. While it stays non-null,
        // no other warning dialog is built.
        _cargoWarningDialog = dialog;
        dialog.PopupCentered(new Vector2I(580, 440));
        PlaytestLog.RecordNotification(_simulation.State, "cargo_buyer_warning", "cargo_warning_dialog", "shown_dialog", new { train.Id, CompanyId = company.Id, train.LastLoadWarning }, null);
    }

    /// <summary>
    /// Load types not named here are shown by their enum name.
    /// </summary>
    private static string FormatCargoWarningLoadType(CarriageLoadType loadType) => loadType switch
    {
        CarriageLoadType.Passenger => "Passengers",
        CarriageLoadType.Goods => "Goods",
        CarriageLoadType.Products => "Products",
        _ => loadType.ToString()
    };

    /// <summary>
    /// The first call after the game starts only records a baseline and reports nothing. Later
    /// calls compare each company's current president with the stored one, then replace the stored
    /// values.
    /// </summary>
    private void CheckForLocalPresidencyChanges()
    {
        if (!_gameStarted) return;
        // ToDictionary throws if two companies share an id.
        var currentPresidents = _simulation.State.Companies.ToDictionary(company => company.Id, company => company.PresidentId);
        if (!_presidencyBaselineEstablished)
        {
            _knownPresidentByCompanyId.Clear();
            foreach (var pair in currentPresidents) _knownPresidentByCompanyId[pair.Key] = pair.Value;
            _presidencyBaselineEstablished = true;
            return;
        }
        var human = GetHumanPlayer();
        if (human is not null)
        {
            foreach (var company in _simulation.State.Companies)
            {
                // Only companies already in the baseline can trigger a notice, so a company that
                // appears between checks is recorded silently.
                if (_knownPresidentByCompanyId.TryGetValue(company.Id, out var previousPresidentId) && previousPresidentId != human.Id && company.PresidentId == human.Id)
                {
                    _celebrationPanel.ShowPresidency(company.Name, GameTheme.CompanyColor(company.Color));
                    AddGameMessage($"Congratulations! You are now president of {company.Name}.");
                }
                else if (_knownPresidentByCompanyId.TryGetValue(company.Id, out previousPresidentId) && previousPresidentId == human.Id && company.PresidentId != human.Id)
                {
                    // A null president gives "No shareholder". A president id with no matching
                    // player gives "Another shareholder".
                    var winnerName = company.PresidentId is { } winnerId ? _simulation.State.Players.FirstOrDefault(player => player.Id == winnerId)?.Name ?? "Another shareholder" : "No shareholder";
                    _celebrationPanel.ShowPresidencyLost(company.Id, company.Name, winnerName, GameTheme.CompanyColor(company.Color));
                    AddGameMessage($"You lost the presidency of {company.Name} to {winnerName}.");
                }
            }
        }
        // The baseline is replaced even when there is no human player, so changes seen in that
        // state are never reported later.
        _knownPresidentByCompanyId.Clear();
        foreach (var pair in currentPresidents) _knownPresidentByCompanyId[pair.Key] = pair.Value;
    }

    /// <summary>
    /// The OK button frees the dialog and returns to the start menu. Cancel and the window close
    /// both just free it, so play continues.
    /// </summary>
    private void ConfirmRestartAfterPresidencyLoss()
    {
        var dialog = new RailConfirmationDialog
        {
            Title = ValteBex.Localization.GameLocalization.Text("CELEBRATION_RESTART_TITLE"),
            DialogText = ValteBex.Localization.GameLocalization.Text("CELEBRATION_RESTART_MESSAGE"),
            MinSize = new Vector2I(520, 220),
            Exclusive = true
        };
        dialog.GetOkButton().Text = ValteBex.Localization.GameLocalization.Text("Return to Menu");
        dialog.GetCancelButton().Text = ValteBex.Localization.GameLocalization.Text("CELEBRATION_KEEP_PLAYING");
        dialog.Confirmed += () =>
        {
            dialog.QueueFree();
            ReturnToStartMenu();
        };
        dialog.Canceled += dialog.QueueFree;
        dialog.CloseRequested += dialog.QueueFree;
        AddChild(dialog);
        dialog.PopupCentered(new Vector2I(520, 220));
    }

    /// <summary>
    /// Records current presidents directly from state, so a following
    /// CheckForLocalPresidencyChanges call compares against this moment instead of reporting older
    /// changes.
    /// </summary>
    private void EstablishPresidencyBaseline()
    {
        _knownPresidentByCompanyId.Clear();
        foreach (var company in _simulation.State.Companies) _knownPresidentByCompanyId[company.Id] = company.PresidentId;
        _presidencyBaselineEstablished = true;
    }

    /// <summary>
    /// The pending flag and the elapsed timer are reset before the full serialized state is sent.
    /// </summary>
    private void BroadcastMultiplayerSnapshot()
    {
        _multiplayerSnapshotPending = false;
        _multiplayerSnapshotElapsed = 0;
        _multiplayerLobbyNetwork.BroadcastState(GameSaveJson.SerializeState(_simulation.State));
    }

    private bool TryShowPendingLegacyUpgradeDraft()
    {
        // Shows nothing while an upgrade overlay or a scenario briefing overlay is present, or
        // when no drafts are pending.
        if (_legacyUpgradeOverlay is not null || GetNodeOrNull<Control>("ScenarioBriefingOverlay") is not null || _simulation.State.PendingLegacyUpgradeDrafts.Count == 0) return false;
        // Only the first draft the human may see is shown. The method returns true only in that
        // case.
        var draft = _simulation.State.PendingLegacyUpgradeDrafts.FirstOrDefault(IsHumanVisibleUpgradeDraft);
        if (draft is null) return false;
        ShowLegacyUpgradeDraft(draft);
        return true;
    }

    private void RefreshSelectedCompanyServices()
    {
        // Does nothing until all three panel nodes exist.
        if (_selectedCompanyServicesPanel is null || _selectedCompanyServicesTitle is null || _selectedCompanyServicesList is null) return;
        var signature = BuildServicePanelSignature();
        // When the signature is unchanged, the existing rows are kept instead of being freed and
        // recreated on every refresh.
        if (signature == _lastServicePanelSignature) return;
        _lastServicePanelSignature = signature;
        // QueueFree is deferred, so the old rows leave the list after this frame and not at once.
        foreach (Node child in _selectedCompanyServicesList.GetChildren()) child.QueueFree();
        var company = GetServicePanelCompany();
        if (company is null)
        {
            _selectedCompanyServicesPanel.Visible = true;
            _selectedCompanyServicesTitle.Text = "Services";
            AddSelectedCompanyServicesEmptyState("No company selected");
            return;
        }
        _selectedCompanyServicesPanel.Visible = true;
        _selectedCompanyServicesTitle.Text = $"{ValteBex.Localization.GameLocalization.Text("Services")} - {ValteBex.Localization.GameLocalization.DomainText(company.Name)}";
        var services = _simulation.State.TrainServices.Where(service => service.CompanyId == company.Id)
            .Select(service =>
            {
                var train = _simulation.State.CompanyTrains.FirstOrDefault(item => item.Id == service.CompanyTrainId);
                var route = _simulation.State.TrainRoutes.FirstOrDefault(item => item.Id == service.TrainRouteId);
                return new { Service = service, Train = train, Route = route };
            })
            .Where(item => item.Train is not null && (item.Service.IsEnabled || item.Train.HasCargoBuyerWarning))
            .OrderBy(item => GetTrainDisplayName(item.Train!))
            .ToList();
        if (services.Count == 0)
        {
            AddSelectedCompanyServicesEmptyState("No services running");
            return;
        }
        // The filter above guarantees Train is non-null here. The route may be null when no route
        // matches the service.
        foreach (var item in services) _selectedCompanyServicesList.AddChild(CreateSelectedCompanyServiceRow(item.Train!, item.Route));
    }

    private string BuildServicePanelSignature()
    {
        var company = GetServicePanelCompany();
        if (company is null) return "none";
        // The selected train id is part of the signature, so selecting a different train forces a
        // rebuild.
        var currentSelectionId = _selectedPersistentItem is { Kind: HexSelectionKind.Train, EntityId: { } trainId } ? trainId.ToString() : "none";
        // Services are ordered by id so that the joined signature does not depend on collection
        // order.
        var serviceSignatures = _simulation.State.TrainServices
            .Where(service => service.CompanyId == company.Id)
            .OrderBy(service => service.Id)
            .Select(service =>
            {
                var train = _simulation.State.CompanyTrains.FirstOrDefault(item => item.Id == service.CompanyTrainId);
                var route = _simulation.State.TrainRoutes.FirstOrDefault(item => item.Id == service.TrainRouteId);
                // A service without a train still contributes a stable entry, so its later
                // appearance or removal changes the signature.
                if (train is null) return $"{service.Id}:missing";
                // Loads are ordered by carriage key so that dictionary ordering cannot change the
                // string when the cargo has not changed.
                var loads = string.Join(",", train.LoadsByCarriageId.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key}:{pair.Value.LoadType}:{pair.Value.Quantity}"));
                // A change in any field joined here, including the load warning, the stop index
                // and the leg index, rebuilds the panel.
                return $"{service.Id}:{service.IsRunning}:{train.Id}:{train.Name}:{train.Status}:{train.RunState}:{train.LastLoadWarning}:{train.CurrentStopIndex}:{train.CurrentLegIndex}:{route?.Name}:{loads}";
            });
        // Example: company 7 with no train selected and one service gives "7|none|" followed by
        // that service's entry.
        return $"{company.Id}|{currentSelectionId}|{string.Join("|", serviceSignatures)}";
    }

    private void AddSelectedCompanyServicesEmptyState(string text)
    {
        var empty = new Label { Text = text, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        GameTheme.ApplyLabel(empty, true, 12);
        // The list is assumed non-null. The only calls are in RefreshSelectedCompanyServices,
        // after its null check.
        _selectedCompanyServicesList!.AddChild(empty);
    }

    /// <summary>
    /// Picks the company in this order: the explicitly selected company, the selected train's
    /// company, a company with an enabled service that the human presides over, any company with an
    /// enabled service, any company the human presides over, then the first company. The result is
    /// null only when there are no companies.
    /// </summary>
    private Company? GetServicePanelCompany()
    {
        if (_selectedCompanyId is { } selectedCompanyId)
        {
            var selected = _simulation.State.Companies.FirstOrDefault(company => company.Id == selectedCompanyId);
            if (selected is not null) return selected;
        }
        // This branch is reached only if the selected company id is unset or no longer matches a
        // company.
        if (_selectedPersistentItem is { Kind: HexSelectionKind.Train, EntityId: { } selectedTrainId })
        {
            var train = _simulation.State.CompanyTrains.FirstOrDefault(candidate => candidate.Id == selectedTrainId);
            var trainCompany = train is null ? null : _simulation.State.Companies.FirstOrDefault(company => company.Id == train.CompanyId);
            if (trainCompany is not null) return trainCompany;
        }
        var human = GetHumanPlayer();
        var playerCompany = human is null ? null : _simulation.State.Companies.FirstOrDefault(company => company.PresidentId == human.Id && _simulation.State.TrainServices.Any(service => service.CompanyId == company.Id && service.IsEnabled));
        if (playerCompany is not null) return playerCompany;
        var serviceCompany = _simulation.State.Companies.FirstOrDefault(company => _simulation.State.TrainServices.Any(service => service.CompanyId == company.Id && service.IsEnabled));
        if (serviceCompany is not null) return serviceCompany;
        return human is null ? _simulation.State.Companies.FirstOrDefault() : _simulation.State.Companies.FirstOrDefault(company => company.PresidentId == human.Id) ?? _simulation.State.Companies.FirstOrDefault();
    }
}
