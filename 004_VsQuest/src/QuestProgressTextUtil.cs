/*
 * Renders an active quest's progress text as one line per objective of its current stage. Kill,
 * place, break and use lines show tracked counts, gather lines show live inventory counts, and
 * action objectives show what their registered implementation reports.
 */
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>Builds the "have/need" lines of an active quest's objectives in force.</summary>
    public static class QuestProgressTextUtil
    {
        public static string GetActiveQuestText(ICoreAPI sapi, IPlayer player, ActiveQuest activeQuest)
        {
            if (activeQuest == null) return "";
            var qs = QuestSystemCache.Get(sapi);
            Quest quest = null;
            qs?.QuestRegistry?.TryGetValue(activeQuest.questId ?? "", out quest);
            // The client registers no quests: it shows the progress text the server sent.
            if (quest == null) return activeQuest.ClientState?.ProgressText ?? "";

            // Initialization comes first because the trackers are indexed in parallel with the
            // stage's objective lists below.
            activeQuest.EnsureInitialized(player);
            var stage = ActiveQuest.CurrentObjectives(quest, activeQuest.currentStageIndex);
            var sb = new StringBuilder();
            void Line(Objective o, int have, string kind)
            {
                // Without a name key the valid codes are joined, e.g. ["wolf", "bear"] gives
                // "wolf, bear"; null codes give an empty name.
                string name = !string.IsNullOrEmpty(o.nameKey) ? Lang.Get(o.nameKey) : string.Join(", ", o.validCodes ?? new List<string>());
                // The count is capped at the demand, so 7 kills against a demand of 5 shows "5/5".
                sb.AppendLine($"{kind} {name}: {System.Math.Min(have, o.demand)}/{o.demand}");
            }
            for (int i = 0; i < stage.killObjectives.Count; i++) Line(stage.killObjectives[i], activeQuest.killTrackers[i], "Kill");
            for (int i = 0; i < stage.blockPlaceObjectives.Count; i++) Line(stage.blockPlaceObjectives[i], activeQuest.blockPlaceTrackers[i], "Place");
            for (int i = 0; i < stage.blockBreakObjectives.Count; i++) Line(stage.blockBreakObjectives[i], activeQuest.blockBreakTrackers[i], "Break");
            for (int i = 0; i < stage.interactObjectives.Count; i++) Line(stage.interactObjectives[i], activeQuest.interactTrackers[i], "Use");
            foreach (var g in stage.gatherObjectives) Line(g, ActiveQuest.CountItems(player, g), "Gather");
            foreach (var a in stage.actionObjectives)
            {
                // An action objective with no registered implementation, or with fewer than two
                // progress values, adds no line; otherwise the first two values are shown as
                // have/need.
                if (qs.ActionObjectiveRegistry.TryGetValue(a?.id ?? "", out var impl))
                {
                    var p = impl.GetProgress(player, a.args);
                    if (p != null && p.Count >= 2) sb.AppendLine($"{a.id}: {p[0]}/{p[1]}");
                }
            }
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
