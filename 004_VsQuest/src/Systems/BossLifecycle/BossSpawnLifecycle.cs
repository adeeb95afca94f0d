/*
 * Manages boss entities by key on the server. It spawns them at configured points when a player is
 * close, despawns them, and passes spawn, damage, death and rebirth events to a
 * BossCombatStateMachine for each key. A soft reset needs both the state machine's timeout and a
 * per-key anti-spam interval before the boss is despawned. Timed phases (soft reset, relocate,
 * dead cooldown) are queued with QuestDeferred under a name made from the purpose and the key;
 * their in-game hours are converted to real milliseconds, and the names are tracked in a set so
 * they can be cancelled per boss or all at once. Spawn and despawn results are published through
 * events.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest.Systems.BossLifecycle
{
    public class BossSpawnLifecycle
    {
        /// <summary>
        /// Each prefix is combined with the boss key to name a deferred task, so every phase of
        /// every boss has a distinct task name.
        /// </summary>
        private const string PURPOSE_SOFT_RESET = "bosslifecycle-softreset";
        private const string PURPOSE_RELOCATE = "bosslifecycle-relocate";
        private const string PURPOSE_DEAD_COOLDOWN = "bosslifecycle-deadcooldown";

        private readonly ICoreServerAPI sapi;

        /// <summary>
        /// One state machine per boss key, matched ignoring case and created on first use by any
        /// Record, lookup or spawn call.
        /// </summary>
        private readonly Dictionary<string, BossCombatStateMachine> stateMachines =
            new Dictionary<string, BossCombatStateMachine>(StringComparer.OrdinalIgnoreCase);

        private readonly IBossEntityTracker entityTracker;

        public ICoreServerAPI Api => sapi;
        public IBossEntityTracker EntityTracker => entityTracker;
        public event Action<string, Entity, IBossSpawnConfig> OnBossSpawned;
        public event Action<string, EntityDespawnData> OnBossDespawned;

        public BossSpawnLifecycle(ICoreServerAPI sapi, IBossEntityTracker entityTracker)
        {
            this.sapi = sapi;
            this.entityTracker = entityTracker;
        }

        public bool TrySpawnIfPlayerNearby(IBossSpawnConfig cfg, int pointIndex, out Entity spawnedEntity)
        {
            return TrySpawnIfPlayerNearby(cfg, pointIndex, null, out spawnedEntity);
        }

        public bool TrySpawnIfPlayerNearby(IBossSpawnConfig cfg, int pointIndex, Action<Entity> configure, out Entity spawnedEntity)
        {
            spawnedEntity = null;
            if (cfg == null || !cfg.IsValid) return false;
            // Fails when the config has no spawn point for this index; otherwise pt and dim hold
            // the point and dimension to use.
            if (!cfg.TryGetSpawnPoint(pointIndex, out var pt, out var dim)) return false;

            // The activation range is a straight-line distance within the boss's dimension,
            // checked before any entity is created.
            if (!AnyPlayerNear(pt.X, pt.Y, pt.Z, dim, cfg.ActivationRange)) return false;

            spawnedEntity = SpawnBoss(cfg, pt, dim, configure);
            return spawnedEntity != null;
        }

        public Entity SpawnBoss(IBossSpawnConfig cfg, Vec3d point, int dim)
        {
            return SpawnBoss(cfg, point, dim, null);
        }

        public Entity SpawnBoss(IBossSpawnConfig cfg, Vec3d point, int dim, Action<Entity> configure)
        {
            if (cfg == null || !cfg.IsValid || point == null) return null;

            // Don't spawn if a live instance is already tracked
            var existing = entityTracker?.GetTrackedEntity(cfg.BossKey);
            // A live tracked entity already in the world blocks a duplicate spawn.
            if (existing != null && existing.Alive)
            {
                QuestLog.Warning("bosses/boss-combat", "[BossSpawnLifecycle] Spawn blocked: '{0}' already alive (entityId={1})", cfg.BossKey, existing.EntityId);
                return null;
            }

            // The tracker can still report a position for a boss whose entity is not loaded; that
            // also blocks spawning, so a second copy is not made.
            if (entityTracker?.TryGetTrackedBossPosition(cfg.BossKey, 0, out _) == true)
            {
                QuestLog.Warning("bosses/boss-combat", "[BossSpawnLifecycle] Spawn blocked: '{0}' alive but in unloaded chunk", cfg.BossKey);
                return null;
            }

            try
            {
                var type = sapi.World.GetEntityType(new AssetLocation(cfg.EntityCode));
                if (type == null)
                {
                    QuestLog.Warning("bosses/boss-combat", "[BossSpawnLifecycle] Entity type not found: {0}", cfg.EntityCode);
                    return null;
                }

                var entity = sapi.World.ClassRegistry.CreateEntity(type);
                if (entity == null) return null;

                // The dimension is folded into Y: dimension 1 at Y 100 gives 32868.
                entity.Pos.SetPosWithDimension(new Vec3d(point.X, point.Y + dim * 32768.0, point.Z));
                // ServerPos is copied from Pos before spawning, so both positions agree when the
                // entity enters the world.
                entity.ServerPos.SetFrom(entity.Pos);

                // The caller's configure hook runs after positioning and before the entity is
                // added to the world.
                configure?.Invoke(entity);

                sapi.World.SpawnEntity(entity);

                var sm = GetOrCreateStateMachine(cfg.BossKey);
                // A missing or non-positive idle time falls back to 1 in-game hour for the
                // out-of-combat threshold.
                double threshold = cfg.SoftResetIdleHours > 0 ? cfg.SoftResetIdleHours : 1.0;
                sm.SetOutOfCombatThreshold(threshold);
                // The state machine starts only after SpawnEntity returns; an exception skips it
                // and the event, and null is returned.
                sm.OnSpawn(sapi.World.Calendar.TotalHours);

                OnBossSpawned?.Invoke(cfg.BossKey, entity, cfg);
                return entity;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("bosses/boss-combat", "[BossSpawnLifecycle] Failed to spawn '{0}': {1}", cfg.BossKey, ex);
                return null;
            }
        }

        public bool DespawnBoss(string bossKey, EntityDespawnData despawnData = null)
        {
            if (string.IsNullOrWhiteSpace(bossKey)) return false;

            var entity = entityTracker?.GetTrackedEntity(bossKey);
            if (entity == null || !entity.Alive) return false;

            // This reason is used when the caller gives none.
            despawnData ??= new EntityDespawnData { Reason = EnumDespawnReason.Removed };

            try
            {
                sapi.World.DespawnEntity(entity, despawnData);

                var sm = GetOrCreateStateMachine(bossKey);
                // The state machine is updated only after the world call, and not at all if that
                // call throws.
                sm.OnDespawn();

                OnBossDespawned?.Invoke(bossKey, despawnData);
                return true;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("bosses/boss-combat", "[BossSpawnLifecycle] Failed to despawn '{0}': {1}", bossKey, ex);
                return false;
            }
        }

        public void RecordDamage(string bossKey, double damageTimeHours)
        {
            if (string.IsNullOrWhiteSpace(bossKey)) return;
            // This creates the boss's state machine if this is the first event for the key.
            var sm = GetOrCreateStateMachine(bossKey);
            sm.OnDamageReceived(damageTimeHours);
        }

        public void RecordDeath(string bossKey)
        {
            if (string.IsNullOrWhiteSpace(bossKey)) return;
            var sm = GetOrCreateStateMachine(bossKey);
            sm.OnDeath();
        }

        public void RecordRebirthComplete(string bossKey, double nowHours)
        {
            if (string.IsNullOrWhiteSpace(bossKey)) return;
            var sm = GetOrCreateStateMachine(bossKey);
            sm.OnRebirthComplete(nowHours);
        }

        public BossCombatStateMachine GetStateMachine(string bossKey)
        {
            // Never null for a nonblank key, because a missing machine is created.
            return GetOrCreateStateMachine(bossKey);
        }

        // ─── Deferred phase queueing (QuestDeferred owns timing) ────────────

        public void ScheduleSoftReset(string bossKey, double atHours, Action<string> callback)
            => Schedule(PURPOSE_SOFT_RESET, bossKey, atHours, callback);

        public void ScheduleRelocate(string bossKey, double atHours, Action<string> callback)
            => Schedule(PURPOSE_RELOCATE, bossKey, atHours, callback);

        public void ScheduleDeadCooldown(string bossKey, double atHours, Action<string> callback)
            => Schedule(PURPOSE_DEAD_COOLDOWN, bossKey, atHours, callback);

        /// <summary>Cancel every queued phase for <paramref name="bossKey"/>.</summary>
        public void CancelAll(string bossKey)
        {
            if (string.IsNullOrWhiteSpace(bossKey)) return;
            Cancel(PURPOSE_SOFT_RESET, bossKey);
            Cancel(PURPOSE_RELOCATE, bossKey);
            Cancel(PURPOSE_DEAD_COOLDOWN, bossKey);
        }

        /// <summary>Cancel only the dead-cooldown phase.</summary>
        public void CancelDeadCooldown(string bossKey) => Cancel(PURPOSE_DEAD_COOLDOWN, bossKey);

        /// <summary>Cancel every queued phase for every boss.</summary>
        public void CancelAll()
        {
            // Cancels every tracked task and also drops all state machines, so the next use of any
            // key starts a fresh machine.
            foreach (var qkey in _activeKeys) QuestDeferred.Cancel(qkey);
            _activeKeys.Clear();
            stateMachines.Clear();
        }

        /// <summary>
        /// Checks the state machine for a soft-reset timeout.
        /// Despawns the entity if it should be removed. Returns true if despawned.
        /// </summary>
        public bool TryProcessSoftReset(IBossSpawnConfig cfg, double nowHours, double antiSpamHours)
        {
            if (cfg == null || !cfg.IsValid) return false;

            var entity = entityTracker?.GetTrackedEntity(cfg.BossKey);
            if (entity == null || !entity.Alive)
            {
                return false;
            }

            var sm = GetOrCreateStateMachine(cfg.BossKey);
            // A fresh timeout reported by the state machine and a machine already in OutOfCombat
            // both count.
            bool timedOut = sm.OnCombatTimeout(nowHours) || sm.CurrentState == BossCombatState.OutOfCombat;

            if (!timedOut) return false;

            double lastReset = GetLastSoftResetTime(cfg.BossKey);
            // Example: antiSpamHours 2, last reset at 10, now 11.5: only 1.5 hours have passed, so
            // nothing happens; a stored 0 means there was no earlier reset.
            if (lastReset > 0 && (nowHours - lastReset) < antiSpamHours)
                return false;

            // The time is recorded before the despawn, so it counts even if DespawnBoss returns
            // false.
            SetLastSoftResetTime(cfg.BossKey, nowHours);
            DespawnBoss(cfg.BossKey);
            return true;
        }

        private BossCombatStateMachine GetOrCreateStateMachine(string bossKey)
        {
            // Blank keys get no machine, so callers receive null.
            if (string.IsNullOrWhiteSpace(bossKey)) return null;
            if (!stateMachines.TryGetValue(bossKey, out var sm))
            {
                sm = new BossCombatStateMachine();
                stateMachines[bossKey] = sm;
            }
            return sm;
        }

        /// <summary>
        /// In-game hour of the last soft reset for each boss, used only for the anti-spam check.
        /// </summary>
        private readonly Dictionary<string, double> _lastSoftResetTimes =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        private double GetLastSoftResetTime(string bossKey)
        {
            return _lastSoftResetTimes.TryGetValue(bossKey, out var t) ? t : 0;
        }

        private void SetLastSoftResetTime(string bossKey, double time)
        {
            _lastSoftResetTimes[bossKey] = time;
        }

        /// <summary>
        /// Names of deferred tasks scheduled here that have neither run nor been cancelled; this
        /// set lets CancelAll() reach every boss.
        /// </summary>
        private readonly HashSet<string> _activeKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private void Schedule(string purpose, string bossKey, double atHours, Action<string> callback)
        {
            if (sapi == null || string.IsNullOrWhiteSpace(bossKey)) return;

            var qkey = purpose + "-" + bossKey;
            _activeKeys.Add(qkey);

            // Converts the in-game total-hours delta to real milliseconds using the calendar's
            // speed of time; the value is capped to the int range.
            double delta = atHours - sapi.World.Calendar.TotalHours;
            double gameSecondsPerRealSecond = sapi.World.Calendar.SpeedOfTime * sapi.World.Calendar.CalendarSpeedMul;
            // Example: 1 in-game hour at 60 game seconds per real second gives 3600 × 1000 / 60 =
            // 60000 ms.
            double ms = delta * 3600.0 * 1000.0 / gameSecondsPerRealSecond;
            // A due time that has already passed gives 0, so the task runs without delay.
            int delayMs = ms >= int.MaxValue ? int.MaxValue : (ms > 0 ? (int)ms : 0);
            if (delayMs < 0) delayMs = 0;

            QuestDeferred.Schedule(
                qkey,
                new Action(() => {
                    // The task removes its own name before calling back, so the callback can
                    // schedule the same phase again and keep it tracked.
                    _activeKeys.Remove(qkey);
                    callback?.Invoke(bossKey);
                }),
                delayMs);
        }

        private void Cancel(string purpose, string bossKey)
        {
            var qkey = purpose + "-" + bossKey;
            _activeKeys.Remove(qkey);
            QuestDeferred.Cancel(qkey);
        }

        private bool AnyPlayerNear(double x, double y, double z, int dim, float range)
        {
            if (sapi == null) return false;

            var onlinePlayerCache = ArcanumServices.Get<OnlinePlayerCache>();
            // Uses the shared online-player cache when it is registered, otherwise the world's
            // list of online players.
            var players = onlinePlayerCache != null ? onlinePlayerCache.All : sapi.World.AllOnlinePlayers;
            // Distances are compared squared so no square root is needed; a range of 30 gives 900.
            double rangeSq = range * range;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p?.Entity?.Pos == null) continue;

                var pos = p.Entity.Pos;
                // Players in other dimensions are ignored, even if their coordinates are close.
                if (pos.Dimension != dim) continue;

                double dx = pos.X - x;
                double dy = pos.Y - y;
                double dz = pos.Z - z;
                double distSq = dx * dx + dy * dy + dz * dz;

                if (distSq <= rangeSq)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
