/*
 * Builds a ranked, read-only advice report for one player on one topic from the live GameState.
 * Build finds the player, sends the topic to one analyser (or to AnalyseOverview, which runs seven
 * of them and keeps each one's top item), and puts in a placeholder row if nothing comes back. It
 * then adds a title and a summary. Most analysers look only at companies whose PresidentId is the
 * player and pass their rows through Rank, which orders them by priority and then title and keeps
 * at most eight. Route ideas come from ScoreRoute, which uses HexDistance, NetworkLocations and
 * PairKey to weigh supply, demand, distance and rival traffic for every city pair.
 */
using ValteBex.Auctions;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Advisors;

/// <summary>
/// Holds no mutable state of its own, and its one field is a fixed resource list, so reports for
/// different players or topics do not affect each other through this class.
/// </summary>
public static class StrategicAdvisor
{
    /// <summary>
    /// Lists the six resources used for route flow and city scoring. Order matters: ScoreRoute
    /// keeps the first resource that reaches the best flow, so on a tie Passengers beats Goods,
    /// Goods beats Coal, and so on down the list.
    /// </summary>
    private static readonly ResourceType[] RevenueResources =
    [
        ResourceType.Passengers,
        ResourceType.Goods,
        ResourceType.Coal,
        ResourceType.Oil,
        ResourceType.Steel,
        ResourceType.Products
    ];

    /// <summary>
    /// The entry point. It needs a non-null state and a playerId present in state.Players. The
    /// topic picks one analyser, and the result is never returned with zero recommendations.
    /// </summary>
    public static AdvisorReport Build(GameState state, Guid playerId, AdvisorTopic topic)
    {
        // A null state fails here with ArgumentNullException, before any analyser touches it.
        ArgumentNullException.ThrowIfNull(state);
        // Unknown player ids throw rather than returning an empty report.
        var player = state.Players.FirstOrDefault(candidate => candidate.Id == playerId) ??
                     throw new InvalidOperationException("The advisor could not find this player.");

        // Any topic value not named in this switch goes to AnalyseOverview. Each analyser returns
        // its own new list, so the replacement below does not disturb any shared list.
        var recommendations = topic switch
        {
            AdvisorTopic.ScenarioObjectives => AnalyseScenarioObjective(state, player),
            AdvisorTopic.CompanyFinance => AnalyseCompanyFinance(state, player),
            AdvisorTopic.NewRoutes => AnalyseRoutes(state, player),
            AdvisorTopic.ServiceOptimisation => AnalyseServices(state, player),
            AdvisorTopic.Contracts => AnalyseContracts(state, player),
            AdvisorTopic.Auctions => AnalyseAuctions(state, player),
            AdvisorTopic.ShareOpportunities => AnalyseShares(state, player),
            _ => AnalyseOverview(state, player)
        };

        // Guarantees the report is never empty so the caller always has at least one row to show.
        if (recommendations.Count == 0)
        {
            // The fallback row uses Opportunity priority and puts the current year in its detail
            // line, so the caller can tell when the check was made.
            recommendations =
            [
                new AdvisorRecommendation(
                    AdvisorPriority.Opportunity,
                    "No urgent change",
                    "Your current position has no obvious tactical fault in this area. Recheck after the next year end or major network change.",
                    $"Reviewed in {state.CurrentYear}.")
            ];
        }

        // GetTitle and ScopeText switch on the same topics as above. A new topic needs a case in
        // all three switches, or it silently gets the overview title and scope text.
        return new AdvisorReport(GetTitle(topic), BuildSummary(state, player, topic), recommendations);
    }

    /// <summary>
    /// Runs every area's analyser eagerly, even though it keeps only one row from each. Every
    /// analyser returns either at most one row or a list already sorted by Rank, so group[0] is
    /// that area's strongest finding.
    /// </summary>
    private static List<AdvisorRecommendation> AnalyseOverview(GameState state, Player player)
    {
        // The order of this array breaks ties. OrderBy is a stable sort, so areas whose top rows
        // share a priority keep this sequence, with the scenario objective ahead of finance and
        // shares last.
        var groups = new[]
        {
            AnalyseScenarioObjective(state, player),
            AnalyseCompanyFinance(state, player),
            AnalyseServices(state, player),
            AnalyseRoutes(state, player),
            AnalyseContracts(state, player),
            AnalyseAuctions(state, player),
            AnalyseShares(state, player)
        };

        // Takes only the top item of each area, so at most 7 candidates; the final cut keeps 6,
        // dropping the lowest-priority area.
        return groups
            .Where(group => group.Count > 0)
            .Select(group => group[0])
            .OrderBy(recommendation => recommendation.Priority)
            .Take(6)
            .ToList();
    }

