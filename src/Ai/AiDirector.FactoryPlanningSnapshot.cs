/*
 * Builds an AiCitySnapshot for a factory so it can be planned as a freight endpoint, and adds
 * current-stage scenario checks for the campaign company. Producers report a supply rate as their
 * producible output. Processors report their output plus free input capacity as demand for both
 * inputs. Prices come from the factory's freight endpoint for each traded resource. Rival
 * construction pressure is summed per hex into a caller-owned dictionary.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    private static AiCitySnapshot CreateFactoryPlanningSnapshot(GameState state, Company company, Factory factory)
    {
        // Both maps start with every ResourceType at 0, so only the factory's own resources end up
        // non-zero.
        var producibleResources = Enum.GetValues<ResourceType>().ToDictionary(
            resource => resource,
            _ => 0);
        var processorDemand = Enum.GetValues<ResourceType>().ToDictionary(
            resource => resource,
            _ => 0);
        // A producer reports the larger of its company supply rate and the floored supply pool.
        // The pool comes from the company's inventory when the company service applies, and from
        // the factory otherwise. For example, rate 3 and pool 4.7 give max(3, 4) = 4.
        if (factory.Kind == FactoryKind.Producer)
            producibleResources[factory.OutputResource] = Math.Max(
                FactoryInvestmentService.GetCompanyProducerSupplyRate(state, factory, company.Id),
                (int)Math.Floor(
                    FactoryInvestmentService.UsesCompanyService(state, factory)
                        ? factory.GetInventory(company.Id).ProducerSupplyPool
                        : factory.ProducerSupplyPool));
        else
        {
            producibleResources[factory.OutputResource] = factory.GetOutput(company.Id);
            processorDemand[factory.PrimaryInput] = GetProcessorInputFreeCapacity(
                factory,
                company.Id,
                factory.PrimaryInput);
            // If the secondary input is the same resource as the primary, this assignment replaces
            // the primary's value rather than adding to it.
            processorDemand[factory.SecondaryInput] = GetProcessorInputFreeCapacity(
                factory,
                company.Id,
                factory.SecondaryInput);
        }

        var endpoint = CreateFreightEndpoint(factory);
        // The seven zeros fill the numeric snapshot fields that a factory does not supply. The
        // factory's id is passed in two positions, alongside its producer city id and service
        // priority.
        return new AiCitySnapshot(
            factory.Id,
            factory.Name,
            factory.Location,
            0,
            0,
            0,
            0,
            0,
            0,
            0,
            producibleResources,
            processorDemand,
            state.CargoMarket.TradedResources.ToDictionary(
                resource => resource,
                resource => GetFreightProducerCost(state, endpoint, resource)),
            state.CargoMarket.TradedResources.ToDictionary(
                resource => resource,
                resource => GetFreightConsumerValue(state, endpoint, resource)),
            false,
            factory.Id,
            factory.ProducerCityId,
            GetFactoryServicePriority(state, company, factory));
    }

    private static void AddRivalConstructionPressure(
        Dictionary<HexCoordinate, int> pressure,
        HexCoordinate location,
        int amount)
    {
        // A location not yet present starts from 0. Adding 2 and then 3 at one hex leaves 5.
        pressure[location] = pressure.GetValueOrDefault(location) + amount;
    }

    private static int GetCurrentServicedCitiesTarget(GameState state, Company company)
    {
        var script = state.ScenarioScript;
        var progress = state.ScenarioScriptProgress;
        // The guards match GetCurrentCompanyStage: no script, finished progress, an out-of-range
        // index or a non-campaign company all give 0.
        if (script is null
            || progress.IsComplete
            || progress.StageIndex < 0
            || progress.StageIndex >= script.Stages.Count
            || ScenarioScriptRuntime.ResolveCompany(state, "campaign_player_company")?.Id != company.Id)
        {
            return 0;
        }

        return GetServicedCitiesTarget(
            script.Stages[progress.StageIndex].Objectives);
    }

    private static bool CurrentStageRequiresOwnedWarehouse(
        GameState state,
        Company company)
    {
        // This checks only the current stage's objectives, nested ones included. A warehouse
        // needed in a later stage does not count.
        return CurrentStageRequiresCondition(
            state,
            company,
            ScenarioConditionType.OwnedWarehouse);
    }

    private static bool CurrentStageRequiresCondition(
        GameState state,
        Company company,
        ScenarioConditionType conditionType)
    {
        var script = state.ScenarioScript;
        var progress = state.ScenarioScriptProgress;
        if (script is null
            || progress.IsComplete
            || progress.StageIndex < 0
            || progress.StageIndex >= script.Stages.Count
            || ScenarioScriptRuntime.ResolveCompany(state, "campaign_player_company")?.Id != company.Id)
        {
            return false;
        }

        // Unlike ScenarioRequiresCondition, this never looks past the current stage.
        return ContainsCondition(
            script.Stages[progress.StageIndex].Objectives,
            conditionType);
    }
}
