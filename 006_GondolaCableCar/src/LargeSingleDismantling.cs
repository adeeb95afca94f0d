/*
 * Runs removals of a Large route's station together with its dependent sites, or of one
 * player-built cable, as jobs that advance on a 250 ms server tick. Begin and BeginCable validate
 * the request, freeze the cabin and build a LargeSingleRemovalGroup. Start then reserves the
 * route, adds the group to world.RemovalGroups and persists it. Advance breaks or refunds each
 * site, detaches the group from its route (first sending the cabin home when the removed part
 * carries it), confirms finished removals, delivers cable spools, and finally persists completion
 * and drops the job. A job that throws is marked Blocked and stops ticking; the constructor builds
 * jobs from world.RemovalGroups.
 */
namespace GondolaCableCar;

using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

internal sealed class LargeSingleDismantling : IDisposable {
    /// <summary>
    /// Per-route progress kept in memory. Lease is the maintenance lease and Blocked stops ticking
    /// after an error. Detached and ConfirmedOwners keep one-time steps from repeating across
    /// ticks, and CableReturn handles spool delivery for cable jobs.
    /// </summary>
    private sealed class Job(LargeSingleRemovalGroup record) { internal readonly LargeSingleRemovalGroup Record = record; internal IDisposable? Lease; internal bool Blocked, Detached;
        internal MediumCableRefund? CableReturn; internal readonly HashSet<string> ConfirmedOwners = new(StringComparer.Ordinal); }
    private readonly ICoreServerAPI api; private readonly LargeSingleWorld world; private readonly LargeSingleRouteStore store;
    private readonly ConstructionSiteWorld sites; private readonly GondolaCableCarConfig config;
    private readonly ConstructionPaymentPersistence persistence; private readonly VirtualTransportServerSession travel;
    /// <summary>
    /// Jobs are keyed by the route id, so a route has at most one removal in progress.
    /// </summary>
    private long listener; private readonly Dictionary<string, Job> jobs = new(StringComparer.Ordinal);

    internal LargeSingleDismantling(ICoreServerAPI api, LargeSingleWorld world, ConstructionSiteWorld sites,
        GondolaCableCarConfig config, VirtualTransportServerSession travel) {
        this.api = api; this.world = world; store = world.Store; this.sites = sites; this.config = config; this.travel = travel;
        persistence = new(api);
        // Groups loaded here start without a lease; Advance acquires it once the route is no
        // longer locked.
        foreach(LargeSingleRemovalGroup group in world.RemovalGroups) jobs.Add(group.Source.Id, new(group));
        Listen();
    }

