using System.Collections.Generic;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Interface for quest completion service.
    /// Handles quest completion validation and reward distribution.
    /// </summary>
    public interface IQuestCompletionService
    {
        /// <summary>
        /// Complete quest and give rewards
        /// </summary>
        /// <param name="fromPlayer">Player who completed the quest</param>
        /// <param name="message">Quest completion message</param>
        /// <param name="sapi">Core server API instance</param>
        /// <param name="questgiver">The quest giver entity</param>
        /// <param name="playerQuests">All player's quests</param>
        /// <param name="activeQuest">The active quest being completed</param>
        void CompleteQuest(IServerPlayer fromPlayer, QuestCompletedMessage message,
            ICoreServerAPI sapi, Entity questgiver, List<ActiveQuest> playerQuests, ActiveQuest activeQuest);
    }
}
