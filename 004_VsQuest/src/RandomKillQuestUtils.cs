using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace VsQuest
{
    /// <summary>
    /// Watched-attribute keys of the random-kill quest template (slot count, and each slot's
    /// target code, needed and achieved kills; set by the quest that offers the targets), and the counting of a kill against the slots.
    /// </summary>
    public static class RandomKillQuestUtils
    {
        public static string SlotsKey(string questId) => $"vsquest:randkill:{questId}:slots";
        public static string SlotCodeKey(string questId, int slot) => $"vsquest:randkill:{questId}:slot{slot}:code";
        public static string SlotNeedKey(string questId, int slot) => $"vsquest:randkill:{questId}:slot{slot}:need";
        public static string SlotHaveKey(string questId, int slot) => $"vsquest:randkill:{questId}:slot{slot}:have";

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
