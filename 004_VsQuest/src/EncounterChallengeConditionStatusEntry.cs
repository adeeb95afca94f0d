/*
 * One challenge condition's status row, with protobuf tags assigned implicitly in alphabetical
 * member order, so renames shift the wire layout.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EncounterChallengeConditionStatusEntry
    {
        public string nameKey { get; set; }
        public string status { get; set; }
        public int bonusShards { get; set; }
    }
}
