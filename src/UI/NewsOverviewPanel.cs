/*
 * Shows the news issues held in a GameState one at a time in a resizable window, with previous and
 * next buttons to step between them. _Ready builds the controls once, and Open must come after it
 * because Refresh writes to those controls. Open starts at the newest issue, and MoveIssue and
 * RefreshView all go through Refresh. Refresh marks the shown issue as read, raises IssueRead and
 * renders the issue as BBCode, escaping the localized text first.
 */
using System;
using System.Text;
using Godot;
using ValteBex.Core;
using ValteBex.Localization;
using ValteBex.News;

namespace ValteBex.UI;

public partial class NewsOverviewPanel : Window
{
    /// <summary>
    /// Used both for the initial Size and as the target size passed to
    /// ResponsiveWindow.PopupCentered on each Open.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(820, 720);
    private static readonly Vector2I MinimumPanelSize = new(520, 380);
    /// <summary>
    /// Raised on every Refresh that shows an issue, even when that issue was already read.
    /// </summary>
    public event Action? IssueRead;
    private GameState? _state;
    private RichTextLabel _issueText = null!;
    private Label _issueLabel = null!;
    private Button _previousButton = null!;
    private Button _nextButton = null!;
    /// <summary>
    /// Index into _state.NewsIssues; Open sets it to the last entry, so with 5 issues it starts at
    /// 4.
    /// </summary>
    private int _issueIndex;

    public override void _Ready()
    {
        Title = "News";
        Size = PreferredSize;
        MinSize = MinimumPanelSize;
        Visible = false;
        Transient = true;
        Exclusive = false;
        Unresizable = false;
        // Closing only hides the window, so the same panel can be shown again through Open.
        CloseRequested += Hide;
        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", 14);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", 14);
        AddChild(margin);
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var root = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        root.AddThemeConstantOverride("separation", 10);
        margin.AddChild(root);
        var navigation = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        root.AddChild(navigation);
        _previousButton = new Button { Text = "<", CustomMinimumSize = new Vector2(42, 32) };
        GameTheme.ApplyButton(_previousButton);
        _previousButton.Pressed += () => MoveIssue(-1);
        navigation.AddChild(_previousButton);
        _issueLabel = new Label { Text = "News", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        GameTheme.ApplyLabel(_issueLabel, false, 18);
        _issueLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        navigation.AddChild(_issueLabel);
        _nextButton = new Button { Text = ">", CustomMinimumSize = new Vector2(42, 32) };
        GameTheme.ApplyButton(_nextButton);
        _nextButton.Pressed += () => MoveIssue(1);
        navigation.AddChild(_nextButton);
        _issueText = new RichTextLabel
        {
            BbcodeEnabled = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        GameTheme.ApplyRichText(_issueText);
        root.AddChild(_issueText);
    }

    /// <summary>
    /// With no issues, Math.Max(0, -1) gives index 0 and Refresh then shows the empty message.
    /// </summary>
    public void Open(GameState state) { _state = state; _issueIndex = Math.Max(0, state.NewsIssues.Count - 1); ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize); Refresh(); }
    public void RefreshView() { if (Visible) Refresh(); }
    /// <summary>
    /// Clamping keeps the index in range at the ends: at index 0, direction -1 gives Clamp(-1, 0,
    /// n-1) = 0, so the same issue is shown again.
    /// </summary>
    private void MoveIssue(int direction) { if (_state == null || _state.NewsIssues.Count == 0) return; _issueIndex = Math.Clamp(_issueIndex + direction, 0, _state.NewsIssues.Count - 1); Refresh(); }
    private void Refresh()
    {
        if (_state == null) return;
        // The empty case disables both buttons and returns before any issue is read or IssueRead
        // is raised.
        if (_state.NewsIssues.Count == 0) { _issueLabel.Text = GameLocalization.Text("NEWS_TITLE"); _issueText.Text = "[center][color=#AEB8B2]" + GameLocalization.Text("NEWS_EMPTY") + "[/color][/center]"; _previousButton.Disabled = true; _nextButton.Disabled = true; return; }
        // Clamps again because NewsIssues may have become shorter since the index was last set,
        // for example before RefreshView is called.
        _issueIndex = Math.Clamp(_issueIndex, 0, _state.NewsIssues.Count - 1);
        var issue = _state.NewsIssues[_issueIndex];
        // The flag is set before the event so that handlers of IssueRead already see the issue as
        // read.
        issue.IsRead = true;
        IssueRead?.Invoke();
        _issueLabel.Text = GameLocalization.Format("NEWS_ISSUE_LABEL", GameLocalization.DomainText(issue.Masthead), issue.Year);
        _issueText.Text = FormatIssue(issue);
        // With 3 issues at index 2, only the previous button stays enabled.
        _previousButton.Disabled = _issueIndex <= 0;
        _nextButton.Disabled = _issueIndex >= _state.NewsIssues.Count - 1;
    }

    private static string FormatIssue(NewsIssue issue)
    {
        var builder = new StringBuilder();
        // Every localized piece is passed through Escape before it is wrapped in tags, so brackets
        // in the content are not read as markup.
        builder.AppendLine("[center][font_size=24][color=#F0CB73][b]" + Escape(GameLocalization.DomainText(issue.Masthead)) + "[/b][/color][/font_size][/center]");
        builder.AppendLine("[center][color=#AEB8B2]" + Escape(GameLocalization.Format("NEWS_YEAR", issue.Year)) + "[/color][/center]");
        builder.AppendLine();
        builder.AppendLine("[font_size=22][b]" + Escape(GameLocalization.DomainText(issue.Headline)) + "[/b][/font_size]");
        builder.AppendLine("[color=#DDE4DE]" + Escape(GameLocalization.DomainText(issue.Summary)) + "[/color]");
        builder.AppendLine();
        // The section name is upper-cased after escaping, which leaves the added backslashes
        // unchanged.
        foreach (var article in issue.Articles) { builder.AppendLine("[color=#F0CB73][b]" + Escape(GameLocalization.DomainText(article.Section)).ToUpperInvariant() + "[/b][/color]"); builder.AppendLine("[font_size=17][b]" + Escape(GameLocalization.DomainText(article.Headline)) + "[/b][/font_size]"); builder.AppendLine(Escape(GameLocalization.DomainText(article.Body))); builder.AppendLine(); }
        return builder.ToString();
    }

    /// <summary>
    /// Puts a backslash before each bracket, so "[x]" becomes "\[x\]".
    /// </summary>
    private static string Escape(string text) => text.Replace("[", "\\[", StringComparison.Ordinal).Replace("]", "\\]", StringComparison.Ordinal);
}
