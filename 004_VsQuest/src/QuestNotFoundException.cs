namespace VsQuest;

/// <summary>
/// Exception thrown when a quest is not found in the quest registry.
/// </summary>
public class QuestNotFoundException : QuestException
{
    /// <summary>
    /// Creates a new QuestNotFoundException.
    /// </summary>
    /// <param name="questId">The quest ID that was not found</param>
    public QuestNotFoundException(string questId)
        : base($"Quest '{questId}' not found in registry.", questId, "QuestRegistry")
    {
    }

    /// <summary>
    /// Creates a new QuestNotFoundException with additional context.
    /// </summary>
    /// <param name="questId">The quest ID that was not found</param>
    /// <param name="context">Where the lookup occurred</param>
    public QuestNotFoundException(string questId, string context)
        : base($"Quest '{questId}' not found in registry.", questId, context)
    {
    }
}
