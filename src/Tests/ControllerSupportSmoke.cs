/*
 * Runs a long sequence of smoke checks once the node is in the scene tree: controller pointer
 * handling, navigation and time-control panels, mail, settings, company and train-depot screens,
 * and terrain, tunnel, bridge and station rendering. _Ready awaits Run, which builds each subject
 * and drives it in one of three ways: with ControllerSupport pointer dispatch, with mouse events
 * pushed into the resolved viewport, or with signals emitted directly. Frames waits for whole
 * process frames so layout, animation and input can settle between steps. Expect records the
 * description of each check that fails in _failures and never stops the run. The topography world
 * and the Vista simulation state are shared between several sections, so their order matters.
 */
using Godot;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Map;
using ValteBex.Rendering;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.UI;
using ValteBex.World;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ValteBex.Tests;

public partial class ControllerSupportSmoke : Node
{
    /// <summary>
    /// Holds the description of every check that fails. A passing check adds nothing, and checks
    /// skipped on a headless display add nothing either, so an empty list means every evaluated
    /// expectation held.
    /// </summary>
    private readonly List<string> _failures = [];

    /// <summary>
    /// Godot calls this override as a void method, so it is async void and only starts Run. All of
    /// Run's frame and timer waits happen after the node is already inside the tree.
    /// </summary>
    public override async void _Ready()
    {
        // Any exception thrown inside Run ends the remaining checks at that point. The LINQ First
        // and Single calls below throw when their query matches nothing.
        await Run();
    }

