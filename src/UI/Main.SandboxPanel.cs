/*
 * Builds the sandbox-creation page of the start screen as a Godot control tree and returns it. The
 * page is a wide map section on the left and a column on the right holding the rival AI settings
 * and the start options. Most sandbox inputs mirror a start-screen control: at build time they
 * copy its items and its current value, and on change they write the new value back before calling
 * a refresh such as UpdateSelectedScenarioDetails or ApplyStartSelectionModes. Those start-screen
 * controls are read during the build, so they must already exist. Static helpers supply the framed
 * sections, the inset panels, the value cards and the option cards.
 */
using Godot;
using ValteBex.Localization;
using ValteBex.Economy;
using ValteBex.Ai;
using System;
using System.Linq;

namespace ValteBex.UI;
public partial class Main
{
    /// <summary>
    /// Builds the page top-down and stores the controls that later refresh code updates in
    /// _startSandbox fields, mostly through object initialisers or out parameters. It reads
    /// _startRandomSeedInput, _startCityNameStyleSelect, _startMapSelect,
    /// _startSandboxAiCountInput, the two AI selects and the auction and advisor toggles, so all of
    /// these must already be built. It ends by filling the map dropdown through
    /// RefreshSandboxMapChoices.
    /// </summary>
    private Control CreateSandboxCreationPanel()
    {
        HBoxContainer layout = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        layout.AddThemeConstantOverride("separation", 16);

        // The map panel's stretch ratio of 1.72 is weighed against the right column's ratio of 1,
        // so spare width splits about 1.72 to 1. That gives the map side about 63 percent of the
        // spare width, while the right column still keeps its 430-pixel minimum.
        PanelContainer mapPanel = CreateSandboxSectionPanel(1.72f);
        layout.AddChild(mapPanel);
        VBoxContainer mapSection = CreateSandboxSectionMargin(mapPanel, 16);

        // Local helper used for all three section headings: a 27-pixel icon, the localised heading
        // in capitals, and a thin brass rule filling the rest of the row.
        Label AddHeading(Container parent, string text, string iconPath)
        {
            HBoxContainer row = new();
            row.AddThemeConstantOverride("separation", 9);
            parent.AddChild(row);
            row.AddChild(new TextureRect
            {
                Texture = GD.Load<Texture2D>(iconPath),
                CustomMinimumSize = new Vector2(27, 27),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = Control.MouseFilterEnum.Ignore
            });
            Label heading = new()
            {
                Text = GameLocalization.Text(text).ToUpperInvariant(),
                VerticalAlignment = VerticalAlignment.Center
            };
            GameTheme.ApplyBodyFont(heading, 17, true);
            heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            row.AddChild(heading);
            // A one-pixel-high rect set to ExpandFill and ShrinkCenter becomes a horizontal rule.
            // It is centred on the heading text and runs to the end of the row; it ignores the
            // mouse so it never catches clicks.
            row.AddChild(new ColorRect
            {
                Color = new Color(GameTheme.Brass, 0.26f),
                CustomMinimumSize = new Vector2(0, 1),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                MouseFilter = Control.MouseFilterEnum.Ignore
            });
            return heading;
        }

        AddHeading(mapSection, "MAIN_WORLD_SETUP", "res://Assets/Icons/sandbox_world.svg");

        HBoxContainer mapSourceRow = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        mapSourceRow.AddThemeConstantOverride("separation", 12);
        mapSection.AddChild(mapSourceRow);
        Label mapSourceLabel = new()
        {
            Text = "MAIN_MAP_SOURCE",
            CustomMinimumSize = new Vector2(90, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        GameTheme.ApplyBodyFont(mapSourceLabel, 12, true);
        mapSourceRow.AddChild(mapSourceLabel);

        // Four columns with no horizontal separation put the four map-source buttons side by side
        // as one joined strip. Each button is ExpandFill, so they share the width evenly.
        GridContainer mapSourceButtons = new()
        {
            Columns = 4,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        mapSourceButtons.AddThemeConstantOverride("h_separation", 0);
        mapSourceRow.AddChild(mapSourceButtons);
        _startSandboxRandomMapButton = new Button
        {
            Text = "MAIN_RANDOM_MAP",
            Icon = GD.Load<Texture2D>("res://Assets/Icons/sandbox_dice.svg"),
            CustomMinimumSize = new Vector2(0, 46),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _startSandboxRandomMapButton.Pressed += () => CreateSandboxFromRandomMap();
        mapSourceButtons.AddChild(_startSandboxRandomMapButton);
        _startSandboxCustomiseMapButton = new Button
        {
            Text = "MAIN_CUSTOMISE_MAP",
            Icon = GD.Load<Texture2D>("res://Assets/Icons/sandbox_cog.svg"),
            CustomMinimumSize = new Vector2(0, 46),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        // Customise and Load bind their handlers directly, while Random map goes through a lambda
        // around CreateSandboxFromRandomMap.
        _startSandboxCustomiseMapButton.Pressed += OpenSandboxMapConfiguration;
        mapSourceButtons.AddChild(_startSandboxCustomiseMapButton);
        _startSandboxSavedMapButton = new Button
        {
            Text = "MAIN_LOAD_MAP",
            Icon = GD.Load<Texture2D>("res://Assets/Icons/sandbox_world.svg"),
            CustomMinimumSize = new Vector2(0, 46),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _startSandboxSavedMapButton.Pressed += OpenSandboxMapSelection;
        mapSourceButtons.AddChild(_startSandboxSavedMapButton);
        // The fourth cell starts as "-" and is disabled and unfocusable, so it shows text but
        // never takes a press or keyboard focus. ClipText stops a long name from widening its grid
        // column.
        _startSandboxLoadedMapButton = new Button
        {
            Text = "-",
            Icon = GD.Load<Texture2D>("res://Assets/Icons/sandbox_world.svg"),
            TooltipText = "MAIN_IMPORTED_MAP",
            CustomMinimumSize = new Vector2(0, 46),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
            Disabled = true,
            FocusMode = FocusModeEnum.None
        };
        mapSourceButtons.AddChild(_startSandboxLoadedMapButton);

        // ShrinkBegin keeps the preview panel at its content height instead of letting it take the
        // map section's spare vertical space.
        PanelContainer previewPanel = CreateSandboxPanel();
        previewPanel.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        mapSection.AddChild(previewPanel);
        MarginContainer previewMargin = new();
        foreach (string margin in new[] { "margin_left", "margin_top", "margin_right", "margin_bottom" })
        {
            previewMargin.AddThemeConstantOverride(margin, DisplayConfirmationSeconds);
        }
        previewPanel.AddChild(previewMargin);
        VBoxContainer previewContent = new();
        previewContent.AddThemeConstantOverride("separation", 7);
        previewMargin.AddChild(previewContent);
        HBoxContainer previewHeader = new();
        previewHeader.AddThemeConstantOverride("separation", 8);
        previewContent.AddChild(previewHeader);
        VBoxContainer previewText = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        previewText.AddThemeConstantOverride("separation", 2);
        previewHeader.AddChild(previewText);
        // The title and the hidden description are kept in fields so the preview refresh can
        // rewrite them for the chosen map.
        _startSandboxPreviewTitle = new Label { Text = "MAIN_SEEDED_SANDBOX_TITLE" };
        GameTheme.ApplyBodyFont(_startSandboxPreviewTitle, 18, true);
        _startSandboxPreviewTitle.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        previewText.AddChild(_startSandboxPreviewTitle);
        _startSandboxPreviewDescription = new Label
        {
            Text = "MAIN_SEEDED_SANDBOX_DESCRIPTION",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Visible = false
        };
        GameTheme.ApplyLabel(_startSandboxPreviewDescription, true, 12);
        previewText.AddChild(_startSandboxPreviewDescription);
        previewHeader.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://Assets/Icons/sandbox_compass.svg"),
            CustomMinimumSize = new Vector2(38, 38),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Modulate = new Color(1f, 1f, 1f, 0.66f),
            MouseFilter = Control.MouseFilterEnum.Ignore
        });
        // The frame has a 300-pixel minimum height. ClipContents stops the preview from drawing
        // past the frame.
        PanelContainer mapImageFrame = new()
        {
            CustomMinimumSize = new Vector2(0, 300),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            ClipContents = true
        };
        mapImageFrame.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#070c0e"),
            new Color(GameTheme.Brass, 0.72f), 5, 2));
        _startSandboxMapPreview = new CampaignScenarioPreview
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        mapImageFrame.AddChild(_startSandboxMapPreview);
        // The status label is a second child of the same PanelContainer, so it is laid over the
        // map preview rather than placed below it. It starts hidden.
        _startSandboxMapPreviewStatus = new Label
        {
            Visible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        // FullRect anchors stretch the status text over the whole frame so its centred alignment
        // lands in the middle of the preview. Its Ignore mouse filter lets pointer input reach the
        // preview beneath.
        _startSandboxMapPreviewStatus.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        GameTheme.ApplyLabel(_startSandboxMapPreviewStatus, true, 12);
        mapImageFrame.AddChild(_startSandboxMapPreviewStatus);
        previewContent.AddChild(mapImageFrame);

        // Six statistic cards are placed in one row. Each out parameter stores that card's value
        // label in a field, and each value starts as "-" until the preview fills it.
        HBoxContainer parameterCards = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        parameterCards.AddThemeConstantOverride("separation", 6);
        parameterCards.AddChild(CreateSandboxValueCard("MAIN_SANDBOX_SIZE",
            "res://Assets/Icons/sandbox_world.svg", out _startSandboxSizeValue));
        parameterCards.AddChild(CreateSandboxValueCard("MAIN_SANDBOX_TOWNS",
            "res://Assets/Icons/sandbox_opponents.svg", out _startSandboxTownsValue));
        parameterCards.AddChild(CreateSandboxValueCard("MAIN_SANDBOX_PORTS",
            "res://Assets/Icons/sandbox_compass.svg", out _startSandboxPortsValue));
        parameterCards.AddChild(CreateSandboxValueCard("MAIN_SANDBOX_INDUSTRIES",
            "res://Assets/Icons/sandbox_train.svg", out _startSandboxIndustriesValue));
        parameterCards.AddChild(CreateSandboxValueCard("MAIN_SANDBOX_TERRAIN",
            "res://Assets/Icons/sandbox_skill.svg", out _startSandboxTerrainValue));
        parameterCards.AddChild(CreateSandboxValueCard("MAIN_SANDBOX_BALANCE",
            "res://Assets/Icons/sandbox_cog.svg", out _startSandboxBalanceValue));
        previewContent.AddChild(parameterCards);
        // The meta line starts hidden and uses a muted gold override on top of the label style.
        _startSandboxPreviewMeta = new Label
        {
            Text = "MAIN_SEEDED_SANDBOX_META",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Visible = false
        };
        GameTheme.ApplyLabel(_startSandboxPreviewMeta, true, 11);
        _startSandboxPreviewMeta.AddThemeColorOverride("font_color", new Color("#bda667"));
        previewContent.AddChild(_startSandboxPreviewMeta);

        HBoxContainer seedRow = new();
        seedRow.AddThemeConstantOverride("separation", 9);
        Label seedLabel = new()
        {
            Text = "MAIN_SEED",
            CustomMinimumSize = new Vector2(105, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        GameTheme.ApplyBodyFont(seedLabel, 13, true);
        seedRow.AddChild(seedLabel);
        // The seed range starts at 1, so zero and negative seeds cannot be entered here. The upper
        // bound is int.MaxValue with whole steps, and the starting value is copied from
        // _startRandomSeedInput so both controls begin equal.
        _startSandboxSeedDisplay = new SpinBox
        {
            MinValue = 1,
            MaxValue = int.MaxValue,
            Step = 1,
            Value = _startRandomSeedInput.Value,
            CustomMinimumSize = new Vector2(238, 46),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin
        };
        ApplySandboxSpinBoxStyle(_startSandboxSeedDisplay);
        // int.MaxValue, 2147483647, has ten digits, so a minimum width of twelve characters fits
        // the largest allowed seed without clipping.
        _startSandboxSeedDisplay.GetLineEdit().AddThemeConstantOverride("minimum_character_width", 12);
        // The start-screen seed is written first, so UpdateSelectedScenarioDetails reads the new
        // seed. The preview only refreshes once this panel is in the scene tree, which skips any
        // value changes made while the panel is still being built.
        _startSandboxSeedDisplay.ValueChanged += value =>
        {
            _startRandomSeedInput.Value = value;
            if (IsInsideTree())
            {
                UpdateSelectedScenarioDetails();
            }
        };
        seedRow.AddChild(_startSandboxSeedDisplay);
        Button regenerateSeedButton = new()
        {
            Text = "MAIN_GENERATE_NEW_SEED",
            Icon = GD.Load<Texture2D>("res://Assets/Icons/sandbox_dice.svg"),
            TooltipText = "MAIN_GENERATE_NEW_SEED_TOOLTIP",
            CustomMinimumSize = new Vector2(150, 50)
        };
        GameTheme.ApplyAccentButton(regenerateSeedButton);
        GameTheme.ApplyBodyFont(regenerateSeedButton, 13, true);
        // GenerateNewSandboxSeed handles new seeds; the spin box's ValueChanged handler below is
        // what writes a seed back to the start screen.
        regenerateSeedButton.Pressed += GenerateNewSandboxSeed;
        seedRow.AddChild(regenerateSeedButton);
        _startSandboxTownStyleDisplay = new OptionButton
        {
            CustomMinimumSize = new Vector2(220, 44),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        // Items are copied with both their text and their id in the same order, so an index in
        // this dropdown points to the same entry in _startCityNameStyleSelect. The ItemSelected
        // handler relies on that when it writes the index straight back.
        for (int i = 0; i < _startCityNameStyleSelect.ItemCount; i++)
        {
            _startSandboxTownStyleDisplay.AddItem(_startCityNameStyleSelect.GetItemText(i), _startCityNameStyleSelect.GetItemId(i));
        }
        _startSandboxTownStyleDisplay.Select(_startCityNameStyleSelect.Selected);
        ApplySandboxInputButtonStyle(_startSandboxTownStyleDisplay);
        GameTheme.ApplyButtonPadding(_startSandboxTownStyleDisplay, 17, 8);
        // Godot's ItemSelected passes the index as a long, which is narrowed to int for Selected.
        // As with the seed, the start-screen value is written before the in-tree check, so it
        // stays in sync even while the panel is still being built.
        _startSandboxTownStyleDisplay.ItemSelected += index =>
        {
            _startCityNameStyleSelect.Selected = (int)index;
            if (IsInsideTree())
            {
                UpdateSelectedScenarioDetails();
            }
        };
        seedRow.AddChild(_startSandboxTownStyleDisplay);
        mapSection.AddChild(seedRow);

        HBoxContainer mapRow = new();
        mapRow.AddThemeConstantOverride("separation", 9);
        Label mapLabel = new()
        {
            Text = "MAIN_MAP",
            CustomMinimumSize = new Vector2(105, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        GameTheme.ApplyBodyFont(mapLabel, 13, true);
        mapRow.AddChild(mapLabel);
        // The map dropdown is left empty here and filled by RefreshSandboxMapChoices at the end of
        // the build. A selection is written back by index to _startMapSelect and refreshes only
        // the map preview, not the full scenario details.
        _startSandboxMapDisplay = new OptionButton
        {
            CustomMinimumSize = new Vector2(0, 40),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        ApplySandboxInputButtonStyle(_startSandboxMapDisplay);
        _startSandboxMapDisplay.ItemSelected += index =>
        {
            _startMapSelect.Selected = (int)index;
            if (IsInsideTree())
            {
                UpdateSandboxMapPreview();
            }
        };
        mapRow.AddChild(_startSandboxMapDisplay);
        // The map row is built hidden. Its dropdown is still created and filled, so
        // RefreshSandboxMapChoices and the selection handler work whether or not the row is shown.
        mapRow.Visible = false;
        mapSection.AddChild(mapRow);

        HBoxContainer advancedRow = new();
        advancedRow.AddThemeConstantOverride("separation", 9);
        // An empty 105-pixel spacer matches the width of the seed and map labels, so the advanced
        // button lines up with the input column above it.
        advancedRow.AddChild(new Control { CustomMinimumSize = new Vector2(105, 0) });
        Button advancedSetupButton = new()
        {
            Text = GameLocalization.Text("MAIN_AI_ADVANCED_SETUP").ToUpperInvariant(),
            Icon = GD.Load<Texture2D>("res://Assets/Icons/sandbox_settings.svg"),
            TooltipText = "MAIN_ADVANCED_SETUP_DESCRIPTION",
            CustomMinimumSize = new Vector2(320, 50),
            ExpandIcon = false,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin
        };
        ApplySandboxInputButtonStyle(advancedSetupButton);
        GameTheme.ApplyBodyFont(advancedSetupButton, 15, true);
        GameTheme.ApplyButtonPadding(advancedSetupButton, 18, 9);
        // The advanced setup button opens the advanced setup panel (years, victory, auctions,
        // requests and land surveys) with the current advanced configuration.
        advancedSetupButton.Pressed += () => _sandboxAdvancedSetupPanel.ShowConfiguration(_sandboxAdvancedConfiguration);
        advancedRow.AddChild(advancedSetupButton);
        // The trailing ExpandFill spacer takes the leftover width, so the advanced button keeps
        // its own 320-pixel width at the left.
        advancedRow.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        mapSection.AddChild(advancedRow);

        // The right column has a stretch ratio of 1 against the map panel's 1.72, and a 430-pixel
        // minimum that holds even when the window is narrow.
        VBoxContainer rightColumn = new()
        {
            CustomMinimumSize = new Vector2(430, 0),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = 1f
        };
        rightColumn.AddThemeConstantOverride("separation", 14);
        layout.AddChild(rightColumn);

        // Inside the right column, the AI panel's ratio of 1.25 against the options panel's 1.0
        // splits spare height about 56 to 44 percent, since both expand vertically.
        PanelContainer aiPanel = CreateSandboxSectionPanel(1.25f);
        rightColumn.AddChild(aiPanel);
        VBoxContainer aiSection = CreateSandboxSectionMargin(aiPanel, 16);
        // This replaces the 10-pixel separation that CreateSandboxSectionMargin set, giving the
        // rivals section a tighter spacing of 7.
        aiSection.AddThemeConstantOverride("separation", 7);
        AddHeading(aiSection, "MAIN_AI_OPPONENTS_TITLE", "res://Assets/Icons/sandbox_opponents.svg");
        HBoxContainer aiMainRow = new() { CustomMinimumSize = new Vector2(0, 58) };
        aiMainRow.AddThemeConstantOverride("separation", DisplayConfirmationSeconds);
        VBoxContainer aiText = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin
        };
        aiText.AddThemeConstantOverride("separation", 4);
        Label aiDescription = new()
        {
            Text = "MAIN_AI_OPPONENTS_DESCRIPTION",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        GameTheme.ApplyLabel(aiDescription, true, 14);
        aiText.AddChild(aiDescription);
        aiMainRow.AddChild(aiText);
        PanelContainer aiCount = CreateSandboxPanel();
        aiCount.CustomMinimumSize = new Vector2(122, 58);
        aiCount.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        MarginContainer aiCountMargin = new();
        aiCountMargin.AddThemeConstantOverride("margin_left", 9);
        aiCountMargin.AddThemeConstantOverride("margin_top", 5);
        aiCountMargin.AddThemeConstantOverride("margin_right", 9);
        aiCountMargin.AddThemeConstantOverride("margin_bottom", 5);
        aiCount.AddChild(aiCountMargin);
        VBoxContainer aiCountContent = new();
        aiCountContent.AddThemeConstantOverride("separation", 1);
        aiCountMargin.AddChild(aiCountContent);
        // The rival count runs from 0 to the number of names in AiCharacterRoster.Names, so there
        // are never more rivals than roster names. It starts from _startSandboxAiCountInput.
        _startSandboxAiCountDisplay = new SpinBox
        {
            MinValue = 0,
            MaxValue = AiCharacterRoster.Names.Count,
            Step = 1,
            Value = _startSandboxAiCountInput.Value,
            CustomMinimumSize = new Vector2(104, 30)
        };
        // The count is written back first, and then ApplyStartSelectionModes runs without an
        // in-tree check. The seed and town-style handlers do have that check.
        _startSandboxAiCountDisplay.ValueChanged += value =>
        {
            _startSandboxAiCountInput.Value = value;
            ApplyStartSelectionModes();
        };
        ApplySandboxSpinBoxStyle(_startSandboxAiCountDisplay);
        _startSandboxAiCountDisplay.GetLineEdit().AddThemeFontSizeOverride("font_size", 17);
        _startSandboxAiCountDisplay.GetLineEdit().Alignment = HorizontalAlignment.Center;
        aiCountContent.AddChild(_startSandboxAiCountDisplay);
        Label aiCountLabel = new()
        {
            Text = "MAIN_AI_RIVALS",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        GameTheme.ApplyLabel(aiCountLabel, true, 9);
        aiCountContent.AddChild(aiCountLabel);
        aiMainRow.AddChild(aiCount);
        aiSection.AddChild(aiMainRow);
        HBoxContainer aiProfileRow = new();
        aiProfileRow.AddThemeConstantOverride("separation", 9);
        _startSandboxAiDifficultyDisplay = new OptionButton();
        // Each AiDifficulty value becomes an item whose id is the enum's integer value. A final
        // Custom item uses CustomAiChoiceId so the handler can tell it apart from a real
        // difficulty.
        foreach (AiDifficulty difficulty in Enum.GetValues<AiDifficulty>())
        {
            _startSandboxAiDifficultyDisplay.AddItem(GameLocalization.AiDifficultyName(difficulty), (int)difficulty);
        }
        _startSandboxAiDifficultyDisplay.AddItem(GameLocalization.Text("MAIN_AI_CUSTOM"), CustomAiChoiceId);
        // The selection is copied by index from _startSandboxAiDifficultySelect. The two lists
        // show the same entry only while the start-screen select lists the same items in the same
        // order.
        _startSandboxAiDifficultyDisplay.Select(_startSandboxAiDifficultySelect.Selected);
        _startSandboxAiDifficultyDisplay.ItemSelected += HandleSandboxAiDifficultySelected;
        // CreateSandboxControlPanel sizes and styles the dropdown, wraps it with a title and an
        // icon, and returns the description label. That label is stored so the description can be
        // rewritten when the choice changes.
        aiProfileRow.AddChild(CreateSandboxControlPanel(
            "MAIN_AI_SKILL_LEVEL",
            "MAIN_AI_SKILL_DESCRIPTION",
            "res://Assets/Icons/sandbox_skill.svg",
            _startSandboxAiDifficultyDisplay,
            out _startSandboxAiDifficultyDescription));
        // Play styles are cloned item by item from the start-screen select, keeping text and id,
        // and then a Custom entry with CustomAiChoiceId is appended. The selection is copied by
        // index, as with difficulty.
        _startSandboxAiPersonalityDisplay = new OptionButton();
        for (int i = 0; i < _startSandboxAiPersonalitySelect.ItemCount; i++)
        {
            _startSandboxAiPersonalityDisplay.AddItem(_startSandboxAiPersonalitySelect.GetItemText(i), _startSandboxAiPersonalitySelect.GetItemId(i));
        }
        _startSandboxAiPersonalityDisplay.AddItem(GameLocalization.Text("MAIN_AI_CUSTOM"), CustomAiChoiceId);
        _startSandboxAiPersonalityDisplay.Select(_startSandboxAiPersonalitySelect.Selected);
        _startSandboxAiPersonalityDisplay.ItemSelected += HandleSandboxAiPersonalitySelected;
        aiProfileRow.AddChild(CreateSandboxControlPanel(
            "MAIN_AI_PLAY_STYLE",
            "MAIN_AI_STYLE_DESCRIPTION",
            "res://Assets/Icons/sandbox_style.svg",
            _startSandboxAiPersonalityDisplay,
            out _startSandboxAiPersonalityDescription));
        aiSection.AddChild(aiProfileRow);
        Button configureAiButton = new()
        {
            Text = GameLocalization.Text("MAIN_CONFIGURE_RIVALS").ToUpperInvariant(),
            Icon = GD.Load<Texture2D>("res://Assets/Icons/sandbox_opponents.svg"),
            TooltipText = "MAIN_CONFIGURE_RIVALS_DESCRIPTION",
            CustomMinimumSize = new Vector2(0, 70),
            ExpandIcon = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        ApplySandboxInputButtonStyle(configureAiButton);
        GameTheme.ApplyBodyFont(configureAiButton, 16, true);
        GameTheme.ApplyButtonPadding(configureAiButton, 18, 11);
        // The wide button opens the per-rival configuration through OpenSandboxAiConfiguration.
        configureAiButton.Pressed += OpenSandboxAiConfiguration;
        aiSection.AddChild(configureAiButton);

        // The options panel gets a ratio of 1.0. Setting its vertical flag to ExpandFill here
        // repeats what CreateSandboxSectionPanel already set.
        PanelContainer optionsPanel = CreateSandboxSectionPanel(1.0f);
        optionsPanel.SizeFlagsVertical = SizeFlags.ExpandFill;
        rightColumn.AddChild(optionsPanel);
        VBoxContainer optionsSection = CreateSandboxSectionMargin(optionsPanel, 16);
        AddHeading(optionsSection, "MAIN_START_OPTIONS", "res://Assets/Icons/sandbox_start.svg");
        // The auction check box starts from _startCompanyAuctionToggle. A toggle writes back to it
        // and then re-applies the start selection modes, just as the rival count does.
        _startSandboxAuctionDisplay = new CheckBox
        {
            Text = "MAIN_SANDBOX_USE_COMPANY_AUCTION",
            ButtonPressed = _startCompanyAuctionToggle.ButtonPressed
        };
        _startSandboxAuctionDisplay.Toggled += pressed =>
        {
            _startCompanyAuctionToggle.ButtonPressed = pressed;
            ApplyStartSelectionModes();
        };
        // Passing true for prominent gives the auction card its brass-bordered style, which marks
        // it apart from the advisor card.
        optionsSection.AddChild(CreateSandboxOptionRow(
            _startSandboxAuctionDisplay,
            "MAIN_SANDBOX_AUCTION_DESCRIPTION",
            "res://Assets/Icons/sandbox_auction.svg",
            true));
        _startSandboxAdvisorDisplay = new CheckBox
        {
            Text = GameLocalization.Text("MAIN_ADVISOR_MODE_SHORT").ToUpperInvariant(),
            ButtonPressed = _startAdvisorModeToggle.ButtonPressed
        };
        // The advisor toggle writes back to _startAdvisorModeToggle. It then calls
        // RefreshSandboxControlSync instead of ApplyStartSelectionModes.
        _startSandboxAdvisorDisplay.Toggled += pressed =>
        {
            _startAdvisorModeToggle.ButtonPressed = pressed;
            RefreshSandboxControlSync();
        };
        optionsSection.AddChild(CreateSandboxOptionRow(
            _startSandboxAdvisorDisplay,
            "MAIN_ADVISOR_OPTION_DESCRIPTION",
            "res://Assets/Icons/sandbox_advisor.svg"));
        // This runs last, once _startSandboxMapDisplay exists, so the hidden map dropdown is
        // filled before the page is returned.
        RefreshSandboxMapChoices();
        return layout;
    }

    /// <summary>
    /// Rebuilds the sandbox map dropdown from _startMapSelect. It returns at once if the page has
    /// not been built, which makes it callable at any time. Items are cleared and copied with text
    /// and id, so indices match the start-screen list.
    /// </summary>
    private void RefreshSandboxMapChoices()
    {
        if (_startSandboxMapDisplay == null)
        {
            return;
        }
        _startSandboxMapDisplay.Clear();
        for (int i = 0; i < _startMapSelect.ItemCount; i++)
        {
            _startSandboxMapDisplay.AddItem(_startMapSelect.GetItemText(i), _startMapSelect.GetItemId(i));
        }
        // The upper bound is at least 0, so Math.Clamp never gets a maximum below its minimum,
        // which would throw. For example, with 3 items a selection of 5 becomes 2, and a selection
        // of -1 becomes 0. With no items both bounds are 0.
        _startSandboxMapDisplay.Select(Math.Clamp(_startMapSelect.Selected, 0, Math.Max(0, _startSandboxMapDisplay.ItemCount - 1)));
    }

    /// <summary>
    /// One of the large framed sections of the sandbox page. It expands both ways, and the stretch
    /// ratio sets its share of the row or column it sits in.
    /// </summary>
    private static PanelContainer CreateSandboxSectionPanel(float stretchRatio)
    {
        PanelContainer panel = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = stretchRatio
        };
        StyleBoxFlat style = GameTheme.Panel(new Color("#0B151A", 0.94f), new Color("#5C4A22"), 7, 1);
        // A soft black shadow, 8 pixels wide and shifted 2 pixels down, makes each large section
        // read as raised above the background.
        style.ShadowColor = new Color(0, 0, 0, 0.42f);
        style.ShadowSize = 8;
        style.ShadowOffset = new Vector2I(0, 2);
        panel.AddThemeStyleboxOverride("panel", style);
        return panel;
    }

    /// <summary>
    /// Pads a section panel evenly on every side and returns the column its content goes in.
    /// </summary>
    private static VBoxContainer CreateSandboxSectionMargin(PanelContainer panel, int margin)
    {
        MarginContainer padding = new();
        foreach (string side in new[] { "margin_left", "margin_top", "margin_right", "margin_bottom" })
        {
            padding.AddThemeConstantOverride(side, margin);
        }
        panel.AddChild(padding);
        VBoxContainer section = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        // The default spacing between section children is 10 pixels. Callers may override it after
        // the call, as the rivals section does.
        section.AddThemeConstantOverride("separation", 10);
        padding.AddChild(section);
        return section;
    }

    /// <summary>
    /// A dark inset panel for content set inside a section, such as the map preview or a value
    /// card.
    /// </summary>
    private static PanelContainer CreateSandboxPanel()
    {
        PanelContainer panel = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#081116", 0.96f), new Color("#34464E"), 6, 1));
        return panel;
    }

    /// <summary>
    /// A small card with an icon, a title and a value that starts as "-"; the value label is handed
    /// back so the preview statistics can be written into it.
    /// </summary>
    private static PanelContainer CreateSandboxValueCard(string title, string iconPath, out Label value)
    {
        PanelContainer card = CreateSandboxPanel();
        // A 56-pixel minimum height keeps all cards the same height when a value label is empty or
        // short.
        card.CustomMinimumSize = new Vector2(0, 56);
        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 8);
        margin.AddThemeConstantOverride("margin_top", 6);
        margin.AddThemeConstantOverride("margin_right", 8);
        margin.AddThemeConstantOverride("margin_bottom", 6);
        card.AddChild(margin);
        VBoxContainer content = new();
        content.AddThemeConstantOverride("separation", 2);
        margin.AddChild(content);
        HBoxContainer titleRow = new();
        titleRow.AddThemeConstantOverride("separation", 5);
        content.AddChild(titleRow);
        titleRow.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>(iconPath),
            CustomMinimumSize = new Vector2(15, 15),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Modulate = new Color(1f, 1f, 1f, 0.72f),
            MouseFilter = Control.MouseFilterEnum.Ignore
        });
        // TrimEllipsis on the title and the value cuts long text with an ellipsis. This keeps one
        // long statistic from widening its card and squeezing the other five in the row.
        Label titleLabel = new()
        {
            Text = title,
            VerticalAlignment = VerticalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        GameTheme.ApplyBodyFont(titleLabel, 10, true);
        // The title is drawn in slightly faded brass at 0.86 alpha, so it sits behind the brighter
        // value text below it.
        titleLabel.AddThemeColorOverride("font_color", new Color(GameTheme.Brass, 0.86f));
        titleRow.AddChild(titleLabel);
        value = new Label
        {
            Text = "-",
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        GameTheme.ApplyBodyFont(value, 14, true);
        value.AddThemeColorOverride("font_color", GameTheme.Text);
        content.AddChild(value);
        return card;
    }

    /// <summary>
    /// A framed choice for the rivals section: icon and title, the given control, and a
    /// description handed back so it can follow the selection.
    /// </summary>
    private static PanelContainer CreateSandboxControlPanel(string title, string description, string iconPath,
        Control control, out Label descriptionLabel)
    {
        PanelContainer panel = CreateSandboxPanel();
        panel.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddThemeConstantOverride("margin_bottom", 9);
        panel.AddChild(margin);
        VBoxContainer content = new();
        content.AddThemeConstantOverride("separation", 6);
        margin.AddChild(content);
        HBoxContainer titleRow = new();
        titleRow.AddThemeConstantOverride("separation", 7);
        content.AddChild(titleRow);
        titleRow.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>(iconPath),
            CustomMinimumSize = new Vector2(20, 20),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore
        });
        Label titleLabel = new()
        {
            Text = title,
            VerticalAlignment = VerticalAlignment.Center
        };
        GameTheme.ApplyBodyFont(titleLabel, 12, true);
        titleLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        titleRow.AddChild(titleLabel);
        // The panel overrides the caller's sizing: the control fills the width and is at least 40
        // pixels tall.
        control.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        control.CustomMinimumSize = new Vector2(0, 40);
        // Only Button-derived controls get the sandbox input style. An OptionButton counts as one,
        // while any other control is added with its own look.
        if (control is Button button)
        {
            ApplySandboxInputButtonStyle(button);
        }
        content.AddChild(control);
        descriptionLabel = new Label
        {
            Text = description,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(descriptionLabel, true, 11);
        content.AddChild(descriptionLabel);
        return panel;
    }

    /// <summary>
    /// One start option as a small card: a line with the icon and check box, and the description
    /// beneath it in the card's content column. A prominent card takes a brass border.
    /// </summary>
    private static PanelContainer CreateSandboxOptionRow(CheckBox toggle, string description, string iconPath,
        bool prominent = false)
    {
        PanelContainer card = CreateSandboxPanel();
        // A prominent card replaces the "panel" style box that CreateSandboxPanel set, giving a
        // warmer fill and a brass border.
        if (prominent)
        {
            card.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#15140C", 0.96f), new Color("#80652D"), 6, 1));
        }
        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddThemeConstantOverride("margin_bottom", 9);
        card.AddChild(margin);
        VBoxContainer content = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        content.AddThemeConstantOverride("separation", 4);
        margin.AddChild(content);
        HBoxContainer toggleRow = new();
        toggleRow.AddThemeConstantOverride("separation", 9);
        content.AddChild(toggleRow);
        toggleRow.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>(iconPath),
            CustomMinimumSize = new Vector2(26, 26),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore
        });
        // The check box expands to fill the row after the icon, which widens its clickable area.
        // Its text turns bright brass on hover.
        toggle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        toggle.AddThemeColorOverride("font_color", GameTheme.Text);
        toggle.AddThemeColorOverride("font_hover_color", GameTheme.BrassBright);
        GameTheme.ApplyBodyFont(toggle, 14, true);
        toggleRow.AddChild(toggle);
        Label descriptionLabel = new()
        {
            Text = description,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        GameTheme.ApplyLabel(descriptionLabel, true, 12);
        content.AddChild(descriptionLabel);
        return card;
    }
}
