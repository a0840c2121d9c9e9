/*
 * Measures frame rate and rendering cost of the running world scene, optionally with one feature
 * turned off, and prints VISTA_ lines once. _Ready reads the user command-line arguments, applies
 * the chosen variant and stationary camera, and turns on GPU/CPU render timing for the
 * World3DViewport with vsync and the frame cap off. _Process ignores the first five seconds,
 * records per-frame values until fifteen seconds have passed, then prints script timings, geometry
 * counts per visual tree, and a summary.
 */
using System.Diagnostics;
using System.Reflection;
using Godot;
using ValteBex.Rendering;
namespace ValteBex.Tests;

public partial class VistaPerformanceProbe : Node
{
    private readonly List<double> _frames = [];
    private readonly List<double> _gpu = [], _cpu = [];
    private Rid _viewport;
    private double _elapsed;
    private string _variant = "baseline";
    private bool _reported;
    public override void _Ready()
    {
        // Takes the text after the first '=' of "--vista-profile=..." and uses "baseline" when the
        // argument is absent.
        _variant = OS.GetCmdlineUserArgs().FirstOrDefault(a =>
            a.StartsWith("--vista-profile="))?.Split('=')[1] ?? "baseline";
        var root = GetTree().Root;
        var viewport = (SubViewport)root.FindChild("World3DViewport", true, false)!;
        _viewport = viewport.GetViewportRid();
        RenderingServer.ViewportSetMeasureRenderTime(_viewport, true);
        // Vsync and the frame cap are turned off so frame times are not limited by display
        // refresh.
        DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
        Engine.MaxFps = 0;
        if (OS.GetCmdlineUserArgs().Contains("--vista-stationary"))
        {
            var view = (WorldView3D)root.FindChild("WorldView3D", true, false)!;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var type = view.GetType();
            // The camera's private size is set to its maximum overview size and the transform is
            // applied again. Blocking interaction then stops input from moving the view during the
            // run.
            type.GetField("_cameraSize", flags)!.SetValue(view,
                type.GetField("_maximumOverviewSize", flags)!.GetValue(view));
            type.GetMethod("ApplyCameraTransform", flags)!.Invoke(view, null);
            view.SetCameraInteractionBlocked(true);
        }
        if (_variant == "no-trains")
        {
            var renderer = (TrainRenderer)root.FindChild("TrainRenderer", true, false)!;
            renderer.Visible = false;
            renderer.SetProcess(false);
        }
        if (_variant == "no-shadows")
            ((DirectionalLight3D)root.FindChild("Sun", true, false)!).ShadowEnabled = false;
        if (_variant == "no-ao")
            ((WorldEnvironment)root.FindChild("WorldEnvironment", true, false)!).Environment.SsaoEnabled = false;
        if (_variant == "flat")
            ((RollingLandscape)root.FindChild("RollingLandscape", true, false)!).SetStrength(0f);
        if (_variant == "no-dof")
            ((WorldView3D)root.FindChild("WorldView3D", true, false)!).SetDepthOfFieldStrength(0f);
    }

    public override void _Process(double delta)
    {
        _elapsed += delta;
        // The first five seconds are a warm-up and are not recorded. _reported stops collection
        // after the single report.
        if (_elapsed < 5 || _reported) return;
        ValteBex.Rendering.RenderTiming.Enabled = true;
        _frames.Add(delta * 1000);
        _gpu.Add(RenderingServer.ViewportGetMeasuredRenderTimeGpu(_viewport));
        _cpu.Add(RenderingServer.ViewportGetMeasuredRenderTimeCpu(_viewport));
        // Samples are taken from 5 to 15 seconds of accumulated delta, about ten seconds of
        // frames.
        if (_elapsed < 15) return;
        _reported = true;
        ValteBex.Rendering.RenderTiming.Enabled = false;
        foreach (var (name, (ticks, calls)) in ValteBex.Rendering.RenderTiming.Totals)
            GD.Print($"VISTA_SCRIPT {name} ms_per_frame={ticks * 1000.0 / Stopwatch.Frequency / _frames.Count:F3} calls_per_frame={(double)calls / _frames.Count:F1}");
        var nodes = GetTree().Root.FindChildren("*", "GeometryInstance3D", true, false).Cast<Node>();
        foreach (var group in nodes.GroupBy(n =>
        {
            // Count each visual tree once at its WorldView3D child.
            var current = n;
            // A node outside WorldView3D climbs all the way to the root and is counted under the
            // root's name.
            while (current.GetParent() is { } parent && parent.Name != "WorldView3D")
                current = parent;
            return current.Name.ToString();
        }))
            GD.Print($"VISTA_GEOMETRY {group.Key}={group.Count()}");
        _frames.Sort();
        // The list is sorted so the 95th percentile can be read by index, for example index 950 of
        // 1000 frames. Draw and primitive counts come only from the most recent frame, not from an
        // average.
        GD.Print($"VISTA_PROFILE variant={_variant} frames={_frames.Count} fps={1000 / _frames.Average():F1} mean_ms={_frames.Average():F2} p95_ms={_frames[(int)(_frames.Count * .95)]:F2} gpu_ms={_gpu.Average():F2} render_cpu_ms={_cpu.Average():F2} draws={RenderingServer.ViewportGetRenderInfo(_viewport, RenderingServer.ViewportRenderInfoType.Visible, RenderingServer.ViewportRenderInfo.DrawCallsInFrame)} primitives={RenderingServer.ViewportGetRenderInfo(_viewport, RenderingServer.ViewportRenderInfoType.Visible, RenderingServer.ViewportRenderInfo.PrimitivesInFrame)}");
    }
}
