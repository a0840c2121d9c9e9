/*
 * Immutable records carrying scenario data for JSON, namely hex tiles, cities and edges, each
 * placed by Q and R coordinates.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ValteBex.Map;

namespace ValteBex.World;

/// <summary>
/// IsContext is omitted from written JSON when false.
/// </summary>
public sealed record HexDocument(
    int Q,
    int R,
    TerrainType Terrain,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool IsContext = false);

/// <summary>
/// AvailableFromYear is omitted from written JSON when 0.
/// </summary>
public sealed record CityDocument(
    string Name,
    int Q,
    int R,
    int Population,
    EconomicRole Role,
    decimal CharterFee,
    Dictionary<ResourceType, int> Supply,
    Dictionary<ResourceType, int> Demand,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int AvailableFromYear = 0);

/// <summary>
/// An edge joins the hex at (AQ, AR) to the hex at (BQ, BR).
/// </summary>
public sealed record EdgeDocument(
    int AQ,
    int AR,
    int BQ,
    int BR,
    EdgeType Type,
    decimal BuildCost,
    float BuildTimeSeconds);
