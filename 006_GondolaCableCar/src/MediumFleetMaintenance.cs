/*
 * Runs server-side maintenance jobs on medium cable loops: lifting a single cabin back to a player
 * as an item, and trimming and re-spacing a fleet from a station. BeginLift and
 * BeginRedistribution check the request up front, then Start holds a maintenance lease from the
 * virtual travel session and queues one job per circuit. A 100 ms tick listener advances each job
 * through repeated checks, through dormant returns of cabins that each remove one cabin from the
 * store, and finally through writing an evenly spaced layout. Every store write is guarded by the
 * circuit revision. A job that fails mid-return stays blocked, keeping its lease, until Dispose.
 */
namespace GondolaCableCar;

using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

internal sealed class MediumFleetMaintenance : IDisposable {
    private readonly ICoreServerAPI api;
    private readonly MediumCircuitStore store;
    private readonly GondolaCableCarConfig config;
    /// <summary>
    /// Stays null until UseVirtualTravel is called, and both Begin methods do nothing while it is
    /// null.
    /// </summary>
    private VirtualTransportServerSession? travel;
    /// <summary>
    /// A value of 0 means no tick listener is registered.
    /// </summary>
    private long listener;
    /// <summary>
    /// At most one job per circuit id; Start refuses a second one.
    /// </summary>
    private readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>(
            StringComparer.Ordinal);
    internal MediumFleetMaintenance(
            ICoreServerAPI api, MediumCircuitStore store,
            GondolaCableCarConfig config) {
        this.api = api;
        this.store = store;
        this.config = config;
    }
    internal void UseVirtualTravel(VirtualTransportServerSession session) =>
            travel = session;
    /// <summary>
    /// A cabin whose native entity is not loaded counts as unoccupied. Otherwise it is occupied
    /// when any online player's entity is riding it.
    /// </summary>
    private bool Occupied(MediumLoopCabinRecord cabin) =>
            api.World.GetEntityById(cabin.EntityId) is Entity native &&
            VirtualTransportOccupancy.HasPlayers(native,
                api.World.AllOnlinePlayers.Select(p => p.Entity));

