using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Completable when the player has a custom interaction registered at a set of coordinates.
    /// args[0] = pipe-separated list of "X Y Z" coordinate strings.
    /// </summary>
    public class InteractAtCoordinateObjective : ActionObjectiveBase
    {
        public override bool FiresOwnCompletion => true;

        public override bool IsCompletable(IPlayer byPlayer, params string[] args)
        {
            if (args.Length < 1) return false;
            var coordArg = args[0];
            if (string.IsNullOrWhiteSpace(coordArg)) return false;

            // Entries are pipe-separated, such as "1 2 3|4 5 6"; an interaction at any one listed
            // position completes the objective.
            var coords = coordArg.Split('|');
            foreach (var coord in coords)
            {
                // Blank or unparsable entries are skipped, so one valid position among bad ones
                // still works.
                if (string.IsNullOrWhiteSpace(coord)) continue;
                if (!QuestInteractAtUtil.TryParsePos(coord.Trim(), out int x, out int y, out int z))
                    continue;
                if (QuestInteractAtUtil.HasInteraction(byPlayer, x, y, z))
                    return true;
            }
            return false;
        }

        public override List<int> GetProgress(IPlayer byPlayer, params string[] args)
        {
            bool complete = IsCompletable(byPlayer, args);
            // Progress is all or nothing: 1 of 1 once any listed position has an interaction.
            return new List<int> { complete ? 1 : 0, 1 };
        }
    }
}
