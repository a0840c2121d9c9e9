/*
 * Defines the built-in train roster and answers per-game questions about it: how many units
 * remain, when a model is released, whether it is rusted or degraded on the market, and what an
 * early design unlock costs. Most lookups first check a per-game override dictionary on the game
 * state, keyed by type id, and fall back to the type's own default. Market status comes from
 * lifecycle triggers stored on the state. Each trigger names a train type whose rust and degrade
 * lists then apply to other types, and a company-scoped trigger counts only for that company.
 */
using ValteBex.Economy;

namespace ValteBex.Trains;

public static class TrainCatalogue
{
    /// <summary>
    /// Cargo capacity is split into carriages of at most this size, so 50 cargo becomes carriages
    /// of 20, 20 and 10.
    /// </summary>
    public const int FreightCarriageCapacity = 20;
    /// <summary>
    /// A design can be unlocked early only when its release is between one and this many years
    /// away.
    /// </summary>
    public const int MaximumEarlyUnlockYears = 10;
    private static readonly decimal DefaultEarlyUnlockCostRatioPerYear = 0.10m;

    /// <summary>
    /// Builds at most one passenger carriage holding the full passenger capacity, plus enough
    /// freight carriages for the cargo capacity; a type with neither yields an empty list. Each
    /// side is charged half of the yearly maintenance, so a mixed type's carriages add up to the
    /// full amount and a single-role type's add up to half.
    /// </summary>
    public static List<TrainCarriage> CreateDefaultCarriages(TrainType trainType)
    {
        var carriages = new List<TrainCarriage>();
        if (trainType.PassengerCapacity > 0)
        {
            carriages.Add(new TrainCarriage
            {
                Kind = CarriageKind.Passenger,
                Capacity = trainType.PassengerCapacity,
                MaintenancePerYear = trainType.MaintenancePerYear * 0.5m
            });
        }

        if (trainType.CargoCapacity > 0)
        {
            // Rounds up so a partial load still gets a carriage: 60 cargo gives 3 carriages, and
            // 50 gives ceil(2.5) = 3.
            var carriageCount = (int)Math.Ceiling((decimal)trainType.CargoCapacity / FreightCarriageCapacity);
            // The freight half is shared evenly, so 80 per year over 3 carriages gives about 13.33
            // each, including a partly filled last carriage.
            var maintenancePerCarriage = carriageCount > 0
                ? trainType.MaintenancePerYear * 0.5m / carriageCount
                : 0m;

            var cargoRemaining = trainType.CargoCapacity;
            for (var index = 0; index < carriageCount; index++)
            {
                // Every carriage is full except possibly the last, which takes the remainder, so
                // the capacities always sum to CargoCapacity.
                var capacity = Math.Min(FreightCarriageCapacity, cargoRemaining);
                carriages.Add(new TrainCarriage
                {
                    Kind = CarriageKind.Freight,
                    Capacity = capacity,
                    MaintenancePerYear = maintenancePerCarriage
                });
                cargoRemaining -= capacity;
            }
        }

        return carriages;
    }

