/*
 * Applies player and company commands to the shared simulation State. The commands cover train
 * routes and services, company founding and floating, stations, warehouses, factories, operations,
 * and player loans. Each handler finds its entities by id, usually limited to the commanding
 * company. Most handlers check their rules first and throw InvalidOperationException with a
 * readable message before changing any state, then report the change through DebugMessage. A route
 * deletion, a service stop or a manual return does not halt a moving train at once: it sets
 * IsStoppingAtNextStop so the service winds down at its next stop, while a train that is not
 * moving is finished off immediately through TrainStateMachine. A resolved auction lot is turned
 * into an AuctionLotResult event.
 */
namespace ValteBex.Core;

using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;

public partial class Simulation
{
    /// <summary>
    /// Marks the route as pending deletion and stops it. Each of its services is then either set to
    /// retire at its next stop, if the train is positioning or running, or completed at once. The
    /// route is removed only when no service still refers to it; otherwise it stays marked as
    /// pending deletion.
    /// </summary>
    private void ApplyDeleteTrainRoute(DeleteTrainRouteCommand command)
    {
        // Single throws if the id is unknown or the route belongs to another company, so a company
        // cannot delete another company's route.
        TrainRoute route = State.TrainRoutes.Single(candidate => candidate.Id == command.RouteId && candidate.CompanyId == command.CompanyId);
        // Deleting the same route a second time is refused while the first deletion is still in
        // progress.
        if (route.IsPendingDeletion) throw new InvalidOperationException($"{route.Name} is already being deleted.");
        route.IsPendingDeletion = true;
        route.IsRunning = false;

        // The list is copied because the loop can remove services from State.TrainServices, and
        // changing a list while iterating it directly would throw.
        List<TrainService> services = State.TrainServices.Where(service => service.TrainRouteId == route.Id && service.CompanyId == command.CompanyId).ToList();
        int retiring = 0;
        foreach (TrainService service in services)
        {
            CompanyTrain? train = State.CompanyTrains.FirstOrDefault(candidate => candidate.Id == service.CompanyTrainId && candidate.CompanyId == command.CompanyId);
            // A service whose train no longer exists is simply dropped, since there is no train to
            // bring to a stop.
            if (train is null) { State.TrainServices.Remove(service); continue; }
            if (train.RunState is TrainRunState.PositioningToRouteStart or TrainRunState.Running)
            {
                // The service is forced enabled and running so it stays active until that stop.
                // The counter feeds the message, so two moving trains give "2 train(s) will stop
                // at their next scheduled stop."
                service.IsStoppingAtNextStop = true;
                service.IsEnabled = true;
                service.IsRunning = true;
                retiring++;
            }
            else TrainStateMachine.CompleteRouteDeletionAtStop(State, service, train, route);
        }

        // The check covers every company's services on this route, not only the commanding
        // company's.
        if (!State.TrainServices.Any(service => service.TrainRouteId == route.Id)) State.TrainRoutes.Remove(route);
        DebugMessage?.Invoke(retiring > 0 ? $"Deleting route: {route.Name}. {retiring} train(s) will stop at their next scheduled stop." : $"Deleted route: {route.Name}.");
    }

    /// <summary>
    /// Looks up the winning bidder and the delivery warehouse from the ids stored on the lot. If an
    /// id is null or matches nothing, that company or warehouse field in the result is null. The
    /// event fires only when it has a subscriber.
    /// </summary>
    private void RaiseAuctionLotResolved(AuctionLot lot)
    {
        Company? company = lot.CurrentBidderCompanyId is Guid companyId ? State.Companies.FirstOrDefault(company => company.Id == companyId) : null;
        string? warehouse = lot.CurrentBidDeliveryWarehouseId is Guid warehouseId
            ? State.Warehouses.FirstOrDefault(warehouse => warehouse.Id == warehouseId)?.Name
            : null;
        AuctionLotResolved?.Invoke(new AuctionLotResult(
            lot.Id,
            lot.Kind,
            lot.Name,
            lot.Status,
            company?.Id,
            company?.Name,
            lot.CurrentBid,
            lot.CargoResource,
            lot.CargoQuantity,
            warehouse,
            lot.CargoDeliveredToWarehouse,
            lot.CargoDeliveredToHeadquarters,
            lot.CargoDiscarded,
            lot.ReceivershipCompanyName,
            lot.AwardedTrainId));
    }

