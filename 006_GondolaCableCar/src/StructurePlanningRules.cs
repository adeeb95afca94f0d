using System;
using System.Linq;
using Vintagestory.API.MathTools;

namespace GondolaCableCar
{
    internal static class StructurePlanningRules
    {
        // Two lines leaving the same node must meet at no more than the
        // configured angle. Returns false with a player-readable reason
        // otherwise. The node before is a connected neighbour, the planned
        // previous node, the attached station or a node planned after this one.
        internal static bool ValidateTurn(RouteRecord route, RouteNodeRecord previous,
            Vec3d target, GondolaCableCarConfig config,
            Func<string, RouteNodeRecord> resolve, out string reason)
        {
            // Neighbours that do not resolve are dropped before the two-connection limit is
            // checked.
            RouteNodeRecord[] neighbours = route.NeighborsOf(previous.NodeId)
                .Select(resolve).Where(n => n != null).ToArray();
            if (neighbours.Length >= 2) { reason = "The selected node already has two cable connections."; return false; }


            // Order matters: a real connection wins over planned or attached links, so the turn is
            // measured against the line that actually exists.
            RouteNodeRecord before = neighbours.FirstOrDefault()
                ?? resolve(previous.PlannedPreviousNodeId)
                ?? resolve(previous.AttachedStationNodeId)
                ?? route.Nodes.FirstOrDefault(n => n.PlannedPreviousNodeId == previous.NodeId);
            reason = string.Empty;
            // With no earlier node, or one in another dimension, there is no turn to measure, so
            // the check passes.
            if (before == null || before.Dimension != previous.Dimension) return true;

            double degrees = CableGeometry.HorizontalTurnDegrees(
                previous.AnchorPosition - before.AnchorPosition,
                target - previous.AnchorPosition);
            // The 0.001 tolerance stops a turn exactly at the limit from failing on floating-point
            // rounding.
            if (degrees <= config.MaxCurveDegrees + 0.001) return true;
            reason = $"The route would turn {degrees:0.0}°, maximum is {config.MaxCurveDegrees:0.0}°.";
            return false;
        }

        internal static RouteNodeRecord StationAnchor(RouteNodeRecord selected,
            Func<string, RouteNodeRecord> resolve)
        {
            return selected == null ? null :
                selected.Kind == GondolaNodeKind.Station ? selected :
                resolve(selected.AttachedStationNodeId);
        }

        /// <summary>
        /// Offers snapping when the target lies, measured horizontally, within the guide snap
        /// distance plus 2 blocks of the station anchor. Height is left out by moving the target
        /// onto the anchor's height.
        /// </summary>
        internal static bool OfferCeilingStationSnap(RouteNodeRecord station, BlockPos target,
            GondolaCableCarConfig config)
        {
            if (!StructureDefinition.IsCeilingStation(station) ||
                station.Dimension != target.dimension) return false;

            Vec3d plane = station.AnchorPosition;
            double threshold = StructureDefinition.GetStationGuideSnapPosition(
                station, 1, config).DistanceTo(station.BlockPosition.ToVec3d()) + 2f;
            return RouteTopology.HorizontalDistance(plane, new Vec3d(
                target.X + 0.5,
                station.CableAnchorY,
                target.Z + 0.5)) <= threshold;
        }

        // A station has two line ports. The closest one is preferred unless
        // it is already taken and the other one is still free.
        internal static int FreePort(RouteRecord route, RouteNodeRecord station, BlockPos target)
        {
            int side = StructureDefinition.ClosestStationGuidePort(station, target);
            bool Occupied(int s) => route.Nodes.Any(n =>
                n.AttachedStationNodeId == station.NodeId && n.StationPort == s);
            // When both ports are taken, or both are free, the closest port is returned anyway.
            if (Occupied(side) && !Occupied(-side)) return -side;
            return side;
        }
    }
}
