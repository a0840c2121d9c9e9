/*
 * Builds the whole start screen in one pass: a full-window backdrop, a scrolling framed panel, a
 * header with the logo and profile controls, a home page of mode cards and a hidden setup page
 * with every field any mode might need. Field controls are created once and kept in Main's fields;
 * their selection events feed back into UpdateStartModeControls and UpdateSelectedScenarioDetails,
 * which decide what shows. Demo and full builds differ in several places: which mode cards appear,
 * the welcome and store rows, where the version label sits and whether Steam lobby invites are
 * wired. The order matters: campaign definitions are loaded first, the start mode is selected only
 * once every field exists, and the multiplayer panel and lobby network come last.
 */
using Godot;
using Godot.Collections;
using ValteBex.Ai;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Scenarios;
using ValteBex.UI;
using ValteBex.World;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using static Godot.BoxContainer;

namespace ValteBex.UI;

/// <summary>Root controller for the playable map, menus, HUD, campaign, challenge and demo flows.</summary>
public partial class Main : Control
{
  /// <summary>
  /// Each control is created, styled, attached and stored in a field here, so any later method that
  /// reads one of those fields needs this method to have run first.
  /// </summary>
  private void BuildStartScreen()
  {
    // Runs first because the campaign dropdown further down loops over _campaignDefinitions to
    // fill its items.
    LoadCampaignDefinitions();
    // In demo mode the selected mode is set to Scenario before any control exists. SelectStartMode
    // near the end of this method picks Scenario again for the demo, so both steps agree.
    if (_isDemoMode)
      _selectedStartGameMode = StartGameMode.Scenario;
    // The root panel stops mouse input and uses z index 200, so clicks do not reach the map under
    // it while it is visible.
    _startScreen = new PanelContainer { Name = "StartScreen", MouseFilter = MouseFilterEnum.Stop, ZIndex = 200 };
    _startScreen.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    _startScreen.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#080B0D"), new Color("#080B0D")));
    AddChild(_startScreen);

    // The full-screen backdrop is stretched with KeepAspectCovered, so it fills any window shape
    // by cropping rather than letterboxing. It ignores the mouse so clicks pass through to the
    // controls.
    var backdrop = new TextureRect
    {
      Texture = GD.Load<Texture2D>("res://Images/Menu/main-menu-backdrop.png"),
      ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
      StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
      MouseFilter = MouseFilterEnum.Ignore
    };
    backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    _startScreen.AddChild(backdrop);

    // A 56% translucent tint drawn over the backdrop to darken it.
    var darken = new ColorRect { Color = new Color("#071015", 0.56f), MouseFilter = MouseFilterEnum.Ignore };
    darken.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    _startScreen.AddChild(darken);

    // The outer margin is stored in a field and sized to the full rect. UpdateStartScreenLayout is
    // called after it and the content panel are assigned.
    _startScreenOuterMargin = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
    _startScreen.AddChild(_startScreenOuterMargin);
    _startScreenOuterMargin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    // Scrolling is vertical only. When the window is shorter than the form, the user scrolls
    // instead of the form being clipped, and the width never scrolls.
    var startScreenScroll = new ScrollContainer
    {
      Name = "StartScreenScroll",
      HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
      VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ExpandFill
    };
    _startScreenOuterMargin.AddChild(startScreenScroll);
    // Centres the framed content panel inside the scroll area. The panel sits in the middle when
    // the window is larger than the content.
    var startContentHost = new CenterContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
    startScreenScroll.AddChild(startContentHost);

    _startScreenContentPanel = new PanelContainer();
    // The same backdrop appears again inside the frame at 28% opacity under a 72% dark tint.
    // Together with the ornament frame, these three layers form the card's background.
    _startScreenContentPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#10171D", 0.90f), new Color("#8A6A25", 0.82f), DisplayConfirmationSeconds, 2));
    startContentHost.AddChild(_startScreenContentPanel);
    // Called before the frame's children are added. It works on the margin and panel fields
    // assigned just above, not on anything built later.
    UpdateStartScreenLayout();

    var frameBackdrop = new TextureRect
    {
      Texture = GD.Load<Texture2D>("res://Images/Menu/main-menu-backdrop.png"),
      ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
      StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
      Modulate = new Color(1f, 1f, 1f, 0.28f),
      MouseFilter = MouseFilterEnum.Ignore
    };
    _startScreenContentPanel.AddChild(frameBackdrop);
    var frameDarken = new ColorRect { Color = new Color("#061015", 0.72f), MouseFilter = MouseFilterEnum.Ignore };
    _startScreenContentPanel.AddChild(frameDarken);
    // The ornament frame is the last background layer and ignores the mouse, so buttons placed
    // over it still get clicks.
    _startScreenContentPanel.AddChild(new CampaignOrnamentFrame
    {
      FrameColour = new Color("#A77C2E"),
      FrameInset = 5f,
      DrawInnerRule = false,
      LargeCorners = true,
      MouseFilter = MouseFilterEnum.Ignore
    });

    // Fixed inner padding of 34 px on the sides and 22 px top and bottom between the frame and the
    // form.
    _startScreenContentMargin = new MarginContainer();
    _startScreenContentMargin.AddThemeConstantOverride("margin_left", 34);
    _startScreenContentMargin.AddThemeConstantOverride("margin_top", 22);
    _startScreenContentMargin.AddThemeConstantOverride("margin_right", 34);
    _startScreenContentMargin.AddThemeConstantOverride("margin_bottom", 22);
    _startScreenContentPanel.AddChild(_startScreenContentMargin);

    // The form stacks the header, home page and setup page in that order with 14 px gaps. Only one
    // of the two pages is shown at a time.
    _startScreenForm = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
    _startScreenForm.AddThemeConstantOverride("separation", 14);
    _startScreenContentMargin.AddChild(_startScreenForm);

    // Header row: logo centred between a spacer (left) and the account card (right), both
    // of the same minimum width, so the logo sits on the page's horizontal centre line.
    var headerGrid = new GridContainer { Columns = 3, SizeFlagsHorizontal = SizeFlags.ExpandFill };
    headerGrid.AddThemeConstantOverride("h_separation", 18);
    _startScreenForm.AddChild(headerGrid);

    // This empty left cell is given the same minimum width as the account card on the right. The
    // width balances the grid so the expanding logo column ends up centred.
    var mapPreviewHost = new Control { CustomMinimumSize = new Vector2(StartHeaderSideWidth, 0) };
    headerGrid.AddChild(mapPreviewHost);

    var logoHost = new CenterContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    headerGrid.AddChild(logoHost);
    _startHeaderLogo = new TextureRect
    {
      Texture = GD.Load<Texture2D>("res://Images/ValteBex_Logo3.png"),
      ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional,
      StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
      CustomMinimumSize = new Vector2(0f, 170f),
      SizeFlagsHorizontal = SizeFlags.ExpandFill
    };
    logoHost.AddChild(_startHeaderLogo);
    // The tween loops without end, easing the logo to a warm tint over 3.2 s and back to white
    // over 3.2 s. That gives a 6.4 s glow cycle tied to the logo node.
    var logoGlow = _startHeaderLogo.CreateTween().SetLoops();
    logoGlow.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
    logoGlow.TweenProperty(_startHeaderLogo, "modulate", new Color("#FFF1C2"), 3.2f);
    logoGlow.TweenProperty(_startHeaderLogo, "modulate", Colors.White, 3.2f);

    // The right-hand account card holds the profile dropdown, portrait button and profile menu.
    // Its minimum width must stay equal to the spacer's, or the logo drifts off centre.
    var accountShell = new PanelContainer { CustomMinimumSize = new Vector2(StartHeaderSideWidth, 0f), SizeFlagsVertical = SizeFlags.ShrinkCenter, ZIndex = DisplayConfirmationSeconds };
    _startAccountShell = accountShell;
    accountShell.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#0C1419", 0.86f), new Color("#34434A"), 7, 1));
    headerGrid.AddChild(accountShell);
    var accountPadding = new MarginContainer();
    accountPadding.AddThemeConstantOverride("margin_left", DisplayConfirmationSeconds);
    accountPadding.AddThemeConstantOverride("margin_top", 8);
    accountPadding.AddThemeConstantOverride("margin_right", DisplayConfirmationSeconds);
    accountPadding.AddThemeConstantOverride("margin_bottom", 7);
    accountShell.AddChild(accountPadding);
    var accountBox = new VBoxContainer();
    accountBox.AddThemeConstantOverride("separation", 5);
    accountPadding.AddChild(accountBox);
    var accountRow = new HBoxContainer { Alignment = AlignmentMode.End };
    accountRow.AddThemeConstantOverride("separation", 6);
    accountBox.AddChild(accountRow);
    _startProfileSelect = new OptionButton { CustomMinimumSize = new Vector2(126f, 34f), SizeFlagsHorizontal = SizeFlags.ExpandFill };
    GameTheme.ApplyButton(_startProfileSelect);
    _startProfileSelect.AddThemeFontSizeOverride("font_size", 11);
    _startProfileSelect.AddThemeColorOverride("font_color", GameTheme.MutedText);
    _startProfileSelect.AddThemeColorOverride("font_hover_color", GameTheme.Text);
    _startProfileSelect.AddThemeColorOverride("font_pressed_color", GameTheme.Text);
    // SelectProfile is passed the item's text, not its index. Profiles are identified by the name
    // shown in the dropdown.
    _startProfileSelect.ItemSelected += index => SelectProfile(_startProfileSelect.GetItemText((int)index));
    accountRow.AddChild(_startProfileSelect);
    _startPortraitButton = new Button
    {
      CustomMinimumSize = new Vector2(42f, 34f),
      ExpandIcon = true,
      TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
      IconAlignment = HorizontalAlignment.Center,
      Alignment = HorizontalAlignment.Center,
      TooltipText = GameLocalization.Text("PLAYER_PORTRAIT_CHOOSE_TOOLTIP")
    };
    GameTheme.ApplyButton(_startPortraitButton);
    GameTheme.ApplyButtonPadding(_startPortraitButton, 3, 2);
    // The portrait button has no text, only an icon that is expanded to fit. It opens the portrait
    // selector dialog.
    _startPortraitButton.Pressed += OpenPortraitSelectorDialog;
    accountRow.AddChild(_startPortraitButton);
    var profileMenu = new MenuButton
    {
      Text = "MAIN_MANAGE_PROFILES",
      TooltipText = "MAIN_MANAGE_PROFILES",
      CustomMinimumSize = new Vector2(100f, 34f)
    };
    GameTheme.ApplyButton(profileMenu);
    profileMenu.AddThemeFontSizeOverride("font_size", 11);
    profileMenu.AddThemeColorOverride("font_color", GameTheme.MutedText);
    profileMenu.AddThemeColorOverride("font_hover_color", GameTheme.Text);
    profileMenu.AddThemeColorOverride("font_pressed_color", GameTheme.Text);
    // The popup ids are 0 for new, 1 for rename and 2 for delete. The separator has no id, and any
    // other id is ignored by the switch below.
    profileMenu.GetPopup().AddItem("MAIN_NEW_PROFILE", 0);
    profileMenu.GetPopup().AddItem("MAIN_RENAME_PROFILE", 1);
    profileMenu.GetPopup().AddSeparator();
    profileMenu.GetPopup().AddItem("MAIN_DELETE_PROFILE", 2);
    profileMenu.GetPopup().IdPressed += id =>
    {
      switch (id)
      {
        case 0: OpenNewProfileDialog(); break;
        case 1: OpenRenameProfileDialog(); break;
        case 2: OpenDeleteProfileDialog(); break;
      }
    };
    accountRow.AddChild(profileMenu);
    // In demo mode the version text is prefixed with the demo build label and a middle dot.
    // Otherwise it is just BuildVersion.Display.
    _startVersionLabel = new Label
    {
      Text = _isDemoMode ? GameLocalization.Text("DEMO_BUILD_LABEL") + " · " + BuildVersion.Display : BuildVersion.Display,
      HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Bottom,
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ExpandFill,
      MouseFilter = MouseFilterEnum.Ignore
    };
    GameTheme.ApplyLabel(_startVersionLabel, true, 8);
    _startVersionLabel.AddThemeColorOverride("font_color", new Color(GameTheme.MutedText, 0.62f));
    // In demo mode the version label leaves the account card. It is placed in a margin attached to
    // the start screen root with a higher z index (300) than the screen's 200, padded 12 px right
    // and 8 px bottom.
    if (_isDemoMode)
    {
      var versionFooter = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore, ZIndex = 300 };
      versionFooter.AddThemeConstantOverride("margin_right", 12);
      versionFooter.AddThemeConstantOverride("margin_bottom", 8);
      versionFooter.AddChild(_startVersionLabel);
      _startScreen.AddChild(versionFooter);
    }
    else
      accountBox.AddChild(_startVersionLabel);

