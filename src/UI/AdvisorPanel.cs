/*
 * Shows a Godot window with strategic advice for one player on one chosen topic. _Ready sets the
 * window's properties and builds the control tree once, and BuildUi keeps references to the report
 * labels and the recommendation list. Open stores the game state and player, resets the topic to
 * Overview and pops the window up. Every topic button and the Refresh button lead to
 * RefreshReport, which asks StrategicAdvisor.Build for a report, fills in the title and summary,
 * replaces the recommendation cards and re-syncs the toggled topic button. Until Open has supplied
 * a state and player, RefreshReport does nothing.
 */
using Godot;
using ValteBex.Advisors;
using ValteBex.Core;
using ValteBex.Localization;

namespace ValteBex.UI;

public partial class AdvisorPanel : Window
{
    /// <summary>
    /// Used both in _Ready and in Open's centred popup, so a change here affects the first size and
    /// every reopen.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(1040, 720);
    private static readonly Vector2I MinimumPanelSize = new(720, 480);

    /// <summary>
    /// Filled by AddTopicButton during BuildUi, so RefreshReport can press and restyle the button
    /// that matches the current topic.
    /// </summary>
    private readonly Dictionary<AdvisorTopic, Button> _topicButtons = [];
    /// <summary>
    /// Stays null until Open runs, and RefreshReport returns early while it or _playerId is unset.
    /// </summary>
    private GameState? _state;
    private Guid? _playerId;
    /// <summary>
    /// Holds the enum default until Open resets it to Overview, and a topic button press overwrites
    /// it.
    /// </summary>
    private AdvisorTopic _topic;
    /// <summary>
    /// Created in BuildUi; RefreshReport dereferences these with '!', so they must exist before any
    /// refresh.
    /// </summary>
    private Label? _reportTitle;
    private Label? _summary;
    private VBoxContainer? _recommendations;

    public override void _Ready()
    {
        Title = GameLocalization.Text("Strategic Advisor");
        Size = PreferredSize;
        MinSize = MinimumPanelSize;
        // Hidden until Open pops it up.
        Visible = false;
        Transient = true;
        Exclusive = false;
        Unresizable = false;
        // Closing only hides the window, so its controls and last state are kept for the next
        // Open.
        CloseRequested += Hide;
        // Must run before any RefreshReport, because it creates the labels and container that the
        // refresh writes into.
        BuildUi();
    }

    public void Open(GameState state, Guid playerId)
    {
        _state = state;
        _playerId = playerId;
        // Each Open starts on Overview, whatever topic was shown last time.
        _topic = AdvisorTopic.Overview;
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        RefreshReport();
    }

