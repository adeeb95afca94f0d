using System;
using System.Collections.Generic;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Provides a generic method to parse boss ability stages from JSON attributes.
    /// </summary>
    internal static class BossStageParser
    {
        /// <summary>
        /// Parses an array of boss ability stages from the given JSON object.
        /// </summary>
        /// <typeparam name="T">The type of stage to create (must derive from BossAbilityStage).</typeparam>
        /// <param name="attributes">The JSON object containing the "stages" array.</param>
        /// <param name="propertyName">Name used for logging context.</param>
        /// <returns>A list of parsed stage instances.</returns>
        public static List<T> Parse<T>(JsonObject attributes, string propertyName) where T : BossAbilityStage, new()
        {
            // Never returns null. Callers get an empty list when there is nothing to parse.
            var list = new List<T>();
            try
            {
                // A missing stages array gives a warning and an empty list.
                var stagesArray = attributes["stages"]?.AsArray();
                if (stagesArray == null)
                {
                    QuestLog.Warning("system/errors", "[BossAbility] {0}: No 'stages' array found in attributes", propertyName);
                    return list;
                }
                foreach (var stageObj in stagesArray)
                {
                    // Null or absent entries are skipped. The remaining stages keep their JSON
                    // order.
                    if (stageObj == null || !stageObj.Exists) continue;
                    var stage = new T();
                    stage.FromJson(stageObj);
                    list.Add(stage);
                }
            }
            catch (Exception ex)
            {
                // The catch sits outside the loop. Stages parsed before a failing one are
                // returned, and later ones are dropped.
                QuestLog.Error("system/errors", $"[vsquest] Error parsing stages for {propertyName}: {ex}");
            }
            return list;
        }
    }
}
