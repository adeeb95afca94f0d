/*
 * Turns a sagging cable between two points, or any point path, into the list of block positions
 * that a large cabin sweeps while riding it. Span checks the endpoints and sag, samples the curve
 * through CableGeometry.SampleSpan and passes the samples to Path. Path splits the samples into
 * steps of at most half a block, wraps them in a SmallPathSegment and has
 * SmallCableCorridor.BuildEnvelope build the envelope from this class's body and hanger extents.
 * Neither method keeps state, so calls may come in any order.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Large-only valid cable-state corridor. It reuses the authoritative cable primitives but
/// owns the channel widths, so the large model can become richer without touching the small
/// transport's footprint or turning its spacing into a global special case.
/// </summary>
internal static class LargeCableCorridor
{
    /// <summary>
    /// Large-only extents passed by position to BuildEnvelope; changing them reshapes only this
    /// corridor, not the small one.
    /// </summary>
    internal const double BodyHalfWidth = 3.7;
    internal const double BodyHalfLength = 6.55;
    internal const double BodyRoof = 8.95;
    internal const double BodyBottomBelowCable = 11.9375;
    internal const double HangerHalfWidth = 2.8;
    internal const double HangerHalfLength = 3.95;
    internal const double HangerAboveCable = 0.14;

    internal static IReadOnlyList<BlockPos> Span(Vec3d start, Vec3d end,
        double sag, int dimension, double margin, double spacing = .5, double cableRadius = .03)
    {
        // Every bad argument throws ArgumentOutOfRangeException named after start. Spacing must
        // lie in [0.2, 4] and cable radius in [0, 1].
        if (!Finite(start) || !Finite(end) ||
            !double.IsFinite(sag) || sag < 0 ||
            !double.IsFinite(spacing) || spacing < .2 || spacing > 4 ||
            !double.IsFinite(cableRadius) || cableRadius < 0 || cableRadius > 1)
            throw new ArgumentOutOfRangeException(nameof(start));
        // Coincident endpoints (1e-6 apart or less), straight spans over 8192 blocks and sag over
        // 64 are rejected before any sampling.
        double space = start.DistanceTo(end);
        if (!double.IsFinite(space) || space <= 1e-6 || space > 8192 || sag > 64)
            throw new ArgumentOutOfRangeException(nameof(end));
        return Path(CableGeometry.SampleSpan(start, end, sag, spacing),
            dimension, margin, cableRadius);
    }

    internal static IReadOnlyList<BlockPos> Path(IEnumerable<Vec3d> points,
        int dimension, double margin, double cableRadius = .03)
    {
        // Margin must lie in [0, 2]; it is checked before the sequence is enumerated, so a bad
        // margin throws without reading any point.
        if (!double.IsFinite(margin) || margin < 0 || margin > 2 ||
            !double.IsFinite(cableRadius) || cableRadius < 0 || cableRadius > 1)
            throw new ArgumentOutOfRangeException(nameof(margin));
        // expanded collects the split-up path; previous is the last raw point kept and total the
        // summed raw distance.
        List<Vec3d> expanded = [];
        Vec3d? previous = null;
        double total = 0;
        int seen = 0;
        foreach (Vec3d raw in points)
        {
            // More than 65,536 input points, or any point failing Finite, aborts the whole path.
            if (++seen > 65_536 || !Finite(raw))
                throw new ArgumentOutOfRangeException(nameof(points));
            if (previous is null)
            {
                // The first point is stored as a clone and adds no in-between points.
                expanded.Add(raw.Clone());
                previous = raw.Clone();
                continue;
            }
            double span = previous.DistanceTo(raw);
            total += span;
            // The 8192 cap is taken over the raw segment lengths, counted before the
            // near-duplicate skip below.
            if (!double.IsFinite(total) || total > 8192)
                throw new ArgumentOutOfRangeException(nameof(points));
            // Near-duplicate points, under 1e-9 apart, add nothing and leave previous unchanged.
            if (span < 1e-9)
                continue;
            // Example: a 1.2-block segment gives Ceiling(2.4) = 3 pieces at t = 1/3, 2/3 and 1, so
            // samples are at most 0.5 apart and the segment's end is added while its start was
            // added already.
            int pieces = (int)Math.Ceiling(span / .5);
            for (int i = 1; i <= pieces; i++)
            {
                double t = (double)i / pieces;
                expanded.Add(new Vec3d(
                    previous.X + (raw.X - previous.X) * t,
                    previous.Y + (raw.Y - previous.Y) * t,
                    previous.Z + (raw.Z - previous.Z) * t));
            }
            previous = raw.Clone();
        }
        SmallPathSegment path = new("large-clearance",
            new SmallPortId("geometry", "a"), new SmallPortId("geometry", "b"), expanded,
            false, false);
        // The last extent is the larger of HangerAboveCable and the cable radius, so a thick cable
        // raises it but a thin one never lowers it below 0.14.
        return SmallCableCorridor.BuildEnvelope(path, dimension, margin,
            BodyHalfWidth, BodyHalfLength, BodyBottomBelowCable,
            2.8000000000000007, HangerHalfWidth, HangerHalfLength,
            Math.Max(HangerAboveCable, cableRadius));
    }

    private static bool Finite(Vec3d point)
    {
        // Besides NaN and infinity, this rejects X or Z of magnitude 30,000,000 or more and Y of
        // magnitude 100,000 or more.
        return double.IsFinite(point.X) && double.IsFinite(point.Y) &&
            double.IsFinite(point.Z) &&
            Math.Abs(point.X) < 30_000_000 && Math.Abs(point.Z) < 30_000_000 &&
            Math.Abs(point.Y) < 100_000;
    }
}
