/*
 * Decides whether a support is a station's built-in attachment and whether two ports form a
 * station's built-in cable connection. A support counts only if it is linked to the station,
 * shares its heading, dimension and height, matches its ceiling or floor form, and sits at a fixed
 * offset along the station's local axis.
 */
using System;
using Vintagestory.API.MathTools;
using G = GondolaCableCar.GondolaConstants;

namespace GondolaCableCar;

internal static class MediumLoopAttachments
{
    internal static bool Matches(MediumLoopStructureRecord station, MediumLoopStructureRecord support)
    {
        if (!MediumLoopGeometry.IsStation(station.Kind) || support.StationId != station.Id ||
            support.StationSide is not (-1 or 1) || support.Heading != station.Heading ||
            support.Dimension != station.Dimension || support.Y != station.Y)
            return false;
        // A turnaround must match the station's ceiling form. Any other support must be exactly
        // the plain or ceiling support kind for that station.
        var ceiling = station.Kind == MediumLoopStructureKind.CeilingStation;
        var turnaround = MediumLoopGeometry.IsTurnaround(support.Kind);
        if (turnaround ? MediumLoopGeometry.IsCeiling(support.Kind) != ceiling :
                support.Kind != (ceiling ? MediumLoopStructureKind.CeilingSupport :
                    MediumLoopStructureKind.Support))
            return false;
        // Turnarounds sit 13 blocks out and plain supports 10, signed by side, so a turnaround on
        // side -1 is expected at local offset -13.
        double expected = support.StationSide * (turnaround ? 13 : 10);
        var p = MediumLoopGeometry.LocalToWorld(station, 0, 0, expected);
        // The support's block corner plus 0.5 must land on the computed point within 0.001 on X
        // and Z.
        return Math.Abs(p.X - support.X - .5) < .001 && Math.Abs(p.Z - support.Z - .5) < .001;
    }

    internal static bool IsBuiltInConnection(MediumLoopStructureRecord a, string portA,
        MediumLoopStructureRecord b, string portB)
    {
        // A support port "left" or "right" pairs with the station port of the same name plus
        // "-front" for side +1 or "-rear" for side -1.
        if (MediumLoopGeometry.IsStation(a.Kind))
            return Matches(a, b) && (portB is "left" or "right") &&
                   portA == portB + (b.StationSide > 0 ? "-front" : "-rear");
        // Arguments are swapped when only b is the station, and a pair with no station is never
        // built in.
        return MediumLoopGeometry.IsStation(b.Kind) && IsBuiltInConnection(b, portB, a, portA);
    }
}
