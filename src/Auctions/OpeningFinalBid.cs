/*
 * Immutable record pairing a player Guid with a decimal amount, compared by value.
 */
using System;

namespace ValteBex.Auctions
{
    public sealed record OpeningFinalBid(Guid PlayerId, decimal Amount);
}
