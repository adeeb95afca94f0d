/*
 * Protobuf base for quest accept and complete messages. ProtoInclude tags 10 and 11 let a
 * QuestMessage be deserialized as its concrete subtype and must stay distinct from the base's
 * implicit member tags.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    [ProtoInclude(10, typeof(QuestAcceptedMessage))]
    [ProtoInclude(11, typeof(QuestCompletedMessage))]
    public abstract class QuestMessage
    {
        public string questId { get; set; }
        public long questGiverId { get; set; }
    }

    [ProtoContract]
    public class QuestAcceptedMessage : QuestMessage
    {
    }
    
    [ProtoContract]
    public class QuestCompletedMessage : QuestMessage
    {
    }
}
