/*
 * Smoke-tests how the mail drawer handles personal dividends inside a live scene. It builds a
 * two-player game state and hosts a FactoryMailPanel in a SlidingDrawerHost. It then checks three
 * things: new payments raise one arrival event and a 30x30 coin graphic, rebinding does not replay
 * that event, and the bank view lists only the investor's receipts with a currency-formatted total
 * that fits the drawer width. The process quits with code 0 on success or 1 on any exception.
 */
using System;
using System.IO;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.UI;

namespace ValteBex.Tests;

public partial class BankAccountSmoke : Node
{
    public override async void _Ready()
    {
        try
        {
            GetTree().Root.Size = new Vector2I(1280, 900);
            var state = new GameState();
            var investor = new Player("Investor", 1234m, true);
            var rival = new Player("Rival", 100m, false);
            state.Players.Add(investor);
            state.Players.Add(rival);
            var host = new SlidingDrawerHost
            {
                Position = new Vector2(100f, 100f),
                Size = new Vector2(1100f, 800f),
            };
            AddChild(host);
            var mail = new FactoryMailPanel();
            AddChild(mail);
            host.Register("mail", "Mail", "Mail", "Mail", mail, 680f, 280f);
            host.Open("mail", false);

            // Counts DividendArrived events so the test can assert exactly one arrival across all
            // three Rebind calls.
            int arrivals = 0;
            mail.DividendArrived += () =>
            {
                ++arrivals;
                host.PlayDividendArrival("mail");
            };
            // This first Rebind runs before any payments exist, giving the panel an empty
            // baseline. The second Rebind then sees two new investor payments and must raise a
            // single arrival, not one per payment.
            mail.Rebind(state, investor.Id);
            state.PersonalDividendPayments.Add(new PersonalDividendPayment { PlayerId = investor.Id, SiteName = "Leicester Coal Mine", Amount = 12.34m });
            state.PersonalDividendPayments.Add(new PersonalDividendPayment { PlayerId = investor.Id, SiteName = "Bristol Harbour", Amount = 7.66m });
            // The rival's payment must stay out of the investor's bank view, and the label check
            // below fails if its site name appears.
            state.PersonalDividendPayments.Add(new PersonalDividendPayment { PlayerId = rival.Id, SiteName = "Rival-only works", Amount = 987m });
            mail.Rebind(state, investor.Id);
            if (arrivals != 1)
                throw new Exception("Personal dividend arrival was not raised exactly once.");
            var coins = host.FindChildren("DividendArrivalCoins", "TextureRect", true, false)
                .OfType<TextureRect>().Single();
            if (!coins.Size.IsEqualApprox(new Vector2(30f, 30f)))
                throw new Exception($"Dividend coin graphic rendered at {coins.Size}, expected 30x30.");
            mail.Rebind(state, investor.Id);
            if (arrivals != 1)
                throw new Exception("Rebinding replayed dividend animation.");

            var toggle = mail.FindChildren("*", "Button", true, false).OfType<Button>()
                .Single(button => button.Text.StartsWith("Bank account"));
            toggle.EmitSignal(BaseButton.SignalName.Pressed);
            // Waiting several frames lets the toggled bank view build and lay out before its
            // labels and size are read.
            for (int i = 0; i < 8; ++i)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            string labels = string.Join("\n", mail.FindChildren("*", "Label", true, false)
                .OfType<Label>().Select(label => label.Text));
            if (!labels.Contains("Leicester Coal Mine") || !labels.Contains("Bristol Harbour") ||
                !labels.Contains(20m.ToString("C2")) || labels.Contains("Rival-only works"))
                throw new Exception("Bank does not show the correct personal receipt and currency formatting.");
            if (mail.Size.X > 390f)
                throw new Exception($"Bank contents overflow the mail drawer: {mail.Size.X}.");

            // Headless runs have no rendered frame to capture, so the screenshot is only taken
            // with a real display, after the post-draw signal fires.
            if (DisplayServer.GetName() != "headless")
            {
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                Directory.CreateDirectory(ProjectSettings.GlobalizePath("res://../headless-results"));
                GetViewport().GetTexture().GetImage()
                    .SavePng("res://../headless-results/bank-account.png");
            }
            GD.Print("BANK_ACCOUNT_SMOKE: PASS");
            GetTree().Quit(0);
        }
        catch (Exception ex)
        {
            GD.PushError(ex.ToString());
            // Every failed check ends up here, and exit code 1 lets an outside runner detect the
            // failure.
            GetTree().Quit(1);
        }
    }
}
