/*
 * Renders the shared 3D world through a separate SubViewport camera aimed at either a selected
 * train or a hex location, with a small toolbar over the view. Initialise must run first so the
 * panel shares the world view's World3D, and SetActive switches rendering and per-frame processing
 * on or off. Each frame _Process asks the world view for a train pose, or failing that a location
 * target, and builds a desired camera position and look point from the mode, orbit, zoom and pan
 * offset. MoveCamera then eases toward them with frame-rate-independent exponential smoothing and
 * updates depth of field. A new target or a mode press resets smoothing, so the next frame snaps
 * instead of gliding, while toolbar actions are raised as events for the owner to handle.
 */
using System;
using System.Linq;
using Godot;
using ValteBex.World;

namespace ValteBex.UI;

public partial class SelectionCameraPanel : PanelContainer
{
    /// <summary>
    /// UpdateTrainCamera uses a different pose formula for each mode, and UpdateDepthOfField a
    /// different focus width and blur; in the depth-of-field switches only the default arm checks
    /// for a location.
    /// </summary>
    private enum CameraMode
    {
        Follow,
        Driver,
        Drone
    }

    /// <summary>
    /// Carries the mouse's relative motion while a left-button drag on the toolbar of a floating
    /// panel is in progress; moving the panel is the owner's job.
    /// </summary>
    public event Action<Vector2>? FloatingDragRequested;
    /// <summary>
    /// Carries the followed train's id; it fires only while a service is marked available.
    /// </summary>
    public event Action<Guid>? ServiceRequested;
    /// <summary>Raised by the pop-out button: the owner floats a docked camera or docks a floating one.</summary>
    public event Action? DockToggleRequested;

    /// <summary>
    /// Position and look blend per frame is 1 - e^(-7.5·delta); at 60 fps that is 1 - e^(-0.125) ≈
    /// 0.118 of the remaining gap.
    /// </summary>
    private const float CameraSmoothing = 7.5f;
    /// <summary>
    /// Heading blends far slower than position: at 60 fps 1 - e^(-0.04) ≈ 0.039 per frame.
    /// </summary>
    private const float HeadingSmoothing = 2.4f;

    private readonly SubViewportContainer _viewportContainer;
    private readonly SubViewport _viewport;
    private readonly Camera3D _camera;
    private readonly CameraAttributesPractical _cameraAttributes;
    private readonly Button _followButton;
    private readonly Button _driverButton;
    private readonly Button _droneButton;
    private readonly Button _serviceButton;
    private readonly Label _emptyLabel;
    private readonly HBoxContainer _toolbar;
    /// <summary>
    /// Null until Initialise; _Process returns early while it is null.
    /// </summary>
    private WorldView3D? _worldView;
    /// <summary>
    /// ViewLocation and FollowTrain each clear the other target, so at most one of this and
    /// _location is set.
    /// </summary>
    private Guid? _trainId;
    private HexCoordinate? _location;
    private CameraMode _mode = CameraMode.Follow;
    /// <summary>
    /// False makes the next MoveCamera place the camera directly instead of blending.
    /// </summary>
    private bool _cameraInitialised;
    /// <summary>
    /// A zero vector marks the heading as unset, so the next train frame adopts the raw direction.
    /// </summary>
    private Vector3 _smoothedTrainDirection;
    private Vector3 _smoothedLookTarget;
    /// <summary>
    /// Kept in [-π, π] by RotateView; ResetCameraSmoothing leaves it and _orbitElevation alone, so
    /// the orbit carries over between targets.
    /// </summary>
    private float _orbitAngle;
    /// <summary>
    /// Clamped to [-0.38, 0.62] by RotateView.
    /// </summary>
    private float _orbitElevation;
    /// <summary>
    /// Clamped to [0.55, 2.1] by AdjustZoom; it multiplies camera distances, so larger values pull
    /// back.
    /// </summary>
    private float _zoom = 1.0f;
    /// <summary>
    /// World-space offset added to camera and look point, capped at length 8 by PanView.
    /// </summary>
    private Vector3 _panOffset = Vector3.Zero;
    private bool _isRotating;
    private bool _isPanning;
    private bool _isToolbarDragging;
    private bool _isFloating;
    private bool _serviceAvailable;
    /// <summary>
    /// Kept in [0, 1]; 0.5 gives the base blur amounts in UpdateDepthOfField.
    /// </summary>
    private float _depthOfFieldStrength = 0.5f;
    /// <summary>
    /// Zero means unset, so the next depth-of-field update snaps focus to the current distance.
    /// </summary>
    private float _smoothedFocusDistance;

