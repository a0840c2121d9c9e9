/*
 * Provides the game's shared Godot styling: a fixed color palette, four loaded font files, and
 * helpers that build StyleBoxFlat boxes and apply them to controls, either as per-control
 * overrides or through a Theme set on a root control. Nearly every box starts in Panel, which sets
 * color, border, radius and a default drop shadow; callers then adjust the shadow, margins or
 * expand margins on the box it returns. The static constructor gives all four fonts one shared
 * fallback chain. ReleaseRuntimeResources removes that chain and disposes the fonts, and it does
 * the work only on its first call.
 */
using Godot;

namespace ValteBex.UI;

public static partial class GameTheme
{
	/// <summary>
	/// Each color is parsed from its hex string once, when the class is initialized, and shared by
	/// every helper below.
	/// </summary>
	public static readonly Color Background = new("#101417");
	public static readonly Color SurfaceInset = new("#0D1114");
	public static readonly Color Surface = new("#14191D");
	public static readonly Color SurfaceRaised = new("#1B2227");
	public static readonly Color SurfaceSelected = new("#17232C");
	public static readonly Color Brass = new("#D7A943");
	public static readonly Color BrassBright = new("#F0CB73");
	public static readonly Color RailBlue = new("#5AA3E8");
	public static readonly Color Text = new("#EEF2EE");
	public static readonly Color MutedText = new("#AEB8B2");
	public static readonly Color Border = new("#303A40");
	public static readonly Color BorderStrong = new("#46535A");
	public static readonly Color Danger = new("#FF755F");
	public static readonly Color Success = new("#71D48A");
	/// <summary>
	/// CacheMode.Reuse hands back the cached resource when the path is already loaded, so the
	/// fallbacks set in the static constructor go onto that shared font resource.
	/// </summary>
	public static readonly FontFile DisplayFont = ResourceLoader.Load<FontFile>("res://Assets/Fonts/CormorantGaramond-SemiBold.ttf", null, ResourceLoader.CacheMode.Reuse);
	public static readonly FontFile BodyFont = ResourceLoader.Load<FontFile>("res://Assets/Fonts/Inter_24pt-Regular.ttf", null, ResourceLoader.CacheMode.Reuse);
	public static readonly FontFile DisplayBoldFont = ResourceLoader.Load<FontFile>("res://Assets/Fonts/CormorantGaramond-Bold.ttf", null, ResourceLoader.CacheMode.Reuse);
	public static readonly FontFile BodySemiboldFont = ResourceLoader.Load<FontFile>("res://Assets/Fonts/Inter_24pt-SemiBold.ttf", null, ResourceLoader.CacheMode.Reuse);
	/// <summary>
	/// A list of system font family names, used only as a fallback for glyphs the bundled fonts
	/// lack; it is never applied to a control directly.
	/// </summary>
	private static readonly SystemFont InternationalFallbackFont = new()
	{
		FontNames =
		[
			"Noto Sans CJK KR", "Noto Sans KR", "Malgun Gothic", "Apple SD Gothic Neo",
			"Noto Sans CJK JP", "Noto Sans JP", "Yu Gothic UI", "Yu Gothic", "Meiryo", "Hiragino Sans",
			"Noto Sans CJK SC", "Noto Sans SC", "Microsoft YaHei", "PingFang SC", "WenQuanYi Micro Hei"
		]
	};
	/// <summary>
	/// Set by the first ReleaseRuntimeResources call so later calls return early and nothing is
	/// disposed twice.
	/// </summary>
	private static bool _runtimeResourcesReleased;

	/// <summary>
	/// All four sides and corners get the same width and radius, and every box gets the same 32%
	/// black shadow, 8 px wide and 2 px down. For example, Panel() gives a Surface fill, a Border
	/// outline, radius 6 and width 1.
	/// </summary>
	public static StyleBoxFlat Panel(Color? background = null, Color? border = null, int radius = 6, int borderWidth = 1)
	{
		var style = new StyleBoxFlat
		{
			BgColor = background ?? Surface,
			BorderColor = border ?? Border,
			BorderWidthLeft = borderWidth,
			BorderWidthRight = borderWidth,
			BorderWidthTop = borderWidth,
			BorderWidthBottom = borderWidth,
			CornerRadiusTopLeft = radius,
			CornerRadiusTopRight = radius,
			CornerRadiusBottomLeft = radius,
			CornerRadiusBottomRight = radius,
			ShadowColor = new Color(0, 0, 0, 0.32f),
			ShadowSize = 8,
			ShadowOffset = new Vector2I(0, 2)
		};
		return style;
	}

