/*
 * Draws name labels for map cities and factories on top of a hex map, as a Control that lets mouse
 * input pass through. Callers push the world, camera, year and game state through setters, and
 * each setter that changes something queues a redraw. _Draw keeps only the sites that
 * FactoryInvestmentService reports as visible, unless ShowAllSites is set. It paints each label as
 * a tinted box, a coloured left bar and text. Positions go from hex coordinate to world space in
 * HexToWorld, then to screen space through the zoom and pan given to SetCamera.
 */
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.World;

namespace ValteBex.UI;

public partial class CityNameOverlay : Control
{
    private const float HexSize = 14f;
    /// <summary>
    /// Vertical world distance between hex rows in HexToWorld; the column step there is the literal
    /// 21.
    /// </summary>
    private const float HexHeight = 24.248f;

    private float _zoom = 1f;
    /// <summary>
    /// Camera defaults used until SetCamera is first called.
    /// </summary>
    private Vector2 _pan = new Vector2(40f, 40f);
    private int _currentYear = 1820;
    private World.World? _world;
    /// <summary>
    /// May stay null; it is passed as is to the FactoryInvestmentService visibility and open
    /// checks.
    /// </summary>
    private GameState? _state;
    private StyleBoxFlat? _labelBackground;
    /// <summary>
    /// Setting this does not queue a redraw, so the change shows on the next redraw caused by
    /// something else.
    /// </summary>
    public bool ShowAllSites { get; set; }

    public override void _Ready()
    {
        // Ignoring the mouse lets clicks reach the controls beneath the labels.
        MouseFilter = MouseFilterEnum.Ignore;
        // One shared style box for every label; the draw methods assume _Ready has already run.
        _labelBackground = new StyleBoxFlat
        {
            BgColor = new Color(0.035f, 0.055f, 0.065f, 0.56f),
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomRight = 4,
            CornerRadiusBottomLeft = 4,
        };
    }

    public void SetWorld(World.World world)
    {
        _world = world;
        QueueRedraw();
    }

    public void SetCamera(float zoom, Vector2 pan)
    {
        // Repeated calls with the same camera, within float tolerance, queue no redraw.
        if (Mathf.IsEqualApprox(_zoom, zoom) && _pan.IsEqualApprox(pan)) return;
        _zoom = zoom;
        _pan = pan;
        QueueRedraw();
    }

    public void SetCurrentYear(int year)
    {
        if (_currentYear == year) return;
        _currentYear = year;
        QueueRedraw();
    }

    public void SetGameState(GameState state)
    {
        _state = state;
        // Visibility and open status are read from the state, so a new state redraws even when
        // the year is unchanged.
        SetCurrentYear(state.CurrentYear);
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_world is null) return;

        foreach (var city in _world.Cities.Where(city => ShowAllSites || FactoryInvestmentService.IsCityVisible(_state, _world, city, _currentYear)))
        {
            DrawCityName(city);
        }

