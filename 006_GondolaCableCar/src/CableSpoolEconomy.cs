/*
 * Converts cable length to spools at 25 per spool, rounding up with a tiny tolerance so
 * 50.00000001 still needs 2. Built-in edges cost nothing, and a stored count is used before
 * recomputing.
 */
using System;

namespace GondolaCableCar;

internal static class CableSpoolEconomy
{
    internal const double MetersPerSpool = 25.0;

    internal static int RequiredSpools(double cableLength)
    {
        if (double.IsNaN(cableLength) || double.IsInfinity(cableLength) || cableLength <= 0) return 0;
        return Math.Max(1, (int)Math.Ceiling(cableLength / MetersPerSpool - 1e-9));
    }

    internal static int StoredOrRequired(RouteEdgeRecord edge)
    {
        if (edge.BuiltIn) return 0;
        return edge.CableSpoolCount > 0 ? edge.CableSpoolCount : RequiredSpools(edge.ApproximateLength);
    }
}
