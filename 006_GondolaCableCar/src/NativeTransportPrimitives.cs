/*
 * Reads stored chunk cells for bounded 3x3x3 windows on a single database thread, then hands each
 * finished request to a main-thread continuation. It also builds fresh animal and item entity
 * records for a transport return, checks persisted return records against expected ones, and
 * watches game saves. The read queue keeps all shared state under one lock and runs the read
 * callbacks outside it. Requests share a 64 MiB byte budget. The save observer patches the save
 * methods once for all registered databases and removes the patch when the last observer is
 * disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace GondolaCableCar
{
    /// <summary>Loaded cells and read failure. Disposing the owning queue clears the cells.</summary>
    internal sealed record NativeTransportReadResult(
        IReadOnlyDictionary<NativeTransportChunkAddress, byte[]> Chunks, Exception? Error);

    /// <summary>
    /// Bounded foundation for native route recovery: database reads stay on their owning
    /// thread, exactly one main-thread reactor continuation consumes a completed request,
    /// and the cap uses checked long arithmetic.
    /// </summary>
    internal sealed class NativeTransportReadQueue : IDisposable
    {
        /// <summary>
        /// Caps live requests, including finished ones whose main-thread continuation has not yet
        /// run.
        /// </summary>
        internal const int MaximumRequests = 32;
        /// <summary>
        /// 27 cells: one 3x3x3 window.
        /// </summary>
        internal const int MaximumChunksPerRequest = 3 * 3 * 3;
        /// <summary>
        /// 64 &lt;&lt; 20 = 67,108,864 bytes, shared by all requests.
        /// </summary>
        internal const long MaximumBufferedBytes = 64L << 20;
        internal const int MaximumReadsPerTick = MaximumChunksPerRequest;
        /// <summary>
        /// The batch loop checks this wall-clock budget only after its first read, so each batch
        /// makes at least one attempt.
        /// </summary>
        internal const double ReadBudgetMilliseconds = 4d;

        /// <summary>
        /// Holds per-request progress: Next indexes the next address to read, and Bytes is this
        /// request's share of bufferedBytes.
        /// </summary>
        private sealed class Request
        {
            internal required long Id;
            internal required NativeTransportChunkAddress[] Addresses;
            internal required Action<NativeTransportReadResult> Callback;
            internal int Next;
            internal long Bytes;
            internal readonly Dictionary<NativeTransportChunkAddress, byte[]> Data = [];
        }

        private readonly object gate = new();
        /// <summary>
        /// Request ids in round-robin order; PumpOne dequeues one id, reads one cell and puts the
        /// id back at the tail, so two requests A and B are read A, B, A, B.
        /// </summary>
        private readonly Queue<long> pending = [];
        private readonly Dictionary<long, Request> requests = [];
        private readonly Action<Action> schedule;
        private long nextId;
        private long bufferedBytes;
        /// <summary>
        /// Managed thread id of the first pumping thread; 0 means no read has run yet.
        /// </summary>
        private int pumpThread;
        /// <summary>
        /// pumping rejects a reentrant read, for example a readStoredChunk callback that pumps the
        /// same queue again.
        /// </summary>
        private bool disposed, pumping;

        /// <summary>
        /// The delegate must run its action on the main thread; completion callbacks are only ever
        /// delivered through it.
        /// </summary>
        internal NativeTransportReadQueue(Action<Action> scheduleMainThread) =>
            schedule = scheduleMainThread ?? throw new ArgumentNullException(nameof(scheduleMainThread));

        internal int Count { get { lock (gate) return requests.Count; } }
        internal long BufferedBytes { get { lock (gate) return bufferedBytes; } }

        /// <summary>Queues a checked 3x3x3 cell window.</summary>
        internal long Enqueue(IEnumerable<NativeTransportChunkAddress> addresses,
            Action<NativeTransportReadResult> callback)
        {
            ArgumentNullException.ThrowIfNull(addresses);
            ArgumentNullException.ThrowIfNull(callback);
            // Taking one element past the cap detects an over-long sequence without enumerating
            // all of it.
            NativeTransportChunkAddress[] cells = [.. addresses.Take(MaximumChunksPerRequest + 1)];
            // Each axis may span at most 2, so X values 5..7 pass and 5..8 fail; the long casts
            // keep Max - Min from overflowing int.
            if (cells.Length == 0 || cells.Length > MaximumChunksPerRequest
                || cells.Distinct().Count() != cells.Length
                || cells.Any(c => c.Dimension != cells[0].Dimension)
                || cells.Max(c => c.X) - (long)cells.Min(c => c.X) > 2
                || cells.Max(c => c.Y) - (long)cells.Min(c => c.Y) > 2
                || cells.Max(c => c.Z) - (long)cells.Min(c => c.Z) > 2)
                throw new ArgumentException("Migration reads must be a unique local 3x3x3 region in one dimension.",
                    nameof(addresses));

            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (requests.Count >= MaximumRequests) throw new InvalidOperationException("Native transport read queue is full.");
                // Ids start at 1 and are never reused; checked makes wraparound throw.
                long id = checked(nextId + 1);
                nextId = id;
                requests.Add(id, new Request { Id = id, Addresses = cells, Callback = callback });
                pending.Enqueue(id);
                return id;
            }
        }

        /// <summary>Removes a queued or callback-pending request. A running database read owns its copy.</summary>
        internal bool Cancel(long id)
        {
            lock (gate)
            {
                // Also releases a completed request before its continuation runs, which then finds
                // nothing to remove and skips the callback.
                if (!requests.Remove(id, out Request? request)) return false;
                bufferedBytes -= request.Bytes;
                request.Data.Clear();
                // Rotates the queue once through its original length, dropping only the cancelled
                // id and keeping the others in order.
                int scheduled = pending.Count;
                for (int i = 0; i < scheduled; i++)
                {
                    long queued = pending.Dequeue();
                    if (queued != id) pending.Enqueue(queued);
                }
                return true;
            }
        }

        /// <summary>Loads one cell on the queue's owning database thread, then schedules completion.</summary>
        internal void Pump(Func<NativeTransportChunkAddress, byte[]?> readStoredChunk,
            Func<NativeTransportChunkAddress, bool>? canRead = null)
        {
            PumpOne(readStoredChunk, canRead);
        }

        /// <summary>Drains at most the configured cell and wall-clock budget.</summary>
        internal void PumpBatch(Func<NativeTransportChunkAddress, byte[]?> readStoredChunk,
            Func<NativeTransportChunkAddress, bool>? canRead = null,
            Func<double>? elapsedMilliseconds = null)
        {
            long started = Stopwatch.GetTimestamp();
            // Tests can inject a clock; by default the time is measured from the start of this
            // batch.
            elapsedMilliseconds ??= () => Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            int attemptedWithoutProgress = 0;
            for (int reads = 0; reads < MaximumReadsPerTick; reads++)
            {
                // Stops once every pending request has been tried in a row without progress (all
                // awaiting geometry), so a blocked queue does not spin for the full 27 reads.
                lock (gate) if (disposed || pending.Count == 0 || attemptedWithoutProgress >= pending.Count) return;
                if (reads > 0 && elapsedMilliseconds() >= ReadBudgetMilliseconds) return;
                // True means a cell was consumed or the request finished; false means a geometry
                // wait, a cancellation or an empty queue.
                attemptedWithoutProgress = PumpOne(readStoredChunk, canRead)
                    ? 0 : checked(attemptedWithoutProgress + 1);
            }
        }

        private bool PumpOne(Func<NativeTransportChunkAddress, byte[]?> readStoredChunk,
            Func<NativeTransportChunkAddress, bool>? canRead)
        {
            ArgumentNullException.ThrowIfNull(readStoredChunk);
            Request request;
            NativeTransportChunkAddress address;
            lock (gate)
            {
                if (disposed || pending.Count == 0) return false;
                // Binds the queue to the first thread that pumps; a later pump from any other
                // thread throws.
                int reader = Environment.CurrentManagedThreadId;
                if (pumpThread != 0 && pumpThread != reader)
                    throw new InvalidOperationException("Native reads changed database thread.");
                if (pumping) throw new InvalidOperationException("Reentrant native database read.");
                pumpThread = reader;
                pumping = true;
                request = requests[pending.Dequeue()];
                address = request.Addresses[request.Next];
            }

            // The geometry check and the read run outside the lock, so Enqueue and Cancel are not
            // blocked by database I/O.
            byte[]? bytes = null;
            Exception? failure = null;
            bool awaitingGeometry = false;
            try
            {
                // If canRead throws, the catch below turns that into a failure instead of a wait.
                awaitingGeometry = canRead is not null && !canRead(address);
                if (!awaitingGeometry) bytes = readStoredChunk(address);
            }
            catch (Exception exception) { failure = exception; awaitingGeometry = false; }

            bool complete;
            lock (gate)
            {
                pumping = false;
                // The request was cancelled or the queue was disposed during the read, so the
                // bytes are discarded.
                if (disposed || !requests.ContainsKey(request.Id)) return false;
                // Not ready: the same cell is retried later from the back of the queue, and Next
                // does not advance.
                if (awaitingGeometry) { pending.Enqueue(request.Id); return false; }
                // A null result counts as a missing cell: Next advances and no data or bytes are
                // recorded.
                if (failure is null && bytes is not null)
                {
                    // Written as a subtraction so the sum cannot overflow; with 67,100,000 bytes
                    // buffered, a 10,000-byte cell exceeds the remaining 8,864 and fails the whole
                    // request.
                    if (bytes.Length > MaximumBufferedBytes - bufferedBytes)
                        failure = new InvalidDataException("Native transport read memory budget exceeded.");
                    else
                    {
                        // Stores a copy so the reader's buffer can be reused without changing the
                        // stored data.
                        request.Data.Add(address, (byte[])bytes.Clone());
                        request.Bytes += bytes.Length;
                        bufferedBytes += bytes.Length;
                    }
                }
                request.Next++;
                // Any failure ends the request early, and the remaining addresses are skipped.
                complete = failure is not null || request.Next == request.Addresses.Length;
                if (!complete) pending.Enqueue(request.Id);
                else if (failure is not null)
                {
                    // A failed request releases its budget at once and delivers an empty cell map
                    // with the error.
                    bufferedBytes -= request.Bytes;
                    request.Bytes = 0;
                    request.Data.Clear();
                }
            }
            // Unfinished requests count as progress and wait for their next turn in the round
            // robin.
            if (!complete) return true;

            var result = new NativeTransportReadResult(request.Data, failure);
            try
            {
                // The request stays in requests, and its bytes stay counted, until this
                // continuation runs on the main thread.
                schedule(() =>
                {
                    lock (gate)
                    {
                        // Remove decides which wins between a cancel and this continuation, so the
                        // callback runs at most once.
                        if (disposed || !requests.Remove(request.Id)) return;
                        bufferedBytes -= request.Bytes;
                    }
                    // Invoked outside the lock, so the callback may enqueue or cancel without
                    // deadlocking.
                    request.Callback(result);
                });
            }
            catch
            {
                // If scheduling throws, the request is released before the exception propagates to
                // the pumping thread.
                Cancel(request.Id);
                throw;
            }
            return true;
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                // Clearing the maps also empties the Chunks of results whose continuations have
                // not run yet; those continuations then return early.
                foreach (Request request in requests.Values) request.Data.Clear();
                requests.Clear(); pending.Clear(); bufferedBytes = 0;
            }
        }
    }

    internal static class NativeTransportReturnPreparation
    {
        /// <summary>
        /// Shared cap on animals plus items in one return.
        /// </summary>
        private const int MaximumReturnEntities = 4096;

        /// <summary>Prepares a fresh return batch of animals and items without mutating source stacks.</summary>
        internal static VirtualTransportReturnBatch Prepare(VirtualTransportRecoveryPlan plan,
            VirtualTransportToken expected, long generation, NativeTransportDestination destination,
            IWorldAccessor world, Func<string, Entity> create, Func<long> allocateId,
            Dictionary<string, string>? remaps = null)
        {
            // The new generation must be strictly newer than the token epoch, so a batch prepared
            // under the same token is not reused.
            if (plan.Source != expected || generation <= expected.Epoch
                || plan.Drops.Count + plan.Animals.Count > MaximumReturnEntities
                || !double.IsFinite(destination.Floor.X) || !double.IsFinite(destination.Floor.Y)
                || !double.IsFinite(destination.Floor.Z) || !float.IsFinite(destination.Yaw))
                throw new InvalidOperationException("Invalid native return source, destination or generation.");

            var batch = new VirtualTransportReturnBatch();
            // Seeded with the cabin id so no returned animal or item can take it; item ids are
            // also checked against this set.
            var used = new HashSet<long> { plan.CabinEntityId };
            foreach (NativeTransportEntity record in plan.Animals)
            {
                // Each record needs a fresh, unattached agent (id 0, no world or API) so that
                // decoding it cannot affect a live entity.
                if (create(record.ClassName) is not EntityAgent animal || animal is EntityPlayer
                    || animal.EntityId != 0 || animal.World is not null || animal.Api is not null)
                    throw new InvalidDataException("Return needs a fresh supported native animal instance.");
                VirtualCabinSnapshotCodec.ReadEntity(record, animal, remaps);
                // The entity id comes from the decoded record, so a duplicate animal id in the
                // plan is rejected here.
                if (!GondolaAnimalTransport.IsSupportedAnimalCode(animal.Code) || !used.Add(animal.EntityId))
                    throw new InvalidDataException("Invalid returned animal identity.");
                // Clears any saved mount link so the animal is not placed while still attached to
                // the cabin.
                animal.WatchedAttributes.RemoveAttribute("mountedOn");
                Place(animal);
                batch.Entities.Add(VirtualCabinSnapshotCodec.CaptureEntity(animal, "", record.ClassName));
            }
            // Items are stamped with the new generation and share the used set with the animals.
            batch.Entities.AddRange(PrepareItemRecords(plan.Drops,
                new VirtualTransportToken(expected.Id, generation), destination, world, allocateId, used));
            // The expected id list is the cabin id followed by each animal's id from the plan.
            batch.Validate([plan.CabinEntityId, .. plan.Animals.Select(a => a.EntityId)], false);
            // Puts the entity on the destination floor with zero motion, then stamps it with the
            // token id and the new generation.
            void Place(Entity entity)
            {
                entity.Pos.SetPos(destination.Floor);
                entity.Pos.Dimension = destination.Dimension;
                entity.Pos.Yaw = destination.Yaw;
                entity.Pos.Motion.Set(0, 0, 0);
                NativeTransportGeneration.Stamp(entity, expected.Id, generation);
            }
            return batch;
        }

        /// <summary>Prepares item replacements without mutating source stacks.</summary>
        internal static VirtualTransportReturnBatch PrepareItems(IReadOnlyList<ItemStack> stacks,
            VirtualTransportToken operation, NativeTransportDestination destination, IWorldAccessor world,
            Func<long> allocateId)
        {
            var batch = new VirtualTransportReturnBatch
            {
                Entities = PrepareItemRecords(stacks, operation, destination, world, allocateId, [])
            };
            // 0 stands in the place where Prepare passes the cabin id, since no cabin is involved
            // here.
            batch.Validate([0], false);
            return batch;
        }

        private static List<NativeTransportEntity> PrepareItemRecords(IReadOnlyList<ItemStack> stacks,
            VirtualTransportToken operation, NativeTransportDestination destination, IWorldAccessor world,
            Func<long> allocateId, HashSet<long> reserved)
        {
            if (stacks.Count > MaximumReturnEntities
                || !Guid.TryParseExact(operation.Id, "N", out _) || operation.Epoch <= 0
                || !double.IsFinite(destination.Floor.X) || !double.IsFinite(destination.Floor.Y)
                || !double.IsFinite(destination.Floor.Z) || !float.IsFinite(destination.Yaw))
                throw new InvalidDataException("Invalid native item return identity or destination.");
            if (stacks.Any(stack => stack is null || stack.StackSize <= 0 || stack.Collectible is null))
                throw new InvalidDataException("Invalid native item return.");

            var records = new List<NativeTransportEntity>(stacks.Count);
            foreach (ItemStack source in stacks)
            {
                // Stamping and conversion work on the clone, so the caller's stacks keep their
                // pickup data.
                ItemStack copy = source.Clone();
                CabinPickupDelivery.Stamp(copy, destination.Pickup, operation.Id);
                var item = EntityItem.FromItemstack(copy, destination.Floor.Clone(), new Vec3d(), world);
                item.EntityId = allocateId();
                // Allocated ids must be positive and unique within this batch and the reserved
                // set.
                if (item.EntityId <= 0 || !reserved.Add(item.EntityId))
                    throw new InvalidDataException("Return allocator reused an entity ID.");
                item.Pos.SetPos(destination.Floor);
                item.Pos.Dimension = destination.Dimension;
                item.Pos.Yaw = destination.Yaw;
                item.Pos.Motion.Set(0, 0, 0);
                NativeTransportGeneration.Stamp(item, operation.Id, operation.Epoch);
                records.Add(VirtualCabinSnapshotCodec.CaptureEntity(item, "", "EntityItem"));
            }
            return records;
        }
    }

    internal static class NativeTransportReturnProof
    {
        /// <summary>Checks that a persisted return batch logically matches the expected records.</summary>
        internal static bool Matches(VirtualTransportToken token, VirtualTransportReturnBatch batch,
            IReadOnlyDictionary<long, NativeTransportEntity> records, Func<string, Entity?> create,
            Dictionary<string, string>? remaps = null)
        {
            // Each persisted record is decoded beside its expected twin into two fresh instances,
            // and the two decoded forms are compared. An empty batch matches, and expected records
            // without a persisted twin are not checked.
            foreach (NativeTransportEntity persisted in batch.Entities)
            {
                // Fresh, unattached instances ensure that decoding touches no live entity.
                if (!records.TryGetValue(persisted.EntityId, out NativeTransportEntity? expected)
                    || persisted.ClassName != expected.ClassName || create(persisted.ClassName) is not { } original
                    || create(expected.ClassName) is not { } restored
                    || original.EntityId != 0 || restored.EntityId != 0 || original.World is not null
                    || restored.World is not null || original.Api is not null || restored.Api is not null)
                    return false;
                VirtualCabinSnapshotCodec.ReadEntity(persisted, original, remaps);
                VirtualCabinSnapshotCodec.ReadEntity(expected, restored, remaps);
                // Both must carry this token's generation stamp, and the position must match
                // exactly, with no tolerance.
                if (!NativeTransportGeneration.Matches(restored, token.Id, token.Epoch)
                    || !NativeTransportGeneration.Matches(original, token.Id, token.Epoch)
                    || restored.Code != original.Code || restored.Pos.Dimension != original.Pos.Dimension
                    || restored.Pos.X != original.Pos.X || restored.Pos.Y != original.Pos.Y
                    || restored.Pos.Z != original.Pos.Z) return false;
                if (restored is EntityItem restoredItem && original is EntityItem originalItem)
                {
                    // Items compare their serialized stacks byte for byte, so size, attributes and
                    // pickup stamp must all agree.
                    if (restoredItem.Itemstack is null || originalItem.Itemstack is null
                        || !restoredItem.Itemstack.ToBytes().AsSpan().SequenceEqual(originalItem.Itemstack.ToBytes()))
                        return false;
                    continue;
                }
                // Any non-item must decode as a non-player agent that is neither mounted nor
                // carrying a mountedOn attribute.
                if (restored is not EntityAgent restoredAgent || restoredAgent is EntityPlayer
                    || restoredAgent.MountedOn is not null
                    || restoredAgent.WatchedAttributes.HasAttribute("mountedOn")) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Native save/reload evidence, never a proxy for the backup. Harmony observes every
    /// <c>StoreSaveGame</c> overload after it returns; we reload committed StoreData and
    /// let VirtualTransportSaveFence interpret a complete save set.
    /// </summary>
    internal sealed class NativeTransportSaveObserver : IDisposable
    {
        private const string PatchId = "gondolacablecar.virtualtransport.saveobserver";
        private static readonly object Gate = new();
        /// <summary>
        /// Static, so the single Harmony postfix can find the observer for the database instance it
        /// is given.
        /// </summary>
        private static readonly ConcurrentDictionary<GameDatabase, NativeTransportSaveObserver> Observers = new();
        private readonly GameDatabase database;
        private readonly VirtualTransportSaveFence fence;
        private readonly Action<Exception> onError;
        private bool disposed;
        /// <summary>
        /// 0 until the first failure is reported; Interlocked keeps it to a single report per
        /// observer.
        /// </summary>
        private int reportedError;

        internal NativeTransportSaveObserver(GameDatabase database, VirtualTransportSaveFence fence,
            Action<Exception> onError)
        {
            this.database = database; this.fence = fence; this.onError = onError;
            lock (Gate)
            {
                if (Observers.ContainsKey(database))
                    throw new InvalidOperationException("Save observer already registered for this database.");
                // Only the first registration installs the patch; later databases reuse it.
                if (Observers.IsEmpty)
                {
                    var harmony = new Harmony(PatchId);
                    try
                    {
                        // Patches each public StoreSaveGame overload with the same postfix.
                        foreach (MethodInfo overload in typeof(GameDatabase).GetMethods()
                            .Where(m => m.Name == nameof(GameDatabase.StoreSaveGame)))
                            harmony.Patch(overload, postfix: new HarmonyMethod(typeof(NativeTransportSaveObserver), nameof(AfterSave)));
                    }
                    catch
                    {
                        // A partly applied patch set is removed before rethrowing, so no overload
                        // stays patched without a registered observer.
                        harmony.UnpatchAll(PatchId);
                        throw;
                    }
                }
                Observers[database] = this;
            }
        }

        /// <summary>
        /// Runs after every patched save; Harmony fills __instance with the database that saved.
        /// </summary>
        private static void AfterSave(GameDatabase __instance)
        {
            // Skips databases without an observer and fences with nothing to check.
            if (!Observers.TryGetValue(__instance, out NativeTransportSaveObserver? observer)
                || observer.fence.Count == 0) return;
            try
            {
                SaveGame saved = __instance.GetSaveGame() ?? throw new InvalidDataException(
                    "Saved world metadata could not be read back.");
                // Passes the committed save's identifier and its data accessor, so the fence reads
                // what was stored, not in-memory state.
                observer.fence.ObservePersisted(saved.SavegameIdentifier, saved.GetData);
            }
            catch (Exception failure)
            {
                if (Interlocked.Exchange(ref observer.reportedError, 1) == 0)
                {
                    // Exceptions from the error handler are swallowed so that the save call itself
                    // never throws from this postfix.
                    try { observer.onError(failure); } catch { }
                }
            }
        }

        public void Dispose()
        {
            lock (Gate)
            {
                // Dispose is idempotent; the fence is disposed only once.
                if (disposed) return;
                disposed = true;
                fence.Dispose();
                Observers.TryRemove(database, out _);
                // The last observer removes the patch, and a later constructor installs it again.
                if (Observers.IsEmpty) new Harmony(PatchId).UnpatchAll(PatchId);
            }
        }
    }
}
