/*
 * Keeps a per-player counter for each quest objective in the player's watched attributes and
 * answers completion and progress queries from it. Subclasses supply EventKey, which becomes part
 * of the counter key, and call TryIncrement when a matching event happens. IsCountCompletable and
 * GetCountProgress read the same key back, so all three must be given the same questId and
 * objectiveId. The counter is capped at need when it is written and clamped again when it is read.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    /// <summary>
    /// Base for action objectives that count matching events per quest objective
    /// in the player's watched attributes.
    /// </summary>
    public abstract class ActionObjectiveBase
    {
        public abstract bool IsCompletable(IPlayer byPlayer, params string[] args);

        public abstract List<int> GetProgress(IPlayer byPlayer, params string[] args);

        public virtual bool IsCompletionRequirement(string[] args) => true;

        /// <summary>
        /// True exactly when a subclass overrides EventKey with a non-null value; the base EventKey
        /// returns null, so objectives without one report false.
        /// </summary>
        public virtual bool FiresOwnCompletion => EventKey != null;

        protected virtual string EventKey => null;

        /// <summary>
        /// Example: event key "kill", quest "q1" and objective "o2" give "vsquest:kill:q1:o2:have".
        /// </summary>
        public static string HaveKey(string eventKey, string questId, string objectiveId) =>
            $"vsquest:{eventKey}:{questId}:{objectiveId}:have";

        protected string GetHaveKey(string questId, string objectiveId) => HaveKey(EventKey, questId, objectiveId);

        // Expected args: questId, objectiveId, code, need.
        public static bool TryParseBaseArgs(string[] args, out string questId, out string objectiveId, out string code, out int need)
        {
            questId = null;
            objectiveId = null;
            code = "*";
            need = 0;

            // With fewer than four args the method fails and leaves the defaults above in the out
            // parameters.
            if (args == null || args.Length < 4) return false;

            questId = args[0];
            objectiveId = args[1];
            code = args[2];

            if (string.IsNullOrWhiteSpace(questId) || string.IsNullOrWhiteSpace(objectiveId)) return false;

            // A non-numeric or negative count becomes 0 and the method still returns true, which
            // IsCountCompletable treats as already complete.
            if (!int.TryParse(args[3], out need)) need = 0;
            if (need < 0) need = 0;
            return true;
        }

        // "*" or empty matches anything; a trailing "*" matches by prefix.
        protected virtual bool ItemCodeMatches(string actualCode, string targetCode)
        {
            if (string.IsNullOrWhiteSpace(targetCode) || targetCode == "*") return true;

            // Prefix example: the target "game:ingot-*" matches "game:ingot-copper", compared
            // case-insensitively.
            if (targetCode.EndsWith("*"))
            {
                string prefix = targetCode.Substring(0, targetCode.Length - 1);
                return actualCode.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(actualCode, targetCode, StringComparison.OrdinalIgnoreCase);
        }

        protected bool IsCountCompletable(IPlayer byPlayer, string questId, string objectiveId, int need)
        {
            // With no requirement the objective is complete without reading any attributes, even
            // when the player or entity is missing.
            if (need <= 0) return true;

            SyncedTreeAttribute attr = byPlayer?.Entity?.WatchedAttributes;
            if (attr == null) return false;

            int have = attr.GetInt(GetHaveKey(questId, objectiveId), 0);
            return have >= need;
        }

        protected List<int> GetCountProgress(IPlayer byPlayer, string questId, string objectiveId, int need)
        {
            if (need < 0) need = 0;

            SyncedTreeAttribute attr = byPlayer?.Entity?.WatchedAttributes;
            if (attr == null) return new List<int> { 0, need };

            int have = attr.GetInt(GetHaveKey(questId, objectiveId), 0);
            // Stored values are clamped to 0..need, so have 7 with need 5 reports {5, 5}.
            if (have < 0) have = 0;
            if (have > need) have = need;
            return new List<int> { have, need };
        }

        public virtual void TryIncrement(IPlayer byPlayer, string actualCode, string questId, string objectiveId, string targetCode, int need)
        {
            TryIncrement(byPlayer, actualCode, 1, questId, objectiveId, targetCode, need);
        }

        public virtual void TryIncrement(IPlayer byPlayer, string actualCode, int amount, string questId, string objectiveId, string targetCode, int need)
        {
            if (byPlayer?.Entity?.WatchedAttributes == null) return;
            if (string.IsNullOrWhiteSpace(actualCode)) return;
            // A zero or negative amount counts as a single event instead of being ignored.
            if (amount <= 0) amount = 1;
            if (!ItemCodeMatches(actualCode, targetCode)) return;

            SyncedTreeAttribute attr = byPlayer.Entity.WatchedAttributes;
            string key = GetHaveKey(questId, objectiveId);
            int have = attr.GetInt(key, 0);
            // A counter already at need is left untouched, so with need 0 nothing is ever written.
            if (have >= need) return;

            have += amount;
            // Example: have 3, amount 4 and need 5 store 5, not 7.
            if (have > need) have = need;
            attr.SetInt(key, have);
            // Marking the path dirty makes the synced attribute tree send the new count to the
            // client.
            attr.MarkPathDirty(key);
        }
    }
}
