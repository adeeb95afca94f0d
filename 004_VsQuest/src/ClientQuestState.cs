using System.Collections.Generic;

namespace VsQuest
{
    /// <summary>What the client last heard from the server about its quests (kept by the client's QuestSystem).</summary>
    public class ClientQuestState
    {
        public List<ActiveQuestDto> ActiveQuests { get; set; } = new();
        public QuestInfoMessage LastOffer { get; set; }

        public void Apply(QuestInfoMessage message)
        {
            if (message == null) return;
            ActiveQuests = message.activeQuests ?? new List<ActiveQuestDto>();
            if (!message.silentUpdate) LastOffer = message;
        }
    }
}
