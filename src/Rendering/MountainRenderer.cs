using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

/// <summary>
/// Raises every visible mountain hex into a faceted massif shaped by MountainShapeProvider, with
/// snow on the highest ground and scree rocks around the foot. Neighbouring mountain hexes blend
/// their shapes along the shared boundary, so a range reads as one mass; edges facing any other
/// terrain fall to the tile surface.
/// </summary>
public partial class MountainRenderer : Node3D
{
    private const int SectorSubdivisions = 6;
    // The provider's offsets are in tile units; this lifts them into proper peaks.
    private const float HeightScale = 2.2f;
    // Distance from a boundary over which the massif blends with a mountain neighbour or drops
    // to the surrounding ground.
    private const float BlendDistance = 0.35f;
    private const float FootDistance = 0.3f;
    private const float SnowLine = 0.62f;

    private readonly List<Node3D> _instances = new();
    private StandardMaterial3D? _massifMaterial;

    public override void _Ready()
    {
        _massifMaterial ??= CreateMassifMaterial();
    }

    public void Render(World.World world)
    {
        Clear();
        _massifMaterial ??= CreateMassifMaterial();

        List<Hex> mountains = world.Hexes.Values
            .Where(hex => hex.Terrain == TerrainType.Mountains && !hex.IsScenarioHidden)
            .ToList();
        if (mountains.Count == 0)
        {
            return;
        }

        var shapes = new MountainShapeProvider(world);
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        var rocks = new List<Transform3D>();
        int mapSeed = world.GenerationSeed ?? 0;

        foreach (Hex hex in mountains)
        {
            AddMassif(tool, world, shapes, hex);
            AddScree(world, shapes, hex, mapSeed, rocks);
        }

        tool.GenerateNormals();
        var massif = new MeshInstance3D
        {
            Name = "MountainMassifs",
            Mesh = tool.Commit(),
            MaterialOverride = _massifMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
        };
        AddChild(massif);
        _instances.Add(massif);

        AddRockBatch("MountainScree", NatureModelLibrary.Rock01, rocks.Where((_, index) => index % 2 == 0).ToList());
        AddRockBatch("MountainBoulders", NatureModelLibrary.Rock02, rocks.Where((_, index) => index % 2 == 1).ToList());
        GD.Print($"Rendered {mountains.Count} mountain hexes.");
    }

    /// <summary>
    /// The height above the tile surface at a world point of a mountain hex. It depends only on
    /// the point and the hexes around it, so the two hexes of a shared boundary compute the same
    /// height there and the surfaces meet without a crack.
    /// </summary>
    private static float GetMassifHeight(World.World world, MountainShapeProvider shapes, Hex hex, Vector3 point)
    {
        Vector3 centre = HexGeometry.Centre(hex.Coordinate);
        float weightedHeight = shapes.GetHeightOffset(hex, point - centre);
        float totalWeight = 1f;
        float foot = 1f;
        Vector2 horizontal = HexGeometry.ToHorizontal(point);

        foreach (HexCoordinate neighbourCoordinate in hex.Coordinate.GetNeighbours())
        {
            if (!HexGeometry.TryGetSharedBoundary(new MapEdge(hex.Coordinate, neighbourCoordinate), out Vector3 start, out Vector3 end))
            {
                continue;
            }
            float distance = HexGeometry.DistanceToSegment(horizontal, HexGeometry.ToHorizontal(start), HexGeometry.ToHorizontal(end));
            if (world.Hexes.TryGetValue(neighbourCoordinate, out Hex? neighbour) &&
                neighbour.Terrain == TerrainType.Mountains &&
                !neighbour.IsScenarioHidden)
            {
                // Near a shared mountain boundary the neighbour's shape is averaged in, reaching
                // an even split on the boundary itself.
                float weight = 1f - Mathf.SmoothStep(0f, BlendDistance, distance);
                if (weight > 0f)
                {
                    weightedHeight += shapes.GetHeightOffset(neighbour, point - HexGeometry.Centre(neighbourCoordinate)) * weight;
                    totalWeight += weight;
                }
            }
            else
            {
                // Any other neighbour, or the map edge, pulls the massif down to the ground.
                foot *= Mathf.SmoothStep(0f, FootDistance, distance);
            }
        }

        return weightedHeight / totalWeight * foot * HeightScale;
    }

