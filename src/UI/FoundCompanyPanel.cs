/*
 * Collects the choices for founding a company (founder, name, headquarters city, colour and
 * founder share count) and raises FoundRequested with a FoundCompanyCommand instead of changing
 * the game state itself. Open stores the GameState, rebuilds the player, city and colour lists,
 * then centres the window and refreshes the preview. Option button item indices line up with the
 * _cities and _availableColours lists, so each selection is read back by index. Every edit re-runs
 * RefreshPreview, which recomputes the cost cards and enables the found button only when the name,
 * cash and colour checks pass.
 */
using System.Linq;
using Godot;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.World;

namespace ValteBex.UI;

public partial class FoundCompanyPanel : Window
{
	/// <summary>
	/// Raised by OnFoundPressed just before the window hides; subscribers receive the trimmed name,
	/// the fixed 75 share price and the founder share count.
	/// </summary>
	public event System.Action<FoundCompanyCommand>? FoundRequested;

	/// <summary>
	/// Holds only the player matching the local id, or all human players when no id is given,
	/// sorted by name; only index 0 is ever used as founder.
	/// </summary>
	private readonly System.Collections.Generic.List<Player> _players = new();
	/// <summary>
	/// Eligible headquarters cities, kept in the same order as the _citySelect items so the
	/// selected index addresses this list.
	/// </summary>
	private readonly System.Collections.Generic.List<City> _cities = new();
	/// <summary>
	/// Colours that no company uses yet, aligned with the _colourSelect item indices.
	/// </summary>
	private readonly System.Collections.Generic.List<string> _availableColours = new();
	private LineEdit _nameInput = null!;
	private Label _founderLabel = null!;
	private OptionButton _citySelect = null!;
	private OptionButton _colourSelect = null!;
	private SpinBox _founderUnitsInput = null!;
	private Label _previewLabel = null!;
	private Button _foundButton = null!;
	private GameState? _state;
	private Label _companyHeading = null!;
	private ColorRect _companyAccent = null!;
	private Label _totalValue = null!;
	private Label _capitalValue = null!;
	private Label _remainingValue = null!;
	/// <summary>
	/// The last generated name, which lets OnNamingContextChanged tell a typed name from one it may
	/// overwrite.
	/// </summary>
	private string _suggestedName = "";
	private static readonly Vector2I PreferredSize = new(820, 740);
	private static readonly Vector2I MinimumPanelSize = new(560, 440);
	private static readonly string[] CompanyColours =
	{
		"blue", "green", "red", "yellow", "purple", "magenta", "cyan", "orange", "black"
	};

