using Godot;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Map;
using ValteBex.Rendering;
using ValteBex.Requests;
using ValteBex.Scenarios;
using ValteBex.UI;
using ValteBex.World;
using System;
using System.Linq;
using System.Text.Json;

public partial class WorldView3D
{
	/// <summary>
	/// Produces a hash over everything that shapes warehouse and station rendering; the caller
	/// redraws structures only when this value differs. Iteration order is part of the hash, so
	/// reordering the same collections also forces a redraw.
	/// </summary>
	private static int CalculateStructureRenderSignature(GameState state)
	{
		var hash = new System.HashCode();

		// Company colours determine warehouse/station label colour, so refresh
		// labels when an owner's colour changes without changing their ID.
		foreach (Company company in state.Companies)
		{
			hash.Add(company.Id);
			hash.Add(company.HeadquartersCityId);
			// Case-insensitive, so a colour that differs only in letter case does not trigger a
			// redraw.
			hash.Add(company.Color, System.StringComparer.OrdinalIgnoreCase);
		}

		foreach (Warehouse warehouse in state.Warehouses)
		{
			hash.Add(warehouse.Id);
			hash.Add(warehouse.CompanyId);
			hash.Add(warehouse.Name, System.StringComparer.Ordinal);
			hash.Add(warehouse.Location);
			hash.Add(warehouse.Level);
		}

		foreach (Station station in state.Stations)
		{
			hash.Add(station.Id);
			hash.Add(station.OwnerCompanyId);
			hash.Add(station.Name, System.StringComparer.Ordinal);
			hash.Add(station.Location);
			hash.Add(station.Level);
			hash.Add(station.CorridorDirection);
		}

		AddStructureApproachTracks(ref hash, state.World);
		return hash.ToHashCode();
	}

	/// <summary>
	/// Hash of territory state that decides when territory and survey plaques redraw; requests that
	/// are neither offered nor accepted drop out, so resolving a survey changes the value.
	/// </summary>
	private static int CalculateTerritoryRenderSignature(GameState state)
	{
		var hash = new System.HashCode();
		hash.Add(state.TerritoryExpansion.Enabled);
		hash.Add(state.TerritoryExpansion.RootSeed);
		foreach (TerritorySlot slot in state.TerritoryExpansion.PurchasedSlots)
			hash.Add(slot);

		// Active campaign requests add survey plaques. Track their state and
		// terminal-region coordinates without making topology depend on GameState.
		foreach (RailwayRequest request in state.Requests.Items.Where(request =>
			request.Kind == RailwayRequestKind.SurveyTerritory &&
			request.Status is RailwayRequestStatus.Offered or RailwayRequestStatus.Accepted))
		{
			hash.Add(request.Id);
			hash.Add(request.Status);
			hash.Add(request.TerritoryX);
			hash.Add(request.TerritoryY);
		}

		return hash.ToHashCode();
	}

	/// <summary>
	/// Appends approach-track edge state to the caller's hash; taken by ref because HashCode is a
	/// struct and a copy would lose the additions.
	/// </summary>
	private static void AddStructureApproachTracks(
		ref System.HashCode hash,
		World world)
	{
		// A set gives constant-time membership tests for both ends of every edge.
		var cityHexes = world.Cities.Select(city => city.Location).ToHashSet();
		foreach (MapEdge edge in world.Edges)
		{
			bool visibleQueue =
				edge.TrackStructure == TrackStructureType.MajorBridge &&
				(edge.HasTrack || edge.IsUnderConstruction || edge.IsQueued);
			// Queued or under-construction bridges count even when the topology builder hides
			// them, so their approach structures still redraw.
			if (!TrackTopologyBuilder.IsVisibleTrackEdge(edge) && !visibleQueue)
				continue;
			// Only edges touching a city hex can change a structure's approach, so others are
			// skipped and never enter the hash.
			if (!cityHexes.Contains(edge.A) && !cityHexes.Contains(edge.B))
				continue;

			hash.Add(edge.Id);
			hash.Add(edge.TrackStructure);
			hash.Add(edge.HasTrack);
			hash.Add(edge.IsUnderConstruction);
			hash.Add(edge.IsQueued);
			// Built edges hash their live capacity and unbuilt ones their target, so upgrading a
			// queued bridge redraws before the track exists.
			hash.Add(edge.HasTrack ? edge.TrackCapacity : edge.TargetTrackCapacity);
		}
	}

