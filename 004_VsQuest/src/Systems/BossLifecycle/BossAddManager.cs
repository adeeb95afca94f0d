/*
 * Manages the minions that spawn around a boss during a fight. Phase changes pick the add group
 * for the new phase and spawn it, either right away or after a delay. Each spawned add's entity id
 * is tracked in one set, and that set drives the death callbacks, the wave respawns and every
 * despawn path. Reset clears the state before a fresh fight. Dispose cancels any pending delayed
 * spawn, removes the adds and drops event subscribers, and every public entry point then does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Common;
using ArcanumLib.Data;
using ArcanumLib.Geometry;
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Systems.BossLifecycle
{
    /// <summary>
    /// Handles add (minion) spawning, tracking, and despawning for boss fights.
    /// </summary>
    public class BossAddManager : IDisposable
    {
        private readonly ICoreServerAPI sapi;
        private readonly BossAddConfig config;
        private readonly string bossKey;
        private readonly Random rng = new Random();

        /// <summary>
        /// Holds the ids of the adds spawned by this manager that have not yet died or been
        /// despawned. LivingAddCount and the all-dead check read from it.
        /// </summary>
        private readonly HashSet<long> livingAddEntityIds = new HashSet<long>();

        /// <summary>
        /// A value of -1 means no phase has started yet. OnPhaseChanged uses this to skip
        /// despawning before the first phase.
        /// </summary>
        private int currentPhase = -1;
        /// <summary>
        /// Counts the waves respawned within the current phase. It is reset on every phase change
        /// and on Reset, and CanRespawnWave compares it against maxRespawnWaves.
        /// </summary>
        private int respawnWaveCount = 0;
        private bool disposed;
        private BossEntityFinder bossFinder;

        // Events
        public event Action<string, long, int> OnAddDied;           // bossKey, addEntityId, remainingCount
        public event Action<string, int> OnAllAddsDied;             // bossKey, phaseIndex
        public event Action<string, int, int> OnAddsSpawned;        // bossKey, phaseIndex, count

        public int LivingAddCount => livingAddEntityIds.Count;
        public bool HasLivingAdds => livingAddEntityIds.Count > 0;

        public BossAddManager(ICoreServerAPI sapi, BossAddConfig config, string bossKey)
        {
            this.sapi = sapi;
            this.config = config;
            this.bossKey = bossKey;
        }

        /// <summary>
        /// Called when the boss phase changes. Handles despawn/respawn of adds.
        /// </summary>
        public void OnPhaseChanged(int newPhase, Entity bossEntity)
        {
            // A null boss entity is refused here because every spawn position is computed from the
            // boss's position.
            if (disposed || config == null || bossEntity == null) return;

            // Despawn old adds on phase change if configured
            if (config.despawnOnPhaseChange && currentPhase >= 0)
            {
                DespawnAllAdds();
            }

            // The phase and wave counter are updated even when the new phase has no add group, so
            // later deaths and respawns refer to the new phase.
            currentPhase = newPhase;
            respawnWaveCount = 0;

            // Spawn adds for new phase
            var phaseAdds = config.GetPhaseAdds(newPhase);
            if (phaseAdds == null) return;

            // Apply spawn delay if configured
            if (phaseAdds.spawnDelaySeconds > 0)
            {
                // The delay is converted from seconds to milliseconds. For example, 1.5 seconds
                // becomes 1500 ms.
                int delayMs = (int)(phaseAdds.spawnDelaySeconds * 1000.0);
                // The job key depends only on bossKey, and Dispose cancels a pending spawn using
                // the same key. The callback runs through SpawnGroup, which checks disposed again
                // when it actually fires.
                QuestDeferred.Schedule(
                    "boss-addmanager-spawn-" + bossKey,
                    () => SpawnGroup(phaseAdds, bossEntity),
                    delayMs);
            }
            else
            {
                SpawnGroup(phaseAdds, bossEntity);
            }
        }

        /// <summary>
        /// Called when an entity dies. Returns true if the entity was an add and was removed from tracking.
        /// </summary>
        public bool OnEntityDeath(Entity entity)
        {
            if (disposed || entity == null) return false;
            // Remove doubles as the membership test, so the deaths of unrelated entities return
            // false without raising any events.
            if (!livingAddEntityIds.Remove(entity.EntityId)) return false;

            OnAddDied?.Invoke(bossKey, entity.EntityId, livingAddEntityIds.Count);

            if (livingAddEntityIds.Count == 0)
            {
                OnAllAddsDied?.Invoke(bossKey, currentPhase);

                // Check for wave respawn
                if (config.respawnWhenAllDead && CanRespawnWave())
                {
                    // The counter is increased before spawning. With maxRespawnWaves set to 2, the
                    // waves at counts 0 and 1 are allowed and the third is refused.
                    respawnWaveCount++;
                    var phaseAdds = config.GetPhaseAdds(currentPhase);
                    if (phaseAdds != null)
                    {
                        // No boss entity is held here, so it is looked up again. If the lookup
                        // returns null, SpawnGroup spawns nothing.
                        SpawnGroup(phaseAdds, GetBossEntity());
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Despawn all tracked adds.
        /// </summary>
        public void DespawnAllAdds()
        {
            if (sapi == null) return;

            // Iterating over a ToList snapshot keeps the loop independent of the set. Ids whose
            // entity is missing or already dead are simply dropped by the Clear below.
            foreach (var id in livingAddEntityIds.ToList())
            {
                var entity = sapi.World.GetEntityById(id);
                if (entity != null && entity.Alive)
                {
                    try
                    {
                        sapi.World.DespawnEntity(entity, new EntityDespawnData { Reason = EnumDespawnReason.Removed });
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged for one add only, and the loop carries on despawning
                        // the rest.
                        QuestLog.Warning("bosses/boss-combat", "[BossAddManager] Failed to despawn add entityId={0} for bossKey={1}: {2}", id, bossKey, ex);
                    }
                }
            }
            livingAddEntityIds.Clear();
        }

        /// <summary>
        /// Called when the boss fight ends (win or reset).
        /// </summary>
        public void OnBossDeath()
        {
            if (config?.despawnOnBossDeath ?? false)
            {
                DespawnAllAdds();
            }
        }

        /// <summary>
        /// Check if a wave respawn is allowed.
        /// </summary>
        public bool CanRespawnWave()
        {
            if (!config.respawnWhenAllDead) return false;
            // A value of zero or less means there is no cap on waves.
            if (config.maxRespawnWaves <= 0) return true; // unlimited
            return respawnWaveCount < config.maxRespawnWaves;
        }

        /// <summary>
        /// Reset manager state for fresh fight.
        /// </summary>
        public void Reset()
        {
            // Tracked adds are removed from the world before the phase and wave counters return to
            // their starting values.
            DespawnAllAdds();
            currentPhase = -1;
            respawnWaveCount = 0;
        }

        public void Dispose()
        {
            if (disposed) return;
            // The flag is set first, so every guarded method becomes a no-op for the rest of
            // teardown.
            disposed = true;
            QuestDeferred.Cancel("boss-addmanager-spawn-" + bossKey);
            DespawnAllAdds();
            // Clearing the events releases subscribers and stops any further notifications.
            OnAddDied = null;
            OnAllAddsDied = null;
            OnAddsSpawned = null;
        }

        // --- Private spawning logic ---

        private void SpawnGroup(BossAddGroup group, Entity bossEntity)
        {
            // A missing sapi, group, add list or boss returns early, and so does a boss without a
            // position.
            if (disposed || sapi == null || group?.adds == null || bossEntity == null) return;

            int spawnedCount = 0;
            var bossPos = bossEntity.Pos?.XYZ;
            int dim = bossEntity.Pos?.Dimension ?? 0;

            if (bossPos == null) return;

            foreach (var entry in group.adds)
            {
                if (entry == null || !entry.IsValid()) continue;

                // Each copy gets its own random position. Only spawns that succeed are tracked and
                // counted.
                for (int i = 0; i < entry.count; i++)
                {
                    var spawnPos = ComputeSpawnPosition(bossPos, entry.spawnRadius);
                    var spawned = SpawnAdd(entry, spawnPos, dim);

                    if (spawned != null)
                    {
                        livingAddEntityIds.Add(spawned.EntityId);
                        spawnedCount++;
                    }
                }
            }

            // The sound and the OnAddsSpawned event fire only when at least one add appeared. The
            // event reports currentPhase as it stands when the spawn runs.
            if (spawnedCount > 0)
            {
                PlaySpawnSound(group, bossPos);
                OnAddsSpawned?.Invoke(bossKey, currentPhase, spawnedCount);
            }
        }

        private Vec3d ComputeSpawnPosition(Vec3d bossPos, float radius)
        {
            // Use geometry utility for random position within the radius
            return PositionUtils.GetRandomHorizontalOffset(bossPos, 0, radius, rng);
        }

        private Entity SpawnAdd(BossAddEntry entry, Vec3d pos, int dim)
        {
            try
            {
                var entityType = sapi.World.GetEntityType(new AssetLocation(entry.entityCode));
                if (entityType == null)
                {
                    QuestLog.Warning("bosses/boss-combat", "[BossAddManager] Add entity type not found: {0} for bossKey={1}", entry.entityCode, bossKey);
                    return null;
                }

                var entity = sapi.World.ClassRegistry.CreateEntity(entityType);
                if (entity == null) return null;

                // The dimension is encoded into Y by adding dim × 32768. For example, dimension 2
                // at Y 110 becomes 65646.
                entity.Pos.SetPosWithDimension(new Vec3d(pos.X, pos.Y + dim * 32768.0, pos.Z));
                // ServerPos is copied from Pos before SpawnEntity so that both positions start out
                // the same.
                entity.ServerPos.SetFrom(entity.Pos);

                sapi.World.SpawnEntity(entity);

                // Apply health and damage multipliers if configured
                if (entry.healthMult != 1f)
                {
                    entity.ScaleHealth(entry.healthMult);
                }
                if (entry.damageMult != 1f)
                {
                    entity.SetAndMarkDirty("brinevan:encounter:damageMult", entry.damageMult);
                }

                return entity;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("bosses/boss-combat", "[BossAddManager] Failed to spawn add '{0}' for bossKey={1}: {2}", entry.entityCode, bossKey, ex);
                return null;
            }
        }

        private void PlaySpawnSound(BossAddGroup group, Vec3d pos)
        {
            if (string.IsNullOrWhiteSpace(group.spawnSound)) return;
            try
            {
                // The sound plays one block above the boss position, and no player is passed in.
                sapi.World.PlaySoundAt(new AssetLocation(group.spawnSound), pos.X, pos.Y + 1, pos.Z, (IPlayer)null, true, 32f, 1f);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("bosses/boss-combat", "[BossAddManager] Failed to play spawn sound for bossKey={0}: {1}", bossKey, ex);
            }
        }

        private Entity GetBossEntity()
        {
            // The finder is created lazily on first use and then reused for later wave respawns.
            if (bossFinder == null) bossFinder = new BossEntityFinder(sapi, bossKey);
            return bossFinder.Find();
        }
    }
}
