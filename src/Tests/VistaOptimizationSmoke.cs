/*
 * Runs three regression checks on rendering optimisations and quits the Godot tree with exit code
 * 0 on success or 1 on the first failure. First, on one open and one closed smoothed random path,
 * the fast TrackPathSampler must match ReferenceTrackPathSampler. Second, on a short double-track
 * route, TrainRenderer's private pose methods are called through reflection, and the carriage pose
 * behind the lead must have the same horizontal position whichever boolean is passed. Third,
 * StaticMeshBatcher must merge four transformed boxes into one mesh with the same vertex positions
 * and material, and leave the excluded mesh and the particle emitter in place.
 */
using Godot;
using ValteBex.Core;
using ValteBex.Map;
using ValteBex.Rendering;
using ValteBex.World;
using System.Reflection;
namespace ValteBex.Tests;
public partial class VistaOptimizationSmoke : Node
{
    public override void _Ready()
    {
        try
        {
            // The fixed seed makes every run build the same paths and sample the same distances,
            // so a reported mismatch can be reproduced.
            var random = new Random(672);
            foreach (var closed in new[] { false, true })
            {
                var points = new List<Vector3> { Vector3.Zero };
                // Each ninth point repeats the previous one, which adds zero-length segments.
                // Other steps move X forward by 0 to 1 and Z sideways by -0.5 to 0.5.
                for (int i = 1; i < 220; i++)
                    points.Add(i % 9 == 0 ? points[^1] : points[^1] + new Vector3((float)random.NextDouble(), 0, (float)random.NextDouble() - 0.5f));
                var smooth = TrackPathSmoother.Smooth(new TrackPath
                {
                    Points = points.AsReadOnly(),
                    Edges = [],
                    Coordinates = [],
                    IsClosed = closed
                }, 0.34f, 6);
                for (int i = 0; i < 2000; i++)
                {
                    // Distances fall in [-1, 3) times the length, so some samples lie before the
                    // start and some lie past the end. On the closed path these may wrap more than
                    // once. The two samplers must agree on the returned flag as well as the pose.
                    float distance = (float)(random.NextDouble() * 4 - 1) * smooth.Length;
                    bool fast = TrackPathSampler.TrySample(smooth, distance,
                        out var position, out var direction);
                    bool reference = ReferenceTrackPathSampler.TrySample(smooth, distance,
                        out var referencePosition, out var referenceDirection);
                    Require(fast == reference
                        && position.DistanceTo(referencePosition) < .002f
                        && direction.DistanceTo(referenceDirection) < .002f,
                        $"Path mismatch closed={closed} distance={distance}: {position} / {referencePosition}");
                }
            }
            var world = new World.World();
            var coordinates = new[]
            {
                new HexCoordinate(0, 0), new HexCoordinate(1, 0),
                new HexCoordinate(2, 1), new HexCoordinate(3, 1)
            };
            foreach (var coordinate in coordinates)
                world.Hexes[coordinate] = new Hex(coordinate, TerrainType.Plains);
            // The four coordinates are joined into a chain of three owned double-capacity edges.
            // These are the edges the renderer reads from the world given to SetState.
            for (int i = 1; i < coordinates.Length; i++)
                world.Edges.Add(new MapEdge(coordinates[i - 1], coordinates[i])
                {
                    OwnerCompanyId = Guid.NewGuid(),
                    TrackCapacity = TrackCapacity.Double
                });
            var graded = TrackPathSmoother.Smooth(new TrackPath
            {
                Coordinates = coordinates,
                Points = [.. coordinates.Select(HexGeometry.Centre)],
                Edges = world.Edges,
                IsClosed = false
            }, 0.34f, 6);
            var renderer = new TrainRenderer();
            renderer.SetState(new GameState { World = world }, true);
            // SampleLeadPose and SamplePoseBehind are non-public instance methods, so they can
            // only be reached through reflection.
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var lead = typeof(TrainRenderer).GetMethod("SampleLeadPose", flags)!;
            var behind = typeof(TrainRenderer).GetMethod("SamplePoseBehind", flags)!;
            for (int s = 0; s < 100; s++)
            {
                // s / 99 runs from 0 to 1, so the lead distance goes from 0 at s = 0 to the full
                // length at s = 99, endpoints included.
                var pose = lead.Invoke(renderer, [graded, graded.Length * s / 99f]);
                var towardStart = behind.Invoke(renderer, [pose, .6f, false])!;
                var towardEnd = behind.Invoke(renderer, [pose, .6f, true])!;
                var positionProperty = towardStart.GetType().GetProperty("Position")!;
                var a = (Vector3)positionProperty.GetValue(towardStart)!;
                var b = (Vector3)positionProperty.GetValue(towardEnd)!;
                // Only X and Z are compared. The heights of the two poses may differ.
                Require(new Vector2(a.X, a.Z).DistanceTo(new Vector2(b.X, b.Z)) < .00001f,
                    "Scale lookup changed horizontal carriage position on graded double track");
            }
            renderer.Free();
            var parent = new Node3D(); AddChild(parent);
            var material = new StandardMaterial3D { AlbedoColor = Colors.Coral };
            var expectedVertices = new List<Vector3>();
            for (int i = 0; i < 4; i++)
            {
                var mesh = new MeshInstance3D { Mesh = new BoxMesh(), MaterialOverride = material,
                    Position = new Vector3(i, i * .2f, 0), Rotation = new Vector3(0, i * .4f, 0),
                    Scale = new Vector3(.5f, .8f, .7f) };
                parent.AddChild(mesh);
                var source = mesh.Mesh.SurfaceGetArrays(0);
                var vertices = source[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                // Each index is expanded into its vertex, moved by the mesh's local transform, and
                // added in index order. This gives a flat triangle list in the parent's space.
                foreach (var index in source[(int)Mesh.ArrayType.Index].AsInt32Array())
                    expectedVertices.Add(mesh.Transform * vertices[index]);
            }
            var animated = new MeshInstance3D { Mesh = new BoxMesh(), MaterialOverride = material };
            parent.AddChild(animated);
            var emitter = new GpuParticles3D(); parent.AddChild(emitter);
            // The animated mesh goes in the exclusion set. The emitter is not a MeshInstance3D, so
            // it must also stay a direct child of the parent.
            StaticMeshBatcher.BatchBranch(parent, new HashSet<Node3D> { animated });
            Require(animated.GetParent() == parent && emitter.GetParent() == parent,
                "Animated parts must survive");
            // Single throws unless exactly one mesh other than the excluded one is left. This
            // makes it a check that the four boxes were merged into one node.
            var singleMesh = parent.GetChildren().OfType<MeshInstance3D>()
                .Single(m => m != animated);
            Require(singleMesh.MaterialOverride == material, "Material must survive");
            var surface = singleMesh.Mesh.SurfaceGetArrays(0);
            var actualVertices = surface[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            var indices = surface[(int)Mesh.ArrayType.Index].AsInt32Array();
            // An empty index buffer means the merged surface is already a flat triangle list. The
            // comparison uses raw surface positions, so they must already be in parent space and
            // in the same order as the source children.
            var actualTriangles = indices.Length == 0 ? actualVertices :
                indices.Select(i => actualVertices[i]).ToArray();
            Require(actualTriangles.Length == expectedVertices.Count, "Triangle count changed");
            for (int i = 0; i < actualTriangles.Length; i++)
                Require(actualTriangles[i].DistanceTo(expectedVertices[i]) < .00001f, "Baked vertex moved");
            GD.Print("VISTA_OPTIMIZATION_SMOKE: PASS (4000 path comparisons; batched triangle positions, material, animation and emitter preserved)");
            GetTree().Quit();
        }
        catch (Exception exception) { GD.PushError(exception.ToString()); GetTree().Quit(1); }
    }
    /// <summary>
    /// Failures are thrown rather than printed, so the catch in _Ready reports the first failure
    /// and sets the exit code.
    /// </summary>
    static void Require(bool valid, string message) { if (!valid) throw new InvalidOperationException(message); }
}
