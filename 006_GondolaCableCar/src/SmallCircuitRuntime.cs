/*
 * Drives small cable-car circuits on the server. Woken circuits join an active set that a shared
 * 50 ms tick listener advances until they stop, fail or lose their path. Each tick, a circuit
 * passes route, placement and roller checks, then either virtual-travel preparation or per-cabin
 * chunk leases, before SmallCircuitSimulation moves it. After that, sway and audio update and
 * loaded cabin entities are placed on the path. Sleep undoes a wake by releasing leases and
 * readiness state. Motion snapshots reach clients at most every 200 ms unless motion stops or
 * resumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal sealed class SmallCircuitRuntime : IDisposable
{
    private readonly ICoreServerAPI api;
    private readonly SmallCircuitStore store;
    private readonly RouteChunkLeaseManager leases;
    private readonly GondolaCableCarConfig config;
    private readonly GondolaNetwork network;
    private readonly SmallCircuitPathCache paths;
    private readonly SmallAudioEvents audioEvents = new();
    /// <summary>
    /// Ids of circuits being ticked; Tick iterates a copy because Sleep removes entries during the
    /// loop.
    /// </summary>
    private readonly HashSet<string> active = new(StringComparer.Ordinal);
    /// <summary>
    /// Cabin entities by cabin id, used when lookup by saved entity id finds nothing;
    /// re-registering replaces the entry.
    /// </summary>
    private readonly Dictionary<string, EntitySmallGondolaCabin> loaded = new(StringComparer.Ordinal);
    /// <summary>
    /// Last chunk-window center leased per cabin owner key, so leases are reset only when a cabin's
    /// look-ahead position crosses into a new center.
    /// </summary>
    private readonly Dictionary<string, ChunkColumn> centers = new(StringComparer.Ordinal);
    /// <summary>
    /// Tick number at which every chunk was first ready; motion resumes only on a later tick.
    /// </summary>
    private readonly Dictionary<string, long> readyAfterTick = new(StringComparer.Ordinal);
    /// <summary>
    /// World milliseconds when a circuit began waiting for chunks; Tick fails it after 60 seconds
    /// of waiting.
    /// </summary>
    private readonly Dictionary<string, long> waitingSince = new(StringComparer.Ordinal);
    /// <summary>
    /// Circuits already warned in the log, so Fail logs once per circuit until Changed clears the
    /// id.
    /// </summary>
    private readonly HashSet<string> warned = new(StringComparer.Ordinal);
    private long listener;
    private long tick;
    /// <summary>
    /// Incremented for every motion snapshot, so each snapshot carries a higher number than the one
    /// before.
    /// </summary>
    private long sequence;
    /// <summary>
    /// World time before which Tick adds no routine snapshots.
    /// </summary>
    private long nextBroadcast;
    private bool disposed;
    private IVirtualTransportTravel? virtualTravel;

    internal bool VirtualStartupPending { get; set; }

    /// <summary>
    /// Can be attached only once. All small-fleet chunk leases are dropped at once and the
    /// chunk-window state is cleared, since virtual travel prepares circuits without them. A server
    /// session then binds each circuit that has any saved cabin, and marks its cabins as sleeping
    /// only when binding succeeds.
    /// </summary>
    internal void UseVirtualTravel(IVirtualTransportTravel travel)
    {
        if (virtualTravel != null) throw new InvalidOperationException("Virtual travel is already attached.");
        virtualTravel = travel;
        VirtualStartupPending = false;
        leases.ReleaseOwnersWithPrefix("small-fleet:", 0);
        centers.Clear();
        readyAfterTick.Clear();
        waitingSince.Clear();
        if (travel is GondolaCableCar.VirtualTransportServerSession session)
            foreach (var circuit in store.Records)
                if (circuit.Cabins.Any(c => session.HasSavedCabin(c.EntityId)))
                {
                    paths.TryGet(circuit, out var p, out _);
                    if (session.EnsureSmallBindings(circuit, p!))
                        foreach (var c in circuit.Cabins)
                            session.ObserveSleepingCabin(c.EntityId);
                }
    }

    internal SmallCircuitRuntime(ICoreServerAPI api, SmallCircuitStore store, RouteChunkLeaseManager leases,
        GondolaCableCarConfig config, GondolaNetwork network)
    {
        this.api = api;
        this.store = store;
        this.leases = leases;
        this.config = config;
        this.network = network;
        paths = new(config);
        store.Changed += Changed;
        api.Event.SaveGameLoaded += WorldLoaded;
    }

    /// <summary>
    /// Lease owner keys take the form small-fleet:&lt;circuit&gt;:&lt;cabin&gt;, so releasing by
    /// the circuit prefix frees every cabin's leases of that circuit.
    /// </summary>
    private static string Prefix(string circuit) => "small-fleet:" + circuit + ":";
    private static string Owner(string circuit, string cabin) => Prefix(circuit) + cabin;
    private void WorldLoaded()
    {
        foreach (var circuit in store.Records) Wake(circuit.CircuitId);
    }
    /// <summary>
    /// A stored circuit changed: audio, leases (released at once), cached path and warning state
    /// are reset before waking, so the next wake builds from the new record.
    /// </summary>
    private void Changed(string id)
    {
        audioEvents.Remove(id);
        Sleep(id, 0);
        paths.Remove(id);
        warned.Remove(id);
        Wake(id);
    }

    /// <summary>
    /// Returns without effect while virtual startup is pending, the route is locked, the runtime is
    /// disposed, the store is read-only, the circuit is missing or idle, a roller is broken
    /// (checked only when roller wear exists) or no path can be built. Only the first wake
    /// broadcasts a snapshot.
    /// </summary>
    internal void Wake(string id)
    {
        if (VirtualStartupPending) return;
        if (VirtualTransportInteractionLocks.IsRouteLocked(api.World, true, id)) return;
        if (disposed || !store.Writable || store.Find(id) is not { } circuit || !SmallFleetMotion.WantsTicks(circuit)) return;
        if (GondolaCableCarModSystem.For(api)?.RollerWear != null
            && circuit.Structures.Any(s => GondolaRollerWear.BrokenMask(s.RollerWear) != 0)) return;
        if (!paths.TryGet(circuit, out _, out _)) return;
        if (active.Add(id))
        {
            circuit.MotionPaused = true; // deliberate wake initially holds
            network.BroadcastSmallMotion([Motion(circuit)]);
        }
        if (listener == 0) listener = api.Event.RegisterGameTickListener(Tick, 50);
    }

    /// <summary>
    /// Direction must be -1, 0 or 1, and the circuit must not be placement-locked. Neutral is
    /// accepted even when the fleet needs redistribution or has no path; a non-zero direction is
    /// not, and then reason holds the path builder's message.
    /// </summary>
    internal bool SetDirection(string id, int direction, out string reason)
    {
        reason = "The small circuit is not ready.";
        if (VirtualTransportInteractionLocks.IsRouteLocked(api.World, true, id)) return false;
        if (store.Find(id) is not { } circuit || Math.Abs(direction) > 1
            || GondolaCableCarModSystem.For(api)?.SmallPlacement?.IsLocked(id) == true) return false;
        if (direction != 0 && (circuit.NeedsRedistribution || !paths.TryGet(circuit, out _, out reason))) return false;
        circuit.Direction = direction;
        if (direction != 0) circuit.LastNonNeutralDirection = direction;
        network.BroadcastSmallMotion([Motion(circuit)]);
        Wake(id);
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// A cabin with an empty id is not tracked, but it still wakes its circuit.
    /// </summary>
    internal void Register(EntitySmallGondolaCabin cabin)
    {
        if (!string.IsNullOrEmpty(cabin.CabinId)) loaded[cabin.CabinId] = cabin;
        Wake(cabin.CircuitId);
    }

    /// <summary>
    /// Zeroes speed and direction at once, without braking, and broadcasts; it does not call Sleep
    /// itself.
    /// </summary>
    internal void StopForStructureRemoval(SmallCircuitRecord circuit)
    {
        circuit.Speed = 0;
        circuit.Direction = 0;
        circuit.MotionPaused = true;
        network.BroadcastSmallMotion([Motion(circuit)]);
    }

    /// <summary>
    /// A broken roller halts the circuit at once while keeping its direction, then sleeps it with a
    /// 20_000 release delay; otherwise the circuit is woken again.
    /// </summary>
    internal void RollerStateChanged(SmallCircuitRecord circuit)
    {
        if (circuit.Structures.Any(s => GondolaRollerWear.BrokenMask(s.RollerWear) != 0))
        {
            circuit.Speed = 0;
            circuit.MotionPaused = true;
            network.BroadcastSmallMotion([Motion(circuit)]);
            Sleep(circuit.CircuitId, 20_000);
            return;
        }
        Wake(circuit.CircuitId);
    }

    /// <summary>
    /// Removes the entry only if it still refers to this instance, so an old entity unloading
    /// cannot drop a newer one registered under the same cabin id.
    /// </summary>
    internal void Unregister(EntitySmallGondolaCabin cabin)
    {
        if (loaded.TryGetValue(cabin.CabinId, out var current) && current == cabin) loaded.Remove(cabin.CabinId);
    }

    /// <summary>
    /// delay is handed to the lease manager when releasing this circuit's chunks; Changed and
    /// Dispose pass 0, while stops and failures pass 20_000.
    /// </summary>
    private void Sleep(string id, int delay)
    {
        audioEvents.Remove(id);
        active.Remove(id);
        readyAfterTick.Remove(id);
        waitingSince.Remove(id);
        leases.ReleaseOwnersWithPrefix(Prefix(id), delay);
        // Keys are copied to an array first because the dictionary cannot change while it is
        // enumerated.
        foreach (var key in centers.Keys.Where(k => k.StartsWith(Prefix(id), StringComparison.Ordinal)).ToArray()) centers.Remove(key);
        if (active.Count == 0 && listener != 0) { api.Event.UnregisterGameTickListener(listener); listener = 0; }
    }

    private void Tick(float dt)
    {
        tick++;
        // Routine snapshots are due at most once every 200 ms of world time.
        var broadcast = api.World.ElapsedMilliseconds >= nextBroadcast;
        if (broadcast) nextBroadcast = api.World.ElapsedMilliseconds + 200;
        List<SmallCircuitMotion> motions = [];
        foreach (var id in active.ToArray())
        {
            if (VirtualTransportInteractionLocks.IsRouteLocked(api.World, true, id)) continue;
            // While it is being edited, the circuit stays active but paused, and the pause is
            // reported once.
            if (GondolaCableCarModSystem.For(api)?.SmallPlacement?.IsLocked(id) == true)
            {
                if (store.Find(id) is { } editing) PauseMotion(editing, motions);
                continue;
            }
            if (store.Find(id) is not { } circuit || !SmallFleetMotion.WantsTicks(circuit)
                || !paths.TryGet(circuit, out var path, out _) || path == null)
            {
                Sleep(id, 20_000);
                continue;
            }
            // A roller can break between ticks: stop immediately and stay asleep.
            if (GondolaCableCarModSystem.For(api)?.RollerWear != null
                && circuit.Structures.Any(s => GondolaRollerWear.BrokenMask(s.RollerWear) != 0))
            {
                RollerStateChanged(circuit);
                continue;
            }
            // Under virtual transport, bind and prepare the circuit without the block chunk window.
            IReadOnlySet<long>? routeMembership = null;
            if (virtualTravel != null)
            {
                // If binding fails or virtual travel is not prepared, the circuit pauses for this
                // tick but stays active and retries on the next one.
                if (virtualTravel is GondolaCableCar.VirtualTransportServerSession conversion
                    && !conversion.EnsureSmallBindings(circuit, path))
                {
                    PauseMotion(circuit, motions);
                    continue;
                }
                if (!virtualTravel.PrepareSmall(circuit, path, dt, out routeMembership))
                {
                    PauseMotion(circuit, motions);
                    continue;
                }
            }
            else
            {
                // Chunk leasing here handles only dimension 0; any other dimension fails the
                // circuit.
                if (circuit.Structures[0].Dimension != 0) { Fail(circuit, "unsupported chunk dimension"); continue; }
                var ready = true;
                foreach (var cabin in circuit.Cabins)
                {
                    // Looks ahead by up to one 0.25 s step at the top speed of 6, following the
                    // sign of speed or, when stopped, the commanded direction. For dt 0.05 and
                    // positive speed, the estimate is 0.3 ahead of the cabin.
                    var estimate = circuit.Progress + cabin.Offset + Math.Sign(circuit.Speed == 0 ? circuit.Direction : circuit.Speed) * 6 * Math.Clamp(dt, 0, .25);
                    var position = path.Position(estimate);
                    var center = OperationalChunkWindow.AtBlock(position.X, position.Z);
                    var owner = Owner(id, cabin.CabinId);
                    // Leases the window within 1 of the estimated center and re-leases only when
                    // that center moves.
                    if (!centers.TryGetValue(owner, out var current) || current != center)
                    {
                        leases.SetOwnerChunks(owner, OperationalChunkWindow.Around(center, 1), 10_000);
                        centers[owner] = center;
                    }
                    // Until the first ready tick, every leased chunk must be ready. After that,
                    // only the chunks between the cabin's current and estimated positions are
                    // checked.
                    ready &= readyAfterTick.ContainsKey(id)
                        ? leases.AreOwnerChunksReady(owner, SmallFleetMotion.TravelChunks(path.Position(circuit.Progress + cabin.Offset), position))
                        : leases.IsOwnerReady(owner);
                }
                // A circuit that is not ready pauses and restarts its one-tick hold; once 60
                // seconds have passed since its first miss, it fails.
                if (!ready)
                {
                    PauseMotion(circuit, motions);
                    readyAfterTick.Remove(id);
                    if (!waitingSince.TryGetValue(id, out var since)) { waitingSince[id] = api.World.ElapsedMilliseconds; continue; }
                    if (api.World.ElapsedMilliseconds - since < 60_000) continue;
                    Fail(circuit, "chunk window did not finish loading"); continue;
                }
                waitingSince.Remove(id);
                // The first ready tick only records itself and pauses, so movement starts on the
                // following tick.
                if (!readyAfterTick.TryGetValue(id, out var readyAt)) { readyAfterTick[id] = tick; PauseMotion(circuit, motions); continue; }
                if (tick <= readyAt) continue;
            }

            var loadedCabins = new List<(SmallCabinRecord Saved, EntitySmallGondolaCabin Cabin)>(circuit.Cabins.Count);
            var virtualCabinCount = 0;
            // Cabins that virtual travel lists on the route count as present without an entity.
            // Others are found by saved entity id, then by cabin id, and must be alive and match
            // cabin, circuit and dimension. The first mismatch ends the scan, so the count check
            // below fails.
            foreach (var saved in circuit.Cabins)
            {
                if (routeMembership != null && routeMembership.Contains(saved.EntityId)) { virtualCabinCount++; continue; }
                if (api.World.GetEntityById(saved.EntityId) is not EntitySmallGondolaCabin cabin) cabin = loaded.GetValueOrDefault(saved.CabinId)!;
                if (cabin == null || !cabin.Alive || cabin.CabinId != saved.CabinId || cabin.CircuitId != id
                    || cabin.Pos.Dimension != circuit.Structures[0].Dimension) break;
                if (saved.EntityId != 0 && cabin.EntityId != saved.EntityId) break;
                loadedCabins.Add((saved, cabin));
            }
            if (loadedCabins.Count + virtualCabinCount != circuit.Cabins.Count) { Fail(circuit, "saved cabin was not found after chunk loading"); continue; }
            // wasPaused forces a snapshot on the tick where motion resumes.
            var wasPaused = circuit.MotionPaused; circuit.MotionPaused = false;
            var oldProgress = circuit.Progress;
            var previousSpeed = circuit.Speed;
            // Sway and audio run after the step and compare against the speed and progress
            // captured before it.
            SmallCircuitSimulation.Tick(circuit, path, SmallFleetMotion.Power(circuit), dt, config.TravelAcceleration, config.TravelBraking);
            SmallCabinSway.Update(circuit, previousSpeed, api.World.Calendar.TotalHours,
                api.World.Calendar.SpeedOfTime * api.World.Calendar.CalendarSpeedMul);
            network.BroadcastSmallAudio(audioEvents.Process(circuit, path, oldProgress, previousSpeed,
                api.World.ElapsedMilliseconds));
            // Each entity is placed at its offset along the path, and its own motion and fall
            // origin are reset to that pose.
            foreach (var state in loadedCabins)
            {
                var pose = SmallFleetMotion.Pose(path, circuit.Progress + state.Saved.Offset);
                state.Cabin.Pos.SetPos(pose.Position);
                state.Cabin.Pos.Yaw = pose.Yaw;
                state.Cabin.Pos.Motion.Set(0, 0, 0);
                state.Cabin.PositionBeforeFalling?.Set(pose.Position);
            }
            // A circuit that no longer wants ticks sends a final snapshot and sleeps.
            var stopped = !SmallFleetMotion.WantsTicks(circuit);
            if (broadcast || stopped || wasPaused) motions.Add(Motion(circuit));
            if (stopped) Sleep(id, 20_000);
        }
        // All snapshots gathered in this tick go out in one broadcast.
        network.BroadcastSmallMotion(motions);
    }

    private SmallCircuitMotion Motion(SmallCircuitRecord circuit) => new()
    {
        CircuitId = circuit.CircuitId, Revision = circuit.Revision, Sequence = ++sequence,
        Progress = circuit.Progress, Speed = circuit.Speed, Direction = circuit.Direction,
        MotionPaused = circuit.MotionPaused, SwayAngle = circuit.SwayAngle,
        SwayVelocity = circuit.SwayVelocity, SwayAtHours = circuit.SwayAtHours
    };
    /// <summary>
    /// Adds a snapshot only on the transition into pause, so a waiting circuit is not re-broadcast
    /// every tick.
    /// </summary>
    private void PauseMotion(SmallCircuitRecord circuit, List<SmallCircuitMotion> states)
    {
        if (circuit.MotionPaused) return;
        circuit.MotionPaused = true;
        states.Add(Motion(circuit));
    }

    /// <summary>
    /// Stops the circuit without braking, sleeps it with a 20_000 release delay and logs a warning
    /// the first time per circuit.
    /// </summary>
    private void Fail(SmallCircuitRecord circuit, string reason)
    {
        circuit.Speed = 0;
        Sleep(circuit.CircuitId, 20_000);
        network.BroadcastSmallMotion([Motion(circuit)]);
        if (warned.Add(circuit.CircuitId))
            api.Logger.Warning("[GondolaCableCar] Small circuit {0} paused: {1}. Existing entities/inventories were not replaced.", circuit.CircuitId, reason);
    }

    /// <summary>
    /// Clearing audio events runs on every call; everything else runs only once. Active circuits
    /// release their leases at once, then any remaining small-fleet leases are released.
    /// </summary>
    public void Dispose()
    {
        audioEvents.Clear();
        if (disposed) return;
        disposed = true;
        store.Changed -= Changed;
        api.Event.SaveGameLoaded -= WorldLoaded;
        foreach (var id in active.ToArray()) Sleep(id, 0);
        leases.ReleaseOwnersWithPrefix("small-fleet:", 0);
        loaded.Clear();
        centers.Clear();
        readyAfterTick.Clear();
        waitingSince.Clear();
        warned.Clear();
        paths.Clear();
    }
}

/// <summary>
/// Caches each circuit's built path, or its failure reason, keyed by circuit id and valid for one
/// revision. A failed build is cached too, so it is retried only when the revision changes or the
/// entry is removed.
/// </summary>
internal sealed class SmallCircuitPathCache(GondolaCableCarConfig? config = null)
{
    private readonly Dictionary<string, (long Revision, SmallCircuitPath? Path, string Reason)> entries = new(StringComparer.Ordinal);
    internal int Count => entries.Count;
    /// <summary>
    /// Number of topology builds performed by this cache.
    /// </summary>
    internal int BuildCount { get; private set; }
    internal bool TryGet(SmallCircuitRecord circuit, out SmallCircuitPath? path, out string reason)
    {
        if (!entries.TryGetValue(circuit.CircuitId, out var entry) || entry.Revision != circuit.Revision)
        {
            SmallCircuitTopology.TryBuild(circuit, out path, out reason, config);
            entry = (circuit.Revision, path, reason);
            entries[circuit.CircuitId] = entry;
            BuildCount++;
        }
        path = entry.Path;
        reason = entry.Reason;
        return path != null;
    }
    internal void Remove(string id) => entries.Remove(id);
    internal void Clear() => entries.Clear();
}
