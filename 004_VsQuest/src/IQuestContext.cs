using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Interface for quest context/service locator.
    /// Provides access to quest registries, config, and API access.
    /// </summary>
    public interface IQuestContext
    {
        /// <summary>
        /// Core API access
        /// </summary>
        ICoreAPI Api { get; }

        /// <summary>
        /// Get quest by ID
        /// </summary>
        Quest? GetQuest(string questId);

        /// <summary>
        /// Get action by ID
        /// </summary>
        IQuestAction? GetAction(string actionId);

        /// <summary>
        /// Get objective by ID
        /// </summary>
        ActionObjectiveBase? GetObjective(string objectiveId);

        /// <summary>
        /// Check if quest exists
        /// </summary>
        bool QuestExists(string questId);

        /// <summary>
        /// Quest system configuration
        /// </summary>
        QuestConfig Config { get; }

        /// <summary>
        /// Core system configuration
        /// </summary>
        BrineVanConfig CoreConfig { get; }

        /// <summary>
        /// Action registry (read-only access)
        /// </summary>
        System.Collections.Generic.Dictionary<string, IQuestAction> ActionRegistry { get; }

        /// <summary>
        /// Action objective registry (read-only access)
        /// </summary>
        System.Collections.Generic.Dictionary<string, ActionObjectiveBase> ActionObjectiveRegistry { get; }
    }
}
