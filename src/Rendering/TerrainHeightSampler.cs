/*
 * Turns the world's visible hill hexes into a few smooth bumps each and answers height queries
 * against them for bare ground, footprints, track beds and river surfaces. The constructor builds
 * the bumps first, then the bucket index that GetTerrainHeight reads, and only then the bridge
 * decks, because deck heights are sampled from that terrain. GetTrackHeight adds a bounded lift
 * over raised ground and blends towards bridge decks. GetRiverSurfaceHeight reuses GetTrackHeight
 * so that water sits below the decks. After construction the sampler only reads its lists and
 * dictionary.
 */
using Godot;
using ValteBex.Map;
using ValteBex.World;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteBex.Rendering;

/// <summary>
/// Evaluates the procedural terrain heights once and reuses the resulting sampler for
/// all hex, track, bridge, colliders, scenery and river geometry.
/// </summary>
public sealed class TerrainHeightSampler
{
    /// <summary>
    /// Result of GetFootprintHeights, with all three values taken from the same nine samples.
    /// </summary>
    public readonly record struct FootprintHeights(
        float Minimum,
        float Maximum,
        float Average);
    /// <summary>
    /// Height returned where no hill reaches a point; the hill contributions are added on top of
    /// it.
    /// </summary>
    public const float BaseSurfaceHeight = 0.12f;
    /// <summary>
    /// Only CreateHillDefinition reads this; it scales it by a factor between 0.9 and 1.08.
    /// </summary>
    private const float HillRadius = 1.35f;
    /// <summary>
    /// Serves two purposes: it is the footprint radius GetTrackHeight uses for its support sample,
    /// and it pads each hill's bucket coverage so that footprint queries up to this radius still
    /// find every hill in reach.
    /// </summary>
    private const float TrackBedHalfWidth = 0.24f;

    // Upper bound on how far the track bed may be raised above the terrain at its centreline.
    internal const float MaximumTrackFormationLift = 0.025f;
    /// <summary>
    /// Bumps from all visible hill hexes, in world order; GetTerrainHeight scans this whole list
    /// when the index is off or the footprint is wider than TrackBedHalfWidth.
    /// </summary>
    private readonly List<HillDefinition> _hills;
    // Sparse rolling-hill data makes terrain queries proportional to a small neighbourhood
    // rather than the entire authored hex map. Buckets are deliberately larger than the
    // track-bed footprint so every possible hill influence remains discoverable.
    private const float HillBucketSize = 4f;
    /// <summary>
    /// When false every query scans _hills; for footprints up to TrackBedHalfWidth both paths give
    /// the same height, because each bucket holds every hill that can reach it.
    /// </summary>
    private readonly bool _useSpatialIndex;

    private readonly List<BridgeDefinition> _bridges;
    /// <summary>
    /// Key is the floor of X and Z divided by HillBucketSize; one hill is added to every bucket its
    /// padded square touches.
    /// </summary>
    private readonly Dictionary<(int X, int Z), List<HillDefinition>> _hillBuckets = [];
    /// <summary>
    /// Lowest deck surface, used for degenerate spans and when nearby terrain is low.
    /// </summary>
    private const float BridgeMinimumTrackSurfaceHeight = 0.175f;
    private const float BridgeTerrainClearance = 0.045f;
    private const float BridgeTerrainSampleHalfWidth = 0.6f;
    private const int BridgeTerrainLengthSamples = 8;
    private const int BridgeTerrainWidthSamples = 4;
    /// <summary>
    /// Distance beyond a span's ends over which track blends back to the ground, and the radius
    /// around a span within which river water is lowered.
    /// </summary>
    private const float BridgeApproachLength = 0.34f;
    /// <summary>
    /// Width of the smooth falloff outside a bridge's full-influence half width.
    /// </summary>
    private const float BridgeTrackLateralBlendWidth = 0.2f;
    private const float BridgeTrackEdgeMargin = 0.1f;
    /// <summary>
    /// Gap kept between the track height and the river surface under a bridge.
    /// </summary>
    private const float RiverClearanceBelowBridge = 0.055f;

    public TerrainHeightSampler(World.World world)
        : this(world, true)
    {
    }