	public static StyleBoxFlat ControllerFocusStyle()
	{
		// A double outline keeps the focused item visible on dark panels and bright accent controls.
		var style = Panel(new Color(0, 0, 0, 0), BrassBright, 5, 3);
		// The transparent fill keeps the control's own look visible underneath. A darker shadow
		// centered on the box gives the brass outline its second dark edge.
		style.ShadowColor = new Color(0, 0, 0, 0.72f);
		style.ShadowSize = 5;
		style.ShadowOffset = Vector2I.Zero;
		// Expand margins grow the drawn box 2 px past the control's rectangle on each side, so the
		// outline sits around the content instead of over it.
		style.ExpandMarginLeft = 2;
		style.ExpandMarginTop = 2;
		style.ExpandMarginRight = 2;
		style.ExpandMarginBottom = 2;
		return style;
	}

	public static void ApplyButton(Button button, bool selected = false)
	{
		// Each state gets a freshly built box. Pressed always uses the selected look and disabled
		// ignores selection, so only normal and hover follow the selected flag.
		button.AddThemeStyleboxOverride("normal", ButtonStyle(selected));
		button.AddThemeStyleboxOverride("hover", ButtonStyle(selected, true));
		button.AddThemeStyleboxOverride("pressed", ButtonStyle(true));
		button.AddThemeStyleboxOverride("disabled", ButtonStyle(false, false, true));
		button.AddThemeStyleboxOverride("focus", ControllerFocusStyle());
		button.AddThemeColorOverride("font_color", selected ? BrassBright : Text);
		button.AddThemeColorOverride("font_hover_color", BrassBright);
		button.AddThemeColorOverride("font_pressed_color", new Color("#FFF0B8"));
		button.AddThemeColorOverride("font_disabled_color", new Color("#596168"));
		button.AddThemeFontSizeOverride("font_size", 14);
	}

	/// <summary>
	/// The plain button look: raised surface, brass border when selected, brighter border on hover,
	/// and a dim flat box when disabled.
	/// </summary>
	public static StyleBoxFlat ButtonStyle(bool selected, bool hover = false, bool disabled = false)
	{
		// Disabled overrides the other flags, and selected overrides hover. ButtonStyle(true,
		// true) therefore equals ButtonStyle(true), while ButtonStyle(false, true) gives the
		// #222B31 fill with BorderStrong.
		if (disabled)
			return Panel(SurfaceInset, Border, 4, 1);
		Color background = selected ? SurfaceSelected : hover ? new Color("#222B31") : SurfaceRaised;
		Color border = selected ? Brass : hover ? BorderStrong : Border;
		return Panel(background, border, 4, 1);
	}

	/// <summary>
	/// The boxes read here are whatever the button resolves right now, so call this after
	/// ApplyButton or ApplyAccentButton. If those run later, they replace the padded boxes with
	/// unpadded ones. The focus box is left as it is.
	/// </summary>
	public static void ApplyButtonPadding(this Button button, int horizontal = 12, int vertical = 5)
	{
		// The space between icon and text uses the same value as the side padding.
		button.AddThemeConstantOverride("h_separation", horizontal);
		// The content margins live on the style boxes, so each state gets a padded copy of its own.
		foreach (string state in new[] { "normal", "hover", "pressed", "disabled" })
		{
			// Duplicating leaves the original box untouched, including any box that came from a
			// shared Theme rather than from this button's overrides.
			var style = (StyleBox)button.GetThemeStylebox(state).Duplicate();
			style.ContentMarginLeft = horizontal;
			style.ContentMarginRight = horizontal;
			style.ContentMarginTop = vertical;
			style.ContentMarginBottom = vertical;
			button.AddThemeStyleboxOverride(state, style);
		}
	}