    /// <summary>
    /// With no presided company, it returns one founding suggestion. Otherwise it checks each
    /// managed company for losses, inactivity, low treasury, threats to control and room for a
    /// buyback, and then ranks all the rows together.
    /// </summary>
    private static List<AdvisorRecommendation> AnalyseCompanyFinance(
        GameState state,
        Player player)
    {
        // The query is turned into a list once, so the count check and the loop below do not each
        // run it again.
        var companies = ManagedCompanies(state, player).ToList();
        if (companies.Count == 0)
        {
            // A headquarters city must be unused by every existing company; ties on score go to
            // the lower charter fee.
            var founding = state.World.Cities
                .Where(city => state.Companies.All(company =>
                    company.HeadquartersCityId != city.Id))
                .OrderByDescending(CityCommercialScore)
                .ThenBy(city => city.CharterFee)
                .FirstOrDefault();
            // The founding row is High priority whether or not a headquarters city was found. Its
            // detail line reports the player's personal cash, because no company treasury exists
            // yet.
            return
            [
                new AdvisorRecommendation(
                    AdvisorPriority.High,
                    "You need an operating company",
                    founding is null
                        ? "Found a company when a viable headquarters becomes available."
                        : $"Consider founding at {founding.Name}. It combines useful traffic with a {founding.CharterFee:C0} charter fee.",
                    $"{player.Cash:C0} player cash available.")
            ];
        }

        var recommendations = new List<AdvisorRecommendation>();
        foreach (var company in companies)
        {
            // A service counts as active only if it is enabled or running. A company whose trains
            // are all unassigned or on stopped services therefore counts as inactive here.
            var activeServices = state.TrainServices.Count(service =>
                service.CompanyId == company.Id && (service.IsEnabled || service.IsRunning));
            // Clamped at 0 so an over-issued company reports no room rather than a negative count.
            var authorisationRoom = Math.Max(0, company.AuthorisedUnits - company.IssuedUnits);
            // The public pool size comes from GameState. The control check and the buyback check
            // below both need a positive value, so a company with no public shares gets neither
            // row.
            var publicShares = state.GetPublicMarketUnits(company);
            var ownShares = state.GetPlayerHeldUnits(player.Id, company.Id);
            // Sums each other owner's positions, treating negative units as zero; DefaultIfEmpty
            // makes Max return 0 when nobody else holds shares.
            var largestRivalShares = state.EquityPositions
                .Where(position => position.CompanyId == company.Id && position.OwnerId != player.Id)
                .GroupBy(position => position.OwnerId)
                .Select(group => group.Sum(position => Math.Max(0, position.Units)))
                .DefaultIfEmpty(0)
                .Max();

            // Losses take precedence. Because of the else-if, a loss-making company never also
            // gets the "put to work" row, even with zero active services.
            if (company.OperatingRevenue < 0m)
            {
                recommendations.Add(new AdvisorRecommendation(
                    AdvisorPriority.Urgent,
                    $"{company.Name} is losing money",
                    "Reduce idle capacity or repair the weakest service before expanding. A negative year also puts pressure on the share price.",
                    $"Net revenue {company.OperatingRevenue:C0}; treasury {company.Treasury:C0}."));
            }
            else if (activeServices == 0)
            {
                recommendations.Add(new AdvisorRecommendation(
                    AdvisorPriority.High,
                    $"Put {company.Name} to work",
                    "Complete one affordable route and reserve enough treasury for a train. An inactive company cannot cover expansion through operations.",
                    $"Treasury {company.Treasury:C0}; {company.Operations} operation slot{Plural(company.Operations)}."));
            }

            // Working reserve grows with operation slots: 3 slots gives 500 + 3*150 = 950; a
            // buyback is suggested only above twice this.
            var reserve = 500m + company.Operations * 150m;
            // The capital warning needs both a treasury under the reserve and unissued
            // authorisation. Example: 2 slots give a reserve of 800; with a treasury of 600 and 20
            // authorised against 18 issued, room is 2, so the advice is to issue 2 shares.
            if (company.Treasury < reserve && authorisationRoom > 0)
            {
                // Suggests at most 5 new shares, fewer when the unissued authorisation is smaller.
                var shares = Math.Min(5, authorisationRoom);
                recommendations.Add(new AdvisorRecommendation(
                    AdvisorPriority.High,
                    $"Raise working capital for {company.Name}",
                    $"Consider issuing at least {shares} new share{Plural(shares)} before committing to track or rolling stock. New issues fund the company directly.",
                    $"Treasury {company.Treasury:C0}; {authorisationRoom} authorised share{Plural(authorisationRoom)} remain unissued."));
            }

            // Fires when the largest rival is within two shares of the player, floored at 1.
            // Example: holding 10 triggers at a rival 8; holding 2 triggers at any rival holding 1
            // or more.
            if (publicShares > 0 && largestRivalShares >= Math.Max(1, ownShares - 2))
            {
                recommendations.Add(new AdvisorRecommendation(
                    AdvisorPriority.High,
                    $"Defend control of {company.Name}",
                    "A rival holding is close to yours. Buy shares personally, or use a well-funded company buyback to reduce the public pool.",
                    $"You hold {ownShares}; largest rival holds {largestRivalShares}; public market has {publicShares}."));
            }
            else if (publicShares > 0 && company.Treasury > reserve * 2m)
            {
                // This branch is reached only when the control check above did not fire, so a
                // threatened company is never told to buy back. With 3 operation slots the
                // treasury must exceed 1,900.
                recommendations.Add(new AdvisorRecommendation(
                    AdvisorPriority.Opportunity,
                    $"{company.Name} can consider a buyback",
                    "The treasury has room to retire public shares, but preserve enough cash for the next train and planned construction.",
                    $"Treasury {company.Treasury:C0}; public market {publicShares} share{Plural(publicShares)}."));
            }
        }

        // Rank runs on every company's rows together, so a player with several companies sees at
        // most eight rows in total, picked by priority and then by title.
        return Rank(recommendations);
    }

    /// <summary>
    /// Chooses a helper by victory type, and each helper returns exactly one row. A missing
    /// TargetAmount becomes 0, which gives a shortfall of 0, so those targets read as already
    /// reached.
    /// </summary>
    private static List<AdvisorRecommendation> AnalyseScenarioObjective(
        GameState state,
        Player player)
    {
        var condition = state.VictoryCondition;
        var deadline = condition.TargetYear ?? state.EndYear;
        // Clamped at 0 so an overdue deadline reads as the final year; TargetYear, when set,
        // overrides the game end year.
        var yearsRemaining = Math.Max(0, deadline - state.CurrentYear);
        // Example: a deadline of 1900 in current year 1897 gives "3 years remain, through the end
        // of 1900". In 1900 or later, the text reads "Deadline: end of 1900."
        var timeText = yearsRemaining == 0
            ? $"Deadline: end of {deadline}."
            : $"{yearsRemaining} year{Plural(yearsRemaining)} remain, through the end of {deadline}.";
        var companies = ManagedCompanies(state, player).ToList();

        // A cargo objective with no Resource set gets the same advice as the default case: the
        // highest-net-worth comparison.
        return condition.Type switch
        {
            ScenarioVictoryConditionType.ReachPlayerNetWorth =>
                NetWorthTargetAdvice(state, player, condition.TargetAmount.GetValueOrDefault(), timeText, yearsRemaining),
            ScenarioVictoryConditionType.ReachCompanySharePrice =>
                SharePriceTargetAdvice(state, player, companies, condition.TargetAmount.GetValueOrDefault(), timeText, yearsRemaining),
            ScenarioVictoryConditionType.DeliverCargoByYear => condition.Resource is { } resource
                ? CargoTargetAdvice(state, player, companies, resource, condition.TargetAmount.GetValueOrDefault(), timeText, yearsRemaining)
                : HighestNetWorthAdvice(state, player, timeText, yearsRemaining),
            ScenarioVictoryConditionType.ReachCompanyRevenue =>
                RevenueTargetAdvice(state, player, companies, condition.TargetAmount.GetValueOrDefault(), timeText, yearsRemaining),
            ScenarioVictoryConditionType.ServiceCities =>
                ServiceCityTargetAdvice(state, player, condition.TargetAmount.GetValueOrDefault(), timeText, yearsRemaining),
            ScenarioVictoryConditionType.CompleteContracts =>
                ContractTargetAdvice(state, player, condition.TargetAmount.GetValueOrDefault(), timeText, yearsRemaining),
            ScenarioVictoryConditionType.OwnCompanies =>
                CompanyOwnershipTargetAdvice(
                    state,
                    player,
                    companies,
                    condition.TargetAmount.GetValueOrDefault(),
                    condition.MinimumCompanyTreasury.GetValueOrDefault(),
                    timeText,
                    yearsRemaining),
            _ => HighestNetWorthAdvice(state, player, timeText, yearsRemaining)
        };
    }

