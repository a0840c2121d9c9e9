/*
 * Places generated producers away from settlements, loads saved games, builds AI opponent lists
 * and runs the yearly revenue cycle for the Simulation. Producer relocation runs a breadth-first
 * search out to six hexes around the producer. It ranks the free candidates by a seeded preferred
 * distance and a seeded hash, so the same seed and producer give the same spot. LoadGame swaps in
 * the new State, then rebuilds the transient counters and services that depend on it.
 * RunRevenueCycle records each company's costs first, snapshots an annual report, settles revenue,
 * and then fills in the report's closing figures.
 */
using ValteBex.Ai;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Requests;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;


namespace ValteBex.Core;

public partial class Simulation
{
    /// <summary>
    /// Moves a producer that sits on a city hex to a nearby buildable hex. The hex must keep clear
    /// of every town and of other occupied sites. Route stops that point at the factory are moved
    /// with it.
    /// </summary>
    private void MoveGeneratedIndustryOffCityHex(Factory producer, bool allowCityHexFallback = false)
    {
        // Only a city hex triggers a move; a producer sharing a hex with another factory,
        // warehouse or station stays where it is.
        if (State.World.Cities.All(city => city.Location != producer.Location))
            return;

        var origin = producer.Location;
        // The producer itself is left out of the factory list, so its own location is not counted
        // as occupied by another factory.
        var cityHexes = State.World.Cities
            .Select(city => city.Location)
            .Concat(State.World.Factories.Where(factory => factory.Id != producer.Id).Select(factory => factory.Location))
            .Concat(State.Warehouses.Select(warehouse => warehouse.Location))
            .Concat(State.Stations.Select(station => station.Location))
            .ToHashSet();
        var visited = new HashSet<HexCoordinate> { origin };
        // The origin is marked visited up front, and the search starts from its neighbours at
        // distance 1.
        var queue = new Queue<(HexCoordinate Coordinate, int Distance)>(origin.GetNeighbours().Select(coordinate => (coordinate, 1)));
        var candidates = new List<(HexCoordinate Coordinate, int Distance)>();
        // When the world has no generation seed, the AI decision seed is used instead, so
        // placement stays deterministic.
        var placementSeed = GetProducerPlacementSeed(State.World.GenerationSeed ?? State.AiDecisionSeed, producer, origin);
        // Gives a preferred distance of 3 to 6. For example, a seed of -10 gives abs 10 % 4 = 2,
        // so 5. Widening to long keeps Math.Abs from overflowing on int.MinValue.
        var preferredDistance = 3 + (int)(Math.Abs((long)placementSeed) % 4);

        while (queue.Count > 0)
        {
            var (candidate, distance) = queue.Dequeue();
            // A hex can be enqueued more than once before it is visited, so a failed Add skips the
            // duplicate. Coordinates outside the map are dropped and are not expanded.
            if (!visited.Add(candidate) || !State.World.Hexes.TryGetValue(candidate, out var hex))
                continue;

            // A candidate must be at least 3 steps out, unoccupied, at least the minimum cube
            // distance from every city, and able to carry track.
            if (distance >= 3 && !cityHexes.Contains(candidate) && State.World.Cities.All(city => GetGeneratedIndustryHexDistance(city.Location, candidate) >= MinimumGeneratedIndustryCityDistance) && State.World.CanBuildTrackThrough(hex))
                candidates.Add((candidate, distance));

            // Expansion stops at distance 6, which bounds the search to a radius-6 area.
            if (distance >= 6)
                continue;
            foreach (var neighbour in candidate.GetNeighbours())
                if (!visited.Contains(neighbour))
                    queue.Enqueue((neighbour, distance + 1));
        }

        // The candidate closest to the preferred distance wins. Ties are broken by a seeded hash
        // of the coordinate rather than by queue order.
        var replacement = candidates.OrderBy(candidate => Math.Abs(candidate.Distance - preferredDistance))
            .ThenBy(candidate => GetProducerCandidateOrder(placementSeed, candidate.Coordinate))
            .Select(candidate => (HexCoordinate?)candidate.Coordinate)
            .FirstOrDefault();
        if (replacement is null)
        {
            // On an empty map, or when the caller allows it, the producer keeps its city hex
            // instead of raising an error.
            if (State.World.Hexes.Count == 0 || allowCityHexFallback)
                return;
            throw new InvalidOperationException($"No playable hex with town clearance is available for {producer.Name}.");
        }

        var coordinate = replacement.Value;
        producer.Location = coordinate;
        State.World.TouchVisuals();
        // Existing route stops bound to this factory by id get the new location, so routes keep
        // pointing at the producer.
        foreach (var stop in State.TrainRoutes.SelectMany(route => route.Stops).Where(stop => stop.FactoryId == producer.Id))
            stop.Location = coordinate;
    }

