/*
 * Runs the economy steps that advance the simulation over time. AI presidents pick rewards from
 * pending upgrade drafts, and newly available train types and factories are each announced once,
 * tracked in the `_announced…` id sets that persist between calls. On random maps, product-factory
 * opening years are spread across the campaign, and this also sets the
 * `DynamicIndustryGrowthEnabled` flag that later gates freight growth. Cities and producer
 * factories grow on staggered, hash-chosen years, and cargo prices advance once per year. A
 * seconds-based timer drives monthly contract expiry and generation, and contract messages are
 * queued on `State` and then drained.
 */
using ValteBex.Campaign;
using ValteBex.Economy;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Core;

public partial class Simulation
{
    /// <summary>
    /// Only unresolved drafts of companies whose president is a non-human player are settled;
    /// drafts without a president or with a human president stay pending. The list is snapshotted
    /// first so that selections made in the loop do not act on the live collection being
    /// enumerated.
    /// </summary>
    private void ResolveAiUpgradeDrafts()
    {
        foreach (var draft in State.PendingLegacyUpgradeDrafts.Where(candidate => !candidate.IsResolved).ToList())
        {
            var company = State.Companies.FirstOrDefault(candidate => candidate.Id == draft.CompanyId);
            if (company?.PresidentId is not { } presidentId)
            {
                continue;
            }

            var president = State.Players.FirstOrDefault(candidate => candidate.Id == presidentId);
            if (president is null || president.IsHuman)
            {
                continue;
            }

            // Picks the highest `AiDirector` score, and ties go to the lowest choice Id, so equal
            // scores always give the same pick. An empty `Choices` list yields null and the draft
            // is skipped.
            var choice = draft.Choices
                .OrderByDescending(candidate => ValteBex.Ai.AiDirector.ScoreUpgradeChoice(State, company, candidate))
                .ThenBy(candidate => candidate.Id)
                .FirstOrDefault();
            if (choice is null)
            {
                continue;
            }

            State.SelectLegacyUpgrade(draft.Id, choice.Id);
            DebugMessage?.Invoke($"{company.Name} chose contract reward: {choice.Name} ({choice.Effect}).");
        }
    }

    /// <summary>
    /// A train type is announced at most once, because the set's `Add` returns false for ids
    /// already seen. Sorting by available year, then generation, then name keeps several
    /// announcements in the same tick in chronological order.
    /// </summary>
    private void AnnounceTrainLifecycleChanges()
    {
        foreach (var trainType in State.TrainTypes.Values
                     .OrderBy(trainType => TrainCatalogue.GetAvailableFromYear(State, trainType))
                     .ThenBy(trainType => trainType.Generation)
                     .ThenBy(trainType => trainType.Name))
        {
            if (!TrainCatalogue.IsAvailable(State, trainType))
            {
                continue;
            }

            if (_announcedAvailableTrainTypeIds.Add(trainType.Id))
            {
                DebugMessage?.Invoke($"{trainType.Name} is now available from {TrainCatalogue.GetAvailableFromYear(State, trainType)}.");
            }
        }
    }

    /// <summary>
    /// A factory counts as open once `AvailableFromYear` is not after the current year. It uses the
    /// same announce-once set pattern as trains, with a separate set so factory and train ids
    /// cannot collide.
    /// </summary>
    private void AnnounceFactoryAvailability()
    {
        foreach (var factory in State.World.Factories
                     .Where(factory => factory.AvailableFromYear <= State.CurrentYear)
                     .OrderBy(factory => factory.AvailableFromYear)
                     .ThenBy(factory => factory.Name))
        {
            if (!_announcedAvailableFactoryIds.Add(factory.Id))
            {
                continue;
            }

            DebugMessage?.Invoke(factory.Name + " opened: " + factory.FormatRecipe() + ".");
        }
    }

