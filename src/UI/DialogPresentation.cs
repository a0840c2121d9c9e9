using Godot;
using ValteBex.Localization;

namespace ValteBex.UI;

/// <summary>Applies the shared message-dialogue contract: a readable viewport-responsive body and no marquee.</summary>
internal sealed class DialogPresentation
{
	private readonly AcceptDialog _dialog;
	private readonly VBoxContainer _content;
	public RichTextLabel Body { get; }

	public DialogPresentation(AcceptDialog dialog)
	{
		_dialog = dialog;
		dialog.DialogAutowrap = true;
		// Hide the native Label rather than merely making its text transparent so no marquee can become visible.
		dialog.GetLabel().MaxLinesVisible = 1;
		dialog.GetLabel().ClipText = true;
		dialog.GetLabel().Hide();
		dialog.Unresizable = true;
		// Restyle the whole window via its Theme so the backdrop and the title bar are styled together.
		Theme theme = new();
		StyleBoxFlat panel = GameTheme.Panel(GameTheme.Surface, GameTheme.Brass, 8, 1);
		// Horizontal margins 24 and vertical 20 keep the body away from the brass border.
		panel.ContentMarginLeft = panel.ContentMarginRight = 24;
		panel.ContentMarginTop = panel.ContentMarginBottom = 20;
		theme.SetStylebox("panel", "AcceptDialog", panel);
		theme.SetConstant("buttons_separation", "AcceptDialog", 12);
		theme.SetConstant("buttons_min_width", "AcceptDialog", 112);
		theme.SetConstant("buttons_min_height", "AcceptDialog", 40);
		// The title bar uses the raised surface tone with the brass border. Its expand margin grows the strip
		// beyond the reported title rect.
		StyleBoxFlat titleBar = GameTheme.Panel(GameTheme.SurfaceRaised, GameTheme.Brass, 8, 1);
		titleBar.ExpandMarginTop = 34;
		titleBar.ContentMarginTop = 34;
		theme.SetStylebox("embedded_border", "Window", titleBar);
		theme.SetStylebox("embedded_unfocused_border", "Window", titleBar);
		theme.SetColor("title_color", "Window", GameTheme.BrassBright);
		theme.SetColor("title_outline_modulate", "Window", Colors.Transparent);
		theme.SetFontSize("title_font_size", "Window", 16);
		dialog.Theme = theme;

		_content = new VBoxContainer { CustomMinimumSize = new Vector2(0, 160) };
		_content.AddThemeConstantOverride("separation", 14);
		dialog.AddChild(_content);

		Body = new RichTextLabel
		{
			BbcodeEnabled = false,
			FitContent = false,
			ScrollActive = true,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			CustomMinimumSize = new Vector2(0, 80),
			SizeFlagsVertical = Control.SizeFlags.ExpandFill
		};
		GameTheme.ApplyRichText(Body);
		Body.AddThemeFontSizeOverride("normal_font_size", 17);
		Body.AddThemeConstantOverride("line_separation", 5);
		_content.AddChild(Body);

		// Apply the shared accent button style, then restore only an explicit text-colour override.
		bool okFontColourWasOverridden = dialog.GetOkButton().HasThemeColorOverride("font_color");
		Color okFontColour = dialog.GetOkButton().GetThemeColor("font_color");
		GameTheme.ApplyAccentButton(dialog.GetOkButton());
		if (okFontColourWasOverridden)
			dialog.GetOkButton().AddThemeColorOverride("font_color", okFontColour);
		dialog.GetOkButton().AddThemeFontSizeOverride("font_size", 15);
		dialog.GetOkButton().CustomMinimumSize = new Vector2(112, 40);
		GameTheme.ApplyButtonPadding(dialog.GetOkButton(), 18, 7);
		if (dialog is ConfirmationDialog confirmationDialog)
		{
			GameTheme.ApplyButton(confirmationDialog.GetCancelButton(), false);
			confirmationDialog.GetCancelButton().AddThemeFontSizeOverride("font_size", 15);
			confirmationDialog.GetCancelButton().CustomMinimumSize = new Vector2(112, 40);
			GameTheme.ApplyButtonPadding(confirmationDialog.GetCancelButton(), 18, 7);
		}

		dialog.AboutToPopup += Prepare;
		Refresh();
	}

	public void Refresh()
	{
		// Translate the dialogue text for display without changing the dialogue's own text.
		string localizedText = GameLocalization.DomainText(_dialog.DialogText);
		// Assigning only on change avoids resetting the label's layout and scroll position.
		if (Body.Text != localizedText)
			Body.Text = localizedText;
		// The native label can be shown again by the dialogue, so it is hidden on every refresh.
		_dialog.GetLabel().Hide();
	}

	private void Prepare()
	{
		Refresh();
		// Sizing uses the parent's visible viewport, read at popup time so a resized window is
		// taken into account.
		Vector2 viewport = _dialog.GetParent().GetViewport().GetVisibleRect().Size;
		const int DialogueMargin = 24;
		// Width is the viewport less 24 on each side, capped at 600 and at least 240; a 500-wide
		// viewport gives 452.
		int width = Mathf.Max(240, Mathf.Min(600, (int)viewport.X - DialogueMargin * 2));
		// Longer text gets a taller box: over 500 characters 440, over 240 350, else 280, capped
		// to viewport height minus 80 and never under 200.
		int height = Mathf.Max(200, Mathf.Min(Body.Text.Length > 500 ? 440
			: Body.Text.Length > 240 ? 350 : 280, (int)viewport.Y - 80));
		// The minimum is held at most 400 by 240 so the Window keeps room to shrink.
		_dialog.MinSize = new Vector2I(Mathf.Min(width, 400), Mathf.Min(height, 240));
		_dialog.Size = new Vector2I(width, height);

		// Restore the requested bounds after Window adjusts MinSize; keep the dialogue centred where it was.
		Callable.From(() =>
		{
			// The deferred call may run after the dialogue is freed or closed, and then does
			// nothing.
			if (!GodotObject.IsInstanceValid(_dialog) || !_dialog.Visible)
				return;
			Vector2I centre = _dialog.Position + _dialog.Size / 2;
			_dialog.Size = new Vector2I(width, height);
			_dialog.Position = centre - _dialog.Size / 2;
		}).CallDeferred();
	}
}
