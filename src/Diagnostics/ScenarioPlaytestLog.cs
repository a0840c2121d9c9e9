/*
 * Records playtest telemetry for the "last-harbour" scenario as a JSON-lines timeline in a
 * per-session folder, plus gzip save-state snapshots. Every public entry point runs inside Safely,
 * and nearly all of them first call EnsureSession. EnsureSession opens a new folder and resets the
 * per-session state whenever the set of player ids changes. Tick drives the periodic work: it
 * detects rewinds, logs changes in charter progress and lead, writes plan changes, and writes
 * monthly and final snapshots. Human actions are bracketed by a Begin call and EndHumanDecision,
 * and the Decision returned by the Begin call carries the before-context to the result entry.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Saving;
using ValteBex.Scenarios;
using ValteBex.Trains;

namespace ValteBex.Diagnostics;

/// <summary>
/// Timeline files go under root/last-harbour. reportError is told once, when logging stops after a
/// caught I/O or serialization failure.
/// </summary>
public sealed class ScenarioPlaytestLog(string root, Action<string>? reportError = null)
{
  /// <summary>
  /// Used for payload snapshots. It writes camelCase names and enums as strings, and NaN and
  /// Infinity as named literals instead of throwing.
  /// </summary>
  private static readonly JsonSerializerOptions TelemetryJson =
    new()
    {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
      Converters = { new JsonStringEnumConverter() }
    };

  /// <summary>
  /// Used for the envelope of each timeline line and for the plan diff. It keeps the declared
  /// property names and numeric enums, and also allows named floating-point literals.
  /// </summary>
  private static readonly JsonSerializerOptions LogJson =
    new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

  /// <summary>
  /// Wall-clock time since the session started; it feeds RealSeconds and how long a view stayed
  /// open.
  /// </summary>
  private readonly Stopwatch _realClock = new();
  /// <summary>
  /// _eventSequence numbers every timeline line. _humanSequence numbers human decisions, so the gap
  /// between two of its values counts the actions taken in between.
  /// </summary>
  private long _eventSequence;
  private long _humanSequence;
  private double _gameSpeed = 1;
  private bool _applicationFocused = true;
  /// <summary>
  /// Open views keyed by screen name, and in-progress drafts keyed by draft name.
  /// </summary>
  private readonly Dictionary<string, ViewSession> _views = [];
  private readonly Dictionary<string, DraftSession> _drafts = [];
  private bool _telemetryClosed;
  private double? _lastSimulationTime;
  /// <summary>
  /// Last serialized progress for each company, and last raw JSON for each deduplication key plus
  /// exposure. These suppress repeat entries.
  /// </summary>
  private readonly Dictionary<Guid, string> _objectiveStates = [];
  private readonly Dictionary<string, string> _exposures = [];
  /// <summary>
  /// Last leadership state: "player", "opponent", "tied", or null before any baseline.
  /// </summary>
  private string? _leader;
  /// <summary>
  /// Player ids joined with '-'. A different value starts a new session folder.
  /// </summary>
  private string? _identity;
  private string? _directory;
  /// <summary>
  /// Year*12+month of the last snapshot. It starts at -1 so the first Tick of a session always
  /// writes a snapshot.
  /// </summary>
  private int _month = -1;
  private bool _finished;
  /// <summary>
  /// Set after the first caught failure, and never cleared, so all later calls do nothing.
  /// </summary>
  private bool _disabled;
  private string? _plan;
  /// <summary>
  /// _elapsed is the delta accumulated since the last plan check. _snapshot numbers the snapshot
  /// files and is not reset by a rewind.
  /// </summary>
  private double _elapsed;
  private int _snapshot;

  public string? DirectoryPath => _directory;

  /// <summary>
  /// Clears the per-session decision state. Only EnsureSession calls this, when the player set
  /// changes.
  /// </summary>
  private void ResetDecisionTelemetry()
  {
    _realClock.Restart();
    _eventSequence = 0;
    _humanSequence = 0;
    _lastSimulationTime = null;
    _views.Clear();
    _drafts.Clear();
    _objectiveStates.Clear();
    _exposures.Clear();
    _leader = null;
  }

  /// <summary>
  /// Serializes to a standalone JsonElement now, so later changes to the source object do not alter
  /// what is logged.
  /// </summary>
  private static JsonElement Freeze(object? value) =>
    JsonSerializer.SerializeToElement(value, TelemetryJson);

  /// <summary>
  /// Reads a public CompanyId property by reflection. The result is null when the command type has
  /// no such property or its value is null.
  /// </summary>
  public static Guid? CommandCompany(ICommand command) =>
    command.GetType().GetProperty("CompanyId")?.GetValue(command) as Guid?;

  /// <summary>
  /// Must run before the command is applied: a SaveTrainRouteCommand counts as "edit_route" only if
  /// its route id already exists. Unlisted types use the type name with "Command" removed, so
  /// "FooCommand" becomes "Foo".
  /// </summary>
  public static string CommandCategory(GameState state, ICommand command) =>
    command switch
    {
      SaveTrainRouteCommand c =>
        state.TrainRoutes.Any(r => r.Id == c.Route.Id) ? "edit_route" : "create_route",
      BuildTrackRouteCommand => "build_track",
      ModifyTrackCommand t => t.Remove ? "remove_track" : "upgrade_track",
      BuyTrainCommand or BuyUsedTrainCommand or BuildBlueprintTrainCommand => "buy_train",
      SellTrainCommand or SellTrainToMarketCommand => "sell_train",
      IssueCompanySharesCommand or FloatCompanyCommand => "sell_shares",
      BuyPublicUnitsCommand or AcquireUnitsCommand => "buy_shares",
      SellUnitsCommand => "sell_shares_personal",
      BuyBackPublicUnitsCommand => "buyback_shares",
      BuildStationCommand => "build_station",
      UpgradeStationCommand => "upgrade_station",
      ImproveOperationsCommand => "upgrade_operations",
      UpdateTrainServiceCommand => "change_service_orders",
      ClearTrainCargoCommand => "change_cargo",
      AssignTrainServiceCommand => "assign_service",
      SetTrainServiceRunningCommand => "change_service_running",
      SetFactoryOperationsCommand => "change_factory_operations",
      TakePlayerLoanCommand => "borrow_personal",
      RepayPlayerLoanCommand => "repay_personal_loan",
      _ => command.GetType().Name.Replace("Command", "")
    };

  /// <summary>
  /// Returns null, and logs nothing, unless the session is active and the actor is a human player.
  /// Otherwise it takes the next human sequence number and captures the before-context. The
  /// "initiated" entry lists the ids of views that are currently open.
  /// </summary>
  public Decision? BeginHumanDecision(GameState state, Guid? actor, string category,
    Guid? companyId, object? details)
  {
    Decision? decision = null;
    Safely(() =>
    {
      if (!EnsureSession(state) || actor is not { } id
        || !state.Players.Any(p => p.Id == id && p.IsHuman)) return;
      decision = new Decision(++_humanSequence, id, companyId, category,
        Freeze(Context(state, id, companyId)));
      Append(state, "human_decision", new
      {
        decision.Sequence,
        Actor = id,
        Category = category,
        Company = companyId,
        Outcome = "initiated",
        Details = Freeze(details),
        decision.Before,
        PriorSignals = _views.Values.Select(v => v.Id).ToArray()
      });
    });
    return decision;
  }

  /// <summary>
  /// Derives the category and company from the command and logs the command's fields. It then
  /// delegates to BeginHumanDecision, so the same human-player check applies.
  /// </summary>
  public Decision? BeginHumanCommand(GameState state, Guid? actor,
    ICommand command, string? category = null)
  {
    Decision? decision = null;
    Safely(() =>
    {
      if (!EnsureSession(state) || actor is not { } id) return;
      decision = BeginHumanDecision(state, id, category ?? CommandCategory(state, command),
        CommandCompany(command), new
        {
          Type = command.GetType().Name,
          Fields = JsonSerializer.SerializeToElement(command, command.GetType(), TelemetryJson)
        });
    });
    return decision;
  }

  /// <summary>
  /// Logs the outcome with an after-context, for comparison with decision.Before. A null decision,
  /// such as one from a non-human actor, logs nothing.
  /// </summary>
  public void EndHumanDecision(GameState state, Decision? decision, string outcome, string? reason = null) =>
    Safely(() =>
    {
      if (decision is null || !EnsureSession(state)) return;
      Append(state, "human_decision_result", new
      {
        decision.Sequence,
        decision.Category,
        decision.Actor,
        decision.Company,
        Outcome = outcome,
        Reason = reason,
        After = Freeze(Context(state, decision.Actor, decision.Company))
      });
      // A committed track build or route save closes the matching draft, so its final revision is
      // logged with the commit.
      if (outcome == "committed" && decision.Category == "build_track")
        EndDraft(state, "track", "track_build_committed", decision.Company);
      if (outcome == "committed"
        && decision.Category is "create_route" or "edit_route")
        EndDraft(state, "route", "route_edit_committed", decision.Company);
    });

  /// <summary>
  /// Resolves the company as the given id when it matches, else the first company the actor
  /// presides over. Company fields stay null when neither exists.
  /// </summary>
  private object Context(GameState state, Guid actor, Guid? companyId)
  {
    Player? player = state.Players.FirstOrDefault(p => p.Id == actor);
    Company? company = state.Companies.FirstOrDefault(c => c.Id == companyId)
      ?? state.Companies.FirstOrDefault(c => c.PresidentId == actor);
    var trains = state.CompanyTrains.Where(t => t.CompanyId == company?.Id).ToList();
    return new
    {
      PlayerCash = player?.Cash,
      PlayerLoanBalance = player?.OutstandingLoanBalance,
      Company = company?.Id, CompanyName = company?.Name,
      Treasury = company?.Treasury, UnitPrice = company?.UnitPrice,
      IssuedUnits = company?.IssuedUnits,
      DividendPayoutPercent = company?.DividendPayoutPercent,
      Operations = company?.Operations,
      CompanyServices = company == null ? 0 : state.CountActiveServices(company.Id),
      CompanyServicePending = company != null && !state.CanStartService(company),
      TrainAssets = trains.Count,
      IdleTrainAssets = trains.Count(t =>
        !t.AssignedServiceId.HasValue
        || t.RunState == TrainRunState.Idle),
      VisibleTrainStocks = state.TrainTypes.Values
        .Where(t => TrainCatalogue.IsAvailable(state, t)).Select(t => new
        {
          t.Id,
          Price = company == null ? t.PurchaseCost : state.GetTrainPurchaseCost(company, t),
          Remaining = TrainCatalogue.GetRemainingQuantity(state, t),
          t.PassengerCapacity, t.CargoCapacity
        }).ToArray(),
      Objective = ObjectiveContext(state, actor)
    };
  }

  /// <summary>
  /// Null when the scenario defines no production race. Otherwise it gives, per company, the
  /// completion index and the amount still missing for each requirement, floored at zero.
  /// </summary>
  private static object? ObjectiveContext(GameState state, Guid actor)
  {
    ScenarioProductionRaceDefinition? race =
      ScenarioProductionRace.Definition(state);
    if (race is null) return null;
    return new
    {
      Method = "equal_weight_requirement_completion_index_not_win_probability",
      Definition = new
      {
        race.Name, race.Resource, race.MinimumProduced,
        Export = race.Quantity, race.MinimumRevenue,
        race.MinimumCitiesServed,
        race.RequirePassengerService
      },
      Companies = state.Companies.Select(c =>
      {
        var progress = ScenarioProductionRace.Progress(state, c);
        return new
        {
          Company = c.Id, c.Name,
          IsPlayer = c.PresidentId == actor,
          Progress = progress,
          Index = ProgressIndex(progress, race),
          Gap = new
          {
            RemainingProduced = Math.Max(0,
              race.MinimumProduced - progress.Produced),
            RemainingExport = Math.Max(0,
              race.Quantity - progress.Exported),
            RemainingRevenue = Math.Max(0,
              race.MinimumRevenue - progress.Revenue),
            RemainingCities = Math.Max(0,
              race.MinimumCitiesServed - progress.CitiesServed),
            PassengerPending = race.RequirePassengerService
              && !progress.PassengerRunning,
            InPlay = c.PresidentId is not null
              && !c.IsInReceivership
              && state.Players.Any(player => player.Id == c.PresidentId
                && !player.IsBankrupt)
          }
        };
      }).ToArray()
    };
  }

  /// <summary>
  /// Averages the completion fraction of each requirement as a percentage rounded to 2 places. A
  /// requirement of zero or less counts as met. Example without passenger service: produced 50/100,
  /// exported 50/50, revenue 2000/1000, cities 1/4 give 0.5+1+1+0.25 = 2.75, divided by 4 and times
  /// 100 = 68.75.
  /// </summary>
  private static decimal ProgressIndex(ScenarioProductionRaceProgress p,
    ScenarioProductionRaceDefinition r)
  {
    decimal Portion(decimal value, decimal requirement) =>
      requirement <= 0 ? 1 :
      Math.Clamp(value / requirement, 0, 1);
    return Math.Round(100 * (
      Portion(p.Produced, r.MinimumProduced)
      + Portion(p.Exported, r.Quantity)
      + Portion(p.Revenue, r.MinimumRevenue)
      + Portion(p.CitiesServed, r.MinimumCitiesServed)
      + (r.RequirePassengerService
        ? (p.PassengerRunning ? 1 : 0) : 0)
    ) / (r.RequirePassengerService ? 5 : 4), 2);
  }

  /// <summary>
  /// Runs on every Tick. It needs a race definition and a human player, and the first human player
  /// counts as "the player".
  /// </summary>
  private void ObserveObjectivePressure(GameState state)
  {
    ScenarioProductionRaceDefinition? race =
      ScenarioProductionRace.Definition(state);
    Player? player = state.Players.FirstOrDefault(p => p.IsHuman);
    if (race is null || player is null) return;

    bool objectiveChanged = false;
    foreach (Company c in state.Companies)
    {
      ScenarioProductionRaceProgress p =
        ScenarioProductionRace.Progress(state, c);
      string signature = JsonSerializer.Serialize(p);
      // Unchanged progress is skipped. The first sighting of a company is logged with Baseline
      // true.
      if (_objectiveStates.GetValueOrDefault(c.Id) == signature) continue;
      bool firstState = !_objectiveStates.ContainsKey(c.Id);
      _objectiveStates[c.Id] = signature;
      objectiveChanged = true;
      Append(state, c.PresidentId == player.Id
        ? "player_charter_progress_changed"
        : "opponent_charter_progress_changed",
        new
        {
          Baseline = firstState, Company = c.Id,
          Progress = p, Index = ProgressIndex(p, race),
          Reason = "simulation_observed"
        });
      // A gap_to_win snapshot for all companies follows each company whose progress changed.
      Append(state, "gap_to_win", Freeze(ObjectiveContext(state, player.Id)));
    }
    if (!objectiveChanged) return;

    // Leadership is recomputed only when some progress changed. More than one company at the top
    // index means "tied", and a single leader not run by the player means "opponent".
    var ranked = state.Companies.Select(c =>
      (c.PresidentId, Index: ProgressIndex(
        ScenarioProductionRace.Progress(state, c), race))).ToList();
    if (ranked.Count == 0) return;
    decimal best = ranked.Max(c => c.Index);
    var leaders = ranked.Where(c => c.Index == best).ToList();
    string current = leaders.Count == 1
      ? leaders[0].PresidentId == player.Id ? "player" : "opponent"
      : "tied";
    if (current == _leader) return;
    string? previous = _leader;
    _leader = current;
    // The first state logs charter_lead_baseline, a tie logs charter_lead_tied, and otherwise
    // player_took_lead or opponent_took_lead.
    Append(state, previous is null ? "charter_lead_baseline"
      : current == "tied" ? "charter_lead_tied" : current + "_took_lead",
      new
      {
        Previous = previous, Current = current, Index = best,
        Method = "equal_weight_requirement_completion_index"
      });
  }

  public void ObserveSpeed(GameState state, double speed, string source)
  {
    Safely(() =>
    {
      // The speed is still tracked without a session, so later envelopes report the right
      // GameSpeed and Paused.
      if (!EnsureSession(state)) { _gameSpeed = speed; return; }
      if (speed == _gameSpeed) return;
      double previous = _gameSpeed;
      _gameSpeed = speed;
      // Speed 0 logs "paused", leaving 0 logs "resumed", and any other change logs
      // "speed_changed".
      Append(state, speed == 0 ? "paused" : previous == 0 ? "resumed" : "speed_changed",
        new { From = previous, To = speed, Source = source });
    });
  }

  public void ObserveFocus(GameState state, bool focused)
  {
    Safely(() =>
    {
      // The focus flag changes only while a session is active.
      if (focused == _applicationFocused || !EnsureSession(state)) return;
      _applicationFocused = focused;
      Append(state, "application_focus", new { Focused = focused });
    });
  }

  /// <summary>
  /// Keeps one open session per screen. If the screen is shown again with a different company or
  /// details, the old view is closed with reason context_changed and a new one is opened. For
  /// example, opened at 10 s with 3 human actions and closed at 25 s with 5 gives SecondsOpen 15
  /// and ActionsWhileOpen 2.
  /// </summary>
  public void ObserveView(GameState state, string screen, bool visible,
    Guid? companyId = null, object? details = null)
  {
    Safely(() =>
    {
      if (!EnsureSession(state)) return;
      string signature = JsonSerializer.Serialize(new { companyId, details }, TelemetryJson);
      if (_views.TryGetValue(screen, out ViewSession existing))
      {
        if (visible && existing.Signature == signature) return;
        Append(state, "player_view", new
        {
          Name = screen, Event = "closed", View = existing.Id, existing.Company,
          SecondsOpen = _realClock.Elapsed.TotalSeconds - existing.StartedAt,
          ActionsWhileOpen = _humanSequence - existing.ActionAtOpen,
          Reason = visible ? "context_changed" : "hidden"
        });
        _views.Remove(screen);
      }
      if (!visible) return;
      var session = new ViewSession(Guid.NewGuid().ToString("N"), signature,
        _realClock.Elapsed.TotalSeconds, _humanSequence, companyId);
      _views[screen] = session;
      Append(state, "player_view", new
      {
        Name = screen, Event = "opened", View = session.Id, Company = companyId,
        Details = details, AttentionExemption = "rendered_view_not_proof_of_attention"
      });
    });
  }

  /// <summary>
  /// Logs each distinct revision of a named draft. The first uses the started label and later ones
  /// use changed. The id stays the same and Revision counts up from 1. Details identical to the
  /// last revision are ignored.
  /// </summary>
  public void ObserveDraft(GameState state, string draft, string started,
    string changed, object details, Guid? companyId)
  {
    Safely(() =>
    {
      if (!EnsureSession(state)) return;
      string signature = JsonSerializer.Serialize(details, TelemetryJson);
      _drafts.TryGetValue(draft, out DraftSession? existing);
      if (existing?.Signature == signature) return;
      string type = existing is null ? started : changed;
      var next = new DraftSession(existing?.Id ?? Guid.NewGuid().ToString("N"),
        signature, (existing?.Revision ?? 0) + 1);
      _drafts[draft] = next;
      Append(state, "decision_revision", new
      {
        Type = type, Draft = draft, Decision = next.Id, next.Revision,
        Company = companyId, Details = Freeze(details),
        DecisionAction = _humanSequence
      });
    });
  }

  public void EndDraft(GameState state, string draft, string category,
    Guid? companyId = null) => Safely(() =>
  {
    // Does nothing if the draft is not open. Otherwise it removes the draft and logs its last
    // details, rebuilt from the stored signature.
    if (!EnsureSession(state) || !_drafts.Remove(draft, out DraftSession? session)) return;
    Append(state, "decision_revision", new
    {
      Type = category, Draft = draft, Decision = session.Id,
      session.Revision, Company = companyId,
      Details = JsonSerializer.Deserialize<JsonElement>(session.Signature)
    });
  });

  public void RecordUiEvent(GameState state, string category, Guid? companyId,
    object? details = null) => Safely(() =>
  {
    if (EnsureSession(state)) Append(state, "decision_revision",
      new { Type = category, Company = companyId, Details = details });
  });

  /// <summary>
  /// With a deduplication key, the entry is repeated only when the details differ from the last
  /// ones logged under the same key and exposure. Without a key, every call is logged with a fresh
  /// id.
  /// </summary>
  public void RecordNotification(GameState state, string category, string source,
    string exposure, object details, string? deduplicationKey = null) =>
    Safely(() =>
    {
      if (!EnsureSession(state)) return;
      JsonElement element = Freeze(details);
      if (deduplicationKey is not null)
      {
        string value = element.GetRawText();
        string key = deduplicationKey + ":" + exposure;
        if (_exposures.GetValueOrDefault(key) == value) return;
        _exposures[key] = value;
      }
      Append(state, "strategic_notification", new
      {
        Id = deduplicationKey ?? Guid.NewGuid().ToString("N"),
        Category = category, Source = source, Exposure = exposure,
        Details = element
      });
    });

  /// <summary>
  /// Clearing the identity makes the next EnsureSession start a new folder rather than append to
  /// the closed one.
  /// </summary>
  public void ResumeTelemetry()
  {
    if (!_telemetryClosed) return;
    _telemetryClosed = false;
    _identity = null;
  }

  /// <summary>
  /// A clock that runs backwards, as after loading an earlier state, closes all views and logs a
  /// boundary. It also clears the state that depends on the run, so baselines, the plan and a
  /// snapshot are written again. Sequences and snapshot numbering carry on.
  /// </summary>
  private void ObserveSimulationTime(GameState state)
  {
    if (_lastSimulationTime is { } last && state.Clock.ElapsedSeconds < last)
    {
      foreach (string screen in _views.Keys.ToArray())
        ObserveView(state, screen, false);
      Append(state, "session_boundary", new
      {
        Reason = "simulation_rewound",
        From = last,
        To = state.Clock.ElapsedSeconds
      });
      _drafts.Clear();
      _objectiveStates.Clear();
      _exposures.Clear();
      _leader = null;
      _month = -1;
      _finished = false;
      _plan = null;
    }
    _lastSimulationTime = state.Clock.ElapsedSeconds;
  }

  /// <summary>
  /// Checks _directory rather than calling EnsureSession, so it is a no-op before any session.
  /// Views close before the flag is set, because ObserveView needs EnsureSession to succeed. Drafts
  /// still open are listed in the boundary entry.
  /// </summary>
  public void CloseTelemetry(GameState state, string reason) => Safely(() =>
  {
    if (_directory is null || _telemetryClosed) return;
    foreach (string screen in _views.Keys.ToArray())
      ObserveView(state, screen, false);
    Append(state, "session_boundary",
      new { Reason = reason, Drafts = _drafts.Keys.ToArray() });
    _telemetryClosed = true;
  });

  public void RecordEvent(GameState state, string message) => Safely(() =>
  {
    if (!EnsureSession(state)) return;
    Append(state, "event", message);
  });

  /// <summary>
  /// Order matters: rewind detection runs before the objective checks so their baselines reset
  /// first. The work below then runs only on a new month, on the first game-over tick, or once
  /// accumulated delta reaches 1.
  /// </summary>
  public void Tick(GameState state, double delta) => Safely(() =>
  {
    if (!EnsureSession(state)) return;
    ObserveSimulationTime(state);
    ObserveObjectivePressure(state);
    int month = state.CurrentYear * 12 + state.CurrentMonth;
    _elapsed += delta;
    bool monthChanged = month != _month;
    bool finishing = state.IsGameOver && !_finished;
    if (!monthChanged && !finishing && _elapsed < 1) return;
    _elapsed = 0;
    // Serialized with LogJson as a comparable string. It is logged only when it differs from the
    // previous plan, and is parsed back so it nests as JSON and not as a quoted string.
    string plan = JsonSerializer.Serialize(new
    {
      Companies = state.Companies.Select(c => new
      {
        c.Id, c.PresidentId, c.DividendPayoutPercent, c.Operations
      }),
      Routes = state.TrainRoutes.Select(r => new
      {
        r.Id, r.CompanyId, r.Name, r.Stops, r.Legs
      }),
      Services = state.TrainServices.Select(s => new
      {
        s.Id, s.CompanyId, s.CompanyTrainId, s.TrainRouteId,
        s.IsEnabled, s.IsRunning, s.OrdersByLegIndex, s.DepartureRulesByLegIndex
      }),
      Trains = state.CompanyTrains.Select(t => new
      {
        t.Id, t.CompanyId, t.TrainTypeId, t.AssignedServiceId, t.Carriages
      }),
      Track = state.World.Edges
        .Where(e => e.OwnerCompanyId.HasValue || e.BuildingCompanyId.HasValue
          || e.QueuedCompanyId.HasValue)
        .Select(e => new
        {
          e.A, e.B, e.OwnerCompanyId, e.BuildingCompanyId, e.QueuedCompanyId
        })
    }, LogJson);
    if (plan != _plan)
    {
      Append(state, "plan", JsonSerializer.Deserialize<JsonElement>(plan));
      _plan = plan;
    }
    // Each month and the game-over tick write one full save. For example, snapshot 7 in year 1890,
    // month 3 becomes 00007-1890-03.json.gz, with -final added when finishing. _finished stops the
    // final save from repeating.
    if (monthChanged | finishing)
    {
      string file = $"{++_snapshot:D5}-{state.CurrentYear}-{state.CurrentMonth:D2}"
        + $"{(finishing ? "-final" : "")}.json.gz";
      using (FileStream stream = File.Create(Path.Combine(_directory!, file)))
      using (var gzip = new GZipStream(stream, CompressionLevel.Fastest))
      using (var writer = new StreamWriter(gzip, Encoding.UTF8))
        writer.Write(GameSaveJson.SerializeState(state));
      Append(state, finishing ? "final" : "snapshot", file);
      _month = month;
      _finished = state.IsGameOver;
    }
  });

  /// <summary>
  /// This gate passes only for the last-harbour scenario with at least one player and open
  /// telemetry. A new player-id set creates a UTC-timestamped folder with a random suffix, resets
  /// the counters, and logs a session header.
  /// </summary>
  private bool EnsureSession(GameState state)
  {
    if (_telemetryClosed || state.ScenarioId != "last-harbour"
      || state.Players.Count == 0) return false;
    string identity = string.Join("-", state.Players.Select(p => p.Id));
    if (_identity == identity) return true;
    _identity = identity;
    ResetDecisionTelemetry();
    _directory = Path.Combine(root, "last-harbour",
      $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
    Directory.CreateDirectory(_directory);
    _month = -1;
    _finished = false;
    _plan = null;
    _snapshot = 0;
    Append(state, "session", new
    {
      state.ScenarioId,
      state.ScenarioName,
      state.AiDecisionSeed,
      Players = state.Players.Select(p => new { p.Id, p.Name, p.IsHuman }),
      Note = "Recording starts here; this may be a loaded game. Monthly gzip files contain complete save states."
    });
    return true;
  }

  /// <summary>
  /// Appends one line to timeline.jsonl in the current folder. _directory is set because every
  /// caller has passed EnsureSession or checked it. Each line carries a shared envelope of
  /// counters, speed, focus and game date.
  /// </summary>
  private void Append(GameState state, string kind, object? data)
  {
    string path = Path.Combine(_directory!, "timeline.jsonl");
    File.AppendAllText(path, JsonSerializer.Serialize(new
    {
      Schema = 2,
      Sequence = ++_eventSequence,
      Session = Path.GetFileName(_directory),
      RealSeconds = _realClock.Elapsed.TotalSeconds,
      HumanActions = _humanSequence,
      GameSpeed = _gameSpeed,
      Paused = _gameSpeed == 0,
      Focused = _applicationFocused,
      UtcTime = DateTime.UtcNow,
      Year = state.CurrentYear,
      Month = state.CurrentMonth,
      SimulationSeconds = state.Clock.ElapsedSeconds,
      Kind = kind,
      Data = data
    }, LogJson) + Environment.NewLine, Encoding.UTF8);
  }

  /// <summary>
  /// Only I/O, access, JSON and not-supported errors are caught. The first one turns logging off
  /// for good and reports the message. Any other exception reaches the caller.
  /// </summary>
  private void Safely(Action action)
  {
    if (_disabled) return;
    try
    {
      action();
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
      or JsonException or NotSupportedException)
    {
      _disabled = true;
      reportError?.Invoke("Playtest logging stopped: " + ex.Message);
    }
  }

  private sealed record DraftSession(string Id, string Signature, int Revision);
  private sealed record ViewSession(string Id, string Signature, double StartedAt,
    long ActionAtOpen, Guid? Company);

  /// <summary>
  /// Returned by the Begin methods and passed back to EndHumanDecision, which logs After beside
  /// this Before.
  /// </summary>
  public sealed record Decision(long Sequence, Guid Actor, Guid? Company,
    string Category, JsonElement Before);
}
