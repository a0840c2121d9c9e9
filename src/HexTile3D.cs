/*
 * Builds a bevelled hexagonal tile mesh in code and shows it as a child node, both in the editor
 * and at run time. On ready, BuildMesh removes any earlier "HexMesh" child and adds a new
 * MeshInstance3D whose ArrayMesh comes from CreateHexMesh. That method walks the six sectors of
 * the hexagon and fills one set of lists for the flat top and bevel and another for the vertical
 * sides. Each set then becomes its own surface with its own material. The exported sizes and
 * colours are read only when the mesh is built.
 */
using System.Collections.Generic;
using Godot;
using Godot.Collections;

[Tool]
public partial class HexTile3D : Node3D
{
    [Export] public float Radius { get; set; } = 1f;
    [Export] public float Height { get; set; } = 0.18f;
    [Export] public float BevelSize { get; set; } = 0.06f;
    [Export] public Color TopColour { get; set; } = new Color("#8FB56D");
    [Export] public Color SideColour { get; set; } = new Color("#587344");

    private MeshInstance3D? _meshInstance;

    public override void _Ready()
    {
        BuildMesh();
    }

    private void BuildMesh()
    {
        // A child saved with the scene keeps the name HexMesh, so looking it up lets a reload
        // replace it rather than add a second copy.
        _meshInstance ??= GetNodeOrNull<MeshInstance3D>("HexMesh");
        RemoveExistingMesh();

        var mesh = CreateHexMesh();
        _meshInstance = new MeshInstance3D
        {
            Name = "HexMesh",
            Mesh = mesh
        };

        AddChild(_meshInstance);

        if (Engine.IsEditorHint())
        {
            // In the editor, owning the child by the edited scene root makes it appear in the
            // scene tree and get saved with the scene.
            _meshInstance.Owner = GetTree().EditedSceneRoot;
        }
    }

    private ArrayMesh CreateHexMesh()
    {
        var mesh = new ArrayMesh();

        var topVertices = new List<Vector3>();
        var topNormals = new List<Vector3>();
        var topUvs = new List<Vector2>();

        var sideVertices = new List<Vector3>();
        var sideNormals = new List<Vector3>();
        var sideUvs = new List<Vector2>();

        // With the defaults this gives halfHeight 0.09, topBottom 0.03, bottomTop -0.09 and
        // topRadius 0.94.
        var halfHeight = Height / 2f;
        var topBottom = halfHeight - BevelSize;
        var bottomTop = -Height / 2f;
        // The clamp keeps a 0.01 top face when BevelSize is equal to or larger than Radius.
        var topRadius = Mathf.Max(0.01f, Radius - BevelSize);

        var topCentre = new Vector3(0f, halfHeight, 0f);

        for (var i = 0; i < 6; i++)
        {
            // This wraps corner 5 back to corner 0, which closes the ring.
            var next = (i + 1) % 6;

            var innerTop0 = GetHexPoint(i, topRadius, halfHeight);
            var innerTop1 = GetHexPoint(next, topRadius, halfHeight);

            var outerTop0 = GetHexPoint(i, Radius, topBottom);
            var outerTop1 = GetHexPoint(next, Radius, topBottom);

            AddTriangle(
                topVertices,
                topNormals,
                topUvs,
                topCentre,
                innerTop0,
                innerTop1,
                Vector3.Up);

            // The bevel normal points outward from the corner and is tilted up by BevelSize. Using
            // two different corner normals blends the shading across each bevel quad.
            var bevelNormal0 = new Vector3(outerTop0.X, BevelSize, outerTop0.Z).Normalized();
            var bevelNormal1 = new Vector3(outerTop1.X, BevelSize, outerTop1.Z).Normalized();

            AddTriangle(topVertices, topNormals, topUvs,
                innerTop0, outerTop0, innerTop1,
                bevelNormal0, bevelNormal0, bevelNormal1);

            AddTriangle(topVertices, topNormals, topUvs,
                outerTop0, outerTop1, innerTop1,
                bevelNormal0, bevelNormal1, bevelNormal1);

            var outerBottom0 = GetHexPoint(i, Radius, bottomTop);
            var outerBottom1 = GetHexPoint(next, Radius, bottomTop);

            // The sum of the two corner directions points at the middle of the edge, which is the
            // side face's outward direction.
            var sideNormal = new Vector3(outerTop0.X + outerTop1.X, 0f, outerTop0.Z + outerTop1.Z).Normalized();

            AddTriangle(sideVertices, sideNormals, sideUvs,
                outerTop0, outerBottom0, outerTop1,
                sideNormal);

            AddTriangle(sideVertices, sideNormals, sideUvs,
                outerBottom0, outerBottom1, outerTop1,
                sideNormal);
        }

        mesh.AddSurfaceFromArrays(
            Mesh.PrimitiveType.Triangles,
            CreateArrays(topVertices, topNormals, topUvs));

        mesh.AddSurfaceFromArrays(
            Mesh.PrimitiveType.Triangles,
            CreateArrays(sideVertices, sideNormals, sideUvs));

        // Surface indices follow the order of the AddSurfaceFromArrays calls: 0 is the top and
        // bevel, 1 is the sides.
        mesh.SurfaceSetMaterial(0, CreateMaterial(TopColour));
        mesh.SurfaceSetMaterial(1, CreateMaterial(SideColour));

        return mesh;
    }

