using System;

namespace VsQuest
{
    /// <summary>Base of the quest framework's exceptions; carries the quest id and where it happened.</summary>
    public class QuestException : Exception
    {
        public string QuestId { get; }
        public string Context { get; }

        public QuestException(string message) : base(message) { }

        public QuestException(string message, string questId, string context) : base(message)
        {
            QuestId = questId;
            Context = context;
        }

        public QuestException(string message, string questId, string context, Exception inner) : base(message, inner)
        {
            QuestId = questId;
            Context = context;
        }
    }
}
