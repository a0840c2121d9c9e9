/*
 * Immutable command naming which company wants a warehouse built and at which hex location.
 */
using System;
using ValteBex.World;
namespace ValteBex.Commands;

public sealed class BuildWarehouseCommand(Guid companyId, HexCoordinate location) : ICommand
{
    public Guid CompanyId { get; } = companyId;
    public HexCoordinate Location { get; } = location;
}
