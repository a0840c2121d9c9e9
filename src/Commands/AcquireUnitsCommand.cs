
/*
 * Immutable command in which an owner acquires Units of a company.
 */
namespace ValteBex.Commands;

public sealed record AcquireUnitsCommand(Guid OwnerId, Guid CompanyId, int Units) : ICommand;
