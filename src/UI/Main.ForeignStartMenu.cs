/*
 * Builds the full-screen start menu and the dialogs that open from it: start options, load game,
 * high scores, the journal and the Iron Road abandon confirmation. OpenStartMenu puts a new
 * overlay on top, subscribes a handler to Android's back event, and fills the overlay with action
 * buttons, a two-column grid of secondary buttons and a row of profile play-time panels. Buttons
 * that leave the menu for a game or quit call ReleaseBootAndroidBack before doing their work. The
 * options dialog writes its choices back to the kept toggle fields and to _selectedStartMods. The
 * load-game and high-score windows are kept in fields so a second open replaces the first rather
 * than stacking.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Scores;
using ValteBex.Scenarios;
using ValteBex.Steamworks;
using ValteBex.Trains;
using ValteBex.World;
using StsBackgroundArtwork = ValteBex.UI.StsUi.StsBackgroundArtwork;

namespace ValteBex.UI;
public partial class Main : Control
{
    private void OpenStartMenu()
    {
        // The handler is unsubscribed before it is added again, so reopening the start menu never
        // leaves Android's back event with two handlers. Each button that leaves the menu for a
        // game or quits releases the handler; Load, Options and Credits open over the menu and
        // keep it.
        if (_bootAndroidBackCallback is not null) AndroidLifecycle.OnBackPressed -= _bootAndroidBackCallback;
        // The handler is kept in a field so ReleaseBootAndroidBack can later remove this exact
        // delegate instance.
        _bootAndroidBackCallback = OnBootAndroidBackPressed;
        AndroidLifecycle.OnBackPressed += _bootAndroidBackCallback;

        // Any earlier overlay is queued for freeing so that rebuilding the menu replaces it
        // instead of stacking a second copy.
        _bootOverlay?.QueueFree();

        // The anchors stretch the overlay over the whole parent. MouseFilter Stop keeps clicks
        // from reaching game controls underneath, and ZIndex 100 draws it above them.
        _bootOverlay = new Control { AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Stop, ZIndex = 100 };
        AddChild(_bootOverlay);
        // Non-preview builds always use variant 0. Preview builds draw 0 to 99, and only 0 to 3
        // pick a named image. For example, a draw of 57 falls through to the no-title start
        // screen.
        int menuBackgroundVariant = PreviewModeConfiguration.IsPreviewBuild ? Random.Shared.Next(0, 100) : 0;
        string menuBackgroundArtResourcePath = menuBackgroundVariant == 0
            ? StsBackgroundArtwork.VictoryScreenResourcePath
            : menuBackgroundVariant == 1
                ? "res://Assets/Art/victory5.png"
                : menuBackgroundVariant == 2
                    ? "res://Assets/Art/victory_photo.png"
                    : menuBackgroundVariant == 3
                        ? "res://Assets/Art/StartScreen10.png"
                        : "res://Assets/Art/StartScreenNoTitle.png";
        // Any exception while building the backdrop is reported as a warning only. The rest of the
        // menu is still built, without the backdrop.
        try
        {
            Texture2D backgroundTexture = GD.Load<Texture2D>(menuBackgroundArtResourcePath);
            var startMenuBackdrop = new TextureRect
            {
                Texture = backgroundTexture, AnchorRight = 1, AnchorBottom = 1, OffsetRight = 0, OffsetBottom = 0,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            // The offsets are zeroed again after the preset, so the backdrop's edges sit exactly
            // on the overlay's edges and the cover stretch fills it.
            startMenuBackdrop.SetAnchorsPreset(LayoutPreset.FullRect);
            startMenuBackdrop.OffsetLeft = 0;
            startMenuBackdrop.OffsetTop = 0;
            startMenuBackdrop.OffsetRight = 0;
            startMenuBackdrop.OffsetBottom = 0;
            _bootOverlay.AddChild(startMenuBackdrop);
        }
        catch (Exception ex)
        {
            // A failure here is not fatal, so it is pushed as a warning rather than thrown.
            GD.PushWarning($"Could not load start menu background artwork: {ex.Message}");
        }

        // The centre container only positions the panel and ignores the mouse, so clicks outside
        // the panel fall through to the overlay, which stops them.
        var centre = new CenterContainer
        {
            AnchorRight = 1,
            AnchorBottom = 1,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _bootOverlay.AddChild(centre);

        var menuPanel = new PanelContainer();
        // The width of 470 is a minimum only. The height is 0 so the panel grows with however many
        // buttons are added.
        menuPanel.CustomMinimumSize = new Vector2(470, 0);
        menuPanel.AddThemeStyleboxOverride("panel", StsUi.ActionPanelStyle(true));
        centre.AddChild(menuPanel);
        var menuMargin = new MarginContainer();
        menuMargin.AddThemeConstantOverride("margin_left", 28);
        menuMargin.AddThemeConstantOverride("margin_top", 24);
        menuMargin.AddThemeConstantOverride("margin_right", 28);
        menuMargin.AddThemeConstantOverride("margin_bottom", 24);
        menuPanel.AddChild(menuMargin);
        var menu = new VBoxContainer();
        menu.AddThemeConstantOverride("separation", 18);
        menu.Alignment = BoxContainer.AlignmentMode.Center;
        menuMargin.AddChild(menu);
        menu.AddChild(new Control { CustomMinimumSize = new Vector2(0, 48) });

        var actions = new VBoxContainer();
        // When the experimental overworld button is added there is one more entry, so the gap
        // shrinks from 18 to 12.
        actions.AddThemeConstantOverride("separation", PreviewModeConfiguration.ShowExperimentalMenus ? 12 : 18);
        actions.Alignment = BoxContainer.AlignmentMode.Center;
        menu.AddChild(actions);
        // The autosave is offered for resuming only while no Iron Road overworld completion is
        // recorded.
        bool hasResumeSave = SandboxSaveService.HasSave("autosave") && !SandboxSaveService.HasIronRoadOverworldCompletion;
        // The Iron Road continue option depends on the legacy run directory existing on disk, not
        // on the autosave.
        bool showsIronRoadContinue = Directory.Exists(IronRoadCampaignRunStore.LegacyRunDirectory) &&
            !SandboxSaveService.HasIronRoadOverworldCompletion;
        // This is an else-if, so when the Iron Road continue is shown the plain resume button is
        // never added, even if an autosave exists.
        if (showsIronRoadContinue)
        {
            AddStartMenuButton(actions, GameLocalization.Text("START_CONTINUE_IRON_ROAD"), () =>
            {
                // The back handler is released before leaving the menu, so Android's back no
                // longer triggers the boot menu's handler during play.
                ReleaseBootAndroidBack();
                ContinueLegacyIronRoadCampaign();
            }, "Resume ValteBex, the Iron Road Challenge campaign.");
            AddStartMenuButton(actions, GameLocalization.Text("START_ABANDON_IRON_ROAD"), () =>
            {
                // Abandoning opens a confirmation dialog over the menu and does not release the
                // back handler. The menu stays in place until that dialog reloads the scene.
                OpenIronRoadIntentionalForfeitDialog();
            }, "Discard your Iron Road Challenge campaign save and start again. Scores already saved on Steam stay on the leaderboard. Only shown after you have visited this city at least once.", destructive: true);
        }
        else if (hasResumeSave)
        {
            AddStartMenuButton(actions, GameLocalization.Text("START_RESUME_GAME"), () =>
            {
                ReleaseBootAndroidBack();
                // The run is recorded only if the autosave loads and setup data exists. LoadGame
                // runs either way.
                if (SandboxSaveService.TryLoad("autosave", out var resumeState) && SetupData is { } currentSetup)
                    SandboxSaveService.RememberSuccessfulScoreRun(resumeState, currentSetup);
                LoadGame();
            }, "Continue the scenario campaign from the autosave.");
        }

        AddStartMenuButton(actions, GameLocalization.Text("START_SCENARIO_CAMPAIGN"), () =>
        {
            ReleaseBootAndroidBack();
            // The autosave is deleted only when at least one manual save is complete and
            // compatible. With no such save, the autosave is left in place before the game starts.
            if (Array.Exists(
                    SandboxSaveService.ListManualSaves(),
                    save => save.HasCompleteSetup && SandboxSaveService.IsCompatible(save)))
            {
                SandboxSaveService.TryDelete("autosave");
            }

            // The final two arguments are the large and destructive flags of AddStartMenuButton.
            // They are both true exactly when the Iron Road continue option is shown.
            AcceptHardGame(LoadGame);
        }, GameLocalization.Text("START_SCENARIO_CAMPAIGN_HINT"), showsIronRoadContinue, showsIronRoadContinue);
        AddStartMenuButton(actions, GameLocalization.Text("START_IRON_ROAD_CLASSIC"), () =>
        {
            ReleaseBootAndroidBack();
            // Unlike the scenario campaign, the classic Iron Road start always discards the
            // autosave first.
            SandboxSaveService.TryDelete("autosave");
            AcceptHardGame(LoadClassicIronRoadCampaign);
        }, GameLocalization.Text("START_IRON_ROAD_CLASSIC_HINT"));
        // This button exists only when experimental menus are enabled, which is also the condition
        // that tightens the spacing above.
        if (PreviewModeConfiguration.ShowExperimentalMenus)
        {
            AddStartMenuButton(actions, GameLocalization.Text("START_IRON_ROAD_OVERWORLD"), () =>
            {
                ReleaseBootAndroidBack();
                SandboxSaveService.TryDelete("autosave");
                AcceptHardGame(LoadIronRoadOverworldCampaign);
            }, GameLocalization.Text("START_IRON_ROAD_OVERWORLD_HINT"));
        }

        menu.AddChild(new Control { CustomMinimumSize = new Vector2(0, 48) });

        // Secondary actions sit in a two-column grid, so buttons fill left to right and then wrap
        // to the next row.
        var secondaryActions = new GridContainer();
        secondaryActions.Columns = 2;
        secondaryActions.AddThemeConstantOverride("h_separation", 10);
        secondaryActions.AddThemeConstantOverride("v_separation", 10);
        secondaryActions.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        menu.AddChild(secondaryActions);
        AddStartMenuButton(secondaryActions, GameLocalization.Text("START_LOAD_GAME"), () =>
        {
            // Load, Options and Credits open over the menu, so they leave the back handler
            // subscribed.
            OpenLoadGame();
        });
        AddStartMenuButton(secondaryActions, GameLocalization.Text("START_OPTIONS"), () =>
        {
            OpenStartOptions();
        });
        AddStartMenuButton(actions, GameLocalization.Text("START_CREDITS"), () =>
        {
            CreditsMenu.Open(this);
        });
        var exitButton = AddStartMenuButton(secondaryActions, GameLocalization.Text("START_EXIT"), () =>
        {
            ReleaseBootAndroidBack();
            // The back handler is released before quitting, so no handler is left on the Android
            // event while the tree shuts down.
            GetTree().Quit();
        });
        // The exit button expands to fill its grid cell horizontally.
        exitButton.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // An odd number of grid children leaves the last row half filled. The spacer takes the
        // empty cell so the row keeps its height and alignment.
        if (secondaryActions.GetChildCount() % 2 == 1)
        {
            var spacer = new Control { CustomMinimumSize = new Vector2(0, 48) };
            secondaryActions.AddChild(spacer);
        }

        // The play-time panels are added last, so they appear below the buttons.
        AddStartMenuProfileClocks(menu);
    }

    /// <summary>
    /// Calling this twice is harmless: after the first call the field is null, so the second call
    /// unsubscribes nothing.
    /// </summary>
    private void ReleaseBootAndroidBack()
    {
        if (_bootAndroidBackCallback is not null) AndroidLifecycle.OnBackPressed -= _bootAndroidBackCallback;
        _bootAndroidBackCallback = null;
    }

    private void AddStartMenuProfileClocks(VBoxContainer menu)
    {
        // The profile is read once when the menu is built. The displayed times do not update while
        // the menu stays open.
        var profile = GetPlayerProfileProgress();
        // Each entry is a tuple of label, formatted value and tooltip. Adding an entry adds one
        // more panel and one more grid column.
        var metrics = new[]
        {
            (
                GameLocalization.Text("START_SECONDS_PLAYED"),
                FormatPlayedDuration(profile.SecondsPlayed),
                "Total time spent with this player profile, accumulated across all saves and Iron Road campaigns."
            ),
            (
                GameLocalization.Text("START_IRON_ROAD_SECONDS"),
                FormatPlayedDuration(profile.IronRoadSecondsPlayed),
                "Total time spent inside Iron Road Challenge campaigns for this player profile."
            ),
        };
        // The grid gets one column per metric, and the minimum width of 640 lets it extend wider
        // than the 470-pixel menu panel minimum.
        var row = new GridContainer
        {
            Columns = metrics.Length,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(640.0f, 78.0f),
        };
        row.AddThemeConstantOverride("h_separation", 10);
        row.AddThemeConstantOverride("v_separation", 10);
        menu.AddChild(row);

        // This first panel shows the journal icon and the profile name with its portrait id. It
        // has no tooltip, unlike the metric panels that follow.
        var caption = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        caption.AddThemeStyleboxOverride("panel", StsUi.ActionPanelStyle(false));
        row.AddChild(caption);
        var layout = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        layout.AddThemeConstantOverride("separation", 6);
        caption.AddChild(layout);
        var icon = CreateIcon("res://Assets/Art/UI/Icons/ic_journal.svg", TextMuted);
        icon.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        layout.AddChild(icon);
        var profileLabel = new Label(){Text = $"{profile.Name}  ·  Portrait {profile.PortraitId}", AutowrapMode = TextServer.AutowrapMode.WordSmart, HorizontalAlignment = HorizontalAlignment.Center};
        profileLabel.AddThemeColorOverride("font_color", TextMuted);
        layout.AddChild(profileLabel);

        foreach ((string labelText, string value, string tooltipText) in metrics)
        {
            // MouseFilter Stop is set so the panel receives hover and can show its tooltip.
            var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, TooltipText = tooltipText };
            panel.AddThemeStyleboxOverride("panel", StsUi.ActionPanelStyle(false));
            row.AddChild(panel);
            var content = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            content.AddThemeConstantOverride("separation", 8);
            panel.AddChild(content);
            var valueLabel = new Label { Text = value, HorizontalAlignment = HorizontalAlignment.Center, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            // The value is drawn large in bright brass, and the muted caption sits under it.
            valueLabel.AddThemeFontSizeOverride("font_size", 34);
            valueLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            content.AddChild(valueLabel);
            var label = new Label { Text = labelText, HorizontalAlignment = HorizontalAlignment.Center, SizeFlagsHorizontal = SizeFlags.ExpandFill, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            label.AddThemeColorOverride("font_color", TextMuted);
            content.AddChild(label);
        }
    }

    /// <summary>
    /// The time is split into hours, minutes and seconds, and hours do not wrap at 24. For example,
    /// 3725 gives "01:02:05" and 370000 gives "102:46:40".
    /// </summary>
    private static string FormatPlayedDuration(long seconds)
    {
        // A negative input is clamped to zero, so the result is never negative and reads
        // "00:00:00".
        seconds = Math.Max(0, seconds);
        long minutes = seconds / 60;
        long hours = minutes / 60;
        minutes %= 60;
        long remainingSeconds = seconds % 60;
        return $"{hours:00}:{minutes:00}:{remainingSeconds:00}";
    }

    /// <summary>
    /// The returned button lets callers adjust layout afterwards, as the exit button does.
    /// </summary>
    private static Button AddStartMenuButton(Control parent, string text, Action action, string tooltip = null, bool large = false, bool destructive = false)
    {
        // The second argument is true only for the first button added to a given parent container.
        var button = parent.AddBrassButton(text, parent.GetChildCount() == 0, large, destructive);
        // FocusMode All lets keyboard and gamepad navigation reach the button as well as the
        // mouse.
        button.FocusMode = FocusModeEnum.All;
        // A null or blank tooltip leaves the button without one instead of showing an empty box.
        if (!string.IsNullOrWhiteSpace(tooltip))
        {
            button.TooltipText = tooltip;
        }
        // The action is attached directly to Pressed, so it runs once per press and is never
        // detached here.
        button.Pressed += action;
        return button;
    }

    private void OpenIronRoadIntentionalForfeitDialog()
    {
        // The variable is declared before it is assigned so the button lambdas built below can
        // capture it.
        RailConfirmationDialog dialog = null;
        dialog = new RailConfirmationDialog(
            "Abandon Iron Road Challenge?",
            "Clear the saved Iron Road Challenge campaign for this save slot and start again from the beginning?\n\nScores already saved on Steam remain on the leaderboard.\n\nThe only remaining option is intentional forfeit censure.")
            .OnConfirmed(() =>
            {
                // The delete also clears the recorded Iron Road completion, which is what hides or
                // shows the resume and continue options on the next menu.
                if (SandboxSaveService.TryDelete("autosave", clearIronRoadCompletion: true))
                {
                    GetTree().ReloadCurrentScene();
                    return;
                }

                // The scene is reloaded whether or not the delete reports success, so the start
                // menu is rebuilt from whatever is on disk.
                GetTree().ReloadCurrentScene();
            });
        // Cancel only frees the dialog. Abandon goes through ConfirmAndClose.
        dialog.AddChild(dialog.CreateActionPanel("A destructive reset. Return without changes, or proceed only if this campaign is truly finished.",
            dialog.CreateActionButton("Cancel", () => dialog.QueueFree()),
            RailConfirmationDialog.CreateDestructiveActionButton("Abandon Campaign", () => dialog.ConfirmAndClose())));
        AddChild(dialog);
        // The dialog pops up centred at a fixed size of 520 by 224.
        dialog.PopupCentered(new Vector2I(520, 224));
    }

    /// <summary>
    /// Each call builds a new, unstored window. The settings live in the kept toggle fields and
    /// _selectedStartMods, not in the window.
    /// </summary>
    private void OpenStartOptions()
    {
        var dialog = new Window
        {
            Title = GameLocalization.Text("START_OPTIONS"),
            Size = new Vector2I(1040, 680),
            Unresizable = false,
            Exclusive = true,
            Transient = true
        };
        // The window uses the same modal frame style as the other dialogs in this file.
        dialog.AddThemeStyleboxOverride("panel", StsUi.ModalFrameStyle());

        var root = new MarginContainer();
        root.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        root.SizeFlagsVertical = SizeFlags.ExpandFill;
        root.AddThemeConstantOverride("margin_left", 26);
        root.AddThemeConstantOverride("margin_top", 24);
        root.AddThemeConstantOverride("margin_right", 26);
        root.AddThemeConstantOverride("margin_bottom", 24);
        dialog.AddChild(root);

        var scroll = new ScrollContainer();
        scroll.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        // Horizontal scrolling is disabled so long descriptions wrap instead of widening the
        // content.
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        root.AddChild(scroll);
        var options = new VBoxContainer();
        options.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        options.SizeFlagsVertical = SizeFlags.ExpandFill;
        options.AddThemeConstantOverride("separation", 12);
        scroll.AddChild(options);

        var titleLabel = new Label
        {
            Text = GameLocalization.Text("START_OPTIONS"),
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        GameTheme.ApplyLabel(titleLabel, true, 22);
        options.AddChild(titleLabel);

        // This local helper builds one option card, appends it to the options list and returns it.
        // Call order therefore sets the order of the cards.
        PanelContainer AddStartToggle(CheckBox toggle, string description, string iconPath, bool accented)
        {
            var panel = CreateStartOptionPanel();
            panel.CustomMinimumSize = new Vector2(0, 130);
            if (accented)
            {
                // Accented cards swap the default panel for a dark fill with a brass border. Their
                // text and icon are also brighter than on plain cards.
                panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#16160D", 0.96f), new Color(GameTheme.Brass, 0.88f), 6, 2));
            }
            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 12);
            margin.AddThemeConstantOverride("margin_top", 11);
            margin.AddThemeConstantOverride("margin_right", 12);
            margin.AddThemeConstantOverride("margin_bottom", 11);
            panel.AddChild(margin);
            var content = new HBoxContainer();
            content.AddThemeConstantOverride("separation", 11);
            margin.AddChild(content);

            var labels = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            labels.AddThemeConstantOverride("separation", 4);
            content.AddChild(labels);
            var toggleRow = new HBoxContainer();
            toggleRow.AddThemeConstantOverride("separation", 8);
            labels.AddChild(toggleRow);
            toggle.AddThemeColorOverride("font_color", accented ? GameTheme.BrassBright : GameTheme.Text);
            GameTheme.ApplyBodyFont(toggle, 15, semibold: true);
            toggleRow.AddChild(toggle);
            var described = new Label { Text = description, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            GameTheme.ApplyLabel(described, true, 12);
            labels.AddChild(described);

            // The icon is fixed at 48 by 48 and centred with its aspect kept. It ignores the mouse
            // so hovers go to the card.
            var icon = new TextureRect
            {
                Texture = GD.Load<Texture2D>(iconPath),
                CustomMinimumSize = new Vector2(48, 48),
                SizeFlagsVertical = SizeFlags.ShrinkBegin,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                Modulate = new Color(1, 1, 1, accented ? 0.82f : 0.6f),
                MouseFilter = MouseFilterEnum.Ignore
            };
            content.AddChild(icon);
            options.AddChild(panel);
            return panel;
        }

        // Each open builds fresh toggles that mirror the kept ones, since the kept toggles cannot
        // be added to a second dialog.
        var auctionToggle = new CheckBox { Text = _startCompanyAuctionToggle.Text, TooltipText = _startCompanyAuctionToggle.TooltipText, ButtonPressed = _startCompanyAuctionToggle.ButtonPressed };
        // The auction card is the accented one, so it stands out above the advisor card.
        AddStartToggle(
            auctionToggle,
            GameLocalization.Text("GAME_SETUP_COMPANY_AUCTION_HINT"),
            "res://Assets/Art/Icons/auctions.svg",
            accented: true);
        // This handler writes the new state back to the kept toggle. The auction choice is read
        // later from that control.
        auctionToggle.Toggled += pressed => _startCompanyAuctionToggle.ButtonPressed = pressed;

        // Like the auction toggle, this toggle is a copy of the kept field, and it starts with
        // that field's pressed state.
        var advisorToggle = new CheckBox { Text = _startAdvisorModeToggle.Text, TooltipText = _startAdvisorModeToggle.TooltipText, ButtonPressed = _startAdvisorModeToggle.ButtonPressed };
        AddStartToggle(
            advisorToggle,
            GameLocalization.Text("GAME_SETUP_ADVISOR_MODE_HINT"),
            "res://Assets/Art/cnw_logo.png",
            accented: false);
        // Besides writing back the state, a change here calls UpdateStartModeControls so controls
        // that depend on advisor mode follow the new setting.
        advisorToggle.Toggled += pressed =>
        {
            _startAdvisorModeToggle.ButtonPressed = pressed;
            UpdateStartModeControls();
        };

        // A group with no mods of its role adds nothing, so either heading may be absent.
        AddStartModGroup(options, "Challenge mods: these change the sandbox", ModReferenceRole.Challenge);
        AddStartModGroup(options, "Patch-up content: historical and thematic additions", ModReferenceRole.PatchUp);

        // The Done button only closes the window. Choices were already written back as each toggle
        // changed.
        var actions = dialog.CreateActionPanel(null, dialog.CreateActionButton(GameLocalization.Text("GAME_SETUP_DONE"), () => dialog.ConfirmAndClose()));
        actions.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        root.AddChild(actions);

        // The window must be in the tree before PopupCentered can show it.
        AddChild(dialog);
        dialog.PopupCentered();
    }

    private void AddStartModGroup(VBoxContainer parent, string title, ModReferenceRole role)
    {
        // Mods are filtered to the requested role and ordered by name, ignoring case, so the grid
        // order is stable between opens.
        var mods = ScenarioMods.All.Where(m => m.Role == role).OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        // An empty group returns before any heading is added.
        if (!mods.Any())
        {
            return;
        }

        var section = new VBoxContainer();
        section.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        section.AddThemeConstantOverride("separation", 10);
        parent.AddChild(section);
        var heading = new Label
        {
            Text = title,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        GameTheme.ApplyLabel(heading, true, 17);
        section.AddChild(heading);

        // With three columns, five mods fill one row of three and a second row of two.
        var buttonRows = new GridContainer
        {
            Columns = 3,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        buttonRows.AddThemeConstantOverride("h_separation", 12);
        buttonRows.AddThemeConstantOverride("v_separation", 12);
        section.AddChild(buttonRows);

        foreach (var mod in mods)
        {
            var button = new CheckButton
            {
                Text = mod.Name,
                TooltipText = ModButtonTooltip(mod),
                ButtonPressed = _selectedStartMods.Contains(mod.Id),
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            GameTheme.ApplyBodyFont(button, 15);
            button.AddThemeColorOverride("font_color", GameTheme.Text);
            // Toggling adds or removes the id and then calls Refresh, so the rest of the screen
            // reacts at once rather than when the dialog closes.
            button.Toggled += pressed =>
            {
                if (pressed)
                {
                    _selectedStartMods.Add(mod.Id);
                }
                else
                {
                    _selectedStartMods.Remove(mod.Id);
                }

                Refresh();
            };
            buttonRows.AddChild(button);
        }
    }

    private void OpenScoreHistory()
    {
        // Both preferences stay null, so the panel opens with all modes and all scenarios
        // selected.
        OpenHighScoresPanel();
    }

    private void OpenLoadGame()
    {
        // A previous load window is freed first so only one is open. The field always points at
        // the newest window.
        _loadGameDialog?.QueueFree();
        _loadGameDialog = new Window
        {
            Title = GameLocalization.Text("SAVE_LOAD_TITLE"),
            Size = new Vector2I(900, 560),
            Exclusive = true,
            Transient = true,
            Unfocusable = false,
            MinSize = new Vector2I(720, 430)
        };
        _loadGameDialog.AddThemeStyleboxOverride("panel", StsUi.ModalFrameStyle());
        AddChild(_loadGameDialog);
        // The content is filled before the popup so the window shows the save list from its first
        // frame.
        RefreshLoadGameDialog();
        _loadGameDialog.PopupCentered(new Vector2I(900, 560));
    }

    /// <summary>
    /// This rebuilds the window's whole content from the current list of manual saves. It does
    /// nothing once the field is null.
    /// </summary>
    private void RefreshLoadGameDialog()
    {
        if (_loadGameDialog == null)
        {
            return;
        }

        // The existing children are queued for freeing before new ones are added, so a refresh
        // replaces the content instead of appending to it.
        foreach (var child in _loadGameDialog.GetChildren())
        {
            child.QueueFree();
        }

        var root = new MarginContainer();
        root.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        root.SizeFlagsVertical = SizeFlags.ExpandFill;
        root.AddThemeConstantOverride("margin_left", 28);
        root.AddThemeConstantOverride("margin_top", 24);
        root.AddThemeConstantOverride("margin_right", 28);
        root.AddThemeConstantOverride("margin_bottom", 24);
        _loadGameDialog.AddChild(root);

        var content = new VBoxContainer();
        content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        content.SizeFlagsVertical = SizeFlags.ExpandFill;
        content.AddThemeConstantOverride("separation", 12);
        root.AddChild(content);

        var header = new Label
        {
            Text = GameLocalization.Text("SAVE_LOAD_HEADER"),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        GameTheme.ApplyLabel(header, true, 18);
        content.AddChild(header);

        var scroll = new ScrollContainer();
        scroll.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        content.AddChild(scroll);
        var rows = new VBoxContainer();
        rows.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        rows.AddThemeConstantOverride("separation", 7);
        scroll.AddChild(rows);

        var saves = SandboxSaveService.ListManualSaves();
        // With no saves, an explanatory label is shown instead. The close button is still added
        // below.
        if (saves.Length == 0)
        {
            var empty = new Label
            {
                Text = GameLocalization.Text("SAVE_LOAD_EMPTY"),
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            GameTheme.ApplyLabel(empty);
            rows.AddChild(empty);
        }

        // Incomplete or incompatible saves are still listed but disabled. Their tooltip still
        // describes them.
        foreach (var save in saves)
        {
            var button = new Button
            {
                Text = save.DisplayName,
                CustomMinimumSize = new Vector2(0, 52),
                Disabled = !save.HasCompleteSetup || !SandboxSaveService.IsCompatible(save),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                TooltipText = GetSaveLoadTooltip(save),
                FocusMode = FocusModeEnum.All
            };
            GameTheme.ApplyButtonTheme(button, secondary: true);
            GameTheme.ApplyBodyFont(button, 16);
            // Each lambda captures its own save from the loop variable, so every button loads the
            // save shown on it.
            button.Pressed += () => LoadManualSave(save);
            rows.AddChild(button);
        }

        var actions = new HBoxContainer();
        actions.Alignment = BoxContainer.AlignmentMode.Center;
        actions.AddThemeConstantOverride("separation", 10);
        content.AddChild(actions);
        // The close button is added after the list, so it sits under the scroll area.
        actions.AddChild(CreateControlledMenuButton(GameLocalization.Text("SAVE_LOAD_CLOSE"), () => _loadGameDialog.ConfirmAndClose()));
    }

    private static string GetSaveLoadTooltip(SandboxSaveCatalogEntry save)
    {
        // The first four lines are always present. The notes line and the ready line are optional,
        // so a tooltip has four to six lines.
        var lines = new List<string>(5)
        {
            GameLocalization.Text("SAVE_LOAD_HOVER_TITLE"),
            GameLocalization.Format("SAVE_LOAD_HOVER_SCENARIO", GameLocalization.Key(save.Scenario)),
            GameLocalization.Format("SAVE_LOAD_HOVER_PRESIDENT", save.PlayerName ?? GameLocalization.Text("SAVE_LOAD_UNKNOWN_ROAD")),
            GameLocalization.Format("SAVE_LOAD_HOVER_HISTORY", FormatBestScoreForSave(save))
        };
        if (!string.IsNullOrWhiteSpace(save.Description))
        {
            lines.Add(GameLocalization.Format("SAVE_LOAD_HOVER_NOTES", save.Description));
        }

        // The ready line appears only for complete, compatible saves outside the autosave slot.
        if (save.HasCompleteSetup && save.Slot != "autosave" && SandboxSaveService.IsCompatible(save))
        {
            lines.Add(GameLocalization.Text("SAVE_LOAD_HOVER_READY"));
        }

        // The lines are joined with newlines, so the tooltip shows them as separate rows.
        return string.Join("\n", lines);
    }

    private void OpenJournal()
    {
        var dialog = new Window
        {
            Title = GameLocalization.Text("STATS_TITLE"),
            Size = BottomSafeWindowSize(1040, 760),
            Unresizable = false,
            Exclusive = true,
            Transient = true
        };
        dialog.AddThemeStyleboxOverride("panel", StsUi.ModalFrameStyle());
        // The statistics text is BBCode, and scrolling is left to the label because FitContent is
        // off.
        var content = new RichTextLabel
        {
            FitContent = false,
            ScrollActive = true,
            BbcodeEnabled = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            Text = FormatStatisticsForPlayer()
        };
        GameTheme.ApplyLabel(content);
        // The tap guard is applied before the content is added to the dialog.
        EnforceBottomTapGuard(dialog);
        dialog.AddChild(CreateModalContent(content, new[] {
            dialog.CreateActionButton(GameLocalization.Text("NEWS_VIEW_CONTACTS"), () => {
                // The journal is freed before the contracts panel opens. The player id is passed
                // as null when there is no human player.
                dialog.QueueFree();
                _publicContractsPanel.Open(_simulation.State, GetHumanPlayer()?.Id);
            }),
            dialog.CreateActionButton(GameLocalization.Text("STATS_CLOSE"), () => dialog.ConfirmAndClose())
        }));
        AddChild(dialog);
        dialog.PopupCentered();
    }

    private void UpdateBestScoreDisplay()
    {
        // The label shows the best entry from the score history, or the no-score text when the
        // history has none.
        _bestScoreLabel.Text = GameLocalization.Format(
            "SCORE_BEST_FORMAT",
            FormatBestScoreForHud(_scoreHistory.Best));
    }

    private string FormatBestScoreForHud(GameScoreEntry score)
    {
        if (score is null)
        {
            return GameLocalization.Text("SCORE_BEST_NONE");
        }

        // N0 adds group separators and drops decimals, so 1234567 shows as "1,234,567" under an
        // English culture. The mode is shown as stored, while the scenario goes through
        // LocalizeUiText.
        return $"{score.Score:N0} ({score.Mode} / {LocalizeUiText(score.Scenario)})";
    }

    /// <summary>
    /// Opens a tabbed view of the high scores: the current profile, all profiles
    /// and the global leaderboard, filtered by game mode and scenario.
    /// <paramref name="preferredSaveSlot"/> pre-selects the mode of that save's score
    /// and <paramref name="preferredScenario"/> pre-selects the scenario filter.
    /// </summary>
    private void OpenHighScoresPanel(string preferredSaveSlot = null, string preferredScenario = null)
    {
        // A stale panel is freed only while the Godot object still exists. The validity check
        // guards against a reference that was already freed.
        if (_highScoresPanel is not null && GodotObject.IsInstanceValid(_highScoresPanel))
        {
            _highScoresPanel.QueueFree();
        }

        // If no score matches the preferred slot, the mode filter is null. That matches the null
        // first entry of the mode list below and so selects all modes.
        _preferredScoreModeFilter = ScoreNode(ValteBex.Scores.HighScoreBoard.Find(_scoreHistory.Scores, preferredSaveSlot))?.Mode;

        var window = new Window
        {
            Title = GameLocalization.Text("HIGH_SCORES_TITLE"),
            Size = BottomSafeWindowSize(1100, 820),
            Exclusive = true,
            Transient = true,
            Unfocusable = false,
            MinSize = new Vector2I(900, 600)
        };
        _highScoresPanel = window;
        window.AddThemeStyleboxOverride("panel", StsUi.ModalFrameStyle());
        // The mode values list and the mode dropdown items are built in the same order: null for
        // all modes, the official modes, then Iron Road. Index i in one must mean item i in the
        // other.
        var modeValues = new List<string> { null };
        foreach (var officialMode in ValteBex.Setup.SetupControlOptions.Modes)
        {
            modeValues.Add(officialMode.Id);
        }
        modeValues.Add("Iron Road");

        var modeSelect = new OptionButton();
        modeSelect.AddItem(GameLocalization.Text("HIGH_SCORES_ALL_GAME_MODES"));
        foreach (var officialMode in ValteBex.Setup.SetupControlOptions.Modes)
        {
            modeSelect.AddItem(GameLocalization.Text(officialMode.DisplayNameLocalizationKey));
        }
        modeSelect.AddItem(GameLocalization.Text("HIGH_SCORES_IRON_ROAD_MODE"));
        // The comparison ignores case, and null equals null, so a missing preference lands on the
        // all-modes entry at index 0.
        int preferredModeIndex = modeValues.FindIndex(mode => string.Equals(mode, _preferredScoreModeFilter, StringComparison.OrdinalIgnoreCase));
        modeSelect.Select(preferredModeIndex >= 0 ? preferredModeIndex : 0);

        // The scenario values list holds the same lockstep pairing with scenarioSelect, starting
        // with null for all scenarios. It is rebuilt by RefreshScenarioOptions.
        var scenarioValues = new List<string> { null };
        var scenarioSelect = new OptionButton();
        var tabs = new TabContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };

        // Adding a tab and setting its title at the last index keeps each title paired with the
        // tab just added.
        void Tab(Control tab, string title)
        {
            tabs.AddChild(tab);
            tabs.SetTabTitle(tabs.GetTabCount() - 1, title);
        }

        void RefreshScores()
        {
            // The current tab index is saved before the tabs are rebuilt, so the user stays on the
            // same tab after a filter changes.
            int currentTab = tabs.CurrentTab;
            foreach (var child in tabs.GetChildren())
            {
                // The old tabs are removed at once, not just queued for freeing. Otherwise they
                // would still count in GetTabCount and the new titles would be set at the wrong
                // indices.
                tabs.RemoveChild(child);
                child.QueueFree();
            }

            // Selected can be -1 when nothing is chosen, and the clamp maps that to index 0, the
            // all-modes entry.
            string selectedMode = modeValues[Math.Clamp(modeSelect.Selected, 0, modeValues.Count - 1)];
            string selectedScenario = scenarioValues[Math.Clamp(scenarioSelect.Selected, 0, scenarioValues.Count - 1)];

            Tab(BuildLocalScoresTab(false, selectedMode, selectedScenario), "Current Profile");
            Tab(BuildLocalScoresTab(true, selectedMode, selectedScenario), "All Profiles");
            Tab(BuildGlobalScoresTab(selectedMode, selectedScenario), "Global");
            // The tab index is clamped in case the saved index is out of range, such as -1.
            tabs.CurrentTab = Math.Clamp(currentTab, 0, tabs.GetTabCount() - 1);
        }

        void RefreshScenarioOptions(string preferredScenario)
        {
            scenarioSelect.Clear();
            scenarioValues.Clear();
            scenarioValues.Add(null);
            var selectedMode = modeValues[Math.Clamp(modeSelect.Selected, 0, modeValues.Count - 1)];
            // Iron Road scores have no scenario filter, so the dropdown shows one fixed entry and
            // is disabled. The scenario values list stays as just null.
            if (string.Equals(selectedMode, "Iron Road", StringComparison.OrdinalIgnoreCase))
            {
                scenarioSelect.AddItem(GameLocalization.Text("HIGH_SCORES_ALL_IRON_ROAD_RUNS"), -1);
                scenarioSelect.Disabled = true;
                scenarioSelect.Select(0);
                return;
            }

            scenarioSelect.Disabled = false;

            // Scenarios come from the score history for the selected mode, skipping blanks, with
            // case-insensitive duplicates merged and the result sorted. For example, "Alpha",
            // "alpha" and "Beta" give the entries Alpha and Beta.
            scenarioValues.AddRange(_scoreHistory.Scores
                .Where(score => selectedMode is null || string.Equals(score.Mode, selectedMode, StringComparison.OrdinalIgnoreCase))
                .Select(score => score.Scenario)
                .Where(scenario => !string.IsNullOrWhiteSpace(scenario))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(scenario => scenario, StringComparer.OrdinalIgnoreCase));

            // The all-scenarios item is added first so its index 0 matches the null first entry of
            // scenarioValues.
            scenarioSelect.AddItem("All games / scenarios", -1);
            foreach (var scenario in scenarioValues.Skip(1))
            {
                scenarioSelect.AddItem(scenario, -1);
            }

            // A preferred scenario missing from this mode's list falls back to index 0, all
            // scenarios.
            int selectedScenarioIndex = scenarioValues.FindIndex(scenario =>
                string.Equals(scenario, preferredScenario, StringComparison.OrdinalIgnoreCase));
            scenarioSelect.Select(selectedScenarioIndex >= 0 ? selectedScenarioIndex : 0);
        }

        modeSelect.ItemSelected += _ =>
        {
            // Changing mode resets the scenario filter to all, because the old scenario may not
            // exist in the new mode's list.
            RefreshScenarioOptions(null);
            RefreshScores();
        };
        scenarioSelect.ItemSelected += _ => RefreshScores();
        // The scenario options are built before the first score refresh, so the preferred scenario
        // is already selected when the tabs are filled.
        RefreshScenarioOptions(preferredScenario);
        RefreshScores();

        var filters = new HBoxContainer();
        filters.AddThemeConstantOverride("separation", 10);
        filters.AddChild(modeSelect);
        filters.AddChild(scenarioSelect);
        var body = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        body.AddThemeConstantOverride("separation", 10);
        body.AddChild(filters);
        body.AddChild(tabs);

        var actions = window.CreateActionPanel(null, window.CreateActionButton(GameLocalization.Text("HIGH_SCORES_CLOSE"), () =>
        {
            // The field is cleared along with freeing the window, so the next open does not try to
            // free it again.
            window.QueueFree();
            _highScoresPanel = null;
        }));

        // The window content is built only after the tabs are filled, so the panel shows scores as
        // soon as it pops up.
        window.AddChild(CreateModalContent(body, actions));
        AddChild(window);
        window.PopupCentered();
    }

    /// <summary>
    /// OpenStartOptions reads this toggle's Text, TooltipText and state, so it must be set before
    /// the options dialog opens. The options dialog writes the user's auction choice back into it.
    /// </summary>
    private CheckBox _startCompanyAuctionToggle;
    /// <summary>
    /// Like the auction toggle, this must exist before the options dialog opens. The options dialog
    /// writes advisor mode back into it, then calls UpdateStartModeControls.
    /// </summary>
    private CheckBox _startAdvisorModeToggle;
}
