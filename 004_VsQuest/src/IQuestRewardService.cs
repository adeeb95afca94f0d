using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Interface for quest reward service.
    /// Handles giving rewards to players when quests complete.
    /// </summary>
    public interface IQuestRewardService
    {
        /// <summary>
        /// Give rewards to player for completing a quest
        /// </summary>
        /// <param name="fromPlayer">Player receiving rewards</param>
        /// <param name="message">Quest completion message</param>
        /// <param name="sapi">Server API instance</param>
        /// <param name="questgiver">The quest giver entity</param>
        void RewardPlayer(IServerPlayer fromPlayer, QuestCompletedMessage message,
            ICoreServerAPI sapi, Entity questgiver);
    }
}