    /// <summary>
    /// Each section follows the same pattern: create nodes, add them under this node, wait frames,
    /// assert, then queue them for freeing. Later sections reuse topographyWorld and
    /// vistaSimulation, so the sections cannot be reordered freely.
    /// </summary>
    private async Task Run()
    {
        // Every viewport lookup below starts from the tree's root window.
        Window root = GetTree().Root;
        // Embedding makes the Window children created later render inside the root viewport.
        // RootPoint and the close-X probe depend on this, because they add window positions
        // directly to get root-space points.
        root.GuiEmbedSubwindows = true;
        // Exercise the scaled screen path rather than accidentally using the
        // gameplay viewport as if it were device-pixel window coordinates.
        root.Size = new Vector2I(960, 640);
        // Logs the physical window size next to the visible rect size, so a failing coordinate
        // check can be read against both spaces.
        GD.Print($"CONTROLLER_SUPPORT_SMOKE: pointer physical={root.Size}, viewport={root.GetVisibleRect().Size}");
        // The pointer's coordinate space must match the stretched visible rect, not the 960 by 640
        // physical size set above.
        Expect(
            ControllerSupport.GetPointerCoordinateSize(root) == root.GetVisibleRect().Size,
            "Controller cursor uses stretched viewport coordinates rather than physical window bounds.");
        // Warping needs a real display server. On the headless driver the mouse position cannot be
        // read back, so the check is skipped and nothing is recorded.
        if (!string.Equals(DisplayServer.GetName(), "headless", StringComparison.OrdinalIgnoreCase))
        {
            // The 0.82 and 0.76 fractions place the point towards the lower right. Scaling errors
            // grow with distance from the origin, so they show up most there. For a 960 by 640
            // visible rect the point would be (787.2, 486.4).
            Vector2 warpPoint = root.GetVisibleRect().Size * new Vector2(0.82f, 0.76f);
            root.WarpMouse(warpPoint);
            // Two frames pass before the warped position is read back.
            await Frames(2);
            // A tolerance of 3 pixels allows for rounding between the logical and device
            // coordinate spaces.
            Expect(root.GetMousePosition().DistanceTo(warpPoint) <= 3f,
                "Viewport cursor warping preserves stretched logical coordinates across the full screen.");
        }
        // The start point is arbitrary. The check only needs the step to increase X and leave Y
        // unchanged.
        Vector2 controllerStartPoint = new(1200f, 800f);
        // Advancing by Vector2.Right over a 0.1 step is the stick-driven update. The visible rect
        // size is passed as the bounds.
        Vector2 controllerStepPosition = ControllerSupport.AdvancePointerPosition(
            controllerStartPoint, Vector2.Right, 0.1f, root.GetVisibleRect().Size);
        Expect(controllerStepPosition.X > controllerStartPoint.X &&
                Mathf.IsEqualApprox(controllerStepPosition.Y, controllerStartPoint.Y),
            "A right-stick direction moves the authoritative cursor immediately right without warp feedback.");
        // With 700 as the second argument, 1000 must count as recent and 1500 must not. This pins
        // the cut-off somewhere between those two first arguments.
        Expect(ControllerSupport.HasRecentPointerMotion(1000, 700) &&
                !ControllerSupport.HasRecentPointerMotion(1500, 700),
            "Steam Input mouse motion temporarily wins over duplicate raw-stick map rotation.");
        // Four samples pin the speed ladder. Stepping down from 0.25 stays at 0.25. Stepping up
        // gives 0.25 to 0.5 and 2 to 4. Stepping up from 4 stays at 4, so both ends clamp.
        Expect(Mathf.IsEqualApprox((float)RailTimeControlPanel.StepSpeed(0.25, -1), 0.25f) &&
                Mathf.IsEqualApprox((float)RailTimeControlPanel.StepSpeed(0.25, +1), 0.5f) &&
                Mathf.IsEqualApprox((float)RailTimeControlPanel.StepSpeed(2.0, +1), 4f) &&
                Mathf.IsEqualApprox((float)RailTimeControlPanel.StepSpeed(4.0, +1), 4f),
            "Relative time controls step through the five supported speeds and remain capped at 0.25x and 4x.");
        // Early, Standard and Modern eras all map to the steam profile. Only Diesel and Electric
        // map to their own profiles.
        Expect(TrainConsistRenderer.GetLocomotiveProfile(TrainEra.Early) == TrainLocomotiveProfile.Steam &&
                TrainConsistRenderer.GetLocomotiveProfile(TrainEra.Standard) == TrainLocomotiveProfile.Steam &&
                TrainConsistRenderer.GetLocomotiveProfile(TrainEra.Modern) == TrainLocomotiveProfile.Steam &&
                TrainConsistRenderer.GetLocomotiveProfile(TrainEra.Diesel) == TrainLocomotiveProfile.Diesel &&
                TrainConsistRenderer.GetLocomotiveProfile(TrainEra.Electric) == TrainLocomotiveProfile.Electric,
            "2D train previews select distinct steam, diesel and electric locomotive profiles.");

        // A single Hills hex at the origin is enough terrain for the footprint and
        // track-height samples below. Later it also gets track edges and a station.
        ValteBex.World.World topographyWorld = new();
        // The world has no edges yet, so the track-height sweep further down samples a hill
        // without any owned track. Edges and a station are added to this same world only for the
        // station-structure check.
        topographyWorld.Hexes[new HexCoordinate(0, 0)] = new Hex(new HexCoordinate(0, 0), TerrainType.Hills, false);
        // The sampler is built once over topographyWorld and is reused by the track-height sweep
        // below.
        TerrainHeightSampler topographySampler = new(topographyWorld);
        // The 0.55 by 0.45 footprint is sampled around the origin. On a hill hex the maximum
        // must exceed the minimum by more than 0.005, which a centre-only sample could not
        // produce.
        TerrainHeightSampler.FootprintHeights footprintHeights = topographySampler.GetFootprintHeights(
            Vector3.Zero, Basis.Identity, new Vector2(0.55f, 0.45f));
        // The average must also lie between the minimum and maximum. This catches an averaging
        // step that mixes in values from outside the footprint.
        Expect(footprintHeights.Maximum > footprintHeights.Minimum + 0.005f &&
                footprintHeights.Average >= footprintHeights.Minimum &&
                footprintHeights.Average <= footprintHeights.Maximum,
            "Large hill assets sample their complete footprint rather than only the hex centre.");
        ValteBex.World.World edgeMap = WorldMapJson.Load(ProjectSettings.GlobalizePath("res://Maps/mountain-woods-edgetest.json"));
        // The renderer is added to the tree and given one frame before Render is called, so it
        // renders as a node already inside the tree.
        TerrainEdgeRenderer edgeRenderer = new();
        AddChild(edgeRenderer);
        await Frames(1);
        edgeRenderer.Render(edgeMap);
        // The expected counts of 7 woods and 4 mountain connectors belong to this particular map
        // file.
        Expect(edgeRenderer.RenderedWoodsEdgeCount == 7 && edgeRenderer.RenderedMountainEdgeCount == 4,
            "The 3D terrain-edge pass renders every authored woods and mountain connector.");
        // Replace the authored edge ownership here just to verify tunnel
        // presentation.
        MapEdge firstEdge = edgeMap.Edges.First(edge => edge.Type is EdgeType.Woods);
        // The first woods edge is given a fresh owner and a tunnel structure. The edge renderer
        // then renders the changed map again before the tunnel pass runs.
        firstEdge.OwnerCompanyId = Guid.NewGuid();
        firstEdge.TrackStructure = TrackStructureType.Tunnel;
        edgeRenderer.Render(edgeMap);

        TunnelRenderer tunnelRenderer = new();
        AddChild(tunnelRenderer);
        await Frames(1);
        // The colour callback ignores the owner it receives and returns one fixed colour, because
        // the check only looks at portal placement.
        tunnelRenderer.Render(edgeMap, _ => new Color("#477BC4"));
        // Portals are found by their name prefix among the renderer's direct Node3D children.
        Node3D[] tunnelPortals = tunnelRenderer.GetChildren().OfType<Node3D>()
            .Where(child => child.Name.ToString().StartsWith("TunnelPortal_", StringComparison.Ordinal))
            .ToArray();
        // The check needs exactly two portals, more than 0.60 apart, so a single portal or two
        // portals on the same spot both fail.
        Expect(tunnelPortals.Length == 2 && tunnelPortals[0].Position.DistanceTo(tunnelPortals[1].Position) > 0.60f,
            "A narrow mountain-edge tunnel puts two separated portals on the ridge faces instead of crossing its interior leads.");
        // The shell mesh is found by name prefix and may be null if no child matches.
        MeshInstance3D shellMesh = tunnelRenderer.GetChildren().OfType<MeshInstance3D>()
            .FirstOrDefault(child => child.Name.ToString().StartsWith("ContinuousTunnelShell_", StringComparison.Ordinal));
        // If the shell or its mesh is null, the nullable comparison with 0 is false and an empty
        // array is used. The check below then fails instead of throwing.
        Vector2[] shellUvs = shellMesh?.Mesh?.GetSurfaceCount() > 0
            ? shellMesh.Mesh.SurfaceGetArrays(0)[(int)Mesh.ArrayType.TexUV].AsVector2Array()
            : [];
        // More than four distinct UV values rules out a shell that maps every vertex to the same
        // few texture coordinates.
        Expect(shellUvs.Length > 0 && shellUvs.Distinct().Count() > 4,
            "The curved tunnel shell carries explicit repeating UVs so its brick courses remain visible.");
        // QueueFree defers deletion to the end of the frame, so both renderers stay valid until
        // then.
        tunnelRenderer.QueueFree();
        edgeRenderer.QueueFree();

        // straightRail starts true and is combined with AND over every sample. roadsideTrack
        // starts false and is combined with OR. The first must hold at every point; the second
        // needs only one point.
        bool straightRail = true;
        bool roadsideTrack = false;
        // Samples x and z from -1.2 upward in 0.2 steps. Accumulated float error decides whether
        // the final 1.2 column and row are reached.
        for (float x = -1.2f; x <= 1.2f; x += 0.2f)
        {
            for (float z = -1.2f; z <= 1.2f; z += 0.2f)
            {
                Vector3 point = new(x, 0f, z);
                float terrainHeight = topographySampler.GetHeight(point);
                float trackHeight = topographySampler.GetTrackHeight(point);
                // Track height must lie between the terrain height and 0.025 above it, with 0.0001
                // slack at both ends. For example, terrain at 0.100 allows track from 0.0999 to
                // 0.1251.
                straightRail &= trackHeight + 0.0001f >= terrainHeight &&
                                trackHeight <= terrainHeight + 0.025f + 0.0001f;
                // At least one sample must be lifted more than 0.005 above the terrain, so a track
                // that simply copies the terrain everywhere fails.
                roadsideTrack |= trackHeight > terrainHeight + 0.005f;
            }
        }
        Expect(straightRail && roadsideTrack,
            "Hill track keeps a bounded formation lift while following the visible centreline topology.");

        // Three hill hexes in a row, joined by two bridge edges with the same owner, form one
        // continuous bridge.
        ValteBex.World.World bridgeWorld = new();
        // Three hexes along the first coordinate axis form two adjacent pairs for the two spans.
        HexCoordinate[] bridgeHexes =
        [
            new HexCoordinate(0, 0),
            new HexCoordinate(1, 0),
            new HexCoordinate(2, 0),
        ];
        // Every hex is a hill, so a deck that followed the terrain would show height differences
        // between the centres.
        foreach (HexCoordinate coordinate in bridgeHexes)
        {
            bridgeWorld.Hexes[coordinate] = new Hex(coordinate, TerrainType.Hills, false);
        }
        // Both spans share one owner id and the MajorBridge structure, which is what lets them
        // count as one bridge.
        Guid bridgeOwner = Guid.NewGuid();
        MapEdge firstBridge = new(bridgeHexes[0], bridgeHexes[1]) { OwnerCompanyId = bridgeOwner, TrackStructure = TrackStructureType.MajorBridge };
        MapEdge secondBridge = new(bridgeHexes[1], bridgeHexes[2]) { OwnerCompanyId = bridgeOwner, TrackStructure = TrackStructureType.MajorBridge };
        // Both edges are in the world before the sampler is constructed below.
        bridgeWorld.Edges.Add(firstBridge);
        bridgeWorld.Edges.Add(secondBridge);
        TerrainHeightSampler bridgeSampler = new(bridgeWorld);
        // Deck heights are sampled at the centre of each of the three hexes. Neighbouring values
        // must differ by less than 0.001.
        float firstDeckHeight = bridgeSampler.GetTrackHeight(HexGeometry.Centre(bridgeHexes[0]));
        float middleDeckHeight = bridgeSampler.GetTrackHeight(HexGeometry.Centre(bridgeHexes[1]));
        float lastDeckHeight = bridgeSampler.GetTrackHeight(HexGeometry.Centre(bridgeHexes[2]));
        Expect(Mathf.Abs(firstDeckHeight - middleDeckHeight) < 0.001f &&
                Mathf.Abs(middleDeckHeight - lastDeckHeight) < 0.001f,
            "Connected bridge spans keep one structural deck height instead of following hill topology.");

        // The current Vista layout has an unused orthogonal ramp adjacent to
        // the actual Winchester bridge crossing. The renderer suppresses it,
        // and the authored terrain must not lift the active bridge when that
        // hidden cosmetic ramp is ignored.
        ValteBex.World.World vistaWorld = VistaModeBuilder.CreateWorld();
        // This simulation's state is reused by the Mail, company overview and train depot sections
        // below.
        Simulation vistaSimulation = new();
        vistaSimulation.StartNewGame(vistaWorld, "Visitor", VistaModeBuilder.CreateScenario());
        // Populate fills the started game's state with Vista content, such as the factories,
        // companies, routes and services the later sections query.
        VistaModeBuilder.Populate(vistaSimulation.State);
        // Hex (28, 11) is shared by the active crossing to (28, 10) and the suppressed bridge to
        // (29, 10).
        HexCoordinate sharedBridgeCoordinate = new(28, 11);
        // Edge endpoints can be stored in either order, so both orientations are matched. Single
        // throws unless exactly one edge matches.
        MapEdge activeVistaBridge = vistaWorld.Edges.Single(edge => edge.HasTrack &&
            ((edge.A == new HexCoordinate(28, 10) && edge.B == sharedBridgeCoordinate) ||
             (edge.B == new HexCoordinate(28, 10) && edge.A == sharedBridgeCoordinate)));
        // The suppressed bridge is picked out as an existing bridge without track that shares a hex
        // with the active crossing.
        MapEdge suppressedVistaBridge = vistaWorld.Edges.Single(edge => !edge.HasTrack && edge.Type == EdgeType.ExistingBridge &&
            ((edge.A == sharedBridgeCoordinate && edge.B == new HexCoordinate(29, 10)) ||
             (edge.B == sharedBridgeCoordinate && edge.A == new HexCoordinate(29, 10))));
        // The sampler is built only after Populate, so it sees the populated world.
        TerrainHeightSampler vistaSampler = new(vistaWorld);
        // ShouldRender must accept the active edge and reject the suppressed one within the same
        // world.
        Expect(BridgeRenderRules.ShouldRender(vistaWorld, activeVistaBridge) &&
                !BridgeRenderRules.ShouldRender(vistaWorld, suppressedVistaBridge),
            "Vista suppresses the unused bridge beside the active Winchester crossing consistently.");
        // Track height at the shared hex centre and at the active bridge's edge midpoint must
        // agree within 0.01.
        Expect(Mathf.Abs(vistaSampler.GetTrackHeight(HexGeometry.Centre(sharedBridgeCoordinate)) -
                          vistaSampler.GetTrackHeight(HexGeometry.EdgeMidpoint(activeVistaBridge))) < 0.01f,
            "A hidden Vista bridge cannot lift the active bridge approach into a topographic kink.");

        // Factory Mail must be safe to refresh when opened: its controls are
        // built while the (embedded) panel is hidden, so restoring its content
        // must be controlled explicitly.
        FactoryMailPanel factoryMail = new();
        // The panel is hidden straight after entering the tree, so any later visibility must come
        // from Rebind.
        AddChild(factoryMail);
        factoryMail.Hide();
        // Picks the first human player, then falls back to any first player. With no players it
        // uses a fresh Guid that matches no one.
        Guid factoryMailPlayer = vistaSimulation.State.Players.FirstOrDefault(player => player.IsHuman)?.Id
            ?? vistaSimulation.State.Players.FirstOrDefault()?.Id ?? Guid.NewGuid();
        // Counts prospectus arrivals raised by the panel across all the rebinds below.
        int prospectusArrivals = 0;
        // Only Proposal (prospectus) notices are counted. A Funded notice raising the event would
        // not change this counter, so the later zero check relies on the event not firing.
        factoryMail.ProspectusArrived += notice =>
        {
            if (notice.Kind == FactoryInvestmentNoticeKind.Proposal)
            {
                prospectusArrivals++;
            }
        };
        // The first Rebind runs while the panel is hidden. One frame then lets the rebuilt
        // controls enter the tree.
        factoryMail.Rebind(vistaSimulation.State, factoryMailPlayer);
        await Frames(1);
        // Both visibility and at least one Label anywhere under the panel are required.
        Expect(factoryMail.Visible && factoryMail.FindChildren("*", "Label").Count > 0,
            "Refreshing embedded Mail restores content hidden by an older modal-panel cleanup path.");
        // Every Button anywhere under the panel must keep ZIndex 0.
        Expect(factoryMail.FindChildren("*", "Button").Cast<Button>().All(button => button.ZIndex == 0),
            "Mail controls stay in their drawer's canvas layer so they cannot draw over a frontmost panel.");
        // First throws if the populated world has no factories.
        Guid factoryId = vistaSimulation.State.World.Factories.First().Id;
        // A Funded notice is queued and the panel is rebound. The counter must stay at 0.
        vistaSimulation.State.FactoryInvestments.PendingNotices.Add(new FactoryInvestmentNotice(
            FactoryInvestmentNoticeKind.Funded, factoryId, "Funded", "Silent funding result"));
        factoryMail.Rebind(vistaSimulation.State, factoryMailPlayer);
        Expect(prospectusArrivals == 0,
            "Funding results remain silent Mail notices rather than arrival interruptions.");
        // A Proposal notice is queued and the panel is rebound twice. Exactly one arrival must be
        // counted, so the second Rebind must not announce the same notice again.
        vistaSimulation.State.FactoryInvestments.PendingNotices.Add(new FactoryInvestmentNotice(
            FactoryInvestmentNoticeKind.Proposal, factoryId, "Prospectus", "Subscriptions invited"));
        factoryMail.Rebind(vistaSimulation.State, factoryMailPlayer);
        factoryMail.Rebind(vistaSimulation.State, factoryMailPlayer);
        Expect(prospectusArrivals == 1,
            "A newly delivered prospectus raises one arrival event and is not announced again on refresh.");
        // The panel is queued for freeing. The simulation state it was bound to stays in use
        // below.
        factoryMail.QueueFree();

        // Main-menu Settings shows credits, but in-game Settings remains
        // focused on gameplay/display/audio configuration.
        GameSettingsPanel mainSettings = new();
        // A settings panel that has not been given a game state stands in for the main-menu case.
        AddChild(mainSettings);
        await Frames(2);
        // OpenDisplaySettings is the stateless opening path. The credits section and the separate
        // control pages are checked after it.
        mainSettings.OpenDisplaySettings();
        await Frames(2);
        Expect(mainSettings.CreditsSectionVisible && mainSettings.HasKeyboardAndControllerControlPages,
            "Main-menu Settings shows credits and provides separate desktop and controller control pages.");
        // The panel is hidden and reopened with Open and the game state, the in-game path, on the
        // same instance.
        mainSettings.Hide();
        mainSettings.Open(vistaSimulation.State);
        await Frames(2);
        Expect(!mainSettings.CreditsSectionVisible,
            "In-game Settings omits the main-menu credits section.");
        mainSettings.QueueFree();

        // Two frames let the freed settings panel leave the tree before the navigation blind is
        // built.
        await Frames(2);

        // The top navigation is an auto-hiding blind rather than a permanent
        // bar.
        TopNavigationBlind navigationBlind = new()
        {
            Position = Vector2.Zero,
            Size = new Vector2(root.GetVisibleRect().Size.X, 100f),
            ZIndex = 100,
        };
        // The blind starts at the top-left, as wide as the visible rect and 100 pixels high.
        // ZIndex 100 draws it above the other nodes.
        AddChild(navigationBlind);
        int playersPressed = 0;
        int playersHovered = 0;
        // Players is the only destination whose press and hover are counted. Its button is also
        // the tutorial target queried later.
        Button playersButton = navigationBlind.AddDestination(
            "Players", "res://Images/NavigationBlind/players_v3.png",
            () => playersPressed++);
        // MouseEntered fires each time the pointer enters the button, so the later check for
        // exactly 1 also means no earlier pointer step touched it.
        playersButton.MouseEntered += () => playersHovered++;
        // Register the remaining destinations so the card row can be checked
        // for wrapping.
        foreach (string destination in new[] { "Companies", "Cities",
            "Factories", "Contracts", "Auction",
            "Advisor", "History", "Handbook",
            "Settings" })
        {
            // Nine more destinations with no-op handlers bring the total to ten cards. That is
            // enough to force wrapping at the narrow width below.
            navigationBlind.AddDestination(destination,
                "res://Images/NavigationBlind/players_v3.png", () => { });
        }
        // A time-control panel is placed inside the blind. Its Pause button is later clicked while
        // the blind is expanded.
        RailTimeControlPanel blindTimeControls = new();
        navigationBlind.SetRailControls(blindTimeControls);
        await Frames(2);
        // The blind clips its contents through its own flag, while the node's Godot ClipContents
        // stays off.
        Expect(navigationBlind.ClipsBlindContents && !navigationBlind.ClipContents,
            "The blind fabric is clipped at its moving edge while the hanging tassel may extend beyond it.");
        // With gameplay unavailable, both the blind and its pull must be hidden in the tree.
        navigationBlind.SetGameplayAvailable(false);
        await Frames(2);
        Expect(!navigationBlind.Visible && !navigationBlind.DiscoveryPull.IsVisibleInTree(),
            "The blind and its discovery pull stay hidden outside an active game.");
        // Re-enabling gameplay must return the blind to the fully retracted state, not restore an
        // expanded one.
        navigationBlind.SetGameplayAvailable(true);
        await Frames(2);
        Expect(!navigationBlind.Expanded && navigationBlind.IsFullyRetracted,
            "The navigation blind starts in its single hidden state.");
        // While the blind is retracted, guidance for any destination button resolves to the pull.
        Expect(ReferenceEquals(navigationBlind.GetTutorialGuidanceTarget(playersButton), navigationBlind.DiscoveryPull),
            "Tutorial guidance points to the tassel while the navigation blind is hidden.");
        // The retracted pull's Y position must be 8 within 1 pixel, and the pull must be visible.
        Expect(Mathf.Abs(navigationBlind.DiscoveryPull.Position.Y - 8f) < 1.0f &&
                navigationBlind.DiscoveryPull.IsVisibleInTree(),
            $"The hidden blind leaves an eight-pixel lower seam above its tassel (pull y={navigationBlind.DiscoveryPull.Position.Y}).");
        // Horizontal centre, 2 pixels from the top: a point inside the seam but not on the pull.
        Vector2 edgePoint = new(root.GetVisibleRect().Size.X / 2f, 2f);
        ControllerSupport.PointerTarget edgeTarget = ControllerSupport.ResolvePointerTarget(root, edgePoint);
        // A zero relative motion with an empty button mask is a pure hover.
        ControllerSupport.DispatchPointerMotion(edgeTarget, Vector2.Zero, 0);
        // Ten frames give any hover-triggered animation time to start before the state is checked.
        await Frames(10);
        Expect(!navigationBlind.Expanded && navigationBlind.IsFullyRetracted,
            "Hovering over the top seam does not create an intermediate panel state.");
        // The pull's global rect centre is the target for the hover and for the native click that
        // follows.
        Vector2 collapsedPointerTarget = navigationBlind.DiscoveryPull.GetGlobalRect().GetCenter();
        ControllerSupport.PointerTarget collapsedTarget = ControllerSupport.ResolvePointerTarget(root, collapsedPointerTarget);
        ControllerSupport.DispatchPointerMotion(collapsedTarget, Vector2.Zero, 0);
        await Frames(2);
        // The resolved viewport's own hovered control must be the pull itself.
        Expect(ReferenceEquals(collapsedTarget.Viewport.GuiGetHoveredControl(), navigationBlind.DiscoveryPull),
            "The small top-edge blind pull is visible and receives pointer input.");
        // A native click also exercises the viewport's input routing, not
        // merely the pull's direct pressed handler.
        await NativeClick(root, collapsedPointerTarget);
        // Thirty-six frames are waited so the expand animation can finish before Expanded is read.
        await Frames(36);
        Expect(navigationBlind.Expanded, "Clicking the top-edge blind pull expands the navigation panel.");
        // Narrow the blind to its width at 175% UI scale so the cards must
        // wrap into a second row.
        navigationBlind.Size = new Vector2(731.4286f, navigationBlind.Size.Y);
        await Frames(3);
        // The narrow width must give exactly two rows, cards inside the viewport and no wrapped
        // captions.
        Expect(navigationBlind.VisibleCardRowCount == 2 && navigationBlind.CardsFitViewport &&
                navigationBlind.CardCaptionsStayOnOneLine,
            "At 175% UI scale, navigation cards wrap into two centred rows with single-line captions and no horizontal scrolling.");
        // Restoring the full visible width must return the cards to a single row.
        navigationBlind.Size = new Vector2(root.GetVisibleRect().Size.X, navigationBlind.Size.Y);
        await Frames(3);
        Expect(navigationBlind.VisibleCardRowCount == 1 && navigationBlind.CardsFitViewport &&
                navigationBlind.CardCaptionsStayOnOneLine,
            "At the normal gameplay width, navigation cards return to one centred row with single-line captions.");
        // Once the blind is expanded, guidance resolves to the requested Players button itself.
        Expect(ReferenceEquals(navigationBlind.GetTutorialGuidanceTarget(playersButton), playersButton),
            "Tutorial guidance reaches the requested navigation button only after the blind is fully expanded.");
        // When fully expanded, the pull's Y position must match the blind's height within 1 pixel.
        Expect(Mathf.Abs(navigationBlind.DiscoveryPull.Position.Y - navigationBlind.Size.Y) < 1.0f &&
                navigationBlind.DiscoveryPull.IsVisibleInTree(),
            $"The tassel travels with the blind edge when the navigation panel fully expands (pull y={navigationBlind.DiscoveryPull.Position.Y}, size y={navigationBlind.Size.Y}, visible={navigationBlind.DiscoveryPull.IsVisibleInTree()}).");

        // The Pause button sits inside the blind, so this click is a click inside the expanded
        // blind.
        await NativeClick(root, blindTimeControls.PauseButton.GetGlobalRect().GetCenter());
        await Frames(2);
        Expect(navigationBlind.Expanded, "Using a time control does not retract the expanded navigation blind.");

        // Clicking the pull while expanded retracts the blind.
        await NativeClick(root, navigationBlind.DiscoveryPull.GetGlobalRect().GetCenter());
        // A 0.45-second timer is used instead of frame counting. processAlways lets it run even
        // while the scene tree is paused.
        await ToSignal(GetTree().CreateTimer(0.45, processAlways: true), SceneTreeTimer.SignalName.Timeout);
        // The collapse must leave the blind retracted with the pull back at the 8-pixel seam.
        Expect(!navigationBlind.Expanded && navigationBlind.IsFullyRetracted &&
                Mathf.Abs(navigationBlind.DiscoveryPull.Position.Y - 8f) < 1.0f,
            "Clicking the tassel again returns directly to the hidden seam state.");
        // A second click on the same pull must expand the blind again.
        await NativeClick(root, navigationBlind.DiscoveryPull.GetGlobalRect().GetCenter());
        await Frames(36);
        Expect(navigationBlind.Expanded,
            "The collapsed tassel remains clickable and expands the navigation panel again.");

        // Clicking outside the blind completely withdraws it.
        Vector2 outsideGameplayPoint = new(40f, 190f);
        // A native click at (40, 190) lands away from the blind's cards and time controls.
        await NativeClick(root, outsideGameplayPoint);
        // Sixty frames allow the click-away retraction to complete.
        await Frames(60);
        // The failure text records all three state flags so a partial retraction can be diagnosed.
        Expect(navigationBlind.IsFullyRetracted, $"Clicking outside the time controls fully retracts the expanded navigation blind (expanded={navigationBlind.Expanded}, visible={navigationBlind.CollapsedVisible}, fully retracted={navigationBlind.IsFullyRetracted}).");
        // The pull must still work after a click-away dismissal.
        await NativeClick(root, navigationBlind.DiscoveryPull.GetGlobalRect().GetCenter());
        await Frames(36);
        Expect(navigationBlind.Expanded, "The retracted blind remains available after click-away dismissal.");
        // Players is hovered through ControllerSupport motion, which must register as an ordinary
        // MouseEntered.
        Vector2 playersPointerTarget = playersButton.GetGlobalRect().GetCenter();
        ControllerSupport.PointerTarget playersHover = ControllerSupport.ResolvePointerTarget(root, playersPointerTarget);
        ControllerSupport.DispatchPointerMotion(playersHover, Vector2.Zero, 0);
        await Frames(2);
        Expect(ReferenceEquals(playersHover.Viewport.GuiGetHoveredControl(), playersButton) && playersHovered == 1,
            "The expanded navigation blind gives the Players card normal mouse hover.");
        // The native click must invoke the Players callback exactly once.
        await NativeClick(root, playersPointerTarget);
        Expect(playersPressed == 1, "The Players navigation card handles a normal mouse click.");
        // A 0.7-second timer gives the retraction after a destination choice time to finish.
        await ToSignal(GetTree().CreateTimer(0.7, processAlways: true), SceneTreeTimer.SignalName.Timeout);
        Expect(navigationBlind.IsFullyRetracted,
            "Choosing a navigation destination returns the blind to its hidden seam state.");
        // The blind is freed, and two frames pass before the standalone time panel is built.
        navigationBlind.QueueFree();
        await Frames(2);

        // A standalone time panel at (120, 120) with ZIndex 100, so no other node draws over its
        // buttons.
        RailTimeControlPanel pointerPanel = new()
        {
            Position = new Vector2(120f, 120f),
            ZIndex = 100,
        };
        // Separate counters for Pause and Faster presses and for Faster hover.
        int pausePressed = 0, fasterPressed = 0;
        int fasterHovered = 0;
        pointerPanel.PauseRequested += () => pausePressed++;
        pointerPanel.FasterRequested += () => fasterPressed++;
        pointerPanel.FasterButton.MouseEntered += () => fasterHovered++;
        AddChild(pointerPanel);
        // As the calls below use it, the second argument is the paused flag, and the third and
        // fourth allow Slower and Faster. The last argument is the speed label.
        pointerPanel.SetState(1.0, false, true, true, "1x");
        await Frames(2);
        // Slower's size is the reference that the other three buttons must match.
        Vector2 controlSize = pointerPanel.SlowerButton.Size;
        Expect(pointerPanel.PauseButton.Size.IsEqualApprox(controlSize) &&
                pointerPanel.PlayButton.Size.IsEqualApprox(controlSize) &&
                pointerPanel.FasterButton.Size.IsEqualApprox(controlSize),
            "All four ornate time-control buttons use exactly the same dimensions.");
        Expect(pointerPanel.IsGlyphCentred(pointerPanel.SlowerButton) &&
                pointerPanel.IsGlyphCentred(pointerPanel.PauseButton) &&
                pointerPanel.IsGlyphCentred(pointerPanel.PlayButton) &&
                pointerPanel.IsGlyphCentred(pointerPanel.FasterButton),
            "Every time-control glyph is centred in its common button face.");
        // With a short label such as 1x, the readout font size must be at least 24.
        Expect(pointerPanel.DisplayedSpeedFontSize >= 24,
            "The short 1x speed readout uses the larger display treatment.");
        Vector2 fasterPointerTarget = pointerPanel.FasterButton.GetGlobalRect().GetCenter();
        ControllerSupport.PointerTarget fasterHover = ControllerSupport.ResolvePointerTarget(root, fasterPointerTarget);
        ControllerSupport.DispatchPointerMotion(fasterHover, Vector2.Zero, 0);
        await Frames(2);
        // ControllerSupport hover must reach the Faster button through its viewport and fire
        // MouseEntered once.
        Expect(ReferenceEquals(fasterHover.Viewport.GuiGetHoveredControl(), pointerPanel.FasterButton) && fasterHovered == 1,
            "The ornate Faster control receives normal mouse hover input.");
        // Only the request event is counted. No SetState call follows these clicks, so the plaque
        // below is still expected to show 1x and Play is still highlighted.
        await NativeClick(root, fasterPointerTarget);
        Expect(fasterPressed == 1,
            "The ornate Faster control handles a normal mouse click.");
        await NativeClick(root, pointerPanel.PauseButton.GetGlobalRect().GetCenter());
        Expect(pausePressed == 1,
            "The ornate Pause control handles its first normal mouse click.");
        Expect(pointerPanel.DisplayedSpeedText == "1x",
            "The shared speed plaque renders the current speed as live text.");
        Expect(pointerPanel.IsHighlighted(pointerPanel.PlayButton) &&
                !pointerPanel.IsHighlighted(pointerPanel.PauseButton),
            "Play remains fully highlighted while the game clock is running.");
        // When paused, the plaque shows a dash even though the label passed in is Paused.
        pointerPanel.SetState(1.0, true, true, true, "Paused");
        Expect(pointerPanel.DisplayedSpeedText == "-",
            "The speed plaque shows a dash while the game clock is paused.");
        Expect(!pointerPanel.IsHighlighted(pointerPanel.PlayButton) &&
                pointerPanel.IsHighlighted(pointerPanel.PauseButton),
            "Pause becomes highlighted and Play is subdued while the clock is paused.");
        // Calling SetState with paused false restores the label passed in.
        pointerPanel.SetState(1.0, false, true, true, "1x");
        Expect(pointerPanel.DisplayedSpeedText == "1x",
            "Resuming restores the selected game speed on the plaque.");
        // At 0.25 with Slower disallowed, only Slower is disabled.
        pointerPanel.SetState(0.25, false, false, true, "0.25x");
        Expect(pointerPanel.SlowerButton.Disabled && !pointerPanel.FasterButton.Disabled,
            "The relative controls disable Slower, but not Faster, at the 0.25x floor.");
        // At 4 with Faster disallowed, only Faster is disabled and the plaque reads 4x.
        pointerPanel.SetState(4.0, false, true, false, "4x");
        Expect(!pointerPanel.SlowerButton.Disabled && pointerPanel.FasterButton.Disabled &&
                pointerPanel.DisplayedSpeedText == "4x",
            "The relative controls disable Faster, but not Slower, at the 4x ceiling.");
        pointerPanel.QueueFree();
        await Frames(2);

        // The track works bar sits at (220, 520) with ZIndex 100, and both request events are
        // counted.
        TrackWorksActionBar trackWorksPanel = new() { Position = new Vector2(220f, 520f), ZIndex = 100 };
        int trackWorksActionsRequested = 0, trackWorksCancelRequested = 0;
        trackWorksPanel.ActionsRequested += () => trackWorksActionsRequested++;
        trackWorksPanel.CancelRequested += () => trackWorksCancelRequested++;
        AddChild(trackWorksPanel);
        // Shown with zero selections, the Actions button is expected to be disabled.
        trackWorksPanel.SetState(true, 0);
        await Frames(2);
        Expect(trackWorksPanel.Visible && trackWorksPanel.ActionsButton.Disabled,
            "Track Works shows its primary-click action strip while waiting for a selection.");
        // Two selections must enable Actions, and the status text must contain the digit 2.
        trackWorksPanel.SetState(true, 2);
        await Frames(2);
        Expect(!trackWorksPanel.ActionsButton.Disabled &&
                trackWorksPanel.StatusText.Contains("2", StringComparison.Ordinal),
            "Selecting track enables the visible Actions button and reports the selection count.");
        // Both buttons are clicked natively. Each request counter must end at exactly 1.
        await NativeClick(root, trackWorksPanel.ActionsButton.GetGlobalRect().GetCenter());
        await NativeClick(root, trackWorksPanel.CancelButton.GetGlobalRect().GetCenter());
        Expect(trackWorksActionsRequested == 1 && trackWorksCancelRequested == 1,
            "Track Works actions and cancellation are both available through ordinary left-click controls.");
        trackWorksPanel.QueueFree();
        await Frames(2);

        Company hillRailCompany = new("Hill Rail", 75m, 100) { Color = "#315BD8" };
        // Two owned edges leave the origin hex, to (1, 0) and (0, -1). The hill station at the
        // origin has track to follow.
        topographyWorld.Edges.Add(new MapEdge(new HexCoordinate(0, 0), new HexCoordinate(1, 0)) { OwnerCompanyId = hillRailCompany.Id });
        topographyWorld.Edges.Add(new MapEdge(new HexCoordinate(0, 0), new HexCoordinate(0, -1)) { OwnerCompanyId = hillRailCompany.Id });
        // A minimal state holding only this world, one company and one station is enough for the
        // structure renderer.
        GameState structureState = new()
        {
            World = topographyWorld,
            Companies = [hillRailCompany],
            Stations = [new Station { Name = "Hill Station", OwnerCompanyId = hillRailCompany.Id, Location = new HexCoordinate(0, 0), CorridorDirection = 2 }],
        };
        CompanyStructureRenderer structureRenderer = new();
        AddChild(structureRenderer);
        await Frames(1);
        // The renderer is already in the tree and has had a frame. Render is called with false as
        // its second argument.
        structureRenderer.Render(structureState, false);
        // owned false is passed because nodes created in code usually have no owner, and
        // FindChildren with owned true would skip them. SingleOrDefault gives null when there is
        // no base and throws when there is more than one.
        MeshInstance3D hilltopStationBase = structureRenderer
            .FindChildren("CurvedStationBase", "MeshInstance3D", true, false)
            .OfType<MeshInstance3D>()
            .SingleOrDefault();
        // Relief is the height of the base mesh's bounding box. A flat base gives 0, and so does a
        // missing base.
        float hilltopPlatformRelief = hilltopStationBase is null ? 0f : hilltopStationBase.Mesh.GetAabb().Size.Y;
        // Subgrade and foundation meshes are counted by name across the whole subtree: no subgrade
        // and exactly one foundation are expected.
        int stationSubgradeCount = structureRenderer.FindChildren("StationSubgrade", "MeshInstance3D", true, false).Count;
        int stationBuildingFoundationCount = structureRenderer.FindChildren("StationBuildingFoundation", "MeshInstance3D", true, false).Count;
        Expect(hilltopStationBase is not null && hilltopPlatformRelief > 0.005f &&
                stationSubgradeCount == 0 && stationBuildingFoundationCount == 1,
            "Hill station platforms follow the track topology without a rectangular subgrade, " +
            $"while the building keeps its own local foundation (relief={hilltopPlatformRelief:0.0000}, " +
            $"subgrades={stationSubgradeCount}, foundations={stationBuildingFoundationCount}).");
        // topographyWorld is not used again after this renderer.
        structureRenderer.QueueFree();

        // A full right-stick X deflection must not count as map motion, while the same deflection
        // on the left stick must.
        Expect(!ControllerSupport.IsMapMotion(new InputEventJoypadMotion
        {
            Axis = JoyAxis.RightX,
            AxisValue = 1f,
        }) && ControllerSupport.IsMapMotion(new InputEventJoypadMotion
        {
            Axis = JoyAxis.LeftX,
            AxisValue = 1f,
        }), "Right stick is dedicated to the pointer while left stick remains map navigation.");

        // The button is clicked at its centre: (2000, 1360) plus half of (320, 110), giving (2160,
        // 1415) in root space.
        Button rootButton = new()
        {
            Name = "RootDetailsButton",
            Text = "Details",
            Position = new Vector2(2000f, 1360f),
            Size = new Vector2(320f, 110f),
            FocusMode = Control.FocusModeEnum.All,
        };
        AddChild(rootButton);
        int rootButtonPresses = 0;
        rootButton.Pressed += () => rootButtonPresses++;

        // The lower window is created first and popped up first, so the upper window ends up on
        // top.
        Window lowerWindow = CreateWindow("LowerWindow", new Vector2I(70, 80));
        // The lower button's centre in root space is (70 + 35 + 90, 80 + 55 + 24) = (195, 159).
        // That lies outside the 360 to 420 X range where the two windows overlap.
        Button lowerButton = CreateButton(lowerWindow, "LowerButton", new Vector2(35f, 55f));
        int lowerPresses = 0;
        lowerButton.Pressed += () => lowerPresses++;

        // The upper window starts at (360, 100). All the controls that follow are direct children
        // of it, which is what RootPoint expects.
        Window upperWindow = CreateWindow("UpperWindow", new Vector2I(360, 100));
        Button upperButton = CreateButton(upperWindow, "UpperButton", new Vector2(35f, 55f));
        int upperPresses = 0;
        int upperRightPresses = 0;
        int upperCloseRequests = 0;
        upperButton.Pressed += () => upperPresses++;
        // Only right-button presses are counted. A release or a left press does not change
        // upperRightPresses.
        upperButton.GuiInput += input => { if (input is InputEventMouseButton button && button.ButtonIndex == MouseButton.Right && button.Pressed) { upperRightPresses++; } };
        // Counts close requests from the native title-bar X, if the probe below reaches it.
        upperWindow.CloseRequested += () => upperCloseRequests++;

        CheckBox toggle = new()
        {
            Name = "Toggle", Text = "Toggle", Position = new Vector2(35f, 125f),
            Size = new Vector2(150f, 45f), FocusMode = Control.FocusModeEnum.All,
        };
        // The check box, slider, spin box and option button are stacked at X 35 with increasing Y.
        upperWindow.AddChild(toggle);
        HSlider slider = new()
        {
            Name = "Slider", Position = new Vector2(35f, 195f), Size = new Vector2(240f, 40f),
            MinValue = 0, MaxValue = 100, Value = 0, FocusMode = Control.FocusModeEnum.All,
        };
        upperWindow.AddChild(slider);
        SpinBox shares = new()
        {
            Name = "Shares", Position = new Vector2(35f, 245f), Size = new Vector2(180f, 42f),
            MinValue = 0, MaxValue = 20, Value = 5, FocusMode = Control.FocusModeEnum.All,
        };
        upperWindow.AddChild(shares);
        OptionButton shareAction = new()
        {
            Name = "ShareAction", Position = new Vector2(35f, 300f), Size = new Vector2(210f, 44f),
            FocusMode = Control.FocusModeEnum.All,
        };
        // Two items, so the option button has a menu worth opening.
        shareAction.AddItem("Sell shares"); shareAction.AddItem("Buy shares");
        // The option button is the last control added to the upper window.
        upperWindow.AddChild(shareAction);

        // Each position is set again after Popup so the windows sit exactly where RootPoint
        // assumes.
        lowerWindow.Popup(); lowerWindow.Position = new Vector2I(70, 80);
        upperWindow.Popup(); upperWindow.Position = new Vector2I(360, 100);
        // Three frames let both windows and their controls lay out before any click.
        await Frames(3);

        // Click sends hover, press and release through ControllerSupport, with one frame after
        // each step.
        await Click(root, rootButton.Position + rootButton.Size / 2f);
        Expect(rootButtonPresses == 1, "Controller pointer activates root-level Details/Found buttons.");

        // The lower window is not the top window at this point. A single press must still activate
        // its button.
        await Click(root, RootPoint(root, lowerWindow, lowerButton));
        await Frames(2);
        Expect(lowerPresses == 1, "An inactive embedded window button clicks on the first press.");

        // The upper button's centre is (360 + 35 + 90, 100 + 55 + 24) = (485, 179).
        await Click(root, RootPoint(root, upperWindow, upperButton));
        await Frames(2);
        Expect(upperPresses == 1, "The top embedded window receives a direct pointer click.");
        // Hover the upper button through the controller pointer path.
        if (!string.Equals(DisplayServer.GetName(), "headless", StringComparison.OrdinalIgnoreCase))
        {
            ControllerSupport.DispatchPointerMotion(
                ControllerSupport.ResolvePointerTarget(root, RootPoint(root, upperWindow, upperButton)), Vector2.Zero, 0);
            await Frames(2);
            Expect(ReferenceEquals(ControllerSupport.FindHoveredButton(root), upperButton),
                "Pointer-mode A trusts the button hovered by the active embedded viewport.");
        }

        // Keep the target stationary across right press and release. A button's
        // built-in left-click path must not turn this into an action.
        Vector2 rightClickPoint = RootPoint(root, upperWindow, upperButton);
        ControllerSupport.PointerTarget rightClickTarget = ControllerSupport.DispatchPointerButton(
            root, rightClickPoint, true, MouseButton.Right);
        await Frames(1);
        ControllerSupport.DispatchPointerButton(rightClickTarget, false, MouseButton.Right);
        await Frames(2);
        // The right press must be counted once, and upperPresses must still be 1 from the earlier
        // left click.
        Expect(upperRightPresses == 1 && upperPresses == 1,
            "RT/R2 dispatches right-click without activating a left-click button action.");

        // A plain Click on the check box must toggle it through Godot's own handling.
        await Click(root, RootPoint(root, upperWindow, toggle));
        await Frames(2);
        Expect(toggle.ButtonPressed, "Toggle buttons retain normal built-in mouse behaviour.");

        Vector2 comboChildPoint = RootPoint(root, upperWindow, shareAction);
        // The option button is first resolved by hit-testing alone, without clicking.
        ControllerSupport.PointerTarget comboChildHit = ControllerSupport.ResolvePointerTarget(root, comboChildPoint);
        BaseButton resolvedCombo = ControllerSupport.FindButtonAtPointer(comboChildHit);
        Expect(ReferenceEquals(resolvedCombo, shareAction),
            $"Controller hit-testing resolves OptionButton (got {resolvedCombo?.Name ?? "none"}).");
        // Clicking must then open the option button's popup menu.
        await Click(root, comboChildPoint);
        await Frames(2);
        PopupMenu shareActionPopup = shareAction.GetPopup();
        Expect(shareActionPopup.Visible, "Controller activation opens OptionButton menus.");
        // The topmost-popup search must find the menu even though the menu cannot take focus.
        Expect(ReferenceEquals(ControllerSupport.FindTopmostOpenPopup(root), shareActionPopup),
            "Open OptionButton menus are discovered even though PopupMenu is unfocusable.");
        // The menu is hidden before the slider drag so it cannot intercept it.
        shareActionPopup.Hide();
        await Frames(2);

        // Points 8 pixels in from each end of the 240-wide track, at half height. In root space
        // they are (360 + 35 + 8, 100 + 195 + 20) = (403, 315) and (627, 315).
        Vector2 leftTrackPoint = RootPoint(root, upperWindow, slider, new Vector2(8f, slider.Size.Y / 2f));
        Vector2 rightTrackPoint = RootPoint(root, upperWindow, slider, new Vector2(slider.Size.X - 8f, slider.Size.Y / 2f));
        // The press, move, drag motion and release run with no frame between them. The relative
        // motion is the difference of the local positions, with the left button held in the mask.
        ControllerSupport.PointerTarget sliderPress = ControllerSupport.DispatchPointerButton(root, leftTrackPoint, true, MouseButton.Left);
        ControllerSupport.PointerTarget sliderDrag = ControllerSupport.MovePointerTarget(sliderPress, rightTrackPoint);
        ControllerSupport.DispatchPointerMotion(sliderDrag, sliderDrag.LocalPosition - sliderPress.LocalPosition, MouseButtonMask.Left);
        ControllerSupport.DispatchPointerButton(sliderDrag, false, MouseButton.Left);
        await Frames(2);
        // After dragging almost to the right end, the value must be at least 80 of 100.
        Expect(slider.Value >= 80f, "Held controller clicks can drag sliders.");

        // The value is reset to 5 so both arrow clicks are judged from a known start.
        shares.Value = 5;
        // The upper arrow is hit 5 pixels from the right edge at 22% of the height. In root space
        // that is (360 + 35 + 175, 100 + 245 + 9.24) = (570, 354.24).
        Vector2 spinUp = RootPoint(root, upperWindow, shares,
            new Vector2(shares.Size.X - 5f, shares.Size.Y * 0.22f));
        await Click(root, spinUp);
        Expect(Mathf.IsEqualApprox((float)shares.Value, 6f),
            "Controller click at a SpinBox upper arrow increments rather than entering its text field.");
        // The lower arrow uses 78% of the 42-pixel height, local Y 32.76, and must bring the value
        // back to 5.
        Vector2 spinDown = RootPoint(root, upperWindow, shares,
            new Vector2(shares.Size.X - 5f, shares.Size.Y * 0.78f));
        await Click(root, spinDown);
        Expect(Mathf.IsEqualApprox((float)shares.Value, 5f),
            "Controller click at a SpinBox lower arrow decrements deterministically.");

        shares.GrabFocus();
        // The check that a D-pad right press matches ui_right relies on the project's input map.
        InputEventJoypadButton paletteRight = new() { ButtonIndex = JoyButton.DpadRight, Pressed = true };
        Expect(paletteRight.IsActionPressed("ui_right"), "Controller D-pad maps to Godot UI navigation actions.");
        // The event is passed with the spin box focused, and the value must rise above 5.
        ControllerSupport.TryAdjustFocusedControl(shares, paletteRight);
        await Frames(2);
        Expect(shares.Value > 5.0, "D-pad can change a focused share-count SpinBox.");
        // Focus moves into the spin box's text field before pointer mode releases focus.
        shares.GetLineEdit().GrabFocus();
        await Frames(1);
        ControllerSupport.ReleasePointerModeControlFocus(root);
        await Frames(1);
        // Focus must stay in the text field after release, so typing is not interrupted.
        Expect(shares.GetLineEdit().HasFocus(), "Moving the pointer away preserves focus while typing in a SpinBox.");

        // The window takes focus first so its button can take focus inside it.
        upperWindow.GrabFocus();
        upperButton.GrabFocus();
        ControllerSupport.ReleasePointerModeControlFocus(root);
        await Frames(1);
        // In contrast to the text field, a focused button must lose focus when pointer mode
        // releases it.
        Expect(!upperButton.HasFocus(), "Pointer mode still clears stale controller focus from buttons.");

        upperButton.GrabFocus();
        InputEventJoypadButton accept = new() { ButtonIndex = JoyButton.A, Pressed = true };
        Expect(accept.IsActionPressed("ui_accept"), "Xbox A / PlayStation Cross maps to ui_accept.");
        // upperPresses must reach 2: one from the earlier direct click plus this activation. The
        // right-click added none.
        ControllerSupport.TryActivateControl(upperButton);
        await Frames(2);
        Expect(upperPresses == 2, "Xbox A / PlayStation Cross activates a focused button.");

        // The native close X is only probed when the embedded window exposes
        // a title bar height.
        float titleHeight = ControllerSupport.GetEmbeddedTitleHeight(upperWindow);
        if (titleHeight > 0f)
        {
            // The target is half a title height in from the right edge and half a title height
            // above the window top. With a title height of 30 this is (360 + 350 - 15, 100 - 15) =
            // (695, 85).
            await Click(root, EmbeddedToRootPoint(root, new Vector2(
                upperWindow.Position.X + upperWindow.Size.X - titleHeight / 2f,
                upperWindow.Position.Y - titleHeight / 2f)));
            Expect(upperCloseRequests == 1, "Controller pointer clicks the native top-right X.");
        }
        else
        {
            // Logs the skip, so a headless run shows why no close assertion was recorded.
            GD.Print("CONTROLLER_SUPPORT_SMOKE: native title decoration unavailable headlessly; close-zone assertion skipped");
        }

        // First throws if the Vista state has no companies.
        Company selectedCompany = vistaSimulation.State.Companies.First();
        CompanyOverviewPanel companyOverview = new();
        int cargoLinkActivations = 0;
        // All four link events feed one counter, so exactly one activation is expected from the
        // single emitted press.
        companyOverview.CargoFactoryViewRequested += _ => cargoLinkActivations++;
        companyOverview.CargoWarehouseViewRequested += _ => cargoLinkActivations++;
        companyOverview.CargoHeadquartersViewRequested += _ => cargoLinkActivations++;
        companyOverview.CargoTrainViewRequested += _ => cargoLinkActivations++;
        AddChild(companyOverview);
        // The first player's id is passed, or null if there are no players.
        companyOverview.Open(vistaSimulation.State, selectedCompany,
            vistaSimulation.State.Players.FirstOrDefault()?.Id);
        await Frames(3);
        Control cargoPortfolio = companyOverview.FindChild("CargoPortfolio", true, false) as Control;
        Label cargoPortfolioTitle = companyOverview.FindChild("CargoPortfolioTitle", true, false) as Label;
        Label warehouseHeading = companyOverview.FindChild("WarehouseInventoryHeading", true, false) as Label;
        // The portfolio must be wider than 300 pixels. Its title must be wider than 160 and
        // shorter than 40, and the portfolio must sit below the warehouse heading.
        Expect(cargoPortfolio is not null && cargoPortfolio.Size.X > 300f &&
                cargoPortfolioTitle is not null && cargoPortfolioTitle.Size.X > 160f && cargoPortfolioTitle.Size.Y < 40f &&
                warehouseHeading is not null && cargoPortfolio.GlobalPosition.Y > warehouseHeading.GlobalPosition.Y,
            "The horizontal cargo portfolio follows warehouse inventory in the company overview.");
        // With a null portfolio, cargoLink becomes null and the checks below fail without
        // throwing.
        LinkButton cargoLink = cargoPortfolio?.FindChildren("*", "LinkButton").OfType<LinkButton>().FirstOrDefault();
        Expect(cargoLink is not null,
            "Cargo holdings expose clickable links to their factories, stores, headquarters or trains.");
        // The Pressed signal is emitted directly, skipping pointer input, to check only the link's
        // handler.
        cargoLink?.EmitSignal(BaseButton.SignalName.Pressed);
        Expect(cargoLinkActivations == 1,
            "Cargo location links dispatch navigation for the linked holding.");
        companyOverview.Hide();
        companyOverview.QueueFree();

        // Finds a company that has a service on a route with at least two stops. First throws if
        // none exists.
        Company visualRouteCompany = vistaSimulation.State.Companies.First(company =>
            vistaSimulation.State.TrainServices.Any(service => service.CompanyId == company.Id &&
                vistaSimulation.State.TrainRoutes.Any(route => route.Id == service.TrainRouteId && route.Stops.Count >= 2)));
        TrainOverviewPanel trainDepot = new TrainOverviewPanel();
        bool mapRouteRequested = false; int depotCommands = 0;
        trainDepot.MapRouteRequested += () => mapRouteRequested = true;
        // CommandRequested is assigned, not added to. Every command is counted, but only
        // route-save and service-assign commands are applied to the simulation.
        trainDepot.CommandRequested = command =>
        {
            depotCommands++;
            if (command is SaveTrainRouteCommand or AssignTrainServiceCommand)
            {
                vistaSimulation.Apply(command);
            }
        };
        // Treasury and Operations are raised to at least 1000000 and 20, so a purchase button is
        // expected to be enabled.
        visualRouteCompany.Treasury = Math.Max(visualRouteCompany.Treasury, 1000000m);
        visualRouteCompany.Operations = Math.Max(visualRouteCompany.Operations, 20);
        AddChild(trainDepot);
        trainDepot.Open(vistaSimulation.State, visualRouteCompany, true);
        await Frames(3);
        // The buy button is matched by its localised text and must be enabled.
        Button availableTrainButton = trainDepot.FindChildren("*", "Button").OfType<Button>()
            .FirstOrDefault(button => button.Text == GameLocalization.Text("TRAIN_BUY_BUTTON") && !button.Disabled);
        Expect(availableTrainButton is not null, "Available trains expose an enabled purchase button.");
        if (availableTrainButton is not null)
        {
            // The button's global rect centre is offset by the depot's Position to reach root
            // space, the same conversion RootPoint makes for embedded windows.
            Vector2 availableTrainPoint = trainDepot.Position + availableTrainButton.GetGlobalRect().GetCenter();
            trainDepot.GrabFocus();
            await Frames(1);
            ControllerSupport.PointerTarget buttonTarget = ControllerSupport.ResolvePointerTarget(root, availableTrainPoint);
            ControllerSupport.DispatchPointerMotion(buttonTarget, Vector2.Zero, 0);
            await Frames(1);
            Viewport embeddedViewport = buttonTarget.Viewport;
            // The press is pushed straight into the embedded viewport, with the left button in the
            // mask, in local coordinates.
            embeddedViewport.PushInput(new InputEventMouseButton
            {
                ButtonIndex = MouseButton.Left, ButtonMask = MouseButtonMask.Left, Pressed = true,
                Position = buttonTarget.LocalPosition, GlobalPosition = buttonTarget.LocalPosition,
            }, true);
            await Frames(1);
            // While the press is held, the treasury drops by 1 and the view is refreshed. The
            // pressed button instance must survive the refresh.
            visualRouteCompany.Treasury -= 1m;
            trainDepot.RefreshView();
            await Frames(2);
            Expect(GodotObject.IsInstanceValid(availableTrainButton) && availableTrainButton.IsInsideTree(),
                "A live Train Depot refresh keeps the pressed Available-train button instance stable.");
            Viewport repeatedViewport = buttonTarget.Viewport;
            // The release is pushed into the viewport of the same resolved target, with an empty
            // button mask.
            repeatedViewport.PushInput(new InputEventMouseButton
            {
                ButtonIndex = MouseButton.Left, ButtonMask = 0, Pressed = false,
                Position = buttonTarget.LocalPosition, GlobalPosition = buttonTarget.LocalPosition,
            }, true);
            await Frames(2);
            // Pressed is emitted directly. Exactly one command must be counted across the pushed
            // press, the release and this signal.
            availableTrainButton.EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(1);
            Expect(depotCommands == 1,
                "The stable Available-train button retains its purchase handler after a live refresh.");
        }

        // The Create on Map button is found by its localised text.
        Button mapRouteButton = trainDepot.FindChildren("*", "Button").OfType<Button>()
            .FirstOrDefault(button => button.Text == GameLocalization.Text("TRAIN_ROUTE_CREATE_BY_MAP"));
        Expect(mapRouteButton is not null, "Train routes expose a Create on Map choice.");
        mapRouteButton?.EmitSignal(BaseButton.SignalName.Pressed);
        await Frames(2);
        // The draft must be active with one location, the depot hidden, and MapRouteRequested
        // raised.
        Expect(mapRouteRequested && trainDepot.IsMapRouteDraftActive && !trainDepot.Visible &&
                trainDepot.MapRouteLocations.Count == 1,
            "Create on Map minimises the depot and starts a visual route at the selected stop.");
        if (trainDepot.MapRouteLocations.Count == 1)
        {
            HexCoordinate startingLocation = trainDepot.MapRouteLocations[0];
            // Searches every other hex and takes the first one that offers a stop choice.
            // GetMapRouteStopChoices is used as a method group, so each hex can give several
            // choices.
            TrainOverviewPanel.MapRouteStopChoice mapRouteChoice = vistaSimulation.State.World.Hexes.Keys
                .Where(location => location != startingLocation)
                .SelectMany(trainDepot.GetMapRouteStopChoices)
                .FirstOrDefault();
            Expect(mapRouteChoice is not null, "Visual route test company has another connected stop.");
            if (mapRouteChoice is not null)
            {
                RouteDraftPreviewRenderer routePreview = new();
                AddChild(routePreview);
                // The preview gets the current draft plus the candidate location, with true as its
                // fourth argument.
                routePreview.SetPreview(vistaSimulation.State.World, trainDepot.MapRouteLocations,
                    mapRouteChoice.Location, true, mapRouteChoice.Label);
                Expect(routePreview.GetChildCount() == 1,
                    "Visual route drafting builds a raised 3D route preview and stop marker.");
                // The stop label is looked up by name under the preview's single child.
                Label3D previewStopLabel = routePreview.GetChild(0).GetNodeOrNull<Label3D>("RouteDraftStopLabel");
                Expect(previewStopLabel is not null &&
                        previewStopLabel.Modulate == new Color("#7CE7F2") &&
                        previewStopLabel.RenderPriority > 0,
                    "Visual route prompts use a distinct planning colour and render above map labels.");
                // The first three hex keys stand in for a three-stop route. Stop index 1, the
                // middle one, is dragged 0.25 and 0.15 off its centre.
                List<HexCoordinate> adjacentRoute = vistaSimulation.State.World.Hexes.Keys.Take(3).ToList();
                if (adjacentRoute.Count == 3)
                {
                    Vector3 draggedStopPosition = HexGeometry.Centre(adjacentRoute[1]) + new Vector3(0.25f, 0f, 0.15f);
                    routePreview.SetEditPreview(vistaSimulation.State.World, adjacentRoute, 1,
                        draggedStopPosition, true, mapRouteChoice.Label);
                    // Counts ArrayMesh instances under the last Node3D child. Two means both arcs
                    // next to the dragged stop were rebuilt.
                    int modifiedUnits = routePreview
                        .GetChildren().OfType<Node3D>().Last().GetChildren().OfType<MeshInstance3D>()
                        .Count(mesh => mesh.Mesh is ArrayMesh);
                    Expect(modifiedUnits == 2,
                        "Dragging a middle route stop redraws both neighbouring arcs to the pointer " +
                        $"(found {modifiedUnits}).");
                }
                routePreview.Clear();
                routePreview.QueueFree();
                // Selecting the same choice twice must first return Added and then Completed.
                ValteBex.UI.TrainOverviewPanel.MapRouteSelectionResult firstSelection =
                    trainDepot.SelectMapRouteStop(mapRouteChoice, out _);
                ValteBex.UI.TrainOverviewPanel.MapRouteSelectionResult doubleClickSelection =
                    trainDepot.SelectMapRouteStop(mapRouteChoice, out _);
                Expect(firstSelection == ValteBex.UI.TrainOverviewPanel.MapRouteSelectionResult.Added &&
                        doubleClickSelection == ValteBex.UI.TrainOverviewPanel.MapRouteSelectionResult.Completed,
                    "Selecting a stop adds it; selecting the current stop again completes the visual route.");
                // After completion the depot is visible again with two draft stops: the starting
                // stop and the one added.
                trainDepot.CompleteMapRouteDraft();
                await Frames(2);
                Expect(trainDepot.Visible && !trainDepot.IsMapRouteDraftActive && trainDepot.DraftStopCount == 2,
                    "A completed visual route reopens the depot with the editable route list intact.");
            }
        }

        // The depot is reopened, and the second tab is selected when a TabContainer exists.
        trainDepot.Open(vistaSimulation.State, visualRouteCompany, true);
        TabContainer depotTabs = trainDepot.FindChildren("*", "TabContainer").OfType<TabContainer>().FirstOrDefault();
        if (depotTabs is not null)
        {
            depotTabs.CurrentTab = 1;
        }
        await Frames(3);
        // The map-edit button is found by its icon path suffix, not by text, because route card
        // actions have no captions.
        Button mapEditButton = trainDepot.FindChildren("*", "Button").OfType<Button>()
            .FirstOrDefault(button => button.Icon?.ResourcePath.EndsWith("route_map_edit.svg", StringComparison.Ordinal) == true && !button.Disabled);
        HBoxContainer routeCardActions = mapEditButton?.GetParent() as HBoxContainer;
        LineEdit trainNameEditor = trainDepot.FindChild("TrainNameEditor", true, false) as LineEdit;
        // The action row must sit in a bottom-aligned card next to a consist preview, with
        // 12-pixel separation. It must hold four icon-only, 24 by 24 buttons that do not expand.
        // The name editor must use the selected-surface background colour.
        Expect(routeCardActions?.GetParent() is VBoxContainer cardContent &&
                cardContent.SizeFlagsVertical == Control.SizeFlags.ShrinkEnd &&
                cardContent.GetChildren().OfType<ValteBex.UI.TrainConsistPreview>().Any() &&
                routeCardActions.GetThemeConstant("separation") == 12 &&
                routeCardActions.GetChildren().OfType<Button>().Count() == 4 &&
                routeCardActions.GetChildren().OfType<Button>().All(button =>
                    string.IsNullOrEmpty(button.Text) && button.Icon is not null &&
                    button.CustomMinimumSize == new Vector2(24, 24) &&
                    button.SizeFlagsHorizontal != Control.SizeFlags.ExpandFill) &&
                trainNameEditor?.GetThemeStylebox("normal") is StyleBoxFlat nameEditStyle &&
                nameEditStyle.BgColor == GameTheme.SurfaceSelected,
            "An assigned owned train places four spaced compact actions against the card edge and distinguishes its name input.");
        // The flag is cleared so this check sees only the request raised by the edit button.
        mapRouteRequested = false;
        mapEditButton?.EmitSignal(BaseButton.SignalName.Pressed);
        await Frames(2);
        Expect(mapRouteRequested && trainDepot.IsMapRouteEditingExisting &&
                trainDepot.MapRouteLocations.Count >= 2 && !trainDepot.Visible,
            "Edit Route on Map minimises the depot and shows the existing route as a draggable draft.");
        // ToList takes a copy, so later drag and reset steps on the draft cannot change this
        // snapshot.
        List<HexCoordinate> savedRouteLocations = trainDepot.MapRouteLocations.ToList();
        // Identify the saved route being edited so cancelling can be checked
        // against it.
        TrainRoute savedRouteBeingEdited = vistaSimulation.State.TrainRoutes.FirstOrDefault(route =>
            route.CompanyId == visualRouteCompany.Id &&
            route.Stops.Select(stop => stop.Location).SequenceEqual(savedRouteLocations));
        if (trainDepot.IsMapRouteEditingExisting && trainDepot.MapRouteLocations.Count >= 2)
        {
            // The second stop is remembered, and a stop outside the draft is added so the count
            // reaches at least 3 before the duplicate drag.
            HexCoordinate movedStop = trainDepot.MapRouteLocations[1];
            var replacementChoice = vistaSimulation.State.World.Hexes.Keys
                .Where(location => !trainDepot.MapRouteLocations.Contains(location))
                .SelectMany(trainDepot.GetMapRouteStopChoices)
                .FirstOrDefault();
            if (replacementChoice is not null)
            {
                trainDepot.SelectMapRouteStop(replacementChoice, out _);
            }
            TrainOverviewPanel.MapRouteStopChoice movedToExistingStop = trainDepot.GetMapRouteStopChoices(movedStop).FirstOrDefault();
            int draftStopCountBeforeDuplicateMove = trainDepot.DraftStopCount;
            // Stop 0 is dragged onto the remembered existing stop. The drag must succeed and leave
            // one fewer stop.
            bool duplicateDragApplied = movedToExistingStop is not null &&
                trainDepot.ApplyMapRouteStopDrag(0, movedToExistingStop, out _);
            Expect(draftStopCountBeforeDuplicateMove >= 3 && duplicateDragApplied &&
                    trainDepot.DraftStopCount == draftStopCountBeforeDuplicateMove - 1,
                "Dropping a dragged route stop onto an existing stop removes the dragged original.");
        }
        // Reset must return true and put the draft back to the snapshot while staying in map
        // editing.
        bool resetMoved = trainDepot.ResetMapRouteDraft();
        Expect(resetMoved && trainDepot.IsMapRouteEditingExisting && !trainDepot.Visible &&
                trainDepot.MapRouteLocations.SequenceEqual(savedRouteLocations),
            "Resetting a map route edit restores the saved route and keeps map editing active.");
        // The edit is cancelled with true as the argument, and the saved route's stops must match
        // the snapshot.
        trainDepot.CancelMapRouteDraft(true);
        await Frames(2);
        Expect(trainDepot.Visible && savedRouteBeingEdited is not null &&
                savedRouteBeingEdited.Stops.Select(stop => stop.Location).SequenceEqual(savedRouteLocations),
            "Cancelling map route editing reopens the depot and leaves the saved route unchanged.");
        // A service using the saved route is needed to open editing from a train. Without one the
        // check is skipped.
        TrainService assignedServiceToEditOnMap = savedRouteBeingEdited is null ? null :
            vistaSimulation.State.TrainServices.FirstOrDefault(service => service.TrainRouteId == savedRouteBeingEdited.Id);
        if (assignedServiceToEditOnMap is not null)
        {
            mapRouteRequested = false;
            // Editing is opened by the service's train id instead of through the depot buttons.
            trainDepot.BeginMapRouteEdit(vistaSimulation.State, visualRouteCompany,
                assignedServiceToEditOnMap.CompanyTrainId, true);
            await Frames(2);
            Expect(mapRouteRequested && trainDepot.IsMapRouteEditingExisting && !trainDepot.Visible,
                "A selected train can open its assigned route directly in the visual map editor.");
            trainDepot.CancelMapRouteDraft(true);
            await Frames(2);
        }

        // Picks the company's first train. When it has none, the Quick Route checks are skipped.
        CompanyTrain quickRouteTrain = vistaSimulation.State.CompanyTrains.FirstOrDefault(train => train.CompanyId == visualRouteCompany.Id);
        if (quickRouteTrain is not null)
        {
            // Detach the train from any service so that it starts idle.
            vistaSimulation.State.TrainServices.RemoveAll(service => service.CompanyTrainId == quickRouteTrain.Id);
            quickRouteTrain.AssignedServiceId = null;
            quickRouteTrain.RunState = TrainRunState.Idle;
            trainDepot.Open(vistaSimulation.State, visualRouteCompany, true);
            TabContainer quickTabs = trainDepot.FindChildren("*", "TabContainer").OfType<TabContainer>().FirstOrDefault();
            if (quickTabs is not null)
            {
                quickTabs.CurrentTab = 1;
            }
            await Frames(3);
            // The Pick Starting Stop button is found by its localised text. The consist preview is
            // looked for in the same VBox parent.
            Button quickRouteButton = trainDepot.FindChildren("*", "Button").OfType<Button>()
                .FirstOrDefault(button => button.Text == GameLocalization.Text("TRAIN_QUICK_ROUTE_PICK_START"));
            VBoxContainer quickRouteStatus = quickRouteButton?.GetParent() as VBoxContainer;
            ValteBex.UI.TrainConsistPreview idleConsistPreview = quickRouteStatus?.GetChildren()
                .OfType<ValteBex.UI.TrainConsistPreview>().FirstOrDefault();
            // An idle train's consist preview must not be processing, so it stays still.
            Expect(idleConsistPreview is not null && !idleConsistPreview.IsProcessing(),
                "An idle owned train is stationary on depot track with Pick Starting Stop beneath it.");
            mapRouteRequested = false;
            quickRouteButton?.EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(2);
            // Quick Route starts with no locations and in a state that waits for a starting stop.
            Expect(mapRouteRequested && trainDepot.IsMapRouteAwaitingStart &&
                    trainDepot.MapRouteLocations.Count == 0 && !trainDepot.Visible,
                "Quick Route opens the map in a distinct pick-starting-stop state.");
            // Takes the first hex that offers any stop choice as the start.
            TrainOverviewPanel.MapRouteStopChoice chosenStart = vistaSimulation.State.World.Hexes.Keys
                .SelectMany(trainDepot.GetMapRouteStopChoices).FirstOrDefault();
            Expect(chosenStart is not null, "Quick Route offers a connected starting stop.");
            if (chosenStart is not null)
            {
                RouteDraftPreviewRenderer quickStartPreview = new();
                AddChild(quickStartPreview);
                // An empty location list asks the preview for the zero-stop case with just a
                // candidate.
                quickStartPreview.SetPreview(vistaSimulation.State.World, [], chosenStart.Location,
                    true, chosenStart.Label);
                Expect(quickStartPreview.GetChildCount() == 1 && quickStartPreview.GetChild(0).GetChildCount() >= 2,
                    "The zero-stop route preview highlights and labels a candidate starting stop.");
                quickStartPreview.Clear();
                quickStartPreview.QueueFree();
                // The first selection must be Added, must leave the waiting state, and must give
                // one draft stop.
                var firstResult = trainDepot.SelectMapRouteStop(chosenStart, out _);
                Expect(firstResult == ValteBex.UI.TrainOverviewPanel.MapRouteSelectionResult.Added &&
                        !trainDepot.IsMapRouteAwaitingStart && trainDepot.DraftStopCount == 1,
                    "The first Quick Route map click becomes the route's starting stop.");
                // The destination must differ from the start and have a non-null track path for
                // this company.
                TrainOverviewPanel.MapRouteStopChoice chosenDestination = vistaSimulation.State.World.Hexes.Keys
                    .Where(location => location != chosenStart.Location &&
                        TrackRouteFinder.FindPath(vistaSimulation.State, visualRouteCompany.Id,
                            chosenStart.Location, location) is not null)
                    .SelectMany(trainDepot.GetMapRouteStopChoices)
                    .FirstOrDefault();
                Expect(chosenDestination is not null, "Quick Route offers a reachable destination stop.");
                if (chosenDestination is not null)
                {
                    // The first selection adds the destination, and the second completes the draft
                    // before CompleteMapRouteDraft.
                    trainDepot.SelectMapRouteStop(chosenDestination, out _);
                    trainDepot.SelectMapRouteStop(chosenDestination, out _);
                    trainDepot.CompleteMapRouteDraft();
                    await Frames(2);
                    // The manual-service button is found by its localised text after completion.
                    Button quickManualButton = trainDepot.FindChildren("*", "Button").OfType<Button>()
                        .FirstOrDefault(button => button.Text == GameLocalization.Text("TRAIN_QUICK_ROUTE_MANUAL_SERVICE"));
                    Expect(quickManualButton is not null, "A completed Quick Route offers manual service configuration.");
                    quickManualButton?.EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(2);
                    TrainService createdQuickService = vistaSimulation.State.TrainServices.FirstOrDefault(service =>
                        service.CompanyTrainId == quickRouteTrain.Id);
                    // The new service must exist for this train, be neither enabled nor running,
                    // and be the train's assigned service.
                    Expect(createdQuickService is not null && !createdQuickService.IsEnabled &&
                            !createdQuickService.IsRunning && quickRouteTrain.AssignedServiceId == createdQuickService.Id,
                        "Manual Quick Route creation assigns the new stopped service to its originating train.");
                }
            }
            // Cancels a draft that is still open, for example when no destination was found, with
            // false as the argument.
            if (trainDepot.IsMapRouteDraftActive)
            {
                trainDepot.CancelMapRouteDraft(false);
            }
        }

        // Shutdown is called on the depot before it is queued for freeing, followed by the windows
        // and the root button.
        trainDepot.Hide();
        trainDepot.Shutdown();
        trainDepot.QueueFree();
        lowerWindow.QueueFree();
        upperWindow.QueueFree();
        rootButton.QueueFree();
    }

