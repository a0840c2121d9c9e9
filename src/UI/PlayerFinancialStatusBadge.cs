/*
 * Shows a small warning triangle for a player who is bankrupt or behind on loan payments, with a
 * styled, localized explanation on hover. Bind stores the player, sets visibility and the tooltip
 * text, and queues a redraw. _Draw paints from the stored player, and Godot passes the tooltip
 * text to _MakeCustomTooltip for layout. Bind must be called again when the player's finances
 * change.
 */
using Godot;
using ValteBex.Economy;
using ValteBex.Localization;
using System;

namespace ValteBex.UI;

public partial class PlayerFinancialStatusBadge : Control
{
    private Player _player;

    public PlayerFinancialStatusBadge()
    {
        CustomMinimumSize = new Vector2(19, 21);
        // Stop lets the badge receive hover events, which the tooltip needs.
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.Help;
    }

    public void Bind(Player player)
    {
        _player = player;
        // Hidden for a null player and for players with no bankruptcy, arrears flag or arrears
        // months.
        Visible = player != null && (player.IsBankrupt || player.HasLoanArrears || player.ConsecutiveArrearsMonths > 0);
        TooltipText = player == null ? string.Empty : GetTooltip(player);
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_player == null || !Visible) return;
        // Red for bankruptcy, amber for arrears that have not yet led to bankruptcy.
        Color fill = _player.IsBankrupt ? new Color("#E6504F") : new Color("#F0A347");
        Vector2[] points = { new(9.5f, 4.5f), new(18f, 19.5f), new(1f, 19.5f) };
        DrawColoredPolygon(points, fill);
        DrawPolyline(new[] { points[0], points[1], points[2], points[0] }, new Color("#FFF0D0"), 1.1f, true);
        DrawLine(new Vector2(9.5f, 8.2f), new Vector2(9.5f, 14.3f), Colors.Black, 2f, true);
        DrawCircle(new Vector2(9.5f, 17f), 1.1f, Colors.Black);
    }

    public static string GetTooltip(Player player)
    {
        if (player.IsBankrupt) return GameLocalization.Format("PLAYER_FINANCE_BANKRUPT", player.Name);
        // Clamping keeps monthsLeft between zero and BankruptcyMonth. For example, if
        // BankruptcyMonth were 6 and arrears 4, monthsLeft would be 2.
        int consecutive = Math.Clamp(player.ConsecutiveArrearsMonths, 0, PlayerBankruptcyService.BankruptcyMonth);
        int monthsLeft = Math.Max(0, PlayerBankruptcyService.BankruptcyMonth - consecutive);
        // Below WarningMonth the text explains the warning schedule, and from WarningMonth on it
        // counts down the remaining months.
        string warning = consecutive >= PlayerBankruptcyService.WarningMonth
            ? GameLocalization.Format("PLAYER_FINANCE_WARNING_ACTIVE", monthsLeft)
            : GameLocalization.Format("PLAYER_FINANCE_WARNING_SCHEDULE",
                PlayerBankruptcyService.WarningMonth, PlayerBankruptcyService.BankruptcyMonth);
        return GameLocalization.Format("PLAYER_FINANCE_DEBT", player.Name, player.OutstandingLoanBalance, consecutive, warning);
    }

    public override Control _MakeCustomTooltip(string forText)
    {
        PanelContainer tooltip = new() { CustomMinimumSize = new Vector2(410, 0) };
        tooltip.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#171416"), GameTheme.Danger, 5, 1));
        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_top", 10);
        margin.AddThemeConstantOverride("margin_right", 12);
        margin.AddThemeConstantOverride("margin_bottom", 10);
        tooltip.AddChild(margin);
        VBoxContainer box = new();
        box.AddThemeConstantOverride("separation", 5);
        margin.AddChild(box);
        // Blank lines become 3-pixel spacers rather than empty labels.
        string[] lines = forText.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (string.IsNullOrWhiteSpace(line)) { box.AddChild(new Control { CustomMinimumSize = new Vector2(0, 3) }); continue; }
            // Titles are the first line plus any line exactly equal to the localized
            // recovery-options heading.
            bool title = i == 0 || line == GameLocalization.Text("FINANCE_RECOVERY_OPTIONS");
            // 386 is the 410 panel width minus the 12-pixel left and right margins, so wrapped
            // text fits inside the panel.
            Label label = new() { Text = line, CustomMinimumSize = new Vector2(386, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
            GameTheme.ApplyLabel(label, false, title ? 11 : 12);
            if (title) { GameTheme.ApplyBodyFont(label, 11, true); label.AddThemeColorOverride("font_color", new Color("#FF8C86")); }
            box.AddChild(label);
        }
        return tooltip;
    }
}
