using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

/// <summary>
/// Scenery that sits on the terrain rather than being part of it: pine woods on forest hexes,
/// reed clumps in marshes and lineside railway furniture beside every visible track. Trees keep
/// clear of track corridors and river banks, and every railway prop keeps its whole footprint
/// outside the band that the track (single or double) occupies.
/// </summary>
public partial class TerrainDecorationRenderer : Node3D
{
    private const float FullDetailCameraSize = 32f;
    private const float MediumDetailCameraSize = 62f;
    // Half-widths of the ground a track occupies, measured from the hex centre line: single
    // track, and double track (built, or queued or building as double).
    private const float SingleTrackOccupiedHalfWidth = 0.44f;
    private const float DoubleTrackOccupiedHalfWidth = 0.72f;
    private const float RiverBankClearance = 0.28f;
    private const float TreeRadius = 0.11f;

    // Railway furniture is kept per prop kind: the placed transforms and the mesh drawn for them.
    private readonly Dictionary<string, List<Transform3D>> _railwayFurnitureTransforms = new();
    private readonly Dictionary<string, Mesh> _railwayFurnitureMeshes = new();
    private readonly List<MultiMeshInstance3D> _instances = new();
    private float _cameraSize = 25f;
    private int _detailTier = -1;

    private readonly record struct TrackBand(Vector2 Start, Vector2 End, float HalfWidth);

    public void Render(World.World world)
    {
        Clear();
        var sampler = new TerrainHeightSampler(world);
        int mapSeed = world.GenerationSeed ?? 0;

        List<TrackBand> trackBands = world.Edges
            .Where(IsVisibleTrack)
            .Select(edge => new TrackBand(
                HexGeometry.ToHorizontal(HexGeometry.Centre(edge.A)),
                HexGeometry.ToHorizontal(HexGeometry.Centre(edge.B)),
                GetOccupiedHalfWidth(edge)))
            .ToList();
        List<(Vector2 Start, Vector2 End)> riverBanks = world.Edges
            .Where(edge => edge.HasRiver)
            .Select(edge => HexGeometry.TryGetSharedBoundary(edge, out Vector3 start, out Vector3 end)
                ? (HexGeometry.ToHorizontal(start), HexGeometry.ToHorizontal(end))
                : (Vector2.Zero, Vector2.Zero))
            .Where(segment => segment.Item1 != segment.Item2)
            .ToList();

        RenderWoods(world, sampler, mapSeed, trackBands, riverBanks);
        RenderMarshReeds(world, sampler, mapSeed, trackBands, riverBanks);
        RenderRailwayFurniture(world, sampler, mapSeed, trackBands);

        UpdateVisualDetail(_cameraSize);
    }

    public void UpdateVisualDetail(float cameraSize)
    {
        _cameraSize = cameraSize;
        // Tier 0 shows everything, tier 1 drops the railway furniture and undergrowth, tier 2
        // keeps only the trees.
        int tier = cameraSize <= FullDetailCameraSize ? 0 : cameraSize <= MediumDetailCameraSize ? 1 : 2;
        if (_detailTier == tier)
        {
            return;
        }
        _detailTier = tier;
        foreach (MultiMeshInstance3D instance in _instances)
        {
            if (!GodotObject.IsInstanceValid(instance))
            {
                continue;
            }
            string name = instance.Name.ToString();
            bool furniture = name.StartsWith("Railway", StringComparison.Ordinal);
            bool trees = name.StartsWith("ForestPines", StringComparison.Ordinal);
            instance.Visible = tier == 0 || (tier == 1 && !furniture) || trees;
        }
    }

    private static bool IsVisibleTrack(MapEdge edge) => edge.HasTrack || edge.IsUnderConstruction || edge.IsQueued;