	public override void _Ready()
	{
		Title = "Found Company";
		// The window starts hidden until Open, and closing it only hides it, so the same control
		// tree is reused on every Open.
		Size = PreferredSize; MinSize = MinimumPanelSize; Visible = false; Transient = true; Exclusive = false;
		Unresizable = false; CloseRequested += Hide;

		var panel = new PanelContainer();
		panel.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Surface, GameTheme.Brass, 8, 1));
		AddChild(panel);
		panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect, resizeMode: Control.LayoutPresetMode.Minsize);
		var margin = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		margin.AddThemeConstantOverride("margin_left", 14); margin.AddThemeConstantOverride("margin_top", 14);
		margin.AddThemeConstantOverride("margin_right", 14); margin.AddThemeConstantOverride("margin_bottom", 14);
		panel.AddChild(margin);
		var layout = new VBoxContainer(); layout.AddThemeConstantOverride("separation", 12); margin.AddChild(layout);
		var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		layout.AddChild(scroll);
		var content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		content.AddThemeConstantOverride("separation", 10);
		scroll.AddChild(content);

		var hero = new PanelContainer { CustomMinimumSize = new Vector2(0, 200), ClipContents = true };
		// On windows shorter than 600 px the illustration strip shrinks from 200 to 120 px,
		// leaving more room for the form; at the 440 px minimum height it is 120.
		SizeChanged += () => hero.CustomMinimumSize = new Vector2(0, Size.Y < 600 ? 120 : 200);
		hero.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.Brass, 6, 1));
		content.AddChild(hero);
		var illustration = new CompanyFoundingIllustration();
		hero.AddChild(illustration);

		_companyHeading = CreateTitleLabel(""); GameTheme.ApplyBodyFont(_companyHeading, 25, true);
		_companyHeading.HorizontalAlignment = HorizontalAlignment.Center;
		content.AddChild(_companyHeading);
		_companyAccent = new ColorRect { CustomMinimumSize = new Vector2(0, 3), MouseFilter = Control.MouseFilterEnum.Ignore };
		content.AddChild(_companyAccent);
		var invitation = CreateSmallLabel("FOUND_CHARTER_INVITATION"); invitation.HorizontalAlignment = HorizontalAlignment.Center;
		content.AddChild(invitation);

		var form = new GridContainer { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		form.AddThemeConstantOverride("h_separation", 10); form.AddThemeConstantOverride("v_separation", 8);
		content.AddChild(form);
		_founderLabel = CreateLabel(""); AddField(form, "Founder", _founderLabel);
		_nameInput = new LineEdit { Text = "", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; AddField(form, "Name", _nameInput);
		_citySelect = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; AddField(form, "HQ City", _citySelect);
		_colourSelect = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; AddField(form, "Colour", _colourSelect);
		// The 75 shown here is also hard-coded in GetFounderInvestment, RefreshPreview and
		// OnFoundPressed, so all four must change together.
		var priceLabel = CreateLabel(75m.ToString("C0") + " (fixed)");
		AddField(form, "Share Price", priceLabel);
		// The 1 to 10 range limits the founder investment to between 75 and 750, and the default
		// of 10 gives 750.
		_founderUnitsInput = new SpinBox { MinValue = 1, MaxValue = 10, Step = 1, Value = 10,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		AddField(form, "Founder Shares", _founderUnitsInput);

		var summary = new HBoxContainer();
		summary.AddThemeConstantOverride("separation", 8);
		_totalValue = AddFinancialCard(summary, "FOUND_TOTAL_COST");
		_capitalValue = AddFinancialCard(summary, "FOUND_COMPANY_CAPITAL");
		_remainingValue = AddFinancialCard(summary, "FOUND_CASH_REMAINING");
		content.AddChild(summary);
		_previewLabel = CreateSmallLabel(""); content.AddChild(_previewLabel);

		var buttonRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			Alignment = BoxContainer.AlignmentMode.End };
		buttonRow.AddThemeConstantOverride("separation", 8); layout.AddChild(buttonRow);
		var cancelButton = new Button { Text = "Cancel", CustomMinimumSize = new Vector2(96, 34) };
		GameTheme.ApplyButton(cancelButton, false);
		cancelButton.Pressed += Hide; buttonRow.AddChild(cancelButton);
		_foundButton = new Button { Text = "Found Company", CustomMinimumSize = new Vector2(190, 44) };
		GameTheme.ApplyAccentButton(_foundButton);
		_foundButton.Pressed += OnFoundPressed; buttonRow.AddChild(_foundButton);

		// Only a city change can regenerate the suggested name, because the default name depends
		// on the city; the other inputs just refresh the figures.
		_citySelect.ItemSelected += _ => OnNamingContextChanged();
		_colourSelect.ItemSelected += _ => RefreshPreview();
		_nameInput.TextChanged += _ => RefreshPreview();
		_founderUnitsInput.ValueChanged += _ => RefreshPreview();
	}

	public void Open(GameState state, System.Guid? localPlayerId = null, System.Guid? preferredHeadquartersCityId = null)
	{
		// PopulateOptions needs _state set first, and RefreshPreview runs last so it reads the
		// freshly rebuilt lists and selections.
		_state = state; PopulateOptions(localPlayerId, preferredHeadquartersCityId);
		ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize); RefreshPreview();
	}

	private void PopulateOptions(System.Guid? localPlayerId, System.Guid? preferredHeadquartersCityId)
	{
		if (_state is null) return;
		// When localPlayerId is given it alone decides the founder, whether or not that player is
		// human.
		_players.Clear(); _players.AddRange(_state.Players.Where(player => localPlayerId is { } id ? player.Id == id : player.IsHuman)
			.OrderBy(player => player.Name));
		_founderLabel.Text = _players.Count > 0 ? $"{_players[0].Name} ({_players[0].Cash:C0})" : "-";
		_cities.Clear();
		// Cities that already host a company headquarters or have a station at their location are
		// excluded; the rest are ordered by population, largest first, then by name.
		_cities.AddRange(_state.World.Cities.Where(city => !_state.Companies.Any(company => company.HeadquartersCityId == city.Id))
			.Where(city => _state.GetStationAt(city.Location) is null)
			.OrderByDescending(city => city.Population).ThenBy(city => city.Name));
		_citySelect.Clear();
		for (var i = 0; i < _cities.Count; i++)
			_citySelect.AddItem($"{Localization.GameLocalization.DomainText(_cities[i].Name)} - {_cities[i].CharterFee:C0}", i);
		// The preferred city is selected only if it is still eligible; otherwise the option button
		// keeps its default selection.
		if (preferredHeadquartersCityId is { } preferredCityId)
		{
			var preferredIndex = _cities.FindIndex(city => city.Id == preferredCityId);
			if (preferredIndex >= 0) _citySelect.Select(preferredIndex);
		}

		_colourSelect.Clear();
		_availableColours.Clear();
		// The comparison ignores case, so a company coloured "Blue" also removes "blue" from the
		// choices.
		var takenColours = _state.Companies.Select(company => company.Color)
			.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
		_availableColours.AddRange(CompanyColours.Where(colour => !takenColours.Contains(colour)));
		for (var i = 0; i < _availableColours.Count; i++)
			_colourSelect.AddItem(_availableColours[i], i);
		// Clearing the remembered suggestion means each Open writes a fresh suggestion into the
		// name box.
		_suggestedName = "";
		SuggestCompanyName();
	}

	private void OnNamingContextChanged()
	{
		// The name is replaced only while the box is blank or still holds the last suggestion, so
		// a name the user typed survives a city change.
		if (string.IsNullOrWhiteSpace(_nameInput.Text) || _nameInput.Text == _suggestedName)
			SuggestCompanyName();
		RefreshPreview();
	}

	private void SuggestCompanyName()
	{
		if (_state is null || _players.Count == 0 || _cities.Count == 0) return;
		var playerIndex = 0;
		// Selected is -1 when nothing is chosen, and the clamp turns that into the first city.
		var cityIndex = System.Math.Clamp(_citySelect.Selected, 0, _cities.Count - 1);
		// The seed adds 31 per existing company to AiDecisionSeed, so the suggestion changes as
		// companies are founded; existing names are passed to the naming service too.
		_suggestedName = CompanyNamingService.CreateDefaultName(_players[playerIndex].Name,
			_cities[cityIndex].Name, _state.AiDecisionSeed + (_state.Companies.Count * 31),
			_state.Companies.Select(company => company.Name));
		_nameInput.Text = _suggestedName;
	}

	private void RefreshPreview()
	{
		if (_state is null || _players.Count == 0 || _cities.Count == 0 || _availableColours.Count == 0)
		{
			// When several lists are empty, the missing-player message wins, then missing colours,
			// then missing cities.
			_previewLabel.Text = _players.Count == 0 ?
				"No human player is available to found a company." :
				_availableColours.Count == 0 ? "No unused company colours are available."
					: "No HQ cities are available.";
			_previewLabel.AddThemeColorOverride("font_color", new Color(1f, 0.58f, 0.42f));
			_foundButton.Disabled = true;
			return;
		}
		var founder = GetSelectedPlayer();
		var city = GetSelectedCity();
		var founderUnits = (int)_founderUnitsInput.Value;
		var founderInvestment = GetFounderInvestment();
		// The total is the charter fee plus 75 per founder share; a fee of 500 with 4 shares gives
		// 500 + 300 = 800. A name is rejected if it is blank or matches an existing company name
		// after trimming, ignoring case.
		var total = city.CharterFee + founderInvestment; var nameValid = !string.IsNullOrWhiteSpace(_nameInput.Text)
			&& !_state.Companies.Any(company =>
			string.Equals(company.Name, _nameInput.Text.Trim(), System.StringComparison.OrdinalIgnoreCase));
		var hasCash = founder.Cash >= total;
		var hasColour = _availableColours.Count > 0;
		_companyHeading.Text = _nameInput.Text.Trim();
		// Color.FromString falls back to Brass when the colour name cannot be parsed.
		_companyAccent.Color = Color.FromString(_availableColours[System.Math.Clamp(_colourSelect.Selected, 0, _availableColours.Count - 1)], GameTheme.Brass);
		_totalValue.Text = $"{total:C0}";
		_capitalValue.Text = $"{founderInvestment:C0}";
		// The remaining cash can go negative, and it is then drawn in the Danger colour.
		_remainingValue.Text = $"{founder.Cash - total:C0}";
		_remainingValue.AddThemeColorOverride("font_color", hasCash ? GameTheme.BrassBright : GameTheme.Danger);
		// Only one warning line is appended, and a name problem takes precedence over insufficient
		// cash.
		_previewLabel.Text = Localization.GameLocalization.Format("FOUND_COST_BREAKDOWN",
			city.CharterFee, founderUnits, 75m) +
			(!nameValid ? "\n" + Localization.GameLocalization.Text("FOUND_NAME_REQUIRED") :
			!hasCash ? "\n" + Localization.GameLocalization.Text("FOUND_INSUFFICIENT_CASH") : "");
		_previewLabel.AddThemeColorOverride("font_color", nameValid && hasCash && hasColour ? new Color(0.82f, 0.82f, 0.82f) : new Color(1f, 0.58f, 0.42f));
		_foundButton.Disabled = !nameValid || !hasCash || !hasColour;
	}

	private void OnFoundPressed()
	{
		// This repeats the list guard from RefreshPreview; the name and cash checks rely on the
		// button having been disabled.
		if (_state is null || _players.Count == 0 || _cities.Count == 0 || _availableColours.Count == 0) return;
		FoundRequested?.Invoke(new FoundCompanyCommand(GetSelectedPlayer().Id, _nameInput.Text.Trim(),
			GetSelectedCity().Id, _availableColours[System.Math.Clamp(_colourSelect.Selected, 0, _availableColours.Count - 1)],
			75m, (int)_founderUnitsInput.Value));
		Hide();
	}

	/// <summary>
	/// The founder is always the first entry of the sorted player list.
	/// </summary>
	private Player GetSelectedPlayer() => _players[0];
	/// <summary>
	/// The clamp maps a -1 selection to index 0, and it needs _cities to be non-empty.
	/// </summary>
	private City GetSelectedCity() => _cities[System.Math.Clamp(_citySelect.Selected, 0, _cities.Count - 1)];
	/// <summary>
	/// This must stay in step with the 75 passed to FoundCompanyCommand in OnFoundPressed.
	/// </summary>
	private decimal GetFounderInvestment() => 75m * (int)_founderUnitsInput.Value;
	/// <summary>
	/// Each field is a small caption stacked above its control with a 34 px minimum height; for a
	/// SpinBox the styling goes to its inner LineEdit.
	/// </summary>
	private static void AddField(GridContainer grid, string label, Control control)
	{
		var stack = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		stack.AddThemeConstantOverride("separation", 4);
		stack.AddChild(CreateSmallLabel(label)); control.CustomMinimumSize = new Vector2(0, 34);
		if (control is LineEdit line) StyleInput(line);
		else if (control is SpinBox spin) StyleInput(spin.GetLineEdit());
		stack.AddChild(control); grid.AddChild(stack);
	}
	private static void StyleInput(LineEdit input)
	{
		var style = GameTheme.Panel(GameTheme.SurfaceInset, GameTheme.BorderStrong, 4, 1); style.ContentMarginLeft = 10; style.ContentMarginRight = 10;
		input.AddThemeStyleboxOverride("normal", style);
		// Focus uses a transparent fill with a Brass border, so only the outline changes while
		// editing.
		input.AddThemeStyleboxOverride("focus", GameTheme.Panel(new Color(0, 0, 0, 0), GameTheme.Brass, 4, 1));
		GameTheme.ApplyBodyFont(input, 14, false);
	}

	/// <summary>
	/// Returns the value label so the caller can update it later; it shows a dash until the first
	/// RefreshPreview.
	/// </summary>
	private static Label AddFinancialCard(HBoxContainer row, string heading)
	{
		var card = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		var style = GameTheme.Panel(GameTheme.SurfaceRaised, GameTheme.BorderStrong, 5, 1);
		style.ContentMarginLeft = 12; style.ContentMarginRight = 12; style.ContentMarginTop = 10; style.ContentMarginBottom = 10;
		card.AddThemeStyleboxOverride("panel", style); row.AddChild(card);
		var content = new VBoxContainer(); card.AddChild(content);
		content.AddChild(CreateSmallLabel(heading));
		var value = CreateTitleLabel("—"); GameTheme.ApplyBodyFont(value, 23, true); content.AddChild(value);
		return value;
	}
	/// <summary>
	/// Title labels start from CreateLabel's 14 pt styling and then override the size to 18 and the
	/// colour to BrassBright.
	/// </summary>
	private static Label CreateTitleLabel(string text) { var label = CreateLabel(text); label.AddThemeFontSizeOverride("font_size", 18); label.AddThemeColorOverride("font_color", GameTheme.BrassBright); return label; }
	/// <summary>
	/// Small labels override the size to 12 and use the muted text colour for captions and notes.
	/// </summary>
	private static Label CreateSmallLabel(string text) { var label = CreateLabel(text); label.AddThemeFontSizeOverride("font_size", 12); label.AddThemeColorOverride("font_color", GameTheme.MutedText); return label; }
	private static Label CreateLabel(string text) { var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; GameTheme.ApplyLabel(label, false, 14); return label; }
}
