/*
 * Sets up the economy and players when a game or a menu preview starts. StartNewGame clears the
 * shared State, configures the scenario and world, and runs the producer preparation steps. It
 * then seats the human and AI players and finishes with announcements, a "Start" financial
 * snapshot and a change notification. The producer steps must run in this order:
 * PrepareIndustrialProducers, then EnsureMinimumOpenProducersAtStart, then
 * PrepareDynamicIndustryEconomy, then FactoryInvestmentService.Initialize. PrepareWorldForPreview
 * runs the same sequence on a throwaway Simulation, so the world it is given is changed in place.
 * Producer opening order and fallback city choice come from the world's generation seed, so the
 * same seed gives the same layout.
 */
using System.Collections.Concurrent;
using System.Text.Json;

using ValteBex.Ai;
using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Economy;
using ValteBex.News;
using ValteBex.Requests;
using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.Core;

public partial class Simulation
{
    private const int MinimumGeneratedIndustryCityDistance = 3;
    /// <summary>
    /// AiDecisionCheckSeconds and ContractCadenceSeconds set the starting countdowns that
    /// StartNewGame gives the AI, contract and insolvency timers.
    /// </summary>
    private const double AiMonthSeconds = 5d;
    private const double AiDecisionCheckSeconds = 2.5;
    private const double ContractCadenceSeconds = 5d;
    private const int PrivateContractMaxAvailable = 3;
    private const int PrivateContractMonthlyAppearanceChancePercent = 24;
    private const int PrivateContractOfferDurationYears = 3;
    /// <summary>
    /// Reset to zero in StartNewGame together with _nextAiPlayerIndex, so a new game starts its
    /// contract months and AI turn order from the beginning.
    /// </summary>
    private int _contractMonthIndex;
    private int _nextAiPlayerIndex;
    private int _notificationBatchDepth;
    private bool _notificationPending;
    public bool EnableAiPlayers { get; set; }
    public event Action? SimulationTick;
    public event Action? SimulationChanged;
    public event Action<NewsIssue>? NewsIssueGenerated;
    public event Action<ScenarioRegionRevealNotice>? ScenarioRegionsRevealed;
    public event Action<int>? YearEnded;
    public event Action<AuctionLotResult>? AuctionLotResolved;
    public event Action<CompanyInsolvencyNotice>? CompanyInsolvencyNoticeRaised;
    public event Action<PlayerInsolvencyNotice>? PlayerInsolvencyNoticeRaised;
    public event Action<StationFeePayment>? StationFeePaid;
    public event Action<MoneyMarker>? MoneyMarkerRaised;

    /// <summary>
    /// Prepares a world for menu previews without turning it into a running game.
    /// </summary>
    public static World.World PrepareWorldForPreview(World.World world, GameScenario? scenario)
    {
        // A throwaway Simulation only exists to reuse the instance setup methods, which all work
        // on State. The world passed in is the object that gets changed and returned.
        ArgumentNullException.ThrowIfNull(world);

        var preview = new Simulation();
        var rules = scenario?.Rules ?? new ScenarioRules();
        preview.State.World = world;
        // The preview passes a null script, so no scenario script is configured.
        preview.State.ConfigureScenario(scenario?.Id ?? "sandbox", scenario?.Name ?? "Sandbox", scenario?.Victory ?? new ScenarioVictoryCondition(), rules.StartingYear, rules.EndYear, rules.PublicContracts, scenario?.DifficultyRating ?? 0, null, rules);
        preview.State.SeparateGeneratedProducerSettlementNames = scenario is null || scenario.Map.Kind == ScenarioMapKind.Random;
        preview.State.RequireProcessorFactoryProspectuses = true;
        preview.State.InitialFactoryProspectusesSpread = false;
        preview.PrepareIndustrialProducers();
        preview.EnsureMinimumOpenProducersAtStart(rules.MinimumOpenProducersAtStart);
        preview.PrepareDynamicIndustryEconomy(scenario);
        FactoryInvestmentService.Initialize(preview.State, tryOpenDueProposals: true);
        foreach (var city in world.Cities) city.UpdateMarketAvailability(preview.State.CurrentYear);
        return world;
    }