    /// <summary>
    /// Compares the player's net worth with the richest other player, bankrupt players included,
    /// and returns one row whose priority rises only when the player is behind.
    /// </summary>
    private static List<AdvisorRecommendation> HighestNetWorthAdvice(
        GameState state,
        Player player,
        string timeText,
        int yearsRemaining)
    {
        var value = state.CalculatePlayerNetWorth(player);
        var best = state.Players
            .Where(candidate => candidate.Id != player.Id)
            .Select(candidate => new { Player = candidate, NetWorth = state.CalculatePlayerNetWorth(candidate) })
            .OrderByDescending(candidate => candidate.NetWorth)
            .FirstOrDefault();
        // Positive gap means a lead; with no rivals the player is treated as leading.
        var gap = best is null ? 0m : value - best.NetWorth;
        // A tie, with gap 0, counts as leading. Example: 12,000 against a rival's 15,000 gives a
        // gap of -3,000, so the title is "Close the net-worth gap" and the detail shows a gap of
        // 3,000.
        var leading = best is null || gap >= 0m;

        return
        [
            new AdvisorRecommendation(
                ObjectivePriority(yearsRemaining, !leading),
                leading ? "Protect your net-worth lead" : "Close the net-worth gap",
                leading
                    ? "You are currently ahead. Prefer profitable, defensible growth over speculative expansion, because cash, shares, and outstanding debt all count at the deadline."
                    : "Concentrate capital in profitable companies and avoid idle assets. Personal cash and market value count, while outstanding loan balances reduce your result.",
                best is null
                    ? $"Your net worth is {value:C0}. {timeText}"
                    : $"You: {value:C0}; {best.Player.Name}: {best.NetWorth:C0}; {(leading ? "lead" : "gap")} {Math.Abs(gap):C0}. {timeText}")
        ];
    }

    /// <summary>
    /// Reports how far the player's net worth is from a fixed target. Example: a target of 50,000
    /// against 42,000 gives a shortfall of 8,000. Any value at or above the target reads as
    /// reached.
    /// </summary>
    private static List<AdvisorRecommendation> NetWorthTargetAdvice(
        GameState state,
        Player player,
        decimal target,
        string timeText,
        int yearsRemaining)
    {
        var value = state.CalculatePlayerNetWorth(player);
        var shortfall = Math.Max(0m, target - value);
        // The leading rival is ranked by net worth. Net worth is worked out again for that rival
        // when the detail text is built, rather than kept from the sort.
        var best = state.Players.Where(candidate => candidate.Id != player.Id)
            .OrderByDescending(state.CalculatePlayerNetWorth)
            .FirstOrDefault();
        return
        [
            new AdvisorRecommendation(
                ObjectivePriority(yearsRemaining, shortfall > 0m),
                shortfall <= 0m ? "Net-worth target reached" : $"Build another {shortfall:C0} of net worth",
                "This is a first-to-target race. Grow profitable shareholdings and personal cash, and remember that outstanding loan balances are deducted.",
                $"You: {value:C0}/{target:C0}" +
                (best is null ? "" : $"; leading rival {best.Name}: {state.CalculatePlayerNetWorth(best):C0}") +
                ". " + timeText)
        ];
    }

    /// <summary>
    /// Measures the player's highest-priced presided company against the target. The rival is the
    /// highest-priced company the player does not preside over, which includes companies with no
    /// president.
    /// </summary>
    private static List<AdvisorRecommendation> SharePriceTargetAdvice(
        GameState state,
        Player player,
        IReadOnlyCollection<Company> companies,
        decimal target,
        string timeText,
        int yearsRemaining)
    {
        var best = companies.OrderByDescending(company => company.UnitPrice).FirstOrDefault();
        var rival = state.Companies
            .Where(company => company.PresidentId != player.Id)
            .OrderByDescending(company => company.UnitPrice)
            .FirstOrDefault();
        // Without a presided company, the row is Urgent however much time remains, unlike every
        // other row here, which takes its priority from ObjectivePriority.
        if (best is null)
        {
            return
            [
                new AdvisorRecommendation(
                    AdvisorPriority.Urgent,
                    "Found a company to contest the share-price race",
                    "Only a company you preside over can win this objective for you. Found one, establish revenue, and protect its presidency.",
                    $"Target share price {target:C0}. {timeText}")
            ];
        }

        // Example: a target of 120 against a best unit price of 95 gives a shortfall of 25, so the
        // title reads "Raise <company> by 25".
        var shortfall = Math.Max(0m, target - best.UnitPrice);
        return
        [
            new AdvisorRecommendation(
                ObjectivePriority(yearsRemaining, shortfall > 0m),
                shortfall <= 0m
                    ? $"{best.Name} has reached the target"
                    : $"Raise {best.Name} by {shortfall:C0}",
                "Sustainable profits and net assets support share-price growth. Retain cash for worthwhile investment; dividends provide personal income without a share-price premium. Preserve control while improving the company.",
                $"{best.Name}: {best.UnitPrice:C0}/{target:C0}" +
                (rival is null ? "" : $"; rival best {rival.Name}: {rival.UnitPrice:C0}") + ". " + timeText)
        ];
    }

    /// <summary>
    /// Progress comes from GetScenarioDelivery per company, so the single best managed company is
    /// compared with the target. Deliveries from several of the player's companies are never added
    /// together.
    /// </summary>
    private static List<AdvisorRecommendation> CargoTargetAdvice(
        GameState state,
        Player player,
        IReadOnlyCollection<Company> companies,
        ResourceType resource,
        decimal target,
        string timeText,
        int yearsRemaining)
    {
        var best = companies
            .Select(company => new
            {
                Company = company,
                Delivered = state.GetScenarioDelivery(company.Id, resource)
            })
            .OrderByDescending(candidate => candidate.Delivered)
            .FirstOrDefault();
        var rival = state.Companies
            .Where(company => company.PresidentId != player.Id)
            .Select(company => new
            {
                Company = company,
                Delivered = state.GetScenarioDelivery(company.Id, resource)
            })
            .OrderByDescending(candidate => candidate.Delivered)
            .FirstOrDefault();
        // With no managed company, progress counts as 0 and the whole target is the shortfall.
        var delivered = best?.Delivered ?? 0;
        // Example: a target of 500 with 320 delivered by the best company gives a shortfall of
        // 180, shown as "Deliver 180 more Coal with one company".
        var shortfall = Math.Max(0m, target - delivered);
        return
        [
            new AdvisorRecommendation(
                ObjectivePriority(yearsRemaining, shortfall > 0m),
                shortfall <= 0m
                    ? $"{resource} target reached"
                    : $"Deliver {shortfall:0} more {resource} with one company",
                "Progress is tracked per company, not across your whole group. Dedicate a freight service to a reliable source and accepting destination, with explicit unload-and-load orders.",
                $"{best?.Company.Name ?? "No player company"}: {delivered}/{target:0}" +
                (rival is null ? "" : $"; rival best {rival.Company.Name}: {rival.Delivered}") + ". " + timeText)
        ];
    }