    /// <summary>
    /// Builds new list and type objects on every call, so a caller can change them without
    /// affecting later calls.
    /// </summary>
    public static IReadOnlyList<TrainType> CreateDefaultTrainTypes()
    {
        return new List<TrainType>
        {
            new TrainType
            {
                Id = "1T",
                Name = "Pioneer",
                Role = TrainRole.Passenger,
                Era = TrainEra.Early,
                RangeStops = 3,
                SpeedKph = 50,
                PassengerCapacity = 20,
                CargoCapacity = 0,
                PurchaseCost = 200m,
                MaintenancePerYear = 10m,
                Generation = 1,
                AvailableFromYear = 1820,
                AvailableQuantity = 6
            },
            new TrainType
            {
                Id = "2T",
                Name = "Hauler",
                Role = TrainRole.Cargo,
                Era = TrainEra.Early,
                RangeStops = 3,
                SpeedKph = 50,
                PassengerCapacity = 0,
                CargoCapacity = 20,
                PurchaseCost = 350m,
                MaintenancePerYear = 15m,
                Generation = 1,
                AvailableFromYear = 1820,
                AvailableQuantity = 6
            },
            new TrainType
            {
                Id = "3T",
                Name = "Wayfarer",
                Role = TrainRole.Mixed,
                Era = TrainEra.Standard,
                RangeStops = 3,
                SpeedKph = 70,
                PassengerCapacity = 20,
                CargoCapacity = 20,
                PurchaseCost = 450m,
                MaintenancePerYear = 30m,
                Generation = 2,
                AvailableFromYear = 1830,
                DegradesTrainTypeIds = ["1T", "2T"],
                AvailableQuantity = 6
            },
            new TrainType
            {
                Id = "4T",
                Name = "Mainliner",
                Role = TrainRole.Mixed,
                Era = TrainEra.Standard,
                RangeStops = 4,
                SpeedKph = 80,
                PassengerCapacity = 40,
                CargoCapacity = 20,
                PurchaseCost = 750m,
                MaintenancePerYear = 50m,
                Generation = 3,
                AvailableFromYear = 1840,
                RustsTrainTypeIds = ["1T", "2T"],
                DegradesTrainTypeId = "3T",
                AvailableQuantity = 6
            },
            new TrainType
            {
                Id = "F1",
                Name = "Freight Train",
                Role = TrainRole.Freight,
                Era = TrainEra.Modern,
                RangeStops = 4,
                SpeedKph = 65,
                PassengerCapacity = 0,
                CargoCapacity = 60,
                PurchaseCost = 1250m,
                MaintenancePerYear = 80m,
                Generation = 3,
                AvailableFromYear = 1845,
                AvailableQuantity = 6
            },
            new TrainType
            {
                Id = "D",
                Name = "Diesel",
                Role = TrainRole.Mixed,
                Era = TrainEra.Diesel,
                RangeStops = 6,
                SpeedKph = 100,
                PassengerCapacity = 60,
                CargoCapacity = 20,
                PurchaseCost = 2200m,
                MaintenancePerYear = 120m,
                Generation = 4,
                AvailableFromYear = 1860,
                RustsTrainTypeId = "3T",
                DegradesTrainTypeId = "4T",
                AvailableQuantity = 6
            },
            new TrainType
            {
                Id = "E",
                Name = "Electric Express",
                Role = TrainRole.Passenger,
                Era = TrainEra.Electric,
                RangeStops = 8,
                SpeedKph = 120,
                PassengerCapacity = 80,
                CargoCapacity = 0,
                PurchaseCost = 4500m,
                MaintenancePerYear = 150m,
                Generation = 5,
                AvailableFromYear = 1880,
                RustsTrainTypeId = "4T",
                DegradesTrainTypeId = "D",
                AvailableQuantity = 6
            },
            new TrainType
            {
                Id = "EC",
                Name = "Electric Cargo",
                Role = TrainRole.Cargo,
                Era = TrainEra.Electric,
                RangeStops = 8,
                SpeedKph = 140,
                PassengerCapacity = 0,
                CargoCapacity = 80,
                PurchaseCost = 4500m,
                MaintenancePerYear = 250m,
                Generation = 5,
                AvailableFromYear = 1880,
                RustsTrainTypeId = "4T",
                DegradesTrainTypeId = "D",
                AvailableQuantity = 6
            }
        };
    }