    /// <summary>
    /// Combines the seed, origin coordinates and output resource by XOR of prime products
    /// (multiplication binds before ^). It then folds in each name character as hash*31+char.
    /// Producers with the same location but different names therefore get different seeds.
    /// </summary>
    private static int GetProducerPlacementSeed(int seed, Factory producer, HexCoordinate origin)
    {
        var hash = seed * 397 ^ origin.Q * 73856093 ^ origin.R * 19349663 ^ (int)producer.OutputResource * 83492791;
        var name = producer.Name;
        for (var index = 0; index < name.Length; index++)
        {
            var character = name[index];
            hash = hash * 31 + character;
        }
        return hash;
    }

    /// <summary>
    /// Tie-break key for candidates at an equally good distance; it depends only on the seed and
    /// the coordinate.
    /// </summary>
    private static int GetProducerCandidateOrder(int seed, HexCoordinate coordinate) =>
        seed * 486187739 ^ coordinate.Q * 73856093 ^ coordinate.R * 19349663;

    /// <summary>
    /// Hex distance in cube coordinates is the largest absolute axis difference. For example, cube
    /// (0,0,0) to (2,-1,-1) gives 2.
    /// </summary>
    private static int GetGeneratedIndustryHexDistance(HexCoordinate first, HexCoordinate second)
    {
        var (q, r, s) = WorldRandomGenerator.ToCube(first);
        var (otherQ, otherR, otherS) = WorldRandomGenerator.ToCube(second);
        return Math.Max(Math.Abs(q - otherQ), Math.Max(Math.Abs(r - otherR), Math.Abs(s - otherS)));
    }

    /// <summary>
    /// Only three role/resource pairs count as native sites; every other combination returns false.
    /// </summary>
    private static bool IsNativeProducerSite(City city, ResourceType resource) => (city.Role, resource) switch
    {
        (EconomicRole.Coalfield, ResourceType.Coal) => true,
        (EconomicRole.Oilfield, ResourceType.Oil) => true,
        (EconomicRole.Steelworks, ResourceType.Steel) => true,
        _ => false
    };

