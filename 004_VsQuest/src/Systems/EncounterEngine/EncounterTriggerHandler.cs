/*
 * Runs block-observer encounter triggers on the server. Trigger first asks CanTrigger whether a
 * one-shot flag or a cooldown blocks the trigger. It then dispatches on the action string to one
 * of three paths: spawning one wave from a registered encounter, spawning an ad hoc mob group, or
 * handing a full encounter start to the runner system. Only a successful action records cooldown
 * or one-shot state and publishes an activation event. That state lives in two case-insensitive
 * collections keyed by trigger id; it is read from the save game when the handler is built and
 * written on each world save until Dispose unhooks it. All spawns share one position generator and
 * use either the boss lifecycle or a direct entity spawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Common;
using ArcanumLib.Data;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using HarmonyLib;
using Vintagestory.GameContent;

using VsQuest.Services;
using VsQuest.Systems.BossLifecycle;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Handles encounter trigger events (block observers).
    /// Supports three action modes:
    ///   spawnWave      - spawn a specific wave from an encounter
    ///   spawnMobGroup - spawn custom mob group at trigger position
    ///   startEncounter - start a full boss encounter
    /// </summary>
    public class EncounterTriggerHandler
    {
        /// <summary>
        /// Save-game key under which TriggerSaveData is stored; changing it leaves trigger state
        /// saved under the old key unread.
        /// </summary>
        private const string SaveKey = "encounterengine.triggers";

        /// <summary>
        /// Persisted form of the trigger state, with cooldowns kept as two parallel arrays matched
        /// by index. The protobuf member numbers are the serialized tags, so renumbering them stops
        /// existing saves from reading back.
        /// </summary>
        [ProtoContract]
        private class TriggerSaveData
        {
            [ProtoMember(1)]
            public string[] oneShotIds;
            [ProtoMember(2)]
            public string[] cooldownIds;
            [ProtoMember(3)]
            public double[] cooldownHours;
        }

        private readonly ICoreServerAPI sapi;
        private readonly BossSpawnLifecycle spawnLifecycle;
        private readonly EncounterRunnerSystem runnerSystem;
        /// <summary>
        /// Shared source for spawn position rolls and boss pool picks.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// Maps a trigger id to the calendar TotalHours value before which it stays blocked;
        /// expired entries are not removed here, only skipped on load once past.
        /// </summary>
        private readonly Dictionary<string, double> cooldownUntil = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids of one-shot triggers that have fired; they stay blocked until Reset or ResetAll.
        /// </summary>
        private readonly HashSet<string> firedOneShot = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public EncounterTriggerHandler(ICoreServerAPI sapi, BossSpawnLifecycle spawnLifecycle, EncounterRunnerSystem runnerSystem)
        {
            this.sapi = sapi;
            this.spawnLifecycle = spawnLifecycle;
            this.runnerSystem = runnerSystem;
            // Without a server API no saved state is loaded and no save hook is registered.
            if (sapi != null)
            {
                LoadState();
                sapi.Event.GameWorldSave += OnWorldSave;
            }
        }

        /// <summary>
        /// Removes the world-save hook, so state changed after this is no longer written out.
        /// </summary>
        public void Dispose()
        {
            if (sapi != null) sapi.Event.GameWorldSave -= OnWorldSave;
        }

        private void LoadState()
        {
            try
            {
                var data = sapi.WorldManager.SaveGame.GetData<TriggerSaveData>(SaveKey, null);
                // With no saved data, the in-memory collections are left as they are.
                if (data == null) return;

                firedOneShot.Clear();
                if (data.oneShotIds != null)
                {
                    foreach (var id in data.oneShotIds)
                        if (!string.IsNullOrWhiteSpace(id)) firedOneShot.Add(id);
                }

                cooldownUntil.Clear();
                if (data.cooldownIds != null && data.cooldownHours != null)
                {
                    // Falls back to hour 0 when the calendar is unavailable, which keeps every
                    // positive saved cooldown.
                    var now = sapi.World?.Calendar?.TotalHours ?? 0;
                    // Stops at the shorter array, so a length mismatch drops the unmatched tail
                    // rather than throwing.
                    for (var i = 0; i < data.cooldownIds.Length && i < data.cooldownHours.Length; i++)
                    {
                        if (string.IsNullOrWhiteSpace(data.cooldownIds[i])) continue;
                        // Only cooldowns still in the future are restored; with the calendar at
                        // 118.5, a saved 120.0 is kept and a saved 100.0 is dropped.
                        if (data.cooldownHours[i] > now)
                            cooldownUntil[data.cooldownIds[i]] = data.cooldownHours[i];
                    }
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/challenges", "[EncounterTriggerHandler] Failed to load trigger state: {0}", ex);
            }
        }

        private void OnWorldSave()
        {
            try
            {
                // Keys and Values of the same unchanged dictionary enumerate in matching order,
                // which lets LoadState pair them by index.
                var data = new TriggerSaveData
                {
                    oneShotIds = firedOneShot.ToArray(),
                    cooldownIds = cooldownUntil.Keys.ToArray(),
                    cooldownHours = cooldownUntil.Values.ToArray()
                };
                sapi.WorldManager.SaveGame.StoreData(SaveKey, data);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/challenges", "[EncounterTriggerHandler] Failed to save trigger state: {0}", ex);
            }
        }

        /// <summary>
        /// Checks three things in order: the definition is valid, a one-shot has not yet fired, and
        /// any stored cooldown end hour has been reached. A trigger with no cooldown entry passes.
        /// </summary>
        public bool CanTrigger(EncounterTriggerDefinition def)
        {
            if (def == null || !def.IsValid()) return false;

            if (def.oneShot && firedOneShot.Contains(def.triggerId)) return false;

            if (cooldownUntil.TryGetValue(def.triggerId, out var nextAvailable))
            {
                var now = sapi.World.Calendar.TotalHours;
                // At exactly the stored hour the trigger is available again; only earlier times
                // block it.
                if (now < nextAvailable) return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the chosen action reports success. A failure leaves cooldown and
        /// one-shot state untouched, so a failed trigger can be retried straight away.
        /// </summary>
        public bool Trigger(EncounterTriggerDefinition def, BlockPos pos, string playerUid)
        {
            if (def == null || !def.IsValid()) return false;
            if (!CanTrigger(def)) return false;

            var success = false;
            // Action matching is case-insensitive, and a null action falls to the default branch.
            switch (def.action?.ToLowerInvariant())
            {
                case "spawnwave":
                    success = DoSpawnWave(def, pos, playerUid);
                    break;
                case "spawnmobgroup":
                    success = DoSpawnMobGroup(def, pos, playerUid);
                    break;
                case "startencounter":
                    success = DoStartEncounter(def, pos, playerUid);
                    break;
                default:
                    QuestLog.Warning("encounter/challenges", "[EncounterTriggerHandler] Unknown action '{0}' for trigger '{1}'.", def.action, def.triggerId);
                    // Unknown actions return before ApplyCooldown, so they never use up a one-shot
                    // or start a cooldown.
                    return false;
            }

            if (success)
            {
                // The cooldown is recorded before the event is published.
                ApplyCooldown(def);
                PublishTriggerEvent(def, pos, playerUid);
            }

            return success;
        }

        /// <summary>
        /// Clears both kinds of blocking for one id in memory only; the cleared state reaches the
        /// save game on the next world save.
        /// </summary>
        public void Reset(string triggerId)
        {
            if (string.IsNullOrWhiteSpace(triggerId)) return;
            cooldownUntil.Remove(triggerId);
            firedOneShot.Remove(triggerId);
        }

        public void ResetAll()
        {
            cooldownUntil.Clear();
            firedOneShot.Clear();
        }

        /// <summary>
        /// Spawns one wave of a non-endless encounter at the trigger block without starting an
        /// encounter run. The wave's regular mobs are scaled by the difficulty's health and damage
        /// multipliers; bosses spawned here do not receive those multipliers.
        /// </summary>
        private bool DoSpawnWave(EncounterTriggerDefinition def, BlockPos pos, string playerUid)
        {
            if (runnerSystem == null) return false;

            var encounterDef = runnerSystem.GetDefinition(def.encounterId);
            if (encounterDef == null)
            {
                QuestLog.Warning("encounter/challenges", "[EncounterTriggerHandler] Encounter '{0}' not found for trigger '{1}'.", def.encounterId, def.triggerId);
                return false;
            }

            if (encounterDef.endlessMode)
            {
                QuestLog.Warning("encounter/challenges", "[EncounterTriggerHandler] Cannot spawn specific wave from endless encounter '{0}'.", def.encounterId);
                return false;
            }

            var difficultyId = def.difficultyId;
            // A blank difficulty id takes the first key the difficulties dictionary enumerates.
            if (string.IsNullOrWhiteSpace(difficultyId))
            {
                foreach (var kvp in encounterDef.difficulties)
                {
                    difficultyId = kvp.Key;
                    break;
                }
            }

            if (!encounterDef.difficulties.TryGetValue(difficultyId, out var difficulty))
            {
                QuestLog.Warning("encounter/challenges", "[EncounterTriggerHandler] Difficulty '{0}' not found in encounter '{1}'.", difficultyId, def.encounterId);
                return false;
            }

            // waveIndex is zero-based and must address an existing wave of the chosen difficulty.
            if (def.waveIndex < 0 || def.waveIndex >= difficulty.waves.Count)
            {
                QuestLog.Warning("encounter/challenges", "[EncounterTriggerHandler] Wave index {0} out of range for encounter '{1}' difficulty '{2}'.", def.waveIndex, def.encounterId, difficultyId);
                return false;
            }

            var wave = difficulty.waves[def.waveIndex];
            // The anchor is the centre of the block's top face; a block at (10, 64, -5) gives
            // (10.5, 65, -4.5).
            var anchorPos = new Vec3d(pos.X + 0.5, pos.Y + 1, pos.Z + 0.5);
            var dim = pos.dimension;

            // Regular mobs spawn before the bosses. The method reports success even if individual
            // spawns fail, since those errors are only logged.
            SpawnMobsFromWave(wave, anchorPos, dim, difficulty.healthMult, difficulty.damageMult);
            SpawnBossFromWave(wave, anchorPos, dim);

            return true;
        }

        /// <summary>
        /// Spawns a mob group defined on the trigger itself, with no encounter lookup and a
        /// multiplier of 1.0, so regular mobs are never scaled.
        /// </summary>
        private bool DoSpawnMobGroup(EncounterTriggerDefinition def, BlockPos pos, string playerUid)
        {
            if (def.mobGroup == null || !def.mobGroup.IsValid()) return false;

            var anchorPos = new Vec3d(pos.X + 0.5, pos.Y + 1, pos.Z + 0.5);
            var dim = pos.dimension;
            // A radius of zero or less falls back to 15 blocks.
            var spawnRadius = def.mobGroup.spawnRadius > 0 ? def.mobGroup.spawnRadius : 15f;

            if (def.mobGroup.mobs != null)
            {
                foreach (var mobEntry in def.mobGroup.mobs)
                {
                    if (mobEntry == null || string.IsNullOrWhiteSpace(mobEntry.entityCode)) continue;
                    // A count of zero or less spawns nothing for that entry.
                    for (var i = 0; i < mobEntry.count; i++)
                    {
                        var spawnPos = ComputeSpawnPos(anchorPos, spawnRadius, mobEntry.spawnPattern);
                        SpawnSingleMob(mobEntry.entityCode, spawnPos, dim, 1.0f, 1.0f);
                    }
                }
            }

            if (def.mobGroup.boss != null && !string.IsNullOrWhiteSpace(def.mobGroup.boss.entityCode))
            {
                // The group boss is placed on the anchor itself rather than on a rolled position.
                SpawnBossDirect(def.mobGroup.boss, anchorPos, dim);
            }

            return true;
        }

        /// <summary>
        /// Hands the encounter start to the runner with every player found within def.radius of the
        /// block. If nobody is found and a uid was given, the triggering player becomes the sole
        /// participant. The runner's result becomes this trigger's success.
        /// </summary>
        private bool DoStartEncounter(EncounterTriggerDefinition def, BlockPos pos, string playerUid)
        {
            if (runnerSystem == null) return false;

            var participantUids = CollectNearbyPlayers(pos, def.radius);
            if (participantUids.Count == 0 && !string.IsNullOrWhiteSpace(playerUid))
            {
                participantUids.Add(playerUid);
            }

            return runnerSystem.StartEncounter(def.encounterId, pos, def.difficultyId, participantUids);
        }

        private void SpawnMobsFromWave(WaveDefinition wave, Vec3d anchor, int dim, float healthMult, float damageMult)
        {
            if (wave.mobs == null) return;

            foreach (var mobEntry in wave.mobs)
            {
                if (mobEntry == null || string.IsNullOrWhiteSpace(mobEntry.entityCode)) continue;
                for (var i = 0; i < mobEntry.count; i++)
                {
                    // Each mob entry uses its own maxDistance as the spawn radius, defaulting to
                    // 15 when that is not positive.
                    var spawnPos = ComputeSpawnPos(anchor, mobEntry.maxDistance > 0 ? mobEntry.maxDistance : 15f, mobEntry.spawnPattern);
                    SpawnSingleMob(mobEntry.entityCode, spawnPos, dim, healthMult, damageMult);
                }
            }
        }

        /// <summary>
        /// The primary boss is the fixed entry, or a random pool member when that entry is missing
        /// or has no entity code. The choice passes through ResolveEntityTag before spawning.
        /// </summary>
        private void SpawnBossFromWave(WaveDefinition wave, Vec3d anchor, int dim)
        {
            WaveBossEntry boss = wave.boss;
            if ((boss == null || string.IsNullOrWhiteSpace(boss.entityCode)) && wave.bossPool != null && wave.bossPool.Count > 0)
            {
                boss = wave.bossPool[rng.Next(wave.bossPool.Count)];
            }
            boss = boss?.ResolveEntityTag(sapi, rng);

            // With no primary boss the method returns here, so a secondary boss is never spawned
            // on its own.
            if (boss == null || string.IsNullOrWhiteSpace(boss.entityCode)) return;

            SpawnBossDirect(boss, anchor, dim);

            // Secondary boss offset from primary
            WaveBossEntry secondary = wave.secondaryBoss;
            if ((secondary == null || string.IsNullOrWhiteSpace(secondary.entityCode)) && wave.secondaryBossPool != null && wave.secondaryBossPool.Count > 0)
            {
                secondary = wave.secondaryBossPool[rng.Next(wave.secondaryBossPool.Count)];
            }
            secondary = secondary?.ResolveEntityTag(sapi, rng);

            if (secondary != null && !string.IsNullOrWhiteSpace(secondary.entityCode))
            {
                // The secondary boss stands 3 blocks along both X and Z from the anchor; anchor
                // (10.5, 65, -4.5) gives (13.5, 65, -1.5).
                var offsetPos = new Vec3d(anchor.X + 3, anchor.Y, anchor.Z + 3);
                SpawnBossDirect(secondary, offsetPos, dim);
            }
        }

        /// <summary>
        /// Creates, positions and spawns one entity by code. An unknown code or failed creation
        /// returns silently, and exceptions are only logged at debug level, so one bad entry does
        /// not stop the rest of the loop.
        /// </summary>
        private void SpawnSingleMob(string entityCode, Vec3d pos, int dim, float healthMult, float damageMult)
        {
            try
            {
                var entityType = sapi.World.GetEntityType(new AssetLocation(entityCode));
                if (entityType == null) return;

                var entity = sapi.World.ClassRegistry.CreateEntity(entityType);
                if (entity == null) return;

                // The dimension is encoded into Y by adding dim times 32768; dimension 0 leaves Y
                // unchanged, and dimension 2 turns Y 65 into 65601.
                entity.ServerPos.SetPosWithDimension(new Vec3d(pos.X, pos.Y + (dim * 32768d), pos.Z));
                // Copies the server position onto Pos.
                entity.Pos.SetFrom(entity.ServerPos);
                // Multipliers are applied after SpawnEntity, and a multiplier of exactly 1.0 skips
                // the call.
                sapi.World.SpawnEntity(entity);

                if (entity.WatchedAttributes != null)
                {
                    if (healthMult != 1.0f) entity.ScaleHealth(healthMult);
                    if (damageMult != 1.0f) entity.SetAndMarkDirty("brinevan:encounter:damageMult", damageMult);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Debug("encounter/challenges", "[EncounterTriggerHandler] Failed to spawn mob '{0}': {1}", entityCode, ex);
            }
        }

        /// <summary>
        /// Spawns a boss, preferring the boss lifecycle and falling back to a direct entity spawn.
        /// </summary>
        private void SpawnBossDirect(WaveBossEntry bossEntry, Vec3d pos, int dim)
        {
            try
            {
                // Try the boss lifecycle first
                if (spawnLifecycle != null && !string.IsNullOrWhiteSpace(bossEntry.bossKey))
                {
                    // The adapter carries the boss entry, position and dimension to the lifecycle.
                    // A null entity from SpawnBoss falls through to the direct spawn below.
                    var adapter = new EncounterSpawnAdapter(bossEntry, pos, dim, 64f);
                    var entity = spawnLifecycle.SpawnBoss(adapter, pos, dim);
                    if (entity != null) return;
                }

                // Direct spawn fallback
                var entityType = sapi.World.GetEntityType(new AssetLocation(bossEntry.entityCode));
                if (entityType == null) return;

                var bossEntity = sapi.World.ClassRegistry.CreateEntity(entityType);
                if (bossEntity == null) return;

                // Uses the same dimension-in-Y encoding as SpawnSingleMob.
                bossEntity.ServerPos.SetPosWithDimension(new Vec3d(pos.X, pos.Y + (dim * 32768d), pos.Z));
                bossEntity.Pos.SetFrom(bossEntity.ServerPos);
                sapi.World.SpawnEntity(bossEntity);

                // Only the direct-spawn path applies the entry's multipliers and tier bonus here;
                // a lifecycle spawn returns before reaching this.
                if (bossEntity.WatchedAttributes != null)
                {
                    if (bossEntry.healthMult != 1.0f) bossEntity.ScaleHealth(bossEntry.healthMult);
                    if (bossEntry.damageMult != 1.0f) bossEntity.SetAndMarkDirty("brinevan:encounter:damageMult", bossEntry.damageMult);
                    if (bossEntry.damageTierBonus > 0) bossEntity.SetAndMarkDirty("brinevan:encounter:damageTierBonus", bossEntry.damageTierBonus);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Debug("encounter/challenges", "[EncounterTriggerHandler] Failed to spawn boss '{0}': {1}", bossEntry.entityCode, ex);
            }
        }

        /// <summary>
        /// Rolls one position on the anchor's Y level. Pattern names are case-insensitive, and null
        /// or unknown patterns use the surround branch.
        /// </summary>
        private Vec3d ComputeSpawnPos(Vec3d anchor, float radius, string pattern)
        {
            switch (pattern?.ToLowerInvariant())
            {
                case "cluster":
                {
                    var angle = rng.NextDouble() * Math.PI * 2;
                    // Distance falls between half the radius and the radius, so radius 10 yields a
                    // ring 5 to 10 blocks out.
                    var dist = radius * 0.5 + rng.NextDouble() * radius * 0.5;
                    return new Vec3d(anchor.X + Math.Cos(angle) * dist, anchor.Y, anchor.Z + Math.Sin(angle) * dist);
                }
                case "swarm":
                    // Uniform over a square of side 2 * radius centred on the anchor, so corners
                    // reach radius times the square root of two.
                    return new Vec3d(anchor.X + (rng.NextDouble() * 2 - 1) * radius, anchor.Y, anchor.Z + (rng.NextDouble() * 2 - 1) * radius);

                case "line":
                    // Spread along X within plus or minus radius, on a fixed Z of anchor.Z -
                    // radius.
                    return new Vec3d(anchor.X + (rng.NextDouble() * 2 - 1) * radius, anchor.Y, anchor.Z - radius);

                case "random":
                {
                    var angle = rng.NextDouble() * Math.PI * 2;
                    // Distance runs from 3 to 3 + radius, so radius 15 places mobs 3 to 18 blocks
                    // out; surround uses the same formula.
                    var dist = 3.0 + rng.NextDouble() * radius;
                    return new Vec3d(anchor.X + Math.Cos(angle) * dist, anchor.Y, anchor.Z + Math.Sin(angle) * dist);
                }

                case "surround":
                default:
                {
                    var angle = rng.NextDouble() * Math.PI * 2;
                    var dist = 3.0 + rng.NextDouble() * radius;
                    return new Vec3d(anchor.X + Math.Cos(angle) * dist, anchor.Y, anchor.Z + Math.Sin(angle) * dist);
                }
            }
        }

        /// <summary>
        /// Gathers uids of online players in the same dimension whose 3D distance from the block
        /// centre is at most radius, after a first lookup through BossBehaviorUtils.
        /// </summary>
        private List<string> CollectNearbyPlayers(BlockPos pos, float radius)
        {
            var result = new List<string>();
            var searchRadius = radius;  // Same radius as config, no extra sampling range
            var radiusSq = searchRadius * searchRadius;
            var center = new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5);

            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(sapi, center, searchRadius, searchRadius))
            {
                if (player?.Entity?.Pos == null) continue;
                if (player.Entity.Pos.Dimension != pos.dimension) continue;

                // Distances are compared squared; with radius 10, an offset of (6, 0, 8) is
                // included because 36 + 64 = 100.
                var dx = player.Entity.Pos.X - (pos.X + 0.5);
                var dy = player.Entity.Pos.Y - (pos.Y + 0.5);
                var dz = player.Entity.Pos.Z - (pos.Z + 0.5);
                // Strict check: player must be within the trigger zone radius
                if (dx * dx + dy * dy + dz * dz <= radiusSq)
                    result.Add(player.PlayerUID);
            }

            return result;
        }

        /// <summary>
        /// A one-shot trigger is marked fired and never gets a cooldown entry. Otherwise
        /// cooldownSeconds is converted to calendar hours, so 7200 gives an end hour 2.0 past the
        /// current TotalHours; zero or negative seconds record nothing.
        /// </summary>
        private void ApplyCooldown(EncounterTriggerDefinition def)
        {
            if (def.oneShot)
            {
                firedOneShot.Add(def.triggerId);
            }
            else if (def.cooldownSeconds > 0)
            {
                cooldownUntil[def.triggerId] = sapi.World.Calendar.TotalHours + (def.cooldownSeconds / 3600.0);
            }
        }

        /// <summary>
        /// Publishes only for definitions with publishEvent set. The event carries the block
        /// coordinates but not the dimension.
        /// </summary>
        private void PublishTriggerEvent(EncounterTriggerDefinition def, BlockPos pos, string playerUid)
        {
            if (!def.publishEvent) return;

            QuestEvents.Publish("encounter.trigger.activated", new EncounterTriggerEvent
            {
                TriggerId = def.triggerId,
                Action = def.action,
                EncounterId = def.encounterId,
                PlayerUid = playerUid,
                PosX = pos.X,
                PosY = pos.Y,
                PosZ = pos.Z
            });
        }
    }
}
