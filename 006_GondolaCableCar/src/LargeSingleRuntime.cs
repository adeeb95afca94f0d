/*
 * Drives every woken large route cabin from a 50 ms server tick listener. Store commits and
 * house-thaw events add route ids to an active set. The first wake registers the listener, and it
 * is unregistered once the set empties. Each tick, every active route gets a lazily created
 * LargeSingleDrive. Depending on state, the route is paused, restored from a stopped location,
 * given a suspension upgrade, or advanced through the store with its native entity moved onto the
 * route pose. Routes that come to rest are handed to the travel service and dropped from the set,
 * and the optional callback learns whether any route is still active.
 */
namespace GondolaCableCar;

using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Server;

internal sealed class LargeSingleRuntime : IDisposable
{
    private readonly Vintagestory.API.Server.ICoreServerAPI api;
    private readonly LargeSingleRouteStore store;
    private readonly GondolaCableCarConfig config;
    private readonly ILargeSingleTravel travel;
    /// <summary>
    /// Per-route drive keyed by route id, created in Tick on first use and dropped in Changed once
    /// the route record is gone or its cabin no longer exists.
    /// </summary>
    private readonly Dictionary<string, LargeSingleDrive> drives = new(StringComparer.Ordinal);
    /// <summary>
    /// Route ids processed each tick; while it is non-empty the tick listener stays registered.
    /// </summary>
    private readonly HashSet<string> active = new(StringComparer.Ordinal);
    /// <summary>
    /// Route ids whose failure has already been logged; cleared on the next successful tick so a
    /// repeated exception logs once.
    /// </summary>
    private readonly HashSet<string> warned = new(StringComparer.Ordinal);
    private readonly Action<bool>? synchronize;
    /// <summary>
    /// Tick listener id; 0 means none is registered.
    /// </summary>
    private long listener;
    private bool disposed;

    internal int ActiveCount => active.Count;

    internal LargeSingleRuntime(
        Vintagestory.API.Server.ICoreServerAPI api,
        LargeSingleRouteStore store,
        GondolaCableCarConfig config,
        ILargeSingleTravel travel,
        Action<bool>? synchronize = null)
    {
        this.api = api;
        this.store = store;
        this.config = config;
        this.travel = travel;
        this.synchronize = synchronize;
        // Dispose must undo both subscriptions.
        store.Committed += this.Changed;
        travel.HouseThawed += this.Thawed;
        // Runs once at construction so routes that already have cabins start moving without
        // waiting for a commit.
        this.Changed();
    }

    /// <summary>
    /// Maps the thawed cabin identity back to its route; identities with no route are ignored.
    /// </summary>
    private void Thawed(Guid identity)
    {
        LargeSingleRouteRecord? route = store.FindCabin(identity);
        if (route != null) this.Wake(route.Id);
    }

    private void Changed()
    {
        // Keys are snapshotted because entries are removed while iterating.
        foreach (string drive in this.drives.Keys.ToArray())
        {
            LargeSingleRouteRecord? route = store.RuntimeRecord(drive);
            if (route?.Cabin.Exists != true)
            {
                _ = this.drives.Remove(drive);
                _ = this.active.Remove(drive);
                _ = this.warned.Remove(drive);
            }
        }
        foreach (string id in store.RuntimeCabinRoutes()) this.Wake(id);
        // With nothing active, report idle now; otherwise the report comes at the end of the next
        // Tick.
        if (this.active.Count == 0) this.synchronize?.Invoke(true);
    }

    /// <summary>
    /// Ignored after disposal or when the cabin does not exist; repeated wakes share one listener
    /// because it is only registered while the id is 0.
    /// </summary>
    private void Wake(string id)
    {
        if (disposed || store.RuntimeRecord(id)?.Cabin.Exists != true) return;
        _ = this.active.Add(id);
        if (this.listener == 0)
            this.listener = this.api.Event.RegisterGameTickListener(this.Tick, 50, 0);
    }