    /// <summary>
    /// Uses the OperatingRevenue of the player's single best company. A negative figure widens the
    /// shortfall: a target of 20,000 against -1,000 gives 21,000 still to find.
    /// </summary>
    private static List<AdvisorRecommendation> RevenueTargetAdvice(
        GameState state,
        Player player,
        IReadOnlyCollection<Company> companies,
        decimal target,
        string timeText,
        int yearsRemaining)
    {
        var best = companies.OrderByDescending(company => company.OperatingRevenue).FirstOrDefault();
        var rival = state.Companies
            .Where(company => company.PresidentId != player.Id)
            .OrderByDescending(company => company.OperatingRevenue)
            .FirstOrDefault();
        var revenue = best?.OperatingRevenue ?? 0m;
        var shortfall = Math.Max(0m, target - revenue);
        return
        [
            new AdvisorRecommendation(
                ObjectivePriority(yearsRemaining, shortfall > 0m),
                shortfall <= 0m ? "Revenue target reached" : $"Find {shortfall:C0} more net operating revenue",
                "The objective uses one company's current gross operating revenue minus operating costs. Improve load factors before adding administration or parked-train costs.",
                $"{best?.Name ?? "No player company"}: {revenue:C0}/{target:C0}" +
                (rival is null ? "" : $"; rival best {rival.Name}: {rival.OperatingRevenue:C0}") + ". " + timeText)
        ];
    }

    /// <summary>
    /// City counts come from CountPlayerServicedCities for the player and for every other player,
    /// bankrupt players included, and the top count is named as the rival.
    /// </summary>
    private static List<AdvisorRecommendation> ServiceCityTargetAdvice(
        GameState state,
        Player player,
        decimal target,
        string timeText,
        int yearsRemaining)
    {
        var current = state.CountPlayerServicedCities(player.Id);
        var shortfall = Math.Max(0m, target - current);
        var rival = state.Players
            .Where(candidate => candidate.Id != player.Id)
            .OrderByDescending(candidate => state.CountPlayerServicedCities(candidate.Id))
            .FirstOrDefault();
        return
        [
            new AdvisorRecommendation(
                ObjectivePriority(yearsRemaining, shortfall > 0m),
                shortfall <= 0m ? "City-service target reached" : $"Bring {shortfall:0} more cities into active service",
                "Only cities on enabled or running services count. Extending track alone is insufficient, so budget for trains and operation slots as well as construction.",
                $"You serve {current}/{target:0} cities" +
                (rival is null ? "" : $"; {rival.Name} serves {state.CountPlayerServicedCities(rival.Id)}") + ". " + timeText)
        ];
    }

    /// <summary>
    /// Counts the player's companies that qualify at the minimum treasury and points at the nearest
    /// unqualified managed company. The same threshold is used to rank rival players.
    /// </summary>
    private static List<AdvisorRecommendation> CompanyOwnershipTargetAdvice(
        GameState state,
        Player player,
        IReadOnlyCollection<Company> companies,
        decimal target,
        decimal minimumTreasury,
        string timeText,
        int yearsRemaining)
    {
        var current = state.CountQualifiedPlayerCompanies(player.Id, minimumTreasury);
        var shortfall = Math.Max(0m, target - current);
        // Picks the richest managed company still below the threshold, i.e. the one needing the
        // least further funding.
        var closest = companies.Where(company => company.Treasury < minimumTreasury)
            .OrderByDescending(company => company.Treasury)
            .FirstOrDefault();
        var rival = state.Players.Where(candidate => candidate.Id != player.Id)
            .OrderByDescending(candidate => state.CountQualifiedPlayerCompanies(candidate.Id, minimumTreasury))
            .FirstOrDefault();
        // If no managed company sits below the threshold, either because there are none or because
        // all of them already qualify, closest is null. The advice then turns to gaining another
        // company.
        var detail = closest is null
            ? "Found or take control of another company, then fund it to the treasury threshold."
            : $"{closest.Name} is closest: it needs another {Math.Max(0m, minimumTreasury - closest.Treasury):C0} treasury.";
        // The title wording is chosen from the decimal shortfall itself: exactly 1 gives
        // "company", and anything else gives "companies".
        return
        [
            new AdvisorRecommendation(
                ObjectivePriority(yearsRemaining, shortfall > 0m),
                shortfall <= 0m ? "Company-group target reached" : $"Qualify {shortfall:0} more compan{(shortfall == 1 ? "y" : "ies")}",
                detail + " Presidency and treasury must both qualify at the same time.",
                $"You qualify {current}/{target:0} companies at {minimumTreasury:C0} treasury" +
                (rival is null ? "" : $"; {rival.Name} qualifies {state.CountQualifiedPlayerCompanies(rival.Id, minimumTreasury)}") + ". " + timeText)
        ];
    }

    /// <summary>
    /// Unlike the other objective helpers, this one leaves bankrupt players out of the rival
    /// choice, so a bankrupt leader in completed contracts is not shown.
    /// </summary>
    private static List<AdvisorRecommendation> ContractTargetAdvice(
        GameState state,
        Player player,
        decimal target,
        string timeText,
        int yearsRemaining)
    {
        var current = state.CountPlayerCompletedContracts(player.Id);
        var shortfall = Math.Max(0m, target - current);
        var rival = state.Players
            .Where(candidate => candidate.Id != player.Id && !candidate.IsBankrupt)
            .OrderByDescending(candidate => state.CountPlayerCompletedContracts(candidate.Id))
            .FirstOrDefault();
        // Public offers are active non-private contracts; private offers are counted by
        // availability for securing.
        var public_ = state.PublicContracts.Count(contract => !contract.IsPrivate && contract.IsActive(state.CurrentYear));
        var private_ = state.PublicContracts.Count(contract => contract.IsAvailablePrivate(state.CurrentYear));
        return
        [
            new AdvisorRecommendation(
                ObjectivePriority(yearsRemaining, shortfall > 0m),
                shortfall <= 0m ? "Contract target reached" : $"Complete {shortfall:0} more contract{Plural((int)shortfall)}",
                "Public and private contracts both count. Watch public tenders that fit existing services, and secure private work only when one of your companies has the operations capacity and a credible route.",
                $"You: {current}/{target:0}; {public_} public and {private_} private offers available" +
                (rival is null ? "" : $"; {rival.Name}: {state.CountPlayerCompletedContracts(rival.Id)}") + ". " + timeText)
        ];
    }

