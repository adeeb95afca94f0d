/*
 * Moves gondola cabins between loaded native entities and a dormant saved form for four owner
 * kinds: Large routes, Small fleets, Medium loops and Large house routes. Each cabin is bound to
 * one VirtualTransportHandover keyed by a transport id. The owners' per-tick Prepare calls check
 * whether the cabin's footprint is loaded at its current and look-ahead pose, then Detach, Restore
 * or start an asynchronous read of saved chunks. Busy handovers are polled by a 50 ms pump until
 * saves and world work settle, and dormant cabins are indexed by chunk column and re-checked
 * through a throttled wake queue. Maintenance leases, pending lifts and fleet returns hold route
 * locks and drive dormant returns, whose owner cleanup is wired once by ConfigureReturnRecovery.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace GondolaCableCar;

/// <summary>
/// Dispose is the single teardown point. Nearly every public entry point throws
/// ObjectDisposedException or quietly returns a neutral result once the session is disposed, so
/// owners must stop calling it after their own shutdown.
/// </summary>
internal sealed class VirtualTransportServerSession : IDisposable, IVirtualTransportTravel, ILargeSingleTravel
{
    private readonly ICoreServerAPI api;
    private readonly GondolaCableCarConfig config;
    private readonly NativeTransportLoadGuard guard;
    private readonly NativeTransportAnimalFreeze animalFreeze;
    private readonly NativeTransportItemFreeze itemFreeze;
    /// <summary>
    /// Tick-listener handle for Pump. Zero means unregistered. Watch registers it on demand, and
    /// Pump unregisters it once the pending set is empty, so the timer only runs while some
    /// handover is busy.
    /// </summary>
    private long listener;
    private bool disposed;
    /// <summary>
    /// High-water mark for generations handed out in this session. ReserveGeneration combines it
    /// with the durable authority maximum, so new generations stay above both saved and freshly
    /// reserved values.
    /// </summary>
    private long allocatedGeneration;
    /// <summary>
    /// Stays null until ConfigureReturnRecovery runs. BeginLargeLift, BeginHouseLift and the
    /// small-fleet returns refuse to start while it is null, because a return that finishes needs
    /// this callback to update its route store.
    /// </summary>
    private Action<VirtualTransportCheckpoint>? applyReturnCleanup;
    /// <summary>
    /// Resolves a circuit id to the current Small circuit record, or null when it is gone. Set by
    /// ConfigureReturnRecovery and used to re-check revisions between the steps of a fleet return.
    /// </summary>
    private Func<string, SmallCircuitRecord?>? currentSmallCircuit;
    /// <summary>
    /// Tick-listener handle for PumpWakes. Zero means unregistered. It follows the same on-demand
    /// pattern as listener but runs at 100 ms and serves only the dormant wake queue.
    /// </summary>
    private long wakeListener;

    // Loads prove which bounded chunks still lack saved Entities. They never
    // choose cabin identity, position, cargo, activities, or mutation Ticks.
    private sealed class Adoption
    {
        /// <summary>
        /// The interaction lease taken in BeginNativeRead. It holds the route's locks until the
        /// read completes, fails or the session is disposed.
        /// </summary>
        internal readonly IDisposable Lease;
        /// <summary>
        /// Request handle returned by Reader.Read. Dispose passes it to Reader.Cancel so an
        /// in-flight chunk read stops when the session ends.
        /// </summary>
        internal long Request;

        public Adoption(IDisposable lease) => Lease = lease;
    }

    /// <summary>
    /// Adopts a cabin that has no binding yet from its saved chunks. Passing no live transport
    /// makes BeginNativeRead refuse any cabin that is already bound or that the startup authority
    /// already owns.
    /// </summary>
    internal bool BeginSavedAdoption(
        long cabinId,
        bool small,
        string routeId,
        NativeTransportDestination knownPosition,
        Action<VirtualCabinSnapshot> accept,
        Action<Exception> failed) =>
        BeginNativeRead(cabinId, small, routeId, knownPosition, accept, failed, null);

    /// <summary>
    /// Starts one asynchronous read of the 27 chunks around a known cabin position. It returns
    /// false when another read for the cabin is pending or the preconditions fail, and true once
    /// the request is queued. The result arrives later through accept or failed. Either way the
    /// adoption entry and its lock lease are released. When liveTransport is given, the read
    /// refreshes a live handover whose cabin is unloaded instead of adopting a new one.
    /// </summary>
    private bool BeginNativeRead(
        long cabinId,
        bool small,
        string routeId,
        NativeTransportDestination knownPosition,
        Action<VirtualCabinSnapshot> accept,
        Action<Exception> failed,
        string? liveTransport)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Zero or negative ids are never valid entity ids here. An existing adoption entry means a
        // read is already in flight for this cabin, so a second one is refused.
        if (cabinId <= 0 || adoptions.ContainsKey(cabinId)) return false;
        VirtualTransportHandover? live = null;
        if (liveTransport == null)
        {
            // Saved adoption applies only to cabins that have neither a transport binding nor a
            // durable record in the startup authority. Both of those paths already know the cabin.
            if (cabinTransports.ContainsKey(cabinId) || Startup.Authority.Owns(cabinId)) return false;
        }
        else
        {
            // A live re-read needs the named handover to exist, be idle, be in the Live phase and
            // still own this cabin. Otherwise the snapshot could not be tied to the current owner.
            if (!handovers.TryGetValue(liveTransport, out live) ||
                live.Busy ||
                live.Phase != VirtualTransportPhase.Live ||
                cabinTransports.GetValueOrDefault(cabinId) != liveTransport) return false;
        }
        // Records the handover's generation at request time. The callback compares against it to
        // spot any change of native authority while the read was in flight. It is zero for a fresh
        // adoption.
        long nativeGeneration = live?.CurrentGeneration ?? 0;
        // The capture generation is reserved before the read, so a failed read still consumes one
        // number. Generations stay strictly increasing rather than dense.
        long captureGeneration = ReserveGeneration();
        // A live re-read keeps the existing transport id. A fresh adoption gets a new GUID
        // formatted as 32 hex digits without hyphens, the same "N" form that Create later accepts.
        string transportId = liveTransport ?? Guid.NewGuid().ToString("N");
        // The read blocks this gameplay domain. Hold every fleet maintenance
        // lock and the router claim while that chunk proof is in flight.
        IDisposable lease = VirtualTransportInteractionLocks.Acquire(api.World, small, routeId, [cabinId], MaintenanceFor(small, routeId));
        // The entry is registered before the request is issued, so a duplicate call for the same
        // cabin during the read is turned away by the ContainsKey check above.
        var adoption = new Adoption(lease);
        adoptions.Add(cabinId, adoption);
        try
        {
            Vec3d floor = knownPosition.Floor;
            // NaN or infinite coordinates would make the chunk arithmetic meaningless, so they are
            // rejected before any chunk address is formed.
            if (!double.IsFinite(floor.X) || !double.IsFinite(floor.Y) || !double.IsFinite(floor.Z))
                throw new InvalidOperationException("Invalid saved cabin position.");
            // A 3 × 3 × 3 footprint cannot straddle more than two chunks per
            // axis, so this conservative box is a superset of contents, riders,
            // nearby item records, and dependent entities left behind.
            int centerX = checked((int)Math.Floor(floor.X / 32));
            int centerY = checked((int)Math.Floor(floor.Y / 32));
            int centerZ = checked((int)Math.Floor(floor.Z / 32));
            // Twenty-seven addresses: the centre chunk and every neighbour at offset -1, 0 or +1
            // on each axis, all in the saved dimension.
            var addresses = new List<NativeTransportChunkAddress>(27);
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                        addresses.Add(checked(new NativeTransportChunkAddress(
                            centerX + x, centerY + y, centerZ + z, knownPosition.Dimension)));
            // The callback may run after the session state has changed. Only the stored request
            // handle lets Dispose cancel it.
            adoption.Request = Reader.Read(addresses,
                result =>
                {
                    // Stale-callback guard. If the session was disposed, or the adoption entry was
                    // removed or replaced by another object, the result is dropped without calling
                    // accept or failed.
                    if (disposed || !adoptions.TryGetValue(cabinId, out var current) || current != adoption) return;
                    try
                    {
                        // A reader error is rethrown so it follows the same path as any validation
                        // failure into the failed callback.
                        if (result.Error != null) throw result.Error;
                        // For a live re-read, the handover must still be Live, idle and on the
                        // same generation. Any change means the saved chunks may no longer be the
                        // current source.
                        if (live != null && (
                            live.Phase != VirtualTransportPhase.Live ||
                            live.Busy ||
                            live.CurrentGeneration != nativeGeneration))
                            throw new InvalidOperationException("Native authority changed while its current saved source was being read.");
                        // The filter decides which saved entities join the group. For a live
                        // re-read, the cabin itself must carry this transport's id and generation.
                        // Every other entity is accepted only when the authority does not own it
                        // or allows it as native live.
                        VirtualCabinSnapshot snapshot = NativeTransportMigration.ReadGroup(cabinId, transportId,
                            captureGeneration, result.Chunks.Values,
                            name => api.World.ClassRegistry.CreateEntity(name),
                            api.World.RemappedEntities,
                            entity => entity.EntityId == cabinId && live != null
                                ? NativeTransportGeneration.Matches(entity, transportId,
                                    nativeGeneration)
                                : !Startup.Authority.Owns(entity.EntityId) ||
                                  Startup.Authority.AllowsNativeLive(entity));
                        // The snapshot must stay in the dimension the route expects. A mismatch
                        // fails the read rather than moving the cabin across dimensions.
                        if (snapshot.Dimension != knownPosition.Dimension)
                            throw new InvalidOperationException("Saved cabin dimension differs from its route.");
                        // The entry and lease are released before accept runs, so accept executes
                        // without this read's route locks held.
                        adoptions.Remove(cabinId);
                        adoption.Lease.Dispose();
                        accept(snapshot);
                    }
                    catch (Exception error)
                    {
                        // Exceptions thrown by the failed callback itself are swallowed so the
                        // cleanup in finally still runs.
                        try { failed(error); }
                        catch { /* Owner shutdown may race a failed read; retain retry data. */ }
                    }
                    finally
                    {
                        // Runs on success, failure and stale-free paths alike. Removing a missing
                        // key is a no-op.
                        adoptions.Remove(cabinId);
                        adoption.Lease.Dispose();
                    }
                });
            // True only means the request is queued. The caller learns the outcome from accept or
            // failed on a later tick.
            return true;
        }
        catch
        {
            // A synchronous failure, such as a bad position, chunk overflow or a reader refusal,
            // undoes the registration and lease before the exception reaches the caller.
            adoptions.Remove(cabinId);
            adoption.Lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Refreshes a live handover whose cabin entity is unloaded. The saved chunk snapshot is stored
    /// as the prepared capture for that transport and then handed to Detach. The small flag is true
    /// only when a Small circuit is given. The lock scope is the circuit id, the medium id, or else
    /// the route id, and at least one of them must be non-null.
    /// </summary>
    private void ReadUnloadedLive(long cabinId, string id, RouteRecord? route, SmallCircuitRecord? circuit,
        NativeTransportDestination knownPosition, MediumCircuitRecord? medium = null)
    {
        // Another read for the cabin is already pending, and its result will drive the detach.
        if (adoptions.ContainsKey(cabinId)) return;
        BeginNativeRead(cabinId, circuit != null, circuit?.CircuitId ?? medium?.CircuitId ?? route!.RouteId,
            knownPosition,
            snapshot =>
            {
                preparedCaptures[id] = snapshot;
                Detach(id, route, circuit, medium);
            },
            error => BindingFailed(cabinId, error), id);
    }

    /// <summary>
    /// Binds a Large route cabin. The three lambdas re-resolve the current route on each call,
    /// through currentRoute when given, so destinations and route ids follow later edits. Each
    /// lambda throws if the route no longer holds this cabin id.
    /// </summary>
    internal VirtualTransportHandover BindNativeLarge(RouteRecord route, Func<OrderedRoutePath?> path,
        Action freeze, Action thaw, Action? wake = null, VirtualCabinSnapshot? prepared = null,
        Func<RouteRecord?>? currentRoute = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!route.Cabin.Exists || route.Cabin.EntityId <= 0)
            throw new InvalidOperationException("Route has no existing cabin identity.");
        // SingleOrDefault throws if two startup entries claim the same cabin, which stops the
        // binding rather than picking one.
        VirtualTransportStartup.Entry? entry = Startup.Entries.SingleOrDefault(
            e => e.CabinEntityId == route.Cabin.EntityId);
        if (entry != null) VirtualTransportStartup.BindLarge(entry, [route]);
        long cabinId = route.Cabin.EntityId;
        return BindNative(
            entry,
            cabinId,
            false,
            route.RouteId,
            () =>
            {
                RouteRecord current = currentRoute?.Invoke() ?? route;
                if (!current.Cabin.Exists || current.Cabin.EntityId != cabinId)
                    throw new InvalidOperationException("Current route no longer owns this cabin.");
                // The viking variant changes the footprint used by the readiness checks, so it is
                // read from the current route on each call rather than cached.
                return current.Cabin.Variant == "viking";
            },
            () =>
            {
                RouteRecord current = currentRoute?.Invoke() ?? route;
                if (!current.Cabin.Exists || current.Cabin.EntityId != cabinId)
                    throw new InvalidOperationException("Current route no longer owns this cabin.");
                // path() may return null. LargeDestination then falls back to the route's saved
                // stopped location.
                return LargeDestination(current, path());
            },
            freeze,
            thaw,
            wake,
            prepared,
            () =>
            {
                RouteRecord current = currentRoute?.Invoke() ?? route;
                if (!current.Cabin.Exists || current.Cabin.EntityId != cabinId)
                    throw new InvalidOperationException("Current route no longer owns this cabin.");
                return current.RouteId;
            });
    }

    /// <summary>
    /// Binds one member of a Small circuit. The cabin record must be contained in the given
    /// circuit. Destinations follow the current circuit's progress plus the member's offset, or the
    /// stationary destination when the path is broken.
    /// </summary>
    internal VirtualTransportHandover BindNativeSmall(SmallCircuitRecord circuit, SmallCabinRecord cabin,
        Func<SmallCircuitPath?> path, Action freeze, Action thaw, Action? wake = null,
        VirtualCabinSnapshot? prepared = null, Func<SmallCircuitRecord?>? currentCircuit = null,
        Func<NativeTransportDestination>? stationaryDestination = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Contains compares records by value, so the cabin record must equal an element of the
        // circuit's list.
        if (cabin.EntityId <= 0 || !circuit.Cabins.Contains(cabin))
            throw new InvalidOperationException("Cabin is not a member of the current circuit.");
        // A startup entry matches either by entity id or, for small entries, by the stable cabin
        // id. This still finds the entry when the entity id was reassigned.
        VirtualTransportStartup.Entry? entry = Startup.Entries.SingleOrDefault(
            e => e.CabinEntityId == cabin.EntityId ||
                 (e.Small && e.CabinId == cabin.CabinId));
        if (entry != null) VirtualTransportStartup.BindSmall(entry, [circuit]);
        // A prepared hand-off stores the complete circuit/cabin records, and a
        // saved startup cabin has no loaded owner object. Use those durable
        // records as the only fallback identities.
        long entityId = cabin.EntityId;
        string stableId = cabin.CabinId;
        // Small cabins pass true for the small flag and a viking selector that always returns
        // false, so readiness always uses the small footprint.
        return BindNative(
            entry,
            cabin.EntityId,
            true,
            circuit.CircuitId,
            () => false,
            () =>
            {
                (SmallCircuitRecord current, SmallCabinRecord member) = Current();
                // A null path means the circuit is broken. Without a stationary destination there
                // is nowhere to place the cabin, so the call throws.
                SmallCircuitPath? activePath = path();
                if (activePath == null)
                {
                    return (stationaryDestination ??
                        throw new InvalidOperationException(
                            "Broken circuit has no stationary destination."))();
                }
                (Vec3d floor, float yaw) = SmallFleetMotion.Pose(
                    activePath, current.Progress + member.Offset);
                return new NativeTransportDestination(floor, yaw,
                    current.Structures[0].Dimension);
            },
            freeze,
            thaw,
            wake,
            prepared,
            () => Current().Circuit.CircuitId);

        (SmallCircuitRecord Circuit, SmallCabinRecord Member) Current()
        {
            // Falls back to the circuit captured at bind time when no live lookup is supplied.
            SmallCircuitRecord current = currentCircuit?.Invoke() ?? circuit;
            // Both the entity id and the stable cabin id must match, so a cabin that kept its
            // entity id but changed identity no longer resolves.
            SmallCabinRecord member = current.Cabins.SingleOrDefault(
                c => c.EntityId == entityId && c.CabinId == stableId)
                ?? throw new InvalidOperationException("Current circuit no longer owns this cabin.");
            return (current, member);
        }
    }

    /// <summary>
    /// Binds one Medium loop cabin. It uses the non-small footprint with its own viking flag, and
    /// adds an owner check so a loaded entity must resolve to this circuit through its watched
    /// attributes.
    /// </summary>
    internal VirtualTransportHandover BindNativeMedium(
        MediumCircuitRecord circuit,
        MediumLoopCabinRecord cabin,
        Func<SmallCircuitPath?> path,
        Action freeze,
        Action thaw,
        Func<MediumCircuitRecord> currentCircuit,
        Action? wake = null,
        VirtualCabinSnapshot? prepared = null,
        Func<NativeTransportDestination>? stationaryDestination = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // As with Small circuits, membership is record equality against the circuit's cabin list.
        if (cabin.EntityId <= 0 || !circuit.Cabins.Contains(cabin))
            throw new InvalidOperationException("Cabin is not owned by this medium circuit.");
        VirtualTransportStartup.Entry? entry = Startup.Entries.SingleOrDefault(
            e => e.CabinEntityId == cabin.EntityId ||
                 (e.Medium && e.CabinId == cabin.CabinId));
        if (entry != null) VirtualTransportStartup.BindMedium(entry, [circuit]);
        long entityId = cabin.EntityId;
        string stableId = cabin.CabinId;
        return BindNative(
            entry,
            entityId,
            false,
            circuit.CircuitId,
            () =>
            {
                (MediumCircuitRecord current, MediumLoopCabinRecord member) = Current();
                return member.Variant == "viking";
            },
            () =>
            {
                (MediumCircuitRecord current, MediumLoopCabinRecord member) = Current();
                SmallCircuitPath? activePath = path();
                if (activePath == null)
                    return (stationaryDestination ?? throw new InvalidOperationException(
                        "Interrupted medium loop has no retained stationary destination."))();
                (Vec3d floor, float yaw) = MediumCabinBinding.Pose(
                    activePath, current.Progress + member.Offset);
                return new NativeTransportDestination(floor, yaw,
                    current.Structures[0].Dimension);
            },
            freeze,
            thaw,
            wake,
            prepared,
            () => Current().Circuit.CircuitId,
            entity => entity is EntityGondolaCabin gondola &&
                      MediumCabinBinding.Resolve(gondola.WatchedAttributes, entityId, Current().Circuit) != null);

        (MediumCircuitRecord Circuit, MediumLoopCabinRecord Member) Current()
        {
            // Unlike the Small variant there is no fallback: the current circuit must always come
            // from the caller.
            MediumCircuitRecord current = currentCircuit();
            MediumLoopCabinRecord member = current.Cabins.SingleOrDefault(
                c => c.EntityId == entityId && c.CabinId == stableId)
                ?? throw new InvalidOperationException("Medium circuit no longer owns this native cabin.");
            return (current, member);
        }
    }

    /// <summary>
    /// Shared binding core for all four owner kinds. It validates a prepared snapshot or the loaded
    /// entity, picks the transport id, and builds a persistence probe and a
    /// NativeTransportHandoverWorld adapter from closures over this cabin. It then either resumes a
    /// startup entry through Attach or creates a new handover through Create. The proof, adapter
    /// and prepared capture are registered under the id before that call and removed again if it
    /// fails without leaving a handover behind.
    /// </summary>
    private VirtualTransportHandover BindNative(
        VirtualTransportStartup.Entry? entry,
        long cabinId,
        bool small,
        string routeId,
        Func<bool> viking,
        Func<NativeTransportDestination> destination,
        Action freeze,
        Action thaw,
        Action? wake,
        VirtualCabinSnapshot? prepared,
        Func<string> currentRouteId,
        Func<Entity, bool>? matchesOwner = null,
        bool house = false)
    {
        // At most one transport binding per cabin. A second bind throws before any state is
        // touched.
        if (cabinTransports.ContainsKey(cabinId))
            throw new InvalidOperationException("Cabin already has a native binding.");
        if (prepared != null)
        {
            VirtualCabinSnapshotCodec.Validate(prepared);
            // A prepared snapshot is only for cabins with no startup entry. Its first entity must
            // be this cabin, and its generation must have been reserved, so it is above zero.
            if (entry != null || prepared.Entities[0].EntityId != cabinId || prepared.Generation <= 0)
                throw new InvalidOperationException("Saved adoption does not match this unregistered cabin.");
            NativeTransportEntity root = prepared.Entities[0];
            // A throwaway entity is built from the saved class and filled from the snapshot, only
            // to check its type and owner attributes before any binding state exists.
            Entity template = api.World.ClassRegistry.CreateEntity(root.ClassName) ??
                throw new InvalidOperationException("Saved cabin class is unavailable.");
            VirtualCabinSnapshotCodec.ReadEntity(root, template, api.World.RemappedEntities);
            // Houses require EntityLargeGondolaCabin, Small circuits EntitySmallGondolaCabin, and
            // everything else EntityGondolaCabin. This stops a saved cabin from being adopted by
            // the wrong system.
            if (house ? template is not EntityLargeGondolaCabin
                      : small ? template is not EntitySmallGondolaCabin : template is not EntityGondolaCabin)
                throw new InvalidOperationException("Saved cabin belongs to the other gondola system.");
            if (matchesOwner != null && !matchesOwner(template))
                throw new InvalidOperationException("Saved cabin attributes do not match its current circuit owner.");
        }
        // Id precedence is: startup entry id, then the prepared snapshot's transport id, else a
        // new 32-hex-digit GUID.
        string id = entry?.Id ?? prepared?.TransportId ?? Guid.NewGuid().ToString("N");
        // Add throws on a duplicate id, which would mean another prepared capture is still held
        // under this transport.
        if (prepared != null) preparedCaptures.Add(id, prepared);
        // Looked up again on each use, because the entity can unload and reload between calls. A
        // loaded entity that fails the owner check is treated as an error rather than as missing.
        Entity FindCabin()
        {
            Entity entity = api.World.GetEntityById(cabinId) ?? throw new InvalidOperationException("Original native cabin is not loaded.");
            if (matchesOwner != null && !matchesOwner(entity)) throw new InvalidOperationException("Live cabin attributes do not match its current circuit owner.");
            return entity;
        }
        // A fresh unregistered cabin must already be loaded and belong to the
        // route's gondola system before the coordinator takes ownership.
        if (entry == null && prepared == null)
        {
            // Only a fresh, unregistered, unprepared binding needs a loaded entity here. Startup
            // entries and prepared snapshots can bind while the cabin is unloaded.
            Entity existing = FindCabin();
            if (house ? existing is not EntityLargeGondolaCabin
                      : small ? existing is not EntitySmallGondolaCabin : existing is not EntityGondolaCabin)
                throw new InvalidOperationException("Existing entity does not match the route's gondola system.");
        }

        // The probe reads saved chunks through the shared reader to prove that restored members
        // reached storage. Its errors are logged with the transport id.
        var probe = new NativeTransportPersistenceProbe(
            (chunks, callback) => Reader.Read(chunks, callback), Reader.Cancel,
            name => api.World.ClassRegistry.CreateEntity(name),
            error => api.Logger.Error("[GondolaCableCar] Native transport proof {0}: {1}", id, error),
            api.World.RemappedEntities);
        // Declared before the closures so RestoredNativeLocations can reach the adapter once it is
        // assigned below.
        NativeTransportHandoverWorld? adapter = null;
        // Lists the entity ids the handover currently covers. The source depends on the phase and
        // on whether the cabin is loaded.
        IEnumerable<long> Members()
        {
            VirtualTransportHandover handover = handovers[id];
            // Outside Live or unstarted phases, the handover's own durable member list is
            // authoritative.
            if (handover.Phase is not (null or VirtualTransportPhase.Live)) return handover.DurableMembers;
            // While a prepared capture exists and the cabin is unloaded, the members are those of
            // the captured group.
            if (preparedCaptures.TryGetValue(id, out VirtualCabinSnapshot? captured) &&
                api.World.GetEntityById(cabinId) == null)
                return captured.Entities.Select(e => e.EntityId).ToArray();
            // Otherwise the loaded cabin plus each seat's passenger, or its pending passenger id,
            // is used. Zero ids for empty seats are filtered out.
            Entity current = FindCabin();
            return new[] { cabinId }.Concat(current.GetBehavior<EntityBehaviorSeatable>()?.Seats
                .Select(s => s.Passenger?.EntityId ?? s.PassengerEntityIdForInit) ??
                Array.Empty<long>()).Where(value => value != 0).ToArray();
        }
        // Chunk addresses where restored members now sit, used by the persistence probe. Houses
        // delegate to the adapter. Other kinds compute floor(pos / 32) for each member, so a
        // member at X = 65 falls in chunk 2.
        IEnumerable<NativeTransportChunkAddress> RestoredNativeLocations(VirtualCabinSnapshot snapshot)
        {
            if (house && adapter != null)
                foreach (NativeTransportChunkAddress address in adapter.RestoredNativeLocations(snapshot))
                    yield return address;
            else foreach (NativeTransportEntity member in snapshot.Entities)
            {
                // A member missing here means the restore cannot be proven, so it throws rather
                // than skipping the member.
                Entity entity = api.World.GetEntityById(member.EntityId) ??
                    throw new InvalidOperationException("Restored member disappeared before persistence proof.");
                yield return new(
                    (int)Math.Floor(entity.Pos.X / 32),
                    (int)Math.Floor(entity.Pos.Y / 32),
                    (int)Math.Floor(entity.Pos.Z / 32),
                    entity.Pos.Dimension);
            }
        }
        // Ignores its entity argument. Readiness is always judged at the owner's current
        // destination, using the house footprint or the cabin footprint chosen by the small and
        // viking flags.
        Func<Entity, bool> ready = _ =>
        {
            NativeTransportDestination target = destination();
            return house
                ? NativeTransportFootprint.ReadyHouse(
                    api.World.BlockAccessor, target.Floor, target.Yaw, target.Dimension)
                : NativeTransportFootprint.Ready(api.World.BlockAccessor,
                    target.Floor, target.Yaw, target.Dimension, small, viking());
        };
        // Polls the probe with the current millisecond tick count. The location list is built
        // lazily, on each poll.
        Func<VirtualCabinSnapshot, bool> poll = snapshot => probe.Poll(snapshot,
            () => RestoredNativeLocations(snapshot), Environment.TickCount64);
        // Underlying persistence maintenance may already own its lease.
        VirtualTransportLockTable.Maintenance? MaintenanceOwner() =>
            MaintenanceFor(small, currentRouteId?.Invoke() ?? routeId);
        // Runs after a thaw. Once the handover has a phase, the prepared capture is no longer
        // needed. The dormant watch is refreshed and the caller's wake hook, if any, runs last.
        void Wake() { if (handovers[id].Phase != null) preparedCaptures.Remove(id); RefreshDormantWatch(cabinId); wake?.Invoke(); }
        // The adapter is the world-facing half of the handover. It freezes, checks readiness,
        // captures, restores, polls proof and writes the journal, all through the closures above.
        adapter = new NativeTransportHandoverWorld(api, id, ReserveGeneration, FindCabin,
            freeze, thaw, Gate, ready, _ => destination(), small, routeId, Members, poll,
            Writer,
            () => preparedCaptures.TryGetValue(id, out VirtualCabinSnapshot? captured) &&
                  api.World.GetEntityById(cabinId) == null ? captured : null,
            currentRouteId, MaintenanceOwner);
        // Registered before Create or Attach, because the handover may start using the adapter and
        // probe during that call.
        nativeProofs.Add(id, probe);
        nativeWorlds.Add(id, adapter);
        try
        {
            // A startup entry resumes from its saved phase through Attach. Otherwise a new, not
            // yet durable handover is created.
            return entry == null
                ? Create(id, cabinId, adapter, Wake)
                : Attach(entry, adapter, Wake);
        }
        catch
        {
            // Partial state is only discarded when no handover was registered. If Attach
            // registered a busy handover, the proof and adapter must stay for Pump to finish it.
            if (!handovers.ContainsKey(id))
            {
                nativeProofs.Remove(id);
                nativeWorlds.Remove(id);
                preparedCaptures.Remove(id);
                probe.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// The next generation exceeds both the local mark and the authority's durable maximum. For
    /// example local 5 and durable 9 yields 10, and the next call yields 11. checked throws on
    /// overflow instead of wrapping.
    /// </summary>
    private long ReserveGeneration() =>
        allocatedGeneration = checked(Math.Max(allocatedGeneration, Startup.Authority.MaximumGeneration) + 1);

    internal VirtualTransportStartup Startup { get; }
    internal VirtualTransportSaveFence Fence { get; }
    internal VirtualTransportLoadGate Gate { get; }
    internal NativeTransportJournalWriter Writer { get; }
    internal NativeTransportDatabaseReader Reader { get; }
    internal ConstructionReturnAuthority ConstructionReturns { get; }

    /// <summary>
    /// Pending saved-chunk reads keyed by cabin entity id. At most one exists per cabin.
    /// </summary>
    private readonly Dictionary<long, Adoption> adoptions = new();
    /// <summary>
    /// Persistence probes keyed by transport id. They are disposed on session Dispose or when a
    /// retired return is forgotten.
    /// </summary>
    private readonly Dictionary<string, NativeTransportPersistenceProbe> nativeProofs = new(StringComparer.Ordinal);
    /// <summary>
    /// Adapters keyed by transport id. BeginDormantReturn needs them to arm return cleanup.
    /// </summary>
    private readonly Dictionary<string, NativeTransportHandoverWorld> nativeWorlds = new(StringComparer.Ordinal);
    /// <summary>
    /// Saved snapshots waiting to feed a detach, keyed by transport id. They are dropped on wake,
    /// once the handover has a phase.
    /// </summary>
    private readonly Dictionary<string, VirtualCabinSnapshot> preparedCaptures = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each cabin entity to its transport id. Several cabins can map to one transport after a
    /// multi-member return, which is why ForgetCompletedReturn walks all durable members.
    /// </summary>
    private readonly Dictionary<long, string> cabinTransports = new();
    /// <summary>
    /// Every registered handover, keyed by transport id. Most lookups index it directly and assume
    /// the key exists.
    /// </summary>
    private readonly Dictionary<string, VirtualTransportHandover> handovers = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys already logged: transport ids, or "adoption:" plus an entity id. Each problem is logged
    /// only once until the key is cleared.
    /// </summary>
    private readonly HashSet<string> warned = new(StringComparer.Ordinal);
    /// <summary>
    /// Transport ids that Pump must revisit on each tick until their handover is idle and any
    /// pending lift or return has moved on.
    /// </summary>
    private readonly HashSet<string> pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Earliest TickCount64 for the next RetrySave per transport, so a busy handover retries its
    /// save at most once per second.
    /// </summary>
    private readonly Dictionary<string, long> nextSaveRetry = new(StringComparer.Ordinal);
    // Fleets suspend each system's own Update tick during route surgery. These
    // locks are deliberately singular per fleet, while all external contact
    // precedence remains in the manager's shared router claim.
    private readonly HashSet<string> fleetMaintenance = new(StringComparer.Ordinal);
    /// <summary>
    /// One maintenance lock owner per (small flag, route id). Large routes, Medium loops and Large
    /// houses all use false, so their ids share one key space.
    /// </summary>
    private readonly Dictionary<(bool Small, string Route), VirtualTransportLockTable.Maintenance> maintenanceOwners = new();
    /// <summary>
    /// House route owners keyed by cabin entity id.
    /// </summary>
    private readonly Dictionary<long, HouseOwner> houseOwners = new();
    private readonly Dictionary<long, MediumOwner> mediumOwners = new();
    /// <summary>
    /// Reused result set for PrepareMedium. Callers see it cleared and refilled on each call.
    /// </summary>
    private readonly HashSet<long> virtualMediumFleet = new();
    /// <summary>
    /// Lifts that are waiting for their cabin to become dormant before the return starts, keyed by
    /// transport id.
    /// </summary>
    private readonly Dictionary<string, PendingLift> pendingLifts = new(StringComparer.Ordinal);
    private readonly Dictionary<long, LargeOwner> largeOwners = new();
    private readonly Dictionary<long, SmallOwner> smallOwners = new();
    /// <summary>
    /// Earliest TickCount64 at which a failed cabin may try binding again. Prepare and Ensure calls
    /// treat an earlier time as paused.
    /// </summary>
    private readonly Dictionary<long, long> adoptionRetry = new();
    /// <summary>
    /// Small-fleet returns in progress, keyed by the transport id of the cabin currently being
    /// removed.
    /// </summary>
    private readonly Dictionary<string, PendingSmallReturn> pendingSmallReturns = new(StringComparer.Ordinal);
    /// <summary>
    /// One step of a Small fleet return. ExpectedRevision is the circuit revision after this
    /// removal, so StartSmallReturn expects one less before it starts and AdvanceSmallReturn
    /// expects it exactly afterwards.
    /// </summary>
    private sealed record PendingSmallReturn(string Circuit, long ExpectedRevision, SmallCircuitPath? Path,
        IDisposable Maintenance)
    {
        internal long Removed;
        /// <summary>
        /// Cabins still to return after this one, newest first. Empty for a single-cabin return and
        /// for the last step of an overflow return.
        /// </summary>
        internal long[] Remaining = Array.Empty<long>();
        internal SmallFleetLayout? Layout;
        internal NativeTransportDestination Destination;
        internal bool Creative;
        /// <summary>
        /// Zero for an ordinary removal. For an overflow return it is 1 or -1, passed into the
        /// final layout, and its non-zero value triggers a Small runtime wake when the chain ends.
        /// </summary>
        internal int ResumeDirection;
    }
    /// <summary>
    /// Reused result set for PrepareSmall. Its contents are only valid until the next call.
    /// </summary>
    private readonly HashSet<long> virtualFleet = new();
    /// <summary>
    /// Maps chunk columns to dormant cabins, so a natural column load can wake exactly the cabins
    /// whose footprint touches it.
    /// </summary>
    private readonly VirtualTransportWakeIndex dormantIndex = new();
    private readonly Queue<long> wakeQueue = new();
    /// <summary>
    /// Deduplicates wakeQueue. An id is queued at most once until PumpWakes dequeues it.
    /// </summary>
    private readonly HashSet<long> wakeQueued = new();
    /// <summary>
    /// Reads the durable startup and construction-return state from the save's mod data, then
    /// builds the load gate, freezes, reader and writer. Anything already constructed is disposed
    /// in reverse order if a later step throws.
    /// </summary>
    internal VirtualTransportServerSession(ICoreServerAPI api, GondolaCableCarConfig config)
    {
        this.api = api; this.config = config;
        // The handover machinery hooks the concrete server world and save game, so any other world
        // type is refused.
        if (api.World is not ServerMain server ||
            api.WorldManager.SaveGame is not SaveGame save)
            throw new InvalidOperationException("Transport session needs a native loaded world.");
        Startup = VirtualTransportStartup.Read(save.SavegameIdentifier, save.ModData);
        ConstructionReturns = ConstructionReturnAuthority.Read(save.SavegameIdentifier, save.ModData, Startup.Authority.Owns);
        Fence = new(save.SavegameIdentifier, action => api.Event.EnqueueMainThreadTask(action, "gondola-transport-confirmed"));
        // Entities owned by either durable authority are gated on load unless that authority
        // allows them as native live.
        Gate = new VirtualTransportLoadGate(
            id => Startup.Authority.Owns(id) || ConstructionReturns.Owns(id),
            entity => Startup.Authority.AllowsNativeLive(entity) ||
                ConstructionReturns.AllowsNativeLive(entity));
        // The stack unwinds in reverse construction order if a later step throws, so each earlier
        // disposable is released.
        var disposables = new Stack<IDisposable>();
        disposables.Push(Fence);
        disposables.Push(Gate);
        try
        {
            guard = new NativeTransportLoadGuard(server, Gate);
            disposables.Push(guard);
            animalFreeze = new NativeTransportAnimalFreeze(server);
            disposables.Push(animalFreeze);
            itemFreeze = new NativeTransportItemFreeze(server);
            disposables.Push(itemFreeze);
            Reader = new NativeTransportDatabaseReader(api);
            disposables.Push(Reader);
            Writer = new NativeTransportJournalWriter(api, Fence);
            disposables.Push(Writer);
            // Subscribed last, after every constructor step that can throw, so a failed
            // construction never leaves a handler attached.
            api.Event.ChunkColumnLoaded += OnNaturalColumnLoaded;
        }
        catch
        {
            while (disposables.TryPop(out IDisposable? d)) d.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Resumes a startup entry. The saved checkpoint is decoded and must carry the commit id the
    /// entry was read with. The handover is registered, then resumed according to its saved phase:
    /// Live, Dormant, a return phase, or anything else as an interrupted operation.
    /// </summary>
    internal VirtualTransportHandover Attach(VirtualTransportStartup.Entry entry,
        IVirtualTransportHandoverWorld world, Action? afterThaw = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (handovers.ContainsKey(entry.Id)) throw new InvalidOperationException("Transport is already attached.");
        if (cabinTransports.ContainsKey(entry.CabinEntityId)) throw new InvalidOperationException("Cabin is already attached.");
        byte[] bytes = api.WorldManager.SaveGame.GetData(entry.Key) ??
            throw new InvalidOperationException("Durable transport checkpoint is missing.");
        var frame = VirtualTransportCheckpoint.Decode(bytes, Fence.WorldId);
        // A different commit id means the save changed after startup was read, so resuming from
        // these bytes could contradict the startup ledger.
        if (frame.CommitId != entry.CommitId)
            throw new InvalidOperationException("Startup checkpoint changed before attachment.");
        var handover = new VirtualTransportHandover(
            world, Fence, Writer.Stage, afterThaw,
            receipt => Startup.Authority.AcceptConfirmed(receipt.Ledger),
            entry.Id, ReserveGeneration,
            Startup.Authority.ValidateConfirmed);
        // Registration comes before resume, so callbacks fired during resume can find the handover
        // and its cabin mapping.
        handovers.Add(entry.Id, handover);
        cabinTransports.Add(entry.CabinEntityId, entry.Id);
        try
        {
            // The Fence has already confirmed the saved revision. Resume from
            // the handover-specific phase.
            if (entry.Phase == VirtualTransportPhase.Live) handover.ResumeLiveNative(bytes);
            else if (entry.Phase == VirtualTransportPhase.Dormant) handover.ResumeDormant(bytes);
            else if (entry.Phase is VirtualTransportPhase.ReturnAccepted
                or VirtualTransportPhase.ReturningLive) handover.ResumeReturn(bytes);
            else handover.RecoverInterrupted(bytes);
        }
        catch
        {
            // On failure an idle handover is unregistered and disposed. A busy one stays
            // registered and watched, because its work continues in the background.
            if (!handover.Busy)
            {
                handovers.Remove(entry.Id);
                cabinTransports.Remove(entry.CabinEntityId);
                handover.Dispose();
            }
            else Watch(entry.Id);
            throw;
        }
        // A resume that leaves work in flight is handed to Pump.
        if (handover.Busy) Watch(entry.Id);
        return handover;
    }

    /// <summary>
    /// Registers a brand-new handover that has no durable record yet. The id must be an "N"
    /// formatted GUID that no handover and no startup entry already uses, and the cabin must be
    /// unbound and not owned by the authority.
    /// </summary>
    internal VirtualTransportHandover Create(string id, long cabinEntityId,
        IVirtualTransportHandoverWorld world, Action? afterThaw = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (cabinEntityId <= 0 || cabinTransports.ContainsKey(cabinEntityId) ||
            Startup.Authority.Owns(cabinEntityId) || !Guid.TryParseExact(id, "N", out _) ||
            handovers.ContainsKey(id) || Startup.Entries.Any(e => e.Id == id))
            throw new InvalidOperationException("Transport identity is invalid or already durable.");
        var handover = new VirtualTransportHandover(
            world, Fence, Writer.Stage, afterThaw,
            receipt => Startup.Authority.AcceptConfirmed(receipt.Ledger),
            id, ReserveGeneration,
            Startup.Authority.ValidateConfirmed);
        handovers.Add(id, handover);
        cabinTransports.Add(cabinEntityId, id);
        return handover;
    }

    /// <summary>
    /// Starts dematerialising a bound cabin. The finally block watches the handover if it became
    /// busy, even when Detach throws partway through.
    /// </summary>
    internal void Detach(string id, RouteRecord? route, SmallCircuitRecord? circuit,
        MediumCircuitRecord? medium = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        VirtualTransportHandover handover = handovers[id];
        try { handover.Detach(route, circuit, medium); }
        finally { if (handover.Busy) Watch(id); }
    }

    /// <summary>
    /// Mirror of Detach for bringing a dormant cabin back, with the same watch-on-busy rule.
    /// </summary>
    internal void Restore(string id, RouteRecord? route, SmallCircuitRecord? circuit,
        MediumCircuitRecord? medium = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        VirtualTransportHandover handover = handovers[id];
        try { handover.Restore(route, circuit, medium); }
        finally { if (handover.Busy) Watch(id); }
    }

    /// <summary>
    /// Marks a transport for polling. TryAdd keeps an existing save-retry deadline, so repeated
    /// Watch calls do not keep pushing the first retry back past one second.
    /// </summary>
    private void Watch(string id)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        pending.Add(id);
        nextSaveRetry.TryAdd(id, Environment.TickCount64 + 1000);
        if (listener == 0) listener = api.Event.RegisterGameTickListener(Pump, 50);
    }

    /// <summary>
    /// Walks a snapshot of the pending set, because entries are removed during the loop. Idle
    /// handovers finish or advance their lift or fleet return. Busy ones retry saving and world
    /// work.
    /// </summary>
    private void Pump(float dt)
    {
        foreach (string id in pending.ToArray())
        {
            VirtualTransportHandover handover = handovers[id];
            if (!handover.Busy)
            {
                try
                {
                    // If disk saving finished on the same Tick as its callback,
                    // do not throw the callback's lifecycle decision away.
                    if (AdvancePendingLift(id)) continue;
                    if (AdvanceSmallReturn(id)) continue;
                }
                catch (Exception e)
                {
                    // The error is logged once per id. The id stays pending, so the step is
                    // retried on every later tick.
                    if (warned.Add(id)) api.Logger.Error("[GondolaCableCar] Cabin lift {0} remains pending: {1}", id, e);
                    continue;
                }
                pending.Remove(id);
                nextSaveRetry.Remove(id);
                // A retired handover has finished its return, so its bindings and resources are
                // released now.
                if (handover.Phase == VirtualTransportPhase.Retired)
                    ForgetCompletedReturn(id, handover);
            }
            else
            {
                try
                {
                    // The save retries at most once per second, for example at 1000 ms, 2000 ms
                    // and so on after watching, while world work is retried on every 50 ms pump.
                    if (Environment.TickCount64 >= nextSaveRetry[id])
                    {
                        nextSaveRetry[id] = Environment.TickCount64 + 1000;
                        handover.RetrySave();
                    }
                    handover.RetryWorldWork();
                }
                catch (Exception e)
                {
                    if (warned.Add(id)) api.Logger.Error("[GondolaCableCar] Transport handover {0} is pending: {1}", id, e);
                }
            }
        }
        // The 50 ms timer stops once nothing is pending, and Watch restarts it on demand.
        if (pending.Count == 0 && listener != 0)
        {
            api.Event.UnregisterGameTickListener(listener);
            listener = 0;
        }
    }

    /// <summary>
    /// Idempotent teardown. It stops event and timer callbacks first so nothing re-enters, cancels
    /// pending reads, then disposes proofs, I/O, handovers, held maintenance and the native freezes
    /// and guard, and finally clears every table.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        api.Event.ChunkColumnLoaded -= OnNaturalColumnLoaded;
        if (wakeListener != 0)
        {
            api.Event.UnregisterGameTickListener(wakeListener);
            wakeListener = 0;
        }
        wakeQueue.Clear();
        wakeQueued.Clear();
        dormantIndex.Clear();
        if (listener != 0) { api.Event.UnregisterGameTickListener(listener); listener = 0; }
        foreach (Adoption adoption in adoptions.Values)
        {
            // Cancelling first stops the read callback, and the lease is released here because no
            // callback will do it.
            Reader.Cancel(adoption.Request);
            adoption.Lease.Dispose();
        }
        adoptions.Clear();
        foreach (NativeTransportPersistenceProbe proof in nativeProofs.Values) proof.Dispose();
        nativeProofs.Clear();
        Writer.Dispose(); Reader.Dispose(); Fence.Dispose();
        foreach (VirtualTransportHandover handover in handovers.Values) handover.Dispose();
        foreach (PendingSmallReturn operation in pendingSmallReturns.Values)
            operation.Maintenance.Dispose();
        pendingSmallReturns.Clear();
        foreach (VirtualTransportLockTable.Maintenance owner in maintenanceOwners.Values) owner.Dispose();
        maintenanceOwners.Clear();
        itemFreeze.Dispose();
        animalFreeze.Dispose();
        guard.Dispose();
        handovers.Clear(); cabinTransports.Clear(); warned.Clear(); pending.Clear(); nextSaveRetry.Clear();
        largeOwners.Clear(); smallOwners.Clear(); mediumOwners.Clear(); houseOwners.Clear(); virtualMediumFleet.Clear(); adoptionRetry.Clear(); preparedCaptures.Clear();
        nativeWorlds.Clear();
        fleetMaintenance.Clear(); pendingLifts.Clear();
    }

    // Every affected system remains stopped until this owner exits.
    private VirtualTransportLockTable.Maintenance? MaintenanceFor(bool small, string route) =>
        maintenanceOwners.GetValueOrDefault((small, route));

    /// <summary>
    /// Takes the route's maintenance lock and records it. If Add throws because the key is already
    /// held, the new owner is disposed so the lock is not kept twice.
    /// </summary>
    private void HoldMaintenance(bool small, string route)
    {
        VirtualTransportLockTable.Maintenance owner = VirtualTransportInteractionLocks.HoldMaintenance(
            api.World, small, route);
        try { maintenanceOwners.Add((small, route), owner); }
        catch { owner.Dispose(); throw; }
    }

    /// <summary>
    /// Releasing a route that holds no maintenance does nothing.
    /// </summary>
    private void ReleaseMaintenance(bool small, string route)
    {
        if (maintenanceOwners.Remove((small, route), out VirtualTransportLockTable.Maintenance? owner))
            owner.Dispose();
    }

    /// <summary>
    /// Holding maintenance pauses the Large route, because PrepareLarge returns Paused while an
    /// owner is recorded. The returned lease releases it.
    /// </summary>
    internal IDisposable BeginLargeMaintenance(string route)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        HoldMaintenance(false, route);
        return new LargeMaintenanceLease(this, route);
    }

    /// <summary>
    /// Drives one step towards a dormant cabin during stationary maintenance. It returns true only
    /// when the cabin is already dormant and idle. False means binding, a detach or a read was
    /// started, or the handover is busy, so the caller should ask again later.
    /// </summary>
    internal bool PrepareDormantLarge(RouteRecord route, OrderedRoutePath path)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Speeds up to 0.0001 in either direction count as stopped. NaN or infinite speed is
        // refused outright.
        if (MaintenanceFor(false, route.RouteId) == null || !double.IsFinite(route.Cabin.Speed) || Math.Abs(route.Cabin.Speed) > 0.0001)
            throw new InvalidOperationException("Stationary route maintenance is required for cabin recovery.");
        if (!EnsureLargeBinding(route, path)) return false;
        string id = cabinTransports[route.Cabin.EntityId];
        VirtualTransportHandover handover = handovers[id];
        if (handover.Busy) return false;
        if (handover.Phase == VirtualTransportPhase.Dormant) return true;
        if (handover.Phase is not (null or VirtualTransportPhase.Live))
            throw new InvalidOperationException("Cabin is already returning.");
        // An unloaded cabin whose handover already has a phase must be read from saved chunks
        // first. A not-yet-started handover, or a loaded cabin, detaches directly.
        if (api.World.GetEntityById(route.Cabin.EntityId) == null && handover.Phase != null)
            ReadUnloadedLive(route.Cabin.EntityId, id, route, null, LargeDestination(route, path));
        else
            Detach(id, route, null);
        return false;
    }

    /// <summary>
    /// Fleet maintenance is exclusive per circuit. The set entry is rolled back if taking the lock
    /// fails.
    /// </summary>
    internal IDisposable BeginFleetMaintenance(string circuit)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (string.IsNullOrWhiteSpace(circuit) || !fleetMaintenance.Add(circuit))
            throw new InvalidOperationException("Fleet maintenance already active.");
        try { HoldMaintenance(true, circuit); }
        catch { fleetMaintenance.Remove(circuit); throw; }
        return new FleetMaintenanceLease(this, circuit);
    }

    /// <summary>
    /// Makes the selected members of a stopped Small fleet dormant, one at a time. Each call starts
    /// at most one detach or read and returns false. It returns true once every selected member is
    /// dormant. A null selection means every member.
    /// </summary>
    internal bool PrepareDormantFleet(SmallCircuitRecord circuit, SmallCircuitPath path,
        IReadOnlySet<string>? selected = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!fleetMaintenance.Contains(circuit.CircuitId))
            throw new InvalidOperationException("Fleet preparation requires a maintenance owner.");
        if (Math.Abs(circuit.Speed) > 0.0001)
            throw new InvalidOperationException("Fleet must be stationary before redistribution.");
        if (!EnsureSmallBindings(circuit, path)) return false;
        foreach (SmallCabinRecord member in circuit.Cabins)
        {
            if (selected != null && !selected.Contains(member.CabinId)) continue;
            string id = cabinTransports[member.EntityId];
            VirtualTransportHandover handover = handovers[id];
            if (handover.Busy) return false;
            if (handover.Phase == VirtualTransportPhase.Dormant) continue;
            if (handover.Phase is not (null or VirtualTransportPhase.Live))
                throw new InvalidOperationException("A returning cabin cannot participate in redistribution.");
            if (api.World.GetEntityById(member.EntityId) == null && handover.Phase != null)
                ReadUnloadedLive(member.EntityId, id, null, circuit, SmallDestination(smallOwners[member.EntityId]));
            else
                Detach(id, null, circuit);
            // Only one member is moved per call, so the fleet converges over repeated calls.
            return false;
        }
        return true;
    }

    /// <summary>
    /// False when the cabin has no transport. Otherwise true until its handover is idle and
    /// retired.
    /// </summary>
    internal bool ReturnStillPending(long cabinId) =>
        cabinTransports.TryGetValue(cabinId, out string? id) &&
        handovers.TryGetValue(id, out VirtualTransportHandover? handover) &&
        (handover.Busy || handover.Phase != VirtualTransportPhase.Retired);

    /// <summary>
    /// True while the handover is busy or has reached a return phase. Because of the Busy test, a
    /// busy detach or restore also reads as true.
    /// </summary>
    internal bool ReturnWasAccepted(long cabinId) =>
        cabinTransports.TryGetValue(cabinId, out string? id) &&
        handovers.TryGetValue(id, out VirtualTransportHandover? handover) &&
        (handover.Busy || handover.Phase is VirtualTransportPhase.ReturnAccepted
            or VirtualTransportPhase.ReturningLive);

    /// <summary>
    /// True only if every member is bound, idle and dormant. An empty circuit trivially returns
    /// true.
    /// </summary>
    internal bool FleetIsDormant(SmallCircuitRecord circuit)
    {
        foreach (SmallCabinRecord member in circuit.Cabins)
        {
            if (!cabinTransports.TryGetValue(member.EntityId, out string? id) ||
                !handovers.TryGetValue(id, out VirtualTransportHandover? handover) ||
                handover.Busy || handover.Phase != VirtualTransportPhase.Dormant) return false;
        }
        return true;
    }

    /// <summary>
    /// Rebinds the fleet after redistribution, then wakes each member, so dormant cabins are
    /// checked against their new positions.
    /// </summary>
    internal void ObserveRedistributedFleet(SmallCircuitRecord circuit, SmallCircuitPath? path)
    {
        if (!EnsureSmallBindings(circuit, path))
            throw new InvalidOperationException("Redistributed fleet lost its native ownership.");
        foreach (SmallCabinRecord member in circuit.Cabins) ObserveSleepingCabin(member.EntityId);
    }

    /// <summary>
    /// Releases Large route maintenance once. Every sleeping cabin of the route, and of any house
    /// route sharing the id, is then re-checked.
    /// </summary>
    private sealed class LargeMaintenanceLease : IDisposable
    {
        private VirtualTransportServerSession session;
        private string route;
        private bool released;

        public LargeMaintenanceLease(VirtualTransportServerSession owner, string route)
        {
            session = owner;
            this.route = route;
        }

        public void Dispose()
        {
            if (released) return;
            released = true;
            session.ReleaseMaintenance(false, route);
            if (session.disposed) return;
            // Endpoint dematerialization may not have a circuit position
            // callback, so wake every sleeping cabin of this route here.
            foreach (KeyValuePair<long, LargeOwner> pair in session.largeOwners.Where(
                p => p.Value.Route.RouteId == route).ToArray()) session.ObserveSleepingCabin(pair.Key);
            // House routes use the same non-small maintenance key, so their cabins are woken here
            // too when the ids match.
            foreach (KeyValuePair<long, HouseOwner> pair in session.houseOwners.Where(
                p => p.Value.Route.Id == route).ToArray()) session.ObserveSleepingCabin(pair.Key);
        }
    }

    /// <summary>
    /// Ends Small fleet maintenance once, then wakes every Small cabin of the circuit.
    /// </summary>
    private sealed class FleetMaintenanceLease : IDisposable
    {
        private VirtualTransportServerSession session;
        private string circuit;
        private bool released;

        public FleetMaintenanceLease(VirtualTransportServerSession owner, string circuit)
        {
            session = owner;
            this.circuit = circuit;
        }

        public void Dispose()
        {
            if (released) return;
            released = true;
            session.fleetMaintenance.Remove(circuit);
            session.ReleaseMaintenance(true, circuit);
            if (session.disposed) return;
            // Prepared-but-unapplied fleets never receive the Small manager's
            // later motion callback.
            foreach (KeyValuePair<long, SmallOwner> pair in session.smallOwners.Where(p => p.Value.Circuit.CircuitId == circuit).ToArray())
                session.ObserveSleepingCabin(pair.Key);
        }
    }

    /// <summary>
    /// Ends Medium loop maintenance once, then wakes each Medium cabin of the circuit.
    /// </summary>
    private sealed class MediumMaintenanceLease : IDisposable
    {
        private VirtualTransportServerSession session;
        private string circuit;
        private bool released;

        public MediumMaintenanceLease(VirtualTransportServerSession owner, string circuit)
        {
            session = owner;
            this.circuit = circuit;
        }

        public void Dispose()
        {
            if (released) return;
            released = true;
            session.ReleaseMaintenance(false, circuit);
            if (session.disposed) return;
            foreach (KeyValuePair<long, MediumOwner> pair in session.mediumOwners.Where(p => p.Value.Circuit.CircuitId == circuit).ToArray())
                session.ObserveSleepingCabin(pair.Key);
        }
    }

    /// <summary>
    /// Starts a purchased house lift. When the destination includes a pickup, the cabin must be
    /// empty. The house route is then held under maintenance and detached, and Pump finishes the
    /// return once the cabin is dormant. It returns true when the lift is under way.
    /// </summary>
    internal bool BeginHouseLift(LargeSingleRouteRecord route, OrderedRoutePath path,
        NativeTransportDestination destination, bool creative)
    {
        // Cargo check before anything else, so a refused lift changes no state.
        if (destination.Pickup != null &&
            !CabinLiftingContents.Empty(api.World.GetEntityById(route.Cabin.EntityId))) return false;
        // Refused while return cleanup is unconfigured, when the house cannot be bound, or when
        // its transport is still unknown, for example during adoption.
        if (disposed || applyReturnCleanup == null || !EnsureHouseBinding(route, path) ||
            !cabinTransports.TryGetValue(route.Cabin.EntityId, out string? id)) return false;
        VirtualTransportHandover handover = handovers[id];
        if (handover.Busy || pendingLifts.ContainsKey(id) ||
            handover.Phase is not (null or VirtualTransportPhase.Live)) return false;
        try
        {
            HoldMaintenance(false, route.Id);
            pendingLifts.Add(id, new PendingLift(route.Cabin.EntityId, destination, creative, route.Id));
            DetachHouse(id, route);
            Watch(id);
            return true;
        }
        catch (Exception error)
        {
            // Rollback is only possible while the handover is idle. Once it is busy, the lift and
            // maintenance stay in place for Pump.
            if (!handover.Busy && pendingLifts.Remove(id, out PendingLift? lift))
                ReleaseMaintenance(false, lift.RouteId);
            BindingFailed(route.Cabin.EntityId, error);
            // A busy handover means the detach is already in flight, so the lift is reported as
            // started despite the error.
            return handover.Busy;
        }
    }

    internal void AcceptHouseInsertion(LargeSingleInsertionCheckpoint receipt)
    {
        // Insertion checkpoints are stored under this fixed prefix plus the operation id.
        string key = "gondolacablecar:virtual-transport-" + receipt.OperationId;
        byte[] bytes = api.WorldManager.SaveGame.GetData(key) ??
            throw new InvalidOperationException("Confirmed Large insertion checkpoint is unavailable.");
        Startup.RegisterHouseInsertion(Fence.WorldId, key, bytes);
    }

    internal event Action<Guid>? HouseThawed;

    event Action<Guid> ILargeSingleTravel.HouseThawed
    {
        add => HouseThawed += value;
        remove => HouseThawed -= value;
    }

    /// <summary>
    /// Interface forwarders from ILargeSingleTravel to the internal implementations.
    /// </summary>
    bool ILargeSingleTravel.EnsureHouseBinding(LargeSingleRouteRecord route, OrderedRoutePath path) =>
        EnsureHouseBinding(route, path);

    VirtualTravelMode ILargeSingleTravel.PrepareHouse(LargeSingleRouteRecord route, OrderedRoutePath path) =>
        PrepareHouse(route, path);

    void ILargeSingleTravel.RefreshDormantWatch(long entity) => RefreshDormantWatch(entity);

    void ILargeSingleTravel.ObserveSleepingCabin(long entity) => ObserveSleepingCabin(entity);

    /// <summary>
    /// Binds a Large house cabin. The route record must pass topology validation, and the entry is
    /// matched by entity id or, for house entries, by the house's GUID in "N" form. Any prepared
    /// snapshot is checked against the route before the shared BindNative core runs with the house
    /// footprint.
    /// </summary>
    internal VirtualTransportHandover BindNativeHouse(LargeSingleRouteRecord route, Func<OrderedRoutePath?> path,
        Func<LargeSingleRouteRecord> currentRoute, Action freeze, Action thaw, Action? wake = null,
        VirtualCabinSnapshot? prepared = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!LargeSingleTopology.ValidRecord(route) || !route.Cabin.Exists || route.Cabin.EntityId <= 0)
            throw new InvalidOperationException("Large house has no durable native identity.");
        long entity = route.Cabin.EntityId;
        Guid identity = route.CabinIdentity;
        VirtualTransportStartup.Entry? entry = Startup.Entries.SingleOrDefault(
            e => e.CabinEntityId == entity ||
                 (e.House && e.CabinId == identity.ToString("N")));
        if (entry != null) VirtualTransportStartup.BindHouse(entry, [route]);
        if (prepared != null) LargeSingleTransportIdentity.Validate(prepared, route);
        return BindNative(
            entry,
            entity,
            false,
            route.Id,
            () => false,
            () => HouseDestination(Current(), path()),
            freeze,
            thaw,
            wake,
            prepared,
            () => Current().Id,
            e => LargeSingleTransportIdentity.Matches(e, Current()),
            true);

        // Every destination and owner check re-reads the current route and insists on the same
        // entity id and house identity.
        LargeSingleRouteRecord Current()
        {
            LargeSingleRouteRecord current = currentRoute();
            if (!current.Cabin.Exists || current.Cabin.EntityId != entity || current.CabinIdentity != identity)
                throw new InvalidOperationException("Current Large owner no longer contains this exact house.");
            return current;
        }
    }

    /// <summary>
    /// Records the house owner and returns true once the cabin has a transport. It refuses cabins
    /// already claimed by a Large, Small or Medium owner, or a different house identity. It binds
    /// directly when a startup entry exists or the entity is loaded, otherwise it starts a saved
    /// adoption and returns false.
    /// </summary>
    internal bool EnsureHouseBinding(LargeSingleRouteRecord route, OrderedRoutePath? path)
    {
        long entity = route.Cabin.EntityId;
        if (disposed || !LargeSingleTopology.ValidRecord(route) || !route.Cabin.Exists || entity <= 0 ||
            largeOwners.ContainsKey(entity) || smallOwners.ContainsKey(entity) ||
            mediumOwners.ContainsKey(entity)) return false;
        if (houseOwners.TryGetValue(entity, out HouseOwner? owner) &&
            owner.Route.CabinIdentity != route.CabinIdentity) return false;
        // The owner record is overwritten on every call, so the path and route closures always see
        // the newest values.
        houseOwners[entity] = new HouseOwner(route, path);
        if (cabinTransports.ContainsKey(entity)) return true;
        // While a read is in flight or the failure cooldown runs, the call returns false without
        // trying again.
        if (adoptions.ContainsKey(entity) || Environment.TickCount64 < adoptionRetry.GetValueOrDefault(entity)) return false;
        try
        {
            if (Startup.Entries.Any(e => e.CabinEntityId == entity) ||
                api.World.GetEntityById(entity) != null) { Bind(null); return true; }
            BeginSavedAdoption(entity, false, route.Id, HouseDestination(route, path),
                snapshot => Bind(snapshot),
                error => BindingFailed(entity, error));
        }
        catch (Exception error) { BindingFailed(entity, error); }
        return false;

        void Bind(VirtualCabinSnapshot? saved)
        {
            HouseOwner current = houseOwners[entity];
            // The wake hook raises HouseThawed with the route's house identity so listeners can
            // react after a thaw.
            BindNativeHouse(current.Route, () => houseOwners[entity].Path, () => houseOwners[entity].Route,
                () => { }, () => { }, () => HouseThawed?.Invoke(route.CabinIdentity), saved);
            // A cabin adopted from saved chunks is detached immediately into the dormant form,
            // because it has no live native entity to keep.
            if (saved != null) DetachHouse(cabinTransports[entity], current.Route);
        }
    }

    internal void DetachHouse(string id, LargeSingleRouteRecord route)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        VirtualTransportHandover handover = handovers[id];
        try { handover.DetachHouse(route); }
        finally { if (handover.Busy) Watch(id); }
    }

    private void RestoreHouse(string id, LargeSingleRouteRecord route)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        VirtualTransportHandover handover = handovers[id];
        try { handover.RestoreHouse(route); }
        finally { if (handover.Busy) Watch(id); }
    }

    /// <summary>
    /// Unlike ReturnWasAccepted, a busy handover is not counted here. Only the two return phases
    /// are.
    /// </summary>
    internal bool HouseReturnHasStarted(long entity) =>
        cabinTransports.TryGetValue(entity, out string? id) &&
        handovers.TryGetValue(id, out VirtualTransportHandover? handover) &&
        handover.Phase is VirtualTransportPhase.ReturnAccepted or VirtualTransportPhase.ReturningLive;

    /// <summary>
    /// Stationary house recovery. It requires held maintenance, zero speed, paused motion and a
    /// supported stopped location. Each call performs at most one step and returns true only when
    /// the house is dormant and idle.
    /// </summary>
    internal bool PrepareDormantHouse(LargeSingleRouteRecord route)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (MaintenanceFor(false, route.Id) == null || route.Cabin.Speed != 0 || !route.Cabin.MotionPaused ||
            !LargeSingleCabinLocation.SupportedBy(route, route.Cabin.StoppedLocation))
            throw new InvalidOperationException("Large house recovery requires stationary, located maintenance ownership.");
        if (!EnsureHouseBinding(route, null)) return false;
        string id = cabinTransports[route.Cabin.EntityId];
        VirtualTransportHandover handover = handovers[id];
        if (handover.Busy) return false;
        if (handover.Phase == VirtualTransportPhase.Dormant) return true;
        if (handover.Phase is not (null or VirtualTransportPhase.Live))
            throw new InvalidOperationException("Large house is already returning.");
        Entity? loaded = api.World.GetEntityById(route.Cabin.EntityId);
        if (loaded != null)
        {
            if (!LargeSingleTransportIdentity.Matches(loaded, route))
                throw new InvalidOperationException("Large house identity changed before recovery.");
            // A house with any online player inside is left alone, and the caller retries later.
            if (VirtualTransportOccupancy.HasPlayers(loaded,
                [.. api.World.AllOnlinePlayers.Select(p => p.Entity)])) return false;
            DetachHouse(id, route);
        }
        else if (handover.Phase == null) DetachHouse(id, route);
        else ReadUnloadedHouse(route.Cabin.EntityId, id, route, HouseDestination(route, null));
        return false;
    }

    /// <summary>
    /// Computes where the house floor belongs. With a path, it is the pose at the saved distance
    /// along the route. Without one, it is the saved stopped location lowered by the suspension
    /// datum, which requires zero speed and a location the route supports.
    /// </summary>
    internal static NativeTransportDestination HouseDestination(LargeSingleRouteRecord route, OrderedRoutePath? path)
    {
        if (!route.Cabin.Exists || route.CabinIdentity == Guid.Empty || route.Nodes.Count == 0)
            throw new InvalidOperationException("Large route has no retained house destination.");
        if (path == null)
        {
            CabinStoppedLocation location = route.Cabin.StoppedLocation;
            if (route.Cabin.Speed != 0 || !LargeSingleCabinLocation.SupportedBy(route, location))
                throw new InvalidOperationException("Interrupted Large route has no supported saved house location.");
            return new NativeTransportDestination(
                new Vec3d(location.X, location.Y - route.SuspensionDatum, location.Z),
                location.Yaw, location.Dimension);
        }
        (Vec3d floor, float yaw) = LargeSingleDrive.HousePose(route, path, route.Cabin.DistanceAlongRoute);
        return new NativeTransportDestination(floor, yaw, route.Nodes[0].Dimension);
    }

    internal VirtualTravelMode PrepareHouse(LargeSingleRouteRecord route, OrderedRoutePath path)
    {
        // Any exception becomes a binding failure with a cooldown and a Paused result, so one bad
        // house does not break the caller's tick.
        try { return PrepareHouseCore(route, path); }
        catch (Exception error)
        {
            BindingFailed(route.Cabin.EntityId, error);
            return VirtualTravelMode.Paused;
        }
    }

    /// <summary>
    /// Chooses the house's travel mode for this tick. Native means the footprint is loaded here and
    /// a short distance ahead. Virtual means the house stays dormant. Paused means some step is in
    /// progress or blocked.
    /// </summary>
    private VirtualTravelMode PrepareHouseCore(LargeSingleRouteRecord route, OrderedRoutePath path)
    {
        long entityId = route.Cabin.EntityId;
        if (disposed || VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, route.Id) ||
            MaintenanceFor(false, route.Id) != null ||
            !cabinTransports.TryGetValue(entityId, out string? id) ||
            pendingLifts.ContainsKey(id) ||
            Environment.TickCount64 < adoptionRetry.GetValueOrDefault(entityId))
            return VirtualTravelMode.Paused;
        VirtualTransportHandover handover = handovers[id];
        if (handover.Busy) return VirtualTravelMode.Paused;
        NativeTransportDestination current = HouseDestination(route, path);
        // Uses the current direction, or the last non-neutral one when stopped. If both are zero,
        // the look-ahead pose equals the current pose.
        int direction = route.Cabin.DirectionValue != 0
            ? Math.Sign(route.Cabin.DirectionValue)
            : Math.Sign(route.Cabin.LastNonNeutralDirectionValue);
        // The look-ahead is clamped to the path. For example at distance 2 moving backwards with a
        // look-ahead of 5, the prediction is 0, not -3.
        double predicted = Math.Clamp(route.Cabin.DistanceAlongRoute +
            direction * NativeTransportFootprint.LookAheadDistance(3), 0, path.TotalLength);
        (Vec3d nextFloor, float nextYaw) = LargeSingleDrive.HousePose(route, path, predicted);
        bool ready = NativeTransportFootprint.ReadyHouse(api.World.BlockAccessor,
                current.Floor, current.Yaw, current.Dimension) &&
            NativeTransportFootprint.ReadyHouse(api.World.BlockAccessor,
                nextFloor, nextYaw, current.Dimension);
        if (handover.Phase == VirtualTransportPhase.Dormant)
        {
            // A dormant house stays virtual until both poses are loaded, and its column watch is
            // refreshed meanwhile.
            if (!ready) { RefreshDormantWatch(entityId); return VirtualTravelMode.Virtual; }
            RestoreHouse(id, route);
            return VirtualTravelMode.Paused;
        }
        if (handover.Phase is not (null or VirtualTransportPhase.Live)) return VirtualTravelMode.Paused;
        Entity? cabin = api.World.GetEntityById(entityId);
        if (cabin == null)
        {
            // An unloaded house with a not-yet-durable handover detaches directly. One that is
            // already live needs its saved chunks read first.
            if (handover.Phase == null) DetachHouse(id, route);
            else ReadUnloadedHouse(entityId, id, route, current);
            return VirtualTravelMode.Paused;
        }
        if (!LargeSingleTransportIdentity.Matches(cabin, route))
            throw new InvalidOperationException("Loaded Large house no longer matches its route owner.");
        // A loaded house stays native only while both poses are ready. Otherwise it is detached,
        // unless a player is inside.
        if (ready) return VirtualTravelMode.Native;
        if (VirtualTransportOccupancy.HasPlayers(cabin, [.. api.World.AllOnlinePlayers.Select(p => p.Entity)]))
            return VirtualTravelMode.Paused;
        DetachHouse(id, route);
        return VirtualTravelMode.Paused;
    }

    /// <summary>
    /// Saved-chunk re-read for an unloaded live house. The snapshot is validated against the house
    /// owner current at completion time, not the one at request time.
    /// </summary>
    private void ReadUnloadedHouse(long entity, string id, LargeSingleRouteRecord route,
        NativeTransportDestination pose)
    {
        if (adoptions.ContainsKey(entity)) return;
        BeginNativeRead(entity, false, route.Id, pose,
            snapshot =>
            {
                LargeSingleRouteRecord current = houseOwners[entity].Route;
                LargeSingleTransportIdentity.Validate(snapshot, current);
                preparedCaptures[id] = snapshot;
                DetachHouse(id, current);
            },
            error => BindingFailed(entity, error), id);
    }

    internal long ReserveInsertionGeneration() => ReserveGeneration();

    internal void AcceptMediumInsertion(MediumInsertionCheckpoint receipt)
    {
        string key = "gondolacablecar:virtual-transport-" + receipt.OperationId;
        byte[] bytes = api.WorldManager.SaveGame.GetData(key) ??
            throw new InvalidOperationException("Confirmed insertion checkpoint is unavailable.");
        Startup.RegisterMediumInsertion(Fence.WorldId, key, bytes);
    }

    /// <summary>
    /// Large-route counterpart of BeginHouseLift. An empty-cabin check applies for pickups, then
    /// maintenance, a pending lift, a detach and Pump supervision, with the same rollback rules.
    /// </summary>
    internal bool BeginLargeLift(RouteRecord route, OrderedRoutePath path,
        NativeTransportDestination destination, bool creative)
    {
        if (destination.Pickup != null &&
            !CabinLiftingContents.Empty(api.World.GetEntityById(route.Cabin.EntityId))) return false;
        if (disposed || applyReturnCleanup == null || !EnsureLargeBinding(route, path) ||
            !cabinTransports.TryGetValue(route.Cabin.EntityId, out string? id)) return false;
        VirtualTransportHandover handover = handovers[id];
        if (handover.Busy || pendingLifts.ContainsKey(id) ||
            handover.Phase is not (null or VirtualTransportPhase.Live)) return false;
        try
        {
            HoldMaintenance(false, route.RouteId);
            pendingLifts.Add(id, new PendingLift(route.Cabin.EntityId, destination, creative, route.RouteId));
            Detach(id, route, null);
            Watch(id);
            return true;
        }
        catch (Exception error)
        {
            if (!handover.Busy && pendingLifts.Remove(id, out PendingLift? lift))
                ReleaseMaintenance(false, lift.RouteId);
            BindingFailed(route.Cabin.EntityId, error);
            return handover.Busy;
        }
    }

    /// <summary>
    /// Pump step for a lift. It returns true while the lift still needs ticks. Retirement releases
    /// maintenance and returns false. A dormant cabin starts the durable return. Any other phase is
    /// an error that Pump logs once and retries.
    /// </summary>
    private bool AdvancePendingLift(string id)
    {
        if (!pendingLifts.TryGetValue(id, out PendingLift? lift)) return false;
        VirtualTransportHandover handover = handovers[id];
        if (handover.Busy) return true;
        if (handover.Phase == VirtualTransportPhase.Retired)
        {
            pendingLifts.Remove(id);
            ReleaseMaintenance(false, lift.RouteId);
            return false;
        }
        if (handover.Phase != VirtualTransportPhase.Dormant)
            throw new InvalidOperationException("Pending lift lost dormant ownership.");
        BeginDormantReturn(lift.CabinId, lift.Destination, lift.Creative);
        return true;
    }

    /// <summary>
    /// Returns one removed cabin from a fully dormant Small fleet under held fleet maintenance. The
    /// step expects the circuit revision to advance by one. The caller's maintenance lease is kept
    /// and disposed when the return chain finishes.
    /// </summary>
    internal bool BeginSmallFleetReturn(SmallCircuitRecord circuit,
        long removed, SmallCircuitPath path, SmallFleetLayout layout,
        NativeTransportDestination destination, bool creative,
        IDisposable maintenance)
    {
        if (disposed || applyReturnCleanup == null || currentSmallCircuit == null ||
            !fleetMaintenance.Contains(circuit.CircuitId) || !FleetIsDormant(circuit) ||
            !cabinTransports.TryGetValue(removed, out string? id) ||
            pendingSmallReturns.ContainsKey(id)) return false;
        pendingSmallReturns.Add(id, new(
            circuit.CircuitId, checked(circuit.Revision + 1), path, maintenance)
        { Removed = removed, Layout = layout, Destination = destination, Creative = creative });
        try { StartSmallReturn(id, pendingSmallReturns[id]); return true; }
        catch
        {
            // Once the receipt is accepted, recovery resumes beside the
            // persisted coordinator; only pre-accept failure rolls back.
            if (handovers[id].Busy) return true;
            pendingSmallReturns.Remove(id);
            throw;
        }
    }

    /// <summary>
    /// Returns every excess cabin named by the layout from a dormant fleet. The cabins are ordered
    /// by newest addition sequence, with ties broken by ordinal cabin id, and only the first is
    /// started now while the rest wait in Remaining. Direction must be 1 or -1.
    /// </summary>
    internal bool BeginSmallOverflowReturn(SmallCircuitRecord circuit, SmallCircuitPath path,
        SmallFleetLayout layout, NativeTransportDestination destination, bool creative,
        int direction, IDisposable maintenance)
    {
        if (disposed || applyReturnCleanup == null || currentSmallCircuit == null ||
            direction is not (1 or -1) ||
            !fleetMaintenance.Contains(circuit.CircuitId) || !FleetIsDormant(circuit)) return false;
        // Excess cabins return newest first; the last one carries the
        // post-removal layout.
        var excess = layout.ExcessCabinIds.ToHashSet(StringComparer.Ordinal);
        long[] orderedExcess = circuit.Cabins
            .Where(c => excess.Contains(c.CabinId))
            .OrderByDescending(c => c.AdditionSequence)
            .ThenBy(c => c.CabinId, StringComparer.Ordinal)
            .Select(c => c.EntityId)
            .ToArray();
        // The layout must name at least one cabin, every excess id must be a member, and the
        // offsets must cover exactly the remaining members. For example 5 cabins with 2 excess
        // need 3 offsets, all for non-excess cabins.
        if (orderedExcess.Length == 0 || orderedExcess.Length != excess.Count ||
            circuit.Cabins.Where(c => !excess.Contains(c.CabinId)).Any(c => !layout.Offsets.ContainsKey(c.CabinId)) ||
            layout.Offsets.Count != circuit.Cabins.Count - orderedExcess.Length) return false;
        string id = cabinTransports[orderedExcess[0]];
        if (pendingSmallReturns.ContainsKey(id)) return false;
        pendingSmallReturns.Add(id, new(
            circuit.CircuitId, checked(circuit.Revision + 1), path, maintenance)
            { Removed = orderedExcess[0], Remaining = orderedExcess.Skip(1).ToArray(), Layout = layout,
              Destination = destination, Creative = creative, ResumeDirection = direction });
        try { StartSmallReturn(id, pendingSmallReturns[id]); return true; }
        catch
        {
            if (handovers[id].Busy) return true;
            pendingSmallReturns.Remove(id);
            throw;
        }
    }

    /// <summary>
    /// Checks that the circuit is still at the expected prior revision, fully dormant and still
    /// mapped to this transport. Only the last cabin in the chain gets a prepared layout carrying
    /// the resume direction.
    /// </summary>
    private void StartSmallReturn(string id, PendingSmallReturn operation)
    {
        SmallCircuitRecord current = currentSmallCircuit!(operation.Circuit) ??
            throw new InvalidOperationException("Pending return has no current circuit.");
        if (current.Revision != operation.ExpectedRevision - 1 || !FleetIsDormant(current) ||
            cabinTransports.GetValueOrDefault(operation.Removed) != id)
            throw new InvalidOperationException("Pending return fleet ownership changed.");
        VirtualTransportFleetReturnLayout? leadLayout = null;
        if (operation.Remaining.Length == 0)
        {
            leadLayout = VirtualTransportFleetReturnLayout.Prepare(
                current, operation.Removed, operation.Path, operation.Layout);
            leadLayout.ResumeDirection = operation.ResumeDirection;
        }
        BeginDormantReturn(operation.Removed, operation.Destination, operation.Creative, leadLayout);
    }

    /// <summary>
    /// Pump step for a fleet return. While the handover is busy it waits. A dormant cabin starts
    /// its return. After retirement it checks the new revision and either queues the next cabin
    /// under its own transport id or finishes by rebinding the fleet and releasing maintenance.
    /// </summary>
    private bool AdvanceSmallReturn(string id)
    {
        if (!pendingSmallReturns.TryGetValue(id, out PendingSmallReturn? operation)) return false;
        VirtualTransportHandover handover = handovers[id];
        if (handover.Busy) return true;
        if (handover.Phase == VirtualTransportPhase.Dormant)
        {
            StartSmallReturn(id, operation);
            return true;
        }
        if (handover.Phase != VirtualTransportPhase.Retired)
            throw new InvalidOperationException("Accepted small return lost its durable operation.");
        // Complete the guarded fleet mutation before route motion may begin.
        // A further return owner is started only from the updated circuit.
        SmallCircuitRecord? circuit = currentSmallCircuit!(operation.Circuit);
        // A missing circuit skips the revision checks and goes straight to cleanup.
        if (circuit != null)
        {
            if (circuit.Revision != operation.ExpectedRevision ||
                (operation.Remaining.Length == 0 && circuit.NeedsRedistribution))
                throw new InvalidOperationException("Fleet changed outside the return reservation; do not restore cabins on an old path.");
            if (operation.Remaining.Length != 0)
            {
                if (!EnsureSmallBindings(circuit, operation.Path))
                    throw new InvalidOperationException("Remaining return fleet lost ownership.");
                long removed = operation.Remaining[0];
                string nextId = cabinTransports[removed];
                // The with-expression copies the record, including its non-positional fields such
                // as Layout, Destination, Creative and ResumeDirection. Only the removed cabin,
                // remaining list and expected revision change.
                PendingSmallReturn next = operation with
                {
                    Removed = removed,
                    Remaining = operation.Remaining.Skip(1).ToArray(),
                    ExpectedRevision = checked(circuit.Revision + 1)
                };
                // The next step is added before the current one is removed, then watched.
                // Returning false lets Pump drop the current id from pending.
                pendingSmallReturns.Add(nextId, next);
                pendingSmallReturns.Remove(id);
                Watch(nextId);
                return false;
            }
            ObserveRedistributedFleet(circuit, operation.Path);
        }
        pendingSmallReturns.Remove(id);
        operation.Maintenance.Dispose();
        // Only overflow returns carry a direction, and only they wake the Small runtime to resume
        // motion after the chain.
        if (operation.ResumeDirection != 0)
            GondolaCableCarModSystem.For(api)?.SmallRuntime?.Wake(operation.Circuit);
        return false;
    }

    /// <summary>
    /// Exception barrier around PrepareLargeCore. A failure starts the adoption cooldown and
    /// reports Paused.
    /// </summary>
    public VirtualTravelMode PrepareLarge(RouteRecord route, OrderedRoutePath path, float dt)
    {
        try { return PrepareLargeCore(route, path, dt); }
        catch (Exception error)
        {
            // One malformed saved cabin must not abort the Large manager's
            // tick; retry on the ordinary cadence and let other routes run.
            BindingFailed(route.Cabin.EntityId, error);
            return VirtualTravelMode.Paused;
        }
    }

    /// <summary>
    /// Chooses a Large cabin's travel mode from footprint readiness at its current pose and at a
    /// pose predicted ahead along its direction of travel. Locks, maintenance, pending lifts,
    /// cooldowns and busy handovers all report Paused without further work.
    /// </summary>
    private VirtualTravelMode PrepareLargeCore(RouteRecord route, OrderedRoutePath path, float dt)
    {
        if (VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, route.RouteId))
            return VirtualTravelMode.Paused;
        long entityId = route.Cabin.EntityId;
        if (disposed || !cabinTransports.TryGetValue(entityId, out string? id)) return VirtualTravelMode.Paused;
        if (MaintenanceFor(false, route.RouteId) != null) return VirtualTravelMode.Paused;
        if (pendingLifts.ContainsKey(id)) return VirtualTravelMode.Paused;
        if (Environment.TickCount64 < adoptionRetry.GetValueOrDefault(entityId)) return VirtualTravelMode.Paused;
        VirtualTransportHandover handover = handovers[id];
        if (handover.Busy) return VirtualTravelMode.Paused;
        RoutePose pose = RouteTopology.PoseAtDistance(path, route.Cabin.DistanceAlongRoute);
        // The cabin floor sits 5.625 below the cable pose, and its yaw is the path yaw turned a
        // quarter turn. LargeDestination uses the same rule.
        float yaw = (float)(pose.Yaw + Math.PI / 2);
        Vec3d floor = pose.Position.Clone(); floor.Y -= 5.625;
        int dimension = path.OrderedNodes[0].Dimension;
        bool viking = route.Cabin.Variant == "viking";
        bool ready = NativeTransportFootprint.Ready(api.World.BlockAccessor, floor,
            yaw, dimension, false, viking);
        int direction = Math.Sign(route.Cabin.DirectionValue);
        // The look-ahead speed is at least the variant's maximum speed, so the prediction is never
        // shorter than at full speed.
        double speed = Math.Max(route.Cabin.Speed,
            GondolaCabinSimulation.MaximumSpeed(config, route.Cabin.Variant));
        double predicted = route.Cabin.DistanceAlongRoute +
            direction * NativeTransportFootprint.LookAheadDistance(speed);
        RoutePose next = RouteTopology.PoseAtDistance(
            path, Math.Clamp(predicted, 0, path.TotalLength));
        Vec3d nextFloor = next.Position.Clone();
        nextFloor.Y -= 5.625;
        // nextReady is false whenever the current pose is not ready, so it captures both
        // conditions.
        bool nextReady = ready && NativeTransportFootprint.Ready(api.World.BlockAccessor, nextFloor,
            (float)(next.Yaw + Math.PI / 2), dimension, false, viking);
        if (handover.Phase == VirtualTransportPhase.Dormant)
        {
            if (!nextReady) { RefreshDormantWatch(entityId); return VirtualTravelMode.Virtual; }
            Restore(id, route, null);
            return VirtualTravelMode.Paused;
        }
        if (handover.Phase is not (null or VirtualTransportPhase.Live)) return VirtualTravelMode.Paused;
        var cabin = api.World.GetEntityById(entityId);
        if (cabin == null)
        {
            // Never clone saved cabins synchronously in a game Tick; physics
            // stays paused until the reader finishes.
            if (handover.Phase == null) Detach(id, route, null);
            else ReadUnloadedLive(entityId, id, route, null, new NativeTransportDestination(floor, yaw, dimension));
            // Paused either way. The cabin comes back on a later tick once the detach or read
            // completes.
            return VirtualTravelMode.Paused;
        }
        if (nextReady) return VirtualTravelMode.Native;
        EntityPlayer?[] contentPlayers = [..api.World.AllOnlinePlayers.Select(p => p.Entity)];
        if (VirtualTransportOccupancy.HasPlayers(cabin, contentPlayers))
            return VirtualTravelMode.Paused;
        // No player inside and the footprint ahead is not ready, so the cabin is dematerialised.
        Detach(id, route, null);
        return VirtualTravelMode.Paused;
    }

    // One whole small fleet is resolved together each Tick; virtual members
    // are reported through the returned set.
    public bool PrepareSmall(SmallCircuitRecord circuit, SmallCircuitPath path, float dt,
        out IReadOnlySet<long> virtualCabins)
    {
        try { return PrepareSmallCore(circuit, path, dt, out virtualCabins); }
        catch (Exception error)
        {
            // Treat this as one failed fleet resolution at its leader.
            BindingFailed(circuit.Cabins.FirstOrDefault()?.EntityId ?? 0, error);
            virtualFleet.Clear();
            virtualCabins = virtualFleet;
            return false;
        }
    }

    /// <summary>
    /// Evaluates the fleet cabin by cabin and returns true only when every member is either ready
    /// to stay native or dormant and still unready. Any member needing work triggers at most one
    /// detach, restore or read and ends the pass with false.
    /// </summary>
    private bool PrepareSmallCore(SmallCircuitRecord circuit, SmallCircuitPath path, float dt,
        out IReadOnlySet<long> virtualCabins)
    {
        virtualFleet.Clear();
        virtualCabins = virtualFleet;
        if (VirtualTransportInteractionLocks.IsRouteLocked(api.World, true, circuit.CircuitId)) return false;
        if (fleetMaintenance.Contains(circuit.CircuitId)) return false;
        if (disposed || circuit.Structures.Count == 0) return false;
        int dimension = circuit.Structures[0].Dimension;
        foreach (SmallCabinRecord member in circuit.Cabins)
        {
            if (!cabinTransports.TryGetValue(member.EntityId, out string? id)) return false;
            if (Environment.TickCount64 < adoptionRetry.GetValueOrDefault(member.EntityId)) return false;
            VirtualTransportHandover handover = handovers[id];
            if (handover.Busy) return false;
            (Vec3d floor, float yaw) = SmallFleetMotion.Pose(path, circuit.Progress + member.Offset);
            bool ready = NativeTransportFootprint.Ready(api.World.BlockAccessor, floor, yaw, dimension, true, false);
            // A stopped circuit predicts along its configured direction rather than its zero
            // speed.
            int direction = Math.Sign(circuit.Speed == 0 ? circuit.Direction : circuit.Speed);
            (Vec3d predictedFloor, float predictedYaw) = SmallFleetMotion.Pose(path,
                circuit.Progress + member.Offset + direction *
                NativeTransportFootprint.LookAheadDistance(6));
            bool nextReady = ready && NativeTransportFootprint.Ready(api.World.BlockAccessor, predictedFloor,
                predictedYaw, dimension, true, false);
            if (handover.Phase == VirtualTransportPhase.Dormant)
            {
                if (nextReady)
                {
                    // One restore ends the pass. The fleet is re-evaluated on the next tick, after
                    // the restore settles.
                    Restore(id, null, circuit);
                    return false;
                }
                RefreshDormantWatch(member.EntityId);
                virtualFleet.Add(member.EntityId);
                continue;
            }
            if (handover.Phase is not (null or VirtualTransportPhase.Live)) return false;
            var cabin = api.World.GetEntityById(member.EntityId);
            if (cabin == null)
            {
                if (handover.Phase == null) Detach(id, null, circuit);
                else
                    ReadUnloadedLive(member.EntityId, id, null, circuit,
                        new NativeTransportDestination(floor, yaw, dimension));
                return false;
            }
            if (nextReady) continue;
            EntityPlayer?[] contentPlayers = [..api.World.AllOnlinePlayers.Select(p => p.Entity)];
            if (VirtualTransportOccupancy.HasPlayers(cabin, contentPlayers))
                return false;
            Detach(id, null, circuit);
            return false;
        }
        return true;
    }

    /// <summary>
    /// True when the startup authority holds a durable record for this entity id.
    /// </summary>
    internal bool HasSavedCabin(long entityId) => Startup.Authority.Owns(entityId);

    /// <summary>
    /// Refreshes the column watch, and queues the cabin for a wake check if it is dormant.
    /// </summary>
    internal void ObserveSleepingCabin(long entityId)
    {
        RefreshDormantWatch(entityId);
        // A one-shot owner callback is not guaranteed, so a dormant cabin is
        // queued for re-evaluation here.
        if (cabinTransports.TryGetValue(entityId, out string? id) &&
            handovers[id].Phase == VirtualTransportPhase.Dormant) QueueWake(entityId);
    }

    /// <summary>
    /// A naturally loaded chunk column queues every dormant cabin whose footprint covers it.
    /// </summary>
    private void OnNaturalColumnLoaded(Vec2i pos, IWorldChunk[] chunks)
        { foreach (long id in dormantIndex.At(pos.X, pos.Y)) QueueWake(id); }

    /// <summary>
    /// Duplicate wakes are ignored while queued. The 100 ms wake timer starts on demand.
    /// </summary>
    private void QueueWake(long id)
    {
        if (disposed || !wakeQueued.Add(id)) return;
        wakeQueue.Enqueue(id);
        if (wakeListener == 0) wakeListener = api.Event.RegisterGameTickListener(PumpWakes, 100);
    }

    /// <summary>
    /// Handles at most 8 wakes per tick, for example 20 queued ids take 3 ticks. The count is fixed
    /// before the loop, so ids re-queued during this pass wait for the next one.
    /// </summary>
    private void PumpWakes(float dt)
    {
        int count = Math.Min(8, wakeQueue.Count);
        for (int i = 0; i < count; i++)
        {
            long id = wakeQueue.Dequeue();
            wakeQueued.Remove(id);
            if (!cabinTransports.TryGetValue(id, out string? transport)) continue;
            VirtualTransportHandover handover = handovers[transport];
            // A cabin that became live no longer needs its column watch.
            if (handover.Phase == VirtualTransportPhase.Live) dormantIndex.Remove(id);
            else if (handover.Busy)
                QueueWake(id);
            else if (largeOwners.TryGetValue(id, out LargeOwner? large) &&
                VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, large.Route.RouteId))
                QueueWake(id);
            else if (smallOwners.TryGetValue(id, out SmallOwner? owner) &&
                VirtualTransportInteractionLocks.IsRouteLocked(api.World, true, owner.Circuit.CircuitId))
                QueueWake(id);
            else if (mediumOwners.TryGetValue(id, out MediumOwner? medium) &&
                     VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, medium.Circuit.CircuitId))
                QueueWake(id);
            else if (houseOwners.TryGetValue(id, out HouseOwner? house) &&
                     VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, house.Route.Id))
                QueueWake(id);
            else
            {
                // Owners with a path rerun their normal Prepare call, and a Paused or false result
                // re-queues the cabin. Owners without a path are restored directly when the
                // footprint at their stationary destination is ready and no maintenance holds the
                // route.
                bool retry = false;
                if (largeOwners.TryGetValue(id, out large))
                {
                    if (large.Path != null)
                        retry = PrepareLarge(large.Route, large.Path, 0) == VirtualTravelMode.Paused;
                    else if (MaintenanceFor(false, large.Route.RouteId) == null &&
                        handover.Phase == VirtualTransportPhase.Dormant)
                    {
                        try
                        {
                            // This retry is independent of the Large manager,
                            // which may already have stopped its motion owner.
                            NativeTransportDestination restoreTarget = LargeDestination(large.Route, null);
                            if (NativeTransportFootprint.Ready(api.World.BlockAccessor,
                                restoreTarget.Floor, restoreTarget.Yaw, restoreTarget.Dimension,
                                false, large.Route.Cabin.Variant == "viking"))
                                Restore(transport, large.Route, null);
                        }
                        catch (Exception error) { BindingFailed(id, error); }
                    }
                }
                else if (smallOwners.TryGetValue(id, out owner))
                {
                    if (owner.Path != null)
                        retry = !PrepareSmall(owner.Circuit, owner.Path, 0, out _);
                    else if (!fleetMaintenance.Contains(owner.Circuit.CircuitId) &&
                        handover.Phase == VirtualTransportPhase.Dormant)
                    {
                        try
                        {
                            NativeTransportDestination restoreTarget = SmallDestination(owner);
                            if (NativeTransportFootprint.Ready(api.World.BlockAccessor, restoreTarget.Floor,
                                restoreTarget.Yaw, restoreTarget.Dimension, true, false))
                                Restore(transport, null, owner.Circuit);
                        }
                        catch (Exception error) { BindingFailed(id, error); }
                    }
                }
                else if (mediumOwners.TryGetValue(id, out medium))
                {
                    if (medium.Path != null)
                        retry = !PrepareMedium(medium.Circuit, medium.Path, out _);
                    else if (MaintenanceFor(false, medium.Circuit.CircuitId) == null &&
                        handover.Phase == VirtualTransportPhase.Dormant)
                    {
                        try
                        {
                            NativeTransportDestination restoreTarget = MediumDestination(medium);
                            if (NativeTransportFootprint.Ready(api.World.BlockAccessor,
                                restoreTarget.Floor, restoreTarget.Yaw, restoreTarget.Dimension,
                                false, medium.Cabin.Variant == "viking"))
                                Restore(transport, null, null, medium.Circuit);
                        }
                        catch (Exception error) { BindingFailed(id, error); }
                    }
                }
                else if (houseOwners.TryGetValue(id, out house))
                {
                    if (house.Path != null)
                        retry = PrepareHouse(house.Route, house.Path) == VirtualTravelMode.Paused;
                    else if (MaintenanceFor(false, house.Route.Id) == null &&
                        handover.Phase == VirtualTransportPhase.Dormant)
                    {
                        try
                        {
                            NativeTransportDestination restore = HouseDestination(house.Route, null);
                            if (NativeTransportFootprint.ReadyHouse(api.World.BlockAccessor,
                                restore.Floor, restore.Yaw, restore.Dimension))
                                RestoreHouse(transport, house.Route);
                        }
                        catch (Exception error) { BindingFailed(id, error); }
                    }
                }
                // The retry joins the back of the queue, so other cabins are served first.
                if (retry) QueueWake(id);
            }
        }
        // Stops the wake timer once nothing is queued.
        if (wakeQueue.Count == 0 && wakeListener != 0)
        {
            api.Event.UnregisterGameTickListener(wakeListener);
            wakeListener = 0;
        }
    }

    /// <summary>
    /// Tracks the footprint columns of a dormant cabin at its owner's current destination. A cabin
    /// that is not dormant, or not bound, is dropped from the index.
    /// </summary>
    internal void RefreshDormantWatch(long cabinId)
    {
        if (!cabinTransports.TryGetValue(cabinId, out string? id) ||
            handovers[id].Phase != VirtualTransportPhase.Dormant)
        { dormantIndex.Remove(cabinId); return; }
        if (largeOwners.TryGetValue(cabinId, out LargeOwner? large))
        {
            NativeTransportDestination destination = LargeDestination(large.Route, large.Path);
            dormantIndex.Track(cabinId, NativeTransportFootprint.Columns(destination.Floor,
                destination.Yaw, false, large.Route.Cabin.Variant == "viking"));
        }
        else if (smallOwners.TryGetValue(cabinId, out SmallOwner? owner))
        {
            NativeTransportDestination destination = SmallDestination(owner);
            dormantIndex.Track(cabinId, NativeTransportFootprint.Columns(destination.Floor,
                destination.Yaw, true, false));
        }
        else if (mediumOwners.TryGetValue(cabinId, out MediumOwner? medium))
        {
            NativeTransportDestination destination = MediumDestination(medium);
            dormantIndex.Track(cabinId, NativeTransportFootprint.Columns(destination.Floor,
                destination.Yaw, false, medium.Cabin.Variant == "viking"));
        }
        else if (houseOwners.TryGetValue(cabinId, out HouseOwner? house))
        {
            NativeTransportDestination destination = HouseDestination(house.Route, house.Path);
            dormantIndex.Track(cabinId, NativeTransportFootprint.HouseColumns(
                destination.Floor, destination.Yaw));
        }
    }

    /// <summary>
    /// Large route owner with the path used for destinations. The path is always present here.
    /// </summary>
    private sealed record LargeOwner(RouteRecord Route, OrderedRoutePath Path);
    // Retain the exact resolved circuit with its oriented infrastructure path.
    private sealed record SmallOwner(SmallCircuitRecord Circuit, SmallCabinRecord Cabin,
        SmallCircuitPath? Path)
    { internal float? FixedYaw; }
    /// <summary>
    /// House owner. A null path means the house is placed at its saved stopped location.
    /// </summary>
    private sealed record HouseOwner(LargeSingleRouteRecord Route, OrderedRoutePath? Path);

    // A purchased lift is held under maintenance until its dormant return
    // completes.
    private sealed record PendingLift(long CabinId, NativeTransportDestination Destination,
        bool Creative, string RouteId);

    /// <summary>
    /// Wires owner stores into return handling, and can only run once per session. It sets the
    /// writer's owner-save capture, sets the circuit lookup, and installs the cleanup dispatcher.
    /// It then re-attaches each saved return that was accepted or already returning, in revision
    /// order with ordinal id as the tie-breaker, using a cleanup-only adapter.
    /// </summary>
    internal void ConfigureReturnRecovery(GondolaRouteManager large, SmallCircuitStore small,
        MediumCircuitStore? medium = null, LargeSingleRouteStore? house = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (applyReturnCleanup != null) throw new InvalidOperationException("Return owners already configured.");
        Writer.CaptureOwnerSaves = () => MediumTransportOwnerCapture.IncludeHouse(
            MediumTransportOwnerCapture.Include([large.CaptureTransportOwnerSave(), small.CaptureTransportOwnerSave()], medium), house);
        currentSmallCircuit = small.Find;
        // The receipt's fields choose the store: a house route first, then a Medium circuit, then
        // a Small circuit, and otherwise the Large route manager.
        applyReturnCleanup = receipt =>
        {
            if (receipt.HouseRoute != null)
            {
                if (house == null) throw new InvalidOperationException("Large house return store is not available.");
                house.ApplyConfirmedReturn(receipt);
            }
            else if (receipt.MediumCircuit != null)
            {
                if (medium == null) throw new InvalidOperationException("Medium return store is not available.");
                medium.ApplyConfirmedReturn(receipt);
            }
            else if (receipt.SmallCircuit != null) small.ApplyConfirmedReturn(receipt);
            else large.ApplyConfirmedReturn(receipt);
        };
        // Returns recover in durable sequence order.
        foreach (VirtualTransportStartup.Entry entry in Startup.Entries
            .Where(e => e.Phase is VirtualTransportPhase.ReturnAccepted
                or VirtualTransportPhase.ReturningLive)
            .OrderBy(e => e.Revision).ThenBy(e => e.Id, StringComparer.Ordinal))
        {
            byte[] bytes = api.WorldManager.SaveGame.GetData(entry.Key) ??
                throw new InvalidOperationException("Return journal disappeared.");
            var checkpoint = VirtualTransportCheckpoint.Decode(bytes, Fence.WorldId);
            VirtualTransportEntry state = SerializerUtil.Deserialize<VirtualTransportLedgerSave>(checkpoint.Ledger).Entries.Single();
            if (state.Returns?.Intent == null)
                throw new InvalidOperationException("Return journal lacks durable owner cleanup identity.");
            if (entry.Phase == VirtualTransportPhase.Retired) { applyReturnCleanup(checkpoint); continue; }
            VirtualCabinSnapshot snapshot = VirtualCabinSnapshotCodec.Decode(state.Snapshot);
            // The return's own first entity is preferred, falling back to the snapshot root, and
            // its saved pose becomes the return target.
            NativeTransportEntity root = state.Returns.Entities.FirstOrDefault() ?? snapshot.Entities[0];
            Entity captured = api.World.ClassRegistry.CreateEntity(root.ClassName) ??
                throw new InvalidOperationException("Return entity class is unavailable.");
            VirtualCabinSnapshotCodec.ReadEntity(root, captured, api.World.RemappedEntities);
            NativeTransportDestination target = new(captured.Pos.XYZ, captured.Pos.Yaw, captured.Pos.Dimension);
            // The cleanup-only adapter cannot recapture a cabin. It reports every footprint as
            // ready, every destination as the saved target, and its proof poll as not done, so it
            // only supports finishing the stored return.
            var cleanupAdapter = new NativeTransportHandoverWorld(api, entry.Id, ReserveGeneration,
                () => throw new InvalidOperationException("Returning cabin cannot be recaptured."),
                () => { }, () => { }, Gate,
                _ => true, _ => target, entry.Small, entry.RouteId,
                () => state.EntityIds, _ => false, Writer, null, null, null);
            cleanupAdapter.ConfigureReturn(target, false, Reader,
                () => CompleteStoredReturn(entry.Key));
            nativeWorlds.Add(entry.Id, cleanupAdapter);
            // A failed attach is tolerated only when a busy handover remains to finish the work in
            // the background.
            try { Attach(entry, cleanupAdapter); }
            catch { if (!handovers.TryGetValue(entry.Id, out VirtualTransportHandover? active) || !active.Busy) throw; }
        }
    }

    /// <summary>
    /// Reads the confirmed return receipt from the save by key and applies owner cleanup for it.
    /// </summary>
    private void CompleteStoredReturn(string key)
    {
        if (applyReturnCleanup == null) throw new InvalidOperationException("Return owner cleanup is not configured.");
        byte[] bytes = api.WorldManager.SaveGame.GetData(key) ?? throw new InvalidOperationException("Return receipt is missing.");
        applyReturnCleanup(VirtualTransportCheckpoint.Decode(bytes, Fence.WorldId));
    }

    /// <summary>
    /// Builds a recovery plan from the cabin's registered handover. It throws when the cabin has no
    /// transport.
    /// </summary>
    internal VirtualTransportRecoveryPlan PrepareDormantRecovery(long cabinEntityId, bool creative)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!cabinTransports.TryGetValue(cabinEntityId, out string? id) ||
            !handovers.TryGetValue(id, out VirtualTransportHandover? handover))
            throw new InvalidOperationException("Cabin has no registered durable transport.");
        return handover.PrepareRecovery(api.World,
            name => api.World.ClassRegistry.CreateEntity(name),
            creative, api.World.RemappedEntities, api);
    }

    /// <summary>
    /// Starts the durable return of an idle dormant cabin. Exactly one owner kind must claim the
    /// cabin, and return cleanup must be configured. The adapter is armed with destination,
    /// creative mode and the completion callback before the handover begins, and Pump watches it if
    /// it becomes busy.
    /// </summary>
    internal void BeginDormantReturn(long cabinEntityId, NativeTransportDestination destination,
        bool creative, VirtualTransportFleetReturnLayout? fleetLayout = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!cabinTransports.TryGetValue(cabinEntityId, out string? id) ||
            !handovers.TryGetValue(id, out VirtualTransportHandover? handover) ||
            !nativeWorlds.TryGetValue(id, out NativeTransportHandoverWorld? cleanupWorld) ||
            handover.Busy || handover.Phase != VirtualTransportPhase.Dormant)
            throw new InvalidOperationException("Cabin is not ready for durable return.");
        RouteRecord? largeRoute = largeOwners.GetValueOrDefault(cabinEntityId)?.Route;
        SmallCircuitRecord? smallCircuit = smallOwners.GetValueOrDefault(cabinEntityId)?.Circuit;
        MediumCircuitRecord? mediumCircuit = mediumOwners.GetValueOrDefault(cabinEntityId)?.Circuit;
        LargeSingleRouteRecord? houseRoute = houseOwners.GetValueOrDefault(cabinEntityId)?.Route;
        // Counts the owner tables holding this cabin. Zero or several owners make the route
        // cleanup ambiguous, so the return is refused.
        int cleanupOwners = (largeRoute != null ? 1 : 0) + (smallCircuit != null ? 1 : 0) +
            (mediumCircuit != null ? 1 : 0) + (houseRoute != null ? 1 : 0);
        if (cleanupOwners != 1)
            throw new InvalidOperationException("Return has no unique route owner.");
        if (applyReturnCleanup == null)
            throw new InvalidOperationException("Return owner cleanup is not configured.");
        // Arm the cleanup before the coordinator may advance and possibly
        // self-retire within this same stack.
        cleanupWorld.ConfigureReturn(destination, creative, Reader,
            () => CompleteStoredReturn(handover.Key));
        try { handover.ReturnDormant(largeRoute, smallCircuit, fleetLayout, mediumCircuit, houseRoute); }
        finally { if (handover.Busy) Watch(id); }
    }

    /// <summary>
    /// Releases a retired return. Every durable member still mapped to this transport loses its
    /// binding, owner records, watch, cooldown and adoption warning. The transport's adapter,
    /// capture, probe and handover are then disposed or dropped.
    /// </summary>
    private void ForgetCompletedReturn(string id, VirtualTransportHandover handover)
    {
        if (handover.Busy || handover.Phase != VirtualTransportPhase.Retired)
            throw new InvalidOperationException("Cannot release a pending return coordinator.");
        foreach (long member in handover.DurableMembers)
        {
            // Forget every member an operation owned, not just the captured
            // leader; removed-member return sets have multiple cabin IDs.
            if (!cabinTransports.TryGetValue(member, out string? owner) || owner != id) continue;
            cabinTransports.Remove(member);
            largeOwners.Remove(member);
            smallOwners.Remove(member);
            mediumOwners.Remove(member);
            houseOwners.Remove(member);
            dormantIndex.Remove(member);
            wakeQueued.Remove(member);
            adoptionRetry.Remove(member);
            warned.Remove($"adoption:{member}");
        }
        nativeWorlds.Remove(id);
        preparedCaptures.Remove(id);
        if (nativeProofs.Remove(id, out NativeTransportPersistenceProbe? probe))
            probe.Dispose();
        handovers.Remove(id);
        handover.Dispose();
        warned.Remove(id);
    }

    // Newly observed routes are bound from a registered or loaded cabin, or
    // adopted from saved chunk data.
    internal bool EnsureLargeBinding(RouteRecord route, OrderedRoutePath path)
    {
        // Entity ids of zero or less can never be bound.
        long id = route.Cabin.EntityId;
        if (id <= 0) return false;
        // The owner record is replaced whenever the route or path reference changes, so the Bind
        // closures see the newest objects.
        if (!largeOwners.TryGetValue(id, out LargeOwner? owner) || owner.Route != route || owner.Path != path)
            largeOwners[id] = new(route, path);
        if (cabinTransports.ContainsKey(id)) return true;
        if (adoptions.ContainsKey(id) || Environment.TickCount64 < adoptionRetry.GetValueOrDefault(id)) return false;
        try
        {
            // A startup entry or a loaded entity binds immediately. Otherwise an asynchronous
            // saved adoption starts and this call returns false.
            if (Startup.Entries.Any(e => e.CabinEntityId == id) ||
                api.World.GetEntityById(id) != null) { Bind(null); return true; }
            NativeTransportDestination known = LargeDestination(route, path);
            BeginSavedAdoption(id, false, route.RouteId, known,
                snapshot => Bind(snapshot),
                error => BindingFailed(id, error));
        }
        catch (Exception error) { BindingFailed(id, error); }
        return false;

        // Binds from the latest owner record. An adopted snapshot is detached at once into the
        // dormant form.
        void Bind(VirtualCabinSnapshot? snapshot)
        {
            LargeOwner current = largeOwners[id];
            BindNativeLarge(current.Route, () => largeOwners[id].Path, () => { }, () => { }, null, snapshot,
                () => largeOwners[id].Route);
            if (snapshot != null) Detach(cabinTransports[id], current.Route, null);
        }
    }

    /// <summary>
    /// Large floor pose. With a path, it is the pose at the saved distance, 5.625 below the cable
    /// and turned a quarter turn. Without one, it comes from the saved stopped location, which must
    /// exist.
    /// </summary>
    private static NativeTransportDestination LargeDestination(RouteRecord route, OrderedRoutePath? path)
    {
        if (path == null)
        {
            CabinStoppedLocation location = route.Cabin.StoppedLocation ??
                throw new InvalidOperationException("Incomplete route has no saved cabin location.");
            return location.Destination(route);
        }
        RoutePose pose = RouteTopology.PoseAtDistance(path, route.Cabin.DistanceAlongRoute);
        Vec3d floor = pose.Position.Clone();
        floor.Y -= 5.625;
        return new(floor, (float)(pose.Yaw + Math.PI / 2), path.OrderedNodes[0].Dimension);
    }

    // Every registered member is bound before the fleet may move; missing
    // members are adopted from saved chunk data one at a time.
    internal bool EnsureSmallBindings(SmallCircuitRecord circuit, SmallCircuitPath? path)
    {
        // First pass refreshes the owner record for every member. A member with an id of zero or
        // less stops the whole check.
        foreach (SmallCabinRecord member in circuit.Cabins)
        {
            long id = member.EntityId;
            if (id <= 0) return false;
            // FixedYaw is the orientation used when no path exists. It prefers the member's saved
            // stopped yaw when the new path is null, then the previous owner's fixed yaw, or else
            // the yaw at the previous owner's pose on its old path.
            if (!smallOwners.TryGetValue(id, out SmallOwner? owner) || owner.Circuit != circuit ||
                owner.Cabin != member || owner.Path != path)
                smallOwners[id] = new SmallOwner(circuit, member, path) { FixedYaw =
                    path == null && member.StoppedYaw != null ? member.StoppedYaw
                    : owner?.Path == null ? owner?.FixedYaw
                    : SmallFleetMotion.Pose(owner.Path, owner.Circuit.Progress + owner.Cabin.Offset).Item2 };
        }
        // Second pass binds members in order and stops at the first one still waiting on adoption
        // or cooldown, so saved adoptions run one at a time.
        foreach (SmallCabinRecord member in circuit.Cabins)
        {
            long id = member.EntityId;
            if (cabinTransports.ContainsKey(id)) continue;
            if (adoptions.ContainsKey(id) || Environment.TickCount64 < adoptionRetry.GetValueOrDefault(id)) return false;
            try
            {
                if (Startup.Entries.Any(e => e.CabinEntityId == id) ||
                    api.World.GetEntityById(id) != null)
                {
                    Bind(id, null);
                    continue;
                }
                // Without a path, the adoption read is centred on the saved destination with yaw
                // 0. Only the chunk position matters for the read.
                NativeTransportDestination join = path == null
                    ? SmallCircuitDamage.SavedDestination(circuit, member, 0)
                    : SmallDestination(smallOwners[id]);
                BeginSavedAdoption(id, true, circuit.CircuitId, join,
                    snapshot => Bind(id, snapshot),
                    error => BindingFailed(id, error));
            }
            catch (Exception error) { BindingFailed(id, error); }
            return false;
        }
        return true;

        // When no path or fixed yaw exists, the yaw is read from the native cabin or its saved
        // snapshot before binding, so SmallDestination can place it.
        void Bind(long id, VirtualCabinSnapshot? snapshot)
        {
            SmallOwner current = smallOwners[id];
            if (current.Path == null && current.FixedYaw == null)
                current.FixedYaw = ReadSmallNativeYaw(id, snapshot);
            BindNativeSmall(current.Circuit, current.Cabin, () => smallOwners[id].Path, () => { }, () => { }, null, snapshot,
                () => smallOwners[id].Circuit, () => SmallDestination(smallOwners[id]));
            if (snapshot != null) Detach(cabinTransports[id], null, current.Circuit);
        }
    }

    /// <summary>
    /// A pathless Small cabin uses its saved destination with the fixed yaw and throws if none is
    /// known. Otherwise its pose on the path at progress plus offset is used.
    /// </summary>
    private static NativeTransportDestination SmallDestination(SmallOwner owner)
    {
        if (owner.Path == null)
            return SmallCircuitDamage.SavedDestination(owner.Circuit, owner.Cabin,
                owner.FixedYaw ?? throw new InvalidOperationException("Original cabin orientation is unavailable."));
        (Vec3d floor, float yaw) = SmallFleetMotion.Pose(owner.Path, owner.Circuit.Progress + owner.Cabin.Offset);
        return new(floor, yaw, owner.Circuit.Structures[0].Dimension);
    }

    // Read the one native orientation without activating either native owner.
    private float ReadSmallNativeYaw(long entityId, VirtualCabinSnapshot? snapshot)
    {
        // A loaded small cabin supplies its yaw directly. Otherwise the snapshot, or the startup
        // ledger entry's saved snapshot, is decoded into a throwaway entity.
        if (api.World.GetEntityById(entityId) is EntitySmallGondolaCabin live) return live.Pos.Yaw;
        if (snapshot == null)
        {
            VirtualTransportStartup.Entry entry = Startup.Entries.Single(e => e.CabinEntityId == entityId);
            snapshot = VirtualCabinSnapshotCodec.Decode(VirtualTransportLedger.Load(
                VirtualTransportCheckpoint.Decode(api.WorldManager.SaveGame.GetData(entry.Key),
                    Fence.WorldId).Ledger).Snapshot(entry.Id));
        }
        NativeTransportEntity member = snapshot.Entities.Single(e => e.EntityId == entityId);
        Entity template = api.World.ClassRegistry.CreateEntity(member.ClassName);
        if (template is not EntitySmallGondolaCabin)
            throw new InvalidOperationException("Saved cabin class does not match the small system.");
        VirtualCabinSnapshotCodec.ReadEntity(member, template, api.World.RemappedEntities);
        if (!float.IsFinite(template.Pos.Yaw))
            throw new InvalidOperationException("Invalid saved cabin orientation.");
        return template.Pos.Yaw;
    }

    /// <summary>
    /// Starts a 5-second cooldown before the cabin is retried, and logs the first failure per
    /// cabin.
    /// </summary>
    private void BindingFailed(long entityId, Exception error)
    {
        // Source data is untouched; retry after the cooldown.
        adoptionRetry[entityId] = Environment.TickCount64 + 5000;
        if (warned.Add($"adoption:{entityId}"))
            api.Logger.Error("[GondolaCableCar] Cabin {0} could not yet be adopted; original data was retained: {1}", entityId, error);
    }

    // Complete circuit/path owner for an ordinary native read.
    private sealed record MediumOwner(MediumCircuitRecord Circuit, MediumLoopCabinRecord Cabin,
        SmallCircuitPath? Path, NativeTransportDestination? Stationary);

    /// <summary>
    /// Updates only cabins that already have Medium owner records, recomputing stationary
    /// destinations from section geometry when no path exists.
    /// </summary>
    internal void RefreshMediumOwners(MediumCircuitRecord circuit, SmallCircuitPath? path)
    {
        Dictionary<string, SmallPathSegment>? stationarySections = path == null
            ? MediumCircuitSectionGeometry.Sections(circuit) : null;
        foreach (MediumLoopCabinRecord member in circuit.Cabins)
            if (mediumOwners.ContainsKey(member.EntityId))
                mediumOwners[member.EntityId] = new(circuit, member, path,
                    stationarySections == null ? null :
                    MediumCabinBinding.Stationary(member, stationarySections,
                        circuit.Structures[0].Dimension));
    }

    /// <summary>
    /// Drops the owner records and column watches of the circuit's cabins. Their transport bindings
    /// stay registered.
    /// </summary>
    internal void ForgetMediumCircuit(string id)
    {
        foreach (var pair in mediumOwners.Where(p => p.Value.Circuit.CircuitId == id).ToArray())
        { mediumOwners.Remove(pair.Key); dormantIndex.Remove(pair.Key); }
    }

    // Persist every circuit member and supply a stationary destination for a
    // stopped loop before any cabin is dematerialized.
    internal bool EnsureMediumBindings(MediumCircuitRecord circuit, SmallCircuitPath? path)
    {
        // Refuses circuits whose cabins have invalid ids or are already claimed by a Large or
        // Small owner.
        if (disposed || circuit.Cabins.Any(c => c.EntityId <= 0 ||
            largeOwners.ContainsKey(c.EntityId) || smallOwners.ContainsKey(c.EntityId))) return false;
        // Section geometry is computed only when a pathless circuit has at least one owner record
        // to rewrite.
        bool changed = circuit.Cabins.Any(c =>
            !mediumOwners.TryGetValue(c.EntityId, out MediumOwner? existing) ||
            existing.Circuit != circuit || existing.Cabin != c || existing.Path != path);
        Dictionary<string, SmallPathSegment>? stationarySections = path == null && changed
            ? MediumCircuitSectionGeometry.Sections(circuit) : null;
        foreach (MediumLoopCabinRecord member in circuit.Cabins)
            if (!mediumOwners.TryGetValue(member.EntityId, out MediumOwner? owner) ||
                owner.Circuit != circuit || owner.Cabin != member || owner.Path != path)
                mediumOwners[member.EntityId] = new(circuit, member, path,
                    stationarySections == null ? null :
                    MediumCabinBinding.Stationary(member, stationarySections,
                        circuit.Structures[0].Dimension));
        // Binds members in order and stops at the first still waiting, so saved adoptions run one
        // at a time as for Small fleets.
        foreach (MediumLoopCabinRecord member in circuit.Cabins)
        {
            long id = member.EntityId;
            if (cabinTransports.ContainsKey(id)) continue;
            if (adoptions.ContainsKey(id) || Environment.TickCount64 < adoptionRetry.GetValueOrDefault(id)) return false;
            try
            {
                if (Startup.Entries.Any(e => e.CabinEntityId == id) ||
                    api.World.GetEntityById(id) != null)
                { Bind(id, null); continue; }
                BeginSavedAdoption(id, false, circuit.CircuitId, MediumDestination(mediumOwners[id]),
                    snapshot => Bind(id, snapshot),
                    error => BindingFailed(id, error));
            }
            catch (Exception error) { BindingFailed(id, error); }
            return false;
        }
        return true;

        void Bind(long id, VirtualCabinSnapshot? snapshot)
        {
            MediumOwner o = mediumOwners[id];
            BindNativeMedium(o.Circuit, o.Cabin, () => mediumOwners[id].Path,
                () => { }, () => { }, () => mediumOwners[id].Circuit,
                null, snapshot, () => MediumDestination(mediumOwners[id]));
            if (snapshot != null)
                Detach(cabinTransports[id], null, null, o.Circuit);
        }
    }

    /// <summary>
    /// With a path, the pose at progress plus offset is used. Without one, the retained stationary
    /// destination must exist.
    /// </summary>
    private static NativeTransportDestination MediumDestination(MediumOwner owner)
    {
        if (owner.Path == null)
            return owner.Stationary ?? throw new InvalidOperationException(
                "Interrupted Medium loop has no retained destination.");
        (Vec3d floor, float yaw) = MediumCabinBinding.Pose(
            owner.Path, owner.Circuit.Progress + owner.Cabin.Offset);
        return new(floor, yaw, owner.Circuit.Structures[0].Dimension);
    }

    // Every cabin of a medium loop is checked at its current pose and at its
    // look-ahead pose before the shared projection sees one.
    internal bool PrepareMedium(MediumCircuitRecord circuit, SmallCircuitPath path,
        out IReadOnlySet<long> virtualCabins)
    {
        // Always publish an empty set before any gate that might return false.
        virtualMediumFleet.Clear();
        virtualCabins = virtualMediumFleet;
        if (disposed || circuit.Structures.Count == 0 ||
            VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, circuit.CircuitId) ||
            MaintenanceFor(false, circuit.CircuitId) != null) return false;
        // Holds the member being checked, so a failure charges its cooldown to that cabin. It is 0
        // if the failure happens before the first member.
        long id = 0;
        try
        {
            // All members share one look-ahead distance, taken from the fastest allowed speed
            // among the loop's cabins.
            double predictionDistance = NativeTransportFootprint.LookAheadDistance(
                MediumCircuitRules.MaximumSpeed(config, circuit.Cabins));
            foreach (MediumLoopCabinRecord member in circuit.Cabins)
            {
                id = member.EntityId;
                if (!cabinTransports.TryGetValue(id, out string? transport) ||
                    Environment.TickCount64 < adoptionRetry.GetValueOrDefault(id)) return false;
                VirtualTransportHandover handover = handovers[transport];
                if (handover.Busy || pendingLifts.ContainsKey(transport)) return false;
                (Vec3d floor, float yaw) = MediumCabinBinding.Pose(
                    path, circuit.Progress + member.Offset);
                int dimension = circuit.Structures[0].Dimension;
                bool viking = member.Variant == "viking";
                (Vec3d outFloor, float outYaw) = MediumCabinBinding.Pose(
                    path, circuit.Progress + member.Offset + Math.Sign(
                        circuit.Speed == 0 ? circuit.Direction : circuit.Speed) *
                        predictionDistance);
                bool ready = NativeTransportFootprint.Ready(
                    api.World.BlockAccessor, floor, yaw, dimension, false, viking) &&
                    NativeTransportFootprint.Ready(
                        api.World.BlockAccessor, outFloor, outYaw, dimension, false, viking);
                if (handover.Phase == VirtualTransportPhase.Dormant)
                {
                    if (ready)
                    {
                        // One restore ends the pass, and the loop is re-evaluated on a later tick.
                        Restore(transport, null, null, circuit);
                        return false;
                    }
                    RefreshDormantWatch(id);
                    virtualMediumFleet.Add(id);
                    continue;
                }
                if (handover.Phase is not (null or VirtualTransportPhase.Live)) return false;
                Entity? loaded = api.World.GetEntityById(id);
                if (loaded == null)
                {
                    if (handover.Phase == null) Detach(transport, null, null, circuit);
                    else
                        ReadUnloadedLive(id, transport, null, null,
                            new NativeTransportDestination(floor, yaw, dimension), circuit);
                    return false;
                }
                // A loaded entity that no longer resolves to this circuit throws, which starts the
                // cooldown for that cabin.
                if (loaded is not EntityGondolaCabin gondola || MediumCabinBinding.Resolve(
                    gondola.WatchedAttributes, id, circuit) is null)
                    throw new InvalidOperationException("Loaded medium cabin no longer matches its fleet owner.");
                if (ready) continue;
                EntityPlayer?[] contentPlayers = [.. api.World.AllOnlinePlayers.Select(p => p.Entity)];
                if (VirtualTransportOccupancy.HasPlayers(loaded, contentPlayers)) return false;
                Detach(transport, null, null, circuit);
                return false;
            }
            return true;
        }
        catch (Exception error)
        {
            BindingFailed(id, error);
            virtualMediumFleet.Clear();
            return false;
        }
    }

    /// <summary>
    /// Holds maintenance for the loop, which pauses PrepareMedium, and returns a lease that
    /// releases it and wakes its cabins.
    /// </summary>
    internal IDisposable BeginMediumMaintenance(string circuit)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (string.IsNullOrWhiteSpace(circuit)) throw new InvalidOperationException("Missing Medium maintenance owner.");
        HoldMaintenance(false, circuit);
        return new MediumMaintenanceLease(this, circuit);
    }

    /// <summary>
    /// Makes every member of a stopped Medium loop dormant, one step per call. Loaded cabins with
    /// players inside block the step. It returns true only when all members are dormant and idle.
    /// </summary>
    internal bool PrepareDormantMediumFleet(MediumCircuitRecord circuit, SmallCircuitPath path)
    {
        // Maintenance suspends the medium Update tick; every member must be
        // dormant before redistribution.
        ObjectDisposedException.ThrowIf(disposed, this);
        if (MaintenanceFor(false, circuit.CircuitId) == null || !double.IsFinite(circuit.Speed) || Math.Abs(circuit.Speed) > 0.0001)
            throw new InvalidOperationException("Stationary Medium maintenance is required for redistribution.");
        if (!EnsureMediumBindings(circuit, path)) return false;
        foreach (MediumLoopCabinRecord member in circuit.Cabins)
        {
            string id = cabinTransports[member.EntityId];
            VirtualTransportHandover handover = handovers[id];
            if (handover.Busy) return false;
            if (handover.Phase != VirtualTransportPhase.Dormant)
            {
                if (handover.Phase is not
                    (null or VirtualTransportPhase.Live))
                    throw new InvalidOperationException("Returning cabins cannot be redistributed.");
                Entity? loaded = api.World.GetEntityById(member.EntityId);
                if (loaded != null && VirtualTransportOccupancy.HasPlayers(loaded,
                    [.. api.World.AllOnlinePlayers.Select(p => p.Entity)])) return false;
                // Unloaded live members are read from saved chunks first. A loaded or
                // not-yet-durable member detaches directly.
                if (loaded == null && handover.Phase != null)
                    ReadUnloadedLive(member.EntityId, id, null, null,
                        MediumDestination(mediumOwners[member.EntityId]), circuit);
                else
                    Detach(id, null, null, circuit);
                return false;
            }
        }
        return true;
    }
}
