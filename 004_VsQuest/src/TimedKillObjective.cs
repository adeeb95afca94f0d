/*
 * Counts kills of matching entities inside a time limit, keeping the running count and the window
 * start on the player's watched attributes, one pair per quest and objective. A caller feeds each
 * kill into TryIncrement. IsCompletable and GetProgress only read the stored count back through
 * the same key builders. TryParseArgs turns the five string arguments into typed values with
 * defaults and clamping.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Kill N entities of a given code within a time limit (seconds).
    /// Progress is stored per quest+objective on the player's watched attributes.
    /// args[0] = questId, args[1] = objectiveId, args[2] = entity code (exact or wildcard),
    /// args[3] = required count, args[4] = time limit in seconds.
    /// The time window starts on the first kill.
    /// </summary>
    public class TimedKillObjective : ActionObjectiveBase
    {
        private const string EventName = "timedkill";

        /// <summary>
        /// Both keys embed the quest and objective ids, so different id pairs get separate counters
        /// and windows.
        /// </summary>
        public static string HaveKey(string questId, string objectiveId) =>
            $"vsquest:{EventName}:{questId}:{objectiveId}:have";

        public static string StartKey(string questId, string objectiveId) =>
            $"vsquest:{EventName}:{questId}:{objectiveId}:startMs";

        public override bool IsCompletable(IPlayer byPlayer, params string[] args)
        {
            if (!TryParseArgs(args, out var questId, out var objectiveId, out _, out int need, out _))
                return false;
            // A required count of zero, including one that failed to parse, is complete at once.
            if (need <= 0) return true;

            var tree = byPlayer?.Entity?.WatchedAttributes;
            if (tree == null) return false;

            return tree.GetInt(HaveKey(questId, objectiveId), 0) >= need;
        }

        public override List<int> GetProgress(IPlayer byPlayer, params string[] args)
        {
            if (!TryParseArgs(args, out var questId, out var objectiveId, out _, out int need, out _))
                return new List<int> { 0, 0 };

            var tree = byPlayer?.Entity?.WatchedAttributes;
            if (tree == null) return new List<int> { 0, need };

            int have = tree.GetInt(HaveKey(questId, objectiveId), 0);
            // Clamping keeps the reported pair in range. For example, a stored 7 against a need of
            // 5 reads 5 of 5.
            if (need < 0) need = 0;
            if (have > need) have = need;
            return new List<int> { have, need };
        }

        /// <summary>
        /// Apply one kill if elapsed since first kill is within the limit.
        /// </summary>
        public void TryIncrement(IPlayer byPlayer, string killedEntityCode,
            string questId, string objectiveId, string entityCode,
            int need, int timeLimitMs, long nowMs)
        {
            // timeLimitMs is compared against millisecond timestamps, while TryParseArgs yields
            // seconds, so a caller passing the parsed limit must multiply it by 1000 first.
            var tree = byPlayer?.Entity?.WatchedAttributes;
            if (tree == null) return;

            if (string.IsNullOrWhiteSpace(killedEntityCode)) return;
            if (!EntityCodeMatches(killedEntityCode, entityCode)) return;

            string haveKey = HaveKey(questId, objectiveId);
            string startKey = StartKey(questId, objectiveId);

            int have = tree.GetInt(haveKey, 0);
            // Once the target is reached, later kills change nothing, so the count and the window
            // stay frozen.
            if (have >= need) return;

            // Start the window on the first kill for this quest instance
            long startMs = tree.GetLongSafe(startKey, 0);
            // A zero count means no window is open, including right after a timeout reset, so the
            // next kill starts a fresh window.
            if (have == 0 || startMs == 0)
            {
                tree.SetLong(startKey, nowMs);
                startMs = nowMs;
            }

            // Check timeout – if exceeded, reset the window
            if (nowMs - startMs > timeLimitMs)
            {
                // Reset: zero kills, new window starting now
                tree.SetInt(haveKey, 0);
                // With a 30000 ms limit, kills at 10000 and 35000 give a count of 2. A kill at
                // 45000 is 35000 past the start, so the count drops to 0 and that kill is not
                // counted.
                tree.SetLong(startKey, nowMs);
                tree.MarkPathDirty(haveKey);
                tree.MarkPathDirty(startKey);
            }
            else
            {
                have++;
                tree.SetInt(haveKey, have);
                tree.MarkPathDirty(haveKey);
            }
        }

        private static bool EntityCodeMatches(string killedCode, string filterCode)
        {
            if (string.IsNullOrWhiteSpace(filterCode) || filterCode == "*") return true;
            // Only a trailing asterisk acts as a wildcard, matched as a case-insensitive prefix.
            if (filterCode.EndsWith("*"))
            {
                string prefix = filterCode.Substring(0, filterCode.Length - 1);
                return killedCode.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(killedCode, filterCode, StringComparison.OrdinalIgnoreCase);
        }

        public static bool TryParseArgs(string[] args,
            out string questId, out string objectiveId,
            out string entityCode, out int need, out int timeLimitSeconds)
        {
            questId = objectiveId = null;
            entityCode = "*"; need = 0; timeLimitSeconds = 60;

            // Fewer than five arguments, or a blank quest or objective id, fail the parse. Bad
            // numbers do not fail it: they fall back to a need of 0 and a limit of 60 seconds, and
            // are then clamped to at least 0 and 1.
            if (args == null || args.Length < 5) return false;
            questId = args[0];
            objectiveId = args[1];
            entityCode = args[2];
            if (string.IsNullOrWhiteSpace(questId) || string.IsNullOrWhiteSpace(objectiveId)) return false;
            if (!int.TryParse(args[3], out need)) need = 0;
            if (!int.TryParse(args[4], out timeLimitSeconds)) timeLimitSeconds = 60;
            if (need < 0) need = 0;
            if (timeLimitSeconds < 1) timeLimitSeconds = 1;
            return true;
        }
    }
}
