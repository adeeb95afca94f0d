/*
 * Handles a kill during an active quest. TryHandleKill runs a chain of early exits: the kill must
 * hit a target, have no co-op participants, not be a clone, and carry a boss key that the
 * EncounterRunnerSystem ties to the quest. It then checks that the kill was solo. If all checks
 * pass, it raises the counter of one matching objective in the current stage and hands out the
 * boss's tier drops. The attacker and damage readers pull data from the dead entity's
 * WatchedAttributes, using keys chosen by its combat marker behavior. A failed solo check messages
 * the player and soft-resets the encounter instead of advancing.
 */
using ArcanumLib.Inventory;
using System;
using System.Collections.Generic;
using System.Linq;
using VsQuest;
using VsQuest.Systems.EncounterEngine;
using VsQuest.Systems.Interfaces;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Shared post-kill handling for active-encounter bosses: validates the kill,
    /// advances matching kill objectives and hands out the boss's trial drops.
    /// </summary>
    public static class KillActiveEncounterObjectiveUtil
    {
        /// <summary>
        /// Objective action ids this handler counts, matched case-insensitively against each
        /// action's id. Any other action in the stage is ignored.
        /// </summary>
        private static readonly string[] HandledIds =
        {
            "killactivetrialgeneric",
            "killactivetrial"
        };

        /// <summary>
        /// Every check returns silently on failure. Progress is written only when the kill passes
        /// all checks and a handled objective exists in the quest's current stage.
        /// </summary>
        public static void TryHandleKill(ICoreServerAPI sapi, IServerPlayer player, ActiveQuest activeQuest, Entity killedEntity)
        {
            if (sapi == null || player == null || activeQuest == null || killedEntity == null)
                return;

            if (!KillActiveEncounterObjective.IsTargetKill(sapi, killedEntity))
                return;

            // Co-op summoned mobs, not authoritative encounter-boss progress.
            string[] participants = killedEntity.WatchedAttributes?.GetStringArray(
                "brinevan:encounter:participantUids", null);
            // Any non-empty participant list means the kill came from a co-op summon, so it never
            // counts toward this quest.
            if (participants != null && participants.Length > 0) return;

            // Boss-hunt clones do not count here.
            if (killedEntity.WatchedAttributes?.GetBool(
                    "brinevan:bossclone", false) == true) return;

            // Boss key from the quest-target behavior.
            string bossKey = killedEntity.GetBehavior<EntityBehaviorQuestTarget>()?.TargetId;
            // Without a boss key there is nothing to match against the quest's encounter, so the
            // kill is dropped.
            if (string.IsNullOrWhiteSpace(bossKey))
                return;

            var runner = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>();
            if (runner == null)
                return;

            // The runner decides whether this boss key belongs to this quest. A boss from another
            // encounter stops here.
            if (!((ICombatQuestModule)runner).IsBossForQuest(activeQuest.questId, bossKey))
                return;

            // Solo integrity: the player must be among the boss's attackers. With
            // several attackers, the top damager's share must reach the configured
            // percent; otherwise the encounter is reported as corrupted, soft-reset,
            // and the quest does not advance.
            List<string> bossAttackers = GetBossAttackerUids(killedEntity);
            // A null or empty attacker list skips the whole solo check. This happens for entities
            // with neither combat marker, so such kills advance with no attacker validation.
            if (bossAttackers != null && bossAttackers.Count > 0)
            {
                if (!bossAttackers.Contains(player.PlayerUID)) return;

                // A single listed attacker who is this player passes without a damage check.
                if (bossAttackers.Count > 1)
                {
                    float sharePercent = ((ICombatQuestModule)runner).GetSoloDamageSharePercent(activeQuest.questId);
                    bool qualifies = false;
                    // At 100 percent or more the test is never run, so `qualifies` stays false and
                    // any kill with two or more attackers fails.
                    if (sharePercent < 100f)
                    {
                        var damageMap = GetBossDamageByPlayer(killedEntity);
                        if (damageMap != null && damageMap.Count > 0)
                        {
                            double totalDmg = damageMap.Values.Sum();
                            double topDmg = damageMap.Values.Max();
                            // The test uses whichever player dealt the most damage. Example:
                            // damage {a: 70, b: 30} gives a share of 70, which passes a 60 percent
                            // setting but fails 75. Zero total damage never qualifies.
                            if (totalDmg > 0 && (topDmg / totalDmg) * 100.0 >= sharePercent) qualifies = true;
                        }
                    }
                    if (!qualifies)
                    {
                        string violationKey = ((ICombatQuestModule)runner).GetSoloViolationLangKey(activeQuest.questId);
                        string violationText = !string.IsNullOrWhiteSpace(violationKey)
                            ? LocalizationUtils.GetL(player.LanguageCode, violationKey)
                            : null;
                        // Falls back to a fixed English message when the quest has no violation
                        // key or its translation is blank.
                        sapi.SendMessage(player, GlobalConstants.GeneralChatGroup,
                            string.IsNullOrWhiteSpace(violationText)
                                ? "Encounter corrupted: multiple warriors participated."
                                : violationText,
                            EnumChatType.Notification);
                        // The soft reset happens before returning, so the counter is not raised
                        // and no drops are given for this kill.
                        TrySoftResetEncounter(sapi, runner, activeQuest.questId, player.PlayerUID);
                        return;
                    }
                }
            }

            var questSystem = QuestSystemCache.Get(sapi);
            var questRegistry = questSystem?.QuestRegistry;
            if (questRegistry == null)
                return;

            if (!questRegistry.TryGetValue(activeQuest.questId, out var questDef))
                return;

            // Only objectives of the stage the quest is currently on are considered.
            var actionObjectives = questDef?.GetActionObjectives(activeQuest.currentStageIndex);
            if (actionObjectives == null || actionObjectives.Count == 0)
                return;

            var treeAttr = player.Entity?.WatchedAttributes;
            if (treeAttr == null)
                return;

            // Stamped on the killed entity by the engine. 0 if not set.
            int spawnTier = killedEntity.WatchedAttributes?.GetInt(
                "brinevan:killaction:spawntier", 0) ?? 0;

            // Objectives are scanned in order. The first handled one that passes the tier check is
            // the only one counted, because the loop returns after it.
            for (int i = 0; i < actionObjectives.Count; i++)
            {
                var action = actionObjectives[i];
                if (action == null || string.IsNullOrWhiteSpace(action.objectiveId))
                    continue;

                bool handled = false;
                foreach (var id in HandledIds)
                {
                    if (string.Equals(action.id, id, StringComparison.OrdinalIgnoreCase))
                    {
                        handled = true;
                        break;
                    }
                }
                if (!handled)
                    continue;

                // Tier check: when both the kill and the objective carry a tier,
                // they must match. 0 means "absent / not stamped".
                int objectiveTier = 0;
                // A missing or non-numeric first argument leaves objectiveTier at 0, which
                // disables the tier filter.
                if (action.args != null && action.args.Length >= 1)
                    int.TryParse(action.args[0], out objectiveTier);
                // Example: a kill stamped tier 2 skips an objective with tier 3. A tier 0 on
                // either side lets it count.
                if (spawnTier > 0 && objectiveTier > 0 && spawnTier != objectiveTier)
                    continue;

                string countKey = KillActiveEncounterObjective.CountKey(activeQuest.questId, action.objectiveId);
                int current = treeAttr.GetInt(countKey, 0);
                // The counter lives in the player's WatchedAttributes. MarkPathDirty queues the
                // changed key for sync.
                current++;
                treeAttr.SetInt(countKey, current);
                treeAttr.MarkPathDirty(countKey);

                // Drops are rolled with the kill's stamped tier, and only after the count has been
                // written.
                TryGiveTrialDrops(sapi, player, activeQuest.questId, runner, bossKey, spawnTier);

                return;
            }
        }

        /// <summary>
        /// Reads the attackers list straight off the entity that just died.
        /// Boss-combat and boss-hunt mobs are supported; other entities return
        /// null and the caller skips attacker validation.
        ///
        /// Returned list: UIDs de-duplicated case-insensitively, in stored order.
        /// </summary>
        private static List<string> GetBossAttackerUids(Entity entity)
        {
            if (entity?.WatchedAttributes == null) return null;
            try
            {
                var tree = entity.WatchedAttributes;
                string[] arr = null;
                // The boss-combat marker is checked first. An entity with both markers reads only
                // the bosscombat key.
                if (entity.HasBehavior<EntityBehaviorBossCombatMarker>())
                {
                    arr = tree.GetStringArray(
                        "brinevan:bosscombat:attackers", null);
                }
                else if (entity.HasBehavior<EntityBehaviorBossHuntCombatMarker>())
                {
                    arr = tree.GetStringArray(
                        "brinevan:bosshunt:attackers", null);
                }
                // Blank entries are skipped, and duplicates differing only in case keep their
                // first spelling and position.
                if (arr == null || arr.Length == 0) return null;
                var list = new List<string>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in arr)
                {
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    // Returning null rather than an empty list makes the caller skip validation.
                    if (seen.Add(s)) list.Add(s);
                }
                return list.Count > 0 ? list : null;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("quests/quest-objectives",
                    "[KillActiveEncounterObjectiveUtil] Failed to read boss attackers: {0}", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the per-player damage breakdown straight off the entity.
        /// Used to compute the top damager's share. Boss-combat and boss-hunt
        /// mobs are supported.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, double> GetBossDamageByPlayer(Entity entity)
        {
            if (entity?.WatchedAttributes == null) return null;
            try
            {
                string dmgKey = null;
                if (entity.HasBehavior<EntityBehaviorBossCombatMarker>())
                    dmgKey = "brinevan:bosscombat:damageByPlayer";
                else if (entity.HasBehavior<EntityBehaviorBossHuntCombatMarker>())
                    dmgKey = "brinevan:bosshunt:damageByPlayer";
                // Entities without either marker yield null, which the caller treats as no damage
                // data.
                if (string.IsNullOrWhiteSpace(dmgKey)) return null;

                var dmgTree = entity.WatchedAttributes.GetTreeAttribute(dmgKey);
                if (dmgTree == null) return null;
                var result = new System.Collections.Generic.Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                // Each child key of the damage tree is a player id. Values are read as doubles,
                // and keys that collide case-insensitively overwrite earlier ones.
                foreach (var kvp in dmgTree)
                {
                    var key = kvp.Key;
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    result[key] = dmgTree.GetDouble(key, 0);
                }
                return result.Count > 0 ? result : null;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("quests/quest-objectives",
                    "[KillActiveEncounterObjectiveUtil] Failed to read boss damage breakdown: {0}", ex);
                return null;
            }
        }

        /// <summary>
        /// Soft-reset one encounter's spawn state for the given quest and player.
        /// Failures are logged.
        /// </summary>
        private static void TrySoftResetEncounter(ICoreServerAPI sapi, EncounterRunnerSystem encounterSystem, string questId, string playerUid)
        {
            try
            {
                // A null runner makes the reset a no-op rather than logging an exception.
                if (encounterSystem == null) return;
                ((ICombatQuestModule)encounterSystem).SoftResetForQuest(questId, playerUid);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("quests/quest-objectives",
                    "[KillActiveEncounterObjectiveUtil] SoftReset for quest '{0}' failed: {1}", questId, ex);
            }
        }

        /// <summary>
        /// Grants every drop listed for the boss at the given tier. Exceptions are logged, so drops
        /// already given stay given.
        /// </summary>
        private static void TryGiveTrialDrops(ICoreServerAPI sapi, IServerPlayer player, string questId, EncounterRunnerSystem encounterSystem, string bossKey, int tier)
        {
            if (sapi == null || player?.Entity == null)
                return;

            try
            {
                // The encounter is found by quest id, and then the boss entry inside its mode by
                // the same key used for the quest check.
                var encounter = encounterSystem.FindDefinitionByQuestId(questId);
                if (encounter?.mode == null) return;

                var bossEntry = encounter.mode.FindBoss(bossKey);
                if (bossEntry == null) return;

                // Tier 0 is passed through as is. What it resolves to is up to GetTierData.
                var tierData = bossEntry.GetTierData(tier);
                if (tierData?.dropItems == null || tierData.dropItems.Count == 0)
                    return;

                foreach (var drop in tierData.dropItems)
                {
                    if (drop == null || string.IsNullOrWhiteSpace(drop.code))
                        continue;

                    int quantity = CalculateDropQuantity(sapi, drop.quantity);
                    if (quantity <= 0)
                        continue;

                    // The code is tried as an item first, then as a block. Unknown codes are
                    // logged and skipped without stopping the other drops.
                    CollectibleObject itemOrBlock = (CollectibleObject)sapi.World.GetItem(new AssetLocation(drop.code))
                                                    ?? sapi.World.GetBlock(new AssetLocation(drop.code));

                    if (itemOrBlock == null)
                    {
                        QuestLog.Warning("quests/quest-events", "[KillActiveEncounterObjectiveUtil] Could not resolve item code '{0}' for trial drop", drop.code);
                        continue;
                    }

                    var stack = new ItemStack(itemOrBlock, quantity);

                    // Apply attributes for the matching action item.
                    if (ItemSystem.StaticActionItemRegistry != null)
                    {
                        // Only the first registry entry whose item code matches is applied.
                        foreach (var kvp in ItemSystem.StaticActionItemRegistry)
                        {
                            if (System.StringComparer.OrdinalIgnoreCase.Equals(kvp.Value.itemCode, drop.code))
                            {
                                ItemAttributeUtils.ApplyActionItemAttributes(stack, kvp.Value);
                                break;
                            }
                        }
                    }

                    // Stacks that do not fit in the inventory are handed to TryGiveOrDrop to be
                    // dropped.
                    player.TryGiveOrDrop(stack);
                    QuestLog.Important("quests/quest-events", "[KillActiveEncounterObjectiveUtil] Gave trial drop {0} x{1} to {2} for quest {3}", drop.code, quantity, player.PlayerName, questId);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("quests/quest-events", "[KillActiveEncounterObjectiveUtil] Failed to give trial drops for questId='{0}', bossKey='{1}', tier={2}: {3}", questId, bossKey, tier, ex);
            }
        }

        /// <summary>
        /// Rolls a drop count from avg, var and dist. The result is never negative, and a zero
        /// result skips the drop.
        /// </summary>
        private static int CalculateDropQuantity(ICoreServerAPI sapi, EncounterDropQuantity qty)
        {
            // A drop without quantity data gives exactly one.
            if (qty == null) return 1;
            float avg = qty.avg;
            float variance = qty.var;
            // Dist is lower-cased, so "Gaussian" and "gaussian" match. Missing or unknown names
            // fall to the uniform branch.
            string dist = qty.dist?.ToLowerInvariant() ?? "uniform";

            // Without variance the count is fixed. Math.Round rounds halves to even, so an avg of
            // 2.5 gives 2.
            if (variance <= 0) return (int)Math.Round(avg);

            var rand = sapi?.World?.Rand;
            if (rand == null) return (int)Math.Round(avg);

            float result;
            switch (dist)
            {
                // 1 - NextDouble lies in (0, 1], so the log is zero or negative and the roll never
                // lands below avg. Example: avg 1, var 2, draw 0.5 gives 1 + 0.69 * 2 ≈ 2.39,
                // which rounds to 2.
                case "invexp":
                    // avg + ln(1-rand()) * -variance — biased toward smaller values with
                    // right tail. Good for rare bonus drops.
                    result = avg + (float)(Math.Log(1.0 - rand.NextDouble()) * -variance);
                    break;
                case "gaussian":
                case "normal":
                {
                    // Box-Muller Gaussian, sigma = variance. 68% of rolls fall within
                    // avg±variance. Use for "most fall near avg" semantics.
                    double u1 = 1.0 - rand.NextDouble();
                    double u2 = 1.0 - rand.NextDouble();
                    // u1 is kept in (0, 1] so the logarithm never sees zero.
                    double z0 = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);
                    result = avg + (float)(z0 * variance);
                    break;
                }
                // Example: avg 3, var 1, draw 0.9 gives 3 + 0.4 * 2 = 3.8, which rounds to 4. The
                // roll always stays within avg ± var.
                default: // Uniform
                    // avg + (rand-0.5)*2*variance — flat ±variance.
                    result = avg + (float)((rand.NextDouble() - 0.5) * 2.0 * variance);
                    break;
            }

            // The clamp catches the negative values that the gaussian and uniform branches can
            // produce when var exceeds avg.
            return Math.Max(0, (int)Math.Round(result));
        }
    }
}
