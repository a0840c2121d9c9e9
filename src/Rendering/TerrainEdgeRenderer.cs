using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

/// <summary>
/// Draws the authored edge features that lie on the seam between two hexes: woods edges as a belt
/// of pines along the shared boundary and mountain edges as a rocky ridge along it. Where surface
/// track crosses a woods edge the belt leaves a cutting for the line; a mountain ridge stays
/// whole, since only a tunnel can pass it.
/// </summary>
public partial class TerrainEdgeRenderer : Node3D
{
    private const float RidgeHalfWidth = 0.2f;
    private const float RidgePeakHeight = 0.34f;
    private const int RidgeSegments = 8;
    private const float CuttingHalfWidth = 0.3f;
    private const float DoubleTrackCuttingHalfWidth = 0.48f;

    private readonly List<Node3D> _instances = new();

    /// <summary>Woods edges drawn by the last Render.</summary>
    public int RenderedWoodsEdgeCount { get; private set; }

    /// <summary>Mountain edges drawn by the last Render.</summary>
    public int RenderedMountainEdgeCount { get; private set; }

    public void Render(World.World world)
    {
        Clear();
        RenderedWoodsEdgeCount = 0;
        RenderedMountainEdgeCount = 0;

        var sampler = new TerrainHeightSampler(world);
        int mapSeed = world.GenerationSeed ?? 0;
        var pines = new List<Transform3D>();
        var ridgeTool = new SurfaceTool();
        ridgeTool.Begin(Mesh.PrimitiveType.Triangles);
        int ridgeTriangles = 0;

        foreach (MapEdge edge in world.Edges)
        {
            if (edge.Type is not (EdgeType.Woods or EdgeType.Mountain) ||
                !world.Hexes.TryGetValue(edge.A, out Hex? first) ||
                !world.Hexes.TryGetValue(edge.B, out Hex? second) ||
                first.IsScenarioHidden ||
                second.IsScenarioHidden ||
                !HexGeometry.TryGetSharedBoundary(edge, out Vector3 start, out Vector3 end))
            {
                continue;
            }

            Random random = CreateEdgeRandom(edge, mapSeed);
            if (edge.Type == EdgeType.Woods)
            {
                AddWoodsBelt(edge, start, end, sampler, random, pines);
                RenderedWoodsEdgeCount++;
            }
            else
            {
                ridgeTriangles += AddRidge(ridgeTool, start, end, sampler, random);
                RenderedMountainEdgeCount++;
            }
        }

        if (ridgeTriangles > 0)
        {
            ridgeTool.GenerateNormals();
            var ridges = new MeshInstance3D
            {
                Name = "MountainEdgeRidges",
                Mesh = ridgeTool.Commit(),
                MaterialOverride = MountainRenderer.CreateMassifMaterial(),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
            };
            AddChild(ridges);
            _instances.Add(ridges);
        }

        AddPineBatch(pines);
    }

    private static Random CreateEdgeRandom(MapEdge edge, int mapSeed)
    {
        // The two cells are ordered first, so an edge stored either way round looks the same.
        HexCoordinate low = edge.A.Q < edge.B.Q || (edge.A.Q == edge.B.Q && edge.A.R <= edge.B.R) ? edge.A : edge.B;
        HexCoordinate high = low == edge.A ? edge.B : edge.A;
        return HillTerrainRenderer.CreateBoundaryRandom(low, high, mapSeed, 18911);
    }

    /// <summary>
    /// Seven to ten pines scattered in a narrow belt along the seam. Surface track across the edge
    /// crosses the seam at its midpoint, so trees within the cutting half-width of that point are
    /// left out; a tunnel runs beneath and keeps the belt whole.
    /// </summary>
    private static void AddWoodsBelt(MapEdge edge, Vector3 start, Vector3 end, TerrainHeightSampler sampler,
        Random random, List<Transform3D> pines)
    {
        bool surfaceTrack = (edge.HasTrack || edge.IsUnderConstruction || edge.IsQueued) &&
            edge.TrackStructure != TrackStructureType.Tunnel;
        bool doubleTrack = edge.HasDoubleTrack || edge.TargetTrackCapacity == TrackCapacity.Double;
        float cutting = doubleTrack ? DoubleTrackCuttingHalfWidth : CuttingHalfWidth;
        Vector3 across = HexGeometry.EdgeDirection(edge);
        int count = random.Next(7, 11);
        for (int index = 0; index < count; index++)
        {
            // Trees are spread evenly along the seam with a little jitter, and up to 0.16 to either
            // side of it.
            float t = (index + 0.5f + ((float)random.NextDouble() - 0.5f) * 0.6f) / count;
            float sideways = ((float)random.NextDouble() * 2f - 1f) * 0.16f;
            float height = Mathf.Lerp(0.28f, 0.42f, (float)random.NextDouble());
            float yaw = (float)random.NextDouble() * Mathf.Tau;
            Vector3 position = start.Lerp(end, Mathf.Clamp(t, 0.03f, 0.97f)) + across * sideways;
            if (surfaceTrack && Mathf.Abs((t - 0.5f) * start.DistanceTo(end)) < cutting)
            {
                continue;
            }
            position.Y = sampler.GetHeight(position);
            pines.Add(new Transform3D(new Basis(Vector3.Up, yaw).Scaled(Vector3.One * height), position));
        }
    }