    /// <summary>
    /// Fills _hills and _hillBuckets before calling CreateBridgeDefinitions, because the bridge
    /// sampling calls GetTerrainHeight, which reads the buckets.
    /// </summary>
    internal TerrainHeightSampler(World.World world, bool useSpatialIndex)
    {
        _useSpatialIndex = useSpatialIndex;

        // Hexes with the Hills terrain type that are scenario-hidden produce no bumps; the
        // collection expression materialises the lazy iterator once.
        _hills = [.. world.Hexes.Values
            .Where(hex => hex.Terrain == TerrainType.Hills && !hex.IsScenarioHidden)
            .SelectMany(hex => CreateHillDefinitions(hex.Coordinate))];

        foreach (HillDefinition hill in _hills)
        {
            // A point at distance d is reached when d minus the footprint radius is below
            // hill.Radius, so padding by the largest indexed footprint covers every case. For
            // example, a hill of radius 1.0 at X = 3.9 spans X from 2.66 to 5.14, which is buckets
            // 0 and 1.
            float influenceRadius = hill.Radius + TrackBedHalfWidth;
            int minimumBucketX = Mathf.FloorToInt(
                (hill.Centre.X - influenceRadius) / HillBucketSize);
            int maximumBucketX = Mathf.FloorToInt(
                (hill.Centre.X + influenceRadius) / HillBucketSize);
            int minimumBucketZ = Mathf.FloorToInt(
                (hill.Centre.Z - influenceRadius) / HillBucketSize);
            int maximumBucketZ = Mathf.FloorToInt(
                (hill.Centre.Z + influenceRadius) / HillBucketSize);

            for (int x = minimumBucketX; x <= maximumBucketX; x++)
            {
                for (int z = minimumBucketZ; z <= maximumBucketZ; z++)
                {
                    (int X, int Z) bucket = (x, z);
                    // Creates the bucket list on first use so that only buckets near hills exist;
                    // a missing bucket means flat ground.
                    if (!_hillBuckets.TryGetValue(bucket, out List<HillDefinition>? bucketedHills))
                    {
                        _hillBuckets[bucket] = bucketedHills = [];
                    }

                    bucketedHills.Add(hill);
                }
            }
        }

        _bridges = CreateBridgeDefinitions(world);
    }

    /// <summary>
    /// Yields two or three bumps per hex from a Random seeded with the hex coordinate; their
    /// centres fall within 0.58 of the hex centre and their radii go up to 1.45, so they spill into
    /// neighbouring hexes.
    /// </summary>
    private static IEnumerable<HillDefinition> CreateHillDefinitions(HexCoordinate coordinate)
    {
        Vector3 hexCentre = HexGeometry.Centre(coordinate);
        var random = new Random(HashCode.Combine(coordinate.Q, coordinate.R, 7919));

        // Every hill hex receives two or three distinct rounded influences, offset from
        // the hex centre, so adjoining hill hexes join into connected peaks and saddles.
        int bumpCount = random.Next(2, 4);
        for (int bumpIndex = 0; bumpIndex < bumpCount; bumpIndex++)
        {
            float angle = (float)random.NextDouble() * Mathf.Tau;
            // Offset from the hex centre, between 0.1 and 0.58.
            float distanceFromCentre = BridgeTrackEdgeMargin
                + (float)random.NextDouble() * 0.48f;

            Vector3 centre = hexCentre + new Vector3(
                Mathf.Cos(angle) * distanceFromCentre,
                0f,
                Mathf.Sin(angle) * distanceFromCentre);
            // Height ranges from 0.1 to 0.28 and radius from 0.70 to 1.45.
            float height = 0.1f + ((float)random.NextDouble() * 0.18f);
            float influenceRadius = 0.70f + ((float)random.NextDouble() * 0.75f);
            yield return new HillDefinition(centre, influenceRadius, height);
        }
    }

    /// <summary>
    /// Point sample with no footprint; GetFootprintHeights and the river surface use it.
    /// </summary>
    public float GetHeight(Vector3 position)
    {
        return GetTerrainHeight(position, 0f);
    }

