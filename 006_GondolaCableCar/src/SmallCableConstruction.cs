/*
 * Checks and installs one cable between two small-circuit connectors, with the work spread over
 * several server ticks. Toggle either removes a cable that already links the two ports or builds a
 * merged candidate circuit and queues a Pending job under the player's UID. A 100 ms tick listener
 * then scans the corridor, sends obstacle previews and, once the scan is finished, charges spools
 * and writes the resulting circuits to the store. Block place and break events mark positions as
 * changed in every pending scan in the same dimension. Chunk leases are held under a per-player
 * owner name and released on cancel, and the listener is removed once no jobs remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace GondolaCableCar;

sealed class SmallCableConstruction : IDisposable
{
    /// <summary>
    /// Per-player state of one installation, from Toggle until it is committed, rejected or
    /// cancelled.
    /// </summary>
    sealed class Pending
    {
        internal required IServerPlayer Player;
        internal required SmallCircuitRecord Candidate;
        internal required SmallCableRecord Cable;
        /// <summary>
        /// Circuit id mapped to the revision seen in Toggle; every later write succeeds only if the
        /// store still holds these revisions.
        /// </summary>
        internal required Dictionary<string, long> Expected;
        internal required CableObstacleScan Scan;
        internal required HashSet<string> IgnoredStructures;
        internal required HashSet<BlockPos> ProtectedBearings;
        internal required CorridorGroundColumns Ground;
        internal required SmallPortId First;
        internal required int Dimension;
        /// <summary>
        /// Deadline in world elapsed milliseconds, set 60000 after Toggle; it is checked only while
        /// InstallRequested is true.
        /// </summary>
        internal long Expires;
        /// <summary>
        /// Cleared when the first obstacles are found; the job then only keeps its preview up to
        /// date and never installs.
        /// </summary>
        internal bool InstallRequested = true;
        /// <summary>
        /// Signature of the last preview sent, so an unchanged preview is not sent again.
        /// </summary>
        internal string LastPreview = "";
    }
    readonly ICoreServerAPI api;
    readonly SmallCircuitStore store;
    readonly RouteChunkLeaseManager leases;
    readonly GondolaCableCarConfig config;
    /// <summary>
    /// Keyed by PlayerUID with ordinal comparison; Toggle cancels first, so each player has at most
    /// one job.
    /// </summary>
    readonly Dictionary<string, Pending> pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Zero means no tick listener is registered.
    /// </summary>
    long listener;
    /// <summary>
    /// Round-robin start index into the job snapshot, so all jobs get turns while each tick handles
    /// at most four.
    /// </summary>
    int cursor;
    internal SmallCableConstruction(ICoreServerAPI api, SmallCircuitStore store, RouteChunkLeaseManager leases, GondolaCableCarConfig config)
    { this.api = api; this.store = store; this.leases = leases; this.config = config; api.Event.PlayerDisconnect += Disconnected; api.Event.DidPlaceBlock += Placed; api.Event.DidBreakBlock += Broken; }
    void Placed(IServerPlayer player, int oldBlock, BlockSelection selection, ItemStack stack) => Changed(selection.Position);
    void Broken(IServerPlayer player, int oldBlock, BlockSelection selection) => Changed(selection.Position);
    /// <summary>
    /// Forwards a changed block to scans in the matching dimension only, so an edit in one
    /// dimension never dirties a corridor in another.
    /// </summary>
    void Changed(BlockPos pos)
    {
        foreach (var job in pending.Values)
        {
            if (job.Dimension == pos.dimension)
                job.Scan.Changed(pos);
        }
    }
    /// <summary>
    /// Lease owner name for one player; Dispose releases every owner sharing this prefix.
    /// </summary>
    static string Owner(string uid) => "small-validation:" + uid;
    void Disconnected(IServerPlayer player) => Cancel(player.PlayerUID);
    /// <summary>
    /// Callable when the player has no job, because Remove then does nothing; the listener is
    /// unregistered only when the last job is gone.
    /// </summary>
    internal void Cancel(string uid)
    {
        pending.Remove(uid); leases.ReleaseOwner(Owner(uid), 10000); if (pending.Count == 0 && listener != 0) { api.Event.UnregisterGameTickListener(listener); listener = 0; }
    }
    internal void Toggle(IServerPlayer player, SmallPortId first, SmallPortId second)
    {
        // Drops any earlier job so this request replaces it.
        Cancel(player.PlayerUID);
        var connectorA = store.FindStructure(first.StructureId);
        var connectorB = store.FindStructure(second.StructureId);
        if (!store.Writable || connectorA == null || connectorB == null)
        {
            GondolaUtil.ClearSpoolSelection(player.Entity);
            player.SendIngameError("small-cable", "The first cable connector no longer exists. Selection cleared."); return;
        }
        // Both circuits must be unlocked by placement, and any circuit that carries cabins must
        // have direction 0 and a stationary speed.
        if (new[] { connectorA, connectorB }.Any(c => GondolaCableCarModSystem.For(api)?.SmallPlacement?.IsLocked(c.CircuitId) == true
            || c.Cabins.Count > 0 && (c.Direction != 0 || !GondolaLiftingRules.Stationary(c.Speed))))
        {
            player.SendIngameError("small-cable", "Stop the circuit before changing its cables."); return;
        }
        if (connectorA.CircuitId != connectorB.CircuitId && connectorA.Cabins.Count > 0 && connectorB.Cabins.Count > 0)
        { player.SendIngameError("small-cable", "Remove the cabins from one circuit before joining two fleets."); return; }
        // Swaps so that connectorA carries any cabins; the candidate is cloned from connectorA and
        // takes only structures and cables from connectorB, so without the swap the fleet would
        // not be in the candidate.
        if (connectorA.Cabins.Count == 0 && connectorB.Cabins.Count > 0) (connectorA, connectorB) = (connectorB, connectorA);
        // Nodes are looked up by the original port ids, so the swap above does not change which
        // node is first.
        var nodeA = store.FindStructure(first.StructureId)!.Structures.Single(s => s.Id == first.StructureId);
        var nodeB = store.FindStructure(second.StructureId)!.Structures.Single(s => s.Id == second.StructureId);
        if (nodeA.Dimension != nodeB.Dimension || nodeA.Dimension != player.Entity.Pos.Dimension || !Access(player, nodeA) || !Access(player, nodeB))
        { player.SendIngameError("small-cable", "The connectors must be in the same dimension and within your build permissions."); return; }
        // When both connectors share a circuit, the second assignment overwrites the same key and
        // only one revision is expected.
        var expected = new Dictionary<string, long> { [connectorA.CircuitId] = connectorA.Revision, [connectorB.CircuitId] = connectorB.Revision };
        // Serialize round trip gives a deep copy, so changes to the candidate never touch the
        // stored record before TryReplace.
        var candidate = SerializerUtil.Deserialize<SmallCircuitRecord>(SerializerUtil.Serialize(connectorA));
        if (connectorA.CircuitId != connectorB.CircuitId) { candidate.Structures.AddRange(connectorB.Structures); candidate.Cables.AddRange(connectorB.Cables); }
        if (candidate.Structures.Count > config.MaxNodesPerRoute) { player.SendIngameError("small-cable", "The small circuit has too many structures."); return; }
        candidate.Revision++;
        // A cable already matching this port pair makes the toggle a removal instead of an
        // install.
        var existing = candidate.Cables.FirstOrDefault(c => SmallCircuitConnections.Matches(c, first, second));
        if (existing != null)
        {
            if (existing.BuiltIn) { player.SendIngameError("small-cable", "This cable belongs to the station support and cannot be removed separately."); return; }
            // With cabins present, removal goes through placement's BeginRemoval using the block
            // the player targets, and it fails if nothing is targeted.
            if (candidate.Cabins.Count > 0)
            {
                var pos = player.Entity.BlockSelection?.Position;
                if (pos == null || GondolaCableCarModSystem.For(api)?.SmallPlacement?.BeginRemoval(player, pos, nodeB, existing.Id) != true)
                { player.SendIngameError("small-cable", "The cable cannot be removed at the moment. Keep its roller in reach and try again."); return; }
                GondolaUtil.ClearSpoolSelection(player.Entity);
                return;
            }
            // The spool item must exist before removal, because non-creative players get the paid
            // spools back.
            if (api.World.GetItem(new AssetLocation("gondolacablecar", "cablespool")) == null)
            { player.SendIngameError("small-cable", "The cable spool item is unavailable."); return; }
            candidate.Cables.Remove(existing);
            // Fails without changing anything if either circuit's revision moved since Toggle read
            // it.
            if (!store.TryReplace(expected, candidate)) { player.SendIngameError("small-cable", "The circuit changed. Please try again."); return; }
            GondolaUtil.ClearSpoolSelection(player.Entity);
            if (player.WorldData.CurrentGameMode != EnumGameMode.Creative)
                ItemCableSpool.ReturnSpools(player, existing.PaidSpools);
            return;
        }
        if (!SmallCircuitConnections.TryPrepare(candidate, first, second, config, out var cable, out var why))
        { player.SendIngameError("small-cable", why); return; }
        // Only an early count across the player's slots; the spools are reserved and consumed
        // later in Tick. Sizes are summed as long.
        if (player.WorldData.CurrentGameMode != EnumGameMode.Creative
            && SmallSpoolPayment.PlayerSlots(player).Where(s => s.Itemstack?.Collectible is ItemCableSpool).Sum(s => (long)s.StackSize) < cable.PaidSpools)
        { player.SendIngameError("small-cable", $"This span requires {cable.PaidSpools} gondola cable spools."); return; }
        var route = SmallCableWorldProbe.Positions(nodeA, first.Code, nodeB, second.Code, cable, config);
        // Outside dimension 0 no leases are taken, so every chunk on the route must already be
        // loaded.
        if (nodeA.Dimension != 0 && route.Any(p => api.World.BlockAccessor.GetChunkAtBlockPos(p) == null)) { player.SendIngameError("small-cable", "Load the full corridor in this dimension before connecting it."); return; }
        // The candidate's own structures are never obstacles for the scan.
        var ignore = candidate.Structures.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        var ground = new CorridorGroundColumns();
        // Ground bearings of every structure go into the column set that the scan treats as clear
        // when no block entity is there.
        foreach (var structure in candidate.Structures)
        foreach (var bearing in SmallStructureAssets.GroundBearings(api, structure)) ground.Add(bearing);
        var job = new Pending
        {
            Player = player, Candidate = candidate, Cable = cable, Expected = expected,
            Scan = new CableObstacleScan(cable.Id, nodeA.Id, cable.Sag, route),
            IgnoredStructures = ignore,
            Ground = ground,
            ProtectedBearings = candidate.Structures.Where(s => ignore.Contains(s.Id))
                .SelectMany(s => SmallCeilingMounting.ProtectedRoof(s)
                    .Concat(SmallStructureAssets.EntryFoundation(api, s)))
                .ToHashSet(),
            First = first,
            Dimension = nodeA.Dimension,
            Expires = api.World.ElapsedMilliseconds + 60000
        };
        pending.Add(player.PlayerUID, job);
        // Only dimension 0 corridors lease chunks, one window per route block column.
        if (nodeA.Dimension == 0)
            leases.SetOwnerChunks(Owner(player.PlayerUID), route.Select(p => OperationalChunkWindow.AtBlock(p.X, p.Z)), 0);
        if (listener == 0) listener = api.Event.RegisterGameTickListener(Tick, 100);
    }
    bool Access(IServerPlayer player, SmallStructureRecord s) => api.World.Claims.TryAccess(player, new BlockPos(s.X, s.Y, s.Z, s.Dimension), EnumBlockAccessFlags.BuildOrBreak);
    /// <summary>
    /// Handles up to four jobs per call, starting at cursor. Example: with 6 jobs and cursor 4 it
    /// visits indices 4, 5, 0, 1, then sets cursor to (4+4)%6 = 2.
    /// </summary>
    void Tick(float dt)
    {
        // A snapshot is needed because Cancel and Reject remove entries from pending during the
        // loop.
        var keys = pending.Values.ToArray();
        for (int n = 0; n < Math.Min(4, keys.Length); n++)
        {
            var job = keys[(cursor + n) % keys.Length];
            string uid = job.Player.PlayerUID;
            try
            {
                var selection = GondolaUtil.ReadSpoolSelection(job.Player.Entity);
                var attrs = job.Player.Entity.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
                // Ends the job without a message once the player's spool selection, port or
                // dimension no longer match, or once the spool is not held while an install is
                // still requested.
                if (selection.NodeId != job.First.StructureId
                    || (job.InstallRequested && !ItemCableSpool.IsHeldBy(job.Player))
                    || attrs?.GetString("port") != job.First.Code
                    || job.Player.Entity.Pos.Dimension != job.Dimension)
                { Cancel(uid); continue; }
                // && binds tighter than ||, so expiry counts only while installing, but a revision
                // change always rejects.
                if (job.InstallRequested && job.Expires < api.World.ElapsedMilliseconds || job.Expected.Any(p => store.Find(p.Key)?.Revision != p.Value))
                { Reject(job, "The circuit changed or could not finish loading. Please try again."); continue; }
                if (job.Expected.Keys.Any(id => GondolaCableCarModSystem.For(api)?.SmallPlacement?.IsLocked(id) == true
                    || store.Find(id) is { Cabins.Count: > 0 } circuit
                        && (circuit.Direction != 0 || !GondolaLiftingRules.Stationary(circuit.Speed))))
                { Reject(job, "The circuit must remain stopped during cable installation."); continue; }
                bool denied = false;
                // The probe returns null when the chunk isn't loaded; true for a block the player
                // may not build on, which also sets denied; false for blocks of the candidate's
                // structures, their add-ons, or bare protected and ground positions; otherwise the
                // terrain test decides.
                var obstacles = job.Scan.Refresh(pos =>
                {
                    if (api.World.BlockAccessor.GetChunkAtBlockPos(pos) == null) return null;
                    if (!api.World.Claims.TryAccess(job.Player, pos, EnumBlockAccessFlags.BuildOrBreak)) { denied = true; return true; }
                    if (api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntitySmallStructure neighbor
                        && neighbor.Structure != null && job.IgnoredStructures.Contains(neighbor.Structure.Id)) return false;
                    if (CorridorAddonOwnership.Matches(api.World, pos, job.IgnoredStructures)) return false;
                    if (api.World.BlockAccessor.GetBlockEntity(pos) == null
                        && (job.ProtectedBearings.Contains(pos) || job.Ground.Contains(pos))) return false;
                    return CableTerrainObstacle.Blocks(api.World.BlockAccessor, pos);
                }, 512);
                if (denied) { Reject(job, "The corridor is outside your build permissions."); continue; }
                PublishPreview(job, obstacles);
                // Happens only once: the install request is dropped and the leases are released,
                // while the job stays so the preview follows the player's clearing.
                if (obstacles.Count > 0 && job.InstallRequested)
                {
                    job.InstallRequested = false;
                    leases.ReleaseOwner(Owner(uid), 10000);
                    job.Player.SendIngameError("small-cable", "The small cabin corridor is obstructed. Clear the highlighted blocks, then click the second roller again.");
                }
                // In preview-only mode, dimension 0 leases are taken again just for the columns
                // the scan still misses; installing needs a new click, which goes through Toggle.
                if (!job.InstallRequested)
                {
                    if (job.Dimension == 0)
                        leases.SetOwnerChunks(Owner(uid), job.Scan.MissingColumns, 10000);
                    continue;
                }
                // Installation waits until the whole corridor has been scanned.
                if (job.Scan.HasMoreWork) continue;
                // Claims are checked again at commit time, because they may have changed since
                // Toggle.
                if (job.Candidate.Structures.Where(s => s.Id == job.Cable.StructureA || s.Id == job.Cable.StructureB).Any(s => !Access(job.Player, s)))
                { Reject(job, "The connectors are outside your build permissions."); continue; }
                int spools = job.Player.WorldData.CurrentGameMode == EnumGameMode.Creative ? 0 : job.Cable.PaidSpools;
                if (!SmallSpoolPayment.TryReserve(SmallSpoolPayment.PlayerSlots(job.Player), spools, out var reservation))
                { Reject(job, $"This span requires {spools} gondola cable spools."); continue; }
                // Commit is reached only after the store accepts the circuits; every earlier exit
                // leaves this block without it.
                using (reservation)
                {
                    job.Cable.ClearanceValid = true;
                    job.Cable.PaidSpools = spools;
                    job.Candidate.Cables.Add(job.Cable);
                    // Separates the closed component that contains the new cable; circuits[0] is
                    // taken as the circuit holding that component.
                    if (!SmallCircuitComponents.TrySeparateClosedComponent(job.Candidate, job.Cable.StructureA,
                        config, out var circuits, out string componentError))
                    { Reject(job, componentError); continue; }
                    var projectedCircuit = circuits[0];
                    // A cabin fleet is marked for redistribution, and saved offsets are restored
                    // on the new path; a topology that can't be built does not reject here.
                    if (projectedCircuit.Cabins.Count > 0)
                    {
                        projectedCircuit.NeedsRedistribution = true;
                        if (SmallCircuitTopology.TryBuild(projectedCircuit, out var projectedPath, out _, config)
                            && projectedPath != null
                            && !SmallCircuitRepair.RestoreOffsets(projectedCircuit, projectedPath))
                        { Reject(job, "A saved cabin section could not be found in the repaired circuit."); continue; }
                    }
                    // Writes all resulting circuits at once, checked against the revisions
                    // recorded in Toggle.
                    if (!store.TryReplaceMany(job.Expected, circuits)) { Reject(job, "The circuit changed. Please try again."); continue; }
                    reservation.Commit();
                }
                GondolaUtil.ClearSpoolSelection(job.Player.Entity);
                Cancel(uid);
            }
            catch (Exception error) { Cancel(uid); api.Logger.Error("[GondolaCableCar] Small cable construction failed: {0}", error); job.Player.SendIngameError("small-cable", "The cable could not be completed. Please try again."); }
        }
        // Advances by the number of jobs handled, taken modulo the snapshot length; the next tick
        // takes a new snapshot.
        if (keys.Length > 0) cursor = (cursor + Math.Min(4, keys.Length)) % keys.Length;
    }
    /// <summary>
    /// Status is 3 when obstacles exist, 0 while the scan still has work, and 1 when it is complete
    /// and clear.
    /// </summary>
    void PublishPreview(Pending job, List<BlockPos> obstacles)
    {
        int status = obstacles.Count > 0 ? 3
            : job.Scan.HasMoreWork ? 0 : 1;
        // Example signature "3:10,64,-5;11,64,-5"; the same status and obstacle list send nothing.
        string signature = status + ":" + string.Join(";", obstacles.Select(p => $"{p.X},{p.Y},{p.Z}"));
        if (signature == job.LastPreview) return;
        job.LastPreview = signature;
        GondolaCableCarModSystem.For(api)?.Network.SendSmallPreview(job.Player, new SmallCablePreviewMessage
        {
            First = job.Cable.StructureA, FirstPort = job.Cable.PortA,
            Second = job.Cable.StructureB, SecondPort = job.Cable.PortB,
            Sag = job.Cable.Sag, Status = status,
            Obstacles = obstacles.Select(p => new ObstacleBlockMessage { X = p.X, Y = p.Y, Z = p.Z, Dimension = p.dimension }).ToList()
        });
    }
    /// <summary>
    /// Cancels before messaging, so the leases and the job are gone whatever the reason.
    /// </summary>
    void Reject(Pending job, string reason) { Cancel(job.Player.PlayerUID); job.Player.SendIngameError("small-cable", reason); }
    /// <summary>
    /// Unsubscribes from the events, cancels each job, then releases any leases still held under
    /// the validation prefix.
    /// </summary>
    public void Dispose()
    { api.Event.PlayerDisconnect -= Disconnected; api.Event.DidPlaceBlock -= Placed; api.Event.DidBreakBlock -= Broken; foreach (string uid in pending.Keys.ToArray()) Cancel(uid); leases.ReleaseOwnersWithPrefix("small-validation:", 0); }
}
