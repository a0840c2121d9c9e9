/*
 * Immutable command record holding the founder, name, headquarters city, color, unit price and
 * founder units.
 */
using System;

namespace ValteBex.Commands
{
    public sealed record FoundCompanyCommand(
        Guid FounderId,
        string Name,
        Guid HeadquartersCityId,
        string Color,
        decimal UnitPrice,
        int FounderUnits) : ICommand
    { }
}
