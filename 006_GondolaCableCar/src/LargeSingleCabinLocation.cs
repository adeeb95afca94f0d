/*
 * Keeps a large single cabin's stopped position as a location tied to route nodes, so it can
 * outlast route edits. SupportedBy is the shared validity test. Freeze and RetainStationary store
 * the location, either reusing one already held or capturing one from a fresh path. Freeze also
 * halts the cabin and advances three revision counters. RemovedNodesCarry reports whether a node
 * removal touches the stored supports. TryRestore maps the location back to a distance on a new
 * path, verifies the pose and clears it. ItemLargeCabinKit starts large cabin placement from a
 * server-side held interaction.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

// Freezes, retains and restores a large single cabin's supported stopped location.
internal static class LargeSingleCabinLocation
{
    /// <summary>
    /// Valid when coordinates and yaw are finite, the dimension matches the route's first node, and
    /// SupportA is a route node. When SupportB is set, it must also be a node, and a cable must
    /// join it to SupportA.
    /// </summary>
    internal static bool SupportedBy(LargeSingleRouteRecord route, CabinStoppedLocation location) =>
        location is not null && double.IsFinite(location.X) && double.IsFinite(location.Y) && double.IsFinite(location.Z) &&
        float.IsFinite(location.Yaw) && route.Nodes.Count > 0 && location.Dimension == route.Nodes[0].Dimension &&
        route.Nodes.Any(n => n.Id == location.SupportA) && (string.IsNullOrEmpty(location.SupportB) ||
        (route.Nodes.Any(n => n.Id == location.SupportB) && route.Cables.Any(c => c.Matches(location.SupportA, location.SupportB))));

    /// <summary>Captures the current supported location and stops the cabin there.</summary>
    internal static bool Freeze(LargeSingleRouteRecord route, GondolaCableCarConfig config)
    {
        // With no cabin, success only if no entity id is recorded.
        if (!route.Cabin.Exists) return route.Cabin.EntityId == 0;
        // Each counter is checked against its maximum so the increments below cannot overflow.
        if (route.Cabin.EntityId <= 0 || route.Revision >= long.MaxValue - 2 ||
            route.ControlRevision == long.MaxValue || route.MotionSequence == long.MaxValue ||
            !TryLocation(route, config, out var location)) return false;
        route.Cabin.StoppedLocation = location.Copy();
        route.Cabin.Speed = 0d; route.Cabin.Direction = GondolaGearDirection.Neutral;
        route.Cabin.DwellSecondsRemaining = 0d; route.Cabin.MotionPaused = true;
        // The three counters advance only after the stop fields are set.
        route.ControlRevision++;
        route.MotionSequence++;
        route.Revision++;
        return true;
    }

    private static bool TryLocation(LargeSingleRouteRecord route, GondolaCableCarConfig config, out CabinStoppedLocation location)
    {
        // A stored location is reused as it is and only revalidated.
        if (route.Cabin.StoppedLocation is { } captured)
        {
            location = captured;
            return SupportedBy(route, captured);
        }
        location = null;
        // Without a stored location, capture one from a fresh full-route path.
        if (!LargeSingleTopology.TryPath(route, config, out var path, out _, out _, false) ||
            route.Cabin.DistanceAlongRoute > path.TotalLength) return false;
        location = CabinStoppedLocation.Capture(path, route.Cabin.DistanceAlongRoute);
        location.Yaw = LargeSingleDrive.HousePose(route, path, route.Cabin.DistanceAlongRoute).Yaw;
        return SupportedBy(route, location);
    }

    // Captures and retains the current supported location only when it is already at rest.
    internal static bool RetainStationary(LargeSingleRouteRecord route, GondolaCableCarConfig config)
    {
        if (!route.Cabin.Exists) return route.Cabin.EntityId == 0;
        // Unlike Freeze, the cabin must already be stopped (speed 0, direction 0), and no revision
        // counter changes.
        if (route.Cabin.EntityId <= 0 || route.Cabin.Speed != 0d || route.Cabin.DirectionValue != 0 ||
            !TryLocation(route, config, out var location)) return false;
        route.Cabin.StoppedLocation = location.Copy(); route.Cabin.MotionPaused = true;
        return true;
    }

    internal static bool RemovedNodesCarry(LargeSingleRouteRecord route, IReadOnlySet<string> removed)
    {
        if (!route.Cabin.Exists) return false;
        // A cabin without a supported location is treated as an invalid state and throws rather
        // than returning false.
        if (!SupportedBy(route, route.Cabin.StoppedLocation)) throw new InvalidOperationException("Large removal has no supported house location.");
        return removed.Contains(route.Cabin.StoppedLocation.SupportA) || removed.Contains(route.Cabin.StoppedLocation.SupportB);
    }

    internal static bool TryRestore(LargeSingleRouteRecord route, OrderedRoutePath path)
    {
        var location = route.Cabin.StoppedLocation;
        if (!route.Cabin.Exists || route.Cabin.Speed != 0d || !SupportedBy(route, location)) return false;
        double distance;
        if (string.IsNullOrEmpty(location.SupportB))
        {
            // A location with only SupportA maps to that node's cumulative distance.
            int node = path.OrderedNodes.FindIndex(n => n.NodeId == location.SupportA);
            if (node < 0) return false;
            distance = path.CumulativeNodeDistances[node];
        }
        else
        {
            // Edge i runs from OrderedNodes[i] to OrderedNodes[i + 1], which the anchor lookups
            // below rely on.
            int edge = path.OrderedEdges.FindIndex(c => c.Matches(location.SupportA, location.SupportB));
            if (edge < 0) return false;
            var a = path.OrderedNodes[edge].AnchorPosition; var b = path.OrderedNodes[edge + 1].AnchorPosition;
            double dx = b.X - a.X, dz = b.Z - a.Z, lengthSquared = dx * dx + dz * dz;
            // A span with near-zero horizontal length is rejected, which also keeps the division
            // below finite.
            if (lengthSquared <= 1e-6) return false;
            // A guided span projects onto its guide; otherwise onto the straight horizontal chord.
            if (path.LargeGuides?[edge] is { } guide)
            {
                if (!guide.TryProject(new Vec3d(location.X, location.Y, location.Z), out var guideDistance)) return false;
                distance = path.CumulativeNodeDistances[edge] + guideDistance;
            }
            else
            {
                // Projects onto the chord and clamps to [0, 1]. For example, with a at X 0, b at X
                // 10 and the location at X 4, the parameter is 0.4, adding 0.4 times the edge's
                // approximate length.
                double parameter = Math.Clamp(((location.X - a.X) * dx + (location.Z - a.Z) * dz) / lengthSquared, 0d, 1d);
                distance = path.CumulativeNodeDistances[edge] + parameter * path.OrderedEdges[edge].ApproximateLength;
            }
        }
        var pose = LargeSingleDrive.HousePose(path, distance);
        // The pose's height is shifted by the change between this path's cable datum and the
        // route's stored datum before comparing positions.
        pose.Position.Y += LargeSingleDrive.CableDatum(path) - route.SuspensionDatum;
        // The restored pose must reproduce the stored position within 1e-5, or the restore is
        // refused.
        if (pose.Position.DistanceTo(new Vec3d(location.X, location.Y - route.SuspensionDatum, location.Z)) > 1e-5) return false;
        // Wraps the yaw difference into [-π, π]; e.g. a raw difference of 3π/2 becomes -π/2.
        double yawDelta = Math.Atan2(Math.Sin(location.Yaw - pose.Yaw), Math.Cos(location.Yaw - pose.Yaw));
        bool reversed = Math.Abs(yawDelta) > Math.PI / 2;
        // The stored yaw must match the pose exactly, or be exactly reversed by π, within 1e-5.
        if (Math.Abs(reversed ? Math.Abs(yawDelta) - Math.PI : yawDelta) > 1e-5) return false;
        route.Cabin.DistanceAlongRoute = distance; route.HouseFacingReversed = reversed;
        // Keep the last docked node only if it still exists on the path.
        if (!path.OrderedNodes.Any(n => n.NodeId == route.Cabin.LastDockedNodeId)) route.Cabin.LastDockedNodeId = location.SupportA;
        // Cleared only after a successful restore, so every failure above keeps the stored
        // location.
        route.Cabin.StoppedLocation = null;
        return true;
    }
}

/// <summary>Held item that starts placing a large gondola cabin.</summary>
public sealed class ItemLargeCabinKit : ItemConstructedCabin
{
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection block,
        EntitySelection entity, bool firstEvent, ref EnumHandHandling handling)
    {
        // Non-player entities leave handling unchanged.
        if (byEntity is not EntityPlayer player) return;
        handling = EnumHandHandling.PreventDefault;
        // Server-side players only, and only on the first event of an interaction.
        if (!firstEvent || player.Player is not IServerPlayer serverPlayer) return; // placement requires a fresh interact
        // Any exception during preflight is logged and reported to the player as not ready,
        // instead of propagating.
        try { BeginPlacement(serverPlayer, block, GondolaCableCarModSystem.For(byEntity.World)?.LargePlacement); }
        catch (Exception error) { byEntity.Api.Logger.Error("[GondolaCableCar] Huge cabin placement preflight failed: {0}", error); serverPlayer.SendIngameError("large-cabin", "Huge gondola placement is not ready. Check the server log for startup or recovery errors."); }
    }

    internal static void BeginPlacement(IServerPlayer player, BlockSelection selection, LargeSingleCabinPlacement placement)
    {
        // Reports why placement cannot start, otherwise begins it.
        string reason = DispatchError(LargeSingleAvailability.Planner, placement is not null, selection);
        if (reason is not null) { player.SendIngameError("large-cabin", reason); return; }
        // Reached only with a non-null placement and a selection position.
        placement.Begin(player, selection);
    }

    // The player-facing reason placement cannot start, or null.
    internal static string DispatchError(bool enabled, bool available, BlockSelection selection) =>
        !enabled || !available ? "Huge gondola placement is not ready. Check the server log for startup or recovery errors."
        : selection?.Position is null ? "Place the Huge gondola at a completed Huge station within reach." : null;

    public ItemLargeCabinKit() { }
}
