/*
 * Drives construction refunds on the server until each one is confirmed saved.
 * ConstructionRefundRuntime keeps one Operation per site id. It creates them at construction for
 * every site whose refund is not Complete, and on Resume, and it queues an operation again when a
 * chunk column it watches loads. Each Operation is the effects object given to
 * ConstructionRefund.Resume: it removes owned blocks, publishes refunded item entities, has them
 * written and read back as proof, and stages a checkpoint of the site state. Work runs on the main
 * thread through Queue, and failures are logged once and retried after a second. An operation
 * removes and disposes itself once the returned site state is durable.
 */
using gondolacablecar.backend.support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Entity = Vintagestory.API.Common.Entities.Entity;

namespace GondolaCableCar
{
    internal sealed class ConstructionRefundRuntime : IDisposable
    {
        private readonly ICoreServerAPI api;
        private readonly ConstructionSiteWorld sites;
        private readonly VirtualTransportServerSession session;
        private bool disposed;
        /// <summary>
        /// Active operations keyed by site id with ordinal comparison, at most one per site.
        /// </summary>
        private readonly Dictionary<string, Operation> operations = new(StringComparer.Ordinal);

        internal ConstructionRefundRuntime(
            ICoreServerAPI api,
            ConstructionSiteWorld sites,
            VirtualTransportServerSession session)
        {
            this.api = api;
            this.sites = sites;
            this.session = session;
            // The handler is attached before sites are resumed. Any failure while resuming
            // disposes the runtime, which detaches the handler again before the exception
            // propagates.
            api.Event.ChunkColumnLoaded += Loaded;
            try {
                foreach (ConstructionSiteState state in sites.Snapshot().Where(s =>
                {
                    ConstructionRefundState? refund = s.Refund;
                    return refund is { Phase: not ConstructionRefundPhase.Complete };
                }))
                    Resume(state.SiteId);
            } catch {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Does nothing once disposed, or when sites.HasReturn is false. Otherwise it reuses the
        /// existing operation or creates one for a site that has refund state, then queues it.
        /// Repeated calls for one id therefore share a single operation.
        /// </summary>
        internal void Resume(string id)
        {
            if (disposed || !sites.HasReturn(id))
                return;
            if (!operations.TryGetValue(id, out Operation? operation))
            {
                ConstructionSiteState? state = sites.Find(id);
                if (state?.Refund == null)
                    return;
                operation = new Operation(this, state);
                operations.Add(id, operation);
            }
            operation.Queue();
        }

        /// <summary>
        /// Accepts the given site as a checkpoint tagged with this save's identifier, passing the
        /// startup authority's Owns check along.
        /// </summary>
        internal void AcceptConfirmed(ConstructionSiteState site)
            => session.ConstructionReturns.Accept(
                new ConstructionReturnCheckpoint
                {
                    WorldId = api.WorldManager.SaveGame.SavegameIdentifier,
                    Site = site,
                },
                session.Startup.Authority.Owns);
        internal bool Confirms(ConstructionSiteState site)
            => session.ConstructionReturns.Confirms(site);

        /// <summary>
        /// Chunk-column coordinates are matched against the columns each operation watches, and
        /// every matching operation is queued.
        /// </summary>
        private void Loaded(Vec2i pos, IWorldChunk[] chunks)
        {
            foreach (Operation operation in operations.Values.ToArray())
                if (operation.Watches(pos.X, pos.Y))
                    operation.Queue();
        }

        /// <summary>
        /// Safe to call twice. It detaches the chunk handler and disposes every operation, which
        /// cancels their pending retries and reads.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            api.Event.ChunkColumnLoaded -= Loaded;
            foreach (Operation operation in operations.Values) operation.Dispose();
            operations.Clear();
        }

        private sealed class Operation : IConstructionRefundEffects, IDisposable
        {
            private readonly ConstructionRefundRuntime owner;
            private readonly string siteId;
            private readonly NativeTransportEntityAccess access;
            private readonly BlockPos[] footprint;
            /// <summary>
            /// Chunk columns (block coordinate divided by 32, floored) of the footprint and, for
            /// batched refunds, of the returned items. A load in any of them queues the operation
            /// again.
            /// </summary>
            private readonly HashSet<(int X, int Z)> columns;
            private VirtualTransportLockTable.Lease? lease;
            private bool disposed;
            private bool queued;
            /// <summary>
            /// writing is true while SaveRestoredEntities is in flight, and written after that save
            /// succeeded. confirmed is set after the read-back proof matched, and published once
            /// the entities are in the world. readRequest and retryCallback are nonzero only while
            /// a read or retry is pending.
            /// </summary>
            private bool writing;
            private bool written;
            private bool confirmed;
            private bool published;
            private bool warned;
            private bool finishedOwnerConfirmed;
            private long readRequest;
            private long retryCallback;
            /// <summary>
            /// Holds the encoded checkpoint while its write is pending, so Durable stages at most
            /// one at a time.
            /// </summary>
            private byte[]? staging;
            private ICoreServerAPI Api => owner.api;
            private readonly List<Entity> entities = new();

            internal Operation(ConstructionRefundRuntime owner, ConstructionSiteState site)
            {
                this.owner = owner;
                siteId = site.SiteId;
                footprint = ConstructionSiteGeometry.ReservedPositions(
                        owner.api,
                        site,
                        GondolaCableCarModSystem.For(owner.api).Config).ToArray();
                // Floor keeps negative coordinates in the right column. For example, X = -1 gives
                // floor(-1 / 32.0) = -1, where truncating division would give 0.
                columns = footprint.Select(p => ((int)Math.Floor(p.X / 32.0), (int)Math.Floor(p.Z / 32.0))).ToHashSet();
                access = new(
                    (Vintagestory.Server.ServerMain)owner.api.World,
                    owner.session.Gate,
                    _ => true);
                // For a batched refund every returned entity is decoded now, which both validates
                // it and adds the column where it will appear.
                if (site.Refund!.Phase == ConstructionRefundPhase.Batched)
                    foreach (NativeTransportEntity record in site.Refund.Batch.Entities)
                    {
                        Entity decoded = Decode(record, site.Refund.Token);
                        columns.Add((
                            (int)Math.Floor(decoded.Pos.X / 32.0),
                            (int)Math.Floor(decoded.Pos.Z / 32.0)));
                    }
                // The construction-return lock on the returned entity ids is only taken for a
                // batched refund with a non-empty batch.
                if (site.Refund!.Phase == ConstructionRefundPhase.Batched &&
                    site.Refund.Batch.Entities.Count > 0)
                    lease = VirtualTransportInteractionLocks.AcquireConstructionReturns(
                        owner.api.World,
                        site.Refund.OperationId,
                        site.Refund.Batch.Entities.Select(e => e.EntityId));
            }

            internal bool Watches(int x, int z) => columns.Contains((x, z));

            /// <summary>
            /// The queued flag collapses repeated requests into one pending main-thread task. The
            /// flag is cleared as the task starts, so a Queue call made during the task schedules
            /// another run.
            /// </summary>
            internal void Queue()
            {
                if (disposed || queued) return;
                queued = true;
                Api.Event.EnqueueMainThreadTask(() =>
                {
                    queued = false;
                    if (disposed)
                        return;
                    try
                    {
                        // When ConstructionRefund.Resume returns false the task just ends. The
                        // operation stays registered until a chunk load, a completion callback or
                        // a retry queues it again.
                        if (!ConstructionRefund.Resume(
                                siteId,
                                owner.sites.Find,
                                owner.sites.TryCommit,
                                this))
                            return;
                        ConstructionSiteState? current = owner.sites.Find(siteId);
                        // The operation is dropped and disposed only once the registry's current
                        // site state is durable. Until then Durable has staged, or is still
                        // waiting on, a checkpoint write.
                        if (!Durable(current!))
                            return;
                        owner.operations.Remove(siteId);
                        Dispose();
                    }
                    catch (Exception error)
                    {
                        // Any exception is logged, at most once per operation, and the work is
                        // retried after 1000 ms.
                        Report(error);
                        Retry();
                    }
                }, "gondola-construction-return");
            }

            private void Retry()
            {
                // At most one retry callback is pending at a time; it clears its id before
                // queuing.
                if (disposed || retryCallback != 0)
                    return;
                retryCallback = Api.Event.RegisterCallback(_ =>
                {
                    retryCallback = 0;
                    Queue();
                }, 1000);
            }

            private void Report(Exception error)
            {
                if (warned)
                    return;
                warned = true;
                Api.Logger.Error(
                    "[GondolaCableCar] Construction return {0} remains saved for retry: {1}",
                    siteId,
                    error);
            }

            /// <summary>
            /// Returns true only once the session's return store confirms this site state.
            /// Otherwise it encodes a checkpoint keyed by the refund operation id and stages it.
            /// The write callback accepts the decoded checkpoint and queues again, so the next call
            /// can see the confirmation. While a staged write is pending it simply returns false.
            /// </summary>
            private bool Durable(ConstructionSiteState site)
            {
                if (owner.session.ConstructionReturns.Confirms(site))
                    return true;
                if (staging != null)
                    return false;
                string world = Api.WorldManager.SaveGame.SavegameIdentifier;
                byte[] bytes = ConstructionReturnCheckpoint.Encode(world, site);
                string key = "gondolacablecar:construction-return-" + site.Refund!.OperationId;
                staging = bytes;
                try
                {
                    owner.session.Writer.StageConstructionReturn(key, bytes, () =>
                    {
                        if (disposed)
                            return;
                        try
                        {
                            owner.session.ConstructionReturns.Accept(
                                ConstructionReturnCheckpoint.Decode(key, bytes, world),
                                owner.session.Startup.Authority.Owns);
                            staging = null;
                            Queue();
                        }
                        catch (Exception error)
                        {
                            staging = null;
                            Report(error);
                            Retry();
                        }
                    });
                }
                catch
                {
                    // If staging throws before the write starts, staging is cleared so a later
                    // call can try again.
                    staging = null;
                    throw;
                }
                return false;
            }

            /// <summary>
            /// The prepared state counts as durable only if the registry allows publication. For a
            /// completed site, the finished-removal confirmation must also succeed, and its success
            /// is remembered so it is asked for only once.
            /// </summary>
            public bool PreparedIsDurable(ConstructionSiteState site)
            {
                if (!owner.sites.ReturnOwnerAllowsPublication(site))
                    return false;
                if (site.Phase == ConstructionCompletionPhase.Complete && !finishedOwnerConfirmed)
                {
                    if (!owner.sites.ConfirmFinishedRemoval(site))
                        return false;
                    finishedOwnerConfirmed = true;
                }
                return Durable(site);
            }

            public bool DeliveredIsDurable(ConstructionSiteState site) => Durable(site);

            /// <summary>
            /// Recreates an entity from a saved record. Only EntityItem instances whose generation
            /// matches the refund token's id and epoch are accepted; anything else throws.
            /// </summary>
            private Entity Decode(NativeTransportEntity record, VirtualTransportToken token)
            {
                Entity entity = Api.World.ClassRegistry.CreateEntity(record.ClassName);
                if (entity is not Vintagestory.API.Common.EntityItem)
                    throw new InvalidDataException("Construction output is not a native item.");
                VirtualCabinSnapshotCodec.ReadEntity(
                    record,
                    entity,
                    Api.World.RemappedEntities);
                if (!NativeTransportGeneration.Matches(entity, token.Id, token.Epoch))
                    throw new InvalidDataException("Construction output generation mismatch.");
                return entity;
            }

            /// <summary>
            /// Leftover entities from an earlier attempt are removed and untracked first. The whole
            /// batch is then decoded, and nothing is inserted unless every item's chunk is loaded.
            /// Preflight runs on all entities before any is inserted. If Load fails partway, the
            /// entities already added stay in the list, so the next attempt removes them first.
            /// </summary>
            public bool PublishReturns(ConstructionSiteState site)
            {
                if (published)
                    return true;
                foreach (Entity old in entities.ToArray())
                {
                    if (old.State != Vintagestory.API.Common.EnumEntityState.Despawned)
                        access.RemoveExact(old);
                    access.ReleaseTracking(old);
                    entities.Remove(old);
                }
                Entity[] decoded = site.Refund!.Batch.Entities
                    .Select(record => Decode(record, site.Refund.Token)).ToArray();
                if (decoded.Any(entity => Api.World.BlockAccessor
                        .GetChunkAtBlockPos(entity.Pos.AsBlockPos) == null))
                    return false;
                foreach (Entity entity in decoded)
                    access.Preflight(entity);
                foreach (Entity entity in decoded)
                {
                    entities.Add(entity);
                    access.InsertIntoChunk(entity);
                    if (!access.Load(entity))
                        throw new InvalidOperationException(
                            "Construction item initialization failed.");
                }
                published = true;
                return true;
            }

            /// <summary>
            /// Proves the published items were saved. Empty batches and already-confirmed ones pass
            /// at once. Otherwise, with all item chunks loaded, it writes the entities once, then
            /// reads back their chunks and checks the saved records against the batch. Each
            /// asynchronous step returns false and queues the operation again when it finishes.
            /// </summary>
            public bool ReturnsAreSaved(ConstructionSiteState site)
            {
                if (!published) return false;
                if (site.Refund!.Batch.Entities.Count == 0 || confirmed) return true;
                if (writing || readRequest != 0) return false;
                if (entities.Any(e =>
                        Api.World.BlockAccessor.GetChunkAtBlockPos(e.Pos.AsBlockPos) == null))
                    return false;
                // An entity that the world no longer holds under its id invalidates both
                // publication and the write, so both are redone.
                if (entities.Any(e =>
                        !ReferenceEquals(Api.World.GetEntityById(e.EntityId), e)))
                {
                    published = false;
                    written = false;
                    if (!PublishReturns(site)) return false;
                }
                if (!written)
                {
                    writing = true;
                    try
                    {
                        owner.session.Writer.SaveRestoredEntities(entities, error =>
                        {
                            if (disposed) return;
                            writing = false;
                            written = error == null;
                            if (error != null)
                            {
                                Report(error);
                                Retry();
                                return;
                            }
                            Queue();
                        });
                    }
                    catch
                    {
                        writing = false;
                        throw;
                    }
                    return false;
                }
                // Chunk addresses use 32-block cubes on all three axes plus the dimension.
                // Distinct means each chunk is read once even when several items share it.
                const int Size = 32;
                NativeTransportChunkAddress[] addresses = entities
                    .Select(e => new NativeTransportChunkAddress(
                        (int)Math.Floor(e.Pos.X / Size),
                        (int)Math.Floor(e.Pos.Y / Size),
                        (int)Math.Floor(e.Pos.Z / Size),
                        e.Pos.Dimension))
                    .Distinct().ToArray();
                VirtualTransportReturnBatch batch = site.Refund.Batch;
                VirtualTransportToken token = site.Refund.Token;
                System.Collections.Generic.HashSet<long> wanted = batch.Entities
                    .Select(e => e.EntityId).ToHashSet();
                readRequest = owner.session.Reader.Read(addresses, result =>
                {
                    if (disposed) return;
                    readRequest = 0;
                    try
                    {
                        if (result.Error != null) throw result.Error;
                        var found = new Dictionary<long, NativeTransportEntity>();
                        foreach (byte[] chunk in result.Chunks.Values)
                            foreach (var pair in NativeTransportChunkReader.Read(
                                chunk,
                                wanted,
                                name => Api.World.ClassRegistry.CreateEntity(name),
                                Api.World.RemappedEntities,
                                entity => NativeTransportGeneration.Matches(
                                    entity,
                                    token.Id,
                                    token.Epoch)))
                                if (!found.TryAdd(pair.Key, pair.Value))
                                    throw new InvalidDataException(
                                        "Duplicate saved construction item.");
                        // A mismatch clears written, so the next attempt saves the entities again
                        // before reading them back.
                        confirmed = NativeTransportReturnProof.Matches(
                            token,
                            batch,
                            found,
                            name => Api.World.ClassRegistry.CreateEntity(name),
                            Api.World.RemappedEntities);
                        if (confirmed)
                            Queue();
                        else
                        {
                            written = false;
                            Retry();
                        }
                    }
                    catch (Exception error)
                    {
                        written = false;
                        Report(error);
                        Retry();
                    }
                });
                return false;
            }

            /// <summary>
            /// Drops the entity lock and tracking, and passes each item to
            /// CabinPickupDelivery.TryNativeCollect. After that the operation no longer holds any
            /// entities.
            /// </summary>
            public void ReleaseReturns(ConstructionSiteState site)
            {
                lease?.Dispose();
                lease = null;
                foreach (Entity entity in entities)
                {
                    access.ReleaseTracking(entity);
                    CabinPickupDelivery.TryNativeCollect(entity);
                }
                entities.Clear();
            }

            /// <summary>
            /// Unfinished sites use ConstructionRefundBlocks. Completed sites first require
            /// FinishedOwnerGone before the finished-block removal runs. OwnedBlocksAreGone below
            /// follows the same split.
            /// </summary>
            public bool RemoveOwnedBlocks(ConstructionSiteState site)
                => site.Phase != ConstructionCompletionPhase.Complete
                    ? ConstructionRefundBlocks.RemoveUnfinished(
                        Api.World.BlockAccessor,
                        site,
                        footprint)
                    : owner.sites.FinishedOwnerGone(site) &&
                      ConstructionFinishedRefundBlocks.Remove(
                          Api.World.BlockAccessor,
                          site,
                          footprint);

            public bool OwnedBlocksAreGone(ConstructionSiteState site)
                => site.Phase != ConstructionCompletionPhase.Complete
                    ? ConstructionRefundBlocks.Gone(
                        Api.World.BlockAccessor,
                        site,
                        footprint)
                    : owner.sites.FinishedOwnerGone(site) &&
                      ConstructionFinishedRefundBlocks.Gone(
                          Api.World.BlockAccessor,
                          site,
                          footprint);

            /// <summary>
            /// Cancels the pending retry and chunk read, releases the lock, and untracks entities
            /// without removing them from the world. Callbacks that arrive later see disposed and
            /// return.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                if (retryCallback != 0)
                    Api.Event.UnregisterCallback(retryCallback);
                if (readRequest != 0)
                    owner.session.Reader.Cancel(readRequest);
                lease?.Dispose();
                lease = null;
                foreach (Entity entity in entities)
                    access.ReleaseTracking(entity);
                entities.Clear();
            }
        }
    }
}
