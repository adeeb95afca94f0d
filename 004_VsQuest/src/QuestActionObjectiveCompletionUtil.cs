using System;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Fires the completion of an action objective that completes itself (interactwithentity,
    /// escort, interactat...): its onCompleteActions run once per quest acceptance, and the
    /// player's quest state is sent again.
    /// </summary>
    public static class QuestActionObjectiveCompletionUtil
    {
        public static string FiredKey(string questId, string objectiveId) => $"vsquest:objcomplete:{questId}:{objectiveId}";

        /// <summary>Returns true when the completion fired now, false when it had fired before or could not fire.</summary>
        public static bool TryFireOnComplete(ICoreServerAPI sapi, IServerPlayer player, ActiveQuest activeQuest, ActionWithArgs objective, string objectiveId, bool emitTransitionCommand)
        {
            var attrs = player?.Entity?.WatchedAttributes;
            if (sapi == null || attrs == null || activeQuest == null || objective == null) return false;
            string key = FiredKey(activeQuest.questId, string.IsNullOrWhiteSpace(objectiveId) ? objective.id : objectiveId);
            // The stamp is the quest's acceptance time, so a quest taken again fires again.
            if (attrs.GetLong(key, 0) == activeQuest.acceptedAtMs && attrs.HasAttribute(key)) return false;
            attrs.SetLong(key, activeQuest.acceptedAtMs);
            attrs.MarkPathDirty(key);

            var message = new QuestCompletedMessage { questId = activeQuest.questId, questGiverId = activeQuest.questGiverId };
            if (!string.IsNullOrWhiteSpace(objective.onCompleteActions))
                ActionStringExecutor.Execute(sapi, message, player, objective.onCompleteActions);
            QuestLog.Info("quests/quest-objectives", "[QuestObjectives] {0}: objective '{1}' of '{2}' complete", player.PlayerName, objectiveId, activeQuest.questId);
            if (emitTransitionCommand) QuestActiveQuestUpdateUtil.SendUpdate(player, sapi);
            return true;
        }
    }
}
