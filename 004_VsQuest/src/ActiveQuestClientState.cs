/*
 * A ProtoBuf message carrying what the client needs to know about one active quest: two completion
 * flags, the current stage's progress text, per-objective counters and challenge-condition
 * statuses. The field tags (1 to 4 and 100) identify each value on the wire, so changing a tag
 * breaks compatibility with the other side. The constructor fills every field with an empty
 * default so readers never have to check for null.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract]
    public class ActiveQuestClientState
    {
        [ProtoMember(1)]
        public bool IsCompletableOnClient { get; set; }

        [ProtoMember(2)]
        public bool IsCurrentStageCompleteOnClient { get; set; }

        /// <summary>
        /// Display text for current stage progress.
        /// </summary>
        [ProtoMember(3)]
        public string ProgressText { get; set; }

        /// <summary>
        /// Generic per-objective progress counters.
        /// </summary>
        [ProtoMember(100)]
        public List<int> ProgressValues { get; set; }

        /// <summary>
        /// Challenge-condition statuses for the current stage.
        /// </summary>
        [ProtoMember(4)]
        public List<EncounterChallengeConditionStatusEntry> ChallengeStatuses { get; set; }

        /// <summary>
        /// protobuf-net does not write an empty list, so a received state keeps these
        /// constructor-created empty lists instead of null.
        /// </summary>
        public ActiveQuestClientState()
        {
            IsCompletableOnClient = false;
            IsCurrentStageCompleteOnClient = false;
            ProgressText = string.Empty;
            ProgressValues = new List<int>();
            ChallengeStatuses = new List<EncounterChallengeConditionStatusEntry>();
        }
    }
}
