/*
 * Builds two full-screen overlays in code for the Main control: a first-run language chooser and a
 * startup splash. The chooser turns GameLocalization.Languages into a grid of buttons and wires
 * explicit focus neighbours for controller navigation. Its state lives in locals captured by the
 * button handlers and the UpdateLanguageChooser closure; confirming applies the language through
 * ApplyLanguageChoice, frees the overlay and focuses the start page. The splash fades in, holds,
 * then runs DismissStartupSplash, which a full-screen click can trigger earlier; _splashTween and
 * _splashDismissing make sure it fades out once. A static helper reads the demo app id from the
 * environment or the project settings.
 */
using Godot;
using ValteBex.Localization;
using System;
using System.Collections.Generic;

namespace ValteBex.UI;

public partial class Main : Control
{
    /// <summary>
    /// The environment variable wins whenever it parses as a uint, even "0", which returns 0
    /// without reading the project setting. Otherwise the project setting is read as Int64 and used
    /// only in the range 1..uint.MaxValue. For example, 4294967296 or -5 both give 0.
    /// </summary>
    private static uint LoadConfiguredDemoAppId()
    {
        if (uint.TryParse(System.Environment.GetEnvironmentVariable("VALTEBEX_DEMO_APP_ID"), out var environmentAppId))
        {
            return environmentAppId;
        }

        long projectAppId = ProjectSettings.GetSetting("valtebex/demo_app_id", 0).AsInt64();
        return projectAppId > 0 && projectAppId <= uint.MaxValue
            ? (uint)projectAppId
            : 0;
    }

    private void ShowFirstRunLanguageChooser(string initialLanguageCode)
    {
        // Only one chooser is built at a time. A field that points to an already freed overlay
        // fails IsInstanceValid, so a new chooser can then be built.
        if (_languageChooserOverlay != null && GodotObject.IsInstanceValid(_languageChooserOverlay))
        {
            return;
        }

        // Stop keeps clicks from reaching the screen underneath. ZIndex 500 places the overlay
        // above the startup splash at 400, since both are children of Main.
        var overlay = new Control
        {
            Name = "FirstRunLanguageChooser",
            MouseFilter = Control.MouseFilterEnum.Stop,
            ZIndex = 500
        };
        overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(overlay);
        _languageChooserOverlay = overlay;
        // The flag is cleared while the chooser is built. The deferred
        // ActivateControllerFocusNavigation call further down sets it again once the confirm
        // button has focus.
        _controllerFocusNavigationActive = false;

        var backdropLibrary = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://Images/Menu/main-menu-backdrop.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        backdropLibrary.Modulate = new Color(0.38f, 0.43f, 0.44f, 1f);
        backdropLibrary.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        overlay.AddChild(backdropLibrary);

        var dimmer = new ColorRect
        {
            Color = new Color("#071015", 0.82f),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        dimmer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        overlay.AddChild(dimmer);

        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        overlay.AddChild(center);

        var panel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(860, 680)
        };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#10171D", 0.97f), GameTheme.Brass));
        center.AddChild(panel);

        var safeArea = new MarginContainer();
        safeArea.AddThemeConstantOverride("margin_left", 34);
        safeArea.AddThemeConstantOverride("margin_top", 28);
        safeArea.AddThemeConstantOverride("margin_right", 34);
        safeArea.AddThemeConstantOverride("margin_bottom", 28);
        panel.AddChild(safeArea);

        // A PanelContainer stacks all its children over the same rectangle, so this second child
        // lays the small label over the panel's bottom-right corner. It is not placed inside the
        // content column.
        var buildMargin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 2 };
        buildMargin.AddThemeConstantOverride("margin_right", 12);
        buildMargin.AddThemeConstantOverride("margin_bottom", 8);
        var buildLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        GameTheme.ApplyLabel(buildLabel, true, 9);
        buildLabel.AddThemeColorOverride("font_color", new Color(GameTheme.MutedText, 0.72f));
        buildMargin.AddChild(buildLabel);
        panel.AddChild(buildMargin);

