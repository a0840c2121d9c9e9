/*
 * Turns trailer shot names into shot kinds and rearranges a live GameState so the chosen shot can
 * be captured, returning a TrailerWorldShotSetup that carries a camera focus, framing numbers, the
 * trains involved and related ids. Prepare clears track reservations and then dispatches to one
 * preparer per kind. World shots find a running train on a suitable edge through GetTrainContexts
 * and TryFindTrainContextForEdge and place it with PositionTrainOnEdge. UI shots go through
 * PreparePlayableCompany, which picks a company and makes its president the only human, and most
 * of them finish in CreateUiShot. Preparers write straight into the state (cash, shares, requests,
 * auctions, carriages, loads, orders), and when nothing suitable is found they throw
 * InvalidOperationException.
 */
using ValteBex.Auctions;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Requests;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Scenarios;

/// <summary>
/// Has no fields, so every effect of a call lands on the GameState passed in.
/// </summary>
public static class TrailerModeBuilder
{
    /// <summary>
    /// Input is trimmed and lowercased with the invariant culture before matching, so " Bridge "
    /// and "BRIDGE" both give Bridge, and several aliases map to one kind. A null value makes the
    /// switch input null, which falls to the default arm and throws ArgumentException.
    /// </summary>
    public static TrailerWorldShotKind ParseShot(string value) => value?.Trim().ToLowerInvariant() switch
    {
        "river" => TrailerWorldShotKind.River,
        "bridge" or "bridge-detail" => TrailerWorldShotKind.Bridge,
        "tunnel" => TrailerWorldShotKind.Tunnel,
        "junction" or "crossing" => TrailerWorldShotKind.Junction,
        "industry" or "freight" or "factory" => TrailerWorldShotKind.Industry,
        "industry-arrival" or "factory-arrival" or "coal-delivery" => TrailerWorldShotKind.IndustryArrival,
        "network" or "overview" or "mature-network" => TrailerWorldShotKind.Network,
        "revenue" or "fortune" or "train-revenue" => TrailerWorldShotKind.Revenue,
        "train-follow" or "follow" or "drone" => TrailerWorldShotKind.TrainFollow,
        "survey" or "surveying" or "territory" or "map-expansion" => TrailerWorldShotKind.Survey,
        "construction" or "track" or "build-network" => TrailerWorldShotKind.Construction,
        "train-purchase" or "purchase" or "depot" => TrailerWorldShotKind.TrainPurchase,
        "service-setup" or "service" or "operations" => TrailerWorldShotKind.ServiceSetup,
        "request" or "freight-request" or "mail" => TrailerWorldShotKind.Request,
        "factory-funding" or "factory-funded" or "industrial-funding" => TrailerWorldShotKind.FactoryFunding,
        "auction" or "blueprint-auction" => TrailerWorldShotKind.Auction,
        "auction-result" or "auction-win" => TrailerWorldShotKind.AuctionResult,
        "navigation" => TrailerWorldShotKind.Navigation,
        "stock-market" => TrailerWorldShotKind.StockMarket,
        "stock-activity" => TrailerWorldShotKind.StockActivity,
        "shares" or "share-trading" or "investment" => TrailerWorldShotKind.Shares,
        "contract" or "private-contract" => TrailerWorldShotKind.Contract,
        "merger" or "takeover" => TrailerWorldShotKind.Merger,
        "rivals" or "characters" or "portraits" => TrailerWorldShotKind.Rivals,
        _ => throw new ArgumentException($"Unknown trailer shot '{value}'. Use river, tunnel, junction, industry, industry-arrival, network, revenue, train-follow, survey, construction, train-purchase, service-setup, request, factory-funding, auction, shares, contract, merger, or rivals.", nameof(value))
    };

    /// <summary>
    /// Returns true for fifteen kinds. This set is not the same as the set of preparers that call
    /// CreateUiShot: IndustryArrival, Construction, Navigation and Rivals build their own setups,
    /// with their own focus and framing.
    /// </summary>
    public static bool IsUiShot(TrailerWorldShotKind kind) => kind is TrailerWorldShotKind.IndustryArrival
        or TrailerWorldShotKind.Construction or TrailerWorldShotKind.TrainPurchase
        or TrailerWorldShotKind.ServiceSetup or TrailerWorldShotKind.Request
        or TrailerWorldShotKind.FactoryFunding or TrailerWorldShotKind.Auction or TrailerWorldShotKind.AuctionResult
        or TrailerWorldShotKind.Navigation or TrailerWorldShotKind.StockMarket or TrailerWorldShotKind.StockActivity
        or TrailerWorldShotKind.Shares or TrailerWorldShotKind.Contract or TrailerWorldShotKind.Merger or TrailerWorldShotKind.Rivals;

    /// <summary>
    /// A null state throws ArgumentNullException, and a world with no edges throws
    /// InvalidOperationException before any state is changed. Every other failure comes from the
    /// preparer and happens after reservations are cleared, so the reservation reset persists even
    /// when no shot is produced.
    /// </summary>
    public static TrailerWorldShotSetup Prepare(GameState state, TrailerWorldShotKind kind)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Shots need track edges. Every reservation is cleared first so that moved trains are not
        // blocked by stale ones.
        if (state.World.Edges.Count == 0)
            throw new InvalidOperationException("Trailer capture needs a populated world.");
        foreach (var edge in state.World.Edges)
            edge.ReservedByTrainId = null;

        // StockMarket and StockActivity reuse the shares preparation and swap only Kind through a
        // record `with`, so they make the same cash and share changes as Shares. AuctionResult
        // differs from Auction only in the kind passed through. An enum value with no arm throws
        // ArgumentOutOfRangeException.
        return kind switch
        {
            TrailerWorldShotKind.River => PrepareRiverShot(state),
            TrailerWorldShotKind.Bridge => PrepareBridgeShot(state),
            TrailerWorldShotKind.Tunnel => PrepareStructureShot(state, kind, TrackStructureType.Tunnel, 5.2f, -21f, 14f, 1.5f),
            TrailerWorldShotKind.Junction => PrepareJunctionShot(state),
            TrailerWorldShotKind.Industry => PrepareIndustryShot(state),
            TrailerWorldShotKind.IndustryArrival => PrepareIndustryArrivalShot(state),
            TrailerWorldShotKind.Network => PrepareNetworkShot(state),
            TrailerWorldShotKind.Revenue => PrepareRevenueShot(state),
            TrailerWorldShotKind.TrainFollow => PrepareTrainFollowShot(state),
            TrailerWorldShotKind.Survey => PrepareSurveyShot(state),
            TrailerWorldShotKind.Construction => PrepareConstructionShot(state),
            TrailerWorldShotKind.TrainPurchase => PrepareTrainPurchaseShot(state),
            TrailerWorldShotKind.ServiceSetup => PrepareServiceSetupShot(state),
            TrailerWorldShotKind.Request => PrepareRequestShot(state),
            TrailerWorldShotKind.FactoryFunding => PrepareFactoryFundingShot(state),
            TrailerWorldShotKind.Auction => PrepareAuctionShot(state),
            TrailerWorldShotKind.AuctionResult => PrepareAuctionShot(state, TrailerWorldShotKind.AuctionResult),
            TrailerWorldShotKind.Navigation => PrepareNavigationShot(state),
            TrailerWorldShotKind.StockMarket or TrailerWorldShotKind.StockActivity => PrepareSharesShot(state) with { Kind = kind },
            TrailerWorldShotKind.Shares => PrepareSharesShot(state),
            TrailerWorldShotKind.Contract => PrepareContractShot(state),
            TrailerWorldShotKind.Merger => PrepareMergerShot(state),
            TrailerWorldShotKind.Rivals => PrepareRivalsShot(state),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
    }

