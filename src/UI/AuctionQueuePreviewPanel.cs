/*
 * Builds the hover tooltip for this panel by splitting the tooltip text into lines and rendering
 * each one as a wrapped, themed label inside a brass-bordered dark panel. Styling depends on where
 * a line sits and what it says: the first line is a title, the second a subtitle, lines listed as
 * headings are section headers, and blank lines become small gaps.
 */
using Godot;
using System;
using System.Collections.Generic;
using ValteBex.Localization;

namespace ValteBex.UI;

internal partial class AuctionQueuePreviewPanel : PanelContainer
{
    /// <summary>
    /// Lookup is exact and case-sensitive against the raw line before localization, so a heading
    /// with extra spaces gets ordinary styling.
    /// </summary>
    private static readonly HashSet<string> SectionHeadings = new(StringComparer.Ordinal)
    {
        "BIDDING", "FREIGHT", "DELIVERY", "BASE MODEL", "AUCTION SPECIFICATION", "BLUEPRINT"
    };

    public override Control _MakeCustomTooltip(string forText)
    {
        var panel = new PanelContainer{CustomMinimumSize = new Vector2(390, 0)};
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#10161A"), GameTheme.Brass, 5, 1));
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", 12);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", 12);
        panel.AddChild(margin);
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 3);
        margin.AddChild(column);
        string[] lines = forText.Split('\n');
        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index];
            if (string.IsNullOrWhiteSpace(line))
            {
                // Blank lines still use up an index, so a blank second line means no line is
                // styled as the subtitle.
                column.AddChild(new Control{CustomMinimumSize = new Vector2(0, 5), MouseFilter = MouseFilterEnum.Ignore});
                continue;
            }
            // Title and subtitle are decided by position alone, not by content.
            bool title = index == 0;
            bool subtitle = index == 1;
            bool section = SectionHeadings.Contains(line);
            // The width 390 - 28 is the panel's 390 minus the 14-pixel left and right margins, so
            // labels wrap at 362 pixels.
            Label row = new()
            {
                Text = GameLocalization.DomainText(line),
                CustomMinimumSize = new Vector2(390 - 28, 0),
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                MouseFilter = MouseFilterEnum.Ignore
            };
            GameTheme.ApplyLabel(row, muted: !title && !section, fontSize: title ? 14 : section ? 10 : 11);
            if (title) row.AddThemeColorOverride("font_color", GameTheme.BrassBright);
            else if (section) row.AddThemeColorOverride("font_color", GameTheme.Brass);
            else if (subtitle) row.AddThemeColorOverride("font_color", GameTheme.Text);
            column.AddChild(row);
        }
        return panel;
    }
}
