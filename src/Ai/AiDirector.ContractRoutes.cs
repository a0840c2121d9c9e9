/*
 * Derives scenario-driven targets for the AI from the scenario script's stage objectives: an
 * operations count, a freight delivery goal, a serviced-cities count, and whether a condition type
 * still lies ahead. Objectives nest through each condition's All and Any lists.
 * EnumerateConditions, ContainsCondition and GetServicedCitiesTarget all walk that tree
 * recursively, so a condition buried at any depth counts. Stage-based answers are only given for
 * the company resolved under the "campaign_player_company" key while the script is unfinished;
 * every other company gets 0, null or false.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    private static int GetCurrentOperationsTarget(GameState state, Company company)
    {
        // A null stage covers no script, a finished script, an out-of-range index or a different
        // company. All of these give a target of 0.
        var stage = GetCurrentCompanyStage(state, company);
        return stage is null
            ? 0
            : GetMaximumConditionCount(
                stage.Objectives,
                ScenarioConditionType.CompanyOperationsAtLeast);
    }

    private static (ResourceType Resource, int Target)? GetCurrentFreightGoal(
        GameState state,
        Company company)
    {
        // A delivery victory takes precedence and is not tied to the campaign company, so any
        // company can get it. The amount is truncated to int, and a missing amount becomes 0.
        if (state.VictoryCondition.Type == ScenarioVictoryConditionType.DeliverCargoByYear
            && state.VictoryCondition.Resource is { } victoryResource)
        {
            return (victoryResource, (int)state.VictoryCondition.TargetAmount.GetValueOrDefault());
        }

        var stage = GetCurrentCompanyStage(state, company);
        if (stage is null)
            return null;

        // The result is the first unmet freight delivery objective in depth-first order, with the
        // gap measured against this company's delivered amount. When none qualifies,
        // FirstOrDefault on the nullable tuple yields null.
        return EnumerateConditions(stage.Objectives)
            .Where(condition => condition.Type == ScenarioConditionType.ScenarioDeliveryAtLeast)
            .Where(condition => IsFreightResource(condition.Resource))
            .Where(condition =>
                state.GetScenarioDelivery(company.Id, condition.Resource) < condition.Count)
            .Select(condition => ((ResourceType Resource, int Target)?)(
                condition.Resource,
                condition.Count))
            .FirstOrDefault();
    }

    private static ScenarioScriptStage? GetCurrentCompanyStage(
        GameState state,
        Company company)
    {
        var script = state.ScenarioScript;
        var progress = state.ScenarioScriptProgress;
        // Every clause must pass before the index is used. Checking the bounds first keeps
        // Stages[StageIndex] from throwing.
        return script is null
               || progress.IsComplete
               || progress.StageIndex < 0
               || progress.StageIndex >= script.Stages.Count
               || ScenarioScriptRuntime.ResolveCompany(state, "campaign_player_company")?.Id != company.Id
            ? null
            : script.Stages[progress.StageIndex];
    }

    private static int GetMaximumConditionCount(
        IEnumerable<ScenarioScriptCondition> conditions,
        ScenarioConditionType conditionType)
    {
        // DefaultIfEmpty turns "no matching condition" into 0 instead of letting Max throw. For
        // example, matching counts 3 and 5 give 5.
        return EnumerateConditions(conditions)
            .Where(condition => condition.Type == conditionType)
            .Select(condition => condition.Count)
            .DefaultIfEmpty()
            .Max();
    }

    private static IEnumerable<ScenarioScriptCondition> EnumerateConditions(
        IEnumerable<ScenarioScriptCondition> conditions)
    {
        // The order is pre-order: a parent comes first, then its All subtree, then its Any
        // subtree. A with All [B] and Any [C] yields A, B, C.
        foreach (var condition in conditions)
        {
            yield return condition;
            foreach (var nested in EnumerateConditions(condition.All))
                yield return nested;
            foreach (var nested in EnumerateConditions(condition.Any))
                yield return nested;
        }
    }

    private static bool ScenarioRequiresCondition(
        GameState state,
        Company company,
        ScenarioConditionType conditionType)
    {
        var script = state.ScenarioScript;
        var progress = state.ScenarioScriptProgress;
        if (script is null
            || progress.IsComplete
            || ScenarioScriptRuntime.ResolveCompany(state, "campaign_player_company")?.Id != company.Id)
        {
            return false;
        }

        // Unlike the current-stage checks, this looks at the current stage and every later one. A
        // negative index is clamped to start from stage 0. An index past the end skips everything
        // and gives false.
        return script.Stages
            .Skip(Math.Max(0, progress.StageIndex))
            .Any(stage => ContainsCondition(stage.Objectives, conditionType));
    }

    private static bool ContainsCondition(
        IEnumerable<ScenarioScriptCondition> conditions,
        ScenarioConditionType conditionType)
    {
        return conditions.Any(condition => ContainsCondition(condition, conditionType));
    }

    private static bool ContainsCondition(
        ScenarioScriptCondition condition,
        ScenarioConditionType conditionType)
    {
        return condition.Type == conditionType
               || ContainsCondition(condition.All, conditionType)
               || ContainsCondition(condition.Any, conditionType);
    }

    private static int GetServicedCitiesTarget(IEnumerable<ScenarioScriptCondition> conditions)
    {
        return conditions.Select(GetServicedCitiesTarget).DefaultIfEmpty().Max();
    }

    private static int GetServicedCitiesTarget(ScenarioScriptCondition condition)
    {
        // The largest target anywhere in the tree wins, whether it sits under All or Any. An Any
        // group holding 4 and 6 yields 6, not the smaller alternative.
        var directTarget = condition.Type == ScenarioConditionType.ServicedCitiesAtLeast
            ? condition.Count
            : 0;
        return Math.Max(
            directTarget,
            Math.Max(
                GetServicedCitiesTarget(condition.All),
                GetServicedCitiesTarget(condition.Any)));
    }
}
