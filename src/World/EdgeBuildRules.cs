/*
 * Sets a map edge's type, build cost and build time from the terrain of its two endpoint hexes,
 * plus a fixed surcharge for the obstacle the edge represents. The base is the average of both
 * terrains' cost and seconds, so the result does not depend on which endpoint is passed first.
 */
using ValteBex.Map;

namespace ValteBex.World;

public static class EdgeBuildRules
{
    public const decimal WoodsCrossingCost = 100m;
    public const float WoodsCrossingSeconds = 2f;
    public const decimal TunnelCostPerEdge = 1000m;
    public const float TunnelSecondsPerEdge = 18f;
    public const decimal MajorBridgeCostPerEdge = 750m;
    public const float MajorBridgeSecondsPerEdge = 12f;
    public const int MaximumMajorBridgeEdges = 4;

    public static void Apply(MapEdge edge, TerrainType a, TerrainType b, EdgeType type)
    {
        edge.Type = type;

        // Construction cost scales from both endpoint hex costs for every edge type.
        // Special obstacle types then add their passage cost on top of that base.
        edge.BuildCost = (TerrainBuildRules.Cost(a) + TerrainBuildRules.Cost(b)) / 2m;
        edge.BuildTimeSeconds = (TerrainBuildRules.Seconds(a) + TerrainBuildRules.Seconds(b)) / 2f;

        // Woods, River and ExistingBridge add their surcharge, and other edge types keep the
        // terrain average. Example: terrains costing 200 and 100 on a River edge give 150 + 300 =
        // 450.
        switch (type)
        {
            case EdgeType.Woods:
                edge.BuildCost += WoodsCrossingCost;
                edge.BuildTimeSeconds += WoodsCrossingSeconds;
                break;
            case EdgeType.River:
                edge.BuildCost += 300m;
                edge.BuildTimeSeconds += 5f;
                break;
            case EdgeType.ExistingBridge:
                edge.BuildCost += 125m;
                edge.BuildTimeSeconds += 2f;
                break;
        }
    }
}
