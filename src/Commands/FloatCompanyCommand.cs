/*
 * Immutable command record naming a company and a unit count to float.
 */
using System;

namespace ValteBex.Commands
{
    public sealed record FloatCompanyCommand(Guid CompanyId, int Units) : ICommand
    {
    }
}
