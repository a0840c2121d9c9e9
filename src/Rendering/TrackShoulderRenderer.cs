/*
 * Draws a thin, company-coloured box strip along each side of every owned track edge, running
 * straight from the edge start to the edge end at a fixed height. Render first frees the strips
 * from the previous call. It then resolves each owned edge's colour, falling back to grey, and
 * builds two strips, each with its own mesh and material.
 */
using System.Collections.Generic;
using Godot;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

public partial class TrackShoulderRenderer : Node3D
{
    private const float BallastWidth = 0.62f;
    private const float ShoulderWidth = 0.055f;
    private const float ShoulderHeight = 0.171f;

    /// <summary>
    /// This list holds the strips created here so that Clear can free them; other children of this
    /// node are not touched.
    /// </summary>
    private readonly List<MeshInstance3D> _instances = [];

    public void Render(World.World world, System.Func<System.Guid, Color?> resolveCompanyColour)
    {
        Clear();

        foreach (MapEdge edge in world.Edges)
        {
            if (!edge.HasTrack)
                continue;

            if (edge.OwnerCompanyId is not { } companyId)
                continue;

            var colour = resolveCompanyColour(companyId) ?? new Color("#777777");

            RenderEdgeShoulders(edge, colour);
        }
    }

    private void RenderEdgeShoulders(MapEdge edge, Color colour)
    {
        var start = HexGeometry.EdgeStart(edge);
        var end = HexGeometry.EdgeEnd(edge);
        // Both ends are pinned to one fixed height, so the strips ignore terrain.
        start.Y = ShoulderHeight;
        end.Y = ShoulderHeight;
        var direction = end - start;
        direction.Y = 0f;

        if (direction.LengthSquared() < 0.0001f)
            return;

        direction = direction.Normalized();
        var sideways = new Vector3(-direction.Z, 0f, direction.X);
        // An offset of (0.62 - 0.055) / 2 = 0.2825 puts each strip's outer face at 0.31, half the
        // ballast width.
        var gaugeOffset = (BallastWidth - ShoulderWidth) * 0.5f;
        AddShoulder(start + sideways * gaugeOffset, end + sideways * gaugeOffset, colour);
        AddShoulder(start - sideways * gaugeOffset, end - sideways * gaugeOffset, colour);
    }

    private void AddShoulder(Vector3 start, Vector3 end, Color colour)
    {
        var delta = end - start;
        var length = delta.Length();

        if (length < 0.001f)
            return;

        var instance = new MeshInstance3D
        {
            Name = "CompanyShoulder",
            Mesh = new BoxMesh
            {
                Size = new Vector3(ShoulderWidth, 0.018f, length)
            },
            Position = (start + end) * 0.5f,
            Rotation = new Vector3(0f, Mathf.Atan2(delta.X, delta.Z), 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        var material = new StandardMaterial3D();
        material.AlbedoColor = colour;
        material.Roughness = 0.78f;
        material.Metallic = 0f;
        instance.SetSurfaceOverrideMaterial(0, material);
        AddChild(instance);
        _instances.Add(instance);
    }

    private void Clear()
    {
        foreach (MeshInstance3D instance in _instances)
        {
            // Nodes that were already freed elsewhere are skipped. QueueFree defers the deletion
            // to the end of the frame.
            if (GodotObject.IsInstanceValid(instance))
                instance.QueueFree();
        }

        _instances.Clear();
    }
}
