/*
 * Builds a fixed-seed exhibition game and fills it with four AI-run railway companies, their
 * lines, trains, depots and settlements. CreateScenario and CreateWorld both use
 * CreateWorldOptions, so they describe the same generator input. Populate needs a GameState whose
 * world already exists. It clears the company-related collections and picks one city pair per
 * company. For each company it lays track with a cost-weighted search (FindHexPath, via
 * BuildShowcaseTrack), then adds stations, routes, a depot, trains with matching services and
 * branch lines. One set of claimed edge ids is shared by every company, so later lines cannot run
 * over track another company has already claimed.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Scenarios;

public static class VistaModeBuilder
{
    /// <summary>
    /// Seed passed to the world generator through CreateWorldOptions, the single source of options
    /// for both CreateScenario and CreateWorld.
    /// </summary>
    private const int VistaSeed = 1847721;
    /// <summary>
    /// Trains on each company's primary line; branch trains continue their type and naming indices
    /// from this value.
    /// </summary>
    private const int PrimaryTrainsPerCompany = 3;
    /// <summary>
    /// Branch-line cap per company; odd company indices get one more, so the caps are 4, 5, 4, 5.
    /// </summary>
    private const int BaseAdditionalLineCount = 4;
    /// <summary>
    /// Four companies; a company's position in this array drives its president, station arguments,
    /// double-track parity, branch distance and train staggering. TrainTypeIds are cycled, and
    /// FeatureTerrain both picks the waypoint and cheapens path cost.
    /// </summary>
    private static readonly VistaCompanyDefinition[] Companies =
    [
        new("Heritage & Highland Railway", "#D89A3D", ["1T", "3T"], TerrainType.Hills),
        new("Black Peak Freight Company", "#D94A8C", ["2T", "F1"], TerrainType.Mountains),
        new("Azure Coast Lines", "#34B7C8", ["D", "E"], TerrainType.Water),
        new("Verdant Valley Rail", "#77B84B", ["4T", "EC"], TerrainType.Forest)
    ];
    /// <summary>
    /// Freight carriages cycle through this list using company, train, carriage and (for orders)
    /// leg indices, so neighbouring carriages carry different goods.
    /// </summary>
    private static readonly CarriageLoadType[] FreightLoads =
    [
        CarriageLoadType.Coal,
        CarriageLoadType.Oil,
        CarriageLoadType.Steel,
        CarriageLoadType.Goods,
        CarriageLoadType.Products
    ];

    // Varied settlement sizes make the opening exhibition visually readable: dense conurbations,
    // market towns and tiny rural places sit together rather than every dot looking similar.
    private static readonly int[] ShowcasePopulations = [3, 8, 16, 28, 44, 62, 76, 88, 100];

    /// <summary>
    /// Returns only the scenario definition; the map is declared as Random with CreateWorldOptions,
    /// and public contracts are disabled by zeroing every limit. Four player slots are declared,
    /// three of them AI opponents.
    /// </summary>
    public static GameScenario CreateScenario()
    {
        var scenario = new GameScenario
        {
            Id = "vista-mode",
            Name = "ValteBex Vista",
            Description = "A living model-railway exhibition with completed networks, bridges, tunnels, industry and rolling stock from across the century.",
            DifficultyRating = 1,
            Map = new ScenarioMapDefinition
            {
                Kind = ScenarioMapKind.Random,
                Random = CreateWorldOptions()
            },
            Rules = new ScenarioRules
            {
                StartingYear = 1885,
                EndYear = 2100,
                StartingPlayerCash = 5000m,
                PublicContracts = new ScenarioPublicContractRules
                {
                    Enabled = false,
                    MinPerYear = 0,
                    MaxPerYear = 0,
                    MonthlyAppearanceChancePercent = 0,
                    MaxActive = 0
                }
            },
            Players = new ScenarioPlayerSetup
            {
                Count = 4,
                AiOpponents =
                [
                    new() { Name = "Brunel Black", Personality = AiPersonality.TrackEngineer, Difficulty = AiDifficulty.Engineer },
                    new() { Name = "Ada Signal", Personality = AiPersonality.PassengerMagnate, Difficulty = AiDifficulty.Engineer },
                    new() { Name = "Martha Switch", Personality = AiPersonality.FreightBaron, Difficulty = AiDifficulty.Engineer }
                ]
            },
            Victory = new ScenarioVictoryCondition
            {
                Type = ScenarioVictoryConditionType.HighestNetWorthAtEndYear,
                Description = "Vista Mode is an exhibition. Explore the map, camera, trains and scenery at your own pace."
            }
        };
        return scenario;
    }

    /// <summary>
    /// Generates the world straight from the shared options; no companies, track or populations are
    /// applied here, which is Populate's job.
    /// </summary>
    public static World.World CreateWorld() => WorldRandomGenerator.Generate(CreateWorldOptions());

    /// <summary>
    /// Spreads the palette evenly over City-role settlements ordered by Q then R. Five cities give
    /// indices 0, 2, 4, 6, 8, i.e. populations 3, 16, 44, 76, 100. With more than nine cities,
    /// neighbours in that order share values.
    /// </summary>
    private static void ApplyShowcasePopulations(World.World world)
    {
        var playableCities = world.Cities
            .Where(city => city.Role == EconomicRole.City)
            .OrderBy(city => city.Location.Q)
            .ThenBy(city => city.Location.R)
            .ToList();
        for (var index = 0; index < playableCities.Count; index++)
        {
            // A single city takes the largest value; otherwise the first maps to 3 and the last to
            // 100. Math.Round rounds halves to even, so with 17 cities index 1 gives 0.5 → 0 and
            // index 3 gives 1.5 → 2.
            var paletteIndex = playableCities.Count <= 1
                ? ShowcasePopulations.Length - 1
                : (int)Math.Round(index * (ShowcasePopulations.Length - 1d) / (playableCities.Count - 1));
            playableCities[index].Population = ShowcasePopulations[paletteIndex];
        }
    }

    /// <summary>
    /// Precondition: a non-null state with at least eight world cities and one player; otherwise it
    /// throws before any state is changed. All later steps mutate both the state and the world's
    /// edges.
    /// </summary>
    public static void Populate(GameState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.World.Cities.Count < 8 || state.Players.Count == 0)
        {
            throw new InvalidOperationException("Vista Mode needs at least eight cities and one player.");
        }
        // The exhibition runs unattended: every player, including any former human, becomes
        // AI-controlled.
        state.IsSpectatorMode = true;
        foreach (var player in state.Players)
        {
            player.IsHuman = false;
        }
        // Clears company-related collections so the companies, stations and services created below
        // are the only ones present; world edges are not reset here.
        state.Companies.Clear();
        state.EquityPositions.Clear();
        state.CompanyTrains.Clear();
        state.TrainRoutes.Clear();
        state.TrainServices.Clear();
        state.Warehouses.Clear();
        state.Stations.Clear();

        // One ordered pair per company definition; pair.First is the company's home city and the
        // start of all its lines.
        var cityPairs = SelectCityPairs(state.World, Companies.Length);
        // Only home cities are recorded, so a branch may end at another company's primary
        // destination but never at any company's home.
        var cityIdsUsedByPrimaryRoutes = cityPairs.Select(pair => pair.First.Id).ToHashSet();
        // Shared across all companies: FindHexPath refuses an edge in this set unless the current
        // company owns it.
        var occupiedTrackEdges = new HashSet<Guid>();
        for (var companyIndex = 0; companyIndex < Companies.Length; companyIndex++)
        {
            var definition = Companies[companyIndex];
            // Round-robin presidents: with two players, companies 0 and 2 go to the first player
            // and 1 and 3 to the second.
            var president = state.Players[companyIndex % state.Players.Count];
            var pair = cityPairs[companyIndex];
            var company = CreateCompany(definition, president, pair.First);
            state.Companies.Add(company);
            // The third argument cycles 1, 2, 3 by company index and is offset by one at the far
            // end; company 2 gets 3 at home and 1 at its destination.
            state.AddFreeStation(company.Id, pair.First.Location, 1 + companyIndex % 3);
            state.AddFreeStation(company.Id, pair.Second.Location, 1 + (companyIndex + 1) % 3);
            // Six units held by the president plus the four treasury units set in CreateCompany
            // account for all ten issued units.
            state.EquityPositions.Add(new EquityPosition(president.Id, company.Id) { Units = 6 });
            // May be null when no hex of the feature terrain qualifies; the track then goes
            // directly from start to end.
            var waypoint = FindShowcaseWaypoint(state.World, pair.First.Location, pair.Second.Location, definition.FeatureTerrain);
            // Even-indexed companies (0 and 2) lay their primary line as double track.
            var track = BuildShowcaseTrack(
                state.World,
                company.Id,
                pair.First.Location,
                pair.Second.Location,
                waypoint,
                occupiedTrackEdges,
                definition.FeatureTerrain,
                companyIndex % 2 == 0);
            // If no path exists, the company keeps its stations and equity but gets no route,
            // depot, trains or branches.
            if (track.Count == 0)
            {
                continue;
            }

            // Runs only after BuildShowcaseTrack has claimed the edges, so each endpoint station
            // can be oriented along the new line.
            state.OrientStationFromExistingTrack(state.GetStationAt(pair.First.Location));
            state.OrientStationFromExistingTrack(state.GetStationAt(pair.Second.Location));
            var route = TrainRouteBuilderService.CreateRoute(company, pair.First, state.TrainRoutes);
            route.Name = pair.First.Name + " - " + pair.Second.Name + " Vista Line";
            TrainRouteBuilderService.AddStop(route, pair.Second);
            state.TrainRoutes.Add(route);
            AddWarehouse(state, company, track, companyIndex);
            // Type ids cycle; with two ids the three trains use ids[0], ids[1], ids[0]. An id
            // missing from TrainTypes simply yields fewer trains.
            for (var trainIndex = 0; trainIndex < PrimaryTrainsPerCompany; trainIndex++)
            {
                var typeId = definition.TrainTypeIds[trainIndex % definition.TrainTypeIds.Length];
                if (!state.TrainTypes.TryGetValue(typeId, out var type))
                {
                    continue;
                }

                var train = CreateTrain(company, type, companyIndex, trainIndex);
                state.CompanyTrains.Add(train);
                var service = CreateService(company, route, train, companyIndex, trainIndex);
                state.TrainServices.Add(service);
                // The train is linked back to its service only after the service id exists.
                train.AssignedServiceId = service.Id;
            }

            // Each company also opens a few branch lines from its home city, but only where the map leaves
            // room for more track.
            var additionalLineCount = BaseAdditionalLineCount + companyIndex % 2;
            // Counts only branches that reached train creation; this is what the cap above is
            // compared against.
            var createdAdditionalLineCount = 0;
            foreach (var additionalDestination in GetAdditionalDestinationCandidates(state.World, pair.First, pair.Second, companyIndex))
            {
                if (createdAdditionalLineCount >= additionalLineCount)
                {
                    break;
                }

                // Skips home cities of every company, including this one's own start.
                if (cityIdsUsedByPrimaryRoutes.Contains(additionalDestination.Id))
                {
                    continue;
                }

                // One-based index; it sets double-track parity and the station argument. Company
                // 0's first branch is single track and its second is double.
                var additionalLineIndex = createdAdditionalLineCount + 1;
                var additionalWaypoint = FindShowcaseWaypoint(
                    state.World,
                    pair.First.Location,
                    additionalDestination.Location,
                    definition.FeatureTerrain);
                var additionalTrack = BuildShowcaseTrack(
                    state.World,
                    company.Id,
                    pair.First.Location,
                    additionalDestination.Location,
                    additionalWaypoint,
                    occupiedTrackEdges,
                    definition.FeatureTerrain,
                    (companyIndex + additionalLineIndex) % 2 == 0);
                if (additionalTrack.Count == 0)
                {
                    continue;
                }

                // The destination may already have another company's station; that station is
                // reused and, since it is not this company's, left unoriented.
                if (state.GetStationAt(additionalDestination.Location) is null)
                {
                    state.AddFreeStation(company.Id, additionalDestination.Location, 1 + (companyIndex + additionalLineIndex) % 3);
                }

                var additionalDestinationStation = state.GetStationAt(additionalDestination.Location);
                if (additionalDestinationStation?.OwnerCompanyId == company.Id)
                {
                    state.OrientStationFromExistingTrack(additionalDestinationStation);
                }

                // The home station is reoriented after each branch because new track now leaves
                // it.
                state.OrientStationFromExistingTrack(state.GetStationAt(pair.First.Location));

                var additionalRoute = TrainRouteBuilderService.CreateRoute(company, pair.First, state.TrainRoutes);
                additionalRoute.Name = pair.First.Name + " - " + additionalDestination.Name + " Vista Line";
                TrainRouteBuilderService.AddStop(additionalRoute, additionalDestination);
                state.TrainRoutes.Add(additionalRoute);

                // Continues the type cycle after the primary trains; with two ids and three
                // primaries, the first branch uses ids[1] and the second ids[0].
                var typeId = definition.TrainTypeIds[(PrimaryTrainsPerCompany + createdAdditionalLineCount) % definition.TrainTypeIds.Length];
                if (!state.TrainTypes.TryGetValue(typeId, out var type))
                {
                    // The route and station above are already added; without a train the branch is
                    // not counted and the loop moves to the next candidate.
                    continue;
                }

                var train = CreateTrain(company, type, companyIndex, PrimaryTrainsPerCompany + createdAdditionalLineCount);
                state.CompanyTrains.Add(train);
                var service = CreateService(company, additionalRoute, train, companyIndex, PrimaryTrainsPerCompany + createdAdditionalLineCount);
                state.TrainServices.Add(service);
                train.AssignedServiceId = service.Id;
                createdAdditionalLineCount++;
            }
        }
        // Runs after every company has laid track, so the capacity balance sees the whole network;
        // populations are applied last.
        BalanceShowcaseTrackCapacity(state.World);
        ApplyShowcasePopulations(state.World);
    }

    /// <summary>
    /// Caps double track at two thirds of all tracked edges in the world. With 30 tracked edges, 25
    /// of them double, the target is 20, so the 5 edges with the lowest sorted coordinates become
    /// single. Edges at or under target are left untouched.
    /// </summary>
    private static void BalanceShowcaseTrackCapacity(World.World world)
    {
        var builtEdges = world.Edges
            .Where(edge => edge.HasTrack)
            .ToList();
        var targetDoubleTrackEdgeCount = builtEdges.Count * 2 / 3;
        var doubleTrackEdgesToDowngrade = builtEdges.Count(edge => edge.HasDoubleTrack) - targetDoubleTrackEdgeCount;
        if (doubleTrackEdgesToDowngrade <= 0)
        {
            return;
        }

        // Sorting on each edge's min and max coordinates makes the choice independent of which
        // endpoint is A or B.
        var deterministicallyOrderedDoubleTrackEdges = builtEdges
            .Where(edge => edge.HasDoubleTrack)
            .OrderBy(edge => Math.Min(edge.A.Q, edge.B.Q))
            .ThenBy(edge => Math.Min(edge.A.R, edge.B.R))
            .ThenBy(edge => Math.Max(edge.A.Q, edge.B.Q))
            .ThenBy(edge => Math.Max(edge.A.R, edge.B.R))
            .Take(doubleTrackEdgesToDowngrade);
        foreach (var edge in deterministicallyOrderedDoubleTrackEdges)
        {
            // Target capacity is lowered too, so the edge is not shown as queued for an upgrade
            // back to double.
            edge.TrackCapacity = TrackCapacity.Single;
            edge.TargetTrackCapacity = TrackCapacity.Single;
        }
    }

    /// <summary>
    /// Single options source for both the scenario map definition and CreateWorld; the coast flags
    /// are combined so two sides border the sea.
    /// </summary>
    private static WorldRandomGeneratorOptions CreateWorldOptions() => new()
    {
        Seed = VistaSeed,
        CityNameStyle = CityNameStyle.English,
        Width = 46,
        Height = 27,
        CityCount = 22,
        MinimumCitySpacing = 4,
        ForestPercent = 18,
        HillsPercent = 18,
        MountainPercent = 11,
        WaterPercent = 10,
        RiverCount = 5,
        MinimumRiverLength = 8,
        MaximumRiverLength = 18,
        CoastSide = CoastOrientation.North | CoastOrientation.West
    };

    /// <summary>
    /// Every company gets the same finances: price 120, 100 authorised units, 10 issued and 4 kept
    /// in treasury, with its home city as headquarters.
    /// </summary>
    private static Company CreateCompany(VistaCompanyDefinition definition, Player president, City headquarters) => new(
        definition.Name,
        unitPrice: 120m,
        authorisedUnits: 100)
    {
        HeadquartersCityId = headquarters.Id,
        Color = definition.Colour,
        PresidentId = president.Id,
        Treasury = 25_000m,
        Operations = 10,
        IssuedUnits = 10,
        TreasuryUnits = 4
    };

    /// <summary>
    /// Builds a running, preloaded train. CurrentLegIndex and CurrentStopIndex alternate 0/1, so
    /// sibling trains start at opposite ends. Elapsed time is staggered; company 1, train 2 gets
    /// 1.4 + 0.65 + 2.2 = 4.25 seconds.
    /// </summary>
    private static CompanyTrain CreateTrain(
        Company company,
        TrainType trainType,
        int companyIndex,
        int trainIndex)
    {
        var train = new CompanyTrain
        {
            CompanyId = company.Id,
            TrainTypeId = trainType.Id,
            Name = $"{trainType.Name} Vista #{companyIndex * 2 + trainIndex + 1}",
            Status = TrainStatus.Active,
            IsSpecialEdition = trainIndex == 1 && companyIndex % 2 == 0,
            RunState = TrainRunState.Running,
            CurrentLegIndex = trainIndex % 2,
            CurrentStopIndex = trainIndex % 2,
            StateElapsedSeconds = 1.4 + companyIndex * 0.65 + trainIndex * 1.1
        };
        // Carriages come from the catalogue defaults for the type, so the loads below depend on
        // that catalogue.
        train.Carriages.AddRange(TrainCatalogue.CreateDefaultCarriages(trainType));
        for (var carriageIndex = 0; carriageIndex < train.Carriages.Count; carriageIndex++)
        {
            var carriage = train.Carriages[carriageIndex];
            var loadType = carriage.Kind == CarriageKind.Passenger
                ? CarriageLoadType.Passenger
                : FreightLoads[(companyIndex + trainIndex + carriageIndex) % FreightLoads.Length];
            // Fills a carriage to 1–4 quarters; a capacity-20 carriage with fillQuarter 3 holds
            // 15, and Math.Max keeps at least 1 even when capacity is 0.
            var fillQuarter = 1 + (companyIndex + trainIndex + carriageIndex) % 4;
            train.LoadsByCarriageId[carriage.Id] = new CarriageLoadState
            {
                CarriageId = carriage.Id,
                LoadType = loadType,
                Quantity = Math.Max(1, carriage.Capacity * fillQuarter / 4),
                AverageDistanceTravelled = 2 + companyIndex
            };
        }
        return train;
    }

    /// <summary>
    /// Creates an enabled, running service that leaves after loading or after a 2-second loading
    /// wait. Each leg gets an UnloadAndLoad order for every carriage.
    /// </summary>
    private static TrainService CreateService(
        Company company,
        TrainRoute route,
        CompanyTrain train,
        int companyIndex,
        int trainIndex)
    {
        var service = new TrainService
        {
            CompanyId = company.Id,
            CompanyTrainId = train.Id,
            TrainRouteId = route.Id,
            Name = train.Name + " Exhibition Service",
            IsEnabled = true,
            IsRunning = true,
            DeparturePolicy = ServiceDeparturePolicy.DepartAfterLoading,
            MaxLoadingWaitSeconds = 2.0
        };
        // Every scheduled line is a continuous round trip in the exhibition. Endpoint stations and shared
        // intermediate stations both load and unload, so the model trains remain visibly active.
        for (var legIndex = 0; legIndex < route.Legs.Count; legIndex++)
        {
            var orders = new Dictionary<Guid, CarriageLegOrder>();
            for (var carriageIndex = 0; carriageIndex < train.Carriages.Count; carriageIndex++)
            {
                var carriage = train.Carriages[carriageIndex];
                // Adding legIndex shifts freight by one FreightLoads entry per leg, so a freight
                // carriage carries a different good each way.
                var loadType = carriage.Kind == CarriageKind.Passenger
                    ? CarriageLoadType.Passenger
                    : FreightLoads[(companyIndex + trainIndex + carriageIndex + legIndex) % FreightLoads.Length];
                orders[carriage.Id] = new CarriageLegOrder
                {
                    Order = CarriageOrder.UnloadAndLoad,
                    LoadType = loadType,
                    KeepExcessCargo = true
                };
            }
            // Orders are keyed by leg index, matching route.Legs; a route with no legs leaves the
            // service without orders.
            service.OrdersByLegIndex[legIndex] = orders;
        }
        return service;
    }

    /// <summary>
    /// Places a level-2 depot on the track hex closest to the track's middle. Ties go to the
    /// earlier position because OrderBy is stable. The depot is stocked with 12 of a resource
    /// chosen by company index (enum values 1–4), and a station is added on its hex.
    /// </summary>
    private static void AddWarehouse(Core.GameState state, Company company, IReadOnlyList<HexCoordinate> track, int index)
    {
        // Eligible hexes must be on the map, contain no city, not be water, mountains or marsh,
        // and hold no existing warehouse.
        var warehouseLocation = track
            .Select((coordinate, position) => (coordinate, position))
            .OrderBy(item => Math.Abs(item.position - track.Count / 2))
            .Select(item => item.coordinate)
            .FirstOrDefault(coordinate =>
                state.World.Hexes.TryGetValue(coordinate, out var hex) &&
                hex.City is null &&
                hex.Terrain is not TerrainType.Water and not TerrainType.Mountains and not TerrainType.Marsh &&
                state.Warehouses.All(value => value.Location != coordinate));
        // Returns without a depot when the chosen coordinate is not a map hex.
        if (!state.World.Hexes.ContainsKey(warehouseLocation))
        {
            return;
        }
        var warehouse = new Warehouse
        {
            CompanyId = company.Id,
            Location = warehouseLocation,
            Name = company.Name.Split(' ')[0] + " Vista Depot",
            Level = 2
        };
        warehouse.Store((ResourceType)(index % 4 + 1), 12);
        state.Warehouses.Add(warehouse);
        state.AddFreeStation(company.Id, warehouse.Location, 1 + index % 3);
    }

    /// <summary>
    /// Orders playable cities by Q then R and takes them at fixed fractions. With four companies
    /// and 20 cities, first indices are 0, 5, 10, 15 and second indices 4, 9, 14, 19. Pairs may
    /// share cities when few are playable.
    /// </summary>
    private static List<(City First, City Second)> SelectCityPairs(World.World world, int count)
    {
        var playable = world.Cities
            .Where(city => world.Hexes.TryGetValue(city.Location, out var hex) && hex.IsPlayable)
            .OrderBy(city => city.Location.Q)
            .ThenBy(city => city.Location.R)
            .ToList();
        var pairs = new List<(City First, City Second)>();
        var usedCityIds = new HashSet<Guid>();
        for (var index = 0; index < count; index++)
        {
            var startFraction = index / (float)count;
            // Sort by q-r coordinates, then take widely separated occurrences in that deterministic order.
            // This creates varied but plausible corridors rather than only adjacent stops.
            var endFraction = Math.Min(0.98f, startFraction + 0.23f);
            // Clamping keeps the float-derived index inside the list for any positive city count.
            var first = playable[Math.Clamp((int)(startFraction * playable.Count), 0, playable.Count - 1)];
            var second = playable[Math.Clamp((int)(endFraction * playable.Count), 0, playable.Count - 1)];
            if (first.Id == second.Id)
            {
                // When both fractions land on the same city, the partner is taken a third of the
                // list further on, wrapping around.
                second = playable[(playable.IndexOf(first) + playable.Count / 3) % playable.Count];
            }
            usedCityIds.Add(first.Id);
            usedCityIds.Add(second.Id);
            pairs.Add((first, second));
        }
        return pairs;
    }

    // Candidate destinations are intentionally limited to playable towns and cities. We prefer places roughly
    // 9–15 map cells away from the line's home city. The generated
    // path still decides whether those towns are reachable and useful; if there is no room for track, the caller
    // simply keeps the two-stop exhibition line instead of forcing an impossible branch.
    private static IReadOnlyList<City> GetAdditionalDestinationCandidates(
        World.World world,
        City start,
        City primaryDestination,
        int companyIndex)
    {
        // Preferred distance grows with company index: 9, 11, 13, 15. Ties are broken by Q offset,
        // ascending for even companies and descending for odd ones, then by R.
        var preferredDistance = 9 + companyIndex * 2;
        return world.Cities
            .Where(city =>
                city.Id != start.Id &&
                city.Id != primaryDestination.Id &&
                world.Hexes.TryGetValue(city.Location, out var hex) &&
                hex.IsPlayable)
            .OrderBy(city => Math.Abs(ApproximateMapDistance(start.Location, city.Location) - preferredDistance))
            .ThenBy(city => Math.Abs(city.Location.Q - start.Location.Q) * (companyIndex % 2 == 0 ? 1 : -1))
            .ThenBy(city => city.Location.R)
            .ToList();
    }

    /// <summary>
    /// Sum of absolute Q and R differences; (2,3) to (5,1) gives 3 + 2 = 5.
    /// </summary>
    private static int ApproximateMapDistance(HexCoordinate first, HexCoordinate second) =>
        Math.Abs(first.Q - second.Q) + Math.Abs(first.R - second.R);

    /// <summary>
    /// Picks the playable, city-free hex of the feature terrain nearest the endpoints' midpoint, so
    /// (3,4) and (8,9) aim at (5.5, 6.5). Returns null when none exists.
    /// </summary>
    private static HexCoordinate? FindShowcaseWaypoint(
        World.World world,
        HexCoordinate start,
        HexCoordinate end,
        TerrainType terrain)
    {
        var midpointQ = (start.Q + end.Q) / 2f;
        var midpointR = (start.R + end.R) / 2f;
        return world.Hexes.Values
            .Where(hex => hex.IsPlayable && hex.City is null && hex.Terrain == terrain)
            .Where(hex => terrain != TerrainType.Water ||
                HexCoordinate.GetNeighbours(hex.Coordinate)
                    .Count(neighbour => world.Hexes.TryGetValue(neighbour, out var neighbourHex) &&
                        neighbourHex.IsPlayable &&
                        neighbourHex.Terrain != TerrainType.Water) >= 2)
            .OrderBy(hex => Math.Abs(hex.Coordinate.Q - midpointQ) + Math.Abs(hex.Coordinate.R - midpointR))
            .Select(hex => (HexCoordinate?)hex.Coordinate)
            .FirstOrDefault();
    }

    /// <summary>
    /// Finds every leg (start→waypoint→end) before touching any edge, so a failed leg returns an
    /// empty list and leaves the world unchanged. Skip(1) drops each leg's first hex, which the
    /// previous leg already ended on.
    /// </summary>
    private static List<HexCoordinate> BuildShowcaseTrack(
        World.World world,
        Guid companyId,
        HexCoordinate start,
        HexCoordinate end,
        HexCoordinate? waypoint,
        HashSet<Guid> occupiedEdges,
        TerrainType preferredTerrain,
        bool doubleTrack)
    {
        var route = new List<HexCoordinate> { start };
        HexCoordinate[] targets = waypoint is { } point ? [point, end] : [end];
        var from = start;
        foreach (var target in targets)
        {
            var path = FindHexPath(world, companyId, from, target, occupiedEdges, preferredTerrain);
            if (path.Count == 0)
            {
                return [];
            }
            route.AddRange(path.Skip(1));
            from = target;
        }

        foreach (var pair in route.Zip(route.Skip(1)))
        {
            var edge = world.GetEdge(pair.First, pair.Second);
            if (edge is null)
            {
                continue;
            }
            var wasOwnedByCompany = edge.OwnerCompanyId == companyId;
            edge.OwnerCompanyId = companyId;
            // Capacity is rewritten when the edge was not already this company's or double track
            // is requested, so a single-track branch reusing the company's own double edge keeps
            // it double.
            if (!wasOwnedByCompany || doubleTrack)
            {
                edge.TrackCapacity = doubleTrack ? TrackCapacity.Double : TrackCapacity.Single;
            }
            edge.TargetTrackCapacity = edge.TrackCapacity;
            // Clears any pending construction so the edge counts as finished track.
            edge.BuildingCompanyId = null;
            edge.QueuedCompanyId = null;
            edge.BuildProgressSeconds = 0;
            // Mountains at either end make a tunnel, otherwise water makes a major bridge; other
            // edges keep their existing structure.
            if (world.Hexes[pair.First].Terrain == TerrainType.Mountains ||
                world.Hexes[pair.Second].Terrain == TerrainType.Mountains)
            {
                edge.TrackStructure = TrackStructureType.Tunnel;
            }
            else if (world.Hexes[pair.First].Terrain == TerrainType.Water ||
                world.Hexes[pair.Second].Terrain == TerrainType.Water)
            {
                edge.TrackStructure = TrackStructureType.MajorBridge;
            }
            // Claiming the edge keeps every later line, of any company, off it unless that company
            // owns it.
            occupiedEdges.Add(edge.Id);
        }
        return route;
    }

    /// <summary>
    /// A best-first search that weighs terrain and returns the hex list from start to end, or an
    /// empty list when end is unreachable. Missing or unplayable hexes, marsh, missing edges and
    /// edges claimed by another company are impassable.
    /// </summary>
    private static List<HexCoordinate> FindHexPath(
        World.World world,
        Guid companyId,
        HexCoordinate start,
        HexCoordinate end,
        ISet<Guid> occupiedEdges,
        TerrainType preferredTerrain)
    {
        var queue = new PriorityQueue<HexCoordinate, double>();
        var costs = new Dictionary<HexCoordinate, double> { [start] = 0 };
        var previous = new Dictionary<HexCoordinate, HexCoordinate>();
        queue.Enqueue(start, 0);
        // The queue can hold stale entries for hexes improved later; they are harmlessly expanded
        // again. The search stops once end is dequeued.
        while (queue.TryDequeue(out var current, out _))
        {
            if (current.Equals(end))
            {
                break;
            }
            foreach (var neighbour in HexCoordinate.GetNeighbours(current))
            {
                if (!world.Hexes.TryGetValue(neighbour, out var neighbourHex) || !neighbourHex.IsPlayable ||
                    neighbourHex.Terrain == TerrainType.Marsh)
                {
                    continue;
                }
                var edge = world.GetEdge(current, neighbour);
                if (edge is null || occupiedEdges.Contains(edge.Id) && edge.OwnerCompanyId != companyId)
                {
                    continue;
                }
                var terrainCost = neighbourHex.Terrain switch
                {
                    TerrainType.Water => 3.2,
                    TerrainType.Mountains => 2.4,
                    TerrainType.Hills => 1.25,
                    TerrainType.Forest => 1.18,
                    _ => 1.0
                };
                // Preferred terrain and the company's own track multiply together: preferred hills
                // on its own track cost 1.25 × 0.58 × 0.22 ≈ 0.16.
                if (neighbourHex.Terrain == preferredTerrain)
                {
                    // The feature chosen for each company deliberately attracts its line. This makes the exhibition
                    // deterministic and visually distinct per company rather than relying on generated climate chance.
                    terrainCost *= 0.58;
                }
                if (edge.OwnerCompanyId == companyId)
                {
                    terrainCost *= 0.22;
                }
                var cost = costs[current] + terrainCost;
                if (costs.TryGetValue(neighbour, out var known) && known <= cost)
                {
                    continue;
                }
                costs[neighbour] = cost;
                previous[neighbour] = current;
                var distanceToEnd = Math.Abs(neighbour.Q - end.Q) + Math.Abs(neighbour.R - end.R);
                // The queue priority adds 0.35 per unit of coordinate distance to end; a cost of
                // 2.0 at distance 6 is queued at 4.1.
                queue.Enqueue(neighbour, cost + distanceToEnd * 0.35);
            }
        }
        if (!costs.ContainsKey(end))
        {
            return [];
        }
        // Walks predecessor links back from end and reverses them. If start equals end, the result
        // is just [start].
        var result = new List<HexCoordinate> { end };
        var cursor = end;
        while (!cursor.Equals(start))
        {
            cursor = previous[cursor];
            result.Add(cursor);
        }
        result.Reverse();
        return result;
    }

    /// <summary>
    /// Static description of one exhibition company; Colour is copied straight into Company.Color.
    /// </summary>
    private sealed record VistaCompanyDefinition(
        string Name,
        string Colour,
        string[] TrainTypeIds,
        TerrainType FeatureTerrain);
}
