/*
 * Declares the node types on a roguelite campaign map and the modifiers a map can carry.
 */
namespace ValteBex.Campaign;

public enum RogueliteNodeType
{
    Standard,
    Shop,
    MiniBoss,
    FinalBoss
}

public enum RogueliteMapModifier
{
    CoalBoom,
    OilRush,
    PassengerBoom,
    MountainCountry,
    GreatForests,
    RiverCountry,
    DenseSettlements
}
