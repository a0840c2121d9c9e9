using ValteBex.Commands;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Trains;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValteBex.World;

namespace ValteBex.Multiplayer;

public static partial class MultiplayerCommandJson
{
    /// <summary>
    /// Used for the outer document and for every nested payload. CamelCase names the record's
    /// properties on the wire, for example "companyId" and "toQ". The string enum converter writes
    /// Kind, Resource and ConstructionMode as member names rather than numbers. Renaming an enum
    /// member therefore stops peers from reading messages that use the old name, while reordering
    /// members leaves named messages readable.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string ToJson(ICommand command) =>
        JsonSerializer.Serialize(ToDocument(command), Options);

    /// <summary>
    /// Performs no existence or range checks of its own: every id, amount and count is handed to
    /// the command constructor unchanged. Fields absent from the text take the record's defaults:
    /// Guid.Empty, zero, false, null, Goods and LayTrack.
    /// </summary>
    public static ICommand FromJson(string json)
    {
        // Malformed JSON, or a Kind name that is not a CommandKind member, makes the deserializer
        // throw JsonException. The InvalidOperationException here covers only the literal JSON
        // null.
        var document = JsonSerializer.Deserialize<CommandDocument>(json, Options)
            ?? throw new InvalidOperationException("Multiplayer command is invalid.");
        // Each arm reads its own subset of slots, and the meaning of SecondaryId and Units depends
        // on Kind. Null Name and Color become "". Guid.Empty in CompanyId for TradeFactoryShares,
        // or in TertiaryId for the two auction-lot commands, becomes null. The three listing
        // commands get SecondaryAmount only when Flag is true: Flag false with 250 gives null,
        // Flag true with 0 gives 0. VoteMerger carries the enum's integer in Units. Every member
        // has an arm, so the default arm is reached only by a numeric Kind outside the enum, such
        // as 999, which the converter accepts as an integer.
        return document.Kind switch
        {
            CommandKind.OpeningAuctionReady => new SetOpeningAuctionReadyCommand(document.PlayerId),
            CommandKind.OpeningAuctionLotReady => new SetOpeningAuctionLotReadyCommand(document.PlayerId, document.CompanyId),
            CommandKind.OpeningAuctionGameStartReady => new SetOpeningAuctionGameStartReadyCommand(document.PlayerId),
            CommandKind.ChooseOpeningCompanyAtReserve => new ChooseOpeningCompanyAtReserveCommand(document.PlayerId, document.CompanyId),
            CommandKind.BuyOpeningCompany => new BuyOpeningCompanyCommand(document.PlayerId, document.CompanyId),
            CommandKind.SubmitOpeningFinalBid => new SubmitOpeningFinalBidCommand(document.PlayerId, document.CompanyId, document.Amount),
            CommandKind.FoundCompany => new FoundCompanyCommand(document.PlayerId, document.Name ?? "", document.SecondaryId, document.Color ?? "", document.Amount, document.Units),
            CommandKind.FloatCompany => new FloatCompanyCommand(document.CompanyId, document.Units),
            CommandKind.AcquireUnits => new AcquireUnitsCommand(document.PlayerId, document.CompanyId, document.Units),
            CommandKind.BuyPublicUnits => new BuyPublicUnitsCommand(document.PlayerId, document.CompanyId, document.Units),
            CommandKind.SellUnits => new SellUnitsCommand(document.PlayerId, document.CompanyId, document.Units),
            CommandKind.IssueShares => new IssueCompanySharesCommand(document.PlayerId, document.CompanyId, document.Units),
            CommandKind.BuyBackPublicUnits => new BuyBackPublicUnitsCommand(document.PlayerId, document.CompanyId, document.Units),
            CommandKind.ProposeMerger => new ProposeCompanyMergerCommand(document.PlayerId, document.CompanyId, document.SecondaryId, document.Units),
            CommandKind.VoteMerger => new VoteCompanyMergerCommand(document.PlayerId, document.CompanyId, (MergerVoteChoice)document.Units),
            CommandKind.ImproveOperations => new ImproveOperationsCommand(document.CompanyId),
            CommandKind.TakeLoan => new TakePlayerLoanCommand(document.PlayerId, document.Amount),
            CommandKind.RepayLoan => new RepayPlayerLoanCommand(document.PlayerId, document.Amount),
            CommandKind.BuildWarehouse => new BuildWarehouseCommand(document.CompanyId, new HexCoordinate(document.Q, document.R)),
            CommandKind.UpgradeFactory => new UpgradeFactoryCommand(document.CompanyId, document.SecondaryId),
            CommandKind.SetFactoryOperations => new SetFactoryOperationsCommand(document.CompanyId, document.SecondaryId, document.Flag, document.SecondaryFlag),
            CommandKind.InvestInFactory => new CommitFactoryInvestmentCommand(document.CompanyId, document.SecondaryId, document.Amount),
            CommandKind.InvestPersonallyInFactory => new CommitPersonalFactoryInvestmentCommand(document.PlayerId, document.SecondaryId, document.Amount),
            CommandKind.TradePortShares => new TradePortSharesCommand(document.PlayerId, document.SecondaryId, document.Units),
            CommandKind.TradeFactoryShares => new TradeFactorySharesCommand(
                document.PlayerId,
                document.SecondaryId,
                document.CompanyId == Guid.Empty ? null : document.CompanyId,
                document.Units),
            CommandKind.BuildStation => new BuildStationCommand(document.CompanyId, new HexCoordinate(document.Q, document.R)),
            CommandKind.UpgradeStation => new UpgradeStationCommand(document.CompanyId, document.SecondaryId),
            CommandKind.SurveyTerritory => new SurveyTerritoryCommand(document.PlayerId, document.Q, document.R),
            CommandKind.SecureContract => new SecurePrivateContractCommand(document.CompanyId, document.SecondaryId),
            CommandKind.AbandonContract => new AbandonPrivateContractCommand(document.CompanyId, document.SecondaryId),
            CommandKind.AcceptRailwayRequest => new AcceptRailwayRequestCommand(document.PlayerId, document.CompanyId, document.SecondaryId),
            CommandKind.DeclineRailwayRequest => new DeclineRailwayRequestCommand(document.PlayerId, document.CompanyId, document.SecondaryId),
            CommandKind.AbandonRailwayRequest => new AbandonRailwayRequestCommand(document.PlayerId, document.CompanyId, document.SecondaryId),
            CommandKind.DismissRailwayRequest => new DismissRailwayRequestCommand(document.PlayerId, document.CompanyId, document.SecondaryId),
            CommandKind.ClaimRailwayRequestReward => new ClaimRailwayRequestRewardCommand(document.PlayerId, document.CompanyId, document.SecondaryId, document.Units),
            CommandKind.CycleRailwayRequestMarker => new CycleRailwayRequestMarkerCommand(document.PlayerId, document.CompanyId, document.SecondaryId),
            CommandKind.SelectLegacyUpgrade => new SelectLegacyUpgradeCommand(document.SecondaryId, document.Name ?? ""),
            CommandKind.BuildTrack => new BuildTrackRouteCommand(document.CompanyId, new HexCoordinate(document.Q, document.R), new HexCoordinate(document.ToQ, document.ToR), document.Flag, document.ConstructionMode),
            CommandKind.ModifyTrack => new ModifyTrackCommand(document.CompanyId, DeserializePayload<List<Guid>>(document), document.Flag),
            CommandKind.BuyTrain => new BuyTrainCommand(document.CompanyId, document.Name ?? ""),
            CommandKind.UnlockTrainDesign => new UnlockTrainDesignCommand(document.CompanyId, document.Name ?? ""),
            CommandKind.SellTrain => new SellTrainCommand(document.CompanyId, document.SecondaryId),
            CommandKind.SellTrainToMarket => new SellTrainToMarketCommand(document.CompanyId, document.SecondaryId),
            CommandKind.BuyUsedTrain => new BuyUsedTrainCommand(document.CompanyId, document.SecondaryId),
            CommandKind.PlaceAuctionBid => new PlaceAuctionBidCommand(document.CompanyId, document.SecondaryId, document.Amount, document.TertiaryId == Guid.Empty ? null : document.TertiaryId),
            CommandKind.BuyNowAuctionLot => new BuyNowAuctionLotCommand(document.CompanyId, document.SecondaryId, document.TertiaryId == Guid.Empty ? null : document.TertiaryId),
            CommandKind.ListTrainForAuction => new ListTrainForAuctionCommand(document.CompanyId, document.SecondaryId, document.Amount, document.Flag ? document.SecondaryAmount : null),
            CommandKind.ListWarehouseCargoForAuction => new ListWarehouseCargoForAuctionCommand(document.CompanyId, document.SecondaryId, document.Resource, document.Units, document.Amount, document.Flag ? document.SecondaryAmount : null),
            CommandKind.ListHeadquartersCargoForAuction => new ListHeadquartersCargoForAuctionCommand(document.CompanyId, document.Resource, document.Units, document.Amount, document.Flag ? document.SecondaryAmount : null),
            CommandKind.WithdrawAuctionConsignment => new WithdrawAuctionConsignmentCommand(document.CompanyId),
            CommandKind.BuildBlueprintTrain => new BuildBlueprintTrainCommand(document.CompanyId, document.SecondaryId),
            CommandKind.SetAuctionPaused => new SetAuctionPausedCommand(document.PlayerId, document.Flag),
            CommandKind.SetAuctionWatching => new SetAuctionWatchingCommand(document.PlayerId, document.Flag),
            CommandKind.SetAuctionIgnored => new SetAuctionIgnoredCommand(document.PlayerId, document.Flag),
            CommandKind.SetAuctionPopupWhenLive => new SetAuctionPopupWhenLiveCommand(document.PlayerId, document.Flag),
            CommandKind.SaveTrainRoute => new SaveTrainRouteCommand(document.CompanyId, DeserializePayload<TrainRoute>(document)),
            CommandKind.DeleteTrainRoute => new DeleteTrainRouteCommand(document.CompanyId, document.SecondaryId),
            CommandKind.AssignTrainService => new AssignTrainServiceCommand(document.CompanyId, document.SecondaryId, document.TertiaryId, document.Flag),
            CommandKind.SetTrainServiceRunning => new SetTrainServiceRunningCommand(document.CompanyId, document.SecondaryId, document.Flag),
            CommandKind.ReturnTrainToPreviousStop => new ReturnTrainToPreviousStopCommand(document.CompanyId, document.SecondaryId),
            CommandKind.ContinueTrainAfterCargoWarning => new ContinueTrainAfterCargoWarningCommand(document.CompanyId, document.SecondaryId),
            CommandKind.RemoveTrainService => new RemoveTrainServiceCommand(document.CompanyId, document.SecondaryId),
            CommandKind.UpdateTrainService => new UpdateTrainServiceCommand(document.CompanyId, DeserializePayload<TrainService>(document)),
            CommandKind.ClearTrainCargo => new ClearTrainCargoCommand(document.CompanyId, document.SecondaryId),
            _ => throw new InvalidOperationException($"Unsupported multiplayer command kind {document.Kind}.")
        };
    }

