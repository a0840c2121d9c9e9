using System.Linq;
using Godot;
using ValteBex.News;

namespace ValteBex.UI;

/// <summary>
/// The yearly issues the simulation writes (Simulation.NewsIssueGenerated, kept in
/// GameState.NewsIssues) are read through the News card of the top navigation, which stays
/// highlighted while any issue is unread.
/// </summary>
public partial class Main
{
    private NewsOverviewPanel _newsOverviewPanel = null!;
    private Button? _newsNavigationButton;

    private void OpenNewsOverview()
    {
        _newsOverviewPanel.Open(_simulation.State);
        RefreshNewsAttention();
    }

    /// <summary>
    /// A new issue does not interrupt play: it only lights the News card until it is read.
    /// </summary>
    private void OnNewsIssueGenerated(NewsIssue issue) => RefreshNewsAttention();

    /// <summary>
    /// Called with the other panel refreshes, so an open panel follows the state and the card
    /// also follows a loaded game or a multiplayer snapshot, where no issue event is raised.
    /// </summary>
    private void RefreshNewsOverview()
    {
        _newsOverviewPanel?.RefreshView();
        RefreshNewsAttention();
    }

    private void RefreshNewsAttention()
    {
        if (_newsNavigationButton is null || !GodotObject.IsInstanceValid(_newsNavigationButton))
            return;
        _topNavigationBlind?.SetDestinationAttention(
            _newsNavigationButton,
            _simulation.State.NewsIssues.Any(issue => !issue.IsRead));
    }
}
