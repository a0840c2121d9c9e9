/*
 * Turns the scenario script's pending requests and current stage into UI behaviour: tutorial
 * window placement, pause and resume, camera focus, and pulsing highlight frames around the
 * controls the active task points at. The Consume methods read one-shot requests from the scenario
 * progress state and clear them, so each request takes effect once. RefreshScenarioGuidance builds
 * a dictionary of UI flags and finds the first incomplete task of the current stage. It resolves
 * that task's guidance entries to controls and hands them to ApplyTutorialGuidanceTargets, which
 * rebuilds frames only when the set of target instance ids changes. OnSimulationChanged reacts to
 * each simulation change with warnings, autosave, snapshot marking and a Refresh.
 */
using Godot;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace ValteBex.UI;

public partial class Main : Control
{
    /// <summary>
    /// Moves the tutorial window to the side or corner named by a pending scenario request,
    /// animating over 0.24 seconds. When the window is null or freed, the method returns before
    /// clearing the request, so the request stays pending and is applied on a later call.
    /// </summary>
    private void ConsumeScenarioTutorialPanelPosition()
    {
        var progress = _simulation.State.ScenarioScriptProgress;
        if (progress.PendingTutorialPanelPosition is not { } position
            || _tutorialWindow is null
            || !GodotObject.IsInstanceValid(_tutorialWindow))
        {
            return;
        }

        // Clearing the request before animating makes it one-shot; a later call with no new
        // request returns at the guard above.
        progress.PendingTutorialPanelPosition = null;
        var viewport = GetViewport().GetVisibleRect().Size;
        var windowSize = (Vector2)_tutorialWindow.Size;
        // right and bottom are the largest positions that still leave an 8-pixel margin. Max(8,
        // ...) keeps both at 8 or more when the window is larger than the viewport, so the Clamp
        // calls below always get min <= max. Example: viewport width 1280 and window width 400
        // give right = 1280 - 400 - 8 = 872.
        var right = Mathf.Max(8, viewport.X - windowSize.X - 8);
        var bottom = Mathf.Max(8, viewport.Y - windowSize.Y - 8);
        var currentPosition = (Vector2)_tutorialWindow.Position;
        // Left edge for the fallback case: 12 pixels past the right side of the left panel when
        // that node exists, otherwise the plain 8-pixel margin.
        var mapLeft = 8f;
        if (GetNodeOrNull<Control>("MarginContainer/RootContainer/HBoxContainer/LeftPanel") is { } leftPanel)
        {
            mapLeft = leftPanel.GlobalPosition.X + leftPanel.Size.X + 12;
        }

        // Left and Right keep the window's current vertical position, the Top cases use y = 52,
        // and BottomLeft sits 108 pixels in and 100 pixels above the bottom limit. Any other enum
        // value lands at the top of the map area.
        var targetPosition = position switch
        {
            TutorialPanelPosition.Left => new Vector2(8, currentPosition.Y),
            TutorialPanelPosition.Right => new Vector2(right, currentPosition.Y),
            TutorialPanelPosition.TopLeft => new Vector2(8, 52),
            TutorialPanelPosition.TopRight => new Vector2(right, 52),
            TutorialPanelPosition.BottomLeft => new Vector2(108, bottom - 100),
            TutorialPanelPosition.BottomRight => new Vector2(right, bottom),
            _ => new Vector2(mapLeft, 52)
        };
        // Clamping keeps every case on screen. For example, BottomLeft on a short viewport where
        // bottom - 100 falls below 8 ends up at y = 8.
        targetPosition.X = Mathf.Clamp(targetPosition.X, 8, right);
        targetPosition.Y = Mathf.Clamp(targetPosition.Y, 8, bottom);
        // Killing the previous tween stops two position animations from writing to the window at
        // the same time when requests arrive in quick succession.
        _tutorialPositionTween?.Kill();
        _tutorialPositionTween = CreateTween()
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);
        // The tween interpolates a Vector2 and rounds each step to the window's integer position.
        // The validity check inside the callback covers a window that is freed while the animation
        // is still running.
        _tutorialPositionTween.TweenMethod(
            Callable.From<Vector2>(value =>
            {
                if (_tutorialWindow is not null && GodotObject.IsInstanceValid(_tutorialWindow))
                {
                    _tutorialWindow.Position = new Vector2I(
                        Mathf.RoundToInt(value.X),
                        Mathf.RoundToInt(value.Y));
                }
            }),
            currentPosition,
            targetPosition,
            0.24);
    }

    /// <summary>
    /// A forced pause takes priority over a pending resume. While ForceGamePaused is set, the time
    /// scale is held at 0 and PendingGameResume is left untouched, so a queued resume takes effect
    /// only after the forced pause is lifted.
    /// </summary>
    private void ConsumeScenarioTimeControl()
    {
        var progress = _simulation.State.ScenarioScriptProgress;
        if (progress.ForceGamePaused)
        {
            // The status bar is refreshed only when the scale actually changes, not on every call
            // while the pause is held.
            if (_timeScale != 0)
            {
                _timeScale = 0;
                RefreshStatusBar();
            }

            return;
        }

        if (!progress.PendingGameResume)
        {
            return;
        }

        progress.PendingGameResume = false;
        // Resumes at the last non-zero speed. When none is recorded (value 0 or less), it falls
        // back to 1.
        SetTimeScale(_lastNonPausedTimeScale > 0 ? _lastNonPausedTimeScale : 1);
    }

    /// <summary>
    /// Looks up the requested focus name case-insensitively among cities and then factories. A city
    /// wins when both have the same name. An empty or whitespace name means there is no request.
    /// </summary>
    private void ConsumeScenarioCameraFocus()
    {
        var progress = _simulation.State.ScenarioScriptProgress;
        var focus = progress.PendingCameraFocus;
        if (string.IsNullOrWhiteSpace(focus))
        {
            return;
        }

        // The focus and preserve-zoom requests are cleared before the lookup, so a name that
        // matches nothing is dropped rather than retried. PendingCameraSelect is still left set on
        // that early-return path.
        progress.PendingCameraFocus = "";
        bool preserveZoom = progress.PendingCameraPreserveZoom;
        progress.PendingCameraPreserveZoom = false;
        var city = _simulation.State.World.Cities
            .FirstOrDefault(candidate => string.Equals(
                candidate.Name, focus, StringComparison.OrdinalIgnoreCase));
        var factory = _simulation.State.World.Factories
            .FirstOrDefault(candidate => string.Equals(
                candidate.Name, focus, StringComparison.OrdinalIgnoreCase));
        if ((city?.Location ?? factory?.Location) is not { } focusLocation)
        {
            return;
        }

        // A select request is honoured only for cities: it selects the city on the map instead of
        // running the camera transition. For a factory, the flag is cleared and the plain focus
        // below is used.
        if (progress.PendingCameraSelect && city is not null)
        {
            progress.PendingCameraSelect = false;
            SelectCityOnMap(city.Id, true);
            return;
        }

        progress.PendingCameraSelect = false;
        _worldView3D.FocusHexWithOverviewTransition(focusLocation, 18f, preserveZoom);
    }

    /// <summary>
    /// Builds a case-insensitive snapshot of UI state that IsTaskComplete uses to judge tasks.
    /// Panel, tab, construction and game keys are always written, as true or false. The selected.*,
    /// shares.company.* and company.card.expanded.* keys are added only when their subject exists,
    /// so they are absent otherwise rather than false.
    /// </summary>
    private Dictionary<string, bool> BuildScenarioUiFlags()
    {
        var flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (_selectedHex is { } selected)
        {
            var selectedCity = _simulation.State.World.Cities.FirstOrDefault(city => city.Location == selected);
            if (selectedCity is not null)
            {
                flags["selected.city"] = true;
                flags["selected.city." + selectedCity.Name] = true;
                // Viability runs a bounded search on each call, but only when the selected hex
                // holds a city.
                flags["selected.viable_connection"] = IsViableFirstConnectionDestination(selectedCity);
            }
        }

        flags["panel.found_company"] = _foundCompanyPanel?.Visible == true;
        flags["panel.company"] = _companyOverviewPanel?.Visible == true;
        flags["panel.train"] = _trainOverviewPanel?.Visible == true;
        flags["panel.player"] = _playerOverviewPanel?.Visible == true;
        flags["panel.factory"] = _factoriesOverviewPanel?.Visible == true;
        flags["panel.auction"] = _railwayExchangePanel?.Visible == true;
        flags["panel.contracts"] = _publicContractsPanel?.Visible == true;
        // Tab flags depend on the panel being visible and on its tab index. The train panel
        // exposes indices 0, 2, 3 and 4 here, and index 1 has no flag.
        flags["contracts.tab.public"] = _publicContractsPanel?.Visible == true
            && _publicContractsPanel.CurrentTabIndex == 0;
        flags["contracts.tab.private"] = _publicContractsPanel?.Visible == true
            && _publicContractsPanel.CurrentTabIndex == 1;
        flags["train.tab.available"] = _trainOverviewPanel?.Visible == true
            && _trainOverviewPanel.CurrentTabIndex == 0;
        flags["train.tab.routes"] = _trainOverviewPanel?.Visible == true
            && _trainOverviewPanel.CurrentTabIndex == 2;
        flags["train.tab.services"] = _trainOverviewPanel?.Visible == true
            && _trainOverviewPanel.CurrentTabIndex == 3;
        flags["service.blueprint_selected"] = _trainOverviewPanel?.Visible == true
            && _trainOverviewPanel.IsBlueprintServiceSelected;
        flags["service.individual_carriages"] = _trainOverviewPanel?.Visible == true
            && _trainOverviewPanel.IsIndividualCarriagesEnabled;
        flags["train.tab.blueprints"] = _trainOverviewPanel?.Visible == true
            && _trainOverviewPanel.CurrentTabIndex == 4;
        // The draft flags ignore panel visibility. draft_stops.2 becomes true at two or more
        // stops, for example 2 or 3 but not 1.
        flags["train.draft_route"] = _trainOverviewPanel?.HasDraftRoute == true;
        flags["train.draft_stops.2"] = _trainOverviewPanel is not null
            && _trainOverviewPanel.DraftStopCount >= 2;
        flags["construction.track"] = _mode == InteractionMode.LayTrack
            && _trackConstructionMode.StructureMode() == TrackConstructionMode.LayTrack;
        flags["construction.tunnel"] = _mode == InteractionMode.LayTrack
            && _trackConstructionMode.StructureMode() == TrackConstructionMode.BuildTunnel;
        flags["construction.station"] = _mode == InteractionMode.BuildStation;
        // game.running is true only for a positive simulation time scale, so a paused game reads
        // false.
        flags["game.running"] = GetSimulationTimeScale() > 0;
        if (_shareTradingPanel?.OpenCompanyId is { } openCompanyId)
        {
            // The company id is written with the N format specifier, so a script must name the
            // company in that same form to match this key.
            flags[$"shares.company.{openCompanyId:N}"] = true;
        }

        // Entities maps script keys to company ids. Each entity whose company has a card gets an
        // expansion flag under its script key, not under the id.
        foreach (var scenarioEntity in _simulation.State.ScenarioScriptProgress.Entities)
        {
            if (_companyCardById.TryGetValue(scenarioEntity.Value, out var card))
            {
                flags["company.card.expanded." + scenarioEntity.Key] = card.IsExpanded;
            }
        }

        return flags;
    }

    /// <summary>
    /// Breadth-first search over world edges from the human company's headquarters, returning true
    /// when the destination lies within 10 steps. The result is false when there is no company or
    /// headquarters, the headquarters city is missing, or the destination is the headquarters
    /// itself.
    /// </summary>
    private bool IsViableFirstConnectionDestination(City destination)
    {
        var humanCompany = ScenarioScriptRuntime.ResolveCompany(_simulation.State, "human_company");
        if (humanCompany?.HeadquartersCityId is not { } headquartersId)
        {
            return false;
        }

        var headquarters = _simulation.State.World.Cities.FirstOrDefault(city => city.Id == headquartersId);
        if (headquarters is null || headquarters.Id == destination.Id)
        {
            return false;
        }

        // Hexes are marked seen when enqueued, so each is queued at most once. Because the search
        // is breadth-first, the first time the destination is dequeued its step count is the
        // shortest path length.
        var frontier = new Queue<(HexCoordinate Location, int Steps)>();
        var seen = new HashSet<HexCoordinate> { headquarters.Location };
        frontier.Enqueue((headquarters.Location, 0));
        while (frontier.Count > 0)
        {
            var (current, steps) = frontier.Dequeue();
            if (current == destination.Location)
            {
                return steps <= 10;
            }

            // Hexes reached at step 10 are not expanded, which bounds the search to 10 edges. A
            // destination 11 passable edges away is never enqueued, and the method falls through
            // to false.
            if (steps >= 10)
            {
                continue;
            }

            // Every world edge is scanned on each dequeue to find those touching the current hex.
            // The starting headquarters hex itself is never tested for passability.
            foreach (var edge in _simulation.State.World.Edges.Where(edge => edge.A == current || edge.B == current))
            {
                var next = edge.A == current ? edge.B : edge.A;
                // The destination must also be passable, and the step must not cross a river. A city
                // beyond a river is never viable.
                if (seen.Contains(next) || !_simulation.State.World.Hexes.TryGetValue(next, out var hex) || !hex.IsPlayable
                    || hex.Terrain is TerrainType.Mountains || edge.HasRiver)
                {
                    continue;
                }

                seen.Add(next);
                frontier.Enqueue((next, steps + 1));
            }
        }

        return false;
    }

    /// <summary>
    /// Guidance appears only while a script is enabled and unfinished, the player is not
    /// spectating, the briefing is closed, and the stage index is in range. In every other case an
    /// empty list is applied, which removes any frames still shown.
    /// </summary>
    private void RefreshScenarioGuidance()
    {
        var targets = new List<Control>();
        var state = _simulation.State;
        var script = state.ScenarioScript;
        var progress = state.ScenarioScriptProgress;
        if (script is not null && progress.IsEnabled && !progress.IsComplete
            && !state.IsSpectatorMode && !_scenarioBriefingOpen
            && progress.StageIndex < script.Stages.Count)
        {
            // The flags are built once per refresh and shared by all the task checks below.
            var flags = BuildScenarioUiFlags();
            var stage = script.Stages[progress.StageIndex];
            ScenarioScriptTask? activeTask = null;
            // The active task is the first incomplete one in stage order, so later tasks get no
            // highlights until earlier ones finish. When every task is complete, no targets are
            // shown.
            for (var taskIndex = 0; taskIndex < stage.Tasks.Count; taskIndex++)
            {
                if (!ScenarioScriptRuntime.IsTaskComplete(state, stage, taskIndex, flags))
                {
                    activeTask = stage.Tasks[taskIndex];
                    break;
                }
            }

            if (activeTask is not null)
            {
                foreach (var guidance in activeTask.Guidance)
                {
                    targets.AddRange(ResolveScenarioGuidance(guidance));
                }

                // The stage id plus task text forms a key, so the window is snapped to the left
                // edge once per task that targets company.warning. The player can then move the
                // window without it snapping back on every refresh; its y stays at least 8.
                string routeKey = $"{stage.Id}:{activeTask.Text}";
                if (activeTask.Guidance.Any(guidance => guidance.Target == "company.warning")
                    && _tutorialAutoPositionKey != routeKey && _tutorialWindow is not null)
                {
                    _tutorialWindow.Position = new Vector2I(8, Math.Max(8, _tutorialWindow.Position.Y));
                    _tutorialAutoPositionKey = routeKey;
                }
            }
        }

        ApplyTutorialGuidanceTargets(targets);
    }

    /// <summary>
    /// Maps a script target name to zero or more controls. The guidance Subject resolves the
    /// company used for card and overview-panel lookups and is passed on to the factory panel. When
    /// a `when` guard fails, no later arm matches that name, so the result is null.
    /// </summary>
    private IEnumerable<Control> ResolveScenarioGuidance(ScenarioGuidanceTarget guidance)
    {
        var company = ScenarioScriptRuntime.ResolveCompany(_simulation.State, guidance.Subject);
        CompanyCard? card = company is not null && _companyCardById.TryGetValue(company.Id, out var value)
            ? value : null;
        Control? target = guidance.Target switch
        {
            "found_company" => _foundCompanyButton,
            "navigation.companies" => _companiesNavigationButton,
            "navigation.players" => _playersNavigationButton,
            "navigation.contracts" => _contractsNavigationButton,
            "navigation.factories" => _factoriesButton,
            "navigation.mail" => _leftDrawerHost?.GetTabControl(MailDrawerKey),
            "mail.notices" when _leftDrawerHost?.IsOpen(MailDrawerKey) == true => _factoryMailPanel?.TutorialNoticesControl,
            "factory.notice.funding" => _factoryInvestmentNoticePanel?.TutorialFundingControl,
            "factory.subscription.slider" => _factoriesOverviewPanel?.GetTutorialSubscriptionSliderControl(guidance.Subject),
            "factory.subscription.apply" => _factoriesOverviewPanel?.GetTutorialSubscriptionButtonControl(guidance.Subject),
            "navigation.auction" => _auctionButton,
            "selection.preview" => _selectionPreview,
            "contracts.tab.public" => _publicContractsPanel?.GetTutorialTabControl(0),
            "contracts.tab.private" => _publicContractsPanel?.GetTutorialTabControl(1),
            "contract.board" => _contractTrackerPanel,
            "company.expand" => card?.ExpansionControl,
            "company.info" => card?.InfoControl,
            "company.construction" => card?.ConstructionControl,
            "company.trains" or "train.open" => card?.TrainsControl,
            "company.shares" => card?.TradeSharesControl,
            "company.treasury" => card?.TreasuryControl,
            "company.warning" when company is not null => _companyOverviewPanel?.GetTakeoverWarningControl(company.Id),
            "company.issue.action" => _companyOverviewPanel?.TutorialMarketIssueActionControl,
            "company.issue.units" => _companyOverviewPanel?.TutorialMarketIssueUnitsControl,
            "company.issue.confirm" => _companyOverviewPanel?.TutorialMarketIssueExecuteControl,
            "company.dividend" => _companyOverviewPanel?.TutorialDividendControl,
            "company.improve" => _companyOverviewPanel?.TutorialImproveOperationsControl,
            "merger.targets" => _companyOverviewPanel?.TutorialMergerTargetsControl,
            "merger.propose" when company is not null => _companyOverviewPanel?.GetMergerProposalControl(company.Id),
            "train.tab" => _trainOverviewPanel?.TutorialTabControl,
            "train.tab.available" => _trainOverviewPanel?.GetTutorialTabControl(0),
            "train.tab.routes" => _trainOverviewPanel?.GetTutorialTabControl(2),
            "train.tab.services" => _trainOverviewPanel?.GetTutorialTabControl(3),
            "train.buy.passenger" => _trainOverviewPanel?.TutorialPassengerTrainPurchaseControl,
            "train.buy.cargo" => _trainOverviewPanel?.TutorialCargoTrainPurchaseControl,
            "service.start" => _trainOverviewPanel?.TutorialServiceStartControl,
            "service.individual_carriages" => _trainOverviewPanel?.TutorialIndividualCarriagesControl,
            "train.tab.blueprints" => _trainOverviewPanel?.GetTutorialTabControl(4),
            "train.blueprint.build" when _trainOverviewPanel?.Visible == true
                && _trainOverviewPanel.CurrentTabIndex == 4 => _trainOverviewPanel.TutorialBlueprintBuildControl,
            "player.cash" => _humanCashTopLabel,
            "player.borrow" => _playerOverviewPanel?.TutorialBorrowControl,
            "player.repay" => _playerOverviewPanel?.TutorialRepayControl,
            "game.play" => _speedControlsContainer,
            "game.resume" when GetSimulationTimeScale() <= 0 => _playPauseButton,
            "shares.action" or "shares.buy_public" => _shareTradingPanel?.TutorialActionControl,
            "shares.units" => _shareTradingPanel?.TutorialUnitsControl,
            "shares.confirm" => _shareTradingPanel?.TutorialConfirmControl,
            _ => null
        };
        // company.treasuries yields every card's treasury control and skips the blind mapping
        // below. The switch above gives null for this name, so this check must stay separate.
        if (guidance.Target == "company.treasuries")
        {
            return _companyCardById.Values.Select(value => value.TreasuryControl);
        }

        if (target is not null)
        {
            // Each single target is replaced by whatever
            // _topNavigationBlind.GetTutorialGuidanceTarget returns for it, and that result may
            // itself be null.
            target = _topNavigationBlind.GetTutorialGuidanceTarget(target);
        }

        return target is null ? [] : [target];
    }

    /// <summary>
    /// Keeps only valid, visible controls, removes duplicates, and compares their sorted instance
    /// ids with the ids currently framed. Sorting makes the comparison independent of order. When
    /// the set is unchanged, the method returns without rebuilding, so frames and pulse animations
    /// are not restarted on every refresh.
    /// </summary>
    private void ApplyTutorialGuidanceTargets(IEnumerable<Control> candidates)
    {
        var distinctTargets = candidates
            .Where(target => GodotObject.IsInstanceValid(target) && target.Visible)
            .Distinct()
            .ToList();
        var targetIds = distinctTargets
            .Select(target => target.GetInstanceId())
            .Order()
            .ToList();
        if (_tutorialGuidanceTargetIds.SequenceEqual(targetIds))
        {
            return;
        }

        foreach (var target in distinctTargets)
        {
            // Runs only when the target set changes, passing each new target to the company
            // overview panel before the frames are built.
            _companyOverviewPanel?.EnsureTutorialControlVisible(target);
        }

        // ClearTutorialGuidance empties the id list, so it must run before the new ids are added.
        ClearTutorialGuidance();
        _tutorialGuidanceTargetIds.AddRange(targetIds);
        foreach (var target in distinctTargets)
        {
            AddTutorialGuidanceFrame(target);
        }
    }

    /// <summary>
    /// Adds the highlight as a child of the target. The highlight is a full-rect panel pushed 7
    /// pixels out on each side, and it ignores the mouse so clicks still reach the target. The
    /// pivot is kept at the centre, updated on every resize, so the scale pulse grows around the
    /// middle and not from the top-left corner.
    /// </summary>
    private void AddTutorialGuidanceFrame(Control target)
    {
        var frame = new Panel
        {
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        frame.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        frame.OffsetLeft = -7;
        frame.OffsetTop = -7;
        frame.OffsetRight = 7;
        frame.OffsetBottom = 7;
        frame.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.95f, 0.68f, 0.18f, 0.06f),
            BorderColor = new Color(1.0f, 0.72f, 0.22f, 0.95f),
            BorderWidthLeft = 3,
            BorderWidthTop = 3,
            BorderWidthRight = 3,
            BorderWidthBottom = 3,
            CornerRadiusTopLeft = 5,
            CornerRadiusTopRight = 5,
            CornerRadiusBottomLeft = 5,
            CornerRadiusBottomRight = 5
        });
        target.AddChild(frame);
        frame.Resized += () => { frame.PivotOffset = frame.Size / 2; };
        frame.PivotOffset = frame.Size / 2;
        _tutorialGuidanceFrames.Add(frame);

        // Endless loop: over 0.6 seconds the frame grows to 1.1 by 1.16 while its alpha fades to
        // 0.35, then over another 0.6 seconds it returns to full size and alpha, a 1.2-second
        // cycle. The tween is created on the frame itself.
        var tween = frame.CreateTween().SetLoops();
        tween.TweenProperty(frame, "scale", new Vector2(1.1f, 1.16f), 0.6)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        tween.Parallel().TweenProperty(frame, "modulate:a", 0.35f, 0.6)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        tween.TweenProperty(frame, "scale", Vector2.One, 0.6)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        tween.Parallel().TweenProperty(frame, "modulate:a", 1f, 0.6)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        _tutorialGuidanceTweens.Add(tween);
    }

    /// <summary>
    /// Kills the pulse tweens, then frees the frames: Free removes them at once, while QueueFree
    /// defers removal to the end of the frame. Targets are looked up again by instance id, so
    /// controls that were freed meanwhile are skipped when their Modulate is reset to white.
    /// </summary>
    private void ClearTutorialGuidance(bool freeImmediately = false)
    {
        foreach (var tween in _tutorialGuidanceTweens)
        {
            tween.Kill();
        }

        _tutorialGuidanceTweens.Clear();
        foreach (var frame in _tutorialGuidanceFrames)
        {
            if (GodotObject.IsInstanceValid(frame))
            {
                if (freeImmediately)
                {
                    frame.Free();
                }
                else
                {
                    frame.QueueFree();
                }
            }
        }

        _tutorialGuidanceFrames.Clear();
        foreach (var targetId in _tutorialGuidanceTargetIds)
        {
            if (GodotObject.InstanceFromId(targetId) is CanvasItem target
                && GodotObject.IsInstanceValid(target))
            {
                target.Modulate = Colors.White;
            }
        }

        _tutorialGuidanceTargetIds.Clear();
    }

    /// <summary>
    /// Ignores changes made while a multiplayer snapshot is being applied. Otherwise it runs the
    /// cargo warning, the presidency check and an autosave attempt in that order. It marks a
    /// snapshot as pending only when this peer hosts a started game, and then refreshes the UI.
    /// </summary>
    private void OnSimulationChanged()
    {
        if (_applyingMultiplayerSnapshot)
        {
            return;
        }

        ShowNoBuyerCargoWarningIfNeeded();
        CheckForLocalPresidencyChanges();
        TryWriteAutosave(false);
        if (_multiplayerLobbyNetwork?.IsHost == true && _gameStarted)
        {
            _multiplayerSnapshotPending = true;
        }

        Refresh();
    }
}
