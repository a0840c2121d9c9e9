/*
 * Computes a vertical offset for points on mountain hex tiles, built from a base height, one or
 * two Gaussian peaks and smooth skirts toward each neighbour. GetNeighbourData scans the world's
 * edges once per coordinate and sorts neighbour directions into blocked, mountain and other
 * groups. It caches the result for the provider's lifetime. GetHeightOffset uses those groups to
 * raise the tile toward mountain neighbours and lower it toward the rest. It also pushes the main
 * peak away from non-mountain neighbours.
 */
using Godot;
using ValteBex.World;

namespace ValteBex.Rendering;

public readonly record struct MountainNeighbourData(
    int MountainNeighbourCount,
    Vector2 InteriorDirection,
    IReadOnlyList<Vector2> MountainEdgeDirections,
    IReadOnlyList<Vector2> RiverEdgeDirections,
    IReadOnlyList<Vector2> BoundaryEdgeDirections);

public sealed class MountainShapeProvider
{
    private readonly World.World _world;
    private readonly Dictionary<HexCoordinate, MountainNeighbourData> _cache = new();

    private const float BaseMountainHeight = 0.10f;
    private const float InteriorHeightPerNeighbour = 0.018f;
    private const float MergeSkirtStrength = 0.070f;
    private const float RiverCutStrength = 0.075f;
    private const float BoundaryDropStrength = 0.020f;
    private const float PrimaryPeakHeight = 0.16f;
    private const float SecondaryPeakHeight = 0.09f;
    private const float PeakRadius = 0.22f;

    public MountainShapeProvider(World.World world)
    {
        _world = world;
    }

    public float GetHeightOffset(Hex hex, Vector3 localPosition, float hexRadius = 1f)
    {
        if (hex.Terrain != TerrainType.Mountains)
        {
            return 0f;
        }

        MountainNeighbourData data = GetNeighbourData(hex.Coordinate);

        // Divides by the hex radius so every constant below works in unit-hex space. The Max guard
        // avoids dividing by a zero radius.
        Vector2 p = new(
            localPosition.X / Mathf.Max(0.0001f, hexRadius),
            localPosition.Z / Mathf.Max(0.0001f, hexRadius));

        // For example, six mountain neighbours give 0.10 + 6 × 0.018 = 0.208 before any peaks or
        // skirts.
        float height = BaseMountainHeight + (data.MountainNeighbourCount * InteriorHeightPerNeighbour);

        // The interior direction is a sum of unit vectors, so it is zero with no mountain
        // neighbours or when opposite neighbours cancel. In that case a direction derived from the
        // coordinate keeps the ridge stable.
        Vector2 fallback = data.InteriorDirection.LengthSquared() > 0.0001f
            ? data.InteriorDirection.Normalized()
            : GetDeterministicDirection(hex.Coordinate);

        Vector2 ridgeDirection = fallback;

        Vector2 riverBias = AverageOpposite(data.RiverEdgeDirections);

        if (riverBias.LengthSquared() > 0.0001f)
        {
            riverBias = riverBias.Normalized();
            // Blending in the direction away from non-mountain neighbours at weight 0.8 tilts the
            // ridge and its peak away from them.
            ridgeDirection = (ridgeDirection + (riverBias * 0.8f)).Normalized();
        }

        Vector2 primaryPeakCenter = ridgeDirection * 0.18f;
        float primaryPeak = Gaussian(p, primaryPeakCenter, PeakRadius) * PrimaryPeakHeight;

        height += primaryPeak;

        // Tiles with three or more mountain neighbours get a second, lower and wider peak, offset
        // sideways along the perpendicular of the ridge.
        if (data.MountainNeighbourCount >= 3)
        {
            Vector2 secondaryDirection = new(-ridgeDirection.Y, ridgeDirection.X);
            Vector2 secondaryPeakCenter = (ridgeDirection * 0.06f) + (secondaryDirection * 0.14f);
            float secondaryPeak = Gaussian(p, secondaryPeakCenter, 0.253f) * SecondaryPeakHeight;
            height += secondaryPeak;
        }

        foreach (Vector2 mountainDirection in data.MountainEdgeDirections)
        {
            height += EdgeInfluence(p, mountainDirection) * MergeSkirtStrength;
        }

        foreach (Vector2 riverDirection in data.RiverEdgeDirections)
        {
            height -= EdgeInfluence(p, riverDirection) * RiverCutStrength;
        }

        foreach (Vector2 boundaryDirection in data.BoundaryEdgeDirections)
        {
            height -= EdgeInfluence(p, boundaryDirection) * BoundaryDropStrength;
        }

        // The floor of 0.015 keeps mountain tiles raised even when edge cuts outweigh the base and
        // peaks.
        return Mathf.Max(0.015f, height);
    }