    public void StartNewGame(World.World? world = null, string humanPlayerName = "Dave")
        => StartNewGame(world, humanPlayerName, (GameScenario?)null, false);

    public void StartNewGame(World.World? world, string humanPlayerName, GameScenario? scenario)
        => StartNewGame(world, humanPlayerName, scenario, false);

    /// <summary>
    /// State is reused between games, so every collection and sub-state from an earlier game is
    /// cleared or replaced before the new one is configured. AI planning is cleared first.
    /// </summary>
    public void StartNewGame(World.World? world, string humanPlayerName, GameScenario? scenario, bool roguelikeCampaign, LegacyCompanyProfile? legacyCompanyProfile = null, bool scenarioScriptEnabled = true)
    {
        AiDirector.ClearPlanning(this);
        State.Players.Clear();
        State.Companies.Clear();
        State.EquityPositions.Clear();
        State.CompanyTrains.Clear();
        State.UsedTrainsForSale.Clear();
        State.TrainServices.Clear();
        State.TrainRoutes.Clear();
        State.FinancialHistory.Clear();
        State.StockTradingHistory.Clear();
        State.StockDividends.Clear();
        State.PortInvestments.Clear();
        State.PersonalDividendPayments.Clear();
        State.CompanyAnnualReports.Clear();
        State.NewsIssues.Clear();
        State.Warehouses.Clear();
        State.Stations.Clear();
        State.PublicContracts.Clear();
        State.PendingContractMessages.Clear();
        State.PendingStationMessages.Clear();
        State.PendingStationFeeNotifications.Clear();
        State.PendingMoneyMarkers.Clear();
        State.PendingLegacyUpgradeDrafts.Clear();
        State.FactoryInvestments = new FactoryInvestmentState();
        State.Requests = new RailwayRequestState();
        State.CompanyMerger = new CompanyMergerState();
        State.CargoMarket.Reset();
        var rules = scenario?.Rules ?? new ScenarioRules();
        State.AdvisorModeEnabled = rules.AdvisorModeEnabled;
        // Without a scenario, three AI opponents with default names are set up.
        var playerSetup = scenario?.Players ?? new ScenarioPlayerSetup
        {
            AiNames = ["Alice", "Bob", "Charlie"]
        };
        var victory = scenario?.Victory ?? new ScenarioVictoryCondition();
        State.ConfigureScenario(
            scenario?.Id ?? "sandbox",
            scenario?.Name ?? "Sandbox",
            victory,
            rules.StartingYear,
            rules.EndYear,
            rules.PublicContracts,
            scenario?.DifficultyRating ?? 0,
            scenario?.Script,
            rules);
        // ConfigureScenario may install the scenario's script. When scripting is turned off, the
        // script and its progress are replaced afterwards, so ScenarioScriptRuntime.Start later
        // finds no script.
        if (!scenarioScriptEnabled)
        {
            State.ScenarioScript = null;
            State.ScenarioScriptProgress = new ScenarioScriptProgress();
        }

        State.ConfigureCampaign(roguelikeCampaign, legacyCompanyProfile);

        State.AuctionHouse = new AuctionHouseState
        {
            LastPreparedYear = rules.StartingYear
        };
        State.TerritoryExpansion = new TerritoryExpansionState();
        State.ScenarioRegionalMap = new ScenarioRegionalMapState();
        State.ResetGameOver();
        State.Clock.Reset();
        // The world must be assigned before the production race check and the regional map,
        // because both read State.World.
        State.World = world ?? WorldGenerator.GenerateSmall();
        State.ProductionRace = new ScenarioProductionRaceState();
        var raceDefinition = victory.ProductionRace;
        // A production race can only start if its factory exists and is a Processor making the
        // race resource. Its destination city must be at the published location and have positive
        // demand for that resource. Otherwise the whole start fails with an exception.
        // SingleOrDefault also throws if two factories or cities share the name.
        if (raceDefinition is not null && victory.Type == ScenarioVictoryConditionType.ProductionExportRace)
        {
            var racedFactory = State.World.Factories.SingleOrDefault(factory => factory.Name == raceDefinition.Factory);
            var racedDestination = State.World.Cities.SingleOrDefault(city => city.Name == raceDefinition.DestinationCity);
            if (racedFactory?.Kind != FactoryKind.Processor || racedFactory.OutputResource != raceDefinition.Resource || racedDestination?.Location != raceDefinition.DestinationLocation || racedDestination.Demand[raceDefinition.Resource] <= 0)
                throw new InvalidOperationException("The production race needs its named processor and export buyer at the published survey location.");
            State.PendingStationMessages.Add($"{raceDefinition.Name}: every railway pursues the same requirements. First to complete them wins; net worth does not decide this race. Deliveries count automatically when the destination opens.");
        }
        ScenarioRegionalMapService.Prepare(State, scenario?.Map.RegionalLayout);

        // Market availability is refreshed for the starting year before the producer steps run.
        foreach (var startingCity in State.World.Cities)
            startingCity.UpdateMarketAvailability(State.CurrentYear);

        if (PortInvestmentService.PayScheduledReturns(State))
            NotifySimulationChanged();

        // Producer settlements are renamed and demoted only on random maps or when there is no
        // scenario, and never for the "vista-mode" scenario id.
        State.SeparateGeneratedProducerSettlementNames = (scenario is null || scenario.Map.Kind == ScenarioMapKind.Random) && !string.Equals(scenario?.Id, "vista-mode", StringComparison.Ordinal);
        State.RequireProcessorFactoryProspectuses = true;
        State.InitialFactoryProspectusesSpread = false;
        PrepareIndustrialProducers();
        EnsureMinimumOpenProducersAtStart(rules.MinimumOpenProducersAtStart);
        PrepareDynamicIndustryEconomy(scenario);
        FactoryInvestmentService.Initialize(State, tryOpenDueProposals: true);
        PortInvestmentService.EnsureListings(State);
        State.Requests ??= new RailwayRequestState();
        // A world without a generation seed gets a fresh one here, so AI decisions in that game
        // cannot be repeated.
        State.SetAiDecisionSeed(State.World.GenerationSeed ?? WorldRandomGenerator.CreateSeed());
        State.InitializePassengerPools();
        // The timers start at full cadence, so no AI, contract or insolvency check runs before the
        // first interval passes.
        _aiSecondsUntilTurn = AiDecisionCheckSeconds;
        _contractSecondsUntilCheck = ContractCadenceSeconds;
        _insolvencySecondsUntilCheck = ContractCadenceSeconds;
        _contractMonthIndex = 0;
        _nextAiPlayerIndex = 0;
        _generatedContractsByYear.Clear();
        _announcedAvailableTrainTypeIds.Clear();
        _announcedAvailableFactoryIds.Clear();
        _queuedLegacyDecadeDraftYears.Clear();

        // The human player is always added first, with a blank or whitespace-only name replaced by
        // "Dave" and any other name trimmed. AI opponents follow in roster order, and the portrait
        // index counts them from zero.
        State.Players.Add(new Player(string.IsNullOrWhiteSpace(humanPlayerName) ? "Dave" : humanPlayerName.Trim(), rules.StartingPlayerCash, isHuman: true));

        var portraitIndex = 0;
        foreach (var opponent in GetScenarioAiOpponents(playerSetup))
        {
            State.Players.Add(new Player(opponent.Name, rules.StartingPlayerCash + opponent.StartingCashBonus, isHuman: false)
            {
                AiPersonality = opponent.Personality,
                AiDifficulty = opponent.Difficulty,
                PortraitId = AiCharacterRoster.GetPortraitId(opponent.Name, portraitIndex)
            });
            portraitIndex++;
        }
        ScenarioFixedStartService.Apply(State, playerSetup.FixedStarts);
        // The train catalogue is configured after all players are added because it takes the final
        // player count.
        State.ConfigureTrainCatalogue(State.Players.Count, rules.TrainCatalogueOverrides);
        ScenarioScriptRuntime.Start(State);
        // The auction seed combines the generation seed (1 when there is none), the starting year
        // and the player count, so the same setup gives the same opening auction.
        State.OpeningCompanyAuction = rules.CompanyStartMode == CompanyStartMode.Auction
            ? OpeningCompanyAuctionService.Create(State, HashCode.Combine(State.World.GenerationSeed ?? 1, rules.StartingYear, State.Players.Count))
            : new OpeningCompanyAuctionState();
        ResetAiTurnSchedule(useOpeningDelay: true);
        AnnounceTrainLifecycleChanges();
        AnnounceFactoryAvailability();
        QueueStartingLegacyDraft();
        DebugMessage?.Invoke($"Cargo market opens: {State.CargoMarket.FormatPriceList()}.");
        DebugMessage?.Invoke($"AI decision seed: {State.AiDecisionSeed}.");
        // The "Start" financial snapshot is recorded before the first change notification, so
        // listeners already see a history entry.
        RecordFinancialHistory("Start");
        NotifySimulationChanged();
    }

