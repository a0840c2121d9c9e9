/*
 * Smoke-tests NoticeDialog by opening it with one long harbour announcement and waiting two frames
 * for layout. It then checks that the dialog and its body stay within fixed size bounds, that the
 * text gained a blank-line paragraph break, and that the text fits without scrolling. A screenshot
 * is saved only on a non-headless display. The body is then swapped for a much longer text to
 * confirm it scrolls. Any failure throws, and the catch reports it and quits with exit code 1;
 * success quits with 0.
 */
using Godot;
using ValteBex.UI;
using System;

namespace ValteBex.Tests;

public partial class NoticeDialogSmoke : Node
{
    public override async void _Ready()
    {
        try
        {
            // Embedding subwindows draws any dialog window inside the root viewport, so it shows
            // up in the viewport texture captured below.
            GetTree().Root.GuiEmbedSubwindows = true;
            NoticeDialog dialog = new();
            AddChild(dialog);
            string paragraph = "Lantern Harbour and Pilots Rest are open for both railways. The race is on: your Products deliveries and Martha's now count automatically toward the Lantern Export Charter. First to satisfy all charter requirements wins. Watch both totals in the Lantern Export Charter panel.";
            dialog.Open("The Last Harbour Opens", paragraph, true);
            // Two frames pass so that container and label sizes settle before they are measured.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The input paragraph has no "\n\n", so this check only passes if Open inserted a
            // paragraph break itself.
            if (dialog.Size.X > 580 || dialog.Size.Y > 500 || !dialog.Body.Text.Contains("\n\n") || dialog.Body.Size.X > 540)
            {
                throw new Exception("Notice sizing or paragraphs failed.");
            }
            VScrollBar shortScrollBar = dialog.Body.GetVScrollBar();
            if (shortScrollBar.MaxValue > shortScrollBar.Page)
            {
                throw new Exception("Harbour announcement should fit without scrolling.");
            }
            if (DisplayServer.GetName() != "headless")
            {
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                GetViewport().GetTexture().GetImage().SavePng("res://../headless-results/harbour-notice.png");
            }
            // Joining 30 null entries gives 29 "\n\n" separators, and each is replaced by the
            // paragraph plus "\n\n", so the body holds 29 copies.
            dialog.Body.Text = string.Join("\n\n", new string[30]).Replace("\n\n", paragraph + "\n\n");
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            VScrollBar scrollBar = dialog.Body.GetVScrollBar();
            if (!dialog.Body.ScrollActive || scrollBar.MaxValue <= scrollBar.Page)
            {
                throw new Exception("Long notice cannot scroll.");
            }
            // Moving to the last page and then reading Value back above zero shows that the range
            // really lets the view move.
            scrollBar.Value = scrollBar.MaxValue - scrollBar.Page;
            if (scrollBar.Value <= 0)
            {
                throw new Exception("Could not scroll notice.");
            }
            GD.Print("NOTICE_DIALOG_SMOKE: PASS (bounded width, paragraphs, long-text scrolling)");
            GetTree().Quit(0);
        }
        catch (Exception error)
        {
            GD.PushError(error.ToString());
            GetTree().Quit(1);
        }
    }
}
