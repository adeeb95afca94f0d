/*
 * Adds Medium circuit and Large route owner snapshots to a list of native transport owner saves,
 * and checks that a checkpoint carrying either route has its matching snapshot before handover.
 */
using System;
using System.Linq;

namespace GondolaCableCar
{
    /// <summary>Native ownership includes occupants inside Medium gondolas.</summary>
    internal static class MediumTransportOwnerCapture
    {
        /// <summary>
        /// A null store, a non-writable one or generation 0 returns the input array as it was.
        /// Otherwise a new array with the captured snapshot appended is returned.
        /// </summary>
        internal static NativeTransportOwnerSave[] Include(NativeTransportOwnerSave[] existing, MediumCircuitStore medium) =>
            medium is { Writable: true, Generation: > 0 } ? existing.Append(medium.CaptureTransportOwnerSave()).ToArray() : existing;

        internal static NativeTransportOwnerSave[] IncludeHouse(NativeTransportOwnerSave[] existing, LargeSingleRouteStore house) =>
            house is { Generation: > 0 } ? existing.Append(house.CaptureOwnerSave()).ToArray() : existing;

        internal static void RequireOwner(VirtualTransportCheckpoint checkpoint, NativeTransportOwnerSave[] saves)
        {
            // A null saves array counts as holding no snapshots, so any checkpoint with a route
            // then throws.
            if (checkpoint.MediumCircuit != null && !(saves?.Any(s => s.Key == "gondolacablecar-medium-circuits-v1") ?? false))
                throw new InvalidOperationException("Medium native handover requires its committed circuit owner snapshot.");
            if (checkpoint.HouseRoute != null && !(saves?.Any(s => s.Key == "gondolacablecar:large-single-routes") ?? false))
                throw new InvalidOperationException("Large house handover requires its committed Large owner snapshot.");
        }
    }
}
