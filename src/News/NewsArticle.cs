/*
 * Immutable record tying a section name to one article's headline and body text.
 */
namespace ValteBex.News;

public sealed record NewsArticle(string Section, string Headline, string Body);