        var content = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        content.AddThemeConstantOverride("separation", 14);
        safeArea.AddChild(content);

        var meta = new Label
        {
            Text = GameLocalization.Text("MAIN_GAME_TITLE"),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        GameTheme.ApplyDisplayFont(meta, 13, false);
        meta.AddThemeColorOverride("font_color", GameTheme.Brass);
        content.AddChild(meta);

        var heading = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        GameTheme.ApplyDisplayFont(heading, 30, false);
        heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        content.AddChild(heading);

        var introduction = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        GameTheme.ApplyLabel(introduction, true, 14);
        content.AddChild(introduction);

        // The focus-neighbour math below uses choiceGrid.Columns, so changing this constant also
        // changes the controller navigation layout.
        const int selectorColumns = 3;
        var choiceGrid = new GridContainer
        {
            Columns = selectorColumns,
            CustomMinimumSize = new Vector2(0, 258),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            ClipContents = true
        };
        choiceGrid.AddThemeConstantOverride("h_separation", 12);
        choiceGrid.AddThemeConstantOverride("v_separation", 12);
        content.AddChild(choiceGrid);

        // Case-insensitive keys keep these lookups consistent with the OrdinalIgnoreCase
        // comparison in UpdateLanguageChooser.
        var choiceButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        var choiceLabels = new Dictionary<string, Label>(StringComparer.OrdinalIgnoreCase);
        // Every code in GameLocalization.Languages must have an entry here. The loop indexes
        // nativeNames[code] directly and would throw KeyNotFoundException for an unlisted code.
        var nativeNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "English",
            ["de"] = "Deutsch",
            ["zh_CN"] = "简体中文",
            ["ja"] = "日本語",
            ["ko"] = "한국어",
            ["pl"] = "Polski",
            ["fr"] = "Français",
            ["it"] = "Italiano",
            ["es"] = "Español"
        };
        // Records the codes in grid order. The focus wiring needs positional indices, which the
        // dictionaries do not provide.
        var orderedChoiceCodes = new List<string>();

        // These two locals act as the chooser's state for its whole lifetime, because every button
        // handler and UpdateLanguageChooser capture them. A choice is only previewed until the
        // confirm button applies it.
        string selectedLanguageCode = initialLanguageCode;
        bool confirmingLanguage = false;

