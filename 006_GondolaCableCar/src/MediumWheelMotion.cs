/*
 * Tracks one wheel's rolled distance over time, and works out where each wheel of a Medium
 * structure sits and which way it turns. Advance accumulates distance from millisecond timestamps.
 * Pivot maps a wheel index to its local position. Direction reads the circuit path segment that
 * touches that wheel to get a sign.
 */
using System;
using System.Linq;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>Independent Medium wheel rotation from tower speed and traversal sign.</summary>
internal sealed class MediumWheelMotion
{
    private long? lastTime;
    private double distance;
    internal static bool Single(MediumLoopStructureKind kind) => kind is MediumLoopStructureKind.StationEndpoint or MediumLoopStructureKind.ExitEndpoint;

    internal double Advance(long now, double speed, bool paused)
    {
        // Elapsed seconds are clamped to 0–0.25, and the first call adds nothing. For example,
        // 1000 ms then 1100 ms at speed 2 adds 0.2, while a 2 s gap at that speed adds at most
        // 0.5.
        double elapsed = lastTime is long previous ? Math.Clamp((now - previous) / 1000.0, 0, 0.25) : 0;
        // The timestamp moves on even while paused or with a non-finite speed, so a resume does
        // not add the skipped time.
        lastTime = now;
        if (!paused && double.IsFinite(speed)) distance = (distance + speed * elapsed) % (24 * Math.PI);
        return distance;
    }

    internal static Vec3f Pivot(MediumLoopStructureRecord structure, int index)
    {
        bool station = MediumLoopGeometry.IsStation(structure.Kind);
        int count = Single(structure.Kind) ? 1 : station ? 6 : 2;
        if (index < 0 || index >= count) throw new ArgumentOutOfRangeException(nameof(index));
        // Station wheels 0–2 sit at X -4 and wheels 3–5 at X 4, and index % 3 gives Z of
        // -distance, 0 or +distance. Index 5 on a non-ceiling station is (4, y, 8).
        float x = Single(structure.Kind) ? 0 : station ? index < 3 ? -4f : 4f : index == 0 ? -4f : 4f;
        float distance = structure.Kind == MediumLoopStructureKind.CeilingStation ? 6f : 8f;
        return new(x, (float)MediumLoopGeometry.CableHeight(structure.Kind) - (6f / 16), station ? (index % 3 - 1) * distance : 0);
    }

    internal static int Direction(SmallCircuitPath path, MediumLoopStructureRecord structure, int index = 0)
    {
        if (MediumLoopGeometry.IsTurnaround(structure.Kind))
        {
            var turn = path.Segments.FirstOrDefault(s => s.Segment.Id == $"turn:{structure.Id}");
            // A turnaround with no "turn:" segment on the path reports 0. Otherwise its
            // StationSide is flipped when the path runs the segment reversed.
            return turn.Segment is null ? 0 : structure.StationSide * (turn.Reversed ? -1 : 1);
        }
        bool station = MediumLoopGeometry.IsStation(structure.Kind);
        string lane = Single(structure.Kind) ? "center" : (station ? index < 3 : index == 0) ? "left" : "right";
        var port = new SmallPortId(structure.Id, lane);
        var travel = path.Segments.FirstOrDefault(s => station ? s.Segment.Id == $"station:{structure.Id}:{lane}" : s.Segment.A == port || s.Segment.B == port);
        if (travel.Segment is null) return 0;
        var a = travel.Segment.Points[0];
        var b = travel.Segment.Points[^1];
        double heading = structure.Heading * Math.PI / 4;
        // The sign comes from the segment's start-to-end run along the heading axis and is
        // inverted for reversed traversal. A segment perpendicular to that axis gives 0.
        return Math.Sign((-(b.X - a.X) * Math.Sin(heading)) + ((b.Z - a.Z) * Math.Cos(heading))) * (travel.Reversed ? -1 : 1);
    }
}