    private static Vector3 GetHexPoint(int index, float radius, float y)
    {
        // Corner 0 lies on the +X axis, and each later index turns 60 degrees around Y.
        var angle = Mathf.DegToRad(index * 60f);

        return new Vector3(
            Mathf.Cos(angle) * radius,
            y,
            Mathf.Sin(angle) * radius);
    }

    /// <summary>
    /// This is a top-down projection across the tile's full width. For example, with Radius 1, x =
    /// 0.5 gives u = 0.5/2 + 0.5 = 0.75.
    /// </summary>
    private Vector2 CreateUv(Vector3 point)
    {
        return new Vector2(
            point.X / (Radius * 2f) + 0.5f,
            point.Z / (Radius * 2f) + 0.5f);
    }

    private void AddTriangle(
        List<Vector3> vertices,
        List<Vector3> normals,
        List<Vector2> uvs,
        Vector3 a,
        Vector3 b,
        Vector3 c,
        Vector3 normal)
    {
        // Giving all three corners the same normal makes the face shade flat.
        AddTriangle(vertices, normals, uvs, a, b, c, normal, normal, normal);
    }

    private void AddTriangle(
        List<Vector3> vertices,
        List<Vector3> normals,
        List<Vector2> uvs,
        Vector3 a,
        Vector3 b,
        Vector3 c,
        Vector3 normalA,
        Vector3 normalB,
        Vector3 normalC)
    {
        // There is no index array, so each run of three entries is one triangle. The three lists
        // must grow together.
        vertices.Add(a);
        vertices.Add(b);
        vertices.Add(c);

        normals.Add(normalA);
        normals.Add(normalB);
        normals.Add(normalC);

        uvs.Add(CreateUv(a));
        uvs.Add(CreateUv(b));
        uvs.Add(CreateUv(c));
    }

    private static Godot.Collections.Array CreateArrays(
        List<Vector3> vertices,
        List<Vector3> normals,
        List<Vector2> uvs)
    {
        var arrays = new Godot.Collections.Array();
        // Surface arrays must have one slot per ArrayType. The slots left unset stay null and are
        // ignored.
        arrays.Resize((int)Mesh.ArrayType.Max);

        arrays[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = normals.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();

        return arrays;
    }

    private static StandardMaterial3D CreateMaterial(Color colour)
    {
        return new StandardMaterial3D
        {
            AlbedoColor = colour,
            Roughness = 0.92f
        };
    }

    private void RemoveExistingMesh()
    {
        // IsInstanceValid covers a reference whose node has already been freed.
        if (_meshInstance == null || !GodotObject.IsInstanceValid(_meshInstance))
        {
            return;
        }

        // QueueFree frees the node only at the end of the frame, so the old child is detached first
        // to leave its name free for the new one.
        RemoveChild(_meshInstance);
        _meshInstance.QueueFree();
        _meshInstance = null;
    }
}