	private Node3D CreateRoot(string name)
	{
		var node = new Node3D { Name = name };
		AddChild(node);
		return node;
	}
	/// <summary>
	/// Builds rig (yaw and position), pitch node and camera in that parent order, so
	/// ApplyCameraTransform can set each rotation independently.
	/// </summary>
	private void CreateCamera()
	{
		// The pivot owns world focus. The child camera supplies tilt so the
		// rotation gizmo can spin the board around the focused map point.
		_cameraRig = new Node3D { Name = "CameraRig" };
		AddChild(_cameraRig);

		_cameraPitch = new Node3D
		{
			Name = "CameraPitch",
			RotationDegrees = new Vector3(_cameraPitchAngle, 0f, 0f)
		};

		_cameraRig.AddChild(_cameraPitch);

		_camera = new Camera3D
		{
			Name = "Camera3D",
			// Geometry keeps real 3D depth; UI controls are a separate Control
			// layer above this viewport.
			Projection = Camera3D.ProjectionType.Perspective,
			Fov = PerspectiveFieldOfView,
			Current = true,
			Position = new Vector3(
				0f,
				0f,
				GetPerspectiveCameraDistance(_cameraSize)),
			Near = 0.15f,
			Far = 1200f
		};
		_cameraAttributes = new CameraAttributesPractical();
		_camera.Attributes = _cameraAttributes;
		_cameraPitch.AddChild(_camera);
		// The audio listener rides on the camera so positional sound follows the current view.
		_camera.MakeCurrent();

		var audioListener = new AudioListener3D
		{
			Name = "StrategicMapAudioListener"
		};
		_camera.AddChild(audioListener);
		audioListener.MakeCurrent();

		GD.Print($"3D camera current: {_camera.Current}");
	}

