/*
 * Routes each player command from the UI through playtest logging and a series of checks before
 * the simulation sees it. ApplyGameCommand passes a null category to ApplyGameCommandWithCategory,
 * which opens a logged human decision, runs ApplyGameCommandCore and closes the decision with the
 * core's result string, rethrowing any exception after logging it as failed. The core returns
 * "rejected" in blocked states, "submitted" when a multiplayer client forwards the command to the
 * host, and otherwise "committed" after applying it locally, triggering follow-up presentation
 * and, on a started host, a snapshot broadcast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using ValteBex.Auctions;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Diagnostics;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Multiplayer;
using ValteBex.Requests;
using ValteBex.Saving;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.UI
{
	public partial class Main
	{
		void ApplyGameCommand(Commands.ICommand command)
			=> ApplyGameCommandWithCategory(command, null);

		void ApplyGameCommandWithCategory(Commands.ICommand command, string? category)
		{
			PlaytestLog.ObserveSpeed(_simulation.State,
				GetSimulationTimeScale() / SimulationRatePerDisplayedSpeed, "effective_clock_observed");
			// No decision is opened while trailer capture options are set.
			Diagnostics.ScenarioPlaytestLog.Decision decision = _trailerCaptureOptions == null
				? PlaytestLog.BeginHumanCommand(_simulation.State,
					GetHumanPlayer()?.Id, command, category)
				: null!;

			try
			{
				string result = ApplyGameCommandCore(command);
				PlaytestLog.EndHumanDecision(_simulation.State, decision, result);
			}
			catch (Exception exception)
			{
				PlaytestLog.EndHumanDecision(_simulation.State, decision, "failed", exception.Message);
				throw;
			}
		}

		string ApplyGameCommandCore(Commands.ICommand command)
		{
			// Only pausing is refused under the multiplayer clock; an unpause command passes this
			// check.
			if (IsMultiplayerClockActive() && command is SetAuctionPausedCommand pauseCommand && pauseCommand.IsPaused)
			{
				ShowMultiplayerPauseDisabled();
				return "rejected";
			}

			// After game over, only legacy-upgrade selection may go through.
			if (_simulation.State.IsGameOver && command is not SelectLegacyUpgradeCommand)
				return "rejected";

			if (_simulation.State.IsSpectatorMode)
			{
				AddGameMessage(GameLocalization.Text("VISTA_READ_ONLY"));
				return "rejected";
			}

			Player humanPlayer = GetHumanPlayer();

			if (humanPlayer != null && humanPlayer.IsBankrupt)
			{
				AddGameMessage("You are bankrupt and out of the game.");
				return "rejected";
			}

			// Clients never apply commands locally.
			if (_multiplayerLobbyNetwork.IsClient)
			{
				_multiplayerLobbyNetwork.SendCommand(command);
				return "submitted";
			}

			// Train ids and the departure are captured before Apply, because afterwards the state
			// already includes whatever the command changed.
			HashSet<Guid> existingTrainIds = command is BuyTrainCommand or BuildBlueprintTrainCommand
				? _simulation.State.CompanyTrains.Select(train => train.Id).ToHashSet()
				: null;
			TrainDeparture departure = CaptureTrainDeparture(command);

			_simulation.Apply(command);

			if (command is UpdateTrainServiceCommand)
				ScenarioScriptRuntime.Signal(_simulation.State, "service.orders.reviewed", "");

			if (existingTrainIds != null)
				ShowTrainAcquisition(command, existingTrainIds);

			if (departure != null)
				_celebrationPanel.ShowTrainDeparted(departure.Train, departure.Era, departure.TrainName, departure.CompanyName, departure.CompanyColour, departure.SoldToMarket);

			if (command is BuyNowAuctionLotCommand or AssignTrainServiceCommand or UpdateTrainServiceCommand or SetTrainServiceRunningCommand)
				RefreshTutorialPresentation();

			// Runs after every local change so clients receive the state the command produced.
			if (_multiplayerLobbyNetwork.IsHost && _gameStarted)
				BroadcastMultiplayerSnapshot();

			return "committed";
		}
	}
}