    /// <summary>
    /// Sets the growth flag and, on random maps, reschedules when product factories open. It must
    /// run before `RunFreightEconomyGrowth`, which returns early while the flag is false.
    /// </summary>
    private void PrepareDynamicIndustryEconomy(GameScenario? scenario)
    {
        // `??` binds looser than `&&`, so the scenario rule wins whenever it yields a value.
        // Otherwise growth is on only when the world has a generation seed and there is no
        // scenario or its map is random.
        State.DynamicIndustryGrowthEnabled = scenario?.Rules.DynamicIndustryGrowthEnabled
            ?? State.World.GenerationSeed.HasValue && (scenario is null || scenario.Map.Kind == ScenarioMapKind.Random);
        if (!State.DynamicIndustryGrowthEnabled)
        {
            return;
        }

        // Fixed-map scenarios keep their authored opening years even when growth is enabled.
        if (scenario is not null && scenario.Map.Kind != ScenarioMapKind.Random)
        {
            return;
        }

        // Sorting by map coordinates and then name makes the opening schedule deterministic for a
        // given map.
        var productFactories = State.World.Factories
            .Where(factory => factory.OutputResource == ResourceType.Products)
            .OrderBy(factory => factory.Location.Q)
            .ThenBy(factory => factory.Location.R)
            .ThenBy(factory => factory.Name)
            .ToList();
        if (productFactories.Count == 0)
        {
            return;
        }

        // Openings are spread evenly from two years after the start to a cutoff before the end.
        // Example with 1900–2000: the first year is 1902, and the last is 2000 − max(3, 10) =
        // 1990. For four factories, the indexes give 1902, 1902 + round(88/3) = 1931, 1961 and
        // 1990. The `Count <= 1` branch avoids dividing by zero.
        var firstOpeningYear = State.StartingYear + 2;
        var lastOpeningYear = State.EndYear - Math.Max(3, (State.EndYear - State.StartingYear) / 10);
        for (var index = 0; index < productFactories.Count; index++)
        {
            productFactories[index].AvailableFromYear = productFactories.Count <= 1
                ? firstOpeningYear
                : firstOpeningYear + (int)Math.Round((lastOpeningYear - firstOpeningYear) * index / (double)(productFactories.Count - 1));
        }

        // This runs after the schedule so its earlier openings override the spread years.
        ProtectScenarioCargoChain(productFactories);
    }

    /// <summary>
    /// Only a deliver-cargo-by-year victory with a named resource is affected. It makes sure the
    /// cargo, or for Products the factory's two inputs, can be produced from the start. `.First()`
    /// cannot fail here because the caller returned on an empty list.
    /// </summary>
    private void ProtectScenarioCargoChain(IReadOnlyCollection<Factory> productFactories)
    {
        if (State.VictoryCondition.Type != ScenarioVictoryConditionType.DeliverCargoByYear
            || State.VictoryCondition.Resource is not { } resource)
        {
            return;
        }

        if (resource == ResourceType.Products)
        {
            var firstProduct = productFactories
                .OrderBy(factory => factory.AvailableFromYear)
                .ThenBy(factory => factory.Location.Q)
                .ThenBy(factory => factory.Location.R)
                .First();
            firstProduct.AvailableFromYear = State.StartingYear + 2;
            OpenSupportingFactory(firstProduct.PrimaryInput, State.StartingYear);
            OpenSupportingFactory(firstProduct.SecondaryInput, State.StartingYear);
            return;
        }

        OpenSupportingFactory(resource, State.StartingYear);
    }

    /// <summary>
    /// Nothing changes when any city already supplies the resource. Otherwise the
    /// earliest-scheduled factory making it is pulled forward to no later than max(StartingYear,
    /// availableByYear), and `Math.Min` means it is never delayed. Its own inputs are then opened
    /// recursively, until each input is supplied by a city or no factory produces it.
    /// </summary>
    private void OpenSupportingFactory(ResourceType resource, int availableByYear)
    {
        if (State.World.Cities.Any(city => city.Supply[resource] > 0))
        {
            return;
        }

        var supportingFactory = State.World.Factories
            .Where(factory => factory.OutputResource == resource)
            .OrderBy(factory => factory.AvailableFromYear)
            .ThenBy(factory => factory.Location.Q)
            .ThenBy(factory => factory.Location.R)
            .FirstOrDefault();
        if (supportingFactory is null)
        {
            return;
        }

        supportingFactory.AvailableFromYear = Math.Min(supportingFactory.AvailableFromYear, Math.Max(State.StartingYear, availableByYear));
        OpenSupportingFactory(supportingFactory.PrimaryInput, availableByYear);
        OpenSupportingFactory(supportingFactory.SecondaryInput, availableByYear);
    }