    private void BuildUi()
    {
        var margin = new MarginContainer();
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        margin.AddThemeConstantOverride("margin_left", 18);
        margin.AddThemeConstantOverride("margin_top", 16);
        margin.AddThemeConstantOverride("margin_right", 18);
        margin.AddThemeConstantOverride("margin_bottom", 18);
        AddChild(margin);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 12);
        margin.AddChild(root);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 10);
        root.AddChild(header);
        // ExpandFill lets the title group take the spare width, which pushes the Refresh button to
        // the right edge of the header.
        var titleGroup = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var title = new Label { Text = GameLocalization.Text("Strategic Advisor") };
        GameTheme.ApplyLabel(title, false, 24);
        title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        titleGroup.AddChild(title);
        var subtitle = new Label
        {
            Text = GameLocalization.Text("Live decision support  |  Results are recorded separately as Assisted")
        };
        GameTheme.ApplyLabel(subtitle, true, 12);
        titleGroup.AddChild(subtitle);
        header.AddChild(titleGroup);
        var refreshButton = new Button
        {
            Text = GameLocalization.Text("Refresh Advice"),
            TooltipText = GameLocalization.Text("REFRESH ADVICE\nReanalyse the current game state."),
            CustomMinimumSize = new Vector2(128, 34)
        };
        GameTheme.ApplyAccentButton(refreshButton);
        // Re-runs the analysis for the stored state, player and current topic without changing the
        // topic.
        refreshButton.Pressed += RefreshReport;
        header.AddChild(refreshButton);

        var content = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        content.AddThemeConstantOverride("separation", 14);
        root.AddChild(content);

        var topicColumn = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(238, 0),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        topicColumn.AddThemeConstantOverride("separation", 7);
        content.AddChild(topicColumn);

        var topicsLabel = new Label { Text = GameLocalization.Text("ASK ABOUT") };
        GameTheme.ApplyLabel(topicsLabel, true, 11);
        topicsLabel.AddThemeColorOverride("font_color", GameTheme.Brass);
        topicColumn.AddChild(topicsLabel);
        // The order of these calls sets the order of the buttons in the column, and each call also
        // registers its button in _topicButtons.
        AddTopicButton(topicColumn, AdvisorTopic.Overview, "ADVISOR_TOPIC_OVERVIEW");
        AddTopicButton(topicColumn, AdvisorTopic.ScenarioObjectives, "ADVISOR_TOPIC_SCENARIO");
        AddTopicButton(topicColumn, AdvisorTopic.CompanyFinance, "ADVISOR_TOPIC_FINANCE");
        AddTopicButton(topicColumn, AdvisorTopic.NewRoutes, "ADVISOR_TOPIC_ROUTES");
        AddTopicButton(topicColumn, AdvisorTopic.ServiceOptimisation, "ADVISOR_TOPIC_SERVICES");
        AddTopicButton(topicColumn, AdvisorTopic.Contracts, "ADVISOR_TOPIC_CONTRACTS");
        AddTopicButton(topicColumn, AdvisorTopic.Auctions, "ADVISOR_TOPIC_AUCTIONS");
        AddTopicButton(topicColumn, AdvisorTopic.ShareOpportunities, "ADVISOR_TOPIC_SHARES");

        var reportPanel = new PanelContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        reportPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(
            GameTheme.SurfaceInset, new Color("#354149"), radius: 6));
        content.AddChild(reportPanel);
        var reportMargin = new MarginContainer();
        reportMargin.AddThemeConstantOverride("margin_left", 18);
        reportMargin.AddThemeConstantOverride("margin_top", 16);
        reportMargin.AddThemeConstantOverride("margin_right", 18);
        reportMargin.AddThemeConstantOverride("margin_bottom", 16);
        reportPanel.AddChild(reportMargin);
        var reportRoot = new VBoxContainer();
        reportRoot.AddThemeConstantOverride("separation", 10);
        reportMargin.AddChild(reportRoot);

        _reportTitle = new Label();
        GameTheme.ApplyLabel(_reportTitle, false, 21);
        _reportTitle.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        reportRoot.AddChild(_reportTitle);
        // The minimum height keeps the separator from jumping up when the summary is short or
        // empty.
        _summary = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(0, 48) };
        GameTheme.ApplyLabel(_summary, true, 13);
        reportRoot.AddChild(_summary);
        reportRoot.AddChild(new HSeparator());

        // Only the recommendations scroll, so the report title and summary stay in place above a
        // long list.
        var scrollContainer = new ScrollContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        reportRoot.AddChild(scrollContainer);
        _recommendations = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _recommendations.AddThemeConstantOverride("separation", 9);
        scrollContainer.AddChild(_recommendations);
    }

    private void AddTopicButton(VBoxContainer parent, AdvisorTopic topic, string textKey)
    {
        var button = new Button
        {
            Text = GameLocalization.Text(textKey),
            ToggleMode = true,
            Alignment = HorizontalAlignment.Left,
            CustomMinimumSize = new Vector2(0, 38)
        };
        GameTheme.ApplyButton(button);
        // The lambda captures this button's topic; pressing sets it and refreshes, and
        // RefreshReport then decides which buttons stay pressed.
        button.Pressed += () =>
        {
            _topic = topic;
            RefreshReport();
        };
        parent.AddChild(button);
        // Indexer assignment, so registering a topic twice keeps only the later button in the map,
        // although both stay in the column.
        _topicButtons[topic] = button;
    }

    private void RefreshReport()
    {
        // Besides checking for null, the pattern unwraps the nullable Guid into playerId.
        if (_state is null || _playerId is not { } playerId)
            return;

        var report = StrategicAdvisor.Build(_state, playerId, _topic);
        _reportTitle!.Text = GameLocalization.DomainText(report.Title);
        _summary!.Text = GameLocalization.DomainText(report.Summary);

        // QueueFree deletes the old cards at the end of the frame, so they stay children briefly
        // while the new cards are appended after them.
        foreach (Node child in _recommendations!.GetChildren())
            child.QueueFree();

        foreach (var recommendation in report.Recommendations)
            _recommendations.AddChild(CreateRecommendation(recommendation));

        // Toggle mode alone could leave several buttons pressed or let the current one be
        // unpressed; this loop presses and accent-styles only the button whose key equals _topic,
        // and presses none if the topic has no button.
        foreach (var entry in _topicButtons)
        {
            entry.Value.ButtonPressed = entry.Key == _topic;
            if (entry.Value.ButtonPressed)
                GameTheme.ApplyAccentButton(entry.Value);
            else
                GameTheme.ApplyButton(entry.Value);
        }
    }

    private static Control CreateRecommendation(AdvisorRecommendation recommendation)
    {
        // Picks one colour per priority for both the card border and the priority label; any value
        // not listed, such as a priority added later, falls through to the fixed green default.
        var priorityColor = recommendation.Priority switch
        {
            AdvisorPriority.Urgent => GameTheme.Danger,
            AdvisorPriority.High => new Color("#F29A5B"),
            AdvisorPriority.Opportunity => GameTheme.BrassBright,
            _ => new Color("#74D99F")
        };
        var cardPanel = new PanelContainer();
        cardPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(
            GameTheme.SurfaceRaised, priorityColor, radius: 5));
        var content = new MarginContainer();
        content.AddThemeConstantOverride("margin_left", 13);
        content.AddThemeConstantOverride("margin_top", 11);
        content.AddThemeConstantOverride("margin_right", 13);
        content.AddThemeConstantOverride("margin_bottom", 11);
        cardPanel.AddChild(content);
        var layout = new VBoxContainer();
        layout.AddThemeConstantOverride("separation", 5);
        content.AddChild(layout);
        // The label key comes from the enum name, e.g. Urgent gives "ADVISOR_PRIORITY_URGENT",
        // so renaming a priority needs a matching localisation key.
        var label = new Label
        {
            Text = GameLocalization.Text($"ADVISOR_PRIORITY_{recommendation.Priority.ToString().ToUpperInvariant()}")
        };
        GameTheme.ApplyLabel(label, false, 10);
        label.AddThemeColorOverride("font_color", priorityColor);
        layout.AddChild(label);
        // Title, detail and evidence go through DomainText, while the priority label uses Text
        // with a key built from the enum name.
        var title = new Label { Text = GameLocalization.DomainText(recommendation.Title), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(title, false, 16);
        layout.AddChild(title);
        var detail = new Label { Text = GameLocalization.DomainText(recommendation.Detail), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(detail, false, 13);
        layout.AddChild(detail);
        var evidence = new Label { Text = GameLocalization.DomainText(recommendation.Evidence), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        // Evidence gets the smallest font on the card, below the detail text.
        GameTheme.ApplyLabel(evidence, true, 11);
        layout.AddChild(evidence);
        return cardPanel;
    }
}
