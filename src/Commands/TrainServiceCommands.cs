/*
 * Declares immutable command records for train routes, services and cargo; each carries a
 * CompanyId plus the route, train or service identifier it targets.
 */
using System;
using ValteBex.Trains;

namespace ValteBex.Commands;

public sealed record DeleteTrainRouteCommand(Guid CompanyId, Guid RouteId) : ICommand;
/// <summary>
/// Callers that omit StartImmediately send false.
/// </summary>
public sealed record AssignTrainServiceCommand(Guid CompanyId, Guid TrainId, Guid RouteId, bool StartImmediately = false) : ICommand;
public sealed record SetTrainServiceRunningCommand(Guid CompanyId, Guid ServiceId, bool IsRunning) : ICommand;
public sealed record ReturnTrainToPreviousStopCommand(Guid CompanyId, Guid ServiceId) : ICommand;
/// <summary>
/// Identifies the train by TrainId rather than a ServiceId, as ClearTrainCargoCommand also does.
/// </summary>
public sealed record ContinueTrainAfterCargoWarningCommand(Guid CompanyId, Guid TrainId) : ICommand;
public sealed record RemoveTrainServiceCommand(Guid CompanyId, Guid ServiceId) : ICommand;
public sealed record UpdateTrainServiceCommand(Guid CompanyId, TrainService Service) : ICommand;
public sealed record ClearTrainCargoCommand(Guid CompanyId, Guid TrainId) : ICommand;