    /// <summary>
    /// Only cities counted as serviced are offered growth, and `ShouldCityGrow` makes the final
    /// decision. Name order keeps growth and its messages deterministic.
    /// </summary>
    private void RunCityGrowth()
    {
        var servedCounts = GetServicedCityCounts();
        foreach (var city in State.World.Cities.OrderBy(city => city.Name))
        {
            if (!servedCounts.TryGetValue(city.Id, out var servedCount) || servedCount <= 0)
            {
                continue;
            }

            if (!ShouldCityGrow(city, servedCount))
            {
                continue;
            }

            GrowCity(city, servedCount);
        }
    }

    private void RunFreightEconomyGrowth()
    {
        if (!State.DynamicIndustryGrowthEnabled)
        {
            return;
        }

        // Nothing grows in the starting year, and a current year before the start is treated the
        // same way.
        var elapsedYears = State.CurrentYear - State.StartingYear;
        if (elapsedYears <= 0)
        {
            return;
        }

        var servedCounts = GetServicedCityCounts();
        var changedCities = new List<string>();
        var growthResources = new[]
        {
            ResourceType.Goods,
            ResourceType.Coal,
            ResourceType.Oil,
            ResourceType.Steel
        };
        foreach (var city in State.World.Cities.OrderBy(city => city.Name))
        {
            // Serviced cities get a 4-year supply cycle instead of 5, so they grow more often.
            var interval = servedCounts.GetValueOrDefault(city.Id) > 0 ? 4 : 5;
            // The step doubles after max(20, half the campaign) elapsed years. For 1900–2000 that
            // is from 1950; for 1900–1930, max(20, 15) gives 1920.
            var amount = elapsedYears >= Math.Max(20, (State.EndYear - State.StartingYear) / 2) ? 2 : 1;
            var changes = new List<string>();
            foreach (var resource in growthResources)
            {
                var supply = city.Supply[resource];
                // Only resources a city already supplies, below the cap of 30, can grow, so a zero
                // supply never appears through this path. The new value is capped at 30.
                if (supply > 0 && supply < 30 && IsGrowthYear(city, resource, elapsedYears, interval))
                {
                    var value = Math.Min(30, supply + amount);
                    city.AddSupply(resource, value);
                    changes.Add($"{resource} supply {supply}->{value}");
                }

                var demand = city.Demand[resource];
                // Demand rises by 1 on a fixed 6-year cycle, whether or not the city is serviced.
                if (demand > 0 && demand < 30 && IsGrowthYear(city, resource, elapsedYears, 6))
                {
                    var value = Math.Min(30, demand + 1);
                    city.AddDemand(resource, value);
                    changes.Add($"{resource} demand {demand}->{value}");
                }
            }

            if (changes.Count > 0)
            {
                changedCities.Add(city.Name + ": " + string.Join(", ", changes));
            }
        }

        // Producer growth is keyed to its market city's location and the producer's output
        // resource. It therefore falls in the same years as that city's own supply of the same
        // resource when the intervals match.
        foreach (var factory in State.World.Factories
                     .Where(factory => factory.Kind == FactoryKind.Producer)
                     .Where(factory => FactoryInvestmentService.IsOpen(State, factory, State.CurrentYear))
                     .OrderBy(factory => factory.Name))
        {
            var marketCity = FactoryInvestmentService.GetProducerMarketCity(State.World, factory);
            if (marketCity is null)
            {
                continue;
            }
            var interval = servedCounts.GetValueOrDefault(marketCity.Id) > 0 ? 4 : 5;
            var supply = factory.ProducerSupplyRate;
            // Rates of zero or below, or at the cap of 30, are left unchanged.
            if (supply <= 0 || supply >= 30 || !IsGrowthYear(marketCity, factory.OutputResource, elapsedYears, interval))
            {
                continue;
            }

            var amount = elapsedYears >= Math.Max(20, (State.EndYear - State.StartingYear) / 2) ? 2 : 1;
            var value = Math.Min(30, supply + amount);
            factory.ProducerSupplyRate = value;
            changedCities.Add($"{factory.Name}: {factory.OutputResource} supply {supply}->{value}");
        }

        foreach (var changedCity in changedCities)
        {
            DebugMessage?.Invoke("Freight economy expanded at " + changedCity + ".");
        }
    }

