/*
 * Two immutable records carry factory data: each holder's capital with an optional ownership
 * ratio, and per-railway input and output capacities.
 */
using ValteBex.World;

namespace ValteBex.Economy;

public sealed record FactoryInvestmentOwnershipLine(
    string Holder,
    decimal Capital,
    decimal? OwnershipRatio);

public sealed record FactoryServiceCapacityLine(
    string Railway,
    ResourceType PrimaryInput,
    int PrimaryCapacity,
    ResourceType SecondaryInput,
    int SecondaryCapacity,
    ResourceType Output,
    int OutputCapacity);