    /// <summary>
    /// Keys ignore case, matching the case-insensitive id comparisons elsewhere; ToDictionary
    /// throws if two types share an id.
    /// </summary>
    public static Dictionary<string, TrainType> CreateDefaultLookup()
    {
        return CreateDefaultTrainTypes().ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Subtracts the non-special-edition units held by companies or listed as used trains for sale
    /// from the available total. A negative total means unlimited and returns int.MaxValue.
    /// Otherwise the result is clamped at zero: a total of 6 with 4 owned and 1 listed gives 1, and
    /// 7 counted gives 0.
    /// </summary>
    public static int GetRemainingQuantity(
        Core.GameState state,
        TrainType trainType)
    {
        var total = GetAvailableQuantity(state, trainType);
        if (total < 0) return int.MaxValue;

        var owned = state.CompanyTrains
            .Concat(state.UsedTrainsForSale)
            .Count(t => t.TrainTypeId == trainType.Id && !t.IsSpecialEdition);
        return Math.Max(0, total - owned);
    }

    /// <summary>
    /// A per-game quantity for the type id takes precedence over the type's default.
    /// </summary>
    public static int GetAvailableQuantity(
        Core.GameState state,
        TrainType trainType) => state.TrainCatalogueQuantities.GetValueOrDefault(trainType.Id, trainType.AvailableQuantity);

    public static int GetAvailableFromYear(
        Core.GameState state,
        TrainType trainType) => state.TrainAvailableFromYears.GetValueOrDefault(trainType.Id, trainType.AvailableFromYear);

    /// <summary>
    /// Considers only global triggers; company-scoped ones are ignored here.
    /// </summary>
    public static bool IsAvailable(
        Core.GameState state,
        TrainType trainType)
    {
        return IsReleased(state, trainType)
            && GetMarketStatus(state, trainType) != TrainStatus.Rusted;
    }

    public static bool IsReleased(
        Core.GameState state,
        TrainType trainType) => state.CurrentYear >= GetAvailableFromYear(state, trainType);

    /// <summary>
    /// Looks up the type of each trigger that has no company and drops triggers naming unknown
    /// types. The result is Rusted if any remaining type lists this one in its rust ids, else
    /// Degraded if any lists it in its degrade ids, else Active, so rust wins when both apply. When
    /// the scenario disables aging, the result is always Active.
    /// </summary>
    public static TrainStatus GetMarketStatus(
        Core.GameState state,
        TrainType trainType)
    {
        if (state.ScenarioDisableTrainAging)
            return TrainStatus.Active;

        var activeTriggers = state.TrainLifecycleTriggers
            .Where(trigger => !trigger.CompanyId.HasValue)
            .Select(trigger => state.TrainTypes.GetValueOrDefault(trigger.TrainTypeId))
            .Where(candidate => candidate != null)
            .Select(candidate => candidate!)
            .ToList();

        if (activeTriggers.Any(candidate => candidate.RustsTrainTypeIds.Contains(trainType.Id, StringComparer.OrdinalIgnoreCase)))
            return TrainStatus.Rusted;

        return activeTriggers.Any(candidate => candidate.DegradesTrainTypeIds.Contains(trainType.Id, StringComparer.OrdinalIgnoreCase))
            ? TrainStatus.Degraded
            : TrainStatus.Active;
    }

    /// <summary>
    /// Same rules as the global overload, but triggers scoped to this company also count, so its
    /// early-unlocked acquisitions age models only for it.
    /// </summary>
    public static TrainStatus GetMarketStatus(
        Core.GameState state,
        TrainType trainType,
        Company company)
    {
        if (state.ScenarioDisableTrainAging)
            return TrainStatus.Active;

        var activeTriggers = state.TrainLifecycleTriggers
            .Where(trigger => !trigger.CompanyId.HasValue || trigger.CompanyId == company.Id)
            .Select(trigger => state.TrainTypes.GetValueOrDefault(trigger.TrainTypeId))
            .Where(candidate => candidate != null)
            .Select(candidate => candidate!)
            .ToList();

        if (activeTriggers.Any(candidate => candidate.RustsTrainTypeIds.Contains(trainType.Id, StringComparer.OrdinalIgnoreCase)))
            return TrainStatus.Rusted;

        return activeTriggers.Any(candidate => candidate.DegradesTrainTypeIds.Contains(trainType.Id, StringComparer.OrdinalIgnoreCase))
            ? TrainStatus.Degraded
            : TrainStatus.Active;
    }

    /// <summary>
    /// A company may use a design before its public release year if it holds an early unlock for
    /// it.
    /// </summary>
    public static bool IsReleasedForCompany(Core.GameState state, Company company, TrainType trainType) =>
        IsReleased(state, trainType) || IsDesignUnlocked(state, company, trainType);

    public static bool IsDesignUnlocked(Core.GameState state, Company company, TrainType trainType) =>
        state.CompanyTrainDesignUnlocks.Any(unlock =>
            unlock.CompanyId == company.Id
            && string.Equals(unlock.TrainTypeId, trainType.Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Zero once the release year is reached, so a released type never counts as early.
    /// </summary>
    public static int GetYearsUntilRelease(Core.GameState state, TrainType trainType) =>
        Math.Max(0, GetAvailableFromYear(state, trainType) - state.CurrentYear);

    /// <summary>
    /// With a release in 1840, a company can unlock in 1832, which is 8 years early, but not in
    /// 1828, which is 12 years early.
    /// </summary>
    public static bool CanUnlockEarly(Core.GameState state, Company company, TrainType trainType)
    {
        var yearsEarly = GetYearsUntilRelease(state, trainType);
        return yearsEarly > 0
            && yearsEarly <= MaximumEarlyUnlockYears
            && !IsDesignUnlocked(state, company, trainType);
    }

    /// <summary>
    /// Multiplies a per-year price by the years still to go. The price is a per-game override if
    /// present, else 10% of the state's catalogue cost, rounded up and at least 1. A cost of 750
    /// gives 75 per year, so 3 years early costs 225, and a cost of 5 gives ceil(0.5) = 1. A
    /// released type costs 0.
    /// </summary>
    public static decimal GetEarlyUnlockCost(Core.GameState state, TrainType trainType)
    {
        var costPerYear = state.TrainEarlyUnlockCostsPerYear.GetValueOrDefault(
            trainType.Id,
            Math.Max(1m, Math.Ceiling(state.GetTrainCatalogueCost(trainType) * 0.10m)));
        return costPerYear * GetYearsUntilRelease(state, trainType);
    }

    /// <summary>
    /// Among unreleased types whose rust list names this one, picks the earliest release year, then
    /// the lowest purchase cost. Returns null when only already released types rust it.
    /// </summary>
    public static TrainType? GetRustingTrigger(Core.GameState state, TrainType trainType)
    {
        return state.TrainTypes.Values
            .Where(candidate => GetAvailableFromYear(state, candidate) > state.CurrentYear)
            .Where(candidate => candidate.RustsTrainTypeIds.Contains(trainType.Id, StringComparer.OrdinalIgnoreCase))
            .OrderBy(candidate => GetAvailableFromYear(state, candidate))
            .ThenBy(candidate => candidate.PurchaseCost)
            .FirstOrDefault();
    }

    /// <summary>
    /// A released type shows the global market status, which ignores company-scoped triggers.
    /// </summary>
    public static string GetAvailabilityText(Core.GameState state, TrainType trainType)
    {
        var year = GetAvailableFromYear(state, trainType);
        if (!IsReleased(state, trainType))
            return $"Available in {year}";
        return GetMarketStatus(state, trainType) switch
        {
            TrainStatus.Rusted => "Rusted model - no new stock",
            TrainStatus.Degraded => "Degraded model",
            _ => $"Available from {year}"
        };
    }

}
