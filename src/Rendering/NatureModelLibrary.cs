using System.Linq;
using Godot;

namespace ValteBex.Rendering;

/// <summary>
/// All models load the first time this class is touched. A missing file throws during type
/// initialisation, and the class stays unusable afterwards.
/// </summary>
public static class NatureModelLibrary
{
    private static PackedScene Load(string path)
    {
        PackedScene? scene = GD.Load<PackedScene>(path);

        // The path is put in the message so a failed startup names the missing asset.
        if (scene == null)
        {
            throw new System.Exception($"Could not load nature model: {path}");
        }

        return scene;
    }

    public static readonly PackedScene Pine01 =
        Load("res://Assets/Models/ValteBex/Nature/RC_Pine_01.glb");

    public static readonly PackedScene Pine02 =
        Load("res://Assets/Models/ValteBex/Nature/RC_Pine_02.glb");

    public static readonly PackedScene Pine03 =
        Load("res://Assets/Models/ValteBex/Nature/RC_Pine_03.glb");

    public static readonly PackedScene Rock01 =
        Load("res://Assets/Models/ValteBex/Nature/RC_Rock_01.glb");

    public static readonly PackedScene Rock02 =
        Load("res://Assets/Models/ValteBex/Nature/RC_Rock_02.glb");

    /// <summary>
    /// Reads the first mesh of a model together with its placement inside the model, so callers
    /// can draw many copies in one MultiMesh. The temporary instance is freed before returning.
    /// Returns null when the model holds no mesh.
    /// </summary>
    public static Mesh? ExtractMesh(PackedScene scene, out Transform3D meshTransform)
    {
        meshTransform = Transform3D.Identity;
        Node root = scene.Instantiate();
        MeshInstance3D? instance = root as MeshInstance3D
            ?? root.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>().FirstOrDefault();
        Mesh? mesh = instance?.Mesh;
        if (instance != null && !ReferenceEquals(instance, root))
        {
            // The chain up to (not including) the root gives the mesh's placement in the model;
            // the root's own transform is replaced wherever the model is placed.
            meshTransform = instance.Transform;
            for (Node? parent = instance.GetParent(); parent != null && !ReferenceEquals(parent, root); parent = parent.GetParent())
            {
                if (parent is Node3D parent3D)
                {
                    meshTransform = parent3D.Transform * meshTransform;
                }
            }
        }
        root.Free();
        return mesh;
    }
}
