
/*
 * Models an industrial site that either draws a resource from a refilling pool (Producer) or turns
 * two primary units and one secondary unit into one output unit (Processor). Each company has its
 * own FactoryCompanyInventory holding inputs, output, level and progress. GetInventory creates
 * that inventory on first access, so most per-company queries also register the company. Deliver
 * fills input stock up to level-based caps, AdvanceProduction turns elapsed seconds into batch
 * allowances, Process consumes inputs and TakeOutput removes finished units. Producer pools exist
 * both factory-wide and per company; the caller supplies the per-company rate on each call.
 */
namespace ValteBex.World;

/// <summary>Two-to-one processing facility keeping separate inventories for each company.</summary>
public sealed class Factory
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required HexCoordinate Location { get; set; }
    public string Name { get; set; } = "Factory";
    public ResourceType OutputResource { get; set; } = ResourceType.Products;
    public FactoryKind Kind { get; set; } = FactoryKind.Processor;
    public Guid? ProducerCityId { get; set; }
    public required ResourceType PrimaryInput { get; set; }
    public required ResourceType SecondaryInput { get; set; }
    public int AvailableFromYear { get; set; } = 1820;
    public int? ProspectusYear { get; set; }
    public int? ProspectusMonth { get; set; }
    public decimal? FundingTarget { get; set; }
    public decimal? MinimumFundingRatio { get; set; }
    public decimal? PublicFundingAppetite { get; set; }
    public decimal? RoyaltyRate { get; set; }

    public FactoryOpeningMode OpeningMode { get; set; } = FactoryOpeningMode.Automatic;
    public int ProducerSupplyRate { get; set; }
    public decimal ProducerSupplyPool { get; set; }
    public bool ProducerSupplyInitialized { get; set; }
    public int ProductionCapability { get; set; } = 1;
    public Dictionary<Guid, FactoryCompanyInventory> CompanyInventories { get; set; } = [];

    public void InitializeProducerSupply(int rate, decimal? pool = null)
    {
        ProducerSupplyRate = Math.Max(0, rate);
        // A null pool starts at the rate, and any pool is clamped to 0..5 × rate, e.g. rate 8 with
        // pool 100 gives 40.
        ProducerSupplyPool = Math.Clamp(pool ?? ProducerSupplyRate, 0m, GetProducerSupplyCapacity());
        ProducerSupplyInitialized = true;
    }

    public decimal GetProducerSupplyCapacity() => Math.Max(ProducerSupplyRate, ProducerSupplyRate * 5m);

    public void RegenerateProducerSupply(decimal yearFraction, decimal infrastructureMultiplier = 1m)
    {
        if (Kind != FactoryKind.Producer || yearFraction <= 0) return;
        // A producer that was never initialized starts from one year's rate before refill is
        // added.
        if (!ProducerSupplyInitialized) InitializeProducerSupply(ProducerSupplyRate);
        infrastructureMultiplier = Math.Max(1, infrastructureMultiplier);
        // Refill is 25% of the yearly rate per year fraction, and both the increment and the cap
        // scale with the multiplier: rate 40, yearFraction 0.5 and multiplier 2 add 10, capped at
        // 400.
        ProducerSupplyPool = Math.Min(
            GetProducerSupplyCapacity() * infrastructureMultiplier,
            ProducerSupplyPool + ProducerSupplyRate * yearFraction * 0.25m * infrastructureMultiplier);
    }

    public int TakeProducerSupply(int requested)
    {
        if (Kind != FactoryKind.Producer || requested <= 0) return 0;
        // Whole units only; the fractional remainder stays in the pool.
        int delivered = Math.Min(requested, (int)Math.Floor(ProducerSupplyPool));
        ProducerSupplyPool -= delivered;
        return delivered;
    }

    public void InitializeCompanyProducerSupply(Guid companyId, int annualRate, decimal? pool = null)
    {
        FactoryCompanyInventory inventory = GetInventory(companyId);
        // The annual rate is not stored. A negative rate puts the clamp's upper bound below zero,
        // which Math.Clamp rejects with an ArgumentException.
        inventory.ProducerSupplyPool = Math.Clamp(pool ?? annualRate, 0m, GetCompanyProducerSupplyCapacity(annualRate));
        inventory.ProducerSupplyInitialized = true;
    }

    public static decimal GetCompanyProducerSupplyCapacity(int annualRate) =>
        Math.Max(annualRate, annualRate * 5m);

    public void RegenerateCompanyProducerSupply(Guid companyId, int annualRate, decimal yearFraction, decimal infrastructureMultiplier = 1m)
    {
        if (Kind != FactoryKind.Producer || yearFraction <= 0 || annualRate <= 0) return;
        FactoryCompanyInventory inventory = GetInventory(companyId);
        // Per-company pools are seeded on first refill with one year of the caller's rate, like
        // the factory-wide pool.
        if (!inventory.ProducerSupplyInitialized) InitializeCompanyProducerSupply(companyId, annualRate);
        infrastructureMultiplier = Math.Max(1, infrastructureMultiplier);
        inventory.ProducerSupplyPool = Math.Min(
            GetCompanyProducerSupplyCapacity(annualRate) * infrastructureMultiplier,
            inventory.ProducerSupplyPool + annualRate * yearFraction * 0.25m * infrastructureMultiplier);
    }

    public int TakeCompanyProducerSupply(Guid companyId, int requested)
    {
        if (Kind != FactoryKind.Producer || requested <= 0) return 0;
        // GetInventory registers an unknown company with an empty pool, so the first take returns
        // 0 but leaves an entry behind.
        FactoryCompanyInventory inventory = GetInventory(companyId);
        int delivered = Math.Min(requested, (int)Math.Floor(inventory.ProducerSupplyPool));
        inventory.ProducerSupplyPool -= delivered;
        return delivered;
    }

    public FactoryCompanyInventory GetInventory(Guid companyId)
    {
        if (!CompanyInventories.TryGetValue(companyId, out FactoryCompanyInventory? inventory))
        {
            inventory = new FactoryCompanyInventory();
            CompanyInventories[companyId] = inventory;
        }

        return inventory;
    }

    public int GetBatchCapacity(Guid companyId)
    {
        FactoryCompanyInventory inventory = GetInventory(companyId);
        // Each level adds 12 units and each capability point above 1 adds 12 more.
        // ServiceCapacityFactor (1 when unset) then scales the sum, rounded up, with a floor of 1.
        // Example: Level 2, ProductionCapability 1 and factor 0.5 give 24 × 0.5 = 12.
        int baseCapacity = (inventory.Level + Math.Max(0, ProductionCapability - 1)) * 12;
        return Math.Max(1, (int)Math.Ceiling(baseCapacity * inventory.ServiceCapacityFactor.GetValueOrDefault(1m)));
    }

    /// <summary>
    /// Primary stock may hold twice the batch capacity because each batch consumes two primary
    /// units.
    /// </summary>
    public int GetPrimaryCapacity(Guid companyId) => GetBatchCapacity(companyId) * 2;
    public int GetSecondaryCapacity(Guid companyId) => GetBatchCapacity(companyId);
    public int GetProductCapacity(Guid companyId) => GetBatchCapacity(companyId);
    /// <summary>
    /// Cost grows with the current level: upgrading from level 3 costs 1500.
    /// </summary>
    public decimal GetUpgradeCost(Guid companyId) => GetInventory(companyId).Level * 500m;

    /// <summary>
    /// Accounts stop at level 5, and Upgrade throws rather than go past it.
    /// </summary>
    public bool CanUpgrade(Guid companyId) => GetInventory(companyId).Level < 5;
    public void Upgrade(Guid companyId)
    {
        FactoryCompanyInventory inventory = GetInventory(companyId);
        if (!CanUpgrade(companyId)) throw new InvalidOperationException("Factory account is already at maximum capacity.");
        inventory.Level++;
    }

    public bool Accepts(ResourceType resource) => resource == PrimaryInput || resource == SecondaryInput;

    public bool IsImportEnabled(Guid companyId) => GetInventory(companyId).ImportsEnabled;

    // A processor only runs for accounts that still have production activated.
    public bool IsProductionRunning =>
        Kind == FactoryKind.Processor && CompanyInventories.Values.Any(inventory => inventory.ProductionEnabled);

    public int GetInputFreeCapacity(Guid companyId, ResourceType resource)
    {
        if (!Accepts(resource)) return 0;
        FactoryCompanyInventory inventory = GetInventory(companyId);
        // Imports are refused while finished output is at its cap. If both inputs are the same
        // resource, the primary branch and its cap are used.
        if (!inventory.ImportsEnabled || inventory.Products >= GetProductCapacity(companyId)) return 0;
        return resource == PrimaryInput
            ? Math.Max(0, GetPrimaryCapacity(companyId) - inventory.PrimaryInput)
            : Math.Max(0, GetSecondaryCapacity(companyId) - inventory.SecondaryInput);
    }

    public int Deliver(Guid companyId, ResourceType resource, int quantity)
    {
        if (!Accepts(resource) || quantity <= 0) return 0;
        FactoryCompanyInventory inventory = GetInventory(companyId);
        if (!inventory.ImportsEnabled || inventory.Products >= GetProductCapacity(companyId)) return 0;
        int cap = resource == PrimaryInput ? GetPrimaryCapacity(companyId) : GetSecondaryCapacity(companyId);
        int current = resource == PrimaryInput ? inventory.PrimaryInput : inventory.SecondaryInput;
        // Acceptance can be partial: with cap 24, current stock 20 and 10 offered, 4 are accepted
        // and the caller keeps the other 6.
        int accepted = Math.Min(quantity, Math.Max(0, cap - current));
        if (accepted == 0) return 0;
        if (resource == PrimaryInput) inventory.PrimaryInput += accepted;
        else inventory.SecondaryInput += accepted;
        return accepted;
    }

    /// <summary>
    /// Unlike GetInventory, this does not create an account, so reading output for an unknown
    /// company leaves the dictionary unchanged.
    /// </summary>
    public int GetOutput(Guid companyId) =>
        CompanyInventories.TryGetValue(companyId, out FactoryCompanyInventory? inventory) ? inventory.Products : 0;

    public int TakeOutput(Guid companyId, int requested)
    {
        // Unknown companies yield 0 without being registered.
        if (requested <= 0 || !CompanyInventories.TryGetValue(companyId, out FactoryCompanyInventory? inventory)) return 0;
        int taken = Math.Min(requested, inventory.Products);
        inventory.Products -= taken;
        return taken;
    }

    public int GetProducts(Guid companyId) => GetOutput(companyId);
    public int TakeProducts(Guid companyId, int requested) => TakeOutput(companyId, requested);
    public string FormatRecipe() => Kind == FactoryKind.Producer
        ? $"Produces {OutputResource}"
        : $"2 {PrimaryInput} + 1 {SecondaryInput} = 1 {FormatSingleUnit(OutputResource)}";
    private static string FormatSingleUnit(ResourceType resource) => resource == ResourceType.Products ? "Product" : resource.ToString();

    public void AdvanceProduction(double deltaSeconds)
    {
        if (deltaSeconds <= 0) return;

        // Nominal industrial pace: one month of progress every five real seconds.
        double monthsAdvanced = deltaSeconds / 5d;
        foreach (FactoryCompanyInventory inventory in CompanyInventories.Values)
        {
            if (!inventory.ProductionEnabled) continue;
            // Progress is scaled by the account's ServiceCapacityFactor, and each whole month
            // allows one batch. Example: 12 seconds is 2.4 months, and with 0.3 carried over,
            // progress 2.7 allows 2 batches.
            inventory.ProcessingProgressMonths += monthsAdvanced * (double)inventory.ServiceCapacityFactor.GetValueOrDefault(1m);
            int maximumBatches = (int)Math.Floor(inventory.ProcessingProgressMonths);
            if (maximumBatches <= 0) continue;
            int processed = Process(inventory, maximumBatches);

            // If only 1 batch runs, 2.7 - 1 = 1.7 is capped to 1, so at most one month of progress
            // carries forward whether or not inputs were available.
            if (processed > 0)
            {
                // Preserve each account's partial work, but keep the replay
                // bounded for very large time steps.
                inventory.ProcessingProgressMonths = Math.Min(inventory.ProcessingProgressMonths - processed, 1d);
            }
            else inventory.ProcessingProgressMonths = Math.Min(inventory.ProcessingProgressMonths, 1d);
        }
    }

    private int Process(FactoryCompanyInventory inventory, int maximumBatches)
    {
        // Output room uses the level formula times 12 without the ServiceCapacityFactor or the
        // minimum of 1 that GetBatchCapacity applies.
        int outputRoom = Math.Max(0, ((inventory.Level + Math.Max(0, ProductionCapability - 1)) * 12) - inventory.Products);
        // Batches are limited by output room, the month allowance, half the primary stock and the
        // secondary stock. Primary 5, secondary 4, room 10 and allowance 3 give min(3, 2, 4) = 2,
        // leaving primary 1 and secondary 2.
        int batches = Math.Min(Math.Min(outputRoom, maximumBatches), Math.Min(inventory.PrimaryInput / 2, inventory.SecondaryInput));
        if (batches <= 0) return 0;

        inventory.PrimaryInput -= batches * 2;
        inventory.SecondaryInput -= batches;
        inventory.Products += batches;
        // Taking output lowers Products but never this lifetime count.
        inventory.LifetimeProductsProduced += batches;
        return batches;
    }
}
