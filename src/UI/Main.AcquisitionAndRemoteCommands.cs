/*
 * Turns train sale and acquisition commands into celebration and departure visuals for the human
 * player, and checks and applies commands that arrive from remote multiplayer players. The train
 * helpers read the company, human player and train from the simulation state and act only when the
 * human is that company's president. For them to find anything, a sale's train must still be in
 * CompanyTrains when CaptureTrainDeparture runs, and the id set given to ShowTrainAcquisition must
 * be taken before the buy or build is applied. A remote command is matched to a player by name,
 * checked against a per-command permission table, applied, and then followed by a snapshot
 * broadcast. Clients take those snapshots through ApplyMultiplayerSnapshot, and only once the game
 * has started.
 */
using Godot;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Saving;
using ValteBex.Trains;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteBex.UI;

public partial class Main
{
    /// <summary>
    /// Returns null when the command is not a sale, when the human is missing or not the company's
    /// president, or when the train can no longer be found.
    /// </summary>
    private TrainDeparture? CaptureTrainDeparture(ICommand command)
    {
        // The third value tells a market sale apart from scrapping; any other command maps to
        // empty ids and ends at the next check.
        var (companyId, trainId, sellToMarket) = command switch
        {
            SellTrainToMarketCommand marketSale => (marketSale.CompanyId, marketSale.TrainId, true),
            SellTrainCommand scrap => (scrap.CompanyId, scrap.TrainId, false),
            _ => (Guid.Empty, Guid.Empty, false)
        };

        if (companyId == Guid.Empty || trainId == Guid.Empty)
        {
            return null;
        }

        var company = _simulation.State.Companies
            .FirstOrDefault(candidate => candidate.Id == companyId);
        var human = GetHumanPlayer();

        // Departures are only captured for companies the local human player runs.
        if (company is null || human is null || company.PresidentId != human.Id)
        {
            return null;
        }

        var train = _simulation.State.CompanyTrains
            .FirstOrDefault(candidate => candidate.Id == trainId);

        if (train is null)
        {
            return null;
        }

        // A train type missing from TrainTypes leaves the definition null, so the era falls back
        // to Early and the name to the definition-free default.
        var definition = _simulation.State.TrainTypes.TryGetValue(
            train.TrainTypeId,
            out var foundDefinition)
            ? foundDefinition
            : null;
        // For example, a train with a blank name whose type is named "Mogul" is shown as "Mogul";
        // if the type is also missing, it is shown as "Train".
        var trainName = !string.IsNullOrWhiteSpace(train.Name)
            ? train.Name
            : definition?.Name ?? "Train";

        return new TrainDeparture(
            train,
            definition?.Era ?? TrainEra.Early,
            trainName,
            company.Name,
            GameTheme.CompanyColor(company.Color),
            sellToMarket);
    }

    private void ShowTrainAcquisition(
        ICommand command,
        HashSet<Guid> trainIdsBefore)
    {
        // Only buy and blueprint-build commands carry a company. Any other command yields
        // Guid.Empty, and the method then returns below unless some company has that id.
        var companyId = command switch
        {
            BuyTrainCommand buy => buy.CompanyId,
            BuildBlueprintTrainCommand built => built.CompanyId,
            _ => Guid.Empty
        };
        var company = _simulation.State.Companies
            .FirstOrDefault(candidate => candidate.Id == companyId);
        var human = GetHumanPlayer();

        if (company is null || human is null || company.PresidentId != human.Id)
        {
            return;
        }

        // The new train is the last company train whose id was not in the earlier set. If a
        // command added several, only the last one is celebrated.
        var train = _simulation.State.CompanyTrains
            .LastOrDefault(candidate =>
                candidate.CompanyId == companyId &&
                !trainIdsBefore.Contains(candidate.Id));

        if (train is null)
        {
            return;
        }

        // The TryGetValue result is ignored; a missing definition just leaves definition null for
        // the fallbacks below.
        _simulation.State.TrainTypes.TryGetValue(
            train.TrainTypeId,
            out var definition);
        var trainName = !string.IsNullOrWhiteSpace(train.Name)
            ? train.Name
            : definition?.Name ?? "New train";
        // The final flag marks a blueprint build rather than a purchase.
        _celebrationPanel.ShowTrainAcquired(
            train,
            definition?.Era ?? TrainEra.Early,
            trainName,
            company.Name,
            GameTheme.CompanyColor(company.Color),
            command is BuildBlueprintTrainCommand);
        // The whistle only plays after a train was actually shown, since every earlier exit
        // returns first.
        _trainAcquisitionWhistlePlayer.Play();
    }

