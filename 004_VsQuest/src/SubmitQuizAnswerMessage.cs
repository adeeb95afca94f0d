/*
 * Protobuf contract for a quiz answer: the quiz id, the selected option number and a retry flag,
 * each explicitly tagged.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract]
    public class SubmitQuizAnswerMessage
    {
        [ProtoMember(1)]
        public string QuizId { get; set; }

        [ProtoMember(2)]
        public int SelectedOption { get; set; }

        [ProtoMember(3)]
        public bool Retry { get; set; }
    }
}
