/*
 * Moves the camera rig of a 3D world view, either automatically or from player input. Automatic
 * motion covers a timed exhibition reel of shots, focus transitions and swoops onto a hex, an
 * auction orbit and anchored smooth zoom; player motion covers controller and keyboard panning,
 * rotating and tilting. Every path writes the shared rig position, `_cameraSize`, `_cameraYaw` and
 * `_cameraPitchAngle`, then calls ApplyCameraTransform. The flags `_focusTransitionActive`,
 * `_auctionOrbitActive` and `_smoothZoomActive` mark the running automatic motion, and new input
 * or requests clear the ones they override. In exhibition mode, player pan, zoom, yaw and pitch
 * are stored as presentation offsets that each shot adds to its own targets.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Core;
using ValteBex.Rendering;
using ValteBex.World;
using ValteBex.Scenarios;

public partial class WorldView3D : Node3D
{
    /// <summary>
    /// Kinds of exhibition shot. The three train kinds need a followed train id; when no train can
    /// be followed, the shot is downgraded to Scenic.
    /// </summary>
    private enum ExhibitionShotKind
    {
        Overview,
        Scenic,
        Industry,
        TrainDrone,
        TrainChase,
        TrainFlyby
    }

    /// <summary>
    /// The flag is stored even when the marker root is null or freed; only a live root node is
    /// updated here.
    /// </summary>
    public void SetPresentationMoneyMarkersVisible(bool visible)
    {
        _moneyMarkersVisible = visible;
        if (_moneyMarkerRoot is not null && GodotObject.IsInstanceValid(_moneyMarkerRoot))
            _moneyMarkerRoot.Visible = _moneyMarkersVisible;
    }

    public void ResetPresentationMoneyMarkers()
    {
        SetPresentationMoneyMarkersVisible(true);
    }

    /// <summary>
    /// Shows or hides city and company labels plus three marker renderers; renderers that are null
    /// or no longer valid are skipped.
    /// </summary>
    public void SetPresentationOverlaysVisible(bool visible)
    {
        _cityRenderer?.SetLabelsVisible(visible);
        _companyStructureRenderer?.SetLabelsVisible(visible);
        if (_contractMarkerRenderer is not null && GodotObject.IsInstanceValid(_contractMarkerRenderer))
            _contractMarkerRenderer.Visible = visible;
        if (_requestWatchMarkerRenderer is not null && GodotObject.IsInstanceValid(_requestWatchMarkerRenderer))
            _requestWatchMarkerRenderer.Visible = visible;
        if (_territorySurveyRenderer is not null && GodotObject.IsInstanceValid(_territorySurveyRenderer))
            _territorySurveyRenderer.Visible = visible;
    }

    /// <summary>
    /// Forces the city markers to be rediscovered and rendered again.
    /// </summary>
    private void RefreshPresentationSiteVisibility()
    {
        // Both cached values are reset to int.MinValue before TryRenderWorld runs, so that call
        // works against invalidated cache values.
        _cityRenderSignature = int.MinValue;
        _lastAuditedVisualContext = int.MinValue;
        TryRenderWorld();
    }

    private void UpdateCompassVisibility()
    {
        // The compass is hidden while showcase mode, exhibition mode or a trailer shot is active.
        if (_compassFrame is not null && GodotObject.IsInstanceValid(_compassFrame))
            _compassFrame.Visible = !_showcaseMode && !_exhibitionMode && _trailerShot is null;
    }

    /// <summary>
    /// Exhibition time is cut into 28-second shots: `cycle` is the shot index and `localTime` is
    /// the 0–1 fraction through it. For example, 63 s elapsed gives cycle 2 and localTime 7/28 =
    /// 0.25.
    /// </summary>
    private void UpdateExhibitionCamera(float delta)
    {
        // With no world, no map bounds or a non-positive delta, the exhibition clock does not
        // advance either.
        if (_world is null || !_hasMapBounds || delta <= 0f)
            return;

        _exhibitionElapsed += delta;
        var cycle = (int)(_exhibitionElapsed / 28d);
        var localTime = (float)(_exhibitionElapsed % 28d) / 28f;
        var activeTrainIds = GetActiveExhibitionTrainIds();
        // A new shot begins only when elapsed time crosses a 28-second boundary.
        if (cycle != _exhibitionCycle)
            BeginExhibitionShot(cycle, activeTrainIds);

        var subject = _exhibitionSubjectTarget;
        var heading = Vector3.Forward;
        // Train shots aim at the followed train's live pose, with the heading flattened to the
        // ground plane. If the pose is unavailable, the shot becomes Scenic for its remaining time
        // and aims at its stored subject.
        if (_exhibitionShotKind is ExhibitionShotKind.TrainChase
            or ExhibitionShotKind.TrainFlyby
            or ExhibitionShotKind.TrainDrone
            && _exhibitionTrainId is { } followedTrainId)
        {
            if (_trainRenderer.TryGetCameraPose(followedTrainId, out var trainPosition, out var trainHeading))
            {
                subject = trainPosition;
                heading = trainHeading;
                heading.Y = 0f;
                // The guard skips normalizing a near-zero flattened heading, which would otherwise
                // divide by almost nothing.
                if (heading.LengthSquared() > 0.0001f)
                    heading = heading.Normalized();
            }
            else
                _exhibitionShotKind = ExhibitionShotKind.Scenic;
        }

        var isChase = _exhibitionShotKind == ExhibitionShotKind.TrainChase;
        var isFlyby = _exhibitionShotKind == ExhibitionShotKind.TrainFlyby;
        // Chase leads the train by 1.6 units and flyby by 2.5. The player's presentation pan
        // offset is added to every kind of shot.
        var target = (isChase ? subject + heading * 1.6f
            : isFlyby ? subject + heading * 2.5f
            : subject) + _presentationPanOffset;
        // Each shot kind has a base visible size and pitch in degrees; the default arm covers
        // Scenic.
        var (targetSize, targetPitch) = _exhibitionShotKind switch
        {
            ExhibitionShotKind.Overview => (MathF.Min(_maximumOverviewSize, 70f), -39f),
            ExhibitionShotKind.Industry => (7.5f, -23f),
            ExhibitionShotKind.TrainChase => (4.6f, -16f),
            ExhibitionShotKind.TrainFlyby => (5.8f, -19f),
            ExhibitionShotKind.TrainDrone => (7.5f, -38f),
            _ => (14f, -35f)
        };
        // The presentation zoom factor scales the base size before clamping. For example, Industry
        // 7.5 × 2.4 gives 18.
        targetSize = Mathf.Clamp(targetSize * _presentationZoomFactor, MinimumCameraSize, _maximumOverviewSize);
        // Over the first 20% of a shot (5.6 s), the framing eases along a smoothstep from the
        // values snapshotted when the shot began. After that, blend stays at 1 and the targets are
        // used directly.
        var blend = SmoothStep(localTime / 0.2f);
        var frameTarget = _exhibitionShotStartTarget.Lerp(target, blend);
        var frameSize = Mathf.Lerp(_exhibitionShotStartSize, targetSize, blend);
        var framePitch = Mathf.Lerp(_exhibitionShotStartPitch,
            Mathf.Clamp(targetPitch + _presentationPitchOffset, -80f, ShallowestCameraPitch), blend);
        // Frame-rate-independent exponential smoothing. At delta 1/60, response ≈ 0.0247 of the
        // remaining gap per frame.
        var response = 1f - Mathf.Exp(-delta * 1.5f);
        _cameraRig.GlobalPosition = _cameraRig.GlobalPosition.Lerp(frameTarget, response);
        _cameraSize = Mathf.Lerp(_cameraSize, frameSize, response);
        _cameraPitchAngle = Mathf.Lerp(_cameraPitchAngle, framePitch, response);
        // After the ease-in, chase and flyby shots steer yaw from the train heading. Atan2(-x, -z)
        // turns the heading into a yaw angle, then an offset is added: 12° for chase, 88° for a
        // side-on flyby, plus the player's yaw offset.
        if ((isChase || isFlyby) && localTime >= 0.2f)
        {
            var desiredYaw = Mathf.RadToDeg(Mathf.Atan2(-heading.X, -heading.Z))
                + (isFlyby ? 88f : 12f) + _presentationYawOffset;
            _cameraYaw = Mathf.RadToDeg(Mathf.LerpAngle(
                Mathf.DegToRad(_cameraYaw), Mathf.DegToRad(desiredYaw),
                    Mathf.Clamp(response * ControllerPanSpeedFactor, 0f, 1f)));
        }
        else
        {
            // Every other case orbits at a fixed rate in degrees per second. This includes chase
            // and flyby during their ease-in, which use the 2.1 default.
            var orbitSpeed = _exhibitionShotKind switch
            {
                ExhibitionShotKind.Industry => 6.5f,
                ExhibitionShotKind.Scenic => 3.8f,
                ExhibitionShotKind.TrainDrone => 1f,
                _ => 2.1f
            };
            _cameraYaw = Mathf.PosMod(_cameraYaw + delta * orbitSpeed, 360f);
        }
        ClampCameraTarget();
        ApplyCameraTransform();
    }

    /// <summary>
    /// Fills 20 entries that alternate between train shots and other shots, with a coin flip
    /// deciding which comes first. A non-train roll gives Overview 20%, Industry 50% and Scenic 30%
    /// of the time.
    /// </summary>
    private void BuildExhibitionPlaylist()
    {
        _exhibitionPlaylist.Clear();
        var trainShotsFirst = Random.Shared.Next(2) == 0;
        for (var index = 0; index < 20; index++)
        {
            // When trainShotsFirst is true, even indices get train shots; otherwise odd indices
            // do.
            if ((index % 2 == 0) == trainShotsFirst)
            {
                _exhibitionPlaylist.Add(RandomTrainShotKind());
                continue;
            }

            var roll = Random.Shared.Next(10);
            _exhibitionPlaylist.Add(roll < 2
                ? ExhibitionShotKind.Overview
                : roll < 7 ? ExhibitionShotKind.Industry : ExhibitionShotKind.Scenic);
        }
    }

    /// <summary>
    /// Snapshots the current rig position, size and pitch as the start of the ease-in, so each shot
    /// glides from wherever the camera is. The playlist is indexed by cycle modulo its length, so
    /// it repeats every 20 shots; an empty playlist yields Scenic.
    /// </summary>
    private void BeginExhibitionShot(int cycle,
        IReadOnlyList<Guid> activeTrainIds)
    {
        _exhibitionCycle = cycle;
        _exhibitionShotStartTarget = _cameraRig.GlobalPosition;
        _exhibitionShotStartSize = _cameraSize;
        _exhibitionShotStartPitch = _cameraPitchAngle;
        _exhibitionTrainId = null;
        _exhibitionSubjectTarget = _initialCameraTarget;
        _exhibitionShotKind = _exhibitionPlaylist.Count == 0
            ? ExhibitionShotKind.Scenic : _exhibitionPlaylist[cycle % _exhibitionPlaylist.Count];
        if (_exhibitionShotKind is ExhibitionShotKind.TrainChase
            or ExhibitionShotKind.TrainFlyby
            or ExhibitionShotKind.TrainDrone)
        {
            // A train shot picks a random active train and keeps `_initialCameraTarget` as its
            // stored subject. With no active trains, the shot falls through as Scenic to the city
            // pick below.
            if (activeTrainIds.Count > 0)
            {
                _exhibitionTrainId = activeTrainIds[Random.Shared.Next(activeTrainIds.Count)];
                return;
            }

            _exhibitionShotKind = ExhibitionShotKind.Scenic;
        }

        if (_exhibitionShotKind == ExhibitionShotKind.Overview)
        {
            _exhibitionSubjectTarget = _initialCameraTarget;
            return;
        }

        // A null world makes the comparison false, so Industry with no world or no factories also
        // falls through to the city pick.
        if (_exhibitionShotKind == ExhibitionShotKind.Industry && _world?.Factories.Count > 0)
        {
            var factory = _world.Factories[Random.Shared.Next(_world.Factories.Count)];
            _exhibitionSubjectTarget = HexGeometry.Centre(factory.Location);
            return;
        }

        // Picks a random city centre; with no world or no cities, the subject stays at the initial
        // camera target.
        var cities = _world?.Cities
            .Select(city => city.Location)
            .ToList() ?? [];
        _exhibitionSubjectTarget = cities.Count > 0
            ? HexGeometry.Centre(cities[Random.Shared.Next(cities.Count)])
            : _initialCameraTarget;
    }

    /// <summary>
    /// Distinct makes a train listed by several enabled or running services count once, so each
    /// train has an equal chance of being picked. A null state gives an empty list.
    /// </summary>
    private List<Guid> GetActiveExhibitionTrainIds()
    {
        return _state?.TrainServices
            .Where(service => service.IsEnabled || service.IsRunning)
            .Select(service => service.CompanyTrainId)
            .Distinct()
            .ToList() ?? [];
    }

    /// <summary>
    /// Each of the three train shot kinds has a one-in-three chance.
    /// </summary>
    private static ExhibitionShotKind RandomTrainShotKind()
    {
        return Random.Shared.Next(3) switch
        {
            0 => ExhibitionShotKind.TrainDrone,
            1 => ExhibitionShotKind.TrainChase,
            _ => ExhibitionShotKind.TrainFlyby
        };
    }

    /// <summary>
    /// Cubic smoothstep on a clamped input: 0.25 maps to 0.15625, and 0.5 maps to 0.5.
    /// </summary>
    private static float SmoothStep(float value)
    {
        value = Mathf.Clamp(value, 0f, 1f);
        return value * value * (3f - 2f * value);
    }

    public void SetTrainBellScope(bool ringForAllTrains, Guid? localPlayerId)
        => _trainRenderer.SetTrainBellScope(ringForAllTrains, localPlayerId);

    /// <summary>
    /// Controller input is ignored while a text field has focus. Any non-zero stick or trigger
    /// input cancels the running focus transition, auction orbit and smooth zoom.
    /// </summary>
    private void UpdateControllerCameraMovement(float delta)
    {
        if (!_hasMapBounds || delta <= 0f || IsTextInputFocused())
            return;

        var pan = Input.GetVector(
            "controller_pan_left",
            "controller_pan_right",
            "controller_pan_up",
            "controller_pan_down");
        var look = Input.GetVector(
            "controller_look_left",
            "controller_look_right",
            "controller_look_up",
            "controller_look_down");
        var zoom = Input.GetActionStrength("controller_zoom_out") -
                   Input.GetActionStrength("controller_zoom_in");

        if (pan.IsZeroApprox() && look.IsZeroApprox() && Mathf.IsZeroApprox(zoom))
            return;

        _focusTransitionActive = false;
        _auctionOrbitActive = false;
        _smoothZoomActive = false;

        var changedView = false;

        if (!pan.IsZeroApprox())
        {
            // The camera's right and forward axes are flattened and renormalized so that panning
            // stays level at any pitch.
            var right = _camera.GlobalBasis.X;
            right.Y = 0f;
            if (right.LengthSquared() > 0.0001f)
                right = right.Normalized();

            var forward = -_camera.GlobalBasis.Z;
            forward.Y = 0f;
            if (forward.LengthSquared() > 0.0001f)
                forward = forward.Normalized();

            // Pan speed grows with visible size, clamped to 6–62 units per second. GetVector
            // reports "up" as negative Y, so -pan.Y moves the rig forward.
            var speed = Mathf.Clamp(_cameraSize * ControllerPanSpeedFactor, 6f, 62f);
            _cameraRig.GlobalPosition += (right * pan.X + forward * -pan.Y) * speed * delta;
            ClampCameraTarget();
            EmitSignal(SignalName.ControllerPanned, pan.X, pan.Y);
            changedView = true;
        }

        if (!look.IsZeroApprox())
        {
            // Stick yaw wraps into 0–360. Pitch is clamped between -80° and ShallowestCameraPitch.
            _cameraYaw = Mathf.PosMod(
                _cameraYaw - look.X * ControllerYawDegreesPerSecond * delta,
                360f);
            _cameraPitchAngle = Mathf.Clamp(
                _cameraPitchAngle - look.Y * ControllerPitchDegreesPerSecond * delta,
                -80f,
                ShallowestCameraPitch);
            changedView = true;
        }

        if (changedView)
        {
            ApplyCameraTransform();
            EmitSignal(SignalName.CameraManipulated);
        }

        // Exponential zoom keeps the rate proportional to size. Positive `zoom` (zoom out) grows
        // the size, and the zoom is anchored at the viewport centre.
        if (!Mathf.IsZeroApprox(zoom))
        {
            var anchor = GetViewport().GetVisibleRect().Size * 0.5f;
            ApplyZoomSizeAt(anchor, _cameraSize * Mathf.Exp(zoom * ControllerZoomResponse * delta));
            EmitSignal(SignalName.CameraZoomed);
        }

        // The view may have moved under a stationary mouse, so the hovered hex is recomputed.
        UpdateHoveredHex(GetViewport().GetMousePosition());
    }

    /// <summary>
    /// Keyboard pan is normalized so diagonal movement is no faster than straight movement. Speed
    /// scales with size and is clamped to 5–55 units per second.
    /// </summary>
    private void UpdateKeyboardCameraMovement(float delta)
    {
        if (!_hasMapBounds || delta <= 0f)
            return;

        var input = Vector2.Zero;
        if (Input.IsActionPressed("keyboard_pan_up")) input.Y += 1f;
        if (Input.IsActionPressed("keyboard_pan_down")) input.Y -= 1f;
        if (Input.IsActionPressed("keyboard_pan_left")) input.X -= 1f;
        if (Input.IsActionPressed("keyboard_pan_right")) input.X += 1f;

        if (input.IsZeroApprox()) return;
        if (IsTextInputFocused()) return;

        input = input.Normalized();

        var right = _camera.GlobalBasis.X;
        right.Y = 0f;
        if (right.LengthSquared() > 0.0001f)
            right = right.Normalized();

        var forward = -_camera.GlobalBasis.Z;
        forward.Y = 0f;
        if (forward.LengthSquared() > 0.0001f)
            forward = forward.Normalized();

        var speed = Mathf.Clamp(_cameraSize * KeyboardPanSpeedFactor, 5f, 55f);
        var previousTarget = _cameraRig.GlobalPosition;
        _cameraRig.GlobalPosition += (right * input.X + forward * input.Y) * speed * delta;
        ClampCameraTarget();
        // In exhibition mode, the displacement left after clamping is added to the pan offset, so
        // following exhibition frames keep the player's pan.
        if (_exhibitionMode)
            _presentationPanOffset += _cameraRig.GlobalPosition - previousTarget;
    }

    /// <summary>
    /// Rotates at 45°/s and tilts at 32°/s. In exhibition mode, the yaw offset is wrapped to ±180°,
    /// and the pitch offset records only the change that survived the clamp.
    /// </summary>
    private void UpdatePresentationKeyboardRotation(float delta)
    {
        if (delta <= 0f || IsTextInputFocused())
            return;

        var rotation = 0f;
        if (Input.IsActionPressed("keyboard_rotate_left")) rotation -= 1f;
        if (Input.IsActionPressed("keyboard_rotate_right")) rotation += 1f;
        if (!Mathf.IsZeroApprox(rotation))
        {
            var deltaDegrees = rotation * 45f * delta;
            _cameraYaw = Mathf.PosMod(_cameraYaw + deltaDegrees, 360f);
            if (_exhibitionMode)
                _presentationYawOffset = Mathf.Wrap(
                    _presentationYawOffset + deltaDegrees, -180f, 180f);
        }

        var tilt = 0f;
        if (Input.IsActionPressed("keyboard_tilt_up")) tilt -= 1f;
        if (Input.IsActionPressed("keyboard_tilt_down")) tilt += 1f;
        if (!Mathf.IsZeroApprox(tilt))
        {
            var previousPitch = _cameraPitchAngle;
            _cameraPitchAngle = Mathf.Clamp(
                _cameraPitchAngle + tilt * 32f * delta, -80f, ShallowestCameraPitch);
            if (_exhibitionMode)
                _presentationPitchOffset += _cameraPitchAngle - previousPitch;
        }

        if (Mathf.IsZeroApprox(rotation) && Mathf.IsZeroApprox(tilt))
            return;

        ApplyCameraTransform();
    }

    /// <summary>
    /// Checks the focused control of the main window and of each embedded subwindow.
    /// </summary>
    private bool IsTextInputFocused()
    {
        var root = GetTree()?.Root;
        if (root is null)
            return false;

        if (IsTextInput(root.GuiGetFocusOwner()))
            return true;

        return root.GetEmbeddedSubwindows().Any(window => IsTextInput(window.GuiGetFocusOwner()));
    }

    private static bool IsTextInput(Control focus)
    {
        return focus is LineEdit || focus is TextEdit || focus is SpinBox;
    }

    /// <summary>
    /// Presentation offsets are always cleared first. In exhibition mode the method returns before
    /// touching the camera, and the running shot eases on using cleared offsets.
    /// </summary>
    private void ResetCamera()
    {
        ResetPresentationCameraAdjustments();
        if (_exhibitionMode)
            return;

        _focusTransitionActive = false;
        _auctionOrbitActive = false;
        _smoothZoomActive = false;
        _cameraRig.GlobalPosition = _initialCameraTarget;
        _cameraYaw = 0f;
        _cameraPitchAngle = DefaultCameraPitch;
        _cameraSize = _initialCameraSize;
        _smoothZoomTargetSize = _cameraSize;
        ApplyCameraTransform();
    }

    public void ResetCameraView() => ResetCamera();

    /// <summary>
    /// Restores the presentation offsets to neutral: no pan, zoom factor 1, no yaw or pitch offset.
    /// </summary>
    private void ResetPresentationCameraAdjustments()
    {
        _presentationPanOffset = Vector3.Zero;
        _presentationZoomFactor = 1f;
        _presentationYawOffset = 0f;
        _presentationPitchOffset = 0f;
    }

    /// <summary>
    /// Cancels pending camera transitions and restores the initial view of the world.
    /// </summary>
    public void ResetSessionView()
    {
        // `_hasInitialCameraFocus` is cleared before FocusCameraOnWorld is called.
        _focusTransitionActive = false;
        _auctionOrbitActive = false;
        _smoothZoomActive = false;
        _hasInitialCameraFocus = false;
        if (_world is not null)
            FocusCameraOnWorld(_world, false);
    }

    /// <summary>
    /// Moves the Godot camera rig over an already-generated world hex. This is
    /// deliberately view-only: calling it may change what the player inspects,
    /// but it never changes simulation state, RNG usage, snapshots, or saves.
    /// </summary>
    public void FocusHex(HexCoordinate coordinate)
    {
        // Coordinates missing from the world's hex map, or a null world, leave the camera
        // unchanged.
        if (_world?.Hexes.ContainsKey(coordinate) != true)
            return;

        _cameraRig.GlobalPosition = HexGeometry.Centre(coordinate);
        ClampCameraTarget();
        ApplyCameraTransform();
    }

    /// <summary>
    /// Sets up a 1.25 s move run by UpdateFocusTransition, which zooms out toward the overview size
    /// mid-path. With preserveInspectionZoom and a size of at most 26, the overview size is the
    /// current size, so the pulse never exceeds it. The auction orbit flag is left alone, which
    /// BeginAuctionOrbit relies on.
    /// </summary>
    public void FocusHexWithOverviewTransition(
        HexCoordinate coordinate,
        float closeSize = 18f,
        bool preserveInspectionZoom = false)
    {
        if (_world?.Hexes.ContainsKey(coordinate) != true)
            return;

        _focusTransitionActive = true;
        _smoothZoomActive = false;
        _focusTransitionElapsed = 0f;
        _focusTransitionStartTarget = _cameraRig.GlobalPosition;
        _focusTransitionDestination = HexGeometry.Centre(coordinate);
        _focusTransitionStartSize = _cameraSize;
        _focusTransitionOverviewSize = preserveInspectionZoom && _cameraSize <= 26f
            ? _cameraSize
            : Mathf.Min(_maximumOverviewSize, 52f);
        _focusTransitionCloseSize = Mathf.Clamp(closeSize, MinimumCameraSize, _maximumOverviewSize);
        _focusTransitionIsDirectSwoop = false;
        // Any active drag pan or rotate stops, so it does not fight the transition.
        _isPanning = false;
        _isRotating = false;
    }

    /// <summary>
    /// A 0.85 s direct move with no mid-path zoom-out. The close size is min(current, 11), so a
    /// swoop never zooms out.
    /// </summary>
    private void SwoopToHex(HexCoordinate coordinate)
    {
        if (_world?.Hexes.ContainsKey(coordinate) != true)
            return;

        _focusTransitionActive = true;
        _smoothZoomActive = false;
        _focusTransitionIsDirectSwoop = true;
        _focusTransitionElapsed = 0f;
        _focusTransitionStartTarget = _cameraRig.GlobalPosition;
        _focusTransitionDestination = HexGeometry.Centre(coordinate);
        _focusTransitionStartSize = _cameraSize;
        _focusTransitionCloseSize = Mathf.Min(_cameraSize, 11f);
        _isPanning = false;
        _isRotating = false;
        _auctionOrbitActive = false;
    }

    public void BeginAuctionOrbit(HexCoordinate coordinate)
    {
        if (_world?.Hexes.ContainsKey(coordinate) != true)
            return;

        // The orbit flag is set before the transition starts because
        // FocusHexWithOverviewTransition does not clear it.
        _auctionOrbitActive = true;
        _auctionOrbitTarget = HexGeometry.Centre(coordinate);
        FocusHexWithOverviewTransition(coordinate, 20f);
    }

    public void EndAuctionOrbit()
    {
        _auctionOrbitActive = false;
    }

    /// <summary>
    /// Re-pins the rig to the auction hex every frame and turns yaw at 4.5°/s.
    /// </summary>
    private void UpdateAuctionOrbit(float delta)
    {
        _cameraRig.GlobalPosition = _auctionOrbitTarget;
        _cameraYaw = Mathf.PosMod(_cameraYaw + 4.5f * delta, 360f);
        ClampCameraTarget();
        ApplyCameraTransform();
    }

    private void UpdateFocusTransition(float delta)
    {
        if (_focusTransitionIsDirectSwoop)
        {
            // The swoop follows a smoothstep curve over 0.85 s. On completion it writes the exact
            // destination and size without clamping.
            _focusTransitionElapsed += delta;
            var swoopProgress = FocusSmoothStep(_focusTransitionElapsed / 0.85f);
            _cameraRig.GlobalPosition = _focusTransitionStartTarget
                .Lerp(_focusTransitionDestination, swoopProgress);
            _cameraSize = Mathf.Lerp(
                _focusTransitionStartSize, _focusTransitionCloseSize, swoopProgress);
            ClampCameraTarget();
            ApplyCameraTransform();
            if (_focusTransitionElapsed >= 0.85f)
            {
                _focusTransitionActive = false;
                _focusTransitionIsDirectSwoop = false;
                _cameraRig.GlobalPosition = _focusTransitionDestination;
                _cameraSize = _focusTransitionCloseSize;
                ApplyCameraTransform();
            }
            return;
        }

        _focusTransitionElapsed += delta;
        var linearProgress = Mathf.Clamp(_focusTransitionElapsed / 1.25f, 0f, 1f);
        var progress = FocusSmoothStep(linearProgress);
        _cameraRig.GlobalPosition = _focusTransitionStartTarget
            .Lerp(_focusTransitionDestination, progress);
        var endpointSize = Mathf.Lerp(
            _focusTransitionStartSize, _focusTransitionCloseSize, progress);

        // A brief, sinusoidal zoom-out partway through the move.
        var overviewPulse = Mathf.Sin(Mathf.Pi * linearProgress);
        // The pulse reaches its peak at the midpoint. For example, from size 30 to close 18 with
        // overview 52, the endpoint at midpoint is 24, the bonus is 28 and the size is 52.
        var overviewBonus = Mathf.Max(0f, _focusTransitionOverviewSize - endpointSize);
        _cameraSize = endpointSize + overviewBonus * overviewPulse;

        ClampCameraTarget();
        ApplyCameraTransform();
        // When the transition finishes, the rig and size snap to the exact stored destination
        // values, removing any leftover clamp or interpolation error.
        if (_focusTransitionElapsed >= 1.25f)
        {
            _focusTransitionActive = false;
            _cameraRig.GlobalPosition = _focusTransitionDestination;
            _cameraSize = _focusTransitionCloseSize;
            ApplyCameraTransform();
        }
    }

    private static float FocusSmoothStep(float value)
    {
        var t = Mathf.Clamp(value, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// In exhibition mode, the zoom factor multiplies the presentation zoom, clamped to 0.45–2.4.
    /// Otherwise an active zoom compounds its existing target: from size 20, two 0.9 ticks give
    /// 16.2 rather than 18.
    /// </summary>
    private void QueueSmoothZoomAt(Vector2 mousePosition, float factor)
    {
        if (_exhibitionMode)
        {
            _presentationZoomFactor = Mathf.Clamp(
                _presentationZoomFactor * factor, 0.45f, 2.4f);
            return;
        }

        _focusTransitionActive = false;
        _auctionOrbitActive = false;
        if (!_smoothZoomActive)
            _smoothZoomTargetSize = _cameraSize;
        _smoothZoomTargetSize = Mathf.Clamp(
            _smoothZoomTargetSize * factor, MinimumCameraSize, _maximumOverviewSize);
        _smoothZoomAnchor = mousePosition;
        // The zoom is marked active only when the target actually differs from the current size,
        // so a clamped no-op zoom starts nothing.
        _smoothZoomActive = !Mathf.IsEqualApprox(_cameraSize, _smoothZoomTargetSize);
    }

    /// <summary>
    /// Closes about 13/s of the gap exponentially. Once within SmoothZoomSnapThreshold, it lands
    /// exactly on the target and stops.
    /// </summary>
    private void UpdateSmoothZoom(float delta)
    {
        if (!_smoothZoomActive || delta <= 0f)
            return;

        var blend = 1f - Mathf.Exp(-13f * delta);
        var nextSize = Mathf.Lerp(_cameraSize, _smoothZoomTargetSize, blend);
        if (Mathf.Abs(nextSize - _smoothZoomTargetSize) <= SmoothZoomSnapThreshold)
        {
            nextSize = _smoothZoomTargetSize;
            _smoothZoomActive = false;
        }

        ApplyZoomSizeAt(_smoothZoomAnchor, nextSize);
    }

    /// <summary>
    /// The same screen point is projected onto the map before and after resizing, and the rig is
    /// shifted by the difference so the point under the cursor stays fixed. If either projection
    /// fails, the rig is only clamped.
    /// </summary>
    private void ApplyZoomSizeAt(Vector2 screenPosition, float cameraSize)
    {
        var hadAnchor = TryProjectToMapPlane(screenPosition, out var anchoredPosition);
        _cameraSize = Mathf.Clamp(cameraSize, MinimumCameraSize, _maximumOverviewSize);
        ApplyCameraTransform();
        if (!hadAnchor || !TryProjectToMapPlane(screenPosition, out var resizedPosition))
        {
            ClampCameraTarget();
            return;
        }

        _cameraRig.GlobalPosition += anchoredPosition - resizedPosition;
        ClampCameraTarget();
    }

    /// <summary>
    /// Blur is enabled only with a strength above 0.001, no track laying or route drafting, and
    /// either spectator mode or a visible size of at most 12. Sharp focus spans focusHalf on each
    /// side of the focal distance. For example, size 10 outside spectator mode gives focusHalf 1.7
    /// and transition 3; a strength of 0.5 yields the base blur amount.
    /// </summary>
    private void UpdateDepthOfField()
    {
        if (_cameraAttributes is null)
            return;

        var spectator = _state?.IsSpectatorMode == true;
        var enabled = _depthOfFieldStrength > 0.001f && !_trackLayingActive &&
            !_routeDraftingActive && (spectator || _cameraSize <= 12f);
        _cameraAttributes.DofBlurNearEnabled = enabled;
        _cameraAttributes.DofBlurFarEnabled = enabled;
        if (!enabled)
            return;

        var focalDistance = GetPerspectiveCameraDistance(_cameraSize);
        var focusHalf = spectator
            ? Mathf.Max(4.2f, _cameraSize * 0.18f)
            : Mathf.Max(1.7f, _cameraSize * 0.15f);
        var transition = spectator
            ? Mathf.Max(5f, _cameraSize * 0.24f)
            : Mathf.Max(3f, _cameraSize * 0.22f);
        _cameraAttributes.DofBlurNearDistance = focalDistance - focusHalf;
        _cameraAttributes.DofBlurNearTransition = transition;
        _cameraAttributes.DofBlurFarDistance = focalDistance + focusHalf;
        _cameraAttributes.DofBlurFarTransition = transition;
        _cameraAttributes.DofBlurAmount =
            (spectator ? 0.024f : 0.012f) * (_depthOfFieldStrength / 0.5f);
    }

    /// <summary>
    /// Distance at which the given visible height fills the view, using a 15° half-angle (30°
    /// vertical field). For example, a height of 10 gives 10 / (2·tan 15°) ≈ 18.66.
    /// </summary>
    private static float GetPerspectiveCameraDistance(float visibleHeight)
    {
        var fieldOfView = Mathf.DegToRad(15f);
        return visibleHeight / (2f * Mathf.Tan(fieldOfView));
    }

    /// <summary>
    /// With a rolling landscape strength above zero, the ray hits the curved surface. Otherwise it
    /// uses the flat y = 0 plane, and IntersectsRay returns null when the ray is parallel or points
    /// away, which reports failure.
    /// </summary>
    private bool TryProjectToMapPlane(Vector2 screenPosition, out Vector3 position)
    {
        var origin = _camera.ProjectRayOrigin(screenPosition);
        var normal = _camera.ProjectRayNormal(screenPosition);
        if (_rollingLandscape.Strength > 0f)
        {
            return _rollingLandscape.IntersectRay(origin, normal, out position);
        }

        var plane = new Plane(Vector3.Up, 0f);
        var intersection = plane.IntersectsRay(origin, normal);
        if (!intersection.HasValue)
        {
            position = default;
            return false;
        }

        position = intersection.Value;
        return true;
    }
}