    /// <summary>
    /// Creates a resizable 350 by 380 window, with a minimum of 300 by 350, as a child of this
    /// node. It stays unshown until Popup is called.
    /// </summary>
    private Window CreateWindow(string name, Vector2I position)
    {
        Window window = new()
        {
            Name = name,
            Position = position,
            Size = new Vector2I(350, 380),
            MinSize = new Vector2I(300, 350),
            Title = name,
            Unresizable = false,
        };
        AddChild(window);
        return window;
    }

    /// <summary>
    /// Creates a focusable 180 by 48 button inside the given window, so its Position is local to
    /// that window.
    /// </summary>
    private static Button CreateButton(Window window, string name, Vector2 position)
    {
        Button button = new()
        {
            Name = name,
            Text = name,
            Position = position,
            Size = new Vector2(180f, 48f),
            FocusMode = Control.FocusModeEnum.All,
        };
        window.AddChild(button);
        return button;
    }

    /// <summary>
    /// Adds the window position, the control position and a local point (the control's centre by
    /// default). This suits controls that are direct children of the window. For the upper button
    /// the result is (360, 100) + (35, 55) + (90, 24) = (485, 179).
    /// </summary>
    private static Vector2 RootPoint(Window root, Window window, Control control, Vector2? localPoint = null)
    {
        Vector2 windowOrigin = window.Position;
        return windowOrigin + control.Position + (localPoint ?? control.Size / 2f);
    }

