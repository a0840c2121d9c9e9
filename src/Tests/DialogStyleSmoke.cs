/*
 * Exercises the layout and behaviour of RailConfirmationDialog and RailAcceptDialog inside an
 * embedded 1100 by 750 window. A short leave-game confirmation is checked for its custom message
 * body, button size and no scrolling, then cancelled. The same dialog is then reused with long
 * text to check its size cap and scrolling to the end, given live text, and confirmed. Last, an
 * accept notice must show its text. Counters on Confirmed and Canceled record which signal fired;
 * outside headless mode a screenshot of the first dialog is saved.
 */
using System;
using System.Linq;
using Godot;
using ValteBex.UI;

namespace ValteBex.Tests;

public partial class DialogStyleSmoke:Node{
    public override async void _Ready(){
        try{
            // Embedded subwindows are drawn inside the root viewport, so the viewport texture
            // captured below includes the dialog.
            GetTree().Root.GuiEmbedSubwindows=true;
            GetTree().Root.ContentScaleSize=new Vector2I(1100,750);
            var backdrop=new ColorRect{Color=new Color("#101417"),Size=new Vector2(1100,750)};AddChild(backdrop);
            var dialog=new RailConfirmationDialog{Title="Leave game?",DialogText="Return to the main menu?\n\nAny unsaved progress will be lost.",OkButtonText="Leave Game",CancelButtonText="Keep Playing",MinSize=new Vector2I(500,220)};
            AddChild(dialog);int confirmed=0,cancelled=0;dialog.Confirmed+=()=>confirmed++;dialog.Canceled+=()=>cancelled++;
            dialog.PopupCentered(new Vector2I(500,220));
            // Two process frames pass before any sizes are measured.
            await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            // The built-in label must stay hidden, with MessageBody showing the text at a size of
            // at least 100 by 60.
            if(dialog.GetLabel().Visible||dialog.MessageBody.Size.X<100||dialog.MessageBody.Size.Y<60)throw new Exception("Custom dialog body is not laid out correctly.");
            if(dialog.GetOkButton().Size.X<112||dialog.GetOkButton().Size.Y<40)throw new Exception($"Dialog action button is too cramped: {dialog.GetOkButton().Size}.");
            // A scrollbar maximum no larger than its page means the whole text is visible at once.
            if(dialog.MessageBody.GetVScrollBar().MaxValue>dialog.MessageBody.GetVScrollBar().Page)throw new Exception("Short exit message should fit without scrolling.");
            if(DisplayServer.GetName()!="headless"){
                // Waits until a frame has been drawn so the saved image holds the rendered dialog.
                await ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);
                System.IO.Directory.CreateDirectory(ProjectSettings.GlobalizePath("res://../headless-results"));
                GetViewport().GetTexture().GetImage().SavePng("res://../headless-results/leave-game-dialog.png");
            }
            // Emitting Pressed on the Cancel button stands in for a click; it must fire Canceled
            // once, not Confirmed, and hide the dialog.
            dialog.GetCancelButton().EmitSignal(BaseButton.SignalName.Pressed);await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            if(cancelled!=1||confirmed!=0||dialog.Visible)throw new Exception($"Cancel behaviour changed: cancelled={cancelled}, confirmed={confirmed}, visible={dialog.Visible}.");
            // Twenty copies of the paragraph, separated by blank lines, make the body far taller
            // than the dialog may grow.
            dialog.DialogText=string.Join("\n\n",Enumerable.Repeat("The company will recover £1,240. This action removes assigned services and releases the operations slot. Cargo does not count toward the charter.",20));
            dialog.PopupCentered();
            await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            var body=dialog.MessageBody.GetVScrollBar();
            // The dialog must stay within 600 by 440 while its body scrolls instead.
            if(dialog.Size.X>600||dialog.Size.Y>440||body.MaxValue<=body.Page)throw new Exception($"Long confirmation: size={dialog.Size}, body={dialog.MessageBody.Size}, scroll={body.MaxValue}/{body.Page}, min={dialog.GetContentsMinimumSize()}.");
            // Scrolling to the end must give a positive value, showing the last paragraph can be
            // reached.
            body.Value=body.MaxValue-body.Page;if(body.Value<=0)throw new Exception("Long confirmation cannot reach final paragraph.");
            // The text is changed while the dialog is open, and MessageBody must pick up the new
            // text.
            dialog.DialogText="Keep these display settings? Reverting in 9 seconds.";await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            if(!dialog.MessageBody.Text.Contains("9 seconds"))throw new Exception("Live countdown text is stale.");
            // Confirmed must now read 1 while cancelled stays at 1 from the earlier press.
            dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            if(confirmed!=1||cancelled!=1)throw new Exception("Confirm behaviour changed.");
            var notice = new RailAcceptDialog{Title = "Track Works", DialogText = "This track cannot be upgraded."};
            AddChild(notice); notice.PopupCentered(); await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if(!notice.MessageBody.Text.Contains("upgraded")) throw new Exception("Notice text missing.");
            GD.Print("DIALOG_STYLE_SMOKE: PASS (layout, long text scrolling, live updates, confirm/cancel, notice)");GetTree().Quit(0);
        }catch(Exception error){GD.PushError(error.ToString());GetTree().Quit(1);}}
}