    /// <summary>
    /// Plays the first company by name, then replaces territory expansion with a fresh instance and
    /// aims the camera at existing land near the best surveyable preview. The preview slot goes out
    /// as the last positional coordinate.
    /// </summary>
    private static TrailerWorldShotSetup PrepareSurveyShot(GameState state)
    {
        var company = PreparePlayableCompany(state);
        var player = state.Players.Single(candidate => candidate.IsHuman);
        // Cash is raised to at least 600 and is never lowered, so a richer player keeps their
        // balance.
        player.Cash = Math.Max(player.Cash, 600m);
        // Whatever territory expansion state existed before is discarded, and the previews below
        // are read from this new instance.
        state.TerritoryExpansion = TerritoryExpansionService.Create(state.World, 1885, CityNameStyle.English);
        // Only available previews are kept. Slot (1, 0) sorts ahead of all others, and ties go to
        // the most estimated playable hexes. With no available preview, FirstOrDefault gives null
        // and the method throws.
        var preview = TerritoryExpansionService.GetPreviews(state)
            .Where(candidate => candidate.Available)
            .OrderBy(candidate => candidate.Slot.X == 1 && candidate.Slot.Y == 0 ? 0 : 1)
            .ThenByDescending(candidate => candidate.EstimatedPlayableHexes)
            .FirstOrDefault() ?? throw new InvalidOperationException("Vista Mode did not produce surveyable territory for the trailer.");
        // Focuses on the existing playable land hex nearest the rounded average of the projected
        // land.
        var projectedCentre = new HexCoordinate((int)Math.Round(preview.ProjectedLand.Average(coordinate => coordinate.Q)),
            (int)Math.Round(preview.ProjectedLand.Average(coordinate => coordinate.R)));
        // First throws if the world has no playable non-water hex. Distance ties fall back to the
        // dictionary's enumeration order.
        var target = state.World.Hexes.Values
            .Where(hex => hex.IsPlayable && hex.Terrain != TerrainType.Water)
            .OrderBy(hex => CoordinateDistance(hex.Coordinate, projectedCentre))
            .Select(hex => hex.Coordinate)
            .First();
        // The yaw sign follows the preview slot: X of 0 or more gives 72, and a negative X gives
        // -72, which turns the camera toward the side the slot lies on.
        return new TrailerWorldShotSetup(TrailerWorldShotKind.Survey, target, null, null, null,
            15.5f, -29f, preview.Slot.X >= 0 ? 72f : -72f, 0.18f, false, 0f, 0.35,
            company.Id, null, null, new HexCoordinate(preview.Slot.X, preview.Slot.Y), PlayerId: player.Id);
    }

    /// <summary>
    /// Opens a fresh funding proposal on a factory whose inputs are available and frames it as a UI
    /// shot, with the factory id as the action id.
    /// </summary>
    private static TrailerWorldShotSetup PrepareFactoryFundingShot(GameState state)
    {
        var company = PreparePlayableCompany(state);
        var player = state.Players.Single(candidate => candidate.IsHuman);
        // Pending notices are cleared, and investments mid-funding are reset to Scheduled so that
        // a fresh proposal can be opened.
        state.FactoryInvestments.PendingNotices.Clear();
        // Investments already funding are pushed back to Scheduled. The ordering below prefers
        // Scheduled, so a factory that was just reset ranks with the preferred ones.
        foreach (var investment in state.FactoryInvestments.Investments.Values.Where(candidate => candidate.Status == FactoryFundingStatus.Funding))
            investment.Status = FactoryFundingStatus.Scheduled;
        // Scheduled or Failed investments sort first, and factories with no investment record or
        // any other status sort after them. Ties go by name, ignoring case, and with no eligible
        // factory the method throws.
        var factory = state.World.Factories
            .Where(candidate => FactoryInvestmentService.HasAvailableInputs(state, candidate))
            .OrderBy(candidate => FactoryInvestmentService.Get(state, candidate.Id)?.Status is FactoryFundingStatus.Scheduled or FactoryFundingStatus.Failed ? 0 : 1)
            .ThenBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault() ?? throw new InvalidOperationException("Vista Mode did not produce a factory that can be funded for the trailer.");
        // Opens a scenario proposal on the chosen factory. The state it creates is what the
        // funding UI shows.
        FactoryInvestmentService.OpenScenarioProposal(state, factory.Id, 12_000m, 1m);
        return CreateUiShot(state, TrailerWorldShotKind.FactoryFunding, company,
            playerId: player.Id, actionId: factory.Id);
    }

    /// <summary>
    /// Builds a single goods request between the first two stops of the company's longest route and
    /// makes it the only request in the state.
    /// </summary>
    private static TrailerWorldShotSetup PrepareRequestShot(GameState state)
    {
        var company = PreparePlayableCompany(state);
        var player = state.Players.Single(candidate => candidate.IsHuman);
        // Only routes with at least two stops qualify, which keeps Stops[1] below in range. The
        // route with the most stops wins.
        var route = state.TrainRoutes
            .Where(candidate => candidate.CompanyId == company.Id && candidate.Stops.Count >= 2)
            .OrderByDescending(candidate => candidate.Stops.Count)
            .FirstOrDefault() ?? throw new InvalidOperationException("Vista Mode did not produce a route for a freight request.");
        var origin = route.Stops[0];
        var destination = route.Stops[1];
        // The offer opens in the current month index and expires six months later. For example,
        // month 30 gives an expiry of 36.
        var currentMonth = RailwayRequestService.CurrentMonthIndex(state);
        var request = new RailwayRequest
        {
            CompanyId = company.Id,
            Kind = RailwayRequestKind.SpecialFreight,
            Status = RailwayRequestStatus.Offered,
            Sender = "Northern Manufacturing Consortium",
            Title = "Urgent machinery movement",
            Description = $"Move 12 goods from {origin.Name} to {destination.Name} before the works fall behind schedule.",
            OriginCityId = origin.CityId,
            DestinationCityId = destination.CityId,
            OriginLocation = origin.Location,
            DestinationLocation = destination.Location,
            OriginName = origin.Name,
            DestinationName = destination.Name,
            CargoResource = ResourceType.Goods,
            Quantity = 12,
            OfferedAtMonth = currentMonth,
            OfferExpiresAtMonth = currentMonth + 6,
            ArrivalSequence = state.Requests.LastArrivalSequence + 1,
            GrantAmount = 350m,
            RewardChoices =
            [
                new RequestReward { Kind = RequestRewardKind.CompanyCash, Amount = 900m, Label = "£900 company revenue" }
            ]
        };
        // Replaces every request with this one and advances the arrival sequence past it.
        state.Requests.Items.Clear();
        state.Requests.Items.Add(request);
        state.Requests.LastArrivalSequence = request.ArrivalSequence;
        // Marks the company as unlocked for requests, so the offer belongs to a company that can
        // receive one.
        state.Requests.UnlockedCompanyIds.Add(company.Id);
        return CreateUiShot(state, TrailerWorldShotKind.Request, company, playerId: player.Id, actionId: request.Id);
    }

    /// <summary>
    /// Replaces the auction session with one live blueprint lot based on the newest train type the
    /// company may use. The kind parameter lets AuctionResult reuse this setup unchanged.
    /// </summary>
    private static TrailerWorldShotSetup PrepareAuctionShot(GameState state, TrailerWorldShotKind kind = TrailerWorldShotKind.Auction)
    {
        var company = PreparePlayableCompany(state);
        var player = state.Players.Single(candidate => candidate.IsHuman);
        // Highest generation first, with ties going to the lower id. First throws if no type is
        // released for the company.
        var baseType = state.TrainTypes.Values
            .Where(candidate => TrainCatalogue.IsReleasedForCompany(state, company, candidate))
            .OrderByDescending(candidate => candidate.Generation)
            .ThenBy(candidate => candidate.Id)
            .First();
        var lot = new AuctionLot
        {
            Kind = AuctionLotKind.Blueprint,
            Status = AuctionLotStatus.Live,
            Name = "Gresley Express Works Design",
            Description = "Exclusive drawings for a faster, more economical express locomotive with three authorised builds.",
            BaseTrainTypeId = baseType.Id,
            OpeningBid = 650m,
            BuyNowPrice = 1800m,
            SpeedMultiplier = 1.18f,
            MaintenanceMultiplier = 0.85m,
            BlueprintBuildAllowance = 3,
            BlueprintBuildCost = 420m
        };
        // Any current session is replaced outright. It becomes live on lot 0 with 16 seconds left,
        // and its only lot is the one built above.
        state.AuctionHouse.CurrentSession = new AuctionSession
        {
            Year = state.CurrentYear,
            Status = AuctionSessionStatus.Live,
            CurrentLotIndex = 0,
            SecondsRemaining = 16,
            Lots = [lot]
        };
        // Marks the player as watching and records this session as the one watching was set up
        // for. The auction is also unpaused so the countdown runs during capture.
        state.AuctionHouse.WatchingPlayerIds.Add(player.Id);
        state.AuctionHouse.WatchingInitializedSessionId = state.AuctionHouse.CurrentSession.Id;
        state.AuctionHouse.IsPaused = false;
        return CreateUiShot(state, kind, company, playerId: player.Id, actionId: lot.Id);
    }

