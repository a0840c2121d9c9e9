/*
 * Builds the campaign HUD pieces and the modal scenario briefing shown before play starts.
 * Starting a campaign node clears the per-node outcome state, tears down the campaign map and
 * hands the node's scenario world to StartConfiguredGame. ShowScenarioBriefing first frees any
 * earlier briefing at once, then builds a full-screen overlay named "ScenarioBriefingOverlay"
 * whose text is read mostly from the running simulation state. ClearScenarioBriefingOverlay finds
 * that overlay by name when it is not handed one, so the name links the two methods. The smaller
 * static helpers turn campaign enums into labels and colours and build reusable stat tiles, cards
 * and button frames.
 */
using Godot;
using ValteBex.Core;
using ValteBex.Campaign;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Scenarios;
using System;
using System.Linq;

namespace ValteBex.UI
{
    public partial class Main
    {
        /// <summary>
        /// Does nothing unless a campaign run exists. The node is selected first so its scenario
        /// can be loaded, and the advisor mode follows whether the run is guided.
        /// </summary>
        private void StartCampaignNode(string nodeId)
        {
            if (_campaignRun == null)
                return;
            var node = _campaignRun.SelectNode(nodeId);
            // The recorded flag and the banked amount are reset before the new game starts, so a
            // result from the previous node cannot be counted against this one.
            _campaignNodeOutcomeRecorded = false;
            _lastCampaignBanked = 0m;
            HideCampaignMap();
            StartConfiguredGame(
                LoadScenarioWorld(node.Scenario, node),
                _campaignPlayerName,
                WithAdvisorMode(node.Scenario, _campaignRun.IsGuided),
                true,
                _campaignRun.Profile,
                false,
                true);
        }

        /// <summary>
        /// Frees the map overlay only if it is still a live object, then always drops all three
        /// references. QueueFree defers the actual deletion to the end of the frame.
        /// </summary>
        private void HideCampaignMap()
        {
            if (_campaignMapOverlay != null && Godot.GodotObject.IsInstanceValid(_campaignMapOverlay))
                _campaignMapOverlay.QueueFree();
            // These references are cleared even when the overlay was already gone, so no later
            // code holds pointers into a deleted node tree.
            _campaignMapOverlay = null;
            _campaignMapView = null;
            _campaignNodeDetail = null;
        }

