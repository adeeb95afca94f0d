using System;

namespace VsQuest;

/// <summary>
/// Exception thrown when a quest configuration is invalid.
/// </summary>
public class QuestConfigurationException : QuestException
{
    /// <summary>
    /// Creates a new QuestConfigurationException.
    /// </summary>
    /// <param name="questId">The quest ID with invalid configuration</param>
    /// <param name="details">Details about the configuration issue</param>
    public QuestConfigurationException(string questId, string details)
        : base($"Invalid configuration for quest '{questId}': {details}", questId, "Configuration")
    {
    }

    /// <summary>
    /// Creates a new QuestConfigurationException with an inner exception.
    /// </summary>
    /// <param name="questId">The quest ID with invalid configuration</param>
    /// <param name="details">Details about the configuration issue</param>
    /// <param name="inner">The inner exception</param>
    public QuestConfigurationException(string questId, string details, Exception inner)
        : base($"Invalid configuration for quest '{questId}': {details}", questId, "Configuration", inner)
    {
    }
}
