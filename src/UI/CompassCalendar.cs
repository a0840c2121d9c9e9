/*
 * Holds the month and year text for a fixed-size control that ignores the mouse, and asks Godot to
 * redraw it only when the formatted date actually changes.
 */
using Godot;
using System.Globalization;

namespace ValteBex.UI;

public partial class CompassCalendar : Control
{
    private string _month = "";
    private string _year = "";
    private static readonly Color Brass = new("#E7C777");
    private static readonly Color Ink = new("#30271D");

    public CompassCalendar()
    {
        CustomMinimumSize = new(136, 150);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void SetDate(int year, int month)
    {
        var nextMonth = ValteBex.Localization.GameLocalization.MonthName(month).ToUpper(CultureInfo.CurrentCulture);
        var nextYear = year.ToString(CultureInfo.CurrentCulture);
        // Comparing the formatted strings rather than the numbers also triggers a redraw when the
        // culture or language changes for the same date.
        if (_month == nextMonth && _year == nextYear) return;
        _month = nextMonth;
        _year = nextYear;
        QueueRedraw();
    }
}
