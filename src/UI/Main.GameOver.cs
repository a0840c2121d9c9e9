using System;
using System.Linq;
using System.Text;
using Godot;
using ValteBex.Economy;
using ValteBex.Scores;

namespace ValteBex.UI;

public partial class Main
{
    /// <summary>
    /// Shows the results once the game is over. It can be called again from the Results button, so
    /// any overlay or inspection bar already shown is replaced rather than stacked. The campaign
    /// node outcome and the score are recorded here; both are guarded, so a second call records
    /// nothing more.
    /// </summary>
    private void ShowGameOverOverlay()
    {
        _gameOverShown = true;
        HideGameOverOverlay();
        HideFinishedGameInspectionControls();
        HideTransientPanelsForGameOver();
        SetTimeScale(0d);
        RecordCampaignNodeOutcome();
        RecordCompletedGameScore();

        Player? human = GetHumanPlayer();
        bool humanBankrupt = human?.IsBankrupt == true;
        Player? winner = _simulation.State.WinningPlayerId is { } winnerId
            ? _simulation.State.Players.FirstOrDefault(player => player.Id == winnerId)
            : null;

        // Full-screen overlay that stops the mouse, like the legacy upgrade overlay, so the map
        // cannot be clicked behind the results. It sits just below that overlay's ZIndex.
        var overlay = new Control
        {
            Name = "GameOverOverlay",
            MouseFilter = Control.MouseFilterEnum.Stop,
            ZIndex = 260
        };
        overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(overlay);
        _gameOverOverlay = overlay;

        var dim = new ColorRect
        {
            Color = new Color(0f, 0f, 0f, 0.6f),
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        dim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        overlay.AddChild(dim);

        var centre = new CenterContainer();
        centre.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        overlay.AddChild(centre);

        var panel = new PanelContainer { CustomMinimumSize = new Vector2(800f, 0f) };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#111519"), GameTheme.Brass, 8, 1));
        centre.AddChild(panel);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 24);
        margin.AddThemeConstantOverride("margin_top", 22);
        margin.AddThemeConstantOverride("margin_right", 24);
        margin.AddThemeConstantOverride("margin_bottom", 22);
        panel.AddChild(margin);

        var box = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 14);
        margin.AddChild(box);

        // The human's own result leads; with no human (spectator games) the winner is named.
        var title = new Label
        {
            Text = humanBankrupt
                ? "Bankrupt"
                : human is not null && winner?.Id == human.Id
                    ? "Victory"
                    : winner is not null
                        ? $"{winner.Name} wins"
                        : "Game Over",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        GameTheme.ApplyDisplayFont(title, 30);
        title.AddThemeColorOverride("font_color", humanBankrupt ? GameTheme.Danger : GameTheme.BrassBright);
        box.AddChild(title);

        box.AddChild(CreateLegacyGameOverSummary(humanBankrupt));

        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        actions.AddThemeConstantOverride("separation", 8);
        box.AddChild(actions);

        // Inspecting keeps the finished map on screen; the Results button in the player strip and
        // the inspection bar both bring this overlay back.
        Button inspectButton = CreateGameOverButton("Inspect Map");
        inspectButton.TooltipText = "INSPECT MAP\nClose the results and look over the final railway.";
        inspectButton.Pressed += () =>
        {
            HideGameOverOverlay();
            ShowFinishedGameInspectionControls();
        };
        actions.AddChild(inspectButton);

        Button menuButton = CreateGameOverButton("Main Menu");
        menuButton.Pressed += ReturnToStartMenu;

        // An Iron Road run that goes on after this node returns to its route map. The outcome was
        // recorded above, so IsFailed and IsComplete already include this node.
        if (_campaignRun is { IsFailed: false, IsComplete: false } && _simulation.State.IsRoguelikeCampaign)
        {
            actions.AddChild(menuButton);
            Button continueButton = CreateGameOverButton("Continue Iron Road");
            GameTheme.ApplyAccentButton(continueButton);
            continueButton.Pressed += () =>
            {
                HideGameOverOverlay();
                HideFinishedGameInspectionControls();
                ShowCampaignMap();
            };
            actions.AddChild(continueButton);
        }
        else
        {
            GameTheme.ApplyAccentButton(menuButton);
            actions.AddChild(menuButton);
        }
    }

    /// <summary>
    /// The field is cleared even when the node was already freed elsewhere, so no stale reference
    /// is kept. Safe to call when no overlay exists.
    /// </summary>
    private void HideGameOverOverlay()
    {
        if (_gameOverOverlay is not null && GodotObject.IsInstanceValid(_gameOverOverlay))
        {
            _gameOverOverlay.QueueFree();
        }

        _gameOverOverlay = null!;
    }

