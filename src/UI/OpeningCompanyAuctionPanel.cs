/*
 * Renders the opening company auction as a Godot overlay built from a GameState snapshot, and
 * turns the local player's clicks into command objects. _Ready builds a fixed layout once and
 * hides it. After that, UpdateView is called with the current state and local player. It skips all
 * work when a hash of the watched values is unchanged, and otherwise refills the phase, timer and
 * message labels and rebuilds the player list, company list and action controls. Buttons never
 * change game state directly: they raise CommandRequested with a command, and clicking a company
 * row raises CompanyFocused.
 */
using System;
using System.Linq;
using Godot;
using ValteBex.Auctions;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;

namespace ValteBex.UI;

public partial class OpeningCompanyAuctionPanel : Control
{
    /// <summary>
    /// Invoked with a command object from each action button press; with no handler attached,
    /// presses are silently dropped because of the null-conditional invoke.
    /// </summary>
    public Action<ICommand>? CommandRequested { get; set; }
    /// <summary>
    /// Receives the company's headquarters city id, not the company id, when a company row is
    /// left-clicked.
    /// </summary>
    public Action<Guid>? CompanyFocused { get; set; }

    /// <summary>
    /// These controls are created in _Ready, so UpdateView must not run with an active auction
    /// before _Ready has run, or the label and container references are still null.
    /// </summary>
    private PanelContainer _panel = null!;
    private Label _phase = null!;
    private Label _timer = null!;
    private Label _message = null!;
    private VBoxContainer _players = null!;
    private VBoxContainer _companies = null!;
    private VBoxContainer _actions = null!;
    /// <summary>
    /// Starts at int.MinValue so the first active update normally rebuilds. It is not reset when
    /// the panel hides, so the panel can reappear with the same signature and keep its previous
    /// children unchanged.
    /// </summary>
    private int _lastSignature = int.MinValue;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignoring the mouse lets clicks on the transparent full-screen overlay reach whatever
        // lies beneath; only the inner panel stops mouse input.
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 240;
        _panel = new PanelContainer { CustomMinimumSize = new Vector2(430, 620), MouseFilter = MouseFilterEnum.Stop };
        // The panel is anchored to the centre-right of the overlay and then offset by a fixed
        // position, with a minimum size of 430 by 620.
        _panel.SetAnchorsPreset(LayoutPreset.CenterRight);
        _panel.Position = new Vector2(-448, -310);
        _panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#111719E8"), GameTheme.Brass, 8));
        AddChild(_panel);

