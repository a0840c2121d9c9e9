/*
 * Declares the five personalities that an AI player can take.
 */
namespace ValteBex.Economy;

public enum AiPersonality
{
    ContractAgent,
    FreightBaron,
    PassengerMagnate,
    TrackEngineer,
    ShareMogul
}
