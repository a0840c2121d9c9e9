/*
 * Sorts dispatch log messages into telemetry kinds for rival activity, and runs the
 * rival-difficulty picker shown before scenario and campaign starts. BuildScenarioAiDifficulty
 * creates the option list, a customise button and a configuration panel.
 * UpdateScenarioAiDifficulty syncs the picker whenever the chosen scenario changes, and
 * ApplySelectedScenarioAiDifficulty turns the picker's state into an adjusted scenario. Opponent
 * lists confirmed in the panel are kept per scenario id in _scenarioAiConfigurations and take
 * precedence over a single level. Tutorial missions are left out at every step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Diagnostics;
using ValteBex.Economy;
using ValteBex.Scenarios;

namespace ValteBex.UI;

public partial class Main
{
    private void RecordDispatchTelemetry(DispatchLogEntry entry, string exposure)
    {
        string message = entry.Message;
        // The company is the first one not presided over by the human player whose name starts the
        // message, using a case-sensitive ordinal match.
        var company = _simulation.State.Companies.FirstOrDefault(c => c.PresidentId != GetHumanPlayer()?.Id && message.StartsWith(c.Name, StringComparison.Ordinal));
        // The tests run in order and the first match wins; only the "is now available from" test
        // works without a company. For example, a rival message containing "bought", a train type
        // name and "connected" becomes competitor_bought_train. "built" is matched
        // case-sensitively, but "station" is not.
        string intelligenceKind = message.Contains("is now available from", StringComparison.Ordinal) ? "new_train_available" :
            company is not null && message.Contains("bought", StringComparison.Ordinal) && _simulation.State.TrainTypes.Values.Any(t => message.Contains(t.Name, StringComparison.Ordinal)) ? "competitor_bought_train" :
            company is not null && message.Contains("built", StringComparison.Ordinal) && message.Contains("station", StringComparison.OrdinalIgnoreCase) ? "competitor_built_station" :
            company is not null && message.Contains("connected", StringComparison.OrdinalIgnoreCase) ? "competitor_connected_location" : "dispatch_message";
        PlaytestLog.RecordNotification(_simulation.State, intelligenceKind, "dispatch_log", exposure, new { message = entry.Message, companyId = company?.Id }, "dispatch:" + entry.TelemetryId);
    }

    private void BuildScenarioAiDifficulty(Container parent)
    {
        // Starts hidden; UpdateScenarioAiDifficulty decides when it shows.
        _scenarioAiLevelPanel = new VBoxContainer { Visible = false, SizeFlagsHorizontal = SizeFlags.ShrinkEnd };
        _scenarioAiLevelPanel.AddThemeConstantOverride("separation", 3);
        parent.AddChild(_scenarioAiLevelPanel);

        var label = new Label { Text = Localization.GameLocalization.Text("SCENARIO_RIVAL_LEVEL") };
        GameTheme.ApplyBodyFont(label, 14, true);
        label.AddThemeColorOverride("font_color", GameTheme.Brass);
        _scenarioAiLevelPanel.AddChild(label);

        var controls = new HBoxContainer();
        controls.AddThemeConstantOverride("separation", 10);
        _scenarioAiLevelPanel.AddChild(controls);

        _scenarioAiLevel = new OptionButton { CustomMinimumSize = new Vector2(145, 34) };
        foreach (AiDifficulty level in Enum.GetValues<AiDifficulty>())
        {
            _scenarioAiLevel.AddItem(Localization.GameLocalization.AiDifficultyName(level), (int)level);
        }

        // The custom entry comes after every enum value under CustomAiChoiceId, so that id must
        // differ from each AiDifficulty value for GetItemIndex lookups to find the right item.
        _scenarioAiLevel.AddItem(Localization.GameLocalization.Text("MAIN_AI_CUSTOM"), CustomAiChoiceId);
        GameTheme.ApplyButton(_scenarioAiLevel);
        controls.AddChild(_scenarioAiLevel);
        _scenarioAiLevel.ItemSelected += _ => HandleScenarioAiLevelSelected();

        _scenarioAiCustomiseButton = new Button { Text = Localization.GameLocalization.Text("MAIN_CUSTOMISE_MAP"), CustomMinimumSize = new Vector2(105, 34) };
        GameTheme.ApplyButton(_scenarioAiCustomiseButton);
        _scenarioAiCustomiseButton.Pressed += OpenScenarioAiConfiguration;
        controls.AddChild(_scenarioAiCustomiseButton);

        _scenarioAiConfigurationPanel = new SandboxAiConfigurationPanel
        {
            ConfigurationConfirmed = ConfirmScenarioAiConfiguration
        };
        // Added to Main rather than to parent, so the panel does not depend on the level panel's
        // visibility.
        AddChild(_scenarioAiConfigurationPanel);
    }

    private GameScenario ApplySelectedScenarioAiDifficulty(GameScenario scenario)
    {
        // Returns the scenario unchanged outside scenario and campaign modes, before the picker
        // exists, or for tutorials.
        if (_selectedStartGameMode is not (StartGameMode.Scenario or StartGameMode.Campaign) || _scenarioAiLevel is null || IsTutorialMission(scenario)) return scenario;
        int choice = _scenarioAiLevel.GetSelectedId();
        // Custom uses stored opponents only if some were confirmed for this scenario id.
        if (choice == CustomAiChoiceId && _scenarioAiConfigurations.TryGetValue(scenario.Id, out var customOpponents))
        {
            return ScenarioAiDifficulty.ApplyOpponents(scenario, customOpponents);
        }

        // Without stored opponents, Custom passes a null difficulty to Apply.
        AiDifficulty? difficulty = choice == CustomAiChoiceId ? null : (AiDifficulty)choice;
        return ScenarioAiDifficulty.Apply(scenario, difficulty);
    }

    private void UpdateScenarioAiDifficulty(GameScenario scenario)
    {
        _scenarioAiCurrentScenario = scenario;
        _scenarioAiLevelPanel!.Visible = _selectedStartGameMode is StartGameMode.Scenario or StartGameMode.Campaign && scenario.Players.AiOpponents.Count > 0 && !IsTutorialMission(scenario);
        if (!_scenarioAiLevelPanel.Visible)
        {
            // Clearing the key makes the picker re-initialise the next time it becomes visible.
            _scenarioAiLevelSelectionKey = null;
            return;
        }

        var levels = scenario.Players.AiOpponents.Select(opponent => opponent.Difficulty).Distinct().ToList();
        // The key joins mode, scenario id and sorted distinct levels, so re-showing the same
        // scenario keeps the player's manual pick. Opponents at Hard and Hard preselect Hard,
        // while Easy plus Hard preselect Custom.
        string selectionKey = $"{_selectedStartGameMode}:{scenario.Id}:{string.Join(",", levels.OrderBy(level => level))}";
        if (string.Equals(_scenarioAiLevelSelectionKey, selectionKey, StringComparison.Ordinal)) return;
        _scenarioAiLevelSelectionKey = selectionKey;
        int choice = levels.Count == 1 ? (int)levels[0] : CustomAiChoiceId;
        if (_scenarioAiConfigurations.ContainsKey(scenario.Id)) choice = CustomAiChoiceId;
        int index = _scenarioAiLevel!.GetItemIndex(choice);
        // GetItemIndex returns -1 for an unknown id, and the current selection is then kept.
        if (index >= 0) _scenarioAiLevel.Select(index);
    }

    private void HandleScenarioAiLevelSelected()
    {
        // Choosing Custom opens the panel at once, and the details refresh for any choice.
        if (_scenarioAiLevel?.GetSelectedId() == CustomAiChoiceId) OpenScenarioAiConfiguration();
        UpdateSelectedScenarioDetails();
    }

    private void OpenScenarioAiConfiguration()
    {
        if (_scenarioAiCurrentScenario is null || IsTutorialMission(_scenarioAiCurrentScenario)) return;
        // Seeds the panel with this scenario's confirmed opponents if there are any, otherwise
        // with its own AI list.
        var opponents = _scenarioAiConfigurations.GetValueOrDefault(_scenarioAiCurrentScenario.Id, _scenarioAiCurrentScenario.Players.AiOpponents);
        _scenarioAiConfigurationPanel!.ShowConfiguration(opponents);
    }

    private void ConfirmScenarioAiConfiguration(IReadOnlyList<ScenarioAiOpponent> opponents)
    {
        if (_scenarioAiCurrentScenario is null) return;
        // Replaces any earlier list. Because entries are keyed by id, they survive switching
        // between scenarios.
        _scenarioAiConfigurations[_scenarioAiCurrentScenario.Id] = opponents;
        int customIndex = _scenarioAiLevel!.GetItemIndex(CustomAiChoiceId);
        if (customIndex >= 0) _scenarioAiLevel.Select(customIndex);

        UpdateSelectedScenarioDetails();
    }

    /// <summary>
    /// The suffix test ignores case, so "-Tutorial" also matches.
    /// </summary>
    private static bool IsTutorialMission(GameScenario scenario) => scenario.Id.EndsWith("-tutorial", StringComparison.OrdinalIgnoreCase);
}
