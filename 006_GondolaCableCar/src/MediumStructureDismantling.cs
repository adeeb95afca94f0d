/*
 * Drives the removal of a medium loop structure, or of one of its non-built-in cables, as a
 * journaled job that runs across server ticks. Begin and BeginCable check the target, pause the
 * circuit under a maintenance lease from the virtual travel session, and freeze a removal plan
 * into a checkpoint. They then commit a revision-bumped record to the store, register the job,
 * reserve the circuit and persist the checkpoint. Tick calls Advance on every unblocked job until
 * refunds, cabin returns and the store commit are durable, then the journal is finished.
 * UseVirtualTravel must run first: it restores saved checkpoints as lease-less jobs that resume
 * after a restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal sealed class MediumStructureDismantling : IDisposable
{
    private readonly ICoreServerAPI api;
    private readonly MediumCircuitStore store;
    private readonly ConstructionSiteWorld sites;
    private readonly GondolaCableCarConfig config;
    private readonly ConstructionPaymentPersistence persistence;
    /// <summary>
    /// Keyed by circuit id, so a circuit has at most one removal job; jobs.Add throws on a
    /// duplicate key.
    /// </summary>
    private readonly Dictionary<string, Job> jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Null until UseVirtualTravel runs; both Begin methods return false while it is null.
    /// </summary>
    private VirtualTransportServerSession travel;
    /// <summary>
    /// Zero means no tick listener is registered; Listen sets it and Tick or Dispose clear it.
    /// </summary>
    private long listener;

    internal MediumStructureDismantling(ICoreServerAPI api, MediumCircuitStore store,
        ConstructionSiteWorld sites, GondolaCableCarConfig config)
    {
        this.api = api;
        this.store = store;
        this.sites = sites;
        this.config = config;
        persistence = new ConstructionPaymentPersistence(api);
    }

    /// <summary>
    /// Each mod-data key with the removal prefix is decoded against this save's identifier. Its
    /// circuit is reserved again and the job is added with a null lease, which Advance takes later
    /// once the route is no longer locked.
    /// </summary>
    internal void UseVirtualTravel(VirtualTransportServerSession session)
    {
        travel = session;
        foreach (var pair in ((SaveGame)api.WorldManager.SaveGame).ModData
                     .Where(pair => pair.Key.StartsWith("gondolacablecar:medium-removal-", StringComparison.Ordinal)))
        {
            var record = MediumRemovalCheckpoint.Decode(pair.Key, pair.Value,
                api.WorldManager.SaveGame.SavegameIdentifier);
            store.ReserveRemoval(record.Source.CircuitId, record.OperationId);
            jobs.Add(record.Source.CircuitId, new Job(record, null));
        }
        Listen();
    }

    /// <summary>
    /// True when any cabin entity is loaded and VirtualTransportOccupancy reports online players on
    /// it; a cabin whose entity is not loaded counts as empty.
    /// </summary>
    private bool Occupied(MediumCircuitRecord circuit)
    {
        return circuit.Cabins.Any(cabin =>
        {
            Entity entity = api.World.GetEntityById(cabin.EntityId);
            return entity is not null && VirtualTransportOccupancy.HasPlayers(entity,
                api.World.AllOnlinePlayers.Select(player => player.Entity));
        });
    }

    /// <summary>
    /// Refuses unless the player holds a spool, the store is writable, no job or route lock exists,
    /// no cabin is occupied, and the named cable is not built in and joins exactly these two ports
    /// in either order.
    /// </summary>
    internal bool BeginCable(IServerPlayer player, SmallPortId first, SmallPortId second, string cableId)
    {
        if (travel is null || !store.Writable || !ItemCableSpool.IsHeldBy(player))
        {
            return false;
        }
        MediumCircuitRecord record = store.FindStructure(first.StructureId);
        if (record is null || jobs.ContainsKey(record.CircuitId)
            || VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, record.CircuitId)
            || Occupied(record))
        {
            return false;
        }
        MediumLoopCableRecord cable = record.Cables.SingleOrDefault(cable => cable.Id == cableId);
        if (cable is null || cable.BuiltIn || !Matches(cable, first, second))
        {
            return false;
        }
        BlockPos drop = null;
        foreach (SmallPortId port in new[] { first, second })
        {
            // Each port's structure must exist in the player's dimension, offer that port code,
            // and grant the player build-or-break access at the block under the port.
            MediumLoopStructureRecord structure = record.Structures.SingleOrDefault(s => s.Id == port.StructureId);
            if (structure is null || structure.Dimension != player.Entity.Pos.Dimension
                || !MediumLoopGeometry.Ports(structure.Kind).Contains(port.Code))
            {
                return false;
            }
            // The port point is lowered a quarter block before flooring, so a port at Y 64.1
            // yields 63.85 and the block at Y 63.
            Vec3d vec = MediumLoopGeometry.Port(structure, port.Code).AddCopy(0, -0.25, 0);
            BlockPos pos = new((int)Math.Floor(vec.X), (int)Math.Floor(vec.Y), (int)Math.Floor(vec.Z), structure.Dimension);
            if (!api.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak))
            {
                return false;
            }
            // Only the second port sets the drop position, and only if its chunk is loaded and
            // within reach.
            if (port == second)
            {
                if (api.World.BlockAccessor.GetChunkAtBlockPos(pos) is null
                    || player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos).SquareDistanceTo(vec)
                       > Math.Pow(player.WorldData.PickingRange + 1, 2))
                {
                    return false;
                }
                drop = pos;
            }
        }
        // The spool item must be registered, because the cable refund hands out spool stacks.
        if (drop is null || api.World.GetItem(new AssetLocation("gondolacablecar", "cablespool")) is null)
        {
            return false;
        }
        IDisposable lease = null;
        var created = false;
        try
        {
            // The lease is taken before the circuit is stopped; until a job owns it, the finally
            // block disposes it on every failed or early exit.
            lease = travel.BeginMediumMaintenance(record.CircuitId);
            record.Speed = 0;
            record.Direction = 0;
            record.MotionPaused = true;
            MediumCircuitRemovalPlan source = new(record, null, cableId, config);
            // From here on the frozen copy of the paused circuit is what gets stored and
            // journaled.
            record = source.FrozenSource();
            // Optimistic check: TryReplace only succeeds if the stored revision still equals
            // expected, e.g. 7 stored, 8 written.
            long expected = record.Revision;
            record.Revision++;
            MediumRemovalCheckpoint checkpoint = new()
            {
                WorldId = api.WorldManager.SaveGame.SavegameIdentifier,
                OperationId = Guid.NewGuid().ToString("N"),
                Source = record,
                CableId = cableId,
                DropX = drop.X, DropY = drop.Y, DropZ = drop.Z, Dimension = drop.dimension,
                Creative = player.WorldData.CurrentGameMode == EnumGameMode.Creative
            };
            // If Encode throws, the catch logs and the lease is released before the store has been
            // changed.
            checkpoint.Encode();
            if (!store.TryReplace(new Dictionary<string, long> { [record.CircuitId] = expected },
                    new[] { record }, out string _))
            {
                return false;
            }
            // Once the job holds the lease, created stops the finally block from disposing it.
            Job job = new(checkpoint, lease);
            jobs.Add(record.CircuitId, job);
            created = true;
            store.ReserveRemoval(record.CircuitId, checkpoint.OperationId);
            try
            {
                persistence.PersistMediumRemoval(checkpoint, store);
            }
            catch
            {
                // A persistence failure leaves the job registered and reserved but Blocked, so no
                // tick advances it; it is rethrown to the outer catch.
                job.Blocked = true;
                throw;
            }
            Listen();
            return true;
        }
        catch (Exception exception)
        {
            api.Logger.Error("[GondolaCableCar] Medium cable removal retained: {0}", exception);
            return false;
        }
        finally
        {
            if (!created && lease != null)
            {
                lease.Dispose();
            }
        }
    }

    /// <summary>
    /// The cable matches the two ports whichever end is stored as A and which as B.
    /// </summary>
    internal static bool Matches(MediumLoopCableRecord cable, SmallPortId first, SmallPortId second)
    {
        return cable.StructureA == first.StructureId && cable.PortA == first.Code
            && cable.StructureB == second.StructureId && cable.PortB == second.Code
            || cable.StructureB == first.StructureId && cable.PortB == first.Code
            && cable.StructureA == second.StructureId && cable.PortA == second.Code;
    }

    /// <summary>
    /// The clicked block resolves to a structure id either through a medium loop block entity or
    /// through a cable node that the store lists as adopted. A null player skips the reach and
    /// claim checks.
    /// </summary>
    internal bool Begin(BlockPos pos, IPlayer player)
    {
        if (travel is null || !store.Writable || !sites.Writable)
        {
            return false;
        }
        BlockEntity entity = api.World.BlockAccessor.GetBlockEntity(pos);
        string structureId = entity is BlockEntityMediumLoopStructure medium ? medium.Structure?.Id
            : entity is BlockEntityCableNode node && store.AdoptedOwner(node.NodeId) is not null ? node.NodeId : null;
        if (structureId is null)
        {
            return false;
        }
        MediumCircuitRecord record = store.FindStructure(structureId);
        if (record is null)
        {
            // The fleet record is the durable dismantling journal once cabins
            // have moved down. Reopening its material refund resumes the same
            // checkpoint without allowing another physical drop to be created.
            sites.ResumeReturn(structureId);
            return sites.HasReturn(structureId);
        }
        // An existing job counts as success, so clicking again does not start a second removal.
        if (jobs.ContainsKey(record.CircuitId))
        {
            return true;
        }
        if (VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, record.CircuitId) || Occupied(record))
        {
            return false;
        }
        if (player is not null && (player.Entity.Pos.Dimension != pos.dimension
            || player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos).SquareDistanceTo(pos.ToVec3d().Add(0.5, 0.5, 0.5))
                > Math.Pow(player.WorldData.PickingRange + 1.75, 2)))
        {
            return false;
        }
        IDisposable lease = null;
        var created = false;
        try
        {
            lease = travel.BeginMediumMaintenance(record.CircuitId);
            record.Speed = 0;
            record.Direction = 0;
            record.MotionPaused = true;
            MediumCircuitRemovalPlan source = new(record, structureId, null, config);
            record = source.FrozenSource();
            // Utility sites tied to the removed structures come from a snapshot of the sites.
            // Every cell they reserve must be loaded and, for a player, breakable before anything
            // is frozen.
            ConstructionSiteState[] utilities = MediumUtilityRemoval.Select(record,
                source.RemovedStructures, sites.Snapshot());
            foreach (ConstructionSiteState utility in utilities)
            {
                if (ConstructionSiteGeometry.ReservedPositions(api, utility, config)
                    .Any(cell => api.World.BlockAccessor.GetChunkAtBlockPos(cell) is null
                        || player is not null && !api.World.Claims.TryAccess(player, cell, EnumBlockAccessFlags.BuildOrBreak)))
                {
                    return false;
                }
            }
            // Dismantle creates a complete receipt even when the recoverable
            // contribution is nothing. A frozen legacy receipt has no material
            // record and must be reduced once, and every reservation cell must
            // be present before anything is destructively claimed.
            List<ConstructionSiteState> legacyReturns = new();
            foreach (string removedId in source.RemovedStructures)
            {
                MediumLoopStructureRecord removed = record.Structures.Single(s => s.Id == removedId);
                ConstructionSiteState receipt = removed.Construction;
                // A structure without a construction receipt must still have its cable node at the
                // recorded position, with the same id and no construction data. A receipt is then
                // rebuilt from the node's occupied cells.
                if (receipt is null)
                {
                    BlockPos removedPos = new(removed.X, removed.Y, removed.Z, removed.Dimension);
                    BlockEntityCableNode legacyNode = api.World.BlockAccessor.GetBlockEntity(removedPos)
                        as BlockEntityCableNode;
                    if (legacyNode is null || legacyNode.NodeId != removedId || legacyNode.Construction.HasData)
                    {
                        return false;
                    }
                    receipt = MediumLegacyReturn.Prepare(removed, legacyNode.OccupiedPositions.ToArray(),
                        (code, kind) => kind == EnumItemClass.Block
                            ? api.World.GetBlock(code) : api.World.GetItem(code));
                    legacyReturns.Add(receipt);
                }
                // A receipt frozen mid-claim, spin-up, or discharge retains its
                // own phase. Dismantling a finished structure creates a fresh
                // finished receipt rather than inheriting its source state.
                if (receipt.Phase != ConstructionCompletionPhase.Complete
                    || sites.Find(removedId)?.Refund is not null)
                {
                    return false;
                }
                if (ConstructionSiteGeometry.ReservedPositions(api, receipt, config)
                    .Any(cell => api.World.BlockAccessor.GetChunkAtBlockPos(cell) is null
                        || player is not null && !api.World.Claims.TryAccess(player, cell, EnumBlockAccessFlags.BuildOrBreak)))
                {
                    return false;
                }
                // Receipts carrying a legacy recipe version are prepared from the recipe; others
                // are prepared as finished structures using the structure's roller wear. Both
                // honour creative mode.
                if (receipt.LegacyRefundRecipeVersion != 0)
                {
                    ConstructionRefundMaterials.Prepare(receipt,
                        player is not null && player.WorldData.CurrentGameMode == EnumGameMode.Creative,
                        (code, kind) => kind == EnumItemClass.Block ? api.World.GetBlock(code) : api.World.GetItem(code));
                }
                else
                {
                    ConstructionRefundMaterials.PrepareFinished(receipt, removed.RollerWear,
                        player is not null && player.WorldData.CurrentGameMode == EnumGameMode.Creative,
                        (code, kind) => kind == EnumItemClass.Block ? api.World.GetBlock(code) : api.World.GetItem(code));
                }
            }
            // Only plans that refund spools need the spool item to be registered.
            if (source.RefundedSpools > 0 && api.World.GetItem(new AssetLocation("gondolacablecar", "cablespool")) is null)
            {
                return false;
            }
            long expected = record.Revision;
            record.Revision++;
            MediumRemovalCheckpoint checkpoint = new()
            {
                WorldId = api.WorldManager.SaveGame.SavegameIdentifier,
                OperationId = Guid.NewGuid().ToString("N"),
                Source = record,
                StructureId = structureId,
                DropX = pos.X, DropY = pos.Y, DropZ = pos.Z, Dimension = pos.dimension,
                Creative = player is not null && player.WorldData.CurrentGameMode == EnumGameMode.Creative,
                Utilities = utilities.ToList(),
                LegacyReturns = legacyReturns
            };
            checkpoint.Encode();
            // Same revision check as for cables; a lost race returns false, and the lease is
            // released in finally.
            if (!store.TryReplace(new Dictionary<string, long> { [record.CircuitId] = expected },
                    new[] { record }, out string _))
            {
                return false;
            }
            Job job = new(checkpoint, lease);
            jobs.Add(record.CircuitId, job);
            created = true;
            store.ReserveRemoval(record.CircuitId, checkpoint.OperationId);
            try
            {
                persistence.PersistMediumRemoval(checkpoint, store);
            }
            catch
            {
                job.Blocked = true;
                throw;
            }
            Listen();
            return true;
        }
        catch (Exception exception)
        {
            api.Logger.Error("[GondolaCableCar] Medium dismantle preparation retained: {0}", exception);
            return false;
        }
        finally
        {
            if (!created && lease != null)
            {
                lease.Dispose();
            }
        }
    }

    /// <summary>
    /// Registers a 250 ms listener only when none is active and at least one job is not blocked.
    /// </summary>
    private void Listen()
    {
        if (listener == 0 && jobs.Values.Any(job => !job.Blocked))
        {
            listener = api.Event.RegisterGameTickListener(Tick, 250);
        }
    }

    private void Tick(float dt)
    {
        // Iterates over a copy because Advance removes finished jobs from the dictionary.
        foreach (Job job in jobs.Values.ToArray())
        {
            if (!job.Blocked)
            {
                try
                {
                    Advance(job);
                }
                catch (Exception exception)
                {
                    // A throwing job is blocked on its own; the others keep advancing, and the
                    // checkpoint stays for the next load.
                    job.Blocked = true;
                    api.Logger.Error("[GondolaCableCar] Medium dismantle journal retained for restart: {0}", exception);
                }
            }
        }
        // All is true on an empty dictionary, so the listener is also removed once every job has
        // finished.
        if (listener != 0 && jobs.Values.All(job => job.Blocked))
        {
            api.Event.UnregisterGameTickListener(listener);
            listener = 0;
        }
    }

    /// <summary>
    /// Each early return leaves the job waiting for the next tick, so every step must be safe to
    /// repeat. State lives in the store, the sites and the Job fields.
    /// </summary>
    private void Advance(Job job)
    {
        MediumRemovalCheckpoint record = job.Record;
        // Restored jobs have no lease yet; they wait while the route is locked, then take one.
        if (job.Lease == null)
        {
            if (VirtualTransportInteractionLocks.IsRouteLocked(api.World,
                false, record.Source.CircuitId))
            {
                return;
            }
            job.Lease = travel.BeginMediumMaintenance(record.Source.CircuitId);
        }
        BlockPos drop = new(record.DropX, record.DropY, record.DropZ, record.Dimension);
        // A utility whose refund already exists is resumed. A complete one gets a finished return
        // at the drop position, and any other phase is broken at its controller. A false result
        // means waiting for the next tick.
        foreach (ConstructionSiteState utility in record.Utilities)
        {
            ConstructionSiteState site = sites.Find(utility.SiteId)
                ?? throw new InvalidOperationException("Medium utility receipt is missing.");
            if (site.Refund is not null)
            {
                sites.ResumeReturn(utility.SiteId);
            }
            else if (site.Phase == ConstructionCompletionPhase.Complete)
            {
                if (!sites.PrepareFinishedReturn(site, null, null, drop, null, record.Creative))
                {
                    return;
                }
            }
            else if (!sites.TryBreak(ConstructionSiteGeometry.Controller(site), null, true, record.Creative))
            {
                return;
            }
        }
        // A non-empty CableId marks a cable removal.
        bool removeCable = record.CableId.Length != 0;
        if (removeCable)
        {
            // Created once per job and kept across ticks until the job finishes or is disposed.
            job.CableRefund ??= new MediumCableRefund(api, travel, record);
            if (!job.CableRefund.Prepared())
            {
                return;
            }
        }
        // A confirmed source-required cable has no structure to physically
        // remove. Dematerialize the already-frozen structure checkpoints when
        // cabin entries are still present; otherwise a delivered-but-not-yet-
        // committed cable is being resumed and its prepared structure refunds
        // remain authoritative until the atomic router commit below.
        bool removalCommitted = removeCable
            ? store.Find(record.Source.CircuitId) is { } committedCircuit
              && !committedCircuit.Cables.Any(cable => cable.Id == record.CableId)
            : job.Plan.RemovedStructures.All(id => store.FindStructure(id) is null);
        if (!removalCommitted)
        {
            foreach (string removedId in job.Plan.RemovedStructures)
            {
                MediumLoopStructureRecord removed = record.Source.Structures.Single(s => s.Id == removedId);
                ItemStack[] stacks = Array.Empty<ItemStack>();
                // Spools go only into the receipt of the clicked structure, only outside creative
                // mode, and only when the plan refunds some.
                if (removedId == record.StructureId && !record.Creative
                    && job.Plan.RefundedSpools > 0)
                {
                    // A utility-linked structure may already have queued its
                    // finished receipt during an earlier tick. The cable spools
                    // must be queued before the entity vanishes, but must not
                    // create a second rollback or material-refund rollback.
                    if (sites.Find(removedId)?.Refund is null)
                    {
                        Item cable = api.World.GetItem(new AssetLocation("gondolacablecar", "cablespool"))
                            ?? throw new InvalidOperationException("Cable spool item is missing.");
                        var cableStacks = new List<ItemStack>();
                        int remaining = job.Plan.RefundedSpools;
                        while (remaining > 0)
                        {
                            // Splits the count into stacks of at most MaxStackSize, at least one
                            // each: 10 spools with a limit of 4 give 4, 4 and 2.
                            int amount = Math.Min(remaining, Math.Max(1, cable.MaxStackSize));
                            cableStacks.Add(new ItemStack(cable, amount));
                            remaining -= amount;
                        }
                        stacks = cableStacks.ToArray();
                    }
                }
                // Structures without a construction receipt use the legacy receipt frozen into the
                // checkpoint by Begin.
                if (removed.Construction is null)
                {
                    ConstructionSiteState receipt = record.LegacyReturns
                        .Single(site => site.SiteId == removedId);
                    if (!sites.PrepareLegacyLoopReturn(receipt, record.Source.CircuitId, stacks,
                        drop, record.Creative))
                    {
                        return;
                    }
                    continue;
                }
                // Queue the complete material/tool receipt before removing the
                // network entity.
                if (!sites.PrepareFinishedReturn(removed.Construction, removed.RollerWear, null,
                    drop, stacks, record.Creative, removed.AdoptedNode != null ? record.Source.CircuitId : "", ""))
                {
                    return;
                }
            }
            // A circuit that has vanished before the commit blocks the job through the exception.
            MediumCircuitRecord latest = store.Find(record.Source.CircuitId)
                ?? throw new InvalidOperationException("Dismantle fleet owner disappeared.");
            if (Occupied(latest))
            {
                return;
            }
            // Waits while any returned cabin has an accepted return that is still pending.
            if (job.Plan.ReturnedCabins.Any(id => travel.ReturnWasAccepted(id) && travel.ReturnStillPending(id)))
            {
                return;
            }
            // Dematerialisation must not lose the last recoverable cabin if a
            // transient entry disappeared without a saved journal confirmation.
            // A loop without cabins (one still being built, say) has nothing to dematerialise.
            if (latest.Cabins.Count > 0 && (!MediumCircuitTopology.TryBuild(latest, out SmallCircuitPath? latestPath, out _, config) || latestPath == null ||
                !travel.PrepareDormantMediumFleet(latest, latestPath)))
            {
                return;
            }
            // Returns at most one cabin per tick, lowest id first, skipping cabins no longer on
            // the circuit. The next tick checks that return for pending state before starting
            // another.
            foreach (long id in job.Plan.ReturnedCabins.OrderBy(id => id))
            {
                if (!latest.Cabins.Any(cabin => cabin.EntityId == id))
                {
                    continue;
                }
                travel.BeginDormantReturn(id, new NativeTransportDestination(
                    drop.ToVec3d().Add(0.5, 0.5, 0.5), 0, drop.dimension), record.Creative);
                return;
            }
            // Only after every cabin is gone is the reduced record committed against the latest
            // one; a failed commit throws the store's message and blocks the job.
            MediumCircuitRecord after = job.Plan.AfterConfirmedReturns(latest);
            if (!store.TryCommitRemoval(record, latest, after, out string error))
            {
                throw new InvalidOperationException(error);
            }
        }
        // Each removed structure is confirmed once per Job instance, since ConfirmedOwners is kept
        // only in memory. Its return is then resumed on every tick.
        foreach (string removedId in job.Plan.RemovedStructures)
        {
            ConstructionSiteState removed = sites.Find(removedId)
                ?? throw new InvalidOperationException("Dismantle material receipt is missing.");
            if (!job.ConfirmedOwners.Contains(removedId))
            {
                if (!sites.ConfirmFinishedRemoval(removed))
                {
                    return;
                }
                job.ConfirmedOwners.Add(removedId);
            }
            // Every receipt must be durably visible before the parent
            // returns to entity-free, unpowered, undegraded terrain.
            sites.ResumeReturn(removedId);
        }
        // Waits until every structure receipt and every utility receipt reports a durable return.
        if (job.Plan.RemovedStructures.Any(id => !sites.ReturnDurablyComplete(id))
            || record.Utilities.Any(site => !sites.ReturnDurablyComplete(site.SiteId)))
        {
            return;
        }
        // The cable refund is delivered last, after all material returns are durable.
        if (removeCable && !job.CableRefund.Deliver())
        {
            return;
        }
        // The journal is finished before the reservation and the job are dropped, then the refund
        // and lease are released.
        persistence.FinishMediumRemoval(record, store);
        store.ReleaseRemoval(record.Source.CircuitId, record.OperationId);
        jobs.Remove(record.Source.CircuitId);
        job.CableRefund?.Dispose();
        job.Lease.Dispose();
        job.Lease = null;
    }

    /// <summary>
    /// Releases reservations, refunds and leases without calling FinishMediumRemoval, so the
    /// persisted checkpoints are not finished here.
    /// </summary>
    public void Dispose()
    {
        if (listener != 0)
        {
            api.Event.UnregisterGameTickListener(listener);
        }
        listener = 0;
        foreach (Job job in jobs.Values)
        {
            store.ReleaseRemoval(job.Record.Source.CircuitId, job.Record.OperationId);
            job.CableRefund?.Dispose();
            job.Lease?.Dispose();
        }
        jobs.Clear();
    }

    /// <summary>
    /// In-memory state for one circuit's removal; the plan is derived again from the checkpoint
    /// whenever a Job is built.
    /// </summary>
    private sealed class Job
    {
        internal readonly MediumRemovalCheckpoint Record;
        internal readonly MediumCircuitRemovalPlan Plan;
        /// <summary>
        /// Null for jobs restored from save until Advance takes a lease; cleared once the job
        /// finishes.
        /// </summary>
        internal IDisposable Lease;
        /// <summary>
        /// Set after a persistence or Advance failure; Tick skips blocked jobs and Listen ignores
        /// them.
        /// </summary>
        internal bool Blocked;
        internal MediumCableRefund CableRefund;
        internal readonly HashSet<string> ConfirmedOwners = new(StringComparer.Ordinal);

        public Job(MediumRemovalCheckpoint record, IDisposable lease)
        {
            Record = record;
            Plan = record.Plan();
            Lease = lease;
        }
    }
}
