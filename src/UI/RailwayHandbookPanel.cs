/*
 * Shows an in-game handbook window with a searchable index on the left and a BBCode article page
 * on the right, built from a fixed list of English articles that translations can replace. Open,
 * OpenArticle, index clicks, term links and history steps all go through ShowArticle. ShowArticle
 * records browser-style history, fills the title, summary, optional terrain preview and body, then
 * rebuilds the index so the current entry is highlighted. When a GameState has been supplied, the
 * cargo and per-resource articles gain live market sections, and _Process redraws them only when a
 * hash of market figures changes. Links with a term: prefix navigate inside the book, and every
 * other link goes to LinkActivated listeners.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.World;
using static Godot.Control;

namespace ValteBex.UI;

public partial class RailwayHandbookPanel : Window
{
    /// <summary>
    /// Body of the "share-price" article, held in a named constant because of its length. Like
    /// every body, it is first looked up under a translation key (HANDBOOK_SHARE_PRICE_BODY) and
    /// used only as the English fallback. The figures it quotes are text shown to the player;
    /// nothing in this class computes them.
    /// </summary>
    private const string SharePriceBody = "[b]How the annual valuation works[/b]\nAt each year end, the market calculates a target price for one share:\n\n[b]Target price = (net assets + 3 × positive average annual profit) ÷ issued shares[/b]\n\nAverage profit uses up to the latest three completed years. Loss-making years lower the average. If the final average is below zero, the profit part is treated as £0. The quoted price then moves 30% of the way towards the target instead of jumping there immediately, and cannot fall below £1.\n\n[b]What counts as net assets[/b]\nStart with the cash in the company treasury. If the treasury is below zero, that shortfall subtracts from company value. Then add:\n• trains at their current resale value;\n• completed, building and queued track at 25% of its estimated construction cost;\n• stations at 50% of their construction and upgrade cost;\n• warehouses at 50% of their construction cost;\n• company-owned cargo at 50% of its estimated market value; and\n• company-owned factory shares at 50% of current market value, and factory upgrades at 50% of invested cost.\n\nA factory subscription that is still awaiting funding is valued at 100% because it remains refundable. Personal cash and personal loans belong to shareholders and are not part of the railway's value. Assets are deliberately discounted: spending £100 on unnecessary track usually reduces net assets because the cash falls by £100 while the new track adds only about £25.\n\n[b]Dividends move cash, not market confidence[/b]\nThe chosen payout percentage has no separate bonus or penalty. Retained profit stays in the treasury and therefore remains part of net assets. A dividend paid to outside shareholders leaves the railway; its value per issued share is deducted from the quote before the annual 30% movement towards the target.\n\n[b]Trading can move the quote immediately[/b]\nEach public-market share bought raises the quote by 0.5%, and each public-market share sold lowers it by 0.5%. Annual valuation gradually absorbs these trading movements. Purchases made directly from the company add to its treasury but do not apply this immediate trading adjustment. Contract rewards and earnings-valuation bonuses may also affect the quote.";

    /// <summary>
    /// Controls created by BuildIndexPage and BuildArticlePage. They are null until _Ready runs
    /// BuildBook, so ShowArticle must not be reached before then; RefreshIndex alone checks for a
    /// missing list.
    /// </summary>
    private LineEdit _search = null!;
    private VBoxContainer _index = null!;
    private Label _category = null!;
    private Label _title = null!;
    private Label _summary = null!;
    private TerrainHandbookPreview _terrainPreview = null!;
    private RichTextLabel _body = null!;
    private Button _back = null!;
    private Button _forward = null!;
    /// <summary>
    /// Game state read by the live market sections. Only Open sets it, and OpenArticle reuses
    /// whatever Open last supplied. While it is null, articles show only their static text and
    /// _Process does nothing.
    /// </summary>
    private GameState? _state;
    /// <summary>
    /// Ids of visited articles in visit order. _historyIndex points at the entry on screen, and -1
    /// means nothing has been shown yet, which is also how Open detects the first display.
    /// </summary>
    private readonly List<string> _history = [];
    private int _historyIndex = -1;
    /// <summary>
    /// Article shown when Open gets no id. It always holds an Id that exists in Articles, because
    /// ShowArticle stores only article.Id taken from the list. RefreshDynamicArticle relies on this
    /// when it calls First.
    /// </summary>
    private string _currentArticleId = "company";
    /// <summary>
    /// Hash from CalculateMarketSignature at the last live redraw. It starts at 0 and ShowArticle
    /// never updates it, so it only decides whether the periodic refresh rewrites an open market
    /// article.
    /// </summary>
    private int _lastMarketSignature;
    /// <summary>
    /// Seconds of frame time accumulated since the last signature check; reset to 0 each time the
    /// 1.5-second threshold is reached.
    /// </summary>
    private double _dynamicRefreshElapsed;

    /// <summary>
    /// Raised with the raw meta string of any clicked link that does not start with term:,
    /// including the factory:&lt;id&gt; and site:&lt;id&gt; links written by AppendSiteLinks.
    /// </summary>
    public event Action<string>? LinkActivated;

    /// <summary>
    /// Display order of category groups in the index. CategoryIndex maps a category to its position
    /// here, and any category not listed sorts after all of these.
    /// </summary>
    private static readonly string[] CategoryOrder =
    [
        "Getting Started", "Operations", "Cargo", "Industry", "Construction",
        "Terrain", "Management", "Finance", "Shares", "Markets"
    ];

    /// <summary>
    /// Requested window size and the smallest size it may shrink to. Both are applied in _Ready and
    /// passed again to ResponsiveWindow.PopupCentered on each open.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(980, 720);
    private static readonly Vector2I MinimumPanelSize = new(720, 480);

    /// <summary>
    /// Every handbook entry as (Id, Title, Category, Summary, Body). Ids are the targets of term:
    /// links and, through KeyPart, the middle part of translation keys. The English strings are
    /// fallbacks for LocalizedArticleText. List order matters only for Articles[0], which
    /// ShowArticle shows for an unknown id; the index sorts entries itself. Bodies are BBCode, so a
    /// [url=term:x] link should name an existing Id, otherwise the click opens the first article.
    /// </summary>
    private static readonly IReadOnlyList<Article> Articles =
    [
        new("auctions", "Auction House", "Markets", "Bid for unusual trains, blueprints, freight and failed railways.", "[b]The Auction House[/b] holds periodic live sales. A bid is made by a [url=term:company]company[/url], so its treasury must cover the price.\n\nPrototype trains are unique vehicles. Blueprints grant a limited number of builds. Freight lots can be delivered to an owned [url=term:warehouse]warehouse[/url] or headquarters with free storage.\n\nA company that remains insolvent may eventually be offered as a complete railway estate."),
        new("cargo", "Cargo Markets and Ownership", "Cargo", "Freight is purchased when loaded and remains an asset until sold or discarded.", "Cargo loaded at a supplier is paid for from the railway treasury. It remains aboard that train until accepted by a buyer, stored at an owned [url=term:warehouse]warehouse[/url], or deliberately disposed of.\n\nBuy and sell prices vary by location and market pressure. The overview below shows the current average across all active suppliers and buyers; individual sites may quote different prices. A train should not repeatedly buy cargo that its route cannot sell. Use carriage orders and [url=term:services]service[/url] stops to control each flow."),
        new("goods", "Goods", "Cargo", "Manufactured freight with strong urban and port demand.", "Goods are produced by industrial sites whose listed recipe has been supplied. They are usually bought by towns, cities, ports or other industries shown with Goods demand.\n\nGoods are valuable, but the railway pays the producing site's local asking price when loading. Compare that cost with the destination bid before committing train capacity. See [url=term:cargo]Cargo Markets and Ownership[/url] for the full market."),
        new("coal", "Coal", "Cargo", "A plentiful raw material used by heavy industry.", "Coal is supplied by collieries and coal mines. Steel works, refineries and other factories may consume it when their recipe calls for coal.\n\nA low purchase price can make coal attractive, but profit still depends on an accepting destination and enough volume to cover the train's running costs. See [url=term:cargo]Cargo Markets and Ownership[/url] for the full market."),
        new("oil", "Oil", "Cargo", "Raw industrial feedstock supplied by oil works and refineries.", "Oil is collected from sites with Oil supply and consumed by factories whose recipes require it. Not every industrial site buys oil: always inspect the destination demand before configuring a service.\n\nLocal supply pressure raises the purchase price while repeated deliveries can soften the destination bid. See [url=term:cargo]Cargo Markets and Ownership[/url] for the full market."),
        new("steel", "Steel", "Cargo", "Processed industrial material used by manufacturing works.", "Steel is produced only when a steel works or foundry receives all inputs in its recipe. It is then available for purchase and onward movement to manufacturers or other sites with Steel demand.\n\nIts higher value rewards a working industrial chain, but idle inputs tied up at an incomplete factory do not earn the railway revenue. See [url=term:cargo]Cargo Markets and Ownership[/url] for the full market."),
        new("products", "Products", "Cargo", "High-value finished output intended chiefly for export markets.", "Products are final manufactured cargo. They are created from the recipe shown at a factory and are principally sold to ports with Products demand.\n\nTheir high price can support a complex supply chain, but every input and finished unit must still be purchased by the railway that loads it. See [url=term:cargo]Cargo Markets and Ownership[/url] for the full market."),
        new("company", "Companies", "Finance", "Railways own track, trains and operating assets; players own their shares.", "A company has its own treasury, revenue, trains, track and contracts. This is separate from [url=term:player-cash]player cash[/url].\n\nThe [url=term:presidency]president[/url] controls construction, trains, dividends and share issues. Increasing [url=term:operations]operations[/url] allows more active services and private contracts, but raises annual administration costs."),
        new("contracts", "Contracts", "Operations", "Optional delivery objectives provide revenue, bonuses and strategic direction.", "[b]Public contracts[/b] are races: the first railway to deliver the target wins. You can watch one to track rival progress.\n\n[b]Private contracts[/b] cost treasury to secure and reserve the work for one company. Their capacity is limited by [url=term:operations]operations[/url].\n\nA completed contract can award [b]company revenue[/b] to the operating railway, a personal [b]president bonus[/b], and a percentage increase to the company's [b]share price[/b]. The exact mix is printed on each contract; scenario and campaign rewards may also offer a lasting company upgrade.\n\nClick a linked destination in the Contracts panel to locate it on the map."),
        new("requests", "Requests", "Operations", "Letters offer short railway jobs and a choice of company rewards.", "Requests arrive in the [b]Requests[/b] tab of Mail for companies led by a human player. Normally, the first arrives three months after the company starts its first train service. Green and Pleasant allows a quieter opening: an unguided start waits six months, while a Guided Start waits until its completed guide is dismissed. AI presidents neither receive nor complete requests. Each player has [b]one request slot[/b], occupied by either a standalone job or a multi-step campaign, even when that player controls several companies. Declining or abandoning frees the slot, but a replacement waits until a later monthly delivery rather than appearing immediately.\n\nVIP express work, reserved freight, passenger connections and surveys all use the real railway. VIP and reserved freight loads are carried separately from ordinary traffic, consume suitable train capacity, do not alter local supply or demand, and earn no normal fare. An express destination must be the train's next scheduled stop; passing through another location without calling is permitted.\n\nAccepted work has a deadline. Completed requests move to [b]Reward to claim[/b], where the president chooses the printed company reward. Requests follow the company if one human president replaces another, but are withdrawn without penalty if control passes to an AI. Named VIPs remain at their last destination and cannot appear in overlapping requests. See [url=term:services]Routes and Services[/url] for arranging the required train."),
        new("dividends", "Dividends", "Finance", "Choose how much annual operating revenue is paid to shareholders.", "At year end, dividend policy divides positive operating profit between shareholders and retained company funds. Dividends put cash in shareholders' pockets; retained earnings support construction and reserves. There is no automatic share-price bonus for paying out and no penalty for withholding.\n\nCash paid out leaves the company and is deducted from its quoted value before annual repricing. Losses reduce treasury and pay no dividend. See [url=term:share-price]Share Price[/url] for the valuation rules."),
        new("factories", "Factories and Industry", "Industry", "Industrial sites consume inputs and produce valuable output cargo.", "Factories use recipes such as two units of one input plus one of another to produce one output. Inputs delivered without the complementary material remain in factory cargo inventory.\n\nEvery operating industry has [b]100 tradable shares[/b]. Established public works begin entirely in public ownership; a successful prospectus allocates its shares among subscribers and the public market. Players may invest with personal cash for personal dividends, while railways invest from company treasury. Prospectus railways also receive service rights: five shares secure dedicated capacity and 50 shares provide maximum service. Selling shares can therefore reduce that railway's available service.\n\n[b]Local and railway trade[/b]\nAn operating industry earns a baseline return from local commerce equivalent to 30% of its annual capacity. Real railway shipments add investment income and normally provide most of the upside. The industry distributes 75% of that income and retains the remainder for expansion; a funded capability upgrade also gives the quote an immediate 5% growth signal. Public exchange listings use a larger denomination than prospectus shares so their prices and per-share dividends are easier to read, without changing their yield.\n\n[b]Industry valuation[/b]\nThe market values a site at 35% of book value, plus six times its average distributable earnings from up to three years, plus twice its latest earnings. That value is divided across 100 shares. The quote moves 30% towards this target each year. A new site's first two years are protected from automatic falls, with normal downward revaluation phased in over the next two years; trades can still move the quote immediately.\n\nAll industry and port dividends are paid together in January and itemised in the Bank account section of Mail. Open [b]Stock Market → Industries[/b] to inspect annual price movement, earnings trend, rail utilisation, cargo, dividend history, ownership and dated price history. Cargo available at the site remains separate from its financial shares."),
        new("loans", "Loans and Debt", "Finance", "Borrowing solves short-term shortages but creates expensive personal obligations.", "Loans belong to the [url=term:player-cash]player[/url], not a railway company. Repayments are automatic where possible. Persistent arrears lead to a warning and ultimately personal bankruptcy.\n\nA company raises its own capital through share issues, public-market sales, contracts and operations."),
        new("mergers", "Mergers", "Shares", "A controlled target can be proposed for acquisition after the merger requirements are met.", "A merger requires control of both railways, a true majority of the target's issued shares, sufficient acquiring-company treasury and to hold both presidencies for at least one year.\n\nShareholders vote on the cash offer (set between 100-200% of the existing share-price). A better offer improves public-market support. If approved, the acquiring railway absorbs operating assets whilst shareholders receive cash. Note: the president of the merging company is not paid for their own shares in the merged company."),
        new("operations", "Operations Level", "Management", "Operations limits active services and private contracts.", "Each active train service consumes one operations slot. Secured private contracts also use company capacity. Improving operations supports a larger railway, but annual administration becomes more expensive.\n\nDormant capacity is not charged in quite the same way as an active network, helping a newly founded railway get established."),
        new("passengers", "Passengers", "Cargo", "Passenger revenue depends on demand and the railway distance travelled.", "Passengers are traffic rather than purchased freight: loading them costs the company nothing. Each passenger remembers where they boarded, and the base fare is [b]£2.50 for each adjacent track segment travelled[/b]. A path of five connected hex-to-hex track segments therefore has five distance units.\n\nDestination demand limits the number of passengers receiving a fare, and larger loads receive bulk-fare reductions. Returning passengers to their origin does not create valid revenue. Live passenger supply replenishes over time; [url=term:stations]station[/url]-specific departure rules can wait for a fuller train at a major origin without delaying every stop."),
        new("player-cash", "Player Cash and Company Treasury", "Finance", "Personal money and railway money are deliberately separate.", "[b]Player cash[/b] buys shares, founds a railway and repays personal loans.\n\n[b]Company treasury[/b] buys track, trains, freight, stations, warehouses and operational improvements. A player cannot directly spend personal cash on company construction; capital must enter through the share system."),
        new("presidency", "Presidency and Control", "Shares", "The largest shareholder controls a railway's operating decisions.", "The player with the largest holding is president. Control can change when another investor moves strictly ahead. Warning triangles identify a credible takeover threat.\n\nPresidency permits construction, train management, dividend policy, share issues and merger proposals. A majority badge means the local player owns more than half of all issued shares."),
        new("services", "Routes and Services", "Operations", "A route defines stops; a service assigns a train and carriage instructions.", "A [b]route[/b] is an ordered list of connected sites. A [b]service[/b] assigns a train to that route and defines loading, unloading and departure behavior at every stop. Train range limits the number of stops; an over-range service must be shortened or use a more capable train.\n\n[b]Pass Through[/b] keeps the existing load aboard and does not load that carriage. [b]Load[/b] retains its current cargo and fills spare capacity with the selected traffic. [b]Unload[/b] attempts to deliver or store the current load but does not take replacement cargo. [b]Unload, then Load[/b] first completes the valid unload and then fills the freed capacity with the selected traffic.\n\n[b]Keep excess[/b] protects cargo that the stop cannot buy or store: it remains aboard for a later destination. With Keep excess disabled, unaccepted freight may be disposed of using the recovery value instead. Use it deliberately when a carriage must be cleared; it is not a profitable delivery. Departure rules determine whether the train leaves after loading or waits for a target load. [b]Maximum wait[/b] begins after normal loading and unloading finishes; when it expires, the train departs even if the target has not been met. [b]No limit[/b] can leave a train waiting forever and occupying a platform."),
        new("stations", "Stations", "Construction", "Stations connect a site to a railway and improve its ability to handle traffic.", "A station lets connected routes serve a city or industrial site. Building one spends [url=term:company]company treasury[/url], not personal cash.\n\nStation upgrades improve local supply and demand regeneration and increase the amount of traffic the site can hold. A railway may use another company's station by paying the applicable station fee."),
        new("share-price", "Share Price", "Shares", "Company assets and sustainable profits drive long-term share value.", SharePriceBody),
        new("shares", "Shares and the Public Market", "Shares", "Shares fund companies, reward players and determine control.", "Buying newly issued company shares sends money to the company treasury without moving the market price. Buying public-market shares pays the market and can raise the quoted price.\n\nA company may issue authorised shares, sell treasury shares to the market, or buy public shares back. Normally, it may sell up to 25% of the shares issued at the start of that year's selling, to a maximum of 10 shares per year. Some guided scenarios provide a different annual allowance. Unused capacity does not carry over. [url=term:presidency]Presidency[/url] follows the largest player holding.\n\nIndustry and port shares are separate personal investments and do not confer control of a railway. Both receive a modest background return from local trade, while rail traffic supplies the stronger dividend and growth opportunity. Ports earn a 5% handling margin on railway exports and distribute 75% of total handling income. Compare annual price movement, earnings trend, rail utilisation and dividend history rather than relying on a single valuation shortcut. Industry and port dividends are paid together each January."),
        new("track", "Track, Bridges and Tunnels", "Construction", "Railways connect sites using single or double track.", "Track must form a connected network before it can carry a service. Use ordinary track across buildable land and local river crossings, [url=term:bridges]major bridges[/url] across open Water, and [url=term:tunnels]tunnels[/url] through Mountains.\n\nDouble track costs more but supports opposing traffic and reduces congestion. New double-track construction costs 150% of the equivalent single track; upgrading completed single track costs an additional 75%. Track Works can upgrade or remove selected company track."),
        new("bridges", "Bridges", "Construction", "River bridges and major bridges carry railways across otherwise obstructing water.", "[b]River crossings[/b] are local edge features. Lay ordinary [url=term:track]track[/url] across a River edge and the required bridge works are included automatically. A river crossing adds [b]£300 and 5 construction seconds[/b] to that edge. Some maps also contain an existing bridge crossing, whose lighter works add [b]£125 and 2 construction seconds[/b].\n\n[b]Major bridges[/b] cross open [url=term:water]Water[/url] hexes. Choose Major Bridge construction and draw a route from the company's connected network towards the opposite shore. A single bridge route may cross at most [b]four Water edges[/b]. Each Water edge adds [b]£750 and 12 construction seconds[/b] to its normal edge cost and time. The complete previewed price is paid from company treasury when construction is confirmed.\n\nSingle- and double-track major bridges are available. New double track costs 150% of single track; upgrading completed single track costs an additional 75%. Major bridges cannot cross [url=term:marsh]Marsh[/url] or Mountains."),
        new("tunnels", "Tunnels", "Construction", "Tunnels carry railway track through mountain barriers.", "Ordinary surface [url=term:track]track[/url] cannot cross [url=term:mountains]Mountains[/url]. Choose Tunnel construction and draw a continuous route through the mountain from the company's connected network. Every edge in the selected tunnel route must form part of the mountain crossing.\n\nEach tunnel edge adds [b]£1,000 and 18 construction seconds[/b] to its normal edge cost and time, although a scenario may override the tunnel price or build time. The complete previewed price is paid from company treasury when construction is confirmed.\n\nSingle- and double-track tunnels are available. New double track costs 150% of single track; upgrading completed single track costs an additional 75%. Portals mark the exposed ends, and trains become partially obscured while underground. Tunnels cannot cross Water or [url=term:marsh]Marsh[/url]."),
        new("plains", "Plains", "Terrain", "Open country is the cheapest and quickest terrain for ordinary track.", "Plains are open buildable land. Their base terrain contribution is [b]£100 and 3 construction seconds[/b], making plains the natural backbone of an early network. An edge uses the average terrain contribution of its two adjoining hexes before structure, edge and double-track modifiers. Farms and decorative fields do not change the underlying terrain rules."),
        new("forest", "Forest", "Terrain", "Woodland raises the cost and time required for ordinary railway construction.", "Forest can carry ordinary track, but clearing and earthworks give it a base terrain contribution of [b]£200 and 5 construction seconds[/b]. Trees are visual cover rather than separate obstacles; the terrain type controls the construction rule."),
        new("hills", "Hills", "Terrain", "Rolling ground costs more to cross and will challenge train speed.", "Hills can carry ordinary track, with a base terrain contribution of [b]£150 and 4 construction seconds[/b]. A train-speed penalty for hill gradients is planned for the forthcoming terrain-running rules; the handbook will show its precise effect when that rule is enabled."),
        new("mountains", "Mountains", "Terrain", "Mountain barriers require tunnels rather than ordinary surface track.", "Ordinary track cannot simply cross mountain terrain. Use [url=term:tunnels]Tunnel construction[/url] between legal portals, budget for its much higher cost, and ensure the completed tunnel joins the rest of the railway. Trains become partially obscured while travelling beneath the mountain."),
        new("water", "Water", "Terrain", "Open water is crossed by purpose-built bridges.", "Ordinary track cannot be laid across Water. [url=term:bridges]Major Bridge construction[/url] creates a legal rail connection over the permitted span. Rivers are narrower edge features handled by local bridge works and are distinct from open Water hexes."),
        new("marsh", "Marsh", "Terrain", "Waterlogged ground is an absolute barrier to railway construction.", "Marsh is impassable. Ordinary [url=term:track]track[/url] cannot enter it, and its unstable ground cannot support either a [url=term:bridges]bridge[/url] or a [url=term:tunnels]tunnel[/url]. A railway must route around every Marsh hex."),
        new("trains", "Trains", "Operations", "Speed, capacity, maintenance and availability distinguish each locomotive design.", "Trains are bought by companies, then assigned to [url=term:services]services[/url]. Their catalogue attributes have distinct jobs:\n\n[b]Role[/b] identifies the intended passenger, freight or mixed work. [b]Era[/b] describes the locomotive technology and presentation, while [b]generation[/b] places it in the catalogue progression. [b]Speed[/b] is the maximum running speed before traffic, condition and terrain modifiers. Hills halve a train's running speed while it crosses them. [b]Passenger capacity[/b] and [b]cargo capacity[/b] are the total spaces provided by the consist; freight capacity is divided into configurable carriages. [b]Range[/b] is the maximum number of route stops the design can serve. [b]Cost[/b] is paid once from company treasury. [b]Maintenance/year[/b] is the recurring annual cost.\n\n[b]Stock[/b] is the number of new examples remaining in the market. [b]Available from[/b] is the first year a design may be bought. [b]Degrades[/b] names older designs that become degraded when this train generation arrives; [b]Rusts[/b] names designs that enter the more severe rusted condition. Degraded and rusted trains remain usable but run more slowly and cost more to maintain.\n\nFaster trains can still be delayed behind a slower service on shared single track. Prototype and blueprint trains may modify the base design's speed, capacity or maintenance."),
        new("revenue", "Revenue and Operating Profit", "Finance", "Services earn revenue, while purchases and annual costs determine whether a railway is truly profitable.", "Passenger fares and accepted freight deliveries add to operating revenue. Freight must first be purchased at a supplier, so a high delivery receipt is not the same as profit. Train maintenance, station fees and annual administration also reduce the result.\n\nAt year end, positive net operating revenue is divided according to the [url=term:dividends]dividend policy[/url]. Losses reduce company treasury and can eventually place a railway in financial distress."),
        new("warehouse", "Warehouses and Headquarters", "Industry", "Owned storage sites let railways reorganise freight without earning delivery revenue.", "Warehouses store multiple cargo types and can act as route stops. Delivering there earns no revenue: the freight remains company property for later collection. Capacity increases with warehouse upgrades.\n\nA headquarters provides a smaller reserve of cargo storage. Excess cargo that cannot be stored should remain aboard unless the service is explicitly allowed to dispose of it."),
    ];

    /// <summary>
    /// Configures the window as hidden, non-exclusive and resizable, then builds all child controls
    /// once. Closing hides the window instead of freeing it, so history, the current article and
    /// the search text survive until the next Open.
    /// </summary>
    public override void _Ready()
    {
        Title = GameLocalization.Text("Railway Handbook");
        Size = PreferredSize;
        MinSize = MinimumPanelSize;
        Visible = false;
        Transient = true;
        Exclusive = false;
        Unresizable = false;
        CloseRequested += Hide;
        BuildBook();
    }
    /// <summary>
    /// Polls for market changes while a live article is visible. Only the cargo article and the six
    /// traffic articles carry live data. A hidden window, a missing state or any other article
    /// returns before the timer advances. The timer limits the signature check to once per 1.5
    /// seconds of accumulated time, about every 90 frames at 60 fps.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!Visible || _state == null
            || (_currentArticleId != "cargo"
                && !TryGetArticleResource(_currentArticleId, out _)))
        {
            return;
        }
        _dynamicRefreshElapsed += delta;
        if (_dynamicRefreshElapsed < 1.5)
        {
            return;
        }
        _dynamicRefreshElapsed = 0;
        RefreshDynamicArticle();
    }
    /// <summary>
    /// Binds the game state and re-localizes the title in case the locale changed since _Ready. It
    /// then shows the requested article, or the last one viewed. History is recorded only on the
    /// very first display (_historyIndex below 0). Later Open calls render the article without
    /// pushing it, whereas OpenArticle and in-book navigation do push.
    /// </summary>
    public void Open(GameState state, string? articleId = null)
    {
        _state = state;
        Title = GameLocalization.Text("Railway Handbook");
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        ShowArticle(articleId ?? _currentArticleId, _historyIndex < 0);
    }

    /// <summary>
    /// Pops the window up on the given article and records it in history. It leaves _state
    /// untouched, so live market sections appear only if Open supplied a state earlier.
    /// </summary>
    public void OpenArticle(string articleId)
    {
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        ShowArticle(articleId, true);
    }

    /// <summary>
    /// Builds the two-page layout: an outer framed panel with a 14-pixel margin, then the index
    /// page, spiral binding and article page side by side. The HBox has zero separation so the
    /// binding sits flush between the pages. The final RefreshIndex fills the list once every
    /// control it touches exists.
    /// </summary>
    private void BuildBook()
    {
        PanelContainer panel = new();
        panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#211B14"), new Color("#8A692E"), 5, 2));
        AddChild(panel);

        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", 14);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", 14);
        panel.AddChild(margin);

        HBoxContainer root = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        root.AddThemeConstantOverride("separation", 0);
        margin.AddChild(root);

        root.AddChild(BuildIndexPage());
        root.AddChild(new SpiralBinding());
        root.AddChild(BuildArticlePage());

        RefreshIndex();
    }

    /// <summary>
    /// Left page: heading, subtitle, the search box and a vertically scrolling list that
    /// RefreshIndex fills. Horizontal scrolling is disabled so the list only scrolls up and down.
    /// </summary>
    private Control BuildIndexPage()
    {
        PanelContainer page = CreatePage(310);
        VBoxContainer content = PageContent(page);

        Label heading = new() { Text = GameLocalization.Text("RAILWAY HANDBOOK") };
        GameTheme.ApplyBodyFont(heading, 19, true);
        heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        content.AddChild(heading);

        Label subtitle = new() { Text = GameLocalization.Text("Player reference and index") };
        GameTheme.ApplyLabel(subtitle, true, 12);
        content.AddChild(subtitle);

        _search = new LineEdit { PlaceholderText = GameLocalization.Text("Search the handbook..."), CustomMinimumSize = new Vector2(0, 34) };
        // The changed text argument is discarded; RefreshIndex reads _search.Text itself and
        // rebuilds on every keystroke.
        _search.TextChanged += _ => RefreshIndex();
        content.AddChild(_search);

        content.AddChild(new HSeparator());

        ScrollContainer scroll = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        content.AddChild(scroll);
        _index = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _index.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_index);

        return page;
    }

    /// <summary>
    /// Right page, which expands to take the remaining width. It holds back/forward buttons,
    /// category, title, summary, the terrain preview (hidden until a terrain article is shown) and
    /// the BBCode body. The body's mono_font override is the face used by [code] spans, which
    /// TableText relies on to render the live market table in a fixed-width font. MetaClicked sends
    /// every clicked link to HandleMeta.
    /// </summary>
    private Control BuildArticlePage()
    {
        PanelContainer page = CreatePage();
        page.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        VBoxContainer content = PageContent(page);

        HBoxContainer nav = new();
        nav.AddThemeConstantOverride("separation", 6);
        content.AddChild(nav);

        _back = BookButton("<", "Previous handbook article", () => MoveHistory(-1));
        _forward = BookButton(">", "Next handbook article", () => MoveHistory(1));
        nav.AddChild(_back);
        nav.AddChild(_forward);

        _category = new Label();
        GameTheme.ApplyBodyFont(_category, 10, true);
        _category.AddThemeColorOverride("font_color", GameTheme.Brass);
        content.AddChild(_category);

        _title = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyBodyFont(_title, 27, true);
        _title.AddThemeColorOverride("font_color", GameTheme.Text);
        content.AddChild(_title);

        _summary = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(_summary, true, 14);
        content.AddChild(_summary);

        content.AddChild(new HSeparator());

        _terrainPreview = new TerrainHandbookPreview { Visible = false };
        content.AddChild(_terrainPreview);

        _body = new RichTextLabel
        {
            BbcodeEnabled = true,
            MetaUnderlined = true,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        GameTheme.ApplyRichText(_body);
        _body.ScrollActive = true;
        _body.AddThemeFontSizeOverride("normal_font_size", 15);
        // SystemFont uses the first of these family names that is installed on the machine.
        _body.AddThemeFontOverride("mono_font", new SystemFont
        {
            FontNames = ["Cascadia Mono", "Consolas", "Courier New", "monospace"],
        });
        _body.AddThemeColorOverride("font_color", GameTheme.Text);
        _body.MetaClicked += HandleMeta;
        content.AddChild(_body);

        return page;
    }

    /// <summary>
    /// Creates a framed page with margins and a content VBox. The children are named PageMargin and
    /// PageContent because PageContent finds the VBox by that exact path, so renaming either breaks
    /// the lookup. A minimumWidth of 0 leaves the width entirely to the layout.
    /// </summary>
    private static PanelContainer CreatePage(float minimumWidth = 0)
    {
        PanelContainer page = new()
        {
            CustomMinimumSize = new Vector2(minimumWidth, 0),
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        page.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#17191A"), new Color("#51452F"), 3, 1));

        MarginContainer margin = new() { Name = "PageMargin" };
        margin.AddThemeConstantOverride("margin_left", 22);
        margin.AddThemeConstantOverride("margin_top", 18);
        margin.AddThemeConstantOverride("margin_right", 22);
        margin.AddThemeConstantOverride("margin_bottom", 18);
        page.AddChild(margin);

        VBoxContainer content = new()
        {
            Name = "PageContent",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        content.AddThemeConstantOverride("separation", 8);
        margin.AddChild(content);
        return page;
    }

    private static VBoxContainer PageContent(Control page)
        => page.GetNode<VBoxContainer>("PageMargin/PageContent");

    /// <summary>
    /// Small themed navigation button; its tooltip is localized and the action is attached to
    /// Pressed.
    /// </summary>
    private static Button BookButton(string text, string tooltip, Action action)
    {
        Button button = new()
        {
            Text = text,
            TooltipText = GameLocalization.Text(tooltip),
            CustomMinimumSize = new Vector2(36, 30),
        };
        GameTheme.ApplyButton(button);
        button.Pressed += action;
        return button;
    }

    /// <summary>
    /// Rebuilds the whole index list from scratch. It runs on each search edit and at the end of
    /// every ShowArticle, so the highlighted entry follows the current article. The null check
    /// skips the rebuild until BuildIndexPage has created the list.
    /// </summary>
    private void RefreshIndex()
    {
        if (_index == null)
        {
            return;
        }
        // QueueFree defers deletion to the end of the frame, so the old entries are still children
        // while the new ones are appended after them.
        foreach (Node child in _index.GetChildren())
        {
            child.QueueFree();
        }
        // Re-localizes the placeholder so a locale change shows on the next rebuild.
        _search.PlaceholderText = GameLocalization.Text("Search the handbook...");

        // An empty query (after trimming) keeps every article. Otherwise an article matches when
        // the query appears, ignoring case, in its localized title, category, summary or body.
        // With an English locale, "tunnel" matches Tunnels by title and Track, Mountains and Marsh
        // through their text. Matches are ordered by CategoryOrder position, then category name,
        // then localized title.
        string query = _search.Text.Trim();
        List<Article> visible = Articles
            .Where(article => query.Length == 0
                || LocalizedArticleText("HANDBOOK_" + KeyPart(article.Id) + "_TITLE", article.Title).Contains(query, StringComparison.OrdinalIgnoreCase)
                || LocalizedArticleText("HANDBOOK_CATEGORY_" + KeyPart(article.Category), article.Category).Contains(query, StringComparison.OrdinalIgnoreCase)
                || LocalizedArticleText("HANDBOOK_" + KeyPart(article.Id) + "_SUMMARY", article.Summary).Contains(query, StringComparison.OrdinalIgnoreCase)
                || LocalizedArticleText("HANDBOOK_" + KeyPart(article.Id) + "_BODY", article.Body).Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(article => CategoryIndex(article.Category))
            .ThenBy(article => article.Category)
            .ThenBy(article => LocalizedArticleText("HANDBOOK_" + KeyPart(article.Id) + "_TITLE", article.Title))
            .ToList();
        // With no matches, the list shows a single notice instead of entries.
        if (visible.Count == 0)
        {
            Label none = new() { Text = GameLocalization.Text("No matching entries.") };
            GameTheme.ApplyLabel(none, true, 12);
            _index.AddChild(none);
            return;
        }

        // Because the list is sorted by category, a header is emitted only when the category
        // differs from the previous entry. The starting null makes the first entry always open a
        // group.
        string? category = null;
        foreach (Article article in visible)
        {
            if (!string.Equals(category, article.Category, StringComparison.Ordinal))
            {
                category = article.Category;
                Label label = new()
                {
                    Text = LocalizedArticleText("HANDBOOK_CATEGORY_" + KeyPart(category), category).ToUpperInvariant(),
                    CustomMinimumSize = new Vector2(0, 25),
                    VerticalAlignment = VerticalAlignment.Bottom,
                };
                GameTheme.ApplyBodyFont(label, 9, true);
                label.AddThemeColorOverride("font_color", new Color("#957A45"));
                _index.AddChild(label);
            }

            // Entry for one article. The current article is passed to the theme as selected and
            // given a dark filled background; the others get a transparent one. The click lambda
            // captures this iteration's article, so each button opens and records its own entry.
            Button button = new()
            {
                Text = LocalizedArticleText("HANDBOOK_" + KeyPart(article.Id) + "_TITLE", article.Title),
                Alignment = HorizontalAlignment.Left,
                Flat = true,
                CustomMinimumSize = new Vector2(0, 29),
            };
            GameTheme.ApplyButton(button, article.Id == _currentArticleId);
            button.AddThemeStyleboxOverride("normal", GameTheme.Panel(
                article.Id == _currentArticleId ? new Color("#302712") : Colors.Transparent,
                Colors.Transparent,
                2,
                0));
            button.Pressed += () => ShowArticle(article.Id, true);
            _index.AddChild(button);
        }
    }

    /// <summary>
    /// Single display path for every way of opening an article. The id is matched ignoring case, so
    /// "Share-Price" resolves to "share-price", and an unknown id falls back to Articles[0]. When
    /// addHistory is set and the article differs from the current history entry, it is pushed;
    /// showing the current entry again adds nothing.
    /// </summary>
    private void ShowArticle(string articleId, bool addHistory)
    {
        Article article = Articles.FirstOrDefault(candidate => candidate.Id.Equals(articleId, StringComparison.OrdinalIgnoreCase)) ?? Articles[0];
        _currentArticleId = article.Id;

        if (addHistory && (_historyIndex < 0 || _history[_historyIndex] != article.Id))
        {
            // Dropping forward entries works like a browser. History [company, cargo, coal] at
            // index 0 plus a visit to oil removes cargo and coal, appends oil and sets the index
            // to 1.
            if (_historyIndex + 1 < _history.Count)
            {
                _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            }
            _history.Add(article.Id);
            _historyIndex = _history.Count - 1;
        }

        _category.Text = LocalizedArticleText("HANDBOOK_CATEGORY_" + KeyPart(article.Category), article.Category).ToUpperInvariant();
        _title.Text = LocalizedArticleText("HANDBOOK_" + KeyPart(article.Id) + "_TITLE", article.Title);
        _summary.Text = LocalizedArticleText("HANDBOOK_" + KeyPart(article.Id) + "_SUMMARY", article.Summary);
        // Terrain articles show a sample of their terrain, and every other article hides the
        // preview so a previous terrain does not linger.
        if (TryGetArticleTerrain(article.Id, out TerrainType terrain))
        {
            _terrainPreview.ShowTerrain(terrain);
        }
        else
        {
            _terrainPreview.HideTerrain();
        }
        _body.Text = BuildArticleBody(article);
        // Back is enabled from the second entry onward, and forward only while entries exist
        // beyond the current one; three entries at index 1 enable both.
        _back.Disabled = _historyIndex <= 0;
        _forward.Disabled = _historyIndex < 0 || _historyIndex >= _history.Count - 1;
        RefreshIndex();
    }

    /// <summary>
    /// Maps the six terrain article ids to their TerrainType, comparing exactly, so only lowercase
    /// ids match. For any other id the out value is a Plains placeholder, so callers must test the
    /// returned flag rather than the terrain.
    /// </summary>
    private static bool TryGetArticleTerrain(string articleId, out TerrainType terrain)
    {
        terrain = articleId switch
        {
            "plains" => TerrainType.Plains,
            "forest" => TerrainType.Forest,
            "hills" => TerrainType.Hills,
            "mountains" => TerrainType.Mountains,
            "water" => TerrainType.Water,
            "marsh" => TerrainType.Marsh,
            _ => TerrainType.Plains,
        };
        return articleId is "plains" or "forest" or "hills" or "mountains" or "water" or "marsh";
    }

    /// <summary>
    /// Assembles the body in order. First comes the localized static text. With a state present, it
    /// then adds the overview table for the cargo article, or supply, demand, prices and sites for
    /// a traffic article. HighlightLinks runs last so the links added by the live sections are
    /// coloured too.
    /// </summary>
    private string BuildArticleBody(Article article)
    {
        string text = LocalizedArticleText("HANDBOOK_" + KeyPart(article.Id) + "_BODY", article.Body);
        if (article.Id == "cargo" && _state != null)
        {
            text += BuildLiveMarketSection(_state);
        }
        else if (_state != null && TryGetArticleResource(article.Id, out ResourceType resource))
        {
            text += BuildResourceMarketSection(_state, resource);
        }
        return HighlightLinks(text);
    }

    /// <summary>
    /// Rewrites the current body only when the market signature differs from the last one seen, so
    /// an unchanged market does not reset the text every 1.5 seconds. The scroll offset is read
    /// before the text is replaced and restored afterwards, capped at the scrollbar's maximum in
    /// case the new text is shorter.
    /// </summary>
    private void RefreshDynamicArticle()
    {
        if (_state == null)
        {
            return;
        }

        int signature = CalculateMarketSignature(_state);
        if (signature == _lastMarketSignature)
        {
            return;
        }
        _lastMarketSignature = signature;

        VScrollBar scroll = _body.GetVScrollBar();
        double previousScroll = scroll.Value;
        Article article = Articles.First(candidate => candidate.Id == _currentArticleId);
        _body.Text = BuildArticleBody(article);
        scroll.Value = Math.Min(previousScroll, scroll.MaxValue);
    }

    /// <summary>
    /// Colours links by inserting [color=#F0CB73] before every "[url=" and [/color] after every
    /// "[/url]". The colour tags stay balanced only as long as every link opened in the text is
    /// also closed.
    /// </summary>
    private static string HighlightLinks(string body)
        => body.Replace("[url=", "[color=#F0CB73][url=", StringComparison.Ordinal)
            .Replace("[/url]", "[/url][/color]", StringComparison.Ordinal);

    /// <summary>
    /// Builds the cargo article's table: a header row, then one row per listed traffic type. Each
    /// row holds the type's name, linking to its own article, plus average buy and sell prices.
    /// [table=3] fills cells left to right, so exactly three AppendCell calls per row keep the
    /// columns aligned. Passengers are not bought, so their row shows a not-applicable marker and a
    /// short fare note instead of averages.
    /// </summary>
    private static string BuildLiveMarketSection(GameState state)
    {
        ResourceType[] resources =
        [
            ResourceType.Passengers, ResourceType.Goods, ResourceType.Coal,
            ResourceType.Oil, ResourceType.Steel, ResourceType.Products
        ];
        StringBuilder text = new StringBuilder("\n\n[b]")
            .Append(GameLocalization.Text("HANDBOOK_LIVE_MARKET_OVERVIEW_TITLE")).Append("[/b]\n");
        text.Append(GameLocalization.Text("HANDBOOK_LIVE_MARKET_OVERVIEW_TEXT")).Append("\n\n");
        text.Append("[table=3]");
        AppendCell(text, TableText(GameLocalization.Text("HANDBOOK_TRAFFIC"), "#F0CB73", bold: true));
        AppendCell(text, TableText(GameLocalization.Text("HANDBOOK_AVG_BUY"), "#F0CB73", bold: true));
        AppendCell(text, TableText(GameLocalization.Text("HANDBOOK_AVG_SELL"), "#F0CB73", bold: true));
        foreach (ResourceType resource in resources)
        {
            // Each row's figures come from a fresh overview built from the current state.
            CargoMarketResourceOverview overview = CargoMarketOverviewService.Build(state, resource);
            AppendCell(text, $"[url=term:{ResourceArticleId(resource)}]{TableText(ResourceLabel(resource), ResourceColor(resource), bold: true)}[/url]");
            AppendCell(text, TableText(
                resource == ResourceType.Passengers
                    ? GameLocalization.Text("COMMON_NOT_APPLICABLE")
                    : FormatAveragePrice(overview.AverageBuyPrice),
                "#E6B85C"));
            AppendCell(text, TableText(
                resource == ResourceType.Passengers
                    ? GameLocalization.Text("HANDBOOK_PASSENGER_FARE_SHORT")
                    : FormatAveragePrice(overview.AverageSellPrice),
                "#82E6A6"));
        }
        text.Append("[/table]");

        text.Append("\n\n")
            .Append(GameLocalization.Text("HANDBOOK_LIVE_MARKET_HINT"));
        return text.ToString();
    }

    /// <summary>
    /// Section appended to a single traffic article. It shows current supply and demand as whole
    /// numbers (41.6 prints as 42 under the "0" format) and average buy and sell prices, or a fare
    /// explanation for passengers. It ends with supplier and buyer sites as clickable links.
    /// </summary>
    private static string BuildResourceMarketSection(GameState state, ResourceType resource)
    {
        CargoMarketResourceOverview overview = CargoMarketOverviewService.Build(state, resource);
        StringBuilder text = new StringBuilder("\n\n[b]")
            .Append(GameLocalization.Text("HANDBOOK_LIVE_MARKET_TITLE")).Append("[/b]\n")
            .Append(GameLocalization.Text("HANDBOOK_CURRENT_SUPPLY")).Append(": [color=#71D69A][b]")
            .Append(overview.CurrentSupply.ToString("0")).Append("[/b][/color]  |  ")
            .Append(GameLocalization.Text("HANDBOOK_CURRENT_DEMAND")).Append(": [color=#79BFEA][b]")
            .Append(overview.CurrentDemand.ToString("0")).Append("[/b][/color]");
        if (resource != ResourceType.Passengers)
        {
            text.Append('\n')
                .Append(GameLocalization.Text("HANDBOOK_AVG_BUY")).Append(": [color=#E6B85C][b]")
                .Append(FormatAveragePrice(overview.AverageBuyPrice)).Append("[/b][/color]  |  ")
                .Append(GameLocalization.Text("HANDBOOK_AVG_SELL")).Append(": [color=#82E6A6][b]")
                .Append(FormatAveragePrice(overview.AverageSellPrice)).Append("[/b][/color]");
        }
        else
        {
            text.Append('\n').Append(GameLocalization.Text("HANDBOOK_PASSENGER_FARE_LONG"));
        }
        text.Append("\n\n[b]")
            .Append(GameLocalization.Text("HANDBOOK_SUPPLIERS")).Append("[/b]\n");
        AppendSiteLinks(text, overview.Suppliers, resource);
        text.Append("\n\n[b]")
            .Append(GameLocalization.Text("HANDBOOK_BUYERS")).Append("[/b]\n");
        AppendSiteLinks(text, overview.Buyers, resource);
        return text.ToString();
    }

    /// <summary>
    /// Writes sites separated by "  |  ", each as a link targeting factory:&lt;id&gt; for factory
    /// sites and site:&lt;id&gt; otherwise. HandleMeta forwards these through LinkActivated because
    /// they lack the term: prefix. An empty list prints the localized none text. Names are
    /// localized and bracket-escaped before insertion, and every non-passenger site also shows its
    /// unit price without decimals.
    /// </summary>
    private static void AppendSiteLinks(
        StringBuilder text,
        IReadOnlyList<CargoMarketSiteQuote> sites,
        ResourceType resource)
    {
        if (sites.Count == 0)
        {
            text.Append(GameLocalization.Text("COMMON_NONE"));
            return;
        }
        for (int index = 0; index < sites.Count; index++)
        {
            if (index > 0)
            {
                text.Append("  |  ");
            }
            CargoMarketSiteQuote site = sites[index];
            string kind = site.SiteKind == CargoMarketSiteKind.Factory
                ? "factory"
                : "site";
            text.Append("[url=")
                .Append(kind).Append(':').Append(site.SiteId).Append(']')
                .Append(EscapeBbCode(ValteBex.Localization.GameLocalization.DomainText(site.Name)))
                .Append("[/url]");
            if (resource != ResourceType.Passengers)
            {
                text.Append(" (").Append(site.UnitPrice.ToString("C0")).Append(')');
            }
        }
    }

    private static void AppendCell(StringBuilder text, string value)
        => text.Append("[cell]").Append(value).Append("[/cell]");

    /// <summary>
    /// Formats an average as whole currency units in the current culture, so 12.6 prints as 13 with
    /// the culture's symbol. Null, zero and negative values all print "-".
    /// </summary>
    private static string FormatAveragePrice(decimal? price)
        => price is > 0 ? price.Value.ToString("C0") : "-";

    /// <summary>
    /// Wraps text in [code] so it uses the body's monospace font, inside a colour tag and
    /// optionally bold.
    /// </summary>
    private static string TableText(string text, string color, bool bold = false)
        => $"[code][color={color}]{(bold ? "[b]" : "")}{text}{(bold ? "[/b]" : "")}[/color][/code]";

    /// <summary>
    /// Sort key for categories: the category's position in CategoryOrder, or CategoryOrder.Length
    /// (10) for an unlisted one, which places such groups after all listed ones. RefreshIndex
    /// breaks ties by category name.
    /// </summary>
    private static int CategoryIndex(string category)
    {
        int index = Array.IndexOf(CategoryOrder, category);
        return index < 0 ? CategoryOrder.Length : index;
    }

    /// <summary>
    /// Maps the six traffic article ids to ResourceType. Callers rely on the returned flag, which
    /// compares the id exactly. For any other id the out value is a Passengers placeholder and must
    /// not be used.
    /// </summary>
    private static bool TryGetArticleResource(string articleId, out ResourceType resource)
    {
        resource = articleId.ToLowerInvariant() switch
        {
            "passengers" => ResourceType.Passengers,
            "goods" => ResourceType.Goods,
            "coal" => ResourceType.Coal,
            "oil" => ResourceType.Oil,
            "steel" => ResourceType.Steel,
            "products" => ResourceType.Products,
            _ => ResourceType.Passengers,
        };
        return articleId is "passengers" or "goods" or "coal" or "oil" or "steel" or "products";
    }

    /// <summary>
    /// Reverse mapping used to build term: links in the overview table; any other resource links to
    /// the general cargo article.
    /// </summary>
    private static string ResourceArticleId(ResourceType resource)
        => resource switch
        {
            ResourceType.Passengers => "passengers",
            ResourceType.Goods => "goods",
            ResourceType.Coal => "coal",
            ResourceType.Oil => "oil",
            ResourceType.Steel => "steel",
            ResourceType.Products => "products",
            _ => "cargo",
        };

    /// <summary>
    /// Colour of each resource's name in the overview table; unlisted types get a neutral light
    /// tone.
    /// </summary>
    private static string ResourceColor(ResourceType resource)
        => resource switch
        {
            ResourceType.Passengers => "#E6C35C",
            ResourceType.Goods => "#71D69A",
            ResourceType.Coal => "#A8AEB4",
            ResourceType.Oil => "#B993E5",
            ResourceType.Steel => "#9FC3D9",
            ResourceType.Products => "#E8C45B",
            _ => "#E6E1D6",
        };

    private static string ResourceLabel(ResourceType resource)
        => GameLocalization.ResourceName(resource, false);

    /// <summary>
    /// Turns an id or category into the upper-case fragment used in translation keys. &amp; becomes
    /// AND, and hyphens and spaces become underscores. For example, "share-price" gives SHARE_PRICE
    /// (key HANDBOOK_SHARE_PRICE_TITLE) and "Getting Started" gives GETTING_STARTED.
    /// </summary>
    private static string KeyPart(string value)
        => value.Replace("&", "AND", StringComparison.Ordinal)
            .Replace('-', '_')
            .Replace(' ', '_')
            .ToUpperInvariant();

    /// <summary>
    /// For any locale beginning with "en", returns the built-in English text without a lookup.
    /// Otherwise it translates the key and treats a result identical to the key as untranslated,
    /// falling back to English. This way a partly translated handbook still shows every article.
    /// </summary>
    private static string LocalizedArticleText(string key, string englishFallback)
    {
        if (TranslationServer.GetLocale()
                .StartsWith("en", StringComparison.OrdinalIgnoreCase))
        {
            return englishFallback;
        }
        string translated = GameLocalization.Text(key);
        return string.Equals(translated, key, StringComparison.Ordinal)
            ? englishFallback
            : translated;
    }

    /// <summary>
    /// Prefixes each square bracket in a site name with a backslash before the name is embedded
    /// inside a [url] link.
    /// </summary>
    private static string EscapeBbCode(string text)
        => text.Replace("[", "\\[", StringComparison.Ordinal)
            .Replace("]", "\\]", StringComparison.Ordinal);

    /// <summary>
    /// Fingerprint of the market figures the live sections display. For every ResourceType it adds
    /// the global unit price, supply and demand rounded to whole units, and the supplier and buyer
    /// counts. It then adds every producer and consumer price-pressure value, visited in key order
    /// so equal contents give the same hash whatever the dictionary's enumeration order. Rounding
    /// ignores small drifts: supply moving from 41.2 to 41.4 rounds to 41 both times and triggers
    /// no redraw. HashCode results are only compared within one run.
    /// </summary>
    private static int CalculateMarketSignature(GameState state)
    {
        HashCode hash = new();
        foreach (ResourceType resource in Enum.GetValues<ResourceType>())
        {
            CargoMarketResourceOverview overview =
                CargoMarketOverviewService.Build(state, resource);
            hash.Add(state.CargoMarket.GetUnitPrice(resource));
            hash.Add(Math.Round(overview.CurrentSupply, 0));
            hash.Add(Math.Round(overview.CurrentDemand, 0));
            hash.Add(overview.Suppliers.Count);
            hash.Add(overview.Buyers.Count);
        }
        foreach (KeyValuePair<string, decimal> pair in state.CargoMarket.ProducerPricePressure
            .OrderBy(pair => pair.Key))
        {
            hash.Add(pair.Value);
        }
        foreach (KeyValuePair<string, decimal> pair in state.CargoMarket.ConsumerPricePressure
            .OrderBy(pair => pair.Key))
        {
            hash.Add(pair.Value);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Steps through history by direction (-1 back, +1 forward) and ignores a target outside the
    /// list. The index moves first and ShowArticle is called with addHistory false, so stepping
    /// never alters the recorded list.
    /// </summary>
    private void MoveHistory(int direction)
    {
        int target = _historyIndex + direction;
        if (target < 0 || target >= _history.Count)
        {
            return;
        }
        _historyIndex = target;
        ShowArticle(_history[target], false);
    }

    /// <summary>
    /// Handles clicks on body links. A term: prefix, in any case, names a handbook article: the
    /// text after the five-character prefix is opened and recorded, so term:share-price opens
    /// share-price. Every other link, including the factory: and site: links from market sections,
    /// is forwarded to LinkActivated.
    /// </summary>
    private void HandleMeta(Variant meta)
    {
        string url = meta.AsString();
        if (url.StartsWith("term:", StringComparison.OrdinalIgnoreCase))
        {
            ShowArticle(url[5..], true);
            return;
        }
        LinkActivated?.Invoke(url);
    }

    /// <summary>
    /// One handbook entry. Title, Category, Summary and Body hold the English fallback text, while
    /// Id is the key for links, history, terrain and resource lookups, and translation keys.
    /// </summary>
    private sealed record Article(string Id, string Title, string Category, string Summary, string Body);
}