    /// <summary>
    /// Creates a service that binds a train to a route. The train must have no service already, the
    /// route must not be pending deletion, and validation must find the route reachable. A free
    /// operations slot is required only when the service starts immediately. The train's run
    /// progress is then reset so it begins at the first leg and stop.
    /// </summary>
    private void ApplyAssignTrainService(AssignTrainServiceCommand command)
    {
        CompanyTrain train = State.CompanyTrains.Single(candidate => candidate.Id == command.TrainId && candidate.CompanyId == command.CompanyId);
        TrainRoute route = State.TrainRoutes.Single(candidate => candidate.Id == command.RouteId && candidate.CompanyId == command.CompanyId);
        if (route.IsPendingDeletion) throw new InvalidOperationException("A route being deleted cannot accept new services.");
        // This check spans all services, so a train can belong to at most one service at a time.
        if (State.TrainServices.Any(service => service.CompanyTrainId == train.Id)) throw new InvalidOperationException("Train is already assigned to a service.");

        // null is passed because no service exists yet for this train.
        TrainRouteValidationResult validation = TrainRouteValidationService.ValidateForServiceStart(State, train, route, null);
        if (!validation.CanReachNextDestination) throw new InvalidOperationException(validation.Message);

        // A service created stopped skips the slot check, so it can be assigned even when every
        // operations slot is in use.
        if (command.StartImmediately)
        {
            Company company = State.Companies.Single(company => company.Id == command.CompanyId);
            if (!State.CanStartService(company)) throw new InvalidOperationException($"{company.Name} has no free operations slot.");
        }

        TrainService service = new()
        {
            CompanyId = command.CompanyId,
            CompanyTrainId = train.Id,
            TrainRouteId = route.Id,
            Name = $"{train.Name} on {route.Name}",
            CreatedYear = State.CurrentYear,
            IsEnabled = command.StartImmediately,
            IsRunning = command.StartImmediately
        };

        // Default orders are keyed first by leg index, then by carriage id. For example, a route
        // with 3 legs and a train with 2 carriages gives 3 legs, each holding 2 default orders.
        for (int legIndex = 0; legIndex < route.Legs.Count; legIndex++)
        {
            service.OrdersByLegIndex[legIndex] = train.Carriages.ToDictionary(
                carriage => carriage.Id,
                carriage => TrainLoadoutService.CreateDefaultOrder(State, command.CompanyId, route, legIndex, carriage));
        }

        // The service is added first and its id is then stored on the train, so the two records
        // point at each other.
        State.TrainServices.Add(service);
        train.AssignedServiceId = service.Id;
        train.RunState = TrainRunState.Idle;
        train.StateElapsedSeconds = 0;
        train.ProblemMessage = null;
        train.CurrentLegIndex = 0;
        train.CurrentStopIndex = 0;
        train.IsLoadingOrUnloading = false;
        DebugMessage?.Invoke($"Assigned train to route: {route.Name}");
    }

