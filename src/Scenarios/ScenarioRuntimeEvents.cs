/*
 * Two immutable records hold scenario runtime data: a notice that reveals regions by id, and a
 * stage task not yet done.
 */
using System.Collections.Generic;
using ValteBex.Core;

namespace ValteBex.Scenarios;

/// <summary>
/// Record equality compares RegionIds by list reference, not by contents.
/// </summary>
public sealed record ScenarioRegionRevealNotice(
    string Id,
    string? Title,
    string Message,
    bool PauseOnReveal,
    bool FocusRevealedRegions,
    IReadOnlyList<string> RegionIds);

public sealed record ScenarioIncompleteTask(
    string StageId,
    string StageTitle,
    string Text,
    ScenarioScriptCondition Condition);
