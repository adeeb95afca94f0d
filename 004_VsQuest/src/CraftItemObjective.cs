/*
 * Reports crafting progress through the ActionObjectiveBase helpers. Both methods parse the same
 * argument layout with TryParseBaseArgs, then pass the quest id, objective id and needed count to
 * the shared count checks.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    // ---- Crafting -------------------------------------------------------

    public class CraftItemObjective : ActionObjectiveBase
    {
        protected override string EventKey => "craftitem";

        public override bool IsCompletable(IPlayer byPlayer, params string[] args)
        {
            if (!TryParseBaseArgs(args, out var questId, out var objectiveId, out _, out int need)) return false;
            return IsCountCompletable(byPlayer, questId, objectiveId, need);
        }

        public override List<int> GetProgress(IPlayer byPlayer, params string[] args)
        {
            // Unparseable arguments give zero progress out of zero rather than an error.
            if (!TryParseBaseArgs(args, out var questId, out var objectiveId, out _, out int need)) return new List<int> { 0, 0 };
            return GetCountProgress(byPlayer, questId, objectiveId, need);
        }
    }
}