        foreach (var factory in _world.Factories.Where(factory => ShowAllSites || FactoryInvestmentService.IsVisible(_state, factory, _currentYear)))
        {
            // A factory on a city's hex is skipped, so only the city label is drawn there.
            if (_world.Cities.Any(city => city.Location == factory.Location)) continue;
            DrawFactoryName(factory, FactoryInvestmentService.IsOpen(_state, factory, _currentYear));
        }
    }

    private void DrawFactoryName(Factory factory, bool isOpen)
    {
        // The label sits to the right of the hex, at least 9 px away; zoom 0.5 gives max(9, 5.5) =
        // 9 and zoom 2 gives 22.
        Vector2 screenPosition = WorldToScreen(HexToWorld(factory.Location)) + new Vector2(Mathf.Max(9f, 11f * _zoom), -7f);
        // Only shown while the factory is closed; an AvailableFromYear of int.MaxValue is read as
        // having no opening year yet.
        string status = factory.OpeningMode == FactoryOpeningMode.Prospectus
            ? $"prospectus {factory.ProspectusYear ?? factory.AvailableFromYear}"
            : factory.AvailableFromYear == int.MaxValue
                ? "awaiting funding"
                : $"opens {factory.AvailableFromYear}";
        string baseName = GameLocalization.DomainText(factory.Name);
        string displayName = isOpen ? baseName : $"{baseName} ({status})";
        Vector2 textSize = ThemeDB.FallbackFont.GetStringSize(displayName, HorizontalAlignment.Left, -1f, 12);
        // The string is drawn on its baseline, so the box starts a text height above it, with 3 px
        // padding on the left and 4 px on the right.
        var labelRect = new Rect2(screenPosition.X - 3f, screenPosition.Y - textSize.Y + 2f, textSize.X + 7f, textSize.Y + 2f);
        DrawStyleBox(_labelBackground!, labelRect);
        // Accent bar 1.5 px inside the left edge and 3 px short of the top and bottom; it is
        // orange when open and grey otherwise.
        DrawLine(
            new Vector2(labelRect.Position.X + 1.5f, labelRect.Position.Y + 3f),
            new Vector2(labelRect.Position.X + 1.5f, labelRect.End.Y - 3f),
            isOpen ? new Color("#E69854") : new Color("#8C8177"),
            Mathf.Max(1f, 1.5f * _zoom),
            true);
        DrawString(
            ThemeDB.FallbackFont,
            screenPosition,
            displayName,
            HorizontalAlignment.Left,
            -1f,
            12,
            isOpen ? new Color("#FFD2A3") : new Color("#AAA39C"));
    }

    private void DrawCityName(City city)
    {
        string cityName = GameLocalization.DomainText(city.Name);
        string label = cityName;
        // Cities shown before their opening year, for example through ShowAllSites, get the
        // opening year appended.
        if (_currentYear < city.AvailableFromYear)
        {
            label += " — " + GameLocalization.Format("FACTORIES_OPENS_YEAR", city.AvailableFromYear);
        }
        Vector2 screenPosition = WorldToScreen(HexToWorld(city.Location));
        Color roleColour = GetCityRoleColour(city.Role);
        float hexRadius = Mathf.Max(4f, 5.2f * _zoom);
        Vector2 textPosition = screenPosition + new Vector2(hexRadius + 5f, -5f);
        Vector2 textSize = ThemeDB.FallbackFont.GetStringSize(label, HorizontalAlignment.Left, -1f, 13);
        var labelRect = new Rect2(textPosition.X - 3f, textPosition.Y - textSize.Y + 2f, textSize.X + 7f, textSize.Y + 2f);
        DrawStyleBox(_labelBackground!, labelRect);
        DrawLine(
            new Vector2(labelRect.Position.X + 1.5f, labelRect.Position.Y + 3f),
            new Vector2(labelRect.Position.X + 1.5f, labelRect.End.Y - 3f),
            new Color(roleColour.R, roleColour.G, roleColour.B, 0.82f),
            Mathf.Max(1f, 1.5f * _zoom),
            true);

        DrawString(
            ThemeDB.FallbackFont,
            textPosition,
            label,
            HorizontalAlignment.Left,
            -1f,
            13,
            GetCityRoleTextColour(city.Role));
    }

    /// <summary>
    /// Odd columns are shifted half a row down; Q=3, R=2 gives (63, 24.248 × 2.5 ≈ 60.62). For a
    /// negative odd Q the C# remainder is -1, so the shift is upward.
    /// </summary>
    private Vector2 HexToWorld(HexCoordinate coordinate) =>
        new Vector2(21f * coordinate.Q, HexHeight * (coordinate.R + 0.5f * (coordinate.Q % 2)));

    private Vector2 WorldToScreen(Vector2 worldPosition) => worldPosition * _zoom + _pan;

    /// <summary>
    /// Roles not listed fall back to magenta.
    /// </summary>
    private static Color GetCityRoleColour(EconomicRole role) => role switch
    {
        EconomicRole.City => Colors.White,
        EconomicRole.Industrial or EconomicRole.Steelworks => new Color("#D18B47"),
        EconomicRole.Port => new Color("#3FA7D6"),
        EconomicRole.Coalfield or EconomicRole.Oilfield => new Color("#E0C15A"),
        EconomicRole.Agriculture => new Color("#B8C0C8"),
        _ => Colors.Magenta,
    };

    private static Color GetCityRoleTextColour(EconomicRole role) => role switch
    {
        EconomicRole.City => new Color("#F2F1E8"),
        EconomicRole.Industrial or EconomicRole.Steelworks => new Color("#F2B66F"),
        EconomicRole.Port => new Color("#8FD7F4"),
        EconomicRole.Coalfield or EconomicRole.Oilfield => new Color("#F1D978"),
        EconomicRole.Agriculture => new Color("#D3DEE6"),
        _ => new Color("#FF80FF"),
    };
}
