/*
 * Declares the lifecycle statuses, kinds, marker colours, reward kinds and campaign kinds of
 * railway requests. Every member takes its implicit value from its position.
 */
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Requests;

public enum RailwayRequestStatus
{
    Offered,
    Accepted,
    RewardReady,
    Claimed,
    Declined,
    Abandoned,
    Expired,
    Withdrawn,
    Dismissed,
    CampaignBonusReady
}

public enum RailwayRequestMarkerColour
{
    /// <summary>
    /// Off is value zero, so a default marker colour reads as Off.
    /// </summary>
    Off,
    Red,
    Blue,
    Gold
}

public enum RailwayRequestKind
{
    VipExpress,
    SpecialFreight,
    ConnectLocations,
    ConnectSite,
    SurveyTerritory
}

public enum RequestRewardKind
{
    CompanyCash,
    PersonalCash,
    SharePrice
}

public enum RailwayRequestCampaignKind
{
    /// <summary>
    /// None is value zero, so an unset campaign kind reads as None rather than as any named
    /// campaign.
    /// </summary>
    None,
    FrontierDevelopment,
    IndustrialCommission,
    MunicipalRailwayCampaign,
    WarDepartmentMobilisation,
    GreatExhibition,
    PortExportCharter,
    RoyalMailFranchise,
    PassengerExcursion,
    IndustrialEmergency,
    InvestorTour
}
