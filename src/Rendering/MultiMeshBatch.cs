using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ValteBex.Rendering;

/// <summary>
/// Builds the MultiMesh instances the scenery renderers draw their repeated props with: one
/// instance per prop kind, one copy of the mesh per placement.
/// </summary>
public static class MultiMeshBatch
{
    /// <summary>
    /// One instance drawing the mesh at every placement; the caller adds it to the scene.
    /// </summary>
    public static MultiMeshInstance3D Create(string name, Mesh mesh, IReadOnlyList<Transform3D> placements,
        Material? material, bool castShadow)
    {
        var multiMesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = false,
            UseCustomData = false,
            Mesh = mesh,
            InstanceCount = placements.Count,
            VisibleInstanceCount = placements.Count,
        };
        for (int index = 0; index < placements.Count; index++)
        {
            multiMesh.SetInstanceTransform(index, placements[index]);
        }
        return new MultiMeshInstance3D
        {
            Name = name,
            Multimesh = multiMesh,
            MaterialOverride = material,
            CastShadow = castShadow ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    /// <summary>
    /// A shadow-casting batch of a nature model whose placements carry the wanted height as their
    /// scale: the model is first normalised to a height of one with its base on the ground. Null
    /// when there are no placements or the model holds no mesh.
    /// </summary>
    public static MultiMeshInstance3D? CreateStandingModel(string name, PackedScene model, IReadOnlyList<Transform3D> placements)
    {
        if (placements.Count == 0)
        {
            return null;
        }
        Mesh? mesh = NatureModelLibrary.ExtractMesh(model, out Transform3D meshTransform);
        if (mesh == null)
        {
            return null;
        }
        Aabb bounds = meshTransform * mesh.GetAabb();
        float height = Mathf.Max(0.0001f, bounds.Size.Y);
        Transform3D normalise = new Transform3D(Basis.Identity.Scaled(Vector3.One / height), Vector3.Zero)
            * new Transform3D(Basis.Identity, new Vector3(0f, -bounds.Position.Y, 0f))
            * meshTransform;
        return Create(name, mesh, placements.Select(placement => placement * normalise).ToList(), null, true);
    }
}