    /// <summary>
    /// Starting a service requires that its route is not being deleted, that the route is reachable
    /// and that a slot is free. Starting also clears the train's problem message, and clears its
    /// load warning only when that warning is about a cargo buyer. Stopping follows the same rule
    /// as route deletion: a moving train retires at its next stop, and any other train stops where
    /// it is.
    /// </summary>
    private void ApplySetTrainServiceRunning(SetTrainServiceRunningCommand command)
    {
        TrainService service = State.TrainServices.Single(candidate => candidate.Id == command.ServiceId && candidate.CompanyId == command.CompanyId);
        // Once a service is winding down to its next stop, it cannot be started or stopped again
        // until that stop is reached.
        if (service.IsStoppingAtNextStop) throw new InvalidOperationException("A service already stopping at its next stop cannot be changed.");

        if (command.IsRunning)
        {
            Company company = State.Companies.Single(company => company.Id == command.CompanyId);
            CompanyTrain train = State.CompanyTrains.Single(train => train.Id == service.CompanyTrainId);
            TrainRoute startingRoute = State.TrainRoutes.Single(route => route.Id == service.TrainRouteId);
            if (startingRoute.IsPendingDeletion || service.IsStoppingAtNextStop)
                throw new InvalidOperationException("A service retiring with a deleted route cannot be restarted.");
            TrainRouteValidationResult validation = TrainRouteValidationService.ValidateForServiceStart(State, train, startingRoute, service);
            if (!validation.CanReachNextDestination) throw new InvalidOperationException(validation.Message);
            if (!State.CanStartService(company)) throw new InvalidOperationException($"{company.Name} has no free operations slot.");
            if (train.HasCargoBuyerWarning) train.LastLoadWarning = null;
            train.ProblemMessage = null;
        }

        if (!command.IsRunning)
        {
            CompanyTrain train = State.CompanyTrains.Single(candidate => candidate.Id == service.CompanyTrainId && candidate.CompanyId == command.CompanyId);
            TrainRoute route = State.TrainRoutes.Single(candidate => candidate.Id == service.TrainRouteId);
            // A train that is positioning or running keeps its service enabled and running until
            // the state machine finishes it at the next stop.
            if (train.RunState is TrainRunState.PositioningToRouteStart or TrainRunState.Running)
            {
                service.IsStoppingAtNextStop = true;
                service.IsRunning = true;
                service.IsEnabled = true;
            }
            else TrainStateMachine.StopServiceAtCurrentStop(State, service, train);
        }
        else
        {
            // Starting a service always leaves it enabled, running and not flagged to stop.
            service.IsStoppingAtNextStop = false;
            service.IsRunning = true;
            service.IsEnabled = true;
        }

    }

    /// <summary>
    /// Sends a running train back to the previous stop. This is allowed only when the service is
    /// active, is not already winding down and is not already returning. The traffic speed
    /// multiplier is set to 1 for the return.
    /// </summary>
    private void ApplyReturnTrainToPreviousStop(ReturnTrainToPreviousStopCommand command)
    {
        TrainService service = State.TrainServices.Single(candidate => candidate.Id == command.ServiceId && candidate.CompanyId == command.CompanyId);
        CompanyTrain train = State.CompanyTrains.Single(candidate => candidate.Id == service.CompanyTrainId && candidate.CompanyId == command.CompanyId);
        if (!service.IsRunning || !service.IsEnabled || service.IsStoppingAtNextStop ||
            train.RunState != TrainRunState.Running || train.IsReturningForTraffic)
            throw new InvalidOperationException("This train cannot return to its previous stop right now.");
        train.IsReturningForTraffic = true;
        train.IsManuallyReturningToPreviousStop = true;
        train.TrafficSpeedMultiplier = 1;
        train.TrafficMessage = "Returning to the previous stop";
        // Flagging the service to stop at its next stop ends the run after the return. Until that
        // stop, the service cannot be started, stopped, edited or removed.
        service.IsStoppingAtNextStop = true;
        DebugMessage?.Invoke($"{train.Name} is returning to its previous stop.");
    }

