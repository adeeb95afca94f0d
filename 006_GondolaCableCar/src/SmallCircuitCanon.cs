/*
 * Geometry and path primitives for small cable circuits. SmallStructureGeometry turns a
 * structure's block position, heading and kind into world positions for its rollers.
 * SmallPathSegment holds a sampled polyline with cumulative distances and interpolates along it
 * from either end. SmallCircuitPath chains oriented segments into one closed loop, measured by a
 * single distance that is wrapped by the loop length. It finds the segment at a distance, measures
 * the distance to slow boarding zones, and turns a distance along one segment into a loop
 * distance. Its segments come from SmallCircuitTopology.TryBuild.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;

namespace GondolaCableCar;

internal static class SmallStructureGeometry
{
    /// <summary>
    /// Height in blocks above the structure's Y: ceiling-mounted single towers .75, other ceiling
    /// mounts .5, standing cross links and single towers 9.5, everything else 4.5.
    /// </summary>
    internal static double CableHeight(SmallStructureRecord structure) => structure.CeilingMounted ? (structure.Kind == SmallStructureKind.SingleTower ? .75 : .5) : (structure.Kind is SmallStructureKind.CrossLink or SmallStructureKind.SingleTower ? 9.5 : 4.5);
    /// <summary>
    /// Stations have four rollers, a single tower one, and every other kind a left and right pair.
    /// </summary>
    internal static IEnumerable<string> Ports(SmallStructureKind kind) => kind switch
    {
        SmallStructureKind.Station => new[] { "left-front", "left-rear", "right-front", "right-rear" },
        SmallStructureKind.SingleTower => new[] { "right" },
        _ => new[] { "left", "right" }
    };
    /// <summary>
    /// Heading counts eighths of a turn, so each step is 45 degrees; local x and z are rotated
    /// about the block centre and y is added unrotated. Example: heading 2 is 90 degrees, so local
    /// (2,0,0) lands at (X+.5, Y, Z+2.5).
    /// </summary>
    internal static Vec3d LocalToWorld(SmallStructureRecord structure, double x, double y, double z)
    {
        double angle = structure.Heading * Math.PI / 4;
        return new Vec3d(structure.X + .5 + x * Math.Cos(angle) - z * Math.Sin(angle), structure.Y + y, structure.Z + .5 + x * Math.Sin(angle) + z * Math.Cos(angle));
    }
    internal static Vec3d Port(SmallStructureRecord structure, string code)
    {
        if (!Ports(structure.Kind).Contains(code, StringComparer.Ordinal)) throw new ArgumentException("Unknown small-system roller.", nameof(code));
        // Left rollers sit 2 blocks toward local -x and right rollers 2 toward +x.
        double x = code.StartsWith("left", StringComparison.Ordinal) ? -2 : 2;
        // A ceiling-mounted single tower has its roller on the centre line.
        if (structure.CeilingMounted && structure.Kind == SmallStructureKind.SingleTower) x = 0;
        // Station rollers sit 2.5 blocks along local z, front at +2.5 and rear at -2.5; other
        // kinds use z 0.
        double z = structure.Kind == SmallStructureKind.Station ? (code.EndsWith("front", StringComparison.Ordinal) ? 2.5 : -2.5) : 0;
        return LocalToWorld(structure, x, CableHeight(structure), z);
    }
}
/// <summary>
/// One edge of the circuit graph between ports A and B. Internal and Slow are carried for callers;
/// SmallCircuitPath uses Slow to place boarding zones.
/// </summary>
internal sealed class SmallPathSegment
{
    internal string Id { get; }
    internal SmallPortId A { get; }
    internal SmallPortId B { get; }
    internal bool Internal { get; }
    internal bool Slow { get; }
    internal Vec3d[] Points { get; }
    internal double[] Distances { get; }
    internal double Length => Distances[^1];
    internal SmallPathSegment(string id, SmallPortId a, SmallPortId b, IEnumerable<Vec3d> points, bool isInternal = false, bool slow = false)
    {
        // The points are cloned, so changing the caller's vectors later does not move the segment.
        Id = id; A = a; B = b; Internal = isInternal; Slow = slow; Points = points.Select(p => p.Clone()).ToArray();
        if (Points.Length < 2 || Points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))) throw new ArgumentException("Invalid cable path samples.");
        Distances = new double[Points.Length];
        // Distances[i] is the polyline length up to point i, starting at 0; points (0,0,0),
        // (3,0,4), (3,0,5) give 0, 5, 6 and a Length of 6.
        for (int i = 1; i < Points.Length; i++) Distances[i] = Distances[i - 1] + Points[i].DistanceTo(Points[i - 1]);
        // Rejects segments whose samples all coincide.
        if (Length <= 0) throw new ArgumentException("Empty cable segment.");
    }
    internal Vec3d Position(double distance, bool reversed = false)
    {
        // Reversed measures from the B end; distances outside 0..Length are clamped to the ends,
        // not wrapped.
        distance = Math.Clamp(reversed ? Length - distance : distance, 0, Length);
        int i = Array.BinarySearch(Distances, distance);
        if (i >= 0) return Points[i].Clone();
        // ~i is the index of the first cumulative distance greater than the target.
        i = ~i;
        if (i >= Points.Length) return Points[^1].Clone();
        int a = Math.Max(0, i - 1);
        // Interpolates linearly between the two neighbouring samples, with t 0 when two
        // consecutive samples coincide. With the distances above, 5.5 lies between 5 and 6, so t
        // is .5 and the result is (3,0,4.5).
        double span = Distances[i] - Distances[a]; double t = span > 0 ? (distance - Distances[a]) / span : 0;
        return new Vec3d(Points[a].X + (Points[i].X - Points[a].X) * t, Points[a].Y + (Points[i].Y - Points[a].Y) * t, Points[a].Z + (Points[i].Z - Points[a].Z) * t);
    }
    /// <summary>
    /// Throws when the port is neither end.
    /// </summary>
    internal SmallPortId Other(SmallPortId port) => port == A ? B : port == B ? A : throw new ArgumentException("Port does not belong to segment.");
}
/// <summary>
/// Start is the loop distance where the segment begins; Reversed means it is walked from B to A.
/// </summary>
internal readonly record struct SmallOrderedSegment(SmallPathSegment Segment, bool Reversed, double Start);
/// <summary>
/// A closed loop of oriented segments in walking order, with Length as the total of their lengths.
/// </summary>
internal sealed class SmallCircuitPath
{
    internal SmallOrderedSegment[] Segments { get; }
    internal double Length { get; }
    internal int RightHandDirection { get; }
    private readonly double[] starts;
    private readonly Dictionary<string, SmallOrderedSegment> byId;
    private readonly double[] slowStarts;
    private readonly double[] slowEnds;
    /// <summary>
    /// boardingLength is the width of the slow zone centred on each slow segment.
    /// </summary>
    internal SmallCircuitPath(IEnumerable<(SmallPathSegment Segment, bool Reversed)> ordered, double boardingLength = 2.5)
    {
        if (!double.IsFinite(boardingLength) || boardingLength <= 0) throw new ArgumentOutOfRangeException(nameof(boardingLength));
        List<SmallOrderedSegment> list = new(); double total = 0;
        // Each Start is the sum of the lengths before it, so starts ascend in walking order.
        foreach (var (s, r) in ordered) { list.Add(new(s, r, total)); total += s.Length; }
        if (list.Count == 0) throw new ArgumentException("Empty circuit.");
        Segments = list.ToArray(); Length = total;
        // The first segment whose id starts with "turn:" decides which walking direction counts as
        // right-handed; without one the value stays 1.
        var turn = Segments.FirstOrDefault(s => s.Segment.Id.StartsWith("turn:", StringComparison.Ordinal));
        RightHandDirection = 1;
        if (turn.Segment is not null)
        {
            var segment = turn.Segment;
            Vec3d p = segment.Position(segment.Length / 2, turn.Reversed);
            // The tangent is a central difference .01 either side of the midpoint, in walking
            // direction.
            Vec3d tangent = segment.Position(segment.Length / 2 + .01, turn.Reversed).SubCopy(segment.Position(segment.Length / 2 - .01, turn.Reversed));
            // Vector from the chord midpoint, between the first and last samples, to the arc
            // midpoint, pointing toward the bulge of the curve.
            double centerX = p.X - (segment.Points[0].X + segment.Points[^1].X) / 2;
            double centerZ = p.Z - (segment.Points[0].Z + segment.Points[^1].Z) / 2;
            // Dot product of the tangent turned a quarter turn in the X-Z plane, (-tangent.Z,
            // tangent.X), with that bulge vector; non-negative gives 1, negative gives -1.
            RightHandDirection = -tangent.Z * centerX + tangent.X * centerZ >= 0 ? 1 : -1;
        }
        starts = Segments.Select(s => s.Start).ToArray();
        // ToDictionary throws if two segments share an id.
        byId = Segments.ToDictionary(s => s.Segment.Id, StringComparer.Ordinal);
        // Each slow zone runs from Start + (L - b)/2 to Start + (L + b)/2. A segment at Start 10
        // with length 5 and b 2.5 gives 11.25 to 13.75. Both arrays ascend because segments are in
        // order.
        slowStarts = Segments.Where(s => s.Segment.Slow).Select(s => s.Start + (s.Segment.Length - boardingLength) / 2).ToArray();
        slowEnds = Segments.Where(s => s.Segment.Slow).Select(s => s.Start + (s.Segment.Length + boardingLength) / 2).ToArray();
    }
    /// <summary>
    /// Returns 0 inside a zone and infinity when there are none; otherwise the distance, travelling
    /// in the sign of direction, to the nearest zone boundary ahead.
    /// </summary>
    internal double DistanceToSlowZone(double position, int direction)
    {
        position = SmallCircuitRules.Wrap(position, Length);
        if (slowStarts.Length == 0) return double.PositiveInfinity;
        int inside = Array.BinarySearch(slowStarts, position);
        if (inside >= 0) return 0;
        // Index of the last zone starting before the position, or -1 if none.
        inside = ~inside - 1;
        if (inside >= 0 && position <= slowEnds[inside]) return 0;
        // Moving forward a zone is reached at its start, moving backward at its end.
        double[] boundaries = direction > 0 ? slowStarts : slowEnds;
        int i = Array.BinarySearch(boundaries, position);
        if (i >= 0) return 0;
        i = ~i;
        // Past the last boundary, forward travel wraps to the first one; before the first,
        // backward travel wraps to the last.
        double target = direction > 0 ? boundaries[i == boundaries.Length ? 0 : i] : boundaries[i == 0 ? ^1 : i - 1];
        // Multiplying by direction makes the gap count along the travel direction before it is
        // wrapped by the loop length.
        return SmallCircuitRules.Wrap(direction * (target - position), Length);
    }
    internal SmallOrderedSegment At(double distance)
    {
        distance = SmallCircuitRules.Wrap(distance, Length);
        int i = Array.BinarySearch(starts, distance);
        // A miss picks the last segment starting before the distance; Math.Max keeps the index at
        // least 0.
        if (i < 0) i = ~i - 1;
        return Segments[Math.Max(0, i)];
    }
    internal Vec3d Position(double distance)
    {
        distance = SmallCircuitRules.Wrap(distance, Length);
        var o = At(distance);
        return o.Segment.Position(distance - o.Start, o.Reversed);
    }
    /// <summary>
    /// Converts a distance measured from a segment's A end into a loop distance, allowing 1e-6 past
    /// the end. A reversed segment starting at 40 with length 10 turns 3 into 47.
    /// </summary>
    internal bool TryRestoreDistance(string segmentId, double canonicalDistance, out double distance)
    {
        if (!byId.TryGetValue(segmentId, out var ordered) || !double.IsFinite(canonicalDistance) || canonicalDistance < 0 || canonicalDistance > ordered.Segment.Length + 1e-6) { distance = 0; return false; }
        distance = ordered.Start + (ordered.Reversed ? ordered.Segment.Length - canonicalDistance : canonicalDistance);
        distance = SmallCircuitRules.Wrap(distance, Length);
        return true;
    }
}
