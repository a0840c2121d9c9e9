/*
 * Builds a plain-text year-end debug report on one player for AI tuning. BuildPlayerYearEndReport
 * sets the section order: a player header, an optional strategic-engagement block, one block per
 * company the player presides over, then holdings, the train market and public contracts. Each
 * Append helper writes its lines into the shared StringBuilder. The helpers read GameState, and
 * the company block also reads AiDirector's per-company committed project and financing history.
 * Nothing is modified, so the report can be built at any point, though its figures reflect the
 * state at the moment it is called.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValteBex.Ai;

public static partial class AiDebugReportBuilder
{
    /// <summary>
    /// Only companies whose PresidentId matches the player are detailed, sorted by name. Passing a
    /// null engagement leaves out that whole section, and the remaining output is unchanged.
    /// </summary>
    public static string BuildPlayerYearEndReport(GameState state, Player player, AiStrategicEngagementSnapshot engagement = null)
    {
        var sb = new StringBuilder();
        var netWorth = state.CalculatePlayerNetWorth(player);
        var companies = state.Companies
            .Where(company => company.PresidentId == player.Id)
            .OrderBy(company => company.Name)
            .ToList();

        sb.AppendLine($"=== {state.CurrentYear} YEAR END ===");
        sb.AppendLine($"Scenario: {state.ScenarioName} ({state.ScenarioId})");
        sb.AppendLine($"AI decision seed: {state.AiDecisionSeed}");
        sb.AppendLine($"Player: {player.Name}");
        sb.AppendLine($"AI: {player.AiDifficulty} / {player.AiPersonality}");
        sb.AppendLine($"Cash: {player.Cash:C0}");
        sb.AppendLine($"Net worth: {netWorth:C0}");
        sb.AppendLine($"Debt: {player.OutstandingLoanBalance:C0} principal {player.OutstandingLoanPrincipal:C0} annual due {player.AnnualLoanPayment:C0} arrears {player.HasLoanArrears}");
        // This is true when the player is in arrears or net worth is below zero. It only reports
        // the condition and does not trigger any action.
        sb.AppendLine($"Debt triage likely: {player.HasLoanArrears || netWorth < 0}");
        sb.AppendLine($"Presidencies: {companies.Count}");

        if (engagement is not null)
            AppendStrategicEngagement(sb, engagement);

        sb.AppendLine();

        foreach (var company in companies)
            AppendCompany(state, sb, company);

        AppendInvestments(state, sb, player);
        AppendTrainMarket(state, sb);
        AppendContracts(state, sb);
        sb.AppendLine();

        return sb.ToString();
    }

    /// <summary>
    /// The sub-score maxima add up to the overall 100 (25 + 25 + 20 + 15 + 15). Delta fields use
    /// three-part custom formats: positive;negative;zero. For example, a net worth delta of 1500
    /// prints "+£1,500", -20 prints "-£20" and 0 prints "£0". For the "+#;-#;0" counts, 3 prints
    /// "+3".
    /// </summary>
    private static void AppendStrategicEngagement(StringBuilder sb, AiStrategicEngagementSnapshot engagement)
    {
        sb.AppendLine();
        sb.AppendLine("--- Strategic Engagement ---");
        sb.AppendLine($"Score: {engagement.Score}/100 (agency {engagement.AgencyScore}/25, operations {engagement.OperationsScore}/25, development {engagement.DevelopmentScore}/20, competition {engagement.CompetitionScore}/15, resilience {engagement.ResilienceScore}/15)");
        sb.AppendLine($"Decisions: {engagement.DecisionTurns} turns, {engagement.SuccessfulActions} actions, {engagement.FailedActions} rejected; categories: {engagement.ActionSummary}");
        sb.AppendLine($"Operations: {engagement.ActiveServices} active services, {engagement.Trains} trains ({engagement.IdleTrains} idle, {engagement.ProblemTrains} with warnings), sampled average load {engagement.LoadedUnits}/{engagement.TotalCapacity} ({engagement.LoadFactorPercent:0.#}%)");
        sb.AppendLine($"Load detail: active {engagement.ActiveLoadedUnits}/{engagement.ActiveCapacity} ({engagement.ActiveLoadFactorPercent:0.#}%), passenger {engagement.PassengerLoadedUnits}/{engagement.PassengerCapacity} ({engagement.PassengerLoadFactorPercent:0.#}%), freight {engagement.FreightLoadedUnits}/{engagement.FreightCapacity} ({engagement.FreightLoadFactorPercent:0.#}%).");
        sb.AppendLine($"Liquidity: player cash {engagement.PlayerCash:C0}, debt {engagement.PlayerDebt:C0}; company treasury {engagement.Treasury:C0}, annual net revenue {engagement.AnnualNetRevenue:C0}, distressed companies {engagement.DistressedCompanies}");
        sb.AppendLine($"Year movement: net worth {engagement.NetWorthDelta:+£#,0;-£#,0;£0}, service revenue {engagement.LifetimeServiceRevenueDelta:+£#,0;-£#,0;£0}, track {engagement.TrackEdgesDelta:+#;-#;0}, trains {engagement.TrainsDelta:+#;-#;0}, services {engagement.ActiveServicesDelta:+#;-#;0}, deliveries {engagement.DeliveriesDelta:+#;-#;0}");
        sb.AppendLine($"Network totals: {engagement.TrackEdges} track edges, {engagement.Routes} routes, {engagement.Trains} trains, {engagement.ActiveServices} active services");
        sb.AppendLine($"Competition: contracts {engagement.ContractsCompleted} ({engagement.ContractsCompletedDelta:+#;-#;0}), progress delta {engagement.ContractProgressDelta:+#;-#;0}, external shares delta {engagement.ExternalSharesHeldDelta:+#;-#;0}");
        sb.AppendLine($"Continuity: inactive {engagement.ConsecutiveInactiveYears} year(s), network expansion {engagement.YearsSinceNetworkExpansion} year(s) ago, service expansion {engagement.YearsSinceServiceExpansion} year(s) ago, longest current train problem {engagement.MaximumProblemTrainYears} year(s)");
        sb.AppendLine($"Capacity: {engagement.IdleCapacity} idle, {engagement.RevenueGeneratingServices} revenue-generating service(s), {engagement.ProductiveNonRevenueServices} productive feeder service(s), {engagement.ZeroRevenueServices} zero-revenue service(s), {engagement.ServiceRevenuePerActiveService:C0} revenue/active service");
        sb.AppendLine($"Contract choices: {engagement.ContractOffersConsidered} considered, {engagement.ContractOpportunitiesPursued} pursued, {engagement.ContractRejections} rejected; reasons: {engagement.ContractRejectionSummary}");
        // An empty flag list prints "none" instead of an empty join.
        sb.AppendLine(engagement.Flags.Count == 0 ? "Flags: none" : "Flags: " + string.Join(", ", engagement.Flags));
    }

    /// <summary>
    /// The HQ city is looked up only when HeadquartersCityId has a value, and it stays null if no
    /// city matches. Trains are ordered by name, then type id, so the order stays stable when names
    /// repeat. Services are ordered by name.
    /// </summary>
    private static void AppendCompany(GameState state, StringBuilder sb, Company company)
    {
        var headquartersId = company.HeadquartersCityId;
        var headquarters = headquartersId is Guid id
            ? state.World.Cities.FirstOrDefault(city => city.Id == id)
            : null;
        var trains = state.CompanyTrains
            .Where(train => train.CompanyId == company.Id)
            .OrderBy(train => train.Name)
            .ThenBy(train => train.TrainTypeId)
            .ToList();
        var services = state.TrainServices
            .Where(service => service.CompanyId == company.Id)
            .OrderBy(service => service.Name)
            .ToList();

        sb.AppendLine($"--- Company: {company.Name} ---");
        sb.AppendLine($"HQ: {headquarters?.Name ?? "-"}");
        sb.AppendLine($"Treasury: {company.Treasury:C0}");
        sb.AppendLine($"Last year: gross {company.PreviousYearGrossOperatingRevenue:C0}, costs {company.PreviousYearOperatingCosts:C0}, net {company.PreviousYearOperatingRevenue:C0}");
        sb.AppendLine($"Current year to date: gross {company.GrossOperatingRevenue:C0}, costs {company.OperatingCosts:C0}, net {company.OperatingRevenue:C0}");
        sb.AppendLine($"Share price: {company.UnitPrice:C0}; market cap {company.MarketCap:C0}");
        sb.AppendLine($"Shares: issued {company.IssuedUnits}/{company.AuthorisedUnits}, treasury {company.TreasuryUnits}");
        // This compares the currently active services against the company's Operations figure.
        sb.AppendLine($"Operations: {state.CountActiveServices(company.Id)}/{company.Operations}; dividend {company.DividendPayoutPercent}%");
        // Each of the three counts is a separate pass over every world edge, matching the owner,
        // the builder and the queued company respectively.
        sb.AppendLine($"Track: owned {state.World.Edges.Count(edge => edge.OwnerCompanyId == company.Id)}, building {state.World.Edges.Count(edge => edge.BuildingCompanyId == company.Id)}, queued {state.World.Edges.Count(edge => edge.QueuedCompanyId == company.Id)}");
        sb.AppendLine($"Trains: {trains.Count}; services {services.Count}");

        // Both AiDirector lookups are keyed by company id. Their lines appear only when a
        // committed project exists or at least one financing decision is recorded.
        var committedProject = AiDirector.GetCommittedProjectSummary(company.Id);
        if (committedProject is not null)
            sb.AppendLine($"Committed project: {committedProject}");

        var financingDecisions = AiDirector.GetRecentFinancingDecisions(company.Id);
        if (financingDecisions.Count > 0)
        {
            sb.AppendLine("Recent route financing decisions:");
            foreach (var decision in financingDecisions)
                sb.AppendLine($"  {decision}");
        }

        // This is skipped when the HQ is unknown. It shows the static Supply and Demand values
        // next to the live passenger pools.
        if (headquarters is not null)
            sb.AppendLine($"HQ pax: supply {headquarters.Supply[ResourceType.Passengers]} live {headquarters.PassengerSupplyPool:0.#}; demand {headquarters.Demand[ResourceType.Passengers]} live {headquarters.PassengerDemandPool:0.#}");

        foreach (var train in trains)
            AppendTrain(state, sb, train);

        foreach (var service in services)
            AppendService(state, sb, service);

        sb.AppendLine();
    }

    /// <summary>
    /// The carried load is the sum over non-empty carriages. Problem, load and traffic messages each
    /// add a warning line only when set.
    /// </summary>
    private static void AppendTrain(GameState state, StringBuilder sb, CompanyTrain train)
    {
        // An unknown train type id yields null, so the header falls back to printing the raw id.
        var trainType = state.TrainTypes.GetValueOrDefault(train.TrainTypeId);
        var service = train.AssignedServiceId is Guid serviceId
            ? state.TrainServices.FirstOrDefault(service => service.Id == serviceId)
            : null;
        var loaded = train.LoadsByCarriageId.Values.Where(load => !load.IsEmpty).Sum(load => load.Quantity);
        sb.AppendLine($"  Train: {GetTrainName(train, trainType)} ({trainType?.Name ?? train.TrainTypeId})");
        sb.AppendLine($"    Status {train.Status}; run state {train.RunState}; service {service?.Name ?? "-"}");
        // The total capacity shown is passenger capacity plus cargo capacity.
        sb.AppendLine($"    Load {loaded}/{train.TotalPassengerCapacity + train.TotalCargoCapacity} (pax cap {train.TotalPassengerCapacity}, cargo cap {train.TotalCargoCapacity}); lifetime revenue {train.LifetimeRevenue:C0}, profit {train.LifetimeProfit:C0}");
        foreach (var warning in new[] { train.ProblemMessage, train.LastLoadWarning, train.TrafficMessage }
                     .Where(message => !string.IsNullOrWhiteSpace(message)))
            sb.AppendLine($"    Warning: {warning}");
    }

    /// <summary>
    /// The route and train are resolved by id and either may be missing. Without a route, only the
    /// name, flags, train and route lines are written.
    /// </summary>
    private static void AppendService(GameState state, StringBuilder sb, TrainService service)
    {
        var route = state.TrainRoutes.FirstOrDefault(route => route.Id == service.TrainRouteId);
        var train = state.CompanyTrains.FirstOrDefault(train => train.Id == service.CompanyTrainId);
        sb.AppendLine($"  Service: {service.Name}");
        sb.AppendLine($"    Enabled {service.IsEnabled}; running {service.IsRunning}; lifetime revenue {service.LifetimeRevenue:C0}");
        sb.AppendLine($"    Train: {(train is null ? "-" : GetTrainName(train, state.TrainTypes.GetValueOrDefault(train.TrainTypeId)))}");
        sb.AppendLine($"    Route: {route?.Name ?? "-"}");

        if (route is null)
            return;

        sb.AppendLine($"    Stops: {string.Join(" -> ", route.Stops.Select(stop => stop.Name))}");
        foreach (var leg in route.Legs)
        {
            // ElementAtOrDefault returns null for an index outside the stop list, so the raw index
            // is printed instead of throwing.
            var fromStop = route.Stops.ElementAtOrDefault(leg.FromStopIndex)?.Name ?? leg.FromStopIndex.ToString();
            var toStop = route.Stops.ElementAtOrDefault(leg.ToStopIndex)?.Name ?? leg.ToStopIndex.ToString();
            sb.AppendLine($"    Leg {leg.FromStopIndex}: {fromStop} -> {toStop}");

            // Orders are keyed by each leg's FromStopIndex and then by carriage id. A leg with no
            // entry prints "Orders: none".
            if (!service.OrdersByLegIndex.TryGetValue(leg.FromStopIndex, out var ordersByCarriage))
            {
                sb.AppendLine("      Orders: none");
                continue;
            }

            foreach (var orderPair in ordersByCarriage)
            {
                // If the train or carriage cannot be found, the carriage id is printed instead of
                // its kind and capacity. A load type is appended only when one is set.
                var carriage = train?.Carriages.FirstOrDefault(carriage => carriage.Id == orderPair.Key);
                var order = orderPair.Value;
                var carriageName = carriage is null ? orderPair.Key.ToString() : $"{carriage.Kind} cap {carriage.Capacity}";
                sb.AppendLine($"      {carriageName}: {order.Order}{(order.LoadType is null ? "" : " " + order.LoadType)}");
            }
        }
    }

    private static void AppendInvestments(GameState state, StringBuilder sb, Player player)
    {
        sb.AppendLine("--- Holdings ---");
        // Positions with zero units are dropped. The inner join also drops any position whose
        // company is not in state.Companies. The value column is units times the current unit
        // price, so 10 units at £5 shows £50.
        var holdings = state.EquityPositions
            .Where(position => position.OwnerId == player.Id && position.Units > 0)
            .Join(state.Companies, position => position.CompanyId, company => company.Id, (position, company) => new { Units = position.Units, Company = company })
            .OrderBy(item => item.Company.Name)
            .ToList();

        if (holdings.Count == 0)
        {
            sb.AppendLine("No share holdings.");
            return;
        }

        foreach (var item in holdings)
            sb.AppendLine($"{item.Company.Name}: {item.Units} units @ {item.Company.UnitPrice:C0} = {item.Units * item.Company.UnitPrice:C0}");
    }

    private static void AppendTrainMarket(GameState state, StringBuilder sb)
    {
        sb.AppendLine("--- Train Market ---");
        // This lists at most eight train types currently available for purchase, cheapest first.
        foreach (var trainType in state.TrainTypes.Values.Where(trainType => TrainCatalogue.IsAvailable(state, trainType)).OrderBy(trainType => trainType.PurchaseCost).Take(8))
        {
            sb.AppendLine($"{trainType.Name}: cost {trainType.PurchaseCost:C0}, stock {TrainCatalogue.GetRemainingQuantity(state, trainType)}, pax {trainType.PassengerCapacity}, cargo {trainType.CargoCapacity}, maint {trainType.MaintenancePerYear:C0}");
        }
    }

    private static void AppendContracts(GameState state, StringBuilder sb)
    {
        sb.AppendLine("--- Contracts ---");
        // This keeps contracts active in the current year, soonest expiry first, capped at eight.
        var activeContracts = state.PublicContracts
            .Where(contract => contract.IsActive(state.CurrentYear))
            .OrderBy(contract => contract.ExpiresYear)
            .Take(8)
            .ToList();
        if (activeContracts.Count == 0)
        {
            sb.AppendLine("No active public contracts.");
            return;
        }

        foreach (var contract in activeContracts)
        {
            var destination = state.World.Cities.FirstOrDefault(city => city.Id == contract.DestinationCityId);
            // Best progress is the highest value among all companies, or 0 when no company has
            // progress yet.
            var bestProgress = contract.ProgressByCompanyId.Values.DefaultIfEmpty(0).Max();
            sb.AppendLine($"{contract.Name}: {contract.Resource} to {destination?.Name ?? "?"}, best progress {bestProgress}/{contract.TargetQuantity}, by end {contract.ExpiresYear}, reward {contract.Reward.CompanyRevenue:C0}");
        }
    }

    /// <summary>
    /// The train's own name is used if it is non-blank, otherwise the type name, otherwise the raw
    /// type id.
    /// </summary>
    private static string GetTrainName(CompanyTrain train, TrainType trainType)
    {
        return string.IsNullOrWhiteSpace(train.Name) ? trainType?.Name ?? train.TrainTypeId : train.Name;
    }
}
