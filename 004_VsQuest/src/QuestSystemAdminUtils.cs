using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>Admin resets of one player's quest state.</summary>
    public static class QuestSystemAdminUtils
    {
        /// <summary>Starts the player's active quest over: it is dropped and accepted anew with fresh progress.</summary>
        public static bool ResetQuestForPlayer(QuestSystem questSystem, IServerPlayer player, string questId, ICoreServerAPI sapi)
        {
            if (questSystem == null || player == null || string.IsNullOrWhiteSpace(questId)) return false;
            if (!questSystem.AbandonQuest(player, questId)) return false;
            ClearQuestCooldownForPlayer(player, questId);
            return questSystem.AcceptQuest(player, new QuestAcceptedMessage { questId = questId }, sapi) == null;
        }

        /// <summary>Forgets when the player last accepted the quest, so its cooldown no longer applies.</summary>
        public static void ClearQuestCooldownForPlayer(IServerPlayer player, string questId)
        {
            var attrs = player?.Entity?.WatchedAttributes;
            if (attrs == null || string.IsNullOrWhiteSpace(questId)) return;
            string key = QuestGiverConstants.LastAcceptedKey(questId);
            attrs.RemoveAttribute(key);
            attrs.MarkPathDirty(key);
        }
    }
}
