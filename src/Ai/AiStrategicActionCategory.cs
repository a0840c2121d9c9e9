/*
 * Declares the eight categories that an AI strategic action can be grouped under.
 */
namespace ValteBex.Ai;

public enum AiStrategicActionCategory
{
    Finance,
    Network,
    Fleet,
    Service,
    Contract,
    Investment,
    Infrastructure,
    Auction
}
