/*
 * Shows a small 3D close-up of one terrain type inside a panel by rendering a tiny hex map into an
 * off-screen viewport. _Ready builds the scene with lights, environment, camera and the four
 * renderers. ShowTerrain stores the terrain and queues a deferred RenderTerrain, which builds the
 * map, lets each renderer draw it and captures a single frame. Between renders the viewport stays
 * frozen, so showing the same terrain again only asks for one more frame, and hiding stops
 * updates.
 */
using Godot;
using ValteBex.Rendering;
using ValteBex.World;
using System;
using System.Collections.Generic;

namespace ValteBex.UI;

public partial class TerrainHandbookPreview : PanelContainer
{
    /// <summary>
    /// Updates start disabled, and each render or re-show switches to Once for a single frame, so
    /// the still preview is not redrawn every frame.
    /// </summary>
    private readonly SubViewport _viewport = new() { Name = "TerrainPreviewViewport", Size = new Vector2I(960, 300), RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled, HandleInputLocally = false, Msaa3D = Viewport.Msaa.Msaa4X };
    private readonly TerrainRenderer _terrainRenderer = new() { Name = "Terrain" };
    private readonly HillTerrainRenderer _hillRenderer = new() { Name = "Hills" };
    private readonly MountainRenderer _mountainRenderer = new() { Name = "Mountains" };
    private readonly TerrainDecorationRenderer _decorationRenderer = new() { Name = "Decorations" };
    private TerrainType _terrain;
    /// <summary>
    /// Set while a deferred RenderTerrain is scheduled, so repeated requests before it runs build
    /// the map only once.
    /// </summary>
    private bool _renderPending;
    /// <summary>
    /// True once the scene matches _terrain; it is cleared when a render is skipped because the
    /// panel was hidden.
    /// </summary>
    private bool _hasRendered;

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(0f, 175f); SizeFlagsHorizontal = SizeFlags.ExpandFill; MouseFilter = MouseFilterEnum.Ignore; ClipContents = true;
        AddThemeStyleboxOverride("panel", GameTheme.Panel(new Color("#101518"), new Color("#51452F"), 4, 1));
        var viewportContainer = new SubViewportContainer { Stretch = true, MouseFilter = MouseFilterEnum.Ignore };
        viewportContainer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); AddChild(viewportContainer); viewportContainer.AddChild(_viewport);
        var scene = new Node3D { Name = "TerrainPreviewScene" }; _viewport.AddChild(scene);
        scene.AddChild(_terrainRenderer); scene.AddChild(_hillRenderer); scene.AddChild(_mountainRenderer); scene.AddChild(_decorationRenderer);
        var sun = new DirectionalLight3D { Name = "Sun", RotationDegrees = new Vector3(-55f, -35f, 0f), LightColor = new Color("#FFE3BE"), LightEnergy = 1.2f, ShadowEnabled = true, ShadowOpacity = .8f, ShadowBlur = 1.05f, LightAngularDistance = .25f, DirectionalShadowMode = DirectionalLight3D.ShadowMode.Orthogonal, DirectionalShadowMaxDistance = 40f, ShadowBias = .01f, ShadowNormalBias = .12f };
        scene.AddChild(sun);
        var warmFill = new DirectionalLight3D { Name = "WarmFill", RotationDegrees = new Vector3(-32f, 145f, 0f), LightColor = new Color("#E8D4BC"), LightEnergy = .12f, LightSpecular = 0f, ShadowEnabled = false }; scene.AddChild(warmFill);
        var environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = new Color("#171D21"), AmbientLightSource = Godot.Environment.AmbientSource.Color, AmbientLightColor = new Color("#CCC3B2"), AmbientLightEnergy = .14f, SsaoEnabled = true, SsaoRadius = .62f, SsaoIntensity = 1.42f, SsaoPower = 1.32f, SsaoDetail = .58f, SsaoHorizon = .05f, SsaoSharpness = .82f, SsaoLightAffect = .16f };
        scene.AddChild(new WorldEnvironment { Name = "WorldEnvironment", Environment = environment });
        // The camera looks down at the centre from one corner, and LookAt comes after AddChild
        // because it needs the node in the tree.
        var camera = new Camera3D { Name = "Camera", Current = true, Fov = 39f, Near = .1f, Far = 100f, Position = new Vector3(6.8f, 7.4f, 8.4f) };
        scene.AddChild(camera); camera.LookAt(new Vector3(0f, .15f, 0f), Vector3.Up);
        // Draws the stored terrain, which is the enum's default value unless ShowTerrain already
        // stored another.
        QueueRender();
    }

    public void ShowTerrain(TerrainType terrain)
    {
        Visible = true;
        // Nothing changed and nothing is queued: the meshes are already built, so one frame is
        // enough to show them again after HideTerrain froze the viewport.
        if (_terrain == terrain && _hasRendered && !_renderPending)
        {
            _viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
            return;
        }
        _terrain = terrain;
        QueueRender();
    }

    public void HideTerrain()
    {
        Visible = false;
        // The built meshes stay in place; only rendering stops while the panel is hidden.
        _viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
    }

    private void QueueRender()
    {
        // Before the node is ready, only the terrain is stored and _Ready queues the render later.
        if (!IsNodeReady() || _renderPending) return;
        _renderPending = true;
        // Deferring lets several ShowTerrain calls made before the render runs collapse into one
        // rebuild using the last terrain.
        CallDeferred(MethodName.RenderTerrain);
    }

    private void RenderTerrain()
    {
        // Cleared first so a request made after this point schedules a fresh render.
        _renderPending = false;
        // While hidden nothing is built; clearing _hasRendered makes the next ShowTerrain
        // rebuild.
        if (!Visible) { _hasRendered = false; return; }
        // Every renderer reads the same preview world, so terrain, hills, mountains and
        // decorations line up.
        var preview = BuildPreviewWorld(_terrain);
        _terrainRenderer.Render(preview);
        _terrainRenderer.RenderMeadowDetails(preview);
        _hillRenderer.Render(preview);
        _mountainRenderer.Render(preview);
        _decorationRenderer.Render(preview);
        _hasRendered = true;
        // Captures one frame with the new meshes, after which the viewport freezes again.
        _viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
    }

    /// <summary>
    /// Builds hexes out to two steps from the origin by breadth-first search. The centre and its
    /// first ring get the featured terrain and the outer ring gets plains, so the featured terrain
    /// is framed by a border.
    /// </summary>
    private static World.World BuildPreviewWorld(TerrainType featuredTerrain)
    {
        // The fixed seed means each build of the same terrain starts from the same seed.
        var world = new World.World { GenerationSeed = 1844 };
        var origin = new HexCoordinate(0, 0);
        // The dictionary is both the visited set and each hex's step count from the origin.
        var distances = new Dictionary<HexCoordinate, int> { [origin] = 0 };
        var frontier = new Queue<HexCoordinate>();
        frontier.Enqueue(origin);
        while (frontier.Count > 0)
        {
            var coordinate = frontier.Dequeue();
            int distance = distances[coordinate];
            // Hexes at step 2 are kept but not expanded, which bounds the map.
            if (distance >= 2) continue;
            foreach (var neighbour in HexCoordinate.GetNeighbours(coordinate))
            {
                if (distances.ContainsKey(neighbour)) continue;
                distances[neighbour] = distance + 1;
                frontier.Enqueue(neighbour);
            }
        }
        foreach (var (coordinate, ring) in distances)
            world.Hexes[coordinate] = new Hex(coordinate, ring <= 1 ? featuredTerrain : TerrainType.Plains);
        // Edges are generated after every hex has been placed, so the call runs over the finished
        // map.
        world.GenerateEdges();
        return world;
    }
}