	/// <summary>
	/// Brass-toned fills brighten from normal to hover to pressed. The disabled box is the same as
	/// the plain button's, so disabled accent and plain buttons look the same.
	/// </summary>
	public static void ApplyAccentButton(Button button)
	{
		button.AddThemeStyleboxOverride("normal", Panel(new Color("#2F260F"), Brass, 4, 1));
		button.AddThemeStyleboxOverride("hover", Panel(new Color("#493915"), BrassBright, 4, 1));
		button.AddThemeStyleboxOverride("pressed", Panel(new Color("#604917"), new Color("#FFE29A"), 4, 1));
		button.AddThemeStyleboxOverride("disabled", ButtonStyle(false, false, true));
		button.AddThemeStyleboxOverride("focus", ControllerFocusStyle());
		button.AddThemeColorOverride("font_color", BrassBright);
		button.AddThemeColorOverride("font_hover_color", new Color("#FFF0B8"));
		button.AddThemeColorOverride("font_pressed_color", Colors.White);
		button.AddThemeColorOverride("font_disabled_color", new Color("#596168"));
		button.AddThemeFontSizeOverride("font_size", 14);
	}

	public static void ApplyLabel(Label label, bool muted = false, int fontSize = 14, bool accent = false)
	{
		// Accent takes priority over muted when both are true.
		label.AddThemeColorOverride("font_color", accent ? BrassBright : muted ? MutedText : Text);
		label.AddThemeFontSizeOverride("font_size", fontSize);
	}

	public static void ApplyRichText(RichTextLabel label)
	{
		label.AddThemeColorOverride("default_color", Text);
		label.AddThemeFontSizeOverride("normal_font_size", 14);
		// Bold BBCode text is drawn with the engine's fallback font, not one of the theme's font
		// files.
		label.AddThemeFontOverride("bold_font", ThemeDB.FallbackFont);
		label.ScrollActive = false;
	}

	public static void ApplyTooltipTheme(Control root)
	{
		// A new Theme is built on every call and assigned to root, replacing any theme it had.
		// Descendant controls pick these values up wherever they have no override of their own.
		var theme = new Theme();
		var panel = Panel(SurfaceRaised, Brass, 5);
		panel.ContentMarginLeft = 11;
		panel.ContentMarginTop = 8;
		panel.ContentMarginRight = 11;
		panel.ContentMarginBottom = 8;
		panel.ShadowSize = 10;
		panel.ShadowOffset = new Vector2I(0, 3);
		theme.SetStylebox("panel", "TooltipPanel", panel);
		theme.SetColor("font_color", "TooltipLabel", Text);
		theme.SetColor("font_shadow_color", "TooltipLabel", new Color(0, 0, 0, 0.55f));
		theme.SetConstant("shadow_offset_x", "TooltipLabel", 1);
		theme.SetConstant("shadow_offset_y", "TooltipLabel", 1);
		theme.SetFontSize("font_size", "TooltipLabel", 11);
		// Every listed control type gets the same controller focus outline, and each type gets its
		// own instance of the box.
		foreach (string controlType in new[] { "Button", "CheckBox", "CheckButton", "OptionButton", "TabBar", "LineEdit", "TextEdit", "SpinBox", "HSlider", "VSlider" })
		{
			theme.SetStylebox("focus", controlType, ControllerFocusStyle());
		}
		ApplyDropdownTheme(theme);
		var uncheckedBox = ResourceLoader.Load<Texture2D>("res://Assets/Icons/checkbox_unchecked.svg", null, ResourceLoader.CacheMode.Reuse);
		var checkedBox = ResourceLoader.Load<Texture2D>("res://Assets/Icons/checkbox_checked.svg", null, ResourceLoader.CacheMode.Reuse);
		// The disabled checkbox states reuse the enabled icons, so only the label color can show
		// that a checkbox is disabled.
		theme.SetIcon("unchecked", "CheckBox", uncheckedBox);
		theme.SetIcon("unchecked_disabled", "CheckBox", uncheckedBox);
		theme.SetIcon("checked", "CheckBox", checkedBox);
		theme.SetIcon("checked_disabled", "CheckBox", checkedBox);
		theme.SetConstant("h_separation", "CheckBox", 8);
		root.Theme = theme;
	}

