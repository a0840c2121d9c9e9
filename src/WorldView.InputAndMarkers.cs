/*
 * Turns mouse and key input on a hex map control into camera moves, hex hover, selection, drag and
 * cancel signals, and draws the map with its site and train markers. _GuiInput updates the shared
 * camera fields _pan and _zoom, the hover and selection hexes, and the drag and pan flags. Camera
 * changes are pushed to the overlay controls, and a redraw is queued. Screen points go through
 * ScreenToWorld and WorldToHex, which checks cached hex centres. _Draw paints terrain under a pan
 * and zoom transform, then resets it and draws overlays, warehouses, factories, cities and hex
 * outlines in screen coordinates.
 */
using System;
using Godot;
using System.Linq;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;
using ValteBex.UI;

public partial class WorldView : Control
{
    /// <summary>
    /// Builds a line-list mesh with one two-vertex segment per hex edge, pairing point i with point
    /// (i + 1) mod length to close each outline. Edges shared by two hexes are emitted twice. With
    /// no world or no hexes, the mesh is returned with no surface added.
    /// </summary>
    private ArrayMesh CreateHexOutlineMesh()
    {
        var vertices = new System.Collections.Generic.List<Vector3>();
        if (_world != null)
        {
            foreach (var hex in _world.Hexes.Values)
            {
                var center = HexToWorld(hex.Coordinate);
                var points = GetHexPoints(center, HexSize);
                for (var i = 0; i < points.Length; i++)
                {
                    vertices.Add(new Vector3(points[i].X, points[i].Y, 0f));
                    var next = points[(i + 1) % points.Length];
                    vertices.Add(new Vector3(next.X, next.Y, 0f));
                }
            }
        }
        var arrays = new Godot.Collections.Array();
        // AddSurfaceFromArrays expects an array sized to ArrayType.Max, with each slot at its
        // ArrayType index; only the vertex slot is filled and the rest stay null.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();
        var mesh = new ArrayMesh();
        if (vertices.Count > 0)
        {
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Lines, arrays);
        }
        return mesh;
    }
    /// <summary>
    /// Builds one hex as six triangles fanned from the origin, 18 vertices in all, with corners at
    /// 0, 60, ..., 300 degrees and radius HexSize. A corner at angle 0 lies at (HexSize, 0), so the
    /// hex is flat-topped and centred on the origin.
    /// </summary>
    private static ArrayMesh CreateHexMesh()
    {
        var vertices = new Vector3[6 * 3];
        for (var sector = 0; sector < 6; sector++)
        {
            var angle = Mathf.DegToRad(60f * sector);
            // The modulo wraps sector 5 back to angle 0, so the last triangle closes the fan.
            var nextAngle = Mathf.DegToRad(60f * ((sector + 1) % 6));
            vertices[sector * 3] = Vector3.Zero;
            vertices[sector * 3 + 1] = new Vector3(HexSize * Mathf.Cos(angle), HexSize * Mathf.Sin(angle), 0f);
            vertices[sector * 3 + 2] = new Vector3(HexSize * Mathf.Cos(nextAngle), HexSize * Mathf.Sin(nextAngle), 0f);
        }

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>
    /// Terrain is drawn in _Draw under the current pan and zoom, so a camera change only needs a
    /// redraw here.
    /// </summary>
    private void SyncTerrainTransform()
    {
        QueueRedraw();
    }

    public void QueueTrainRedraw()
    {
        // IsInstanceValid covers an overlay that has been freed while this field still refers to
        // it.
        if (_trainOverlay != null && GodotObject.IsInstanceValid(_trainOverlay))
        {
            _trainOverlay.QueueRedraw();
        }
    }

    /// <summary>
    /// All three overlays get the same zoom and pan as this control, so their drawings stay aligned
    /// with the map.
    /// </summary>
    private void SyncTrainOverlayCamera()
    {
        if (_trainOverlay != null && GodotObject.IsInstanceValid(_trainOverlay))
        {
            _trainOverlay.SetCamera(_zoom, _pan);
        }
        if (_cityNameOverlay != null && GodotObject.IsInstanceValid(_cityNameOverlay))
        {
            _cityNameOverlay.SetCamera(_zoom, _pan);
        }
        if (_trackPreviewOverlay != null && GodotObject.IsInstanceValid(_trackPreviewOverlay))
        {
            _trackPreviewOverlay.SetCamera(_zoom, _pan);
        }
    }

    /// <summary>
    /// First estimates an odd-q offset cell: columns are 1.5 * HexSize apart, and odd columns sit
    /// half a hex height lower. It then checks the 3x3 block around that guess against _hexCentres
    /// and keeps the nearest centre by squared distance. If none of the nine are cached, the
    /// rounded estimate is returned. Example: X = 3 * HexSize gives q = 2, an even column, so r is
    /// just Y / HexHeight rounded.
    /// </summary>
    private HexCoordinate WorldToHex(Vector2 worldPosition)
    {
        var q = Mathf.RoundToInt(worldPosition.X / (HexSize * 1.5f));
        // q & 1 is 1 for odd columns, including negative odd ones, which removes their half-row
        // shift before rounding.
        var r = Mathf.RoundToInt(worldPosition.Y / HexHeight - 0.5f * (q & 1));
        var nearest = new HexCoordinate(q, r);
        var nearestDistance = float.MaxValue;
        for (var candidateQ = q - 1; candidateQ <= q + 1; candidateQ++)
        {
            for (var candidateR = r - 1; candidateR <= r + 1; candidateR++)
            {
                var candidate = new HexCoordinate(candidateQ, candidateR);
                if (!_hexCentres.TryGetValue(candidate, out var centre))
                {
                    continue;
                }

                var distance = centre.DistanceSquaredTo(worldPosition);
                // The strict comparison means a tie keeps the candidate found first, which has the
                // lower q, then the lower r.
                if (distance >= nearestDistance)
                {
                    continue;
                }

                nearest = candidate;
                nearestDistance = distance;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Returns null when there is no world or the hex is not on the map. It also returns null for a
    /// non-playable hex unless AllowContextInteraction is set.
    /// </summary>
    private HexCoordinate? HexAtScreenPosition(Vector2 screenPosition)
    {
        var hex = WorldToHex(ScreenToWorld(screenPosition));
        return _world?.Hexes.TryGetValue(hex, out var mapHex) == true && (AllowContextInteraction || mapHex.IsPlayable) ? hex : null;
    }

    private void UpdatePointerPosition(Vector2 screenPosition)
    {
        _mousePosition = screenPosition;
        if (_trackPreviewOverlay != null && GodotObject.IsInstanceValid(_trackPreviewOverlay))
        {
            _trackPreviewOverlay.SetMousePosition(screenPosition);
        }
        var previousHoverHex = _hoverHex;
        _hoverHex = HexAtScreenPosition(screenPosition);
        // The hover outline is drawn in _Draw, so moving onto another hex needs a redraw.
        if (_hoverHex != previousHoverHex)
        {
            QueueRedraw();
        }
    }

    /// <summary>
    /// Samples the segment from one pointer position to the next so a fast drag does not skip
    /// hexes. Samples are about 0.45 of a hex's on-screen size apart, and never closer than 2
    /// pixels. Example: HexSize * _zoom = 40 gives a spacing of 18, so a 50-pixel move takes
    /// ceil(50 / 18) = 3 samples, at t = 1/3, 2/3 and 1.
    /// </summary>
    private void EmitDraggedHexes(Vector2 from, Vector2 to)
    {
        var sampleDistance = Mathf.Max(2f, HexSize * _zoom * 0.45f);
        var sampleCount = Math.Max(1, Mathf.CeilToInt(from.DistanceTo(to) / sampleDistance));
        // Sampling starts at 1 because the start point was covered by the previous call or by the
        // press.
        for (var sample = 1; sample <= sampleCount; sample++)
        {
            var hex = HexAtScreenPosition(from.Lerp(to, sample / (float)sampleCount));
            // Only a repeat of the last dragged hex is skipped, so going back to an earlier hex
            // emits HexDragged again.
            if (!hex.HasValue || hex == _lastDraggedHex)
            {
                continue;
            }

            _selectedHex = hex;
            _lastDraggedHex = hex;
            EmitSignal(SignalName.HexDragged, hex.Value.Q, hex.Value.R);
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseMotion mouseMotion)
        {
            // While a drag or pan is active, the position is read from GetLocalMousePosition
            // rather than from the event.
            var motionPosition = _leftDragHeld || _rightButtonHeld || _isPanning
                ? GetLocalMousePosition()
                : mouseMotion.Position;

            // A right press turns into a pan only once the cursor is 6 pixels or more from the
            // press point. A release before that counts as a click and emits CancelRequested.
            if (_rightButtonHeld && !_rightButtonDragged && !_isPanning
                && motionPosition.DistanceTo(_rightPressPosition) >= 6f)
            {
                _rightButtonDragged = true;
                _isPanning = true;
                _panButton = MouseButton.Right;
                // Resetting to the press point makes the first pan step include the distance
                // already moved, so the map does not lag behind the cursor.
                _lastMousePosition = _rightPressPosition;
            }

            if (_isPanning)
            {
                // The screen-space delta is added straight to _pan, because _pan is the
                // translation applied before the zoom scale in _Draw.
                var motion = motionPosition - _lastMousePosition;
                _pan += motion;
                _lastMousePosition = motionPosition;
                SyncTerrainTransform();
                SyncTrainOverlayCamera();
                UpdatePointerPosition(motionPosition);
                QueueRedraw();
                AcceptEvent();
                return;
            }
            else
            {
                UpdatePointerPosition(motionPosition);
                if (AllowHexDragSelection && _leftDragHeld && !_isPanning)
                {
                    EmitDraggedHexes(_lastLeftDragPosition, motionPosition);
                    _lastLeftDragPosition = motionPosition;
                }
            }
        }
        if (@event is InputEventMouseButton mouseButton)
        {
            if (mouseButton.ButtonIndex == MouseButton.Right)
            {
                if (mouseButton.Pressed)
                {
                    _rightButtonHeld = true;
                    // With RightButtonPansImmediately, the press already counts as a drag, so its
                    // release never emits CancelRequested.
                    _rightButtonDragged = RightButtonPansImmediately;
                    _rightPressPosition = mouseButton.Position;
                    _lastMousePosition = mouseButton.Position;
                    if (RightButtonPansImmediately)
                    {
                        _isPanning = true;
                        _panButton = MouseButton.Right;
                    }
                    GrabFocus();
                    AcceptEvent();
                    return;
                }

                // A cancel is only emitted for a right click that was held and never became a
                // drag.
                var suppressCancel = _rightButtonHeld && !_rightButtonDragged;
                _rightButtonHeld = false;
                _rightButtonDragged = false;
                // Panning is cleared only if the right button started it, so a middle-button pan
                // survives a right release.
                if (_panButton == MouseButton.Right)
                {
                    _isPanning = false;
                    _panButton = null;
                }
                if (suppressCancel)
                {
                    EmitSignal(SignalName.CancelRequested);
                }
                AcceptEvent();
                return;
            }

            if (mouseButton.ButtonIndex == MouseButton.WheelUp && mouseButton.Pressed)
            {
                // Anchor the world point beneath the cursor so the map visibly zooms toward it.
                ZoomAt(mouseButton.Position, 1.10f);
                AcceptEvent();
                return;
            }
            if (mouseButton.ButtonIndex == MouseButton.WheelDown && mouseButton.Pressed)
            {
                // Using the reciprocal factor means one wheel-up followed by one wheel-down asks
                // for the same net zoom.
                ZoomAt(mouseButton.Position, 1f / 1.10f);
                AcceptEvent();
                return;
            }
            if (mouseButton.ButtonIndex == MouseButton.Middle && mouseButton.Pressed)
            {
                _isPanning = true;
                _panButton = MouseButton.Middle;
                _lastMousePosition = mouseButton.Position;
                GrabFocus();
                AcceptEvent();
                return;
            }
            if (mouseButton.ButtonIndex == MouseButton.Middle && !mouseButton.Pressed)
            {
                // As with the right button, the pan is only ended if the middle button started it.
                if (_panButton == MouseButton.Middle)
                {
                    _isPanning = false;
                    _panButton = null;
                }
                AcceptEvent();
                return;
            }
            // A left press selects the hovered hex and starts a drag only when
            // AllowHexDragSelection is set. _lastDraggedHex is set to the pressed hex so the first
            // drag sample on it does not emit HexDragged.
            if (mouseButton.ButtonIndex == MouseButton.Left && mouseButton.Pressed)
            {
                UpdatePointerPosition(mouseButton.Position);
                _leftDragHeld = AllowHexDragSelection;
                _lastLeftDragPosition = mouseButton.Position;
                _lastDraggedHex = _hoverHex;
                if (_hoverHex.HasValue)
                {
                    _selectedHex = _hoverHex;
                    EmitSignal(SignalName.HexSelected, _hoverHex.Value.Q, _hoverHex.Value.R);
                }
                AcceptEvent();
                return;
            }
            // A release is handled only when a drag was held. It covers the final stretch of the
            // move before emitting HexDragFinished.
            if (mouseButton.ButtonIndex == MouseButton.Left && !mouseButton.Pressed && _leftDragHeld)
            {
                UpdatePointerPosition(mouseButton.Position);
                EmitDraggedHexes(_lastLeftDragPosition, mouseButton.Position);
                _leftDragHeld = false;
                _lastDraggedHex = null;
                EmitSignal(SignalName.HexDragFinished);
                AcceptEvent();
                return;
            }
        }
        // Reached by any event not handled above; it restores zoom 1 and a pan of (40, 40).
        if (GameInputBindings.Matches(@event, "keyboard_reset_camera"))
        {
            _zoom = 1f;
            _pan = new Vector2(40f, 40f);
            SyncTerrainTransform();
            SyncTrainOverlayCamera();
            QueueRedraw();
            AcceptEvent();
        }
    }

    public override void _Draw()
    {
        // Bake mode draws only the static layers, with no background, camera transform or markers.
        if (_staticOverlayBakeMode)
        {
            DrawContextBoundary();
            DrawTerrainEdges();
            DrawRivers();
            DrawTracks(true, false);
            return;
        }

        DrawRect(new Rect2(Vector2.Zero, Size), new Color("#171D21"));
        if (_world == null)
        {
            return;
        }

        // Terrain is drawn in world coordinates under the pan and zoom transform. A cached
        // texture, when present, replaces the meshes and the outline.
        DrawSetTransform(_pan, 0, new Vector2(_zoom, _zoom));
        if (_terrainCacheTexture != null)
        {
            DrawTextureRect(_terrainCacheTexture, _terrainCacheWorldRect, false);
        }
        else
        {
            if (_terrainMultiMesh != null)
            {
                DrawMultimesh(_terrainMultiMesh, null);
            }

            foreach (var detailMesh in _terrainDetailMeshes.Values)
            {
                DrawMultimesh(detailMesh.Mesh, detailMesh.Texture);
            }

            if (_hexOutlineMesh != null)
            {
                DrawMesh(_hexOutlineMesh, null, modulate: new Color("#455348"));
            }
        }

        // The transform is reset so the later draw calls work in screen coordinates, as their
        // WorldToScreen positions need.
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        // The baked overlay is used only below StaticOverlayMaxZoom; at higher zoom those layers
        // are drawn live.
        if (_staticOverlayCacheTexture != null && _zoom < StaticOverlayMaxZoom)
        {
            DrawSetTransform(_pan, 0, new Vector2(_zoom, _zoom));
            DrawTextureRect(_staticOverlayCacheTexture, _staticOverlayCacheWorldRect, false);
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            // The (live) tracks must still be drawn on top of the baked overlay.
            DrawTracks(false, true);
        }
        else
        {
            DrawContextBoundary();
            DrawTerrainEdges();
            DrawRivers();
            DrawTracks(false, false);
        }
        DrawWarehouses();
        DrawFactories();
        foreach (var city in _world.Cities)
        {
            // With no state, the visibility check is given year 0.
            if (!ShowAllMapSites && !FactoryInvestmentService.IsCityVisible(_state, _world, city, _state?.CurrentYear ?? 0))
            {
                continue;
            }
            DrawCity(city);
        }
        // The hover outline is drawn before the selection outline, so the selection shows on top
        // when both are on one hex.
        if (_hoverHex.HasValue && _world.Hexes.TryGetValue(_hoverHex.Value, out var hoveredHex))
        {
            DrawHoveredHex(hoveredHex);
        }
        if (_selectedHex.HasValue && _world.Hexes.TryGetValue(_selectedHex.Value, out var selectedHex))
        {
            DrawSelectedHex(selectedHex);
        }
    }

    private void DrawTrackCostPreview()
    {
        // Returns early when the preview is valid but has no cost, or when it is invalid and has
        // no edges.
        if (!_previewTrackCost.HasValue && _previewTrackValid) return;
        if (_previewTrackEdges.Count == 0 && !_previewTrackValid) return;

        string label;
        Color colour;
        if (_previewTrackValid && _previewTrackCost.HasValue)
        {
            var cursor = _previewTrackCost.Value;
            // Format "0" rounds to whole pounds: a cost of 1234.6 shows as £1235.
            label = $"£{cursor:0}";
        }
        else
        {
            label = "No route";
        }

        // Orange-red marks an invalid route, red a valid route the player cannot afford, and white
        // an affordable one.
        colour = !_previewTrackValid ? Colors.OrangeRed
            : (_previewTrackAffordable ? Colors.White : Colors.Red);

        var position = _mousePosition + new Vector2(HexSize, 18f);
        // simple outline
        DrawString(ThemeDB.FallbackFont, position + new Vector2(1, 1), label, HorizontalAlignment.Left, -1, 14, Colors.Black);
        DrawString(ThemeDB.FallbackFont, position, label, HorizontalAlignment.Left, -1, 14, colour);
    }

    private Color GetCompanyColor(string color)
    {
        return GameTheme.CompanyColor(color);
    }

    private void DrawWarehouses()
    {
        if (_state == null) return;

        // Warehouses are grouped by hex, and groups are ordered by Q then R. Within a hex they are
        // ordered by company name, then by warehouse name, so each one keeps the same slot from
        // frame to frame.
        foreach (var group in _state.Warehouses
            .GroupBy(warehouse => warehouse.Location)
            .OrderBy(group => group.Key.Q)
            .ThenBy(group => group.Key.R))
        {
            var warehouses = group
                .OrderBy(warehouse => _state.Companies.FirstOrDefault(company => company.Id == warehouse.CompanyId)?.Name ?? "")
                .ThenBy(warehouse => warehouse.Name)
                .ToList();
            var center = WorldToScreen(HexToWorld(group.Key));
            for (var index = 0; index < warehouses.Count; index++)
            {
                var warehouse = warehouses[index];
                var company = _state.Companies.FirstOrDefault(company => company.Id == warehouse.CompanyId);
                var colour = company == null ? GameTheme.Brass : GetCompanyColor(company.Color);
                // The slot offset is scaled by zoom so markers stay in the same place relative to
                // the hex on screen.
                var offset = GetWarehouseOffset(index) * _zoom;
                DrawWarehouseMarker(center + offset, colour, warehouse.Level);
            }
        }
    }

    private void DrawWarehouseMarker(Vector2 center, Color colour, int level)
    {
        // The scale is clamped to 0.65–1.25, and size is at least 5.5. Example: at zoom 1, size is
        // 7.2, giving a body 14.4 wide and 12.96 tall, with the roof peak 7.92 above the centre.
        var scale = Mathf.Clamp(_zoom, 0.65f, 1.25f);
        var size = Mathf.Max(5.5f, 7.2f * scale);
        var bodyRect = new Rect2(center.X - size, center.Y - size * 0.2f, size * 2f, size * 1.8f);
        var roofPoints = new[]
        {
            new Vector2(center.X - size * 1.15f, center.Y - size * 0.2f),
            new Vector2(center.X, center.Y - size * 1.1f),
            new Vector2(center.X + size * 1.15f, center.Y - size * 0.2f),
        };
        DrawCircle(center + new Vector2(1.5f, 2.5f), size * 1.8f, new Color(0f, 0f, 0f, 0.34f));
        DrawPolygon(roofPoints, new[] { colour.Lightened(0.14f) });
        DrawRect(bodyRect, colour.Darkened(0.1f));
        DrawPolyline(roofPoints.Append(roofPoints[0]).ToArray(), new Color("#101418"), Mathf.Max(1f, 1.4f * scale));
        DrawRect(bodyRect, new Color("#101418"), false, Mathf.Max(1f, 1.3f * scale));
        DrawString(ThemeDB.FallbackFont, center + new Vector2(-3f * scale, 4f * scale), level.ToString(), HorizontalAlignment.Left, -1, Mathf.RoundToInt(9f * scale), Colors.White);
    }

    private void DrawFactories()
    {
        // With ShowAllMapSites set, factories are drawn even without a state. Otherwise the state
        // must exist, which makes the later _state! uses non-null.
        if (_world == null || (_state == null && !ShowAllMapSites))
        {
            return;
        }

        foreach (var factory in _world.Factories
            .Where(factory => ShowAllMapSites || FactoryInvestmentService.IsVisible(_state!, factory, _state!.CurrentYear))
            .OrderBy(factory => factory.Location.Q)
            .ThenBy(factory => factory.Location.R))
        {
            // A factory on a city's hex is not drawn, leaving the hex to the city marker.
            if (_world.Cities.Any(city => city.Location == factory.Location))
            {
                continue;
            }

            var center = WorldToScreen(HexToWorld(factory.Location));
            // With no state, the factory's AvailableFromYear is passed as the year.
            DrawFactoryMarker(center, FactoryInvestmentService.IsOpen(_state, factory, _state?.CurrentYear ?? factory.AvailableFromYear));
        }
    }

    private void DrawFactoryMarker(Vector2 center, bool isOpen)
    {
        // Open factories are orange and closed ones are a darker grey. The scale is clamped to
        // 0.65–1.45.
        var scale = Mathf.Clamp(_zoom, 0.65f, 1.45f);
        var body = new Rect2(center.X - 7f * scale, center.Y - 2f * scale, 14f * scale, 9f * scale);
        var colour = isOpen ? new Color("#D98642") : new Color("#6D6761");
        DrawCircle(center + new Vector2(1f, 3f) * scale, 10f * scale, new Color(0f, 0f, 0f, 0.34f));
        DrawRect(body, colour.Darkened(isOpen ? 0.15f : 0.28f));
        DrawLine(new Vector2(center.X - 7f * scale, center.Y - 2f * scale), new Vector2(center.X - 2f * scale, center.Y - 7f * scale), colour.Lightened(0.18f), 3f * scale);
        DrawLine(new Vector2(center.X - 2f * scale, center.Y - 7f * scale), new Vector2(center.X + 3f * scale, center.Y - 2f * scale), colour.Lightened(0.18f), 3f * scale);
        DrawRect(new Rect2(center.X + 3f * scale, center.Y - 10f * scale, 3f * scale, 9f * scale), colour.Darkened(0.32f));
        DrawRect(body, new Color("#101418"), false, Mathf.Max(1f, scale));
    }

    private static Vector2 GetWarehouseOffset(int index)
    {
        // There are eight slots, two rows of two on each side of the hex centre. From the ninth
        // warehouse on, index % 8 reuses slots, so markers overlap.
        return (index % 8) switch
        {
            0 => new Vector2(12f, -13f),
            1 => new Vector2(24f, -13f),
            2 => new Vector2(12f, 1f),
            3 => new Vector2(24f, 1f),
            4 => new Vector2(-24f, -13f),
            5 => new Vector2(-12f, -13f),
            6 => new Vector2(-24f, 1f),
            _ => new Vector2(-12f, 1f),
        };
    }

    private void DrawActiveTrains()
    {
        if (_state == null) return;

        // Only enabled, running services are drawn. They are joined to their train and route by
        // id, and a service whose train or route is not found is dropped. markerIndex is the
        // position in this filtered list.
        var activeTrains = _state.TrainServices
            .Where(service => service.IsEnabled && service.IsRunning)
            .Select(service =>
            {
                var train = _state.CompanyTrains.FirstOrDefault(train => train.Id == service.CompanyTrainId);
                var route = _state.TrainRoutes.FirstOrDefault(route => route.Id == service.TrainRouteId);
                return new { Service = service, Train = train, Route = route };
            })
            .Where(item => item.Train != null && item.Route != null)
            .ToList();

        for (var markerIndex = 0; markerIndex < activeTrains.Count; markerIndex++)
        {
            var item = activeTrains[markerIndex];
            DrawTrainMarker(item.Service, item.Train!, item.Route!, markerIndex);
        }
    }

        private void DrawTrainMarker(TrainService service, CompanyTrain train, TrainRoute route, int markerIndex)
    {
        // A route with no stops gets no marker. The selection highlight is drawn before the
        // marker, so it sits underneath.
        if (route.Stops.Count == 0) return;

        var marker = GetTrainMarkerPose(train, route);
        var company = _state?.Companies.FirstOrDefault(c => c.Id == service.CompanyId);
        var colour = company != null ? GetCompanyColor(company.Color) : Colors.White;
        var markerScale = GetDetailedTrainMarkerScale();
        var center = marker.Position + GetTrainMarkerOffset(markerIndex, marker.Direction, markerScale);

        if (UseDetailedTrainMarkers)
        {
            if (_selectedTrainId == train.Id)
            {
                DrawSelectedDetailedTrainMarker(center, marker.Direction, markerScale, train);
            }

            DrawDetailedTrainMarker(service, train, center, marker.Direction, colour, markerScale);
            return;
        }

        // Default train marker: a circle in the company colour, scaled to the zoom, with a white band
        // and two wheel points suggesting a train.
        if (_selectedTrainId == train.Id)
        {
            DrawSelectedCircleTrainMarker(center);
        }

        DrawCircleTrainMarker(center, colour);
    }

    private void DrawSelectedCircleTrainMarker(Vector2 center)
    {
        // The selection ring radius is at least 8, or 9 * zoom, with a dark disc 3 pixels wider
        // behind it and an outer ring.
        var selectionRadius = Mathf.Max(8f, 9f * _zoom);
        DrawCircle(center, selectionRadius + 3f, new Color(0f, 0f, 0f, 0.55f));
        DrawArc(center, selectionRadius, 0f, Mathf.Tau, 64, new Color("#F0CB73"), Mathf.Max(2.2f, 2.8f * _zoom), true);
        DrawArc(center, selectionRadius + 3f, 0f, Mathf.Tau, 64, new Color("#ff2bff"), Mathf.Max(1.2f, 1.6f * _zoom), true);
    }

    private void DrawCircleTrainMarker(Vector2 center, Color colour)
    {
        // The radius is at least 5: zoom 0.5 gives 5, and zoom 2 gives 12.
        var radius = Mathf.Max(5f, 6f * _zoom);
        var lineWidth = Mathf.Max(1.2f, 1.8f * _zoom);

        DrawCircle(center + new Vector2(1f, 2f), radius + 3f, new Color(0f, 0f, 0f, 0.45f)); // shadow
        DrawCircle(center, radius + 2f, new Color("#0B0D0F")); // dark ring
        DrawCircle(center, radius, colour); // fill
        DrawCircle(center - new Vector2(radius * 0.24f, radius * 0.3f), radius * 0.25f, colour.Lightened(0.55f)); // highlight
        DrawLine(center + new Vector2(-radius * 0.55f, 0f), center + new Vector2(radius * 0.55f, 0f), new Color("#F7F4E7"), lineWidth, antialiased: true); // band
        DrawCircle(center + new Vector2(-radius * 0.35f, radius * 0.45f), Mathf.Max(1.4f, 1.8f * _zoom), Colors.Black); // wheel
        DrawCircle(center + new Vector2(radius * 0.35f, radius * 0.45f), Mathf.Max(1.4f, 1.8f * _zoom), Colors.Black); // wheel
    }

}
