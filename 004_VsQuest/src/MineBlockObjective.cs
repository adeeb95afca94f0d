/*
 * Counts blocks a player breaks toward a quest objective under the "mineblock" event key, and
 * swaps in a looser block-code match for the base item-code match. Completion and progress parse
 * the same arguments through the base helpers and leave the counting to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Tracks a player breaking N blocks of a matching code.
    /// </summary>
    public class MineBlockObjective : ActionObjectiveBase
    {
        protected override string EventKey => "mineblock";

        public override bool IsCompletable(IPlayer byPlayer, params string[] args)
        {
            if (!TryParseBaseArgs(args, out var questId, out var objectiveId, out _, out var need)) return false;
            return IsCountCompletable(byPlayer, questId, objectiveId, need);
        }

        public override List<int> GetProgress(IPlayer byPlayer, params string[] args)
        {
            if (!TryParseBaseArgs(args, out var questId, out var objectiveId, out _, out var need))
                return new List<int> { 0, 0 };
            return GetCountProgress(byPlayer, questId, objectiveId, need);
        }

        protected override bool ItemCodeMatches(string actualCode, string targetCode) =>
            BlockCodeMatches(actualCode, targetCode);

        private static bool BlockCodeMatches(string brokenCode, string targetCode)
        {
            // An empty target or a lone asterisk accepts every broken block.
            if (string.IsNullOrWhiteSpace(targetCode) || targetCode == "*") return true;
            if (targetCode.EndsWith("*"))
            {
                // Drops the trailing asterisk. The prefix may appear anywhere in the code, so
                // "rock*" accepts both "rock-granite" and "looserock".
                var prefix = targetCode[..^1];
                return brokenCode.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    || brokenCode.Contains(prefix, StringComparison.OrdinalIgnoreCase);
            }
            // Without a wildcard a substring also matches, so target "log" accepts "log-oak".
            return string.Equals(brokenCode, targetCode, StringComparison.OrdinalIgnoreCase)
                || brokenCode.Contains(targetCode, StringComparison.OrdinalIgnoreCase);
        }
    }
}
