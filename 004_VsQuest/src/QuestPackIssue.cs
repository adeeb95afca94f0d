/*
 * Records one quest pack validation finding and formats it as a single line of text.
 */
namespace VsQuest
{
    public sealed class QuestPackIssue
    {
        public QuestPackSeverity Severity;
        public string File = "";
        public string Code = "";
        public string Message = "";

        public override string ToString() => $"[{Severity}] {Code} {File}: {Message}";
    }
}
