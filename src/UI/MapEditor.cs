/*
 * Builds, in code, a Godot editor screen with a scrolling sidebar of tools on the left and a hex
 * map view filling the rest, and uses it to create, randomly generate, load, save and hand-paint a
 * hex world. Clicks and drags on the view come back as hex events; ApplyHexTool reads the Tool
 * dropdown, sends the hex to one paint, erase or inspect method that changes _world, then rebuilds
 * the selection text and redraws. _world, _selectedHex and _edgeStart are shared by all handlers,
 * and SetWorld is where a whole world is swapped in. Enum dropdowns are written and read back by
 * item text. BuildUi must finish before any handler or load runs.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.UI;

public partial class MapEditor : Control
{
    /// <summary>
    /// Every load and save is resolved into this folder; ResolveMapResourcePath joins it with a
    /// bare file name, so maps never land in subfolders.
    /// </summary>
    private const string MapsDirectory = "res://Maps";
    private const string DefaultMapFileName = "small.json";
    /// <summary>
    /// Must equal MapsDirectory + "/" + DefaultMapFileName: LoadDefaultMap checks this path while
    /// the file field starts with DefaultMapFileName.
    /// </summary>
    private const string DefaultMapPath = "res://Maps/small.json";

    /// <summary>
    /// The null! fields are all assigned in BuildUi, which _Ready runs before anything else, so any
    /// use before _Ready would hit null.
    /// </summary>
    private WorldView _worldView = null!;
    private OptionButton _toolSelect = null!;
    private OptionButton _terrainSelect = null!;
    private CheckBox _contextInput = null!;
    private OptionButton _roleSelect = null!;
    private OptionButton _edgeTypeSelect = null!;
    private LineEdit _mapNameInput = null!;
    private LineEdit _mapFileInput = null!;
    private LineEdit _mapAuthorInput = null!;
    private SpinBox _mapVersionInput = null!;
    private LineEdit _cityNameInput = null!;
    private LineEdit _factoryNameInput = null!;
    private OptionButton _factoryKindSelect = null!;
    private OptionButton _factoryOpeningModeSelect = null!;
    private OptionButton _factoryPrimaryInputSelect = null!;
    private OptionButton _factorySecondaryInputSelect = null!;
    private OptionButton _factoryOutputSelect = null!;
    private SpinBox _factoryAvailableYearInput = null!;
    private SpinBox _factoryProspectusYearInput = null!;
    private SpinBox _factoryProspectusMonthInput = null!;
    private SpinBox _factoryFundingTargetInput = null!;
    private SpinBox _factoryMinimumFundingInput = null!;
    private SpinBox _factoryPublicAppetiteInput = null!;
    private SpinBox _factoryRoyaltyRateInput = null!;
    private SpinBox _factoryCapabilityInput = null!;
    private SpinBox _factoryProducerRateInput = null!;
    private SpinBox _newWidthInput = null!;
    private SpinBox _newHeightInput = null!;
    private SpinBox _randomSeedInput = null!;
    private SpinBox _randomWidthInput = null!;
    private SpinBox _randomHeightInput = null!;
    private SpinBox _randomCityCountInput = null!;
    private SpinBox _randomCitySpacingInput = null!;
    private SpinBox _randomForestInput = null!;
    private SpinBox _randomHillsInput = null!;
    private SpinBox _randomMountainsInput = null!;
    private SpinBox _randomWaterInput = null!;
    private SpinBox _randomMarshInput = null!;
    private SpinBox _randomRiverCountInput = null!;
    private CheckBox _randomCoastSideSeededInput = null!;
    /// <summary>
    /// Pairs each random-generator spin box with its "Seed" checkbox; a pressed box means the
    /// generator picks the value and the spin box only shows it. Only AddSeededSpinBox adds
    /// entries, so plain spin boxes are never counted as seeded.
    /// </summary>
    private readonly Dictionary<SpinBox, CheckBox> _seededRandomInputs = new();
    /// <summary>
    /// One checkbox per coast side except None; used both to show the seed's coasts and to build a
    /// flag set from manual choices.
    /// </summary>
    private readonly Dictionary<CoastOrientation, CheckBox> _randomCoastInputs = new();
    private SpinBox _populationInput = null!;
    private OptionButton _newTerrainSelect = null!;
    /// <summary>
    /// One spin box per ResourceType, read by PaintCity to give a new city its supply amounts.
    /// </summary>
    private readonly Dictionary<ResourceType, SpinBox> _supplyInputs = new();
    /// <summary>
    /// One spin box per ResourceType, read by PaintCity for demand amounts.
    /// </summary>
    private readonly Dictionary<ResourceType, SpinBox> _demandInputs = new();
    private Label _statusLabel = null!;
    private Label _selectionLabel = null!;
    /// <summary>
    /// Starts as an empty world and is replaced through SetWorld by the default map, a load, or
    /// generation.
    /// </summary>
    private World.World _world = new();
    /// <summary>
    /// Hex the last tool was applied to; RefreshSelection describes it, and SetWorld clears it
    /// because the coordinate may not exist in the next world.
    /// </summary>
    private HexCoordinate? _selectedHex;
    /// <summary>
    /// First endpoint of a two-click edge paint; cleared after the second click, on a world change,
    /// and when the Inspect or an edge palette button is pressed.
    /// </summary>
    private HexCoordinate? _edgeStart;
    /// <summary>
    /// One-shot timer that, together with _dragPaintDirty, limits static map rebuilds while paint
    /// is being dragged across hexes.
    /// </summary>
    private Godot.Timer _dragPaintRefreshTimer = null!;
    private bool _dragPaintDirty;
    private ConfirmationDialog _overwriteMapDialog = null!;
    /// <summary>
    /// Path held while the overwrite dialog is open, taken and cleared by ConfirmOverwriteMap.
    /// </summary>
    private string? _pendingOverwritePath;

    public override void _Ready()
    {
        // UI first: LoadMap writes into the input fields and SetWorld calls _worldView, both
        // created by BuildUi.
        BuildUi();
        LoadDefaultMap();
    }

    private void BuildUi()
    {
        // The editor fills its parent; the sidebar takes a fixed 360 px strip on the left and the
        // map view starts 360 px in, so the two do not overlap.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Anchors pin the sidebar to the left edge and stretch it top to bottom; OffsetRight 360
        // gives its width.
        var sidebar = new PanelContainer { CustomMinimumSize = new Vector2(360, 0) };
        AddChild(sidebar);
        sidebar.AnchorLeft = 0;
        sidebar.AnchorTop = 0;
        sidebar.AnchorRight = 0;
        sidebar.AnchorBottom = 1;
        sidebar.OffsetLeft = 0;
        sidebar.OffsetTop = 0;
        sidebar.OffsetRight = 360;
        sidebar.OffsetBottom = 0;

        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 8);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_right", 8);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        sidebar.AddChild(margin);
        margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var scroll = new ScrollContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        margin.AddChild(scroll);
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Minimum width 320 fits the 360 px sidebar less its 8 px left and right margins (360 - 16
        // = 344).
        var panel = new VBoxContainer { CustomMinimumSize = new Vector2(320, 0), SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        scroll.AddChild(panel);

        _worldView = new WorldView
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ClipContents = true,
            ZIndex = 0,
            AllowContextInteraction = true,
            AllowHexDragSelection = true,
            RightButtonPansImmediately = true,
            ShowAllMapSites = true
        };
        // A single click applies whatever tool is chosen with a full refresh; drag steps only
        // paint terrain or map area; the drag end flushes any pending rebuild.
        _worldView.HexSelected += OnHexSelected;
        _worldView.HexDragged += OnHexDragged;
        _worldView.HexDragFinished += FlushDragPaintRefresh;
        AddChild(_worldView);

        _worldView.AnchorLeft = 0;
        _worldView.AnchorTop = 0;
        _worldView.AnchorRight = 1;
        _worldView.AnchorBottom = 1;
        // Matches the sidebar width so the map begins where the sidebar ends.
        _worldView.OffsetLeft = 360;
        _worldView.OffsetTop = 0;
        _worldView.OffsetRight = 0;
        _worldView.OffsetBottom = 0;
        // Keeps the sidebar drawn above the map view and has it take mouse events over its own
        // area.
        sidebar.ZIndex = 10;
        sidebar.MouseFilter = MouseFilterEnum.Stop;

        // The first drag step starts this 0.06 s timer, and later steps inside that window only
        // set the dirty flag, so the static map is rebuilt at most about once per 60 ms while
        // dragging.
        _dragPaintRefreshTimer = new Godot.Timer { OneShot = true, WaitTime = 0.06 };
        _dragPaintRefreshTimer.Timeout += FlushDragPaintRefresh;
        AddChild(_dragPaintRefreshTimer);

        panel.AddChild(new Label { Text = "Map Editor Tools" });

        AddSeparator(panel);

        _mapNameInput = AddLineEdit(panel, "Map name", "Small");
        _mapFileInput = AddLineEdit(panel, "Map file (saved in Maps/)", DefaultMapFileName);
        _mapAuthorInput = AddLineEdit(panel, "Author", "ValteBex");
        _mapVersionInput = AddSpinBox(panel, "Map version", 1, 999, 1, 1);
        var mapButtons = new HBoxContainer();
        panel.AddChild(mapButtons);
        AddButton(mapButtons, "Load", LoadMapFromInput);
        AddButton(mapButtons, "Save", SaveMapFromInput);

        // Created once and reused for every overwrite prompt; its Confirmed signal saves whatever
        // path SaveMapFromInput left pending.
        _overwriteMapDialog = new RailConfirmationDialog
        {
            Title = "Overwrite map?",
            OkButtonText = "Overwrite"
        };
        _overwriteMapDialog.Confirmed += ConfirmOverwriteMap;
        AddChild(_overwriteMapDialog);

        AddSeparator(panel);
        panel.AddChild(new Label { Text = "New map" });
        // New maps are limited to 1..100 hexes per side.
        _newWidthInput = AddSpinBox(panel, "Width", 1, 100, 1, 80);
        _newHeightInput = AddSpinBox(panel, "Height", 1, 100, 1, 30);
        _newTerrainSelect = AddEnumOptions<TerrainType>(panel, "Default terrain");
        AddButton(panel, "Create New Map", CreateNewMap);

        AddSeparator(panel);
        panel.AddChild(new Label { Text = "Random map" });
        // Starts with a fresh seed; any change to it re-fills the seeded inputs from what that
        // seed resolves to.
        _randomSeedInput = AddSpinBox(panel, "Seed", 1, int.MaxValue, 1, WorldRandomGenerator.CreateSeed());
        _randomSeedInput.ValueChanged += _ => RefreshSeededRandomValues();
        // These start checked and read-only; their shown defaults are replaced by
        // RefreshSeededRandomValues once all are built.
        _randomWidthInput = AddSeededSpinBox(panel, "Width", 1, 100, 1, 80);
        _randomHeightInput = AddSeededSpinBox(panel, "Height", 1, 100, 1, 30);
        _randomCityCountInput = AddSeededSpinBox(panel, "Cities", 0, 80, 1, 24);
        _randomCitySpacingInput = AddSeededSpinBox(panel, "City spacing", 0, 20, 1, 4);
        _randomForestInput = AddSeededSpinBox(panel, "Forest %", 0, 80, 1, 18);
        _randomHillsInput = AddSeededSpinBox(panel, "Hills %", 0, 80, 1, 10);
        _randomMountainsInput = AddSeededSpinBox(panel, "Mountains %", 0, 80, 1, 7);
        _randomWaterInput = AddSeededSpinBox(panel, "Water %", 0, 80, 1, 10);
        _randomMarshInput = AddSeededSpinBox(panel, "Marsh %", 0, 80, 1, 5);
        _randomRiverCountInput = AddSeededSpinBox(panel, "Rivers", 0, 10, 1, 2);
        panel.AddChild(new Label { Text = "Coasts" });
        var coastControls = new HBoxContainer();
        panel.AddChild(coastControls);
        var coastGrid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // None is the empty flag value, so it gets no checkbox; the side boxes start disabled
        // because the coast Seed box starts checked.
        foreach (var side in Enum.GetValues<CoastOrientation>().Where(side => side != CoastOrientation.None))
        {
            var checkBox = new CheckBox { Text = side.ToString(), Disabled = true };
            _randomCoastInputs[side] = checkBox;
            coastGrid.AddChild(checkBox);
        }
        _randomCoastSideSeededInput = new CheckBox { Text = "Seed", ButtonPressed = true };
        // While checked, the side boxes are disabled and follow the seed; unchecked, they become
        // editable and GetSelectedCoasts reads them instead.
        _randomCoastSideSeededInput.Toggled += enabled =>
        {
            foreach (var checkBox in _randomCoastInputs.Values)
                checkBox.Disabled = enabled;
            RefreshSeededRandomValues();
        };
        coastControls.AddChild(coastGrid);
        coastControls.AddChild(_randomCoastSideSeededInput);
        var randomButtons = new HBoxContainer();
        panel.AddChild(randomButtons);
        AddButton(randomButtons, "New Seed", NewRandomSeed);
        AddButton(randomButtons, "Generate Random", GenerateRandomMap);
        // Runs after every seeded box exists, so all of them show the starting seed's values.
        RefreshSeededRandomValues();

        AddSeparator(panel);

        // Holds the current tool; the buttons below switch it by setting this dropdown, and
        // ApplyHexTool reads it on each hex event.
        _toolSelect = AddEnumOptions<PaintTool>(panel, "Tool");
        AddButton(panel, "Inspect / Select", () =>
        {
            SelectEnum(_toolSelect, PaintTool.Inspect);
            // Drops a half-made edge so it does not carry into a later edge paint.
            _edgeStart = null;
            SetStatus("Inspect mode");
        });

        _terrainSelect = AddEnumOptions<TerrainType>(panel, "Terrain");
        AddTerrainPalette(panel);

        _contextInput = new CheckBox { Text = "Context territory" };
        panel.AddChild(_contextInput);
        // PaintMapArea reads the context checkbox on every paint, so toggling it later changes the
        // brush even though this status text was set at press time.
        AddButton(panel, "Paint map area", () =>
        {
            SelectEnum(_toolSelect, PaintTool.MapArea);
            SetStatus(_contextInput.ButtonPressed
                ? "Context territory brush"
                : "Playable territory brush");
        });

        // No button selects the City or EraseCity tools; they are reached through the Tool
        // dropdown.
        _roleSelect = AddEnumOptions<EconomicRole>(panel, "City role");

        _edgeTypeSelect = AddEnumOptions<EdgeType>(panel, "Edge type");
        AddEdgePalette(panel);

        _cityNameInput = AddLineEdit(panel, "City name", "New City");
        _populationInput = AddSpinBox(panel, "Population", 0, 100, 1, 3);

        AddSeparator(panel);
        // Each resource gets a 0..99 box under Supply and again under Demand; zero means the
        // resource is left out.
        AddResourceInputs(panel, "Supply", _supplyInputs);
        AddResourceInputs(panel, "Demand", _demandInputs);

        AddSeparator(panel);
        panel.AddChild(new Label { Text = "Factory" });
        _factoryNameInput = AddLineEdit(panel, "Factory name", "New Works");
        _factoryKindSelect = AddEnumOptions<FactoryKind>(panel, "Kind");
        _factoryOpeningModeSelect = AddEnumOptions<FactoryOpeningMode>(panel, "Opening / funding");
        _factoryPrimaryInputSelect = AddEnumOptions<ResourceType>(panel, "Primary input (2 units)");
        _factorySecondaryInputSelect = AddEnumOptions<ResourceType>(panel, "Secondary input (1 unit)");
        _factoryOutputSelect = AddEnumOptions<ResourceType>(panel, "Output");
        // Default recipe: Goods and Oil into Products.
        SelectEnum(_factoryPrimaryInputSelect, ResourceType.Goods);
        SelectEnum(_factorySecondaryInputSelect, ResourceType.Oil);
        SelectEnum(_factoryOutputSelect, ResourceType.Products);
        _factoryAvailableYearInput = AddSpinBox(panel, "Public opening year", 1800, 2200, 1, 1800);
        _factoryProspectusYearInput = AddSpinBox(panel, "Prospectus publication year", 1800, 2200, 1, 1820);
        _factoryProspectusMonthInput = AddSpinBox(panel, "Prospectus month", 1, 12, 1, 1);
        // Zero is stored as a null target, which the selection text shows as "automatic".
        _factoryFundingTargetInput = AddSpinBox(panel, "Funding target (£, 0 = automatic)", 0, 1000000, 500, 0);
        // The three percentage boxes are divided by 100 when painted, e.g. 80 becomes a ratio of
        // 0.80.
        _factoryMinimumFundingInput = AddSpinBox(panel, "Minimum funding (%)", 0, 100, 1, 80);
        _factoryPublicAppetiteInput = AddSpinBox(panel, "Public subscription appetite (%)", 0, 100, 1, 65);
        _factoryRoyaltyRateInput = AddSpinBox(panel, "Investor return rate (%)", 0, 100, 0.5, 10);
        _factoryCapabilityInput = AddSpinBox(panel, "Production capability", 1, 3, 1, 1);
        _factoryProducerRateInput = AddSpinBox(panel, "Producer supply rate / year", 0, 100, 1, 6);
        AddButton(panel, "Paint / update factory", () =>
        {
            SelectEnum(_toolSelect, PaintTool.Factory);
            SetStatus("Factory brush: click a hex to add or update the site");
        });
        AddButton(panel, "Remove factory", () =>
        {
            SelectEnum(_toolSelect, PaintTool.EraseFactory);
            SetStatus("Remove factory: click its hex");
        });
        AddSeparator(panel);

        _selectionLabel = new Label { Text = "Selected: none", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        panel.AddChild(_selectionLabel);

        _statusLabel = new Label { Text = "Ready", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        panel.AddChild(_statusLabel);
    }

    private void LoadDefaultMap()
    {
        // A saved default map wins; without that file a generated small world is used instead.
        if (GameContent.FileExists(DefaultMapPath))
        {
            LoadMap(DefaultMapPath);
            return;
        }

        LoadGeneratedSmall();
    }

    private void LoadGeneratedSmall()
        => SetWorld(WorldGenerator.GenerateSmall(), "Generated small world");

    private void CreateNewMap()
    {
        // Casts truncate, but with step 1 these spin values are already whole.
        var width = (int)_newWidthInput.Value;
        var height = (int)_newHeightInput.Value;
        var terrain = GetSelectedEnum<TerrainType>(_newTerrainSelect);
        var world = new World.World();

        // Fills a full width x height rectangle with q in 0..width-1 and r in 0..height-1; 80 x 30
        // gives 2400 hexes, every one playable and of the chosen terrain.
        for (var q = 0; q < width; q++)
        {
            for (var r = 0; r < height; r++)
            {
                var coordinate = new HexCoordinate(q, r);
                world.Hexes[coordinate] = new Hex(coordinate, terrain, isContext: false);
            }
        }

        // Edges are generated only after every hex exists, so neighbours on both sides are
        // present.
        world.GenerateEdges();
        // Resets the metadata so a later Save writes to a new file rather than to the previously
        // loaded map's name.
        _mapNameInput.Text = "Untitled Map";
        _mapFileInput.Text = "untitled-map.json";
        _mapAuthorInput.Text = "ValteBex";
        _mapVersionInput.Value = 1;
        SetWorld(world, $"Created {width} x {height} {terrain} map");
    }


    private void NewRandomSeed()
    {
        _randomSeedInput.Value = WorldRandomGenerator.CreateSeed();
        RefreshSeededRandomValues();
        SetStatus($"Seed set to {(int)_randomSeedInput.Value}");
    }

    private void GenerateRandomMap()
    {
        // Each override is null while its Seed box is checked, letting the generator pick it from
        // the seed; otherwise the spin value is passed. CoastSide follows the same rule through
        // the coast Seed box.
        var options = new WorldRandomGeneratorOptions
        {
            Seed = (int)_randomSeedInput.Value,
            Width = GetRandomIntOverride(_randomWidthInput),
            Height = GetRandomIntOverride(_randomHeightInput),
            CityCount = GetRandomIntOverride(_randomCityCountInput),
            MinimumCitySpacing = GetRandomIntOverride(_randomCitySpacingInput),
            ForestPercent = GetRandomDoubleOverride(_randomForestInput),
            HillsPercent = GetRandomDoubleOverride(_randomHillsInput),
            MountainPercent = GetRandomDoubleOverride(_randomMountainsInput),
            WaterPercent = GetRandomDoubleOverride(_randomWaterInput),
            MarshPercent = GetRandomDoubleOverride(_randomMarshInput),
            RiverCount = GetRandomIntOverride(_randomRiverCountInput),
            CoastSide = _randomCoastSideSeededInput.ButtonPressed
                ? null
                : GetSelectedCoasts()
        };
        var world = WorldRandomGenerator.Generate(options);
        // Options may hold nulls, so the resolved set is used to report the real width, height and
        // city count.
        var resolved = WorldRandomGenerator.ResolveOptions(options);
        // Names follow the seed, e.g. seed 1234 gives "Random 1234" and "random-1234.json".
        _mapNameInput.Text = $"Random {options.Seed}";
        _mapFileInput.Text = $"random-{options.Seed}.json";
        _mapAuthorInput.Text = "ValteBex";
        _mapVersionInput.Value = 1;
        SetWorld(world, $"Generated seed {options.Seed}: {resolved.Width}x{resolved.Height}, {resolved.CityCount} cities");
    }

    private void RefreshSeededRandomValues()
    {
        // During BuildUi this can run before the seeded boxes exist; returning then avoids
        // touching unset fields.
        if (_randomWidthInput is null)
            return;

        var seed = (int)_randomSeedInput.Value;
        // Resolves an option set that holds only the seed, so every value shown is what that seed
        // alone produces.
        var resolved = WorldRandomGenerator.ResolveOptions(new WorldRandomGeneratorOptions { Seed = seed });
        SetSeededValue(_randomWidthInput, resolved.Width);
        SetSeededValue(_randomHeightInput, resolved.Height);
        SetSeededValue(_randomCityCountInput, resolved.CityCount);
        SetSeededValue(_randomCitySpacingInput, resolved.MinimumCitySpacing);
        SetSeededValue(_randomForestInput, resolved.ForestPercent);
        SetSeededValue(_randomHillsInput, resolved.HillsPercent);
        SetSeededValue(_randomMountainsInput, resolved.MountainPercent);
        SetSeededValue(_randomWaterInput, resolved.WaterPercent);
        SetSeededValue(_randomMarshInput, resolved.MarshPercent);
        SetSeededValue(_randomRiverCountInput, resolved.RiverCount);
        // Coast boxes are only overwritten while the coast Seed box is checked, so manual coast
        // choices survive a seed change.
        if (_randomCoastSideSeededInput.ButtonPressed)
        {
            foreach (var pair in _randomCoastInputs)
                pair.Value.ButtonPressed = resolved.CoastSide.HasFlag(pair.Key);
        }
    }

    private CoastOrientation GetSelectedCoasts()
    {
        // ORs the checked sides together; with none checked the result is None.
        var result = CoastOrientation.None;
        foreach (var pair in _randomCoastInputs)
        {
            if (pair.Value.ButtonPressed)
                result |= pair.Key;
        }
        return result;
    }

    private void SetSeededValue(SpinBox input, double value)
    {
        // Only seeded boxes are written, so a value the user unlocked and typed in stays put when
        // the seed changes.
        if (!_seededRandomInputs.TryGetValue(input, out var seedCheck) || !seedCheck.ButtonPressed)
            return;
        input.Value = value;
    }

    private int? GetRandomIntOverride(SpinBox input)
        => IsSeeded(input) ? null : (int)input.Value;

    private double? GetRandomDoubleOverride(SpinBox input)
        => IsSeeded(input) ? null : input.Value;

    private bool IsSeeded(SpinBox input)
        => _seededRandomInputs.TryGetValue(input, out var seedCheck) && seedCheck.ButtonPressed;

    private void LoadMapFromInput()
    {
        // This catch covers ResolveMapResourcePath rejecting an empty or invalid name; LoadMap
        // catches its own failures.
        try { LoadMap(ResolveMapResourcePath(_mapFileInput.Text)); }
        catch (Exception error) { SetStatus("Load failed: " + error.Message); }
    }

    private void SaveMapFromInput()
    {
        try
        {
            var resourcePath = ResolveMapResourcePath(_mapFileInput.Text);
            // An existing file is not written straight away: the path is parked and the dialog
            // asks first. A new file is saved at once.
            if (GameContent.FileExists(resourcePath))
            {
                _pendingOverwritePath = resourcePath;
                _overwriteMapDialog.DialogText = $"{DisplayMapPath(resourcePath)} already exists. Replace it with the current map?";
                _overwriteMapDialog.PopupCentered(new Vector2I(520, 180));
                return;
            }

            SaveMap(resourcePath);
        }
        catch (Exception error) { SetStatus("Save failed: " + error.Message); }
    }

    private void ConfirmOverwriteMap()
    {
        // Returns when nothing is pending; the path is cleared before saving so the same
        // confirmation cannot save twice.
        if (_pendingOverwritePath is null)
            return;
        var path = _pendingOverwritePath;
        _pendingOverwritePath = null;
        SaveMap(path);
    }

    private void LoadMap(string path)
    {
        try
        {
            var document = GameContent.LoadWorldDocument(path);
            var metadata = global::ValteBex.World.WorldMapJson.GetMetadata(document);
            _mapNameInput.Text = string.IsNullOrWhiteSpace(document.Name) ? System.IO.Path.GetFileNameWithoutExtension(path) : document.Name.Trim();
            _mapFileInput.Text = MapFileName(path);
            _mapAuthorInput.Text = metadata.Author;
            _mapVersionInput.Value = metadata.Version;
            SetWorld(global::ValteBex.World.WorldMapJson.FromDocument(document), "Loaded " + DisplayMapPath(path));
        }
        catch (Exception error) { SetStatus("Load failed: " + error.Message); }
    }

    private void SaveMap(string path)
    {
        try
        {
            global::ValteBex.World.WorldMapJson.Save(_world, ProjectSettings.GlobalizePath(path), _mapNameInput.Text, _mapAuthorInput.Text, (int)_mapVersionInput.Value);
            // Normalises the file field to the name that was written, e.g. "coast" becomes
            // "coast.json".
            _mapFileInput.Text = MapFileName(path);
            SetStatus("Saved " + DisplayMapPath(path));
        }
        catch (Exception error) { SetStatus("Save failed: " + error.Message); }
    }

    /// <summary>
    /// Every world replacement goes through here: hexes are relinked to cities, the view gets the
    /// new world, and selection and edge start are cleared before the label is rebuilt.
    /// </summary>
    private void SetWorld(World.World world, string status)
    {
        _world = world;
        AttachCitiesToHexes();
        _worldView.SetWorld(_world);
        _selectedHex = null;
        _edgeStart = null;
        RefreshSelection();
        SetStatus(status);
    }

    private void OnHexSelected(int q, int r) => ApplyHexTool(q, r, refreshMap: true);

    private void OnHexDragged(int q, int r)
    {
        var tool = GetSelectedTool();
        // Only terrain and map-area painting repeat along a drag; other tools act only on a click,
        // so dragging cannot place a string of cities, factories or edges.
        if (tool is not (PaintTool.Terrain or PaintTool.MapArea))
            return;
        // The static map is not rebuilt per drag step; the dirty flag and timer batch that work.
        ApplyHexTool(q, r, refreshMap: false);
        _dragPaintDirty = true;
        // Restarting only when stopped keeps a steady drag from pushing the rebuild back forever.
        if (_dragPaintRefreshTimer.IsStopped())
            _dragPaintRefreshTimer.Start();
    }

    private void FlushDragPaintRefresh()
    {
        // Called by both the timer and the drag end; the dirty flag makes the second call a no-op,
        // and stopping the timer prevents a redundant rebuild after the drag ends.
        if (!_dragPaintDirty) return;
        _dragPaintDirty = false;
        _dragPaintRefreshTimer.Stop();
        _worldView.InvalidateStaticMap();
    }

    private void ApplyHexTool(int q, int r, bool refreshMap)
    {
        var coordinate = new HexCoordinate(q, r);
        // Coordinates outside the world are ignored.
        if (!_world.Hexes.TryGetValue(coordinate, out var hex))
            return;

        // The hex becomes selected even when the tool then refuses it, so the label still
        // describes what was clicked.
        _selectedHex = coordinate;
        switch (GetSelectedTool())
        {
            case PaintTool.Inspect:
                InspectHex(coordinate);
                break;
            case PaintTool.Terrain:
                PaintTerrain(hex);
                break;
            case PaintTool.MapArea:
                PaintMapArea(hex);
                break;
            case PaintTool.City:
                PaintCity(coordinate);
                break;
            case PaintTool.Factory:
                PaintFactory(coordinate);
                break;
            case PaintTool.Edge:
                PaintEdge(coordinate);
                break;
            case PaintTool.EraseCity:
                EraseCity(coordinate);
                break;
            case PaintTool.EraseFactory:
                EraseFactory(coordinate);
                break;
        }

        RefreshSelection();
        if (refreshMap)
            _worldView.InvalidateStaticMap();
        _worldView.QueueRedraw();
    }

    private void InspectHex(HexCoordinate coordinate)
    {
        var city = _world.Cities.FirstOrDefault(city => city.Location == coordinate);
        var factory = _world.Factories.FirstOrDefault(factory => factory.Location == coordinate);
        // A factory's values are copied into the factory form, so Paint / update factory on this
        // hex edits it in place.
        if (factory is not null)
            LoadFactoryInputs(factory);

        // A factory wins over a city for the status text; an empty hex shows its coordinates.
        var selectionText = factory is not null
            ? $"Selected {factory.Name}"
            : city is not null
                ? $"Selected {city.Name}"
                : $"Selected {coordinate.Q},{coordinate.R}";
        SetStatus(selectionText);
    }

    private void PaintTerrain(Hex hex)
    {
        hex.Terrain = GetSelectedEnum<TerrainType>(_terrainSelect);
        // Edge values depend on the terrain at both ends, so every edge touching this hex is
        // re-applied with its current type.
        RebuildEdgeCostsFor(hex.Coordinate);
        _world.AssignCharterFees();
        SetStatus($"Painted {hex.Coordinate.Q},{hex.Coordinate.R} as {hex.Terrain}");
    }

    private void PaintMapArea(Hex hex)
    {
        hex.IsContext = _contextInput.ButtonPressed;
        // Context hexes may not hold a city or factory, matching the checks in PaintCity and
        // PaintFactory. The city and all factories on the hex are removed; making the hex playable
        // again does not restore them.
        if (hex.IsContext && hex.City is not null)
        {
            _world.Cities.Remove(hex.City);
            hex.City = null;
        }
        if (hex.IsContext)
            _world.Factories.RemoveAll(factory => factory.Location == hex.Coordinate);
        _world.AssignCharterFees();
        SetStatus($"Painted {hex.Coordinate.Q},{hex.Coordinate.R} as {(hex.IsContext ? "context" : "playable")} territory");
    }

    private void PaintCity(HexCoordinate coordinate)
    {
        if (!_world.Hexes[coordinate].IsPlayable)
        {
            SetStatus("Cities cannot be placed in context territory.");
            return;
        }

        // A city already on the hex is replaced with a fresh one built only from the form, not
        // merged.
        var existing = _world.Cities.FirstOrDefault(city => city.Location == coordinate);
        if (existing is not null)
            _world.Cities.Remove(existing);

        var city = new City(
            string.IsNullOrWhiteSpace(_cityNameInput.Text) ? "Unnamed City" : _cityNameInput.Text,
            coordinate,
            (int)_populationInput.Value)
        {
            Role = GetSelectedEnum<EconomicRole>(_roleSelect)
        };

        // Only positive boxes are added, e.g. Goods 3 and Coal 0 adds only Goods 3.
        foreach (var (resource, input) in _supplyInputs.Where(pair => pair.Value.Value > 0))
            city.AddSupply(resource, (int)input.Value);
        foreach (var (resource, input) in _demandInputs.Where(pair => pair.Value.Value > 0))
            city.AddDemand(resource, (int)input.Value);
        city.EnsureMinimumPassengerSupply();

        // The city joins the list before charter fees are reassigned, then the hex is linked to
        // it.
        _world.Cities.Add(city);
        _world.AssignCharterFees();
        _world.Hexes[coordinate].City = city;
        SetStatus($"Painted city {city.Name} at {coordinate.Q},{coordinate.R}");
    }

    private void PaintEdge(HexCoordinate coordinate)
    {
        // First click only records the start; the second click resolves the edge between the two
        // hexes.
        if (_edgeStart is null)
        {
            _edgeStart = coordinate;
            SetStatus($"Edge start set to {coordinate.Q},{coordinate.R}");
            return;
        }

        var start = _edgeStart.Value;
        // Cleared before the adjacency check, so a failed pair starts over with the next click.
        _edgeStart = null;
        var edge = _world.GetEdge(start, coordinate);
        if (edge is null)
        {
            SetStatus("Those hexes are not adjacent.");
            return;
        }

        ApplyEdgeType(edge, GetSelectedEnum<EdgeType>(_edgeTypeSelect));
        SetStatus($"Painted edge {start.Q},{start.R} to {coordinate.Q},{coordinate.R} as {edge.Type}");
    }

    private void PaintFactory(HexCoordinate coordinate)
    {
        var hex = _world.Hexes[coordinate];
        if (!hex.IsPlayable)
        {
            SetStatus("Factories cannot be placed in context territory.");
            return;
        }
        // Marsh and water are rejected; every other terrain is accepted.
        if (hex.Terrain is TerrainType.Marsh or TerrainType.Water)
        {
            SetStatus("Factories require buildable land.");
            return;
        }

        var primaryInput = GetSelectedEnum<ResourceType>(_factoryPrimaryInputSelect);
        var secondaryInput = GetSelectedEnum<ResourceType>(_factorySecondaryInputSelect);
        var output = GetSelectedEnum<ResourceType>(_factoryOutputSelect);
        // Passengers may not appear anywhere in the recipe, as input or output.
        if (primaryInput == ResourceType.Passengers || secondaryInput == ResourceType.Passengers || output == ResourceType.Passengers)
        {
            SetStatus("Passenger traffic cannot be used in a factory recipe.");
            return;
        }

        // A factory already on the hex is updated in place; a new one is added to the list first
        // and then filled from the form like an existing one.
        var existing = _world.Factories.FirstOrDefault(factory => factory.Location == coordinate);
        var isNew = existing is null;
        existing ??= new Factory { Location = coordinate, PrimaryInput = primaryInput, SecondaryInput = secondaryInput };
        if (isNew)
            _world.Factories.Add(existing);
        existing.Name = string.IsNullOrWhiteSpace(_factoryNameInput.Text) ? "Unnamed Works" : _factoryNameInput.Text.Trim();
        existing.Kind = GetSelectedEnum<FactoryKind>(_factoryKindSelect);
        existing.OpeningMode = GetSelectedEnum<FactoryOpeningMode>(_factoryOpeningModeSelect);
        existing.PrimaryInput = primaryInput;
        existing.SecondaryInput = secondaryInput;
        existing.OutputResource = output;
        existing.AvailableFromYear = (int)_factoryAvailableYearInput.Value;
        // Prospectus dates only make sense for prospectus funding. Other modes store null, and loading
        // the inputs fills in defaults.
        existing.ProspectusYear = existing.OpeningMode == FactoryOpeningMode.Prospectus
            ? (int)_factoryProspectusYearInput.Value : null;
        existing.ProspectusMonth = existing.OpeningMode == FactoryOpeningMode.Prospectus
            ? (int)_factoryProspectusMonthInput.Value : null;
        // Zero means automatic and is stored as null, e.g. 500 is stored as 500m.
        existing.FundingTarget = _factoryFundingTargetInput.Value > 0 ? (decimal)_factoryFundingTargetInput.Value : null;
        // Percent boxes become ratios, e.g. 80 gives 0.80m, 65 gives 0.65m and 10 gives 0.10m.
        existing.MinimumFundingRatio = (decimal)_factoryMinimumFundingInput.Value / 100m;
        existing.PublicFundingAppetite = (decimal)_factoryPublicAppetiteInput.Value / 100m;
        existing.RoyaltyRate = (decimal)_factoryRoyaltyRateInput.Value / 100m;
        existing.ProductionCapability = (int)_factoryCapabilityInput.Value;
        // The supply rate is kept only for Producer factories; all other kinds get 0.
        existing.ProducerSupplyRate = existing.Kind == FactoryKind.Producer ? (int)_factoryProducerRateInput.Value : 0;
        existing.ProducerSupplyInitialized = false;
        SetStatus($"{(isNew ? "Added" : "Updated")} factory {existing.Name} at {coordinate.Q},{coordinate.R}");
    }

    private void EraseCity(HexCoordinate coordinate)
    {
        // Removes the city from the list, reassigns charter fees and unlinks the hex; an empty hex
        // only sets a status.
        var city = _world.Cities.FirstOrDefault(city => city.Location == coordinate);
        if (city is null)
        {
            SetStatus("No city on selected hex.");
            return;
        }

        _world.Cities.Remove(city);
        _world.AssignCharterFees();
        _world.Hexes[coordinate].City = null;
        SetStatus($"Removed city {city.Name}");
    }

    private void EraseFactory(HexCoordinate coordinate)
    {
        var factory = _world.Factories.FirstOrDefault(factory => factory.Location == coordinate);
        if (factory is null)
        {
            SetStatus("No factory on selected hex.");
            return;
        }
        _world.Factories.Remove(factory);
        SetStatus($"Removed factory {factory.Name}");
    }

    /// <summary>
    /// Reverses PaintFactory's mapping, giving nulls defaults and clamping into the spin ranges. A
    /// missing prospectus year is two years before opening, e.g. opening 1850 gives 1848, while
    /// opening 1801 gives 1799 which Math.Max raises to 1800. Missing ratios show as 80, 65 and 10
    /// percent.
    /// </summary>
    private void LoadFactoryInputs(Factory factory)
    {
        _factoryNameInput.Text = factory.Name;
        SelectEnum(_factoryKindSelect, factory.Kind);
        SelectEnum(_factoryOpeningModeSelect, factory.OpeningMode);
        SelectEnum(_factoryPrimaryInputSelect, factory.PrimaryInput);
        SelectEnum(_factorySecondaryInputSelect, factory.SecondaryInput);
        SelectEnum(_factoryOutputSelect, factory.OutputResource);
        _factoryAvailableYearInput.Value = Math.Clamp(factory.AvailableFromYear, 1800, 2200);
        _factoryProspectusYearInput.Value = Math.Clamp(factory.ProspectusYear ?? Math.Max(1800, factory.AvailableFromYear - 2), 1800, 2200);
        _factoryProspectusMonthInput.Value = factory.ProspectusMonth ?? 1;
        _factoryFundingTargetInput.Value = (double)(factory.FundingTarget ?? 0m);
        _factoryMinimumFundingInput.Value = (double)((factory.MinimumFundingRatio ?? 0.80m) * 100m);
        _factoryPublicAppetiteInput.Value = (double)((factory.PublicFundingAppetite ?? 0.65m) * 100m);
        _factoryRoyaltyRateInput.Value = (double)((factory.RoyaltyRate ?? 0.10m) * 100m);
        _factoryCapabilityInput.Value = Math.Max(1, factory.ProductionCapability);
        _factoryProducerRateInput.Value = Math.Max(0, factory.ProducerSupplyRate);
    }

    private void RebuildEdgeCostsFor(HexCoordinate coordinate)
    {
        // Scans every edge, since edges are found by endpoint rather than looked up per hex.
        foreach (var edge in _world.Edges.Where(edge => edge.A == coordinate || edge.B == coordinate))
            ApplyEdgeType(edge, edge.Type);
    }

    private void ApplyEdgeType(MapEdge edge, EdgeType type)
    {
        var a = _world.Hexes[edge.A];
        var b = _world.Hexes[edge.B];
        // Edge values are set from both endpoints' terrain plus the chosen type.
        EdgeBuildRules.Apply(edge, a.Terrain, b.Terrain, type);
    }

    private void AttachCitiesToHexes()
    {
        // Every link is cleared first so links from a previous or loaded state cannot survive;
        // cities whose location is not on the map stay unlinked.
        foreach (var hex in _world.Hexes.Values)
            hex.City = null;

        foreach (var city in _world.Cities)
        {
            if (_world.Hexes.TryGetValue(city.Location, out var hex))
                hex.City = city;
        }
    }

    private void RefreshSelection()
    {
        // With nothing selected the label resets; otherwise it is rebuilt in full from current
        // data, so it reflects edits made by any tool.
        if (_selectedHex is null)
        {
            _selectionLabel.Text = "Selected: none";
            return;
        }

        var coordinate = _selectedHex.Value;
        var city = _world.Cities.FirstOrDefault(city => city.Location == coordinate);
        var factory = _world.Factories.FirstOrDefault(factory => factory.Location == coordinate);
        var edgeText = _edgeStart is null
            ? ""
            : $"\nEdge start: {_edgeStart.Value.Q},{_edgeStart.Value.R}";
        var cityText = city is null
            ? "City: -"
            : $"City: {city.Name}\n" +
              $"Role: {city.Role}\n" +
              $"Population: {city.Population}\n" +
              $"HQ Fee: {city.CharterFee:C0}\n" +
              $"Supply:\n{FormatResourceProfile(city.Supply)}\n" +
              $"Demand:\n{FormatResourceProfile(city.Demand)}";
        var factoryText = factory is null
            ? "Factory: -"
            : $"Factory: {factory.Name}\n" +
              $"Kind: {factory.Kind}\n" +
              $"Opening: {factory.OpeningMode}\n" +
              $"Recipe: {factory.FormatRecipe()}\n" +
              (factory.OpeningMode == FactoryOpeningMode.Prospectus
                ? $"Prospectus: {factory.ProspectusMonth ?? 1}/{factory.ProspectusYear ?? factory.AvailableFromYear}\n" +
                  $"Funding: {factory.FundingTarget?.ToString("C0") ?? "automatic"}\n"
                : $"Opens: {factory.AvailableFromYear}\n") +
              $"Capability: {factory.ProductionCapability}" +
              (factory.Kind == FactoryKind.Producer ? $" · Rate: {factory.ProducerSupplyRate}/year" : "");
        _selectionLabel.Text =
            $"Selected: {coordinate.Q},{coordinate.R}\n" +
            $"Terrain: {_world.Hexes[coordinate].Terrain}\n" +
            $"Map area: {(_world.Hexes[coordinate].IsContext ? "Context" : "Playable")}\n" +
            $"{cityText}\n" +
            $"{factoryText}{edgeText}";
    }

    private static string FormatResourceProfile(ResourceProfile profile)
    {
        // Only positive amounts are listed, ordered by resource name; an empty profile shows "
        // -".
        var lines = profile.Values
            .Where(pair => pair.Value > 0)
            .OrderBy(pair => pair.Key.ToString())
            .Select(pair => $"  {pair.Key}: {pair.Value}")
            .ToList();
        return lines.Count == 0 ? "  -" : string.Join("\n", lines);
    }

    private void SetStatus(string text)
    {
        _statusLabel.Text = text;
    }

    private static string ResolveMapResourcePath(string input)
    {
        var fileName = MapFileName(input);
        return MapsDirectory + "/" + fileName;
    }

    private static string MapFileName(string input)
    {
        // Map filenames intentionally do not allow subfolders. The Map Editor
        // stores and resolves every selected map directly in Maps/.
        var value = (input ?? "").Trim().Replace('\\', '/');
        var slashIndex = value.LastIndexOf('/');
        var name = slashIndex < 0 ? value : value[(slashIndex + 1)..];
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Enter a map filename.");
        if (name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidOperationException("The map filename contains invalid characters.");
        // The extension check ignores case, so "A.JSON" is kept as is and "coast" gains ".json".
        if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            name += ".json";
        return name;
    }

    private static string DisplayMapPath(string path) => "Maps/" + MapFileName(path);

    private static Button AddButton(Container parent, string text, Action action)
    {
        var button = new Button { Text = text };
        button.Pressed += action;
        parent.AddChild(button);
        return button;
    }

    private static LineEdit AddLineEdit(Container parent, string label, string value)
    {
        parent.AddChild(new Label { Text = label });
        var input = new LineEdit { Text = value };
        parent.AddChild(input);
        return input;
    }

    private static SpinBox AddSpinBox(Container parent, string label, double min, double max, double step, double value)
    {
        parent.AddChild(new Label { Text = label });
        var input = new SpinBox { MinValue = min, MaxValue = max, Step = step, Value = value };
        parent.AddChild(input);
        return input;
    }

    /// <summary>
    /// Same layout as AddSpinBox but with a Seed checkbox beside it; the box starts checked and
    /// read-only, and toggling it unlocks the value and re-fills seeded inputs.
    /// </summary>
    private SpinBox AddSeededSpinBox(Container parent, string label, double min, double max, double step, double value)
    {
        parent.AddChild(new Label { Text = label });
        var row = new HBoxContainer();
        parent.AddChild(row);

        var input = new SpinBox { MinValue = min, MaxValue = max, Step = step, Value = value, Editable = false, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var seedCheck = new CheckBox { Text = "Seed", ButtonPressed = true };
        seedCheck.Toggled += enabled =>
        {
            input.Editable = !enabled;
            RefreshSeededRandomValues();
        };
        row.AddChild(input);
        row.AddChild(seedCheck);
        // Registering here is what makes IsSeeded and SetSeededValue treat this box as
        // seed-driven.
        _seededRandomInputs[input] = seedCheck;
        return input;
    }

    /// <summary>
    /// Items are added in enum order with the value's name as text; GetSelectedEnum parses that
    /// text back, so the text must stay exactly the enum name.
    /// </summary>
    private static OptionButton AddEnumOptions<TEnum>(Container parent, string label) where TEnum : struct, Enum
    {
        parent.AddChild(new Label { Text = label });
        var options = new OptionButton();
        foreach (var value in Enum.GetValues<TEnum>())
            options.AddItem(value.ToString());
        parent.AddChild(options);
        return options;
    }

    private void AddTerrainPalette(Container parent)
    {
        var grid = new GridContainer { Columns = 2 };
        parent.AddChild(grid);

        // Each foreach iteration gets its own terrain variable, so every button's closure keeps
        // its own terrain.
        foreach (var terrain in Enum.GetValues<TerrainType>())
        {
            AddButton(grid, $"Paint {terrain}", () =>
            {
                // Palette buttons set both the tool and the terrain dropdown, so a click paints
                // that terrain at once.
                SelectEnum(_toolSelect, PaintTool.Terrain);
                SelectEnum(_terrainSelect, terrain);
                SetStatus($"Terrain brush: {terrain}");
            });
        }
    }

    private void AddEdgePalette(Container parent)
    {
        var grid = new GridContainer { Columns = 2 };
        parent.AddChild(grid);

        foreach (var edgeType in Enum.GetValues<EdgeType>())
        {
            AddButton(grid, $"Paint {edgeType}", () =>
            {
                SelectEnum(_toolSelect, PaintTool.Edge);
                SelectEnum(_edgeTypeSelect, edgeType);
                // Picking an edge type abandons any half-made edge.
                _edgeStart = null;
                SetStatus($"Edge brush: {edgeType}");
            });
        }
    }

    private static TEnum GetSelectedEnum<TEnum>(OptionButton options) where TEnum : struct, Enum
        => Enum.Parse<TEnum>(options.GetItemText(options.Selected));

    private static void SelectEnum<TEnum>(OptionButton options, TEnum value) where TEnum : struct, Enum
    {
        var name = value.ToString();
        // Linear search by name; with no match the current selection is left unchanged.
        for (var i = 0; i < options.ItemCount; i++)
        {
            if (options.GetItemText(i) == name)
            {
                options.Select(i);
                return;
            }
        }
    }

    private PaintTool GetSelectedTool() => GetSelectedEnum<PaintTool>(_toolSelect);

    private void AddResourceInputs(Container parent, string title, Dictionary<ResourceType, SpinBox> inputs)
    {
        parent.AddChild(new Label { Text = title });
        // Fills the given dictionary with one 0..99 box per resource, each labelled with the
        // resource name.
        foreach (var resource in Enum.GetValues<ResourceType>())
            inputs[resource] = AddSpinBox(parent, resource.ToString(), 0, 99, 1, 0);
    }

    private static void AddSeparator(Container parent)
    {
        parent.AddChild(new HSeparator());
    }

    /// <summary>
    /// Enum.GetValues returns these sorted by number, which sets the Tool dropdown order with
    /// Inspect first.
    /// </summary>
    private enum PaintTool
    {
        Inspect = 0,
        Terrain = 1,
        MapArea = 2,
        City = 3,
        Factory = 4,
        Edge = 5,
        EraseCity = 6,
        EraseFactory = 7
    }
}
