/*
 * Drives one transport through detach, restore, return and recovery of an interrupted handover by
 * alternating durable checkpoints with world steps. Each operation freezes the world, builds the
 * next ledger on a copy of the confirmed one, validates the checkpoint and stages it through the
 * save fence. Only when the fence confirms that exact staged checkpoint are its ledger and context
 * adopted and the follow-up run. World work is held in pendingWorldWork as a chain of steps; each
 * step replaces itself with the next, or returns early to be retried by RetryWorldWork. The chains
 * end by persisting a finishing checkpoint and thawing, and Busy blocks new operations until both
 * the pending bytes and the queued step are gone.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Util;

namespace GondolaCableCar;

/// <summary>Coordinates a ledger-owned live handover over the staged save fence.</summary>
internal sealed class VirtualTransportHandover : IDisposable
{
    /// <summary>
    /// Adapter for freezing, capturing, removing and restoring the native cabin; return operations
    /// additionally require it to implement IVirtualTransportReturnWorld.
    /// </summary>
    private readonly IVirtualTransportHandoverWorld world;
    private readonly VirtualTransportSaveFence fence;
    /// <summary>
    /// Receives the storage key and a private copy of the pending checkpoint bytes on every save
    /// attempt.
    /// </summary>
    private readonly Action<string, byte[]> stageData;
    private readonly Action afterThaw;
    /// <summary>
    /// Called with each confirmed or resumed checkpoint before it is adopted; if it throws, the
    /// coordinator keeps its previous ledger and context.
    /// </summary>
    private readonly Action<VirtualTransportCheckpoint> acceptConfirmed;
    // Handover revalidates authoritative journeys -- including preserved extras that the world adapter does not return.
    private readonly Action<byte[]> validateAuthority;
    /// <summary>
    /// The last confirmed ledger. Operations change only copies of it, so an unconfirmed checkpoint
    /// never alters what Phase or Snapshot report.
    /// </summary>
    private VirtualTransportLedger ledger = new();
    private bool disposed;
    /// <summary>
    /// The last confirmed checkpoint; its route records are reused for follow-up checkpoints, and
    /// Make compares route kinds against it.
    /// </summary>
    private VirtualTransportCheckpoint context;
    private readonly string expectedTransportId;
    /// <summary>
    /// Optional source of generation numbers for restores and returns; when absent, ReturnDormant
    /// falls back to NextGeneration.
    /// </summary>
    private readonly Func<long> reserveGeneration;
    /// <summary>
    /// Set only after a detach passes validation or when a saved checkpoint is resumed; it is null
    /// until then and selects the ledger entry.
    /// </summary>
    private string id;
    /// <summary>
    /// Non-null while a checkpoint awaits fence confirmation.
    /// </summary>
    private byte[] pendingBytes;
    /// <summary>
    /// Next world step to run; it is null when nothing is queued.
    /// </summary>
    private Action pendingWorldWork;
    private Action afterConfirmation;
    /// <summary>
    /// Tracks whether this coordinator froze the world, so Thaw runs at most once per freeze and
    /// recovery paths freeze only when needed.
    /// </summary>
    private bool frozen;
    /// <summary>
    /// False until the pending bytes are registered with the fence; it is reset whenever new bytes
    /// replace them or confirmation handling fails.
    /// </summary>
    private bool pendingRegistered;
    /// <summary>
    /// Zero means no fence registration is outstanding for Dispose to cancel.
    /// </summary>
    private long pendingFenceToken;

    /// <summary>
    /// Only stores its dependencies; no world or fence work starts until an operation or resume
    /// method is called.
    /// </summary>
    internal VirtualTransportHandover(IVirtualTransportHandoverWorld world, VirtualTransportSaveFence fence, Action<string, byte[]> stageData, Action afterThaw = null, Action<VirtualTransportCheckpoint> acceptConfirmed = null, string expectedTransportId = null, Func<long> reserveGeneration = null, Action<byte[]> validateAuthority = null)
    {
        this.world = world;
        this.fence = fence;
        this.stageData = stageData;
        this.afterThaw = afterThaw;
        this.acceptConfirmed = acceptConfirmed;
        this.expectedTransportId = expectedTransportId;
        this.reserveGeneration = reserveGeneration;
        this.validateAuthority = validateAuthority;
    }

    /// <summary>
    /// Null means no transport has been selected yet.
    /// </summary>
    internal VirtualTransportPhase? Phase => id == null ? null : ledger.Phase(id);
    internal bool Busy => pendingBytes != null || pendingWorldWork != null;
    internal long CurrentGeneration => id == null ? 0 : ledger.Epoch(id);
    /// <summary>
    /// Checked arithmetic throws OverflowException instead of wrapping when the epoch is already
    /// long.MaxValue.
    /// </summary>
    internal long NextGeneration => checked(CurrentGeneration + 1);
    internal bool OwnsDurably(long entityId) => ledger.OwnerOf(entityId) != null;
    internal long[] DurableMembers => id == null ? Array.Empty<long>() : ledger.Members(id);
    /// <summary>
    /// Throws until a transport is selected, so no save can be staged under an incomplete key.
    /// </summary>
    internal string Key => "gondolacablecar:virtual-transport-" + (id ?? throw new InvalidOperationException("No transport selected."));

    internal VirtualTransportRecoveryPlan PrepareRecovery(IWorldAccessor resolvingWorld, Func<string, Entity> create, bool creative, System.Collections.Generic.Dictionary<string, string> codeRemaps = null, ICoreAPI houseApi = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Recovery content is prepared only from a dormant entry with no save or world step in
        // flight.
        if (Busy || Phase != VirtualTransportPhase.Dormant)
            throw new InvalidOperationException("Only a settled dormant handover can prepare its contents for return.");
        return VirtualTransportRecoveryPlan.PrepareDormant(ledger.Export(), resolvingWorld, create, creative, codeRemaps, houseApi);
    }

    internal void Detach(RouteRecord route, SmallCircuitRecord circuit, MediumCircuitRecord medium = null) =>
        DetachCore(route, circuit, medium, null);
    internal void DetachHouse(LargeSingleRouteRecord route) => DetachCore(null, null, null, route);
    private void DetachCore(RouteRecord route, SmallCircuitRecord circuit, MediumCircuitRecord medium, LargeSingleRouteRecord house)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Detach is allowed for a fresh coordinator (no transport) or a transport that is
        // currently native-live.
        if (Busy || Phase is not (null or VirtualTransportPhase.NativeLive)) throw new InvalidOperationException("Transport cannot detach now.");
        // Freezing before Capture keeps the cabin from changing between the snapshot and the
        // detaching checkpoint.
        world.Freeze();
        frozen = true;
        VirtualCabinSnapshot snapshot;
        VirtualTransportLedger next;
        VirtualTransportCheckpoint checkpoint;
        VirtualTransportToken token;
        try
        {
            snapshot = world.Capture();
            // The expected id and any already selected id must both match the captured transport.
            if (expectedTransportId != null && snapshot.TransportId != expectedTransportId)
                throw new InvalidOperationException("Captured transport does not belong to this session entry.");
            if (id != null && snapshot.TransportId != id)
                throw new InvalidOperationException("Transport identity changed.");
            // Export then Load produces an independent copy, so a failure below leaves the
            // confirmed ledger untouched.
            next = VirtualTransportLedger.Load(ledger.Export());
            token = next.PrepareDetach(snapshot, _ => { });
            checkpoint = Make(next, route, circuit, medium, house);
            checkpoint.Encode();
            validateAuthority?.Invoke(checkpoint.Ledger);
            // The id is committed only after the checkpoint has encoded and passed authority
            // validation.
            id = snapshot.TransportId;
        }
        catch { FinishAndThaw(); throw; }
        Persist(checkpoint, () =>
        {
            // World work happens only after this detaching checkpoint is accepted durable.
            pendingWorldWork = () =>
            {
                // The snapshot now comes from the confirmed detaching ledger, not from the local
                // captured before the save.
                world.Remove(Snapshot());
                var finished = VirtualTransportLedger.Load(ledger.Export());
                finished.FinishDetach(token, _ => { });
                pendingWorldWork = null;
                // The finishing checkpoint reuses the confirmed context's route records; once
                // confirmed, FinishAndThaw releases the world.
                Persist(Make(finished, context.LargeRoute, context.SmallCircuit, context.MediumCircuit, context.HouseRoute), FinishAndThaw);
            };
            RetryWorldWork();
        });
    }
    internal void Restore(RouteRecord route, SmallCircuitRecord circuit, MediumCircuitRecord medium = null) =>
        RestoreCore(route, circuit, medium, null);
    internal void RestoreHouse(LargeSingleRouteRecord route) => RestoreCore(null, null, null, route);
    private void RestoreCore(RouteRecord route, SmallCircuitRecord circuit, MediumCircuitRecord medium, LargeSingleRouteRecord house)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Only a settled dormant transport can be restored.
        if (Busy || Phase != VirtualTransportPhase.Dormant) throw new InvalidOperationException("Transport cannot restore now.");
        world.Freeze();
        frozen = true;
        VirtualTransportToken token;
        VirtualTransportCheckpoint checkpoint;
        try
        {
            var next = VirtualTransportLedger.Load(ledger.Export());
            // BeginRestore takes the confirmed id and epoch plus an optional reserved generation;
            // without reserveGeneration, null is passed.
            token = next.BeginRestore(Token(), _ => { }, reserveGeneration?.Invoke());
            checkpoint = Make(next, route, circuit, medium, house);
            checkpoint.Encode();
            validateAuthority?.Invoke(checkpoint.Ledger);
        }
        catch { FinishAndThaw(); throw; }
        Persist(checkpoint, () =>
        {
            pendingWorldWork = () =>
            {
                // The snapshot is read before Restore so the later saved-data check compares
                // against the same instance.
                var restoredSnapshot = Snapshot();
                try { world.Restore(restoredSnapshot, context); }
                catch (NativeTransportOccupiedException)
                {
                    // Wait for the exterior cabin to clear; the durable restoring phase remains recoverable.
                    return;
                }
                catch
                {
                    // A non-occupied failure must roll the entire ride back rather than stalling forever.
                    pendingWorldWork = () =>
                    {
                        // Rollback removes whatever the failed restore left, cancels the restore
                        // in the ledger, persists that, and then thaws.
                        world.RemoveFailedRestore(Snapshot());
                        var cancelled = VirtualTransportLedger.Load(ledger.Export());
                        cancelled.CancelRestore(token, _ => { });
                        pendingWorldWork = null;
                        Persist(Make(cancelled, context.LargeRoute, context.SmallCircuit, context.MediumCircuit, context.HouseRoute), FinishAndThaw);
                    };
                    RetryWorldWork();
                    // The original restore exception still reaches the caller after the rollback
                    // step has been queued and tried once.
                    throw;
                }
                // Queue booleans/fuel are part of authoritative route records; hold the latch
                // until the server save path actually writes/flushes the exact restored state.
                pendingWorldWork = () =>
                {
                    // Returning early leaves this step queued, so each later retry polls the save
                    // state again.
                    if (!world.RestoredNativeDataIsSaved(restoredSnapshot)) return;
                    var finished = VirtualTransportLedger.Load(ledger.Export());
                    finished.FinishRestore(token, _ => { });
                    pendingWorldWork = null;
                    Persist(Make(finished, context.LargeRoute, context.SmallCircuit, context.MediumCircuit, context.HouseRoute), FinishAndThaw);
                };
                RetryWorldWork();
            };
            RetryWorldWork();
        });
    }
    internal void RetryWorldWork()
    {
        // After Dispose no world step runs.
        if (disposed) return;
        // Only occupancy is treated as a wait; any other exception propagates to the caller, and
        // the step stays queued unless it cleared itself first.
        try { pendingWorldWork?.Invoke(); }
        catch (NativeTransportOccupiedException)
        {
            // Leave the durable latch in place for the next known-safe sequenced tick.
        }
    }

    internal void RetrySave()
    {
        if (disposed || pendingBytes == null) return;
        // Registration with the fence happens once per pending checkpoint; later calls only
        // restage the data.
        if (!pendingRegistered) RegisterPending();
        // A clone is passed so the receiver cannot alter the bytes the fence callback will later
        // decode.
        stageData(Key, (byte[])pendingBytes.Clone());
    }
    private VirtualTransportCheckpoint Make(VirtualTransportLedger state, RouteRecord route, SmallCircuitRecord circuit, MediumCircuitRecord medium = null, LargeSingleRouteRecord house = null)
    {
        // Once a context is confirmed, follow-up checkpoints must use the same kind of route
        // owner.
        if (context is not null && ((context.LargeRoute != null) != (route != null) ||
                                    (context.SmallCircuit != null) != (circuit != null) ||
                                    (context.MediumCircuit != null) != (medium != null) ||
                                    (context.HouseRoute != null) != (house != null)))
            throw new InvalidOperationException("Transport handover cannot change gondola systems.");
        // The world id comes from the fence, which is the same id Decode checks on confirmation.
        return new() { WorldId = fence.WorldId, Ledger = state.Export(), LargeRoute = route, SmallCircuit = circuit, MediumCircuit = medium, HouseRoute = house };
    }
    private VirtualCabinSnapshot Snapshot() => VirtualCabinSnapshotCodec.Decode(ledger.Snapshot(id));
    private VirtualTransportToken Token() => new(id ?? throw new InvalidOperationException("No transport selected."), ledger.Epoch(id));
    private void Thaw() { if (!frozen) return; world.Thaw(); frozen = false; }
    /// <summary>
    /// Thawing is queued as a world step, so an occupancy failure keeps it pending for a later
    /// retry.
    /// </summary>
    private void FinishAndThaw()
    {
        pendingWorldWork = () =>
        {
            Thaw();
            afterThaw?.Invoke();
            pendingWorldWork = null;
        };
        RetryWorldWork();
    }
    private void Persist(VirtualTransportCheckpoint next, Action confirmed)
    {
        // Authority is checked again on the exact ledger being persisted, including the finishing
        // checkpoints built inside world steps.
        validateAuthority?.Invoke(next.Ledger);
        var bytes = next.Encode();
        pendingBytes = bytes;
        afterConfirmation = confirmed;
        // New bytes need a fresh fence registration, so RetrySave registers before staging.
        pendingRegistered = false;
        RetrySave();
    }

    private void RegisterPending()
    {
        // The local captures this exact generation, so the confirmation decodes what was staged
        // even if pendingBytes is replaced later.
        var bytes = pendingBytes!;
        pendingFenceToken = fence.Stage(Key, bytes, () =>
        {
            if (disposed) return;
            // The fenced save confirms this exact staged generation.
            pendingFenceToken = 0;
            var decoded = VirtualTransportCheckpoint.Decode(bytes, fence.WorldId);
            // If acceptance throws, the bytes stay pending and the next RetrySave registers them
            // again.
            try { acceptConfirmed?.Invoke(decoded); }
            catch { pendingRegistered = false; throw; }
            context = decoded;
            ledger = VirtualTransportLedger.Load(decoded.Ledger);
            pendingBytes = null;
            pendingRegistered = false;
            // The continuation is cleared before it runs, because it may call Persist and install
            // a new one.
            var confirmed = afterConfirmation;
            afterConfirmation = null;
            confirmed?.Invoke();
        });
        pendingRegistered = true;
    }

    /// <summary>
    /// Adopts a saved dormant checkpoint without world work; acceptConfirmed runs first so a
    /// rejection leaves the coordinator empty.
    /// </summary>
    internal void ResumeDormant(byte[] saved)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (id != null || Busy) throw new InvalidOperationException("Coordinator already owns a transport.");
        var checkpoint = VirtualTransportCheckpoint.Decode(saved, fence.WorldId);
        var entry = SerializerUtil.Deserialize<VirtualTransportLedgerSave>(checkpoint.Ledger).Entries.Single();
        if (entry.Phase != VirtualTransportPhase.Dormant) throw new InvalidOperationException("Checkpoint is not dormant.");
        acceptConfirmed?.Invoke(checkpoint);
        ledger = VirtualTransportLedger.Load(checkpoint.Ledger);
        context = checkpoint;
        id = entry.Id;
    }

    /// <summary>
    /// Same as ResumeDormant, but for a native-live checkpoint that a later detach can continue
    /// from.
    /// </summary>
    internal void ResumeLiveNative(byte[] saved)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (id != null || Busy) throw new InvalidOperationException("Coordinator already owns a transport.");
        var checkpoint = VirtualTransportCheckpoint.Decode(saved, fence.WorldId);
        var entry = SerializerUtil.Deserialize<VirtualTransportLedgerSave>(checkpoint.Ledger).Entries.Single();
        if (entry.Phase != VirtualTransportPhase.NativeLive) throw new InvalidOperationException("Checkpoint is not native-live.");
        acceptConfirmed?.Invoke(checkpoint);
        ledger = VirtualTransportLedger.Load(checkpoint.Ledger);
        context = checkpoint;
        id = entry.Id;
    }

    /// <summary>Claim a durably unaccounted detaching/restoring checkpoint and keep reconciling its world work.</summary>
    internal void RecoverInterrupted(byte[] saved)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (id != null || Busy) throw new InvalidOperationException("Coordinator already owns a transport.");
        var checkpoint = VirtualTransportCheckpoint.Decode(saved, fence.WorldId);
        var recoveredLedger = VirtualTransportLedger.Load(checkpoint.Ledger);
        var entries = SerializerUtil.Deserialize<VirtualTransportLedgerSave>(checkpoint.Ledger).Entries;
        var entry = entries.Single();
        if (entry.Phase != VirtualTransportPhase.Detaching && entry.Phase != VirtualTransportPhase.Restoring)
            throw new InvalidOperationException("Checkpoint is not an interrupted handover.");
        acceptConfirmed?.Invoke(checkpoint);
        context = checkpoint;
        ledger = recoveredLedger;
        id = entry.Id;
        // Both interrupted phases are resolved by removing the native side, and the ledger then
        // records the recovery. The phase comes from the saved entry captured here.
        pendingWorldWork = () =>
        {
            if (!frozen)
            {
                world.Freeze();
                frozen = true;
            }
            if (entry.Phase == VirtualTransportPhase.Detaching) world.Remove(Snapshot());
            else world.RemoveFailedRestore(Snapshot());
            var completed = VirtualTransportLedger.Load(ledger.Export());
            // The token uses the saved entry's id and epoch, matching what the interrupted
            // handover held.
            completed.RecoverInterruptedHandover(new(entry.Id, entry.Epoch), _ => { });
            pendingWorldWork = null;
            Persist(Make(completed, context.LargeRoute, context.SmallCircuit, context.MediumCircuit, context.HouseRoute), FinishAndThaw);
        };
        RetryWorldWork();
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        // An outstanding fence registration is cancelled so a later confirmation cannot act on
        // this coordinator.
        if (id != null && pendingFenceToken != 0) fence.Cancel(Key, pendingFenceToken);
        pendingBytes = null;
        pendingWorldWork = null;
        afterConfirmation = null;
        try { world.ReleaseForShutdown(); }
        finally { frozen = false; context = null; ledger = new(); }
    }

    internal void ReturnDormant(RouteRecord route, SmallCircuitRecord circuit, VirtualTransportFleetReturnLayout fleetLayout = null, MediumCircuitRecord medium = null, LargeSingleRouteRecord house = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Exactly one route owner must be given; zero or several are rejected.
        if ((route != null ? 1 : 0) + (circuit != null ? 1 : 0) + (medium != null ? 1 : 0) + (house != null ? 1 : 0) != 1) throw new InvalidOperationException("Return requires one explicit route owner.");
        if (Busy || Phase != VirtualTransportPhase.Dormant || world is not IVirtualTransportReturnWorld safe) throw new InvalidOperationException("No settled dormant transport with a safe return adapter.");
        // A fleet layout can only accompany a small circuit return.
        if (fleetLayout != null && circuit == null) throw new InvalidOperationException("Fleet return requires a small circuit.");
        world.Freeze();
        frozen = true;
        VirtualTransportCheckpoint checkpoint;
        try
        {
            // Reserve id space once; retries resend this exact same delivery batch,
            // so synchronized freeze gameticks cannot allocate a colliding one.
            var generation = reserveGeneration?.Invoke() ?? NextGeneration;
            var batch = safe.PrepareReturn(Snapshot(), generation);
            if (route != null) batch.Intent = new() { RouteId = route.RouteId, SourceRevision = route.Revision, CabinEntityId = Snapshot().Entities[0].EntityId };
            else if (circuit != null)
            {
                // Single throws if the circuit lacks the snapshot's cabin or lists it more than
                // once.
                var cabin = circuit.Cabins.Single(c => c.EntityId == Snapshot().Entities[0].EntityId);
                // The layout is copied, so later changes by the caller cannot alter the persisted
                // intent.
                batch.Intent = new() { Small = true, RouteId = circuit.CircuitId, SourceRevision = circuit.Revision, CabinEntityId = cabin.EntityId, CabinId = cabin.CabinId, FleetLayout = fleetLayout?.Copy() };
            }
            else if (medium != null)
            {
                var cabin = medium.Cabins.Single(c => c.EntityId == Snapshot().Entities[0].EntityId);
                batch.Intent = new() { Medium = true, RouteId = medium.CircuitId, SourceRevision = medium.Revision, CabinEntityId = cabin.EntityId, CabinId = cabin.CabinId };
            }
            else if (house != null)
            {
                // Capture the exact shared the source owns now. The adapter checks it at
                // publish, and restart recovery may use it only as one content component.
                batch.Intent = new() { House = true, RouteId = house.Id, SourceRevision = house.Revision,
                    CabinEntityId = house.Cabin.EntityId, CabinId = house.CabinIdentity.ToString("N") };
            }
            var next = VirtualTransportLedger.Load(ledger.Export());
            // The return starts against the confirmed epoch with the one reserved generation, on a
            // ledger copy as in the other operations.
            next.BeginReturn(Token(), generation, batch, _ => { });
            checkpoint = Make(next, route, circuit, medium, house);
            checkpoint.Encode();
            validateAuthority?.Invoke(checkpoint.Ledger);
        }
        catch { FinishAndThaw(); throw; }
        // After this checkpoint is confirmed, ContinueReturn queues delivery.
        Persist(checkpoint, ContinueReturn);
    }

    private void ContinueReturn()
    {
        var delivery = (IVirtualTransportReturnWorld)world;
        pendingWorldWork = () =>
        {
            // Also reached after ResumeReturn, where the world is not yet frozen.
            if (!frozen) { world.Freeze(); frozen = true; }
            var token = Token();
            var batch = ledger.Returns(token.Id);
            // A false result leaves the publish step queued, so retries attempt the same batch
            // again.
            if (!delivery.PublishReturn(token, batch)) return;
            pendingWorldWork = () =>
            {
                // Finishing waits until the published native data is reported saved.
                if (!delivery.ReturnedNativeDataIsSaved(token, batch)) return;
                var finished = VirtualTransportLedger.Load(ledger.Export());
                finished.FinishReturn(token, _ => { });
                pendingWorldWork = null;
                // Once the retired checkpoint is confirmed, CompleteReturn finalizes delivery and
                // thaws.
                Persist(Make(finished, context.LargeRoute, context.SmallCircuit,
                    context.MediumCircuit, context.HouseRoute), CompleteReturn);
            };
            RetryWorldWork();
        };
        RetryWorldWork();
    }
    /// <summary>
    /// Thaws directly rather than through FinishAndThaw, so afterThaw is not called on the return
    /// path.
    /// </summary>
    private void CompleteReturn()
    {
        pendingWorldWork = () =>
        {
            var token = Token();
            ((IVirtualTransportReturnWorld)world).CompleteReturn(token, ledger.Returns(token.Id));
            Thaw();
            pendingWorldWork = null;
        };
        RetryWorldWork();
    }

    internal void ResumeReturn(byte[] saved)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (id != null || Busy || world is not IVirtualTransportReturnWorld) throw new InvalidOperationException("Return recovery requires an unused safe return adapter.");
        var checkpoint = VirtualTransportCheckpoint.Decode(saved, fence.WorldId);
        var entry = SerializerUtil.Deserialize<VirtualTransportLedgerSave>(checkpoint.Ledger).Entries.Single();
        // Only Returning or Retired entries with a return batch can be resumed.
        if (entry.Returns is null || entry.Phase is not (VirtualTransportPhase.Returning or VirtualTransportPhase.Retired)) throw new InvalidOperationException("Checkpoint is not a return transaction.");
        acceptConfirmed?.Invoke(checkpoint);
        context = checkpoint;
        ledger = VirtualTransportLedger.Load(checkpoint.Ledger);
        id = entry.Id;
        // A retired checkpoint only needs completion; a returning one restarts from publishing the
        // saved batch.
        if (entry.Phase == VirtualTransportPhase.Retired) CompleteReturn();
        else ContinueReturn();
    }
}
