/*
 * Shows a modal announcement window for game events: a presidency gained or lost, a train arriving
 * or leaving, a loan, a share trade, a share capital change, an operations upgrade or a company
 * founding. Each public Show method fills the eyebrow, heading and message labels, picks a mode
 * for the full-window background canvas, starts at most one of the four animated showcase canvases
 * and stops the others. It then hands off to ShowTranslated, which sets the extra buttons,
 * localises the text and pops the window up centred. Dismiss, reached from Continue, the extra
 * buttons and the window's close request, stops every showcase and hides the window. The nested
 * canvases animate by adding frame time in _Process and redrawing in _Draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Godot;

using ValteBex.Localization;
using ValteBex.Trains;
using static Godot.Control;

namespace ValteBex.UI;

public partial class CelebrationPanel : Window
{
    /// <summary>
    /// Preferred and minimum window sizes, handed to ResponsiveWindow.PopupCentered each time the
    /// panel is shown.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(620, 450);
    private static readonly Vector2I MinimumPanelSize = new(480, 320);
    /// <summary>
    /// Full-window background drawn behind the content; each Show method puts it in burst, loss or
    /// static backdrop mode.
    /// </summary>
    private readonly CelebrationCanvas _canvas;
    /// <summary>
    /// Every Show method rewrites these three labels, and ShowTranslated then passes them through
    /// GameLocalization.DomainText.
    /// </summary>
    private readonly Label _eyebrow;
    private readonly Label _heading;
    private readonly Label _message;
    /// <summary>
    /// The four showcases share the text column and stay hidden until their Start call; Show
    /// methods stop the ones they do not use, so only one animates at a time.
    /// </summary>
    private readonly TrainAcquisitionCanvas _trainShowcase;
    private readonly LoanTransactionCanvas _loanShowcase;
    private readonly CapitalTransactionCanvas _capitalShowcase;
    private readonly CompanyFoundingCanvas _companyFoundingShowcase;
    /// <summary>
    /// ShowTranslated sets the visibility of the first three buttons on every show; Continue is
    /// never hidden.
    /// </summary>
    private readonly Button _viewPresidencySharesButton;
    private readonly Button _restartAfterPresidencyLossButton;
    private readonly Button _trainRouteButton;
    private readonly Button _continueButton;
    /// <summary>
    /// Company whose presidency was lost. ShowPresidencyLost sets it and any other show clears it,
    /// so the view-shares button only acts on the latest loss.
    /// </summary>
    private Guid? _lostPresidencyCompanyId;
    /// <summary>
    /// Train from the most recent ShowTrainAcquired; ShowTranslated overwrites it on every show,
    /// leaving it null unless a train id is passed in.
    /// </summary>
    private Guid? _acquiredTrainId;

    /// <summary>
    /// Raised with the lost company's id, after the panel has already hidden itself.
    /// </summary>
    public event Action<Guid>? PresidencySharesRequested;
    /// <summary>
    /// Raised after the panel hides, when the restart button shown after a presidency loss is
    /// pressed.
    /// </summary>
    public event Action? PresidencyRestartRequested;
    /// <summary>
    /// Raised with the acquired train's id, after the panel hides.
    /// </summary>
    public event Action<Guid>? TrainRouteRequested;

    public CelebrationPanel()
    {
        // Starts hidden; nothing appears until a Show method reaches ShowTranslated. Transient
        // ties the window to its parent, and Exclusive keeps it above the parent and blocks the
        // parent's input.
        Visible = false;
        Title = "Celebration";
        Transient = true;
        Exclusive = true;
        Unresizable = true;
        // A close from the title bar goes through Dismiss, so the showcases stop as well as the
        // window hiding.
        CloseRequested += Dismiss;

        // Added first so it draws beneath the margin container added after it.
        _canvas = new CelebrationCanvas();
        _canvas.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_canvas);

        var content = new MarginContainer();
        content.SetAnchorsPreset(LayoutPreset.FullRect);
        // Insets the content from the decorated background; the bottom margin is smaller than the
        // other three.
        content.AddThemeConstantOverride("margin_left", 46);
        content.AddThemeConstantOverride("margin_right", 46);
        content.AddThemeConstantOverride("margin_top", 46);
        content.AddThemeConstantOverride("margin_bottom", 34);
        AddChild(content);

        // The root column holds the scrollable text area above the action row, so the buttons stay
        // in view while a long message scrolls.
        var root = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = Control.MouseFilterEnum.Pass,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        root.AddThemeConstantOverride("separation", 12);
        content.AddChild(root);

        // Horizontal scrolling is off, so the autowrapping labels wrap to the available width;
        // tall content scrolls vertically.
        var contentStack = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        root.AddChild(contentStack);

        var texts = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        texts.AddThemeConstantOverride("separation", 16);
        contentStack.AddChild(texts);

        // The eyebrow doubles as a drag handle: it stops mouse events, shows a move cursor, and
        // its GuiInput starts a window drag.
        _eyebrow = new Label
        {
            Text = "A NEW PRESIDENCY",
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Stop,
            MouseDefaultCursorShape = Control.CursorShape.Move
        };
        GameTheme.ApplyLabel(_eyebrow, fontSize: 13);
        _eyebrow.AddThemeColorOverride("font_color", GameTheme.Brass);
        _eyebrow.GuiInput += HandleDragHandleInput;
        texts.AddChild(_eyebrow);

        // WordSmart autowrap plus ExpandFill lets long company names wrap across the column width.
        _heading = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(_heading, fontSize: 27);
        _heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        texts.AddChild(_heading);

        _message = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(_message, muted: true, fontSize: 14);
        texts.AddChild(_message);

        // Minimum size gives the train animation its drawing area; while hidden, the container
        // gives it no room.
        _trainShowcase = new TrainAcquisitionCanvas
        {
            CustomMinimumSize = new Vector2(500, 108),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = false
        };
        texts.AddChild(_trainShowcase);

        _loanShowcase = new LoanTransactionCanvas
        {
            CustomMinimumSize = new Vector2(500, 116),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = false
        };
        texts.AddChild(_loanShowcase);

        _capitalShowcase = new CapitalTransactionCanvas
        {
            CustomMinimumSize = new Vector2(500, 116),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = false
        };
        texts.AddChild(_capitalShowcase);

        _companyFoundingShowcase = new CompanyFoundingCanvas
        {
            CustomMinimumSize = new Vector2(500, 120),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = false
        };
        texts.AddChild(_companyFoundingShowcase);

        // Sits in the root rather than the scroll area, so the buttons never scroll out of view.
        var actions = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        actions.AddThemeConstantOverride("separation", 10);
        root.AddChild(actions);

        _viewPresidencySharesButton = new Button
        {
            Text = GameLocalization.Text("CELEBRATION_VIEW_SHARES"),
            CustomMinimumSize = new Vector2(132, 38),
            Visible = false
        };
        GameTheme.ApplyButton(_viewPresidencySharesButton);
        GameTheme.ApplyButtonPadding(_viewPresidencySharesButton);
        _viewPresidencySharesButton.Pressed += () =>
        {
            // Does nothing if no loss is recorded, and the panel then stays open.
            if (_lostPresidencyCompanyId is not Guid id) return;

            // Hides before raising the event, so subscribers run with the panel already dismissed
            // and its showcases stopped.
            Dismiss();
            PresidencySharesRequested?.Invoke(id);
        };
        actions.AddChild(_viewPresidencySharesButton);

        _restartAfterPresidencyLossButton = new Button
        {
            Text = GameLocalization.Text("CELEBRATION_RESTART_MENU"),
            CustomMinimumSize = new Vector2(142, 38),
            Visible = false
        };
        GameTheme.ApplyButton(_restartAfterPresidencyLossButton);
        GameTheme.ApplyButtonPadding(_restartAfterPresidencyLossButton);
        _restartAfterPresidencyLossButton.Pressed += () =>
        {
            // Needs no id, so it always hides and raises the restart event.
            Dismiss();
            PresidencyRestartRequested?.Invoke();
        };
        actions.AddChild(_restartAfterPresidencyLossButton);

        _trainRouteButton = new Button
        {
            Text = GameLocalization.Text("CELEBRATION_CREATE_ROUTE"),
            CustomMinimumSize = new Vector2(132, 38),
            Visible = false,
            TooltipText = GameLocalization.Text("CELEBRATION_CREATE_ROUTE_TOOLTIP")
        };
        GameTheme.ApplyButton(_trainRouteButton);
        GameTheme.ApplyButtonPadding(_trainRouteButton);
        _trainRouteButton.Pressed += () =>
        {
            // Does nothing unless the latest show passed a train id, and the panel then stays
            // open.
            if (_acquiredTrainId is not Guid id) return;

            Dismiss();
            TrainRouteRequested?.Invoke(id);
        };
        actions.AddChild(_trainRouteButton);

        // Continue is the button ShowTranslated focuses after each show.
        _continueButton = new Button
        {
            Text = "Continue",
            CustomMinimumSize = new Vector2(120, 38),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter
        };
        GameTheme.ApplyAccentButton(_continueButton);
        GameTheme.ApplyButtonPadding(_continueButton);
        _continueButton.Pressed += Dismiss;
        actions.AddChild(_continueButton);
    }

    /// <summary>
    /// Announces a presidency gained. It stops every showcase because none illustrates this event,
    /// and starts the firework background in the company colour.
    /// </summary>
    public void ShowPresidency(string companyName, Color companyColour)
    {
        _companyFoundingShowcase.Stop();
        _trainShowcase.Stop();
        _loanShowcase.Stop();
        _capitalShowcase.Stop();
        Title = "New Presidency";
        _eyebrow.Text = "A NEW PRESIDENCY";
        _eyebrow.AddThemeColorOverride("font_color", GameTheme.Brass);
        _heading.Text = $"You now control {companyName}";
        _message.Text = "Congratulations! You are now the largest shareholder and have become company president. " +
                        "Its management, construction and operating decisions are now in your hands.";
        _canvas.Start(companyColour);
        ShowTranslated();
    }

    /// <summary>
    /// Announces lost control of a company. It stops every showcase, uses a reddish eyebrow and the
    /// falling-confetti loss background, and keeps the company id for the view-shares button.
    /// </summary>
    public void ShowPresidencyLost(
        Guid companyId,
        string companyName,
        string newPresidentName,
        Color companyColour)
    {
        _companyFoundingShowcase.Stop();
        _trainShowcase.Stop();
        _loanShowcase.Stop();
        _capitalShowcase.Stop();
        Title = "Presidency Lost";
        _eyebrow.Text = "CONTROL HAS CHANGED";
        _eyebrow.AddThemeColorOverride("font_color", new Color("#D98272"));
        _heading.Text = GameLocalization.Format(
            "CELEBRATION_PRESIDENCY_LOST_HEADING",
            companyName);
        _message.Text = GameLocalization.Format(
            "CELEBRATION_PRESIDENCY_LOST_MESSAGE",
            newPresidentName);
        // Must be set before ShowTranslated: passing presidencyLost keeps it, while every other
        // show clears it.
        _lostPresidencyCompanyId = companyId;
        _canvas.StartLoss(companyColour);
        ShowTranslated(presidencyLost: true);
    }

    /// <summary>
    /// The train showcase is not stopped here, because Start restarts it with this train's cars.
    /// Passing the train id makes ShowTranslated show the create-route button.
    /// </summary>
    public void ShowTrainAcquired(
        CompanyTrain train,
        TrainEra trainEra,
        string trainName,
        string companyName,
        Color companyColour,
        bool builtFromBlueprint)
    {
        _companyFoundingShowcase.Stop();
        _loanShowcase.Stop();
        _capitalShowcase.Stop();
        // builtFromBlueprint only switches the title, eyebrow and message wording.
        Title = builtFromBlueprint ? "Train Built" : "New Train";
        _eyebrow.Text = builtFromBlueprint ? "FROM DRAWING BOARD TO RAILS" : "NEW ROLLING STOCK";
        _eyebrow.AddThemeColorOverride("font_color", GameTheme.Brass);
        _heading.Text = $"{trainName} joins the fleet";
        _message.Text = builtFromBlueprint
            ? $"{companyName} has completed its blueprint build. The new train is idle and ready to be assigned to a route."
            : $"{companyName} has taken delivery of a new train. It is idle and ready to be assigned to a route.";
        _canvas.Start(companyColour);
        _trainShowcase.Start(train, companyColour, trainEra);
        ShowTranslated(acquiredTrainId: train.Id);
    }

    /// <summary>
    /// Same layout as an arrival, but with the loss background and the train sliding out to the
    /// left. No train id is passed, so the route button stays hidden.
    /// </summary>
    public void ShowTrainDeparted(
        CompanyTrain train,
        TrainEra trainEra,
        string trainName,
        string companyName,
        Color companyColour,
        bool soldToMarket)
    {
        _companyFoundingShowcase.Stop();
        _loanShowcase.Stop();
        _capitalShowcase.Stop();
        Title = soldToMarket ? "Train Sold" : "Train Retired";
        // soldToMarket switches the title, eyebrow and message between the sold and retired
        // wording.
        _eyebrow.Text = soldToMarket ? "BOUND FOR A NEW RAILWAY" : "THE END OF THE LINE";
        _eyebrow.AddThemeColorOverride("font_color", GameTheme.Brass);
        _heading.Text = $"Farewell, {trainName}";
        _message.Text = soldToMarket
            ? $"{trainName} has left {companyName} for the used-train market. Its former service is now unassigned."
            : $"{companyName} has retired {trainName} from service and received its salvage value.";
        _canvas.StartLoss(companyColour);
        _trainShowcase.StartDeparture(train, companyColour, trainEra);
        ShowTranslated();
    }

    /// <summary>
    /// Currency uses the C0 format of the current culture, with no decimal places. The backdrop is
    /// static, and only the loan showcase animates.
    /// </summary>
    public void ShowLoanBorrowed(
        string playerName,
        decimal principal,
        decimal cashBefore,
        decimal cashAfter,
        decimal balanceAfter,
        decimal annualPayment)
    {
        _companyFoundingShowcase.Stop();
        _trainShowcase.Stop();
        _capitalShowcase.Stop();
        Title = "Loan Approved";
        _eyebrow.Text = "CAPITAL RELEASED";
        _eyebrow.AddThemeColorOverride("font_color", GameTheme.Brass);
        _heading.Text = $"{principal:C0} enters {playerName}'s account";
        _message.Text = $"Personal cash rises from {cashBefore:C0} to {cashAfter:C0}. " +
                        $"The loan book now stands at {balanceAfter:C0}, with approximately {annualPayment:C0} due each year.";
        _canvas.ShowBackdrop(GameTheme.Brass);
        // true selects the borrowing direction; the showcase sizes its two bars from the principal
        // and the new balance.
        _loanShowcase.Start(true, principal, balanceAfter);
        ShowTranslated();
    }

    public void ShowLoanRepaid(string playerName, decimal amount, decimal cashAfter, decimal balanceAfter)
    {
        _companyFoundingShowcase.Stop();
        _trainShowcase.Stop();
        _capitalShowcase.Stop();
        Title = "Loan Repaid";
        // A balance at or below zero counts as fully repaid. For example, a payment of 300 that
        // leaves 0 picks the clear-ledger wording, while one that leaves 200 picks the partial
        // wording.
        _eyebrow.Text = balanceAfter <= 0m ? "THE LEDGER IS CLEAR" : "THE DEBT RETREATS";
        _eyebrow.AddThemeColorOverride("font_color", GameTheme.Success);
        _heading.Text = balanceAfter <= 0m
            ? $"{playerName} is debt free"
            : $"{amount:C0} repaid";
        _message.Text = balanceAfter <= 0m
            ? $"The final {amount:C0} has returned to the bank. Personal cash remaining: {cashAfter:C0}."
            : $"The payment leaves {balanceAfter:C0} outstanding and {cashAfter:C0} in personal cash.";
        _canvas.ShowBackdrop(GameTheme.Success);
        _loanShowcase.Start(false, amount, balanceAfter);
        ShowTranslated();
    }

    public void ShowShareTrade(
        ShareTradeAction action,
        string playerName,
        string companyName,
        int units,
        decimal cashBefore,
        decimal cashAfter,
        int holdingBefore,
        int holdingAfter,
        decimal priceBefore,
        decimal priceAfter,
        Color companyColour)
    {
        _companyFoundingShowcase.Stop();
        _trainShowcase.Stop();
        _loanShowcase.Stop();
        Title = "Share Trade Complete";
        // Only SellPublic reads as a sale; BuyPublic, BuyCompany and any other value read as an
        // acquisition.
        _eyebrow.Text = action == ShareTradeAction.SellPublic ? "CERTIFICATES SOLD" : "CERTIFICATES ACQUIRED";
        _eyebrow.AddThemeColorOverride("font_color", GameTheme.Brass);
        // units == 1 picks the singular key; the company name goes through DomainText before
        // formatting.
        _heading.Text = GameLocalization.Format(
            units == 1 ? "CELEBRATION_SHARE_IN_COMPANY" : "CELEBRATION_SHARES_IN_COMPANY",
            units, GameLocalization.DomainText(companyName));
        // SellPublic and any action not listed fall to the default arm, which gives the
        // public-market sale wording.
        _message.Text = action switch
        {
            ShareTradeAction.BuyPublic =>
                GameLocalization.Format(
                    "{0} bought from the public market. Cash {1:C0} → {2:C0}; holding {3} → {4}; share price {5:C0} → {6:C0}.",
                    playerName, cashBefore, cashAfter, holdingBefore, holdingAfter, priceBefore, priceAfter),
            ShareTradeAction.BuyCompany =>
                $"{playerName} subscribed directly from the company. Cash {cashBefore:C0} → {cashAfter:C0}; " +
                $"holding {holdingBefore} → {holdingAfter}. The payment entered company treasury and the share price stayed at {priceAfter:C0}.",
            _ =>
                $"{playerName} sold into the public market. Cash {cashBefore:C0} → {cashAfter:C0}; " +
                $"holding {holdingBefore} → {holdingAfter}; share price {priceBefore:C0} → {priceAfter:C0}."
        };
        _canvas.ShowBackdrop(companyColour);
        // Maps the trade to an animation direction. SellPublic flows from player to market,
        // BuyCompany from company to player, and everything else from market to player.
        _capitalShowcase.Start(
            action == ShareTradeAction.SellPublic ? CapitalTransactionCanvas.Mode.PlayerToMarket :
            action == ShareTradeAction.BuyCompany ? CapitalTransactionCanvas.Mode.CompanyToPlayer :
            CapitalTransactionCanvas.Mode.MarketToPlayer,
            companyColour, units, holdingBefore, holdingAfter);
        ShowTranslated();
    }

    public void ShowShareCapitalChanged(
        string companyName,
        bool issued,
        int units,
        decimal treasuryBefore,
        decimal treasuryAfter,
        int publicBefore,
        int publicAfter,
        decimal priceBefore,
        decimal priceAfter,
        Color companyColour)
    {
        _companyFoundingShowcase.Stop();
        _trainShowcase.Stop();
        _loanShowcase.Stop();
        // The issued flag picks the wording, and a repurchase uses the Success colour for eyebrow
        // and backdrop.
        Title = issued ? "Share Issue Complete" : "Share Buyback Complete";
        _eyebrow.Text = issued ? "NEW CAPITAL RAISED" : "SHARES REPURCHASED";
        _eyebrow.AddThemeColorOverride("font_color", issued ? GameTheme.Brass : GameTheme.Success);
        // The nested choice picks one of four keys, by direction and by units == 1. Each key
        // receives companyName first and units second.
        _heading.Text = GameLocalization.Format(
            issued
                ? units == 1
                    ? "CELEBRATION_SHARE_SOLD_TO_PUBLIC_MARKET"
                    : "CELEBRATION_SHARES_SOLD_TO_PUBLIC_MARKET"
                : units == 1
                    ? "CELEBRATION_SHARE_BOUGHT_BACK"
                    : "CELEBRATION_SHARES_BOUGHT_BACK",
            companyName, units);
        // Treasury and price amounts become C0 strings before Format, so the message key receives
        // text for those and raw counts for public shares.
        _message.Text = GameLocalization.Format(
            "CELEBRATION_SHARE_CAPITAL_MESSAGE",
            treasuryBefore.ToString("C0"), treasuryAfter.ToString("C0"), publicBefore, publicAfter,
            priceBefore.ToString("C0"), priceAfter.ToString("C0"));
        _canvas.ShowBackdrop(issued ? companyColour : GameTheme.Success);
        // An issue sends certificates from the company to the market, and a buyback sends them the
        // other way.
        _capitalShowcase.Start(
            issued ? CapitalTransactionCanvas.Mode.CompanyToMarket : CapitalTransactionCanvas.Mode.MarketToCompany,
            companyColour, units, publicBefore, publicAfter);
        ShowTranslated();
    }

    public void ShowTreasurySharesIssued(
        string companyName,
        int units,
        int treasuryUnitsAfter,
        Color companyColour)
    {
        _companyFoundingShowcase.Stop();
        _trainShowcase.Stop();
        _loanShowcase.Stop();
        Title = "Shares Issued";
        _eyebrow.Text = "CERTIFICATES PREPARED";
        _eyebrow.AddThemeColorOverride("font_color", GameTheme.Brass);
        _heading.Text = $"{companyName} issues {units} treasury {(units == 1 ? "share" : "shares")}";
        _message.Text = $"The company now holds {treasuryUnitsAfter} shares ready for direct subscription. " +
                        "No cash is raised until an investor purchases them through Trade Shares.";
        _canvas.ShowBackdrop(companyColour);
        // CompanyIssue draws a fan of certificates around the company building; before is 0 and
        // after is the treasury count.
        _capitalShowcase.Start(
            CapitalTransactionCanvas.Mode.CompanyIssue,
            companyColour,
            units,
            0,
            treasuryUnitsAfter);
        ShowTranslated();
    }

    public void ShowOperationsImproved(
        string companyName,
        int operationsBefore,
        int operationsAfter,
        decimal cost,
        decimal treasuryAfter,
        Color companyColour)
    {
        _companyFoundingShowcase.Stop();
        _trainShowcase.Stop();
        _loanShowcase.Stop();
        Title = "Operations Improved";
        _eyebrow.Text = "THE NETWORK EXPANDS";
        _eyebrow.AddThemeColorOverride("font_color", GameTheme.Success);
        _heading.Text = $"{companyName} reaches operations level {operationsAfter}";
        _message.Text = $"The {cost:C0} investment increases active service, fleet and private-contract capacity from {operationsBefore} to {operationsAfter}. " +
                        $"Company treasury remaining: {treasuryAfter:C0}.";
        _canvas.ShowBackdrop(companyColour);
        // Operations mode draws stations and a progress bar, both driven by operationsAfter.
        _capitalShowcase.Start(
            CapitalTransactionCanvas.Mode.Operations,
            companyColour,
            operationsAfter,
            operationsBefore,
            operationsAfter);
        ShowTranslated();
    }

    public void ShowCompanyFounded(
        string companyName,
        string founderName,
        string headquartersName,
        Color companyColour)
    {
        // The founding showcase is the one started here, so it is absent from the stop list.
        _trainShowcase.Stop();
        _loanShowcase.Stop();
        _capitalShowcase.Stop();
        Title = "Company Founded";
        _eyebrow.Text = "A NEW RAILWAY IS BORN";
        _eyebrow.AddThemeColorOverride("font_color", GameTheme.Brass);
        _heading.Text = $"{companyName} opens for business";
        _message.Text =
            $"{founderName} has established the railway at {headquartersName}. " +
            "Its headquarters is complete, its first shares are issued, and the work of building a network can begin.";
        _canvas.Start(companyColour);
        _companyFoundingShowcase.Start(companyColour);
        ShowTranslated();
    }

    /// <summary>
    /// Stops all four showcases and hides. The background canvas is left alone and turns its own
    /// processing off once its particles expire.
    /// </summary>
    public void Dismiss()
    {
        _trainShowcase.Stop();
        _loanShowcase.Stop();
        _capitalShowcase.Stop();
        _companyFoundingShowcase.Stop();
        Hide();
    }

    /// <summary>
    /// Final step of every Show method. It sets button visibility from the arguments, stores or
    /// clears the ids, runs the title and labels through DomainText, pops the window up centred and
    /// then focuses Continue.
    /// </summary>
    private void ShowTranslated(bool presidencyLost = false, Guid? acquiredTrainId = null)
    {
        _viewPresidencySharesButton.Visible = presidencyLost;
        _restartAfterPresidencyLossButton.Visible = presidencyLost;
        _acquiredTrainId = acquiredTrainId;
        _trainRouteButton.Visible = acquiredTrainId is not null;
        // Text and tooltip are looked up again on each show, so they follow the current
        // localisation.
        _trainRouteButton.Text = GameLocalization.Text("CELEBRATION_CREATE_ROUTE");
        _trainRouteButton.TooltipText = GameLocalization.Text("CELEBRATION_CREATE_ROUTE_TOOLTIP");
        // Clearing here means the lost-company id survives only the show that set it.
        if (!presidencyLost) _lostPresidencyCompanyId = null;

        // The raw strings each caller built are passed through DomainText here, including text
        // that came from GameLocalization.Format.
        Title = GameLocalization.DomainText(Title);
        _eyebrow.Text = GameLocalization.DomainText(_eyebrow.Text);
        _heading.Text = GameLocalization.DomainText(_heading.Text);
        _message.Text = GameLocalization.DomainText(_message.Text);
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);

        // Focus is taken on a deferred call, after the popup has been processed. The guard skips
        // it if the panel was freed or dismissed in between.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(this) || !Visible) return;
            GrabFocus();
            _continueButton.GrabFocus();
            ControllerSupport.RevealFocusedControl(_continueButton);
        }).CallDeferred();
    }

    private void HandleDragHandleInput(InputEvent inputEvent)
    {
        // Only a left-button press starts the drag; releases, motion and other buttons are
        // ignored.
        if (inputEvent is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true }) return;

        StartDrag();
        // Marks the press handled so it propagates no further once the window drag has begun.
        GetViewport().SetInputAsHandled();
    }

    private sealed partial class CompanyFoundingCanvas : Control
    {
        /// <summary>
        /// Seconds since Start; drives both the rising building and the swinging crane hook.
        /// </summary>
        private float _elapsed;
        private Color _companyColour = GameTheme.RailBlue;

        public CompanyFoundingCanvas()
        {
            // Ignores the mouse and keeps processing while the tree is paused; processing stays
            // off until Start.
            MouseFilter = MouseFilterEnum.Ignore;
            ProcessMode = ProcessModeEnum.Always;
            SetProcess(false);
        }

        public void Start(Color companyColour)
        {
            // Resets the timer so the building rises from the ground again on every start.
            _companyColour = companyColour;
            _elapsed = 0f;
            Visible = true;
            SetProcess(true);
            QueueRedraw();
        }

        public void Stop()
        {
            // Hides and stops processing; _elapsed keeps its value until the next Start resets it.
            SetProcess(false);
            Visible = false;
        }

        public override void _Process(double delta)
        {
            // Adds frame time and asks for a redraw each frame while processing is on.
            _elapsed += (float)delta;
            QueueRedraw();
        }

        public override void _Draw()
        {
            var width = Size.X;
            var lineY = Size.Y - 15f;
            // The rise takes 1.8 s with a cubic ease-out. At 0.9 s the linear 0.5 becomes 1 -
            // 0.5^3 = 0.875, so the building stands 49 of its 56 px.
            var progress = Mathf.Clamp(_elapsed / 1.8f, 0f, 1f);
            progress = 1f - Mathf.Pow(1f - progress, 3f);
            var signHeight = 56f * progress;
            var sign = new Rect2(width * 0.61f, lineY - signHeight, 112f, signHeight);

            DrawLine(new Vector2(20f, lineY), new Vector2(width - 20f, lineY), new Color("#6D5844"), 5f);
            DrawRect(new Rect2(sign.Position.X - 8f, lineY - 5f, sign.Size.X + 16f, 7f), new Color("#7B6650"));

            // Skips the building while it is under a pixel tall, as on the first frame, where
            // progress is 0.
            if (signHeight > 1f)
            {
                DrawRect(sign, new Color("#D7D0BC"));
                // The dark panel grows with the building but stops at 34 px, staying anchored to
                // the ground line.
                var panelHeight = Mathf.Min(34f, signHeight);
                DrawRect(new Rect2(sign.Position.X + 12f, lineY - panelHeight, 24f, panelHeight), new Color("#263036"));
                DrawRect(new Rect2(sign.Position.X + 51f, sign.Position.Y + 13f, 22f, 17f), new Color("#8FC4D0"));
                DrawRect(new Rect2(sign.Position.X + 80f, sign.Position.Y + 13f, 22f, 17f), new Color("#8FC4D0"));
                // The awning triangle peaks 25 px above the building, overhangs 8 px on each side
                // and uses the company colour.
                Vector2[] awning =
                    [
                    new(sign.Position.X - 8f, sign.Position.Y + 2f),
                    new(sign.Position.X + sign.Size.X * 0.5f, sign.Position.Y - 25f),
                    new(sign.End.X + 8f, sign.Position.Y + 2f)
                ];
                DrawColoredPolygon(awning, _companyColour);
            }

            // The crane pole stands at a quarter of the width, with crossed braces every 15 px
            // from 10 px below the top down to the ground line.
            var poleX = width * 0.25f;
            var topY = 14f;
            DrawLine(new Vector2(poleX, lineY), new Vector2(poleX, topY), GameTheme.Brass, 5f);
            for (var y = topY + 10f; y < lineY; y += 15f)
            {
                DrawLine(new Vector2(poleX - 8f, y), new Vector2(poleX + 8f, y + 12f), new Color(GameTheme.BrassBright, 0.8f), 2f);
                DrawLine(new Vector2(poleX + 8f, y), new Vector2(poleX - 8f, y + 12f), new Color(GameTheme.BrassBright, 0.8f), 2f);
            }
            // A jib runs along the top, with a thinner diagonal stay from the pole.
            DrawLine(new Vector2(poleX - 38f, topY), new Vector2(width * 0.78f, topY), GameTheme.Brass, 5f);
            DrawLine(new Vector2(poleX, topY), new Vector2(width * 0.69f, topY + 30f), new Color(GameTheme.Brass, 0.7f), 2f);

            // Each sine is mapped from -1..1 to 0..1. The pulley swings between 35 px right of the
            // pole and 64% of the width, and the hook bobs on its own frequency and phase.
            var pulleyX = Mathf.Lerp(poleX + 35f, width * 0.64f, (Mathf.Sin(_elapsed * 1.15f) + 1f) * 0.5f);
            var hookY = Mathf.Lerp(lineY - 30f, topY + 28f, (Mathf.Sin(_elapsed * 1.7f + 0.8f) + 1f) * 0.5f);
            DrawRect(new Rect2(pulleyX - 7f, topY - 4f, 14f, 8f), new Color("#252A2D"));
            DrawLine(new Vector2(pulleyX, topY + 4f), new Vector2(pulleyX, hookY), new Color("#9DA3A4"), 1.5f);
            // The load block hangs from the hook in the company colour.
            DrawRect(new Rect2(pulleyX - 12f, hookY, 24f, 17f), new Color(_companyColour, 0.92f));
        }
    }

    private sealed partial class CapitalTransactionCanvas : Control
    {
        /// <summary>
        /// Direction or style of the animation. The first five move certificates between two
        /// terminals, while CompanyIssue and Operations have their own drawings.
        /// </summary>
        public enum Mode
        {
            MarketToPlayer,
            CompanyToPlayer,
            PlayerToMarket,
            CompanyToMarket,
            MarketToCompany,
            CompanyIssue,
            Operations
        }

        /// <summary>
        /// Copied in by Start; in Operations mode, _after sets the station count and the progress
        /// bar.
        /// </summary>
        private Mode _mode;
        private int _units;
        private int _before;
        private int _after;
        private float _elapsed;
        private Color _accent = GameTheme.Brass;

        public CapitalTransactionCanvas()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            ProcessMode = ProcessModeEnum.Always;
            // Clipping keeps the moving certificates and the orbiting fan inside the canvas
            // rectangle.
            ClipContents = true;
            SetProcess(false);
        }

        public void Start(Mode mode, Color accent, int units, int before, int after)
        {
            // Every field is overwritten and the timer reset, so a restart shows no trace of the
            // previous transaction.
            _mode = mode;
            _accent = accent;
            _units = units;
            _before = before;
            _after = after;
            _elapsed = 0f;
            Visible = true;
            SetProcess(true);
            QueueRedraw();
        }

        public void Stop()
        {
            Visible = false;
            SetProcess(false);
        }

        public override void _Process(double delta)
        {
            _elapsed += (float)delta;
            QueueRedraw();
        }

        public override void _Draw()
        {
            // Operations and CompanyIssue return early with their own drawings; the remaining
            // modes share the two-terminal layout below.
            if (_mode == Mode.Operations)
            {
                DrawOperations();
                return;
            }

            if (_mode == Mode.CompanyIssue)
            {
                DrawCompanyIssue();
                return;
            }

            // Terminals sit 92 px in from each side at 52% height. The left one is the player for
            // player trades and the company otherwise; the right one is the market, except in
            // CompanyToPlayer.
            var left = new Vector2(92f, Size.Y * 0.52f);
            var right = new Vector2(Size.X - 92f, Size.Y * 0.52f);
            // Certificates leave the left terminal only for PlayerToMarket and CompanyToMarket;
            // every other mode flows from right to left.
            var source = _mode is Mode.PlayerToMarket or Mode.CompanyToMarket ? left : right;
            var destination = _mode is Mode.PlayerToMarket or Mode.CompanyToMarket ? right : left;

            DrawTerminal(left, _mode is Mode.MarketToPlayer or Mode.CompanyToPlayer or Mode.PlayerToMarket, true);
            DrawTerminal(right, false, _mode == Mode.CompanyToPlayer);
            DrawLine(source, destination, new Color(_accent, 0.28f), 3f, true);
            // Draws one to seven certificates: units 0 still shows one, and units 20 shows seven.
            // Each is offset a seventh of the cycle and loops every 1/0.28, about 3.6 s, rising 13
            // px at mid-journey.
            for (var i = 0; i < Math.Min(7, Math.Max(1, _units)); i++)
            {
                var phase = Mathf.PosMod(_elapsed * 0.28f + i / 7f, 1f);
                var position = source.Lerp(destination, phase);
                position.Y -= Mathf.Sin(phase * Mathf.Pi) * 13f;
                DrawCertificate(position, i % 2 == 0);
            }

            // A soft glow pulses at the destination terminal.
            var pulse = 0.55f + Mathf.Sin(_elapsed * 3.2f) * 0.18f;
            DrawCircle(destination, 39f + pulse * 4f, new Color(_accent, 0.08f));
        }

        /// <summary>
        /// player takes precedence over company. With neither flag set, the terminal shows a grid
        /// of small certificates for the market.
        /// </summary>
        private void DrawTerminal(Vector2 centre, bool player, bool company)
        {
            var body = new Rect2(centre - new Vector2(50f, 34f), new Vector2(100f, 68f));
            DrawStyleBox(GameTheme.Panel(new Color("#172126"), new Color(_accent, 0.75f), 6, 2), body);
            if (player)
            {
                DrawCircle(centre + new Vector2(0f, -10f), 10f, GameTheme.BrassBright);
                DrawArc(centre + new Vector2(0f, 23f), 23f, Mathf.Pi, Mathf.Tau, 18, GameTheme.BrassBright, 5f, true);
                return;
            }

            if (company)
            {
                DrawRect(new Rect2(centre.X - 25f, centre.Y - 5f, 50f, 29f), new Color(_accent, 0.85f));
                Vector2[] roof =
                    [
                    new(centre.X - 31f, centre.Y - 5f),
                    new(centre.X, centre.Y - 27f),
                    new(centre.X + 31f, centre.Y - 5f)
                ];
                DrawColoredPolygon(roof, _accent);
                for (var i = -1; i <= 1; i++)
                    DrawRect(new Rect2(centre.X + i * 17 - 4f, centre.Y + 7f, 8f, 17f), new Color("#172126"));
                return;
            }

            // Three rows by four columns, at x offsets -27, -9, 9, 27 and y offsets -18, 0, 18,
            // drawn at 0.62 scale.
            for (var row = 0; row < 3; row++)
                for (var column = 0; column < 4; column++)
                    DrawCertificate(centre + new Vector2(-27 + column * 18, -18 + row * 18), false, 0.62f);
        }

        private void DrawCertificate(Vector2 centre, bool bright, float scale = 1f)
        {
            // Base size is 24 by 15 px times scale. Outline and rule widths never fall below 1 px,
            // so the 0.62-scale grid certificates still get a 1 px border.
            var size = new Vector2(24f, 15f) * scale;
            var rect = new Rect2(centre - size * 0.5f, size);
            DrawRect(rect, bright ? GameTheme.BrassBright : new Color("#D9C58B"));
            DrawRect(rect, new Color("#574514"), false, Math.Max(1f, 1.3f * scale));
            DrawLine(rect.Position + new Vector2(4f, size.Y * 0.42f), rect.Position + new Vector2(size.X - 4f, size.Y * 0.42f),
                new Color("#76601D"), Math.Max(1f, scale), true);
        }

        private void DrawOperations()
        {
            var centreY = Size.Y * 0.60f;
            // The station count is _after + 1 held to 2..6, and the loop starts at 1, so one fewer
            // station is drawn. Level 3 gives 4 and three stations; level 5 or more draws five.
            // The last one pulses and has a bright roof.
            var stationCount = Math.Min(6, System.Math.Max(2, _after + 1));
            var spacing = 62f;
            // Centring uses the full count times the 62 px spacing, including the slot the loop
            // skips.
            var startX = (Size.X - stationCount * spacing) * 0.5f;
            for (var i = 1; i < stationCount; i++)
            {
                var isNew = i == stationCount - 1;
                var pulse = isNew ? 0.55f + Mathf.Sin(_elapsed * 3f) * 0.25f : 0.18f;
                var centre = new Vector2(startX + i * spacing, centreY);
                DrawRect(new Rect2(centre.X + 6f, centre.Y - 45f, 50f, 39f), new Color(_accent, 0.2f + pulse));
                Vector2[] roof =
                    [
                    new(centre.X, centre.Y - 45f),
                    new(centre.X + 31f, centre.Y - 66f),
                    new(centre.X + 62f, centre.Y - 45f)
                ];
                DrawColoredPolygon(roof, isNew ? GameTheme.BrassBright : new Color(_accent, 0.72f));
                for (var column = 0; column < 2; column++)
                    DrawLine(new Vector2(centre.X + 19f + column * 24f, centre.Y - 6f), new Vector2(centre.X + 19f + column * 24f, centre.Y + 26f), new Color("#5B4433"), 4f, true);
                for (var row = 0; row < 4; row++)
                    DrawLine(new Vector2(centre.X + 11f, centre.Y + row * 9), new Vector2(centre.X + 51f, centre.Y + row * 9), new Color("#8A6246"), 3f, true);
            }
            var base1 = new Rect2(100f, Size.Y - 10f, Size.X - 200f, 6f);
            DrawRect(base1, new Color("#27343A"));
            // The bar fills _after / max(_after, 5), clamped to 0.12..1. Level 2 fills 40%, level
            // 5 or more fills it completely, and level 0 still shows 12%.
            var progress = System.Math.Clamp((float)_after / System.Math.Max(_after, 5), 0.12f, 1f);
            DrawRect(new Rect2(base1.Position, new Vector2(base1.Size.X * progress, base1.Size.Y)), GameTheme.Success);
        }

        private void DrawCompanyIssue()
        {
            var centre = new Vector2(Size.X * 0.5f, Size.Y * 0.54f);
            DrawTerminal(centre, false, true);
            // Three to eight certificates orbit the company. Angles run from -0.92π to 0.92π in
            // equal steps, leaving the gap on the left; with five certificates each step is 0.46π.
            var visible = Math.Min(8, Math.Max(3, _units));
            for (var i = 0; i < visible; i++)
            {
                var angle = -Mathf.Pi * 0.92f + i * Mathf.Pi * 1.84f / Math.Max(1, visible - 1);
                // Each radius breathes between 76 and 90 px, offset by its index so the
                // certificates do not pulse together.
                var radius = 83f + Mathf.Sin(_elapsed * 2.4f + i) * 7f;
                DrawCertificate(centre + Vector2.FromAngle(angle) * radius, i % 2 == 0);
            }
            DrawCircle(centre, 44f + Mathf.Sin(_elapsed * 3f) * 3f, new Color(_accent, 0.08f));
        }
    }

    private sealed partial class LoanTransactionCanvas : Control
    {
        /// <summary>
        /// Set by Start: direction, transaction amount and resulting balance for the bars, plus the
        /// animation timer.
        /// </summary>
        private bool _borrowing;
        private decimal _amount;
        private decimal _balance;
        private float _elapsed;

        public LoanTransactionCanvas()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            ProcessMode = ProcessModeEnum.Always;
            // Clipping keeps the arching coins inside the canvas rectangle.
            ClipContents = true;
            SetProcess(false);
        }

        public void Start(bool borrowing, decimal amount, decimal balance)
        {
            _borrowing = borrowing;
            _amount = amount;
            _balance = balance;
            _elapsed = 0f;
            Visible = true;
            SetProcess(true);
            QueueRedraw();
        }

        public void Stop()
        {
            Visible = false;
            SetProcess(false);
        }

        public override void _Process(double delta)
        {
            _elapsed += (float)delta;
            QueueRedraw();
        }

        public override void _Draw()
        {
            var centreY = Size.Y * 0.52f;
            // A round vault dial sits on the left and a ledger panel on the right, both at 52%
            // height.
            var vault = new Rect2(24f, centreY - 40f, 112f, 80f);
            var bank = new Rect2(Size.X - 142f, centreY - 36f, 116f, 72f);
            DrawStyleBox(GameTheme.Panel(new Color("#182126"), new Color(GameTheme.Brass, 0.82f), 6, 2), vault);
            DrawCircle(vault.GetCenter(), 28f, new Color("#27343A"));
            DrawArc(vault.GetCenter(), 25f, 0f, Mathf.Tau, 32, GameTheme.Brass, 3f, true);
            // The vault wheel turns one way while borrowing and the other way while repaying, at
            // 1.4 rad/s.
            var rotation = _elapsed * (_borrowing ? 1.4f : -1.4f);
            for (var i = 0; i < 4; i++)
            {
                var direction = Vector2.FromAngle(rotation + i * Mathf.Pi * 0.5f);
                DrawLine(vault.GetCenter() - direction * 17f, vault.GetCenter() + direction * 17f, GameTheme.Brass, 3f, true);
            }
            DrawCircle(vault.GetCenter(), 5f, GameTheme.BrassBright);

            DrawStyleBox(GameTheme.Panel(new Color("#152027"), new Color("#40515A"), 4, 1), bank);
            for (var i = 0; i < 4; i++)
            {
                // Four ledger lines; the first is shorter, thicker and brass.
                var length = i == 0 ? 76f : 88f;
                DrawLine(new Vector2(bank.Position.X + 14f, bank.Position.Y + 15f + i * 13), new Vector2(bank.Position.X + 14f + length, bank.Position.Y + 15f + i * 13),
                    i == 0 ? GameTheme.Brass : new Color("#71818A"), i == 0 ? 3f : 2f, true);
            }

            // Coins travel from the vault side to the ledger side while borrowing and back while
            // repaying, starting and ending 14 px clear of each box.
            var source = _borrowing ? new Vector2(vault.End.X + 14f, centreY) : new Vector2(bank.Position.X - 14f, centreY);
            var destination = _borrowing ? new Vector2(bank.Position.X - 14f, centreY) : new Vector2(vault.End.X + 14f, centreY);
            DrawLine(source, destination, new Color(GameTheme.Brass, 0.25f), 2f, true);
            // Seven coins are spaced a seventh of the cycle apart, each crossing in 1/0.34, about
            // 2.9 s, along a 12 px arch. Every third coin is larger.
            for (var i = 0; i < 7; i++)
            {
                var phase = Mathf.PosMod(_elapsed * 0.34f + i / 7f, 1f);
                var position = source.Lerp(destination, phase);
                position.Y += Mathf.Sin(phase * Mathf.Pi) * -12f;
                var scale = i % 3 == 0 ? 7f : 5f;
                DrawCircle(position, scale + 1f, new Color("#5B4215"));
                DrawCircle(position, scale, i % 2 == 0 ? GameTheme.BrassBright : GameTheme.Brass);
                DrawLine(position + new Vector2(-2f, -scale * 0.55f), position + new Vector2(-2f, scale * 0.55f), new Color("#182126"), 1.5f, true);
            }

            // The amount bar is amount / 1000 clamped to 0.12..1, and the balance bar is balance /
            // 2000 clamped to 0..1. Amount 500 fills 75 of 150 px, balance 500 fills 27.5 of 110
            // px, and larger values fill the bar.
            var amountRatio = Mathf.Clamp((float)(_amount / 1000m), 0.12f, 1f);
            var balanceRatio = Mathf.Clamp((float)(_balance / 2000m), 0f, 1f);
            DrawRect(new Rect2(158f, centreY + 31f, 150f, 5f), new Color("#27343A"));
            DrawRect(new Rect2(158f, centreY + 31f, 150f * amountRatio, 5f), GameTheme.Brass);
            DrawRect(new Rect2(318f, centreY + 31f, 110f, 5f), new Color("#27343A"));
            // The balance bar is red while borrowing and uses the Success colour while repaying.
            DrawRect(new Rect2(318f, centreY + 31f, 110f * balanceRatio, 5f), _borrowing ? new Color("#C56A55") : GameTheme.Success);
        }
    }

    private sealed partial class TrainAcquisitionCanvas : Control
    {
        /// <summary>
        /// Rebuilt from the train on every start, after a clear, so no cars from the previous train
        /// remain.
        /// </summary>
        private readonly List<TrainConsistCar> _cars = new();
        private TrainEra _locomotiveEra;
        private float _elapsed;
        private bool _departing;
        private bool _isSpecialEdition;
        private Color _accent = GameTheme.Brass;

        public TrainAcquisitionCanvas()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            ProcessMode = ProcessModeEnum.Always;
            ClipContents = true;
            SetProcess(false);
        }

        public void Start(CompanyTrain train, Color accent, TrainEra locomotiveEra)
        {
            StartAnimation(train, accent, locomotiveEra, departing: false);
        }

        public void StartDeparture(CompanyTrain train, Color accent, TrainEra locomotiveEra)
        {
            StartAnimation(train, accent, locomotiveEra, departing: true);
        }

        /// <summary>
        /// Arrival and departure share this; departing only changes how _Draw moves the origin.
        /// </summary>
        private void StartAnimation(CompanyTrain train, Color accent, TrainEra locomotiveEra, bool departing)
        {
            _accent = accent;
            _locomotiveEra = locomotiveEra;
            _isSpecialEdition = train.IsSpecialEdition;
            _cars.Clear();
            _cars.AddRange(TrainConsistDisplay.CreateCars(train));
            _elapsed = 0f;
            _departing = departing;
            Visible = true;
            SetProcess(true);
            QueueRedraw();
        }

        public void Stop()
        {
            Visible = false;
            SetProcess(false);
        }

        public override void _Process(double delta)
        {
            _elapsed += (float)delta;
            QueueRedraw();
        }

        public override void _Draw()
        {
            // The track sits at 68% height: a ballast band, a dark rail and sleepers every 24 px.
            var y = Size.Y * 0.68f;
            DrawLine(new Vector2(0f, y + 17f), new Vector2(Size.X, y + 17f), new Color("#A26D48"), 8f);
            DrawLine(new Vector2(0f, y + 10f), new Vector2(Size.X, y + 10f), new Color("#20272B"), 4f);
            for (var x = 8f; x < Size.X; x += 24f)
                DrawLine(new Vector2(x, y + 3f), new Vector2(x, y + 24f), new Color("#7B5139"), 5f);

            // A gentle vertical bounce of ±1.5 px.
            var bounce = Mathf.Sin(_elapsed * 2.4f) * 1.5f;
            // Available width never drops below 180 px, even on a very narrow canvas.
            var available = Mathf.Max(180f, Size.X - 56f);
            var consistWidth = GetConsistWidth(available, _cars.Count);
            // restingX centres the consist; with no departure, the train stays there.
            var restingX = (Size.X - consistWidth) * 0.5f;
            // The departure waits 0.45 s and then runs over 3 s with SmoothStep. At the end, the
            // origin sits consistWidth + 18 px left of zero. For a 600 px canvas with four cars,
            // the width is 264, restingX is 168, and the origin travels 450 px.
            var departureProgress = _departing
                ? Mathf.Clamp((_elapsed - 0.45f) / 3f, 0f, 1f)
                : 0f;
            var departureX = Mathf.SmoothStep(0f, 1f, departureProgress) * (restingX + consistWidth + 18f);
            var origin = new Vector2(restingX - departureX, y + bounce);
            TrainConsistRenderer.Draw(this, origin, available, _cars, _accent, _locomotiveEra, _isSpecialEdition);
        }

        private static float GetConsistWidth(float availableWidth, int carCount)
        {
            // With no cars it returns a fixed 66 px.
            if (carCount <= 0) return 66f;

            // Cars get 8 px gaps, or 5 px when there are more than four. Each car width is the
            // space left after 72 px, split per car minus 8, held to 26..42 px.
            var gap = carCount > 4 ? 5f : 8f;
            var car = Mathf.Clamp((availableWidth - 72f) / carCount - 8f, 26f, 42f);
            // Example: available 544 with four cars gives (544 - 72) / 4 - 8 = 110, clamped to 42,
            // so 72 + 3 × 50 + 42 = 264.
            return 72f + (carCount - 1) * (car + gap) + car;
        }
    }

    public partial class CelebrationCanvas : Control
    {
        /// <summary>
        /// Mutable reference type, so changes made through the list element in _Process persist.
        /// Confetti is drawn as rectangles and falls faster; other particles are drawn as streaks.
        /// </summary>
        private sealed class Particle
        {
            public Vector2 Position;
            public Vector2 Velocity;
            public Color Colour;
            public float Life;
            public float MaxLife;
            public float Size;
            public bool Confetti;
        }

        private readonly List<Particle> _particles = new();
        private readonly RandomNumberGenerator _random = new();
        /// <summary>
        /// When false, only particles are drawn, without the panel and glow.
        /// </summary>
        private readonly bool _drawBackground;
        private float _elapsed;
        /// <summary>
        /// Time of the next firework burst; float.MaxValue disables bursts.
        /// </summary>
        private float _nextBurst;
        /// <summary>
        /// Switches the background to the darker, reddish styling and keeps the burst loop from
        /// running.
        /// </summary>
        private bool _lossMode;
        private Color _companyColour = GameTheme.RailBlue;

        public CelebrationCanvas(bool drawBackground = true)
        {
            _drawBackground = drawBackground;
            MouseFilter = MouseFilterEnum.Ignore;
            ProcessMode = ProcessModeEnum.Always;
            SetProcess(false);
        }

        /// <summary>
        /// Celebration mode. A _nextBurst of 0 makes the first _Process call burst immediately, and
        /// Randomize reseeds so each celebration differs.
        /// </summary>
        public void Start(Color companyColour)
        {
            _lossMode = false;
            _companyColour = companyColour;
            _particles.Clear();
            _elapsed = 0f;
            _nextBurst = 0f;
            _random.Randomize();
            SetProcess(true);
            QueueRedraw();
        }

        /// <summary>
        /// Loss mode drops confetti without bursts: the burst time is unreachable, and loss mode
        /// also blocks the burst loop.
        /// </summary>
        public void StartLoss(Color companyColour)
        {
            _lossMode = true;
            _companyColour = companyColour;
            _particles.Clear();
            _elapsed = 0f;
            _nextBurst = float.MaxValue;
            _random.Randomize();
            // Adds 28 pieces above the top edge across a fixed 18..600 px range. Every third piece
            // uses the company colour and the rest a muted colour; each lives 3.5 to 6 s.
            for (var i = 0; i < 28; i++)
            {
                var life = _random.RandfRange(3.5f, 6f);
                _particles.Add(new Particle
                {
                    Position = new Vector2(_random.RandfRange(18f, 600f), _random.RandfRange(-190f, -10f)),
                    Velocity = new Vector2(_random.RandfRange(-9f, 9f), _random.RandfRange(18f, 38f)),
                    Colour = i % 3 == 0 ? companyColour : new Color("#8F6A62"),
                    Life = life,
                    MaxLife = life,
                    Size = _random.RandfRange(4f, 7f),
                    Confetti = true
                });
            }
            SetProcess(true);
            QueueRedraw();
        }

        /// <summary>
        /// Static background only. It clears the particles and turns processing off, so a single
        /// redraw paints the panel and glow in the accent colour.
        /// </summary>
        public void ShowBackdrop(Color accent)
        {
            _lossMode = false;
            _companyColour = accent;
            _particles.Clear();
            _elapsed = 0f;
            _nextBurst = float.MaxValue;
            SetProcess(false);
            QueueRedraw();
        }

        public override void _Process(double delta)
        {
            _elapsed += (float)delta;
            // A while loop catches up on several bursts if one frame's delta spans them. Bursts
            // stop once the schedule passes 3.4 s; with gaps of 0.48 to 0.76 s, that makes 5 to 8
            // bursts, each adding 36 particles.
            while (!_lossMode && _elapsed >= _nextBurst && _nextBurst < 3.4f)
            {
                Burst();
                _nextBurst += _random.RandfRange(0.48f, 0.76f);
            }

            // Iterates backwards so RemoveAt does not skip the particle after a removed one.
            for (var i = _particles.Count - 1; i >= 0; i--)
            {
                var particle = _particles[i];
                particle.Life -= (float)delta;
                if (particle.Life <= 0f)
                {
                    _particles.RemoveAt(i);
                    continue;
                }

                // Gravity of 52 px/s² for confetti and 34 for sparks is applied to velocity before
                // the position moves.
                particle.Velocity += new Vector2(0f, particle.Confetti ? 52f : 34f) * (float)delta;
                particle.Position += particle.Velocity * (float)delta;
            }

            // Processing stops itself after 7 s once every particle has expired. The last burst
            // starts before 3.4 s and lives at most 4.2 s, so a celebration ends by about 7.6 s.
            if (_elapsed > 7f && _particles.Count == 0) SetProcess(false);
            QueueRedraw();
        }

        public override void _Draw()
        {
            if (_drawBackground)
            {
                // Loss mode uses a darker fill and a reddish border instead of translucent brass.
                DrawStyleBox(GameTheme.Panel(_lossMode ? new Color("#171315") : new Color("#11171A"), _lossMode ? new Color("#8F4E49") : new Color(GameTheme.Brass, 0.72f), 7, 1), new Rect2(Vector2.Zero, Size));
                // A faint circular glow in the company colour sits slightly above the centre.
                DrawCircle(new Vector2(Size.X * 0.5f, Size.Y * 0.48f), Size.X * 0.29f, new Color(_companyColour, 0.055f));
            }

            foreach (var particle in _particles)
            {
                // Opacity follows remaining life over MaxLife. Sparks start with 1.15 to 1.75 s of
                // life against a MaxLife of 1.75, so one with 1.4 s begins at 0.8 opacity, then
                // times 0.92.
                var alpha = Mathf.Clamp(particle.Life / particle.MaxLife, 0f, 1f);
                var colour = new Color(particle.Colour, alpha * 0.92f);
                if (particle.Confetti)
                {
                    // Confetti is a tall rectangle, 0.55 by 1.45 times its size.
                    DrawRect(new Rect2(particle.Position, new Vector2(particle.Size * 0.55f, particle.Size * 1.45f)), colour);
                    continue;
                }
                // Sparks draw a streak 1.8 times their size trailing behind along their velocity,
                // plus a small head dot.
                DrawLine(particle.Position - particle.Velocity.Normalized() * particle.Size * 1.8f,
                    particle.Position, colour, Mathf.Max(1.2f, particle.Size * 0.34f), true);
                DrawCircle(particle.Position, particle.Size * 0.42f, colour);
            }
        }

        private void Burst()
        {
            // The burst centre lands within 12–88% of the width and 15–48% of the height.
            var centre = new Vector2(
                _random.RandfRange(Size.X * 0.12f, Size.X * 0.88f),
                _random.RandfRange(Size.Y * 0.15f, Size.Y * 0.48f));
            Color[] palette =
                [
                GameTheme.BrassBright,
                _companyColour,
                GameTheme.RailBlue,
                GameTheme.Success,
                new Color("#E995D5")
            ];
            // One accent colour is chosen for all sparks of the burst; each confetti piece picks
            // its own palette colour.
            var accent = palette[_random.RandiRange(0, palette.Length - 1)];
            for (var i = 0; i < 24; i++)
            {
                // 24 sparks spaced 15° apart, each jittered by up to ±0.08 rad, leave at 42 to 92
                // px/s.
                var angle = Mathf.Tau * i / 24f + _random.RandfRange(-0.08f, 0.08f);
                var speed = _random.RandfRange(42f, 92f);
                _particles.Add(new Particle
                {
                    Position = centre,
                    Velocity = Vector2.FromAngle(angle) * speed,
                    Colour = accent,
                    Life = _random.RandfRange(1.15f, 1.75f),
                    MaxLife = 1.75f,
                    Size = _random.RandfRange(2.2f, 4.2f)
                });
            }

            for (var i = 0; i < 12; i++)
            {
                _particles.Add(new Particle
                {
                    Position = new Vector2(_random.RandfRange(12f, Mathf.Max(13f, Size.X - 12f)), -8f),
                    Velocity = new Vector2(_random.RandfRange(-18f, 18f), _random.RandfRange(32f, 68f)),
                    Colour = palette[_random.RandiRange(0, palette.Length - 1)],
                    Life = _random.RandfRange(2.4f, 4.2f),
                    MaxLife = 4.2f,
                    Size = _random.RandfRange(3f, 6f),
                    Confetti = true
                });
            }
        }
    }
}
