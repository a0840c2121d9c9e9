using Godot;

namespace ValteBex.UI;

/// <summary>
/// A small caption over a value, used for the figures on train cards (speed, cost, revenue...).
/// The value label holds exactly the text given to SetValue, so it can be read back as shown.
/// </summary>
public partial class TrainMetricValue : VBoxContainer
{
    private readonly Label _caption;
    private readonly Label _value;

    public TrainMetricValue()
        : this("", "")
    {
    }

    public TrainMetricValue(string caption, string value = "", string tooltip = "")
    {
        AddThemeConstantOverride("separation", 1);
        CustomMinimumSize = new Vector2(96, 0);
        MouseFilter = MouseFilterEnum.Pass;
        _caption = new Label { Text = caption.ToUpperInvariant(), MouseFilter = MouseFilterEnum.Pass };
        GameTheme.ApplyLabel(_caption, muted: true, fontSize: 11);
        AddChild(_caption);
        _value = new Label
        {
            Text = value,
            TooltipText = tooltip,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Pass
        };
        GameTheme.ApplyLabel(_value, fontSize: 15);
        AddChild(_value);
    }

    public string Caption => _caption.Text;
    public string Value => _value.Text;

    /// <summary>
    /// A null tooltip keeps the current one; a null colour restores the normal text colour.
    /// </summary>
    public void SetValue(string value, string? tooltip = null, Color? colour = null)
    {
        if (_value.Text != value)
            _value.Text = value;
        if (tooltip != null)
            _value.TooltipText = tooltip;
        _value.AddThemeColorOverride("font_color", colour ?? GameTheme.Text);
    }
}
