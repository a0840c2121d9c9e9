/*
 * Describes one node of a staged campaign map: Stage and Lane place it, Scenario is what it plays,
 * and NextNodeIds links it onward. NextNodeIds has no init, so links are added to the list it
 * starts with.
 */
using ValteBex.Scenarios;

namespace ValteBex.Campaign;

public sealed class RogueliteCampaignNode
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required int Stage { get; init; }
    public required int Lane { get; init; }
    public required RogueliteNodeType Type { get; init; }
    public required GameScenario Scenario { get; init; }
    public List<RogueliteMapModifier> MapModifiers { get; init; } = [];
    public List<string> NextNodeIds { get; } = [];
    public List<RogueliteShopItem> ShopItems { get; init; } = [];
}
