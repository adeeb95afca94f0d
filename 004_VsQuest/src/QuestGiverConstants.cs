namespace VsQuest
{
    /// <summary>
    /// Centralised string IDs/keys/triggers used by the quest giver + access-quests
    /// dialog system.
    /// </summary>
    public static class QuestGiverConstants
    {
        /// <summary>
        /// Prefix for the last-accepted-at entry stored per quest — full key is this prefix +
        /// the quest id.
        /// </summary>
        public const string LastAcceptedKeyPrefix = "brinevan:lastaccepted-";

        /// <summary>Prefix for the per-quest-giver chain-cooldown timestamp — the giver's
        /// entity id is appended.</summary>
        public const string ChainCooldownKeyPrefix = "vsquest:questgiver:lastcompleted-";

        /// <summary>
        /// Prefix for the per-quest charges-remaining entry. Full key is this prefix + the quest id.
        /// </summary>
        public const string QuestChargesKeyPrefix = "brinevan:questcharges-";

        /// <summary>
        /// Language key for the "quests" greeting/interaction option.
        /// </summary>
        public const string AccessQuestsLangKey = "brinevan:access-quests";

        /// <summary>Trigger that makes an NpcDialog show its "access quests" menu.</summary>
        public const string DialogTriggerOpenQuests = "openquests";
        /// <summary>Trigger that makes an NpcDialog show its "access shop" menu.</summary>
        public const string DialogTriggerOpenShop = "openshop";
        /// <summary>Trigger that makes an NpcDialog show its "server info" menu.</summary>
        public const string DialogTriggerOpenServerInfo = "openserverinfo";

        /// <summary>Key for the quests a player has completed.</summary>
        public const string PlayerCompletedQuestsKey = "brinevan:playercompleted";

        /// <summary>Key for the total successful completions of each quest, in step with PlayerCompletedQuestsKey.</summary>
        public const string PlayerTotalQuestCompletionsKey = "brinevan:playercompletedtotal";

        /// <summary>Key for the per-quest last-completed timestamps.</summary>
        public const string PlayerCompletedQuestsTimestampsKey = "brinevan:playercompletedts";

        /// <summary>Key for the per-quest completion history.</summary>
        public const string PlayerCompletedQuestHistoryKey = "brinevan:playercompletedhistory";

        /// <summary>Key for a player's recent reward grant history.</summary>
        public const string PlayerRewardsGrantedKey = "brinevan:rewardsgranted";

        /// <summary>The string-blob key used for a specific quest id.</summary>
        public static string LastAcceptedKey(string questId) =>
            LastAcceptedKeyPrefix + questId;

        /// <summary>The string-blob key the <b>chain</b> cooldown for a giver is stored
        /// under, keyed on the giver entity id.</summary>
        public static string ChainCooldownKey(long questGiverEntityId) =>
            $"{ChainCooldownKeyPrefix}{questGiverEntityId}";

        /// <summary>The string-blob key charges-remaining is stored under for a quest id.</summary>
        public static string QuestChargesKey(string questId) =>
            QuestChargesKeyPrefix + questId;
    }
}