    /// <summary>
    /// Met goals rank Low; unmet ones escalate to Urgent with at most 1 year left, High with 2 to
    /// 3, else Medium.
    /// </summary>
    private static AdvisorPriority ObjectivePriority(int yearsRemaining, bool incomplete) =>
        !incomplete ? AdvisorPriority.Low : yearsRemaining <= 1 ? AdvisorPriority.Urgent : yearsRemaining <= 3 ? AdvisorPriority.High : AdvisorPriority.Medium;
    /// <summary>
    /// Suggests at most one new city pair per managed company: the highest-scoring pair with a
    /// positive score that none of that company's routes already links as consecutive stops.
    /// </summary>
    private static List<AdvisorRecommendation> AnalyseRoutes(GameState state, Player player)
    {
        var recommendations = new List<AdvisorRecommendation>();
        foreach (var company in ManagedCompanies(state, player))
        {
            // Distinct drops repeats because each owned edge yields both end hexes and adjacent
            // edges share them.
            var anchors = NetworkLocations(state, company).Distinct().ToList();
            // A company with neither a resolvable headquarters city nor any owned or building
            // track gets no route idea. This skip also keeps ScoreRoute's Min from seeing an empty
            // list.
            if (anchors.Count == 0) continue;

            // Only consecutive stops form pairs, so a route A-B-C marks A-B and B-C but not A-C as
            // already served.
            var existingPairs = state.TrainRoutes
                .Where(route => route.CompanyId == company.Id)
                .SelectMany(route => route.Stops.Zip(route.Stops.Skip(1)))
                .Select(pair => PairKey(pair.First.CityId, pair.Second.CityId))
                .ToHashSet();

            // Scores every ordered city pair, so work grows with the square of the city count, per
            // managed company.
            var route = state.World.Cities
                .SelectMany(origin => state.World.Cities
                    .Where(destination => destination.Id != origin.Id)
                    .Select(destination => ScoreRoute(state, company, anchors, origin, destination)))
                .Where(route => route.Score > 0m)
                .Where(route => !existingPairs.Contains(PairKey(route.Origin.Id, route.Destination.Id)))
                .OrderByDescending(route => route.Score)
                .FirstOrDefault();

            // The result is null when every pair scores zero or less or is already linked. Both
            // directions of a pair are scored separately, since the connection penalty is measured
            // from the origin only.
            if (route is null) continue;

            // The detail line shows the origin's supply rate and the destination's demand rate
            // separately. The score itself used the smaller of the two.
            recommendations.Add(new AdvisorRecommendation(
                AdvisorPriority.Opportunity,
                $"Investigate {route.Origin.Name} to {route.Destination.Name}",
                $"The strongest visible flow is {route.Resource}. Check terrain and construction cost before committing, and retain cash for the train.",
                $"{route.Origin.GetSupplyRate(route.Resource)} supply into {route.Destination.GetDemandRate(route.Resource)} demand; {route.Distance} hexes; competition score {route.Competition}."));
        }

        return Rank(recommendations);
    }

    /// <summary>
    /// For each managed company, it first flags a full set of operation slots alongside idle
    /// trains, then checks each train for reported problems, missing assignments, stopped services
    /// and running services that carry nothing.
    /// </summary>
    private static List<AdvisorRecommendation> AnalyseServices(GameState state, Player player)
    {
        var recommendations = new List<AdvisorRecommendation>();
        foreach (var company in ManagedCompanies(state, player))
        {
            var trains = state.CompanyTrains.Where(train => train.CompanyId == company.Id).ToList();
            var services = state.TrainServices.Where(service => service.CompanyId == company.Id).ToList();
            var activeServices = services.Count(service => service.IsEnabled || service.IsRunning);
            // Only trains with no AssignedServiceId count as idle. A train assigned to a stopped
            // service is counted as busy here and is reported separately in the loop below.
            var idleTrains = trains.Count(train => train.AssignedServiceId is null);

            // Slots count enabled or running services; idle trains then have no slot to join.
            if (activeServices >= company.Operations && idleTrains > 0)
            {
                recommendations.Add(new AdvisorRecommendation(
                    AdvisorPriority.High,
                    $"{company.Name} has no free operation slot",
                    "Owned rolling stock is idle while every operation slot is occupied. Improve operations only if the extra annual administration can be covered.",
                    $"{activeServices}/{company.Operations} active services; {idleTrains} unassigned train{Plural(idleTrains)}."));
            }

            foreach (var train in trains)
            {
                // The lookup searches only this company's services. An AssignedServiceId that
                // matches none of them leaves service null, and the train is then treated as
                // unassigned.
                var service = services.FirstOrDefault(candidate => candidate.Id == train.AssignedServiceId);
                // A reported problem takes over the train's entry; continue skips the assignment
                // and load checks for it.
                if (!string.IsNullOrWhiteSpace(train.ProblemMessage) || !string.IsNullOrWhiteSpace(train.LastLoadWarning))
                {
                    recommendations.Add(new AdvisorRecommendation(
                        AdvisorPriority.Urgent,
                        $"Check {TrainName(state, train)}",
                        train.ProblemMessage ?? train.LastLoadWarning ?? "The train reported an operating problem.",
                        service is null ? "The train is not assigned to a service." : $"Service: {service.Name}."));
                    continue;
                }

                if (service is null)
                {
                    recommendations.Add(new AdvisorRecommendation(
                        AdvisorPriority.Medium,
                        $"Assign {TrainName(state, train)}",
                        "Idle rolling stock ties up capital. Assign it to a viable route or sell it if there is no operation slot.",
                        $"Lifetime revenue {train.LifetimeRevenue:C0}."));
                    continue;
                }

                // A stopped service gets this row and the loop goes on, but the empty-load check
                // below requires IsRunning, so the same service is not flagged twice.
                if (!service.IsEnabled && !service.IsRunning)
                {
                    recommendations.Add(new AdvisorRecommendation(
                        AdvisorPriority.High,
                        $"Start or repair {service.Name}",
                        "This assigned service is stopped. Verify that every leg is connected and its load orders match supply and demand.",
                        $"Train {TrainName(state, train)}; lifetime revenue {service.LifetimeRevenue:C0}."));
                }

                // Negative quantities and capacities are treated as zero so bad data cannot offset
                // real load.
                var cargo = train.LoadsByCarriageId.Values.Sum(load => Math.Max(0, load.Quantity));
                // Capacity is the sum of carriage capacities and cargo is the sum of loaded
                // quantities. Example: carriages of 20 and 30 with nothing loaded give "Current
                // load 0/50".
                var capacity = train.Carriages.Sum(carriage => Math.Max(0, carriage.Capacity));
                // Only running services with capacity, nothing aboard and no revenue ever are
                // flagged as lacking traffic.
                if (service.IsRunning && capacity > 0 && cargo == 0 && service.LifetimeRevenue == 0m)
                {
                    recommendations.Add(new AdvisorRecommendation(
                        AdvisorPriority.Medium,
                        $"{service.Name} has yet to find traffic",
                        "Review each stop's live supply and demand and its carriage orders. Waiting briefly at the producing end may improve utilisation.",
                        $"Current load 0/{capacity}; lifetime revenue {service.LifetimeRevenue:C0}."));
                }
            }
        }

        return Rank(recommendations);
    }