    /// <summary>
    /// With a positive footprintRadius, each hill acts at the nearest point of a disc around the
    /// position, so the result is at least the point height. Example: a hill of height 0.2 and
    /// radius 1.0 at distance 0.5 gives normalized 0.5, a smoothstep of 0.5 and an influence of
    /// 0.1. If that 0.1 is second to a full 0.2 peak, the result is 0.12 + 0.2 + 0.035 = 0.355.
    /// </summary>
    private float GetTerrainHeight(Vector3 position, float footprintRadius = 0f)
    {
        float highest = 0f;
        float secondHighest = 0f;

        List<HillDefinition> candidateHills = _hills;
        // Short-circuit order matters: a wider footprint never calls TryGetValue, so
        // candidateHills stays as the full list. A missing bucket returns the base height
        // directly.
        if (_useSpatialIndex
            && footprintRadius <= TrackBedHalfWidth
            && !_hillBuckets.TryGetValue(
                (
                    Mathf.FloorToInt(position.X / HillBucketSize),
                    Mathf.FloorToInt(position.Z / HillBucketSize)
                ),
                out candidateHills!))
        {
            return BaseSurfaceHeight;
        }

        foreach (HillDefinition hill in candidateHills)
        {
            Vector2 delta = new(
                position.X - hill.Centre.X,
                position.Z - hill.Centre.Z);
            // Clamped at zero, so a position whose footprint covers the hill centre gets the full
            // height.
            float distance = Mathf.Max(0f, delta.Length() - footprintRadius);
            if (distance >= hill.Radius)
            {
                continue;
            }

            float normalized = 1f - (distance / hill.Radius);

            // Smoothstep falloff with zero value and derivative at the edge.
            float smoothStep = normalized * normalized * (3f - (2f * normalized));
            float influence = hill.Height * smoothStep;
            // Tracks only the two largest influences; ties with the current highest go to the
            // second slot.
            if (influence > highest)
            {
                secondHighest = highest;
                highest = influence;
            }
            else if (influence > secondHighest)
            {
                secondHighest = influence;
            }
        }

        // The strongest influence sets the peak; the second strongest adds a partial
        // contribution so overlapping hills form connected ridges.
        return BaseSurfaceHeight + highest + (secondHighest * 0.35f);
    }

    // Samples a 3x3 grid across the footprint and reports its minimum, maximum and
    // average terrain height.
    public FootprintHeights GetFootprintHeights(
        Vector3 centre,
        Basis orientation,
        Vector2 halfExtents)
    {
        // Both axes are flattened onto the ground plane; a near-vertical axis falls back to the
        // world right or back direction so the grid never collapses.
        Vector3 right = orientation.X;
        right.Y = 0f;
        right = right.LengthSquared() > 0.0001f
            ? right.Normalized()
            : Vector3.Right;

        Vector3 forward = orientation.Z;
        forward.Y = 0f;
        forward = forward.LengthSquared() > 0.0001f
            ? forward.Normalized()
            : Vector3.Back;

        float minimum = float.PositiveInfinity;
        float maximum = float.NegativeInfinity;
        float total = 0f;
        int samples = 0;

        foreach (float widthDirection in new[] { -1f, 0f, 1f })
        {
            foreach (float lengthDirection in new[] { -1f, 0f, 1f })
            {
                // halfExtents.X runs along the flattened right axis and halfExtents.Y along
                // forward; the centre, edge midpoints and corners give nine samples.
                Vector3 point = centre
                    + right * (halfExtents.X * widthDirection)
                    + forward * (halfExtents.Y * lengthDirection);
                float height = GetHeight(point);
                minimum = Mathf.Min(minimum, height);
                maximum = Mathf.Max(maximum, height);
                total += height;
                samples++;
            }
        }

        // The count is always nine here; Max only guards the division.
        return new FootprintHeights(
            minimum,
            maximum,
            total / Mathf.Max(1, samples));
    }

