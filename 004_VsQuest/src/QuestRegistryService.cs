/*
 * In-memory registries of quests, actions and action objectives, all keyed case-insensitively.
 * Registering under an existing id replaces the entry, and null or blank input is ignored without
 * error. QuestSources records an origin for each quest id alongside QuestRegistry.
 */
using System;
using System.Collections.Generic;

namespace VsQuest
{
    /// <summary>Holds the registered quests, actions and action objectives, keyed case-insensitively.</summary>
    public class QuestRegistryService : IQuestRegistryService
    {
        public Dictionary<string, Quest> QuestRegistry { get; } = new Dictionary<string, Quest>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, IQuestAction> ActionRegistry { get; } = new Dictionary<string, IQuestAction>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ActionObjectiveBase> ActionObjectiveRegistry { get; } = new Dictionary<string, ActionObjectiveBase>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Where each quest came from ("asset", "api", "bounty", ...).</summary>
        public Dictionary<string, string> QuestSources { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void RegisterQuest(Quest quest, string source)
        {
            if (quest == null || string.IsNullOrWhiteSpace(quest.id)) return;
            // "Q1" and "q1" are the same key, so a later registration replaces the earlier quest
            // and its source.
            QuestRegistry[quest.id] = quest;
            QuestSources[quest.id] = source;
        }

        public void RegisterAction(string id, IQuestAction action)
        {
            if (string.IsNullOrWhiteSpace(id) || action == null) return;
            ActionRegistry[id] = action;
        }

        public void RegisterObjective(string id, ActionObjectiveBase objective)
        {
            if (string.IsNullOrWhiteSpace(id) || objective == null) return;
            ActionObjectiveRegistry[id] = objective;
        }

        /// <summary>
        /// All four dictionaries are cleared together, so no source entry outlives its quest.
        /// </summary>
        public void ClearAll()
        {
            QuestRegistry.Clear();
            QuestSources.Clear();
            ActionRegistry.Clear();
            ActionObjectiveRegistry.Clear();
        }
    }
}
