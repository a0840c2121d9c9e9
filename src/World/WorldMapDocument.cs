/*
 * Serialized shape of a world map: schema version, name, size, hex, city and edge lists, and
 * optional factories and author and version metadata.
 */
using ValteBex.Map;

namespace ValteBex.World;

public sealed record WorldMapDocument(
    int SchemaVersion,
    string Name,
    int Width,
    int Height,
    List<HexDocument> Hexes,
    List<CityDocument> Cities,
    List<EdgeDocument> Edges,
    List<FactoryDocument>? Factories = null,
    WorldMapMetadataDocument? Metadata = null);

public sealed record WorldMapMetadataDocument(
    string Author = WorldMapJson.DefaultAuthor,
    int Version = WorldMapJson.DefaultMapVersion);