    /// <summary>
    /// Marks the completed guided objective as dismissed.
    /// </summary>
    public bool DismissScenarioGuide()
    {
        // Returns false when the guide is disabled, not yet complete, or already dismissed, so
        // only the first dismissal of a completed objective does anything. After requests advance,
        // the game may end from the objective. A change notification is sent only when it does
        // not.
        var progress = State.ScenarioScriptProgress;
        if (!progress.IsEnabled || !progress.IsComplete || progress.IsDismissed) return false;
        progress.IsDismissed = true;
        RailwayRequestService.Advance(State);
        if (!TryEndGameFromScenarioObjective()) NotifySimulationChanged();
        return true;
    }

    /// <summary>
    /// For each city, coal, oil and steel are moved from the city's own supply onto a producer
    /// factory. Where the city has supply or is a native site, the producer is reused or created,
    /// and the city's supply for that resource is cleared. Authored tutorial economies skip
    /// everything after the foundry repair.
    /// </summary>
    private void PrepareIndustrialProducers()
    {
        IndustrialWebWorldProvider.RepairLegacyFoundryOverlap(State);
        if (UsesAuthoredTutorialEconomy()) return;
        NormalizeRawMaterialFactories();

        foreach (var city in State.World.Cities)
        {
            foreach (var resource in new[] { ResourceType.Coal, ResourceType.Oil, ResourceType.Steel })
            {
                var generatedSupply = city.GetSupplyRate(resource);
                var existingProducer = State.World.Factories.FirstOrDefault(factory => (factory.ProducerCityId == city.Id || factory.Location == city.Location) && factory.OutputResource == resource);
                var nativeProducerSite = IsNativeProducerSite(city, resource);
                // A new producer is only built when there is supply or a native site, so it always
                // takes the configuring branch below and gets its ProducerCityId there.
                if (generatedSupply <= 0 && existingProducer is null && !nativeProducerSite) continue;
                existingProducer ??= new Factory
                {
                    Name = GetProducerName(city.Name, resource),
                    Location = city.Location,
                    PrimaryInput = ResourceType.Passengers,
                    SecondaryInput = ResourceType.Passengers,
                    OutputResource = resource,
                    Kind = FactoryKind.Producer,
                    AvailableFromYear = State.StartingYear
                };
                // The Contains check stops a producer that was found rather than created from
                // being added a second time.
                if (!State.World.Factories.Contains(existingProducer)) State.World.Factories.Add(existingProducer);

                if (generatedSupply > 0 || nativeProducerSite)
                {
                    existingProducer.Kind = FactoryKind.Producer;
                    existingProducer.ProducerCityId = city.Id;
                    existingProducer.PrimaryInput = ResourceType.Passengers;
                    existingProducer.SecondaryInput = ResourceType.Passengers;
                    // Generated supply overrides any earlier setup. Otherwise a default rate is
                    // used only when the producer has no positive rate yet.
                    if (generatedSupply > 0)
                        existingProducer.InitializeProducerSupply(generatedSupply, city.GetSupplyPool(resource));
                    else if (!existingProducer.ProducerSupplyInitialized || existingProducer.ProducerSupplyRate <= 0)
                        existingProducer.InitializeProducerSupply(GetDefaultProducerSupplyRate(city, resource));
                    city.ClearSupply(resource);
                    MoveGeneratedIndustryOffCityHex(existingProducer, allowCityHexFallback: true);
                    NormalizeGeneratedProducerSettlement(city, resource, nativeProducerSite);
                }
                else
                {
                    // A producer with neither supply nor a native site keeps its settings, but the
                    // city's leftover supply of that resource is still cleared.
                    city.ClearSupply(resource);
                }
            }
        }

        if (State.SeparateGeneratedProducerSettlementNames)
            foreach (var factory in State.World.Factories.ToList())
            {
                var hq = State.World.Cities.FirstOrDefault(city => city.Role is EconomicRole.Industrial or EconomicRole.Agriculture && (city.Location == factory.Location || city.Name.Equals(factory.Name, StringComparison.OrdinalIgnoreCase)));
                if (hq is not null) NormalizeGeneratedProcessingSettlement(hq);
                MoveGeneratedIndustryOffCityHex(factory, allowCityHexFallback: true);
            }

        PrepareGeneratedProducerOpenings();
    }

