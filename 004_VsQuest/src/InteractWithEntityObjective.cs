using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Completable once the player has interacted with an NPC of a code often enough; the count is
    /// raised by the markentityinteraction action (usually from the NPC's dialogue).
    /// Args: questId, npcCode, optional need (default 1). Objectives of this kind carry an objectiveId.
    /// </summary>
    public class InteractWithEntityObjective : ActionObjectiveBase
    {
        public override bool FiresOwnCompletion => true;

        /// <summary>The counter is keyed by quest and NPC code (trimmed, lower case).</summary>
        public static string CountKey(string questId, string npcCode) =>
            $"vsquest:interactwithentity:{questId}:{npcCode?.Trim().ToLowerInvariant()}:count";

        private static bool TryParse(string[] args, out string questId, out string npcCode, out int need)
        {
            questId = npcCode = null;
            need = 1;
            if (args == null || args.Length < 2) return false;
            questId = args[0];
            npcCode = args[1];
            if (args.Length >= 3 && (!int.TryParse(args[2], out need) || need < 1)) need = 1;
            return !string.IsNullOrWhiteSpace(questId) && !string.IsNullOrWhiteSpace(npcCode);
        }

        public override bool IsCompletable(IPlayer byPlayer, params string[] args)
        {
            if (!TryParse(args, out var questId, out var npcCode, out int need)) return false;
            var attrs = byPlayer?.Entity?.WatchedAttributes;
            return attrs != null && attrs.GetInt(CountKey(questId, npcCode), 0) >= need;
        }

        public override List<int> GetProgress(IPlayer byPlayer, params string[] args)
        {
            if (!TryParse(args, out var questId, out var npcCode, out int need)) return new List<int> { 0, 0 };
            int have = byPlayer?.Entity?.WatchedAttributes?.GetInt(CountKey(questId, npcCode), 0) ?? 0;
            return new List<int> { Math.Min(have, need), need };
        }
    }
}