    /// <summary>
    /// Example of the lift: a centre height of 0.20 with a support height of 0.26 gives 0.20 +
    /// clamp(0.06, 0, 0.025) = 0.225. Bridge blending can then only raise this value, because each
    /// bridge result is taken through Max with the running height.
    /// </summary>
    public float GetTrackHeight(Vector3 position)
    {
        // Sample both at the centre and across the track bed's footprint, and lift the
        // track by at most a bounded amount towards the higher support height.
        float centreHeight = GetTerrainHeight(position, 0f);
        float supportHeight = GetTerrainHeight(position, TrackBedHalfWidth);
        float localTrackHeight = centreHeight
            + Mathf.Clamp(
                supportHeight - centreHeight,
                0f,
                MaximumTrackFormationLift);
        float trackHeight = localTrackHeight;
        Vector2 horizontalPosition = HexGeometry.ToHorizontal(position);

        // Near a bridge the track blends towards the bridge deck height; where several
        // bridge corridors overlap, the highest result wins.
        foreach (BridgeDefinition bridge in _bridges)
        {
            float bridgeInfluence = GetBridgeTrackInfluence(
                horizontalPosition,
                bridge);
            if (bridgeInfluence <= 0f)
            {
                continue;
            }

            // Every span in a connected component carries the same deck height, so overlapping
            // corridors of one crossing agree.
            float bridgeResult = bridge.TrackSurfaceHeight;
            trackHeight = Mathf.Max(
                trackHeight,
                Mathf.Lerp(localTrackHeight, bridgeResult, bridgeInfluence));
        }

        return trackHeight;
    }

    /// <summary>
    /// Returns a weight from 0 to 1, the product of a sideways falloff from the span's infinite
    /// line and a falloff past either end. Example: a simple single-track bridge has a half width
    /// of 0.39; at 0.49 sideways, SmoothRemaining gives normalized 0.5 and a weight of 0.5.
    /// Zero-length spans have no influence.
    /// </summary>
    private static float GetBridgeTrackInfluence(
        Vector2 point,
        BridgeDefinition bridge)
    {
        Vector2 start = HexGeometry.ToHorizontal(bridge.Start);
        Vector2 span = HexGeometry.ToHorizontal(bridge.End) - start;
        float lengthSquared = span.LengthSquared();
        if (lengthSquared < 0.0001f)
        {
            return 0f;
        }

        Vector2 offset = point - start;
        // 0 at Start and 1 at End; values outside that range are beyond the ends and are handled
        // by the endpoint falloff.
        float projectionFactor = offset.Dot(span) / lengthSquared;
        Vector2 closest = start + (span * projectionFactor);
        float lateralInfluence = SmoothRemaining(
            point.DistanceTo(closest),
            bridge.TrackInfluenceHalfWidth,
            BridgeTrackLateralBlendWidth);
        if (lateralInfluence <= 0f)
        {
            return 0f;
        }

        // Converts the projection overshoot into world distance, so a point at factor 1.1 on a
        // span of length 2 is 0.2 past End.
        float spanLength = Mathf.Sqrt(lengthSquared);
        float endpointDistance;
        if (projectionFactor < 0f)
        {
            endpointDistance = -projectionFactor * spanLength;
        }
        else if (projectionFactor > 1f)
        {
            endpointDistance = (projectionFactor - 1f) * spanLength;
        }
        else
        {
            endpointDistance = 0f;
        }

        float endpointInfluence = SmoothRemaining(
            endpointDistance,
            0f,
            BridgeApproachLength);
        return lateralInfluence * endpointInfluence;
    }

    /// <summary>
    /// Gives 1 up to fullInfluenceDistance, then a smoothstep down to 0 at fullInfluenceDistance +
    /// blendDistance; a non-positive blendDistance makes a hard cutoff.
    /// </summary>
    private static float SmoothRemaining(
        float distance,
        float fullInfluenceDistance,
        float blendDistance)
    {
        if (distance <= fullInfluenceDistance)
        {
            return 1f;
        }

        if (blendDistance <= 0f
            || distance >= fullInfluenceDistance + blendDistance)
        {
            return 0f;
        }

        float normalized = 1f - (
            (distance - fullInfluenceDistance)
            / blendDistance);
        return normalized * normalized * (3f - (2f * normalized));
    }