    /// <summary>
    /// Gives each city and resource pair a fixed phase within the interval, so growth is staggered
    /// instead of happening everywhere in the same year. Casting to uint keeps the remainder
    /// non-negative for negative hashes. Example: with interval 4 and offset 1, growth years fall
    /// at 3, 7, 11… elapsed years.
    /// </summary>
    private static bool IsGrowthYear(City city, ResourceType resource, int elapsedYears, int interval)
    {
        var hash = city.Location.Q * 73856093 ^ city.Location.R * 19349663 ^ (int)resource * 83492791;
        var offset = (int)((uint)hash % (uint)interval);
        return (elapsedYears + offset) % interval == 0;
    }

    private void RunCargoMarketYearEnd()
    {
        var changes = State.CargoMarket.AdvanceYear(State.CurrentYear);
        foreach (var change in changes)
        {
            var direction = change.NewMultiplier > change.OldMultiplier
                ? "rose"
                : "fell";
            // The movement is the multiplier difference shown as a percentage. For example, 1.10
            // to 1.25 prints "15%".
            var movement = Math.Abs(change.NewMultiplier - change.OldMultiplier) * 100m;
            DebugMessage?.Invoke(
                $"{change.Resource} market price {direction} {movement:0}% to {change.NewPricePerDistanceUnit:C2}/unit.");
        }
    }

    /// <summary>
    /// `_contractSecondsUntilCheck` accumulates time, and each `ContractCadenceSeconds` that
    /// elapses counts as one contract month. The while loop catches up several months after a long
    /// delta. `_contractMonthIndex` cycles 1..12, since (12 % 12) + 1 = 1. Expiry runs even while
    /// rules are disabled, and only generation is gated. A delta of zero or less returns without
    /// draining messages.
    /// </summary>
    private void RunPublicContracts(double deltaSeconds)
    {
        var rules = State.PublicContractRules;
        if (deltaSeconds <= 0d)
        {
            return;
        }

        _contractSecondsUntilCheck -= deltaSeconds;
        while (_contractSecondsUntilCheck <= 0d)
        {
            _contractSecondsUntilCheck += ContractCadenceSeconds;
            _contractMonthIndex = (_contractMonthIndex % 12) + 1;
            RepostExpiredPublicContracts();

            if (rules.Enabled)
            {
                TryGeneratePublicContract(_contractMonthIndex);
                TryGeneratePrivateContract(_contractMonthIndex);
            }
        }

        DrainContractMessages();
    }