    // Both pages are added now, with the setup page hidden. ShowStartHomePage at the end of this
    // method decides the initial visible page.
    _startHomePage = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
    _startHomePage.AddThemeConstantOverride("separation", 12);
    _startScreenForm.AddChild(_startHomePage);
    _startSetupPage = new VBoxContainer { Visible = false, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
    _startSetupPage.AddThemeConstantOverride("separation", 12);
    _startScreenForm.AddChild(_startSetupPage);
    // Runs only after _startProfileSelect and the pages exist, so it has a dropdown to fill.
    RefreshProfileChoices();
    if (_isDemoMode)
    {
      var demoNotice = new Label { Text = "DEMO_EDITION", HorizontalAlignment = HorizontalAlignment.Center };
      GameTheme.ApplyBodyFont(demoNotice, DisplayConfirmationSeconds, true);
      demoNotice.AddThemeColorOverride("font_color", new Color(GameTheme.BrassBright, 0.82f));
      _startHomePage.AddChild(demoNotice);
    }
    // The wishlist pitch only exists for the demo edition: it must not greet returning
    // players in the full game, but it is the first thing a demo visitor sees.
    if (_isDemoMode)
    {
      // The demo welcome adds a heading, an intro paragraph and a short brass rule above the mode
      // cards.
      var welcome = new Label { Text = "DEMO_WELCOME_HEADING", HorizontalAlignment = HorizontalAlignment.Center };
      GameTheme.ApplyLabel(welcome, false, 21);
      welcome.AddThemeColorOverride("font_color", GameTheme.BrassBright);
      _startHomePage.AddChild(welcome);
      var introBand = new CenterContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
      _startHomePage.AddChild(introBand);
      var intro = new Label
      {
        Text = "DEMO_WELCOME_INTRO",
        HorizontalAlignment = HorizontalAlignment.Center,
        AutowrapMode = TextServer.AutowrapMode.WordSmart,
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter
      };
      GameTheme.ApplyLabel(intro, true, 12);
      introBand.AddChild(intro);
      // The intro's 560 px minimum width is applied deferred, after the label has entered the tree
      // inside its CenterContainer. The wrapping label gets a fixed readable width rather than
      // shrinking to nothing.
      intro.SetDeferred("custom_minimum_size", new Vector2(560f, 0f));
      var brass = new CenterContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
      var rule = new ColorRect { Color = new Color(GameTheme.Brass, 0.62f), CustomMinimumSize = new Vector2(150, 1), MouseFilter = MouseFilterEnum.Ignore };
      brass.AddChild(rule);
      _startHomePage.AddChild(brass);
    }
    // The column count follows _isDemoMode, while the choice of cards below follows
    // IsDemoRestricted. With two demo cards and two columns they fill one row; with six full-game
    // cards and three columns they fill two rows.
    var modeGrid = new GridContainer
    {
      Columns = _isDemoMode ? 2 : 3,
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ShrinkBegin
    };
    modeGrid.AddThemeConstantOverride("h_separation", 18);
    modeGrid.AddThemeConstantOverride("v_separation", 18);
    _startHomePage.AddChild(modeGrid);
    // All mode cards share one ButtonGroup, so at most one of them is pressed at a time.
    var modeSelectionGroup = new ButtonGroup();
    if (IsDemoRestricted)
    {
      // Each card receives its mode, localisation keys for kicker, title, description and call to
      // action, an accent colour and a hero image path.
      AddStartModeButton(modeGrid, modeSelectionGroup, StartGameMode.Tutorial, "DEMO_TUTORIAL_KICKER", "DEMO_TUTORIAL_TITLE", "DEMO_TUTORIAL_DESCRIPTION", GameTheme.RailBlue, "res://Images/Scenarios/tutorial-1.png", "DEMO_TUTORIAL_CTA");
      AddStartModeButton(modeGrid, modeSelectionGroup, StartGameMode.Scenario, "DEMO_PLAY_KICKER", "DEMO_PLAY_TITLE", "DEMO_PLAY_DESCRIPTION", GameTheme.Brass, "res://Images/Menu/green-and-pleasant-hero.png", "DEMO_PLAY_CTA");
    }
    else
    {
      AddStartModeButton(modeGrid, modeSelectionGroup, StartGameMode.Sandbox, "MAIN_MODE_SANDBOX_KICKER", "MAIN_MODE_SANDBOX", "MAIN_MODE_SANDBOX_DESCRIPTION", GameTheme.RailBlue, "res://Images/Menu/green-and-pleasant-hero.png", "MAIN_MODE_OPEN_CTA");
      AddStartModeButton(modeGrid, modeSelectionGroup, StartGameMode.Scenario, "MAIN_MODE_SCENARIO_KICKER", "MAIN_MODE_SCENARIO", "MAIN_MODE_SCENARIO_DESCRIPTION", GameTheme.Brass, "res://Images/Scenarios/first-charter.png", "MAIN_MODE_OPEN_CTA");
      AddStartModeButton(modeGrid, modeSelectionGroup, StartGameMode.Campaign, "MAIN_MODE_CAMPAIGN_KICKER", "MAIN_MODE_CAMPAIGN", "MAIN_MODE_CAMPAIGN_DESCRIPTION", new Color("#9B83D5"), "res://Images/Scenarios/beyond-the-ridge.png", "MAIN_MODE_OPEN_CTA");
      AddStartModeButton(modeGrid, modeSelectionGroup, StartGameMode.IronRoad, "MAIN_MODE_IRON_ROAD_KICKER", "MAIN_MODE_IRON_ROAD", "MAIN_MODE_IRON_ROAD_DESCRIPTION", new Color("#D97845"), "res://Images/Scenarios/freight-compact.png", "MAIN_MODE_OPEN_CTA");
      AddStartModeButton(modeGrid, modeSelectionGroup, StartGameMode.GameOfTheDay, "MAIN_MODE_DAILY_KICKER", "MAIN_MODE_DAILY", "MAIN_MODE_DAILY_DESCRIPTION", new Color("#54B89A"), "res://Images/Scenarios/game_of_the_day.png", "MAIN_MODE_OPEN_CTA");
      AddStartModeButton(modeGrid, modeSelectionGroup, StartGameMode.Multiplayer, "MAIN_MODE_MULTIPLAYER_KICKER", "MAIN_MODE_MULTIPLAYER", "MAIN_MODE_MULTIPLAYER_DESCRIPTION", new Color("#66A8D8"), "res://Images/Scenarios/tutorial-3.png", "MAIN_MODE_OPEN_CTA");
    }

    // The setup header clips its contents, so the covered hero image cannot spill past the 104 px
    // high frame.
    _startSetupHeaderFrame = new PanelContainer { CustomMinimumSize = new Vector2(0, 104f), SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipContents = true };
    _startSetupHeaderFrame.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#071116", 0.94f), new Color("#6F5421"), 5, 1));
    _startSetupPage.AddChild(_startSetupHeaderFrame);
    var setupHeroBackdrop = new TextureRect
    {
      Texture = GD.Load<Texture2D>("res://Images/Menu/green-and-pleasant-hero.png"),
      ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
      StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
      Modulate = new Color(1f, 0.92f, 0.72f, 0.32f),
      MouseFilter = MouseFilterEnum.Ignore
    };
    _startSetupHeaderFrame.AddChild(setupHeroBackdrop);
    var setupHeroDarken = new ColorRect { Color = new Color("#061015", 0.58f), MouseFilter = MouseFilterEnum.Ignore };
    _startSetupHeaderFrame.AddChild(setupHeroDarken);
    _startSetupHeaderFrame.AddChild(new CampaignOrnamentFrame
    {
      FrameColour = new Color("#9B742B"),
      FrameInset = 2f,
      DrawInnerRule = false,
      MouseFilter = MouseFilterEnum.Ignore
    });
    _startSetupHeaderMargin = new MarginContainer();
    _startSetupHeaderMargin.AddThemeConstantOverride("margin_left", 20);
    _startSetupHeaderMargin.AddThemeConstantOverride("margin_top", 14);
    _startSetupHeaderMargin.AddThemeConstantOverride("margin_right", 20);
    _startSetupHeaderMargin.AddThemeConstantOverride("margin_bottom", 12);
    _startSetupHeaderFrame.AddChild(_startSetupHeaderMargin);
    var setupHeaderText = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    setupHeaderText.AddThemeConstantOverride("separation", 3);
    _startSetupHeaderMargin.AddChild(setupHeaderText);
    var setupTitleRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    setupTitleRow.AddThemeConstantOverride("separation", 12);
    setupHeaderText.AddChild(setupTitleRow);
    // The mode icon starts hidden and has no texture here.
    _startSetupModeIcon = new TextureRect
    {
      CustomMinimumSize = new Vector2(38, 38),
      Visible = false,
      ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
      StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
      MouseFilter = MouseFilterEnum.Ignore
    };
    setupTitleRow.AddChild(_startSetupModeIcon);
    _startSetupTitle = new Label { Text = "MAIN_SETUP_TITLE", VerticalAlignment = VerticalAlignment.Center, SizeFlagsHorizontal = SizeFlags.ExpandFill };
    GameTheme.ApplyLabel(_startSetupTitle, false, 28);
    GameTheme.ApplyDisplayFont(_startSetupTitle, 28, true);
    _startSetupTitle.AddThemeColorOverride("font_color", GameTheme.BrassBright);
    setupTitleRow.AddChild(_startSetupTitle);
    _startSetupSubtitle = new Label { Text = "MAIN_SCENARIO_SETUP_INTRO", AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill };
    GameTheme.ApplyLabel(_startSetupSubtitle, true, 12);
    GameTheme.ApplyBodyFont(_startSetupSubtitle, 12, false);
    setupHeaderText.AddChild(_startSetupSubtitle);

    // _startModeFields holds every per-mode field, panel and option in one column with a 270 px
    // minimum height. Each mode shows its own subset of these children.
    _startModeFields = new VBoxContainer
    {
      CustomMinimumSize = new Vector2(0, 270f),
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ExpandFill
    };
    _startModeFields.AddThemeConstantOverride("separation", 12);
    _startSetupPage.AddChild(_startModeFields);

    // The Iron Road overview is built by its own helper, added first and hidden until that mode is
    // chosen.
    _startIronRoadOverview = CreateIronRoadSetupOverview();
    _startIronRoadOverview.Visible = false;
    _startModeFields.AddChild(_startIronRoadOverview);

    _startSandboxSourceSelect = new OptionButton();
    // Item id 0 is a random map and id 1 a saved map, with random selected by default. Changing
    // the source re-runs UpdateStartModeControls so the dependent fields can change.
    _startSandboxSourceSelect.AddItem("MAIN_RANDOM_MAP", 0);
    _startSandboxSourceSelect.AddItem("MAIN_SAVED_MAP", 1);
    _startSandboxSourceSelect.Select(0);
    _startSandboxSourceSelect.ItemSelected += _ => UpdateStartModeControls();
    _startSandboxSourceField = AddStartField(_startModeFields, "MAIN_MAP_SOURCE", _startSandboxSourceSelect);

    _startScenarioSelect = new OptionButton { IconAlignment = HorizontalAlignment.Right };
    // Scenario items are loaded before the change handler is attached.
    LoadScenarioChoices();
    _startScenarioSelect.ItemSelected += _ => UpdateStartModeControls();
    _startScenarioField = AddStartField(_startModeFields, "MAIN_SCENARIO", _startScenarioSelect);

    _startCampaignSelect = new OptionButton { IconAlignment = HorizontalAlignment.Right };
    // One item is added per campaign definition in list order, so the dropdown index equals the
    // position in _campaignDefinitions. A medal icon is set on the item just added, index
    // ItemCount - 1, only when GetMedalIcon returns one.
    foreach (var campaign in _campaignDefinitions)
    {
      _startCampaignSelect.AddItem(GameLocalization.DomainText(campaign.Name));
      var medalIcon = GetMedalIcon(GetCampaignMedal(campaign));
      if (medalIcon != null)
        _startCampaignSelect.SetItemIcon(_startCampaignSelect.ItemCount - 1, medalIcon);
    }
    _startCampaignSelect.ItemSelected += _ =>
    {
      // The chosen campaign scenario path is cleared before the list is rebuilt. A scenario picked
      // in the previous campaign is then not kept as the selection for the new one.
      _selectedCampaignScenarioPath = null;
      RebuildCampaignScenarioChoices();
    };
    _startCampaignField = AddStartField(_startModeFields, "MAIN_CAMPAIGN", _startCampaignSelect);
    _startCampaignScenarioList = new VBoxContainer();
    _startCampaignScenarioList.AddThemeConstantOverride("separation", 6);
    _startCampaignScenarioList.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    // The campaign scenario list is added directly, without a labelled field wrapper. The list and
    // its field reference are the same node.
    _startCampaignScenariosField = _startCampaignScenarioList;
    _startModeFields.AddChild(_startCampaignScenariosField);

    // The shared detail panel holds title, description, artwork, map preview, metadata, medal
    // goals and the AI difficulty area. It is reused by whichever mode selects a scenario.
    var scenarioDetailPanel = new PanelContainer();
    _startScenarioDetailPanel = scenarioDetailPanel;
    scenarioDetailPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Border, 5, 1));
    var scenarioDetailMargin = new MarginContainer();
    scenarioDetailMargin.AddThemeConstantOverride("margin_left", 14);
    scenarioDetailMargin.AddThemeConstantOverride("margin_top", 12);
    scenarioDetailMargin.AddThemeConstantOverride("margin_right", 14);
    scenarioDetailMargin.AddThemeConstantOverride("margin_bottom", 12);
    scenarioDetailPanel.AddChild(scenarioDetailMargin);
    var scenarioDetailBox = new VBoxContainer();
    scenarioDetailBox.AddThemeConstantOverride("separation", 9);
    scenarioDetailMargin.AddChild(scenarioDetailBox);
    _startScenarioTitleLabel = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    GameTheme.ApplyBodyFont(_startScenarioTitleLabel, 19, true);
    _startScenarioTitleLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
    scenarioDetailBox.AddChild(_startScenarioTitleLabel);
    _startScenarioDescriptionLabel = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill };
    GameTheme.ApplyLabel(_startScenarioDescriptionLabel, false, 13);
    GameTheme.ApplyBodyFont(_startScenarioDescriptionLabel, 13, false);
    scenarioDetailBox.AddChild(_startScenarioDescriptionLabel);
    var startPreviewRow = new HBoxContainer { CustomMinimumSize = new Vector2(0, 205f), SizeFlagsHorizontal = SizeFlags.ExpandFill };
    startPreviewRow.AddThemeConstantOverride("separation", DisplayConfirmationSeconds);
    scenarioDetailBox.AddChild(startPreviewRow);
    // The artwork frame has a fixed 308 x 205 size and does not expand. The map preview beside it
    // takes the remaining width of the 205 px high row.
    _startScenarioArtworkFrame = new PanelContainer
    {
      CustomMinimumSize = new Vector2(308, 205),
      SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
      ClipContents = true
    };
    _startScenarioArtworkFrame.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#0A0D0F"), new Color(GameTheme.Brass, 0.72f), 5, 2));
    _startScenarioArtwork = new TextureRect
    {
      TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
      ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
      StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ExpandFill,
      MouseFilter = MouseFilterEnum.Ignore
    };
    _startScenarioArtworkFrame.AddChild(_startScenarioArtwork);
    startPreviewRow.AddChild(_startScenarioArtworkFrame);
    var startMapPreviewFrame = new PanelContainer
    {
      CustomMinimumSize = new Vector2(320, 205),
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      ClipContents = true
    };
    startMapPreviewFrame.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#0A0D0F"), new Color(GameTheme.Brass, 0.72f), 5, 2));
    _startMapPreview = new CampaignScenarioPreview
    {
      CustomMinimumSize = new Vector2(0, 205f),
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ExpandFill
    };
    startMapPreviewFrame.AddChild(_startMapPreview);
    // The status label covers the whole preview frame and starts hidden.
    _startMapPreviewStatus = new Label { Visible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
    _startMapPreviewStatus.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    GameTheme.ApplyLabel(_startMapPreviewStatus, true, 12);
    startMapPreviewFrame.AddChild(_startMapPreviewStatus);
    startPreviewRow.AddChild(startMapPreviewFrame);
    // FitContent makes the metadata rich text grow to its text height instead of needing a fixed
    // size.
    _startScenarioMetaLabel = new RichTextLabel
    {
      BbcodeEnabled = true,
      FitContent = true,
      AutowrapMode = TextServer.AutowrapMode.WordSmart,
      SizeFlagsHorizontal = SizeFlags.ExpandFill
    };
    GameTheme.ApplyRichText(_startScenarioMetaLabel);
    _startScenarioMetaLabel.AddThemeFontOverride("normal_font", GameTheme.BodyFont);
    _startScenarioMetaLabel.AddThemeFontOverride("bold_font", GameTheme.BodySemiboldFont);
    _startScenarioMetaLabel.AddThemeColorOverride("default_color", GameTheme.MutedText);
    _startScenarioMetaLabel.AddThemeFontSizeOverride("normal_font_size", 12);
    _startScenarioMetaLabel.AddThemeFontSizeOverride("bold_font_size", 12);
    scenarioDetailBox.AddChild(_startScenarioMetaLabel);
    _startMedalGoals = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    _startMedalGoals.AddThemeConstantOverride("separation", 3);
    var medalHeading = new Label { Text = "MAIN_MEDAL_GOALS", SizeFlagsHorizontal = SizeFlags.ExpandFill };
    GameTheme.ApplyBodyFont(medalHeading, 14, true);
    medalHeading.AddThemeColorOverride("font_color", GameTheme.Brass);
    _startMedalGoals.AddChild(medalHeading);
    // Three rows are added in bronze, silver, gold order, each coloured to its medal. The returned
    // labels are kept so the goal text can be filled in per scenario.
    _startBronzeMedalGoalLabel = AddMedalGoalRow((Container)_startMedalGoals, MedalBronze, "BRONZE", new Color("#B9794B"));
    _startSilverMedalGoalLabel = AddMedalGoalRow((Container)_startMedalGoals, MedalSilver, "SILVER", new Color("#C8D0D8"));
    _startGoldMedalGoalLabel = AddMedalGoalRow((Container)_startMedalGoals, MedalGold, "GOLD", GameTheme.BrassBright);
    var scenarioInfoRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    scenarioInfoRow.AddThemeConstantOverride("separation", 18);
    scenarioInfoRow.AddChild(_startMedalGoals);
    // The AI difficulty area is handed the same row as the medal goals, placing it beside them, 18
    // px apart.
    BuildScenarioAiDifficulty(scenarioInfoRow);
    scenarioDetailBox.AddChild(scenarioInfoRow);
    _startModeFields.AddChild(scenarioDetailPanel);

    _startMapSelect = new OptionButton();
    GameTheme.ApplyButton(_startMapSelect);
    // Map choices are loaded before the change handler is attached.
    LoadMapChoices();
    _startMapSelect.ItemSelected += _ => UpdateStartModeControls();
    _startMapPathField = AddStartField(_startModeFields, "MAIN_MAP", _startMapSelect);

    var seedRow = new HBoxContainer();
    seedRow.AddThemeConstantOverride("separation", 8);
    // The seed range is 1 to int.MaxValue with step 1, starting from a fresh WorldRandomGenerator
    // seed. Any change refreshes the scenario details.
    _startRandomSeedInput = new SpinBox { MinValue = 1, MaxValue = int.MaxValue, Step = 1, Value = WorldRandomGenerator.CreateSeed(), SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 38f) };
    var seedLineEdit = _startRandomSeedInput.GetLineEdit();
    GameTheme.ApplyBodyFont(seedLineEdit, 14, true);
    seedLineEdit.AddThemeColorOverride("font_color", GameTheme.Text);
    seedLineEdit.AddThemeStyleboxOverride("normal", GameTheme.Panel(new Color("#0A1115"), new Color("#46545B"), 4, 1));
    seedLineEdit.AddThemeStyleboxOverride("focus", GameTheme.Panel(new Color("#0A1115"), GameTheme.Brass, 4, 2));
    _startRandomSeedInput.ValueChanged += _ => UpdateSelectedScenarioDetails();
    seedRow.AddChild(_startRandomSeedInput);
    var rerollSeedButton = new Button { Text = "MAIN_REROLL", CustomMinimumSize = new Vector2(92, 38) };
    GameTheme.ApplyButton(rerollSeedButton);
    // Reroll only assigns Value; the refresh comes through the ValueChanged handler above. If the
    // new seed equals the current value, Godot emits no change and nothing refreshes.
    rerollSeedButton.Pressed += () => _startRandomSeedInput.Value = WorldRandomGenerator.CreateSeed();
    seedRow.AddChild(rerollSeedButton);
    _startSeedField = AddStartField(_startModeFields, "MAIN_SEED", seedRow);

    _startCityNameStyleSelect = new OptionButton();
    // Item ids 0 to 5 follow the order listed, with id 0 selected by default. A change refreshes
    // the scenario details like a new seed does.
    _startCityNameStyleSelect.AddItem("MAIN_TOWNS_ENGLISH", 0);
    _startCityNameStyleSelect.AddItem("MAIN_TOWNS_US", 1);
    _startCityNameStyleSelect.AddItem("MAIN_TOWNS_AUSTRALIAN", 2);
    _startCityNameStyleSelect.AddItem("MAIN_TOWNS_GERMAN", 3);
    _startCityNameStyleSelect.AddItem("MAIN_TOWNS_FRENCH", 4);
    _startCityNameStyleSelect.AddItem("MAIN_TOWNS_JAPANESE", 5);
    _startCityNameStyleSelect.Select(0);
    _startCityNameStyleSelect.CustomMinimumSize = new Vector2(0, 38f);
    GameTheme.ApplyButton(_startCityNameStyleSelect);
    _startCityNameStyleSelect.ItemSelected += _ => UpdateSelectedScenarioDetails();
    _startCityNameStyleField = AddStartField(_startModeFields, "MAIN_TOWN_NAMES", _startCityNameStyleSelect);
    // The AI count ranges from 0 to the number of roster names and defaults to 3. Each change
    // re-runs RefreshSandboxAiConfigurationState.
    _startSandboxAiCountInput = new SpinBox { MinValue = 0, MaxValue = AiCharacterRoster.Names.Count, Step = 1, Value = 3, CustomMinimumSize = new Vector2(72, 0) };
    _startSandboxAiCountInput.ValueChanged += _ => RefreshSandboxAiConfigurationState();
    _startSandboxAiDifficultySelect = new OptionButton();
    // Items are added in Enum.GetValues order, each with its enum value as id. Select(2) picks by
    // index, so the default is the third difficulty value, not the one whose value is 2.
    foreach (AiDifficulty difficulty in Enum.GetValues<AiDifficulty>())
      _startSandboxAiDifficultySelect.AddItem(GameLocalization.AiDifficultyName(difficulty), (int)difficulty);
    _startSandboxAiDifficultySelect.Select(2);
    _startSandboxAiPersonalitySelect = new OptionButton();
    // Index 0 is the varied entry with id VariedAiPersonalityId. Each AiPersonality value follows
    // with its int value as id, and the varied entry is the default.
    _startSandboxAiPersonalitySelect.AddItem(GameLocalization.Text("MAIN_AI_VARIED"), VariedAiPersonalityId);
    foreach (AiPersonality personality in Enum.GetValues<AiPersonality>())
      _startSandboxAiPersonalitySelect.AddItem(FormatAiPersonality(personality), (int)personality);
    _startSandboxAiPersonalitySelect.Select(0);
    var aiRow = new HBoxContainer();
    aiRow.AddThemeConstantOverride("separation", 8);
    aiRow.AddChild(_startSandboxAiCountInput);
    _startSandboxAiBulkSettings = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    _startSandboxAiBulkSettings.AddThemeConstantOverride("separation", 8);
    AddCompactStartField((HBoxContainer)_startSandboxAiBulkSettings, "MAIN_AI_LEVEL", _startSandboxAiDifficultySelect, false);
    AddCompactStartField((HBoxContainer)_startSandboxAiBulkSettings, "MAIN_AI_STYLE", _startSandboxAiPersonalitySelect, true);
    aiRow.AddChild(_startSandboxAiBulkSettings);
    // The custom summary label starts hidden beside the bulk level and style pickers in the same
    // row.
    _startSandboxAiCustomSummary = new Label { Text = GameLocalization.Text("MAIN_AI_CUSTOM_CONFIGURATION"), Visible = false, VerticalAlignment = VerticalAlignment.Center, SizeFlagsHorizontal = SizeFlags.ExpandFill };
    GameTheme.ApplyLabel(_startSandboxAiCustomSummary, false, 13);
    _startSandboxAiCustomSummary.AddThemeColorOverride("font_color", GameTheme.BrassBright);
    aiRow.AddChild(_startSandboxAiCustomSummary);
    _startSandboxAiCustomButton = new Button { Text = GameLocalization.Text("MAIN_AI_CUSTOM"), CustomMinimumSize = new Vector2(104, 34f) };
    GameTheme.ApplyButton(_startSandboxAiCustomButton);
    _startSandboxAiCustomButton.Pressed += OpenSandboxAiConfiguration;
    aiRow.AddChild(_startSandboxAiCustomButton);
    // The AI count, difficulty and personality field references all point to one row. Showing or
    // hiding any of the three affects the whole AI row.
    _startSandboxAiCountField = AddStartField(_startModeFields, "MAIN_AI_PLAYERS", aiRow);
    _startSandboxAiDifficultyField = _startSandboxAiCountField;
    _startSandboxAiPersonalityField = _startSandboxAiCountField;
    // The sandbox configuration panels are attached to Main itself, not to the start screen. They
    // live outside the scrolling start screen tree.
    _sandboxAiConfigurationPanel = new SandboxAiConfigurationPanel { ConfigurationConfirmed = ConfirmSandboxAiConfiguration };
    AddChild(_sandboxAiConfigurationPanel);
    _sandboxAdvancedSetupPanel = new SandboxAdvancedSetupPanel
    {
      ConfigurationConfirmed = configuration =>
      {
        // The new advanced configuration is stored and _startMapPreviewKey is reset to null before
        // the controls refresh. Preview state keyed on it then starts over for the new settings.
        _sandboxAdvancedConfiguration = configuration;
        _startMapPreviewKey = null;
        UpdateStartModeControls();
      }
    };
    AddChild(_sandboxAdvancedSetupPanel);
    _sandboxMapConfigurationPanel = new SandboxMapConfigurationPanel { ConfigurationConfirmed = ConfirmSandboxMapConfiguration };
    AddChild(_sandboxMapConfigurationPanel);
    _sandboxMapSelectionPanel = new SandboxMapSelectionPanel { MapSelected = LoadSandboxMap };
    AddChild(_sandboxMapSelectionPanel);

    // The company auction starts off; advisor mode starts unchecked and guided start starts
    // checked.
    _startCompanyAuctionToggle = new CheckBox { Text = "MAIN_COMPANY_AUCTION", ButtonPressed = false, TooltipText = "MAIN_COMPANY_AUCTION_TOOLTIP" };
    _startCompanyAuctionToggle.AddThemeColorOverride("font_color", GameTheme.Text);
    _startCompanyAuctionToggle.AddThemeColorOverride("font_hover_color", GameTheme.BrassBright);
    _startCompanyAuctionField = AddStartField(_startModeFields, "MAIN_COMPANY_START", _startCompanyAuctionToggle);

    _startOptionsPanel = new PanelContainer();
    _startOptionsPanel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#0C1419", 0.92f), new Color("#34434A"), 6, 1));
    _startOptionsMargin = new MarginContainer();
    _startOptionsMargin.AddThemeConstantOverride("margin_left", 14);
    _startOptionsMargin.AddThemeConstantOverride("margin_top", 11);
    _startOptionsMargin.AddThemeConstantOverride("margin_right", 14);
    _startOptionsMargin.AddThemeConstantOverride("margin_bottom", 12);
    _startOptionsPanel.AddChild(_startOptionsMargin);
    _startOptionsContent = new VBoxContainer();
    _startOptionsContent.AddThemeConstantOverride("separation", 8);
    _startOptionsMargin.AddChild(_startOptionsContent);

    _startOptionsHeading = new Label { Text = "MAIN_START_OPTIONS" };
    GameTheme.ApplyBodyFont(_startOptionsHeading, 12, true);
    _startOptionsHeading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
    _startOptionsContent.AddChild(_startOptionsHeading);

    _startAdvisorModeToggle = new CheckBox
    {
      Text = "MAIN_ADVISOR_MODE_SHORT",
      TooltipText = "MAIN_ADVISOR_MODE_TOOLTIP"
    };
    _startAdvisorModeToggle.AddThemeColorOverride("font_color", GameTheme.Text);
    _startAdvisorModeToggle.AddThemeColorOverride("font_hover_color", GameTheme.BrassBright);
    _startAdvisorModeField = AddStartOption(_startOptionsContent, _startAdvisorModeToggle, "MAIN_ADVISOR_OPTION_DESCRIPTION");

    _startGuidedStartToggle = new CheckBox
    {
      Text = "MAIN_GUIDED_START_RECOMMENDED",
      ButtonPressed = true,
      TooltipText = "MAIN_GUIDED_START_TOOLTIP"
    };
    _startGuidedStartToggle.AddThemeColorOverride("font_color", GameTheme.Text);
    _startGuidedStartToggle.AddThemeColorOverride("font_hover_color", GameTheme.BrassBright);
    _startGuidedStartField = AddStartOption(_startOptionsContent, _startGuidedStartToggle, "MAIN_GUIDED_START_OPTION_DESCRIPTION");
    _startModeFields.AddChild(_startOptionsPanel);

    // Persistent status line at the foot of the setup page, beside the footer buttons.
    _startStatusLabel = new Label { Text = "", AutowrapMode = TextServer.AutowrapMode.WordSmart, VerticalAlignment = VerticalAlignment.Center, SizeFlagsHorizontal = SizeFlags.ExpandFill };
    GameTheme.ApplyLabel(_startStatusLabel, true, 12);
    // Both option toggles re-run UpdateStartModeControls. These handlers are attached only after
    // the status label exists.
    _startAdvisorModeToggle.Toggled += _ => UpdateStartModeControls();
    _startGuidedStartToggle.Toggled += _ => UpdateStartModeControls();

    // The sandbox creation panel is built by its helper, added last to the mode fields and hidden
    // until needed.
    _startSandboxCreationPanel = CreateSandboxCreationPanel();
    _startSandboxCreationPanel.Visible = false;
    _startModeFields.AddChild(_startSandboxCreationPanel);

    if (_isDemoMode)
      AddDemoFullGamePreview(_startHomePage);

    if (_isDemoMode)
    {
      // The demo row has three buttons: wishlist, full-game information and community link.
      var demoBuyRow = new HBoxContainer { Alignment = AlignmentMode.Center };
      demoBuyRow.AddThemeConstantOverride("separation", DisplayConfirmationSeconds);
      _startHomePage.AddChild(demoBuyRow);
      // The wishlist button has empty text; its visible content is an icon and label placed inside
      // it. Both ignore the mouse, so presses still reach the button.
      var wishlistButton = new Button
      {
        Text = "",
        TooltipText = "DEMO_WISHLIST",
        CustomMinimumSize = new Vector2(242f, 44f),
        MouseDefaultCursorShape = CursorShape.PointingHand
      };
      GameTheme.ApplyAccentButton(wishlistButton);
      var wishlistContent = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
      wishlistContent.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
      wishlistButton.AddChild(wishlistContent);
      var wishlistRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
      wishlistRow.AddThemeConstantOverride("separation", 9);
      wishlistContent.AddChild(wishlistRow);
      wishlistRow.AddChild(new TextureRect
      {
        Texture = GD.Load<Texture2D>("res://Images/Menu/steam-symbol-white.png"),
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        CustomMinimumSize = new Vector2(22, 22),
        MouseFilter = MouseFilterEnum.Ignore
      });
      var wishlistLabel = new Label { Text = "DEMO_WISHLIST", VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
      GameTheme.ApplyLabel(wishlistLabel, false, 13);
      wishlistLabel.AddThemeColorOverride("font_color", GameTheme.BrassBright);
      wishlistRow.AddChild(wishlistLabel);
      wishlistButton.Pressed += OpenValteBexSteamStore;
      demoBuyRow.AddChild(wishlistButton);
      var fullGameButton = new Button { Text = "DEMO_FULL_GAME", CustomMinimumSize = new Vector2(190f, 44f) };
      GameTheme.ApplyButton(fullGameButton);
      fullGameButton.Pressed += ShowDemoFullGameInformation;
      demoBuyRow.AddChild(fullGameButton);
      var discordButton = new Button { Text = "DEMO_JOIN_DISCORD", TooltipText = "DEMO_JOIN_DISCORD", CustomMinimumSize = new Vector2(164f, 44f), MouseDefaultCursorShape = CursorShape.PointingHand };
      GameTheme.ApplyButton(discordButton);
      discordButton.AddThemeColorOverride("font_color", GameTheme.MutedText);
      discordButton.Pressed += OpenDemoDiscord;
      demoBuyRow.AddChild(discordButton);
    }
    var setupHomeFooter = new HBoxContainer { Alignment = AlignmentMode.Begin };
    setupHomeFooter.AddThemeConstantOverride("separation", DisplayConfirmationSeconds);
    _startHomePage.AddChild(setupHomeFooter);
    // The quit button is created here but added to the footer last. It sits at the far right,
    // after the expanding spacer and any full-game buttons.
    var quitButton = new Button { Text = "MAIN_QUIT_GAME", CustomMinimumSize = new Vector2(110f, 34f), TooltipText = "MAIN_QUIT_GAME_TOOLTIP" };
    GameTheme.ApplyButton(quitButton);
    quitButton.AddThemeColorOverride("font_color", GameTheme.Danger);
    quitButton.Pressed += QuitGame;
    var highScoreButton = new Button { Text = "MAIN_HIGH_SCORES", CustomMinimumSize = new Vector2(116f, 34f) };
    GameTheme.ApplyButton(highScoreButton);
    highScoreButton.Pressed += OpenHighScores;
    setupHomeFooter.AddChild(highScoreButton);
    var setupHomeOptionsButton = new Button { Text = "MAIN_OPTIONS", CustomMinimumSize = new Vector2(104f, 34f) };
    GameTheme.ApplyButton(setupHomeOptionsButton);
    setupHomeOptionsButton.Pressed += OpenMainMenuOptions;
    setupHomeFooter.AddChild(setupHomeOptionsButton);
    _loadGameButton = new Button { Text = "SETTINGS_LOAD_GAME", CustomMinimumSize = new Vector2(116f, 34f) };
    GameTheme.ApplyButton(_loadGameButton);
    _loadGameButton.Pressed += OpenLoadBrowser;
    setupHomeFooter.AddChild(_loadGameButton);
    // Run right after the load button exists, so it can set that button's state.
    UpdateLoadGameButton();
    // This expanding spacer pushes every later footer button to the right edge, leaving high
    // scores, options and load on the left.
    setupHomeFooter.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
    if (!IsDemoRestricted)
    {
      // The scenario designer button needs both a non-restricted build and a debug build. The map
      // editor and vista buttons need only a non-restricted build.
      if (OS.IsDebugBuild())
      {
        var designerButton = new Button { Text = "MAIN_SCENARIO_DESIGNER", CustomMinimumSize = new Vector2(154f, 34f), TooltipText = "MAIN_SCENARIO_DESIGNER_TOOLTIP" };
        GameTheme.ApplyButton(designerButton);
        designerButton.Pressed += OpenScenarioDesigner;
        setupHomeFooter.AddChild(designerButton);
      }
      var mapEditorButton = new Button { Text = "MAIN_MAP_EDITOR", CustomMinimumSize = new Vector2(120f, 34f) };
      GameTheme.ApplyButton(mapEditorButton);
      mapEditorButton.Pressed += OpenMapEditor;
      setupHomeFooter.AddChild(mapEditorButton);
      var vistaButton = new Button { Text = "MAIN_VISTA_MODE", CustomMinimumSize = new Vector2(144f, 36f), TooltipText = "MAIN_VISTA_MODE_TOOLTIP" };
      GameTheme.ApplyAccentButton(vistaButton);
      vistaButton.Pressed += StartVistaMode;
      setupHomeFooter.AddChild(vistaButton);
    }
    setupHomeFooter.AddChild(quitButton);

    var setupFooter = new HBoxContainer { Alignment = AlignmentMode.Begin, CustomMinimumSize = new Vector2(0, 62f) };
    setupFooter.AddThemeConstantOverride("separation", 18);
    _startSetupPage.AddChild(setupFooter);
    // Back returns to the home page. It is the left end of the 62 px setup footer.
    var backButton = new Button { Text = "COMMON_BACK", CustomMinimumSize = new Vector2(128f, 58f) };
    _startBackButton = backButton;
    ApplySandboxBackButtonStyle(backButton);
    backButton.Pressed += ShowStartHomePage;
    setupFooter.AddChild(backButton);
    var setupStatusFrame = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
    setupStatusFrame.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#0B151A", 0.94f), new Color("#35464D"), 6, 1));
    var setupStatusMargin = new MarginContainer();
    setupStatusMargin.AddThemeConstantOverride("margin_left", 15);
    setupStatusMargin.AddThemeConstantOverride("margin_top", 8);
    setupStatusMargin.AddThemeConstantOverride("margin_right", 15);
    setupStatusMargin.AddThemeConstantOverride("margin_bottom", 8);
    setupStatusFrame.AddChild(setupStatusMargin);
    var setupStatusRow = new HBoxContainer();
    _startSetupStatusRow = setupStatusRow;
    setupStatusRow.AddThemeConstantOverride("separation", DisplayConfirmationSeconds);
    setupStatusMargin.AddChild(setupStatusRow);
    // The status row shows an advisor icon followed by the status label.
    setupStatusRow.AddChild(new TextureRect { Texture = GD.Load<Texture2D>("res://Assets/Icons/sandbox_advisor.svg"), CustomMinimumSize = new Vector2(24, 24), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore });
    setupStatusRow.AddChild(_startStatusLabel);
    // The records row and status row are both children of one margin container, so they overlap in
    // the same slot. The records row starts hidden.
    var recordsRow = new HBoxContainer { Visible = false, Alignment = AlignmentMode.Center, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
    _startScenarioRecordsRow = recordsRow;
    recordsRow.AddThemeConstantOverride("separation", 18);
    setupStatusMargin.AddChild(recordsRow);
    _startLocalHighScoreValue = AddScenarioRecord(recordsRow, "SCENARIO_LOCAL_HIGH_SCORE");
    var recordDivider = new ColorRect { Color = new Color(GameTheme.Brass, 0.34f), CustomMinimumSize = new Vector2(1, 34f), MouseFilter = MouseFilterEnum.Ignore };
    recordsRow.AddChild(recordDivider);
    _startGlobalHighScoreValue = AddScenarioRecord(recordsRow, "SCENARIO_GLOBAL_HIGH_SCORE");
    // The global high score refreshes each time the Steam platform state changes. This handler is
    // added every time this method runs.
    _steamPlatform.Changed += RefreshStartScenarioGlobalHighScore;
    setupFooter.AddChild(setupStatusFrame);
    // Continue starts the game from whatever the setup page currently holds.
    _startButton = new Button { Text = "MAIN_CONTINUE", CustomMinimumSize = new Vector2(190f, 46f) };
    GameTheme.ApplyAccentButton(_startButton);
    _startButton.Pressed += StartGameFromSetup;
    setupFooter.AddChild(_startButton);
    // Keyboard focus moves between the back and continue buttons across the footer.
    backButton.FocusNeighborRight = backButton.GetPathTo(_startButton);
    _startButton.FocusNeighborLeft = _startButton.GetPathTo(backButton);

    // Runs only after every field above exists, since selecting a mode changes which of them are
    // shown. The demo starts on Scenario and the full game on Sandbox.
    SelectStartMode(_isDemoMode ? StartGameMode.Scenario : StartGameMode.Sandbox);
    ShowStartHomePage();
    // The default-profile rename prompt is skipped when trailer capture options are set. Otherwise
    // it is deferred until after this build call finishes.
    if (_trailerCaptureOptions == null)
      CallDeferred(nameof(PromptForDefaultProfileRename));

    // The multiplayer panel is attached to Main and starts hidden. Its events route to the host,
    // join, Steam-hosting and invite handlers.
    _multiplayerSetupPanel = new MultiplayerSetupPanel { Visible = false };
    _multiplayerSetupPanel.StartRequested += StartMultiplayerFromSetup;
    _multiplayerSetupPanel.HostRequested += HostMultiplayerLobby;
    _multiplayerSetupPanel.SteamHostRequested += HostSteamMultiplayerLobby;
    _multiplayerSetupPanel.JoinRequested += JoinMultiplayerGame;
    _multiplayerSetupPanel.SteamInviteRequested += ShowSteamMultiplayerInvites;
    // Closing or editing the lobby both close the lobby network. The null-conditional call does
    // nothing if the network has not been created.
    _multiplayerSetupPanel.LobbyClosedRequested += () => _multiplayerLobbyNetwork?.Close();
    _multiplayerSetupPanel.LobbyEditRequested += () => _multiplayerLobbyNetwork?.Close();
    AddChild(_multiplayerSetupPanel);
    // The lobby network is created after the panel its handlers forward to. Lobby updates, status
    // and join messages go to the panel; game start, commands, snapshots, messages, clock, speed
    // and dropouts go to Main's handlers.
    _multiplayerLobbyNetwork = new MultiplayerLobbyNetwork { Name = "MultiplayerLobbyNetwork" };
    _multiplayerLobbyNetwork.LobbyUpdated += (configuration, isHost) =>
      _multiplayerSetupPanel.ApplyLobbyConfiguration(configuration, isHost, _multiplayerLobbyNetwork.IsSteamLobby);
    _multiplayerLobbyNetwork.StatusChanged += (message, error) => _multiplayerSetupPanel.SetJoinStatus(message, error);
    _multiplayerLobbyNetwork.GameStartReceived += StartJoinedMultiplayerGame;
    _multiplayerLobbyNetwork.CommandReceived += ApplyRemoteMultiplayerCommand;
    _multiplayerLobbyNetwork.StateSnapshotReceived += ApplyMultiplayerSnapshot;
    _multiplayerLobbyNetwork.DispatchMessageReceived += AddGameMessage;
    _multiplayerLobbyNetwork.ClockSyncReceived += ApplyMultiplayerClock;
    _multiplayerLobbyNetwork.EffectiveSpeedChanged += ApplyMultiplayerSpeed;
    _multiplayerLobbyNetwork.SessionPeerDisconnected += HandleMultiplayerDropout;
    AddChild(_multiplayerLobbyNetwork);

    // Steam lobby invites are only honoured in the full game.
    if (!_isDemoMode)
    {
      // The command-line lobby join is deferred, so it runs after the start screen and lobby
      // network are fully built.
      _steamPlatform.SteamLobbyJoinRequested += JoinInvitedSteamLobby;
      CallDeferred(nameof(JoinSteamLobbyFromCommandLine));
    }
  }
}
