/*
 * Counts items a player smelts toward a quest objective under the "smeltitem" event key, relying
 * on the base class for argument parsing and counting.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Tracks a player smelting N items of a matching code.
    /// </summary>
    public class SmeltItemObjective : ActionObjectiveBase
    {
        protected override string EventKey => "smeltitem";

        public override bool IsCompletable(IPlayer byPlayer, params string[] args)
        {
            // Arguments that fail to parse leave the objective incomplete.
            if (!TryParseBaseArgs(args, out var questId, out var objectiveId, out _, out var need)) return false;
            return IsCountCompletable(byPlayer, questId, objectiveId, need);
        }

        public override List<int> GetProgress(IPlayer byPlayer, params string[] args)
        {
            // When the arguments fail to parse, progress reads zero of zero instead of failing.
            if (!TryParseBaseArgs(args, out var questId, out var objectiveId, out _, out var need))
                return new List<int> { 0, 0 };
            return GetCountProgress(byPlayer, questId, objectiveId, need);
        }
    }
}