    /// <summary>
    /// Removes a service and puts its train back into an idle state. Leg and stop progress,
    /// positioning data, the problem message and the traffic fields are all cleared. Removal is
    /// refused while the service is winding down to its next stop.
    /// </summary>
    private void ApplyRemoveTrainService(RemoveTrainServiceCommand command)
    {
        TrainService service = State.TrainServices.Single(candidate => candidate.Id == command.ServiceId && candidate.CompanyId == command.CompanyId);
        if (service.IsStoppingAtNextStop) throw new InvalidOperationException("A service retiring with a deleted route cannot be removed before its next stop.");
        // The service is still removed if its train no longer exists.
        CompanyTrain? train = State.CompanyTrains.FirstOrDefault(train => train.Id == service.CompanyTrainId);
        if (train is not null)
        {
            // The train is unlinked only if it still points at this service.
            if (train.AssignedServiceId == service.Id) train.AssignedServiceId = null;
            train.CurrentLegIndex = 0;
            train.CurrentStopIndex = 0;
            train.RunState = TrainRunState.Idle;
            train.StateElapsedSeconds = 0;
            train.PositioningStartLocation = null;
            train.PositioningViaLocation = null;
            train.PositioningViaArrivalSeconds = 0;
            train.PositioningDurationSeconds = 0;
            train.ProblemMessage = null;
            train.IsLoadingOrUnloading = false;
            train.NeedsPlatformReacquisition = false;
            train.IsReturningForTraffic = false;
            train.IsManuallyReturningToPreviousStop = false;
            train.TrafficMessage = null;
            train.TrafficSpeedMultiplier = 1;
        }
        State.TrainServices.Remove(service);
    }

    /// <summary>
    /// Copies the editable fields of the incoming service onto the stored one. The incoming
    /// object's id selects which service is updated, and the target route must belong to the same
    /// company.
    /// </summary>
    private void ApplyUpdateTrainService(UpdateTrainServiceCommand command)
    {
        TrainService incoming = command.Service;
        TrainService service = State.TrainServices.Single(candidate => candidate.Id == incoming.Id && candidate.CompanyId == command.CompanyId);
        if (service.IsStoppingAtNextStop) throw new InvalidOperationException("A service retiring with a deleted route cannot be edited.");
        TrainRoute route = State.TrainRoutes.SingleOrDefault(route => route.Id == incoming.TrainRouteId && route.CompanyId == command.CompanyId)
            ?? throw new InvalidOperationException("The selected route does not exist.");
        if (route.IsPendingDeletion) throw new InvalidOperationException("A route being deleted cannot accept services.");
        // The train's current location is read from the old route before TrainRouteId is
        // overwritten below. After the overwrite, the position could no longer be resolved against
        // the route the train is actually on.
        bool changedRoute = service.TrainRouteId != incoming.TrainRouteId;
        CompanyTrain? train = changedRoute ? State.CompanyTrains.FirstOrDefault(candidate => candidate.Id == service.CompanyTrainId) : null;
        TrainRoute? oldRoute = changedRoute ? State.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId) : null;
        HexCoordinate? currentLocation = train is null || oldRoute is null ? null : TrainStateMachine.GetCurrentRouteLocation(State, train, oldRoute);