    /// <summary>
    /// The player must be in the same dimension as the position and be allowed to build or break
    /// there under land claims.
    /// </summary>
    private bool Access(IServerPlayer player, BlockPos pos) =>
            player.Entity.Pos.Dimension == pos.dimension &&
            api.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak);

    /// <summary>
    /// Prefixes the key with the mod's language domain and localizes it for the player.
    /// </summary>
    private static void Deny(IServerPlayer player, string key) =>
            player.SendIngameError("medium-lifting", Lang.GetL(
                    player.LanguageCode, "gondolacablecar:" + key));

    /// <summary>
    /// Each failed check either returns silently, when the session is missing, the store is
    /// read-only, the cabin is dead or the held item is not the lifting tool, or sends the player a
    /// localized reason. Only when every check passes is a job queued.
    /// </summary>
    internal void BeginLift(
            IServerPlayer player, EntityGondolaCabin cabin) {
        if (travel == null || !store.Writable || !cabin.Alive ||
                player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible
                is not ItemGondolaLiftingTool)
            return;
        // The circuit is found through the cabin's watched attribute, and membership is confirmed
        // by entity id and by MediumCabinBinding.
        string? id = cabin.WatchedAttributes.GetString(
                "mediumCircuitId", null);
        MediumCircuitRecord? circuit = store.Find(id);
        MediumLoopCabinRecord? member = circuit?.Cabins.SingleOrDefault(
                c => c.EntityId == cabin.EntityId);
        if (circuit == null || member == null ||
                MediumCabinBinding.Resolve(cabin.WatchedAttributes,
                    cabin.EntityId, circuit) == null) {
            Deny(player, "lifting-unavailable");
            return;
        }
        if (!CabinLiftingContents.Empty(cabin)) {
            Deny(player, "lifting-modules");
            return;
        }
        if (!GondolaLiftingRules.Stationary(circuit.Speed)) {
            Deny(player, "lifting-stop");
            return;
        }
        if (!MediumCircuitTopology.TryBuild(circuit, out SmallCircuitPath? path,
                out string? topologyFault, config) || path == null) {
            Deny(player, "lifting-unavailable");
            return;
        }
        // Where the cabin sits along the path, which decides which segment it is on.
        double cabinPosition = SmallCircuitRules.Wrap(circuit.Progress +
                member.Offset, path.Length);
        SmallOrderedSegment segment = path.At(cabinPosition);
        MediumLoopStructureRecord? node = circuit.Structures.SingleOrDefault(
                s => s.Id == segment.Segment.A.StructureId);
        // The cabin must be on an internal segment that starts and ends at the same station
        // structure, within 1.25 of that segment's midpoint. On a segment starting at 40 with
        // length 6, positions 41.75 to 44.25 pass.
        if (!segment.Segment.Internal || segment.Segment.A.StructureId !=
                segment.Segment.B.StructureId || node == null ||
                !MediumLoopGeometry.IsStation(node.Kind) ||
                Math.Abs(cabinPosition - segment.Start - segment.Segment.Length /
                2) > 1.25) {
            Deny(player, "lifting-station");
            return;
        }
        BlockPos station = new BlockPos(node.X, node.Y, node.Z, node.Dimension);
        Vec3d local = GondolaCabinPlatformPhysics.ToLocalPoint(
            cabin.Pos.XYZ, cabin.Pos.Yaw,
            player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos));
        // Claim access is needed at both the station and the cabin's block, and the player's eye
        // must be within picking range of the cabin in its local frame.
        if (!Access(player, station) || !Access(player, cabin.Pos.AsBlockPos) ||
            !GondolaLiftingRules.WithinReach(
                        local, cabin.CabinVariant, player.WorldData.PickingRange))
        {
            Deny(player, "lifting-access");
            return;
        }
        // Any rider on the whole circuit blocks the lift, as does any seat on this cabin that has
        // a passenger or one pending initialization.
        if (circuit.Cabins.Any(Occupied) || (cabin.GetBehavior<EntityBehaviorSeatable>()
                ?.Seats?.Any(s => s.Passenger != null ||
                    s.PassengerEntityIdForInit != 0) ?? false))
        {
            Deny(player, "lifting-occupied");
            return;
        }
        if (api.World.GetItem(GondolaConstants.RecoveredCabinItemCode(
                cabin.CabinVariant)) == null) {
            Deny(player, "lifting-unavailable");
            return;
        }
        // Reserves where the recovered cabin item will go; the failure key is already fully
        // qualified, so Deny is not used.
        if (!CabinPickupDelivery.TryPrepare(player,
                GondolaConstants.RecoveredCabinItemCode(cabin.CabinVariant).Path,
                out CabinPickupRequest? pickup, out string? key))
        {
            player.SendIngameError("medium-lifting", Lang.GetL(
                    player.LanguageCode, key!));
            return;
        }
        // The boarding point is the station segment's midpoint, and the target is this cabin's
        // entity id.
        Start(player, circuit, path, station, segment.Start + segment.Segment.Length
                / 2, cabin.EntityId, 0, pickup: pickup);
    }

    /// <summary>
    /// Returns false when the request cannot apply here: no session, read-only store, no claim
    /// access, no path, or no station at this position. Returns true once it has handled the
    /// request, either by reporting a layout error or by starting or skipping a job.
    /// </summary>
    internal bool BeginRedistribution(
            IServerPlayer player, MediumCircuitRecord circuit,
            BlockPos station) {
        if (travel == null || !store.Writable || !Access(player, station) ||
                !MediumCircuitTopology.TryBuild(circuit,
                    out SmallCircuitPath? path, out string? fault, config) ||
                path == null)
            return false;
        MediumLoopStructureRecord? node = circuit.Structures.SingleOrDefault(
                s => s.X == station.X && s.Y == station.Y &&
                     s.Z == station.Z && s.Dimension == station.dimension &&
                     MediumLoopGeometry.IsStation(s.Kind));
        if (node == null) return false;
        // A default struct from FirstOrDefault leaves Segment null, which means the station has no
        // internal segment of its own.
        SmallOrderedSegment start = path.Segments.FirstOrDefault(s =>
                s.Segment.Internal && s.Segment.A.StructureId == node.Id &&
                s.Segment.B.StructureId == node.Id);
        if (start.Segment == null) return false;
        double boarding = start.Start + start.Segment.Length / 2;
        // A trial layout run so the player sees TryPrepare's reason now instead of the job failing
        // later.
        if (!MediumFleetLayout.TryPrepare(circuit, path, boarding, null,
                Occupied, out _, out string? reason))
        {
            player.SendIngameError("medium-layout", reason!);
            return true;
        }
        // With no recorded direction, the path's right-hand direction is used; otherwise the sign
        // of the last direction is reversed.
        int direction = circuit.LastNonNeutralDirection == 0 ?
                path.RightHandDirection :
                circuit.LastNonNeutralDirection > 0 ? -1 : 1;
        Start(player, circuit, path, station, boarding, 0, trimExcess: true,
                direction: direction);
        return true;
    }

    private void Start(
            IServerPlayer player, MediumCircuitRecord circuit,
            SmallCircuitPath path, BlockPos station, double boarding,
            long target, int direction = 0, bool trimExcess = false,
            CabinPickupRequest? pickup = null) {
        // Returns without doing anything when a job already exists for the circuit or its route is
        // interaction-locked.
        if (jobs.ContainsKey(circuit.CircuitId) ||
            VirtualTransportInteractionLocks.IsRouteLocked(
                    api.World, false, circuit.CircuitId))
            return;
        IDisposable lease = travel!.BeginMediumMaintenance(circuit.CircuitId);
        // Creative delivery applies only when there is no pickup request and the player is in
        // creative mode. Returned cabins are sent to a point half a block above the player's feet.
        jobs.Add(circuit.CircuitId, new Job {
            Circuit = circuit.CircuitId,
            Revision = circuit.Revision,
            Path = path,
            Boarding = boarding,
            Player = player,
            Station = station.Copy(),
            Target = target,
            Direction = direction,
            Lease = lease,
            Started = api.World.ElapsedMilliseconds,
            TrimExcess = trimExcess,
            Creative = pickup == null && player.WorldData.CurrentGameMode ==
                    EnumGameMode.Creative,
            Destination = new NativeTransportDestination(
                new Vec3d(player.Entity.Pos.X,
                    player.Entity.Pos.Y + .5, player.Entity.Pos.Z),
                0, player.Entity.Pos.Dimension, pickup)
        });
        // The first job starts the shared listener; Tick stops it once every remaining job is
        // blocked.
        if (listener == 0)
            listener = api.Event.RegisterGameTickListener(Tick, 100);
    }

    /// <summary>
    /// Each tick re-reads the circuit from the store and advances each unblocked job by at most one
    /// step.
    /// </summary>
    private void Tick(float dt) {
        // Iterates over a copy because Finish removes jobs from the dictionary during the loop.
        foreach (Job job in jobs.Values.ToArray()) {
            if (job.Blocked) continue;
            try {
                MediumCircuitRecord current = store.Find(job.Circuit) ??
                        throw new InvalidOperationException(
                        "Medium maintenance owner disappeared.");
                // While a return is pending, the job waits. Once it completes, the cabin must be
                // gone and the revision must have risen by exactly one, and that revision becomes
                // the new expected one. A job that is returning with no target skips both
                // branches, so the abort checks below are no longer applied after the first
                // return.
                if (job.Returning && job.Target != 0) {
                    if (travel!.ReturnStillPending(job.Target)) continue;
                    if (current.Cabins.Any(c => c.EntityId == job.Target))
                        throw new InvalidOperationException(
                                "Return receipt did not remove its owner.");
                    if (current.Revision != job.Revision + 1) throw new
                            InvalidOperationException(
                                "Circuit changed during the confirmed return; defer redistribution.");
                    job.Target = 0;
                    job.Revision = current.Revision;
                } else if (!job.Returning) {
                    // Before any return starts, a changed revision, motion, a job older than 60
                    // seconds, the player going offline or losing access, a rider, or a lift that
                    // can no longer continue ends the job quietly.
                    if (current.Revision != job.Revision ||
                        !GondolaLiftingRules.Stationary(current.Speed) ||
                        api.World.ElapsedMilliseconds - job.Started > 60_000 ||
                        !api.World.AllOnlinePlayers.Any(p =>
                                p.PlayerUID == job.Player.PlayerUID) ||
                        !Access(job.Player, job.Station) ||
                        current.Cabins.Any(Occupied) ||
                        (job.Target != 0 && !job.TrimExcess &&
                        !CanContinueLift(job, current)))
                    {
                        Finish(job);
                        continue;
                    }
                }
                // Checked again on every path because the returning branch does not check these
                // conditions.
                if (current.Revision != job.Revision ||
                    !GondolaLiftingRules.Stationary(current.Speed) ||
                    current.Cabins.Any(Occupied))
                    throw new InvalidOperationException(
                        "Circuit changed during Medium maintenance.");
                // Waits and retries on later ticks until the session reports the fleet as dormant.
                if (!travel!.PrepareDormantMediumFleet(current, job.Path)) continue;
                // When trimming, the next excess cabin is chosen only after the previous return
                // has been confirmed, so each excess cabin is removed on its own tick.
                if (job.Target == 0 && job.TrimExcess) job.Target =
                    MediumFleetLayout.NextExcessEntity(
                        current, job.Path, job.Boarding, Occupied);
                // Returning is also set when the session already accepted the return before
                // BeginDormantReturn threw, so the catch block treats the job as blocked instead
                // of finishing it.
                if (job.Target != 0) {
                    try {
                        travel.BeginDormantReturn(job.Target,
                                job.Destination, job.Creative);
                        job.Returning = true;
                    } finally { job.Returning |=
                            travel.ReturnWasAccepted(job.Target); }
                    continue;
                }
                // Computes the final layout, with no new cabin, from the record as it is now.
                if (!MediumFleetLayout.TryPrepare(current, job.Path,
                        job.Boarding, null, Occupied, out MediumFleetLayout? layout,
                        out string? reason)) throw new InvalidOperationException(
                        reason);
                MediumCircuitRecord prepared = MediumDormantFleetLayout.Prepare(
                        current, job.Path, layout!, job.Direction);
                // Motion was paused while the job ran and is re-enabled in the record that gets
                // written.
                prepared.MotionPaused = false;
                // The replacement only succeeds if the stored revision still matches the one that
                // was just checked.
                if (!store.TryReplace(new Dictionary<string, long> {
                        [current.CircuitId] = current.Revision
                    }, [prepared], out reason)) throw new
                        InvalidOperationException(reason);
                travel.RefreshMediumOwners(store.RuntimeRecord(
                        job.Circuit)!, job.Path);
                Finish(job);
            } catch (Exception ex) {
                api.Logger.Error("[GondolaCableCar] Medium maintenance retained " +
                        "native fleet: {0}", ex);
                // A failure after a return was accepted keeps the job and its lease but skips it
                // from then on. Any other failure reports to the player and releases the job.
                if (job.Returning) {
                    job.Blocked = true;
                    job.Player.SendIngameError("medium-maintenance",
                        "Cabin return needs recovery after world reload. Check the server log.");
                } else {
                    job.Player.SendIngameError("medium-maintenance",
                        "The cabin operation could not be completed. No cabin contents were discarded.");
                    Finish(job);
                }
            }
        }
        // Also true when no jobs remain, so the listener stops whenever nothing can make progress.
        if (listener != 0 && jobs.Values.All(j => j.Blocked)) {
            api.Event.UnregisterGameTickListener(listener);
            listener = 0;
        }
    }
    /// <summary>
    /// The player must still have a free backpack, hold the lifting tool, and be able to reach the
    /// target cabin's current pose from the path and have claim access to the block under it. The
    /// cabin must also still be on the circuit and have no contents.
    /// </summary>
    private bool CanContinueLift(Job job, MediumCircuitRecord current) {
        if (CabinPickupDelivery.FreeBackpack(job.Player) == null)
            return false;
        if (job.Player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is
                not ItemGondolaLiftingTool)
            return false;
        MediumLoopCabinRecord? member = current.Cabins.SingleOrDefault(
                c => c.EntityId == job.Target);
        if (member == null) return false;
        // Contents are checked only when the native cabin is loaded, and this is the only abort
        // that sends a message.
        if (api.World.GetEntityById(job.Target) is EntityGondolaCabin nativeCabin &&
                !CabinLiftingContents.Empty(nativeCabin)) {
            job.Player.SendIngameError("medium-lifting", Lang.GetL(
                    job.Player.LanguageCode, "gondolacablecar:lifting-modules"));
            return false;
        }
        (Vec3d point, float yaw) = MediumCabinBinding.Pose(job.Path,
                current.Progress + member.Offset);
        // The block is taken in the station's dimension by flooring the pose point.
        return GondolaLiftingRules.WithinReach(
                    GondolaCabinPlatformPhysics.ToLocalPoint(point, yaw,
                        job.Player.Entity.Pos.XYZ.AddCopy(
                            job.Player.Entity.LocalEyePos)), member.Variant,
                    job.Player.WorldData.PickingRange) &&
                Access(job.Player, new BlockPos((int)Math.Floor(point.X),
                    (int)Math.Floor(point.Y), (int)Math.Floor(point.Z),
                    job.Station.dimension));
    }
    /// <summary>
    /// Releases the maintenance lease that Start acquired for this job.
    /// </summary>
    private void Finish(Job job) {
        jobs.Remove(job.Circuit);
        job.Lease.Dispose();
    }
    /// <summary>
    /// Releases the leases of every job, including blocked ones, and stops the listener.
    /// </summary>
    public void Dispose() {
        if (listener != 0) api.Event.UnregisterGameTickListener(listener);
        listener = 0;
        foreach (Job job in jobs.Values) job.Lease.Dispose();
        jobs.Clear();
    }
    /// <summary>
    /// State for one job, keyed by circuit id in the jobs dictionary.
    /// </summary>
    private sealed class Job {
        internal required string Circuit;
        /// <summary>
        /// The circuit revision the job expects next; it is advanced by one after each confirmed
        /// return.
        /// </summary>
        internal required long Revision;
        internal required SmallCircuitPath Path;
        internal required double Boarding;
        internal required IServerPlayer Player;
        internal required BlockPos Station;
        internal required IDisposable Lease;
        internal required long Started;
        internal required NativeTransportDestination Destination;
        /// <summary>
        /// Entity id of the cabin to return, or 0 when there is none.
        /// </summary>
        internal long Target;
        internal int Direction;
        /// <summary>
        /// Set once a dormant return has been started or accepted; it is never cleared.
        /// </summary>
        internal bool Returning;
        /// <summary>
        /// Set when a job failed after a return; Tick skips the job until Dispose.
        /// </summary>
        internal bool Blocked;
        internal bool TrimExcess;
        internal bool Creative;
    }
}
