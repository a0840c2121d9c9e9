/*
 * Builds the rail and sleeper geometry for a set of smoothed paths under one TrackSkin node. For
 * the rails, each path is resampled at railSampleSpacing and gets two ribbons at plus and minus
 * half the gauge, and all paths are merged into one mesh. For the sleepers, each path is resampled
 * at SleeperSpacing and gets one box per sample, all drawn by a single MultiMesh. Both layers
 * share GetCentreOffset, which shifts the whole track sideways and can ramp that shift to zero at
 * open ends flagged for tapering. Heights are the terrain height plus a fixed lift plus
 * heightOffset.
 */
using Godot;
using System.Collections.Generic;

namespace ValteBex.Rendering;

public static class TrackSkinBuilder
{
    private const float RailHeightAboveGround = 0.056f;
    private const float SleeperHeightAboveGround = 0.022f;
    public const string SleeperLayerName = "Sleepers";
    private const float RailDepth = 0.035f;
    private const float RailGauge = 0.24f;
    private const float RailWidth = 0.045f;
    private const float RailSampleSpacing = 0.09f;
    private const float SleeperWidth = 0.46f;
    private const float SleeperLength = 0.085f;
    private const float SleeperHeight = 0.028f;
    private const float SleeperSpacing = 0.22f;

    public static Node3D Build(
        System.Collections.Generic.IReadOnlyList<SmoothedTrackPath> paths,
        TerrainHeightSampler terrainHeightSampler,
        Material railMaterial,
        Material sleeperMaterial,
        float centreOffset = 0f,
        float widthScale = 1f,
        bool taperOpenEnds = false,
        float heightOffset = 0f,
        bool includeSleepers = true,
        float railSampleSpacing = RailSampleSpacing)
    {
        var skin = new Node3D { Name = "TrackSkin" };
        var railMesh = BuildRailMesh(paths, terrainHeightSampler, centreOffset, widthScale, taperOpenEnds, heightOffset, railSampleSpacing);

        // An empty ArrayMesh is returned when no triangles were made. Checking its surface count
        // avoids creating a rails node and overriding a surface that does not exist.
        if (railMesh.GetSurfaceCount() > 0)
        {
            var rails = new MeshInstance3D
            {
                Name = "ContinuousRails",
                Mesh = railMesh,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.On
            };
            rails.SetSurfaceOverrideMaterial(0, railMaterial);
            skin.AddChild(rails);
        }

        if (includeSleepers)
        {
            // The sleeper layer node is added even when no sleeper transforms end up being
            // produced.
            var sleepers = new Node3D { Name = SleeperLayerName };
            skin.AddChild(sleepers);
            AddSleepers(sleepers, paths, terrainHeightSampler, sleeperMaterial, centreOffset, widthScale, taperOpenEnds, heightOffset);
        }

        return skin;
    }

    private static ArrayMesh BuildRailMesh(
        System.Collections.Generic.IReadOnlyList<SmoothedTrackPath> paths,
        TerrainHeightSampler terrainHeightSampler,
        float centreOffset,
        float widthScale,
        bool taperOpenEnds,
        float heightOffset,
        float railSampleSpacing)
    {
        var surfaceTool = new SurfaceTool();
        surfaceTool.Begin(Mesh.PrimitiveType.Triangles);
        int triangles = 0;

        foreach (SmoothedTrackPath path in paths)
        {
            var samples = TrackSampleBuilder.Build(path, railSampleSpacing, terrainHeightSampler);

            if (samples.Count < 2)
            {
                continue;
            }

            // A path tapers only when tapering is requested for the call and the path itself flags
            // that end.
            AddRailRibbon(surfaceTool, samples, terrainHeightSampler, path.IsClosed, -RailGauge * widthScale * 0.5f, centreOffset, taperOpenEnds && path.TaperStart, taperOpenEnds && path.TaperEnd, heightOffset, ref triangles);
            AddRailRibbon(surfaceTool, samples, terrainHeightSampler, path.IsClosed, RailGauge * widthScale * 0.5f, centreOffset, taperOpenEnds && path.TaperStart, taperOpenEnds && path.TaperEnd, heightOffset, ref triangles);
        }

        return triangles == 0 ? new ArrayMesh() : surfaceTool.Commit();
    }

    private static void AddRailRibbon(
        SurfaceTool surfaceTool,
        IReadOnlyList<TrackSample> samples,
        TerrainHeightSampler terrainHeightSampler,
        bool isClosed,
        float gaugeOffset,
        float centreOffset,
        bool taperStart,
        bool taperEnd,
        float heightOffset,
        ref int triangleCount)
    {
        // Closed paths get one extra quad, and the modulo on nextIndex joins the last sample back
        // to the first.
        int quadCount = isClosed ? samples.Count : samples.Count - 1;

        for (int sampleIndex = 0; sampleIndex < quadCount; sampleIndex++)
        {
            int nextIndex = (sampleIndex + 1) % samples.Count;
            TrackSample current = samples[sampleIndex];
            TrackSample next = samples[nextIndex];
            // The true gauge (0.24 m/240 mm) separates stock within one track.
            // Cross-company diversions draw several rail centrelines at once,
            // so the optional centre offset keeps those exact rails readable
            // without fabricating a visual gauge or mutating logical topology.
            var leftCentre = current.Position + current.Sideways * (gaugeOffset + GetCentreOffset(sampleIndex, samples.Count, isClosed, centreOffset, taperStart, taperEnd));
            var rightCentre = next.Position + next.Sideways * (gaugeOffset + GetCentreOffset(nextIndex, samples.Count, isClosed, centreOffset, taperStart, taperEnd));
            // Height is sampled again at the offset rail position rather than at the centreline,
            // so each rail sits on the ground directly below it.
            leftCentre.Y = terrainHeightSampler.GetTrackHeight(leftCentre) + RailHeightAboveGround + heightOffset;
            rightCentre.Y = terrainHeightSampler.GetTrackHeight(rightCentre) + RailHeightAboveGround + heightOffset;
            const float headWidth = 0.045f;
            // Each rail is an open profile made of a top face and two side faces 0.035 deep, with
            // no bottom or end caps.
            var leftTop = leftCentre + current.Sideways * (headWidth * 0.5f);
            var leftOuter = leftCentre - current.Sideways * (headWidth * 0.5f);
            var rightTop = rightCentre + next.Sideways * (headWidth * 0.5f);
            var rightOuter = rightCentre - next.Sideways * (headWidth * 0.5f);
            var leftBottom = leftTop - Vector3.Up * RailDepth;
            var leftOuterBottom = leftOuter - Vector3.Up * RailDepth;
            var rightBottom = rightTop - Vector3.Up * RailDepth;
            var rightOuterBottom = rightOuter - Vector3.Up * RailDepth;

            AddQuad(surfaceTool, leftTop, rightTop, rightOuter, leftOuter, Vector3.Up);
            AddQuad(surfaceTool, leftBottom, rightBottom, rightTop, leftTop, current.Sideways);
            AddQuad(surfaceTool, leftOuter, rightOuter, rightOuterBottom, leftOuterBottom, -current.Sideways);
            // Three quads make six triangles. The count is only used to detect an empty mesh.
            triangleCount += 6;
        }
    }

