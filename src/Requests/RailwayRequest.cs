using ValteBex.World;

namespace ValteBex.Requests;

/// <summary>
/// A railway request offered to a company: a VIP journey, a special consignment, a connection or
/// a survey, possibly one stage of a multi-stage campaign. RailwayRequestService moves it through
/// its statuses; a campaign reuses the same request object for each stage.
/// </summary>
public sealed class RailwayRequest
{
    /// <summary>
    /// Each new request gets its own id unless one is supplied in the initializer.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid CompanyId { get; init; }
    public RailwayRequestKind Kind { get; set; }
    public RailwayRequestStatus Status { get; set; }
    public RailwayRequestMarkerColour MarkerColour { get; set; }
    public string Sender { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";

    // Endpoints. The city id takes priority; the location is the fallback when there is no id.
    public Guid? OriginCityId { get; set; }
    public Guid? DestinationCityId { get; set; }
    public HexCoordinate? OriginLocation { get; set; }
    public HexCoordinate? DestinationLocation { get; set; }
    public string OriginName { get; set; } = "";
    public string DestinationName { get; set; } = "";

    // Special freight cargo; null for requests that carry no cargo.
    public ResourceType? CargoResource { get; set; }
    /// <summary>
    /// Crates or wagons for special freight. Passenger-type requests count as 1.
    /// </summary>
    public int Quantity { get; set; } = 1;
    // Name of the VIP traveller carried by a VIP express request.
    public string? VipName { get; set; }
    // An express request boards only when the next stop is its destination.
    public bool Express { get; set; }
    // Territory slot to survey for a SurveyTerritory request.
    public int? TerritoryX { get; set; }
    public int? TerritoryY { get; set; }

    // Months are zero-based month indices from the scenario start (RailwayRequestService.CurrentMonthIndex).
    public int OfferedAtMonth { get; set; }
    public int OfferExpiresAtMonth { get; set; }
    public int? AcceptedAtMonth { get; set; }
    public int? DeadlineMonth { get; set; }
    public int? CompletedAtMonth { get; set; }
    /// <summary>
    /// Order in which requests arrived, starting at 1; 0 means the request has not arrived.
    /// </summary>
    public long ArrivalSequence { get; set; }

    // Train carrying the request's passenger or cargo; null while waiting at the origin.
    public Guid? OnboardTrainId { get; set; }
    public List<RequestReward> RewardChoices { get; set; } = [];
    public int? ClaimedRewardIndex { get; set; }
    // Construction grant paid on acceptance, and the part still to be repaid if the stage fails.
    public decimal GrantAmount { get; set; }
    public decimal GrantOutstanding { get; set; }

    // Campaign fields; CampaignKind None marks a single request.
    public Guid? CampaignId { get; set; }
    public RailwayRequestCampaignKind CampaignKind { get; set; }
    public string CampaignTitle { get; set; } = "";
    public int CampaignStep { get; set; }
    public int CampaignTotalSteps { get; set; }
    public int CampaignCompletedSteps { get; set; }
    public Guid? CampaignAnchorCityId { get; set; }
    public Guid? CampaignSecondaryCityId { get; set; }
    public Guid? CampaignTertiaryCityId { get; set; }
    // Legacy upgrade draft queued as the campaign's completion bonus.
    public Guid? CompletionBonusDraftId { get; set; }

    public bool IsCampaign => CampaignKind != RailwayRequestCampaignKind.None;
    /// <summary>
    /// Claimed, declined, abandoned and dismissed requests are finished. Expired and withdrawn
    /// requests still wait to be dismissed, and a campaign bonus waits for its draft.
    /// </summary>
    public bool IsFinished => Status is
        RailwayRequestStatus.Claimed or
        RailwayRequestStatus.Declined or
        RailwayRequestStatus.Abandoned or
        RailwayRequestStatus.Dismissed;
    /// <summary>
    /// Every unfinished request holds its president's single request slot until it is closed.
    /// </summary>
    public bool OccupiesSlot => !IsFinished;
}
