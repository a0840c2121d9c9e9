/*
 * Command record naming a company, a list of track edge ids and a Remove flag.
 */
using System;
using System.Collections.Generic;

namespace ValteBex.Commands
{
    public sealed record ModifyTrackCommand(
        Guid CompanyId,
        List<Guid> EdgeIds,
        bool Remove)
        : ICommand
    { }
}
