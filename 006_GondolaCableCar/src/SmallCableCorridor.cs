/*
 * Works out which world blocks a small-system cabin and its hanger sweep along a cable path, and
 * which structures make up one station group. BuildEnvelope walks consecutive path points and
 * widens each stretch by a swing term for the turn at its ends. Each stretch becomes two vertical
 * prisms: a cabin body hanging below the cable and a thin hanger reaching just above it. Each
 * prism's footprint is the convex hull (Hull) of the rectangles at both ends, and Intersects tests
 * each block column against that hull. Positions are collected once each, in first-seen order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class SmallCableCorridor
{
    /// <summary>
    /// Cabin offsets from the cable point: the body top sits 1.125 below the cable and the hanger
    /// reaches 0.15625 above it; CabinCorners uses the same 1.125.
    /// </summary>
    internal const double BodyTopBelowCable = 1.125;
    internal const double HangerAboveCable = 0.15625;
    /// <summary>
    /// True when the block centre lies in a floor-standing station's footprint at or below the
    /// station's level, within 3.5 along its forward axis and 4.5 across it from the local origin.
    /// </summary>
    internal static bool IsStationGround(BlockPos pos, SmallStructureRecord station)
    {
        if (station.Kind != SmallStructureKind.Station || station.CeilingMounted ||
            pos.dimension != station.Dimension || pos.Y > station.Y)
        {
            return false;
        }

        // Forward and right axes come from mapping unit local offsets to world space and
        // subtracting the origin, so the test follows any station heading.
        var origin = SmallStructureGeometry.LocalToWorld(station, 0, 0, 0);
        var forward = SmallStructureGeometry.LocalToWorld(station, 1, 0, 0).Sub(origin);
        var right = SmallStructureGeometry.LocalToWorld(station, 0, 0, 1).Sub(origin);
        double dx = pos.X + 0.5 - origin.X;
        double dz = pos.Z + 0.5 - origin.Z;
        double alongForward = (dx * forward.X) + (dz * forward.Z);
        double acrossRight = (dx * right.X) + (dz * right.Z);
        return Math.Abs(alongForward) < 3.5 && Math.Abs(acrossRight) < 4.5;
    }

    /// <summary>
    /// Returns both ids, the station each one is or names, and every entry or turnaround built onto
    /// that station. Stations missing from the list, not of station kind, or in another dimension
    /// than first are skipped, but first and second are always kept. ToDictionary throws if two
    /// records share an id.
    /// </summary>
    internal static HashSet<string> AssociatedStructures(
        IEnumerable<SmallStructureRecord> structures,
        SmallStructureRecord first,
        SmallStructureRecord second)
    {
        var byId = structures.ToDictionary(s => s.Id, StringComparer.Ordinal);
        var result = new HashSet<string>(StringComparer.Ordinal) { first.Id, second.Id };
        var stationIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var structure in new[] { first, second })
        {
            if (structure.Kind == SmallStructureKind.Station)
            {
                stationIds.Add(structure.Id);
            }
            else if (!string.IsNullOrEmpty(structure.StationId))
            {
                stationIds.Add(structure.StationId!);
            }
        }

        foreach (string id in stationIds)
        {
            if (!byId.TryGetValue(id, out var station) || station.Kind != SmallStructureKind.Station ||
                station.Dimension != first.Dimension)
            {
                continue;
            }

            result.Add(id);
            foreach (var entry in byId.Values)
            {
                // A piece belongs to the station only if it names it, matches its dimension,
                // level, mounting and heading, has side -1 or 1, and its block centre lies within
                // 1e-6 of local (0, 0, side × 4) for an entry or side × 5 for a turnaround.
                bool sameConstruction = entry.StationId == id && entry.Dimension == station.Dimension &&
                                        entry.Y == station.Y && entry.CeilingMounted == station.CeilingMounted &&
                                        entry.Heading == station.Heading;
                if (sameConstruction && entry.StationSide is -1 or 1 &&
                    entry.Kind is SmallStructureKind.Entry or SmallStructureKind.Turnaround)
                {
                    var expected = SmallStructureGeometry.LocalToWorld(
                        station, 0, 0, entry.StationSide * (entry.Kind == SmallStructureKind.Entry ? 4d : 5d));
                    if (Math.Abs(expected.X - (entry.X + 0.5)) < 1e-6 &&
                        Math.Abs(expected.Z - (entry.Z + 0.5)) < 1e-6)
                    {
                        result.Add(entry.Id);
                    }
                }
            }
        }

        return result;
    }

    internal static IReadOnlyList<BlockPos> Build(SmallPathSegment segment, int dimension, double margin)
    {
        // Standard cabin: body 0.75 by 1.125 half-extents, hanging from 3.625 to 1.125 below the
        // cable, plus a 0.6 by 0.2 hanger.
        return BuildEnvelope(segment, dimension, margin, 0.75, BodyTopBelowCable,
                             3.625, 1.125, 0.6, 0.2, HangerAboveCable);
    }

    internal static IReadOnlyList<BlockPos> BuildEnvelope(
        SmallPathSegment segment, int dimension, double margin,
        double bodyHalfWidth, double bodyHalfLength, double bodyBottom, double bodyTop,
        double hangerHalfWidth, double hangerHalfLength, double hangerAbove)
    {
        // Margin must be finite and within 0 to 2, or ArgumentOutOfRangeException is thrown before
        // anything is built.
        if (!double.IsFinite(margin) || margin < 0 || margin > 2) throw new ArgumentOutOfRangeException(nameof(margin));
        var result = new List<BlockPos>();
        var seen = new HashSet<BlockPos>();
        for (int segmentIndex = 1; segmentIndex < segment.Points.Length; segmentIndex++)
        {
            var a = segment.Points[segmentIndex - 1];
            var b = segment.Points[segmentIndex];
            double dx = b.X - a.X;
            double dz = b.Z - a.Z;
            // Stretches with almost no horizontal length give no heading and add no blocks.
            if (dx * dx + dz * dz < 1e-12) continue;
            double yaw = Math.Atan2(-dx, dz);
            double bend = 0;
            if (segmentIndex > 1) bend = Math.Max(bend, Angle(segment.Points[segmentIndex - 2], a, yaw));
            if (segmentIndex + 1 < segment.Points.Length)
            {
                bend = Math.Max(bend, Angle(b, segment.Points[segmentIndex + 1], yaw));
            }
            // Swing scales the body's half-diagonal by sin(bend/2), where bend is the larger turn
            // (0 to π) to either neighbour. E.g. a 90° bend with the default body gives about
            // 1.352 × 0.707 ≈ 0.956 added to each half-extent; a straight run adds 0.
            double swing = Math.Sqrt(bodyHalfWidth * bodyHalfWidth + bodyHalfLength * bodyHalfLength)
                         * Math.Sin(Math.Min(Math.PI, bend) / 2);
            void AddVolume(double halfWidth, double halfLength, double bottom, double top)
            {
                var corners = Hull(Corners(a, yaw, halfWidth, halfLength)
                    .Concat(Corners(b, yaw, halfWidth, halfLength)));
                int minX = (int)Math.Floor(corners.Min(p => p.X));
                // Block x covers [x, x+1), so ceil minus one keeps only columns the hull reaches
                // into: a maximum of 5.3 gives 5, exactly 5.0 gives 4. The Y range works the same
                // way.
                int maxX = (int)Math.Ceiling(corners.Max(p => p.X)) - 1;
                int minZ = (int)Math.Floor(corners.Min(p => p.Z));
                int maxZ = (int)Math.Ceiling(corners.Max(p => p.Z)) - 1;
                int minY = (int)Math.Floor(bottom);
                int maxY = (int)Math.Ceiling(top) - 1;
                for (int x = minX; x <= maxX; x++)
                {
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        if (!Intersects(corners, x, z)) continue;
                        for (int y = minY; y <= maxY; y++)
                        {
                            var blockPos = new BlockPos(x, y, z, dimension);
                            if (seen.Add(blockPos)) result.Add(blockPos);
                        }
                    }
                }
            }
            // Body prism, widened by margin and swing: from the lower end's body bottom minus
            // margin up to the higher end's body top, which the margin raises by at most 0.125.
            AddVolume(bodyHalfWidth + margin + swing, bodyHalfLength + margin + swing,
                      Math.Min(a.Y, b.Y) - bodyBottom - margin,
                      Math.Max(a.Y, b.Y) - bodyTop + Math.Min(margin, 0.125));
            // Hanger prism, widened by swing only, from the body top to hangerAbove over the
            // higher cable end.
            AddVolume(hangerHalfWidth + swing, hangerHalfLength + swing,
                      Math.Min(a.Y, b.Y) - bodyTop,
                      Math.Max(a.Y, b.Y) + hangerAbove);
        }
        return result;
    }

    private static double Angle(Vec3d a, Vec3d b, double yaw)
    {
        double segment = Math.Atan2(-(b.X - a.X), b.Z - a.Z);
        // Wrapping through Atan2 gives the turn size in 0..π on either side.
        return Math.Abs(Math.Atan2(Math.Sin(segment - yaw), Math.Cos(segment - yaw)));
    }
    private static IEnumerable<Point> Corners(Vec3d p, double yaw, double half, double halfLength)
    {
        foreach (double side in new[] { -half, half })
        foreach (double end in new[] { -halfLength, halfLength })
            yield return new Point(
                p.X + side * Math.Cos(yaw) - end * Math.Sin(yaw),
                p.Z + side * Math.Sin(yaw) + end * Math.Cos(yaw));
    }
    private static double Cross(Point a, Point b, Point c) =>
        (b.X - a.X) * (c.Z - a.Z) - (b.Z - a.Z) * (c.X - a.X);
    /// <summary>
    /// Monotone chain hull in (X, Z): sorted points build lower and upper chains, dropping any
    /// point that fails a strict left turn, so collinear points are dropped too.
    /// </summary>
    private static Point[] Hull(IEnumerable<Point> source)
    {
        var points = source.Distinct().OrderBy(p => p.X).ThenBy(p => p.Z).ToArray();
        var lower = new List<Point>();
        foreach (var p in points)
        {
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], p) <= 0) lower.RemoveAt(lower.Count - 1);
            lower.Add(p);
        }
        var upper = new List<Point>();
        foreach (var p in points.Reverse())
        {
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], p) <= 0) upper.RemoveAt(upper.Count - 1);
            upper.Add(p);
        }
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        return lower.Concat(upper).ToArray();
    }
    /// <summary>
    /// Separating-axis test of the hull against the unit square of column (x, z). Only hull edge
    /// normals are tried; the square's own X and Z axes are already covered by the caller's
    /// bounding range.
    /// </summary>
    private static bool Intersects(Point[] polygon, int x, int z)
    {
        for (int i = 0; i < polygon.Length; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Length];
            double nx = -(b.Z - a.Z);
            double nz = b.X - a.X;
            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;
            foreach (var p in polygon)
            {
                double projection = p.X * nx + p.Z * nz;
                min = Math.Min(min, projection);
                max = Math.Max(max, projection);
            }
            double center = (x + .5) * nx + (z + .5) * nz;
            double radius = .5 * (Math.Abs(nx) + Math.Abs(nz));
            // The square projects to centre ± radius; a gap, or touching within 1e-10, on any axis
            // means no overlap.
            if (center + radius <= min + 1e-10 || center - radius >= max - 1e-10) return false;
        }
        return true;
    }

    private readonly record struct Point(double X, double Z);
}
