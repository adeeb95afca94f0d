/*
 * Lets a player join two Huge structure rollers with a spool, then checks and installs that cable
 * on the server. Handle maps a click to a completed node and checks that the hit lands on roller
 * geometry within reach. The first click is stored in the player's spool attributes; the second
 * stores the target and, on the server, calls Begin. Begin either removes a cable that already
 * joins the pair or queues one Job per player UID. A 100 ms tick, registered only while jobs
 * exist, rechecks up to four jobs per tick, sends preview changes and installs once the corridor
 * is clear.
 */
namespace GondolaCableCar;

using System;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

/// <summary>Server-validated stateful Large cable endpoint selection and scheduling.</summary>
internal sealed class LargeSingleCableConstruction : IDisposable
{
    private readonly ICoreServerAPI api; private readonly LargeSingleWorld world; private readonly GondolaCableCarConfig config; private readonly LargeSinglePlanningNetwork network;
    /// <summary>
    /// A listener of 0 means no tick is registered. Keying by UID keeps at most one job per player.
    /// The cursor is where the next round-robin tick starts.
    /// </summary>
    private long listener; private readonly Dictionary<string, Job> jobs = new(StringComparer.Ordinal); private int cursor;
    internal LargeSingleCableConstruction(ICoreServerAPI api, LargeSingleWorld world, GondolaCableCarConfig config, LargeSinglePlanningNetwork network)
    {
        (this.api, this.world, this.config, this.network) = (api, world, config, network);
        api.Event.PlayerDisconnect += Disconnected;
        api.Event.DidPlaceBlock += Placed; api.Event.DidBreakBlock += Broken;
    }
    private void Disconnected(IServerPlayer player) { Cancel(player.PlayerUID); }
    private void Placed(IServerPlayer player, int old, BlockSelection selection, ItemStack stack) { Changed(selection.Position); }
    private void Broken(IServerPlayer player, int old, BlockSelection selection) { Changed(selection.Position); }
    /// <summary>
    /// Every block change reaches every pending job, so each installation decides for itself
    /// whether the change touches its corridor.
    /// </summary>
    private void Changed(BlockPos position) { foreach (var job in jobs.Values) job.Install.Changed(position); }
    /// <summary>
    /// Removing the last job also unregisters the tick, so no timer runs while no jobs are waiting.
    /// </summary>
    internal void Cancel(string uid) { jobs.Remove(uid); if (jobs.Count == 0 && listener != 0) { api.Event.UnregisterGameTickListener(listener); listener = 0; } }
    internal void Begin(IServerPlayer player, string first, string second, Vec3d secondHit)
    {
        // Starting again replaces any pending job of the same player, including a job paused by an
        // obstruction.
        Cancel(player.PlayerUID);
        var store = world.Store; if (store is null || !world.Writable) return;
        // A node that is missing yields null and is skipped here; TryPrepare rejects it later.
        if (new[] { store.FindNode(first), store.FindNode(second) }.Any(r => r is not null && (world.Returning(r, "") || store.Reserved(r.Id)
            || VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, r.Id))))
        { player.SendIngameError("large-cable", "Wait for the Huge structure's saved material return.", []); return; }
        // Picking two nodes that a cable already joins is treated as a request to remove that
        // cable.
        if (store.FindNode(first)?.Cables.Any(c => c.Matches(first, second)) == true)
        {
            if (world.TryRemoveCable(player, first, second))
            { GondolaUtil.ClearSpoolSelection(player.Entity); return; }
            player.SendIngameError("large-cable", "Leave the affected Huge gondola and wait for its current save operation before removing this cable.", []); return;
        }
        if (!LargeSingleCablePlanning.TryPrepare(store, first, second, config, out var plan, out var rejected))
        { player.SendIngameError("large-cable", rejected, []); return; }
        try
        {
            // The job expires 60000 ms after now, but only while InstallRequested is set. It keeps
            // its own copy of the second hit point for later reach checks.
            var job = new Job(player, store, plan, new LargeSingleCableInstallation(store, plan, config), new(api, player, plan),
                api.World.ElapsedMilliseconds + 60000L, secondHit.Clone());
            // A job that fails its first check is never queued, so no listener is registered for
            // it.
            if (!Authorized(job))
            { player.SendIngameError("large-cable", "Keep the second Huge roller in reach and check your build permissions.", []); return; }
            jobs.Add(player.PlayerUID, job); if (listener == 0) listener = api.Event.RegisterGameTickListener(Tick, 100);
        }
        catch (Exception ex)
        {
            api.Logger.Error("[GondolaCableCar] Huge cable preparation failed: {0}", ex);
            player.SendIngameError("large-cable", "The cable could not be prepared; no material was consumed.", []);
        }
    }
    private bool Authorized(Job job)
    {
        // Because && binds tighter than ||, the spool must be in hand only while an install is
        // pending. A different store instance makes the job stale.
        if (!world.Writable || !ReferenceEquals(world.Store, job.Store) || job.InstallRequested && !ItemCableSpool.IsHeldBy(job.Player)) return false;
        var sp = GondolaUtil.ReadSpoolSelection(job.Player.Entity);
        var attr = job.Player.Entity.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
        // The spool attributes must still name this job's first node, the Huge system code and the
        // second node. Reselecting anything makes the next tick fail the job.
        if (sp.NodeId != job.Plan.Cable.NodeAId || attr?.GetInt("system") != LargeSingleCableInteraction.SystemCode
            || attr.GetString("target") != job.Plan.Cable.NodeBId) return false;
        foreach (var id in new[] { job.Plan.Cable.NodeAId, job.Plan.Cable.NodeBId })
        {
            var node = job.Plan.Route.Nodes.Single(n => n.Id == id);
            var center = LargeSingleCableInteraction.RollerCenter(node);
            var pos = new BlockPos((int)Math.Floor(center.X), (int)Math.Floor(center.Y), (int)Math.Floor(center.Z), node.Dimension);
            if (node.Dimension != job.Player.Entity.Pos.Dimension || !api.World.Claims.TryAccess(job.Player, pos, EnumBlockAccessFlags.BuildOrBreak)) return false;
            // Reach is checked only for the second node, and only while an install is pending.
            if (job.InstallRequested && id == job.Plan.Cable.NodeBId && !LargeSingleCableInteraction.InReach(node, job.SecondHit,
                job.Player.Entity.Pos.XYZ.AddCopy(job.Player.Entity.LocalEyePos), job.Player.Entity.Pos.Dimension, job.Player.WorldData.PickingRange)) return false;
        }
        // Every node the plan depends on must still exist and must not be returning material,
        // reserved or route-locked.
        return !job.Probe.Denied
            && job.Plan.Expected.Keys.All(id => job.Store.Find(id) is { } a && !world.Returning(a, "") && !job.Store.Reserved(id) && !VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, id));
    }
    private void Tick(float dt)
    {
        // The loop works on a snapshot because Fail and Cancel remove entries from jobs.
        var snapshot = jobs.Values.ToArray();
        // At most four jobs run per tick. With 6 jobs and cursor 0, indices 0 to 3 run, then 4, 5,
        // 0 and 1 on the next tick.
        for (int k = 0; k < Math.Min(4, snapshot.Length); k++)
        {
            var job = snapshot[(cursor + k) % snapshot.Length];
            try
            {
                // A changed revision triggers a replan, kept only if the installation accepts it.
                // If the replan fails, the stale revisions fail the job on the next condition.
                if (job.Plan.Expected.Any(p => job.Store.Find(p.Key)?.Revision != p.Value)
                    && LargeSingleCablePlanning.TryPrepare(job.Store, job.Plan.Cable.NodeAId, job.Plan.Cable.NodeBId, config, out var replacement, out _)
                    && job.Install.TryRefreshPlan(replacement)) job.Plan = replacement;
                if (!Authorized(job) || job.InstallRequested && job.Expires < api.World.ElapsedMilliseconds
                    || job.Plan.Expected.Any(p => job.Store.Find(p.Key)?.Revision != p.Value))
                { Fail(job, "Cable validation changed or the second roller is no longer in reach."); continue; }
                // The probe records claim denials while Refresh runs, so Denied is read right
                // after the call.
                var obstacles = job.Install.Refresh(job.Probe.Probe, 2048); if (job.Probe.Denied) { Fail(job, "The Huge cable corridor is outside your build permissions."); continue; }
                // Obstructed outranks Planning, which outranks Ready.
                var status = obstacles.Count > 0 ? CablePreviewStatus.Obstructed : job.Install.HasMoreWork ? CablePreviewStatus.Planning : CablePreviewStatus.Ready;
                // A preview is sent only when the status or the obstacle list changes. Identical
                // ticks send nothing.
                var key = (int)status + ":" + string.Join(";", obstacles.Select(p => $"{p.X},{p.Y},{p.Z}")); if (key != job.LastPreview) { job.LastPreview = key;
                    network.SendPreview(job.Player, new()
                    { First = job.Plan.Cable.NodeAId, Second = job.Plan.Cable.NodeBId, Sag = job.Plan.Cable.Sag, Status = (int)status,
                        Obstacles = [.. obstacles.Select(p => new ObstacleBlockMessage { X = p.X, Y = p.Y, Z = p.Z, Dimension = p.dimension })] }); }
                // An obstruction pauses the job instead of failing it. It keeps previewing, the
                // expiry and spool-in-hand checks stop applying, and a new click on the second
                // roller restarts it through Begin.
                if (obstacles.Count > 0 && job.InstallRequested) { job.InstallRequested = false; job.Player.SendIngameError("large-cable", "Clear the highlighted corridor, then click the second roller again.", []); }
                if (!job.InstallRequested || job.Install.HasMoreWork) continue;
                // Authorized is passed as a callback so the installation can recheck just before
                // it takes material.
                if (!job.Install.TryInstall(SmallSpoolPayment.PlayerSlots(job.Player), job.Player.WorldData.CurrentGameMode == EnumGameMode.Creative, () => Authorized(job), out var rejected))
                { Fail(job, rejected); continue; }
                // Success clears the spool selection and drops the job.
                GondolaUtil.ClearSpoolSelection(job.Player.Entity); Cancel(job.Player.PlayerUID);
            }
            catch (Exception ex)
            {
                api.Logger.Error("[GondolaCableCar] Huge cable validation failed: {0}", ex);
                // The install may already have saved before the exception, so the message depends
                // on Completed.
                Fail(job, job.Install.Completed ? "Cable saved; reopen your inventory to refresh its display." : "The cable could not be installed; no material was consumed.");
            }
        }
        // For example, with 6 jobs the cursor moves from 4 to (4+4)%6 = 2.
        if (snapshot.Length > 0) cursor = (cursor + Math.Min(4, snapshot.Length)) % snapshot.Length;
    }
    private void Fail(Job job, string reason)
    { Cancel(job.Player.PlayerUID); network.SendPreview(job.Player, new() { First = job.Plan.Cable.NodeAId, Second = job.Plan.Cable.NodeBId, Sag = job.Plan.Cable.Sag, Status = (int)CablePreviewStatus.Obstructed, Cancelled = true }); job.Player.SendIngameError("large-cable", reason, []); }
    public void Dispose() { api.Event.PlayerDisconnect -= Disconnected; api.Event.DidPlaceBlock -= Placed; api.Event.DidBreakBlock -= Broken; foreach (var uid in jobs.Keys.ToArray()) Cancel(uid); }
    /// <summary>
    /// Plan starts as InitialPlan and changes only when a replan is accepted. LastPreview starts
    /// empty, and every key contains a colon, so the first tick always sends a preview.
    /// </summary>
    private sealed record Job(IServerPlayer Player, LargeSingleRouteStore Store, LargeSingleCablePlan InitialPlan,
        LargeSingleCableInstallation Install, LargeSingleCableWorldProbe Probe, long Expires, Vec3d SecondHit)
    { internal LargeSingleCablePlan Plan = InitialPlan; internal bool InstallRequested = true; internal string LastPreview = ""; }
}
internal static class LargeSingleCableInteraction
{
    /// <summary>
    /// Marks a spool selection in the gondolacablecarSpool tree as a Huge selection.
    /// </summary>
    internal const int SystemCode = 3;
    internal static LargeSingleRouteRecord Record(IWorldAccessor world, string id)
        => GondolaCableCarModSystem.For(world) is { } system ? world.Side != EnumAppSide.Server ? system.ClientLargePlans?.FindNode(id) : system.LargeWorld?.Store?.FindNode(id) : null;
    internal static LargeSingleNode? Resolve(IWorldAccessor world, BlockPos position)
    {
        var be = world.BlockAccessor.GetBlockEntity(position) as BlockEntityLargeSingleStructure;
        // The block entity's owner must match the node's position, heading, dimension and profile.
        // On the server the node's construction must also be complete and owned by it.
        if (be?.Owner is { } o && o.Valid() && Record(world, o.SiteId) is { } route
            && route.Nodes.SingleOrDefault(n => n.Id == o.SiteId) is { } n && n.X == o.X && n.Y == o.Y && n.Z == o.Z
            && n.Heading == o.Heading && n.Dimension == o.Dimension && LargeSingleStructureDesign.For(n.Kind).Code == o.Profile
            && (world.Side != EnumAppSide.Server || n.Construction is { Phase: ConstructionCompletionPhase.Complete } c && o.Owns(c))) return n;
        return null;
    }
    internal static Vec3d RollerCenter(LargeSingleNode node) => node.Anchor.AddCopy(0, -.5, 0);
    internal static bool InReach(LargeSingleNode node, Vec3d hit, Vec3d eye, int dimension, double range)
        => dimension == node.Dimension && double.IsFinite(range) && range > 0 && double.IsFinite(hit.X) && double.IsFinite(hit.Y) && double.IsFinite(hit.Z)
            && PickRoller(node, hit) && eye.SquareDistanceTo(LargeWorldCoordinates.Internal(hit, node.Dimension)) <= Math.Pow(range + .25, 2);
    internal static bool PickRoller(LargeSingleNode node, Vec3d hit)
    {
        if (node.Kind == LargeSingleStructureKind.Plain) return false;
        // Heading counts eighths of a turn. At heading 2, r = π/2, so horizontal = dz and depth =
        // -dx.
        double r = node.Heading * Math.PI / 4.0, dx = hit.X - node.Anchor.X, dz = hit.Z - node.Anchor.Z;
        double horizontal = dx * Math.Cos(r) + dz * Math.Sin(r), depth = -dx * Math.Sin(r) + dz * Math.Cos(r);
        // Height is measured from the roller center, half a block below the anchor.
        var loadedHeight = hit.Y - (node.Anchor.Y - .5);
        // Entry nodes use a fixed top of 10.25 above Y; other kinds use their design height +
        // 0.25.
        var top = node.Y + (node.Kind == LargeSingleStructureKind.Entry ? 10.25 : LargeSingleStructureDesign.For(node.Kind, node.GeometryRevision).Height + .25);
        // This is the central roller box: ±0.8 across and in depth, from 0.8 below the roller
        // center up to the top.
        if (Math.Abs(horizontal) <= .8 && loadedHeight >= -.8 && hit.Y <= top && Math.Abs(depth) <= .8) return true;
        // The remaining zones exist only for towers that carry guides.
        if (!LargeTowerGuides.Supported(node)) return false;
        if (Math.Abs(horizontal) <= .95 && hit.Y >= node.Anchor.Y + .3 && hit.Y <= top && Math.Abs(depth) <= 2.9) return true;
        if (Math.Abs(horizontal) > .55) return false;
        // Geometry revision 8 and later adds bands at about ±1.75 depth, reaching from 1.55 below
        // the anchor up to the top.
        if (node.GeometryRevision >= 8 && hit.Y >= node.Anchor.Y - 1.55 && hit.Y <= top && Math.Abs(Math.Abs(depth) - 1.75) <= .55) return true;
        // The remaining rollers lie only between 0.8 below and 0.8 above the anchor.
        if (hit.Y - (node.Anchor.Y - .25) < -.55 || hit.Y > node.Anchor.Y + .8) return false;
        // This leaves four rollers at depths ±1.15 and ±2.35, each ±0.55 wide.
        return Math.Abs(depth - 2.35) <= .55 || Math.Abs(depth - 1.15) <= .55
            || Math.Abs(depth + 1.15) <= .55 || Math.Abs(depth + 2.35) <= .55;
    }
    /// <summary>
    /// Returns true when the click is consumed, even when nothing else happens.
    /// </summary>
    internal static bool Handle(EntityPlayer player, BlockPos position, BlockSelection? hit)
    {
        void error(string text) { if (player.Player is IServerPlayer p) p.SendIngameError("large-cable", text, []); }
        if (!LargeSingleAvailability.Planner) return false;
        var node = Resolve(player.World, position); var spool = GondolaUtil.ReadSpoolSelection(player);
        var attr = player.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
        // True when a spool selection exists and is tagged as Huge.
        var idle = spool.IsSet && attr?.GetInt("system") == SystemCode;
        // Clicks unrelated to Huge structures and without a Huge selection pass through to other
        // handlers.
        if (node is null && !idle && player.World.BlockAccessor.GetBlockEntity(position) is not BlockEntityLargeSingleStructure) return false;
        if (node is null || spool.IsSet && !idle) { error("Huge, Medium and Small cables cannot be mixed. Finish the Huge support before connecting it."); return true; }
        if (hit?.HitPosition is null) return true;
        // HitPosition is relative to the block, so adding the block position gives world
        // coordinates.
        var local = hit.HitPosition.AddCopy(position.X, position.Y, position.Z);
        if (!PickRoller(node, local)) { error("Attach the cable directly to the Huge entry or support roller."); return true; }
        // Clicks that are out of reach or lack claim access are consumed without a message.
        if (!InReach(node, local, player.Pos.XYZ.AddCopy(player.LocalEyePos), player.Pos.Dimension, player.Player.WorldData.PickingRange)
            || !player.World.Claims.TryAccess(player.Player, position, EnumBlockAccessFlags.BuildOrBreak)) return true;
        var system = GondolaCableCarModSystem.For(player.World);
        if (!spool.IsSet)
        {
            // Resolve has already found this node's record, so Record returns it here. The
            // selection stores its revision.
            var source = Record(player.World, node.Id)!; GondolaUtil.WriteSpoolSelection(player, new(source.Id, node.Id, source.Revision));
            player.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool").SetInt("system", SystemCode); player.WatchedAttributes.MarkPathDirty("gondolacablecarSpool");
            GondolaUtil.Notify(player.Player, "First cable connector selected.");
        }
        else
        {
            // The target is written before Begin because Authorized reads it. Clicking the first
            // node again does nothing.
            if (spool.NodeId == node.Id) return true; system?.ClearCableSelectionPreview(); attr!.SetString("target", node.Id); player.WatchedAttributes.MarkPathDirty("gondolacablecarSpool");
            // Only the server starts the job; the client just updates attributes and clears the
            // preview.
            if (player.Player is IServerPlayer server) system?.LargeConstruction?.Begin(server, spool.NodeId, node.Id, local);
        }
        ConstructionSounds.Cable(player.World, position); return true;
    }
}
