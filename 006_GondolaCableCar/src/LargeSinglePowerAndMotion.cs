/*
 * This code moves a single large cabin along an ordered route. It sums mechanical drive power from
 * the route's terminal stations. It caches the route's path by route id and revision. It advances
 * cabin motion through the shared cabin simulation, using a config with capped speed and braking.
 * It also places the cabin house and its suspension height relative to the cable, and validates
 * protobuf checkpoints that record a route just before and just after a cabin is inserted. Path is
 * assigned only by Refresh, so callers go through Refresh (directly or through TryDirection or
 * Advance) before reading it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Config;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace GondolaCableCar;

internal static class LargeSinglePower
{
    /// <summary>
    /// Triples the configured contribution, so a config value of 10 gives 30.
    /// </summary>
    internal static double FullSpeed(GondolaCableCarConfig config) => config.DriveContributionForFullSpeed * 3d;
    internal static float DriveResistance(GondolaCableCarConfig config) =>
        (float)(config.ActiveStationResistance * 3f);

    /// <summary>
    /// Forwards one port reading to the cache, with torque derived from the tripled station
    /// resistance at the current speed, and returns the cache's answer.
    /// </summary>
    internal static bool Sample(StationPowerCache cache, string port,
        GondolaCableCarConfig config, bool connected, bool fullyLoaded,
        long network, float speed, bool driving, long now) =>
        cache.SampleDrivePort(port, connected, fullyLoaded, network, speed,
            SharedMechanicalDriveLoad.Torque(DriveResistance(config), speed), driving, now);

    internal static double Total(LargeSingleRouteRecord route, OrderedRoutePath path)
    {
        // Only stations that appear on the ordered path supply drive power (a large station is a
        // Terminal of the path; its entries are the path's Station stops).
        var stations = path.OrderedNodes.Where(n => n.Kind == GondolaNodeKind.Terminal)
            .Select(n => n.NodeId).ToHashSet(StringComparer.Ordinal);
        // Route nodes whose ids are not terminals on the path add nothing, even if they carry
        // ControlPower entries.
        return SharedMechanicalDriveLoad.Power(route.Nodes.Where(n => stations.Contains(n.Id))
            .SelectMany(n => n.ControlPower.Values));
    }
}

/// <summary>
/// Holds per-route drive state: a cached path keyed by route id and revision, and two private
/// config copies. geometryConfig is used for path building and driveConfig for motion.
/// </summary>
internal sealed class LargeSingleDrive
{
    internal const double Acceleration = 0.28;
    internal const double Braking = 0.38;
    private readonly GondolaCableCarConfig geometryConfig;
    private readonly GondolaCableCarConfig driveConfig;
    private LargeSinglePlanningMessage? geometry;

    internal LargeSingleDrive(GondolaCableCarConfig config)
    {
        // The JSON round trip, with fields included, yields a separate instance, so Normalize
        // changes the copy and not the caller's config.
        string json = JsonSerializer.Serialize(config, new JsonSerializerOptions { IncludeFields = true });
        geometryConfig = JsonSerializer.Deserialize<GondolaCableCarConfig>(
            json, new JsonSerializerOptions { IncludeFields = true })!;
        geometryConfig.Normalize();
        // Speed caps at 3, acceleration at 0.28 and braking at 0.38. With braking 0.38, the slow
        // radius is at least 9 / 0.76 + 2, which is about 13.84.
        driveConfig = new()
        {
            MaxTravelSpeed = Math.Min(3d, geometryConfig.MaxTravelSpeed),
            DriveContributionForFullSpeed = LargeSinglePower.FullSpeed(geometryConfig),
            MinimumDriveContribution = geometryConfig.MinimumDriveContribution,
            StationPassSpeed = Math.Min(geometryConfig.StationPassSpeed, 3d),
            TravelAcceleration = Math.Min(Acceleration, geometryConfig.TravelAcceleration),
            TravelBraking = Math.Min(Braking, geometryConfig.TravelBraking),
            IntermediateSlowRadius = Math.Max(geometryConfig.IntermediateSlowRadius,
                9d / (2d * Math.Min(Braking, geometryConfig.TravelBraking)) + 2d),
            StopSnapDistance = geometryConfig.StopSnapDistance,
            RequestedStopSeconds = geometryConfig.RequestedStopSeconds,
            TerminalStopSeconds = geometryConfig.TerminalStopSeconds
        };
    }

    /// <summary>
    /// With DirectionValue 1 and HouseFacingReversed false this returns -1. A reversed house keeps
    /// the sign.
    /// </summary>
    internal static int ControlDirection(LargeSingleRouteRecord route) =>
        route.Cabin.DirectionValue * (route.HouseFacingReversed ? 1 : -1);

    /// <summary>
    /// Applies the same sign factor as ControlDirection, so feeding ControlDirection's result back
    /// in restores the cabin's own direction.
    /// </summary>
    internal static GondolaGearDirection RouteDirection(LargeSingleRouteRecord route,
        int cabinDirection) =>
        (GondolaGearDirection)(cabinDirection * (route.HouseFacingReversed ? 1 : -1));

    internal static int MotionDirection(LargeSingleRouteRecord route)
    {
        // A neutral cabin that still has speed reports its last non-neutral direction. Only a
        // neutral, stopped cabin yields 0.
        if (route.Cabin.DirectionValue != 0) return route.Cabin.DirectionValue;
        return route.Cabin.Speed > 0
            ? (int)route.Cabin.LastNonNeutralDirection
            : 0;
    }

    /// <summary>
    /// routeId and revision together form the cache key checked by Refresh.
    /// </summary>
    private string routeId = string.Empty;
    private long revision = -1;
    /// <summary>
    /// Ids of nodes that had a broken roller part at the last Refresh. A change in this set forces
    /// a path rebuild.
    /// </summary>
    private HashSet<string> broken = new(StringComparer.Ordinal);
    internal OrderedRoutePath? Path { get; private set; }
    internal LargeSinglePathFailure Failure { get; private set; }
    internal string Reason { get; private set; } = string.Empty;
    /// <summary>
    /// Counts actual TryPath calls, not Refresh calls.
    /// </summary>
    internal long PathBuilds { get; private set; }

    internal bool Refresh(LargeSingleRouteRecord route)
    {
        // The same id and revision return the earlier outcome without revalidating anything.
        if (routeId == route.Id && revision == route.Revision) return Path is not null;
        // Invalid data is cached under its key, so repeated calls for this revision return false
        // at once.
        if (!LargeSingleTopology.ValidRecord(route))
        {
            routeId = route.Id;
            revision = route.Revision;
            geometry = null;
            Path = null;
            Failure = LargeSinglePathFailure.InvalidData;
            Reason = "Invalid Huge route data.";
            return false;
        }
        // Only the id, hinted nodes and cloned cables go into this message. Comparing it with the
        // last one lets a revision that changed no geometry skip a path rebuild.
        LargeSinglePlanningMessage message = new()
        {
            Routes = new List<LargeSingleRouteRecord>
            {
                new()
                {
                    Id = route.Id,
                    Nodes = route.Nodes.Select(LargeSinglePlanning.Hint).ToList(),
                    Cables = route.Cables.Select(c => c.DeepClone()).ToList()
                }
            }
        };
        // A null RollerWear counts as not broken, because the comparison requires true.
        HashSet<string> requested = route.Nodes
            .Where(n => n.RollerWear?.Parts.Values.Any(p => p.IsBroken) == true)
            .Select(n => n.Id)
            .ToHashSet(StringComparer.Ordinal);
        // This is false on the first call, since geometry is still null.
        bool sameDropouts = routeId == route.Id && geometry?.SameGeometry(message) == true
            && broken.SetEquals(requested);
        // The key is stored before the early return, so the next call with this revision takes the
        // fast path.
        routeId = route.Id;
        revision = route.Revision;
        geometry = message;
        broken = requested;
        if (sameDropouts) return Path is not null;
        PathBuilds++;
        // Paths are built from the normalized geometry config, not the capped drive config.
        bool ok = LargeSingleTopology.TryPath(route, geometryConfig, out OrderedRoutePath? path,
            out LargeSinglePathFailure failure, out string reason);
        Path = path;
        Failure = failure;
        Reason = reason;
        return ok;
    }

    internal bool TryDirection(LargeSingleRouteRecord route, GondolaGearDirection direction,
        LargeHouseUseState? use = null)
    {
        // Undefined enum values, a missing cabin or invalid data are refused before any state
        // changes.
        if (!Enum.IsDefined(typeof(GondolaGearDirection), direction) || !route.Cabin.Exists ||
            !LargeSingleTopology.ValidRecord(route))
            return false;
        // A moving cabin cannot be reversed. Neutral, or the same direction, is still accepted.
        if (direction != GondolaGearDirection.Neutral && route.Cabin.Speed > 0d
            && route.Cabin.Direction != direction)
            return false;
        if (direction != GondolaGearDirection.Neutral)
        {
            // The start reservation is tried last, so it is reached only when every other check
            // has passed. A null use state does not block.
            if (!Refresh(route) || route.Cabin.SpawnSuspended || route.Cabin.MotionPaused ||
                use?.TryReserveStart() == false) return false;
        }
        route.Cabin.Direction = direction;
        if (direction != GondolaGearDirection.Neutral) route.Cabin.LastNonNeutralDirection = direction;
        else if (route.Cabin.Speed == 0d) use?.ConfirmStopped();
        return true;
    }

    internal GondolaCabinSimulation.CabinSimulationStep? Advance(LargeSingleRouteRecord route,
        float seconds, double totalHours, LargeHouseUseState? use = null)
    {
        // Bad timing input returns null and leaves speed untouched.
        if (!float.IsFinite(seconds) || seconds <= 0f || !double.IsFinite(totalHours) ||
            totalHours < 0d) return null;
        // Any blocking state halts the cabin at once instead of braking it.
        if (!Refresh(route) || !route.Cabin.Exists || route.Cabin.SpawnSuspended ||
            route.Cabin.MotionPaused)
        {
            route.Cabin.Speed = 0d;
            return null;
        }
        // Only the "passenger" variant is accepted. Any other variant throws.
        if (route.Cabin.Variant != "passenger")
            throw new InvalidOperationException("Large routes do not carry a Medium cabin variant.");
        if (route.Cabin.Direction != GondolaGearDirection.Neutral)
            route.Cabin.LastNonNeutralDirection = route.Cabin.Direction;
        // Drive power is summed afresh each step from the nodes' current ControlPower.
        var step = GondolaCabinSimulation.Advance(route.Cabin, Path!, driveConfig,
            LargeSinglePower.Total(route, Path!), seconds, totalHours);
        if (route.Cabin.Speed == 0d && route.Cabin.Direction == GondolaGearDirection.Neutral)
            use?.ConfirmStopped();
        return step;
    }

    internal static (Vec3d Position, float Yaw) HousePose(OrderedRoutePath path, double distance)
    {
        if (!double.IsFinite(distance)) throw new ArgumentOutOfRangeException(nameof(distance));
        // Yaw is atan2 of the tangent's Z over its X, so a tangent along +X gives yaw 0.
        RoutePose pose = RouteTopology.PoseAtDistance(path, distance);
        return (pose.Position.AddCopy(0d, -CableDatum(path), 0d), (float)Math.Atan2(pose.Tangent.Z, pose.Tangent.X));
    }

    /// <summary>
    /// Returns 11.75 only when every Station stop's anchor is at least about 9 above its Y. A path
    /// with no Station stops also gets 11.75, because All holds over an empty set.
    /// </summary>
    internal static double CableDatum(OrderedRoutePath path) =>
        path.OrderedNodes.Where(n => n.Kind == GondolaNodeKind.Station)
            .All(n => n.CableAnchorY - n.Y >= 8.99999)
            ? 11.75 : 10.75;
    internal static double InsertionDatum(RouteNodeRecord station) =>
        station.CableAnchorY - station.Y >= 8.99999
            ? 11.75 : 10.75;

    /// <summary>
    /// Raises CabinSuspensionDatum from 10.75 to 11.75 only for an unoccupied, existing cabin that
    /// is stopped with no StoppedLocation, is not spawn-suspended, currently reads 10.75, and
    /// passes RaisedSuspensionAllowed.
    /// </summary>
    internal static bool UpgradeSuspension(LargeSingleRouteRecord route,
        OrderedRoutePath path, bool occupied)
    {
        if (occupied || !route.Cabin.Exists || route.Cabin.Speed != 0d ||
            route.Cabin.StoppedLocation is not null || route.Cabin.SpawnSuspended ||
            route.SuspensionDatum != 10.75 || !RaisedSuspensionAllowed(route, path))
            return false;
        route.CabinSuspensionDatum = 11.75;
        return true;
    }

    private static bool RaisedSuspensionAllowed(LargeSingleRouteRecord route,
        OrderedRoutePath path)
    {
        // A path that already uses the raised datum allows it outright. Otherwise the station
        // where the cabin sits decides.
        if (CableDatum(path) == 11.75) return true;
        for (int i = 0; i < path.OrderedNodes.Count; i++)
        {
            RouteNodeRecord station = path.OrderedNodes[i];
            // The cabin must be within 1e-5 of its last docked station's cumulative distance. A
            // match returns that station's own datum test.
            if (station is not null && station.Kind == GondolaNodeKind.Station &&
                station.NodeId == route.Cabin.LastDockedNodeId &&
                Math.Abs(path.CumulativeNodeDistances[i] - route.Cabin.DistanceAlongRoute) < 1e-5)
                return InsertionDatum(station) == 11.75;
        }
        return false;
    }

    internal static (Vec3d Position, float Yaw) HousePose(LargeSingleRouteRecord route,
        OrderedRoutePath path, double distance)
    {
        // The net vertical offset is minus SuspensionDatum. With a path datum of 11.75 and a
        // suspension of 10.75: -11.75 + 1.0 = -10.75.
        var raw = HousePose(path, distance);
        return (raw.Position.AddCopy(0d, CableDatum(path) - route.SuspensionDatum, 0d),
            route.HouseFacingReversed ? (float)(raw.Yaw + Math.PI) : raw.Yaw);
    }
}

/// <summary>
/// A protobuf record of one cabin insertion: the route before and after, the new cabin entity, the
/// world and operation ids, and the player uid. Key joins Prefix and OperationId.
/// </summary>
[ProtoContract]
internal sealed class LargeSingleInsertionCheckpoint
{
    internal const string Prefix = "gondolacablecar:large-single-insertion-";
    [ProtoMember(1), System.ComponentModel.DefaultValue(1)]
    public int Schema { get; set; } = 1;
    [ProtoMember(2)] public string WorldId { get; set; } = "";
    [ProtoMember(3)] public string OperationId { get; set; } = "";
    [ProtoMember(4)] public string PlayerUid { get; set; } = "";
    [ProtoMember(5)] public LargeSingleRouteRecord Before { get; set; } = new();
    [ProtoMember(6)] public LargeSingleRouteRecord After { get; set; } = new();
    [ProtoMember(7)] public NativeTransportEntity NewCabin { get; set; } = new();
    [ProtoMember(8)] public bool Creative { get; set; }
    [ProtoMember(9), System.ComponentModel.DefaultValue(1)]
    public long TransportGeneration { get; set; } = 1L;
    internal string Key => Prefix + OperationId;
    internal byte[] Encode()
    {
        byte[] bytes = SerializerUtil.Serialize(this);
        // Decoding its own bytes makes Encode throw instead of returning a checkpoint that Decode
        // would reject.
        Decode(Key, bytes, WorldId);
        return bytes;
    }
    internal static LargeSingleInsertionCheckpoint Decode(string key, byte[] bytes, string world)
    {
        // Accepts between 1 byte and 80 MiB.
        if (bytes is null || bytes.Length == 0 || bytes.Length > 80L * 1024 * 1024)
            throw new InvalidDataException("Invalid Large insertion receipt size.");
        var c = SerializerUtil.Deserialize<LargeSingleInsertionCheckpoint>(bytes);
        // OperationId must parse as a GUID in "N" form, which is 32 hex digits with no dashes. The
        // key, world and a non-blank player uid of at most 128 characters must also match.
        if (c is null || c.Schema != 1 || string.IsNullOrWhiteSpace(world) || c.WorldId != world ||
            !Guid.TryParseExact(c.OperationId, "N", out _) || c.Key != key ||
            string.IsNullOrWhiteSpace(c.PlayerUid) || c.PlayerUid.Length > 128 ||
            c.TransportGeneration <= 0 ||
            !LargeSingleTopology.ValidRecord(c.Before) || !LargeSingleTopology.ValidRecord(c.After) ||
            c.NewCabin is null)
            throw new InvalidDataException("Invalid Large insertion owner or payer.");
        // After's revision must be exactly Before's plus one. The MaxValue - 1 guard keeps that
        // addition from overflowing.
        if (c.Before.Cabin.Exists || c.Before.Cabin.EntityId != 0 ||
            c.Before.Cabin.Speed != 0d || c.Before.Cabin.DirectionValue != 0 ||
            c.Before.Revision >= long.MaxValue - 1 ||
            c.After.Revision != c.Before.Revision + 1 || c.Before.Id != c.After.Id ||
            !c.After.Cabin.Exists || c.After.Cabin.EntityId <= 0 || c.After.Cabin.Speed != 0d ||
            c.After.Cabin.DirectionValue != 0 || c.After.Cabin.MotionPaused ||
            c.After.Cabin.SpawnSuspended || c.NewCabin.EntityId != c.After.Cabin.EntityId ||
            c.NewCabin.ClassName != "EntityLargeGondolaCabin" ||
            c.NewCabin.Code is not ("gondolacablecar:large-house-probe" or
                "gondolacablecar:cabin-large") || c.NewCabin.SeatId != "" ||
            c.NewCabin.Data is null || c.NewCabin.Data.Length == 0 ||
            !c.After.Nodes.Any(n => n.Id == c.After.Cabin.LastDockedNodeId &&
                n.Kind == LargeSingleStructureKind.RoofedStation))
            throw new InvalidDataException("Insertion is not one stationary Large house at a station.");
        // Before's cabin-related fields are copied onto a copy of After. A byte-equal
        // serialization then proves that nothing but the revision, cabin identity, cabin, facing
        // and suspension datum changed.
        var expected = c.After.Copy();
        expected.Revision = c.Before.Revision;
        expected.CabinIdentity = c.Before.CabinIdentity;
        expected.Cabin = c.Before.Cabin.DeepClone();
        expected.HouseFacingReversed = c.Before.HouseFacingReversed;
        expected.CabinSuspensionDatum = c.Before.CabinSuspensionDatum;
        if (!SerializerUtil.Serialize(expected).AsSpan()
            .SequenceEqual(SerializerUtil.Serialize(c.Before)))
            throw new InvalidDataException("Insertion changed unrelated Large geometry, power, controls or motion.");
        LargeSingleTransportIdentity.Validate(c.Snapshot(), c.After);
        return c;
    }
    /// <summary>
    /// Lets a replay see that the current route already holds this insertion's cabin identity and
    /// entity at a revision no older than After.
    /// </summary>
    internal bool AlreadyApplied(LargeSingleRouteRecord current) =>
        current.Id == After.Id && current.Revision >= After.Revision &&
        current.Cabin.Exists && current.CabinIdentity == After.CabinIdentity &&
        current.Cabin.EntityId == NewCabin.EntityId;
    /// <summary>
    /// Applies only when the current route serializes byte for byte like Before.
    /// </summary>
    internal bool CanApply(LargeSingleRouteRecord current) =>
        SerializerUtil.Serialize(current).AsSpan().SequenceEqual(SerializerUtil.Serialize(Before));
    /// <summary>
    /// The dimension is taken from the first node of After.
    /// </summary>
    private VirtualCabinSnapshot Snapshot() => new()
    {
        TransportId = OperationId, Generation = TransportGeneration,
        Dimension = After.Nodes[0].Dimension,
        Entities = { ProtoBuf.Serializer.DeepClone(NewCabin) }
    };
    /// <summary>
    /// Passes a new ledger through prepare and finish detach with no-op callbacks, then exports it
    /// alongside a copy of After.
    /// </summary>
    internal byte[] DormantCheckpoint()
    {
        var ledger = new VirtualTransportLedger();
        VirtualTransportToken token = ledger.PrepareDetach(Snapshot(), _ => { });
        ledger.FinishDetach(token, _ => { });
        return new VirtualTransportCheckpoint
        {
            WorldId = WorldId,
            CommitId = OperationId,
            HouseRoute = After.Copy(),
            Ledger = ledger.Export()
        }.Encode();
    }
}

internal static class LargeSingleInsertionFacing
{
    /// <summary>
    /// Heading must be 0, 2, 4 or 6. The result is true when the view side and the outbound path
    /// direction point opposite ways along the rotated axis. For example, with the axis along +Z, a
    /// yaw of π/2 gives outbound -1. A view with positive Z gives side 1, and the product -1 means
    /// reversed.
    /// </summary>
    internal static bool Reversed(LargeSingleNode station, float pathYaw, Vec3f view)
    {
        if (station.Kind != LargeSingleStructureKind.RoofedStation ||
            station.Heading is not (0 or 2 or 4 or 6) || !float.IsFinite(pathYaw) ||
            !double.IsFinite(view.X) || !double.IsFinite(view.Z))
            throw new ArgumentException("Invalid Huge cabin insertion direction.");
        CollisionCell axis = LargeSingleSiteGeometry.Rotate(new CollisionCell(0, 0, 1), station.Heading);
        // A view nearly perpendicular to the axis counts as side 1.
        int side = view.X * axis.X + view.Z * axis.Z < -1e-6 ? -1 : 1;
        double outbound = -Math.Cos(pathYaw) * axis.X - Math.Sin(pathYaw) * axis.Z;
        return outbound * side < 0d;
    }
}

internal static class LargeSingleLiftingRules
{
    /// <summary>
    /// Measures the distance from the eye to a box spanning ±6.5 in X, ±3.5 in Z and 0 to 8 in Y,
    /// then compares squared values. For example, an eye at (8.5, 4, 0) is 2 away, so it is within
    /// a reach of 2.
    /// </summary>
    internal static bool WithinReach(Vec3d eye, double reach)
    {
        if (!double.IsFinite(reach) || reach <= 0d || !double.IsFinite(eye.X) ||
            !double.IsFinite(eye.Y) || !double.IsFinite(eye.Z)) return false;
        double across = Math.Max(0d, Math.Abs(eye.X) - 6.5d);
        double along = Math.Max(0d, Math.Abs(eye.Z) - 3.5d);
        double vertical = Math.Max(0d, Math.Max(-eye.Y, eye.Y - 8d));
        return across * across + vertical * vertical + along * along <= reach * reach;
    }
}