    private void NormalizeRawMaterialFactories()
    {
        // Processors whose output is coal, steel or oil are turned into passenger-input producers.
        // One with no market city keeps that change but gets no producer city or supply.
        foreach (var factory in State.World.Factories.Where(factory => factory.Kind == FactoryKind.Processor && factory.OutputResource is ResourceType.Coal or ResourceType.Steel or ResourceType.Oil))
        {
            factory.Kind = FactoryKind.Producer;
            factory.PrimaryInput = ResourceType.Passengers;
            factory.SecondaryInput = ResourceType.Passengers;
            var city = FactoryInvestmentService.GetProducerMarketCity(State.World, factory);
            if (city is null) continue;
            factory.ProducerCityId ??= city.Id;
            if (!factory.ProducerSupplyInitialized || factory.ProducerSupplyRate <= 0)
                factory.InitializeProducerSupply(GetDefaultProducerSupplyRate(city, factory.OutputResource));
        }
    }

    private void PrepareGeneratedProducerOpenings()
    {
        // Runs only for worlds that separate producer settlements and have no factory investments
        // yet. A missing seed counts as 0.
        if (!State.SeparateGeneratedProducerSettlementNames || State.FactoryInvestments.Investments.Count > 0) return;
        var seed = State.World.GenerationSeed ?? 0;
        // seed % 10 lies between -9 and 9, so its absolute value is 0 to 9. Values 0 to 5 open no
        // producers at the start, 6 to 8 open one, and 9 opens two.
        var initialOpenings = Math.Abs(seed % 10) switch
        {
            <= 5 => 0,
            <= 8 => 1,
            _ => 2
        };
        var generated = State.World.Factories
            .Where(factory => factory.Kind == FactoryKind.Producer)
            .OrderBy(factory => GetStableProducerOrder(seed, factory))
            .ThenBy(factory => factory.Name)
            .ToList();
        initialOpenings = Math.Min(initialOpenings, generated.Count);
        // Producers open in seeded order. For example, with 1 opening and 5 producers, they become
        // available at the start year, then 4, 7, 10 and 13 years later.
        for (var i = 0; i < generated.Count; i++)
            generated[i].AvailableFromYear = i < initialOpenings ? State.StartingYear : State.StartingYear + 4 + (i - initialOpenings) * 3;
    }

