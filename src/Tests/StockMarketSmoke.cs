/*
 * Drives StockMarketPanel through a scripted smoke run. It builds a small GameState with two
 * players, three railway companies, two factories with funding records and one port, then opens
 * the panel and presses tabs, selectors and buttons by emitting their signals. After each step it
 * checks label text, layout widths and the commands the panel submits. Any failed check throws
 * InvalidOperationException; the catch in _Ready logs it and quits with exit code 1, while
 * reaching the end prints a pass marker and quits with 0. The steps depend on order: state changes
 * such as extra shares, history entries and dividends are made before the views that must show
 * them are opened.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ValteBex.Economy;
using ValteBex.UI;
using ValteBex.Core;
using ValteBex.Commands;
using ValteBex.World;

namespace ValteBex.Tests;

public partial class StockMarketSmoke : Node
{
    /// <summary>
    /// _Ready is async void, so nothing awaits it; the whole body sits inside the try so that any
    /// failure, including one after an await, becomes exit code 1 rather than an unobserved
    /// exception.
    /// </summary>
    public override async void _Ready()
    {
        try
        {
            // Embedding subwindows keeps popups inside the root viewport, and the fixed 1280x900
            // root gives every capture and width check the same starting layout.
            GetTree().Root.GuiEmbedSubwindows = true;
            GetTree().Root.Size = new Vector2I(1280, 900);
            // The null-conditional with != true also fails the run when the texture loads but
            // yields no image, not only when mipmaps are absent.
            var artwork = GD.Load<Texture2D>("res://Images/NavigationBlind/stock_market_v1.png");
            if (artwork == null || artwork.GetImage()?.HasMipmaps() != true)
                throw new InvalidOperationException("Stock Market navigation artwork is missing mipmaps for card-size sampling.");
            var state = new GameState();
            var player = new Player("Investor", 5000m, true);
            var rival = new Player("Rival Investor", 5000m, false);
            // The rival is president here and holds 8 units against the player's 3, which the
            // railway view check below expects to see as "Rival Investor: 8 shares" together with
            // "president".
            var shareholder = new Company("Test Railway", 100m, 100)
            { PresidentId = rival.Id, IssuedUnits = 20, TreasuryUnits = 5, Treasury = 5000m };
            var selected = new Factory { Name = "Test Works", Location = new HexCoordinate(0, 0),
                PrimaryInput = ResourceType.Coal, SecondaryInput = ResourceType.Steel,
                OutputResource = ResourceType.Products };
            // Open funding with a 10000 target, covered half by public capital and half by the
            // shareholder company's 5000 allocation keyed by that company's Id.
            var investment = new FactoryInvestment { FactoryId = selected.Id, Status = FactoryFundingStatus.Open,
                FundingTarget = 10000m, PublicAllocatedCapital = 5000m,
                CompanyAllocatedCapital = new() { [shareholder.Id] = 5000m } };
            // An industry whose funding is Abandoned. The coal resource filter must still list
            // it.
            var offTable = new Factory { Name = "Old Colliery", Location = new HexCoordinate(1, 0), Kind = FactoryKind.Producer,
                PrimaryInput = default, SecondaryInput = default, OutputResource = ResourceType.Coal,
                ProducerSupplyRate = 24,
                OpeningMode = FactoryOpeningMode.Prospectus, AvailableFromYear = state.StartingYear };
            state.Players.Add(player); state.Players.Add(rival); state.Companies.Add(shareholder);
            // Both extra railways are presided over by the player; riverHaulage later receives 4
            // industry shares so the selected factory has a company holder besides the rival.
            var riverHaulage = new Company("Northern Railway", 100m, 100) { PresidentId = player.Id };
            var westHaulage = new Company("Western Railway", 100m, 100) { PresidentId = player.Id };
            state.Companies.Add(riverHaulage); state.Companies.Add(westHaulage);
            state.EquityPositions.Add(new EquityPosition(player.Id, shareholder.Id) { Units = 3 });
            state.EquityPositions.Add(new EquityPosition(rival.Id, shareholder.Id) { Units = 8 });
            state.World.Factories.Add(selected);
            state.World.Factories.Add(offTable);
            // Funding records are keyed by factory Id, so each factory can be matched with its own
            // investment.
            state.FactoryInvestments.Investments[selected.Id] = investment;
            state.FactoryInvestments.Investments[offTable.Id] = new FactoryInvestment
            { FactoryId = offTable.Id, Status = FactoryFundingStatus.Abandoned };
            // The listing is made first and the share moves follow it; each move subtracts from
            // PublicShares by the same amount, so the total count the industry view reports as
            // "100 shares" is not raised by giving 7 to the rival and 4 to riverHaulage.
            FactoryInvestmentService.EnsureMarketListing(state, selected, investment);
            investment.PlayerShares[rival.Id] = 7; investment.PublicShares -= 7;
            investment.CompanyShares[riverHaulage.Id] = 4; investment.PublicShares -= 4;
            var port = new City("Test Harbour", new HexCoordinate(3, 0), 1000)
            { Role = EconomicRole.Port, IsMarketOpen = true, AvailableFromYear = state.StartingYear };
            state.World.Cities.Add(port);
            // Called after the port is added to the world, so the port can receive a listing; the
            // dividends that follow reference port.Id and shareholder.Id under their matching
            // markets.
            PortInvestmentService.EnsureListings(state);
            state.StockDividends.Add(new StockDividend { StockId = port.Id,
                Market = StockTradeMarket.Port, PerShare = 2m });
            state.StockDividends.Add(new StockDividend { StockId = shareholder.Id,
                Market = StockTradeMarket.Railway, PerShare = 1m });

            var panel = new StockMarketPanel();
            AddChild(panel);
            // Both holders stay null until a CommandRequested callback assigns them, so a missing
            // submission shows up as a failed Units check.
            TradeFactorySharesCommand submitted = null!;
            TradePortSharesCommand portCommand = null!;
            panel.Open(state, player);
            // One frame lets the newly opened panel build its controls before the first capture
            // and button search.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            await Capture(panel, "overview");
            // FindChildren with recursive true and owned false also finds controls created in code
            // that have no scene owner.
            var tabs = panel.FindChildren("*", "Button", true, false).OfType<Button>().ToList();
            if (!panel.Visible || !tabs.Any(button => button.Text == "Market")
                || !tabs.Any(button => button.Text == "Trading history"))
                throw new InvalidOperationException("Combined market tabs missing.");

            // List entries carry the stock name followed by a newline, so the "Test Railway\n"
            // prefix picks the list entry rather than any other button showing the same name.
            tabs.First(button => button.Text.StartsWith("Test Railway\n")).EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // All label text is joined into one string so each check is a plain substring search
            // over the whole visible panel.
            var railwayText = string.Join("\n", panel.FindChildren("*", "Label", true, false).OfType<Label>().Select(label => label.Text));
            if (!railwayText.Contains("Rival Investor: 8 shares") || !railwayText.Contains("president"))
                throw new InvalidOperationException("Railway market does not identify rival shareholders and the president: " + railwayText);
            // Single also asserts that exactly one "Market overview" button exists.
            panel.FindChildren("*", "Button", true, false).OfType<Button>().Single(button => button.Text == "Market overview")
                .EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            panel.FindChildren("*", "Button", true, false).OfType<Button>().First(button => button.Text.StartsWith("Test Works\n"))
                .EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The expected texts follow from setup: 100 issued shares and the 7 shares moved to
            // the rival.
            var text = string.Join("\n", panel.FindChildren("*", "Label", true, false).OfType<Label>().Select(label => label.Text));
            if (!text.Contains("100 shares") || !text.Contains("Rival Investor: 7 shares"))
                throw new InvalidOperationException("Selected industry does not show its issued share count and rival holdings.");
            // The industry detail must leave out price/book, yield and payment-month lines and
            // must show the rail utilisation and output cargo signals.
            if (text.Contains("Price / book") || text.Contains("Estimated annual yield") || text.Contains("Payment month")
                || !text.Contains("Rail utilisation") || !text.Contains("Output cargo"))
                throw new InvalidOperationException("Selected industry does not explain its operating investment signals.");
            if (text.Contains("—"))
                throw new InvalidOperationException("Stock market labels contain em dashes.");
            await Capture(panel, "industry");
            // 760x500 is the compact size; the width check below runs at this size.
            panel.Size = new Vector2I(760, 500);
            await Capture(panel, "compact");
            // Reads the private _detail container by reflection; if the field is renamed, GetField
            // returns null and the null-forgiving access throws, which the catch turns into exit
            // code 1.
            var detail = (VBoxContainer)typeof(StockMarketPanel).GetField("_detail", System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic)!.GetValue(panel)!;
            // The details container must not be wider than its ScrollContainer parent, otherwise
            // content would spill sideways at minimum width.
            if (detail.Size.X > ((ScrollContainer)detail.GetParent()!).Size.X)
                throw new InvalidOperationException("Stock market details overflow at minimum width.");
            panel.Size = new Vector2I(1180, 800);

            // Exactly one two-item selector whose first entry is "Buy from public market" must
            // exist; Single throws on none or several.
            var select = panel.FindChildren("*", "OptionButton", true, false).OfType<OptionButton>()
                .Single(option => option.ItemCount == 2 && option.GetItemText(0) == "Buy from public market");
            var spin = panel.FindChildren("*", "SpinBox", true, false).OfType<SpinBox>().Single();
            var go = panel.FindChildren("*", "Button", true, false).OfType<Button>().Single(button => button.Text == "Trade");
            // Sharing one parent is how the test checks that selector, quantity and Trade button
            // sit on one row.
            if (select.GetParent() != spin.GetParent() || select.GetParent() != go.GetParent())
                throw new InvalidOperationException("Industry trade controls are not arranged on one row.");
            submitted = null!;
            // The "as" cast leaves submitted null for any other command type, so the Units check
            // also catches a wrong command kind.
            panel.CommandRequested = command => submitted = command as TradeFactorySharesCommand;
            select.Select(0);
            spin.Value = 2;
            go.EmitSignal(BaseButton.SignalName.Pressed);
            // The check runs straight after the press with no await, so the panel must raise the
            // command synchronously inside the Pressed handler.
            if (submitted?.Units != 2)
                throw new InvalidOperationException("Industry buy action did not submit a positive share quantity.");
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // The trade controls are looked up again after the frames instead of reusing the
            // earlier references.
            select = panel.FindChildren("*", "OptionButton", true, false).OfType<OptionButton>()
                .Single(option => option.ItemCount == 2 && option.GetItemText(0) == "Buy from public market");
            spin = panel.FindChildren("*", "SpinBox", true, false).OfType<SpinBox>().Single();
            go = panel.FindChildren("*", "Button", true, false).OfType<Button>().Single(button => button.Text == "Trade");
            // Gives the player 5 shares taken from the public pool before the sell, so selling 3
            // is within the player's holding; index 1 is the sell entry and must submit Units of
            // -3.
            investment.PlayerShares[player.Id] = 5; investment.PublicShares -= 5;
            select.Select(1);
            spin.Value = 3;
            go.EmitSignal(BaseButton.SignalName.Pressed);
            if (submitted?.Units != -3)
                throw new InvalidOperationException("Industry sell action did not submit a negative share quantity.");

            // Trades are added oldest first: personal railway, rival industry, personal industry,
            // personal port; the history check expects the later personal industry trade to appear
            // above the personal railway trade.
            state.StockTradingHistory.Add(new StockTrade { PlayerId = player.Id, StockId = shareholder.Id, StockName = "Personal railway trade",
                Market = StockTradeMarket.Railway, Action = StockTradeAction.Buy, Shares = 2, UnitPrice = 100m, TotalValue = 200m });
            state.StockTradingHistory.Add(new StockTrade { PlayerId = rival.Id, StockId = selected.Id, StockName = "Private rival trade",
                Market = StockTradeMarket.Industry, Action = StockTradeAction.Sell, Shares = 1, UnitPrice = 50m, TotalValue = 50m });
            state.StockTradingHistory.Add(new StockTrade { PlayerId = player.Id, StockId = selected.Id, StockName = "Personal industry trade",
                Market = StockTradeMarket.Industry, Action = StockTradeAction.Sell, Shares = 1, UnitPrice = 50m, TotalValue = 50m });
            state.StockTradingHistory.Add(new StockTrade { PlayerId = player.Id, StockId = port.Id, StockName = "Personal port trade",
                Market = StockTradeMarket.Port, Shares = 2, UnitPrice = 10m, TotalValue = 20m });
            // The port's dividend is recorded under FactoryId. It is shown as 123 in the current
            // culture's currency in the industry and port history below.
            state.PersonalDividendPayments.Add(new PersonalDividendPayment
            { PlayerId = player.Id, FactoryId = port.Id, Amount = 123m });
            // The rival's 77 dividend on Test Works is expected only in the all-player history
            // card for the rival, not in the personal view.
            state.PersonalDividendPayments.Add(new PersonalDividendPayment
            { PlayerId = rival.Id, FactoryId = selected.Id, Amount = 77m });
            panel.FindChildren("*", "Button", true, false).OfType<Button>().Single(button => button.Text == "Trading history")
                .EmitSignal(BaseButton.SignalName.Pressed);
            await Capture(panel, "history");
            text = string.Join("\n", panel.FindChildren("*", "Label", true, false).OfType<Label>().Select(label => label.Text));
            // The rival's trade must be absent, and the IndexOf comparison enforces newest first.
            if (!text.Contains("Personal railway trade") || !text.Contains("Personal industry trade")
                || text.Contains("Private rival trade") || text.IndexOf("Personal industry trade") > text.IndexOf("Personal railway trade"))
                throw new InvalidOperationException("History must show only personal trades, newest first.");
            // The performance overview must list the rival and must not mark any row with "(you)".
            if (!text.Contains("Player stock-market performance") || !text.Contains("Total invested")
                || !text.Contains("Current share value") || !text.Contains("Profit / loss")
                || !text.Contains("Rival Investor") || text.Contains("(you)"))
                throw new InvalidOperationException("Per-player stock-market performance overview is incomplete.");
            if (text.Contains("Lifetime return includes"))
                throw new InvalidOperationException("Player performance still includes the redundant explanatory subheading.");
            // Rows are found by name prefix; exactly two are expected, one per player, and
            // adjacent rows must differ in background colour.
            var rows = panel.FindChildren("*", "PanelContainer", true, false).OfType<PanelContainer>()
                .Where(row => row.Name.ToString().StartsWith("PlayerStockPerformanceRow_")).ToList();
            if (rows.Count != 2
                || ((StyleBoxFlat)rows[0].GetThemeStylebox("panel")).BgColor
                == ((StyleBoxFlat)rows[1].GetThemeStylebox("panel")).BgColor)
                throw new InvalidOperationException("Player performance rows are missing or do not alternate their presentation.");
            // The last details button is expected to be the rival's, whose holdings are 8 Test
            // Railway and 7 Test Works shares.
            panel.FindChildren("*", "Button", true, false).OfType<Button>()
                .Last(button => button.Name.ToString().StartsWith("PlayerStockDetails_"))
                .EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            text = string.Join("\n", panel.FindChildren("*", "Label", true, false).OfType<Label>().Select(label => label.Text));
            // The "8" and "7" checks are loose substring matches over all label text.
            if (!text.Contains("Shareholdings") || !text.Contains("Test Railway") || !text.Contains("8")
                || !text.Contains("Test Works") || !text.Contains("7"))
                throw new InvalidOperationException("Rival stock detail does not show the full share breakdown.");
            panel.FindChildren("*", "Button", true, false).OfType<Button>().Single(button => button.Text == "Back")
                .EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            var historyActivityToggle = panel.FindChildren("HistoryActivityScopeToggle", "CheckButton", true, false)
                .OfType<CheckButton>().Single();
            // Setting the state without a signal and then emitting Toggled by hand runs the scope
            // handler exactly once with the value true.
            historyActivityToggle.SetPressedNoSignal(true);
            historyActivityToggle.EmitSignal(BaseButton.SignalName.Toggled, true);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var historyPanels = panel.FindChildren("*", "PanelContainer", true, false).OfType<PanelContainer>()
                .ToList();
            // The rival's card is the first panel containing the rival trade; only its own labels
            // are searched for the rival's dividends.
            var aiCard = historyPanels.First(card => card.FindChildren("*", "Label", true, false)
                .OfType<Label>().Any(label => label.Text.Contains("Private rival trade")));
            var aiText = string.Join("\n", aiCard.FindChildren("*", "Label", true, false).OfType<Label>().Select(label => label.Text));
            // The panel formats money with the current culture, so the expected dividends are
            // formatted the same way here and further down.
            if (!aiText.Contains("Trader's dividends") || !aiText.Contains(77m.ToString("C2")))
                throw new InvalidOperationException("All-player history did not show the selected AI trader's dividends.");
            // The toggle is looked up again and set back to false, returning history to personal
            // trades before the filter is applied.
            var personalToggle = panel.FindChildren("HistoryActivityScopeToggle", "CheckButton", true, false)
                .OfType<CheckButton>().Single();
            personalToggle.SetPressedNoSignal(false);
            personalToggle.EmitSignal(BaseButton.SignalName.Toggled, false);
            // This filter must drop the railway trade but keep the industry and port trades plus
            // the 123 port dividend; the compact width check is repeated here.
            panel.FindChildren("*", "Button", true, false).OfType<Button>()
                .Single(button => button.Text == "Industry and port trades").EmitSignal(BaseButton.SignalName.Pressed);
            panel.Size = new Vector2I(760, 500);
            await Capture(panel, "history-compact");
            text = string.Join("\n", panel.FindChildren("*", "Label", true, false).OfType<Label>().Select(label => label.Text));
            if (text.Contains("Personal railway trade") || !text.Contains("Personal industry trade")
                || !text.Contains("Personal port trade") || !text.Contains(123m.ToString("C2"))
                || detail.Size.X > ((ScrollContainer)detail.GetParent()!).Size.X)
                throw new InvalidOperationException("Industry history filter or compact layout failed.");
            var sort = panel.FindChildren("*", "OptionButton", true, false).OfType<OptionButton>()
                .Single(option => option.TooltipText == "History sort");
            // OptionButton.Select does not emit ItemSelected, so the signal is emitted by hand;
            // the index is passed as long because the signal carries a 64-bit integer.
            sort.Select(2); sort.EmitSignal(OptionButton.SignalName.ItemSelected, (long)2);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            text = string.Join("\n", panel.FindChildren("*", "Label", true, false).OfType<Label>().Select(label => label.Text));
            // With 123 recorded on the port for the player and no player dividend on Test Works,
            // the dividend sort at index 2 must list the port trade before the industry trade.
            if (text.IndexOf("Personal port trade") > text.IndexOf("Personal industry trade"))
                throw new InvalidOperationException("Dividend sorting failed.");
            panel.Size = new Vector2I(1180, 800);

            // Returning to the Market tab restores the listing view used by the category checks
            // below.
            panel.FindChildren("*", "Button", true, false).OfType<Button>()
                .Single(button => button.Text == "Market").EmitSignal(BaseButton.SignalName.Pressed);
            await Capture(panel, "comparisons");
            var selectors = panel.FindChildren("*", "OptionButton", true, false).OfType<OptionButton>();
            var categorySelector = selectors.Single(option => option.TooltipText == "Category");
            // Index 4 of the category selector is the ports filter, checked next by the absence of
            // the Test Works entry.
            categorySelector.Select(4); categorySelector.EmitSignal(OptionButton.SignalName.ItemSelected, (long)4);
            await Capture(panel, "ports");
            if (panel.FindChildren("*", "Button", true, false).OfType<Button>().Any(button => button.Text.StartsWith("Test Works\n")))
                throw new InvalidOperationException("Port filter includes factories.");
            panel.FindChildren("*", "Button", true, false).OfType<Button>().First(button => button.Text.StartsWith("Test Harbour\n"))
                .EmitSignal(BaseButton.SignalName.Pressed);
            await Capture(panel, "port-detail");
            text = string.Join("\n", panel.FindChildren("*", "Label", true, false).OfType<Label>().Select(label => label.Text));
            // The port detail must omit the same valuation lines as the industry detail and show
            // its export cargo signal.
            if (text.Contains("Price / book") || text.Contains("Estimated annual yield") || text.Contains("Payment month")
                || !text.Contains("Export cargo"))
                throw new InvalidOperationException("Selected port does not explain its investment signals.");
            portCommand = null!;
            // A fresh callback records only port trade commands; the check then compares units,
            // player Id and port Id with the setup.
            panel.CommandRequested = command => portCommand = command as TradePortSharesCommand;
            panel.FindChildren("*", "SpinBox", true, false).OfType<SpinBox>().Single().Value = 2;
            panel.FindChildren("*", "Button", true, false).OfType<Button>().Single(button => button.Text == "Trade")
                .EmitSignal(BaseButton.SignalName.Pressed);
            if (portCommand?.Units != 2 || portCommand.PlayerId != player.Id || portCommand.PortId != port.Id)
                throw new InvalidOperationException("Port trade command incorrect.");
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            panel.Size = new Vector2I(760, 500);
            await Capture(panel, "port-compact");
            // detail is the container read by reflection earlier, so this check relies on the
            // panel keeping that same node across tab and category changes.
            if (detail.Size.X > ((ScrollContainer)detail.GetParent()!).Size.X)
                throw new InvalidOperationException("Port details overflow at minimum width.");
            // Category index 2 with resource index 1 gives the coal filter, which must still list
            // Old Colliery even though its funding is Abandoned.
            categorySelector.Select(2); categorySelector.EmitSignal(OptionButton.SignalName.ItemSelected, (long)2);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var cargoSelector = panel.FindChildren("*", "OptionButton", true, false).OfType<OptionButton>()
                .Single(option => option.TooltipText == "Resource");
            cargoSelector.Select(1); cargoSelector.EmitSignal(OptionButton.SignalName.ItemSelected, (long)1);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (!panel.FindChildren("*", "Button", true, false).OfType<Button>().Any(button => button.Text.StartsWith("Old Colliery\n")))
                throw new InvalidOperationException("Coal filter did not include the colliery.");
            // The pass marker is printed only after every check has run without throwing.
            GD.Print("STOCK_MARKET_SMOKE: PASS");
            GetTree().Quit(0);
        }
        catch (Exception exception)
        {
            // The full exception text, including its stack trace, is pushed as an error before
            // exiting with code 1.
            GD.PushError(exception.ToString());
            GetTree().Quit(1);
        }
    }

    /// <summary>
    /// Waits eight process frames so layout can settle, and on the headless display returns after
    /// that wait without a screenshot. Otherwise it waits for the renderer's post-draw signal so
    /// the viewport texture holds a finished frame, creates the headless-results folder beside the
    /// project folder and saves the frame as stock-market-{name}.png.
    /// </summary>
    private async Task Capture(StockMarketPanel panel, string name)
    {
        for (var attempts = 0; attempts < 8; attempts++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (DisplayServer.GetName() == "headless") return;
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        System.IO.Directory.CreateDirectory(ProjectSettings.GlobalizePath("res://../headless-results"));
        GetViewport().GetTexture().GetImage().SavePng($"res://../headless-results/stock-market-{name}.png");
    }
}
