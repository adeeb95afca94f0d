using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Interface for quest notification service.
    /// Handles broadcasts and notifications when quests are completed.
    /// </summary>
    public interface IQuestNotificationService
    {
        /// <summary>
        /// Broadcast quest completion to other players
        /// </summary>
        /// <param name="player">Player who completed the quest</param>
        /// <param name="questId">Quest identifier</param>
        void BroadcastQuestCompleted(IServerPlayer player, string questId);

        /// <summary>
        /// Broadcast stage completion to other players
        /// </summary>
        /// <param name="player">Player who completed the stage</param>
        /// <param name="questId">Quest identifier</param>
        /// <param name="stage">Stage number</param>
        void BroadcastQuestStageCompleted(IServerPlayer player, string questId, int stage);

        /// <summary>
        /// Check if completion should be broadcasted based on core configuration
        /// </summary>
        /// <param name="quest">The quest</param>
        /// <returns>True if should broadcast</returns>
        bool ShouldNotifyOnComplete(Quest quest);
    }
}