	/// <summary>
	/// Places the draggable compass on its own canvas layer so it draws above the 3D viewport.
	/// </summary>
	private void CreateCompassOverlay()
	{
		var layer = new CanvasLayer { Name = "CompassLayer", Layer = 25 };
		AddChild(layer);

		var overlay = new Control
		{
			// Input in empty overlay space must continue to the 3D map.
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		overlay.SetAnchorsAndOffsetsPreset(
			Control.LayoutPreset.FullRect,
			Control.LayoutPresetMode.Minsize,
			0);
		layer.AddChild(overlay);

		// Only the compact widget precisely under the cursor captures its drag.
		_compassFrame = new PanelContainer
		{
			MouseFilter = Control.MouseFilterEnum.Stop,
			MouseDefaultCursorShape = Control.CursorShape.Move,
			TooltipText = GameLocalization.Text("COMPASS_MOVE_TOOLTIP")
		};
		_compassFrame.SetAnchorsPreset(Control.LayoutPreset.TopLeft, keepOffsets: false);
		_compassFrame.OffsetLeft = TrackpadPanScale;
		_compassFrame.OffsetTop = 8f;
		_compassFrame.OffsetRight = 154f;
		_compassFrame.OffsetBottom = 158f;
		_compassFrame.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
		_compassFrame.GuiInput += HandleCompassInput;
		overlay.Resized += ClampCompassToViewport;
		overlay.AddChild(_compassFrame);

		_compassCalendar = new CompassCalendar { Name = "CompassCalendar" };
		_compassFrame.AddChild(_compassCalendar);

		_compassNeedle = new TextureRect
		{
			// The parent frame owns dragging; the image must not block it.
			MouseFilter = Control.MouseFilterEnum.Ignore,
			CustomMinimumSize = new Vector2(88f, 88f),
			PivotOffset = new Vector2(44f, 44f),
			Position = new Vector2(24f, 32f),
			Size = new Vector2(88f, 88f),
			Texture = ResourceLoader.Load<Texture2D>("res://Images/compass-rose.png"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered
		};
		_compassNeedle.TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps;
		_compassCalendar.AddChild(_compassNeedle);
	}

	/// <summary>
	/// Left press starts a drag and release ends it; motion moves the frame only while dragging,
	/// and each handled event is consumed so the map never sees it.
	/// </summary>
	private void HandleCompassInput(InputEvent input)
	{
		if (_compassFrame is null) return;

		if (input is InputEventMouseButton button &&
			button.ButtonIndex == MouseButton.Left)
		{
			if (button.Pressed)
			{
				// Convert the top/right layout placement to a fixed absolute
				// position before moving the widget.
				Vector2 current = _compassFrame.Position;
				_compassFrame.SetAnchorsPreset(Control.LayoutPreset.TopLeft, keepOffsets: false);
				_compassFrame.Position = current;
				_draggingCompass = true;
			}
			else
			{
				_draggingCompass = false;
			}
			_compassFrame.AcceptEvent();
			return;
		}

		if (input is not InputEventMouseMotion motion || !_draggingCompass)
			return;

		_compassFrame.Position += motion.Relative;
		ClampCompassToViewport();
		_compassFrame.AcceptEvent();
	}

	/// <summary>
	/// Keeps the whole frame on screen; when the viewport is smaller than the frame the maximum
	/// falls to zero and it pins to the top-left.
	/// </summary>
	private void ClampCompassToViewport()
	{
		if (_compassFrame is null || !_compassFrame.IsInsideTree()) return;

		Vector2 viewport = GetViewport().GetVisibleRect().Size;
		var maxPosition = new Vector2(
			Mathf.Max(0f, viewport.X - _compassFrame.Size.X),
			Mathf.Max(0f, viewport.Y - _compassFrame.Size.Y));
		_compassFrame.Position = _compassFrame.Position.Clamp(Vector2.Zero, maxPosition);
	}

	/// <summary>
	/// Computes pan bounds and overview zoom limit from the board, then either resets the view or
	/// keeps it; does nothing for an empty map.
	/// </summary>
	private void FocusCameraOnWorld(World world, bool preserveView = false)
	{
		if (world.Hexes.Count == 0)
			return;

		var positions = world.Hexes.Values
			.Select(hex => TerrainRenderer.HexToWorld(hex.Coordinate))
			.ToList();

		float minX = positions.Min(position => position.X);
		float maxX = positions.Max(position => position.X);
		float minZ = positions.Min(position => position.Z);
		float maxZ = positions.Max(position => position.Z);

		// Purchasable territory widens the pan envelope, while the initial
		// focus stays on the current board.
		float boundsMinX = minX;
		float boundsMaxX = maxX;
		float boundsMinZ = minZ;
		float boundsMaxZ = maxZ;

		if (_state?.TerritoryExpansion.Enabled == true)
		{
			foreach (var preview in TerritoryExpansionService.GetPreviews(_state)
				.Where(preview => preview.Available))
			{
				// New landscape visibly extends the hex board. Without it only
				// the compact survey plaque needs to stay reachable.
				Vector3[] surveyPoints =
					_surroundingsMode == MapSurroundingsMode.ExtendedLandscape
					? new Vector3[]
					{
						HexGeometry.Centre(new HexCoordinate(preview.MinQ, preview.MinR)),
						HexGeometry.Centre(new HexCoordinate(preview.MaxQ, preview.MinR)),
						HexGeometry.Centre(new HexCoordinate(preview.MaxQ, preview.MaxR)),
						HexGeometry.Centre(new HexCoordinate(preview.MinQ, preview.MaxR))
					}
					: new[] { TerritorySurveyRenderer.GetCompactPlaquePosition(
						_state,
						preview) };
				boundsMinX = Mathf.Min(boundsMinX, surveyPoints.Min(point => point.X));
				boundsMaxX = Mathf.Max(boundsMaxX, surveyPoints.Max(point => point.X));
				boundsMinZ = Mathf.Min(boundsMinZ, surveyPoints.Min(point => point.Z));
				boundsMaxZ = Mathf.Max(boundsMaxZ, surveyPoints.Max(point => point.Z));
			}
		}

		// One unit of margin on each side lets the focus reach the outermost hex centres.
		_mapMinX = boundsMinX - 1f;
		_mapMaxX = boundsMaxX + 1f;
		_mapMinZ = boundsMinZ - 1f;
		_mapMaxZ = boundsMaxZ + 1f;
		_hasMapBounds = true;

		Vector2 viewportSize = GetViewport().GetVisibleRect().Size;
		// Falls back to a 1.6 aspect while the viewport has no usable height, avoiding a divide by
		// near zero.
		float viewportAspect = viewportSize.Y > 1f
			? viewportSize.X / viewportSize.Y
			: 1.6f;
		float mapWidth = _mapMaxX - _mapMinX;
		float mapDepth = _mapMaxZ - _mapMinZ;
		// The camera is oblique, so plan-depth and horizontal FOV differ by a
		// constant factor. Fit whichever axis needs the larger view so a
		// narrow viewport still shows the whole board.
		float requiredSize = Mathf.Max(
			mapDepth,
			mapWidth / Mathf.Max(KeyboardPanSpeedFactor, viewportAspect));
		// A little padding, but not enough to display sea outside the map.
		_maximumOverviewSize = Mathf.Clamp(
			requiredSize * 0.88f,
			62f,
			AbsoluteMaximumCameraSize);

		// Centres on the current board only, not the widened bounds, so purchasable territory does
		// not shift the opening view.
		Vector3 origin = new(
			(minX + maxX) / 2f,
			0f,
			(minZ + maxZ) / 2f);

		_initialCameraTarget = origin;
		_initialCameraSize = 55f;

		if (preserveView)
		{
			// Keep the player's orbit and magnification; merely correct the
			// pan envelope for the new bounds.
			UpdateTablePlaque();
			// Shrinks only; a zoom already inside the new limit is kept.
			_cameraSize = Mathf.Min(_cameraSize, _maximumOverviewSize);
			_smoothZoomActive = false;
			_smoothZoomTargetSize = _cameraSize;
			ClampCameraTarget();
			ApplyCameraTransform();
			GD.Print(
				$"3D camera bounds expanded for {world.Hexes.Count} hexes; " +
				"current view preserved.");
		}
		else
		{
			_cameraRig.GlobalPosition = origin;
			// A map load returns to the default starting view.
			_cameraYaw = 0f;
			_cameraPitchAngle = DefaultCameraPitch;
			_cameraSize = _initialCameraSize;
			// A rebuild's request must not leak a zoom we began before it.
			_smoothZoomActive = false;
			_smoothZoomTargetSize = _cameraSize;
			UpdateTablePlaque();
			ApplyCameraTransform();
			GD.Print(
				$"3D camera refocused on {world.Hexes.Count} hexes " +
				$"at {origin}; size {_cameraSize}");
		}
	}

	/// <summary>
	/// Writes the yaw, pitch and size into the node transforms and then pushes the size to every
	/// zoom-dependent renderer; call it after any change to those fields.
	/// </summary>
	private void ApplyCameraTransform()
	{
		_cameraRig.RotationDegrees = new Vector3(0f, _cameraYaw, 0f);
		_cameraPitch.RotationDegrees = new Vector3(_cameraPitchAngle, 0f, 0f);
		_camera.Position = new Vector3(
			0f,
			0f,
			GetPerspectiveCameraDistance(_cameraSize));

		if (_compassNeedle is not null)
		{
			// Rotating the dial opposite to the board's yaw keeps it pointing
			// at the map's fixed axes.
			_compassNeedle.RotationDegrees = -_cameraYaw;
		}

		UpdateDepthOfField();
		UpdateLandscapeFog();
		_contractMarkerRenderer?.UpdateMarkerZoom(_cameraSize);
		_requestWatchMarkerRenderer?.UpdateMarkerZoom(_cameraSize);
		_trackPreviewRenderer?.UpdateLabelZoom(_cameraSize);
		_routeDraftPreviewRenderer?.UpdateLabelZoom(_cameraSize);
		_terrainDecorationRenderer?.UpdateVisualDetail(_cameraSize);
		_terrainRenderer?.UpdateMeadowVisualDetail(_cameraSize);
		_hillTerrainRenderer?.UpdateVisualDetail(_cameraSize);
		UpdateTrackVisualDetail();

		if (_cityRenderer is not null && GodotObject.IsInstanceValid(_cityRenderer))
			_cityRenderer.UpdateLabelZoom(_cameraSize);
	}

	/// <summary>
	/// Asks each track renderer to switch detail level for the current zoom; renderers freed by
	/// Godot are skipped.
	/// </summary>
	private void UpdateTrackVisualDetail()
	{
		bool changed = false;
		if (_trackRenderer is not null &&
			GodotObject.IsInstanceValid(_trackRenderer))
		{
			changed |= _trackRenderer.UpdateVisualDetail(_cameraSize);
		}
		if (_constructionTrackRenderer is not null &&
			GodotObject.IsInstanceValid(_constructionTrackRenderer))
		{
			changed |= _constructionTrackRenderer.UpdateVisualDetail(_cameraSize);
		}
		foreach (TrackRenderer renderer in _completedTrackRenderers.Values)
		{
			if (!GodotObject.IsInstanceValid(renderer))
				continue;
			changed |= renderer.UpdateVisualDetail(_cameraSize);
		}
		foreach (TrackGlowRenderer renderer in _companyTrackGlowRenderers.Values)
		{
			if (!GodotObject.IsInstanceValid(renderer))
				continue;
			changed |= renderer.UpdateVisualDetail(_cameraSize);
		}

		if (!changed)
			return;

		// Close suburban, reduced-yard, station-throat, or overview geometry
		// differs even when the wider track-topology signature has not. Refresh
		// render signatures only for the owning display families.
		foreach (Guid companyId in _completedTrackRenderSignatures.Keys.ToList())
			_completedTrackRenderSignatures[companyId] = int.MinValue;
		foreach (Guid companyId in _trackGlowRenderSignatures.Keys.ToList())
			_trackGlowRenderSignatures[companyId] = int.MinValue;
		_constructionTrackRenderSignature = int.MinValue;
		_lastAuditedVisualRevision = long.MinValue;
		TryRenderWorld();
	}

	/// <summary>
	/// Each pointer or gesture type returns once dispatched, so one event drives at most one camera
	/// action.
	/// </summary>
	public override void _UnhandledInput(InputEvent @event)
	{
		if (_cameraInteractionBlocked) return;

		if (@event is InputEventMouseButton mouseButton)
		{
			HandleMouseButton(mouseButton);
			return;
		}

		if (@event is InputEventPanGesture panGesture)
		{
			HandleTrackpadPan(panGesture);
			return;
		}

		if (@event is InputEventMagnifyGesture magnifyGesture)
		{
			HandleTrackpadMagnify(magnifyGesture);
			return;
		}

		if (@event is InputEventMouseMotion motion)
		{
			HandleMouseMotion(motion);
			return;
		}

		if (GameInputBindings.Matches(@event, "keyboard_reset_camera"))
		{
			ResetCamera();
			GetViewport().SetInputAsHandled();
		}
	}

	private void HandleTrackpadPan(InputEventPanGesture gesture)
	{
		// The platform may flush negligible pan samples after a gesture ends;
		// leave those unhandled.
		if (gesture.Delta.LengthSquared() <= 0.0001f) return;

		CancelSmoothZoom();
		PanCamera(gesture.Delta * TrackpadPanScale);
		EmitSignal(SignalName.CameraManipulated);
		EmitSignal(SignalName.ControllerPanned, gesture.Delta.X, gesture.Delta.Y);
		GetViewport().SetInputAsHandled();
	}

	private void HandleTrackpadMagnify(InputEventMagnifyGesture gesture)
	{
		// A winding-down gesture may report tiny no-op magnify samples;
		// ignoring them leaves the input unhandled.
		float zoomFactor = TrackpadMagnifyZoomFactor(gesture.Factor);
		if (Mathf.IsEqualApprox(zoomFactor, 1f)) return;

		// The pinch fingers remain the zoom focus; touch input should not
		// require mouse hover.
		QueueSmoothZoomAt(gesture.Position, zoomFactor);
		EmitSignal(SignalName.CameraZoomed);
		GetViewport().SetInputAsHandled();
	}

	internal static float TrackpadMagnifyZoomFactor(float magnifyFactor)
	{
		// Magnify factor above one means fingers separate, which should shrink
		// the camera size. Clamp one bogus platform report to an ordinary
		// magnitude.
		return 1f / Mathf.Clamp(magnifyFactor, 0.5f, 2f);
	}

	/// <summary>
	/// Mode order sets priority: trailer over exhibition over showcase over focus transition over
	/// auction orbit over free control. Construction progress updates before the block check, so it
	/// advances even while input is blocked.
	/// </summary>
	public override void _Process(double delta)
	{
		if (_world is not null)
			_constructionTrackRenderer.UpdateConstructionProgress(_world);

		if (_cameraInteractionBlocked)
			return;

		if (_controllerCameraEnabled)
			UpdateControllerCameraMovement((float)delta);

		// A trailer shot composes focus, framing and orbit itself.
		if (_trailerShot is not null) { UpdateTrailerCamera((float)delta); return; }

		if (_exhibitionMode)
		{
			UpdateExhibitionCamera((float)delta);
			UpdateKeyboardCameraMovement((float)delta);
			UpdatePresentationKeyboardRotation((float)delta);
			return;
		}

		if (_showcaseMode)
		{
			UpdateShowcaseCamera((float)delta);
			UpdateKeyboardCameraMovement((float)delta);
			UpdatePresentationKeyboardRotation((float)delta);
			UpdateSmoothZoom((float)delta);
			return;
		}

		// The controller hands the camera to a one-shot focus transition;
		// refuse manual input until it lands so it is never fought mid-ease.
		if (_focusTransitionActive)
		{
			UpdateFocusTransition((float)delta);
			return;
		}

		if (_auctionOrbitActive)
		{
			UpdateAuctionOrbit((float)delta);
			return;
		}

		UpdateKeyboardCameraMovement((float)delta);
		UpdateSmoothZoom((float)delta);
	}

	/// <summary>
	/// Blocking cancels every in-progress drag, transition and zoom so none resumes when input
	/// returns; unblocking restores nothing.
	/// </summary>
	public void SetCameraInteractionBlocked(bool blocked)
	{
		_cameraInteractionBlocked = blocked;

		if (!blocked) return;

		_isPanning = false;
		_isRotating = false;
		_modifierRotateActive = false;
		_rightButtonDragged = false;
		_focusTransitionActive = false;
		_auctionOrbitActive = false;
		_smoothZoomActive = false;
	}

	public void SetControllerCameraEnabled(bool enabled)
	{
		_controllerCameraEnabled = enabled;
	}

	public void EndControllerCameraGesture()
	{
		_isRotating = false;
		_rightButtonDragged = false;
	}

	public bool IsExhibitionMode => _exhibitionMode;
	public bool IsShowcaseMode => _showcaseMode;
	public bool IsTrailerCameraActive => _trailerShot is not null;

	public void SetTrailerShot(TrailerWorldShotSetup shot)
	{
		ArgumentNullException.ThrowIfNull(shot);

		// Each shot starts from its authored framing.
		_trailerShot = shot;
		_trailerShotElapsed = 0d;
		// Choreographed states own the rig while this runs.
		_exhibitionMode = false;
		_showcaseMode = false;
		_focusTransitionActive = false;
		_auctionOrbitActive = false;
		_smoothZoomActive = false;
		_isPanning = false;
		_isRotating = false;
		ResetPresentationCameraAdjustments();

		_trailerFocus = ResolveTrailerFocus(shot);
		_cameraRig.GlobalPosition = _trailerFocus;
		// Size, pitch and yaw are clamped as in UpdateTrailerCamera so the first frame already
		// matches the eased target.
		_cameraSize = Mathf.Clamp(shot.CameraSize, MinimumCameraSize, _maximumOverviewSize);
		_cameraPitchAngle = Mathf.Clamp(shot.CameraPitch, -80f, ShallowestCameraPitch);
		_cameraYaw = Mathf.PosMod(shot.CameraYaw, 360f);
		ClampCameraTarget();
		ApplyCameraTransform();
		UpdateCompassVisibility();
		RefreshPresentationSiteVisibility();
	}

	public void ClearTrailerShot()
	{
		// Leaves the framing where the last shot composed it until the
		// controller hands the camera over to something new.
		_trailerShot = null;
		_trailerShotElapsed = 0d;
		UpdateCompassVisibility();
	}

	private Vector3 ResolveTrailerFocus(TrailerWorldShotSetup shot)
	{
		if (_world is not null && shot.FocusEdgeId is Guid edgeId)
		{
			MapEdge? edge = _world.Edges.FirstOrDefault(
				candidate => candidate.Id == edgeId);
			if (edge is not null)
			{
				// Centre of the edge rather than the A hex.
				return HexGeometry.Centre(edge.A)
					.Lerp(HexGeometry.Centre(edge.B), 0.5f);
			}
		}

		return HexGeometry.Centre(shot.Focus);
	}

	/// <summary>
	/// Eases toward the shot each frame; the exponential factor keeps the easing the same across
	/// frame rates, e.g. rate 1.8 over 0.016 s moves about 2.8% of the way.
	/// </summary>
	private void UpdateTrailerCamera(float delta)
	{
		// Time the shot only once the board has composed, or a slow load
		// would eat the establishing beat before the player has seen it.
		if (_trailerShot is null || _world is null || !_hasMapBounds || delta <= 0f)
			return;

		_trailerShotElapsed += delta;

		Vector3 target = _trailerFocus;
		float yaw = _trailerShot.CameraYaw
			+ (float)_trailerShotElapsed * _trailerShot.OrbitDegreesPerSecond;

		if (_trailerShot.FollowPrimaryTrain &&
			_trailerShot.PrimaryTrainId is Guid trainId &&
			_trainRenderer.TryGetCameraPose(trainId, out Vector3 trainPosition, out Vector3 direction))
		{
			// Lead into the train's travel rather than sitting on it, so the
			// run is filmed forwards instead of from behind the traffic.
			direction.Y = 0f;
			if (direction.LengthSquared() > 0.0001f)
				direction = direction.Normalized();

			target = trainPosition + direction * _trailerShot.TrainLeadDistance;
			// Atan2 of the negated heading turns the camera to face along the travel direction,
			// plus the shot's yaw offset.
			yaw = Mathf.RadToDeg(Mathf.Atan2(-direction.X, -direction.Z))
				+ _trailerShot.CameraYaw;
		}

		// A hold eases more slowly than a train follow, so the framing
		// arrives gently.
		float easing = _trailerShot.FollowPrimaryTrain ? 4.2f : 1.8f;
		float lerp = 1f - Mathf.Exp(-delta * easing);

		_cameraRig.GlobalPosition = _cameraRig.GlobalPosition.Lerp(target, lerp);

		// Yaw is a heading that wraps, so ease it by angle rather than
		// letting it interpolate the long way round the circle.
		_cameraYaw = Mathf.RadToDeg(Mathf.LerpAngle(
			Mathf.DegToRad(_cameraYaw),
			Mathf.DegToRad(yaw),
			Mathf.Clamp(lerp * 0.75f, 0f, 1f)));

		_cameraSize = Mathf.Lerp(
			_cameraSize,
			Mathf.Clamp(_trailerShot.CameraSize, MinimumCameraSize, _maximumOverviewSize),
			lerp);
		_cameraPitchAngle = Mathf.Lerp(
			_cameraPitchAngle,
			Mathf.Clamp(_trailerShot.CameraPitch, -80f, ShallowestCameraPitch),
			lerp);

		ClampCameraTarget();
		ApplyCameraTransform();
	}

	public void SetShowcaseMode(bool active)
	{
		_showcaseMode = active;
		ResetPresentationCameraAdjustments();
		UpdateCompassVisibility();
		RefreshPresentationSiteVisibility();
		if (!active || _exhibitionMode) return;

		_focusTransitionActive = false;
		_auctionOrbitActive = false;
		_smoothZoomActive = false;
		_isPanning = false;
		_isRotating = false;
	}

	private void UpdateShowcaseCamera(float delta)
	{
		if (!_hasMapBounds || delta <= 0f) return;

		_cameraYaw = Mathf.PosMod(_cameraYaw + delta * 2.4f, 360f);
		ClampCameraTarget();
		ApplyCameraTransform();
	}


	/// <summary>
	/// Entering saves the free-camera pose and leaving restores it; a repeated call with the same
	/// value is ignored so the saved pose is not overwritten.
	/// </summary>
	public void SetExhibitionMode(bool active)
	{
		if (_exhibitionMode == active) return;
		_exhibitionMode = active;
		_exhibitionElapsed = 0d;
		ResetPresentationCameraAdjustments();
		UpdateCompassVisibility();
		RefreshPresentationSiteVisibility();
		if (active)
		{
			_preExhibitionTarget = _cameraRig.GlobalPosition;
			_preExhibitionYaw = _cameraYaw;
			_preExhibitionPitch = _cameraPitchAngle;
			_preExhibitionSize = _cameraSize;
			BuildExhibitionPlaylist();
			// -1 marks that no cycle has begun yet.
			_exhibitionCycle = -1;
			_isPanning = false;
			_isRotating = false;
		}
		else
		{
			_cameraRig.GlobalPosition = _preExhibitionTarget;
			_cameraYaw = _preExhibitionYaw;
			_cameraPitchAngle = _preExhibitionPitch;
			_cameraSize = _preExhibitionSize;
			ClampCameraTarget();
			ApplyCameraTransform();
		}
	}

	/// <summary>
	/// Advances to the next active train, wrapping to the first; if the current train is gone
	/// IndexOf gives -1 and the first train is chosen. Returns false outside exhibition or with no
	/// trains.
	/// </summary>
	public bool ShowNextExhibitionTrain()
	{
		if (!_exhibitionMode) return false;
		var active = GetActiveExhibitionTrainIds();
		if (active.Count == 0) return false;
		int current = _exhibitionTrainId.HasValue
			? active.IndexOf(_exhibitionTrainId.Value) : -1;
		int next = (current + 1) % active.Count;
		_exhibitionShotStartTarget = _cameraRig.GlobalPosition;
		_exhibitionShotStartSize = _cameraSize;
		_exhibitionShotStartPitch = _cameraPitchAngle;
		// Start the subject at the current focus; UpdateExhibitionCamera
		// moves it to the train once a render position is available.
		_exhibitionSubjectTarget = _cameraRig.GlobalPosition;
		_exhibitionTrainId = active[next];
		_exhibitionShotKind = RandomTrainShotKind();
		_exhibitionElapsed = 0d;
		_exhibitionCycle = 0;
		return true;
	}

	public bool TogglePresentationMoneyMarkers()
	{
		SetPresentationMoneyMarkersVisible(!_moneyMarkersVisible);
		return _moneyMarkersVisible;
	}
}
