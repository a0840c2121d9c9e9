/*
 * Declares medal tiers: None is zero, and Bronze, Silver and Gold rise from 1 to 3.
 */
namespace ValteBex.Scenarios;

public enum ScenarioMedalTier
{
    None,
    Bronze,
    Silver,
    Gold
}
