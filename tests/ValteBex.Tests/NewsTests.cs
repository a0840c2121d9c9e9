/*
 * Tests the year-end news issue, which is raised through NewsIssueGenerated and stored in
 * State.NewsIssues. An issue whose year has already been published is dropped.
 */
using ValteBex.News;
using Xunit;
using static ValteBex.Tests.CommandTestGame;

namespace ValteBex.Tests;

public class NewsTests
{
    /// <summary>
    /// Always reports year 1821, so every year end produces an issue for a year already seen.
    /// </summary>
    private sealed class FixedYearGenerator : INewsIssueGenerator
    {
        public NewsIssue Generate(NewsSnapshot snapshot) => new() { Year = 1821, Headline = "Same year" };
    }

    [Fact]
    public void NewsIssue_IsPublishedOnceAtEachYearEnd()
    {
        var (sim, _, company) = WithCompany();
        var issues = new List<NewsIssue>();
        sim.NewsIssueGenerated += issues.Add;

        // 59 seconds pass with no issue, and the 60th second closes the first year.
        sim.Update(59);
        Assert.Empty(issues);
        sim.Update(1);

        var issue = Assert.Single(issues);
        Assert.Equal(sim.State.StartingYear, issue.Year);
        Assert.StartsWith($"{sim.State.StartingYear} closes", issue.Summary);
        Assert.Contains(company.Name, issue.Headline);
        Assert.Contains("Share prices were broadly steady", issue.Articles[0].Body);
        Assert.Equal(issues, sim.State.NewsIssues);

        // Two 30-second steps close the second year, giving issues for 1820 and 1821.
        sim.Update(30);
        sim.Update(30);
        Assert.Equal([1820, 1821], issues.Select(item => item.Year));
    }

    [Fact]
    public void NewsIssue_ForAYearAlreadyPublished_IsNeitherStoredNorAnnouncedAgain()
    {
        var sim = Start();
        sim.NewsIssueGenerator = new FixedYearGenerator();
        var announced = 0;
        sim.NewsIssueGenerated += _ => announced++;

        // Two year ends each produce a 1821 issue. Only the first is stored and announced.
        sim.Update(60);
        sim.Update(60);

        Assert.Equal(1, announced);
        Assert.Single(sim.State.NewsIssues);
    }
}
