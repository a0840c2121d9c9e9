/*
 * Declares immutable snapshot types nested in AiDirector: a per-city record of population,
 * passenger, rival and per-resource market figures, a value key for track plans, and a
 * per-contract record.
 */
using System;
using System.Collections.Generic;
using ValteBex.Economy;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// Record equality compares the four dictionaries by reference, so two snapshots with equal
    /// contents but separate dictionaries are unequal, and the dictionaries stay mutable.
    /// </summary>
    private sealed record AiCitySnapshot(
        Guid Id,
        string Name,
        HexCoordinate Location,
        int Population,
        int PassengerSupply,
        int PassengerDemand,
        int PassengerServiceCount,
        int PassengerServiceCapacity,
        int RivalPassengerServiceCount,
        int RivalCompanyCount,
        Dictionary<ResourceType, int> Supply,
        Dictionary<ResourceType, int> Demand,
        Dictionary<ResourceType, decimal> ProducerAskPrices,
        Dictionary<ResourceType, decimal> ConsumerBidPrices,
        bool SupportsPassenger,
        Guid? FactoryId,
        Guid? AssociatedCityId,
        decimal CompanyInvestmentWeight);

    /// <summary>
    /// As a record struct it compares all four fields by value, so it can serve as a dictionary
    /// key; null Resource or SourceCityId values match each other.
    /// </summary>
    private readonly record struct AiTrackPlanKey(
        HexCoordinate Start,
        HexCoordinate Target,
        ResourceType? Resource,
        Guid? SourceCityId);

    private sealed partial record AiContractSnapshot(
        Guid Id,
        ResourceType Resource,
        Guid? OriginCityId,
        Guid DestinationCityId,
        int TargetQuantity,
        int ExpiresYear,
        decimal CompanyRevenue,
        bool IsAuctionHaulage,
        bool IsSecuredPrivate);
}
