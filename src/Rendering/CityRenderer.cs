/*
 * Builds the 3D scenery for the world's cities and industrial sites. Each Render call clears the
 * previous pass and gives every visible city and standalone factory its own root node at terrain
 * height. It then picks procedural geometry from the site's economic role, or a wireframe
 * blueprint when the site's factory is not yet open, and passes each root to StaticMeshBatcher.
 * Labels, derrick pump beams and winding wheels are kept in lists so that _Process can animate
 * them and UpdateLabelZoom and SetLabelsVisible can adjust them later. Clear empties these lists
 * along with the roots. The shared materials are created in _Ready, which therefore has to run
 * before Render.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.World;

namespace ValteBex.Rendering;

public partial class CityRenderer : Node3D
{
    /// <summary>
    /// Added to every sampled terrain height, so each root and site sits 0.055 below the sampled
    /// surface.
    /// </summary>
    private const float GroundHeight = -0.055f;
    /// <summary>
    /// An extra drop that applies only to the economic site of a City-role settlement.
    /// </summary>
    private const float SettlementGroundInset = -0.02f;
    /// <summary>
    /// Lift of a planned factory's blueprint above its site node.
    /// </summary>
    private const float BlueprintGroundClearance = 0.065f;

    /// <summary>
    /// Total seconds accumulated in _Process. Pump beams derive their absolute angle from it
    /// instead of stepping it each frame.
    /// </summary>
    private double _animationTime;
    /// <summary>
    /// Static, so every renderer instance shares it. GetFactorySmokeTexture builds it lazily, and
    /// only ReleaseRuntimeResources disposes it.
    /// </summary>
    private static Texture2D? _smokeTexture;
    /// <summary>
    /// Label height for non-City roles, and the fallback base height in UpdateLabelZoom.
    /// </summary>
    private const float LabelHeight = 0.72f;
    private const float LabelGroundClearance = 0.12f;
    private readonly List<Label3D> _labels = new();
    /// <summary>
    /// The height each label was created at. UpdateLabelZoom measures from this value, so repeated
    /// zooms never stack offsets.
    /// </summary>
    private readonly Dictionary<Label3D, float> _labelBaseHeights = new();
    /// <summary>
    /// One top-level node per rendered city or standalone factory. Clear frees them and Render
    /// batches them.
    /// </summary>
    private readonly List<Node3D> _cityRoots = new();
    /// <summary>
    /// Each entry holds a pivot, a phase offset in radians and an angular speed. AddOilDerrick adds
    /// one per derrick.
    /// </summary>
    private readonly List<(Node3D Node, float Phase, float Speed)> _pumpBeams = new();
    /// <summary>
    /// Each entry holds a wheel and its spin rate in radians per second. AddWheel adds one per
    /// headframe.
    /// </summary>
    private readonly List<(Node3D Node, float Speed)> _windingWheels = new();
    private StandardMaterial3D? _residentialMaterial;
    private StandardMaterial3D? _industrialMaterial;
    private StandardMaterial3D? _roofMaterial;
    private StandardMaterial3D? _coalMaterial;
    private StandardMaterial3D? _oilMaterial;
    private StandardMaterial3D? _agricultureMaterial;
    private StandardMaterial3D? _steelMaterial;
    private StandardMaterial3D? _portMaterial;
    private StandardMaterial3D? _brickMaterial;
    private StandardMaterial3D? _metalMaterial;
    private StandardMaterial3D? _timberMaterial;
    private StandardMaterial3D? _glassMaterial;
    private StandardMaterial3D? _houseWindowMaterial;
    private StandardMaterial3D? _houseDoorMaterial;
    private StandardMaterial3D? _stoneMaterial;
    private StandardMaterial3D? _slateMaterial;
    private StandardMaterial3D? _blueprintMaterial;
    /// <summary>
    /// Reapplied to every label on each zoom recompute, so labels built after SetLabelsVisible pick
    /// up the current setting on the next zoom change.
    /// </summary>
    private bool _labelsVisible = true;
    /// <summary>
    /// At this camera size, labels get exactly ReferenceLabelScale.
    /// </summary>
    private const float ReferenceCameraSize = 25f;
    private const float ReferenceLabelScale = 0.74f;
    /// <summary>
    /// Lower and upper bounds on the label scale that UpdateLabelZoom computes.
    /// </summary>
    private const float MinimumLabelScale = 0.48f;
    private const float MaximumLabelScale = 3f;
    /// <summary>
    /// NaN never equals any float, so the first UpdateLabelZoom call always recomputes.
    /// </summary>
    private float _lastLabelCameraSize = float.NaN;

    /// <summary>
    /// Disposes the shared smoke texture and nulls the field. The next smoke emitter then rebuilds
    /// the texture.
    /// </summary>
    public static void ReleaseRuntimeResources()
    {
        _smokeTexture?.Dispose();
        _smokeTexture = null;
    }

    /// <summary>
    /// Every Render path dereferences these fields with !, so Render must only be called after this
    /// node's _Ready has run.
    /// </summary>
    public override void _Ready()
    {
        _residentialMaterial = CreateMaterial("#D7C5A2");
        _industrialMaterial = CreateMaterial("#9A8F82");
        _roofMaterial = CreateMaterial("#784D3A");
        _coalMaterial = CreateMaterial("#303438");
        _oilMaterial = CreateMaterial("#495A60");
        _agricultureMaterial = CreateMaterial("#C39A4A");
        _steelMaterial = CreateMaterial("#69747A");
        _portMaterial = CreateMaterial("#687D88");
        _brickMaterial = CreateMaterial("#985F48");
        // The second argument is the metallic value. Metal, glass and slate get a slight sheen;
        // every other material stays at 0.
        _metalMaterial = CreateMaterial("#657075", 0.28f);
        _timberMaterial = CreateMaterial("#6B4A32");
        _glassMaterial = CreateMaterial("#A7C1C0", 0.18f);
        _houseWindowMaterial = CreateMaterial("#405B60");
        _houseDoorMaterial = CreateMaterial("#5B3827");
        _stoneMaterial = CreateMaterial("#B4AA96");
        _slateMaterial = CreateMaterial("#46515A", 0.08f);
        // A semi-transparent, unshaded cyan shared by every blueprint part, so planned factories
        // read as outlines, not solid buildings.
        _blueprintMaterial = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.30f, 0.82f, 0.95f, 0.76f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Roughness = LabelHeight
        };
    }

    public override void _Process(double delta)
    {
        _animationTime += delta;
        foreach (var beam in _pumpBeams)
        {
            // Skips nodes that were freed while still listed.
            if (GodotObject.IsInstanceValid(beam.Node))
            {
                // Sets an absolute rocking angle about Z with an amplitude of 0.17 rad. For
                // example, with speed 1.15 and phase 0, at t = 1 s the angle is sin(1.15)·0.17 ≈
                // 0.155 rad.
                beam.Node.Rotation = new Vector3(0f, 0f, Mathf.Sin((float)_animationTime * beam.Speed + beam.Phase) * 0.17f);
            }
        }

        foreach (var wheel in _windingWheels)
        {
            if (GodotObject.IsInstanceValid(wheel.Node))
            {
                // Spins incrementally about the wheel's local Y axis. AddWheel tips the cylinder
                // 90° about X, so this axis is the cylinder's own axis and the wheel turns in its
                // plane.
                wheel.Node.RotateObjectLocal(Vector3.Up, wheel.Speed * (float)delta);
            }
        }
    }

    /// <summary>
    /// Rebuilds everything in a fixed order: clear, filter cities, draw the cities, draw factories
    /// that do not share a drawn city's hex, then batch. Both optional arguments may be null. A
    /// missing state goes unchanged into the FactoryInvestmentService checks.
    /// </summary>
    public void Render(World.World world, int currentYear, IReadOnlySet<HexCoordinate>? stationLocations = null, GameState? state = null, bool hideUnopenedSites = false)
    {
        // Must run first, or roots and animation entries from the previous pass would accumulate.
        Clear();
        // A single sampler serves the whole pass and is handed to every site builder.
        var terrainHeightSampler = new TerrainHeightSampler(world);
        // Keeps cities that FactoryInvestmentService reports as visible. With hideUnopenedSites
        // set, it also drops any city whose hex holds a factory that is not open.
        var cities = world.Cities
            .Where(city => FactoryInvestmentService.IsCityVisible(state, world, city, currentYear))
            .Where(city => !hideUnopenedSites || !world.Factories.Any(factory => factory.Location == city.Location && !FactoryInvestmentService.IsOpen(state, factory, currentYear)))
            .ToList();
        foreach (var city in cities)
        {
            // A null stationLocations counts as no station at this city.
            RenderCity(world, city, currentYear, terrainHeightSampler, stationLocations?.Contains(city.Location) ?? false, state);
        }

        // Only cities actually drawn are included. A factory on a filtered-out city's hex can
        // therefore still appear as a standalone site if it passes its own checks.
        var cityLocations = cities.Select(city => city.Location).ToHashSet();
        foreach (var factory in world.Factories.Where(factory => FactoryInvestmentService.IsVisible(state, factory, currentYear)
            && (!hideUnopenedSites || FactoryInvestmentService.IsOpen(state, factory, currentYear))
            && !cityLocations.Contains(factory.Location)))
        {
            RenderStandaloneFactory(world, factory, currentYear, terrainHeightSampler, state);
        }

        // Gathered after every site has been built, so the set holds all pump pivots and winding
        // wheels from this pass. It is then passed to each BatchBranch call.
        var animated = _pumpBeams.Select(p => p.Node)
            .Concat(_windingWheels.Select(w => w.Node))
            .ToHashSet();
        foreach (var root in _cityRoots)
        {
            StaticMeshBatcher.BatchBranch(root, animated);
        }
        // Recounts standalone factories with the same predicate as the loop above, so the logged
        // number matches what was drawn.
        GD.Print($"Rendered {cities.Count} cities and {world.Factories.Count(factory => FactoryInvestmentService.IsVisible(state, factory, currentYear) && (!hideUnopenedSites || FactoryInvestmentService.IsOpen(state, factory, currentYear)) && !cityLocations.Contains(factory.Location))} standalone factories.");
    }

    /// <summary>
    /// Places the root at the hex centre on the terrain and the structure at a planner-chosen
    /// offset. The structure's height is resampled at that offset, relative to the root.
    /// </summary>
    private void RenderStandaloneFactory(World.World world, Factory factory, int currentYear, TerrainHeightSampler terrainHeightSampler, GameState? state)
    {
        var centre = HexGeometry.Centre(factory.Location);
        centre.Y = terrainHeightSampler.GetHeight(centre) + GroundHeight;
        var root = new Node3D
        {
            Name = "Factory_" + SanitiseName(factory.Name),
            Position = centre
        };
        AddChild(root);
        _cityRoots.Add(root);

        var site = StructureSitePlanner.GetTrackClearSiteOffset(world, factory.Location);
        // Converts the sampled height to a height relative to the root. For example, if the centre
        // terrain is 1.0, centre.Y is 0.945; if the site terrain is 1.2, site.Y is 1.2 − 0.945 −
        // 0.055 = 0.2, so the site's world Y is 1.145, which is 1.2 plus GroundHeight.
        site.Y = terrainHeightSampler.GetHeight(centre + site) - centre.Y + GroundHeight;
        var structureRoot = new Node3D
        {
            Name = "FactorySite",
            Position = site
        };
        root.AddChild(structureRoot);
        bool open = FactoryInvestmentService.IsOpen(state, factory, currentYear);
        if (open)
        {
            // Smoke appears only while the factory reports that production is running.
            RenderIndustrial(structureRoot, factory.IsProductionRunning);
        }
        else
        {
            RenderPlannedFactory(structureRoot);
        }

        // Builds a throwaway City just for the label. Its Industrial role gives the gold colour
        // and the fixed LabelHeight. A closed factory's label gets a second line with its
        // availability text.
        var labelCity = new City(
            open
                ? GameLocalization.DomainText(factory.Name)
                : GameLocalization.DomainText(factory.Name) + "\n" + FactoryInvestmentService.GetAvailabilityText(state, factory),
            factory.Location,
            0)
        {
            Role = EconomicRole.Industrial
        };
        AddCityLabel(root, labelCity);
    }

    /// <summary>
    /// Draws a wireframe shed over a dark pad: a thin slab, a footprint rectangle, four corner
    /// posts, a top frame, and a ridge with rafters. Every part except the pad uses the blueprint
    /// material.
    /// </summary>
    private void RenderPlannedFactory(Node3D root)
    {
        var blueprint = new Node3D
        {
            Name = "FactoryBlueprint",
            Position = Vector3.Up * BlueprintGroundClearance
        };
        root.AddChild(blueprint);

        AddGroundPad(blueprint, 0.42f, new Color("#173643"));
        AddBuilding(blueprint, Vector3.Zero, new Vector3(0.44f, 0.035f, 0.30f), _blueprintMaterial!, "FactoryBlueprintFoundation");

        var footprint = new[]
        {
            new Vector3(-0.19f, 0.045f, -0.12f),
            new Vector3(0.19f, 0.045f, -0.12f),
            new Vector3(0.19f, 0.045f, 0.12f),
            new Vector3(-0.19f, 0.045f, 0.12f)
        };
        // The (i + 1) % Length step closes the loop: four corners give four edges, and the last
        // edge joins corner 3 back to corner 0.
        for (int i = 0; i < footprint.Length; i++)
        {
            AddBeam(blueprint, "BlueprintFootprint", footprint[i], footprint[(i + 1) % footprint.Length], 0.018f, _blueprintMaterial!);
        }

        foreach (float x in new[] { -0.19f, 0.19f })
        {
            foreach (float z in new[] { -0.12f, 0.12f })
            {
                // Posts run from the slab top at 0.035 up to the frame height of 0.31.
                AddBeam(blueprint, "ConstructionPost", new Vector3(x, 0.035f, z), new Vector3(x, 0.31f, z), 0.018f, _blueprintMaterial!);
            }
        }

        var frame = footprint.Select(corner => new Vector3(corner.X, 0.31f, corner.Z)).ToArray();
        for (int i = 0; i < frame.Length; i++)
        {
            AddBeam(blueprint, "BlueprintFrame", frame[i], frame[(i + 1) % frame.Length], 0.018f, _blueprintMaterial!);
        }

        // The ridge runs along X at z = 0, 0.10 above the frame. The rafters below join each front
        // and back corner to the ridge ends, forming a gable at each X end.
        var ridgeStart = new Vector3(-0.19f, 0.41f, 0f);
        var ridgeEnd = new Vector3(0.19f, 0.41f, 0f);
        AddBeam(blueprint, "BlueprintRoofRidge", ridgeStart, ridgeEnd, 0.018f, _blueprintMaterial!);
        foreach (float x in new[] { -0.19f, 0.19f })
        {
            AddBeam(blueprint, "BlueprintRafter", new Vector3(x, 0.31f, -0.12f), new Vector3(x, 0.41f, 0f), 0.018f, _blueprintMaterial!);
            AddBeam(blueprint, "BlueprintRafter", new Vector3(x, 0.31f, 0.12f), new Vector3(x, 0.41f, 0f), 0.018f, _blueprintMaterial!);
        }
    }

    private void RenderCity(World.World world, City city, int currentYear, TerrainHeightSampler terrainHeightSampler, bool hasStation, GameState? state)
    {
        var centre = HexGeometry.Centre(city.Location);
        centre.Y = terrainHeightSampler.GetHeight(centre) + GroundHeight;
        var root = new Node3D
        {
            Name = "City_" + SanitiseName(city.Name),
            Position = centre
        };
        AddChild(root);
        _cityRoots.Add(root);

        // The track, bridge and tunnel checks run only for City-role sites. For every other role,
        // avoidTrack therefore reduces to hasStation.
        bool hasVisibleTrack = city.Role == EconomicRole.City && StructureSitePlanner.HasVisibleTrack(world, city.Location);
        bool hasBridgeApproach = city.Role == EconomicRole.City && StructureSitePlanner.HasRenderedBridgeApproach(world, city.Location);
        bool hasTunnelApproach = city.Role == EconomicRole.City && StructureSitePlanner.HasRenderedTunnelApproach(world, city.Location);
        bool avoidTrack = hasVisibleTrack || hasBridgeApproach || hasTunnelApproach || hasStation;
        // Only a City-role settlement with no nearby track, approach or station stays at the hex
        // centre. Every other site takes the planner's economic-site offset.
        var ordinaryCentre = city.Role == EconomicRole.City && !avoidTrack;
        var economicSite = ordinaryCentre ? Vector3.Zero : StructureSitePlanner.GetEconomicSiteOffset(world, city);
        // Uses the same root-relative height conversion as the standalone factory path.
        economicSite.Y = terrainHeightSampler.GetHeight(centre + economicSite) - centre.Y + GroundHeight;
        if (city.Role == EconomicRole.City)
        {
            economicSite.Y += SettlementGroundInset;
        }

        var economicSiteRoot = new Node3D
        {
            Name = "EconomicSite",
            Position = economicSite
        };
        root.AddChild(economicSiteRoot);

        // Uses the first factory on this hex, if any. A hex with no factory counts as open.
        var factory = world.Factories.FirstOrDefault(candidate => candidate.Location == city.Location);
        bool open = factory is null || FactoryInvestmentService.IsOpen(state, factory, currentYear);
        // A closed factory takes precedence over the city's role and shows a blueprint instead.
        if (factory is not null && !open)
        {
            RenderPlannedFactory(economicSiteRoot);
        }
        else
        {
            switch (city.Role)
            {
                case EconomicRole.City:
                    RenderSettlement(economicSiteRoot, city, world, terrainHeightSampler, economicSite, avoidTrack);
                    break;
                case EconomicRole.Industrial:
                    // When no factory is present, production defaults to running, so smoke is
                    // drawn.
                    if (open) RenderIndustrial(economicSiteRoot, factory?.IsProductionRunning ?? true);
                    else RenderPlannedFactory(economicSiteRoot);
                    break;
                case EconomicRole.Coalfield:
                    RenderCoalfield(economicSiteRoot);
                    break;
                case EconomicRole.Oilfield:
                    RenderOilfield(economicSiteRoot);
                    break;
                case EconomicRole.Port:
                    RenderPort(economicSiteRoot);
                    break;
                case EconomicRole.Agriculture:
                    RenderAgriculture(economicSiteRoot);
                    break;
                case EconomicRole.Steelworks:
                    RenderSteelworks(economicSiteRoot);
                    break;
                // Any other role is drawn as a settlement.
                default:
                    RenderSettlement(economicSiteRoot, city, world, terrainHeightSampler, economicSite, avoidTrack);
                    break;
            }
        }
        // Keeps the original city for the label unless a closed factory is present. In that case
        // the label gets the availability line.
        City levelLabel = factory is not null && !open
            ? new City(GameLocalization.DomainText(city.Name) + "\n" + FactoryInvestmentService.GetAvailabilityText(state, factory), city.Location, city.Population)
            {
                Role = city.Role
            }
            : city;
        // Compares against state.CurrentYear, not the currentYear argument. With no state, any
        // positive AvailableFromYear adds the opening-year line. This replaces any label chosen
        // above.
        if (city.AvailableFromYear > 0 && (state is null || state.CurrentYear < city.AvailableFromYear))
        {
            levelLabel = new City(
                GameLocalization.DomainText(city.Name) + "\n" + GameLocalization.Format("FACTORIES_OPENS_YEAR", city.AvailableFromYear),
                city.Location,
                city.Population)
            {
                Role = city.Role
            };
        }

        // The label is attached to the root, not the economic site, so it stays over the hex
        // centre.
        AddCityLabel(root, levelLabel);
    }

    /// <summary>
    /// Layers = 2u puts the label on render layer 2 only. FixedSize is false, so its on-screen size
    /// comes from the scale that UpdateLabelZoom sets, and Billboard keeps it facing the camera.
    /// The name passes through DomainText here.
    /// </summary>
    private void AddCityLabel(Node3D parent, City city)
    {
        var label = new Label3D
        {
            Name = "CityLabel",
            Text = GameLocalization.DomainText(city.Name),
            Position = new Vector3(0f, GetCityLabelHeight(city), 0f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FixedSize = false,
            FontSize = 48,
            PixelSize = 0.010f,
            Layers = 2u,
            Modulate = GetRoleLabelColour(city.Role),
            OutlineModulate = new Color("#171D21"),
            OutlineSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        parent.AddChild(label);
        _labels.Add(label);
        // Resets the cache so the next UpdateLabelZoom call sizes the new label even when the
        // camera size has not changed.
        _lastLabelCameraSize = float.NaN;
        _labelBaseHeights[label] = label.Position.Y;
    }

    /// <summary>
    /// Does nothing for a repeated camera size. Otherwise it rescales every live label by a damped
    /// power of the zoom ratio and raises it if needed to keep the text above the ground.
    /// </summary>
    public void UpdateLabelZoom(float cameraSize)
    {
        if (_lastLabelCameraSize == cameraSize)
        {
            return;
        }

        _lastLabelCameraSize = cameraSize;
        foreach (var label in _labels)
        {
            if (!GodotObject.IsInstanceValid(label))
            {
                continue;
            }

            label.Visible = _labelsVisible;
            float zoomDelta = cameraSize / ReferenceCameraSize;
            // The 0.78 exponent grows scale more slowly than zoom. At size 50 the ratio is 2 and
            // the scale is 0.74·2^0.78 ≈ 1.27. At size 10 the raw value is about 0.36, which the
            // clamp lifts to 0.48.
            float dampedScale = ReferenceLabelScale * Mathf.Pow(zoomDelta, 0.78f);
            label.Scale = Vector3.One * Mathf.Clamp(dampedScale, MinimumLabelScale, MaximumLabelScale);

            float lowerReach = label.Scale.Y;
            int lineCount = 1 + label.Text.Count(character => character == '\n');
            // Half the world-space text height, including every line of a multi-line label. One
            // line at scale 1.27 gives 48·0.010·1.27·0.5 ≈ 0.305.
            float textHalfHeight = label.FontSize * label.PixelSize * lowerReach * lineCount * 0.5f;
            float outline = label.OutlineSize * label.PixelSize * lowerReach;
            float baseHeight = _labelBaseHeights.GetValueOrDefault(label, LabelHeight);
            var position = label.Position;
            // Raises the label only when its scaled half-height plus outline plus clearance
            // exceeds its base. One line at scale 1.27 needs 0.305 + 0.127 + 0.12 ≈ 0.55, so a
            // base of 0.72 stays. Two lines at scale 3 need about 1.86, so the label is raised to
            // 1.86.
            position.Y = Mathf.Max(baseHeight, textHalfHeight + outline + LabelGroundClearance);
            label.Position = position;
        }
    }

    /// <summary>
    /// Applies immediately to live labels and stores the flag for later zoom updates.
    /// </summary>
    public void SetLabelsVisible(bool visible)
    {
        _labelsVisible = visible;
        foreach (var label in _labels)
        {
            if (GodotObject.IsInstanceValid(label)) label.Visible = visible;
        }
    }

    /// <summary>
    /// City-role and unknown roles share the pale default colour.
    /// </summary>
    private static Color GetRoleLabelColour(EconomicRole role) => role switch
    {
        EconomicRole.Industrial => new Color("#E0B85A"),
        EconomicRole.Coalfield => new Color("#C4C9CC"),
        EconomicRole.Oilfield => new Color("#C09BDD"),
        EconomicRole.Port => new Color("#73CADF"),
        EconomicRole.Agriculture => new Color("#AFCE76"),
        EconomicRole.Steelworks => new Color("#9FB9C7"),
        _ => new Color("#F1EBDD")
    };

    /// <summary>
    /// City-role labels rise with population. Up to 15 gives 0.72, 57.5 gives 0.97, and 100 or more
    /// gives the maximum of 1.22.
    /// </summary>
    private static float GetCityLabelHeight(City city)
    {
        if (city.Role != EconomicRole.City)
        {
            return LabelHeight;
        }

        float growth = Mathf.Clamp((city.Population - 15f) / 85f, 0f, 1f);
        return LabelHeight + growth * 0.50f;
    }

    private void RenderSettlement(Node3D root, City city, World.World world, TerrainHeightSampler terrainHeightSampler, Vector3 siteOffset, bool avoidTrack)
    {
        // Population maps to tiers 0 to 5. House and townhouse counts come from the tier, and only
        // tier 5 adds extra with metropolisGrowth.
        int tier = GetSettlementGrowthTier(city.Population);
        // Zero up to population 65, one from 100. For example, population 80 gives about 0.43,
        // hence 16 + round(3.43) = 19 houses and 10 + round(2.57) = 13 townhouses.
        float metropolisGrowth = Mathf.Clamp((city.Population - 65f) / 35f, 0f, 1f);
        int houseCount = tier switch
        {
            0 => 3,
            1 => 5,
            2 => 8,
            3 => 11,
            4 => 14,
            _ => 16 + Mathf.RoundToInt(metropolisGrowth * 8f)
        };
        // In every tier this count is at most houseCount, so the first townhouseCount plots are
        // urban and the rest are houses.
        int townhouseCount = tier switch
        {
            <= 1 => 0,
            2 => 2,
            3 => 4,
            4 => 7,
            _ => 10 + Mathf.RoundToInt(metropolisGrowth * 6f)
        };
        // Near track or a station, houses stay within 0.34 of the site, or 0.38 at tier 5.
        // Elsewhere the limit is 0.48, or 0.55 at tier 5.
        float maximumHouseRadius = avoidTrack ? (tier >= 5 ? 0.38f : 0.34f) : (tier >= 5 ? 0.55f : 0.48f);
        // Seeded from the city's Id and hex coordinates, so repeated renders give the same layout.
        // HashCode.Combine is seeded per process, so the layout can differ between program runs.
        var random = new System.Random(HashCode.Combine(city.Id, city.Location.Q, city.Location.R));
        // The origin starts occupied, so houses keep their distance from the civic landmark built
        // there.
        var occupiedPositions = new List<Vector3> { Vector3.Zero };
        for (int i = 0; i < houseCount; i++)
        {
            Vector3 position = FindHousePosition(random, world, city.Location, siteOffset, avoidTrack, maximumHouseRadius, occupiedPositions);
            // Stores the flat candidate with Y = 0, so spacing between houses is measured
            // horizontally.
            occupiedPositions.Add(position);
            var terrainPosition = position;
            // Converts the plot to a world point through the root's global transform, samples the
            // terrain there, then makes the height root-relative. This depends on the root already
            // being in the tree.
            terrainPosition.Y = terrainHeightSampler.GetHeight(root.GlobalPosition + root.Basis * position) - root.GlobalPosition.Y + GroundHeight;
            // Each house draws a scale from 0.75 to 1.10 and a yaw. The order of random draws is
            // fixed, so changing any draw shifts every later plot.
            float scale = 0.75f + (float)random.NextDouble() * 0.35f;
            float rotation = (float)random.NextDouble() * Mathf.Tau;
            if (i < townhouseCount)
            {
                AddUrbanBuilding(root, terrainPosition, rotation, tier, metropolisGrowth, scale, i);
            }
            else
            {
                AddHouse(root, terrainPosition, scale, rotation);
            }
        }
        // Built last, at the site origin that the occupied list kept clear.
        AddCivicLandmark(root, tier, metropolisGrowth);
    }

    private static int GetSettlementGrowthTier(int population) => population switch
    {
        <= 5 => 0,
        <= 12 => 1,
        <= 24 => 2,
        <= 40 => 3,
        <= 65 => 4,
        _ => 5
    };

    /// <summary>
    /// Tries up to 48 random points in a ring from 0.13 to maximumRadius. It returns the first
    /// point at least 0.115 from every occupied point and, when avoiding approaches, at least 0.44
    /// from the track by the planner's clearance. Otherwise it returns the candidate whose smaller
    /// clearance was the largest, so a crowded site still gets a plot, possibly nearer than those
    /// limits.
    /// </summary>
    private static Vector3 FindHousePosition(System.Random random, World.World world, HexCoordinate coordinate, Vector3 siteOffset, bool avoidApproaches, float maximumRadius, IReadOnlyCollection<Vector3> occupiedPositions)
    {
        Vector3 fallback = Vector3.Zero;
        float fallbackClearance = float.NegativeInfinity;
        for (int attempt = 0; attempt < 48; attempt++)
        {
            float angle = (float)random.NextDouble() * Mathf.Tau;
            // The square root spreads candidates evenly by area rather than bunching them near the
            // inner radius.
            float radius = 0.13f + Mathf.Sqrt((float)random.NextDouble()) * (maximumRadius - 0.13f);
            var candidate = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            // DefaultIfEmpty guards against an empty list. RenderSettlement always passes at least
            // the origin.
            float centreClearance = occupiedPositions.Select(position => position.DistanceTo(candidate)).DefaultIfEmpty(float.PositiveInfinity).Min();
            float trackClearance = avoidApproaches
                ? StructureSitePlanner.GetSiteClearance(world, coordinate, siteOffset + candidate)
                : float.PositiveInfinity;
            float clearance = Math.Min(centreClearance, trackClearance);
            if (clearance > fallbackClearance)
            {
                fallbackClearance = clearance;
                fallback = candidate;
            }

            if (centreClearance >= 0.115f && (!avoidApproaches || trackClearance >= 0.44f))
            {
                return candidate;
            }
        }

        return fallback;
    }


    /// <summary>
    /// Draws a shed with a gabled metal roof, a loading door and a chimney with a rim. Pale,
    /// prominent steam is added only while production runs.
    /// </summary>
    private void RenderIndustrial(Node3D root, bool productionRunning = true)
    {
        AddBuilding(root, new Vector3(-0.12f, 0.00f, 0.00f), new Vector3(0.48f, 0.20f, 0.30f), _industrialMaterial!, "FactoryShed");
        AddGabledRoof(root, new Vector3(-0.12f, 0f, 0f), new Vector3(0.50f, 0.20f, 0.32f), _metalMaterial!, _industrialMaterial!);
        // AddLoadingDoor treats this as the door's centre. z = −0.156 sits just in front of the
        // shed's front face at −0.15.
        AddLoadingDoor(root, new Vector3(-0.12f, 0.075f, -0.156f), 0.15f, 0.13f);
        AddChimney(root, new Vector3(0.20f, 0f, 0.04f), 0.42f);
        AddChimneyRim(root, new Vector3(0.20f, 0.42f, 0.04f));
        if (productionRunning)
        {
            AddFactorySmoke(root, new Vector3(0.20f, 0.48f, 0.04f), false, 14, true);
        }
    }

    /// <summary>
    /// A colliery: dark pad, two coal heaps, an engine house with a smoking chimney, and a
    /// headframe whose wheel AddWheel registers for animation.
    /// </summary>
    private void RenderCoalfield(Node3D root)
    {
        AddGroundPad(root, 0.47f, new Color("#403A32"));
        AddRockPile(root, new Vector3(-0.15f, 0f, 0.02f), new Vector3(0.34f, 0.18f, 0.30f), _coalMaterial!, "CoalPile");
        AddRockPile(root, new Vector3(0.20f, 0f, -0.08f), new Vector3(0.24f, 0.14f, 0.22f), _coalMaterial!, "CoalPile");
        AddBuilding(root, new Vector3(-0.25f, 0f, -0.18f), new Vector3(0.22f, 0.13f, 0.16f), _brickMaterial!, "CollieryEngineHouse");
        AddGabledRoof(root, new Vector3(-0.25f, 0f, -0.18f), new Vector3(0.24f, 0.13f, 0.18f), _roofMaterial!, _brickMaterial!);
        AddChimney(root, new Vector3(-0.31f, 0f, -0.18f), 0.31f);
        AddFactorySmoke(root, new Vector3(-0.31f, 0.34f, -0.18f), true, 4);
        AddHeadframe(root, new Vector3(0.12f, 0f, 0.16f));
    }

    /// <summary>
    /// Two storage tanks and a derrick. AddOilDerrick registers its pump beam for rocking.
    /// </summary>
    private void RenderOilfield(Node3D root)
    {
        AddTank(root, new Vector3(-0.18f, 0f, 0f), 0.16f, _oilMaterial!);
        AddTank(root, new Vector3(0.18f, 0f, 0.04f), 0.13f, _oilMaterial!);
        AddOilDerrick(root, new Vector3(0f, 0f, -0.22f));
    }

    /// <summary>
    /// A warehouse with a metal roof, a pad, two crates and a static crane.
    /// </summary>
    private void RenderPort(Node3D root)
    {
        AddBuilding(root, new Vector3(-0.14f, 0f, 0f), new Vector3(0.42f, 0.18f, 0.24f), _portMaterial!, "PortWarehouse");
        AddGabledRoof(root, new Vector3(-0.14f, 0f, 0f), new Vector3(0.44f, 0.18f, 0.26f), _metalMaterial!, _portMaterial!);
        AddGroundPad(root, 0.46f, new Color("#4B5D63"));
        AddCargoCrates(root);
        AddCrane(root, new Vector3(0.22f, 0f, 0.02f));
    }

    /// <summary>
    /// A barn with a storage tank and a smaller farmhouse, all using the roof material.
    /// </summary>
    private void RenderAgriculture(Node3D root)
    {
        AddBuilding(root, new Vector3(-0.12f, 0f, 0f), new Vector3(0.34f, 0.18f, 0.24f), _agricultureMaterial!, "Barn");
        AddGabledRoof(root, new Vector3(-0.12f, 0f, 0f), new Vector3(0.36f, 0.18f, 0.26f), _roofMaterial!, _agricultureMaterial!);
        AddTank(root, new Vector3(0.20f, 0f, 0.04f), 0.12f, _agricultureMaterial!);
        AddBuilding(root, new Vector3(0.00f, 0f, -0.24f), new Vector3(0.26f, 0.12f, 0.18f), _residentialMaterial!, "Farmhouse");
        AddGabledRoof(root, new Vector3(0.00f, 0f, -0.24f), new Vector3(0.28f, 0.12f, 0.20f), _roofMaterial!, _residentialMaterial!);
    }

    /// <summary>
    /// A shed plus a blast furnace and two chimneys, each with dark smoke.
    /// </summary>
    private void RenderSteelworks(Node3D root)
    {
        AddBuilding(root, new Vector3(-0.10f, 0f, 0f), new Vector3(0.52f, 0.22f, 0.32f), _steelMaterial!, "SteelworksShed");
        AddGabledRoof(root, new Vector3(-0.10f, 0f, 0f), new Vector3(0.54f, 0.22f, 0.34f), _metalMaterial!, _steelMaterial!);
        AddFurnace(root, new Vector3(0.18f, 0f, -0.05f));
        AddChimney(root, new Vector3(0.22f, 0f, 0.12f), 0.48f);
        AddChimney(root, new Vector3(0.14f, 0f, -0.14f), 0.38f);
        AddFactorySmoke(root, new Vector3(0.22f, 0.53f, 0.12f), true, 7);
        AddFactorySmoke(root, new Vector3(0.14f, 0.43f, -0.14f), true, 5);
        AddLoadingDoor(root, new Vector3(-0.10f, 0.08f, -0.166f), 0.16f, 0.14f);
    }

    /// <summary>
    /// The plot node carries the position and yaw, so the body, roof and facade are built around
    /// the origin and turn together. The roof is 0.02 wider and deeper than the body, giving
    /// overhangs.
    /// </summary>
    private void AddHouse(Node3D parent, Vector3 position, float scale, float rotation)
    {
        var house = new Node3D
        {
            Name = "HousePlot",
            Position = position,
            Rotation = new Vector3(0f, rotation, 0f)
        };
        parent.AddChild(house);
        AddBuilding(house, Vector3.Zero, new Vector3(0.16f, 0.16f, 0.14f) * scale, _residentialMaterial!, "House");
        AddGabledRoof(house, Vector3.Zero, new Vector3(0.18f, 0.16f, 0.16f) * scale, _roofMaterial!, _residentialMaterial!);
        AddResidentialFacade(house, new Vector3(0.16f, 0.16f, 0.14f) * scale, 1, false);
    }

    /// <summary>
    /// Width, depth and a height factor cycle with index modulo 3, 2 and 4, so neighbouring plots
    /// differ. For example, tier 3, growth 0, index 5 gives width 0.22·scale, depth 0.155·scale and
    /// height 0.334·0.95 ≈ 0.317. The height does not use scale.
    /// </summary>
    private void AddUrbanBuilding(Node3D parent, Vector3 position, float rotation, int tier, float metropolisGrowth, float scale, int index)
    {
        var building = new Node3D
        {
            Name = "UrbanPlot",
            Position = position,
            Rotation = new Vector3(0f, rotation, 0f)
        };
        parent.AddChild(building);
        float width = (0.17f + (index % 3) * 0.025f) * scale;
        float depth = (0.13f + (index % 2) * 0.025f) * scale;
        float height = (0.19f + tier * 0.048f + metropolisGrowth * 0.10f) * (0.88f + (index % 4) * 0.07f);
        var size = new Vector3(width, height, depth);
        // Walls cycle through brick, render and stone by index. Roofs alternate slate and tile,
        // and the door side alternates too.
        var material = index % 3 == 0 ? _brickMaterial! : index % 3 == 1 ? _residentialMaterial! : _stoneMaterial!;
        AddBuilding(building, Vector3.Zero, size, material, "TownHouse");
        AddGabledRoof(building, Vector3.Zero, size + new Vector3(0.025f, 0f, 0.025f), index % 2 == 0 ? _slateMaterial! : _roofMaterial!, material);
        // Storeys come from the height in steps of 0.14, clamped to 1–3. The 0.317 example gives
        // round(2.27) = 2.
        AddResidentialFacade(building, size, Math.Clamp(Mathf.RoundToInt(height / 0.14f), 1, 3), index % 2 != 0);
    }

    private void AddResidentialFacade(Node3D parent, Vector3 buildingSize, int storeys, bool doorOnRight)
        => AddResidentialFacade(parent, Vector3.Zero, buildingSize, storeys, doorOnRight);

    /// <summary>
    /// Places a door and front windows on the −Z face and side windows on both X faces, all
    /// relative to buildingPosition.
    /// </summary>
    private void AddResidentialFacade(Node3D parent, Vector3 buildingPosition, Vector3 buildingSize, int storeys, bool doorOnRight)
    {
        float doorWidth = Mathf.Clamp(buildingSize.X * 0.23f, 0.027f, 0.043f);
        float doorHeight = Mathf.Clamp(buildingSize.Y * 0.50f, 0.058f, 0.090f);
        // Panels sit 0.004 out from the wall, and windows 0.001 further, so their faces are not
        // coplanar with the box.
        float frontZ = -buildingSize.Z * 0.5f - 0.004f;
        float doorX = buildingSize.X * (doorOnRight ? 0.24f : -0.24f);
        AddFacadePanel(parent, "HouseDoor", buildingPosition + new Vector3(doorX, doorHeight * 0.5f, frontZ), new Vector3(doorWidth, doorHeight, 0.008f), _houseDoorMaterial!);

        float windowWidth = Mathf.Clamp(buildingSize.X * 0.22f, 0.025f, 0.041f);
        float windowHeight = Mathf.Clamp(buildingSize.Y * 0.20f, 0.024f, 0.040f);
        for (int storey = 0; storey < storeys; storey++)
        {
            // A single storey gets windows at 61% of the wall height. More storeys are spread
            // evenly from 34% to 82%; for three storeys that is 0.34, 0.58 and 0.82.
            float height = storeys == 1 ? buildingSize.Y * 0.61f : buildingSize.Y * (0.34f + storey * 0.48f / (storeys - 1));
            float[] xSigns = new[] { -1f, 1f };
            foreach (float sign in xSigns)
            {
                float x = sign * buildingSize.X * 0.24f;
                // The door and front windows both use x = ±0.24·width, so the ground-floor window
                // on the door's side always overlaps the door and is skipped, while the other
                // ground window remains.
                if (storey == 0 && Mathf.Abs(x - doorX) < doorWidth) continue;
                AddFacadePanel(parent, "HouseWindow", buildingPosition + new Vector3(x, height, frontZ - 0.001f), new Vector3(windowWidth, windowHeight, 0.008f), _houseWindowMaterial!);
            }

            // Side windows span 30% of the building depth, clamped to 0.027–0.043.
            float gableInset = Mathf.Clamp(buildingSize.Z * 0.30f, 0.027f, 0.043f);
            foreach (float sign in new[] { -1f, 1f })
            {
                AddFacadePanel(parent, "HouseSideWindow", buildingPosition + new Vector3(sign * (buildingSize.X * 0.5f + 0.004f), height, 0f), new Vector3(0.008f, windowHeight, gableInset), _houseWindowMaterial!);
            }
        }

    }

    /// <summary>
    /// Unlike AddBuilding, the position is the panel's centre. Panels cast no shadow.
    /// </summary>
    private static void AddFacadePanel(Node3D parent, string name, Vector3 position, Vector3 size, Material material)
    {
        var mesh = new MeshInstance3D { Name = name, Mesh = new BoxMesh { Size = size }, Position = position, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        mesh.SetSurfaceOverrideMaterial(0, material);
        parent.AddChild(mesh);
    }

    /// <summary>
    /// Grows with tier: tier 5 adds brick wings, tier 2 and up adds a stone tower on the main body,
    /// and tier 4 and up adds a spire.
    /// </summary>
    private void AddCivicLandmark(Node3D parent, int tier, float metropolisGrowth)
    {
        float height = 0.27f + tier * 0.045f + metropolisGrowth * 0.08f;
        var size = new Vector3(0.21f + tier * 0.012f, height, 0.19f + tier * 0.010f);
        AddBuilding(parent, Vector3.Zero, size, tier >= 3 ? _stoneMaterial! : _residentialMaterial!, "CivicBuilding");
        AddGabledRoof(parent, Vector3.Zero, size + new Vector3(0.025f, 0f, 0.025f), tier >= 3 ? _slateMaterial! : _roofMaterial!, tier >= 3 ? _stoneMaterial! : _residentialMaterial!);
        // Storeys come from the height in steps of 0.15. Tier 0 gives height 0.27 and round(1.8) =
        // 2 storeys.
        AddResidentialFacade(parent, size, Math.Clamp(Mathf.RoundToInt(height / 0.15f), 1, 3), false);
        // Civic wings flanking the main building
        if (tier >= 5)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                var wingPosition = new Vector3(side * 0.18f, 0f, 0f);
                var wingSize = new Vector3(0.14f, 0.30f + metropolisGrowth * 0.10f, 0.16f);
                AddBuilding(parent, wingPosition, wingSize, _brickMaterial!, "CivicWing");
                AddGabledRoof(parent, wingPosition, wingSize + new Vector3(0.018f, 0f, 0.018f), _slateMaterial!, _brickMaterial!);
                AddResidentialFacade(parent, wingPosition, wingSize, Math.Clamp(Mathf.RoundToInt(wingSize.Y / 0.15f), 1, 3), side > 0f);
            }
        }
        if (tier < 2)
        {
            return;
        }

        var towerSize = new Vector3(0.095f, 0.13f + tier * 0.03f + metropolisGrowth * 0.08f, 0.095f);
        // The tower's base sits at the main body's eave height.
        var towerPosition = new Vector3(0f, height, 0f);
        AddBuilding(parent, towerPosition, towerSize, _stoneMaterial!, "CivicTower");
        AddGabledRoof(parent, towerPosition, towerSize + new Vector3(0.018f, 0f, 0.018f), _slateMaterial!, _stoneMaterial!);
        if (tier < 4)
        {
            return;
        }

        // 0.15 at tier 4 with no growth, up to 0.28 at tier 5 with full growth. The cone is
        // centred so its base sits 0.035 above the tower top.
        float spireHeight = 0.15f + (tier - 4) * 0.05f + metropolisGrowth * 0.08f;
        var spire = new MeshInstance3D
        {
            Name = "CivicSpire",
            Mesh = new CylinderMesh { TopRadius = 0f, BottomRadius = 0.062f, Height = spireHeight, RadialSegments = 8 },
            Position = new Vector3(0f, height + towerSize.Y + spireHeight * 0.5f + 0.035f, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        spire.SetSurfaceOverrideMaterial(0, _slateMaterial!);
        parent.AddChild(spire);
    }

    /// <summary>
    /// The position is the box's base. The mesh is lifted by half its height so its bottom rests on
    /// position.Y.
    /// </summary>
    private void AddBuilding(Node3D parent, Vector3 position, Vector3 size, Material material, string name)
    {
        var mesh = new MeshInstance3D
        {
            Name = name,
            Mesh = new BoxMesh { Size = size },
            Position = position + Vector3.Up * (size.Y * 0.5f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        mesh.SetSurfaceOverrideMaterial(0, material);
        parent.AddChild(mesh);
    }

    /// <summary>
    /// Builds two pitched slabs meeting along a ridge parallel to X, plus triangles that fill both
    /// gable ends. For depth 0.16, the rise is max(0.055, 0.045) = 0.055, the half-span 0.0832, the
    /// slope length ≈ 0.0997 and the pitch ≈ 33.5°.
    /// </summary>
    private void AddGabledRoof(Node3D parent, Vector3 position, Vector3 buildingSize, Material roofMaterial, Material gableMaterial)
    {
        float rise = Mathf.Max(0.055f, buildingSize.Z * 0.28f);
        float slopeLength = Mathf.Sqrt(Mathf.Pow(buildingSize.Z * 0.52f, 2f) + Mathf.Pow(rise, 2f));
        float slopeAngle = Mathf.Atan2(rise, buildingSize.Z * 0.52f);
        for (int side = -1; side <= 1; side += 2)
        {
            var roof = new MeshInstance3D
            {
                Name = "PitchedRoof",
                Mesh = new BoxMesh { Size = new Vector3(buildingSize.X + 0.035f, 0.025f, slopeLength) },
                Position = position + new Vector3(0f, buildingSize.Y + rise * 0.52f, side * buildingSize.Z * 0.255f),
                Rotation = new Vector3(side * slopeAngle, 0f, 0f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.On
            };
            roof.SetSurfaceOverrideMaterial(0, roofMaterial);
            parent.AddChild(roof);
        }

        // Gable triangles are inset 0.012 inside the wall edges, never less than a 0.01 half-size.
        float halfWidth = Mathf.Max(0.01f, buildingSize.X * 0.5f - 0.012f);
        float halfDepth = Mathf.Max(0.01f, buildingSize.Z * 0.5f - 0.012f);
        float eaveHeight = buildingSize.Y;
        float ridgeHeight = buildingSize.Y + rise;
        // One SurfaceTool mesh holds both gable triangles, so they share a single material
        // override.
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        AddGableTriangle(tool, position, -halfWidth, halfDepth, eaveHeight, ridgeHeight, Vector3.Left);
        AddGableTriangle(tool, position, halfWidth, halfDepth, eaveHeight, ridgeHeight, Vector3.Right);
        var gable = new MeshInstance3D
        {
            Name = "RoofGableInfill",
            Mesh = tool.Commit(),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        gable.SetSurfaceOverrideMaterial(0, gableMaterial);
        parent.AddChild(gable);
    }

    /// <summary>
    /// Builds one triangle at X = x from the two eave corners and the ridge point. SetNormal
    /// applies to the vertices added after it. The vertex order is swapped for the left-facing
    /// triangle so both triangles face away from the building.
    /// </summary>
    private static void AddGableTriangle(SurfaceTool tool, Vector3 origin, float x, float halfDepth, float eaveHeight, float ridgeHeight, Vector3 normal)
    {
        var a = origin + new Vector3(x, eaveHeight, -halfDepth);
        var b = origin + new Vector3(x, ridgeHeight, 0f);
        var c = origin + new Vector3(x, eaveHeight, halfDepth);
        tool.SetNormal(normal);
        if (normal.X < 0f)
        {
            tool.AddVertex(a);
            tool.AddVertex(c);
            tool.AddVertex(b);
        }
        else
        {
            tool.AddVertex(a);
            tool.AddVertex(b);
            tool.AddVertex(c);
        }
    }

    private void AddLoadingDoor(Node3D parent, Vector3 position, float width, float height)
    {
        // Shifts the given centre down by half the height, because AddBuilding then adds the same
        // half back.
        AddBuilding(parent, position - Vector3.Up * (height * 0.5f), new Vector3(width, height, 0.012f), _coalMaterial!, "LoadingDoor");
    }

    /// <summary>
    /// A slightly tapered 0.015-thick disc whose bottom rests at the parent's origin. Each pad gets
    /// its own fully rough material.
    /// </summary>
    private void AddGroundPad(Node3D parent, float radius, Color colour)
    {
        var pad = new MeshInstance3D
        {
            Name = "IndustrialGround",
            Mesh = new CylinderMesh { TopRadius = radius, BottomRadius = radius * 0.94f, Height = 0.015f, RadialSegments = 12 },
            Position = Vector3.Up * 0.0075f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        pad.SetSurfaceOverrideMaterial(0, new StandardMaterial3D { AlbedoColor = colour, Roughness = 1f });
        parent.AddChild(pad);
    }

    private void AddCargoCrates(Node3D parent)
    {
        AddBuilding(parent, new Vector3(0.05f, 0f, -0.22f), new Vector3(0.10f, 0.08f, 0.08f), _timberMaterial!, "CargoCrate");
        AddBuilding(parent, new Vector3(0.16f, 0f, -0.20f), new Vector3(0.09f, 0.06f, 0.07f), _brickMaterial!, "CargoCrate");
    }

    /// <summary>
    /// A frustum-shaped furnace whose base rests at the position, with a pipe sloping down from
    /// near its top toward −X.
    /// </summary>
    private void AddFurnace(Node3D parent, Vector3 position)
    {
        var furnace = new MeshInstance3D
        {
            Name = "BlastFurnace",
            Mesh = new CylinderMesh { TopRadius = 0.075f, BottomRadius = 0.11f, Height = 0.28f, RadialSegments = 10 },
            Position = position + Vector3.Up * 0.14f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        furnace.SetSurfaceOverrideMaterial(0, _metalMaterial!);
        parent.AddChild(furnace);
        AddBeam(parent, "FurnacePipe", position + new Vector3(0f, 0.24f, 0f), position + new Vector3(-0.16f, 0.19f, 0f), 0.025f, _coalMaterial!);
    }

    /// <summary>
    /// The chimney's base rests at the position. Callers place rims and smoke just above position.Y
    /// + height.
    /// </summary>
    private void AddChimney(Node3D parent, Vector3 position, float height)
    {
        var chimney = new MeshInstance3D
        {
            Name = "Chimney",
            Mesh = new CylinderMesh { TopRadius = 0.045f, BottomRadius = 0.060f, Height = height, RadialSegments = 8 },
            Position = position + Vector3.Up * (height * 0.5f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        chimney.SetSurfaceOverrideMaterial(0, _coalMaterial!);
        parent.AddChild(chimney);
    }

    /// <summary>
    /// Dark selects sooty smoke. Otherwise, prominent selects denser mid-grey steam, and anything
    /// else pale thin steam. Prominent also raises speed, size and lifetime.
    /// </summary>
    private static void AddFactorySmoke(Node3D parent, Vector3 position, bool dark, int amount = 6, bool prominent = false)
    {
        var smokeColour = dark
            ? new Color(0.18f, 0.19f, 0.19f, 0.34f)
            : prominent ? new Color(0.56f, 0.58f, 0.56f, 0.50f) : new Color(0.78f, 0.79f, 0.76f, 0.30f);
        // Alpha fades in over the first 16% of a particle's life, then fades out to zero at the
        // end.
        var gradient = new Gradient
        {
            Offsets = new[] { 0f, 0.16f, 1f },
            Colors = new[] { new Color(smokeColour, 0f), smokeColour, new Color(smokeColour, 0f) }
        };
        // Particles scale from 0.55 at birth through 1.0 at mid-life to 1.65 at the end.
        var growth = new Curve { MinValue = 0.45f, MaxValue = 1.8f };
        growth.AddPoint(new Vector2(0f, 0.55f), 0f, 0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
        growth.AddPoint(new Vector2(0.45f, 1f), 0f, 0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
        growth.AddPoint(new Vector2(1f, 1.65f), 0f, 0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
        // The small sideways gravity makes plumes drift slightly along +X and +Z as they rise.
        var process = new ParticleProcessMaterial
        {
            Direction = Vector3.Up,
            Spread = 13f,
            InitialVelocityMin = prominent ? 0.17f : 0.10f,
            InitialVelocityMax = prominent ? 0.30f : 0.19f,
            Gravity = new Vector3(0.025f, 0.018f, 0.010f),
            ScaleMin = prominent ? 0.76f : 0.58f,
            ScaleMax = prominent ? 1.16f : 0.94f,
            ScaleCurve = new CurveTexture { Curve = growth },
            ColorRamp = new GradientTexture1D { Gradient = gradient }
        };
        // VertexColorUseAsAlbedo lets the ramp colour tint the white texture. Billboarding keeps
        // each quad facing the camera.
        var material = new StandardMaterial3D
        {
            AlbedoColor = Colors.White,
            AlbedoTexture = GetFactorySmokeTexture(),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            VertexColorUseAsAlbedo = true,
            NoDepthTest = false
        };
        // Only dark emitters are named FactorySmoke; all others, including the industrial shed's
        // plume, are named WorksSteam. With LocalCoords false, particles already emitted stay in
        // world space.
        var smoke = new GpuParticles3D
        {
            Name = dark ? "FactorySmoke" : "WorksSteam",
            Position = position,
            Amount = amount,
            Lifetime = prominent ? 3.2 : 2.4,
            Randomness = 0.58f,
            Explosiveness = 0f,
            LocalCoords = false,
            ProcessMaterial = process,
            DrawPass1 = new QuadMesh { Size = Vector2.One * (prominent ? 0.18f : 0.13f), Material = material }
        };
        smoke.Emitting = true;
        parent.AddChild(smoke);
    }

    /// <summary>
    /// Returns the cached texture, or builds a 32×32 soft white disc. Pixel centres map to −1..1,
    /// alpha is 1 within radius 0.12 and falls to 0 at radius 1, and the result is squared. For
    /// example, distance 0.56 gives a smoothstep of 0.5, so alpha is 0.25. Corner pixels are fully
    /// transparent.
    /// </summary>
    private static Texture2D GetFactorySmokeTexture()
    {
        if (_smokeTexture is not null) return _smokeTexture;
        var image = Image.CreateEmpty(32, 32, false, Image.Format.Rgba8);
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                var normalized = new Vector2((x + 0.5f) / 32f * 2f - 1f, (y + 0.5f) / 32f * 2f - 1f);
                float distance = normalized.Length();
                float alpha = 1f - Mathf.SmoothStep(0.12f, 1.0f, distance);
                alpha *= alpha;
                image.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        _smokeTexture = ImageTexture.CreateFromImage(image);
        return _smokeTexture;
    }

    /// <summary>
    /// A low, squashed, scaled sphere. The rise of 0.42 of the scaled height sets where the mound
    /// sits on the pad.
    /// </summary>
    private void AddRockPile(Node3D parent, Vector3 position, Vector3 scale, Material material, string name)
    {
        var rocks = new MeshInstance3D
        {
            Name = name,
            Mesh = new SphereMesh { Radius = 0.5f, Height = 0.7f, RadialSegments = 8, Rings = 4 },
            Position = position + Vector3.Up * (scale.Y * 0.42f),
            Scale = scale,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        rocks.SetSurfaceOverrideMaterial(0, material);
        parent.AddChild(rocks);
    }

    /// <summary>
    /// The cylinder is 1.35 radii tall with its base at the position. The cap is centred at 1.39
    /// radii, so it spans 1.33–1.45 radii and overlaps the body's top edge.
    /// </summary>
    private void AddTank(Node3D parent, Vector3 position, float radius, Material material)
    {
        var tank = new MeshInstance3D
        {
            Name = "StorageTank",
            Mesh = new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = radius * 1.35f, RadialSegments = 10 },
            Position = position + Vector3.Up * (radius * 0.675f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        tank.SetSurfaceOverrideMaterial(0, material);
        parent.AddChild(tank);

        var cap = new MeshInstance3D
        {
            Name = "TankCap",
            Mesh = new CylinderMesh { TopRadius = radius * 0.92f, BottomRadius = radius, Height = radius * 0.12f, RadialSegments = 10 },
            Position = position + Vector3.Up * (radius * 1.39f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        cap.SetSurfaceOverrideMaterial(0, material);
        parent.AddChild(cap);
    }

    private void AddChimneyRim(Node3D parent, Vector3 position)
    {
        // A ring slightly wider than the chimney's 0.045 top, centred 0.012 above the given point.
        var rim = new MeshInstance3D
        {
            Name = "ChimneyRim",
            Mesh = new CylinderMesh { TopRadius = 0.062f, BottomRadius = 0.062f, Height = 0.035f, RadialSegments = 8 },
            Position = position + Vector3.Up * 0.012f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        rim.SetSurfaceOverrideMaterial(0, _brickMaterial!);
        parent.AddChild(rim);
    }

    /// <summary>
    /// Builds a box whose length lies along its local Z axis, then rotates it so Z runs from start
    /// to end: yaw from atan2(x, z) and pitch from −asin(y/length). For a vertical beam from
    /// (0,0,0) to (0,1,0), the yaw is 0 and the pitch −π/2.
    /// </summary>
    private void AddBeam(Node3D parent, string name, Vector3 start, Vector3 end, float thickness, Material material)
    {
        var axis = end - start;
        float length = axis.Length();
        // Beams shorter than 0.001 are skipped, which also avoids dividing by a zero length.
        if (length < 0.001f)
        {
            return;
        }

        var beam = new MeshInstance3D
        {
            Name = name,
            Mesh = new BoxMesh { Size = new Vector3(thickness, thickness, length) },
            Position = (start + end) * 0.5f,
            Rotation = new Vector3(-Mathf.Asin(axis.Y / length), Mathf.Atan2(axis.X, axis.Z), 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        beam.SetSurfaceOverrideMaterial(0, material);
        parent.AddChild(beam);
    }

    /// <summary>
    /// The cylinder is tipped 90° about X, so its flat faces look along Z. Spin rates cycle through
    /// 1.25, 1.43 and 1.61 rad/s by registration count.
    /// </summary>
    private void AddWheel(Node3D parent, Vector3 position, float radius)
    {
        var wheel = new MeshInstance3D
        {
            Name = "WindingWheel",
            Mesh = new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = 0.025f, RadialSegments = 12 },
            Position = position,
            Rotation = new Vector3(Mathf.Pi * 0.5f, 0f, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        wheel.SetSurfaceOverrideMaterial(0, _coalMaterial!);
        parent.AddChild(wheel);
        _windingWheels.Add((wheel, 1.25f + (_windingWheels.Count % 3) * 0.18f));
    }

    /// <summary>
    /// Two pairs of legs lean inward from x = ±0.16 at the ground to ±0.055 at height 0.46, at z =
    /// ±0.07. A crown bridges the tops, and the wheel sits just above it.
    /// </summary>
    private void AddHeadframe(Node3D parent, Vector3 position)
    {
        foreach (float z in new[] { -0.07f, 0.07f })
        {
            AddBeam(parent, "HeadframeLeg", position + new Vector3(-0.16f, 0f, z), position + new Vector3(-0.055f, 0.46f, z), 0.035f, _metalMaterial!);
            AddBeam(parent, "HeadframeLeg", position + new Vector3(0.16f, 0f, z), position + new Vector3(0.055f, 0.46f, z), 0.035f, _metalMaterial!);
        }
        AddBeam(parent, "HeadframeCrown", position + new Vector3(-0.08f, 0.46f, 0f), position + new Vector3(0.08f, 0.46f, 0f), 0.04f, _metalMaterial!);
        AddWheel(parent, position + new Vector3(0f, 0.485f, 0f), 0.09f);
    }

    /// <summary>
    /// Four legs converge to 18% of their base offsets at height 0.43. The pump beam is built
    /// inside a separate pivot 0.18 up, so _Process can rock the pivot without moving the legs.
    /// </summary>
    private void AddOilDerrick(Node3D parent, Vector3 position)
    {
        foreach (float x in new[] { -0.12f, 0.12f })
        {
            foreach (float z in new[] { -0.10f, 0.10f })
            {
                AddBeam(parent, "DerrickLeg", position + new Vector3(x, 0f, z), position + new Vector3(x * 0.18f, 0.43f, z * 0.18f), 0.024f, _metalMaterial!);
            }
        }

        AddBeam(parent, "DerrickCrown", position + new Vector3(-0.045f, 0.43f, 0f), position + new Vector3(0.045f, 0.43f, 0f), 0.025f, _metalMaterial!);

        var pumpPivot = new Node3D
        {
            Name = "AnimatedPumpBeam",
            Position = position + new Vector3(0f, 0.18f, 0f)
        };
        parent.AddChild(pumpPivot);
        AddBeam(pumpPivot, "PumpBeam", new Vector3(-0.13f, -0.02f, 0f), new Vector3(0.13f, 0.02f, 0f), 0.025f, _coalMaterial!);
        // The phase advances by 1.37 rad per derrick, and speeds cycle through 1.15, 1.25 and
        // 1.35, so neighbouring pumps move out of step.
        _pumpBeams.Add((pumpPivot, _pumpBeams.Count * 1.37f, 1.15f + (_pumpBeams.Count % 3) * 0.10f));
    }

    /// <summary>
    /// A tower, an arm and a brace, with a cable hanging at the arm's outer end at x − 0.22.
    /// </summary>
    private void AddCrane(Node3D parent, Vector3 position)
    {
        AddBuilding(parent, position, new Vector3(0.07f, 0.34f, 0.07f), _portMaterial!, "CraneTower");
        AddBuilding(parent, position + new Vector3(-0.10f, 0.28f, 0f), new Vector3(0.26f, 0.04f, 0.05f), _portMaterial!, "CraneArm");
        AddBeam(parent, "CraneBrace", position + new Vector3(0f, 0.12f, 0f), position + new Vector3(-0.22f, 0.30f, 0f), 0.022f, _metalMaterial!);
        AddBeam(parent, "CraneCable", position + new Vector3(-0.22f, 0.30f, 0f), position + new Vector3(-0.22f, 0.09f, 0f), 0.010f, _coalMaterial!);
    }

    /// <summary>
    /// QueueFree defers deletion, but the lists are emptied at once. Labels and animated nodes are
    /// descendants of the roots, so they are freed along with them.
    /// </summary>
    private void Clear()
    {
        foreach (var root in _cityRoots)
        {
            if (GodotObject.IsInstanceValid(root))
            {
                root.QueueFree();
            }
        }
        _cityRoots.Clear();
        _labels.Clear();
        _labelBaseHeights.Clear();
        _pumpBeams.Clear();
        _windingWheels.Clear();
    }

    /// <summary>
    /// Parses a hex colour string and gives every material the same matte roughness of 0.92.
    /// </summary>
    private static StandardMaterial3D CreateMaterial(string colour, float metallic = 0f)
    {
        var material = new StandardMaterial3D
        {
            AlbedoColor = new Color(colour),
            Roughness = 0.92f,
            Metallic = metallic
        };
        return material;
    }

    /// <summary>
    /// Only spaces and slashes become underscores. All other characters pass through to the node
    /// name unchanged.
    /// </summary>
    private static string SanitiseName(string name)
    {
        return name.Replace(" ", "_").Replace("/", "_");
    }
}
