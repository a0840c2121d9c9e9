/*
 * Lays out a small horizontal slot and replaces Godot's default tooltip with a dark panel that
 * shows the tooltip text line by line. The first line is a brighter, larger heading and the rest
 * are muted body lines.
 */
using Godot;

namespace ValteBex.UI;

public partial class FactoryFlowSlot : HBoxContainer
{
    public FactoryFlowSlot()
    {
        CustomMinimumSize = new(42, 18);
        AddThemeConstantOverride("separation", 2);
    }

    public override Control _MakeCustomTooltip(string forText)
    {
        var panel = new PanelContainer { CustomMinimumSize = new(240, 0) };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new("#11171B"), new("#56646C"), 4, 1));
        var pad = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ShrinkBegin, SizeFlagsVertical = SizeFlags.ShrinkBegin };
        pad.AddThemeConstantOverride("margin_left", 8);
        pad.AddThemeConstantOverride("margin_top", 7);
        pad.AddThemeConstantOverride("margin_right", 8);
        pad.AddThemeConstantOverride("margin_bottom", 7);
        panel.AddChild(pad);
        // Empty entries are dropped, so blank lines or a trailing newline add no rows, and an
        // empty tooltip yields a panel with no labels.
        var lines = forText.Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ShrinkBegin, SizeFlagsVertical = SizeFlags.ShrinkBegin };
        box.AddThemeConstantOverride("separation", 2);
        pad.AddChild(box);
        for (var i = 0; i < lines.Length; i++)
        {
            // With autowrap off and no clipping, each line stays on one row. With 8 px margins on
            // each side, a 220-wide line needs 236 px, within the panel's 240 minimum.
            var line = new Label { Text = lines[i], CustomMinimumSize = new(220, 16), AutowrapMode = TextServer.AutowrapMode.Off, ClipText = false, SizeFlagsHorizontal = SizeFlags.ShrinkBegin, SizeFlagsVertical = SizeFlags.ShrinkBegin, MouseFilter = MouseFilterEnum.Ignore };
            GameTheme.ApplyLabel(line, false, 14);
            line.AddThemeFontSizeOverride("font_size", i == 0 ? 11 : 10);
            line.AddThemeColorOverride("font_color", i == 0 ? GameTheme.BrassBright : GameTheme.MutedText);
            box.AddChild(line);
        }
        return panel;
    }
}