        var feedbackPanel = new PanelContainer();
        feedbackPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceInset, new Color("#3C5967"), 6, 1));
        var feedbackMargin = new MarginContainer();
        feedbackMargin.AddThemeConstantOverride("margin_left", 14);
        feedbackMargin.AddThemeConstantOverride("margin_top", 10);
        feedbackMargin.AddThemeConstantOverride("margin_right", 10);
        feedbackMargin.AddThemeConstantOverride("margin_bottom", 10);
        feedbackPanel.AddChild(feedbackMargin);
        var feedback = new Label
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        GameTheme.ApplyLabel(feedback, true, 12);
        feedbackMargin.AddChild(feedback);
        content.AddChild(feedbackPanel);

        var confirmButton = new Button
        {
            CustomMinimumSize = new Vector2(250, 44),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            FocusMode = Control.FocusModeEnum.All
        };
        GameTheme.ApplyAccentButton(confirmButton);
        content.AddChild(confirmButton);

        foreach (var language in GameLocalization.Languages)
        {
            string code = language.Code;
            var button = new Button
            {
                Text = "",
                CustomMinimumSize = new Vector2(245, 78),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                FocusMode = Control.FocusModeEnum.All
            };

            // With a duplicate code, this entry would be overwritten while a second button still
            // joined the grid. Focus wiring would then reach only the later button.
            choiceButtons[code] = button;

            orderedChoiceCodes.Add(code);
            choiceGrid.AddChild(button);

            var buttonPadding = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            buttonPadding.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            buttonPadding.AddThemeConstantOverride("margin_left", 16);
            buttonPadding.AddThemeConstantOverride("margin_right", 16);
            button.AddChild(buttonPadding);

            var innerContent = new HBoxContainer
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Alignment = BoxContainer.AlignmentMode.Begin
            };
            innerContent.AddThemeConstantOverride("separation", 16);
            buttonPadding.AddChild(innerContent);

            // Flag icon
            var flagIcon = new LanguageFlagIcon
            {
                LanguageCode = code,
                CustomMinimumSize = new Vector2(48, 32),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
            };
            innerContent.AddChild(flagIcon);

            // Native language name
            var nameLabel = new Label
            {
                Text = nativeNames[code],
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                VerticalAlignment = VerticalAlignment.Center,
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            GameTheme.ApplyLabel(nameLabel, false, 17);
            choiceLabels[code] = nameLabel;
            innerContent.AddChild(nameLabel);

            // A press only records the choice and redraws the chooser. Presses are ignored while
            // confirmation is running.
            button.Pressed += () =>
            {
                if (confirmingLanguage)
                {
                    return;
                }

                selectedLanguageCode = code;
                UpdateLanguageChooser();
            };
        }

        // Ceiling division gives the row count. For example, 9 codes in 3 columns give (9+2)/3 = 3
        // rows, and 7 codes give 9/3 = 3 rows.
        int choiceRows = (orderedChoiceCodes.Count + choiceGrid.Columns - 1) / choiceGrid.Columns;
        // Wires each button's stick and tab neighbours from its row and column. Edges point back
        // at the button itself, so focus stays put instead of jumping elsewhere.
        for (int choiceIndex = 0; choiceIndex < orderedChoiceCodes.Count; choiceIndex++)
        {
            var button = choiceButtons[orderedChoiceCodes[choiceIndex]];
            int column = choiceIndex % choiceGrid.Columns;
            int row = choiceIndex / choiceGrid.Columns;
            // A button in column 0 points left at itself.
            int leftIndex = column > 0 ? choiceIndex - 1 : choiceIndex;
            // A button in the last column, or the final button in a partial row, points right at
            // itself.
            int rightIndex = column < choiceGrid.Columns - 1 && choiceIndex + 1 < orderedChoiceCodes.Count
                ? choiceIndex + 1
                : choiceIndex;
            // A button in the first row points up at itself, so focus cannot leave the chooser
            // upward.
            int topIndex = row > 0 ? choiceIndex - choiceGrid.Columns : choiceIndex;

            button.FocusNeighborLeft = button.GetPathTo(choiceButtons[orderedChoiceCodes[leftIndex]]);
            button.FocusNeighborRight = button.GetPathTo(choiceButtons[orderedChoiceCodes[rightIndex]]);
            button.FocusNeighborTop = button.GetPathTo(choiceButtons[orderedChoiceCodes[topIndex]]);
            // Down goes to the button below if one exists, otherwise to confirm. With 7 codes,
            // index 4 (row 1, column 1) has no index 7 below it, so down reaches confirm even
            // though it is not in the last row.
            button.FocusNeighborBottom = row < choiceRows - 1 && choiceIndex + choiceGrid.Columns < orderedChoiceCodes.Count
                ? button.GetPathTo(choiceButtons[orderedChoiceCodes[choiceIndex + choiceGrid.Columns]])
                : button.GetPathTo(confirmButton);
            // Tab order runs through the choices in list order. The confirm button closes the ring
            // before the first choice and after the last one.
            button.FocusPrevious = choiceIndex > 0
                ? button.GetPathTo(choiceButtons[orderedChoiceCodes[choiceIndex - 1]])
                : button.GetPathTo(confirmButton);
            button.FocusNext = choiceIndex + 1 < orderedChoiceCodes.Count
                ? button.GetPathTo(choiceButtons[orderedChoiceCodes[choiceIndex + 1]])
                : button.GetPathTo(confirmButton);
        }

        // Moving up from confirm targets the middle column of the last row, clamped to the final
        // code. With 9 codes: row 2, column 1 gives index 7. With 7 codes: 6+1 = 7 is clamped to
        // 6. An empty language list would give a negative index here and throw.
        int lastChoiceRow = choiceRows - 1;
        int confirmationColumn = choiceGrid.Columns / 2;
        int topCenterIndex = Math.Min((lastChoiceRow * choiceGrid.Columns) + confirmationColumn,
            orderedChoiceCodes.Count - 1);
        var topCenterButton = choiceButtons[orderedChoiceCodes[topCenterIndex]];
        confirmButton.FocusNeighborTop = confirmButton.GetPathTo(topCenterButton);
        // Down, left and right point at the confirm button itself, so the stick can only leave it
        // upward.
        confirmButton.FocusNeighborBottom = confirmButton.GetPathTo(confirmButton);
        confirmButton.FocusNeighborLeft = confirmButton.GetPathTo(confirmButton);
        confirmButton.FocusNeighborRight = confirmButton.GetPathTo(confirmButton);
        confirmButton.FocusPrevious = confirmButton.GetPathTo(
            choiceButtons[orderedChoiceCodes[^1]]);
        confirmButton.FocusNext = confirmButton.GetPathTo(
            choiceButtons[orderedChoiceCodes[0]]);

        // Every text is fetched in the selected language rather than the current UI language, so
        // the chooser previews the choice before it is applied. Each call rebuilds every button's
        // styles from scratch.
        void UpdateLanguageChooser()
        {
            heading.Text = GameLocalization.Text("MAIN_FIRST_RUN_LANGUAGE_TITLE", selectedLanguageCode);
            introduction.Text = GameLocalization.Text("MAIN_FIRST_RUN_LANGUAGE_INTRO", selectedLanguageCode);
            confirmButton.Text = GameLocalization.Text("MAIN_CONTINUE_BUTTON", selectedLanguageCode);

            foreach ((string code, var button) in choiceButtons)
            {
                bool selected = string.Equals(code, selectedLanguageCode, StringComparison.OrdinalIgnoreCase);
                // During confirmation, only the selected button stays enabled.
                button.Disabled = confirmingLanguage && !selected;
                button.TooltipText = selected
                    ? GameLocalization.Text("MAIN_SELECTED_LANGUAGE_TOOLTIP", selectedLanguageCode)
                    : GameLocalization.Text("MAIN_CHOOSE_LANGUAGE_TOOLTIP", selectedLanguageCode, nativeNames[code]);

                if (choiceLabels.TryGetValue(code, out var nameLabel))
                {
                    nameLabel.AddThemeColorOverride("font_color", selected ? GameTheme.BrassBright : GameTheme.Text);
                }

                // Each button gets a fresh stylebox tinted by selection. The focus style is a
                // separate, untinted one, so the focus outline looks the same on every button.
                var style = GameTheme.ControllerFocusStyle();
                if (selected)
                {
                    style.BgColor = new Color("#1E2A31");
                    style.SetBorderWidthAll(3);
                    style.BorderColor = GameTheme.Brass;
                }
                else
                {
                    style.BgColor = new Color("#141C21");
                    style.BorderColor = new Color("#39545E");
                }

                button.AddThemeStyleboxOverride("normal", style);
                button.AddThemeStyleboxOverride("flat", style);
                button.AddThemeStyleboxOverride("focus", GameTheme.ControllerFocusStyle());
                button.AddThemeColorOverride("font_color", selected ? GameTheme.BrassBright : GameTheme.Text);
            }

            // The feedback line shows only while confirmation runs and is blank otherwise.
            confirmButton.Disabled = confirmingLanguage;
            feedback.Visible = confirmingLanguage;
            feedback.Text = confirmingLanguage
                ? GameLocalization.Text("MAIN_CHECKING_LANGUAGE_FEEDBACK", selectedLanguageCode)
                : "";
        }

        // ButtonDown acts as soon as the button is pressed, not on release. The guard ignores
        // repeats while confirmation is already running.
        confirmButton.ButtonDown += () =>
        {
            if (confirmingLanguage)
            {
                return;
            }

            // The flag is set and the chooser redrawn before ApplyLanguage runs. This disables the
            // other choices and shows the feedback text first.
            confirmingLanguage = true;
            UpdateLanguageChooser();
            // The redraw just disabled the other choices. This call drops focus if the focused
            // control can no longer take it, so no stale outline stays behind.
            UpdateControllerFocusVisibility();

            // As in the settings panel: the applied code is saved, which ends the first run, and
            // the screen already built under the overlay is redrawn in the new language.
            ApplyLanguageChoice(selectedLanguageCode);

            // Clearing the field before QueueFree lets the guard at the top of the method allow a
            // later chooser. QueueFree removes the overlay at the end of the frame.
            _languageChooserOverlay = null;
            overlay.QueueFree();
            FocusStartPageDefault();
        };
        // Draws the initial texts and styles for the starting language before the first frame
        // shows the chooser.
        UpdateLanguageChooser();

        // Deferred so the confirm button is in the tree when it takes focus. The validity check
        // covers an overlay freed before the call runs.
        Callable.From(() =>
        {
            if (IsInstanceValid(confirmButton))
            {
                ActivateControllerFocusNavigation(confirmButton);
            }
        }).CallDeferred();

        // Fade into the first-run language chooser instead of snapping it in.
        panel.Modulate = new Color(1f, 1f, 1f, 0f);
        // The panel starts transparent at 98% scale. The tween is deferred because panel.Size is
        // known only after container layout, and the pivot must sit at the centre so the panel
        // grows evenly.
        panel.Scale = new Vector2(0.98f, 0.98f);
        Callable.From(() =>
        {
            if (!IsInstanceValid(panel) || !IsInstanceValid(overlay))
            {
                return;
            }

            panel.PivotOffset = panel.Size / 2f;
            // The tween is created on the overlay, so it stops when the overlay is freed
            // mid-animation.
            var tween = overlay.CreateTween();
            tween.TweenProperty(panel, "modulate", Colors.White, 0.25)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.Out);
            // Parallel makes the 0.25 s scale change run alongside the fade instead of after it.
            tween.Parallel()
                .TweenProperty(panel, "scale", Vector2.One, 0.25)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.Out);
        }).CallDeferred();
    }

    /// <summary>
    /// Applies the chosen language and saves the code it resolved to, shows it in the settings
    /// panel, and redraws the HUD, the start screen and the game view in it. Returns the applied
    /// code.
    /// </summary>
    private string ApplyLanguageChoice(string languageCode)
    {
        // The settings panel, HUD and screens are refreshed only after ApplyLanguage, so they read
        // texts in the new language.
        string appliedLanguageCode = GameLocalization.ApplyLanguage(languageCode);
        MainWindowPreferences.SaveLanguageCode(appliedLanguageCode);
        _gameSettingsPanel.SetLanguage(appliedLanguageCode);
        RefreshPersistentHudLocalisation();
        UpdateStartModeControls();
        Refresh();
        return appliedLanguageCode;
    }

    /// <summary>
    /// The splash starts fully transparent at ZIndex 400, below the language chooser. Its timeline
    /// is a 0.35 s fade-in, a 3 s hold, then DismissStartupSplash with a 0.28 s fade-out.
    /// </summary>
    private void ShowStartupSplash()
    {
        var splash = new PanelContainer
        {
            Name = "StartupSplash",
            MouseFilter = Control.MouseFilterEnum.Stop,
            ZIndex = 400,
            Modulate = new Color(1, 1, 1, 0)
        };
        splash.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        splash.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#090C0E"), new Color("#090C0E"), 0, 0));
        AddChild(splash);
        _splashScreen = splash;

        var content = new CenterContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        content.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        splash.AddChild(content);

        var stack = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(620, 0),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        stack.AddThemeConstantOverride("separation", 16);
        content.AddChild(stack);

        var logo = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://Images/ValteBex_Logo3.png"),
            ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(0, 170),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        stack.AddChild(logo);

        // Demo builds take their badge and notice from localisation. Other builds use fixed
        // English text.
        string buildLabelText = _isDemoMode
            ? GameLocalization.Text("DEMO_BUILD_LABEL")
            : "ALPHA BUILD";

        var badge = new Label
        {
            Text = buildLabelText,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        GameTheme.ApplyLabel(badge, false, 20);
        badge.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        stack.AddChild(badge);

        string noticeText = _isDemoMode
            ? GameLocalization.Text("DEMO_SPLASH_NOTICE")
            : "ValteBex is still in active development. Features, balance, visuals and saved games may change as the railway grows.";

        var notice = new Label
        {
            Text = noticeText,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        GameTheme.ApplyLabel(notice, true, 14);
        stack.AddChild(notice);

        var hint = new Label
        {
            Text = "Press any key or click to continue",
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        GameTheme.ApplyLabel(hint, true, 12);
        stack.AddChild(hint);

        // The button is added last and anchored full-rect, so it sits above the whole splash and
        // any click dismisses it. FocusMode None keeps it from taking controller focus.
        var dismissButton = new Button
        {
            Flat = true,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand
        };
        dismissButton.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        dismissButton.Pressed += DismissStartupSplash;
        splash.AddChild(dismissButton);

        // The tween is kept in a field so DismissStartupSplash can kill it, which cancels the
        // pending timed callback after an early dismissal.
        _splashTween = splash.CreateTween();
        _splashTween.TweenProperty(splash, "modulate", Colors.White, 0.35)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.Out);
        _splashTween.TweenInterval(3.0f);
        _splashTween.TweenCallback(Callable.From(DismissStartupSplash));
    }

    private void DismissStartupSplash()
    {
        // Ignores a second dismissal, such as a click during the fade-out or the timer firing
        // after a click. The flag is set once and is not cleared in this code.
        if (_splashDismissing || _splashScreen == null || !GodotObject.IsInstanceValid(_splashScreen))
        {
            return;
        }

        _splashDismissing = true;
        var splash = _splashScreen;
        // Killing the running tween stops the 3-second timer from calling this method again. The
        // new tween belongs to the splash, so it ends with it.
        _splashTween?.Kill();
        _splashTween = splash.CreateTween();
        _splashTween.TweenProperty(splash, "modulate", new Color(1, 1, 1, 0), 0.28)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.In);
        // The callback uses the local splash reference, because the fields are cleared inside it.
        // Start-page focus is set only after the splash is gone.
        _splashTween.TweenCallback(Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(splash))
            {
                splash.QueueFree();
            }
            _splashScreen = null;
            _splashTween = null;
            FocusStartPageDefault();
        }));
    }

    /// <summary>
    /// Puts keyboard and controller focus on the given control and switches the controller from map
    /// navigation to focus navigation, scrolling the control into view.
    /// </summary>
    private void ActivateControllerFocusNavigation(Control control)
    {
        // Map navigation is switched off before focus is grabbed. Otherwise the stick input would
        // keep driving the map while a control also holds focus.
        SetControllerMapNavigationActive(false);
        control.GrabFocus();
        _controllerFocusNavigationActive = true;
        ControllerSupport.RevealFocusedControl(control);
    }

    /// <summary>
    /// Keeps the focus outline only where it can be used: outside controller focus navigation, or
    /// when the focus owner can no longer take focus (hidden, freed or just disabled), focus is
    /// released so no stale outline is drawn. Text fields keep their focus for typing.
    /// </summary>
    private void UpdateControllerFocusVisibility()
    {
        // Focus is released if controller focus navigation is off or no usable focus owner remains
        // in the active viewport.
        if (!_controllerFocusNavigationActive ||
            ControllerSupport.GetUsableFocusOwner(ControllerSupport.FindActiveViewport(GetTree().Root)) is null)
        {
            ControllerSupport.ReleasePointerModeControlFocus(GetTree().Root);
        }
    }

    /// <summary>
    /// Fixed 32 px height with a caller-chosen minimum width. ShrinkBegin holds the button at that
    /// width in containers, and ClipText cuts long translated labels instead of widening the
    /// button.
    /// </summary>
    private static void ApplyNavigationButtonTheme(Button button, float minimumWidth)
    {
        GameTheme.ApplyButton(button);
        GameTheme.ApplyButtonPadding(button);
        button.CustomMinimumSize = new Vector2(minimumWidth, 32);
        button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        button.ClipText = true;
    }
}
