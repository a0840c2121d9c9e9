/*
 * Smoke test for the handbook's share-price article. It starts a fresh simulation, opens the panel
 * on that article, and checks the rendered text for the current rule phrases and against
 * superseded ones. It then verifies scrolling and the dividends cross-link. Any failed check
 * throws and quits with code 1.
 */
using System;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.UI;

namespace ValteBex.Tests;

public partial class SharePriceHandbookSmoke : Node
{
	public override async void _Ready()
	{
		try { var sim = new Simulation(); sim.StartNewGame(null, "Morgan");
			var panel = new RailwayHandbookPanel(); AddChild(panel); panel.Open(sim.State, "share-price");
			// Two frames are awaited so the panel lays out and its labels hold text before they
			// are read.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			var text = string.Join("\n", panel.FindChildren("*", "RichTextLabel", true, false).OfType<RichTextLabel>().Select(label => label.Text));
			if (!panel.Visible || !text.Contains("3 × positive average annual profit") || !text.Contains("treasury is below zero") || !text.Contains("30%") || !text.Contains("0.5%") || !text.Contains("no separate bonus or penalty") || text.Contains("Treasury counts in full") || text.Contains("4 × positive average annual profit")) throw new InvalidOperationException("Share Price article is missing its current rules: " + text);
			// Single throws unless exactly one rich-text label exists, so the article must render
			// as one label.
			var article = panel.FindChildren("*", "RichTextLabel", true, false).OfType<RichTextLabel>().Single(); var scroll = article.GetVScrollBar();
			// The article counts as scrollable only when the scroll range exceeds one visible
			// page.
			if (!article.ScrollActive || scroll.MaxValue <= scroll.Page) throw new InvalidOperationException("Long handbook article is not scrollable.");
			scroll.Value = scroll.MaxValue - scroll.Page;
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			if (scroll.Value <= 0) throw new InvalidOperationException("Article could not scroll to its final section.");
			// The text is re-read straight after switching articles, without waiting for another
			// frame.
			panel.OpenArticle("dividends"); text = string.Join("\n", panel.FindChildren("*", "RichTextLabel", true, false).OfType<RichTextLabel>().Select(label => label.Text));
			if (!text.Contains("term:share-price") || text.Contains("disappoint the market")) throw new InvalidOperationException("Dividends article is stale or missing its share-price link.");
			GD.Print("SHARE_PRICE_HANDBOOK_SMOKE: PASS (live articles, formula, scrolling, trading rule and dividend cross-link)"); GetTree().Quit(0); }
		catch (Exception e) { GD.PushError(e.ToString()); GetTree().Quit(1); }
	}
}