    // Floating camera panels are unpinnable
    public bool IsPinned => false;

    /// <summary>
    /// The content box holds the bezel, and its view frame stacks the viewport container, the
    /// toolbar overlay and the empty-target label.
    /// </summary>
    public SelectionCameraPanel()
    {
        Name = nameof(SelectionCameraPanel);
        CustomMinimumSize = new Vector2(0, 220);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#101315"), new Color("#303940"), 7));

        var content = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        content.AddThemeConstantOverride("separation", 5);
        AddChild(content);

        // Passes the mouse through, and ZIndex 1 draws the toolbar above the rendered view.
        var overlay = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Pass,
            ZIndex = 1
        };
        overlay.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        var overlayMargin = new MarginContainer();
        overlayMargin.AddThemeConstantOverride("margin_left", 10);
        overlayMargin.AddThemeConstantOverride("margin_top", 4);
        overlayMargin.AddThemeConstantOverride("margin_right", 7);
        overlayMargin.AddThemeConstantOverride("margin_bottom", 4);
        overlay.AddChild(overlayMargin);

        _toolbar = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Stop
        };
        _toolbar.AddThemeConstantOverride("separation", 4);
        _toolbar.GuiInput += HandleToolbarInput;
        overlayMargin.AddChild(_toolbar);
        _followButton = CreateModeButton("Follow", "FOLLOW CAMERA\nRide behind and above the selected train.", CameraMode.Follow);
        _driverButton = CreateModeButton("Driver", "DRIVER CAMERA\nLook forward from the locomotive.", CameraMode.Driver);
        _droneButton = CreateModeButton("Drone", "DRONE CAMERA\nTrack the train from a high, wide angle.", CameraMode.Drone);
        _toolbar.AddChild(_followButton);
        _toolbar.AddChild(_driverButton);
        _toolbar.AddChild(_droneButton);
        // The empty text gives this button the narrow 27-pixel width in CreateUtilityButton,
        // leaving room for the icon.
        _serviceButton = CreateUtilityButton(string.Empty, "OPEN SERVICE\nOpen this train's service in the Train Depot.");
        _serviceButton.Icon = ResourceLoader.Load<Texture2D>("res://Assets/Icons/service_document.svg");
        _serviceButton.ExpandIcon = true;
        // Fires on button-down; the check repeats the condition SetTrainControlsEnabled uses to
        // disable this button.
        _serviceButton.ButtonDown += () =>
        {
            if (_serviceAvailable && _trainId is Guid trainId)
                ServiceRequested?.Invoke(trainId);
        };
        _toolbar.AddChild(_serviceButton);
        _toolbar.AddChild(CreateToolbarSpacer());
        var dockButton = CreateUtilityButton("⇱", "POP OUT\nFloat the railcam over the map, or dock it back in its drawer.");
        dockButton.Pressed += () => DockToggleRequested?.Invoke();
        _toolbar.AddChild(dockButton);

        var bezel = new PanelContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        bezel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#080B0D"), new Color("#2B343A"), 4));
        content.AddChild(bezel);
        var viewFrame = new Control
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        bezel.AddChild(viewFrame);

        _viewportContainer = new SubViewportContainer
        {
            Stretch = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Stop,
            TooltipText = "RAILCAM VIEW\nRight-drag to rotate. Middle-drag to pan. Use the mouse wheel to zoom."
        };
        // Camera drags and the wheel are read on the container because the viewport has
        // HandleInputLocally off.
        _viewportContainer.GuiInput += HandleCameraInput;
        _viewportContainer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        viewFrame.AddChild(_viewportContainer);
        overlay.SetAnchorsPreset(LayoutPreset.TopWide);
        overlay.OffsetLeft = 7;
        overlay.OffsetTop = 7;
        overlay.OffsetRight = -7;
        overlay.OffsetBottom = 40;
        viewFrame.AddChild(overlay);
        // The container's Stretch resizes this viewport to fit, and rendering stays disabled until
        // SetActive(true).
        _viewport = new SubViewport
        {
            Name = "RailcamViewport",
            Size = new Vector2I(640, 360),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            HandleInputLocally = false
        };
        _viewportContainer.AddChild(_viewport);
        // CullMask 1 draws only render layer 1 of the shared world.
        _camera = new Camera3D
        {
            Name = "RailcamCamera",
            Current = true,
            CullMask = 1u,
            Fov = 53,
            Near = 0.04f,
            Far = 350f
        };
        // Kept as a field so the depth-of-field settings can be changed every frame.
        _cameraAttributes = new CameraAttributesPractical();
        _camera.Attributes = _cameraAttributes;
        _viewport.AddChild(_camera);
        _emptyLabel = new Label
        {
            Text = "Select a train, city, or industry",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _emptyLabel.SetAnchorsPreset(LayoutPreset.FullRect);
        GameTheme.ApplyLabel(_emptyLabel, true);
        viewFrame.AddChild(_emptyLabel);
        // Shows Follow as pressed for the default mode, and processing stays off until SetActive.
        UpdateModeButtons();
        SetProcess(false);
    }

    /// <summary>
    /// Points the railcam viewport at the world view's World3D, so both render the same scene.
    /// </summary>
    public void Initialise(WorldView3D worldView)
    {
        _worldView = worldView;
        var gameWorld = worldView.GetViewport();
        _viewport.World3D = gameWorld.World3D;
    }

    /// <summary>
    /// Dragging the toolbar moves the panel only while this is true, and the cursor shape signals
    /// it.
    /// </summary>
    public void SetFloating(bool floating)
    {
        _isFloating = floating;
        _toolbar.MouseDefaultCursorShape = floating ? CursorShape.Move : CursorShape.Arrow;
    }

    /// <summary>
    /// Clamps the input, so 1.4 becomes 1.0, which doubles the blur amount. Below 0.001 the blur is
    /// switched off and the focus distance is cleared, so turning it back on snaps focus rather
    /// than easing from an old value.
    /// </summary>
    public void SetDepthOfFieldStrength(float strength)
    {
        _depthOfFieldStrength = Mathf.Clamp(strength, 0.0f, 1.0f);
        bool enabled = _depthOfFieldStrength > 0.001f;
        _cameraAttributes.DofBlurNearEnabled = enabled;
        _cameraAttributes.DofBlurFarEnabled = enabled;
        if (!enabled) _smoothedFocusDistance = 0.0f;
    }

    /// <summary>
    /// Turning off clears rotate and pan drags so a button release that arrives while inactive
    /// cannot leave a drag stuck.
    /// </summary>
    public void SetActive(bool active)
    {
        _viewport.RenderTargetUpdateMode = active ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
        SetProcess(active);
        if (!active)
        {
            _isRotating = false;
            _isPanning = false;
        }
    }

    public void ReleasePin() { }

    /// <summary>
    /// Following the same train again only refreshes service availability and the buttons, keeping
    /// pan and smoothing. A different train, including after a location or no target, clears the
    /// pan and makes the next frame snap.
    /// </summary>
    public void FollowTrain(Guid trainId, bool serviceAvailable = true)
    {
        bool changedTarget = _trainId != trainId;
        _trainId = trainId;
        _location = null;
        _serviceAvailable = serviceAvailable;
        _emptyLabel.Visible = false;
        SetTrainControlsEnabled(true);
        if (changedTarget)
        {
            _panOffset = Vector3.Zero;
            ResetCameraSmoothing();
        }
    }

    public void ViewLocation(HexCoordinate location)
    {
        // A location replaces any followed train. Looking at the same hex again keeps the
        // smoothing and pan, as FollowTrain does for the same train.
        bool changedTarget = _trainId is not null || _location != location;
        _trainId = null;
        _location = location;
        _serviceAvailable = false;
        _emptyLabel.Visible = false;
        SetTrainControlsEnabled(false);
        if (changedTarget)
        {
            _panOffset = Vector3.Zero;
            ResetCameraSmoothing();
        }
    }

    /// <summary>
    /// Always clears the pan and smoothing and shows the empty-target label.
    /// </summary>
    public void ClearTarget()
    {
        _trainId = null;
        _location = null;
        _serviceAvailable = false;
        _emptyLabel.Visible = true;
        SetTrainControlsEnabled(false);
        _panOffset = Vector3.Zero;
        ResetCameraSmoothing();
    }

    /// <summary>
    /// A train takes precedence. If its pose is unavailable the location branch also fails because
    /// _location is null while a train is set, so the camera stays where it was.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_worldView == null) return;
        if (_trainId is Guid trainId && _worldView.TryGetTrainCameraPose(trainId, out var target, out var direction))
        {
            UpdateTrainCamera(target, direction, (float)delta);
            return;
        }

        if (_location is HexCoordinate location && _worldView.TryGetLocationCameraTarget(location, out var locationTarget))
            UpdateLocationCamera(locationTarget, (float)delta);
    }

    /// <summary>
    /// The press sets the mode, snaps smoothing and re-syncs all three toggles, so the chosen
    /// button shows pressed even if the click had toggled it off.
    /// </summary>
    private Button CreateModeButton(string text, string tooltip, CameraMode mode)
    {
        var button = new Button { Text = text, TooltipText = tooltip, ToggleMode = true };
        button.CustomMinimumSize = new Vector2(52, 25);
        GameTheme.ApplyButton(button);
        GameTheme.ApplyButtonPadding(button, 6, 2);
        button.Pressed += () =>
        {
            _mode = mode;
            ResetCameraSmoothing();
            UpdateModeButtons();
        };
        return button;
    }

    private static Control CreateToolbarSpacer()
    {
        return new Control
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore
        };
    }

    /// <summary>
    /// Text longer than one character gets 39 pixels of width, otherwise 27; the empty service
    /// label and the single dock glyph both get 27.
    /// </summary>
    private Button CreateUtilityButton(string text, string tooltip, bool toggleMode = false)
    {
        var button = new Button { Text = text, TooltipText = tooltip, ToggleMode = toggleMode };
        button.CustomMinimumSize = new Vector2(text.Length > 1 ? 39 : 27, 25);
        GameTheme.ApplyButton(button);
        GameTheme.ApplyButtonPadding(button, 5, 2);
        return button;
    }

    /// <summary>
    /// Ignored while docked. Left press starts the drag, release ends it, and motion during the
    /// drag is forwarded; AcceptEvent keeps these events from reaching other controls.
    /// </summary>
    private void HandleToolbarInput(InputEvent inputEvent)
    {
        if (!_isFloating) return;

        if (inputEvent is InputEventMouseButton { ButtonIndex: MouseButton.Left } button)
        {
            _isToolbarDragging = button.Pressed;
            AcceptEvent();
            return;
        }

        if (inputEvent is InputEventMouseMotion motion && _isToolbarDragging)
        {
            FloatingDragRequested?.Invoke(motion.Relative);
            AcceptEvent();
        }
    }

    /// <summary>
    /// Right button rotates, middle pans, and each wheel notch changes zoom by 0.1, with up zooming
    /// in. Pan is checked first, so with both buttons held, motion pans.
    /// </summary>
    private void HandleCameraInput(InputEvent inputEvent)
    {
        if (inputEvent is InputEventMouseButton button)
        {
            if (button.ButtonIndex == MouseButton.Right)
            {
                _isRotating = button.Pressed;
                AcceptEvent();
                return;
            }
            if (button.ButtonIndex == MouseButton.Middle)
            {
                // Pan permission is sampled only at press time.
                _isPanning = button.Pressed && CanPan();
                AcceptEvent();
                return;
            }
            if (button.Pressed && button.ButtonIndex == MouseButton.WheelUp)
            {
                AdjustZoom(-0.1f);
                AcceptEvent();
                return;
            }
            if (button.Pressed && button.ButtonIndex == MouseButton.WheelDown)
            {
                AdjustZoom(0.1f);
                AcceptEvent();
            }
            return;
        }

        if (inputEvent is not InputEventMouseMotion motion) return;
        if (_isPanning)
        {
            PanView(motion.Relative);
            AcceptEvent();
            return;
        }
        if (_isRotating)
        {
            RotateView(motion.Relative);
            AcceptEvent();
        }
    }

    /// <summary>
    /// 100 pixels across turn the orbit by 0.9 rad, and 100 pixels down lower the elevation by 0.6,
    /// which stops at its clamp.
    /// </summary>
    private void RotateView(Vector2 motion)
    {
        _orbitAngle = Mathf.Wrap(
            _orbitAngle + motion.X * 0.009f,
            -Mathf.Pi,
            Mathf.Pi);
        _orbitElevation = Mathf.Clamp(
            _orbitElevation - motion.Y * 0.006f,
            -0.38f,
            0.62f);
    }

    /// <summary>
    /// With no train followed, whether a location or nothing, panning is allowed in every mode.
    /// </summary>
    private bool CanPan()
    {
        // Driver view is intentionally anchored to the cab camera seat.
        return _trainId == null || _mode != CameraMode.Driver;
    }

    /// <summary>
    /// Pan speed scales with zoom over the view height: at 360 pixels and zoom 1, one pixel moves
    /// 5.5/360 ≈ 0.015 units. Both camera axes are flattened to the ground, so panning stays
    /// horizontal, and a near-zero flattened axis is left unnormalised. Dragging right moves the
    /// offset left, and dragging down moves it forward.
    /// </summary>
    private void PanView(Vector2 motion)
    {
        float unitsPerPixel = 5.5f * _zoom / Mathf.Max(1.0f, _viewportContainer.Size.Y);
        Vector3 cameraRight = _camera.GlobalBasis.X;
        cameraRight.Y = 0.0f;
        if (cameraRight.LengthSquared() > 0.001f)
            cameraRight = cameraRight.Normalized();

        Vector3 cameraForward = -_camera.GlobalBasis.Z;
        cameraForward.Y = 0.0f;
        if (cameraForward.LengthSquared() > 0.001f)
            cameraForward = cameraForward.Normalized();

        _panOffset += -cameraRight * motion.X * unitsPerPixel + cameraForward * motion.Y * unitsPerPixel;
        if (_panOffset.Length() > 8.0f)
            _panOffset = _panOffset.Normalized() * 8.0f;
    }

    /// <summary>
    /// FOV follows 53 + (zoom - 1)·10, so zoom 2.1 gives 64 and zoom 0.55 gives 48.5.
    /// </summary>
    private void AdjustZoom(float amount)
    {
        _zoom = Mathf.Clamp(
            _zoom + amount,
            0.55f,
            2.1f);
        _camera.Fov = Mathf.Clamp(
            53.0f + (_zoom - 1.0f) * 10.0f,
            43.0f,
            66.0f);
    }

    /// <summary>
    /// The service button stays disabled unless train controls are on and _serviceAvailable is
    /// true, so callers set that flag before calling. The tooltip picks one of three messages from
    /// the same two flags.
    /// </summary>
    private void SetTrainControlsEnabled(bool enabled)
    {
        _followButton.Disabled = !enabled;
        _driverButton.Disabled = !enabled;
        _droneButton.Disabled = !enabled;
        _serviceButton.Disabled = !enabled || !_serviceAvailable;
        _serviceButton.TooltipText = !enabled
            ? "OPEN SERVICE\nSelect a train to view its service."
            : _serviceAvailable
                ? "OPEN SERVICE\nOpen this train's service in the Train Depot."
                : "OPEN SERVICE\nThis train has no assigned service.";
        UpdateModeButtons();
    }

    private void UpdateModeButtons()
    {
        _followButton.ButtonPressed = _mode == CameraMode.Follow;
        _driverButton.ButtonPressed = _mode == CameraMode.Driver;
        _droneButton.ButtonPressed = _mode == CameraMode.Drone;
    }

    /// <summary>
    /// A near-zero direction falls back to Vector3.Forward. The first frame after a reset adopts
    /// the heading outright, and later frames blend it and renormalise.
    /// </summary>
    private void UpdateTrainCamera(Vector3 target, Vector3 direction, float delta)
    {
        if (direction.LengthSquared() < 0.001f) direction = Vector3.Forward;
        direction = direction.Normalized();
        if (_smoothedTrainDirection.LengthSquared() < 0.001f)
            _smoothedTrainDirection = direction;
        else
        {
            float headingBlend = 1.0f - Mathf.Exp(-HeadingSmoothing * Mathf.Max(0.0f, delta));
            Vector3 blendedHeading = _smoothedTrainDirection.Lerp(direction, headingBlend);
            if (blendedHeading.LengthSquared() > 0.001f)
                _smoothedTrainDirection = blendedHeading.Normalized();
        }

        Vector3 flatForward = new Vector3(
            _smoothedTrainDirection.X,
            0.0f,
            _smoothedTrainDirection.Z).Normalized();
        // Catches a heading that points straight up or down, which flattens to zero.
        if (flatForward.LengthSquared() < 0.001f)
            flatForward = Vector3.Forward;
        // A horizontal vector perpendicular to flatForward; Drone mode uses it to sit to one side.
        Vector3 flatRight = new Vector3(-flatForward.Z, 0.0f, flatForward.X);
        Vector3 orbitedBack = flatForward.Rotated(Vector3.Up, _orbitAngle);
        Vector3 cameraPosition;
        Vector3 lookTarget;

        // At zoom 1 and elevation 0, Follow sits 2.4 back and 1.35 up, Driver sits 0.3 up and 0.12
        // along orbitedBack, and Drone sits 2.1 back, 3.3 sideways and 3.5 up.
        switch (_mode)
        {
            case CameraMode.Driver:
                // Pull back slightly from the cab camera seat while preserving the authored viewpoint.
                cameraPosition = target
                    + Vector3.Up * 0.3f
                    + orbitedBack * (0.12f - (_zoom - 1.0f) * 0.16f);
                lookTarget = target
                    + orbitedBack * 4.5f
                    + Vector3.Up * (0.16f + _orbitElevation * 2.2f);
                break;
            case CameraMode.Drone:
                Vector3 droneOffset = (-flatForward * 2.1f + flatRight * 3.3f)
                    .Rotated(Vector3.Up, _orbitAngle);
                cameraPosition = target
                    + droneOffset * _zoom
                    + Vector3.Up * (3.5f + _orbitElevation * 2.2f) * _zoom;
                lookTarget = target + flatForward * 0.7f;
                break;
            default:
                cameraPosition = target
                    - orbitedBack * 2.4f * _zoom
                    + Vector3.Up * (1.35f + _orbitElevation * 1.4f) * _zoom;
                lookTarget = target
                    + _smoothedTrainDirection * 0.85f
                    + Vector3.Up * 0.12f;
                break;
        }

        // The pan offset is skipped in Driver mode, matching CanPan.
        if (CanPan())
        {
            cameraPosition += _panOffset;
            lookTarget += _panOffset;
        }

        MoveCamera(cameraPosition, lookTarget, delta);
    }

    /// <summary>
    /// Circles the target at radius 3.2·zoom with a 0.65 rad phase; at zoom 1 and elevation 0 the
    /// camera is 2.7 up, and it looks just above the target.
    /// </summary>
    private void UpdateLocationCamera(Vector3 target, float delta)
    {
        Vector3 cameraPosition = new Vector3(
            Mathf.Cos(_orbitAngle + 0.65f) * 3.2f * _zoom,
            (2.7f + _orbitElevation * HeadingSmoothing) * _zoom,
            Mathf.Sin(_orbitAngle + 0.65f) * 3.2f * _zoom);
        MoveCamera(
            target + cameraPosition + _panOffset,
            target + Vector3.Up * 0.18f + _panOffset,
            delta);
    }

    /// <summary>
    /// The first call after a reset places the camera and look point exactly, and later calls blend
    /// both by the same factor. LookAt is skipped when the camera nearly coincides with its look
    /// point.
    /// </summary>
    private void MoveCamera(Vector3 desiredPosition, Vector3 lookTarget, float delta)
    {
        if (!_cameraInitialised)
        {
            _camera.GlobalPosition = desiredPosition;
            _smoothedLookTarget = lookTarget;
            _cameraInitialised = true;
        }
        else
        {
            float blend = 1.0f - Mathf.Exp(-CameraSmoothing * Mathf.Max(0.0f, delta));
            _camera.GlobalPosition = _camera.GlobalPosition.Lerp(desiredPosition, blend);
            _smoothedLookTarget = _smoothedLookTarget.Lerp(lookTarget, blend);
        }

        // Avoid transient look-at division warnings during abrupt switches.
        if (_camera.GlobalPosition.DistanceSquaredTo(_smoothedLookTarget) > 0.001f)
            _camera.LookAt(_smoothedLookTarget);
        // Runs after the move so the focus distance uses this frame's camera position.
        UpdateDepthOfField(delta);
    }

    /// <summary>
    /// Focus distance is the camera-to-look distance, eased at rate 3.2. For Follow at focus 3,
    /// blur begins nearer than 1.9 and farther than 4.1, with transitions of 1.485 and 1.98, and
    /// the near distance never drops below 0.08. The blur amount scales by strength/0.5, so
    /// strength 0.25 halves it.
    /// </summary>
    private void UpdateDepthOfField(float delta)
    {
        if (_depthOfFieldStrength <= 0.001f)
        {
            _cameraAttributes.DofBlurNearEnabled = false;
            _cameraAttributes.DofBlurFarEnabled = false;
            return;
        }
        float focusDistance = _camera.GlobalPosition.DistanceTo(_smoothedLookTarget);
        if (_smoothedFocusDistance <= 0.0f)
            _smoothedFocusDistance = focusDistance;
        else
        {
            float blend = 1.0f - Mathf.Exp(-3.2f * Mathf.Max(0.0f, delta));
            _smoothedFocusDistance = Mathf.Lerp(_smoothedFocusDistance, focusDistance, blend);
        }

        float focusHalfWidth = _mode switch
        {
            CameraMode.Driver => 1.5f,
            CameraMode.Drone => 1.95f,
            _ when _location.HasValue => 1.4f,
            _ => 1.1f
        };
        _cameraAttributes.DofBlurNearEnabled = true;
        _cameraAttributes.DofBlurFarEnabled = true;
        _cameraAttributes.DofBlurNearDistance = Mathf.Max(
            0.08f,
            _smoothedFocusDistance - focusHalfWidth);
        _cameraAttributes.DofBlurNearTransition = focusHalfWidth * 1.35f;
        _cameraAttributes.DofBlurFarDistance = _smoothedFocusDistance + focusHalfWidth;
        _cameraAttributes.DofBlurFarTransition = focusHalfWidth * 1.8f;

        float blurAmount = _mode switch
        {
            CameraMode.Driver => 0.024f,
            CameraMode.Drone => 0.03f,
            _ when _location.HasValue => 0.036f,
            _ => 0.04f
        };
        _cameraAttributes.DofBlurAmount = blurAmount
            * (_depthOfFieldStrength / 0.5f);
    }

    /// <summary>
    /// Orbit angle, elevation and zoom are kept; callers that change target clear _panOffset
    /// themselves.
    /// </summary>
    private void ResetCameraSmoothing()
    {
        _cameraInitialised = false;
        _smoothedTrainDirection = Vector3.Zero;
        _smoothedLookTarget = Vector3.Zero;
        _smoothedFocusDistance = 0.0f;
    }
}
