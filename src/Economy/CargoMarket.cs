/*
 * Prices traded cargo by multiplying fixed base prices by global per-resource multipliers, then
 * derives per-city producer asks and consumer bids by applying a stable per-site modifier and a
 * local pressure stored under a "cityId:resource" key. Recording a purchase from a producer pushes
 * its pressure up, and recording a sale to a consumer pushes its pressure down. Each push is a
 * fraction of the site's pool capacity, and the running pressure is capped at ±0.25. AdvanceYear
 * first decays every pressure by 30%, then lets a year-seeded roll choose which resources get a
 * multiplier swing, so the same year and state always give the same swings. The multiplier and
 * pressure dictionaries are public settable properties, while the traded list is excluded from
 * JSON.
 */
using System.Text.Json.Serialization;
using ValteBex.World;

namespace ValteBex.Economy;

/// <summary>
/// Abstract goods market shared by consumer bids, producer asks, and yearly
/// global price swings.
/// </summary>
public sealed class CargoMarket
{
    /// <summary>
    /// Producers ask half the global unit price before their site modifier and pressure apply.
    /// </summary>
    private const decimal ProducerReferenceRatio = 0.50m;
    /// <summary>
    /// Ports bid 88% of the unit price for every traded resource except Products.
    /// </summary>
    private const decimal PortRawMaterialBidRatio = 0.88m;
    private const decimal FreightDeliveryMarginMultiplier = 1.30m;
    /// <summary>
    /// Upper and lower bound for any local pressure, so a single site's price can move at most 25%
    /// either way.
    /// </summary>
    private const decimal LocalPressureLimit = 0.25m;
    private const decimal AnnualPressureRecovery = 0.30m;

    /// <summary>
    /// Fixed per-resource prices; a resource missing here, such as Passengers, prices at zero
    /// everywhere.
    /// </summary>
    private readonly Dictionary<ResourceType, decimal> _basePrices = new()
    {
        [ResourceType.Goods] = 375m,
        [ResourceType.Coal] = 22.50m,
        [ResourceType.Oil] = 25m,
        [ResourceType.Steel] = 100m,
        [ResourceType.Products] = 850m
    };

    /// <summary>
    /// A resource with no entry here reads as multiplier 1 through GetPriceMultiplier.
    /// </summary>
    public Dictionary<ResourceType, decimal> PriceMultipliers { get; set; } = new();

    /// <summary>
    /// Per-city/per-good price adjustments (keyed by site key, e.g. "cityId:ResourceType").
    /// Positive producer pressure raises the ask price; positive consumer pressure raises the bid price.
    /// </summary>
    public Dictionary<string, decimal> ProducerPricePressure { get; set; } = new();
    public Dictionary<string, decimal> ConsumerPricePressure { get; set; } = new();

    /// <summary>
    /// Not serialized; a fresh instance always carries the same five resources.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ResourceType> TradedResources { get; } = new[]
    {
        ResourceType.Goods,
        ResourceType.Coal,
        ResourceType.Oil,
        ResourceType.Steel,
        ResourceType.Products
    };

    public CargoMarket()
    {
        // Seeds every traded resource with multiplier 1 so a new market starts at baseline.
        Reset();
    }

    /// <summary>
    /// Clears local price pressures and restores global price multipliers to baseline.
    /// </summary>
    public void Reset()
    {
        PriceMultipliers.Clear();
        ProducerPricePressure.Clear();
        ConsumerPricePressure.Clear();

        foreach (var resource in TradedResources)
            PriceMultipliers[resource] = 1m;
    }

    public decimal GetBasePrice(ResourceType resource)
    {
        return _basePrices.GetValueOrDefault(resource);
    }

    public decimal GetPriceMultiplier(ResourceType resource)
    {
        return PriceMultipliers.GetValueOrDefault(resource, decimal.One);
    }