    private void EnsureMinimumOpenProducersAtStart(IReadOnlyDictionary<ResourceType, int>? overrides)
    {
        if (UsesAuthoredTutorialEconomy()) return;
        foreach (var resource in new[] { ResourceType.Coal, ResourceType.Steel, ResourceType.Oil })
        {
            // Each resource needs one open producer unless an override says otherwise. Negative
            // overrides count as 0, and 0 skips the resource.
            var required = Math.Max(0, overrides?.GetValueOrDefault(resource, 1) ?? 1);
            if (required == 0) continue;
            var producers = State.World.Factories
                .Where(factory => factory.Kind == FactoryKind.Producer && factory.OutputResource == resource)
                .OrderBy(factory => factory.AvailableFromYear)
                .ThenBy(factory => factory.Name)
                .ToList();
            // The earliest-available producers are pulled forward to the start year. A later
            // opening year is never pushed further back.
            foreach (var producer in producers.Take(required))
            {
                producer.AvailableFromYear = Math.Min(producer.AvailableFromYear, State.StartingYear);
                EnsureProducerCanSupply(producer, resource);
            }
            // If there are fewer producers than required, new ones are created. For example, with
            // 1 existing and 3 required, producers are built for opening indexes 1 and 2. The loop
            // stops early if there are no cities.
            for (var openingIndex = producers.Count; openingIndex < required; openingIndex++)
            {
                var city = SelectDefaultProducerCity(resource, openingIndex);
                if (city is null) break;
                var producer = new Factory
                {
                    Name = GetUniqueProducerName(GetProducerName(city.Name, resource)),
                    Location = city.Location,
                    ProducerCityId = city.Id,
                    PrimaryInput = ResourceType.Passengers,
                    SecondaryInput = ResourceType.Passengers,
                    OutputResource = resource,
                    Kind = FactoryKind.Producer,
                    AvailableFromYear = State.StartingYear
                };
                producer.InitializeProducerSupply(GetDefaultProducerSupplyRate(city, resource));
                State.World.Factories.Add(producer);
                MoveGeneratedIndustryOffCityHex(producer, allowCityHexFallback: false);
            }
        }
    }

