/*
 * Loads the main scene in a 1920x1080 window at 115% content scale and checks that the start
 * screen fits without vertical scrolling. It then reads two private sandbox checkboxes by
 * reflection and caps the font sizes of each checkbox and its card title. Next it opens the
 * world-building overlay through a private method and checks its visibility, its label text and
 * that it has a progress bar. Any failed check throws, and the handler logs it and exits with code
 * 1; success prints a PASS line and exits with 0.
 */
using System;
using System.Linq;
using System.Reflection;
using Godot;

namespace ValteBex.Tests;

public partial class StartScreenLayoutSmoke : Node
{
    /// <summary>
    /// This is async void because it overrides the engine callback, so the try block catches every
    /// failure itself.
    /// </summary>
    public override async void _Ready()
    {
        try
        {
            var root = GetTree().Root;
            root.GuiEmbedSubwindows = true;
            root.Size = new Vector2I(1920, 1080);

            var packedScene = GD.Load<PackedScene>("res://Scenes/Main.tscn");
            var main = packedScene.Instantiate<ValteBex.UI.Main>();
            AddChild(main);

            // Eight processed frames let the containers settle before the scale changes.
            for (var frame = 0; frame < 8; frame++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Size is set again after the scale change, and the private layout method is invoked
            // directly, so the start screen is recomputed for 115% scale before the next eight
            // frames.
            root.ContentScaleFactor = 1.15f;
            root.Size = new Vector2I(1920, 1080);
            typeof(ValteBex.UI.Main)
                .GetMethod("UpdateStartScreenLayout", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(main, null);
            for (var frame = 0; frame < 8; frame++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            var scroll = main.FindChild("StartScreenScroll", true, false) as ScrollContainer
                ?? throw new InvalidOperationException("The start-screen scroll container was not created.");
            var vScroll = scroll.GetVScrollBar();
            // The 0.5 margin absorbs rounding: a MaxValue of 1000.3 against a Page of 1000 counts
            // as fitting, but 1001 does not.
            var hasVerticalOverflow = vScroll.MaxValue > vScroll.Page + 0.5;
            GD.Print(
                $"START_SCREEN_LAYOUT_SMOKE: viewport={root.GetVisibleRect().Size}, " +
                $"scroll={scroll.Size}, range={vScroll.MaxValue:0.0}, " +
                $"page={vScroll.Page:0.0}, visible={vScroll.Visible}");

            if (hasVerticalOverflow || vScroll.Visible)
                throw new InvalidOperationException(
                    "The demo landing page requires vertical scrolling at 1920x1080 and 115% UI scale.");

            foreach (var fieldName in new[] { "_startSandboxAuctionDisplay", "_startSandboxAdvisorDisplay" })
            {
                var checkBox = (CheckBox)typeof(ValteBex.UI.Main)
                    .GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic)!
                    .GetValue(main)!;
                if (checkBox == null)
                    throw new InvalidOperationException($"Missing Sandbox option {fieldName}.");
                // The title label must sit under the checkbox's grandparent, and Single throws if
                // that node has zero or several Labels.
                var optionRow = checkBox.GetParent()?.GetParent();
                if (optionRow == null)
                    throw new InvalidOperationException($"Sandbox option {fieldName} has no card content.");
                var title = optionRow.GetChildren().OfType<Label>().Single();
                // A checkbox font above 15 or a title font above 12 fails the check.
                if (checkBox.GetThemeFontSize("font_size") > 15 || title.GetThemeFontSize("font_size") > 12)
                    throw new InvalidOperationException($"Sandbox option {fieldName} typography is too large.");
            }

            var buildingOverlay = (Control)typeof(ValteBex.UI.Main)
                .GetMethod("ShowWorldBuildingOverlay", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(main, null)
                ?? throw new InvalidOperationException("World-building overlay was not created.");
            // Waiting for one drawn frame lets the overlay be drawn before its labels are read.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var overlayText = string.Join("\n",
                ((Node)buildingOverlay).FindChildren("*", "Label", true, false).OfType<Label>().Select(label => label.Text));
            if (!buildingOverlay.Visible ||
                !overlayText.Contains("BUILDING YOUR WORLD", StringComparison.Ordinal) ||
                !((Node)buildingOverlay).FindChildren("*", "ProgressBar", true, false).Any())
            {
                throw new InvalidOperationException("World-building overlay is missing its progress presentation.");
            }
            buildingOverlay.QueueFree();

            GD.Print("START_SCREEN_LAYOUT_SMOKE: PASS");
            main.QueueFree();
            // Two frames give the queued frees time to run before quitting.
            for (var frame = 0; frame < 2; frame++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            GetTree().Quit(0);
        }
        catch (Exception exception)
        {
            // Exit code 1 signals failure to whatever launched the test.
            GD.PushError($"START_SCREEN_LAYOUT_SMOKE: {exception}");
            GetTree().Quit(1);
        }
    }
}