    public decimal GetUnitPrice(ResourceType resource)
    {
        var baseline = GetBasePrice(resource);
        // Resources with no base price return zero before any multiplier is applied, which lets
        // callers treat zero as "not traded".
        if (baseline <= 0m)
            return 0m;

        // Example: Coal 22.50 × 1.10 = 24.75.
        return Math.Round(baseline * GetPriceMultiplier(resource), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Current ask price a producer is willing to take for its resource, in dollars per unit.
    /// Recent purchases from the producer raise its ask; the pressure recovers each year.
    /// </summary>
    public decimal GetProducerAskPrice(City producer, ResourceType resource)
        => GetProducerAskPrice(producer, resource, producer.GetSupplyRate(resource));

    /// <summary>
    /// Producer ask price for the given supply amount the city can currently commit.
    /// Returns zero when there is nothing to commit.
    /// </summary>
    public decimal GetProducerAskPrice(City producer, ResourceType resource, int supplyRate)
    {
        if (resource == ResourceType.Passengers || supplyRate <= 0)
            return 0m;

        // Example: Steel 100 × 0.50 = 50; a site modifier of 1.03 gives 51.50; a pressure of 0.10
        // gives 56.65.
        var baseline = GetUnitPrice(resource) * ProducerReferenceRatio;
        baseline *= GetSiteBaselineModifier(producer, resource, producer: true);
        var localPressure = ProducerPricePressure.GetValueOrDefault(GetSiteKey(producer, resource));
        return RoundPrice(baseline * (decimal.One + localPressure));
    }

    /// <summary>
    /// Current bid price a local industrial consumer pays for a resource, in dollars per unit.
    /// Recent sales to the consumer lower its bid; the pressure recovers each year.
    /// </summary>
    public decimal GetConsumerBidPrice(City consumer, ResourceType resource)
    {
        if (resource == ResourceType.Passengers || consumer.GetDemandRate(resource) <= 0)
            return 0m;

        // Only ports get the reduced raw-material ratio; other roles bid the full unit price.
        var rawMaterialRatio = consumer.Role == EconomicRole.Port && resource != ResourceType.Products
            ? PortRawMaterialBidRatio
            : decimal.One;
        // Example: a port buying Coal at multiplier 1 with modifier 1.00 gives 22.50 × 0.88 × 1.30
        // = 25.74 before pressure.
        var baseline = GetUnitPrice(resource) * rawMaterialRatio *
                       GetSiteBaselineModifier(consumer, resource, producer: false) *
                       FreightDeliveryMarginMultiplier;
        var localPressure = ConsumerPricePressure.GetValueOrDefault(GetSiteKey(consumer, resource));
        return RoundPrice(baseline * (decimal.One + localPressure));
    }

    public void RecordProducerPurchase(City producer, ResourceType resource, int quantity)
        => RecordProducerPurchase(producer, resource, quantity, producer.GetSupplyPoolCapacity(resource, decimal.One));

    public void RecordProducerPurchase(City producer, ResourceType resource, int quantity, decimal poolCapacity)
    {
        if (quantity <= 0 || poolCapacity <= 0m)
            return;

        AdjustPressure(ProducerPricePressure, GetSiteKey(producer, resource),
            GetTransactionPressure(quantity, poolCapacity));
    }

    public void RecordConsumerSale(City consumer, ResourceType resource, int quantity)
    {
        if (quantity <= 0 || consumer.GetDemandRate(resource) <= 0)
            return;

        // Negated so that each sale lowers the consumer's future bid, mirroring the rise in
        // producer asks.
        AdjustPressure(ConsumerPricePressure, GetSiteKey(consumer, resource),
            -GetTransactionPressure(quantity, consumer.GetDemandPoolCapacity(resource, decimal.One)));
    }

    public void SetPriceMultiplier(ResourceType resource, decimal multiplier)
    {
        // Non-traded resources are ignored, so the multiplier table never gains keys outside
        // TradedResources.
        if (!TradedResources.Contains(resource))
            return;

        PriceMultipliers[resource] = ClampMultiplier(multiplier);
    }

    /// <summary>
    /// Lets local pressures recover and applies the year's global price swings.
    /// Returns the multipliers that actually changed.
    /// </summary>
    public List<CargoMarketPriceChange> AdvanceYear(int year)
    {
        var changes = new List<CargoMarketPriceChange>();
        // Pressure decays before the swings so each year's price reports reflect recovered local
        // pressure.
        RecoverLocalPressure(ProducerPricePressure);
        RecoverLocalPressure(ConsumerPricePressure);

        foreach (var resource in TradedResources)
        {
            // Only rolls of 0–27 change a multiplier that year.
            if (DeterministicRoll(year, resource) >= 28)
                continue;

            var oldMultiplier = GetPriceMultiplier(resource);
            var newMultiplier = ClampMultiplier(oldMultiplier + GetDeterministicDelta(year, resource));
            // A swing that clamping cancels is not reported. For example, a multiplier of 1.75
            // plus 0.10 stays 1.75 and is skipped, while 1.70 plus 0.30 is recorded as 1.75.
            if (newMultiplier == oldMultiplier)
                continue;

            PriceMultipliers[resource] = newMultiplier;
            changes.Add(new CargoMarketPriceChange(resource, oldMultiplier, newMultiplier, GetUnitPrice(resource)));
        }

        return changes;
    }

    private static decimal GetTransactionPressure(int quantity, decimal poolCapacity)
    {
        // Pool capacities below 1 are treated as 1, which avoids division by zero.
        var fraction = (decimal)quantity / Math.Max(decimal.One, poolCapacity);
        // The fraction is scaled by 0.12 and clamped to 0.005–0.04. Example: 10 units of a 200
        // pool gives 0.05 × 0.12 = 0.006; 100 units gives 0.06, which is capped to 0.04.
        return decimal.Clamp(fraction * new decimal(12, 0, 0, false, 2),
            new decimal(5, 0, 0, false, 3), new decimal(4, 0, 0, false, 2));
    }

    private static void AdjustPressure(Dictionary<string, decimal> pressures, string key, decimal delta)
    {
        // Rounding to four places before clamping keeps stored pressures small decimals that
        // compare predictably.
        pressures[key] = Math.Clamp(
            Math.Round(pressures.GetValueOrDefault(key) + delta, 4, MidpointRounding.AwayFromZero),
            -LocalPressureLimit, LocalPressureLimit);
    }

    private static void RecoverLocalPressure(Dictionary<string, decimal> pressures)
    {
        foreach (var key in pressures.Keys.ToList()) // copy: Remove() during enumeration
        {
            // Example: 0.04 × 0.70 = 0.028. Any result under 0.001 in magnitude, such as 0.0014 ×
            // 0.70 = 0.00098, removes the entry.
            var recovered = Math.Round(pressures[key] * (decimal.One - AnnualPressureRecovery),
                4, MidpointRounding.AwayFromZero);
            if (Math.Abs(recovered) < new decimal(1, 0, 0, false, 3))
                pressures.Remove(key);
            else
                pressures[key] = recovered;
        }
    }

    private static decimal GetSiteBaselineModifier(City city, ResourceType resource, bool producer)
    {
        // The hash input combines the city name, location, resource and side, so a city's ask and
        // bid for the same resource get independent but repeatable modifiers.
        var hash = StableHash($"{city.Name}|{city.Location.Q}|{city.Location.R}|{resource}|{producer}");
        var centered = hash % 2001u; // -10.00% to +10.00%.
        // Maps 0–2000 to 0.90–1.10. For example, 1500 gives 1 + 0.15 − 0.10 = 1.05.
        return decimal.One + decimal.Divide(centered, 10000m) - new decimal(10, 0, 0, false, 2);
    }

    private static uint StableHash(string value)
    {
        unchecked
        {
            // This is 32-bit FNV-1a; unchecked lets the multiply wrap instead of throwing.
            var hash = 2166136261;
            foreach (var c in value)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return hash;
        }
    }

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens.
    /// </summary>
    private static string GetSiteKey(City city, ResourceType resource) => $"{city.Id:N}:{resource}";

    private static decimal RoundPrice(decimal value)
        => Math.Max(new decimal(1, 0, 0, false, 2), Math.Round(value, 2, MidpointRounding.AwayFromZero));

    public string FormatPriceList()
    {
        return string.Join(", ", TradedResources.Select(resource =>
            $"{resource} {GetUnitPrice(resource):C2}/unit"));
    }

    private static decimal ClampMultiplier(decimal multiplier)
        => Math.Clamp(Math.Round(multiplier, 2, MidpointRounding.AwayFromZero),
            new decimal(65, 0, 0, false, 2), new decimal(175, 0, 0, false, 2));

    private static int DeterministicRoll(int year, ResourceType resource)
    {
        // Stable enough for repeatable saves without consuming Random.Shared state.
        var value = year * 97 + ((int)resource * 53) + 17;
        value ^= value << 7;
        value ^= value >> 9;
        return Math.Abs(value) % 100;
    }

    private static decimal GetDeterministicDelta(int year, ResourceType resource)
    {
        // Math.Abs keeps the index in 0–4 even when the sum is negative. The five outcomes give
        // swings from −0.20 to +0.30, with only one of them upward by 0.30.
        var value = Math.Abs((year * 31 + ((int)resource * 11)) % 5);
        return value switch
        {
            0 => new decimal(-0.20),
            1 => new decimal(-0.10),
            2 => new decimal(0.10),
            3 => new decimal(0.20),
            _ => new decimal(0.30)
        };
    }
}
