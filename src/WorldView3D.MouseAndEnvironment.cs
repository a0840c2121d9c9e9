/*
 * Turns mouse input into camera moves and map picks for the 3D world view, and builds the
 * lighting, environment, sky, fog and table plaque that depend on the surroundings mode. Button
 * handling and motion handling share a set of drag flags (_isRotating, _isPanning,
 * _rightButtonDragged and the route-stop pointer state). A press sets these flags, motion reads
 * them to pan, rotate or report drags, and the release clears them and decides between a click and
 * a drag. Screen points are projected onto the map and resolved by linear scans to the nearest hex
 * or owned track edge, and the results are mostly reported through signals. Switching the
 * surroundings mode refreshes the plaque, terrain, survey overlay, environment, field of view and
 * pitch in one pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Map;
using ValteBex.Rendering;
using ValteBex.UI;
using ValteBex.World;

public partial class WorldView3D : Node3D
{
    /// <summary>
    /// Every branch that acts marks the input as handled so that other nodes do not react to it as
    /// well. A left release that ends neither a modifier rotation nor a route-stop press is left
    /// unhandled.
    /// </summary>
    private void HandleMouseButton(InputEventMouseButton mouseButton)
    {
        switch (mouseButton.ButtonIndex)
        {
            // Only the press of a wheel event zooms, so each notch zooms once.
            case MouseButton.WheelUp:
                if (mouseButton.Pressed)
                {
                    QueueSmoothZoomAt(mouseButton.Position, WheelZoomFactor(mouseButton, true));
                    EmitSignal(SignalName.CameraZoomed);
                    GetViewport().SetInputAsHandled();
                }
                break;
            case MouseButton.WheelDown:
                if (mouseButton.Pressed)
                {
                    QueueSmoothZoomAt(mouseButton.Position, WheelZoomFactor(mouseButton, false));
                    EmitSignal(SignalName.CameraZoomed);
                    GetViewport().SetInputAsHandled();
                }
                break;
            case MouseButton.Left:
                // On macOS, Ctrl with a left press stands in for a right-button rotate drag,
                // unless a track or route tool needs the click. _modifierRotateActive marks this
                // left drag as a rotation, so its release is handled by the next block and does
                // not reach selection.
                if (mouseButton.Pressed && GameInputBindings.IsMacOS && mouseButton.CtrlPressed &&
                    !_trackLayingActive && !_routeDraftingActive && !_trackWorksActive)
                {
                    CancelSmoothZoom();
                    _isRotating = true;
                    _modifierRotateActive = true;
                    _rightButtonDragged = false;
                    _rightPressPosition = mouseButton.Position;
                    _lastMousePosition = mouseButton.Position;
                    GetViewport().SetInputAsHandled();
                    return;
                }
                // Ending a Ctrl+left rotation never emits CancelRequested, whereas a right click
                // without a drag does.
                if (!mouseButton.Pressed && _modifierRotateActive)
                {
                    _modifierRotateActive = false;
                    _isRotating = false;
                    _rightButtonDragged = false;
                    GetViewport().SetInputAsHandled();
                    return;
                }
                if (mouseButton.Pressed)
                {
                    // In route-stop drag mode, a press on a hex arms a pointer-down. Holding Shift
                    // marks the gesture as an add, which suppresses the drag-start signal and
                    // later turns the release into an add request. A press off the map clears both
                    // flags, so its release is ignored.
                    if (_routeDraftingActive && _routeStopDraggingEnabled)
                    {
                        _routeStopAddModifier = mouseButton.ShiftPressed;
                        if (TryGetHexAtScreenPosition(mouseButton.Position, out HexCoordinate pressedCoordinate))
                        {
                            _routeStopPointerDown = true;
                            if (!_routeStopAddModifier)
                                EmitSignal(SignalName.RouteStopDragStarted, pressedCoordinate.Q, pressedCoordinate.R);
                        }
                        else
                        {
                            _routeStopPointerDown = false;
                            _routeStopAddModifier = false;
                        }
                        GetViewport().SetInputAsHandled();
                    }
                    else
                    {
                        // Selection runs on every press, including both presses of a double click.
                        // The double click also flies the camera to the hex, but only when no tool
                        // owns the click.
                        SelectHexAtScreenPosition(mouseButton.Position);
                        if (mouseButton.DoubleClick && !_trackLayingActive && !_routeDraftingActive && !_trackWorksActive &&
                            TryGetHexAtScreenPosition(mouseButton.Position, out HexCoordinate doubleClickedCoordinate))
                        {
                            SwoopToHex(doubleClickedCoordinate);
                            EmitSignal(SignalName.HexDoubleClicked,
                                doubleClickedCoordinate.Q, doubleClickedCoordinate.R);
                            EmitSignal(SignalName.CameraManipulated);
                        }
                        GetViewport().SetInputAsHandled();
                    }
                }
                else if (!mouseButton.Pressed && _routeStopPointerDown)
                {
                    // This releases an armed route-stop press. When it is released off the map,
                    // releasedCoordinate is the default coordinate and releasedOnMap is false, so
                    // receivers must check the flag before using Q and R.
                    _routeStopPointerDown = false;
                    bool addModifier = _routeStopAddModifier;
                    _routeStopAddModifier = false;
                    bool releasedOnMap = TryGetHexAtScreenPosition(
                        mouseButton.Position, out HexCoordinate releasedCoordinate);
                    if (addModifier)
                        EmitSignal(SignalName.RouteStopAddRequested,
                            releasedCoordinate.Q, releasedCoordinate.R, releasedOnMap);
                    else
                        EmitSignal(SignalName.RouteStopDragFinished,
                            releasedCoordinate.Q, releasedCoordinate.R, releasedOnMap);
                    GetViewport().SetInputAsHandled();
                }
                break;
            case MouseButton.Middle:
                // The middle button holds a pan: the press starts it, the release stops it, and
                // motion pans while _isPanning is set.
                if (mouseButton.Pressed)
                {
                    CancelSmoothZoom();
                }
                _isPanning = mouseButton.Pressed;
                _lastMousePosition = mouseButton.Position;
                GetViewport().SetInputAsHandled();
                break;
            case MouseButton.Right:
                if (mouseButton.Pressed)
                {
                    CancelSmoothZoom();
                    // During track works the right press is only consumed; the action request is
                    // sent on release instead.
                    if (_trackWorksActive)
                    {
                        GetViewport().SetInputAsHandled();
                    }
                    else
                    {
                        // Route editing with stop dragging takes precedence, so a right press
                        // resets the edit rather than cancelling drafting.
                        if (_routeDraftingActive && _routeStopDraggingEnabled)
                        {
                            EmitSignal(SignalName.RouteEditResetRequested);
                            GetViewport().SetInputAsHandled();
                            break;
                        }
                        if (_trackLayingActive || _routeDraftingActive)
                        {
                            EmitSignal(SignalName.CancelRequested);
                            GetViewport().SetInputAsHandled();
                            break;
                        }
                        // Otherwise the press only arms a rotation. Motion (using a 6-pixel
                        // threshold) and the release decide whether it was a click or a drag.
                        _isRotating = true;
                        _rightButtonDragged = false;
                        _rightPressPosition = mouseButton.Position;
                        _lastMousePosition = mouseButton.Position;
                        GetViewport().SetInputAsHandled();
                    }
                }
                else
                {
                    if (_trackWorksActive)
                    {
                        EmitSignal(SignalName.TrackWorksActionsRequested);
                        GetViewport().SetInputAsHandled();
                        break;
                    }
                    // A right press released before the pointer moved 6 pixels counts as a click
                    // and cancels, while a real drag only rotates. For example, a press at
                    // (100,100) followed by motion to (103,104) is 5 pixels away, so the release
                    // still counts as a click.
                    bool wasClick = _isRotating && !_rightButtonDragged;
                    _isRotating = false;
                    _rightButtonDragged = false;
                    if (wasClick)
                    {
                        EmitSignal(SignalName.CancelRequested);
                    }
                    GetViewport().SetInputAsHandled();
                }
                break;
        }
    }

    /// <summary>
    /// Factor carries the scroll amount. A value of zero or less counts as one notch, and other
    /// values are clamped to [0.1, 4]. Each notch multiplies by 0.86 when zooming in and by its
    /// reciprocal when zooming out, so equal scrolls in and out cancel. Factor 2 gives 0.7396 in
    /// and about 1.352 out; Factor 10 is clamped to 4 and gives about 0.547.
    /// </summary>
    private static float WheelZoomFactor(InputEventMouseButton mouseButton, bool zoomIn)
    {
        float ticks = mouseButton.Factor > 0.0f ? Mathf.Clamp(mouseButton.Factor, 0.1f, 4.0f) : 1.0f;
        float scrollFactor = Mathf.Pow(0.86f, ticks);
        return zoomIn ? scrollFactor : 1.0f / scrollFactor;
    }

    /// <summary>
    /// Setting the target equal to the current size leaves the camera where it is; this runs before
    /// a pan, rotate or tool gesture takes over.
    /// </summary>
    private void CancelSmoothZoom()
    {
        _smoothZoomActive = false;
        _smoothZoomTargetSize = _cameraSize;
    }

    /// <summary>
    /// Both the projection and the hex lookup must succeed; if the projection fails, coordinate
    /// stays at its default.
    /// </summary>
    private bool TryGetHexAtScreenPosition(Vector2 screenPosition, out HexCoordinate coordinate)
    {
        coordinate = default;
        return TryProjectToMapPlane(screenPosition, out Vector3 mapPosition)
            && TryFindHexAtWorldPosition(mapPosition, out coordinate);
    }

    /// <summary>
    /// Tries the targets in a fixed priority and stops at the first hit: a contract marker, a track
    /// edge during track works, an owned edge during warehouse construction, a hex, then a
    /// territory survey slot.
    /// </summary>
    private void SelectHexAtScreenPosition(Vector2 screenPosition)
    {
        if (_world == null)
        {
            return;
        }

        // Markers are only hit-tested when sleepers are visible and no track or route tool is
        // active; markerHit is passed through unchanged.
        if (!_trackLayingActive && !_routeDraftingActive && _trackRenderer.SleepersVisible &&
            _contractMarkerRenderer.TryHit(_camera, screenPosition, out bool markerHit))
        {
            EmitSignal(SignalName.ContractMarkerSelected, markerHit);
            return;
        }

        if (!TryProjectToMapPlane(screenPosition, out Vector3 mapPosition))
        {
            return;
        }

        if (_trackWorksActive && TryFindTrackEdgeAtWorldPosition(mapPosition, out MapEdge trackWorkEdge))
        {
            EmitSignal(SignalName.TrackEdgeSelected, trackWorkEdge.Id.ToString());
            return;
        }

        // Warehouse construction snaps to the company's own track within 0.45 units and selects
        // the edge end nearer the click, so a click anywhere along the edge yields a hex that the
        // track touches.
        if (_warehouseConstructionActive && _warehouseConstructionCompanyId.HasValue &&
            TryFindTrackEdgeAtWorldPosition(
                mapPosition,
                out MapEdge warehouseEdge,
                _warehouseConstructionCompanyId,
                maximumDistance: 0.45f))
        {
            HexCoordinate endpoint = NearestEdgeEndpoint(mapPosition, warehouseEdge);
            EmitSignal(SignalName.HexSelected, endpoint.Q, endpoint.R);
            return;
        }

        // Survey slots are only tried where no hex centre is close enough, which means off the
        // board.
        if (!TryFindHexAtWorldPosition(mapPosition, out HexCoordinate coordinate))
        {
            if (_territorySurveyRenderer.TryGetSlot(mapPosition, out TerritorySlot clickedSlot))
                EmitSignal(SignalName.TerritorySurveyRequested, clickedSlot.X, clickedSlot.Y);
            return;
        }

        EmitSignal(SignalName.HexSelected, coordinate.Q, coordinate.R);
        GD.Print($"Selected hex: {coordinate.Q},{coordinate.R}");
    }

    /// <summary>
    /// Finds the owned track edge nearest the point in the XZ plane. Only edges with an owner
    /// qualify, and when ownerCompanyId is given, only that owner's edges count. The running
    /// minimum holds plain distances from DistanceToSegment and is compared unsquared with
    /// maximumDistance, which defaults to 0.28. On false, edge can still hold the nearest candidate
    /// beyond the limit, or null if no edge qualified.
    /// </summary>
    private bool TryFindTrackEdgeAtWorldPosition(Vector3 worldPosition, out MapEdge edge,
        Guid? ownerCompanyId = null, float? maximumDistance = null)
    {
        edge = null!;
        if (_world == null)
        {
            return false;
        }

        Vector2 point = new(worldPosition.X, worldPosition.Z);
        float maximumDistanceSquared = float.MaxValue;
        foreach (MapEdge candidate in _world.Edges.Where(candidate =>
                     candidate.OwnerCompanyId.HasValue &&
                     (!ownerCompanyId.HasValue ||
                      candidate.OwnerCompanyId == ownerCompanyId)))
        {
            // Each edge is treated as a straight segment between its two hex centres, ignoring
            // height.
            Vector3 a = HexGeometry.Centre(candidate.A);
            Vector3 b = HexGeometry.Centre(candidate.B);
            float distanceSquared = DistanceToSegment(point, new Vector2(a.X, a.Z), new Vector2(b.X, b.Z));
            // Because the comparison is strict, the first of several equally near edges in
            // enumeration order is kept.
            if (distanceSquared >= maximumDistanceSquared)
            {
                continue;
            }

            maximumDistanceSquared = distanceSquared;
            edge = candidate;
        }

        return maximumDistanceSquared <= (maximumDistance ?? 0.28f);
    }

    /// <summary>
    /// Returns whichever end's hex centre is nearer the point; a tie goes to A.
    /// </summary>
    private static HexCoordinate NearestEdgeEndpoint(Vector3 worldPosition, MapEdge edge)
    {
        Vector2 point = new(worldPosition.X, worldPosition.Z);
        Vector3 a = HexGeometry.Centre(edge.A);
        Vector3 b = HexGeometry.Centre(edge.B);
        return point.DistanceSquaredTo(new Vector2(a.X, a.Z)) <=
            point.DistanceSquaredTo(new Vector2(b.X, b.Z))
                ? edge.A
                : edge.B;
    }

    /// <summary>
    /// Projects the point onto the segment with t clamped to [0,1], and falls back to the distance
    /// to a when the segment is nearly zero-length. For a=(0,0), b=(2,0) and point (1,1), t=0.5 and
    /// the distance is 1. For point (3,0), t=1.5 is clamped to 1 and the distance is 1.
    /// </summary>
    private static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        Vector2 segment = b - a;
        float lengthSquared = segment.LengthSquared();
        if (lengthSquared <= 0.0001f)
        {
            return point.DistanceTo(a);
        }

        float t = Mathf.Clamp((point - a).Dot(segment) / lengthSquared, 0.0f, 1.0f);
        return point.DistanceTo(a + segment * t);
    }

    /// <summary>
    /// Scans every hex for the nearest centre, so the cost grows with board size on each hover and
    /// click. A point farther than the squared limit from every centre returns false, even though
    /// coordinate then holds the nearest candidate.
    /// </summary>
    private bool TryFindHexAtWorldPosition(Vector3 worldPosition, out HexCoordinate coordinate)
    {
        coordinate = default;
        if (_world == null || _world.Hexes.Count == 0)
        {
            return false;
        }

        Vector2 point = new(worldPosition.X, worldPosition.Z);
        float nearestDistanceSquared = float.MaxValue;
        bool found = false;
        foreach (HexCoordinate candidate in _world.Hexes.Keys)
        {
            Vector3 centre = HexGeometry.Centre(candidate);
            Vector2 candidatePoint = new(centre.X, centre.Z);
            float distanceSquared = point.DistanceSquaredTo(candidatePoint);
            if (distanceSquared >= nearestDistanceSquared)
            {
                continue;
            }

            nearestDistanceSquared = distanceSquared;
            coordinate = candidate;
            found = true;
        }

        if (!found)
        {
            return false;
        }

        return nearestDistanceSquared <= 1.1024998f;
    }

    /// <summary>
    /// _lastMousePosition is updated before any branch runs, so each delta measures from the
    /// previous event or from the press that reset it. Panning takes precedence over rotating.
    /// </summary>
    private void HandleMouseMotion(InputEventMouseMotion mouseMotion)
    {
        Vector2 delta = mouseMotion.Position - _lastMousePosition;
        _lastMousePosition = mouseMotion.Position;

        if (_isPanning)
        {
            PanCamera(delta);
            // Only moves longer than one pixel count as manipulation, so jitter of a pixel or less
            // emits nothing.
            if (delta.LengthSquared() > 1.0f)
            {
                EmitSignal(SignalName.CameraManipulated);
            }
            GetViewport().SetInputAsHandled();
            return;
        }

        if (_isRotating)
        {
            // Once the pointer is 6 pixels or more from the press, the drag state holds until
            // release. Rotation starts only after that point, so a small wobble during a click
            // never turns the camera, and the pixels moved before the threshold are not applied.
            if (!_rightButtonDragged &&
                mouseMotion.Position.DistanceTo(_rightPressPosition) >= 6.0f)
            {
                _rightButtonDragged = true;
            }
            if (_rightButtonDragged)
            {
                RotateCamera(delta);
                if (delta.LengthSquared() > 1.0f)
                {
                    EmitSignal(SignalName.CameraManipulated);
                }
            }
            GetViewport().SetInputAsHandled();
            return;
        }

        UpdateHoveredHex(mouseMotion.Position);
    }

    /// <summary>
    /// Hover is tracked only for track laying and route drafting. Any failure clears the hover, and
    /// HoverCleared is emitted only if something was hovered.
    /// </summary>
    private void UpdateHoveredHex(Vector2 screenPosition)
    {
        if (_trackWorksActive)
        {
            return;
        }

        if (!(_trackLayingActive || _routeDraftingActive) ||
            !TryProjectToMapPlane(screenPosition, out Vector3 mapPosition) ||
            !TryFindHexAtWorldPosition(mapPosition, out HexCoordinate coordinate))
        {
            if (_hoveredHex.HasValue)
            {
                _hoveredHex = null;
                EmitSignal(SignalName.HoverCleared);
            }

            return;
        }

        // During a route-stop drag that is not a Shift add, every motion is reported with both the
        // raw map position and the hex, even when the hex has not changed.
        if (_routeStopPointerDown && _routeStopDraggingEnabled && !_routeStopAddModifier)
        {
            _hoveredHex = coordinate;
            EmitSignal(SignalName.RouteStopDragMoved,
                mapPosition.X, mapPosition.Z, coordinate.Q, coordinate.R);
            return;
        }

        // Outside a drag, HexHovered fires only when the hovered hex changes.
        if (!_hoveredHex.HasValue || _hoveredHex.GetValueOrDefault() != coordinate)
        {
            _hoveredHex = coordinate;
            EmitSignal(SignalName.HexHovered, coordinate.Q, coordinate.R);
        }
    }

    /// <summary>
    /// Casts a camera ray onto the rolling landscape when its strength is positive, otherwise onto
    /// the flat Y=0 plane. It returns false when the ray misses, for example when the ray is
    /// parallel to the plane or points away from it.
    /// </summary>
    private bool TryGetMapPosition(Vector2 mousePosition, out Vector3 mapPosition)
    {
        Vector3 origin = _camera.ProjectRayOrigin(mousePosition);
        Vector3 normal = _camera.ProjectRayNormal(mousePosition);

        if (_rollingLandscape.Strength > 0.0f)
        {
            return _rollingLandscape.IntersectRay(origin, normal, out mapPosition);
        }

        Plane mapPlane = new Plane(Vector3.Up, 0.0f);
        if (mapPlane.IntersectsRay(origin, normal) is not Vector3 intersection)
        {
            mapPosition = default;
            return false;
        }

        mapPosition = intersection;
        return true;
    }

    /// <summary>
    /// Converts a pixel drag into ground movement, using cameraSize divided by viewport height as
    /// world units per pixel. With a size of 20 and a height of 1000 this is 0.02, so dragging 50
    /// pixels right moves the rig 1 unit along the camera's flattened left, and the map follows the
    /// cursor. Holding the height at 1 or more avoids dividing by zero.
    /// </summary>
    private void PanCamera(Vector2 screenDelta)
    {
        Vector2 viewportSize = GetViewport().GetVisibleRect().Size;
        float viewportHeight = Mathf.Max(1.0f, viewportSize.Y);
        float worldUnitsPerPixel = _cameraSize / viewportHeight;
        Vector3 right = _camera.GlobalBasis.X;
        // Removing the vertical parts keeps the pan on the ground. Normalisation is skipped for a
        // near-zero axis, so that axis then adds almost nothing.
        right.Y = 0.0f;
        if (right.LengthSquared() > 0.0001f)
        {
            right = right.Normalized();
        }

        Vector3 forward = -_camera.GlobalBasis.Z;
        forward.Y = 0.0f;
        if (forward.LengthSquared() > 0.0001f)
        {
            forward = forward.Normalized();
        }

        Vector3 previousRigPosition = _cameraRig.GlobalPosition;
        _cameraRig.GlobalPosition += -right * screenDelta.X * worldUnitsPerPixel
            + forward * screenDelta.Y * worldUnitsPerPixel;
        ClampCameraTarget();

        // The movement is measured after clamping, so the exhibition offset accumulates only what
        // the rig actually moved.
        if (_exhibitionMode)
        {
            _presentationPanOffset += _cameraRig.GlobalPosition - previousRigPosition;
        }
    }

    /// <summary>
    /// Keeps the rig inside the map bounds with a margin of 0.16 of the camera size, multiplied by
    /// the aspect ratio horizontally and capped at half the map. For a map 40 wide, a size of 20
    /// and an aspect of 1.6, the margin is 5.12 and X is clamped to [min+5.12, max−5.12]. When the
    /// cap applies, both limits meet and the rig is pinned to the centre. Nothing happens until the
    /// map bounds are known.
    /// </summary>
    private void ClampCameraTarget()
    {
        if (!_hasMapBounds)
        {
            return;
        }

        Vector2 viewportSize = GetViewport().GetVisibleRect().Size;
        float aspectRatio = viewportSize.Y > 1.0f ? viewportSize.X / viewportSize.Y : 1.6f;
        float mapWidth = _mapMaxX - _mapMinX;
        float mapHeight = _mapMaxZ - _mapMinZ;
        float visibleHalfWidth = Mathf.Min(mapWidth * 0.5f, _cameraSize * aspectRatio * 0.16f);
        float visibleHalfHeight = Mathf.Min(mapHeight * 0.5f, _cameraSize * 0.16f);
        Vector3 position = _cameraRig.GlobalPosition;
        position.X = Mathf.Clamp(position.X, _mapMinX + visibleHalfWidth, _mapMaxX - visibleHalfWidth);
        position.Z = Mathf.Clamp(position.Z, _mapMinZ + visibleHalfHeight, _mapMaxZ - visibleHalfHeight);
        _cameraRig.GlobalPosition = position;
    }

    /// <summary>
    /// Yaw is unbounded, but pitch is clamped to [-80, -8] degrees so the camera always looks down
    /// and never flips.
    /// </summary>
    private void RotateCamera(Vector2 screenDelta)
    {
        _cameraYaw -= screenDelta.X * RotationSensitivity;
        _cameraPitchAngle -= screenDelta.Y * RotationSensitivity;
        _cameraPitchAngle = Mathf.Clamp(_cameraPitchAngle, -80.0f, -8.0f);
        ApplyCameraTransform();
    }

    /// <summary>
    /// Adds a shadow-casting sun and a weaker fill light with no shadow or specular. The
    /// environment is kept in _worldEnvironment so UpdateWorldEnvironment can change it later, and
    /// the board-mode reset there restores these background values.
    /// </summary>
    private void CreateLighting()
    {
        DirectionalLight3D sun = new()
        {
            Name = "Sun",
            RotationDegrees = new Vector3(-55.0f, -35.0f, 0.0f),
            LightColor = new Color("#FFE5C7"),
            LightEnergy = 1.05f,
            ShadowEnabled = true,
            ShadowOpacity = 0.72f,
            ShadowBlur = 2.0f,
            LightAngularDistance = 1.5f,
            DirectionalShadowMode = DirectionalLight3D.ShadowMode.Orthogonal,
            DirectionalShadowMaxDistance = 120.0f,
            ShadowBias = 0.01f,
            ShadowNormalBias = 0.12f
        };
        AddChild(sun);

        DirectionalLight3D warmFill = new()
        {
            Name = "WarmFill",
            RotationDegrees = new Vector3(-32.0f, 145.0f, 0.0f),
            LightColor = new Color("#F4DDC6"),
            LightEnergy = 0.18f,
            LightSpecular = 0.0f,
            ShadowEnabled = false
        };
        AddChild(warmFill);

        _worldEnvironment = new WorldEnvironment
        {
            Name = "WorldEnvironment",
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color("#40362F"),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color("#E8DDCA"),
                AmbientLightEnergy = 0.26f,
                TonemapMode = Godot.Environment.ToneMapper.Agx,
                TonemapExposure = 0.85f,
                TonemapWhite = 1.15f,
                AdjustmentEnabled = true,
                AdjustmentBrightness = 1.0f,
                AdjustmentContrast = 1.07f,
                AdjustmentSaturation = 1.18f,
                SsaoEnabled = true,
                SsaoRadius = 0.42f,
                SsaoIntensity = 0.85f,
                SsaoPower = 1.0f,
                SsaoDetail = 0.3f,
                SsaoHorizon = 0.05f,
                SsaoSharpness = 0.55f,
                SsaoLightAffect = 0.05f,
            }
        };
        AddChild(_worldEnvironment);
    }

    /// <summary>
    /// The old default pitch is read before the mode changes. A pitch still within 0.1 degrees of
    /// that default moves to the new mode's default, while a pitch the user has set is kept. The
    /// camera checks cover calls made before the camera exists or after it has been freed.
    /// </summary>
    public void SetMapSurroundingsMode(MapSurroundingsMode mode)
    {
        float previousDefaultPitch = DefaultCameraPitch;
        _surroundingsMode = mode;
        UpdateTablePlaque();
        _terrainRenderer?.SetSurroundingsMode(mode);
        _territoryRenderSignature = int.MinValue;
        if (_state != null)
            _territorySurveyRenderer?.Render(_state, mode);
        UpdateWorldEnvironment();
        if (_camera != null && GodotObject.IsInstanceValid(_camera))
        {
            _camera.Fov = mode == MapSurroundingsMode.ExtendedLandscape
                ? LandscapeFieldOfView : PerspectiveFieldOfView;
            if (Mathf.Abs(_cameraPitchAngle - previousDefaultPitch) < 0.1f)
            {
                _cameraPitchAngle = DefaultCameraPitch;
            }
            ApplyCameraTransform();
        }
    }

    /// <summary>
    /// The plaque is created on first use. If the texture fails to load, the plaque stays null and
    /// the next call tries again.
    /// </summary>
    private void UpdateTablePlaque()
    {
        if (_tablePlaque == null)
        {
            Texture2D texture = GD.Load<Texture2D>("res://Images/valtebex-plaque.png");
            if (texture == null)
            {
                return;
            }

            _tablePlaque = new Sprite3D
            {
                Name = "TablePlaque",
                Texture = texture,
                PixelSize = 0.0022f,
                NoDepthTest = false,
                AlphaCut = SpriteBase3D.AlphaCutMode.OpaquePrepass,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Shaded = true,
                Modulate = new Color(1.0f, 1.0f, 1.0f, 0.88f)
            };
            AddChild(_tablePlaque);
        }

        // Visibility is set before the early return, so leaving wooden-table mode hides the
        // plaque.
        _tablePlaque.Visible = _surroundingsMode == MapSurroundingsMode.WoodenTable && _hasMapBounds;
        if (!_tablePlaque.Visible || _world == null || _world.Hexes.Count == 0)
        {
            return;
        }

        // The plaque is centred on the X range of the hex centres, just below the board and past
        // its back row. A -90 degree turn about X makes the sprite, which faces +Z by default,
        // face upward.
        List<Vector3> hexCentres = _world.Hexes.Values
            .Select(hex => HexGeometry.Centre(hex.Coordinate))
            .ToList();
        float centreX = (hexCentres.Min(point => point.X) + hexCentres.Max(point => point.X)) * 0.5f;
        float backEdgeZ = hexCentres.Max(point => point.Z) + 1.0f;
        _tablePlaque.Position = new Vector3(centreX, -0.58f, backEdgeZ + 5.68f);
        _tablePlaque.RotationDegrees = new Vector3(-90.0f, 0.0f, 0.0f);
    }

    /// <summary>
    /// Picks the landscape or board pitch according to the current surroundings mode;
    /// SetMapSurroundingsMode reads it before and after switching.
    /// </summary>
    private float DefaultCameraPitch => _surroundingsMode == MapSurroundingsMode.ExtendedLandscape
        ? LandscapeCameraPitch : BoardCameraPitch;

    /// <summary>
    /// Board modes restore the colour background and remove the sky and fog. Landscape mode builds
    /// a new sky each time it is called.
    /// </summary>
    private void UpdateWorldEnvironment()
    {
        if (_worldEnvironment == null || !GodotObject.IsInstanceValid(_worldEnvironment))
            return;
        Godot.Environment environment = _worldEnvironment.Environment;
        if (_surroundingsMode != MapSurroundingsMode.ExtendedLandscape)
        {
            environment.FogEnabled = false;
            environment.BackgroundMode = Godot.Environment.BGMode.Color;
            environment.BackgroundColor = new Color("#40362F");
            environment.Sky = null;
            return;
        }

        Color horizon = ResolveHorizonTerrainColour();
        // The sky horizon moves only 8% toward the lightened terrain colour. The fog uses the same
        // colour, so distant land blends into the sky at the horizon.
        Color skyHorizonColour = new Color("#EADBC7").Lerp(horizon.Lightened(0.58f), 0.08f);
        ProceduralSkyMaterial skyMaterial = new()
        {
            SkyTopColor = new Color("#8AA9B5"),
            SkyHorizonColor = skyHorizonColour,
            GroundBottomColor = horizon.Darkened(0.3f),
            GroundHorizonColor = horizon.Lightened(0.34f),
            SunAngleMax = 12.0f,
            SunCurve = 0.12f
        };
        environment.Sky = new Sky
        {
            SkyMaterial = skyMaterial,
            ProcessMode = Sky.ProcessModeEnum.Automatic,
        };
        environment.BackgroundMode = Godot.Environment.BGMode.Sky;
        environment.FogEnabled = true;
        environment.FogMode = Godot.Environment.FogModeEnum.Depth;
        environment.FogLightColor = skyHorizonColour;
        environment.FogLightEnergy = 0.82f;
        environment.FogDensity = 0.52f;
        environment.FogAerialPerspective = 0.82f;
        environment.FogSkyAffect = 0.12f;
        environment.FogDepthCurve = 1.35f;
        // This must run after fog is enabled, because UpdateLandscapeFog returns early when fog is
        // off.
        UpdateLandscapeFog();
    }

    /// <summary>
    /// The landscape surroundings grow out of the board's outer ring, so the sky and fog take the
    /// colour of the land most common on that ring. Ties go to the lower terrain value; a board
    /// with no land on its edge uses the plains colour, as the horizon countryside does.
    /// </summary>
    private Color ResolveHorizonTerrainColour()
    {
        if (_world == null || _world.Hexes.Count == 0)
            return MapVisualPalette.Plains;
        // Scenario-hidden hexes and water are left out. Casting to a nullable type makes an empty
        // result give null, which falls to plains, instead of the enum default being read as a
        // real terrain.
        TerrainType? edgeTerrain = _world.Hexes.Values
            .Where(hex => !hex.IsScenarioHidden && hex.Terrain != TerrainType.Water &&
                HasSharedBoundaryWithUnknownTerritory(hex))
            .GroupBy(hex => hex.Terrain)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key)
            .Select(group => (TerrainType?)group.Key)
            .FirstOrDefault();
        return edgeTerrain switch
        {
            TerrainType.Forest => MapVisualPalette.Forest,
            TerrainType.Hills => MapVisualPalette.Hills,
            TerrainType.Mountains => MapVisualPalette.Mountains,
            TerrainType.Marsh => MapVisualPalette.Marsh,
            _ => MapVisualPalette.Plains,
        };
    }

    /// <summary>
    /// Fog begins past the camera's perspective distance plus a margin that grows with zoom. At a
    /// size of 40, the margin is max(18, 14)=18 and the range is max(110, 112)=112. At a size of
    /// 20, they are 18 and 110.
    /// </summary>
    private void UpdateLandscapeFog()
    {
        if (_worldEnvironment == null || !GodotObject.IsInstanceValid(_worldEnvironment) ||
            _surroundingsMode != MapSurroundingsMode.ExtendedLandscape)
        {
            return;
        }
        Godot.Environment environment = _worldEnvironment.Environment;
        if (!environment.FogEnabled)
            return;
        float beginDistance = GetPerspectiveCameraDistance(_cameraSize) + Mathf.Max(18.0f, _cameraSize * 0.35f);
        float depthRange = Mathf.Max(110.0f, _cameraSize * 2.8f);
        environment.FogDepthBegin = beginDistance;
        environment.FogDepthEnd = beginDistance + depthRange;
    }

}