    private static float GetOccupiedHalfWidth(MapEdge edge)
    {
        bool doubleTrack = edge.HasDoubleTrack ||
            ((edge.IsQueued || edge.IsUnderConstruction) && edge.TargetTrackCapacity == TrackCapacity.Double);
        return doubleTrack ? DoubleTrackOccupiedHalfWidth : SingleTrackOccupiedHalfWidth;
    }

    private static bool IsClearOfTrack(Vector2 point, float radius, IReadOnlyList<TrackBand> trackBands)
    {
        foreach (TrackBand band in trackBands)
        {
            if (HexGeometry.DistanceToSegment(point, band.Start, band.End) < band.HalfWidth + radius)
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsClearOfRivers(Vector2 point, float radius, IReadOnlyList<(Vector2 Start, Vector2 End)> riverBanks)
    {
        foreach ((Vector2 start, Vector2 end) in riverBanks)
        {
            if (HexGeometry.DistanceToSegment(point, start, end) < RiverBankClearance + radius)
            {
                return false;
            }
        }
        return true;
    }

    private static Random CreateRandom(HexCoordinate coordinate, int mapSeed, int salt)
    {
        unchecked
        {
            int seed = mapSeed;
            seed = (seed * 397) ^ salt;
            seed = (seed * 397) ^ (coordinate.Q * 73856093);
            seed = (seed * 397) ^ (coordinate.R * 19349663);
            return new Random(seed);
        }
    }

    /// <summary>
    /// Nine to fourteen pines per forest hex, in three model variants, with low undergrowth
    /// between them. City hexes stay clear for the town.
    /// </summary>
    private void RenderWoods(World.World world, TerrainHeightSampler sampler, int mapSeed,
        IReadOnlyList<TrackBand> trackBands, IReadOnlyList<(Vector2 Start, Vector2 End)> riverBanks)
    {
        var pines = new[] { new List<Transform3D>(), new List<Transform3D>(), new List<Transform3D>() };
        var undergrowth = new List<Transform3D>();
        foreach (Hex hex in world.Hexes.Values)
        {
            if (hex.Terrain != TerrainType.Forest || hex.IsScenarioHidden || hex.City != null)
            {
                continue;
            }
            Vector3 centre = HexGeometry.Centre(hex.Coordinate);
            Random random = CreateRandom(hex.Coordinate, mapSeed, 40111);
            int treeCount = random.Next(9, 15);
            for (int index = 0; index < treeCount; index++)
            {
                Vector2 local = TerrainRenderer.RandomInsideHex(random, 0.88f);
                int variant = random.Next(3);
                float height = Mathf.Lerp(0.3f, 0.44f, (float)random.NextDouble());
                float yaw = (float)random.NextDouble() * Mathf.Tau;
                Vector2 point = HexGeometry.ToHorizontal(centre) + local;
                if (!IsClearOfTrack(point, TreeRadius, trackBands) || !IsClearOfRivers(point, TreeRadius, riverBanks))
                {
                    continue;
                }
                Vector3 position = new(point.X, 0f, point.Y);
                position.Y = sampler.GetHeight(position);
                // The scale carries the wanted tree height; the model is normalised to unit height
                // when the batch is built.
                pines[variant].Add(new Transform3D(new Basis(Vector3.Up, yaw).Scaled(Vector3.One * height), position));
            }
            int shrubCount = random.Next(2, 5);
            for (int index = 0; index < shrubCount; index++)
            {
                Vector2 point = HexGeometry.ToHorizontal(centre) + TerrainRenderer.RandomInsideHex(random, 0.8f);
                float yaw = (float)random.NextDouble() * Mathf.Tau;
                float scale = Mathf.Lerp(0.8f, 1.2f, (float)random.NextDouble());
                if (!IsClearOfTrack(point, 0.06f, trackBands) || !IsClearOfRivers(point, 0.06f, riverBanks))
                {
                    continue;
                }
                Vector3 position = new(point.X, 0f, point.Y);
                position.Y = sampler.GetHeight(position);
                undergrowth.Add(new Transform3D(new Basis(Vector3.Up, yaw).Scaled(Vector3.One * scale), position));
            }
        }

        AddBatch(MultiMeshBatch.CreateStandingModel("ForestPines1", NatureModelLibrary.Pine01, pines[0]));
        AddBatch(MultiMeshBatch.CreateStandingModel("ForestPines2", NatureModelLibrary.Pine02, pines[1]));
        AddBatch(MultiMeshBatch.CreateStandingModel("ForestPines3", NatureModelLibrary.Pine03, pines[2]));
        AddMeshBatch("ForestUndergrowth", CreateUndergrowthMesh(), undergrowth, new Color("#35532F"));
    }

    /// <summary>
    /// Three to five reed clumps per marsh hex; the marsh ground shader already paints its pools.
    /// </summary>
    private void RenderMarshReeds(World.World world, TerrainHeightSampler sampler, int mapSeed,
        IReadOnlyList<TrackBand> trackBands, IReadOnlyList<(Vector2 Start, Vector2 End)> riverBanks)
    {
        var reeds = new List<Transform3D>();
        foreach (Hex hex in world.Hexes.Values)
        {
            if (hex.Terrain != TerrainType.Marsh || hex.IsScenarioHidden || hex.City != null)
            {
                continue;
            }
            Vector3 centre = HexGeometry.Centre(hex.Coordinate);
            Random random = CreateRandom(hex.Coordinate, mapSeed, 27763);
            int count = random.Next(3, 6);
            for (int index = 0; index < count; index++)
            {
                Vector2 point = HexGeometry.ToHorizontal(centre) + TerrainRenderer.RandomInsideHex(random, 0.82f);
                float yaw = (float)random.NextDouble() * Mathf.Tau;
                float scale = Mathf.Lerp(0.85f, 1.25f, (float)random.NextDouble());
                if (!IsClearOfTrack(point, 0.08f, trackBands) || !IsClearOfRivers(point, 0.04f, riverBanks))
                {
                    continue;
                }
                Vector3 position = new(point.X, 0f, point.Y);
                position.Y = sampler.GetHeight(position);
                reeds.Add(new Transform3D(new Basis(Vector3.Up, yaw).Scaled(Vector3.One * scale), position));
            }
        }
        AddMeshBatch("MarshReeds", CreateReedClumpMesh(), reeds, new Color("#7E7A3A"));
    }

    /// <summary>
    /// Lineside props along open track: mileposts, telegraph poles, signal posts and
    /// platelayers' huts. Each surface track edge rolls once for a prop; the prop stands on a
    /// random side, at a random point along the edge, just outside its occupied band. A prop is
    /// only kept when its full footprint clears the band of every visible track and it stands on
    /// open land outside towns.
    /// </summary>
    private void RenderRailwayFurniture(World.World world, TerrainHeightSampler sampler, int mapSeed,
        IReadOnlyList<TrackBand> trackBands)
    {
        string[] kinds = { "RailwayMileposts", "RailwayTelegraphPoles", "RailwaySignals", "RailwayHuts" };
        foreach (string kind in kinds)
        {
            _railwayFurnitureTransforms[kind] = new List<Transform3D>();
        }
        _railwayFurnitureMeshes["RailwayMileposts"] = CreateMilepostMesh();
        _railwayFurnitureMeshes["RailwayTelegraphPoles"] = CreateTelegraphPoleMesh();
        _railwayFurnitureMeshes["RailwaySignals"] = CreateSignalMesh();
        _railwayFurnitureMeshes["RailwayHuts"] = CreateHutMesh();

        foreach (MapEdge edge in world.Edges)
        {
            if (!IsVisibleTrack(edge) || edge.TrackStructure != TrackStructureType.None)
            {
                continue;
            }
            Vector2 start = HexGeometry.ToHorizontal(HexGeometry.Centre(edge.A));
            Vector2 end = HexGeometry.ToHorizontal(HexGeometry.Centre(edge.B));
            Vector2 along = end - start;
            if (along.LengthSquared() < 0.0001f)
            {
                continue;
            }
            along = along.Normalized();
            Vector2 across = new(-along.Y, along.X);

            // Each edge's roll depends only on its two cells (in either order) and the map seed.
            HexCoordinate first = edge.A.Q < edge.B.Q || (edge.A.Q == edge.B.Q && edge.A.R <= edge.B.R) ? edge.A : edge.B;
            HexCoordinate second = first == edge.A ? edge.B : edge.A;
            Random random = CreateRandom(first, mapSeed, unchecked(70001 ^ second.Q * 83492791 ^ second.R * 297121507));
            if (random.NextDouble() >= 0.5)
            {
                continue;
            }
            double roll = random.NextDouble();
            string kind = roll < 0.35 ? "RailwayMileposts" : roll < 0.65 ? "RailwayTelegraphPoles" : roll < 0.87 ? "RailwaySignals" : "RailwayHuts";
            float side = random.NextDouble() < 0.5 ? -1f : 1f;
            float t = Mathf.Lerp(0.28f, 0.72f, (float)random.NextDouble());
            // Local +Z points away from the line and local X runs along it, so hut doors, plates
            // and signal arms face the track.
            var basis = new Basis(Vector3.Up, Mathf.Atan2(across.X * side, across.Y * side));
            Mesh mesh = _railwayFurnitureMeshes[kind];
            // The footprint is measured as placed (turned), and any shift of the bounds' centre
            // from the origin is added, so the whole prop ends up outside the occupied band.
            Aabb placedBounds = new Transform3D(basis, Vector3.Zero) * mesh.GetAabb();
            float footprintRadius = new Vector2(placedBounds.Size.X, placedBounds.Size.Z).Length() * 0.5f
                + HexGeometry.ToHorizontal(placedBounds.GetCenter()).Length();
            float offset = GetOccupiedHalfWidth(edge) + footprintRadius + 0.04f;
            // Telegraph poles come as a short run of three along the edge; other kinds stand alone.
            int count = kind == "RailwayTelegraphPoles" ? 3 : 1;
            for (int index = 0; index < count; index++)
            {
                float spacing = (index - (count - 1) * 0.5f) * 0.3f;
                Vector2 point = start.Lerp(end, t) + along * spacing + across * (side * offset);
                Vector3 position = new(point.X, 0f, point.Y);
                position.Y = sampler.GetHeight(position);
                var transform = new Transform3D(basis, position);
                if (!IsOnOpenLand(world, point) || !HasClearFootprint(transform, mesh, trackBands))
                {
                    continue;
                }
                _railwayFurnitureTransforms[kind].Add(transform);
            }
        }

        foreach (string kind in kinds)
        {
            AddMeshBatch(kind, _railwayFurnitureMeshes[kind], _railwayFurnitureTransforms[kind], Colors.White, useVertexColours: true);
        }
    }

    /// <summary>
    /// The placed mesh's bounds, seen from above, must keep their whole circle clear of every
    /// track band.
    /// </summary>
    private static bool HasClearFootprint(Transform3D transform, Mesh mesh, IReadOnlyList<TrackBand> trackBands)
    {
        Aabb bounds = transform * mesh.GetAabb();
        Vector2 centre = HexGeometry.ToHorizontal(bounds.GetCenter());
        float radius = new Vector2(bounds.Size.X, bounds.Size.Z).Length() * 0.5f;
        return IsClearOfTrack(centre, radius + 0.001f, trackBands);
    }

    /// <summary>
    /// True when the point lies in a visible, non-town land hex that is not water or mountain.
    /// </summary>
    private static bool IsOnOpenLand(World.World world, Vector2 point)
    {
        HexCoordinate closest = TerrainRenderer.ClosestHexCoordinate(new Vector3(point.X, 0f, point.Y));
        return world.Hexes.TryGetValue(closest, out Hex? hex) &&
            !hex.IsScenarioHidden &&
            hex.City == null &&
            hex.Terrain is not (TerrainType.Water or TerrainType.Mountains);
    }

    private void AddMeshBatch(string name, Mesh mesh, IReadOnlyList<Transform3D> placements, Color colour, bool useVertexColours = false)
    {
        if (placements.Count == 0)
        {
            return;
        }
        var material = new StandardMaterial3D
        {
            AlbedoColor = colour,
            VertexColorUseAsAlbedo = useVertexColours,
            Roughness = 0.95f,
            Metallic = 0.0f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        AddBatch(MultiMeshBatch.Create(name, mesh, placements, material, false));
    }

    private void AddBatch(MultiMeshInstance3D? instance)
    {
        if (instance == null)
        {
            return;
        }
        AddChild(instance);
        _instances.Add(instance);
        // New batches get their visibility from the next tier update.
        _detailTier = -1;
    }

    private void Clear()
    {
        foreach (MultiMeshInstance3D instance in _instances)
        {
            if (GodotObject.IsInstanceValid(instance))
            {
                instance.QueueFree();
            }
        }
        _instances.Clear();
        _railwayFurnitureTransforms.Clear();
        _railwayFurnitureMeshes.Clear();
    }

    private static ArrayMesh CreateUndergrowthMesh()
    {
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        AddClump(tool, new Vector3(-0.03f, 0f, 0f), 0.05f, 0.045f, 0.6f);
        AddClump(tool, new Vector3(0.035f, 0f, 0.02f), 0.04f, 0.036f, 2.2f);
        tool.GenerateNormals();
        return tool.Commit();
    }

    private static ArrayMesh CreateReedClumpMesh()
    {
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        for (int index = 0; index < 9; index++)
        {
            float angle = index * 2.39996f;
            float distance = 0.012f + (index % 3) * 0.014f;
            Vector3 root = new(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
            float height = 0.09f + (index % 4) * 0.018f;
            Vector3 lean = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (height * 0.22f);
            Vector3 side = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 0.004f;
            TerrainRenderer.AddMeshTriangle(tool, root - side, root + Vector3.Up * height + lean, root + side);
        }
        tool.GenerateNormals();
        return tool.Commit();
    }

    private static ArrayMesh CreateMilepostMesh()
    {
        // A white post with a dark number plate.
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        tool.SetColor(new Color("#E8E2D2"));
        TerrainRenderer.AddMeshBox(tool, new Vector3(0f, 0.025f, 0f), new Vector3(0.014f, 0.05f, 0.014f));
        tool.SetColor(new Color("#2F3336"));
        TerrainRenderer.AddMeshBox(tool, new Vector3(0f, 0.046f, 0f), new Vector3(0.026f, 0.016f, 0.006f));
        tool.GenerateNormals();
        return tool.Commit();
    }

    private static ArrayMesh CreateTelegraphPoleMesh()
    {
        // A tall timber pole with two cross-arms carrying white insulators.
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        tool.SetColor(new Color("#6A5038"));
        TerrainRenderer.AddMeshBox(tool, new Vector3(0f, 0.09f, 0f), new Vector3(0.009f, 0.18f, 0.009f));
        TerrainRenderer.AddMeshBox(tool, new Vector3(0f, 0.165f, 0f), new Vector3(0.006f, 0.006f, 0.06f));
        TerrainRenderer.AddMeshBox(tool, new Vector3(0f, 0.145f, 0f), new Vector3(0.006f, 0.006f, 0.05f));
        tool.SetColor(new Color("#EDEBE4"));
        foreach (float z in new[] { -0.026f, -0.01f, 0.01f, 0.026f })
            TerrainRenderer.AddMeshBox(tool, new Vector3(0f, 0.171f, z), new Vector3(0.005f, 0.007f, 0.005f));
        tool.GenerateNormals();
        return tool.Commit();
    }

    private static ArrayMesh CreateSignalMesh()
    {
        // A semaphore signal: grey post, red arm reaching towards the line with a white stripe,
        // and a lamp case behind.
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        tool.SetColor(new Color("#8E9496"));
        TerrainRenderer.AddMeshBox(tool, new Vector3(0f, 0.08f, 0f), new Vector3(0.01f, 0.16f, 0.01f));
        TerrainRenderer.AddMeshBox(tool, new Vector3(0f, 0.004f, 0f), new Vector3(0.03f, 0.008f, 0.03f));
        tool.SetColor(new Color("#B8352C"));
        TerrainRenderer.AddMeshBox(tool, new Vector3(0f, 0.142f, -0.022f), new Vector3(0.004f, 0.01f, 0.04f));
        tool.SetColor(new Color("#F1EDE4"));
        TerrainRenderer.AddMeshBox(tool, new Vector3(0.0025f, 0.142f, -0.03f), new Vector3(0.001f, 0.008f, 0.006f));
        tool.SetColor(new Color("#2B2B2B"));
        TerrainRenderer.AddMeshBox(tool, new Vector3(0f, 0.128f, 0.008f), new Vector3(0.008f, 0.012f, 0.008f));
        tool.GenerateNormals();
        return tool.Commit();
    }

    private static ArrayMesh CreateHutMesh()
    {
        // A platelayers' hut: brick walls, a dark pitched roof and a door facing the line.
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        tool.SetColor(new Color("#8E4E37"));
        TerrainRenderer.AddMeshBox(tool, new Vector3(0f, 0.02f, 0f), new Vector3(0.06f, 0.04f, 0.045f));
        tool.SetColor(new Color("#3B3B3D"));
        Vector3 ridgeA = new(-0.034f, 0.062f, 0f);
        Vector3 ridgeB = new(0.034f, 0.062f, 0f);
        foreach (float z in new[] { -0.028f, 0.028f })
        {
            Vector3 eaveA = new(-0.034f, 0.04f, z);
            Vector3 eaveB = new(0.034f, 0.04f, z);
            TerrainRenderer.AddMeshTriangle(tool, eaveA, ridgeA, ridgeB);
            TerrainRenderer.AddMeshTriangle(tool, eaveA, ridgeB, eaveB);
        }
        foreach (float x in new[] { -0.03f, 0.03f })
            TerrainRenderer.AddMeshTriangle(tool, new Vector3(x, 0.04f, -0.0225f), new Vector3(x, 0.062f, 0f), new Vector3(x, 0.04f, 0.0225f));
        tool.SetColor(new Color("#4A3A2C"));
        TerrainRenderer.AddMeshBox(tool, new Vector3(0f, 0.016f, -0.023f), new Vector3(0.016f, 0.03f, 0.002f));
        tool.GenerateNormals();
        return tool.Commit();
    }

    private static void AddClump(SurfaceTool tool, Vector3 centre, float radius, float height, float phase)
    {
        const int sides = 7;
        Vector3 peak = centre + new Vector3(Mathf.Sin(phase) * radius * 0.15f, height, Mathf.Cos(phase) * radius * 0.15f);
        for (int index = 0; index < sides; index++)
        {
            float a0 = index * Mathf.Tau / sides;
            float a1 = (index + 1) * Mathf.Tau / sides;
            float s0 = 1f + Mathf.Sin(a0 * 3f + phase) * 0.12f;
            float s1 = 1f + Mathf.Sin(a1 * 3f + phase) * 0.12f;
            Vector3 p0 = centre + new Vector3(Mathf.Cos(a0) * radius * s0, 0f, Mathf.Sin(a0) * radius * s0);
            Vector3 p1 = centre + new Vector3(Mathf.Cos(a1) * radius * s1, 0f, Mathf.Sin(a1) * radius * s1);
            TerrainRenderer.AddMeshTriangle(tool, p0, peak, p1);
        }
    }
}
