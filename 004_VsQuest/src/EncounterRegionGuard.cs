/*
 * Server-only mod system that tracks encounter control block entities and answers spatial
 * questions about the regions they define. It keeps two static collections behind one lock. The
 * first is a set of live block entities, used by every region query. The second is a
 * position-keyed altar index that keeps entries through chunk unloads and is persisted in the save
 * game, but only when a dirty flag is set. A position is in a region when a land claim at the
 * control block contains it (if the mode asks for claims), or else when it lies within a sphere
 * around the block centre. Spawn-attempt and block-access hooks use these queries, and a 500 ms
 * tick copies temporal-suppression and warmth results into each online player's watched
 * attributes.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using VsQuest.Services;
using VsQuest.Systems.EncounterEngine;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    // Server-side guard for persistent encounter regions.
    // - Keeps a small index of controller blocks for fast radius checks.
    // - Optionally uses land-claim bounds (UseLandClaimRegion) instead of a radius.
    // - Blocks default entity spawns inside the region.
    // - Syncs per-player watched attributes:
    //     brinevan:encounter:temporalblocker  (suppresses temporal stability)
    //     brinevan:encounter:warmth            (warmth bonus in dark encounters)
    public class EncounterRegionGuard : ModSystem
    {
        /// <summary>
        /// Live control block entities; region queries iterate this set and ignore entries whose
        /// Api is not server-side or whose Pos is null.
        /// </summary>
        private static readonly HashSet<BlockEntityEncounterControl> blocks = new HashSet<BlockEntityEncounterControl>();
        /// <summary>
        /// Altar index keyed by block position; unlike the live set, it keeps entries while their
        /// chunk is unloaded and is written to the save game.
        /// </summary>
        private static readonly Dictionary<BlockPos, AltarInfo> altarIndex = new Dictionary<BlockPos, AltarInfo>();
        /// <summary>
        /// One lock guards both collections and the dirty flag, because the event handlers, the
        /// tick and static callers all reach them.
        /// </summary>
        private static readonly object syncRoot = new object();
        private ICoreServerAPI sapi;
        /// <summary>
        /// Set whenever the altar index changes and cleared when a save snapshot is taken; a failed
        /// store sets it again so the next world save retries.
        /// </summary>
        private static bool altarIndexDirty;
        /// <summary>
        /// Static copy of the server API, so the static IsStaleAltar can reach the world's block
        /// accessor.
        /// </summary>
        private static ICoreServerAPI indexApi;
        private const string AltarIndexSaveKey = "brinevan:encounter-altar-index";
        /// <summary>
        /// Tick listener id; 0 means nothing is registered, which Dispose checks before
        /// unregistering.
        /// </summary>
        private long temporalTickId;

        private const int TemporalTickIntervalMs = 500;
        private const string TemporalBlockerKey = "brinevan:encounter:temporalblocker";
        private const string WarmthKey = "brinevan:encounter:warmth";

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);
            sapi = api;
            api.Event.OnTrySpawnEntity += OnTrySpawnEntity;
            api.Event.OnTestBlockAccess += OnTestBlockAccess;
            temporalTickId = api.Event.RegisterGameTickListener(OnTemporalTick, TemporalTickIntervalMs);
            indexApi = api;
            // Loading clears both static collections first, so entries left from an earlier start
            // are discarded before the saved index is read.
            LoadAltarIndex(api);

            // The index is written on every world save, but SaveAltarIndex returns at once when
            // nothing has changed.
            api.Event.GameWorldSave += SaveAltarIndex;
        }

        /// <summary>
        /// Rebuilds the altar index from the save game. Entries that are null or have a blank block
        /// code are skipped, and a later entry at the same position overwrites an earlier one. On
        /// an exception, entries read so far stay in the index and the failure is logged.
        /// </summary>
        private static void LoadAltarIndex(ICoreServerAPI api)
        {
            lock (syncRoot)
            {
                blocks.Clear();
                altarIndex.Clear();
                altarIndexDirty = false;

                try
                {
                    List<SavedAltar> saved = api.WorldManager.SaveGame.GetData<List<SavedAltar>>(AltarIndexSaveKey);
                    // No saved data yields an empty, clean index.
                    if (saved == null) return;

                    foreach (SavedAltar entry in saved)
                    {
                        if (entry == null || string.IsNullOrWhiteSpace(entry.BlockCode)) continue;

                        BlockPos pos = new BlockPos(entry.X, entry.Y, entry.Z, entry.Dim);
                        altarIndex[pos] = new AltarInfo(pos, new AssetLocation(entry.BlockCode), entry.EncounterId, entry.BlockEncounterIds);
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[EncounterRegionGuard] Failed to load altar index: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Copies the index into a serialisable list under the lock, then stores it outside the
        /// lock, so the save-game write does not hold up queries.
        /// </summary>
        private void SaveAltarIndex()
        {
            List<SavedAltar> list;
            lock (syncRoot)
            {
                if (!altarIndexDirty) return;
                list = new List<SavedAltar>(altarIndex.Count);
                foreach (AltarInfo info in altarIndex.Values)
                {
                    if (info?.Pos == null) continue;
                    list.Add(new SavedAltar
                    {
                        X = info.Pos.X,
                        Y = info.Pos.Y,
                        Z = info.Pos.Z,
                        Dim = info.Pos.dimension,
                        BlockCode = info.BlockCode?.ToString(),
                        EncounterId = info.EncounterId,
                        BlockEncounterIds = info.BlockEncounterIds?.Count > 0 ? new List<string>(info.BlockEncounterIds).ToArray() : null
                    });
                }

                // Cleared before the store is attempted; the catch block below sets it back if the
                // store throws.
                altarIndexDirty = false;
            }

            try
            {
                sapi?.WorldManager.SaveGame.StoreData(AltarIndexSaveKey, list);
            }
            catch (Exception ex)
            {
                altarIndexDirty = true;
                QuestLog.Warning("encounter/combat", "[EncounterRegionGuard] Failed to save altar index: {0}", ex);
            }
        }

        /// <summary>
        /// Decides whether an index entry should be pruned. It answers false whenever it cannot be
        /// sure, so entries are only dropped when the chunk is loaded and holds no control block.
        /// </summary>
        private static bool IsStaleAltar(AltarInfo info)
        {
            IBlockAccessor blockAccessor = indexApi?.World?.BlockAccessor;
            if (blockAccessor == null || info?.Pos == null)
            {
                // Without a world accessor (before startup) or a position, the entry is treated as
                // live.
                return false;
            }

            // Entries in unloaded chunks are kept; their block entity may load later.
            if (blockAccessor.GetChunkAtBlockPos(info.Pos) == null)
            {
                return false;
            }

            // In a loaded chunk, an entry without its control block is stale.
            return !(blockAccessor.GetBlockEntity(info.Pos) is BlockEntityEncounterControl);
        }

        /// <summary>
        /// Removes the handlers and the tick added in StartServerSide; the static collections are
        /// not cleared here.
        /// </summary>
        public override void Dispose()
        {
            if (sapi != null)
            {
                try
                {
                    sapi.Event.OnTrySpawnEntity -= OnTrySpawnEntity;
                    sapi.Event.OnTestBlockAccess -= OnTestBlockAccess;
                    sapi.Event.GameWorldSave -= SaveAltarIndex;

                    if (temporalTickId != 0)
                    {
                        sapi.Event.UnregisterGameTickListener(temporalTickId);
                        temporalTickId = 0;
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[EncounterRegionGuard] Dispose failed: {0}", ex);
                }
            }

            base.Dispose();
        }

        #region Public index API (called by BlockEntityEncounterControl)

        /// <summary>
        /// Adds the block entity to the live set and writes its altar entry, overwriting any entry
        /// at the same position. The dirty flag is set on every registration with a valid entry,
        /// even if the data is unchanged. When CreateAltarInfo returns null, only the live set
        /// changes.
        /// </summary>
        public static void Register(BlockEntityEncounterControl be)
        {
            if (be == null) return;
            lock (syncRoot)
            {
                blocks.Add(be);
                AltarInfo info = CreateAltarInfo(be);
                if (info != null)
                {
                    altarIndex[info.Pos] = info;
                    altarIndexDirty = true;
                }
            }
        }

        /// <summary>
        /// Drops the block entity from the live set only, so region checks stop using it while the
        /// index still lists it.
        /// </summary>
        public static void Unregister(BlockEntityEncounterControl be)
        {
            if (be?.Pos == null) return;
            lock (syncRoot)
            {
                blocks.Remove(be);
                // The altar index entry is kept so the altar stays known while its chunk is unloaded.
            }
        }

        /// <summary>
        /// Drops the block entity from both collections; the dirty flag is set only if an index
        /// entry actually existed.
        /// </summary>
        public static void Remove(BlockEntityEncounterControl be)
        {
            if (be?.Pos == null) return;
            lock (syncRoot)
            {
                blocks.Remove(be);
                if (altarIndex.Remove(be.Pos))
                {
                    altarIndexDirty = true;
                }
            }
        }

        #endregion

        #region Public query API

        /// <summary>
        /// Builds an index entry from the block entity. Per-block encounter ids come from the block
        /// type's "encounterIds" attribute when it is a JSON array, and are null otherwise. Returns
        /// null when there is no position or block code.
        /// </summary>
        private static AltarInfo CreateAltarInfo(BlockEntityEncounterControl be)
        {
            if (be?.Pos == null || be.Block?.Code == null) return null;
            string[] encounterIds = null;
            JsonObject attr = be.Block.Attributes?["encounterIds"];
            if (attr != null && attr.Exists && attr.IsArray()) encounterIds = attr.AsArray<string>();
            return new AltarInfo(be.Pos, be.Block.Code, be.EncounterId, encounterIds);
        }

        /// <summary>
        /// Returns the nearest indexed control block in the given dimension that matches the predicate.
        /// Stale entries found along the way are pruned from the index.
        /// </summary>
        public static AltarInfo FindNearestControlBlock(Vec3d position, int dimension, Func<AltarInfo, bool> predicate)
        {
            // Distances are compared squared from the block centre, since the ordering matches the
            // true distance. With a block at (10,64,10) and a position of (10.5,64.5,13.5), dx=0,
            // dy=0, dz=-3, giving 9. Ties keep whichever entry the dictionary yields first.
            if (position == null) return null;

            AltarInfo best = null;
            double bestDist = double.MaxValue;

            List<BlockPos> stale = null;
            lock (syncRoot)
            {
                foreach (AltarInfo info in altarIndex.Values)
                {
                    if (info?.Pos == null) continue;
                    if (info.Dimension != dimension) continue;
                    // The predicate is checked before staleness, so only entries that pass it can
                    // be pruned, and it runs while the lock is held.
                    if (predicate != null && !predicate(info)) continue;
                    // Stale positions are collected rather than removed here, because changing a
                    // Dictionary during foreach throws.
                    if (IsStaleAltar(info)) { (stale ?? (stale = new List<BlockPos>())).Add(info.Pos); continue; }

                    double dx = (info.Pos.X + 0.5) - position.X;
                    double dy = (info.Pos.Y + 0.5) - position.Y;
                    double dz = (info.Pos.Z + 0.5) - position.Z;
                    double dist = dx * dx + dy * dy + dz * dz;
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = info;
                    }
                }
                if (stale != null)
                {
                    // Pruning changes the index, so it is marked for the next save.
                    foreach (BlockPos p in stale) altarIndex.Remove(p);
                    altarIndexDirty = true;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns a snapshot of every server-side control block the guard currently tracks.
        /// </summary>
        public static List<BlockEntityEncounterControl> GetControlBlocksSnapshot()
        {
            // Returns a copy so callers can iterate without holding the lock; only server-side
            // entries with a position are included.
            lock (syncRoot)
            {
                List<BlockEntityEncounterControl> snap = new List<BlockEntityEncounterControl>(blocks.Count);
                foreach (BlockEntityEncounterControl be in blocks)
                {
                    if (be?.Api?.IsServer() == true && be.Pos != null) snap.Add(be);
                }
                return snap;
            }
        }

        #endregion

        #region Region-aware queries

        /// <summary>
        /// True when any server-side region with PvP disabled contains the position, using the
        /// mode's zone radius when no claim contains it.
        /// </summary>
        public static bool IsPvPDisabledNear(EntityPos pos)
        {
            return IsInsideAnyRegion(pos,
                mode => mode?.EffectivePvPDisabled == true,
                mode => mode.EffectiveZoneRadius);
        }

        /// <summary>
        /// Same region test as above, gated by the mode's no-damage flag.
        /// </summary>
        public static bool IsDamageBlockedNear(EntityPos pos)
        {
            return IsInsideAnyRegion(pos,
                mode => mode?.EffectiveNoDamage == true,
                mode => mode.EffectiveZoneRadius);
        }

        /// <summary>
        /// Same region test, gated by temporal suppression; the tick below uses it for the blocker
        /// attribute.
        /// </summary>
        public static bool IsTemporalStabilitySuppressedNear(EntityPos pos)
        {
            return IsInsideAnyRegion(pos,
                mode => mode?.EffectiveTemporalStabilitySuppressed == true,
                mode => mode.EffectiveZoneRadius);
        }

        /// <summary>
        /// Returns the highest warmth bonus active at this position, or 0 if none.
        /// </summary>
        public static float GetWarmthBonusNear(EntityPos pos)
        {
            // Takes the maximum bonus over all containing regions. For example, regions with
            // bonuses 2 and 5 that both contain the position yield 5.
            if (pos == null) return 0f;

            float best = 0f;
            lock (syncRoot)
            {
                foreach (BlockEntityEncounterControl be in blocks)
                {
                    if (be?.Api?.IsServer() != true || be.Pos == null) continue;
                    IEncounterMode mode = be.Mode;
                    float bonus = mode?.EffectiveWarmthBonus ?? 0f;
                    if (bonus <= 0f) continue;
                    if (be.Pos.dimension != pos.Dimension) continue;
                    // The region test runs only when the bonus would raise the current best, which
                    // skips claim lookups that cannot change the result.
                    if (bonus > best && IsInRegion(be, pos.XYZ, mode.EffectiveZoneRadius)) best = bonus;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns true when <paramref name="position"/> lies inside, or within <paramref name="margin"/> of,
        /// any registered encounter region.
        /// </summary>
        public static bool IsNearAnyRegion(Vec3d position, int dimension, float margin)
        {
            // The empty-set shortcut skips the lock; a negative margin is treated as 0.
            if (position == null || blocks.Count == 0) return false;
            margin = Math.Max(0f, margin);

            lock (syncRoot)
            {
                foreach (BlockEntityEncounterControl be in blocks)
                {
                    if (be?.Api?.IsServer() != true || be.Pos == null) continue;
                    if (be.Pos.dimension != dimension) continue;
                    IEncounterMode mode = be.Mode;
                    if (mode == null) continue;

                    // A claim-based mode first tests the claim boxes widened by the margin; if
                    // that fails, it still falls through to the radius test below.
                    if (mode.UseLandClaimRegion && IsNearClaim(be, position, margin)) return true;

                    float radius = mode.EffectiveZoneRadius;
                    // The margin widens the sphere: a radius of 8 with a margin of 4 accepts
                    // points up to 12 blocks from the block centre. A radius of 0 or less disables
                    // this test.
                    if (radius > 0f && IsInRegion(be, position, radius + margin)) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tests the point against each area of the claims found at the control block's position,
        /// widened by the margin on every side. Minimum bounds are inclusive and maximum bounds
        /// exclusive; for example, an area with MinX 100 and MaxX 110 and a margin of 2 accepts X
        /// in [98, 112). Lookup errors are logged and give false.
        /// </summary>
        private static bool IsNearClaim(BlockEntityEncounterControl be, Vec3d p, float margin)
        {
            try
            {
                LandClaim[] claims = be.Api?.World?.Claims?.Get(be.Pos);
                if (claims == null) return false;

                foreach (LandClaim claim in claims)
                {
                    if (claim?.Areas == null) continue;
                    foreach (Cuboidi area in claim.Areas)
                    {
                        if (p.X >= area.MinX - margin && p.X < area.MaxX + margin &&
                            p.Y >= area.MinY - margin && p.Y < area.MaxY + margin &&
                            p.Z >= area.MinZ - margin && p.Z < area.MaxZ + margin)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[EncounterRegionGuard] Failed to query land claim at {0}: {1}", be.Pos, ex);
            }

            return false;
        }

        /// <summary>
        /// Shared loop for the flag-based queries. It returns true at the first server-side region
        /// whose mode passes the predicate, shares the dimension and contains the position.
        /// </summary>
        private static bool IsInsideAnyRegion(EntityPos pos, Func<IEncounterMode, bool> predicate, Func<IEncounterMode, float> fallbackRadius)
        {
            if (pos == null) return false;

            lock (syncRoot)
            {
                foreach (BlockEntityEncounterControl be in blocks)
                {
                    // Only server-side block entities count.
                    if (be?.Api?.IsServer() != true || be.Pos == null) continue;
                    IEncounterMode mode = be.Mode;
                    if (mode == null || !predicate(mode)) continue;
                    if (be.Pos.dimension != pos.Dimension) continue;
                    if (IsInRegion(be, pos.XYZ, fallbackRadius(mode))) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Claim containment is tried first when the mode asks for it. If no claim at the block
        /// contains the position, or the lookup fails, the sphere test still applies. A radius of 0
        /// or less therefore means claim-only.
        /// </summary>
        private static bool IsInRegion(BlockEntityEncounterControl be, Vec3d position, float fallbackRadius)
        {
            if (be?.Pos == null || position == null) return false;

            IEncounterMode mode = be.Mode;

            if (mode?.UseLandClaimRegion == true)
            {
                try
                {
                    LandClaim[] claims = be.Api?.World?.Claims?.Get(be.Pos);
                    if (claims != null && claims.Length > 0)
                    {
                        foreach (LandClaim claim in claims)
                        {
                            if (claim?.PositionInside(position) == true) return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[EncounterRegionGuard] Failed to query land claim at {0}: {1}", be.Pos, ex);
                }
            }

            if (fallbackRadius <= 0f) return false;

            double dx = (be.Pos.X + 0.5) - position.X;
            double dy = (be.Pos.Y + 0.5) - position.Y;
            double dz = (be.Pos.Z + 0.5) - position.Z;
            double distSq = dx * dx + dy * dy + dz * dz;
            // The boundary is inclusive: with a block at (0,64,0), radius 5 and position
            // (3.5,64.5,4.5), dx=-3, dy=0, dz=-4, so distSq is 25 <= 25 and the result is true.
            return distSq <= fallbackRadius * fallbackRadius;
        }

        #endregion

        #region Server-side access guard

        /// <summary>
        /// Changes only one case: a Use access denied by a land claim on a control block. It
        /// returns Granted unless the encounter definition explicitly sets
        /// allowInteractionInAnyLand to false; a missing definition also grants. Every other case
        /// returns the incoming response unchanged.
        /// </summary>
        private EnumWorldAccessResponse OnTestBlockAccess(IPlayer player, BlockSelection blockSel, EnumBlockAccessFlags accessType, ref string claimant, EnumWorldAccessResponse response)
        {
            // Only a land-claim denial is overridden.
            if (response != EnumWorldAccessResponse.LandClaimed)         return response;
            if (accessType != EnumBlockAccessFlags.Use)                  return response;
            if (blockSel == null)                                        return response;
            if (sapi?.World?.BlockAccessor == null)                      return response;

            // Control blocks stay usable on claimed land unless the encounter forbids it.
            var control = sapi.World.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityEncounterControl;
            // Blocks other than encounter controls keep the claim denial.
            if (control == null) return response;

            EncounterDefinition def = control.GetEncounterDefinition();
            return def?.allowInteractionInAnyLand != false
                ? EnumWorldAccessResponse.Granted
                : response;
        }

        /// <summary>
        /// Returning false cancels the spawn; the first containing region with a positive
        /// spawn-block radius decides. If an exception occurs, it is logged and the spawn is
        /// allowed.
        /// </summary>
        private bool OnTrySpawnEntity(IBlockAccessor blockAccessor, ref EntityProperties properties, Vec3d position, long herdId)
        {
            // No registered regions → nothing to gate, skip the lock.
            if (blocks.Count == 0) return true;

            try
            {
                lock (syncRoot)
                {
                    foreach (BlockEntityEncounterControl be in blocks)
                    {
                        if (be?.Api?.IsServer() != true || be.Pos == null) continue;
                        IEncounterMode mode = be.Mode;

                        float spawnRadius = mode?.EffectiveSpawnBlockRadius ?? 0f;
                        if (spawnRadius <= 0f) continue;
                        // A tracked entity counts only if the accessor used for this spawn returns
                        // that same instance at its position.
                        if (blockAccessor?.GetBlockEntity(be.Pos) != be) continue;
                        // The spawn-block radius is passed as the fallback radius, so claim-based
                        // modes also block spawns anywhere inside their claim.
                        if (!IsInRegion(be, position, spawnRadius)) continue;

                        QuestLog.Debug("encounter/combat", "[EncounterRegionGuard] Blocked default spawn of '{0}' at {1} inside encounter region at {2}.", properties?.Code, position, be.Pos);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[EncounterRegionGuard] OnTrySpawnEntity failed: {0}", ex);
            }

            return true;
        }

        #endregion

        #region Temporal tick (every 500 ms)

        /// <summary>
        /// For each online player, recomputes both values and writes a watched attribute only when
        /// it changed; MarkPathDirty queues that path for sync to clients. An exception ends the
        /// pass for the remaining players until the next tick.
        /// </summary>
        private void OnTemporalTick(float dt)
        {
            try
            {
                IReadOnlyList<IServerPlayer> players = QuestOnlinePlayers.All;

                foreach (IServerPlayer sp in players)
                {
                    EntityPlayer ent = sp?.Entity;
                    if (ent?.Pos == null) continue;

                    // Each query takes the lock separately, so the two results for one player may
                    // reflect different states of the live set.
                    bool inTemporalRegion = IsTemporalStabilitySuppressedNear(ent.Pos);
                    SyncedTreeAttribute watched = ent.WatchedAttributes;
                    if (watched == null) continue;

                    bool current = watched.GetBool(TemporalBlockerKey, false);
                    if (current != inTemporalRegion)
                    {
                        watched.SetBool(TemporalBlockerKey, inTemporalRegion);
                        watched.MarkPathDirty(TemporalBlockerKey);
                    }

                    // Warmth: sync the strongest nearby warmth bonus to this player.
                    float warmth = GetWarmthBonusNear(ent.Pos);
                    float curWarmth = watched.GetFloat(WarmthKey, 0f);
                    // The 0.001 tolerance avoids resending a float that has not meaningfully
                    // changed.
                    if (Math.Abs(curWarmth - warmth) > 0.001f)
                    {
                        watched.SetFloat(WarmthKey, warmth);
                        watched.MarkPathDirty(WarmthKey);
                    }
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[EncounterRegionGuard] OnTemporalTick failed: {0}", ex);
            }
        }

        #endregion
    }
}