    /// <summary>
    /// Payload holds a complete JSON value stored as a string inside the outer document, so it is
    /// parsed a second time with the same Options. ModifyTrack reads it as a list of Guids,
    /// SaveTrainRoute as a TrainRoute and UpdateTrainService as a TrainService.
    /// </summary>
    private static T DeserializePayload<T>(CommandDocument document)
    {
        // A missing Payload becomes "", which the deserializer rejects as empty input with
        // JsonException. The InvalidOperationException below is reached only when the payload text
        // itself is "null".
        var value = JsonSerializer.Deserialize<T>(document.Payload ?? "", Options);
        return value ?? throw new InvalidOperationException($"Multiplayer {document.Kind} payload is invalid.");
    }

    /// <summary>
    /// One flat shape shared by every command kind. Slots are reused across kinds instead of having
    /// a type per command. Optional parameters let a sender write only the fields its kind needs. Q
    /// and R hold one hex coordinate and ToQ and ToR the second one that BuildTrack reads. Flag and
    /// SecondaryFlag carry booleans whose meaning depends on Kind.
    /// </summary>
    private sealed record CommandDocument(
        CommandKind Kind,
        Guid PlayerId = default,
        Guid CompanyId = default,
        Guid SecondaryId = default,
        Guid TertiaryId = default,
        string? Name = null,
        string? Color = null,
        decimal Amount = 0m,
        decimal SecondaryAmount = 0m,
        int Units = 0,
        int Q = 0,
        int R = 0,
        int ToQ = 0,
        int ToR = 0,
        bool Flag = false,
        bool SecondaryFlag = false,
        ResourceType Resource = ResourceType.Goods,
        TrackConstructionMode ConstructionMode = TrackConstructionMode.LayTrack,
        string? Payload = null);