    /// <summary>
    /// Expired contracts are collected into a list first so reposts can be added to the same
    /// collection inside the loop. Each one is marked expired before its branch is chosen. The
    /// checks run in order: private contracts, then a headquarters destination, then the
    /// active-tender cap, then an already-open matching tender; only when none applies is a boosted
    /// copy posted.
    /// </summary>
    private void RepostExpiredPublicContracts()
    {
        var currentYear = State.CurrentYear;
        var expiringContracts = State.PublicContracts
            .Where(contract => !contract.IsCompleted
                && !contract.ExpiredYear.HasValue
                && contract.IsExpiredAt(currentYear, _contractMonthIndex))
            .ToList();

        foreach (var contract in expiringContracts)
        {
            contract.MarkExpired(currentYear);
            if (contract.IsPrivate)
            {
                // Only auction-haulage private contracts have cargo withdrawn, and other private
                // contracts report a quantity of 0.
                var withdrawnQuantity = contract.IsAuctionHaulage
                    ? State.RemoveContractCargo(contract.Id)
                    : 0;
                State.QueueContractMessage(contract.IsAuctionHaulage
                    ? $"Haulage commission expired: {contract.Name}. {withdrawnQuantity} undelivered contract cargo was withdrawn."
                    : $"Private contract expired: {contract.Name}.");
                continue;
            }

            if (IsHeadquartersCity(contract.DestinationCityId))
            {
                var destinationName = State.World.Cities.FirstOrDefault(city => city.Id == contract.DestinationCityId)?.Name
                    ?? "the destination";
                State.QueueContractMessage(
                    $"Public contract expired: {contract.Name}. It was not reposted because {destinationName} is now a company headquarters.");
                continue;
            }

            // A negative `MaxActive` is treated as zero, which blocks every repost.
            if (State.PublicContracts.Count(active => active.IsActive(currentYear)) >= Math.Max(0, State.PublicContractRules.MaxActive))
            {
                State.QueueContractMessage($"Public contract expired: {contract.Name}. It will be reposted when tender space opens.");
                continue;
            }

            if (HasActiveContractForPair(contract.Resource, contract.DestinationCityId, currentYear))
            {
                State.QueueContractMessage($"Public contract expired: {contract.Name}. A matching tender is already open, so it was not reposted.");
                continue;
            }

            var repost = RepostContractWithBoost(contract, currentYear);
            State.PublicContracts.Add(repost);
            State.QueueContractMessage(
                $"Public contract expired: {contract.Name}. Reposted with richer reward: {FormatContractReward(repost.Reward)}.");
        }
    }

    /// <summary>
    /// Generation stops once either the yearly cap or the active cap is reached. The yearly counter
    /// in `_generatedContractsByYear` rises only when a contract is actually created.
    /// </summary>
    private void TryGeneratePublicContract(int monthIndex)
    {
        var rules = State.PublicContractRules;
        var currentYear = State.CurrentYear;
        var generatedThisYear = _generatedContractsByYear.GetValueOrDefault(currentYear);
        if (generatedThisYear >= Math.Max(0, rules.MaxPerYear))
        {
            return;
        }

        var activeCount = State.PublicContracts.Count(contract => contract.IsActive(currentYear));
        if (activeCount >= Math.Max(0, rules.MaxActive))
        {
            return;
        }

        // The minimum forces a contract when the months left cannot cover the shortfall otherwise.
        // Example: with a minimum of 3 and 1 generated, month 11 leaves 2 months for 2 missing, so
        // generation is forced. Month 10 leaves 3, so the random roll decides.
        var minimumPerYear = Math.Clamp(rules.MinPerYear, 0, Math.Max(0, rules.MaxPerYear));
        var monthsRemaining = 12 - monthIndex + 1;
        var mustGenerateThisMonth = generatedThisYear < minimumPerYear
                                    && monthsRemaining <= minimumPerYear - generatedThisYear;

        var roll = RollContractChance(currentYear, monthIndex, generatedThisYear);
        if (!mustGenerateThisMonth && roll >= Math.Clamp(rules.MonthlyAppearanceChancePercent, 0, 100))
        {
            return;
        }

        var contract = CreatePublicContract(currentYear, monthIndex, generatedThisYear);
        if (contract is null)
        {
            return;
        }

        State.PublicContracts.Add(contract);
        _generatedContractsByYear[currentYear] = generatedThisYear + 1;
        State.QueueContractMessage(
            $"Public contract posted: {contract.Name} needs {contract.TargetQuantity} {contract.Resource} by the end of {contract.ExpiresYear}.");
        DrainContractMessages();
        NotifySimulationChanged();
    }

    /// <summary>
    /// Returns 0..99 from a hash of scenario, year, month and count. `HashCode` is seeded per
    /// process, so the roll repeats within one run but not across runs.
    /// </summary>
    private int RollContractChance(int year, int monthIndex, int generatedThisYear)
    {
        return Math.Abs(HashCode.Combine(State.ScenarioId, year, monthIndex, generatedThisYear, "public-contract")) % 100;
    }