        var margin = new MarginContainer();
        // Applies the same 16 pixel theme margin to all four sides through the margin_left,
        // margin_top, margin_right and margin_bottom constants.
        foreach (var side in new[] { "left", "top", "right", "bottom" })
        {
            margin.AddThemeConstantOverride($"margin_{side}", 16);
        }
        _panel.AddChild(margin);
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 9);
        margin.AddChild(root);

        var title = new Label { Text = "Company Auction" };
        GameTheme.ApplyLabel(title, fontSize: 23);
        title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        root.AddChild(title);

        _phase = new Label();
        GameTheme.ApplyLabel(_phase, fontSize: 16);
        root.AddChild(_phase);
        _timer = new Label();
        GameTheme.ApplyLabel(_timer, fontSize: 28);
        _timer.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        root.AddChild(_timer);
        _message = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(_message, fontSize: 13);
        root.AddChild(_message);

        var playersLabel = new Label { Text = "Players" };
        GameTheme.ApplyLabel(playersLabel, fontSize: 13);
        playersLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        root.AddChild(playersLabel);
        _players = new VBoxContainer();
        _players.AddThemeConstantOverride("separation", 2);
        root.AddChild(_players);

        // The company list is the only scrolling part and expands to fill the remaining height, so
        // a long list does not push the action controls off the panel.
        var companyScroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 235) };
        root.AddChild(companyScroll);
        _companies = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _companies.AddThemeConstantOverride("separation", 6);
        companyScroll.AddChild(_companies);

        _actions = new VBoxContainer();
        _actions.AddThemeConstantOverride("separation", 7);
        root.AddChild(_actions);
        // Hidden until UpdateView sees an active auction.
        Hide();
    }

    /// <summary>
    /// Visibility follows auction.IsActive; when inactive it returns at once and leaves the
    /// existing children in place.
    /// </summary>
    public void UpdateView(GameState state, Player? localPlayer)
    {
        var auction = state.OpeningCompanyAuction;
        Visible = auction.IsActive;
        if (!Visible)
        {
            return;
        }

        // The signature covers only the values that change what is drawn. Ready lists, claims and
        // bids contribute their counts, not their members, so a change that keeps every count the
        // same (for example, one ready player swapped for another) does not trigger a redraw.
        var hash = new HashCode();
        hash.Add(auction.Phase);
        hash.Add(auction.CurrentCompanyId);
        hash.Add(auction.CurrentPrice);
        // Seconds are rounded up so the view redraws once per whole second: 4.9 and 4.1 both give
        // 5, and 3.9 gives 4.
        hash.Add((int)Math.Ceiling(auction.SecondsRemaining));
        hash.Add(auction.ReadyPlayerIds.Count);
        hash.Add(auction.LotReadyPlayerIds.Count);
        hash.Add(auction.GameStartReadyPlayerIds.Count);
        hash.Add(auction.PurchaseClaims.Count);
        hash.Add(auction.FinalBids.Count);
        hash.Add(state.Companies.Count);
        // Local cash is included because it decides whether the buy, choose and final-bid controls
        // are enabled.
        hash.Add(localPlayer?.Cash ?? 0);
        // A language change alone forces every localized string to be rebuilt.
        hash.Add(GameLocalization.CurrentLanguageCode);
        var signature = hash.ToHashCode();
        if (signature == _lastSignature)
        {
            return;
        }
        _lastSignature = signature;

        // Each label and container is refilled in full on every redraw; nothing is updated
        // incrementally.
        _phase.Text = FormatPhase(auction.Phase, auction.CurrentCompany);
        _timer.Text = FormatTimer(auction);
        _message.Text = FormatAuctionMessage(auction, state);
        RebuildPlayers(auction, state);
        RebuildCompanies(auction, state, localPlayer);
        // Eligible players are those who are not yet president of any company; this count is the
        // denominator shown on the lot preview ready button.
        RebuildActions(auction, localPlayer,
            state.Players.Count(player => state.Companies.All(company => company.PresidentId != player.Id)),
            state.Players.Count);
    }

    /// <summary>
    /// A message starting with "Winner:" is rebuilt from the current company's winner, name, city
    /// and purchase price. If it also contains "No valid sealed bids", the fallback template is
    /// used instead. If the company, price or winning player cannot be found, the raw message falls
    /// through to DomainText like any other message.
    /// </summary>
    private static string FormatAuctionMessage(OpeningCompanyAuctionState auction, GameState state)
    {
        // Messages that identify a winner are rebuilt from structured auction state here.
        if (auction.LastMessage.StartsWith("Winner:", StringComparison.Ordinal))
        {
            var company = auction.CurrentCompany;
            if (company?.WinningPlayerId is { } winnerId
                && company.PurchasePrice is { } price
                && state.Players.FirstOrDefault(player => player.Id == winnerId) is { } winner)
            {
                // The 10 is a fixed argument passed to the template alongside the founder share
                // purchase.
                return GameLocalization.Format(
                    auction.LastMessage.Contains("No valid sealed bids", StringComparison.Ordinal)
                        ? "OPENING_MESSAGE_WINNER_FALLBACK"
                        : "OPENING_MESSAGE_WINNER",
                    winner.Name,
                    company.Name,
                    company.HeadquartersCityName,
                    price,
                    10,
                    OpeningCompanyAuctionService.GetFounderSharePurchase(company));
            }
        }

        return GameLocalization.DomainText(auction.LastMessage);
    }

    /// <summary>
    /// Adds one label per player in state.Players order. The first matching case wins: holding a
    /// company, then choosing in the final company choice, then being a final bidder, otherwise
    /// plain active.
    /// </summary>
    private void RebuildPlayers(OpeningCompanyAuctionState auction, GameState state)
    {
        Clear(_players);
        foreach (var player in state.Players)
        {
            // Looks up the first auction company this player won; if a player has won more than
            // one, only that first one is shown.
            var company = auction.Companies.FirstOrDefault(candidate => candidate.WinningPlayerId == player.Id);
            string text;
            Color color;
            if (company is not null)
            {
                // Chosen and Assigned have their own wording; every other status, such as Sold,
                // uses the generic "won at" text.
                var status = company.Status == OpeningCompanyStatus.Chosen
                    ? GameLocalization.Format("OPENING_AUCTION_CHOSEN_AT", company.PurchasePrice)
                    : company.Status == OpeningCompanyStatus.Assigned
                    ? GameLocalization.Format("OPENING_AUCTION_ALLOCATED_AT", company.PurchasePrice)
                    : GameLocalization.Format("OPENING_AUCTION_WON_AT", company.PurchasePrice);
                text = GameLocalization.Format("OPENING_AUCTION_PLAYER_COMPANY",
                    player.Name, company.Name, company.HeadquartersCityName, status,
                    OpeningCompanyAuctionService.GetFounderSharePurchase(company));
                // The company's colour string is parsed by Godot's Color constructor and used as
                // the text colour for that player's line.
                color = new Color(company.Color);
            }
            else if (auction.Phase == OpeningAuctionPhase.FinalCompanyChoice && auction.FinalChoosingPlayerId == player.Id)
            {
                text = GameLocalization.Format("OPENING_AUCTION_PLAYER_CHOOSING", player.Name);
                color = GameTheme.BrassBright;
            }
            else if (auction.Phase == OpeningAuctionPhase.FinalBid && auction.FinalBidderIds.Contains(player.Id))
            {
                // Final bidders show whether their sealed bid is already in, based on whether any
                // bid carries their id.
                text = auction.FinalBids.Any(bid => bid.PlayerId == player.Id)
                    ? GameLocalization.Format("OPENING_AUCTION_PLAYER_BID_SUBMITTED", player.Name)
                    : GameLocalization.Format("OPENING_AUCTION_PLAYER_WAITING_BID", player.Name);
                color = GameTheme.BrassBright;
            }
            else
            {
                text = GameLocalization.Format("OPENING_AUCTION_PLAYER_ACTIVE", player.Name); color = GameTheme.Text;
            }
            var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            GameTheme.ApplyLabel(label, fontSize: 11);
            label.AddThemeColorOverride("font_color", color);
            _players.AddChild(label);
        }
    }

    /// <summary>
    /// Rebuilds one clickable row per shown company, with name, headquarters, share capital, bonus
    /// and, when relevant, reserve price, choose button and result.
    /// </summary>
    private void RebuildCompanies(OpeningCompanyAuctionState auction, GameState state, Player? localPlayer)
    {
        Clear(_companies);
        // Planning, review and countdown show every company; the final choice shows only unwon companies
        // that are available or withdrawn; all other phases show just the current lot, or nothing
        // when there is none.
        var companies = auction.Phase is OpeningAuctionPhase.Planning or OpeningAuctionPhase.AllocationReview
            or OpeningAuctionPhase.Countdown
            ? auction.Companies
            : auction.Phase == OpeningAuctionPhase.FinalCompanyChoice
                ? auction.Companies.Where(company => !company.WinningPlayerId.HasValue
                    && company.Status is OpeningCompanyStatus.Available or OpeningCompanyStatus.Withdrawn).ToList()
                : [.. new[] { auction.CurrentCompany }.OfType<OpeningCompanyCandidate>()];
        // When the current lot is shown alone, wrapping it in an array and filtering with OfType
        // removes a null current company, leaving zero or one rows.
        foreach (var company in companies)
        {
            var row = new PanelContainer();
            row.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
            row.TooltipText = GameLocalization.Format("OPENING_AUCTION_SHOW_HQ", company.HeadquartersCityName);
            // The handler captures this iteration's company and row. It reacts only to a
            // left-button press and accepts the event so the click is not handled again by
            // controls underneath.
            row.GuiInput += input =>
            {
                if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
                {
                    CompanyFocused?.Invoke(company.HeadquartersCityId);
                    row.AcceptEvent();
                }
            };
            // The current lot gets a lighter background and a border in its own colour; other rows
            // get a neutral grey border.
            var isCurrent = auction.CurrentCompanyId == company.Id;
            row.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color(isCurrent ? "#243238" : "#171E21"),
                isCurrent ? new Color(company.Color) : new Color("#384448"), 5, 1));
            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 9); margin.AddThemeConstantOverride("margin_top", 7);
            margin.AddThemeConstantOverride("margin_right", 9); margin.AddThemeConstantOverride("margin_bottom", 7);
            row.AddChild(margin);
            var body = new VBoxContainer(); margin.AddChild(body);
            var name = new Label { Text = GameLocalization.DomainText(company.Name) };
            GameTheme.ApplyLabel(name, fontSize: 14); name.AddThemeColorOverride("font_color", new Color(company.Color));
            body.AddChild(name);
            var winnerName = company.WinningPlayerId is { } winnerId
                ? state.Players.FirstOrDefault(player => player.Id == winnerId)?.Name : null;
            var hq = new Label
            {
                Text = GameLocalization.Format("OPENING_AUCTION_HQ", company.HeadquartersCityName),
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            GameTheme.ApplyLabel(hq, muted: true, fontSize: 11); body.AddChild(hq);
            // Computed once per row and reused for the share label, the reserve label and the
            // affordability check on the choose button.
            var founderPrice = OpeningCompanyAuctionService.GetFounderSharePurchase(company);
            var shares = new Label
            {
                Text = GameLocalization.Format("OPENING_AUCTION_SHARE_CAPITAL",
                    company.StartingSharePrice, 10,
                    founderPrice),
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            GameTheme.ApplyLabel(shares, fontSize: 11); shares.AddThemeColorOverride("font_color", GameTheme.BrassBright); body.AddChild(shares);
            var bonus = new Label { Text = GameLocalization.Format("OPENING_AUCTION_BONUS",
                GameLocalization.ModifierName(company.Bonus)) };
            GameTheme.ApplyLabel(bonus, fontSize: 12); bonus.AddThemeColorOverride("font_color", GameTheme.BrassBright); body.AddChild(bonus);
            var description = new Label { Text = GameLocalization.ModifierDescription(company.Bonus), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            GameTheme.ApplyLabel(description, muted: true, fontSize: 11); body.AddChild(description);
            // Hidden reserves are only revealed during the final company choice.
            var revealedReserve = auction.Phase == OpeningAuctionPhase.FinalCompanyChoice;
            if (revealedReserve)
            {
                var reserve = new Label
                {
                    Text = GameLocalization.Format("OPENING_AUCTION_RESERVE_PRICE",
                        company.HiddenReserve, founderPrice)
                };
                GameTheme.ApplyLabel(reserve, fontSize: 12);
                reserve.AddThemeColorOverride("font_color", GameTheme.BrassBright);
                body.AddChild(reserve);
                // Only the player whose turn it is to choose gets a button on each listed company.
                if (localPlayer is not null && auction.FinalChoosingPlayerId == localPlayer.Id)
                {
                    // Disabled unless cash covers the hidden reserve plus the founder share
                    // purchase; with a reserve of 300 and a founder purchase of 100, cash of 350
                    // leaves it disabled and 400 enables it.
                    var choose = new Button
                    {
                        Text = GameLocalization.Format("OPENING_AUCTION_CHOOSE_COMPANY", company.Name),
                        Disabled = localPlayer.Cash < company.HiddenReserve + founderPrice
                    };
                    GameTheme.ApplyAccentButton(choose);
                    choose.Pressed += () => CommandRequested?.Invoke(new ChooseOpeningCompanyAtReserveCommand(
                        localPlayer.Id, company.Id));
                    body.AddChild(choose);
                }
            }
            // Null when the company has no winner or the winning id matches no player, and in that
            // case no result line is added.
            if (winnerName is not null)
            {
                var result = new Label
                {
                    Text = GameLocalization.Format("OPENING_AUCTION_COMPANY_RESULT",
                        GetCompanyStatusText(company.Status), winnerName, company.PurchasePrice)
                };
                GameTheme.ApplyLabel(result, fontSize: 11); body.AddChild(result);
            }
            _companies.AddChild(row);
        }
    }

    /// <summary>
    /// Builds the local player's controls for the current phase, and returns after the first
    /// matching phase. A null local player, or a later phase with no current lot, gets no controls.
    /// </summary>
    private void RebuildActions(
        OpeningCompanyAuctionState auction,
        Player? player,
        int eligiblePlayerCount,
        int totalPlayerCount)
    {
        Clear(_actions);
        if (player is null)
        {
            return;
        }
        if (auction.Phase == OpeningAuctionPhase.Planning)
        {
            // Once the player is marked ready the button is disabled, so this panel offers no way
            // to take readiness back.
            var ready = new Button
            {
                Text = GameLocalization.Text(auction.ReadyPlayerIds.Contains(player.Id)
                    ? "OPENING_AUCTION_READY" : "OPENING_AUCTION_IM_READY"),
                Disabled = auction.ReadyPlayerIds.Contains(player.Id),
                CustomMinimumSize = new Vector2(0, 38)
            };
            GameTheme.ApplyAccentButton(ready);
            ready.Pressed += () => CommandRequested?.Invoke(new SetOpeningAuctionReadyCommand(player.Id));
            _actions.AddChild(ready);
            return;
        }
        if (auction.Phase == OpeningAuctionPhase.AllocationReview)
        {
            // The begin button stays disabled while the review countdown runs or after this player
            // has pressed it. Once pressed, it shows how many of totalPlayerCount have accepted.
            var isCountingDown = auction.SecondsRemaining > 0;
            var hasPressed = auction.GameStartReadyPlayerIds.Contains(player.Id);
            var begin = new Button
            {
                Text = isCountingDown
                    ? GameLocalization.Format("OPENING_AUCTION_REVIEWING_COUNTDOWN",
                        Math.Max(1, (int)Math.Ceiling(auction.SecondsRemaining)))
                    : hasPressed
                        ? GameLocalization.Format("OPENING_AUCTION_READY_TO_BEGIN_COUNT",
                            auction.GameStartReadyPlayerIds.Count, totalPlayerCount)
                        : GameLocalization.Text("OPENING_AUCTION_BEGIN_GAME"),
                Disabled = isCountingDown || hasPressed,
                CustomMinimumSize = new Vector2(0, 42),
                TooltipText = "The game starts when every human player has reviewed and accepted the final allocation."
            };
            GameTheme.ApplyAccentButton(begin);
            begin.Pressed += () => CommandRequested?.Invoke(new SetOpeningAuctionGameStartReadyCommand(player.Id));
            _actions.AddChild(begin);
            return;
        }
        // Only a status line is added here; the actual choose buttons sit on the company rows
        // built by RebuildCompanies.
        if (auction.Phase == OpeningAuctionPhase.FinalCompanyChoice)
        {
            var chosen = auction.FinalChoosingPlayerId == player.Id;
            var status = new Label
            {
                Text = chosen
                    ? GameLocalization.Text("OPENING_AUCTION_CHOOSE_REMAINING")
                    : GameLocalization.Text("OPENING_AUCTION_FINAL_PLAYER_CHOOSING"),
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            }; GameTheme.ApplyLabel(status, muted: !chosen, fontSize: 13);
            _actions.AddChild(status); return;
        }

        // The remaining phases act on the current lot, so without one there is nothing to offer.
        var current = auction.CurrentCompany;
        if (current is null)
        {
            return;
        }
        if (auction.Phase == OpeningAuctionPhase.LotPreview)
        {
            // Players who already hold a company only watch. Others see the ready count against
            // eligiblePlayerCount, the number of players who are not yet president of any company.
            var done = auction.Companies.Any(company => company.WinningPlayerId == player.Id);
            var ready = auction.LotReadyPlayerIds.Contains(player.Id);
            var allocate = new Button
            {
                Text = done ? GameLocalization.Text("OPENING_AUCTION_WATCHING_NEXT")
                    : ready ? GameLocalization.Format("OPENING_AUCTION_READY_COUNT",
                        auction.LotReadyPlayerIds.Count, eligiblePlayerCount)
                    : GameLocalization.Text("OPENING_AUCTION_BEGIN"),
                Disabled = ready || done,
                CustomMinimumSize = new Vector2(0, 42),
                TooltipText = "The auction begins when everyone is ready or the countdown reaches zero."
            };
            GameTheme.ApplyAccentButton(allocate);
            // The command carries the lot's company id as well as the player id, tying readiness
            // to this specific lot.
            allocate.Pressed += () => CommandRequested?.Invoke(new SetOpeningAuctionLotReadyCommand(player.Id, current.Id));
            _actions.AddChild(allocate);
            return;
        }

        // True if the player won the current lot or any other company; either way they may not buy
        // again.
        var won = current.WinningPlayerId == player.Id
                  || auction.Companies.Any(company => company.WinningPlayerId == player.Id);
        if (auction.Phase is OpeningAuctionPhase.DutchAuction or OpeningAuctionPhase.ResolvingPurchase)
        {
            // Buying needs the current price plus the founder share purchase in cash: at a price
            // of 400 with a founder purchase of 100, the player needs at least 500.
            var founderPrice = OpeningCompanyAuctionService.GetFounderSharePurchase(current);
            var total = auction.CurrentPrice + founderPrice;
            var buy = new Button
            {
                Text = GameLocalization.Format("OPENING_AUCTION_BUY_AT",
                    auction.CurrentPrice, founderPrice),
                Disabled = won || player.Cash < total || auction.PurchaseClaims.Any(claim => claim.PlayerId == player.Id),
                CustomMinimumSize = new Vector2(0, 42), TooltipText = GameLocalization.Format("OPENING_AUCTION_TOTAL_CASH", total)
            };
            GameTheme.ApplyAccentButton(buy);
            buy.Pressed += () => CommandRequested?.Invoke(new BuyOpeningCompanyCommand(player.Id, current.Id));
            _actions.AddChild(buy);
            return;
        }
        // Only players listed as final bidders get controls, and they get a waiting label instead
        // once their sealed bid is recorded.
        if (auction.Phase == OpeningAuctionPhase.FinalBid && auction.FinalBidderIds.Contains(player.Id))
        {
            if (auction.FinalBids.Any(bid => bid.PlayerId == player.Id))
            {
                var waiting = new Label { Text = "Sealed bid submitted." };
                GameTheme.ApplyLabel(waiting, fontSize: 14);
                _actions.AddChild(waiting);
            }
            else
            {
                var row = new HBoxContainer();
                // The bid range is one above the current price up to cash minus the founder
                // purchase. With a price of 200, cash of 500 and a founder purchase of 100, the
                // range is 201 to 400, and the default is 225, the price plus 25 clamped into that
                // range.
                var minimum = auction.CurrentPrice + 1; var maximum = player.Cash
                    - OpeningCompanyAuctionService.GetFounderSharePurchase(current);
                // When cash is too low, for example 250 in the case above, the maximum 150 is
                // below the minimum 201. The spin box collapses to 201 only, and the submit button
                // below is disabled.
                var bid = new SpinBox { MinValue = (double)minimum, MaxValue = (double)Math.Max(minimum, maximum), Value = (double)Math.Clamp(auction.CurrentPrice + 25, minimum, Math.Max(minimum, maximum)), Step = 1, SizeFlagsHorizontal = SizeFlags.ExpandFill };
                row.AddChild(bid);
                var submit = new Button
                {
                    Text = "Submit Final Bid",
                    Disabled = maximum < minimum
                };
                GameTheme.ApplyAccentButton(submit);
                // The spin box value is read when the button is pressed, not when it is built, and
                // is converted to decimal for the command.
                submit.Pressed += () => CommandRequested?.Invoke(new SubmitOpeningFinalBidCommand(player.Id, current.Id, (decimal)bid.Value));
                row.AddChild(submit); _actions.AddChild(row);
            }
        }
    }

    /// <summary>
    /// Maps each phase to its heading. Lot preview and Dutch auction name the current company when
    /// there is one, and the Dutch auction text also passes the service's starting and fallback
    /// prices.
    /// </summary>
    private static string FormatPhase(OpeningAuctionPhase phase, OpeningCompanyCandidate? current) => phase switch
    {
        OpeningAuctionPhase.Planning => GameLocalization.Text("OPENING_AUCTION_PHASE_PLANNING"),
        OpeningAuctionPhase.LotPreview => current is null
            ? GameLocalization.Text("OPENING_AUCTION_NEXT_COMPANY")
            : GameLocalization.Format("OPENING_AUCTION_COMING_UP", current.Name),
        OpeningAuctionPhase.DutchAuction                 => current is null ? GameLocalization.Text("OPENING_AUCTION_DUTCH")
            : GameLocalization.Format("OPENING_AUCTION_DUTCH_COMPANY",
                current.Name, OpeningCompanyAuctionService.StartingPrice,
                OpeningCompanyAuctionService.FallbackPrice),
        OpeningAuctionPhase.ResolvingPurchase => GameLocalization.Text("OPENING_AUCTION_RESOLVING"),
        OpeningAuctionPhase.FinalBid => GameLocalization.Text("OPENING_AUCTION_FINAL_BID"),
        OpeningAuctionPhase.Intermission => current?.Status == OpeningCompanyStatus.Sold
            ? GameLocalization.Text("OPENING_AUCTION_SOLD_NEXT")
            : GameLocalization.Text("OPENING_AUCTION_CLOSED_NEXT"),
        OpeningAuctionPhase.FinalCompanyChoice => GameLocalization.Text("OPENING_AUCTION_FINAL_CHOICE"),
        OpeningAuctionPhase.AllocationReview => GameLocalization.Text("OPENING_AUCTION_FINAL_ALLOCATION"),
        OpeningAuctionPhase.Countdown => GameLocalization.Text("OPENING_AUCTION_ALL_ALLOCATED"),
        _ => GameLocalization.Text("OPENING_AUCTION_TITLE"),
    };
    /// <summary>
    /// Dutch auction and purchase-resolving phases show the price as currency with no decimals; countdown phases
    /// show whole seconds rounded up and never below zero.
    /// </summary>
    private static string FormatTimer(OpeningCompanyAuctionState auction) => auction.Phase == OpeningAuctionPhase.DutchAuction
        ? $"{auction.CurrentPrice:C0}"
        : auction.Phase == OpeningAuctionPhase.ResolvingPurchase ? $"{auction.CurrentPrice:C0}"
        : auction.Phase == OpeningAuctionPhase.LotPreview ? $"{Math.Max(0, (int)Math.Ceiling(auction.SecondsRemaining))}"
        : auction.Phase == OpeningAuctionPhase.Intermission ? $"{Math.Max(0, (int)Math.Ceiling(auction.SecondsRemaining))}"
        : auction.Phase == OpeningAuctionPhase.FinalCompanyChoice ? GameLocalization.Text("OPENING_AUCTION_RESERVES_REVEALED")
        : auction.Phase == OpeningAuctionPhase.AllocationReview
            ? auction.SecondsRemaining > 0
                ? GameLocalization.Format("OPENING_AUCTION_REVIEWING_SHORT",
                    Math.Max(1, (int)Math.Ceiling(auction.SecondsRemaining)))
                : GameLocalization.Text("OPENING_AUCTION_READY_TO_BEGIN")
        : auction.Phase == OpeningAuctionPhase.Countdown ? $"{Math.Max(1, (int)Math.Ceiling(auction.SecondsRemaining))}…"
        : GameLocalization.Format("OPENING_AUCTION_SECONDS", Math.Max(0, (int)Math.Ceiling(auction.SecondsRemaining)));
    /// <summary>
    /// Any status outside the five listed falls back to the Available text.
    /// </summary>
    private static string GetCompanyStatusText(OpeningCompanyStatus status) => GameLocalization.Text(status switch
    {
        OpeningCompanyStatus.Available => "OPENING_AUCTION_STATUS_AVAILABLE",
        OpeningCompanyStatus.Sold => "OPENING_AUCTION_STATUS_SOLD",
        OpeningCompanyStatus.Withdrawn => "OPENING_AUCTION_STATUS_WITHDRAWN",
        OpeningCompanyStatus.Assigned => "OPENING_AUCTION_STATUS_ASSIGNED",
        OpeningCompanyStatus.Chosen => "OPENING_AUCTION_STATUS_CHOSEN",
        _ => "OPENING_AUCTION_STATUS_AVAILABLE",
    });
    /// <summary>
    /// QueueFree defers deletion to the end of the frame, so old children stay in the tree next to
    /// the newly added ones until then.
    /// </summary>
    private static void Clear(Node parent) { foreach (var child in parent.GetChildren()) { child.QueueFree(); } }
}