    /// <summary>
    /// Appears on the wire by member name, so the numeric order matters only when a peer sends Kind
    /// as an integer. Each member is matched by one arm of the switch in FromJson.
    /// </summary>
    private enum CommandKind
    {
        OpeningAuctionReady,
        OpeningAuctionLotReady,
        OpeningAuctionGameStartReady,
        ChooseOpeningCompanyAtReserve,
        BuyOpeningCompany,
        SubmitOpeningFinalBid,
        FoundCompany,
        FloatCompany,
        AcquireUnits,
        BuyPublicUnits,
        SellUnits,
        IssueShares,
        BuyBackPublicUnits,
        ProposeMerger,
        VoteMerger,
        ImproveOperations,
        TakeLoan,
        RepayLoan,
        BuildWarehouse,
        UpgradeFactory,
        SetFactoryOperations,
        InvestInFactory,
        InvestPersonallyInFactory,
        TradeFactoryShares,
        TradePortShares,
        BuildStation,
        UpgradeStation,
        SurveyTerritory,
        SecureContract,
        AbandonContract,
        AcceptRailwayRequest,
        DeclineRailwayRequest,
        AbandonRailwayRequest,
        DismissRailwayRequest,
        ClaimRailwayRequestReward,
        CycleRailwayRequestMarker,
        SelectLegacyUpgrade,
        BuildTrack,
        ModifyTrack,
        BuyTrain,
        UnlockTrainDesign,
        SellTrain,
        SellTrainToMarket,
        BuyUsedTrain,
        PlaceAuctionBid,
        BuyNowAuctionLot,
        ListTrainForAuction,
        ListWarehouseCargoForAuction,
        ListHeadquartersCargoForAuction,
        WithdrawAuctionConsignment,
        BuildBlueprintTrain,
        SetAuctionPaused,
        SetAuctionWatching,
        SetAuctionIgnored,
        SetAuctionPopupWhenLive,
        SaveTrainRoute,
        DeleteTrainRoute,
        AssignTrainService,
        SetTrainServiceRunning,
        ReturnTrainToPreviousStop,
        ContinueTrainAfterCargoWarning,
        RemoveTrainService,
        UpdateTrainService,
        ClearTrainCargo
    }
}
