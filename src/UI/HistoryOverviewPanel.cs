/*
 * Builds a Godot window that charts the game's recorded financial history: player net worth,
 * company share prices and company footprint (lines, trains, services), with controls for choosing
 * companies and for combining or splitting the footprint series. Open stores the GameState, shows
 * the window and calls Refresh. Refresh throws away every child of the content box and rebuilds
 * all charts and controls from the state and the selection fields. The checkbox and company
 * buttons change _combineCompanies or _enabledCompanyIds and then call Refresh again. _Ready must
 * run first, because Refresh relies on _content, which _Ready creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using static Godot.Control;

namespace ValteBex.UI;

public partial class HistoryOverviewPanel : Window
{
    private static readonly Vector2I PreferredSize = new(1020, 740);
    private static readonly Vector2I MinimumPanelSize = new(560, 380);
    /// <summary>
    /// Ids of the companies the chart shows. The footprint and share price charts draw only these,
    /// while the buttons list every company.
    /// </summary>
    private readonly HashSet<Guid> _enabledCompanyIds = [];
    /// <summary>
    /// Every company id seen so far. A company is enabled automatically only the first time it
    /// shows up, so a company the user turned off stays off on later refreshes.
    /// </summary>
    private readonly HashSet<Guid> _knownCompanyIds = [];
    private GameState? _state;
    private VBoxContainer? _content;
    /// <summary>
    /// The footprint chart starts in combined mode, with three totals rather than three series per
    /// company.
    /// </summary>
    private bool _combineCompanies = true;

    public override void _Ready()
    {
        Title = GameLocalization.Text("History");
        Size = PreferredSize;
        MinSize = MinimumPanelSize;
        Visible = false;
        Transient = true;
        Exclusive = false;
        Unresizable = false;
        // Closing hides the window instead of freeing it, so the same panel can be opened again
        // with Open.
        CloseRequested += Hide;

        var root = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        root.AddThemeConstantOverride("margin_left", 12);
        root.AddThemeConstantOverride("margin_top", 12);
        root.AddThemeConstantOverride("margin_right", 12);
        root.AddThemeConstantOverride("margin_bottom", 12);
        AddChild(root);
        // The anchor preset is applied after AddChild so the margin container fills the window.
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        _content = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _content.AddThemeConstantOverride("separation", 10);
        root.AddChild(_content);
    }

    public void Shutdown()
    {
        SetProcess(false);
        SetPhysicsProcess(false);
    }

    public void Open(GameState state)
    {
        // The state is stored before the rebuild because Refresh returns at once while _state is
        // null.
        _state = state;
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        Refresh();
    }

    public void RefreshView()
    {
        // A hidden panel is not rebuilt, since Open calls Refresh anyway when it is next shown.
        if (Visible)
            Refresh();
    }

    private void Refresh()
    {
        if (_state == null)
            return;

        Title = GameLocalization.Text("History");
        // Each refresh rebuilds the content from scratch rather than updating it. Freeing is only
        // queued, so a toggle handler can call Refresh while its own button is among the children
        // being freed.
        ClearChildren(_content!);
        // The selection is synced before anything is built, so the charts and buttons all use the
        // same, current set of companies.
        SyncCompanySelection();
        _content!.AddChild(CreateTitleLabel("History"));
        _content.AddChild(CreatePlayerNetWorthChart());
        _content.AddChild(CreateSharePriceChart());
        _content.AddChild(CreateCompanyFootprintChart());
        _content.AddChild(CreateCompanyFootprintControls());
    }

    private FinancialHistoryChart CreatePlayerNetWorthChart()
    {
        var chart = CreateChart(240);
        // Players are ranked by current net worth (highest first, ties by name), and colours
        // follow that rank. A player's colour can therefore change when the ranking changes, and a
        // seventh player reuses the first colour.
        var players = _state!.Players.OrderByDescending(_state.CalculatePlayerNetWorth).ThenBy(player => player.Name).ToList();
        chart.SetSeries(
            GameLocalization.Text("HISTORY_PLAYER_NET_WORTH"),
            players.Select((player, index) => new FinancialHistoryChart.SeriesData(
                GameLocalization.DomainText(player.Name),
                _state.FinancialHistory.Where(sample => sample.PlayerNetWorthById.ContainsKey(player.Id)).Select(sample => sample.PlayerNetWorthById[player.Id]),
                GetSeriesColor(index))),
            true
        );
        return chart;
    }

    private FinancialHistoryChart CreateCompanyFootprintChart()
    {
        // Split mode gets a taller chart (300 instead of 240) because it draws three series per
        // company.
        var chart = CreateChart(_combineCompanies ? 240 : 300);
        // Only enabled companies are used, in alphabetical order. In split mode this order decides
        // each company's colour.
        var companies = _state!.Companies.Where(company => _enabledCompanyIds.Contains(company.Id)).OrderBy(company => company.Name).ToList();
        var series = _combineCompanies
            ? CreateCombinedCompanyFootprintSeries(companies)
            : CreateSeparatedCompanyFootprintSeries(companies);
        chart.SetSeries(
            GameLocalization.Text(_combineCompanies ? "HISTORY_COMPANY_FOOTPRINT" : "HISTORY_COMPANY_FOOTPRINT_BY_COMPANY"),
            series,
            false
        );
        return chart;
    }

    private FinancialHistoryChart CreateSharePriceChart()
    {
        var chart = CreateChart(220);
        var companies = _state!.Companies.Where(company => _enabledCompanyIds.Contains(company.Id)).OrderBy(company => company.Name).ToList();
        chart.SetSeries(
            GameLocalization.Text("HISTORY_SHARE_PRICES"),
            companies.Select(company => new FinancialHistoryChart.SeriesData(
                GameLocalization.DomainText(company.Name),
                _state.FinancialHistory.Where(sample => sample.CompanyUnitPriceById.ContainsKey(company.Id)).Select(sample => sample.CompanyUnitPriceById[company.Id]),
                GetCompanyColor(company.Color))),
            true
        );
        return chart;
    }

    private IEnumerable<FinancialHistoryChart.SeriesData> CreateCombinedCompanyFootprintSeries(List<Company> selectedCompanies)
    {
        var selectedIds = selectedCompanies.Select(company => company.Id).ToHashSet();
        return new[]
        {
            new FinancialHistoryChart.SeriesData(
                GameLocalization.Text("Lines"),
                _state!.FinancialHistory.Select(sample => SumSelected(sample.CompanyTrackLineCountById, selectedIds)),
                new Color(0.48f, 0.72f, 1.0f, 1)),
            new FinancialHistoryChart.SeriesData(
                GameLocalization.Text("Trains"),
                _state.FinancialHistory.Select(sample => SumSelected(sample.CompanyTrainCountById, selectedIds)),
                new Color(1.0f, 0.78f, 0.32f, 1)),
            new FinancialHistoryChart.SeriesData(
                GameLocalization.Text("Services"),
                _state.FinancialHistory.Select(sample => SumSelected(sample.CompanyServiceCountById, selectedIds)),
                new Color(0.55f, 0.9f, 0.58f, 1))
        };
    }

    private IEnumerable<FinancialHistoryChart.SeriesData> CreateSeparatedCompanyFootprintSeries(List<Company> selectedCompanies)
    {
        // Each company gives three series that share one palette colour, lightened for trains and
        // darkened for services. Two companies therefore give six series. The iterator is lazy, so
        // nothing is produced until the chart enumerates it.
        foreach (var (company, index) in selectedCompanies.Select((company, index) => (Company: company, Index: index)))
        {
            var seriesColor = GetSeriesColor(index);
            var name = GameLocalization.DomainText(company.Name);
            yield return new FinancialHistoryChart.SeriesData(
                $"{name} {GameLocalization.Text("Lines")}",
                _state!.FinancialHistory.Select(sample => GetSampleValue(sample.CompanyTrackLineCountById, company.Id)),
                seriesColor);
            yield return new FinancialHistoryChart.SeriesData(
                $"{name} {GameLocalization.Text("Trains")}",
                _state.FinancialHistory.Select(sample => GetSampleValue(sample.CompanyTrainCountById, company.Id)),
                seriesColor.Lightened(0.22f));
            yield return new FinancialHistoryChart.SeriesData(
                $"{name} {GameLocalization.Text("Services")}",
                _state.FinancialHistory.Select(sample => GetSampleValue(sample.CompanyServiceCountById, company.Id)),
                seriesColor.Darkened(0.2f));
        }
    }

    private Control CreateCompanyFootprintControls()
    {
        var panel = new PanelContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        panel.AddThemeStyleboxOverride("panel", CreatePanelStyle());

        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        panel.AddChild(margin);

        var content = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        content.AddThemeConstantOverride("separation", 8);
        margin.AddChild(content);

        var combine = new CheckBox
        {
            Text = GameLocalization.Text("Combine companies"),
            ButtonPressed = _combineCompanies,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin
        };
        // The checkbox stores the new mode and rebuilds. The rebuilt checkbox takes its checked
        // state back from _combineCompanies.
        combine.Toggled += pressed =>
        {
            _combineCompanies = pressed;
            Refresh();
        };
        content.AddChild(combine);

        var companyOptions = new HFlowContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        companyOptions.AddThemeConstantOverride("h_separation", 6);
        companyOptions.AddThemeConstantOverride("v_separation", 6);
        content.AddChild(companyOptions);

        // Buttons are created for every company, sorted by name, whether or not it is enabled.
        // Their pressed state comes from the current selection.
        foreach (var company in _state!.Companies.OrderBy(company => company.Name))
        {
            var companyButton = new Button
            {
                Text = GameLocalization.DomainText(company.Name),
                ToggleMode = true,
                ButtonPressed = _enabledCompanyIds.Contains(company.Id),
                CustomMinimumSize = new Vector2(112, 30)
            };
            companyButton.AddThemeStyleboxOverride("normal", CreateCompanyButtonStyle(company.Color, false, false));
            companyButton.AddThemeStyleboxOverride("hover", CreateCompanyButtonStyle(company.Color, false, true));
            companyButton.AddThemeStyleboxOverride("pressed", CreateCompanyButtonStyle(company.Color, true, false));
            // Each handler captures its own company. It adds or removes the id, and the rebuild
            // then redraws the charts with the new selection.
            companyButton.Toggled += pressed =>
            {
                if (pressed)
                    _enabledCompanyIds.Add(company.Id);
                else
                    _enabledCompanyIds.Remove(company.Id);
                Refresh();
            };
            companyOptions.AddChild(companyButton);
        }

        return panel;
    }

    private void SyncCompanySelection()
    {
        if (_state == null)
            return;

        var companyIds = _state.Companies.Select(company => company.Id).ToHashSet();
        // Ids of companies that no longer exist in the state are dropped from both sets, so
        // neither set grows with stale entries.
        _enabledCompanyIds.RemoveWhere(companyId => !companyIds.Contains(companyId));
        _knownCompanyIds.RemoveWhere(companyId => !companyIds.Contains(companyId));
        foreach (var companyId in companyIds)
        {
            // HashSet.Add returns true only for an id not yet known. For example, a company
            // founded since the last refresh is enabled here, while a known company the user
            // deselected is left alone.
            if (_knownCompanyIds.Add(companyId))
                _enabledCompanyIds.Add(companyId);
        }
    }

    private static decimal SumSelected(Dictionary<Guid, decimal> values, HashSet<Guid> selectedIds)
    {
        // The sum is 0 when nothing matches, and selected ids missing from the sample add nothing.
        return values.Where(pair => selectedIds.Contains(pair.Key)).Sum(pair => pair.Value);
    }

    private static decimal GetSampleValue(Dictionary<Guid, decimal> values, Guid companyId)
    {
        // A missing id yields 0 instead of throwing, which keeps a series aligned with the sample
        // list.
        return values.TryGetValue(companyId, out var value) ? value : 0m;
    }

    private static FinancialHistoryChart CreateChart(float height)
    {
        return new FinancialHistoryChart
        {
            CustomMinimumSize = new Vector2(480, height),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
    }

    private static Color GetSeriesColor(int index)
    {
        Color[] colors =
        {
            new(0.48f, 0.72f, 1.0f, 1),
            new(1.0f, 0.78f, 0.32f, 1),
            new(0.55f, 0.9f, 0.58f, 1),
            new(0.95f, 0.5f, 0.95f, 1),
            new(0.45f, 0.9f, 0.95f, 1),
            new(1.0f, 0.55f, 0.42f, 1)
        };
        // The index wraps around the six colours. For example, index 7 gives 7 % 6 = 1, the second
        // colour.
        return colors[index % colors.Length];
    }

    private static StyleBoxFlat CreatePanelStyle()
    {
        return GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, 6, 1);
    }

    private static Color GetCompanyColor(string color)
    {
        return GameTheme.CompanyColor(color);
    }

    /// <summary>
    /// A company toggle in its own colour: a selected company is tinted and outlined in full
    /// colour, an unselected one keeps only a dim colour edge, and hover brightens the border.
    /// </summary>
    private static StyleBoxFlat CreateCompanyButtonStyle(string color, bool selected, bool hover)
    {
        Color companyColor = GetCompanyColor(color);
        // Selection outranks hover. The pressed style is built with hover false, so a selected
        // button looks the same hovered or not.
        Color background = selected ? GameTheme.SurfaceSelected.Lerp(companyColor, 0.28f) : hover ? new Color("#222B31") : GameTheme.SurfaceRaised;
        // An unselected, non-hovered button keeps the company colour at alpha 0.45 on its border,
        // and hover blends the colour 20% toward the text colour.
        Color border = selected ? companyColor : hover ? companyColor.Lerp(GameTheme.Text, 0.2f) : new Color(companyColor, 0.45f);
        // A selected button also gets a 2-pixel border instead of 1.
        StyleBoxFlat style = GameTheme.Panel(background, border, 4, selected ? 2 : 1);
        style.ContentMarginLeft = 8;
        style.ContentMarginRight = 8;
        return style;
    }

    private static Label CreateTitleLabel(string text)
    {
        var label = new Label
        {
            Text = GameLocalization.DomainText(text),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        label.AddThemeFontSizeOverride("font_size", 18);
        label.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        return label;
    }

    private static void ClearChildren(Node node)
    {
        // Every child of the given node is queued for freeing. The node itself is kept.
        foreach (Node child in node.GetChildren())
            child.QueueFree();
    }
}
