/*
 * Runs as a scene-tree smoke test that drives the notice panel and exits the process with a pass
 * or fail code. It fixes the root viewport size, adds one panel, and reuses it for every check, so
 * each check calls Hide and then ShowNotice. The prospectus is shown twice, once for each
 * openedFromMail value, and must leave both scroll bars of the private scroller hidden. The
 * opened-works notice is then checked against the private message label's text. Any exception is
 * logged and quits with code 1.
 */
using System; using System.Collections.Generic; using System.IO; using System.Reflection; using System.Threading.Tasks; using Godot; using ValteBex.Economy; using ValteBex.UI; using ValteBex.World;

namespace ValteBex.Tests;

/// <summary>
/// Renders a factory prospectus and an opened-works notice through
/// FactoryInvestmentNoticePanel's public API, then inspects the panel's
/// internal content scroller via reflection to prove that the prospectus
/// fits without scrolling.
/// </summary>
public partial class FactoryNoticeLayoutSmoke : Node
{
	/// <summary>
	/// Because the method is async void, an exception cannot reach a caller, so the try/catch below
	/// is what turns any failure into exit code 1.
	/// </summary>
	public override async void _Ready()
	{
		try
		{
			GetTree().Root.GuiEmbedSubwindows = true;
			// A fixed 1100 by 850 root size makes the no-scrolling check measure against the same
			// space on every run.
			GetTree().Root.Size = new Vector2I(1100, 850);
			var panel = new FactoryInvestmentNoticePanel();
			AddChild(panel);

			var prospectus = new FactoryInvestmentNotice(
				FactoryInvestmentNoticeKind.Proposal,
				Guid.NewGuid(),
				"Lancaster Coal Mine seeks £8,500",
				"The prospectus offers 100 shares at an indicative £85 each. Subscriptions close in 1824 (min. £6,800).")
			{
				ProducerResource = ResourceType.Coal,
				AnnualSupplyRate = 22,
				ProspectusShareCount = 100,
				ProspectusSharePrice = 85,
				SubscriptionDeadlineMonth = 7,
				SubscriptionDeadlineYear = 1824,
				MonthlyProductionRate = 1.8333333333333333333333333333m,
				ClosestAlternativeName = "Preston Coal Mine",
				ClosestAlternativeMonthlyProductionRate = 1m,
				InitialUnitPrice = 10m,
				ProfitShareRate = 0.1m,
				MinimumServiceInvestment = 500m,
				Ownership =
				[
					new("Company subscriptions", 0m, 0m),
					new("Public subscription (sealed)", 0m, null),
					new("Shares awaiting allocation", 8500m, 1m)
				]
			};

			// Exercise the prospectus both opened from mail and opened otherwise.
			var stock = (ScrollContainer)typeof(FactoryInvestmentNoticePanel)
				.GetField("_contentScroll", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(panel)!;
			// Both passes use the same notice and scroller, so the second pass also checks that
			// re-showing the panel does not leave scrolling behind.
			foreach (bool openedFromMail in new[] { true, false })
			{
				panel.Hide();
				panel.ShowNotice(prospectus, openedFromMail);
				// Layout changes remain queued across more than one frame; let the
				// queue settle before reading the scroll bars.
				for (int redraws = 0; redraws < 8; redraws++)
					await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				// Either scroll bar counts as a failure, so the content must fit both across and
				// down.
				if (stock.GetVScrollBar().Visible || stock.GetHScrollBar().Visible)
					throw new Exception($"Prospectus needs scrolling (opened from mail: {openedFromMail}).");
			}

			// Just-built works at level 3 list the recipe and each service's
			// storage capacities.
			var opened = new FactoryInvestmentNotice(
				FactoryInvestmentNoticeKind.Opened,
				Guid.NewGuid(),
				"Continental Foundry opens",
				"Capability level 3 works is ready.")
			{
				RecipePrimaryInput = ResourceType.Coal,
				RecipeSecondaryInput = ResourceType.Steel,
				RecipeOutput = ResourceType.Products,
				ServiceCapacities =
				[
					new("Lancaster Railway", ResourceType.Coal, 24, ResourceType.Steel, 12, ResourceType.Products, 12),
					new("York Railway", ResourceType.Coal, 72, ResourceType.Steel, 36, ResourceType.Products, 36)
				]
			};
			panel.Hide();
			panel.ShowNotice(opened, true);
			for (int redraws = 0; redraws < 8; redraws++)
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			var message = (Label)typeof(FactoryInvestmentNoticePanel)
				.GetField("_message", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(panel)!;
			// The check for the absent "1 Products" forces the singular for a count of one. The
			// other checks are exact ordinal substrings, so a change of wording, case or
			// punctuation fails them.
			if (!message.Text.Contains("Produces 1 Product from 2 Coal + 1 Steel.", StringComparison.Ordinal)
				|| message.Text.Contains("1 Products", StringComparison.Ordinal)
				|| !message.Text.Contains("Lancaster Railway: Storage capacity: 24 Coal, 12 Steel, 12 Products.", StringComparison.Ordinal)
				|| !message.Text.Contains("York Railway: Storage capacity: 72 Coal, 36 Steel, 36 Products.", StringComparison.Ordinal))
				throw new Exception($"Opened-works explanation is incomplete: {message.Text}");

			// The headless display server draws nothing, so the screenshot is taken only when
			// there is a real display.
			if (DisplayServer.GetName() != "headless")
			{
				// Waiting for FramePostDraw makes the captured texture hold a finished frame.
				await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
				Directory.CreateDirectory(ProjectSettings.GlobalizePath("res://../headless-results"));
				GetViewport().GetTexture().GetImage().SavePng("res://../headless-results/factory-prospectus.png");
			}
			GD.Print("FACTORY_NOTICE_LAYOUT_SMOKE: PASS (prospectus layout and opened-works capacity copy)");
			GetTree().Quit(0);
		}
		catch (Exception exception) { GD.PushError(exception.ToString()); GetTree().Quit(1); }
	}
}
