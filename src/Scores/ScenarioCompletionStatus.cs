/*
 * Declares three scenario completion statuses, None, Assisted and Unassisted, with None as value
 * zero.
 */
using ValteBex.Scenarios;

namespace ValteBex.Scores;

public enum ScenarioCompletionStatus
{
    None,
    Assisted,
    Unassisted
}
