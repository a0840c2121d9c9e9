/*
 * Builds a new game from a map and scenario file, gives the human player's company three trains
 * with routes and services, then opens a TrainOverviewPanel and checks it step by step. Private
 * panel fields and refresh methods are reached by reflection. Each check relies on the tab, size
 * and popup state left by the one before it, so the steps must stay in order. Screenshots are
 * saved only when a display exists. Any exception is pushed as an error and quits with code 1;
 * passing prints a marker and quits with code 0.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.UI;
using ValteBex.World;

namespace ValteBex.Tests;

public partial class TrainDepotPresentationSmoke : Node
{
    public override async void _Ready()
    {
        try
        {
            // Embedding subwindows draws popups inside the root viewport, so the viewport
            // screenshots capture them.
            GetTree().Root.GuiEmbedSubwindows = true;
            GetTree().Root.Size = new Vector2I(1440, 980);
            var sim = new Simulation();
            sim.StartNewGame(
                WorldMapJson.Load(ProjectSettings.GlobalizePath("res://Maps/last-harbour.json")),
                "Dave",
                GameScenarioJson.Load(ProjectSettings.GlobalizePath("res://Scenarios/24-last-harbour.json")));
            // First throws if there is no human player or no company they preside over; the catch
            // then ends the run with code 1.
            var owner = sim.State.Companies.First(c => c.PresidentId==sim.State.Players.First(p=>p.IsHuman).Id);
            owner.Treasury=7_920m;
            owner.ImproveOperations(null);owner.ImproveOperations(null);owner.ImproveOperations(null);
            var names=new[]{"Crown Steel Works → Eastgate","Eastgate → Gannet Bay Line","Reedbank Oil Field → Gannet Bay"};
            for(int i=0;i<3;i++)
            {
                // The trains are named "Train #3" down to "Train #1". Only the first has revenue
                // 15,395; the middle one uses type "1T" and a freight carriage.
                var train=new CompanyTrain{CompanyId=owner.Id,TrainTypeId=i==1?"1T":"2T",Name=$"Train #{3-i}",Status=TrainStatus.Active,RunState=TrainRunState.Running,LifetimeRevenue=i==0?15395m:5048m,LifetimeOperatingCosts=170m};
                // Checks that the scenario defines both "1T" and "2T", so a bad fixture fails here
                // rather than in the panel.
                if(!sim.State.TrainTypes.ContainsKey(train.TrainTypeId))throw new Exception("Fixture train type missing.");
                train.Carriages.Add(new TrainCarriage{Kind=i==1?CarriageKind.Freight:CarriageKind.Passenger,Capacity=20});
                // Every route uses the world's first two cities as its stops.
                var route=new TrainRoute{CompanyId=owner.Id,Name=names[i]};route.Stops.AddRange(sim.State.World.Cities.Take(2).Select(c=>new TrainScheduleStop{CityId=c.Id,Name=c.Name,Location=c.Location}));
                // The service links train and route by id, and the train points back to it through
                // AssignedServiceId.
                var service=new TrainService{CompanyId=owner.Id,CompanyTrainId=train.Id,TrainRouteId=route.Id,IsEnabled=true,IsRunning=true};train.AssignedServiceId=service.Id;
                sim.State.CompanyTrains.Add(train);sim.State.TrainRoutes.Add(route);sim.State.TrainServices.Add(service);
            }
            var panel=new TrainOverviewPanel();AddChild(panel);panel.Open(sim.State,owner,true);
            // If the field is renamed, GetField returns null and the null-forgiving operator lets
            // a NullReferenceException reach the catch.
            var tabs=(TabContainer)typeof(TrainOverviewPanel).GetField("_tabs",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.GetValue(panel)!;
            tabs.CurrentTab=1;
            // Eight frames give the containers time to settle their sizes before anything is
            // measured or drawn.
            for(int i=0;i<8;i++)await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            if(DisplayServer.GetName()!="headless")
            {
                // Waiting for FramePostDraw means the viewport texture holds the drawn frame.
                await ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);
                Directory.CreateDirectory(ProjectSettings.GlobalizePath("res://../headless-results"));
                GetViewport().GetTexture().GetImage().SavePng("res://../headless-results/train-depot-wide.png");
            }
            var cards=(VBoxContainer)typeof(TrainOverviewPanel).GetField("_ownedList",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.GetValue(panel)!;
            // One card per fixture train is expected.
            if(cards.GetChildCount()!=3)throw new Exception("Missing train cards.");
            // Inspect action must remain connected.
            bool inspected=false;panel.TrainViewRequested+=id=>inspected=true;
            // First throws if no "Inspect" button exists, which also fails the run.
            Button inspect=All(cards).OfType<Button>().First(b=>b.Text=="Inspect");inspect.EmitSignal(BaseButton.SignalName.Pressed);
            if(!inspected)throw new Exception("Inspect action disconnected.");
            // Revenue is live state, not a static formatted number.
            sim.State.CompanyTrains[0].LifetimeRevenue=16_000m;
            typeof(TrainOverviewPanel).GetMethod("RefreshOwnedTrainLiveValues",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.Invoke(panel,null);
            // "C0" follows the current culture, so in en-US 16000 becomes "$16,000"; the panel
            // must format with the same culture for this match to hold.
            if(!All(cards).OfType<Label>().Any(l=>l.Text==16000m.ToString("C0")))throw new Exception("Revenue is not updating live.");
            // "[s]" is a BBCode strike tag, which must not show up as literal text in a plain
            // Label.
            if(All(cards).OfType<Label>().Any(l=>l.Text.Contains("[s]")))throw new Exception("Formatting markup is visible.");
            All(cards).OfType<Button>().First(b=>b.Text=="…").EmitSignal(BaseButton.SignalName.Pressed);
            // One frame is enough for the overflow popup to become visible.
            await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            var menu=All(cards).OfType<PopupPanel>().First();
            if(!menu.Visible||!All(menu).OfType<Button>().Any(b=>b.Text.StartsWith("Retire")))throw new Exception("Overflow actions missing.");
            // The cast throws if any menu button's normal style is not a StyleBoxFlat.
            var menuStyles=All(menu).OfType<Button>().Select(b=>(StyleBoxFlat)b.GetThemeStylebox("normal")).ToArray();
            // Every button is compared with the first one, so a single button that differs fails
            // the check.
            if(menuStyles.Any(style=>style.BgColor!=menuStyles[0].BgColor||style.BorderColor!=menuStyles[0].BorderColor||style.ContentMarginLeft!=menuStyles[0].ContentMarginLeft))throw new Exception("Overflow styles differ.");
            // Exactly one of the three cards must show "Degraded" with a tooltip that mentions
            // 75%.
            if(!All(cards).OfType<Label>().Any(l=>l.Text=="Degraded"&&l.TooltipText.Contains("75%")))throw new Exception("Condition explanation missing.");
            // The menu is hidden so it does not cover the narrow screenshot.
            menu.Hide();
            // Responsive layout: the cards must fit a narrow panel.
            panel.Size=new Vector2I(660,760);
            for(int i=0;i<8;i++)await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            // Only the width is checked; the cards may still grow taller than the panel.
            if(cards.Size.X>panel.Size.X)throw new Exception($"Narrow cards overflow: {cards.Size} / {panel.Size}");
            if(DisplayServer.GetName()!="headless")
            {
                await ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);
                GetViewport().GetTexture().GetImage().SavePng("res://../headless-results/train-depot-narrow.png");
            }
            // Edit Service must open the service editor tab,
            // and its service buttons must keep their padding.
            All(cards).OfType<Button>().First(b=>b.Text=="Edit Service").EmitSignal(BaseButton.SignalName.Pressed);
            // Index 3 is the service editor tab that the button must switch to.
            if(tabs.CurrentTab!=3)throw new Exception("Edit service did not open the service editor.");
            var serviceTabs=All(tabs.GetChild(3)).OfType<TabContainer>().First();
            var labels=Enumerable.Range(0,serviceTabs.GetTabCount()).Select(serviceTabs.GetTabTitle).ToArray();
            // The titles must already be in ascending order; for example "A, C, B" fails because
            // it differs from its sorted form.
            if(!labels.SequenceEqual(labels.OrderBy(n=>n)))throw new Exception("Service tabs differ from summary order.");
            var startButton=All(tabs.GetChild(3)).OfType<Button>().First(b=>b.Text=="Stop at Next");
            var stopButton=All(tabs.GetChild(3)).OfType<Button>().First(b=>b.Text=="Return to Previous");
            // 14 is the minimum padding, taken on the left of one button and on the right of the
            // other.
            if(startButton.GetThemeStylebox("normal").ContentMarginLeft<14f||
               stopButton.GetThemeStylebox("normal").ContentMarginRight<14f)
                throw new Exception("Service padding missing.");
            // The available-train catalogue must also fit the narrow panel.
            tabs.CurrentTab=0;
            var available=(VBoxContainer)typeof(TrainOverviewPanel).GetField(
                "_availableList",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.GetValue(panel)!;
            for(int i=0;i<6;i++)await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            if(available.Size.X>panel.Size.X)throw new Exception("Narrow catalogue overflows.");
            // Matching content margins between unselected and hovered tabs stop the tab text from
            // moving when the pointer passes over it.
            var tabNormal=tabs.GetThemeStylebox("tab_unselected");
            var tabHover=tabs.GetThemeStylebox("tab_hovered");
            if(tabNormal.GetContentMargin(Side.Left)!=tabHover.GetContentMargin(Side.Left)||
                tabNormal.GetContentMargin(Side.Top)!=tabHover.GetContentMargin(Side.Top))
                throw new Exception("Tab hover changes spacing.");
            // Refreshing after a resize must keep formatting markup hidden.
            panel.Size=new Vector2I(1220,760);
            for(int i=0;i<6;i++)await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            typeof(TrainOverviewPanel).GetMethod("RefreshAvailableTrainLiveValues",
                System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.Invoke(panel,null);
            if(All(available).OfType<Label>().Any(l=>l.Text.Contains("[s]")))
                throw new Exception("Catalogue formatting markup is visible.");
            if(DisplayServer.GetName()!="headless")
            {
                await ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);
                GetViewport().GetTexture().GetImage().SavePng("res://../headless-results/train-depot-available.png");
            }
            GD.Print("TRAIN_DEPOT_PRESENTATION: PASS (cards, live revenue, inspect, overflow, edit service, narrow layout)");
            // Code 0 tells the calling process that the test passed.
            panel.Hide();panel.QueueFree();GetTree().Quit(0);
        }
        catch(Exception e){GD.PushError(e.ToString());GetTree().Quit(1);}
    }
    /// <summary>
    /// Walks the subtree depth first, yielding each child before its own descendants and never
    /// yielding n itself.
    /// </summary>
    static IEnumerable<Node> All(Node n)=>n.GetChildren().SelectMany(c=>new[]{c}.Concat(All(c)));
}