        service.Name = incoming.Name;
        service.TrainRouteId = incoming.TrainRouteId;
        service.OrdersByLegIndex = incoming.OrdersByLegIndex;
        service.DepartureRulesByLegIndex = incoming.DepartureRulesByLegIndex;
        service.DeparturePolicy = incoming.DeparturePolicy;
        service.MaxLoadingWaitSeconds = incoming.MaxLoadingWaitSeconds;
        // After a route change, the train starts again from the first leg of the new route. It
        // positions from the place it stood on the old route. If the route is unchanged, the
        // train's progress is left as it is.
        if (changedRoute && train is not null)
        {
            train.PositioningStartLocation = currentLocation;
            train.PositioningViaLocation = null;
            train.PositioningViaArrivalSeconds = 0;
            train.PositioningDurationSeconds = 0;
            train.CurrentLegIndex = 0;
            train.CurrentStopIndex = 0;
            train.HasProcessedCurrentStop = false;
            train.StateElapsedSeconds = 0;
            train.RunState = TrainRunState.Idle;
        }
    }

    /// <summary>
    /// Issues new units to the company's treasury. This handler makes no checks and charges no
    /// cost.
    /// </summary>
    private void FloatCompany(FloatCompanyCommand command)
    {
        Company company = State.Companies.Single(candidate => candidate.Id == command.CompanyId);
        company.IssueUnitsToTreasury(command.Units);
        DebugMessage?.Invoke($"Company floated: {company.Name}");
    }

    /// <summary>
    /// The founder pays the headquarters city's charter fee plus the founder units at the command's
    /// unit price; only the unit money reaches the new company's treasury. For example, a 500 fee
    /// and 10 units at 75 costs 1,250 and leaves the company 750.
    /// </summary>
    private void FoundCompany(FoundCompanyCommand command)
    {
        Player founder = State.Players.Single(player => player.Id == command.FounderId);
        City headquarters = State.World.Cities.Single(city => city.Id == command.HeadquartersCityId);
        // A player founds only a first company, and only while presiding over none.
        if (founder.HasFoundedCompany || State.Companies.Any(company => company.PresidentId == founder.Id))
            throw new InvalidOperationException($"{founder.Name} already has a company.");
        // A headquarters city must not already be any company's headquarters, and no station may
        // stand at its location.
        if (State.Companies.Any(company => company.HeadquartersCityId == headquarters.Id) || State.GetStationAt(headquarters.Location) is not null)
            throw new InvalidOperationException($"{headquarters.Name} is not available as a headquarters.");
        // Names are compared without regard to case, so "Ironway" and "IRONWAY" count as the same
        // name.
        if (State.Companies.Any(company => string.Equals(company.Name, command.Name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"A company named {command.Name} already exists.");

        decimal founderInvestment = command.UnitPrice * command.FounderUnits;
        decimal totalCost = headquarters.CharterFee + founderInvestment;
        if (founder.Cash < totalCost)
            throw new InvalidOperationException($"{founder.Name} needs {totalCost:C0} to found {command.Name}.");

        Company company = new(command.Name, command.UnitPrice, 100)
        {
            HeadquartersCityId = headquarters.Id,
            Color = command.Color,
            PresidentId = founder.Id,
            PresidentSinceYear = State.CurrentYear
        };
        // Founder units are issued to the treasury and sold straight to the founder, as for the
        // opening auction's founder shares.
        company.IssueUnitsToTreasury(command.FounderUnits);
        company.SellTreasuryUnits(command.FounderUnits);
        // The whole amount, fee included, is taken from the founder, but only founderInvestment
        // reaches the treasury.
        founder.Cash -= totalCost;
        company.ReceiveInvestment(founderInvestment);
        State.Companies.Add(company);
        // The company receives a station at its headquarters location.
        State.AddFreeStation(company.Id, headquarters.Location, 1);
        GetOrCreatePosition(founder.Id, company.Id).AddUnits(command.FounderUnits);
        founder.HasFoundedCompany = true;
        if (founder.IsHuman) State.RegisterCampaignCompany(founder, company);
        // The trade is recorded at the unit value only; the charter fee is not part of the trade.
        RecordRailwayTrade(founder.Id, company, StockTradeAction.Buy, command.FounderUnits, founderInvestment);
        DebugMessage?.Invoke($"{founder.Name} founded {company.Name} in {headquarters.Name} for {totalCost:C0}.");
    }

    /// <summary>
    /// The build cost is read before the station is built, so the message reports the price that
    /// applied when building.
    /// </summary>
    private void BuildStation(BuildStationCommand command)
    {
        Company company = State.Companies.Single(candidate => candidate.Id == command.CompanyId);
        decimal cost = State.GetStationBuildCost(company);
        if (!State.TryBuildStation(command.CompanyId, command.Location, out Station station, out string reason))
            throw new InvalidOperationException(reason);
        DebugMessage?.Invoke($"{company.Name} built {station.Name} for {cost:C0}.");
    }

    /// <summary>
    /// The station's level and upgrade cost are read before the upgrade, so the message can show
    /// the old level, the new level and the price paid.
    /// </summary>
    private void UpgradeStation(UpgradeStationCommand command)
    {
        Station? station = State.Stations.FirstOrDefault(candidate => candidate.Id == command.StationId);
        int previousLevel = station?.Level ?? 0;
        decimal cost = station?.UpgradeCost ?? decimal.Zero;
        if (!State.TryUpgradeStation(command.CompanyId, command.StationId, out string reason))
            throw new InvalidOperationException(reason);
        Company company = State.Companies.Single(candidate => candidate.Id == command.CompanyId);
        DebugMessage?.Invoke($"{company.Name} upgraded {station!.Name} from level {previousLevel} to level {station.Level} for {cost:C0}.");
    }

    private void SelectLegacyUpgrade(SelectLegacyUpgradeCommand command)
    {
        LegacyUpgradeChoice chosen = State.SelectLegacyUpgrade(command.DraftId, command.ChoiceId);
        DebugMessage?.Invoke($"Legacy upgrade chosen: {chosen.Name} ({chosen.Effect}).");
    }

    /// <summary>
    /// The treasury must hold at least the upgrade cost; a treasury exactly equal to the cost
    /// passes.
    /// </summary>
    private void ImproveOperations(ImproveOperationsCommand command)
    {
        Company company = State.Companies.Single(candidate => candidate.Id == command.CompanyId);
        decimal cost = State.GetOperationsUpgradeCost(company);
        if (company.Treasury < cost) throw new InvalidOperationException("Company does not have enough treasury cash.");
        company.ImproveOperations(cost);
        DebugMessage?.Invoke($"Company improved: {company.Name} now has {company.Operations} operations.");
    }

    /// <summary>
    /// The checks run in this order: the factory's availability year, then this company's capacity
    /// limit, then cash. The cost is read before Upgrade, so the company pays the price for its
    /// current level.
    /// </summary>
    private void UpgradeFactory(UpgradeFactoryCommand command)
    {
        Company company = State.Companies.Single(company => company.Id == command.CompanyId);
        Factory factory = State.World.Factories.Single(factory => factory.Id == command.FactoryId);
        if (factory.AvailableFromYear > State.CurrentYear) throw new InvalidOperationException("This factory is not available yet.");
        if (!factory.CanUpgrade(company.Id)) throw new InvalidOperationException("Factory account is already at maximum capacity.");
        decimal cost = factory.GetUpgradeCost(company.Id);
        if (company.Treasury < cost) throw new InvalidOperationException($"{company.Name} needs {cost:C0} to upgrade this factory.");
        company.SpendTreasury(cost);
        factory.Upgrade(company.Id);
        FactoryCompanyInventory inventory = factory.GetInventory(company.Id);
        DebugMessage?.Invoke($"{company.Name} upgraded its capacity at {factory.Name} to level {inventory.Level} " +
            $"({factory.GetBatchCapacity(company.Id)} production batches).");
    }

    /// <summary>
    /// Only an open processing works can be changed, and the on/off switches apply only to the
    /// commanding company's inventory at that factory.
    /// </summary>
    private void SetFactoryOperations(SetFactoryOperationsCommand command)
    {
        Company company = State.Companies.SingleOrDefault(company => company.Id == command.CompanyId)
            ?? throw new InvalidOperationException("Company not found.");
        Factory factory = State.World.Factories.SingleOrDefault(factory => factory.Id == command.FactoryId)
            ?? throw new InvalidOperationException("Factory not found.");
        if (factory.Kind != FactoryKind.Processor || !FactoryInvestmentService.IsOpen(State, factory, State.CurrentYear))
        {
            throw new InvalidOperationException("Factory operations can only be changed at an open processing works.");
        }

        FactoryCompanyInventory inventory = factory.GetInventory(company.Id);
        inventory.ProductionEnabled = command.ProductionEnabled;
        inventory.ImportsEnabled = command.ImportsEnabled;
    }

    /// <summary>
    /// The principal is rounded to a whole number and must be a positive multiple of 250. A player
    /// cannot borrow while any loan is in arrears. Total outstanding principal may not exceed 1000.
    /// For example, a player who already owes 500 in principal can borrow at most 500 more, so a
    /// request for 750 is refused.
    /// </summary>
    private void TakePlayerLoan(TakePlayerLoanCommand command)
    {
        Player player = State.Players.Single(player => player.Id == command.PlayerId);
        if (player.IsBankrupt) throw new InvalidOperationException("Bankrupt players cannot take loans.");
        // Rounding comes before the chunk check. A request of 249.6 becomes 250 and is accepted,
        // while 374.5 becomes 375 and is refused.
        decimal principal = decimal.Round(command.Principal, 0, MidpointRounding.AwayFromZero);
        if (principal <= decimal.Zero) throw new InvalidOperationException("Loan principal must be positive.");
        if (principal % 250m != decimal.Zero) throw new InvalidOperationException($"Loans must be taken in {250m:C0} chunks.");
        if (player.HasLoanArrears) throw new InvalidOperationException("Player cannot take a new loan while in arrears.");
        decimal availableCapacity = 1000m - player.OutstandingLoanPrincipal;
        if (principal > availableCapacity) throw new InvalidOperationException($"Player can only borrow another {availableCapacity:C0}.");

        // The amount due is 130% of the principal, repaid over 4 years. For example, 500 borrowed
        // gives 650 due.
        decimal repaymentDue = Math.Ceiling(principal * 1.30m);
        player.Cash += principal;
        player.Loans.Add(new PlayerLoan
        {
            OriginalPrincipal = principal,
            RemainingBalance = repaymentDue,
            YearsRemaining = 4
        });
        DebugMessage?.Invoke($"{player.Name} took a {principal:C0} loan; {repaymentDue:C0} due over {4} years.");
    }

    /// <summary>
    /// The player's cash must cover the full requested amount, but only up to the outstanding
    /// balance is taken. For example, a player with 700 cash who requests 1000 while owing 650 is
    /// refused, even though 650 would be affordable.
    /// </summary>
    private void RepayPlayerLoan(RepayPlayerLoanCommand command)
    {
        Player player = State.Players.Single(player => player.Id == command.PlayerId);
        if (player.IsBankrupt) throw new InvalidOperationException("Bankrupt players are out of the game.");
        decimal requested = decimal.Round(command.Amount, 0, MidpointRounding.AwayFromZero);
        if (requested <= decimal.Zero) throw new InvalidOperationException("Repayment amount must be positive.");
        if (player.Cash < requested) throw new InvalidOperationException("Player does not have enough cash.");
        if (player.OutstandingLoanBalance <= decimal.Zero) throw new InvalidOperationException("Player has no loan debt.");
        decimal amount = Math.Min(requested, player.OutstandingLoanBalance);
        player.Cash -= amount;
        decimal remaining = amount;
        // Loans in arrears are paid first, then loans with the fewest years left. The list is
        // copied because fully repaid loans are removed inside the loop.
        foreach (PlayerLoan loan in player.Loans.OrderByDescending(loan => loan.HasArrears).ThenBy(loan => loan.YearsRemaining).ToList())
        {
            if (remaining <= decimal.Zero) break;
            decimal payment = Math.Min(remaining, loan.RemainingBalance);
            loan.RemainingBalance -= payment;
            remaining -= payment;
            // Any payment toward a loan, even a partial one, clears that loan's arrears flag.
            loan.HasArrears = false;
            if (loan.RemainingBalance <= decimal.Zero) player.Loans.Remove(loan);
        }
        DebugMessage?.Invoke($"{player.Name} repaid {amount:C0} of loan debt early.");
    }

    /// <summary>
    /// All placement and cost checks happen inside TryBuildWarehouse; the message gives the
    /// location's Q and R coordinates.
    /// </summary>
    private void BuildWarehouse(BuildWarehouseCommand command)
    {
        if (!State.TryBuildWarehouse(command.CompanyId, command.Location, out Warehouse warehouse, out string reason))
            throw new InvalidOperationException(reason);
        Company company = State.Companies.Single(company => company.Id == command.CompanyId);
        DebugMessage?.Invoke($"{company.Name} built {warehouse.Name}, a level {warehouse.Level} warehouse at {command.Location.Q},{command.Location.R}.");
    }
}
