/*
 * Record of a resource's price multiplier change and its resulting per-distance price.
 */
using ValteBex.World;


namespace ValteBex.Economy;

public sealed record CargoMarketPriceChange(
	ResourceType Resource,
	decimal OldMultiplier,
	decimal NewMultiplier,
	decimal NewPricePerDistanceUnit);