        /// <summary>
        /// Builds a 164 by 58 stat tile: a dark panel with a brass texture, a padded row, a 38 by
        /// 38 emblem holding the icon text, and then the caller's label. The label is added as a
        /// child here, so it must not already have a parent.
        /// </summary>
        private static PanelContainer CreateCampaignHudStat(Label label, Color border, string iconText)
        {
            var panel = new PanelContainer { CustomMinimumSize = new Vector2(164, 58) };
            panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#0B1316"), border, 4, 1));
            // The brass texture takes the border colour lightened by 0.25 and drawn at 24%
            // opacity, so each tile's sheen matches its border.
            panel.AddChild(new CampaignBrassTexture { BrassColour = border.Lightened(0.25f), Opacity = 0.24f, DarkSurface = true, DrawRivets = true });

            var padding = new MarginContainer();
            padding.AddThemeConstantOverride("margin_left", DisplayConfirmationSeconds);
            padding.AddThemeConstantOverride("margin_top", 7);
            padding.AddThemeConstantOverride("margin_right", 12);
            padding.AddThemeConstantOverride("margin_bottom", 7);
            panel.AddChild(padding);

            var content = new HBoxContainer();
            content.AddThemeConstantOverride("separation", DisplayConfirmationSeconds);
            padding.AddChild(content);

            var emblem = new PanelContainer
            {
                CustomMinimumSize = new Vector2(38, 38),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            emblem.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#17140D"), border.Lightened(0.2f), 19, 1));
            var icon = new Label { Text = iconText, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Only the pound sign uses the display font, at size 23. Every other glyph uses
            // Godot's fallback font: "⚄" at size 22 and anything else at size 18.
            if (iconText == "£")
                GameTheme.ApplyDisplayFont(icon, 23, true);
            else
            {
                icon.AddThemeFontOverride("font", ThemeDB.FallbackFont);
                icon.AddThemeFontSizeOverride("font_size", iconText == "⚄" ? 22 : 18);
            }
            icon.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            emblem.AddChild(icon);
            content.AddChild(emblem);
            content.AddChild(label);
            return panel;
        }

        /// <summary>
        /// Lays an ornament frame over the whole button. A prominent button gets the brighter gold
        /// colour and an inner rule, and a normal one gets the darker brown with no rule.
        /// </summary>
        private static void DecorateCampaignButton(Button button, bool prominent = false)
        {
            var frame = new CampaignOrnamentFrame
            {
                FrameColour = prominent ? new Color("#D2A341") : new Color("#735D36"),
                FrameInset = 3,
                DrawInnerRule = prominent
            };
            // The full-rect preset anchors the frame to the button's edges, so it follows the
            // button when it is resized.
            frame.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            button.AddChild(frame);
        }

        private static string CampaignChapterText(int stage)
        {
            // Stages up to 2 are chapter 1, stages 3–4 chapter 2, stages 5–7 chapter 3 and
            // anything above 7 chapter 4. Zero or negative stages fall into chapter 1. For
            // example, stage 5 gives "JUNCTION WARS" and stage 12 gives "THE FINAL PUSH".
            int chapter = stage <= 2 ? 1 : stage <= 4 ? 2 : stage <= 7 ? 3 : 4;
            return chapter switch
            {
                1 => "RIVER COUNTRY",
                2 => "FOUNDRY LANDS",
                3 => "JUNCTION WARS",
                _ => "THE FINAL PUSH"
            };
        }

        private static Color CampaignNodeAccent(RogueliteNodeType type)
        {
            // Shop and both boss types get their own colours. Every other node type shares the
            // teal default.
            return type switch
            {
                RogueliteNodeType.Shop => new Color("#5AA3E8"),
                RogueliteNodeType.MiniBoss => new Color("#E77946"),
                RogueliteNodeType.FinalBoss => new Color("#E84855"),
                _ => new Color("#59C2A6")
            };
        }

        private static string CampaignNodeTypeText(RogueliteNodeType type)
        {
            // Uses the same grouping as CampaignNodeAccent, so any type other than shop or boss
            // reads as "Contest".
            return type switch
            {
                RogueliteNodeType.Shop => "Railway exchange",
                RogueliteNodeType.MiniBoss => "Mini-boss",
                RogueliteNodeType.FinalBoss => "Final boss",
                _ => "Contest"
            };
        }

        private static string CampaignMapModifierText(RogueliteMapModifier modifier)
        {
            // Modifiers not listed here fall back to their enum name, so a new value still shows
            // something readable.
            return modifier switch
            {
                RogueliteMapModifier.CoalBoom => "Coal boom",
                RogueliteMapModifier.OilRush => "Oil rush",
                RogueliteMapModifier.PassengerBoom => "Passenger boom",
                RogueliteMapModifier.MountainCountry => "Mountain country",
                RogueliteMapModifier.GreatForests => "Great forests",
                RogueliteMapModifier.RiverCountry => "River country",
                RogueliteMapModifier.DenseSettlements => "Dense settlements",
                _ => modifier.ToString()
            };
        }

        /// <summary>
        /// Opens the briefing as a modal layer over the game. The begin button's handler is the
        /// normal path for closing it and resuming play.
        /// </summary>
        private void ShowScenarioBriefing(GameScenario scenario)
        {
            // The old overlay is freed immediately rather than queued. A queued node would still
            // be a child named "ScenarioBriefingOverlay", so Godot would rename the new one, and a
            // later lookup by name could find the stale node.
            ClearScenarioBriefingOverlay(null, true);
            // The open flag is set before the navigation and tutorial refreshes run.
            _scenarioBriefingOpen = true;
            UpdateTopNavigationAvailability();
            RefreshTutorialPresentation();

            // A Z index of 250 and a Stop mouse filter make the overlay draw above the game UI and
            // keep clicks from reaching controls beneath it.
            var overlay = new Control
            {
                Name = "ScenarioBriefingOverlay",
                MouseFilter = Control.MouseFilterEnum.Stop,
                ZIndex = 250
            };
            overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            AddChild(overlay);

            // The dimmer also stops the mouse, so clicks on the dark margin around the frame are
            // swallowed rather than passed through.
            var dimmer = new ColorRect
            {
                Color = new Color(0, 0, 0, 0.42f),
                MouseFilter = Control.MouseFilterEnum.Stop
            };
            dimmer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            overlay.AddChild(dimmer);

            var centre = new CenterContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                SizeFlagsVertical = Control.SizeFlags.Expand | Control.SizeFlags.Fill
            };
            centre.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            overlay.AddChild(centre);

            // The 790 by 520 minimum is a floor. The CenterContainer keeps the frame centred as
            // the window grows.
            var frame = new PanelContainer { CustomMinimumSize = new Vector2(790, 520) };
            var panelStyle = GameTheme.Panel(new Color("#0D1418"), new Color("#80652D"), 8, 2);
            panelStyle.ShadowColor = new Color(0, 0, 0, 0.72f);
            panelStyle.ShadowSize = 18;
            panelStyle.ShadowOffset = new Vector2(0, 6);
            frame.AddThemeStyleboxOverride("panel", panelStyle);
            centre.AddChild(frame);

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 20);
            margin.AddThemeConstantOverride("margin_top", 16);
            margin.AddThemeConstantOverride("margin_right", 20);
            margin.AddThemeConstantOverride("margin_bottom", 16);
            frame.AddChild(margin);

            var layout = new VBoxContainer
            {
                CustomMinimumSize = new Vector2(440, 0),
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                SizeFlagsVertical = Control.SizeFlags.Expand | Control.SizeFlags.Fill
            };
            layout.AddThemeConstantOverride("separation", 9);
            margin.AddChild(layout);

            var heading = new Label
            {
                Text = GameLocalization.Text("MAIN_SCENARIO_OVERVIEW").ToUpperInvariant(),
                HorizontalAlignment = HorizontalAlignment.Center,
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill
            };
            GameTheme.ApplyBodyFont(heading, DisplayConfirmationSeconds, true);
            heading.AddThemeColorOverride("font_color", GameTheme.Brass);
            heading.AddThemeConstantOverride("letter_spacing", 2);
            layout.AddChild(heading);

            // The title comes from the simulation state, not from the scenario argument, so it
            // still shows when the scenario is null.
            var title = new Label
            {
                Text = GameLocalization.DomainText(_simulation.State.ScenarioName),
                HorizontalAlignment = HorizontalAlignment.Center,
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
            };
            GameTheme.ApplyBodyFont(title, 27, true);
            title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            layout.AddChild(title);

            var rule = new ColorRect
            {
                Color = new Color(GameTheme.Brass, 0.62f),
                CustomMinimumSize = new Vector2(0, 1),
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            layout.AddChild(rule);

            // A null scenario or a missing description falls back to the fixed sandbox sentence,
            // which is still passed through DomainText.
            var summary = new RichTextLabel
            {
                BbcodeEnabled = true,
                FitContent = true,
                ScrollActive = false,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                Text = GameLocalization.DomainText(scenario?.Description ?? "Custom sandbox start using the selected map settings."),
                CustomMinimumSize = new Vector2(0, 36),
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill
            };
            GameTheme.ApplyRichText(summary);
            summary.AddThemeColorOverride("default_color", GameTheme.MutedText);
            layout.AddChild(summary);

            var contentRow = new HBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                CustomMinimumSize = new Vector2(0, 190)
            };
            contentRow.AddThemeConstantOverride("separation", 14);
            layout.AddChild(contentRow);

            // The artwork sits on the left of the row, and the setup card fills the remaining
            // width to its right.
            contentRow.AddChild(CreateScenarioBriefingArtwork(scenario));

            // FitContent is off and the label expands vertically, so it takes the card's height
            // instead of sizing to its text.
            var detail = new RichTextLabel
            {
                BbcodeEnabled = true,
                FitContent = false,
                ScrollActive = false,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                Text = BuildScenarioBriefingFacts(scenario),
                CustomMinimumSize = new Vector2(0, 148),
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                SizeFlagsVertical = Control.SizeFlags.Expand | Control.SizeFlags.Fill
            };
            GameTheme.ApplyRichText(detail);
            // Scrolling is turned on after the theme is applied, so a long list of facts scrolls
            // inside the 148-high card instead of stretching the layout.
            detail.ScrollActive = true;
            contentRow.AddChild(CreateScenarioBriefingCard(GameLocalization.Text("MAIN_SETUP_TITLE").ToUpperInvariant(), detail, new Color("#4A6975")));

            // Victory text is read from the simulation state and sized to its content, unlike the
            // scrolling setup facts.
            var victory = new RichTextLabel
            {
                BbcodeEnabled = true,
                FitContent = true,
                ScrollActive = false,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                Text = GameLocalization.DomainText(_simulation.State.VictoryDescription),
                CustomMinimumSize = new Vector2(0, 34),
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill
            };
            GameTheme.ApplyRichText(victory);
            layout.AddChild(CreateScenarioBriefingCard(GameLocalization.Text("Victory").ToUpperInvariant(), victory, GameTheme.Brass));

            var footer = new HBoxContainer
            {
                Alignment = BoxContainer.AlignmentMode.End,
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill
            };
            footer.AddThemeConstantOverride("separation", 14);
            layout.AddChild(footer);

            var footerNote = new Label
            {
                Text = GameLocalization.Text("BRIEFING_PAUSED"),
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                VerticalAlignment = VerticalAlignment.Center,
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill
            };
            GameTheme.ApplyBodyFont(footerNote, 12, true);
            footerNote.AddThemeColorOverride("font_color", GameTheme.MutedText);
            footer.AddChild(footerNote);

            // The begin button is the only control this method wires to close the briefing.
            var beginButton = new Button { Text = GameLocalization.Text("BRIEFING_START_GAME"), CustomMinimumSize = new Vector2(132, 38) };
            GameTheme.ApplyAccentButton(beginButton);
            // The handler captures this exact overlay, so it removes its own briefing even if the
            // lookup by name would find another. Time resumes at scale 1 only when no pending
            // legacy upgrade draft was shown. Otherwise the time scale is left as it was.
            beginButton.Pressed += () =>
            {
                ClearScenarioBriefingOverlay(overlay);
                RefreshTutorialPresentation();
                if (!TryShowPendingLegacyUpgradeDraft())
                    SetTimeScale(1);
            };
            footer.AddChild(beginButton);

            // Focus is grabbed in a deferred call, after the new nodes have entered the tree. The
            // guard skips the call if the button was freed or hidden in the meantime, for example
            // if the briefing was already cleared.
            Callable.From(() =>
            {
                if (!GodotObject.IsInstanceValid(beginButton) || !beginButton.IsVisibleInTree())
                    return;
                beginButton.GrabFocus();
                // Grabbing focus also turns on controller focus navigation, so gamepad input
                // starts on the begin button.
                _controllerFocusNavigationActive = true;
            }).CallDeferred();
        }