    private MountainNeighbourData GetNeighbourData(HexCoordinate coordinate)
    {
        if (_cache.TryGetValue(coordinate, out MountainNeighbourData cached))
        {
            return cached;
        }

        List<Vector2> mountainDirections = new();
        List<Vector2> riverDirections = new();
        List<Vector2> boundaryDirections = new();

        Vector2 interiorDirection = Vector2.Zero;

        // Every edge in the world is checked for each uncached coordinate, so the first lookup
        // costs time linear in the edge count.
        foreach (Map.MapEdge edge in _world.Edges)
        {
            bool touches = edge.A.Equals(coordinate) || edge.B.Equals(coordinate);

            if (!touches)
            {
                continue;
            }

            HexCoordinate otherCoordinate = edge.A.Equals(coordinate) ? edge.B : edge.A;

            // Neighbours not present in the hex table contribute nothing.
            if (!_world.Hexes.TryGetValue(otherCoordinate, out Hex otherHex))
            {
                continue;
            }

            Vector3 a = TerrainRenderer.HexToWorld(coordinate);
            Vector3 b = TerrainRenderer.HexToWorld(otherCoordinate);
            Vector3 delta = b - a;

            Vector2 direction = new(delta.X, delta.Z);

            // Skipped because normalising a zero vector would give no usable direction.
            if (direction.LengthSquared() < 0.0001f)
            {
                continue;
            }

            direction = direction.Normalized();

            // Blocked edges are classified before terrain is checked, so a blocked mountain
            // neighbour counts only as a boundary.
            if (edge.Type == Map.EdgeType.Blocked)
            {
                boundaryDirections.Add(direction);
                continue;
            }

            if (otherHex.Terrain == TerrainType.Mountains)
            {
                mountainDirections.Add(direction);
                interiorDirection += direction;
                continue;
            }

            riverDirections.Add(direction);
        }

        MountainNeighbourData data = new(
            mountainDirections.Count,
            interiorDirection,
            mountainDirections,
            riverDirections,
            boundaryDirections);

        _cache[coordinate] = data;

        return data;
    }

    private static float Gaussian(Vector2 p, Vector2 centre, float radius)
    {
        float distanceSquared = p.DistanceSquaredTo(centre);
        float radiusSquared = radius * radius;

        // Returns 1 at the centre and e⁻¹ ≈ 0.37 at one radius away.
        return Mathf.Exp(-(distanceSquared / Mathf.Max(0.0001f, radiusSquared)));
    }

    private static float EdgeInfluence(Vector2 p, Vector2 edgeDirection)
    {
        float alongTile = p.Dot(edgeDirection);

        // Projects the point onto the edge direction. For example, a projection of 0.39 gives t =
        // (0.39 − 0.10) / 0.58 = 0.5, so the influence is 0.5. Projections of 0.10 or below give
        // 0, and projections of 0.68 or above give 1.
        return SmoothStep(BaseMountainHeight, 0.68f, alongTile);
    }

    private static float SmoothStep(float edge0, float edge1, float x)
    {
        if (Mathf.IsEqualApprox(edge0, edge1))
        {
            // Equal edges would divide by zero, so this falls back to a hard step.
            return x < edge0 ? 0f : 1f;
        }

        float t = Mathf.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);

        return t * t * (3f - (2f * t));
    }

    private static Vector2 GetDeterministicDirection(HexCoordinate coordinate)
    {
        // Uses only integer coordinates, so the same hex always yields the same angle and
        // direction across calls.
        float angle = ((coordinate.Q * 73) + (coordinate.R * 151)) * 0.173f;
        Vector2 raw = new(Mathf.Cos(angle), Mathf.Sin(angle));

        return raw.Normalized();
    }

    private static Vector2 AverageOpposite(IReadOnlyList<Vector2> directions)
    {
        if (directions.Count == 0)
        {
            return Vector2.Zero;
        }

        Vector2 total = Vector2.Zero;

        foreach (Vector2 direction in directions)
        {
            total -= direction;
        }

        // For example, a single neighbour at (1, 0) returns (−1, 0), pointing away from it.
        return total / directions.Count;
    }
}