    /// <summary>
    /// Returns without doing anything if the train or its owning company is not in the state.
    /// </summary>
    private void BeginRouteForNewTrain(Guid trainId)
    {
        var train = _simulation.State.CompanyTrains
            .FirstOrDefault(candidate => candidate.Id == trainId);
        var company = train is null
            ? null
            : _simulation.State.Companies.FirstOrDefault(candidate =>
                candidate.Id == train.CompanyId);

        if (train is null || company is null)
        {
            return;
        }

        SelectCompany(company.Id);
        // The panel is told whether the human is president of this company, which can differ from
        // the company that was just selected.
        _trainOverviewPanel.Open(
            _simulation.State,
            company,
            HumanPlayerIsPresident(company.Id));
        // The quick route is started only after Open has loaded the panel with this company's
        // state.
        _trainOverviewPanel.BeginQuickRoute(train.Id);
    }

    /// <summary>
    /// Remote failures never throw out of this method. Both permission failures and
    /// InvalidOperationException from the simulation end up as a single game message.
    /// </summary>
    private void ApplyRemoteMultiplayerCommand(
        ICommand command,
        string playerName)
    {
        try
        {
            // The name match ignores case, and the first matching player wins if two names differ
            // only in case.
            var player = _simulation.State.Players.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, playerName, StringComparison.OrdinalIgnoreCase));

            if (player is null ||
                !IsMultiplayerCommandAuthorized(command, player))
            {
                // This throw reuses the catch below, so unknown senders are reported the same way
                // as rejected commands.
                throw new InvalidOperationException(
                    $"{playerName} is not allowed to perform that action.");
            }

