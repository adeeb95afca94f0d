using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// A stage's timer objectives gate its other action objectives: they progress only once every
    /// timer of the stage has run out.
    /// </summary>
    public static class QuestTimeGateUtil
    {
        public static bool AllowsActionObjectiveProgress(IPlayer player, Quest quest, Dictionary<string, ActionObjectiveBase> registry, int stageIndex, ActionWithArgs objective)
        {
            if (quest == null || registry == null) return true;
            if (!registry.TryGetValue("timer", out var timer) || timer == null) return true;
            foreach (var other in quest.GetActionObjectives(stageIndex) ?? new List<ActionWithArgs>())
            {
                if (other == null || ReferenceEquals(other, objective)) continue;
                if (!string.Equals(other.id, "timer", StringComparison.OrdinalIgnoreCase)) continue;
                if (!timer.IsCompletable(player, other.args ?? new string[0])) return false;
            }
            return true;
        }
    }
}
