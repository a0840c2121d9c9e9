/*
 * Drives the decision telemetry of a fresh Main through reflection on the last-harbour scenario,
 * then checks the playtest log it writes. It starts a game and puts a playtest log, a zero time
 * scale, a lobby network and the two overview panels into Main's private fields. It then moves the
 * dividend slider, applies an operations command, and opens and hides the train panel. Finally it
 * reads timeline.jsonl and requires two paused human decisions in a fixed order, a lower treasury
 * and a closed train_market view record.
 */
using Godot;
using ValteBex.Core;
using ValteBex.Diagnostics;
using ValteBex.UI;
using ValteBex.World;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ValteBex.Economy;

namespace ValteBex.Tests;

using ValteBex.Commands;
using ValteBex.Scenarios;

public partial class DecisionTelemetrySmoke:Node{
public override async void _Ready(){try{
// Invoke and Set reach Main's private instance members by name; a wrong name yields null, and the
// call on it throws, so the run fails.
Main main=new(); object Invoke(string name,params object[] args)=>typeof(Main).GetMethod(name,BindingFlags.Instance|BindingFlags.NonPublic)!.Invoke(main,args);void Set(string name,object? value)=>typeof(Main).GetField(name,BindingFlags.Instance|BindingFlags.NonPublic)!.SetValue(main,value);
var sim=(Simulation)typeof(Main).GetField("_simulation",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(main)!;
sim.StartNewGame(WorldMapJson.Load(ProjectSettings.GlobalizePath("res://Maps/last-harbour.json")),"Tester",GameScenarioJson.Load(ProjectSettings.GlobalizePath("res://Scenarios/24-last-harbour.json")));
var human=sim.State.Players.Single(p=>p.IsHuman);var company=sim.State.Companies.First(c=>c.PresidentId==human.Id);
// A fresh GUID in N format gives each run its own directory, so an older timeline.jsonl is never
// read.
var dir=ProjectSettings.GlobalizePath($"res://../headless-results/decision-telemetry-{Guid.NewGuid():N}");
// The error callback throws, so any logging failure lands in the catch and exits with code 1.
var log=new ScenarioPlaytestLog(dir,error=>throw new Exception(error));
Set("_scenarioPlaytestLog",log);Set("_gameStarted",true);Set("_timeScale",0d);Set("_multiplayerLobbyNetwork",new MultiplayerLobbyNetwork());
var companies=new CompanyOverviewPanel();AddChild(companies);var depot=new TrainOverviewPanel();AddChild(depot);
Set("_companyOverviewPanel",companies);Set("_trainOverviewPanel",depot);
Invoke("ConfigureDecisionTelemetryUi");
// Waits one process frame after opening the panel before the telemetry update runs.
companies.Open(sim.State,company,human.Id);await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
Invoke("UpdateDecisionTelemetryUi");
// The dividend slider is picked as the only HSlider with maximum 100 and step 5; Single throws if
// none or several match.
var slider=companies.FindChildren("*","HSlider",true,false).OfType<HSlider>().Single(s=>s.MaxValue==100&&s.Step==5);
// Always moves to a different value: 75 becomes 50 and anything else becomes 75, so a real change
// is recorded.
slider.Value=company.DividendPayoutPercent==75?50:75;
// Treasury is captured first so the check below can require the command to have spent money.
var oldTreasury=company.Treasury;Invoke("ApplyGameCommand",new ImproveOperationsCommand(company.Id));
companies.Hide();depot.Open(sim.State,company,true);Invoke("UpdateDecisionTelemetryUi");
depot.Hide();Invoke("UpdateDecisionTelemetryUi");
// Each line of the JSONL file is parsed as its own JSON element.
var records=File.ReadAllLines(Path.Combine(log.DirectoryPath,"timeline.jsonl")).Select(line=>JsonSerializer.Deserialize<JsonElement>(line)).ToArray();
var decisions=records.Where(e=>e.GetProperty("kind").GetString()=="human_decision").ToArray();
if(decisions.Length!=2||!decisions.All(e=>e.GetProperty("paused").GetBoolean()))throw new Exception("Expected two paused human decisions from the real adapters.");
// Order matters: the slider decision must come first and the operations command second.
if(decisions[0].GetProperty("data").GetProperty("category").GetString()!="change_dividend"
||decisions[1].GetProperty("data").GetProperty("category").GetString()!="upgrade_operations"
||company.Treasury>=oldTreasury)throw new Exception("Dividend/operations adapters did not record real changes.");
// Only the closed phase of the train market view is required, produced by hiding the panel after
// it was opened.
if(!records.Any(e=>e.GetProperty("kind").GetString()=="player_view"
&&e.GetProperty("data").GetProperty("screen").GetString()=="train_market"
&&e.GetProperty("data").GetProperty("phase").GetString()=="closed"))throw new Exception("Train market lifecycle missing.");
GD.Print("DECISION_TELEMETRY_SMOKE: PASS (real dividend slider, command adapter, paused context, view lifecycle)");GD.Print($"Telemetry evidence: {log.DirectoryPath}");GetTree().Quit(0);
}catch(Exception error){GD.PushError(error.ToString());GetTree().Quit(1);}}
}
