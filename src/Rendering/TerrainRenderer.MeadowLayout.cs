/*
 * Builds the meadow and shoreline dressing for the terrain renderer. Backdrop hexes outside the
 * map get a terrain and colour from stable coordinate hashes, and plains hexes get a pasture
 * recipe from two rolls. Placement helpers append Transform3D values to a caller's collection, and
 * AddMeadowBatch or AddShorelineBatch turns each list into one MultiMeshInstance3D child.
 * AddMeadowBatch also records the node in _meadowInstances and sets _meadowDetailTier to -1, so
 * the next UpdateMeadowVisualDetail call reapplies name-based visibility to every meadow batch.
 * The SurfaceTool builders make the grass, reed, stone, bush and field meshes those batches draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

public partial class TerrainRenderer
{
    /// <summary>
    /// The hash salt is 3571 + ring / 3, and integer division makes rings 0–2 share a salt, 3–5 the
    /// next and so on, so the colour pattern shifts in bands of three rings. In the default branch
    /// variation % 11 gives 11 buckets: two grassland, one brown, two green and the remaining six
    /// (5–10) plains.
    /// </summary>
    private static Color BackdropColour(TerrainType terrain, HexCoordinate coordinate, int ring)
    {
        int variation = Math.Abs(StableCoordinateHash(coordinate, 3571 + ring / 3));
        return terrain switch
        {
            TerrainType.Forest => variation % 3 == 0 ? new Color("#304D35") : new Color("#38573B"),
            TerrainType.Hills => variation % 3 == 0 ? new Color("#AA712E") : new Color("#C18A38"),
            TerrainType.Mountains => variation % 2 == 0 ? new Color("#9DA7B0") : MapVisualPalette.Mountains,
            TerrainType.Marsh => variation % 2 == 0 ? MapVisualPalette.Marsh : new Color("#405A32"),
            _ => (variation % 11) switch
            {
                0 or 1 => MapVisualPalette.Grassland,
                2 => new Color("#A06B32"),
                3 or 4 => new Color("#8EAB40"),
                _ => MapVisualPalette.Plains,
            },
        };
    }

    /// <summary>
    /// Water and every terrain except the default stay as they are near the map. Past ring 5
    /// (marsh, mountains) or ring 6 (forest, hills), a hash bucket turns them into a softer type.
    /// For example, marsh at ring 6 with variation 10 gives 10 % 5 == 0 and so returns Plains.
    /// </summary>
    private static TerrainType BackdropTerrain(TerrainType source, HexCoordinate coordinate, int ring)
    {
        // This salt differs from the one BackdropColour uses, so the terrain pick and the shade
        // pick do not move together.
        int variation = Math.Abs(StableCoordinateHash(coordinate, 7919 + ring * 101));
        if (source == TerrainType.Water) return TerrainType.Water;
        if (source == TerrainType.Marsh) return ring > 5 && variation % 5 == 0 ? TerrainType.Plains : TerrainType.Marsh;
        if (source == TerrainType.Mountains) return ring > 5 && variation % 5 == 0 ? TerrainType.Hills : TerrainType.Mountains;
        if (source == TerrainType.Forest) return ring > 6 && variation % 7 == 0 ? TerrainType.Plains : TerrainType.Forest;
        if (source == TerrainType.Hills) return ring > 6 && variation % 6 == 0 ? TerrainType.Plains : TerrainType.Hills;
        // Any other source (plains, grassland and so on) becomes Forest on bucket 0 of 17, Hills
        // on bucket 1 only beyond ring 3, and Plains otherwise.
        return (variation % 17) switch
        {
            0 => TerrainType.Forest,
            1 when ring > 3 => TerrainType.Hills,
            _ => TerrainType.Plains,
        };
    }

    /// <summary>
    /// Emits a flat, six-triangle fan around the hex centre, with all vertices sharing one colour
    /// and an up normal.
    /// </summary>
    private static void AddBackdropHex(SurfaceTool tool, HexCoordinate coordinate, TerrainType terrain, int ring, int ringCount, Color colour)
    {
        Vector3 centre = HexGeometry.Centre(coordinate);
        // Height sinks 0.012 per ring, capped at ring 10 (a 0.12 drop), and then gets a
        // per-terrain lift. Mountains at ring 4 sit at 0.12 + elevation − 0.048 + 0.42.
        float y = 0.12f + GetTerrainElevation(terrain) - 0.012f * Mathf.Min(ring, 10) +
                  terrain switch { TerrainType.Mountains => 0.42f, TerrainType.Hills => 0.16f, TerrainType.Forest => 0.035f, TerrainType.Marsh => -0.025f, _ => 0f };
        // The radius grows from 1.015 at ring 0 to 1.021 at ring == ringCount, so neighbouring
        // fans overlap slightly rather than leaving seams.
        float radiusMultiplier = 1.015f + 0.006f * ring / ringCount;
        Vector3 top = new(centre.X, y, centre.Z);

        // Keep the backdrop as hex terrain, but avoid antialiased outlines at higher camera zoom.
        for (int i = 0; i < 6; i++)
        {
            // Corner angles start at 0 rad, so the first corner lies on +X and the corners step
            // 60° around the XZ plane.
            float a0 = i * Mathf.Pi / 3f;
            float a1 = (i + 1) * Mathf.Pi / 3f;
            Vector3 p0 = top + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * 1f * radiusMultiplier;
            Vector3 p1 = top + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * 1f * radiusMultiplier;
            tool.SetNormal(Vector3.Up);
            // The vertices go out in top, p1, p0 order, which fixes the winding; swapping p0 and
            // p1 flips which side faces the camera.
            tool.SetColor(colour); tool.AddVertex(top);
            tool.SetColor(colour); tool.AddVertex(p1);
            tool.SetColor(colour); tool.AddVertex(p0);
        }
    }

    /// <summary>
    /// Maps camera size to tier 0 (full detail), tier 1 (medium) or tier 2 (far). Batch visibility
    /// is rewritten only when the tier changes, but the camera size is stored on every call.
    /// </summary>
    public void UpdateMeadowVisualDetail(float cameraSize)
    {
        _meadowDetailCameraSize = cameraSize;
        int newTier = cameraSize <= FullMeadowDetailCameraSize ? 0 : cameraSize <= MediumMeadowDetailCameraSize ? 1 : 2;
        if (_meadowDetailTier == newTier)
        {
            return;
        }
        _meadowDetailTier = newTier;
        foreach (MultiMeshInstance3D batch in _meadowInstances)
        {
            // Freed batches stay in the list and are just skipped here.
            if (!GodotObject.IsInstanceValid(batch))
            {
                continue;
            }
            string name = batch.Name.ToString();
            // Tier 0 shows every batch, tier 1 hides the tiny ones, and tier 2 shows only
            // landscape-scale batches. A name in neither list is visible at tiers 0 and 1 and
            // hidden at tier 2.
            bool visible = cameraSize <= FullMeadowDetailCameraSize ||
                           (cameraSize <= MediumMeadowDetailCameraSize && !IsTinyMeadowBatch(name)) ||
                           (cameraSize > MediumMeadowDetailCameraSize && IsLandscapeScaleMeadowBatch(name));
            batch.Visible = visible;
        }
    }

    /// <summary>
    /// These strings must match exactly the names passed to AddMeadowBatch, or the batch falls into
    /// the unlisted case.
    /// </summary>
    private static bool IsTinyMeadowBatch(string name) => name is
        "ShortGrass" or "FieldGates" or "PigTroughs" or "Wildflowers" or "VignetteStones" or
        "FenceFragments" or "WoodcutterLogs" or "OutskirtCrates" or "PondReeds" or "HayBales" or
        "WoodcutterStumps" or "OutskirtWalls" or "OutskirtLamps";

    private static bool IsLandscapeScaleMeadowBatch(string name) => name is
        "MeadowPatches" or "StrawFields" or "OliveFields" or "WorkedEarthFields" or
        "FieldFurrows" or "CountryPaths" or "OutskirtAllotments" or "OutskirtWornGround";

    /// <summary>
    /// The order of the tests matters. A hills neighbour can claim RoughPasture first, and then any
    /// non-anchor hex with densityRoll ≥ 0.85 is capped to OpenPasture or LoneTuft. So the richer
    /// bands (0.85–0.95 and ≥ 0.95) are reached only by local anchors. For example, densityRoll 0.9
    /// and recipeRoll 0.5 give OldOak for an anchor but OpenPasture otherwise.
    /// </summary>
    private static PastureRecipe ChoosePastureRecipe(World.World world, HexCoordinate coordinate, int mapSeed, double densityRoll, double recipeRoll)
    {
        // The test is whether any neighbour has Hills terrain.
        bool touchesMountain = coordinate.GetNeighbours().Any(neighbour => world.Hexes.TryGetValue(neighbour, out Hex? hill) && hill.Terrain == TerrainType.Hills);
        if (touchesMountain && densityRoll >= 0.6 && recipeRoll < 0.58)
        {
            return PastureRecipe.RoughPasture;
        }

        bool localPastureAnchor = IsLocalPastureAnchor(world, coordinate, mapSeed);
        if (densityRoll >= 0.85 && !localPastureAnchor)
        {
            return recipeRoll < 0.58 ? PastureRecipe.OpenPasture : PastureRecipe.LoneTuft;
        }
        if (densityRoll < 0.65)
        {
            return recipeRoll switch
            {
                < 0.38 => PastureRecipe.LoneTuft,
                < 0.70 => PastureRecipe.FlowerSpeckles,
                _ => PastureRecipe.WornGrazing,
            };
        }
        if (densityRoll < 0.85)
        {
            return recipeRoll switch
            {
                < 0.42 => PastureRecipe.OpenPasture,
                < 0.72 => PastureRecipe.HayCorner,
                _ => PastureRecipe.WorkedField,
            };
        }
        if (densityRoll < 0.95)
        {
            return recipeRoll switch
            {
                < 0.18 => PastureRecipe.SheepMeadow,
                < 0.35 => PastureRecipe.FieldGate,
                < 0.52 => PastureRecipe.OldOak,
                < 0.68 => PastureRecipe.Woodcutters,
                < 0.84 => PastureRecipe.TinyPond,
                _ => PastureRecipe.CountryPath,
            };
        }

        return recipeRoll switch
        {
            < 0.34 => PastureRecipe.PigCorner,
            < 0.67 => PastureRecipe.ShepherdField,
            _ => PastureRecipe.Smallholding,
        };
    }

    /// <summary>
    /// A hex is an anchor when its hash rank is strictly below that of every qualifying open-plains
    /// neighbour. Ties fail. A hex with no such neighbour passes, because All is true on an empty
    /// sequence. Two adjacent qualifying hexes can never both be anchors.
    /// </summary>
    private static bool IsLocalPastureAnchor(World.World world, HexCoordinate coordinate, int mapSeed)
    {
        uint rank = StableVisualHash(coordinate, mapSeed, 77167);
        return coordinate.GetNeighbours()
            .Where(neighbour => world.Hexes.TryGetValue(neighbour, out Hex? hex) && hex.Terrain == TerrainType.Plains && !hex.IsContext && !hex.IsScenarioHidden && hex.City is null)
            .All(neighbour => rank < StableVisualHash(neighbour, mapSeed, 77167));
    }

    /// <summary>
    /// Returns a hex-local XZ offset leaning toward a random neighbour of the given terrain:
    /// 0.36–0.48 along that direction and ±0.12 sideways. It returns null when no neighbour
    /// matches, and in that case it draws nothing from random, so later draws on the shared Random
    /// shift.
    /// </summary>
    private static Vector2? FindTerrainFacingAnchor(World.World world, HexCoordinate coordinate, TerrainType terrain, Random random)
    {
        List<HexCoordinate> neighbours = coordinate.GetNeighbours()
            .Where(neighbour => world.Hexes.TryGetValue(neighbour, out Hex? hex) && hex.Terrain == terrain)
            .ToList();
        if (neighbours.Count == 0)
        {
            return null;
        }
        Vector3 centre = HexToWorld(coordinate);
        Vector3 direction = HexToWorld(neighbours[random.Next(neighbours.Count)]) - centre;
        Vector2 facing = new Vector2(direction.X, direction.Z).Normalized();
        Vector2 side = new(-facing.Y, facing.X);
        return facing * RandomRange(random, 0.36f, 0.48f) + side * RandomRange(random, -0.12f, 0.12f);
    }

    /// <summary>
    /// C# evaluates arguments left to right, so the draws always run scatter, then yaw (a full
    /// turn), then scale. Reordering the arguments changes the layout for the same seed.
    /// </summary>
    private static Transform3D CreateCompositionTransform(Vector3 centre, Vector2 anchor, Random random, float scatter, float minimumScale, float maximumScale, float height = 0.126f) =>
        CreateDetailTransform(centre, anchor + RandomInsideHex(random, scatter), (float)random.NextDouble() * 6.2831855f,
            RandomRange(random, minimumScale, maximumScale), height);

    /// <summary>
    /// The candidates are open plains neighbours reached without crossing an infrastructure edge;
    /// with none, the result is null and no random draw is made.
    /// </summary>
    private static HexCoordinate? FindRuralNeighbour(World.World world, HexCoordinate coordinate, Random random)
    {
        List<HexCoordinate> options = coordinate.GetNeighbours()
            .Where(neighbour => world.Hexes.TryGetValue(neighbour, out Hex? hex) &&
                                hex.Terrain == TerrainType.Plains &&
                                !hex.IsContext && !hex.IsScenarioHidden && hex.City is null)
            .Where(neighbour =>
            {
                MapEdge? edge = world.GetEdge(coordinate, neighbour);
                return edge is null || !IsInfrastructureEdge(edge);
            })
            .ToList();
        return options.Count == 0 ? null : options[random.Next(options.Count)];
    }

    /// <summary>
    /// A random walk over open plains that never revisits a hex and never crosses an infrastructure
    /// edge. It stops at maximumLength or at a dead end. The start is always included even if it is
    /// not plains, so maximumLength ≤ 1 returns just the start.
    /// </summary>
    private static List<HexCoordinate> BuildRuralChain(World.World world, HexCoordinate start, Random random, int maximumLength)
    {
        List<HexCoordinate> chain = new() { start };
        while (chain.Count < maximumLength)
        {
            HexCoordinate current = chain[^1];
            List<HexCoordinate> forward = current.GetNeighbours()
                .Where(neighbour => !chain.Contains(neighbour) &&
                                    world.Hexes.TryGetValue(neighbour, out Hex? hex) &&
                                    hex.Terrain == TerrainType.Plains &&
                                    !hex.IsContext && !hex.IsScenarioHidden && hex.City is null)
                .Where(neighbour => world.GetEdge(current, neighbour) is null ||
                                    !IsInfrastructureEdge(world.GetEdge(current, neighbour)!))
                .ToList();
            if (forward.Count == 0)
            {
                break;
            }
            chain.Add(forward[random.Next(forward.Count)]);
        }
        return chain;
    }

    private static void AddCountryPath(World.World world, HexCoordinate start, Random random,
        ICollection<Transform3D> transforms)
    {
        // random.Next(2, 4) yields 2 or 3, so the route has at most two links, and a dead-end
        // start gives a single hex and no segments.
        List<HexCoordinate> route = BuildRuralChain(world, start, random, random.Next(2, 4));
        for (int i = 0; i < route.Count - 1; i++)
        {
            // Each link gets eight transforms at t = 1/16, 3/16 … 15/16. They bow sideways by
            // sin(tπ) × 0.035, which is about 0.034 at the two middle samples. Centre is zero
            // because the points are already world positions.
            Vector3 a = HexToWorld(route[i]);
            Vector3 b = HexToWorld(route[i + 1]);
            Vector3 delta = b - a;
            float rotation = Mathf.Atan2(delta.Z, delta.X);
            const int segments = 8;
            for (int segment = 0; segment < segments; segment++)
            {
                float t = (segment + 0.5f) / segments;
                Vector3 point = a.Lerp(b, t);
                Vector3 side = new Vector3(-delta.Z, 0f, delta.X).Normalized();
                point += side * Mathf.Sin(t * Mathf.Pi) * 0.035f;
                transforms.Add(CreateDetailTransform(Vector3.Zero,
                    new Vector2(point.X, point.Z), rotation, RandomRange(random, 0.86f, 1.08f), 0.123f));
            }
        }
    }

    private static void AddHedgeRun(World.World world, HexCoordinate start, Random random,
        ICollection<Transform3D> transforms)
    {
        // Places one hedge per link at the midpoint of the two hexes' shared boundary, turned
        // along it; links with no shared boundary are skipped.
        List<HexCoordinate> route = BuildRuralChain(world, start, random, random.Next(2, 4));
        for (int i = 0; i < route.Count - 1; i++)
        {
            if (!HexGeometry.TryGetSharedBoundary(new MapEdge(route[i], route[i + 1]), out Vector3 left, out Vector3 right))
            {
                continue;
            }
            Vector3 middle = (left + right) * 0.5f;
            Vector3 delta = right - left;
            float rotation = Mathf.Atan2(delta.Z, delta.X);
            transforms.Add(CreateDetailTransform(Vector3.Zero, new Vector2(middle.X, middle.Z), rotation,
                RandomRange(random, 0.9f, 1.1f), 0.126f));
        }
    }

    private static void AddOutskirtPath(Vector3 centre, Vector2 anchor, Vector2 direction, float rotation, ICollection<Transform3D> transforms)
    {
        for (int segment = 0; segment < 3; segment++)
        {
            // The three pieces sit at −0.15, 0 and +0.15 along direction from the anchor, all with
            // the same rotation and scale 0.78.
            Vector2 point = anchor + direction * ((segment - 1) * 0.15f);
            transforms.Add(CreateDetailTransform(centre, point, rotation, 0.78f, 0.123f));
        }
    }

    /// <summary>
    /// Like CreateCompositionTransform but scattered around the hex centre, with scale drawn
    /// linearly between the bounds and the draws in position, yaw, scale order.
    /// </summary>
    private static Transform3D CreatePastureTransform(Vector3 centre, Random random, float radius, float minimumScale, float maximumScale, float height = 0.126f) =>
        CreateDetailTransform(centre, RandomInsideHex(random, radius), (float)random.NextDouble() * Mathf.Tau,
            minimumScale + (float)random.NextDouble() * (maximumScale - minimumScale), height);

    /// <summary>
    /// An empty list creates no node and leaves the tier untouched. Per-instance colours are off,
    /// so the whole batch takes the material colour, or the mesh's vertex colours when
    /// useVertexColours is set.
    /// </summary>
    private void AddMeadowBatch(string name, Mesh mesh, Color colour, IReadOnlyList<Transform3D> transforms,
        bool unshaded = false, bool useVertexColours = false, bool feathered = false, bool castShadow = false)
    {
        if (transforms.Count == 0)
        {
            return;
        }

        var multiMesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = false,
            UseCustomData = false,
            Mesh = mesh,
            InstanceCount = transforms.Count,
            VisibleInstanceCount = transforms.Count,
        };
        for (int i = 0; i < transforms.Count; i++)
        {
            multiMesh.SetInstanceTransform(i, transforms[i]);
        }

        var instance = new MultiMeshInstance3D
        {
            Name = name,
            Multimesh = multiMesh,
        };
        // Culling is disabled so thin blades and ground strokes show from both sides.
        var material = new StandardMaterial3D
        {
            AlbedoColor = colour,
            VertexColorUseAsAlbedo = useVertexColours,
            Transparency = feathered ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled,
            Roughness = 0.96f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            ShadingMode = unshaded ? BaseMaterial3D.ShadingModeEnum.Unshaded : BaseMaterial3D.ShadingModeEnum.PerPixel,
        };
        instance.MaterialOverride = material;
        instance.CastShadow = castShadow ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(instance);
        _meadowInstances.Add(instance);
        // Setting the tier to -1 forces the next UpdateMeadowVisualDetail call past its early
        // return, so the new batch gets the correct visibility.
        _meadowDetailTier = -1;
    }

    /// <summary>
    /// Same construction as AddMeadowBatch, but the node is never shadowed and is not registered
    /// for zoom tiers, so shoreline batches stay visible at every camera size.
    /// </summary>
    private void AddShorelineBatch(string name, Mesh mesh, Color colour, IReadOnlyList<Transform3D> transforms,
        bool unshaded = false, bool useVertexColours = false, bool feathered = false)
    {
        if (transforms.Count == 0)
        {
            return;
        }

        var multiMesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = false,
            UseCustomData = false,
            Mesh = mesh,
            InstanceCount = transforms.Count,
            VisibleInstanceCount = transforms.Count,
        };
        for (int i = 0; i < transforms.Count; i++)
        {
            multiMesh.SetInstanceTransform(i, transforms[i]);
        }

        var material = new StandardMaterial3D
        {
            AlbedoColor = colour,
            VertexColorUseAsAlbedo = useVertexColours,
            Transparency = feathered ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled,
            Roughness = 0.97f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            ShadingMode = unshaded ? BaseMaterial3D.ShadingModeEnum.Unshaded : BaseMaterial3D.ShadingModeEnum.PerPixel,
        };
        var instance = new MultiMeshInstance3D
        {
            Name = name,
            Multimesh = multiMesh,
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(instance);
        _shorelineInstances.Add(instance);
    }

    /// <summary>
    /// Seven blades spaced evenly around a circle, offset by 0.25 rad, each rooted 0.023 from the
    /// centre. Heights cycle 0.033, 0.039 and 0.045 via blade % 3.
    /// </summary>
    internal static ArrayMesh CreateGrassPatchMesh()
    {
        // Avoid a synthetic square turf block by using a small ring of
        // lightly curved blades that overlap naturally.
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);

        const int bladeCount = 7;
        for (int blade = 0; blade < bladeCount; blade++)
        {
            float angle = blade * Mathf.Tau / bladeCount + 0.25f;
            var forward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            AddMeadowLeaf(tool, forward * 0.023f, angle, 0.033f + (blade % 3) * 0.006f, 0.024f);
        }

        tool.GenerateNormals();
        return tool.Commit()!;
    }

    /// <summary>
    /// The spine moves forward with t² and rises with sin(0.72πt), peaking near t ≈ 0.69 and ending
    /// at about 0.77 of height. The half-width follows a quarter ellipse and reaches zero at t = 1.
    /// </summary>
    private static void AddMeadowLeaf(SurfaceTool tool, Vector3 origin, float angle, float height, float width)
    {
        var forward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

        // The local mesh tapers to a point at t==1 and keeps full width at
        // its base. Two triangles still form a coherent ribbon, but the
        // silhouette does not read as an axis-aligned rectangle.
        Vector3 Centre(float t) =>
            origin + forward * (height * 1.15f * t * t) +
            Vector3.Up * (height * Mathf.Sin(t * Mathf.Pi * 0.72f));
        float HalfWidth(float t) =>
            width * 0.5f * Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));

        var side = new Vector3(-forward.Z, 0f, forward.X);
        const int linearSegments = 6;
        for (int segment = 0; segment < linearSegments; segment++)
        {
            float tA = segment / (float)linearSegments;
            float tB = (segment + 1) / (float)linearSegments;
            Vector3 aLeft = Centre(tA) - side * HalfWidth(tA);
            Vector3 aRight = Centre(tA) + side * HalfWidth(tA);
            Vector3 bRight = Centre(tB) + side * HalfWidth(tB);
            Vector3 bLeft = Centre(tB) - side * HalfWidth(tB);
            AddMeshTriangle(tool, aLeft, bRight, aRight);
            // On the last segment bLeft and bRight meet at the tip, so the second triangle would
            // be degenerate and is skipped, leaving 11 triangles per leaf.
            if (segment < linearSegments - 1)
            {
                AddMeshTriangle(tool, aLeft, bLeft, bRight);
            }
        }
    }

    /// <summary>
    /// Five fixed blades spread along X with no randomness, so every instance is identical and
    /// variety comes only from the instance transforms.
    /// </summary>
    private static ArrayMesh CreateShoreReedMesh()
    {
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        AddBlade(tool, new Vector3(-0.06f, 0f, 0.01f), 0.1f, 0.145f, 0.008f);
        AddBlade(tool, new Vector3(-0.025f, 0f, -0.018f), 0.65f, 0.175f, 0.008f);
        AddBlade(tool, new Vector3(0.012f, 0f, 0.018f), 1.35f, 0.13f, 0.007f);
        AddBlade(tool, new Vector3(0.045f, 0f, -0.01f), 2.15f, 0.16f, 0.008f);
        AddBlade(tool, new Vector3(0.07f, 0f, 0.022f), 2.75f, 0.12f, 0.007f);
        tool.GenerateNormals();
        return tool.Commit()!;
    }

    /// <summary>
    /// Three lumps shrinking from 0.044 to 0.027 and sitting lower as they shrink.
    /// </summary>
    private static ArrayMesh CreateShoreStoneMesh()
    {
        // Keep the water's edge readable from a strategic camera while still
        // changing the sight-line break from the pasture stone.
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        AddLowPolyCanopy(tool, new Vector3(-0.042f, 0.032f, 0f), 0.044f);
        AddLowPolyCanopy(tool, new Vector3(0.018f, 0.024f, 0.018f), 0.034f);
        AddLowPolyCanopy(tool, new Vector3(0.056f, 0.019f, -0.014f), 0.027f);
        tool.GenerateNormals();
        return tool.Commit()!;
    }

    private static ArrayMesh CreateShoreBushMesh()
    {
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        AddLowPolyCanopy(tool, new Vector3(-0.035f, 0.058f, 0f), 0.075f);
        AddLowPolyCanopy(tool, new Vector3(0.045f, 0.05f, 0.016f), 0.061f);
        tool.GenerateNormals();
        return tool.Commit()!;
    }

    private static ArrayMesh CreateFieldRowsMesh()
    {
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);

        // The five rows fall at z = −0.156 … 0.156. Their half-length follows an ellipse with a
        // 0.235 semi-axis: 0.62 for the middle row and about 0.46 for the outer rows. Rows −1 and
        // 2 pass 4 instead of −1 as the last argument.
        for (int row = -2; row <= 2; row++)
        {
            float z = row * 0.078f;
            float halfLength = 0.62f * Mathf.Sqrt(1f - Mathf.Pow(z / 0.235f, 2f));
            bool quietRow = row == -1 || row == 2;

            // Draw a slowly curving furrow cut instead of a straight decal.
            AddCurvedGroundStroke(tool, z, halfLength, 0.011f, 0.006f, row * 0.73f,
                quietRow ? 4 : -1);
        }
        return tool.Commit()!;
    }

    /// <summary>
    /// The three lobes use the base, a lighter and a darker shade, with falling opacities (0.52,
    /// 0.44, 0.38). Each has a different phase so their wobbly outlines differ.
    /// </summary>
    private static ArrayMesh CreateFieldPatchMesh(Color colour)
    {
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        AddFeatheredFieldLobe(tool, new Vector2(-0.10f, -0.035f),
            new Vector2(0.35f, 0.22f), -0.08f, colour, 0.52f, 0.3f);
        AddFeatheredFieldLobe(tool, new Vector2(0.18f, 0.065f),
            new Vector2(0.25f, 0.16f), 0.25f, colour.Lightened(0.04f),
            0.44f, 1.7f);
        AddFeatheredFieldLobe(tool, new Vector2(-0.14f, 0.15f),
            new Vector2(0.20f, 0.12f), -0.35f, colour.Darkened(0.04f),
            0.38f, 3.1f);
        return tool.Commit()!;
    }

    /// <summary>
    /// Twenty points are placed on a rotated ellipse. The wobble keeps the radius within about
    /// 0.9–1.1, and an inner ring sits at 0.68 of the radius. Each segment emits a core triangle
    /// and two band triangles whose outer vertices have alpha 0, so the lobe fades to clear at its
    /// edge.
    /// </summary>
    private static void AddFeatheredFieldLobe(SurfaceTool tool, Vector2 centre,
        Vector2 radii, float rotation, Color colour, float opacity, float phase)
    {
        const int segments = 20;
        float sin = Mathf.Sin(rotation), cos = Mathf.Cos(rotation);
        var outer = new Vector3[segments];
        var inner = new Vector3[segments];
        var innerColour = new Color[segments];
        for (int i = 0; i < segments; i++)
        {
            float angle = Mathf.Tau * i / segments;
            float wobble = 1f + Mathf.Sin(angle * 3f + phase) * 0.065f +
                Mathf.Sin(angle * 7f - phase * 1.3f) * 0.035f;
            var local = new Vector2(Mathf.Cos(angle) * radii.X,
                Mathf.Sin(angle) * radii.Y) * wobble;
            var rotated = new Vector2(local.X * cos - local.Y * sin,
                local.X * sin + local.Y * cos);
            Vector2 outerPoint = centre + rotated;
            Vector2 innerPoint = centre + rotated * 0.68f;
            // The outer ring, inner ring and core are raised 0.022, 0.0224 and 0.0226, so the
            // centre sits fractionally above its rim.
            outer[i] = new Vector3(outerPoint.X, 0.022f, outerPoint.Y);
            inner[i] = new Vector3(innerPoint.X, 0.0224f, innerPoint.Y);
            // Inner alpha varies between 0.82 and 0.98 of opacity around the ring.
            innerColour[i] = new Color(colour,
                opacity * (0.9f + 0.08f * Mathf.Sin(angle * 5f + phase)));
        }

        var core = new Vector3(centre.X, 0.0226f, centre.Y);
        var clear = new Color(colour, 0f);
        var strongCore = new Color(colour, opacity);
        for (int i = 0; i < segments; i++)
        {
            int next = (i + 1) % segments;
            AddFieldVertex(tool, core, strongCore);
            AddFieldVertex(tool, inner[next], innerColour[next]);
            AddFieldVertex(tool, inner[i], innerColour[i]);

            AddFieldVertex(tool, inner[i], innerColour[i]);
            AddFieldVertex(tool, outer[next], clear);
            AddFieldVertex(tool, inner[next], innerColour[next]);

            AddFieldVertex(tool, inner[i], innerColour[i]);
            AddFieldVertex(tool, outer[i], clear);
            AddFieldVertex(tool, outer[next], clear);
        }
    }

    /// <summary>
    /// SurfaceTool applies the current normal and colour to the next AddVertex, so both must be set
    /// first. Every field vertex faces straight up.
    /// </summary>
    private static void AddFieldVertex(SurfaceTool tool, Vector3 position,
        Color colour)
    {
        tool.SetNormal(Vector3.Up);
        tool.SetColor(colour);
        tool.AddVertex(position);
    }
}
