/*
 * Command records for company train actions: buying new or used trains, unlocking designs,
 * selling, and saving routes. Designs are named by a type id string, while existing trains are
 * named by their Guid.
 */
using ValteBex.Commands;
using ValteBex.Trains;
using System;

namespace ValteBex.Commands;

public sealed record BuyTrainCommand(
    Guid CompanyId,
    string TrainTypeId) : ICommand;

public sealed record UnlockTrainDesignCommand(
    Guid CompanyId,
    string TrainTypeId) : ICommand;

public sealed record SellTrainCommand(
    Guid CompanyId,
    Guid TrainId) : ICommand;

public sealed record SellTrainToMarketCommand(
    Guid CompanyId,
    Guid TrainId) : ICommand;

public sealed record BuyUsedTrainCommand(
    Guid CompanyId,
    Guid TrainId) : ICommand;

/// <summary>
/// Carries the whole TrainRoute value rather than an id.
/// </summary>
public sealed record SaveTrainRouteCommand(
    Guid CompanyId,
    TrainRoute Route) : ICommand;