    internal void Tick(float dt)
    {
        // A non-finite or non-positive dt skips the whole tick, including the idle report and
        // listener removal.
        if (disposed || !float.IsFinite(dt) || dt <= 0f) return;
        // Snapshot, since ids are removed from the set inside the loop.
        foreach (string id in this.active.ToArray())
        {
            LargeSingleRouteRecord? record = store.RuntimeRecord(id);
            if (record?.Cabin.Exists != true)
            {
                _ = this.active.Remove(id); continue;
            }
            try
            {
                // Reserved or interaction-locked routes stay active and are simply retried on the
                // next tick.
                if (store.Reserved(id)
                    || VirtualTransportInteractionLocks.IsRouteLocked(this.api.World, false, id)) continue;
                if (!this.drives.TryGetValue(id, out LargeSingleDrive? drive))
                    this.drives.Add(id, drive = new LargeSingleDrive(this.config));
                // On a failed refresh or suspended spawn, motion is paused. Only a stopped cabin
                // whose house binding holds is put to sleep and deactivated; otherwise it keeps
                // retrying every tick.
                if (!drive.Refresh(record) || record.Cabin.SpawnSuspended)
                {
                    _ = store.PauseMotion(id, true);
                    if (record.Cabin.StoppedLocation != null
                        && this.travel.EnsureHouseBinding(record))
                    {
                        this.travel.ObserveSleepingCabin(record.Cabin.EntityId);
                        _ = this.active.Remove(id);
                    }
                    continue;
                }
                if (record.Cabin.StoppedLocation != null)
                {
                    // The restore works on a copy and commits optimistically against the old
                    // revision. A failed restore or a lost commit leaves the record untouched for
                    // the next tick.
                    LargeSingleRouteRecord restored = record.Copy();
                    long expected = restored.Revision;
                    if (!LargeSingleCabinLocation.TryRestore(restored, drive.Path)) continue;
                    restored.Revision++;
                    _ = store.TryCommit(restored, expected);
                    continue;
                }
                if (!this.travel.EnsureHouseBinding(record, drive.Path))
                {
                    _ = store.PauseMotion(id, true);
                    continue;
                }
                // Re-prepare every update so the house body is repositioned from route
                // authority before motion sampling begins.
                VirtualTravelMode mode = this.travel.PrepareHouse(record, drive.Path);
                if (mode == VirtualTravelMode.None) { _ = store.PauseMotion(id, true); continue; }
                EntityLargeGondolaCabin? native = null;
                if (mode == VirtualTravelMode.Native)
                {
                    // A missing, dead or mismatched native entity throws, so the catch below
                    // pauses the route and logs once.
                    native = this.api.World.GetEntityById(record.Cabin.EntityId) as EntityLargeGondolaCabin;
                    if (native is not { Alive: true } || !LargeSingleTransportIdentity.Matches(native, record))
                        throw new InvalidOperationException(
                            "Large native house does not match its route owner.");
                    // The pre-vertically-fitted build used terminal datum 10.75.
                    // Move only a still-parked, player-free native house.
                    if (record.SuspensionDatum == 10.75
                        && record.Cabin.Speed == 0
                        && !VirtualTransportOccupancy.HasPlayers(
                            native, this.api.World.AllOnlinePlayers.Select(p => p.Entity)))
                    {
                        // The upgrade is tried on a copy and committed only when the new footprint
                        // is ready. On success the entity is rebound, moved and published, and
                        // motion waits for the next tick. Any failed step falls through to normal
                        // motion with the unchanged record.
                        LargeSingleRouteRecord upgraded = record.Copy();
                        if (LargeSingleDrive.UpgradeSuspension(upgraded, drive.Path, false))
                        {
                            (Vintagestory.API.MathTools.Vec3d pos, float heading) =
                                LargeSingleDrive.HousePose(
                                    upgraded, drive.Path, upgraded.Cabin.DistanceAlongRoute);
                            if (NativeTransportFootprint.ReadyHouse(
                                this.api.World.BlockAccessor, pos, heading, native.Pos.Dimension))
                            {
                                upgraded.Revision++;
                                if (store.TryCommit(upgraded, record.Revision))
                                {
                                    _ = this.travel.EnsureHouseBinding(upgraded, drive.Path);
                                    native.Pos.SetPos(pos);
                                    native.PublishRouteControl(upgraded);
                                    continue;
                                }
                            }
                        }
                    }
                    // A cabin that is moving or has a direction set must win the house start
                    // reservation, or it is paused instead.
                    if ((record.Cabin.DirectionValue != 0 || record.Cabin.Speed > 0)
                        && !native.HouseUse.TryReserveStart())
                    {
                        _ = store.PauseMotion(id, true);
                        continue;
                    }
                }
                // Unpause first. AdvanceMotion is checked against the record's revision and motion
                // sequence, and a false result skips the pose update for this tick.
                _ = store.PauseMotion(id, false);
                if (!store.AdvanceMotion(
                    id, record.Revision, record.MotionSequence, drive, dt,
                    this.api.World.Calendar.TotalHours, native?.HouseUse, out _)) continue;
                (Vintagestory.API.MathTools.Vec3d p, float yaw) =
                    LargeSingleDrive.HousePose(
                        record, drive.Path, record.Cabin.DistanceAlongRoute);
                if (native != null)
                {
                    // The native entity is pinned to the route pose every tick: motion is zeroed
                    // so physics cannot drift it, and the fall origin is reset.
                    native.Pos.SetPos(p);
                    native.Pos.Yaw = yaw;
                    native.Pos.Pitch = native.Pos.Roll = 0; // Clear saved tilt.
                    native.Pos.Motion.Set(0, 0, 0);
                    native.PositionBeforeFalling?.Set(native.Pos.XYZ);
                    native.PublishRouteControl(record);
                }
                this.travel.RefreshDormantWatch(record.Cabin.EntityId);
                // At rest means speed 0 with either no direction or no positive power total; such
                // a cabin is put to sleep and leaves the active set.
                if (record.Cabin.Speed == 0
                    && (record.Cabin.DirectionValue == 0
                        || LargeSinglePower.Total(record, drive.Path) <= 0))
                {
                    this.travel.ObserveSleepingCabin(record.Cabin.EntityId);
                    _ = this.active.Remove(id);
                }
                _ = this.warned.Remove(id);
            }
            catch (Exception exception)
            {
                // Any exception pauses the route; the log entry is written only on the first
                // failure since the last success.
                _ = store.PauseMotion(id, true);
                if (this.warned.Add(id))
                    this.api.Logger.Error("[GondolaCableCar] Huge house {0} remains paused; native contents retained: {1}", id, exception);
            }
        }
        this.synchronize?.Invoke(this.active.Count == 0);
        // The next Wake registers a fresh listener.
        if (this.active.Count == 0 && this.listener != 0)
        {
            this.api.Event.UnregisterGameTickListener(this.listener);
            this.listener = 0;
        }
    }

    public void Dispose()
    {
        // Idempotent; once disposed, Wake and Tick return immediately.
        if (this.disposed) return;
        this.disposed = true;
        store.Committed -= this.Changed;
        this.travel.HouseThawed -= this.Thawed;
        if (this.listener != 0) this.api.Event.UnregisterGameTickListener(this.listener);
        this.listener = 0;
        this.active.Clear();
        this.drives.Clear();
        this.warned.Clear();
    }
}