	private static void ApplyDropdownTheme(Theme theme)
	{
		// All four dropdown states share DropdownStyle's padding and radius. The border goes from
		// 1 to 2 px on hover and pressed.
		theme.SetStylebox("normal", "OptionButton", DropdownStyle(new Color("#0A1217"), new Color("#3D4A50"), 1));
		theme.SetStylebox("hover", "OptionButton", DropdownStyle(new Color("#111D22"), new Color("#8A6A2D"), 2));
		theme.SetStylebox("pressed", "OptionButton", DropdownStyle(new Color("#2A2414"), Brass, 2));
		theme.SetStylebox("disabled", "OptionButton", DropdownStyle(new Color("#0C1114"), new Color("#293238"), 1));
		theme.SetColor("font_color", "OptionButton", Text);
		theme.SetColor("font_hover_color", "OptionButton", BrassBright);
		theme.SetColor("font_pressed_color", "OptionButton", new Color("#FFF0B8"));
		theme.SetColor("font_disabled_color", "OptionButton", new Color("#596168"));
		theme.SetFont("font", "OptionButton", BodyFont);
		theme.SetFontSize("font_size", "OptionButton", 13);
		theme.SetConstant("arrow_margin", "OptionButton", 10);
		theme.SetIcon("arrow", "OptionButton", ResourceLoader.Load<Texture2D>("res://Assets/Icons/dropdown_chevron.svg", null, ResourceLoader.CacheMode.Reuse));

		// Near-opaque fill with a heavier, lower shadow than Panel's default, so the open list
		// stands out above the panels behind it.
		var popup = Panel(new Color("#0A1115", 0.99f), new Color("#8A6A2D"), 5);
		popup.ContentMarginLeft = 6;
		popup.ContentMarginTop = 6;
		popup.ContentMarginRight = 6;
		popup.ContentMarginBottom = 6;
		popup.ShadowColor = new Color(0, 0, 0, 0.72f);
		popup.ShadowSize = 14;
		popup.ShadowOffset = new Vector2I(0, 5);
		theme.SetStylebox("panel", "PopupMenu", popup);

		// The row highlight has no shadow, so hovered rows don't throw shadows onto neighboring
		// rows.
		var hover = Panel(new Color("#26322D"), new Color("#B58C39"), 4, 1);
		hover.ShadowSize = 0;
		theme.SetStylebox("hover", "PopupMenu", hover);
		theme.SetColor("font_color", "PopupMenu", Text);
		theme.SetColor("font_hover_color", "PopupMenu", BrassBright);
		theme.SetColor("font_disabled_color", "PopupMenu", new Color("#596168"));
		theme.SetColor("font_accelerator_color", "PopupMenu", MutedText);
		theme.SetColor("font_separator_color", "PopupMenu", Brass);
		theme.SetFont("font", "PopupMenu", BodyFont);
		theme.SetFontSize("font_size", "PopupMenu", 13);
		theme.SetConstant("item_start_padding", "PopupMenu", 9);
		theme.SetConstant("item_end_padding", "PopupMenu", 11);
		theme.SetConstant("v_separation", "PopupMenu", 7);
		// Godot uses radio icons for dropdown rows, independent of the item_checked property.
		var selected = ResourceLoader.Load<Texture2D>("res://Assets/Icons/dropdown_radio_checked.svg", null, ResourceLoader.CacheMode.Reuse);
		var unselected = ResourceLoader.Load<Texture2D>("res://Assets/Icons/dropdown_radio_unchecked.svg", null, ResourceLoader.CacheMode.Reuse);
		// The same two textures are used for both check and radio keys, so every kind of row shows
		// the same marks.
		theme.SetIcon("checked", "PopupMenu", selected);
		theme.SetIcon("unchecked", "PopupMenu", unselected);
		theme.SetIcon("radio_checked", "PopupMenu", selected);
		theme.SetIcon("radio_unchecked", "PopupMenu", unselected);
	}