    /// <summary>
    /// Walks every active contract and gives each one at most one outcome: finish one the player
    /// has secured, consider securing an affordable private one, or chase a reachable public one.
    /// </summary>
    private static List<AdvisorRecommendation> AnalyseContracts(GameState state, Player player)
    {
        var ownedIds = ManagedCompanies(state, player).Select(company => company.Id).ToHashSet();
        // With no presided company, the topic returns nothing, and Build then adds its "No urgent
        // change" row.
        if (ownedIds.Count == 0) return [];

        var recommendations = new List<AdvisorRecommendation>();
        foreach (var contract in state.PublicContracts.Where(contract =>
                     contract.IsActive(state.CurrentYear)))
        {
            // The destination lookup may find no city. It is used only for display, where it
            // becomes "unknown".
            var destination = state.World.Cities.FirstOrDefault(city => city.Id == contract.DestinationCityId);
            // First is safe because ownedIds is known to be non-empty here; progress is taken from
            // the securing company of a private contract, else whichever managed company is furthest along.
            var best = ownedIds.Select(companyId => new { companyId, progress = contract.GetProgress(companyId) })
                .OrderByDescending(candidate => contract.IsPrivate && candidate.companyId == contract.SecuredCompanyId)
                .ThenByDescending(candidate => candidate.progress)
                .First();
            // Example: a target of 200 with the best progress at 150 leaves 50. Progress beyond
            // the target is clamped to 0 remaining.
            var remaining = Math.Max(0, contract.TargetQuantity - best.progress);
            // int.MaxValue marks a contract with no expiry and is passed through unchanged so the
            // +1 cannot overflow. Otherwise the current year counts: expiring this year gives 1.
            var yearsRemaining = contract.ExpiresYear == int.MaxValue
                ? int.MaxValue
                : Math.Max(0, contract.ExpiresYear - state.CurrentYear + 1);
            // The route test only asks whether some route of the chosen company stops at the
            // destination city. It does not check that any route reaches a source of the resource.
            var hasRoute = state.TrainRoutes.Any(route => route.CompanyId == best.companyId &&
                                                          route.Stops.Any(stop => stop.CityId == contract.DestinationCityId));

            // A secured private contract held by one of this player's companies is reported alone;
            // continue skips the securing and public checks for it.
            if (contract.IsPrivate && contract.SecuredCompanyId is { } securingCompanyId && ownedIds.Contains(securingCompanyId))
            {
                recommendations.Add(new AdvisorRecommendation(
                    AdvisorPriority.High,
                    $"Finish {contract.Name}",
                    hasRoute
                        ? "The destination is on your network. Give the relevant freight carriage an unload order there."
                        : "You own this contract but do not yet serve its destination. Make the connection a funding priority.",
                    $"{best.progress}/{contract.TargetQuantity} {contract.Resource}; destination {destination?.Name ?? "unknown"}."));
                continue;
            }

            // First assumes best.companyId is still present in state.Companies; it came from
            // ManagedCompanies, which reads the same list.
            if (contract.IsAvailablePrivate(state.CurrentYear) && hasRoute &&
                state.Companies.First(company => company.Id == best.companyId).Treasury >= contract.SecuringCost)
            {
                // A private offer is only suggested when the chosen company already reaches the
                // destination and its treasury covers SecuringCost, and it is kept at Low
                // priority.
                recommendations.Add(new AdvisorRecommendation(
                    AdvisorPriority.Low,
                    $"Consider securing {contract.Name}",
                    "The destination is already on your network and the securing fee is affordable. Confirm a matching source before committing a contract slot.",
                    $"Securing cost {contract.SecuringCost:C0}; target {contract.TargetQuantity} {contract.Resource}."));
            }
            else if (!contract.IsPrivate && hasRoute && remaining > 0)
            {
                // Example: expiring in 1905 with current year 1904 gives 2 years left, so the row
                // is High. Contracts with no expiry carry int.MaxValue and always stay Low.
                recommendations.Add(new AdvisorRecommendation(
                    yearsRemaining <= 2 ? AdvisorPriority.High : AdvisorPriority.Low,
                    $"Public contract within reach: {contract.Name}",
                    "Your existing route reaches the destination. Confirm a train can source and unload the cargo before rivals finish it.",
                    $"{remaining} {contract.Resource} remain; by the end of {contract.ExpiresYear}."));
            }
        }

        return Rank(recommendations);
    }

