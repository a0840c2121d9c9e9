using Godot;

namespace ValteBex.Rendering;

/// <summary>
/// Preloads the base hexagon model that map hexes are built from.
/// </summary>
public static class ModelLibrary
{
    /// <summary>
    /// Loaded once on first access; each tile instantiates this shared scene.
    /// </summary>
    public static readonly PackedScene Hex = GD.Load<PackedScene>("res://Assets/Models/ValteBex/RC_Hex_Base.glb");
}