    /// <summary>
    /// Leaves producers that already have a positive rate untouched. Without a market city it does
    /// nothing. An existing ProducerCityId is kept.
    /// </summary>
    private void EnsureProducerCanSupply(Factory producer, ResourceType resource)
    {
        if (producer.ProducerSupplyInitialized && producer.ProducerSupplyRate > 0) return;
        var city = FactoryInvestmentService.GetProducerMarketCity(State.World, producer);
        if (city is null) return;
        producer.ProducerCityId ??= city.Id;
        producer.InitializeProducerSupply(GetDefaultProducerSupplyRate(city, resource));
    }

    private City? SelectDefaultProducerCity(ResourceType resource, int index)
    {
        var seed = State.World.GenerationSeed ?? 0;
        // Cities with no linked producer sort first, then by the seeded key, then by name. Because
        // each new producer records its city before the next call, repeated calls prefer cities
        // without a producer. The index wraps around the list once every city has been used.
        var linkedCityIds = State.World.Factories
            .Where(factory => factory.ProducerCityId.HasValue)
            .Select(factory => factory.ProducerCityId!.Value)
            .ToHashSet();
        var cities = State.World.Cities
            .OrderBy(city => linkedCityIds.Contains(city.Id))
            .ThenBy(city => GetDefaultProducerCityOrder(seed, resource, city.Location))
            .ThenBy(city => city.Name)
            .ToList();
        if (cities.Count == 0) return null;
        return cities[index % cities.Count];
    }

