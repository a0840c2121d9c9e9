/*
 * Describes a factory as an immutable record holding its input and output resources, first
 * available year, opening mode, production figures and optional funding terms.
 */
namespace ValteBex.World;

/// <summary>
/// Only the first six values are required, and the prospectus and funding values default to null.
/// </summary>
public sealed record FactoryDocument(
    string Name,
    int Q,
    int R,
    ResourceType PrimaryInput,
    ResourceType SecondaryInput,
    int AvailableFromYear,
    ResourceType OutputResource = ResourceType.Products,
    FactoryKind Kind = FactoryKind.Processor,
    FactoryOpeningMode OpeningMode = FactoryOpeningMode.Automatic,
    int? ProspectusYear = null,
    int? ProspectusMonth = null,
    decimal? FundingTarget = null,
    decimal? MinimumFundingRatio = null,
    decimal? PublicFundingAppetite = null,
    decimal? RoyaltyRate = null,
    int ProductionCapability = 1,
    int ProducerSupplyRate = 0);