        /// <summary>
        /// Clears the open flag first, so it is reset even when no overlay is found. Without an
        /// argument it looks the overlay up by name, and in every path it refreshes the top
        /// navigation.
        /// </summary>
        private void ClearScenarioBriefingOverlay(Control overlay = null, bool freeImmediately = false)
        {
            _scenarioBriefingOpen = false;
            overlay ??= GetNodeOrNull<Control>("ScenarioBriefingOverlay");
            if (overlay == null || !GodotObject.IsInstanceValid(overlay))
            {
                UpdateTopNavigationAvailability();
                return;
            }
            // Ignoring the mouse and hiding the overlay stops it catching input and drawing at
            // once, even when QueueFree delays deletion to the end of the frame.
            overlay.MouseFilter = Control.MouseFilterEnum.Ignore;
            overlay.Hide();
            // Callers that immediately build a replacement pass true so the node is gone right
            // away. The begin button passes false and lets Godot delete it after the frame.
            if (freeImmediately)
                overlay.Free();
            else
                overlay.QueueFree();
            UpdateTopNavigationAvailability();
        }

        /// <summary>
        /// Returns a 285 by 190 clipped panel. It holds the scenario's briefing image when that
        /// resource exists, and a dimmed logo with a caption otherwise.
        /// </summary>
        private Control CreateScenarioBriefingArtwork(GameScenario scenario)
        {
            var artwork = new PanelContainer
            {
                CustomMinimumSize = new Vector2(285, 190),
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
                SizeFlagsVertical = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                ClipContents = true
            };
            artwork.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.BorderStrong, 5, 1));

