/*
 * Protobuf contracts for a quest giver icon request keyed by requestId and the reply giving one
 * entity's iconType and count; tags are implicit and alphabetical.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class QuestGiverIconRequestMessage
    {
        public int requestId { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class QuestGiverIconStateMessage
    {
        public long entityId { get; set; }
        public int iconType { get; set; }
        public int count { get; set; }
    }
}