    /// <summary>
    /// Gives auction advice through managed companies only. Personal cash plays no part, because
    /// the suggested buyer is always one of the player's companies.
    /// </summary>
    private static List<AdvisorRecommendation> AnalyseAuctions(GameState state, Player player)
    {
        var companies = ManagedCompanies(state, player).ToList();
        // Without a managed company there is no possible buyer, so even a live session gives
        // nothing here.
        if (companies.Count == 0) return [];

        var session = state.AuctionHouse.CurrentSession;
        // Reaching this branch means the player manages at least one company, so the Max over
        // treasuries always has a value to report.
        if (session is null || session.Status == AuctionSessionStatus.Completed)
        {
            return
            [
                new AdvisorRecommendation(
                    AdvisorPriority.Low,
                    "Prepare for the next sale",
                    "Keep a cash reserve only if a prototype, blueprint, or freight lot would solve a real network need. Do not let auction cash delay a core route.",
                    $"Best company treasury {companies.Max(company => company.Treasury):C0}.")
            ];
        }

        var recommendations = new List<AdvisorRecommendation>();
        // Only the first four live or upcoming lots are reviewed, in session order.
        foreach (var lot in session.Lots.Where(lot => lot.Status is AuctionLotStatus.Live or AuctionLotStatus.Upcoming).Take(4))
        {
            // The minimum bid is both the affordability test for choosing a buyer and the figure
            // quoted as the next bid.
            var price = AuctionHouseService.GetMinimumBid(lot);
            // The richest managed company that can meet the minimum bid is proposed; lots nobody
            // can afford are skipped.
            var buyer = companies
                .Where(company => company.Treasury >= price)
                .OrderByDescending(company => company.Treasury)
                .FirstOrDefault();
            if (buyer is null) continue;

            // Cargo lots with a resource are valued at market unit price times quantity. A cargo
            // lot without a resource matches neither guarded case and falls back to the opening
            // bid, as does a non-cargo lot whose base type is unknown.
            var worth = lot.Kind switch
            {
                AuctionLotKind.Cargo when lot.CargoResource is { } resource =>
                    $"Market value {state.CargoMarket.GetUnitPrice(resource) * lot.CargoQuantity:C0}",
                not AuctionLotKind.Cargo when state.TrainTypes.TryGetValue(lot.BaseTrainTypeId, out var baseModel) =>
                    $"Base model catalogue price {baseModel.PurchaseCost:C0}",
                _ => $"Opening bid {lot.OpeningBid:C0}"
            };

            // Live lots are rated Medium and upcoming lots Low, so within this topic every live
            // lot sorts ahead of every upcoming one.
            recommendations.Add(new AdvisorRecommendation(
                lot.Status == AuctionLotStatus.Live ? AdvisorPriority.Medium : AdvisorPriority.Low,
                $"{lot.Name}: set a ceiling first",
                $"Bid through {buyer.Name} only if this solves a planned need. A defensible next bid is {price:C0}; do not chase sunk bids.",
                $"{worth}; {buyer.Treasury:C0} treasury available."));
        }

        return Rank(recommendations);
    }

    /// <summary>
    /// Looks at every company the player does not preside over, including companies with no
    /// president, for value and for control opportunities. The two checks are independent, so one
    /// company can produce both rows.
    /// </summary>
    private static List<AdvisorRecommendation> AnalyseShares(GameState state, Player player)
    {
        var recommendations = new List<AdvisorRecommendation>();
        foreach (var company in state.Companies.Where(company => company.PresidentId != player.Id))
        {
            var publicShares = state.GetPublicMarketUnits(company);
            // Companies this player presides over are excluded above, and unaffordable or fully
            // held companies are skipped here.
            if (publicShares <= 0 || player.Cash < company.UnitPrice) continue;

            var ownShares = state.GetPlayerHeldUnits(player.Id, company.Id);
            // A company with no president counts as having a president holding of 0, so any public
            // pool at all makes it look contestable below.
            var presidentShares = company.PresidentId is { } presidentId
                ? state.GetPlayerHeldUnits(presidentId, company.Id)
                : 0;
            // Takes the better of last and current year so a partial current year does not hide a
            // profitable company.
            var revenue = Math.Max(company.PreviousYearOperatingRevenue, company.OperatingRevenue);
            // Yield is revenue per issued share over share price; IssuedUnits is floored at 1 to
            // avoid division by zero. Example: 40,000 revenue / 100 shares / 50 price = 8, well
            // above the 0.08 threshold.
            var revenueYield = company.UnitPrice <= 0m
                ? 0m
                : revenue / Math.Max(1, company.IssuedUnits) / company.UnitPrice;

            // Both conditions are needed: with a UnitPrice of 0 or less the yield is forced to 0,
            // so such a company never gets the value row.
            if (revenue > 0m && revenueYield >= 0.08m)
            {
                recommendations.Add(new AdvisorRecommendation(
                    AdvisorPriority.Opportunity,
                    $"Review {company.Name} at {company.UnitPrice:C0}",
                    "The railway is profitable relative to its share price. Buy only if your own company funding remains protected.",
                    $"Net revenue {revenue:C0}; {publicShares} public share{Plural(publicShares)}; you hold {ownShares}."));
            }

            // Contestable when the player's holding plus the whole public pool would exceed the
            // president's holding.
            if (ownShares + publicShares > presidentShares)
            {
                // Example: holding 3 with 10 on the public market against a president's 12 gives
                // 13, which exceeds 12, so the row is added.
                recommendations.Add(new AdvisorRecommendation(
                    AdvisorPriority.Medium,
                    $"{company.Name} is potentially contestable",
                    "Enough public shares exist to challenge the president, but buying pressure will raise the price. Treat this as a multi-purchase strategy.",
                    $"You hold {ownShares}; president holds {presidentShares}; public market has {publicShares}."));
            }
        }

        return Rank(recommendations);
    }

    /// <summary>
    /// Returns the companies whose president is the player. The query is lazy and runs again on
    /// each enumeration, which is why callers that count or loop more than once first turn it into
    /// a list.
    /// </summary>
    private static IEnumerable<Company> ManagedCompanies(GameState state, Player player) =>
        state.Companies.Where(company => company.PresidentId == player.Id);

    /// <summary>
    /// Yields the headquarters hex and both ends of each owned or building edge; results may
    /// repeat.
    /// </summary>
    private static IEnumerable<HexCoordinate> NetworkLocations(GameState state, Company company)
    {
        // If the headquarters id is set but matches no city, nothing is yielded for it, and the
        // company's network rests on track alone.
        if (company.HeadquartersCityId is { } headquartersId)
        {
            var headquarters = state.World.Cities.FirstOrDefault(city => city.Id == headquartersId);
            if (headquarters is not null) yield return headquarters.Location;
        }

        // Edges still under construction by the company count as network, so routes can be
        // anchored to track not yet finished.
        foreach (var edge in state.World.Edges.Where(edge =>
                     edge.OwnerCompanyId == company.Id || edge.BuildingCompanyId == company.Id))
        {
            // Both endpoints of every edge are yielded, so a connected line of n edges produces
            // about 2n entries with repeats. AnalyseRoutes removes them with Distinct.
            yield return edge.A;
            yield return edge.B;
        }
    }