            // Trimming first means a path of only spaces counts as no image. A null scenario or
            // null path becomes an empty string and goes straight to the placeholder.
            string imagePath = scenario?.BriefingImagePath?.Trim() ?? "";
            // ResourceLoader.Exists is checked before loading, so a bad path never reaches
            // GD.Load.
            if (!string.IsNullOrWhiteSpace(imagePath) && ResourceLoader.Exists(imagePath))
            {
                var image = new TextureRect
                {
                    Texture = GD.Load<Texture2D>(imagePath),
                    TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                    SizeFlagsVertical = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                    MouseFilter = Control.MouseFilterEnum.Ignore
                };
                artwork.AddChild(image);
                return artwork;
            }

            // A warning is raised only when a path was given but could not be found. A scenario
            // with no image uses the placeholder quietly.
            if (!string.IsNullOrWhiteSpace(imagePath))
                GD.PushWarning("Scenario briefing image could not be loaded: " + imagePath);

            var placeholder = new MarginContainer();
            placeholder.AddThemeConstantOverride("margin_left", 24);
            placeholder.AddThemeConstantOverride("margin_top", 22);
            placeholder.AddThemeConstantOverride("margin_right", 24);
            placeholder.AddThemeConstantOverride("margin_bottom", 20);
            artwork.AddChild(placeholder);

