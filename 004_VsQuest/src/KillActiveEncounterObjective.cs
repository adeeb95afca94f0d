/*
 * Counts kills of bosses from the active encounter toward a quest objective. IsTargetKill decides
 * whether a dead entity qualifies by asking the EncounterRunnerSystem whether the entity's quest
 * target id is one of its ambient boss keys. IsCompletable and GetProgress read a per-player
 * counter under CountKey, after parsing arguments with the same TryParseArgs.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Counts kills of the boss spawned by the active encounter.
    /// A kill qualifies when the entity's quest target id is an ambient boss key
    /// of the encounter runner.
    /// </summary>
    public class KillActiveEncounterObjective : ActionObjectiveBase
    {
        private const string EventName = "killactiveencounter";
        public static string CountKey(string questId, string objectiveId) => $"vsquest:{EventName}:{questId}:{objectiveId}:count";

        public override bool FiresOwnCompletion => true;

        public override bool IsCompletable(IPlayer byPlayer, params string[] args)
        {
            // The tier output is discarded; completion depends only on the ids and the needed
            // count.
            if (!TryParseArgs(args, out _, out var questId, out var objectiveId, out int needed)) return false;
            // A needed count of zero completes at once.
            if (needed <= 0) return true;
            var watched = byPlayer?.Entity?.WatchedAttributes;
            if (watched == null) return false;
            int have = watched.GetInt(CountKey(questId, objectiveId), 0);
            return have >= needed;
        }

        public override List<int> GetProgress(IPlayer byPlayer, params string[] args)
        {
            if (!TryParseArgs(args, out _, out var questId, out var objectiveId, out int needed))
                return new List<int> { 0, 0 };
            var watched = byPlayer?.Entity?.WatchedAttributes;
            if (watched == null) return new List<int> { 0, needed };
            int have = watched.GetInt(CountKey(questId, objectiveId), 0);
            if (needed < 0) needed = 0;
            // Caps the reported count at the goal, e.g. 3 kills with needed 2 gives {2, 2}.
            if (have > needed) have = needed;
            return new List<int> { have, needed };
        }

        public static bool IsTargetKill(
            Vintagestory.API.Server.ICoreServerAPI sapi,
            Vintagestory.API.Common.Entities.Entity killedEntity)
        {
            if (sapi == null || killedEntity == null) return false;
            var runner = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            if (runner == null) return false;
            string entityTargetId = killedEntity.GetQuestTargetId();
            // Entities without a quest target id are never counted.
            if (string.IsNullOrWhiteSpace(entityTargetId)) return false;
            return runner.IsAmbientBossKey(entityTargetId);
        }

        /// <summary>
        /// Accepts three layouts after a leading tier: {tier, quest, objective, needed} with four
        /// or more entries, {tier, needed} with two or three, or {tier} alone with needed 1. For
        /// example {"2","q1","o1","3"} gives tier 2 and needed 3. The shorter forms leave both ids
        /// null, so CountKey then has empty quest and objective segments.
        /// </summary>
        private static bool TryParseArgs(string[] args, out int tier, out string questId, out string objectiveId, out int needed)
        {
            tier = 0;
            questId = null;
            objectiveId = null;
            needed = 1;
            if (args == null || args.Length < 1) return false;
            int.TryParse(args[0], out tier);
            if (args.Length >= 4)
            {
                questId = args[1];
                objectiveId = args[2];
                // An unreadable needed count falls back to 1 rather than 0.
                if (!int.TryParse(args[3], out needed)) needed = 1;
            }
            else if (args.Length >= 2)
            {
                if (!int.TryParse(args[1], out needed)) needed = 1;
            }
            if (needed < 0) needed = 0;
            return true;
        }
    }
}
