using ProtoBuf;

namespace VsQuest
{
    /// <summary>
    /// Server to client: the quiz question to show (or, with Finished set, the result of the
    /// quiz). Texts are localization keys or plain text.
    /// </summary>
    [ProtoContract]
    public class ShowQuizMessage
    {
        [ProtoMember(1)] public string QuizId { get; set; }
        [ProtoMember(2)] public string Title { get; set; }
        [ProtoMember(3)] public int QuestionIndex { get; set; }
        [ProtoMember(4)] public int QuestionCount { get; set; }
        [ProtoMember(5)] public string Question { get; set; }
        [ProtoMember(6)] public string[] Options { get; set; }
        [ProtoMember(7)] public bool Finished { get; set; }
        [ProtoMember(8)] public int Score { get; set; }
        [ProtoMember(9)] public bool Passed { get; set; }
        /// <summary>Close the dialog by itself when the quiz ends (else the result page stays, with a retry).</summary>
        [ProtoMember(10)] public bool VisualClose { get; set; }
    }
}
