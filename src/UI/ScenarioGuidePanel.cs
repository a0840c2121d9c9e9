/*
 * Displays a floating guide panel that renders either the active scenario script's stages and
 * tasks or, when a production race is defined for the state, a per-company race scoreboard, both
 * as BBCode text. RefreshView is the entry point: it takes the race path first and otherwise
 * builds the stage text, playing a short "step complete" fade when the stage index advances. Once
 * attached to a host window, the panel's visibility, size and position are applied to that window,
 * and dragging the header drags the window. ResizeToContents and ClampToViewport keep the window
 * fitted to its text and 8 pixels inside the parent viewport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Localization;
using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.UI;

[Godot.ScriptPath("res://Scenes/ScenarioGuidePanel.cs")]
public partial class ScenarioGuidePanel : PanelContainer
{
 [Signal] public delegate void DismissRequestedEventHandler();
 /// <summary>
 /// Reports true while the body is shown, that is, while the panel is not collapsed.
 /// </summary>
 public bool TelemetryExpanded => !_collapsed;
 private readonly Label _progressLabel, _titleLabel, _transitionLabel;
 private readonly RichTextLabel _stepsLabel;
 private readonly Button _dismissButton;
 private readonly VBoxContainer _body;
 private readonly Button _collapseButton;
 private bool _collapsed;
 private Window _hostWindow;
 /// <summary>
 /// Stage index seen on the previous refresh; -1 means none yet, so the first refresh after
 /// construction or DismissForMenu never plays the transition.
 /// </summary>
 private int _lastCompleted = -1;
 /// <summary>
 /// Kept so that a new transition or a dismiss can kill a fade that is still running.
 /// </summary>
 private Tween _transitionTween;
 public ScenarioGuidePanel()
 {
 // The panel starts hidden; RefreshView decides visibility on every call.
 Name = nameof(ScenarioGuidePanel); Visible = false; ZIndex = 90; MouseFilter = MouseFilterEnum.Pass;
 // Default placement without a host window: top-left at x 400, y 52, spanning 359 pixels to
 // OffsetRight 759.
 CustomMinimumSize = new(350,0); SetAnchorsPreset(LayoutPreset.TopLeft,false); OffsetLeft = 400; OffsetTop = 52; OffsetRight = 759;
 AddThemeStyleboxOverride("panel", GameTheme.Panel(background: new Color(0.095f, 0.105f, 0.105f, 0.97f), border: new("#B88A38"), radius: 7, borderWidth: 1));
 var margin = new MarginContainer(); margin.AddThemeConstantOverride("margin_left",14); margin.AddThemeConstantOverride("margin_top",11); margin.AddThemeConstantOverride("margin_right",14); margin.AddThemeConstantOverride("margin_bottom",12); AddChild(margin);
 var outer = new VBoxContainer(); outer.AddThemeConstantOverride("separation",7); margin.AddChild(outer);
 // The header stops mouse events so left presses reach HandleTitleInput, which makes it the drag
 // handle.
 var header = new HBoxContainer { MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.Move, SizeFlagsHorizontal = SizeFlags.ExpandFill };
 header.GuiInput += HandleTitleInput; outer.AddChild(header);
 _titleLabel = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter=MouseFilterEnum.Ignore }; GameTheme.ApplyLabel(_titleLabel,false,17); _titleLabel.AddThemeColorOverride("font_color",GameTheme.BrassBright); header.AddChild(_titleLabel);
 _collapseButton = new() { Text="-", CustomMinimumSize=new(30,28) }; GameTheme.ApplyButton(_collapseButton,false); _collapseButton.Pressed += ToggleCollapsed; header.AddChild(_collapseButton);
 _body = new VBoxContainer(); _body.AddThemeConstantOverride("separation",7); outer.AddChild(_body);
 _progressLabel = new(); GameTheme.ApplyLabel(_progressLabel,true,12); _body.AddChild(_progressLabel);
 _transitionLabel = new() { Text="✓ STEP COMPLETE", Visible=false, HorizontalAlignment=HorizontalAlignment.Center, SizeFlagsHorizontal=SizeFlags.ExpandFill };
 GameTheme.ApplyLabel(_transitionLabel,false,19); _transitionLabel.AddThemeColorOverride("font_color",GameTheme.Success); _body.AddChild(_transitionLabel);
 // FitContent with scrolling off lets the label grow with its text, so GetCombinedMinimumSize in
 // ResizeToContents reflects the full height.
 _stepsLabel = new() { BbcodeEnabled=true, FitContent=true, ScrollActive=false, AutowrapMode=TextServer.AutowrapMode.WordSmart, CustomMinimumSize=new(320,0), MouseFilter=MouseFilterEnum.Ignore }; GameTheme.ApplyRichText(_stepsLabel); _body.AddChild(_stepsLabel);
 // The button only emits DismissRequested; hiding the panel is left to whoever listens.
 _dismissButton = new() { Text=GameLocalization.Text("REQUEST_ACTION_DISMISS"), Visible=false, CustomMinimumSize=new(120,34), SizeFlagsHorizontal=SizeFlags.ShrinkEnd }; GameTheme.ApplyAccentButton(_dismissButton); _dismissButton.Pressed += () => EmitSignal(SignalName.DismissRequested); _body.AddChild(_dismissButton);
 }
 /// <summary>
 /// Clamps again whenever the viewport resizes, and once deferred so the first layout has finished.
 /// </summary>
 public override void _Ready(){GetViewport().SizeChanged += ClampToViewport; CallDeferred(nameof(ClampToViewport));}

 public void AttachToWindowHost(Window hostWindow)
 {
  _hostWindow = hostWindow;
  // Fills the host window, so resizing the window resizes the panel.
  SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
  Position = Vector2.Zero;
 }

 public void DismissForMenu()
 {
  _transitionTween?.Kill();
  _transitionTween = null;
  _transitionLabel.Visible = false;
  // Resetting to -1 keeps the next refresh from replaying a transition after the menu closes.
  _lastCompleted = -1;
  Visible = false;
  if (_hostWindow is not null && _hostWindow.Visible && _hostWindow.IsInsideTree())
   _hostWindow.Hide();
 }

 public void RefreshView(GameState state, IReadOnlyDictionary<string,bool> uiFlags=null, bool presentationAllowed = true, TutorialInputMode inputMode = TutorialInputMode.MouseAndKeyboard)
 {
  // A race definition takes precedence, and the scenario script is then ignored entirely.
  var raceDefinition = ScenarioProductionRace.Definition(state);
  if (raceDefinition is not null)
  {
   RefreshRace(state, raceDefinition, presentationAllowed);
   return;
  }
  var script = state.ScenarioScript; var progress = state.ScenarioScriptProgress; Visible = presentationAllowed && script is not null && progress.IsEnabled && !progress.IsDismissed && !state.IsSpectatorMode;
  if (_hostWindow is not null) _hostWindow.Visible = Visible;
  if (!Visible || script is null) return;
  _titleLabel.Text = GameLocalization.DomainText(script.Title).ToUpperInvariant();
  // Clamped to 0..Stages.Count. For example, StageIndex 1 with 3 stages shows step 2 of 3.
  int index = Math.Clamp(progress.StageIndex,0,script.Stages.Count);
  _progressLabel.Text = progress.IsComplete ? GameLocalization.Text("SCENARIO_ALL_STEPS_COMPLETE") : GameLocalization.Format("REQUEST_STEP_OF", index+1, script.Stages.Count);
  // Plays only when the index has moved forward since the last refresh; an unchanged or lower
  // index does not trigger it.
  if (_lastCompleted>=0 && index>_lastCompleted) PlayStepTransition();
  _lastCompleted=index;
  var parts=new List<string>();
  // Shows the previous stage's title, dimmed, as a completed line above the current one.
  if(index>0) parts.Add("[font_size=12][color=#66806F]✓ "+GameLocalization.DomainText(script.Stages[index-1].Title)+"[/color][/font_size]");
  if(!progress.IsComplete)
  {
   var stage=script.Stages[index]; parts.Add("[font_size=18][color=#F0CB73][b]"+GameLocalization.DomainText(stage.Title)+"[/b][/color][/font_size]");
   if(!string.IsNullOrWhiteSpace(stage.Context)) parts.Add("[font_size=12][color=#B7C0BB]"+GameLocalization.DomainText(stage.Context)+"[/color][/font_size]");
   // nextTask is the first incomplete task, or -1 if every task is done. The loop below lists
   // completed tasks and only this one incomplete task, with its explanation; later incomplete
   // tasks stay hidden until they become next.
   int nextTask=-1; for(int i=0;i<stage.Tasks.Count;i++) if(!ScenarioScriptRuntime.IsTaskComplete(state,stage,i,uiFlags)){nextTask=i;break;}
   for(int i=0;i<stage.Tasks.Count;i++)
    {
     var task=stage.Tasks[i];
     string text = ResolveTaskText(stage.Id, i, task.Text);
     if(ScenarioScriptRuntime.IsTaskComplete(state,stage,i,uiFlags)) parts.Add("[font_size=12][color=#78B86B]✓ "+text+"[/color][/font_size]");
     else if(i==nextTask){parts.Add("[font_size=15][color=#F2F4F2][b]→ "+text+"[/b][/color][/font_size]"); if(!string.IsNullOrWhiteSpace(task.Explanation)) parts.Add("[font_size=12][color=#9AA39E]"+ResolveTaskExplanation(stage.Id, i, task.Explanation, inputMode)+"[/color][/font_size]");}
    }
  }
  else if(!string.IsNullOrWhiteSpace(script.CompletionText))
  {
   // The heading depends on the victory condition: tutorial completion gets its own text, and
   // anything else reads as ready to run.
   string header=state.VictoryCondition.Type==ScenarioVictoryConditionType.TutorialCompletion?GameLocalization.Text("SCENARIO_TUTORIAL_COMPLETE"):GameLocalization.Text("SCENARIO_READY_TO_RUN");
   parts.Add("[font_size=17][color=#F0CB73][b]"+header+"[/b][/color][/font_size]"); parts.Add("[font_size=12][color=#B7C0BB]"+GameLocalization.DomainText(script.CompletionText)+"[/color][/font_size]");
  }
  // The dismiss button appears only after completion. The resize is deferred so the label lays out
  // its new text before the height is read.
  _stepsLabel.Text=string.Join("\n", parts); _dismissButton.Visible=progress.IsComplete&&!progress.IsDismissed; CallDeferred(nameof(ResizeToContents));
 }
 private void RefreshRace(GameState state, ScenarioProductionRaceDefinition race, bool presentationAllowed)
 {
  // Race mode skips the script's enabled and dismissed flags; only presentation permission and
  // spectator mode control visibility.
  Visible = presentationAllowed && !state.IsSpectatorMode;
  if (_hostWindow is not null) _hostWindow.Visible = Visible;
  if (!Visible) return;
  _titleLabel.Text = GameLocalization.DomainText(race.Name).ToUpperInvariant();
  _progressLabel.Text = string.Format(GameLocalization.DomainText("First railway to qualify wins • Deadline {0}"), state.EndYear);
  _dismissButton.Visible = false; _transitionLabel.Visible = false;
  // Replacing "[" with "[lb]" makes names containing brackets render literally instead of being
  // read as BBCode tags.
  string resource = GameLocalization.ResourceName(race.Resource, false).Replace("[", "[lb]");
  var parts = new List<string>
   {
    string.Format(GameLocalization.DomainText("Produce {0} at {1}, then deliver them to {2}."), resource, GameLocalization.DomainText(race.Factory).Replace("[", "[lb]"), GameLocalization.DomainText(race.DestinationCity).Replace("[", "[lb]")),
    "[b]" + GameLocalization.DomainText("You and your rival pursue the SAME charter.") + "[/b]",
    GameLocalization.DomainText("Exports count automatically. Net worth does not decide the winner."),
    GameLocalization.DomainText(state.World.Cities.Any(city => city.Name == race.DestinationCity && state.CurrentYear >= city.AvailableFromYear) ? "The export harbour is OPEN to both railways." : "The export harbour is not open yet. Both railways can prepare their approaches.")
   };
  // Sorting descending on a bool puts companies led by a human president first; LINQ ordering is
  // stable, so the rest keep their list order.
  foreach (var company in state.Companies.OrderByDescending(company => state.Players.Any(player => player.Id == company.PresidentId && player.IsHuman)))
  {
   var progress = ScenarioProductionRace.Progress(state, company);
   var president = state.Players.FirstOrDefault(player => player.Id == company.PresidentId);
   string whose = (president?.Name ?? GameLocalization.DomainText("No president")).Replace("[", "[lb]");
   // Human-led companies are shown in blue; AI-led companies and those with no president are shown
   // in orange.
   string color = president?.IsHuman == true ? "#8BC5EF" : "#F0B785";
   parts.Add($"\n[color={color}][b]{whose} — {company.Name.Replace("[", "[lb]")}[/b][/color]");
   parts.Add(string.Format(GameLocalization.DomainText("{0} produced: {1}/{2}"), resource, progress.Produced, race.MinimumProduced));
   parts.Add(string.Format(GameLocalization.DomainText("{0} exported: {1}/{2}"), resource, progress.Exported, race.Quantity));
   // C0 formats as currency with no decimals in the current culture.
   parts.Add(string.Format(GameLocalization.DomainText("Lifetime revenue: {0:C0}/{1:C0}"), progress.Revenue, race.MinimumRevenue));
   parts.Add(string.Format(GameLocalization.DomainText("Cities served: {0}/{1} • Passenger service: {2}"), progress.CitiesServed, race.MinimumCitiesServed, GameLocalization.DomainText(progress.PassengerRunning ? "Running" : "Required")));
  }
  _stepsLabel.Text = string.Join("\n", parts);
  CallDeferred(nameof(ResizeToContents));
 }

 /// <summary>
 /// Only the "camera" stage (case-insensitive) swaps its first three tasks for fixed localization
 /// keys; everything else uses the script's own text.
 /// </summary>
 internal static string ResolveTaskText(string stageId, int taskIndex, string fallback)
 {
  if (!string.Equals(stageId, "camera", StringComparison.OrdinalIgnoreCase))
   return GameLocalization.DomainText(fallback);
  return taskIndex switch
  {
   0 => GameLocalization.Text("TUTORIAL_CAMERA_MOVE_TASK"),
   1 => GameLocalization.Text("TUTORIAL_CAMERA_ZOOM_TASK"),
   2 => GameLocalization.Text("TUTORIAL_CAMERA_PAN_TASK"),
   _ => GameLocalization.DomainText(fallback)
  };
 }

 /// <summary>
 /// For the camera stage, picks explanation text by input mode. For example, task 1 with Controller
 /// gives the zoom-controller key, and task 2 with MacTrackpad falls to the keyboard pan key. Any
 /// other index yields an empty key and so the fallback.
 /// </summary>
 internal static string ResolveTaskExplanation(string stageId, int taskIndex, string fallback, TutorialInputMode inputMode)
 {
  if (!string.Equals(stageId, "camera", StringComparison.OrdinalIgnoreCase))
   return GameLocalization.DomainText(fallback);
  string key = taskIndex switch
  {
   0 => inputMode switch
   {
    TutorialInputMode.Controller => "TUTORIAL_CAMERA_MOVE_CONTROLLER",
    TutorialInputMode.MacTrackpad => "TUTORIAL_CAMERA_MOVE_TRACKPAD",
    _ => "TUTORIAL_CAMERA_MOVE_MOUSE"
   },
   1 => inputMode switch
   {
    TutorialInputMode.Controller => "TUTORIAL_CAMERA_ZOOM_CONTROLLER",
    TutorialInputMode.MacTrackpad => "TUTORIAL_CAMERA_ZOOM_TRACKPAD",
    _ => "TUTORIAL_CAMERA_ZOOM_MOUSE"
   },
   2 => inputMode == TutorialInputMode.Controller ? "TUTORIAL_CAMERA_PAN_CONTROLLER" : "TUTORIAL_CAMERA_PAN_KEYBOARD",
   _ => string.Empty
  };
  return string.IsNullOrEmpty(key) ? GameLocalization.DomainText(fallback) : GameLocalization.Text(key);
 }

 private void HandleTitleInput(InputEvent inputEvent)
 {
  // Only a left press starts a drag, and the host window does the moving. Without a host, the
  // event is still accepted and nothing moves.
  if (inputEvent is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
  {
   _hostWindow?.StartDrag();
   AcceptEvent();
  }
 }

 /// <summary>
 /// Collapsing hides the body but keeps the header; the deferred resize lets the window shrink to
 /// the header alone.
 /// </summary>
 private void ToggleCollapsed() { _collapsed=!_collapsed; _body.Visible=!_collapsed; _collapseButton.Text=_collapsed?"+":"-"; CallDeferred(nameof(ResizeToContents)); }
 private void PlayStepTransition()
 {
  // Restarts the effect: the label is shown fully opaque, held for 0.8 s, faded to alpha 0 over
  // 0.45 s, and then hidden.
  _transitionTween?.Kill(); _transitionLabel.Visible=true; _transitionLabel.Modulate=Colors.White; _transitionTween=CreateTween(); _transitionTween.TweenInterval(.8); _transitionTween.TweenProperty(_transitionLabel,"modulate:a",0f,.45); _transitionTween.Finished+=()=>_transitionLabel.Visible=false;
 }
 private void ResizeToContents()
 {
  // Width is at least 350 and never shrinks below the current width; height is the minimum the
  // contents need.
  var requested = new Vector2(Mathf.Max(350, Size.X), GetCombinedMinimumSize().Y);
  if (_hostWindow is not null)
  {
   // The position is saved and restored around the size change so the window stays where it was.
   var position = _hostWindow.Position;
   _hostWindow.Size = new(Mathf.CeilToInt(requested.X), Mathf.CeilToInt(requested.Y));
   _hostWindow.Position = position;
  }
  else
   Size = requested;
  ClampToViewport();
 }

 private void ClampToViewport()
 {
  // Uses the viewport of the host window's parent when there is a host, and otherwise the panel's
  // own viewport rect.
  var viewport = _hostWindow?.GetParent()?.GetViewport().GetVisibleRect().Size ?? GetViewportRect().Size;
  if (_hostWindow is not null)
  {
   var windowSize = (Vector2)_hostWindow.Size;
   // Each axis is clamped to [8, viewport - size - 8]. For example, a 1280-wide viewport and a
   // 360-wide window allow x from 8 to 912. Max pins a window larger than the viewport at 8.
   _hostWindow.Position = new(
    Mathf.RoundToInt(Mathf.Clamp(_hostWindow.Position.X, 8, Mathf.Max(8, viewport.X - windowSize.X - 8))),
    Mathf.RoundToInt(Mathf.Clamp(_hostWindow.Position.Y, 8, Mathf.Max(8, viewport.Y - windowSize.Y - 8))));
  }
 }
}
