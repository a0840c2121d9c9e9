using System.Collections.Generic;
using Godot;

namespace ValteBex.UI;

// A Button whose tooltip text is rendered as a structured panel instead of
// the stock tooltip. The text is split on `\n`: the first line is the title
// (13pt, BrassBright), lines that exactly match a SectionHeadings entry are
// lifted (11pt, BrassBright), everything else stays 10pt Text. Blank lines
// render as a 4px gap.
internal partial class StructuredTooltipButton : Button
{
    // Section headings, matched exactly (not by prefix).
    private static readonly HashSet<string> SectionHeadings = new HashSet<string>
    {
        "COST", "BENEFITS", "ONGOING COSTS", "OUTCOME", "TRADE-OFF", "IF SOLD", "IF UNSOLD",
    };

    public override Control _MakeCustomTooltip(string forText)
    {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(340, 0) };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#10161A"), GameTheme.Brass, radius: 5));
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_top", 10);
        margin.AddThemeConstantOverride("margin_right", 12);
        margin.AddThemeConstantOverride("margin_bottom", 10);
        panel.AddChild(margin);
        var vb = new VBoxContainer();
        vb.AddThemeConstantOverride("separation", 2);
        margin.AddChild(vb);

        // Only '\n' splits lines, and headings must match exactly, so any leftover '\r' stops a
        // heading from matching.
        string[] lines = forText.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            // A blank first line becomes a gap, so that tooltip has no lifted title.
            // Whitespace-only lines such as a lone "\r" also count as blank.
            if (string.IsNullOrWhiteSpace(line))
            {
                vb.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4), MouseFilter = MouseFilterEnum.Ignore });
                continue;
            }
            // Line 0 is always the title, even if its text is also a heading.
            bool lift = (i == 0 || SectionHeadings.Contains(line));
            // 316 is the panel's 340 minimum width minus the 12px left and right margins, so
            // wrapped text fits inside the border.
            var lbl = new Label { Text = line, CustomMinimumSize = new Vector2(316, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
            // The size 14 passed here does not last, because the font_size override on the next
            // line replaces it for every label.
            GameTheme.ApplyLabel(lbl, fontSize: 14);
            lbl.AddThemeFontSizeOverride("font_size", i == 0 ? 13 : (SectionHeadings.Contains(line) ? 11 : 10));
            lbl.AddThemeColorOverride("font_color", lift ? GameTheme.BrassBright : GameTheme.Text);
            vb.AddChild(lbl);
        }
        return panel;
    }
}
