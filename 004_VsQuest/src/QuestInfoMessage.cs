using System.Collections.Generic;
using ProtoBuf;

namespace VsQuest
{
    /// <summary>
    /// Server to client on the "brinevan" channel: the quests a giver offers the player and the
    /// player's active quests. silentUpdate refreshes the client's state without opening the dialog.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class QuestInfoMessage
    {
        public long questGiverId { get; set; }
        public bool silentUpdate { get; set; }
        public int questListId { get; set; }
        public List<string> availableQuestIds { get; set; } = new();
        public List<ActiveQuestDto> activeQuests { get; set; } = new();
        public List<LockedQuestInfo> lockedQuests { get; set; } = new();
        public List<CooldownQuestInfo> cooldownQuests { get; set; } = new();
    }

    /// <summary>The client's copy of an active quest, with the progress the server computed.</summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ActiveQuestDto
    {
        public string questId { get; set; }
        public long questGiverId { get; set; }
        public int currentStageIndex { get; set; }
        public bool isCompletable { get; set; }
        public bool isCurrentStageComplete { get; set; }
        public string progressText { get; set; } = "";
        public List<int> progress { get; set; } = new();

        public static ActiveQuestDto FromDomain(ActiveQuest aq)
        {
            if (aq == null) return null;
            return new ActiveQuestDto
            {
                questId = aq.questId,
                questGiverId = aq.questGiverId,
                currentStageIndex = aq.currentStageIndex,
                isCompletable = aq.ClientState?.IsCompletableOnClient ?? false,
                isCurrentStageComplete = aq.ClientState?.IsCurrentStageCompleteOnClient ?? false,
                progressText = aq.ClientState?.ProgressText ?? "",
                progress = aq.ClientState?.ProgressValues ?? new List<int>()
            };
        }
    }
}
