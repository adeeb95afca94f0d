/*
 * Plans an even spacing of a stopped, empty fleet around its circuit, optionally making room for
 * one new cabin and naming cabins beyond capacity; IsUniform checks whether the saved offsets
 * already sit at equal gaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GondolaCableCar;

internal sealed class SmallFleetLayout
{
    internal IReadOnlyDictionary<string, double> Offsets { get; }
    internal IReadOnlyList<string> ExcessCabinIds { get; }

    private SmallFleetLayout(Dictionary<string, double> offsets, string[] excess)
    {
        Offsets = offsets;
        ExcessCabinIds = excess;
    }

    /// <summary>
    /// Fails unless speed is within 0.0001 of zero, no cabin is occupied, cabin ids are unique and
    /// non-blank, and all numbers are finite. A new cabin id must be non-blank, unused, and fit
    /// under capacity.
    /// </summary>
    internal static bool TryPrepare(SmallCircuitRecord circuit, SmallCircuitPath path,
        double boardingDistance, string? newCabinId, Func<SmallCabinRecord, bool> occupied,
        out SmallFleetLayout? layout, out string reason)
    {
        layout = null;
        if (Math.Abs(circuit.Speed) > 0.0001 || circuit.Cabins.Any(occupied))
        { reason = "Stop the circuit and leave all cabins before redistribution."; return false; }
        if (circuit.Cabins.Select(c => c.CabinId).Distinct(StringComparer.Ordinal).Count() != circuit.Cabins.Count
            || circuit.Cabins.Any(c => string.IsNullOrWhiteSpace(c.CabinId) || !double.IsFinite(c.Offset))
            || !double.IsFinite(boardingDistance) || !double.IsFinite(circuit.Progress))
        { reason = "Invalid fleet records."; return false; }
        var capacity = SmallCircuitRules.Capacity(path.Length);
        if (newCabinId != null && (string.IsNullOrWhiteSpace(newCabinId)
            || circuit.Cabins.Any(c => c.CabinId == newCabinId) || circuit.Cabins.Count >= capacity))
        { reason = "The circuit has no free cabin capacity."; return false; }
        // When the fleet is over capacity, the most recently added cabins, with ties broken by id,
        // become excess and get no offset.
        var excess = circuit.Cabins.OrderByDescending(c => c.AdditionSequence).ThenBy(c => c.CabinId, StringComparer.Ordinal)
            .Take(Math.Max(0, circuit.Cabins.Count - capacity)).Select(c => c.CabinId).ToHashSet(StringComparer.Ordinal);
        // Kept cabins are ordered by how far past the boarding point they sit, which preserves
        // their order around the loop.
        var boarding = circuit.Cabins.Where(c => !excess.Contains(c.CabinId))
            .OrderBy(c => SmallCircuitRules.Wrap(circuit.Progress + c.Offset - boardingDistance, path.Length))
            .ThenBy(c => c.CabinId, StringComparer.Ordinal).ToArray();
        var count = boarding.Length + (newCabinId == null ? 0 : 1);
        var offsets = new Dictionary<string, double>(StringComparer.Ordinal);
        // Offset that puts a cabin exactly at the boarding point. The new cabin takes it and the
        // rest follow at length/count steps. With length 100, three kept cabins and one new cabin,
        // offsets are origin, +25, +50 and +75.
        var origin = SmallCircuitRules.Wrap(boardingDistance - circuit.Progress, path.Length);
        if (newCabinId != null) offsets[newCabinId] = origin;
        for (var i = 0; i < boarding.Length; i++)
            offsets[boarding[i].CabinId] = SmallCircuitRules.Wrap(origin + (i + (newCabinId == null ? 0 : 1)) * path.Length / count, path.Length);
        layout = new(offsets, excess.ToArray());
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Sorts the wrapped offsets and checks every gap, including the one from last back to first,
    /// against length/count within the tolerance; zero or one cabin always counts as uniform.
    /// </summary>
    internal static bool IsUniform(SmallCircuitRecord circuit, SmallCircuitPath path, double tolerance = .001)
    {
        if (circuit.Cabins.Count <= 1) return true;
        var offsets = circuit.Cabins.Select(c => SmallCircuitRules.Wrap(c.Offset, path.Length)).OrderBy(d => d).ToArray();
        var expected = path.Length / offsets.Length;
        for (var i = 0; i < offsets.Length; i++)
            if (Math.Abs(SmallCircuitRules.Wrap(offsets[(i + 1) % offsets.Length] - offsets[i], path.Length) - expected) > tolerance)
                return false;
        return true;
    }
}
