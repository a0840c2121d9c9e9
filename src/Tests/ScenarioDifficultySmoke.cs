/*
 * Smoke test for the scenario rival-difficulty selector in Main, driven through reflection on its
 * private fields and methods. It builds the selector, then for each start mode sets the private
 * mode field, refreshes the selector for a loaded scenario, and checks both the selected id and
 * what the apply step returns. UpdateScenarioAiDifficulty is called after every mode or selection
 * change so that the apply step reads a fresh selection. Any failed check throws, logs the error
 * and quits with code 1; success prints a marker and quits with 0.
 */
using System;
using System.Linq;
using Godot;
using ValteBex.Economy;
using ValteBex.Scenarios;
using ValteBex.UI;

namespace ValteBex.Tests;

public partial class ScenarioDifficultySmoke : Node
{
	public override void _Ready()
	{
		var main = new Main();
		try {
			// Modes are switched by parsing names into this field's own enum type, so each mode
			// string must match one of its member names.
			var modeField = typeof(Main).GetField("_selectedStartGameMode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
			var box = new VBoxContainer(); AddChild(box);
			Call("BuildScenarioAiDifficulty", box);
			var select = (OptionButton)typeof(Main).GetField("_scenarioAiLevel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(main)!;
			var level = (VBoxContainer)typeof(Main).GetField("_scenarioAiLevelPanel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(main)!;
			var s = GameScenarioJson.Load(ProjectSettings.GlobalizePath("res://Scenarios/24-last-harbour.json"));
			// The selector holds one entry per difficulty plus one Custom entry, whose id is -1001
			// as the mixed-scenario check below shows.
			if (select.ItemCount != Enum.GetValues<AiDifficulty>().Length + 1) throw new Exception("Unexpected level choices.");
			if (level.GetChildCount() != 2 || level.GetChild(1) is not HBoxContainer row || row.GetChildCount() != 2) throw new Exception("Level selector and customise action are not in the compact rival panel.");
			foreach (string mode in new[] { "Scenario", "Campaign" }) {
				modeField.SetValue(main, Enum.Parse(modeField.FieldType, mode));
				Call("UpdateScenarioAiDifficulty", s);
				var authored = s.Players.AiOpponents.Select(p => p.Difficulty).Distinct().ToList();
				// The expected default is the shared difficulty when every authored opponent
				// agrees, otherwise Custom (-1001); for example, opponents authored at two
				// different levels give two distinct values and must select -1001.
				if (select.GetSelectedId() != (authored.Count == 1 ? (int)authored[0] : -1001)) throw new Exception("Wrong authored default: " + mode + ".");
				foreach (var difficulty in Enum.GetValues<AiDifficulty>()) {
					select.Select(select.GetItemIndex((int)difficulty));
					Call("UpdateScenarioAiDifficulty", s);
					// After choosing a level, every opponent in the returned scenario must carry
					// exactly that level.
					var applied = (GameScenario)Call("ApplySelectedScenarioAiDifficulty", s);
					if (!level.Visible || applied.Players.AiOpponents.Any(p => p.Difficulty != difficulty)) throw new Exception($"Selection failed: {mode}/{difficulty}.");
				}
			}
			// Under Custom the apply step must hand back the very same scenario object, so the
			// authored mixture is left untouched.
			modeField.SetValue(main, Enum.Parse(modeField.FieldType, "Scenario")); var mixed = GameScenarioJson.Load(ProjectSettings.GlobalizePath("res://Scenarios/04-coal-country.json")); Call("UpdateScenarioAiDifficulty", mixed); if (select.GetSelectedId() != -1001) throw new Exception("Mixed authored levels did not default to Custom."); if (!ReferenceEquals(mixed, Call("ApplySelectedScenarioAiDifficulty", mixed))) throw new Exception("Custom changed the authored level mixture.");
			modeField.SetValue(main, Enum.Parse(modeField.FieldType, "Campaign")); var tutorial = GameScenarioJson.Load(ProjectSettings.GlobalizePath("res://Scenarios/01-shares-and-control-tutorial.json")); Call("UpdateScenarioAiDifficulty", tutorial); if (level.Visible || !ReferenceEquals(tutorial, Call("ApplySelectedScenarioAiDifficulty", tutorial))) throw new Exception("Campaign tutorial exposed or applied rival controls.");
			// In these modes the rival panel must stay hidden and the apply step must return the
			// input scenario unchanged.
			foreach (var fixedMode in new[] { "Tutorial", "GameOfTheDay", "IronRoad" }) {
				modeField.SetValue(main, Enum.Parse(modeField.FieldType, fixedMode));
				Call("UpdateScenarioAiDifficulty", s);
				if (level.Visible || !ReferenceEquals(s, Call("ApplySelectedScenarioAiDifficulty", s))) throw new Exception("Fixed mode changed: " + fixedMode + ".");
			}
			GD.Print("SCENARIO_DIFFICULTY_SMOKE: PASS (five levels plus customisation, authored default, compact layout, tutorials fixed)"); GetTree().Quit(0);
		} catch (Exception e) { GD.PushError(e.ToString()); GetTree().Quit(1); } finally { main.Free(); }

		// Invokes a private instance method of Main on the test instance; a missing method or null
		// result surfaces as an exception caught above.
		object Call(string name, params object[] a) => typeof(Main).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(main, a)!;
	}
}
