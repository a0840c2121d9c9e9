/*
 * Draws a red warning triangle that flags a possible takeover of a company and raises Acknowledged
 * when clicked. The static TryGetWarning decides from the game state whether a warning applies and
 * builds its text. Once that text is set as TooltipText, _MakeCustomTooltip splits it into a red
 * title line and a wrapped body. Clicks count only while the tooltip text is not blank, and
 * Compact switches between a small and a normal drawing size.
 */
using Godot;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Core;
using System;
using System.Linq;

namespace ValteBex.UI;

public partial class TakeoverWarningIcon : Control
{
    private bool _compact;
    public event Action Acknowledged;
    /// <summary>
    /// Compact shrinks the minimum size to 13 by 12 and the drawn triangle to 12 by 11; a redraw is
    /// queued because _Draw reads _compact.
    /// </summary>
    public bool Compact { get => _compact; set { _compact = value; CustomMinimumSize = value ? new Vector2(13f, 12f) : new Vector2(24f, 22f); QueueRedraw(); } }

    public TakeoverWarningIcon()
    {
        CustomMinimumSize = new Vector2(24f, 22f);
        MouseDefaultCursorShape = CursorShape.PointingHand;
        MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _GuiInput(InputEvent inputEvent)
    {
        // Only a left-button press counts, and only while a warning text is set, so an icon
        // without a warning never raises Acknowledged.
        if (inputEvent is not InputEventMouseButton mouse || mouse.ButtonIndex != MouseButton.Left || !mouse.Pressed || string.IsNullOrWhiteSpace(TooltipText)) return;
        Acknowledged?.Invoke();
        // Marks the click as handled so it goes no further.
        AcceptEvent();
    }

    public override Control _MakeCustomTooltip(string forText)
    {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(360f, 0f) };
        panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#15191D"), GameTheme.Danger, 5, 1));
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 10); margin.AddThemeConstantOverride("margin_top", 8); margin.AddThemeConstantOverride("margin_right", 10); margin.AddThemeConstantOverride("margin_bottom", 8);
        panel.AddChild(margin);
        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", 6);
        margin.AddChild(content);
        // The split happens at the first newline only, so "A\nB\nC" gives the title "A" and the
        // body "B\nC"; text with no newline leaves the body empty.
        var parts = forText.Split('\n', 2);
        var title = new Label { Text = parts[0], MouseFilter = MouseFilterEnum.Ignore };
        GameTheme.ApplyLabel(title, false, 11); GameTheme.ApplyBodyFont(title, 11, true); title.AddThemeColorOverride("font_color", new Color("#FF8C86"));
        content.AddChild(title);
        var body = new Label { Text = parts.Length > 1 ? parts[1] : "", CustomMinimumSize = new Vector2(340f, 0f), MouseFilter = MouseFilterEnum.Ignore, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        GameTheme.ApplyLabel(body, false, 12);
        content.AddChild(body);
        return panel;
    }

    public static bool TryGetWarning(GameState state, Company company, out string warningText)
    {
        warningText = "";
        if (state is null || company.PresidentId is not Guid presidentId) return false;
        int held = state.GetPlayerHeldUnits(presidentId, company.Id);
        // The rival is the largest other holder with units, and equal holdings go to the lower
        // OwnerId so the choice is stable.
        var rival = state.EquityPositions.Where(position => position.CompanyId == company.Id && position.OwnerId != presidentId && position.Units > 0).OrderByDescending(position => position.Units).ThenBy(position => position.OwnerId).FirstOrDefault();
        if (rival is null) return false;
        int market = state.GetPublicMarketUnits(company);
        // Threshold is how many units the rival must buy to hold more than the president: held 10
        // and rival 6 give 10 - 6 + 1 = 5. The Max keeps it at 1 or more when the rival already
        // leads.
        int threshold = Math.Max(1, held - rival.Units + 1);
        // The warning applies when the rival holds at least half the president's units or needs at
        // most 2 more, and the public market offers enough units to reach the threshold. With held
        // 10 and rival 3 the threshold is 8, 3 * 2 < 10 and 8 > 2, so there is no warning.
        if (!(rival.Units * 2 >= Math.Max(1, held) || threshold <= 2) || market < threshold) return false;
        // Owners not found among the players fall back to localized generic names.
        string rivalName = state.Players.FirstOrDefault(player => player.Id == rival.OwnerId)?.Name ?? GameLocalization.Text("TAKEOVER_RIVAL");
        string currentName = state.Players.FirstOrDefault(player => player.Id == presidentId)?.Name ?? GameLocalization.Text("TAKEOVER_CURRENT_PRESIDENT");
        warningText = GameLocalization.Format("TAKEOVER_WARNING", rivalName, rival.Units, currentName, held, threshold, market);
        return true;
    }

    public override void _Draw()
    {
        float width = _compact ? 12f : 24f, height = _compact ? 11f : 22f; var points = new[] { new Vector2(width * .5f, .5f), new Vector2(width - .5f, height - .5f), new Vector2(.5f, height - .5f) };
        // The points sit half a pixel inside the bounds so the outline is not clipped, and the
        // polyline repeats the first point to close the triangle.
        DrawColoredPolygon(points, GameTheme.Danger); DrawPolyline(new[] { points[0], points[1], points[2], points[0] }, Colors.White, _compact ? 1f : 1.5f, true);
        DrawString(ThemeDB.FallbackFont, _compact ? new Vector2(3.5f, 9.5f) : new Vector2(7f, 18f), "!", HorizontalAlignment.Center, _compact ? 5 : 10, _compact ? 8 : 15, Colors.White);
    }
}