    /// <summary>
    /// Returns the point unchanged. The close-X caller already builds it from the window's Position
    /// and Size.
    /// </summary>
    private static Vector2 EmbeddedToRootPoint(Window root, Vector2 embeddedPoint)
    {
        return embeddedPoint;
    }

    /// <summary>
    /// Sends hover, press and release through ControllerSupport, one frame apart. The release goes
    /// to the target the press returned.
    /// </summary>
    private async Task Click(Window root, Vector2 position)
    {
        ControllerSupport.DispatchPointerMotion(ControllerSupport.ResolvePointerTarget(root, position), Vector2.Zero, 0);
        await Frames(1);
        ControllerSupport.PointerTarget capture = ControllerSupport.DispatchPointerButton(root, position, true, MouseButton.Left);
        await Frames(1);
        ControllerSupport.DispatchPointerButton(capture, false, MouseButton.Left);
        await Frames(1);
    }

    /// <summary>
    /// Resolves the viewport under the point, hovers, then pushes a left press and release straight
    /// into that viewport, one frame apart. Passing true to PushInput marks the positions as
    /// already local to that viewport.
    /// </summary>
    private async Task NativeClick(Window root, Vector2 position)
    {
        ControllerSupport.PointerTarget target = ControllerSupport.ResolvePointerTarget(root, position);
        ControllerSupport.DispatchPointerMotion(target, Vector2.Zero, 0);
        await Frames(1);
        target.Viewport.PushInput(new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left, ButtonMask = MouseButtonMask.Left, Pressed = true,
            Position = target.LocalPosition, GlobalPosition = target.LocalPosition,
        }, true);
        await Frames(1);
        target.Viewport.PushInput(new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left, ButtonMask = 0, Pressed = false,
            Position = target.LocalPosition, GlobalPosition = target.LocalPosition,
        }, true);
        await Frames(1);
    }

    /// <summary>
    /// Awaits the tree's ProcessFrame signal count times. A count of 0 returns at once.
    /// </summary>
    private async Task Frames(int count)
    {
        for (int index = 0; index < count; index++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    /// <summary>
    /// Records the description when the condition is false and never throws, so later checks still
    /// run after a failure.
    /// </summary>
    private void Expect(bool condition, string description)
    {
        if (!condition)
        {
            _failures.Add(description);
        }
    }
}
