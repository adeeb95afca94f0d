using System;
using System.Collections.Generic;
using System.Linq;

namespace GondolaCableCar;

/// <summary>
/// The drive load that the stations of one route share. A mechanical network drives once, at its
/// largest reading; stations on no network (id 0) add up. The shared load is split across the
/// sources that drive, so two stations on separate networks each carry half the drive.
/// </summary>
internal static class SharedMechanicalDriveLoad
{
    /// <summary>The resistance a consumer reports: never negative, so a station only absorbs power.</summary>
    internal static float Torque(float resistance, float speed) =>
        float.IsFinite(resistance) && float.IsFinite(speed) ? Math.Max(0, resistance) : 0;

    /// <summary>Total drive power of the samples: networks once at their largest value, standalone sources summed.</summary>
    internal static double Power(IEnumerable<StationPowerCache> caches)
    {
        var networks = new Dictionary<long, double>();
        double independent = 0;
        foreach (var cache in caches)
        {
            double contribution = cache?.Contribution ?? 0;
            if (!double.IsFinite(contribution) || contribution <= 0) continue;
            if (cache!.MechanicalNetworkId == 0) independent += contribution;
            else networks[cache.MechanicalNetworkId] = Math.Max(networks.GetValueOrDefault(cache.MechanicalNetworkId), contribution);
        }
        return independent + networks.Values.Sum();
    }

    /// <summary>
    /// One station's share of the drive resistance: the drive divided by the driving sources among
    /// the samples (at least one).
    /// </summary>
    internal static float Resistance(float driveResistance, IEnumerable<StationPowerCache> caches)
    {
        int sources = 0;
        var networks = new HashSet<long>();
        foreach (var cache in caches)
        {
            if (cache is null || !double.IsFinite(cache.Contribution) || cache.Contribution <= 0) continue;
            if (cache.MechanicalNetworkId == 0) sources++;
            else if (networks.Add(cache.MechanicalNetworkId)) sources++;
        }
        return driveResistance / Math.Max(1, sources);
    }
}
