using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>Server-side quest packets: the trusted accept starts a quest on the player's behalf (systems, not the player's dialog, send it).</summary>
    public class QuestPacketHandler
    {
        private readonly QuestSystem questSystem;

        public QuestPacketHandler(QuestSystem questSystem)
        {
            this.questSystem = questSystem;
        }

        /// <summary>Starts the quest; returns null on success, else the reason it was refused.</summary>
        public string AcceptQuestTrusted(IServerPlayer player, QuestAcceptedMessage message, ICoreServerAPI sapi)
        {
            return questSystem.AcceptQuest(player, message, sapi);
        }
    }
}
