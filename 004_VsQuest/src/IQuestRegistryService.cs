namespace VsQuest
{
    /// <summary>
    /// Interface for quest registry service.
    /// Manages registration and lookup of quests, actions, and objectives.
    /// </summary>
    public interface IQuestRegistryService
    {
        /// <summary>
        /// Read-only access to registered quests
        /// </summary>
        System.Collections.Generic.Dictionary<string, Quest> QuestRegistry { get; }

        /// <summary>
        /// Read-only access to registered actions
        /// </summary>
        System.Collections.Generic.Dictionary<string, IQuestAction> ActionRegistry { get; }

        /// <summary>
        /// Read-only access to registered action objectives
        /// </summary>
        System.Collections.Generic.Dictionary<string, ActionObjectiveBase> ActionObjectiveRegistry { get; }

        /// <summary>
        /// Register a quest programmatically
        /// </summary>
        void RegisterQuest(Quest quest, string source);

        /// <summary>
        /// Register an action programmatically
        /// </summary>
        void RegisterAction(string id, IQuestAction action);

        /// <summary>
        /// Register an action objective programmatically
        /// </summary>
        void RegisterObjective(string id, ActionObjectiveBase objective);

        /// <summary>
        /// Clear all registries (for reload or shutdown)
        /// </summary>
        void ClearAll();
    }
}
