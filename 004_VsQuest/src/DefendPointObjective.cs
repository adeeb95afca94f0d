/*
 * Tracks a defend-the-point objective as a per-player counter in the entity's watched attributes,
 * keyed by quest and objective id. TryParseArgs turns the argument array into ids and a needed
 * count. TryIncrement raises the stored counter toward that need. IsCompletable and GetProgress
 * read the same HaveKey back.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Defends a point; progress is a counter stored per quest and objective.
    /// </summary>
    public class DefendPointObjective : ActionObjectiveBase
    {
        private const string EventName = "defendpoint";

        /// <summary>
        /// Gives "vsquest:defendpoint:q1:o2:have" for quest q1 and objective o2, so different
        /// objectives keep separate counters.
        /// </summary>
        public static string HaveKey(string questId, string objectiveId) => $"vsquest:{EventName}:{questId}:{objectiveId}:have";

        public override bool IsCompletable(IPlayer byPlayer, params string[] args)
        {
            if (!TryParseArgs(args, out var questId, out var objectiveId, out int need)) return false;
            // A need of zero, including one from a non-numeric argument, counts as done without
            // reading any attributes.
            if (need <= 0) return true;
            var watched = byPlayer?.Entity?.WatchedAttributes;
            if (watched == null) return false;
            int have = watched.GetInt(HaveKey(questId, objectiveId), 0);
            return have >= need;
        }

        public override List<int> GetProgress(IPlayer byPlayer, params string[] args)
        {
            if (!TryParseArgs(args, out var questId, out var objectiveId, out int need))
                return new List<int> { 0, 0 };
            var watched = byPlayer?.Entity?.WatchedAttributes;
            if (watched == null) return new List<int> { 0, need };
            int have = watched.GetInt(HaveKey(questId, objectiveId), 0);
            if (need < 0) need = 0;
            // Caps the reported count at the goal, e.g. stored 7 with need 5 gives {5, 5}.
            if (have > need) have = need;
            return new List<int> { have, need };
        }

        public void TryIncrement(IPlayer byPlayer, string questId, string objectiveId, int need)
        {
            var watched = byPlayer?.Entity?.WatchedAttributes;
            if (watched == null) return;
            var attr = byPlayer.Entity.WatchedAttributes;
            var key = HaveKey(questId, objectiveId);
            int cur = attr.GetInt(key, 0);
            // Stops at the goal, so calls after reaching need leave the stored value unchanged.
            if (cur >= need) return;
            cur++;
            attr.SetInt(key, cur);
            attr.MarkPathDirty(key);
        }

        public static bool TryParseArgs(string[] args, out string questId, out string objectiveId, out int need)
        {
            questId = null;
            objectiveId = null;
            need = 0;
            if (args == null || args.Length < 3) return false;
            questId = args[0];
            objectiveId = args[1];
            if (string.IsNullOrWhiteSpace(questId) || string.IsNullOrWhiteSpace(objectiveId)) return false;
            // A missing or malformed count falls back to 0, and a negative one is raised to 0. The
            // parse still succeeds as long as both ids are non-blank.
            if (!int.TryParse(args[2], out need)) need = 0;
            if (need < 0) need = 0;
            return true;
        }
    }
}
