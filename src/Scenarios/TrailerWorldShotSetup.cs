using System;
using System.Collections.Generic;
using ValteBex.World;

namespace ValteBex.Scenarios;

/// <summary>
/// Camera and world-context configuration for one trailer world shot.
/// </summary>
public sealed record TrailerWorldShotSetup(
    TrailerWorldShotKind Kind,
    HexCoordinate Focus,
    Guid? FocusEdgeId,
    Guid? PrimaryTrainId,
    Guid? SecondaryTrainId,
    float CameraSize,
    float CameraPitch,
    float CameraYaw,
    float OrbitDegreesPerSecond,
    bool FollowPrimaryTrain,
    float TrainLeadDistance,
    double SimulationSpeed,
    Guid? CompanyId = null,
    Guid? RouteId = null,
    string TrainTypeId = null,
    HexCoordinate? ActionStart = null,
    HexCoordinate? ActionEnd = null,
    IReadOnlyList<Guid> PreviewEdgeIds = null,
    Guid? PlayerId = null,
    Guid? SecondaryCompanyId = null,
    Guid? ActionId = null);