            var layout = new VBoxContainer
            {
                Alignment = BoxContainer.AlignmentMode.Center,
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                SizeFlagsVertical = Control.SizeFlags.Expand | Control.SizeFlags.Fill
            };
            layout.AddThemeConstantOverride("separation", 8);
            placeholder.AddChild(layout);

            var logo = new TextureRect
            {
                Texture = GD.Load<Texture2D>("res://Images/mini-logo.png"),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(220, 112),
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            logo.Modulate = new Color(1, 1, 1, 0.72f);
            layout.AddChild(logo);

            var caption = new Label
            {
                Text = GameLocalization.Text("SCENARIO ARTWORK"),
                HorizontalAlignment = HorizontalAlignment.Center,
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill
            };
            GameTheme.ApplyBodyFont(caption, DisplayConfirmationSeconds, true);
            caption.AddThemeColorOverride("font_color", GameTheme.Brass);
            layout.AddChild(caption);

            return artwork;
        }

        /// <summary>
        /// Wraps a body control in an accented card: a heading in the accent lightened by 0.18, a
        /// one-pixel rule at 44% alpha, then the body. The card border uses the accent at 72%
        /// alpha. The body is parented here, so it must not already have a parent.
        /// </summary>
        private static Control CreateScenarioBriefingCard(string heading, Control body, Color accent)
        {
            var card = new PanelContainer
            {
                CustomMinimumSize = new Vector2(0, 0),
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                SizeFlagsVertical = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                ClipContents = true
            };
            // The shadow is softer than the main frame's (size 5 instead of 18), so cards read as
            // sitting inside the briefing panel.
            var cardStyle = GameTheme.Panel(new Color("#101A1F"), new Color(accent, 0.72f), 5, 1);
            cardStyle.ShadowColor = new Color(0, 0, 0, 0.32f);
            cardStyle.ShadowSize = 5;
            cardStyle.ShadowOffset = new Vector2(0, 2);
            card.AddThemeStyleboxOverride("panel", cardStyle);

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 14);
            margin.AddThemeConstantOverride("margin_top", DisplayConfirmationSeconds);
            margin.AddThemeConstantOverride("margin_right", 14);
            margin.AddThemeConstantOverride("margin_bottom", DisplayConfirmationSeconds);
            card.AddChild(margin);

