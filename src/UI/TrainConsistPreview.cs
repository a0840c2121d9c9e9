/*
 * Draws a train's consist inside a Godot control and, when a train is attached, adds a track, a
 * station and a stop sign with movement. A static mode shows a train type or train at a fixed
 * position. A parked mode draws the track without per-frame updates. A service mode watches the
 * live train's run state each frame to play arrival and departure slides. An ambient mode loops a
 * train pulling in, stopping and leaving. The setters share the timer and mode fields, and
 * _Process advances them. _Draw reads them to pick the consist's x position before handing the
 * cars to TrainConsistRenderer.
 */
using System;
using System.Linq;
using Godot;
using ValteBex.Trains;

namespace ValteBex.UI;

public partial class TrainConsistPreview : Control
{
    /// <summary>
    /// Upper limit for the drawing scale. _Draw lowers it so the consist fits, but never below 1.
    /// </summary>
    public float IllustrationScale { get; set; } = 1f;

    /// <summary>
    /// A disabled preview is drawn dimmed, like the other controls of a section the viewer cannot
    /// change.
    /// </summary>
    public bool Disabled
    {
        get => _disabled;
        set
        {
            _disabled = value;
            // Modulate also tints child nodes, so anything parented here dims with the preview.
            Modulate = value ? new Color(1f, 1f, 1f, 0.55f) : Colors.White;
        }
    }

    /// <summary>
    /// Every setter clears and rebuilds this list.
    /// </summary>
    private readonly System.Collections.Generic.List<TrainConsistCar> _cars = [];
    private Color _accent = GameTheme.Brass;
    private bool _isSpecialEdition;
    /// <summary>
    /// Set to 0 when no train type is given.
    /// </summary>
    private TrainEra _locomotiveEra;
    /// <summary>
    /// When this is non-null, _Draw adds track and station scenery and _Process runs. It is null
    /// only in static mode.
    /// </summary>
    private CompanyTrain _serviceTrain;
    private TrainScheduleStopKind? _serviceStopKind;
    private string _serviceStopName = "";
    private bool _travelFaceRight;
    private bool _ambientStationPreview;
    /// <summary>
    /// The run state seen last. A change in it marks an arrival or a departure.
    /// </summary>
    private TrainRunState _lastRunState;
    /// <summary>
    /// In service mode, seconds since the last run-state change. In ambient mode, the clock of the
    /// repeating loop.
    /// </summary>
    private float _animationElapsed;
    /// <summary>
    /// A value of -1 means no departure is playing. Zero or more is the time into the 2.2 s
    /// departure.
    /// </summary>
    private float _departureAnimationElapsed = -1f;
    private bool _disabled;

    public override void _Ready()
    {
        // A size the owner has already set is kept. The default is only a fallback.
        if (CustomMinimumSize == Vector2.Zero)
        {
            CustomMinimumSize = new Vector2(260f, 72f);
        }

        // Mouse input passes through, and clipping hides cars while they slide in from beyond the
        // edges.
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        // Only the service and ambient setters turn per-frame processing on.
        SetProcess(false);
    }

    public void SetTrainType(
        TrainType trainType,
        Color accent,
        bool isSpecialEdition = false,
        int passengerCapacityBonus = 0,
        int cargoCapacityBonus = 0)
    {
        // Clears the attached train, so _Draw shows only the consist at the default x of 10.
        StopServiceAnimation();
        _accent = accent;
        _isSpecialEdition = isSpecialEdition;
        _locomotiveEra = trainType.Era;
        _cars.Clear();
        _cars.AddRange(TrainConsistDisplay.CreateCars(trainType, passengerCapacityBonus, cargoCapacityBonus));
        QueueRedraw();
    }

    public void SetTrain(CompanyTrain train, Color accent, TrainType trainType)
    {
        StopServiceAnimation();
        _accent = accent;
        _isSpecialEdition = train.IsSpecialEdition;
        // A null train type gives era 0.
        _locomotiveEra = trainType?.Era ?? 0;
        _cars.Clear();
        _cars.AddRange(TrainConsistDisplay.CreateCars(train));
        QueueRedraw();
    }

    public void SetParkedTrain(CompanyTrain train, Color accent, TrainType trainType)
    {
        _ambientStationPreview = false;
        _accent = accent;
        _isSpecialEdition = train.IsSpecialEdition;
        _locomotiveEra = trainType?.Era ?? 0;
        // The train is kept, so the track still draws. With processing off, its timers stay at
        // their reset values and nothing moves.
        _serviceTrain = train;
        _serviceStopKind = null;
        _serviceStopName = "";
        _travelFaceRight = true;
        _lastRunState = train.RunState;
        _animationElapsed = 0f;
        _departureAnimationElapsed = -1f;
        _cars.Clear();
        _cars.AddRange(TrainConsistDisplay.CreateCars(train));
        SetProcess(false);
        QueueRedraw();
    }