    /// <summary>
    /// A jagged ridge along the seam: a chain of cross-sections whose crest rises towards the
    /// middle of the seam and falls to the ground at both ends. Returns the triangles added.
    /// </summary>
    private static int AddRidge(SurfaceTool tool, Vector3 start, Vector3 end, TerrainHeightSampler sampler, Random random)
    {
        Vector3 along = end - start;
        along.Y = 0f;
        // The ridge reaches a little past the seam's corners so neighbouring ridges overlap.
        Vector3 extension = along.Normalized() * 0.08f;
        Vector3 ridgeStart = start - extension;
        Vector3 ridgeEnd = end + extension;
        Vector3 across = new Vector3(-along.Z, 0f, along.X).Normalized();

        var left = new Vector3[RidgeSegments + 1];
        var crest = new Vector3[RidgeSegments + 1];
        var right = new Vector3[RidgeSegments + 1];
        for (int index = 0; index <= RidgeSegments; index++)
        {
            float t = index / (float)RidgeSegments;
            Vector3 centre = ridgeStart.Lerp(ridgeEnd, t);
            // Sin over the length lifts the middle and grounds the ends; the random jitter breaks
            // the crest into peaks.
            float profile = Mathf.Sin(t * Mathf.Pi);
            float jitter = index == 0 || index == RidgeSegments ? 0f : Mathf.Lerp(0.75f, 1.15f, (float)random.NextDouble());
            float halfWidth = RidgeHalfWidth * (0.35f + 0.65f * profile);
            Vector3 crestOffset = across * (((float)random.NextDouble() - 0.5f) * 0.05f);
            left[index] = centre - across * halfWidth;
            right[index] = centre + across * halfWidth;
            crest[index] = centre + crestOffset;
            left[index].Y = sampler.GetHeight(left[index]);
            right[index].Y = sampler.GetHeight(right[index]);
            crest[index].Y = sampler.GetHeight(crest[index]) + RidgePeakHeight * profile * jitter;
        }

        int triangles = 0;
        for (int index = 0; index < RidgeSegments; index++)
        {
            AddRidgeTriangle(tool, left[index], crest[index], crest[index + 1]);
            AddRidgeTriangle(tool, left[index], crest[index + 1], left[index + 1]);
            AddRidgeTriangle(tool, crest[index], right[index], right[index + 1]);
            AddRidgeTriangle(tool, crest[index], right[index + 1], crest[index + 1]);
            triangles += 4;
        }
        return triangles;
    }

    private static void AddRidgeTriangle(SurfaceTool tool, Vector3 a, Vector3 b, Vector3 c)
    {
        foreach (Vector3 vertex in new[] { a, b, c })
        {
            // Rock colour pales with height and turns to snow at the highest crests.
            float height = vertex.Y - TerrainHeightSampler.BaseSurfaceHeight;
            Color colour = MapVisualPalette.MountainRock.Lerp(MapVisualPalette.Mountains, Mathf.SmoothStep(0.02f, 0.26f, height));
            colour = colour.Lerp(MapVisualPalette.Snow, Mathf.SmoothStep(0.3f, 0.38f, height));
            tool.SetColor(colour);
            tool.AddVertex(vertex);
        }
    }

    private void AddPineBatch(IReadOnlyList<Transform3D> placements)
    {
        // Placements carry the wanted tree height as their scale.
        if (MultiMeshBatch.CreateStandingModel("WoodsEdgePines", NatureModelLibrary.Pine02, placements) is { } instance)
        {
            AddChild(instance);
            _instances.Add(instance);
        }
    }

    private void Clear()
    {
        foreach (Node3D instance in _instances)
        {
            if (GodotObject.IsInstanceValid(instance))
            {
                instance.QueueFree();
            }
        }
        _instances.Clear();
    }
}
