/*
 * Declares immutable command records that implement ICommand, each holding only the identifiers
 * and values that one game action needs. Records compare by value, so two commands with equal
 * fields count as equal.
 */
using ValteBex.World;

namespace ValteBex.Commands;

public sealed record CycleRailwayRequestMarkerCommand(Guid PlayerId, Guid CompanyId, Guid RequestId) : ICommand;

/// <summary>
/// Amount is a decimal, so money values use base-ten arithmetic without binary floating-point
/// rounding.
/// </summary>
public sealed record RepayPlayerLoanCommand(Guid PlayerId, decimal Amount) : ICommand;

public sealed record SecurePrivateContractCommand(Guid CompanyId, Guid ContractId) : ICommand;

public sealed record SelectLegacyUpgradeCommand(Guid DraftId, string ChoiceId) : ICommand;

public sealed record SellUnitsCommand(Guid OwnerId, Guid CompanyId, int Units) : ICommand;

public sealed record SetFactoryOperationsCommand(Guid CompanyId, Guid FactoryId, bool ProductionEnabled, bool ImportsEnabled) : ICommand;

public sealed record BuildStationCommand(Guid CompanyId, HexCoordinate Location) : ICommand;

public sealed record UpgradeStationCommand(Guid CompanyId, Guid StationId) : ICommand;
