/*
 * Immutable command requesting company track between two hex coordinates, with a shortest-route
 * flag and construction mode.
 */
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Commands;

public sealed record BuildTrackRouteCommand(
    Guid CompanyId,
    HexCoordinate From,
    HexCoordinate To,
    bool UseShortestRoute,
    TrackConstructionMode ConstructionMode) : ICommand;
