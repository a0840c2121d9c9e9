/*
 * Builds the start screen's controls in code and switches between its home page and its setup
 * page. Card builders create a toggle button for each start mode. Each card is registered in
 * `_startModeButtons` and `_startModeArtwork` by its mode, so later calls can restyle or focus it.
 * Pressing a card goes through `SelectStartMode`, which applies the demo restriction, syncs the
 * pressed state and style of every registered card, and then either starts a game directly or
 * opens the setup page. Layout refresh and default focus are queued with `CallDeferred`, so they
 * run after the visibility changes made in the same frame.
 */
using Godot;
using System.Text.Json;

namespace ValteBex.UI
{
    public partial class Main : Control
    {
        /// <summary>
        /// Builds a centered heading over a value label inside a vertical wrapper, and returns only
        /// the value label so the caller can fill it in later. The value starts as "-", so a record
        /// that is never updated still shows a placeholder rather than an empty gap.
        /// </summary>
        private static Label AddScenarioRecord(Container parent, string headingText)
        {
            // The minimum width of 210 keeps records side by side at a readable width.
            // `ShrinkCenter` keeps the wrapper vertically centered when a sibling in the parent is
            // taller.
            var wrapper = new VBoxContainer
            {
                CustomMinimumSize = new Vector2(210f, 0f),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter
            };
            wrapper.AddThemeConstantOverride("separation", 2);
            parent.AddChild(wrapper);

            var heading = new Label
            {
                Text = headingText,
                HorizontalAlignment = HorizontalAlignment.Center,
                MouseFilter = MouseFilterEnum.Ignore
            };
            GameTheme.ApplyBodyFont(heading, 9, true);
            heading.AddThemeColorOverride("font_color", new Color(GameTheme.Brass, 0.86f));
            wrapper.AddChild(heading);

            // `TrimEllipsis` cuts a long value with an ellipsis instead of widening the wrapper
            // past its share of the row.
            var value = new Label
            {
                Text = "-",
                HorizontalAlignment = HorizontalAlignment.Center,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                MouseFilter = MouseFilterEnum.Ignore
            };
            GameTheme.ApplyBodyFont(value, 13, true);
            value.AddThemeColorOverride("font_color", GameTheme.Text);
            wrapper.AddChild(value);
            return value;
        }

        /// <summary>
        /// Builds one row with a medal icon, a tier name in the tier's color and an empty goal
        /// label, and returns the goal label for the caller to fill. The row is added to the parent
        /// only after all of its children exist.
        /// </summary>
        private static Label AddMedalGoalRow(
            Container parent,
            Texture2D medal,
            string tier,
            Color tierColor)
        {
            var row = new HBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            row.AddThemeConstantOverride("separation", 7);

            // `IgnoreSize` lets the 18x18 minimum size decide the icon size, whatever the
            // texture's own size. `KeepAspectCentered` then fits the medal inside that box without
            // distortion.
            var medalImage = new TextureRect
            {
                Texture = medal,
                CustomMinimumSize = new Vector2(18f, 18f),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore
            };
            row.AddChild(medalImage);

            // A fixed minimum width of 54 lines up the goal text across stacked rows, as long as
            // each tier name fits that width.
            var tierLabel = new Label
            {
                Text = tier,
                CustomMinimumSize = new Vector2(54f, 0f),
                VerticalAlignment = VerticalAlignment.Center,
                MouseFilter = MouseFilterEnum.Ignore
            };
            GameTheme.ApplyBodyFont(tierLabel, DisplayConfirmationSeconds, true);
            tierLabel.AddThemeColorOverride("font_color", tierColor);
            row.AddChild(tierLabel);

            // The goal label has no text yet. `WordSmart` wrapping lets a long goal grow the row
            // downward instead of pushing the row wider.
            var goalLabel = new Label
            {
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                VerticalAlignment = VerticalAlignment.Center,
                MouseFilter = MouseFilterEnum.Ignore
            };
            GameTheme.ApplyBodyFont(goalLabel, 11, false);
            goalLabel.AddThemeColorOverride("font_color", GameTheme.MutedText);
            row.AddChild(goalLabel);
            parent.AddChild(row);
            return goalLabel;
        }