    public void SetServiceTrain(
        CompanyTrain train,
        Color accent,
        TrainType trainType,
        TrainScheduleStopKind? currentStopKind,
        string currentStopName,
        bool travelFaceRight)
    {
        _ambientStationPreview = false;
        // Reusing the same instance continues the running animation. A new instance resets the
        // timers without treating the swap as a state change.
        var replacedTrain = !ReferenceEquals(_serviceTrain, train);
        _accent = accent;
        _isSpecialEdition = train.IsSpecialEdition;
        _locomotiveEra = trainType?.Era ?? 0;
        _serviceTrain = train;
        if (replacedTrain)
        {
            _lastRunState = train.RunState;
            _animationElapsed = 0f;
            _departureAnimationElapsed = -1f;
        }
        else
        {
            // A state change between calls can start the departure here without waiting for the
            // next _Process.
            HandleRunStateTransition(train.RunState);
        }

        _travelFaceRight = travelFaceRight;
        // While a departure plays, the stop is not updated, so the sign keeps naming the stop
        // being left.
        if (_departureAnimationElapsed < 0f)
        {
            _serviceStopKind = currentStopKind;
            _serviceStopName = currentStopName ?? "";
        }
        _cars.Clear();
        _cars.AddRange(TrainConsistDisplay.CreateCars(train));
        SetProcess(true);
        QueueRedraw();
    }

