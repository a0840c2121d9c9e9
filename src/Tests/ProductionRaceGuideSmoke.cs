/*
 * Loads the scenario 24 JSON and the last-harbour map, starts a game as "Surveyor", and renders a
 * ScenarioGuidePanel from the resulting state. After two frames it checks that the panel is
 * visible and that its single RichTextLabel names Martha, shows 0/12 and mentions the shared
 * charter. It then writes 7 exports for the second company and refreshes, to check live progress,
 * size fit and that the panel hides when the third argument is false. Exit code 0 means pass and 1
 * means any exception.
 */
using Godot;
using ValteBex.Core;
using ValteBex.UI;
using ValteBex.Scenarios;
using ValteBex.World;
using System;
using System.Linq;

namespace ValteBex.Tests;

public partial class ProductionRaceGuideSmoke : Node
{
    public override async void _Ready()
    {
        try
        {
            GameScenario scenario = GameScenarioJson.FromJson(Godot.FileAccess.GetFileAsString("res://Scenarios/24-last-harbour.json"));
            ValteBex.World.World map = WorldMapJson.FromJson(Godot.FileAccess.GetFileAsString("res://Maps/last-harbour.json"));
            Simulation simulation = new();
            simulation.StartNewGame(map, "Surveyor", scenario);
            ScenarioGuidePanel panel = new();
            AddChild(panel);
            panel.RefreshView(simulation.State, null, true, TutorialInputMode.MouseAndKeyboard);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Single throws unless exactly one RichTextLabel exists, searched recursively and
            // including children the panel did not give an owner.
            RichTextLabel label = panel.FindChildren("*", "RichTextLabel", true, false).OfType<RichTextLabel>().Single();
            if (!panel.Visible || !label.Text.Contains("Martha") || !label.Text.Contains("0/12") || !label.Text.Contains("SAME charter"))
            {
                throw new InvalidOperationException("Missing live race presentation: " + label.Text);
            }
            // Writing straight into the state's export map with 7 out of a 12 target stands in for
            // deliveries without running the simulation.
            simulation.State.ProductionRace.ExportsByCompany[simulation.State.Companies[1].Id] = 7;
            panel.RefreshView(simulation.State, null, true, TutorialInputMode.MouseAndKeyboard);
            // No frame is awaited here, so RefreshView must rewrite the label text synchronously.
            if (!label.Text.Contains("7/12"))
            {
                throw new InvalidOperationException("Rival progress did not refresh.");
            }
            if (panel.Size.X < 350 || panel.Size.Y < label.Size.Y)
            {
                throw new InvalidOperationException("Race panel did not fit its content.");
            }
            // Passing false as the third argument is the case the failure message calls menus, and
            // the panel must hide in it.
            panel.RefreshView(simulation.State, null, false, TutorialInputMode.MouseAndKeyboard);
            if (panel.Visible)
            {
                throw new InvalidOperationException("Panel remains visible in menus.");
            }
            GD.Print("PRODUCTION_RACE_GUIDE_SMOKE: PASS (both rivals, live exports, layout and menu visibility)");
            GetTree().Quit(0);
        }
        catch (Exception error)
        {
            GD.PushError(error.ToString());
            GetTree().Quit(1);
        }
    }
}
