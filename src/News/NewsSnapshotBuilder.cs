/*
 * Reads the game state into an ordered snapshot for the news pages. Players are sorted by net
 * worth, companies by unit price and cities by population, each descending, with ties broken by
 * name. Build counts each company's owned edges, trains and services, and looks back to an earlier
 * financial sample for prior prices. It then hands the sorted lists to BuildNotableFacts, which
 * treats the first entry of each list as the leader, so that sort order is what makes those facts
 * correct.
 */
using System.Linq;
using ValteBex.Core;
using ValteBex.World;

namespace ValteBex.News;

public static class NewsSnapshotBuilder
{
    public static NewsSnapshot Build(GameState state)
    {
        var latestHistory = state.FinancialHistory.LastOrDefault();
        // Skips the newest sample and takes the latest earlier one labelled "Year end" or "Start"
        // as the baseline for prior prices; with fewer than two samples or no such label it is
        // null, and every previous price stays null.
        var previousHistory = state.FinancialHistory.SkipLast(1).LastOrDefault(sample => sample.Label is "Year end" or "Start");

        // Net worth is computed once for the sort key and again for the record; players with equal
        // net worth fall back to alphabetical order by name.
        var players = state.Players
            .OrderByDescending(state.CalculatePlayerNetWorth)
            .ThenBy(player => player.Name)
            .Select(player => new NewsPlayerSnapshot(
                player.Id,
                player.Name,
                player.IsHuman,
                player.Cash,
                state.CalculatePlayerNetWorth(player),
                player.OutstandingLoanBalance))
            .ToList();

        var companies = state.Companies
            .OrderByDescending(company => company.UnitPrice)
            .ThenBy(company => company.Name)
            .Select(company =>
            {
                // Shows "-" when the company has no headquarters id or when the id matches no city
                // in the world.
                var headquarters = company.HeadquartersCityId is { } headquartersId
                    ? state.World.Cities.FirstOrDefault(city => city.Id == headquartersId)?.Name ?? "-"
                    : "-";
                // Stays null when there is no baseline sample or the company has no entry in that
                // sample's price map.
                var previousPrice = previousHistory is not null && previousHistory.CompanyUnitPriceById.TryGetValue(company.Id, out var priorValue)
                    ? (decimal?)priorValue
                    : null;

                return new NewsCompanySnapshot(
                    company.Id,
                    company.Name,
                    company.Color,
                    headquarters,
                    company.Treasury,
                    company.UnitPrice,
                    previousPrice,
                    company.OperatingRevenue,
                    state.World.Edges.Count(edge => edge.OwnerCompanyId == company.Id),
                    state.CompanyTrains.Count(train => train.CompanyId == company.Id),
                    state.TrainServices.Count(service => service.CompanyId == company.Id),
                    company.Operations);
            })
            .ToList();

        var cities = state.World.Cities
            .OrderByDescending(city => city.Population)
            .ThenBy(city => city.Name)
            .Select(city => new NewsCitySnapshot(
                city.Id,
                city.Name,
                city.Population,
                city.Supply[ResourceType.Passengers],
                city.Demand[ResourceType.Passengers]))
            .ToList();

        // The snapshot year is the one before CurrentYear: a snapshot built in year 1875 reports
        // 1874.
        return new NewsSnapshot(
            state.CurrentYear - 1,
            players,
            companies,
            cities,
            BuildNotableFacts(players, companies, latestHistory));
    }

    private static IReadOnlyList<string> BuildNotableFacts(
        IReadOnlyList<NewsPlayerSnapshot> players,
        IReadOnlyList<NewsCompanySnapshot> companies,
        FinancialHistorySample? latestHistory)
    {
        var facts = new List<string>();
        var leadingPlayer = players.FirstOrDefault();
        if (leadingPlayer is not null)
        {
            facts.Add($"{leadingPlayer.Name} leads with net worth {leadingPlayer.NetWorth:C0}.");
        }

        var highestPricedCompany = companies.FirstOrDefault();
        if (highestPricedCompany is not null)
        {
            facts.Add($"{highestPricedCompany.Name} has the highest share price at {highestPricedCompany.UnitPrice:C0}.");
        }

        // OrderByDescending is stable, so when activity totals tie, the company already ranked
        // higher by unit price wins.
        var busiestCompany = companies.OrderByDescending(company => company.TrackLines + company.TrainCount + company.ServiceCount).FirstOrDefault();
        // Services alone do not earn this fact: if the busiest company has no lines and no trains,
        // nothing is added even when it runs services.
        if (busiestCompany is not null && (busiestCompany.TrackLines > 0 || busiestCompany.TrainCount > 0))
        {
            facts.Add($"{busiestCompany.Name} operates {busiestCompany.TrackLines} lines, {busiestCompany.TrainCount} trains, and {busiestCompany.ServiceCount} services.");
        }

        if (latestHistory is not null)
        {
            facts.Add($"Financial history sample recorded as '{latestHistory.Label}'.");
        }

        return facts;
    }
}
