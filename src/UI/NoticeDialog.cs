/*
 * Shows a one-off modal-style notice with a plain-text, scrollable message and an OK button. Open
 * builds the whole control tree and sizes the window from the viewport and the message length. It
 * can optionally split the message into one sentence per paragraph. The OK button, the close
 * request and the Escape key all free the dialog.
 */
using System;
using System.Text.RegularExpressions;
using Godot;
using ValteBex.Localization;

namespace ValteBex.UI;

public partial class NoticeDialog : Window
{
    public RichTextLabel Body { get; private set; } = null!;
    public void Open(string title, string message, bool separateSentences = false)
    {
        Title = title;
        Exclusive = false;
        Transient = true;
        Unresizable = true;
        var viewportSize = GetParent().GetViewport().GetVisibleRect().Size;
        // Width is 580 when the viewport allows it, never below 240: a 1280-wide viewport gives
        // 580, and a 200-wide one gives max(240, 152) = 240.
        var width = Math.Max(240, Math.Min(580, (int)viewportSize.X - 48));
        // A 300-character message on a 720-high viewport gives min(440, 640) = 440.
        var height = Math.Max(200, Math.Min(message.Length > 700 ? 500 : message.Length > 180 ? 440 : 280, (int)viewportSize.Y - 80));
        // Caps the minimum at the computed size, so the minimum is never larger than the popup.
        MinSize = new Vector2I(Math.Min(240, width), Math.Min(200, height));
        var root = new PanelContainer();
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        root.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Surface, GameTheme.Brass, 8, 1));
        AddChild(root);
        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "right", "top", "bottom" }) margin.AddThemeConstantOverride("margin_" + side, 24);
        root.AddChild(margin);
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 16);
        margin.AddChild(column);
        // The split only happens when the message has no line breaks. Whitespace after . ! ? or
        // their full-width forms becomes a blank line, so "Done. Next" becomes "Done.\n\nNext".
        // Punctuation with no following whitespace is left as it is.
        if (separateSentences && !message.Contains('\n'))
            message = Regex.Replace(message, @"(?<=[.!?。！？])\s+", "\n\n");
        // BBCode is off, so brackets in the message are shown literally.
        Body = new RichTextLabel { Text = message, BbcodeEnabled = false, FitContent = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        GameTheme.ApplyRichText(Body);
        Body.AddThemeFontSizeOverride("normal_font_size", 17);
        Body.AddThemeConstantOverride("line_separation", 5);
        Body.ScrollActive = true;
        column.AddChild(Body);
        var ok = new Button { Text = GameLocalization.DomainText("OK"), CustomMinimumSize = new Vector2(112, 42), SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd };
        GameTheme.ApplyAccentButton(ok);
        GameTheme.ApplyButtonPadding(ok, 18, 7);
        column.AddChild(ok);
        // Every dismiss path frees the node, so an instance is used only once.
        ok.Pressed += QueueFree;
        CloseRequested += QueueFree;
        WindowInput += input =>
        {
            if (input is InputEventKey key && key.Pressed && key.Keycode == Key.Escape)
                QueueFree();
        };
        PopupCentered(new Vector2I(width, height));
        // Focus goes to OK so that keyboard confirmation dismisses the dialog.
        ok.GrabFocus();
    }
}
