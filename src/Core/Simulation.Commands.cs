/*
 * Applies one player command to the shared simulation state. Apply first gates the command: after
 * game over only legacy upgrade selection passes, and during the opening company auction only the
 * six auction commands pass. It then dispatches by command type, either straight to a service or
 * to a private helper. Those helpers look up the company, call a Try method, and turn a false
 * result into an InvalidOperationException carrying the service's message. When the dispatch
 * succeeds, the same closing steps run in a fixed order; when any handler throws, Apply exits
 * before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Auctions;
using ValteBex.Commands;
using ValteBex.Economy;
using ValteBex.Requests;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Core;

public partial class Simulation
{
    /// <summary>
    /// Entry point for every command. An exception means the command was rejected, and the
    /// purchased-train, history, tutorial, end-of-game and notification steps at the bottom are
    /// skipped for that call.
    /// </summary>
    public void Apply(ICommand command)
    {
        // Game over blocks everything except legacy upgrade selection, so an upgrade can still be
        // picked once play has ended.
        if (State.IsGameOver && command is not SelectLegacyUpgradeCommand)
            throw new InvalidOperationException("The game is over.");
        // The auction check runs after the game-over check, so while the auction is active even a
        // legacy upgrade selection is rejected here.
        if (State.OpeningCompanyAuction.IsActive && command is not (SetOpeningAuctionReadyCommand or SetOpeningAuctionLotReadyCommand or SetOpeningAuctionGameStartReadyCommand or ChooseOpeningCompanyAtReserveCommand or BuyOpeningCompanyCommand or SubmitOpeningFinalBidCommand))
            throw new InvalidOperationException("Gameplay begins after the company auction.");
        // Logged before dispatch, so it also appears for commands that go on to throw.
        DebugMessage?.Invoke("Command applied");

        switch (command)
        {
            // The ready-flag calls return nothing that is checked here; any rejection has to come
            // from the service itself.
            case SetOpeningAuctionReadyCommand ready:
                OpeningCompanyAuctionService.SetReady(State, ready.PlayerId);
                break;
            case SetOpeningAuctionLotReadyCommand ready:
                OpeningCompanyAuctionService.SetLotReady(State, ready.PlayerId, ready.CandidateId);
                break;
            case SetOpeningAuctionGameStartReadyCommand ready:
                OpeningCompanyAuctionService.SetGameStartReady(State, ready.PlayerId);
                break;
            // These three auction services report failure by returning false, which is turned into
            // an exception with a fixed message.
            case ChooseOpeningCompanyAtReserveCommand choice:
                if (!OpeningCompanyAuctionService.ChooseAtReserve(State, choice.PlayerId, choice.CandidateId))
                    throw new InvalidOperationException("That reserve-price company choice is not valid.");
                break;
            case BuyOpeningCompanyCommand buy:
                if (!OpeningCompanyAuctionService.Buy(State, buy.PlayerId, buy.CandidateId))
                    throw new InvalidOperationException("That company cannot be purchased at this price.");
                break;
            case SubmitOpeningFinalBidCommand bid:
                if (!OpeningCompanyAuctionService.SubmitFinalBid(State, bid.PlayerId, bid.CandidateId, bid.Amount))
                    throw new InvalidOperationException("That sealed bid is not valid.");
                break;
            // Floating logs a second debug line on top of the generic one written above.
            case FloatCompanyCommand floatCompany:
                DebugMessage?.Invoke("Float company command applied");
                FloatCompany(floatCompany);
                break;
            case FoundCompanyCommand found:
                FoundCompany(found);
                break;
            case AcquireUnitsCommand acquire:
                AcquireUnits(acquire);
                break;
            case BuyPublicUnitsCommand buy:
                BuyPublicUnits(buy);
                break;
            case IssueCompanySharesCommand issue:
                IssueCompanyShares(issue);
                break;
            case SellUnitsCommand sell:
                SellUnits(sell);
                break;
            case BuyBackPublicUnitsCommand buyback:
                BuyBackPublicUnits(buyback);
                break;
            case ProposeCompanyMergerCommand propose:
                // The merger service returns a message string, which goes through AddDebugMessage
                // rather than being passed to DebugMessage directly.
                AddDebugMessage(CompanyMergerService.Propose(State, propose.PlayerId, propose.AcquiringCompanyId, propose.TargetCompanyId, propose.OfferPercent));
                break;
            case VoteCompanyMergerCommand vote:
                AddDebugMessage(CompanyMergerService.Vote(State, vote.PlayerId, vote.ProposalId, vote.Vote));
                break;
            case ImproveOperationsCommand improve:
                ImproveOperations(improve);
                break;
            case TakePlayerLoanCommand take:
                TakePlayerLoan(take);
                break;
            case RepayPlayerLoanCommand repay:
                RepayPlayerLoan(repay);
                break;
            case BuildWarehouseCommand warehouse:
                BuildWarehouse(warehouse);
                break;
            case UpgradeFactoryCommand upgrade:
                UpgradeFactory(upgrade);
                break;
            case SetFactoryOperationsCommand operations:
                SetFactoryOperations(operations);
                break;
            case CommitFactoryInvestmentCommand commitment:
                FactoryInvestmentService.SetCommitment(State, commitment.CompanyId, commitment.FactoryId, commitment.TargetAmount);
                // The commitment is stored first. The name lookups that follow use Single, so a
                // company or factory ID that is absent or duplicated throws after the commitment
                // has already been set. C0 formats the amount as currency with no decimals.
                DebugMessage?.Invoke($"{State.Companies.Single(c => c.Id == commitment.CompanyId).Name} " +
                                     $"set its subscription to {commitment.TargetAmount:C0} in {State.World.Factories.Single(f => f.Id == commitment.FactoryId).Name}.");
                break;
            case CommitPersonalFactoryInvestmentCommand commitment:
                FactoryInvestmentService.SetPersonalCommitment(State, commitment.PlayerId, commitment.FactoryId, commitment.TargetAmount);
                break;
            case TradePortSharesCommand trade:
                PortInvestmentService.TradeShares(State, trade.PlayerId, trade.PortId, trade.Units);
                break;
            case TradeFactorySharesCommand trade:
                FactoryInvestmentService.TradeShares(State, trade.PlayerId, trade.FactoryId, trade.CompanyId, trade.Units);
                break;
            case BuildStationCommand build:
                BuildStation(build);
                break;
            case UpgradeStationCommand station:
                UpgradeStation(station);
                break;
            case SurveyTerritoryCommand survey:
                // Factory IDs are captured before the purchase so that factories created by the
                // survey can be told apart afterwards.
                HashSet<Guid> existingFactoryIds = State.World.Factories.Select(factory => factory.Id).ToHashSet();
                int opened = TerritoryExpansionService.Purchase(State, survey.PlayerId, new TerritorySlot(survey.TerritoryX, survey.TerritoryY));
                // Producers are prepared after the new territory exists and before the new
                // factories are queued for investment.
                PrepareIndustrialProducers();
                // Only factories whose IDs were absent from the snapshot are passed. For example,
                // with 12 factories before and 14 after, exactly the two new ones are queued.
                FactoryInvestmentService.QueueNewSites(State,
                    State.World.Factories.Where(factory => !existingFactoryIds.Contains(factory.Id)));
                // The player name is looked up with Single. The cost in the text is the literal
                // 100, and opened is the hex count returned by Purchase.
                DebugMessage?.Invoke($"{State.Players.Single(player => player.Id == survey.PlayerId).Name} " +
                                     $"surveyed new territory for £{100m:N0}, " +
                                     $"opening {opened:N0} hexes.");
                break;
            case BuildTrackRouteCommand buildRoute:
                // A false result from TryBuildTrackRoute becomes an exception carrying the state's
                // own explanation.
                if (!State.TryBuildTrackRoute(buildRoute.CompanyId, buildRoute.From, buildRoute.To,
                        buildRoute.UseShortestRoute, buildRoute.ConstructionMode, out string trackMessage))
                    throw new InvalidOperationException(trackMessage);
                // Reached only after a successful build, so a failed build never records the AI
                // delay start.
                RecordScenarioAiDelayStartIfHumanTrackExists();
                break;
            case ModifyTrackCommand modify:
                // EdgeIds and the Remove flag go to the state unchanged, and its failure message
                // becomes the exception text.
                if (!State.TryModifyTrack(modify.CompanyId, modify.EdgeIds, modify.Remove,
                        out string editMessage)) throw new InvalidOperationException(editMessage);
                break;
            case BuyTrainCommand buyTrain:
                ApplyBuyTrain(buyTrain);
                break;
            case UnlockTrainDesignCommand unlock:
                ApplyUnlockTrainDesign(unlock);
                break;
            case SellTrainCommand sellTrain:
                ApplySellTrain(sellTrain);
                break;
            case SellTrainToMarketCommand sellTrain:
                ApplySellTrainToMarket(sellTrain);
                break;
            case BuyUsedTrainCommand buyTrain:
                ApplyBuyUsedTrain(buyTrain);
                break;
            case PlaceAuctionBidCommand placeBid:
                string bidMessage = AuctionHouseService.PlaceBid(State, placeBid.CompanyId, placeBid.LotId, placeBid.Amount, placeBid.DeliveryWarehouseId);
                DebugMessage?.Invoke(bidMessage);
                break;
            case BuyNowAuctionLotCommand buyNow:
                // The lot is read before BuyNow runs, so the resolved event reports the lot that
                // was current at purchase time. It is null when there is no session or no current
                // lot, and then no event is raised.
                AuctionLot completedLot = State.AuctionHouse.CurrentSession?.CurrentLot;
                string purchaseMessage = AuctionHouseService.BuyNow(State, buyNow.CompanyId, buyNow.LotId, buyNow.DeliveryWarehouseId);
                DebugMessage?.Invoke(purchaseMessage);
                if (completedLot is not null) RaiseAuctionLotResolved(completedLot);
                break;
            case ListTrainForAuctionCommand consignment:
                string listMessage = AuctionHouseService.ListTrain(State, consignment.CompanyId, consignment.TrainId, consignment.OpeningBid, consignment.BuyNowPrice);
                DebugMessage?.Invoke(listMessage);
                break;
            case ListWarehouseCargoForAuctionCommand consignment:
                string cargoMessage = AuctionHouseService.ListWarehouseCargo(State, consignment.CompanyId, consignment.WarehouseId, consignment.Resource, consignment.Quantity, consignment.OpeningBid, consignment.BuyNowPrice);
                DebugMessage?.Invoke(cargoMessage);
                break;
            case ListHeadquartersCargoForAuctionCommand consignment:
                string hqCargoMessage = AuctionHouseService.ListHeadquartersCargo(State, consignment.CompanyId, consignment.Resource, consignment.Quantity, consignment.OpeningBid, consignment.BuyNowPrice);
                DebugMessage?.Invoke(hqCargoMessage);
                break;
            case WithdrawAuctionConsignmentCommand withdraw:
                string withdrawMessage = AuctionHouseService.WithdrawConsignment(State, withdraw.CompanyId);
                DebugMessage?.Invoke(withdrawMessage);
                break;
            case BuildBlueprintTrainCommand build:
                string buildMessage = AuctionHouseService.BuildBlueprintTrain(State, build.CompanyId, build.BlueprintId);
                DebugMessage?.Invoke(buildMessage);
                break;
            case SetAuctionPausedCommand pause:
                // This check only asks whether the game contains any human player; the command
                // itself carries no player ID.
                if (!State.Players.Any(player => player.IsHuman)) throw new InvalidOperationException("Only a human player can pause the Auction House.");
                AddDebugMessage(AuctionHouseService.SetPaused(State, pause.IsPaused));
                break;
            case SetAuctionWatchingCommand watching:
                AddDebugMessage(AuctionHouseService.SetWatching(State, watching.PlayerId, watching.IsWatching));
                break;
            case SetAuctionIgnoredCommand ignored:
                AddDebugMessage(AuctionHouseService.SetIgnored(State, ignored.PlayerId, ignored.IsIgnored));
                break;
            case SetAuctionPopupWhenLiveCommand popup:
                AddDebugMessage(AuctionHouseService.SetPopupWhenLive(State, popup.PlayerId, popup.IsEnabled));
                break;
            case SaveTrainRouteCommand saveRoute:
                ApplySaveTrainRoute(saveRoute);
                break;
            case DeleteTrainRouteCommand deleteRoute:
                ApplyDeleteTrainRoute(deleteRoute);
                break;
            case AssignTrainServiceCommand assign:
                ApplyAssignTrainService(assign);
                break;
            case SetTrainServiceRunningCommand run:
                ApplySetTrainServiceRunning(run);
                break;
            case ReturnTrainToPreviousStopCommand returnToStop:
                ApplyReturnTrainToPreviousStop(returnToStop);
                break;
            case ContinueTrainAfterCargoWarningCommand continueAfterWarning:
                // The train state machine returns a message, which is logged through
                // AddDebugMessage just as ClearCargo's message is below.
                AddDebugMessage(TrainStateMachine.ContinueAfterCargoWarning(State, continueAfterWarning.CompanyId, continueAfterWarning.TrainId));
                break;
            case RemoveTrainServiceCommand remove:
                ApplyRemoveTrainService(remove);
                break;
            case UpdateTrainServiceCommand update:
                ApplyUpdateTrainService(update);
                break;
            case ClearTrainCargoCommand clear:
                AddDebugMessage(TrainStateMachine.ClearCargo(State, clear.CompanyId, clear.TrainId));
                break;
            case SecurePrivateContractCommand secure:
                SecurePrivateContract(secure);
                break;
            case AbandonPrivateContractCommand abandon:
                AbandonPrivateContract(abandon);
                break;
            case AcceptRailwayRequestCommand accept:
                // The railway request commands pass straight through, and nothing they return is
                // inspected here.
                RailwayRequestService.Accept(State, accept.PlayerId, accept.CompanyId, accept.RequestId);
                break;
            case DeclineRailwayRequestCommand decline:
                RailwayRequestService.Decline(State, decline.PlayerId, decline.CompanyId, decline.RequestId);
                break;
            case AbandonRailwayRequestCommand abandon:
                RailwayRequestService.Abandon(State, abandon.PlayerId, abandon.CompanyId, abandon.RequestId);
                break;
            case DismissRailwayRequestCommand dismiss:
                RailwayRequestService.Dismiss(State, dismiss.PlayerId, dismiss.CompanyId, dismiss.RequestId);
                break;
            case ClaimRailwayRequestRewardCommand claim:
                RailwayRequestService.Claim(State, claim.PlayerId, claim.CompanyId, claim.RequestId, claim.RewardIndex);
                break;
            case CycleRailwayRequestMarkerCommand marker:
                RailwayRequestService.CycleMarker(State, marker.PlayerId, marker.CompanyId, marker.RequestId);
                break;
            case SelectLegacyUpgradeCommand select:
                SelectLegacyUpgrade(select);
                break;
            default:
                throw new InvalidOperationException($"Unknown command: {command.GetType().Name}");
        }

        // Purchased-train changes are applied after every command that succeeded, not only after
        // train commands.
        TrainLifecycleService.ApplyPurchasedTrainChanges(State);
        // The history entry is labelled with the command's type name, for example
        // "BuyTrainCommand".
        RecordFinancialHistory(command.GetType().Name);
        AdvanceTutorial();
        // The scenario objective is checked first. Campaign failure is checked only when the
        // objective did not end the game.
        if (!TryEndGameFromScenarioObjective())
            CheckCampaignFailure();
        // Notification comes last, so listeners see the state after every closing step has run.
        NotifySimulationChanged();
    }

    /// <summary>
    /// Single throws if the company ID matches no company or more than one. On success the
    /// service's message is logged, and on failure it becomes the exception text.
    /// </summary>
    private void ApplyBuyTrain(BuyTrainCommand command)
    {
        Company company = State.Companies.Single(company => company.Id == command.CompanyId);
        if (!TrainPurchaseService.TryBuyTrain(State, company, command.TrainTypeId, out string message, false))
            throw new InvalidOperationException(message);
        DebugMessage?.Invoke(message);
    }

    /// <summary>
    /// Same lookup-try-throw pattern, here unlocking a train design early through the purchase
    /// service.
    /// </summary>
    private void ApplyUnlockTrainDesign(UnlockTrainDesignCommand command)
    {
        Company company = State.Companies.Single(company => company.Id == command.CompanyId);
        if (!TrainPurchaseService.TryUnlockDesignEarly(State, company, command.TrainTypeId, out string message))
            throw new InvalidOperationException(message);
        DebugMessage?.Invoke(message);
    }

    /// <summary>
    /// Same pattern, selling one of the company's trains by ID through the sell service.
    /// </summary>
    private void ApplySellTrain(SellTrainCommand command)
    {
        Company company = State.Companies.Single(company => company.Id == command.CompanyId);
        if (!TrainSellService.TrySellTrain(State, company, command.TrainId, out string message))
            throw new InvalidOperationException(message);
        DebugMessage?.Invoke(message);
    }

    /// <summary>
    /// Uses the market variant of the sell service but follows the same pattern as ApplySellTrain.
    /// </summary>
    private void ApplySellTrainToMarket(SellTrainToMarketCommand command)
    {
        Company company = State.Companies.Single(company => company.Id == command.CompanyId);
        if (!TrainSellService.TrySellTrainToMarket(State, company, command.TrainId, out string message))
        {
            throw new InvalidOperationException(message);
        }

        DebugMessage?.Invoke(message);
    }

    /// <summary>
    /// Buying a used train goes through the sell service rather than the purchase service, with the
    /// same throw-or-log handling.
    /// </summary>
    private void ApplyBuyUsedTrain(BuyUsedTrainCommand command)
    {
        Company company = State.Companies.Single(company => company.Id == command.CompanyId);
        if (!TrainSellService.TryBuyUsedTrain(State, company, command.TrainId, out string message))
        {
            throw new InvalidOperationException(message);
        }

        DebugMessage?.Invoke(message);
    }

    /// <summary>
    /// Saves a new route or replaces an existing one, then rechecks every train service that runs
    /// on it.
    /// </summary>
    private void ApplySaveTrainRoute(SaveTrainRouteCommand command)
    {
        // The route must belong to the company issuing the command and have at least two stops, so
        // a one-stop route is rejected.
        if (command.Route.CompanyId != command.CompanyId || command.Route.Stops.Count < 2) throw new InvalidOperationException("Route is invalid.");
        // An existing route matches only when both its ID and its company match the command.
        TrainRoute existing = State.TrainRoutes.FirstOrDefault(item => item.Id == command.Route.Id && item.CompanyId == command.CompanyId);
        // A route flagged for pending deletion cannot be edited; a route that is not found skips
        // this check.
        if (existing?.IsPendingDeletion == true) throw new InvalidOperationException("A route being deleted cannot be edited.");
        TrainRoute savedRoute;
        if (existing == null)
        {
            // A new route is stored as the command's own object, so savedRoute points at that same
            // instance.
            State.TrainRoutes.Add(command.Route);
            savedRoute = command.Route;
        }
        else
        {
            // An existing route keeps its object in State.TrainRoutes, and the editing service
            // replaces its contents. savedRoute therefore refers to the stored object, not to the
            // command's copy.
            TrainRouteEditingService.ReplaceRoute(State, existing, command.Route);
            savedRoute = existing;
        }
        // Every service on the saved route is rechecked. A service whose train is not found is
        // skipped, and a train stopped for exceeding its range has its ProblemMessage logged.
        foreach (TrainService service in State.TrainServices.Where(service => service.TrainRouteId == savedRoute.Id))
        {
            CompanyTrain train = State.CompanyTrains.FirstOrDefault(train => train.Id == service.CompanyTrainId);
            if (train is not null && TrainStateMachine.StopIfRouteExceedsTrainRange(State, service, train, savedRoute))
                DebugMessage?.Invoke(train.ProblemMessage);
        }
        // The logged name is read from the command's route; after a replacement this is the
        // incoming name rather than the stored object.
        DebugMessage?.Invoke("Saved route: " + command.Route.Name);
    }
}
