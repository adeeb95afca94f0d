/*
 * Resolves which bosses a player may track and where the nearest boss or altar is, plus a settings
 * class for the tracker ability. Boss keys come from either the player's active quests or one
 * encounter's definition: mode encounters are filtered by the player's quests, wave encounters by
 * whether the entity tracker still knows the boss. FindNearestBossPosition then reduces a key list
 * to the closest live or persisted boss position. FindNearestAltarPosition matches control blocks
 * by encounter id or block code. The helper is static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Configuration for the boss tracker ability.
    /// </summary>
    public class EncounterTrackerConfig
    {
        public float hpCost = 3f;
        public double cooldownMinutes = 2.0;
        public int trailDurationSeconds = 30;
        public int trailRefreshIntervalSeconds = 5;
        public float trailVisibilityRange = 20f;
        public string particleColor = "200,160,80,230";
        public string particleColorSecondary = "220,180,80,200";
        public string activationSound = "game:sounds/effect/translocate";
        public string trailSound = "game:sounds/effect/translocate-idle";
        public bool requireActiveQuest = true;
        public bool requireSameDimension = true;
    }

    /// <summary>
    /// Helper for boss tracking logic.
    /// Queries the encounter system, active quests, and entity tracker for boss positions.
    /// </summary>
    public static class EncounterTrackerHelper
    {
        /// <summary>
        /// Always returns a list, empty when any input or the quest system is missing. Keys are not
        /// deduplicated, so two active quests that map to the same boss add that key twice.
        /// </summary>
        public static List<string> GetActiveBossKeys(
            IServerPlayer? player,
            ICoreServerAPI? sapi,
            EncounterRunnerSystem? encounterSystem)
        {
            var result = new List<string>();
            if (player == null || sapi == null || encounterSystem == null) return result;

            var questSystem = QuestSystemCache.Get(sapi);
            if (questSystem == null) return result;

            var quests = questSystem.GetPlayerQuests(player.PlayerUID);
            if (quests == null) return result;

            foreach (var activeQuest in quests)
            {
                if (activeQuest?.questId == null) continue;

                var bossKey = encounterSystem.FindBossKeyByQuestId(activeQuest.questId);
                if (!string.IsNullOrWhiteSpace(bossKey))
                    result.Add(bossKey);
            }

            return result;
        }

        /// <summary>
        /// Wave encounters never look at the player's quests; the player only has to be non-null
        /// there.
        /// </summary>
        public static List<string> GetBossKeysForEncounter(
            IServerPlayer? player,
            ICoreServerAPI? sapi,
            EncounterRunnerSystem? encounterSystem,
            string encounterId)
        {
            var result = new List<string>();
            if (player == null || sapi == null || encounterSystem == null || string.IsNullOrWhiteSpace(encounterId))
                return result;

            var def = encounterSystem.GetDefinition(encounterId);
            if (def == null) return result;

            // Mode encounters are filtered by the player's quests, while wave encounters are
            // filtered by whether each boss is alive or has a stored position.
            if (def.HasMode)
                return GetModeBossKeysForPlayer(player, sapi, def);

            return GetWaveBossKeysForEncounter(encounterSystem, def);
        }

        private static List<string> GetModeBossKeysForPlayer(IServerPlayer player, ICoreServerAPI sapi, EncounterDefinition def)
        {
            var result = new List<string>();
            if (def?.mode?.bosses == null) return result;

            // If tracker doesn't require active quest, return all bosses in the encounter
            if (def?.tracker?.requireActiveQuest == false)
            {
                foreach (var boss in def.mode.bosses)
                {
                    if (boss == null || string.IsNullOrWhiteSpace(boss.bossKey)) continue;
                    result.Add(boss.bossKey);
                }
                return result;
            }

            var questSystem = QuestSystemCache.Get(sapi);
            if (questSystem == null) return result;

            var questList = questSystem.GetPlayerQuests(player.PlayerUID);
            if (questList == null) return result;

            // Quest ids are compared ignoring case, so a boss's questId matches regardless of
            // letter case.
            var activeQuestIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var quest in questList)
            {
                if (!string.IsNullOrWhiteSpace(quest?.questId))
                    activeQuestIds.Add(quest.questId);
            }

            foreach (var boss in def.mode.bosses)
            {
                if (boss == null || string.IsNullOrWhiteSpace(boss.bossKey)) continue;

                // A tiered boss counts if any of its tiers has an active quest, and its own
                // questId is never checked. For example, tiers 0 and 2 with only tier 2's quest
                // active give highestTier 2, so the key is added; with no tier quest active it
                // stays -1 and the key is skipped.
                if (boss.HasTiers)
                {
                    int highestTier = -1;
                    foreach (var tier in boss.tierSet.tiers)
                    {
                        if (tier.Value == null || string.IsNullOrWhiteSpace(tier.Value.questId)) continue;
                        if (!activeQuestIds.Contains(tier.Value.questId)) continue;
                        if (tier.Key > highestTier) highestTier = tier.Key;
                    }

                    if (highestTier >= 0)
                        result.Add(boss.bossKey);
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(boss.questId) && activeQuestIds.Contains(boss.questId))
                    result.Add(boss.bossKey);
            }

            return result;
        }

        private static List<string> GetWaveBossKeysForEncounter(EncounterRunnerSystem encounterSystem, EncounterDefinition def)
        {
            var result = new List<string>();
            if (def?.difficulties == null) return result;

            // Shared by every difficulty and wave, so a boss key listed in several waves is
            // checked and added at most once, ignoring case.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var difficulty in def.difficulties.Values)
            {
                if (difficulty?.waves == null) continue;

                foreach (var wave in difficulty.waves)
                {
                    if (wave == null) continue;

                    TryAddWaveBoss(result, seen, encounterSystem, wave.boss);
                    TryAddWaveBoss(result, seen, encounterSystem, wave.secondaryBoss);

                    // Primary, secondary and both pool lists all feed the same deduplicated
                    // result.
                    if (wave.bossPool != null)
                    {
                        foreach (var boss in wave.bossPool)
                            TryAddWaveBoss(result, seen, encounterSystem, boss);
                    }

                    if (wave.secondaryBossPool != null)
                    {
                        foreach (var boss in wave.secondaryBossPool)
                            TryAddWaveBoss(result, seen, encounterSystem, boss);
                    }
                }
            }

            return result;
        }

        private static void TryAddWaveBoss(
            List<string> result,
            HashSet<string> seen,
            EncounterRunnerSystem encounterSystem,
            WaveBossEntry? boss)
        {
            if (boss == null || string.IsNullOrWhiteSpace(boss.bossKey)) return;
            // The key is marked seen before the liveness test, so a key that fails once is not
            // tested again from a later wave.
            if (!seen.Add(boss.bossKey)) return;

            var tracker = encounterSystem.EntityTracker;
            var byId = tracker?.GetTrackedEntity(boss.bossKey);
            // A boss counts as trackable if its entity is loaded and alive, or if the tracker
            // still holds a stored position for it.
            if ((byId != null && byId.Alive) ||
                (tracker != null && tracker.TryGetTrackedBossPosition(boss.bossKey, 0, out _)))
            {
                result.Add(boss.bossKey);
            }
        }

        public static Vec3d? FindNearestBossPosition(
            EncounterRunnerSystem? encounterSystem,
            Vec3d? playerPos,
            List<string>? bossKeys)
        {
            if (encounterSystem == null || playerPos == null || bossKeys == null) return null;

            // Squared distances avoid a square root, and a strict less-than keeps the first of two
            // equally close bosses. For example, with the player at the origin, bosses at (3,0,4)
            // and (0,0,6) give 25 and 36, so the first is returned.
            Vec3d? nearest = null;
            double nearestDistSq = double.MaxValue;

            foreach (var bossKey in bossKeys)
            {
                // Keys the tracker cannot resolve are skipped, so the result is null when none of
                // them is alive or has a stored position.
                var tracker = encounterSystem.EntityTracker;
                var targetEntity = tracker?.GetTrackedEntity(bossKey);

                Vec3d? bossPos;
                // A loaded, living entity's current position is preferred over the stored
                // position.
                if (targetEntity != null && targetEntity.Alive)
                {
                    bossPos = targetEntity.Pos.XYZ;
                }
                else if (tracker != null && tracker.TryGetTrackedBossPosition(bossKey, 0, out var persistedPos))
                {
                    bossPos = persistedPos;
                }
                else
                {
                    continue;
                }

                if (bossPos == null) continue;

                double distSq = playerPos.SquareDistanceTo(bossPos);
                if (distSq < nearestDistSq)
                {
                    nearestDistSq = distSq;
                    nearest = bossPos;
                }
            }

            return nearest;
        }

        public static Vec3d? FindNearestAltarPosition(
            Vec3d? playerPos,
            int playerDim,
            EncounterRunnerSystem? encounterSystem,
            List<string>? encounterIds,
            List<string>? explicitBlockCodes = null)
        {
            if (playerPos == null) return null;

            // Both sets ignore case, so codes and ids written in any letter case still match the
            // control block data.
            var targetEncounterIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var targetBlockCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (encounterIds != null)
            {
                foreach (var encounterId in encounterIds)
                {
                    if (string.IsNullOrWhiteSpace(encounterId)) continue;
                    targetEncounterIds.Add(encounterId);

                    var def = encounterSystem?.GetDefinition(encounterId);
                    // Each listed encounter also adds its activationBlock code, so an altar can
                    // match by block type even when it names no encounter.
                    if (!string.IsNullOrWhiteSpace(def?.activationBlock))
                        targetBlockCodes.Add(def!.activationBlock);
                }
            }

            if (explicitBlockCodes != null)
            {
                foreach (var code in explicitBlockCodes)
                    if (!string.IsNullOrWhiteSpace(code))
                        targetBlockCodes.Add(code);
            }

            // With nothing to match against, the search is skipped instead of scanning for blocks
            // that could never match.
            if (targetEncounterIds.Count == 0 && targetBlockCodes.Count == 0)
                return null;

            var nearest = EncounterRegionGuard.FindNearestControlBlock(
                playerPos,
                playerDim,
                info => MatchesAltarCriteria(info, targetEncounterIds, targetBlockCodes));

            if (nearest?.Pos == null) return null;
            // The block's corner position is moved to its centre; a block at (10, 64, -3) gives
            // (10.5, 64.5, -2.5).
            return nearest.Pos.ToVec3d().Add(0.5, 0.5, 0.5);
        }

        /// <summary>
        /// Any one match is enough: the full block code, the code path, the block's own encounter
        /// id, or any id in its encounter list.
        /// </summary>
        private static bool MatchesAltarCriteria(
            AltarInfo? info,
            HashSet<string> encounterIds,
            HashSet<string> blockCodes)
        {
            if (info == null) return false;

            var fullCode = info.BlockCode?.ToString();
            if (!string.IsNullOrWhiteSpace(fullCode) && blockCodes.Contains(fullCode)) return true;

            var pathCode = info.BlockCodePath;
            if (!string.IsNullOrWhiteSpace(pathCode) && blockCodes.Contains(pathCode)) return true;

            if (!string.IsNullOrWhiteSpace(info.EncounterId) && encounterIds.Contains(info.EncounterId))
                return true;

            if (info.BlockEncounterIds != null)
            {
                foreach (var id in info.BlockEncounterIds)
                {
                    if (!string.IsNullOrWhiteSpace(id) && encounterIds.Contains(id))
                        return true;
                }
            }

            return false;
        }
    }
}