    private static TrailerWorldShotSetup PrepareNavigationShot(GameState state)
    {
        // Runs PrepareSharesShot for its side effects on the player, cash and shares. The river
        // shot supplies the camera, and only the company and player ids are carried over.
        var setup = PrepareSharesShot(state);
        // The river preparation runs second, so its train changes are applied on top of the share
        // changes. The result keeps the river camera, edge and train.
        return PrepareRiverShot(state) with { Kind = TrailerWorldShotKind.Navigation, CompanyId = setup.CompanyId, PlayerId = setup.PlayerId };
    }

    /// <summary>
    /// Gives the human player cash and a small holding in the played company, and caps the treasury
    /// so that some units stay outside both.
    /// </summary>
    private static TrailerWorldShotSetup PrepareSharesShot(GameState state)
    {
        var company = PreparePlayableCompany(state);
        var player = state.Players.Single(candidate => candidate.IsHuman);
        // Player cash is raised to at least 10,000 and never lowered.
        player.Cash = Math.Max(player.Cash, 10_000m);
        // An existing position for this player and company is reused, so the unit count below
        // overwrites it instead of adding a second entry.
        var position = state.EquityPositions.FirstOrDefault(candidate => candidate.OwnerId == player.Id && candidate.CompanyId == company.Id);
        if (position == null)
        {
            position = new EquityPosition(player.Id, company.Id);
            state.EquityPositions.Add(position);
        }

        // Gives the player 1 to 4 units and keeps 2 units outside both the player and the
        // treasury. For example, 10 issued with 3 in treasury gives 4 units.
        position.Units = Math.Min(4, Math.Max(1, company.IssuedUnits - company.TreasuryUnits - 2));
        // The treasury is then capped so that the player plus the treasury leaves at least 2 units
        // free. For example, 10 issued with 4 held caps the treasury at 4.
        company.TreasuryUnits = Math.Min(company.TreasuryUnits, Math.Max(0, company.IssuedUnits - position.Units - 2));
        return CreateUiShot(state, TrailerWorldShotKind.Shares, company, playerId: player.Id);
    }

    /// <summary>
    /// Replaces every public contract with one private goods contract aimed at the city nearest the
    /// map centre, other than the company's headquarters.
    /// </summary>
    private static TrailerWorldShotSetup PrepareContractShot(GameState state)
    {
        var company = PreparePlayableCompany(state);
        var player = state.Players.Single(candidate => candidate.IsHuman);
        // A company with no headquarters city excludes nothing here. First throws if there is no
        // other city.
        var destination = state.World.Cities
            .Where(city => company.HeadquartersCityId != city.Id)
            .OrderBy(city => CoordinateDistanceFromMapCentre(state.World, city.Location))
            .First();
        // The contract is due two years after the current year. Its reward combines company
        // revenue, a president bonus and a share price rise in percent.
        var contract = new PublicContract
        {
            Name = destination.Name + " Engineering Supply Agreement",
            IsPrivate = true,
            Resource = ResourceType.Goods,
            DestinationCityId = destination.Id,
            TargetQuantity = 24,
            CreatedYear = state.CurrentYear,
            ExpiresYear = state.CurrentYear + 2,
            SecuringCost = 300m,
            Reward = new PublicContractReward { CompanyRevenue = 2_400m, PresidentBonus = 300m, SharePricePercent = 8m }
        };
        // Clearing first makes this contract the only one, so the UI has a single contract to
        // show.
        state.PublicContracts.Clear();
        state.PublicContracts.Add(contract);
        return CreateUiShot(state, TrailerWorldShotKind.Contract, company, playerId: player.Id, actionId: contract.Id);
    }

