/*
 * Holds the data the AI director uses to plan trade: freight opportunities pairing a resource with
 * a source and destination endpoint, market freight with a per-unit margin and flow, endpoints
 * backed by a city or a factory, per-company lists of opportunities, and a network view that
 * checks reachability using a map from hex to component number.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    private sealed partial record VictoryFreightOpportunity(ResourceType Resource, AiFreightEndpoint Source, AiFreightEndpoint Destination);

    private sealed record MarketFreightOpportunity(
        ResourceType Resource,
        AiFreightEndpoint Source,
        AiFreightEndpoint Destination,
        decimal UnitMargin,
        int Flow);

    private sealed record AiFreightEndpoint(
        Guid Id,
        string Name,
        HexCoordinate Location,
        City City,
        Factory Factory)
    {
        /// <summary>
        /// Set Factory alone decides this, whatever City holds.
        /// </summary>
        public bool IsFactory => Factory is not null;
    }

    private sealed record AiCompanyOpportunities(
        List<City> PassengerDestinations,
        List<ContractOpportunity> Contracts,
        List<VictoryFreightOpportunity> VictoryFreight,
        List<MarketFreightOpportunity> MarketFreight);

    private sealed class AiOwnedNetwork(
        IReadOnlyDictionary<HexCoordinate, int> components)
    {
        public bool HasPath(HexCoordinate from, HexCoordinate to)
        {
            // Identical hexes connect even when the map lacks them.
            if (from == to)
                return true;

            // Both hexes must be in the map and share a component number: components 3 and 3
            // connect, 3 and 4 do not.
            return components.TryGetValue(from, out var fromComponent)
                && components.TryGetValue(to, out var toComponent)
                && fromComponent == toComponent;
        }
    }
}
