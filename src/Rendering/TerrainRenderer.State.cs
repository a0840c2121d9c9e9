/*
 * Holds the terrain renderer's shared state: spawned tile and boundary nodes, materials per
 * terrain type, terrain instances waiting to be batched by material and chunk, meadow and
 * shoreline multimesh nodes, and the recipe sets for decoration.
 */
using Godot;
using System.Collections.Generic;
using ValteBex.World;
using ValteBex.Map;

namespace ValteBex.Rendering;

public partial class TerrainRenderer : Node3D
{
	private readonly List<Node3D> _tiles = new();
	private readonly Dictionary<TerrainType, Godot.Material[]> _terrainMaterials = new();
	/// <summary>
	/// Instances are grouped by material and 12×12 chunk together, so tiles that differ in any one
	/// of the three go into separate lists.
	/// </summary>
	private readonly Dictionary<(Godot.Material Material, int ChunkQ, int ChunkR), List<TerrainInstance>>
		_pendingTerrainBatches = new();
	private readonly List<MultiMeshInstance3D> _meadowInstances = new();
	private readonly List<MultiMeshInstance3D> _shorelineInstances = new();
	private float _meadowDetailCameraSize = 25f;
	private readonly List<Node3D> _boundaryInstances = new();
	private readonly Dictionary<TerrainType, StandardMaterial3D> _boundaryMaterials = new();
	private Transform3D _hexMeshTransform = Transform3D.Identity;
	private MapSurroundingsMode _surroundingsMode = MapSurroundingsMode.WoodenTable;
	private int _meadowDetailTier = -1;

	/// <summary>
	/// As a readonly record struct, each pending instance is stored by value and compares equal by
	/// its transform and color.
	/// </summary>
	private readonly record struct TerrainInstance(Transform3D Transform, Color Variation);

	/// <summary>
	/// No values are assigned, so the sixteen members number 0 to 15 in listed order.
	/// </summary>
	private enum PastureRecipe
	{
		LoneTuft,
		FlowerSpeckles,
		WornGrazing,
		OpenPasture,
		HayCorner,
		WorkedField,
		SheepMeadow,
		FieldGate,
		OldOak,
		Woodcutters,
		TinyPond,
		CountryPath,
		PigCorner,
		ShepherdField,
		Smallholding,
		RoughPasture,
	}

	/// <summary>
	/// Likewise numbered 0 to 4 in listed order.
	/// </summary>
	private enum ShorelineRecipe
	{
		ReedBank,
		StonyEdge,
		DampMargin,
		MuddyNook,
		BushyBank,
	}
}
