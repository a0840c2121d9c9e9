/*
 * Runs a headless smoke test of the multiplayer game-clock rules by reaching into private fields
 * and methods through reflection. It first checks lobby speed voting on a bare network node. It
 * then wires that network into a Main subclass whose engine callbacks do nothing, so only the
 * state set here is in play. Any failed check throws; the catch logs it and quits with code 1,
 * while a full pass prints a marker and quits with 0.
 */
using System;
using System.Reflection;
using Godot;
using ValteBex.UI;

namespace ValteBex.Tests;

public partial class MultiplayerClockSmoke : Node
{
    /// <summary>
    /// If a member is renamed, the lookup returns null and the call throws, which fails the test.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    private static object Call(object target, string name, params object[] args) =>
        target.GetType().GetMethod(name, Private)!.Invoke(target, args)!;

    private static void Expect(bool condition, string message)
    {
        if (!condition)
            throw new Exception(message);
    }

    /// <summary>
    /// The method is async void so it can await the timer, and the try covers code on both sides of
    /// that await.
    /// </summary>
    public override async void _Ready()
    {
        try
        {
            MultiplayerLobbyNetwork network = new();
            AddChild(network);
            var speeds = (System.Collections.Generic.Dictionary<string, double>)typeof(MultiplayerLobbyNetwork)
                .GetField("_speedPreferences", Private)!.GetValue(network)!;
            // In the lobby, votes of 0 and 0.5 are expected to yield 0, keeping the pregame pause.
            speeds["Host"] = 0;
            speeds["Client"] = 0.5;
            Expect((double)Call(network, "GetEffectiveSpeed") == 0, "Lobby should retain pregame clock state.");
            // Starting the vote is expected to overwrite every stored vote with 1.
            network.BeginGameSpeedVoting();
            Expect(speeds["Host"] == 1 && speeds["Client"] == 1,
                "Start must reset lobby pause and fractional requests.");
            speeds["Host"] = 4;
            speeds["Client"] = 2;
            // Votes of 4 and 2 give 2, because the slowest vote wins.
            Expect((double)Call(network, "GetEffectiveSpeed") == 2, "Slowest multiplayer vote must win.");
            Expect((double)Call(network, "NormalizeSpeed", 0.0) == 1, "Host must normalize remote pause requests.");
            Expect((double)Call(network, "NormalizeSpeed", 0.5) == 1, "Host must normalize remote fractional requests.");

            MultiplayerClockTestMain main = new();
            AddChild(main);
            var transport = typeof(MultiplayerLobbyNetwork).GetField("_transport", Private)!;
            // Parsing by name against the field's own type avoids referencing the enum type.
            // Together with a lobby id and the host flag, this makes the network look like an
            // active hosted session.
            transport.SetValue(network, Enum.Parse(transport.FieldType, "Steam"));
            typeof(MultiplayerLobbyNetwork).GetField("_steamLobbyId", Private)!.SetValue(network, 1UL);
            typeof(MultiplayerLobbyNetwork).GetField("_isHost", Private)!.SetValue(network, true);
            SetMain("_multiplayerLobbyNetwork", network);
            SetMain("_gameStarted", true);
            SetMain("_localMultiplayerPlayerName", "Host");
            SetMain("_timeScale", 2.0);
            SetMain("_localMultiplayerSpeedRequest", 1.0);
            // The toast nodes must exist before the pause attempt tries to show its message.
            _ = CallMain("BuildGameplayToast");
            RailTimeControlPanel panel = new();
            main.AddChild(panel);
            SetMain("_speedControlsContainer", panel);
            // With the local request at 1, the slower button is expected to be disabled because 1x
            // is the multiplayer floor.
            _ = CallMain("RefreshTimeControlPanel");
            Expect(panel.SlowerButton.Disabled, "Slower must be disabled at 1x in multiplayer.");
            _ = CallMain("PauseGameClock");
            Expect((double)CallMain("GetEffectiveDisplayedTimeScale") == 2,
                "Pause must not stop multiplayer time.");
            PanelContainer toast = (PanelContainer)typeof(Main)
                .GetField("_gameplayToast", Private)!.GetValue(main)!;
            Label label = (Label)typeof(Main)
                .GetField("_gameplayToastLabel", Private)!.GetValue(main)!;
            Expect(toast.Visible && label.Text.Contains("Pause is disabled"),
                "Pause attempt must show the restriction.");
            _ = CallMain("ToggleGameClockFromMap");
            // 1.8 seconds is expected to be long enough for the toast to fade.
            await ToSignal(GetTree().CreateTimer(1.8), SceneTreeTimer.SignalName.Timeout);
            Expect(!toast.Visible, "Multiplayer pause restriction should fade away.");
            // An empty player name counts as single player, so 0.5 passes through unchanged.
            SetMain("_localMultiplayerPlayerName", "");
            SetMain("_timeScale", 0.5);
            Expect((double)CallMain("GetEffectiveDisplayedTimeScale") == 0.5,
                "Single player retains fractional speeds.");
            network.Close();
            // After Close, a pause request of 0 is no longer raised to 1.
            Expect((double)Call(network, "NormalizeSpeed", 0.0) == 0, "Closing must reset the multiplayer restriction.");
            GD.Print("MULTIPLAYER_CLOCK_SMOKE: PASS");
            GetTree().Quit(0);

            void SetMain(string name, object value) =>
                typeof(Main).GetField(name, Private)!.SetValue(main, value);

            object CallMain(string name, params object[] args) =>
                typeof(Main).GetMethod(name, Private)!.Invoke(main, args)!;
        }
        catch (Exception ex)
        {
            GD.PushError(ex.ToString());
            GetTree().Quit(1);
        }
    }
}

public partial class MultiplayerClockTestMain : Main
{
    /// <summary>
    /// Empty overrides stop Main's own setup, per-frame, input, draw and teardown logic from
    /// changing test state.
    /// </summary>
    public override void _Ready()
    {
    }

    public override void _Process(double delta)
    {
    }

    public override void _Input(InputEvent inputEvent)
    {
    }

    public override void _Draw()
    {
    }

    public override void _ExitTree()
    {
    }
}
