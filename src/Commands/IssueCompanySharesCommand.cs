/*
 * Immutable command record pairing a president id with a company and a unit count.
 */
using System;

namespace ValteBex.Commands
{
    public sealed record IssueCompanySharesCommand(
        Guid PresidentId,
        Guid CompanyId,
        int Units) : ICommand
    { 
    }
}