    public void SetAvailableTrain(
        CompanyTrain train,
        Color accent,
        TrainType trainType,
        TrainScheduleStopKind? stopKind,
        string stopName)
    {
        // Restarts only on entering ambient mode or switching trains, so repeated refreshes of the
        // same train don't make the loop jump.
        var shouldRestartPass = !_ambientStationPreview ||
            !ReferenceEquals(_serviceTrain, train);
        _accent = accent;
        _isSpecialEdition = train.IsSpecialEdition;
        _locomotiveEra = trainType?.Era ?? 0;
        _serviceTrain = train;
        _serviceStopKind = stopKind;
        _serviceStopName = stopName ?? "";
        _travelFaceRight = true;
        _ambientStationPreview = true;
        if (shouldRestartPass)
        {
            // 2.7 s is where the arrival phase ends, so a fresh loop begins with the train already
            // standing at the platform.
            _animationElapsed = 2.7f;
        }

        // Ambient mode never plays a departure. _Process skips HandleRunStateTransition in this
        // mode, so the run state is stored but not watched.
        _departureAnimationElapsed = -1f;
        _lastRunState = train.RunState;
        _cars.Clear();
        _cars.AddRange(TrainConsistDisplay.CreateCars(train));
        SetProcess(true);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (_serviceTrain == null)
        {
            return;
        }

        // In ambient mode, only the loop clock moves.
        if (_ambientStationPreview)
        {
            _animationElapsed += (float)delta;
            QueueRedraw();
            return;
        }

        // Checked before adding delta, so a new state change resets the timers to 0 and the first
        // frame then adds delta.
        HandleRunStateTransition(_serviceTrain.RunState);
        _animationElapsed += (float)delta;
        if (_departureAnimationElapsed >= 0f)
        {
            _departureAnimationElapsed += (float)delta;
            // When the departure ends, the sign and station disappear unless the train is loading
            // again.
            if (_departureAnimationElapsed >= 2.2f)
            {
                _departureAnimationElapsed = -1f;
            }
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        // The rails and sleepers are drawn in the 14 px below the baseline.
        var baseline = Size.Y - 14f;
        var x = 10f;
        // Without an attached train, this is false.
        var departingTowardRight = _serviceTrain != null && _travelFaceRight;

        if (_serviceTrain != null)
        {
            if (_ambientStationPreview)
            {
                // In the 7.5 s loop, the train arrives from the left during 0–2.7 s, stands until
                // 4.8 s, then leaves to the right by 7.5 s. The track dashes move only in the
                // first and last phases.
                var cycleTime = Mathf.PosMod(_animationElapsed, 7.5f);
                var onTrack = cycleTime < 2.7f || cycleTime >= 4.8f;
                DrawServiceTrack(baseline, departingTowardRight, onTrack);
                DrawServiceDestination(
                    baseline,
                    _serviceStopKind,
                    _serviceStopName,
                    onRight: true);

                var consistWidth = TrainConsistRenderer.GetConsistWidth(
                    Mathf.Max(150f, Size.X - 18f),
                    _cars.Count);
                // Puts the consist's right end at the left edge of the 64 px platform on the
                // right.
                var platformX = Size.X - 64f - consistWidth;
                if (cycleTime < 2.7f)
                {
                    var t = Mathf.SmoothStep(0f, 1f, cycleTime / 2.7f);
                    x = Mathf.Lerp(-consistWidth - 12f, platformX, t);
                }
                else if (cycleTime < 4.8f)
                {
                    x = platformX;
                }
                else
                {
                    // Subtracting 4.8 makes t run from 0 to 1 over the last 2.7 s. For example, a
                    // cycle time of 6.15 gives 0.5 before smoothing.
                    var t = Mathf.SmoothStep(0f, 1f, (cycleTime - 2.7f - 2.1f) / 2.7f);
                    x = Mathf.Lerp(platformX, Size.X + 12f, t);
                }
            }
            else
            {
                // Only these two states scroll the track dashes.
                var isMoving = _serviceTrain.RunState is
                    TrainRunState.Running or
                    TrainRunState.PositioningToRouteStart;
                DrawServiceTrack(baseline, departingTowardRight, isMoving);
            }

            // The station and sign appear only while the train is loading or unloading, or during
            // the departure slide.
            if (!_ambientStationPreview && (_serviceTrain.RunState == TrainRunState.LoadingUnloading ||
                _departureAnimationElapsed >= 0f))
            {
                var showingDepartureSign = _departureAnimationElapsed >= 0f;
                DrawServiceDestination(
                    baseline,
                    _serviceStopKind,
                    _serviceStopName,
                    onRight: showingDepartureSign ? !departingTowardRight : departingTowardRight);
                var consistWidth = TrainConsistRenderer.GetConsistWidth(
                    Mathf.Max(150f, Size.X - 18f),
                    _cars.Count);
                if (_departureAnimationElapsed >= 0f)
                {
                    var departureT = Mathf.SmoothStep(
                        0f,
                        1f,
                        Mathf.Clamp(_departureAnimationElapsed / 2.2f, 0f, 1f));
                    // A train heading right starts with its right end at x = 64, over the left
                    // platform, and leaves past the right edge. A train heading left starts at the
                    // right platform and leaves past the left edge.
                    x = departingTowardRight
                        ? Mathf.Lerp(64f - consistWidth, Size.X + 12f, departureT)
                        : Mathf.Lerp(Size.X - 64f, -consistWidth - 12f, departureT);
                }
                else
                {
                    // The arrival slide lasts 1.5 s from the change into loading and ends against
                    // the platform on the travel side.
                    var arrivalT = Mathf.SmoothStep(
                        0f,
                        1f,
                        Mathf.Clamp(_animationElapsed / 1.5f, 0f, 1f));
                    x = departingTowardRight
                        ? Mathf.Lerp(-consistWidth - 12f, Size.X - 64f - consistWidth, arrivalT)
                        : Mathf.Lerp(Size.X + 12f, 64f, arrivalT);
                }
            }
        }

        // Scales the consist to fit the width minus 20 px, capped by IllustrationScale. For
        // example, a cap of 2 with a fit ratio of 1.4 gives 1.4.
        var scale = Mathf.Min(
            IllustrationScale,
            (Size.X - 20f) / TrainConsistRenderer.GetConsistWidth(
                Mathf.Max(150f, Size.X - 18f),
                _cars.Count));
        // A ratio below 1 is raised to 1, so the consist never draws smaller than its natural
        // size.
        scale = Mathf.Max(1f, scale);

        // The layout width is divided by the scale so that, once scaled, it fills the same
        // on-screen span.
        TrainConsistRenderer.Draw(
            this,
            new Vector2(x, baseline),
            Mathf.Max(150f, (Size.X - 18f) / scale),
            _cars,
            _accent,
            _locomotiveEra,
            _isSpecialEdition,
            departingTowardRight,
            scale);
    }

    /// <summary>
    /// Called from SetServiceTrain and from _Process in service mode. It does nothing while the
    /// state is unchanged.
    /// </summary>
    private void HandleRunStateTransition(TrainRunState runState)
    {
        if (_lastRunState == runState)
        {
            return;
        }

        // Only a change from loading at a stop to running plays the 2.2 s departure. Any other
        // change cancels it, and the arrival timer restarts from 0.
        _departureAnimationElapsed = _lastRunState == TrainRunState.LoadingUnloading &&
            runState == TrainRunState.Running
            ? 0f
            : -1f;
        _lastRunState = runState;
        _animationElapsed = 0f;
    }

    /// <summary>
    /// Returns the preview to static mode, with no attached train and no processing.
    /// </summary>
    private void StopServiceAnimation()
    {
        _serviceTrain = null;
        _ambientStationPreview = false;
        _serviceStopKind = null;
        _serviceStopName = "";
        _animationElapsed = 0f;
        _departureAnimationElapsed = -1f;
        SetProcess(false);
    }

    private void DrawServiceTrack(float baseline, bool faceRight, bool isMoving)
    {
        // Dashes scroll at 22 px/s and wrap every 20 px, with the sign set by direction. At 1 s
        // facing right, this gives -2, which is shifted to 18.
        var dashOffset = isMoving
            ? (faceRight ? -1f : 1f) * (_animationElapsed * 22f % 20f)
            : 0f;
        if (dashOffset < 0f)
        {
            dashOffset += 20f;
        }

        // The loop runs one spacing past the width so no gap opens at the right edge while
        // scrolling.
        for (var x = dashOffset; x < Size.X + 20f; x += 20f)
        {
            DrawLine(
                new Vector2(x, baseline + 3f),
                new Vector2(x + 3f, baseline + 13f),
                new Color("#76503A"),
                4f);
        }

        DrawLine(
            new Vector2(0f, baseline + 5f),
            new Vector2(Size.X, baseline + 5f),
            new Color("#22282C"),
            3f);
        DrawLine(
            new Vector2(0f, baseline + 11f),
            new Vector2(Size.X, baseline + 11f),
            new Color("#3A4449"),
            2f);
    }

    private void DrawServiceDestination(
        float baseline,
        TrainScheduleStopKind? stopKind,
        string stopName,
        bool onRight)
    {
        // The platform is 64 px wide at the chosen edge. The building depends on the stop kind,
        // and a null or other kind gets the gabled default.
        var platformX = onRight ? Size.X - 64f : 0f;
        DrawRect(new Rect2(platformX, baseline + 7f, 64f, 9f), new Color("#7D8588"));
        switch (stopKind)
        {
            case TrainScheduleStopKind.City:
                DrawRect(new Rect2(platformX + 7f, baseline - 34f, 48f, 34f), new Color("#76523D"));
                DrawLine(
                    new Vector2(platformX + 3f, baseline - 34f),
                    new Vector2(platformX + 59f, baseline - 34f),
                    new Color("#293237"),
                    7f);
                break;
            case TrainScheduleStopKind.Factory:
                DrawRect(new Rect2(platformX + 5f, baseline - 30f, 48f, 30f), new Color("#687379"));
                DrawRect(new Rect2(platformX + 38f, baseline - 48f, 9f, 22f), new Color("#3C454A"));
                break;
            default:
                DrawRect(new Rect2(platformX + 9f, baseline - 28f, 44f, 28f), new Color("#D1B873"));
                DrawPolygon(
                    [
                        new Vector2(platformX + 3f, baseline - 28f),
                        new Vector2(platformX + 31f, baseline - 43f),
                        new Vector2(platformX + 59f, baseline - 28f)
                    ],
                    [new Color("#814E37")]);
                break;
        }

        var signWidth = 150f;
        // The 150 px sign hangs at the top, inset 3 px on the platform's side.
        var x = onRight ? Size.X - signWidth - 3f : 3f;
        DrawLine(new Vector2(x + 16f, 17f), new Vector2(x + 16f, 27f), new Color("#5A4930"), 3f);
        DrawLine(
            new Vector2(x + signWidth - 16f, 17f),
            new Vector2(x + signWidth - 16f, 27f),
            new Color("#5A4930"),
            3f);
        DrawRect(new Rect2(x, 1f, signWidth, 16f), new Color("#171D21"));
        DrawRect(new Rect2(x, 1f, signWidth, 16f), GameTheme.Brass, false, 1f);
        DrawString(
            ThemeDB.FallbackFont,
            new Vector2(x + 4f, 13f),
            FitSignText(stopName, signWidth - 8f),
            HorizontalAlignment.Center,
            signWidth - 8f,
            9,
            GameTheme.BrassBright);
    }

    /// <summary>
    /// Removes one character at a time until the text plus "..." fits at font size 9, keeping at
    /// least one character. Trailing spaces are trimmed before the ellipsis is added. It measures
    /// with the font and size that DrawString uses above.
    /// </summary>
    private static string FitSignText(string text, float width)
    {
        if (ThemeDB.FallbackFont.GetStringSize(text, HorizontalAlignment.Left, -1f, 9).X <= width)
        {
            return text;
        }

        while (text.Length > 1 &&
            ThemeDB.FallbackFont.GetStringSize(text + "...", HorizontalAlignment.Left, -1f, 9).X > width)
        {
            text = text[..^1];
        }

        return text.TrimEnd() + "...";
    }
}
