/*
 * Builds the contract board and the selected company's train service rows from the live simulation
 * state. RefreshContractTracker collects the human player's secured private contracts and the
 * watched public contracts. It then compares a text signature against the one from the last
 * rebuild and only clears and re-creates the two row lists when that signature differs. The static
 * factory methods assemble each row from labels, progress bars and theme overrides. The service
 * row methods format train state text and route clicks to SelectTrainWithoutMapJump or
 * OpenTrainService.
 */
using System;
using Godot;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Campaign;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;
using ValteBex.Localization;

namespace ValteBex.UI
{
    public partial class Main : Control
    {
        /// <summary>
        /// Called repeatedly to refresh the board, so the early signature check keeps unchanged
        /// frames from rebuilding every node.
        /// </summary>
        private void RefreshContractTracker()
        {
            // Without the list nodes there is nowhere to put rows, so the whole refresh is
            // skipped.
            if (_contractTrackerPanel == null || _watchedContractTrackerList == null || _privateContractTrackerList == null)
                return;

            var player = GetHumanPlayer();
            // A company counts as the human's when its PresidentId matches the player's Id; with
            // no human player the set is empty and no private contract can match.
            var humanCompanyIds = player == null
                ? []
                : _simulation.State.Companies.Where(company => company.PresidentId == player.Id).Select(company => company.Id).ToHashSet();
            // Private contracts are sorted by the holder's completion percentage, highest first,
            // with ties broken by name; those at 0 or with a non-positive target fall to the end.
            var contracts = _simulation.State.PublicContracts
                .Where(contract => contract.IsSecuredPrivate && contract.SecuredCompanyId is { } companyId && humanCompanyIds.Contains(companyId))
                .OrderByDescending(contract => contract.SecuredCompanyId is { } companyId ? GetContractCompletion(contract, companyId) : 0)
                .ThenBy(contract => contract.Name)
                .ToList();
            // Public rows need three things at once: the contract is not private, it is active in
            // the current year, and its Id is in the player's watch list.
            var watchedIds = player?.WatchedPublicContractIds.ToHashSet() ?? [];
            var publicContracts = _simulation.State.PublicContracts
                .Where(contract => !contract.IsPrivate
                    && contract.IsActive(_simulation.State.CurrentYear)
                    && watchedIds.Contains(contract.Id))
                .OrderByDescending(contract => contract.ProgressByCompanyId.Values.DefaultIfEmpty(0).Max())
                .ThenBy(contract => contract.ExpiresYear)
                .ToList();
            // The company slot is passed as null, so the signature only changes when contract ids,
            // targets, expiry years or per-company progress change; a renamed contract or city
            // alone does not trigger a rebuild.
            var displaySignature = BuildContractTrackerSignature(null, contracts, publicContracts);
            if (displaySignature == _lastContractTrackerSignature)
                return;

            _lastContractTrackerSignature = displaySignature;
            // Both lists are emptied before the visibility check, so a panel hidden because
            // nothing is left does not keep stale rows.
            ClearContractTrackerList(_watchedContractTrackerList);
            ClearContractTrackerList(_privateContractTrackerList);

            _contractTrackerPanel.Visible = contracts.Count > 0 || publicContracts.Count > 0;
            if (!_contractTrackerPanel.Visible)
                return;

            _contractTrackerTitle.Text = "Contract Board";
            if (contracts.Count > 0)
            {
                // At most three private rows are shown even when more contracts are secured.
                foreach (var contract in contracts.Take(3))
                {
                    var companyId = contract.SecuredCompanyId;
                    var company = _simulation.State.Companies.FirstOrDefault(company => company.Id == companyId);
                    // A contract whose securing company is no longer in the company list is
                    // skipped rather than shown without an owner.
                    if (company == null)
                        continue;
                    _privateContractTrackerList.AddChild(CreatePrivateContractTrackerRow(contract, company));
                }
            }
            else
            {
                _privateContractTrackerList.AddChild(CreateContractTrackerEmptyState("No secured private contracts"));
            }

            if (publicContracts.Count > 0)
            {
                foreach (var contract in publicContracts)
                {
                    _watchedContractTrackerList.AddChild(CreatePublicContractTrackerRow(contract, null));
                }
            }
            else
            {
                _watchedContractTrackerList.AddChild(CreateContractTrackerEmptyState("No watched public contracts"));
            }
        }

        /// <summary>
        /// QueueFree defers deletion to the end of the frame, so old children stay in the list next
        /// to newly added rows until then.
        /// </summary>
        private static void ClearContractTrackerList(VBoxContainer list)
        {
            foreach (var child in list.GetChildren())
                child.QueueFree();
        }

