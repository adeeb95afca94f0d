/*
 * Checks a medium-loop construction site and snaps it to its final position. Resolve validates yaw
 * and mounting face and derives the heading. Supports and turnarounds are then snapped to a free
 * side of a station. Other pieces that continue from a previous point must have some port pair
 * that forms a valid cable within the roller-turn limit. Only after every check passes are the
 * resolved coordinates written to the site. PlanningAfterPlacement chooses which structure the
 * planner should select next.
 */
using System;
using System.Linq;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class MediumConstructionPlacement
{
    internal static bool Resolve(ConstructionSiteState site, MediumCircuitRecord view,
        MediumLoopStructureRecord? previous, BlockFacing face, float yaw, GondolaCableCarConfig config, out string reason)
    {
        // This default reason covers the first three failures: a non-finite yaw, an unknown
        // profile and a wrong mounting face.
        reason = "Use the matching floor or ceiling mounting face.";
        if (!float.IsFinite(yaw) ||
            !MediumLoopConstructionProfiles.TryKind(site.ProfileCode, out MediumLoopStructureKind kind)) return false;
        // Ceiling kinds must be placed on a downward face, and all others on an upward face.
        if (face != (MediumLoopGeometry.IsCeiling(kind) ? BlockFacing.DOWN : BlockFacing.UP)) return false;
        MediumLoopStructureRecord target = MediumLoopSiteGeometry.Record(site);
        bool lowVariant = kind is MediumLoopStructureKind.Entry or MediumLoopStructureKind.Station
            or MediumLoopStructureKind.DoubleCeilingSupport;
        // Low variants snap to eight 45° steps. Other kinds snap to quarter turns that are
        // doubled, so their heading is always even. Example for a low variant: a yaw of π/2 rounds
        // to 2, and -2 mod 8 gives 6.
        target.Heading = lowVariant
            ? GameMath.Mod(-(int)Math.Round(yaw / (Math.PI / 4.0)), 8)
            : GameMath.Mod(-GondolaUtil.CardinalQuarterTurns(yaw), 4) * 2;
        target.StationId = string.Empty;
        target.StationSide = 0;
        if (previous is not null && !view.Structures.Any(s => s.Id == previous.Id)) { reason = "The previous planning point no longer exists."; return false; }
        if (previous is not null && previous.Dimension != target.Dimension) { reason = "The previous planning point is in another dimension."; return false; }
        // The station is the previous point itself when that is a station. Otherwise it is the
        // station the previous point is attached to.
        MediumLoopStructureRecord? station = previous is null ? null :
            MediumLoopGeometry.IsStation(previous.Kind) ? previous : view.Structures.FirstOrDefault(s => s.Id == previous.StationId && MediumLoopGeometry.IsStation(s.Kind));
        // Snapping applies to entry supports and turnarounds always. It applies to double ceiling
        // supports only when they follow a ceiling station directly or lie within 16 blocks of it
        // horizontally (squared distance of 256 or less).
        if (kind == MediumLoopStructureKind.Entry || MediumLoopGeometry.IsTurnaround(kind) ||
            kind == MediumLoopStructureKind.DoubleCeilingSupport && station?.Kind == MediumLoopStructureKind.CeilingStation &&
            (ReferenceEquals(previous, station) ||
             Math.Pow(target.X - station.X, 2) + Math.Pow(target.Z - station.Z, 2) <= 16 * 16))
        {
            if (station is null || MediumLoopGeometry.IsCeiling(station.Kind) != MediumLoopGeometry.IsCeiling(kind)) { reason = "Choose a station matching this support."; return false; }
            double arm = station.Heading * Math.PI / 4d;
            // The side is the sign of the target's offset along the station's lateral axis, and a
            // tie goes to +1. With heading 0, sin is 0 and cos is 1, so a target 3 blocks toward
            // +Z gets side +1.
            int stationSide = -(target.X - station.X) * Math.Sin(arm) + (target.Z - station.Z) * Math.Cos(arm) >= 0d ? 1 : -1;
            bool SideTaken(int side) => view.Structures.Any(s => s.Id != target.Id && s.StationId == station.Id && s.StationSide == side);
            // If another structure of this station already holds the preferred side, the other
            // side is tried. Placement fails only when both are taken.
            if (SideTaken(stationSide)) stationSide = -stationSide;
            if (SideTaken(stationSide))
            { reason = "Both station sides already have a support."; return false; }
            // The attachment point lies 13 blocks out for turnarounds and 10 for supports.
            // Subtracting 0.5 before rounding maps a world point to its block.
            Vec3d attachment = MediumLoopGeometry.LocalToWorld(station, 0, 0, stationSide * (MediumLoopGeometry.IsTurnaround(kind) ? 13 : 10));
            target.X = (int)Math.Round(attachment.X - 0.5);
            target.Z = (int)Math.Round(attachment.Z - 0.5);
            target.Y = station.Y; target.Heading = station.Heading; target.StationId = station.Id; target.StationSide = stationSide;
            // Makes the station the planned previous point that is saved below.
            previous = station;
            if (!MediumLoopAttachments.Matches(station, target))
            { reason = "The support does not match the station."; return false; }
        }
        else if (!MediumLoopGeometry.IsStation(kind) && previous is not null)
        {
            // A continuing piece must follow an entry support. It cannot attach directly to a
            // station or a turnaround.
            if (MediumLoopGeometry.IsStation(previous.Kind) || MediumLoopGeometry.IsTurnaround(previous.Kind))
            { reason = "Continue from the station's entry support."; return false; }
            // The trial insertion works on a deep clone, so the caller's view is left unchanged.
            MediumCircuitRecord proposal = ProtoBuf.Serializer.DeepClone(view);
            proposal.Structures.RemoveAll(s => s.Id == target.Id);
            proposal.Structures.Add(target);
            // The piece is accepted if any port pair both prepares a cable connection and keeps
            // the roller turn within limits.
            bool connected = MediumLoopGeometry.Ports(previous.Kind).Any(port => MediumLoopGeometry.Ports(kind).Any(next =>
                MediumCircuitConnections.TryPrepare(proposal, new(previous.Id, port), new(target.Id, next), config, out _, out _) &&
                PlannedTurn(proposal, previous, port, target, next, config)));
            if (!connected)
            { reason = "The planned cable exceeds its distance, slope or roller turn limit.";
              return false; }
        }
        // The resolved values reach the site only here, after every check has passed.
        site.X = target.X; site.Y = target.Y; site.Z = target.Z;
        site.Heading = target.Heading; site.StationId = target.StationId; site.StationSide = target.StationSide;
        site.PlannedPreviousId = previous?.Id ?? string.Empty;
        reason = string.Empty;
        return true;
    }

    private static bool PlannedTurn(MediumCircuitRecord view, MediumLoopStructureRecord previous, string port,
        MediumLoopStructureRecord next, string nextPort, GondolaCableCarConfig config)
    {
        // If the previous port already has a cable, the turn is not checked.
        if (view.Cables.Any(c => MediumCircuitConnections.Touches(c, new(previous.Id, port)))) return true;
        MediumLoopStructureRecord? before = view.Structures.FirstOrDefault(s => s.Id == previous.PlannedPreviousStructureId);
        // With no structure before the previous point, there is no incoming direction to limit the
        // turn.
        if (before is null) return true;
        Vec3d start = MediumLoopGeometry.Port(previous, port);
        Vec3d outgoing = MediumLoopGeometry.Port(next, nextPort) - start;
        // The turn is measured from any port of the earlier structure to start, against the
        // outgoing direction, with a tolerance of 1e-6 degrees.
        return MediumLoopGeometry.Ports(before.Kind).Any(p => CableGeometry.HorizontalTurnDegrees(
            start - MediumLoopGeometry.Port(before, p), outgoing) <= config.MaxCurveDegrees + 1e-6);
    }

    /// <summary>
    /// After a turnaround, selection moves to the entry or double ceiling support on the opposite
    /// side of the same station. If there is none, it moves to the station, and otherwise stays on
    /// the turnaround. Other pieces simply remain selected.
    /// </summary>
    internal static MediumLoopStructureRecord PlanningAfterPlacement(MediumCircuitRecord view, MediumLoopStructureRecord placed)
        => !MediumLoopGeometry.IsTurnaround(placed.Kind) ? placed :
            view.Structures.FirstOrDefault(s => s.StationId == placed.StationId && s.StationSide == -placed.StationSide &&
                (s.Kind == MediumLoopStructureKind.Entry || s.Kind == MediumLoopStructureKind.DoubleCeilingSupport)) ??
            view.Structures.FirstOrDefault(s => s.Id == placed.StationId) ?? placed;
}
