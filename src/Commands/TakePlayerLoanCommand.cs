/*
 * Command record asking for a loan of the given principal for one player.
 */
using ValteBex.Commands;
using System;

namespace ValteBex.Commands;

public sealed record TakePlayerLoanCommand(
    Guid PlayerId,
    decimal Principal) : ICommand;
