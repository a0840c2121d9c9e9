/*
 * Routes the main node's menu, link, settings, audio and save/load actions to panels, the audio
 * server and the save system. Panels and links act on the shared simulation state and the human
 * player's id. Each settings change is clamped, applied to the audio server, world view or
 * settings panel, and written to preferences only when asked. Audio setup creates the buses,
 * builds short sound effects from sample functions, and fills a shuffled playlist that moves on
 * each time a track finishes. Manual loads reset UI and session fields before the simulation takes
 * the loaded state, and autosaves are scheduled in whole game months taken from the clock.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Campaign;
using ValteBex.Economy;
using ValteBex.Core;
using ValteBex.Demo;
using ValteBex.Rendering;
using ValteBex.Saving;
using ValteBex.Localization;
using ValteBex.Scenarios;

namespace ValteBex.UI;

public partial class Main
{
	private void OpenPublicContractsOverview()
	{
		// The id is null when there is no human player; the panel still opens.
		_publicContractsPanel.Open(_simulation.State, GetHumanPlayer()?.Id);
	}
	private void OpenRailwayHandbook()
	{
		_railwayHandbookPanel.Open(_simulation.State);
	}
	/// <summary>
	/// Links take the form "kind:value", split at the first colon. For example "term:signals" opens
	/// that handbook article. A link with no colon gets an empty value. The kind is matched
	/// case-insensitively, the value is passed as written, and unknown kinds do nothing.
	/// </summary>
	private void HandleGameLink(string link)
	{
		if (string.IsNullOrWhiteSpace(link))
		{
			return;
		}
		int scheme = link.IndexOf(':');
		string kind = scheme < 0 ? link : link[..scheme];
		string value = scheme < 0 ? string.Empty : link[(scheme + 1)..];
		switch (kind.ToLowerInvariant())
		{
			case "term":
				_railwayHandbookPanel.OpenArticle(value);
				break;
			case "site":
				// A value that does not parse as a Guid leaves both panels open and does nothing.
				if (Guid.TryParse(value, out Guid siteId))
				{
					// Both overlay panels are hidden first so the map selection is not left
					// covered.
					_publicContractsPanel.Hide();
					_railwayHandbookPanel.Hide();
					SelectCityOnMap(siteId, true);
				}
				break;
			case "factory":
				if (Guid.TryParse(value, out Guid factoryId))
				{
					_publicContractsPanel.Hide();
					_railwayHandbookPanel.Hide();
					ViewFactoryOnMap(factoryId);
				}
				break;
		}
	}
	private void OnContractMarkerSelected(bool showPrivate)
	{
		_publicContractsPanel.Open(_simulation.State, GetHumanPlayer()?.Id, showPrivate);
	}
	private void OpenRailwayExchange()
	{
		// Scenarios that disable auctions make this a no-op, so no auction signal is raised
		// either.
		if (_simulation.State.ScenarioDisableAuctions)
		{
			return;
		}

		// The last argument is true only when the game is paused (time scale zero or below) and
		// the scenario script is not forcing that pause.
		_railwayExchangePanel.Open(_simulation.State, GetHumanPlayer()?.Id, _timeScale <= 0 && !_simulation.State.ScenarioScriptProgress.ForceGamePaused);
		// The scenario script is signalled before tutorial progress is refreshed, so the refresh
		// runs after the script has seen the opening.
		ScenarioScriptRuntime.Signal(_simulation.State, "auction.opened");
		_simulation.RefreshTutorialProgress();
		RefreshTutorialPresentation();
	}
	private void OpenAdvisor()
	{
		Player? player = GetHumanPlayer();
		// Nothing opens when advisor mode is off or there is no human player.
		if (_simulation.State.AdvisorModeEnabled && player is not null)
		{
			_advisorPanel.Open(_simulation.State, player.Id);
		}
	}

	private void OpenGameSettings()
	{
		bool canSave = GameSaveJson.CanManuallySave(_simulation.State);
		// The reason is worked out even when saving is allowed. The first matching case wins: a
		// roguelike campaign, then a scenario id with the game-of-the-day prefix, then a generic
		// text.
		string saveReason = _simulation.State.IsRoguelikeCampaign
			? "Iron Road saves automatically between completed nodes."
			: _simulation.State.ScenarioId.StartsWith("game-of-the-day-", StringComparison.OrdinalIgnoreCase)
				? "Game of the Day cannot be saved."
				: "Saving is unavailable in this game.";
		// The second argument tells the panel whether any save exists to load.
		_gameSettingsPanel.SetSaveAvailability(canSave, GetSaveSummaries().Count > 0, saveReason);
		// An empty reason means retiring is allowed. Otherwise the first blocking case wins, in
		// this order: the game has ended, spectator mode, multiplayer score mode, or an active
		// opening company auction.
		string retireReason =_simulation.State.IsGameOver
			? "This game has already ended."
			: _simulation.State.IsSpectatorMode ? GameLocalization.Text("VISTA_NO_SCORE")
			: string.Equals(_currentScoreMode, "Multiplayer", StringComparison.OrdinalIgnoreCase)
				? "Retirement is unavailable in multiplayer."
				: _simulation.State.OpeningCompanyAuction.IsActive
					? "Complete the opening company auction before retiring."
					: string.Empty;
		_gameSettingsPanel.SetRetireAvailability(string.IsNullOrWhiteSpace(retireReason), retireReason);
		_gameSettingsPanel.Open(_simulation.State);
	}
	private void RetireCurrentGame()
	{
		Player? human = GetHumanPlayer();
		// Repeats the panel's retire conditions and also requires a human player, so the rules
		// hold even when this is reached some other way.
		if (human is null || _simulation.State.IsGameOver || _simulation.State.IsSpectatorMode ||
			_simulation.State.OpeningCompanyAuction.IsActive || string.Equals(_currentScoreMode, "Multiplayer", StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		// The game is paused before it is ended, then the screen is refreshed to show the final
		// state.
		SetTimeScale(0);
		_simulation.State.EndGame(null, $"{human.Name} retired in {_simulation.State.CurrentYear}");
		AddGameMessage(human.Name + " retired. The current net worth will be recorded as a non-winning result.");
		Refresh();
	}
	private void OpenMainMenuOptions()
	{
		// Each control is seeded from the live values before the panel opens. The window size
		// comes from the actual window rather than from stored preferences.
		_gameSettingsPanel.SetWindowSize(GetWindow().Size, _windowPreference.IsCustom);
		_gameSettingsPanel.SetUiScale(_windowPreference.UiScale);
		_gameSettingsPanel.SetWindowMode(_windowPreference.Mode);
		_gameSettingsPanel.SetDepthOfFieldStrength(_depthOfFieldStrength);
		_gameSettingsPanel.SetMapSurroundingsMode(_mapSurroundingsMode);
		_gameSettingsPanel.SetMusicVolume(_musicVolume);
		_gameSettingsPanel.SetSoundEffectsVolume(_soundEffectsVolume);
		_gameSettingsPanel.SetAuctionResultNotificationsEnabled(_auctionResultNotificationsEnabled);
		_gameSettingsPanel.SetAutosavePreference(new AutosavePreference(_autosaveEnabled, _autosaveIntervalMonths));
		_gameSettingsPanel.OpenDisplaySettings();
	}

	private void OpenValteBexSteamStore()
	{
		// If the platform call reports failure, the store page is opened in the system browser
		// instead.
		if (!_steamPlatform.OpenStorePage(0u))
		{
			OS.ShellOpen("https://store.steampowered.com/app/0/ValteBex/");
		}
	}

	private static void OpenDemoDiscord()
	{
		OS.ShellOpen("https://discord.gg/placeholder");
	}

	private void ShowDemoFullGameInformation()
	{
		// A new dialog is built on each call and freed on confirm, cancel or window close, so none
		// is reused.
		RailConfirmationDialog dialog = new()
		{
			Title = GameLocalization.Text("DEMO_FULL_GAME_TITLE"),
			DialogText = GameLocalization.Text("DEMO_FULL_GAME_DESCRIPTION"),
			OkButtonText = GameLocalization.Text("DEMO_WISHLIST"),
			CancelButtonText = GameLocalization.Text("COMMON_CLOSE"),
			MinSize = new Vector2I(620, 390),
			Exclusive = false
		};
		// Handlers run in the order they were added, so the store opens before the dialog frees
		// itself.
		dialog.Confirmed += OpenValteBexSteamStore;
		dialog.Confirmed += dialog.QueueFree;
		dialog.Canceled += dialog.QueueFree;
		dialog.CloseRequested += dialog.QueueFree;
		AddChild(dialog);
		dialog.PopupCentered();
	}
	private void InitializeAudio()
	{
		// The buses must exist before volumes are applied, because ApplyAudioBusVolume does
		// nothing for a missing bus.
		EnsureAudioBus("Music");
		EnsureAudioBus("SFX");
		ApplyAudioBusVolume("Music", _musicVolume);
		ApplyAudioBusVolume("SFX", _soundEffectsVolume);
		// ProcessMode Always keeps the players running while the scene tree is paused.
		_musicPlayer = new AudioStreamPlayer { Name = "MusicPlayer", Bus = "Music", ProcessMode = ProcessModeEnum.Always };
		_musicPlayer.Finished += PlayNextMusicTrack;
		AddChild(_musicPlayer);
		_openingAuctionTickPlayer = new AudioStreamPlayer
		{
			Name = "OpeningAuctionTick",
			Bus = "SFX",
			ProcessMode = ProcessModeEnum.Always,
			VolumeDb = -8.0f,
			Stream = CreateAuctionTickStream()
		};
		AddChild(_openingAuctionTickPlayer);
		_openingAuctionPriceDropPlayer = new AudioStreamPlayer
		{
			Name = "OpeningAuctionPriceDrop",
			Bus = "SFX",
			ProcessMode = ProcessModeEnum.Always,
			VolumeDb = -6.0f,
			Stream = CreateAuctionPriceDropStream()
		};
		AddChild(_openingAuctionPriceDropPlayer);
		_openingAuctionHammerPlayer = new AudioStreamPlayer
		{
			Name = "OpeningAuctionHammer",
			Bus = "SFX",
			ProcessMode = ProcessModeEnum.Always,
			VolumeDb = -2.0f,
			Stream = CreateAuctionHammerStream()
		};
		AddChild(_openingAuctionHammerPlayer);
		_musicPlaylist.Clear();
		// The playlist starts from the shipped track list. The case-insensitive set merges any
		// files found on disk that repeat an entry.
		HashSet<string> musicPaths = new(ShippedMusicTracks, StringComparer.OrdinalIgnoreCase);
		string[] musicFiles = DirAccess.GetFilesAt("res://Assets/Music");
		foreach (string fileName in musicFiles)
		{
			// Exported builds list imported resources with a ".remap" suffix; it is stripped so
			// the original path can be loaded. For example "Theme.ogg.remap" becomes "Theme.ogg".
			string playableName = fileName.EndsWith(".remap", StringComparison.OrdinalIgnoreCase)
				? fileName[..^".remap".Length]
				: fileName;
			if (playableName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
				playableName.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ||
				playableName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
			{
				musicPaths.Add("res://Assets/Music/" + playableName);
			}
		}
		_musicPlaylist.AddRange(musicPaths);
		GD.Print($"Music playlist prepared with {_musicPlaylist.Count} tracks.");
		ShuffleMusicPlaylist();
		// The first track is started with a deferred call rather than during setup.
		Callable.From(PlayNextMusicTrack).CallDeferred();
	}
	/// <summary>
	/// A 55 ms 920 Hz blip with a cubic decay: at the halfway point the envelope is 0.5³ = 0.125 of
	/// the 0.38 peak.
	/// </summary>
	private static AudioStreamWav CreateAuctionTickStream()
	{
		return CreateProceduralSound(
			durationSeconds: 0.055f,
			sample: (time, progress) =>
			{
				float envelope = MathF.Pow(1.0f - progress, 3.0f);
				return MathF.Sin(time * MathF.PI * 2.0f * 920.0f) * envelope * 0.38f;
			});
	}
	private static AudioStreamWav CreateTrainAcquisitionWhistleStream()
	{
		return CreateProceduralSound(
			durationSeconds: 0.72f,
			sample: (time, progress) =>
			{
				float envelope = MathF.Sin(MathF.PI * MathF.Min(1.0f, progress * 1.8f)) * MathF.Pow(1.0f - progress, 0.45f);
				// The pitch steps from 620 Hz to 760 Hz at 47% of the sound, with an overtone at
				// 2.01 times the base frequency.
				float frequency = progress < 0.47f ? 620.0f : 760.0f;
				float fundamental = MathF.Sin(time * MathF.PI * 2.0f * frequency);
				float harmonic = MathF.Sin(time * MathF.PI * 2.0f * frequency * 2.01f) * 0.28f;
				return (fundamental + harmonic) * envelope * 0.32f;
			});
	}
	private static AudioStreamWav CreateAuctionPriceDropStream()
	{
		return CreateProceduralSound(
			durationSeconds: 0.14f,
			sample: (time, progress) =>
			{
				// The frequency falls linearly from 760 Hz to 480 Hz over the 0.14 s, with a
				// quieter tone an octave below.
				float frequency = 760.0f - 280.0f * progress;
				float envelope = MathF.Pow(1.0f - progress, 2.2f);
				float tone =
					MathF.Sin(time * MathF.PI * 2.0f * frequency) * 0.34f +
					MathF.Sin(time * MathF.PI * 2.0f * frequency * 0.5f) * 0.14f;
				return tone * envelope;
			});
	}
	private static AudioStreamWav CreateAuctionHammerStream()
	{
		// Two strikes at 0 s and 0.105 s, the second quieter, over a 92 Hz ring that fades with
		// the fifth power of the remaining time.
		return CreateProceduralSound(
			durationSeconds: 0.38f,
			sample: (time, progress) =>
			{
				float ring = MathF.Sin(time * MathF.PI * 2.0f * 92.0f) * MathF.Pow(1.0f - progress, 5.0f) * 0.16f;
				return AuctionHammerImpact(time, 0.0f, 0.82f) + AuctionHammerImpact(time, 0.105f, 0.62f) + ring;
			});
	}
	/// <summary>
	/// Returns silence before the strike's start time. After the start, exp(-42·t) decays fast: at
	/// 50 ms the level is about e^-2.1 ≈ 0.12.
	/// </summary>
	private static float AuctionHammerImpact(float time, float start, float amplitude)
	{
		float localTime = time - start;
		if (localTime < 0.0f)
		{
			return 0.0f;
		}
		float envelope = MathF.Exp(-localTime * 42.0f);
		float click = MathF.Sin(localTime * MathF.PI * 2.0f * 1280.0f) * 0.32f;
		float body = MathF.Sin(localTime * MathF.PI * 2.0f * 235.0f) * 0.52f;
		// Multiplying two fast sines gives a rough, noise-like texture on top of the click and
		// body tones.
		float grain = MathF.Sin(localTime * 19873.0f) * MathF.Sin(localTime * 12347.0f) * 0.24f;
		return (click + body + grain) * envelope * amplitude;
	}
	/// <summary>
	/// Produces mono 16-bit PCM at 44100 Hz. For example, 0.055 s gives 2425 samples and a
	/// 4850-byte buffer. Time is in seconds. Progress runs from 0 on the first sample to exactly 1
	/// on the last.
	/// </summary>
	private static AudioStreamWav CreateProceduralSound(float durationSeconds, Func<float, float, float> sample)
	{
		// At least one sample is made, so zero or negative durations still yield a valid stream.
		int sampleCount = Math.Max(1, (int)(durationSeconds * 44100f));
		byte[] data = new byte[sampleCount * 2];
		for (int index = 0; index < sampleCount; index++)
		{
			float time = index / 44100f;
			float progress = index / (float)Math.Max(1, sampleCount - 1);
			// Sample values outside -1..1 are clipped to the short range instead of wrapping
			// around.
			short amplitude = (short)Math.Clamp(sample(time, progress) * short.MaxValue, short.MinValue, short.MaxValue);
			// The low byte is written first, which is the little-endian order 16-bit WAV data
			// uses.
			data[index * 2] = (byte)(amplitude & 0xff);
			data[index * 2 + 1] = (byte)((amplitude >> 8) & 0xff);
		}

		return new AudioStreamWav
		{
			Data = data,
			Format = AudioStreamWav.FormatEnum.Format16Bits,
			MixRate = 44100,
			Stereo = false,
			LoopMode = AudioStreamWav.LoopModeEnum.Disabled
		};
	}
	/// <summary>
	/// A missing bus is appended at the end, then named by its new last index.
	/// </summary>
	private static void EnsureAudioBus(string name)
	{
		if (AudioServer.GetBusIndex(name) >= 0)
		{
			return;
		}
		AudioServer.AddBus();
		AudioServer.SetBusName(AudioServer.BusCount - 1, name);
	}
	private static void ApplyAudioBusVolume(string busName, float volume)
	{
		int index = AudioServer.GetBusIndex(busName);
		if (index < 0)
		{
			return;
		}
		// Volume is linear from 0 to 1. At 0.001 or below the bus is muted, and the dB conversion
		// is floored at 0.001 (-60 dB) so LinearToDb never gets zero. For example, 0.5 becomes
		// about -6 dB.
		float clampedVolume = Mathf.Clamp(volume, 0.0f, 1.0f);
		AudioServer.SetBusMute(index, clampedVolume <= 0.001f);
		AudioServer.SetBusVolumeDb(index, Mathf.LinearToDb(Mathf.Max(clampedVolume, 0.001f)));
	}
	/// <summary>
	/// With savePreference false the clamped value is applied and shown but not written to
	/// preferences. The settings panel may still be null here.
	/// </summary>
	private void ApplyMusicVolume(float volume, bool savePreference)
	{
		_musicVolume = Mathf.Clamp(volume, 0.0f, 1.0f);
		ApplyAudioBusVolume("Music", _musicVolume);
		_gameSettingsPanel?.SetMusicVolume(_musicVolume);
		if (savePreference)
		{
			MainWindowPreferences.SaveMusicVolume(_musicVolume);
		}
	}
	private void ApplySoundEffectsVolume(float volume, bool savePreference)
	{
		_soundEffectsVolume = Mathf.Clamp(volume, 0.0f, 1.0f);
		ApplyAudioBusVolume("SFX", _soundEffectsVolume);
		_gameSettingsPanel?.SetSoundEffectsVolume(_soundEffectsVolume);
		if (savePreference)
		{
			MainWindowPreferences.SaveSoundEffectsVolume(_soundEffectsVolume);
		}
	}
	private void ApplyTrainBellScope(TrainBellScope scope, bool savePreference)
	{
		_trainBellScope = scope;
		_gameSettingsPanel?.SetTrainBellScope(scope);
		// The world view is updated only while it is a live Godot object. It receives whether all
		// trains ring, plus the human player's id.
		if (_worldView3D is GodotObject worldObject && GodotObject.IsInstanceValid(worldObject))
		{
			_worldView3D.SetTrainBellScope(scope == TrainBellScope.AllTrains, GetHumanPlayer()?.Id);
		}
		if (savePreference)
		{
			MainWindowPreferences.SaveTrainBellScope(scope);
		}
	}
	private void PlayNextMusicTrack()
	{
		// Trailer capture can turn music off. That stops the chain too, since each track's
		// Finished event calls back here.
		if (_trailerCaptureOptions is { PlayMusic: false })
		{
			return;
		}
		if (!_isOpen || _musicPlaylist.Count == 0 || _musicPlayer is null ||
			!GodotObject.IsInstanceValid(_musicPlayer))
		{
			return;
		}

		// A spent playlist is reshuffled, which resets the index to 0 before the read below.
		if (_musicPlaylistIndex >= _musicPlaylist.Count)
		{
			ShuffleMusicPlaylist();
		}
		string path = _musicPlaylist[_musicPlaylistIndex++];
		AudioStream? track = GD.Load<AudioStream>(path);
		// A track that fails to load is skipped by trying the next one on a later frame. The index
		// has already moved past it.
		if (track is null)
		{
			CallDeferred(nameof(PlayNextMusicTrack));
			return;
		}

		_lastMusicTrack = path;
		_musicPlayer.Stream = track;
		_musicPlayer.Play();
		UpdateMusicTrackLabel(path);
		GD.Print($"Music started: {path.GetFile()}, playing={_musicPlayer.Playing}, " +
			$"volume={_musicVolume:P0}.");
	}
	private void UpdateMusicTrackLabel(string path)
	{
		if (_musicTrackLabel is null || !GodotObject.IsInstanceValid(_musicTrackLabel))
		{
			return;
		}
		string trackName = System.IO.Path.GetFileNameWithoutExtension(path);
		_musicTrackLabel.Text = $"♪ {trackName}";
	}
	private void ShuffleMusicPlaylist()
	{
		// A Fisher–Yates shuffle: going down from the end, each slot swaps with a random slot at
		// or below it.
		for (int index = _musicPlaylist.Count - 1; index > 0; index--)
		{
			int otherIndex = System.Random.Shared.Next(index + 1);
			(_musicPlaylist[index], _musicPlaylist[otherIndex]) = (_musicPlaylist[otherIndex], _musicPlaylist[index]);
		}

		// Avoid starting with the song that was just playing when more than one file is available.
		if (_musicPlaylist.Count > 1 && string.Equals(_musicPlaylist[0], _lastMusicTrack, StringComparison.OrdinalIgnoreCase))
		{
			(_musicPlaylist[0], _musicPlaylist[1]) = (_musicPlaylist[1], _musicPlaylist[0]);
		}

		_musicPlaylistIndex = 0;
	}
	/// <summary>
	/// The strength is clamped to 0..1 and pushed to every view that exists; null targets are
	/// skipped.
	/// </summary>
	private void ApplyDepthOfFieldStrength(float strength, bool savePreference)
	{
		_depthOfFieldStrength = Mathf.Clamp(strength, 0f, 1f);
		_worldView3D?.SetDepthOfFieldStrength(_depthOfFieldStrength);
		_selectionCameraPanel?.SetDepthOfFieldStrength(_depthOfFieldStrength);
		_gameSettingsPanel?.SetDepthOfFieldStrength(_depthOfFieldStrength);
		if (savePreference)
		{
			MainWindowPreferences.SaveDepthOfFieldStrength(_depthOfFieldStrength);
		}
	}
	private void ApplyMapSurroundingsMode(MapSurroundingsMode mode, bool savePreference)
	{
		// Default is stored as WoodenTable, so neither the field nor the saved preference ever
		// holds Default.
		if (mode == MapSurroundingsMode.Default)
		{
			mode = MapSurroundingsMode.WoodenTable;
		}
		_mapSurroundingsMode = mode;
		_worldView3D?.SetMapSurroundingsMode(mode);
		_gameSettingsPanel?.SetMapSurroundingsMode(mode);
		if (savePreference)
		{
			MainWindowPreferences.SaveMapSurroundingsMode(mode);
		}
	}
	private void OpenSaveBrowser()
	{
		if (!GameSaveJson.CanManuallySave(_simulation.State))
		{
			return;
		}
		// Campaign checkpoints are left out of the overwrite list. The suggested name is "scenario
		// name - year".
		_saveLoadPanel.OpenForSave(
			GetSaveSummaries().Where(save => !save.IsCampaignCheckpoint).ToList(),
			$"{_simulation.State.ScenarioName} - {_simulation.State.CurrentYear}");
	}
	private void OpenLoadBrowser()
	{
		_saveLoadPanel.OpenForLoad(GetSaveSummaries());
	}
	private List<GameSaveSummary> GetSaveSummaries()
	{
		List<GameSaveSummary> saves = GameSaveJson.ListSaves(_savesDirectory, _campaignCheckpointPath);
		// Demo builds hide campaign checkpoints and saves from scenarios the demo policy does not
		// allow.
		return IsDemoRestricted
			? saves.Where(save => !save.IsCampaignCheckpoint && DemoContentPolicy.IsAllowedSaveScenario(save.Scenario)).ToList()
			: saves;
	}
	private void SetAutosavePreference(bool enabled, int intervalMonths)
	{
		_autosaveEnabled = enabled;
		// The interval is clamped to 1..120 months: 0 becomes 1 and 500 becomes 120. The next
		// autosave is rescheduled from the current month.
		_autosaveIntervalMonths = Math.Clamp(intervalMonths, 1, 120);
		AutosavePreference preference = new(_autosaveEnabled, _autosaveIntervalMonths);
		MainWindowPreferences.SaveAutosavePreference(preference);
		ScheduleNextAutosave();
		_gameSettingsPanel?.SetAutosavePreference(preference);
	}
	private int GetElapsedGameMonthIndex()
	{
		// One game month is 5 seconds of elapsed clock time; 12.5 s is month 2. The small epsilon
		// keeps a value like 14.9999999999 from rounding down to month 2 instead of 3.
		return Math.Max(0, (int)Math.Floor(_simulation.State.Clock.ElapsedSeconds / 5.0d + 0.000000001d));
	}
	private void ScheduleNextAutosave()
	{
		if (!_autosaveEnabled || !_gameStarted)
		{
			_nextAutosaveMonthIndex = int.MaxValue;
			return;
		}
		int elapsedMonth = GetElapsedGameMonthIndex();
		// Gives the next multiple of the interval strictly after the current month. With interval
		// 3, month 7 gives 9 and month 9 gives 12. The int.MaxValue set above means the month
		// check in TryWriteAutosave can never pass.
		_nextAutosaveMonthIndex = ((elapsedMonth / _autosaveIntervalMonths) + 1) * _autosaveIntervalMonths;
	}
	private bool CanAutosaveCurrentGame()
	{
		// "!= true" counts a missing lobby network as neither host nor client.
		return _autosaveEnabled &&
			_gameStarted &&
			!_simulation.State.IsGameOver &&
			!_simulation.State.IsSpectatorMode &&
			!string.Equals(_currentScoreMode, "Multiplayer", StringComparison.OrdinalIgnoreCase) &&
			_multiplayerLobbyNetwork?.IsHost != true &&
			_multiplayerLobbyNetwork?.IsClient != true &&
			GameSaveJson.CanManuallySave(_simulation.State);
	}
	private bool TryWriteAutosave(bool shutdown)
	{
		if (!CanAutosaveCurrentGame())
		{
			return false;
		}
		int elapsedMonth = GetElapsedGameMonthIndex();
		// A shutdown save skips the month check but still needs CanAutosaveCurrentGame.
		if (!shutdown && elapsedMonth < _nextAutosaveMonthIndex)
		{
			return false;
		}
		try
		{
			// Every autosave overwrites the same file, so only the latest one is kept.
			string path = System.IO.Path.Combine(_savesDirectory, "autosave.json");
			string name = "Autosave - " + _simulation.State.ScenarioName;
			GameSaveJson.Save(_simulation.State, path, _currentScoreMode, name);
			ScheduleNextAutosave();
			if (shutdown)
			{
				GD.Print("Autosaved " + _simulation.State.ScenarioName + " before shutdown.");
			}
			else
			{
				// During play a message is shown and the load button is refreshed. At shutdown it
				// is only logged.
				AddGameMessage($"Autosaved in {_simulation.State.CurrentYear}.");
				UpdateLoadGameButton();
			}
			return true;
		}
		catch (Exception exception)
		{
			// Avoid rewriting the same month repeatedly after an I/O problem.
			_nextAutosaveMonthIndex = elapsedMonth + 1;
			GD.PushWarning("Could not autosave game: " + exception.Message);
			return false;
		}
	}
	private void SaveCurrentGame(string saveName)
	{
		try
		{
			// The "N" format gives 32 hex digits with no hyphens, so each manual save gets a new
			// file and never overwrites another. Exceptions other than I/O and
			// InvalidOperationException are not caught here.
			string path = System.IO.Path.Combine(
				_savesDirectory,
				$"save-{Guid.NewGuid():N}.json");
			GameSaveJson.Save(_simulation.State, path, _currentScoreMode, saveName);
			AddGameMessage($"Saved '{saveName}' in {_simulation.State.CurrentYear}.");
			_gameSettingsPanel.SetSaveAvailability(true, true);
			_saveLoadPanel.Hide();
			UpdateLoadGameButton();
		}
		catch (Exception exception) when (exception is System.IO.IOException or InvalidOperationException)
		{
			ShowSaveLoadMessage("Could not save game", exception.Message);
		}
	}
	private void LoadSelectedSave(GameSaveSummary save)
	{
		// A checkpoint resumes the campaign map instead of loading a game file.
		if (save.IsCampaignCheckpoint)
		{
			_saveLoadPanel.Hide();
			ResumeIronRoad();
			return;
		}
		LoadManualSave(save.Path);
	}
	private void DeleteSelectedSave(GameSaveSummary save)
	{
		try
		{
			// A missing save file is skipped silently. Either way the button and the reopened
			// browser show the updated list.
			if (save.IsCampaignCheckpoint)
			{
				DeleteCampaignCheckpoint();
			}
			else if (System.IO.File.Exists(save.Path))
			{
				System.IO.File.Delete(save.Path);
			}
			UpdateLoadGameButton();
			OpenLoadBrowser();
		}
		catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
		{
			ShowSaveLoadMessage("Could not delete save", exception.Message);
		}
	}
	private void LoadManualSave(string path)
	{
		try
		{
			EnsureOpeningCompanyAuctionPanel();
			// Gameplay navigation is disabled before loading; it is restored by
			// UpdateTopNavigationAvailability whether the load succeeds or fails.
			_topNavigationBlind.SetGameplayAvailable(false);
			GameSaveDocument document = GameSaveJson.Load(path);
			// The demo rejection is thrown so the catch below reports it like any other load
			// failure.
			if (IsDemoRestricted && !DemoContentPolicy.IsAllowedScenario(document.State.ScenarioId))
			{
				throw new InvalidOperationException("This save belongs to content that is not available in the ValteBex demo.");
			}
			HideGameOverOverlay();
			HideFinishedGameInspectionControls();
			HideLegacyUpgradeOverlay();
			HideCampaignMap();
			// Campaign, replay, scoring and game-over fields from the previous session are cleared
			// before the new state is loaded.
			_campaignRun = null;
			_campaignProfile = null;
			_currentScoreMode = document.Mode;
			_currentDailyDate = null;
			_currentScoreRecorded = false;
			_newlyAchievedLeaderboardEntryKey = null;
			_currentReplayScenario = null;
			_gameOverShown = false;
			_gameStarted = true;
			// The loaded game starts paused, and the last running speed is set to 1 so unpausing
			// resumes at normal speed.
			_timeScale = 0;
			_lastNonPausedTimeScale = 1;
			ResetTransientGameUiState();
			_messageLog.Clear();
			ClearCompanyCards();
			_simulation.LoadGame(document.State);
			// Panels that keep a state of their own are pointed at the loaded one, as after a
			// multiplayer snapshot; one left open would otherwise go on showing the previous game.
			RebindStatePanels();
			ScheduleNextAutosave();
			// If the loaded state already has requests or proposal notices, those introductions
			// count as already shown.
			_firstRequestIntroductionShown = _simulation.State.Requests.Items.Count > 0;
			_firstProspectusIntroductionShown =
				_simulation.State.FactoryInvestments.PendingNotices.Any(notice =>
				notice.Kind == FactoryInvestmentNoticeKind.Proposal);
			EstablishPresidencyBaseline();
			_startScreen.Hide();
			_gameSettingsPanel.Hide();
			_saveLoadPanel.Hide();
			AddGameMessage(
				$"Loaded {_simulation.State.ScenarioName} in {_simulation.State.CurrentYear}. The game is paused.");
			Refresh();
			UpdateTopNavigationAvailability();
		}
		catch (Exception exception) when (exception is System.IO.IOException or InvalidOperationException or System.Text.Json.JsonException)
		{
			UpdateTopNavigationAvailability();
			ShowSaveLoadMessage("Could not load game", exception.Message);
		}
	}
	private void ResumeIronRoad()
	{
		try
		{
			// Without templates there is nothing to rebuild the run from, so this fails and shows
			// the error message.
			if (_startScenarioPaths.Count == 0)
			{
				throw new InvalidOperationException("No Iron Road scenario templates were found.");
			}
			RogueliteCampaignCheckpoint checkpoint = GameSaveJson.LoadCampaignCheckpoint(_campaignCheckpointPath);
			// Tutorial scenarios, found by the "-tutorial" id suffix, are excluded from the run's
			// scenario pool.
			List<GameScenario> scenarios = _startScenarioPaths
				.Select(GameContent.LoadScenario)
				.Where(scenario => !scenario.Id.EndsWith("-tutorial", StringComparison.OrdinalIgnoreCase))
				.ToList();
			// The run is rebuilt from the checkpoint's seed over the same scenario pool, then
			// restored to the checkpoint.
			_campaignRun = new RogueliteCampaignRun(checkpoint.Seed, scenarios, isDebugRun: false);
			_campaignRun.RestoreCheckpoint(checkpoint);
			_debugIronRoadRun = false;
			_campaignProfile = _campaignRun.Profile;
			_campaignPlayerName = checkpoint.PlayerName;
			_currentScoreMode = "Iron Road";
			_currentDailyDate = null;
			// The first available node is preselected; it is null when no node is available.
			_selectedCampaignNodeId = _campaignRun.GetAvailableNodes().FirstOrDefault()?.Id;
			_campaignPreviewWorlds.Clear();
			_startScreen.Hide();
			ShowCampaignMap();
		}
		catch (Exception exception) when (exception is System.IO.IOException or InvalidOperationException or System.Text.Json.JsonException)
		{
			ShowSaveLoadMessage("Could not resume Iron Road", exception.Message);
		}
	}
	private void UpdateLoadGameButton()
	{
		if (_loadGameButton is null)
		{
			return;
		}
		_loadGameButton.Disabled = GetSaveSummaries().Count == 0;
		// In demo mode the button is hidden when disabled; otherwise it stays visible but
		// disabled.
		_loadGameButton.Visible = !_isDemoMode || !_loadGameButton.Disabled;
		_loadGameButton.TooltipText = _loadGameButton.Disabled
			? "LOAD GAME\nNo saved games are available."
			: "LOAD GAME\nChoose a saved Sandbox, Scenario,\nor Iron Road game.";
	}
	private void ShowSaveLoadMessage(
		string title,
		string message,
		bool separateSentences = false)
	{
		NoticeDialog dialog = new();
		AddChild(dialog);
		// The title and message pass through DomainText for display. The playtest log records the
		// raw, untranslated strings.
		dialog.Open(
			GameLocalization.DomainText(title),
			GameLocalization.DomainText(message),
			separateSentences);
		PlaytestLog.RecordNotification(
			_simulation.State,
			"notice_shown",
			"notice_dialog",
			"shown_dialog",
			new
			{
				title,
				message
			});
	}
}