            var layout = new VBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                SizeFlagsVertical = Control.SizeFlags.Expand | Control.SizeFlags.Fill
            };
            layout.AddThemeConstantOverride("separation", 6);
            margin.AddChild(layout);

            var titleLabel = new Label
            {
                Text = heading,
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill
            };
            GameTheme.ApplyBodyFont(titleLabel, DisplayConfirmationSeconds, true);
            titleLabel.AddThemeColorOverride("font_color", accent.Lightened(0.18f));
            layout.AddChild(titleLabel);

            layout.AddChild(new ColorRect
            {
                Color = new Color(accent, 0.44f),
                CustomMinimumSize = new Vector2(0, 1),
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                MouseFilter = Control.MouseFilterEnum.Ignore
            });
            layout.AddChild(body);
            return card;
        }

        /// <summary>
        /// Builds the newline-separated setup text for the scenario. The map line is chosen in
        /// order: no scenario means sandbox; an id ending "-tutorial" in any case means tutorial; a
        /// random map shows its seed; anything else shows the map path. For example, the id
        /// "valley-TUTORIAL" gives the tutorial text. A non-null scenario is expected to have a
        /// non-null Id.
        /// </summary>
        private string BuildScenarioBriefingFacts(GameScenario scenario)
        {
            string map = scenario == null
                ? GameLocalization.Text("BRIEFING_MAP_SANDBOX")
                : scenario.Id.EndsWith("-tutorial", StringComparison.OrdinalIgnoreCase)
                    ? GameLocalization.Text("BRIEFING_MAP_TUTORIAL")
                    : scenario.Map.Kind == ScenarioMapKind.Random
                        ? GameLocalization.Format("BRIEFING_MAP_SEEDED", scenario.Map.Random.Seed)
                        : scenario.Map.Path;
            // Lists every player in state order, and local players are wrapped in the local-player
            // format. An empty player list gives an empty rivals string.
            var rivals = string.Join(", ", _simulation.State.Players.Select(player =>
                IsLocalPlayer(player)
                    ? GameLocalization.Format("BRIEFING_LOCAL_PLAYER", GameLocalization.DomainText(player.Name))
                    : GameLocalization.DomainText(player.Name)));
            // The mode is chosen by priority: scripted guided progress first, then spectator, then
            // roguelike campaign, then sandbox. Only the roguelike mode adds the legacy line and
            // the opening-choice line. Every branch ends in a newline, so the next fact starts on
            // its own line.
            string mode = _simulation.State.ScenarioScriptProgress.IsEnabled
                ? GameLocalization.Text("BRIEFING_MODE_GUIDED") + "\n"
                : _simulation.State.IsSpectatorMode
                    ? GameLocalization.Text("BRIEFING_MODE_VISTA") + "\n"
                    : _simulation.State.IsRoguelikeCampaign
                        ? GameLocalization.Text("BRIEFING_MODE_ROGUELIKE") + "\n" + FormatCampaignLegacyText(_simulation.State.LegacyCompanyProfile) + "\n" + GameLocalization.Text("BRIEFING_OPENING_CHOICE") + "\n"
                        : GameLocalization.Text("BRIEFING_MODE_SANDBOX") + "\n";
            // When the advisor is off this contributes nothing, so no blank line appears.
            string advisor = _simulation.State.AdvisorModeEnabled
                ? GameLocalization.Text("BRIEFING_ADVISOR_ENABLED") + "\n"
                : "";
            string openingFlow = _simulation.State.OpeningCompanyAuction.IsActive
                ? GameLocalization.Text("BRIEFING_COMPANY_AUCTION") + "\n"
                : GameLocalization.Text("BRIEFING_COMPANY_TRADITIONAL") + "\n";
            // The difficulty line appears only when there is a scenario. Starting cash is read
            // from the first player in the list, not necessarily the local one, and is 0 when
            // there are no players. The map line is last and has no trailing newline.
            return mode
                   + advisor
                   + openingFlow
                   + (scenario == null ? "" : GameLocalization.Format("BRIEFING_DIFFICULTY", FormatScenarioStars(scenario.DifficultyRating)) + "\n")
                   + GameLocalization.Format("BRIEFING_YEARS", _simulation.State.StartingYear, _simulation.State.EndYear) + "\n"
                   + GameLocalization.Format("BRIEFING_PLAYERS", rivals) + "\n"
                   + GameLocalization.Format("BRIEFING_STARTING_CASH", _simulation.State.Players.FirstOrDefault()?.Cash ?? 0m) + "\n"
                   + GameLocalization.Format("BRIEFING_MAP", map);
        }

        /// <summary>
        /// Each call returns a new default profile, so runs never share a legacy profile object.
        /// </summary>
        private static LegacyCompanyProfile CreateStartingCampaignProfile() => new();

        /// <summary>
        /// A null profile or one with no modifiers shows "None". Otherwise it joins each modifier
        /// as its kind plus a signed percent. The format "+0;-0;0" gives 15 as "+15%", -5 as "-5%"
        /// and 0 as "0%", with no sign.
        /// </summary>
        private static string FormatCampaignLegacyText(LegacyCompanyProfile profile)
        {
            if (profile == null || profile.Modifiers.Count == 0)
                return "[color=#D7A943]Legacy[/color] None";
            var modifiers = string.Join(", ", profile.Modifiers.Select(modifier => $"{FormatModifierKind(modifier.Kind)} {modifier.Percent:+0;-0;0}%"));
            return "[color=#D7A943]Legacy[/color] " + modifiers;
        }
    }
}
