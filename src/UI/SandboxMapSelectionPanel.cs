/*
 * Builds a modal Godot window that lists sandbox map choices, shows the name and shortened path of
 * the highlighted one, and reports the chosen path to a caller. ShowMaps copies the given choices
 * into a private list, rebuilds the on-screen list from it in the same order, preselects an entry
 * and pops the window up. Selecting an item refreshes the detail labels. Double-click, Enter or
 * the load button runs Confirm, which hides the window and passes the path to MapSelected. The
 * window is only hidden, never freed, so the same instance can be shown again.
 */
using Godot;
using ValteBex.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteBex.UI;

/// <summary>
/// List chooser for loading sandbox maps.
/// </summary>
public partial class SandboxMapSelectionPanel : Window
{
    /// <summary>
    /// Both sizes are handed to ResponsiveWindow.PopupCentered on every ShowMaps call; the
    /// preferred size is 700 by 520 pixels and the minimum is 560 by 430.
    /// </summary>
    private static readonly Vector2I PreferredSize = new(700, 520);
    private static readonly Vector2I MinimumPanelSize = new(560, 430);

    private readonly Label _title;
    private readonly Label _description;
    private readonly Label _availableHeading;
    private readonly ItemList _mapList;
    private readonly Label _selectedName;
    private readonly Label _selectedPath;
    private readonly Label _emptyMessage;
    private readonly Button _cancelButton;
    private readonly Button _loadButton;
    /// <summary>
    /// Parallel to the items of _mapList: item i on screen is _choices[i]. ShowMaps rebuilds both
    /// together, and every index lookup depends on this.
    /// </summary>
    private readonly List<SandboxMapChoice> _choices = new();

    /// <summary>
    /// A plain delegate field, so assigning it with = replaces any earlier handler. Confirm skips
    /// the call when it is null.
    /// </summary>
    public Action<string> MapSelected;

    public SandboxMapSelectionPanel()
    {
        Visible = false;
        Transient = true;
        Exclusive = true;
        Unresizable = true;
        // Closing from the title bar only hides the window, so later ShowMaps calls can reuse it.
        CloseRequested += Hide;

        var outer = new PanelContainer();
        outer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        outer.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#081217"), GameTheme.Brass, 8, 2));
        outer.AddChild(new CampaignBrassTexture
        {
            BrassColour = new Color("#806126"),
            Opacity = 0.09f,
            DarkSurface = true,
            DrawRivets = true,
            MouseFilter = Control.MouseFilterEnum.Ignore
        });
        AddChild(outer);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 28);
        margin.AddThemeConstantOverride("margin_top", 24);
        margin.AddThemeConstantOverride("margin_right", 28);
        margin.AddThemeConstantOverride("margin_bottom", 22);
        outer.AddChild(margin);

