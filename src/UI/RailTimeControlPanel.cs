/*
 * Builds a fixed 390 by 78 time-control panel entirely in code: a background, two caption plates,
 * four artwork buttons laid out left to right, and a speed plaque holding a value label.
 * Construction is lazy through EnsureBuilt, which every public entry point calls first, so
 * properties, queries and SetState work even before the node enters the tree. Button presses only
 * raise the four request events; the host reports the resulting state back through SetState, which
 * rewrites the speed text, enables or disables the step buttons and swaps face textures. Static
 * helpers snap any speed to the nearest of five supported values and step through them. Captions
 * and tooltips come from GameLocalization and are reapplied by RefreshLocalisation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Localization;

namespace ValteBex.UI;

/// <summary>
/// Fixed-size artwork transport panel. The four button faces share one arena
/// and every glyph is centred on the same point under normal and focus states.
/// </summary>
public partial class RailTimeControlPanel : Control
{
    /// <summary>
    /// Sizes are in pixels; ButtonHeight - 12 (29) is also the shared top edge of the buttons and
    /// the speed plaque.
    /// </summary>
    private const float PanelWidth = 390f;
    private const float PanelHeight = 78f;
    private const float ButtonWidth = 52f;
    private const float ButtonHeight = 41f;
    private const float ButtonGap = 5f;
    private const float GlyphSize = 25f;
    private const string AssetRoot = "res://Images/TimeControls/";
    private const string IconRoot = "res://Assets/Icons/";

    /// <summary>
    /// Loaded once in EnsureBuilt and shared by every button; IsHighlighted tests for the active
    /// state by comparing against _activeButtonFace.
    /// </summary>
    private Texture2D _normalButtonFace;
    private Texture2D _activeButtonFace;
    private Label _timeCaption;
    private Label _speedCaption;
    private TextureRect _speedSign;
    private Label _speedValueLabel;
    private Button _slowerButton;
    private Button _pauseButton;
    private Button _playButton;
    private Button _fasterButton;
    /// <summary>
    /// Set at the start of EnsureBuilt so that later calls return at once.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Last paused flag passed to SetState; IsButtonActive reads it on button release so the face
    /// returns to the reported state.
    /// </summary>
    private bool _paused;
    /// <summary>
    /// One entry per artwork button; the keys are also the set that SetInteractionEnabled walks,
    /// and buttons missing from it are ignored by the state and highlight queries.
    /// </summary>
    private readonly Dictionary<Button, ButtonVisual> _buttonVisuals = new();

    /// <summary>
    /// Raised through ?.Invoke from the button Pressed handlers, so a press with no subscriber does
    /// nothing.
    /// </summary>
    public event Action SlowerRequested;
    public event Action PauseRequested;
    public event Action PlayRequested;
    public event Action FasterRequested;

    /// <summary>
    /// Each accessor builds the panel first, so the returned button exists even when read before
    /// _Ready.
    /// </summary>
    public Button PlayButton
    {
        get
        {
            EnsureBuilt();
            return _playButton;
        }
    }

    public Button SlowerButton
    {
        get
        {
            EnsureBuilt();
            return _slowerButton;
        }
    }

    public Button PauseButton
    {
        get
        {
            EnsureBuilt();
            return _pauseButton;
        }
    }

    public Button FasterButton
    {
        get
        {
            EnsureBuilt();
            return _fasterButton;
        }
    }

    public string DisplayedSpeedText
    {
        get
        {
            EnsureBuilt();
            return _speedValueLabel.Text;
        }
    }

    /// <summary>
    /// True only for a registered button whose face currently uses the active texture, which
    /// SetState assigns to pause while paused and to play otherwise.
    /// </summary>
    public bool IsHighlighted(Button button)
    {
        EnsureBuilt();
        return _buttonVisuals.TryGetValue(button, out ButtonVisual visual)
               && visual.Face.Texture == _activeButtonFace;
    }

    /// <summary>
    /// Checks that the visual root fills the button from its origin and that the main glyph's
    /// centre is the button's centre. For a 52 by 41 button the 25 px glyph sits at (13.5, 8), so
    /// its centre (26, 20.5) equals half the size. The one-pixel-offset shadow is not part of the
    /// check.
    /// </summary>
    internal bool IsGlyphCentred(Button button)
    {
        EnsureBuilt();
        if (!_buttonVisuals.TryGetValue(button, out ButtonVisual visual))
        {
            return false;
        }

        Vector2 glyphCentre = visual.Glyph.Position + visual.Glyph.Size / 2f;
        bool sameArena = visual.Root.Position.IsEqualApprox(Vector2.Zero)
                         && visual.Root.Size.IsEqualApprox(button.Size);
        return sameArena && glyphCentre.IsEqualApprox(button.Size / 2f);
    }

    /// <summary>
    /// Reports the size that SetSpeedValueText last applied, somewhere from 25 down to 13.
    /// </summary>
    internal int DisplayedSpeedFontSize
    {
        get
        {
            EnsureBuilt();
            return _speedValueLabel.GetThemeFontSize("font_size");
        }
    }

    /// <summary>
    /// Disabling removes focus and lets mouse events pass through the buttons and the plaque, so
    /// neither presses nor the plaque tooltip react; the Disabled flags set by SetState are left
    /// unchanged.
    /// </summary>
    public void SetInteractionEnabled(bool enabled)
    {
        EnsureBuilt();
        foreach (Button button in _buttonVisuals.Keys)
        {
            button.FocusMode = enabled ? FocusModeEnum.All : FocusModeEnum.None;
            button.MouseFilter = enabled ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        }

        _speedSign.MouseFilter = enabled ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// MinBy keeps the first of equally close candidates, so ties go to the slower speed: 0.75 is
    /// 0.25 away from both 0.5 and 1.0 and yields 0.5.
    /// </summary>
    public static double ClosestSupportedSpeed(double speed)
    {
        return SupportedSpeeds.MinBy(candidate => Mathf.Abs(candidate - speed));
    }

    /// <summary>
    /// Snaps first, then moves one index by the sign of direction, clamped to the ends.
    /// StepSpeed(1.3, +1) snaps to 1.0 (index 2) and returns 2.0; StepSpeed(0.25, -5) stays 0.25; a
    /// direction of 0 returns the snapped speed.
    /// </summary>
    public static double StepSpeed(double speed, int direction)
    {
        double current = ClosestSupportedSpeed(speed);
        int index = Mathf.Clamp(Array.IndexOf(SupportedSpeeds, current) + Mathf.Sign(direction),
                                0,
                                SupportedSpeeds.Length - 1);
        return SupportedSpeeds[index];
    }

    /// <summary>
    /// False once the speed snaps to the slowest entry; 0.3 snaps to 0.25 and gives false.
    /// </summary>
    public static bool CanGoSlower(double speed)
    {
        return ClosestSupportedSpeed(speed) > SupportedSpeeds[0];
    }

    public static bool CanGoFaster(double speed)
    {
        return ClosestSupportedSpeed(speed) < SupportedSpeeds[^1];
    }

    /// <summary>
    /// The speed label stays empty until the first SetState call.
    /// </summary>
    public override void _Ready()
    {
        EnsureBuilt();
        RefreshLocalisation();
    }

    /// <summary>
    /// The enable flags come from the caller rather than from CanGoSlower and CanGoFaster, so the
    /// two can differ; speedDetail becomes the plaque's tooltip.
    /// </summary>
    public void SetState(double speed,
                         bool paused,
                         bool canGoSlower,
                         bool canGoFaster,
                         string speedDetail)
    {
        EnsureBuilt();
        _paused = paused;
        double displayed = ClosestSupportedSpeed(speed);
        // Paused shows "-"; otherwise the snapped speed is printed with at most two decimals, so
        // 0.25 gives "0.25x" and 2.0 gives "2x".
        SetSpeedValueText(paused ? "-" : $"{displayed:0.##}x");
        _speedSign.TooltipText = speedDetail;
        // Disabled must be set before SetControlState, which reads it to choose the greyed tint.
        _slowerButton.Disabled = !canGoSlower;
        _fasterButton.Disabled = !canGoFaster;

        // Speed is a permanent meter. Only the play/pause switch is a toggle.
        SetControlState(_slowerButton, false);
        SetControlState(_fasterButton, false);
        SetControlState(_pauseButton, paused);
        SetControlState(_playButton, !paused);
    }

    /// <summary>
    /// Captions are upper-cased and shrunk to fit by SetCaptionText; the tooltips are used exactly
    /// as returned.
    /// </summary>
    public void RefreshLocalisation()
    {
        EnsureBuilt();
        SetCaptionText(_timeCaption, GameLocalization.Text("TIME"));
        SetCaptionText(_speedCaption, GameLocalization.Text("SPEED"));
        _slowerButton.TooltipText = GameLocalization.Text("SLOWER");
        _pauseButton.TooltipText = GameLocalization.Text("PAUSE");
        _playButton.TooltipText = GameLocalization.Text("PLAY");
        _fasterButton.TooltipText = GameLocalization.Text("FASTER");
    }

    /// <summary>
    /// Must stay in ascending order: CanGoSlower and CanGoFaster compare against the first and last
    /// entries, and StepSpeed treats a higher index as faster.
    /// </summary>
    private static readonly double[] SupportedSpeeds = { 0.25d, 0.5d, 1.0d, 2.0d, 4.0d };

    private void EnsureBuilt()
    {
        if (_built)
        {
            return;
        }

        _built = true;
        Name = nameof(RailTimeControlPanel);
        CustomMinimumSize = new Vector2(PanelWidth, PanelHeight);
        Size = CustomMinimumSize;
        // The panel itself lets the mouse through, so only the buttons and the plaque catch input.
        MouseFilter = MouseFilterEnum.Ignore;

        var background = new TextureRect
        {
            Texture = LoadTexture("time_panel.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = TextureFilterEnum.LinearWithMipmaps,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(background);

        // SetCaptionText later measures against each label's plate, so the plate widths (100 and
        // 72) bound the caption text.
        _timeCaption = CreateCaption(new Rect2(90, 11, 100, 16));
        _speedCaption = CreateCaption(new Rect2(284, 11, 72, 16));

        // The faces must be loaded before CreateArtworkButton, which gives each new face
        // _normalButtonFace.
        _normalButtonFace = LoadTexture("control_face_uniform.png");
        _activeButtonFace = LoadTexture("control_face_active_uniform.png");

        // PlaceButton advances x by 57 each time, giving buttons at 29, 86, 143 and 200 and ending
        // at 257, left of the plaque at 280.
        float x = 29f;

        _slowerButton = CreateArtworkButton("Slower", "icon_chevron_left_bold.svg", () => SlowerRequested?.Invoke());
        PlaceButton(_slowerButton, ref x);

        _pauseButton = CreateArtworkButton("Pause", "icon_pause.svg", () => PauseRequested?.Invoke());
        PlaceButton(_pauseButton, ref x);

        _playButton = CreateArtworkButton("Play", "icon_play.svg", () => PlayRequested?.Invoke());
        PlaceButton(_playButton, ref x);

        _fasterButton = CreateArtworkButton("Faster", "icon_chevron_right_bold.svg", () => FasterRequested?.Invoke());
        PlaceButton(_fasterButton, ref x);

        // Stop is needed so the plaque shows its tooltip and help cursor on hover.
        _speedSign = new TextureRect
        {
            Position = new Vector2(280, ButtonHeight - 12),
            Size = new Vector2(80f, ButtonHeight),
            Texture = LoadTexture("speed_plaque_uniform.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = TextureFilterEnum.LinearWithMipmaps,
            MouseFilter = MouseFilterEnum.Stop,
            MouseDefaultCursorShape = CursorShape.Help,
        };
        AddChild(_speedSign);

        // Covers the whole plaque from its origin so centring puts the text in the middle of the
        // plaque.
        _speedValueLabel = new Label
        {
            Text = string.Empty,
            Position = Vector2.Zero,
            Size = _speedSign.Size,
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        GameTheme.ApplyDisplayFont(_speedValueLabel, 25, bold: true);
        _speedValueLabel.AddThemeColorOverride("font_color", new Color("#FFF1B3"));
        _speedValueLabel.AddThemeColorOverride("font_outline_color", new Color("#261302"));
        _speedValueLabel.AddThemeConstantOverride("outline_size", 2);
        _speedSign.AddChild(_speedValueLabel);
    }

    /// <summary>
    /// Tries font sizes from 25 down to 13 and applies the first whose measured width fits the
    /// plaque width less 16 (64 px); if none fits, 13 is applied anyway. Measuring with
    /// DisplayBoldFont matches the bold font being applied.
    /// </summary>
    private void SetSpeedValueText(string text)
    {
        _speedValueLabel.Text = text;
        float maxWidth = _speedSign.Size.X - 16f;
        for (int size = 25; size >= 13; size--)
        {
            float width = GameTheme.DisplayBoldFont.GetStringSize(text,
                                                                  HorizontalAlignment.Left,
                                                                  -1f,
                                                                  size).X;
            if (width <= maxWidth)
            {
                GameTheme.ApplyDisplayFont(_speedValueLabel, size, bold: true);
                return;
            }
        }

        GameTheme.ApplyDisplayFont(_speedValueLabel, 13, bold: true);
    }

    /// <summary>
    /// Returns the label rather than its plate; SetCaptionText reaches the plate through the
    /// label's parent to get the available width.
    /// </summary>
    private Label CreateCaption(Rect2 rect)
    {
        var plate = new PanelContainer
        {
            Position = rect.Position,
            Size = rect.Size,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        var style = GameTheme.Panel(new Color("#162436"), new Color("#D4A84F"), 3, 1);
        style.ShadowColor = new Color(0f, 0f, 0f, 0.72f);
        style.ShadowSize = 3;
        style.ShadowOffset = new Vector2(0f, 1f);
        plate.AddThemeStyleboxOverride("panel", style);
        AddChild(plate);

        var label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        label.AddThemeColorOverride("font_color", new Color("#F8D57D"));
        label.AddThemeColorOverride("font_outline_color", new Color("#231205"));
        label.AddThemeConstantOverride("outline_size", 1);
        plate.AddChild(label);
        return label;
    }

    /// <summary>
    /// Same shrink-to-fit as the speed text, trying sizes 10 to 7 against the plate width less 12:
    /// 88 px for the time plate and 60 px for the speed plate.
    /// </summary>
    private static void SetCaptionText(Label caption, string text)
    {
        string upper = text.ToUpperInvariant();
        caption.Text = upper;
        float maxWidth = caption.GetParent<Control>().Size.X - 12f;
        for (int size = 10; size >= 7; size--)
        {
            float width = GameTheme.DisplayBoldFont.GetStringSize(upper,
                                                                  HorizontalAlignment.Left,
                                                                  -1f,
                                                                  size).X;
            if (width <= maxWidth)
            {
                GameTheme.ApplyDisplayFont(caption, size, bold: true);
                return;
            }
        }

        GameTheme.ApplyDisplayFont(caption, 7, bold: true);
    }

    /// <summary>
    /// Empty styleboxes hide every default button look so only the artwork draws, while focus keeps
    /// the controller highlight.
    /// </summary>
    private Button CreateArtworkButton(string name, string iconFile, Action pressed)
    {
        var buttonSize = new Vector2(ButtonWidth, ButtonHeight);
        var button = new Button
        {
            Name = name,
            Text = string.Empty,
            Size = buttonSize,
            CustomMinimumSize = buttonSize,
            ClipContents = false,
            FocusMode = FocusModeEnum.All,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        button.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        button.AddThemeStyleboxOverride("hover", new StyleBoxEmpty());
        button.AddThemeStyleboxOverride("pressed", new StyleBoxEmpty());
        button.AddThemeStyleboxOverride("disabled", new StyleBoxEmpty());
        button.AddThemeStyleboxOverride("focus", GameTheme.ControllerFocusStyle());

        // Fills the button exactly and pivots at its centre, so hover scaling grows from the
        // middle and IsGlyphCentred holds.
        var visualRoot = new Control
        {
            Position = Vector2.Zero,
            Size = buttonSize,
            MouseFilter = MouseFilterEnum.Ignore,
            PivotOffset = buttonSize / 2f,
        };
        button.AddChild(visualRoot);

        var face = new TextureRect
        {
            Position = Vector2.Zero,
            Size = buttonSize,
            Texture = _normalButtonFace,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = TextureFilterEnum.LinearWithMipmaps,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        visualRoot.AddChild(face);
        var icon = GD.Load<Texture2D>(IconRoot + iconFile);

        // The shadow is added before the glyph so it draws underneath, one pixel down and right.
        var glyphShadow = CreateGlyph(icon, buttonSize,
                                      new Color(0.06f, 0.025f, 0f, 0.80f));
        glyphShadow.Position += new Vector2(1f, 1f);
        visualRoot.AddChild(glyphShadow);

        var glyph = CreateGlyph(icon, buttonSize, new Color("#F9D782"));
        visualRoot.AddChild(glyph);
        // Only the main glyph is recorded; the shadow is not restyled by SetControlState.
        _buttonVisuals[button] = new ButtonVisual(visualRoot, face, glyph);

        button.MouseEntered += () => AnimateArtwork(visualRoot, hovered: true);
        button.MouseExited += () => AnimateArtwork(visualRoot, hovered: false);
        // Pressing dims the whole artwork; release calls SetControlState with the last reported
        // state, which resets the tint and restores the right face.
        button.ButtonDown += () => visualRoot.Modulate = new Color(0.88f, 0.88f, 0.88f, 1f);
        button.ButtonUp += () => SetControlState(button, IsButtonActive(button));
        button.Pressed += pressed;
        AddChild(button);
        return button;
    }

    /// <summary>
    /// Centres a GlyphSize square: (52 - 25) / 2 = 13.5 across and (41 - 25) / 2 = 8 down.
    /// </summary>
    private static TextureRect CreateGlyph(Texture2D texture,
                                           Vector2 buttonSize,
                                           Color colour)
    {
        var glyph = new TextureRect
        {
            Texture = texture,
            Position = (buttonSize - new Vector2(GlyphSize, GlyphSize)) / 2f,
            Size = new Vector2(GlyphSize, GlyphSize),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = TextureFilterEnum.Linear,
            MouseFilter = MouseFilterEnum.Ignore,
            Modulate = colour,
        };
        return glyph;
    }

    /// <summary>
    /// Every button shares the top edge y = 29 and the next one starts ButtonGap past this one's
    /// right edge.
    /// </summary>
    private static void PlaceButton(Button button, ref float x)
    {
        button.Position = new Vector2(x, ButtonHeight - 12);
        x += button.Size.X + ButtonGap;
    }

    /// <summary>
    /// Slower and faster never count as active; play is active while running and pause while
    /// paused.
    /// </summary>
    private bool IsButtonActive(Button button)
    {
        if (button == _playButton)
        {
            return !_paused;
        }

        return button == _pauseButton && _paused;
    }

    /// <summary>
    /// Unregistered buttons are ignored. Resetting the root tint undoes the press dimming, and a
    /// disabled button is greyed to 62% opacity as a whole.
    /// </summary>
    private void SetControlState(Button button, bool active)
    {
        if (!_buttonVisuals.TryGetValue(button, out ButtonVisual visual))
        {
            return;
        }

        visual.Face.Texture = active ? _activeButtonFace : _normalButtonFace;
        visual.Root.Modulate = Colors.White;
        visual.Glyph.Modulate = active ? new Color("#FFF5C8") : new Color("#F9D782");
        button.Modulate = button.Disabled
            ? new Color(0.42f, 0.42f, 0.42f, 0.62f)
            : Colors.White;
    }

    /// <summary>
    /// Each hover change starts a new tween that scales the artwork to 1.055 or back to 1 over 0.12
    /// seconds, with Back easing overshooting slightly.
    /// </summary>
    private static void AnimateArtwork(Control artwork, bool hovered)
    {
        Tween tween = artwork.CreateTween();
        tween.SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        tween.TweenProperty(artwork,
                            "scale",
                            hovered ? new Vector2(1.055f, 1.055f) : Vector2.One,
                            0.12);
    }

    private static Texture2D LoadTexture(string file)
    {
        return GD.Load<Texture2D>(AssetRoot + file);
    }

    /// <summary>
    /// The three artwork parts of one button that state changes and checks need to reach.
    /// </summary>
    private sealed record ButtonVisual(Control Root, TextureRect Face, TextureRect Glyph);
}
