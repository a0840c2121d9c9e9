/*
 * Immutable command records implementing ICommand, each carrying Guid ids for its target; the four
 * auction-setting commands are keyed by player and also carry the new boolean value.
 */
namespace ValteBex.Commands;

public sealed record BuildBlueprintTrainCommand(Guid CompanyId, Guid BlueprintId) : ICommand;

public sealed record SetAuctionPausedCommand(Guid PlayerId, bool IsPaused) : ICommand;

public sealed record SetAuctionWatchingCommand(Guid PlayerId, bool IsWatching) : ICommand;

public sealed record SetAuctionIgnoredCommand(Guid PlayerId, bool IsIgnored) : ICommand;

public sealed record SetAuctionPopupWhenLiveCommand(Guid PlayerId, bool IsEnabled) : ICommand;

/// <summary>
/// Needs both ids, a company and a factory.
/// </summary>
public sealed record UpgradeFactoryCommand(Guid CompanyId, Guid FactoryId) : ICommand;