        var layout = new VBoxContainer();
        layout.AddThemeConstantOverride("separation", 13);
        margin.AddChild(layout);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 12);
        layout.AddChild(header);
        header.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://Assets/Icons/sandbox_world.svg"),
            CustomMinimumSize = new Vector2(34, 34),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore
        });
        _title = new Label { VerticalAlignment = VerticalAlignment.Center };
        GameTheme.ApplyDisplayFont(_title, 27, true);
        _title.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        header.AddChild(_title);

        _description = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(_description, true, 14);
        layout.AddChild(_description);
        _availableHeading = new Label();
        GameTheme.ApplyBodyFont(_availableHeading, 12, true);
        _availableHeading.AddThemeColorOverride("font_color", new Color("#BDA667"));
        layout.AddChild(_availableHeading);

        _mapList = new ItemList
        {
            CustomMinimumSize = new Vector2(0, 185),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            AllowReselect = true
        };
        _mapList.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#071116"), new Color("#34464E"), 5, 1));
        _mapList.AddThemeStyleboxOverride("selected", GameTheme.Panel(new Color("#382D0E"), GameTheme.Brass, 4, 2));
        _mapList.AddThemeStyleboxOverride("selected_focus", GameTheme.Panel(new Color("#45360F"), GameTheme.BrassBright, 4, 2));
        _mapList.AddThemeColorOverride("font_color", GameTheme.Text);
        _mapList.AddThemeColorOverride("font_selected_color", GameTheme.BrassBright);
        _mapList.AddThemeFontSizeOverride("font_size", 16);
        _mapList.AddThemeConstantOverride("line_separation", 9);
        _mapList.AddThemeConstantOverride("icon_margin", 10);
        // With AllowReselect on, clicking the already-selected item raises ItemSelected again, and
        // the details are simply refreshed.
        _mapList.ItemSelected += _ => RefreshSelectionDetails();
        // Godot raises ItemActivated on double-click or Enter, so either one loads the map the
        // same way as the load button.
        _mapList.ItemActivated += _ => Confirm();
        layout.AddChild(_mapList);

        var selectedFrame = new PanelContainer();
        selectedFrame.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#0A151A"), new Color("#35474E"), 5, 1));
        var selectedMargin = new MarginContainer();
        selectedMargin.AddThemeConstantOverride("margin_left", 14);
        selectedMargin.AddThemeConstantOverride("margin_top", 10);
        selectedMargin.AddThemeConstantOverride("margin_right", 14);
        selectedMargin.AddThemeConstantOverride("margin_bottom", 10);
        selectedFrame.AddChild(selectedMargin);
        var selectedRow = new HBoxContainer();
        selectedRow.AddThemeConstantOverride("separation", 12);
        selectedMargin.AddChild(selectedRow);
        selectedRow.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://Assets/Icons/sandbox_compass.svg"),
            CustomMinimumSize = new Vector2(38, 38),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore
        });
        var selectedText = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        selectedText.AddThemeConstantOverride("separation", 2);
        selectedRow.AddChild(selectedText);
        _selectedName = new Label { ClipText = true };
        GameTheme.ApplyDisplayFont(_selectedName, 18, true);
        _selectedName.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        selectedText.AddChild(_selectedName);
        _selectedPath = new Label { ClipText = true };
        GameTheme.ApplyLabel(_selectedPath, true, 12);
        selectedText.AddChild(_selectedPath);
        layout.AddChild(selectedFrame);

        // Hidden until ShowMaps receives an empty list. It then takes the list's place and the
        // load button is disabled.
        _emptyMessage = new Label { Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(_emptyMessage, true, 13);
        _emptyMessage.AddThemeColorOverride("font_color", GameTheme.Brass);
        layout.AddChild(_emptyMessage);

        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        actions.AddThemeConstantOverride("separation", 10);
        // This expanding spacer pushes both buttons to the right edge.
        actions.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        _cancelButton = new Button { CustomMinimumSize = new Vector2(120, 44) };
        GameTheme.ApplyButton(_cancelButton, false);
        GameTheme.ApplyBodyFont(_cancelButton, 14, true);
        _cancelButton.Pressed += Hide;
        actions.AddChild(_cancelButton);
        _loadButton = new Button { CustomMinimumSize = new Vector2(180, 44) };
        GameTheme.ApplyAccentButton(_loadButton);
        GameTheme.ApplyBodyFont(_loadButton, 14, true);
        _loadButton.Pressed += Confirm;
        actions.AddChild(_loadButton);
        layout.AddChild(actions);
    }

    /// <summary>
    /// The choices are copied into _choices, so later changes to the caller's list do not affect
    /// the window. A null title or description falls back to the localized defaults. currentPath
    /// picks the entry to preselect.
    /// </summary>
    public void ShowMaps(
        IReadOnlyList<SandboxMapChoice> choices,
        string currentPath,
        string title = null,
        string description = null)
    {
        // Title is also copied into the header label, so the OS title bar and the in-panel heading
        // always match.
        Title = title ?? GameLocalization.Text("SANDBOX_LOAD_MAP_TITLE");
        _title.Text = Title;
        _description.Text = description ?? GameLocalization.Text("SANDBOX_MAP_SELECTION_DESCRIPTION");
        // The count is formatted into the heading even when it is zero.
        _availableHeading.Text = GameLocalization.Format("SANDBOX_MAP_SELECTION_AVAILABLE", choices.Count);
        _emptyMessage.Text = GameLocalization.Text("SANDBOX_MAP_SELECTION_EMPTY");
        _cancelButton.Text = GameLocalization.Text("Cancel");
        _loadButton.Text = GameLocalization.Text("SANDBOX_MAP_SELECTION_CONFIRM");

        _choices.Clear();
        _choices.AddRange(choices);
        // Items are added in the same order as _choices, which keeps the two lists index-aligned.
        // Every item shares the same world icon.
        _mapList.Clear();
        foreach (var choice in _choices)
        {
            _mapList.AddItem(
                choice.Name,
                GD.Load<Texture2D>("res://Assets/Icons/sandbox_world.svg"));
        }

        int selectedIndex = 0;
        if (!string.IsNullOrWhiteSpace(currentPath))
        {
            int currentIndex = _choices.FindIndex(choice =>
                string.Equals(choice.Path, currentPath, StringComparison.OrdinalIgnoreCase));
            if (currentIndex >= 0)
            {
                selectedIndex = currentIndex;
            }
        }

        // An empty list hides the ItemList, shows the empty message and disables loading. Select
        // is skipped because index 0 does not exist.
        bool hasChoices = _choices.Count > 0;
        _mapList.Visible = hasChoices;
        _emptyMessage.Visible = !hasChoices;
        _loadButton.Disabled = !hasChoices;
        if (hasChoices)
        {
            // Godot's Select does not raise ItemSelected, so the details are refreshed explicitly
            // just after.
            _mapList.Select(selectedIndex);
        }

        RefreshSelectionDetails();
        ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
        if (hasChoices)
        {
            // The focus grab is deferred until after the popup call completes, so the list already
            // sits in a shown window when it takes focus.
            Callable.From(_mapList.GrabFocus).CallDeferred();
        }
    }

    /// <summary>
    /// Reads the ItemList's current selection and maps it to _choices by index. When nothing valid
    /// is selected, the name label shows the empty text and the path label is blanked.
    /// </summary>
    private void RefreshSelectionDetails()
    {
        var selected = _mapList.GetSelectedItems();
        // Guards against no selection and against an index outside _choices. Only the first
        // selected index is used.
        if (selected.Length == 0 || selected[0] < 0 || selected[0] >= _choices.Count)
        {
            _selectedName.Text = GameLocalization.Text("SANDBOX_MAP_SELECTION_EMPTY");
            _selectedPath.Text = "";
            return;
        }

        var choice = _choices[selected[0]];
        _selectedName.Text = choice.Name;
        _selectedPath.Text = DisplayPath(choice.Path);
    }

    internal static string DisplayPath(string path)
    {
        var normalized = path.StartsWith("res://", StringComparison.OrdinalIgnoreCase)
            ? path["res://".Length..]
            : path;
        return normalized.StartsWith("Maps/", StringComparison.OrdinalIgnoreCase)
            ? normalized["Maps/".Length..]
            : normalized;
    }

    /// <summary>
    /// Shared by the load button and item activation. It does nothing unless the selection maps to
    /// a valid entry in _choices.
    /// </summary>
    private void Confirm()
    {
        var selected = _mapList.GetSelectedItems();
        if (selected.Length == 0 || selected[0] < 0 || selected[0] >= _choices.Count)
        {
            return;
        }

        string path = _choices[selected[0]].Path;
        // The path is read first. The window is then hidden before subscribers run, so handlers
        // see it already closed.
        Hide();
        MapSelected?.Invoke(path);
    }
}
