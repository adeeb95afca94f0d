/*
 * Keeps a case-insensitive map from tracker type to factory. Register adds or replaces an entry,
 * Create looks up the objective's type and calls its factory, and Clear empties the map for every
 * caller.
 */
using System;
using System.Collections.Generic;

namespace VsQuest
{
    /// <summary>Tracker factories for custom objectives, by tracker type (IVsQuestApi.RegisterObjectiveTracker).</summary>
    public static class ObjectiveTrackerRegistry
    {
        private static readonly Dictionary<string, ObjectiveTrackerFactoryFunc> factories = new Dictionary<string, ObjectiveTrackerFactoryFunc>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string trackerType, ObjectiveTrackerFactoryFunc factory)
        {
            if (string.IsNullOrWhiteSpace(trackerType) || factory == null) return;
            // Registering a type again replaces its factory; a blank type or a null factory is
            // ignored.
            factories[trackerType] = factory;
        }

        public static bool IsRegistered(string trackerType) => trackerType != null && factories.ContainsKey(trackerType);

        /// <summary>Null when no tracker of the objective's type is registered.</summary>
        public static IObjectiveTracker Create(CustomObjective objective)
        {
            if (objective?.type == null || !factories.TryGetValue(objective.type, out var factory)) return null;
            return factory(objective);
        }

        /// <summary>
        /// Returns the live key collection, so it reflects any later Register and Clear calls.
        /// </summary>
        public static IEnumerable<string> GetRegisteredTypes() => factories.Keys;

        public static void Clear() => factories.Clear();
    }
}
