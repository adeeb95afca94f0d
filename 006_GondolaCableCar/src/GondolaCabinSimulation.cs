/*
 * Advances a cabin along its route path on the server and keeps the cabin entity in step with it.
 * Tick first checks that the cabin exists, is not spawn-suspended and has a valid ordered path. It
 * then calls Advance, which changes only the CabinRouteState: speed, distance, dwell and the stop
 * fields that GondolaCabinVisualEffects.StopSettlingAngle reads later. After that, Tick feeds the
 * old and new motion to the manager's audio, syncs the entity pose, and broadcasts when a stop
 * happened. UpdateCabinEntity resolves, adopts or spawns the entity, places it below the route
 * pose, and on any exception suspends the cabin and commits the route.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal static class GondolaCabinSimulation
{
    private const float CabinShapeYawOffset = MathF.PI / 2f;

    /// <summary>
    /// The viking variant is capped at 4 even when the configured maximum is higher. Every other
    /// variant uses the configured maximum as it is.
    /// </summary>
    internal static double MaximumSpeed(GondolaCableCarConfig config, string variant)
        => variant == "viking"
            ? Math.Min(4, config.MaxTravelSpeed)
            : config.MaxTravelSpeed;

    internal static void Tick(
        ICoreServerAPI api,
        GondolaCableCarConfig config,
        GondolaRouteManager manager,
        RouteRecord route,
        double drive,
        float dt,
        bool applyNativeEntity = true)
    {
        if (!route.Cabin.Exists
            || route.Cabin.SpawnSuspended
            || route.Validity != GondolaRouteValidity.Valid
            || !manager.TryGetOrderedPath(route, out OrderedRoutePath? path)
            || path is null)
        {
            // An unusable route or cabin forces the speed to zero, so the cabin does not resume
            // with stale speed once the route becomes valid again.
            route.Cabin.Speed = 0;
            return;
        }

        CabinSimulationStep step = Advance(
            route.Cabin,
            path,
            config,
            drive,
            dt,
            api.World.Calendar.TotalHours);
        manager.ProcessCabinAudioTick(
            route,
            path,
            step.OldDistance,
            step.OldSpeed,
            step.TargetSpeed,
            route.Cabin.DistanceAlongRoute,
            route.Cabin.Speed,
            step.Direction);
        // Passing false updates the route state and audio but leaves the entity where it is.
        if (applyNativeEntity)
        {
            UpdateCabinEntity(api, manager, route, path, allowCreateIfMissing: false);
        }
        if (step.BroadcastStop)
        {
            manager.BroadcastCabinVisualState(route);
        }
    }

    internal static CabinSimulationStep Advance(
        CabinRouteState cabin,
        OrderedRoutePath path,
        GondolaCableCarConfig config,
        double drive,
        float dt,
        double totalHours,
        bool coastWhenNeutral = false)
    {
        // Clamping dt means a long server hitch moves the cabin at most 0.25 seconds' worth in one
        // step, and a zero dt still gives progress.
        dt = Math.Clamp(dt, 0.001f, 0.25f);
        cabin.DistanceAlongRoute = Math.Clamp(cabin.DistanceAlongRoute, 0, path.TotalLength);
        double oldDistance = cabin.DistanceAlongRoute;
        double oldSpeed = cabin.Speed;
        if (cabin.DwellSecondsRemaining > 0)
        {
            cabin.DwellSecondsRemaining = Math.Max(0, cabin.DwellSecondsRemaining - dt);
        }

        int directionSign = cabin.Direction switch
        {
            GondolaGearDirection.Forward => 1,
            GondolaGearDirection.Reverse => -1,
            _ => 0
        };
        // When coasting is enabled and the gear is neutral while still moving, the cabin keeps
        // travelling using the enum value of LastNonNeutralDirection as its sign.
        if (coastWhenNeutral && directionSign == 0 && cabin.Speed > 0)
        {
            directionSign = (int)cabin.LastNonNeutralDirection;
        }
        // This is the fraction of full-speed power being supplied. For example, with a maximum of
        // 8 and half of full power, the target speed is 4; a viking cabin would get min(4, 8)
        // times 0.5, which is 2.
        double powerFraction = Math.Clamp(
            drive / GondolaPower.FullSpeedPower(config, cabin.Variant),
            0,
            1);
        double targetSpeed = cabin.Direction == GondolaGearDirection.Neutral ||
            drive < config.MinimumDriveContribution ||
            cabin.DwellSecondsRemaining > 0 ||
            cabin.ParkingLatch
                ? 0
                : MaximumSpeed(config, cabin.Variant) * powerFraction;

        int nextStationIndex = FindNextStationIndex(path, cabin.DistanceAlongRoute, directionSign);
        if (directionSign != 0 && nextStationIndex >= 0)
        {
            RouteNodeRecord node = path.OrderedNodes[nextStationIndex];
            // This turns the station's cumulative distance into the distance ahead in the travel
            // direction. Going forward from 90 to a node at 100 gives 10; going in reverse from 90
            // to a node at 80 gives -1 times -10, which is also 10.
            double nodeDistance = directionSign * (
                path.CumulativeNodeDistances[nextStationIndex] - cabin.DistanceAlongRoute);
            // The first and last nodes are always stops. An intermediate station is a stop only
            // when it has been requested, and otherwise it is passed at StationPassSpeed.
            bool isTerminalStation = nextStationIndex == 0 ||
                nextStationIndex == path.OrderedNodes.Count - 1;
            bool isRequestedStop = cabin.RequestedStopNodeIds.Contains(node.NodeId);
            bool isActualStop = isTerminalStation || isRequestedStop;
            if (isTerminalStation || node.Kind == GondolaNodeKind.Station)
            {
                if (nodeDistance <= config.IntermediateSlowRadius)
                {
                    // Inside the slow radius, the target speed is capped. The plain case uses v =
                    // sqrt(2·a·d); with a = 2 and d = 4 that gives 4. The coasting case solves d =
                    // v²/(2a) + v·dt, which allows one more tick of travel before braking; with a
                    // = 2, dt = 0.25 and d = 4 it gives sqrt(0.25 + 16) - 0.5 ≈ 3.53.
                    targetSpeed = Math.Min(
                        targetSpeed,
                        isActualStop
                            ? coastWhenNeutral
                                ? Math.Max(0, Math.Sqrt(
                                        config.TravelBraking * config.TravelBraking * dt * dt +
                                        2 * config.TravelBraking *
                                        Math.Max(0, nodeDistance)) -
                                    config.TravelBraking * dt)
                                : SpeedForStoppingDistance(
                                    nodeDistance,
                                    config.TravelBraking)
                            : config.StationPassSpeed);
                }
            }

            // The snap window grows with the distance covered in one tick, so a fast cabin cannot
            // jump past the station between ticks. Coasting uses a tighter window and also
            // requires the speed to be within one tick of braking.
            double snapDistance = coastWhenNeutral
                ? Math.Min(config.StopSnapDistance, 0.01) +
                    Math.Max(0.0025, cabin.Speed * dt)
                : config.StopSnapDistance + Math.Max(0.05, cabin.Speed * dt);
            if (isActualStop && nodeDistance <= snapDistance &&
                (!coastWhenNeutral || cabin.Speed <= config.TravelBraking * dt + 1e-9))
            {
                // Docking puts the cabin exactly on the node's distance and stops it. It records a
                // full-strength stop for the settling sway, clears the stop request and sets the
                // dwell time.
                cabin.DistanceAlongRoute = path.CumulativeNodeDistances[nextStationIndex];
                cabin.Speed = 0;
                cabin.LastVisualStationStopTotalHours = totalHours;
                cabin.LastVisualStationStopDirectionValue = directionSign;
                cabin.LastVisualStopStrength = 1;
                cabin.LastDockedNodeId = node.NodeId;
                cabin.RequestedStopNodeIds.Remove(node.NodeId);
                cabin.DwellSecondsRemaining = isTerminalStation
                    ? config.TerminalStopSeconds
                    : config.RequestedStopSeconds;
                // At a terminal, the gear is set to neutral and the dwell is cleared, so the cabin
                // waits for a new direction instead of a timer.
                if (isTerminalStation)
                {
                    cabin.Direction = GondolaGearDirection.Neutral;
                    cabin.DwellSecondsRemaining = 0;
                }
                return new CabinSimulationStep(
                    oldDistance,
                    oldSpeed,
                    targetSpeed,
                    directionSign,
                    BroadcastStop: true);
            }
        }

        // Braking applies when the target is below the current speed and acceleration applies
        // otherwise. Approach then moves the speed by at most that rate times dt, without
        // overshooting the target.
        double maximumDelta = targetSpeed < cabin.Speed
            ? config.TravelBraking
            : config.TravelAcceleration;
        cabin.Speed = Approach(cabin.Speed, targetSpeed, maximumDelta * dt);
        // This applies the viking cap again after approaching the target, in case the speed was
        // already above it before this tick.
        if (cabin.Variant == "viking")
        {
            cabin.Speed = Math.Min(
                cabin.Speed,
                MaximumSpeed(config, cabin.Variant));
        }
        cabin.DistanceAlongRoute = Math.Clamp(
            cabin.DistanceAlongRoute + directionSign * cabin.Speed * dt,
            0,
            path.TotalLength);
        // A stop is reported only when the speed crosses down through 0.03 in this tick. It
        // records a weaker settling strength, 0.7, than docking at a station, which records 1.
        bool stopped = oldSpeed > 0.03 && cabin.Speed <= 0.03;
        if (stopped)
        {
            cabin.LastVisualStationStopTotalHours = totalHours;
            cabin.LastVisualStationStopDirectionValue = directionSign;
            cabin.LastVisualStopStrength = 0.7;
        }
        return new CabinSimulationStep(
            oldDistance,
            oldSpeed,
            targetSpeed,
            directionSign,
            stopped);
    }

    internal static bool TrySpawnImmediately(
        ICoreServerAPI api,
        GondolaCableCarConfig config,
        GondolaRouteManager manager,
        RouteRecord route)
    {
        if (!route.Cabin.Exists ||
            route.Validity != GondolaRouteValidity.Valid ||
            !manager.TryGetOrderedPath(route, out OrderedRoutePath? path) ||
            path is null)
        {
            return false;
        }

        // This clears any earlier spawn suspension and allows creating the entity. The method
        // succeeds only if an entity id ends up recorded.
        route.Cabin.SpawnSuspended = false;
        UpdateCabinEntity(api, manager, route, path, allowCreateIfMissing: true);
        return route.Cabin.Exists && route.Cabin.EntityId != 0;
    }

    internal static bool TryRestoreAfterWindowLoaded(
        ICoreServerAPI api,
        GondolaRouteManager manager,
        RouteRecord route,
        OrderedRoutePath path)
    {
        long originalId = route.Cabin.EntityId;
        // Creation is allowed only when no id has been recorded yet. A recorded id whose entity is
        // not loaded can still be re-adopted through the nearby search by route id. The method
        // reports success only when the id resolves to a loaded EntityGondolaCabin.
        UpdateCabinEntity(
            api,
            manager,
            route,
            path,
            allowCreateIfMissing: originalId == 0);
        return route.Cabin.EntityId != 0 &&
            api.World.GetEntityById(route.Cabin.EntityId) is EntityGondolaCabin;
    }

    private static void UpdateCabinEntity(
        ICoreServerAPI api,
        GondolaRouteManager manager,
        RouteRecord route,
        OrderedRoutePath path,
        bool allowCreateIfMissing)
    {
        try
        {
            // This has to be read before normalizing, so that a blank variant can later take the
            // variant of an adopted entity.
            var migrateBareLloydShell = string.IsNullOrWhiteSpace(route.Cabin.Variant);
            route.Cabin.Variant = GondolaConstants.NormalizeCabinVariant(route.Cabin.Variant);
            RoutePose pose = RouteTopology.PoseAtDistance(path, route.Cabin.DistanceAlongRoute);
            // The entity is placed 5.625 below the route pose, which matches
            // GondolaCabinVisualEffects.SuspensionPivotHeight.
            Vec3d cabinPosition = pose.Position.AddCopy(0, -5.625f, 0);
            var chunkPosition = new BlockPos(
                (int)Math.Floor(cabinPosition.X),
                (int)Math.Floor(cabinPosition.Y),
                (int)Math.Floor(cabinPosition.Z),
                path.OrderedNodes[0].Dimension);
            EntityGondolaCabin? cabin = route.Cabin.EntityId == 0
                ? null
                : api.World.GetEntityById(route.Cabin.EntityId) as EntityGondolaCabin;
            if (cabin is null)
            {
                // When the id is unset or does not resolve, the code adopts any cabin within 8
                // blocks whose RouteId matches ordinally, so a reload does not spawn a duplicate.
                cabin = api.World.GetEntitiesAround(
                        cabinPosition,
                        horRange: 8,
                        vertRange: 8,
                        candidate =>
                            candidate is EntityGondolaCabin owned &&
                            string.Equals(owned.RouteId, route.RouteId, StringComparison.Ordinal))
                    .OfType<EntityGondolaCabin>()
                    .FirstOrDefault();
                if (cabin is not null)
                {
                    if (migrateBareLloydShell)
                    {
                        route.Cabin.Variant = cabin.CabinVariant;
                    }
                    route.Cabin.EntityId = cabin.EntityId;
                    route.Cabin.SpawnError = string.Empty;
                }
            }

            // A new entity is created only when creation is allowed and the chunk at the target
            // block is loaded.
            if (cabin is null &&
                allowCreateIfMissing &&
                api.World.BlockAccessor.GetChunkAtBlockPos(chunkPosition) is not null)
            {
                EntityProperties? type = api.World.GetEntityType(
                    GondolaConstants.CabinEntityCodeFor(route.Cabin.Variant));
                object? created = type is null ? null : api.World.ClassRegistry.CreateEntity(type);
                if (created is EntityGondolaCabin newCabin)
                {
                    newCabin.RouteId = route.RouteId;
                    // This copies the route's construction materials into the new entity's watched
                    // attributes before it is spawned.
                    CabinBuildCodec.Apply(
                        route.Cabin.ConstructionMaterials,
                        newCabin.WatchedAttributes,
                        GondolaConstants.RecoveredCabinItemCode(route.Cabin.Variant).Path);
                    newCabin.Pos.SetPos(cabinPosition.X, cabinPosition.Y, cabinPosition.Z);
                    newCabin.Pos.Yaw = CabinYaw(pose.Yaw);
                    api.World.SpawnEntity(newCabin);
                    route.Cabin.EntityId = newCabin.EntityId;
                    route.Cabin.SpawnError = string.Empty;
                    api.Logger.Notification(
                        "[GondolaCableCar] Cabin entity {0} spawned successfully for route {1}.",
                        newCabin.EntityId,
                        route.RouteId);
                    cabin = newCabin;
                }
            }

            if (cabin is null)
            {
                return;
            }
            // Each sync applies the position, yaw, gear direction and PositionBeforeFalling from
            // the route pose, so the entity follows the simulation rather than its own physics.
            cabin.Pos.SetPos(cabinPosition.X, cabinPosition.Y, cabinPosition.Z);
            cabin.Pos.Yaw = CabinYaw(pose.Yaw);
            cabin.SetGearDirection(route.Cabin.Direction);
            cabin.PositionBeforeFalling?.Set(
                cabinPosition.X,
                cabinPosition.Y,
                cabinPosition.Z);
        }
        catch (Exception spawnException)
        {
            // Any exception leaves the cabin marked as not existing and spawn-suspended, with its
            // speed and gear reset and the base error message stored. The route is committed so
            // that this state is saved, and Tick then skips the cabin until the suspension is
            // cleared.
            route.Cabin.Exists = false;
            route.Cabin.EntityId = 0;
            route.Cabin.Speed = 0;
            route.Cabin.Direction = GondolaGearDirection.Neutral;
            route.Cabin.SpawnSuspended = true;
            route.Cabin.SpawnError = spawnException.GetBaseException().Message;
            api.Logger.Error(
                "[GondolaCableCar] Cabin spawn suspended for route {0} after one failed attempt: {1}",
                route.RouteId,
                spawnException);
            manager.CommitRouteMutation(route);
        }
    }

    /// <summary>
    /// Convert the route tangent into cabin body yaw: route heading plus a quarter turn.
    /// </summary>
    private static float CabinYaw(double routeYaw)
        => (float)GameMath.Mod(
            routeYaw + CabinShapeYawOffset,
            MathF.PI * 2);

    /// <summary>
    /// Find the next actual passenger station in the requested direction. Returns -1 for a neutral
    /// controller; when no further station exists, falls back to the terminal node in that direction.
    /// </summary>
    internal static int FindNextStationIndex(
        OrderedRoutePath path,
        double distance,
        int sign)
    {
        // The 0.001 tolerance keeps a cabin docked exactly on a station from selecting that
        // station again. Forward search starts at index 1 and backward search at Count-2, so the
        // fallback terminal is only reached by that fallback. With distances [0, 50, 120] and the
        // cabin at 50 going forward, the result is 2.
        if (sign > 0)
        {
            for (int index = 1; index < path.CumulativeNodeDistances.Count; index++)
            {
                if (path.OrderedNodes[index].Kind == GondolaNodeKind.Station &&
                    path.CumulativeNodeDistances[index] > distance + 0.001)
                {
                    return index;
                }
            }
            return path.CumulativeNodeDistances.Count - 1;
        }
        if (sign < 0)
        {
            for (int index = path.CumulativeNodeDistances.Count - 2; index >= 0; index--)
            {
                if (path.OrderedNodes[index].Kind == GondolaNodeKind.Station &&
                    path.CumulativeNodeDistances[index] < distance - 0.001)
                {
                    return index;
                }
            }
            return 0;
        }
        return -1;
    }

    /// <summary>
    /// Negative distances and braking values give a speed of zero instead of a NaN from the square
    /// root.
    /// </summary>
    private static double SpeedForStoppingDistance(double distance, double braking)
        => Math.Sqrt(Math.Max(0, 2 * braking * Math.Max(0, distance)));

    private static double Approach(double value, double target, double maximumDelta)
        => value < target
            ? Math.Min(target, value + maximumDelta)
            : Math.Max(target, value - maximumDelta);

    /// <summary>
    /// Tick uses this to feed the audio the old and new motion, and BroadcastStop to decide whether
    /// to broadcast the visual state.
    /// </summary>
    internal readonly record struct CabinSimulationStep(
        double OldDistance,
        double OldSpeed,
        double TargetSpeed,
        int Direction,
        bool BroadcastStop);
}
