using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace VsQuest
{
    /// <summary>
    /// Watched-attribute keys of the random-kill quest template (slot count, and each slot's
    /// target code, needed and achieved kills; rolled when the objective comes into force), and the counting of a kill against the slots.
    /// The keys share the "brinevan:randkill:" prefix that the player transfer carries.
    /// </summary>
    public static class RandomKillQuestUtils
    {
        public static string SlotsKey(string questId) => $"brinevan:randkill:{questId}:slots";
        public static string SlotCodeKey(string questId, int slot) => $"brinevan:randkill:{questId}:slot{slot}:code";
        public static string SlotNeedKey(string questId, int slot) => $"brinevan:randkill:{questId}:slot{slot}:need";
        public static string SlotHaveKey(string questId, int slot) => $"brinevan:randkill:{questId}:slot{slot}:have";

        /// <summary>
        /// Rolls the slots of each "randomkill" objective in the list (args: questId, slots, need, target codes...):
        /// that many distinct codes drawn from the targets, each needing the count; earlier counts of the quest are cleared.
        /// </summary>
        public static void AssignSlots(IPlayer player, IEnumerable<ActionWithArgs> objectives, Random rand)
        {
            var attrs = player?.Entity?.WatchedAttributes;
            if (attrs == null || objectives == null) return;
            foreach (var objective in objectives)
            {
                var args = objective?.args;
                if (!string.Equals(objective?.id, "randomkill", StringComparison.OrdinalIgnoreCase) || args == null || args.Length < 4 || string.IsNullOrWhiteSpace(args[0])) continue;
                string questId = args[0];
                int.TryParse(args[1], out int slots);
                int.TryParse(args[2], out int need);
                var codes = args.Skip(3).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(_ => rand.Next()).Take(Math.Max(0, slots)).ToList();
                for (int i = 0; i < codes.Count; i++)
                {
                    attrs.SetString(SlotCodeKey(questId, i), codes[i]);
                    attrs.SetInt(SlotNeedKey(questId, i), Math.Max(1, need));
                    attrs.SetInt(SlotHaveKey(questId, i), 0);
                }
                attrs.SetInt(SlotsKey(questId), codes.Count);
                attrs.MarkAllDirty();
            }
        }

        /// <summary>Counts the kill in the first unfinished slot whose code matches (full code, or path only); returns true if counted.</summary>
        public static bool TryCountKill(IPlayer player, string questId, Entity killed)
        {
            var attrs = player?.Entity?.WatchedAttributes;
            if (attrs == null || killed?.Code == null || string.IsNullOrWhiteSpace(questId)) return false;
            int slots = attrs.GetInt(SlotsKey(questId), 0);
            for (int i = 0; i < slots; i++)
            {
                string code = attrs.GetString(SlotCodeKey(questId, i), null);
                if (string.IsNullOrWhiteSpace(code)) continue;
                if (!string.Equals(code, killed.Code.ToString(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(code, killed.Code.Path, StringComparison.OrdinalIgnoreCase)) continue;
                string haveKey = SlotHaveKey(questId, i);
                int have = attrs.GetInt(haveKey, 0);
                if (have >= attrs.GetInt(SlotNeedKey(questId, i), 0)) continue;
                attrs.SetInt(haveKey, have + 1);
                attrs.MarkPathDirty(haveKey);
                return true;
            }
            return false;
        }
    }
}
