/*
 * Drives a company's or player's AI decisions about stations, a scenario-required warehouse,
 * double-track corridors and personal loan debt. Each routine reads the current
 * `simulation.State`, ranks candidates in a fixed order and acts on at most one, usually through
 * `TryApply` with a command. `ConsiderDoubleTrackUpgrade` instead builds track directly through
 * the state. It also shares the `LastDoubleTrackConsiderationYear` map, which limits it to one
 * pass per company each year. The debt helpers judge triage against a reserve that adds the annual
 * loan payment, but repayment keeps back only the profile's cash reserve.
 */
using ValteBex.Core;
using ValteBex.Commands;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;
using ValteBex.Map;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    private static void ManageStations(Simulation simulation, Company company)
    {
        var state = simulation.State;
        // A station qualifies when enough company services stop there (at least level + 1) or when
        // lifetime visitors reach 8 at level 1 or 24 at other levels. For example, a level-2
        // station qualifies with 3 services, but not with 2 services and 20 visitors. The busiest
        // station is picked first.
        var upgradable = state.Stations
            .Where(station => station.OwnerCompanyId == company.Id && station.CanUpgrade)
            .Select(station => new { Station = station, Use = CountCompanyServicesAt(state, company.Id, station.Location) })
            .Where(candidate => candidate.Use >= candidate.Station.Level + 1 || candidate.Station.LifetimeVisitors >= (candidate.Station.Level == 1 ? 8 : 24))
            .OrderByDescending(candidate => candidate.Station.LifetimeVisitors)
            .ThenByDescending(candidate => candidate.Use)
            .FirstOrDefault();
        // The upgrade needs a 500 buffer above its cost. If no station qualifies, or the upgrade
        // can't be afforded, control falls through to building a new station, so a call takes at
        // most one action.
        if (upgradable is not null && company.Treasury >= upgradable.Station.UpgradeCost + 500m)
        {
            TryApply(simulation, new UpgradeStationCommand(company.Id, upgradable.Station.Id), $"{company.Name} expanded a busy station.");
            return;
        }

        if (company.Treasury < state.GetStationBuildCost(company) + 500m) return;
        // Counts one entry per stop of each enabled-or-running service's route. A location
        // therefore scores once per train and once per time it appears in that route.
        var serviceLocations = (from service in state.TrainServices
                                where service.CompanyId == company.Id && (service.IsEnabled || service.IsRunning)
                                join route in state.TrainRoutes on service.TrainRouteId equals route.Id
                                from stop in route.Stops
                                group stop by stop.Location into stopGroup
                                select new { Location = stopGroup.Key, Trains = stopGroup.Count() })
            .ToDictionary(item => item.Location, item => item.Trains);
        // Cities score 20 per train plus their summed supply and demand. Factories score 20 per
        // train plus a flat 12. For example, a city with 2 trains and supply+demand of 30 scores
        // 70, and a factory with 3 trains scores 72 and wins. Only served locations without a
        // station are considered, and the first buildable one is taken.
        var site = state.World.Cities.Select(city => new
            {
                city.Location,
                Score = serviceLocations.GetValueOrDefault(city.Location) * 20
                    + city.Supply.Values.Values.Sum()
                    + city.Demand.Values.Values.Sum()
            })
            .Concat(state.World.Factories.Select(factory => new
            {
                factory.Location,
                Score = serviceLocations.GetValueOrDefault(factory.Location) * 20 + 12
            }))
            .Where(candidate => serviceLocations.ContainsKey(candidate.Location))
            .Where(candidate => state.GetStationAt(candidate.Location) is null)
            .OrderByDescending(candidate => candidate.Score)
            .FirstOrDefault(candidate => state.CanBuildStation(company.Id, candidate.Location, out _));
        if (site is not null)
            TryApply(simulation, new BuildStationCommand(company.Id, site.Location), $"{company.Name} invested in station facilities on a busy route.");
    }

    private static void ManageScenarioWarehouse(Simulation simulation, Company company)
    {
        var state = simulation.State;
        // Does nothing unless the current stage requires an owned warehouse and the company has
        // none yet.
        if (!CurrentStageRequiresOwnedWarehouse(state, company)
            || state.Warehouses.Any(warehouse => warehouse.CompanyId == company.Id))
            return;

        const decimal warehouseCost = 1300m;
        // When short of cash, asks the president to issue shares for exactly the shortfall. For
        // example, a treasury of 1000 requests 300. Treasury is checked again afterwards because
        // the issue may not raise enough.
        if (company.Treasury < warehouseCost)
        {
            var presidentId = company.PresidentId;
            if (presidentId is not null)
            {
                var president = state.Players.FirstOrDefault(player => player.Id == presidentId);
                if (president is not null) TryIssueSharesToMarket(simulation, company, president, warehouseCost - company.Treasury);
            }
            if (company.Treasury < warehouseCost) return;
        }

        var serviceLocations = state.TrainServices
            .Where(service => service.CompanyId == company.Id && (service.IsEnabled || service.IsRunning))
            .Join(state.TrainRoutes, service => service.TrainRouteId, route => route.Id, (_, route) => route)
            .SelectMany(route => route.Stops.Select(stop => stop.Location)).Distinct().ToList();
        var cityLocations = state.World.Cities.Select(city => city.Location).ToHashSet();
        var factoryLocations = state.World.Factories.Select(factory => factory.Location).ToHashSet();
        var ownedEdges = state.World.Edges.Where(edge => edge.OwnerCompanyId == company.Id).ToList();
        // Candidates are the endpoints of company-owned edges. Ordering false before true puts
        // locations without a city or factory first. Ties then go to more owned edges meeting
        // there, then to nearness to a served stop (0 for all when nothing runs). Q and R break
        // the remaining ties so the choice is repeatable.
        var candidateScores = ownedEdges
            .SelectMany(edge => new[] { edge.A, edge.B })
            .Distinct()
            .Select(location => new
            {
                Location = location,
                HasNamedSite = cityLocations.Contains(location) || factoryLocations.Contains(location),
                Degree = ownedEdges.Count(edge => edge.A == location || edge.B == location),
                NearestService = serviceLocations.Count == 0 ? 0 : serviceLocations.Min(stop => ApproximateDistance(location, stop))
            })
            .OrderBy(item => item.HasNamedSite)
            .ThenByDescending(item => item.Degree)
            .ThenBy(item => item.NearestService)
            .ThenBy(item => item.Location.Q)
            .ThenBy(item => item.Location.R)
            .FirstOrDefault(item => state.CanPlaceWarehouse(company.Id, item.Location, out _));
        if (candidateScores is not null)
            TryApply(simulation, new BuildWarehouseCommand(company.Id, candidateScores.Location), $"{company.Name} built a warehouse to support its freight compact.");
    }

    /// <summary>
    /// Counts services, not routes: two services sharing a route count twice, while a route
    /// stopping at the location several times counts once per service.
    /// </summary>
    private static int CountCompanyServicesAt(GameState state, Guid companyId, HexCoordinate location)
        => state.TrainServices
            .Where(service => service.CompanyId == companyId && (service.IsEnabled || service.IsRunning))
            .Join(state.TrainRoutes, service => service.TrainRouteId, route => route.Id, (_, route) => route)
            .Count(route => route.Stops.Any(stop => stop.Location == location));

    private static void ConsiderDoubleTrackUpgrade(Simulation simulation, Player president, Company company)
    {
        // Corridor rebuilding is a medium-difficulty ambition, and even then it happens at most once in a
        // company-year so AI decisions remain deterministic and easy to follow.
        var state = simulation.State;
        // The year is recorded before any other check, so a call that exits early still uses up
        // this company's consideration for the year.
        if (LastDoubleTrackConsiderationYear.GetValueOrDefault(company.Id) == state.CurrentYear) return;
        LastDoubleTrackConsiderationYear[company.Id] = state.CurrentYear;
        var profile = GetProfile(president);
        // Requires difficulty 2 or more, at least 900 in the treasury, and no edge of this company
        // already building or queued.
        if (profile.DifficultyValue < 2 || company.Treasury < 900m || state.World.Edges.Any(edge => edge.BuildingCompanyId == company.Id || edge.QueuedCompanyId == company.Id)) return;

        var routeUsage = new Dictionary<Guid, int>();
        var legPaths = new List<(TrainScheduleStop FromStop, TrainScheduleStop ToStop, List<MapEdge> Edges)>();
        // Unlike the station helpers, only services that are both enabled and running count here.
        var routeServices = state.TrainServices
            .Where(service => service.CompanyId == company.Id && service.IsEnabled && service.IsRunning)
            .GroupBy(service => service.TrainRouteId)
            .ToDictionary(group => group.Key, group => group.Count());
        // Paths are cached by stop-location pair across all routes, and failed (null) lookups are
        // cached too, so each pair is searched once.
        var pathCache = new Dictionary<(HexCoordinate From, HexCoordinate To), List<MapEdge>?>();
        foreach (var (routeId, serviceCount) in routeServices)
        {
            var route = state.TrainRoutes.FirstOrDefault(item => item.Id == routeId);
            if (route is null) continue;
            foreach (var leg in route.Legs)
            {
                var fromStop = route.Stops[leg.FromStopIndex];
                var toStop = route.Stops[leg.ToStopIndex];
                var key = (fromStop.Location, toStop.Location);
                if (!pathCache.TryGetValue(key, out var path))
                {
                    path = TrackRouteFinder.FindPath(state, company.Id, fromStop.Location, toStop.Location);
                    pathCache[key] = path;
                }
                if (path is null || path.Count == 0) continue;
                legPaths.Add((fromStop, toStop, path));
                // Each edge accumulates the service count of every leg crossing it. For example,
                // two legs of a 2-service route over the same edge give it 4.
                foreach (var edge in path) routeUsage[edge.Id] = routeUsage.GetValueOrDefault(edge.Id) + serviceCount;
            }
        }

        // A leg qualifies when one of its single-track edges carries 2 or more services. The leg
        // with the highest summed usage wins, and shorter legs win ties.
        var arteryLeg = legPaths
            .Where(leg => leg.Edges.Any(edge => !edge.HasDoubleTrack && routeUsage.GetValueOrDefault(edge.Id) >= 2))
            .OrderByDescending(leg => leg.Edges.Sum(edge => routeUsage.GetValueOrDefault(edge.Id)))
            .ThenBy(leg => leg.Edges.Count)
            .FirstOrDefault();
        // `arteryLeg` is a value tuple, so "no candidate" shows up as the default tuple with null
        // `Edges`.
        if (arteryLeg.Edges is null) return;

        // Concentrate expensive construction on artery corridors: harder AI difficulties begin sooner.
        var threshold = MaxRouteTargetCities + profile.DifficultyValue * 8;
        // The roll is seeded by the decision seed, company, year and a fixed tag, so the same game
        // replays the same decision; it is in 0..99.
        var roll = SeededRoll(state.AiDecisionSeed, company.Id.ToString(), "double-track", state.CurrentYear, default, 100);
        // Each difficulty step adds 8 points to the chance out of 100 that construction goes ahead
        // this year.
        if (roll >= threshold) return;
        var preview = state.FindTrackRoute(company.Id, arteryLeg.FromStop.Location, arteryLeg.ToStop.Location, useShortestRoute: true,
            constructionMode: TrackConstructionMode.LayDoubleTrack);
        // Building needs a valid preview with a positive cost that leaves at least 500 in the
        // treasury.
        if (!preview.IsValid || preview.TotalCost <= 0m || company.Treasury - preview.TotalCost < 500m) return;
        if (state.TryBuildTrackRoute(company.Id, arteryLeg.FromStop.Location, arteryLeg.ToStop.Location, shortestRoute: true,
                TrackConstructionMode.LayDoubleTrack, out var reason))
        {
            simulation.AddDebugMessage($"{company.Name} began double-tracking a busy corridor for {preview.TotalCost:C0}.");
        }
        else if (!string.IsNullOrWhiteSpace(reason))
        {
            // A failure is only recorded when a reason was given.
            RecordFinancingDecision(company.Id, "Double-track upgrade deferred: " + reason);
        }
    }

    private static bool IsInDebtTriage(GameState state, Player player)
    {
        var reserve = GetPersonalSolvencyReserve(player);
        // Triage applies on arrears, negative net worth, or debt held while cash is below a
        // reserve that includes a year's loan payment.
        return player.HasLoanArrears || state.CalculatePlayerNetWorth(player) < 0m
            || (player.OutstandingLoanBalance > 0m && player.Cash < reserve);
    }

    private static decimal GetPersonalSolvencyReserve(Player player)
        => GetProfile(player).PersonalCashReserve + (player.OutstandingLoanBalance > 0m ? player.AnnualLoanPayment : 0m);

    private static void TryRepayLoanDebt(Simulation simulation, Player player)
    {
        var reserve = GetProfile(player).PersonalCashReserve;
        if (player.OutstandingLoanBalance <= 0m || player.Cash <= reserve) return;

        // Repays whichever is smaller, the balance or the cash above the reserve. For example,
        // cash 700, reserve 500 and balance 1000 repay 200. Amounts under 125 wait unless the loan
        // is in arrears.
        var amount = Math.Min(player.OutstandingLoanBalance, player.Cash - reserve);
        if (amount < 125m && !player.HasLoanArrears) return;
        TryApply(simulation, new RepayPlayerLoanCommand(player.Id, amount), $"{player.Name} repaid {amount:C0} of loan debt.");
    }
}
