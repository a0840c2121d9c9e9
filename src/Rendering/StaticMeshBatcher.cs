using Godot;
using System.Collections.Generic;
using System.Linq;

namespace ValteBex.Rendering;

/// <summary>
/// Merges multiple independent MeshInstance3D nodes that share the same parent,
/// the same material, shadow-casting setting and layers into one MeshInstance3D
/// using SurfaceTool.AppendFrom.
/// </summary>
internal static class StaticMeshBatcher
{
    /// <summary>
    /// Recursively walks <paramref name="root"/> and batches the MeshInstance3D
    /// children of every node. Only MeshInstance3D children that have no children
    /// of their own are batched. The node's existing transform is baked into the
    /// composite mesh.
    /// </summary>
    internal static void BatchBranch(
        Node root,
        IReadOnlySet<Node3D>? animatedParts = null)
    {
        // Children are batched before their parent, so a batched node created deeper down is
        // already in place before the level above is handled.
        foreach (var child in root.GetChildren())
        {
            BatchBranch(child, animatedParts);
        }

        // Only direct mesh children of this node are collected here. Parts listed as animated stay
        // separate so they can still move on their own.
        var leaves = root.GetChildren()
            .OfType<MeshInstance3D>()
            .Where(m => animatedParts?.Contains(m) != true);

        BatchParts(leaves.Cast<GeometryInstance3D>().ToList());
    }

    internal static void BatchParts(List<GeometryInstance3D> geometry)
    {
        // A mesh is merged only if it has no children, is visible, has one opaque non-billboard
        // StandardMaterial3D surface and no instance transparency. Groups with a single member are
        // left as they are.
        var groups = geometry
            .OfType<MeshInstance3D>()
            .Where(m =>
                m.GetChildCount() == 0 &&
                m.Visible &&
                m.Mesh is not null &&
                m.Mesh.GetSurfaceCount() == 1 &&
                m.Transparency == 0 &&
                m.GetActiveMaterial(0) is StandardMaterial3D mat &&
                mat.Transparency == BaseMaterial3D.TransparencyEnum.Disabled &&
                mat.BillboardMode == BaseMaterial3D.BillboardModeEnum.Disabled)
            .GroupBy(m => (m.GetParent(), m.GetActiveMaterial(0), m.CastShadow, m.Layers))
            .Where(g => g.Count() > 1)
            .ToArray();

        foreach (var group in groups)
        {
            using var tool = new SurfaceTool();
            tool.Begin(Mesh.PrimitiveType.Triangles);

            foreach (var inst in group)
            {
                // Bakes each instance's local transform into the vertices. This is valid because
                // every mesh in the group shares the same parent.
                tool.AppendFrom(inst.Mesh, 0, inst.Transform);
            }

            var parent = group.Key.Item1;
            var batched = new MeshInstance3D
            {
                Name = "BatchedParts",
                Mesh = tool.Commit(),
                MaterialOverride = group.Key.Item2,
                CastShadow = group.Key.Item3,
                Layers = group.Key.Item4
            };

            parent.AddChild(batched);
            // Keeps the caller's list in step: the new batch node is added and the source meshes
            // are removed.
            geometry.Add(batched);

            foreach (var source in group)
            {
                geometry.Remove(source);
                // Detaching before QueueFree removes the sources from the tree at once, so they
                // never render in the same frame as the batch.
                parent.RemoveChild(source);
                source.QueueFree();
            }
        }
    }
}
