/*
 * Defines a single-method contract that turns a NewsSnapshot into a NewsIssue.
 */
namespace ValteBex.News;

public interface INewsIssueGenerator
{
    NewsIssue Generate(NewsSnapshot snapshot);
}
