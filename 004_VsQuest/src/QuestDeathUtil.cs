/*
 * Counts a kill by a player against the current-stage action objectives of that player's active
 * quests, but only where the time gate allows progress. Quest definitions and objective
 * implementations come from the QuestSystem found via QuestSystemCache. Kills count through the
 * registered KillActionTargetObjective for "killactiontarget" objectives and through
 * RandomKillQuestUtils for "randomkill" objectives. One quest-state update is sent after the loop,
 * only when some count changed.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Counts an entity a player killed against the action objectives of the player's active
    /// quests: kill-action targets and random-kill slots. Sends the quest state when a count moved.
    /// </summary>
    public static class QuestDeathUtil
    {
        public static void HandleEntityDeath(ICoreServerAPI sapi, List<ActiveQuest> quests, EntityPlayer player, Entity entity)
        {
            var byPlayer = player?.Player as IServerPlayer;
            // Nothing is counted when the killer is not a server player or the dead entity has no
            // code.
            if (sapi == null || quests == null || byPlayer == null || entity?.Code == null) return;
            var qs = QuestSystemCache.Get(sapi);
            if (qs?.QuestRegistry == null) return;

            bool changed = false;
            // The loop runs over a snapshot of the quest list, not the list itself.
            foreach (var aq in quests.ToArray())
            {
                if (aq?.questId == null || !qs.QuestRegistry.TryGetValue(aq.questId, out var quest)) continue;
                // A null objective list for the stage is treated as empty.
                foreach (var objective in quest.GetActionObjectives(aq.currentStageIndex) ?? new List<ActionWithArgs>())
                {
                    if (objective?.id == null) continue;
                    if (!QuestTimeGateUtil.AllowsActionObjectiveProgress(byPlayer, quest, qs.ActionObjectiveRegistry, aq.currentStageIndex, objective)) continue;
                    // Both the id (ignoring case) and a registry entry of type
                    // KillActionTargetObjective are needed. If the id matches but the entry has
                    // another type, the randomkill branch does not match either, and nothing is
                    // counted.
                    if (string.Equals(objective.id, "killactiontarget", StringComparison.OrdinalIgnoreCase)
                        && qs.ActionObjectiveRegistry.TryGetValue(objective.id, out var impl) && impl is KillActionTargetObjective kill)
                    {
                        // Using |= keeps changed true once any objective counted the kill.
                        changed |= kill.TryCountKill(byPlayer, entity, objective.args);
                    }
                    else if (string.Equals(objective.id, "randomkill", StringComparison.OrdinalIgnoreCase))
                    {
                        // The first argument names the quest whose random-kill slots receive the
                        // count; without arguments the active quest's own id is used.
                        string questId = objective.args != null && objective.args.Length > 0 ? objective.args[0] : aq.questId;
                        changed |= RandomKillQuestUtils.TryCountKill(byPlayer, questId, entity);
                    }
                }
            }
            if (changed) QuestActiveQuestUpdateUtil.SendUpdate(byPlayer, sapi);
        }
    }
}