    private static void AddSleepers(
        Node3D parent,
        System.Collections.Generic.IReadOnlyList<SmoothedTrackPath> paths,
        TerrainHeightSampler terrainHeightSampler,
        Material material,
        float centreOffset,
        float widthScale,
        bool taperOpenEnds,
        float heightOffset)
    {
        var transforms = new List<Transform3D>();

        foreach (SmoothedTrackPath path in paths)
        {
            var samples = TrackSampleBuilder.Build(path, SleeperSpacing, terrainHeightSampler);

            for (int index = 0; index < samples.Count; index++)
            {
                TrackSample sample = samples[index];
                float pathCentreOffset = GetCentreOffset(index, samples.Count, path.IsClosed, centreOffset, taperOpenEnds && path.TaperStart, taperOpenEnds && path.TaperEnd);
                Vector3 position = sample.Position + sample.Sideways * pathCentreOffset;
                position.Y = terrainHeightSampler.GetTrackHeight(position) + SleeperHeightAboveGround + heightOffset;
                // The yaw aligns the box's short local Z length with the track, so the 0.46 width
                // lies across the rails.
                var basis = new Basis(Vector3.Up, GetYaw(sample.Direction));
                transforms.Add(new Transform3D(basis, position));
            }
        }

        if (transforms.Count == 0)
        {
            return;
        }

        // One MultiMesh holds the sleepers of every path. Only the sleeper width follows
        // widthScale.
        var multiMesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = false,
            UseCustomData = false,
            Mesh = new BoxMesh
            {
                Size = new Vector3(SleeperWidth * widthScale, SleeperHeight, SleeperLength)
            },
            InstanceCount = transforms.Count,
            VisibleInstanceCount = transforms.Count
        };

        for (int index = 0; index < transforms.Count; index++)
        {
            multiMesh.SetInstanceTransform(index, transforms[index]);
        }

        parent.AddChild(new MultiMeshInstance3D
        {
            Name = "SleeperBatch",
            Multimesh = multiMesh,
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        });
    }

    private static float GetCentreOffset(
        int sampleIndex,
        int sampleCount,
        bool isClosed,
        float centreOffset,
        bool taperStart,
        bool taperEnd)
    {
        // Closed loops, very short runs and paths without a taper use the constant offset
        // everywhere.
        if (isClosed || sampleCount < 3 || (!taperStart && !taperEnd))
        {
            return centreOffset;
        }

        // The taper spans one fifth of the samples, clamped to between 2 and 7. For example, with
        // 20 samples and a start taper, the span is 4, so indices 0, 1 and 2 get 0, 0.25 and 0.5
        // of the offset, and index 4 onward gets all of it.
        int taperSampleCount = Mathf.Clamp(sampleCount / 5, 2, 7);
        float startTaper = taperStart ? Mathf.Clamp(sampleIndex / (float)taperSampleCount, 0f, 1f) : 1f;
        float endTaper = taperEnd ? Mathf.Clamp((sampleCount - 1 - sampleIndex) / (float)taperSampleCount, 0f, 1f) : 1f;

        return centreOffset * Mathf.Min(startTaper, endTaper);
    }

    /// <summary>
    /// The vertices are emitted as a, c, b and then a, d, c, so each quad splits along the a–c
    /// diagonal; swapping the arguments flips the winding.
    /// </summary>
    private static void AddQuad(SurfaceTool surfaceTool, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
    {
        AddVertex(surfaceTool, a, normal);
        AddVertex(surfaceTool, c, normal);
        AddVertex(surfaceTool, b, normal);

        AddVertex(surfaceTool, a, normal);
        AddVertex(surfaceTool, d, normal);
        AddVertex(surfaceTool, c, normal);
    }

    private static float GetYaw(Vector3 direction)
    {
        // The yaw is measured from +Z toward +X, which matches box meshes whose length runs along
        // local Z.
        return Mathf.Atan2(direction.X, direction.Z);
    }

    private static void AddVertex(SurfaceTool surfaceTool, Vector3 position, Vector3 normal)
    {
        surfaceTool.SetNormal(normal);
        // UVs are world XZ coordinates, so a texture tiles continuously across samples and paths.
        surfaceTool.SetUV(new Vector2(position.X, position.Z));
        surfaceTool.AddVertex(position);
    }
}
