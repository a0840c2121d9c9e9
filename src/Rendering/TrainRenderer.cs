/*
 * Draws every enabled train service as a 3D locomotive with carriages that follow the company's
 * track, along with exhaust particles, a looping engine sound and a station bell on arrival.
 * SetState must run before anything is drawn. It indexes trains and routes by id, and it hashes
 * the track network to decide when cached smoothed paths and the height sampler are stale. It also
 * drops all visuals when the world object changes. Each frame, _Process reuses or rebuilds a node
 * tree per service, then places the lead vehicle from run state and elapsed time, blending into
 * and out of platforms where vehicles shrink to station scale. Per-service motion memory carries
 * the last travel path, platform pose and wheel angle from one frame to the next, while materials
 * and audio streams are cached and shared.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.World;
namespace ValteBex.Rendering;
public partial class TrainRenderer : Node3D
{
    /// <summary>
    /// Height of the steam exhaust emitter above the locomotive origin; the special-edition livery
    /// panels also reuse it as their depth.
    /// </summary>
    private const float BodyHeight = 0.39f;
    private const float TrackClearance = 0.1f;
    /// <summary>
    /// Lift of every vehicle above the sampled track height. UpdateVisual adds it to a further
    /// 0.295 times the vehicle scale, which is the depth of the wheel bottoms below each vehicle
    /// origin.
    /// </summary>
    private const float RailRideHeight = 0.052f;
    /// <summary>
    /// Unscaled lengths used by both GetVehicleOffset overloads to space vehicles along the path.
    /// </summary>
    private const float LocomotiveLength = 0.82f;
    private const float CarriageLength = 0.64f;
    private const float VehicleGap = 0.1f;
    /// <summary>
    /// Full scale on open line. Station scale below is used at platforms, and proximity scaling
    /// lerps between the two.
    /// </summary>
    private const float VehicleVisualScale = 0.554f;
    private const float StationVehicleVisualScale = 0.24f;
    private const float StationPlatformSpacing = 0.09f;
    /// <summary>
    /// Sideways shift, to the right of travel, applied on edges that have double track so opposing
    /// trains use separate lanes.
    /// </summary>
    private const float DoubleTrackLaneOffset = 0.28f;
    /// <summary>
    /// Opacity of vehicles inside a tunnel. UpdateVisual writes it as a geometry Transparency of 1
    /// - 0.16 = 0.84.
    /// </summary>
    private const float TunnelOpacity = 0.16f;
    /// <summary>
    /// Exaggerates the vertical part of a direction before normalising, so slopes read more
    /// steeply. A rise of 0.1 per unit becomes 0.165 before normalising.
    /// </summary>
    private const float GradientPitchScale = 1.65f;
    /// <summary>
    /// Half the gap between the two path samples that GetTrackDirection differences to get a
    /// direction.
    /// </summary>
    private const float GradientSampleDistance = 0.22f;
    /// <summary>
    /// The arrival and departure blends each last half a second of state time. An arrival path is
    /// used only if its end lies within 1.25 horizontal units of the dwell pose.
    /// </summary>
    private const float ArrivalDurationSeconds = 0.5f;
    private const float MaximumArrivalBlendDistance = 1.25f;
    private const float DepartureDurationSeconds = 0.5f;
    /// <summary>
    /// Number of reusable bell players, so up to four arrivals can ring at once before the oldest
    /// is cut off.
    /// </summary>
    private const int StationBellPoolSize = 4;
    private const float StationBellVolumeDb = -5f;
    /// <summary>
    /// Wheel radius used to turn travelled distance into wheel rotation. The crank radius and
    /// centre Y describe the circle the driving gear sides move on.
    /// </summary>
    private const float DrivingWheelRadius = 0.118f;
    private const float DrivingCrankRadius = 0.062f;
    private const float DrivingWheelCentreY = -0.177f;
    /// <summary>
    /// One visual per service id. A visual is hidden, not freed, when its service is not drawn in a
    /// frame.
    /// </summary>
    private readonly Dictionary<Guid, TrainVisual> _visuals = new();
    /// <summary>
    /// Kept apart from _visuals so a visual rebuilt after a signature change keeps its arrival,
    /// departure and wheel state. It is cleared only when the world changes.
    /// </summary>
    private readonly Dictionary<Guid, TrainMotionMemory> _motionByServiceId = new();
    /// <summary>
    /// Failed path lookups are stored as null so they are not searched again. The key includes
    /// direction, so A to B and B to A are separate entries.
    /// </summary>
    private readonly Dictionary<PathKey, SmoothedTrackPath?> _pathCache = new();
    private readonly Dictionary<Guid, CompanyTrain> _trainsById = new();
    private readonly Dictionary<Guid, TrainRoute> _routesById = new();
    /// <summary>
    /// Materials shared by every train, keyed by colour, two-decimal roughness and metallic, and
    /// the emission flag.
    /// </summary>
    private readonly Dictionary<string, StandardMaterial3D> _materials = new();
    /// <summary>
    /// Scratch set rebuilt each frame to find which visuals to hide.
    /// </summary>
    private readonly HashSet<Guid> _visibleServiceIds = new();
    private readonly List<AudioStreamPlayer3D> _stationBellPlayers = new();
    /// <summary>
    /// Static caches shared by all renderer instances, filled lazily and released by
    /// ReleaseRuntimeResources.
    /// </summary>
    private static Texture2D? _smokeTexture;
    private static AudioStreamWav? _steamAudioStream;
    private static AudioStreamWav? _dieselAudioStream;
    private static AudioStreamWav? _electricAudioStream;
    private static AudioStreamWav? _stationBellStream;
    private GameState? _state;
    private World.World? _world;
    private TerrainHeightSampler? _heightSampler;
    /// <summary>
    /// Hash of the track edges last seen. A change to it clears the path cache and recreates the
    /// height sampler.
    /// </summary>
    private int _networkSignature = int.MinValue;
    private bool _ringBellsForAllTrains;
    private Guid? _localPlayerId;
    /// <summary>
    /// Round-robin index used only when every bell player is busy.
    /// </summary>
    private int _nextStationBellPlayer;
    /// <summary>
    /// Disposes the shared static texture and audio streams and nulls them, so the next getter call
    /// loads or builds them again.
    /// </summary>
    public static void ReleaseRuntimeResources()
    {
        _smokeTexture?.Dispose(); _smokeTexture = null;
        _steamAudioStream?.Dispose(); _steamAudioStream = null;
        _dieselAudioStream?.Dispose(); _dieselAudioStream = null;
        _electricAudioStream?.Dispose(); _electricAudioStream = null;
        _stationBellStream?.Dispose(); _stationBellStream = null;
    }
    /// <summary>
    /// Builds the bell pool as soon as the node is ready, so its muted warm-up play happens before
    /// the first arrival.
    /// </summary>
    public override void _Ready() => InitializeStationBellPool();
    /// <summary>
    /// Must be called before the renderer draws anything. It can be called repeatedly; pass false
    /// for networkMayHaveChanged to skip rehashing every world edge when only trains or services
    /// changed.
    /// </summary>
    public void SetState(GameState state, bool networkMayHaveChanged = true)
    {
        // A reference comparison. A new World object counts as a change even if its contents are
        // equal.
        var worldChanged = _world != state.World;
        _state = state; _world = state.World;
        var visualInvalidationPending = worldChanged;
        // Both lookups are rebuilt on every call, so trains and routes missing from the new state
        // are no longer found by _Process.
        _trainsById.Clear();
        foreach (var train in state.CompanyTrains) _trainsById[train.Id] = train;
        _routesById.Clear();
        foreach (var route in state.TrainRoutes) _routesById[route.Id] = route;
        if (worldChanged || networkMayHaveChanged)
        {
            var sig = CalculateNetworkSignature(state);
            // A world change clears the path cache even when the new signature happens to match
            // the old one.
            if (worldChanged || _networkSignature != sig) { _networkSignature = sig; visualInvalidationPending = true; _pathCache.Clear(); }
        }
        // The height sampler is built on first use and rebuilt whenever visuals are invalidated,
        // so track heights follow the new network.
        if (_heightSampler == null || visualInvalidationPending) _heightSampler = new(state.World);
        // Only a world change discards visuals and motion memory. A network change alone keeps
        // existing nodes and only clears paths.
        if (worldChanged)
        {
            _motionByServiceId.Clear();
            ClearVisuals();
        }
    }
    /// <summary>
    /// Controls whether the arrival bell rings for every train or only for trains of a company
    /// whose president is the given local player.
    /// </summary>
    public void SetTrainBellScope(bool ringForAllTrains, Guid? localPlayerId)
    {
        _ringBellsForAllTrains = ringForAllTrains;
        _localPlayerId = localPlayerId;
    }
    /// <summary>
    /// Gives a camera position and facing for a train that has an assigned service on a route with
    /// stops.
    /// </summary>
    public bool TryGetCameraPose(Guid trainId, out Vector3 position, out Vector3 direction)
    {
        position = default;
        direction = Vector3.Forward;
        if (_state is null || !_trainsById.TryGetValue(trainId, out var train) ||
            train.AssignedServiceId is not { } serviceId)
            return false;
        // A linear search over all services, done on every call.
        var service = _state.TrainServices.FirstOrDefault(candidate => candidate.Id == serviceId);
        if (service is null || !_routesById.TryGetValue(service.TrainRouteId, out var route) ||
            route.Stops.Count == 0)
            return false;
        // Uses the raw lead pose from GetTrainPose. It does not include the platform, arrival or
        // departure blending that UpdateVisual applies to the drawn train.
        var pose = GetTrainPose(train, route);
        position = pose.Position + Vector3.Up * 0.21543f;
        direction = pose.Direction;
        return true;
    }
    /// <summary>
    /// Per frame, draws each enabled service that has a known train and a route with stops, then
    /// hides the rest.
    /// </summary>
    public override void _Process(double delta)
    {
        using var timing = RenderTiming.Measure("Trains");
        if (_state == null || _world == null || _heightSampler == null) return;
        _visibleServiceIds.Clear();
        foreach (var service in _state.TrainServices)
        {
            if (!service.IsEnabled ||
                !_trainsById.TryGetValue(service.CompanyTrainId, out var train) ||
                !_routesById.TryGetValue(service.TrainRouteId, out var route) || route.Stops.Count == 0) { continue; }
            _visibleServiceIds.Add(service.Id);
            // GetOrCreateVisual may free and rebuild the node tree when the visual signature has
            // changed since the last frame.
            var visual = GetOrCreateVisual(service, train);
            UpdateVisual(visual, service, train, route);
            visual.Root.Visible = true;
        }
        // Visuals of services not drawn this frame are hidden and their engine sound stopped, but
        // the nodes are kept for reuse.
        foreach (var pair in _visuals)
            if (!_visibleServiceIds.Contains(pair.Key)) { pair.Value.Root.Visible = false; pair.Value.MotiveAudio.Stop(); }
    }
    /// <summary>
    /// A visual is kept per service and rebuilt only when its signature changes: another train
    /// type, other carriages, a different fill band or other orders for the current leg. Vehicle 0
    /// is the locomotive; the cars follow in consist order.
    /// </summary>
    private TrainVisual GetOrCreateVisual(TrainService service, CompanyTrain train)
    {
        var signature = CalculateVisualSignature(service, train);
        if (_visuals.TryGetValue(service.Id, out var existing))
        {
            // An equal signature means the consist, loads and orders have not changed, so the
            // existing nodes are reused as they are.
            if (existing.Signature == signature) return existing;
            // The sound is stopped at once because QueueFree only removes the old tree at the end
            // of the frame.
            existing.MotiveAudio.Stop();
            existing.Root.QueueFree();
            _visuals.Remove(service.Id);
        }
        TrainType? trainType = null;
        // With no state or an unknown type id, trainType stays null and the locomotive is built as
        // an early-era steam engine.
        _state?.TrainTypes.TryGetValue(train.TrainTypeId, out trainType);
        var company = _state?.Companies.FirstOrDefault(candidate => candidate.Id == train.CompanyId);
        // A missing or unparsable company colour falls back to a fixed default colour in
        // ParseCompanyColour.
        var companyColour = ParseCompanyColour(company?.Color ?? "");
        // Created hidden; _Process shows it only after the first UpdateVisual has placed it.
        var root = new Node3D { Name = $"Train_{service.Id:N}", Visible = false };
        AddChild(root);
        var vehicles = new List<Node3D>();
        var vehicleGeometry = new List<List<GeometryInstance3D>>();
        var locomotiveGeometry = new List<GeometryInstance3D>();
        // The blueprint flag only changes the livery stripe colour on special-edition trains.
        var locomotive = BuildLocomotive(trainType, companyColour, train.IsSpecialEdition,
            train.SourceBlueprintId.HasValue, locomotiveGeometry);
        root.AddChild(locomotive);
        // The driving gear sides are animated on their own, so their parts are batched only
        // within each side and the side nodes themselves stay separate.
        var drivingGearSides = locomotive.GetChildren().OfType<Node3D>()
            .Where(child => child.Name.ToString().StartsWith("DrivingGearSide", StringComparison.Ordinal)).ToList();
        // Only direct particle children of the locomotive are collected. The engine sound player
        // is added afterwards and is not a particle node.
        var exhausts = locomotive.GetChildren().OfType<GpuParticles3D>().ToList();
        // Batching happens after the gear side nodes are found, so those nodes are still present
        // when the list is built.
        BatchVehicleGeometry(locomotiveGeometry);
        vehicles.Add(locomotive);
        vehicleGeometry.Add(locomotiveGeometry);
        // Carriages come from TrainConsistDisplay.CreateCars, which receives the load types
        // ordered for the current leg.
        foreach (var car in UI.TrainConsistDisplay.CreateCars(train, GetConfiguredLoads(service, train)))
        {
            var carGeometry = new List<GeometryInstance3D>();
            var carriage = BuildCarriage(car.Kind, car.Capacity, car.LoadType, car.Quantity, companyColour, carGeometry);
            root.AddChild(carriage);
            BatchVehicleGeometry(carGeometry);
            vehicles.Add(carriage);
            vehicleGeometry.Add(carGeometry);
        }
        // The engine loop rides on the locomotive, so it is heard from the lead of the train.
        var motiveAudio = new AudioStreamPlayer3D
        {
            Name = "MotiveAudio", Stream = GetMotiveAudioStream(GetPropulsionSound(trainType)), Bus = "SFX",
            VolumeDb = -12f, AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseSquareDistance,
            UnitSize = 3f, MaxDistance = 35f
        };
        // Because the player is a child of the locomotive, it follows the lead vehicle's
        // GlobalPosition every frame.
        locomotive.AddChild(motiveAudio);
        var visual = new TrainVisual
        {
            Root = root, Vehicles = vehicles, VehicleGeometry = vehicleGeometry, Exhausts = exhausts,
            DrivingGearSides = drivingGearSides, MotiveAudio = motiveAudio, Signature = signature
        };
        _visuals[service.Id] = visual;
        return visual;
    }
    /// <summary>
    /// Places every vehicle of one service for this frame. It starts from the lead pose, replaces
    /// it with a platform pose while dwelling, blends into and out of that pose, then lays the cars
    /// behind the lead at their own scales and updates opacity, gear, exhaust and sounds.
    /// </summary>
    private void UpdateVisual(TrainVisual visual, TrainService service, CompanyTrain train, TrainRoute route)
    {
        var pose = GetTrainPose(train, route);
        // This first scale only sizes the train span used to centre it on the platform. The scale
        // is computed again once the final pose is known.
        var visualScale = GetVisualScale(train, route, pose);
        var motionMemory = GetMotionMemory(service.Id);
        // Both checks read the previous frame's values, which are written only at the end of this
        // method.
        var stopAdvancedForAudio = visual.HasPreviousAudioStopIndex && visual.PreviousAudioStopIndex != train.CurrentStopIndex;
        var previousStateWasMoving = visual.HasPreviousAudioState &&
            (visual.PreviousAudioState is TrainRunState.PositioningToRouteStart or TrainRunState.Running);
        // Worked out before UpdateMotionMemory and before the Previous* fields are overwritten. It
        // uses the last frame's state, so it is true only on the first LoadingUnloading frame after
        // moving or after a stop change.
        var arrivedAtStation = train.RunState == TrainRunState.LoadingUnloading && (stopAdvancedForAudio || previousStateWasMoving);
        var arrivalPath = UpdateMotionMemory(service.Id, train.RunState, pose);
        // Only the first 0.5 seconds of a dwell are blended, and only while UpdateMotionMemory
        // still holds an arrival path that ended close to the platform.
        var blendingArrival = train.RunState == TrainRunState.LoadingUnloading && arrivalPath is not null;
        var arrivalProgress = 1f;
        var blendingDeparture = false;
        var departureProgress = 1f;
        TrainPose? platformPose = null;
        // The preferred direction is the end direction of the arrival path, or else the last
        // platform pose, so a train keeps facing the way it came in rather than flipping to the
        // corridor direction.
        if (TryGetStationPlatformPose(train, visual.Vehicles.Count, visualScale,
                arrivalPath is { } knownArrivalPath
                    ? SampleLeadPose(knownArrivalPath, knownArrivalPath.Length).Direction
                    : motionMemory.LastPlatformPose?.Direction, out var targetPlatformPose))
        {
            // Remembered so the departure blend can start from the platform once the train is
            // Running again.
            motionMemory.LastPlatformPose = targetPlatformPose;
            if (blendingArrival)
            {
                var arrivalLeadPose = SampleLeadPose(arrivalPath!, arrivalPath!.Length);
                // The 0.25 seconds into a dwell gives progress 0.5. SmoothStep of 0.5 is also 0.5,
                // so the lead is halfway from the end of the arrival path to the platform
                // position.
                arrivalProgress = Mathf.Clamp((float)train.StateElapsedSeconds / ArrivalDurationSeconds, 0, 1);
                var arrivalBlend = Mathf.SmoothStep(0, 1, arrivalProgress);
                // Only the position blends. The direction snaps to the platform direction on the
                // first dwell frame.
                pose = targetPlatformPose with
                {
                    Position = arrivalLeadPose.Position.Lerp(targetPlatformPose.Position, arrivalBlend),
                    Direction = targetPlatformPose.Direction
                };
            }
            else pose = targetPlatformPose;
        }
        else if (train.RunState == TrainRunState.Running && motionMemory.LastPlatformPose is { } futurePlatformPose)
        {
            var elapsedProgress = Mathf.Clamp((float)train.StateElapsedSeconds / DepartureDurationSeconds, 0, 1);
            if (elapsedProgress < 1)
            {
                blendingDeparture = true;
                departureProgress = Mathf.SmoothStep(0, 1, elapsedProgress);
                // The span of the whole train at station scale. For 5 vehicles, index 4 gives
                // (0.83 + 3 × 0.74) × 0.24 = 0.732.
                var arrivalVehicleOffset = GetVehicleOffset(
                    Math.Max(0, visual.Vehicles.Count - 1),
                    StationVehicleVisualScale);
                var fromPosition = futurePlatformPose.Position;
                var fromDirection = pose.Direction;
                var departureDirection = fromDirection.Normalized();
                // If the train leaves against the platform direction, the start point is moved
                // back by one train span, so the former rear end becomes the new front.
                if (departureDirection.Dot(futurePlatformPose.Direction) < 0f)
                    fromPosition -= futurePlatformPose.Direction.Normalized() * arrivalVehicleOffset;
                var arrivalRearPose = new TrainPose(null, 0f, fromPosition,
                    departureDirection, false);
                // Kept as the per-vehicle source pose for the departure blend in the second loop
                // below.
                platformPose = arrivalRearPose;
                pose = pose with
                {
                    Position = fromPosition.Lerp(pose.Position, departureProgress)
                };
            }
            else motionMemory.LastPlatformPose = null;
        }
        // Platform and departure poses are built with IsUnderground false, so it is checked again
        // against the path at the final position.
        if (pose.Path is { } visualPath)
            pose = pose with
            {
                IsUnderground = IsUnderground(visualPath, pose.Position)
            };
        // Recomputed because the pose may now be a platform or blended pose, which changes whether
        // station scale or proximity scale applies.
        visualScale = GetVisualScale(train, route, pose);
        var vehicleScales = visual.VehicleScales;
        vehicleScales.Clear();
        // First pass: probe each vehicle's position at its fixed-scale offset, horizontally only,
        // to find the scale it should have there.
        for (var vehicleIndex = 0; vehicleIndex < visual.Vehicles.Count; vehicleIndex++)
        {
            var probePose = SamplePoseBehind(pose, GetVehicleOffset(vehicleIndex, visualScale), true);
            var vehicleScale = GetVisualScale(train, route, probePose);
            // During arrival, cars shrink one after another from their approach scale to station
            // scale, so the train appears to pull in from the front.
            if (blendingArrival)
            {
                var approachScale = GetRouteProximityVisualScale(route, train.CurrentLegIndex,
                    probePose);
                // The delay grows toward the rear. With 5 vehicles, vehicle 4 waits until 4/5 ×
                // 0.52 = 0.416 of the arrival, and at progress 0.708 it is halfway, (0.708 -
                // 0.416) / 0.584 = 0.5.
                var localDelay = visual.Vehicles.Count <= 1 ? 0f :
                    (float)vehicleIndex / visual.Vehicles.Count * 0.52f;
                var remainingProgress = Mathf.Clamp((arrivalProgress - localDelay) /
                    Math.Max(0.01f, 1f - localDelay), 0f, 1f);
                vehicleScale = Mathf.Lerp(approachScale,
                    StationVehicleVisualScale, Mathf.SmoothStep(0f, 1f, remainingProgress));
            }
            vehicleScales.Add(vehicleScale);
        }
        // Second pass: space the vehicles by their own scales, so a small car near a station sits
        // close to a full-size car further out.
        for (var vehicleIndex = 0; vehicleIndex < visual.Vehicles.Count; vehicleIndex++)
        {
            var vehicleScale = vehicleScales[vehicleIndex];
            var vehicleOffset = GetVehicleOffset(vehicleIndex, vehicleScales);
            var vehiclePose = SamplePoseBehind(pose, vehicleOffset, false);
            // During departure, each vehicle blends from where it stood at station scale behind
            // the platform pose to its place on the track.
            if (blendingDeparture && platformPose is { } currentPlatformPose)
            {
                var arrivalVehicleOffset = GetVehicleOffset(vehicleIndex,
                    StationVehicleVisualScale);
                var arrivalVehiclePose = SamplePoseBehind(currentPlatformPose,
                    arrivalVehicleOffset, false);
                var blend = departureProgress;
                var blendedDirection = arrivalVehiclePose.Direction
                    .Lerp(vehiclePose.Direction, blend).Normalized();
                vehiclePose = vehiclePose with
                {
                    Position = arrivalVehiclePose.Position.Lerp(vehiclePose.Position, blend),
                    Direction = blendedDirection.LengthSquared() < 0.001f
                        ? vehiclePose.Direction
                        : blendedDirection
                };
            }
            if (vehiclePose.Path is { } vehiclePath)
                vehiclePose = vehiclePose with
                {
                    IsUnderground = IsUnderground(vehiclePath, vehiclePose.Position)
                };
            var vehicle = visual.Vehicles[vehicleIndex];
            vehicle.Visible = true;
            // The 0.295 × scale term lifts the scaled wheel bottoms onto the track, since
            // AddWheels places the wheel bottoms 0.295 below each vehicle origin.
            vehicle.GlobalPosition = vehiclePose.Position +
                Vector3.Up * (RailRideHeight + 0.295f * vehicleScale);
            var direction = vehiclePose.Direction;
            // Basis.LookingAt points local -Z at its target, so the reversed direction puts local
            // +Z, where the chimney and exhaust are built, at the front.
            vehicle.GlobalBasis = Basis.LookingAt(-direction.Normalized(), Vector3.Up)
                .Scaled(Vector3.One * vehicleScale);
            var targetOpacity = vehiclePose.IsUnderground ? TunnelOpacity : 1f;
            // Transparency is written to every part only when a vehicle crosses into or out of a
            // tunnel, not on every frame.
            var opacityChanged = vehicleIndex >= visual.VehicleOpacities.Count ||
                visual.VehicleOpacities[vehicleIndex] != targetOpacity;
            if (vehicleIndex >= visual.VehicleOpacities.Count)
                visual.VehicleOpacities.Add(targetOpacity);
            else visual.VehicleOpacities[vehicleIndex] = targetOpacity;
            if (opacityChanged)
                foreach (var geometry in visual.VehicleGeometry[vehicleIndex])
                    geometry.Transparency = targetOpacity < 0.99f ? 1f - targetOpacity : 0f;
        }
        // The gear turns from the lead pose's movement at the locomotive's own scale.
        UpdateDrivingGear(visual, motionMemory, pose.Position, pose.Direction, vehicleScales[0]);
        // Smoke and engine sound run only while the locomotive is visible, above ground and moving
        // to or along the route.
        foreach (var exhaust in visual.Exhausts)
            exhaust.Emitting = visual.Vehicles[0].Visible && !pose.IsUnderground &&
                train.RunState is TrainRunState.Running or TrainRunState.PositioningToRouteStart;
        var hasMoved = visual.Vehicles[0].Visible && !pose.IsUnderground &&
            train.RunState is TrainRunState.Running or TrainRunState.PositioningToRouteStart;
        if (hasMoved && !visual.MotiveAudio.Playing) visual.MotiveAudio.Play();
        else if (!hasMoved && visual.MotiveAudio.Playing) visual.MotiveAudio.Stop();
        // arrivedAtStation is true only on the first dwell frame, so the bell rings once per stop.
        if (arrivedAtStation && !pose.IsUnderground && ShouldRingStationBell(train))
        {
            PlayStationBell(visual.Vehicles[0].GlobalPosition);
            GD.Print($"Station bell: {train.Name} arrived at stop {train.CurrentStopIndex}");
        }
        // Written last so the next frame's arrival checks compare against this frame.
        visual.PreviousAudioState = train.RunState;
        visual.HasPreviousAudioState = true;
        visual.PreviousAudioStopIndex = train.CurrentStopIndex;
        visual.HasPreviousAudioStopIndex = true;
    }
    /// <summary>
    /// Turns the driving wheels by the horizontal distance the lead moved since the last call and
    /// moves each gear side round its crank circle.
    /// </summary>
    private static void UpdateDrivingGear(TrainVisual visual,
        TrainMotionMemory motionMemory, Vector3 visualPosition, Vector3 visualDirection,
        float visualScale)
    {
        if (motionMemory.PreviousVisualPosition is { } previousPosition)
        {
            var delta = visualPosition - previousPosition;
            delta.Y = 0f;
            var distance = delta.Length();
            // Movements of 0.85 hex spacings or more in one frame count as a jump, such as a state
            // change, and leave the wheel angle unchanged.
            if (distance < HexGeometry.CentreSpacing * 0.85f)
            {
                visualDirection.Y = 0f;
                // Projecting onto the facing direction makes reversing turn the wheels backwards.
                // With no usable direction, the plain distance is used.
                var signedDistance = visualDirection.LengthSquared() > 0.0001f ?
                    delta.Dot(visualDirection.Normalized()) : distance;
                var wheelRadius = DrivingWheelRadius * Math.Max(visualScale, 0.1f);
                // At full scale the wheel radius is 0.118 × 0.554 ≈ 0.0654, so moving 0.1 forward
                // subtracts about 1.53 radians, wrapped into 0 to 2π.
                motionMemory.WheelRotationRadians = Mathf.PosMod(
                    motionMemory.WheelRotationRadians - signedDistance / wheelRadius,
                    Mathf.Tau);
            }
        }
        motionMemory.PreviousVisualPosition = visualPosition;
        for (var sideIndex = 0; sideIndex < visual.DrivingGearSides.Count; sideIndex++)
        {
            // The second side lags a quarter turn behind the first.
            var angle = motionMemory.WheelRotationRadians +
                sideIndex * Mathf.Pi * 0.5f;
            var gear = visual.DrivingGearSides[sideIndex];
            var position = gear.Position;
            // Y and Z trace a circle of radius 0.062 around the wheel centre height. At angle 0
            // the side sits 0.062 forward at the centre height.
            position.Y = DrivingWheelCentreY + Mathf.Sin(angle) * DrivingCrankRadius;
            position.Z = Mathf.Cos(angle) * DrivingCrankRadius;
            gear.Position = position;
        }
    }
    /// <summary>
    /// Rings for every train when the scope flag is set. Otherwise it rings only for a company
    /// whose president is the local player, and never when no local player is known.
    /// </summary>
    private bool ShouldRingStationBell(CompanyTrain train)
    {
        if (_ringBellsForAllTrains) return true;
        if (_localPlayerId is not { } localPlayerId || _state is null) return false;
        return _state.Companies.Any(company => company.Id == train.CompanyId && company.PresidentId == localPlayerId);
    }
    private void InitializeStationBellPool()
    {
        // Idempotent once the pool exists. If the stream failed to load, the pool stays empty and
        // PlayStationBell tries again on each arrival.
        if (_stationBellPlayers.Count > 0) return;
        var stream = GetStationBellStream();
        if (stream is null) return;
        for (var index = 0; index < StationBellPoolSize; index++)
        {
            var player = new AudioStreamPlayer3D
            {
                Name = $"StationBell_{index + 1}", Stream = stream, Bus = "SFX",
                VolumeDb = -80f, AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseSquareDistance,
                UnitSize = 3f, MaxDistance = 35f, PanningStrength = 1.1f
            };
            AddChild(player);
            _stationBellPlayers.Add(player);
            // Each player starts muted at -80 dB as a warm-up, so the first real bell does not
            // stall on first use.
            player.Play();
        }
        // After 0.05 seconds the warm-up plays are stopped and the real volume is set.
        GetTree().CreateTimer(0.05, true, false, false).Timeout += FinishStationBellWarmup;
    }
    private void FinishStationBellWarmup()
    {
        foreach (var player in _stationBellPlayers)
        {
            player.Stop();
            player.VolumeDb = StationBellVolumeDb;
        }
    }
    /// <summary>
    /// Rings the bell at a position, preferring an idle player and otherwise cutting off one chosen
    /// in round-robin order.
    /// </summary>
    private void PlayStationBell(Vector3 position)
    {
        if (_stationBellPlayers.Count == 0) InitializeStationBellPool();
        if (_stationBellPlayers.Count == 0) return;
        var player = _stationBellPlayers.FirstOrDefault(candidate => !candidate.Playing);
        if (player is null)
        {
            // With all four busy, players are reused in turn, so the oldest ring is the one most
            // likely to be cut short.
            player = _stationBellPlayers[_nextStationBellPlayer];
            _nextStationBellPlayer = (_nextStationBellPlayer + 1) % _stationBellPlayers.Count;
            player.Stop();
        }
        player.GlobalPosition = position + new Vector3(0, 0.2f, 0);
        player.Play();
    }
    private enum PropulsionSound { Steam, Diesel, Electric }
    private static PropulsionSound GetPropulsionSound(TrainType? trainType)
    {
        // A null type falls through to steam.
        if (trainType?.Era == TrainEra.Electric) return PropulsionSound.Electric;
        if (trainType?.Era == TrainEra.Diesel) return PropulsionSound.Diesel;
        return PropulsionSound.Steam;
    }
    /// <summary>
    /// Each propulsion kind loads its loop once into a shared static. A failed load returns null,
    /// and the player then has no stream.
    /// </summary>
    private static AudioStreamWav? GetMotiveAudioStream(PropulsionSound propulsion) => propulsion switch
    {
        PropulsionSound.Diesel => _dieselAudioStream ??= LoadPcmAudio(
            "res://Assets/Sounds/diesel_train_loop.wav", true),
        PropulsionSound.Electric => _electricAudioStream ??= LoadPcmAudio(
            "res://Assets/Sounds/electric_train_loop.wav", true),
        _ => _steamAudioStream ??= LoadPcmAudio(
            "res://Assets/Sounds/steam_train_loop.wav", true)
    };
    private static AudioStreamWav? GetStationBellStream()
        => _stationBellStream ??= LoadPcmAudio("res://Assets/Sounds/station_bell.wav", false);
    /// <summary>
    /// Reads a WAV file by finding its data chunk and wrapping the bytes that follow as 16-bit mono
    /// 44.1 kHz samples. The format fields in the file's header are not read.
    /// </summary>
    private static AudioStreamWav? LoadPcmAudio(string path, bool loop)
    {
        var bytes = Godot.FileAccess.GetFileAsBytes(path);
        // 44 bytes is the size of a minimal WAV header, so a file this short cannot hold any
        // samples.
        if (bytes.Length <= 44) return null;
        var dataOffset = -1;
        // The scan starts after the 12-byte RIFF header and takes the first "data" tag found.
        for (var index = 12; index <= bytes.Length - 8; index++)
        {
            if (bytes[index] != 'd' || bytes[index + 1] != 'a' || bytes[index + 2] != 't' || bytes[index + 3] != 'a') continue;
            // Skips the 4-byte chunk id and the 4-byte chunk size to reach the first sample byte.
            dataOffset = index + 8;
            break;
        }
        if (dataOffset < 0 || dataOffset >= bytes.Length) return null;
        // Everything from there to the end of the file is treated as audio, whatever the chunk
        // size field says.
        var data = new byte[bytes.Length - dataOffset];
        Array.Copy(bytes, dataOffset, data, 0, data.Length);
        return new AudioStreamWav
        {
            Data = data, Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = 44_100,
            Stereo = false, LoopMode = loop ? AudioStreamWav.LoopModeEnum.Forward :
                AudioStreamWav.LoopModeEnum.Disabled, LoopBegin = 0, LoopEnd = data.Length / sizeof(short)
        };
    }
    /// <summary>
    /// Tracks the path each service last travelled along, and on the first dwell frame after
    /// travelling decides whether that path can be used for the arrival blend.
    /// </summary>
    private SmoothedTrackPath? UpdateMotionMemory(Guid serviceId,
        TrainRunState currentState, TrainPose pose)
    {
        var memory = GetMotionMemory(serviceId);
        // Only a travelling pose with a path is remembered. A PositioningToRouteStart frame whose
        // segment gives no path leaves the last travel path untouched.
        if (currentState is TrainRunState.PositioningToRouteStart or TrainRunState.Running &&
            pose.Path is not null)
        {
            memory.LastTravelPath = pose.Path;
            // Any travelling frame clears the arrival path, so an old arrival cannot carry over
            // into the next dwell.
            memory.ArrivalPath = null;
        }
        else if (currentState == TrainRunState.LoadingUnloading &&
            memory.HasPreviousState &&
            memory.PreviousState is TrainRunState.PositioningToRouteStart or TrainRunState.Running)
        {
            if (memory.LastTravelPath is { } arrivingPath)
            {
                var arrivalPose = SampleLeadPose(arrivingPath, arrivingPath.Length);
                // Horizontal distance from the end of the travelled path to the platform pose. If
                // the gap is more than 1.25, the train snaps to the platform instead of sliding.
                var distance = new Vector3(
                    arrivalPose.Position.X - pose.Position.X, 0f,
                    arrivalPose.Position.Z - pose.Position.Z).Length();
                memory.ArrivalPath = distance <= MaximumArrivalBlendDistance ?
                    arrivingPath : null;
            }
            else memory.ArrivalPath = null;
        }
        else if (currentState != TrainRunState.LoadingUnloading) memory.ArrivalPath = null;
        memory.PreviousState = currentState;
        memory.HasPreviousState = true;
        return memory.ArrivalPath;
    }
    /// <summary>
    /// Creates memory on first use, so every service gets its own, even one whose visual is later
    /// rebuilt.
    /// </summary>
    private TrainMotionMemory GetMotionMemory(Guid serviceId)
    {
        if (_motionByServiceId.TryGetValue(serviceId, out var memory)) return memory;
        memory = new TrainMotionMemory();
        _motionByServiceId[serviceId] = memory;
        return memory;
    }
    /// <summary>
    /// Distance behind the lead for vehicle n when all vehicles share one scale. Vehicle 1 at full
    /// scale: ((0.82 + 0.64) × 0.5 + 0.1) × 0.554 ≈ 0.460, and each further car adds 0.74 × 0.554 ≈
    /// 0.410.
    /// </summary>
    private static float GetVehicleOffset(int vehicleIndex,
        float visualScale = VehicleVisualScale)
    {
        if (vehicleIndex <= 0) return 0f;
        return ((LocomotiveLength + CarriageLength) * 0.5f + VehicleGap + (vehicleIndex - 1) * (CarriageLength + VehicleGap)) * visualScale;
    }
    /// <summary>
    /// Sums the gaps between neighbouring vehicles using each one's own scale. With equal scales
    /// this matches the other overload, because 0.32 is half a carriage length.
    /// </summary>
    private static float GetVehicleOffset(int vehicleIndex,
        IReadOnlyList<float> vehicleScales)
    {
        if (vehicleIndex <= 0) return 0f;
        var spacingPadding = 0.32f;
        var spacing = 0f;
        for (var index = 1; index <= vehicleIndex; index++)
        {
            var rearLength = index == 1 ?
                LocomotiveLength : CarriageLength;
            // Half the rear vehicle's length at its scale, plus half the front vehicle's length at
            // its scale, plus a gap at their average scale.
            var rearScale = vehicleScales[index - 1];
            var frontScale = vehicleScales[index];
            spacing += rearLength * 0.5f * rearScale +
                spacingPadding * frontScale +
                VehicleGap * (rearScale + frontScale) * 0.5f;
        }
        return spacing;
    }
    private float GetVisualScale(CompanyTrain train, TrainRoute route, TrainPose pose)
    {
        // A train dwelling at a known platform is always drawn at station scale. Only
        // Running shrinks near stations. PositioningToRouteStart and other states use the full
        // scale.
        if (train.RunState == TrainRunState.LoadingUnloading && train.CurrentStationId.HasValue &&
            train.CurrentPlatformIndex.HasValue)
            return StationVehicleVisualScale;
        // With no legs there is no proximity to measure, so a Running train stays at full scale.
        return train.RunState != TrainRunState.Running || route.Legs.Count == 0 ? VehicleVisualScale :
            GetRouteProximityVisualScale(route, train.CurrentLegIndex, pose);
    }
    /// <summary>
    /// Shrinks a vehicle as it nears a station at either end of the current leg. The nearer station
    /// wins because the minimum proximity is taken.
    /// </summary>
    private float GetRouteProximityVisualScale(TrainRoute route, int currentLegIndex,
        TrainPose pose)
    {
        if (route.Legs.Count == 0) return VehicleVisualScale;
        // An out-of-range leg index is clamped, not rejected.
        var legIndex = Math.Clamp(currentLegIndex, 0, route.Legs.Count - 1);
        var leg = route.Legs[legIndex];
        var proximity = 1f;
        var departureStop = route.Stops[leg.FromStopIndex].Location;
        // Stops without a station do not shrink the train.
        if (_state?.GetStationAt(departureStop) is not null)
            proximity = Math.Min(proximity, Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(0.55f, 1.55f,
                    HorizontalDistance(pose.Position, HexGeometry.Centre(departureStop)))));
        var arrivalStop = route.Stops[leg.ToStopIndex].Location;
        if (_state?.GetStationAt(arrivalStop) is not null)
            proximity = Math.Min(proximity, Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(0.34f, 0.72f,
                    HorizontalDistance(pose.Position, HexGeometry.Centre(arrivalStop)))));
        return Mathf.Lerp(StationVehicleVisualScale, VehicleVisualScale, proximity);
    }

    /// <summary>
    /// Distance on the ground plane only, so terrain height does not affect scaling.
    /// </summary>
    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        a.Y = 0f;
        b.Y = 0f;
        return a.DistanceTo(b);
    }
    /// <summary>
    /// Finds where a dwelling train stands at its station platform, facing its preferred direction
    /// and centred along its own length.
    /// </summary>
    private bool TryGetStationPlatformPose(CompanyTrain train, int vehicleCount,
        float visualScale, Vector3? preferredDirection, out TrainPose pose)
    {
        pose = default;
        if (_state is null || _heightSampler is null ||
            train.RunState != TrainRunState.LoadingUnloading ||
            train.CurrentStationId is not { } stationId ||
            train.CurrentPlatformIndex is not { } platformIndex)
            return false;
        var station = _state.Stations.FirstOrDefault(candidate => candidate.Id == stationId);
        if (station is null) return false;
        // A curved platform layout from CompanyStructureRenderer takes priority over the straight
        // corridor layout below.
        if (_world is not null &&
            CompanyStructureRenderer.TryGetCurvedPlatformPose(_world, station, platformIndex,
                out var curvedPosition, out var curvedDirection))
        {
            if (preferredDirection is { } curvedPreferred)
            {
                curvedPreferred.Y = 0f;
                // Only the facing flips. The platform position itself stays the same.
                if (curvedPreferred.LengthSquared() > 0.001f && curvedPreferred.Dot(curvedDirection) < 0f)
                    curvedDirection = -curvedDirection;
            }
            var curvedSpan = GetVehicleOffset(Math.Max(0, vehicleCount - 1), visualScale);
            // Moving the lead forward by half the train span centres the whole train on the
            // platform point.
            curvedPosition += curvedDirection * (curvedSpan * 0.5f);
            curvedPosition.Y = _heightSampler.GetTrackHeight(curvedPosition);
            pose = new TrainPose(null, 0f, curvedPosition, curvedDirection, false);
            return true;
        }
        var center = HexGeometry.Centre(station.Location);
        var neighbours = HexCoordinate.GetNeighbours(station.Location).ToList();
        // A missing corridor direction uses neighbour 0, and an out-of-range one is clamped.
        var corridorIndex = Math.Clamp(station.CorridorDirection ?? 0, 0, neighbours.Count - 1);
        var direction = HexGeometry.Centre(neighbours[corridorIndex]) - center;
        direction.Y = 0f;
        if (direction.LengthSquared() < 0.001f) direction = Vector3.Forward;
        direction = direction.Normalized();
        if (preferredDirection is { } preferred)
        {
            preferred.Y = 0f;
            if (preferred.LengthSquared() > 0.001f && preferred.Dot(direction) < 0f)
                direction = -direction;
        }

        var platformCross = Vector3.Up.Cross(direction).Normalized();
        // Platforms are spread evenly around the station centre. With 3 platforms, index 0 is
        // offset -0.09, index 1 is 0 and index 2 is +0.09 across the track.
        var offset = (platformIndex - (station.PlatformCount - 1) / 2f) *
            StationPlatformSpacing;
        var vehicleOffset = GetVehicleOffset(Math.Max(0, vehicleCount - 1), visualScale);
        var position = center + platformCross * offset + direction * (vehicleOffset * 0.5f);
        position.Y = _heightSampler.GetTrackHeight(position);
        pose = new TrainPose(null, 0f, position, direction, false);
        return true;
    }
    /// <summary>
    /// Finds where a vehicle stands a given distance behind the lead. horizontalOnly skips terrain
    /// heights and the underground test, for cheap probes in the first scaling pass.
    /// </summary>
    private TrainPose SamplePoseBehind(TrainPose leadPose, float offset,
        bool horizontalOnly = false)
    {
        using var timing = RenderTiming.Measure("CarriagePose");
        // Poses with no path, such as platform or fallback poses, just step back in a straight
        // line.
        if (leadPose.Path == null)
            return leadPose with
            {
                Position = leadPose.Position - leadPose.Direction.Normalized() * offset
            };
        var unclampedDistance = leadPose.Distance - offset;
        var distance = Mathf.Max(0, unclampedDistance);
        if (!TrackPathSampler.TrySample(leadPose.Path, distance, out var pos, out var dir))
            return leadPose;
        dir = GetTrackDirection(leadPose.Path, distance, dir, horizontalOnly);
        pos = ApplyDoubleTrackLaneOffset(leadPose.Path, distance, pos, dir);
        if (!horizontalOnly) pos.Y = _heightSampler!.GetTrackHeight(pos);
        // Vehicles behind the start of the path are extended straight back from it. A lead at 0.3
        // with offset 0.46 samples at 0, then moves back by 0.16.
        if (unclampedDistance < 0)
        {
            var behindDirection = new Vector3(dir.X, 0f, dir.Z);
            if (behindDirection.LengthSquared() < 0.001f)
                behindDirection = new Vector3(leadPose.Direction.X, 0f, leadPose.Direction.Z);
            if (behindDirection.LengthSquared() < 0.001f) behindDirection = Vector3.Forward;
            behindDirection = behindDirection.Normalized();
            pos += behindDirection * unclampedDistance;
            dir = behindDirection;
        }
        // The underground flag is left false for horizontal probes, and UpdateVisual computes it
        // again for drawn vehicles.
        return new TrainPose(leadPose.Path, distance, pos, dir.Normalized(),
            !horizontalOnly && IsUnderground(leadPose.Path, pos));
    }
    /// <summary>
    /// Finds where the lead vehicle is from the run state. Running follows the current leg,
    /// positioning follows its current segment, and anything else, or a missing path, stands at the
    /// current stop facing the next.
    /// </summary>
    private TrainPose GetTrainPose(CompanyTrain train, TrainRoute route)
    {
        using var timing = RenderTiming.Measure("LeadPose");
        if (train.RunState == TrainRunState.Running && route.Legs.Count > 0)
        {
            // Out-of-range leg indexes are clamped to the first or last leg.
            var i = Math.Clamp(train.CurrentLegIndex, 0, route.Legs.Count - 1);
            var leg = route.Legs[i];
            var from = route.Stops[leg.FromStopIndex].Location;
            var to = route.Stops[leg.ToStopIndex].Location;
            var path = GetPath(route.CompanyId, from, to);
            // Leg time is always taken from the path in route order, before any reversal, so both
            // directions share one duration.
            var legSeconds = TrainStateMachine.GetLegTravelSecondsForPath(_state!, train, path?.Edges);
            var legProgress = Mathf.Clamp((float)(train.StateElapsedSeconds / legSeconds), 0, 1);
            if (train.IsReturningForTraffic)
            {
                (from, to) = (to, from);
                legProgress = 1f - legProgress;
            }
            path = GetPath(route.CompanyId, from, to);
            if (path != null && path.Length > 0)
            {
                // Time progress is mapped to distance progress by TrainStateMachine, so the pose
                // can move unevenly along the path.
                var progress = TrainStateMachine.GetPathDistanceProgress(_state!,
                    path.Edges, legProgress);
                return SampleLeadPose(path, path.Length * (float)progress);
            }
        }
        if (train.RunState == TrainRunState.PositioningToRouteStart &&
            TrainStateMachine.GetCurrentPositioningSegment(_state!, train, route) is { } positioning)
        {
            var from = positioning.From;
            var to = positioning.To;
            var progress = Mathf.Clamp((float)(positioning.ElapsedSeconds /
                Math.Max(0.001, positioning.DurationSeconds)), 0, 1);
            if (train.IsReturningForTraffic)
            {
                (from, to) = (to, from);
                progress = 1f - progress;
            }
            var path = GetPath(route.CompanyId, from, to);
            if (path != null && path.Length > 0)
            {
                var pathProgress = TrainStateMachine.GetPathDistanceProgress(_state!,
                    path.Edges, progress);
                return SampleLeadPose(path, path.Length * (float)pathProgress);
            }
        }
        var fromIndex = Math.Clamp(train.CurrentStopIndex, 0, route.Stops.Count - 1);
        var fromCoordinate = route.Stops[fromIndex].Location;
        // The next stop wraps to the first after the last one. A single-stop route faces itself
        // and falls back to Vector3.Forward.
        var toIndex = route.Stops.Count > 1 ? (fromIndex + 1) % route.Stops.Count : fromIndex;
        var pos = HexGeometry.Centre(fromCoordinate);
        var next = HexGeometry.Centre(route.Stops[toIndex].Location);
        pos.Y = _heightSampler!.GetTrackHeight(pos);
        next.Y = _heightSampler.GetTrackHeight(next);
        var dir = next - pos;
        // Same gradient exaggeration as on paths, so the fallback pose pitches like a moving one.
        dir.Y *= GradientPitchScale;
        if (dir.LengthSquared() < 0.001f) dir = Vector3.Forward;
        return new TrainPose(null, 0, pos, dir.Normalized(), false);
    }
    /// <summary>
    /// Builds a full lead pose at a distance along a path: smoothed direction, lane offset, terrain
    /// height and underground flag.
    /// </summary>
    private TrainPose SampleLeadPose(SmoothedTrackPath path, float distance)
    {
        TrackPathSampler.TrySample(path, distance, out var pos, out var dir);
        dir = GetTrackDirection(path, distance, dir);
        pos = ApplyDoubleTrackLaneOffset(path, distance, pos, dir);
        pos.Y = _heightSampler!.GetTrackHeight(pos);
        return new TrainPose(path, distance, pos, dir.Normalized(), IsUnderground(path, pos));
    }
    /// <summary>
    /// Moves a position sideways onto its lane on double-track edges, easing in and out over the
    /// outer thirds of an edge that joins single track.
    /// </summary>
    private static Vector3 ApplyDoubleTrackLaneOffset(SmoothedTrackPath path, float distance,
        Vector3 position, Vector3 direction)
    {
        if (path.Edges.Count == 0 || path.Length <= 0f) return position;
        // Edge index comes from the share of total length, as if all edges were equally long.
        // 0.9999 keeps the very end on the last edge.
        var edgeProgress = Mathf.Clamp(distance / path.Length, 0f, 0.9999f) * path.Edges.Count;
        var edgeIndex = Math.Clamp(Mathf.FloorToInt(edgeProgress), 0, path.Edges.Count - 1);
        if (!path.Edges[edgeIndex].HasDoubleTrack) return position;
        var withinEdge = edgeProgress - edgeIndex;
        var blend = 1f;
        if ((edgeIndex == 0 || !path.Edges[edgeIndex - 1].HasDoubleTrack) &&
            withinEdge < 0.3333333f) blend = Mathf.Min(blend, withinEdge * 3f);
        if ((edgeIndex == path.Edges.Count - 1 ||
            !path.Edges[edgeIndex + 1].HasDoubleTrack) &&
            withinEdge > 0.6666667f) blend = Mathf.Min(blend, (1f - withinEdge) * 3f);
        var planar = new Vector3(direction.X, 0, direction.Z).Normalized();
        // Right-hand perpendicular of the planar direction: facing +X gives right = (0, 0, 1).
        var right = new Vector3(-planar.Z, 0, planar.X);
        return position + right * DoubleTrackLaneOffset * blend;
    }
    /// <summary>
    /// Direction from two samples 0.22 either side of the distance, with height included unless
    /// horizontalOnly. Near the ends the samples are clamped to the path, so the span shortens.
    /// </summary>
    private Vector3 GetTrackDirection(SmoothedTrackPath path, float distance,
        Vector3 horizontalFallback, bool horizontalOnly = false)
    {
        TrackPathSampler.TrySample(path, Mathf.Max(0, distance - GradientSampleDistance), out var before, out _);
        TrackPathSampler.TrySample(path, Mathf.Min(path.Length, distance + GradientSampleDistance), out var after, out _);
        if (!horizontalOnly)
        {
            before.Y = _heightSampler!.GetTrackHeight(before);
            after.Y = _heightSampler.GetTrackHeight(after);
        }
        var direction = after - before;
        direction.Y *= GradientPitchScale;
        // If both samples coincide, as on a zero-length path, the sampler's own direction is used
        // instead.
        if (direction.LengthSquared() < 0.0001f) return horizontalFallback.Normalized();
        return direction.Normalized();
    }
    /// <summary>
    /// Finds and smooths the company's track route between two hexes once, then serves it from the
    /// cache until the network signature changes.
    /// </summary>
    private SmoothedTrackPath? GetPath(Guid companyId, HexCoordinate from, HexCoordinate to)
    {
        var key = new PathKey(companyId, from, to);
        if (_pathCache.TryGetValue(key, out var cached)) return cached;
        var edges = TrackRouteFinder.FindPath(_state!, companyId, from, to);
        if (edges == null || edges.Count == 0) { _pathCache[key] = null; return null; }
        var coords = new List<HexCoordinate> { from };
        var current = from;
        // Edges are not stored in travel order, so each step takes whichever end of the edge is
        // not the current hex.
        foreach (var edge in edges) { current = edge.A.Equals(current) ? edge.B : edge.A; coords.Add(current); }
        var smoothed = TrackPathSmoother.Smooth(new TrackPath
        {
            Coordinates = coords.AsReadOnly(),
            Points = coords.Select(HexGeometry.Centre).ToList().AsReadOnly(), Edges = edges.AsReadOnly(), IsClosed = false
        }, 0.34f, 6);
        _pathCache[key] = smoothed;
        return smoothed;
    }
    /// <summary>
    /// Decides whether a point is inside a tunnel using the path edge nearest to it.
    /// </summary>
    private bool IsUnderground(SmoothedTrackPath path, Vector3 position)
    {
        if (_world is null || path.Edges.Count == 0) return false;
        var edge = FindClosestSourceEdge(path, position);
        if (edge is null || edge.TrackStructure != TrackStructureType.Tunnel) return false;
        // If either hex is missing from the world, the whole tunnel edge counts as underground.
        if (!_world.Hexes.TryGetValue(edge.A, out var hexA) ||
            !_world.Hexes.TryGetValue(edge.B, out var hexB)) return true;
        var aInMountain = hexA.Terrain == TerrainType.Mountains;
        var bInMountain = hexB.Terrain == TerrainType.Mountains;
        // When both ends are mountains, or neither is, the whole tunnel edge is underground.
        // Otherwise only the mountain side past the portal is.
        if (aInMountain == bInMountain) return true;
        var portal = aInMountain ? edge.B : edge.A;
        var inside = aInMountain ? edge.A : edge.B;
        var inwardDirection = HexGeometry.Centre(inside) - HexGeometry.Centre(portal);
        inwardDirection.Y = 0;
        if (inwardDirection.LengthSquared() < 0.0001f) return true;
        inwardDirection = inwardDirection.Normalized();
        // The portal boundary is the edge midpoint pushed 0.1 toward the mountain, so trains fade
        // just inside the mountain hex.
        var portalBoundary = (HexGeometry.Centre(portal) + HexGeometry.Centre(inside)) * 0.5f + inwardDirection * 0.1f;
        var horizontalPosition = position - portalBoundary;
        horizontalPosition.Y = 0;
        return horizontalPosition.Dot(inwardDirection) >= 0f;
    }
    /// <summary>
    /// Nearest edge by ground-plane distance to each edge's centre-line segment. On a tie, the
    /// earlier edge in the path wins.
    /// </summary>
    private static MapEdge? FindClosestSourceEdge(SmoothedTrackPath path, Vector3 position)
    {
        MapEdge? closest = null;
        var bestSquared = float.MaxValue;
        foreach (var edge in path.Edges)
        {
            var from = HexGeometry.Centre(edge.A);
            var to = HexGeometry.Centre(edge.B);
            from.Y = 0;
            to.Y = 0;
            var grounded = new Vector3(position.X, 0, position.Z);
            var segment = to - from;
            var lengthSquared = segment.LengthSquared();
            // The projection ratio is clamped to the segment, and a zero-length edge is measured
            // from its first end.
            var ratio = lengthSquared <= 0.0001f ? 0f : Mathf.Clamp((grounded - from).Dot(segment) / lengthSquared, 0f, 1f);
            var point = from + segment * ratio;
            var squaredDistance = grounded.DistanceSquaredTo(point);
            if (squaredDistance >= bestSquared) continue;
            bestSquared = squaredDistance;
            closest = edge;
        }
        return closest;
    }
    /// <summary>
    /// Builds a locomotive from its era: a steam or modern body on a shared underframe, three
    /// axles, couplers, optional livery and exhaust emitters. All mesh parts go into the geometry
    /// list for batching.
    /// </summary>
    private Node3D BuildLocomotive(TrainType? type, Color companyColour, bool special, bool blueprintBuilt, List<GeometryInstance3D> geometry)
    {
        var root = new Node3D { Name = "Locomotive" };
        var era = type?.Era ?? TrainEra.Early;
        // Diesel and electric eras get the box body without driving gear or billowing smoke.
        // Every other era is built as steam.
        if (era is TrainEra.Diesel or TrainEra.Electric) BuildModernLocomotive(root, era, companyColour, geometry);
        else BuildSteamLocomotive(root, era, companyColour, geometry);
        AddBox(root, new Vector3(0.44f, 0.075f, 0.74f), new Vector3(0, -0.135f, 0),
            GetMaterial(new Color("#24282A"), LocomotiveLength, 0.1f), geometry);
        AddBox(root, new Vector3(0.42f, 0.026f, 0.77f), new Vector3(0, -0.09f, 0),
            GetMaterial(companyColour.Darkened(0.12f), 0.72f, 0.08f), geometry);
        // Three axles at 0.32 of the length either side of centre: z = -0.2624, 0 and +0.2624.
        AddWheels(root, LocomotiveLength, 3, 0.118f, geometry);
        if (era is not TrainEra.Diesel and not TrainEra.Electric)
            AddDrivingGear(root, companyColour, geometry);
        AddCouplers(root, LocomotiveLength, geometry);
        if (special) AddSpecialEditionLivery(root, blueprintBuilt ? new Color("#D8F3FF") : new Color("#60E0E5"), geometry);
        // Diesel gets one emitter and steam gets a second, billowing one. Electric gets none,
        // because BuildExhaust returns null for it.
        var exhaust = BuildExhaust(era);
        if (exhaust is not null) root.AddChild(exhaust);
        if (era is not TrainEra.Diesel and not TrainEra.Electric)
        {
            var billowingExhaust = BuildExhaust(era, true);
            if (billowingExhaust is not null) root.AddChild(billowingExhaust);
        }
        return root;
    }
    /// <summary>
    /// Steam body whose boiler grows with era. An Early engine has length 0.45 and cab at 0.075, so
    /// the boiler front is at 0.075 + 0.225 = 0.3.
    /// </summary>
    private void BuildSteamLocomotive(Node3D root, TrainEra era, Color companyColour, List<GeometryInstance3D> geometry)
    {
        var bodyLength = era switch
        {
            TrainEra.Early => 0.45f,
            TrainEra.Standard => 0.51f,
            _ => 0.56f
        };
        var bodyRadius = era == TrainEra.Early ? 0.158f : 0.168f;
        var cabZ = era == TrainEra.Early ? 0.075f : 0.105f;
        var boilerZ = cabZ + bodyLength * 0.5f;
        var boiler = GetMaterial(companyColour.Darkened(0.04f), 0.76f, 0.07f);
        var dark = GetMaterial(new Color("#252A2C"), 0.8f, 0.14f);
        var cladding = GetMaterial(new Color("#343234"), 0.88f, 0.05f);
        var brass = GetMaterial(new Color("#B9904D"), 0.58f, 0.3f);
        AddCylinder(root, bodyRadius, bodyLength, new Vector3(0, 0.015f, cabZ), boiler, geometry, true);
        AddCylinder(root, bodyRadius + 0.005f, 0.135f, new Vector3(0, 0.015f, boilerZ - 0.0648f), dark, geometry, true);
        AddCylinder(root, bodyRadius * LocomotiveLength, 0.026f, new Vector3(0, 0.015f, boilerZ + 0.012f), dark, geometry, true);
        AddBox(root, new Vector3(0.37f, 0.34f, 0.25f), new Vector3(0, 0.02f, -0.255f), boiler, geometry);
        AddBox(root, new Vector3(0.44f, 0.055f, 0.31f), new Vector3(0, 0.225f, -0.255f), cladding, geometry);
        AddFramedWindowPair(root, -0.255f, brass, geometry);
        var chimneyZ = boilerZ - 0.085f;
        AddCylinder(root, 0.068f, 0.035f, new Vector3(0, 0.193f, chimneyZ), dark, geometry);
        AddFrustum(root, 0.054f, 0.043f, 0.155f, new Vector3(0, 0.285f, chimneyZ), dark, geometry);
        AddCylinder(root, 0.074f, 0.04f, new Vector3(0, 0.383f, chimneyZ), dark, geometry);
        // The dome sits 16% of the boiler length behind the cab reference point.
        var domeZ = cabZ - bodyLength * 0.16f;
        AddCylinder(root, 0.052f, 0.055f, new Vector3(0, 0.198f, domeZ), brass, geometry);
        AddSphere(root, 0.061f, new Vector3(0, 0.248f, domeZ), brass, geometry);
        var beamMaterial = GetMaterial(new Color("#78402F"), LocomotiveLength, 0.06f);
        AddBox(root, new Vector3(0.43f, 0.065f, 0.05f), new Vector3(0, -0.08f, boilerZ + RailRideHeight), beamMaterial, geometry);
        AddCylinder(root, 0.044f, 0.025f, new Vector3(0, 0.105f, boilerZ + 0.034f), brass, geometry, true);
        AddCylinder(root, 0.028f, 0.008f, new Vector3(0, 0.105f, boilerZ + RailRideHeight),
            GetMaterial(new Color("#F2CE72"), 0.42f, 0.18f, true), geometry, true);
    }
    /// <summary>
    /// Box-bodied locomotive for the diesel and electric eras, with a pantograph added only for
    /// electric.
    /// </summary>
    private void BuildModernLocomotive(Node3D root, TrainEra era, Color companyColour,
        List<GeometryInstance3D> geometry)
    {
        var body = GetMaterial(companyColour.Darkened(0.05f), 0.72f, 0.1f);
        var band = GetMaterial(companyColour.Lightened(0.12f), 0.68f, 0.08f);
        var dark = GetMaterial(new Color("#303638"), LocomotiveLength, 0.12f);
        var brass = GetMaterial(new Color("#C0A15A"), 0.56f, DoubleTrackLaneOffset);
        AddBox(root, new Vector3(0.40f, 0.29f, 0.66f), new Vector3(0f, -0.005f, -0.035f), body, geometry);
        AddBox(root, new Vector3(0.35f, 0.20f, 0.23f), new Vector3(0f, 0.015f, 0.325f), band, geometry);
        AddBox(root, new Vector3(0.43f, RailRideHeight, 0.70f), new Vector3(0f, 0.17f, -0.025f), dark, geometry);
        AddBox(root, new Vector3(0.34f, 0.17f, 0.23f), new Vector3(0f, 0.205f, -0.22f), band, geometry);
        AddFramedWindowPair(root, -0.25f, brass, geometry);
        AddBox(root, new Vector3(0.412f, 0.028f, 0.58f), new Vector3(0f, -0.055f, -0.02f), brass, geometry);
        if (era == TrainEra.Electric) AddPantograph(root, geometry);
    }
    /// <summary>
    /// Builds one exhaust emitter that starts switched off. UpdateVisual switches it on while the
    /// train is moving above ground.
    /// </summary>
    private static GpuParticles3D? BuildExhaust(TrainEra era, bool billowing = false)
    {
        if (era == TrainEra.Electric)
            return null;
        // Electric locomotives have no exhaust. Diesel ones get dark, textured, billboarded
        // quads, and steam gets lit sphere puffs.
        var diesel = era == TrainEra.Diesel;
        var rgb = diesel ? new Color(0.1f, 0.115f, 0.12f, 0.5f) :
            billowing ? new Color(0.88f, 0.87f, 0.83f, 0.72f) :
            new Color(0.96f, 0.94f, 0.89f, 0.88f);
        // The colour ramp fades in at the start of each puff's life and fades fully out at the
        // end.
        var gradient = new Gradient
        {
            Offsets = new[] { 0f, 0.08f, 0.64f, 1f },
            Colors = new[]
            {
                new Color(rgb, rgb.A * DoubleTrackLaneOffset), rgb,
                new Color(rgb, rgb.A * 0.82f), new Color(rgb, 0f)
            }
        };
        // Puffs grow over their lifetime, and billowing steam ends largest at 1.42 times its start
        // size.
        var scaleCurve = new Curve { MinValue = 0, MaxValue = diesel ? 1.25f : 1.5f };
        scaleCurve.AddPoint(new Vector2(0, diesel ? 0.72f : billowing ? 0.62f : 0.52f));
        scaleCurve.AddPoint(new Vector2(0.28f, diesel ? 0.92f : billowing ? 0.9f : 0.84f));
        scaleCurve.AddPoint(new Vector2(0.68f, diesel ? 1.04f : billowing ? 1.18f : 1.12f));
        scaleCurve.AddPoint(new Vector2(1, diesel ? 1.1f : billowing ? 1.42f : 1.34f));
        var process = new ParticleProcessMaterial
        {
            Direction = Vector3.Up, Spread = diesel ? 8 : billowing ? 13f : 9,
            InitialVelocityMin = diesel ? 0.11f : billowing ? 0.18f : 0.2f,
            InitialVelocityMax = diesel ? 0.18f : billowing ? 0.28f : 0.32f,
            Gravity = diesel ? new Vector3(0, 0.018f, 0) : new Vector3(0.018f, 0.025f, 0.008f),
            ScaleMin = diesel ? 0.55f : billowing ? 0.82f : 0.78f, ScaleMax = diesel ? 0.82f : billowing ? 1.16f : 1.08f,
            ScaleCurve = new CurveTexture { Curve = scaleCurve },
            ColorRamp = new GradientTexture1D { Gradient = gradient }
        };
        var material = new StandardMaterial3D
        {
            AlbedoColor = Colors.White, AlbedoTexture = diesel ? GetSmokeTexture() : null,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha, DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.OpaqueOnly,
            ShadingMode = diesel ? BaseMaterial3D.ShadingModeEnum.Unshaded : BaseMaterial3D.ShadingModeEnum.PerPixel,
            BillboardMode = diesel ? BaseMaterial3D.BillboardModeEnum.Enabled : BaseMaterial3D.BillboardModeEnum.Disabled,
            VertexColorUseAsAlbedo = true, Roughness = 1, NoDepthTest = false
        };
        Mesh mesh;
        if (diesel) mesh = new QuadMesh { Size = Vector2.One * 0.12f, Material = material };
        else
        {
            var particleRadius = billowing ? 0.105f : 0.075f;
            mesh = new SphereMesh { Radius = particleRadius,
                Height = particleRadius * 2f,
                RadialSegments = 8, Rings = 4, Material = material };
        }
        var exhaust = new GpuParticles3D
        {
            Name = billowing ? "BillowingExhaust" : "Exhaust",
            Position = diesel ? new Vector3(0, 0.35f, 0.02f) :
                new Vector3(0, BodyHeight, 0.27f),
            Amount = diesel ? 5 : billowing ? 4 : 8, Lifetime = diesel ? 1.25 : billowing ? 1.85 : 1.45,
            Randomness = billowing ? 0.42f : 0.5f, Explosiveness = 0,
            LocalCoords = false, ProcessMaterial = process, DrawPass1 = mesh,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Emitting = false
        };
        return exhaust;
    }
    /// <summary>
    /// A soft round white sprite, built once and cached for diesel smoke. Alpha is (1 -
    /// SmoothStep(0.16, 1, d))², so it is near 1 at the centre and 0 at the edges.
    /// </summary>
    private static Texture2D GetSmokeTexture()
    {
        if (_smokeTexture is not null) return _smokeTexture;
        var image = Image.CreateEmpty(32, 32, false, Image.Format.Rgba8);
        for (var y = 0; y < 32; y++) for (var x = 0; x < 32; x++)
        {
            var centred = new Vector2((x + 0.5f) / 32f * 2f - 1f, (y + 0.5f) / 32f * 2f - 1f);
            var distance = centred.Length();
            var alpha = 1f - Mathf.SmoothStep(0.16f, 1f, distance);
            alpha *= alpha;
            image.SetPixel(x, y, new Color(1, 1, 1, alpha));
        }
        _smokeTexture = ImageTexture.CreateFromImage(image);
        return _smokeTexture;
    }
    /// <summary>
    /// Builds one carriage whose look shows its load. Fill is quantity over capacity, clamped to 0
    /// to 1: 30 of 40 gives 0.75, and a capacity of 0 gives 0.
    /// </summary>
    private Node3D BuildCarriage(CarriageKind kind, int capacity, CarriageLoadType? loadType, int quantity, Color companyColour, List<GeometryInstance3D> geometry)
    {
        var root = new Node3D { Name = $"{loadType ?? CarriageLoadType.Goods}Carriage" };
        var fill = capacity <= 0 ? 0 : Mathf.Clamp(quantity / (float)capacity, 0f, 1f);
        if (kind == CarriageKind.Passenger) BuildPassengerCoach(root, companyColour, fill, geometry);
        else BuildFreightWagon(root, loadType, fill, companyColour, geometry);
        AddWheels(root, CarriageLength, 2, 0.096f, geometry);
        AddCouplers(root, CarriageLength, geometry);
        return root;
    }
    /// <summary>
    /// Passenger coach whose lit windows show how full it is.
    /// </summary>
    private void BuildPassengerCoach(Node3D root, Color companyColour, float fill, List<GeometryInstance3D> geometry)
    {
        var paint = GetMaterial(new Color("#8D4B35"), 0.82f, 0.05f);
        var roof = GetMaterial(new Color("#3A3838"), 0.88f, 0.04f);
        var colour = GetMaterial(new Color("#C39A54"), 0.62f, 0.22f);
        AddBox(root, new Vector3(0.38f, 0.30f, 0.62f), new Vector3(0, -0.005f, 0f), paint, geometry);
        AddBox(root, new Vector3(0.43f, 0.05f, 0.65f), new Vector3(0, 0.168f, 0), roof, geometry);
        AddBox(root, new Vector3(0.37f, 0.036f, 0.67f), new Vector3(0, 0.207f, 0), roof, geometry);
        AddBox(root, new Vector3(0.397f, 0.036f, 0.58f), new Vector3(0, -0.095f, 0), GetMaterial(companyColour.Lightened(0.04f), 0.74f, 0.07f), geometry);
        AddBox(root, new Vector3(0.401f, 0.014f, 0.58f), new Vector3(0, -0.054f, 0), colour, geometry);
        for (var side = -1; side <= 1; side += 2)
            for (var i = 0; i < 4; i++)
            {
                // Fill 0.3 lights CeilToInt(1.2) = 2 of the 4 windows on each side. Any non-zero
                // fill lights at least one.
                var lit = i < Mathf.CeilToInt(fill * 4);
                var z = -0.202f + i * 0.135f;
                AddBox(root, new Vector3(0.014f, DrivingWheelRadius, 0.098f), new Vector3(side * 0.197f, 0.064f, z), colour, geometry);
                AddBox(root, new Vector3(0.016f, 0.086f, 0.068f), new Vector3(side * 0.205f, 0.065f, z),
                    GetMaterial(lit ? new Color("#F0C66B") : new Color("#20292B"), 0.48f, lit ? 0.08f : 0.2f, lit), geometry);
            }
    }
    /// <summary>
    /// Chooses a wagon body by load type. Goods, coal, oil and steel each have their own look, and
    /// anything else is an empty open wagon in a darkened company colour.
    /// </summary>
    private void BuildFreightWagon(Node3D root, CarriageLoadType? loadType, float fill, Color companyColour, List<GeometryInstance3D> geometry)
    {
        var chassis = GetMaterial(new Color("#31363A"), 0.78f, 0.35f);
        AddBox(root, new Vector3(0.38f, 0.06f, 0.61f), new Vector3(0, -0.130f, 0), chassis, geometry);
        if (loadType == CarriageLoadType.Goods)
        {
            BuildBoxVan(root, new Color("#6F533A"), companyColour, geometry);
            AddDoorLoadIndicator(root, fill, new Color("#C98543"), geometry);
            return;
        }
        if (loadType == CarriageLoadType.Coal)
        {
            BuildOpenWagon(root, new Color("#604630"), fill, geometry);
            if (fill > 0) AddCoalLoad(root, fill, geometry);
            return;
        }
        if (loadType == CarriageLoadType.Oil)
        {
            AddCylinder(root, 0.16f, 0.50f, new Vector3(0f, 0.020f, 0f),
                GetMaterial(new Color("#51545B"), 0.38f, 0.62f), geometry, true);
            AddBox(root, new Vector3(0.39f, 0.035f, 0.060f), new Vector3(0f, 0.020f, 0f),
                GetMaterial(GetLoadColour(loadType).Lerp(new Color("#E5C267"), fill),
                    0.30f, 0.45f), geometry);
            return;
        }
        if (loadType == CarriageLoadType.Steel)
        {
            BuildFlatWagon(root, companyColour, geometry);
            AddSteelLoad(root, fill, geometry);
            return;
        }
        BuildOpenWagon(root, companyColour.Darkened(0.34f), 0f, geometry);
    }
    /// <summary>
    /// Floor and four walls as separate boxes, leaving a hollow middle for loads such as coal.
    /// </summary>
    private void BuildOpenWagon(Node3D root, Color colour, float fill, List<GeometryInstance3D> geometry)
    {
        var panel = GetMaterial(colour, 0.8f, 0.06f);
        AddBox(root, new Vector3(0.36f, 0.05f, 0.57f), new Vector3(0, -0.080f, 0), panel, geometry);
        AddBox(root, new Vector3(0.045f, 0.22f, 0.57f), new Vector3(-0.17f, 0.020f, 0), panel, geometry);
        AddBox(root, new Vector3(0.045f, 0.22f, 0.57f), new Vector3(0.17f, 0.020f, 0), panel, geometry);
        AddBox(root, new Vector3(0.36f, 0.22f, 0.040f), new Vector3(0, 0.020f, -0.27f), panel, geometry);
        AddBox(root, new Vector3(0.36f, 0.22f, 0.040f), new Vector3(0, 0.020f, 0.27f), panel, geometry);
    }
    private void BuildFlatWagon(Node3D root, Color colour, List<GeometryInstance3D> geometry)
    {
        AddBox(root, new Vector3(0.38f, 0.08f, 0.59f), new Vector3(0, -0.080f, 0), GetMaterial(colour.Darkened(0.25f), 0.78f, 0.12f), geometry);
    }
    private void BuildBoxVan(Node3D root, Color body, Color companyColour, List<GeometryInstance3D> geometry)
    {
        AddBox(root, new Vector3(0.37f, 0.33f, 0.58f), new Vector3(0, 0, 0), GetMaterial(body, 0.74f, 0.08f), geometry);
        AddBox(root, new Vector3(0.40f, 0.07f, 0.61f), new Vector3(0, 0.200f, 0), GetMaterial(new Color("#333638"), 0.72f, 0.08f), geometry);
        AddBox(root, new Vector3(0.382f, 0.035f, 0.52f), new Vector3(0, -0.010f, 0), GetMaterial(companyColour, 0.42f, 0.1f), geometry);
    }
    /// <summary>
    /// Heaps of coal spheres in two rows. Fill 0.5 gives 2 + 3 = 5 spheres. Integer division pairs
    /// them at z = -0.2, -0.2, -0.06, -0.06, 0.08, and they rise and grow with fill.
    /// </summary>
    private void AddCoalLoad(Node3D root, float fill, List<GeometryInstance3D> geometry)
    {
        var coal = GetMaterial(new Color("#17191A"), 0.96f, 0.02f);
        var count = 2 + Mathf.CeilToInt(fill * 5);
        for (var i = 0; i < count; i++)
        {
            var side = i % 2 == 0 ? -0.070f : 0.070f;
            var z = -0.200f + (i / 2) * 0.140f;
            AddSphere(root, 0.10f + fill * 0.025f, new Vector3(side, 0.020f + fill * 0.120f, z), coal, geometry);
        }
    }
    /// <summary>
    /// One steel plate per quarter of fill, rounded up, stacked 0.05 apart. Fill 0.3 gives 2
    /// plates, and an empty wagon gets none.
    /// </summary>
    private void AddSteelLoad(Node3D root, float fill, List<GeometryInstance3D> geometry)
    {
        var count = Mathf.CeilToInt(fill * 4);
        var mat = GetMaterial(new Color("#A7B0B5"), 0.30f, 0.82f);
        for (var i = 0; i < count; i++) AddBox(root, new Vector3(0.28f, 0.045f, 0.50f), new Vector3(0, -0.010f + i * 0.050f, 0), mat, geometry);
    }
    private void AddDoorLoadIndicator(Node3D root, float fill, Color colour, List<GeometryInstance3D> geometry)
    {
        for (var side = -1; side <= 1; side += 2)
            AddBox(root, new Vector3(0.012f, 0.18f, 0.14f), new Vector3(side * 0.192f, 0.010f, 0),
                GetMaterial(fill > 0 ? colour.Lerp(Colors.White, fill * 0.22f) : new Color("#1B2022"), 0.6f, 0.08f), geometry);
    }
    /// <summary>
    /// Wheel bottoms sit at -0.295 below the vehicle origin whatever the radius, spread evenly over
    /// 64% of the vehicle length and turned so each axle runs across the track.
    /// </summary>
    private void AddWheels(Node3D root, float length, int axleCount, float radius, List<GeometryInstance3D> geometry)
    {
        var wheelMaterial = GetMaterial(new Color("#171A1B"), 0.78f, 0.22f);
        var wheelY = -0.295f + radius;
        for (var axle = 0; axle < axleCount; axle++)
        {
            var z = axleCount == 1 ? 0 : Mathf.Lerp(-length * 0.32f, length * 0.32f, axle / (float)(axleCount - 1));
            for (var side = -1; side <= 1; side += 2)
                AddCylinder(root, radius, 0.05f, new Vector3(side * 0.21f, wheelY, z), wheelMaterial, geometry, false).RotationDegrees = new Vector3(0, 0, 90);
        }
    }
    /// <summary>
    /// Adds two gear side nodes whose names must start with DrivingGearSide, since
    /// GetOrCreateVisual finds them that way to animate them. The crank pins sit at the same z as
    /// the three locomotive axles.
    /// </summary>
    private void AddDrivingGear(Node3D root, Color companyColour, List<GeometryInstance3D> geometry)
    {
        var brass = GetMaterial(companyColour.Lightened(0.24f), 0.58f, 0.28f);
        for (var side = -1; side <= 1; side += 2)
        {
            var gearSide = new Node3D
            {
                Name = side < 0 ? "DrivingGearSideLeft" : "DrivingGearSideRight",
                Position = new Vector3(side * StationVehicleVisualScale,
                    DrivingWheelCentreY, 0f)
            };
            root.AddChild(gearSide);
            AddBox(gearSide, new Vector3(0.016f, 0.024f, 0.5412f),
                new Vector3(side * 0.006f, 0f, 0f), brass, geometry);
            for (var slot = 0; slot < 3; slot++)
            {
                var z = Mathf.Lerp(-0.2624f, 0.2624f, slot / 2f);
                AddCylinder(gearSide, 0.038f, 0.022f,
                    new Vector3(side * 0.012f, 0f, z), brass, geometry).RotationDegrees =
                    new Vector3(0, 0, 90);
            }
        }
    }
    /// <summary>
    /// One coupler at each end, 0.035 beyond half the vehicle length.
    /// </summary>
    private void AddCouplers(Node3D root, float vehicleLength, List<GeometryInstance3D> geometry)
    {
        var coupler = GetMaterial(new Color("#202426"), LocomotiveLength, 0.2f);
        for (var side = -1; side <= 1; side += 2)
            AddBox(root, new Vector3(0.055f, 0.042f, 0.105f), new Vector3(0, -0.135f, side * (vehicleLength / 2f + 0.035f)), coupler, geometry);
    }
    private void AddFramedWindowPair(Node3D root, float z, Material frameMaterial, List<GeometryInstance3D> geometry)
    {
        var glass = GetMaterial(new Color("#1B292E"), 0.38f, 0.16f);
        for (var side = -1; side <= 1; side += 2)
        {
            AddBox(root, new Vector3(0.014f, 0.145f, 0.125f), new Vector3(side * 0.192f, 0.075f, z), frameMaterial, geometry);
            AddBox(root, new Vector3(0.016f, 0.105f, 0.085f), new Vector3(side * 0.201f, 0.077f, z), glass, geometry);
        }
    }
    /// <summary>
    /// Two struts leaning toward each other form the pantograph on the roof.
    /// </summary>
    private void AddPantograph(Node3D root, List<GeometryInstance3D> geometry)
    {
        var material = GetMaterial(new Color("#B8A06A"), 0.36f, 0.7f);
        AddBox(root, new Vector3(0.025f, 0.025f, 0.30f), new Vector3(-0.070f, 0.35f, 0), material, geometry).RotationDegrees = new Vector3(0, 0, 27);
        AddBox(root, new Vector3(0.025f, 0.025f, 0.30f), new Vector3(0.070f, 0.35f, 0), material, geometry).RotationDegrees = new Vector3(0, 0, -27);
    }
    /// <summary>
    /// Angled dark panel, stripe and star on both sides of a special-edition locomotive.
    /// </summary>
    private void AddSpecialEditionLivery(Node3D root, Color stripeColour, List<GeometryInstance3D> geometry)
    {
        var darkPanel = GetMaterial(new Color("#101719"), 0.38f, 0.34f);
        var stripe = GetMaterial(stripeColour, 0.24f, 0.52f, true);
        foreach (var side in new[] { -1f, 1f })
        {
            AddBox(root, new Vector3(0.018f, 0.085f, BodyHeight), new Vector3(side * 0.218f, 0.035f, 0.02f)
                , darkPanel, geometry).RotationDegrees = new Vector3(-31, 0, 0);
            AddBox(root, new Vector3(0.020f, 0.047f, 0.35f), new Vector3(side * 0.229f, 0.035f, 0.02f)
                , stripe, geometry).RotationDegrees = new Vector3(-31, 0, 0);
            AddStar(root, side, geometry);
        }
    }
    private void AddStar(Node3D root, float side, List<GeometryInstance3D> geometry)
    {
        var star = GetMaterial(new Color("#F0CB73"), 0.26f, 0.55f, true);
        AddSphere(root, 0.050f, new Vector3(side * 0.232f, 0.075f, -0.25f), star, geometry);
    }
    /// <summary>
    /// All parts collected for one vehicle are merged by StaticMeshBatcher, and the list is also
    /// what the tunnel opacity changes walk through.
    /// </summary>
    internal static void BatchVehicleGeometry(List<GeometryInstance3D> geometry)
        => StaticMeshBatcher.BatchParts(geometry);
    /// <summary>
    /// Every part helper adds the mesh to its parent and to the vehicle's geometry list and returns
    /// it, so callers can set rotation afterwards.
    /// </summary>
    private MeshInstance3D AddBox(Node3D parent, Vector3 size, Vector3 position, Material material, List<GeometryInstance3D> geometry)
    {
        var mi = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = size }, Position = position,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        mi.SetSurfaceOverrideMaterial(0, material);
        parent.AddChild(mi);
        geometry.Add(mi);
        return mi;
    }
    private MeshInstance3D AddCylinder(Node3D parent, float radius, float height, Vector3 position, Material material, List<GeometryInstance3D> geometry, bool rotateToZ = false)
    {
        var mi = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = height, RadialSegments = 10 }, Position = position, CastShadow = GeometryInstance3D.ShadowCastingSetting.On };
        // CylinderMesh is built along Y, and a 90° turn about X lays it along the vehicle's
        // length.
        if (rotateToZ) mi.RotationDegrees = new Vector3(90, 0, 0);
        mi.SetSurfaceOverrideMaterial(0, material);
        parent.AddChild(mi);
        geometry.Add(mi);
        return mi;
    }
    private MeshInstance3D AddFrustum(Node3D parent, float bottomRadius, float topRadius, float height, Vector3 position, Material material, List<GeometryInstance3D> geometry)
    {
        var mi = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = topRadius, BottomRadius = bottomRadius, Height = height, RadialSegments = 8 }, Position = position, CastShadow = GeometryInstance3D.ShadowCastingSetting.On };
        mi.SetSurfaceOverrideMaterial(0, material);
        parent.AddChild(mi);
        geometry.Add(mi);
        return mi;
    }
    private MeshInstance3D AddSphere(Node3D parent, float radius, Vector3 position, Material material, List<GeometryInstance3D> geometry)
    {
        // The height is 1.35 times the radius, so spheres come out squashed rather than round.
        var mi = new MeshInstance3D { Mesh = new SphereMesh { Radius = radius, Height = radius * 1.35f, RadialSegments = 8, Rings = 4 }, Position = position, CastShadow = GeometryInstance3D.ShadowCastingSetting.On };
        mi.SetSurfaceOverrideMaterial(0, material);
        parent.AddChild(mi);
        geometry.Add(mi);
        return mi;
    }
    /// <summary>
    /// Returns a cached material for an equal key. Roughness and metallic are rounded to two
    /// decimals in the key, so 0.821 and 0.82 share one material.
    /// </summary>
    private StandardMaterial3D GetMaterial(Color colour, float roughness, float metallic, bool emission = false)
    {
        var key = $"{colour.ToHtml(true)}:{roughness:0.00}:{metallic:0.00}:{emission}";
        if (_materials.TryGetValue(key, out var material)) return material;
        material = new StandardMaterial3D { AlbedoColor = colour, Roughness = roughness, Metallic = metallic, EmissionEnabled = emission, Emission = emission ? colour * DoubleTrackLaneOffset : Colors.Black };
        _materials[key] = material;
        return material;
    }
    /// <summary>
    /// Finds the company's headquarters city location. It returns false if the company, its
    /// headquarters id or the city cannot be found.
    /// </summary>
    private bool TryGetHeadquartersLocation(Guid companyId, out HexCoordinate location)
    {
        location = default;
        var company = _state?.Companies.FirstOrDefault(candidate => candidate.Id == companyId);
        if (company?.HeadquartersCityId is not { } headquartersCityId) return false;
        var city = _world?.Cities.FirstOrDefault(city => city.Id == headquartersCityId);
        if (city is null) return false;
        location = city.Location;
        return true;
    }
    /// <summary>
    /// Load types ordered for the current leg, keyed by order key. A leg without orders, or orders
    /// without a load type, yields an empty dictionary.
    /// </summary>
    private static Dictionary<Guid, CarriageLoadType> GetConfiguredLoads(TrainService service, CompanyTrain train)
    {
        if (!service.OrdersByLegIndex.TryGetValue(train.CurrentLegIndex, out var orders)) return new();
        return orders.Where(pair => pair.Value.LoadType.HasValue).ToDictionary(
            pair => pair.Key, pair => pair.Value.LoadType!.Value);
    }
    /// <summary>
    /// Load colour per type. Unlisted and null types share the last colour.
    /// </summary>
    private static Color GetLoadColour(CarriageLoadType? type) => type switch
    {
        CarriageLoadType.Coal => new Color("#292D2F"), CarriageLoadType.Oil => new Color("#6D5B86"),
        CarriageLoadType.Steel => new Color("#ADB7BD"),
        _ => new Color("#9A633A")
    };
    /// <summary>
    /// Any blank value or any exception from parsing gives the same fixed fallback colour.
    /// </summary>
    private static Color ParseCompanyColour(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return new Color("#D8B24F");
        try { return new Color(value); }
        catch { return new Color("#D8B24F"); }
    }
    /// <summary>
    /// Hashes only edges that have track: id, owner, structure and capacity. Edge order in the
    /// world affects the hash.
    /// </summary>
    private static int CalculateNetworkSignature(GameState state)
    {
        var hash = new HashCode();
        foreach (var edge in state.World.Edges)
        {
            if (!edge.HasTrack) continue;
            hash.Add(edge.Id); hash.Add(edge.OwnerCompanyId); hash.Add(edge.TrackStructure); hash.Add(edge.TrackCapacity);
        }
        return hash.ToHashCode();
    }
    /// <summary>
    /// Anything that changes how a train is built goes into the hash. The leg index is included, so
    /// every new leg rebuilds the visual.
    /// </summary>
    private static int CalculateVisualSignature(TrainService service, CompanyTrain train)
    {
        var hash = new HashCode();
        // Type ids that differ only in letter case hash the same.
        hash.Add(train.TrainTypeId, StringComparer.OrdinalIgnoreCase);
        hash.Add(train.IsSpecialEdition);
        hash.Add(train.SourceBlueprintId);
        hash.Add(train.CurrentLegIndex);
        foreach (var carriage in train.Carriages)
        {
            hash.Add(carriage.Id); hash.Add(carriage.Kind); hash.Add(carriage.Capacity);
            if (train.LoadsByCarriageId.TryGetValue(carriage.Id, out var state))
            {
                hash.Add(state.LoadType);
                // Loads are hashed by fill band, not by exact quantity, so small load changes do
                // not rebuild the train.
                hash.Add(GetFillBand(state.Quantity, carriage.Capacity));
            }
        }
        if (service.OrdersByLegIndex.TryGetValue(train.CurrentLegIndex, out var orders))
            foreach (var order in orders.OrderBy(pair => pair.Key))
            {
                hash.Add(order.Key); hash.Add(order.Value.LoadType);
            }
        return hash.ToHashCode();
    }
    /// <summary>
    /// Quarters of capacity, rounded up: 3 of 10 gives CeilToInt(1.2) = 2, 1 of 100 gives 1, and
    /// full gives 4. Empty, or no capacity, is band 0.
    /// </summary>
    private static int GetFillBand(int quantity, int capacity)
    {
        if (quantity <= 0 || capacity <= 0) return 0;
        return Math.Clamp(Mathf.CeilToInt((float)quantity / capacity * 4), 1, 4);
    }
    /// <summary>
    /// Frees every train node tree. Motion memory is cleared separately by SetState.
    /// </summary>
    private void ClearVisuals()
    {
        foreach (var visual in _visuals.Values) visual.Root.QueueFree();
        _visuals.Clear(); _visibleServiceIds.Clear();
    }
    /// <summary>
    /// Value equality on company and both ends, so the same hexes in reverse order give a different
    /// key.
    /// </summary>
    private readonly record struct PathKey(Guid CompanyId, HexCoordinate From, HexCoordinate To);
    /// <summary>
    /// One service's node tree with per-vehicle geometry, exhaust emitters, gear sides and engine
    /// sound, plus the last run state and stop used to detect arrivals. VehicleScales is scratch
    /// space reused every frame, and VehicleOpacities remembers each vehicle's last tunnel opacity.
    /// </summary>
    private sealed class TrainVisual
    {
        public required Node3D Root { get; init; } public required List<Node3D> Vehicles { get; init; }
        public required List<List<GeometryInstance3D>> VehicleGeometry { get; init; }
        public required List<GpuParticles3D> Exhausts { get; init; }
        public required List<Node3D> DrivingGearSides { get; init; }
        public required AudioStreamPlayer3D MotiveAudio { get; init; }
        public TrainRunState PreviousAudioState { get; set; }
        public bool HasPreviousAudioState { get; set; }
        public int PreviousAudioStopIndex { get; set; }
        public bool HasPreviousAudioStopIndex { get; set; }
        public int Signature { get; init; }
        public List<float> VehicleScales { get; } = new();
        public List<float> VehicleOpacities { get; } = new();
    }
    /// <summary>
    /// Per-service state that outlives visual rebuilds: the last run state, the path last
    /// travelled, the path kept for the arrival blend, the platform pose kept for departure, and
    /// the wheel angle with the position it was last updated from.
    /// </summary>
    private sealed class TrainMotionMemory
    {
        public TrainRunState PreviousState { get; set; }
        public bool HasPreviousState { get; set; }
        public SmoothedTrackPath? LastTravelPath { get; set; }
        public SmoothedTrackPath? ArrivalPath { get; set; }
        public TrainPose? LastPlatformPose { get; set; }
        public Vector3? PreviousVisualPosition { get; set; }
        public float WheelRotationRadians { get; set; }
    }
    /// <summary>
    /// Where a vehicle stands: the path and distance along it when there is one, world position,
    /// normalised facing, and whether it is inside a tunnel.
    /// </summary>
    private readonly record struct TrainPose(SmoothedTrackPath? Path, float Distance,
        Vector3 Position, Vector3 Direction, bool IsUnderground);
}