    /// <summary>
    /// Candidates are open, non-headquarters cities paired with each contract resource. A pair
    /// qualifies when the role is City or the city demands that resource, at least 12 units are
    /// feasible, and no contract exists yet for the pair. Candidates are ranked by need and then
    /// name, and one is picked by a hash index.
    /// </summary>
    private PublicContract? CreatePublicContract(int currentYear, int monthIndex, int generatedThisYear)
    {
        var rules = State.PublicContractRules;
        var durationYears = Math.Max(1, rules.DurationYears);
        var eligibleCityPairs = State.World.Cities
            .Where(city => FactoryInvestmentService.IsCityOpen(State, State.World, city, currentYear))
            .Where(city => !IsHeadquartersCity(city.Id))
            .SelectMany(city => ContractResourceTypes
                .Where(resource => city.Role == EconomicRole.City || city.Demand[resource] > 0)
                .Select(resource => new
                {
                    City = city,
                    Resource = resource,
                    Demand = GetContractNeed(city, resource),
                    FeasibleQuantity = GetFeasibleContractQuantity(resource, city.Id, durationYears)
                }))
            .Where(candidate => candidate.FeasibleQuantity >= 12)
            .Where(candidate => !HasContractForPair(candidate.Resource, candidate.City.Id))
            .OrderByDescending(candidate => candidate.Demand)
            .ThenBy(candidate => candidate.City.Name)
            .ToList();
        if (eligibleCityPairs.Count == 0)
        {
            return null;
        }

        var index = Math.Abs(HashCode.Combine(State.ScenarioId, currentYear, monthIndex, generatedThisYear, "contract-city")) % eligibleCityPairs.Count;
        var candidate = eligibleCityPairs[index];

        // Example: need 3 gives 24 units, and need 15 gives 120, clamped to 80. A feasible limit
        // of 50 then caps either to at most 50.
        var quantity = Math.Min(Math.Clamp(candidate.Demand * 8, 12, 80), candidate.FeasibleQuantity);
        var basePrice = State.CargoMarket.GetUnitPrice(candidate.Resource);
        var contractPayMultiplier = Math.Max(1m, State.PublicContractRules.CashRewardMultiplier);
        var companyRevenue = ScaleContractRevenue(quantity * basePrice * contractPayMultiplier, currentYear);
        // The bonus is 10% of revenue rounded away from zero, with a floor of 50. Revenue of 1234
        // gives 123, while 300 gives 30, which is raised to 50.
        var presidentBonus = Math.Max(50m, Math.Round(companyRevenue * 0.10m, 0, MidpointRounding.AwayFromZero));
        return new PublicContract
        {
            Name = $"{candidate.City.Name} {candidate.Resource} Tender",
            Resource = candidate.Resource,
            DestinationCityId = candidate.City.Id,
            TargetQuantity = quantity,
            CreatedYear = currentYear,
            ExpiresYear = currentYear + durationYears,
            Reward = new PublicContractReward
            {
                CompanyRevenue = companyRevenue,
                PresidentBonus = presidentBonus,
                SharePricePercent = 5m
            }
        };
    }

    /// <summary>
    /// Private offers are stored in the same `PublicContracts` collection. Their count is capped by
    /// `PrivateContractMaxAvailable`, and the hash roll is keyed on how many are currently
    /// available.
    /// </summary>
    private void TryGeneratePrivateContract(int monthIndex)
    {
        var currentYear = State.CurrentYear;
        var availablePrivateContracts = State.PublicContracts.Count(contract => contract.IsAvailablePrivate(currentYear));
        if (availablePrivateContracts >= PrivateContractMaxAvailable)
        {
            return;
        }

        var roll = Math.Abs(HashCode.Combine(State.ScenarioId, currentYear, monthIndex, availablePrivateContracts, "private-contract")) % 100;
        if (roll >= PrivateContractMonthlyAppearanceChancePercent)
        {
            return;
        }

        var contract = CreatePrivateContract(currentYear, monthIndex, availablePrivateContracts);
        if (contract is null)
        {
            return;
        }

        State.PublicContracts.Add(contract);
        State.QueueContractMessage($"Private contract offered: {contract.Name} can be secured for {contract.SecuringCost:C0}.");
        DrainContractMessages();
        NotifySimulationChanged();
    }
}