        private static Label CreateContractTrackerEmptyState(string text)
        {
            // The 30-pixel minimum height keeps an empty section about as tall as a compact row.
            var label = new Label
            {
                Text = text,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(0, 30),
                VerticalAlignment = VerticalAlignment.Center
            };
            GameTheme.ApplyLabel(label, true, 11);
            return label;
        }

        private static string BuildContractTrackerSignature(Company company,
            IEnumerable<PublicContract> privateContracts,
            IEnumerable<PublicContract> publicContracts)
        {
            static string ContractSignature(PublicContract contract)
            {
                // Pairs are ordered by company key so dictionary enumeration order cannot change
                // the signature; Guid format N writes 32 hex digits without hyphens.
                var progress = string.Join(",", contract.ProgressByCompanyId.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key:N}={pair.Value}"));
                // For example, a contract with target 100, expiry year 12 and two companies at 40
                // and 10 gives "id:100:12:idA=40,idB=10".
                return $"{contract.Id:N}:{contract.TargetQuantity}:{contract.ExpiresYear}:{progress}";
            }

            // A null company makes the leading slot empty; the private and public markers keep a
            // contract moving between sections from producing the same string.
            return $"{company?.Id:N}|private:{string.Join("|", privateContracts.Select(ContractSignature))}|public:{string.Join("|", publicContracts.Select(ContractSignature))}";
        }

        private Button CreateContractTrackerSectionButton(string text, bool showPrivate)
        {
            var button = new Button
            {
                Text = text,
                Flat = true,
                Alignment = HorizontalAlignment.Left,
                CustomMinimumSize = new Vector2(0, 22),
                TooltipText = showPrivate
                    ? "SECURED PRIVATE CONTRACTS\nOpen your private contract commitments."
                    : "PUBLIC CONTRACT WATCH\nOpen active public contract races."
            };
            GameTheme.ApplyButton(button);
            button.AddThemeFontSizeOverride("font_size", 11);
            button.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            // The human player's Id is looked up when the button is pressed, not when it is built,
            // and is passed as null when there is no human player.
            button.Pressed += () => _publicContractsPanel.Open(_simulation.State, GetHumanPlayer()?.Id, showPrivate);
            return button;
        }

        private Control CreatePrivateContractTrackerRow(PublicContract contract, Company company)
        {
            var row = CreateContractTrackerColumn();
            var progress = contract.GetProgress(company.Id);
            // The header's right-hand status is the clamped completion rounded to a whole number,
            // for example 30 of 120 delivered shows "25%".
            row.AddChild(CreateContractTrackerName($"{company.Name} - {contract.Resource} to {GetContractDestinationName(contract)}", $"{GetContractCompletion(contract, company.Id):0}%"));
            row.AddChild(CreateContractTrackerProgressBar(progress, contract.TargetQuantity, GameTheme.CompanyColor(company.Color), true));
            return row;
        }