    /// <summary>
    /// Scores one ordered origin-destination pair for a company. The best single-resource flow sets
    /// the gain, and distance, the origin's distance from the nearest anchor, and rival routes at
    /// either end all subtract from it.
    /// </summary>
    private static RouteCandidate ScoreRoute(
        GameState state,
        Company company,
        IReadOnlyCollection<HexCoordinate> anchors,
        City origin,
        City destination)
    {
        // If no resource has positive flow, the pair keeps Passengers with flow 0. Its score is
        // then only penalties and can never be positive.
        var bestResource = ResourceType.Passengers;
        var bestFlow = 0;
        foreach (var resource in RevenueResources)
        {
            var flow = Math.Min(origin.GetSupplyRate(resource), destination.GetDemandRate(resource));
            // Strictly greater means the first resource in RevenueResources order wins ties, and a
            // pair with no positive flow keeps Passengers with bestFlow 0.
            if (flow <= bestFlow) continue;
            bestFlow = flow;
            bestResource = resource;
        }

        // The distance is measured straight between the two city hexes, not along track, so
        // terrain and detours are not counted.
        var distance = HexDistance(origin.Location, destination.Location);
        // Min over anchors throws on an empty sequence; AnalyseRoutes skips companies with no
        // anchors before calling this, and every call must keep that precondition.
        var connection = anchors.Min(anchor => HexDistance(anchor, origin.Location));
        // Counts rival routes touching either end, not rival track; a single rival route serving
        // both cities still counts once.
        var competition = state.TrainRoutes.Count(route =>
            route.CompanyId != company.Id &&
            route.Stops.Any(stop => stop.CityId == origin.Id || stop.CityId == destination.Id));
        // Passengers use a fixed unit value of 3; other cargo uses market price / 25, floored at 1
        // so a cheap or zero-priced cargo still counts its flow.
        var unitValue = bestResource == ResourceType.Passengers
            ? 3m
            : Math.Max(1m, state.CargoMarket.GetUnitPrice(bestResource) / 25m);
        // Worked example: flow 4 of Coal priced 100 gives unitValue 4, so 4*4*10 = 160; minus
        // distance 10*2, connection 3*3 and one rival route *12 leaves 160-20-9-12 = 119. Only
        // positive scores are kept by AnalyseRoutes, so rival traffic and a long distance can rule
        // a pair out entirely.
        var score = bestFlow * unitValue * 10m - distance * 2m - connection * 3m - competition * 12m;
        // Distance and Competition are kept on the candidate only so AnalyseRoutes can show them
        // in the detail line.
        return new RouteCandidate(origin, destination, bestResource, distance, competition, score);
    }

    /// <summary>
    /// Example: total supply plus demand 12, population 50, charter fee 1,000 gives 120 + 150 - 100
    /// = 170.
    /// </summary>
    private static decimal CityCommercialScore(City city) =>
        RevenueResources.Sum(resource => city.GetSupplyRate(resource) + city.GetDemandRate(resource)) * 10m +
        city.Population * 3m - city.CharterFee / 10m;

    private static int HexDistance(HexCoordinate a, HexCoordinate b)
    {
        // Axial hex distance: with s = -q - r, the distance is max(|dq|, |dr|, |dq + dr|).
        // Example: (0,0) to (2,-1) gives max(2, 1, 1) = 2.
        var dq = a.Q - b.Q;
        var dr = a.R - b.R;
        return Math.Max(Math.Abs(dq), Math.Max(Math.Abs(dr), Math.Abs(dq + dr)));
    }

    /// <summary>
    /// Orders the two ids so A-B and B-A give the same key, making the existing-pair check
    /// direction-independent.
    /// </summary>
    private static string PairKey(Guid a, Guid b) =>
        string.CompareOrdinal(a.ToString("N"), b.ToString("N")) <= 0
            ? $"{a:N}:{b:N}"
            : $"{b:N}:{a:N}";

    /// <summary>
    /// Falls back first to the train type's name and then to the word "train", so every row has
    /// some name even for unnamed trains of unknown type.
    /// </summary>
    private static string TrainName(GameState state, CompanyTrain train) =>
        !string.IsNullOrWhiteSpace(train.Name)
            ? train.Name
            : state.TrainTypes.GetValueOrDefault(train.TrainTypeId)?.Name ?? "train";

    /// <summary>
    /// Lower Priority values sort first; title order breaks ties so output is stable, and each area
    /// keeps at most 8.
    /// </summary>
    private static List<AdvisorRecommendation> Rank(IEnumerable<AdvisorRecommendation> recommendations) =>
        recommendations
            .OrderBy(recommendation => recommendation.Priority)
            .ThenBy(recommendation => recommendation.Title, StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();

    /// <summary>
    /// The summary is the same for every topic except its final scope sentence, and it adds up the
    /// treasury of every company the player presides over.
    /// </summary>
    private static string BuildSummary(GameState state, Player player, AdvisorTopic topic)
    {
        var companies = ManagedCompanies(state, player).ToList();
        var position = companies.Count == 0
            ? "You do not currently control a railway."
            : $"You control {companies.Count} railway{Plural(companies.Count)} with {companies.Sum(company => company.Treasury):C0} combined treasury.";
        return $"This review uses the live position as of {state.CurrentYear}. {position} {ScopeText(topic)}";
    }

    /// <summary>
    /// Any topic value not listed here gets the overview title, matching the fallback in Build.
    /// </summary>
    private static string GetTitle(AdvisorTopic topic) => topic switch
    {
        AdvisorTopic.ScenarioObjectives => "Scenario Objective",
        AdvisorTopic.CompanyFinance => "Company & Finance",
        AdvisorTopic.NewRoutes => "Route Opportunities",
        AdvisorTopic.ServiceOptimisation => "Service Review",
        AdvisorTopic.Contracts => "Contract Review",
        AdvisorTopic.Auctions => "Auction Review",
        AdvisorTopic.ShareOpportunities => "Share Opportunities",
        _ => "What Should I Do Next?"
    };

    /// <summary>
    /// Each scope sentence describes its topic's analyser in one line, and unlisted topics get the
    /// overview wording, as in GetTitle.
    /// </summary>
    private static string ScopeText(AdvisorTopic topic) => topic switch
    {
        AdvisorTopic.ScenarioObjectives => "The review follows the scenario's exact victory calculation and deadline tie-breaks.",
        AdvisorTopic.CompanyFinance => "The advice balances personal cash, company funding, control, and operating risk.",
        AdvisorTopic.NewRoutes => "Route ideas compare visible supply, demand, distance, and rival traffic.",
        AdvisorTopic.ServiceOptimisation => "The review checks fleet use, operation slots, loads, and reported service faults.",
        AdvisorTopic.Contracts => "The review favours contracts that already fit your network and deadline.",
        AdvisorTopic.Auctions => "Lot values are compared with company treasury and immediate needs.",
        AdvisorTopic.ShareOpportunities => "Recommendations weigh profitability, public supply, control, and personal cash.",
        _ => "The highest-priority finding from each area is shown below."
    };

    /// <summary>
    /// Zero and negatives get the plural suffix; only exactly 1 is singular.
    /// </summary>
    private static string Plural(int count) => count == 1 ? "" : "s";

    /// <summary>
    /// Holds ScoreRoute's result for a single ordered pair. AnalyseRoutes filters and sorts
    /// candidates by Score and reads the cities and resource back for the recommendation text.
    /// </summary>
    private sealed record RouteCandidate(
        City Origin,
        City Destination,
        ResourceType Resource,
        int Distance,
        int Competition,
        decimal Score);
}
