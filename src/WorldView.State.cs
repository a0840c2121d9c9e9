/*
 * Holds the view's drawing state as fields: zoom and pan, hex centre positions, track polylines
 * and edges grouped by company and endpoint, terrain detail textures and batched meshes, company
 * colours and the pending track preview, plus record structs for a train marker pose and a
 * coloured track segment.
 */
using System.Collections.Generic;
using Godot;
using ValteBex.World;

public partial class WorldView : Control
{
  /// <summary>
  /// One multimesh for each terrain, stack count and variant index, kept with its texture and
  /// bounding rectangle.
  /// </summary>
  private readonly Dictionary<(TerrainType Terrain, int Stacks, int VariantIndex), (MultiMesh Mesh, Texture2D Texture, Rect2 Bounds)> _terrainDetailMeshes = new();
  private bool _previewTrackAffordable = true;
  private readonly Dictionary<System.Guid, string> _companyColourById = new();
  private readonly Dictionary<TerrainType, Texture2D> _terrainDetailTextures = new();
  private float _zoom = 1f;
  private Vector2 _pan = new(40, 40);
  private readonly Dictionary<HexCoordinate, Vector2> _hexCentres = new();
  private readonly Dictionary<System.Guid, Vector2[]> _trackPathByEdgeId = new();
  /// <summary>
  /// Keys pair a nullable company id with a hex, so edges are grouped per company at each endpoint,
  /// and a null id forms its own group.
  /// </summary>
  private readonly Dictionary<(System.Guid? CompanyId, HexCoordinate Coordinate), List<ValteBex.Map.MapEdge>> _trackEdgesByEndpoint = new();
  private readonly Dictionary<(System.Guid? CompanyId, HexCoordinate Coordinate), int> _tunnelCountByEndpoint = new();
  private List<ValteBex.Map.MapEdge> _previewTrackEdges = new();

  private readonly record struct TrainMarkerPose(Vector2 Position, Vector2 Direction)
  {
    public Vector2 Position { get; init; } = Position;
    public Vector2 Direction { get; init; } = Direction;
  }

  private readonly partial record struct TrackRenderEdge(ValteBex.Map.MapEdge Edge, Vector2 A, Vector2 B, Color Colour, float Width)
  {
    public ValteBex.Map.MapEdge Edge { get; init; } = Edge;
  }
}
