/*
 * Builds and drives a pull-down navigation blind at the top of the screen: a 100-pixel rail that
 * opens to 318 pixels and reveals a centred grid of destination cards. Construction is lazy, in
 * EnsureBuilt, and every public entry point calls it first, so callers may add cards or query
 * state before the node is ready. SetExpanded is the single state change: it updates input and
 * focus through UpdateInteractionState, tweens the control's height, the body's offset and the
 * card fade, and queues a deferred NavigationStageChanged event. Card placement is recomputed at
 * most once per frame by the deferred UpdateCardLayout, which splits the visible cards across one
 * or two rows to fit the viewport width.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex;
using ValteBex.Localization;

namespace ValteBex.UI;

public partial class TopNavigationBlind : Control
{
	/// <summary>
	/// Collapsed height of the control; it is also the height of the header strip, in which the
	/// rail controls are centred vertically.
	/// </summary>
	public const float AlwaysVisibleHeight = 100f;
	public const float HiddenHintHeight = 8f;
	/// <summary>
	/// Expanded height; with the card viewport inset 104 pixels at the top and 12 at the bottom,
	/// the cards get 202 pixels of height when fully open.
	/// </summary>
	private const float OpenHeight = 318f;
	private const float CardWidth = 160f;
	private const float CardHeight = 200f;
	/// <summary>
	/// Below this per-card width in a single row, the layout switches to two rows.
	/// </summary>
	private const float CompactCardThreshold = 112f;
	private const float CardHorizontalSeparation = 11f;
	private const float CardVerticalSeparation = 6f;
	private const float CaptionMaximumTextWidth = 128f;
	private const int CaptionMaximumFontSize = 18;
	private const int CaptionMinimumFontSize = 10;
	private const double AnimationSeconds = 0.32;
	private const double TasselWobbleSeconds = 0.09;
	/// <summary>
	/// With the 100-pixel collapsed height, a body shifted to -92 leaves only its bottom 8 pixels
	/// on screen.
	/// </summary>
	private const float HiddenBodyY = -92f;
	private const string RailPath = "res://Images/NavigationBlind/blind_panel_v2.png";
	private static ShaderMaterial _cardArtworkMaskMaterial;

	/// <summary>
	/// Looks up each card's caption and localisation key; _cardOrder keeps insertion order, which
	/// the layout uses to place cards in rows.
	/// </summary>
	private readonly Dictionary<Button, CardBinding> _cards = new();
	private readonly List<Button> _cardOrder = new();
	private readonly List<HBoxContainer> _cardRows = new();
	private Control _body;
	private Control _cardViewport;
	private Control _cardLayoutHost;
	private Control _railControlsHost;
	private Control _railControls;
	private Button _handleButton;
	private Label _handleCue;
	private Button _discoveryPull;
	private Control _discoveryPullArtwork;
	private Tween _heightTween;
	private Tween _contentTween;
	private Tween _bodyTween;
	private Tween _tasselWobbleTween;
	private bool _built;
	private bool _expanded;
	/// <summary>
	/// Records whether the current left press began over the rail controls, so a release elsewhere
	/// after that press still does not collapse the blind.
	/// </summary>
	private bool _timeControlClickActive;
	private bool _cardLayoutQueued;
	private int _visibleCardRowCount = 1;
	/// <summary>
	/// Coalesces state changes so NavigationStageChanged fires once per deferred flush.
	/// </summary>
	private bool _stageChangeQueued;

	public event Action NavigationStageChanged;

	public bool Expanded => _expanded;
	public bool CollapsedVisible => _expanded;
	internal bool ClipsBlindContents
	{
		get
		{
			EnsureBuilt();
			return _body.ClipContents;
		}
	}

	/// <summary>
	/// True when closed and either never built, or with the body at its hidden offset; the
	/// half-pixel tolerance accepts a tween that lands just short of -92.
	/// </summary>
	internal bool IsFullyRetracted => !_expanded
		&& (!_built || (_body.Visible && _body.Position.Y <= HiddenBodyY + 0.5f));

	internal int VisibleCardRowCount => _visibleCardRowCount;
	internal bool CardCaptionsStayOnOneLine
	{
		get
		{
			EnsureBuilt();
			return _cards.Values.All(binding => !binding.Caption.Visible
				|| binding.Caption.GetLineCount() == 1);
		}
	}

	internal bool CardsFitViewport
	{
		get
		{
			EnsureBuilt();
			// The one-pixel growth keeps cards whose edges land on fractional positions from
			// counting as outside the viewport.
			Rect2 viewport = _cardViewport.GetGlobalRect().Grow(1f);
			return _cardOrder.All(card => !card.Visible
				|| viewport.Encloses(card.GetGlobalRect()));
		}
	}

	public Button DiscoveryPull
	{
		get
		{
			EnsureBuilt();
			return _discoveryPull;
		}
	}

	public Button PullDownHandle
	{
		get
		{
			EnsureBuilt();
			return _handleButton;
		}
	}

	public Control GetTutorialGuidanceTarget(Control requestedTarget)
	{
		EnsureBuilt();
		// Only tracked cards are redirected; any other control is returned unchanged.
		if (requestedTarget is not Button card || !_cards.ContainsKey(card))
		{
			return requestedTarget;
		}
		// A closed blind hides and disables its cards, so guidance points at the pull that opens
		// it.
		return _expanded ? requestedTarget : _discoveryPull;
	}

	public override void _Ready()
	{
		EnsureBuilt();
	}

	public override void _Process(double delta)
	{
		// Runs every frame so the pull follows the body while the open and close tweens move it.
		UpdateDiscoveryPullPosition();
	}

	public override void _Input(InputEvent inputEvent)
	{
		// Input processing is switched on only while expanded, and this guard also ignores
		// everything but the left mouse button.
		if (!_expanded || inputEvent is not InputEventMouseButton mouseButton
			|| mouseButton.ButtonIndex != MouseButton.Left)
		{
			return;
		}
		if (mouseButton.Pressed)
		{
			_timeControlClickActive = IsPointOverRailControls(mouseButton.Position);
			return;
		}
		// A click counts as targeting the rail controls if either its press or its release was
		// over them.
		bool clickedControls = _timeControlClickActive
			|| IsPointOverRailControls(mouseButton.Position);
		_timeControlClickActive = false;
		if (!clickedControls)
		{
			// Deferred so the control that receives this release handles it first; a handle or
			// card press may already have collapsed the blind, which the re-check of _expanded
			// respects.
			Callable.From(() =>
			{
				if (_expanded)
				{
					CollapseAndHide();
				}
			}).CallDeferred();
		}
	}

	public Button AddDestination(
		string localisationKey,
		string artworkPath,
		Action pressed)
	{
		EnsureBuilt();
		// Focus and mouse filter match the current state so a card added while closed cannot be
		// clicked until the blind opens.
		var button = new Button
		{
			Text = string.Empty,
			CustomMinimumSize = new Vector2(CardWidth, CardHeight),
			ClipContents = false,
			FocusMode = _expanded ? FocusModeEnum.All : FocusModeEnum.None,
			MouseFilter = _expanded ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore,
			MouseDefaultCursorShape = CursorShape.PointingHand,
			TooltipText = GameLocalization.Format(
				"HUD_OPEN_PANEL_TOOLTIP",
				GameLocalization.DomainText(localisationKey))
		};
		ApplyCardStyle(button, highlighted: false, urgent: false);
		// Centred pivot makes the hover scale grow the card from its middle; UpdateCardLayout
		// resets it whenever the card size changes.
		button.PivotOffset = new Vector2(CardWidth / 2f, CardHeight / 2f);

		var image = new TextureRect
		{
			Texture = GD.Load<Texture2D>(artworkPath),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
			MouseFilter = MouseFilterEnum.Ignore,
			Modulate = Colors.White,
			Material = CardArtworkMaskMaterial()
		};
		image.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		button.AddChild(image);

		var caption = new Label
		{
			Text = string.Empty,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.Off,
			ClipText = true,
			MouseFilter = MouseFilterEnum.Ignore
		};
		caption.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		caption.OffsetLeft = 16f;
		// With the 200-pixel default height the caption band spans from y 144 to 12 pixels above
		// the bottom; UpdateCardLayout overwrites these offsets.
		caption.OffsetTop = CardHeight - 56f;
		caption.OffsetRight = -16f;
		caption.OffsetBottom = -12f;
		SetCaptionText(
			caption,
			GameLocalization.DomainText(localisationKey),
			CaptionMaximumTextWidth);
		caption.AddThemeColorOverride("font_color", new Color("#FFD477"));
		caption.AddThemeColorOverride("font_outline_color", new Color("#1A0D05"));
		caption.AddThemeConstantOverride("outline_size", 2);
		caption.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.9f));
		caption.AddThemeConstantOverride("shadow_offset_x", 1);
		caption.AddThemeConstantOverride("shadow_offset_y", 1);
		button.AddChild(caption);

		button.MouseEntered += () => AnimateCard(button, true);
		button.MouseExited += () => AnimateCard(button, false);
		// The blind collapses before the caller's action runs, so whatever that action opens
		// appears with the blind already closing.
		button.Pressed += () =>
		{
			CollapseAndHide();
			pressed();
		};
		// New cards always start in the first row; the queued layout then moves them to the row
		// their position calls for.
		_cardRows[0].AddChild(button);
		_cards[button] = new CardBinding(caption, localisationKey);
		_cardOrder.Add(button);
		// Hiding or showing a card changes how many cards share the rows, so it triggers a
		// relayout.
		button.VisibilityChanged += QueueCardLayout;
		QueueCardLayout();
		return button;
	}

	public void SetDestinationText(Button button, string text)
	{
		if (_cards.TryGetValue(button, out CardBinding binding))
		{
			SetCaptionText(binding.Caption, text, CaptionMaximumTextWidth);
		}
	}

	public void SetDestinationAttention(Button button, bool highlighted, bool urgent = false)
	{
		if (!_cards.ContainsKey(button))
		{
			return;
		}
		// Urgent wins over highlighted: urgent gives a danger-coloured border and caption,
		// highlighted alone a bright brass one.
		ApplyCardStyle(button, highlighted, urgent);
		if (_cards.TryGetValue(button, out CardBinding binding))
		{
			binding.Caption.AddThemeColorOverride(
				"font_color",
				urgent ? GameTheme.Danger : GameTheme.BrassBright);
		}
	}

	public void RefreshDestinationLocalisation(Button button)
	{
		if (!_cards.TryGetValue(button, out CardBinding binding))
		{
			return;
		}
		// Rebuilds both caption and tooltip from the stored key, so it works after a language
		// change without the caller keeping the key.
		string text = GameLocalization.DomainText(binding.LocalisationKey);
		SetDestinationText(button, text);
		button.TooltipText = GameLocalization.Format("HUD_OPEN_PANEL_TOOLTIP", text);
	}

	public void RefreshChromeLocalisation()
	{
		if (!_built)
		{
			return;
		}
		// The tooltip names the action a press would perform: close when expanded, open otherwise.
		string tooltip = GameLocalization.Text(_expanded
			? "HUD_NAVIGATION_BLIND_CLOSE"
			: "HUD_NAVIGATION_BLIND_OPEN");
		_handleButton.TooltipText = tooltip;
		_discoveryPull.TooltipText = tooltip;
	}

	public void SetRailControls(Control controls)
	{
		EnsureBuilt();
		// Detaches the control from any previous parent before moving it into the rail host.
		controls.GetParent()?.RemoveChild(controls);
		_railControls = controls;
		_railControlsHost.AddChild(controls);
		UpdateRailControlsLayout();
		UpdateInteractionState();
	}

	/// <summary>
	/// Stops all four tweens and forgets every tracked card; the card buttons stay children of
	/// their rows.
	/// </summary>
	public void ReleaseTrackedDestinations()
	{
		_heightTween?.Kill();
		_contentTween?.Kill();
		_bodyTween?.Kill();
		_tasselWobbleTween?.Kill();
		_heightTween = null;
		_contentTween = null;
		_bodyTween = null;
		_tasselWobbleTween = null;
		_cards.Clear();
		_cardOrder.Clear();
	}

	public void Expand(bool animated = true) => SetExpanded(true, animated);
	public void Collapse(bool animated = true) => SetExpanded(false, animated);

	public void CollapseAndHide(bool animated = true)
	{
		SetExpanded(false, animated);
	}

	public void SetGameplayAvailable(bool available)
	{
		EnsureBuilt();
		// Snaps closed without animation before hiding, so the blind reappears closed when
		// gameplay becomes available again.
		if (!available)
		{
			CollapseAndHide(animated: false);
		}
		Visible = available;
	}

	private void EnsureBuilt()
	{
		if (_built)
		{
			return;
		}
		// Set before building so the helpers called below, which check _built, run instead of
		// returning early, and so a nested EnsureBuilt does not build twice.
		_built = true;
		Name = "TopNavigationBlind";
		ClipContents = false;
		CustomMinimumSize = new Vector2(0f, AlwaysVisibleHeight);
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		MouseFilter = MouseFilterEnum.Ignore;

		var texture = GD.Load<Texture2D>(RailPath);
		// Body children are added in drawing order: back panel, cards (also raised by ZIndex 2),
		// header, stitching, rail controls and handle on top.
		_body = new Control
		{
			MouseFilter = MouseFilterEnum.Ignore,
			Position = new Vector2(0f, HiddenBodyY),
			Visible = true,
			ClipContents = true
		};
		_body.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_body.Position = new Vector2(0f, HiddenBodyY);
		AddChild(_body);

		var backPanel = new NavigationBlindPanelSurface
		{
			MouseFilter = MouseFilterEnum.Ignore
		};
		backPanel.SetSourceTexture(texture);
		backPanel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_body.AddChild(backPanel);

		// The card area starts fully transparent and fades in only when the blind opens.
		_cardViewport = new MarginContainer
		{
			MouseFilter = MouseFilterEnum.Ignore,
			Modulate = new Color(1f, 1f, 1f, 0f),
			ZIndex = 2
		};
		_cardViewport.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_cardViewport.OffsetLeft = 104f;
		_cardViewport.OffsetTop = 104f;
		_cardViewport.OffsetRight = -104f;
		_cardViewport.OffsetBottom = -12f;
		_body.AddChild(_cardViewport);

		_cardLayoutHost = new Control
		{
			MouseFilter = MouseFilterEnum.Pass
		};
		_cardViewport.AddChild(_cardLayoutHost);
		// Exactly two rows are created; the second stays hidden until the layout needs it.
		for (int rowIndex = 0; rowIndex < 2; rowIndex++)
		{
			var row = new HBoxContainer
			{
				Alignment = BoxContainer.AlignmentMode.Center,
				MouseFilter = MouseFilterEnum.Pass,
				Visible = rowIndex == 0
			};
			row.AddThemeConstantOverride("separation", (int)CardHorizontalSeparation);
			_cardLayoutHost.AddChild(row);
			_cardRows.Add(row);
		}

		var header = new NavigationBlindHeader
		{
			MouseFilter = MouseFilterEnum.Ignore
		};
		header.SetSourceTexture(texture);
		header.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide);
		header.OffsetBottom = AlwaysVisibleHeight;
		_body.AddChild(header);

		var stitching = new NavigationBlindStitching
		{
			MouseFilter = MouseFilterEnum.Ignore
		};
		stitching.SetSourceTexture(texture);
		stitching.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_body.AddChild(stitching);

		_railControlsHost = new Control
		{
			MouseFilter = MouseFilterEnum.Ignore
		};
		_body.AddChild(_railControlsHost);

		_handleButton = new Button
		{
			Text = string.Empty,
			CustomMinimumSize = new Vector2(550f, 98f),
			MouseDefaultCursorShape = CursorShape.PointingHand,
			FocusMode = FocusModeEnum.All,
			TooltipText = GameLocalization.Text("HUD_NAVIGATION_BLIND_OPEN")
		};
		ApplyHandleStyle(_handleButton);
		// The handle is centred at the top: 550 by 98 pixels, spanning 275 pixels either side of
		// the centre line.
		_handleButton.SetAnchorsPreset(LayoutPreset.CenterTop, false);
		_handleButton.OffsetLeft = -275f;
		_handleButton.OffsetTop = 0f;
		_handleButton.OffsetRight = 275f;
		_handleButton.OffsetBottom = 98f;
		_handleButton.PivotOffset = new Vector2(275f, 43f);
		_handleButton.Pressed += Toggle;
		_handleButton.MouseEntered += () => AnimateHandle(true);
		_handleButton.MouseExited += () => AnimateHandle(false);
		_body.AddChild(_handleButton);

		_handleCue = new Label
		{
			Text = "▼",
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Bottom,
			MouseFilter = MouseFilterEnum.Ignore
		};
		_handleCue.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_handleCue.OffsetBottom = 2f;
		GameTheme.ApplyBodyFont(_handleCue, 11, semibold: true);
		_handleCue.AddThemeColorOverride("font_color", GameTheme.BrassBright);
		_handleCue.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.95f));
		_handleButton.AddChild(_handleCue);

		// The pull is a child of this control, not of the clipped body, so it stays visible below
		// the rail, and ZIndex 510 draws it above other content.
		_discoveryPull = new Button
		{
			Name = "BlindDiscoveryPull",
			Text = string.Empty,
			CustomMinimumSize = new Vector2(46f, 30f),
			FocusMode = FocusModeEnum.All,
			MouseFilter = MouseFilterEnum.Stop,
			MouseDefaultCursorShape = CursorShape.PointingHand,
			TooltipText = GameLocalization.Text("HUD_NAVIGATION_BLIND_OPEN"),
			ZIndex = 510
		};
		ApplyHandleStyle(_discoveryPull);
		_discoveryPull.SetAnchorsPreset(LayoutPreset.CenterTop, false);
		_discoveryPull.OffsetLeft = -23f;
		_discoveryPull.OffsetTop = 0f;
		_discoveryPull.OffsetRight = 23f;
		_discoveryPull.OffsetBottom = 30f;
		_discoveryPull.PivotOffset = new Vector2(23f, 4f);
		_discoveryPull.MouseEntered += () => AnimateDiscoveryPull(true);
		_discoveryPull.MouseExited += () => AnimateDiscoveryPull(false);
		_discoveryPull.Pressed += Toggle;
		AddChild(_discoveryPull);
		_discoveryPullArtwork = new NavigationBlindDiscoveryPull
		{
			MouseFilter = MouseFilterEnum.Ignore,
			PivotOffset = new Vector2(23f, 0f)
		};
		_discoveryPullArtwork.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_discoveryPull.AddChild(_discoveryPullArtwork);

		Resized += UpdateResponsiveLayout;
		_cardViewport.Resized += QueueCardLayout;

		UpdateInteractionState();
		// Deferred because the control's final size is not known during construction.
		CallDeferred(nameof(UpdateResponsiveLayout));
		UpdateDiscoveryPullPosition();
	}

	private void Toggle() => SetExpanded(!_expanded, animated: true);

	private void SetExpanded(bool expanded, bool animated)
	{
		EnsureBuilt();
		// Same state: an animated request does nothing, while an instant one snaps every value to
		// its end state and cancels any running tween.
		if (_expanded == expanded)
		{
			if (!animated)
			{
				_heightTween?.Kill();
				_contentTween?.Kill();
				_bodyTween?.Kill();
				OffsetBottom = expanded ? OpenHeight : AlwaysVisibleHeight;
				_body.Position = new Vector2(0f, expanded ? 0f : HiddenBodyY);
				_cardViewport.Modulate = expanded ? Colors.White : new Color(1f, 1f, 1f, 0f);
				ResetTasselWobble();
				UpdateDiscoveryPullPosition();
			}
			return;
		}
		_expanded = expanded;
		UpdateInteractionState();
		QueueNavigationStageChanged();
		// Arrow cue shows the direction the next press will move the blind.
		_handleCue.Text = expanded ? "▲" : "▼";
		RefreshChromeLocalisation();
		_heightTween?.Kill();
		_contentTween?.Kill();
		_bodyTween?.Kill();
		float targetHeight = expanded ? OpenHeight : AlwaysVisibleHeight;
		float targetBodyY = expanded ? 0f : HiddenBodyY;
		Color targetModulate = expanded ? Colors.White : new Color(1f, 1f, 1f, 0f);
		if (!animated)
		{
			OffsetBottom = targetHeight;
			_body.Position = new Vector2(0f, targetBodyY);
			_cardViewport.Modulate = targetModulate;
			ResetTasselWobble();
			UpdateDiscoveryPullPosition();
			return;
		}
		_heightTween = CreateTween();
		_heightTween.SetTrans(Tween.TransitionType.Quint);
		// Opening eases out for a quick drop; closing eases in and out.
		_heightTween.SetEase(expanded ? Tween.EaseType.Out : Tween.EaseType.InOut);
		_heightTween.TweenProperty(this, "offset_bottom", targetHeight, AnimationSeconds);
		_bodyTween = CreateTween();
		_bodyTween.SetTrans(Tween.TransitionType.Quint);
		_bodyTween.SetEase(expanded ? Tween.EaseType.Out : Tween.EaseType.InOut);
		_bodyTween.TweenProperty(_body, "position:y", targetBodyY, AnimationSeconds);
		WobbleTassel(expanded ? -1f : 1f);
		_contentTween = CreateTween();
		_contentTween.SetTrans(Tween.TransitionType.Sine);
		_contentTween.SetEase(Tween.EaseType.Out);
		// The card fade takes 0.24 seconds when opening but 0.14 seconds when closing, so cards
		// vanish before the rail finishes retracting.
		_contentTween.TweenProperty(
			_cardViewport,
			"modulate",
			targetModulate,
			expanded ? 0.24 : 0.14);
	}

	private void QueueNavigationStageChanged()
	{
		if (_stageChangeQueued)
		{
			return;
		}
		_stageChangeQueued = true;
		Callable.From(() =>
		{
			_stageChangeQueued = false;
			NavigationStageChanged?.Invoke();
		}).CallDeferred();
	}

	private bool IsPointOverRailControls(Vector2 pointer)
	{
		return _railControls is not null
			&& GodotObject.IsInstanceValid(_railControls)
			&& _railControls.IsVisibleInTree()
			&& _railControls.GetGlobalRect().HasPoint(pointer);
	}

	private void UpdateResponsiveLayout()
	{
		UpdateRailControlsLayout();
		QueueCardLayout();
	}

	/// <summary>
	/// Many triggers in one frame (new cards, visibility changes, resizes) collapse into one
	/// deferred UpdateCardLayout.
	/// </summary>
	private void QueueCardLayout()
	{
		if (!_built || _cardLayoutQueued)
		{
			return;
		}
		_cardLayoutQueued = true;
		Callable.From(() =>
		{
			_cardLayoutQueued = false;
			UpdateCardLayout();
		}).CallDeferred();
	}

	private void UpdateCardLayout()
	{
		// Skips layout while the viewport has no area, such as before the first size is applied; a
		// later resize queues it again.
		if (!_built || _cardRows.Count < 2 || _cardViewport.Size.X <= 0f
			|| _cardViewport.Size.Y <= 0f)
		{
			return;
		}

		var visibleCards = new List<Button>();
		foreach (Button card in _cardOrder)
		{
			if (card.Visible)
			{
				visibleCards.Add(card);
			}
		}
		if (visibleCards.Count == 0)
		{
			return;
		}

		float viewportWidth = _cardViewport.Size.X;
		float viewportHeight = _cardViewport.Size.Y;
		// Example: 8 cards in a 900-pixel viewport give (900 - 77) / 8 = 102.9 pixels each, below
		// 112, so two rows of ceil(8 / 2) = 4 cards; width is min(160, floor((900 - 33) / 4)) =
		// 160, and with 202 pixels of height each card is floor((202 - 6) / 2) = 98 tall.
		float singleWidth = (viewportWidth
			- (CardHorizontalSeparation * (visibleCards.Count - 1))) / visibleCards.Count;
		_visibleCardRowCount = singleWidth < CompactCardThreshold && visibleCards.Count > 1
			? 2
			: 1;
		int cardsPerRow = Mathf.CeilToInt(visibleCards.Count / (float)_visibleCardRowCount);
		float cardWidth = Mathf.Min(
			CardWidth,
			Mathf.Floor((viewportWidth
				- (CardHorizontalSeparation * (cardsPerRow - 1))) / cardsPerRow));
		// One row keeps the 200-pixel default height unless the viewport is shorter; two rows
		// split the height after one vertical gap.
		float cardHeight = _visibleCardRowCount == 1
			? Mathf.Min(CardHeight, viewportHeight)
			: Mathf.Floor(
				(viewportHeight - CardVerticalSeparation) / _visibleCardRowCount);
		// Clamped to at least one pixel so a tiny viewport never yields zero or negative sizes.
		cardWidth = Mathf.Max(1f, cardWidth);
		cardHeight = Mathf.Max(1f, cardHeight);

		for (int rowIndex = 0; rowIndex < _cardRows.Count; rowIndex++)
		{
			HBoxContainer row = _cardRows[rowIndex];
			row.Visible = rowIndex < _visibleCardRowCount;
			// Rows are centred vertically: one 200-pixel row in 202 pixels sits at y 1; two
			// 98-pixel rows sit at 0 and 104.
			row.Position = new Vector2(
				0f,
				(viewportHeight - (_visibleCardRowCount * cardHeight
					+ (_visibleCardRowCount - 1) * CardVerticalSeparation)) / 2f
				+ rowIndex * (cardHeight + CardVerticalSeparation));
			row.Size = new Vector2(viewportWidth, cardHeight);
		}

		for (int cardIndex = 0; cardIndex < visibleCards.Count; cardIndex++)
		{
			Button card = visibleCards[cardIndex];
			// Integer division fills the first row before the second, and the modulo keeps each
			// row's children in card order.
			HBoxContainer targetRow = _cardRows[cardIndex / cardsPerRow];
			if (!ReferenceEquals(card.GetParent(), targetRow))
			{
				card.Reparent(targetRow, keepGlobalTransform: false);
			}
			targetRow.MoveChild(card, cardIndex % cardsPerRow);
			card.CustomMinimumSize = new Vector2(cardWidth, cardHeight);
			card.PivotOffset = new Vector2(cardWidth / 2f, cardHeight / 2f);

			Label caption = _cards[card].Caption;
			// For a 160-pixel card the margin is 12.8, leaving 160 - 25.6 - 8 = 126.4 pixels for
			// the caption text.
			float sideMargin = Mathf.Clamp(cardWidth * 0.08f, 5f, 16f);
			caption.OffsetLeft = sideMargin;
			caption.OffsetRight = -sideMargin;
			// Tall cards (at least 150) get a caption band from 62 pixels above the bottom;
			// shorter cards from 40 pixels above it.
			caption.OffsetTop = cardHeight >= 150f ? cardHeight - 62f : cardHeight - 40f;
			caption.OffsetBottom = cardHeight >= 150f ? -18f : -8f;
			SetCaptionText(
				caption,
				caption.Text,
				Mathf.Max(1f, cardWidth - sideMargin * 2f - 8f));
		}
	}

	private void UpdateInteractionState()
	{
		if (!_built)
		{
			return;
		}
		if (!_expanded)
		{
			_timeControlClickActive = false;
		}
		SetProcess(true);
		SetProcessInput(_expanded);
		// While collapsed the body, handle and cards ignore the mouse and take no focus, so clicks
		// pass through the thin visible strip.
		_body.MouseFilter = _expanded ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
		_handleButton.FocusMode = _expanded ? FocusModeEnum.All : FocusModeEnum.None;
		foreach (Button card in _cards.Keys)
		{
			card.FocusMode = _expanded ? FocusModeEnum.All : FocusModeEnum.None;
			card.MouseFilter = _expanded ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
		}
		if (_railControls is RailTimeControlPanel railControlPanel)
		{
			railControlPanel.SetInteractionEnabled(_expanded);
		}
		// The discovery pull stays clickable and focusable in both states, since it is the way to
		// open the blind.
		_discoveryPull.FocusMode = FocusModeEnum.All;
		_discoveryPull.MouseFilter = MouseFilterEnum.Stop;
		_discoveryPullArtwork.Modulate = Colors.White;
	}

	private void UpdateDiscoveryPullPosition()
	{
		if (!_built || !GodotObject.IsInstanceValid(_discoveryPull))
		{
			return;
		}

		// Bottom edge of the body: 100 - 92 = 8 when collapsed, 318 when open, and any in-between
		// value during tweens.
		float railBottom = _body.Position.Y + Size.Y;
		_discoveryPull.Position = new Vector2(_discoveryPull.Position.X, railBottom);
	}

	/// <summary>
	/// Swings the tassel 8, -5, 2.5 and back to 0 degrees, each step 0.09 seconds; the direction
	/// sign mirrors the swing for opening versus closing.
	/// </summary>
	private void WobbleTassel(float direction)
	{
		_tasselWobbleTween?.Kill();
		_discoveryPullArtwork.Rotation = 0f;
		_tasselWobbleTween = CreateTween();
		_tasselWobbleTween.SetTrans(Tween.TransitionType.Sine);
		_tasselWobbleTween.SetEase(Tween.EaseType.InOut);
		_tasselWobbleTween.TweenProperty(
			_discoveryPullArtwork,
			"rotation",
			Mathf.DegToRad(8f * direction),
			TasselWobbleSeconds);
		_tasselWobbleTween.TweenProperty(
			_discoveryPullArtwork,
			"rotation",
			Mathf.DegToRad(-5f * direction),
			TasselWobbleSeconds);
		_tasselWobbleTween.TweenProperty(
			_discoveryPullArtwork,
			"rotation",
			Mathf.DegToRad(2.5f * direction),
			TasselWobbleSeconds);
		_tasselWobbleTween.TweenProperty(_discoveryPullArtwork, "rotation", 0f, TasselWobbleSeconds);
	}

	private void ResetTasselWobble()
	{
		_tasselWobbleTween?.Kill();
		_tasselWobbleTween = null;
		_discoveryPullArtwork.Rotation = 0f;
	}

	private void UpdateRailControlsLayout()
	{
		if (!_built || _railControls is null || Size.X <= 0f)
		{
			return;
		}

		// Falls back to the current size when the controls declare no positive minimum size.
		Vector2 desired = _railControls.CustomMinimumSize;
		if (desired.X <= 0f || desired.Y <= 0f)
		{
			desired = _railControls.Size;
		}
		float modelWidth = Size.X;
		float left = NavigationBlindChromeMetrics.DisplayX(1552f, modelWidth) + 12f;
		float right = NavigationBlindChromeMetrics.DisplayX(2047f, modelWidth) - 10f;
		// The controls are scaled down to fit between the two bounds, but never below half size;
		// example: a 300-pixel span and a 400-pixel control give scale 0.75, whereas a 100-pixel
		// span would still use 0.5 and the control would extend left of the bound.
		float scale = Mathf.Clamp(
			Mathf.Max(1f, right - left) / desired.X,
			0.5f,
			1f);
		Vector2 scaledSize = desired * scale;
		// Right-aligned to the right bound and centred in the 100-pixel header; a 400 by 60
		// control at 0.75 becomes 300 by 45 and sits at y 27.5.
		float scaledLeft = right - scaledSize.X;
		_railControlsHost.Position = new Vector2(
			scaledLeft,
			(AlwaysVisibleHeight - scaledSize.Y) / 2f);
		_railControlsHost.Size = scaledSize;
		// The host takes the scaled size while the controls keep their unscaled size and carry the
		// scale themselves.
		_railControls.Position = Vector2.Zero;
		_railControls.Size = desired;
		_railControls.Scale = new Vector2(scale, scale);
	}

	private static void ApplyCardStyle(Button button, bool highlighted, bool urgent)
	{
		Color border = urgent
			? GameTheme.Danger
			: highlighted ? GameTheme.BrassBright : Colors.Transparent;
		button.AddThemeStyleboxOverride(
			"normal",
			CreateCardStyle(
				Colors.Transparent,
				border,
				highlighted || urgent ? 2 : 0));
		button.AddThemeStyleboxOverride(
			"hover",
			CreateCardStyle(Colors.Transparent, GameTheme.BrassBright, 2));
		button.AddThemeStyleboxOverride(
			"pressed",
			CreateCardStyle(new Color(1f, .82f, .35f, .06f), new Color("#FFE4A0"), 2));
		button.AddThemeStyleboxOverride("focus", GameTheme.ControllerFocusStyle());
	}

	private static void SetCaptionText(
		Label caption,
		string text,
		float maximumTextWidth = CaptionMaximumTextWidth)
	{
		// Captions are shown upper-cased using the invariant culture.
		string displayedText = text.ToUpperInvariant();
		caption.Text = displayedText;
		// Tries font sizes from 18 down to 10 and keeps the first whose single-line width fits; if
		// none fits, size 10 is used and the label clips the overflow.
		for (int fontSize = CaptionMaximumFontSize;
			fontSize >= CaptionMinimumFontSize;
			fontSize--)
		{
			if (GameTheme.DisplayBoldFont.GetStringSize(displayedText,
				alignment: HorizontalAlignment.Left,
				width: -1f,
				fontSize: fontSize,
				justificationFlags: TextServer.JustificationFlag.Kashida
					| TextServer.JustificationFlag.WordBound).X <= maximumTextWidth)
			{
				GameTheme.ApplyDisplayFont(caption, fontSize, bold: true);
				return;
			}
		}
		GameTheme.ApplyDisplayFont(caption, CaptionMinimumFontSize, bold: true);
	}

	private static StyleBoxFlat CreateCardStyle(Color fill, Color border, int borderWidth)
	{
		var style = GameTheme.Panel(fill, border, radius: 3, borderWidth: borderWidth);
		style.ShadowColor = Colors.Transparent;
		style.ShadowSize = 0;
		style.ShadowOffset = Vector2I.Zero;
		return style;
	}

	private static ShaderMaterial CardArtworkMaskMaterial()
	{
		// Built once and stored in a static field, so every card on every blind shares one shader
		// material.
		if (_cardArtworkMaskMaterial is not null)
		{
			return _cardArtworkMaskMaterial;
		}

		// Leave a thin transparent margin inside the artwork's rounded frame.
		var shader = new Shader
		{
			Code = """
				shader_type canvas_item;

				void fragment() {
					vec4 source = texture(TEXTURE, UV);
					vec2 half_size = vec2(0.458, 0.478);
					float radius = 0.035;
					vec2 edge = abs(UV - vec2(0.5)) - half_size + vec2(radius);
					float distance_to_frame = length(max(edge, vec2(0.0)))
						+ min(max(edge.x, edge.y), 0.0) - radius;
					float frame_alpha = 1.0 - smoothstep(
						-0.0015,
						0.0025,
						distance_to_frame);
					source.a *= frame_alpha;
					COLOR = source;
				}
				"""
		};
		_cardArtworkMaskMaterial = new ShaderMaterial { Shader = shader };
		return _cardArtworkMaskMaterial;
	}

	private static void ApplyHandleStyle(Button button)
	{
		// Empty style boxes leave only the child artwork visible, while the focus style still
		// shows where controller focus is.
		var empty = new StyleBoxEmpty();
		button.AddThemeStyleboxOverride("normal", empty);
		button.AddThemeStyleboxOverride("hover", new StyleBoxEmpty());
		button.AddThemeStyleboxOverride("pressed", new StyleBoxEmpty());
		button.AddThemeStyleboxOverride("focus", GameTheme.ControllerFocusStyle());
	}

	private static void AnimateCard(Button button, bool hovered)
	{
		// Raising the hovered card's ZIndex lets its enlarged scale draw over its neighbours.
		button.ZIndex = hovered ? 4 : 0;
		Tween tween = button.CreateTween();
		tween.SetTrans(Tween.TransitionType.Back);
		tween.SetEase(Tween.EaseType.Out);
		tween.TweenProperty(
			button,
			"scale",
			hovered ? new Vector2(1.035f, 1.035f) : Vector2.One,
			0.13);
	}

	private void AnimateHandle(bool hovered)
	{
		Tween tween = _handleButton.CreateTween();
		tween.SetTrans(Tween.TransitionType.Back);
		tween.SetEase(Tween.EaseType.Out);
		tween.TweenProperty(
			_handleButton,
			"scale",
			hovered ? new Vector2(1.025f, 1.025f) : Vector2.One,
			0.14);
	}

	private void AnimateDiscoveryPull(bool hovered)
	{
		Tween tween = _discoveryPull.CreateTween();
		tween.SetTrans(Tween.TransitionType.Back);
		tween.SetEase(Tween.EaseType.Out);
		tween.TweenProperty(
			_discoveryPull,
			"scale",
			hovered ? new Vector2(1.12f, 1.12f) : Vector2.One,
			0.13);
	}

	/// <summary>
	/// Keeps the key with the caption so localisation can be refreshed later from the key alone.
	/// </summary>
	private sealed record CardBinding(
		Label Caption,
		string LocalisationKey);
}
