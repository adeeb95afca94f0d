using System.Collections.Generic;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Interface for quest lifecycle management.
    /// Handles quest acceptance, completion, and lifecycle events.
    /// </summary>
    public interface IQuestLifecycleManager
    {
        /// <summary>
        /// Handle quest acceptance from player
        /// </summary>
        /// <param name="fromPlayer">Player accepting the quest</param>
        /// <param name="message">Quest acceptance message</param>
        /// <param name="sapi">Core server API instance</param>
        /// <param name="getPlayerQuests">Lookup of a player's quests</param>
        /// <param name="bypassEligibility">If true, skip role-config eligibility check (for self-initiated quests)</param>
        void OnQuestAccepted(IServerPlayer fromPlayer, QuestAcceptedMessage message,
            ICoreServerAPI sapi, System.Func<string, List<ActiveQuest>> getPlayerQuests, bool bypassEligibility = false);

        /// <summary>
        /// Handle quest completion from player
        /// </summary>
        /// <param name="fromPlayer">Player completing the quest</param>
        /// <param name="message">Quest completion message</param>
        /// <param name="sapi">Core server API instance</param>
        /// <param name="getPlayerQuests">Lookup of a player's quests</param>
        void OnQuestCompleted(IServerPlayer fromPlayer, QuestCompletedMessage message,
            ICoreServerAPI sapi, System.Func<string, List<ActiveQuest>> getPlayerQuests);

        /// <summary>
        /// Force-complete a quest for a player (admin tool).
        /// Bypasses distance checks and quest-giver entity requirement.
        /// Still advances through multi-stage objectives if dialog present, otherwise jumps to reward stage and hands out rewards.
        /// </summary>
        /// <returns>True if the quest was force-completed; false if preconditions not met (e.g. player doesn't have the quest active).</returns>
        bool ForceCompleteQuest(IServerPlayer player, QuestCompletedMessage message,
            ICoreServerAPI sapi, System.Func<string, List<ActiveQuest>> getPlayerQuests);
    }
}