	/// <summary>
	/// The input must not be null, because Trim runs outside the try. Names are matched
	/// case-insensitively after trimming; for example, " Red " becomes "red" and returns #E84855.
	/// </summary>
	public static Color CompanyColor(string color)
	{
		string normalized = color.Trim();
		Color? brandColor = normalized.ToLowerInvariant() switch
		{
			"red" => new Color("#E84855"),
			"blue" => new Color("#277CE8"),
			"green" => new Color("#37A866"),
			"yellow" => new Color("#F5C84B"),
			"purple" => new Color("#9A6CFF"),
			"magenta" => new Color("#F335D9"),
			"pink" => new Color("#F2558E"),
			"cyan" => new Color("#2BCAD4"),
			"orange" => new Color("#F08A36"),
			"black" => new Color("#161616"),
			"white" => new Color("#F2F0DF"),
			_ => null,
		};
		if (brandColor is Color knownColor)
		{
			return knownColor;
		}
		// Existing saves/scenarios may contain a hex or a former swatch name.
		try { return new Color(normalized); } catch { return new Color("#B8C0C8"); }
	}
	/// <summary>
	/// Bold picks the bold display file. The size is set as a separate override, so both font and
	/// size replace any earlier values on the control.
	/// </summary>
	public static void ApplyDisplayFont(Control control, int fontSize, bool bold = false) { control.AddThemeFontOverride("font", bold ? DisplayBoldFont : DisplayFont); control.AddThemeFontSizeOverride("font_size", fontSize); }
	/// <summary>
	/// Extension form of the body-font helper. Semibold picks the semibold file.
	/// </summary>
	public static void ApplyBodyFont(this Control control, int fontSize, bool semibold = false) { control.AddThemeFontOverride("font", semibold ? BodySemiboldFont : BodyFont); control.AddThemeFontSizeOverride("font_size", fontSize); }

	/// <summary>
	/// Runs once, after the field initializers above have loaded the fonts and before any static
	/// member is first used.
	/// </summary>
	static GameTheme()
	{
		// One array instance is shared by all four fonts. Glyph lookup tries the system font list
		// first and then the engine's default font.
		var sharedFallbacks = new Godot.Collections.Array<Font> { InternationalFallbackFont, ThemeDB.FallbackFont };
		DisplayFont.Fallbacks = sharedFallbacks;
		DisplayBoldFont.Fallbacks = sharedFallbacks;
		BodyFont.Fallbacks = sharedFallbacks;
		BodySemiboldFont.Fallbacks = sharedFallbacks;
	}

	public static void ReleaseRuntimeResources()
	{
		if (_runtimeResourcesReleased)
		{
			return;
		}
		_runtimeResourcesReleased = true;
		// The fallbacks are cleared before anything is disposed, so no font still refers to the
		// system font object when it is freed.
		var emptyFallbacks = new Godot.Collections.Array<Font>();
		DisplayFont.Fallbacks = emptyFallbacks;
		DisplayBoldFont.Fallbacks = emptyFallbacks;
		BodyFont.Fallbacks = emptyFallbacks;
		BodySemiboldFont.Fallbacks = emptyFallbacks;
		InternationalFallbackFont.Dispose();
		DisplayFont.Dispose();
		DisplayBoldFont.Dispose();
		BodyFont.Dispose();
		BodySemiboldFont.Dispose();
	}

	/// <summary>
	/// Puts dropdown padding (12 px sides, 7 px top and bottom), radius 5 and a lighter 5 px shadow
	/// on top of Panel. Only borderWidth changes between states.
	/// </summary>
	internal static StyleBoxFlat DropdownStyle(Color fill, Color border, int borderWidth = 1)
	{
		var style = Panel(fill, border, 5, borderWidth);
		style.ContentMarginLeft = 12; style.ContentMarginTop = 7; style.ContentMarginRight = 12; style.ContentMarginBottom = 7;
		style.ShadowColor = new Color(0, 0, 0, 0.42f);
		style.ShadowSize = 5;
		style.ShadowOffset = new Vector2I(0, 2);
		return style;
	}
}
