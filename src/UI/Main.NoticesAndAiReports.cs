/*
 * Presents auction results, insolvency warnings and AI debug report files for the main game
 * screen. Auction results wait in `_pendingAuctionResultNotifications` and are shown one at a
 * time; `_auctionResultDialog` holds the open pop-up, and closing it opens the next result.
 * Insolvency notices reach the human player only, and both kinds go through one shared dialog
 * builder. `ResetAiDebugReports` creates the report and CSV files with headers, and
 * `WriteAiYearEndReports` later appends one section per AI player each year. `RefreshWorldPanel`
 * passes the human player's id and bell setting to the 3D world view along with the current state.
 */
namespace ValteBex.UI;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValteBex.Ai;
using ValteBex.Auctions;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Trains;
using ValteBex.World;
using Godot;

public partial class Main : Control
{
    /// <summary>
    /// Takes one queued auction result and builds a pop-up for it. Closing that pop-up calls this
    /// method again, so a backlog of results is shown one after another rather than all at once.
    /// </summary>
    private void ShowNextAuctionResultNotification()
    {
        // While a pop-up is open, the call returns at once and the result stays queued. The
        // validity check also covers a dialog object that has already been freed.
        if (_auctionResultDialog is not null && GodotObject.IsInstanceValid(_auctionResultDialog))
            return;
        if (_pendingAuctionResultNotifications.Count == 0)
            return;

        var result = _pendingAuctionResultNotifications.Dequeue();
        // A passed lot has no winning id and gives null. An id that matches no company in the
        // state also gives null.
        Company? wonCompany = result.WinningCompanyId is { } wonCompanyId
            ? _simulation.State.Companies.FirstOrDefault(candidate => candidate.Id == wonCompanyId)
            : null;
        var playerCompany = GetHumanPlayer();
        // This is true only when the winning company's president is the human player. It is false
        // when there is no winner, the company is not found, there is no human player, or the
        // company has no president.
        var playerWonLot = wonCompany?.PresidentId is { } presidentId &&
            playerCompany is not null &&
            presidentId == playerCompany.Id;
        var passed = result.Status == AuctionLotStatus.Passed;
        // Any kind not listed here, including new ones, falls back to the prototype text. A cargo
        // lot with no resource still shows its quantity, with "-" in place of the resource name.
        var lotKind = result.Kind switch
        {
            AuctionLotKind.Blueprint => GameLocalization.Text("AUCTION_POPUP_KIND_BLUEPRINT"),
            AuctionLotKind.UsedTrain => GameLocalization.Text("AUCTION_POPUP_KIND_USED_TRAIN"),
            AuctionLotKind.Cargo => result.CargoResource is { } cargo
                ? GameLocalization.Format("AUCTION_POPUP_KIND_CARGO", result.CargoQuantity, GameLocalization.ResourceName(cargo))
                : GameLocalization.Format("AUCTION_POPUP_KIND_CARGO", result.CargoQuantity, "-"),
            AuctionLotKind.GovernmentConcession => GameLocalization.Text("AUCTION_POPUP_KIND_GOVERNMENT_CONCESSION"),
            AuctionLotKind.HaulageContract => GameLocalization.Text("AUCTION_POPUP_KIND_HAULAGE_COMMISSION"),
            AuctionLotKind.Receivership => GameLocalization.Text("AUCTION_POPUP_KIND_RECEIVERSHIP"),
            _ => GameLocalization.Text("AUCTION_POPUP_KIND_PROTOTYPE"),
        };
        // For receivership lots the failed company's name is preferred, and the lot name is used
        // only when that name is null.
        var receiversAssetName = result.ReceivershipCompanyName ?? result.LotName;
        // The tests run in order: passed, then receivership, then a win by the player, then a win
        // by someone else. A receivership win therefore never uses the "you won" text, even when
        // the player's company won. Example: the player's company wins a blueprint for 500, so the
        // heading is AUCTION_POPUP_YOU_WON filled with the company name, the lot name and 500.
        var heading = passed
            ? result.Kind == AuctionLotKind.Receivership
                ? GameLocalization.Format("AUCTION_POPUP_RECEIVERSHIP_PASSED", receiversAssetName)
                : GameLocalization.Format("AUCTION_POPUP_PASSED", result.LotName)
            : result.Kind == AuctionLotKind.Receivership
                ? GameLocalization.Format("AUCTION_POPUP_RECEIVERSHIP_WON", receiversAssetName, result.WinningCompanyName ?? GameLocalization.Text("AUCTION_POPUP_ANOTHER_RAILWAY"), result.Price)
            : playerWonLot
                ? GameLocalization.Format("AUCTION_POPUP_YOU_WON", result.WinningCompanyName, result.LotName, result.Price)
            : GameLocalization.Format("AUCTION_POPUP_WON", result.WinningCompanyName ?? GameLocalization.Text("AUCTION_POPUP_A_COMPANY"), result.LotName, result.Price);
        // Only cargo lots get computed delivery text, built from the quantities in the result.
        // Receivership text also depends on whether the lot passed.
        var delivery = result.Kind switch
        {
            AuctionLotKind.Blueprint => GameLocalization.Text("AUCTION_POPUP_DELIVERY_BLUEPRINT"),
            AuctionLotKind.UsedTrain => GameLocalization.Text("AUCTION_POPUP_DELIVERY_USED_TRAIN"),
            AuctionLotKind.Cargo => FormatAuctionFreightDelivery(result),
            AuctionLotKind.GovernmentConcession => GameLocalization.Text("AUCTION_POPUP_DELIVERY_GOVERNMENT_CONCESSION"),
            AuctionLotKind.HaulageContract => GameLocalization.Text("AUCTION_POPUP_DELIVERY_HAULAGE_COMMISSION"),
            AuctionLotKind.Receivership => passed
                ? GameLocalization.Text("AUCTION_POPUP_DELIVERY_RECEIVERSHIP_PASSED")
                : GameLocalization.Text("AUCTION_POPUP_DELIVERY_RECEIVERSHIP"),
            _ => GameLocalization.Text("AUCTION_POPUP_DELIVERY_PROTOTYPE"),
        };
        // The window is fixed-size and borderless, with no title. It is not exclusive, so the game
        // behind it can still take input.
        var dialog = new Window
        {
            Title = "",
            MinSize = new Vector2I(600, 540),
            Size = new Vector2I(620, 560),
            Exclusive = false,
            Transient = true,
            Borderless = true,
            Unresizable = true,
        };
        var frame = new PanelContainer();
        frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        frame.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Surface, GameTheme.Brass, 5, 2));
        dialog.AddChild(frame);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 30);
        margin.AddThemeConstantOverride("margin_top", 26);
        margin.AddThemeConstantOverride("margin_right", 30);
        margin.AddThemeConstantOverride("margin_bottom", 24);
        frame.AddChild(margin);

        var root = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        root.AddThemeConstantOverride("separation", 11);
        margin.AddChild(root);

        var eyebrow = new Label
        {
            Text = GameLocalization.Text("AUCTION_POPUP_EYEBROW"),
            HorizontalAlignment = HorizontalAlignment.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        GameTheme.ApplyLabel(eyebrow, muted: false, fontSize: 12);
        eyebrow.AddThemeColorOverride("font_color", GameTheme.Brass);
        root.AddChild(eyebrow);

        // The subject line passes the lot name through DomainText. The heading formats above use
        // the raw lot name.
        var subject = new Label
        {
            Text = GameLocalization.DomainText(result.LotName),
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        GameTheme.ApplyLabel(subject, muted: false, fontSize: 24);
        subject.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        root.AddChild(subject);

        // A progress bar fixed at 100 of 100, with no percentage shown, draws a solid 5-pixel bar
        // that works as a divider.
        var rule = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 100,
            Value = 100,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(0, 5),
        };
        root.AddChild(rule);

        var illustration = new AuctionResultIllustration();
        illustration.SetResult(result.Kind, passed, playerWonLot);
        root.AddChild(illustration);

        var headingLabel = new Label
        {
            Text = heading,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        GameTheme.ApplyLabel(headingLabel, muted: false, fontSize: 16);
        // Green is used only when the player's company won. Every other outcome uses the normal
        // text colour.
        headingLabel.AddThemeColorOverride("font_color", playerWonLot ? GameTheme.Success : GameTheme.Text);
        root.AddChild(headingLabel);

        // Passed lots show only the heading. The kind and delivery text computed above are used
        // only in this panel.
        if (!passed)
        {
            var deliveryPanel = new PanelContainer();
            deliveryPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceInset, new Color("#354149"), 5, 1));
            var deliveryMargin = new MarginContainer();
            deliveryMargin.AddThemeConstantOverride("margin_left", 14);
            deliveryMargin.AddThemeConstantOverride("margin_top", 9);
            deliveryMargin.AddThemeConstantOverride("margin_right", 14);
            deliveryMargin.AddThemeConstantOverride("margin_bottom", 9);
            deliveryPanel.AddChild(deliveryMargin);
            var deliveryLabel = new Label
            {
                Text = $"{lotKind}\n{delivery}",
                HorizontalAlignment = HorizontalAlignment.Center,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            GameTheme.ApplyLabel(deliveryLabel, muted: true, fontSize: 13);
            deliveryMargin.AddChild(deliveryLabel);
            root.AddChild(deliveryPanel);
        }

        // The check box is hidden on receivership results, so those results cannot switch the
        // pop-ups off from here.
        var showPopupsAgain = new CheckBox
        {
            Text = GameLocalization.Text("Don't show auction result pop-ups again"),
            ButtonPressed = false,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            TooltipText = GameLocalization.Text("AUCTION NOTIFICATIONS\nYou can turn result pop-ups back on\nfrom the Auction House."),
            Visible = result.Kind != AuctionLotKind.Receivership,
        };
        showPopupsAgain.AddThemeColorOverride("font_color", GameTheme.MutedText);
        showPopupsAgain.AddThemeColorOverride("font_hover_color", GameTheme.Text);
        showPopupsAgain.AddThemeFontSizeOverride("font_size", 12);
        // Ticking the box turns result pop-ups off; unticking it turns them back on.
        showPopupsAgain.Toggled += dontShowAgain =>
        {
            SetAuctionResultNotificationsEnabled(!dontShowAgain);
        };

        var ok = new Button
        {
            Text = GameLocalization.Text("Continue"),
            CustomMinimumSize = new Vector2(130, 38),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        GameTheme.ApplyAccentButton(ok);
        GameTheme.ApplyButtonPadding(ok, 20, 8);

        // The button appears only when the player's company won the lot, a train id was awarded,
        // and that train exists among the company trains. It opens route planning for that exact
        // train.
        var createRoute = new Button
        {
            Text = GameLocalization.Text("CELEBRATION_CREATE_ROUTE"),
            CustomMinimumSize = new Vector2(130, 38),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            Visible = playerWonLot && !passed && result.AwardedTrainId is not null &&
                      _simulation.State.CompanyTrains.Any(train => train.Id == result.AwardedTrainId.Value),
            TooltipText = GameLocalization.Text("CELEBRATION_CREATE_ROUTE_TOOLTIP"),
        };
        GameTheme.ApplyButton(createRoute, false);
        GameTheme.ApplyButtonPadding(createRoute, 20, 8);

        // The expanding spacer pushes the check box to the left edge and both buttons to the
        // right.
        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 12);
        actions.AddChild(showPopupsAgain);
        actions.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        actions.AddChild(createRoute);
        actions.AddChild(ok);
        root.AddChild(actions);

        // The flag makes closing happen only once. The Continue button, Create Route and the
        // window's close request all call CloseDialog, and without the flag a double call would
        // dequeue and show two results.
        var closed = false;
        void CloseDialog()
        {
            if (closed) return;
            closed = true;
            // QueueFree only frees the window at the end of the frame. Until then IsInstanceValid
            // still reports true, so the field must be cleared by hand for the next result to pass
            // the guard.
            dialog.Hide();
            dialog.QueueFree();
            // Clearing the field lets the guard at the top accept the next queued result, which is
            // shown at once.
            _auctionResultDialog = null;
            ShowNextAuctionResultNotification();
        }
        ok.Pressed += CloseDialog;
        createRoute.Pressed += () =>
        {
            // The dialog is closed before the train depot opens, so it is not left behind an open
            // pop-up.
            CloseDialog();
            if (result.AwardedTrainId is { } trainId)
                BeginRouteForNewTrain(trainId);
        };
        dialog.CloseRequested += CloseDialog;
        AddChild(dialog);
        // The field is set before the window pops up, so any later call to this method finds the
        // open dialog and waits.
        _auctionResultDialog = dialog;
        dialog.PopupCentered(dialog.Size);
    }

    /// <summary>
    /// Notices about companies whose president is not the human player are ignored, as are all
    /// notices when there is no human player. A company in receivership gets the critical dialog.
    /// Any other notice gets the six-month warning.
    /// </summary>
    private void ShowCompanyInsolvencyNotice(CompanyInsolvencyNotice notice)
    {
        var playerCompany = GetHumanPlayer();
        var company = _simulation.State.Companies.FirstOrDefault(candidate => candidate.Id == notice.CompanyId);
        if (company is null || playerCompany is null || company.PresidentId != playerCompany.Id) return;
        if (notice.EnteredReceivership)
        {
            ShowFinancialDistressDialog(
                "Company Under Auction",
                notice.CompanyName,
                "12 / 12 MONTHS BELOW £0",
                $"Treasury {notice.Treasury:C0}",
                "The railway's complete operating estate is now being offered at the Auction House.",
                [
                    "A winning railway receives its track, fleet and operating assets.",
                    "If no company bids, the failed railway and its shares are removed.",
                ],
                critical: true);
            return;
        }
        // The "6 / 12" and "12 / 12" chip texts are fixed strings. They are not worked out from
        // the notice.
        ShowFinancialDistressDialog(
            "Financial Distress",
            notice.CompanyName,
            "6 / 12 MONTHS BELOW £0",
            $"Treasury {notice.Treasury:C0}",
            "Restore the company treasury within six months to avoid receivership.",
            [
                "Issue shares or sell company shares to the public market.",
                "Sell or auction surplus trains and reduce operating costs.",
                "Complete a public contract for an immediate revenue award.",
            ]);
    }

    /// <summary>
    /// Warns the human player about personal arrears. Notices for other players, and notices that
    /// already declare bankruptcy, produce no dialog.
    /// </summary>
    private void ShowPlayerInsolvencyNotice(PlayerInsolvencyNotice notice)
    {
        var player = GetHumanPlayer();
        if (player is null || notice.PlayerId != player.Id) return;
        if (notice.DeclaredBankrupt) return;
        ShowFinancialDistressDialog(
            "Personal Debt Warning",
            player.Name,
            "6 / 12 MONTHS IN ARREARS",
            $"Debt {notice.OutstandingDebt:C0}",
            "Clear the arrears within six months or you will be declared bankrupt.",
            [
                "Sell personal shareholdings or collect dividend income.",
                "Repay the overdue loan from your personal cash.",
                "Company treasuries cannot settle a player's personal debt.",
            ]);
    }

    /// <summary>
    /// Builds a stand-alone warning window. The critical flag switches the colours to danger, the
    /// action heading to "WHAT HAPPENS NOW" and the button text. No field tracks these windows, so
    /// several can be open at once.
    /// </summary>
    private void ShowFinancialDistressDialog(
        string title,
        string subject,
        string cadence,
        string value,
        string consequence,
        IReadOnlyList<string> actions,
        bool critical = false)
    {
        // One size value serves as the minimum size, the initial size and the popup size, so the
        // window always opens at exactly 500 by 390.
        var dialogSize = new Vector2I(500, 390);
        var dialog = new Window
        {
            Title = title,
            MinSize = dialogSize,
            Size = dialogSize,
            Exclusive = false,
            Transient = true,
            Borderless = true,
            Unresizable = true,
        };
        var frame = new PanelContainer();
        frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        frame.AddThemeStyleboxOverride("panel", GameTheme.Panel(
            GameTheme.Surface,
            critical ? GameTheme.Danger : new Color("#C8833D"),
            7,
            2));
        dialog.AddChild(frame);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 22);
        margin.AddThemeConstantOverride("margin_top", 18);
        margin.AddThemeConstantOverride("margin_right", 22);
        margin.AddThemeConstantOverride("margin_bottom", 18);
        frame.AddChild(margin);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 9);
        margin.AddChild(root);

        var eyebrow = new Label { Text = title.ToUpperInvariant() };
        GameTheme.ApplyBodyFont(eyebrow, 12, semibold: true);
        eyebrow.AddThemeColorOverride("font_color", critical ? GameTheme.Danger : new Color("#F0A35B"));
        root.AddChild(eyebrow);

        // Long names stay on one line and are cut off with an ellipsis, so the window keeps its
        // fixed height.
        var subjectLabel = new Label
        {
            Text = subject,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        GameTheme.ApplyBodyFont(subjectLabel, 21, semibold: true);
        subjectLabel.AddThemeColorOverride("font_color", GameTheme.Text);
        root.AddChild(subjectLabel);

        var chips = new HBoxContainer();
        chips.AddThemeConstantOverride("separation", 8);
        root.AddChild(chips);
        // Exactly two chips are drawn, the cadence text and then the value text. ExpandFill makes
        // them share the row equally.
        foreach (var text in new[] { cadence, value })
        {
            var chip = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            chip.AddThemeStyleboxOverride("panel", GameTheme.Panel(
                GameTheme.SurfaceRaised,
                critical ? GameTheme.Danger : new Color("#82552C"),
                4,
                1));
            var chipLabel = new Label
            {
                Text = text,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                CustomMinimumSize = new Vector2(0, 29),
            };
            GameTheme.ApplyBodyFont(chipLabel, 11, semibold: true);
            chipLabel.AddThemeColorOverride("font_color", critical ? new Color("#FF9A8F") : GameTheme.BrassBright);
            chip.AddChild(chipLabel);
            chips.AddChild(chip);
        }

        // The 440-pixel minimum width fits inside the 456 pixels left after the 22-pixel side
        // margins (500 − 44). It gives word wrapping a fixed width to wrap against.
        var consequenceLabel = new Label
        {
            Text = consequence,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(440, 42),
        };
        GameTheme.ApplyLabel(consequenceLabel, muted: false, fontSize: 14);
        root.AddChild(consequenceLabel);

        var actionTitle = new Label { Text = critical ? "WHAT HAPPENS NOW" : "RECOVERY OPTIONS" };
        GameTheme.ApplyBodyFont(actionTitle, 11, semibold: true);
        actionTitle.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        root.AddChild(actionTitle);

        // An empty list leaves the action heading with no rows under it.
        foreach (var action in actions)
        {
            var row = new Label
            {
                Text = "•  " + action,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(440, 0),
            };
            GameTheme.ApplyLabel(row, muted: true, fontSize: 12);
            root.AddChild(row);
        }

        // The expanding filler takes up spare height, which pins the button to the bottom of the
        // window.
        var filler = new Control { SizeFlagsVertical = SizeFlags.ExpandFill };
        root.AddChild(filler);

        var okButton = new Button
        {
            Text = critical ? "View Auction House Later" : "I Understand",
            CustomMinimumSize = new Vector2(170, 36),
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
        };
        GameTheme.ApplyAccentButton(okButton);
        root.AddChild(okButton);
        // Both the button and the close request just free the window. Unlike the auction pop-up,
        // nothing else is chained to closing it.
        okButton.Pressed += () => dialog.QueueFree();
        dialog.CloseRequested += () => dialog.QueueFree();

        AddChild(dialog);
        dialog.PopupCentered(dialogSize);
    }

    /// <summary>
    /// Lists only the destinations with a positive quantity, in the order warehouse, headquarters,
    /// discarded, joined by "; " and ending with a full stop. Example: 40 to a warehouse and 10
    /// discarded gives two parts, "…; ….". When all three are zero or below, the no-storage text is
    /// returned instead.
    /// </summary>
    private static string FormatAuctionFreightDelivery(AuctionLotResult result)
    {
        var destinations = new List<string>();
        if (result.CargoDeliveredToWarehouse > 0)
        {
            destinations.Add(GameLocalization.Format(
                "AUCTION_POPUP_FREIGHT_WAREHOUSE",
                result.CargoDeliveredToWarehouse,
                result.DeliveryWarehouseName ?? GameLocalization.Text("AUCTION_POPUP_SELECTED_WAREHOUSE")));
        }
        if (result.CargoDeliveredToHeadquarters > 0)
        {
            destinations.Add(GameLocalization.Format(
                "AUCTION_POPUP_FREIGHT_HQ",
                result.CargoDeliveredToHeadquarters));
        }
        if (result.CargoDiscarded > 0)
        {
            destinations.Add(GameLocalization.Format(
                "AUCTION_POPUP_FREIGHT_DISCARDED",
                result.CargoDiscarded));
        }
        return destinations.Count == 0
            ? GameLocalization.Text("AUCTION_POPUP_FREIGHT_NO_STORAGE")
            : string.Join("; ", destinations) + ".";
    }

    /// <summary>
    /// Starts a fresh set of reports by overwriting each AI player's text file with a header.
    /// CaptureBaseline is called for every AI player before its file is written. Any exception is
    /// logged and swallowed, and it skips the remaining players.
    /// </summary>
    private void ResetAiDebugReports()
    {
        try
        {
            var directory = GetAiDebugReportDirectory();
            Directory.CreateDirectory(directory);
            foreach (var player in _simulation.State.Players.Where(player => !player.IsHuman))
            {
                AiStrategicEngagement.CaptureBaseline(_simulation, player);
                File.WriteAllText(
                    GetAiDebugReportPath(player),
                    $"ValteBex AI debug report for {player.Name}\n" +
                    $"Scenario: {_simulation.State.ScenarioName}\n" +
                    $"Started: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n\n");
            }
            // The CSV is reset to its header line even when there are no AI players. Only the chat
            // message depends on AI players existing.
            File.WriteAllText(GetAiEngagementCsvPath(), AiStrategicEngagement.CsvHeader + System.Environment.NewLine);
            if (_simulation.State.Players.Any(player => !player.IsHuman))
                AddGameMessage($"AI debug reports: {directory}");
        }
        catch (Exception exception)
        {
            GD.PrintErr("Could not reset AI debug reports: " + exception.Message);
        }
    }

    /// <summary>
    /// Appends the year-end section for each AI player and one CSV row per player to the files
    /// created at reset. If reset never ran, AppendAllText creates the files without their headers.
    /// The year appears only in the error message.
    /// </summary>
    private void WriteAiYearEndReports(int year)
    {
        try
        {
            Directory.CreateDirectory(GetAiDebugReportDirectory());
            foreach (var player in _simulation.State.Players.Where(player => !player.IsHuman))
            {
                var engagement = AiStrategicEngagement.CaptureYearEnd(_simulation, player);
                var report = AiDebugReportBuilder.BuildPlayerYearEndReport(_simulation.State, player, engagement);
                File.AppendAllText(GetAiDebugReportPath(player), report);
                File.AppendAllText(
                    GetAiEngagementCsvPath(),
                    AiStrategicEngagement.ToCsvRow(_simulation.State, player, engagement) + System.Environment.NewLine);
            }
        }
        catch (Exception exception)
        {
            GD.PrintErr($"Could not write AI debug reports for {year}: {exception.Message}");
        }
    }

    private static string GetAiDebugReportDirectory() => ProjectSettings.GlobalizePath("user://debug/ai");

    private static string GetAiDebugReportPath(Player player) =>
        Path.Combine(GetAiDebugReportDirectory(), SanitizeDebugFileName(player.Name) + ".txt");

    private static string GetAiEngagementCsvPath() =>
        Path.Combine(GetAiDebugReportDirectory(), "strategic-engagement.csv");

    /// <summary>
    /// Trims the name, lowercases it and turns every character that is not a letter or digit into
    /// '-'. Example: " Iron Duke " becomes "iron-duke". An empty or all-space name becomes
    /// "ai-player".
    /// </summary>
    private static string SanitizeDebugFileName(string value)
    {
        var sanitised = new string(value.Trim().ToLowerInvariant().Select(ch =>
            char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
        return string.IsNullOrWhiteSpace(sanitised) ? "ai-player" : sanitised;
    }

    /// <summary>
    /// The bell scope flag is true only for AllTrains. With no human player, a null id is passed to
    /// both setters, and the game state is applied last.
    /// </summary>
    private void RefreshWorldPanel()
    {
        _worldView3D.SetTrainBellScope(_trainBellScope == TrainBellScope.AllTrains, GetHumanPlayer()?.Id);
        _worldView3D.SetRequestMarkerPlayer(GetHumanPlayer()?.Id);
        _worldView3D.SetGameState(_simulation.State);
    }
}
