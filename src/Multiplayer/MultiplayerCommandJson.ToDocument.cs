using ValteBex.Commands;
using System.Text.Json;

namespace ValteBex.Multiplayer;

public static partial class MultiplayerCommandJson
{
    /// <summary>
    /// The inverse of the mapping in FromJson: each command fills exactly the slots FromJson reads
    /// for its kind. An optional id that is null is written as Guid.Empty, and an optional buy-now
    /// price sets Flag so that FromJson can tell a price of zero from no price.
    /// </summary>
    private static CommandDocument ToDocument(ICommand command) => command switch
    {
        SetOpeningAuctionReadyCommand c => new(CommandKind.OpeningAuctionReady, PlayerId: c.PlayerId),
        SetOpeningAuctionLotReadyCommand c => new(CommandKind.OpeningAuctionLotReady, PlayerId: c.PlayerId, CompanyId: c.CandidateId),
        SetOpeningAuctionGameStartReadyCommand c => new(CommandKind.OpeningAuctionGameStartReady, PlayerId: c.PlayerId),
        ChooseOpeningCompanyAtReserveCommand c => new(CommandKind.ChooseOpeningCompanyAtReserve, PlayerId: c.PlayerId, CompanyId: c.CandidateId),
        BuyOpeningCompanyCommand c => new(CommandKind.BuyOpeningCompany, PlayerId: c.PlayerId, CompanyId: c.CandidateId),
        SubmitOpeningFinalBidCommand c => new(CommandKind.SubmitOpeningFinalBid, PlayerId: c.PlayerId, CompanyId: c.CandidateId, Amount: c.Amount),
        FoundCompanyCommand c => new(CommandKind.FoundCompany, PlayerId: c.FounderId, Name: c.Name, SecondaryId: c.HeadquartersCityId, Color: c.Color, Amount: c.UnitPrice, Units: c.FounderUnits),
        FloatCompanyCommand c => new(CommandKind.FloatCompany, CompanyId: c.CompanyId, Units: c.Units),
        AcquireUnitsCommand c => new(CommandKind.AcquireUnits, PlayerId: c.OwnerId, CompanyId: c.CompanyId, Units: c.Units),
        BuyPublicUnitsCommand c => new(CommandKind.BuyPublicUnits, PlayerId: c.OwnerId, CompanyId: c.CompanyId, Units: c.Units),
        SellUnitsCommand c => new(CommandKind.SellUnits, PlayerId: c.OwnerId, CompanyId: c.CompanyId, Units: c.Units),
        IssueCompanySharesCommand c => new(CommandKind.IssueShares, PlayerId: c.PresidentId, CompanyId: c.CompanyId, Units: c.Units),
        BuyBackPublicUnitsCommand c => new(CommandKind.BuyBackPublicUnits, PlayerId: c.PresidentId, CompanyId: c.CompanyId, Units: c.Units),
        ProposeCompanyMergerCommand c => new(CommandKind.ProposeMerger, PlayerId: c.PlayerId, CompanyId: c.AcquiringCompanyId, SecondaryId: c.TargetCompanyId, Units: c.OfferPercent),
        VoteCompanyMergerCommand c => new(CommandKind.VoteMerger, PlayerId: c.PlayerId, CompanyId: c.ProposalId, Units: (int)c.Vote),
        ImproveOperationsCommand c => new(CommandKind.ImproveOperations, CompanyId: c.CompanyId),
        TakePlayerLoanCommand c => new(CommandKind.TakeLoan, PlayerId: c.PlayerId, Amount: c.Principal),
        RepayPlayerLoanCommand c => new(CommandKind.RepayLoan, PlayerId: c.PlayerId, Amount: c.Amount),
        BuildWarehouseCommand c => new(CommandKind.BuildWarehouse, CompanyId: c.CompanyId, Q: c.Location.Q, R: c.Location.R),
        UpgradeFactoryCommand c => new(CommandKind.UpgradeFactory, CompanyId: c.CompanyId, SecondaryId: c.FactoryId),
        SetFactoryOperationsCommand c => new(CommandKind.SetFactoryOperations, CompanyId: c.CompanyId, SecondaryId: c.FactoryId, Flag: c.ProductionEnabled, SecondaryFlag: c.ImportsEnabled),
        CommitFactoryInvestmentCommand c => new(CommandKind.InvestInFactory, CompanyId: c.CompanyId, SecondaryId: c.FactoryId, Amount: c.TargetAmount),
        CommitPersonalFactoryInvestmentCommand c => new(CommandKind.InvestPersonallyInFactory, PlayerId: c.PlayerId, SecondaryId: c.FactoryId, Amount: c.TargetAmount),
        TradePortSharesCommand c => new(CommandKind.TradePortShares, PlayerId: c.PlayerId, SecondaryId: c.PortId, Units: c.Units),
        TradeFactorySharesCommand c => new(CommandKind.TradeFactoryShares, PlayerId: c.PlayerId, SecondaryId: c.FactoryId, CompanyId: c.CompanyId ?? Guid.Empty, Units: c.Units),
        BuildStationCommand c => new(CommandKind.BuildStation, CompanyId: c.CompanyId, Q: c.Location.Q, R: c.Location.R),
        UpgradeStationCommand c => new(CommandKind.UpgradeStation, CompanyId: c.CompanyId, SecondaryId: c.StationId),
        SurveyTerritoryCommand c => new(CommandKind.SurveyTerritory, PlayerId: c.PlayerId, Q: c.TerritoryX, R: c.TerritoryY),
        SecurePrivateContractCommand c => new(CommandKind.SecureContract, CompanyId: c.CompanyId, SecondaryId: c.ContractId),
        AbandonPrivateContractCommand c => new(CommandKind.AbandonContract, CompanyId: c.CompanyId, SecondaryId: c.ContractId),
        AcceptRailwayRequestCommand c => new(CommandKind.AcceptRailwayRequest, PlayerId: c.PlayerId, CompanyId: c.CompanyId, SecondaryId: c.RequestId),
        DeclineRailwayRequestCommand c => new(CommandKind.DeclineRailwayRequest, PlayerId: c.PlayerId, CompanyId: c.CompanyId, SecondaryId: c.RequestId),
        AbandonRailwayRequestCommand c => new(CommandKind.AbandonRailwayRequest, PlayerId: c.PlayerId, CompanyId: c.CompanyId, SecondaryId: c.RequestId),
        DismissRailwayRequestCommand c => new(CommandKind.DismissRailwayRequest, PlayerId: c.PlayerId, CompanyId: c.CompanyId, SecondaryId: c.RequestId),
        ClaimRailwayRequestRewardCommand c => new(CommandKind.ClaimRailwayRequestReward, PlayerId: c.PlayerId, CompanyId: c.CompanyId, SecondaryId: c.RequestId, Units: c.RewardIndex),
        CycleRailwayRequestMarkerCommand c => new(CommandKind.CycleRailwayRequestMarker, PlayerId: c.PlayerId, CompanyId: c.CompanyId, SecondaryId: c.RequestId),
        SelectLegacyUpgradeCommand c => new(CommandKind.SelectLegacyUpgrade, SecondaryId: c.DraftId, Name: c.ChoiceId),
        BuildTrackRouteCommand c => new(CommandKind.BuildTrack, CompanyId: c.CompanyId, Q: c.From.Q, R: c.From.R, ToQ: c.To.Q, ToR: c.To.R, Flag: c.UseShortestRoute, ConstructionMode: c.ConstructionMode),
        ModifyTrackCommand c => new(CommandKind.ModifyTrack, CompanyId: c.CompanyId, Flag: c.Remove, Payload: JsonSerializer.Serialize(c.EdgeIds, Options)),
        BuyTrainCommand c => new(CommandKind.BuyTrain, CompanyId: c.CompanyId, Name: c.TrainTypeId),
        UnlockTrainDesignCommand c => new(CommandKind.UnlockTrainDesign, CompanyId: c.CompanyId, Name: c.TrainTypeId),
        SellTrainCommand c => new(CommandKind.SellTrain, CompanyId: c.CompanyId, SecondaryId: c.TrainId),
        SellTrainToMarketCommand c => new(CommandKind.SellTrainToMarket, CompanyId: c.CompanyId, SecondaryId: c.TrainId),
        BuyUsedTrainCommand c => new(CommandKind.BuyUsedTrain, CompanyId: c.CompanyId, SecondaryId: c.TrainId),
        PlaceAuctionBidCommand c => new(CommandKind.PlaceAuctionBid, CompanyId: c.CompanyId, SecondaryId: c.LotId, Amount: c.Amount, TertiaryId: c.DeliveryWarehouseId ?? Guid.Empty),
        BuyNowAuctionLotCommand c => new(CommandKind.BuyNowAuctionLot, CompanyId: c.CompanyId, SecondaryId: c.LotId, TertiaryId: c.DeliveryWarehouseId ?? Guid.Empty),
        ListTrainForAuctionCommand c => new(CommandKind.ListTrainForAuction, CompanyId: c.CompanyId, SecondaryId: c.TrainId, Amount: c.OpeningBid, Flag: c.BuyNowPrice.HasValue, SecondaryAmount: c.BuyNowPrice ?? 0m),
        ListWarehouseCargoForAuctionCommand c => new(CommandKind.ListWarehouseCargoForAuction, CompanyId: c.CompanyId, SecondaryId: c.WarehouseId, Resource: c.Resource, Units: c.Quantity, Amount: c.OpeningBid, Flag: c.BuyNowPrice.HasValue, SecondaryAmount: c.BuyNowPrice ?? 0m),
        ListHeadquartersCargoForAuctionCommand c => new(CommandKind.ListHeadquartersCargoForAuction, CompanyId: c.CompanyId, Resource: c.Resource, Units: c.Quantity, Amount: c.OpeningBid, Flag: c.BuyNowPrice.HasValue, SecondaryAmount: c.BuyNowPrice ?? 0m),
        WithdrawAuctionConsignmentCommand c => new(CommandKind.WithdrawAuctionConsignment, CompanyId: c.CompanyId),
        BuildBlueprintTrainCommand c => new(CommandKind.BuildBlueprintTrain, CompanyId: c.CompanyId, SecondaryId: c.BlueprintId),
        SetAuctionPausedCommand c => new(CommandKind.SetAuctionPaused, PlayerId: c.PlayerId, Flag: c.IsPaused),
        SetAuctionWatchingCommand c => new(CommandKind.SetAuctionWatching, PlayerId: c.PlayerId, Flag: c.IsWatching),
        SetAuctionIgnoredCommand c => new(CommandKind.SetAuctionIgnored, PlayerId: c.PlayerId, Flag: c.IsIgnored),
        SetAuctionPopupWhenLiveCommand c => new(CommandKind.SetAuctionPopupWhenLive, PlayerId: c.PlayerId, Flag: c.IsEnabled),
        SaveTrainRouteCommand c => new(CommandKind.SaveTrainRoute, CompanyId: c.CompanyId, Payload: JsonSerializer.Serialize(c.Route, Options)),
        DeleteTrainRouteCommand c => new(CommandKind.DeleteTrainRoute, CompanyId: c.CompanyId, SecondaryId: c.RouteId),
        AssignTrainServiceCommand c => new(CommandKind.AssignTrainService, CompanyId: c.CompanyId, SecondaryId: c.TrainId, TertiaryId: c.RouteId, Flag: c.StartImmediately),
        SetTrainServiceRunningCommand c => new(CommandKind.SetTrainServiceRunning, CompanyId: c.CompanyId, SecondaryId: c.ServiceId, Flag: c.IsRunning),
        ReturnTrainToPreviousStopCommand c => new(CommandKind.ReturnTrainToPreviousStop, CompanyId: c.CompanyId, SecondaryId: c.ServiceId),
        ContinueTrainAfterCargoWarningCommand c => new(CommandKind.ContinueTrainAfterCargoWarning, CompanyId: c.CompanyId, SecondaryId: c.TrainId),
        RemoveTrainServiceCommand c => new(CommandKind.RemoveTrainService, CompanyId: c.CompanyId, SecondaryId: c.ServiceId),
        UpdateTrainServiceCommand c => new(CommandKind.UpdateTrainService, CompanyId: c.CompanyId, Payload: JsonSerializer.Serialize(c.Service, Options)),
        ClearTrainCargoCommand c => new(CommandKind.ClearTrainCargo, CompanyId: c.CompanyId, SecondaryId: c.TrainId),
        _ => throw new InvalidOperationException($"Unsupported multiplayer command {command.GetType().Name}.")
    };
}
