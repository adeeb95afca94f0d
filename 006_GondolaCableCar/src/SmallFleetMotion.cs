using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Motion and suspension math for the powered fleet.
/// </summary>
internal static class SmallFleetMotion
{
    internal static IEnumerable<ChunkColumn> TravelChunks(Vec3d current, Vec3d next)
    {
        // Two blocks of margin on each side cover the cabin's extent around the segment from
        // current to next.
        var min = OperationalChunkWindow.AtBlock(Math.Min(current.X, next.X) - 2, Math.Min(current.Z, next.Z) - 2);
        var max = OperationalChunkWindow.AtBlock(Math.Max(current.X, next.X) + 2, Math.Max(current.Z, next.Z) + 2);
        for (var x = min.X; x <= max.X; x++)
        {
            for (var z = min.Z; z <= max.Z; z++)
            {
                yield return new(x, z);
            }
        }
    }

    /// <summary>
    /// Valid route circuits that need either motion or an idle direction refresh.
    /// </summary>
    internal static bool WantsTicks(SmallCircuitRecord circuit) =>
        circuit.Cabins.Count > 0 && !circuit.NeedsRedistribution && (Math.Abs(circuit.Speed) > 0.00001 || circuit.Direction != 0 && Power(circuit) > 0);

    internal static double Power(SmallCircuitRecord circuit)
    {
        // A mechanical network drives once; independent control devices and local standalone units compose.
        var networks = new Dictionary<long, double>();
        var independent = 0d;
        foreach (var structure in circuit.Structures.Where(s => s.Kind == SmallStructureKind.Station))
        {
            // Ceiling-mounted stations sum their control devices; others contribute their single
            // power entry.
            var entries = structure.CeilingMounted ? structure.ControlPower.Values.AsEnumerable() : [structure.Power];
            foreach (var entry in entries)
            {
                var contribution = entry.Contribution;
                if (!double.IsFinite(contribution) || contribution <= 0) continue;
                var network = entry.MechanicalNetworkId;
                // Network id 0 means standalone and adds; entries on the same network count once
                // at their largest value.
                if (network == 0) independent += contribution;
                else networks[network] = Math.Max(networks.GetValueOrDefault(network), contribution);
            }
        }

        return independent + networks.Values.Sum();
    }

    /// <summary>
    /// Hanging visual pose derived only from deterministic path distance and circuit direction.
    /// </summary>
    internal static (Vec3d Position, float Yaw) Pose(SmallCircuitPath path, double distance)
    {
        var position = path.Position(distance);
        // Samples 0.025 either side give the local tangent; RightHandDirection flips it so yaw
        // follows travel direction.
        var ahead = path.Position(distance - 0.025);
        var behind = path.Position(distance + 0.025);
        var yaw = (float)(Math.Atan2((behind.X - ahead.X) * path.RightHandDirection, (behind.Z - ahead.Z) * path.RightHandDirection) + Math.PI / 2);
        // The cabin hangs 3.625 blocks below the cable point.
        return (new(position.X, position.Y - 3.625, position.Z), yaw);
    }
}