    private static void AddMassif(SurfaceTool tool, World.World world, MountainShapeProvider shapes, Hex hex)
    {
        Vector3 centre = HexGeometry.Centre(hex.Coordinate);
        const int n = SectorSubdivisions;
        for (int sector = 0; sector < 6; sector++)
        {
            float firstAngle = sector * Mathf.Pi / 3f;
            float secondAngle = (sector + 1) * Mathf.Pi / 3f;
            Vector3 first = new Vector3(Mathf.Cos(firstAngle), 0f, Mathf.Sin(firstAngle)) * HexGeometry.HexRadius;
            Vector3 second = new Vector3(Mathf.Cos(secondAngle), 0f, Mathf.Sin(secondAngle)) * HexGeometry.HexRadius;

            // The sector triangle (centre, first corner, second corner) is cut into n² small
            // triangles on a regular grid.
            Vector3 GridPoint(int a, int b)
            {
                Vector3 point = centre + first * (a / (float)n) + second * (b / (float)n);
                point.Y = TerrainHeightSampler.BaseSurfaceHeight + GetMassifHeight(world, shapes, hex, point);
                return point;
            }

            var rows = new Vector3[n + 1][];
            for (int a = 0; a <= n; a++)
            {
                rows[a] = new Vector3[n + 1 - a];
                for (int b = 0; b <= n - a; b++)
                {
                    rows[a][b] = GridPoint(a, b);
                }
            }

            for (int a = 0; a < n; a++)
            {
                for (int b = 0; b < n - a; b++)
                {
                    // Increasing angle order (towards the second corner) makes the faces point up.
                    AddMassifTriangle(tool, rows[a][b], rows[a + 1][b], rows[a][b + 1]);
                    if (b < n - a - 1)
                    {
                        AddMassifTriangle(tool, rows[a + 1][b], rows[a + 1][b + 1], rows[a][b + 1]);
                    }
                }
            }
        }
    }

    private static void AddMassifTriangle(SurfaceTool tool, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 normal = (c - a).Cross(b - a);
        float steepness = normal.LengthSquared() > 0.0000001f
            ? 1f - Mathf.Abs(normal.Normalized().Y)
            : 0f;
        foreach (Vector3 vertex in new[] { a, b, c })
        {
            tool.SetColor(GetMassifColour(vertex.Y - TerrainHeightSampler.BaseSurfaceHeight, steepness));
            tool.AddVertex(vertex);
        }
    }

    /// <summary>
    /// Grey-brown rock on the lower slopes, paler stone higher up and snow above the snow line;
    /// steep faces keep bare rock even above it.
    /// </summary>
    private static Color GetMassifColour(float height, float steepness)
    {
        Color colour = MapVisualPalette.MountainRock.Lerp(MapVisualPalette.Mountains, Mathf.SmoothStep(0.08f, 0.5f, height));
        float snow = Mathf.SmoothStep(SnowLine - 0.06f, SnowLine + 0.08f, height) * (1f - Mathf.SmoothStep(0.45f, 0.75f, steepness));
        return colour.Lerp(MapVisualPalette.Snow, snow);
    }

    /// <summary>
    /// Two to four boulders per mountain hex, spread around its lower ground where the massif
    /// meets the surrounding land.
    /// </summary>
    private static void AddScree(World.World world, MountainShapeProvider shapes, Hex hex, int mapSeed, List<Transform3D> rocks)
    {
        Vector3 centre = HexGeometry.Centre(hex.Coordinate);
        var random = new Random(unchecked(mapSeed * 397 ^ hex.Coordinate.Q * 73856093 ^ hex.Coordinate.R * 19349663 ^ 61333));
        int count = random.Next(2, 5);
        for (int index = 0; index < count; index++)
        {
            float angle = (float)random.NextDouble() * Mathf.Tau;
            float distance = Mathf.Lerp(0.55f, 0.82f, (float)random.NextDouble());
            Vector3 position = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
            position.Y = TerrainHeightSampler.BaseSurfaceHeight + GetMassifHeight(world, shapes, hex, position);
            float yaw = (float)random.NextDouble() * Mathf.Tau;
            float scale = Mathf.Lerp(0.7f, 1.2f, (float)random.NextDouble());
            rocks.Add(new Transform3D(new Basis(Vector3.Up, yaw).Scaled(Vector3.One * scale), position));
        }
    }

    private void AddRockBatch(string name, PackedScene model, IReadOnlyList<Transform3D> placements)
    {
        if (placements.Count == 0)
        {
            return;
        }
        Mesh? mesh = NatureModelLibrary.ExtractMesh(model, out Transform3D meshTransform);
        if (mesh == null)
        {
            return;
        }
        // The model is normalised to boulders about 0.12 across, whatever size it was authored at.
        Aabb bounds = meshTransform * mesh.GetAabb();
        float size = Mathf.Max(0.0001f, Mathf.Max(bounds.Size.X, bounds.Size.Z));
        Transform3D normalise = new Transform3D(Basis.Identity.Scaled(Vector3.One * (0.12f / size)), Vector3.Zero) * meshTransform;

        MultiMeshInstance3D instance = MultiMeshBatch.Create(name, mesh, placements.Select(placement => placement * normalise).ToList(), null, true);
        AddChild(instance);
        _instances.Add(instance);
    }

    internal static StandardMaterial3D CreateMassifMaterial()
    {
        return new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            Roughness = 0.94f,
            Metallic = 0.0f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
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
