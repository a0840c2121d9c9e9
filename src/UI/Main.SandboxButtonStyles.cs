/*
 * Gives the sandbox screen's back button, begin button and number spin boxes their look by setting
 * per-control theme overrides, which take precedence over inherited theme values. Each helper
 * builds StyleBoxFlat panels through GameTheme.Panel and then adjusts margins or shadows. Button
 * states get separate styleboxes and font colors, and each helper finishes with the shared
 * GameTheme font call.
 */
using Godot;

namespace ValteBex.UI;

public partial class Main : Control
{
    private static void ApplySandboxBackButtonStyle(Button button)
    {
        // Local builder that keeps corner radius, margins and the dark drop shadow identical
        // across states, so normal, hover and pressed differ only in fill and border.
        StyleBoxFlat Style(Color fill, Color border, int borderWidth)
        {
            StyleBoxFlat style = GameTheme.Panel(fill, border, 6, borderWidth);
            style.ContentMarginLeft = 18;
            style.ContentMarginRight = 18;
            style.ContentMarginTop = 10;
            style.ContentMarginBottom = 10;
            style.ShadowColor = new Color(0, 0, 0, 0.52f);
            style.ShadowSize = 7;
            style.ShadowOffset = new Vector2I(0, 2);
            return style;
        }

        button.AddThemeStyleboxOverride("normal", Style(new Color("#0B151A"), new Color("#80652D"), 2));
        button.AddThemeStyleboxOverride("hover", Style(new Color("#1A201A"), GameTheme.Brass, 2));
        button.AddThemeStyleboxOverride("pressed", Style(new Color("#2F260F"), GameTheme.BrassBright, 2));
        // Uses the shared controller focus style rather than the local builder, so the focus look
        // matches other controls.
        button.AddThemeStyleboxOverride("focus", GameTheme.ControllerFocusStyle());
        button.AddThemeColorOverride("font_color", new Color("#D8D2C3"));
        button.AddThemeColorOverride("font_hover_color", GameTheme.BrassBright);
        button.AddThemeColorOverride("font_pressed_color", new Color("#FFF0B8"));
        GameTheme.ApplyBodyFont(button, 17, true);
        GameTheme.ApplyButtonPadding(button, 18, 10);
    }

    private static void ApplySandboxSpinBoxStyle(SpinBox spinBox)
    {
        // The text field inside a SpinBox is a child LineEdit, so font, color and stylebox
        // overrides go on that control.
        Control lineEdit = spinBox.GetLineEdit();
        GameTheme.ApplyBodyFont(lineEdit, 14, true);
        lineEdit.AddThemeColorOverride("font_color", GameTheme.Text);
        StyleBoxFlat style = GameTheme.Panel(new Color("#081116"), new Color("#34464E"), 5, 1);
        style.ContentMarginLeft = 12;
        style.ContentMarginRight = 10;
        style.ContentMarginTop = 7;
        style.ContentMarginBottom = 7;
        lineEdit.AddThemeStyleboxOverride("normal", style);
        // Repeats the normal style's content margins so the text does not shift when the field
        // gains or loses focus.
        StyleBoxFlat focus = GameTheme.Panel(new Color("#101B20"), GameTheme.Brass, 5, 2);
        focus.ContentMarginLeft = 12;
        focus.ContentMarginRight = 10;
        focus.ContentMarginTop = 7;
        focus.ContentMarginBottom = 7;
        lineEdit.AddThemeStyleboxOverride("focus", focus);
    }

    private static void ApplySandboxBeginButtonStyle(Button button)
    {
        StyleBoxFlat Style(Color fill, Color border)
        {
            StyleBoxFlat style = GameTheme.Panel(fill, border, 6, 2);
            // The shadow is brass at 26% alpha, which gives the button a glow rather than a dark
            // drop shadow.
            style.ShadowColor = new Color(GameTheme.Brass, 0.26f);
            style.ShadowSize = 13;
            style.ShadowOffset = new Vector2I(0, 3);
            return style;
        }

        button.AddThemeStyleboxOverride("normal", Style(new Color("#45330E"), new Color("#C7952C")));
        button.AddThemeStyleboxOverride("hover", Style(new Color("#5A4314"), GameTheme.BrassBright));
        button.AddThemeStyleboxOverride("pressed", Style(new Color("#6A501B"), new Color("#FFF0B8")));
        // The disabled state uses the shared GameTheme.ButtonStyle instead of the local glowing
        // builder.
        button.AddThemeStyleboxOverride("disabled", GameTheme.ButtonStyle(false, false, true));
        button.AddThemeStyleboxOverride("focus", GameTheme.ControllerFocusStyle());
        button.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        button.AddThemeColorOverride("font_hover_color", new Color("#FFF0B8"));
        GameTheme.ApplyBodyFont(button, 17, true);
        GameTheme.ApplyButtonPadding(button, 18, 9);
    }
}
