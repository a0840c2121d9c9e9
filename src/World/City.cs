
/*
 * Tracks a settlement's yearly supply and demand rates per resource (Supply, Demand) next to
 * decimal pool balances that refill over time and are drawn down in whole units.
 * AddSupply/AddDemand and ClearSupply/ClearDemand set rates. EnsureResourcePoolsInitialized seeds
 * pools from the rates when first needed, RegenerateResourcePools refills them and
 * TakeSupply/TakeDemand empty them. The Initialized sets record which pools already hold a real
 * balance, so seeding never overwrites them. While IsMarketOpen is false, every getter reports
 * zero, regeneration does nothing and takes return 0.
 */
namespace ValteBex.World;

public class City
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    public HexCoordinate Location { get; init; }
    public int Population { get; set; }
    public decimal PassengerSupplyPool => GetSupplyPool(ResourceType.Passengers);
    public decimal PassengerDemandPool => GetDemandPool(ResourceType.Passengers);
    public int PassengerSupplyRate => GetSupplyRate(ResourceType.Passengers);
    public int PassengerDemandRate => GetDemandRate(ResourceType.Passengers);
    public decimal PassengerSupplyPoolCapacity => GetSupplyPoolCapacity(ResourceType.Passengers);
    public decimal PassengerDemandPoolCapacity => GetDemandPoolCapacity(ResourceType.Passengers);
    /// <summary>
    /// Current pool balances; a missing key reads as 0 through GetSupplyPool and GetDemandPool.
    /// </summary>
    public Dictionary<ResourceType, decimal> SupplyPools { get; set; } = [];
    public Dictionary<ResourceType, decimal> DemandPools { get; set; } = [];
    /// <summary>
    /// Resources whose pool was set explicitly or already seeded; seeding skips these, so a pool
    /// drawn down to zero is not reset to the full rate.
    /// </summary>
    public HashSet<ResourceType> SupplyPoolsInitialized { get; set; } = [];
    public HashSet<ResourceType> DemandPoolsInitialized { get; set; } = [];
    public bool IsMarketOpen { get; set; } = true;
    public int AvailableFromYear { get; set; }
    /// <summary>
    /// The market opens in the year AvailableFromYear is reached or later, e.g. AvailableFromYear
    /// 1850 is closed in 1849 and open in 1850.
    /// </summary>
    public void UpdateMarketAvailability(int year) => IsMarketOpen = year >= AvailableFromYear;

    public EconomicRole Role { get; set; }
    public decimal CharterFee { get; set; }

    public ResourceProfile Supply { get; set; } = new();
    public ResourceProfile Demand { get; set; } = new();

    public City(string name, HexCoordinate location, int population)
    {
        // Replaces the Id made by the property initializer, so each constructed city gets a fresh
        // Guid either way.
        Id = Guid.NewGuid();
        Name = name;
        Location = location;
        Population = population;
    }

    public City() : this("City", default, 0) { }

    public City AddSupply(ResourceType resource, int amount)
    {
        Supply[resource] = amount;
        // The rate is written first so the capacity here already reflects it, and the pool is only
        // ever raised. For passengers with amount 10, capacity is 50: a pool of 2 becomes max(2,
        // min(10, 50)) = 10, while a pool of 30 stays 30. While the market is closed both getters
        // return 0, so the stored pool becomes 0.
        SupplyPools[resource] = Math.Max(GetSupplyPool(resource), Math.Min(amount, GetSupplyPoolCapacity(resource)));
        SupplyPoolsInitialized.Add(resource);
        return this;
    }

    public City AddDemand(ResourceType resource, int amount)
    {
        Demand[resource] = amount;
        // Mirrors AddSupply on the demand side: rate first, then a pool raised to at most the new
        // capacity.
        DemandPools[resource] = Math.Max(GetDemandPool(resource), Math.Min(amount, GetDemandPoolCapacity(resource)));
        DemandPoolsInitialized.Add(resource);
        return this;
    }

    public City ClearSupply(ResourceType resource)
    {
        // Zeroes both rate and pool and marks the pool as set, so later seeding does not refill it
        // from an earlier rate.
        Supply[resource] = 0;
        SupplyPools[resource] = 0;
        SupplyPoolsInitialized.Add(resource);
        return this;
    }

    public City ClearDemand(ResourceType resource)
    {
        Demand[resource] = 0;
        DemandPools[resource] = 0;
        DemandPoolsInitialized.Add(resource);
        return this;
    }

    public void EnsurePassengerPoolsInitialized() => EnsureResourcePoolsInitialized();

    public void EnsureResourcePoolsInitialized()
    {
        // Runs before seeding, so a City given a passenger rate of 1 here gets its pool through
        // AddSupply rather than a copy of the old zero rate.
        EnsureMinimumPassengerSupply();
        foreach (ResourceType resource in Enum.GetValues<ResourceType>()) EnsureResourcePoolsInitialized(resource);
    }

    public void EnsureMinimumPassengerSupply()
    {
        // Only populated settlements with the City role and a passenger rate of zero or less are
        // changed; they get rate 1 and, through AddSupply, a pool of at least 1.
        if (!(Population > 0 && Role == EconomicRole.City) || Supply[ResourceType.Passengers] > 0) return;
        AddSupply(ResourceType.Passengers, 1);
    }

    private void EnsureResourcePoolsInitialized(ResourceType resource)
    {
        // Seeding copies the yearly rate as the starting balance, once per resource and side.
        if (!SupplyPoolsInitialized.Contains(resource))
        {
            SupplyPools[resource] = Supply[resource];
            SupplyPoolsInitialized.Add(resource);
        }
        if (!DemandPoolsInitialized.Contains(resource))
        {
            DemandPools[resource] = Demand[resource];
            DemandPoolsInitialized.Add(resource);
        }
    }

    public void RegeneratePassengerPools(decimal yearFraction) => RegenerateResourcePools(yearFraction);

    public void RegenerateResourcePools(decimal yearFraction, decimal infrastructureMultiplier = 1m)
    {
        // Nothing refills for a non-positive fraction or a closed market; pools are seeded first
        // so the additions below start from the rate-based balance.
        if (yearFraction <= 0 || !IsMarketOpen) return;
        EnsureResourcePoolsInitialized();
        foreach (ResourceType resource in Enum.GetValues<ResourceType>())
        {
            // Passengers refill at 20% of their yearly rate per year fraction and other resources
            // at 25%. Example: passenger rate 10, yearFraction 0.5 and multiplier 1 add 10 × 0.5 ×
            // 0.20 = 1.0, capped at capacity 50.
            decimal rate = resource == ResourceType.Passengers ? 0.20m : 0.25m;
            // Multipliers below 1 count as 1, so infrastructure can only speed refill and enlarge
            // capacity.
            infrastructureMultiplier = Math.Max(1, infrastructureMultiplier);
            SupplyPools[resource] = Math.Min(
                GetSupplyPoolCapacity(resource, infrastructureMultiplier),
                GetSupplyPool(resource) + GetSupplyRate(resource) * yearFraction * rate * infrastructureMultiplier);
            DemandPools[resource] = Math.Min(
                GetDemandPoolCapacity(resource, infrastructureMultiplier),
                GetDemandPool(resource) + GetDemandRate(resource) * yearFraction * rate * infrastructureMultiplier);
        }
    }

    public int TakePassengerSupply(int requested) => TakeSupply(ResourceType.Passengers, requested);

    public int TakePassengerDemand(int requested) => TakeDemand(ResourceType.Passengers, requested);

    public int TakeSupply(ResourceType resource, int requested)
    {
        // Only the requested resource is seeded here; the minimum passenger supply is not applied.
        if (requested <= 0 || !IsMarketOpen) return 0; EnsureResourcePoolsInitialized(resource);
        // Only whole units leave the pool: a pool of 3.7 with 5 requested yields 3 and keeps 0.3.
        int taken = Math.Min(requested, (int)Math.Floor(GetSupplyPool(resource)));
        SupplyPools[resource] = GetSupplyPool(resource) - taken; return taken;
    }
    public int TakeDemand(ResourceType resource, int requested)
    {
        if (requested <= 0 || !IsMarketOpen) return 0; EnsureResourcePoolsInitialized(resource);
        int taken = Math.Min(requested, (int)Math.Floor(GetDemandPool(resource)));
        DemandPools[resource] = GetDemandPool(resource) - taken; return taken;
    }
    /// <summary>
    /// A closed market hides stored balances without erasing them; they reappear when the market
    /// reopens.
    /// </summary>
    public decimal GetSupplyPool(ResourceType resource) => IsMarketOpen
        ? SupplyPools.GetValueOrDefault(resource)
        : 0;
    public decimal GetDemandPool(ResourceType resource) => IsMarketOpen
        ? DemandPools.GetValueOrDefault(resource)
        : 0;
    public int GetSupplyRate(ResourceType resource) => IsMarketOpen ? Supply[resource] : 0;
    public int GetDemandRate(ResourceType resource) => IsMarketOpen ? Demand[resource] : 0;
    /// <summary>
    /// Capacity is five times the rate for resources in the enum range Passengers through Products
    /// and three times for others, then scaled by a multiplier floored at 1. For a negative rate
    /// the Max returns the rate itself. Example: rate 4 of a 3x resource with multiplier 2 gives 4
    /// × 3 × 2 = 24.
    /// </summary>
    public decimal GetSupplyPoolCapacity(ResourceType resource, decimal multiplier = 1m) =>
        Math.Max(GetSupplyRate(resource), GetSupplyRate(resource) * (resource is >= ResourceType.Passengers and <= ResourceType.Products ? 5m : 3m))
        * Math.Max(1, multiplier);
    public decimal GetDemandPoolCapacity(ResourceType resource, decimal multiplier = 1m) =>
        Math.Max(GetDemandRate(resource), GetDemandRate(resource) * (resource is >= ResourceType.Passengers and <= ResourceType.Products ? 5m : 3m))
        * Math.Max(1, multiplier);
}
