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
}