            _simulation.Apply(command);
            // The broadcast only happens after Apply succeeds, so a rejected command sends no
            // snapshot.
            BroadcastMultiplayerSnapshot();
        }
        catch (InvalidOperationException exception)
        {
            AddGameMessage($"Multiplayer command rejected: {exception.Message}");
        }
    }

    /// <summary>
    /// Bankrupt players are refused everything. Other commands pass when the id they carry for the
    /// acting player matches the sender, when the sender presides over the named company, or when
    /// both hold, depending on the type. Types not listed are refused.
    /// </summary>
    private bool IsMultiplayerCommandAuthorized(ICommand command, Player player)
    {
        if (player.IsBankrupt)
        {
            return false;
        }

        // For example, SetAuctionPausedCommand passes only when IsPaused is false, so a remote
        // player may unpause but never pause. TradeFactorySharesCommand needs the president check
        // only when a CompanyId is set, and SelectLegacyUpgradeCommand passes for any player who
        // is not bankrupt.
        return command switch
        {
            SetOpeningAuctionReadyCommand ready => ready.PlayerId == player.Id,
            SetOpeningAuctionLotReadyCommand ready => ready.PlayerId == player.Id,
            SetOpeningAuctionGameStartReadyCommand ready => ready.PlayerId == player.Id,
            ChooseOpeningCompanyAtReserveCommand choice => choice.PlayerId == player.Id,
            BuyOpeningCompanyCommand buy => buy.PlayerId == player.Id,
            SubmitOpeningFinalBidCommand bid => bid.PlayerId == player.Id,
            FoundCompanyCommand found => found.FounderId == player.Id,
            AcquireUnitsCommand acquire => acquire.OwnerId == player.Id,
            BuyPublicUnitsCommand buy => buy.OwnerId == player.Id,
            SellUnitsCommand sale => sale.OwnerId == player.Id,
            TakePlayerLoanCommand loan => loan.PlayerId == player.Id,
            RepayPlayerLoanCommand repayment => repayment.PlayerId == player.Id,
            IssueCompanySharesCommand issue =>
                issue.PresidentId == player.Id && IsPresident(issue.CompanyId, player.Id),
            BuyBackPublicUnitsCommand repurchase =>
                repurchase.PresidentId == player.Id && IsPresident(repurchase.CompanyId, player.Id),
            FloatCompanyCommand float_ => IsPresident(float_.CompanyId, player.Id),
            ImproveOperationsCommand improve => IsPresident(improve.CompanyId, player.Id),
            BuildWarehouseCommand build => IsPresident(build.CompanyId, player.Id),
            UpgradeFactoryCommand upgrade => IsPresident(upgrade.CompanyId, player.Id),
            SetFactoryOperationsCommand setting => IsPresident(setting.CompanyId, player.Id),
            CommitFactoryInvestmentCommand commit => IsPresident(commit.CompanyId, player.Id),
            CommitPersonalFactoryInvestmentCommand commit => commit.PlayerId == player.Id,
            TradePortSharesCommand portTrade => portTrade.PlayerId == player.Id,
            TradeFactorySharesCommand trade =>
                trade.PlayerId == player.Id &&
                (!trade.CompanyId.HasValue || IsPresident(trade.CompanyId.Value, player.Id)),
            BuildStationCommand station => IsPresident(station.CompanyId, player.Id),
            UpgradeStationCommand station => IsPresident(station.CompanyId, player.Id),
            SurveyTerritoryCommand survey => survey.PlayerId == player.Id,
            BuildTrackRouteCommand track => IsPresident(track.CompanyId, player.Id),
            ModifyTrackCommand modify => IsPresident(modify.CompanyId, player.Id),
            BuyTrainCommand buy => IsPresident(buy.CompanyId, player.Id),
            UnlockTrainDesignCommand unlock => IsPresident(unlock.CompanyId, player.Id),
            SellTrainCommand sell => IsPresident(sell.CompanyId, player.Id),
            SellTrainToMarketCommand sell => IsPresident(sell.CompanyId, player.Id),
            BuyUsedTrainCommand buy => IsPresident(buy.CompanyId, player.Id),
            SaveTrainRouteCommand save => IsPresident(save.CompanyId, player.Id),
            DeleteTrainRouteCommand delete => IsPresident(delete.CompanyId, player.Id),
            AssignTrainServiceCommand assign => IsPresident(assign.CompanyId, player.Id),
            SetTrainServiceRunningCommand running => IsPresident(running.CompanyId, player.Id),
            ContinueTrainAfterCargoWarningCommand continueAfterWarning => IsPresident(continueAfterWarning.CompanyId, player.Id),
            ReturnTrainToPreviousStopCommand returnToStop => IsPresident(returnToStop.CompanyId, player.Id),
            RemoveTrainServiceCommand remove => IsPresident(remove.CompanyId, player.Id),
            UpdateTrainServiceCommand update => IsPresident(update.CompanyId, player.Id),
            ClearTrainCargoCommand clear => IsPresident(clear.CompanyId, player.Id),
            PlaceAuctionBidCommand bid => IsPresident(bid.CompanyId, player.Id),
            BuyNowAuctionLotCommand buy => IsPresident(buy.CompanyId, player.Id),
            ListTrainForAuctionCommand list => IsPresident(list.CompanyId, player.Id),
            ListWarehouseCargoForAuctionCommand list => IsPresident(list.CompanyId, player.Id),
            ListHeadquartersCargoForAuctionCommand list => IsPresident(list.CompanyId, player.Id),
            WithdrawAuctionConsignmentCommand withdraw => IsPresident(withdraw.CompanyId, player.Id),
            BuildBlueprintTrainCommand build => IsPresident(build.CompanyId, player.Id),
            SetAuctionPausedCommand paused => paused.PlayerId == player.Id && !paused.IsPaused,
            SetAuctionWatchingCommand watching => watching.PlayerId == player.Id,
            SetAuctionIgnoredCommand ignored => ignored.PlayerId == player.Id,
            SetAuctionPopupWhenLiveCommand popup => popup.PlayerId == player.Id,
            SecurePrivateContractCommand secure => IsPresident(secure.CompanyId, player.Id),
            AbandonPrivateContractCommand abandon => IsPresident(abandon.CompanyId, player.Id),
            AcceptRailwayRequestCommand accept => accept.PlayerId == player.Id && IsPresident(accept.CompanyId, player.Id),
            DeclineRailwayRequestCommand decline => decline.PlayerId == player.Id && IsPresident(decline.CompanyId, player.Id),
            AbandonRailwayRequestCommand abandon => abandon.PlayerId == player.Id && IsPresident(abandon.CompanyId, player.Id),
            DismissRailwayRequestCommand dismiss => dismiss.PlayerId == player.Id && IsPresident(dismiss.CompanyId, player.Id),
            ClaimRailwayRequestRewardCommand claim => claim.PlayerId == player.Id && IsPresident(claim.CompanyId, player.Id),
            CycleRailwayRequestMarkerCommand cycle => cycle.PlayerId == player.Id && IsPresident(cycle.CompanyId, player.Id),
            ProposeCompanyMergerCommand proposal => proposal.PlayerId == player.Id && IsPresident(proposal.AcquiringCompanyId, player.Id),
            VoteCompanyMergerCommand vote => vote.PlayerId == player.Id,
            SelectLegacyUpgradeCommand => true,
            _ => false
        };
    }

    /// <summary>
    /// Returns false for an unknown company id as well as for a company with a different president.
    /// </summary>
    private bool IsPresident(Guid companyId, Guid playerId)
    {
        var company = _simulation.State.Companies.FirstOrDefault(company => company.Id == companyId);
        return company is not null && company.PresidentId == playerId;
    }

    /// <summary>
    /// Snapshots are ignored on a host or before the game has started. Otherwise the deserialized
    /// state is handed to ApplyMultiplayerState.
    /// </summary>
    private void ApplyMultiplayerSnapshot(string stateJson)
    {
        if (!_multiplayerLobbyNetwork.IsClient || !_gameStarted)
        {
            return;
        }

        ApplyMultiplayerState(GameSaveJson.DeserializeState(stateJson));
    }
}
