/*
 * Shows a company's financial distress as a help-cursor badge with a styled tooltip. GetTooltip
 * builds newline-separated text, giving an auction precedence over receivership and both
 * precedence over the general distress summary. _MakeCustomTooltip, which Godot calls with the
 * control's tooltip text, turns each line of that text into a wrapped label.
 */
using Godot;
using ValteBex.Economy;

namespace ValteBex.UI;

public partial class CompanyFinancialStatusBadge : PanelContainer
{
    public CompanyFinancialStatusBadge()
    {
		MouseFilter = MouseFilterEnum.Stop;
		MouseDefaultCursorShape = CursorShape.Help;
	}

	public static string GetTooltip(Company company, bool isUnderAuction)
	{
		if (isUnderAuction)
			return Localization.GameLocalization.Format("COMPANY_FINANCE_UNDER_AUCTION", company.Name);
		if (company.IsInReceivership)
			return Localization.GameLocalization.Format("COMPANY_FINANCE_RECEIVERSHIP", company.Name);

		// Months are capped at ReceivershipMonth, so the count shown never exceeds it and
		// remaining never goes below zero. A negative count shows as 0.
		int months = Math.Clamp(company.ConsecutiveInsolventMonths, 0, CompanyReceivershipService.ReceivershipMonth);
		int remaining = Math.Max(0, CompanyReceivershipService.ReceivershipMonth - months);
		// Once the warning month is reached, the message counts down the remaining months; before
		// that, it states both thresholds.
		string bankruptcyRule = months >= CompanyReceivershipService.WarningMonth
			? Localization.GameLocalization.Format("COMPANY_FINANCE_WARNING_ACTIVE", remaining)
			: Localization.GameLocalization.Format("COMPANY_FINANCE_WARNING_SCHEDULE",
				CompanyReceivershipService.WarningMonth, CompanyReceivershipService.ReceivershipMonth);
		return Localization.GameLocalization.Format("COMPANY_FINANCE_DISTRESS",
			company.Name, company.Treasury, months, bankruptcyRule);
	}

	public override Control? _MakeCustomTooltip(string forText)
	{
		// Labels are 366 px wide, which is the 390 px panel minus the 12 px left and right
		// margins.
		var panel = new PanelContainer { CustomMinimumSize = new Vector2(390, 0) };
		panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#171416"), GameTheme.Danger, 5));
		var margin = new MarginContainer();
		margin.AddThemeConstantOverride("margin_left", 12);
		margin.AddThemeConstantOverride("margin_top", 10);
		margin.AddThemeConstantOverride("margin_right", 12);
		margin.AddThemeConstantOverride("margin_bottom", 10);
		panel.AddChild(margin);

		var column = new VBoxContainer();
		column.AddThemeConstantOverride("separation", 5);
		margin.AddChild(column);

		// Blank lines become 3 px spacers. The first line and the recovery-options line are styled
		// as smaller red headings.
		string[] lines = forText.Split('\n');
		for (int index = 0; index < lines.Length; index++)
		{
			string line = lines[index];
			if (string.IsNullOrWhiteSpace(line))
			{
				column.AddChild(new Control { CustomMinimumSize = new Vector2(0, 3) });
				continue;
			}
			bool heading = index == 0 || line == Localization.GameLocalization.Text("FINANCE_RECOVERY_OPTIONS");
			var label = new Label { Text = line, CustomMinimumSize = new Vector2(366, 0),
				AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
			GameTheme.ApplyLabel(label, false, heading ? 11 : 12);
			if (heading)
			{
				GameTheme.ApplyBodyFont(label, 11, true);
				label.AddThemeColorOverride("font_color", new Color("#FF8C86"));
			}
			column.AddChild(label);
		}
		return panel;
	}

}
