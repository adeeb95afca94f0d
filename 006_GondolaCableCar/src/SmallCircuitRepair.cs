/*
 * Converts each cabin's saved segment position into a distance along the path, then stores it as
 * an offset relative to circuit progress. It fails before changing any cabin if one position
 * cannot be restored.
 */
namespace GondolaCableCar;

/// <summary>
/// Realizes a saved configuration on an accepted route.
/// </summary>
internal static class SmallCircuitRepair
{
    internal static bool RestoreOffsets(SmallCircuitRecord circuit, SmallCircuitPath path)
    {
        var distances = new double[circuit.Cabins.Count];
        for (var i = 0; i < distances.Length; i++)
        {
            if (!path.TryRestoreDistance(circuit.Cabins[i].SegmentId, circuit.Cabins[i].SegmentDistance, out distances[i])) return false;
        }

        // Offsets are written only after every distance resolved, so a failed restore leaves
        // cabins untouched.
        for (var i = 0; i < distances.Length; i++)
        {
            circuit.Cabins[i].Offset = SmallCircuitRules.Wrap(distances[i] - circuit.Progress, path.Length);
        }

        // Redistribution is flagged when cabins exceed the path's capacity or their spacing is not
        // uniform within 0.001.
        circuit.NeedsRedistribution = circuit.Cabins.Count > SmallCircuitRules.Capacity(path.Length) || !SmallFleetLayout.IsUniform(circuit, path, 0.001);
        return true;
    }
}
