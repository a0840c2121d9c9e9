/*
 * Holds one newspaper issue: a masthead, lead headline, summary and article list for a given year,
 * with an identifier and UTC timestamp assigned at construction unless overridden.
 */
namespace ValteBex.News;

public sealed class NewsIssue
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Masthead { get; init; } = "The ValteBex Gazette";
    public string Headline { get; init; } = "";
    public string Summary { get; init; } = "";
    public List<NewsArticle> Articles { get; init; } = new();
    public int Year { get; init; }
    public DateTime GeneratedAtUtc { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// The read flag is the only property settable after initialization.
    /// </summary>
    public bool IsRead { get; set; }
}
