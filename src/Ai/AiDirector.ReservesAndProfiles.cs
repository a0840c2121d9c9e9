/*
 * Estimates how much money an AI-run company can put toward new routes and projects. It also works
 * out how much cash it must hold back before building, and builds the per-player AI profile that
 * sets those reserves and per-cycle limits. Funding capacity and reserves are read from the shared
 * GameState and the president's profile, and both are recomputed on each call, so the results
 * follow current treasury, trains and share counts. The file also applies commands while catching
 * rule rejections, scores upgrade choices against a profile, and derives deterministic
 * per-decision jitter from a seed hash.
 */
using System.Collections.Concurrent;
using System.Linq;
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// Resources with no dedicated carriage load fall through to Goods, so any unlisted resource is
    /// carried as Goods.
    /// </summary>
    private static CarriageLoadType GetLoadType(ResourceType resource)
    {
        return resource switch
        {
            ResourceType.Coal => CarriageLoadType.Coal,
            ResourceType.Steel => CarriageLoadType.Steel,
            ResourceType.Oil => CarriageLoadType.Oil,
            ResourceType.Goods => CarriageLoadType.Goods,
            ResourceType.Products => CarriageLoadType.Products,
            _ => CarriageLoadType.Goods
        };
    }

    /// <summary>
    /// Capacity is treasury plus what the president can add personally plus the value of shares an
    /// outside issue could sell. Example: 10 authorised, 6 issued, 2 in treasury gives 6 available
    /// shares; with 4 left in issue capacity, 4 count at a 90 price (unit price 100) for 360. The
    /// other 2 are worth 200, but the president's share is capped by their cash above reserve plus
    /// any bootstrap loan.
    /// </summary>
    private static decimal GetRouteFundingCapacity(
        GameState state,
        Company company,
        Player? president,
        bool includeBootstrapLoan = false)
    {
        // Without a president, no share sale or personal cash is assumed, so only the treasury
        // counts.
        if (president == null)
        {
            return company.Treasury;
        }

        var authorisedShareCapacity = Math.Max(0, company.AuthorisedUnits - company.IssuedUnits);
        var playerAvailableShares = company.TreasuryUnits + authorisedShareCapacity;
        var issueCapacity = PublicMarketIssueService.GetCapacity(state, company);
        var presidentCanBuy = Math.Min(issueCapacity.Remaining, playerAvailableShares);
        var reserveShares = Math.Max(0, playerAvailableShares - presidentCanBuy);
        var reserveCash = reserveShares * company.UnitPrice;
        var personalCash = Math.Max(0m, president.Cash - GetProfile(president).PersonalCashReserve);
        var bootstrapLoan = includeBootstrapLoan ? GetBootstrapRouteLoanCapacity(state, company, president) : 0m;
        // The president can never be counted for more than the value of the shares left over after
        // the issue, however much cash they hold.
        var presidentPersonalCapacity = Math.Min(reserveCash, personalCash + bootstrapLoan);
        var independentIssueValue = presidentCanBuy
            * Math.Round(company.UnitPrice * 0.90m, 0, MidpointRounding.AwayFromZero);

        return company.Treasury + presidentPersonalCapacity + independentIssueValue;
    }

    private static decimal GetBootstrapRouteLoanCapacity(GameState state, Company company, Player president)
    {
        // A bootstrap loan is only offered to a company with no running services, and never while
        // the president is in arrears.
        if (state.CountActiveServices(company.Id) > 0 || president.HasLoanArrears)
        {
            return 0;
        }

        // Remaining headroom under the AI loan ceiling, floored at zero when the president already
        // owes more than the ceiling.
        return Math.Max(0, GetMaximumAiLoanPrincipal(president) - president.OutstandingLoanPrincipal);
    }

    /// <summary>
    /// Any non-rusted train counts as usable here, whatever its carriages. Without one, the reserve
    /// also covers the cheapest freight-capable train.
    /// </summary>
    private static decimal GetRouteBuildReserve(GameState state, Company company)
    {
        var profile = GetCompanyProfile(state, company);
        var hasUsableTrain = state.CompanyTrains.Any(train =>
            train.CompanyId == company.Id
            && train.Status != TrainStatus.Rusted);
        var operatingBuffer = GetAnnualOperatingBuffer(state, company)
            + GetLifecycleReplacementReserve(state, company, profile);

        return hasUsableTrain
            ? operatingBuffer
            : GetCheapestCompatibleTrainCost(state, profile, requiresFreight: true) + operatingBuffer;
    }

    /// <summary>
    /// Compatibility is judged by carriage kind: freight resources need a freight carriage, and
    /// anything else, including no resource, needs a passenger carriage.
    /// </summary>
    private static decimal GetProjectBuildReserve(
        GameState state,
        Company company,
        ResourceType? resource = null,
        Guid? sourceCityId = null)
    {
        var profile = GetCompanyProfile(state, company);
        var requiresFreight = resource is { } freightResource && IsFreightResource(freightResource);
        var hasCompatibleTrain = state.CompanyTrains.Any(train =>
            train.CompanyId == company.Id
            && train.Status != TrainStatus.Rusted
            && train.Carriages.Any(carriage => requiresFreight
                ? carriage.Kind == CarriageKind.Freight
                : carriage.Kind == CarriageKind.Passenger));
        var operatingBuffer = GetAnnualOperatingBuffer(state, company);
        if (hasCompatibleTrain)
        {
            // An owned compatible train means no purchase, but its future rust replacement is
            // reserved. Working capital is sized from existing trains only.
            return operatingBuffer
                + GetLifecycleReplacementReserve(state, company, profile)
                + GetFreightWorkingCapitalReserve(state, company, resource, sourceCityId, existingTrainOnly: true);
        }

        var trainCost = GetCheapestCompatibleTrainCost(state, profile, requiresFreight);
        return trainCost + operatingBuffer + GetFreightWorkingCapitalReserve(state, company, resource, sourceCityId, existingTrainOnly: false);
    }

    /// <summary>
    /// Ties on price go to the larger capacity for the needed kind. If nothing fits, this falls
    /// back to the cheapest usable train of any kind, which may itself be 0.
    /// </summary>
    private static decimal GetCheapestCompatibleTrainCost(GameState state, AiProfile profile, bool requiresFreight)
    {
        var preferred = state.TrainTypes.Values
            .Where(trainType => TrainCatalogue.IsAvailable(state, trainType))
            .Where(trainType => TrainCatalogue.GetRemainingQuantity(state, trainType) > 0)
            .Where(trainType => requiresFreight ? trainType.CargoCapacity > 0 : trainType.PassengerCapacity > 0)
            .OrderBy(trainType => trainType.PurchaseCost)
            .ThenByDescending(trainType => requiresFreight ? trainType.CargoCapacity : trainType.PassengerCapacity)
            .FirstOrDefault();

        return preferred?.PurchaseCost ?? GetCheapestUsableTrainCost(state, profile);
    }

    private static decimal GetFreightWorkingCapitalReserve(
        GameState state,
        Company company,
        ResourceType? resource,
        Guid? sourceCityId,
        bool existingTrainOnly)
    {
        // Passenger or non-freight projects, and freight with no resolvable source endpoint, need
        // no working capital.
        if (resource is not { } selectedResource || !IsFreightResource(selectedResource))
        {
            return 0;
        }

        var endpoint = sourceCityId is Guid endpointId
            ? FindFreightEndpoint(state, endpointId)
            : null;
        if (endpoint == null)
        {
            return 0;
        }

        // The smallest freight capacity among the company's non-rusted trains is used, so the
        // reserve is sized for the weakest train. With no freight trains it is 0.
        var existingCargo = state.CompanyTrains
            .Where(train => train.CompanyId == company.Id && train.Status != TrainStatus.Rusted)
            .Where(train => train.Carriages.Any(carriage => carriage.Kind == CarriageKind.Freight))
            .Select(train => train.Carriages
                .Where(carriage => carriage.Kind == CarriageKind.Freight)
                .Sum(carriage => carriage.Capacity))
            .DefaultIfEmpty(0)
            .Min();

        var loadCapacity = existingCargo;
        // When no freight train exists and buying one is allowed, the cargo capacity of the
        // cheapest available cargo train stands in. The value stays 0 if the catalogue offers
        // none.
        if (loadCapacity <= 0 && !existingTrainOnly)
        {
            loadCapacity = state.TrainTypes.Values
                .Where(trainType => TrainCatalogue.IsAvailable(state, trainType))
                .Where(trainType => TrainCatalogue.GetRemainingQuantity(state, trainType) > 0)
                .Where(trainType => trainType.CargoCapacity > 0)
                .OrderBy(trainType => trainType.PurchaseCost)
                .Select(trainType => trainType.CargoCapacity)
                .FirstOrDefault();
        }

        var expectedLoadUnits = GetStarterFreightLoadUnitsForEndpoint(
            state,
            company,
            endpoint,
            selectedResource,
            loadCapacity);

        // Producer cost per unit times the expected starter load, floored at zero.
        return Math.Max(0, GetFreightProducerCost(state, endpoint, selectedResource) * expectedLoadUnits);
    }

    /// <summary>
    /// Keeps only the most recent eight decisions per company, dropping the oldest first as new
    /// ones arrive.
    /// </summary>
    private static void RecordFinancingDecision(Guid companyId, string decision)
    {
        var queue = RecentFinancingDecisions.GetOrAdd(companyId, _ => new ConcurrentQueue<string>());
        queue.Enqueue(decision);
        while (queue.Count > 8)
        {
            queue.TryDequeue(out _);
        }
    }

    /// <summary>
    /// A freight-preferring profile ranks cargo-capable types ahead of all others before price.
    /// Returns 0 when no type is available or in stock.
    /// </summary>
    private static decimal GetCheapestUsableTrainCost(GameState state, AiProfile profile)
    {
        var preferred = state.TrainTypes.Values
            .Where(trainType => TrainCatalogue.IsAvailable(state, trainType))
            .Where(trainType => TrainCatalogue.GetRemainingQuantity(state, trainType) > 0)
            .Where(trainType => trainType.PassengerCapacity > 0 || trainType.CargoCapacity > 0)
            .OrderBy(trainType => profile.PrefersFreight && trainType.CargoCapacity > 0 ? 0 : 1)
            .ThenBy(trainType => trainType.PurchaseCost)
            .FirstOrDefault();

        return preferred?.PurchaseCost ?? 0;
    }

    /// <summary>
    /// At least one service is charged for, so a company with no services still budgets a year of
    /// administration plus warehouse upkeep.
    /// </summary>
    private static decimal GetAnnualOperatingBuffer(GameState state, Company company)
    {
        return state.CalculateCompanyAdministrationCost(
                   company,
                   Math.Max(1, state.CountActiveServices(company.Id)))
               + state.CalculateCompanyWarehouseMaintenanceCost(company);
    }

    /// <summary>
    /// Difficulty doubles as the planning horizon in years. Example: difficulty 3 in year 1900
    /// counts a rusting trigger that appears in 1902 (gap 2 ≤ 3), and triggers already past count
    /// as well. The sum is taken per train, so two trains of one type reserve the trigger cost
    /// twice.
    /// </summary>
    private static decimal GetLifecycleReplacementReserve(
        GameState state,
        Company company,
        AiProfile profile)
    {
        var planningYears = profile.DifficultyValue;
        return state.CompanyTrains
            .Where(train => train.CompanyId == company.Id && train.Status != TrainStatus.Rusted)
            .Select(train => state.TrainTypes.GetValueOrDefault(train.TrainTypeId))
            .Where(trainType => trainType != null)
            .Select(trainType => TrainCatalogue.GetRustingTrigger(state, trainType!))
            .Where(trigger => trigger != null
                              && trigger!.AvailableFromYear - state.CurrentYear <= planningYears)
            .Sum(trigger => trigger!.PurchaseCost);
    }

    /// <summary>
    /// Only InvalidOperationException is treated as a rejected action and logged. Any other
    /// exception propagates to the caller.
    /// </summary>
    private static void TryApply(Core.Simulation simulation, ICommand command, string successMessage)
    {
        try
        {
            simulation.Apply(command);
            AiStrategicEngagement.RecordCommand(simulation, command, true);
            simulation.AddDebugMessage(successMessage);
        }
        catch (InvalidOperationException ex)
        {
            AiStrategicEngagement.RecordCommand(simulation, command, false);
            simulation.AddDebugMessage($"AI action skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Same flow as TryApply, but reports whether the command went through, so callers can chain
    /// dependent steps.
    /// </summary>
    private static bool TryApplySucceeded(Core.Simulation simulation, ICommand command, string successMessage)
    {
        try
        {
            simulation.Apply(command);
            AiStrategicEngagement.RecordCommand(simulation, command, true);
            simulation.AddDebugMessage(successMessage);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            AiStrategicEngagement.RecordCommand(simulation, command, false);
            simulation.AddDebugMessage($"AI action skipped: {ex.Message}");
            return false;
        }
    }

    internal static int GetSimulationId(Core.Simulation simulation)
    {
        // Based on object identity rather than any overridden hash, so it stays fixed for a given
        // simulation instance.
        return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(simulation);
    }

    /// <summary>
    /// Score is the absolute percent plus a personality bonus from the first matching switch arm,
    /// plus 3 for developing companies on track or administration cost. Example: a ShareMogul with
    /// operations 2, offered AdministrationCost −10, scores 10 + 5 + 3 = 18.
    /// </summary>
    public static decimal ScoreUpgradeChoice(GameState state, Company company, LegacyUpgradeChoice choice)
    {
        var president = state.Players.FirstOrDefault(player => player.Id == company.PresidentId);
        var profile = president == null ? AiProfile.Default : GetProfile(president);
        var magnitude = choice.Percent < 0 ? -choice.Percent : choice.Percent;
        var alignment = choice.Kind switch
        {
            LegacyModifierKind.PassengerRevenue when profile.Personality == AiPersonality.PassengerMagnate => 8m,
            LegacyModifierKind.CargoRevenue when profile.PrefersFreight => 8m,
            LegacyModifierKind.GoodsRevenue or LegacyModifierKind.CoalRevenue
                or LegacyModifierKind.OilRevenue or LegacyModifierKind.SteelRevenue
                when profile.PrefersFreight => 8m,
            LegacyModifierKind.ContractReward when profile.Personality == AiPersonality.ContractAgent => 9m,
            LegacyModifierKind.TrackBuildCost when profile.Personality == AiPersonality.TrackEngineer => 8m,
            LegacyModifierKind.AdministrationCost when profile.Personality == AiPersonality.ShareMogul => 5m,
            LegacyModifierKind.TrainMaintenance when profile.DifficultyValue >= 4 => 4m,
            LegacyModifierKind.WarehouseCapacity when profile.Personality == AiPersonality.FreightBaron => 5m,
            _ => 0m
        };
        var developmentFocus = company.Operations > 1
            && choice.Kind is LegacyModifierKind.TrackBuildCost or LegacyModifierKind.AdministrationCost
            ? 3m
            : 0m;

        return magnitude + alignment + developmentFocus;
    }

    /// <summary>
    /// Companies without a present president use the default profile, matching ScoreUpgradeChoice.
    /// </summary>
    private static AiProfile GetCompanyProfile(GameState state, Company company)
    {
        var president = state.Players.FirstOrDefault(player => player.Id == company.PresidentId);
        return president == null ? AiProfile.Default : GetProfile(president);
    }

    /// <summary>
    /// Difficulty is clamped to 1–5 and scales every limit. Difficulty 3 gives 10 trains, 8 tracks
    /// and 6 services per cycle, minimum cash 100 and minimum treasury 500. Difficulty 5 lowers
    /// these to 50 and 340, and difficulty 1 raises them to 200 and 660.
    /// </summary>
    private static AiProfile GetProfile(Player player)
    {
        var difficultyValue = Math.Clamp((int)player.AiDifficulty, 1, 5);
        var personality = player.AiPersonality;
        var contractChasePercent = ContractChaseChance(player.AiPersonality, difficultyValue);
        var minimumContractReward = MinimumContractReward(player.AiPersonality, difficultyValue);
        var maximumTrainsPerCycle = Math.Clamp(7 + difficultyValue, 5, 14);
        var maximumTracksPerCycle = Math.Clamp(5 + difficultyValue, 4, 12);
        var maximumServicesPerCycle = Math.Clamp(3 + difficultyValue, 3, 8);
        var minimumCash = Math.Max(50m, 100m + (3 - difficultyValue) * 50m);
        var minimumTreasury = Math.Max(150m, 500m - (difficultyValue - 3) * 80m);
        var minimumProjectBiddingCash = Math.Max(50m, 200m - (difficultyValue - 3) * ContractChaseChancePercent * 1m);
        // Only ContractAgent and TrackEngineer get an operations ambition, passed on as 1; every
        // other personality gets 0.
        var hasOperationsAmbition = player.AiPersonality is AiPersonality.ContractAgent or AiPersonality.TrackEngineer;

        return new AiProfile(
            personality,
            difficultyValue,
            contractChasePercent,
            minimumContractReward,
            maximumTrainsPerCycle,
            maximumTracksPerCycle,
            maximumServicesPerCycle,
            minimumCash,
            minimumTreasury,
            minimumProjectBiddingCash,
            hasOperationsAmbition ? 1 : 0);
    }

    /// <summary>
    /// Each difficulty step away from 3 shifts the chance by 8 points, clamped to 5–95.
    /// ContractAgent ranges from 59 at difficulty 1 to 91 at difficulty 5.
    /// </summary>
    private static int ContractChaseChance(AiPersonality personality, int difficultyValue)
    {
        var personalityBase = personality switch
        {
            AiPersonality.ContractAgent => 75,
            AiPersonality.FreightBaron => 55,
            AiPersonality.PassengerMagnate => 20,
            AiPersonality.TrackEngineer => 30,
            AiPersonality.ShareMogul => 25,
            _ => ContractChaseChancePercent
        };

        return Math.Clamp(personalityBase + (difficultyValue - 3) * 8, 5, 95);
    }

    /// <summary>
    /// Each difficulty step above 3 lowers the required reward by 75, with a floor of 150.
    /// ContractAgent at difficulty 5 needs 200, and PassengerMagnate needs 750.
    /// </summary>
    private static decimal MinimumContractReward(AiPersonality personality, int difficultyValue)
    {
        var personalityRequirement = personality switch
        {
            AiPersonality.ContractAgent => 350m,
            AiPersonality.FreightBaron => 500m,
            AiPersonality.PassengerMagnate => 900m,
            AiPersonality.TrackEngineer => 700m,
            AiPersonality.ShareMogul => 800m,
            _ => 700m
        };

        return Math.Max(150m, personalityRequirement - (difficultyValue - 3) * 75m);
    }

    /// <summary>
    /// Returns a value from −amplitude to +amplitude inclusive. Amplitude 3 rolls 0–6 over 7
    /// outcomes and shifts it to −3…3, so the same inputs always give the same offset.
    /// </summary>
    private static int DecisionJitter(
        int seed,
        string actor,
        string purpose,
        int year,
        HexCoordinate location,
        int amplitude)
    {
        if (amplitude <= 0)
        {
            return 0;
        }

        return SeededRoll(seed, actor, purpose, year, location, amplitude * 2 + 1) - amplitude;
    }

    /// <summary>
    /// Mixes each input into the hash in a fixed order, so changing any one of seed, actor,
    /// purpose, year or hex gives an independent roll in 0…maximum−1.
    /// </summary>
    private static int SeededRoll(
        int seed,
        string actor,
        string purpose,
        int year,
        HexCoordinate location,
        int maximum)
    {
        // With one or fewer outcomes the only possible result is 0. This also stops a modulo by
        // zero.
        if (maximum <= 1)
        {
            return 0;
        }

        // Multiplication is meant to wrap around here, so overflow must not throw.
        unchecked
        {
            var hash = (uint)seed;
            foreach (var character in actor)
            {
                hash = (hash ^ character) * 16777619;
            }

            foreach (var character in purpose)
            {
                hash = (hash ^ character) * 16777619;
            }

            hash = (hash ^ (uint)year) * 16777619;
            hash = (hash ^ (uint)location.Q) * 16777619;
            hash = (hash ^ (uint)location.R) * 16777619;
            return (int)(hash % (uint)maximum);
        }
    }
}