    // Only water near a bridge receives a bounded local clearance beneath the bridge deck.
    // Every other river point uses the exact ground height.
    public float GetRiverSurfaceHeight(Vector3 position, float surfaceOffset)
    {
        // Influence here uses the true distance to the segment, with no lateral width, so water is
        // lowered only within 0.34 of the span line.
        float riverHeight = GetHeight(position) + surfaceOffset;

        Vector2 horizontal = HexGeometry.ToHorizontal(position);
        float bridgeInfluence = 0f;
        foreach (BridgeDefinition bridge in _bridges)
        {
            Vector2 start = HexGeometry.ToHorizontal(bridge.Start);
            Vector2 end = HexGeometry.ToHorizontal(bridge.End);
            float distance = HexGeometry.DistanceToSegment(horizontal, start, end);
            if (distance >= BridgeApproachLength)
            {
                continue;
            }

            float normalized = 1f - (distance / BridgeApproachLength);
            float influence = normalized * normalized * (3f - (2f * normalized));
            bridgeInfluence = Mathf.Max(bridgeInfluence, influence);
        }

        if (bridgeInfluence <= 0f)
        {
            return riverHeight;
        }

        // Min means a bridge never raises the water. Example: a river at 0.20 with a track at 0.23
        // gives a clearance of 0.175; at full influence the water drops to 0.175.
        float bridgeClearance = GetTrackHeight(position) - RiverClearanceBelowBridge;
        return Mathf.Lerp(
            riverHeight,
            Mathf.Min(riverHeight, bridgeClearance),
            bridgeInfluence);
    }

    /// <summary>
    /// Builds one definition per renderable bridge edge and groups the edges into connected
    /// components with a breadth-first search over shared endpoints; each edge in a component then
    /// takes the component's highest deck.
    /// </summary>
    private List<BridgeDefinition> CreateBridgeDefinitions(World.World world)
    {
        List<MapEdge> bridgeEdges = [.. world.Edges
            .Where(edge => BridgeRenderRules.ShouldRender(world, edge))];
        // ToDictionary throws if two edges compare equal; it also samples the terrain once per
        // edge before grouping.
        Dictionary<MapEdge, BridgeDefinition> candidates = bridgeEdges
            .ToDictionary(
                edge => edge,
                CreateBridgeDefinition);

        // Bridge endpoints must agree when multiple crossings meet. Compute one deck
        // height per connected bridge component (edges sharing an endpoint) so adjacent
        // spans meet without abrupt changes of grade. Separate crossings remain independent.
        var definitions = new List<BridgeDefinition>(bridgeEdges.Count);
        var remaining = new HashSet<MapEdge>(bridgeEdges);
        while (remaining.Count > 0)
        {
            MapEdge next = remaining.First();
            var component = new List<MapEdge>();
            var pending = new Queue<MapEdge>();
            pending.Enqueue(next);
            remaining.Remove(next);

            while (pending.Count > 0)
            {
                MapEdge current = pending.Dequeue();
                component.Add(current);

                // The ToList copy is needed because candidates are removed from remaining inside
                // the loop.
                foreach (MapEdge candidate in remaining
                    .Where(candidate => SharesEndpoint(current, candidate))
                    .ToList())
                {
                    remaining.Remove(candidate);
                    pending.Enqueue(candidate);
                }
            }

            float trackSurfaceHeight = component
                .Max(edge => candidates[edge].TrackSurfaceHeight);
            definitions.AddRange(component.Select(edge =>
            {
                BridgeDefinition definition = candidates[edge];
                return definition with { TrackSurfaceHeight = trackSurfaceHeight };
            }));
        }

        return definitions;
    }

    /// <summary>
    /// Compares the A and B values of both edges in all four pairings, so direction does not
    /// matter.
    /// </summary>
    private static bool SharesEndpoint(MapEdge first, MapEdge second)
    {
        return first.A == second.A || first.A == second.B
            || first.B == second.A || first.B == second.B;
    }

