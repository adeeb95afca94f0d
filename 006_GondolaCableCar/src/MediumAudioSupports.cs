/*
 * Records where support structures sit along a looped circuit path, so audio can find the nearest
 * support and tell when a cabin passes one. Each path gets one instance, built on first use and
 * cached. Markers are sorted by distance, and the parallel positions array lets Nearest and
 * Crossed locate a marker by binary search.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal sealed class MediumAudioSupports
{
    /// <summary>
    /// The table is keyed weakly by path. The circuit passed on the first call for a path builds
    /// the entry, and later calls with that path reuse it whatever circuit they pass.
    /// </summary>
    private static readonly ConditionalWeakTable<SmallCircuitPath, MediumAudioSupports> cache = new();
    private readonly double length;
    private readonly double[] positions;

    internal MediumAudioSupports.Marker[] Markers { get; }

    internal static MediumAudioSupports For(SmallCircuitPath path, MediumCircuitRecord circuit) =>
        cache.GetValue(path, p => new MediumAudioSupports(p, circuit));

    private MediumAudioSupports(SmallCircuitPath path, MediumCircuitRecord circuit)
    {
        length = path.Length;
        var supports = circuit.Structures
            .Where(s => !MediumLoopGeometry.IsStation(s.Kind) && !MediumLoopGeometry.IsTurnaround(s.Kind))
            .Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        // Each segment gives its entry and exit ports, swapped when the segment runs reversed.
        // Only ports on structures that are neither stations nor turnarounds are kept. A port
        // shared by two segments keeps its first distance, and the markers end up sorted along the
        // loop.
        Markers = path.Segments.SelectMany(s => new[]
        {
            (Port: s.Reversed ? s.Segment.B : s.Segment.A, Distance: SmallCircuitRules.Wrap(s.Start, length)),
            (Port: s.Reversed ? s.Segment.A : s.Segment.B,
             Distance: SmallCircuitRules.Wrap(s.Start + s.Segment.Length, length))
        }).Where(p => supports.Contains(p.Port.StructureId)).GroupBy(p => p.Port)
          .Select(g => g.First())
          .Select(p => new MediumAudioSupports.Marker(p.Distance, path.Position(p.Distance)))
          .OrderBy(p => p.Distance).ToArray();
        positions = Markers.Select(p => p.Distance).ToArray();
    }

    internal (MediumAudioSupports.Marker Marker, double Signed)? Nearest(double distance)
    {
        if (Markers.Length == 0) return null;
        distance = SmallCircuitRules.Wrap(distance, length);
        // BinarySearch gives the first marker at or after the distance. Example: with three
        // markers and a distance beyond the last, insertion index 3 wraps following to Markers[0]
        // and previous to Markers[2].
        var index = Array.BinarySearch(positions, distance); if (index < 0) index = ~index;
        var following = Markers[index % Markers.Length];
        var previous = Markers[(index + Markers.Length - 1) % Markers.Length];
        var forward = SmallCircuitRules.Wrap(following.Distance - distance, length);
        var backward = SmallCircuitRules.Wrap(distance - previous.Distance, length);
        // A tie goes to the marker ahead; a marker behind is returned with a negative offset.
        return forward <= backward ? (following, forward) : (previous, -backward);
    }

    internal MediumAudioSupports.Marker? Crossed(double before, double after, int direction)
    {
        var travelled = SmallCircuitRules.Wrap(direction * (after - before), length);
        // Travel that is negligible, or longer than 12 in the given direction, reports no
        // crossing.
        if (travelled <= 1e-5 || travelled > 12d || Markers.Length == 0) return null;
        before = SmallCircuitRules.Wrap(before, length);
        // On an exact hit at the start point, forward travel moves on to the next marker and
        // backward travel steps to the one before, so the start marker itself is never reported.
        var index = Array.BinarySearch(positions, before); index = index < 0 ? ~index : direction > 0 ? index + 1 : index;
        var candidate = Markers[direction > 0 ? index % Markers.Length : (index + Markers.Length - 1) % Markers.Length];
        var offset = SmallCircuitRules.Wrap(direction * (candidate.Distance - before), length);
        // Only the next marker in the travel direction is tested, so one call reports at most one
        // crossing.
        return offset > 0 && offset <= travelled ? candidate : null;
    }

    internal readonly record struct Marker(double Distance, Vec3d Position);
}
