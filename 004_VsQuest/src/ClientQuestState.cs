using System.Collections.Generic;
using System.Linq;

namespace VsQuest
{
    /// <summary>What the client last heard from the server about its quests (kept by the client's QuestSystem).</summary>
    public class ClientQuestState
    {
        /// <summary>The state of the client's QuestSystem (set as the client starts).</summary>
        public static ClientQuestState Current { get; set; }

        public List<ActiveQuestDto> ActiveQuests { get; set; } = new();
        public QuestInfoMessage LastOffer { get; set; }

        public void Apply(QuestInfoMessage message)
        {
            if (message == null) return;
            ActiveQuests = message.activeQuests ?? new List<ActiveQuestDto>();
            if (!message.silentUpdate) LastOffer = message;
        }

        /// <summary>The active quests the server last sent the client, as quest views read them.</summary>
        public static List<ActiveQuest> GetActiveQuests() => Current?.ActiveQuests
            .Where(d => !string.IsNullOrWhiteSpace(d?.questId))
            .Select(d => new ActiveQuest { questId = d.questId, questGiverId = d.questGiverId, currentStageIndex = d.currentStageIndex,
                ClientState = new ActiveQuestClientState { ProgressText = d.progressText ?? "", IsCompletableOnClient = d.isCompletable, IsCurrentStageCompleteOnClient = d.isCurrentStageComplete } })
            .ToList();
    }
}
