/*
 * Handles four areas of the main screen: timed trailer capture, sandbox AI opponent setup,
 * campaign and sandbox scenario construction, and starting, hosting or joining multiplayer games.
 * UpdateTrailerCapture advances an elapsed clock each frame and, at configured times, fires a
 * scripted action, defers a screenshot and quits. Sandbox AI setup keeps two pairs of dropdowns:
 * visible "display" lists that include a custom choice, and "select" lists holding the standard
 * values. The confirmed custom opponent list stays in use only while its length equals the AI
 * count spinner. A multiplayer host builds the world, launches the game and broadcasts the
 * serialized state. Clients launch from that state and then overwrite their own with it.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ValteBex.Ai;
using ValteBex.Auctions;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Diagnostics;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Saving;
using ValteBex.Multiplayer;
using ValteBex.Requests;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.UI
{
	public partial class Main
	{
		/// <summary>
		/// Does nothing until capture has started with options present; delta is added to the
		/// elapsed clock each call.
		/// </summary>
		void UpdateTrailerCapture(double delta)
		{
			if (!_trailerCaptureStarted || _trailerCaptureOptions == null)
				return;

			_trailerCaptureElapsed += delta;
			// The auction shot starts its camera orbit at 2 seconds rather than 3, so its scripted
			// action fires a second earlier.
			double cameraOrbitStartSeconds =
				_trailerCaptureOptions.Shot == TrailerWorldShotKind.Auction
					? 2.0
					: 3.0;

			// Only UI shots and the auction shot get a scripted action, fired once elapsed time
			// reaches the orbit start.
			if (!_trailerActionTriggered &&
				(TrailerModeBuilder.IsUiShot(_trailerCaptureOptions.Shot) ||
				 _trailerCaptureOptions.Shot == TrailerWorldShotKind.Auction) &&
				_trailerCaptureElapsed >= cameraOrbitStartSeconds)
				TriggerTrailerAction();

			if (!_trailerScreenshotSaved &&
				!string.IsNullOrWhiteSpace(_trailerCaptureOptions.ScreenshotPath) &&
				_trailerCaptureElapsed >= _trailerCaptureOptions.ScreenshotAtSeconds)
			{
				// The flag is set before the deferred call so frames that pass before the save
				// runs cannot queue a second screenshot.
				_trailerScreenshotSaved = true;
				CallDeferred(nameof(SaveTrailerCaptureScreenshot));
			}

			// Quits only when AutoQuit is on and elapsed time has reached DurationSeconds;
			// otherwise capture keeps running.
			if (!_trailerCaptureOptions.AutoQuit ||
				_trailerCaptureElapsed < _trailerCaptureOptions.DurationSeconds)
				return;

			// Clearing the started flag stops further updates from repeating the sequence.
			_trailerCaptureStarted = false;
			GD.Print(
				$"TRAILER_CAPTURE_COMPLETE shot={_trailerCaptureOptions.Shot.ToString().ToLowerInvariant()} " +
				$"elapsed={_trailerCaptureElapsed:0.###}s");
			QuitGame();
		}

		void SaveTrailerCaptureScreenshot()
		{
			// A screenshot request can still be pending after the options are gone or the node has
			// left the tree; both cases return silently.
			string configuredPath = _trailerCaptureOptions?.ScreenshotPath;

			if (string.IsNullOrWhiteSpace(configuredPath) || !IsInsideTree())
				return;

			string outputPath =
				configuredPath.StartsWith("res://", StringComparison.OrdinalIgnoreCase) ||
				configuredPath.StartsWith("user://", StringComparison.OrdinalIgnoreCase)
					? ProjectSettings.GlobalizePath(configuredPath)
					: System.IO.Path.IsPathRooted(configuredPath)
						? configuredPath
						: ProjectSettings.GlobalizePath("res://" + configuredPath.Replace('\\', '/'));

			string outputDirectory = System.IO.Path.GetDirectoryName(outputPath);

			// GetDirectoryName can give null or empty for a bare root, so the directory is only
			// created when one exists.
			if (!string.IsNullOrWhiteSpace(outputDirectory))
				System.IO.Directory.CreateDirectory(outputDirectory);

			using Image image = GetViewport().GetTexture().GetImage();
			Error exitCode = image.SavePng(outputPath);

			if (exitCode == Error.Ok)
				GD.Print("TRAILER_SCREENSHOT_SAVED " + outputPath);
			else
				GD.PushError($"Trailer screenshot could not be saved to {outputPath}: {exitCode}");
		}

		/// <summary>
		/// The checks run in order (mode allowed, a path selected, mission unlocked, scenario id
		/// belongs to a campaign), and each failure throws InvalidOperationException before any
		/// game state changes.
		/// </summary>
		void StartCampaignScenarioFromSetup()
		{
			EnsureGameModeAllowed(StartGameMode.Campaign);

			if (string.IsNullOrWhiteSpace(_selectedCampaignScenarioPath))
				throw new InvalidOperationException("No unlocked campaign scenario is selected.");

			if (!_selectedCampaignScenarioUnlocked)
				throw new InvalidOperationException("Complete the previous campaign mission first.");

			GameScenario scenario = ApplySelectedScenarioAiDifficulty(
				GameContent.LoadScenario(_selectedCampaignScenarioPath));

			if (!_campaignScenarioIds.Contains(scenario.Id))
				throw new InvalidOperationException("The selected scenario is not part of a campaign.");

			World.World selectedWorld = LoadScenarioWorld(scenario);

			// The score mode and daily date are set before StartConfiguredGame, which starts the
			// game with them.
			_currentScoreMode = "Campaign";
			_currentDailyDate = null;
			StartConfiguredGame(selectedWorld, ActiveProfileName, scenario);
		}

		/// <summary>
		/// The confirmed custom opponents are used only when their count matches the spinner;
		/// otherwise defaults are generated from the bulk dropdowns. Count adds one for the human
		/// company. Company auction start needs both auctions enabled and its toggle pressed, so a
		/// pressed toggle with auctions off still gives Traditional.
		/// </summary>
		GameScenario CreateSandboxScenario(ScenarioMapDefinition map)
		{
			// The spinner's double Value is truncated to an int.
			int aiCompanyCount = (int)_startSandboxAiCountInput.Value;
			List<ScenarioAiOpponent> aiOpponents = HasConfirmedSandboxAiConfiguration(aiCompanyCount)
				? _customSandboxAiOpponents.ToList()
				: CreateDefaultSandboxAiOpponents(aiCompanyCount);
			// Read once so the auction rule and the company start mode use the same value.
			bool auctionsEnabled = _sandboxAdvancedConfiguration.EnableAuctions;

			return new()
			{
				Id = "sandbox",
				Name = "Sandbox",
				BriefingImagePath = "res://Images/Scenarios/sandbox.png",
				Map = map,
				Rules = new ScenarioRules
				{
					StartingYear = _sandboxAdvancedConfiguration.StartingYear,
					EndYear = _sandboxAdvancedConfiguration.EndYear,
					DisableAuctions = !auctionsEnabled,
					DisableRequests = !_sandboxAdvancedConfiguration.EnableRequests,
					EnableTerritoryExpansion = _sandboxAdvancedConfiguration.SurveyLandEnabled,
					AdvisorModeEnabled = _startAdvisorModeToggle.ButtonPressed,
					CompanyStartMode = auctionsEnabled && _startCompanyAuctionToggle.ButtonPressed
						? CompanyStartMode.Auction
						: CompanyStartMode.Traditional
				},
				Players = new ScenarioPlayerSetup
				{
					Count = aiCompanyCount + 1,
					AiNames = [],
					AiOpponents = aiOpponents
				},
				Victory = _sandboxAdvancedConfiguration.CreateVictoryCondition()
			};
		}

		/// <summary>
		/// Difficulty and personality come from the hidden select lists, not the display lists.
		/// Take(aiCount) means the result is shorter than aiCount when the roster has fewer names.
		/// </summary>
		List<ScenarioAiOpponent> CreateDefaultSandboxAiOpponents(int aiCount)
		{
			AiDifficulty difficulty =
				(AiDifficulty)_startSandboxAiDifficultySelect.GetItemId(
					_startSandboxAiDifficultySelect.Selected);
			int selectedPersonalityId =
				_startSandboxAiPersonalitySelect.GetItemId(
					_startSandboxAiPersonalitySelect.Selected);
			// With the varied choice, personalities cycle by index modulo the enum length, so with
			// N values the opponent at index N wraps back to the first.
			AiPersonality[] personalities =
				Enum.GetValues<AiPersonality>();

			return AiCharacterRoster.Names
				.Take(aiCount)
				.Select((name, index) => new ScenarioAiOpponent
				{
					Name = name,
					Difficulty = difficulty,
					Personality = selectedPersonalityId == VariedAiPersonalityId
						? personalities[index % personalities.Length]
						: (AiPersonality)selectedPersonalityId
				})
				.ToList();
		}

		/// <summary>
		/// Nothing opens for zero or negative counts. A confirmed list is passed itself rather than
		/// a copy.
		/// </summary>
		void OpenSandboxAiConfiguration()
		{
			int aiCount = (int)_startSandboxAiCountInput.Value;

			if (aiCount <= 0)
				return;

			List<ScenarioAiOpponent> opponents =
				HasConfirmedSandboxAiConfiguration(aiCount)
					? _customSandboxAiOpponents
					: CreateDefaultSandboxAiOpponents(aiCount);

			_sandboxAiConfigurationPanel.ShowConfiguration(opponents);
		}

		/// <summary>
		/// Choosing the custom entry opens the panel and keeps any existing custom list. Choosing a
		/// standard entry discards the custom list and mirrors the item id into the hidden select;
		/// GetItemIndex gives -1 for an unknown id, so the select then keeps its old value.
		/// </summary>
		void HandleSandboxAiDifficultySelected(long index)
		{
			int selectedId = _startSandboxAiDifficultyDisplay.GetItemId((int)index);

			if (selectedId == CustomAiChoiceId)
			{
				OpenSandboxAiConfiguration();
				return;
			}

			_customSandboxAiOpponents.Clear();
			int standardIndex =
				_startSandboxAiDifficultySelect.GetItemIndex(selectedId);

			if (standardIndex >= 0)
				_startSandboxAiDifficultySelect.Select(standardIndex);

			RefreshSandboxAiConfigurationState();
		}

		/// <summary>
		/// Same flow as the difficulty handler, applied to the personality dropdowns.
		/// </summary>
		void HandleSandboxAiPersonalitySelected(long index)
		{
			int selectedId = _startSandboxAiPersonalityDisplay.GetItemId((int)index);

			if (selectedId == CustomAiChoiceId)
			{
				OpenSandboxAiConfiguration();
				return;
			}

			_customSandboxAiOpponents.Clear();
			int standardIndex =
				_startSandboxAiPersonalitySelect.GetItemIndex(selectedId);

			if (standardIndex >= 0)
				_startSandboxAiPersonalitySelect.Select(standardIndex);

			RefreshSandboxAiConfigurationState();
		}

		void ConfirmSandboxAiConfiguration(
			IReadOnlyList<ScenarioAiOpponent> opponents)
		{
			// Each opponent is copied into a new instance so later edits to the panel's objects do
			// not change the stored configuration.
			_customSandboxAiOpponents = opponents
				.Select(opponent => new ScenarioAiOpponent
				{
					Name = opponent.Name,
					Difficulty = opponent.Difficulty,
					Personality = opponent.Personality
				})
				.ToList();
			RefreshSandboxAiConfigurationState();
		}

		void RefreshSandboxAiConfigurationState()
		{
			// The custom button being null means the setup controls are not built yet, so nothing
			// is refreshed.
			if (_startSandboxAiCustomButton == null)
				return;

			int aiCount = (int)_startSandboxAiCountInput.Value;

			// A count change invalidates the custom list. For example, three confirmed opponents
			// with the spinner moved to four clears the list, and the bulk settings show again.
			if (_customSandboxAiOpponents.Count != aiCount)
				_customSandboxAiOpponents.Clear();

			bool custom = HasConfirmedSandboxAiConfiguration(aiCount);
			_startSandboxAiBulkSettings.Visible = !custom;
			_startSandboxAiCustomSummary.Visible = custom;
			_startSandboxAiCustomButton.Disabled = aiCount == 0;

			if (_startSandboxAiDifficultyDisplay != null)
			{
				// In custom mode the display shows the custom entry. Otherwise it mirrors the
				// hidden select by item id.
				int itemId = custom
					? CustomAiChoiceId
					: _startSandboxAiDifficultySelect.GetItemId(
						_startSandboxAiDifficultySelect.Selected);
				int itemIndex = _startSandboxAiDifficultyDisplay.GetItemIndex(itemId);

				if (itemIndex >= 0)
					_startSandboxAiDifficultyDisplay.Select(itemIndex);
			}

			if (_startSandboxAiPersonalityDisplay != null)
			{
				int itemId = custom
					? CustomAiChoiceId
					: _startSandboxAiPersonalitySelect.GetItemId(
						_startSandboxAiPersonalitySelect.Selected);
				int itemIndex = _startSandboxAiPersonalityDisplay.GetItemIndex(itemId);

				if (itemIndex >= 0)
					_startSandboxAiPersonalityDisplay.Select(itemIndex);
			}

			RefreshSandboxAiDescriptions();
		}

		/// <summary>
		/// Each description is updated only when its label and display exist and an item is
		/// selected.
		/// </summary>
		void RefreshSandboxAiDescriptions()
		{
			if (_startSandboxAiDifficultyDescription != null &&
				_startSandboxAiDifficultyDisplay != null &&
				_startSandboxAiDifficultyDisplay.Selected >= 0)
			{
				long selectedId =
					_startSandboxAiDifficultyDisplay.GetItemId(
						_startSandboxAiDifficultyDisplay.Selected);
				// Ids not listed in the switch fall through to the engineer description.
				_startSandboxAiDifficultyDescription.Text =
					GameLocalization.Text(selectedId switch
					{
						CustomAiChoiceId => "MAIN_AI_DIFFICULTY_CUSTOM",
						1 => "MAIN_AI_DIFFICULTY_PORTER_DESCRIPTION",
						2 => "MAIN_AI_DIFFICULTY_FIREMAN_DESCRIPTION",
						4 => "MAIN_AI_DIFFICULTY_DISPATCHER_DESCRIPTION",
						5 => "MAIN_AI_DIFFICULTY_RAILMASTER_DESCRIPTION",
						_ => "MAIN_AI_DIFFICULTY_ENGINEER_DESCRIPTION"
					});
			}

			if (_startSandboxAiPersonalityDescription != null &&
				_startSandboxAiPersonalityDisplay != null &&
				_startSandboxAiPersonalityDisplay.Selected >= 0)
			{
				long selectedId =
					_startSandboxAiPersonalityDisplay.GetItemId(
						_startSandboxAiPersonalityDisplay.Selected);
				// Any personality id not listed falls through to the share mogul description.
				_startSandboxAiPersonalityDescription.Text =
					GameLocalization.Text(selectedId switch
					{
						CustomAiChoiceId => "MAIN_AI_STYLE_CUSTOM_DESCRIPTION",
						VariedAiPersonalityId =>
							"MAIN_AI_STYLE_VARIED_DESCRIPTION",
						(int)AiPersonality.ContractAgent =>
							"MAIN_AI_STYLE_CONTRACT_AGENT_DESCRIPTION",
						(int)AiPersonality.FreightBaron =>
							"MAIN_AI_STYLE_FREIGHT_BARON_DESCRIPTION",
						(int)AiPersonality.PassengerMagnate =>
							"MAIN_AI_STYLE_PASSENGER_MAGNATE_DESCRIPTION",
						(int)AiPersonality.TrackEngineer =>
							"MAIN_AI_STYLE_TRACK_ENGINEER_DESCRIPTION",
						_ => "MAIN_AI_STYLE_SHARE_MOGUL_DESCRIPTION"
					});
			}
		}

		/// <summary>
		/// Both a positive count and an exact length match are required, so an empty list never
		/// counts as confirmed, even with zero AI.
		/// </summary>
		bool HasConfirmedSandboxAiConfiguration(int aiCount) =>
			aiCount > 0 && _customSandboxAiOpponents.Count == aiCount;

		/// <summary>
		/// Returns the same instance when the flag already matches. Otherwise it rebuilds the
		/// scenario with new rules. Every rules property must be listed here, because one left out
		/// gets its default in the copy.
		/// </summary>
		static GameScenario WithAdvisorMode(GameScenario scenario, bool enabled)
		{
			if (scenario.Rules.AdvisorModeEnabled == enabled)
				return scenario;

			return new GameScenario
			{
				SchemaVersion = scenario.SchemaVersion,
				Id = scenario.Id,
				Name = scenario.Name,
				Description = scenario.Description,
				BriefingImagePath = scenario.BriefingImagePath,
				DifficultyRating = scenario.DifficultyRating,
				Map = scenario.Map,
				Players = scenario.Players,
				Victory = scenario.Victory,
				Medals = scenario.Medals,
				Script = scenario.Script,
				Rules = new ScenarioRules
				{
					StartingYear = scenario.Rules.StartingYear,
					EndYear = scenario.Rules.EndYear,
					StartingPlayerCash = scenario.Rules.StartingPlayerCash,
					AdvisorModeEnabled = enabled,
					CompanyStartMode = scenario.Rules.CompanyStartMode,
					PublicContracts = scenario.Rules.PublicContracts,
					TrackCostMultiplier = scenario.Rules.TrackCostMultiplier,
					OpeningTrackSubsidyEdges = scenario.Rules.OpeningTrackSubsidyEdges,
					OpeningTrackSubsidyRate = scenario.Rules.OpeningTrackSubsidyRate,
					TrackBuildTimeMultiplier = scenario.Rules.TrackBuildTimeMultiplier,
					TunnelCostOverride = scenario.Rules.TunnelCostOverride,
					TunnelBuildTimeOverride = scenario.Rules.TunnelBuildTimeOverride,
					DisableAiDecisions = scenario.Rules.DisableAiDecisions,
					AiStartDelayAfterHumanTrackMonths = scenario.Rules.AiStartDelayAfterHumanTrackMonths,
					DisableAuctions = scenario.Rules.DisableAuctions,
					DisableRequests = scenario.Rules.DisableRequests,
					DisableAnnualAuctions = scenario.Rules.DisableAnnualAuctions,
					DisableTrainAging = scenario.Rules.DisableTrainAging,
					EnableTerritoryExpansion = scenario.Rules.EnableTerritoryExpansion,
					DynamicIndustryGrowthEnabled = scenario.Rules.DynamicIndustryGrowthEnabled,
					MinimumOpenProducersAtStart = scenario.Rules.MinimumOpenProducersAtStart,
					MaximumHumanCompanies = scenario.Rules.MaximumHumanCompanies,
					MaximumMarketShareIssueUnits = scenario.Rules.MaximumMarketShareIssueUnits,
					TrainCatalogueOverrides = scenario.Rules.TrainCatalogueOverrides
				}
			};
		}

		static string FormatAiPersonality(AiPersonality personality) => GameLocalization.AiPersonalityName(personality);

		/// <summary>
		/// Single throws unless exactly one slot is the host. The host launches first because the
		/// broadcast serializes the simulation state that the launch creates.
		/// </summary>
		void StartMultiplayerFromSetup(MultiplayerGameConfiguration configuration)
		{
			EnsureGameModeAllowed(StartGameMode.Multiplayer);
			configuration.Validate();
			MultiplayerPlayerSlot localHost = configuration.Players.Single(slot =>
				slot.Control == MultiplayerPlayerControl.Host);
			World.World selectedWorld = configuration.Map.Kind == ScenarioMapKind.Random
				? WorldRandomGenerator.Generate(configuration.Map.Random)
				: LoadWorldFromPath(configuration.Map.Path);

			LaunchMultiplayerGame(configuration, selectedWorld, localHost.Name);
			_multiplayerLobbyNetwork.BroadcastGameStart(GameSaveJson.SerializeState(_simulation.State));
		}

		void StartJoinedMultiplayerGame(MultiplayerGameConfiguration configuration, string stateJson, string localPlayerName)
		{
			// The host's state supplies the world for the launch and then replaces the local
			// state, so both sides start from the host's data.
			GameState initialState = GameSaveJson.DeserializeState(stateJson);
			LaunchMultiplayerGame(configuration, initialState.World, localPlayerName);
			ApplyMultiplayerState(initialState);
		}

		void LaunchMultiplayerGame(MultiplayerGameConfiguration configuration, World.World world, string localPlayerName)
		{
			_localMultiplayerPlayerName = localPlayerName;
			// Closed slots are dropped; the remaining slots make up the player count.
			List<MultiplayerPlayerSlot> humanAndAiSlots = configuration.Players
				.Where(slot => slot.Control != MultiplayerPlayerControl.Closed)
				.ToList();
			// The id uses the random map seed even when the map comes from a path.
			GameScenario scenario = new()
			{
				Id = $"multiplayer-{configuration.Map.Random.Seed}",
				Name = configuration.LobbyName,
				Description = "A host-authoritative multiplayer railway contest.",
				Map = new ScenarioMapDefinition
				{
					Kind = configuration.Map.Kind,
					Path = configuration.Map.Path,
					Random = configuration.Map.Random
				},
				Rules = new ScenarioRules
				{
					StartingYear = configuration.StartingYear,
					EndYear = configuration.EndYear,
					StartingPlayerCash = configuration.StartingCash,
					AdvisorModeEnabled = configuration.AdvisorModeEnabled,
					CompanyStartMode = configuration.CompanyStartMode
				},
				Players = new ScenarioPlayerSetup
				{
					Count = humanAndAiSlots.Count,
					AiNames = [],
					AiOpponents = humanAndAiSlots
						.Where(slot => !string.Equals(slot.Name, localPlayerName, StringComparison.OrdinalIgnoreCase))
						.Select(slot => new ScenarioAiOpponent
						{
							Name = slot.Name,
							Personality = slot.AiPersonality,
							Difficulty = slot.AiDifficulty
						})
						.ToList()
				},
				Victory = configuration.Victory
			};

			_currentScoreMode = "Multiplayer";
			_currentDailyDate = null;
			_multiplayerSetupPanel.Hide();
			StartConfiguredGame(world, localPlayerName, scenario);

			// Players are matched to slots by name ignoring case. Any slot not under AI control
			// makes its player human, and players without a matching slot are left unchanged.
			foreach (Player player in _simulation.State.Players)
			{
				MultiplayerPlayerSlot slot = humanAndAiSlots.FirstOrDefault(
					candidate => string.Equals(candidate.Name, player.Name, StringComparison.OrdinalIgnoreCase));

				if (slot != null)
					player.IsHuman = slot.Control != MultiplayerPlayerControl.Ai;
			}

			Refresh();
		}

		void HostMultiplayerLobby(MultiplayerGameConfiguration configuration)
		{
			// The port appears literally in this call and both messages, so a change must update
			// all three.
			Error exitCode = _multiplayerLobbyNetwork.Host(configuration, 18200);

			if (exitCode != Error.Ok)
				_multiplayerSetupPanel.SetJoinStatus($"Could not host on port {18200}: {exitCode}.", true);
			else
				_multiplayerSetupPanel.SetLobbyAddress($"{GetLanAddress()}:{18200}");
		}

		void HostSteamMultiplayerLobby(MultiplayerGameConfiguration configuration)
		{
			// Only failures are reported here.
			Error exitCode = _multiplayerLobbyNetwork.HostSteam(configuration, _steamPlatform);

			if (exitCode != Error.Ok)
				_multiplayerSetupPanel.SetJoinStatus("Could not create a Steam lobby. Check that Steam is running, or use Host Direct Game.", true);
		}

		void ShowSteamMultiplayerInvites()
		{
			// The message depends on whether the Steam overlay is available at all.
			if (!_multiplayerLobbyNetwork.ShowSteamInviteDialog())
				_multiplayerSetupPanel.SetJoinStatus(_steamPlatform.IsSteamOverlayAvailable
					? "The Steam invite overlay could not be opened. Try Shift+Tab, or use the direct-IP fallback."
					: "The Steam Overlay is not active. Launch ValteBex from your Steam Library and check that the Overlay is enabled, or use the direct-IP fallback.", true);
		}

		void JoinInvitedSteamLobby(ulong lobbyId)
		{
			// An invite received during a game only shows a dialog and is otherwise ignored.
			if (_gameStarted)
			{
				RailAcceptDialog alreadyInGame = new()
				{
					Title = "MULTIPLAYER_STEAM_INVITATION_TITLE",
					DialogText = "MULTIPLAYER_STEAM_INVITATION_IN_GAME",
					MinSize = new Vector2I(500, 190)
				};
				AddChild(alreadyInGame);
				alreadyInGame.PopupCentered();
				return;
			}

			// The start screen is switched to multiplayer setup and put into the Steam join state
			// before joining, so status messages have a visible panel.
			SelectStartMode(StartGameMode.Multiplayer);
			ShowStartSetupPage();
			_startScreen.Show();
			_multiplayerSetupPanel.Open(ActiveProfileName, _steamPlatform.IsSteamMultiplayerAvailable);
			_multiplayerSetupPanel.BeginSteamJoin();

			if (_multiplayerLobbyNetwork.JoinSteam(ActiveProfileName, lobbyId, _steamPlatform) != Error.Ok)
				_multiplayerSetupPanel.SetJoinStatus("Could not join the Steam lobby. Check that Steam is running, or use Join Direct Game.", true);
		}

		void JoinSteamLobbyFromCommandLine()
		{
			string[] arguments = OS.GetCmdlineArgs();

			// The bound index + 1 < Length guarantees a value follows each flag. The first flag
			// followed by a parseable ulong wins.
			for (int index = 0; index + 1 < arguments.Length; index++)
				if (string.Equals(arguments[index], "+connect_lobby", StringComparison.OrdinalIgnoreCase)
					&& ulong.TryParse(arguments[index + 1], out ulong lobbyId))
				{
					JoinInvitedSteamLobby(lobbyId);
					return;
				}
		}

		static string GetLanAddress()
		{
			try
			{
				return System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName())
					.AddressList
					.FirstOrDefault(address => address.AddressFamily
						== System.Net.Sockets.AddressFamily.InterNetwork
						&& !System.Net.IPAddress.IsLoopback(address))
					?.ToString() ?? "127.0.0.1";
			}
			catch
			{
				return "127.0.0.1";
			}
		}

		void JoinMultiplayerGame(string playerName, string address, int port)
		{
			// Only failures reach the panel, with the attempted address and port.
			Error exitCode = _multiplayerLobbyNetwork.Join(playerName, address, port);

			if (exitCode != Error.Ok)
				_multiplayerSetupPanel.SetJoinStatus($"Could not connect to {address}:{port}: {exitCode}.", true);
		}
	}
}
