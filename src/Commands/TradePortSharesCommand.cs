/*
 * Command record for a player trading a given number of units of one port's shares.
 */
using ValteBex.Commands;
using System;

namespace ValteBex.Commands;

public sealed record TradePortSharesCommand(
    Guid PlayerId,
    Guid PortId,
    int Units) : ICommand;
