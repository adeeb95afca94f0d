/*
 * Reads random-kill quest progress from slot counters in the player's watched attributes, keyed
 * through RandomKillQuestUtils by quest id and slot index. The slot count is stored under
 * SlotsKey, and each slot has its own needed and achieved values.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Tracks the random-kill quest template: one or more target slots per quest,
    /// each with a needed and an achieved kill count.
    /// </summary>
    public class RandomKillObjective : ActionObjectiveBase
    {
        public override bool FiresOwnCompletion => true;

        public override bool IsCompletable(IPlayer byPlayer, params string[] args)
        {
            // Only args[0], the quest id, is used.
            if (args.Length < 1) return false;
            var questId = args[0];
            var watched = byPlayer.Entity.WatchedAttributes;
            var slots = watched.GetInt(RandomKillQuestUtils.SlotsKey(questId), 0);
            // A quest with no stored slots is never completable.
            if (slots <= 0) return false;
            for (int i = 0; i < slots; i++)
            {
                var need = watched.GetInt(RandomKillQuestUtils.SlotNeedKey(questId, i), 0);
                var have = watched.GetInt(RandomKillQuestUtils.SlotHaveKey(questId, i), 0);
                // Every slot must meet its own need, e.g. one slot at 3 of 3 and another at 1 of 2
                // is not complete.
                if (have < need) return false;
            }
            return true;
        }

        public override List<int> GetProgress(IPlayer byPlayer, params string[] args)
        {
            if (args.Length < 1) return new List<int> { 0, 0 };
            var questId = args[0];
            var watched = byPlayer.Entity.WatchedAttributes;
            var slots = watched.GetInt(RandomKillQuestUtils.SlotsKey(questId), 0);
            if (slots <= 0) return new List<int> { 0, 0 };
            int have = 0;
            int need = 0;
            // Totals across slots, so needs of 3 and 2 with kills of 1 and 2 report {3, 5}.
            for (int i = 0; i < slots; i++)
            {
                need += watched.GetInt(RandomKillQuestUtils.SlotNeedKey(questId, i), 0);
                have += watched.GetInt(RandomKillQuestUtils.SlotHaveKey(questId, i), 0);
            }
            return new List<int> { have, need };
        }
    }
}
