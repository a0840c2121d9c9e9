/*
 * Builds a 25 by 25 hex world with a water strip, attaches a RollingLandscape, and checks its
 * height, picking, changes to nearby nodes and cache pruning as a smoke test that ends itself. The
 * async _Ready awaits process frames between steps so the landscape node can act on the nodes
 * added beside it. A failing Check throws into the catch, which logs the error and quits with exit
 * code 1. A full pass prints one summary line and quits with 0, so a script can judge the result
 * from the exit code alone.
 */
using System;
using Godot;
using ValteBex.Rendering;
using ValteBex.World;

namespace ValteBex.Tests;

public partial class RollingLandscapeSmoke : Node3D
{
    public override async void _Ready()
    {
        try
        {
            var world = new World.World { GenerationSeed = 1234 };
            for (int x = -12; x <= 12; ++x)
                for (int z = -12; z <= 12; ++z)
                {
                    var coordinate = new HexCoordinate(x, z);
                    // Columns x from -12 to -8 are water, five of the twenty-five, so the origin
                    // sits on plains three columns inland from the shore.
                    world.Hexes[coordinate] = new Hex(coordinate, x < -7 ? TerrainType.Water : TerrainType.Plains, false);
                }
            var relief = new RollingLandscape();
            AddChild(relief);
            relief.SetWorld(world);
            // Until SetStrength is called the relief must be flat, giving zero height at the
            // origin.
            Check(relief.Height(Vector3.Zero) == 0f, "Flat default changed");
            relief.SetStrength(1f);
            float gentle = relief.Height(Vector3.Zero);
            Check(gentle > 0.05f, "No inland relief");
            relief.SetStrength(3f);
            // Height must scale linearly with strength: if strength 1 gives 0.2 at the origin,
            // strength 3 must give 0.6 within float tolerance.
            Check(Mathf.IsEqualApprox(relief.Height(Vector3.Zero), gentle * 3f), "Strength does not scale relief");
            foreach (var hex in world.Hexes.Values)
                if (hex.Terrain == TerrainType.Water)
                {
                    var centre = HexGeometry.Centre(hex.Coordinate);
                    for (int corner = 0; corner < 6; ++corner)
                    {
                        float angle = corner * Mathf.Tau / 6f;
                        // Samples six points one unit from each water hex centre at 60 degree
                        // steps, and every one must stay below 0.0001, so the sea is not raised.
                        Check(relief.Height(centre + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle))) < 0.0001f, "Sea corner moved");
                    }
                }
            Check(relief.IntersectRay(new Vector3(0, 10, 0), Vector3.Down, out var hit), "Picking missed land");
            // The picked point must sit 0.12 above the relief height at that same spot.
            Check(Mathf.Abs(hit.Y - relief.Height(hit) - 0.12f) < 0.001f, "Picking height differs from land");
            var material = new StandardMaterial3D { AlbedoColor = Colors.Green };
            var mesh = new MeshInstance3D { Mesh = new BoxMesh(), MaterialOverride = material };
            AddChild(mesh);
            var label = new Label3D { Text = "Test", Position = Vector3.Up };
            AddChild(label);
            var locomotive = new Node3D { Scale = Vector3.One * 0.7f };
            AddChild(locomotive);
            var chimney = new Vector3(0f, 0.39f, 0.27f);
            var exhaustMaterial = new StandardMaterial3D();
            // With LocalCoords false, emitted particles stay in world space, and the shared
            // exhaustMaterial lets the test later confirm that the draw pass was not replaced.
            var exhaust = new GpuParticles3D
            {
                Position = chimney,
                Emitting = false,
                LocalCoords = false,
                DrawPass1 = new SphereMesh { Material = exhaustMaterial },
            };
            locomotive.AddChild(exhaust);
            // Three processed frames pass before the checks that the box now uses a ShaderMaterial
            // and the label was raised above its starting y of 1.
            for (int frame = 0; frame < 3; ++frame) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(mesh.MaterialOverride is ShaderMaterial, "New geometry was not displaced");
            Check(label.Position.Y > 1f, "Label was not lifted");
            for (int frame = 0; frame < 12; ++frame)
            {
                locomotive.Position = new Vector3(frame * 0.7f, 0.12f, frame * -0.4f);
                locomotive.Rotation = new Vector3(0.1f, frame * 0.2f, 0f);
                // Two frames after each move let the scene update before the emitter's global
                // position is compared.
                for (int settled = 0; settled < 2; ++settled) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var emitter = locomotive.ToGlobal(chimney);
                // The expected smoke source is the chimney's world point raised by the relief
                // height under it.
                var surface = emitter + Vector3.Up * relief.Height(emitter);
                Check(exhaust.GlobalPosition.DistanceTo(surface) < 0.0001f,
                    "Smoke source detached from moving chimney");
            }
            // Moving the emitter must not coordinate-shift or break the
            // persistent trail.
            Check(exhaust.DrawPass1.SurfaceGetMaterial(0) == exhaustMaterial,
                "Smoke material changed");
            Check(!exhaust.LocalCoords, "Smoke trail no longer remains in world space");
            relief.SetStrength(0f);
            for (int frame = 0; frame < 3; ++frame) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Strength zero must give back the very same material instance, not a copy, and return
            // the label and emitter to their original positions.
            Check(ReferenceEquals(mesh.MaterialOverride, material), "Flat did not restore original material");
            Check(Mathf.IsEqualApprox(label.Position.Y, 1), "Flat did not restore label");
            Check(exhaust.Position.DistanceTo(chimney) < 0.0001f,
                "Flat did not restore chimney emitter");
            relief.SetStrength(3f);
            Check(Mathf.IsEqualApprox(relief.Height(Vector3.Zero), gentle * 3f), "Relief changed when re-enabled");
            // Cache counts are recorded at strength 3 so that the churn below is measured against
            // them.
            int baselineMaterials = relief.CachedMaterialCount;
            int baselineMeshes = relief.CachedConvertedMeshCount;
            // Simulate a redraw: a prop's materials/biome changes, the cached
            // uploads (including the on-demand MultiMesh conversion) cease to
            // be needed once the old prop is freed, and maintenance bounds it.
            for (int redraw = 0; redraw < 12; ++redraw)
            {
                var painted = new StandardMaterial3D { AlbedoColor = Color.FromHsv(redraw / 12f, 0.6f, 0.8f) };
                var churnBatch = new MultiMeshInstance3D
                {
                    Multimesh = new MultiMesh { Mesh = new BoxMesh { Material = painted },
                        TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                        InstanceCount = 1 },
                };
                AddChild(churnBatch);
                // The batch stays alive for two frames so the landscape can see it, then it is
                // freed and one more frame passes before pruning.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                churnBatch.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                relief.PruneUnusedResources();
            }
            // After the twelve redraws, one extra cached material is allowed over the baseline,
            // but converted meshes may not grow at all.
            Check(relief.CachedMaterialCount <= baselineMaterials + 1,
                "Released redraw materials remain cached");
            Check(relief.CachedConvertedMeshCount <= baselineMeshes,
                "Released redraw meshes remain cached");
            GD.Print("ROLLING_LANDSCAPE_SMOKE: PASS (sea, strength, picking, geometry, labels, moving chimney emission, flat restore, bounded GPU caches)");
            GetTree().Quit(0);
        }
        catch (Exception error) { GD.PushError(error.ToString()); GetTree().Quit(1); }
    }
    private static void Check(bool condition, string message)
    {
        // Throwing instead of returning stops the test at the first failure and passes the message
        // to the catch in _Ready.
        if (!condition) throw new InvalidOperationException(message);
    }
}