        private Control CreatePublicContractTrackerRow(PublicContract contract, Company selectedCompany)
        {
            var row = CreateContractTrackerColumn();
            row.AddChild(CreateContractTrackerName($"{contract.Resource} to {GetContractDestinationName(contract)}", $"ends {contract.ExpiresYear}"));
            // Starts from every company with positive progress, whoever owns it.
            var playerCompanyIds = contract.ProgressByCompanyId
                .Where(pair => pair.Value > 0)
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            var humanPlayer = GetHumanPlayer();
            if (humanPlayer != null)
            {
                // TryAdd gives the human's companies a row at 0 without overwriting progress they
                // already have.
                foreach (var company in _simulation.State.Companies.Where(company => company.PresidentId == humanPlayer.Id))
                    playerCompanyIds.TryAdd(company.Id, 0);
            }

            // Ids without a matching company are dropped, then the top four by progress are kept,
            // with name as the tiebreak, so a human company at 0 can be pushed out by four rivals.
            var rows = playerCompanyIds
                .Select(pair => new { Company = _simulation.State.Companies.FirstOrDefault(candidate => candidate.Id == pair.Key), Progress = pair.Value })
                .Where(entry => entry.Company != null)
                .OrderByDescending(entry => entry.Progress)
                .ThenBy(entry => entry.Company.Name)
                .Take(4)
                .ToList();
            foreach (var entry in rows)
            {
                var compactRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                compactRow.AddThemeConstantOverride("separation", 5);
                var name = new Label { Text = entry.Company.Name, CustomMinimumSize = new Vector2(72, 16), ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
                // The second ApplyLabel argument is true for companies whose president is not the
                // human player, the same value the secondary status labels use.
                GameTheme.ApplyLabel(name, humanPlayer?.Id != entry.Company.PresidentId, 10);
                compactRow.AddChild(name);
                compactRow.AddChild(CreateContractTrackerProgressBar(entry.Progress, contract.TargetQuantity, GameTheme.CompanyColor(entry.Company.Color), false));
                // Shows the raw counts, so over-delivery appears as, for example, "150/100" even
                // though the bar stops at full.
                var progress = new Label { Text = $"{entry.Progress}/{contract.TargetQuantity}", CustomMinimumSize = new Vector2(46, 16), HorizontalAlignment = HorizontalAlignment.Right };
                GameTheme.ApplyLabel(progress, true, 10);
                compactRow.AddChild(progress);
                row.AddChild(compactRow);
            }
            return row;
        }

        private static VBoxContainer CreateContractTrackerColumn()
        {
            var row = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            row.AddThemeConstantOverride("separation", 2);
            return row;
        }

        private static Control CreateContractTrackerName(string name, string status)
        {
            // The name label expands and trims with an ellipsis, so a long name shrinks while the
            // status label keeps its width.
            var names = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            var nameLabel = new Label
            {
                Text = name,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                ClipText = true,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
            };
            GameTheme.ApplyLabel(nameLabel, fontSize: 11);
            names.AddChild(nameLabel);
            var statusLabel = new Label
            {
                Text = status,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            GameTheme.ApplyLabel(statusLabel, true, 10);
            names.AddChild(statusLabel);
            return names;
        }

        private static ProgressBar CreateContractTrackerProgressBar(int progress, int target, Color companyColor, bool showPercentage)
        {
            // Used only for the tooltip and left unclamped; a target of 0 or less gives 0 instead
            // of dividing by zero.
            var completion = target <= 0 ? 0 : 100.0 * progress / target;
            var bar = new ProgressBar
            {
                MinValue = 0,
                MaxValue = Math.Max(1, target),
                Value = Math.Min(progress, target),
                ShowPercentage = showPercentage,
                CustomMinimumSize = new Vector2(0, showPercentage ? 18 : 12),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                TooltipText = $"PROGRESS\n{progress} of {target} delivered ({completion:0}%)."
            };
            bar.AddThemeStyleboxOverride("background", GameTheme.Panel(new Color("#171C1F"), new Color("#354047"), 3, 1));
            bar.AddThemeStyleboxOverride("fill", GameTheme.Panel(companyColor.Darkened(0.18f), companyColor.Lightened(0.15f), 3, 1));
            bar.AddThemeFontSizeOverride("font_size", 10);
            return bar;
        }

        private static double GetContractCompletion(PublicContract contract, Guid companyId)
        {
            // Unlike the bar tooltip, this result is clamped to 0 through 100 and feeds both the
            // private sort order and the header percentage.
            return contract.TargetQuantity <= 0
                ? 0
                : Math.Clamp(100.0 * contract.GetProgress(companyId) / contract.TargetQuantity, 0, 100);
        }

        private string GetContractDestinationName(PublicContract contract)
        {
            // Falls back to "Unknown" when the destination city id matches no city in the world.
            return _simulation.State.World.Cities.FirstOrDefault(city => city.Id == contract.DestinationCityId)?.Name
                ?? "Unknown";
        }

        private Button CreateSelectedCompanyServiceRow(CompanyTrain train, TrainRoute route)
        {
            // The button is drawn as selected when the persistent selection is this same train.
            var selected = _selectedPersistentItem?.Kind == HexSelectionKind.Train
                && _selectedPersistentItem.EntityId == train.Id;
            var button = new Button
            {
                Text = FormatServiceRowText(train, route),
                TooltipText = FormatServiceTooltip(train, route),
                CustomMinimumSize = new Vector2(0, 30),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                Alignment = HorizontalAlignment.Left,
                ClipText = true
            };
            GameTheme.ApplyButton(button, selected);
            if (train.HasCargoBuyerWarning)
                button.AddThemeColorOverride("font_color", GameTheme.Danger);
            button.AddThemeFontSizeOverride("font_size", 11);
            GameTheme.ApplyButtonPadding(button, 10, 3);
            // Selection runs on both button-down and release, so the row reacts as soon as the
            // mouse goes down and again on Pressed.
            button.ButtonDown += () => SelectTrainWithoutMapJump(train.Id);
            button.Pressed += () => SelectTrainWithoutMapJump(train.Id);
            button.GuiInput += inputEvent =>
            {
                // Only a left double-click opens the service details; marking the input handled
                // stops the event from going on to other controls.
                if (inputEvent is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true, DoubleClick: true })
                {
                    OpenTrainService(train.Id);
                    GetViewport().SetInputAsHandled();
                }
            };
            return button;
        }

        private string FormatServiceRowText(CompanyTrain train, TrainRoute route)
        {
            // The "!" prefix mirrors the red font colour so a warning stays visible even when the
            // text is clipped.
            var attention = train.HasCargoBuyerWarning ? "! " : "";
            var name = GetTrainDisplayName(train);
            var state = GetTrainRunStateLabel(train);
            var direction = GetTrainDirectionText(train, route);
            var load = FormatTrainLoadSummary(train);
            return $"{attention}{name} | {state} | {direction} | {load}";
        }

        private string FormatServiceTooltip(CompanyTrain train, TrainRoute route)
        {
            var detail = $"{GetTrainDisplayName(train).ToUpperInvariant()}\n" +
                $"State: {FormatTrainOperationalState(train)}\n" +
                $"Route: {GetTrainDirectionText(train, route)}\n" +
                $"Load: {FormatTrainLoadSummary(train)}\n" +
                "Double-click to open service details.";
            // The last load warning is appended only while the buyer warning is active.
            return train.HasCargoBuyerWarning
                ? detail + "\nATTENTION: " + train.LastLoadWarning
                : detail;
        }

        private static string GetTrainRunStateLabel(CompanyTrain train)
        {
            // Checks run in priority order: missing buyer, then traffic stop, then any traffic
            // message, then the plain run state. A traffic speed multiplier of 0.01 or less is
            // treated as a halt, not a slowdown.
            return train.HasCargoBuyerWarning
                ? "Stopped - no buyer"
                : train.IsStoppedByTraffic
                    ? "Waiting for a clear track"
                    : !string.IsNullOrWhiteSpace(train.TrafficMessage)
                        ? (train.TrafficSpeedMultiplier <= 0.01f ? "Waiting for path" : "Traffic delay")
                        : train.RunState switch
                        {
                            TrainRunState.PositioningToRouteStart => "Positioning",
                            TrainRunState.LoadingUnloading => "Loading",
                            TrainRunState.Running => "Running",
                            TrainRunState.Problem => "Problem",
                            _ => train.RunState.ToString()
                        };
        }

        private static string FormatTrainOperationalState(CompanyTrain train)
        {
            // The train status is appended only when it is not Active, for example "Running | "
            // followed by the status name.
            return train.HasCargoBuyerWarning
                ? "Stopped - no cargo buyer"
                : train.Status == TrainStatus.Active
                    ? train.RunState.ToString()
                    : $"{train.RunState} | {train.Status}";
        }

        private string GetTrainDisplayName(CompanyTrain train)
        {
            // Prefers the train's own name, then its type's name from the type table, and finally
            // the raw type id; whichever is chosen goes through DomainText.
            return GameLocalization.DomainText(!string.IsNullOrWhiteSpace(train.Name)
                ? train.Name
                : _simulation.State.TrainTypes.TryGetValue(train.TrainTypeId, out var trainType)
                    ? trainType.Name
                    : train.TrainTypeId);
        }

        private void SelectTrainWithoutMapJump(Guid trainId)
        {
            // A train id that is no longer in the state is ignored.
            var train = _simulation.State.CompanyTrains.FirstOrDefault(candidate => candidate.Id == trainId);
            if (train == null)
                return;

            _dismissedRailcamTarget = null;
            var service = _simulation.State.TrainServices.FirstOrDefault(candidateService => candidateService.Id == train.AssignedServiceId);
            // The route is resolved through the train's assigned service; without a service or
            // route the currently selected hex is kept.
            var serviceRoute = service == null
                ? null
                : _simulation.State.TrainRoutes.FirstOrDefault(route => route.Id == service.TrainRouteId);
            var currentHex = serviceRoute == null
                ? _selectedHex
                : GetTrainCurrentHex(train, serviceRoute) ?? _selectedHex;
            // The selected hex and the cycle anchor are only overwritten when a hex is known,
            // while the cycle index is reset on every call.
            if (currentHex.HasValue)
            {
                _selectedHex = currentHex.Value;
                _selectedCycleHex = currentHex.Value;
            }
            _selectedCycleIndex = 0;
            // The persistent item is set before the refresh calls, which read it to highlight the
            // selected train row.
            _selectedPersistentItem = new HexSelectionItem(HexSelectionKind.Train, train.Id, GetTrainSelectionLabel(train));
            SelectTrainCompany(train);
            RefreshSelectedHex();
            RefreshSelectedCompanyServices();
        }

        /// <summary>
        /// Decides whether the human player sees an upgrade draft.
        /// </summary>
        private bool IsHumanVisibleUpgradeDraft(LegacyUpgradeDraft draft)
        {
            // A draft with no company is visible only in a roguelike campaign.
            if (draft.CompanyId == null)
                return _simulation.State.IsRoguelikeCampaign;
            var company = _simulation.State.Companies.FirstOrDefault(company => company.Id == draft.CompanyId.Value);
            // A company id that matches no company hides the draft.
            return company != null && HumanPlayerIsPresident(company);
        }
    }
}