    internal bool Begin(ConstructionSiteState source, BlockPos drop, IPlayer? player) {
        LargeSingleRouteRecord? owner = store.FindNode(source.SiteId);
        if (owner == null) return false;
        // A repeat request for the same root counts as success; any other removal on a route that
        // already has one is refused.
        if (jobs.TryGetValue(owner.Id, out Job? running)) return running.Record.RootId == source.SiteId;
        if (store.Reserved(owner.Id) || world.Returning(owner, "") || VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, owner.Id)) return false;
        // The source node plus every node whose StationId points at it.
        HashSet<string> removed = owner.Nodes.Where(n => n.Id == source.SiteId || n.StationId == source.SiteId).Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        // Read before Freeze so Start can hand the pre-freeze revision to TryFreezeForRemoval.
        long revision = owner.Revision;
        if (!LargeSingleCabinLocation.Freeze(owner, config)) return false;
        // When the removed nodes carry the cabin, the house has to travel home, which is only
        // allowed if HouseCanReturn agrees.
        bool returnHouse = LargeSingleCabinLocation.RemovedNodesCarry(owner, removed);
        bool creative = player?.WorldData.CurrentGameMode == EnumGameMode.Creative;
        if (returnHouse && !HouseCanReturn(owner, creative)) return false;
        // Members are the removed nodes' sites plus any unrefunded sites attached to the source
        // station.
        List<ConstructionSiteState> members = sites.Snapshot().Where(s => removed.Contains(s.SiteId) ||
            s.StationId == source.SiteId && s.Refund == null).ToList();
        // Each member gets its own fresh return id, which Advance later passes to the break or
        // refund so OwnsReturn can tell this group's refunds apart.
        var authored = new LargeSingleRemovalGroup {
            WorldId = api.WorldManager.SaveGame.SavegameIdentifier, Source = owner, RootId = source.SiteId,
            OperationId = Guid.NewGuid().ToString("N"), Sites = members,
            Returns = members.ToDictionary(s => s.SiteId, _ => Guid.NewGuid().ToString("N"), StringComparer.Ordinal),
            DropX = drop.X, DropY = drop.Y, DropZ = drop.Z, Dimension = drop.dimension, Creative = creative, ReturnHouse = returnHouse,
        };
        authored.Validate();
        foreach(var site in members) {
            // Every reserved position must sit in a loaded chunk and, when a player made the
            // request, be one that player may build or break at.
            if (ConstructionSiteGeometry.ReservedPositions(api, site, config).Any(p =>
                api.World.BlockAccessor.GetChunkAtBlockPos(p) == null || player != null &&
                !api.World.Claims.TryAccess(player, p, EnumBlockAccessFlags.BuildOrBreak))) return false;
            LargeSingleNode? node = owner.Nodes.SingleOrDefault(n => n.Id == site.SiteId);
            // Finished sites prepare their refund with the node's roller wear; unfinished ones use
            // the plain Prepare path.
            if (site.Phase == ConstructionCompletionPhase.Complete) ConstructionRefundMaterials.PrepareFinished(site,
                node?.RollerWear, authored.Creative, Resolve);
            else ConstructionRefundMaterials.Prepare(site, authored.Creative, Resolve);
        }
        // The stacks are discarded here. The call only serves to throw early, before anything is
        // reserved, if the spool item is missing or the batch is too large.
        Spools(authored);
        return Start(authored, revision);
    }
    private bool HouseCanReturn(LargeSingleRouteRecord route, bool creative) {
        // An unloaded cabin passes; a loaded one must match the route and carry no online player.
        Entity? cabin = api.World.GetEntityById(route.Cabin.EntityId); if (cabin != null) {
            if (!LargeSingleTransportIdentity.Matches(cabin, route) ||
                VirtualTransportOccupancy.HasPlayers(cabin, api.World.AllOnlinePlayers.Select(p => p.Entity))) return false;
            // Rehearses detach and dormant recovery on a throwaway ledger with no-op callbacks, so
            // a problem capturing or restoring this cabin surfaces before the route changes.
            VirtualCabinSnapshot captured = VirtualCabinSnapshotCodec.Capture(cabin, Guid.NewGuid().ToString("N"), 1);
            VirtualTransportLedger proof = new VirtualTransportLedger();
            VirtualTransportToken detach = proof.PrepareDetach(captured, _ => { });
            proof.FinishDetach(detach, _ => { });
            VirtualTransportRecoveryPlan.PrepareDormant(proof.Export(), api.World, name => api.World.ClassRegistry.CreateEntity(name),
                creative, api.World.RemappedEntities, api);
        }
        return true;
    }

    internal bool BeginCable(IServerPlayer player, string first, string second) {
        // Both endpoints must be on the same route, and the player must be holding a cable spool.
        LargeSingleRouteRecord? owner = store.FindNode(first); if (owner == null || store.FindNode(second)?.Id != owner.Id ||
            !ItemCableSpool.IsHeldBy(player)) return false;
        // Matches the running cable job's endpoints in either order.
        if (jobs.TryGetValue(owner.Id, out Job? running)) return running.Record.IsCable && (running.Record.CableA == first &&
            running.Record.CableB == second || running.Record.CableA == second && running.Record.CableB == first);
        // Exactly one cable must join the pair, and it must not be BuiltIn.
        if (store.Reserved(owner.Id) || world.Returning(owner, "") || VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, owner.Id) ||
            owner.Cables.Count(c => c.Matches(first, second)) != 1 || owner.Cables.Single(c => c.Matches(first, second)).BuiltIn) return false;
        BlockPos? drop = null;
        foreach(string id in new[] { first, second }) {
            LargeSingleNode node = owner.Nodes.Single(n => n.Id == id);
            Vec3d roller = LargeSingleCableInteraction.RollerCenter(node);
            // drop ends on the floored roller centre of the second endpoint, which is where spools
            // and the cabin are returned.
            drop = new((int)Math.Floor(roller.X), (int)Math.Floor(roller.Y), (int)Math.Floor(roller.Z), node.Dimension);
            // Each endpoint needs the player's dimension and claim access. Only the second must
            // also be within picking range plus one block; for example, a range of 4.5 allows a
            // squared eye distance up to 30.25.
            if (node.Dimension != player.Entity.Pos.Dimension || !api.World.Claims.TryAccess(player, drop, EnumBlockAccessFlags.BuildOrBreak) ||
                id == second && player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos).SquareDistanceTo(LargeWorldCoordinates.Internal(roller,
                    node.Dimension)) > Math.Pow(player.WorldData.PickingRange + 1f, 2)) return false;
        }
        long revision = owner.Revision;
        if (!LargeSingleCabinLocation.Freeze(owner, config)) return false;
        var authored = new LargeSingleRemovalGroup {
            WorldId = api.WorldManager.SaveGame.SavegameIdentifier, Source = owner, OperationId = Guid.NewGuid().ToString("N"),
            CableA = first, CableB = second, DropX = drop!.X, DropY = drop.Y, DropZ = drop.Z, Dimension = drop.dimension,
            Creative = player.WorldData.CurrentGameMode == EnumGameMode.Creative,
        };
        // ReturnHouse is decided only after the group is filled in, because CarriesHouse works on
        // the group just built.
        authored.ReturnHouse = owner.Cabin.Exists && authored.CarriesHouse(); authored.Validate();
        if (authored.ReturnHouse && !HouseCanReturn(owner, authored.Creative)) return false;
        Spools(authored); return Start(authored, revision);
    }
    private bool Start(LargeSingleRemovalGroup record, long revision) {
        LargeSingleRouteRecord owner = record.Source;
        // The lease is taken first and released in finally unless the job got registered.
        var job = new Job(record) { Lease = travel.BeginLargeMaintenance(owner.Id) };
        bool registered = false;
        try {
            // A route without a cabin skips the freeze and its revision check.
            if (owner.Cabin.Exists && !store.TryFreezeForRemoval(owner, revision, config)) return false;
            store.ReserveRemoval(record); world.RemovalGroups.Add(record); jobs.Add(owner.Id, job); registered = true;
            // A persistence failure leaves the job registered but Blocked, so it is kept rather
            // than ticked, and the exception still propagates.
            try { persistence.PersistLargeRemoval(record, store); } catch { job.Blocked = true; throw; }
            // PublishRouteControl is sent only to a loaded cabin entity of the expected type.
            if (owner.Cabin.Exists && api.World.GetEntityById(owner.Cabin.EntityId) is EntityLargeGondolaCabin cabin) cabin.PublishRouteControl(owner);
            Listen();
            return true;
        } finally { if (!registered) job.Lease?.Dispose(); }
    }
    private CollectibleObject? Resolve(AssetLocation code, EnumItemClass kind) => kind == EnumItemClass.Block ?
        api.World.GetBlock(code) : api.World.GetItem(code);
    private ItemStack[] Spools(LargeSingleRemovalGroup record) {
        // Creative removals return no spools.
        int count = record.Creative ? 0 : record.Spools; if (count == 0) return Array.Empty<ItemStack>();
        Item item = api.World.GetItem(new AssetLocation("gondolacablecar", "cablespool")) ?? throw new InvalidOperationException(
            "Large cable return item is unavailable.");
        // Caps the batch at 4096 stacks. For example, 130 spools at a stack size of 64 become
        // stacks of 64, 64 and 2.
        if (item.MaxStackSize <= 0 || count > 4096L * item.MaxStackSize) throw new InvalidOperationException(
            "Excessive Large cable return batch.");
        var stacks = new List<ItemStack>();
        while (count > 0) { int size = Math.Min(count, item.MaxStackSize); stacks.Add(new ItemStack(item, size)); count -= size; }
        return stacks.ToArray();
    }

    private void Listen() {
        // Registers at most one listener, and only while some job can still make progress.
        if (listener != 0L || !jobs.Values.Any(j => !j.Blocked)) return;
        listener = api.Event.RegisterGameTickListener(Tick, 250);
    }
    private void Tick(float dt) {
        // Iterates a copy because Advance removes finished jobs from the dictionary.
        foreach(Job job in jobs.Values.ToArray()) if (!job.Blocked) {
            try { Advance(job); } catch(Exception e) { job.Blocked = true;
                api.Logger.Error("[GondolaCableCar] Huge dependent removal retained for restart: {0}", e); }
        }
        // Once every job is blocked or none remain, the listener is dropped; Listen registers it
        // again for a new job.
        if (listener != 0L && jobs.Values.All(j => j.Blocked)) { api.Event.UnregisterGameTickListener(listener); listener = 0L; }
    }
    private void Advance(Job job) {
        LargeSingleRemovalGroup record = job.Record;
        // Jobs without a lease wait here until the route's interaction lock clears.
        if (job.Lease == null) { if (VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, record.Source.Id)) return;
            job.Lease = travel.BeginLargeMaintenance(record.Source.Id); }
        BlockPos position = new(record.DropX, record.DropY, record.DropZ, record.Dimension);
        // Cable jobs prepare their return before any site is touched, and retry on the next tick
        // until it is ready.
        if (record.IsCable) { job.CableReturn ??= new(api, travel, record); if (!job.CableReturn.Prepared()) return; }
        foreach(ConstructionSiteState source in record.Sites) {
            ConstructionSiteState site = sites.Find(source.SiteId) ?? throw new InvalidOperationException(
                "Large dependent receipt is missing.");
            string returnId = record.Returns[source.SiteId];
            // A site already refunded must belong to this group's return and is then skipped,
            // which lets the loop run again on later ticks.
            if (site.Refund != null) { if (!record.OwnsReturn(site)) throw new InvalidOperationException(
                "Large dependent return belongs to another operation."); continue; }
            // Once the group is detached, every site must already have a refund; an unrefunded one
            // stops the job.
            if (store.GroupDetached(record)) throw new InvalidOperationException("Removed Large owner has an unprepared dependent return.");
            if (site.Phase == ConstructionCompletionPhase.Complete) {
                LargeSingleNode? finishedNode = record.Source.Nodes.SingleOrDefault(n => n.Id == source.SiteId);
                // Only the root site's refund carries the spools. A false result leaves the job to
                // retry on a later tick.
                if (!sites.PrepareFinishedReturn(site, finishedNode?.RollerWear, null, position, source.SiteId == record.RootId ?
                    Spools(record) : Array.Empty<ItemStack>(), record.Creative, "", returnId)) return;
                continue;
            }
            // Unfinished sites are broken at their controller under this site's return id.
            if (!sites.TryBreak(ConstructionSiteGeometry.Controller(site), null, true, record.Creative, returnId)) return;
        }
        if (!job.Detached) {
            // The cabin's return runs before detaching. While the cabin exists, it is checked
            // against the saved group and sent as a dormant return to the centre of the drop
            // block, and the tick ends. Later ticks find it gone and wait for the pending return
            // to finish.
            if (record.ReturnHouse && !store.GroupDetached(record)) {
                LargeSingleRouteRecord owner = store.Find(record.Source.Id) ?? throw new InvalidOperationException(
                    "Large house removal owner disappeared.");
                if (owner.Cabin.Exists) {
                    if (!record.Matches(owner)) throw new InvalidOperationException("Large house changed after its saved removal intent.");
                    if (travel.HouseReturnHasStarted(owner.Cabin.EntityId) || !travel.PrepareDormantHouse(owner)) return;
                    travel.PrepareDormantRecovery(owner.Cabin.EntityId, record.Creative);
                    travel.BeginDormantReturn(owner.Cabin.EntityId, new NativeTransportDestination(new Vec3d(record.DropX + .5,
                        record.DropY + .5, record.DropZ + .5), 0f, record.Dimension, null), record.Creative, null);
                    return;
                } else { if (!record.MatchesDetachOwner(owner)) throw new InvalidOperationException(
                    "Large cargo cleanup lacks its exact confirmed owner.");
                    if (travel.ReturnStillPending(record.Source.Cabin.EntityId)) return; }
            }
            // Detachment happens once; Detached keeps it from repeating while later steps retry.
            if (!store.TryDetachGroup(record)) throw new InvalidOperationException(
                "Large dependent owner changed during its saved removal.");
            persistence.ConfirmLargeDetachment(record, store);
            job.Detached = true;
        }
        foreach(ConstructionSiteState owner in record.Sites) {
            ConstructionSiteState site = sites.Find(owner.SiteId)!;
            // ConfirmedOwners makes the confirmation run once per finished site, even when a later
            // site makes this tick return early.
            if (site.Phase == ConstructionCompletionPhase.Complete && !job.ConfirmedOwners.Contains(owner.SiteId)) {
                if (!sites.ConfirmFinishedRemoval(site)) return; job.ConfirmedOwners.Add(owner.SiteId); }
            sites.ResumeReturn(owner.SiteId);
        }
        // Cable spools must be delivered and every site's return must be durably complete before
        // the group is finished.
        if (record.IsCable && !job.CableReturn!.Deliver()) return;
        if (record.Sites.Any(s => !sites.ReturnDurablyComplete(s.SiteId))) return;
        persistence.FinishLargeRemoval(record, store); store.ReleaseRemoval(record);
        // When the route survives and its house was not sent home, the house binding is set up
        // again.
        if (!record.ReturnHouse && record.Source.Cabin.Exists && store.Find(record.Source.Id) is LargeSingleRouteRecord i) travel.EnsureHouseBinding(i, null);
        job.CableReturn?.Dispose(); job.CableReturn = null; world.RemovalGroups.Remove(record); jobs.Remove(record.Source.Id);
        job.Lease?.Dispose(); job.Lease = null;
    }
    public void Dispose() {
        if (listener != 0L) api.Event.UnregisterGameTickListener(listener);
        listener = 0L;
        // Leases and reservations are released, while world.RemovalGroups is left untouched.
        foreach(Job job in jobs.Values) { job.CableReturn?.Dispose(); job.Lease?.Dispose(); store.ReleaseRemoval(job.Record); }
        jobs.Clear();
    }
}