    /// <summary>
    /// A small bar at the bottom of the map while the finished game is being inspected, with the
    /// way back to the results and to the menu.
    /// </summary>
    private void ShowFinishedGameInspectionControls()
    {
        HideFinishedGameInspectionControls();
        var bar = new PanelContainer
        {
            Name = "FinishedGameInspectionControls",
            MouseFilter = Control.MouseFilterEnum.Stop,
            ZIndex = 150
        };
        bar.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color(0.045f, 0.055f, 0.065f, 0.97f), GameTheme.Brass, 6, 1));
        AddChild(bar);
        bar.SetAnchorsPreset(Control.LayoutPreset.CenterBottom, false);
        // A bar 560 px wide and 52 px tall, 12 px above the bottom edge.
        bar.OffsetLeft = -280f;
        bar.OffsetTop = -64f;
        bar.OffsetRight = 280f;
        bar.OffsetBottom = -12f;
        _finishedGameInspectionControls = bar;

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_top", 6);
        margin.AddThemeConstantOverride("margin_right", 8);
        margin.AddThemeConstantOverride("margin_bottom", 6);
        bar.AddChild(margin);

        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 8);
        margin.AddChild(row);

        var label = new Label
        {
            Text = "Game over - inspecting the final map.",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center
        };
        GameTheme.ApplyLabel(label, accent: true, fontSize: 13);
        row.AddChild(label);

        var resultsButton = new Button { Text = "Results", CustomMinimumSize = new Vector2(92f, 34f) };
        GameTheme.ApplyAccentButton(resultsButton);
        resultsButton.Pressed += ShowGameOverOverlay;
        row.AddChild(resultsButton);

        var menuButton = new Button { Text = "Main Menu", CustomMinimumSize = new Vector2(92f, 34f) };
        GameTheme.ApplyButton(menuButton);
        menuButton.Pressed += ReturnToStartMenu;
        row.AddChild(menuButton);
    }

    private void HideFinishedGameInspectionControls()
    {
        if (_finishedGameInspectionControls is not null && GodotObject.IsInstanceValid(_finishedGameInspectionControls))
        {
            _finishedGameInspectionControls.QueueFree();
        }

        _finishedGameInspectionControls = null!;
    }

    /// <summary>
    /// A plain themed button; callers set its size, font and accent afterwards.
    /// </summary>
    private Button CreateGameOverButton(string text)
    {
        var button = new Button
        {
            Text = text,
            CustomMinimumSize = new Vector2(150f, 40f)
        };
        GameTheme.ApplyButton(button);
        return button;
    }

    /// <summary>
    /// BBCode results: why the game ended, the final standings by net worth, and the human's score.
    /// The score follows RecordCompletedGameScore: a lost replayable scenario scores 0, and an
    /// Iron Road node shows the funds banked into the run instead.
    /// </summary>
    private string BuildGameOverText()
    {
        var state = _simulation.State;
        var text = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(state.GameOverReason))
        {
            text.AppendLine(state.GameOverReason);
        }

        Player? human = GetHumanPlayer();
        if (human?.IsBankrupt == true)
        {
            text.AppendLine("[color=#FF755F]You are bankrupt and out of the game.[/color]");
        }

        text.AppendLine();
        text.AppendLine("[b]Final standings[/b]");
        int rank = 0;
        foreach (var (player, netWorth) in state.Players
                     .Select(player => (player, netWorth: state.CalculatePlayerNetWorth(player)))
                     .OrderByDescending(item => item.netWorth))
        {
            rank++;
            string marks = (player.Id == state.WinningPlayerId ? " - winner" : "")
                + (player.IsBankrupt ? " - bankrupt" : "");
            text.AppendLine($"{rank}. {player.Name}: {netWorth:C0}{marks}");
        }

        if (human is null)
        {
            return text.ToString().TrimEnd();
        }

        text.AppendLine();
        if (string.Equals(_currentScoreMode, "Iron Road", StringComparison.OrdinalIgnoreCase) && _campaignRun is not null)
        {
            text.AppendLine($"[b]Banked into the Rail Fund:[/b] {_lastCampaignBanked:C0}  (Rail Fund {_campaignRun.BankedFunds:C0})");
            return text.ToString().TrimEnd();
        }

        var score = GameScoreCalculator.Calculate(state, human);
        bool lostReplayScenario = _currentReplayScenario is not null
            && _currentScoreMode is "Scenario" or "Campaign"
            && state.WinningPlayerId != human.Id;
        text.AppendLine(lostReplayScenario
            ? "[b]Score:[/b] 0 (the scenario was not won)"
            : $"[b]Score:[/b] {score.Score:N0}  (net worth {score.RawNetWorth:C0} x {score.TotalMultiplier:0.00})");
        return text.ToString().TrimEnd();
    }
}
