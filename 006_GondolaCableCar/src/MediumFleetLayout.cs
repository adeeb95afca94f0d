/*
 * Works out where the cabins of a stopped medium loop should sit, as offsets from the circuit's
 * progress, so that they end up evenly spaced around the path. TryPrepare checks that the circuit
 * is stopped, that no cabin is occupied and that the records are valid. It then chooses which
 * cabins exceed capacity, ranks the rest by how far past the boarding point they are, and either
 * keeps their current offsets or spreads them out from the boarding point. NextExcessEntity uses
 * the same calculation to pick one excess cabin at a time for removal.
 */
namespace GondolaCableCar;

using System.Collections.ObjectModel;

internal sealed class MediumFleetLayout {
    /// <summary>
    /// The caller's dictionary and array are wrapped in read-only views, not copied; TryPrepare
    /// builds both fresh for each layout, so nothing else holds them.
    /// </summary>
    private MediumFleetLayout(
            long revision,
            Dictionary<string, double> offsets,
            string[] excess) {
        Revision = revision;
        Offsets = new ReadOnlyDictionary<string, double>(offsets);
        ExcessCabinIds = Array.AsReadOnly(excess);
    }
    /// <summary>
    /// Revision of the circuit record the layout was computed from.
    /// </summary>
    internal long Revision { get; }
    internal IReadOnlyDictionary<string, double> Offsets { get; }
    internal IReadOnlyList<string> ExcessCabinIds { get; }
    internal static bool TryPrepare(
            MediumCircuitRecord circuit, SmallCircuitPath path,
            double boardingDistance, string? newCabinId,
            Func<MediumLoopCabinRecord, bool> occupied,
            out MediumFleetLayout? layout, out string reason) {
        layout = null;
        // Speed must be finite and within 0.0001 of zero, and the occupied callback must reject
        // every cabin, before any offset is touched.
        if (!double.IsFinite(circuit.Speed) ||
                Math.Abs(circuit.Speed) > .0001 ||
                circuit.Cabins.Any(occupied)) {
            reason = "Stop the circuit and leave all cabins before redistribution.";
            return false;
        }
        // Rejects non-finite inputs, blank cabin ids and duplicate ids under ordinal comparison.
        if (!double.IsFinite(boardingDistance) ||
                !double.IsFinite(circuit.Progress) ||
                circuit.Cabins.Any(c =>
                        string.IsNullOrWhiteSpace(c.CabinId) || !double.IsFinite(c.Offset)) ||
                circuit.Cabins.Select(c => c.CabinId)
                        .Distinct(StringComparer.Ordinal).Count() !=
                        circuit.Cabins.Count) {
            reason = "Invalid medium fleet records.";
            return false;
        }
        int capacity = MediumCircuitRules.Capacity(path.Length, true);
        // A new cabin needs a non-blank id that is not already on the loop and at least one free
        // slot below capacity.
        if (newCabinId != null &&
                (string.IsNullOrWhiteSpace(newCabinId) ||
                circuit.Cabins.Any(c => c.CabinId == newCabinId) ||
                circuit.Cabins.Count >= capacity)) {
            reason = "The medium loop has no free cabin capacity.";
            return false;
        }

        // The cabins added most recently are removed first. With capacity 3 and five cabins, the
        // two highest AdditionSequence values go, and ties are broken by ordinal id.
        string[] removed = circuit.Cabins.OrderByDescending(c => c.AdditionSequence)
            .ThenBy(c => c.CabinId, StringComparer.Ordinal)
            .Take(Math.Max(0, circuit.Cabins.Count - capacity))
            .Select(c => c.CabinId).ToArray();
        HashSet<string> removedSet = removed.ToHashSet(StringComparer.Ordinal);
        // Kept cabins are ordered by their wrapped distance ahead of the boarding point, so index
        // 0 is the next cabin to reach it.
        MediumLoopCabinRecord[] retained = circuit.Cabins
            .Where(c => !removedSet.Contains(c.CabinId))
            .OrderBy(c => SmallCircuitRules.Wrap(
                    circuit.Progress + c.Offset - boardingDistance, path.Length))
            .ThenBy(c => c.CabinId, StringComparer.Ordinal).ToArray();
        Dictionary<string, double> offsets = new Dictionary<string, double>(
                StringComparer.Ordinal);
        // A layout that is already uniform and has no cabins added or removed keeps its offsets,
        // so cabins do not jump for no reason.
        if (newCabinId == null && removed.Length == 0 && IsUniform(circuit, path)) {
            foreach (MediumLoopCabinRecord member in retained)
                offsets.Add(member.CabinId, member.Offset);
        } else {
            // The anchor is the offset that places a cabin exactly at the boarding point. Example:
            // path length 120, three kept cabins and one new cabin gives a spacing of 30. The new
            // cabin sits at the anchor and the kept cabins at anchor+30, +60 and +90, each
            // wrapped.
            int targetCount = retained.Length + (newCabinId != null ? 1 : 0);
            double anchor = SmallCircuitRules.Wrap(
                boardingDistance - circuit.Progress, path.Length);
            if (newCabinId != null) offsets.Add(newCabinId, anchor);
            for (int i = 0; i < retained.Length; i++) {
                offsets.Add(retained[i].CabinId, SmallCircuitRules.Wrap(
                        anchor + (i + (newCabinId != null ? 1 : 0)) *
                        path.Length / targetCount, path.Length));
            }
        }
        layout = new MediumFleetLayout(circuit.Revision, offsets, removed);
        reason = string.Empty;
        return true;
    }
    /// <summary>
    /// Sorts the wrapped offsets and checks each gap to the next one, including the wrapped gap
    /// from the last back to the first, against length divided by count. A single cabin or an empty
    /// loop counts as uniform.
    /// </summary>
    internal static bool IsUniform(
            MediumCircuitRecord circuit, SmallCircuitPath path,
            double tolerance = .001) {
        if (circuit.Cabins.Any(c => !double.IsFinite(c.Offset))) return false;
        if (circuit.Cabins.Count <= 1) return true;
        double[] values = circuit.Cabins
            .Select(c => SmallCircuitRules.Wrap(c.Offset, path.Length))
            .OrderBy(x => x).ToArray();
        // Example: path length 90 with three cabins gives an expected gap of 30, and each gap may
        // differ from it by at most the tolerance.
        double expected = path.Length / values.Length;
        for (int i = 0; i < values.Length; i++) {
            if (Math.Abs(SmallCircuitRules.Wrap(
                    values[(i + 1) % values.Length] - values[i], path.Length) -
                    expected) > tolerance) return false;
        }
        return true;
    }
    /// <summary>
    /// Returns the entity id of the next cabin to remove, or 0 when nothing exceeds capacity. It
    /// throws if the fleet cannot be laid out, or if that cabin's entity id is not positive or is
    /// shared with another cabin.
    /// </summary>
    internal static long NextExcessEntity(
            MediumCircuitRecord circuit, SmallCircuitPath path,
            double boardingDistance, Func<MediumLoopCabinRecord, bool> occupied) {
        if (!TryPrepare(circuit, path, boardingDistance, null, occupied, out MediumFleetLayout? layout, out string? reason))
            throw new InvalidOperationException(reason);
        if (layout!.ExcessCabinIds.Count == 0) return 0;
        // ExcessCabinIds[0] is the newest excess cabin, following the removal order in TryPrepare.
        MediumLoopCabinRecord member = circuit.Cabins.Single(
                c => c.CabinId == layout.ExcessCabinIds[0]);
        if (member.EntityId <= 0 || circuit.Cabins.Count(c =>
                c.EntityId == member.EntityId) != 1) throw new InvalidOperationException(
                "Excess Medium cabin has no unique native identity.");
        return member.EntityId;
    }
}