    /// <summary>
    /// Matches any scenario id ending in "-tutorial", ignoring case.
    /// </summary>
    private bool UsesAuthoredTutorialEconomy() =>
        State.ScenarioId.EndsWith("-tutorial", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reserve is population plus 4 for coal or oil, plus 3 for steel, or just population
    /// otherwise, with a floor of 1. The rate is reserve times 1.5 rounded up. For example, a coal
    /// town of 5 gives 9, then 13.5, then 14.
    /// </summary>
    private static int GetDefaultProducerSupplyRate(City city, ResourceType resource)
    {
        var reserve = resource switch
        {
            ResourceType.Coal or ResourceType.Oil => Math.Max(1, city.Population + 4),
            ResourceType.Steel => Math.Max(1, city.Population + 3),
            _ => Math.Max(1, city.Population)
        };

        return (int)Math.Ceiling(reserve * 1.5m);
    }

    /// <summary>
    /// A location name that already contains a matching term is kept as is. The match is a
    /// substring test, so "Blackpit" stays unchanged for coal.
    /// </summary>
    private static string GetProducerName(string locationName, ResourceType resource)
    {
        var terms = resource switch
        {
            ResourceType.Coal => new[] { "mine", "colliery", "pit" },
            ResourceType.Oil => new[] { "oil", "refinery", "well", "works" },
            _ => new[] { "steel", "mill", "foundry", "works" }
        };
        if (terms.Any(term => locationName.Contains(term, StringComparison.OrdinalIgnoreCase)))
            return locationName;
        return resource switch
        {
            ResourceType.Coal => $"{locationName} Colliery",
            ResourceType.Oil => $"{locationName} Oil Works",
            _ => $"{locationName} Steel Works"
        };
    }

    public void LoadGame(GameState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Planning is cleared before State is replaced so that no AI plan built against the old
        // game survives the load.
        AiDirector.ClearPlanning(this);
        State = state;
        foreach (var city in State.World.Cities)
            city.UpdateMarketAvailability(State.CurrentYear);
        // Scheduled port returns are paid on load; listeners are notified here only if something
        // was paid.
        if (PortInvestmentService.PayScheduledReturns(State))
            NotifySimulationChanged();

        // Renames the shipyard in this scenario and updates the production race target to the same
        // new name, so the victory condition still finds the factory.
        if (State.ScenarioId == "last-harbour" && State.VictoryCondition.ProductionRace is { Factory: "Highwater Shipyard" } race)
        {
            foreach (var factory in State.World.Factories.Where(factory => factory.Name == "Highwater Shipyard"))
                factory.Name = "Highwater Engineering Works";
            race.Factory = "Highwater Engineering Works";
        }

        // Saves without request state get a fresh instance.
        State.Requests ??= new RailwayRequestState();
        // The |= can set the flag for seeded sandbox worlds but never clears a value already true
        // in the save.
        State.SeparateGeneratedProducerSettlementNames |=
            State.ScenarioId == "sandbox" && State.World.GenerationSeed.HasValue;
        State.InitializePassengerPools();
        PrepareIndustrialProducers();
        ResetAiTurnSchedule(false);
        // Contract and insolvency checks resume after 5 seconds rather than firing at once on
        // load.
        _contractSecondsUntilCheck = 5;
        _insolvencySecondsUntilCheck = 5;
        // Month index counts whole years since the start. For example, 1852 with a start of 1850
        // gives 24; it is clamped at 0 if the current year is before the start.
        _contractMonthIndex = Math.Max(0, (State.CurrentYear - State.StartingYear) * 12);
        _nextAiPlayerIndex = 0;

        _generatedContractsByYear.Clear();
        // Rebuilds the per-year contract counts from the loaded contracts, since the counter
        // dictionary is not taken from the save.
        foreach (var group in State.PublicContracts.GroupBy(contract => contract.CreatedYear))
            _generatedContractsByYear[group.Key] = group.Count();

        _announcedAvailableTrainTypeIds.Clear();
        _announcedAvailableFactoryIds.Clear();

        _queuedLegacyDecadeDraftYears.Clear();
        // Services are initialized after producers are prepared, so they see the final factory
        // set.
        FactoryInvestmentService.Initialize(State, true);
        PortInvestmentService.EnsureListings(State);
        TrainLifecycleService.ApplyPurchasedTrainChanges(State);
        NotifySimulationChanged();
    }

    /// <summary>
    /// Lazy iterator: configured opponents come first, then fallback names fill the remaining
    /// slots. The total is clamped to 1..8 players, so there are 0 to 7 AI slots.
    /// </summary>
    private static IEnumerable<ScenarioAiOpponent> GetScenarioAiOpponents(ScenarioPlayerSetup players)
    {
        var totalPlayers = Math.Clamp(players.Count, 1, 8);
        var aiSlots = Math.Max(0, totalPlayers - 1);
        string[] defaultNames = ["Alice", "Bob", "Charlie", "Dana", "Eli", "Fran", "Grace"];
        AiPersonality[] defaultPersonalities =
        [
            AiPersonality.PassengerMagnate,
            AiPersonality.FreightBaron,
            AiPersonality.ContractAgent,
            AiPersonality.TrackEngineer,
            AiPersonality.ShareMogul
        ];

        // Blank names are dropped, names are trimmed, difficulty is clamped and a negative cash
        // bonus becomes zero. Duplicate configured names are not removed.
        var configured = players.AiOpponents
            .Where(opponent => !string.IsNullOrWhiteSpace(opponent.Name))
            .Select(opponent => new ScenarioAiOpponent
            {
                Name = opponent.Name.Trim(),
                Personality = opponent.Personality,
                Difficulty = ClampDifficulty(opponent.Difficulty),
                StartingCashBonus = Math.Max(decimal.Zero, opponent.StartingCashBonus)
            })
            .ToList();

        // Fallback names are supplied names then the built-in list, deduplicated
        // case-insensitively and excluding any configured name. The query runs only when
        // enumerated below.
        var fallbackNames = players.AiNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Concat(defaultNames)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(name => configured.All(opponent => !string.Equals(opponent.Name, name, StringComparison.OrdinalIgnoreCase)));

        foreach (var opponent in configured.Take(aiSlots))
            yield return opponent;

        // For example, 4 players give 3 slots; with 1 configured opponent, 2 fallback opponents
        // follow.
        var remainingSlots = aiSlots - configured.Count;
        if (remainingSlots <= 0)
            yield break;

        var index = 0;
        foreach (var name in fallbackNames.Take(remainingSlots))
        {
            // Personalities cycle through the five defaults by fallback position only, so the
            // sixth fallback opponent reuses the first personality.
            yield return new ScenarioAiOpponent
            {
                Name = name,
                Personality = defaultPersonalities[index % defaultPersonalities.Length],
                Difficulty = GetDefaultAiDifficulty(name)
            };
            index++;
        }
    }

    /// <summary>
    /// Matches trimmed, lower-cased names; any unlisted name gets Engineer.
    /// </summary>
    private static AiDifficulty GetDefaultAiDifficulty(string name) => name.Trim().ToLowerInvariant() switch
    {
        "alice" => AiDifficulty.Porter,
        "bob" => AiDifficulty.Engineer,
        "charlie" => AiDifficulty.Railmaster,
        "martha switch" => AiDifficulty.Porter,
        "brunel black" => AiDifficulty.Engineer,
        "ada signal" => AiDifficulty.Railmaster,
        _ => AiDifficulty.Engineer
    };

    private static AiDifficulty ClampDifficulty(AiDifficulty difficulty)
    {
        // Casts through int so that out-of-range enum values are pulled to the nearest of 1..5.
        var value = Math.Clamp((int)difficulty, 1, 5);
        return (AiDifficulty)value;
    }

    private void RunRevenueCycle()
    {
        // Costs are recorded before the report is created so that the report's OperatingCosts
        // include them. Settlement runs after, and only the closing fields reflect it.
        foreach (var company in State.Companies)
        {
            RecordCompanyAdministrationCost(company);
            RecordCompanyWarehouseMaintenanceCost(company);
            RecordCompanyParkedTrainMaintenanceCost(company);
            var annualReport = CreateCompanyAnnualReport(company);
            if (company.OperatingCosts > decimal.Zero && TryGetCompanyMarkerLocation(company, out var location))
            {
                // The expense marker is placed only for companies with a headquarters city that
                // still exists.
                State.PendingMoneyMarkers.Add(new MoneyMarker(
                    company.Id,
                    location,
                    -company.OperatingCosts,
                    MoneyMarkerKind.OperatingExpense));
            }
            SettleCompanyOperatingRevenue(company);
            annualReport.ClosingTreasury = company.Treasury;
            annualReport.ClosingUnitPrice = company.UnitPrice;
            // Removing any report for the same company and year first keeps at most one report per
            // company and year if the cycle reruns.
            State.CompanyAnnualReports.RemoveAll(report =>
                report.CompanyId == company.Id && report.Year == annualReport.Year);
            State.CompanyAnnualReports.Add(annualReport);
        }
    }

    /// <summary>
    /// Builds the report from the current revenue and cost totals, before settlement. The year is
    /// the previous year, but never earlier than the starting year.
    /// </summary>
    private CompanyAnnualReport CreateCompanyAnnualReport(Company company)
    {
        var profit = company.OperatingRevenue;
        // Dividends apply only to positive profit for solvent companies, rounded away from zero.
        // For example, 1,000 at a ratio of 0.35 gives 350.
        var dividend = profit > decimal.Zero && !company.IsInsolvent
            ? decimal.Round(profit * company.DividendPayoutRatio, 0, MidpointRounding.AwayFromZero)
            : decimal.Zero;
        var cargo = CargoPortfolioService.BuildForCompany(State, company.Id);
        var companyId = company.Id;
        var trains = State.CompanyTrains.Where(train => train.CompanyId == companyId).ToList();
        var track = State.World.Edges.Where(edge => edge.OwnerCompanyId == companyId).ToList();
        var stations = State.Stations.Where(station => station.OwnerCompanyId == companyId).ToList();
        var warehouses = State.Warehouses.Where(warehouse => warehouse.CompanyId == companyId).ToList();
        var factories = State.World.Factories.Where(factory => factory.CompanyInventories.ContainsKey(companyId)).ToList();
        // Station value is 150 plus the upgrade costs already paid for its level. Factory
        // investment counts 500 per inventory level above 1. Track hexes are the distinct
        // endpoints of owned edges.
        return new CompanyAnnualReport
        {
            CompanyId = companyId,
            CompanyName = company.Name,
            Year = Math.Max(State.StartingYear, State.CurrentYear - 1),
            GrossOperatingRevenue = company.GrossOperatingRevenue,
            PassengerAndOtherRevenue = Math.Max(decimal.Zero, company.GrossOperatingRevenue - company.CommoditySalesRevenue),
            CommoditySalesRevenue = company.CommoditySalesRevenue,
            FactoryInvestmentIncome = company.FactoryInvestmentIncome,
            CargoPurchaseCosts = company.CargoPurchaseCosts,
            OperatingCosts = company.OperatingCosts,
            OperatingProfit = profit,
            DividendDeclared = dividend,
            RetainedProfit = profit - dividend + company.FactoryInvestmentIncome,
            EstimatedCargoInventoryValue = cargo.EstimatedMarketValue,
            EstimatedRollingStockValue = trains.Sum(EstimateTrainValue),
            EstimatedTrackValue = track.Sum(EstimateTrackValue),
            EstimatedStationValue = stations.Sum(station => 150m + station.Level switch
            {
                >= 3 => StationRules.GetUpgradeCost(1) + StationRules.GetUpgradeCost(2),
                2 => StationRules.GetUpgradeCost(1),
                _ => decimal.Zero
            }),
            EstimatedWarehouseValue = warehouses.Count * 1_000m,
            EstimatedFactoryInvestment = factories.Sum(factory => Math.Max(0, factory.GetInventory(companyId).Level - 1) * 500m),
            OpeningUnitPrice = company.UnitPrice,
            ClosingUnitPrice = company.UnitPrice,
            IssuedShares = company.IssuedUnits,
            OperationsLevel = company.Operations,
            TrackHexes = track.SelectMany(edge => new[] { edge.A, edge.B }).Distinct().Count(),
            TrainCount = trains.Count,
            ActiveServices = State.CountActiveServices(companyId),
            RouteCount = State.TrainRoutes.Count(route => route.CompanyId == companyId),
            StationCount = stations.Count,
            WarehouseCount = warehouses.Count,
            FactoryAccounts = factories.Count
        };
    }

    private decimal EstimateTrainValue(CompanyTrain train)
    {
        // Trains whose type is not in the catalogue are valued at zero.
        if (!State.TrainTypes.TryGetValue(train.TrainTypeId, out var trainType))
            return decimal.Zero;
        var conditionFactor = train.Status switch
        {
            TrainStatus.Degraded => 0.6m,
            TrainStatus.Rusted => 0.3m,
            _ => 1m
        };
        // For example, a Rusted train costing 10,000 is valued at 3,000.
        return decimal.Round(trainType.PurchaseCost * conditionFactor, 0, MidpointRounding.AwayFromZero);
    }

    private static decimal EstimateTrackValue(MapEdge edge)
    {
        var structureCost = edge.TrackStructure switch
        {
            TrackStructureType.Tunnel => 1_000m,
            TrackStructureType.MajorBridge => 750m,
            _ => decimal.Zero
        };
        var capacityFactor = edge.TrackCapacity == TrackCapacity.Double ? 1.5m : 1m;
        // The structure surcharge is added before the capacity factor. For example, a build cost
        // of 200 plus a tunnel on double track gives (200+1,000)*1.5 = 1,800.
        return (edge.BuildCost + structureCost) * capacityFactor;
    }

    private bool TryGetCompanyMarkerLocation(Company company, out HexCoordinate location)
    {
        // Location is set first so it has a defined value on both false paths: no headquarters, or
        // a headquarters city that is missing.
        location = default;
        if (company.HeadquartersCityId is not { } headquartersCityId)
            return false;
        var city = State.World.Cities.FirstOrDefault(city => city.Id == headquartersCityId);
        if (city is null)
            return false;
        location = city.Location;
        return true;
    }

    private void RecordCompanyAdministrationCost(Company company)
    {
        var administrationCost = State.CalculateCompanyAdministrationCost(company);
        // A zero or negative cost is skipped, so it is neither recorded nor logged.
        if (administrationCost <= decimal.Zero)
            return;

        company.RecordOperatingCost(administrationCost);
        DebugMessage?.Invoke($"{company.Name} administration cost: {administrationCost:C0}.");
    }

    private void RecordCompanyWarehouseMaintenanceCost(Company company)
    {
        var warehouseMaintenanceCost = State.CalculateCompanyWarehouseMaintenanceCost(company);
        // As with administration, a zero or negative maintenance cost leaves operating costs
        // unchanged.
        if (warehouseMaintenanceCost <= decimal.Zero)
            return;

        company.RecordOperatingCost(warehouseMaintenanceCost);
        DebugMessage?.Invoke($"{company.Name} warehouse maintenance: {warehouseMaintenanceCost:C0}.");
    }

}
