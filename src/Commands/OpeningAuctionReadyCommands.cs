/*
 * Four positional command records for the opening auction, each carrying the acting player's id.
 */
using System;

namespace ValteBex.Commands
{
    public sealed record SetOpeningAuctionReadyCommand(Guid PlayerId) : ICommand;

    /// <summary>
    /// Unlike the plain ready signal, this one also names the candidate it applies to.
    /// </summary>
    public sealed record SetOpeningAuctionLotReadyCommand(Guid PlayerId, Guid CandidateId) : ICommand;

    public sealed record SetOpeningAuctionGameStartReadyCommand(Guid PlayerId) : ICommand;

    public sealed record ChooseOpeningCompanyAtReserveCommand(Guid PlayerId, Guid CandidateId) : ICommand;
}