    /// <summary>
    /// Samples a 9 by 5 grid, from Start to End and 0.6 to each side, keeps the highest terrain and
    /// sets the deck 0.045 above it, but never below 0.175. For example, terrain peaking at 0.3
    /// gives a deck of 0.345. Flat ground yields 0.175, since 0.12 + 0.045 is lower.
    /// </summary>
    private BridgeDefinition CreateBridgeDefinition(MapEdge edge)
    {
        Vector3 start = HexGeometry.EdgeStart(edge);
        Vector3 end = HexGeometry.EdgeEnd(edge);
        Vector3 alongSpan = end - start;
        alongSpan.Y = 0f;

        // A span with no horizontal length gets the minimum deck and a half width of 0.7.
        if (alongSpan.LengthSquared() < 0.0001f)
        {
            return new BridgeDefinition(
                start,
                end,
                BridgeMinimumTrackSurfaceHeight,
                BridgeTerrainSampleHalfWidth + BridgeTrackEdgeMargin);
        }

        alongSpan = alongSpan.Normalized();
        // Horizontal perpendicular to the span, used to offset samples sideways.
        Vector3 acrossSpan = new(-alongSpan.Z, 0f, alongSpan.X);

        float highestTerrain = BaseSurfaceHeight;
        for (int lengthIndex = 0; lengthIndex <= BridgeTerrainLengthSamples; lengthIndex++)
        {
            float along = lengthIndex / (float)BridgeTerrainLengthSamples;
            Vector3 spanPoint = start.Lerp(end, along);

            for (int widthIndex = 0; widthIndex <= BridgeTerrainWidthSamples; widthIndex++)
            {
                float across = widthIndex / (float)BridgeTerrainWidthSamples;
                float width = Mathf.Lerp(
                    -BridgeTerrainSampleHalfWidth,
                    BridgeTerrainSampleHalfWidth,
                    across);
                Vector3 point = spanPoint + (acrossSpan * width);
                highestTerrain = Mathf.Max(
                    highestTerrain,
                    GetTerrainHeight(point));
            }
        }

        float trackSurfaceHeight = Mathf.Max(
            BridgeMinimumTrackSurfaceHeight,
            highestTerrain + BridgeTerrainClearance);
        return new BridgeDefinition(
            start,
            end,
            trackSurfaceHeight,
            GetBridgeTrackInfluenceHalfWidth(edge));
    }

    /// <summary>
    /// Picks a centreline width by structure and track count, halves it and adds the 0.1 margin,
    /// giving 0.39 for a simple bridge, 0.61 for a double-track bridge, 0.45 for a single-track
    /// major bridge and 0.66 for a double-track one.
    /// </summary>
    private static float GetBridgeTrackInfluenceHalfWidth(MapEdge edge)
    {
        bool viaduct = edge.TrackStructure == TrackStructureType.MajorBridge;
        bool doubleTrack = edge.HasDoubleTrack
            || edge.TargetTrackCapacity == TrackCapacity.Double;

        const float embankmentSupportCentreline = 0.7f;
        const float doubleTrackBridgeCentreline = 1.02f;
        const float viaductCarrierCentreline = 1.12f;
        const float simpleBridgeCentreline = 0.58f;

        float trackCentreline;
        if (viaduct)
        {
            trackCentreline = doubleTrack
                ? viaductCarrierCentreline
                : embankmentSupportCentreline;
        }
        else
        {
            trackCentreline = doubleTrack
                ? doubleTrackBridgeCentreline
                : simpleBridgeCentreline;
        }

        return (trackCentreline * 0.5f) + BridgeTrackEdgeMargin;
    }


    /// <summary>
    /// Builds one bump at the exact hex centre with a height of 0.16 to 0.26 and a radius of about
    /// 1.22 to 1.46.
    /// </summary>
    private static HillDefinition CreateHillDefinition(HexCoordinate coordinate)
    {
        Vector3 hexCentre = HexGeometry.Centre(coordinate);
        var random = new Random(HashCode.Combine(coordinate.Q, coordinate.R, 7919));

        float height = 0.16f + (float)random.NextDouble() * 0.1f;
        float radius = HillRadius * (0.9f + (float)random.NextDouble() * 0.18f);
        return new HillDefinition(hexCentre, radius, height);
    }

    /// <summary>
    /// Centre Y is unused by the height falloff, which works on X and Z only.
    /// </summary>
    private readonly record struct HillDefinition(
        Vector3 Centre,
        float Radius,
        float Height);

    /// <summary>
    /// Start and End are edge endpoints; TrackInfluenceHalfWidth is the sideways distance that gets
    /// full deck influence.
    /// </summary>
    private readonly record struct BridgeDefinition(
        Vector3 Start,
        Vector3 End,
        float TrackSurfaceHeight,
        float TrackInfluenceHalfWidth);
}
