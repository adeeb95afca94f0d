/*
 * Validates and creates cables between medium-loop structures. MediumCircuitConnections works
 * inside one circuit record: Touches and Other treat a cable as an undirected edge between two
 * ports. Alignment checks each end's direction against the structure heading and against any other
 * cable sharing that port. TryPrepare chains structural checks, geometry measurement and alignment
 * into a new cable record. MediumCablePlanning sits above it: it finds the circuits owning both
 * structures, refuses while cabins move, merges one circuit's contents into the other in memory,
 * then adds the cable and bumps the revision. It returns the revisions both circuits had
 * beforehand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal static class MediumCircuitConnections
{
    /// <summary>
    /// A match needs both structure id and port code to agree at the same end.
    /// </summary>
    internal static bool Touches(
        MediumLoopCableRecord cable,
        SmallPortId port) =>
        (cable.StructureA == port.StructureId &&
            cable.PortA == port.Code) ||
        (cable.StructureB == port.StructureId &&
            cable.PortB == port.Code);

    /// <summary>
    /// If the port matches the A end, the B end is returned; in every other case the A end is
    /// returned. Callers therefore pass only ports the cable touches.
    /// </summary>
    internal static SmallPortId Other(
        MediumLoopCableRecord cable,
        SmallPortId port) => cable.StructureA == port.StructureId &&
        cable.PortA == port.Code
        ? new SmallPortId(cable.StructureB, cable.PortB)
        : new SmallPortId(cable.StructureA, cable.PortA);

    internal static bool Alignment(
        MediumCircuitRecord circuit,
        MediumLoopCableRecord cable,
        GondolaCableCarConfig config,
        out string reason)
    {
        // This default reason is what callers see for missing structures, invalid ports or a bad
        // heading angle. Only a sharp turn at a shared roller replaces it.
        reason = "The cable does not align with the roller.";
        // ToDictionary throws if two structures share an id.
        Dictionary<string, MediumLoopStructureRecord> structures = circuit.Structures.ToDictionary(s => s.Id, StringComparer.Ordinal);
        SmallPortId[] ports = {
            new(cable.StructureA, cable.PortA),
            new(cable.StructureB, cable.PortB)
        };
        // Both ends are checked the same way, with the cable seen as leaving from that end.
        foreach (SmallPortId port in ports)
        {
            if (!structures.TryGetValue(port.StructureId, out MediumLoopStructureRecord station) ||
                !MediumLoopGeometry.Ports(station.Kind).Contains(port.Code))
                return false;
            SmallPortId otherPort = Other(cable, port);
            if (!structures.TryGetValue(otherPort.StructureId, out MediumLoopStructureRecord other) ||
                !MediumLoopGeometry.Ports(other.Kind).Contains(otherPort.Code))
                return false;
            // This is the cable's direction leaving this port toward its far end.
            Vec3d local = LocalDirection(cable, port);
            // Example: heading 0 gives a track axis of (0, 0, 1), and heading 2 (π/2) gives (-1,
            // 0, 0).
            double heading = station.Heading * Math.PI / 4;
            Vec3d trackAxis = new(-Math.Sin(heading), 0, Math.Cos(heading));
            // On a station, a port ending in "-front" must leave along the track axis and any
            // other port against it. A roller accepts either direction and takes the smaller
            // angle.
            double turnAngle = MediumLoopGeometry.IsStation(station.Kind)
                ? CableGeometry.HorizontalTurnDegrees(
                    port.Code.EndsWith("-front", StringComparison.Ordinal)
                        ? trackAxis
                        : trackAxis * -1,
                    local)
                : Math.Min(
                    CableGeometry.HorizontalTurnDegrees(trackAxis, local),
                    CableGeometry.HorizontalTurnDegrees(trackAxis * -1, local));
            // The 1e-6 degree tolerance lets an angle exactly at the limit pass despite
            // floating-point rounding.
            if (turnAngle > config.MaxCurveDegrees + 0.000001)
                return false;
            // Each other cable on this port is seen arriving (its outgoing direction reversed) and
            // must not bend into this cable by more than MaxCurveDegrees.
            foreach (MediumLoopCableRecord other2 in circuit.Cables.Where(
                c => c.Id != cable.Id && Touches(c, port)))
            {
                SmallPortId otherOtherPort = Other(other2, port);
                if (!structures.TryGetValue(otherOtherPort.StructureId, out MediumLoopStructureRecord otherOther) ||
                    !MediumLoopGeometry.Ports(otherOther.Kind).Contains(otherOtherPort.Code))
                    return false;
                if (CableGeometry.HorizontalTurnDegrees(
                        LocalDirection(other2, port) * -1, local) >
                    config.MaxCurveDegrees + 0.000001)
                {
                    reason = "The turn at this roller is too sharp.";
                    return false;
                }
            }
            // The dictionary is indexed directly; both ends have already been checked above for
            // every cable passed in. Revision-1 cables that are not built in use FreeEnds; all
            // others use the raw port positions.
            Vec3d LocalDirection(MediumLoopCableRecord edge, SmallPortId port)
            {
                MediumLoopStructureRecord a = structures[edge.StructureA];
                MediumLoopStructureRecord b = structures[edge.StructureB];
                (Vec3d first, Vec3d second) = edge.GeometryRevision == 1 &&
                    !edge.BuiltIn
                    ? MediumCableGeometry.FreeEnds(a, edge.PortA, b, edge.PortB)
                    : (MediumLoopGeometry.Port(a, edge.PortA),
                        MediumLoopGeometry.Port(b, edge.PortB));
                // The direction is from the given port toward the other end, whichever side of the
                // record that port is on.
                return port.StructureId == edge.StructureA && port.Code == edge.PortA
                    ? second - first
                    : first - second;
            }
        }
        reason = string.Empty;
        return true;
    }

    internal static bool TryPrepare(
        MediumCircuitRecord circuit,
        SmallPortId a,
        SmallPortId b,
        GondolaCableCarConfig config,
        out MediumLoopCableRecord cable,
        out string reason)
    {
        cable = null;
        // This reason covers missing, identical or cross-dimension structures, bad headings and
        // unknown ports.
        reason = "Choose two different medium-loop roller supports.";
        MediumLoopStructureRecord first = circuit.Structures.FirstOrDefault(
            s => s.Id == a.StructureId);
        MediumLoopStructureRecord second = circuit.Structures.FirstOrDefault(
            s => s.Id == b.StructureId);
        if (first == null || second == null || first.Id == second.Id ||
            first.Dimension != second.Dimension ||
            !MediumLoopGeometry.ValidHeading(first) ||
            !MediumLoopGeometry.ValidHeading(second) ||
            !MediumLoopGeometry.Ports(first.Kind).Contains(a.Code) ||
            !MediumLoopGeometry.Ports(second.Kind).Contains(b.Code))
            return false;
        // Only plain support rollers may take external cables; stations and turnarounds are
        // refused.
        if (MediumLoopGeometry.IsStation(first.Kind) ||
            MediumLoopGeometry.IsStation(second.Kind) ||
            MediumLoopGeometry.IsTurnaround(first.Kind) ||
            MediumLoopGeometry.IsTurnaround(second.Kind))
        {
            reason = "Use the entry support rollers for external cables.";
            return false;
        }
        // Touches is orientation-free, so a cable between the same ports is found whichever end
        // was A.
        if (circuit.Cables.Any(c => Touches(c, a) && Touches(c, b)))
        {
            reason = "This cable already exists.";
            return false;
        }
        // A roller port carries at most two cables, one in and one out.
        if (circuit.Cables.Count(c => Touches(c, a)) >= 2 ||
            circuit.Cables.Count(c => Touches(c, b)) >= 2)
        {
            reason = "This roller already has both connections.";
            return false;
        }
        // When Measure fails, its own reason is passed through.
        if (!MediumCableGeometry.Measure(
                first,
                a.Code,
                second,
                b.Code,
                config,
                out RouteEdgeRecord geometry,
                out reason))
            return false;
        // The "N" format gives a 32-hex-digit id without dashes. PaidSpools rounds up, for example
        // 60 blocks / 25 = 2.4, giving 3. GeometryRevision 1 makes Alignment use FreeEnds for this
        // cable.
        MediumLoopCableRecord created = new MediumLoopCableRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            StructureA = a.StructureId,
            PortA = a.Code,
            StructureB = b.StructureId,
            PortB = b.Code,
            Sag = geometry.Sag,
            PaidSpools = MediumCircuitRules.Spools(geometry.ApproximateLength),
            GeometryRevision = 1
        };
        // The new cable is not yet in circuit.Cables, so Alignment compares it only with existing
        // cables.
        if (!Alignment(circuit, created, config, out reason))
            return false;
        cable = created;
        return true;
    }
}

/// <summary>
/// Expected maps each circuit id to its revision before the change.
/// </summary>
internal sealed record MediumCablePlan(
    MediumCircuitRecord Circuit,
    MediumLoopCableRecord Cable,
    IReadOnlyDictionary<string, long> Expected);

internal static class MediumCablePlanning
{
    internal static bool TryPrepare(
        MediumCircuitStore store,
        SmallPortId first,
        SmallPortId second,
        GondolaCableCarConfig config,
        out MediumCablePlan plan,
        out string reason)
    {
        plan = null;
        reason = "Choose existing medium-loop rollers.";
        // Every early false here keeps the default reason.
        if (!store.Writable)
            return false;
        MediumCircuitRecord a = store.FindStructure(first.StructureId);
        MediumCircuitRecord b = store.FindStructure(second.StructureId);
        if (a == null || b == null)
            return false;
        // A circuit without cabins may be changed even while moving. One with cabins must have
        // zero direction and a stationary speed.
        if (new[] { a, b }.Any(c => c.Cabins.Count > 0 &&
            (c.Direction != 0 ||
             !GondolaLiftingRules.Stationary(c.Speed))))
        {
            reason = "Stop the medium loop before changing cables.";
            return false;
        }
        if (a.CircuitId != b.CircuitId && a.Cabins.Count > 0 && b.Cabins.Count > 0)
        {
            reason = "Remove the cabins from one loop before joining two fleets.";
            return false;
        }
        // The circuit with cabins becomes the target, so its fleet survives the merge. When
        // neither circuit has cabins, a stays the target.
        MediumCircuitRecord target = a;
        MediumCircuitRecord donor = b;
        if (target.Cabins.Count == 0 && donor.Cabins.Count > 0)
            (target, donor) = (donor, target);
        // When both ports are on the same circuit, the second indexer assignment overwrites the
        // first, leaving one entry.
        var expected = new Dictionary<string, long>
        {
            [target.CircuitId] = target.Revision,
            [donor.CircuitId] = donor.Revision
        };
        // The donor's structures and cables are copied into the target; the donor record itself is
        // not changed here.
        if (target.CircuitId != donor.CircuitId)
        {
            target.Structures.AddRange(donor.Structures);
            target.Cables.AddRange(donor.Cables);
        }
        // The node limit is checked after the merge, so it applies to the combined loop.
        if (target.Structures.Count > config.MaxNodesPerRoute)
        {
            reason = "Too many structures in the medium loop.";
            return false;
        }
        if (!MediumCircuitConnections.TryPrepare(
                target,
                first,
                second,
                config,
                out MediumLoopCableRecord cable,
                out reason))
            return false;
        target.Cables.Add(cable);
        // Each successful addition raises the target's revision by one.
        target.Revision++;
        // Cabins on a changed loop are marked for redistribution along the new layout.
        if (target.Cabins.Count > 0)
            target.NeedsRedistribution = true;
        plan = new(target, cable, expected);
        return true;
    }
}