    /// <summary>
    /// Makes the player president and sole outside holder of a second company, then proposes a
    /// merger of it into the played company.
    /// </summary>
    private static TrailerWorldShotSetup PrepareMergerShot(GameState state)
    {
        var acquirer = PreparePlayableCompany(state);
        var player = state.Players.Single(candidate => candidate.IsHuman);
        // The target is the first other company by case-insensitive name. First throws if the
        // state holds only one company.
        var target = state.Companies.Where(candidate => candidate.Id != acquirer.Id).OrderBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase).First();
        target.PresidentId = player.Id;
        // Presidency is dated two years before the current year.
        target.PresidentSinceYear = state.CurrentYear - 2;
        // Removes all other holders of the target, then gives the player every non-treasury unit,
        // at least 1, so the player fully controls the target before the merger is proposed.
        state.EquityPositions.RemoveAll(position => position.CompanyId == target.Id);
        state.EquityPositions.Add(new EquityPosition(player.Id, target.Id)
        {
            Units = Math.Max(1, target.IssuedUnits - target.TreasuryUnits)
        });
        // The acquirer's treasury is raised to at least 250,000 before the proposal, so the
        // proposal is made by a well-funded acquirer.
        acquirer.Treasury = Math.Max(acquirer.Treasury, 250_000m);
        _ = CompanyMergerService.Propose(state, player.Id, acquirer.Id, target.Id, 125);
        // Assumes Propose leaves an active proposal. The return value of Propose is discarded.
        var proposal = state.CompanyMerger.ActiveProposal!;
        return CreateUiShot(state, TrailerWorldShotKind.Merger, acquirer, playerId: player.Id,
            secondaryCompanyId: target.Id, actionId: proposal.Id);
    }

    /// <summary>
    /// Finds a short stretch of new track from the company's network to nearby flat land and frames
    /// its middle edge. The route's edges go out as preview ids for drawing.
    /// </summary>
    private static TrailerWorldShotSetup PrepareConstructionShot(GameState state)
    {
        var company = PreparePlayableCompany(state);
        // Network hexes are the endpoints of company-owned edges, without duplicates. An empty
        // network means the inner loop never runs and the method throws.
        var networkHexes = state.World.Edges
            .Where(edge => edge.OwnerCompanyId == company.Id)
            .SelectMany(edge => new[] { edge.A, edge.B })
            .Distinct()
            .ToList();
        // Targets are playable, not hills, mountains or water, and outside the company network,
        // nearest the map centre first. Q and then R break ties so the order is deterministic.
        var targets = state.World.Hexes.Values
            .Where(hex => hex.IsPlayable
                          && hex.Terrain is not (TerrainType.Hills or TerrainType.Mountains or TerrainType.Water)
                          && !state.IsCompanyNetworkHex(company.Id, hex.Coordinate))
            .OrderBy(hex => CoordinateDistanceFromMapCentre(state.World, hex.Coordinate))
            .ThenBy(hex => hex.Coordinate.Q)
            .ThenBy(hex => hex.Coordinate.R)
            .ToList();
        // Each target is tried against its 12 nearest network hexes, and the first valid route
        // with an acceptable number of new segments wins. In the worst case this is up to 12 route
        // searches per target.
        foreach (var target in targets)
        foreach (var origin in networkHexes.OrderBy(coordinate => CoordinateDistance(coordinate, target.Coordinate)).Take(12))
        {
            // Uses the shortest-route option in lay-track mode. Edges without track on the result
            // are counted below as new construction.
            var route = state.FindTrackRoute(company.Id, origin, target.Coordinate, useShortestRoute: true, TrackConstructionMode.LayTrack);
            var newTrackSegments = route.Edges.Count(edge => !edge.HasTrack);
            // Keeps only routes that need 3 to 7 new segments, so the clip shows visible but short
            // construction.
            if (!route.IsValid || newTrackSegments < 3 || newTrackSegments > 7)
                continue;

            // The camera centres on the middle edge of the route. For example, a 7-edge route
            // focuses on edge 3.
            var midpoint = route.Edges[route.Edges.Count / 2];
            // The camera focuses on end A of the middle edge. ActionStart and ActionEnd carry the
            // route's two ends.
            return new TrailerWorldShotSetup(TrailerWorldShotKind.Construction, midpoint.A, midpoint.Id, null, null,
                11.5f, -68f, 4f, 0f, false, 0f, 3.5,
                company.Id,
                ActionStart: origin,
                ActionEnd: target.Coordinate,
                PreviewEdgeIds: route.Edges.Select(edge => edge.Id).ToList());
        }

        throw new InvalidOperationException("Vista Mode did not produce a usable construction trailer route.");
    }

    /// <summary>
    /// Removes the played company's oldest-generation train and its service, so the purchase screen
    /// can show that type being bought again.
    /// </summary>
    private static TrailerWorldShotSetup PrepareTrainPurchaseShot(GameState state)
    {
        var company = PreparePlayableCompany(state);
        // Services whose train is missing, or whose type id is not in TrainTypes, are dropped
        // before ordering, which keeps the TrainTypes lookup in the OrderBy from failing.
        var owned = state.TrainServices
            .Where(candidate => candidate.CompanyId == company.Id)
            .Select(candidate => new
            {
                Service = candidate,
                Train = state.CompanyTrains.FirstOrDefault(train => train.Id == candidate.CompanyTrainId)
            })
            .Where(candidate => candidate.Train != null && state.TrainTypes.ContainsKey(candidate.Train!.TrainTypeId))
            .OrderBy(candidate => state.TrainTypes[candidate.Train!.TrainTypeId].Generation)
            .FirstOrDefault() ?? throw new InvalidOperationException("Vista Mode did not produce a train that can be repurchased for the trailer.");
        // The type id is read before removal, and it is the only thing the setup keeps of the
        // train.
        var trainTypeId = owned.Train!.TrainTypeId;
        // Removes both the service and the train, so the buy screen has a type to repurchase. The
        // oldest generation is picked.
        state.TrainServices.Remove(owned.Service);
        state.CompanyTrains.Remove(owned.Train);
        return CreateUiShot(state, TrailerWorldShotKind.TrainPurchase, company, trainTypeId: trainTypeId);
    }

    /// <summary>
    /// Takes the played company's first service with a resolvable train and route, deletes that
    /// service, and leaves the train idle, passing the train and route ids to the UI.
    /// </summary>
    private static TrailerWorldShotSetup PrepareServiceSetupShot(GameState state)
    {
        var company = PreparePlayableCompany(state);
        // Order is the list order of TrainServices, so the first complete service wins.
        var target = state.TrainServices
            .Where(candidate => candidate.CompanyId == company.Id)
            .Select(candidate => new
            {
                Service = candidate,
                Train = state.CompanyTrains.FirstOrDefault(train => train.Id == candidate.CompanyTrainId),
                Route = state.TrainRoutes.FirstOrDefault(route => route.Id == candidate.TrainRouteId)
            })
            .FirstOrDefault(candidate => candidate.Train != null && candidate.Route != null)
            ?? throw new InvalidOperationException("Vista Mode did not produce a train and route for service setup.");

        // Unassigns the train so the service setup screen starts from an idle train on an existing
        // route.
        state.TrainServices.Remove(target.Service);
        // The train's link is cleared as well, so it no longer points at the deleted service.
        target.Train!.AssignedServiceId = null;
        return CreateUiShot(state, TrailerWorldShotKind.ServiceSetup, company,
            primaryTrainId: target.Train.Id, routeId: target.Route!.Id);
    }

    /// <summary>
    /// Shared first step of most UI shots. It chooses the company, settles which player is human,
    /// and funds the company.
    /// </summary>
    private static Company PreparePlayableCompany(GameState state)
    {
        // The company that sorts first by name is the one played. Its president, or else the first
        // player, becomes the only human player.
        var company = state.Companies.OrderBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
            ?? throw new InvalidOperationException("Vista Mode did not produce a company.");
        // If the president id matches no player, the first player is used. First throws if there
        // are no players.
        var player = state.Players.FirstOrDefault(candidate => candidate.Id == company.PresidentId) ?? state.Players.First();
        foreach (var candidate in state.Players)
            candidate.IsHuman = candidate.Id == player.Id;
        // The chosen player is written back as president, which matters when the fallback player
        // was used.
        company.PresidentId = player.Id;
        // Treasury is raised to at least 100,000 but never reduced.
        company.Treasury = Math.Max(company.Treasury, 100_000m);
        // Spectator mode is switched off so the shot shows a player's game rather than a spectator
        // view.
        state.IsSpectatorMode = false;
        return company;
    }

    /// <summary>
    /// Builds the setup shared by UI shots: fixed framing, no edge or secondary train, and the
    /// optional ids passed through to the named record members.
    /// </summary>
    private static TrailerWorldShotSetup CreateUiShot(
        GameState state,
        TrailerWorldShotKind kind,
        Company company,
        Guid? primaryTrainId = null,
        Guid? routeId = null,
        string? trainTypeId = null,
        Guid? playerId = null,
        Guid? secondaryCompanyId = null,
        Guid? actionId = null)
    {
        // Focuses on the headquarters city if it resolves, otherwise on the city nearest the map
        // centre.
        var headquarters = company.HeadquartersCityId is { } headquartersId
            ? state.World.Cities.FirstOrDefault(city => city.Id == headquartersId)?.Location
            : null;
        // If the headquarters id matches no city, the inner lookup gives null and the
        // nearest-to-centre city is used. A world with no cities leaves the focus null and throws
        // below.
        HexCoordinate? focusLocation = headquarters
            ?? state.World.Cities.OrderBy(city => CoordinateDistanceFromMapCentre(state.World, city.Location)).Select(city => (HexCoordinate?)city.Location).FirstOrDefault();
        if (focusLocation == null)
            throw new InvalidOperationException("Trailer UI capture needs a camera focus.");

        // Every UI shot uses the same framing numbers, so only the focus and ids differ between
        // them.
        return new TrailerWorldShotSetup(kind, focusLocation.Value, null,
            primaryTrainId, null, 16f, -58f, 12f, 0f, false, 0f, 0d, company.Id,
            routeId, trainTypeId, PlayerId: playerId, SecondaryCompanyId: secondaryCompanyId, ActionId: actionId);
    }

    /// <summary>
    /// Chooses a track edge over a river, or a major bridge, that a running train actually uses.
    /// That train is dressed up and placed just before the edge.
    /// </summary>
    private static TrailerWorldShotSetup PrepareRiverShot(GameState state)
    {
        // River crossings with track come first, double track before single, then major bridges.
        // DistinctBy drops bridges already listed as river crossings.
        var candidates = state.World.Edges
            .Where(edge => edge.HasTrack && edge.HasRiver)
            .OrderByDescending(edge => edge.HasDoubleTrack)
            .ThenBy(edge => EdgeDistanceFromMapCentre(state.World, edge))
            .Concat(state.World.Edges
                .Where(edge => edge.HasTrack && edge.TrackStructure == TrackStructureType.MajorBridge)
                .OrderBy(edge => EdgeDistanceFromMapCentre(state.World, edge)))
            .DistinctBy(edge => edge.Id)
            .ToList();

        // Candidates are tried in order, and the first edge that lies on some context's path is
        // used. An edge no running service crosses is skipped.
        foreach (var edge in candidates)
        {
            if (!TryFindTrainContextForEdge(state, edge, out var context))
                continue;
            // The train is changed before it is positioned. Adding carriages here does not alter
            // the path, so the positioning search is unaffected.
            PresentAsLongAuctionSteamTrain(state, context.Train);
            // Progress -0.45 places the train just short of the edge. On the first edge of a path,
            // this clamps to the start of the path.
            PositionTrainOnEdge(state, context, edge, -0.45);
            return new TrailerWorldShotSetup(
                TrailerWorldShotKind.River,
                edge.A,
                edge.Id,
                context.Train.Id,
                null,
                5.4f,
                -25f,
                74f,
                0f,
                true,
                1f,
                0.55);
        }

        throw new InvalidOperationException("Vista Mode did not produce a usable river-crossing trailer shot.");
    }

    /// <summary>
    /// Makes the train look like a special steam-era train of at least six carriages.
    /// </summary>
    private static void PresentAsLongAuctionSteamTrain(GameState state, CompanyTrain train)
    {
        // Takes the highest-generation type whose era is neither Diesel nor Electric. If none
        // exists, the type is left unchanged and only the carriage changes apply.
        var longAuctionType = state.TrainTypes.Values
            .Where(candidate => candidate.Era is not TrainEra.Diesel and not TrainEra.Electric)
            .OrderByDescending(candidate => candidate.Generation)
            .FirstOrDefault();
        // The type is swapped only when TrainTypes is a mutable dictionary. This replaces the
        // entry for the train's type id, which affects every train sharing that id.
        if (longAuctionType != null && state.TrainTypes is IDictionary<string, TrainType> mutableTrainTypes)
            mutableTrainTypes[train.TrainTypeId] = longAuctionType;

        train.IsSpecialEdition = true;
        // The last carriage is used as the template. Each clone copies its kind, capacity and
        // maintenance but gets its own id.
        var template = train.Carriages.LastOrDefault() ?? new TrainCarriage
        {
            Kind = CarriageKind.Passenger,
            Capacity = 20,
            MaintenancePerYear = 5m
        };
        // Pads the train to six carriages by cloning the last carriage. A train with none gets a
        // 20-seat passenger template. Trains already with six or more are left as they are.
        while (train.Carriages.Count < 6)
        {
            // With a last carriage of 30 seats and four carriages in total, two 30-seat clones are
            // added.
            var carriage = new TrainCarriage
            {
                Kind = template.Kind,
                Capacity = template.Capacity,
                MaintenancePerYear = template.MaintenancePerYear
            };
            train.Carriages.Add(carriage);
            // Copies the template's load onto each clone so the added carriages look as full as
            // the original.
            if (train.LoadsByCarriageId.TryGetValue(template.Id, out var templateLoad))
                train.LoadsByCarriageId[carriage.Id] = new CarriageLoadState
                {
                    CarriageId = carriage.Id,
                    LoadType = templateLoad.LoadType,
                    Quantity = templateLoad.Quantity,
                    OwnershipType = templateLoad.OwnershipType,
                    OwnerCompanyId = templateLoad.OwnerCompanyId,
                    ContractId = templateLoad.ContractId,
                    OriginSiteId = templateLoad.OriginSiteId,
                    AcquisitionCost = templateLoad.AcquisitionCost,
                    AverageDistanceTravelled = templateLoad.AverageDistanceTravelled
                };
        }
    }

    /// <summary>
    /// Frames a bridge-like edge without placing any train. The result carries no edge or train
    /// ids.
    /// </summary>
    private static TrailerWorldShotSetup PrepareBridgeShot(GameState state)
    {
        // An edge qualifies if it is an existing bridge, has a major bridge structure, or has
        // track over a river.
        var bridgeCandidates = state.World.Edges
            .Where(edge => edge.Type == EdgeType.ExistingBridge
                           || edge.TrackStructure == TrackStructureType.MajorBridge
                           || (edge.HasRiver && edge.HasTrack))
            .ToList();
        if (bridgeCandidates.Count == 0)
            throw new InvalidOperationException("Vista Mode did not produce a bridge detail shot.");

        // A city whose name contains "Winchester" takes priority. Otherwise the focus is the
        // bridge edge touching the most track, nearest the centre.
        var hull = state.World.Cities.FirstOrDefault(city => city.Name.Contains("Winchester", StringComparison.OrdinalIgnoreCase));
        // The candidate whose endpoints touch the most track edges wins. The edge itself counts if
        // it has track, and ties go to the edge nearest the map centre.
        var focus = hull?.Location ?? bridgeCandidates
            .OrderByDescending(edge => state.World.Edges.Count(candidate => candidate.HasTrack &&
                (candidate.A == edge.A || candidate.B == edge.A || candidate.A == edge.B || candidate.B == edge.B)))
            .ThenBy(edge => EdgeDistanceFromMapCentre(state.World, edge))
            .Select(edge => edge.A)
            .First();
        return new TrailerWorldShotSetup(
            TrailerWorldShotKind.Bridge,
            focus,
            null,
            null,
            null,
            9.5f,
            -62f,
            24f,
            0.45f,
            false,
            0f,
            0.45);
    }

    /// <summary>
    /// Shared shot for edges with a given track structure. It picks a double-track edge nearest the
    /// centre that a running train uses, and places that train just before it, with the camera
    /// values passed in by the caller.
    /// </summary>
    private static TrailerWorldShotSetup PrepareStructureShot(
        GameState state,
        TrailerWorldShotKind kind,
        TrackStructureType structure,
        float cameraSize,
        float cameraPitch,
        float cameraYaw,
        float trainLeadDistance)
    {
        // Double-track edges sort first, and within each group the edge nearest the centre comes
        // first.
        var candidates = state.World.Edges
            .Where(edge => edge.HasTrack && edge.TrackStructure == structure)
            .OrderByDescending(edge => edge.HasDoubleTrack)
            .ThenBy(edge => EdgeDistanceFromMapCentre(state.World, edge))
            .ToList();

        foreach (var edge in candidates)
        {
            if (!TryFindTrainContextForEdge(state, edge, out var context))
                continue;
            // Progress -0.62 sits farther back from the edge than the river shot's -0.45, which is
            // the train-lead distance that applies here.
            PositionTrainOnEdge(state, context, edge, -0.62);
            return new TrailerWorldShotSetup(
                kind,
                edge.A,
                edge.Id,
                context.Train.Id,
                null,
                cameraSize,
                cameraPitch,
                cameraYaw,
                0f,
                true,
                trainLeadDistance,
                0.5);
        }

        throw new InvalidOperationException($"Vista Mode did not produce a usable {structure} trailer shot.");
    }

    /// <summary>
    /// Finds a hex where track owned by at least two companies meets and places one running train
    /// per company on its edge there, giving up to two train ids.
    /// </summary>
    private static TrailerWorldShotSetup PrepareJunctionShot(GameState state)
    {
        // Each owned track edge counts at both endpoints. Hexes are ranked by the number of
        // distinct companies, then edges, then nearness to the centre.
        var junctions = state.World.Edges
            .Where(edge => edge.HasTrack && edge.OwnerCompanyId.HasValue)
            .SelectMany(edge => new[] { (Coordinate: edge.A, Edge: edge), (Coordinate: edge.B, Edge: edge) })
            .GroupBy(item => item.Coordinate)
            .Select(group => new
            {
                group.Key,
                Edges = group.Select(item => item.Edge).Distinct().ToList(),
                Companies = group.Select(item => item.Edge.OwnerCompanyId!.Value).Distinct().ToList()
            })
            .Where(item => item.Companies.Count >= 2)
            .OrderByDescending(item => item.Companies.Count)
            .ThenByDescending(item => item.Edges.Count)
            .ThenBy(item => CoordinateDistanceFromMapCentre(state.World, item.Key))
            .ToList();

        foreach (var junction in junctions)
        {
            var trainIds = new List<Guid>();
            foreach (var companyId in junction.Companies)
            {
                // Only the first edge per company at this junction is tried. If no train runs on
                // that edge, the company contributes no train, even if another of its edges has
                // one.
                var edge = junction.Edges.First(candidate => candidate.OwnerCompanyId == companyId);
                if (!TryFindTrainContextForEdge(state, edge, out var context))
                    continue;
                // Progress 0.12 puts each train just past the start of its edge, close to that
                // edge's endpoint A.
                PositionTrainOnEdge(state, context, edge, 0.12);
                trainIds.Add(context.Train.Id);
                // At most two trains are placed, one per company. A junction where fewer than two
                // companies have a running train is skipped.
                if (trainIds.Count == 2)
                    break;
            }
            if (trainIds.Count < 2)
                continue;

            return new TrailerWorldShotSetup(
                TrailerWorldShotKind.Junction,
                junction.Key,
                null,
                trainIds[0],
                trainIds[1],
                8.5f,
                -27f,
                32f,
                2.2f,
                false,
                0f,
                0.55);
        }

        throw new InvalidOperationException("Vista Mode did not produce a junction shared by two companies.");
    }

    /// <summary>
    /// Places a running train on the active path edge closest to a factory and centres the camera
    /// on that factory.
    /// </summary>
    private static TrailerWorldShotSetup PrepareIndustryShot(GameState state)
    {
        // Materialised once because the pairing below goes through every context for every
        // factory. Each context holds a path found when the list was built.
        var contexts = GetTrainContexts(state).ToList();
        // Pairs each factory with its nearest edge on any active leg path, then picks the closest
        // pair, with ties going to the factory nearest the centre.
        var industrialSpur = state.World.Factories
            .Select(factory => new
            {
                Factory = factory,
                Nearest = contexts
                    .SelectMany(context => context.Path.Select(edge => new
                    {
                        Context = context,
                        Edge = edge,
                        Distance = Math.Min(CoordinateDistance(factory.Location, edge.A), CoordinateDistance(factory.Location, edge.B))
                    }))
                    .OrderBy(item => item.Distance)
                    .ThenBy(item => item.Edge.Id)
                    .FirstOrDefault()
            })
            .Where(item => item.Nearest != null)
            .OrderBy(item => item.Nearest!.Distance)
            .ThenBy(item => CoordinateDistanceFromMapCentre(state.World, item.Factory.Location))
            .FirstOrDefault();
        if (industrialSpur?.Nearest == null)
            throw new InvalidOperationException("Vista Mode did not produce an industry beside an active train route.");

        // Progress -0.35 on the nearest edge puts the train just short of it, so it is about to
        // pass the factory.
        PositionTrainOnEdge(state, industrialSpur.Nearest.Context, industrialSpur.Nearest.Edge, -0.35);
        return new TrailerWorldShotSetup(
            TrailerWorldShotKind.Industry,
            industrialSpur.Factory.Location,
            null,
            industrialSpur.Nearest.Context.Train.Id,
            null,
            5.2f,
            -22f,
            118f,
            2f,
            false,
            0f,
            0.65
        );
    }

    /// <summary>
    /// Places a freight train just short of a processor factory at the end of its leg, with full
    /// wagons and unload orders for arrival, and enables the factory for that train's company.
    /// </summary>
    private static TrailerWorldShotSetup PrepareIndustryArrivalShot(GameState state)
    {
        // Only legs whose destination stop sits on a processor factory qualify. Coal-input
        // factories rank first, then longer trains, then the factory nearest the centre.
        var arrival = GetTrainContexts(state)
            .Where(context => context.Train.Carriages.Any(carriage => carriage.Kind == CarriageKind.Freight))
            .Select(context =>
            {
                // LegIndex comes from GetTrainContexts, which only yields legs whose stop indices
                // resolve, so this indexing is in range.
                var targetLeg = context.Route.Legs[context.LegIndex];
                var destination = context.Route.Stops[targetLeg.ToStopIndex];
                var factory = state.World.Factories.FirstOrDefault(candidate =>
                    candidate.Location == destination.Location && candidate.Kind == FactoryKind.Processor);
                return new { Context = context, Factory = factory };
            })
            .Where(candidate => candidate.Factory != null)
            .OrderByDescending(candidate => candidate.Factory!.PrimaryInput == ResourceType.Coal)
            .ThenByDescending(candidate => candidate.Context.Train.Carriages.Count)
            .ThenBy(candidate => CoordinateDistanceFromMapCentre(state.World,
                candidate.Factory!.Location))
            .FirstOrDefault();
        var factory = arrival?.Factory;
        if (factory == null)
        {
            throw new InvalidOperationException("Vista Mode did not produce a freight route terminating at a factory.");
        }
        var context = arrival!.Context;
        // Lowers the factory's availability year to the current year at most, so a factory
        // scheduled for later is usable now.
        factory.AvailableFromYear = Math.Min(factory.AvailableFromYear, state.CurrentYear);
        // An existing funding record is set to Neutral. Factories without a record are left
        // without one.
        var funding = FactoryInvestmentService.Get(state, factory.Id);
        if (funding != null) funding.Status = FactoryFundingStatus.Neutral;
        // Inventory settings are per company, and here they are set for the arriving train's
        // company, so imports and production both run for it.
        var inventory = factory.GetInventory(context.Train.CompanyId);
        inventory.ImportsEnabled = true;
        inventory.ProductionEnabled = true;
        // Resources without their own arm map to the coal load type.
        var load = GetCarriageLoadType(factory.PrimaryInput);
        // Orders are keyed on the leg after the current one, so unloading happens on arrival at
        // the factory. The modulo wraps the last leg back to leg 0.
        var arrivalLegIndex = (context.LegIndex + 1) % context.Route.Legs.Count;
        if (!context.Service.OrdersByLegIndex.TryGetValue(arrivalLegIndex, out var orders))
        {
            orders = new Dictionary<Guid, CarriageLegOrder>();
            context.Service.OrdersByLegIndex[arrivalLegIndex] = orders;
        }
        // Each freight wagon is filled to capacity with the input load. Any existing load on a
        // wagon is replaced, and any other carriage kind is left as it is.
        foreach (var carriage in context.Train.Carriages.Where(carriage => carriage.Kind == CarriageKind.Freight))
        {
            context.Train.LoadsByCarriageId[carriage.Id] = new CarriageLoadState
            {
                CarriageId = carriage.Id,
                LoadType = load,
                Quantity = carriage.Capacity
            };
            orders[carriage.Id] = new CarriageLegOrder
            {
                Order = CarriageOrder.UnloadAndLoad,
                LoadType = load,
                KeepExcessCargo = true
            };
        }

        // Path[^1] is the final edge of the leg, so at 0.18 progress the train is just short of
        // the destination stop.
        PositionTrainOnEdge(state, context, context.Path[^1], 0.18);
        return new TrailerWorldShotSetup(
            TrailerWorldShotKind.IndustryArrival,
            factory.Location,
            null,
            context.Train.Id,
            null,
            7.2f,
            -30f,
            112f,
            0.35f,
            false,
            0f,
            0.8,
            context.Train.CompanyId,
            ActionId: factory.Id
        );
    }

    /// <summary>
    /// Chooses a long, plain stretch of an active leg and places a train on it for a chase camera,
    /// preferring early-era trains with many passenger carriages.
    /// </summary>
    private static TrailerWorldShotSetup PrepareTrainFollowShot(GameState state)
    {
        // Paths need at least five edges, and only edges from index 1 to Count-3 qualify, so the
        // first edge and the last two are excluded. A 5-edge path allows edges 1 and 2.
        var longHaul = GetTrainContexts(state)
            .Where(context => context.Path.Count >= 5)
            .SelectMany(context => context.Path
                .Select((edge, index) => new { Context = context, Edge = edge, Index = index })
                .Where(item => item.Index >= 1 && item.Index <= context.Path.Count - 3))
            .Where(item => item.Edge.TrackStructure == TrackStructureType.None
                           && state.World.Hexes[item.Edge.A].City == null
                           && state.World.Hexes[item.Edge.B].City == null)
            .OrderBy(item => state.TrainTypes[item.Context.Train.TrainTypeId].Era)
            .ThenByDescending(item => item.Context.Train.Carriages.Count(carriage => carriage.Kind == CarriageKind.Passenger))
            .ThenBy(item => item.Context.Train.Carriages.Count)
            .ThenByDescending(item => state.World.Hexes[item.Edge.A].Terrain is TerrainType.Plains ? 1 : 0)
            .ThenBy(item => EdgeDistanceFromMapCentre(state.World, item.Edge))
            .ThenBy(item => item.Context.Train.Name)
            .FirstOrDefault() ?? throw new InvalidOperationException("Vista Mode did not produce a scenic route for the train-follow shot.");

        // Progress 0.12 puts the train just into the chosen edge, which is also the camera's
        // focus.
        PositionTrainOnEdge(state, longHaul.Context, longHaul.Edge, 0.12);
        return new TrailerWorldShotSetup(
            TrailerWorldShotKind.TrainFollow,
            longHaul.Edge.A,
            longHaul.Edge.Id,
            longHaul.Context.Train.Id,
            null,
            3.35f,
            -22f,
            72f,
            0f,
            true,
            0.65f,
            0.72
        );
    }

    /// <summary>
    /// Frames the city nearest the map centre and names a company, without changing any state.
    /// </summary>
    private static TrailerWorldShotSetup PrepareRivalsShot(GameState state)
    {
        // First throws if the world has no cities.
        var focus = state.World.Cities.OrderBy(city => CoordinateDistanceFromMapCentre(state.World, city.Location)).First().Location;
        // Unlike PreparePlayableCompany, this name sort uses the default comparer, so it is
        // culture-sensitive and case-sensitive.
        var company = state.Companies.OrderBy(candidate => candidate.Name).First();
        return new TrailerWorldShotSetup(
            TrailerWorldShotKind.Rivals,
            focus,
            null,
            null,
            null,
            22f,
            -48f,
            18f,
            0.4f,
            false,
            0f,
            0.35,
            company.Id
        );
    }

    /// <summary>
    /// Wide framing of the whole network centred on the city nearest the map centre, with no trains
    /// and no state changes.
    /// </summary>
    private static TrailerWorldShotSetup PrepareNetworkShot(GameState state)
    {
        // With no cities, FirstOrDefault gives the default coordinate as the focus.
        var focus = state.World.Cities
            .OrderBy(city => CoordinateDistanceFromMapCentre(state.World, city.Location))
            .Select(city => city.Location)
            .FirstOrDefault();
        return new TrailerWorldShotSetup(
            TrailerWorldShotKind.Network,
            focus,
            null,
            null,
            null,
            28f,
            -39f,
            18f,
            2f,
            false,
            0f,
            1.0
        );
    }

    /// <summary>
    /// Stages up to three passenger trains arriving at one city from a junction stop, with full
    /// loads and demand to unload into, and spaces them along their paths.
    /// </summary>
    private static TrailerWorldShotSetup PrepareRevenueShot(GameState state)
    {
        // Keeps passenger trains whose current leg runs from a junction stop to a city stop. The
        // two index checks guard the stop lookups in the next filter.
        var arrivals = GetTrainContexts(state)
            .Where(context => context.Train.Carriages.Any(carriage => carriage.Kind == CarriageKind.Passenger))
            .Where(context => context.Route.Legs[context.LegIndex].FromStopIndex < context.Route.Stops.Count)
            .Where(context => context.Route.Legs[context.LegIndex].ToStopIndex < context.Route.Stops.Count)
            .Where(context =>
            {
                var targetLeg = context.Route.Legs[context.LegIndex];
                return context.Route.Stops[targetLeg.FromStopIndex].Kind == TrainScheduleStopKind.TrackJunction
                       && context.Route.Stops[targetLeg.ToStopIndex].Kind == TrainScheduleStopKind.City;
            })
            .ToList();
        // Arrivals are grouped by destination city, and each train is counted once. The city with
        // the most trains wins, then the one with the most distinct companies, then the first by
        // name.
        var selectedGroup = arrivals
            .GroupBy(context =>
            {
                var targetLeg = context.Route.Legs[context.LegIndex];
                return context.Route.Stops[targetLeg.ToStopIndex].CityId;
            })
            .Select(group => new { CityId = group.Key, Contexts = group.DistinctBy(context => context.Train.Id).ToList() })
            .OrderByDescending(group => group.Contexts.Count)
            .ThenByDescending(group => group.Contexts.Select(context => context.Train.CompanyId).Distinct().Count())
            .ThenBy(group => state.World.Cities.FirstOrDefault(city => city.Id == group.CityId)?.Name)
            .FirstOrDefault() ?? throw new InvalidOperationException("Vista Mode did not produce a passenger arrival for the revenue trailer shot.");

        // Single throws if the chosen city id matches no city or matches more than one.
        var destination = state.World.Cities.Single(city => city.Id == selectedGroup.CityId);
        var selected = new List<TrainContext>();
        var selectionPool = selectedGroup.Contexts.ToList();
        // Greedy pick of up to three trains. It prefers a company not yet chosen, then a train
        // type not yet chosen (case-insensitive), then special editions, then longer trains, then
        // name.
        while (selected.Count < 3 && selectionPool.Count > 0)
        {
            var next = selectionPool
                .OrderByDescending(context => selected.All(item => item.Train.CompanyId != context.Train.CompanyId))
                .ThenByDescending(context => selected.All(item =>
                    !string.Equals(item.Train.TrainTypeId, context.Train.TrainTypeId, StringComparison.OrdinalIgnoreCase)))
                .ThenByDescending(context => context.Train.IsSpecialEdition)
                .ThenByDescending(context => context.Train.Carriages.Count)
                .ThenBy(context => context.Train.Name)
                .First();
            selected.Add(next);
            selectionPool.Remove(next);
        }
        if (selected.Count == 0)
            throw new InvalidOperationException("Revenue trailer shot has no distinct trains.");
        // The third train gets one extra passenger carriage of half its first passenger carriage's
        // capacity, but at least 20. For example, a 50-seat template gives 25. This runs before
        // the capacity sum and the load loop, so the new carriage is counted and filled.
        if (selected.Count >= 3 && selected[2].Train.Carriages.FirstOrDefault(carriage => carriage.Kind == CarriageKind.Passenger) != null)
        {
            var template = selected[2].Train.Carriages.First(carriage => carriage.Kind == CarriageKind.Passenger);
            var carriage = new TrainCarriage
            {
                Kind = CarriageKind.Passenger,
                Capacity = Math.Max(20, template.Capacity / 2),
                MaintenancePerYear = template.MaintenancePerYear
            };
            selected[2].Train.Carriages.Add(carriage);
            // The new carriage needs an order on every leg, not only the arrival leg, or it would
            // have no load instructions elsewhere on the route.
            foreach (var orders in selected[2].Service.OrdersByLegIndex.Values)
                orders[carriage.Id] = new CarriageLegOrder
                {
                    Order = CarriageOrder.UnloadAndLoad,
                    LoadType = CarriageLoadType.Passenger,
                    KeepExcessCargo = true
                };
        }
        // TotalPassengerCapacity is read after the extra carriage is added, so that carriage's
        // seats are included in the demand.
        var combinedPassengerCapacity = selected.Sum(context => context.Train.TotalPassengerCapacity);
        // Demand is twice the combined seats, with a floor of 50, so all selected trains can
        // unload fully. For example, 3 trains with 60 seats each add 360.
        destination.AddDemand(ResourceType.Passengers, Math.Max(50, combinedPassengerCapacity * 2));

        for (var index = 0; index < selected.Count; index++)
        {
            var context = selected[index];
            var originLeg = context.Route.Legs[context.LegIndex];
            var origin = context.Route.Stops[originLeg.FromStopIndex];
            // As in the industry arrival shot, orders go on the next leg index, wrapping to 0
            // after the last leg, and are created if missing.
            var arrivalLegIndex = (context.LegIndex + 1) % context.Route.Legs.Count;
            if (!context.Service.OrdersByLegIndex.TryGetValue(arrivalLegIndex, out var orders))
            {
                orders = new Dictionary<Guid, CarriageLegOrder>();
                context.Service.OrdersByLegIndex[arrivalLegIndex] = orders;
            }
            // Each passenger carriage is filled to capacity, with every passenger recorded as
            // boarding at the leg's origin stop city.
            foreach (var carriage in context.Train.Carriages.Where(carriage => carriage.Kind == CarriageKind.Passenger))
            {
                context.Train.LoadsByCarriageId[carriage.Id] = new CarriageLoadState
                {
                    CarriageId = carriage.Id,
                    LoadType = CarriageLoadType.Passenger,
                    Quantity = carriage.Capacity,
                    PassengerOrigins = new Dictionary<Guid, PassengerOriginLoad>
                    {
                        [origin.CityId] = new PassengerOriginLoad { Quantity = carriage.Capacity }
                    }
                };
                orders[carriage.Id] = new CarriageLegOrder
                {
                    Order = CarriageOrder.UnloadAndLoad,
                    LoadType = CarriageLoadType.Passenger,
                    KeepExcessCargo = true
                };
            }
            // Revenue suppression is switched off so that the arrival of these loads can earn
            // revenue.
            context.Service.SuppressRevenue = false;
            // Train 0 sits on the last edge, and each later train trails two more edges back. For
            // example, on a 4-edge path train 2 would need 4 edges back, which clamps to 3, so it
            // sits on edge 0.
            var visibleTrailSegments = Math.Min(index * 2, context.Path.Count - 1);
            var currentEdgeIndex = context.Path.Count - 1 - visibleTrailSegments;
            PositionTrainOnEdge(state, context, context.Path[currentEdgeIndex], 0.52);
        }

        // The second train id is null when only one train was selected. A third train is placed,
        // but the setup does not carry its id.
        return new TrailerWorldShotSetup(
            TrailerWorldShotKind.Revenue,
            destination.Location,
            null,
            selected[0].Train.Id,
            selected.ElementAtOrDefault(1)?.Train.Id,
            9.5f,
            -48f,
            24f,
            0.65f,
            false,
            0f,
            0.9);
    }

    /// <summary>
    /// Coal, steel, oil, goods and products map to matching load types, and any other resource
    /// falls back to coal.
    /// </summary>
    private static CarriageLoadType GetCarriageLoadType(ResourceType resource) => resource switch
    {
        ResourceType.Coal => CarriageLoadType.Coal,
        ResourceType.Steel => CarriageLoadType.Steel,
        ResourceType.Oil => CarriageLoadType.Oil,
        ResourceType.Goods => CarriageLoadType.Goods,
        ResourceType.Products => CarriageLoadType.Products,
        _ => CarriageLoadType.Coal
    };

    /// <summary>
    /// Finds the longest running train, ties by name, whose computed leg path contains the edge.
    /// The out value is null when it returns false.
    /// </summary>
    private static bool TryFindTrainContextForEdge(GameState state, MapEdge edge, out TrainContext context)
    {
        // Each call rebuilds every context and so repeats every path search. Callers that loop
        // over candidate edges pay this for each edge.
        context = GetTrainContexts(state)
            .Where(candidate => candidate.Path.Any(pathEdge => pathEdge.Id == edge.Id))
            .OrderByDescending(candidate => candidate.Train.Carriages.Count)
            .ThenBy(candidate => candidate.Train.Name)!
            .FirstOrDefault();
        return context != null;
    }

    private static IEnumerable<TrainContext> GetTrainContexts(GameState state)
    {
        // Yields one context per leg of every enabled, running service whose train, route, stop
        // indices and track path all resolve. The results are ordered by service name.
        foreach (var service in state.TrainServices.Where(service => service.IsEnabled && service.IsRunning).OrderBy(service => service.Name))
        {
            var train = state.CompanyTrains.FirstOrDefault(candidate => candidate.Id == service.CompanyTrainId);
            var route = state.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
            // Services whose train or route id does not resolve yield nothing.
            if (train == null || route == null)
                continue;

            for (var legIndex = 0; legIndex < route.Legs.Count; legIndex++)
            {
                var leg = route.Legs[legIndex];
                var from = route.Stops.ElementAtOrDefault(leg.FromStopIndex);
                var to = route.Stops.ElementAtOrDefault(leg.ToStopIndex);
                if (from == null || to == null)
                    continue;
                // The path is found afresh between the two stop locations on the company's track,
                // so it is the current track path, not one stored on the route.
                var path = TrackRouteFinder.FindPath(state, route.CompanyId, from.Location, to.Location);
                if (path == null || path.Count == 0)
                    continue;
                // The same train can appear once per leg, so callers that need distinct trains
                // deduplicate by train id.
                yield return new TrainContext(service, train, route, legIndex, path);
            }
        }
    }

    /// <summary>
    /// Places the train partway along its leg by solving for the fraction of the leg that maps to a
    /// target position in edge units. The run state is then set to match.
    /// </summary>
    private static void PositionTrainOnEdge(GameState state, TrainContext context, MapEdge edge, double edgeProgress)
    {
        // If the edge is not on this context's path, the method returns and leaves the train's
        // state unchanged.
        var edgeIndex = context.Path.FindIndex(candidate => candidate.Id == edge.Id);
        if (edgeIndex < 0)
            return;
        // Clamps the target to the path length; for example, a 6-edge path with progress -0.45 on
        // edge 0 clamps to 0, and progress 0.52 on edge 5 gives 5.52, under the 5.99 ceiling.
        var targetPosition = Math.Clamp(edgeIndex + edgeProgress, 0, Math.Max(0.01, context.Path.Count - 0.01));

        // Bisects the normalised path fraction in [0, 1] so that the edge-space position from
        // TrainStateMachine matches the target. This relies on GetPathEdgePosition rising as the
        // fraction rises.
        var low = 0d;
        var high = 1d;
        // Thirty-six halvings shrink the interval to about 1.5e-11 of the path, well below one
        // frame of train movement.
        for (var iteration = 0; iteration < 36; iteration++)
        {
            var middle = (low + high) / 2d;
            var position = TrainStateMachine.GetPathEdgePosition(state, context.Path, middle);
            if (position < targetPosition)
                low = middle;
            else
                high = middle;
        }

        // The run state, leg and stop are set after the search, so the train resumes on the same
        // leg whose path was searched.
        var leg = context.Route.Legs[context.LegIndex];
        // The train is forced into the running state on this leg, starting from the leg's from
        // stop, and any return-for-traffic state is cleared.
        context.Train.RunState = TrainRunState.Running;
        context.Train.CurrentLegIndex = context.LegIndex;
        context.Train.CurrentStopIndex = leg.FromStopIndex;
        context.Train.IsReturningForTraffic = false;
        // Elapsed time is the leg travel time scaled by the found fraction, backed off by 0.008 of
        // the leg. Max(0, ...) keeps a target at the very start of the path from giving negative
        // elapsed seconds.
        context.Train.StateElapsedSeconds = TrainStateMachine.GetLegTravelSeconds(state, context.Train, context.Route) * Math.Max(0, low - 0.008);
    }

    /// <summary>
    /// An edge's distance from the map centre is the smaller of its two endpoint distances.
    /// </summary>
    private static double EdgeDistanceFromMapCentre(ValteBex.World.World world, MapEdge edge) => Math.Min(
        CoordinateDistanceFromMapCentre(world, edge.A),
        CoordinateDistanceFromMapCentre(world, edge.B));

    /// <summary>
    /// Uses Manhattan distance in axial Q/R space from the mean of all hex coordinates. This is
    /// used for ordering only, and an empty map gives 0.
    /// </summary>
    private static double CoordinateDistanceFromMapCentre(ValteBex.World.World world, HexCoordinate coordinate)
    {
        // The centre is recomputed on every call, and these calls sit inside sort keys. Ranking
        // many candidates repeats this average over all hexes many times.
        var coordinates = world.Hexes.Keys;
        if (coordinates.Count == 0)
            return 0;
        var centreQ = coordinates.Average(item => item.Q);
        var centreR = coordinates.Average(item => item.R);
        return Math.Abs(coordinate.Q - centreQ) + Math.Abs(coordinate.R - centreR);
    }

    /// <summary>
    /// Manhattan distance in Q/R, not true hex distance. It is used only to rank candidates.
    /// </summary>
    private static int CoordinateDistance(HexCoordinate first, HexCoordinate second) =>
        Math.Abs(first.Q - second.Q) + Math.Abs(first.R - second.R);

    /// <summary>
    /// One leg of one running service, with the path found for it. LegIndex indexes Route.Legs, and
    /// Path runs from the leg's from stop to its to stop.
    /// </summary>
    private sealed record TrainContext(
        TrainService Service,
        CompanyTrain Train,
        TrainRoute Route,
        int LegIndex,
        List<MapEdge> Path);
}