        /// <summary>
        /// Builds a bordered panel with a heading and a three-column grid of six feature tiles, and
        /// appends it to the parent last. With six tiles and `Columns = 3`, the grid lays out as
        /// two full rows.
        /// </summary>
        private void AddDemoFullGamePreview(Container parent)
        {
            var panel = new PanelContainer();
            // The panel style takes a fill color at 0.88 alpha, a border color, then what appear
            // to be a corner radius of 7 and a border width of 1; the order follows the arguments
            // given to `GameTheme.Panel`.
            panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(
                new Color("#0C1419", 0.88f),
                new Color("#6D5828"),
                7,
                1
            ));

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 16);
            margin.AddThemeConstantOverride("margin_top", 11);
            margin.AddThemeConstantOverride("margin_right", 16);
            margin.AddThemeConstantOverride("margin_bottom", 12);
            panel.AddChild(margin);

            var content = new VBoxContainer();
            content.AddThemeConstantOverride("separation", 8);
            margin.AddChild(content);

            // The heading text is a key, not display text; it is set as given and shown through
            // whatever translation the label applies.
            var heading = new Label
            {
                Text = "DEMO_FULL_GAME_PREVIEW_HEADING",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            GameTheme.ApplyLabel(heading, false, 13);
            heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            content.AddChild(heading);

            var features = new GridContainer
            {
                Columns = 3,
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            features.AddThemeConstantOverride("h_separation", 12);
            features.AddThemeConstantOverride("v_separation", DisplayConfirmationSeconds);
            content.AddChild(features);

            // Each call appends a tile to the grid in reading order, so the first three calls fill
            // the top row and the last three fill the bottom row.
            AddFullGameFeature(
                features,
                "▣",
                "MAIN_MODE_SANDBOX",
                "DEMO_FULL_SANDBOX_DESCRIPTION"
            );
            AddFullGameFeature(
                features,
                "↗",
                "MAIN_MODE_IRON_ROAD",
                "DEMO_FULL_IRON_ROAD_DESCRIPTION"
            );
            AddFullGameFeature(
                features,
                "★",
                "MAIN_MODE_DAILY",
                "DEMO_FULL_DAILY_DESCRIPTION"
            );
            AddFullGameFeature(
                features,
                "◉",
                "MAIN_MODE_MULTIPLAYER",
                "DEMO_FULL_MULTIPLAYER_DESCRIPTION"
            );
            AddFullGameFeature(
                features,
                "◆",
                "MAIN_MODE_SCENARIO",
                "DEMO_FULL_SCENARIOS_DESCRIPTION"
            );
            AddFullGameFeature(
                features,
                "✎",
                "MAIN_MAP_EDITOR",
                "DEMO_FULL_EDITOR_DESCRIPTION"
            );
            parent.AddChild(panel);
        }

        /// <summary>
        /// Builds one feature tile with a marker glyph beside a title and a wrapping description,
        /// then appends it to the parent grid.
        /// </summary>
        private void AddFullGameFeature(
            Container parent,
            string markerText,
            string titleText,
            string descriptionText)
        {
            // The minimum height of 68 keeps tiles in a grid row from collapsing when one
            // description wraps to fewer lines than another.
            var panel = new PanelContainer
            {
                CustomMinimumSize = new Vector2(0f, 68f),
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            // The tile panel is recorded in `_demoFullGameFeaturePanels` before it is styled, so
            // other code can reach every tile created by this method. Each call adds one entry.
            _demoFullGameFeaturePanels.Add(panel);
            panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(
                new Color("#121C22", 0.76f),
                new Color("#26343B"),
                5,
                1
            ));

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", DisplayConfirmationSeconds);
            margin.AddThemeConstantOverride("margin_top", 9);
            margin.AddThemeConstantOverride("margin_right", DisplayConfirmationSeconds);
            margin.AddThemeConstantOverride("margin_bottom", 9);
            panel.AddChild(margin);

            var row = new HBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            row.AddThemeConstantOverride("separation", 8);
            margin.AddChild(row);

            // The marker is top-aligned with a minimum width of 15. This keeps the glyph beside
            // the title line and keeps titles aligned whatever glyph width a font gives each
            // marker.
            var marker = new Label
            {
                Text = markerText,
                VerticalAlignment = VerticalAlignment.Top,
                CustomMinimumSize = new Vector2(15f, 0f),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            GameTheme.ApplyLabel(marker, false, 11);
            marker.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            row.AddChild(marker);

            var text = new VBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            text.AddThemeConstantOverride("separation", 0);

            var title = new Label { Text = titleText };
            GameTheme.ApplyLabel(title, false, 12);
            text.AddChild(title);

            var description = new Label
            {
                Text = descriptionText,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            GameTheme.ApplyLabel(description, true, DisplayConfirmationSeconds);
            text.AddChild(description);

            row.AddChild(text);
            parent.AddChild(panel);
        }

        /// <summary>
        /// Builds one start-mode card as a toggle button in the shared `ButtonGroup`. The card is
        /// stacked from artwork, an accent bar, a kicker, a title, a description and a
        /// call-to-action chip. In demo mode the card grows from 224 to 316 tall and its artwork
        /// from 96 to 164 tall.
        /// </summary>
        private void AddStartModeButton(
            Container parent,
            ButtonGroup group,
            StartGameMode mode,
            string kickerText,
            string titleText,
            string descriptionText,
            Color accent,
            string artworkPath,
            string actionText = "MAIN_MODE_OPEN_CTA")
        {
            // `ClipContents` keeps the cover-stretched artwork and the card's children inside the
            // button bounds.
            var button = new Button
            {
                ToggleMode = true,
                ButtonGroup = group,
                CustomMinimumSize = new Vector2(300f, _isDemoMode ? 316f : 224f),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkBegin,
                MouseDefaultCursorShape = CursorShape.PointingHand,
                ClipContents = true
            };

            // Every child is given `MouseFilter.Ignore`, so clicks and hover pass through to the
            // button itself. Without this, a label or the artwork would swallow the press.
            var margin = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
            margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            margin.AddThemeConstantOverride("margin_left", 8);
            margin.AddThemeConstantOverride("margin_top", 8);
            margin.AddThemeConstantOverride("margin_right", 8);
            margin.AddThemeConstantOverride("margin_bottom", DisplayConfirmationSeconds);
            button.AddChild(margin);

            var content = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            content.AddThemeConstantOverride("separation", 5);
            margin.AddChild(content);

            // `KeepAspectCovered` fills the full card width and crops the overflow instead of
            // leaving bars at the sides.
            var artwork = new TextureRect
            {
                Texture = GD.Load<Texture2D>(artworkPath),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                CustomMinimumSize = new Vector2(0f, _isDemoMode ? 164f : 96f),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                MouseFilter = MouseFilterEnum.Ignore
            };
            // The artwork is stored by mode, so a second card built for the same mode replaces the
            // earlier entry.
            _startModeArtwork[mode] = artwork;
            content.AddChild(artwork);

            var accentBar = new ColorRect
            {
                Color = accent,
                CustomMinimumSize = new Vector2(0f, 3f),
                MouseFilter = MouseFilterEnum.Ignore
            };
            content.AddChild(accentBar);

            var kicker = new Label { Text = kickerText, MouseFilter = MouseFilterEnum.Ignore };
            GameTheme.ApplyLabel(kicker, true, 11);
            kicker.AddThemeColorOverride("font_color", accent);
            content.AddChild(kicker);

            var title = new Label { Text = titleText, MouseFilter = MouseFilterEnum.Ignore };
            GameTheme.ApplyLabel(title, false, _isDemoMode ? 22 : 18);
            content.AddChild(title);

            var description = new Label
            {
                Text = descriptionText,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                MouseFilter = MouseFilterEnum.Ignore
            };
            GameTheme.ApplyLabel(description, true, _isDemoMode ? 12 : 11);
            content.AddChild(description);

            // `ShrinkEnd` pins the action row to the bottom of the card.
            var actionRow = new HBoxContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsVertical = SizeFlags.ShrinkEnd
            };
            actionRow.AddThemeConstantOverride("separation", 8);
            // The expanding empty control pushes the call-to-action chip to the right edge.
            actionRow.AddChild(new Control
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                MouseFilter = MouseFilterEnum.Ignore
            });
            var cta = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
            // The chip colors come from the accent. `Darkened(0.72)` scales each channel by 0.28,
            // so a channel at 1.0 becomes 0.28. The border uses the accent at 0.82 alpha.
            cta.AddThemeStyleboxOverride("panel", GameTheme.Panel(
                accent.Darkened(0.72f),
                new Color(accent, 0.82f),
                5,
                1
            ));
            var ctaMargin = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
            ctaMargin.AddThemeConstantOverride("margin_left", DisplayConfirmationSeconds);
            ctaMargin.AddThemeConstantOverride("margin_right", DisplayConfirmationSeconds);
            ctaMargin.AddThemeConstantOverride("margin_top", 4);
            ctaMargin.AddThemeConstantOverride("margin_bottom", 4);
            cta.AddChild(ctaMargin);
            var ctaLabel = new Label { Text = actionText, MouseFilter = MouseFilterEnum.Ignore };
            GameTheme.ApplyBodyFont(ctaLabel, 11, true);
            // `Lightened(0.30)` moves each channel 30% of the way toward 1, so a channel at 0.5
            // becomes 0.65. This keeps the text readable on the dark chip.
            ctaLabel.AddThemeColorOverride("font_color", accent.Lightened(0.30f));
            ctaMargin.AddChild(ctaLabel);
            actionRow.AddChild(cta);
            content.AddChild(actionRow);
            // Hover animation is attached after the whole content tree is built.
            SetupStartCardHoverAnimation(button);

            // The mode is selected before branching, so multiplayer starts with that mode already
            // set. Multiplayer goes straight to `StartGameFromSetup` and skips the setup page;
            // every other mode opens it.
            button.Pressed += () =>
            {
                SelectStartMode(mode);
                if (mode == StartGameMode.Multiplayer)
                {
                    StartGameFromSetup();
                    return;
                }
                ShowStartSetupPage();
            };
            // The button is registered by mode, which is what lets `SelectStartMode` and the focus
            // logic find it later. A duplicate mode replaces the earlier button in the dictionary.
            _startModeButtons[mode] = button;
            parent.AddChild(button);
        }

        /// <summary>
        /// Records the chosen mode and brings all cards and setup controls in line with it.
        /// </summary>
        private void SelectStartMode(StartGameMode mode)
        {
            // Under the demo restriction, any mode other than Scenario or Tutorial is replaced
            // with Scenario. For example, a press on the Sandbox card selects and highlights the
            // Scenario card instead.
            if (IsDemoRestricted &&
                mode != StartGameMode.Scenario &&
                mode != StartGameMode.Tutorial)
            {
                mode = StartGameMode.Scenario;
            }

            _selectedStartGameMode = mode;
            // Any status message from an earlier choice is cleared when the mode changes.
            _startStatusLabel.Text = "";
            // In demo mode the scenario choices are reloaded on each selection, but only once the
            // scenario select has been created.
            if (_isDemoMode && _startScenarioSelect is not null)
            {
                LoadScenarioChoices();
            }
            // Every card's pressed state and style is set from the final, possibly coerced mode.
            // This way only the matching card looks selected, even when the pressed card was
            // replaced by Scenario.
            foreach (var entry in _startModeButtons)
            {
                entry.Value.ButtonPressed = entry.Key == mode;
                var accent = GetStartModeAccent(entry.Key);
                ApplyStartModeButtonStyle(entry.Value, entry.Key == mode, accent);
            }

            // The setup controls are updated last, after `_selectedStartGameMode` holds the new
            // value.
            UpdateStartModeControls();
        }

        /// <summary>
        /// Shows the home page with its logo, account area and version label. It also clears the
        /// status text and un-presses and restyles every card, so no mode appears selected when
        /// returning from setup.
        /// </summary>
        private void ShowStartHomePage()
        {
            _startScreenForm.AddThemeConstantOverride("separation", 14);
            _startHeaderLogo.Visible = true;
            _startAccountShell.Visible = true;
            _startVersionLabel.Visible = true;
            _startHomePage.Visible = true;
            _startSetupPage.Visible = false;
            _startStatusLabel.Text = "";
            foreach (var entry in _startModeButtons)
            {
                entry.Value.ButtonPressed = false;
                ApplyStartModeButtonStyle(
                    entry.Value,
                    false,
                    GetStartModeAccent(entry.Key));
            }
            // The layout update is deferred so it runs after the visibility changes above have
            // been applied.
            Callable.From(UpdateStartScreenLayout).CallDeferred();
            FocusStartPageDefault();
        }

        /// <summary>
        /// Shows the setup page and hides the home header and account area; the version label stays
        /// visible only in demo mode. Unlike the home page, this page keeps the status text and the
        /// card states as they are.
        /// </summary>
        private void ShowStartSetupPage()
        {
            // Separation drops from 14 to 0 here, which the home page sets back.
            _startScreenForm.AddThemeConstantOverride("separation", 0);
            _startHeaderLogo.Visible = false;
            _startAccountShell.Visible = false;
            _startVersionLabel.Visible = _isDemoMode;
            _startHomePage.Visible = false;
            _startSetupPage.Visible = true;
            Callable.From(UpdateStartScreenLayout).CallDeferred();
            UpdateStartModeControls();
            FocusStartPageDefault();
        }

        /// <summary>
        /// Queues a deferred attempt to put keyboard or controller focus on the most useful control
        /// of the visible start page.
        /// </summary>
        private void FocusStartPageDefault()
        {
            Callable.From(() =>
                {
                    // Focus is skipped once a game has started, when the start screen is gone or
                    // hidden, or while a valid splash screen or language chooser is still present.
                    // Without this check, focus could be taken from those overlays.
                    if (_gameStarted ||
                        _startScreen is null ||
                        !GodotObject.IsInstanceValid(_startScreen) ||
                        !_startScreen.Visible ||
                        (_splashScreen is not null && GodotObject.IsInstanceValid(_splashScreen)) ||
                        (_languageChooserOverlay is not null && GodotObject.IsInstanceValid(_languageChooserOverlay)))
                    {
                        return;
                    }

                    // On the setup page the scenario select is preferred when its field is
                    // visible. Otherwise the start button gets focus, but only when it is enabled.
                    // If neither applies, no control receives focus.
                    if (_startSetupPage.Visible)
                    {
                        if (_startScenarioField.Visible && GodotObject.IsInstanceValid(_startScenarioSelect))
                        {
                            _startScenarioSelect.GrabFocus();
                            // The flag is set only when focus was actually grabbed.
                            _controllerFocusNavigationActive = true;
                        }
                        else if (GodotObject.IsInstanceValid(_startButton) &&
                                 !_startButton.Disabled)
                        {
                            _startButton.GrabFocus();
                            _controllerFocusNavigationActive = true;
                        }
                        return;
                    }

                    // On the home page, demo mode always focuses the Tutorial card. Other modes
                    // focus the card for the last selected mode, and nothing gets focus if no
                    // valid button is registered for it.
                    var preferredMode = _isDemoMode
                        ? StartGameMode.Tutorial
                        : _selectedStartGameMode;
                    if (_startModeButtons.TryGetValue(preferredMode, out Button? preferredButton) &&
                        GodotObject.IsInstanceValid(preferredButton))
                    {
                        preferredButton.GrabFocus();
                        _controllerFocusNavigationActive = true;
                    }
                })
                .CallDeferred();
        }
    }
}
