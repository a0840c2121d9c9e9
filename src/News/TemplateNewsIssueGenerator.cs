/*
 * Turns a NewsSnapshot into a NewsIssue of templated prose: a headline, a summary and up to four
 * articles covering markets, players, network and cities. It takes the first entry of each
 * snapshot list as the leader, top company and largest city, so it depends on the lists arriving
 * sorted as NewsSnapshotBuilder sorts them. Each article helper returns fallback text when its
 * data is missing, and Generate then drops any article whose body is blank.
 */
using System.Linq;

namespace ValteBex.News;

public sealed class TemplateNewsIssueGenerator : INewsIssueGenerator
{
    public NewsIssue Generate(NewsSnapshot snapshot)
    {
        var leader = snapshot.Players.FirstOrDefault();
        var topCompany = snapshot.Companies.FirstOrDefault();
        // Uses the same ranking as the builder's notable facts: the highest sum of lines, trains
        // and services, with ties going to the earlier company in snapshot order.
        var busiestCompany = snapshot.Companies
            .OrderByDescending(company => company.TrackLines + company.TrainCount + company.ServiceCount)
            .FirstOrDefault();

        var headline = topCompany is not null
            ? $"{topCompany.Name} Sets the Pace in {snapshot.Year}"
            : $"{snapshot.Year}: Railway Promoters Await Their Moment";

        var issue = new NewsIssue
        {
            Year = snapshot.Year,
            Headline = headline,
            Summary = CreateSummary(snapshot, leader, topCompany),
            Articles = new List<NewsArticle>
            {
                CreateMarketArticle(snapshot, topCompany),
                CreatePlayerArticle(snapshot, leader),
                CreateNetworkArticle(snapshot, busiestCompany),
                CreateCityArticle(snapshot)
            }.Where(article => !string.IsNullOrWhiteSpace(article.Body)).ToList()
        };

        return issue;
    }

    private static NewsArticle CreateMarketArticle(NewsSnapshot snapshot, NewsCompanySnapshot? topCompany)
    {
        if (topCompany is null)
        {
            return new NewsArticle(
                "Markets",
                "Exchange Quiet as Promoters Circle the Map",
                "No public railway companies yet dominate the market, though investors are said to be watching the cities closely.");
        }

        // Picks up to three companies whose price changed since the baseline, largest absolute
        // change first. For example, a price that went from 100 to 120 (change 20) ranks ahead of
        // one that went from 95 to 80 (change 15), giving "A rose to 120; B fell to 80" in
        // currency format.
        var mover = snapshot.Companies
            .Where(company => company.PreviousUnitPrice is not null && company.PreviousUnitPrice != company.UnitPrice)
            .OrderByDescending(company => Math.Abs(company.UnitPrice - company.PreviousUnitPrice!.Value))
            .Take(3)
            .Select(company =>
            {
                var delta = company.UnitPrice - company.PreviousUnitPrice!.Value;
                // Companies with unchanged prices are filtered out above, so delta is never zero
                // here; a positive change reads as rose and a negative one as fell.
                var direction = delta >= 0 ? "rose" : "fell";
                return $"{company.Name} {direction} to {company.UnitPrice:C0}";
            })
            .ToList();

        var moversText = mover.Count == 0 ? "Share prices were broadly steady across the exchange." : string.Join("; ", mover) + ".";

        return new NewsArticle(
            "Markets",
            $"{topCompany.Name} Tops the Railway List",
            $"{topCompany.Name} closed the year at {topCompany.UnitPrice:C0} with treasury cash of {topCompany.Treasury:C0}. {moversText}");
    }

    private static NewsArticle CreatePlayerArticle(NewsSnapshot snapshot, NewsPlayerSnapshot? leader)
    {
        if (leader is null)
        {
            return new NewsArticle("Society", "No Investors Yet Recorded", "");
        }

        // Every player with positive debt is listed, in snapshot order and with no cap on how
        // many.
        var debtors = snapshot.Players
            .Where(player => player.Debt > 0)
            .Select(player => $"{player.Name} owes {player.Debt:C0}")
            .ToList();

        var debtLine = debtors.Count == 0 ? "No player debt was reported." : $"Loan books show {string.Join("; ", debtors)}.";

        return new NewsArticle(
            "Society",
            $"{leader.Name} Leads the Fortunes Table",
            $"{leader.Name} ends the year with net worth of {leader.NetWorth:C0} and cash of {leader.Cash:C0}. {debtLine}");
    }

    private static NewsArticle CreateNetworkArticle(NewsSnapshot snapshot, NewsCompanySnapshot? busiestCompany)
    {
        if (busiestCompany is null || snapshot.Companies.Count == 0)
        {
            return new NewsArticle("Operations", "No Rails Yet Reach the Countryside", "");
        }

        return new NewsArticle(
            "Operations",
            $"{busiestCompany.Name} Draws the Operating Eye",
            $"{busiestCompany.Name}, based at {busiestCompany.Headquarters}, reports {busiestCompany.TrackLines} lines, {busiestCompany.TrainCount} trains, {busiestCompany.ServiceCount} services, and operating capacity of {busiestCompany.Operations}.");
    }

    private static NewsArticle CreateCityArticle(NewsSnapshot snapshot)
    {
        // The first city is the most populous one when the snapshot comes from
        // NewsSnapshotBuilder.
        var city = snapshot.Cities.FirstOrDefault();
        if (city is null)
        {
            return new NewsArticle("City Desk", "No Municipal Returns", "");
        }

        return new NewsArticle(
            "City Desk",
            $"{city.Name} Remains a City to Watch",
            $"{city.Name} reports population {city.Population}, passenger supply {city.PassengerSupply}, and passenger demand {city.PassengerDemand}.");
    }

    private static string CreateSummary(NewsSnapshot snapshot, NewsPlayerSnapshot? leader, NewsCompanySnapshot? topCompany)
    {
        // Both clauses have fallback text, so the summary is never empty, even for a snapshot with
        // no players or companies.
        var leaderText = leader is null ? "No leading investor has emerged." : $"{leader.Name} leads investors at {leader.NetWorth:C0}.";
        var topCompanyText = topCompany is null ? "The exchange awaits its first major railway quotation." : $"{topCompany.Name} heads the company tables at {topCompany.UnitPrice:C0}.";
        return $"{snapshot.Year} closes with fresh dispatches from the railway markets. {leaderText} {topCompanyText}";
    }
}
