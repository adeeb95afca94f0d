using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Interface for quest actions that execute when actions messages are received
    /// </summary>
    public interface IQuestAction
    {
        /// <summary>
        /// Execute the action
        /// </summary>
        /// <param name="sapi">Server API instance</param>
        /// <param name="message">The quest message</param>
        /// <param name="player">The player who triggered the action</param>
        void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args);
    }
}
