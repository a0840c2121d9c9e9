/*
 * Resamples a smoothed path at evenly divided arc-length steps into samples carrying a position, a
 * flattened unit heading, a perpendicular sideways vector and the distance. Positions and headings
 * come from TrackPathSampler.TrySample. An optional terrain sampler replaces each sample's height.
 */
using Godot;
using System.Collections.Generic;

namespace ValteBex.Rendering;

public static class TrackSampleBuilder
{
    public static List<TrackSample> Build(
        SmoothedTrackPath path,
        float spacing,
        TerrainHeightSampler? terrainHeightSampler = null)
    {
        var samples = new List<TrackSample>();

        // An empty list is returned for too few points, a near-zero length, or a non-positive
        // spacing, which would otherwise break the division below.
        if (path.Points.Count < 2 || path.Length <= 0.0001f || spacing <= 0f)
        {
            return samples;
        }

        // Only open paths are trimmed. Each inset is clamped to 45% of the length, so at least 10%
        // of the path always remains usable.
        float startDistance = path.IsClosed ? 0f : Mathf.Clamp(path.StartInset, 0f, path.Length * 0.45f);
        float endDistance = path.IsClosed ? 0f : Mathf.Clamp(path.EndInset, 0f, path.Length * 0.45f);
        float usableLength = path.Length - startDistance - endDistance;

        if (usableLength <= 0.0001f)
        {
            return samples;
        }

        // The spacing is rounded so that the samples split the usable length evenly. For example,
        // a usable length of 1.0 with a spacing of 0.22 gives ceil(4.55) = 5 steps. An open path
        // then gets 6 samples 0.2 apart, from 0 to 1.0. A closed path gets 5 samples 0.2 apart,
        // and its wrap supplies the last step.
        int spacingCount = path.IsClosed
            ? Mathf.Max(3, Mathf.CeilToInt(usableLength / spacing))
            : Mathf.Max(2, Mathf.CeilToInt(usableLength / spacing) + 1);
        float actualSpacing = path.IsClosed
            ? usableLength / spacingCount
            : usableLength / Mathf.Max(1, spacingCount - 1);

        for (int index = 0; index < spacingCount; index++)
        {
            float distance = startDistance + index * actualSpacing;

            if (!TrackPathSampler.TrySample(path, distance, out Vector3 position, out Vector3 direction))
            {
                continue;
            }

            if (terrainHeightSampler is not null)
            {
                position.Y = terrainHeightSampler.GetTrackHeight(position);
            }

            direction.Y = 0f;

            // Samples with a degenerate heading are skipped, so the result can hold fewer than
            // spacingCount entries.
            if (direction.LengthSquared() < 0.0001f)
            {
                continue;
            }

            direction = direction.Normalized();
            Vector3 sideways = new Vector3(-direction.Z, 0f, direction.X);
            samples.Add(new TrackSample(position, direction, sideways, distance));
        }

        // The exact end distance is sampled again in case the loop skipped it. The duplicate test
        // below drops it when the loop's last sample already lies within 0.001 of it.
        if (!path.IsClosed && TrackPathSampler.TrySample(path, path.Length - endDistance, out Vector3 end, out Vector3 endDirection))
        {
            if (terrainHeightSampler is not null)
            {
                end.Y = terrainHeightSampler.GetTrackHeight(end);
            }

            endDirection.Y = 0f;

            if (endDirection.LengthSquared() > 0.0001f)
            {
                endDirection = endDirection.Normalized();
                Vector3 sideways = new Vector3(-endDirection.Z, 0f, endDirection.X);
                var endSample = new TrackSample(end, endDirection, sideways, path.Length - endDistance);

                if (samples.Count == 0 || samples[^1].Position.DistanceSquaredTo(end) > 0.000001f)
                {
                    samples.Add(endSample);
                }
            }
        }

        return samples;
    }
}