    /// <summary>
    /// Appends " 2", " 3" and so on until no factory name matches, ignoring case. The loop always
    /// ends because the factory list is finite.
    /// </summary>
    private string GetUniqueProducerName(string preferredName)
    {
        if (State.World.Factories.All(factory => !factory.Name.Equals(preferredName, StringComparison.OrdinalIgnoreCase)))
            return preferredName;
        for (var duplicate = 2; ; duplicate++)
        {
            var candidate = $"{preferredName} {duplicate}";
            if (State.World.Factories.All(factory => !factory.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }
    }

    /// <summary>
    /// The seed, resource and hex coordinates are multiplied by constants and combined with XOR.
    /// Multiplication binds tighter than XOR, so each term is a separate product.
    /// </summary>
    private static int GetDefaultProducerCityOrder(int seed, ResourceType resource, HexCoordinate coordinate)
        => seed * 397 ^ (int)resource * 83492791 ^ coordinate.Q * 73856093 ^ coordinate.R * 19349663;

    private static int GetStableProducerOrder(int seed, Factory factory)
        => seed * 397 ^ factory.Location.Q * 73856093 ^ factory.Location.R * 19349663 ^ (int)factory.OutputResource * 83492791;

    /// <summary>
    /// Removes the first matching resource suffix from anywhere in the name and collapses doubled
    /// spaces, for example "North Coal Mine" becomes "North". The name is kept if nothing would
    /// remain. The role becomes City even when no suffix matched.
    /// </summary>
    private void NormalizeGeneratedProducerSettlement(City city, ResourceType resource, bool nativeProducerSite)
    {
        if (!State.SeparateGeneratedProducerSettlementNames || !nativeProducerSite) return;
        var suffixes = resource switch
        {
            ResourceType.Coal => new[] { " Coal Mine", " Colliery", " Coalfield", " Pit" },
            ResourceType.Oil => new[] { " Oil Works", " Oilfield", " Refinery", " Oil Well" },
            ResourceType.Steel => new[] { " Steel Works", " Steel Mill", " Foundry" },
            _ => Array.Empty<string>()
        };
        foreach (var suffix in suffixes)
        {
            var index = city.Name.IndexOf(suffix, StringComparison.OrdinalIgnoreCase);
            if (index < 0) continue;
            var cleaned = string.Join(' ', (city.Name[..index] + city.Name[(index + suffix.Length)..])
                .Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (!string.IsNullOrWhiteSpace(cleaned)) city.Name = cleaned;
            break;
        }
        // A separate factory marker now represents the resource site. Do not leave an identical
        // hidden producer city on the same hex: its prospectus could legally appear beneath that
        // marker and make one playable location unclickable. Processing settlements still publish.
        city.Role = EconomicRole.City;
    }

    /// <summary>
    /// Strips a trailing processing suffix and makes the settlement a plain City. It then replaces
    /// every supply and demand with passenger and goods figures derived from population.
    /// </summary>
    private static void NormalizeGeneratedProcessingSettlement(City city)
    {
        var suffixes = city.Role switch
        {
            EconomicRole.Industrial => new[] { " Manufacturing Works", " Manufacturing" },
            EconomicRole.Agriculture => new[] { " Goods Works" },
            _ => Array.Empty<string>()
        };
        foreach (var suffix in suffixes)
        {
            if (!city.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
            city.Name = city.Name[..^suffix.Length].Trim();
            break;
        }
        city.Role = EconomicRole.City;
        foreach (var resource in Enum.GetValues<ResourceType>())
        {
            city.ClearSupply(resource);
            city.ClearDemand(resource);
        }
        // Each value has a floor of 2. For population 9 this gives passenger supply 9, passenger
        // demand 4 and goods demand 7. Population 1 gives 2 for each.
        city.AddSupply(ResourceType.Passengers, Math.Max(2, city.Population)).AddDemand(ResourceType.Passengers, Math.Max(2, city.Population / 2)).AddDemand(ResourceType.Goods, Math.Max(2, city.Population - 2));
    }
}
