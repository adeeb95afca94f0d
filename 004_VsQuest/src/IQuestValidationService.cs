using System.Collections.Generic;

namespace VsQuest
{
    /// <summary>
    /// Interface for quest validation service.
    /// Validates quests during loading and ensures data integrity.
    /// </summary>
    public interface IQuestValidationService
    {
        /// <summary>
        /// Validate a quest and return error messages
        /// </summary>
        /// <param name="quest">The quest to validate</param>
        /// <returns>Enumerable of error messages (empty if valid)</returns>
        IEnumerable<string> ValidateQuest(Quest quest);

        /// <summary>
        /// Check if a quest is valid
        /// </summary>
        bool IsValidQuest(Quest quest);

        /// <summary>
        /// Check if a quest ID is valid
        /// </summary>
        bool IsValidQuestId(string questId);

        /// <summary>
        /// Check if quest has valid objectives
        /// </summary>
        bool HasValidObjectives(Quest quest);

        /// <summary>
        /// Check if quest has valid rewards
        /// </summary>
        bool HasValidRewards(Quest quest);
    }
}
