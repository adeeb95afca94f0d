using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Pragmatic cleanup for quest objectives that store per-player progress in WatchedAttributes.
    /// 
    /// Reusing the same quest across offers would incorrectly report “already complete” because
    /// counters are already at/above the needed count.
    ///
    /// This helper clears only the attribute(s) that correspond to an accepted kill-target quest.
    /// </summary>
    public static class QuestObjectiveCleanupUtil
    {
        /// <summary>
        /// Clears per-player progress for kill objectives when the quest is accepted.
        /// </summary>
        public static void ClearKillActionTargetProgressOnAccept(IServerPlayer player, Quest quest)
        {
            // Without a player entity or its watched attributes there is nothing to clear, so
            // return silently.
            if (player?.Entity?.WatchedAttributes == null) return;
            if (quest?.actionObjectives == null) return;

            SyncedTreeAttribute attrs = player.Entity.WatchedAttributes;

            try
            {
                foreach (ActionWithArgs o in quest.actionObjectives)
                {
                    if (o == null)
                        continue;

                    // Objective ids are matched case-insensitively; objectives with any other id
                    // are left untouched.
                    if (string.Equals(o.id, "killactiontarget", StringComparison.OrdinalIgnoreCase))
                    {
                        if (o.args == null || o.args.Length < 2) continue;

                        string killId = o.args[0];
                        string entityCode = o.args[1];
                        if (string.IsNullOrWhiteSpace(killId) || string.IsNullOrWhiteSpace(entityCode))
                            continue;

                        // Build the key with the objective's own CountKey so it names the same
                        // counter the objective increments.
                        string countKey = KillActionTargetObjective.CountKey(killId, entityCode);
                        attrs.RemoveAttribute(countKey);
                        // Mark the path dirty so the cleared counter is synced to clients.
                        attrs.MarkPathDirty(countKey);
                        continue;
                    }

                    if (string.Equals(o.id, "killactivetrialgeneric", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(o.id, "killactivetrial", StringComparison.OrdinalIgnoreCase))
                    {
                        // Trial objectives need at least four args even though only args[1] and
                        // args[2] are read here.
                        if (o.args == null || o.args.Length < 4) continue;

                        string killType = o.args[1];
                        string entityCode = o.args[2];
                        if (string.IsNullOrWhiteSpace(killType) || string.IsNullOrWhiteSpace(entityCode))
                            continue;

                        string countKey = KillActiveEncounterObjective.CountKey(killType, entityCode);
                        attrs.RemoveAttribute(countKey);
                        attrs.MarkPathDirty(countKey);
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // One failure stops the remaining objectives; it is only logged, so quest
                // acceptance still goes ahead.
                QuestLog.Warning("system/errors", "[QuestObjectiveCleanupUtil] Failed to clear kill objective progress for playerUid='{0}': {1}",
                    player.PlayerUID, ex);
            }
        }
    }
}
